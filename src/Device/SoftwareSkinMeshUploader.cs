/*
 * Skins a mesh on the CPU and uploads the result for drawing, writing everything into the binding
 * data it is given. Each call builds a fresh interleaved vertex stream in a dynamic segment,
 * transforming positions and direction channels with the bone matrices and copying all other
 * channels unchanged. Vertex declarations are built once per vertex layout and cached. Indices go
 * into a static segment keyed by mesh ID and are written only when the index manager reports the
 * segment as new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Device
{
    public class SoftwareSkinMeshUploader
    {
        private DeviceManager _devMgr;
        private int _strideAlignSize;
        /// <summary>
        /// Scratch for bones combined with their inverse bind matrices; it grows to boneCount and
        /// never shrinks.
        /// </summary>
        private Matrix[] _tempMatrixArray = new Matrix[128];

        /// <summary>
        /// Single-element request and result arrays reused on each call, so no allocation is needed
        /// for them.
        /// </summary>
        IndexBufferManager.StaticRequest[] irequest = new IndexBufferManager.StaticRequest[1];
        IndexBufferManager.StaticAllocResult[] iresult = new IndexBufferManager.StaticAllocResult[1];
        public SoftwareSkinMeshUploader(DeviceManager devMgr, int strideAlignment)
        {
            _devMgr = devMgr;
            _strideAlignSize = strideAlignment;
        }
        private Dictionary<int, VertexElementArray> _elementsMap = new Dictionary<int, VertexElementArray>();
        public void Upload(DeviceManager.MeshBindingData mbd, ISkinMesh mesh, BindingInfo bindingInfo, Matrix[] bones, int boneCount)
        {
            if (_tempMatrixArray.Length < boneCount)
            {
                _tempMatrixArray = new Matrix[boneCount];
            }
            mbd.primitiveType = mesh.PrimitiveType;
            int ibcnt = mesh.Indices.Length;
            int vtcnt = mesh.VertsNum;
            mbd.primitiveNum = mesh.PrimitiveNum;
            mbd.vertsNum = vtcnt;
            // Declarations are cached by the ID of the VertexDescs they are built from.
            if (_elementsMap.ContainsKey(mesh.VertexDescs.GetUniqueID()))
            {
                mbd.decl = _devMgr.GetVertexDeclaration(_elementsMap[mesh.VertexDescs.GetUniqueID()]);
            }
            else
            {
                VertexElementArray elements = new VertexElementArray();
                elements.data = new VertexElement[mesh.VertexDescs.vertDescs.Length];
                // Elements are packed back to back: if the first takes 12 bytes, the second starts
                // at offset 12.
                int offset = 0;
                VertexElementFormat ef;
                VertexElementUsage usage;
                byte usageIndex;
                for (int i = 0; i < elements.data.Length; ++i)
                {
                    mesh.VertexDescs.vertDescs[i].GetFormat(out ef, out usage, out usageIndex);
                    elements.data[i] = new VertexElement(0, (short)offset, ef, VertexElementMethod.Default, usage, usageIndex);
                    offset += VertexDesc.VertexDataSize[(int)mesh.VertexDescs.vertDescs[i].dataType];
                }
                mbd.decl = _devMgr.GetVertexDeclaration(elements);
                _elementsMap.Add(mesh.VertexDescs.GetUniqueID(), elements);
            }
            // Vertex size is the sum of the channel strides, so strides 12, 12 and 8 give 32
            // bytes, passed through GetAlignedSize when an alignment is set.
            int vsize = 0;
            for (int i = 0; i < mesh.Channels.Length; ++i)
                vsize += mesh.Channels[i].stride;
            if (_strideAlignSize > 0)
                vsize = VertexDesc.GetAlignedSize(vsize, _strideAlignSize);
            // For example, 32 bytes times 100 vertices asks for a 3200-byte dynamic segment.
            int totalsize = vsize * vtcnt;
            IVertexSegment vseg = _devMgr.VertexBufferManager.AllocDynamicSegment(totalsize, vsize);
            if (vseg == null)
                throw new Exception("failed to allocate vertex buffer in SoftwareSkinMeshUploader::Upload!");
            VertexStreamWriter wr = new VertexStreamWriter(vseg.Lock());
            int offset1 = 0;
            ISkinCalculator calc = mesh.SkinCalculator;
            // Must come before the channel loop, which reads the combined matrices it writes into
            // _tempMatrixArray.
            calc.ApplyInvMatrix(_tempMatrixArray, bones, boneCount, bindingInfo.inverseIndices);
            for (int k = mesh.Channels.Length, i = 0; i < k; ++i)
            {
                // Each channel starts at its byte offset inside the first vertex and then steps by
                // vsize, filling one column of the interleaved stream.
                wr.Seek(offset1);
                offset1 += mesh.Channels[i].stride;
                // Channel i and vertDescs[i] describe the same data, so the semantic picks the
                // transform used for that channel.
                switch (mesh.VertexDescs.vertDescs[i].semantic)
                {
                    case VertexDataSemantic.POSITION:
                        calc.TransformCoordinates(wr, vsize, i, _tempMatrixArray, bindingInfo.bindingData);
                        break;
                    case VertexDataSemantic.NORMAL:
                    case VertexDataSemantic.TANGENT:
                    case VertexDataSemantic.BINORMAL:
                        calc.TransformNormals(wr, vsize, i, _tempMatrixArray, bindingInfo.bindingData);
                        break;
                    default:
                        {
                            byte[] data = mesh.Channels[i].data;
                            int dataStride = mesh.Channels[i].stride;
                            for (int j = 0; j < vtcnt; ++j)
                            {
                                wr.Write(data, j * dataStride, dataStride);
                                // Jumps over the other channels' bytes to reach the same column in
                                // the next vertex.
                                wr.Skip(vsize - dataStride);
                            }
                            break;
                        }
                }
            }
            vseg.Unlock();
            mbd.SetStream(0, vseg);

            if (ibcnt > 0)
            {
                irequest[0].meshID = mesh.GetUniqueID();
                irequest[0].size = mesh.Indices.Length * sizeof(ushort);

                // Allocation may invalidate other meshes' segments; those meshes come back dirty
                // on their next upload.
                if (!_devMgr.IndexBufferManager.AllocStaticSegments(irequest, ref iresult))
                    throw new Exception("failed to allocate index segment");
                // Indices are written only into a newly allocated segment; a cached one already
                // holds them.
                if (iresult[0].dirty)
                    iresult[0].segment.SetData(0, mesh.Indices, 0, mesh.Indices.Length);
                mbd.indices = iresult[0].segment;
            }
            else
            {
                mbd.indices = null;
            }
        }
    }
}
