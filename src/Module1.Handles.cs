internal partial class Module1
{
    /// <summary>
    /// Allocates a GCHandle with no target and writes its value, cut to 32 bits, into the slot's
    /// first four bytes; the slot is returned so a caller can chain it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe HandleSlot* AllocateHandle(HandleSlot* handleSlot)
    {
        System.IntPtr ptr = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)handleSlot = (int)ptr;
        return handleSlot;
    }

    /// <summary>
    /// Frees the handle held in the slot and zeroes the slot, so it no longer names a handle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeHandle(HandleSlot* handleSlot)
    {
        System.IntPtr value = new System.IntPtr(*(int*)handleSlot);
        System.Runtime.InteropServices.GCHandle h = (System.Runtime.InteropServices.GCHandle)value;
        h.Free();
        *(int*)handleSlot = 0;
    }

    /// <summary>
    /// Replaces the handle's target with t without reallocating; the slot must hold a live handle
    /// from AllocateHandle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe HandleSlot* SetMessage(HandleSlot* handleSlot, string t)
    {
        System.IntPtr value = new System.IntPtr(*(int*)handleSlot);
        System.Runtime.InteropServices.GCHandle h = (System.Runtime.InteropServices.GCHandle)value;
        h.Target = t;
        return handleSlot;
    }

    /// <summary>
    /// Returns the stored string, or null when SetMessage has not run since AllocateHandle.
    /// </summary>
    internal static unsafe string GetMessage(HandleSlot* handleSlot)
    {
        System.IntPtr value = new System.IntPtr(*(int*)handleSlot);
        System.Runtime.InteropServices.GCHandle h = (System.Runtime.InteropServices.GCHandle)value;
        return (string)(h.Target);
    }
}
