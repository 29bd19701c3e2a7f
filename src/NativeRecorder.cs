/*
 * Wraps the native recording library's exported functions in static methods that turn its integer
 * results into bools, a status enum and a managed string. Start and stop report success only when
 * the native call returns zero.
 */
using System.Runtime.InteropServices;

namespace ScreenRecorder;

/// <summary>
/// Minimal P/Invoke surface over ScreenRecorderCore.dll.
/// </summary>
internal static class NativeRecorder
{
    private const string Dll = "ScreenRecorderCore.dll";

    /// <summary>
    /// Any number outside these values casts to an unnamed Status.
    /// </summary>
    public enum Status
    {
        Ready     = 0,
        Recording = 1,
        Saving    = 2,
        Saved     = 3,
        Error     = 4
    }

    /// <summary>
    /// CharSet.Unicode passes the path as UTF-16 text.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_StartRecording(string outputFilePath);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_StopRecording();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_IsRecording();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int SR_GetStatus();

    [DllImport(Dll, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    private static extern void SR_GetLastErrorMessage(
        [Out] char[] buffer,
        int bufferChars);

    /// <summary>
    /// Starts a recording session. Returns false on failure; the caller can
    /// then read <see cref="GetLastErrorMessage"/> for details.
    /// </summary>
    public static bool StartRecording(string outputFilePath)
        => SR_StartRecording(outputFilePath) == 0;

    /// <summary>
    /// Stops the current recording session.
    /// </summary>
    public static bool StopRecording()
        => SR_StopRecording() == 0;

    /// <summary>
    /// Any nonzero native result counts as recording.
    /// </summary>
    public static bool IsRecording()
        => SR_IsRecording() != 0;

    public static Status GetStatus()
        => (Status)SR_GetStatus();

    public static string GetLastErrorMessage()
    {
        // The native side is told it may write at most 512 chars.
        var buffer = new char[512];
        SR_GetLastErrorMessage(buffer, buffer.Length);

        // Text ends at the first null; with no null, all 512 chars are kept.
        int len = Array.IndexOf(buffer, '\0');
        return new string(buffer, 0, len < 0 ? buffer.Length : len);
    }
}
