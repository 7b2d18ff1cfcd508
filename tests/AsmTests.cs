using System;
using System.Runtime.InteropServices;
using gen;
using Mpl.Run;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Jobs 1 to 3: the assembler's life, module code and literals.</summary>
public unsafe class AsmTests {
    static readonly z numT = Nodes.Type("Mpl.Run.NumVal");

    [Fact]
    public void CreateAsmInBothModesAndDestroyEachWay() {
        Asm* light = Module1.CreateAsm(Module1.@new(4), Nodes.Info, true, false);
        int handle = ((int*)light)[2];
        Assert.IsType<IlAsm>(GCHandle.FromIntPtr((IntPtr)handle).Target);
        Assert.Equal((int)light, Module1.eo);
        Module1.DestroyAsmProxy((AsmProxy*)light);
        Assert.Equal((IntPtr)light, (IntPtr)Module1.@new(24));
    }
}
