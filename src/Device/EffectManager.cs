/*
 * Loads a table of named effects from XML and hands out StdEffect wrappers on demand, caching both
 * the wrappers and the underlying Effect objects. At construction, EffectManager reads the table.
 * The root's global attribute names a shared effect, and GlobalEffectParameters looks up that
 * effect's parameters once, by semantic. Effect entries from included files and from the root are
 * then stored as name-to-file-and-technique descriptions. GetEffectByName builds a StdEffect from
 * a description the first time it is asked. It loads the file through GetD3DEffect, which caches
 * by file path, so effect names that share a file share one Effect object.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;

namespace Engine.Device
{
    /// <summary>
    /// Effect全局参数集
    /// </summary>
    public class GlobalEffectParameters
    {
        /// <summary>
        /// 阴影图谱最大数量
        /// </summary>
        public const int shadowMapMaxNum = 3;
        /// <summary>
        /// 世界矩阵EP
        /// </summary>
        public EffectParameter worldEP;
        /// <summary>
        /// 相机矩阵EP
        /// </summary>
        public EffectParameter viewProjEP;
        /// <summary>
        /// 投影矩阵EP
        /// </summary>
        public EffectParameter projEP;
        /// <summary>
        /// view矩阵EP
        /// </summary>
        public EffectParameter viewEP;
        /// <summary>
        /// 实例数据流EP
        /// </summary>
        public EffectParameter instanceDataEP;
        /// <summary>
        /// Mirrors the last value pushed to the shader, so the EnableSkinBatch setter can skip
        /// redundant SetValue calls; it starts false, so setting false first does nothing.
        /// </summary>
        bool _enableSkinBatch = false;
        EffectParameter enableSkinBatchEP;
        public EffectParameter cameraPositionEP;
        public EffectParameter cameraRightEP;
        public EffectParameter cameraUpEP;
        public EffectParameter cameraFrontEP;
        public bool useScreenZ = false;
        public EffectParameter screenDepthMapEP;
        public EffectParameter cameraClipDataEP;
        public EffectParameter SSAOMapEP;
        public EffectParameter shadowMatrixEP;
        public EffectParameter shadowMapEP;
        public EffectParameter shadowMapFactorEP;
        public EffectParameter shadowMapSplitPointsEP;
        /// <summary>
        /// One matrix and one map parameter per shadow map slot, three of each because
        /// shadowMapMaxNum is 3.
        /// </summary>
        public EffectParameter[] shadowMatrixEPs = new EffectParameter[shadowMapMaxNum];
        public EffectParameter[] shadowMapEPs = new EffectParameter[shadowMapMaxNum];
        public EffectParameter lightCol0EP;
        public EffectParameter lightCol1EP;
        public EffectParameter lightCol2EP;
        public EffectParameter lightCol3EP;
        public EffectParameter lightRangeEP;
        public EffectParameter lightTextureEP;
        public EffectParameter lightColorEP;
        public EffectParameter lightMatrixEP;
        public EffectParameter mirroredReflectionMapEP;
        public EffectParameter mirroredEyeEP;
        public EffectParameter mirrorReflectionConstantEP;
        public EffectParameter screenRefractionMapEP;
        public EffectParameter screenRefractionMaskMapEP;

        public EffectParameter fogColorEP;
        public EffectParameter fogAttenFactorEP;
        public EffectParameter fogPlaneEP;
        public EffectParameter windParamsEP;
        public bool windEnable = false;
        public bool screenRefractionEnable = false;
        public bool fogEnable;
        public Vector4 lightmapScale;

        /// <summary>
        /// Preset blend states built once in the constructor; each is a single shared instance, so
        /// changing one of its fields affects every draw that uses it.
        /// </summary>
        public RenderStateManager.BlendState bsNone = new RenderStateManager.BlendState();
        public RenderStateManager.BlendState bsTranslucent = new RenderStateManager.BlendState();
        public RenderStateManager.BlendState bsAdd = new RenderStateManager.BlendState();
        public RenderStateManager.BlendState bsTransmissive = new RenderStateManager.BlendState();
        public RenderStateManager.BlendState bsModulate = new RenderStateManager.BlendState();

        /// <summary>
        /// bsOpaque is not configured in the constructor, so it keeps the values a new BlendState
        /// starts with.
        /// </summary>
        public RenderStateManager.BlendState bsOpaque = new RenderStateManager.BlendState();
        public RenderStateManager.BlendState bsSubtract = new RenderStateManager.BlendState();

        public int timeTick = 0;

        /// <summary>
        /// Takes the StdEffect wrapping the global effect and resolves every parameter by semantic
        /// rather than by name; a semantic the effect does not declare leaves that field null.
        /// </summary>
        public GlobalEffectParameters(StdEffect effect)
        {
            // Additive: color = src + dst and alpha = srcA + dstA, so 0.3 drawn over 0.5 gives
            // 0.8.
            bsAdd.alphaBlendEnable = true;
            bsAdd.srcColor = Blend.One;
            bsAdd.dstColor = Blend.One;
            bsAdd.seperateAlphaBlend = true;
            bsAdd.srcAlpha = Blend.One;
            bsAdd.dstAlpha = Blend.One;

            // Color = src + dst*(1-srcA); with src 0.4, srcA 0.5 and dst 1.0 the result is 0.4 +
            // 0.5 = 0.9. Alpha becomes dstA*(1-srcA), since the source alpha factor is Zero.
            bsTranslucent.alphaBlendEnable = true;
            bsTranslucent.srcColor = Blend.One;
            bsTranslucent.dstColor = Blend.InverseSourceAlpha;
            bsTranslucent.seperateAlphaBlend = true;
            bsTranslucent.srcAlpha = Blend.Zero;
            bsTranslucent.dstAlpha = Blend.InverseSourceAlpha;

            // Multiplies the target by the source color: color = dst*src, so src 0.5 over dst 0.8
            // gives 0.4; alpha becomes dstA*(1-srcA).
            bsTransmissive.alphaBlendEnable = true;
            bsTransmissive.srcColor = Blend.Zero;
            bsTransmissive.dstColor = Blend.SourceColor;
            bsTransmissive.seperateAlphaBlend = true;
            bsTransmissive.srcAlpha = Blend.Zero;
            bsTransmissive.dstAlpha = Blend.InverseSourceAlpha;

            // Color = src*dst + dst*(1-srcA); with src 0.5, srcA 1 and dst 0.8 that is 0.4 + 0 =
            // 0.4. Alpha is 0*srcA + 1*dstA, so the target alpha is kept.
            bsModulate.alphaBlendEnable = true;
            bsModulate.srcColor = Blend.DestinationColor;
            bsModulate.dstColor = Blend.InverseSourceAlpha;
            bsModulate.colorOp = BlendFunction.Add;
            bsModulate.seperateAlphaBlend = true;
            bsModulate.srcAlpha = Blend.Zero;
            bsModulate.dstAlpha = Blend.One;
            bsModulate.alphaOp = BlendFunction.Add;

            // ReverseSubtract computes dst - src, so src 0.2 over dst 0.7 gives 0.5; alpha is
            // 0*srcA + 1*dstA and stays as it was.
            bsSubtract.alphaBlendEnable = true;
            bsSubtract.srcColor = Blend.One;
            bsSubtract.dstColor = Blend.One;
            bsSubtract.colorOp = BlendFunction.ReverseSubtract;
            bsSubtract.seperateAlphaBlend = true;
            bsSubtract.srcAlpha = Blend.Zero;
            bsSubtract.dstAlpha = Blend.One;
            bsSubtract.alphaOp = BlendFunction.Add;

            // Factors Zero for the source and One for the destination leave both color and alpha
            // of the target exactly as they were.
            bsNone.alphaBlendEnable = true;
            bsNone.srcColor = Blend.Zero;
            bsNone.dstColor = Blend.One;
            bsNone.colorOp = BlendFunction.Add;
            bsNone.seperateAlphaBlend = true;
            bsNone.srcAlpha = Blend.Zero;
            bsNone.dstAlpha = Blend.One;
            bsNone.alphaOp = BlendFunction.Add;

            timeTick = 0;
            lightmapScale = Vector4.One;

            fogEnable = false;
            windEnable = false;


            // Each lookup is an independent linear scan of the global effect's parameters, so
            // their order here does not matter.
            enableSkinBatchEP = effect.GetParameterBySemantic("EnableSkinBatch");
            instanceDataEP = effect.GetParameterBySemantic("InstanceData");
            worldEP = effect.GetParameterBySemantic("World");
            viewProjEP = effect.GetParameterBySemantic("ViewProjection");
            projEP = effect.GetParameterBySemantic("Projection");
            viewEP = effect.GetParameterBySemantic("View");

            cameraPositionEP = effect.GetParameterBySemantic("CameraPosition");
            cameraRightEP = effect.GetParameterBySemantic("CameraRight");
            cameraUpEP = effect.GetParameterBySemantic("CameraUp");
            cameraFrontEP = effect.GetParameterBySemantic("CameraFront");
            SSAOMapEP = effect.GetParameterBySemantic("SSAOMap");

            lightCol0EP = effect.GetParameterBySemantic("LightCol0");
            lightCol1EP = effect.GetParameterBySemantic("LightCol1");
            lightCol2EP = effect.GetParameterBySemantic("LightCol2");
            lightCol3EP = effect.GetParameterBySemantic("LightCol3");
            lightMatrixEP = effect.GetParameterBySemantic("LightMatrix");
            lightColorEP = effect.GetParameterBySemantic("LightColor");
            lightRangeEP = effect.GetParameterBySemantic("LightRange");
            lightTextureEP = effect.GetParameterBySemantic("LightTexture");
            shadowMatrixEP = effect.GetParameterBySemantic("ShadowMatrix");
            shadowMapEP = effect.GetParameterBySemantic("ShadowMap");

            for (int i = 0; i < shadowMapMaxNum; ++i)
            {
                // i.ToString() builds semantics ShadowMatrix0 to ShadowMatrix2 and ShadowMap0 to
                // ShadowMap2, so the effect must use a zero-based suffix for them to be found.
                shadowMatrixEPs[i] = effect.GetParameterBySemantic("ShadowMatrix" + i.ToString());
                shadowMapEPs[i] = effect.GetParameterBySemantic("ShadowMap" + i.ToString());
            }
            shadowMapSplitPointsEP = effect.GetParameterBySemantic("ShadowMapSplitPoints");
            shadowMapFactorEP = effect.GetParameterBySemantic("ShadowMapFactor");

            mirroredReflectionMapEP = effect.GetParameterBySemantic("MirrorReflectionMap");
            mirroredEyeEP = effect.GetParameterBySemantic("MirroredEye");
            mirrorReflectionConstantEP = effect.GetParameterBySemantic("MirrorReflectionConstant");
            screenRefractionMapEP = effect.GetParameterBySemantic("ScreenRefractionMap");
            screenRefractionMaskMapEP = effect.GetParameterBySemantic("ScreenRefractionMaskMap");
            fogColorEP = effect.GetParameterBySemantic("FogColor");
            fogAttenFactorEP = effect.GetParameterBySemantic("FogAttenuationFactor");
            fogPlaneEP = effect.GetParameterBySemantic("FogPlane");
            windParamsEP = effect.GetParameterBySemantic("PI_Wind");
            screenDepthMapEP = effect.GetParameterBySemantic("ScreenDepthMap");
            cameraClipDataEP = effect.GetParameterBySemantic("CameraClipData");
        }

        /// <summary>
        /// 是否支持硬件蒙皮批处理
        /// </summary>
        public bool EnableSkinBatch
        {
            // Write-only; the shader is only updated when the value actually changes.
            set
            {
                if (_enableSkinBatch == value)
                    return;
                _enableSkinBatch = value;
                enableSkinBatchEP.SetValue(_enableSkinBatch);
            }
        }
    }
    /// <summary>
    /// Pairs the EffectPool with a StdEffect over the global effect and the GlobalEffectParameters
    /// read from it. The StdEffect must exist first, because the GlobalEffectParameters constructor
    /// reads parameters through it.
    /// </summary>
    public class StdEffectPool
    {
        StdEffect _effect;
        EffectPool _pool;
        GlobalEffectParameters _globals;
        public StdEffectPool(Effect global, EffectPool pool)
        {
            _pool = pool;
            _effect = new StdEffect(global, this);
            _globals = new GlobalEffectParameters(_effect);
        }
        /// <summary>
        /// 全局SceneEffect参数
        /// </summary>
        public GlobalEffectParameters Global { get { return _globals; } }
        public EffectPool Pool { get { return _pool; } }
    }
    /// <summary>
    /// 引擎标准的Effect，一般应用于PassSet渲染过程
    /// </summary>
    public class StdEffect
    {
        /// <summary>
        /// Effect所属的Effect池
        /// </summary>
        private StdEffectPool _pool;
        /// <summary>
        /// D3DEffect
        /// </summary>
        private Effect _effect;
        /// <summary>
        /// Set together by SetTechnique; the handle is kept so Clone can select the same technique
        /// by index, and -1 means no technique.
        /// </summary>
        private EffectTechnique _technqiue;
        private int _currentHandle = -1;

        public StdEffect(Effect effect, StdEffectPool pool)
        {
            System.Diagnostics.Debug.Assert(effect != null, "Effect should not be null!");
            _effect = effect;
            _pool = pool;
        }
        public Effect Effect { get { return _effect; } }
        /// <summary>
        /// Linear scan returning the first parameter whose name matches exactly, case-sensitively,
        /// or null when none does.
        /// </summary>
        public EffectParameter GetParameterByName(string name)
        {
            for (int i = 0; i < _effect.Parameters.Count; ++i)
            {
                EffectParameter ep = _effect.Parameters[i];
                if (ep.Name == name) return ep;
            }
            return null;
        }
        /// <summary>
        /// Same scan as GetParameterByName but compares Semantic; GlobalEffectParameters relies on
        /// the null result for semantics the effect lacks.
        /// </summary>
        public EffectParameter GetParameterBySemantic(string semantic)
        {
            for (int i = 0; i < _effect.Parameters.Count; ++i)
            {
                EffectParameter ep = _effect.Parameters[i];
                if (ep.Semantic == semantic) return ep;
            }
            return null;
        }
        /// <summary>
        /// Returns the technique's index in the Techniques collection, which is the handle
        /// SetTechnique takes, or -1 if no technique has that name.
        /// </summary>
        public int GetTechniqueHandleByName(string techname)
        {
            for (int i = 0; i < _effect.Techniques.Count; ++i)
            {
                if (_effect.Techniques[i].Name == techname) return i;
            }
            return -1;
        }

        /// <summary>
        /// Only records the choice; the technique reaches the Effect in Begin. A negative handle,
        /// such as -1 from a failed name lookup, selects no technique.
        /// </summary>
        public void SetTechnique(int handle)
        {
            _currentHandle = handle;
            if (handle < 0)
            {
                _technqiue = null;
            }
            else
            {
                _technqiue = _effect.Techniques[handle];
            }

        }

        /// <summary>
        /// 开始使用effect
        /// </summary>
        public void Begin()
        {
            // Several StdEffect objects can wrap the same cached Effect with different techniques,
            // so the technique is assigned at every Begin rather than once in SetTechnique.
            _effect.CurrentTechnique = _technqiue;
            _effect.Begin();
        }
        /// <summary>
        /// 结束使用effect
        /// </summary>
        public void End()
        {
            _effect.End();
        }
        /// <summary>
        /// 克隆Effect的全部数据
        /// </summary>
        /// <returns></returns>
        public StdEffect Clone()
        {
            // Clones the underlying Effect on the same graphics device and wraps it in the same
            // pool, then reapplies the stored handle so the clone starts with the same technique.
            StdEffect clone = new StdEffect(_effect.Clone(_effect.GraphicsDevice), _pool);
            clone.SetTechnique(_currentHandle);
            return clone;
        }
    }

    public class EffectManager : IDisposable
    {
        StdEffectPool _pool;
        /// <summary>
        /// Loaded wrappers keyed by effect name; an entry is added only after a successful load.
        /// </summary>
        Dictionary<string, StdEffect> _effects = new Dictionary<string, StdEffect>();

        private struct EffectDesc
        {
            public string fxfile;
            public string technique;
        }
        /// <summary>
        /// Descriptions from the XML tables, keyed by effect name and filled once during
        /// construction.
        /// </summary>
        Dictionary<string, EffectDesc> _effectDescs = new Dictionary<string, EffectDesc>();
        /// <summary>
        /// Effects keyed by fx file path and shared by every effect name using that file; a failed
        /// load is stored as null and is not retried.
        /// </summary>
        Dictionary<string, Effect> _d3dEffects = new Dictionary<string, Effect>();
        GraphicsDevice _device;
        ContentManager _contentManager;
        /// <summary>
        /// 构造一个EffectManager
        /// </summary>
        /// <param name="device"></param>
        /// <param name="config"></param>
        /// <param name="cm"></param>
        public EffectManager(GraphicsDevice device, Settings.StdEffectManagerCfg config, ContentManager cm)
        {
            _device = device;
            _contentManager = cm;
            // The table is loaded here because Global and GetEffectByName both go through the pool
            // it creates.
            LoadEffectTable(config.Lib);
        }

        public void Dispose()
        {
            // Disposes each cached Effect once, including the global one, which GetD3DEffect
            // cached too; null entries from failed loads are skipped.
            foreach (Effect fx in _d3dEffects.Values)
            {
                if (fx != null)
                    fx.Dispose();
            }
            _d3dEffects.Clear();
            if (_pool != null)
            {
                _pool.Pool.Dispose();
            }
        }

        /// <summary>
        /// Expects a root element named root with a global attribute; a missing root element or a
        /// missing global or file attribute throws a NullReferenceException on .Value or
        /// .Attributes.
        /// </summary>
        void LoadEffectTable(string path)
        {
            using (System.IO.Stream stream = FileSystem.Instance.LoadStream(PackingOptions.MediaCustom, path))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                XmlNode root = doc.SelectSingleNode("root");
                EffectPool pool = new EffectPool();
                // The global effect is loaded first because the StdEffectPool and its semantic
                // lookups are built from it.
                Effect global = GetD3DEffect(root.Attributes["global"].Value, pool);
                _pool = new StdEffectPool(global, pool);
                // Included tables are read before the root's own effect entries; each include must
                // have its own root element, and include elements inside it are not followed.
                XmlNodeList includeFiles = root.SelectNodes("include");
                foreach (XmlNode node in includeFiles)
                {
                    XmlDocument doc2 = new XmlDocument();
                    using (System.IO.Stream stream2 = FileSystem.Instance.LoadStream(PackingOptions.MediaCustom, node.Attributes["file"].Value))
                    {
                        doc2.Load(stream2);
                        XmlNode root2 = doc2.SelectSingleNode("root");
                        LoadEffectTableByNode(root2);
                    }
                }
                // _effectDescs.Add throws ArgumentException on a duplicate key, so an effect name
                // defined twice, in two includes or in an include and the root, stops loading.
                LoadEffectTableByNode(root);
            }
        }

        /// <summary>
        /// Reads the name, fxfile and technique attributes of each effect element; all three must
        /// be present, though technique may be empty.
        /// </summary>
        void LoadEffectTableByNode(XmlNode node)
        {
            XmlNodeList effectTable = node.SelectNodes("effect");
            foreach (XmlNode effectNode in effectTable)
            {
                string name = effectNode.Attributes["name"].Value;
                EffectDesc ed;
                ed.fxfile = effectNode.Attributes["fxfile"].Value;
                ed.technique = effectNode.Attributes["technique"].Value;
                _effectDescs.Add(name, ed);
            }
        }
        public GlobalEffectParameters Global { get { return _pool.Global; } }
        /// <summary>
        /// 通过Effect名字获取Effect，如果Effect不存在则创建一个新的
        /// </summary>
        /// <param name="effectName"></param>
        /// <returns></returns>
        public StdEffect GetEffectByName(string effectName)
        {
            // A cached wrapper is returned as is, so every caller asking for the same name shares
            // one StdEffect and its technique.
            if (_effects.ContainsKey(effectName))
            {
                return _effects[effectName];
            }
            else if (!_effectDescs.ContainsKey(effectName))
            {
                Log.Instance.Info(Log.Category.Resource, "Effect {0} not included in the _effectDescs", effectName);
                return null;
            }

            Log.Instance.StartTick();

            EffectDesc desc = _effectDescs[effectName];
            // A failed file load returns null here and nothing is cached under the effect name, so
            // later requests repeat this path and get the cached null from GetD3DEffect.
            Effect d3dEffect = GetD3DEffect(desc.fxfile, _pool.Pool);
            if (d3dEffect == null)
            {
                return null;
            }
            StdEffect effect = new StdEffect(d3dEffect, _pool);
            // An empty technique selects index 0; a name that matches no technique gives handle
            // -1, leaving no technique selected.
            if (desc.technique != "")
            {
                effect.SetTechnique(effect.GetTechniqueHandleByName(desc.technique));
            }
            else
            {
                effect.SetTechnique(0);
            }
            Log.Instance.Info(Log.Category.Resource, "load fx {0} ok in {1} ms", effectName, Log.Instance.EndTick());

            if (!_effects.ContainsKey(effectName))
            {
                _effects.Add(effectName, effect);
            }
            return effect;
        }

        /// <summary>
        /// Lists only effects loaded so far through GetEffectByName, not every name in the table,
        /// as a fresh array the caller may change.
        /// </summary>
        public string[] GetCurrentEffectList()
        {
            string[] names = new string[_effects.Keys.Count];
            _effects.Keys.CopyTo(names, 0);
            return names;
        }

        /// <summary>
        /// Returns the cached entry for a file path, which may be a null left by an earlier
        /// failure; otherwise it loads the file once and caches the result either way.
        /// </summary>
        Effect GetD3DEffect(string fxfile, EffectPool pool)
        {
            if (_d3dEffects.ContainsKey(fxfile))
            {
                return _d3dEffects[fxfile];
            }

            string fileFullPath = FileSystem.Instance.GetDataPath(fxfile);
            Effect d3dEffect;
            try
            {
                // Content asset names carry no extension, so the directory and the file name
                // without its extension are joined; a data path ending in fx/water.fx loads the
                // asset fx/water.
                string modelDataPath2 = System.IO.Path.GetDirectoryName(fileFullPath) + "/" + System.IO.Path.GetFileNameWithoutExtension(fileFullPath);
                d3dEffect = _contentManager.Load<Effect>(modelDataPath2);
            }
            catch (Exception e)
            {
                // The failure is traced with its stack and logged as a warning, then cached and
                // returned as null instead of being thrown.
                System.Diagnostics.Trace.WriteLine(string.Format("Load Effect [{0}] failed: {1}\r\n{2}", fileFullPath, e.Message, e.StackTrace), "Effect");
                Log.Instance.Warn("Error loading effect: {0}", fxfile);
                _d3dEffects.Add(fxfile, null);
                return null;
            }
            if (!_d3dEffects.ContainsKey(fxfile))
            {
                _d3dEffects.Add(fxfile, d3dEffect);
            }
            Engine.Base.Log.Instance.Info("GetD3DEffect ({0}) use totally of {1,3:0.000} ms",
                                        fxfile, Log.Instance.EndTick());
            return d3dEffect;
        }
        /// <summary>
        /// 当渲染设备准备重置的时候由外部调用
        /// </summary>
        public void OnResetting()
        {
        }

        /// <summary>
        /// 当渲染设备重置后由外部调用
        /// </summary>
        public void OnReset()
        {
        }
    }

}
