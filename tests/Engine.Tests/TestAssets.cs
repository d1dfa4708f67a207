using System;
using System.IO;
using Engine.Base;
using Microsoft.Xna.Framework;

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
        /// declarations (e.g. "texture DiffuseMap : DiffuseMap;") and one technique "T", which the
        /// table row names unless given an empty technique.
        /// </summary>
        public static void AddEffect(TestWorld world, string name, string declarations = "", string technique = "T")
        {
            world.Write("Content/fx/test/" + name + ".fx", declarations + "\ntechnique T { pass P0 { } }\n");
            string table = world.PathOf("data/shaders/effects.xml");
            string xml = File.ReadAllText(table).Replace("</root>",
                "  <effect name=\"" + name + "\" fxfile=\"fx/test/" + name + ".fx\" technique=\"" + technique + "\"/>\n</root>");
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

        /// <summary>Every per-material semantic that EffectCache binds, declared for a material variant.</summary>
        public static readonly string MaterialDeclarations = string.Join(" ", Array.ConvertAll(new[] {
            "VS_REG_PM_1", "VS_REG_PM_2", "VS_REG_PM_3", "SkinLinkNum", "MatrixArrayCol0", "MatrixArrayCol1", "MatrixArrayCol2",
            "UVAnimationFactor", "TimeFunction", "LightNum", "LightVectors", "LightColors", "LightRangeNear", "LightRangeFar",
            "LightmapConstant", "Lightmap", "AmbientColor", "AmbientCube", "TranslucentConstant", "TranslucentMap", "EmitColor",
            "EmitMap", "RefractionConstant", "EnvironmentMap", "ReflectionColor", "ReflectionMap", "DiffuseColor", "DiffuseMap",
            "BumpConstant", "NormalMap", "SpecularColor", "SpecularMap", "CustomMap0", "CustomMap1", "CustomMap2" },
            s => "float4 " + s + " : " + s + ";"));

        /// <summary>
        /// Writes a whole static mesh that the program draws when a scene places it: the model
        /// data/models/&lt;name&gt;.a3d (the given one, or one node "Root" holding a quad with material
        /// "&lt;name&gt;_mtl"), for each material of the model data/models/&lt;mtl&gt;.mtl beside it (an
        /// emissive material, EmitColor 1,1,1,1, of the effect template given, instanced when asked),
        /// and data/renderables/StaticMesh/&lt;name&gt;.rdb holding rdbBody. It registers the variants
        /// "&lt;template&gt;_&lt;code&gt;" the renderer asks for such a material in the lit pass 7 and in the
        /// depth, shadow and reflection passes: EmitColor (1 &lt;&lt; 18) with any of AmbientCube (32),
        /// SimpleLight (256), Shadowmap (2048), Fog (1 &lt;&lt; 33) and, when instanced, Instance (2).
        /// Returns the name a scene record or the StaticMesh creator takes. The creator caches
        /// templates by that name for the whole test run: give each test its own name. Call before Run.
        /// </summary>
        public static string StaticMesh(TestWorld world, string name, A3DFile model = null, string rdbBody = "", bool instanced = false, string template = "TestMesh")
        {
            if (model == null)
            {
                model = A3DWriter.NewFile();
                A3DWriter.AddNode(model, "Root", -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
                model.meshDatas = new[] { QuadMesh(0) };
                model.mtls = new[] { name + "_mtl" };
            }
            WriteModel(world, "data/models/" + name + ".a3d", model);
            foreach (string mtl in model.mtls)
            {
                world.Write("data/models/" + mtl + ".mtl", "<material effect=\"" + template + "\" bInstance=\"" + instanced.ToString().ToLower()
                    + "\"><EmitColor value=\"1,1,1,1\" emit=\"true\"/></material>");
            }
            world.Write("data/renderables/StaticMesh/" + name + ".rdb", "<root model=\"data/models/" + name + ".a3d\">" + rdbBody + "</root>");
            ulong[] extras = { 32, 256, 2048, 1UL << 33, 2 };
            for (int set = 0; set < (instanced ? 32 : 16); set++)
            {
                ulong variant = 1UL << 18;
                for (int bit = 0; bit < extras.Length; bit++)
                {
                    variant |= (set & (1 << bit)) != 0 ? extras[bit] : 0;
                }
                if (!File.ReadAllText(world.PathOf("data/shaders/effects.xml")).Contains("\"" + template + "_" + variant + "\""))
                {
                    AddEffect(world, template + "_" + variant, MaterialDeclarations);
                }
            }
            return name;
        }
    }
}
