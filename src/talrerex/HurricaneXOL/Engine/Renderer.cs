using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class Renderer
    {
        public enum RenderLayer
        {
            /// <summary>The translucent layer sorted by distance (RenderPipeline takes 0 as 8 too).</summary>
            RL_TRANSLUCENCE_MAIN = 8
        }
    }
}
