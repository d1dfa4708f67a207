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
        LC_GLOBE,
        LC_SPOT
    }
}
