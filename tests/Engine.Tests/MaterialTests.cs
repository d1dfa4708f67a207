/*
 * Checks how materials turn into shader variants and bound textures. Each test writes models, .mtl
 * materials, effects, textures and scenes into a TestWorld, runs the program for some frames, and
 * then reads back what the effect manager, resource manager and graphics device hold. A variant is
 * named as template, underscore, then the decimal value of a 64-bit key. The key's bits come from
 * the material's fields, the scene and the per-draw key. A lookup succeeds only if that exact
 * variant was registered with TestAssets.AddEffect. The last test drives a UV animation controller
 * by tick values alone, with no world.
 */
using System;
using Engine.Animation;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Engine.Tests
{
    public class MaterialTests
    {
        /// <summary>
        /// Bit positions in the variant key. They agree with the table in
        /// EachMtlFieldSetsItsShaderFlagBit, where DiffuseMap is bit 21, NormalMap 22 and
        /// uvanimation 14. Fog is set by a scene with FogEnable.
        /// </summary>
        private const ulong DiffuseMap = 1UL << 21, NormalMap = 1UL << 22, UVAnimation = 1UL << 14, Fog = 1UL << 33;

        [Fact]
        public void AMeshWithAnAnimatedNormalMappedMaterialDrawsItsVariantWithItsTextures()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = TestAssets.StaticMesh(world, "mat_job", null, "", false, "MatJob");
                world.Write("Content/textures/mat_d.dds", "dds");
                world.Write("Content/textures/mat_n.dds", "dds");
                // A 4 x 2 sheet, 8 frames in 0.4 s then 0.1 s held.
                world.Write("data/models/mat_job_mtl.mtl", "<material effect=\"MatJob\"><DiffuseMap value=\"textures/mat_d.dds\"/>"
                    + "<NormalMap value=\"textures\\mat_n.dds\"/><uvanimation enable=\"true\" play_time=\"0.4\" interval=\"0.1\" data=\"4,2,0,8\"/></material>");
                // The key joins the two map bits, the animation bit and Fog, which the fogged
                // scene below adds. If this name is off by any bit, GetEffectByName finds no
                // variant.
                string variant = "MatJob_" + (DiffuseMap | NormalMap | UVAnimation | Fog);
                TestAssets.AddEffect(world, variant, TestAssets.MaterialDeclarations);
                SceneWriter scene = new SceneWriter { FogEnable = true };
                scene.Actors.Add(SceneWriter.Renderable("wall", "StaticMesh", name, Matrix.CreateTranslation(5, 0, 2)));
                world.Write("data/scenes/mat.scene", scene.ToBytes());

                // 10 frames of 1/60 s: 166 ms, the fourth frame of the sheet (3 * 50 ms .. 4 * 50 ms).
                TestProgram p = world.Run(world.PathOf("data/scenes/mat.scene"), 10);

                StdEffect effect = p.DeviceManager.EffectManager.GetEffectByName(variant);
                // The normal map is written with a backslash in the .mtl and looked up here with a
                // slash, yet it must resolve to the same texture object.
                Assert.Same(p.ResourceManager.GetTextureByName("textures/mat_d.dds"), effect.GetParameterBySemantic("DiffuseMap").GetValueTexture2D());
                Assert.Same(p.ResourceManager.GetTextureByName("textures/mat_n.dds"), effect.GetParameterBySemantic("NormalMap").GetValueTexture2D());
                // 166 ms at 50 ms a frame is frame index 3. On a 4-wide sheet that is column 3,
                // row 0, so the offset is (3 * 0.25, 0). The cell size is (1/4, 1/2).
                Assert.Equal(new Vector4(0.75f, 0, 0.25f, 0.5f), effect.GetParameterBySemantic("UVAnimationFactor").GetValueVector4());
                // Two draw calls for each of the 10 frames.
                Assert.Equal(2 * 10, p.GraphicsDevice.DrawCallCount);
            }
        }

        [Fact]
        public void AStaticPrimitiveOfAnOldSceneDrawsWithTheLightmapOfItsIndex()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = TestAssets.StaticMesh(world, "mat_lm", null, "", false, "MatLm");
                world.Write("data/models/mat_lm_mtl.mtl", "<material effect=\"MatLm\"><DiffuseColor value=\"1,1,1,1\"/></material>");
                // Bit 20 is DiffuseColor's, the only field this material has. The 64 (1048576 + 64
                // = 1048640 in the name) comes from the lightmapped draw, not from the .mtl.
                string variant = "MatLm_" + ((1UL << 20) | 64);
                TestAssets.AddEffect(world, variant, TestAssets.MaterialDeclarations);
                world.Write("data/lightmaps/mat/lm0.dds", "dds");
                SceneWriter scene = new SceneWriter { Version = 1.07f, LightmapName = "mat", LightmapScale = new Vector3(2, 3, 4) };
                scene.Lightmaps.Add("lm0.dds");
                scene.AddPrimitive("StaticMesh", name, Matrix.CreateTranslation(5, 0, 2));
                world.Write("data/scenes/matlm.scene", scene.ToBytes());

                TestProgram p = world.Run(world.PathOf("data/scenes/matlm.scene"), 1);

                StdEffect effect = p.DeviceManager.EffectManager.GetEffectByName(variant);
                Assert.NotNull(effect.GetParameterBySemantic("Lightmap").GetValueTexture2D());
                // The scene's LightmapScale fills xyz and w is 1.
                Assert.Equal(new Vector4(2, 3, 4, 1), effect.GetParameterBySemantic("LightmapConstant").GetValueVector4());
                Assert.Equal(2, p.GraphicsDevice.DrawCallCount);
            }
        }

        /// <summary>Loads data/materials/&lt;name&gt;.mtl of template MatF with the given root attributes and children.</summary>
        private static Material2 Mtl(TestWorld world, TestProgram p, string name, string attributes, string children)
        {
            world.Write("data/materials/" + name + ".mtl", "<material effect=\"MatF\" " + attributes + ">" + children + "</material>");
            // Create rather than Get, because GetMaterialByName caches by name and would not see a
            // rewritten file.
            return p.ResourceManager.CreateMaterialByName("data/materials/" + name);
        }

        /// <summary>The variant a material is drawn with in the lit pass for a per-draw key, as "template_code", or null.</summary>
        private static string Variant(TestProgram p, Material2 mtl, ulong key)
        {
            // Pass 7 with the given per-draw key. A null wrapper means no variant was registered
            // for the resulting key.
            EffectCache.EffectWrapper ew = mtl.GetEffectWrapper(7, p.DeviceManager.EffectCacheManager, key, 0);
            // Maps the wrapper's effect back to its registered name by reference equality. If no
            // name matches, Array.Find gives null.
            return ew == null ? null : Array.Find(p.DeviceManager.EffectManager.GetCurrentEffectList(),
                n => p.DeviceManager.EffectManager.GetEffectByName(n) == ew.effect);
        }

        [Fact]
        public void EachMtlFieldSetsItsShaderFlagBit()
        {
            // Each row holds a root attribute or a child element of the .mtl, and the single bit
            // it should set with a per-draw key of 0.
            var fields = new[]
            {
                ("double_face=\"true\"", "", 15), ("alpha_test=\"true\"", "", 13), ("mirror_reflection=\"true\"", "", 12),
                ("specInDiffMapAlpha=\"true\"", "", 27), ("", "<uvanimation enable=\"true\" data=\"1,1,0,1\"/>", 14),
                ("", "<HeightMapScale/>", 24), ("", "<TranslucentConstant value=\"1,1,1,1\"/>", 16), ("", "<DiffuseColor value=\"1,1,1,1\"/>", 20),
                ("", "<EmitColor value=\"1,1,1,1\"/>", 18), ("", "<SpecularColor value=\"1,1,1,1\"/>", 25),
                ("", "<ReflectionColor value=\"1,1,1,1\"/>", 30), ("", "<BumpConstant value=\"1,1,1,1\"/>", 23),
                ("", "<RefractionConstant value=\"1,1,1,1\"/>", 29), ("", "<TranslucentMap value=\"t.dds\"/>", 17),
                ("", "<EmitMap value=\"t.dds\"/>", 19), ("", "<DiffuseMap value=\"t.dds\"/>", 21), ("", "<SpecularMap value=\"t.dds\"/>", 26),
                ("", "<ReflectionMap value=\"t.dds\"/>", 31), ("", "<NormalMap value=\"t.dds\"/>", 22),
                ("", "<EnvironmentMap value=\"t.dds\"/>", 28), ("", "<CustomMap0 value=\"t.dds\"/>", 34),
                ("", "<CustomMap1 value=\"t.dds\"/>", 35), ("", "<CustomMap2 value=\"t.dds\"/>", 36),
            };
            using (TestWorld world = new TestWorld())
            {
                foreach (var field in fields)
                {
                    // One variant per row, holding only that row's bit, so any stray bit would
                    // make the lookup fail.
                    TestAssets.AddEffect(world, "MatF_" + (1UL << field.Item3), TestAssets.MaterialDeclarations);
                }
                world.Run(null, 1, p =>
                {
                    foreach (var field in fields)
                    {
                        Material2 mtl = Mtl(world, p, "f" + field.Item3, field.Item1, field.Item2);
                        // Each material gets its own file name from its bit, so rows never
                        // overwrite one another.
                        Assert.Equal("MatF_" + (1UL << field.Item3), Variant(p, mtl, 0));
                    }
                });
            }
        }

        [Fact]
        public void LightOnlyAndStandardOnlyBitsFogAndPerPassTemplatesShapeTheKey()
        {
            // Bits 8 and 9 are the two per-draw light bits tested here.
            ulong simple = 1UL << 8, project = 1UL << 9, diffuseColor = 1UL << 20;
            using (TestWorld world = new TestWorld())
            {
                foreach (ulong code in new[] { 0UL, simple, project, simple | diffuseColor, project | diffuseColor, diffuseColor })
                {
                    TestAssets.AddEffect(world, "MatF_" + code, TestAssets.MaterialDeclarations);
                }
                TestAssets.AddEffect(world, "MatP_" + DiffuseMap, TestAssets.MaterialDeclarations);
                world.Run(null, 1, p =>
                {
                    Material2 litOnly = Mtl(world, p, "lit", "", "<DiffuseColor value=\"1,1,1,1\" lit_only=\"true\"/>");
                    // A lit_only field drops out when the key has neither light bit, so 0 gives
                    // MatF_0. With bit 8 or 9 present it is kept alongside that bit.
                    Assert.Equal("MatF_0", Variant(p, litOnly, 0));
                    Assert.Equal("MatF_" + (simple | diffuseColor), Variant(p, litOnly, simple));
                    Assert.Equal("MatF_" + (project | diffuseColor), Variant(p, litOnly, project));
                    Material2 stdOnly = Mtl(world, p, "std", "", "<DiffuseColor value=\"1,1,1,1\" std_only=\"true\"/>");
                    // A std_only field is the reverse: kept with key 0 and dropped when bit 9 is
                    // in the key.
                    Assert.Equal("MatF_" + diffuseColor, Variant(p, stdOnly, 0));
                    Assert.Equal("MatF_" + project, Variant(p, stdOnly, project));
                    // With enable_fog false, the Fog bit of the per-draw key is removed and only
                    // bit 8 remains.
                    Assert.Equal("MatF_" + simple, Variant(p, Mtl(world, p, "nofog", "enable_fog=\"false\"", ""), simple | Fog));
                    // The pass's own template, with the key cut to the bits it defines.
                    Material2 perPass = Mtl(world, p, "pass", "", "<renderPass type=\"7\" effect=\"MatP\" maxCode=\"" + DiffuseMap
                        + "\"/><DiffuseMap value=\"t.dds\"/><NormalMap value=\"t.dds\"/>");
                    // maxCode is DiffuseMap's bit, so both the material's NormalMap bit and the
                    // key's Fog bit are dropped. Only MatP_2097152 is looked up.
                    Assert.Equal("MatP_" + DiffuseMap, Variant(p, perPass, Fog));
                });
            }
        }

        [Fact]
        public void MaterialsTexturesAndVariantsAreCachedAndMissingOnesFailAsTheirCallersExpect()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Write("Content/textures/mat_c.dds", "dds");
                world.Write("Content/textures/mat_cube.dds", "dds");
                world.Write("data/materials/cached.mtl", "<material effect=\"MatF\"><DiffuseColor value=\"1,1,1,1\"/></material>");
                world.Write("data/materials/nocube.mtl", "<material effect=\"MatF\"><EnvironmentMap value=\"textures/none.dds\" cubetexture=\"true\"/></material>");
                TestAssets.AddEffect(world, "MatF_" + (1UL << 20), TestAssets.MaterialDeclarations);
                // The two empty strings give an effect with no material declarations and no
                // technique in its table row.
                TestAssets.AddEffect(world, "MatDefault", "", "");
                world.Run(null, 1, p =>
                {
                    // A table row with no technique keeps the effect's first one.
                    StdEffect plain = p.DeviceManager.EffectManager.GetEffectByName("MatDefault");
                    plain.Begin();
                    Assert.Equal("T", plain.Effect.CurrentTechnique.Name);
                    plain.End();

                    ResourceManager rm = p.ResourceManager;
                    Material2 mtl = rm.GetMaterialByName("data/materials/cached");
                    Assert.Same(mtl, rm.GetMaterialByName("data/materials/cached"));
                    // CreateMaterialByName always builds a new instance and leaves the cached one
                    // in place.
                    Assert.NotSame(mtl, rm.CreateMaterialByName("data/materials/cached"));
                    Assert.Null(rm.GetMaterialByName("data/materials/none"));
                    // A material whose cube environment map is missing fails as a whole and yields
                    // null, like a missing file.
                    Assert.Null(rm.GetMaterialByName("data/materials/nocube"));
                    EffectCacheManager ecm = p.DeviceManager.EffectCacheManager;
                    // Wrappers are cached per pass and key. Bit 8 alone names MatF_256, which was
                    // never registered, so the lookup gives null rather than throwing.
                    Assert.Same(mtl.GetEffectWrapper(7, ecm, 0, 0), mtl.GetEffectWrapper(7, ecm, 0, 0));
                    Assert.Null(mtl.GetEffectWrapper(7, ecm, 1UL << 8, 0));

                    Texture2D texture = rm.GetTextureByName("textures/mat_c.dds");
                    Assert.NotNull(texture);
                    Assert.Same(texture, rm.GetTextureByName("textures/mat_c.dds"));
                    Assert.Same(rm.GetTextureCubeByName("textures/mat_cube.dds"), rm.GetTextureCubeByName("textures/mat_cube.dds"));
                    // A missing 2D texture gives null, while the cube and volume loaders let
                    // ContentLoadException through.
                    Assert.Null(rm.GetTextureByName("textures/none.dds"));
                    Assert.Throws<ContentLoadException>(() => rm.GetTextureCubeByName("textures/none.dds"));
                    Assert.Throws<ContentLoadException>(() => rm.GetTextureVolumeByName("textures/none.dds"));
                });
            }
        }

        [Fact]
        public void TheHintTextureIsTheOneOfTheControllerTypeInTheSettings()
        {
            using (TestWorld world = new TestWorld())
            {
                string[] suffixes = { "", "_ps", "_kb1", "_kb2" };
                foreach (string suffix in suffixes)
                {
                    world.Write("Content/Hint/Instruction" + suffix + ".dds", "dds");
                }
                // The controller type is saved before Run, so the scene's material is resolved
                // with Keyboard1 from the start.
                Settings settings = Settings.Load(Program.SettingsFile);
                settings.controllerType = EngineX.ControllerType.Keyboard1;
                settings.Save(Program.SettingsFile);
                // A material naming the hint texture gets the controller's one too.
                string name = TestAssets.StaticMesh(world, "mat_hint", null, "", false, "MatHint");
                world.Write("data/models/mat_hint_mtl.mtl", "<material effect=\"MatHint\"><DiffuseMap value=\"Hint\\Instruction.dds\"/></material>");
                TestAssets.AddEffect(world, "MatHint_" + (DiffuseMap | Fog), TestAssets.MaterialDeclarations);
                SceneWriter scene = new SceneWriter { FogEnable = true };
                scene.Actors.Add(SceneWriter.Renderable("hint", "StaticMesh", name, Matrix.CreateTranslation(5, 0, 2)));
                world.Write("data/scenes/mathint.scene", scene.ToBytes());
                try
                {
                    TestProgram run = world.Run(world.PathOf("data/scenes/mathint.scene"), 1, p =>
                    {
                        // Asking for the plain hint name returns the texture of the current
                        // controller type, here the _kb1 one.
                        Assert.Same(p.Content.Load<Texture2D>("Hint/Instruction_kb1"), p.ResourceManager.GetTextureByName(@"Hint\Instruction.dds"));
                        for (int type = 0; type < suffixes.Length; type++)
                        {
                            // The loop casts indexes 0 to 3 to ControllerType, so the suffixes
                            // array must follow the enum's order.
                            EngineX.TheControllerType = (EngineX.ControllerType)type;
                            Assert.Equal(@"Hint\Instruction" + suffixes[type] + ".dds", EngineX.GetControllerStr(@"Hint\Instruction.dds", 4));
                            // Each lookup follows the type set just before it and does not return
                            // what an earlier type cached.
                            Assert.Same(p.Content.Load<Texture2D>("Hint/Instruction" + suffixes[type]), p.ResourceManager.GetTextureByName(@"Hint\Instruction.dds"));
                        }
                    });
                    // After the run the material's DiffuseMap still holds the _kb1 texture, the
                    // one chosen from the saved settings at load time, even though the loop last
                    // set type 3.
                    Assert.Same(run.Content.Load<Texture2D>("Hint/Instruction_kb1"),
                        run.DeviceManager.EffectManager.GetEffectByName("MatHint_" + (DiffuseMap | Fog)).GetParameterBySemantic("DiffuseMap").GetValueTexture2D());
                }
                finally
                {
                    // TheControllerType is static. Resetting it keeps the loop's last value from
                    // leaking into other tests.
                    EngineX.TheControllerType = EngineX.ControllerType.Xbox;
                }
            }
        }

        [Fact]
        public void APatternChangeShowsTheFrameOfItsTimeInTheCycle()
        {
            // A 4 x 2 sheet, frames 1..6, 50 ms each, then the last held for 100 ms: a 400 ms cycle.
            Vector4 sheet = new Vector4(4, 2, 1, 6);
            // Arguments are 0, mode, 0.3 s of playback, 0.1 s held, and the sheet. Six frames in
            // 300 ms gives 50 ms each, and 300 + 100 = 400 ms a cycle.
            Func<int, IUVAnimationController> create = mode => UVAnimationManager.Instance.CreateController(0, mode, 0.3f, 0.1f, sheet);
            Func<int, int, Vector2> cell = (column, row) => new Vector2(column * 0.25f, row * 0.5f);
            // Offsets below are taken relative to this tick, read just before the controller is
            // made. Sample times sit away from frame edges so that a tick passing between them
            // cannot change the frame.
            int t0 = UVAnimationManager.Instance.GetTimeTick();
            IUVAnimationController forward = create(0);

            Assert.Equal(400, forward.GetCycleTime());
            // Start frame 1 is column 1, row 0: offset (0.25, 0), cell size (0.25, 0.5).
            Assert.Equal(new Vector4(0.25f, 0, 0.25f, 0.5f), forward.GetUVOffset(t0));
            // 175 / 50 = 3.5, so 3 frames past frame 1 is frame 4. That is column 4 mod 4 = 0, row
            // 4 / 4 = 1.
            Assert.Equal(cell(0, 1), Cell(forward.GetUVOffset(t0 + 175)));
            // 370 ms falls in the 100 ms hold, which shows the last frame, 6: column 2, row 1.
            Assert.Equal(cell(2, 1), Cell(forward.GetUVOffset(t0 + 370)));
            // 420 mod 400 = 20 ms, back on frame 1.
            Assert.Equal(cell(1, 0), Cell(forward.GetUVOffset(t0 + 420)));
            // Mode 1 runs the frames backward: 3 steps back from frame 6 is frame 3, column 3, row
            // 0.
            Assert.Equal(cell(3, 0), Cell(create(1).GetUVOffset(t0 + 175)));
            IUVAnimationController held = create(2);
            // Mode 2 still shows the first frame at 175 ms.
            Assert.Equal(cell(1, 0), Cell(held.GetUVOffset(t0 + 175)));
            held.SetTime(0.5f);
            // After SetTime(0.5f) it shows frame 4, the one forward showed at 175 ms.
            Assert.Equal(cell(0, 1), Cell(held.GetUVOffset(t0 + 175)));
            // A first argument of 1 yields no controller.
            Assert.Null(UVAnimationManager.Instance.CreateController(1, 0, 0.3f, 0.1f, sheet));
        }

        private static Vector2 Cell(Vector4 offset)
        {
            // Keeps only the offset and drops the cell size in Z and W.
            return new Vector2(offset.X, offset.Y);
        }
    }
}
