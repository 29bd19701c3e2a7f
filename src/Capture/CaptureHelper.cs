/*
 * Bridges raw COM pointers and the C#/WinRT projection for screen capture: a DXGI device pointer
 * becomes a WinRT IDirect3DDevice, a monitor handle becomes a GraphicsCaptureItem, and a captured
 * surface gives back a native ID3D11Texture2D pointer. The first two methods take the pointer a
 * native call returns, wrap it with FromAbi, and always release that returned reference in
 * finally, even when wrapping throws.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ScreenRecorder.Capture;

/// <summary>
/// COM/WinRT interop between the Direct3D 11 objects of Vortice and the WinRT capture types.
/// </summary>
internal static class CaptureHelper
{
    /// <summary>
    /// The method order must match the native vtable, so CreateForWindow stays first even though
    /// only CreateForMonitor is called.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, in Guid iid);
        nint CreateForMonitor(nint monitor, in Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(in Guid iid);
    }

    static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid D3D11Texture2DIid = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    public static IDirect3DDevice CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice)
    {
        // ThrowExceptionForHR throws on a failing HRESULT, so raw is wrapped and released only
        // after success.
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out var raw));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(raw); }
        finally { Marshal.Release(raw); }
    }

    public static GraphicsCaptureItem CreateItemForMonitor(nint hmon)
    {
        // The static As on GraphicsCaptureItem queries the class's activation factory, which
        // implements this interop interface.
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var raw = interop.CreateForMonitor(hmon, GraphicsCaptureItemIid);
        try { return GraphicsCaptureItem.FromAbi(raw); }
        finally { Marshal.Release(raw); }
    }

    /// <summary>
    /// The returned pointer holds a reference that the caller's ID3D11Texture2D wrapper releases.
    /// </summary>
    public static nint GetNativeTexture2DFromSurface(IDirect3DSurface surface)
        => surface.As<IDirect3DDxgiInterfaceAccess>().GetInterface(D3D11Texture2DIid);
}
