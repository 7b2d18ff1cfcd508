/*
 * Resolves foreign .NET names written as text: fields, static and instance methods, and
 * constructors. These are either applied directly by name or linked as function values and then
 * applied. AddInFix wraps a small recursive function around module variables, so a test can read
 * them both in module code and inside a function body. The dynamic-definition and
 * undefined-variable tests rely on it. Unknown names and unbound variables are expected to raise
 * InvalidOperationException naming them, and ResolvedForeignId's cache is checked directly.
 */
using System;
using gen;
using Xunit;
using static Module1;

/// <summary>Foreign names and dynamic definitions.</summary>
public unsafe class ForeignTests {
    static readonly Term intT = Nodes.Type("System.Int32"), dblT = Nodes.Type("System.Double"), strT = Nodes.Type("System.String"),
        chT = Nodes.Type("System.Char");

    /// <summary>
    /// The foreign name goes in as a Nodes.Type term, and ty is its whole function type, with n
    /// arguments to follow.
    /// </summary>
    static void App(AsmProxy* p, string f, Term ty, int n) { BeginApp(p, Nodes.Type(f), ty, n, false, null); }

    // A linked value applied as a function value: BeginApp on the value, then its arguments.
    static void Linked(AsmProxy* p, string f, Term ty, int n) { BeginApp(p, ty, n, false, null); Link(p, Nodes.Type(f)); BeginArgs(p); }

    /// <summary>
    /// An int argument with its BeginArg and EndArg bracket; a char argument also comes in through
    /// this int Push as its code.
    /// </summary>
    static void Arg(AsmProxy* p, Term t, int x) { BeginArg(p, t); Push(p, x); EndArg(p, t); }

    // Convert.ToString(fix f n = n + y in f x): x read in the module's code, y inside the function.
    static object AddInFix(bool lw, Program defs, void* x, void* y) => Nodes.Run(lw, p => {
        // f has type int -> int, and n is its one parameter.
        void* f = Nodes.Var("f", Nodes.Fn(intT, intT)), n = Nodes.Var("n", intT);
        // defs runs first so that variables it defines are in scope where x and y are read.
        defs(p);
        App(p, "System.Convert.ToString(System.Int32)", Nodes.Fn(intT, strT), 1);
        // f is the fix's one binding. DefineFunction and BeginFunction open its body, n + y via
        // primitive 0 (iadd), which Return and EndFunction close before the fix body applies f to
        // x.
        BeginFix(p, false, Nodes.Vec((IntPtr)f), Nodes.Vec());
        DefineFunction(p, 0, Nodes.Vec((IntPtr)n), null);
        BeginFunction(p, Nodes.Vec((IntPtr)n), null);
        BeginApp(p, 0, Nodes.Fn(intT, intT, intT), 2, false, null);
        Push(p, n); Push(p, y);
        PopContext(p);
        Return(p);
        EndFunction(p);
        BeginFixBody(p);
        BeginApp(p, f, Nodes.Fn(intT, intT), 1, false, null);
        Push(p, x);
        PopContext(p);
        EndFixBody(p);
        EndFix(p);
        PopContext(p);
    });

    [Theory] [InlineData(true)] [InlineData(false)]
    public void LinkAFieldAndApplyAMethod(bool lw) {
        Assert.Equal("1", Nodes.Run(lw, p => {
            // NumVal.One is a field. Linked and passed to ToString(Object), it prints as "1",
            // since NumVal prints only its real part when the imaginary part is 0.
            App(p, "System.Convert.ToString(System.Object)", Nodes.Fn(Nodes.Type("System.Object"), strT), 1);
            Link(p, Nodes.Type("Mpl.Run.NumVal.One"));
            PopContext(p);
        }));
    }

    [Theory] [InlineData(true)] [InlineData(false)]
    public void FieldMethodAndConstructorNames(bool lw) {
        Term chars = Nodes.Type("System.Char[]");
        object r = Nodes.Run(lw, p => {
            // Spaces around parameter types are tolerated. The three parts below give "ell", "xxx"
            // and "lo", concatenated to "ellxxxlo".
            App(p, "System.String.Concat( System.String , System.String, System.String )", Nodes.Fn(strT, strT, strT, strT), 3);
            // new String("hello".ToCharArray(1, 3)): the receiver comes first
            App(p, "System.String(System.Char[])", Nodes.Fn(chars, strT), 1);
            // An instance method's type lists the receiver first, so ToCharArray takes three
            // arguments: "hello", 1 and 3, giving "ell".
            App(p, "System.String.ToCharArray(System.Int32, System.Int32)", Nodes.Fn(strT, intT, intT, chars), 3);
            Push(p, Nodes.Type("hello")); Push(p, 1); Push(p, 3);
            PopContext(p);
            PopContext(p);
            // linked constructor and method: new String('x', Max(2, 3))
            Linked(p, "System.String(System.Char, System.Int32)", Nodes.Fn(chT, intT, strT), 2);
            // 'x' is pushed as its int code to the Char parameter.
            Arg(p, chT, 'x');
            BeginArg(p, intT);
            // Max(2, 3) = 3, so the linked constructor builds "xxx".
            Linked(p, "System.Math.Max(System.Int32, System.Int32)", Nodes.Fn(intT, intT, intT), 2);
            Arg(p, intT, 2); Arg(p, intT, 3);
            PopContext(p);
            EndArg(p, intT);
            PopContext(p);
            // a linked instance method: "hello".Substring(3)
            Linked(p, "System.String.Substring(System.Int32)", Nodes.Fn(strT, intT, strT), 2);
            BeginArg(p, strT); Push(p, Nodes.Type("hello")); EndArg(p, strT);
            Arg(p, intT, 3);
            PopContext(p);
            PopContext(p);
        });
        Assert.Equal("ellxxxlo", r);
    }

    [Fact]
    public void CacheHitAndClearCache() {
        const string n = "System.Math.Abs(System.Int32)";
        // Resolution is cached per name: a second lookup gives the same object until ClearCache
        // drops it.
        ResolvedForeignId a = ResolvedForeignId.ResolveForeignId(n);
        Assert.Same(a, ResolvedForeignId.ResolveForeignId(n));
        ResolvedForeignId.ClearCache();
        Assert.NotSame(a, ResolvedForeignId.ResolveForeignId(n));
    }

    [Theory] [InlineData(true)] [InlineData(false)]
    public void UnknownNameRaises(bool lw) {
        // An unknown member, an unknown type and an unknown parameter type all give this message
        // form, with the name as written.
        var e = Assert.Throws<InvalidOperationException>(() => Nodes.Run(lw, p => Link(p, Nodes.Type("System.Math.No"))));
        Assert.Equal("unknown foreign name System.Math.No", e.Message);
        e = Assert.Throws<InvalidOperationException>(() => Nodes.Run(lw, p => App(p, "No.Such(System.Int32)", Nodes.Fn(intT, intT), 1)));
        Assert.Equal("unknown foreign name No.Such(System.Int32)", e.Message);
        // a signature naming an unknown type
        e = Assert.Throws<InvalidOperationException>(() => Nodes.Run(lw, p => Link(p, Nodes.Type("System.Math.Max(System.Nope, System.Int32)"))));
        Assert.Equal("unknown foreign name System.Math.Max(System.Nope, System.Int32)", e.Message);
    }

    [Fact]
    public void LateBoundPrimitive() {
        // primitive 6 names System.Math.Sqrt
        Assert.Equal("1.5", Nodes.Run(true, p => {
            // The table entry for primitive 6 has no method, only the foreign name, so the call is
            // resolved by name: Sqrt(2.25) = 1.5, printed "1.5".
            App(p, "System.Convert.ToString(System.Double)", Nodes.Fn(dblT, strT), 1);
            BeginApp(p, 6, Nodes.Fn(dblT, dblT), 1, false, null);
            Push(p, 2.25);
            PopContext(p);
            PopContext(p);
        }));
    }

    [Theory] [InlineData(true)] [InlineData(false)]
    public void DynamicDefinition(bool lw) {
        void* x = Nodes.Var("x", intT);
        // x = 40 is defined dynamically in slot 0 and read both in module code and inside f,
        // giving 40 + 40 = 80.
        Assert.Equal("80", AddInFix(lw, p => { Push(p, 40); DynamicDef(p, x, 0); }, x, x));
    }

    [Theory] [InlineData(true)] [InlineData(false)]
    public void MoreThanFourDynamicVariables(bool lw) {
        // Six dynamic variables, v0 to v5 = 1 to 6 in slots 0 to 5, with Var's third argument
        // alternating. The module reads v0 and f reads v5, giving 1 + 6 = 7.
        var v = new IntPtr[6];
        for (int i = 0; i < 6; i++)
            v[i] = (IntPtr)Nodes.Var("v" + i, intT, i % 2 == 0);
        Assert.Equal("7", AddInFix(lw, p => {
            for (int i = 0; i < 6; i++) { Push(p, i + 1); DynamicDef(p, (void*)v[i], i); }
        }, (void*)v[0], (void*)v[5]));
    }

    [Fact]
    public void UndefinedVariableRaises() {
        void* x = Nodes.Var("x", intT), y = Nodes.Var("y", intT);
        // y is never bound, so pushing it fails with that variable's name.
        var e = Assert.Throws<InvalidOperationException>(() => Nodes.Run(true, p => { Push(p, 1); BeginLet(p, x); Push(p, y); }));
        Assert.Equal("Variable: y undefined", e.Message);
        // Both variables are unbound here: y is read in module code and x inside f. The error
        // names x because f's body is assembled before the fix body.
        e = Assert.Throws<InvalidOperationException>(() => AddInFix(true, p => { }, y, x));
        Assert.Equal("Variable: x undefined", e.Message);
    }
}
