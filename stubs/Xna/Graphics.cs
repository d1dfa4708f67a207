// Placeholder declarations for Microsoft.Xna.Framework.Graphics (XNA 3.1).
// Signatures follow XNA 3.1; members are added as the project's code needs them.
#pragma warning disable
using System;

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
        CullClockwiseFace = 2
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
        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex) => throw null;
        public VertexElementFormat VertexElementFormat { get => throw null; set => throw null; }
        public VertexElementMethod VertexElementMethod { get => throw null; set => throw null; }
        public VertexElementUsage VertexElementUsage { get => throw null; set => throw null; }
        public byte UsageIndex { get => throw null; set => throw null; }
    }

    public class VertexDeclaration : IDisposable
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements) => throw null;
        public VertexElement[] GetVertexElements() => throw null;
        public void Dispose() => throw null;
    }

    [Serializable]
    public struct VertexPositionNormalTexture
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TextureCoordinate;
        public static readonly VertexElement[] VertexElements;
    }

    [Serializable]
    public struct VertexPositionColorTexture
    {
        public Vector3 Position;
        public Color Color;
        public Vector2 TextureCoordinate;
        public static readonly VertexElement[] VertexElements;
    }

    // ---------------- resources ----------------
    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice => throw null;

        public void Dispose() => throw null;
    }

    public abstract class Texture : GraphicsResource
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Texture3D : Texture
    {
    }

    public class TextureCube : Texture
    {
    }

    public abstract class RenderTarget : GraphicsResource
    {
        public int Width => throw null;
        public int Height => throw null;
    }

    public class RenderTarget2D : RenderTarget
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, MultiSampleType multiSampleType, int multiSampleQuality, RenderTargetUsage usage) => throw null;
        public Texture2D GetTexture() => throw null;
    }

    public class DepthStencilBuffer : IDisposable
    {
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format, MultiSampleType multiSampleType, int multiSampleQuality) => throw null;
        public void Dispose() => throw null;
    }

    public class VertexBuffer : GraphicsResource
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) => throw null;
        public VertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage) => throw null;
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride)
            where T : struct => throw null;
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount, int vertexStride, SetDataOptions options)
            where T : struct => throw null;
    }

    public class DynamicVertexBuffer : VertexBuffer
    {
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) : base(graphicsDevice, sizeInBytes, usage) => throw null;
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, Type vertexType, int elementCount, BufferUsage usage) : base(graphicsDevice, vertexType, elementCount, usage) => throw null;
    }

    public class IndexBuffer : GraphicsResource
    {
        public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage, IndexElementSize elementSize) => throw null;
        public IndexBuffer(GraphicsDevice graphicsDevice, Type indexType, int elementCount, BufferUsage usage) => throw null;
        public void SetData<T>(int offsetInBytes, T[] data, int startIndex, int elementCount)
            where T : struct => throw null;
    }

    // ---------------- effects ----------------
    public class EffectPool : IDisposable
    {
        public EffectPool() => throw null;
        public void Dispose() => throw null;
    }

    public class Effect : GraphicsResource
    {
        public EffectTechnique CurrentTechnique { get => throw null; set => throw null; }
        public EffectParameterCollection Parameters => throw null;
        public EffectTechniqueCollection Techniques => throw null;

        public virtual Effect Clone(GraphicsDevice device) => throw null;
        public void Begin() => throw null;
        public void End() => throw null;
    }



    public sealed class EffectParameter
    {
        public string Name => throw null;
        public string Semantic => throw null;

        public void SetArrayRange(int start, int end) => throw null;
        public void SetValue(bool value) => throw null;
        public void SetValue(bool[] value) => throw null;
        public void SetValue(int value) => throw null;
        public void SetValue(int[] value) => throw null;
        public void SetValue(float value) => throw null;
        public void SetValue(float[] value) => throw null;
        public void SetValue(Matrix value) => throw null;
        public void SetValue(Matrix[] value) => throw null;
        public void SetValue(Quaternion value) => throw null;
        public void SetValue(Quaternion[] value) => throw null;
        public void SetValue(Vector2 value) => throw null;
        public void SetValue(Vector2[] value) => throw null;
        public void SetValue(Vector3 value) => throw null;
        public void SetValue(Vector3[] value) => throw null;
        public void SetValue(Vector4 value) => throw null;
        public void SetValue(Vector4[] value) => throw null;
        public void SetValue(string value) => throw null;
        public void SetValue(Texture value) => throw null;
    }

    public sealed class EffectParameterCollection : System.Collections.Generic.IEnumerable<EffectParameter>
    {
        public int Count => throw null;

        public EffectParameter this[int index] => throw null;
        public System.Collections.Generic.IEnumerator<EffectParameter> GetEnumerator() => throw null;
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => throw null;
    }

    public sealed class EffectTechnique
    {
        public string Name => throw null;
        public EffectPassCollection Passes => throw null;
    }

    public sealed class EffectTechniqueCollection : System.Collections.Generic.IEnumerable<EffectTechnique>
    {
        public int Count => throw null;

        public EffectTechnique this[int index] => throw null;
        public System.Collections.Generic.IEnumerator<EffectTechnique> GetEnumerator() => throw null;
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => throw null;
    }

    public sealed class EffectPass
    {
        public void Begin() => throw null;
        public void End() => throw null;
    }

    public sealed class EffectPassCollection : System.Collections.Generic.IEnumerable<EffectPass>
    {
        public int Count => throw null;

        public EffectPass this[int index] => throw null;
        public System.Collections.Generic.IEnumerator<EffectPass> GetEnumerator() => throw null;
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => throw null;
    }

    // ---------------- device ----------------
    [Serializable]
    public struct Viewport
    {
        public int X { get => throw null; set => throw null; }
        public int Y { get => throw null; set => throw null; }
        public int Width { get => throw null; set => throw null; }
        public int Height { get => throw null; set => throw null; }
        public float MinDepth { get => throw null; set => throw null; }
        public float MaxDepth { get => throw null; set => throw null; }
        public float AspectRatio => throw null;
    }

    public class GraphicsDevice : IDisposable
    {
        public RenderState RenderState => throw null;
        public ClipPlaneCollection ClipPlanes => throw null;
        public DepthStencilBuffer DepthStencilBuffer { get => throw null; set => throw null; }
        public IndexBuffer Indices { get => throw null; set => throw null; }
        public PresentationParameters PresentationParameters => throw null;
        public VertexDeclaration VertexDeclaration { get => throw null; set => throw null; }
        public VertexStreamCollection Vertices => throw null;
        public Viewport Viewport { get => throw null; set => throw null; }

        public void Clear(ClearOptions options, Color color, float depth, int stencil) => throw null;
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount) => throw null;
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) => throw null;
        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount)
            where T : struct => throw null;
        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, short[] indexData, int indexOffset, int primitiveCount)
            where T : struct => throw null;
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget) => throw null;
        public void Dispose() => throw null;
    }

    public sealed class ClipPlane
    {
        public bool IsEnabled { get => throw null; set => throw null; }
        public Plane Plane { get => throw null; set => throw null; }
    }

    public sealed class ClipPlaneCollection
    {
        public ClipPlane this[int index] => throw null;
        public void EnableAll() => throw null;
        public void DisableAll() => throw null;
    }

    public sealed class VertexStream
    {
        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride) => throw null;
    }

    public sealed class VertexStreamCollection
    {
        public VertexStream this[int index] => throw null;
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get => throw null; set => throw null; }
        public int BackBufferHeight { get => throw null; set => throw null; }
        public SurfaceFormat BackBufferFormat { get => throw null; set => throw null; }
        public bool EnableAutoDepthStencil { get => throw null; set => throw null; }
        public MultiSampleType MultiSampleType { get => throw null; set => throw null; }
        public int MultiSampleQuality { get => throw null; set => throw null; }
    }

    public sealed class RenderState
    {
        public bool AlphaBlendEnable { get => throw null; set => throw null; }
        public BlendFunction AlphaBlendOperation { get => throw null; set => throw null; }
        public Blend AlphaDestinationBlend { get => throw null; set => throw null; }
        public Blend AlphaSourceBlend { get => throw null; set => throw null; }
        public bool AlphaTestEnable { get => throw null; set => throw null; }
        public Color BlendFactor { get => throw null; set => throw null; }
        public BlendFunction BlendFunction { get => throw null; set => throw null; }
        public ColorWriteChannels ColorWriteChannels { get => throw null; set => throw null; }
        public ColorWriteChannels ColorWriteChannels1 { get => throw null; set => throw null; }
        public ColorWriteChannels ColorWriteChannels2 { get => throw null; set => throw null; }
        public ColorWriteChannels ColorWriteChannels3 { get => throw null; set => throw null; }
        public CullMode CullMode { get => throw null; set => throw null; }
        public bool DepthBufferEnable { get => throw null; set => throw null; }
        public CompareFunction DepthBufferFunction { get => throw null; set => throw null; }
        public bool DepthBufferWriteEnable { get => throw null; set => throw null; }
        public Blend DestinationBlend { get => throw null; set => throw null; }
        public FillMode FillMode { get => throw null; set => throw null; }
        public bool PointSpriteEnable { get => throw null; set => throw null; }
        public int ReferenceStencil { get => throw null; set => throw null; }
        public bool SeparateAlphaBlendEnabled { get => throw null; set => throw null; }
        public Blend SourceBlend { get => throw null; set => throw null; }
        public StencilOperation StencilDepthBufferFail { get => throw null; set => throw null; }
        public bool StencilEnable { get => throw null; set => throw null; }
        public StencilOperation StencilFail { get => throw null; set => throw null; }
        public CompareFunction StencilFunction { get => throw null; set => throw null; }
        public int StencilMask { get => throw null; set => throw null; }
        public StencilOperation StencilPass { get => throw null; set => throw null; }
        public int StencilWriteMask { get => throw null; set => throw null; }
    }

    public sealed class GraphicsAdapter
    {
        public static System.Collections.ObjectModel.ReadOnlyCollection<GraphicsAdapter> Adapters => throw null;
        public string Description => throw null;
    }

    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) => throw null;
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode) => throw null;
        public void Draw(Texture2D texture, Vector2 position, Color color) => throw null;
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) => throw null;
        public void End() => throw null;
    }

}