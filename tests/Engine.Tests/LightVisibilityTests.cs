using System;
using System.IO;
using System.Linq;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Xunit;
using Xunit.Abstractions;

namespace Engine.Tests
{
    public class LightVisibilityTests
    {
        readonly ITestOutputHelper _out;
        public LightVisibilityTests(ITestOutputHelper o) { _out = o; }

        private static SceneWriter.Actor Lamp(string name, string type, Matrix transform, uint groups, Action<BinaryWriter, float> data, bool shadow = false)
        {
            SceneWriter.Actor a = new SceneWriter.Actor { Name = name, Type = "Light", Transform = transform };
            a.Body = (w, v) =>
            {
                A3DWriter.WriteString(w, type);
                w.Write(false);
                w.Write(groups);
                w.Write(shadow);
                data(w, v);
            };
            return a;
        }

        private static Action<BinaryWriter, float> CubeData(string texture, float far)
        {
            return (w, v) =>
            {
                A3DWriter.WriteMatrix(w, Matrix.Identity);
                A3DWriter.WriteVector3(w, Vector3.One);
                w.Write(0.0f);
                w.Write(far);
                A3DWriter.WriteString(w, texture);
            };
        }

        private static ViewState View(TestProgram p)
        {
            EngineX.CameraState c;
            c.eye = p.Camera.Position; c.dir = p.Camera.Direction; c.up = p.Camera.Up;
            c.fovy = p.Camera.FieldOfView; c.aspect = p.Camera.AspectRatio; c.proj = p.Camera.GetProjMatrix();
            ViewState vs = new ViewState();
            EngineX.BuildViewStateFromCameraState(ref vs, c);
            return vs;
        }

        [Fact]
        public void Probe()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = TestAssets.StaticMesh(world, "j11_job");
                TestAssets.AddEffect(world, "TestMesh_" + ((1UL << 18) | 1024), TestAssets.MaterialDeclarations);
                world.Write("Content/tex/glow.dds", "cube");
                SceneWriter s = new SceneWriter();
                s.Actors.Add(SceneWriter.Renderable("a", "StaticMesh", mesh, Matrix.CreateTranslation(0, 0, 2), 1));
                s.Actors.Add(SceneWriter.Renderable("b", "StaticMesh", mesh, Matrix.CreateTranslation(0, 3, 2), 2));
                s.Actors.Add(SceneWriter.Renderable("behind", "StaticMesh", mesh, Matrix.CreateTranslation(-20, 0, 2), 1));
                s.Actors.Add(SceneWriter.Renderable("side", "StaticMesh", mesh, Matrix.CreateTranslation(0, 40, 2), 3));
                Matrix down = Matrix.Identity; down.M31 = 0; down.M32 = 0; down.M33 = -1;
                s.Actors.Add(Lamp("sun", "DirectionalLight", down, 3, SceneWriter.DirectionalLightData(-Vector3.UnitZ, Vector3.One), true));
                s.Actors.Add(Lamp("lamp1", "PointLight", Matrix.CreateTranslation(0, 0, 3), 1, SceneWriter.PointLightData(Vector3.Zero, Vector3.One, 0, 5)));
                s.Actors.Add(Lamp("lamp2", "PointLight", Matrix.CreateTranslation(0, 3, 3), 2, SceneWriter.PointLightData(Vector3.Zero, Vector3.One, 0, 2)));
                s.Actors.Add(Lamp("glow", "CubeLight", Matrix.CreateTranslation(0, 0, 3), 1, CubeData("tex/glow.dds", 2)));
                string scene = world.Write("data/scenes/j11.scene", s.ToBytes());
                VisibleSet2 set = new VisibleSet2(4, 4, 4);
                TestProgram p = world.Run(scene, 2, null, (q, n) =>
                {
                    if (n == 2) q.Engine.Scene.VisibilitySystem.GetVisibleSet(set, View(q), 0);
                });
                for (int i = 0; i < set.viewSet.opaquePrimitiveCount; i++)
                {
                    var o = set.viewSet.opaquePrimitives[i];
                    _out.WriteLine("opaque " + o.primitive.GetRenderable().GetHashCode() + " lights " + o.lightCount + " " +
                        string.Join(",", o.standardLights.Take(o.lightCount).Select(l => l.GetLight().GetType().Name)));
                }
                _out.WriteLine("extend " + set.viewSet.extendLightCount + " sky " + (set.skyLight != null) + " casters " + set.shadowCasterCount);
                var g = p.DeviceManager.EffectManager.Global;
                _out.WriteLine("shadow0 " + g.shadowMatrixEPs[0].GetValueMatrix());
                _out.WriteLine("lightcol3 " + g.lightCol3EP.GetValueVector4());
                _out.WriteLine("draws " + p.GraphicsDevice.DrawCallCount);
            }
        }
    
        [Fact]
        public void Probe2()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = TestAssets.StaticMesh(world, "j11_water");
                TestAssets.AddEffect(world, "TestMesh_" + ((1UL << 18) | 1024), TestAssets.MaterialDeclarations);
                world.Write("Content/tex/glow.dds", "cube");
                SceneWriter s = new SceneWriter();
                s.AddPlane(3, Vector3.UnitZ, 0);
                s.AddPrimitive("StaticMesh", mesh, Matrix.CreateTranslation(0, 2, 0), 1, 3);
                s.Actors.Add(Lamp("deep", "CubeLight", Matrix.CreateTranslation(0, 0, -10), 1, CubeData("tex/glow.dds", 2)));
                s.Actors.Add(Lamp("glow", "CubeLight", Matrix.CreateTranslation(0, 2, 3), 1, CubeData("tex/glow.dds", 2)));
                string scene = world.Write("data/scenes/j11.scene", s.ToBytes());
                VisibleSet2 set = new VisibleSet2(4, 4, 4);
                TestProgram p = world.Run(scene, 2, null, (q, n) =>
                {
                    if (n == 2) q.Engine.Scene.VisibilitySystem.GetVisibleSet(set, View(q), 0);
                });
                _out.WriteLine("reflect " + (set.reflectPlane != null) + " reflset " + set.reflectSet.opaquePrimitiveCount + " ext " + set.reflectSet.extendLightCount + " main ext " + set.viewSet.extendLightCount);
                var blur = p.DeviceManager.EffectManager.GetEffectByName("PostProcessBlur3");
                _out.WriteLine("offsets " + string.Join(" ", blur.GetParameterBySemantic("AvgSampleOffsets").GetValueVector4Array(3)));
                _out.WriteLine("screen " + p.GraphicsDevice.PresentationParameters.BackBufferWidth + "x" + p.GraphicsDevice.PresentationParameters.BackBufferHeight);
            }
        }
    
        [Fact]
        public void Probe3()
        {
            using (TestWorld world = new TestWorld())
            {
                string mesh = TestAssets.StaticMesh(world, "j11_race");
                int wrong = 0, checks = 0;
                world.Run(null, 1, p =>
                {
                    SimpleVisibilitySystem sys = new SimpleVisibilitySystem();
                    AmbientLight west = new AmbientLight(), east = new AmbientLight();
                    west.SetTransform(Matrix.CreateTranslation(-50, 0, 2)); west.SetRange(60);
                    east.SetTransform(Matrix.CreateTranslation(50, 0, 2)); east.SetRange(60);
                    sys.AddLight(west);
                    for (int f = 0; f < 30; f++) { AmbientLight far = new AmbientLight(); far.SetTransform(Matrix.CreateTranslation(f % 2 == 0 ? 500 : -500, 0, 0)); far.SetRange(1000); sys.AddLight(far); }
                    sys.AddLight(east);
                    var handles = new System.Collections.Generic.List<IPrimitiveHandle>();
                    var rs = new System.Collections.Generic.List<IRenderable>();
                    for (int i = 0; i < 40; i++)
                    {
                        IRenderable r = RenderableFactory.Instance.Create(RenderableFactory.Instance.StaticMeshCreatorID, mesh, p.ResourceManager);
                        r.SetTransform(Matrix.CreateTranslation(i % 2 == 0 ? -45 : 45, i, 2));
                        rs.Add(r);
                        handles.Add(sys.AddPrimitive(r));
                    }
                    ViewState view = View(p);
                    view.eye = new Vector3(0, 20, 200); view.dir = -Vector3.UnitZ; view.up = Vector3.UnitY;
                    view.view = Math3D.MatrixFromCameraRH(view.eye, view.dir, view.up);
                    view.viewProj = view.view * view.proj;
                    Math3D.FrustumFromViewProjMatrix(view.frustum, view.viewProj);
                    VisibleSet2 set = new VisibleSet2(4, 4, 4);
                    for (int round = 0; round < 3000; round++)
                    {
                        System.Threading.Tasks.Parallel.For(0, handles.Count, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 4 }, i => sys.UpdatePrimitive(handles[i]));
                        sys.GetVisibleSet(set, view, 0);
                        for (int k = 0; k < set.viewSet.opaquePrimitiveCount; k++)
                        {
                            IRenderable r = set.viewSet.opaquePrimitives[k].primitive.GetRenderable();
                            int idx = rs.IndexOf(r);
                            var expect = idx % 2 == 0 ? west.GetColorCube() : east.GetColorCube();
                            checks++;
                            if (set.viewSet.opaquePrimitives[k].ambientColors != expect) wrong++;
                        }
                    }
                });
                _out.WriteLine("wrong " + wrong + " of " + checks);
            }
        }
    }
}
