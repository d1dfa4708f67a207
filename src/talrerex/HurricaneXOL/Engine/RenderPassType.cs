namespace com.talrerex.HurricaneXOL.Engine
{
    /// <summary>
    /// The pass numbers the scene renderer hands to Render (EffectCacheManager.RenderPassType
    /// counts them the same way): 0/1 depth fill, 2/3 depth fill into the screen depth map, 4/5 shadow
    /// map, 6 transmissive, 8 refraction stencil mask, 10 depth fog. The lit passes 7 and 9 have no
    /// name here; Material2 gives them the full set of parameters.
    /// </summary>
    public enum RenderPassType
    {
        RPT_ShadowSampling = 0,
        RPT_BackgroundShadowSampling = 1,
        RPT_SSAOMapping = 2,
        RPT_BackgroundShadowMapping = 3,
        RPT_ShadowMapping = 4,
        RPT_AlphaShadowMapping = 5,
        RPT_StandardLightMapping = 6,
        RPT_SceneColorMapping = 8,
        RPT_FogMapping = 10
    }
}
