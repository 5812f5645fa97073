/*
 * Starts a mixed native and managed module on first use of its type and stops it on domain unload
 * or process exit, and answers SOAP requests through an HttpListener. The static constructor runs
 * InitializeModule, which counts the start and goes through InitializeAppDomain and
 * InitializeProcess to build encoded exit lists that share a reference-counted default-domain
 * handle. DomainUnload or CleanupAfterFailure later runs those lists back. A GCHandle in the
 * LanguageSupport block holds the current stage message, which is reported if loading fails.
 * Control instances keep handles to the listener and its pending wait; each QSC_TimePassed tick
 * polls that wait and answers RemoveConfig or sends a fault.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using CrtImplementationDetails;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first DomainUnload call through Interlocked.Exchange. The handler is
    /// registered for both DomainUnload and ProcessExit, so this flag lets the unload work run once
    /// per domain start.
    /// </summary>
    [FixedAddressValueType]
    internal static int domainUnloaded;

    [FixedAddressValueType]
    internal static Progress.State progressState1;

    [FixedAddressValueType]
    internal static bool moduleInitialized;

    [FixedAddressValueType]
    internal static Progress.State progressState2;

    /// <summary>
    /// Stays 0 until InitializeAppDomain has built the domain exit list. ResetAppDomainInitialized
    /// puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int appDomainInitialized;

    [FixedAddressValueType]
    internal static Progress.State progressState3;

    [FixedAddressValueType]
    internal static Progress.State progressState4;

    /// <summary>
    /// Capacity of the domain exit list in slots. It is 32 once _initatexit_app_domain has made the
    /// list and 0 after RunExitList has freed it.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Encoded pointer to the first slot of the domain exit list. It is null before the list is
    /// made and after it has run, and RunExitList tests it for null before decoding.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitbegin_app_domain;

    /// <summary>
    /// Encoded pointer one past the last used slot. It equals the begin pointer right after
    /// _initatexit_app_domain, so a new list holds no entries and RunExitList's loop body does not
    /// run.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitend_app_domain;

    /// <summary>
    /// GCHandle to a plain object, stored as a raw pointer. AddDefaultDomainReference treats a live
    /// target as the default domain being available. It is null while no handle is held.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* defaultDomainHandle;

    /// <summary>
    /// Number of references to defaultDomainHandle. Each _initatexit call adds one through
    /// EnsureDefaultDomain, and each RunExitList over a made list releases one; the handle is freed
    /// when the count reaches zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int defaultDomainRefCount;

    /// <summary>
    /// uint.MaxValue means no reason has been recorded, and IsModuleLoadAllowed then allows loading
    /// without further checks.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __native_dllmain_reason = uint.MaxValue;

    /// <summary>
    /// Any value other than uint.MaxValue makes IsModuleLoadAllowed return true without looking at
    /// the dllmain reason.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __native_vcclrit_reason = uint.MaxValue;

    /// <summary>
    /// InitializeProcess moves this from __uninitialized to __initialized. NativeExitCallback moves
    /// it back only while cexitOwed is set, so the native start is recorded once per start and stop
    /// cycle.
    /// </summary>
    [FixedAddressValueType]
    internal static __enative_startup_state __native_startup_state;

    /// <summary>
    /// Set once _initatexit_m has been called and cleared by NativeExitCallback, so the process
    /// exit list is made again after a full shutdown.
    /// </summary>
    [FixedAddressValueType]
    internal static bool perProcessInitialized;

    /// <summary>
    /// Set together with __native_startup_state in InitializeProcess and cleared by
    /// NativeExitCallback whether or not cexitOwed was set.
    /// </summary>
    [FixedAddressValueType]
    internal static bool nativeInitialized;

    // Set when this module started the native part and owes a _cexit at the end.
    [FixedAddressValueType]
    internal static bool cexitOwed;

    /// <summary>
    /// Count of module starts not yet undone. InitializeModule adds one, and DomainUnload or
    /// CleanupAfterFailure takes one away; the caller that brings it to zero shuts down the
    /// process-wide part.
    /// </summary>
    [FixedAddressValueType]
    internal static int initializedDomainCount;

    // The process exit list, kept as the app-domain list is: encoded begin and end, size in slots.
    [FixedAddressValueType]
    internal unsafe static void* __onexitbegin_m;

    /// <summary>
    /// End pointer of the process exit list, encoded in the same way. It equals __onexitbegin_m for
    /// an empty list.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* __onexitend_m;

    /// <summary>
    /// Set to 32 by _initatexit_m, which allocates 128 bytes, so each slot takes 4 bytes.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size;

    /// <summary>
    /// The LanguageSupport block lives on this stack frame, so its GCHandle must be freed in the
    /// finally whether InitializeModule returns or throws.
    /// </summary>
    unsafe static Module1()
    {
        // Starts the module before its first use; DomainUnload stops it when the program ends.
        LanguageSupport languageSupport;
        // Runs before the try: if the handle cannot be allocated, there is nothing for
        // DestroyLanguageSupport to free.
        ConstructLanguageSupport(&languageSupport);
        try
        {
            // On failure InitializeModule has already undone its own work. It then throws an
            // InvalidOperationException that carries the stage message.
            InitializeModule(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void QSR_GetViconnetFullPath(sbyte* p0, e_QS_PathType p1, sbyte* p2, sbyte* p3, uint p4);

    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void* _getFiberPtrId();

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern void _amsg_exit(int p0);

    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void Sleep(uint p0);

    /// <summary>
    /// Wraps a load failure in InvalidOperationException. The message is the stage text set through
    /// SetHandleTarget, and the original exception becomes the inner exception.
    /// </summary>
    public static void ThrowModuleLoadException(string message, Exception innerException)
    {
        throw new InvalidOperationException(message, innerException);
    }

    /// <summary>
    /// Overload bound to a native export that takes only a message. InitializeModule passes two
    /// arguments, so it calls the managed overload above.
    /// </summary>
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern void kq();

    /// <summary>
    /// Used when the undoing after a failed load throws as well, so both the load error and the
    /// cleanup error reach the caller. If both are null, the AggregateException holds no inner
    /// exceptions.
    /// </summary>
    public static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        // Either exception may be null; the thrown one carries those that are not.
        throw new AggregateException(Array.FindAll(new Exception[] { innerException, nestedException }, e => e != null));
    }

    /// <summary>
    /// The same handler is attached to both events, so it can be called twice for one domain;
    /// DomainUnload guards against that through domainUnloaded.
    /// </summary>
    public static void AddUnloadHandler(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }

    /// <summary>
    /// Called from NativeExitCallback, and only while cexitOwed is set.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern void _cexit();

    /// <summary>
    /// Exit-list pointers and their entries are kept in encoded form and must pass through
    /// _decode_pointer before use. RunExitList skips any entry equal to _encoded_null.
    /// </summary>
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* _encode_pointer(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe void* _decode_pointer(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe void* _encoded_null();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _endthreadex(uint p0);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void OutputDebugMessageFunc(sbyte* p0, int p1, sbyte* p2, uint p3, sbyte* p4, s_DebugStream* p5, uint p6, void* p7, sbyte* p8);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int QSR_IsItemInList(s_QS_List* p0, void* p1);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void GetSystemTime(_SYSTEMTIME* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int DestroyWindow(HWND__* p0);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int MoveToEx(HDC__* p0, int p1, int p2, tagPOINT* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int QSR_IsSiteIDEqual(s_QS_SiteID* p0, s_QS_SiteID* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint GetDlgItemInt(HWND__* p0, int p1, int* p2, int p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int GetWindowRect(HWND__* p0, tagRECT* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* QSSYS_AllocBasic(uint p0);

    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe int QSR_GetViconnetPath(sbyte* p0, uint p1);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void QSR_CopySiteID(s_QS_SiteID* p0, s_QS_SiteID* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int FillRect(HDC__* p0, tagRECT* p1, HBRUSH__* p2);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe int DebugInitializeOnce(sbyte* p0, sbyte* p1, sbyte* p2);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int LineTo(HDC__* p0, int p1, int p2);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int DrawTextA(HDC__* p0, sbyte* p1, int p2, tagRECT* p3, uint p4);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int QSR_IsListEmpty(s_QS_List* p0);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* LockResource(void* p0);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint SetTextColor(HDC__* p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe e_QSR_RESULT QSR_DestroyList(s_QS_List* p0);

    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe HFONT__* CreateFontA(int p0, int p1, int p2, int p3, int p4, uint p5, uint p6, uint p7, uint p8, uint p9, uint p10, uint p11, uint p12, sbyte* p13);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern int DebugTerminateOnce();

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void QSR_CopyDevAddr(s_QS_DeviceAddress* p0, s_QS_DeviceAddress* p1);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint GetPrivateProfileStringA(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3, uint p4, sbyte* p5);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint SetBkColor(HDC__* p0, uint p1);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* GlobalFree(void* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetTextFaceA(HDC__* p0, int p1, sbyte* p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int GetClientRect(HWND__* p0, tagRECT* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void QSR_DevAddrToString(s_QS_DeviceAddress* p0, sbyte* p1, uint p2);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern uint GetLastError();

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int SetBkMode(HDC__* p0, int p1);

    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int strcmp(sbyte* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int DeleteObject(void* p0);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GlobalUnlock(void* p0);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* SelectObject(HDC__* p0, void* p1);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void QSSYS_FreeBasic(void* p0);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe e_QSR_RESULT QSR_RemoveItemByPointer(s_QS_List* p0, void* p1);

    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SetDlgItemInt(HWND__* p0, int p1, uint p2, int p3);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe void* memset(void* p0, int p1, uint p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe void* GlobalAlloc(uint p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int SetWindowPos(HWND__* p0, HWND__* p1, int p2, int p3, int p4, int p5, uint p6);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int ShowWindow(HWND__* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void ConvertQSTimeToQSSystemTime(s_QS_Time* p0, s_QS_SystemTime* p1);

    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int FrameRect(HDC__* p0, tagRECT* p1, HBRUSH__* p2);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe uint strlen(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe void* GlobalLock(void* p0);

    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe HPEN__* CreatePen(int p0, int p1, uint p2);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int GetTextMetricsA(HDC__* p0, tagTEXTMETRICA* p1);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe int GetDlgCtrlID(HWND__* p0);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("USER32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe uint GetDlgItemTextA(HWND__* p0, int p1, sbyte* p2, int p3);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HRSRC__* FindResourceA(HINSTANCE__* p0, sbyte* p1, sbyte* p2);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe e_QSR_RESULT QSR_InsertItem(s_QS_List* p0, void* p1, int p2, sbyte* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe s_QS_List* QSR_CreateList(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("GDI32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe HBRUSH__* CreateSolidBrush(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe void* memcpy(void* p0, void* p1, uint p2);

    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe e_QSR_RESULT QSR_StringToDevAddr(sbyte* p0, s_QS_DeviceAddress* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int QSR_DoesFileExist(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int QSR_CloseFile(QSR_FileHandle__* p0, int p1);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int WritePrivateProfileStringA(sbyte* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    public static extern unsafe void GetLocalTime(_SYSTEMTIME* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    public static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void QSR_DestroyIterator(s_QS_ListIterator* p0);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe int QSR_IsDevAddrEqual(s_QS_DeviceAddress* p0, s_QS_DeviceAddress* p1);

    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe s_QS_ListIterator* QSR_CreateIterator(s_QS_List* p0, sbyte* p1);

    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int atoi(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    public static extern unsafe void* QSR_GetNextInList(s_QS_ListIterator* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("VSMS_WrapperAdapter.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe QSR_FileHandle__* QSR_CreateFile(sbyte* p0, int p1);

    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [DllImport("MSVCR80.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    public static extern unsafe int _itoa_s(int p0, sbyte* p1, uint p2, int p3);

    /// <summary>
    /// Fills a colour block by byte offset. For each element name, the first match's InnerXml is
    /// parsed with Convert.ToUInt64 and cast to int; an empty or missing element gives a fixed
    /// default. Offsets 4 to 52 are all written, and offset 0 is not touched. Non-numeric text
    /// throws FormatException, and negative text throws OverflowException, which leaves the block
    /// partly filled.
    /// </summary>
    internal static unsafe void XmlDocToQSDColorInformation(XmlDocument Doc, s_QSC_ColorInformation* sColorInformation)
    {
        XmlNodeList frameBackground;
        if ((frameBackground = Doc.GetElementsByTagName("FrameBackground")).Count > 0)
        {
            // Only the first element with this name counts. Example: a text of 16777216 stores
            // 16777216 at offset 4, and 4294967296 keeps only its low 32 bits after the cast to
            // int and stores 0.
            string innerXml = frameBackground.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 4) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 4598036);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 4) = 4598036;
        }
        XmlNodeList frameEdgeShadowExternal;
        if ((frameEdgeShadowExternal = Doc.GetElementsByTagName("FrameEdgeShadowExternal")).Count > 0)
        {
            string innerXml = frameEdgeShadowExternal.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 8) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 5265995);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 8) = 5265995;
        }
        XmlNodeList frameEdgeLightExternal;
        if ((frameEdgeLightExternal = Doc.GetElementsByTagName("FrameEdgeLightExternal")).Count > 0)
        {
            string innerXml = frameEdgeLightExternal.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 12) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 8425856);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 12) = 8425856;
        }
        XmlNodeList buttonUpBackground;
        if ((buttonUpBackground = Doc.GetElementsByTagName("ButtonUpBackground")).Count > 0)
        {
            string innerXml = buttonUpBackground.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 16) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 5718581);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 16) = 5718581;
        }
        // Offsets do not follow name order. The up-text value goes to 28, BtUp3DShadow to 24, and
        // BtUp3DLight is written later to 20.
        XmlNodeList btClrTextUp;
        if ((btClrTextUp = Doc.GetElementsByTagName("BtClrTextUp")).Count > 0)
        {
            string innerXml = btClrTextUp.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 28) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 12961221);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 28) = 12961221;
        }
        XmlNodeList btUp3DShadow;
        if ((btUp3DShadow = Doc.GetElementsByTagName("BtUp3DShadow")).Count > 0)
        {
            string innerXml = btUp3DShadow.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 24) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 1322260);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 24) = 1322260;
        }
        // BtDown3DLight is read here into offset 40 with default 12632256 and again below with
        // default 1322260. The second read writes offset 40 in both of its branches, so this value
        // does not survive.
        XmlNodeList btDown3DLight;
        if ((btDown3DLight = Doc.GetElementsByTagName("BtDown3DLight")).Count > 0)
        {
            string innerXml = btDown3DLight.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 40) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 12632256);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 40) = 12632256;
        }
        XmlNodeList buttonDownBackground;
        if ((buttonDownBackground = Doc.GetElementsByTagName("ButtonDownBackground")).Count > 0)
        {
            string innerXml = buttonDownBackground.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 32) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 5718581);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 32) = 5718581;
        }
        XmlNodeList btClrTextDown;
        if ((btClrTextDown = Doc.GetElementsByTagName("BtClrTextDown")).Count > 0)
        {
            string innerXml = btClrTextDown.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 44) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 1166530);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 44) = 1166530;
        }
        XmlNodeList btDown3DShadow;
        if ((btDown3DShadow = Doc.GetElementsByTagName("BtDown3DShadow")).Count > 0)
        {
            string innerXml = btDown3DShadow.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 36) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 12632256);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 36) = 12632256;
        }
        XmlNodeList btUp3DLight;
        if ((btUp3DLight = Doc.GetElementsByTagName("BtUp3DLight")).Count > 0)
        {
            string innerXml = btUp3DLight.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 20) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 12632256);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 20) = 12632256;
        }
        // Second lookup of the same element. If the element is present, it writes the same value
        // again; if it is missing, offset 40 ends as 1322260.
        XmlNodeList btDown3DLightAgain;
        if ((btDown3DLightAgain = Doc.GetElementsByTagName("BtDown3DLight")).Count > 0)
        {
            string innerXml = btDown3DLightAgain.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 40) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 1322260);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 40) = 1322260;
        }
        // The last two elements fill offsets 48 and 52, with defaults 3 and 1.
        XmlNodeList dialogEdgeSize;
        if ((dialogEdgeSize = Doc.GetElementsByTagName("DialogEdgeSize")).Count > 0)
        {
            string innerXml = dialogEdgeSize.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 48) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 3);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 48) = 3;
        }
        XmlNodeList buttonEdgeSize;
        if ((buttonEdgeSize = Doc.GetElementsByTagName("ButtonEdgeSize")).Count > 0)
        {
            string innerXml = buttonEdgeSize.Item(0).InnerXml;
            *(int*)((byte*)sColorInformation + 52) = ((innerXml != "") ? ((int)Convert.ToUInt64(innerXml)) : 1);
        }
        else
        {
            *(int*)((byte*)sColorInformation + 52) = 1;
        }
    }

    /// <summary>
    /// Loading is refused only when a dllmain reason has been recorded, that reason is 0 or 1, and
    /// no vcclrit reason is set. Example: reason 1 with the vcclrit reason at uint.MaxValue gives
    /// false, reason 2 gives true, and reason 1 with a vcclrit reason of 0 gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleLoadAllowed()
    {
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        return __native_dllmain_reason != 1u && __native_dllmain_reason != 0u;
    }

    /// <summary>
    /// Ignores cookie and returns 0. The only other work is the GC.KeepAlive call on a boxed value.
    /// </summary>
    internal unsafe static int KeepAliveOnExit(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Both Has checks return true, so the result depends only on the flags. Example: once
    /// NativeExitCallback has cleared perProcessInitialized, the next InitializeAppDomain runs
    /// InitializeDefaultAppDomain again.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsInitializationNeeded()
    {
        // Initialisation is needed if the first check holds and perProcessInitialized is clear. It is
        // also needed if the second check holds, nativeInitialized is clear and native startup is
        // still uninitialised.
        return (HasPerProcessInitialization() && !perProcessInitialized) || (HasNativeInitialization() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcessInitialization()
    {
        // This module has per-process start work: the process exit list.
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNativeInitialization()
    {
        // This module has native start work.
        return true;
    }

    [DebuggerStepThrough]
    internal static void InitializeProcess()
    {
        // Starts the process-wide parts once each: the native part first, then the per-process part.
        if (HasNativeInitialization() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized)
        {
            // No native start routine is called here. The three settings record that a start
            // happened, so that NativeExitCallback calls _cexit and resets the state later.
            __native_startup_state = __enative_startup_state.__initialized;
            nativeInitialized = true;
            cexitOwed = true;
        }
        if (HasPerProcessInitialization() && !perProcessInitialized)
        {
            // The result of _initatexit_m is not read, and perProcessInitialized is set either
            // way. If no list was made, RunExitList skips the null begin pointer at shutdown.
            _initatexit_m();
            perProcessInitialized = true;
        }
    }

    /// <summary>
    /// The process-wide start runs only when needed. The domain exit list is made on every call, so
    /// each domain start takes its own default-domain reference through EnsureDefaultDomain.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void InitializeAppDomain(LanguageSupport* languageSupport)
    {
        if (IsInitializationNeeded())
        {
            InitializeDefaultAppDomain(languageSupport);
        }
        _initatexit_app_domain();
        // DomainUnload runs the exit callbacks only for a domain marked as initialised.
        appDomainInitialized = 1;
        // Registered last, so a failure in an earlier step leaves no unload handler behind, and
        // CleanupAfterFailure does the undoing instead.
        RegisterUnloadEvents(languageSupport);
    }

    /// <summary>
    /// Runs the process exit list and the native shutdown. Null is passed because
    /// NativeExitCallback does not read its cookie.
    /// </summary>
    internal unsafe static void UninitializeProcess()
    {
        NativeExitCallback(null);
    }

    /// <summary>
    /// With appDomainInitialized back at 0, a later DomainUnload skips all of its work.
    /// </summary>
    internal static void ResetAppDomainInitialized()
    {
        appDomainInitialized = 0;
    }

    /// <summary>
    /// With domainUnloaded back at 0, the next DomainUnload or ProcessExit event can run the unload
    /// work again.
    /// </summary>
    internal static void ResetDomainUnloaded()
    {
        domainUnloaded = 0;
    }

    internal static void ResetModuleInitialized()
    {
        moduleInitialized = false;
    }

    internal static void ResetProgressState3()
    {
        progressState3 = Progress.State.Uninitialized;
    }

    internal static void ResetProgressState2()
    {
        progressState2 = Progress.State.Uninitialized;
    }

    internal static void ResetProgressState4()
    {
        progressState4 = Progress.State.Uninitialized;
    }

    internal static void ResetProgressState1()
    {
        progressState1 = Progress.State.Uninitialized;
    }

    /// <summary>
    /// The stage message is set before InitializeProcess, so InitializeModule reports a throw from
    /// there with this text.
    /// </summary>
    internal unsafe static void InitializeDefaultAppDomain(LanguageSupport* languageSupport)
    {
        SetHandleTarget((HandleSlot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeProcess();
    }

    /// <summary>
    /// This message replaces the previous stage's, so it is the one reported if attaching the
    /// handler throws.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void RegisterUnloadEvents(LanguageSupport* languageSupport)
    {
        SetHandleTarget((HandleSlot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        AddUnloadHandler(new EventHandler(DomainUnload));
    }

    /// <summary>
    /// Does the same work as _app_exit_callback. CleanupAfterFailure goes through this name, while
    /// DomainUnload calls _app_exit_callback directly.
    /// </summary>
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    internal unsafe static void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    /// <summary>
    /// Runs the process exit list. NativeExitCallback calls it before clearing its flags.
    /// </summary>
    internal unsafe static void _exit_callback()
    {
        RunExitList(ref __onexitbegin_m, ref __onexitend_m, ref __exit_list_size);
    }

    internal unsafe static void RunExitList(ref void* begin, ref void* end, ref uint size)
    {
        // A list that was never made stays null. Otherwise its functions run from last to first,
        // the list is freed and the default-domain reference taken with it is dropped.
        if (begin != null)
        {
            // Decoding yields the raw block from Marshal.AllocHGlobal, and that raw pointer, not
            // the encoded one, is what FreeHGlobal receives below.
            void** first = (void**)_decode_pointer(begin);
            // The pre-decrement walks from the slot before end down to first. Example: with three
            // entries, end is first + 3 and the body sees first + 2, first + 1 and then first;
            // with no entries, the test fails at once.
            for (void** last = (void**)_decode_pointer(end); --last >= first;)
            {
                // Empty slots hold the encoded null and are passed over. Every other entry is
                // decoded back to a function pointer and called with no arguments.
                if (*last != _encoded_null())
                {
                    ((delegate*<void>)_decode_pointer(*last))();
                }
            }
            Marshal.FreeHGlobal(new IntPtr(first));
            // Clearing begin makes a second call for the same list do nothing, which keeps
            // ReleaseDefaultDomainReference from running twice for one list.
            begin = null;
            end = null;
            size = 0u;
            ReleaseDefaultDomainReference();
        }
    }

    internal unsafe static int NativeExitCallback(void* cookie)
    {
        // The exit callbacks run first, then the flags are cleared. _cexit runs and the startup
        // state is reset only when cexitOwed is set, so this happens at most once per cexitOwed
        // cycle.
        _exit_callback();
        // Cleared after the list has run, so the next IsInitializationNeeded call asks for a new
        // process start.
        perProcessInitialized = false;
        if (cexitOwed)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            cexitOwed = false;
        }
        // Cleared even when cexitOwed was not set.
        nativeInitialized = false;
        return 0;
    }

    /// <summary>
    /// Can be reached from both DomainUnload and ProcessExit. The Exchange lets only the first call
    /// through, and only after the domain has been started.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void DomainUnload(object source, EventArgs arguments)
    {
        if (appDomainInitialized != 0 && Interlocked.Exchange(ref domainUnloaded, 1) == 0)
        {
            // The decrement is taken before the callbacks run. UninitializeProcess runs only for the
            // caller that brings initializedDomainCount to zero.
            bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            // The domain list runs in every domain that gets here, while the process list waits
            // for the last one.
            _app_exit_callback();
            if (lastDomain)
            {
                UninitializeProcess();
            }
        }
    }

    /// <summary>
    /// If the undoing throws, ThrowNestedModuleLoadException combines that error with the load
    /// error. The caller then gets an AggregateException, and the ThrowModuleLoadException after
    /// this call in InitializeModule is not reached.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void CleanupAfterFailure(LanguageSupport* languageSupport, Exception innerException)
    {
        try
        {
            // Undoes the increment made in InitializeModule. The last reference also runs
            // UninitializeProcess.
            bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            // If the failure came before _initatexit_app_domain, the domain begin pointer is still
            // null and RunExitList skips it.
            RunAppExitCallbacks();
            if (lastDomain)
            {
                UninitializeProcess();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            // Handles throws that are not Exception objects. The load error is passed on without a
            // cleanup error.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static void InitializeModule(LanguageSupport* languageSupport)
    {
        bool incremented = false;
        // Marks a constrained execution region, so the runtime prepares the code in the finally
        // block below before the try is entered.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // This first stage message stays in force until InitializeDefaultAppDomain or
            // RegisterUnloadEvents replaces it, so it is the text reported for a failure before
            // those steps.
            SetHandleTarget((HandleSlot*)languageSupport, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment sits in a finally inside a constrained region, so a thread abort
                // cannot separate it from setting incremented, which then tells the handlers
                // whether initializedDomainCount needs to be decremented again.
                Interlocked.Increment(ref initializedDomainCount);
                incremented = true;
            }
            // Any exception from here is caught below, and the message reported is whichever stage
            // text was set last.
            InitializeAppDomain(languageSupport);
        }
        catch (Exception ex)
        {
            // Cleanup runs only if initializedDomainCount was incremented, so a failure before that
            // point does not unbalance the count.
            if (incremented)
            {
                CleanupAfterFailure(languageSupport, ex);
            }
            // Reads the stage message from the handle before the static constructor frees it in
            // its finally.
            ThrowModuleLoadException(GetHandleTarget((HandleSlot*)languageSupport), ex);
        }
        catch
        {
            // Handles throws that are not Exception objects, so there is no inner exception to
            // pass on.
            if (incremented)
            {
                CleanupAfterFailure(languageSupport, null);
            }
            ThrowModuleLoadException(GetHandleTarget((HandleSlot*)languageSupport), null);
        }
    }

    /// <summary>
    /// Only the first 4 bytes of the block are used, as a slot for one GCHandle. The same pointer
    /// is returned.
    /// </summary>
    internal unsafe static LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
    {
        AllocateHandle((HandleSlot*)languageSupport);
        return languageSupport;
    }

    /// <summary>
    /// Frees the handle kept in the block's slot and zeros the slot.
    /// </summary>
    internal unsafe static void DestroyLanguageSupport(LanguageSupport* languageSupport)
    {
        FreeHandle((HandleSlot*)languageSupport);
    }

    /// <summary>
    /// Allocates a normal GCHandle with no target yet and stores its IntPtr value, cast to int, in
    /// the slot. SetHandleTarget later gives it a string.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static HandleSlot* AllocateHandle(HandleSlot* handle)
    {
        IntPtr value = (IntPtr)GCHandle.Alloc(null);
        *(int*)handle = (int)value;
        return handle;
    }

    /// <summary>
    /// Rebuilds the GCHandle from the stored int, frees it and zeros the slot.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void FreeHandle(HandleSlot* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        gcHandle.Free();
        *(int*)handle = 0;
    }

    /// <summary>
    /// Replaces the handle's target, so each stage message overwrites the last one while the handle
    /// itself stays the same.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static HandleSlot* SetHandleTarget(HandleSlot* handle, string value)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        gcHandle.Target = value;
        return handle;
    }

    /// <summary>
    /// Returns the current target as a string, or null if no message has been set since
    /// AllocateHandle.
    /// </summary>
    internal unsafe static string GetHandleTarget(HandleSlot* handle)
    {
        GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
        return (string)gcHandle.Target;
    }

    /// <summary>
    /// Returns the GCHandle boxed as ValueType, so null can mean that no handle is held. Callers
    /// unbox it back to GCHandle.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static ValueType GetDefaultDomainHandle()
    {
        if (defaultDomainHandle != null)
        {
            return GCHandle.FromIntPtr(new IntPtr(defaultDomainHandle));
        }
        return null;
    }

    /// <summary>
    /// Stores the new handle's IntPtr in defaultDomainHandle as a raw pointer.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void AllocateDefaultDomainHandle(object value)
    {
        defaultDomainHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    /// <summary>
    /// Null when no handle is held or when the handle's target is null.
    /// </summary>
    [DebuggerStepThrough]
    internal static object GetDefaultDomainTarget()
    {
        ValueType handle = GetDefaultDomainHandle();
        return (handle != null) ? ((GCHandle)handle).Target : null;
    }

    /// <summary>
    /// Must run only while a handle is held, because GCHandle.FromIntPtr throws
    /// InvalidOperationException for a zero pointer.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void FreeDefaultDomainHandle()
    {
        GCHandle.FromIntPtr(new IntPtr(defaultDomainHandle)).Free();
        defaultDomainHandle = null;
    }

    /// <summary>
    /// True while the handle exists and still points to its object.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDefaultDomainAvailable()
    {
        return GetDefaultDomainTarget() != null;
    }

    /// <summary>
    /// Each call adds exactly one to defaultDomainRefCount. Example: the first call with no handle
    /// allocates one and leaves the count at 1, and a second call finds the handle and makes the
    /// count 2.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static void AddDefaultDomainReference()
    {
        if (!IsDefaultDomainAvailable())
        {
            // When no default domain is available, the handle is cleared, a new one is allocated and
            // the count restarts at 0. The increment below then makes it 1.
            defaultDomainHandle = null;
            AllocateDefaultDomainHandle(new object());
            defaultDomainRefCount = 0;
        }

        defaultDomainRefCount++;
    }

    /// <summary>
    /// Returns true on every normal return, because AddDefaultDomainReference makes a handle with a
    /// live target whenever none is available.
    /// </summary>
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnsureDefaultDomain()
    {
        AddDefaultDomainReference();
        return IsDefaultDomainAvailable();
    }

    [DebuggerStepThrough]
    internal static void ReleaseDefaultDomainReference()
    {
        // The count is decremented before the comparison. FreeDefaultDomainHandle runs only on the
        // transition to zero, and a call without a matching add drives the count negative.
        if (--defaultDomainRefCount == 0)
        {
            // Freeing sets defaultDomainHandle to null, so the next AddDefaultDomainReference
            // allocates a new handle.
            FreeDefaultDomainHandle();
        }
    }

    /// <summary>
    /// Makes an empty process exit list of 128 bytes on the unmanaged heap and stores begin and end
    /// encoded. It returns 1 when the list is made and 0 otherwise; InitializeProcess does not read
    /// the result.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (EnsureDefaultDomain())
        {
            // Marshal.AllocHGlobal throws OutOfMemoryException instead of returning zero, so the
            // result is used without a check.
            IntPtr hGlobal = Marshal.AllocHGlobal(128);
            __onexitbegin_m = _encode_pointer(hGlobal.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32u;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Does the same as _initatexit_m for the domain list, but returns 1 whether or not the list
    /// was made.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static int _initatexit_app_domain()
    {
        if (EnsureDefaultDomain())
        {
            IntPtr hGlobal = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = _encode_pointer(hGlobal.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32u;
        }
        return 1;
    }

    /// <summary>
    /// Handle of the module that holds ThisModule, which ResolveMethodPointer uses to resolve
    /// tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The incoming value carries a metadata token, not an address. It is cast to int, resolved to
    /// a method in this module and turned into that method's native entry point.
    /// </summary>
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        return (delegate*<void*>)GetThisModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }

    /// <summary>
    /// Calls the ANSI form of the GDI call and returns its result unchanged.
    /// </summary>
    internal unsafe static int GetTextMetrics(HDC__* hdc, tagTEXTMETRICA* lptm)
    {
        return GetTextMetricsA(hdc, lptm);
    }

    internal unsafe static int DrawText(HDC__* hdc, sbyte* lpchText, int cchText, tagRECT* lprc, uint format)
    {
        return DrawTextA(hdc, lpchText, cchText, lprc, format);
    }

    /// <summary>
    /// Clears the driver version first, so it reads 0 on both early returns. Example: 257 gives -1;
    /// 258 with a conductor version of -1 gives 1; 300 with 5 gives 0 and writes 258.
    /// </summary>
    internal unsafe static int QSC_GetVersions(int nApiSupportedVersion, int nConductorVersion, int* nDriverVersion)
    {
        *nDriverVersion = 0;
        if (nApiSupportedVersion < 258)
        {
            return -1;
        }
        if (nConductorVersion < 0)
        {
            return 1;
        }
        *nDriverVersion = 258;
        return 0;
    }

    /// <summary>
    /// Reports success without reading any argument.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_SetFirstDeviceIDs(s_QSC_ControlInstance* hControlInstance, e_QS_SiteType eSiteType, s_QS_SiteID* pSiteID, uint nDeviceTypes, e_QS_DeviceType* aeDeviceTypes, uint* anFirstDeviceIDs, uint nContextID)
    {
        return e_QS_RESULT.QS_SUCCESS;
    }

    /// <summary>
    /// Reports QS_NOT_IMPLEMENTED without reading its arguments, as do the four parameterless QSC_
    /// methods below.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_SendCurrentStateToControl(s_QSC_ControlInstance* hControlInstance, s_QS_CurrentState* pState, uint nContextID)
    {
        return e_QS_RESULT.QS_NOT_IMPLEMENTED;
    }

    internal static e_QS_RESULT QSC_ChangeDeviceState()
    {
        return e_QS_RESULT.QS_NOT_IMPLEMENTED;
    }

    internal static e_QS_RESULT QSC_GotDeviceSetup()
    {
        return e_QS_RESULT.QS_NOT_IMPLEMENTED;
    }

    internal static e_QS_RESULT QSC_UpdateDeviceSetup()
    {
        return e_QS_RESULT.QS_NOT_IMPLEMENTED;
    }

    internal static e_QS_RESULT QSC_UpdateDeviceState()
    {
        return e_QS_RESULT.QS_NOT_IMPLEMENTED;
    }

    /// <summary>
    /// Reports success without reading the buffer.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_ReceivedDataFromCommPort(s_QSC_ControlInstance* hControlInstance, byte* pBuffer, uint nBufferSize)
    {
        return e_QS_RESULT.QS_SUCCESS;
    }

    /// <summary>
    /// Makes a control instance whose HttpListener serves the given prefix. Offset 684 holds the
    /// listener's GCHandle and offset 688 that of the pending BeginGetContext result.
    /// </summary>
    internal unsafe static s_QSC_ControlInstance* QSC_CreateControlInstance(string listenerPrefix)
    {
        // 692 bytes covers the two 4-byte handle slots at 684 and 688, since 688 + 4 = 692. No
        // other part of the block is written here.
        s_QSC_ControlInstance* pControl = (s_QSC_ControlInstance*)QSSYS_AllocBasic(692u);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(listenerPrefix);
        // Start must come before BeginGetContext. The wait is started with no callback, so only
        // ProcessTimePassed polling IsCompleted finds its completion.
        listener.Start();
        *(int*)((byte*)pControl + 684) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(listener));
        *(int*)((byte*)pControl + 688) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(listener.BeginGetContext(null, null)));
        return pControl;
    }

    /// <summary>
    /// Close releases the listener first. The two handles are then freed and the block goes back to
    /// QSSYS_FreeBasic, so no pointer into the block may be used afterwards.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_DestroyControlInstance(s_QSC_ControlInstance* hControlInstance)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)hControlInstance + 684)));
        ((HttpListener)gcHandle.Target).Close();
        gcHandle.Free();
        GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)hControlInstance + 688))).Free();
        QSSYS_FreeBasic(hControlInstance);
        return e_QS_RESULT.QS_SUCCESS;
    }

    /// <summary>
    /// Each tick handles at most one request, because ProcessTimePassed polls the pending wait
    /// rather than blocking on it.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_TimePassed(s_QSC_ControlInstance* hControlInstance)
    {
        ProcessTimePassed(hControlInstance);
        return e_QS_RESULT.QS_SUCCESS;
    }

    /// <summary>
    /// Refuses every call with QS_FAILED without reading its arguments, as does QSC_SetDevice
    /// below.
    /// </summary>
    internal unsafe static e_QS_RESULT QSC_UpdateDeviceList(s_QSC_ControlInstance* hControlInstance, e_QS_SiteType eTxType, s_QS_SiteID* pTxID, uint nDevices, s_QSC_DeviceState** apDeviceStates, uint nContextID)
    {
        return e_QS_RESULT.QS_FAILED;
    }

    internal unsafe static e_QS_RESULT QSC_SetDevice(s_QSC_ControlInstance* hControlInstance, s_QS_DeviceAddress* pDevAddr, e_QS_RelayAction eAction, uint nMomentaryTime, uint nContextID)
    {
        return e_QS_RESULT.QS_FAILED;
    }

    /// <summary>
    /// Returns the first 0x7E byte if the two bytes after it, added together, are less than the
    /// bytes left counted from the marker; otherwise it returns null. Only the first marker is
    /// tried. Example: length 10 with bytes 01 7E 02 03 finds the marker with 9 bytes left, and 2 +
    /// 3 = 5 is less than 9, so that pointer is returned.
    /// </summary>
    internal unsafe static byte* Find0x7E(byte* pBuffer, uint nBufferLen)
    {
        if (pBuffer != null && nBufferLen > 0)
        {
            uint bytesLeft = nBufferLen;
            byte* ptr;
            // bytesLeft counts the bytes from ptr to the end of the buffer, so it stays equal to
            // nBufferLen minus the offset of ptr.
            for (ptr = pBuffer; bytesLeft > 0 && 0x7E != *ptr; ptr++)
            {
                bytesLeft--;
            }
            // Two bytes must follow the marker for the sum below to be read inside the buffer.
            if (bytesLeft > 2)
            {
                // The two bytes are added as unsigned values, so the sum ranges from 0 to 510. A
                // sum equal to bytesLeft fails the test.
                if (bytesLeft > *(ptr + 1) + *(ptr + 2))
                {
                    return ptr;
                }
                return null;
            }
            return null;
        }
        return null;
    }

    internal unsafe static void ProcessTimePassed(s_QSC_ControlInstance* pControl)
    {
        // A tick serves the request that the pending BeginGetContext has received, if any, and
        // keeps the next BeginGetContext in the same slot.
        GCHandle resultHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)pControl + 688)));
        IAsyncResult result = (IAsyncResult)resultHandle.Target;
        // IsCompleted is only polled, so a tick with no waiting request returns at once.
        if (result.IsCompleted)
        {
            HttpListener listener = (HttpListener)GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)pControl + 684))).Target;
            // EndGetContext yields the received request, and its whole body is read as text with
            // the encoding the request reports.
            HttpListenerContext context = listener.EndGetContext(result);
            string soapData;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                soapData = reader.ReadToEnd();
            }
            // The context goes into a GCHandle so that its address can travel through
            // HandleXmlPacket to SendPacket as a raw pointer. It is freed once HandleXmlPacket
            // returns.
            GCHandle contextHandle = GCHandle.Alloc(context);
            HandleXmlPacket(pControl, soapData, context.Request.UserHostAddress, contextHandle);
            contextHandle.Free();
            // The next wait replaces the target of the same handle, so offset 688 keeps its value
            // and QSC_DestroyControlInstance frees the right handle.
            resultHandle.Target = listener.BeginGetContext(null, null);
        }
    }

    /// <summary>
    /// Builds a SOAP 1.2 envelope whose header carries the response action, the anonymous To
    /// address and a RelatesTo set from relatedTo, and whose body is an empty RemoveConfigResponse
    /// element. A null relatedTo writes an empty RelatesTo element.
    /// </summary>
    internal unsafe static void CreateXmlRemoveConfigResponse(s_QSC_ControlInstance* pControl, ref string packet, string relatedTo)
    {
        MemoryStream stream = new MemoryStream();
        XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
        writer.WriteStartDocument();
        writer.WriteStartElement("soap", "Envelope", "http://www.w3.org/2003/05/soap-envelope");
        writer.WriteStartElement("soap", "Header", "http://www.w3.org/2003/05/soap-envelope");
        writer.WriteAttributeString("xmlns:wsa", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
        writer.WriteElementString("wsa:Action", "http://schema.partner.example/2008/OVID/VideoService/RemoveConfigResponse");
        writer.WriteElementString("wsa:To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous");
        writer.WriteElementString("wsa:RelatesTo", relatedTo);
        writer.WriteEndElement();
        writer.WriteStartElement("soap:Body");
        writer.WriteStartElement("RemoveConfigResponse");
        writer.WriteAttributeString("xmlns", "http://schema.partner.example/2008/OVIDSchema");
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        // Flush pushes the writer's buffered output into the stream before ToArray copies it.
        writer.Flush();
        writer.Close();
        stream.Flush();
        byte[] buffer = stream.ToArray();
        uint length = (uint)buffer.Length;
        sbyte* ptr = (sbyte*)QSSYS_AllocBasic(length);
        if (ptr != null)
        {
            Marshal.Copy(buffer, 0, new IntPtr(ptr), (int)length);
        }
        // Skips the first three bytes because a UTF-8 XmlTextWriter over a stream writes the
        // byte-order mark first. The rest is decoded as UTF-8, the encoding it was written in. The
        // native buffer is freed right after, so the string must be built before QSSYS_FreeBasic.
        packet = new string(ptr, 3, (int)length - 3, Encoding.UTF8);
        QSSYS_FreeBasic(ptr);
    }

    /// <summary>
    /// Accepts every input, so HandleXmlPacket's first fault branch is not taken; malformed XML is
    /// caught when HandleXML parses it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool ValidateXml(s_QSC_ControlInstance* pControl, string soapData)
    {
        return true;
    }

    /// <summary>
    /// A false result from either step sends a Sender fault without RelatesTo through the same
    /// context and then restarts the listener.
    /// </summary>
    internal unsafe static void HandleXmlPacket(s_QSC_ControlInstance* pControl, string soapData, string UserHostAddress, GCHandle Contexthandle)
    {
        bool failed = false;
        string text = null;
        if (!ValidateXml(pControl, soapData))
        {
            failed = true;
            text = "Error validate XML";
        }
        else if (!HandleXML(pControl, soapData, UserHostAddress, Contexthandle))
        {
            failed = true;
            text = "Internal XML error";
        }

        if (failed)
        {
            string packet = null;
            CreateXmlFaultMessage(pControl, ref packet, null, text, "Sender");
            // This IntPtr is the pData that SendPacket turns back into the context.
            void* pData = GCHandle.ToIntPtr(Contexthandle).ToPointer();
            SendPacket(ref packet, UserHostAddress, "fault", true, pData);
            // Restarts the listener held at offset 684 when that slot is not empty.
            // ProcessTimePassed then calls BeginGetContext on it for the next request.
            if (*(int*)((byte*)pControl + 684) != 0)
            {
                GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)pControl + 684)));
                HttpListener listener = (HttpListener)gcHandle.Target;
                listener.Stop();
                listener.Start();
            }
        }
    }

    /// <summary>
    /// Answers a RemoveConfig request. False when the data is not well-formed XML or its
    /// wsa:Action is another one; HandleXmlPacket then sends the fault.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool HandleXML(s_QSC_ControlInstance* pControl, string soapData, string UserHostAddress, GCHandle Contexthandle)
    {
        XmlDocument doc = new XmlDocument();
        try
        {
            doc.LoadXml(soapData);
        }
        catch (XmlException)
        {
            return false;
        }
        // The Action element is matched by local name and addressing namespace, so any prefix is
        // accepted. Its text must equal the RemoveConfig action exactly, including case and
        // whitespace.
        XmlNodeList action = doc.GetElementsByTagName("Action", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
        if (action.Count == 0 || action.Item(0).InnerText != "http://schema.partner.example/2008/OVID/VideoService/RemoveConfig")
        {
            return false;
        }
        // A request without MessageID gets a reply with an empty RelatesTo.
        XmlNodeList messageID = doc.GetElementsByTagName("MessageID", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
        string packet = null;
        CreateXmlRemoveConfigResponse(pControl, ref packet, (messageID.Count > 0) ? messageID.Item(0).InnerText : null);
        // The reply is written and closed before true is returned, so HandleXmlPacket sends
        // nothing more.
        SendPacket(ref packet, UserHostAddress, "RemoveConfigResponse", true, GCHandle.ToIntPtr(Contexthandle).ToPointer());
        return true;
    }

    /// <summary>
    /// Writes the packet as UTF-8 SOAP 1.2 in answer to the received request whose context
    /// GCHandle pointer is pData, and closes that response.
    /// </summary>
    internal unsafe static void SendPacket(ref string packet, string UserHostAddress, string packetType, [MarshalAs(UnmanagedType.U1)] bool response, void* pData)
    {
        // UserHostAddress, packetType and response are not read here; only the packet and the
        // context reached through pData are used.
        HttpListenerResponse httpResponse = ((HttpListenerContext)GCHandle.FromIntPtr(new IntPtr(pData)).Target).Response;
        byte[] buffer = Encoding.UTF8.GetBytes(packet);
        httpResponse.ContentType = "application/soap+xml; charset=utf-8";
        // The length comes from the byte count, not the string length, so characters that take
        // several UTF-8 bytes are counted in full.
        httpResponse.ContentLength64 = buffer.Length;
        httpResponse.OutputStream.Write(buffer, 0, buffer.Length);
        // Close sends and ends the response, so each context carries one packet.
        httpResponse.Close();
    }

    /// <summary>
    /// Builds a SOAP 1.2 fault. The header carries the fault action, an optional RelatesTo and the
    /// anonymous To, and the body holds Code/Value set from value and Reason/Text set from desc.
    /// HandleXmlPacket passes Sender and a null relatedTo, so no RelatesTo element is written.
    /// </summary>
    internal unsafe static void CreateXmlFaultMessage(s_QSC_ControlInstance* pControl, ref string packet, string relatedTo, string desc, string value)
    {
        MemoryStream stream = new MemoryStream();
        XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
        writer.WriteStartDocument();
        writer.WriteStartElement("soap", "Envelope", "http://www.w3.org/2003/05/soap-envelope");
        writer.WriteAttributeString("xmlns:ovid", "http://schema.partner.example/2008/OVIDSchema");
        writer.WriteStartElement("soap", "Header", "http://www.w3.org/2003/05/soap-envelope");
        writer.WriteAttributeString("xmlns:wsa", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
        writer.WriteElementString("wsa:Action", "http://schemas.xmlsoap.org/ws/2004/08/addressing/fault");
        if (relatedTo != null)
        {
            writer.WriteElementString("wsa:RelatesTo", relatedTo);
        }

        writer.WriteElementString("wsa:To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous");
        writer.WriteEndElement();
        writer.WriteStartElement("soap:Body");
        writer.WriteStartElement("soap:Fault");
        writer.WriteStartElement("soap:Code");
        writer.WriteElementString("soap:Value", value);
        writer.WriteEndElement();
        writer.WriteStartElement("soap:Reason");
        writer.WriteStartElement("soap:Text");
        // xml:lang needs no declaration: the xml prefix is bound to its namespace by definition.
        writer.WriteAttributeString("xml:lang", "en");
        // WriteString escapes desc, so any markup in it appears as text.
        writer.WriteString(desc);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
        writer.Flush();
        writer.Close();
        stream.Flush();
        byte[] buffer = stream.ToArray();
        uint length = (uint)buffer.Length;
        sbyte* ptr = (sbyte*)QSSYS_AllocBasic(length);
        if (ptr != null)
        {
            Marshal.Copy(buffer, 0, new IntPtr(ptr), (int)length);
        }
        // Drops the three UTF-8 byte-order-mark bytes. The remaining bytes are decoded as UTF-8 and
        // copied into the string before the native buffer is freed.
        packet = new string(ptr, 3, (int)length - 3, Encoding.UTF8);
        QSSYS_FreeBasic(ptr);
    }
}
