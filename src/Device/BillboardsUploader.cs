/*
 * Batches camera-facing quads into one fixed CPU-side vertex array and draws them with a prebuilt
 * quad index list. The constructor sizes both arrays once. Callers then fill Vertices with four
 * vertices per quad and call Draw with the number of quads. Draw runs every pass of the device
 * manager's current effect over the first count*4 vertices. BillboardVert defines the per-vertex
 * layout and the vertex elements that describe it.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.InteropServices;

using Engine.Base;

namespace Engine.Device
{
    /// <summary>
    /// Vertex declaration for billboards
    /// </summary>
    public struct BillboardVert
    {
	    public Vector3 Position;
	    public Vector4 Color;
	    public Vector4 BaseTCOffset;
        public Vector4 ScreenRot;
        public Vector3 Up;
        public Vector3 Right;

        public static readonly VertexElementArray VertexElements;

        public static int SizeInBytes
        {
            get { return Marshal.SizeOf(typeof(BillboardVert)); }
        }

        /// <summary>
        /// Element offsets follow the field order and float sizes: Position at 0..11, Color at
        /// 12..27, BaseTCOffset at 28..43, ScreenRot at 44..59, Up at 60..71 and Right at 72..83,
        /// so a vertex is 84 bytes. BaseTCOffset, ScreenRot, Up and Right go to texture coordinate
        /// channels 0 to 3. Reordering or retyping a field means updating these offsets and usage
        /// indices to match.
        /// </summary>
        static BillboardVert()
        {
            VertexElement[] elements = new VertexElement[6];
            elements[0] = new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0);
            elements[1] = new VertexElement(0, 12, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.Color, 0);
            elements[2] = new VertexElement(0, 28, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0);
            elements[3] = new VertexElement(0, 44, VertexElementFormat.Vector4, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 1);
            elements[4] = new VertexElement(0, 60, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 2);
            elements[5] = new VertexElement(0, 72, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 3);

            VertexElements = new VertexElementArray(elements); 
        }
    }

    /// <summary>
    /// This class is used to upload billboards to device
    /// </summary>
    public class BillboardsUploader
    {
        private short[] _indices;
        private BillboardVert[] _vertsBuffer;

        private int _maxBatchCount;
        private DeviceManager _devMgr;
        private VertexDeclaration _decl;

        public BillboardsUploader(DeviceManager devMgr, int maxBatchCount)
        {
            _maxBatchCount = maxBatchCount;
            _devMgr = devMgr;

            // The count handed to BuildBuffers is a number of quads: six times maxBatchCount.
            BuildBuffers(_maxBatchCount*6);

            _decl = _devMgr.GetVertexDeclaration(BillboardVert.VertexElements);
        }

        public BillboardVert[] Vertices
        {
            get { return _vertsBuffer; }
        }

        /// <summary>
        /// count is a number of quads, each drawn as two triangles from four vertices. It must not
        /// exceed the quads BuildBuffers made room for. Vertices past count*4 are left untouched
        /// and not drawn. Point sprites are turned off because this draws an ordinary triangle
        /// list.
        /// </summary>
        public void Draw(int count)
        {
            _devMgr.EnablePointSprite(false);
            _devMgr.GraphicsDevice.VertexDeclaration = _decl;
            _devMgr.CurrentEffect.Begin();
            for (int n = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes.Count, i = 0; i < n; i++)
            {
                EffectPass pass = _devMgr.CurrentEffect.Effect.CurrentTechnique.Passes[i];
                pass.Begin();
                _devMgr.GraphicsDevice.DrawUserIndexedPrimitives<BillboardVert>(PrimitiveType.TriangleList, _vertsBuffer, 0,
                     count * 4, _indices, 0, count * 2);
                pass.End();
            }
            _devMgr.CurrentEffect.End();
        }

        /// <summary>
        /// For each quad i the index list holds the two triangles (4i, 4i+1, 4i+2) and (4i+2, 4i+3,
        /// 4i). For example, quad 1 gives 4, 5, 6, 6, 7, 4. The vertex array gets exactly four
        /// slots per quad to match.
        /// </summary>
        private void BuildBuffers(int count)
        {
            int j = 0;
            _indices = new short[count * 6];
            for (int i = 0; i < count; i++)
            {
                _indices[j] = (short)(i * 4);
                j++;
                _indices[j] = (short)(i * 4 + 1);
                j++;
                _indices[j] = (short)(i * 4 + 2);
                j++;
                _indices[j] = (short)(i * 4 + 2);
                j++;
                _indices[j] = (short)(i * 4 + 3);
                j++;
                _indices[j] = (short)(i * 4);
                j++;
            }
            _vertsBuffer = new BillboardVert[count * 4];
        }

        public int MaxBatchCount
        {
            get { return _maxBatchCount; }
        }
    }
}
