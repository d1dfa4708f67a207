/*
 * Holds one material's shader-code bits, property flags, colours, constants and textures. For each
 * draw it resolves an effect wrapper from an EffectCacheManager and uploads only the parameters
 * that the resolved effect code turns on. SetShaderFlags fills _flags and ORs into the three code
 * masks, and AddTemplateCode can attach a template and key mask per render pass. GetEffectWrapper
 * merges these with the caller's dynamic code, picks which lit bits to add, applies the per-pass
 * mask, then writes parameters by pass type and advances a per-tick time function. A material can
 * also own up to four child materials; AddAdditionalMtl links them back through _parentMtl and may
 * hand them the parent's diffuse texture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using com.talrerex.HurricaneXOL.Engine;
using Engine.Animation;


using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

using Vector4 = Microsoft.Xna.Framework.Vector4;

namespace Engine.Base
{
    public class Material2 : UniqueObject
    {
        public enum SpecialMask
        {
            None,
            DepthEqualStencilMark,
            DepthGreaterStencilNotEqual
        }

        public enum ContextType
        {
            CT_OpaqueContext,
            CT_TranslucentContext,
            CT_ExtendContext
        }

        public class ContextBase
        {
            public int tempID;
        }

        /// <summary>
        /// Lighting inputs for an opaque, standard-lit draw, with four light slots. Reset nulls
        /// only those slots; lightCount, lightmap, ambientColors and the shadow and SSAO switches
        /// keep their values until set again.
        /// </summary>
        public class OpaqueStdLitContext : ContextBase
        {
            public OpaqueStdLitContext()
            {
            }

            public Texture lightmap;
            public Color[] ambientColors;
            public ILight[] lights = new ILight[4];
            public int lightCount;
            public bool receiveShadow;
            public bool receiveSSAO;

            public void Reset()
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i] = null;
                }
            }
        }

        /// <summary>
        /// Same shape as OpaqueStdLitContext, but with eight light slots whose use is counted
        /// separately by stdLightCount and extendLightCount. Reset again clears only the slots.
        /// </summary>
        public class TranslucentLitContext : ContextBase
        {
            public TranslucentLitContext()
            {
            }

            public Texture lightmap;
            public Color[] ambientColors;
            public ILight[] lights = new ILight[8];
            public int stdLightCount;
            public int extendLightCount;
            public bool receiveShadow;
            public bool receiveSSAO;

            public void Reset()
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    lights[i] = null;
                }
            }
        }

        public class ExtendContext : ContextBase
        {
            public ExtendContext()
            {
            }

            public ulong lightCode;
        }

        /// <summary>
        /// Bit values stored in _flags as ulong. PF_TRANSLUCENT, PF_OPAQUE and PF_ALL are unions of
        /// single bits, so a mask-and-compare test against them needs every member bit to be set.
        /// </summary>
        public enum PropertyFlag : int
        {
            PF_TRANSLUCENT_REFRACTION = 1 << 0,
            PF_TRANSLUCENT_SIMPLE = 1 << 1,
            PF_TRANSLUCENT = PF_TRANSLUCENT_REFRACTION | PF_TRANSLUCENT_SIMPLE,
            PF_OPAQUE_ALPHATEST = 1 << 2,
            PF_OPAQUE_NONALPHATEST = 1 << 3,
            PF_OPAQUE = PF_OPAQUE_ALPHATEST | PF_OPAQUE_NONALPHATEST,
            PF_ALL = PF_TRANSLUCENT | PF_OPAQUE,
            PF_COLORED_TRANSMISSIVE = 1 << 4,
            PF_EMIT = 1 << 5,
            PF_LITABLE = 1 << 6,
            PF_SUPPORTAMBIENT = 1 << 7,
            PF_SUPPORTLIGHTMAP = 1 << 8,
            PF_SUPPORTVERTEXCOLOR = 1 << 9,
            PF_WATERTRANSMISSIVE = 1 << 10, // for Water Render
            PF_USEINSTANCEDATA = 1 << 11, // for Material Render
            PF_ENABLEFOG = 1 << 12, // for Fog
            PF_ENABLECASTSHADOW = 1 << 13,
            PF_ENABLERECEIVESHADOW = 1 << 14,
            PF_INDEPENDENT_ZFILL = 1 << 15,
            PF_TRANSLUCENT_SUBTRACT = 1 << 16,
            PF_TRANSLUCENT_ADD = 1 << 17,
            PF_ENABLESSAO = 1 << 18,
            PF_VT_WINDBLEND = 1 << 19
        }

        Material2.SpecialMask _mask;
        public Material2.SpecialMask Mask
        {
            get { return _mask; }
            set { _mask = value; }
        }

        /// <summary>
        /// Three vertex-shader constants uploaded on every GetEffectWrapper call whose effect
        /// exposes them, whatever the pass. They also travel with CopyFrom and
        /// CopyVSRegisterParamsFrom.
        /// </summary>
        Vector4 VS_REG_PM_1 = Vector4.Zero;
        Vector4 VS_REG_PM_2 = Vector4.Zero;
        Vector4 VS_REG_PM_3 = Vector4.Zero;

        /// <summary>
        /// Defaults to an opaque, non-alpha-tested instance with all code masks empty and a
        /// translucent constant of one. _lastTimeTick starts at the manager's current tick, so the
        /// first elapsed delta in GetEffectWrapper is measured from construction.
        /// </summary>
        public Material2()
        {
            VS_REG_PM_1 = Vector4.Zero;
            VS_REG_PM_2 = Vector4.Zero;
            VS_REG_PM_3 = Vector4.Zero;
            _templateCode = 0;
            _bInstance = true;
            _flags = (ulong)Material2.PropertyFlag.PF_OPAQUE_NONALPHATEST;
            _baseCode = 0;
            _stdLitOnlyCode = 0;
            _litOnlyCode = 0;
            _translucentConstant = new Vector4(1.0f);
            _timeFunction = new Vector4(0.0f);
            _currentTimeFunc = new Vector4(0.0f);
            _currentTimeFuncPacked = new Vector4(0.0f);
            _lastTimeTick = UVAnimationManager.Instance.GetTimeTick();
            _bInheritDiffMap = false;
        }

        /// <summary>
        /// _currentTimeFunc accumulates elapsed ticks per component, and _currentTimeFuncPacked
        /// holds each component's position within its period as a fraction. _timeFunction holds the
        /// periods, already scaled by SetShaderFlags.
        /// </summary>
        private Vector4 _currentTimeFunc;
        private Vector4 _currentTimeFuncPacked;
        private Vector4 _timeFunction;
        private int _lastTimeTick;

        /// <summary>
        /// Per-render-pass override: templateCode replaces _templateCode, and definedMaxCode is
        /// ANDed with the effect code so bits the pass template does not define are dropped.
        /// </summary>
        public struct TemplateCodes
        {
            public int templateCode;
            public ulong definedMaxCode;
        }

        /// <summary>
        /// Keyed by render pass type. Empty means every pass uses _templateCode with an unmasked
        /// code.
        /// </summary>
        private Dictionary<int, TemplateCodes> _RPT_TemplateCodeMap = new Dictionary<int, TemplateCodes>();

        private Vector4 _diffuseColor = Vector4.Zero;
        private Vector4 _specularColor = Vector4.Zero;
        private Vector4 _emitColor = Vector4.Zero;
        private Vector4 _reflectionColor = Vector4.Zero;

        private Vector4 _bumpConstant = Vector4.Zero;
        private Vector4 _refractionConstant = Vector4.Zero;
        private Vector4 _translucentConstant = Vector4.One;

        private int _templateCode;
        private Texture _diffuseMap;
        private Texture _emitMap;
        private Texture _translucentMap;
        private Texture _specularMap;
        private Texture _reflectionMap;
        private Texture _normalMap;
        private Texture _environmentMap;
        private Texture _customMap0;
        private Texture _customMap1;
        private Texture _customMap2;

        /// <summary>
        /// _baseCode is always part of the effect code. _stdLitOnlyCode is added only when the
        /// dynamic code has neither ProjectLight nor CubeLight. _litOnlyCode is added when either
        /// of those is present, or with SimpleLight.
        /// </summary>
        private ulong _baseCode;
        private ulong _stdLitOnlyCode;
        private ulong _litOnlyCode;

        /// <summary>
        /// PropertyFlag bits, widened to ulong so they combine with the effect-code masks in the
        /// same arithmetic.
        /// </summary>
        private ulong _flags;

        private bool _bInstance;

        private bool _bInheritDiffMap;

        private Engine.Animation.IUVAnimationController _uvAnimController;

        /// <summary>
        /// Each Is… property here tests one PropertyFlag bit in _flags by masking and comparing
        /// with that bit.
        /// </summary>
        public bool IsUseInstanceData
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_USEINSTANCEDATA) == (ulong)Material2.PropertyFlag.PF_USEINSTANCEDATA; }
        }

        public bool IsSupportAmbient
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_SUPPORTAMBIENT) == (ulong)Material2.PropertyFlag.PF_SUPPORTAMBIENT; }
        }

        public bool IsSupportLightmap
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_SUPPORTLIGHTMAP) == (ulong)Material2.PropertyFlag.PF_SUPPORTLIGHTMAP; }
        }

        public bool IsSupportVertexColor
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_SUPPORTVERTEXCOLOR) == (ulong)Material2.PropertyFlag.PF_SUPPORTVERTEXCOLOR; }
        }

        public bool IsLitable
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_LITABLE) == (ulong)Material2.PropertyFlag.PF_LITABLE; }
        }

        public bool IsContainEmissive
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_EMIT) == (ulong)Material2.PropertyFlag.PF_EMIT; }
        }

        public ulong Flags
        {
            get { return _flags; }
        }

        public bool IsCastShadowEnabled
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_ENABLECASTSHADOW) == (ulong)Material2.PropertyFlag.PF_ENABLECASTSHADOW; }
        }

        public bool IsReceiveShadowEnabled
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_ENABLERECEIVESHADOW) == (ulong)Material2.PropertyFlag.PF_ENABLERECEIVESHADOW; }
        }

        public bool IsSSAOEnabled
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_ENABLESSAO) == (ulong)Material2.PropertyFlag.PF_ENABLESSAO; }
        }

        public bool IsWindBendEnabled
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_VT_WINDBLEND) == (ulong)Material2.PropertyFlag.PF_VT_WINDBLEND; }
        }

        public bool IsWaterTransmissive
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_WATERTRANSMISSIVE) == (ulong)Material2.PropertyFlag.PF_WATERTRANSMISSIVE; }
        }

        public bool IsScreenRefraction
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION) == (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION; }
        }

        public bool IsColoredTransmissive
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_COLORED_TRANSMISSIVE) == (ulong)Material2.PropertyFlag.PF_COLORED_TRANSMISSIVE; }
        }

        /// <summary>
        /// True when either translucent bit is set. SetShaderFlags sets at most one of them, and
        /// only when alphaTest is false.
        /// </summary>
        public bool IsTranslucent
        {
            get { return (_flags & (ulong)(Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION | Material2.PropertyFlag.PF_TRANSLUCENT_SIMPLE)) != 0; }
        }

        /// <summary>
        /// Set only for translucent materials with simpleTransmissive, when blend was exactly "Add"
        /// or "Subtract".
        /// </summary>
        public bool IsSubract
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_SUBTRACT) == (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_SUBTRACT; }
        }

        public bool IsAdd
        {
            get { return (_flags & (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_ADD) == (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_ADD; }
        }

        public bool IsInstance
        {
            get { return _bInstance; }
        }

        public bool IsInheritDiffMap
        {
            get { return _bInheritDiffMap; }
        }

        /// <summary>
        /// Builds the effect code for this draw, fetches the matching wrapper from mgr, and writes
        /// this material's parameters into it. Returns null when the manager has no wrapper or
        /// effect for that key. For example, if dynamicCode carries CubeLight, the key is _baseCode
        /// | dynamicCode | _litOnlyCode and the standard-lit-only bits, such as MirrorReflection,
        /// are left out. timeTick drives both UV animation and the time-function block.
        /// </summary>
        public EffectCache.EffectWrapper GetEffectWrapper(int renderPassType, EffectCacheManager mgr, ulong dynamicCode, int timeTick)
        {
            ulong effectCode = _baseCode | dynamicCode;

            if ((_flags & (ulong)Material2.PropertyFlag.PF_ENABLEFOG) != (ulong)Material2.PropertyFlag.PF_ENABLEFOG)
            {
                // Without PF_ENABLEFOG, the Flag.Fog bit is cleared even if the caller's dynamic
                // code requested it. Subtracting the masked bit clears exactly that bit and leaves
                // the others as they are.
                effectCode -= effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Fog];
            }

            // Mask of the two light kinds that switch the material from standard-lit bits to
            // lit-only bits.
            ulong lightCode = EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ProjectLight] | EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CubeLight];

            // When neither Flag.ProjectLight nor Flag.CubeLight is present, only the standard-lit
            // bits are added. The lit-only bits are added as well if Flag.SimpleLight is set. When
            // either light bit is present, only the lit-only bits are added.
            if ((dynamicCode & lightCode) == 0)
            {
                effectCode |= _stdLitOnlyCode;

                if ((dynamicCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight]) != 0)
                {
                    effectCode |= _litOnlyCode;
                }
            }
            else
            {
                effectCode |= _litOnlyCode;
            }

            int templateCode = _templateCode;
            // With no per-pass entries, the material's own template and the unmasked key are used. Once any
            // entry exists, every render pass this material is drawn with must have one, because
            // the dictionary indexer throws KeyNotFoundException for a missing key.
            if (_RPT_TemplateCodeMap.Count > 0)
            {
                // The mask also decides which parameters get uploaded below, because every later
                // test reads the masked code. If effectCode has DiffuseMap and NormalMap but
                // definedMaxCode keeps only DiffuseMap, the normal map is neither part of the key
                // nor set.
                effectCode &= _RPT_TemplateCodeMap[renderPassType].definedMaxCode;
                templateCode = _RPT_TemplateCodeMap[renderPassType].templateCode;
            }

            // The cache key is the render pass, the template and the final effect code. Water
            // transmission is passed as a separate argument.
            EffectCache.EffectWrapper ef = mgr.GetEffectWrapper(renderPassType, templateCode, effectCode, IsWaterTransmissive);

            if (ef == null || ef.effect == null) return null;

            if (ef.VS_REG_PM_1.effectParameter != null) ef.VS_REG_PM_1.SetValue(VS_REG_PM_1);
            if (ef.VS_REG_PM_2.effectParameter != null) ef.VS_REG_PM_2.SetValue(VS_REG_PM_2);
            if (ef.VS_REG_PM_3.effectParameter != null) ef.VS_REG_PM_3.SetValue(VS_REG_PM_3);

            // Shadow, lighting, SSAO and fog passes bind at most the diffuse map. The scene-colour
            // pass binds only the translucency inputs. Every other pass binds every parameter
            // whose bit is in effectCode.
            switch (renderPassType)
            {
                case (int)RenderPassType.RPT_ShadowSampling:
                case (int)RenderPassType.RPT_ShadowMapping:
                case (int)RenderPassType.RPT_AlphaShadowMapping:
                case (int)RenderPassType.RPT_StandardLightMapping:
                case (int)RenderPassType.RPT_BackgroundShadowMapping:
                case (int)RenderPassType.RPT_BackgroundShadowSampling:
                case (int)RenderPassType.RPT_SSAOMapping:
                case (int)RenderPassType.RPT_FogMapping:
                    {
                        // Bound only for alpha-tested materials. The test reads _flags rather than
                        // effectCode, so the DiffuseMap code bit is not consulted in these passes.
                        if ((_flags & (ulong)Material2.PropertyFlag.PF_OPAQUE_ALPHATEST) == (ulong)Material2.PropertyFlag.PF_OPAQUE_ALPHATEST)
                            ef.DiffuseMap.SetValue(_diffuseMap);
                        break;
                    }
                case (int)RenderPassType.RPT_SceneColorMapping:
                    {
                        // Checked only in debug builds. In release, an opaque material in this
                        // pass simply falls through to the bit tests below.
                        Debug.Assert(IsTranslucent == true);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentConstant]))
                            ef.TranslucentConstant.SetValue(_translucentConstant);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentMap]))
                            ef.TranslucentMap.SetValue(_translucentMap);
                        break;
                    }
                default:
                    {
                        // Each value is written only when its bit survived the fog clearing, the
                        // lit-bit choice and the per-pass mask, so parameters the selected effect
                        // was not built with are left untouched.
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentConstant]))
                            ef.TranslucentConstant.SetValue(_translucentConstant);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.TranslucentMap]))
                            ef.TranslucentMap.SetValue(_translucentMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.DiffuseColor]))
                            ef.DiffuseColor.SetValue(_diffuseColor);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.DiffuseMap]))
                            ef.DiffuseMap.SetValue(_diffuseMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SpecularColor]))
                            ef.SpecularColor.SetValue(_specularColor);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SpecularMap]))
                            ef.SpecularMap.SetValue(_specularMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EmitColor]))
                            ef.EmitColor.SetValue(_emitColor);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EmitMap]))
                            ef.EmitMap.SetValue(_emitMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ReflectionColor]))
                            ef.ReflectionColor.SetValue(_reflectionColor);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ReflectionMap]))
                            ef.ReflectionMap.SetValue(_reflectionMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.NormalMap]))
                            ef.NormalMap.SetValue(_normalMap);
                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.BumpConstant]))
                            ef.BumpConstant.SetValue(_bumpConstant);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.RefractionConstant]))
                            ef.RefractionConstant.SetValue(_refractionConstant);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.EnvironmentMap]))
                            ef.EnvironmentMap.SetValue(_environmentMap);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap0]))
                            ef.CustomMap0.SetValue(_customMap0);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap1]))
                            ef.CustomMap1.SetValue(_customMap1);

                        if (0 != (effectCode & EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CustomMap2]))
                            ef.CustomMap2.SetValue(_customMap2);
                        break;
                    }
            }

            // The controller computes the UV offset for this tick. Nothing is written when the
            // effect has no UVAnimationFactor parameter.
            if (_uvAnimController != null && ef.UVAnimationFactor.effectParameter != null)
            {
                ef.UVAnimationFactor.SetValue(_uvAnimController.GetUVOffset(timeTick));
            }

            // A child material takes its parent's packed time values as they stood after the
            // parent's most recent call, and only when this call's tick differs from the child's
            // last recorded tick.
            if (_parentMtl != null && timeTick != _lastTimeTick)
            {
                _currentTimeFuncPacked = _parentMtl._currentTimeFuncPacked;
            }

            // The time function counts as active when any period is positive. The packed value is
            // uploaded on every call, but it is recomputed only when the tick has moved.
            if (_timeFunction.X > 0 || _timeFunction.Y > 0 || _timeFunction.Z > 0 || _timeFunction.W > 0)
            {
                if (timeTick != _lastTimeTick)
                {
                    // The same elapsed delta is added to all four components. For example, with a
                    // period of 2000, a current value of 1500 and a delta of 800, X becomes 2300,
                    // then wraps to 300, and packs to 0.15.
                    _currentTimeFunc = _currentTimeFunc + new Vector4((float)(timeTick - _lastTimeTick));

                    // Periods of 1 or less pack to zero. Requiring more than 1 keeps the int
                    // divisor at least 1, so the modulo below cannot divide by zero.
                    if (_timeFunction.X <= 1.0f)
                        _currentTimeFuncPacked.X = 0;
                    else
                    {
                        // Both operands are truncated to int before the modulo, so fractional
                        // ticks and fractional periods are dropped. A period of 2.7 wraps at 2.
                        _currentTimeFunc.X = ((int)_currentTimeFunc.X) % ((int)_timeFunction.X);
                        _currentTimeFuncPacked.X = ((float)_currentTimeFunc.X) / ((float)_timeFunction.X);
                    }

                    if (_timeFunction.Y <= 1.0f)
                        _currentTimeFuncPacked.Y = 0;
                    else
                    {
                        _currentTimeFunc.Y = ((int)_currentTimeFunc.Y) % ((int)_timeFunction.Y);
                        _currentTimeFuncPacked.Y = ((float)_currentTimeFunc.Y) / ((float)_timeFunction.Y);
                    }

                    if (_timeFunction.Z <= 1.0f)
                        _currentTimeFuncPacked.Z = 0;
                    else
                    {
                        _currentTimeFunc.Z = ((int)_currentTimeFunc.Z) % ((int)_timeFunction.Z);
                        _currentTimeFuncPacked.Z = ((float)_currentTimeFunc.Z) / ((float)_timeFunction.Z);
                    }

                    if (_timeFunction.W <= 1.0f)
                        _currentTimeFuncPacked.W = 0;
                    else
                    {
                        _currentTimeFunc.W = ((int)_currentTimeFunc.W) % ((int)_timeFunction.W);
                        _currentTimeFuncPacked.W = ((float)_currentTimeFunc.W) / ((float)_timeFunction.W);
                    }

                    // Recorded only inside the active branch, so a material with no positive
                    // period keeps its construction-time tick here.
                    _lastTimeTick = timeTick;
                }
                ef.TimeFunction.SetValue(_currentTimeFuncPacked);
            }
            return ef;
        }

        /// <summary>
        /// Used for every pass only while _RPT_TemplateCodeMap is empty. Once any per-pass entry
        /// exists, the mapped template wins.
        /// </summary>
        public void SetTemplateCode(int templateCode)
        {
            _templateCode = templateCode;
        }

        /// <summary>
        /// The first registration for a render pass wins. Later calls with the same pass are
        /// ignored without error, even if they carry a different template or mask.
        /// </summary>
        public void AddTemplateCode(int renderPassType, int templateCode, ulong definedMaxCode)
        {
            if (!_RPT_TemplateCodeMap.ContainsKey(renderPassType))
            {
                TemplateCodes tc;
                tc.definedMaxCode = definedMaxCode;
                tc.templateCode = templateCode;

                _RPT_TemplateCodeMap.Add(renderPassType, tc);
            }
        }

        /// <summary>
        /// Rebuilds _flags from zero on every call, but ORs into _baseCode, _stdLitOnlyCode and
        /// _litOnlyCode. Repeated calls therefore accumulate code bits while the flags reflect only
        /// the last call. alphaTest takes precedence over translucent. blend is read only for
        /// translucent materials with simpleTransmissive, and is compared exactly and
        /// case-sensitively.
        /// </summary>
        public void SetShaderFlags(ulong baseFlag, ulong stdLitOnlyFlag, ulong litOnlyFlag,
            bool emit, bool alphaTest, bool doubleFace, bool screenRefraction, bool mirroredReflection, bool simpleTransmissive, bool translucent,
            bool supportAmbient, bool supportLightmap, bool litable, bool vertexColor, Vector4 timeFunction, bool waterTransmissive,
            bool useInstanceData, bool enableFog, bool enableCastShadow, bool enableReceiveShadow, bool enableSSAO, bool windBend, bool independentZFill, string blend)
        {
            _flags = 0;

            _stdLitOnlyCode |= stdLitOnlyFlag;
            _litOnlyCode |= litOnlyFlag;
            _baseCode |= baseFlag;

            if (independentZFill)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_INDEPENDENT_ZFILL;
            }

            if (enableCastShadow)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_ENABLECASTSHADOW;
            }

            if (enableReceiveShadow)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_ENABLERECEIVESHADOW;
            }

            if (enableSSAO)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_ENABLESSAO;
            }

            if (windBend)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_VT_WINDBLEND;
            }

            // Placed in the base code, so double-sided rendering applies in every pass and light
            // setup.
            if (doubleFace)
            {
                _baseCode |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.DoubleFace];
            }

            // Placed in the standard-lit-only code, so mirrored reflection drops out whenever the
            // dynamic code carries ProjectLight or CubeLight.
            if (mirroredReflection)
            {
                _stdLitOnlyCode |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.MirrorReflection];
            }

            if (emit)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_EMIT;
            }

            if (alphaTest)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_OPAQUE_ALPHATEST;
                // The alpha-test bit goes into both the flags and the base code, so it appears in
                // every effect key for this material.
                _baseCode |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ALPHATEST];
            }
            else if (translucent)
            {
                if (screenRefraction)
                {
                    _flags |= (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION;
                }
                else
                {
                    _flags |= (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_SIMPLE;
                }


                // Coloured transmission excludes the add and subtract blends. Any blend string
                // other than the two shown leaves plain translucency.
                if (!simpleTransmissive)
                {
                    _flags |= (ulong)Material2.PropertyFlag.PF_COLORED_TRANSMISSIVE;
                }
                else if (blend == "Add")
                {
                    _flags |= (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_ADD;
                }
                else if (blend == "Subtract")
                {
                    _flags |= (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_SUBTRACT;
                }
            }
            else
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_OPAQUE_NONALPHATEST;
            }

            if (supportAmbient)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_SUPPORTAMBIENT;
            }

            if (supportLightmap)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_SUPPORTLIGHTMAP;
            }

            if (litable)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_LITABLE;
            }

            if (vertexColor)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_SUPPORTVERTEXCOLOR;
            }

            if (waterTransmissive)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_WATERTRANSMISSIVE;
            }

            if (useInstanceData)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_USEINSTANCEDATA;
            }

            if (enableFog)
            {
                _flags |= (ulong)Material2.PropertyFlag.PF_ENABLEFOG;
            }

            // Scales each period by 1000 into timeTick units. For example, 2.5 becomes 2500, and a
            // component of 0.001 or less ends up at 1 or below and so packs to zero.
            _timeFunction = timeFunction * 1000;
        }

        public void SetInheritDiffMap(bool inherit)
        {
            _bInheritDiffMap = inherit;
        }

        /// <summary>
        /// Each call replaces the controller with a new one from the shared manager. CopyFrom later
        /// shares this same controller reference with the copying material.
        /// </summary>
        public void SetUVAnimation(int animType, int playMode, float playTime, float interval, Vector4 data)
        {
            _uvAnimController = UVAnimationManager.Instance.CreateController(animType, playMode, playTime, interval, data);
        }

        public void SetInstance(bool instance)
        {
            _bInstance = instance;
        }

        public void SetTranslucentConstant(Vector4 constant)
        {
            _translucentConstant = constant;
        }

        public void SetDiffuseColor(Vector4 color)
        {
            _diffuseColor = color;
        }

        public void SetEmitColor(Vector4 color)
        {
            _emitColor = color;
        }

        public void SetSpecularColor(Vector4 color)
        {
            _specularColor = color;
        }

        public void SetReflectionColor(Vector4 color)
        {
            _reflectionColor = color;
        }

        public void SetBumpConstant(Vector4 constant)
        {
            _bumpConstant = constant;
        }

        public void SetRefractionConstant(Vector4 constant)
        {
            _refractionConstant = constant;
        }

        public void SetTranslucentMap(Texture map)
        {
            _translucentMap = map;
        }

        public void SetEmitMap(Texture map)
        {
            _emitMap = map;
        }

        public void SetDiffuseMap(Texture map)
        {
            _diffuseMap = map;
        }

        public void SetSpecularMap(Texture map)
        {
            _specularMap = map;
        }

        public void SetReflectionMap(Texture map)
        {
            _reflectionMap = map;
        }

        public void SetNormalMap(Texture map)
        {
            _normalMap = map;
        }

        public void SetEnvironmentMap(Texture map)
        {
            _environmentMap = map;
        }

        public void SetCustomMap0(Texture map)
        {
            _customMap0 = map;
        }

        public void SetCustomMap1(Texture map)
        {
            _customMap1 = map;
        }

        public void SetCustomMap2(Texture map)
        {
            _customMap2 = map;
        }

        public void SetVS_REG_PM_1(Vector4 constant)
        {
            VS_REG_PM_1 = constant;
        }

        public void SetVS_REG_PM_2(Vector4 constant)
        {
            VS_REG_PM_2 = constant;
        }

        public void SetVS_REG_PM_3(Vector4 constant)
        {
            VS_REG_PM_3 = constant;
        }

        /// <summary>
        /// Copies every shader input, the flags, the code masks and the per-pass map; textures and
        /// the UV controller are shared by reference. It does not copy the running time state
        /// (_currentTimeFunc, packed values, _lastTimeTick), Mask, the child-material links or
        /// _enable.
        /// </summary>
        public void CopyFrom(Material2 mtl)
        {
            VS_REG_PM_1 = mtl.VS_REG_PM_1;
            VS_REG_PM_2 = mtl.VS_REG_PM_2;
            VS_REG_PM_3 = mtl.VS_REG_PM_3;

            _templateCode = mtl._templateCode;
            _timeFunction = mtl._timeFunction;

            _diffuseColor = mtl._diffuseColor;
            _emitColor = mtl._emitColor;
            _translucentConstant = mtl._translucentConstant;

            _specularColor = mtl._specularColor;
            _reflectionColor = mtl._reflectionColor;

            _bumpConstant = mtl._bumpConstant;
            _refractionConstant = mtl._refractionConstant;

            _diffuseMap = mtl._diffuseMap;
            _emitMap = mtl._emitMap;
            _translucentMap = mtl._translucentMap;
            _specularMap = mtl._specularMap;
            _reflectionMap = mtl._reflectionMap;
            _normalMap = mtl._normalMap;
            _environmentMap = mtl._environmentMap;
            _customMap0 = mtl._customMap0;
            _customMap1 = mtl._customMap1;
            _customMap2 = mtl._customMap2;

            _baseCode = mtl._baseCode;
            _stdLitOnlyCode = mtl._stdLitOnlyCode;
            _litOnlyCode = mtl._litOnlyCode;

            _bInstance = mtl._bInstance;
            _flags = mtl._flags;
            _uvAnimController = mtl._uvAnimController;

            // Cleared first so that entries from an earlier setup do not survive alongside the
            // source's. The TemplateCodes structs are copied by value.
            _RPT_TemplateCodeMap.Clear();
            foreach (int key in mtl._RPT_TemplateCodeMap.Keys)
            {
                _RPT_TemplateCodeMap.Add(key, mtl._RPT_TemplateCodeMap[key]);
            }

            _bInheritDiffMap = mtl._bInheritDiffMap;
        }

        /// <summary>
        /// Besides the three vertex-shader constants, this copies the time-function periods. The
        /// running accumulator is not copied, so phases restart from this material's own state.
        /// </summary>
        public void CopyVSRegisterParamsFrom(Material2 mtl)
        {
            VS_REG_PM_1 = mtl.VS_REG_PM_1;
            VS_REG_PM_2 = mtl.VS_REG_PM_2;
            VS_REG_PM_3 = mtl.VS_REG_PM_3;
            _timeFunction = mtl._timeFunction;
        }

        /// <summary>
        /// Child-material slots are allocated lazily as four entries by AddAdditionalMtl.
        /// _additionalMtlNum counts the non-null slots, _parentMtl links a child back to its owner,
        /// and _enable is switched by the owner's SetAdditionalMtl.
        /// </summary>
        public Material2[] _additionalMtls;
        public int _additionalMtlNum;
        public Material2 _parentMtl;
        public bool _enable;
        /// <summary>
        /// Needs AddAdditionalMtl to have allocated the array, and an index from 0 to 3. Otherwise
        /// the array access throws, while an empty slot is silently skipped.
        /// </summary>
        public void SetAdditionalMtl(int index, bool enable)
        {
            if (_additionalMtls[index] != null)
                _additionalMtls[index]._enable = enable;
        }

        public Material2 GetAdditionalMtl(int index)
        {
            if (_additionalMtls[index] != null)
                return _additionalMtls[index];
            else
                return null;
        }

        /// <summary>
        /// Runs the diffuse-map inheritance before storing the child and replaces whatever occupied
        /// the slot. The count is recomputed by scanning all slots, so re-adding at an occupied
        /// index leaves it unchanged: with slots 0 and 2 filled, adding at 2 again keeps the count
        /// at 2.
        /// </summary>
        public void AddAdditionalMtl(int index, Material2 mtl)
        {
            if (_additionalMtls == null)
                _additionalMtls = new Material2[4];

            InheritDiffMap(this, mtl);
            _additionalMtls[index] = mtl;
            _additionalMtls[index]._parentMtl = this;
            _additionalMtlNum = 0;
            for (int i = 0; i < _additionalMtls.Length; i++)
            {
                if (_additionalMtls[i] != null)
                    _additionalMtlNum++;
            }
        }

        /// <summary>
        /// Acts only when the destination has opted in through SetInheritDiffMap, and only replaces
        /// maps the destination already has. A destination with an emit map and a diffuse map gets
        /// the source's diffuse texture in both, while a destination with neither gains nothing.
        /// </summary>
        public void InheritDiffMap(Material2 srcMtl, Material2 destMtl)
        {
            if (destMtl._bInheritDiffMap)
            {
                if (destMtl._emitMap != null && srcMtl._diffuseMap != null)
                    destMtl._emitMap = srcMtl._diffuseMap;
                if (destMtl._diffuseMap != null && srcMtl._diffuseMap != null)
                    destMtl._diffuseMap = srcMtl._diffuseMap;
            }
        }
    }
}
