/*
 * Checks the assembler's lifecycle and module-level code in both modes: the lightweight one (third
 * CreateAsm argument true) and the one that builds onto a TypeBuilder. The first test reads the
 * raw asm block as ints to find the GCHandle to its IL assembler and the proxy that was current
 * before it. It expects the allocator to hand a freed 24-byte block back, and uses that to see the
 * block freed. Other tests run small programs through Nodes.Run, checking let-bound and
 * dynamically defined variables and how complex constants are shared. The assembly-level attribute
 * runs tests one at a time, since they share Module1.currentProxy and the allocator, and one test
 * drains that allocator.
 */
using System;
using System.Runtime.InteropServices;
using gen;
using Mpl.Run;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The assembler's life, module code and literals.</summary>
public unsafe class AsmTests {
    static readonly Term intT = Nodes.Type("System.Int32"), numT = Nodes.Type("Mpl.Run.NumVal");

    [Fact]
    public void CreateAsmInBothModesAndDestroyEachWay() {
        // currentProxy holds the address of the assembler being built: a new one becomes current
        // and keeps the previous value in its int at index 3, which Finish puts back.
        int before = Module1.currentProxy;
        // In lightweight mode the first argument is a fresh four-byte block rather than a handle,
        // and the asm's int at index 2 is a GCHandle to an IlAsm.
        Asm* light = Module1.CreateAsm(Module1.@new(4), Nodes.Info, true, false);
        Assert.IsType<IlAsm>(GCHandle.FromIntPtr((IntPtr)((int*)light)[2]).Target);
        Assert.Equal(before, ((int*)light)[3]);
        Assert.Equal((int)light, Module1.currentProxy);
        Module1.Push((AsmProxy*)light, 1.0, 0.0);
        Module1.Return((AsmProxy*)light);
        Module1.Finish((AsmProxy*)light);
        Assert.Equal(before, Module1.currentProxy);
        Module1.DestroyAsmProxy((AsmProxy*)light);
        // After DestroyAsmProxy the 24-byte block is free, so the next 24-byte allocation must
        // return the same address; that block is then deleted as an ordinary allocation.
        Assert.Equal((IntPtr)light, (IntPtr)Module1.@new(24));
        Module1.delete(light);

        var tb = System.AppDomain.CurrentDomain.DefineDynamicAssembly(new System.Reflection.AssemblyName("m"), System.Reflection.Emit.AssemblyBuilderAccess.Run).DefineDynamicModule("m").DefineType("M");
        GCHandle h = GCHandle.Alloc(tb);
        // Type mode takes a GCHandle to a TypeBuilder. h is freed right after CreateAsm and the
        // later calls still run, so the assembler must not rely on h staying allocated.
        Asm* typed = Module1.CreateAsm((void*)GCHandle.ToIntPtr(h), Nodes.Info, false, false);
        h.Free();
        Module1.Push((AsmProxy*)typed, 1.0, 0.0);
        Module1.Return((AsmProxy*)typed);
        Module1.Finish((AsmProxy*)typed);
        GCHandle asm = GCHandle.FromIntPtr((IntPtr)((int*)typed)[2]);
        // DestroyAsmAttachment is expected to release the handle held at index 2 as well as free
        // the 24-byte block.
        Module1.DestroyAsmAttachment(typed);
        Assert.False(asm.IsAllocated && asm.Target != null);
        Assert.Equal((IntPtr)typed, (IntPtr)Module1.@new(24));
        Module1.delete(typed);
    }

    [Fact]
    public void NullAllocationGivesNullProxy() {
        var blocks = new System.Collections.Generic.List<IntPtr>();
        void* b;
        // Drains the allocator, first in 1 MB blocks and then in 24-byte ones, the size of an asm
        // block. The loops end only because @new returns null, not throws, when out of space.
        while ((b = Module1.@new(1 << 20)) != null)
            blocks.Add((IntPtr)b);
        while ((b = Module1.@new(24)) != null)
            blocks.Add((IntPtr)b);
        // With no room left for the asm block, CreateAsm reports the failure by returning null.
        Assert.True(Module1.CreateAsm(null, Nodes.Info, true, false) == null);
        // Every block is handed back so the serially run tests that follow find the allocator as
        // before.
        foreach (IntPtr p in blocks)
            Module1.delete((void*)p);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ModuleVariablesAndLiterals(bool lightweight) {
        // a void module variable (a void method's result) gets no element, as it gets no field in type mode
        Term voidT = Nodes.Type("System.Void");
        Assert.Equal("after", Nodes.Run(lightweight, p => {
            // Thread.Sleep(0) yields void; the let binds u to it, and the body pushes the text
            // "after", which becomes the run's result.
            Module1.BeginApp(p, Nodes.Type("System.Threading.Thread.Sleep(System.Int32)"), Nodes.Fn(intT, voidT), 1, false, null);
            Module1.Push(p, 0);
            Module1.PopContext(p);
            Module1.BeginLet(p, Nodes.Var("u", voidT));
            Module1.Push(p, Nodes.Type("after"));
            Module1.EndLet(p);
        }));

        // x is let-bound and c is defined dynamically in slot 0, and both are read in the module's
        // own code.
        void* x = Nodes.Var("x", intT, true), c = Nodes.Var("c", numT, true);
        void** pair = Nodes.Con(0, intT, numT);
        void*** pairT = Nodes.DataType((IntPtr)pair);
        var r = (Data)Nodes.Run(lightweight, p => {
            // GetDataRep for the data type comes before any use of its constructor, as in every
            // test here that builds data.
            Module1.GetDataRep(p, pairT);
            // x = 40 and c = 3+4i. The pair constructor is applied to x and to cadd(c, 1+0i)
            // (primitive 5), so the fields are 40 and 4+4i.
            Module1.PushUnsigned(p, 40u);
            Module1.BeginLet(p, x);
            Module1.Push(p, 3.0, 4.0);
            Module1.DynamicDef(p, c, 0);
            Module1.BeginApp(p, pair, Nodes.Fn(intT, numT, Nodes.Data(pairT)), 2, false, null);
            Module1.BeginArg(p, intT);
            Module1.Push(p, x);
            Module1.EndArg(p, intT);
            Module1.BeginArg(p, numT);
            Module1.BeginApp(p, 5, Nodes.Fn(numT, numT, numT), 2, false, null);
            Module1.Push(p, c);
            Module1.Push(p, 1.0, 0.0);
            Module1.PopContext(p);
            Module1.EndArg(p, numT);
            Module1.PopContext(p);
            Module1.EndLet(p);
        });
        Assert.Equal(new object[] { 40, new NumVal(4, 4) }, r.Fields);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ComplexConstantsAreDefinedOncePerModuleAndZeroAndOneReuseNumVal(bool lightweight) {
        // A one-constructor type with four complex fields lets the test look at the object each
        // pushed constant becomes.
        void** four = Nodes.Con(0, numT, numT, numT, numT);
        void*** quad = Nodes.DataType((IntPtr)four);
        var r = (Data)Nodes.Run(lightweight, p => {
            Module1.GetDataRep(p, quad);
            Module1.BeginApp(p, four, Nodes.Fn(numT, numT, numT, numT, Nodes.Data(quad)), 4, false, null);
            // 3+4i is pushed twice and must give the same object, so a constant is emitted once
            // per module and reused. 1+0i and 0+0i must be NumVal.One and NumVal.Zero themselves.
            foreach (var c in new[] { (3.0, 4.0), (3.0, 4.0), (1.0, 0.0), (0.0, 0.0) }) {
                Module1.BeginArg(p, numT);
                Module1.Push(p, c.Item1, c.Item2);
                Module1.EndArg(p, numT);
            }
            Module1.PopContext(p);
        });
        Assert.Equal(new NumVal(3, 4), r.Fields[0]);
        Assert.Same(r.Fields[0], r.Fields[1]);
        Assert.Same(NumVal.One, r.Fields[2]);
        Assert.Same(NumVal.Zero, r.Fields[3]);
    }
}
