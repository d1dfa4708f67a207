/*
 * Fills a mesh binding record with the draw counts, a vertex declaration, and vertex and index
 * buffer segments for a static mesh. Upload works out the vertex stride from the mesh's vertex
 * descriptions and caches the element array for each description set. It then asks the device
 * manager's buffer managers for segments keyed by the mesh's unique ID, copying data only when the
 * returned segment is marked dirty. Vertex data is interleaved from the mesh's separate channels
 * into the segment at the computed stride. A declaration or still-valid segment already in the
 * record is reused rather than allocated again.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework.Graphics;


using Engine.Base;

namespace Engine.Device
{
    /// <summary>
    /// Upload static mesh data into device
    /// </summary>
    public class StaticMeshUploader
    {
        private DeviceManager _devMgr;

        /// <summary>
        /// Stride for Vertex Buffers, if strideAlignSize == 0, no
        /// alignment, other wise, vertex stride is aligned by this value.
        /// 0 or 16 are common values
        /// </summary>
        private int _strideAlignSize;

        /// <summary>
        /// These single-element request and result arrays are shared by every Upload call, and each
        /// call overwrites element 0.
        /// </summary>
        private VertexBufferManager.StaticRequest[] vrequest = new VertexBufferManager.StaticRequest[1];
        private VertexBufferManager.StaticAllocResult[] vresult = new VertexBufferManager.StaticAllocResult[1];
        private IndexBufferManager.StaticRequest[] irequest = new IndexBufferManager.StaticRequest[1];
        private IndexBufferManager.StaticAllocResult[] iresult = new IndexBufferManager.StaticAllocResult[1];

        /// <summary>
        /// Keyed by the unique ID of a vertex description set, so meshes that share a description
        /// set also share one element array.
        /// </summary>
        private FastIntMap<VertexElementArray> _elementsMap = new FastIntMap<VertexElementArray>();

        public StaticMeshUploader(DeviceManager devMgr, int strideAlignSize)
        {
            _devMgr = devMgr;
            _strideAlignSize = strideAlignSize;
        }

        public void Upload(DeviceManager.MeshBindingData mbd, IMesh mesh)
        {
            Upload(mbd, mesh, true);
        }

        /// <summary>
        /// With clear false, the declaration and any still-valid segments already in mbd are kept.
        /// The vertex count, primitive count and primitive type are always overwritten. The
        /// two-argument overload passes true.
        /// </summary>
        public void Upload(DeviceManager.MeshBindingData mbd, IMesh mesh, bool clear)
        {
            if (clear)
            {
                mbd.Clear();
            }

            mbd.vertsNum = mesh.VertsNum;
            mbd.primitiveNum = mesh.PrimitiveNum;
            mbd.primitiveType = mesh.PrimitiveType;

            int strideSize;
            if (null == mbd.decl)
            {
                int key = mesh.VertexDescs.GetUniqueID();
                VertexElementArray eleArray = null;

                // The map stores only the element array, so on a hit the stride has to be summed
                // again from the per-element data sizes.
                if (_elementsMap.Find(key, ref eleArray))
                {
                    strideSize = 0;
                    for (int i = 0; i < mesh.VertexDescs.vertDescs.Length; i++)
                    {
                        strideSize += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                    }
                }
                else
                {
                    // Elements are packed back to back in stream 0, each offset being the running
                    // total of the earlier data sizes. For example, sizes 12, 12 and 8 give
                    // offsets 0, 12 and 24 and a stride of 32.
                    eleArray = new VertexElementArray();
                    eleArray.data = new VertexElement[mesh.VertexDescs.vertDescs.Length];
                    int offset = 0;
                    for (int i = 0; i < eleArray.data.Length; ++i)
                    {
                        VertexElementFormat format;
                        VertexElementUsage usage;
                        byte usageIndex;
                        mesh.VertexDescs.vertDescs[i].GetFormat(out format, out usage, out usageIndex);

                        eleArray.data[i] = new VertexElement(0, (short)offset, format, VertexElementMethod.Default, usage, usageIndex);
                        offset += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                    }
                    strideSize = offset;

                    _elementsMap.Add(key, eleArray);
                }

               mbd.decl = _devMgr.GetVertexDeclaration(eleArray);
            }
            else
            {
                // The declaration already exists, so only the stride is needed, summed the same
                // way as when building the elements.
                strideSize = 0;
                for (int i = 0; i < mesh.VertexDescs.vertDescs.Length; i++)
                {
                    strideSize += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                }
            }

            // When alignment is on, the aligned stride replaces the packed one for both the
            // segment size and the per-vertex step. Any bytes past the channel data are skipped by
            // the writer, not written.
            if (_strideAlignSize > 0)
            {
                strideSize = VertexDesc.GetAlignedSize(strideSize, _strideAlignSize);
            }

            if ( mesh.Indices.Length > 0)
            {
                if (null == mbd.indices || !mbd.indices.IsValid())
                {
                    // alloc index segment
                    irequest[0].meshID = mesh.GetUniqueID();
                    // The requested index segment size is twice the index count.
                    irequest[0].size = mesh.Indices.Length + mesh.Indices.Length;
                    if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    {
                        throw new Exception("failed to allocate index segment");
                    }

                    // When dirty is false, the allocator has returned a segment already holding
                    // this mesh ID's data, so the indices are not copied again.
                    if ( iresult[0].dirty )
                    {
                        iresult[0].segment.SetData(0, mesh.Indices, 0, mesh.Indices.Length);
                    }

                    mbd.indices = iresult[0].segment;
                }
            }
            else
            {
                mbd.indices = null;
            }

            // A vertex segment is requested only when the record has no stream or stream 0 is no
            // longer valid. Only stream 0 is filled.
            if (0 == mbd.vertStreamCount || !mbd.vertStreams[0].IsValid())
            {
                // alloc vertex segment
                vrequest[0].meshID = mesh.GetUniqueID();
                vrequest[0].size = strideSize * mesh.VertsNum;
                vrequest[0].stride = strideSize;
                if (!_devMgr.VertexBufferManager.AllocStaticSegments(vrequest, ref vresult))
                {
                    throw new Exception("failed to allocate vertex segment");
                }

                if (vresult[0].dirty)
                {
                    // modify vertex data with new strideSize
                    VertexStreamWriter writer = new VertexStreamWriter(vresult[0].segment.Lock());
                    int writerPtr = 0;
                    // Channels are copied one at a time. Channel src starts at the sum of the
                    // earlier channels' strides, and after each vertex the writer skips strideSize
                    // minus that channel's stride. For example, with strides 12 and 8 and
                    // strideSize 20, channel 0 fills bytes 0..11, 20..31 and so on, then channel 1
                    // seeks to 12 and fills 12..19, 32..39 and so on.
                    for (int src = 0; src < mesh.Channels.Length; src++)
                    {
                        writer.Seek(writerPtr);
                        for (int n = 0; n < mesh.VertsNum; n++)
                        {
                            writer.Write(mesh.Channels[src].data, n * mesh.Channels[src].stride, mesh.Channels[src].stride);
                            writer.Skip(strideSize - mesh.Channels[src].stride);
                        }
                        writerPtr += mesh.Channels[src].stride;
                    }
                    vresult[0].segment.Unlock();
                }

                mbd.SetStream(0, vresult[0].segment);
            }
        }
    }
}
