using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public enum LightCategory
    {
        POINT,
        LC_DIRECTIONAL,
        /// <summary>Ambient light filling a ball round its position.</summary>
        LC_GLOBE,
        /// <summary>Projected (spot) light.</summary>
        LC_SPOT
    }
}
