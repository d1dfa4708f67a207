using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Base
{
    /// <summary>
    /// The .a3d model / skeleton container. Little-endian (BinaryReader), in this order:
    /// <code>
    /// byte[4] "A3DF"                       magic (ASCII)
    /// int32   1                            version
    /// int32   nodeCount, then per node:
    ///     str name; int32 ID; int32 parentIndex (-1 = root, else index of an earlier or later node);
    ///     int32 animIndex (-1 = none, else index into the animations); int32 firstMesh; int32 meshNum;
    ///     Vector3 position; Quaternion rotation (4 floats X,Y,Z,W); Vector3 scale
    /// int32   meshCount, then per mesh:
    ///     int32 mtlIndex (-1 = none, else index into the materials); int32 primitiveType (XNA
    ///     PrimitiveType value, 4 = TriangleList); int32 vertsNum;
    ///     int32 channelCount, per channel: int32 semantic (VertexDataSemantic); int32 dataType
    ///         (VertexDataType); byte[vertsNum * VertexDesc.VertexDataSize[dataType]] data
    ///     int32 indexCount (0 = not indexed), uint16[indexCount] indices
    ///     int32 skinBoneCount, per bone: int32 boneID (GetStringHash of the bone name); Matrix initInvTM
    ///     int32 linkNum (links per vertex; negative = variable, see skinVertsLinkNums)
    ///     int32 skinLinkCount (0 = not skinned), per link: int32 index (into the skin bones); float weight
    ///     int32 skinVertCount (vertsNum when linkNum is negative, else 0), int32[skinVertCount]
    ///         number of links of each vertex, in vertex order
    /// int32   materialCount, str[materialCount] material base names
    /// int32   animCount, then per animation:
    ///     int32 samples; int32 uniformTicksPerSample (&lt;= 0: keys carry explicit times); int32 startTick;
    ///     int32 n, Vector3[n] posKeys; int32 n, Quaternion[n] rotKeys; int32 n, Vector3[n] scaleKeys;
    ///     int32 n, int32[n] times (key j of every channel is at times[j]; n = 0 when uniform)
    /// </code>
    /// str = int32 byte length + that many UTF-8 bytes. Vector3/Vector4 = 3/4 floats. Matrix = 16
    /// floats row by row (M11..M14, ..., M41..M44). Color = 4 bytes R, G, B, A. The same helpers
    /// read the scene file and the light data.
    /// </summary>
    public class A3DFile
    {
        public const int Version = 1;
        public static readonly byte[] Magic = { (byte)'A', (byte)'3', (byte)'D', (byte)'F' };

        public class NodeData
        {
            public int ID;
            public int parentIndex;
            public int animIndex;
            public int firstMesh;
            public int meshNum;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        public class PRSAnimData
        {
            public int samples;
            public int uniformTicksPerSample;
            public int startTick;
            public int[] times;
            public Vector3[] posKeys;
            public Quaternion[] rotKeys;
            public Vector3[] scaleKeys;
        }

        public class ChannelData
        {
            public VertexDataType dataType;
            public VertexDataSemantic semantic;
            public byte[] data;
        }

        public class MeshData
        {
            public int mtlIndex;
            public PrimitiveType primitiveType;
            public int vertsNum;
            public int linkNum;
            public ChannelData[] channels;
            public ushort[] indices;
            public SkinBone[] skinBones;
            public SkinLink[] skinLinks;
            /// <summary>Links of each vertex when linkNum is negative; empty otherwise.</summary>
            public int[] skinVertsLinkNums;
        }

        public NodeData[] nodeDatas;
        public string[] nodeNames;
        public PRSAnimData[] animDatas;
        public MeshData[] meshDatas;
        public string[] mtls;

        /// <summary>Reads a whole file from the stream's position; the stream is left open.</summary>
        public static A3DFile FromStream(Stream stream)
        {
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                byte[] magic = reader.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != Magic[0] || magic[1] != Magic[1] || magic[2] != Magic[2] || magic[3] != Magic[3])
                {
                    throw new InvalidDataException("not an A3D file");
                }
                int version = reader.ReadInt32();
                if (version != Version)
                {
                    throw new InvalidDataException(string.Format("unsupported A3D version {0}", version));
                }

                A3DFile file = new A3DFile();
                int count = ReadCount(reader);
                file.nodeDatas = new NodeData[count];
                file.nodeNames = new string[count];
                for (int i = 0; i < count; i++)
                {
                    file.nodeNames[i] = ReadString(reader);
                    NodeData node = new NodeData();
                    node.ID = reader.ReadInt32();
                    node.parentIndex = reader.ReadInt32();
                    node.animIndex = reader.ReadInt32();
                    node.firstMesh = reader.ReadInt32();
                    node.meshNum = reader.ReadInt32();
                    ReadVector3(out node.position, reader);
                    node.rotation = ReadQuaternion(reader);
                    ReadVector3(out node.scale, reader);
                    file.nodeDatas[i] = node;
                }

                file.meshDatas = new MeshData[ReadCount(reader)];
                for (int i = 0; i < file.meshDatas.Length; i++)
                {
                    file.meshDatas[i] = ReadMesh(reader);
                }

                file.mtls = new string[ReadCount(reader)];
                for (int i = 0; i < file.mtls.Length; i++)
                {
                    file.mtls[i] = ReadString(reader);
                }

                file.animDatas = new PRSAnimData[ReadCount(reader)];
                for (int i = 0; i < file.animDatas.Length; i++)
                {
                    PRSAnimData anim = new PRSAnimData();
                    anim.samples = reader.ReadInt32();
                    anim.uniformTicksPerSample = reader.ReadInt32();
                    anim.startTick = reader.ReadInt32();
                    anim.posKeys = new Vector3[ReadCount(reader)];
                    for (int j = 0; j < anim.posKeys.Length; j++)
                    {
                        ReadVector3(out anim.posKeys[j], reader);
                    }
                    anim.rotKeys = new Quaternion[ReadCount(reader)];
                    for (int j = 0; j < anim.rotKeys.Length; j++)
                    {
                        anim.rotKeys[j] = ReadQuaternion(reader);
                    }
                    anim.scaleKeys = new Vector3[ReadCount(reader)];
                    for (int j = 0; j < anim.scaleKeys.Length; j++)
                    {
                        ReadVector3(out anim.scaleKeys[j], reader);
                    }
                    anim.times = new int[ReadCount(reader)];
                    for (int j = 0; j < anim.times.Length; j++)
                    {
                        anim.times[j] = reader.ReadInt32();
                    }
                    file.animDatas[i] = anim;
                }
                return file;
            }
        }

        private static MeshData ReadMesh(BinaryReader reader)
        {
            MeshData mesh = new MeshData();
            mesh.mtlIndex = reader.ReadInt32();
            mesh.primitiveType = (PrimitiveType)reader.ReadInt32();
            mesh.vertsNum = ReadCount(reader);

            mesh.channels = new ChannelData[ReadCount(reader)];
            for (int j = 0; j < mesh.channels.Length; j++)
            {
                ChannelData channel = new ChannelData();
                channel.semantic = (VertexDataSemantic)reader.ReadInt32();
                int dataType = reader.ReadInt32();
                if (dataType < 0 || dataType >= VertexDesc.VertexDataSize.Length)
                {
                    throw new InvalidDataException(string.Format("unknown vertex data type {0}", dataType));
                }
                channel.dataType = (VertexDataType)dataType;
                channel.data = ReadExactly(reader, mesh.vertsNum * VertexDesc.VertexDataSize[dataType]);
                mesh.channels[j] = channel;
            }

            mesh.indices = new ushort[ReadCount(reader)];
            for (int j = 0; j < mesh.indices.Length; j++)
            {
                mesh.indices[j] = reader.ReadUInt16();
            }

            mesh.skinBones = new SkinBone[ReadCount(reader)];
            for (int j = 0; j < mesh.skinBones.Length; j++)
            {
                mesh.skinBones[j].boneID = reader.ReadInt32();
                ReadMatrix(out mesh.skinBones[j].initInvTM, reader);
            }

            mesh.linkNum = reader.ReadInt32();
            mesh.skinLinks = new SkinLink[ReadCount(reader)];
            for (int j = 0; j < mesh.skinLinks.Length; j++)
            {
                mesh.skinLinks[j].index = reader.ReadInt32();
                mesh.skinLinks[j].weight = reader.ReadSingle();
            }

            mesh.skinVertsLinkNums = new int[ReadCount(reader)];
            for (int j = 0; j < mesh.skinVertsLinkNums.Length; j++)
            {
                mesh.skinVertsLinkNums[j] = reader.ReadInt32();
            }
            return mesh;
        }

        private static int ReadCount(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0)
            {
                throw new InvalidDataException(string.Format("negative count {0}", count));
            }
            return count;
        }

        private static byte[] ReadExactly(BinaryReader reader, int length)
        {
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            float x = reader.ReadSingle();
            float y = reader.ReadSingle();
            float z = reader.ReadSingle();
            return new Quaternion(x, y, z, reader.ReadSingle());
        }

        /// <summary>int32 byte length, then that many UTF-8 bytes.</summary>
        public static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(ReadExactly(reader, ReadCount(reader)));
        }

        /// <summary>16 floats, row by row: M11, M12, M13, M14, M21, ..., M44.</summary>
        public static void ReadMatrix(out Matrix value, BinaryReader reader)
        {
            value = new Matrix();
            value.M11 = reader.ReadSingle(); value.M12 = reader.ReadSingle(); value.M13 = reader.ReadSingle(); value.M14 = reader.ReadSingle();
            value.M21 = reader.ReadSingle(); value.M22 = reader.ReadSingle(); value.M23 = reader.ReadSingle(); value.M24 = reader.ReadSingle();
            value.M31 = reader.ReadSingle(); value.M32 = reader.ReadSingle(); value.M33 = reader.ReadSingle(); value.M34 = reader.ReadSingle();
            value.M41 = reader.ReadSingle(); value.M42 = reader.ReadSingle(); value.M43 = reader.ReadSingle(); value.M44 = reader.ReadSingle();
        }

        public static void ReadVector3(out Vector3 value, BinaryReader reader)
        {
            float x = reader.ReadSingle();
            float y = reader.ReadSingle();
            value = new Vector3(x, y, reader.ReadSingle());
        }

        public static void ReadVector4(out Vector4 value, BinaryReader reader)
        {
            float x = reader.ReadSingle();
            float y = reader.ReadSingle();
            float z = reader.ReadSingle();
            value = new Vector4(x, y, z, reader.ReadSingle());
        }

        /// <summary>4 bytes: R, G, B, A.</summary>
        public static void ReadColor(out Color value, BinaryReader reader)
        {
            byte[] c = ReadExactly(reader, 4);
            value = new Color(new Vector4(c[0] / 255f, c[1] / 255f, c[2] / 255f, c[3] / 255f));
        }
    }
}
