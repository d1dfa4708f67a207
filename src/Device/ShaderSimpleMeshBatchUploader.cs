/*
 * Builds one vertex buffer and one index buffer holding count copies of a mesh, so all the copies
 * can be drawn together. Every vertex gets an extra float draw index, the copy number 0 to
 * count-1, declared as TEXCOORD7 after the mesh's own elements. The declaration is cached per
 * vertex-format unique ID. The stride is the sum of element sizes plus 4, rounded up to the
 * alignment. Segments come from the device's vertex and index buffer managers, keyed by the mesh
 * group ID, and are filled only when the allocation reports them dirty.
 */
using System;

using Microsoft.Xna.Framework.Graphics;

using Engine.Base;

namespace Engine.Device
{
    public class ShaderSimpleMeshBatchUploader
    {
        DeviceManager _devMgr;

        /// <summary>
        /// A value of 0 or less disables stride rounding.
        /// </summary>
        int _strideAlignSize;
        /// <summary>
        /// These one-element request and result arrays are reused and overwritten by every Upload
        /// call, so no per-call arrays are allocated.
        /// </summary>
        VertexBufferManager.StaticRequest[] vrequest = new VertexBufferManager.StaticRequest[1];
        VertexBufferManager.StaticAllocResult[] vresult = new VertexBufferManager.StaticAllocResult[1];
        IndexBufferManager.StaticRequest[] irequest = new IndexBufferManager.StaticRequest[1];
        IndexBufferManager.StaticAllocResult[] iresult = new IndexBufferManager.StaticAllocResult[1];
        /// <summary>
        /// Declarations already built, keyed by VertexFormat unique ID.
        /// </summary>
        FastIntMap<VertexElementArray> _elementsMap = new FastIntMap<VertexElementArray>();

        public ShaderSimpleMeshBatchUploader(DeviceManager devMgr, int strideAlignSize)
        {
            _devMgr = devMgr;
            _strideAlignSize = strideAlignSize;
        }

        public void Upload(DeviceManager.MeshBindingData mbd, IMesh mesh, int count, int meshGroupID)
        {
            Upload(mbd, mesh, count, meshGroupID, true);
        }

        /// <summary>
        /// Passing clear false keeps the binding's existing declaration, streams and indices, so
        /// only the missing parts are rebuilt.
        /// </summary>
        public void Upload(DeviceManager.MeshBindingData mbd, IMesh mesh, int count, int meshGroupID, bool clear)
        {
            if (clear)
            {
                mbd.Clear();
            }

            mbd.primitiveType = mesh.PrimitiveType;
            mbd.primitiveNum = mesh.PrimitiveNum;
            int sizePerChannel = mesh.VertsNum;
            // For example, 24 vertices uploaded 10 times give 240 vertices in the batch.
            mbd.vertsNum = sizePerChannel * count;

            mbd.primitiveNum *= count;

            int strideSize;
            if (mbd.decl == null)
            {
			    VertexElementArray ve = null;
	            int fmt = mesh.VertexDescs.GetUniqueID();

                if (_elementsMap.Find(fmt, ref ve))
                {
                    // The cached declaration already exists, but the stride is not cached, so it
                    // is summed again from the element sizes.
                    strideSize = 0;
                    for (int i = 0; i < mesh.VertexDescs.vertDescs.Length; ++i)
                    {
                        strideSize += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                    }
                }
			    else
			    {
                    ve = new VertexElementArray();
                    ve.data = new VertexElement[mesh.VertexDescs.vertDescs.Length + 1];

                    int off = 0;
                    for (int i = 0; i < mesh.VertexDescs.vertDescs.Length; ++i)
                    {
                        VertexElementFormat format;
                        VertexElementUsage usage;
                        byte index;
                        mesh.VertexDescs.vertDescs[i].GetFormat(out format, out usage, out index);
                        // Each element goes on stream 0 at the running byte offset, so offsets
                        // follow vertDescs order with no padding.
                        ve.data[i] = new VertexElement(0, (short)off, format, VertexElementMethod.Default, usage, index);
                        off += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                    }

                    // The draw index lies directly after the last mesh element, at the unpadded
                    // offset; alignment padding comes after it.
                    ve.data[mesh.VertexDescs.vertDescs.Length] = new VertexElement(0, (short)off, VertexElementFormat.Single, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, (byte)7); // drawIndex

				    _elementsMap.Add(fmt, ve);
                    strideSize = off;
			    }

			    mbd.decl = _devMgr.GetVertexDeclaration(ve);
            }
            else
            {
                strideSize = 0;
                for (int i = 0; i < mesh.VertexDescs.vertDescs.Length; ++i)
                {
                    strideSize += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                }
            }

            // Example: FLOAT3 position (12) plus FLOAT2 texcoord (8) gives 20; adding the 4-byte
            // draw index gives 24, and an alignment of 16 rounds this to 32.
            strideSize += 4; // drawIndex

            if (_strideAlignSize > 0)
            {
                strideSize = VertexDesc.GetAlignedSize(strideSize, _strideAlignSize);
            }

            // vertex
            if (mbd.vertStreamCount == 0 || !mbd.vertStreams[0].IsValid())
            {
                vrequest[0].meshID = meshGroupID;
                vrequest[0].size = strideSize * mbd.vertsNum;
                vrequest[0].stride = strideSize;

                if (!_devMgr.VertexBufferManager.AllocStaticSegments(vrequest, ref vresult))
                {
                    throw (new Exception("failed to allocate vertex segment"));
                }

                // A segment that is not dirty keeps its existing contents, so the fill is skipped.
                if (vresult[0].dirty)
                {
                    // fill
                    VertexStreamWriter writer = new VertexStreamWriter(vresult[0].segment.Lock());
                    for (int k = 0; k < count; ++k)
                    {
                        int off = 0;
                        // Copy k begins after k full copies of the mesh's vertices.
                        int start = k * strideSize * mesh.VertsNum;
                        // Channel strides must equal the element sizes in vertDescs order,
                        // otherwise the data would not land at the offsets the declaration
                        // describes.
                        for (int i = 0; i < mesh.Channels.Length; ++i)
                        {
                            writer.Seek(start + off);
                            for (int j = 0; j < sizePerChannel; ++j)
                            {
                                writer.Write(mesh.Channels[i].data, j * mesh.Channels[i].stride, mesh.Channels[i].stride);
                                // Moves to the same field in the next vertex: with a stride of 32
                                // and a 12-byte channel, it skips 20 bytes.
                                writer.Skip(strideSize - mesh.Channels[i].stride);
                            }
                            off += mesh.Channels[i].stride;
                        }
                        // Returns to the first vertex of this copy, at the draw-index field, which
                        // follows all channels.
                        writer.Seek(start + off);

                        // the instance data
                        float drawIndex = k;
                        for (int i = 0; i < sizePerChannel; ++i)
                        {
                            writer.Write(drawIndex);
                            writer.Skip(strideSize - 4);
                        }
                    }
                    vresult[0].segment.Unlock();
                }

                mbd.SetStream(0, vresult[0].segment);
            }

            // indices
            if (mesh.Indices != null && mesh.Indices.Length > 0)
            {
                if (mbd.indices == null || !mbd.indices.IsValid())
                {
                    irequest[0].meshID = meshGroupID;
                    // Two bytes per 16-bit index: 36 indices times 10 copies gives 720 bytes.
                    irequest[0].size = mesh.Indices.Length * count * 2;

                    if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    {
                        throw (new Exception("failed to allocate index segment"));
                    }

                    if (iresult[0].dirty)
                    {
                        UInt16[] dataOut = iresult[0].segment.Lock();

                        UInt16 offset = 0;
                        int start = 0;
                        for (int k = 0; k < count; ++k)
                        {
                            for (int i = 0; i < mesh.Indices.Length; i++)
                            {
                                // Each copy's indices are shifted past the vertices of earlier
                                // copies: with 24 vertices, copy 2 adds 48.
                                dataOut[start + i] = (ushort)(offset + (ushort)mesh.Indices[i]);
                            }

                            // The offset is 16-bit, so the batch can address at most 65536
                            // vertices, and larger totals wrap.
                            offset += (UInt16)(mesh.VertsNum);
                            start += mesh.Indices.Length;
                        }

                        iresult[0].segment.Unlock();
                    }

                    mbd.indices = iresult[0].segment;
                }
            }
            else
            {
                // A mesh without indices leaves the binding with no index buffer, so it is drawn
                // non-indexed.
                mbd.indices = null;
            }
        }
    }
}
