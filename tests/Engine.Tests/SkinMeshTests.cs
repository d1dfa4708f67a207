/*
 * Tests skinned meshes and skeleton animation. Helpers build a two-bone skeleton clip and a
 * three-vertex skinned triangle in memory. They write these, with effects, materials, a skeleton
 * definition and an .rdb description, into a TestWorld. Scene tests then run a "Hero" actor for
 * some frames and check bone transforms, effect parameters uploaded by the draw, and draw call
 * counts. RunHero can pass each frame's SkinMeshRenderable to a callback so a test can change the
 * avatar between frames. Other tests drive SkeletonAnimationInstance or a loaded skin mesh
 * directly, without running a scene.
 */
using System;
using System.IO;
using Engine.Animation;
using Engine.Base;
using Engine.Device;
using Engine.Scene;
using com.talrerex.HurricaneXOL.Engine;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class SkinMeshTests
    {
        /// <summary>
        /// Each of the three arrays has one float4 per bone. Entry i of array c gives output
        /// coordinate c of bone i as a dot product with (x, y, z, 1), which is how the first test
        /// reads the palette back.
        /// </summary>
        private const string SkinFx = "int SkinLinkNum : SkinLinkNum; float4 MatrixArrayCol0[72] : MatrixArrayCol0; " +
            "float4 MatrixArrayCol1[72] : MatrixArrayCol1; float4 MatrixArrayCol2[72] : MatrixArrayCol2;";

        /// <summary>
        /// A skeleton clip: bone "Root" at the origin turned rootDeg about Z, bone "Arm" one unit
        /// along X under it, turned armDeg[j] about Z at times[j] (4800 ticks a second).
        /// </summary>
        private static A3DFile Clip(float rootDeg, int[] times, params float[] armDeg)
        {
            A3DFile file = A3DWriter.NewFile();
            // Root has parent -1, so it is the top of the hierarchy. Arm below names parent 0,
            // Root, and sits one unit along X as its bind pose.
            A3DWriter.AddNode(file, "Root", -1, 0, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
            A3DWriter.AddNode(file, "Arm", 0, 1, 0, 0, Vector3.UnitX, Quaternion.Identity, Vector3.One);
            // Every time needs a matching angle: armDeg shorter than times throws in the loop
            // below.
            Vector3[] armPos = new Vector3[times.Length], armScale = new Vector3[times.Length];
            Quaternion[] armRot = new Quaternion[times.Length];
            for (int j = 0; j < times.Length; j++)
            {
                armPos[j] = Vector3.UnitX;
                armScale[j] = Vector3.One;
                armRot[j] = RotZ(armDeg[j]);
            }
            // Root gets a single key, so its turn is constant whatever times holds. Arm gets one
            // key per entry of times.
            file.animDatas = new[]
            {
                A3DWriter.Anim(1, 0, times, new[] { Vector3.Zero }, new[] { RotZ(rootDeg) }, new[] { Vector3.One }),
                A3DWriter.Anim(times.Length, 0, times, armPos, armRot, armScale),
            };
            return file;
        }

        private static A3DFile Clip(float rootDeg, float armFrom, float armTo)
        {
            // Keys at 0 and 4800 ticks span one second, so Clip(0, 0, 90) has the arm at 45
            // degrees half a second in.
            return Clip(rootDeg, new[] { 0, 4800 }, armFrom, armTo);
        }

        private static Skeleton Skeleton(float armFrom, float armTo)
        {
            // Root is left unturned, so only the arm moves in these skeletons.
            return Engine.Animation.Skeleton.FromA3DFile(Clip(0, armFrom, armTo), false);
        }

        private static Quaternion RotZ(float degrees)
        {
            return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.ToRadians(degrees));
        }

        private static float Degrees(Matrix m)
        {
            // Reads the turn about Z from the first row of the matrix: RotZ(90) has M11 = 0 and
            // M12 = 1, giving 90. The result lies in (-180, 180], so 112.5 and -45 both come back
            // as written.
            return (float)(Math.Atan2(m.M12, m.M11) * 180 / Math.PI);
        }

        /// <summary>
        /// A skinned triangle on node nodeName: v0 (0,0,0) on Root, v1 (2,0,0) on Arm, v2 (1,1,0)
        /// half on each (bind pose: Arm at (1,0,0)). linkNum -1 stores 1, 1, 2 links per vertex;
        /// otherwise every vertex has linkNum links, padded with zero weights.
        /// </summary>
        private static A3DFile Model(string nodeName, int linkNum, string mtl)
        {
            A3DFile file = A3DWriter.NewFile();
            A3DWriter.AddNode(file, nodeName, -1, -1, 0, 1, Vector3.Zero, Quaternion.Identity, Vector3.One);
            // Positions are (0,0,0), (2,0,0) and (1,1,0), and every normal is (0,0,1).
            A3DFile.MeshData mesh = A3DWriter.Mesh(0, 3, new ushort[] { 0, 1, 2 },
                A3DWriter.Channel(VertexDataSemantic.POSITION, VertexDataType.FLOAT3, 0, 0, 0, 2, 0, 0, 1, 1, 0),
                A3DWriter.Channel(VertexDataSemantic.NORMAL, VertexDataType.FLOAT3, 0, 0, 1, 0, 0, 1, 0, 0, 1));
            // Bones are matched to the skeleton by name hash. Arm's inverse bind matrix moves
            // (2,0,0) to (1,0,0) in Arm space, so turning Arm 90 degrees at (1,0,0) puts that
            // vertex at (1,1,0).
            mesh.skinBones = new[]
            {
                new SkinBone { boneID = Utility.GetStringHash("Root"), initInvTM = Matrix.Identity },
                new SkinBone { boneID = Utility.GetStringHash("Arm"), initInvTM = Matrix.CreateTranslation(-1, 0, 0) },
            };
            // Link indices point into skinBones above (0 is Root, 1 is Arm), not into the
            // skeleton.
            SkinLink[][] links = { new[] { Link(0, 1) }, new[] { Link(1, 1) }, new[] { Link(0, 0.5f), Link(1, 0.5f) } };
            mesh.linkNum = linkNum;
            mesh.skinLinks = new SkinLink[0];
            for (int v = 0; v < 3; v++)
            {
                // A fixed linkNum also truncates. With linkNum 1, vertex 2 keeps only its Root
                // link, at weight 0.5.
                for (int k = 0; k < (linkNum < 0 ? links[v].Length : linkNum); k++)
                {
                    // Padding links point at bone 0 with weight 0, so they add nothing to the
                    // blended position.
                    mesh.skinLinks = A3DWriter.Append(mesh.skinLinks, k < links[v].Length ? links[v][k] : Link(0, 0));
                }
            }
            // Per-vertex counts are stored only for the variable layout (linkNum -1). The fixed
            // layout relies on linkNum alone.
            mesh.skinVertsLinkNums = linkNum < 0 ? new[] { 1, 1, 2 } : new int[0];
            file.meshDatas = new[] { mesh };
            file.mtls = new[] { mtl };
            return file;
        }

        private static SkinLink Link(int index, float weight)
        {
            return new SkinLink { index = index, weight = weight };
        }

        /// <summary>
        /// The skin effects (SkinTest hardware and software variants, SkinOther hardware, whose
        /// material is instanced and so drawn in batches), the clips
        /// "still" (Arm at 0), "raise" (Arm 0..90 degrees in one second), "turn" (Root at 90, Arm
        /// 0..90), "poses" (pose samples 0 plain/mirrored at 0/0 degrees, 1 at 90/-90), the
        /// skeleton definition (Root in part "body", Arm in "arm"), the materials and the .rdb
        /// "name" of a two-link model on node "Body" with the given tracks and an alternative
        /// "other" that draws "Body" with the SkinOther material.
        /// </summary>
        private static void WriteSkin(TestWorld world, string name, string tracks)
        {
            // Both materials below name the effect without its suffix, and the tests read back the
            // suffixed effects "SkinTest_1" and "SkinOther_1".
            TestAssets.AddEffect(world, "SkinTest_0", SkinFx);
            TestAssets.AddEffect(world, "SkinTest_1", SkinFx);
            TestAssets.AddEffect(world, "SkinOther_1", SkinFx);
            world.Write("data/skin/skin.mtl", "<material effect=\"SkinTest\" litable=\"false\"/>");
            world.Write("data/skin/other.mtl", "<material effect=\"SkinOther\" litable=\"false\" bInstance=\"true\"/>");
            TestAssets.WriteModel(world, "data/skin/still.a3d", Clip(0, 0, 0));
            TestAssets.WriteModel(world, "data/skin/raise.a3d", Clip(0, 0, 90));
            TestAssets.WriteModel(world, "data/skin/turn.a3d", Clip(90, 0, 90));
            // Four keys 100 ticks apart carry arm angles 0, 0, 90 and -90, which form the pose
            // table the motion test picks from.
            TestAssets.WriteModel(world, "data/skin/poses.a3d", Clip(0, new[] { 0, 100, 200, 300 }, 0, 0, 90, -90));
            world.Write("data/skin/def.xml", "<root><part name=\"body\"><bone>Root</bone></part><part name=\"arm\"><bone>Arm</bone></part></root>");
            // The base model is the two-link triangle drawn with material "skin", so SkinTest
            // reports SkinLinkNum 2 for it.
            TestAssets.WriteModel(world, "data/skin/" + name + ".a3d", Model("Body", 2, "skin"));
            // The tracks string is inserted unchanged inside the animation element, so each test
            // chooses its own tracks and play modes.
            world.Write("data/renderables/SkinMesh/" + name + ".rdb",
                "<root type=\"SkinMesh\" model=\"data/skin/" + name + ".a3d\"><bound><aabb max=\"3,3,3\" min=\"-3,-3,-3\"/><sphere radius=\"5\" center=\"0,0,0\"/></bound>" +
                "<alternativeNodes><alternative name=\"other\"><node name=\"Body\" mtl=\"data/skin/other\"/></alternative></alternativeNodes>" +
                "<animation skeleton_def=\"data/skin/def\">" + tracks + "</animation></root>");
        }

        /// <summary>Runs a scene holding actor "Hero" (the .rdb name at (0,0,5)) with a Dummy "Hand" on its attach point 1.</summary>
        private static TestProgram RunHero(TestWorld world, string name, int frames, Action<TestProgram, SkinMeshRenderable, int> frame = null)
        {
            SceneWriter scene = new SceneWriter();
            SceneWriter.Actor hand = SceneWriter.Dummy("Hand", Vector3.One);
            // SortKey 1 hangs the hand on attach point 1, which the first test shows follows the
            // Arm bone.
            hand.SortKey = 1;
            scene.Actors.Add(SceneWriter.Renderable("Hero", "SkinMesh", name, Matrix.CreateTranslation(0, 0, 5)).Add(hand));
            world.Write("data/scenes/" + name + ".scene", scene.ToBytes());
            // The callback receives the frame number starting at 1, as the draws[n - 1] indexing
            // of the avatar test relies on.
            return world.Run(world.PathOf("data/scenes/" + name + ".scene"), frames, null, (p, n) =>
            {
                if (frame != null)
                {
                    // Hero is looked up afresh on every frame. The as cast gives null if its
                    // renderable is not a SkinMeshRenderable.
                    frame(p, Hero(p).Renderable as SkinMeshRenderable, n);
                }
            });
        }

        private static RenderableActor Hero(TestProgram p)
        {
            // The final true searches the whole tree under the root actor, not only its direct
            // children.
            return (RenderableActor)p.Engine.Scene.GetActorByName("Hero", p.Engine.Scene.RootActor, true);
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // Vectors pass when they are within 0.001 in distance, which absorbs float error from
            // matrix products.
            Assert.True((expected - actual).Length() < 1e-3f, "expected " + expected + " but got " + actual);
        }

        [Fact]
        public void AnRdbTrackAnimatesTheBonesTheAttachedActorAndTheSkinnedVertices()
        {
            using (TestWorld world = new TestWorld())
            {
                WriteSkin(world, "skinjob", "<track id=\"raise\" skeleton=\"data/skin/raise.a3d\" play=\"forward_loop\"/>");

                // The asserts below expect the forward_loop clip to be half a second in after
                // these 30 frames.
                TestProgram p = RunHero(world, "skinjob", 30);

                // Half a second into the clip the arm has turned 45 degrees, on top of the actor's place.
                Matrix arm = Hero(p).GetGlobalTransformByAttachPoint(Hero(p).GetAttachPointIndexByName("Arm"));
                Assert.Equal(45, Degrees(arm), 1);
                // Root is unturned, so Arm's bind offset (1,0,0) plus the actor's (0,0,5) gives
                // (1,0,5).
                AssertNear(new Vector3(1, 0, 5), arm.Translation);
                IActor hand = p.Engine.Scene.GetActorByName("Hand", p.Engine.Scene.RootActor, true);
                AssertNear(arm.Translation, hand.GetGlobalTransform().Translation);

                // The bone palette the draw uploaded (columns of the 4x3 matrices) takes vertex
                // (2,0,0), bound to the arm, along.
                StdEffect fx = p.DeviceManager.EffectManager.GetEffectByName("SkinTest_1");
                Vector4[][] cols = new Vector4[3][];
                for (int c = 0; c < 3; c++)
                {
                    // All 72 entries are read, and only bone 1, Arm, is used below.
                    cols[c] = fx.GetParameterBySemantic("MatrixArrayCol" + c).GetValueVector4Array(72);
                }
                // Dots (2,0,0,1) with Arm's three rows. Inverse bind takes the vertex to (1,0,0),
                // the 45 degree turn takes it to (h,h,0), and Arm's place adds (1,0,5).
                Vector3 skinned = new Vector3(2 * cols[0][1].X + cols[0][1].W, 2 * cols[1][1].X + cols[1][1].W, 2 * cols[2][1].X + cols[2][1].W);
                float h = (float)Math.Sqrt(0.5);
                AssertNear(new Vector3(1 + h, h, 5), skinned);
            }
        }

        [Fact]
        public void VariableLinkCountsSkinEachVertexByItsOwnLinksAsStoredOrForced()
        {
            using (TestWorld world = new TestWorld())
            {
                // Both files hold the variable layout (1, 1, 2 links). The second is loaded below
                // with a forced count of 2.
                TestAssets.WriteModel(world, "data/skin/var.a3d", Model("Body", -1, "none"));
                TestAssets.WriteModel(world, "data/skin/forced.a3d", Model("Body", -1, "none"));
                // These are global bone matrices: Root stays put, and Arm is turned 90 degrees
                // about Z at (1,0,0).
                Matrix[] bones = { Matrix.Identity, Matrix.CreateRotationZ(MathHelper.PiOver2) * Matrix.CreateTranslation(1, 0, 0) };
                world.Run(null, 1, p =>
                {
                    // The second lookup passes 2, forcing two links per vertex on a file that
                    // stores counts per vertex. Both must skin alike.
                    foreach (ModelData model in new[] { p.ResourceManager.GetModelDataByName("data/skin/var.a3d"), p.ResourceManager.GetModelDataByName("data/skin/forced.a3d", 2) })
                    {
                        ISkinMesh mesh = model.subMeshes["Body"].skinMesh;
                        BindingInfo binding = mesh.BindToSkeleton(0, new[] { Utility.GetStringHash("Root"), Utility.GetStringHash("Arm") }, new[] { -1, 0 }, -1, 2);
                        Matrix[] palette = new Matrix[2];
                        // Combines each global bone matrix with the mesh's inverse bind matrix
                        // into the palette used for skinning.
                        mesh.SkinCalculator.ApplyInvMatrix(palette, bones, 2, binding.inverseIndices);
                        // 36 bytes hold three vertices of three floats, written at a 12-byte
                        // stride from offset 0.
                        MemoryStream stream = new MemoryStream(new byte[36]);
                        mesh.SkinCalculator.TransformCoordinates(new VertexStreamWriter(stream), 12, 0, palette, binding.bindingData);
                        float[] f = new float[9];
                        Buffer.BlockCopy(stream.ToArray(), 0, f, 0, 36);
                        AssertNear(Vector3.Zero, new Vector3(f[0], f[1], f[2]));
                        AssertNear(new Vector3(1, 1, 0), new Vector3(f[3], f[4], f[5]));
                        // Vertex 2 averages Root's (1,1,0) with Arm's result (0,0,0), since
                        // (1,1,0) becomes (0,1,0) in Arm space and turns to (-1,0,0) before adding
                        // (1,0,0).
                        AssertNear(new Vector3(0.5f, 0.5f, 0), new Vector3(f[6], f[7], f[8]));
                    }
                    // Looked up again without a count, the forced model still reports 2 links per
                    // vertex.
                    Assert.Equal(2, p.ResourceManager.GetModelDataByName("data/skin/forced.a3d").subMeshes["Body"].skinMesh.LinkNum);
                });
            }
        }

        [Fact]
        public void MixTracksCrossFadeByWeightAndAnAdditiveTrackAddsItsWeightedDifference()
        {
            // No world is needed: the instance is updated and evaluated by hand, and
            // Evaluate(2)[1] is Arm's matrix.
            SkeletonAnimationInstance instance = new SkeletonAnimationInstance(null);
            ISkeletonAnimationTrack still = instance.AddAnimationTrack(Skeleton(0, 0));
            ISkeletonAnimationTrack raise = instance.AddAnimationTrack(Skeleton(0, 90));
            // The still track starts at full weight. The raise track is held at its one-second key
            // (90 degrees) with weight 0.
            still.PlayStatic(0, 1);
            raise.PlayStatic(1, 0);
            // Both weights then fade over 0.5 seconds, still's to 0 and raise's to 1.
            still.ChangeTargetWeight(0.5f, 0);
            raise.ChangeTargetWeight(0.5f, 1);

            // A quarter of the fade gives raise weight 0.25, which is 0.25 of 90, or 22.5 degrees.
            // Arm's translation is the same in both clips, so it stays (1,0,0).
            instance.Update(0.125f);
            Matrix arm = instance.Evaluate(2)[1];
            Assert.Equal(22.5f, Degrees(arm), 1);
            AssertNear(Vector3.UnitX, arm.Translation);

            // The fade is complete after 0.5 seconds in all, so only raise's 90 degrees remains.
            instance.Update(0.375f);
            Assert.Equal(90, Degrees(instance.Evaluate(2)[1]), 1);

            // Half of a 45 degree difference on a layer above: 90 + 22.5, and the arm keeps its size.
            ISkeletonAnimationTrack add = instance.AddAnimationTrack(Skeleton(0, 90), false, 1);
            // As a difference track, the clip contributes its change from its first key (0
            // degrees), not its absolute pose.
            add.EnableDifferenceAnimation(true);
            add.SetBlendMode(SkeletonBlendMode.Additive);
            // Held half a second in, the difference is 45 degrees, and weight 0.5 adds 22.5 on top
            // of the 90 below.
            add.PlayStatic(0.5f, 0.5f);
            instance.Update(0.01f);
            arm = instance.Evaluate(2)[1];
            Assert.Equal(112.5f, Degrees(arm), 1);
            // The first row keeps unit length, so the additive blend turns the arm without scaling
            // it.
            Assert.Equal(1, new Vector3(arm.M11, arm.M12, arm.M13).Length(), 3);
            AssertNear(Vector3.UnitX, arm.Translation);
        }

        [Fact]
        public void LoopWrapsClampHoldsTheLastKeyAndAOncePlayEndsAndReplays()
        {
            // Three instances share one clip and one 1.25-second step, so only the play mode
            // differs between them.
            SkeletonAnimationInstance loop = new SkeletonAnimationInstance(null), clamp = new SkeletonAnimationInstance(null), once = new SkeletonAnimationInstance(null);
            loop.AddAnimationTrack(Skeleton(0, 90)).PlayForwardLoop(0, 1);
            clamp.AddAnimationTrack(Skeleton(0, 90)).PlayForwardClamp(0, 1);
            ISkeletonAnimationTrack onceTrack = once.AddAnimationTrack(Skeleton(0, 90));
            onceTrack.PlayForward(0, 0, 1);
            foreach (SkeletonAnimationInstance instance in new[] { loop, clamp, once })
            {
                // The step runs a quarter second past the clip's one-second end.
                instance.Update(1.25f);
            }

            // Looping wraps to 0.25 seconds, which is a quarter of 90 degrees.
            Assert.Equal(22.5f, Degrees(loop.Evaluate(2)[1]), 1);
            Assert.Equal(90, Degrees(clamp.Evaluate(2)[1]), 1);
            // A play-once track is inactive after passing the end.
            Assert.False(onceTrack.Active);

            // Played backward again it starts from the end: a quarter second in, 67.5 degrees.
            onceTrack.PlayBackward(0, 0, 1);
            // Backward play starts at 1 second, so a quarter second in reads the clip at 0.75
            // seconds.
            once.Update(0.25f);
            Assert.Equal(67.5f, Degrees(once.Evaluate(2)[1]), 1);
        }

        [Fact]
        public void ASubTrackOverlaysOnlyTheBonesOfTheDefinitionsWeightedParts()
        {
            using (TestWorld world = new TestWorld())
            {
                // The turn clip turns Root 90 degrees and, held at its end, the Arm another 90.
                // Its subweights keep only the "arm" part.
                WriteSkin(world, "skindef", "<track id=\"still\" skeleton=\"data/skin/still.a3d\" play=\"forward_loop\"/>" +
                    "<track id=\"turn\" skeleton=\"data/skin/turn.a3d\" sub=\"true\" blend_mode=\"overlay\" play=\"static\" percent=\"1\">" +
                    "<subweight group=\"body\" value=\"0\"/><subweight group=\"arm\" value=\"1\"/></track>");

                TestProgram p = RunHero(world, "skindef", 2);

                // Attach point 0 follows Root, which keeps still's 0 because part "body" has
                // weight 0. Had it counted, Root would read 90 and Arm 180.
                Assert.Equal(0, Degrees(Hero(p).GetGlobalTransformByAttachPoint(0)), 1);
                // Arm takes turn's 90 degrees on top of Root's 0.
                Assert.Equal(90, Degrees(Hero(p).GetGlobalTransformByAttachPoint(1)), 1);
            }
        }

        [Fact]
        public void AnAvatarPartDrawsWithItsOwnMaterialUntilItIsRemoved()
        {
            using (TestWorld world = new TestWorld())
            {
                WriteSkin(world, "skinavatar", "<track id=\"still\" skeleton=\"data/skin/still.a3d\" play=\"forward_loop\"/>");
                TestAssets.WriteModel(world, "data/skin/hat.a3d", Model("Hat", 1, "none"));
                world.Write("data/skin/hat.part", "<root model=\"data/skin/hat.a3d\" SkinRenable=\"skinavatar\"><node name=\"Hat\" mtl=\"data/skin/skin\"/></root>");
                TestAssets.WriteModel(world, "data/skin/body.a3d", Model("Body", 1, "none"));
                world.Write("data/skin/body.part", "<root model=\"data/skin/body.a3d\" SkinRenable=\"skinavatar\"><node name=\"Body\" mtl=\"data/skin/skin\"/></root>");
                world.Write("data/skin/bare.part", "<root model=\"data/skin/hat.a3d\" SkinRenable=\"skinavatar\"><node name=\"Hat\" mtl=\"data/skin/missing\"/></root>");
                world.Write("data/skin/glass.mtl", "<material effect=\"SkinTest\" litable=\"false\" translucent=\"true\"/>");
                // draws[n - 1] holds the running draw count when callback n starts, before that
                // frame's changes. Differences between entries therefore count the work done
                // between callbacks.
                int[] draws = new int[5];
                StdEffect other = null;

                RunHero(world, "skinavatar", 5, (p, hero, n) =>
                {
                    draws[n - 1] = p.GraphicsDevice.DrawCallCount;
                    if (n == 2)
                    {
                        // The hat has one link per vertex and the SkinTest material, so it adds
                        // draws from the next frame.
                        hero.Avatar.AddSkinMesh(0, PartRenderable.CreateFromFile("data/skin/hat.part", p.ResourceManager));
                    }
                    else if (n == 3)
                    {
                        // Switching the hat to the instanced SkinOther material makes its next
                        // draw upload SkinOther's parameters.
                        hero.Avatar.ChangeMaterial("Hat", p.ResourceManager.GetMaterialByName("data/skin/other"));
                        other = p.DeviceManager.EffectManager.GetEffectByName("SkinOther_1");
                    }
                    else if (n == 4)
                    {
                        // SkinLinkNum 1 comes from the one-link hat drawn with SkinOther.
                        Assert.Equal(1, other.GetParameterBySemantic("SkinLinkNum").GetValueInt32());
                        hero.Avatar.RemoveSkinMesh(0);
                        // A part whose submesh the body already has adds none, and removing it leaves the body's.
                        hero.Avatar.AddSkinMesh(1, PartRenderable.CreateFromFile("data/skin/body.part", p.ResourceManager));
                        // The frames between callbacks 4 and 5 draw the body alone again, which is
                        // what the second assert after the run compares.
                        hero.Avatar.RemoveSkinMesh(1);
                    }
                    else if (n == 5)
                    {
                        // A part with a missing material keeps the translucent body's flags.
                        hero.Avatar.ChangeMaterial("Body", p.ResourceManager.GetMaterialByName("data/skin/glass"));
                        // The body was just given the translucent glass material, and the hero
                        // must still report translucency after the part is added.
                        hero.Avatar.AddSkinMesh(0, PartRenderable.CreateFromFile("data/skin/bare.part", p.ResourceManager));
                        Assert.True(hero.ContainsTranslucent());
                    }
                });

                // Between callbacks 2 and 3 the hat draws along with the body, so more calls are
                // made than between callbacks 1 and 2.
                Assert.True(draws[2] - draws[1] > draws[1] - draws[0]);
                // After the hat is removed and the body part is added and removed, a frame costs
                // the same as the body alone.
                Assert.Equal(draws[1] - draws[0], draws[4] - draws[3]);
            }
        }

        [Fact]
        public void TheAlternativeNamedByAlternativeIdxDrawsItsOwnMaterialInsteadOfTheBaseOne()
        {
            using (TestWorld world = new TestWorld())
            {
                WriteSkin(world, "skinalt", "<track id=\"still\" skeleton=\"data/skin/still.a3d\" play=\"forward_loop\"/>");
                TestAssets.WriteModel(world, "data/skin/hat.a3d", Model("Hat", 1, "none"));
                world.Write("data/skin/althat.part", "<root model=\"data/skin/hat.a3d\" SkinRenable=\"skinalt\"><node name=\"Hat\" mtl=\"data/skin/skin\"/></root>");
                StdEffect skin = null, other = null;

                RunHero(world, "skinalt", 3, (p, hero, n) =>
                {
                    if (n == 2)
                    {
                        skin = p.DeviceManager.EffectManager.GetEffectByName("SkinTest_1");
                        other = p.DeviceManager.EffectManager.GetEffectByName("SkinOther_1");
                        // The base body mesh has two links, which SkinTest shows after the first
                        // frame's draw.
                        Assert.Equal(2, skin.GetParameterBySemantic("SkinLinkNum").GetValueInt32());
                        // Clearing the value makes any later value show which mesh drew with
                        // SkinTest after the switch.
                        skin.GetParameterBySemantic("SkinLinkNum").SetValue(0);
                        // The "other" alternative draws Body with SkinOther, so SkinTest's next
                        // value can come only from the attached part.
                        hero.AlternativeIdx = "other";
                        hero.Avatar.AddSkinMesh(0, PartRenderable.CreateFromFile("data/skin/althat.part", p.ResourceManager));
                    }
                });

                // Only the attached part (its own file, as parts are cached by name), whose one-link
                // mesh keeps its own material, draws with SkinTest.
                Assert.Equal(1, skin.GetParameterBySemantic("SkinLinkNum").GetValueInt32());
                // SkinOther received the body's two links, so the alternative's material was used
                // for Body.
                Assert.Equal(2, other.GetParameterBySemantic("SkinLinkNum").GetValueInt32());
            }
        }

        [Fact]
        public void APoseChangeCrossFadesFromTheSnapshotToTheMirroredPose()
        {
            using (TestWorld world = new TestWorld())
            {
                WriteSkin(world, "skinmotion", "<track id=\"a\" skeleton=\"data/skin/still.a3d\" play=\"forward_loop\"/><track id=\"b\" skeleton=\"data/skin/still.a3d\"/>");
                float halfway = float.NaN;
                ActorMotionControl motion = null;

                RunHero(world, "skinmotion", 3, (p, hero, n) =>
                {
                    if (n == 1)
                    {
                        // The control drives the hero's own animation instance and loads pose
                        // tables through the resource manager.
                        motion = new ActorMotionControl(hero.AnimationInstance, p.ResourceManager);
                        motion.UseSnapShot = true;
                        motion.SetPlayMode(PlayMode.PlayLoop);
                        // Asks for pose key 1, mirrored, blended in over 0.1 seconds from a
                        // snapshot of the current pose. Stepping 0.05 seconds gets halfway.
                        Assert.True(motion.ChangeToPoseKeyIndex("data/skin/poses.a3d", new[] { 1 }, new[] { true }, new float[1], 0, false, 0.1f));
                        motion.UpdateAnimation(0.05f);
                    }
                    else if (n == 2)
                    {
                        halfway = Degrees(hero.GetAttachPointGlobalTransform(1));
                    }
                });

                // Halfway from the snapshot's 0 degrees to the mirrored key's -90 gives -45.
                Assert.Equal(-45, halfway, 1);

                // Restarting the paused pose table and stepping a frame ends the change: the pose
                // is read from the table, its key 1 mirrored.
                motion.SetPlayMode(PlayMode.Pause);
                Assert.True(motion.ChangeToPoseKeyIndex(0));
                motion.NextFrame();
                int action0, action1, animation0, animation1;
                float blend;
                motion.GetAnimationActionID(out action0, out action1, out blend, out animation0, out animation1);
                // Key 1 with its mirror flag reads back as 1 * 2 + 1, the key index doubled plus
                // one for mirroring.
                Assert.Equal(1 * 2 + 1, action0);
            }
        }

        [Fact]
        public void ASkeletonOfMoreBonesThanThePaletteHoldsIsSkinnedOnTheCpu()
        {
            using (TestWorld world = new TestWorld())
            {
                // The track names big.a3d before it exists; it is written below, before the scene
                // runs and loads it.
                WriteSkin(world, "skinbig", "<track id=\"big\" skeleton=\"data/skin/big.a3d\" play=\"forward_loop\"/>");
                A3DFile big = Clip(0, 0, 90);
                // Nodes 2 to 79 are added under Root, making 80 bones, more than the 72 palette
                // entries SkinFx declares.
                for (int b = 2; b < 80; b++)
                {
                    A3DWriter.AddNode(big, "Extra" + b, 0, 0, 0, 0, Vector3.Zero, Quaternion.Identity, Vector3.One);
                }
                TestAssets.WriteModel(world, "data/skin/big.a3d", big);

                TestProgram p = RunHero(world, "skinbig", 3);

                // The body is drawn in both of its passes every frame.
                Assert.Equal(2 * 3, p.GraphicsDevice.DrawCallCount);
            }
        }
    }
}
