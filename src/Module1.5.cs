partial class Module1 {
    /// <summary>
    /// The current proxy, whose assembler serves callables that have none of their own.
    /// </summary>
    internal static int eo;

    internal static unsafe gen.AsmProxy* gu(gen.AsmProxy* proxy, gen.IlAsm asm, int count)
    {
        // Makes the proxy current: the GC handle of its IlAsm at 8, the previous current proxy at
        // 12 (Finish restores it), and the owner of the attachment part at 16.
        int* words = (int*)proxy;
        words[0] = count;
        words[2] = (int)(System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(asm);
        words[3] = eo;
        words[4] = (int)proxy;
        eo = (int)proxy;
        return proxy;
    }

    internal static unsafe void ic(gen.AsmProxy* inner)
    {
        // Releases the GC handle of the IlAsm, held 8 bytes before the proxy's inner part.
        int* handle = (int*)inner - 2;
        if (*handle != 0)
        {
            System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(*handle)).Free();
            *handle = 0;
        }
    }
}
