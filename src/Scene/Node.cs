namespace Engine.Scene
{
    public class Node
    {
        /// <summary>
        /// The render passes that the skinned-mesh renderer tells apart. The values are the pass
        /// numbers that Xbox360SceneRenderer hands to IRenderable.Render and that the static-mesh
        /// renderer compares as plain ints: 6 transmissive, 7 colour, 8 the screen-refraction
        /// (distortion) stencil mask, 9 the stencil-tested translucent pass.
        /// </summary>
        public enum RenderType
        {
            TRANSMISSIVE = 6,
            COLOR = 7,
            DISTORTION_ENV = 8,
            DEPTH_INFO = 9
        }
    }
}
