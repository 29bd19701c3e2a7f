// Stand-in for src/Capture/CaptureHelper.cs (COM/WinRT interop): joins the screen of the
// MonitorUtil stand-in to the stand-ins of Windows.Graphics.Capture and Direct3D 11.
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace ScreenRecorder.Capture;

internal static class CaptureHelper
{
    sealed record Device(ID3D11Device D3D) : IDirect3DDevice
    {
        public void Dispose() { }
    }

    sealed record Surface(ID3D11Texture2D Texture) : IDirect3DSurface;

    public static IDirect3DDevice CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice)
        => new Device((ID3D11Device)GCHandle.FromIntPtr(dxgiDevice).Target!);

    /// <summary>
    /// The monitor's image is a texture of its physical size, filled from MonitorUtil.PixelAt.
    /// </summary>
    public static GraphicsCaptureItem CreateItemForMonitor(nint hmon)
    {
        var monitor = MonitorUtil.FromPoint(0, 0);
        if (monitor.Handle != hmon) throw new ArgumentException("No such monitor.", nameof(hmon));
        var r = monitor.PhysicalRect;
        var screen = new ID3D11Texture2D(r.Right - r.Left, r.Bottom - r.Top);
        for (int y = 0; y < screen.Height; y++)
            for (int x = 0; x < screen.Width; x++)
                MonitorUtil.PixelAt(r.Left + x, r.Top + y, screen.Memory.AsSpan(y * screen.RowPitch + x * 4, 4));
        return new GraphicsCaptureItem(new Surface(screen));
    }

    /// <summary>
    /// A GCHandle of the surface's texture, which the caller's ID3D11Texture2D wrapper releases.
    /// </summary>
    public static nint GetNativeTexture2DFromSurface(IDirect3DSurface surface)
        => GCHandle.ToIntPtr(GCHandle.Alloc(((Surface)surface).Texture));
}
