/*
 * Tests loading scene files into the engine. Each writes scenes with SceneWriter into a TestWorld,
 * runs the program for a few frames, and checks the results. Checks cover the actor tree, named
 * lights, fog and wind across file versions 1.07 to 1.18, draw counts, post-process parameters,
 * failed loads that leave the current scene in place, scene replacement, building and swapping
 * scene states, and lightmap binding. World() registers the effect and two-pass script that the
 * post-process strings name.
 */
using System;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Engine.Tests
{
    public class SceneLoadTests
    {
        // Two passes: "half" draws the scene image into a local target, "tint" draws that to StdOutput.
        const string TintPfx = @"<root>
  <param name='StdInput' type='texture'/>
  <param name='Tint' type='vector' default='1,1,1,1'/>
  <rendertarget name='StdOutput' type='variable'/>
  <rendertarget name='Mid' type='local' format='A8R8G8B8' w_ratio='0.5' h_ratio='0.5'/>
  <node name='half' effect='loadTint'>
    <param shader_param_name='Src' param_name='StdInput'/>
    <output0 rendertarget='Mid'/>
  </node>
  <node name='tint' effect='loadTint'>
    <param shader_param_name='Src' rendertarget_name='Mid'/>
    <param shader_param_name='Tint' param_name='Tint'/>
    <output0 rendertarget='StdOutput'/>
  </node>
</root>";

        /// <summary>
        /// Registers the effect "loadTint" with a Src texture and a Tint vector, and writes the
        /// script that "loadtint" names. The caller disposes the world.
        /// </summary>
        static TestWorld World()
        {
            TestWorld world = new TestWorld();
            TestAssets.AddEffect(world, "loadTint", "texture Src; float4 Tint;");
            world.Write("data/postscripts/loadtint.pfx", TintPfx);
            return world;
        }

        /// <summary>
        /// A reflect plane with a static quad on it, a static directional light, the quad "box" with
        /// the point light "lamp" under it, and the dummy "marker" under the plain actor "group".
        /// </summary>
        static SceneWriter Scene(string mesh, float version = 1.18f)
        {
            // Fog and wind are enabled for every version. Only some versions read wind back, as
            // EveryVersionFrom107To118ReadsItsOwnLayout shows.
            SceneWriter s = new SceneWriter { Version = version, FogEnable = true, WindEnable = true, Wind = new Vector4(1, 2, 3, 4) };
            s.AddPlane(3, Vector3.UnitZ, 0);
            s.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 2, 0), 1, 3);
            s.AddStaticLight("DirectionalLight", 1, SceneWriter.DirectionalLightData(-Vector3.UnitZ, Vector3.One));
            // The light goes under "box" as a child actor. The first test reaches it both as box's
            // child 0 and through GetLightByName.
            s.Actors.Add(SceneWriter.Renderable("box", "StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2))
                .Add(SceneWriter.Light("lamp", "PointLight", SceneWriter.PointLightData(new Vector3(0, 0, 4), Vector3.One, 1, 10))));
            SceneWriter.Actor marker = SceneWriter.Dummy("marker", new Vector3(1, 2, 3));
            marker.Transform = Matrix.CreateTranslation(0, 2, 0);
            SceneWriter.Actor group = SceneWriter.Group("group").Add(marker);
            // Rotating (0,2,0) a quarter turn about Z gives (-2,0,0). Moving that by (10,0,0) puts
            // the marker at (8,0,0), which the first test checks.
            group.Transform = Matrix.CreateRotationZ(MathHelper.PiOver2) * Matrix.CreateTranslation(10, 0, 0);
            s.Actors.Add(group);
            return s;
        }

        static string Write(TestWorld world, string name, SceneWriter scene)
        {
            return world.Write("data/scenes/" + name + ".scene", scene.ToBytes());
        }

        static EngineX.CameraState Camera(TestProgram p)
        {
            // Copies the program camera into the struct that RenderScene takes.
            return new EngineX.CameraState { eye = p.Camera.Position, dir = p.Camera.Direction, up = p.Camera.Up,
                proj = p.Camera.GetProjMatrix(), fovy = p.Camera.FieldOfView, aspect = p.Camera.AspectRatio };
        }

        static EffectParameter Param(TestProgram p, string effect, string name)
        {
            // Reads back the parameter of the compiled effect, so a test sees the value the post
            // process bound.
            return p.DeviceManager.EffectManager.GetEffectByName(effect).GetParameterByName(name);
        }

        [Fact]
        public void ASceneFileGivesItsActorTreeAndLightsAndEveryFrameDrawsItThroughItsPostProcess()
        {
            using (TestWorld world = World())
            {
                SceneWriter scene = Scene(TestAssets.StaticMesh(world, "load_job"));
                // The Tint value in this string is the one the test reads back from the effect at
                // the end.
                scene.PostProcesses = "1|loadtint|1|Tint|0.5,0.25,1,1";
                List<int> draws = new List<int>();

                // The per-frame callback records the device's draw count after each of the three
                // frames.
                TestProgram p = world.Run(Write(world, "job", scene), 3, null, (q, n) => draws.Add(q.GraphicsDevice.DrawCallCount));

                IActor root = p.Engine.Scene.RootActor;
                // Only box and group become root children. The plane, the static primitive and the
                // static light add no actors here.
                Assert.Equal(2, root.GetChildNum());
                RenderableActor box = Assert.IsType<RenderableActor>(root.GetChild(0));
                Assert.Equal("box", box.GetName());
                Assert.Same(box.GetChild(0), p.Engine.GetLightByName("lamp"));
                Assert.Null(p.Engine.GetLightByName("box"));
                // An exact type check: the group must be a plain BaseActor, not a subclass.
                Assert.Equal(typeof(BaseActor), root.GetChild(1).GetType());
                Assert.Equal(new Vector3(1, 2, 3), Assert.IsType<DummyActor>(root.GetChild(1).GetChild(0)).Size);
                Vector3 marker = root.GetChild(1).GetChild(0).GetGlobalTransform().Translation;
                Assert.Equal(8, marker.X, 4);
                Assert.Equal(0, marker.Y, 4);
                // Adds a fourth reading after the run. The chain below requires every reading to
                // rise over the one before.
                draws.Add(p.GraphicsDevice.DrawCallCount);
                Assert.True(draws[0] < draws[1] && draws[1] < draws[2] && draws[2] < draws[3]);
                Assert.Equal(new Vector4(0.5f, 0.25f, 1, 1), Param(p, "loadTint", "Tint").GetValueVector4());
                Assert.NotNull(Param(p, "loadTint", "Src").GetValueTexture2D());
            }
        }

        [Fact]
        public void EveryVersionFrom107To118ReadsItsOwnLayout()
        {
            using (TestWorld world = World())
            {
                string mesh = TestAssets.StaticMesh(world, "load_versions");
                float[] versions = { 1.07f, 1.08f, 1.09f, 1.10f, 1.11f, 1.12f, 1.13f, 1.14f, 1.15f, 1.16f, 1.17f, 1.18f };
                world.Run(null, 1, p =>
                {
                    foreach (float version in versions)
                    {
                        string error;
                        // The failure message carries the version and the loader's error.
                        Assert.True(p.Engine.LoadSceneFromFile(Write(world, "v" + version, Scene(mesh, version)), out error), version + error);
                        Assert.NotNull(p.Engine.GetLightByName("lamp"));
                        // A special dummy becomes a DummyActor from 1.08 on, a plain actor in 1.07.
                        Assert.Equal(version == 1.07f ? typeof(BaseActor) : typeof(DummyActor),
                            p.Engine.Scene.SelectSingleActor(null, "group/marker").GetType());
                        bool fog, wind;
                        Vector4 fogColor, windParams;
                        float fogMin, fogMax;
                        p.Engine.GetGlobalFog(out fog, out fogColor, out fogMin, out fogMax);
                        // The same fog range comes back for every version.
                        Assert.Equal(new[] { 10.0f, 100.0f }, new[] { fogMin, fogMax });
                        p.Engine.GetGlobalWind(out wind, out windParams);
                        // The writer enables wind every time, but the engine reports it only from
                        // 1.17 on.
                        Assert.Equal(version >= 1.17f, wind);
                        int before = p.GraphicsDevice.DrawCallCount;
                        p.Engine.Update(0.02f);
                        p.Engine.RenderScene(Camera(p));
                        // One update and render of each version's scene must add draws.
                        Assert.True(p.GraphicsDevice.DrawCallCount > before, version.ToString());
                    }
                });
            }
        }

        [Fact]
        public void AWrongHeaderAnUnknownVersionOrAMissingScriptFailsAndKeepsTheCurrentScene()
        {
            using (TestWorld world = World())
            {
                SceneWriter scene = Scene(TestAssets.StaticMesh(world, "load_fail"));
                string good = Write(world, "good", scene);
                byte[] header = scene.ToBytes();
                // Changes one header byte, which is enough to fail the header check.
                header[7] = (byte)'X';
                string badHeader = world.Write("data/scenes/header.scene", header);
                // 1.19 is one step past the newest version the loop above accepts.
                string badVersion = Write(world, "version", new SceneWriter { Version = 1.19f });
                // The script "loadnone" was never written, so loading its post process fails.
                string noScript = Write(world, "script", new SceneWriter { PostProcesses = "1|loadnone|0" });

                TestProgram program = world.Run(good, 2, p =>
                {
                    Engine.Scene.Scene current = p.Engine.Scene;
                    string error;
                    Assert.False(p.Engine.LoadSceneFromFile(badHeader, out error));
                    Assert.Contains("invalid scene file", error);
                    Assert.False(p.Engine.LoadSceneFromFile(badVersion, out error));
                    Assert.Contains("unsupported version", error);
                    Assert.False(p.Engine.LoadSceneFromFile(noScript, out error));
                    Assert.NotEqual("", error);
                    // After three failures the same scene object and its lamp are still in place.
                    Assert.Same(current, p.Engine.Scene);
                    Assert.NotNull(p.Engine.GetLightByName("lamp"));
                });

                // ASceneStateIsBuiltAsideSwappedInAndBack sees Cyan once the scene is unloaded.
                // Here the scene stays loaded, so the clear color must differ.
                Assert.NotEqual(Color.Cyan, program.GraphicsDevice.LastClearColor);
            }
        }

        [Fact]
        public void ANewSceneFileReplacesTheOldSceneAndItsPostProcesses()
        {
            using (TestWorld world = World())
            {
                string first = Write(world, "first", new SceneWriter { PostProcesses = "1|loadtint|0" });
                string second = Write(world, "second", new SceneWriter());
                int[] draws = new int[2];
                Engine.Scene.Scene old = null;

                TestProgram program = world.Run(first, 2, null, (p, n) =>
                {
                    // Reads the draw count before the swap, then loads the empty scene.
                    if (n == 2)
                    {
                        draws[0] = p.GraphicsDevice.DrawCallCount;
                        old = p.Engine.Scene;
                        string error;
                        Assert.True(p.Engine.LoadSceneFromFile(second, out error), error);
                    }
                });

                // An empty scene draws the two passes of the tint, then only the copy to the screen.
                draws[1] = program.GraphicsDevice.DrawCallCount - draws[0];
                Assert.Equal(new[] { 2, 1 }, draws);
                // The load must install a new Scene object, not reuse the old one.
                Assert.NotSame(old, program.Engine.Scene);
            }
        }

        [Fact]
        public void ASceneStateIsBuiltAsideSwappedInAndBack()
        {
            using (TestWorld world = World())
            {
                string mesh = TestAssets.StaticMesh(world, "load_state");
                string first = Write(world, "first", Scene(mesh));
                SceneWriter other = new SceneWriter { BackColor = new Vector4(1, 0, 0, 1), LightmapScale = new Vector3(2, 2, 2) };
                string second = Write(world, "second", other);

                TestProgram program = world.Run(first, 1, p =>
                {
                    EngineX.SceneState built, taken = p.Engine.GetCurrentSceneState();
                    string error;
                    // Building the state from the second file leaves the engine's current scene
                    // untouched.
                    Assert.True(p.Engine.CreateSceneStateFromFile(second, out error, out built), error);
                    Assert.Same(taken.scene, p.Engine.Scene);

                    // Applying the built state brings in its back color and lightmap scale and
                    // drops the first scene's lamp.
                    p.Engine.ApplySceneState(built);
                    EngineX.SceneState now = new EngineX.SceneState();
                    p.Engine.GetCurrentSceneState(ref now);
                    Assert.Same(built.scene, now.scene);
                    Assert.Equal(other.BackColor, now.bkColor);
                    Assert.Equal(other.LightmapScale, now.lightmapScale);
                    Assert.Null(p.Engine.GetLightByName("lamp"));

                    p.Engine.ApplySceneState(taken);
                    // The first state is applied again before the built one is disposed, so the
                    // engine never holds a disposed scene.
                    built.Dispose();
                    Assert.NotNull(p.Engine.GetLightByName("lamp"));
                    Assert.Equal(taken.bkColor, p.Engine.GetCurrentSceneState().bkColor);
                    // After unloading, Scene is null and the device is cleared with Cyan.
                    p.Engine.UnloadScene();
                });

                Assert.Null(program.Engine.Scene);
                Assert.Equal(Color.Cyan, program.GraphicsDevice.LastClearColor);
            }
        }

        [Fact]
        public void AStaticPrimitiveDrawsWithTheLightmapTheFileNamesForIt()
        {
            using (TestWorld world = World())
            {
                string mesh = TestAssets.StaticMesh(world, "load_lightmap", null, "", false, "LoadLit");
                // The effect name here must equal the one looked up below for the parameter check.
                TestAssets.AddEffect(world, "LoadLit_" + ((1 << 18) | 64), TestAssets.MaterialDeclarations);
                // An empty file is enough for the lightmap to load. "gone.dds" is never written.
                world.Write("data/lightmaps/loadlm/lm0.dds", "");
                SceneWriter scene = new SceneWriter { Version = 1.12f, LightmapName = "loadlm" };
                scene.Lightmaps.Add("lm0.dds");
                scene.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2));
                SceneWriter missing = new SceneWriter { Version = 1.12f, LightmapName = "loadlm" };
                missing.Lightmaps.Add("gone.dds");
                string gone = Write(world, "gone", missing), error = null;

                // Loading the second scene fails in setup. The asserts below still find the first
                // scene's lightmap.
                TestProgram p = world.Run(Write(world, "lightmap", scene), 1, q => q.Engine.LoadSceneFromFile(gone, out error));

                // The message gives the missing path with a wildcard for the extension.
                Assert.Contains("File not found: data/lightmaps/loadlm/gone.* in", error);

                Texture2D lightmap = p.Engine.GetCurrentSceneState().lightmapRepository.GetLightmap(0);
                Assert.NotNull(lightmap);
                // The same texture object must be bound to the parameter whose semantic is
                // "Lightmap".
                Assert.Same(lightmap, p.DeviceManager.EffectManager.GetEffectByName("LoadLit_" + ((1 << 18) | 64))
                    .GetParameterBySemantic("Lightmap").GetValueTexture2D());
            }
        }
    }
}
