partial class Module1 {
    /// <summary>
    /// DomainUnload sets this to 1 the first time it passes its guard, so the exit callbacks run at
    /// most once until ResetExitCallbackRan writes 0 back. FixedAddressValueType keeps this static
    /// at one fixed address.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int exitCallbackRan;

    /// <summary>
    /// This field and the other g.Progress.State fields below return to NotStarted only through
    /// their matching Reset methods.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static g.Progress.State vtablesState;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static bool isDefaultDomain;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static g.Progress.State nativeState;

    /// <summary>
    /// DomainUnload does nothing while this is 0, so its exit work happens only once this field is
    /// nonzero.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static int moduleLoaded;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static g.Progress.State perAppDomainState;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static g.Progress.State perProcessState;

    /// <summary>
    /// Start of the app-domain exit list: a block of 32 function-pointer slots from AllocHGlobal,
    /// set by _initatexit_app_domain.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void* __onexitbegin_app_domain;

    /// <summary>
    /// End of the used part of that list; it starts equal to the begin pointer, which means the
    /// list is empty.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static unsafe void* __onexitend_app_domain;

    /// <summary>
    /// Capacity of the list in entries, not bytes; it is set to 32 together with the two pointers.
    /// </summary>
    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    [System.Runtime.CompilerServices.FixedAddressValueType]
    internal static g.RootSlot defaultDomainHandle;

    /// <summary>
    /// Each Reset method puts one static back to its starting value and changes nothing else, so
    /// the fields can be reset one at a time in any order.
    /// </summary>
    internal static void ResetModuleLoaded()
    {
        moduleLoaded = 0;
    }

    /// <summary>
    /// After this runs, the next DomainUnload call that finds moduleLoaded nonzero can run the exit
    /// callbacks again.
    /// </summary>
    internal static void ResetExitCallbackRan()
    {
        exitCallbackRan = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetPerAppDomainState()
    {
        perAppDomainState = g.Progress.State.NotStarted;
    }

    internal static void ResetNativeState()
    {
        nativeState = g.Progress.State.NotStarted;
    }

    internal static void ResetPerProcessState()
    {
        perProcessState = g.Progress.State.NotStarted;
    }

    internal static void ResetVtablesState()
    {
        vtablesState = g.Progress.State.NotStarted;
    }

    /// <summary>
    /// True when __native_dllmain_reason is UInt32.MaxValue, or __native_vcclrit_reason is anything
    /// but MaxValue, or the dllmain reason is neither 0 nor 1. Example: dllmain reason 1 with
    /// vcclrit reason MaxValue fails all three tests and gives false; dllmain reason 3 gives true.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool CanRunManagedInitialization()
    {
        return __native_dllmain_reason == System.UInt32.MaxValue
        || __native_vcclrit_reason != System.UInt32.MaxValue
        || (__native_dllmain_reason != 1 && __native_dllmain_reason != 0);
    }

    /// <summary>
    /// Returns 0 whatever cookie holds.
    /// </summary>
    internal static unsafe int NoOpCallback(void* cookie)
    {
        System.GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// ProcessExitCallback clears managedInitialized and nativeInitialized, so after it runs this
    /// check can report true again.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // Reports true when CanRunManagedInitialization() holds and managedInitialized is clear, or
        // when IsNativeUninitialized() holds, nativeInitialized is clear and the native startup
        // state is still uninitialized.
        return (CanRunManagedInitialization() && !managedInitialized) || (IsNativeUninitialized() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// languageSupport must already hold a handle from ConstructLanguageSupport, because SetMessage
    /// writes through the handle stored in its first four bytes.
    /// </summary>
    internal static unsafe void InitializeDefaultDomain(g.LanguageSupport* languageSupport)
    {
        // Sets the failure message before calling InitializeDefaultDomainHandle, so a throw from it
        // is reported with this text.
        SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomainHandle();
    }

    /// <summary>
    /// Uses the same message-then-act pattern as InitializeDefaultDomain. Here the action
    /// subscribes DomainUnload to two events, so that handler may be called twice.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void InitializeUnloadEvents(g.LanguageSupport* languageSupport)
    {
        SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUnloadHandler(new System.EventHandler(DomainUnload));
    }

    /// <summary>
    /// Cleanup calls this wrapper; it does nothing beyond calling _app_exit_callback.
    /// </summary>
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
        return;
    }

    /// <summary>
    /// Tears down in a fixed order: _exit_callback first, then the managed flag, then the optional
    /// C runtime exit, then the native flag. cookie is never read and the result is always 0.
    /// </summary>
    internal static unsafe int ProcessExitCallback(void* cookie)
    {
        _exit_callback();
        managedInitialized = false;
        if (nativeStartupFinished)
        {
            // Runs the C runtime exit and puts startup back to uninitialized only when nativeStartupFinished says
            // native startup had finished.
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            nativeStartupFinished = false;
        }
        // Cleared on both paths, whether or not _cexit ran.
        nativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// Handles both DomainUnload and ProcessExit. Example: when DomainUnload fires and ProcessExit
    /// fires later, the first call swaps exitCallbackRan from 0 to 1 and runs the callbacks; the
    /// second call gets 1 back from Exchange and returns at once.
    /// </summary>
    [System.Runtime.ConstrainedExecution.PrePrepareMethod]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static void DomainUnload(object source, System.EventArgs arguments)
    {
        if (moduleLoaded != 0 && System.Threading.Interlocked.Exchange(ref exitCallbackRan, 1) == 0)
        {
            // The decrement comes before the callbacks, so RunProcessExit() runs only for the caller that
            // drops loadCount to zero, and only after the callbacks.
            bool lastReference = System.Threading.Interlocked.Decrement(ref loadCount) == 0;
            // Runs whenever the guard passes, whether or not lastReference is true; only
            // RunProcessExit depends on the count.
            _app_exit_callback();
            if (lastReference)
            {
                RunProcessExit();
            }
        }
    }

    /// <summary>
    /// LoadModule calls this only from its handlers, after loadCount was raised. innerException is
    /// the load failure, or null for a non-CLS throw. It returns normally when teardown succeeds
    /// and throws otherwise.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void Cleanup(g.LanguageSupport* languageSupport, System.Exception innerException)
    {
        try
        {
            // Undoes the increment LoadModule made, and only the caller that reaches zero runs
            // RunProcessExit().
            bool lastReference = System.Threading.Interlocked.Decrement(ref loadCount) == 0;
            RunAppExitCallback();
            if (lastReference)
            {
                RunProcessExit();
            }
        }
        catch (System.Exception exception)
        {
            // Any failure during cleanup goes to ThrowNestedModuleLoadException along with the load
            // exception that started it; a non-CLS throw passes null.
            ThrowNestedModuleLoadException(innerException, exception);
        }
        catch
        {
            // With a null cleanup exception, ThrowNestedModuleLoadException makes innerException
            // the inner exception, so the load failure is still reported.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Sets a default message, raises loadCount, then runs InitializeModule. On failure, Cleanup
    /// undoes the count. If Cleanup itself throws, that nested exception leaves here and the
    /// ThrowModuleLoadException call is never reached. Otherwise the final exception carries
    /// whatever message the slot holds at that moment.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    internal static unsafe void LoadModule(g.LanguageSupport* languageSupport)
    {
        // Stays false if SetMessage throws, since that happens before the increment.
        bool countRaised = false;
        // Prepares the handlers of the following try ahead of time, as the constrained-execution
        // contract on this method needs.
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // This message is the default; steps inside InitializeModule may replace it before the catch reads
            // it back.
            SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load.\n");
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in a finally of a constrained region, so a thread abort cannot
            // fall between the increment and setting countRaised.
            try
            {
            }
            finally
            {
                System.Threading.Interlocked.Increment(ref loadCount);
                countRaised = true;
            }
            // Any exception from here, CLS or not, reaches one of the two handlers below with
            // countRaised true.
            InitializeModule(languageSupport);
        }
        catch (System.Exception exception)
        {
            // Cleanup runs only when the count was raised, so a failure before that point does not
            // decrement loadCount.
            if (countRaised)
            {
                Cleanup(languageSupport, exception);
            }
            // The message is read only now, after Cleanup, so a SetMessage made during
            // InitializeModule shows up in the thrown exception.
            ThrowModuleLoadException(GetMessage((HandleSlot*)languageSupport), exception);
        }
        catch
        {
            if (countRaised)
            {
                // Non-CLS path: same steps, but there is no exception object to pass on as the
                // inner exception.
                Cleanup(languageSupport, null);
            }
            ThrowModuleLoadException(GetMessage((HandleSlot*)languageSupport), null);
        }
    }

    /// <summary>
    /// Must run before LoadModule or the Initialize methods use languageSupport, since they read
    /// the handle from its first four bytes. The handle's target starts out null.
    /// </summary>
    internal static unsafe g.LanguageSupport* ConstructLanguageSupport(g.LanguageSupport* languageSupport)
    {
        AllocateHandle((HandleSlot*)languageSupport);
        return languageSupport;
    }

    /// <summary>
    /// Pairs with ConstructLanguageSupport; the slot is zeroed once the handle is freed.
    /// </summary>
    internal static unsafe void DestroyLanguageSupport(g.LanguageSupport* languageSupport)
    {
        FreeHandle((HandleSlot*)languageSupport);
    }

    internal static unsafe void RegisterAtExit()
    {
        // Registers ResetDomainState with the per-appdomain exit list.
        _atexit_m_appdomain(&ResetDomainState);
    }

    [System.Diagnostics.DebuggerStepThrough]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool EnsureInitialized()
    {
        // Initializes only when IsInitialized() is false, then checks again so the caller learns whether it
        // worked.
        if (!IsInitialized())
        {
            RunInitialization();
        }
        // IsInitialized is checked a second time, so a failed or partial RunInitialization gives
        // false here and is not assumed to have worked.
        return IsInitialized();
    }

    /// <summary>
    /// Sets up the module exit list and returns 1. It returns 0 and leaves the list fields
    /// untouched when initialization does not take.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (EnsureInitialized())
        {
            // Allocates 32 pointer-sized slots: 128 bytes in a 32-bit process, 256 in a 64-bit
            // one. Begin and end start equal, so the list starts empty with room for 32 entries.
            System.IntPtr mem = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            __onexitbegin_m = (delegate*<void>*)mem.ToPointer();
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Does the same setup for the app-domain list, but returns 1 even when EnsureInitialized
    /// fails; in that case the three list fields keep their earlier values.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (EnsureInitialized())
        {
            System.IntPtr mem = System.Runtime.InteropServices.Marshal.AllocHGlobal(32 * sizeof(delegate*<void>));
            __onexitbegin_app_domain = (delegate*<void>*)mem.ToPointer();
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    /// <summary>
    /// Reads the first four bytes of root as a GCHandle value. 0 means no handle and gives null;
    /// any other value is turned back into a GCHandle and boxed as a ValueType. Example: a root
    /// zeroed by FreeRootHandle gives null.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe System.ValueType HandleFromRoot(g.RootSlot* root)
    {
        uint token = (uint)(*(int*)root);
        if (token != 0)
        {
            System.IntPtr item = new System.IntPtr(token);
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(item);
        }
        return null;
    }

    /// <summary>
    /// Gives the module that defines g.ThisModule; ResolveFunctionPointer resolves its tokens
    /// against this module.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static System.ModuleHandle GetThisModuleHandle()
    {
        return typeof(g.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// methodToken is not a callable pointer. Its low 32 bits are read as a metadata method token
    /// and resolved in this module, and that method's entry point is returned as the function
    /// pointer.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        System.ModuleHandle moduleHandle = GetThisModuleHandle();
        System.RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        System.IntPtr ptr = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)ptr.ToPointer();
    }

    /// <summary>
    /// Treats the vector's first two ints as the begin and end addresses of 4-byte elements; the
    /// byte distance shifted right by 2 is the count. Example: begin 1000 and end 1016 give 16
    /// &gt;&gt; 2 = 4. If end were below begin, the negative result would become a very large uint.
    /// </summary>
    internal static unsafe uint VectorSize(Vector* vector)
    {
        int* fields = (int*)vector;
        return (uint)((fields[1] - fields[0]) >> 2);
    }

    /// <summary>
    /// Writes the layout that VectorSize reads: begin is pb, and end is pb plus sz 4-byte slots.
    /// Example: pb at 2000 and sz 3 give end 2012, and VectorSize on that layout returns 3. Both
    /// addresses are stored as 32-bit ints.
    /// </summary>
    internal static unsafe Range* InitRange(Range* range, uint sz, void** pb)
    {
        int* fields = (int*)range;
        fields[0] = (int)pb;
        fields[1] = (int)sz * 4 + (int)pb;
        return range;
    }

    /// <summary>
    /// Reads the int at byte offset 8 of the proxy as a GCHandle whose target is a gen.IlAsm; the
    /// forwarders below use the same offset. Finish runs before currentProxy is updated, so if
    /// Finish throws, currentProxy keeps its old value.
    /// </summary>
    internal static unsafe void Finish(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Finish();
        // After Finish, the int at offset 12 of the proxy is copied into currentProxy.
        currentProxy = *(int*)((nint)proxy + 12);
    }

    /// <summary>
    /// From here on each method is a forwarder. It looks up the IlAsm behind the proxy's handle and
    /// passes its arguments on unchanged, apart from the casts and translations noted on a few of
    /// them. Vector arguments are passed by value.
    /// </summary>
    internal static unsafe void BeginFix(gen.AsmProxy* proxy, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool is_continuation, Vector functions, Vector free)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_fix(is_continuation, functions, free);
    }

    internal static unsafe void EndFix(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_fix();
    }

    /// <summary>
    /// i, parameters and einfo go to def_function as given; this layer does not check them.
    /// </summary>
    internal static unsafe void DefineFunction(gen.AsmProxy* proxy, int i, Vector parameters, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).def_function(i, parameters, einfo);
    }

    internal static unsafe void BeginFunction(gen.AsmProxy* proxy, Vector parameters, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_function(parameters, einfo);
    }

    internal static unsafe void EndFunction(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_function();
    }

    internal static unsafe void BeginFixBody(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_fix_body();
    }

    internal static unsafe void EndFixBody(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_fix_body();
    }

    internal static unsafe void BeginLet(gen.AsmProxy* proxy, void* variable)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_let(variable);
    }

    internal static unsafe void EndLet(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_let();
    }

    /// <summary>
    /// The five BeginApp overloads differ in how the callee is given (Term, raw pointer, int op,
    /// pointer to pointer, or none), and each calls the matching beg_app overload.
    /// </summary>
    internal static unsafe void BeginApp(gen.AsmProxy* proxy, Term f, Term ty, int n, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tail_call, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_app(f, ty, n, tail_call, einfo);
    }

    internal static unsafe void BeginApp(gen.AsmProxy* proxy, void* f, Term ty, int n, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tail_call, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_app(f, ty, n, tail_call, einfo);
    }

    internal static unsafe void BeginApp(gen.AsmProxy* proxy, int op, Term ty, int n, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tail_call, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_app(op, ty, n, tail_call, einfo);
    }

    internal static unsafe void BeginApp(gen.AsmProxy* proxy, void** op, Term ty, int n, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tail_call, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_app(op, ty, n, tail_call, einfo);
    }

    internal static unsafe void BeginApp(gen.AsmProxy* proxy, Term ty, int n, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool tail_call, Hex.Tag* einfo)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_app(ty, n, tail_call, einfo);
    }

    internal static unsafe void BeginArgs(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_args();
    }

    internal static unsafe void BeginArg(gen.AsmProxy* proxy, Term ty)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_arg(ty);
    }

    internal static unsafe void EndArg(gen.AsmProxy* proxy, Term ty)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_arg(ty);
    }

    /// <summary>
    /// PopContext and EndCase both end in the same PopCtxt call.
    /// </summary>
    internal static unsafe void PopContext(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).PopCtxt();
    }

    internal static unsafe void Return(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Return();
    }

    internal static unsafe void Throw(gen.AsmProxy* proxy, sbyte* x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Throw(x);
    }

    internal static unsafe void Push(gen.AsmProxy* proxy, int x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(x);
    }

    /// <summary>
    /// The uint is cast to int before Push, so values above int.MaxValue wrap: 4294967295 arrives
    /// as -1. PushUnsigned does the same.
    /// </summary>
    internal static unsafe void Push(gen.AsmProxy* proxy, uint x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push((int)x);
    }

    /// <summary>
    /// Makes the same call as Push(proxy, int); only the name differs.
    /// </summary>
    internal static unsafe void PushInteger(gen.AsmProxy* proxy, int x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(x);
    }

    internal static unsafe void PushUnsigned(gen.AsmProxy* proxy, uint x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push((int)x);
    }

    internal static unsafe void Push(gen.AsmProxy* proxy, double x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(x);
    }

    internal static unsafe void Push(gen.AsmProxy* proxy, void** x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(x);
    }

    internal static unsafe void Push(gen.AsmProxy* proxy, Term cs)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(cs);
    }

    /// <summary>
    /// Both doubles go to a single Push call, not to two separate pushes.
    /// </summary>
    internal static unsafe void Push(gen.AsmProxy* proxy, double x, double y)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(x, y);
    }

    internal static unsafe void Push(gen.AsmProxy* proxy, void* variable)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Push(variable);
    }

    internal static unsafe void Link(gen.AsmProxy* proxy, Term QualName)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).Link(QualName);
    }

    internal static unsafe void DynamicDef(gen.AsmProxy* proxy, void* v, int ord)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).DynamicDef(v, ord);
    }

    internal static unsafe void GetDataRep(gen.AsmProxy* proxy, void*** dp)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).GetDataRep(dp);
    }

    internal static unsafe void BeginCase(gen.AsmProxy* proxy, void*** dp, int nalts)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_case(dp, nalts);
    }

    /// <summary>
    /// Ends a case by popping the context, the same call PopContext makes; there is no separate
    /// end_case call.
    /// </summary>
    internal static unsafe void EndCase(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).PopCtxt();
    }

    internal static unsafe void BeginAlt(gen.AsmProxy* proxy, void** cp, Vector vs)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_alt(cp, vs);
    }

    internal static unsafe void BeginAlt(gen.AsmProxy* proxy, void** cp)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_alt(cp);
    }

    internal static unsafe void BeginAlt(gen.AsmProxy* proxy, int x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_alt(x);
    }

    internal static unsafe void BeginAlt(gen.AsmProxy* proxy, double x)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_alt(x);
    }

    /// <summary>
    /// Only reads the handle's target and calls nothing on it, so ending an alternative leaves the
    /// IlAsm as it was.
    /// </summary>
    internal static unsafe void EndAlt(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        _ = handle.Target;
    }

    internal static unsafe void BeginDefault(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_default();
    }

    /// <summary>
    /// The static IlAsm.TranslateType converts ty before beg_exception_block sees it.
    /// BeginCatchBlock and EndExceptionBlock pass their arguments straight through.
    /// </summary>
    internal static unsafe void BeginExceptionBlock(gen.AsmProxy* proxy, Term ty)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        object target = handle.Target;
        ((gen.IlAsm)target).beg_exception_block(gen.IlAsm.TranslateType(ty));
    }

    internal static unsafe void BeginCatchBlock(gen.AsmProxy* proxy, void* v)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).beg_catch_block(v);
    }

    internal static unsafe void EndExceptionBlock(gen.AsmProxy* proxy)
    {
        System.IntPtr value = new System.IntPtr(*(int*)((nint)proxy + 8));
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        ((gen.IlAsm)handle.Target).end_exception_block();
    }

    /// <summary>
    /// Passes the Asm pointer itself to DestroyComponent, with no offset.
    /// </summary>
    internal static unsafe void DestroyAsm(gen.Asm* asm)
    {
        DestroyComponent((Hex.Component*)asm);
    }

    /// <summary>
    /// Uses offset 16, while the forwarders read their handle at offset 8 and DestroyAsmAttachment
    /// also adjusts by 8.
    /// </summary>
    internal static unsafe void DestroyAsmProxy(gen.AsmProxy* proxy)
    {
        // The proxy's inner part starts at byte offset 16; it is released by FreeAsmHandle and then DestroyAttachment.
        gen.AsmProxy* inner = (gen.AsmProxy*)((nint)proxy + 16);
        FreeAsmHandle(inner);
        DestroyAttachment((Attachment*)inner);
    }

    /// <summary>
    /// Adjusts by 8 bytes, then hands the same inner pointer first to DestroyComponent and then to
    /// DestroyAttachment.
    /// </summary>
    internal static unsafe void DestroyAsmAttachment(gen.Asm* asm)
    {
        gen.Asm* inner = (gen.Asm*)((nint)asm + 8);
        DestroyComponent((Hex.Component*)inner);
        DestroyAttachment((Attachment*)inner);
    }

    internal static unsafe gen.Asm* CreateAsm(void* rootTypeBuilder, gen.AstInfo* astInfoCallback, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool lightweight_code_generation, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool mathcad_region_format)
    {
        if (lightweight_code_generation)
        {
            gen.AsmProxy* lightweightProxy = (gen.AsmProxy*)@new(24u);
            gen.AsmProxy* lightweightResult;
            bool lightweightConstructed = false;
            try
            {
                if (lightweightProxy != null)
                {
                    // ConstructProxy receives the block, the new IlAsm and 1.
                    lightweightResult = ConstructProxy(lightweightProxy, new gen.IlAsm(null, rootTypeBuilder, astInfoCallback, mathcad_region_format), 1);
                }
                else
                {
                    lightweightResult = null;
                }
                // Set only after construction returns, so the finally below can tell success from
                // a throw; a null block also counts as success, so nothing is deleted.
                lightweightConstructed = true;
            }
            finally
            {
                // If IlAsm or ConstructProxy throws, the native block is freed here so it does not leak; on
                // success the proxy owns it.
                if (!lightweightConstructed)
                {
                    delete(lightweightProxy);
                }
            }
            return (gen.Asm*)lightweightResult;
        }
        // The cast below throws if the handle's target is not a TypeBuilder. That happens before
        // @new, so nothing needs freeing in that case.
        System.IntPtr builderHandleValue = new System.IntPtr(rootTypeBuilder);
        System.Runtime.InteropServices.GCHandle builderHandle = (System.Runtime.InteropServices.GCHandle)builderHandleValue;
        System.Reflection.Emit.TypeBuilder typeBuilder = (System.Reflection.Emit.TypeBuilder)builderHandle.Target;
        gen.AsmProxy* proxy = (gen.AsmProxy*)@new(24u);
        gen.AsmProxy* result;
        bool constructed = false;
        try
        {
            if (proxy != null)
            {
                result = ConstructProxy(proxy, new gen.IlAsm(typeBuilder, null, astInfoCallback, mathcad_region_format), 1);
            }
            else
            {
                result = null;
            }
            constructed = true;
        }
        finally
        {
            // Follows the same rule as the lightweight branch: delete only when construction
            // threw.
            if (!constructed)
            {
                delete(proxy);
            }
        }
        return (gen.Asm*)result;
    }

    /// <summary>
    /// Works like FreeHandle for a RootSlot: frees the handle and zeroes the slot, after which
    /// HandleFromRoot gives null for that slot.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeRootHandle(RootSlot* root)
    {
        System.IntPtr value = new System.IntPtr(*(int*)root);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)value;
        handle.Free();
        *(int*)root = 0;
    }
}
