/*
 * Exercises Module1's driver entry points directly through raw pointers: colour-scheme parsing
 * from XML into a fourteen-int block, the version handshake, the fixed answers of the control
 * calls, the frame-marker search, method-token resolution and the text renderer. Each test builds
 * its input on the stack or in a pinned array, so no control instance or listener is needed.
 */
using System;
using System.Reflection;
using System.Xml;
using Xunit;

public unsafe class DriverTests
{
    [Fact]
    public void ColourSchemeValuesAndDefaultsLandAtTheirOffsets()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<Colors><FrameBackground>16777215</FrameBackground><BtUp3DShadow></BtUp3DShadow>"
            + "<BtDown3DLight>7</BtDown3DLight><ButtonEdgeSize>2</ButtonEdgeSize></Colors>");
        // Fourteen ints match the 56-byte s_QSC_ColorInformation; index 0 is left out of the check
        // below.
        int* info = stackalloc int[14];
        Module1.XmlDocToQSDColorInformation(doc, (s_QSC_ColorInformation*)info);
        // Given values land where the XML names them (16777215 at index 1, 7 at index 10, 2 at
        // index 13), while absent elements and the empty BtUp3DShadow get the parser's defaults.
        int[] expected = { 0, 16777215, 5265995, 8425856, 5718581, 12632256, 1322260, 12961221, 5718581, 12632256, 7, 1166530, 3, 2 };
        for (int i = 1; i < 14; i++)
        {
            Assert.Equal(expected[i], info[i]);
        }
    }

    [Fact]
    public void ColourSchemeWithTextThrowsAndKeepsTheFieldsWrittenBefore()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<Colors><FrameBackground>5</FrameBackground><FrameEdgeLightExternal>blue</FrameEdgeLightExternal></Colors>");
        int* info = stackalloc int[14];
        // Sentinel that must survive the throw, showing that parsing stops before it writes this
        // slot.
        info[4] = -1;
        Assert.Throws<FormatException>(() => Module1.XmlDocToQSDColorInformation(doc, (s_QSC_ColorInformation*)info));
        // Fields handled before the bad text stay written: the given 5 at index 1 and the default
        // at index 2.
        Assert.Equal(5, info[1]);
        Assert.Equal(5265995, info[2]);
        Assert.Equal(-1, info[4]);
    }

    [Fact]
    public void VersionHandshakeHasThreeOutcomes()
    {
        int version = 7;
        // Trace: host version 257 gives -1 and zeroes the output; 258 with -1 gives 1 and also
        // zeroes it; 258 with 0 gives 0 and reports 258.
        Assert.Equal(-1, Module1.QSC_GetVersions(257, 1, &version));
        Assert.Equal(0, version);
        Assert.Equal(1, Module1.QSC_GetVersions(258, -1, &version));
        Assert.Equal(0, version);
        Assert.Equal(0, Module1.QSC_GetVersions(258, 0, &version));
        Assert.Equal(258, version);
    }

    [Fact]
    public void ControlCallsAnswerAsTheDriverSays()
    {
        // These calls answer even with null pointers and zero lengths, so each result here comes
        // without any device or buffer behind it.
        Assert.Equal(e_QS_RESULT.QS_SUCCESS, Module1.QSC_SetFirstDeviceIDs(null, default, null, 0, null, null, 0));
        Assert.Equal(e_QS_RESULT.QS_SUCCESS, Module1.QSC_ReceivedDataFromCommPort(null, null, 0));
        Assert.Equal(e_QS_RESULT.QS_NOT_IMPLEMENTED, Module1.QSC_SendCurrentStateToControl(null, null, 0));
        Assert.Equal(e_QS_RESULT.QS_NOT_IMPLEMENTED, Module1.QSC_ChangeDeviceState());
        Assert.Equal(e_QS_RESULT.QS_NOT_IMPLEMENTED, Module1.QSC_GotDeviceSetup());
        Assert.Equal(e_QS_RESULT.QS_NOT_IMPLEMENTED, Module1.QSC_UpdateDeviceSetup());
        Assert.Equal(e_QS_RESULT.QS_NOT_IMPLEMENTED, Module1.QSC_UpdateDeviceState());
        Assert.Equal(e_QS_RESULT.QS_FAILED, Module1.QSC_UpdateDeviceList(null, default, null, 0, null, 0));
        Assert.Equal(e_QS_RESULT.QS_FAILED, Module1.QSC_SetDevice(null, null, default, 0, 0));
    }

    [Fact]
    public void FrameMarkerIsFoundOnlyWithEnoughBytesAfterIt()
    {
        // Markers sit at indices 2 and 7; the trailing zeros give the second one bytes after it.
        byte[] frame = { 1, 2, 0x7E, 3, 4, 0, 0, 0x7E, 0, 0, 0, 0 };
        fixed (byte* buffer = frame)
        {
            Assert.True(Module1.Find0x7E(buffer, 12) == buffer + 2);
            // A length of 2 ends before index 2, so the marker is out of range.
            Assert.True(Module1.Find0x7E(buffer, 2) == null);
            // A marker that is the last or second-to-last byte has too few bytes after it.
            Assert.True(Module1.Find0x7E(buffer + 5, 3) == null);
            Assert.True(Module1.Find0x7E(buffer + 5, 4) == null);
            // Changing the two bytes after the first marker makes the whole-buffer search fail
            // although markers remain at 2 and 7, so the bytes following a marker decide whether
            // it counts.
            frame[3] = 5;
            frame[4] = 5;
            Assert.True(Module1.Find0x7E(buffer, 12) == null);
        }
    }

    [Fact]
    public void MethodTokenResolvesToThatMethodsFunctionPointer()
    {
        MethodInfo method = typeof(Module1).GetMethod("QSC_GotDeviceSetup", BindingFlags.NonPublic | BindingFlags.Static);
        // The method's metadata token is passed as if it were a pointer; the result must equal the
        // entry point the runtime reports for that method.
        delegate*<void*> pointer = Module1.ResolveMethodPointer((delegate*<void*>)(void*)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)pointer);
    }

    [Fact]
    public void TextMetricsAndDrawTextRunThroughTheRenderer()
    {
        int* metrics = stackalloc int[14];
        // A nonzero return means success; index 0 holds the height (16) and index 5 the average
        // character width (8), as in the Win32 TEXTMETRICA layout.
        Assert.NotEqual(0, Module1.GetTextMetrics(null, (tagTEXTMETRICA*)metrics));
        Assert.Equal(16, metrics[0]);
        Assert.Equal(8, metrics[5]);
        // Left, top, right, bottom: 32 units wide, room for four characters of width 8.
        int* rect = stackalloc int[] { 0, 0, 32, 100 };
        fixed (byte* text = new byte[] { (byte)'a', (byte)'b', (byte)'\n', (byte)'c', (byte)'d', (byte)'e', (byte)'f', (byte)'g', (byte)'h', 0 })
        {
            // Length -1 reads to the terminating zero; 48 is three lines of 16, fitting "ab", then
            // "cdefgh" split into four and two characters by the width.
            Assert.Equal(48, Module1.DrawText(null, (sbyte*)text, -1, (tagRECT*)rect, 0));
            // Only the first two bytes, "ab": one line of 16.
            Assert.Equal(16, Module1.DrawText(null, (sbyte*)text, 2, (tagRECT*)rect, 0));
        }
    }
}
