/*
 * Checks the sound of SFX effects. Each test builds a TestWorld whose fight sound bank lists only
 * "boom" and whose scene is empty, writes an .sfx whose node "a" carries a sound, and spawns it as
 * an SFXActor under the scene root. Spawn hooks a per-node callback on the effect instance that
 * records the node's cue and, optionally, its place. The tests then assert on those cues: where
 * and how a cue plays, when it is stopped and disposed, and that a missing cue or bank leaves it
 * null without stopping the effect.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Scene;
using Xunit;

namespace Engine.Tests
{
    public class SoundTests
    {
        /// <summary>A world with an empty scene whose fight sound bank lists the cue "boom".</summary>
        static TestWorld World()
        {
            TestWorld world = new TestWorld();
            // A cue list holding only "boom", so any other cue name is unknown to this bank.
            world.Write("Content/sounddata/FightSoundBank.xsb", "boom\n");
            // A default SceneWriter: version 1.18 with no planes, primitives, lights or actors.
            world.Write("data/scenes/empty.scene", new SceneWriter().ToBytes());
            return world;
        }

        /// <summary>
        /// Writes data/sfx/name.sfx whose root spawns node "a" (attributes and body given) carrying
        /// the sound of the given cue and bank.
        /// </summary>
        static void Sfx(TestWorld world, string name, string fps, string attributes, string body = "", string cue = "boom", string bank = @"sounddata\FightSoundBank")
        {
            // sound='0' points node "a" at the file's first sound element; the first test expects
            // its volumn of 0.5 as the cue's PlayVolume.
            world.Write("data/sfx/" + name + ".sfx", "<root FPS='" + fps + "'><node name='r'><node name='a' sound='0' " + attributes
                + ">" + body + "</node></node><sound bank='" + bank + "' cue='" + cue + "' volumn='0.5'/></root>");
        }

        /// <summary>
        /// Spawns the effect at the given place and records the cue of node "a" and the node's
        /// place in the effect each time it updates.
        /// </summary>
        static SFXActor Spawn(TestProgram p, string name, Vector3 at, List<Cue> cues, List<Vector3> places = null)
        {
            SFXActor actor = new SFXActor(p.ResourceManager.GetSFXSystemInstanceByName(name), p.Engine);
            // Attached under the scene root, so a scene must already be loaded.
            actor.AttachTo(p.Engine.Scene.RootActor, -1);
            actor.SetLocalTransform(Matrix.CreateTranslation(at));
            // The callback stores the cue reference itself, so later asserts can compare identity
            // across updates.
            EngineExtesion.SetRPC(actor.Instance, 1, (int age, ref SFXNodeInstance n, SFXSystem s) =>
            {
                cues.Add(n.cue);
                if (places != null)
                {
                    places.Add(n.globalTransform.Translation);
                }
            });
            // Activated only after the callback is set, so the earliest update is recorded too.
            actor.Activate();
            return actor;
        }

        [Fact]
        public void AnSfxSoundNodePlaysItsCueWhereTheNodeIsHeardFromTheCamera()
        {
            using (TestWorld world = World())
            {
                // The translate control moves node "a" along X over time; the test expects one cue
                // across all 10 frames.
                Sfx(world, "boom", "60", "generate_interval='1000'", "<control type='translate' value='1,0,0'/>");
                List<Cue> cues = new List<Cue>();
                List<Vector3> places = new List<Vector3>();
                Vector3 origin = new Vector3(0, 3, 0);
                world.Run(world.PathOf("data/scenes/empty.scene"), 10, p =>
                {
                    // Confirms the bank loaded and lists "boom" before any effect is spawned.
                    Assert.Equal("boom", p.ResourceManager.GetCueByName("boom", "sounddata/FightSoundBank").Name);
                    Spawn(p, "boom", origin, cues, places);
                }, (p, n) =>
                {
                    if (n == 10)
                    {
                        Cue cue = cues[cues.Count - 1];
                        Vector3 local = places[places.Count - 1];
                        // Same instance as the first update: the cue is kept for the node's life,
                        // not recreated each frame.
                        Assert.Same(cues[0], cue);
                        Assert.True(cue.IsPlaying);
                        Assert.Equal(0.5f, cue.GetVariable("PlayVolume"));
                        // The node has moved away from the effect's origin; the cue sounds from
                        // where the node is in the world, heard from the camera.
                        Assert.True(local.X > 5);
                        // Adding the spawn origin to the recorded node position gives the emitter;
                        // e.g. origin (0,3,0) and local (6,0,0) must give (6,3,0).
                        Assert.Equal(origin + local, cue.EmitterPosition);
                        Assert.Same(p.Engine.AudioListener, cue.Listener);
                        Assert.Equal(p.Camera.Position, cue.Listener.Position);
                    }
                });
            }
        }

        [Fact]
        public void ACueIsStoppedWhenItsNodeDiesAndEachNewNodePlaysItsOwn()
        {
            using (TestWorld world = World())
            {
                // Life min and max are equal, so every node dies after the same time, before the
                // next spawn.
                Sfx(world, "life", "1", "generate_interval='3' generate_life_min='2' generate_life_max='2'");
                world.Run(world.PathOf("data/scenes/empty.scene"), 1, p =>
                {
                    List<Cue> cues = new List<Cue>();
                    SFXActor actor = Spawn(p, "life", Vector3.Zero, cues);
                    // Updates are driven by hand inside loaded, before any Game frame, each with a
                    // step of 1.0.
                    for (int i = 0; i < 4; i++)
                    {
                        actor.Instance.Update(1.0f, new ViewState());
                    }
                    // Two frames of the first node, then the second node of the next spawn.
                    Cue first = cues[0], second = cues[cues.Count - 1];
                    Assert.NotSame(first, second);
                    // The dead node's cue is both stopped and disposed, not merely stopped.
                    Assert.True(first.IsStopped && first.IsDisposed);
                    Assert.True(second.IsPlaying);
                    // Deactivating the actor stops and disposes the cue of the node still alive.
                    actor.Deactivate();
                    Assert.True(second.IsStopped && second.IsDisposed);
                });
            }
        }

        [Fact]
        public void AnUnknownCueOrBankLeavesTheNodeSilentAndTheEffectRunning()
        {
            using (TestWorld world = World())
            {
                // nocue names a cue the bank lacks; nobank names a bank that does not exist.
                Sfx(world, "nocue", "1", "generate_interval='1000'", "", "hiss");
                Sfx(world, "nobank", "1", "generate_interval='1000'", "", "boom", "sounddata/NoBank");
                world.Run(world.PathOf("data/scenes/empty.scene"), 1, p =>
                {
                    // A missing bank yields null rather than an exception.
                    Assert.Null(p.ResourceManager.GetCueByName("boom", "sounddata/NoBank"));
                    foreach (string name in new[] { "nocue", "nobank" })
                    {
                        List<Cue> cues = new List<Cue>();
                        SFXActor actor = Spawn(p, name, Vector3.Zero, cues);
                        actor.Instance.Update(1.0f, new ViewState());
                        actor.Instance.Update(1.0f, new ViewState());
                        // Three records for two explicit updates: one callback happens before
                        // them, and every recorded cue is null.
                        Assert.Equal(3, cues.Count);
                        Assert.All(cues, c => Assert.Null(c));
                        // The effect stays active even though its sound could not be found.
                        Assert.True(actor.IsActive);
                    }
                });
            }
        }
    }
}
