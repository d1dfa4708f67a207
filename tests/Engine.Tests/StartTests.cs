/*
 * Checks how the program starts with no scene or with a missing scene file: in both cases
 * Engine.Scene stays null and frames are cleared to cyan, and a missing file is reported on
 * standard error while the run goes on.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Engine.Tests
{
    public class StartTests
    {
        [Fact]
        public void WithoutASceneTheProgramClearsEveryFrameToCyan()
        {
            using (TestWorld world = new TestWorld())
            {
                TestProgram program = world.Run(null, 3);

                Assert.Null(program.Engine.Scene);
                Assert.Equal(3, program.Frames);
                // At least one clear per frame; extra clears are allowed.
                Assert.True(program.GraphicsDevice.ClearCount >= 3);
                Assert.Equal(Color.Cyan, program.GraphicsDevice.LastClearColor);
                Assert.Equal(0, program.GraphicsDevice.DrawCallCount);
            }
        }

        [Fact]
        public void AMissingSceneFileIsReportedAndTheProgramGoesOn()
        {
            using (TestWorld world = new TestWorld())
            {
                StringWriter errors = new StringWriter();
                TextWriter previous = Console.Error;
                // Captures the report; the finally restores the real stream so later tests are
                // unaffected even if Run throws.
                Console.SetError(errors);
                TestProgram program;
                try
                {
                    program = world.Run(world.PathOf("data/scenes/missing.scene"), 2);
                }
                finally
                {
                    Console.SetError(previous);
                }

                Assert.Contains("Cannot load the scene", errors.ToString());
                Assert.Null(program.Engine.Scene);
                Assert.Equal(Color.Cyan, program.GraphicsDevice.LastClearColor);
            }
        }
    }
}
