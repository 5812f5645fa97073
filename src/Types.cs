/*
 * Declares the types the driver's code passes around, most of them as placeholders with no fields:
 * structs with only a fixed size, empty handle structs used behind pointers, and enums whose shown
 * members are their only named values. Callers treat the sized structs as raw memory and reach
 * their fields by offset.
 */
using System.Runtime.InteropServices;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Four bytes, the same size as LanguageSupport, which the module tests view through a
    /// HandleSlot pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct HandleSlot
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    internal class Progress
    {
        internal enum State
        {
            Uninitialized
        }
    }

    internal class ThisModule
    {
    }
}

/// <summary>
/// Module1.__native_startup_state takes these values; the module tests expect __initialized after
/// start and __uninitialized after a domain unload.
/// </summary>
internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

internal enum e_QS_RESULT
{
    QS_SUCCESS,
    QS_FAILED,
    QS_NOT_IMPLEMENTED
}

internal enum e_QSR_RESULT
{
}

internal enum e_QS_SiteType
{
}

internal enum e_QS_DeviceType
{
}

internal enum e_QS_RelayAction
{
}

internal enum e_QS_PathType
{
}

/// <summary>
/// 56 bytes, read and written as fourteen ints by the colour-scheme tests.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct s_QSC_ColorInformation
{
}

// Reached by byte offsets: 684 holds the GCHandle of the HttpListener, 688 the GCHandle of the
// pending BeginGetContext result, each as an int.
[StructLayout(LayoutKind.Sequential, Size = 692)]
internal struct s_QSC_ControlInstance
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct tagRECT
{
}

/// <summary>
/// Also 56 bytes; the renderer tests pass fourteen ints in its place.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct tagTEXTMETRICA
{
}

internal struct HDC__
{
}

internal struct HWND__
{
}

internal struct HBRUSH__
{
}

internal struct HPEN__
{
}

internal struct HFONT__
{
}

internal struct HINSTANCE__
{
}

internal struct HRSRC__
{
}

internal struct tagPOINT
{
}

internal struct _SYSTEMTIME
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct s_QS_List
{
}

internal struct s_QS_ListIterator
{
}

internal struct s_QS_SiteID
{
}

internal struct s_QS_DeviceAddress
{
}

internal struct s_QS_Time
{
}

internal struct s_QS_SystemTime
{
}

internal struct s_QS_CurrentState
{
}

internal struct s_QSC_DeviceState
{
}

internal struct s_DebugStream
{
}

internal struct QSR_FileHandle__
{
}
