using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public enum RenderPassType
    {
        RPT_ShadowSampling,
        RPT_ShadowMapping,
        RPT_AlphaShadowMapping,
        RPT_BackgroundShadowMapping,
        RPT_BackgroundShadowSampling,
        RPT_FogMapping,
        RPT_SSAOMapping,
        RPT_SceneColorMapping,
        RPT_StandardLightMapping
    }
}
