using System.Collections.Generic;
using Engine.Animation;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class ActorTreeTests
    {
        private class RecordingActor : BaseActor
        {
            public List<string> Log;

            public override void OnSceneChange(Engine.Scene.Scene oldScene, Engine.Scene.Scene newScene)
            {
                Log.Add(GetName() + ":" + (oldScene == null ? "-" : "S") + ">" + (newScene == null ? "-" : "S"));
            }
        }

        /// <summary>One attach point, 3 units above the actor.</summary>
        private class PointActor : BaseActor
        {
            public override int GetAttachPointNum()
            {
                return 1;
            }

            public override Matrix GetGlobalTransformByAttachPoint(int attachPointIndex)
            {
                return Matrix.CreateTranslation(0, 0, 3) * GetGlobalTransform();
            }
        }

        private static void AssertPosition(float x, float y, float z, BaseActor actor)
        {
            Vector3 p = actor.GetGlobalTransform().Translation;
            Assert.Equal(x, p.X, 4);
            Assert.Equal(y, p.Y, 4);
            Assert.Equal(z, p.Z, 4);
        }

        [Fact]
        public void ChildrenKeepAttachOrderThroughDetachAndReattach()
        {
            DummyActor parent = new DummyActor();
            BaseActor a = new BaseActor(), b = new BaseActor(), c = new BaseActor();
            a.SetName("a");
            b.SetName("b");
            c.SetName("c");
            a.AttachTo(parent, 9);
            b.AttachTo(parent, 0);
            c.AttachTo(parent, -1);
            b.DetachFromParent();
            b.AttachTo(parent, -1);

            Assert.Equal(3, parent.GetChildNum());
            Assert.Equal(new[] { "a", "c", "b" }, new[] { parent.GetChild(0).GetName(), parent.GetChild(1).GetName(), parent.GetChild(2).GetName() });
        }

        [Fact]
        public void GlobalTransformComposesTwoLevelsAndFollowsAMovedAncestor()
        {
            BaseActor grand = new BaseActor(), parent = new BaseActor(), child = new BaseActor();
            grand.SetLocalTransform(Matrix.CreateRotationZ(MathHelper.PiOver2) * Matrix.CreateTranslation(10, 0, 0));
            parent.AttachTo(grand, -1);
            parent.SetLocalTransform(Matrix.CreateTranslation(1, 0, 0));
            child.AttachTo(parent, -1);
            child.SetLocalTransform(Matrix.CreateTranslation(0, 2, 0));
            AssertPosition(8, 1, 0, child);

            grand.SetLocalTransform(Matrix.CreateTranslation(0, 0, 5));
            AssertPosition(1, 2, 5, child);
        }

        [Fact]
        public void AttachIndexFollowsAnAttachPointOnlyWhenItNamesOne()
        {
            PointActor parent = new PointActor();
            parent.SetLocalTransform(Matrix.CreateTranslation(1, 0, 0));
            BaseActor onPoint = new BaseActor(), unknownIndex = new BaseActor();
            onPoint.AttachTo(parent, 0);
            unknownIndex.AttachTo(parent, 5);

            AssertPosition(1, 0, 3, onPoint);
            AssertPosition(1, 0, 0, unknownIndex);
        }

        [Fact]
        public void SubtreeTakesTheSceneOnAttachAndLosesItOnDetach()
        {
            Engine.Scene.Scene scene = new Engine.Scene.Scene(null);
            List<string> log = new List<string>();
            RecordingActor top = new RecordingActor { Log = log }, below = new RecordingActor { Log = log };
            top.SetName("top");
            below.SetName("below");
            below.AttachTo(top, -1);
            Assert.Empty(log);

            top.AttachTo(scene.RootActor, -1);
            top.DetachFromParent();

            Assert.Equal(new[] { "top:->S", "below:->S", "top:S>-", "below:S>-" }, log);
        }

        [Fact]
        public void UVManagerClockDrivesTheControllersItCreates()
        {
            UVAnimationManager manager = UVAnimationManager.Instance;
            Assert.Null(manager.CreateController(99, 0, 1.0f, 0, Vector4.Zero));

            // A 4 x 4 sheet of 16 frames played over 1 s: 0.55 s later frame 8 shows, row 2.
            IUVAnimationController controller = manager.CreateController(0, 0, 1.0f, 0, new Vector4(4, 4, 0, 16));
            int start = manager.GetTimeTick();
            manager.Update(0.55f);

            Assert.InRange(manager.GetTimeTick() - start, 549, 551);
            Vector4 offset = controller.GetUVOffset(manager.GetTimeTick());
            Assert.Equal(0.0f, offset.X, 4);
            Assert.Equal(0.5f, offset.Y, 4);
        }
    }
}
