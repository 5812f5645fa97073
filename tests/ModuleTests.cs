/*
 * Drives Module1's start-up and shutdown state directly: running its static constructor, filling
 * the app-domain exit list, unloading, and setting the flags that the load and initialisation
 * checks read. The tests share Module1's static state, so the second test saves and restores the
 * fields it changes; calls records the order in which exit functions run.
 */
using System;
using System.Runtime.CompilerServices;
using CrtImplementationDetails;
using Xunit;

public unsafe class ModuleTests
{
    /// <summary>
    /// Appended to by First and Second when the exit list runs them, so their order can be
    /// asserted.
    /// </summary>
    private static string calls = "";

    private static void First()
    {
        calls += "first ";
    }

    private static void Second()
    {
        calls += "second ";
    }

    [Fact]
    public void ModuleStartsBeforeUseAndDomainUnloadStopsItOnce()
    {
        // Running the static constructor starts the module unless an earlier use already has; the
        // asserts after it describe the started state.
        RuntimeHelpers.RunClassConstructor(typeof(Module1).TypeHandle);
        Assert.True(Module1.__onexitbegin_m != null && Module1.__onexitbegin_app_domain != null);
        Assert.Equal(1, Module1.initializedDomainCount);
        Assert.True(Module1.perProcessInitialized && Module1.nativeInitialized && Module1.cexitOwed);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        // Two references on the default domain after start; DomainUnload brings the count back to
        // 0.
        Assert.Equal(2, Module1.defaultDomainRefCount);

        // Two functions in the app-domain exit list, which runs them from last to first.
        void** list = (void**)Module1._decode_pointer(Module1.__onexitbegin_app_domain);
        // Entries are stored encoded, like the list's begin and end pointers; the end pointer set
        // after them marks two used slots.
        list[0] = Module1._encode_pointer((delegate*<void>)&Second);
        list[1] = Module1._encode_pointer((delegate*<void>)&First);
        Module1.__onexitend_app_domain = Module1._encode_pointer(list + 2);
        // The second unload must find nothing left to do: calls is unchanged and every field stays
        // cleared, so shutdown happens once.
        for (int i = 0; i < 2; i++)
        {
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal("first second ", calls);
            Assert.True(Module1.__onexitbegin_m == null && Module1.__onexitend_m == null && Module1.__onexitbegin_app_domain == null && Module1.__onexitend_app_domain == null);
            Assert.Equal(0, Module1.initializedDomainCount);
            Assert.False(Module1.perProcessInitialized || Module1.nativeInitialized || Module1.cexitOwed);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
            Assert.Equal(0, Module1.defaultDomainRefCount);
            Assert.True(Module1.defaultDomainHandle == null);
        }
    }

    [Fact]
    public void LoadAndInitializationChecksFollowTheirFlags()
    {
        bool perProcess = Module1.perProcessInitialized, native = Module1.nativeInitialized;
        __enative_startup_state state = Module1.__native_startup_state;
        try
        {
            Assert.True(Module1.IsModuleLoadAllowed());
            // Trace: a dllmain reason of 0 or 1 blocks loading and 2 allows it; with reason 1, a
            // vcclrit reason of 1 allows it again.
            Module1.__native_dllmain_reason = 0u;
            Assert.False(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 1u;
            Assert.False(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 2u;
            Assert.True(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 1u;
            Module1.__native_vcclrit_reason = 1u;
            Assert.True(Module1.IsModuleLoadAllowed());

            // Four cases: both flags set needs nothing; clearing perProcessInitialized needs it;
            // with nativeInitialized cleared, an __initialized startup state still counts as done,
            // while __uninitialized needs it.
            Module1.perProcessInitialized = true;
            Module1.nativeInitialized = true;
            Assert.False(Module1.IsInitializationNeeded());
            Module1.perProcessInitialized = false;
            Assert.True(Module1.IsInitializationNeeded());
            Module1.perProcessInitialized = true;
            Module1.nativeInitialized = false;
            Module1.__native_startup_state = __enative_startup_state.__initialized;
            Assert.False(Module1.IsInitializationNeeded());
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Assert.True(Module1.IsInitializationNeeded());
        }
        finally
        {
            // Puts the reasons back to uint.MaxValue and the saved flags back, so later tests see
            // the module as it was.
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.__native_vcclrit_reason = uint.MaxValue;
            Module1.perProcessInitialized = perProcess;
            Module1.nativeInitialized = native;
            Module1.__native_startup_state = state;
        }
    }

    [Fact]
    public void MessageSetOnLanguageSupportComesBack()
    {
        LanguageSupport languageSupport;
        Module1.ConstructLanguageSupport(&languageSupport);
        // The LanguageSupport block is viewed as a HandleSlot, both four bytes, to store a string
        // and read it back through it.
        Module1.SetHandleTarget((HandleSlot*)&languageSupport, "step failed");
        Assert.Equal("step failed", Module1.GetHandleTarget((HandleSlot*)&languageSupport));
        Module1.DestroyLanguageSupport(&languageSupport);
        // Destruction leaves the slot's int at 0.
        Assert.Equal(0, *(int*)&languageSupport);
    }
}
