/*
 * Tests for the Module1 code emitter, run through Nodes.Run. Each small helper returns an Action,
 * so a nested expression is built as a tree of deferred emit calls and emitted in source order
 * only when the outer Action is invoked. The helpers pair the emitter's calls. BeginApp is
 * followed by each argument bracketed with BeginArg and EndArg, then PopContext. Fix declares
 * every function of a group before emitting any body, and Let emits its value before BeginLet.
 * Every test runs with lightweight true and false and compares the final printed or returned
 * value.
 */
using System;
using System.Linq;
using gen;
using Mpl.Run;
using Xunit;

/// <summary>Let, application, functions and closures.</summary>
public unsafe class FunctionTests {
    static readonly Term I = Nodes.Type("System.Int32"), S = Nodes.Type("System.String"), B = Nodes.Type("System.Boolean"), D = Nodes.Type("System.Double");
    static readonly Term N = Nodes.Type("Mpl.Run.NumVal"), II = Nodes.Fn(I, I), III = Nodes.Fn(I, I, I), IIB = Nodes.Fn(I, I, B);
    static readonly Term I5 = Nodes.Fn(I, I, I, I, I, I);
    /// <summary>
    /// Two nullary constructors, 0 and 1; IfLess1 takes the alternative for constructor 1 as the
    /// true branch.
    /// </summary>
    static readonly void*** boolean = Nodes.DataType((IntPtr)Nodes.Con(0), (IntPtr)Nodes.Con(1));

    static Vector Vec(params IntPtr[] v) => Nodes.Vec(v);
    static IntPtr P(void* v) => (IntPtr)v;
    /// <summary>
    /// Int and Var return deferred pushes, so they can be passed as arguments and emitted inside
    /// the argument bracket that Args opens.
    /// </summary>
    static Action Int(AsmProxy* p, int i) => () => Module1.Push(p, i);
    static Action Var(AsmProxy* p, void* v) => () => Module1.Push(p, v);

    // Arguments of type ty, then the end of the application.
    static void Args(AsmProxy* p, Term ty, params Action[] args) {
        // Every argument is bracketed with the same type ty, and the final PopContext closes the
        // application that the caller's BeginApp opened, so a BeginApp must precede this.
        foreach (Action a in args) {
            Module1.BeginArg(p, ty);
            a();
            Module1.EndArg(p, ty);
        }
        Module1.PopContext(p);
    }
    static Action Call(AsmProxy* p, void* f, Term ty, bool tail, params Action[] args) => () => {
        // The count passed is args.Length, so it always matches the argument brackets Args emits;
        // Call and Prim give every argument type I, so double arguments go through Args with D
        // directly.
        Module1.BeginApp(p, f, ty, args.Length, tail, null);
        Args(p, I, args);
    };
    static Action Prim(AsmProxy* p, int op, Term ty, params Action[] args) => () => {
        Module1.BeginApp(p, op, ty, args.Length, false, null);
        Args(p, I, args);
    };
    static void Str(AsmProxy* p, Action a) {
        // Wraps one int in Convert.ToString, so most tests compare a string result.
        Module1.BeginApp(p, Nodes.Type("System.Convert.ToString(System.Int32)"), Nodes.Fn(I, S), 1, false, null);
        Args(p, I, a);
    }
    // case n < 1 of true -> yes | false -> no
    static Action IfLess1(AsmProxy* p, void* n, Action yes, Action no) => () => {
        // The comparison leaves a boolean value that BeginCase then examines with two
        // alternatives.
        Prim(p, 3, IIB, Var(p, n), Int(p, 1))();
        Module1.BeginCase(p, boolean, 2);
        Module1.BeginAlt(p, Nodes.DataCon(boolean, 1));
        yes();
        Module1.BeginAlt(p, Nodes.DataCon(boolean, 0));
        no();
        Module1.EndCase(p);
    };
    // fix fs[i] ps[i] = bodies[i] in body
    static void Fix(AsmProxy* p, bool cont, Vector fs, Vector free, Vector[] ps, Action[] bodies, Action body) {
        // Every DefineFunction precedes the first body, so any body can call any function of the
        // group, as ev and od call each other; ps and bodies must have equal length.
        Module1.BeginFix(p, cont, fs, free);
        for (int i = 0; i < ps.Length; i++)
            Module1.DefineFunction(p, i, ps[i], null);
        for (int i = 0; i < ps.Length; i++) {
            Module1.BeginFunction(p, ps[i], null);
            bodies[i]();
            Module1.Return(p);
            Module1.EndFunction(p);
        }
        Module1.BeginFixBody(p);
        body();
        Module1.EndFixBody(p);
        Module1.EndFix(p);
    }
    static void Let(AsmProxy* p, void* v, Action val, Action body) {
        // The value is emitted before BeginLet binds v, so the value cannot see v and an inner
        // binding of the same name shadows the outer one.
        val();
        Module1.BeginLet(p, v);
        body();
        Module1.EndLet(p);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LetBindsShadowsAndLooksOutward(bool lightweight) {
        void* x = Nodes.Var("x", I), y = Nodes.Var("y", I);
        // Trace: x = 40, y = 2, and the inner x = 40 + 2 shadows the outer x, giving "42".
        object r = Nodes.Run(lightweight, p => Str(p, () =>
            Let(p, x, Int(p, 40), () =>
                Let(p, y, Int(p, 2), () =>
                    Let(p, x, Prim(p, 0, III, Var(p, x), Var(p, y)), Var(p, x))))));
        Assert.Equal("42", r);
    }

    // try cadd(NumVal(dadd(ineg 2, add' 4 6), sqrt 0.25), 1) (a tail call) with e -> 0, where
    // fix add n m = n + m and add' is its value on the stack
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApplicationInEachForm(bool lightweight) {
        void* add = Nodes.Var("add", III), n = Nodes.Var("n", I), m = Nodes.Var("m", I), e = Nodes.Var("e", Nodes.Type("System.Exception"));
        object r = Nodes.Run(lightweight, p =>
            Fix(p, false, Vec(P(add)), Vec(), new[] { Vec(P(n), P(m)) }, new[] { Prim(p, 0, III, Var(p, n), Var(p, m)) }, () => {
                Module1.BeginExceptionBlock(p, N);
                // The outer application is a tail call inside the exception block; its result is a
                // NumVal built from two doubles.
                Module1.BeginApp(p, 5, Nodes.Fn(N, N, N), 2, true, null);
                Module1.BeginArg(p, N);
                Module1.BeginApp(p, N, Nodes.Fn(D, D, N), 2, false, null);
                Module1.BeginArg(p, D);
                // ineg 2 is -2 and add' 4 6 is 10, so dadd gives 8.0; with sqrt 0.25 = 0.5 the
                // inner NumVal is (8, 0.5).
                Prim(p, 4, Nodes.Fn(I, I, D), Prim(p, 7, II, Int(p, 2)), () => {
                    // This BeginApp names no function: add is pushed as a value and BeginArgs
                    // marks where the arguments begin.
                    Module1.BeginApp(p, III, 2, false, null);
                    Module1.Push(p, add);
                    Module1.BeginArgs(p);
                    Args(p, I, Int(p, 4), Int(p, 6));
                })();
                Module1.EndArg(p, D);
                Module1.BeginArg(p, D);
                Module1.BeginApp(p, 6, Nodes.Fn(D, D), 1, false, null);
                Args(p, D, () => Module1.Push(p, 0.25));
                Module1.EndArg(p, D);
                Module1.PopContext(p);
                Module1.EndArg(p, N);
                Module1.BeginArg(p, N);
                // cadd's second argument is pushed as a pair of doubles, (1, 0), so (8, 0.5) + (1,
                // 0) = (9, 0.5).
                Module1.Push(p, 1.0, 0.0);
                Module1.EndArg(p, N);
                Module1.PopContext(p);
                Module1.BeginCatchBlock(p, e);
                // The handler's value (0, 0) is used only if the body throws; the assert expects
                // the body's value.
                Module1.Push(p, 0.0, 0.0);
                Module1.EndExceptionBlock(p);
            }));
        Assert.Equal(new NumVal(9, 0.5), r);
        // a known function and a primitive applied by a front end that calls BeginArgs for them too: add (iadd 40 1) 1
        Assert.Equal("42", Nodes.Run(lightweight, p =>
            Fix(p, false, Vec(P(add)), Vec(), new[] { Vec(P(n), P(m)) }, new[] { Prim(p, 0, III, Var(p, n), Var(p, m)) }, () => Str(p, () => {
                Module1.BeginApp(p, add, III, 2, false, null);
                Module1.BeginArgs(p);
                // 40 + 1 = 41, then add 41 1 = 42, with BeginArgs called for a known function and
                // a primitive alike.
                Args(p, I, () => { Module1.BeginApp(p, 0, III, 2, false, null); Module1.BeginArgs(p); Args(p, I, Int(p, 40), Int(p, 1)); }, Int(p, 1));
            }))));
    }

    // fix add5 a b c d e = a+b+c+d+e; k a = add5 a
    // in let g = add5 1 2 in let h = add5 in g 3 4 5 + h 1 1 1 1 1 + k 1 2 3 4 5 + [h] 2 2 2 2 2 + add5 1 1 1 1 1
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PartialOverAndManyArguments(bool lightweight) {
        void* add5 = Nodes.Var("add5", I5), k = Nodes.Var("k", Nodes.Fn(I, Nodes.Fn(I, I, I, I, I))), g = Nodes.Var("g", Nodes.Fn(I, I, I, I)), h = Nodes.Var("h", I5);
        void* a = Nodes.Var("a", I), b = Nodes.Var("b", I), c = Nodes.Var("c", I), d = Nodes.Var("d", I), e = Nodes.Var("e", I), a2 = Nodes.Var("a2", I);
        object r = Nodes.Run(lightweight, p => Str(p, () => {
            Action one = Int(p, 1);
            // One Action is reused five times, and each call emits a fresh push of 1.
            Action[] ones = { one, one, one, one, one };
            Action hOnStack = () => {
                Module1.BeginApp(p, I5, 5, false, null);
                Module1.Push(p, h);
                Module1.BeginArgs(p);
                Args(p, I, Int(p, 2), Int(p, 2), Int(p, 2), Int(p, 2), Int(p, 2));
            };
            // Trace: g 3 4 5 = 1+2+3+4+5 = 15, h ones = 5, k 1 gives add5 1, which
            // over-application feeds 2 3 4 5 for 15, [h] twos = 10, add5 ones = 5; the sum is 50.
            Fix(p, false, Vec(P(add5), P(k)), Vec(), new[] { Vec(P(a), P(b), P(c), P(d), P(e)), Vec(P(a2)) },
                new[] { Prim(p, 0, III, Prim(p, 0, III, Var(p, a), Var(p, b)), Prim(p, 0, III, Prim(p, 0, III, Var(p, c), Var(p, d)), Var(p, e))),
                        Call(p, add5, I5, true, Var(p, a2)) }, () =>
                Let(p, g, Call(p, add5, I5, false, Int(p, 1), Int(p, 2)), () =>
                    Let(p, h, Var(p, add5), Prim(p, 0, III,
                        Prim(p, 0, III, Call(p, g, Nodes.Fn(I, I, I, I), false, Int(p, 3), Int(p, 4), Int(p, 5)), Call(p, h, I5, false, ones)),
                        Prim(p, 0, III, Call(p, k, Nodes.Fn(I, Nodes.Fn(I, I, I, I, I)), false, Int(p, 1), Int(p, 2), Int(p, 3), Int(p, 4), Int(p, 5)),
                            Prim(p, 0, III, hOnStack, Call(p, add5, I5, false, ones)))))));
        }));
        Assert.Equal("50", r);
    }

    // let k = 10 in fix f n = let m = n + k in m; f5 a b c d e = a + k in let g = f in g 5 + f 1 + f5' 1 1 1 1 1
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClosuresCaptureFreeVariables(bool lightweight) {
        void* k = Nodes.Var("k", I), f = Nodes.Var("f", II), n = Nodes.Var("n", I), m = Nodes.Var("m", I), g = Nodes.Var("g", II);
        void* f5 = Nodes.Var("f5", I5), a = Nodes.Var("a", I), b = Nodes.Var("b", I), c = Nodes.Var("c", I), d = Nodes.Var("d", I), e = Nodes.Var("e", I);
        object r = Nodes.Run(lightweight, p => Str(p, () =>
            Let(p, k, Int(p, 10), () =>
                Fix(p, false, Vec(P(f), P(f5)), Vec(P(k)), new[] { Vec(P(n)), Vec(P(a), P(b), P(c), P(d), P(e)) },
                    new[] { () => Let(p, m, Prim(p, 0, III, Var(p, n), Var(p, k)), Var(p, m)), Prim(p, 0, III, Var(p, a), Var(p, k)) }, () =>
                    Let(p, g, Var(p, f), Prim(p, 0, III, Prim(p, 0, III, Call(p, g, II, false, Int(p, 5)), Call(p, f, II, false, Int(p, 1))),
                        () => {
                            // f5 is pushed as a value and applied to five 1s, giving 1 + 10 = 11,
                            // so the total is 15 + 11 + 11 = 37.
                            Module1.BeginApp(p, I5, 5, false, null);
                            Module1.Push(p, f5);
                            Module1.BeginArgs(p);
                            Args(p, I, Int(p, 1), Int(p, 1), Int(p, 1), Int(p, 1), Int(p, 1));
                        }))))));
        Assert.Equal("37", r);
    }

    // let k = 1 in fix j x = str x (continuation) in fix ev n = if n < 1 then k else od (n - 1); od n = if n < 1 then 0 else ev (n - 1);
    // loop n acc = if n < 1 then acc else loop (n - 1) (acc + 2) in j (ev 8 + loop 100000 0)
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RecursionContinuationAndTailJump(bool lightweight) {
        void* k = Nodes.Var("k", I), j = Nodes.Var("j", Nodes.Fn(I, S)), x = Nodes.Var("x", I), ev = Nodes.Var("ev", II), od = Nodes.Var("od", II), loop = Nodes.Var("loop", III);
        void* n = Nodes.Var("n", I), n2 = Nodes.Var("n2", I), n3 = Nodes.Var("n3", I), acc = Nodes.Var("acc", I);
        object r = Nodes.Run(lightweight, p => {
            // The boolean representation is requested before any case code that IfLess1 emits.
            Module1.GetDataRep(p, boolean);
            Let(p, k, Int(p, 1), () =>
            Fix(p, true, Vec(P(j)), Vec(P(k)), new[] { Vec(P(x)) }, new Action[] { () => Str(p, Var(p, x)) }, () =>
                Fix(p, false, Vec(P(ev), P(od), P(loop)), Vec(P(k)), new[] { Vec(P(n)), Vec(P(n2)), Vec(P(n3), P(acc)) }, new[] {
                    IfLess1(p, n, Var(p, k), Call(p, od, II, false, Prim(p, 1, III, Var(p, n), Int(p, 1)))),
                    IfLess1(p, n2, Int(p, 0), Call(p, ev, II, true, Prim(p, 1, III, Var(p, n2), Int(p, 1)))),
                    IfLess1(p, n3, Var(p, acc), Call(p, loop, III, true, Prim(p, 1, III, Var(p, n3), Int(p, 1)), Prim(p, 0, III, Var(p, acc), Int(p, 2)))) },
                    Call(p, j, Nodes.Fn(I, S), true, Prim(p, 0, III, Call(p, ev, II, false, Int(p, 8)), Call(p, loop, III, false, Int(p, 100000), Int(p, 0)))))));
        });
        Assert.Equal("200001", r);
    }

    // A constructor with fields (record, data, object, tagged) pushed and applied later, or applied to all but its
    // last field and then to that, builds what its direct application builds; iadd 40 and dadd 1.5 applied later to 2
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ConstructorsAndPrimitivesAsFunctionValues(bool lightweight) {
        Term O = Nodes.Type("System.Object");
        // Four shapes; fs[0] gives constructor 0's field types, and within each shape those fields
        // share one type, so Args can use f[0] for all of them.
        foreach (Term[][] fs in new[] { new[] { new[] { I, I } }, new[] { new[] { I, I, I }, new Term[0] }, new[] { new[] { S }, new[] { N } }, new[] { new[] { I, I, I }, new[] { I }, new Term[0] } }) {
            void*** dt = Nodes.DataType(fs.Select((t, i) => (IntPtr)Nodes.Con(i, t)).ToArray());
            Term[] f = fs[0];
            int n = f.Length;
            Term fn = Nodes.Fn(f.Concat(new[] { O }).ToArray());
            object Build(int form) => Nodes.Run(lightweight, p => {
                // A single field is a string in the shape where n is 1, so a string constant
                // replaces the int.
                Action[] args = { n == 1 ? () => Module1.Push(p, Nodes.Type("x")) : Int(p, 1), Int(p, 2), Int(p, 3) };
                Module1.GetDataRep(p, dt);
                // Form 0 applies the constructor directly, form 1 pushes it as a value and applies
                // it, and form 2 applies it to the first n - 1 fields and then the result to the
                // last.
                if (form == 2) {
                    Module1.BeginApp(p, Nodes.Fn(f[0], O), 1, false, null);
                    Module1.BeginApp(p, Nodes.DataCon(dt, 0), fn, n - 1, false, null);
                    Args(p, f[0], args.Take(n - 1).ToArray());
                } else if (form == 1) {
                    Module1.BeginApp(p, fn, n, false, null);
                    Module1.Push(p, Nodes.DataCon(dt, 0));
                } else
                    Module1.BeginApp(p, Nodes.DataCon(dt, 0), fn, n, false, null);
                if (form > 0)
                    Module1.BeginArgs(p);
                // The skip is 0 for forms 0 and 1 and n - 1 for form 2; with n = 3, form 2 takes
                // only args[2], the 3.
                Args(p, f[0], args.Skip(form / 2 * (n - 1)).Take(form == 2 ? 1 : n).ToArray());
            });
            // Data results are compared by tag and field text.
            object Show(object o) => o is Data d ? d.Tag + ":" + string.Join(",", d.Fields) : o;
            Assert.Equal(Show(Build(0)), Show(Build(1)));
            Assert.Equal(Show(Build(0)), Show(Build(2)));
        }
        foreach (bool i in new[] { true, false }) {
            Term t = i ? I : D;
            Assert.Equal(i ? 42 : (object)3.5, Nodes.Run(lightweight, p => {
                Module1.BeginApp(p, Nodes.Fn(t, O), 1, false, null);
                // The primitive gets one of its two arguments, and the outer application supplies
                // the second: 40 + 2 = 42 or 1.5 + 2.0 = 3.5.
                Module1.BeginApp(p, i ? 0 : 4, Nodes.Fn(t, t, t), 1, false, null);
                Args(p, t, i ? Int(p, 40) : () => Module1.Push(p, 1.5));
                Module1.BeginArgs(p);
                Args(p, t, i ? Int(p, 2) : () => Module1.Push(p, 2.0));
            }));
        }
    }
}
