/*
 * Renders one frame of a scene for a single view into off-screen targets, then onto the screen or
 * a chosen target. Render is the entry point. It resets per-frame device state and builds the
 * post-process chain. It then calls, in order, the screen-depth pass, the SSAO pass, the shadow
 * pass, the water reflection/underwater pass and the main pass. These passes talk to each other
 * through shared render targets and through global effect parameters held by the DeviceManager.
 * InternalRender draws one view set with batched lighting contexts. Post-process pipelines are
 * kept in descriptor lists whose active prefix lengths are tracked by counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using static Engine.Device.RenderTargetManager;
using Engine.Animation;
using Engine.Device;

namespace Engine.Scene
{
    /// <summary>
    /// Class defining a Xbox360 scene renderer.
    /// </summary>
    public class Xbox360SceneRenderer : ISceneRenderer
    {
        /// <summary>
        /// When positive, replaces the back-buffer width when sizing the screen-sized targets, both
        /// in the constructor and when created on demand, and caps the viewport width in
        /// RenderNormalRT. Zero or a negative value means the back-buffer width is used. The field
        /// is static, so it is shared by every instance and must be set before construction to
        /// affect the buffers made there.
        /// </summary>
        public static int InternalRenderWidth;
        /// <summary>
        /// Height counterpart of InternalRenderWidth with the same rules. For example, 0 with a
        /// 720-line back buffer gives 720, and 540 gives 540.
        /// </summary>
        public static int InternalRenderHeight;

        /// <summary>
        /// Batching pipeline passed to every IRenderable.Render call. Each drawing phase ends with
        /// Flush so that queued draws reach the device before render states or targets change under
        /// them.
        /// </summary>
        private RenderPipeline _pipeline = new RenderPipeline();

        /// <summary>
        /// Preset blend states, configured once in InitRenderStates and applied through
        /// RenderStateManager. _bsOpaque is not touched there, so it keeps the BlendState defaults
        /// and serves as the plain overwrite state.
        /// </summary>
        private Device.RenderStateManager.BlendState _bsDisableColor = new Device.RenderStateManager.BlendState();
        private Device.RenderStateManager.BlendState _bsNone = new Device.RenderStateManager.BlendState();
        private Device.RenderStateManager.BlendState _bsOpaque = new Device.RenderStateManager.BlendState();
        private Device.RenderStateManager.BlendState _bsAdd = new Device.RenderStateManager.BlendState();

        /// <summary>
        /// The red-only and green-only states mask colour writes to one channel. _bsDepthFogAtten
        /// blends toward the device blend factor. The underwater and reflection fog passes in
        /// RenderReflectionRT use the green-only and fog states.
        /// </summary>
        private Device.RenderStateManager.BlendState _bsReplaceRedOnly = new Device.RenderStateManager.BlendState();
        private Device.RenderStateManager.BlendState _bsReplaceGreenOnly = new Device.RenderStateManager.BlendState();
        private Device.RenderStateManager.BlendState _bsDepthFogAtten = new Device.RenderStateManager.BlendState();

        /// <summary>
        /// _dsZWrite both tests and writes depth. The two read-only variants test without writing.
        /// Only the opaque read-only one sets LessEqual, so a surface redrawn at the depth already
        /// laid down for it still passes.
        /// </summary>
        private Device.RenderStateManager.DepthState _dsZWrite = new Device.RenderStateManager.DepthState();
        private Device.RenderStateManager.DepthState _dsZDisable = new Device.RenderStateManager.DepthState();
        private Device.RenderStateManager.DepthState _dsZReadOnlyOpaque = new Device.RenderStateManager.DepthState();
        private Device.RenderStateManager.DepthState _dsZReadOnlyTranslucent = new Device.RenderStateManager.DepthState();

        /// <summary>
        /// Reused every frame. ViewStateFromReflect overwrites it with the camera mirrored about
        /// the water plane before the reflection pass draws with it.
        /// </summary>
        private ViewState _reflectViewState = new ViewState();

        //store intermediate buffers
        private IRenderTargetWrapper _reflectionBuffer;
        /// <summary>
        /// Receives a copy of the colour buffer in step 3 of the screen-refraction path of
        /// InternalRender. It is then bound as screenRefractionMap for the refractive parts drawn
        /// in step 4.
        /// </summary>
        private IRenderTargetWrapper _screenRefractionBuffer;
        /// <summary>
        /// Holds an underwater attenuation value in its green channel. InitPostProcessBuffer clears
        /// it, and it is handed to the SSAO pipeline and to chain passes that expose the PBuffer
        /// input.
        /// </summary>
        private IRenderTargetWrapper _postprocessBuffer;
        /// <summary>
        /// Colour target for the main pass. It is also the first ping buffer of the post-process
        /// chain and the scratch target of the reflection blur, so these uses must not overlap
        /// within a frame.
        /// </summary>
        private IRenderTargetWrapper _targetBuffer; //back buffer is certain not able to be written into.

        //depth filling
        private IRenderTargetWrapper _screenZBuffer;

        //screen buffer
        private IDepthBufferWrapper _defaultDepthBuffer;

        //for shadow
        private bool _enableShadow;
        private IRenderTargetWrapper _shadowMap;
        /// <summary>
        /// Created only when the constructor gets a positive shadowMapSize. While it is null,
        /// RenderShadowRT skips shadows and leaves _enableShadow false.
        /// </summary>
        private IDepthBufferWrapper _shadowDepthBuffer;
        private int _shadowMapSize;
        /// <summary>
        /// Size of one shadow-map texel, sent as x and y of shadowMapFactorEP. For example, a size
        /// of 1024 gives 1/1024 ≈ 0.000977 on both axes.
        /// </summary>
        private Vector2 _shadowMapSizeRecip;

        /// <summary>
        /// One viewport shared by Render, RenderDepthRT, RenderReflectionRT and RenderNormalRT.
        /// Each sets the width and height it needs just before use. X, Y and the depth range are
        /// set only in Render, so Render must run first each frame.
        /// </summary>
        private Viewport _tempViewport = new Viewport();

        /// <summary>
        /// Distance scale 3 and offset 10, set in InitRenderStates. It is passed to every draw of
        /// the reflected scene.
        /// </summary>
        private LODAdjustment _reflectionLodAdjustment = new LODAdjustment();

        /// <summary>
        /// Number of active entries at the front of _extraPostprocessQueues. Entries past this
        /// count stay allocated so later adds can reuse them.
        /// </summary>
        private int _extraPostProcessNum;
        /// <summary>
        /// Number of active entries at the front of _postprocessQueues. Render copies only this
        /// prefix into the chain.
        /// </summary>
        private int _postProcessNum;
        /// <summary>
        /// Computes split points and per-split light matrices in RenderShadowRT. InternalRender
        /// reads its SplitPoints back for shadow receivers.
        /// </summary>
        private CascadedShadowMap _cascadedSM = new CascadedShadowMap();

        /// <summary>
        /// Pushed into the base pipeline's BloomStrength parameter at the start of each Render. It
        /// changes only through SetBloomStrength.
        /// </summary>
        private Vector4 _currentBloomStrength = new Vector4(1, 1, 1, 1);
        /// <summary>
        /// Handle of the base pipeline's BloomStrength parameter. It is -1 when there is no base
        /// pipeline or the pipeline has no such parameter, and then the value is not sent.
        /// </summary>
        private int _bloomStrengthHandle = -1;

        #region Opaque(alpha tested) object sort indices

        /// <summary>
        /// Holds indices into the opaque primitive array; these indices are sorted instead of the
        /// primitives themselves. It starts at 128 entries and is replaced by a larger array when a
        /// view set has more opaques.
        /// </summary>
        private int[] _opaqueIndices = new int[128];
        private OpaqueIndexComparer _opaqueIndexComparer = new OpaqueIndexComparer();

        /// <summary>
        /// Orders indices so that opaque primitives with the same lightmap, light count, ambient
        /// colours and lights sit next to each other. InternalRender then opens a new lighting
        /// context only where two neighbours compare unequal. The static primitives array must be
        /// set before sorting and is cleared at the end of InternalRender, so the comparer works
        /// for one view set at a time.
        /// </summary>
        private class OpaqueIndexComparer : IComparer<int>
        {
            public static OpaquePrimitiveSet2[] primitives;

            #region IComparer<int> Members

            // the first batch is sorted by lighting environment
            public int Compare(int x, int y)
            {
                // Key priority is lightmapID, then lightCount, then ambient colours, then each
                // light. A lower-priority key is reached only when all earlier keys tie.
                if (primitives[x].lightmapID != primitives[y].lightmapID)
                {
                    return primitives[x].lightmapID.CompareTo(primitives[y].lightmapID);
                }

                if (primitives[x].lightCount != primitives[y].lightCount)
                {
                    return primitives[x].lightCount.CompareTo(primitives[y].lightCount);
                }

                // The test is reference inequality: the same array instance, or two nulls, skips
                // straight to the light comparison. When exactly one side is null, the null side
                // orders first.
                if (primitives[x].ambientColors != primitives[y].ambientColors)
                {
                    if (primitives[x].ambientColors == null)
                    {
                        return -1;
                    }
                    if (primitives[y].ambientColors == null)
                    {
                        return 1;
                    }
                    // Two distinct arrays are compared element by element over
                    // RenderPipeline.acs.Length entries, ordered by packed colour value at the
                    // first difference. Arrays with equal contents fall through to the light
                    // comparison.
                    for (int i = 0; i < RenderPipeline.acs.Length; i++)
                    {
                        if (primitives[x].ambientColors[i] != primitives[y].ambientColors[i])
                        {
                            return primitives[x].ambientColors[i].PackedValue.CompareTo(
                                primitives[y].ambientColors[i].PackedValue);
                        }
                    }
                }

                // The light counts are equal by this point, so walking both arrays up to
                // lightCount compares matching slots. The first differing light decides the order
                // by the hash code of the underlying light object.
                for (int i = 0; i < primitives[x].lightCount; i++)
                {
                    if (primitives[x].standardLights[i] != primitives[y].standardLights[i])
                    {
                        return primitives[x].standardLights[i].GetLight().GetHashCode().CompareTo(
                            primitives[y].standardLights[i].GetLight().GetHashCode());
                    }
                }

                // Zero tells InternalRender that the two primitives can share one lighting
                // context.
                return 0;
            }
            #endregion
        }

        #endregion Opaque(alpha tested) object sort indices

        #region Translucent object sort indices
        private int[] _translucentIndices = new int[128];
        private TranslucentIndexComparer _translucentIndexComparer = new TranslucentIndexComparer();

        /// <summary>
        /// Same idea as the opaque comparer, but it also separates standard from extend light
        /// counts and compares the combined lights array. InternalRender does not sort with it.
        /// Instead, it compares each translucent primitive with the one before it in the view set's
        /// own order to decide whether a tempID can be reused.
        /// </summary>
        private class TranslucentIndexComparer : IComparer<int>
        {
            public static TranslucentPrimitiveSet2[] primitives;
            #region IComparer<int> Members

            // the first batch is sorted by lighting environment
            public int Compare(int x, int y)
            {
                if (primitives[x].lightmapID != primitives[y].lightmapID)
                {
                    return primitives[x].lightmapID.CompareTo(primitives[y].lightmapID);
                }

                // Standard light count decides first, then extend light count, so two primitives
                // with 3 lights split 2+1 and 1+2 are never grouped together.
                if (primitives[x].standardLightCount != primitives[y].standardLightCount)
                {
                    return primitives[x].standardLightCount.CompareTo(primitives[y].standardLightCount);
                }

                if (primitives[x].extendLightCount != primitives[y].extendLightCount)
                {
                    return primitives[x].extendLightCount.CompareTo(primitives[y].extendLightCount);
                }

                if (primitives[x].ambientColors != primitives[y].ambientColors)
                {
                    if (primitives[x].ambientColors == null)
                    {
                        return -1;
                    }
                    if (primitives[y].ambientColors == null)
                    {
                        return 1;
                    }
                    for (int i = 0; i < RenderPipeline.acs.Length; i++)
                    {
                        if (primitives[x].ambientColors[i] != primitives[y].ambientColors[i])
                        {
                            return primitives[x].ambientColors[i].PackedValue.CompareTo(
                                primitives[y].ambientColors[i].PackedValue);
                        }
                    }
                }

                // Both counts match here, so the combined array is compared over standard plus
                // extend entries. For example, 2 standard and 1 extend compares slots 0 through 2.
                int n = primitives[x].standardLightCount + primitives[x].extendLightCount;
                for (int i = 0; i < n; i++)
                {
                    if (primitives[x].lights[i] != primitives[y].lights[i])
                    {
                        return primitives[x].lights[i].GetLight().GetHashCode().CompareTo(
                            primitives[y].lights[i].GetLight().GetHashCode());
                    }
                }

                // Zero lets the second of two consecutive translucent primitives take the first
                // one's tempID.
                return 0;
            }
            #endregion
        }
        #endregion Translucent object sort indices


        //pools
        private Base.ObjectAreana<Base.Material2.OpaqueStdLitContext> _opaqueStdContextPool
            = new Base.ObjectAreana<Base.Material2.OpaqueStdLitContext>(128, 64);

        /// <summary>
        /// Supplies one context for each extend light that has primitives. It is reset together
        /// with the opaque pool at the start of each InternalRender call.
        /// </summary>
        private Base.ObjectAreana<Base.Material2.ExtendContext> _extendContextPool
            = new Base.ObjectAreana<Base.Material2.ExtendContext>(2, 8);

        /// <summary>
        /// One lit context per translucent primitive, indexed by its position in the view set. The
        /// array starts empty and grows to the largest translucent count seen. Growing keeps the
        /// existing context objects and creates new ones only for the added slots.
        /// </summary>
        private Base.Material2.TranslucentLitContext[] _translucentContextPool
            = new Base.Material2.TranslucentLitContext[0];

        /// <summary>
        /// Up to four split points packed into one Vector4 for the shader. A slot past the current
        /// split count keeps whatever it last held, zero at first.
        /// </summary>
        private float[] splitPointsValue = new float[4];

        #region Post process

        #region Post process specific variables

        /// <summary>
        /// Pairs a post-process pipeline with the handles of the inputs and output this renderer
        /// fills before each execution. A handle of -1 means the pipeline has no such parameter,
        /// and the code that would set it is skipped.
        /// </summary>
        private class PostProcessDesc
        {
            public string name;
            public PostProcessPipeline postProcess;

            public int ppInputHandle = -1; //默认的当前帧图像输入

            public int ppOutputHandle = -1; //默认的当前输出
            public int ppInputPBufferHandle = -1; //PBuffer输入（用于水下后处理）
            public int ppScreenDepthBufferHandle = -1; //屏幕深度图图像输入
            public int ppScreenDepthFactorHandle = -1; //屏幕深度图参数（x = near, y = far）
            public int ppSunPositionHandle = -1; //太阳方向
            public int ppSunColorHandle = -1;
            public int ppViewProjHandle = -1;

            /// <summary>
            /// Copies every field, so the pipeline reference is shared rather than duplicated. The
            /// remove methods use it to move the last active entry into a freed slot.
            /// </summary>
            public void CopyFrom(PostProcessDesc pp)
            {
                this.name = pp.name;
                this.postProcess = pp.postProcess;
                this.ppInputHandle = pp.ppInputHandle;
                this.ppOutputHandle = pp.ppOutputHandle;
                this.ppInputPBufferHandle = pp.ppInputPBufferHandle;
                this.ppScreenDepthBufferHandle = pp.ppScreenDepthBufferHandle;
                this.ppScreenDepthFactorHandle = pp.ppScreenDepthFactorHandle;
                this.ppSunPositionHandle = pp.ppSunPositionHandle;
                this.ppSunColorHandle = pp.ppSunColorHandle;
                this.ppViewProjHandle = pp.ppViewProjHandle;
            }
        }

        /// <summary>
        /// The constructor adds one empty descriptor, so the first AddPostProcess fills that slot
        /// instead of appending.
        /// </summary>
        private List<PostProcessDesc> _postprocessQueues = new List<PostProcessDesc>();
        /// <summary>
        /// Descriptor for the SSAO pipeline, filled by SetPostProcessSSAO and run by RenderSSAORT
        /// instead of being part of the chain.
        /// </summary>
        private PostProcessDesc _postprocessSSAO = new PostProcessDesc();
        // The base pipeline runs first, then the queue, then the extras; the chain is gathered
        // each frame in Render.
        private PostProcessDesc _postprocessBase = new PostProcessDesc();
        /// <summary>
        /// Secondary list with the same reuse scheme as _postprocessQueues. Its active prefix runs
        /// after the main queue in the chain.
        /// </summary>
        private List<PostProcessDesc> _extraPostprocessQueues = new List<PostProcessDesc>();
        /// <summary>
        /// Rebuilt at the start of every Render: base pipeline first, then the active main entries,
        /// then the active extra entries.
        /// </summary>
        private List<PostProcessDesc> _postprocessChain = new List<PostProcessDesc>();
        /// <summary>
        /// Render sets this to true each frame, so the first InitPostProcessBuffer call in a frame
        /// clears the buffer and later calls in the same frame do nothing.
        /// </summary>
        private bool _postprocessDirty = true;
        #endregion

        #endregion

        #region Effect parameters

        #region Deferred effects

        #region Blur

        /// <summary>
        /// Blur effects for levels 0, 1 and 2, with 3, 5 and 7 taps respectively. InitBlur loads
        /// them and looks up their parameters by semantic, so each parameter array is indexed by
        /// the same level.
        /// </summary>
        StdEffect[] _effectBlur = new StdEffect[3];
        EffectParameter[] _epBlur_Range = new EffectParameter[3];
        EffectParameter[] _epBlur_Source = new EffectParameter[3];
        EffectParameter[] _epBlur_AvgSampleOffsets = new EffectParameter[3];
        EffectParameter[] _epBlur_AvgSampleWeights = new EffectParameter[3];
        /// <summary>
        /// Per-level scratch arrays sized to that level's tap count. InitBlur allocates them, so
        /// Blur needs InitRes to have run first.
        /// </summary>
        private float[][] offsets = new float[3][];
        private Vector4[][] sampleOffsets = new Vector4[3][];

        #endregion

        #endregion

        #region SSAO

        /// <summary>
        /// Loaded in the constructor only when SSAO is enabled in the device settings.
        /// </summary>
        private StdEffect[] _effectSSAO = new StdEffect[1];
        /// <summary>
        /// Output of the SSAO pipeline, created at internal resolution when SSAO is on.
        /// InternalRender binds it as SSAOMap.
        /// </summary>
        private IRenderTargetWrapper _ssaoBuffer;
        /// <summary>
        /// Read once from the device settings in the constructor. Nothing in this class changes it
        /// afterwards.
        /// </summary>
        private bool _useSSAO;

        #endregion

        #region Shadow

        /// <summary>
        /// One single-channel float target per cascade, filled only when the constructor gets a
        /// positive shadow map size. Its entries are indexed by cascade number in both
        /// RenderShadowRT and InternalRender.
        /// </summary>
        private List<IRenderTargetWrapper> _shadowMaps = new List<IRenderTargetWrapper>();

        private int _shadowMapCount;
        #endregion

        #region Blur specific variables

        /// <summary>
        /// Gaussian weights shared by all three blur levels. The array is sized to
        /// GaussianBlur.GaussianFilterSize rather than to the tap count.
        /// </summary>
        private Vector4[] weights;
        #endregion

        #endregion

        /// <summary>
        /// Recomputed each Render from the view set, the SSAO setting and the chain. RenderDepthRT
        /// and the main pass draw and read screen depth only when this is set.
        /// </summary>
        private bool _needScreenDepth;
        /// <summary>
        /// True when the chain built in Render has at least one pass. It picks between the two
        /// branches of RenderNormalRT.
        /// </summary>
        private bool _usePostProcess;

        /// <summary>
        /// Optional output set through SetTarget. Null means the screen buffer is the output.
        /// </summary>
        private IRenderTargetWrapper _target;

        /// <summary>
        /// Default render target of the device. When a wrapper's RenderTarget is null,
        /// RenderNormalRT writes the last post pass straight into it and skips the final copy.
        /// </summary>
        private IRenderTargetWrapper _screenBuffer;

        private DeviceManager _devMgr;

        #region Lightmap and ambient

        /// <summary>
        /// Sent as lightmapScale at the start of every InternalRender. Its w is 0 until
        /// SetLightmapScale sets it to 1.
        /// </summary>
        private Vector4 _lightmapScaler;

        #endregion

        #region background color

        /// <summary>
        /// Clear colour of the main pass. Render overwrites it with the fog colour on frames where
        /// fog is enabled, so a value set through SetBackgroundColor lasts only until fog comes on.
        /// </summary>
        private Vector4 _backgroundColor;

        #endregion

        /// <summary>
        /// Gates wind parameter uploads in RenderDepthRT and InternalRender. When set, the shader
        /// gets either the view set's wind parameters or zero.
        /// </summary>
        private bool _bWind = true;

        #region ISceneRenderer 成员

        /// <summary>
        /// Creates every screen-sized target at the internal resolution, plus a screen-depth target
        /// when renderScreenDepth or SSAO asks for one, and the shadow resources when shadowMapSize
        /// is positive. The blur effects are not loaded here, so InitRes must be called before a
        /// reflection with a blur level is drawn.
        /// </summary>
        public Xbox360SceneRenderer(DeviceManager devMgr, int shadowMapSize, bool renderScreenDepth)
        {
            PostProcessDesc pp_0 = new PostProcessDesc();
            _postprocessQueues.Add(pp_0);

            _devMgr = devMgr;
            _shadowMapCount = 1;
            _shadowMapSize = shadowMapSize;

            _useSSAO = _devMgr.Settings.SSAO;
            if (_useSSAO)
            {
                Base.Log.Instance.Info("using ssao");
            }

            _lightmapScaler = new Vector4(1, 1, 1, 0);
            _backgroundColor = Vector4.Zero;


            _screenBuffer = _devMgr.RenderTargetManager.DefaultRenderTarget;

            // InternalRenderWidth 0 with a 1280-wide back buffer gives 1280. InternalRenderWidth
            // 960 gives 960, whatever the back buffer is.
            int screenWidth = InternalRenderWidth > 0 ? InternalRenderWidth : _devMgr.RenderTargetManager.BackBufferWidth;
            int screenHeight = InternalRenderHeight > 0 ? InternalRenderHeight : _devMgr.RenderTargetManager.BackBufferHeight;

            _defaultDepthBuffer = _devMgr.RenderTargetManager.CreateDepthBuffer(
                screenWidth, screenHeight, DepthFormat.Depth24Stencil8);

            if (_defaultDepthBuffer != null)
            {
                Base.Log.Instance.Info("create depth buffer succeded");
            }


            if (_useSSAO)
            {
                _ssaoBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                    screenWidth, screenHeight, SurfaceFormat.Color);

                if (_ssaoBuffer != null)
                {
                    Base.Log.Instance.Info("create ssao succeded");
                }

                _effectSSAO[0] = _devMgr.EffectManager.GetEffectByName("SSAO_Pass0");
            }

            _targetBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(screenWidth, screenHeight, SurfaceFormat.Color);

            _reflectionBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                screenWidth, screenHeight, SurfaceFormat.Color);

            _reflectionBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                screenWidth, screenHeight, SurfaceFormat.Color);

            _screenRefractionBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                screenWidth, screenHeight, SurfaceFormat.Color);

            _postprocessBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                screenWidth, screenHeight, SurfaceFormat.Color);


            // A size of zero or less leaves _shadowMaps empty and _shadowDepthBuffer null, which
            // turns off the shadow pass in RenderShadowRT.
            if (shadowMapSize > 0)
            {
                Base.Log.Instance.Info("Creating shadowmap buffer using Single Texture");
                for (int k = 0; k < _shadowMapCount; k++)
                {
                    IRenderTargetWrapper shadowMap = _devMgr.RenderTargetManager.CreateRenderTarget(
                    _shadowMapSize, _shadowMapSize, SurfaceFormat.Single);
                    _shadowMaps.Add(shadowMap);
                }

                Base.Log.Instance.Info("Creating shadowmap depthbuffer using Depth24");
                _shadowDepthBuffer = _devMgr.RenderTargetManager.CreateDepthBuffer(_shadowMapSize,
                    _shadowMapSize, DepthFormat.Depth24);

                Base.Log.Instance.Info("shadowmap OK!");

                // For example, 2048 gives (1/2048, 1/2048) ≈ (0.000488, 0.000488).
                _shadowMapSizeRecip = new Vector2(1.0f / _shadowMapSize, 1.0f / _shadowMapSize);
            }

            // Half-precision here, while the on-demand creation in Render and AddPostProcess uses
            // a full Single format. Whichever runs first decides the format, because the others
            // create the target only while it is null.
            if (renderScreenDepth || _useSSAO)
            {
                _screenZBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                    screenWidth, screenHeight, SurfaceFormat.HalfSingle);
            }

            InitRenderStates();
            Base.Log.Instance.Info("Init Blur and RenderState success!");

            _devMgr.SetRenderTarget(0, _screenRefractionBuffer.RenderTarget);
            _devMgr.SetRenderTarget(0, null);
            
            _screenRefractionBuffer.RenderTarget.GetTexture();

            Base.Log.Instance.Info("Set render target success!");

            _devMgr.SetRenderTarget(0, _postprocessBuffer.RenderTarget);
            _devMgr.SetRenderTarget(0, null);
            
            _postprocessBuffer.RenderTarget.GetTexture();

            Base.Log.Instance.Info("Post process buffer init success!");
        }

        /// <summary>
        /// Loads the blur effects and sizes the blur scratch arrays. It is kept separate from the
        /// constructor and must run before any reflection blur.
        /// </summary>
        public void InitRes()
        {
            InitBlur();
        }
        #endregion

        /// <summary>
        /// Sets only the fields that differ from the BlendState and DepthState defaults. _bsOpaque
        /// and _dsZDisable are left at their defaults.
        /// </summary>
        private void InitRenderStates()
        {
            _bsDisableColor.writeMask = DeviceManager.ColorWriteChannelsNone;
            _bsAdd.alphaBlendEnable = true;

            _bsReplaceRedOnly.writeMask = ColorWriteChannels.Red;
            _bsReplaceGreenOnly.writeMask = ColorWriteChannels.Green;
            _bsDepthFogAtten.alphaBlendEnable = true;
            // The result is source × blend factor + destination × (1 − source). Because
            // RenderReflectionRT sets the blend factor to the fog colour, a shader output of 0.25
            // gives 25% fog colour and 75% of the existing pixel.
            _bsDepthFogAtten.srcColor = Blend.BlendFactor;
            _bsDepthFogAtten.dstColor = Blend.InverseSourceColor;

            // Source × 0 + destination × 1 leaves the colour buffer unchanged while depth is still
            // written. The alpha-tested second pass of FillZBuffer uses it.
            _bsNone.alphaBlendEnable = true;
            _bsNone.colorOp = BlendFunction.Add;
            _bsNone.srcColor = Blend.Zero;
            _bsNone.dstColor = Blend.One;

            _dsZWrite.depthEnable = true;
            _dsZWrite.depthWriteEnable = true;

            _dsZReadOnlyTranslucent.depthEnable = true;

            _dsZReadOnlyOpaque.depthCmp = CompareFunction.LessEqual;
            _dsZReadOnlyOpaque.depthEnable = true;

            _reflectionLodAdjustment.distScale = 3.0f;
            _reflectionLodAdjustment.distOffset = 10.0f;
        }

        public void SetBackgroundColor(Vector4 color)
        {
            _backgroundColor = color;
        }

        public void GetBackgroundColor(out Vector4 color)
        {
            color = _backgroundColor;
        }

        /// <summary>
        /// Runs only when the depth target exists and the frame needs screen depth. It clears
        /// colour to white and depth to 1, so pixels that no object covers keep the value 1. It
        /// then draws the view set's opaques into _screenZBuffer against the device's default depth
        /// buffer.
        /// </summary>
        public void RenderDepthRT(VisibleSet2 vs, ViewState viewState)
        {
            if (_screenZBuffer != null && _needScreenDepth)
            {
                _tempViewport.Width = _screenZBuffer.Width;
                _tempViewport.Height = _screenZBuffer.Height;
                _devMgr.GraphicsDevice.DepthStencilBuffer = _devMgr.RenderTargetManager.DefaultDepthBuffer;
                _devMgr.SetRenderTarget(0, _screenZBuffer.RenderTarget);
                _devMgr.EffectManager.Global.viewProjEP.SetValue(viewState.viewProj);
                // The w component carries the viewport height rather than 1.
                _devMgr.EffectManager.Global.cameraPositionEP.SetValue(new Vector4(viewState.eye, _tempViewport.Height));
                _devMgr.EffectManager.Global.cameraUpEP.SetValue(new Vector4(viewState.up, 0));
                _devMgr.EffectManager.Global.cameraFrontEP.SetValue(new Vector4(viewState.dir, 0));
                // Packs (near × far, far − near, far, 1/far). For example, near 1 and far 1000
                // give (1000, 999, 1000, 0.001).
                _devMgr.EffectManager.Global.cameraClipDataEP.SetValue(new Vector4(viewState.clipRange.X * viewState.clipRange.Y,
                    viewState.clipRange.Y - viewState.clipRange.X, viewState.clipRange.Y, 1.0f / viewState.clipRange.Y));

                if (_bWind)
                {
                    if (vs.windEnable)
                    {
                        _devMgr.EffectManager.Global.windParamsEP.SetValue(vs.windParams);
                    }
                    else
                    {
                        _devMgr.EffectManager.Global.windParamsEP.SetValue(Vector4.Zero);
                    }
                }

                _devMgr.RenderStateManager.Apply(_bsOpaque);
                _devMgr.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.Stencil | ClearOptions.DepthBuffer, new Color(Vector4.One), 1.0f, 0);
                _devMgr.GraphicsDevice.Viewport = _tempViewport;
                // fastZ off with fillBlack on leaves colour writes enabled for both FillZBuffer
                // passes, so the depth values reach the colour target. The last flag selects the
                // screen-depth variant of the pass argument.
                FillZBuffer(vs.viewSet, viewState, false, true, null, true);
            }
        }

        /// <summary>
        /// Runs the SSAO pipeline when SSAO is enabled, so SetPostProcessSSAO must have been given
        /// a pipeline by then. It unbinds the current target so depth can be read as a texture, and
        /// points the pipeline's output at _ssaoBuffer. It needs RenderDepthRT to have filled
        /// _screenZBuffer earlier in the same frame.
        /// </summary>
        public void RenderSSAORT(VisibleSet2 vs, ViewState viewState)
        {
            if (_useSSAO)
            {
                IRenderTargetWrapper rt = _ssaoBuffer;

                Debug.Assert(_postprocessSSAO.postProcess != null);

                _devMgr.SetRenderTarget(0, null);

                _postprocessSSAO.postProcess.SetRenderTarget(_postprocessSSAO.ppOutputHandle, rt);

                if (_postprocessSSAO.ppScreenDepthBufferHandle >= 0)
                {
                    Texture2D tex = _screenZBuffer.RenderTarget.GetTexture();
                    _postprocessSSAO.postProcess.SetValue(_postprocessSSAO.ppScreenDepthBufferHandle, tex);
                }

                if (_postprocessSSAO.ppScreenDepthFactorHandle >= 0)
                {
                    // Sends (near, far, 0, 1/far). For example, near 0.5 and far 500 give (0.5,
                    // 500, 0, 0.002).
                    _postprocessSSAO.postProcess.SetValue(_postprocessSSAO.ppScreenDepthFactorHandle,
                        new Vector4(viewState.clipRange.X, viewState.clipRange.Y, 0.0f, 1 / viewState.clipRange.Y));
                }

                if (_postprocessSSAO.ppInputPBufferHandle >= 0)
                {
                    // Clears the PBuffer green channel to 0 only if nothing earlier this frame has
                    // cleared it.
                    InitPostProcessBuffer(0);

                    _postprocessSSAO.postProcess.SetValue(
                        _postprocessSSAO.ppInputPBufferHandle, _postprocessBuffer.RenderTarget.GetTexture());
                }

                _postprocessSSAO.postProcess.Execute(_devMgr);
            }
        }

        /// <summary>
        /// Draws shadow casters into each cascade map from the sky light. It runs only when shadow
        /// resources exist, the sky light exists and casts shadows, and at least one caster is
        /// visible. Otherwise _enableShadow stays false, and the main pass receives no shadows this
        /// frame.
        /// </summary>
        public void RenderShadowRT(VisibleSet2 vs, ViewState viewState)
        {
            _enableShadow = false;
            if (_shadowMaps.Count != 0
              && _shadowDepthBuffer != null && vs.skyLight != null
              && vs.skyLight.GetLight().EnableShadow
              && vs.shadowCasterCount > 0)
            {
                IDirectionalLight light = vs.skyLight.GetLight() as IDirectionalLight;
                for (int k = 0; k < _shadowMapCount; k++)
                {
                    // The split points are recomputed for every cascade from the current near and
                    // far planes. With the single cascade created in the constructor, the loop
                    // runs once.
                    _cascadedSM.calculateSplitPoints(_shadowMapCount, viewState.clipRange.X,
                        viewState.clipRange.Y, 0.95f);
                    // Updates the light's ShadowMatrix for cascade k through the ref parameter.
                    // The uploads below read that result.
                    _cascadedSM.getShadowMatrix(viewState, vs.sceneBound, ref light, k);

                    IRenderTargetWrapper shadowMap = _shadowMaps[k];

                    _devMgr.SetRenderTarget(0, shadowMap.RenderTarget);
                    _devMgr.GraphicsDevice.DepthStencilBuffer = _shadowDepthBuffer.DepthBuffer;
                    // Colour is cleared to white and depth to 1, so texels that no caster covers
                    // hold the farthest value.
                    _devMgr.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, new Color(Vector4.One), 1.0f, 0);

                    _devMgr.RenderStateManager.Apply(_dsZWrite);
                    _devMgr.RenderStateManager.Apply(_bsOpaque);

                    _devMgr.EffectManager.Global.shadowMatrixEP.SetValue(light.ShadowMatrix);

                    // The first loop draws every caster and counts the alpha-tested ones. The
                    // second loop draws only those alpha-tested casters again with a different
                    // pass argument, and is skipped entirely when the count is zero.
                    int alphaTestCount = 0;
                    for (int objIdx = 0; objIdx < vs.shadowCasterCount; objIdx++)
                    {
                        var proxy = vs.shadowCasters[objIdx];

                        IRenderable renderable = proxy.GetRenderable();
                        renderable.Render(_pipeline, _devMgr, viewState, 8,  4,
                            Base.Material2.ContextType.CT_OpaqueContext, null, null);
                        if (renderable.ContainsAlphaTest())
                        {
                            ++alphaTestCount;
                        }
                    }

                    if (alphaTestCount > 0)
                    {
                        for (int objIdx = 0; objIdx < vs.shadowCasterCount; objIdx++)
                        {
                            var proxy = vs.shadowCasters[objIdx];
                            IRenderable renderable = proxy.GetRenderable();
                            if (renderable.ContainsAlphaTest())
                            {
                                renderable.Render(_pipeline, _devMgr, viewState, 4, 4,
                                    Base.Material2.ContextType.CT_OpaqueContext, null, null);
                            }
                        }
                    }

                    _pipeline.Flush(_devMgr);
                    // The per-cascade matrix used for sampling is the light matrix multiplied by
                    // the bias matrix, while shadowMatrixEP keeps the unbiased matrix used while
                    // casting.
                    _devMgr.EffectManager.Global.shadowMatrixEPs[k].SetValue(
                        light.ShadowMatrix * Math3D.ShadowProjectionBiasMatrix);
                }
                _enableShadow = true;

                // Packs texel size in x and y, the light's depth bias in z, and 0.5 in w.
                _devMgr.EffectManager.Global.shadowMapFactorEP.SetValue(new Vector4(_shadowMapSizeRecip.X, 
                    _shadowMapSizeRecip.Y, light.DepthBias, 0.5f));
            }

            
        }

        Plane reflPlane;
        Plane plane;
        Plane underwaterPlane;
        /// <summary>
        /// Does nothing without a reflect plane. Otherwise it draws the underwater attenuation into
        /// the PBuffer when the water has depth, renders the mirrored scene into _reflectionBuffer,
        /// optionally darkens it with depth fog, blurs it, and publishes the mirrored texture and
        /// constants for the main pass. Fog settings it overwrites are put back at the end when
        /// scene fog is on.
        /// </summary>
        public void RenderReflectionRT(VisibleSet2 vs, ViewState viewState, ILightmapRepository lightmapRepository)
        {
            if (vs.reflectPlane != null)
            {
                #region 计算反射平面

                vs.reflectPlane.GetReflectPlane(out plane);
                // The clip plane is the water plane moved by the water amplifier through D, while
                // the mirrored camera below uses the unmoved plane.
                reflPlane = new Plane(plane.Normal.X, plane.Normal.Y, plane.Normal.Z,
                                                        plane.D + vs.reflectPlane.GetWaterAmplifier());
                #endregion

                #region 更新水面下目标缓冲状态

                // A positive depth triggers the underwater pass. Zero or less only seeds the
                // PBuffer with an attenuation value.
                float underwaterDepth = vs.reflectPlane.GetUnderwaterDepth();
                // 水深大于0则有水下画面
                if (underwaterDepth > 0)
                {
                    // Clears green to 1 when this is the first clear of the frame. If RenderSSAORT
                    // already cleared the buffer, this call does nothing.
                    InitPostProcessBuffer(1.0f);				

                    // The normal is flipped relative to the reflection clip plane, so this pass
                    // keeps the opposite side of the water from the one the reflection keeps.
                    underwaterPlane = new Plane(-plane.Normal.X, -plane.Normal.Y, -plane.Normal.Z,
                            -plane.D + vs.reflectPlane.GetWaterAmplifier());

                    // The plane is given to the device in projection space, which is why it is
                    // transformed by viewProj. The reflection pass does the same with the mirrored
                    // viewProj.
                    _devMgr.GraphicsDevice.ClipPlanes[0].Plane = Math3D.PlaneTransform(underwaterPlane, viewState.viewProj);
                    _devMgr.GraphicsDevice.ClipPlanes[0].IsEnabled = true;

                    // Only depth and stencil are cleared, so the attenuation value written into
                    // colour just before survives.
                    _devMgr.GraphicsDevice.Clear(
                        ClearOptions.Stencil | ClearOptions.DepthBuffer,
                        DeviceManager.ColorBlack, 1.0f, 0);

                    _devMgr.EffectManager.Global.viewProjEP.SetValue(viewState.viewProj);
                    _devMgr.EffectManager.Global.cameraPositionEP.SetValue(new Vector4(viewState.eye.X,
                        viewState.eye.Y, viewState.eye.Z, 1));
                    _devMgr.EffectManager.Global.cameraUpEP.SetValue(new Vector4(viewState.up, 0));
                    _devMgr.EffectManager.Global.cameraFrontEP.SetValue(new Vector4(viewState.dir, 0));

                    // fastZ on with fillBlack off disables colour writes for opaques, and the
                    // alpha-tested pass switches to _bsNone. Only depth is laid down.
                    FillZBuffer(vs.underwaterSet, viewState, true, false, null, false);

                    // For example, a depth of 4 gives an attenuation of 0.25 in all four channels.
                    float atten = 1 / underwaterDepth;
                    _devMgr.EffectManager.Global.fogPlaneEP.SetValue(new Vector4(underwaterPlane.Normal.X,
                        underwaterPlane.Normal.Y, underwaterPlane.Normal.Z, underwaterPlane.D));
                    _devMgr.EffectManager.Global.fogAttenFactorEP.SetValue(new Vector4(atten, atten, atten, atten));
                    _devMgr.EffectManager.Global.fogEnable = false;

                    // Only green is written, matching the channel that InitPostProcessBuffer
                    // seeds.
                    _devMgr.RenderStateManager.Apply(_bsReplaceGreenOnly); //only need one channel
                    _devMgr.RenderStateManager.Apply(_dsZReadOnlyOpaque);

                    int offset;
                    for (offset = 0; offset < vs.underwaterSet.opaquePrimitiveCount; offset++)
                    {
                        vs.underwaterSet.opaquePrimitives[offset].primitive.GetRenderable().Render(
                            _pipeline, _devMgr, viewState, 12, 10, 
                            Base.Material2.ContextType.CT_OpaqueContext, null, null);
                    }
                    _pipeline.Flush(_devMgr);

                    if (vs.underwaterSet.translucentPrimitiveCount > 0)
                    {
                        _devMgr.RenderStateManager.Apply(_dsZReadOnlyTranslucent);

                        for (offset = 0; offset < vs.underwaterSet.translucentPrimitiveCount; offset++)
                        {
                            vs.underwaterSet.translucentPrimitives[offset].primitive.GetRenderable().Render(
                                _pipeline, _devMgr, viewState, 3, 10, 
                                Base.Material2.ContextType.CT_TranslucentContext, null, null);
                        }
                        _pipeline.Flush(_devMgr);
                    }
                }
                else
                {
                    // The depth here is zero or negative, so negating it gives a non-negative
                    // value. For example, −0.3 seeds green with 0.3.
                    InitPostProcessBuffer(-underwaterDepth);
                }
                #endregion

                #region 水上画面

                // The camera is mirrored about the unamplified plane. Only the clip plane uses the
                // amplified one.
                ViewState.ViewStateFromReflect(_reflectViewState, viewState, plane, true);
                //in our scene, the position of the camera is always lower than the reflect plane
                _devMgr.GraphicsDevice.ClipPlanes[0].Plane = Math3D.PlaneTransform(reflPlane, _reflectViewState.viewProj);  //reflect the clip plane
                _devMgr.GraphicsDevice.ClipPlanes[0].IsEnabled = true;
                // Shrinks the reflection viewport. For example, a 1280×720 screen at scale (0.5,
                // 0.5) draws into 640×360, and the same scale is used by Blur and sent to the
                // shader below.
                Vector2 reflectScale = vs.reflectPlane.GetReflectScale();
                _tempViewport.Width = (int)(_screenBuffer.Width * reflectScale.X);
                _tempViewport.Height = (int)(_screenBuffer.Height * reflectScale.Y);
                // Fog needs attenuation enabled on the plane and at least one reflected primitive
                // to draw.
                bool fogEnable = vs.reflectPlane.IsAttenuationEnabled()
                    && (vs.reflectSet.opaquePrimitiveCount + vs.reflectSet.translucentPrimitiveCount) > 0;
                Vector4 underWaterFogColor = Vector4.Zero;
                if (fogEnable)
                {
                    Vector3 fogColor = vs.reflectPlane.GetDepthColor();
                    underWaterFogColor = new Vector4(fogColor.X, fogColor.Y, fogColor.Z, 0.0f);
                }

                // Clears to the water depth colour (w 0) when fog is on, otherwise to zero. The
                // reflection is drawn with reflect ID 2, no shadows, no refraction and no screen
                // depth, using the reflection LOD adjustment.
                this.InternalRender(ref underWaterFogColor, _defaultDepthBuffer.DepthBuffer,
                    _reflectionBuffer.RenderTarget, ref _tempViewport, vs, vs.reflectSet, 2,
                    lightmapRepository, _reflectViewState, false, false, false, _reflectionLodAdjustment);

                //calculate the plane that is perpendicularity with camera, then, the pixel's
                //world coordinate could be calculated, for computation of the fog properties
                Vector4 factor = vs.reflectPlane.GetAttenuationFactor();
                // Half the mean of the reciprocal attenuation factors. For example, factors (2, 4,
                // 4) give (0.5 + 0.25 + 0.25) × 0.5 × 0.3333 ≈ 0.167.
                float avgAtten = (1.0f / factor.X + 1.0f / factor.Y + 1.0f / factor.Z) * 0.5f * 0.3333f;

                // Signed distance from the real camera to the unamplified water plane, used in the
                // w of the mirror constant below.
                float distance = Math3D.PlaneSignedDistance(ref plane, ref viewState.eye);

                if (fogEnable)
                {
                    _devMgr.EffectManager.Global.fogAttenFactorEP.SetValue(factor);
                    _devMgr.EffectManager.Global.fogPlaneEP.SetValue(
                        new Vector4(reflPlane.Normal.X, reflPlane.Normal.Y, reflPlane.Normal.Z, reflPlane.D));
                    //enable fog but do not add fog color
                    _devMgr.EffectManager.Global.fogEnable = false;                    
                    // Redraws the reflected scene over itself with read-only depth. The shader
                    // output is blended toward the fog colour held in the blend factor, so deeper
                    // pixels take on more of the water colour.
                    _devMgr.RenderStateManager.Apply(_bsDepthFogAtten);
                    _devMgr.RenderStateManager.Apply(_dsZReadOnlyOpaque);

                    _devMgr.GraphicsDevice.RenderState.BlendFactor = new Color(underWaterFogColor);
                    int n;
                    // draw the scene
                    for (n = 0; n < vs.reflectSet.opaquePrimitiveCount; n++)
                    {
                        vs.reflectSet.opaquePrimitives[n].primitive.GetRenderable().Render(
                            _pipeline, _devMgr, _reflectViewState, 12, 10, 
                            Base.Material2.ContextType.CT_OpaqueContext, null, _reflectionLodAdjustment);
                    }
                    _pipeline.Flush(_devMgr);

                    if (vs.reflectSet.translucentPrimitiveCount > 0)
                    {
                        _devMgr.RenderStateManager.Apply(_dsZReadOnlyTranslucent);
                        for (n = 0; n < vs.reflectSet.translucentPrimitiveCount; n++)
                        {
                            vs.reflectSet.translucentPrimitives[n].primitive.GetRenderable().Render(
                                _pipeline, _devMgr, _reflectViewState, 3, 10, 
                                Base.Material2.ContextType.CT_TranslucentContext, null, _reflectionLodAdjustment);
                        }
                        _pipeline.Flush(_devMgr);
                    }
                }

                // Turned off before the blur and the main pass, which must not be clipped by the
                // water plane.
                _devMgr.GraphicsDevice.ClipPlanes[0].IsEnabled = false;

                #region blur reflect image

                // Level 1, 2 or 3 selects blur index 0, 1 or 2. Zero or less skips the blur, and
                // Blur clamps anything above 3.
                int blurLevel = vs.reflectPlane.GetBlurLevel();
                if (blurLevel > 0)
                {
                    // The blur uses _targetBuffer as scratch and leaves the result back in
                    // _reflectionBuffer. This is safe only because the main pass has not drawn
                    // into _targetBuffer yet.
                    Blur(_reflectionBuffer.RenderTarget, _targetBuffer.RenderTarget, _tempViewport,
                        vs.reflectPlane.GetBlurMultiplier(), blurLevel - 1);
                }

                #endregion

                #region final render

                // change to screen buffer for actural rendering
                _devMgr.SetRenderTarget(0, null);
                _devMgr.EffectManager.Global.mirroredReflectionMapEP.SetValue(_reflectionBuffer.RenderTarget.GetTexture());
                _devMgr.EffectManager.Global.mirroredEyeEP.SetValue(new Vector4(_reflectViewState.eye, 1));
                // The w component is distance / (distance + avgAtten). For example, a distance of
                // 10 with avgAtten 0.167 gives about 0.984.
                _devMgr.EffectManager.Global.mirrorReflectionConstantEP.SetValue(
                    new Vector4(reflectScale.X, reflectScale.Y, avgAtten, distance / (distance + avgAtten)));
                
                // The underwater and fog passes turned fog off and overwrote fogAttenFactor. When
                // scene fog is on, they are restored here before the main pass.
                if (underwaterDepth > 0 || fogEnable)
                {
                    if (vs.fogEnable)
                    {
                        _devMgr.EffectManager.Global.fogColorEP.SetValue(vs.fogColor);
                        _devMgr.EffectManager.Global.fogAttenFactorEP.SetValue(new Vector4(vs.fogMinDist, vs.fogMaxDist, 0, 0));
                        _devMgr.EffectManager.Global.fogEnable = true;
                    }
                }

                #endregion
                #endregion
            }
        }

        /// <summary>
        /// Draws the main view into _targetBuffer, then either runs the post-process chain or
        /// copies the result directly. Both branches depend on the shadow, reflection, SSAO and
        /// depth state built earlier in Render, so they must run last.
        /// </summary>
        public void RenderNormalRT(VisibleSet2 vs, ViewState viewState, ILightmapRepository lightmapRepository)
        {
            IRenderTargetWrapper target;
            if(_target != null)
            {
                target = _target;
            }
            else
            {
                target = _screenBuffer;
            }
            // The viewport is capped by the target. For example, an internal width of 1600 on a
            // 1280-wide target gives 1280.
            _tempViewport.Width = InternalRenderWidth > 0 ? Math.Min(InternalRenderWidth, target.Width) : target.Width;
            _tempViewport.Height = InternalRenderHeight > 0 ? Math.Min(InternalRenderHeight, target.Height) : target.Height;
            if (_usePostProcess)
            {
                // Reflect ID 1. Shadows are received only if RenderShadowRT succeeded this frame,
                // and screen depth is read only when the target exists and is needed.
                InternalRender(ref _backgroundColor, _defaultDepthBuffer.DepthBuffer,
                    _targetBuffer.RenderTarget, ref _tempViewport, vs, vs.viewSet, 1,
                    lightmapRepository, viewState, _enableShadow, vs.viewSet.useScreenRefraction,
                    _screenZBuffer != null && _needScreenDepth, null);

                // Each pass reads ping and writes pang, then the two swap, so after the loop ping
                // holds the last output. With three passes the flow is _targetBuffer →
                // _reflectionBuffer → _targetBuffer → _reflectionBuffer. The reflection texture
                // can be reused as scratch here because the main pass has already sampled it.
                int lastPass = 0;
                int scenePass = _postprocessChain.Count - 1;
                bool usePBuffer = false;
                IRenderTargetWrapper ping = _targetBuffer;
                IRenderTargetWrapper pang = _reflectionBuffer;
                // The current target is unbound so the textures read below are not also bound for
                // writing.
                _devMgr.SetRenderTarget(0, null);
                for (int k = lastPass; k <= scenePass; k++)
                {
                    Debug.Assert(_postprocessChain[k].postProcess != null);
                    if (k > lastPass)
                    {
                        _devMgr.SetRenderTarget(0, null);
                    }

                    _postprocessChain[k].postProcess.SetValue(_postprocessChain[k].ppInputHandle, ping.RenderTarget.GetTexture());
                    // When the output wrapper has no RenderTarget, the last pass writes straight
                    // into it. The copy after the loop is then skipped.
                    IRenderTargetWrapper dest = (target.RenderTarget == null && k == scenePass) ? target : pang;
                    _postprocessChain[k].postProcess.SetRenderTarget(_postprocessChain[k].ppOutputHandle, dest);
                    if (_postprocessChain[k].ppScreenDepthBufferHandle >= 0)
                    {
                        _postprocessChain[k].postProcess.SetValue(_postprocessChain[k].ppScreenDepthBufferHandle,
                            _screenZBuffer.RenderTarget.GetTexture());
                    }
                    if (_postprocessChain[k].ppScreenDepthFactorHandle >= 0)
                    {
                        _postprocessChain[k].postProcess.SetValue(_postprocessChain[k].ppScreenDepthFactorHandle,
                            new Vector4(viewState.clipRange.X, viewState.clipRange.Y, 0, 0));
                    }

                    if (_postprocessChain[k].ppSunPositionHandle >= 0 && vs.skyLight != null)
                    {
                        Vector4 p = new Vector4();
                        vs.skyLight.GetLight().GetLightVector(ref p);
                        // Scaling the light vector by 10000 turns the direction into a far-off
                        // point for the pass to use as a sun position.
                        p *= 10000;
                        _postprocessChain[k].postProcess.SetValue(_postprocessChain[k].ppSunPositionHandle, p);
                    }

                    if (_postprocessChain[k].ppSunColorHandle >= 0 && vs.skyLight != null)
                    {
                        Vector4 color = new Vector4();
                        vs.skyLight.GetLight().GetLightColor(ref color);
                        _postprocessChain[k].postProcess.SetValue(
                            _postprocessChain[k].ppSunColorHandle, color);
                    }

                    if (_postprocessChain[k].ppViewProjHandle >= 0)
                    {
                        _postprocessChain[k].postProcess.SetValue(_postprocessChain[k].ppViewProjHandle,
                            viewState.viewProj);
                    }

                    //the input is a buffer for under water effect
                    if (_postprocessChain[k].ppInputPBufferHandle >= 0)
                    {
                        // The PBuffer is cleared to 0 only if no earlier step this frame has
                        // seeded it. Otherwise the underwater attenuation drawn earlier reaches
                        // the pass.
                        InitPostProcessBuffer(0);
                        if (!usePBuffer)
                        {
                            usePBuffer = true;
                        }
                        _postprocessChain[k].postProcess.SetValue(
                            _postprocessChain[k].ppInputPBufferHandle, _postprocessBuffer.RenderTarget.GetTexture());
                    }
                    _postprocessChain[k].postProcess.Execute(_devMgr);
                    IRenderTargetWrapper tmp = ping;
                    ping = pang;
                    pang = tmp;
                }

                // When the output is a real render target, the last output is copied with
                // SpriteBatch. The depth buffer is detached, and a non-solid fill mode is forced
                // to solid for the copy and restored afterwards, so wireframe debugging does not
                // affect the blit.
                if (target.RenderTarget != null)
                {
                    _devMgr.SetRenderTarget(0, target.RenderTarget);

                    FillMode fm = _devMgr.GraphicsDevice.RenderState.FillMode;
                    if (fm != FillMode.Solid)
                    {
                        _devMgr.GraphicsDevice.RenderState.FillMode = FillMode.Solid;
                    }

                    _devMgr.GraphicsDevice.DepthStencilBuffer = null;
                    _devMgr.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, 
                        SaveStateMode.SaveState);
                    // The source and destination rectangles both match the target size, so nothing
                    // is scaled and only the top-left part of the buffer is used when the internal
                    // buffers are larger.
                    _devMgr.SpriteBatch.Draw(ping.RenderTarget.GetTexture(), 
                        new Rectangle(0, 0, target.Width, target.Height), 
                        new Rectangle(0, 0, target.Width, target.Height), Color.White);
                    _devMgr.SpriteBatch.End();

                    if (fm != FillMode.Solid)
                    {
                        _devMgr.GraphicsDevice.RenderState.FillMode = fm;
                    }
                }
            }
            else
            {
                // Without post-processing, the main pass still goes through _targetBuffer and is
                // then copied into the output. The copy is done even when the output is the screen
                // buffer.
                InternalRender(ref _backgroundColor, _defaultDepthBuffer.DepthBuffer,
                    _targetBuffer.RenderTarget, ref _tempViewport, vs, vs.viewSet, 1,
                    lightmapRepository, viewState, _enableShadow, vs.viewSet.useScreenRefraction,
                    _screenZBuffer != null && _needScreenDepth, null);

                _devMgr.SetRenderTarget(0, target.RenderTarget);

                FillMode fm = _devMgr.GraphicsDevice.RenderState.FillMode;
                if (fm != FillMode.Solid)
                {
                    _devMgr.GraphicsDevice.RenderState.FillMode = FillMode.Solid;
                }

                _devMgr.GraphicsDevice.DepthStencilBuffer = null;
                _devMgr.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                _devMgr.SpriteBatch.Draw(_targetBuffer.RenderTarget.GetTexture(),
                    new Rectangle(0, 0, target.Width, target.Height),
                    new Rectangle(0, 0, target.Width, target.Height), Color.White);
                _devMgr.SpriteBatch.End();

                if (fm != FillMode.Solid)
                {
                    _devMgr.GraphicsDevice.RenderState.FillMode = fm;
                }
            }
        }

        /// <summary>
        /// Frame entry point. It resets fog, clip planes and the viewport, and derives the clip
        /// range from the projection. It builds the post chain and decides whether screen depth is
        /// needed, then runs the passes in dependency order.
        /// </summary>
        public void Render(VisibleSet2 vs, ViewState viewState, ILightmapRepository lightmapRepository)
        {
            // Fog starts off each frame. It is turned on below only when the visible set enables
            // it.
            _devMgr.EffectManager.Global.fogEnable = false;
            _devMgr.EffectManager.Global.windEnable = vs.windEnable;

            //always use these render states
            _devMgr.GraphicsDevice.RenderState.AlphaTestEnable = false;
            _devMgr.GraphicsDevice.RenderState.CullMode = CullMode.CullClockwiseFace;

            _postprocessDirty = true;
            // All six user clip planes are disabled because the reflection pass leaves plane 0
            // enabled until it finishes.
            for (int planeIdx = 0; planeIdx < 6; planeIdx++)
            {
                _devMgr.GraphicsDevice.ClipPlanes[planeIdx].IsEnabled = false;
            }

            IRenderTargetWrapper target;
            if (_target != null)
            {
                target = _target;
            }
            else
            {
                target = _screenBuffer;
            }
            int width = target.Width;
            int height = target.Height;

            _tempViewport.X = 0;
            _tempViewport.Y = 0;
            _tempViewport.Width = width;
            _tempViewport.Height = height;
            _tempViewport.MinDepth = 0;
            _tempViewport.MaxDepth = 1;

            _devMgr.EffectManager.Global.timeTick = UVAnimationManager.Instance.GetTimeTick();

            // The clip range must be derived before any pass uses it for camera clip data, depth
            // factors or cascade splits.
            Math3D.GetClipRangeFromPerspectiveMatrix(ref viewState.clipRange, ref viewState.proj);

            _needScreenDepth = vs.viewSet.needScreenDepth;
            _needScreenDepth |= _useSSAO;
            _postprocessChain.Clear();
            // The base pipeline always runs first and is the only one that receives the bloom
            // strength value.
            if (_postprocessBase.postProcess != null)
            {
                if (_bloomStrengthHandle >= 0)
                {
                    _postprocessBase.postProcess.SetValue(_bloomStrengthHandle, _currentBloomStrength);
                }
                _postprocessChain.Add(_postprocessBase);
            }
            // GetRange copies only the active prefixes. The inactive descriptors kept for reuse
            // never reach the chain.
            _postprocessChain.AddRange(_postprocessQueues.GetRange(0, _postProcessNum));
            _postprocessChain.AddRange(_extraPostprocessQueues.GetRange(0, _extraPostProcessNum));
            _usePostProcess = _postprocessChain.Count > 0;
            if (_usePostProcess)
            {
                int lastPass = 0; // 不考虑 ScanLine；
                int scenePass = _postprocessChain.Count - 1;
                // Finds the first chain pass with a screen-depth input, creates the depth target
                // if nothing has yet, and stops searching.
                for (int idx = lastPass; idx <= scenePass; idx++)
                {
                    Debug.Assert(_postprocessChain[idx].postProcess != null);
                    if (_postprocessChain[idx].ppScreenDepthBufferHandle >= 0)
                    {
                        _needScreenDepth = true;
                        // The depth target is made here if nothing has made it yet.
                        if (_screenZBuffer == null)
                        {
                            _screenZBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                                InternalRenderWidth > 0 ? InternalRenderWidth : _devMgr.RenderTargetManager.BackBufferWidth,
                                InternalRenderHeight > 0 ? InternalRenderHeight : _devMgr.RenderTargetManager.BackBufferHeight,
                                SurfaceFormat.Single);
                        }
                        break;
                    }
                }
            }

            // Depth comes before SSAO, which reads it. Shadows come before the main pass, which
            // samples them. Fog is set before the reflection pass so its restore step sees it. The
            // reflection pass comes before the main pass because the main pass samples the
            // mirrored texture.
            RenderDepthRT(vs, viewState);
            RenderSSAORT(vs, viewState);
            RenderShadowRT(vs, viewState);

            if (vs.fogEnable)
            {
                // The background takes the fog colour so pixels that nothing covers match distant
                // fogged geometry.
                _backgroundColor = vs.fogColor;
                _devMgr.EffectManager.Global.fogColorEP.SetValue(vs.fogColor);

                _devMgr.EffectManager.Global.fogAttenFactorEP.SetValue(new Vector4(vs.fogMinDist, vs.fogMaxDist, 0, 0));
                _devMgr.EffectManager.Global.fogEnable = true;
            }

            RenderReflectionRT(vs, viewState, lightmapRepository);
            RenderNormalRT(vs, viewState, lightmapRepository);
        }



        #region Post process interface



        /// <summary>
        /// Adds a pipeline to the main queue unless an active entry already has the same name. It
        /// fills the first inactive descriptor or appends a new one, looks up all standard handles,
        /// and creates the screen-depth target once any pipeline needs it. The body runs under a
        /// lock on this instance.
        /// </summary>
        public void AddPostProcess(PostProcessPipeline postprocess)
        {
            lock(this)
            {
                if (postprocess == null)
                {
                    return;
                }

                // Duplicates are found by name among active entries only, so two different
                // pipelines with one name cannot both be queued.
                for (int k = 0; k < _postProcessNum; k++)
                {
                    if (postprocess._name == _postprocessQueues[k].postProcess._name)
                    {
                        return;
                    }
                }

                // When every descriptor is active, a new one is appended. Otherwise the first
                // inactive slot, at index _postProcessNum, is overwritten in place.
                if (_postProcessNum == _postprocessQueues.Count)
                {
                    PostProcessDesc pp = new PostProcessDesc();
                    pp.name = postprocess._name;
                    pp.postProcess = postprocess;
                    pp.ppInputHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_STDINPUT);
                    Debug.Assert(pp.ppInputHandle >= 0);
                    pp.ppOutputHandle = postprocess.GetRenderTargetHandleByName(
                        PostProcessSystem.POSTPROCESS_STDOUTPUT);
                    Debug.Assert(pp.ppOutputHandle >= 0);
                    pp.ppInputPBufferHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
                    pp.ppScreenDepthBufferHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
                    pp.ppScreenDepthFactorHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
                    pp.ppSunPositionHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_SUNPOSITION);
                    pp.ppSunColorHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_SUNCOLOR);
                    pp.ppViewProjHandle = postprocess.GetParameterHandleByName(
                        PostProcessSystem.POSTPROCESS_VIEWPROJECTION);

                    if (pp.ppScreenDepthBufferHandle >= 0)
                    {
                        _needScreenDepth = true;
                    }

                    if (pp.ppScreenDepthBufferHandle >= 0 && _screenBuffer == null)
                    {
                        --_postProcessNum;
                        return;
                    }
                    _postprocessQueues.Add(pp);
                }
                else
                {
                    _postprocessQueues[_postProcessNum].name = postprocess._name;
                    _postprocessQueues[_postProcessNum].postProcess = postprocess;
                    _postprocessQueues[_postProcessNum].ppInputHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUT);
                    Debug.Assert(_postprocessQueues[_postProcessNum].ppInputHandle >= 0);
                    _postprocessQueues[_postProcessNum].ppOutputHandle =
                        postprocess.GetRenderTargetHandleByName(PostProcessSystem.POSTPROCESS_STDOUTPUT);
                    Debug.Assert(_postprocessQueues[_postProcessNum].ppOutputHandle >= 0);

                    _postprocessQueues[_postProcessNum].ppInputPBufferHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
                    _postprocessQueues[_postProcessNum].ppScreenDepthBufferHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
                    _postprocessQueues[_postProcessNum].ppScreenDepthFactorHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
                    if (_postprocessQueues[_postProcessNum].ppScreenDepthBufferHandle >= 0)
                    {
                        _needScreenDepth = true;
                    }
                    _postprocessQueues[_postProcessNum].ppSunPositionHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_SUNPOSITION);
                    _postprocessQueues[_postProcessNum].ppSunColorHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_SUNCOLOR);
                    _postprocessQueues[_postProcessNum].ppViewProjHandle =
                        postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_VIEWPROJECTION);
                }

                // The active count grows only after the descriptor has been filled.
                ++_postProcessNum;
                if (_needScreenDepth && _screenZBuffer == null)
                {
                    int screenWidth = InternalRenderWidth > 0 ? InternalRenderWidth : _devMgr.RenderTargetManager.BackBufferWidth;
                    int screenHeight = InternalRenderHeight > 0 ? InternalRenderHeight : _devMgr.RenderTargetManager.BackBufferHeight;
                    _screenZBuffer = _devMgr.RenderTargetManager.CreateRenderTarget(
                        screenWidth, screenHeight, SurfaceFormat.Single);
                }
            }
        }

        /// <summary>
        /// Adds a pipeline to the extra queue, skipping it when the same instance is already
        /// active. Unlike AddPostProcess it takes no lock, and it stores no name.
        /// </summary>
        public void AddExtraPostProcess(PostProcessPipeline postprocess)
        {
            if (postprocess == null)
            {
                return;
            }

            for (int k = 0; k < _extraPostProcessNum; k++)
            {
                if (postprocess == _extraPostprocessQueues[k].postProcess)
                {
                    return;
                }
            }

            ++_extraPostProcessNum;
            // The count is incremented before the check, so a new descriptor is appended only when
            // every existing one is in use.
            if (_extraPostProcessNum > _extraPostprocessQueues.Count)
            {
                PostProcessDesc pp = new PostProcessDesc();
                pp.postProcess = postprocess;
                pp.ppInputHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_STDINPUT);
                Debug.Assert(pp.ppInputHandle >= 0);
                pp.ppOutputHandle = postprocess.GetRenderTargetHandleByName(
                    PostProcessSystem.POSTPROCESS_STDOUTPUT);
                Debug.Assert(pp.ppOutputHandle >= 0);
                pp.ppInputPBufferHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
                pp.ppScreenDepthBufferHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
                pp.ppScreenDepthFactorHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
                pp.ppSunPositionHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_SUNPOSITION);
                pp.ppSunColorHandle = postprocess.GetParameterHandleByName(
                    PostProcessSystem.POSTPROCESS_SUNCOLOR);
                pp.ppViewProjHandle = postprocess.GetParameterHandleByName(
                PostProcessSystem.POSTPROCESS_VIEWPROJECTION);

                if (pp.ppScreenDepthBufferHandle >= 0 && _screenBuffer == null)
                {
                    --_extraPostProcessNum;
                    return;
                }
                _extraPostprocessQueues.Add(pp);
            }
            else
            {
                // Reuses the first inactive slot, which after the increment sits at
                // _extraPostProcessNum − 1.
                _extraPostprocessQueues[_extraPostProcessNum - 1].postProcess = postprocess;
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppInputHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUT);
                Debug.Assert(_extraPostprocessQueues[_extraPostProcessNum - 1].ppInputHandle >= 0);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppOutputHandle =
                    postprocess.GetRenderTargetHandleByName(PostProcessSystem.POSTPROCESS_STDOUTPUT);
                Debug.Assert(_extraPostprocessQueues[_extraPostProcessNum - 1].ppOutputHandle >= 0);

                _extraPostprocessQueues[_extraPostProcessNum - 1].ppInputPBufferHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppScreenDepthBufferHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppScreenDepthFactorHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppSunPositionHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_SUNPOSITION);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppSunColorHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_SUNCOLOR);
                _extraPostprocessQueues[_extraPostProcessNum - 1].ppViewProjHandle =
                    postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_VIEWPROJECTION);
            }
            Debug.Assert(_extraPostProcessNum == 0 || _extraPostprocessQueues[_extraPostProcessNum - 1].postProcess != null);
        }

        /// <summary>
        /// Removes a pipeline by reference, moving the last active descriptor into its slot. For
        /// example, removing A from active [A, B, C] leaves [C, B]. The chain order of the
        /// remaining pipelines can therefore change.
        /// </summary>
        public void RemovePostProcess(PostProcessPipeline postprocess)
        {
            if (postprocess == null)
            {
                return;
            }

            for (int k = 0; k < _postProcessNum; k++)
            {
                if (_postprocessQueues[k].postProcess == postprocess)
                {
                    _postprocessQueues[k].CopyFrom(_postprocessQueues[_postProcessNum - 1]);
                    // The vacated last slot keeps its handles and name but loses its pipeline. It
                    // becomes the next slot AddPostProcess reuses.
                    _postprocessQueues[_postProcessNum - 1].postProcess = null;

                    --_postProcessNum;
                    return;
                }
            }
        }

        /// <summary>
        /// Same move-last-into-hole removal as RemovePostProcess, applied to the extra queue. For
        /// example, removing X from [X, Y] leaves [Y].
        /// </summary>
        public void RemoveExtraPostProcess(PostProcessPipeline postprocess)
        {
            if (postprocess == null)
            {
                return;
            }

            for (int k = 0; k < _extraPostProcessNum; k++)
            {
                if (_extraPostprocessQueues[k].postProcess == postprocess)
                {
                    // The last active extra entry is moved into the removed slot.
                    _extraPostprocessQueues[k].CopyFrom(_extraPostprocessQueues[_extraPostProcessNum - 1]);
                    _extraPostprocessQueues[_extraPostProcessNum - 1].postProcess = null;

                    --_extraPostProcessNum;
                    Debug.Assert(_extraPostProcessNum == 0 || _extraPostprocessQueues[_extraPostProcessNum - 1].postProcess != null);
                    return;
                }
            }
        }

        /// <summary>
        /// Deactivates every extra entry but keeps the descriptors allocated for later adds.
        /// </summary>
        public void ClearExtraPostporcess()
        {
            for (int k = 0; k < _extraPostProcessNum; k++)
            {
                _extraPostprocessQueues[k].postProcess = null;
            }
            _extraPostProcessNum = 0;
        }

        /// <summary>
        /// 设置后处理参数
        /// </summary>
        public void SetPostProcessParam(string postProcessName, string paramName, string value)
        {
            PostProcessPipeline postProcess = null;
            for (int idx = 0; idx < _postprocessQueues.Count; ++idx)
            {
                if (_postprocessQueues[idx].name == postProcessName)
                {
                    postProcess = _postprocessQueues[idx].postProcess;
                    break;
                }
            }
            if (postProcess != null)
            {
                // A missing pipeline name or parameter name makes this a no-op.
                int handle = postProcess.GetParameterHandleByName(paramName);
                if (handle >= 0)
                    postProcess.SetValue(handle, value);
            }
        }

        /// <summary>
        /// 保存上依帧中BloomStrength的运行值
        /// </summary>
        public void SetBloomStrength(Vector4 bloomStrength)
        {
            _currentBloomStrength = bloomStrength;
        }

        /// <summary>
        /// 读取上依帧中BloomStrength的值
        /// </summary>
        public Vector4 GetBloomStrength()
        {
            return _currentBloomStrength;
        }

        /// <summary>
        /// 设置基础后处理管线
        /// </summary>
        public void SetPostProcessPipeline(PostProcessPipeline postprocess)
        {
            // The previous base pipeline is recycled before being replaced. Passing null clears
            // the base slot and the bloom handle.
            if (_postprocessBase.postProcess != null)
            {
                _postprocessBase.postProcess.Recycle();
            }

            _postprocessBase.postProcess = postprocess;
            if (postprocess == null)
            {
                _bloomStrengthHandle = -1;
                return;
            }

            // Looked up by literal name. A result of -1 stops Render from sending the bloom value.
            _bloomStrengthHandle = postprocess.GetParameterHandleByName("BloomStrength");
            _postprocessBase.ppInputHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUT);
            Debug.Assert(_postprocessBase.ppInputHandle >= 0);

            _postprocessBase.ppOutputHandle =
                postprocess.GetRenderTargetHandleByName(PostProcessSystem.POSTPROCESS_STDOUTPUT);
            Debug.Assert(_postprocessBase.ppOutputHandle >= 0);

            _postprocessBase.ppInputPBufferHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
            _postprocessBase.ppScreenDepthBufferHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
            _postprocessBase.ppScreenDepthFactorHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
        }
        
        /// <summary>
        /// 读取基础后处理管线
        /// </summary>
        public PostProcessPipeline GetPostProcessPipeline()
        {
            return _postprocessBase.postProcess;
        }

        /// <summary>
        /// 设置 SSAO 的后处理管线
        /// </summary>
        public void SetPostProcessSSAO(PostProcessPipeline postprocess)
        {            
            _postprocessSSAO.postProcess = postprocess;
            
            if (postprocess == null)
            {
                return;
            }

            _postprocessSSAO.ppInputHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUT);
            Debug.Assert(_postprocessSSAO.ppInputHandle >= 0);

            _postprocessSSAO.ppOutputHandle =
                postprocess.GetRenderTargetHandleByName(PostProcessSystem.POSTPROCESS_STDOUTPUT);
            Debug.Assert(_postprocessSSAO.ppOutputHandle >= 0);

            _postprocessSSAO.ppInputPBufferHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDINPUTPBUFFER);
            _postprocessSSAO.ppScreenDepthBufferHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHBUFFER);
            _postprocessSSAO.ppScreenDepthFactorHandle =
                postprocess.GetParameterHandleByName(PostProcessSystem.POSTPROCESS_STDSCREENDEPTHFACTOR);
        }
        #endregion

        #region lightmap

        /// <summary>
        /// The w component becomes 1 once a scale is set, as opposed to the 0 it has at
        /// construction.
        /// </summary>
        public void SetLightmapScale(Vector3 scale)
        {
            _lightmapScaler = new Vector4(scale.X, scale.Y, scale.Z, 1.0f);
        }

        public void GetLightmapScale(out Vector3 scale)
        {
            scale = new Vector3(_lightmapScaler.X, _lightmapScaler.Y, _lightmapScaler.Z);
        }

        #endregion lightmap

        #region Rendering routines

        #region Internal rendering

        /// <summary>
        /// Draws one view set into colorBuffer. It clears, draws opaques grouped by lighting
        /// context, adds extend lights additively, then draws translucents with per-primitive
        /// contexts, either directly or through a five-step stencil and screen-refraction path. The
        /// opaque and extend pools, the translucent context array and the comparers' static arrays
        /// are shared state: they are reset at entry and released at exit, so calls must not nest.
        /// </summary>
        private void InternalRender(ref Vector4 fillColor, DepthStencilBuffer depthBuffer, RenderTarget2D colorBuffer,
            ref Viewport viewport, VisibleSet2 vs, ViewSet2 viewSet, uint reflectID,
            ILightmapRepository lightmapRepository, ViewState viewState, bool receiveShadow,
            bool enableScreenRefraction, bool useScreenZ, LODAdjustment lodAdjust)
        {
            _devMgr.EffectManager.Global.lightmapScale = _lightmapScaler;

            // tempID restarts at 1 on each call and rises by one for each new context. Primitives
            // that share an ID share lighting setup within this call only.
            int tempID = 1;
            _opaqueStdContextPool.Reset();
            _extendContextPool.Reset();

            //sort opaque
            OpaqueIndexComparer.primitives = viewSet.opaquePrimitives;
            if (_opaqueIndices.Length < viewSet.opaquePrimitiveCount)
            {
                // For example, 200 opaques against the initial 128 entries gives a new array of
                // 264, leaving room for later growth.
                _opaqueIndices = new int[viewSet.opaquePrimitiveCount + 64];
            }
            int tmp;
            for (tmp = 0; tmp < viewSet.opaquePrimitiveCount; tmp++)
            {
                _opaqueIndices[tmp] = tmp;
            }
            // Only the first opaquePrimitiveCount entries are sorted. Stale entries past them are
            // ignored.
            Array.Sort(_opaqueIndices, 0, viewSet.opaquePrimitiveCount, _opaqueIndexComparer);
            //sort tranlucent
            TranslucentIndexComparer.primitives = viewSet.translucentPrimitives;

            _devMgr.EffectManager.Global.screenRefractionEnable = enableScreenRefraction;
            _devMgr.EffectManager.Global.useScreenZ = useScreenZ;
            if (useScreenZ)
            {
                // The target is unbound before the screen-depth texture is read, because the depth
                // target may be the one currently bound.
                _devMgr.SetRenderTarget(0, null);
                Texture2D screenDepthMap = _screenZBuffer.RenderTarget.GetTexture();
                _devMgr.EffectManager.Global.screenDepthMapEP.SetValue(screenDepthMap);
            }

            _devMgr.SetRenderTarget(0, colorBuffer);
            _devMgr.GraphicsDevice.DepthStencilBuffer = depthBuffer;
            _devMgr.GraphicsDevice.Viewport = viewport;

            _devMgr.EffectManager.Global.projEP.SetValue(viewState.proj);
            _devMgr.EffectManager.Global.viewProjEP.SetValue(viewState.viewProj);
            _devMgr.EffectManager.Global.viewEP.SetValue(viewState.view);            
            // As in RenderDepthRT, the w component carries the viewport height.
            _devMgr.EffectManager.Global.cameraPositionEP.SetValue(new Vector4(viewState.eye, viewport.Height));
            _devMgr.EffectManager.Global.cameraUpEP.SetValue(new Vector4(viewState.up, 0));
            _devMgr.EffectManager.Global.cameraFrontEP.SetValue(new Vector4(viewState.dir, 0));

            if (receiveShadow)
            {
                for (int k = 0; k < _shadowMapCount; k++)
                {
                    _devMgr.EffectManager.Global.shadowMapEPs[k].SetValue(
                        _shadowMaps[k].RenderTarget.GetTexture());
                }

                // At most four split points fit in the Vector4; the assert guards that.
                float[] splitPoints = _cascadedSM.SplitPoints;
                for (int k = 0; k < splitPoints.Length; ++k)
                {
                    Debug.Assert(k < 4);
                    splitPointsValue[k] = splitPoints[k];
                }
                _devMgr.EffectManager.Global.shadowMapSplitPointsEP.SetValue(new Vector4(
                    splitPointsValue[0], splitPointsValue[1], splitPointsValue[2], splitPointsValue[3]));
            }

            if (_useSSAO)
            {
                _devMgr.EffectManager.Global.SSAOMapEP.SetValue(_ssaoBuffer.RenderTarget.GetTexture());
            }

            if (_bWind)
            {
                if (vs.windEnable)
                {
                    _devMgr.EffectManager.Global.windParamsEP.SetValue(vs.windParams);
                }
                else
                {
                    _devMgr.EffectManager.Global.windParamsEP.SetValue(Vector4.Zero);
                }
            }

            _devMgr.RenderStateManager.Apply(_bsOpaque);
            _devMgr.GraphicsDevice.Clear(ClearOptions.Target | ClearOptions.Stencil | ClearOptions.DepthBuffer, new Color(fillColor), 1.0f, 0);

            // draw opaques
            Base.Material2.OpaqueStdLitContext litContext = null;
            int lastOpaqueIdx = -1;
            _devMgr.RenderStateManager.Apply(_bsOpaque);
            _devMgr.RenderStateManager.Apply(_dsZWrite);

            for (int opaqueIdx = 0; opaqueIdx < viewSet.opaquePrimitiveCount; opaqueIdx++)
            {
                int n = _opaqueIndices[opaqueIdx];
                // A new context is taken only for the first primitive or when the sorted neighbour
                // differs. Otherwise the previous litContext, and its tempID, is reused for this
                // draw.
                if (lastOpaqueIdx < 0 || _opaqueIndexComparer.Compare(lastOpaqueIdx, n) != 0)
                {
                    litContext = _opaqueStdContextPool.GetObject();
                    litContext.tempID = tempID++;
                    litContext.ambientColors = viewSet.opaquePrimitives[n].ambientColors;
                    litContext.lightmap = lightmapRepository.GetLightmap(viewSet.opaquePrimitives[n].lightmapID);
                    litContext.receiveShadow = receiveShadow;
                    litContext.receiveSSAO = _useSSAO;
                    litContext.lightCount = viewSet.opaquePrimitives[n].lightCount;
                    for (int lightIdx = 0; lightIdx < viewSet.opaquePrimitives[n].lightCount; lightIdx++)
                    {
                        litContext.lights[lightIdx] = viewSet.opaquePrimitives[n].standardLights[lightIdx].GetLight();
                    }
                }
                lastOpaqueIdx = n;
                IRenderable renderable = viewSet.opaquePrimitives[n].primitive.GetRenderable();
                // A primitive without a renderable is skipped, but its index still becomes the
                // reference for the next comparison.
                if (renderable != null)
                {
                    renderable.Render(_pipeline, _devMgr, viewState, 12, 7, 
                        Base.Material2.ContextType.CT_OpaqueContext, litContext, lodAdjust);
                }
            }
            _pipeline.Flush(_devMgr);

            //draw lighting
            if (viewSet.extendLightCount > 0)
            {
                //lighting passes
                _devMgr.RenderStateManager.Apply(_bsAdd);
                for (int lightIdx = 0; lightIdx < viewSet.extendLightCount; lightIdx++)
                {
                    if (viewSet.extendLights[lightIdx].primitiveCount > 0)
                    {
                        EngineExtesion.UploadParameters(viewSet.extendLights[lightIdx].light.GetLight(), _devMgr);

                        Base.Material2.ExtendContext extendCtx = _extendContextPool.GetObject();
                        extendCtx.tempID = tempID++;
                        extendCtx.lightCode = viewSet.extendLights[lightIdx].light.GetLight().GetLightCode();
                        for (int objIdx = 0; objIdx < viewSet.extendLights[lightIdx].primitiveCount; objIdx++)
                        {
                            IRenderable renderable;
                            renderable = viewSet.extendLights[lightIdx].opaquePrimitives[objIdx].GetRenderable();
                            renderable.Render(_pipeline, _devMgr, viewState, 12, 7, 
                                Base.Material2.ContextType.CT_ExtendContext, extendCtx, lodAdjust);
                        }
                        _pipeline.Flush(_devMgr);
                    }
                }
            }

            // draw translucents
            int lastTranslucentIdx = -1;
            // Grows the pool to the translucent count. Existing contexts are copied over and only
            // the new slots get fresh objects.
            if (_translucentContextPool.Length < viewSet.translucentPrimitiveCount)
            {
                Base.Material2.TranslucentLitContext[] oldTranslucentContextPool = _translucentContextPool;
                _translucentContextPool = new Base.Material2.TranslucentLitContext[viewSet.translucentPrimitiveCount];
                oldTranslucentContextPool.CopyTo(_translucentContextPool, 0);
                for (int k = oldTranslucentContextPool.Length; k < _translucentContextPool.Length; ++k)
                {
                    _translucentContextPool[k] = new Base.Material2.TranslucentLitContext();
                }
            }
            for (int objIdx = 0; objIdx < viewSet.translucentPrimitiveCount; objIdx++)
            {
                // Compares with the previous primitive in view-set order. Consecutive primitives
                // with identical lighting share a tempID, but every primitive still gets its own
                // context filled below.
                if (lastTranslucentIdx < 0
                    || _translucentIndexComparer.Compare(lastTranslucentIdx, objIdx) != 0)
                {
                    _translucentContextPool[objIdx].tempID = tempID++;
                }
                else
                {
                    _translucentContextPool[objIdx].tempID = _translucentContextPool[lastTranslucentIdx].tempID;
                }
                _translucentContextPool[objIdx].ambientColors = viewSet.translucentPrimitives[objIdx].ambientColors;
                _translucentContextPool[objIdx].receiveShadow = receiveShadow;
                _translucentContextPool[objIdx].receiveSSAO = false;
                _translucentContextPool[objIdx].lightmap = lightmapRepository.GetLightmap(
                    viewSet.translucentPrimitives[objIdx].lightmapID);
                _translucentContextPool[objIdx].stdLightCount = viewSet.translucentPrimitives[objIdx].standardLightCount;
                _translucentContextPool[objIdx].extendLightCount = viewSet.translucentPrimitives[objIdx].extendLightCount;
                int totalLightNum = viewSet.translucentPrimitives[objIdx].standardLightCount
                    + viewSet.translucentPrimitives[objIdx].extendLightCount;
                if (totalLightNum > 0)
                {
                    for (int lightIdx = 0; lightIdx < totalLightNum; lightIdx++)
                    {
                        _translucentContextPool[objIdx].lights[lightIdx] = 
                            viewSet.translucentPrimitives[objIdx].lights[lightIdx].GetLight();
                    }
                }
                lastTranslucentIdx = objIdx;
                viewSet.translucentPrimitives[objIdx].primitive.GetRenderable();
            }

            // The screen-refraction path runs when the caller enables it, and expects at least one
            // translucent primitive. Step 1 marks refractive pixels in stencil with colour writes
            // off and depth read-only. The stencil test then switches to Less with Keep, so step 2
            // is limited by those marks.
            if (enableScreenRefraction)
            {
                //make sure at least having one translucent object
                Debug.Assert(viewSet.translucentPrimitiveCount > 0);

                _devMgr.GraphicsDevice.RenderState.StencilEnable = true;
                _devMgr.GraphicsDevice.RenderState.StencilMask = 0xff;
                _devMgr.GraphicsDevice.RenderState.StencilWriteMask = 0xff;
                _devMgr.GraphicsDevice.RenderState.StencilFail = StencilOperation.Keep;
                _devMgr.GraphicsDevice.RenderState.StencilDepthBufferFail = StencilOperation.Keep;
                _devMgr.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Greater;
                _devMgr.GraphicsDevice.RenderState.StencilPass = StencilOperation.Replace;
                _devMgr.RenderStateManager.Apply(_dsZReadOnlyTranslucent);
                _devMgr.RenderStateManager.Apply(_bsDisableColor);

                //step 1 draw stencil
                int n;
                for (n = 0; n < viewSet.translucentPrimitiveCount; n++)
                {
                    IRenderable renderable = viewSet.translucentPrimitives[n].primitive.GetRenderable();
                    if (renderable.ContainsScreenRefraction())
                    {
                        renderable.Render(_pipeline, _devMgr, viewState, 1, 8, 
                            Base.Material2.ContextType.CT_TranslucentContext, null, lodAdjust);
                    }
                }
                _pipeline.Flush(_devMgr);

                _devMgr.GraphicsDevice.RenderState.StencilFunction = CompareFunction.Less;
                _devMgr.GraphicsDevice.RenderState.StencilPass = StencilOperation.Keep;

                //step 2 draw scene without any transparency
                for (n = 0; n < viewSet.translucentPrimitiveCount; n++)
                {
                    IRenderable renderable = viewSet.translucentPrimitives[n].primitive.GetRenderable();
                    renderable.Render(_pipeline, _devMgr, viewState, 3, 9, 
                        Base.Material2.ContextType.CT_TranslucentContext, 
                        _translucentContextPool[n], lodAdjust);
                }
                _pipeline.Flush(_devMgr);

                _devMgr.GraphicsDevice.RenderState.StencilEnable = false;

                System.Diagnostics.Debug.Assert(colorBuffer != null);
                //step 3 copy the frame buffer for screen refraction
                _devMgr.SetRenderTarget(0, _screenRefractionBuffer.RenderTarget);

                _devMgr.GraphicsDevice.DepthStencilBuffer = null;
                _devMgr.SpriteBatch.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.SaveState);
                _devMgr.SpriteBatch.Draw(colorBuffer.GetTexture(), Vector2.Zero, Color.White);
                _devMgr.SpriteBatch.End();

                //step 4 draw opaque parts of translucent objects
                _devMgr.GraphicsDevice.RenderState.ColorWriteChannels = DeviceManager.ColorWriteChannelsAll;
                _devMgr.GraphicsDevice.DepthStencilBuffer = depthBuffer;
                _devMgr.SetRenderTarget(0, colorBuffer, true);
                _devMgr.GraphicsDevice.Viewport = viewport;
                _devMgr.EffectManager.Global.screenRefractionMapEP.SetValue(_screenRefractionBuffer.RenderTarget.GetTexture());

                _devMgr.RenderStateManager.Apply(_dsZWrite);
                _devMgr.RenderStateManager.Apply(_bsOpaque);
                
                for (n = 0; n < viewSet.translucentPrimitiveCount; n++)
                {
                    IRenderable renderable = viewSet.translucentPrimitives[n].primitive.GetRenderable();
                    if (renderable.ContainsScreenRefraction())
                    {
                        renderable.Render(_pipeline, _devMgr, viewState, 1, 7, 
                            Base.Material2.ContextType.CT_TranslucentContext,
                            _translucentContextPool[n], lodAdjust);
                    }
                }
                _pipeline.Flush(_devMgr);

                //step5 draw translucent parts of translucent objects
                _devMgr.RenderStateManager.Apply(_dsZReadOnlyTranslucent);

                for (n = 0; n < viewSet.translucentPrimitiveCount; n++)
                {
                    IRenderable renderable = viewSet.translucentPrimitives[n].primitive.GetRenderable();
                    
                    renderable.Render(_pipeline, _devMgr, viewState, 2, 7, 
                        Base.Material2.ContextType.CT_TranslucentContext,
                        _translucentContextPool[n], lodAdjust);
                }
                _pipeline.Flush(_devMgr);
            }
            else
            {
                if (viewSet.translucentPrimitiveCount > 0)
                {
                    _devMgr.RenderStateManager.Apply(_dsZReadOnlyTranslucent);
                    for (int objIdx = 0; objIdx < viewSet.translucentPrimitiveCount; objIdx++)
                    {
                        IRenderable renderable =
                            viewSet.translucentPrimitives[objIdx].primitive.GetRenderable();
                        if(renderable != null)
                        {
                            renderable.Render(_pipeline, _devMgr, viewState, 3, 7, 
                                Base.Material2.ContextType.CT_TranslucentContext,
                                _translucentContextPool[objIdx], lodAdjust);
                        }
                    }
                    _pipeline.Flush(_devMgr);
                }
            }

            // Resets every context handed out during this call. The static arrays are cleared
            // afterwards so the comparers do not keep this view set alive.
            for (int k = 0; k < _opaqueStdContextPool.CurrentUsage; ++k)
            {
                _opaqueStdContextPool.GetUsedObject(k).Reset();
            }
            for (int k = 0; k < viewSet.translucentPrimitiveCount; ++k)
            {
                _translucentContextPool[k].Reset();
            }

            OpaqueIndexComparer.primitives = null;
            TranslucentIndexComparer.primitives = null;
        }

        #endregion

        #region Filling z-buffer

        /// <summary>
        /// Lays down depth in two passes: all opaques, then alpha-tested ones again. With fastZ off
        /// and fillBlack on, colour writes stay enabled throughout. With both flags off, colour
        /// writes are masked throughout. With fastZ on, the second pass switches to _bsOpaque when
        /// fillBlack is set, or to _bsNone when it is not.
        /// </summary>
        private void FillZBuffer(ViewSet2 viewSet, ViewState viewState,
            bool enableFastZ, bool fillBlack, LODAdjustment lodAdjust, bool screenDepthFill)
        {
            _devMgr.RenderStateManager.Apply(_dsZWrite);
            if (enableFastZ || !fillBlack)
            {
                _devMgr.RenderStateManager.Apply(_bsDisableColor);
            }

            // Light colour is zeroed so any colour these passes do write carries no lighting.
            _devMgr.EffectManager.Global.lightColorEP.SetValue(Vector4.Zero);

            int alphaTestedNum = 0;

            for (int objIdx = 0; objIdx < viewSet.opaquePrimitiveCount; objIdx++)
            {
                IRenderable renderable = viewSet.opaquePrimitives[objIdx].primitive.GetRenderable();
                if (renderable != null)
                {
                    bool containsAlphaTest = renderable.ContainsAlphaTest();
                    if (containsAlphaTest)
                    {
                        ++alphaTestedNum;
                    }

                    renderable.Render(_pipeline, _devMgr, viewState, 8, screenDepthFill ? 2 : 0, 
                        Base.Material2.ContextType.CT_OpaqueContext, null, lodAdjust);
                }
            }
            _pipeline.Flush(_devMgr);

            if (alphaTestedNum > 0)
            {
                if (enableFastZ)
                {
                    if (fillBlack)
                    {
                        _devMgr.RenderStateManager.Apply(_bsOpaque);
                    }
                    else
                    {
                        _devMgr.RenderStateManager.Apply(_bsNone);
                    }
                }
                for (int objIdx = 0; objIdx < viewSet.opaquePrimitiveCount; ++objIdx)
                {
                    IRenderable renderable = viewSet.opaquePrimitives[objIdx].primitive.GetRenderable();
                    if (renderable != null && renderable.ContainsAlphaTest())
                    {
                        renderable.Render(_pipeline, _devMgr, viewState, 4, screenDepthFill ? 2 : 0, 
                            Base.Material2.ContextType.CT_OpaqueContext, null, lodAdjust);
                    }
                }
                _pipeline.Flush(_devMgr);
            }
        }
        #endregion

        /// <summary>
        /// Clears the PBuffer once per frame, putting the attenuation in green and zero in the
        /// other channels. It binds _postprocessBuffer with the default depth buffer and leaves it
        /// bound. It returns true only on the call that actually cleared.
        /// </summary>
        private bool InitPostProcessBuffer(float underWaterAtten)
        {
            if (!_postprocessDirty)
            {
                return false;
            }

            _postprocessDirty = false;
            _devMgr.SetRenderTarget(0, _postprocessBuffer.RenderTarget);
            _devMgr.GraphicsDevice.DepthStencilBuffer = _devMgr.RenderTargetManager.DefaultDepthBuffer;
            _devMgr.GraphicsDevice.Clear(ClearOptions.Target,
                new Color(new Vector4(0, underWaterAtten, 0, 0)), 1.0f, 0);
            
            return true;
        }

        #endregion

        /// <summary>
        /// Null restores the screen buffer as output. A target wider or taller than the screen
        /// buffer throws, because the screen-sized intermediate buffers could not fill it.
        /// </summary>
        public void SetTarget(IRenderTargetWrapper target)
        {
            if(target != null)
            {
                if (target.Width > _screenBuffer.Width || target.Height > _screenBuffer.Height)
                {
                    throw new System.Exception("target size shoudn't be larger than backbuffer size!");
                }
            }
            _target = target;
        }

        /// <summary>
        /// Loads the 3-, 5- and 7-tap blur effects and their parameters, and allocates the
        /// per-level scratch arrays that Blur fills.
        /// </summary>
        private void InitBlur()
        {
            #region Blur effect

            _effectBlur[0] = _devMgr.EffectManager.GetEffectByName("PostProcessBlur3");
            _epBlur_Range[0] = _effectBlur[0].GetParameterBySemantic("UVRange");
            _epBlur_Source[0] = _effectBlur[0].GetParameterBySemantic("Source");
            _epBlur_AvgSampleOffsets[0] = _effectBlur[0].GetParameterBySemantic("AvgSampleOffsets");
            _epBlur_AvgSampleWeights[0] = _effectBlur[0].GetParameterBySemantic("AvgSampleWeights");

            _effectBlur[1] = _devMgr.EffectManager.GetEffectByName("PostProcessBlur5");
            _epBlur_Range[1] = _effectBlur[1].GetParameterBySemantic("UVRange");
            _epBlur_Source[1] = _effectBlur[1].GetParameterBySemantic("Source");
            _epBlur_AvgSampleOffsets[1] = _effectBlur[1].GetParameterBySemantic("AvgSampleOffsets");
            _epBlur_AvgSampleWeights[1] = _effectBlur[1].GetParameterBySemantic("AvgSampleWeights");

            _effectBlur[2] = _devMgr.EffectManager.GetEffectByName("PostProcessBlur7");
            _epBlur_Range[2] = _effectBlur[2].GetParameterBySemantic("UVRange");
            _epBlur_Source[2] = _effectBlur[2].GetParameterBySemantic("Source");
            _epBlur_AvgSampleOffsets[2] = _effectBlur[2].GetParameterBySemantic("AvgSampleOffsets");
            _epBlur_AvgSampleWeights[2] = _effectBlur[2].GetParameterBySemantic("AvgSampleWeights");

            Debug.Assert(_effectBlur[0] != null);
            Debug.Assert(_effectBlur[1] != null);
            Debug.Assert(_effectBlur[2] != null);

            #endregion

            offsets[0] = new float[3];
            offsets[1] = new float[5];
            offsets[2] = new float[7];
            sampleOffsets[0] = new Vector4[3];
            sampleOffsets[1] = new Vector4[5];
            sampleOffsets[2] = new Vector4[7];
            weights = new Vector4[GaussianBlur.GaussianFilterSize];
        }


        #region Blur
        /// <summary>
        /// Separable Gaussian blur. The horizontal pass reads source and writes temp, the vertical
        /// pass reads temp and writes back into source, so the blurred image ends up in source. The
        /// level is clamped to 0..2, and the filter size is 2 × level + 3: level 1 gives 5 taps.
        /// </summary>
        private void Blur(RenderTarget2D source, RenderTarget2D temp,
            Viewport viewport, float multiplier, int blurLevel)
        {
            blurLevel = Math.Min(Math.Max(blurLevel, 0), 2);
            int filterSize = blurLevel + blurLevel + 3;

            // The part of the texture actually drawn. For example, a 640-wide viewport over a
            // 1280-wide source gives 0.5, so the quad samples only that part.
            float xr = (float)viewport.Width / source.Width;
            float yr = (float)viewport.Height / source.Height;

            // Horizontal offsets are based on temp's width. The vertical pass below bases its
            // offsets on source's height.
            GaussianBlur.CalGaussianOffsets(temp.Width, offsets[blurLevel], filterSize);
            for (int i = 0; i < filterSize; i++)
            {
                sampleOffsets[blurLevel][i].X = offsets[blurLevel][i];
                sampleOffsets[blurLevel][i].Y = sampleOffsets[blurLevel][i].Z = sampleOffsets[blurLevel][i].W = 0;
            }

            _epBlur_AvgSampleOffsets[blurLevel].SetValue(sampleOffsets[blurLevel]);
            GaussianBlur.CalGaussianWeights(weights, 3, multiplier, filterSize);
            _epBlur_AvgSampleWeights[blurLevel].SetValue(weights);
            _epBlur_Range[blurLevel].SetValue(new Vector4(xr, yr, 0, 0));

            _devMgr.GraphicsDevice.DepthStencilBuffer = null;
            _devMgr.SetRenderTarget(0, temp);
            _epBlur_Source[blurLevel].SetValue(source.GetTexture());

            _devMgr.GraphicsDevice.RenderState.DepthBufferEnable = false;
            _devMgr.GraphicsDevice.RenderState.AlphaBlendEnable = false;
            _devMgr.GraphicsDevice.Viewport = viewport;
            _devMgr.SetEffect(_effectBlur[blurLevel]);
            _devMgr.DrawScreenQuad(xr, yr);

            GaussianBlur.CalGaussianOffsets(source.Height, offsets[blurLevel], filterSize);
            for (int i = 0; i < filterSize; i++)
            {
                sampleOffsets[blurLevel][i].Y = offsets[blurLevel][i];
                sampleOffsets[blurLevel][i].X = sampleOffsets[blurLevel][i].Z = sampleOffsets[blurLevel][i].W = 0;
            }
            _epBlur_AvgSampleOffsets[blurLevel].SetValue(sampleOffsets[blurLevel]);
            _devMgr.SetRenderTarget(0, source);

            _devMgr.GraphicsDevice.Viewport = viewport;
            _epBlur_Source[blurLevel].SetValue(temp.GetTexture());
            _devMgr.SetEffect(_effectBlur[blurLevel]);
            _devMgr.DrawScreenQuad(xr, yr);
        }
        #endregion
    }
}
