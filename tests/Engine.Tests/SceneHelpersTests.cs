/*
 * Tests for scene runtime helpers: threaded actor updates, waiting on task batches, property
 * wrappers, camera math, actor path lookup, camera-facing and camera-bound transforms, and
 * lightmap reference bookkeeping. Most tests write a small model and scene into a TestWorld, run a
 * few frames, and read actor or renderable state back. UseMultiThread is a flag on a shared
 * singleton. Every test that turns it on sets it back to false in a finally block, so later tests
 * start single-threaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Scene;
using Engine.Scene.Actor;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class SceneHelpersTests
    {
        /// <summary>
        /// Writes the StaticMesh renderable "spinner": node "Base" and, under it, node "Tip"
        /// (attach point 1) moving from (1,0,0) to (1,2,0) over 1000 ms. No meshes.
        /// </summary>
        private static void WriteSpinner(TestWorld world)
        {
            A3DFile file = A3DWriter.NewFile();
            A3DWriter.AddNode(file, "Base", -1, -1, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
            // Index 0 puts "Tip" after "Base" in the node list. Its start offset of UnitX matches
            // the first key of the animation below.
            A3DWriter.AddNode(file, "Tip", 0, 0, 0, 0, Vector3.UnitX, Quaternion.Identity, Vector3.One);
            // One track with keys at 0 and 1000 ms. Translation goes from (1,0,0) to (1,2,0), and
            // rotation and scale stay at identity and one.
            file.animDatas = new[]
            {
                A3DWriter.Anim(2, 0, new[] { 0, 1000 }, new[] { Vector3.UnitX, new Vector3(1, 2, 0) },
                    new[] { Quaternion.Identity, Quaternion.Identity }, new[] { Vector3.One, Vector3.One }),
            };
            TestAssets.WriteModel(world, "data/models/spinner.a3d", file);
            // This description lets Spinner() refer to the model by the type "StaticMesh" and the
            // name "spinner".
            world.Write("data/renderables/StaticMesh/spinner.rdb", "<root type=\"StaticMesh\" model=\"data/models/spinner.a3d\">" +
                "<bound><aabb max=\"1,1,1\" min=\"-1,-1,-1\"/><sphere radius=\"2\" center=\"0,0,0\"/></bound></root>");
        }

        private static string WriteScene(TestWorld world, SceneWriter scene)
        {
            // Returns the path world.Write gives back, which world.Run and LoadSceneFromFile take
            // as the scene file.
            return world.Write("data/scenes/test.scene", scene.ToBytes());
        }

        private static SceneWriter.Actor Spinner(string name, Matrix transform, int sortKey = -1)
        {
            // Spinners keep the default sortKey of -1. Riders pass 1, the number WriteSpinner's
            // summary gives the Tip as its attach point.
            SceneWriter.Actor actor = SceneWriter.Renderable(name, "StaticMesh", "spinner", transform);
            actor.SortKey = sortKey;
            return actor;
        }

        /// <summary>Hands out a task that records the thread it ran on.</summary>
        private class ProbeActor : BaseActor
        {
            /// <summary>
            /// One task instance is handed out on every call, so each update runs the same
            /// delegate.
            /// </summary>
            private readonly UpdateTask _task = new UpdateTask();
            public readonly List<string> Threads = new List<string>();

            public ProbeActor()
            {
                // The lock is needed because in threaded mode the delegate runs on update worker
                // threads. An unnamed thread adds null.
                _task.excute = (dt, vs) => { lock (Threads) Threads.Add(Thread.CurrentThread.Name); };
            }

            public override UpdateTask GetTask()
            {
                return _task;
            }
        }

        /// <summary>Runs 12 spinners, each with a rider on its "Tip", and lists every transform of every frame.</summary>
        private static List<Matrix> RunSpinners(bool multiThread, out ProbeActor probe)
        {
            ProbeActor p = new ProbeActor();
            List<Matrix> seen = new List<Matrix>();
            using (TestWorld world = new TestWorld())
            {
                WriteSpinner(world);
                SceneWriter scene = new SceneWriter();
                for (int i = 0; i < 12; i++)
                {
                    // Spinners stand 3 units apart on X, from 0 to 33, and each has one rider
                    // child at identity.
                    scene.Actors.Add(Spinner("Spinner", Matrix.CreateTranslation(3 * i, 0, 0)).Add(Spinner("Rider", Matrix.Identity, 1)));
                }
                string file = WriteScene(world, scene);
                // Set before the run so the engine's update uses the chosen mode. The finally
                // block restores false even if the run throws.
                UpdateTaskThreadManager.Instance.UseMultiThread = multiThread;
                try
                {
                    // Each callback adds two matrices per rider in the order GetActorsByName
                    // returns them: the actor's global transform, then its renderable's transform.
                    // For 12 riders that is 24 entries per call.
                    world.Run(file, 6, pr => p.AttachTo(pr.Engine.Scene.RootActor, -1), (pr, n) =>
                    {
                        List<IActor> riders = new List<IActor>();
                        pr.Engine.Scene.GetActorsByName("Rider", null, true, riders);
                        foreach (IActor rider in riders)
                        {
                            seen.Add(rider.GetGlobalTransform());
                            seen.Add(((RenderableActor)rider).Renderable.GetTransform());
                        }
                    });
                }
                finally
                {
                    UpdateTaskThreadManager.Instance.UseMultiThread = false;
                }
            }
            probe = p;
            return seen;
        }

        [Fact]
        public void ThreadedUpdateGivesTheSameTransformsAndRidersFollowTheAnimatedNode()
        {
            ProbeActor single, threaded;
            List<Matrix> expected = RunSpinners(false, out single);
            List<Matrix> actual = RunSpinners(true, out threaded);

            // Exact, ordered equality: threading must not change any value or the order in which
            // riders are found.
            Assert.Equal(expected, actual);
            Assert.All(single.Threads, name => Assert.DoesNotContain("SceneUpdateID", name ?? ""));
            // The probe's task ran once per frame of the 6-frame run, every time on a worker whose
            // name starts with "SceneUpdateID".
            Assert.Equal(6, threaded.Threads.Count);
            Assert.All(threaded.Threads, name => Assert.StartsWith("SceneUpdateID", name));
            // The last spinner sits at (33,0,0); its tip moves up Y as time passes, the rider with it.
            int last = expected.Count - 2;
            // X is 33 from the spinner plus 1 from the tip's offset. If the keys are interpolated
            // linearly, Y 0.2 is 100 ms into the 1000 ms track. The tolerance is 0.01.
            Assert.Equal(new Vector3(34, 0.2f, 0), expected[last].Translation, new VectorComparer(2));
            // The rider's actor transform and the transform handed to its renderable must agree.
            Assert.Equal(expected[last], expected[last + 1]);
            // Index 22 is the last rider's global transform in the first callback, since each
            // callback adds 24 entries.
            Assert.True(expected[last].M42 > expected[22].M42);
        }

        [Fact]
        public void MultiExecuteReturnsOnlyAfterEveryTaskOfTheCallRan()
        {
            int[] runs = new int[12];
            List<UpdateTask> tasks = new List<UpdateTask>();
            for (int i = 0; i < runs.Length; i++)
            {
                // A per-iteration copy, so each closure increments its own counter rather than the
                // loop variable's final value.
                int index = i;
                UpdateTask task = new UpdateTask();
                // The spin gives each task some work, so a MultiExecute that returned before its
                // workers finished would show up as a count below the call number.
                task.excute = (dt, vs) => { Thread.SpinWait(100); Interlocked.Increment(ref runs[index]); };
                tasks.Add(task);
            }
            int late = 0;
            UpdateTaskThreadManager.Instance.UseMultiThread = true;
            try
            {
                for (int call = 1; call <= 1000; call++)
                {
                    UpdateTaskThreadManager.Instance.MultiExecute(tasks, 0.016f, null);
                    for (int i = 0; i < runs.Length; i++)
                    {
                        // After call N, each counter must equal N. A task not yet run or run twice
                        // counts as late.
                        late += Volatile.Read(ref runs[i]) == call ? 0 : 1;
                        // Resetting to the call number keeps one bad round from offsetting every
                        // later comparison.
                        Volatile.Write(ref runs[i], call);
                    }
                }
            }
            finally
            {
                UpdateTaskThreadManager.Instance.UseMultiThread = false;
            }
            Assert.Equal(0, late);
        }

        private class VectorComparer : IEqualityComparer<Vector3>
        {
            private readonly float _tolerance;

            public VectorComparer(int digits)
            {
                // digits 2 gives 0.01 and digits 4 gives 0.0001.
                _tolerance = (float)Math.Pow(10, -digits);
            }

            public bool Equals(Vector3 a, Vector3 b)
            {
                // Compares by the length of the difference, so the test is against a sphere rather
                // than per component.
                return (a - b).Length() < _tolerance;
            }

            public int GetHashCode(Vector3 v)
            {
                // A constant hash sends every comparison to Equals. A tolerance match is not
                // transitive, so no real hash could agree with it.
                return 0;
            }
        }

        /// <summary>A container that keeps its entries as given, value types boxed.</summary>
        private class Bag : Dictionary<string, object>, IPropertyContainer
        {
            public IEnumerable<string> PropertyNames
            {
                // Entry names come straight from the dictionary keys, so the wrapper gets one name
                // per entry in the dictionary's order.
                get { return Keys; }
            }
        }

        [Fact]
        public void WrapperPropertiesReadAndWriteTheContainersEntriesThroughTheCallbacks()
        {
            PostProcess bloom = new PostProcess("Bloom");
            bloom["Strength"] = "0.5";
            List<string> calls = new List<string>();
            // Logs each attempt and returns false only for "refused", which vetoes that set.
            ObjectWrappeerBuilder.PrevSet prevSet = (name, value) => { calls.Add("pre " + name + "=" + value); return !"refused".Equals(value); };
            ObjectWrappeerBuilder.PostSet postSet = (name, value) => calls.Add("post " + name + "=" + value);
            object wrapper = ObjectWrappeerBuilder.Build(bloom, prevSet, postSet);
            System.Reflection.PropertyInfo strength = wrapper.GetType().GetProperty("Strength");

            // The property's type follows the stored value: string here, and float and int for the
            // Bag below.
            Assert.Equal(typeof(string), strength.PropertyType);
            Assert.Equal("0.5", strength.GetValue(wrapper));
            strength.SetValue(wrapper, "0.75");
            // The vetoed set reaches prevSet only. postSet never sees it and the entry keeps 0.75,
            // as the asserts show.
            strength.SetValue(wrapper, "refused");

            Assert.Equal("0.75", bloom["Strength"]);
            Assert.Equal("0.75", strength.GetValue(wrapper));
            Assert.Equal(new[] { "pre Strength=0.75", "post Strength=0.75", "pre Strength=refused" }, calls);

            Bag numbers = new Bag { { "Radius", 1.5f }, { "Passes", 3 } };
            object numberWrapper = ObjectWrappeerBuilder.Build(numbers, prevSet, postSet);
            System.Reflection.PropertyInfo radius = numberWrapper.GetType().GetProperty("Radius");
            System.Reflection.PropertyInfo passes = numberWrapper.GetType().GetProperty("Passes");

            Assert.Equal(typeof(float), radius.PropertyType);
            Assert.Equal(1.5f, radius.GetValue(numberWrapper));
            Assert.Equal(3, passes.GetValue(numberWrapper));
            radius.SetValue(numberWrapper, 4f);
            passes.SetValue(numberWrapper, 7);

            Assert.Equal(4f, numbers["Radius"]);
            Assert.Equal(7, passes.GetValue(numberWrapper));
            // Skips the three calls logged for Strength. String concatenation prints 4f as "4".
            Assert.Equal(new[] { "pre Radius=4", "post Radius=4", "pre Passes=7", "post Passes=7" }, calls.GetRange(3, 4));
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // Four decimal digits: vectors match when they are less than 0.0001 apart.
            Assert.Equal(expected, actual, new VectorComparer(4));
        }

        [Fact]
        public void TheStartsCameraMatchesItsLookAtAndTheEnginesViewState()
        {
            using (TestWorld world = new TestWorld())
            {
                // Runs one frame with no scene file, only to get the program's starting camera.
                Camera3D camera = world.Run(null, 1).Camera;

                // The start: eye (-10,0,2) looking along +X with +Z up; its right is -Y.
                Matrix view = camera.GetViewMatrix();
                AssertNear(Vector3.Zero, Vector3.Transform(new Vector3(-10, 0, 2), view));
                AssertNear(new Vector3(0, 0, -10), Vector3.Transform(new Vector3(0, 0, 2), view));
                // The point is (3,-1,1) from the eye. 3 ahead gives z -3, -1 along Y is 1 to the
                // right, and 1 along Z is 1 up.
                AssertNear(new Vector3(1, 1, -3), Vector3.Transform(new Vector3(-7, -1, 3), view));
                AssertNear(Vector3.Zero, camera.GetEularAngles());

                // A point on the top edge of the view cone at the near plane lands at y/w = 1, depth 0.
                Matrix proj = camera.GetProjMatrix();
                float near = camera.NearPlane, top = near * (float)Math.Tan(camera.FieldOfView / 2);
                Vector3 p = Vector3.Transform(new Vector3(0, top, -near), proj);
                // Vector3.Transform drops w. For this projection w equals the view-space distance,
                // which is near at this point.
                float w = near;
                Assert.Equal(1.0f, p.Y / w, 4);
                Assert.Equal(0.0f, p.Z / w, 4);

                ViewState state = new ViewState();
                EngineX.CameraState cam;
                cam.eye = camera.Position;
                cam.dir = camera.Direction;
                cam.up = camera.Up;
                cam.fovy = camera.FieldOfView;
                cam.aspect = camera.AspectRatio;
                cam.proj = proj;
                EngineX.BuildViewStateFromCameraState(ref state, cam);
                // Exact equality: the view state must yield the very matrix the camera computes.
                Assert.Equal(camera.GetViewProjectionMatrix(), state.viewProj);

                // Turned to look along -Y (heading -90 degrees, 30 degrees down): a billboard's +Y
                // row turns to the heading.
                camera.SetDirection(new Vector3(0, -1, -(float)Math.Tan(Math.PI / 6)), Vector3.UnitZ);
                // The angles come back as heading -pi/2, pitch pi/6 for looking down, and roll 0.
                AssertNear(new Vector3(-MathHelper.PiOver2, (float)Math.PI / 6, 0), camera.GetEularAngles());
                AssertNear(-Vector3.UnitY, Vector3.TransformNormal(Vector3.UnitY, camera.GetBillboardRotationMatrix()));
            }
        }

        [Fact]
        public void PathSelectionFollowsTheFirstMatchOfEachSegmentAndCollectsTheLast()
        {
            using (TestWorld world = new TestWorld())
            {
                SceneWriter scene = new SceneWriter();
                // Tree: g holds two actors named "a". The first holds c, d and c, and the second
                // holds one c.
                scene.Actors.Add(SceneWriter.Group("g")
                    .Add(SceneWriter.Group("a").Add(SceneWriter.Group("c")).Add(SceneWriter.Group("d")).Add(SceneWriter.Group("c")))
                    .Add(SceneWriter.Group("a").Add(SceneWriter.Group("c"))));
                Engine.Scene.Scene s = world.Run(WriteScene(world, scene), 1).Engine.Scene;
                // Root's child 0 is g, and g's child 0 is the first "a".
                IActor firstA = s.RootActor.GetChild(0).GetChild(0);

                List<IActor> found = s.SelectActors(null, "g/a/c");
                // "g" and "a" resolve to their first match only, so the c under the second "a" is
                // left out. The last segment collects both c's of the first "a".
                Assert.Equal(new[] { firstA.GetChild(0), firstA.GetChild(2) }, found);
                Assert.Same(firstA.GetChild(0), s.SelectSingleActor(null, "g\\a\\c"));
                // A non-null start resolves the path from that actor instead.
                Assert.Same(firstA.GetChild(1), s.SelectSingleActor(firstA, "d"));
                // A missing middle segment gives an empty list. A missing last segment gives null
                // from SelectSingleActor.
                Assert.Empty(s.SelectActors(null, "g/x/c"));
                Assert.Null(s.SelectSingleActor(null, "g/a/x"));

                List<IActor> all = new List<IActor>();
                s.GetActorsByName("c", null, true, all);
                Assert.Equal(3, all.Count);
                // Without recursion nothing is found from a null start. With recursion the first c
                // in tree order is returned.
                Assert.Null(s.GetActorByName("c", null, false));
                Assert.Same(firstA.GetChild(0), s.GetActorByName("c", null, true));
            }
        }

        [Fact]
        public void FacingAndBindingToTheCameraReachTheRenderedTransform()
        {
            using (TestWorld world = new TestWorld())
            {
                WriteSpinner(world);
                SceneWriter scene = new SceneWriter();
                scene.Actors.Add(Spinner("Face", Matrix.CreateTranslation(5, 1, 0)));
                scene.Actors.Add(Spinner("Bound", Matrix.CreateTranslation(0, 0, -1)));
                Engine.Scene.Scene s = world.Run(WriteScene(world, scene), 3, pr =>
                {
                    ((RenderableActor)pr.Engine.Scene.SelectSingleActor(null, "Face")).FaceToCamera = FaceToCameraType.Camera;
                    ((RenderableActor)pr.Engine.Scene.SelectSingleActor(null, "Bound")).BindToCamera = true;
                }).Engine.Scene;

                // The start's camera looks along +X with +Z up: local X turns to the camera's
                // right (-Y), Y to up, Z back toward the camera (-X).
                Matrix facing = ((RenderableActor)s.SelectSingleActor(null, "Face")).Renderable.GetTransform();
                Matrix expected = Matrix.Identity;
                // Each row is where a local axis goes: row 1 is local X, row 2 is Y and row 3 is
                // Z.
                expected.M11 = 0; expected.M12 = -1;
                expected.M22 = 0; expected.M23 = 1;
                expected.M31 = -1; expected.M33 = 0;
                expected.Translation = new Vector3(5, 1, 0);
                Assert.Equal(expected, facing);
                Matrix bound = ((RenderableActor)s.SelectSingleActor(null, "Bound")).Renderable.GetTransform();
                // This is the start eye (-10,0,2) plus the actor's own offset (0,0,-1), with no
                // rotation.
                Assert.Equal(Matrix.CreateTranslation(-10, 0, 1), bound);
            }
        }

        [Fact]
        public void TheLightmapCollectorKeepsEveryReferenceAndStartsAfreshOnANewCount()
        {
            LightmapReferenceCollector collector = new LightmapReferenceCollector();
            // Two lists, indices 0 and 1.
            collector.SetLightmapCount(2);
            for (int i = 0; i < 6; i++)
            {
                // Six references to lightmap 1, values 10 to 15, so position 5 holds 15.
                collector.AddIndex(1, 10 + i);
            }
            collector.AddIndex(0, 7);

            Assert.Equal(6, collector.GetLightmapReferenceCount(1));
            Assert.Equal(15, collector.GetLightmapReference(1, 5));
            Assert.Equal(7, collector.GetLightmapReference(0, 0));

            // A new count replaces all lists. Lightmap 1 loses its six references, and indices
            // past the old count start empty.
            collector.SetLightmapCount(20);
            Assert.Equal(20, collector.LightMapCount);
            Assert.Equal(0, collector.GetLightmapReferenceCount(1));
            Assert.Equal(0, collector.GetLightmapReferenceCount(19));
        }
    }
}
