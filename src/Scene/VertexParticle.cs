using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    /// <summary>
    /// Particle structure that is used in the GPU Particle System
    /// </summary>
    public struct VertexParticle
    {
        /// <summary>
        /// Field order and types define the per-vertex layout the GPU reads; reordering or resizing
        /// fields changes every offset.
        /// </summary>
        public Vector3 pos;
        public Vector4 color;
        public Vector2 xAxis;
        public Vector2 yAxis;
        public Vector2 texcoord;
        public Vector3 up;
        public Vector3 right;
    }
}
