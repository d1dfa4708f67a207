using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class A3DFile
    {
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
            public int[] skinVertsLinkNums;
        }

        public NodeData[] nodeDatas;
        public string[] nodeNames;
        public PRSAnimData[] animDatas;
        public MeshData[] meshDatas;
        public string[] mtls;
        public static A3DFile FromStream(Stream stream) => throw null;
        public static string ReadString(BinaryReader reader) => throw null;
        public static void ReadMatrix(out Matrix value, BinaryReader reader) => throw null;
        public static void ReadVector3(out Vector3 value, BinaryReader reader) => throw null;
        public static void ReadVector4(out Vector4 value, BinaryReader reader) => throw null;
        public static void ReadColor(out Color value, BinaryReader reader) => throw null;
    }
}
