namespace com.talrerex.HurricaneXOL.Engine
{
    public class Renderer
    {
        public enum RenderLayer
        {
            /// <summary>The translucent layer sorted by distance (RenderPipeline takes 0 as 8 too).</summary>
            RL_TRANSLUCENCE_MAIN = 8
        }
    }
}
