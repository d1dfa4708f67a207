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
            RL_TRANSLUCENCE_MAIN
        }
    }
}
