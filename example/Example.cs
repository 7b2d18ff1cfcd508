// The library's example: plays the front end of a small program, compiles it through the Module1
// forwarders and prints what the compiled code returns.
using System;
using gen;

unsafe static class Example {
    static void Main() {
        Term intT = Nodes.Type("System.Int32");
        Term strT = Nodes.Type("System.String");
        void* fact = Nodes.Var("fact", Nodes.Fn(intT, intT));
        void* n = Nodes.Var("n", intT);
        void*** boolean = Nodes.DataType((IntPtr)Nodes.Con(0), (IntPtr)Nodes.Con(1));
        void** no = Nodes.DataCon(boolean, 0), yes = Nodes.DataCon(boolean, 1);

        // System.Convert.ToString(fix fact n = case n < 1 of true -> 1 | false -> n * fact (n - 1) in fact 5)
        object result = Nodes.Run(true, p => {
            Module1.GetDataRep(p, boolean);
            Module1.BeginApp(p, Nodes.Type("System.Convert.ToString(System.Int32)"), Nodes.Fn(intT, strT), 1, false, null);
            Module1.BeginArg(p, intT);
            // A fix group holding the one function fact. The second vector lists no free
            // variables.
            Module1.BeginFix(p, false, Nodes.Vec((IntPtr)fact), Nodes.Vec());
            Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)n), Nodes.Tag(1));
            Module1.BeginFunction(p, Nodes.Vec((IntPtr)n), Nodes.Tag(1));
            // A built-in two-int operator giving a Boolean. Its operands are pushed next, and
            // PopContext closes the application.
            Module1.BeginApp(p, 3, Nodes.Fn(intT, intT, Nodes.Type("System.Boolean")), 2, false, null);
            Module1.Push(p, n); Module1.Push(p, 1);
            Module1.PopContext(p);
            // Two alternatives follow. The yes constructor, at index 1 of boolean, comes first,
            // and each BeginAlt is closed by its own EndAlt.
            Module1.BeginCase(p, boolean, 2);
            Module1.BeginAlt(p, yes);
            Module1.Push(p, 1);
            Module1.EndAlt(p);
            Module1.BeginAlt(p, no);
            Module1.BeginApp(p, 2, Nodes.Fn(intT, intT, intT), 2, true, null);
            Module1.Push(p, n);
            Module1.BeginApp(p, fact, Nodes.Fn(intT, intT), 1, false, Nodes.Tag(2));
            Module1.BeginApp(p, 1, Nodes.Fn(intT, intT, intT), 2, false, null);
            Module1.Push(p, n); Module1.Push(p, 1);
            // Each PopContext closes one open application, innermost first: here the subtraction n
            // - 1.
            Module1.PopContext(p);
            // This closes the recursive call to fact.
            Module1.PopContext(p);
            // This closes the multiplication.
            Module1.PopContext(p);
            Module1.EndAlt(p);
            Module1.EndCase(p);
            Module1.Return(p);
            Module1.EndFunction(p);
            Module1.BeginFixBody(p);
            // The fix body calls fact 5. Tracing the alternatives gives 5 * 4 * 3 * 2 * 1 * 1 =
            // 120, so ToString yields "120".
            Module1.BeginApp(p, fact, Nodes.Fn(intT, intT), 1, false, null);
            Module1.Push(p, 5);
            Module1.PopContext(p);
            Module1.EndFixBody(p);
            Module1.EndFix(p);
            // EndArg must name the same type as the BeginArg it closes.
            Module1.EndArg(p, intT);
            Module1.PopContext(p);
        });
        Console.WriteLine("fact 5 = " + result);

        // let k = 10 in System.Convert.ToString(fix add n = n + k in add 32): a closure capturing k
        void* k = Nodes.Var("k", intT), add = Nodes.Var("add", Nodes.Fn(intT, intT));
        result = Nodes.Run(true, p => {
            Module1.Push(p, 10);
            // The 10 pushed just before is bound to k. The binding lasts until EndLet, after the
            // whole application.
            Module1.BeginLet(p, k);
            Module1.BeginApp(p, Nodes.Type("System.Convert.ToString(System.Int32)"), Nodes.Fn(intT, strT), 1, false, null);
            // Unlike fact's group, this group lists k as a free variable, so add reads k from
            // outside the group.
            Module1.BeginFix(p, false, Nodes.Vec((IntPtr)add), Nodes.Vec((IntPtr)k));
            Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)n), null);
            Module1.BeginFunction(p, Nodes.Vec((IntPtr)n), null);
            // With k = 10, the fix body's add 32 computes 32 + 10 = 42. The line prints "add 32 =
            // 42".
            Module1.BeginApp(p, 0, Nodes.Fn(intT, intT, intT), 2, false, null);
            Module1.Push(p, n); Module1.Push(p, k);
            Module1.PopContext(p);
            Module1.Return(p);
            Module1.EndFunction(p);
            Module1.BeginFixBody(p);
            Module1.BeginApp(p, add, Nodes.Fn(intT, intT), 1, false, null);
            Module1.Push(p, 32);
            Module1.PopContext(p);
            Module1.EndFixBody(p);
            Module1.EndFix(p);
            Module1.PopContext(p);
            Module1.EndLet(p);
        });
        Console.WriteLine("add 32 = " + result);

        // try throw "boom" catch e -> e.Message
        void* e = Nodes.Var("e", Nodes.Type("System.Exception"));
        result = Nodes.Run(true, p => {
            // The block's value has type string. The try part only throws, so the value comes from
            // the catch part.
            Module1.BeginExceptionBlock(p, strT);
            Module1.Throw(p, Nodes.Str("boom"));
            // The catch part binds the exception to e. Reading e.Message gives "boom", so the line
            // prints "caught: boom".
            Module1.BeginCatchBlock(p, e);
            Module1.BeginApp(p, Nodes.Type("System.Exception.get_Message"), Nodes.Fn(Nodes.Type("System.Exception"), strT), 1, false, null);
            Module1.Push(p, e);
            Module1.PopContext(p);
            Module1.EndExceptionBlock(p);
        });
        Console.WriteLine("caught: " + result);
    }
}
