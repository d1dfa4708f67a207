using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    /// <summary>
    /// A helper object of the scene file: an actor with a box size and nothing to render.
    /// </summary>
    public class DummyActor : BaseActor
    {
        public DummyActor()
        {
        }

        public Vector3 Size { get; set; }
    }
}
