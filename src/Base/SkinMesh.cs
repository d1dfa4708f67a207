/*
 * Adds skinning data to SimpleMesh: bones with inverse bind matrices, per-vertex bone links with
 * weights, and a software calculator that blends vertex positions and normals. With 1 to 4 links
 * per vertex the constructor also builds an extended vertex format carrying blend weights and
 * indices. Other link counts keep the base format and allocate per-vertex SkinVert records.
 * BindToSkeleton maps each skin bone to a skeleton bone index and back again. The calculator's
 * ApplyInvMatrix uses the reverse map to build final bone matrices, and its Transform methods use
 * the forward map to skin each vertex.
 */
namespace Engine.Base {
    using System.Diagnostics;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    public class SkinMesh : SimpleMesh, ISkinMesh {
        /// <summary>
        /// linkNum is the fixed number of links per vertex. At 0 or below, each vertex carries its
        /// own count in its SkinVert record. The input format must not already contain blend
        /// weights or blend indices.
        /// </summary>
        public SkinMesh(Microsoft.Xna.Framework.Graphics.PrimitiveType primitiveType, VertexFormat vertexDescs, int vertsNum, int indicesNum, int skinBoneNum, int linkNum) { //link넘이 0이면 softskin
            _linkNum = linkNum;

            foreach (VertexDesc desc in vertexDescs.vertDescs) {
                Debug.Assert(desc.semantic != VertexDataSemantic.BLENDWEIGHTS); //there is blendweight can't be softskin 
                Debug.Assert(desc.semantic != VertexDataSemantic.BLENDINDICES); //there is blendindices can't be softskin 
            }

            // With a fixed link count the links form a flat array of linkNum entries per vertex.
            // With a variable count (0 or less) the loader supplies the array through SkinLinks.
            if (linkNum > 0) {
                _links = new SkinLink[linkNum * vertsNum];
            }

            _skinBones = new SkinBone[skinBoneNum];
            // Init must run before the format branch below, because the software path reads the
            // base VertexDescs property that Init sets.
            Init(primitiveType, vertexDescs, vertsNum, indicesNum);

            //if linknum <= 0, the link count per vertex is variable
            if (linkNum > 0 && linkNum < 5) //use GPU for skinning
            {
                VertexDesc[] vertDescs;
                if (linkNum > 1) {
                    vertDescs = new VertexDesc[vertexDescs.vertDescs.Length + 2];
                    // The weight data type is the enum value linkNum - 2, so 2, 3 and 4 links map
                    // to consecutive VertexDataType values starting at 0. With one link no weight
                    // element is added, only the indices.
                    vertDescs[vertexDescs.vertDescs.Length].dataType = (VertexDataType)(linkNum - 2);
                    vertDescs[vertexDescs.vertDescs.Length].semantic = VertexDataSemantic.BLENDWEIGHTS;
                    vertDescs[vertexDescs.vertDescs.Length + 1].dataType = VertexDataType.UBYTE4;
                    vertDescs[vertexDescs.vertDescs.Length + 1].semantic = VertexDataSemantic.BLENDINDICES;
                } else {
                    vertDescs = new VertexDesc[vertexDescs.vertDescs.Length + 1];
                    vertDescs[vertexDescs.vertDescs.Length].dataType = VertexDataType.UBYTE4;
                    vertDescs[vertexDescs.vertDescs.Length].semantic = VertexDataSemantic.BLENDINDICES;
                }

                // The original elements fill the front of the new array; the added elements were
                // already placed at its end above.
                vertexDescs.vertDescs.CopyTo(vertDescs, 0);
                _skinVertexDescs = VertexDesc.GetVertexDescs(vertDescs);
                // Meshes on this path get an empty SkinVert array, because per-vertex firstLink
                // lookups apply only to the variable-count path.
                _skinVerts = new SkinVert[0];
            } else {
                _skinVertexDescs = VertexDescs;
                _skinVerts = new SkinVert[vertsNum];

            }
            // The calculator is created on every path and keeps a back-reference to this mesh for
            // its channels, links and bones.
            _skinCalculator = new SoftwareSkinCalculator(this);


        }

        /// <summary>
        /// With a fixed count the index is flat: linkNum 3, vertex 5, link 1 gives 16. With a
        /// variable count it offsets from the vertex's SkinVert.firstLink, so SkinVerts must be
        /// filled first.
        /// </summary>
        public int GetSkinLinkIndex(int vertIndex, int linkIndex) {
            if (_linkNum > 0)  //linkNum =0 이면 link 개수가 가변적
            {
                return vertIndex * _linkNum + linkIndex;
            } else {
                return _skinVerts[vertIndex].firstLink + linkIndex;
            }
        }

        public SkinBone[] SkinBones { get { return _skinBones; } }
        public SkinLink[] SkinLinks { get { return _links; } set { _links = value; } }
        public SkinVert[] SkinVerts { get { return _skinVerts; } }
        public int LinkNum { get { return _linkNum; } }
        public VertexFormat SkinVertexDescs { get { return _skinVertexDescs; } }

        /// <summary>
        /// Returns bindingData, which maps skin bone to skeleton index, and inverseIndices, which
        /// maps skeleton index to skin bone with -1 where there is none. Throws if any skin bone ID
        /// is absent from skeletonBoneIDs. With animDepth &gt;= 0, boneRelations gives each
        /// skeleton bone's parent index (negative at the root), and bones deeper than animDepth
        /// bind to their ancestor at that depth.
        /// </summary>
        public BindingInfo BindToSkeleton(int skeletonID, int[] skeletonBoneIDs, int[] boneRelations, int animDepth, int depthBoneCount) {
            BindingInfo bindingInfo = new BindingInfo();

            bindingInfo.bindingData = new int[_skinBones.Length];
            // inverseIndices is indexed by skeleton bone index, so depthBoneCount must exceed
            // every skeleton index matched here.
            bindingInfo.inverseIndices = new int[depthBoneCount];

            for (int i = 0; i < depthBoneCount; ++i) {
                bindingInfo.inverseIndices[i] = -1;
            }

            for (int skinBoneIndex = 0; skinBoneIndex < _skinBones.Length; ++skinBoneIndex) {
                int skeletonIndex;
                for (skeletonIndex = 0; skeletonIndex < skeletonBoneIDs.Length; ++skeletonIndex) {
                    if (_skinBones[skinBoneIndex].boneID == skeletonBoneIDs[skeletonIndex]) {
                        int skeletonBoneIndex = skeletonIndex;
                        if (animDepth >= 0) {

                            Debug.Assert(boneRelations != null);
                            int boneDepth = 0;
                            int currentNode = skeletonBoneIndex;
                            // Depth is the number of parent steps to the root, so the root itself
                            // has depth 0.
                            while (boneRelations[currentNode] >= 0) {
                                currentNode = boneRelations[currentNode];
                                ++boneDepth;
                            }

                            int diff = boneDepth - animDepth;
                            // Example: animDepth 2 and a bone at depth 4 give diff 2, so two
                            // parent steps bind the skin bone to its grandparent. No inverse slot
                            // is written for it, which leaves the ancestor's slot for a skin bone
                            // that matches it directly.
                            if (diff > 0) {
                                currentNode = skeletonBoneIndex;
                                for (int i = 0; i < diff; ++i) {
                                    currentNode = boneRelations[currentNode];
                                }
                                Debug.Assert(currentNode >= 0);
                                skeletonBoneIndex = currentNode;
                            } else {
                                // If two skin bones land on the same skeleton slot, the later
                                // one's index stays.
                                bindingInfo.inverseIndices[skeletonBoneIndex] = skinBoneIndex;
                            }
                        } else {
                            bindingInfo.inverseIndices[skeletonBoneIndex] = skinBoneIndex;
                        }

                        bindingInfo.bindingData[skinBoneIndex] = skeletonBoneIndex;
                        break;
                    }
                }

                // Only a loop that ran to the end without a match leaves skeletonIndex equal to
                // the array length.
                if (skeletonIndex >= skeletonBoneIDs.Length)
                    throw new System.Exception("failed to bind skeleton!");
            }

            return bindingInfo;
        }

        public ISkinCalculator SkinCalculator { get { return _skinCalculator; } }

        private int _linkNum;
        private SkinBone[] _skinBones;
        private SkinLink[] _links;
        private SkinVert[] _skinVerts;
        private VertexFormat _skinVertexDescs;
        private SoftwareSkinCalculator _skinCalculator;
    }

    /// <summary>
    /// Skins the owner mesh's original channel data in software, following the owner's link layout
    /// and the bone matrices passed in by the caller.
    /// </summary>
    class SoftwareSkinCalculator : ISkinCalculator {
        public SoftwareSkinCalculator(SkinMesh owner) {
            _owner = owner;
        }

        /// <summary>
        /// Reads one Vector3 per vertex, packed back to back, from the source channel. It
        /// transforms each by every linked bone's matrix (TransformNormal ignores translation),
        /// sums the results by link weight and writes the sum. It then skips stride - 12 bytes to
        /// reach the next vertex's slot in the output. bindingIndices maps a link's skin bone index
        /// to a skeleton matrix, as BindingInfo.bindingData does. The blended normal is not
        /// renormalized.
        /// </summary>
        public void TransformNormals(VertexStreamWriter writer, int stride, int channelIndex, Matrix[] skeletonBones, int[] bindingIndices) {
            VertexStreamReader reader = new VertexStreamReader(_owner.Channels[channelIndex].data);

            Vector3[] temp = new Vector3[4];
            Vector3 source, dest;

            int vertsNum = _owner.VertsNum;
            SkinLink[] links = _owner.SkinLinks;
            SkinVert[] verts = _owner.SkinVerts;
            int linkNum = _owner.LinkNum;

            switch (linkNum) {
                // With one link the weight is not read; the single bone's result is written whole.
                case 1:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        dest = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i].index]]);
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 2:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        // A vertex's links sit at i*linkNum up to i*linkNum + linkNum - 1, so
                        // vertex 3 with 2 links uses links 6 and 7.
                        int i1 = i * 2 + 0;
                        int i2 = i * 2 + 1;

                        temp[0] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i2].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 3:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        int i1 = i * 3 + 0;
                        int i2 = i * 3 + 1;
                        int i3 = i * 3 + 2;

                        temp[0] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i2].index]]);
                        temp[2] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i3].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight + temp[2] * links[i3].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 4:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        int i1 = i * 4 + 0;
                        int i2 = i * 4 + 1;
                        int i3 = i * 4 + 2;
                        int i4 = i * 4 + 3;

                        temp[0] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i2].index]]);
                        temp[2] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i3].index]]);
                        temp[3] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[i4].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight + temp[2] * links[i3].weight + temp[3] * links[i4].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                default:
                    // Fixed counts above 4 loop over the same flat layout. Counts of 0 or below
                    // use each vertex's own firstLink and linkNum.
                    if (linkNum > 0) {
                        for (int i = 0; i < vertsNum; ++i) {
                            reader.Read(out source);
                            dest = Vector3.Zero;
                            for (int j = 0; j < linkNum; ++j) {
                                int index = i * linkNum + j;
                                temp[0] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[index].index]]);
                                dest += temp[0] * links[index].weight;
                            }
                            writer.Write(dest);
                            writer.Skip((stride - 12));
                        }
                    } else {
                        for (int i = 0; i < vertsNum; ++i) {
                            reader.Read(out source);
                            dest = Vector3.Zero;
                            for (int j = 0; j < verts[i].linkNum; ++j) {
                                int index = verts[i].firstLink + j;
                                temp[0] = Vector3.TransformNormal(source, skeletonBones[bindingIndices[links[index].index]]);
                                dest += temp[0] * links[index].weight;
                            }
                            writer.Write(dest);
                            writer.Skip((stride - 12));
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Uses the same layout, blending and output stepping as TransformNormals, but
        /// Vector3.Transform also applies each bone's translation.
        /// </summary>
        public void TransformCoordinates(VertexStreamWriter writer, int stride, int channelIndex, Matrix[] skeletonBones, int[] bindingIndices) {
            VertexStreamReader reader = new VertexStreamReader(_owner.Channels[channelIndex].data);

            Vector3[] temp = new Vector3[4];
            Vector3 source, dest;

            int vertsNum = _owner.VertsNum;
            SkinLink[] links = _owner.SkinLinks;
            SkinVert[] verts = _owner.SkinVerts;
            int linkNum = _owner.LinkNum;

            switch (linkNum) {
                case 1:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        // As in TransformNormals, the single link's weight is not read.
                        dest = Vector3.Transform(source, skeletonBones[bindingIndices[links[i].index]]);
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 2:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        int i1 = i * 2 + 0;
                        int i2 = i * 2 + 1;

                        temp[0] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i2].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 3:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        int i1 = i * 3 + 0;
                        int i2 = i * 3 + 1;
                        int i3 = i * 3 + 2;

                        temp[0] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i2].index]]);
                        temp[2] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i3].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight + temp[2] * links[i3].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                case 4:
                    for (int i = 0; i < vertsNum; ++i) {
                        reader.Read(out source);
                        int i1 = i * 4 + 0;
                        int i2 = i * 4 + 1;
                        int i3 = i * 4 + 2;
                        int i4 = i * 4 + 3;

                        temp[0] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i1].index]]);
                        temp[1] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i2].index]]);
                        temp[2] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i3].index]]);
                        temp[3] = Vector3.Transform(source, skeletonBones[bindingIndices[links[i4].index]]);

                        dest = temp[0] * links[i1].weight + temp[1] * links[i2].weight + temp[2] * links[i3].weight + temp[3] * links[i4].weight;
                        writer.Write(dest);
                        writer.Skip((stride - 12));
                    }
                    break;
                default:
                    if (linkNum > 0) {
                        for (int i = 0; i < vertsNum; ++i) {
                            reader.Read(out source);
                            dest = Vector3.Zero;
                            for (int j = 0; j < linkNum; ++j) {
                                int index = i * linkNum + j;
                                temp[0] = Vector3.Transform(source, skeletonBones[bindingIndices[links[index].index]]);
                                dest += temp[0] * links[index].weight;
                            }
                            writer.Write(dest);
                            writer.Skip((stride - 12));
                        }
                    } else {
                        for (int i = 0; i < vertsNum; ++i) {
                            reader.Read(out source);
                            dest = Vector3.Zero;
                            // A vertex whose SkinVert has linkNum 0 is written as the zero vector.
                            for (int j = 0; j < verts[i].linkNum; ++j) {
                                int index = verts[i].firstLink + j;
                                temp[0] = Vector3.Transform(source, skeletonBones[bindingIndices[links[index].index]]);
                                dest += temp[0] * links[index].weight;
                            }
                            writer.Write(dest);
                            writer.Skip((stride - 12));
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// For each skeleton slot i that has a skin bone, stores that bone's inverse bind matrix
        /// times srcBones[i]. With XNA's row-vector convention this applies the inverse bind first
        /// and then the bone's current transform. Slots holding -1 leave destBones unchanged, and
        /// the loop length comes from inverseBindingIndices.
        /// </summary>
        public void ApplyInvMatrix(Matrix[] destBones, Matrix[] srcBones, int boneCount, int[] inverseBindingIndices) {
            SkinBone[] skinBones = _owner.SkinBones;
            int bindingNum = inverseBindingIndices.Length;
            for (int i = 0; i < bindingNum; ++i) {
                int boneIndex = inverseBindingIndices[i];
                if (boneIndex >= 0) {
                    destBones[i] = skinBones[boneIndex].initInvTM * srcBones[i];
                }
            }
        }
        /// <summary>
        /// Stores the same product as three Vector4 columns at destOffset + i, so several meshes
        /// can share one array. For an affine matrix, the dot product of (x, y, z, 1) with columns
        /// 0, 1 and 2 gives the transformed x, y and z. The fourth column is not written.
        /// </summary>
        public void ApplyInvMatrix(Vector4[] destCol0, Vector4[] destCol1, Vector4[] destCol2, int destOffset, Matrix[] srcBones, int boneCount, int[] inverseBindingIndices) {
            SkinBone[] skinBones = _owner.SkinBones;
            int bindingNum = inverseBindingIndices.Length;
            for (int i = 0; i < bindingNum; ++i) {
                int boneIndex = inverseBindingIndices[i];
                if (boneIndex >= 0) {
                    Matrix fFinal = skinBones[boneIndex].initInvTM * srcBones[i];

                    int destIndex = destOffset + i;
                    destCol0[destIndex].X = fFinal.M11;
                    destCol0[destIndex].Y = fFinal.M21;
                    destCol0[destIndex].Z = fFinal.M31;
                    destCol0[destIndex].W = fFinal.M41;

                    destCol1[destIndex].X = fFinal.M12;
                    destCol1[destIndex].Y = fFinal.M22;
                    destCol1[destIndex].Z = fFinal.M32;
                    destCol1[destIndex].W = fFinal.M42;

                    destCol2[destIndex].X = fFinal.M13;
                    destCol2[destIndex].Y = fFinal.M23;
                    destCol2[destIndex].Z = fFinal.M33;
                    destCol2[destIndex].W = fFinal.M43;
                }
            }
        }

        /// <summary>
        /// Same as the previous overload, but writes at index i with no offset.
        /// </summary>
        public void ApplyInvMatrix(Vector4[] destCol0, Vector4[] destCol1, Vector4[] destCol2, Matrix[] srcBones, int boneCount, int[] inverseBindingIndices) {
            SkinBone[] skinBones = _owner.SkinBones;
            int bindingNum = inverseBindingIndices.Length;
            for (int i = 0; i < bindingNum; ++i) {
                int boneIndex = inverseBindingIndices[i];
                if (boneIndex >= 0) {
                    Matrix fFinal = skinBones[boneIndex].initInvTM * srcBones[i];

                    destCol0[i].X = fFinal.M11;
                    destCol0[i].Y = fFinal.M21;
                    destCol0[i].Z = fFinal.M31;
                    destCol0[i].W = fFinal.M41;

                    destCol1[i].X = fFinal.M12;
                    destCol1[i].Y = fFinal.M22;
                    destCol1[i].Z = fFinal.M32;
                    destCol1[i].W = fFinal.M42;

                    destCol2[i].X = fFinal.M13;
                    destCol2[i].Y = fFinal.M23;
                    destCol2[i].Z = fFinal.M33;
                    destCol2[i].W = fFinal.M43;
                }
            }
        }

        SkinMesh _owner;
    }
}
