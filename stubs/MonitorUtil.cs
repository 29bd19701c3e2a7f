// Stand-in for src/MonitorUtil.cs (Win32 user32/shcore): the screen here is one monitor of
// 2880×1620 physical pixels at 144 DPI, so one DIP is 1.5 pixels.
namespace ScreenRecorder;

internal static class MonitorUtil
{
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    public sealed record Monitor(nint Handle, RECT PhysicalRect, double DpiScaleX, double DpiScaleY);

    static readonly Monitor Only = new(1, new RECT { Right = 2880, Bottom = 1620 }, 1.5, 1.5);

    // With one monitor, every point falls on it, as a point off all monitors falls on the primary one.
    public static Monitor FromPoint(double x, double y) => Only;

    /// <summary>
    /// The BGRA bytes of the physical pixel (x, y) tell where it is: blue and green are the low bytes
    /// of x and y, red holds their high bits (x in its low nibble, y in its high one), alpha is opaque.
    /// </summary>
    public static void PixelAt(int x, int y, Span<byte> bgra)
    {
        bgra[0] = (byte)x;
        bgra[1] = (byte)y;
        bgra[2] = (byte)((x >> 8) | (y >> 8 << 4));
        bgra[3] = 255;
    }
}
