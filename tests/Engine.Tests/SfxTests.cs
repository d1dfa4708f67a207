/*
 * Checks the effect system end to end: effects are written as .sfx XML into a TestWorld, spawned
 * as SFXActor under the scene root, and stepped either by world.Run's frame loop or directly
 * through Instance.Update at one second a call. Node callbacks set with EngineExtesion.SetRPC copy
 * each node's state into Snap values, so control types, spawn limits, node states and data
 * channels can be checked frame by frame. Particle systems are also built straight from action
 * strings by Particles and stepped by Run without a scene. Billboard, tail and light shaft
 * rendering is checked through the device's draw and primitive counts, the uploaded vertices and
 * the effect globals.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Device;
using Engine.Scene;
using Engine.Scene.Light;
using Xunit;

namespace Engine.Tests
{
    public class SfxTests
    {
        /// <summary>One node instance as an RPC saw it at one age.</summary>
        struct Snap
        {
            public int Age;
            /// <summary>
            /// Index of the node within one burst; with generate_num='2' the two nodes carry 0 and
            /// 1.
            /// </summary>
            public int Gen;
            public Vector3 T;
            public Quaternion R;
            public Vector3 S;
            public Vector4 Data;
            public float Angle;
        }

        static string EmptyScene(TestWorld world)
        {
            // Returns what world.Write returns, which world.Run takes as the scene to load.
            return world.Write("data/scenes/empty.scene", new SceneWriter().ToBytes());
        }

        static SFXActor Spawn(TestProgram p, string name, Matrix at)
        {
            // The actor is hung under the scene root and placed, but the caller still has to call
            // Activate.
            SFXActor actor = new SFXActor(p.ResourceManager.GetSFXSystemInstanceByName(name), p.Engine);
            actor.AttachTo(p.Engine.Scene.RootActor, -1);
            actor.SetLocalTransform(at);
            return actor;
        }

        /// <summary>
        /// Writes data/sfx/name.sfx at 1 frame a second whose root spawns one node "a" (with the
        /// given attributes and body) and steps it frame by frame outside the game loop; returns
        /// what node "a" saw each frame.
        /// </summary>
        static List<Snap> Drive(TestWorld world, TestProgram p, string name, string attributes, string body, int frames)
        {
            // The root declares the data channel Target, defaulting to (10,0,0), for
            // move_to_target; at FPS 1 each Update of 1.0 is one frame, and a's generate_interval
            // of 1000 keeps it to one burst over the frames these tests drive.
            world.Write("data/sfx/" + name + ".sfx", "<root FPS='1'><data name='Target' default='10,0,0'/><node name='r'><node name='a' generate_interval='1000' "
                + attributes + ">" + body + "</node></node></root>");
            SFXActor actor = Spawn(p, name, Matrix.Identity);
            List<Snap> seen = new List<Snap>();
            // Callback index 1 is node "a", since nodes are numbered in file order with "r" as 0.
            // The entry at index i is the node at age i, so a single node yields frames + 1
            // entries: the expectations below hold 7 values for 6 frames.
            EngineExtesion.SetRPC(actor.Instance, 1, (int age, ref SFXNodeInstance n, SFXSystem s) =>
                seen.Add(new Snap { Age = age, Gen = n.genIndex, T = n.localTranslate, R = n.localRotate, S = n.localScale, Data = n.instanceData, Angle = n.userAngle }));
            actor.Activate();
            for (int i = 0; i < frames; i++)
            {
                actor.Instance.Update(1.0f, new ViewState());
            }
            return seen;
        }

        static void Near(Vector3 expected, Vector3 actual)
        {
            // Compares within 1e-4 and puts both vectors in the failure message.
            Assert.True((expected - actual).Length() < 1e-4f, "expected " + expected + " got " + actual);
        }

        [Fact]
        public void AnSfxActorMovesItsBillboardRainsParticlesAndLightsFrameByFrame()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Write("Content/tex/flare.dds", "");
                world.Write("Content/tex/spark.dds", "");
                // Three children of one root: a billboard stepping (1,0,0) a frame, a particle
                // system emitting 2 a frame that fall and die at age 3, and a point light.
                world.Write("data/sfx/job.sfx", @"<root>
  <node name='root'>
    <node name='flare' appearance='0' generate_interval='1000'><control type='translate' value='1,0,0'/></node>
    <node name='sparks' particle_system='0' generate_interval='1000'/>
    <node name='glow' light='0' generate_interval='1000'/>
  </node>
  <appearance creator='Billboard' texture='tex/flare.dds' width='3' height='4' blend='add'/>
  <particlesystem max_count='100' texture='tex/spark.dds'>
    <action type='Source' data='(point (0,0,0)) 2 0 0 false'/>
    <action type='Gravity' data='(0,0,-1) 0,0'/>
    <action type='KillOld' data='3'/>
    <action type='Move'/>
  </particlesystem>
  <light type='1'><set color='1,0.5,0' range='1,5,0,0'/></light>
</root>");
                Vector3 origin = new Vector3(0, 3, 0);
                SFXActor actor = null;
                int flareAge = -1;
                Matrix rootTransform = new Matrix();
                List<int> draws = new List<int>();
                int lastDraws = 0;
                world.Run(EmptyScene(world), 30, p =>
                {
                    // Callback 0 is the root node and 1 is "flare", in file order.
                    actor = Spawn(p, "job", Matrix.CreateTranslation(origin));
                    EngineExtesion.SetRPC(actor.Instance, 0, (int age, ref SFXNodeInstance n, SFXSystem s) => rootTransform = n.globalTransform);
                    EngineExtesion.SetRPC(actor.Instance, 1, (int age, ref SFXNodeInstance n, SFXSystem s) => flareAge = age);
                    actor.Activate();
                }, (p, n) =>
                {
                    // DrawCallCount is a running total, so the difference from the previous frame
                    // gives this frame's draws.
                    draws.Add(p.GraphicsDevice.DrawCallCount - lastDraws);
                    lastDraws = p.GraphicsDevice.DrawCallCount;
                    if (n == 20)
                    {
                        // The children are told apart by type: the light actor is the glow, the
                        // billboard renderable is the flare, and the other renderable is the
                        // particle pool.
                        RenderableActor billboard = null, sparks = null;
                        LightActor glow = null;
                        for (int i = 0; i < actor.GetChildNum(); i++)
                        {
                            IActor child = actor.GetChild(i);
                            if (child is LightActor) glow = (LightActor)child;
                            else if (((RenderableActor)child).GetRenderable() is BillboardRenderable) billboard = (RenderableActor)child;
                            else sparks = (RenderableActor)child;
                        }
                        // The root node sits on the actor; its child "flare" steps (1,0,0) a frame from there, full size.
                        Assert.Equal(Matrix.Identity, rootTransform);
                        // The billboard is expected one step past the last age the callback saw.
                        Near(origin + new Vector3(flareAge + 1, 0, 0), billboard.GetGlobalTransform().Translation);
                        Sphere bound;
                        ((BillboardRenderable)billboard.GetRenderable()).GetSphere(out bound);
                        // Half the diagonal of the 3 by 4 billboard: sqrt(9 + 16) / 2 = 2.5.
                        Assert.Equal(2.5f, bound.radius, 4);
                        // Two particles a frame from the actor's origin, killed at age 3, falling.
                        ParticleSystem ps = ((ParticlePoolRenderable)sparks.GetRenderable()).GetParticleSystem();
                        // Two born a frame and killed at age 3 leaves three ages of two, 6 in all.
                        Assert.Equal(6, ps.GetCurrentParticleCount());
                        for (int i = 0; i < 6; i++)
                        {
                            Vector3 pos = ps.GetPool()[ps.GetParticles()[i]].pos;
                            // The source is a point at the actor's origin and gravity pulls only
                            // along -Z, so Y stays at 3 while Z goes below 0.
                            Assert.Equal(origin.Y, pos.Y, 4);
                            Assert.True(pos.Z < 0);
                        }
                        PointLight light = (PointLight)glow.GetLight();
                        Vector4 color = Vector4.Zero;
                        light.GetLightColor(ref color);
                        Near(new Vector3(1, 0.5f, 0), new Vector3(color.X, color.Y, color.Z));
                        // range='1,5,0,0' gives a far range of 5, and with no controls the light
                        // stays on the actor's origin.
                        Assert.Equal(5.0f, light.FarRange);
                        Near(origin, glow.GetGlobalTransform().Translation);
                        actor.Deactivate();
                        // Deactivating removes every child actor in the same call.
                        Assert.Equal(0, actor.GetChildNum());
                    }
                });
                // The billboard and the particle pool add two draws to every frame while the effect runs.
                Assert.Equal(draws[10] - 2, draws[25]);
                // Shows the flare kept running for at least five frames before the check at frame
                // 20.
                Assert.True(flareAge >= 5);
            }
        }

        static float[] X(List<Snap> seen, int gen = 0)
        {
            // The X positions of one generation in age order, rounded so exact float arrays can be
            // compared.
            return seen.FindAll(n => n.Gen == gen).ConvertAll(n => (float)Math.Round(n.T.X, 4)).ToArray();
        }

        static float Turn(Quaternion q)
        {
            // The rotation angle of a quaternion in degrees, 2 acos |w|. The absolute value picks
            // the shorter way round, and Min keeps rounding from pushing |w| above 1 into Acos.
            // Example: 90 degrees about Z has w = cos 45 ≈ 0.7071, which gives 2 × 45 = 90.
            return Degrees(2.0f * (float)Math.Acos(Math.Min(1.0, Math.Abs(q.W))));
        }

        static float Degrees(float radians)
        {
            return radians * 180.0f / (float)Math.PI;
        }

        [Fact]
        public void TranslateControlsStepInsideTheirTimeWindowsAndReachTheirTargets()
        {
            using (TestWorld world = new TestWorld())
            {
                List<Snap> window = null, repeat = null, to = null, target = null, round = null, ring = null, random = null, toRandom = null, explode = null;
                world.Run(EmptyScene(world), 1, p =>
                {
                    window = Drive(world, p, "t1", "", "<control type='translate' value='1,0,0' start_frame='2' duration='3'/>", 6);
                    repeat = Drive(world, p, "t2", "", "<control type='translate' value='1,0,0' duration='2' interval='2'/>", 6);
                    to = Drive(world, p, "t3", "", "<control type='translateTo' value='6,0,0' duration='3'/>", 4);
                    target = Drive(world, p, "t4", "", "<control type='move_to_target' value='Target 3'/>", 4);
                    round = Drive(world, p, "t5", "", "<control type='translate' value='1,0,0' duration='1'/><control type='translateRound' value='(0,0,1) 0,0,0 90'/>", 2);
                    ring = Drive(world, p, "t6", "generate_num='2'", "<control type='translateRing' value='(1,0,0) (0,1,0) 2'/>", 1);
                    random = Drive(world, p, "t7", "", "<control type='translateRandom' value='1,0,0 2,0,0'/>", 3);
                    toRandom = Drive(world, p, "t8", "", "<control type='translateToRandom' value='4,0,0 8,0,0' duration='2'/>", 4);
                    explode = Drive(world, p, "t9", "", "<control type='translateExplode' value='1,2'/>", 3);
                });
                // start_frame 2 and duration 3 move the node at ages 2, 3 and 4 only, so X stays
                // 0, 0, then climbs to 3 and holds.
                Assert.Equal(new float[] { 0, 0, 1, 2, 3, 3, 3 }, X(window));
                // duration 2 with interval 2 steps for two frames and pauses for two: 1, 2, pause,
                // pause, 3, 4, pause.
                Assert.Equal(new float[] { 1, 2, 2, 2, 3, 4, 4 }, X(repeat));
                // translateTo covers 6 in 3 frames, 2 a frame, and holds at the target.
                Assert.Equal(new float[] { 2, 4, 6, 6, 6 }, X(to));
                // Target 3 moves 3 a frame toward (10,0,0): 3, 6, 9, then the last step stops on
                // 10 instead of passing it.
                Assert.Equal(new float[] { 3, 6, 9, 10, 10 }, X(target));
                // The translate puts the node at (1,0,0) and the round control turns it 90 degrees
                // about Z in the same frame, giving (0,1,0); at age 1 only the turn applies,
                // giving (-1,0,0).
                Near(new Vector3(0, 1, 0), round[0].T);
                Near(new Vector3(-1, 0, 0), round[1].T);
                // The two nodes of one burst sit opposite each other on a ring of radius 2.
                Near(new Vector3(2, 0, 0), ring.Find(n => n.Gen == 0).T);
                Near(new Vector3(-2, 0, 0), ring.Find(n => n.Gen == 1).T);
                // The random step is drawn once in [1, 2] and reused each frame, so age 2 is three
                // steps.
                float step = random[0].T.X;
                Assert.InRange(step, 1.0f, 2.0f);
                Assert.Equal(3 * step, random[2].T.X, 4);
                // The target is drawn in [4, 8], reached by age 1 with duration 2, and kept.
                Assert.InRange(toRandom[1].T.X, 4.0f, 8.0f);
                Assert.Equal(toRandom[1].T.X, toRandom[4].T.X);
                // A random direction at a speed drawn in [1, 2], kept for the node's life, so age
                // 2 is three times age 0.
                Assert.InRange(explode[0].T.Length(), 1.0f, 2.0f);
                Near(explode[0].T * 3, explode[2].T);
            }
        }

        [Fact]
        public void RotateScaleAndUserControlsChangeTheirOwnChannels()
        {
            using (TestWorld world = new TestWorld())
            {
                List<Snap> rotate = null, rotateTo = null, ring = null, rotateRandom = null, toRandom = null;
                List<Snap> scale = null, scaleTo = null, scaleRandom = null, scaleToRandom = null;
                List<Snap> vector = null, vectorRandom = null, angle = null, angleRandom = null, split = null;
                world.Run(EmptyScene(world), 1, p =>
                {
                    rotate = Drive(world, p, "r1", "", "<control type='rotate' value='(0,0,1) 90'/>", 1);
                    rotateTo = Drive(world, p, "r2", "", "<control type='rotateTo' value='(0,0,1) 90' duration='4'/>", 5);
                    ring = Drive(world, p, "r3", "generate_num='4'", "<control type='rotateRing' value='0,0,1' duration='1'/>", 1).FindAll(n => n.Age == 0);
                    rotateRandom = Drive(world, p, "r4", "", "<control type='rotateRandom' value='(0,0,1) (0,0,1) 10 20'/>", 1);
                    toRandom = Drive(world, p, "r5", "", "<control type='rotateToRandom' value='(0,0,1) (0,0,1) 10 20' duration='2'/>", 3);
                    scale = Drive(world, p, "s1", "", "<control type='scale' value='2'/>", 2);
                    scaleTo = Drive(world, p, "s2", "", "<control type='scaleTo' value='3,3,3' duration='4'/>", 5);
                    scaleRandom = Drive(world, p, "s3", "", "<control type='scaleRandom' value='(1,1,1) (2,2,2) true 2 0 1,1'/>", 2);
                    scaleToRandom = Drive(world, p, "s4", "", "<control type='scaleToRandom' value='(2,2,2) (4,4,4)' duration='2'/>", 3);
                    vector = Drive(world, p, "u1", "", "<control type='user_vector_linear_change' value='0.5,0,0,-0.25'/>", 1);
                    vectorRandom = Drive(world, p, "u2", "", "<control type='user_vector_random_change' value='(0,0,0,0) (1,1,1,1) true 1 0'/>", 2);
                    angle = Drive(world, p, "u3", "", "<control type='user_angle_linear_change' value='270'/>", 1);
                    angleRandom = Drive(world, p, "u4", "", "<control type='user_angle_random_change' value='10,20'/>", 1);
                    split = Drive(world, p, "u5", "generate_num='2'", "<control type='user_angle_split' value='360 10'/>", 1);
                });
                // 90 degrees a frame gives 180 by age 1.
                Assert.Equal(180.0f, Turn(rotate[1].R), 2);
                // Partway through the turn the angle is only required to be between 30 and 60
                // degrees; the turn reaches 90 by age 3 and holds.
                Assert.InRange(Turn(rotateTo[1].R), 30.0f, 60.0f);
                Assert.Equal(90.0f, Turn(rotateTo[3].R), 3);
                Assert.Equal(rotateTo[3].R, rotateTo[5].R);
                // Four nodes of one burst get 0, 90, 180 and 270 degrees; Turn reports the shorter
                // angle, so 270 reads 90.
                Assert.Equal(new float[] { 0, 90, 180, 90 }, ring.ConvertAll(n => (float)Math.Round(Turn(n.R), 1)).ToArray());
                Assert.InRange(Turn(rotateRandom[0].R), 10.0f, 20.0f);
                Assert.InRange(Turn(toRandom[3].R), 10.0f, 20.0f);
                // The factor of 2 applies each frame from age 0 on, so age 2 is 2 × 2 × 2 = 8.
                Assert.Equal(new Vector3(8), scale[2].S);
                // From 1 to 3 over 4 frames is 0.5 a frame: 1.5, 2, 2.5, 3, then held.
                Assert.Equal(new float[] { 1.5f, 2, 2.5f, 3, 3, 3 }, scaleTo.ConvertAll(n => (float)Math.Round(n.S.X, 4)).ToArray());
                Assert.InRange(scaleRandom[0].S.X, 1.0f, 2.0f);
                Assert.Equal(scaleRandom[0].S, scaleRandom[2].S);
                Assert.Equal(scaleRandom[0].S.X, scaleRandom[0].S.Z);
                Assert.InRange(scaleToRandom[3].S.Y, 2.0f, 4.0f);
                // Starting from (1,1,1,1), two steps of (0.5,0,0,-0.25) by age 1 give (2,1,1,0.5).
                Assert.Equal(new Vector4(2, 1, 1, 0.5f), vector[1].Data);
                Assert.InRange(vectorRandom[0].Data.X, 0.0f, 1.0f);
                Assert.Equal(vectorRandom[0].Data, vectorRandom[2].Data);
                // Two steps of 270 degrees are 540, which comes back as 180 once a full turn is
                // taken off.
                Assert.Equal(MathHelper.ToRadians(180), angle[1].Angle, 4);
                Assert.InRange(Degrees(angleRandom[0].Angle), 10.0f, 20.0f);
                // With two nodes the 360 degrees are split into steps of 180, plus the offset of
                // 10, so the second node gets 190.
                Assert.Equal(MathHelper.ToRadians(190), split.Find(n => n.Gen == 1).Angle, 4);
            }
        }

        [Fact]
        public void DataChannelsAndNodeCallbacksSteerTheNodes()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Run(EmptyScene(world), 1, p =>
                {
                    world.Write("data/sfx/data.sfx", "<root FPS='1'><data name='Target' default='10,0,0'/><node name='r'>"
                        + "<node name='a' generate_interval='1000'><control type='move_to_target' value='Target 5'/></node></node></root>");
                    SFXActor actor = Spawn(p, "data", Matrix.Identity);
                    List<Vector3> seen = new List<Vector3>();
                    EngineExtesion.SetRPC(actor.Instance, 1, (int age, ref SFXNodeInstance n, SFXSystem s) => seen.Add(n.globalTransform.Translation));
                    actor.Activate();
                    actor.Instance.Update(1.0f, new ViewState());
                    // Entry 0 is age 0 at (5,0,0); one Update brings it to the target.
                    Near(new Vector3(10, 0, 0), seen[1]);

                    // Data channels are addressed by the hash of their name.
                    int target = Utility.GetStringHash("Target");
                    Vector3 value = Vector3.Zero;
                    Assert.True(actor.GetDataByID(target, ref value));
                    Assert.Equal(new Vector3(10, 0, 0), value);
                    actor.SetDataByID(target, new Vector3(10, 0, -8));
                    actor.Instance.Update(1.0f, new ViewState());
                    // From (10,0,0) toward the new (10,0,-8) is one step of 5.
                    Near(new Vector3(10, 0, -5), seen[2]);
                    // Id -1 matches no channel, so the read reports false; writing to an unknown
                    // name throws instead.
                    Assert.False(actor.GetData(-1, ref value));
                    Assert.ThrowsAny<Exception>(() => actor.SetDataByID(Utility.GetStringHash("Missing"), Vector3.One));

                    // A transform callback runs after the controls and before the node's matrix is built.
                    EngineExtesion.SetTransformRPC(actor.Instance, 1, (int age, ref SFXNodeInstance n, SFXSystem s) => n.localTranslate.Y = 7);
                    actor.Instance.Update(1.0f, new ViewState());
                    // The move reaches (10,0,-8), since the 3 left is less than a step of 5, and
                    // the callback then forces Y to 7.
                    Near(new Vector3(10, 7, -8), seen[3]);
                    ((SFXSystemInstance)actor.Instance).ClearAllRPC();
                    actor.Instance.Update(1.0f, new ViewState());
                    Assert.Equal(4, seen.Count);
                });
            }
        }

        [Fact]
        public void NodesSwitchedOffAreNotSpawnedAndSwitchingStateRestartsTheEffect()
        {
            using (TestWorld world = new TestWorld())
            {
                List<int> counts = new List<int>();
                bool activeAtEnd = true;
                world.Run(EmptyScene(world), 1, p =>
                {
                    // "run" spawns bursts of 3 with a limit of 2; "idle" starts switched off,
                    // spawns every 2 frames with a life of 3, and has a child "spark"; the root's
                    // generate_life_min of 6 bounds the effect.
                    world.Write("data/sfx/states.sfx", @"<root FPS='1'><node name='r' generate_life_min='6'>
  <node name='idle' active='false' light='0' generate_interval='2' generate_life_min='3' generate_life_max='3'>
    <node name='spark' light='0' generate_interval='100'/>
  </node>
  <node name='run' light='0' generate_num='3' generate_limit='2' generate_interval='1'/>
</node><light type='1'><set color='1,1,1' range='1,2,0,0'/></light></root>");
                    SFXActor actor = Spawn(p, "states", Matrix.Identity);
                    Action<int> step = times =>
                    {
                        for (int i = 0; i < times; i++)
                        {
                            actor.Instance.Update(1.0f, new ViewState());
                            counts.Add(actor.GetChildNum());
                        }
                    };
                    actor.Activate();
                    step(3);
                    // Switching "run" off and activating again restarts the effect with nothing
                    // left to spawn, so the next count is 0.
                    actor.Instance.ActiveNode("run", false);
                    actor.Activate();
                    step(1);
                    actor.SwtichState("idle");
                    step(6);
                    // Read before switching back to "run", which starts the effect again.
                    activeAtEnd = actor.IsActive;
                    actor.SwtichState("run");
                    step(1);
                });
                // run: a limit of 2 caps the bursts of 3; switched off: nothing; idle: a node every
                // 2 frames living 3, each with a child, until the root's life of 6 ends the effect.
                Assert.Equal(new[] { 2, 2, 2, 0, 2, 4, 2, 4, 2, 0, 2 }, counts.ToArray());
                Assert.False(activeAtEnd);
            }
        }

        [Fact]
        public void EachLimitedChildCountsItsOwnSpawnsAndTheEffectEndsWhenAllAreSpent()
        {
            using (TestWorld world = new TestWorld())
            {
                List<string> spawns = new List<string>();
                List<bool> active = new List<bool>();
                world.Run(EmptyScene(world), 1, p =>
                {
                    world.Write("data/sfx/limits.sfx", @"<root FPS='1'><node name='r'>
  <node name='early' generate_duration='2' generate_limit='1' generate_life_min='1' generate_life_max='1' generate_interval='1'/>
  <node name='late' generate_start_frame='3' generate_limit='1' generate_life_min='1' generate_life_max='1' generate_interval='1'/>
  <node name='pulse' generate_limit='2' generate_life_min='1' generate_life_max='1' generate_interval='4'/>
</node></root>");
                    SFXActor actor = Spawn(p, "limits", Matrix.Identity);
                    for (int i = 1; i <= 3; i++)
                    {
                        // Callbacks 1 to 3 are early, late and pulse in file order; at age 0 each
                        // records the node name and the frame it was spawned.
                        EngineExtesion.SetRPC(actor.Instance, i, (int age, ref SFXNodeInstance n, SFXSystem s) =>
                        {
                            if (age == 0)
                                spawns.Add(s.GetNodes()[n.nodeIndex].nodeName + n.activateFrame);
                        });
                    }
                    actor.Activate();
                    for (int i = 0; i < 7; i++)
                    {
                        actor.Instance.Update(1.0f, new ViewState());
                        active.Add(actor.IsActive);
                    }
                });
                // Every child lives one frame; once the last of pulse's two is gone the effect is spent.
                Assert.Equal(new[] { "early0", "pulse0", "late3", "pulse4" }, spawns.ToArray());
                Assert.Equal(new[] { true, true, true, true, false, false, false }, active.ToArray());
            }
        }

        /// <summary>
        /// A particle system from action lines "Type[@start] data", as a .sfx particlesystem
        /// describes them; its actions look data names up in the given table.
        /// </summary>
        static ParticleSystem Particles(int max, SFXDataTable table, params string[] actions)
        {
            // Each line is split at its first space: the head, split at '@', gives the type,
            // hashed into typeID, and the start frame (0 without '@'); the rest becomes the
            // parameters, or "" when there is no space. Example: "ColorD@1 point (1,0,0)" gives
            // type ColorD, start 1, parameters "point (1,0,0)".
            ParticleSystemDesc desc = new ParticleSystemDesc();
            desc.maxParticleNum = max;
            desc.templateData = new ParticlePoolTemplateData();
            desc.actions = new ParticleSystemDesc.ActionDesc[actions.Length];
            for (int i = 0; i < actions.Length; i++)
            {
                string[] head = actions[i].Split(new[] { ' ' }, 2)[0].Split('@');
                desc.actions[i].typeID = Utility.GetStringHash(head[0]);
                desc.actions[i].start = head.Length > 1 ? int.Parse(head[1]) : 0;
                desc.actions[i].duration = -1;
                desc.actions[i].interval = -1;
                desc.actions[i].parameters = actions[i].Contains(" ") ? actions[i].Split(new[] { ' ' }, 2)[1] : "";
            }
            // The table is passed to creation, where an action that names a missing data entry
            // throws; null is used where no action reads data.
            return ParticleSystem.CreateParticleSystem(table, ref desc);
        }

        static ParticleSystem Run(ParticleSystem ps, int frames, SFXDataTable table = null)
        {
            for (int f = 0; f < frames; f++)
            {
                // Frames are numbered from 0, and without a table each frame gets a fresh empty
                // one.
                ps.Update(f, table ?? new SFXDataTable());
            }
            return ps;
        }

        static List<Particle> Live(ParticleSystem ps)
        {
            List<Particle> live = new List<Particle>();
            for (int i = 0; i < ps.GetCurrentParticleCount(); i++)
            {
                live.Add(ps.GetPool()[ps.GetParticles()[i]]);
            }
            // Oldest first, so index 0 is the first particle born.
            live.Sort((a, b) => b.age.CompareTo(a.age));
            return live;
        }

        [Fact]
        public void SourcesFillThePoolInTheEmitterSpaceAndKillOldAndSinkEmptyIt()
        {
            // A pool of 3 caps two emissions of 2 at 3 instead of 4.
            Assert.Equal(3, Run(Particles(3, null, "Source (point (0,0,0)) 2 0 0 false"), 2).GetCurrentParticleCount());
            // Two a frame killed at age 3 settle at 6 live particles.
            Assert.Equal(6, Run(Particles(100, null, "Source (point (0,0,0)) 2 0 0 false", "KillOld 3", "Move"), 10).GetCurrentParticleCount());

            ParticleSystem world = Particles(100, null, "Source (box ((0,0,0) (1,1,1))) 20 0 0 false");
            Matrix at = Matrix.CreateTranslation(5, 0, 0);
            world.SetTransform(ref at);
            ParticleSystem local = Particles(100, null, "Source (box ((0,0,0) (1,1,1))) 20 0 0 false");
            local.SetTransform(ref at);
            local.Local = true;
            // A world-space source is moved by the transform into X 5 to 6; with Local set,
            // particles stay in the emitter's own 0 to 1.
            Assert.All(Live(Run(world, 1)), q => Assert.InRange(q.pos.X, 5.0f, 6.0f));
            Assert.All(Live(Run(local, 1)), q => Assert.InRange(q.pos.X, 0.0f, 1.0f));

            // The first emission has no earlier emitter place, so nothing is inherited from it.
            ParticleSystem inherit = Particles(10, null, "Source (point (0,0,0)) 1 0 0 false false 1");
            inherit.SetTransform(ref at);
            Assert.Equal(Vector3.Zero, Live(Run(inherit, 1))[0].vel);
            // A smooth world-space source whose velocity domain gives no speed emits resting particles.
            SFXDataTable rate = new SFXDataTable();
            Vector3 one = Vector3.UnitX;
            rate.RegisterData("Rate", ref one);
            Assert.All(Live(Run(Particles(10, rate, "SourceV (point (0,0,0)) Rate 0 0 true"), 2, rate)), q => Assert.Equal(Vector3.Zero, q.vel));

            // The sink keeps what stays inside the box: particles moving 1 a frame live 2 frames.
            ParticleSystem sink = Run(Particles(100, null, "VelocityD point (1,0,0)", "Source (point (0,0,0)) 1 0 0 false", "Move", "Sink (box ((-1,-1,-1) (1.5,1,1))) false"), 5);
            Assert.Equal(new[] { 1.0f }, Live(sink).ConvertAll(q => q.pos.X).ToArray());
            // With its flag true the sink removes what is inside the sphere, and every particle
            // here is born at its center.
            ParticleSystem sinkInside = Run(Particles(100, null, "Source (point (0,0,0)) 1 0 0 false", "Sink (sphere ((0,0,0) 1)) true"), 3);
            Assert.Equal(0, sinkInside.GetCurrentParticleCount());

            // An unknown action is dropped; an action whose data does not parse stops the load.
            Assert.Equal(1, Run(Particles(10, null, "Bogus 1", "Source (point (0,0,0)) 1 0 0 false"), 1).GetCurrentParticleCount());
            Assert.ThrowsAny<Exception>(() => Particles(10, null, "Gravity (0,0,-1)"));
            Assert.ThrowsAny<Exception>(() => Particles(10, null, "Source (cube (0,0,0)) 1 0 0 false"));
        }

        [Fact]
        public void DomainActionsShapeTheParticlesBornAfterThem()
        {
            // The line domain from (1,0,0) to (1,0,0) always gives velocity (1,0,0), and ColorD@1
            // starts at frame 1, so only the second particle is born red.
            ParticleSystem ps = Run(Particles(100, null, "VelocityD line ((1,0,0) (1,0,0))", "AlphaD point (0.5,0,0)", "SizeD point (2,3,0)",
                "AngleD point (0.5,0,0)", "RotationD point (0.25,0,0)", "ColorD@1 point (1,0,0)", "Source (point (0,0,0)) 1 0 0 false", "Move"), 2);
            List<Particle> live = Live(ps);
            Assert.Equal(new Vector4(0, 0, 0, 0.5f), live[0].color);
            Assert.Equal(new Vector4(1, 0, 0, 0.5f), live[1].color);
            // Born at frame 0 and moved twice at 1 a frame.
            Assert.Equal(new Vector3(2, 0, 0), live[0].pos);
            Assert.Equal(new Vector2(2, 3), live[0].size);
            // AngleD's 0.5 plus RotationD's 0.25 added over two frames gives 1.0.
            Assert.Equal(1.0f, live[0].angle);
            Assert.Equal(2, live[0].age);
        }

        [Fact]
        public void TargetRandomAndChangeActionsWorkInsideTheirAgeWindows()
        {
            ParticleSystem ps = Run(Particles(100, null, "ColorD point (1,1,1)", "AlphaD point (1,0,0)", "Source (point (0,0,0)) 1 0 0 false",
                "ColorTarget (0,0,0) 0.5", "AlphaTarget 0 0.5 2,0", "SizeTarget (4,4) (0.5,0.25)", "SizeChange (1,1) 1,3 0",
                "AngleChange 0.5 0,2 4", "RotationTarget 1 0.5", "Move"), 4);
            Particle oldest = Live(ps)[0];
            // ColorTarget's rate of 0.5 halves the distance to black each frame: four frames take
            // 1 to 1/16.
            Assert.Equal(new Vector4(1.0f / 16, 1.0f / 16, 1.0f / 16, 0.25f), oldest.color);
            Assert.Equal(4.5f, oldest.size.X, 4);
            // AngleChange adds 0.5 twice inside its window, and the rotation, closing half its gap
            // to 1 each frame, adds 0.5, 0.75, 0.875 and 0.9375.
            Assert.Equal(0.5f + 0.5f + 0.5f + 0.75f + 0.875f + 0.9375f, oldest.angle, 4);

            ParticleSystem random = Run(Particles(100, null, "Source (point (0,0,0)) 3 0 0 false", "AlphaRandom 0.2 0.4", "ColorRandom (0,0,0) (0,1,0)"), 1);
            List<Particle> three = Live(random);
            Assert.InRange(three[0].color.W, 0.2f, 0.4f);
            Assert.InRange(three[0].color.Y, 0.0f, 1.0f);
            // The three born in the same frame are expected to share one random color and alpha.
            Assert.All(three, q => Assert.Equal(three[0].color, q.color));
        }

        [Fact]
        public void ForceActionsChangeVelocitiesThatMoveCarriesOn()
        {
            // Oldest first: the youngest has had no gravity yet, and the older ones stop gaining
            // speed once past the 1,3 window, at -2.
            Assert.Equal(new[] { -2.0f, -2.0f, -1.0f, 0.0f }, Live(Run(Particles(10, null, "Source (point (0,0,0)) 1 0 0 false", "Gravity (0,0,-1) 1,3", "Move"), 4)).ConvertAll(q => q.vel.Z).ToArray());
            Assert.Equal(1.0f, Live(Run(Particles(10, null, "VelocityD point (4,0,0)", "Source (point (0,0,0)) 1 0 0 false", "Damping (0.5,0.5,0.5) 0 100", "Drag (0,0,0) 0.5 0,-1"), 1))[0].vel.X);
            Assert.Equal(4.0f, Live(Run(Particles(10, null, "VelocityD point (4,0,0)", "Source (point (0,0,0)) 1 0 0 false", "Damping (0.5,0.5,0.5) 0 1"), 1))[0].vel.X);
            Assert.Equal(5.0f, Live(Run(Particles(10, null, "Source (point (0,0,0)) 1 0 0 false", "VelocityChange (1,0,0) 0,2 3", "Move"), 7))[0].vel.X);
            // Rate 0.5 covers half the way from rest to (2,0,0) in one frame.
            Assert.Equal(new Vector3(1, 0, 0), Live(Run(Particles(10, null, "Source (point (0,0,0)) 1 0 0 false", "VelocityTarget (2,0,0) 0.5"), 1))[0].vel);

            SFXDataTable table = new SFXDataTable();
            Vector3 target = new Vector3(0, 10, 0);
            table.RegisterData("Target", ref target);
            ParticleSystem homing = Particles(10, table, "Source (point (0,0,0)) 1 0 0 false", "MoveToTarget Target 4 0,0");
            // The first frame moves the particle 4 toward (0,10,0), to (0,4,0).
            Run(homing, 1, table);
            target = new Vector3(0, 0, -10);
            // Index 0 is the entry registered first, Target.
            table.SetData(0, ref target);
            homing.Update(1, table);
            // The second step goes 4 along the direction from (0,4,0) to the new target (0,0,-10),
            // which is (0,-4,-10).
            Vector3 turn = new Vector3(0, -4, -10);
            turn.Normalize();
            Near(new Vector3(0, 4, 0) + turn * 4, homing.GetPool()[homing.GetParticles()[0]].pos);
            Assert.ThrowsAny<Exception>(() => Particles(10, new SFXDataTable(), "MoveToTarget Missing 4 0,0"));
        }

        [Fact]
        public void ParticleFramesAndAxesFollowThePlayModeSizeAndAngle()
        {
            ParticleSystem ps = Particles(10, null, "SizeD point (2,3,0)", "AngleD point (1.5707964,0,0)", "Source (point (0,0,0)) 1 0 0 false", "Move");
            ps.SetTemplateData(new ParticlePoolTemplateData { animCols = 2, animRows = 2 });
            Matrix scaled;
            Matrix.CreateScale(2, 2, 2, out scaled);
            ps.SetTransform(ref scaled);
            ViewState view = new ViewState { dir = Vector3.UnitX, up = Vector3.UnitZ };
            List<int> frames = new List<int>();
            foreach (int mode in new[] { 1, 2, 3, 0 })
            {
                ps.SetTexAnimationData(0, 4, 2, mode);
                // Reset clears the pool, so each mode starts again from an empty system.
                ps.Reset();
                Run(ps, 6);
                frames.Add(Live(ps)[0].aniFrame);
            }
            // The oldest particle is 6 frames old: 3 intervals of 2 into 4 frames.
            Assert.Equal(new[] { 0, 3, 0, 3 }, frames.ToArray());
            ps.UpdateRenderData(ref view);
            VertexParticle vert = ps.GetVertices()[ps.GetParticles()[0]];
            // The vertex's up is the view's up, +Z.
            Near(new Vector3(0, 0, 1), vert.up);
            // Frame 3 of a 2 by 2 sheet is column 1, row 1, starting at (0.5, 0.5).
            Assert.Equal(new Vector2(0.5f, 0.5f), vert.texcoord);
            Assert.Equal(0, vert.xAxis.X, 4);
            // The size (2,3) is doubled by the scale transform and turned by the 90-degree angle,
            // so the X axis has length 4 along Y and the Y axis length 6 along -X.
            Assert.Equal(4, vert.xAxis.Y, 4);
            Assert.Equal(-6, vert.yAxis.X, 4);
        }

        [Fact]
        public void ABillboardTailAndALightShaftFromTheirRdbFilesAreDrawn()
        {
            using (TestWorld world = new TestWorld())
            {
                world.Write("Content/tex/trail.dds", "");
                world.Write("data/renderables/Billboard/trail.rdb", "<root type='Billboard' texture='tex/trail.dds' width='2' height='1' blend='translucent'/>");
                world.Write("data/renderables/LightShaft/shaft.rdb", "<root type='LightShaft' mtl='data/mtl/shaft' slice_level='8' near='0.5' far='4' fov='45'/>");
                world.Write("data/mtl/shaft.mtl", "<material effect='TestShaft' translucent='true'/>");
                TestAssets.AddEffect(world, "TestShaft_0");
                SceneWriter scene = new SceneWriter();
                scene.Actors.Add(SceneWriter.Renderable("trail", "Billboard", "data/renderables/Billboard/trail", Matrix.Identity));
                scene.Actors.Add(SceneWriter.Renderable("shaft", "LightShaft", "shaft", Matrix.CreateTranslation(0, 0, 3)));
                BillboardRenderable trail = null;
                List<int> primitives = new List<int>();
                int last = 0;
                TestProgram program = world.Run(world.Write("data/scenes/s.scene", scene.ToBytes()), 8, p =>
                {
                    trail = (BillboardRenderable)((RenderableActor)p.Engine.Scene.GetActorByName("trail", null, true)).GetRenderable();
                    // A tail of 4 points with one slice, set up before the first frame records
                    // anything.
                    trail.SetBillboardTail(new BillboardRenderable.TailTemplateData { tailLength = 4, sliceNum = 1, uvTile = Vector2.One });
                }, (p, n) =>
                {
                    // Each frame the trail's head moves up by one; the previous frame has been drawn.
                    Vector3 head = new Vector3(0, n, 0), dir = Vector3.UnitX;
                    trail.Record(ref head, ref dir);
                    primitives.Add(p.GraphicsDevice.PrimitiveCount - last);
                    last = p.GraphicsDevice.PrimitiveCount;
                });
                // primitives[n] holds the draw of frame n - 1. A tail of k points on a spline with one
                // slice draws 4 (k - 1) triangles, and it keeps its 4 newest points.
                Assert.Equal(new[] { 4, 4, 0, 0 }, new[] { primitives[2] - primitives[1], primitives[3] - primitives[2], primitives[4] - primitives[3], primitives[7] - primitives[6] });
                // The shaft draws its slices with 1/slices and 1/(slices - 1) in LightCol0.w and LightCol1.w.
                Assert.Equal(1.0f / 8, program.DeviceManager.EffectManager.Global.lightCol0EP.GetValueVector4().W);
                Assert.Equal(1.0f / 7, program.DeviceManager.EffectManager.Global.lightCol1EP.GetValueVector4().W);

                // The last slice of a sliced tail reaches the tail's end, view-aligned (drawn above) or along the
                // recorded directions: texture Y 1 and alpha at the attenuation (0 by default).
                BillboardTailUploader uploader = program.DeviceManager.BillboardTailUploader;
                // Reads the uploader's private vertex array by reflection, at the index
                // _currentPrimitiveCount + 1, which these assertions treat as the tail's end.
                Func<BillboardTailVert> tailEnd = () => ((BillboardTailVert[])typeof(BillboardTailUploader).GetField("_vertices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(uploader))
                    [(int)typeof(BillboardTailUploader).GetField("_currentPrimitiveCount", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(uploader) + 1];
                Assert.Equal(new Vector2(1, 0), new Vector2(tailEnd().TexCoord.Y, tailEnd().Color.W));
                Vector3[] keys = { Vector3.Zero, Vector3.UnitY, new Vector3(0, 2, 0) }, dirs = { Vector3.UnitX, Vector3.UnitX, Vector3.UnitX };
                Vector3 view = -Vector3.UnitZ;
                Vector4 color = Vector4.One;
                // Three keys one apart along Y; the final argument, 0.5, shows up as the end's
                // alpha.
                uploader.Upload(ref view, Vector2.One, Vector2.Zero, keys, dirs, false, 2, 3, 1, ref color, false, 0.5f);
                Assert.Equal(new Vector2(1, 0.5f), new Vector2(tailEnd().TexCoord.Y, tailEnd().Color.W));

                // A tail that is not view-aligned, no longer than the one before, records along its own directions.
                trail.SetBillboardTail(new BillboardRenderable.TailTemplateData { viewAlign = false, tailLength = 4, sliceNum = 1, uvTile = Vector2.One });
                Vector3 next = Vector3.UnitY, along = Vector3.UnitX;
                trail.Record(ref next, ref along);

                // A soft-edged trail, for which no soft effect exists, draws with the plain trail effect.
                world.Write("data/renderables/Billboard/soft.rdb", "<root type='Billboard' texture='tex/trail.dds' width='2' height='1' blend='translucent' soft_edge='true'/>");
                SceneWriter softScene = new SceneWriter();
                softScene.Actors.Add(SceneWriter.Renderable("soft", "Billboard", "data/renderables/Billboard/soft", Matrix.Identity));
                TestProgram softProgram = world.Run(world.Write("data/scenes/soft.scene", softScene.ToBytes()), 3, p =>
                {
                    trail = (BillboardRenderable)((RenderableActor)p.Engine.Scene.GetActorByName("soft", null, true)).GetRenderable();
                    trail.SetBillboardTail(new BillboardRenderable.TailTemplateData { tailLength = 4, sliceNum = 1, uvTile = Vector2.One });
                }, (p, n) =>
                {
                    Vector3 head = new Vector3(0, n, 0), dir = Vector3.UnitX;
                    trail.Record(ref head, ref dir);
                });
                Assert.Equal("BillboardTailTranslucent", softProgram.DeviceManager.CurrentEffect.Effect.CurrentTechnique.Name);
            }
        }

        [Fact]
        public void ABillboardPivotMeansTheSameInAnRdbFileAndInAnSfx()
        {
            foreach (bool fromSfx in new[] { false, true })
            {
                using (TestWorld world = new TestWorld())
                {
                    world.Write("Content/tex/pivot.dds", "");
                    // The same attributes are used by the .rdb file and the .sfx appearance, so
                    // both paths should upload the same pivot.
                    string look = "texture='tex/pivot.dds' blend='add' centerOffsetX='0.5' centerOffsetY='0.25'";
                    world.Write("data/renderables/Billboard/pivot.rdb", "<root type='Billboard' " + look + "/>");
                    world.Write("data/sfx/pivot.sfx", "<root><node name='r'><node name='a' appearance='0' generate_interval='1000'/></node><appearance creator='Billboard' " + look + "/></root>");
                    SceneWriter scene = new SceneWriter();
                    // The .rdb path places the billboard in the scene file, and the .sfx path
                    // spawns it in the setup callback instead.
                    if (!fromSfx)
                    {
                        scene.Actors.Add(SceneWriter.Renderable("pivot", "Billboard", "data/renderables/Billboard/pivot", Matrix.Identity));
                    }
                    TestProgram program = world.Run(world.Write("data/scenes/s.scene", scene.ToBytes()), 3, p =>
                    {
                        if (fromSfx)
                        {
                            Spawn(p, "pivot", Matrix.Identity).Activate();
                        }
                    });
                    // The Y offset is measured from the bottom of the picture: 0.25 up is 0.75 in texture space.
                    Assert.Equal(new Vector4(1, 1, 0.5f, 0.75f), program.DeviceManager.EffectManager.Global.lightCol2EP.GetValueVector4());
                }
            }
        }

        /// <summary>
        /// Each row gives a facing type, a control for node "a", and the right and up vectors the
        /// first uploaded corner should carry.
        /// </summary>
        [Theory]
        [InlineData("Camera", "<control type='user_angle_linear_change' value='90'/>", "0,-1,0", "0,0,1")]
        [InlineData("Free", "<control type='rotate' value='(0,0,1) 90' duration='1'/>", "0,1,0", "-1,0,0")]
        [InlineData("Velocity", "<control type='translate' value='0,1,0'/>", "-1,0,0", "0,0,1")]
        [InlineData("OrientAxis", "", "0,0,1", "0,1,0")]
        public void ASfxBillboardIsDrawnFacingTurnedAndOnItsFrame(string facing, string control, string right, string up)
        {
            using (TestWorld world = new TestWorld())
            {
                world.Write("Content/tex/sheet.dds", "");
                // A 2 by 2 sheet of 4 frames starting on frame 3 with interval 0, so the picture
                // stays on frame 3.
                world.Write("data/sfx/face.sfx", "<root FPS='1'><node name='r'><node name='a' appearance='0' generate_interval='1000'>" + control + "</node></node>"
                    + "<appearance creator='Billboard' texture='tex/sheet.dds' blend='translucent' width='2' height='3' facingType='" + facing
                    + "' axis='0,2,0' col='2' row='2' frames='4' anim_start='3' anim_interval='0'/></root>");
                TestProgram program = world.Run(EmptyScene(world), 3, p =>
                {
                    SFXActor actor = Spawn(p, "face", Matrix.Identity);
                    actor.Activate();
                    // One extra Update advances the node once before the frames are drawn.
                    actor.Instance.Update(1.0f, new ViewState());
                });
                // The camera looks along +X with +Z up; frame 3 of a 2x2 sheet starts at (0.5, 0.5).
                BillboardVert corner = program.DeviceManager.BillboardUploader.Vertices[0];
                Near(Utility.GetVector3FromString(right), corner.Right);
                Near(Utility.GetVector3FromString(up), corner.Up);
                Assert.Equal(new Vector4(0, 0, 0.5f, 0.5f), corner.BaseTCOffset);
                // Two steps of 90 degrees turn the quad half round; its axes carry width and height.
                Vector4 axes = facing == "Camera" ? new Vector4(-2, 0, 0, -3) : new Vector4(2, 0, 0, 3);
                Vector4 rot = corner.ScreenRot;
                Assert.Equal(axes, new Vector4((float)Math.Round(rot.X, 4), (float)Math.Round(rot.Y, 4), (float)Math.Round(rot.Z, 4), (float)Math.Round(rot.W, 4)));
            }
        }
    }
}
