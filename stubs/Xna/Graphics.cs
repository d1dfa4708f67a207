// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework.Graphics) written for this engine: only the
// members the engine calls. No pixels: the device keeps the state set on it and counts what would
// have been drawn. Resources are in GraphicsResources.cs, effects in GraphicsEffects.cs, Color in
// Color.cs.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Graphics
{
    // ---------------- enums ----------------
    public enum PrimitiveType
    {
        PointList = 1,
        LineList = 2,
        TriangleList = 4,
        TriangleStrip = 5
    }

    public enum SurfaceFormat
    {
        Color = 1,
        Luminance8 = 26,
        Single = 29,
        HalfSingle = 41,
        HalfVector2 = 42,
        HalfVector4 = 43
    }

    public enum DepthFormat
    {
        Depth24 = 51,
        Depth24Stencil8 = 48
    }

    public enum MultiSampleType
    {
        None = 0
    }

    public enum Blend
    {
        Zero = 1,
        One = 2,
        SourceColor = 3,
        InverseSourceColor = 4,
        SourceAlpha = 5,
        InverseSourceAlpha = 6,
        DestinationColor = 9,
        BlendFactor = 14
    }

    public enum BlendFunction
    {
        Add = 1,
        ReverseSubtract = 3
    }

    public enum CompareFunction
    {
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        Always = 8
    }

    [Flags]
    public enum ColorWriteChannels
    {
        None = 0,
        Red = 1,
        Green = 2,
        Blue = 4,
        Alpha = 8,
        All = 15
    }

    [Flags]
    public enum SetDataOptions
    {
        Discard = 8192,
        NoOverwrite = 4096
    }

    [Flags]
    public enum ClearOptions
    {
        Target = 1,
        DepthBuffer = 2,
        Stencil = 4
    }

    public enum CullMode
    {
        None = 1,
        CullClockwiseFace = 2,
        CullCounterClockwiseFace = 3
    }

    public enum FillMode
    {
        Solid = 3
    }

    public enum StencilOperation
    {
        Keep = 1,
        Replace = 3
    }

    [Flags]
    public enum BufferUsage
    {
        WriteOnly = 8
    }

    public enum IndexElementSize
    {
        SixteenBits = 0
    }

    public enum SaveStateMode
    {
        SaveState = 1
    }

    public enum SpriteBlendMode
    {
        None = 0
    }

    public enum SpriteSortMode
    {
        Deferred = 0
    }

    public enum RenderTargetUsage
    {
        PlatformContents = 2
    }

    public enum ShaderProfile
    {
        PS_3_0,
        VS_3_0
    }

    public enum DeviceType
    {
        Hardware = 1,
        Reference = 2
    }

    public enum VertexElementFormat
    {
        Single = 0,
        Vector2 = 1,
        Vector3 = 2,
        Vector4 = 3,
        Color = 4,
        Byte4 = 5
    }

    public enum VertexElementMethod : byte
    {
        Default = 0
    }

    public enum VertexElementUsage : byte
    {
        Position = 0,
        BlendWeight = 1,
        BlendIndices = 2,
        Normal = 3,
        TextureCoordinate = 5,
        Tangent = 6,
        Binormal = 7,
        PositionTransformed = 9,
        Color = 10
    }

    // ---------------- vertex format ----------------
    [Serializable]
    public struct VertexElement
    {
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
            Stream = stream;
            Offset = offset;
            VertexElementFormat = elementFormat;
            VertexElementMethod = elementMethod;
            VertexElementUsage = elementUsage;
            UsageIndex = usageIndex;
        }

        public short Stream { get; set; }
        public short Offset { get; set; }
        public VertexElementFormat VertexElementFormat { get; set; }
        public VertexElementMethod VertexElementMethod { get; set; }
        public VertexElementUsage VertexElementUsage { get; set; }
        public byte UsageIndex { get; set; }
    }

    public class VertexDeclaration : GraphicsResource
    {
        private readonly VertexElement[] _elements;

        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements) : base(graphicsDevice)
        {
            _elements = (VertexElement[])elements.Clone();
        }

        public VertexElement[] GetVertexElements()
        {
            return (VertexElement[])_elements.Clone();
        }
    }

    [Serializable]
    public struct VertexPositionNormalTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Normal, 0),
            new VertexElement(0, 24, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }

    [Serializable]
    public struct VertexPositionColorTexture
    {
        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;
        public static readonly VertexElement[] VertexElements =
        {
            new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0),
            new VertexElement(0, 12, VertexElementFormat.Color, VertexElementMethod.Default, VertexElementUsage.Color, 0),
            new VertexElement(0, 16, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0)
        };
    }

    // ---------------- device ----------------
    [Serializable]
    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinDepth { get; set; }
        public float MaxDepth { get; set; }

        public float AspectRatio
        {
            get { return Height == 0 ? 0f : Width / (float)Height; }
        }
    }

    /// <summary>
    /// Keeps every state set on it and draws nothing. DrawCallCount, PrimitiveCount, ClearCount and
    /// LastClearColor are stand-in extras (not in XNA) so that a caller can see
    /// what a frame would have drawn.
    /// </summary>
    public class GraphicsDevice : IDisposable
    {
        /// <summary>
        /// Adapter, device type and window handle are ignored and no native device is made; XNA
        /// creates a Direct3D 9 device from them and throws when it cannot.
        /// </summary>
        public GraphicsDevice(GraphicsAdapter adapter, DeviceType deviceType, IntPtr renderWindowHandle, PresentationParameters presentationParameters)
        {
            PresentationParameters = presentationParameters;
            RenderState = new RenderState();
            ClipPlanes = new ClipPlaneCollection();
            Vertices = new VertexStreamCollection();
            if (presentationParameters.EnableAutoDepthStencil)
            {
                DepthStencilBuffer = new DepthStencilBuffer(this, presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight,
                    presentationParameters.AutoDepthStencilFormat, presentationParameters.MultiSampleType, presentationParameters.MultiSampleQuality);
            }
            ResetViewport(presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight);
        }

        public RenderState RenderState { get; private set; }
        public ClipPlaneCollection ClipPlanes { get; private set; }
        public DepthStencilBuffer DepthStencilBuffer { get; set; }
        public IndexBuffer Indices { get; set; }
        public PresentationParameters PresentationParameters { get; private set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexStreamCollection Vertices { get; private set; }
        public Viewport Viewport { get; set; }
        public bool IsDisposed { get; private set; }

        // Stand-in extras: what the frames so far would have drawn.
        public int DrawCallCount { get; private set; }
        public int PrimitiveCount { get; private set; }
        public int ClearCount { get; private set; }
        public Color LastClearColor { get; private set; }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            // Options, depth and stencil are ignored: only the count and the color are kept, even
            // when the options leave out Target.
            ClearCount++;
            LastClearColor = color;
        }

        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
        {
            // None of the draw methods checks its arguments or that a vertex declaration, indices
            // or vertex streams are set, as XNA does before drawing; each one only adds one call
            // and its primitive count.
            CountDraw(primitiveCount);
        }

        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            CountDraw(primitiveCount);
        }

        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount)
            where T : struct
        {
            CountDraw(primitiveCount);
        }

        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount)
            where T : struct
        {
            CountDraw(primitiveCount);
        }

        /// <summary>
        /// Empty: nothing is shown, whereas XNA presents the back buffer to the window.
        /// </summary>
        public void Present()
        {
        }

        /// <summary>
        /// As in XNA, setting target 0 resets the viewport to the whole target (the back buffer for
        /// null).
        /// </summary>
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            // The target is not kept and indices other than 0 change nothing; XNA binds the target
            // to its slot and gives it back from GetRenderTarget.
            if (renderTargetIndex == 0)
            {
                if (renderTarget == null)
                    ResetViewport(PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight);
                else
                    ResetViewport(renderTarget.Width, renderTarget.Height);
            }
        }

        public void Dispose()
        {
            // Only sets the flag; nothing is freed and the device keeps working after it.
            IsDisposed = true;
        }

        internal void CountDraw(int primitiveCount)
        {
            DrawCallCount++;
            PrimitiveCount += primitiveCount;
        }

        private void ResetViewport(int width, int height)
        {
            Viewport viewport = new Viewport();
            viewport.Width = width;
            viewport.Height = height;
            viewport.MaxDepth = 1;
            Viewport = viewport;
        }
    }

    public sealed class ClipPlane
    {
        public bool IsEnabled { get; set; }
        public Plane Plane { get; set; }
    }

    public sealed class ClipPlaneCollection
    {
        private readonly ClipPlane[] _planes = { new ClipPlane(), new ClipPlane(), new ClipPlane(), new ClipPlane(), new ClipPlane(), new ClipPlane() };

        internal ClipPlaneCollection()
        {
        }

        public ClipPlane this[int index]
        {
            get { return _planes[index]; }
        }

        public void EnableAll()
        {
            foreach (ClipPlane p in _planes)
                p.IsEnabled = true;
        }

        public void DisableAll()
        {
            foreach (ClipPlane p in _planes)
                p.IsEnabled = false;
        }
    }

    public sealed class VertexStream
    {
        public VertexBuffer VertexBuffer { get; private set; }
        public int OffsetInBytes { get; private set; }
        public int VertexStride { get; private set; }

        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride)
        {
            VertexBuffer = vb;
            OffsetInBytes = offsetInBytes;
            VertexStride = vertexStride;
        }
    }

    /// <summary>The 16 vertex stream slots of a device.</summary>
    public sealed class VertexStreamCollection
    {
        private readonly VertexStream[] _streams = new VertexStream[16];

        internal VertexStreamCollection()
        {
            for (int i = 0; i < _streams.Length; i++)
                _streams[i] = new VertexStream();
        }

        public VertexStream this[int index]
        {
            get { return _streams[index]; }
        }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public SurfaceFormat BackBufferFormat { get; set; } = SurfaceFormat.Color;
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; } = DepthFormat.Depth24;
        public MultiSampleType MultiSampleType { get; set; }
        public int MultiSampleQuality { get; set; }
    }

    /// <summary>A plain bag of render states, starting at XNA's (Direct3D 9's) defaults.</summary>
    public sealed class RenderState
    {
        internal RenderState()
        {
        }

        public bool AlphaBlendEnable { get; set; }
        public BlendFunction AlphaBlendOperation { get; set; } = BlendFunction.Add;
        public Blend AlphaDestinationBlend { get; set; } = Blend.Zero;
        public Blend AlphaSourceBlend { get; set; } = Blend.One;
        public bool AlphaTestEnable { get; set; }
        public Color BlendFactor { get; set; } = Color.White;
        public BlendFunction BlendFunction { get; set; } = BlendFunction.Add;
        public ColorWriteChannels ColorWriteChannels { get; set; } = ColorWriteChannels.All;
        public ColorWriteChannels ColorWriteChannels1 { get; set; } = ColorWriteChannels.All;
        public ColorWriteChannels ColorWriteChannels2 { get; set; } = ColorWriteChannels.All;
        public ColorWriteChannels ColorWriteChannels3 { get; set; } = ColorWriteChannels.All;
        public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
        public bool DepthBufferEnable { get; set; } = true;
        public CompareFunction DepthBufferFunction { get; set; } = CompareFunction.LessEqual;
        public bool DepthBufferWriteEnable { get; set; } = true;
        public Blend DestinationBlend { get; set; } = Blend.Zero;
        public FillMode FillMode { get; set; } = FillMode.Solid;
        public bool PointSpriteEnable { get; set; }
        public int ReferenceStencil { get; set; }
        public bool SeparateAlphaBlendEnabled { get; set; }
        public Blend SourceBlend { get; set; } = Blend.One;
        public StencilOperation StencilDepthBufferFail { get; set; } = StencilOperation.Keep;
        public bool StencilEnable { get; set; }
        public StencilOperation StencilFail { get; set; } = StencilOperation.Keep;
        public CompareFunction StencilFunction { get; set; } = CompareFunction.Always;
        public int StencilMask { get; set; } = -1;
        public StencilOperation StencilPass { get; set; } = StencilOperation.Keep;
        public int StencilWriteMask { get; set; } = -1;
    }

    /// <summary>The one adapter of the stand-in; it renders nothing.</summary>
    public sealed class GraphicsAdapter
    {
        private static readonly GraphicsAdapter _default = new GraphicsAdapter("XNA 3.1 stand-in adapter (no rendering)");
        /// <summary>
        /// Adapters always holds just this one adapter, whereas XNA lists each display adapter of
        /// the machine.
        /// </summary>
        private static readonly ReadOnlyCollection<GraphicsAdapter> _adapters = new ReadOnlyCollection<GraphicsAdapter>(new[] { _default });

        private GraphicsAdapter(string description)
        {
            Description = description;
        }

        public static GraphicsAdapter DefaultAdapter
        {
            get { return _default; }
        }

        public static ReadOnlyCollection<GraphicsAdapter> Adapters
        {
            get { return _adapters; }
        }

        public string Description { get; private set; }
    }
}
