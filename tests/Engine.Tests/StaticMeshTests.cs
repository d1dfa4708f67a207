/*
 * Tests write models, materials, effect variants and renderable descriptions into a scratch
 * TestWorld, sometimes place them with a scene file, and run the program for a few frames. They
 * then read back what the static mesh renderable, the model data and the graphics device report.
 * Assets must be written before world.Run, because the effect table is read when the device is
 * created. Checks that need the live engine but no scene run in the loaded callback. Each test
 * uses its own mesh name, because the StaticMesh creator caches templates by name for the whole
 * run.
 */
using System;
using System.Linq;
using Engine.Animation;
using Engine.Base;
using Engine.Scene;
using com.talrerex.HurricaneXOL.Base;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class StaticMeshTests
    {
        /// <summary>
        /// Node "Base" (a quad) with child "Arm" (a quad) whose position goes from (0,0,1) at tick 0 to
        /// (0,0,5) at tick 1000, both quads with the one material.
        /// </summary>
        private static A3DFile ArmModel(string mtl)
        {
            A3DFile model = A3DWriter.NewFile();
            A3DWriter.AddNode(model, "Base", -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(model, "Arm", 0, 0, 1, 1, new Vector3(0, 0, 1), Quaternion.Identity, Vector3.One);
            // Both meshes use material index 0, so the single mtl entry serves the two quads.
            model.meshDatas = new[] { TestAssets.QuadMesh(0), TestAssets.QuadMesh(0) };
            model.mtls = new[] { mtl };
            // The track keys z = 1 at tick 0 and z = 5 at tick 1000, so the arm sits at z = 1 + 4
            // * tick / 1000: tick 250 gives 2, tick 500 gives 3 and tick 750 gives 4.
            model.animDatas = new[] { A3DWriter.Anim(2, 0, new[] { 0, 1000 }, new[] { new Vector3(0, 0, 1), new Vector3(0, 0, 5) },
                new[] { Quaternion.Identity, Quaternion.Identity }, new[] { Vector3.One, Vector3.One }) };
            return model;
        }

        /// <summary>
        /// Writes the arm model with its material named name + "_mtl", and an rdb asking for the
        /// box and sphere bounds to be computed from the geometry; returns the name that the scene
        /// and the factory take.
        /// </summary>
        private static string ArmMesh(TestWorld world, string name, bool instanced = false)
        {
            return TestAssets.StaticMesh(world, name, ArmModel(name + "_mtl"),
                "<bound><aabb auto_compute=\"true\"/><sphere auto_compute=\"true\"/></bound>", instanced);
        }

        /// <summary>
        /// Every call writes the same scene path, so a later call replaces the earlier scene; the
        /// returned path is absolute under the world's root.
        /// </summary>
        private static string WriteScene(TestWorld world, params SceneWriter.Actor[] actors)
        {
            SceneWriter scene = new SceneWriter();
            scene.Actors.AddRange(actors);
            world.Write("data/scenes/test.scene", scene.ToBytes());
            return world.PathOf("data/scenes/test.scene");
        }

        /// <summary>
        /// Fetches an actor placed by the scene and casts it down to its static mesh; a missing
        /// actor or one of another kind ends in an exception, not a null.
        /// </summary>
        private static StaticMeshRenderable Mesh(TestProgram p, string actor)
        {
            return (StaticMeshRenderable)((RenderableActor)p.Engine.Scene.GetActorByName(actor, null, true)).Renderable;
        }

        [Fact]
        public void AStaticMeshPlacedByASceneFileAnimatesItsNodesAndDraws()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = ArmMesh(world, "sm_job");
                string scene = WriteScene(world, SceneWriter.Renderable("box", "StaticMesh", name, Matrix.CreateTranslation(5, 0, 0)));

                // The check below expects each frame to advance the animation by 1/60 s, so six
                // frames give 0.1 s.
                TestProgram p = world.Run(scene, 6);

                StaticMeshRenderable mesh = Mesh(p, "box");
                float time = mesh.StaticAnimationController.GetCurrentTime();
                Assert.Equal(6 / 60.0f, time, 3);
                Vector3 arm = mesh.GetAttachPointGlobalTransform(mesh.GetNodeIndexByName("Arm", 0)).Translation;
                // The arm's x comes from the actor's translation of 5, and its z truncates the
                // time to whole ticks: 0.1 s gives tick 100 and z = 1 + 4 * 100 / 1000 = 1.4.
                Assert.Equal(new Vector3(5, 0, 1 + 4 * (int)(time * 1000) / 1000.0f), arm);
                AABB bound;
                // The bound covers the two quads at the node heights given to AddNode, z 0 and 1,
                // not the arm's animated 1.4, shifted by x 5: x runs 4.5 to 5.5 and y -0.5 to 0.5.
                mesh.GetAABB(out bound);
                Assert.Equal(new Vector3(4.5f, -0.5f, 0), bound.min);
                Assert.Equal(new Vector3(5.5f, 0.5f, 1), bound.max);
                // Each frame: the two submeshes, then the copy of the scene to the screen.
                Assert.Equal(6 * 3, p.GraphicsDevice.DrawCallCount);
            }
        }

        [Fact]
        public void EachPlayModeGivesTheKeyedNodeTransformAtAKnownTime()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = ArmMesh(world, "sm_modes");
                // No scene is loaded; the mesh is built straight from the factory inside the
                // loaded callback, after LoadContent.
                world.Run(null, 1, p =>
                {
                    StaticMeshRenderable mesh = (StaticMeshRenderable)RenderableFactory.Instance.Create(
                        RenderableFactory.Instance.StaticMeshCreatorID, name, p.ResourceManager);
                    // Restarts the controller in the given mode, advances it by the given seconds,
                    // evaluates the nodes and returns the arm's z, so each assertion below reads
                    // one play mode.
                    Func<Action<AnimationTimeController>, float, float> arm = (play, seconds) =>
                    {
                        mesh.StaticAnimationController.Stop();
                        play(mesh.StaticAnimationController);
                        mesh.Update(seconds);
                        mesh.Evaluate();
                        return mesh.GetAttachPointGlobalTransform(mesh.GetNodeIndexByName("Arm", 0)).Translation.Z;
                    };

                    // z = 1 is the tick 0 key: the half second of update moves nothing until
                    // Freeze(false).
                    Assert.Equal(1, arm(c => c.PlayForwardLoop(), 0.5f), 3);   // created frozen
                    mesh.Freeze(false);
                    Assert.Equal(2, arm(c => c.PlayForwardLoop(), 1.25f), 3);  // wraps to tick 250
                    Assert.Equal(5, arm(c => c.PlayForwardClamp(), 1.25f), 3); // holds the last key
                    // Backward play counts down from the last key, so 0.25 s back from tick 1000
                    // gives z = 4.
                    Assert.Equal(4, arm(c => c.PlayBackwardLoop(), 0.25f), 3); // tick 750
                    // Three seconds backward runs past tick 0 and clamps there, so z = 1.
                    Assert.Equal(1, arm(c => c.PlayBackwardClamp(), 3), 3);
                    // PlayStatic pins the time at tick 500, so z = 3 whatever the 0.25 s update
                    // adds.
                    Assert.Equal(3, arm(c => c.PlayStatic(0.5f), 0.25f), 3);
                    // Sections are given in seconds of 4800 ticks: 240..480, and 240 + 300 wraps to 300.
                    Assert.Equal(2.2f, arm(c => c.PlaySectionLoop(0.05f, 0.1f), 0.3f), 1);
                    // The loop above lands on tick 300, so z = 1 + 4 * 0.3 = 2.2; clamped, 240 +
                    // 300 = 540 stops at the section end 480, so z = 1 + 4 * 0.48 = 2.92.
                    Assert.Equal(2.92f, arm(c => c.PlaySectionClamp(0.05f, 0.1f), 0.3f), 1);
                    // A clone plays the same section: 0.24 + 0.3 wraps to 0.3 seconds.
                    mesh.StaticAnimationController.PlaySectionLoop(0.05f, 0.1f);
                    // The clone is taken after PlaySectionLoop, so it carries that section, and it
                    // is advanced on its own.
                    AnimationTimeController clone = mesh.StaticAnimationController.Clone();
                    clone.Update(0.3f);
                    Assert.Equal(0.3f, clone.GetCurrentTime(), 3);
                });
            }
        }

        [Fact]
        public void AMeshBeyondALodDistanceDrawsThatLodsModel()
        {
            using (TestWorld world = new TestWorld())
            {
                // A one-node model of a single triangle with three positions, no index list, no
                // normals or uv, and its own material.
                A3DFile triangle = A3DWriter.NewFile();
                A3DWriter.AddNode(triangle, "Root", -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
                triangle.meshDatas = new[] { A3DWriter.Mesh(0, 3, new ushort[0],
                    A3DWriter.Channel(VertexDataSemantic.POSITION, VertexDataType.FLOAT3, 0, 0, 0, 1, 0, 0, 0, 1, 0)) };
                triangle.mtls = new[] { "sm_lod1_mtl" };
                // Written as a static mesh of its own so that its material file and effect
                // variants exist when the LOD draws it.
                TestAssets.StaticMesh(world, "sm_lod1", triangle);
                // The default quad mesh, whose rdb switches to the triangle model beyond a
                // distance of 30.
                string name = TestAssets.StaticMesh(world, "sm_lod0", null, "<lods><lod model=\"data/models/sm_lod1.a3d\" dist=\"30\"/></lods>");
                // The camera stands at x = -10: the near quad is 10 away, the far one 50.
                string scene = WriteScene(world,
                    SceneWriter.Renderable("near", "StaticMesh", name, Matrix.CreateTranslation(0, 0, 2)),
                    SceneWriter.Renderable("far", "StaticMesh", name, Matrix.CreateTranslation(40, 0, 2)));

                // At 10 away the near copy is under the LOD distance of 30 and draws the quad; at
                // 50 the far copy is past it and draws the triangle.
                TestProgram p = world.Run(scene, 1);

                // The quad (2 triangles), the triangle, and the copy to the screen (2 triangles).
                Assert.Equal(5, p.GraphicsDevice.PrimitiveCount);
            }
        }

        [Fact]
        public void CopiesOfASmallMeshDrawInstancedAndCopiesOfALargeOneOneByOne()
        {
            using (TestWorld world = new TestWorld())
            {
                // The default quad, with an instanced material.
                string small = TestAssets.StaticMesh(world, "sm_small", null, "", true);
                A3DFile large = A3DWriter.NewFile();
                A3DWriter.AddNode(large, "Root", -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
                // 9003 unindexed vertices, all at the origin, make this mesh large by vertex
                // count.
                large.meshDatas = new[] { A3DWriter.Mesh(0, 9003, new ushort[0],
                    A3DWriter.Channel(VertexDataSemantic.POSITION, VertexDataType.FLOAT3, new float[9003 * 3])) };
                large.mtls = new[] { "sm_large_mtl" };
                // This material is marked instanced too, so the difference in draw calls comes
                // from the mesh, not the material flag.
                string big = TestAssets.StaticMesh(world, "sm_large", large, "", true);
                string scene = WriteScene(world,
                    SceneWriter.Renderable("s1", "StaticMesh", small, Matrix.CreateTranslation(0, 1, 0)),
                    SceneWriter.Renderable("s2", "StaticMesh", small, Matrix.CreateTranslation(0, 2, 0)),
                    SceneWriter.Renderable("l1", "StaticMesh", big, Matrix.CreateTranslation(0, -1, 0)),
                    SceneWriter.Renderable("l2", "StaticMesh", big, Matrix.CreateTranslation(0, -2, 0)));

                TestProgram p = world.Run(scene, 1);

                // One draw for both small copies, one for each large copy, and the copy to the screen.
                Assert.Equal(4, p.GraphicsDevice.DrawCallCount);
                // Variant (1 << 18) | 2 is EmitColor with Instance and no lighting bits; each of
                // its two MatrixArrayCol1 entries has the y translation of one copy in W, and they
                // are sorted because the test fixes no instance order.
                Vector4[] translations = p.DeviceManager.EffectManager.GetEffectByName("TestMesh_" + ((1 << 18) | 2))
                    .GetParameterBySemantic("MatrixArrayCol1").GetValueVector4Array(2);
                Assert.Equal(new[] { 1.0f, 2.0f }, new[] { translations[0].W, translations[1].W }.OrderBy(y => y));
            }
        }

        [Fact]
        public void TheFactoryFindsRdbFilesAndGivesNullForAMissingRdbOrModel()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = TestAssets.StaticMesh(world, "sm_factory");
                world.Write("data/renderables/StaticMesh/sm_nomodel.rdb", "<root model=\"data/models/none.a3d\"/>");
                // An rdb directly under data/renderables, outside the StaticMesh folder, pointing
                // at a model that exists.
                world.Write("data/renderables/sm_sniffed.rdb", "<root model=\"data/models/sm_factory.a3d\"/>");
                world.Run(null, 1, p =>
                {
                    RenderableFactory factory = RenderableFactory.Instance;
                    // The same kind of template is reached by creator type and name, by the rdb
                    // path without its extension and, for the file outside the type folder, by
                    // bare name.
                    Assert.IsType<StaticMeshRenderable>(factory.Create("StaticMesh", name, p.ResourceManager));
                    Assert.IsType<StaticMeshRenderable>(factory.Create("data/renderables/StaticMesh/" + name, p.ResourceManager, false));
                    Assert.IsType<StaticMeshRenderable>(factory.Create("sm_sniffed", p.ResourceManager, false));
                    // A missing rdb gives null through either overload.
                    Assert.Null(factory.Create("StaticMesh", "sm_none", p.ResourceManager));
                    Assert.Null(factory.Create("sm_none", p.ResourceManager, false));
                    // An rdb whose model file is missing also gives null, and the resource manager
                    // holds no model under that path.
                    Assert.Null(factory.Create("StaticMesh", "sm_nomodel", p.ResourceManager));
                    Assert.Null(p.ResourceManager.GetModelDataByName("data/models/none.a3d"));
                });
            }
        }

        [Fact]
        public void SubmeshesAreNamedAfterTheirOwnNodesInADepthFirstFile()
        {
            // File order Root, A, A1 (under A), B (under Root); breadth order Root, A, B, A1.
            A3DFile file = A3DWriter.NewFile();
            A3DWriter.AddNode(file, "Root", -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(file, "A", 0, -1, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(file, "A1", 1, -1, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(file, "B", 0, -1, 1, 2, Vector3.Zero, Quaternion.Identity, Vector3.One);
            // Three quads with no material; the counts given to AddNode make Root own one of them
            // and B two, as the keys below show.
            file.meshDatas = new[] { TestAssets.QuadMesh(-1), TestAssets.QuadMesh(-1), TestAssets.QuadMesh(-1) };

            // Built straight from the file, with no world or running program.
            ModelData model = ModelData.FromA3DFile(file, "data/models/tree.a3d", -1, null);

            // B's two submeshes take its name with an index suffix; A and A1 own none.
            Assert.Equal(new[] { "B-<0>", "B-<1>", "Root" }, model.subMeshes.Keys.OrderBy(k => k));
            // The second of B's submeshes points at B's node, although breadth order differs from
            // file order.
            Assert.Equal(model.GetNodeIndexByName("B"), model.subMeshes["B-<1>"].nodeIndex);
            // The lookup takes the submesh name and gives its place in meshDatas, 2.
            Assert.Equal(2, model.GetMeshIndexByNodeName("B-<1>"));
        }

        [Fact]
        public void EachMaterialDrawsWithItsOwnEffectTemplate()
        {
            using (TestWorld world = new TestWorld())
            {
                // Two meshes that differ only in the effect template their material names.
                string first = TestAssets.StaticMesh(world, "sm_template_a", null, "", false, "TemplateA");
                string second = TestAssets.StaticMesh(world, "sm_template_b", null, "", false, "TemplateB");
                string scene = WriteScene(world,
                    SceneWriter.Renderable("a", "StaticMesh", first, Matrix.CreateTranslation(0, 1, 0)),
                    SceneWriter.Renderable("b", "StaticMesh", second, Matrix.CreateTranslation(0, -1, 0)));

                TestProgram p = world.Run(scene, 1);

                foreach (string template in new[] { "TemplateA", "TemplateB" })
                {
                    // Each template's plain emissive variant, 1 << 18 with no extra bits, holds
                    // the EmitColor of 1,1,1,1 from the material file.
                    Assert.Equal(Vector4.One, p.DeviceManager.EffectManager.GetEffectByName(template + "_" + (1 << 18))
                        .GetParameterBySemantic("EmitColor").GetValueVector4());
                }
            }
        }

        [Fact]
        public void AnAabbRenderableDrawsTheBoundOfAnActor()
        {
            using (TestWorld world = new TestWorld())
            {
                string name = ArmMesh(world, "sm_bound");
                string scene = WriteScene(world, SceneWriter.Renderable("box", "StaticMesh", name, Matrix.Identity));

                // The callback runs before the first frame, so the box drawn in that frame uses
                // the bound read at load.
                TestProgram program = world.Run(scene, 1, p =>
                {
                    AABB bound;
                    Mesh(p, "box").GetAABB(out bound);
                    AABBRenderable box = new AABBRenderable(p.ResourceManager);
                    box.SetAABB(bound.min, bound.max);
                    // Attached under an actor that joins the scene afterwards, as a subtree.
                    BaseActor holder = new BaseActor();
                    new RenderableActor(box).AttachTo(holder, -1);
                    holder.AttachTo(p.Engine.Scene.RootActor, -1);
                });

                // The two submeshes, the 12 edges of the box, and the copy to the screen.
                Assert.Equal(4, program.GraphicsDevice.DrawCallCount);
                // Four triangles for the two quads, 12 line segments for the box edges, and two
                // triangles for the copy to the screen.
                Assert.Equal(4 + 12 + 2, program.GraphicsDevice.PrimitiveCount);
            }
        }
    }
}
