/*
 * Serializes an in-memory A3DFile into the binary .a3d layout, so tests can build model files in
 * code. Write emits the magic and the version, then four count-prefixed sections in a fixed order:
 * nodes, meshes, material names and animations. Every array is preceded by its int32 length except
 * the raw channel bytes. NewFile, AddNode, Mesh, Channel and Anim build the object first, and
 * Append grows its arrays one item at a time. The vector, matrix, string and color writers share
 * the caller's BinaryWriter, which writes numbers little-endian.
 */
using System;
using System.IO;
using System.Text;
using Engine.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Tests
{
    /// <summary>
    /// Test-side writer of the .a3d layout described in src/Base/A3DFile.cs: fill an A3DFile
    /// (helpers below make nodes, meshes, channels and animations) and write it. The string,
    /// matrix, vector and color writers also serve scene-file writers.
    /// </summary>
    public static class A3DWriter
    {
        public static byte[] ToBytes(A3DFile file)
        {
            // ToArray returns every byte written, whatever the stream's position, so no rewind is
            // needed after Write.
            MemoryStream stream = new MemoryStream();
            Write(stream, file);
            return stream.ToArray();
        }

        public static void Write(Stream stream, A3DFile file)
        {
            // leaveOpen is true so the caller's stream stays usable. The writer is never disposed,
            // which is why Write ends with Flush.
            BinaryWriter w = new BinaryWriter(stream, Encoding.UTF8, true);
            // Magic and Version come from A3DFile itself, so a reader built on the same constants
            // sees a matching header.
            w.Write(A3DFile.Magic);
            w.Write(A3DFile.Version);

            // Only nodeDatas supplies the count. nodeNames is read at the same index, so it must
            // be at least as long or the loop throws IndexOutOfRangeException.
            w.Write(file.nodeDatas.Length);
            for (int i = 0; i < file.nodeDatas.Length; i++)
            {
                A3DFile.NodeData n = file.nodeDatas[i];
                // The name comes before the node's fields and uses WriteString's int32 byte count,
                // not BinaryWriter's own 7-bit length prefix.
                WriteString(w, file.nodeNames[i]);
                w.Write(n.ID);
                w.Write(n.parentIndex);
                w.Write(n.animIndex);
                w.Write(n.firstMesh);
                w.Write(n.meshNum);
                WriteVector3(w, n.position);
                WriteQuaternion(w, n.rotation);
                WriteVector3(w, n.scale);
            }

            w.Write(file.meshDatas.Length);
            foreach (A3DFile.MeshData m in file.meshDatas)
            {
                w.Write(m.mtlIndex);
                // Enums go out as int32 values.
                w.Write((int)m.primitiveType);
                w.Write(m.vertsNum);
                w.Write(m.channels.Length);
                foreach (A3DFile.ChannelData c in m.channels)
                {
                    w.Write((int)c.semantic);
                    w.Write((int)c.dataType);
                    // No length comes before the channel bytes, so their size has to follow from
                    // vertsNum and dataType. For example, three FLOAT3 vertices take 36 bytes.
                    w.Write(c.data);
                }
                w.Write(m.indices.Length);
                foreach (ushort index in m.indices)
                {
                    // Each index is a 2-byte ushort, so a mesh can address at most 65536 vertices.
                    w.Write(index);
                }
                w.Write(m.skinBones.Length);
                foreach (SkinBone b in m.skinBones)
                {
                    w.Write(b.boneID);
                    // Each skin bone is its ID followed by 64 bytes of inverse initial matrix.
                    WriteMatrix(w, b.initInvTM);
                }
                // linkNum is written before the link count and is not checked against it.
                w.Write(m.linkNum);
                w.Write(m.skinLinks.Length);
                foreach (SkinLink l in m.skinLinks)
                {
                    w.Write(l.index);
                    w.Write(l.weight);
                }
                w.Write(m.skinVertsLinkNums.Length);
                foreach (int n in m.skinVertsLinkNums)
                {
                    w.Write(n);
                }
            }

            w.Write(file.mtls.Length);
            // Materials are stored only as names, and meshes refer to them by mtlIndex.
            foreach (string mtl in file.mtls)
            {
                WriteString(w, mtl);
            }

            w.Write(file.animDatas.Length);
            foreach (A3DFile.PRSAnimData a in file.animDatas)
            {
                // Samples, tick step and start tick lead. The three key arrays follow, each with
                // its own count, and the times come last.
                w.Write(a.samples);
                w.Write(a.uniformTicksPerSample);
                w.Write(a.startTick);
                w.Write(a.posKeys.Length);
                foreach (Vector3 v in a.posKeys)
                {
                    WriteVector3(w, v);
                }
                w.Write(a.rotKeys.Length);
                foreach (Quaternion q in a.rotKeys)
                {
                    WriteQuaternion(w, q);
                }
                w.Write(a.scaleKeys.Length);
                foreach (Vector3 v in a.scaleKeys)
                {
                    WriteVector3(w, v);
                }
                w.Write(a.times.Length);
                foreach (int t in a.times)
                {
                    w.Write(t);
                }
            }
            w.Flush();
        }

        /// <summary>An empty file, ready for nodes, meshes, materials and animations.</summary>
        public static A3DFile NewFile()
        {
            // The arrays are empty rather than null because Write reads the Length of each one.
            A3DFile file = new A3DFile();
            file.nodeDatas = new A3DFile.NodeData[0];
            file.nodeNames = new string[0];
            file.meshDatas = new A3DFile.MeshData[0];
            file.mtls = new string[0];
            file.animDatas = new A3DFile.PRSAnimData[0];
            return file;
        }

        /// <summary>Appends a node whose ID is the hash of its name (as bone IDs are); returns its index.</summary>
        public static int AddNode(A3DFile file, string name, int parentIndex, int animIndex, int firstMesh, int meshNum,
            Vector3 position, Quaternion rotation, Vector3 scale)
        {
            A3DFile.NodeData node = new A3DFile.NodeData();
            // Two nodes with the same name get the same ID.
            node.ID = Utility.GetStringHash(name);
            node.parentIndex = parentIndex;
            node.animIndex = animIndex;
            node.firstMesh = firstMesh;
            node.meshNum = meshNum;
            node.position = position;
            node.rotation = rotation;
            node.scale = scale;
            // Datas and names are appended together to keep the two arrays index-aligned, which
            // Write relies on.
            file.nodeDatas = Append(file.nodeDatas, node);
            file.nodeNames = Append(file.nodeNames, name);
            // The returned index is the value a child node passes as parentIndex.
            return file.nodeDatas.Length - 1;
        }

        /// <summary>A mesh with no skin; set skinBones, linkNum, skinLinks, skinVertsLinkNums to skin it.</summary>
        public static A3DFile.MeshData Mesh(int mtlIndex, int vertsNum, ushort[] indices, params A3DFile.ChannelData[] channels)
        {
            A3DFile.MeshData mesh = new A3DFile.MeshData();
            mesh.mtlIndex = mtlIndex;
            // Every mesh made here is a triangle list. The field can be overwritten afterwards.
            mesh.primitiveType = PrimitiveType.TriangleList;
            mesh.vertsNum = vertsNum;
            mesh.channels = channels;
            mesh.indices = indices;
            // Empty skin arrays still write their zero counts, so an unskinned mesh keeps the full
            // layout.
            mesh.skinBones = new SkinBone[0];
            mesh.skinLinks = new SkinLink[0];
            mesh.skinVertsLinkNums = new int[0];
            return mesh;
        }

        /// <summary>A FLOAT/FLOAT2/FLOAT3/FLOAT4 channel from its floats, vertex after vertex.</summary>
        public static A3DFile.ChannelData Channel(VertexDataSemantic semantic, VertexDataType dataType, params float[] values)
        {
            A3DFile.ChannelData channel = new A3DFile.ChannelData();
            channel.semantic = semantic;
            channel.dataType = dataType;
            // Four bytes per float: three FLOAT2 texture coordinates are 6 floats, 24 bytes. The
            // count is not checked against dataType or vertsNum.
            channel.data = new byte[values.Length * 4];
            // BlockCopy copies the floats' raw bytes in the machine's byte order.
            Buffer.BlockCopy(values, 0, channel.data, 0, channel.data.Length);
            return channel;
        }

        /// <summary>An animation with explicit key times (uniformTicksPerSample 0).</summary>
        public static A3DFile.PRSAnimData Anim(int samples, int startTick, int[] times, Vector3[] posKeys, Quaternion[] rotKeys, Vector3[] scaleKeys)
        {
            A3DFile.PRSAnimData anim = new A3DFile.PRSAnimData();
            anim.samples = samples;
            anim.uniformTicksPerSample = 0;
            anim.startTick = startTick;
            // The times and key arrays are kept as given. Their lengths are not checked against
            // samples or against each other.
            anim.times = times;
            anim.posKeys = posKeys;
            anim.rotKeys = rotKeys;
            anim.scaleKeys = scaleKeys;
            return anim;
        }

        public static T[] Append<T>(T[] array, T item)
        {
            // Each call copies the whole array, so building n items costs O(n²) element copies.
            // The input array itself is left unchanged.
            T[] result = new T[array.Length + 1];
            array.CopyTo(result, 0);
            result[array.Length] = item;
            return result;
        }

        public static void WriteString(BinaryWriter w, string s)
        {
            // The prefix is the UTF-8 byte count, not the character count: "é" counts as 2.
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        public static void WriteMatrix(BinaryWriter w, Matrix m)
        {
            // Written row by row from M11 to M44: 16 floats, 64 bytes.
            float[] f = { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 };
            foreach (float v in f)
            {
                w.Write(v);
            }
        }

        public static void WriteVector3(BinaryWriter w, Vector3 v)
        {
            // 12 bytes in X, Y, Z order.
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        public static void WriteVector4(BinaryWriter w, Vector4 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
            w.Write(v.W);
        }

        public static void WriteQuaternion(BinaryWriter w, Quaternion q)
        {
            // X, Y, Z, then W, the same order WriteVector4 uses.
            w.Write(q.X);
            w.Write(q.Y);
            w.Write(q.Z);
            w.Write(q.W);
        }

        /// <summary>4 bytes R, G, B, A.</summary>
        public static void WriteColor(BinaryWriter w, byte r, byte g, byte b, byte a)
        {
            w.Write(r);
            w.Write(g);
            w.Write(b);
            w.Write(a);
        }
    }
}
