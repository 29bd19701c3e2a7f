using System.Runtime.InteropServices;
using System.Windows;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ScreenRecorder.Capture;

/// <summary>
/// WGC screen capture of a region, delivering BGRA frames throttled to at most 30 fps at the source.
/// </summary>
internal sealed class ScreenCaptureSession : IDisposable
{
    public event Action<FrameData>? FrameArrived;
    public event Action<string>? Error;

    public record FrameData(byte[] Bgra, int Width, int Height, int Stride, long TimeHns, long DurationHns);

    private readonly int _outWidth, _outHeight;     // region size (even dimensions)
    private readonly int _srcLeft, _srcTop, _srcWidth, _srcHeight; // source region in monitor pixels
    public int OutputWidth => _outWidth;
    public int OutputHeight => _outHeight;
    public int Fps => TargetFps;

    const int TargetFps = 30;
    /// <summary>
    /// 10,000,000 / 30 truncates to 333333 hns, which is the nominal duration given to every
    /// delivered frame.
    /// </summary>
    const long FrameIntervalHns = TimeSpan.TicksPerSecond / TargetFps; // 333333
    long _firstFrameHns = -1, _lastFedHns = -1;

    ID3D11Device? _device;
    ID3D11DeviceContext? _context;
    ID3D11Texture2D? _staging;
    Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _winrtDevice;
    GraphicsCaptureItem? _item;
    Direct3D11CaptureFramePool? _framePool;
    GraphicsCaptureSession? _session;
    bool _disposed;
    readonly Lock _frameLock = new();

    public ScreenCaptureSession(Rect regionDip)
    {
        // The monitor is picked by the region's centre. A region spanning monitors is captured
        // only from that one monitor.
        var mon = MonitorUtil.FromPoint(regionDip.X + regionDip.Width / 2, regionDip.Y + regionDip.Height / 2);

        // DIP → physical pixels relative to the monitor origin.
        int regionLeftPhys = (int)Math.Round(regionDip.Left * mon.DpiScaleX);
        int regionTopPhys = (int)Math.Round(regionDip.Top * mon.DpiScaleY);
        int regionRightPhys = (int)Math.Round(regionDip.Right * mon.DpiScaleX);
        int regionBottomPhys = (int)Math.Round(regionDip.Bottom * mon.DpiScaleY);

        // The captured texture starts at the monitor's origin, so the crop offset is made relative
        // to it.
        _srcLeft = regionLeftPhys - mon.PhysicalRect.Left;
        _srcTop = regionTopPhys - mon.PhysicalRect.Top;
        // A degenerate or empty selection still produces at least a 2×2 source.
        _srcWidth = Math.Max(2, regionRightPhys - regionLeftPhys);
        _srcHeight = Math.Max(2, regionBottomPhys - regionTopPhys);
        // Odd sizes are rounded up to even, for example 641 becomes 642. The extra column or row
        // is padded with opaque black below.
        _outWidth = _srcWidth + (_srcWidth % 2);
        _outHeight = _srcHeight + (_srcHeight % 2);

        Initialize(mon.Handle, mon.PhysicalRect);
    }

    void Initialize(nint hmon, MonitorUtil.RECT monRect)
    {
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport, Array.Empty<FeatureLevel>(), out _device, out _context);

        using var dxgi = _device.QueryInterface<IDXGIDevice>();
        _winrtDevice = CaptureHelper.CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer);
        _item = CaptureHelper.CreateItemForMonitor(hmon);

        var size = new SizeInt32(monRect.Right - monRect.Left, monRect.Bottom - monRect.Top);
        // Free-threaded means FrameArrived fires on a pool thread, not the UI thread. Handlers
        // must marshal any UI work themselves.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
        _framePool.FrameArrived += OnFrameArrived;
        _session = _framePool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = true;

        var td = new Texture2DDescription
        {
            Width = (uint)_outWidth,
            Height = (uint)_outHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        };
        _staging = _device.CreateTexture2D(td);
    }

    /// <summary>
    /// StartCapture is valid only after Initialize has created the session.
    /// </summary>
    public void Start() => _session!.StartCapture();

    void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Dispose takes this lock, so it waits for a frame in progress, and later frames return.
        _frameLock.Enter();
        try
        {
            if (_disposed) return;
            using var frame = sender.TryGetNextFrame();
            if (frame is null) return;

            // SystemRelativeTime ticks are 100 ns units, the same unit as FrameIntervalHns and the
            // frame timestamps.
            long t = frame.SystemRelativeTime.Ticks;
            if (_firstFrameHns < 0) _firstFrameHns = t;
            long relHns = t - _firstFrameHns;
            // Frames arriving sooner than one interval after the last delivered one are dropped,
            // so the output never exceeds TargetFps. The first frame is always delivered at time
            // 0.
            if (_lastFedHns >= 0 && relHns - _lastFedHns < FrameIntervalHns) return; // throttle to TargetFps
            _lastFedHns = relHns;

            using var tex = new ID3D11Texture2D(CaptureHelper.GetNativeTexture2DFromSurface(frame.Surface));

            // Copy only the region: GPU→staging box copy, then CPU read. D3D11 copies nothing for a
            // box outside the source, so the box is clipped to the monitor's texture and the part
            // on it lands where it lies in the region.
            var desc = tex.Description;
            int left = Math.Max(_srcLeft, 0), top = Math.Max(_srcTop, 0);
            int padLeft = left - _srcLeft, padTop = top - _srcTop;
            var box = new Vortice.Mathematics.Box(left, top, 0,
                              Math.Min(_srcLeft + _srcWidth, (int)desc.Width), Math.Min(_srcTop + _srcHeight, (int)desc.Height), 1);
            _context!.CopySubresourceRegion(_staging!, 0, (uint)padLeft, (uint)padTop, 0, tex, 0, box);

            _context.Map(_staging!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out var map);
            try
            {
                int outStride = _outWidth * 4;
                // A fresh buffer is allocated per frame, so subscribers may keep it after the
                // event returns.
                var dest = new byte[outStride * _outHeight];

                // Copy only the rows/columns inside the source texture; pad the rest with
                // opaque black so the buffer is a fixed _outWidth×_outHeight.
                // RowPitch can exceed width×4, so rows are copied one at a time using the
                // source stride.
                int srcStride = (int)map.RowPitch;
                int copyCols = Math.Min(box.Right - _srcLeft, _outWidth);
                int copyRows = Math.Min(box.Bottom - _srcTop, _outHeight);
                for (int y = 0; y < copyRows; y++)
                {
                    Marshal.Copy(map.DataPointer + y * srcStride,
                                 dest, y * outStride, copyCols * 4);
                    // pad right columns of this row
                    for (int x = copyCols; x < _outWidth; x++)
                    {
                        int p = y * outStride + x * 4;
                        dest[p] = 0; dest[p + 1] = 0; dest[p + 2] = 0; dest[p + 3] = 255;
                    }
                    // pad this row's part off the monitor's left or top
                    for (int x = 0; x < (y < padTop ? copyCols : padLeft); x++)
                    {
                        int p = y * outStride + x * 4;
                        dest[p] = 0; dest[p + 1] = 0; dest[p + 2] = 0; dest[p + 3] = 255;
                    }
                }
                // pad bottom rows
                for (int y = copyRows; y < _outHeight; y++)
                    for (int x = 0; x < _outWidth; x++)
                    {
                        int p = y * outStride + x * 4;
                        dest[p] = 0; dest[p + 1] = 0; dest[p + 2] = 0; dest[p + 3] = 255;
                    }

                FrameArrived?.Invoke(new FrameData(dest, _outWidth, _outHeight, outStride, relHns, FrameIntervalHns));
            }
            finally
            {
                // Unmap runs in finally, so the staging texture is released even if a FrameArrived
                // handler throws.
                _context.Unmap(_staging!, 0);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by FrameArrived handlers also end up here and are reported as
            // text.
            Error?.Invoke("Screen capture: " + ex.Message);
        }
        finally { _frameLock.Exit(); }
    }

    public void Stop()
    {
        // This disposes only the session. The frame pool, staging texture and device stay alive
        // until Dispose.
        try { _session?.Dispose(); } catch { /* ignore */ }
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing after the first.
        if (_disposed) return;
        lock (_frameLock) _disposed = true;
        // The session and pool are released before the D3D objects they were created from, and the
        // device is released last.
        try { _session?.Dispose(); } catch { /* ignore */ }
        try { _framePool?.Dispose(); } catch { /* ignore */ }
        try { _staging?.Dispose(); } catch { /* ignore */ }
        try { _winrtDevice?.Dispose(); } catch { /* ignore */ }
        try { _context?.Dispose(); } catch { /* ignore */ }
        try { _device?.Dispose(); } catch { /* ignore */ }
    }
}
