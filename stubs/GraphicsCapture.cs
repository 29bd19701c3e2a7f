// Stand-in for Windows.Graphics.Capture, Windows.Graphics.DirectX and the Windows.Foundation types
// the sources use: once StartCapture is called, a background thread raises a frame of the item's
// surface every 10 ms, faster than 30 fps, until the session is disposed.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncActionWithProgress<TProgress>
    {
        TaskAwaiter GetAwaiter();
    }

    internal sealed class TaskAction(Task task) : IAsyncActionWithProgress<double>
    {
        public TaskAwaiter GetAwaiter() => task.GetAwaiter();
    }
}

namespace Windows.Graphics
{
    public readonly record struct SizeInt32(int Width, int Height);
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable;

    public interface IDirect3DSurface;
}

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem(IDirect3DSurface surface)
    {
        internal IDirect3DSurface Surface => surface;
    }

    public sealed class Direct3D11CaptureFrame(IDirect3DSurface surface, TimeSpan systemRelativeTime) : IDisposable
    {
        public IDirect3DSurface Surface => surface;
        public TimeSpan SystemRelativeTime => systemRelativeTime;

        /// <summary>
        /// Does nothing in this stub, unlike Windows, where disposing a frame returns its buffer to
        /// the pool for reuse.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        Direct3D11CaptureFrame? _next;

        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived;

        /// <summary>
        /// Every argument is ignored here, unlike Windows, where the pool allocates numberOfBuffers
        /// surfaces of that format and size on the device.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat,
            int numberOfBuffers, SizeInt32 size) => new();

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new(this, item);

        public Direct3D11CaptureFrame? TryGetNextFrame() => Interlocked.Exchange(ref _next, null);

        internal void Deliver(Direct3D11CaptureFrame frame)
        {
            _next = frame;
            FrameArrived?.Invoke(this, null!);
        }

        public void Dispose() { }
    }

    public sealed class GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item) : IDisposable
    {
        Thread? _thread;
        volatile bool _closed;

        public bool IsCursorCaptureEnabled { get; set; }

        public void StartCapture()
        {
            _thread = new Thread(() =>
            {
                while (!_closed)
                {
                    // SystemRelativeTime comes from the monotonic performance counter, as on Windows.
                    pool.Deliver(new Direct3D11CaptureFrame(item.Surface, Stopwatch.GetElapsedTime(0)));
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Returns once no more frames are raised, unless called from a frame handler itself.
        /// </summary>
        public void Dispose()
        {
            _closed = true;
            if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        }
    }
}
