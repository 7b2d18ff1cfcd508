namespace System.Runtime.CompilerServices {
    // net48 lacks it; the compiler only needs the type by name.
    [System.AttributeUsage(System.AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : System.Attribute { }
}

partial class Module1 {
    internal static bool managedInitialized, nativeInitialized, nativeStartupFinished;
    internal static int loadCount;
    // Exit lists are void* (words of delegate*<void>): Mono 6.8 aborts on any field or local typed delegate*<void>*.
    internal static unsafe void* __onexitbegin_m, __onexitend_m;
    internal static uint __exit_list_size_m;
    internal static __enative_startup_state __native_startup_state;
    internal static uint __native_dllmain_reason = uint.MaxValue, __native_vcclrit_reason = uint.MaxValue;

    /// <summary>The module's start, run by the runtime when the assembly loads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static unsafe void Start()
    {
        g.LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            LoadModule(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    // Mono runs a module initializer only in the first domain that uses the assembly: any other domain starts
    // the module here, on its first use of Module1 (where the initializer ran or is running, this does nothing).
    static Module1()
    {
        System.Runtime.CompilerServices.RuntimeHelpers.RunModuleConstructor(GetThisModuleHandle());
    }

    internal static unsafe void InitializeModule(g.LanguageSupport* languageSupport)
    {
        isDefaultDomain = System.AppDomain.CurrentDomain.IsDefaultAppDomain();
        vtablesState = g.Progress.State.Started;
        InitializeDefaultDomain(languageSupport);
        vtablesState = g.Progress.State.Finished;
        SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load during native initialization.\n");
        nativeState = g.Progress.State.Started;
        if (!EnsureInitialized())
        {
            ThrowModuleLoadException(GetMessage((HandleSlot*)languageSupport));
        }
        nativeState = g.Progress.State.Finished;
        SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load during process initialization.\n");
        perProcessState = g.Progress.State.Started;
        _initatexit_m();
        perProcessState = g.Progress.State.Finished;
        SetMessage((HandleSlot*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
        perAppDomainState = g.Progress.State.Started;
        _initatexit_app_domain();
        RegisterAtExit();
        perAppDomainState = g.Progress.State.Finished;
        moduleLoaded = 1;
        InitializeUnloadEvents(languageSupport);
    }

    internal static void InitializeDefaultDomainHandle()
    {
        // The default domain keeps a handle to itself in its root slot.
        if (isDefaultDomain && defaultDomainHandle.m_handle == 0)
        {
            defaultDomainHandle.m_handle = (int)(System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(System.AppDomain.CurrentDomain);
        }
    }

    internal static bool IsNativeUninitialized()
    {
        return __native_startup_state == __enative_startup_state.__uninitialized;
    }

    internal static void RunInitialization()
    {
        if (NeedsInitialization())
        {
            managedInitialized |= CanRunManagedInitialization();
            if (IsNativeUninitialized())
            {
                __native_startup_state = __enative_startup_state.__initialized;
                nativeInitialized = nativeStartupFinished = true;
            }
        }
    }

    internal static bool IsInitialized()
    {
        return managedInitialized || nativeInitialized;
    }

    internal static unsafe void RunProcessExit()
    {
        ProcessExitCallback(null);
    }

    /// <summary>Registered at exit: puts the module's per-domain state back to unloaded.</summary>
    internal static void ResetDomainState()
    {
        ResetModuleLoaded();
        ResetExitCallbackRan();
        ResetIsDefaultDomain();
        ResetPerAppDomainState();
        ResetNativeState();
        ResetPerProcessState();
        ResetVtablesState();
    }

    internal static unsafe int _atexit_m_appdomain(delegate*<void> f)
    {
        if (__onexitbegin_app_domain == null)
        {
            return -1;
        }
        uint used = (uint)((void**)__onexitend_app_domain - (void**)__onexitbegin_app_domain);
        if (used == __exit_list_size_app_domain)
        {
            __exit_list_size_app_domain *= 2;
            __onexitbegin_app_domain = System.Runtime.InteropServices.Marshal.ReAllocHGlobal((System.IntPtr)__onexitbegin_app_domain, (System.IntPtr)(__exit_list_size_app_domain * sizeof(void*))).ToPointer();
            __onexitend_app_domain = (void**)__onexitbegin_app_domain + used;
        }
        *(void**)__onexitend_app_domain = f;
        __onexitend_app_domain = (void**)__onexitend_app_domain + 1;
        return 0;
    }

    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    internal static unsafe void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size_m);
    }

    // Runs a list once, last registered first, then frees it; the list is detached first so a second run finds none.
    static unsafe void RunExitList(ref void* begin, ref void* end, ref uint size)
    {
        void** b = (void**)begin, e = (void**)end;
        begin = end = null;
        size = 0;
        if (b == null)
        {
            return;
        }
        try
        {
            while (e > b)
            {
                ((delegate*<void>)*--e)();
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal((System.IntPtr)b);
        }
    }

    /// <summary>
    /// The current proxy, whose assembler serves callables that have none of their own.
    /// </summary>
    internal static int currentProxy;

    internal static unsafe gen.AsmProxy* ConstructProxy(gen.AsmProxy* proxy, gen.IlAsm asm, int count)
    {
        // Makes the proxy current: the GC handle of its IlAsm at 8, the previous current proxy at
        // 12 (Finish restores it).
        proxy->m_count = count;
        proxy->m_handle = (int)(System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(asm);
        proxy->m_previous = currentProxy;
        currentProxy = (int)proxy;
        return proxy;
    }

    internal static unsafe void FreeAsmHandle(gen.AsmProxy* inner)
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
