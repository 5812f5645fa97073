using System;
using System.Runtime.CompilerServices;
using b;
using Xunit;

public unsafe class ModuleTests
{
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
        RuntimeHelpers.RunClassConstructor(typeof(Module1).TypeHandle);
        Assert.True(Module1.cg != null && Module1.__onexitbegin_app_domain != null);
        Assert.Equal(1, Module1.bx);
        Assert.True(Module1.bu && Module1.bw && Module1.cb);
        Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
        Assert.Equal(2, Module1.defaultDomainRefCount);

        // Two functions in the app-domain exit list, which runs them from last to first.
        void** list = (void**)Module1._decode_pointer(Module1.__onexitbegin_app_domain);
        list[0] = Module1._encode_pointer((delegate*<void>)&Second);
        list[1] = Module1._encode_pointer((delegate*<void>)&First);
        Module1.__onexitend_app_domain = Module1._encode_pointer(list + 2);
        for (int i = 0; i < 2; i++)
        {
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal("first second ", calls);
            Assert.True(Module1.cg == null && Module1.ch == null && Module1.__onexitbegin_app_domain == null && Module1.__onexitend_app_domain == null);
            Assert.Equal(0, Module1.bx);
            Assert.False(Module1.bu || Module1.bw || Module1.cb);
            Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
            Assert.Equal(0, Module1.defaultDomainRefCount);
            Assert.True(Module1.defaultDomainHandle == null);
        }
    }

    [Fact]
    public void LoadAndInitializationChecksFollowTheirFlags()
    {
        bool bu = Module1.bu, bw = Module1.bw;
        __enative_startup_state state = Module1.__native_startup_state;
        try
        {
            Assert.True(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 0u;
            Assert.False(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 1u;
            Assert.False(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 2u;
            Assert.True(Module1.IsModuleLoadAllowed());
            Module1.__native_dllmain_reason = 1u;
            Module1.__native_vcclrit_reason = 1u;
            Assert.True(Module1.IsModuleLoadAllowed());

            Module1.bu = true;
            Module1.bw = true;
            Assert.False(Module1.IsInitializationNeeded());
            Module1.bu = false;
            Assert.True(Module1.IsInitializationNeeded());
            Module1.bu = true;
            Module1.bw = false;
            Module1.__native_startup_state = __enative_startup_state.__initialized;
            Assert.False(Module1.IsInitializationNeeded());
            Module1.__native_startup_state = __enative_startup_state.__uninitialized;
            Assert.True(Module1.IsInitializationNeeded());
        }
        finally
        {
            Module1.__native_dllmain_reason = uint.MaxValue;
            Module1.__native_vcclrit_reason = uint.MaxValue;
            Module1.bu = bu;
            Module1.bw = bw;
            Module1.__native_startup_state = state;
        }
    }

    [Fact]
    public void MessageSetOnLanguageSupportComesBack()
    {
        LanguageSupport languageSupport;
        Module1.ConstructLanguageSupport(&languageSupport);
        Module1.SetHandleTarget((h*)&languageSupport, "step failed");
        Assert.Equal("step failed", Module1.GetHandleTarget((h*)&languageSupport));
        Module1.DestroyLanguageSupport(&languageSupport);
        Assert.Equal(0, *(int*)&languageSupport);
    }
}
