using System;
using Xunit;

// The module's start (LoadModule), DomainUnload and the exit lists. The module loads once per process,
// so each test leaves it loaded again (Module1.Start) for the others.
public unsafe class ModuleTests
{
    const string NativeStage = "The C++ module failed to load during native initialization.\n";
    static string log = "";
    static void A() => log += "a";
    static void B() => log += "b";
    static void Fail() => throw new InvalidOperationException("cleanup");
    static void C() => Environment.SetEnvironmentVariable("ModuleTests", Environment.GetEnvironmentVariable("ModuleTests") + "c");

    static void InSecondDomain()
    {
        Assert.Equal(1, Module1.moduleLoaded);
        Assert.False(Module1.isDefaultDomain);
        Assert.Equal(0, Module1._atexit_m_appdomain(&C));
    }

    [Fact]
    public void StartLoadsTheModuleAndUnloadRunsTheExitListOnce()
    {
        Assert.Equal(1, Module1.moduleLoaded);
        Assert.Equal(new[] { g.Progress.State.Finished, g.Progress.State.Finished, g.Progress.State.Finished, g.Progress.State.Finished },
            new[] { Module1.vtablesState, Module1.nativeState, Module1.perProcessState, Module1.perAppDomainState });
        log = "";
        Assert.Equal(0, Module1._atexit_m_appdomain(&A));
        for (int i = 0; i < 39; i++)
            Module1._atexit_m_appdomain(&B);
        Module1.DomainUnload(null, null);
        Assert.Equal(new string('b', 39) + "a", log);
        Assert.Equal(0, Module1.moduleLoaded);
        Assert.Equal(g.Progress.State.NotStarted, Module1.perAppDomainState);
        Module1.Start();
        Assert.Equal(1, Module1.moduleLoaded);
    }

    [Fact]
    public void Branches()
    {
        // A second DomainUnload does nothing: the exit list is gone and the module unloaded.
        Module1.DomainUnload(null, null);
        log = "";
        Module1.DomainUnload(null, null);
        Assert.Equal(0, Module1.moduleLoaded);
        Assert.Equal(-1, Module1._atexit_m_appdomain(&A));
        Assert.Equal(0, Module1.loadCount);

        // Initialization that cannot run: no native startup (it is under way) and a DllMain reason recorded.
        Module1.__native_dllmain_reason = 1;
        Module1.__native_startup_state = __enative_startup_state.__initializing;
        try
        {
            Assert.Equal(0, Module1._initatexit_m());
            Assert.Equal(1, Module1._initatexit_app_domain());
            Assert.True(Module1.__onexitbegin_app_domain == null);

            // The failing stage is reported with its own message; Cleanup undoes the count.
            var e = Assert.Throws<Exception>(() => Module1.Start());
            Assert.Equal(NativeStage, e.Message);
            Assert.Equal(NativeStage, e.InnerException.Message);
            Assert.Equal(0, Module1.loadCount);

            // A cleanup that fails too (an exit function throws): ThrowNestedModuleLoadException reports the load failure with it.
            Module1.__onexitbegin_app_domain = Module1.__onexitend_app_domain = System.Runtime.InteropServices.Marshal.AllocHGlobal(8 * sizeof(void*)).ToPointer();
            Module1.__exit_list_size_app_domain = 8;
            Module1._atexit_m_appdomain(&A);
            Module1._atexit_m_appdomain(&Fail);
            e = Assert.Throws<Exception>(() => Module1.Start());
            Assert.Equal(NativeStage, e.Message);
            Assert.Equal("cleanup", e.InnerException.Message);
            Assert.Equal("", log);
            Assert.True(Module1.__onexitbegin_app_domain == null);
        }
        finally
        {
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Module1.loadCount = 0;
            Module1.Start();
        }
        Assert.Equal(1, Module1.moduleLoaded);
        Assert.Equal(1, Module1.loadCount);
        Assert.True(Module1.IsInitialized());

        // A second domain starts the module too; its unload runs the exit function registered there once
        // and leaves this domain's state alone.
        AppDomain domain = AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
        domain.DoCallBack(InSecondDomain);
        AppDomain.Unload(domain);
        Assert.Equal("c", Environment.GetEnvironmentVariable("ModuleTests"));
        Assert.Equal(1, Module1.moduleLoaded);
        Assert.Equal(0, Module1.exitCallbackRan);
        Assert.Equal(1, Module1.loadCount);
    }
}
