// Stand-in for Vortice.Direct3D, Vortice.DXGI and Vortice.Direct3D11 (Direct3D 11 on a GPU): the
// device, its context and textures over plain memory.
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct3D
{
    public enum DriverType { Hardware = 1 }

    public enum FeatureLevel { }
}

namespace Vortice.DXGI
{
    public enum Format { B8G8R8A8_UNorm = 87 }

    public readonly record struct SampleDescription(uint Count, uint Quality);

    /// <summary>
    /// NativePointer is a GCHandle of the device, alive until this is disposed.
    /// </summary>
    public sealed class IDXGIDevice(Vortice.Direct3D11.ID3D11Device device) : IDisposable
    {
        GCHandle _handle = GCHandle.Alloc(device);

        public nint NativePointer => GCHandle.ToIntPtr(_handle);

        public void Dispose()
        {
            if (_handle.IsAllocated) _handle.Free();
        }
    }
}

namespace Vortice.Direct3D11
{
    [Flags] public enum DeviceCreationFlags { BgraSupport = 0x20 }

    public enum ResourceUsage { Staging = 3 }

    [Flags] public enum BindFlags { None = 0 }

    [Flags] public enum CpuAccessFlags { Read = 0x20000 }

    [Flags] public enum ResourceOptionFlags { None = 0 }

    public enum MapMode { Read = 1 }

    [Flags] public enum MapFlags { None = 0 }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
        public ResourceOptionFlags MiscFlags;
    }

    public readonly record struct MappedSubresource(nint DataPointer, uint RowPitch);

    public static class D3D11
    {
        public static void D3D11CreateDevice(nint adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[] featureLevels, out ID3D11Device device, out ID3D11DeviceContext immediateContext)
        {
            device = new ID3D11Device();
            immediateContext = new ID3D11DeviceContext();
        }
    }

    public sealed class ID3D11Device : IDisposable
    {
        public T QueryInterface<T>() where T : class => (T)(object)new IDXGIDevice(this);

        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description)
            => new((int)description.Width, (int)description.Height);

        public void Dispose() { }
    }

    public abstract class ID3D11Resource : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>
    /// BGRA texels in pinned memory. Rows are padded to a multiple of 256 bytes, plus one more
    /// 256 when they are already aligned, so a row's pitch is always wider than Width×4.
    /// </summary>
    public sealed class ID3D11Texture2D : ID3D11Resource
    {
        internal readonly int Width, Height, RowPitch;
        internal readonly byte[] Memory;

        public Texture2DDescription Description => new() { Width = (uint)Width, Height = (uint)Height };

        internal ID3D11Texture2D(int width, int height)
        {
            (Width, Height, RowPitch) = (width, height, (width * 4 / 256 + 1) * 256);
            Memory = GC.AllocateArray<byte>(RowPitch * height, pinned: true);
        }

        /// <summary>
        /// The texture that a GCHandle names, as CaptureHelper hands it out; the handle is released here.
        /// </summary>
        public ID3D11Texture2D(nint nativePointer)
        {
            var handle = GCHandle.FromIntPtr(nativePointer);
            var texture = (ID3D11Texture2D)handle.Target!;
            handle.Free();
            (Width, Height, RowPitch, Memory) = (texture.Width, texture.Height, texture.RowPitch, texture.Memory);
        }
    }

    public sealed class ID3D11DeviceContext : IDisposable
    {
        public void CopySubresourceRegion(ID3D11Resource destination, uint destinationSubresource, uint dstX, uint dstY,
            uint dstZ, ID3D11Resource source, uint sourceSubresource, Box? sourceBox)
        {
            var dst = (ID3D11Texture2D)destination;
            var src = (ID3D11Texture2D)source;
            var box = sourceBox ?? new Box(0, 0, 0, src.Width, src.Height, 1);
            // As on Direct3D 11, a box reaching outside the source copies nothing.
            if (box.Left < 0 || box.Top < 0 || box.Right > src.Width || box.Bottom > src.Height) return;
            for (int y = box.Top; y < box.Bottom; y++)
                Array.Copy(src.Memory, y * src.RowPitch + box.Left * 4,
                    dst.Memory, (dstY + y - box.Top) * dst.RowPitch + dstX * 4, (box.Right - box.Left) * 4);
        }

        public void Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags, out MappedSubresource mapped)
        {
            var texture = (ID3D11Texture2D)resource;
            mapped = new MappedSubresource(Marshal.UnsafeAddrOfPinnedArrayElement(texture.Memory, 0), (uint)texture.RowPitch);
        }

        public void Unmap(ID3D11Resource resource, uint subresource) { }

        public void Dispose() { }
    }
}
