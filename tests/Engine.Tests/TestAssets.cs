using System.IO;
using Engine.Base;

namespace Engine.Tests
{
    /// <summary>
    /// Small writers of the data files that the jobs read, into a TestWorld.
    /// </summary>
    public static class TestAssets
    {
        /// <summary>
        /// Adds an effect to the world's effect table (read when the device is created, so call it
        /// before running the program): a blank .fx under Content/fx/test/ holding the given
        /// declarations (e.g. "texture DiffuseMap : DiffuseMap;") and one technique "T".
        /// </summary>
        public static void AddEffect(TestWorld world, string name, string declarations = "")
        {
            world.Write("Content/fx/test/" + name + ".fx", declarations + "\ntechnique T { pass P0 { } }\n");
            string table = world.PathOf("data/shaders/effects.xml");
            string xml = File.ReadAllText(table).Replace("</root>",
                "  <effect name=\"" + name + "\" fxfile=\"fx/test/" + name + ".fx\" technique=\"T\"/>\n</root>");
            File.WriteAllText(table, xml);
        }

        /// <summary>A unit quad in the XY plane facing +Z: four vertices with position, normal and uv, two triangles.</summary>
        public static A3DFile.MeshData QuadMesh(int mtlIndex)
        {
            return A3DWriter.Mesh(mtlIndex, 4, new ushort[] { 0, 1, 2, 0, 2, 3 },
                A3DWriter.Channel(VertexDataSemantic.POSITION, VertexDataType.FLOAT3, -0.5f, -0.5f, 0, 0.5f, -0.5f, 0, 0.5f, 0.5f, 0, -0.5f, 0.5f, 0),
                A3DWriter.Channel(VertexDataSemantic.NORMAL, VertexDataType.FLOAT3, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1),
                A3DWriter.Channel(VertexDataSemantic.TEXCOORD0, VertexDataType.FLOAT2, 0, 1, 1, 1, 1, 0, 0, 0));
        }

        public static string WriteModel(TestWorld world, string path, A3DFile model)
        {
            return world.Write(path, A3DWriter.ToBytes(model));
        }
    }
}
