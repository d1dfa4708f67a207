/*
 * Owns one EffectCache per shader template and defines the feature bits whose combinations form a
 * sub-shader code. Template names are interned in a static list shared by all instances, so a
 * template code is the index of its name there; the same code also indexes this instance's list of
 * caches. GetEffectWrapper grows that list on demand and hands the sub-shader code to the matching
 * cache. That cache builds effect names through GetTemplateName and logs set bits through Flags
 * and FlagNames.
 */
using System;
using System.Collections.Generic;
using Engine.Device;

namespace Engine.Base
{
    public class EffectCacheManager
    {
        public enum RenderPassType
        {
            RPT_ZFill,
            RPT_AlphaTestZFill,
            RPT_ZFillScreenDepth,
            RPT_AlphaTestZFillScreenDepth,
            RPT_ShadowMap,
            RPT_AlphaTestShadowMap,
            RPT_Transmissive,
            RPT_Normal,
            RPT_RefractionStencilMask,
            RPT_TranslucentStencilTest,
            RPT_DepthFogAtten
        }

        /// <summary>
        /// Bit positions in a sub-shader code. Max equals the number of real flags, 37, and bounds
        /// the loop over Flags and FlagNames.
        /// </summary>
        public enum Flag
            : int
        {
            Skin = 0,
            Instance,
            InstanceData,
            VT_WINDBEND,
            SSAO,
            AmbientCube,
            Lightmap,
            VertexColor,
            SimpleLight,
            ProjectLight,
            CubeLight,
            Shadowmap,
            MirrorReflection,
            ALPHATEST,
            UVAnimation,
            DoubleFace,
            TranslucentConstant,
            TranslucentMap,
            EmitColor,
            EmitMap,
            DiffuseColor,
            DiffuseMap,
            NormalMap,
            BumpConstant,
            HeightScale,
            SpecularColor,
            SpecularMap,
            SpecInDiffMapAlpha,
            EnvironmentMap,
            RefractionConstant,
            ReflectionColor,
            ReflectionMap,
            ScreenRefraction,
            Fog,
            CustomMap0,
            CustomMap1,
            CustomMap2,

            Max
        }

        /// <summary>
        /// Indexed by Flag, so the entries must stay in enum order, one per flag. A name added or
        /// moved out of step makes the missing-effect log print the wrong names.
        /// </summary>
        public static string[] FlagNames = new string[] {
            "SKIN",
            "SHADERINSTANCE",
            "INSTANCEDATA",
            "VT_WINDBEND",
            "SSAO",
            "AMBIENTCUBE",
            "LIGHTMAP",
            "ENABLEVERTEXCOLOR",
            "SIMPLELIGHTS",
            "PROJECTLIGHT",
            "CUBELIGHT",
            "SHADOWMAP",
            "MIRRORREFLECTIONMAP",
            "ALPHATEST",
            "UVANIMATION",
            "DOUBLEFACE",
            "TRANSLUCENTCONSTANT",
            "TRANSLUCENTMAP",
            "EMITCOLOR",
            "EMITMAP",
            "DIFFUSECOLOR",
            "DIFFUSEMAP",
            "NORMALMAP",
            "BUMPCONSTANT",
            "HEIGHTMAPSCALE",
            "SPECULARCOLOR",
            "SPECULARMAP",
            "SPECINDIFFMAPALPHA",
            "ENVIRONMENTMAP",
            "REFRACTIONCONSTANT",
            "REFLECTIONCOLOR",
            "REFLECTIONMAP",
            "SCREENREFRACTIONMAP",
            "FOG",
            "CUSTOMMAP0",
            "CUSTOMMAP1",
            "CUSTOMMAP2"
        };

        /// <summary>
        /// Bit mask for each Flag: index i holds 1 &lt;&lt; i. The highest, CustomMap2, is bit 36,
        /// so every mask fits in a ulong. Example: Fog is bit 33, with mask 8589934592.
        /// </summary>
        public static ulong[] Flags = new ulong[]
        {
            (ulong)1 << (int)Flag.Skin,
            (ulong)1 << (int)Flag.Instance,
            (ulong)1 << (int)Flag.InstanceData,
            (ulong)1 << (int)Flag.VT_WINDBEND,
            (ulong)1 << (int)Flag.SSAO,
            (ulong)1 << (int)Flag.AmbientCube,
            (ulong)1 << (int)Flag.Lightmap,
            (ulong)1 << (int)Flag.VertexColor,
            (ulong)1 << (int)Flag.SimpleLight,
            (ulong)1 << (int)Flag.ProjectLight,
            (ulong)1 << (int)Flag.CubeLight,
            (ulong)1 << (int)Flag.Shadowmap,
            (ulong)1 << (int)Flag.MirrorReflection,
            (ulong)1 << (int)Flag.ALPHATEST,
            (ulong)1 << (int)Flag.UVAnimation,
            (ulong)1 << (int)Flag.DoubleFace,
            (ulong)1 << (int)Flag.TranslucentConstant,
            (ulong)1 << (int)Flag.TranslucentMap,
            (ulong)1 << (int)Flag.EmitColor,
            (ulong)1 << (int)Flag.EmitMap,
            (ulong)1 << (int)Flag.DiffuseColor,
            (ulong)1 << (int)Flag.DiffuseMap,
            (ulong)1 << (int)Flag.NormalMap,
            (ulong)1 << (int)Flag.BumpConstant,
            (ulong)1 << (int)Flag.HeightScale,
            (ulong)1 << (int)Flag.SpecularColor,
            (ulong)1 << (int)Flag.SpecularMap,
            (ulong)1 << (int)Flag.SpecInDiffMapAlpha,
            (ulong)1 << (int)Flag.EnvironmentMap,
            (ulong)1 << (int)Flag.RefractionConstant,
            (ulong)1 << (int)Flag.ReflectionColor,
            (ulong)1 << (int)Flag.ReflectionMap,
            (ulong)1 << (int)Flag.ScreenRefraction,
            (ulong)1 << (int)Flag.Fog,

            (ulong)1 << (int)Flag.CustomMap0,
            (ulong)1 << (int)Flag.CustomMap1,
            (ulong)1 << (int)Flag.CustomMap2,
        };

        /// <summary>
        /// A code not yet issued by GetTemplateCode makes the list indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetTemplateName(int templateCode)
        {
            return s_templateNames[templateCode];
        }

        /// <summary>
        /// Interns the name. A linear search returns the existing index; otherwise the name is
        /// appended and its new index returned. The first name therefore gets 0 and the second 1,
        /// and since nothing here removes names, an issued code keeps its meaning.
        /// </summary>
        public static int GetTemplateCode(string templateName)
        {
            for (int i = 0; i < s_templateNames.Count; ++i)
            {
                if (s_templateNames[i] == templateName)
                {
                    return i;
                }
            }

            s_templateNames.Add(templateName);

            return s_templateNames.Count - 1;
        }

        public EffectCacheManager(EffectManager effectManager)
        {
            _effectMgr = effectManager;
        }

        /// <summary>
        /// Caches are created lazily and kept for the manager's lifetime. Example: with 2 caches
        /// and templateCode 4, caches 2, 3 and 4 are created, so the list index keeps matching the
        /// code. A null result means no effect exists under the name formed from the template and
        /// the code.
        /// </summary>
        public EffectCache.EffectWrapper GetEffectWrapper(int renderPassType, int templateCode, UInt64 subShaderCode, bool waterTransmissive)
        {
            if (templateCode >= _caches.Count)
            {
                for (int i = _caches.Count; i <= templateCode; ++i)
                {
                    EffectCache newCache = new EffectCache(i);
                    _caches.Add(newCache);
                }
            }

            return _caches[templateCode].GetWrapper(subShaderCode, _effectMgr);
        }

        /// <summary>
        /// Static, so a code stands for the same name in every EffectCacheManager instance.
        /// </summary>
        private static List<string> s_templateNames = new List<string>();

        private EffectManager _effectMgr;

        /// <summary>
        /// Position i holds the cache built for template code i.
        /// </summary>
        private List<EffectCache> _caches = new List<EffectCache>();

    }
}
