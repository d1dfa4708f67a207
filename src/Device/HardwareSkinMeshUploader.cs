/*
 * Fills a mesh binding record with what the GPU needs to draw a skinned mesh: a vertex
 * declaration, one interleaved static vertex segment and an optional 16-bit index segment. The
 * vertex declaration is built from the mesh's vertex descriptors and cached per format ID. Upload
 * works out a per-vertex stride from the mesh channels plus the skinning data, asks the device's
 * vertex and index buffer managers for segments, and writes into a segment only when the manager
 * marks it dirty. Vertex data is requested under the binding's unique ID, because its blend
 * indices are remapped through that binding, while index data is requested under the mesh's own
 * ID. Parts the record already holds in a valid state are reused unless the caller asks for a
 * clear first.
 */
using System;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;
using System.Diagnostics;

namespace Engine.Device
{
    public class HardwareSkinMeshUploader
    {
        private DeviceManager _devMgr;
        /// <summary>
        /// Alignment applied to the vertex stride; zero or a negative value leaves the stride
        /// unpadded.
        /// </summary>
        private int _strideAlignSize;

        /// <summary>
        /// Vertex element arrays already built, keyed by the vertex format's unique ID, so each
        /// format's element list is assembled once per uploader.
        /// </summary>
        private FastIntMap<VertexElementArray> _elementsMap =
            new FastIntMap<VertexElementArray>();

        /// <summary>
        /// One-slot request and result arrays shared by every Upload call; each call overwrites
        /// slot 0 before handing them to the buffer managers.
        /// </summary>
        private VertexBufferManager.StaticRequest[] vrequest =
            new VertexBufferManager.StaticRequest[1];

        private VertexBufferManager.StaticAllocResult[] vresult =
            new VertexBufferManager.StaticAllocResult[1];

        private IndexBufferManager.StaticRequest[] irequest =
            new IndexBufferManager.StaticRequest[1];

        private IndexBufferManager.StaticAllocResult[] iresult =
            new IndexBufferManager.StaticAllocResult[1];
        public HardwareSkinMeshUploader(DeviceManager devMgr,
            int strideAlignSize)
        {
            _devMgr = devMgr;
            _strideAlignSize = strideAlignSize;
        }

        /// <summary>
        /// Overload that always clears the record first, so every part is requested again.
        /// </summary>
        public void Upload(DeviceManager.MeshBindingData mbd,
            ISkinMesh mesh, BindingInfo bindingInfo)
        {
            Upload(mbd, mesh, bindingInfo, true);
        }

        public void Upload(DeviceManager.MeshBindingData mbd,
            ISkinMesh mesh, BindingInfo bindingInfo,
            bool clear)
        {
            // With clear false, a declaration, vertex stream or index segment already held by mbd
            // and still valid is kept, and only the missing parts are requested.
            if (clear)
            {
                mbd.Clear();
            }

            int meshID = bindingInfo.GetUniqueID();

            // Primitive Type
            mbd.primitiveType = mesh.PrimitiveType;

            int indicesNum = mesh.Indices.Length;
            int vertsNum = mesh.VertsNum;
            mbd.primitiveNum = mesh.PrimitiveNum;
            mbd.vertsNum = vertsNum;

            // Binding Data
            int linkNum = mesh.LinkNum;

            // One to four links per vertex, because the blend indices are packed into exactly four
            // bytes further down.
            Debug.Assert(
                linkNum > 0
                && linkNum < 5);

            if (mbd.decl == null)
            {
                int formatID = mesh.SkinVertexDescs.GetUniqueID();
                VertexElementArray formatElements = null;
                if (!_elementsMap.Find(formatID, ref formatElements))
                {
                    // Each element sits in stream 0 at an offset equal to the summed sizes of the
                    // elements before it.
                    formatElements = new VertexElementArray();
                    formatElements.data =
                        new VertexElement[mesh.SkinVertexDescs.vertDescs.Length];
                    int offset = 0;

                    for (int j = 0; j < formatElements.data.Length; j++ )
                    {
                        VertexElementFormat elemFormat;
                        VertexElementUsage elemUsage;
                        byte usageIndex;
                        mesh.SkinVertexDescs.vertDescs[j].GetFormat(
                                out elemFormat,
                                out elemUsage,
                                out usageIndex);
                        formatElements.data[j] =
                            new VertexElement(0,(short)offset,elemFormat,
                                VertexElementMethod.Default,elemUsage,usageIndex);
                        offset += VertexDesc.VertexDataSize[
                            (int)mesh.SkinVertexDescs.vertDescs[j].dataType];
                    }

                    // 创建新的格式
                    _elementsMap.Add(formatID, formatElements);
                }

                // 查询缓存的Decl
                mbd.decl = _devMgr.GetVertexDeclaration(formatElements);
            }

            // Per-vertex stride is every channel's bytes, then (linkNum - 1) float weights and
            // four index bytes, which together take linkNum * 4 bytes. Example: channel strides 12
            // and 8 with linkNum 3 give 20 + 12 = 32 bytes before alignment.
            int stride = 0;

            for (int k = 0; k < mesh.Channels.Length; k++)
            {
                stride += mesh.Channels[k].stride;
            }

            stride += linkNum * sizeof(float);

            // 为了支持GPU多卡的SLI，有些硬件要求stride必须64的整数倍
            // 这里有个潜在的风险，如果顶点声明布局里，某一个数据类型
            // 元素没有处理4字节对齐的话，会导致上传顶点流的时候，出现错误。
            // 因此在当前的顶点格式定义下，只可以安排FLOAT，HALF_FLOAT等类型的数据
            // 且还没有尝试加入8字节和12字节的类型。
            if (_strideAlignSize > 0)
            {
                stride = VertexDesc.GetAlignedSize(stride, _strideAlignSize);
            }

            // Total vertex bytes; a 32-byte stride and 100 vertices request 3200.
            int vBytesNum = stride * vertsNum;

            // Allocate only when no stream is bound or the bound segment is no longer valid.
            if ((mbd.vertStreamCount == 0)
                || !mbd.vertStreams[0].IsValid())
            {
                vrequest[0].meshID = meshID;
                vrequest[0].size = vBytesNum;
                vrequest[0].stride = stride;
                if (!_devMgr.VertexBufferManager.AllocStaticSegments(
                    vrequest, ref vresult))
                {
                    throw new Exception("failed to allocate vertex segment");
                }

                // Vertex data is written only when the manager marks the segment dirty; otherwise
                // the segment's existing contents are used as they are.
                if (vresult[0].dirty)
                {
                    VertexStreamWriter vw =
                        new VertexStreamWriter(
                            vresult[0].segment.Lock());

                    // Channels are written one at a time into their slot of every vertex. The
                    // writer seeks to the channel's offset in the first vertex, copies the
                    // channel's bytes, then skips the rest of the stride to land on the same slot
                    // of the next vertex.
                    int offset = 0;
                    for (int k = 0; k < mesh.Channels.Length; k++)
                    {
                        vw.Seek(offset);

                        for (int i = 0; i < vertsNum; i++)
                        {
                            vw.Write(
                                mesh.Channels[k].data,
                                i * mesh.Channels[k].stride,
                                mesh.Channels[k].stride);
                            vw.Skip(stride - mesh.Channels[k].stride);
                        }

                        offset += mesh.Channels[k].stride;
                    }

                    // Only linkNum - 1 weights are stored; the last link's weight is not written,
                    // and a single-link mesh stores no weights.
                    int blendWeightNum = 0;
                    if (linkNum > 1)
                    {
                        vw.Seek(offset);
                        blendWeightNum = (linkNum - 1) * sizeof(float);
                        offset += blendWeightNum;

                        for (int i = 0; i < vertsNum; i++)
                        {
                            for (int b = 0; b < linkNum - 1; b++)
                            {
                                vw.Write(mesh.SkinLinks[mesh.GetSkinLinkIndex(i, b)].weight);
                            }
                            vw.Skip(stride - blendWeightNum);
                        }
                    }

                    vw.Seek(offset);
                    offset += 4;
                    // Four index bytes per vertex. With fewer than four links the unused bytes
                    // stay zero, since the array is new for this call and only its first linkNum
                    // entries are ever set.
                    byte[] blendIndices = new byte[4];

                    for (int i = 0; i < vertsNum; i++)
                    {
                        for (int b = 0; b < linkNum; b++)
                        {
                            // Each link's bone index is mapped through the binding's table and
                            // stored as a byte.
                            blendIndices[b] =
                                (byte)bindingInfo.bindingData[mesh.SkinLinks[mesh.GetSkinLinkIndex(i, b)].index];
                        }
                        vw.Write(blendIndices, 0, 4);
                        vw.Skip(stride - 4);
                    }

                    // Unlocked after all three sections, so the segment is locked once for the
                    // whole fill.
                    vresult[0].segment.Unlock();
                }

                mbd.SetStream(0, vresult[0].segment);
            }

            // A mesh with no indices ends up with a null index segment.
            if (indicesNum > 0)
            {
                if (mbd.indices == null || !mbd.indices.IsValid())
                {
                    // Index contents depend only on the mesh, so the request uses the mesh's ID;
                    // the size is two bytes per 16-bit index.
                    irequest[0].meshID = mesh.GetUniqueID();
                    irequest[0].size = mesh.Indices.Length * sizeof(ushort);
                    if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    {
                        throw new Exception("failed to allocate index segment");
                    }

                    // As with the vertex data, indices are copied only into a segment the manager
                    // marks dirty.
                    if (iresult[0].dirty)
                    {
                        iresult[0].segment.SetData(
                            0,
                            mesh.Indices,
                            0,
                            mesh.Indices.Length);
                    }

                    mbd.indices = iresult[0].segment;
                }
            }
            else
            {
                mbd.indices = null;
            }
        }
    }
}
