using System.Runtime.InteropServices;

namespace ScreenRecorder;

/// <summary>
/// Win32 monitor lookup: which monitor holds a point given in DIPs, its physical bounds and its DPI scale.
/// </summary>
internal static class MonitorUtil
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    public sealed record Monitor(nint Handle, RECT PhysicalRect, double DpiScaleX, double DpiScaleY);

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    delegate bool MonitorEnumProc(nint hmon, nint hdc, nint rect, nint data);

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(nint value);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint hmon, ref MONITORINFO info);

    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(long pt, uint flags);

    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(nint hmon, int dpiType, out uint dpiX, out uint dpiY);

    const nint DpiAwarenessContextPerMonitorAwareV2 = -4;
    const int MdtEffectiveDpi = 0;
    const uint MonitorDefaultToPrimary = 1;

    // Without per-monitor awareness Windows reports virtualized (scaled) coordinates, while the
    // captured texture is in physical pixels. This runs before the first monitor query.
    static MonitorUtil() => SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);

    /// <summary>
    /// A DIP point is on a monitor when it lies inside that monitor's physical bounds divided by the
    /// monitor's own scale, the same mapping ScreenCaptureSession applies to the region. A point on
    /// no monitor falls back to the primary one.
    /// </summary>
    public static Monitor FromPoint(double x, double y)
    {
        Monitor? found = null;
        EnumDisplayMonitors(0, 0, (hmon, _, _, _) =>
        {
            var m = Describe(hmon);
            var r = m.PhysicalRect;
            if (x >= r.Left / m.DpiScaleX && x < r.Right / m.DpiScaleX &&
                y >= r.Top / m.DpiScaleY && y < r.Bottom / m.DpiScaleY)
            {
                found = m;
                return false;
            }
            return true;
        }, 0);
        return found ?? Describe(MonitorFromPoint(0, MonitorDefaultToPrimary));
    }

    static Monitor Describe(nint hmon)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(hmon, ref info);
        if (GetDpiForMonitor(hmon, MdtEffectiveDpi, out var dpiX, out var dpiY) != 0)
            dpiX = dpiY = 96;
        return new Monitor(hmon, info.rcMonitor, dpiX / 96.0, dpiY / 96.0);
    }
}
