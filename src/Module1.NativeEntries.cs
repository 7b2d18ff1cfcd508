partial class Module1 {

    /// <summary>
    /// Declared without DllImport, unlike the entries bound to native by name; the Unmanaged and
    /// PreserveSig flags alone mark it as a native method whose signature is kept as written.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged|System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();


    /// <summary>
    /// Native CRT entries are bound to the native stand-in library by their own names.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="_amsg_exit",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int p0);


    /// <summary>
    /// Uses the same bare native declaration as _getFiberPtrId, with no arguments and no result.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged|System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();


    /// <summary>
    /// Win32 Sleep uses StdCall, unlike the Cdecl CRT entries here. p0 is the delay in
    /// milliseconds, and SetLastError lets Marshal.GetLastWin32Error be read after the call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="Sleep",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void Sleep(uint p0);


    /// <summary>
    /// Never returns: it always throws a plain System.Exception. LoadModule passes the text read
    /// back from its message slot, which is null if no message was ever set.
    /// </summary>
    public static void ThrowModuleLoadException(string message,System.Exception innerException)
    {
        throw new System.Exception(message, innerException);
    }


    /// <summary>
    /// Works like the two-argument overload, but the thrown exception has no inner exception.
    /// </summary>
    public static void ThrowModuleLoadException(string message)
    {
        throw new System.Exception(message);
    }


    /// <summary>
    /// Cdecl entry named ij with no arguments and no result.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ij",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void ij();


    /// <summary>
    /// Always throws. The message comes from loadException, and the inner exception is
    /// cleanupException, or loadException when cleanupException is null. Example: when both are
    /// null, the thrown exception has the default System.Exception message and no inner exception.
    /// </summary>
    public static void ThrowNestedModuleLoadException(System.Exception loadException,System.Exception cleanupException)
    {
        throw new System.Exception(loadException?.Message, cleanupException ?? loadException);
    }


    /// <summary>
    /// Adds handler to both DomainUnload and ProcessExit of the current domain, so one shutdown may
    /// invoke it twice. Each call of this method adds two more subscriptions; a repeated call does
    /// not replace the earlier ones.
    /// </summary>
    public static void RegisterUnloadHandler(System.EventHandler handler)
    {
        System.AppDomain.CurrentDomain.DomainUnload += handler;
        System.AppDomain.CurrentDomain.ProcessExit += handler;
    }


    /// <summary>
    /// ProcessExitCallback calls this only when nativeStartupFinished is set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="_cexit",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();


    /// <summary>
    /// Bound by its C runtime name with Cdecl; it takes nothing and returns nothing to managed
    /// callers.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="terminate",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern void terminate();


    /// <summary>
    /// Takes a raw pointer to an _EXCEPTION_POINTERS record, so the caller must keep that record
    /// valid for the call; the int result is passed back unchanged.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="__FrameUnwindFilter",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);


    /// <summary>
    /// The short-named entries from here bind native exports of the same names. Those declared
    /// ThisCall pass their first pointer as the native this pointer and the rest on the stack.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iq",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void iq(Hex.Error* p0);


    /// <summary>
    /// ir has three overloads, this one and two below, all bound to the same Cdecl export; they
    /// differ only in the managed type of the second argument (Term, sbyte*, std.ab*).
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ir",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Hex.Error* ir(Hex.Error* p0,Term p1);


    /// <summary>
    /// ThisCall: p0 goes as the this pointer, and the uint follows it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="it",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Hex.Error* it(Hex.Error* p0,uint p1);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iu",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void iu(Hex.Error* p0);


    /// <summary>
    /// Returns a native sbyte pointer as is; no conversion to a managed string happens here.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iv",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* iv(std.ab* p0);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iw",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint iw(std.ab* p0);


    /// <summary>
    /// The two ix overloads bind the same ThisCall export; this one adds a byte pointer and a uint
    /// after the object pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ix",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.ab* ix(std.ab* p0,sbyte* p1,uint p2);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="delete",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* p0);


    /// <summary>
    /// Second ix overload on the same export, passing only the object pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ix",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe std.ab* ix(std.ab* p0);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iy",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void iy(std.ab* p0);


    /// <summary>
    /// Cdecl entry that takes a byte pointer and returns a uint.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="iz",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint iz(sbyte* p0);


    /// <summary>
    /// ThisCall with the tag as the this pointer; the result comes back as an untyped pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="TagId",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* TagId(Hex.Tag* p0);


    /// <summary>
    /// Second ir overload on the same export, with a byte pointer as the second argument.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ir",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Hex.Error* ir(Hex.Error* p0,sbyte* p1);


    /// <summary>
    /// Declared like _getFiberPtrId, without DllImport, taking a uint and returning an untyped
    /// pointer.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged|System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* jb(uint p0);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ir",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Hex.Error* ir(Hex.Error* p0,std.ab* p1);


    /// <summary>
    /// Called after FreeAsmHandle or DestroyComponent when an Asm or proxy is torn down, taking the
    /// inner pointer at offset 16 or 8.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="DestroyAttachment",CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged|System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroyAttachment(Attachment* p0);


    /// <summary>
    /// A bare native declaration like jb, taking an Attachment pointer.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged|System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void jd(Attachment* p0);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="je",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void je(void* p0);


    /// <summary>
    /// Cdecl C runtime entry with no arguments, returning an int.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="_purecall",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int _purecall();


    /// <summary>
    /// ThisCall with the component as the this pointer and an error pointer after it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="jf",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void jf(Hex.Component* p0,Hex.Error* p1);


    [System.Runtime.InteropServices.DllImport("native",EntryPoint="jg",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void jg(Hex.Component* p0,std.au* p1);


    /// <summary>
    /// The @ prefix lets the C# keyword new serve as the method name. CreateAsm asks for 24 bytes
    /// and treats a null result as a failed allocation, returning null itself.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="new",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.Cdecl)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint p0);


    /// <summary>
    /// ThisCall, so the component pointer is the this pointer. DestroyAsm passes the Asm pointer
    /// unchanged, and DestroyAsmAttachment passes it after an 8-byte offset.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="DestroyComponent",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe void DestroyComponent(Hex.Component* p0);


    /// <summary>
    /// ThisCall with the component as the this pointer and an int, returning a component pointer.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("native",EntryPoint="ji",SetLastError=true,CallingConvention=System.Runtime.InteropServices.CallingConvention.ThisCall)]
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged)]
    [System.Security.SuppressUnmanagedCodeSecurity]
    public static extern unsafe Hex.Component* ji(Hex.Component* p0,int p1);

}
