using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    /// <summary>The light "type" of an .sfx file (0..3); type 0 has colour only, no range.</summary>
    public enum LightType
    {
        Directional = 0,
        Point = 1,
        Project = 2,
        Cube = 3
    }
}
