/*
 * Describes the per-particle vertex layout and draws batches of it as point sprites. Callers write
 * particles into the uploader's Vertices array, then call Draw with the number of leading entries
 * to submit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;
namespace Engine.Device
{
    /// <summary>
    /// Description: 描述粒子的顶点结构
    /// </summary>
    public struct ParticleVert
    {
        public Vector3 Position;
        public Vector4 Color;
        public Vector4 SizeAngleOffset;
        /// <summary>
        /// Offsets follow the field order: position at byte 0, color at 12, and SizeAngleOffset at
        /// 28, which reaches the shader as texture coordinate 0.
        /// </summary>
        public static readonly VertexElementArray VertexElements;
        static ParticleVert()
        {
            VertexElement[] ves = new VertexElement[3];
            ves[0] = new VertexElement((short)0, (short)0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, (byte)0);
            ves[1] = new VertexElement((short)0, (short)12, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, (byte)0);
            ves[2] = new VertexElement((short)0, (short)(12+16), VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, (byte)0);
            VertexElements = new VertexElementArray(ves);
        }
        /// <summary>
        /// 12 bytes for the Vector3 plus 16 for each Vector4: 12+16+16 = 44.
        /// </summary>
        public static int SizeInBytes
        {
            get
            {
                return 44;
            }
        }
    }

    public class ParticlePoolUploader
    {
        #region constructor
        public ParticlePoolUploader(DeviceManager devMgr, int maxBatchCount)
        {
            _maxBatchCount = maxBatchCount;
            _devMgr = devMgr;
            _decl = _devMgr.GetVertexDeclaration(ParticleVert.VertexElements);
            _vertices = new ParticleVert[_maxBatchCount];
        }    
        #endregion
        
        #region public method
        public int MaxBatchCount
        {
            get { return _maxBatchCount; }
        }
        /// <summary>
        /// count must not exceed MaxBatchCount, since points are read from index 0 of _vertices.
        /// The same points are drawn once per pass of the current technique, all inside the
        /// effect's Begin and End.
        /// </summary>
        public void Draw(int count)
        {
            _devMgr.EnablePointSprite(true);
            _devMgr.GraphicsDevice.VertexDeclaration = _decl;
            _devMgr.CurrentEffect.Begin();
            for(int i = 0, sz = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes.Count; i < sz; ++i)
            {
                EffectPass pass = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes[i];
                pass.Begin();
                _devMgr.GraphicsDevice.DrawUserPrimitives<ParticleVert>(PrimitiveType.PointList, _vertices, 0, count);
                pass.End();
            }
            _devMgr.CurrentEffect.End();
        }
        #endregion

        /// <summary>
        /// Returns the live array, not a copy, so whatever the caller writes here is what the next
        /// Draw submits.
        /// </summary>
        public ParticleVert[] Vertices
        {
            get { return _vertices; }
        }
        #region private member
        int _maxBatchCount;
        DeviceManager _devMgr;
        VertexDeclaration _decl;
        ParticleVert[] _vertices;
        #endregion
    }
}
