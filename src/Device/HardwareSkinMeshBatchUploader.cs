/*
 * Builds GPU vertex and index data for drawing several copies of one skinned mesh as a single
 * batch. Upload fills a DeviceManager.MeshBindingData in three steps. It resolves a vertex
 * declaration from a per-format cache and computes an interleaved per-vertex stride. It then
 * allocates one static vertex segment holding batchCount back-to-back copies of the mesh vertices,
 * each copy with its own bone palette offset and a float batch index. Last comes an index segment
 * whose indices are offset per copy. Segments are requested by batchGroupID and are written only
 * when the buffer manager reports them dirty.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;

namespace Engine.Device
{
    public class HardwareSkinMeshBatchUploader
    {
        private DeviceManager _devMgr;
        /// <summary>
        /// Alignment for the computed vertex stride; zero or a negative value leaves the stride as
        /// summed.
        /// </summary>
        private int _strideAlignSize;
        /// <summary>
        /// Caches the element array built for each skin vertex format, keyed by that format's
        /// unique ID, so meshes sharing a format build it only once.
        /// </summary>
        private FastIntMap<VertexElementArray> _elementsMap = new FastIntMap<VertexElementArray>();
        /// <summary>
        /// One-element request and result arrays for the buffer managers, allocated once and reused
        /// by every Upload call.
        /// </summary>
        private VertexBufferManager.StaticRequest[] vrequest = new VertexBufferManager.StaticRequest[1];
        private VertexBufferManager.StaticAllocResult[] vresult = new VertexBufferManager.StaticAllocResult[1];
        private IndexBufferManager.StaticRequest[] irequest = new IndexBufferManager.StaticRequest[1];
        private IndexBufferManager.StaticAllocResult[] iresult = new IndexBufferManager.StaticAllocResult[1];

        public HardwareSkinMeshBatchUploader(DeviceManager devMgr, int strideAlignSize)
        {
            _devMgr = devMgr;
            _strideAlignSize = strideAlignSize;
        }

        /// <summary>
        /// Overload that passes clear as true, so any declaration, stream or indices already on mbd
        /// are dropped before the rebuild.
        /// </summary>
        public void Upload(DeviceManager.MeshBindingData mbd, ISkinMesh mesh, BindingInfo bindingInfo, int batchCount, int boneCount, int batchGroupID)
        {
            Upload(mbd, mesh, bindingInfo, batchCount, boneCount, batchGroupID, true);
        }

        /// <summary>
        /// When clear is false, whatever mbd already holds is kept: the declaration is built only
        /// if it is null, and segments are requested only if they are missing or invalid.
        /// </summary>
        public void Upload(DeviceManager.MeshBindingData mbd, ISkinMesh mesh, BindingInfo bindingInfo, int batchCount, int boneCount, int batchGroupID, bool clear)
        {
            if (clear)
            {
                mbd.Clear();
            }
            
            int bindingInfoID = bindingInfo.GetUniqueID();

            mbd.primitiveType = mesh.PrimitiveType;
            int indexArrayLen = mesh.Indices.Length;
            int vertsNum = mesh.VertsNum;
            mbd.primitiveNum = mesh.PrimitiveNum;
            mbd.vertsNum = vertsNum;            

            // LinkNum is the number of bone influences per vertex. The asserted range of 1 to 4
            // matches the four bytes reserved per vertex for packed blend indices.
            int numInfluMatrixIndexValuesPerVert = mesh.LinkNum;
            Debug.Assert(numInfluMatrixIndexValuesPerVert > 0 && numInfluMatrixIndexValuesPerVert < 5);

            if (mbd.decl == null)
            {
                int meshVetrDescID = mesh.SkinVertexDescs.GetUniqueID();
                VertexElementArray elements = null;
                // On a cache miss, one element is built for each skin vertex desc, placed back to
                // back using each data type's byte size. One more Single element at
                // TextureCoordinate usage index 7 then carries the batch index.
                if (!_elementsMap.Find(meshVetrDescID, ref elements))
                {
                    elements = new VertexElementArray();
                    elements.data = new VertexElement[mesh.SkinVertexDescs.vertDescs.Length + 1];
                    int byteOffset = 0;
                    for (int i = 0; i < mesh.SkinVertexDescs.vertDescs.Length; i++)
                    {
                        VertexElementFormat format;
                        VertexElementUsage usage;
                        byte usageIndex;
                        mesh.SkinVertexDescs.vertDescs[i].GetFormat(out format, out usage, out usageIndex);
                        elements.data[i] = new VertexElement(0, (short)byteOffset, format, VertexElementMethod.Default, usage, usageIndex);
                        byteOffset += VertexDesc.VertexDataSize[(int)mesh.SkinVertexDescs.vertDescs[i].dataType];
                    }

                    //add matrixIndex in vert desc, similar to Engine.Render.Decl
                    elements.data[mesh.SkinVertexDescs.vertDescs.Length] = new VertexElement(0, (short)byteOffset, VertexElementFormat.Single, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 7);

                    _elementsMap.Add(meshVetrDescID, elements);
                }

                mbd.decl = _devMgr.GetVertexDeclaration(elements);
            }
            
            // The stride is the sum of the channel strides, plus (LinkNum − 1) four-byte weights,
            // four bytes of blend indices and a four-byte float batch index, which comes to
            // LinkNum × 4 + 4. Example: channels of 12, 12 and 8 bytes with LinkNum 4 give 32 + 16
            // + 4 = 52 bytes before alignment.
            int strideBytes = 0;
            for (int i = 0; i < mesh.Channels.Length; i++)
            {
                strideBytes += mesh.Channels[i].stride;
            }
            strideBytes += numInfluMatrixIndexValuesPerVert * 4;
            strideBytes += 4;
            if (_strideAlignSize > 0)
            {
                strideBytes = VertexDesc.GetAlignedSize(strideBytes, _strideAlignSize);
            }
            
            // Each copy takes stride × vertsNum bytes, and the copies are stored one after
            // another. For example, a 52-byte stride, 100 vertices and 8 copies need 5200 × 8 =
            // 41600 bytes.
            int batchGroupBytes = strideBytes * vertsNum;
            int batchAllBytes = batchGroupBytes * batchCount;
            // A vertex segment is requested only when stream 0 is absent or no longer valid. A
            // failed allocation throws.
            if (mbd.vertStreamCount == 0 || !mbd.vertStreams[0].IsValid())
            {
                vrequest[0].meshID = batchGroupID;
                vrequest[0].size = batchAllBytes;
                vrequest[0].stride = strideBytes;
                if (!_devMgr.VertexBufferManager.AllocStaticSegments(vrequest, ref vresult))
                {
                    throw new System.Exception("failed to allocate vertex segment");
                }

                // The contents are written only when the manager reports the segment dirty;
                // otherwise the data already in the segment is used as it is.
                if (vresult[0].dirty)
                {
                    VertexStreamWriter writer = new VertexStreamWriter(vresult[0].segment.Lock());
                    for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                    {
                        // boneOffset moves this copy's blend indices into its own block of
                        // boneCount bones; for example, copy 2 with 30 bones starts at palette
                        // entry 60.
                        int groupByteOffset = batchIndex * batchGroupBytes;
                        int boneOffset = batchIndex * boneCount;
                        int currentOffset = 0;
                        // Each channel is written as a column: seek to its offset within the first
                        // vertex, write one vertex's bytes, then skip the rest of the stride to
                        // land at the same offset in the next vertex.
                        for (int c = 0; c < mesh.Channels.Length; c++)
                        {
                            writer.Seek(groupByteOffset + currentOffset);
                            int chnSize = mesh.Channels[c].stride;
                            for (int v = 0; v < vertsNum; v++)
                            {
                                writer.Write(mesh.Channels[c].data, v * chnSize, chnSize);
                                writer.Skip(strideBytes - chnSize);
                            }
                            currentOffset += chnSize;
                        }
                        // With a single influence, no weight is stored. Otherwise only the first
                        // LinkNum − 1 link weights are written for each vertex.
                        if (numInfluMatrixIndexValuesPerVert > 1)
                        {
                            writer.Seek(groupByteOffset + currentOffset);
                            int blendWeightLen = (numInfluMatrixIndexValuesPerVert - 1) * 4;
                            currentOffset += blendWeightLen;
                            for (int v = 0; v < vertsNum; v++)
                            {
                                for (int influ = 0; influ < numInfluMatrixIndexValuesPerVert - 1; influ++)
                                {
                                    writer.Write(mesh.SkinLinks[mesh.GetSkinLinkIndex(v, influ)].weight);
                                }
                                writer.Skip(strideBytes - blendWeightLen);
                            }
                        }

                        writer.Seek(groupByteOffset + currentOffset);
                        //write blend indices
                        currentOffset += 4;
                        // A fresh array for each copy, so with fewer than four influences the
                        // unused trailing bytes stay zero.
                        byte[] bytes = new byte[4];
                        for (int v = 0; v < vertsNum; v++)
                        {
                            for (int influ = 0; influ < numInfluMatrixIndexValuesPerVert; influ++)
                            {
                                int linkIndex = mesh.GetSkinLinkIndex(v, influ);
                                // The link's bone index is mapped through bindingInfo.bindingData
                                // and shifted by boneOffset. The byte cast keeps only the low
                                // eight bits, so boneOffset plus the mapped index must stay below
                                // 256 for every copy.
                                bytes[influ] = (byte)(boneOffset + bindingInfo.bindingData[mesh.SkinLinks[linkIndex].index]);
                            }
                            
                            writer.Write(bytes, 0, 4);
                            // After the four index bytes comes the copy number as a float,
                            // matching the extra declaration element. Skipping stride − 8 then
                            // reaches the next vertex.
                            writer.Write((float)batchIndex);
                            writer.Skip(strideBytes - 8);
                        }
                    }
                    
                    vresult[0].segment.Unlock();
                }

                mbd.SetStream(0, vresult[0].segment);
            }

            // The index segment is sized in bytes for batchCount copies of the mesh indices. An
            // empty index array leaves mbd with no indices.
            if (mesh.Indices.Length > 0)
            {
                if (mbd.indices == null || !mbd.indices.IsValid())
                {
                    irequest[0].meshID = batchGroupID;
                    irequest[0].size = mesh.Indices.Length * batchCount * sizeof(ushort);
                    if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    {
                        throw new System.Exception("failed to allocate index segment");
                    }

                    if (iresult[0].dirty)
                    {
                        ushort[] indeces = iresult[0].segment.Lock();
                        // Each copy's indices are offset by the vertices of the copies before it:
                        // indices 0,1,2 with 3 vertices and 2 copies become 0,1,2,3,4,5. baseVert
                        // is a ushort, so batchCount × VertsNum must fit in 16 bits.
                        ushort baseVert = 0;
                        int baseIndex = 0;
                        for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                        {
                            for (int i = 0; i < mesh.Indices.Length; i++)
                            {
                                indeces[baseIndex + i] = (ushort)(baseVert + mesh.Indices[i]);
                            }
                            baseVert += (ushort)(mesh.VertsNum);
                            baseIndex += mesh.Indices.Length;
                        }
                        iresult[0].segment.Unlock();
                    }

                    mbd.indices = iresult[0].segment;
                }
            }
            else
            {
                mbd.indices = null;
            }

            if (indexArrayLen > 0)
            {
                if (mbd.indices == null || !mbd.indices.IsValid())
                {
                    irequest[0].meshID = mesh.GetUniqueID();
                    irequest[0].size = mesh.Indices.Length * batchCount;
                    if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    {
                        throw new System.Exception("failed to allocate index segment");
                    }

                    if (iresult[0].dirty)
                    {
                        iresult[0].segment.SetData(0, mesh.Indices, 0, mesh.Indices.Length);
                    }

                    mbd.indices = iresult[0].segment;
                }

                return;
            }

            mbd.indices = null;
        }
    }
}
