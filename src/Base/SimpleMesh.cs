/*
 * Holds a mesh's vertex data as one byte array per vertex channel, plus a 16-bit index list. Init
 * sizes each channel from the vertex format's per-type element size and the vertex count, and
 * records which channel carries COLOR0. The properties hand out these buffers for callers to fill
 * and read, and PrimitiveNum derives the primitive count from the indices or, when there are none,
 * from the vertices.
 */
namespace Engine.Base {
    using Microsoft.Xna.Framework.Graphics;
    using System;

    public class SimpleMesh : UniqueObject, IMesh {
        /// <summary>
        /// Lets subclasses such as SkinMesh run their own setup and then call Init.
        /// </summary>
        protected SimpleMesh() {

        }
        public SimpleMesh(PrimitiveType primitiveType, VertexFormat vertexDescs, int vertsNum, int indexNum) {
            Init(primitiveType, vertexDescs, vertsNum, indexNum);

        }
        /// <summary>
        /// Returns the data of the first channel with the given semantic, or null when no channel
        /// matches.
        /// </summary>
        public byte[] GetChannelDataBySemantic(VertexDataSemantic semantic) {
            for (int i = 0; i < _vertexDescs.vertDescs.Length; ++i) {
                if (_vertexDescs.vertDescs[i].semantic == semantic) {
                    return _channels[i].data;
                }
            }
            return null;
        }
        public bool IsContainVertexColor { get { return (_vertexColorChannel >= 0); } }

        protected void Init(Microsoft.Xna.Framework.Graphics.PrimitiveType primitiveType, VertexFormat vertexDescs, int vertsNum, int indexNum) {
            _primtiveType = primitiveType;
            _vertexDescs = vertexDescs;
            _indices = new ushort[indexNum];
            _vertsNum = vertsNum;
            _channels = new VertexChannelDesc[_vertexDescs.vertDescs.Length];

            for (int i = 0; i < _channels.Length; ++i) {
                // A channel's byte size is its element size times vertsNum; for example, a 12-byte
                // element with 100 vertices gives 1200 bytes.
                _channels[i].stride = VertexDesc.VertexDataSize[(int)_vertexDescs.vertDescs[i].dataType];
                _channels[i].data = new byte[_channels[i].stride * _vertsNum];
                // If more than one channel is COLOR0, the last one is recorded.
                if (vertexDescs.vertDescs[i].semantic == VertexDataSemantic.COLOR0) {
                    _vertexColorChannel = i;
                }
            }
        }

        public Microsoft.Xna.Framework.Graphics.PrimitiveType PrimitiveType {
            get {
                return _primtiveType;
            }
        }
        public int VertsNum {
            get {
                return _vertsNum;
            }
        }
        public ushort[] Indices {
            get {
                return _indices;
            }
        }
        public int PrimitiveNum {
            get {
                // Without indices the count comes from vertices: 9 vertices in a triangle list
                // give 3. Only triangle lists and line lists are handled; any other type throws in
                // both branches.
                if (_indices.Length == 0) {
                    switch (_primtiveType) {
                        case PrimitiveType.TriangleList:
                            return _vertsNum / 3;
                        case PrimitiveType.LineList:
                            return _vertsNum / 2;
                        default:
                            throw new Exception("not supported yet!");
                    }
                }
                switch (_primtiveType) {
                    case PrimitiveType.TriangleList:
                        return _indices.Length / 3;
                    case PrimitiveType.LineList:
                        return _indices.Length / 2;
                    default:
                        throw new Exception("not supported yet!");
                }

            }
        }
        public VertexFormat VertexDescs {
            get {
                return _vertexDescs;
            }
        }
        public VertexChannelDesc[] Channels { get { return _channels; } }

        /// <summary>
        /// -1 means the format has no COLOR0 channel; IsContainVertexColor tests this value.
        /// </summary>
        private int _vertexColorChannel = -1;

        private PrimitiveType _primtiveType;

        private int _vertsNum;
        private ushort[] _indices;
        private VertexFormat _vertexDescs;
        private VertexChannelDesc[] _channels;

    }

}
