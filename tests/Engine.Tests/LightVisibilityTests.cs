/*
 * Checks which primitives and lights the visibility system reports for a view, and which light,
 * fog and wind values reach the shared shader parameters. Scene tests write assets and a scene
 * file into a TestWorld, run the program for two frames, and read the VisibleSet2 filled on the
 * second frame. The other tests drive a fresh SimpleVisibilitySystem directly, using renderables
 * made inside a program run without a scene, or call light objects on their own. Renderable, Light
 * and LightsOf look up the objects that the assertions compare by reference. Each TestWorld is
 * disposed at the end of its using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class LightVisibilityTests
    {
        /// <summary>A "Light" actor record placed by transform (the light takes the actor's transform).</summary>
        private static SceneWriter.Actor Lamp(string name, string type, Matrix transform, uint groups, Action<BinaryWriter, float> data, bool shadow = false)
        {
            // Type is always "Light". The light kind is instead the first string written in the
            // body.
            SceneWriter.Actor a = new SceneWriter.Actor { Name = name, Type = "Light", Transform = transform };
            // The body runs when the scene is written, and it passes its v on to data unchanged.
            a.Body = (w, v) =>
            {
                A3DWriter.WriteString(w, type);
                w.Write(false);                    // "enable", taken as exclude-groups
                // In these tests the groups value acts as a mask: 1 lights group-1 primitives, 2
                // lights group 2, and 3 lights both.
                w.Write(groups);
                w.Write(shadow);
                data(w, v);
            };
            return a;
        }

        private static Action<BinaryWriter, float> CubeData(float far)
        {
            return (w, v) =>
            {
                // The cube-light record written here is a matrix, a vector, the floats 0 and far,
                // then a texture path. The path must name the file that Assets writes under
                // Content.
                A3DWriter.WriteMatrix(w, Matrix.Identity);
                A3DWriter.WriteVector3(w, Vector3.One);
                w.Write(0.0f);
                w.Write(far);
                A3DWriter.WriteString(w, "tex/glow.dds");
            };
        }

        /// <summary>A static mesh, a blank cube texture and the cube-light variant of its material.</summary>
        private static string Assets(TestWorld world, string mesh)
        {
            world.Write("Content/tex/glow.dds", "cube");
            // The name's suffix is 262144 | 1024 = 263168.
            TestAssets.AddEffect(world, "TestMesh_" + ((1UL << 18) | 1024), TestAssets.MaterialDeclarations);
            return TestAssets.StaticMesh(world, mesh);
        }

        /// <summary>The view the program renders with (as Program.Draw builds it).</summary>
        private static ViewState View(TestProgram p)
        {
            // The struct is filled field by field from the program's camera, so the view matches
            // whatever the camera holds when called.
            EngineX.CameraState c;
            c.eye = p.Camera.Position;
            c.dir = p.Camera.Direction;
            c.up = p.Camera.Up;
            c.fovy = p.Camera.FieldOfView;
            c.aspect = p.Camera.AspectRatio;
            c.proj = p.Camera.GetProjMatrix();
            ViewState view = new ViewState();
            EngineX.BuildViewStateFromCameraState(ref view, c);
            return view;
        }

        /// <summary>Runs the scene two frames and returns the visible set of the program's view after them.</summary>
        private static TestProgram Run(TestWorld world, SceneWriter scene, VisibleSet2 set)
        {
            // The scene goes to a fixed path, so each test's own TestWorld holds its copy.
            string file = world.Write("data/scenes/vis.scene", scene.ToBytes());
            return world.Run(file, 2, null, (p, n) =>
            {
                // Only the second frame fills the set, so the set reflects the scene after one
                // full frame has already run.
                if (n == 2) p.Engine.Scene.VisibilitySystem.GetVisibleSet(set, View(p), 0);
            });
        }

        private static IRenderable Renderable(TestProgram p, string name)
        {
            // The cast throws InvalidCastException if the named actor is not a RenderableActor.
            return ((RenderableActor)p.Engine.Scene.GetActorByName(name, null, true)).Renderable;
        }

        private static ILight Light(TestProgram p, string name)
        {
            return ((LightActor)p.Engine.Scene.GetActorByName(name, null, true)).GetLight();
        }

        private static ILight[] LightsOf(ViewSet2 viewSet, IRenderable renderable)
        {
            // Only the first opaquePrimitiveCount entries are live. Single also asserts that the
            // renderable appears exactly once among them.
            OpaquePrimitiveSet2 o = viewSet.opaquePrimitives.Take(viewSet.opaquePrimitiveCount).Single(x => x.primitive.GetRenderable() == renderable);
            // Lights come back in slot order, which lets the tests check that the sky light is
            // first.
            return o.standardLights.Take(o.lightCount).Select(l => l.GetLight()).ToArray();
        }

        [Fact]
        public void ASceneShowsWhatTheViewHoldsLitByTheLightsOfEachPrimitivesGroup()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = Assets(world, "vis_job");
                SceneWriter s = new SceneWriter();
                s.Actors.Add(SceneWriter.Renderable("a", "StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2), 1));
                s.Actors.Add(SceneWriter.Renderable("b", "StaticMesh", mesh, Matrix.CreateTranslation(0, 3, 2), 2));
                // behind at x = -20 and aside at y = 40 sit where the view is expected not to
                // reach, since the first assertion allows only a and b.
                s.Actors.Add(SceneWriter.Renderable("behind", "StaticMesh", mesh, Matrix.CreateTranslation(-20, 0, 2), 1));
                s.Actors.Add(SceneWriter.Renderable("aside", "StaticMesh", mesh, Matrix.CreateTranslation(0, 40, 2), 3));
                Matrix down = Matrix.Identity;
                // Setting M33 to -1 turns the actor's Z axis to -Z, the same direction as the
                // -UnitZ passed to the light data.
                down.M33 = -1;
                // Groups 3 lights both a (group 1) and b (group 2). Shadow true makes the sun a
                // caster for the sky-light choice.
                s.Actors.Add(Lamp("sun", "DirectionalLight", down, 3, SceneWriter.DirectionalLightData(-Vector3.UnitZ, Vector3.One), true));
                // lamp1 is 1 unit from a and sqrt(9 + 1) ≈ 3.16 from b, both inside its range 5.
                s.Actors.Add(Lamp("lamp1", "PointLight", Matrix.CreateTranslation(0, 0, 3), 1, SceneWriter.PointLightData(Vector3.Zero, Vector3.One, 0, 5)));
                // lamp2 sits 1 unit above b, with range 2 and group 2.
                s.Actors.Add(Lamp("lamp2", "PointLight", Matrix.CreateTranslation(0, 3, 3), 2, SceneWriter.PointLightData(Vector3.Zero, Vector3.One, 0, 2)));
                // glow is a group-1 cube light with far range 2, placed at the same point as
                // lamp1.
                s.Actors.Add(Lamp("glow", "CubeLight", Matrix.CreateTranslation(0, 0, 3), 1, CubeData(2)));
                VisibleSet2 set = new VisibleSet2(4, 4, 4);

                TestProgram p = Run(world, s, set);

                IRenderable a = Renderable(p, "a"), b = Renderable(p, "b");
                Assert.True(new HashSet<IRenderable> { a, b }.SetEquals(
                    set.viewSet.opaquePrimitives.Take(set.viewSet.opaquePrimitiveCount).Select(o => o.primitive.GetRenderable())));
                Assert.Equal(2, set.viewSet.opaquePrimitiveCount);
                // lamp1 reaches b but is not of its group; lamp2 is of b's group only.
                Assert.Equal(new[] { Light(p, "sun"), Light(p, "lamp1") }, LightsOf(set.viewSet, a));
                Assert.Equal(new[] { Light(p, "sun"), Light(p, "lamp2") }, LightsOf(set.viewSet, b));
                // The cube light goes to the extend-light list, not to the primitives' standard
                // lights, and that list holds only a, the primitive of its group.
                Assert.Equal(1, set.viewSet.extendLightCount);
                Assert.Same(Light(p, "glow"), set.viewSet.extendLights[0].light.GetLight());
                Assert.Equal(new[] { a }, set.viewSet.extendLights[0].opaquePrimitives.Take(set.viewSet.extendLights[0].primitiveCount).Select(h => h.GetRenderable()));
                Assert.True(((LightActor)p.Engine.Scene.GetActorByName("glow", null, true)).IsVisible());
                // The sun is the sky light; every caster, seen or not, goes to its shadow map.
                Assert.Same(Light(p, "sun"), set.skyLight.GetLight());
                // 4 counts every renderable, including behind and aside, which lie outside the
                // view.
                Assert.Equal(4, set.shadowCasterCount);

                var global = p.DeviceManager.EffectManager.Global;
                // The expected vectors match glow's translation (0, 0, 3) and its CubeData range
                // of 0 then 2.
                Assert.Equal(new Vector4(0, 0, 3, 1), global.lightCol3EP.GetValueVector4());
                Assert.Equal(new Vector4(0, 2, 0, 0), global.lightRangeEP.GetValueVector4());
                Assert.Equal(((IDirectionalLight)Light(p, "sun")).ShadowMatrix, global.shadowMatrixEP.GetValueMatrix());
                // a's position must transform into the unit cube, i.e. land on the first shadow
                // map.
                Vector3 onMap = Math3D.Vector3TransformCoord(new Vector3(0, 0, 2), global.shadowMatrixEPs[0].GetValueMatrix());
                Assert.InRange(onMap.X, 0.0f, 1.0f);
                Assert.InRange(onMap.Y, 0.0f, 1.0f);
                Assert.InRange(onMap.Z, 0.0f, 1.0f);
            }
        }

        [Fact]
        public void EachLightKindAffectsOnlyWhatItsRangeReaches()
        {
            // A unit box centered at (x, y, 0). Its face nearest the origin along X is at x - 0.5.
            Func<float, float, AABB> box = (x, y) => new AABB { min = new Vector3(x - 0.5f, y - 0.5f, -0.5f), max = new Vector3(x + 0.5f, y + 0.5f, 0.5f) };

            PointLight point = new PointLight { FarRange = 5 };
            // These numbers place the light at the origin: a sphere at 7 with radius 2.5 comes to
            // 4.5, which is under 5, while radius 1.5 comes only to 5.5.
            Assert.True(point.IsAffact(new Sphere { center = new Vector3(7, 0, 0), radius = 2.5f }));
            Assert.False(point.IsAffact(new Sphere { center = new Vector3(7, 0, 0), radius = 1.5f }));
            // The boxes' near faces are at 4.9 and 5.1, just either side of range 5.
            Assert.True(point.IsAffact(box(5.4f, 0)));
            Assert.False(point.IsAffact(box(5.6f, 0)));

            // Ambient and cube lights reach a box within 1.5 times their range; an ambient light
            // without a range reaches everything.
            AmbientLight ambient = new AmbientLight();
            ambient.SetRange(4);
            CubeLight cube = new CubeLight();
            cube.SetRange(0, 4);
            // 1.5 × 4 = 6, and the boxes' near faces are at 5.9 and 6.1.
            Assert.True(ambient.IsAffact(box(6.4f, 0)) && cube.IsAffact(box(6.4f, 0)));
            Assert.False(ambient.IsAffact(box(6.6f, 0)) || cube.IsAffact(box(6.6f, 0)));
            ambient.SetRange(0);
            Sphere none;
            Assert.False(ambient.GetSphere(out none));
            Assert.True(ambient.IsAffact(box(1000, 0)));

            DirectionalLight sun = new DirectionalLight();
            Assert.False(sun.GetSphere(out none));
            Assert.True(sun.IsAffact(box(1000, 1000)));

            // A projector at the origin looking along +X, 90 degrees wide, reaching 10.
            ProjectLight projector = new ProjectLight();
            Matrix basis = Matrix.Identity;
            basis.M11 = 0; basis.M12 = 1;          // left
            basis.M22 = 0; basis.M23 = 1;          // up
            // The basis rows become (0,1,0), (0,0,1) and (1,0,0). Zeroing M33 leaves the third row
            // pointing purely along +X.
            basis.M33 = 0; basis.M31 = 1;          // direction
            projector.SetTransform(basis);
            projector.SetRange(0, 10);
            projector.SetAngleAndAspectRatio(MathHelper.PiOver2, 1);
            // At x = 5, the 45-degree half angle allows |y| up to 5, so a box spanning y 3.5 to
            // 4.5 is inside and one spanning 6.5 to 7.5 is not. The box at -5 is behind the
            // projector, and the one at 11 starts at 10.5, past range 10.
            Assert.True(projector.IsAffact(box(5, 4)));
            Assert.False(projector.IsAffact(box(-5, 0)));
            Assert.False(projector.IsAffact(box(5, 7)));
            Assert.False(projector.IsAffact(box(11, 0)));
            Sphere reach;
            Assert.True(projector.GetSphere(out reach));
            // The sphere's center lies on the +X axis at a distance equal to its radius.
            Assert.Equal(new Vector3(reach.radius, 0, 0), reach.center);
        }

        /// <summary>Runs the program without a scene and hands n static meshes at x = 5 + i to the action.</summary>
        private static void WithRenderables(string mesh, int n, Action<TestProgram, IRenderable[]> action)
        {
            using (TestWorld world = new TestWorld())
            {
                string name = TestAssets.StaticMesh(world, mesh);
                world.Run(null, 1, p =>
                {
                    IRenderable[] r = new IRenderable[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Each renderable is a separate instance of the same mesh, made through
                        // the factory, so no scene actor owns it.
                        r[i] = RenderableFactory.Instance.Create(RenderableFactory.Instance.StaticMeshCreatorID, name, p.ResourceManager);
                        // This lays them out in a row: r[0] at x = 5, r[1] at x = 6, and so on.
                        r[i].SetTransform(Matrix.CreateTranslation(5 + i, 0, 2));
                        // CastShadow is set because the sky-light test counts shadow casters.
                        r[i].CastShadow = true;
                    }
                    action(p, r);
                });
            }
        }

        private static T Make<T>(TestProgram p, string type) where T : ILight
        {
            // The creator is found by name and its result is cast, so naming a different light
            // kind throws InvalidCastException.
            return (T)LightFactory.Instance.GetCreatorByName(type).Create(p.ResourceManager);
        }

        [Fact]
        public void GroupsAndTheirExclusionDecideWhichLightsAPrimitiveGetsUpToFour()
        {
            WithRenderables("vis_groups", 2, (p, r) =>
            {
                SimpleVisibilitySystem sys = new SimpleVisibilitySystem();
                VisibleSet2 set = new VisibleSet2(4, 4, 4);
                // r[0] is in group 1 and r[1] in group 2. Their handles are not kept because only
                // the lights change later.
                sys.SetPrimitiveLitGroups(sys.AddPrimitive(r[0]), 1);
                sys.SetPrimitiveLitGroups(sys.AddPrimitive(r[1]), 2);
                ILightHandle sky = sys.AddLight(Make<DirectionalLight>(p, "DirectionalLight"));
                // false means the groups are included rather than excluded.
                sys.SetLightLitGroups(sky, 2, false);
                PointLight lamp = Make<PointLight>(p, "PointLight");
                // Halfway between r[0] at 5 and r[1] at 6, so distance cannot decide which of them
                // the lamp lights.
                lamp.SetTransform(Matrix.CreateTranslation(5.5f, 0, 2));
                ILightHandle lampHandle = sys.AddLight(lamp);
                sys.SetLightLitGroups(lampHandle, 1, false);

                sys.GetVisibleSet(set, View(p), 0);
                Assert.Equal(new ILight[] { lamp }, LightsOf(set.viewSet, r[0]));
                Assert.Equal(new[] { sky.GetLight() }, LightsOf(set.viewSet, r[1]));

                // Excluding group 1 turns the lamp to every primitive of no group of its own.
                sys.SetLightLitGroups(lampHandle, 1, true);
                sys.GetVisibleSet(set, View(p), 0);
                Assert.Empty(LightsOf(set.viewSet, r[0]));
                Assert.Equal(new[] { sky.GetLight(), lamp }, LightsOf(set.viewSet, r[1]));

                // The sky light keeps the first slot; four lights at most.
                for (int i = 0; i < 4; i++)
                {
                    // Four more group-2 point lights are added, and r[1]'s list is still expected
                    // to stop at four.
                    sys.SetLightLitGroups(sys.AddLight(Make<PointLight>(p, "PointLight")), 2, false);
                }
                sys.GetVisibleSet(set, View(p), 0);
                ILight[] lights = LightsOf(set.viewSet, r[1]);
                Assert.Equal(4, lights.Length);
                Assert.Same(sky.GetLight(), lights[0]);
            });
        }

        [Fact]
        public void StaticLightsOfTheSceneFileLightTheStaticPrimitivesOfTheirGroups()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = TestAssets.StaticMesh(world, "vis_static");
                SceneWriter s = new SceneWriter();
                // Static primitives: group 1 at (0, 0, 2) and group 2 at (0, 2, 2).
                s.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2), 1);
                s.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 2, 2), 2);
                s.AddStaticLight("PointLight", 1, SceneWriter.PointLightData(new Vector3(0, 1, 3), Vector3.One, 0, 5));
                s.AddStaticLight("AmbientLight", 2, (w, v) =>
                {
                    // The ambient record is a transform at (0, 1, 3), six equal colors, then the
                    // float 10.
                    A3DWriter.WriteMatrix(w, Matrix.CreateTranslation(0, 1, 3));
                    for (int i = 0; i < 6; i++) A3DWriter.WriteColor(w, 10, 20, 30, 255);
                    w.Write(10.0f);
                });
                VisibleSet2 set = new VisibleSet2(4, 4, 4);

                Run(world, s, set);

                OpaquePrimitiveSet2[] seen = set.viewSet.opaquePrimitives.Take(set.viewSet.opaquePrimitiveCount)
                    .OrderBy(o => o.primitive.GetLitGroupFlags()).ToArray();
                Assert.Equal(new uint[] { 1, 2 }, seen.Select(o => o.primitive.GetLitGroupFlags()));
                // The group-1 primitive gets the point light but no ambient cube. The group-2
                // primitive gets the ambient colors and no standard light.
                Assert.Null(seen[0].ambientColors);
                Assert.Equal(1, seen[0].lightCount);
                // The first color of the cube is compared in its packed uint form.
                Assert.Equal(0xFF0A141Eu, seen[1].ambientColors[0].PackedValue);
                Assert.Equal(0, seen[1].lightCount);
            }
        }

        [Fact]
        public void TheSkyLightIsTheFirstDirectionalOneUnlessAnotherCastsShadows()
        {
            WithRenderables("vis_sky", 1, (p, r) =>
            {
                SimpleVisibilitySystem sys = new SimpleVisibilitySystem();
                VisibleSet2 set = new VisibleSet2(4, 4, 4);
                sys.AddPrimitive(r[0]);
                DirectionalLight first = Make<DirectionalLight>(p, "DirectionalLight");
                DirectionalLight caster = Make<DirectionalLight>(p, "DirectionalLight");
                DirectionalLight late = Make<DirectionalLight>(p, "DirectionalLight");
                caster.EnableShadow = true;
                PointLight lamp = Make<PointLight>(p, "PointLight");
                // The point light is added before any directional light, so the sky light is not
                // simply the first light added.
                sys.AddLight(lamp);
                sys.AddLight(first);
                sys.GetVisibleSet(set, View(p), 0);
                Assert.Same(first, set.skyLight.GetLight());
                // No directional light casts shadows yet, so the count is 0 even though r[0] casts
                // shadows.
                Assert.Equal(0, set.shadowCasterCount);

                ILightHandle casterHandle = sys.AddLight(caster);
                sys.GetVisibleSet(set, View(p), 0);
                Assert.Same(caster, set.skyLight.GetLight());
                // The single caster is r[0], the only primitive.
                Assert.Equal(1, set.shadowCasterCount);
                // The sky light takes the first slot, and the rest follow in the order they were
                // added: lamp, then first.
                Assert.Equal(new ILight[] { caster, lamp, first }, LightsOf(set.viewSet, r[0]));

                sys.RemoveLight(casterHandle);
                ILightHandle lateHandle = sys.AddLight(late);
                sys.GetVisibleSet(set, View(p), 0);
                // With the caster removed, the earlier directional light wins over late, which was
                // added after it.
                Assert.Same(first, set.skyLight.GetLight());

                late.EnableShadow = true;
                // UpdateLight runs after EnableShadow changes and before the next visible set is
                // built.
                sys.UpdateLight(lateHandle);
                sys.GetVisibleSet(set, View(p), 0);
                Assert.Same(late, set.skyLight.GetLight());
                Assert.Equal(new ILight[] { late, lamp, first }, LightsOf(set.viewSet, r[0]));
            });
        }

        [Fact]
        public void EachPrimitiveTakesTheNearestAmbientCubeAlsoWhenUpdatedByManyThreads()
        {
            WithRenderables("vis_ambient", 40, (p, r) =>
            {
                SimpleVisibilitySystem sys = new SimpleVisibilitySystem();
                VisibleSet2 set = new VisibleSet2(4, 4, 4);
                // The handles are kept so that every round can update all 40 primitives.
                IPrimitiveHandle[] handles = r.Select(x => sys.AddPrimitive(x)).ToArray();
                // The lights at x = 4 and x = 45 lie first and last in the list, 30 lights far away between them.
                AmbientLight[] sides = new AmbientLight[2];
                for (int i = 0; i < 32; i++)
                {
                    bool side = i == 0 || i == 31;
                    AmbientLight light = Make<AmbientLight>(p, "AmbientLight");
                    // The side lights sit at x = 4 and x = 45. The other 30 sit at x = 500 with
                    // range 1000, so they can reach the row but are much farther away.
                    light.SetTransform(Matrix.CreateTranslation(i == 0 ? 4 : i == 31 ? 45 : 500, 0, 2));
                    light.SetRange(side ? 30 : 1000);
                    sys.AddLight(light);
                    // i / 31 maps i = 0 to slot 0 and i = 31 to slot 1.
                    if (side) sides[i / 31] = light;
                }
                for (int round = 0; round < 200; round++)
                {
                    // Up to four threads update primitives at once. Each of the 200 rounds then
                    // builds a full visible set, so a wrong pick in any round fails the test.
                    Parallel.For(0, handles.Length, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => sys.UpdatePrimitive(handles[i]));
                    sys.GetVisibleSet(set, View(p), 0);
                    foreach (OpaquePrimitiveSet2 o in set.viewSet.opaquePrimitives.Take(set.viewSet.opaquePrimitiveCount))
                    {
                        int i = Array.IndexOf(r, o.primitive.GetRenderable());
                        // Primitive i sits at x = 5 + i, so it is 1 + i from the left light and 40
                        // - i from the right. At i = 19 that is 20 against 21, so it goes left; at
                        // i = 20 it is 21 against 20, so it goes right. The cube is compared by
                        // reference.
                        Assert.Same(sides[i < 20 ? 0 : 1].GetColorCube(), o.ambientColors);
                    }
                }
            });
        }

        [Fact]
        public void AReflectPlaneMirrorsReflectablePrimitivesAndTheLightsAboveTheWater()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = Assets(world, "vis_water");
                SceneWriter s = new SceneWriter();
                // Normal +Z with distance 0 puts the plane at z = 0.
                s.AddPlane(3, Vector3.UnitZ, 0);
                // This primitive lies at (0, 2, 0), on the plane, and later checks expect it to be
                // the only reflected primitive.
                s.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 2, 0), 1, 3);
                s.Actors.Add(SceneWriter.Renderable("tree", "StaticMesh", mesh, Matrix.CreateTranslation(0, -2, 2)));
                // deep sits at z = -10, under the plane. glow sits at z = 3, above the plane and
                // near the primitive at (0, 2, 0).
                s.Actors.Add(Lamp("deep", "CubeLight", Matrix.CreateTranslation(0, 0, -10), 1, CubeData(2)));
                s.Actors.Add(Lamp("glow", "CubeLight", Matrix.CreateTranslation(0, 2, 3), 1, CubeData(2)));
                VisibleSet2 set = new VisibleSet2(4, 4, 4);

                TestProgram p = Run(world, s, set);

                Assert.NotNull(set.reflectPlane);
                Assert.Equal(2, set.viewSet.opaquePrimitiveCount);
                // The tree is not reflectable; the light under the water does not hide the one above.
                Assert.Equal(1, set.reflectSet.opaquePrimitiveCount);
                Assert.NotSame(Renderable(p, "tree"), set.reflectSet.opaquePrimitives[0].primitive.GetRenderable());
                Assert.Equal(1, set.reflectSet.extendLightCount);
                Assert.Same(Light(p, "glow"), set.reflectSet.extendLights[0].light.GetLight());

                IVisibilitySystem sys = p.Engine.Scene.VisibilitySystem;
                set.reflectPlane.SetName("lake");
                // Once named, the plane is found through the system by that name.
                Assert.Same(set.reflectPlane, sys.GetReflectPlaneByName("lake"));
                Assert.Null(sys.GetReflectPlaneByName("sea"));

                // The plane's blur level 1 blurs with three taps a texel apart, across then down.
                Vector4[] offsets = p.DeviceManager.EffectManager.GetEffectByName("PostProcessBlur3")
                    .GetParameterBySemantic("AvgSampleOffsets").GetValueVector4Array(3);
                // The third offset is one texel down, 1 / back-buffer height in Y, compared to 6
                // decimal places; for a 600-pixel back buffer that is about 0.001667.
                Assert.Equal(1.0f / p.GraphicsDevice.PresentationParameters.BackBufferHeight, offsets[2].Y, 6);
                Assert.Equal(0.0f, offsets[2].X);
            }
        }

        [Fact]
        public void FogAndWindOfTheSceneAreReadBackAndReachTheShaders()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = TestAssets.StaticMesh(world, "vis_fog");
                SceneWriter s = new SceneWriter { FogEnable = true, FogColor = new Vector4(0.1f, 0.2f, 0.3f, 1), FogMin = 5, FogMax = 50 };
                s.Actors.Add(SceneWriter.Renderable("a", "StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2)));
                string file = world.Write("data/scenes/vis.scene", s.ToBytes());
                Vector4 wind = new Vector4(1, 0, 0, 0.5f);

                // The callback checks the fog the scene loaded and then sets the wind. The checks
                // after the run expect to see that wind.
                TestProgram p = world.Run(file, 2, q =>
                {
                    bool on;
                    Vector4 color;
                    float min, max;
                    q.Engine.GetGlobalFog(out on, out color, out min, out max);
                    Assert.True(on);
                    Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 1), color);
                    Assert.Equal(new Vector2(5, 50), new Vector2(min, max));
                    q.Engine.SetGlobalWind(true, wind);
                });

                bool windOn;
                Vector4 windParams;
                p.Engine.GetGlobalWind(out windOn, out windParams);
                Assert.True(windOn);
                Assert.Equal(wind, windParams);
                // The wind and fog values are read back from the shared effect parameters. The
                // fog's min and max fill the first two components of fogAttenFactorEP.
                var global = p.DeviceManager.EffectManager.Global;
                Assert.Equal(wind, global.windParamsEP.GetValueVector4());
                Assert.Equal(new Vector4(0.1f, 0.2f, 0.3f, 1), global.fogColorEP.GetValueVector4());
                Assert.Equal(new Vector4(5, 50, 0, 0), global.fogAttenFactorEP.GetValueVector4());

                // A second run without a scene loads no fog, so GetGlobalFog is expected to throw.
                world.Run(null, 1, q =>
                {
                    bool on;
                    Vector4 color;
                    float min, max;
                    Assert.ThrowsAny<Exception>(() => q.Engine.GetGlobalFog(out on, out color, out min, out max));
                });
            }
        }
    }
}
