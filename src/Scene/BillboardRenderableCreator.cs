/*
 * Turns billboard definition files into shared templates and draws queued billboards in batches. A
 * Create call first looks the type name up in a template cache. On a miss it reads "<type>.rdb"
 * from the common package as XML, fills a TemplateData and caches it, then wraps the template in a
 * new BillboardRenderable. NewTask hands out pooled Task objects, each carrying one billboard's
 * template, per-instance data and sort key. The singleton registers itself with the render
 * pipeline as the batch renderer for billboard tasks, and Render draws a run of such tasks. Until
 * OnInitialize fills the effect tables, the material-less path finds no effect and draws nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Device;
using System.Diagnostics;
using System.Xml;

namespace Engine.Scene
{
    public class BillboardRenderableCreator: IRenderableCreator, IBatchRenderer
    {
        /// <summary>
        /// The single instance is built when the type is first used. Its constructor registers it
        /// with RenderPipeline, so touching Instance is enough to hook billboard rendering in.
        /// </summary>
        private static BillboardRenderableCreator _instance = new BillboardRenderableCreator();
        public static BillboardRenderableCreator Instance { get { return _instance; } }

        /// <summary>
        /// One queued billboard draw. Objects are pooled and reused: Init overwrites the fields and
        /// Clear drops the reference fields.
        /// </summary>
        public class Task : RenderTask
        {
            public BillboardRenderable.TemplateData templateData;
            public BillboardRenderable.TailTemplateData tailTemplate;
            public Vector3 up; 
            public Vector3 view;
            public VertexParticle[] aVertices;
            public BillboardRenderable.BillboardData billboardData;
            public Vector3[] tailPool;
            public Vector3[] tailDirPool;
            /// <summary>
            /// head and tail bound the live run of points in the ring held by tailPool; Render
            /// derives the point count from their difference, wrapping when head is below tail.
            /// </summary>
            public int head;
            public int tail;

            public void Init(BillboardRenderable.TemplateData templ_ , BillboardRenderable.BillboardData data_, BillboardRenderable.TailTemplateData tailTemplate_,
                Vector3[] tailPool_, Vector3[] tailDirPool_, int head_, int tail_, 
                ref Vector3 up_, ref Vector3 view_, Material2 mtl, float dist, int sortLayer, int renderPassType, Material2.ContextType contextType, Material2.ContextBase context)
            {
                // The template's ID goes into the upper 32 bits and the tail template's ID (0 when
                // there is no tail) into the lower 32, so tasks sharing both templates share a
                // key; e.g. IDs 3 and 5 give 3 * 4294967296 + 5 = 12884901893.
                ulong longKey = (ulong)((Int64)templ_.GetUniqueID() * 4294967296L + (Int64)(tailTemplate_ == null ? 0 : tailTemplate_.GetUniqueID()));
                // Alpha-tested opaque billboards always get sort layer 0. Other blend modes use
                // the caller's layer, with 0 replaced by 8, so layer 0 becomes 8 and layer 3 stays
                // 3.
                Init(mtl, dist, templ_.blend == BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest ? 0 : (sortLayer == 0 ? 8 : sortLayer), renderPassType, RenderTask.RenderType.Billboard, longKey, contextType ,context);
                templateData = templ_;
                tailTemplate = tailTemplate_;
                up = up_;
                view = view_;
                billboardData = data_;
                tailPool = tailPool_;
                tailDirPool = tailDirPool_;
                head = head_;
                tail = tail_;
            }

            /// <summary>
            /// Drops references to the templates, per-instance data and tail pool so a pooled task
            /// no longer refers to them, and clears the base key.
            /// </summary>
            public void Clear()
            {
                billboardData = null;
                tailTemplate = null;
                templateData = null;
                tailPool = null;
                Key.Clear();
            }
        }

        /// <summary>
        /// Number of tasks handed out since the last ClearTaskCache; entries below it in _taskCache
        /// are live, entries at or above it are spare objects kept for reuse.
        /// </summary>
        private int _taskOffset = 0;
        private string _root = "";
        /// <summary>
        /// Templates keyed by renderable type name; filled only by a successful parse and emptied
        /// by OnUninitialize.
        /// </summary>
        private Dictionary<string, BillboardRenderable.TemplateData> _map = new Dictionary<string, BillboardRenderable.TemplateData>();
        /// <summary>
        /// Starts with 16 slots and doubles in NewTask when full; slots are created lazily and
        /// never freed.
        /// </summary>
        private Task[] _taskCache = new Task[16];

        private BillboardRenderableCreator()
        {
            RenderPipeline.RegisterBatchRenderer(RenderTask.RenderType.Billboard, this);
            _root = "";
        }

        public BillboardRenderable Create(BillboardRenderable.TemplateData data)
        {
            return new BillboardRenderable(data);
        }

        public string GetCreatorName()
        {
            return "Billboard";
        }

        /// <summary>
        /// Each table holds the effect for plain facing at index 0, the rotated accurate-facing
        /// variant at 1 and the tail variant at 2. Render picks the index from accurateFacing and
        /// from whether a tail template is present.
        /// </summary>
        private StdEffect[] _eftZfill = new StdEffect[3];
        private StdEffect[] _eftTranslucent = new StdEffect[3];
        private StdEffect[] _eftTranslucentAdd = new StdEffect[3];
        private StdEffect[] _eftEmissive = new StdEffect[3];
        /// <summary>
        /// The soft-edge tables have no tail entry, so Render falls back to the hard-edge tables
        /// for tails even when softEdge is set.
        /// </summary>
        private StdEffect[] _eftTranslucentSoft = new StdEffect[2];
        private StdEffect[] _eftTranslucentAddSoft = new StdEffect[2];
        private StdEffect[] _eftEmissiveSoft = new StdEffect[2];

        /// <summary>
        /// Resolves every effect by name once and stores the root. If a lookup yields null, Render
        /// skips any draw that would use that slot.
        /// </summary>
        public void OnInitialize( DeviceManager devMgr, String root)
        {
            _root = root;
            _eftZfill[0] = devMgr.EffectManager.GetEffectByName("BillboardAlphaTestZFill");
            _eftZfill[1] = devMgr.EffectManager.GetEffectByName("BillboardAlphaTestZFillRot");
            _eftZfill[2] = devMgr.EffectManager.GetEffectByName("BillboardTailAlphaTestZFill");

            _eftTranslucent[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucent");
            _eftTranslucent[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentRot");
            _eftTranslucent[2] = devMgr.EffectManager.GetEffectByName("BillboardTailTranslucent");

            _eftTranslucentAdd[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAdd");
            _eftTranslucentAdd[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddRot");
            _eftTranslucentAdd[2] = devMgr.EffectManager.GetEffectByName("BillboardTailTranslucentAdd");

            _eftEmissive[0] = devMgr.EffectManager.GetEffectByName("BillboardEmissive");
            _eftEmissive[1] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveRot");
            _eftEmissive[2] = devMgr.EffectManager.GetEffectByName("BillboardTailEmissive");

            _eftTranslucentSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentSoft");
            _eftTranslucentSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentRotSoft");

            _eftTranslucentAddSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddSoft");
            _eftTranslucentAddSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardTranslucentAddRotSoft");

            _eftEmissiveSoft[0] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveSoft");
            _eftEmissiveSoft[1] = devMgr.EffectManager.GetEffectByName("BillboardEmissiveRotSoft");
        }

        /// <summary>
        /// Empties the template cache so the next Create reparses each file; the effect tables are
        /// left as they are.
        /// </summary>
        public void OnUninitialize()
        {
            _map.Clear();
            _root = "";
        }

        /// <summary>
        /// Shorthand for the file-loading overload below with newformat set to true.
        /// </summary>
        public IRenderable Create(String renderableType, ResourceManager resMgr)
        {
            return Create(renderableType, resMgr, true);
        }

        /// <summary>
        /// On a cache hit the supplied document is ignored and the cached template is reused.
        /// Otherwise the document is parsed and, if parsing succeeds, cached under renderableType.
        /// Each call returns a new BillboardRenderable, but all renderables of one type share one
        /// TemplateData.
        /// </summary>
        public IRenderable Create(XmlDocument doc, String renderableType, ResourceManager resMgr, bool newformat)
        {
            BillboardRenderable.TemplateData templ = null;

            if (_map.ContainsKey(renderableType))
            {
                templ = _map[renderableType];
            }
            else
            {
                templ = CreateImpl(doc, resMgr, renderableType);
            }

            if (templ != null)
            {
                return new BillboardRenderable(templ);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Looks for "&lt;type&gt;.rdb" in the common package. Returns null when that file
        /// does not exist or cannot be parsed.
        /// </summary>
        public IRenderable Create(String renderableType, ResourceManager resMgr, bool newformat)
        {
            BillboardRenderable.TemplateData templ = null;

            if(_map.ContainsKey(renderableType))
            {
                templ = _map[renderableType];
            }
            else
            {
                // A type name such as "smoke" becomes the file "smoke.rdb".
                String path = renderableType + ".rdb";

                // A missing file returns before any parse and caches nothing, so the next call
                // checks the file system again.
                if( !FileSystem.Instance.FileExist(PackingOptions.PACKINGOPTION_COMMON, path) )
                {
                    return null;
                }

                templ = CreateImpl(renderableType, path, resMgr);
            }

            return templ != null ? new BillboardRenderable(templ) : null;
        }

        /// <summary>
        /// Any exception while reading attributes or resolving resources is swallowed and yields
        /// null. _map.Add is the last step, so a failed parse never leaves a partial template in
        /// the cache.
        /// </summary>
        private BillboardRenderable.TemplateData CreateImpl(XmlDocument doc, ResourceManager resMgr, String renderableType)
        {
            try
            {
                BillboardRenderable.TemplateData templ = null;

                templ = new BillboardRenderable.TemplateData();

                // Every setting is an attribute of the top-level "root" element.
                XmlNode root = doc.SelectSingleNode("root");

                templ.texture = resMgr.GetTextureByName(Utility.GetStringAttribute(root, "texture"), false);

                String mtlName = Utility.GetStringAttribute(root, "material");

                templ.material = resMgr.GetMaterialByName(mtlName, true);

                templ.defaultWidth = Utility.GetFloatAttribute(root, "width", 10);
                templ.defaultHeight = Utility.GetFloatAttribute(root, "height", 10);

                // Half the diagonal of the default size, a bounding radius that holds for any
                // rotation: width 10 and height 10 give sqrt(200) * 0.5 ≈ 7.07.
                templ.defaultRadius = (float)Math.Sqrt(templ.defaultWidth * templ.defaultWidth + templ.defaultHeight * templ.defaultHeight) * 0.5f;

                templ.centerOffsetX = Utility.GetFloatAttribute(root, "centerOffsetX", 0.5f);
                // Y is given from the bottom of the picture, as in .sfx files, so it is flipped.
                templ.centerOffsetY = 1 - Utility.GetFloatAttribute(root, "centerOffsetY", 0.5f);
                // The axis is normalized in place, so a vector of any length in the file becomes a
                // unit up axis.
                templ.upAxis = Utility.GetVector3Attribute(root, "axis");
                templ.upAxis.Normalize();

                templ.accurateFacing = Utility.GetBoolAttribute(root, "accurateFacing", false);

                // Blend strings are compared exactly and case-sensitively; any value other than
                // the four listed selects OpaqueEmissiveAlphaTest.
                String blend = Utility.GetStringAttribute(root, "blend");

                if (blend == "translucent")
                {
                    templ.blend = BillboardRenderable.TemplateData.BlendMode.Translucent;
                    // All four blended modes get the same flags value; only the alpha-tested
                    // fallback gets a different one.
                    templ.flags = 34ul;
                }
                else if (blend == "add")
                {
                    templ.blend = BillboardRenderable.TemplateData.BlendMode.Add;
                    templ.flags = 34ul;
                }
                else if (blend == "modulate")
                {
                    templ.blend = BillboardRenderable.TemplateData.BlendMode.Modulate;
                    templ.flags = 34ul;
                }
                else if (blend == "subtract")
                {
                    templ.blend = BillboardRenderable.TemplateData.BlendMode.Subtract;
                    templ.flags = 34ul;
                }
                else 
                {
                    templ.blend = BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest;
                    templ.flags = 36ul;
                }

                // Soft edges are read only for blended modes; alpha-tested billboards always have
                // softEdge false.
                if (templ.blend != BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest)
                {
                    templ.softEdge = Utility.GetBoolAttribute(root, "soft_edge", false);
                }
                else
                {
                    templ.softEdge = false;
                }

                // Without soft edges, scale 0 and contrast 1 are stored; Render uploads these two
                // values only when softEdge is set.
                if (templ.softEdge)
                {
                    templ.softScale = Utility.GetFloatAttribute(root, "soft_scale", 0.5f);
                    templ.softContrast = Utility.GetFloatAttribute(root, "soft_contrast", 2);
                }
                else
                {
                    templ.softScale = 0;
                    templ.softContrast = 1;
                }

                // col and row default to 1, a single cell. Render divides by them, so 4 columns
                // and 2 rows give UV steps of 0.25 and 0.5. frames is only stored here.
                templ.col = Utility.GetIntAttribute(root, "col", 1);
                templ.row = Utility.GetIntAttribute(root, "row", 1);
                templ.frames = Utility.GetIntAttribute(root, "frames", 1);

                _map.Add(renderableType, templ);

                return templ;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the file from the common package into an XmlDocument and passes it to the parsing
        /// overload. The stream is disposed before parsing begins, and I/O or XML errors are
        /// swallowed and yield null.
        /// </summary>
        private BillboardRenderable.TemplateData CreateImpl(String renderableType, String path, ResourceManager resMgr)
        {
            try
            {
                XmlDocument doc = new XmlDocument();

                using (System.IO.Stream stream = FileSystem.Instance.LoadStream(PackingOptions.PACKINGOPTION_COMMON, path))
                {
                    doc.Load(stream);
                }

                return CreateImpl(doc, resMgr, renderableType);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the pass, material, context and templates of tasks[0] for all count tasks. It
        /// chooses one effect and sets shared shader constants and blend state once. It then either
        /// draws each tail task separately or packs plain billboards into batches.
        /// </summary>
        public void Render(DeviceManager devMgr, RenderTask[] tasks, int count)
        {
            Task task = tasks[0] as Task;

            int renderPassType = task.Key.renderPassType;
            Material2 mtl = task.Key.mtl;
            Material2.ContextType contextType = task.Key.contextType;
            Material2.ContextBase context = task.Key.context;

            BillboardRenderable.TemplateData templ = task.templateData;
            BillboardRenderable.TailTemplateData tailTemplate = task.tailTemplate;
            EffectCache.EffectWrapper wrapper = null;
            StdEffect effect = null;
            // Index into the effect tables: 2 when a tail template is present, otherwise 1 for
            // accurate facing and 0 for plain facing.
            int index = tailTemplate == null ? (templ.accurateFacing ? 1 : 0) : 2;

            // With a material, the effect comes from the material's effect cache, keyed by the
            // feature flags collected below.
            if (mtl != null)
            {
                ulong flags = 0;

                // Screen refraction is used only when it is enabled globally, the material asks
                // for it and the pass type is 7.
                bool hasScreenRefraction = devMgr.EffectManager.Global.screenRefractionEnable && mtl.IsScreenRefraction && renderPassType == 7;

                //add fog option
                if(devMgr.EffectManager.Global.fogEnable)
                {
                    flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Fog];
                }

                // Only the translucent context produces an effect. Opaque and extend contexts
                // leave effect null, so the check after this block skips the draw.
                switch (contextType)
                {
                    case Material2.ContextType.CT_OpaqueContext:
                        {
                        }
                        break;
                    case Material2.ContextType.CT_ExtendContext:
                        {
                        }
                        break;
                    case Material2.ContextType.CT_TranslucentContext:
                        // tlCtx is used without a null check, so a translucent context type has to
                        // come with a TranslucentLitContext.
                        Material2.TranslucentLitContext tlCtx = context as Material2.TranslucentLitContext;

                        if (tlCtx.ambientColors != null && mtl.IsSupportAmbient)
                        {
                            flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                        }

                        // Lighting flags apply only to lit materials with at least one light. The
                        // shadow map flag is added only when both the context and the material
                        // allow receiving shadows.
                        if (tlCtx.stdLightCount > 0 && mtl.IsLitable)
                        {
                            if (tlCtx.receiveShadow && mtl.IsReceiveShadowEnabled)
                            {
                                flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];
                            }

                            flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                        }

                        if (hasScreenRefraction)
                        {
                            flags |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ScreenRefraction];
                        }

                        // If no flag is set and the material is coloured transmissive with no
                        // emission or refraction, no wrapper is requested and the method returns
                        // without drawing.
                        if (flags != 0 || mtl.IsContainEmissive || !mtl.IsColoredTransmissive || hasScreenRefraction)
                        {
                            wrapper = mtl.GetEffectWrapper(renderPassType, devMgr.EffectCacheManager, flags, devMgr.EffectManager.Global.timeTick);
                        }

                        if (wrapper == null)
                        {
                            return;
                        }

                        // Same condition as the AmbientCube flag above, so the ambient cube is
                        // only uploaded when the effect was built with ambient support.
                        if (tlCtx.ambientColors != null && mtl.IsSupportAmbient)
                        {
                            Math3D.ConvertAmbientCube(RenderPipeline.acs, tlCtx.ambientColors);
                            wrapper.AmbientCube.SetValue(RenderPipeline.acs);
                        }

                        //Set light shader constants
                        if (tlCtx.stdLightCount > 0 && mtl.IsLitable)
                        {
                            // Light data goes into RenderPipeline's shared scratch arrays. Vectors
                            // and colours use the row for the current light count, e.g. two lights
                            // fill lightVectors[1][0] and lightVectors[1][1].
                            wrapper.LightNum.SetValue(tlCtx.stdLightCount);

                            for (int i = 0; i < tlCtx.stdLightCount; i++)
                            {
                                tlCtx.lights[i].GetLightVector(ref RenderPipeline.lightVectors[tlCtx.stdLightCount - 1][i]);
                                tlCtx.lights[i].GetLightColor(ref RenderPipeline.lightColors[tlCtx.stdLightCount - 1][i]);
                                tlCtx.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                            }

                            // Four range slots are always sent; slots past stdLightCount hold
                            // whatever earlier calls left in the shared lightRanges array.
                            wrapper.LightRangeNear.SetValue(new Vector4(RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));
                            wrapper.LightRangeFar.SetValue(new Vector4(RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                            wrapper.LightVectors.SetValue(RenderPipeline.lightVectors[tlCtx.stdLightCount - 1]);
                            wrapper.LightColors.SetValue(RenderPipeline.lightColors[tlCtx.stdLightCount - 1]);
                        }

                        effect = wrapper.effect;
                        break;
                }
            }
            else
            {
                // Without a material, pass type 1 uses the alpha-test z-fill effects and passes 7
                // and 9 use the blend-mode tables. Any other pass leaves effect null and draws
                // nothing.
                if (renderPassType == 1)
                {
                    effect = _eftZfill[index];
                    // Only debug builds check that z-fill passes receive alpha-tested templates.
                    Debug.Assert(templ.blend == BillboardRenderable.TemplateData.BlendMode.OpaqueEmissiveAlphaTest);
                }
                else if (renderPassType == 7 || renderPassType == 9)
                {
                    // Tail index 2 is past the end of the soft tables, so tails take the hard-edge
                    // branch.
                    if (templ.softEdge && index < _eftTranslucentSoft.Length)
                    {
                        // Modulate and Subtract share the translucent effect and differ only in
                        // the blend state set later. OpaqueEmissiveAlphaTest matches no case here,
                        // so effect stays null.
                        switch (templ.blend)
                        {
                            case BillboardRenderable.TemplateData.BlendMode.Translucent:
                            case BillboardRenderable.TemplateData.BlendMode.Modulate:
                            case BillboardRenderable.TemplateData.BlendMode.Subtract:
                                effect = _eftTranslucentSoft[index];
                                break;
                            case BillboardRenderable.TemplateData.BlendMode.TranslucentAdd:
                                effect = _eftTranslucentAddSoft[index];
                                break;
                            case BillboardRenderable.TemplateData.BlendMode.Add:
                                effect = _eftEmissiveSoft[index];
                                break;
                        }
                        
                        // Soft-edge scale and contrast travel in x and y of the global lightCol3EP
                        // parameter.
                        devMgr.EffectManager.Global.lightCol3EP.SetValue( new Microsoft.Xna.Framework.Vector4(templ.softScale, templ.softContrast, 0, 0) );
                    }
                    else
                    {
                        switch (templ.blend)
                        {
                            case BillboardRenderable.TemplateData.BlendMode.Translucent:
                            case BillboardRenderable.TemplateData.BlendMode.Modulate:
                            case BillboardRenderable.TemplateData.BlendMode.Subtract:
                                effect = _eftTranslucent[index];
                                break;
                            case BillboardRenderable.TemplateData.BlendMode.TranslucentAdd:
                                effect = _eftTranslucentAdd[index];
                                break;
                            case BillboardRenderable.TemplateData.BlendMode.Add:
                                effect = _eftEmissive[index];
                                break;
                        }
                    }
                }
            }

            // Null here when the context, pass or blend mode has no effect, or when OnInitialize
            // has not filled the tables.
            if (effect == null)
            {
                return;
            }

            devMgr.SetEffect(effect);

            if (tailTemplate == null)
            {
                // Packs the grid step and the billboard centre into one global vector: col 4, row
                // 2 and offsets 0.5, 0.5 give (0.25, 0.5, 0.5, 0.5). Tail tasks set this parameter
                // per task further down instead.
                devMgr.EffectManager.Global.lightCol2EP.SetValue( new Microsoft.Xna.Framework.Vector4(1.0f / templ.col, 1.0f / templ.row, templ.centerOffsetX, templ.centerOffsetY) );
            }
                                    
            if (mtl == null)
            {
                // Without a material, the template's own texture is bound to the parameter with
                // the EmitMap semantic; effects without one are left unbound.
                EffectParameter eftParam = effect.GetParameterBySemantic("EmitMap");

                if (eftParam != null)
                {
                    eftParam.SetValue((Texture)templ.texture);
                }
            }

            // The blend state is applied once for the whole run. TranslucentAdd shares the
            // translucent state, and alpha-tested templates apply none here.
            switch (templ.blend)
            {
                case BillboardRenderable.TemplateData.BlendMode.Translucent:
                case BillboardRenderable.TemplateData.BlendMode.TranslucentAdd:
                    devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsTranslucent);
                    break;
                case BillboardRenderable.TemplateData.BlendMode.Add:
                    devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                    break;
                case BillboardRenderable.TemplateData.BlendMode.Modulate:
                    devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsModulate);
                    break;
                case BillboardRenderable.TemplateData.BlendMode.Subtract:
                    devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsSubtract);
                    break;
            }

            Vector3 view = task.view;

            // The top four bits of the 64-bit key, passed to the stencil lookup for pass type 9.
            int passInfo = (int)(task.Key.longKey / (1ul << 60));

            if (tailTemplate != null)
            {
                // Non-view-aligned tails are drawn with culling off, and clockwise culling is set
                // again after the loop.
                if (tailTemplate.viewAlign == false)
                {
                    devMgr.GraphicsDevice.RenderState.CullMode = CullMode.None;
                }
                
                for (int i = 0; i < count; ++i)
                {
                    Task subTask = tasks[i] as Task;

                    // Pass 9 sets the stencil reference from each tail task's own distance.
                    if (renderPassType == 9)
                    {
                        devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(subTask.Key.dist, false, passInfo);
                    }

                    // head and tail index a ring of tailLength + 1 points. When head is ahead,
                    // both ends count: head 5 and tail 2 give 4. When head has wrapped below tail,
                    // tailLength 10, head 2 and tail 8 give 10 + 1 - 6 = 5. Equal indices mean no
                    // points, and the task is skipped.
                    int vertCount = subTask.head - subTask.tail;

                    if (vertCount != 0)
                    {
                        if (vertCount < 0)
                        {
                            vertCount = tailTemplate.tailLength + 1 + vertCount;
                        }
                        else
                        {
                            vertCount += 1;
                        }

                        // UV step for the tail is uvTile divided by the template grid, e.g. uvTile
                        // (1, 1) with col 4 and row 2 gives (0.25, 0.5).
                        devMgr.EffectManager.Global.lightCol2EP.SetValue(new Microsoft.Xna.Framework.Vector4(tailTemplate.uvTile.X / templ.col, tailTemplate.uvTile.Y / templ.row, 0, 0));

                        // sizeOffset is split into its xy and zw halves; the boolean argument is
                        // true for every blend mode except Translucent.
                        devMgr.BillboardTailUploader.Upload(ref view, 
                            new Vector2(subTask.billboardData.sizeOffset.X, subTask.billboardData.sizeOffset.Y), 
                            new Vector2(subTask.billboardData.sizeOffset.Z, subTask.billboardData.sizeOffset.W), 
                            subTask.tailPool, subTask.tailDirPool, tailTemplate.viewAlign,
                            subTask.head, vertCount, tailTemplate.sliceNum, ref subTask.billboardData.color, 
                            templ.blend != BillboardRenderable.TemplateData.BlendMode.Translucent, tailTemplate.attenuation);
                        devMgr.BillboardTailUploader.Draw();
                    }
                }

                devMgr.ResetGraphicStreamState();

                if (tailTemplate.viewAlign == false)
                {
                    devMgr.GraphicsDevice.RenderState.CullMode = CullMode.CullClockwiseFace;
                }
            }
            else
            {
                // Plain billboards are packed in chunks of at most MaxBatchCount; with 70 tasks
                // and a maximum of 32, the loop draws 32, 32 and then 6.
                int maxBatchCount = devMgr.BillboardUploader.MaxBatchCount;

                Debug.Assert(maxBatchCount > 0);

                int ofs = 0;
                int remainBatches = count;
                
                while (remainBatches > 0)
                {
                    int num = System.Math.Min(remainBatches, maxBatchCount);

                    float maxDist = 0;

                    // Pass 9 uses one stencil reference per chunk, taken from the mean of the
                    // chunk's distances despite the variable name.
                    if (renderPassType == 9)
                    {
                        for (int i = 0; i < num; ++i)
                        {
                            maxDist += tasks[ofs + i].Key.dist;
                        }

                        maxDist /= (float)num;

                        devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(maxDist, false, passInfo);
                    }

                    // The loop writes four vertices per task, so the uploader's Vertices array has
                    // to hold at least 4 * MaxBatchCount entries.
                    BillboardVert[] aVertices = devMgr.BillboardUploader.Vertices;

                    int batchOffset = 0;

                    for (int batch = 0; batch < num; ++batch)
                    {
                        Task subTask = tasks[ofs + batch] as Task;
                        // Only x and y of the two screen axes are kept, packed as (xAxis.X,
                        // xAxis.Y, yAxis.X, yAxis.Y).
                        Vector4 screenRot = new Vector4(subTask.billboardData.xAxis.X, subTask.billboardData.xAxis.Y, subTask.billboardData.yAxis.X, subTask.billboardData.yAxis.Y);

                        // The four vertices of a quad are identical except for the corner in
                        // BaseTCOffset.xy, in the order (0,0), (0,1), (1,1), (1,0); zw carries
                        // sizeOffset.zw for every corner.
                        aVertices[batchOffset].Position = subTask.billboardData.pos;
                        aVertices[batchOffset].Color = subTask.billboardData.color;
                        aVertices[batchOffset].BaseTCOffset = new Vector4(Vector2.Zero, subTask.billboardData.sizeOffset.Z, subTask.billboardData.sizeOffset.W);
                        aVertices[batchOffset].ScreenRot = screenRot;
                        aVertices[batchOffset].Up = subTask.billboardData.up;
                        aVertices[batchOffset].Right = subTask.billboardData.right;
                        batchOffset++;

                        aVertices[batchOffset].Position = subTask.billboardData.pos;
                        aVertices[batchOffset].Color = subTask.billboardData.color;
                        aVertices[batchOffset].BaseTCOffset = new Vector4(Vector2.UnitY, subTask.billboardData.sizeOffset.Z, subTask.billboardData.sizeOffset.W);
                        aVertices[batchOffset].ScreenRot = screenRot;
                        aVertices[batchOffset].Up = subTask.billboardData.up;
                        aVertices[batchOffset].Right = subTask.billboardData.right;
                        batchOffset++;

                        aVertices[batchOffset].Position = subTask.billboardData.pos;
                        aVertices[batchOffset].Color = subTask.billboardData.color;
                        aVertices[batchOffset].BaseTCOffset = new Vector4(Vector2.One, subTask.billboardData.sizeOffset.Z, subTask.billboardData.sizeOffset.W);
                        aVertices[batchOffset].ScreenRot = screenRot;
                        aVertices[batchOffset].Up = subTask.billboardData.up;
                        aVertices[batchOffset].Right = subTask.billboardData.right;
                        batchOffset++;

                        aVertices[batchOffset].Position = subTask.billboardData.pos;
                        aVertices[batchOffset].Color = subTask.billboardData.color;
                        aVertices[batchOffset].BaseTCOffset = new Vector4(Vector2.UnitX, subTask.billboardData.sizeOffset.Z, subTask.billboardData.sizeOffset.W);
                        aVertices[batchOffset].ScreenRot = screenRot;
                        aVertices[batchOffset].Up = subTask.billboardData.up;
                        aVertices[batchOffset].Right = subTask.billboardData.right;
                        batchOffset++;
                    }

                    // Draw receives the number of billboards in the chunk, not the number of
                    // vertices written.
                    devMgr.BillboardUploader.Draw(num);

                    remainBatches -= num;
                    ofs += num;
                }

                devMgr.ResetGraphicStreamState();
            }
        }

        /// <summary>
        /// Returns a pooled Task filled by Init. The object stays valid until ClearTaskCache, after
        /// which the next NewTask may hand out the same object with new contents, so callers must
        /// not keep tasks across a clear.
        /// </summary>
        public RenderTask NewTask(BillboardRenderable.TemplateData templ_,
            BillboardRenderable.BillboardData data_,
            BillboardRenderable.TailTemplateData tailTemplate_,
            Vector3[] tailPool_,  Vector3[] tailDirPool_, int head_, int tail_,
            ref Vector3 up_, ref Vector3 view_,  
            Material2 mtl,  float dist, int sortLayer, int renderPassType, Material2.ContextType contextType, Material2.ContextBase context)
        {
            // A full cache doubles from 16 to 32 to 64, and so on. Existing Task objects are
            // copied across, so tasks returned earlier stay in the array.
            if (_taskOffset >= _taskCache.Length)
            {
                Task[] tmp = new Task[_taskCache.Length * 2];

                _taskCache.CopyTo(tmp, 0);

                _taskCache = tmp;
            }

            // Slots are filled on first use, and their objects are kept after ClearTaskCache for
            // reuse.
            if (_taskCache[_taskOffset] == null)
            {
                _taskCache[_taskOffset] = new Task();
            }

            _taskCache[_taskOffset].Init(templ_, data_, tailTemplate_, tailPool_, tailDirPool_, head_, tail_, ref up_, ref view_,
                 mtl, dist, sortLayer, renderPassType, contextType, context);

            _taskOffset++;

            return _taskCache[_taskOffset - 1];
        }

        /// <summary>
        /// Clears only the tasks handed out since the last call, then rewinds the offset; the array
        /// and its Task objects remain.
        /// </summary>
        public void ClearTaskCache()
        {
            for(int i = 0; i < _taskOffset; ++i)
            {
                _taskCache[i].Clear();
            }

            _taskOffset = 0;
        }
    }
}
