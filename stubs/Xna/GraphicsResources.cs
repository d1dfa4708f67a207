// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework.Graphics resources) written for this
// engine: only the members the engine calls. Buffers keep the bytes SetData gave them; textures and
// render targets are blank and keep only their size; SpriteBatch draws nothing but counts a quad on
// the device.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public abstract class GraphicsResource : IDisposable
    {
        internal GraphicsResource(GraphicsDevice graphicsDevice)
        {
            GraphicsDevice = graphicsDevice;
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// This only sets IsDisposed. Unlike XNA, no Disposing event is raised and no device memory
        /// is released.
        /// </summary>
        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public abstract class Texture : GraphicsResource
    {
        internal Texture(GraphicsDevice graphicsDevice) : base(graphicsDevice)
        {
        }
    }

    public class Texture2D : Texture
    {
        internal Texture2D(GraphicsDevice graphicsDevice, int width, int height) : base(graphicsDevice)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class Texture3D : Texture
    {
        internal Texture3D(GraphicsDevice graphicsDevice) : base(graphicsDevice)
        {
        }
    }

    public class TextureCube : Texture
    {
        internal TextureCube(GraphicsDevice graphicsDevice) : base(graphicsDevice)
        {
        }
    }

    public abstract class RenderTarget : GraphicsResource
    {
        internal RenderTarget(GraphicsDevice graphicsDevice, int width, int height) : base(graphicsDevice)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class RenderTarget2D : RenderTarget
    {
        private readonly Texture2D _texture;

        /// <summary>
        /// The level count, surface format, multisampling and usage are all ignored. Only the width
        /// and height are kept, which XNA would use with the rest to create a real surface.
        /// </summary>
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, MultiSampleType multiSampleType, int multiSampleQuality, RenderTargetUsage usage)
            : base(graphicsDevice, width, height)
        {
            _texture = new Texture2D(graphicsDevice, width, height);
        }

        /// <summary>The same blank texture, of the target's size, on every call.</summary>
        public Texture2D GetTexture()
        {
            return _texture;
        }
    }

    public class DepthStencilBuffer : IDisposable
    {
        /// <summary>
        /// The device and the multisample settings are ignored and no depth surface exists. Only
        /// the size and format are kept for reading back.
        /// </summary>
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format, MultiSampleType multiSampleType, int multiSampleQuality)
        {
            Width = width;
            Height = height;
            Format = format;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public DepthFormat Format { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>Copies structs into the byte store of a vertex or index buffer.</summary>
    internal static class BufferBytes
    {
        /// <summary>Element i goes to offsetInBytes + i * stride; a stride of 0 packs the elements.</summary>
        internal static void Write<T>(byte[] store, int offsetInBytes, T[] data, int startIndex, int elementCount, int stride)
            where T : struct
        {
            ReadOnlySpan<byte> source = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, startIndex, elementCount));
            int size = Unsafe.SizeOf<T>();
            if (stride == 0)
                stride = size;
            for (int i = 0; i < elementCount; i++)
                source.Slice(i * size, size).CopyTo(new Span<byte>(store, offsetInBytes + i * stride, size));
        }
    }

    public class VertexBuffer : GraphicsResource
    {
        private readonly byte[] _bytes;

        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) : base(graphicsDevice)
        {
            _bytes = new byte[sizeInBytes];
        }

        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage)
            : this(graphicsDevice, elementCount * Marshal.SizeOf(vertexType), usage)
        {
        }

        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride)
            where T : struct
        {
            BufferBytes.Write(_bytes, offsetInBytes, data, startIndex, elementCount, vertexStride);
        }

        /// <summary>
        /// The options are ignored, so Discard and NoOverwrite act as a plain write into the byte
        /// store, unlike XNA.
        /// </summary>
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride, SetDataOptions options)
            where T : struct
        {
            BufferBytes.Write(_bytes, offsetInBytes, data, startIndex, elementCount, vertexStride);
        }
    }

    public class DynamicVertexBuffer : VertexBuffer
    {
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) : base(graphicsDevice, sizeInBytes, usage)
        {
        }
    }

    public class IndexBuffer : GraphicsResource
    {
        private readonly byte[] _bytes;

        public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage, IndexElementSize elementSize) : base(graphicsDevice)
        {
            _bytes = new byte[sizeInBytes];
        }

        /// <summary>
        /// This always passes SixteenBits, which the called constructor ignores anyway. XNA picks
        /// the element size from the index type instead.
        /// </summary>
        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int elementCount, BufferUsage usage)
            : this(graphicsDevice, elementCount * Marshal.SizeOf(indexType), usage, IndexElementSize.SixteenBits)
        {
        }

        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount)
            where T : struct
        {
            BufferBytes.Write(_bytes, offsetInBytes, data, startIndex, elementCount, 0);
        }
    }

    /// <summary>
    /// Draw must come between Begin and End, as in XNA; each Draw counts one draw call of two
    /// triangles (a quad) on the device.
    /// </summary>
    public class SpriteBatch : GraphicsResource
    {
        private bool _begun;

        public SpriteBatch(GraphicsDevice graphicsDevice) : base(graphicsDevice)
        {
        }

        /// <summary>
        /// The blend, sort and save-state modes are ignored. Nothing is sorted, blended or
        /// restored, and only the Begin/End pairing is checked.
        /// </summary>
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode)
        {
            if (_begun)
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            _begun = true;
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            DrawQuad();
        }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            DrawQuad();
        }

        public void End()
        {
            if (!_begun)
                throw new InvalidOperationException("Begin must be called before End can be called.");
            _begun = false;
        }

        private void DrawQuad()
        {
            if (!_begun)
                throw new InvalidOperationException("Begin must be called before Draw can be called.");
            GraphicsDevice.CountDraw(2);
        }
    }
}
