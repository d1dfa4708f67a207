/*
 * Checks post-processing: .pfx pipelines named by a scene, their node parameters and render
 * targets, and the renderer's base, queued and extra pipeline slots. It also covers the SSAO pass
 * turned on from the settings and the render-target pool. Most tests build a world with World,
 * which registers the three pass effects and writes the scripts and a scene. They then run frames
 * and compare draw-call counts and the values left in effect parameters. DrawsAfterEach turns the
 * device's running draw count into per-frame counts.
 */
using System;
using System.IO;
using Engine.Device;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Engine.Tests
{
    public class PostProcessTests
    {
        // Two passes: "bright" draws the scene image into a half-size local target, "combine" adds
        // that target to the scene image into StdOutput.
        const string GlowPfx = @"<root>
  <param name='StdInput' type='texture'/>
  <param name='Gain' type='float' default='1'/>
  <param name='Tint' type='vector' default='1,1,1,1'/>
  <rendertarget name='StdOutput' type='variable'/>
  <rendertarget name='Mid' type='local' format='A8R8G8B8' w_ratio='0.5' h_ratio='0.5'/>
  <node name='bright' effect='ppBright'>
    <param shader_param_name='Src' param_name='StdInput'/>
    <param semantic='GAIN' param_name='Gain'/>
    <output0 rendertarget='Mid'/>
  </node>
  <node name='combine' effect='ppCombine' blend='add'>
    <param shader_param_name='Src' param_name='StdInput'/>
    <param shader_param_name='Mid' rendertarget_name='Mid'/>
    <param shader_param_name='Tint' param_name='Tint'/>
    <output0 rendertarget='StdOutput'/>
  </node>
</root>";

        // One pass that reads the screen depth, written as a.pfx, b.pfx, c.pfx.
        const string TintPfx = @"<root>
  <param name='StdInput' type='texture'/>
  <param name='StdScreenDepthBuffer' type='texture'/>
  <param name='Tint' type='vector' default='1,1,1,1'/>
  <param name='BloomStrength' type='vector' default='1,1,1,1'/>
  <rendertarget name='StdOutput' type='variable'/>
  <node name='tint' effect='ppTint'>
    <param shader_param_name='Src' param_name='StdInput'/>
    <param shader_param_name='Tint' param_name='Tint'/>
    <param shader_param_name='Bloom' param_name='BloomStrength'/>
    <param shader_param_name='Depth' param_name='StdScreenDepthBuffer'/>
    <output0 rendertarget='StdOutput'/>
  </node>
</root>";

        /// <summary>
        /// The caller owns the returned world and disposes it. scene receives the written scene's
        /// path, ready for Run.
        /// </summary>
        static TestWorld World(string postProcesses, out string scene)
        {
            TestWorld world = new TestWorld();
            TestAssets.AddEffect(world, "ppBright", "texture Src; float Gain : GAIN;");
            TestAssets.AddEffect(world, "ppCombine", "texture Src; texture Mid; float4 Tint;");
            TestAssets.AddEffect(world, "ppTint", "texture Src; float4 Tint; float4 Bloom; texture Depth;");
            world.Write("data/postscripts/glow.pfx", GlowPfx);
            foreach (string name in new[] { "a", "b", "c" })
            {
                world.Write("data/postscripts/" + name + ".pfx", TintPfx);
            }
            // The PostProcesses string is stored in the scene. "0" names no pipeline, so tests
            // that pass it add pipelines at run time.
            scene = world.Write("data/scenes/pp.scene", new SceneWriter { PostProcesses = postProcesses }.ToBytes());
            return world;
        }

        static EffectParameter Param(TestProgram p, string effect, string name)
        {
            return p.DeviceManager.EffectManager.GetEffectByName(effect).GetParameterByName(name);
        }

        static PostProcessPipeline Load(TestProgram p, string name)
        {
            return p.ResourceManager.GetPostProcessPipelineByName(name);
        }

        /// <summary>
        /// Runs one frame per step; each step acts before its frame is drawn. Gives the draw calls
        /// of each frame (a frame without post-processing draws 1: the copy to the screen).
        /// </summary>
        static int[] DrawsAfterEach(TestWorld world, string scene, params Action<TestProgram>[] steps)
        {
            int[] draws = new int[steps.Length];
            int mark = 0;
            TestProgram program = world.Run(scene, steps.Length, null, (p, n) =>
            {
                // The callback for frame n comes before frame n is drawn, so the count now holds
                // frame n - 1's draws.
                if (n > 1)
                {
                    draws[n - 2] = p.GraphicsDevice.DrawCallCount - mark;
                }
                steps[n - 1](p);
                // The mark is taken after the step, so any draws the step makes itself are not
                // charged to the frame.
                mark = p.GraphicsDevice.DrawCallCount;
            });
            // The last frame has no later callback and is read from the program after Run returns.
            // Example: mark 10 and a final count of 12 gives 2.
            draws[steps.Length - 1] = program.GraphicsDevice.DrawCallCount - mark;
            return draws;
        }

        [Fact]
        public void ASceneNamesAPipelineWhosePassesRunAfterTheSceneWithItsParameters()
        {
            string scene;
            // Flag 1, pipeline glow, then 2, the number of name/value pairs that follow.
            using (TestWorld world = World("1|glow|2|Gain|2.5|Tint|0.5,0.25,1,1", out scene))
            {
                int before = 0;
                // Counts from just before the only frame, so the 2 below are the glow pipeline's
                // two passes.
                TestProgram program = world.Run(scene, 1, p => before = p.GraphicsDevice.DrawCallCount);

                Assert.NotNull(program.Engine.Scene);
                Assert.Equal(2, program.GraphicsDevice.DrawCallCount - before);
                Assert.Equal(2.5f, Param(program, "ppBright", "Gain").GetValueSingle());
                Assert.Equal(new Vector4(0.5f, 0.25f, 1, 1), Param(program, "ppCombine", "Tint").GetValueVector4());
                Texture2D mid = Param(program, "ppCombine", "Mid").GetValueTexture2D();
                // Mid has w_ratio 0.5, so its width is half the back buffer's.
                Assert.Equal(program.GraphicsDevice.PresentationParameters.BackBufferWidth / 2, mid.Width);
            }
        }

        [Fact]
        public void AnUnknownParameterKeyInTheSceneIsSkippedAndTheSceneStillLoads()
        {
            string scene;
            // The unknown Nope pair is passed over and the pair after it is still applied.
            using (TestWorld world = World("1|glow|2|Nope|7|Gain|3", out scene))
            {
                TestProgram program = world.Run(scene, 1);

                Assert.Equal(3.0f, Param(program, "ppBright", "Gain").GetValueSingle());
            }
        }

        [Fact]
        public void ADisabledNodeDrawsNothing()
        {
            string scene;
            using (TestWorld world = World("0", out scene))
            {
                int[] draws = DrawsAfterEach(world, scene,
                    p =>
                    {
                        PostProcessPipeline glow = Load(p, "glow");
                        // With bright off, only combine draws, so the frame counts 1.
                        glow.EnableProcess("bright", false);
                        p.Engine.Renderer.AddPostProcess(glow);
                    });

                Assert.Equal(new[] { 1 }, draws);
            }
        }

        [Fact]
        public void TheBasePipelineTheQueueAndTheExtrasEachRunInTheirOwnSlots()
        {
            string scene;
            using (TestWorld world = World("0", out scene))
            {
                Vector4 bloom = Vector4.Zero;
                int[] draws = DrawsAfterEach(world, scene,
                    p =>
                    {
                        p.Engine.Renderer.SetPostProcessPipeline(Load(p, "a"));
                        p.Engine.Renderer.SetBloomStrength(new Vector4(2, 3, 4, 5));
                    },
                    p =>
                    {
                        // Read in step 2, so it holds what pipeline a pushed into ppTint's Bloom
                        // during frame 1.
                        bloom = Param(p, "ppTint", "Bloom").GetValueVector4();
                        p.Engine.Renderer.AddExtraPostProcess(Load(p, "b"));
                    },
                    p => p.Engine.Renderer.AddPostProcess(Load(p, "c")),
                    p => p.Engine.Renderer.ClearExtraPostporcess(),
                    p => p.Engine.Renderer.SetPostProcessPipeline(null));

                // One draw per one-pass pipeline that runs: a; then a and extra b; then a, b and
                // queued c; then a and c once extras are cleared; then c alone once the base is
                // null.
                Assert.Equal(new[] { 1, 2, 3, 2, 1 }, draws);
                Assert.Equal(new Vector4(2, 3, 4, 5), bloom);
            }
        }

        [Fact]
        public void ARemovedPipelineStopsAndTheOneMovedIntoItsSlotKeepsItsName()
        {
            string scene;
            using (TestWorld world = World("0", out scene))
            {
                EffectParameter gain = null;
                int[] draws = DrawsAfterEach(world, scene,
                    p =>
                    {
                        gain = Param(p, "ppBright", "Gain");
                        PostProcessPipeline a = Load(p, "a");
                        p.Engine.Renderer.AddPostProcess(a);
                        p.Engine.Renderer.AddPostProcess(Load(p, "glow"));
                        // Removing a while glow is queued behind it moves glow forward. The
                        // parameter call below still reaches it by the name glow.
                        p.Engine.Renderer.RemovePostProcess(a);
                        p.Engine.Renderer.SetPostProcessParam("glow", "Gain", "4");
                    });

                // Only glow's two passes draw, so a no longer runs.
                Assert.Equal(new[] { 2 }, draws);
                Assert.Equal(4.0f, gain.GetValueSingle());
            }
        }

        [Fact]
        public void WithSSAOOnTheShippedSSAOPassRunsEachFrameOnTheScreenDepth()
        {
            string scene;
            using (TestWorld world = World("0", out scene))
            {
                string settings = world.PathOf(Program.SettingsFile);
                // The settings file is edited before Run so that SSAO is on when the program
                // starts.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("</Settings>",
                    "<SSAO>true</SSAO><SoftParticle>false</SoftParticle></Settings>"));
                Texture2D depth = null;
                Vector4 range = Vector4.Zero;
                // The first two steps do nothing. The third reads the SSAO pass's parameters after
                // two frames have been drawn.
                int[] draws = DrawsAfterEach(world, scene, p => { }, p => { }, p =>
                {
                    depth = Param(p, "SSAO_Pass0", "ScreenDepthMap").GetValueTexture2D();
                    range = Param(p, "SSAO_Pass0", "ScreenDepthFactor").GetValueVector4();
                });

                // Each frame draws the SSAO pass and the copy to the screen.
                Assert.Equal(new[] { 2, 2, 2 }, draws);
                Assert.NotNull(depth);
                Assert.Equal(0.1f, range.X, 0.001f);
                Assert.Equal(1000.0f, range.Y, 0.1f);
                // Exact equality, so W must be computed as 1 / Y from the same float.
                Assert.Equal(1.0f / range.Y, range.W);
            }
        }

        [Fact]
        public void PoolTargetsAreHandedOutAgainOnlyOnceReleased()
        {
            using (TestWorld world = new TestWorld())
            {
                TestAssets.AddEffect(world, "ppCombine", "texture Src; texture Mid; float4 Tint;");
                world.Run(null, 1, p =>
                {
                    // A pool of its own, separate from the renderer's, so the only targets it
                    // hands out are the ones made here.
                    PostProcessSystem pool = new PostProcessSystem(p.DeviceManager);
                    StdEffect fx = p.DeviceManager.EffectManager.GetEffectByName("ppCombine");
                    // Runs a one-node pipeline built in code that reads its targets as Src and
                    // Mid, and gives the textures the effect received.
                    Func<PostProcessPipeline.RenderTargetType, string, string, Texture2D[]> run = (type, src, mid) =>
                    {
                        PostProcessPipeline pl = pool.CreatePipeline();
                        // Targets are 64 x 32 Color and named, and the returned index is used to
                        // bind them.
                        int s = pl.AddRenderTarget(type, src, 64, 32, SurfaceFormat.Color);
                        int m = pl.AddRenderTarget(type, mid, 64, 32, SurfaceFormat.Color);
                        int node = pl.AddNode("n", fx);
                        pl.SetNodeOutput(node, new[] { s }, new[] { ColorWriteChannels.All }, 1, PostProcessPipeline.BlendType.BT_Replace);
                        // Src and Mid read targets s and m, so the returned textures show which
                        // pool surfaces the pipeline received.
                        pl.AddNodeParam(node, fx.GetParameterByName("Src"), -1, s);
                        pl.AddNodeParam(node, fx.GetParameterByName("Mid"), -1, m);
                        pl.Execute(p.DeviceManager);
                        // Recycle is what gives the targets back to the pool for the next run.
                        pl.Recycle();
                        return new[] { fx.GetParameterByName("Src").GetValueTexture2D(), fx.GetParameterByName("Mid").GetValueTexture2D() };
                    };
                    const PostProcessPipeline.RenderTargetType Local = PostProcessPipeline.RenderTargetType.RTT_Local;
                    const PostProcessPipeline.RenderTargetType Persistent = PostProcessPipeline.RenderTargetType.RTT_Persistent;

                    Texture2D[] first = run(Local, "x", "y");
                    Assert.NotSame(first[0], first[1]);
                    // Local targets are handed out again after Recycle whatever their names.
                    // Assert.Equal compares element by element, so the same two surfaces come back
                    // in the same order.
                    Assert.Equal(first, run(Local, "z", "w"));

                    PostProcessPipeline holder = pool.CreatePipeline();
                    holder.AddRenderTarget(Persistent, "hist", 64, 32, SurfaceFormat.Color);
                    // holder is not recycled, so its hist target stays out. A run naming hist gets
                    // that same surface, and other gets a different one.
                    Texture2D[] shared = run(Persistent, "hist", "other");
                    Assert.NotSame(shared[0], shared[1]);
                    Assert.Same(shared[0], run(Persistent, "hist", "more")[0]);
                    holder.Recycle();
                    Texture2D[] reused = run(Persistent, "new", "newer");
                    // Once holder is recycled, hist's surface is free again. Contains is used
                    // because either new target may receive it.
                    Assert.Contains(shared[0], reused);
                });
            }
        }
    }
}
