using System;
using System.IO;
using System.Xml;
using Engine.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Engine.Tests
{
    public class BaseTests
    {
        [Fact]
        public void A3DFileReadsWhatTheWriterWrote()
        {
            A3DFile file = A3DWriter.NewFile();
            A3DWriter.AddNode(file, "root", -1, -1, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(file, "body", 0, 0, 0, 1, new Vector3(1, 2, 3), new Quaternion(0, 0, 0.6f, 0.8f), new Vector3(2, 2, 2));
            A3DFile.MeshData mesh = A3DWriter.Mesh(0, 3, new ushort[] { 0, 1, 2 },
                A3DWriter.Channel(VertexDataSemantic.POSITION, VertexDataType.FLOAT3, 0, 0, 0, 1, 0, 0, 0, 1, 0));
            mesh.skinBones = new SkinBone[] { new SkinBone { boneID = Utility.GetStringHash("body"), initInvTM = Matrix.CreateTranslation(-1, -2, -3) } };
            mesh.linkNum = 1;
            mesh.skinLinks = new SkinLink[] { new SkinLink { index = 0, weight = 1 }, new SkinLink { index = 0, weight = 1 }, new SkinLink { index = 0, weight = 1 } };
            file.meshDatas = new[] { mesh };
            file.mtls = new[] { "stone" };
            file.animDatas = new[] { A3DWriter.Anim(2, 0, new[] { 0, 160 },
                new[] { Vector3.Zero, Vector3.UnitX }, new[] { Quaternion.Identity, Quaternion.Identity }, new[] { Vector3.One, Vector3.One }) };

            A3DFile read = A3DFile.FromStream(new MemoryStream(A3DWriter.ToBytes(file)));

            Assert.Equal(new[] { "root", "body" }, read.nodeNames);
            A3DFile.NodeData body = read.nodeDatas[1];
            Assert.Equal((Utility.GetStringHash("body"), 0, 0, 0, 1), (body.ID, body.parentIndex, body.animIndex, body.firstMesh, body.meshNum));
            Assert.Equal(-1, read.nodeDatas[0].parentIndex);
            Assert.Equal(new Vector3(1, 2, 3), body.position);
            Assert.Equal(new Quaternion(0, 0, 0.6f, 0.8f), body.rotation);
            Assert.Equal(new Vector3(2, 2, 2), body.scale);

            A3DFile.MeshData m = read.meshDatas[0];
            Assert.Equal((0, PrimitiveType.TriangleList, 3, 1), (m.mtlIndex, m.primitiveType, m.vertsNum, m.linkNum));
            Assert.Equal(VertexDataSemantic.POSITION, m.channels[0].semantic);
            Assert.Equal(mesh.channels[0].data, m.channels[0].data);
            Assert.Equal(new ushort[] { 0, 1, 2 }, m.indices);
            Assert.Equal(mesh.skinBones, m.skinBones);
            Assert.Equal(mesh.skinLinks, m.skinLinks);
            Assert.Empty(m.skinVertsLinkNums);
            Assert.Equal(new[] { "stone" }, read.mtls);

            A3DFile.PRSAnimData anim = read.animDatas[0];
            Assert.Equal((2, 0, 0), (anim.samples, anim.uniformTicksPerSample, anim.startTick));
            Assert.Equal(new[] { 0, 160 }, anim.times);
            Assert.Equal(file.animDatas[0].posKeys, anim.posKeys);
            Assert.Equal(2, anim.rotKeys.Length);
            Assert.Equal(2, anim.scaleKeys.Length);
        }

        [Fact]
        public void A3DFileRejectsAnotherFormat()
        {
            byte[] bytes = A3DWriter.ToBytes(A3DWriter.NewFile());
            bytes[3] = (byte)'X';
            Assert.Throws<InvalidDataException>(() => A3DFile.FromStream(new MemoryStream(bytes)));
        }

        [Theory]
        [InlineData("1,2,3")]
        [InlineData("1, 2, 3")]
        [InlineData(" (1, 2,3) ")]
        public void VectorStringsAcceptSpacesAndParentheses(string s)
        {
            Assert.Equal(new Vector3(1, 2, 3), Utility.GetVector3FromString(s));
        }

        [Fact]
        public void MatrixStringsAreRowByRowAndWrongCountsThrow()
        {
            Matrix m = Utility.GetMatrixFromString("(1,2,3,4, 5,6,7,8, 9,10,11,12, 13,14,15,16)");
            Assert.Equal((2f, 5f, 13f, 16f), (m.M12, m.M21, m.M41, m.M44));
            Assert.Throws<FormatException>(() => Utility.GetVector3FromString("1,2"));
            Assert.Throws<FormatException>(() => Utility.GetVector2FromString("2"));
        }

        [Fact]
        public void AttributesDefaultWhenAbsent()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<p default=\"1,2,3,4;5,6,7,8\" on=\"1\" n=\"-3\"/>");
            XmlNode node = doc.DocumentElement;

            Assert.Equal("", Utility.GetStringAttribute(node, "missing"));
            Assert.Equal(7, Utility.GetIntAttribute(node, "missing", 7));
            Assert.Equal(-3, Utility.GetIntAttribute(node, "n", 7));
            Assert.True(Utility.GetBoolAttribute(node, "on", false));
            Assert.Equal(Vector3.UnitY, Utility.GetVector3Attribute(node, "missing", Vector3.UnitY));
            Assert.Equal(Vector4.Zero, Utility.GetVector4Attribute(null, "time_function"));
            Assert.Equal(new[] { new Vector4(1, 2, 3, 4), new Vector4(5, 6, 7, 8) }, Utility.GetVector4ArrayAttribute(node, "default"));
            Assert.Empty(Utility.GetMatrixArrayAttribute(node, "missing"));
        }

        [Fact]
        public void SplitStringGroupSplitsNestedGroups()
        {
            string[] groups, domain, points;
            Assert.True(Utility.SplitStringGroup("(line ((0,0,0) (1, 0, 0))) 5 100 10 true", out groups));
            Assert.Equal(new[] { "line ((0,0,0) (1, 0, 0))", "5", "100", "10", "true" }, groups);
            Assert.True(Utility.SplitStringGroup(groups[0], out domain));
            Assert.Equal(new[] { "line", "(0,0,0) (1, 0, 0)" }, domain);
            Assert.True(Utility.SplitStringGroup(domain[1], out points));
            Assert.Equal(new Vector3(1, 0, 0), Utility.GetVector3FromString(points[1]));
        }

        [Theory]
        [InlineData("(0,0,1) 0,0,0 (30")]
        [InlineData("0,0,1) 30")]
        [InlineData("a(b)")]
        [InlineData("  ")]
        public void SplitStringGroupRejectsMalformedStrings(string s)
        {
            string[] groups;
            Assert.False(Utility.SplitStringGroup(s, out groups));
        }

        [Fact]
        public void StringHashIsFnv1a()
        {
            Assert.Equal(unchecked((int)0xe40c292cu), Utility.GetStringHash("a"));
            Assert.NotEqual(Utility.GetStringHash("Bip01"), Utility.GetStringHash("bip01"));
        }

        [Fact]
        public void FastIntMapKeepsInsertionOrderAndLeavesValueOnMiss()
        {
            FastIntMap<string> map = new FastIntMap<string>();
            map.Add(30, "a");
            map.Add(10, "b");
            map.Add(30, "c");
            Assert.Equal(2, map.Count);
            Assert.Equal(("c", "b"), (map.GetData(0), map.GetData(1)));

            string value = "kept";
            Assert.False(map.Find(20, ref value));
            Assert.Equal("kept", value);
            Assert.True(map.Find(10, ref value));
            Assert.Equal("b", value);
        }

        [Fact]
        public void FastListRemoveKeepsOrderAndGrows()
        {
            FastList<string> list = new FastList<string>(2, 1);
            list.Add("a");
            list.Add("b");
            list.Add("c");
            list.Remove("a");
            list.Remove("x");
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { "b", "c", null }, list.Data);
        }

        [Fact]
        public void ObjectPoolDropsObjectsBeyondCapacity()
        {
            ObjectPool<object> pool = new ObjectPool<object>(2);
            object a = new object(), b = new object();
            pool.PutObject(a);
            pool.PutObject(b);
            pool.PutObject(new object());
            object x, y, z;
            pool.GetObject(out x);
            pool.GetObject(out y);
            pool.GetObject(out z);
            Assert.Same(b, x);
            Assert.Same(a, y);
            Assert.Null(z);
        }

        [Fact]
        public void ObjectAreanaReusesItsObjectsAfterReset()
        {
            ObjectAreana<object> arena = new ObjectAreana<object>(1, 1);
            object first = arena.GetObject();
            object second = arena.GetObject();
            Assert.Equal(2, arena.CurrentUsage);
            arena.Reset();
            Assert.Same(first, arena.GetObject());
            Assert.Same(first, arena.GetUsedObject(0));
            Assert.NotSame(first, second);
        }

        [Fact]
        public void EqualVertexElementListsShareAnID()
        {
            VertexElement pos = new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0);
            VertexElement uv = new VertexElement(0, 12, VertexElementFormat.Vector2, VertexElementMethod.Default, VertexElementUsage.TextureCoordinate, 0);
            VertexElementArray a = new VertexElementArray(new[] { pos, uv });
            VertexElementArray b = new VertexElementArray();
            b.data = new[] { pos, uv };
            Assert.Equal(a.GetUniqueID(), b.GetUniqueID());
            Assert.NotEqual(a.GetUniqueID(), new VertexElementArray(new[] { pos }).GetUniqueID());
        }
    }
}
