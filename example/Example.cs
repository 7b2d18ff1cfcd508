// The library's example: plays the front end of a small program, compiles it through the Module1
// forwarders and prints what the compiled code returns.
using System;
using gen;

unsafe static class Example {
    static void Main() {
        z intT = Nodes.Type("System.Int32");
        z strT = Nodes.Type("System.String");
        void* fact = Nodes.Var("fact", Nodes.Fn(intT, intT));
        void* n = Nodes.Var("n", intT);
        void*** boolean = Nodes.DataType((IntPtr)Nodes.Con(0), (IntPtr)Nodes.Con(1));
        void** no = Nodes.DataCon(boolean, 0), yes = Nodes.DataCon(boolean, 1);

        // System.Convert.ToString(fix fact n = case n < 1 of true -> 1 | false -> n * fact (n - 1) in fact 5)
        object result = Nodes.Run(true, p => {
            Module1.GetDataRep(p, boolean);
            Module1.BeginApp(p, Nodes.Type("System.Convert.ToString(System.Int32)"), Nodes.Fn(intT, strT), 1, false, null);
            Module1.BeginArg(p, intT);
            Module1.BeginFix(p, false, Nodes.Vec((IntPtr)fact), Nodes.Vec());
            Module1.DefineFunction(p, 0, Nodes.Vec((IntPtr)n), Nodes.Tag(1));
            Module1.BeginFunction(p, Nodes.Vec((IntPtr)n), Nodes.Tag(1));
            Module1.BeginApp(p, 3, Nodes.Fn(intT, intT, Nodes.Type("System.Boolean")), 2, false, null);
            Module1.Push(p, n); Module1.Push(p, 1);
            Module1.PopContext(p);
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
            Module1.PopContext(p);
            Module1.PopContext(p);
            Module1.PopContext(p);
            Module1.EndAlt(p);
            Module1.EndCase(p);
            Module1.Return(p);
            Module1.EndFunction(p);
            Module1.BeginFixBody(p);
            Module1.BeginApp(p, fact, Nodes.Fn(intT, intT), 1, false, null);
            Module1.Push(p, 5);
            Module1.PopContext(p);
            Module1.EndFixBody(p);
            Module1.EndFix(p);
            Module1.EndArg(p, intT);
            Module1.PopContext(p);
        });
        Console.WriteLine("fact 5 = " + result);
    }
}
