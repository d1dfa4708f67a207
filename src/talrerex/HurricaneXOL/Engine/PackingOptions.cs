using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public enum PackingOptions
    {
        Any,
        BINARY,
        ItemData,
        Material,
        MediaCustom,
        ModelData,
        PACKINGOPTION_COMMON,
        POT_PLAIN_FILE,
        Packed,
        PostScript,
        Skeleton,
        SmallPackage,
        Engine
    }
}
