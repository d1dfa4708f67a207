/*
 * Loads static mesh templates from XML ".rdb" descriptions, caches one template per renderable
 * type, and returns a new StaticMeshRenderable that shares the cached template on each request.
 * The same singleton is also the batch renderer for StaticMesh render tasks. NewTask hands out
 * pooled Task objects, the pipeline passes groups of them to Render, and ClearTaskCache makes the
 * pool reusable for the next batch. Render draws a group in one of two ways: one draw per task
 * through the device's default binding, or instanced chunks through a per-mesh binding cached in
 * _shaderInstanceCache. Several scratch arrays on RenderPipeline are shared across calls as upload
 * buffers. OnInitialize should run before Create so that the root-prefixed file fallback has a
 * root to use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.IO;
using System.Diagnostics;

using Microsoft.Xna.Framework;

using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

using Engine.Base;
using Engine.Device;

namespace Engine.Scene
{
    /// <summary>
    /// One instance serves both roles. It builds renderables from template data and draws every
    /// task whose render type is StaticMesh.
    /// </summary>
    public class StaticMeshRenderableCreator : IRenderableCreator, IBatchRenderer
    {
        /// <summary>
        /// Per-mesh record for the instanced path, keyed by the mesh's unique id. It is built the
        /// first time a mesh is drawn instanced. OnUninitialize clears only the template map and
        /// leaves this cache untouched.
        /// </summary>
        private class ShaderInstanceCacheUnit : UniqueObject
        {
            /// <summary>
            /// Binding reused for every chunk of this mesh. Its vertsNum and primitiveNum are
            /// overwritten before each instanced draw.
            /// </summary>
            public DeviceManager.MeshBindingData mbd;
            /// <summary>
            /// Largest number of instances drawn in one call for this mesh. It is computed once,
            /// when the unit is created.
            /// </summary>
            public int maxCount;
            /// <summary>
            /// Primitive count of a single copy of the mesh, multiplied by the chunk size before
            /// each draw.
            /// </summary>
            public int meshPrimtiveNum;
        }

        /// <summary>
        /// One draw request: world transform, mesh and a per-instance vector. Instances are pooled
        /// in _taskCache and recycled, not freed.
        /// </summary>
        public class Task : RenderTask
        {
            public Matrix transform;
            public Engine.Base.IMesh mesh;
            public Vector4 userInstanceData;

            /// <summary>
            /// Stores the per-draw data first, then fills the base key. The base key gets
            /// RenderType.StaticMesh and the mesh's unique id widened to ulong, so tasks for the
            /// same mesh carry the same id in their key.
            /// </summary>
            public void Init(Base.Material2 mtl, float dist, int sortLayer,int renderPassType,ref Matrix trans, Base.IMesh m, ref Vector4 instanceData,
                Base.Material2.ContextType contextType,Base.Material2.ContextBase context)
            {
                this.transform = trans;
                this.mesh = m;
                this.userInstanceData = instanceData;

                Init(mtl, dist, sortLayer, renderPassType, RenderType.StaticMesh, (ulong)(m.GetUniqueID()), contextType, context);
            }

            /// <summary>
            /// Drops the mesh reference and clears the key so a pooled task does not keep the mesh
            /// alive. Transform and instance data are left as they are, and the next Init
            /// overwrites them.
            /// </summary>
            public void Clear()
            {
                this.mesh = null;
                Key.Clear();
            }
        }

        /// <summary>
        /// Template cache keyed by renderable type. Only the XmlDocument form of CreateImpl adds to
        /// it, and only after a full successful parse. OnUninitialize empties it.
        /// </summary>
        private Dictionary<string, StaticMeshRenderable.TemplateData> _map = new Dictionary<string, StaticMeshRenderable.TemplateData>();
        /// <summary>
        /// Directory prefix for the second lookup in the file-based Create. It is empty until
        /// OnInitialize sets it and again after OnUninitialize.
        /// </summary>
        private string _root;

        /// <summary>
        /// Vertex threshold with two uses. A mesh with more vertices always takes the per-task path
        /// in Render. It also bounds the instance chunk size: a 1000-vertex mesh gets 9000 / 1000 +
        /// 1 = 10 instances per draw, before the INSTANCE_SLOT_LIMIT cap.
        /// </summary>
        private readonly int _batchVertsLimit = 9000;

        /// <summary>
        /// Maps a mesh unique id to its instanced binding unit.
        /// </summary>
        private Base.FastIntMap<ShaderInstanceCacheUnit> _shaderInstanceCache = new Base.FastIntMap<ShaderInstanceCacheUnit>();

        /// <summary>
        /// Task pool. It starts with 16 slots and doubles whenever NewTask runs out of slots.
        /// </summary>
        private Task[] _taskCache = new Task[16];
        /// <summary>
        /// Number of tasks handed out since the last ClearTaskCache. It is also the index of the
        /// next slot NewTask fills.
        /// </summary>
        private int _taskOffset;

        /// <summary>
        /// Single shared instance. Its static initializer runs the private constructor, which
        /// registers it with the pipeline.
        /// </summary>
        public static StaticMeshRenderableCreator Instance { get { return _instance; } }
        /// <summary>
        /// Created when the type is first used, so registration as the StaticMesh batch renderer
        /// happens at that point.
        /// </summary>
        private static StaticMeshRenderableCreator _instance = new StaticMeshRenderableCreator();

        /// <summary>
        /// Registers this object as the renderer for RenderType.StaticMesh tasks, which the
        /// pipeline then passes to Render.
        /// </summary>
        private StaticMeshRenderableCreator()
        {
            RenderPipeline.RegisterBatchRenderer(RenderTask.RenderType.StaticMesh, this);

            _root = "";
        }

        /// <summary>
        /// Records the root folder used by the file-based Create as its fallback prefix.
        /// </summary>
        public void OnInitialize(DeviceManager devMgr, string root)
        {
            this._root = root;
        }

        /// <summary>
        /// Forgets every cached template and the root, so later Create calls reload from files.
        /// </summary>
        public void OnUninitialize()
        {
            _map.Clear();
            _root = "";
        }

        /// <summary>
        /// Delegates to the file-loading overload with newFormat set to false.
        /// </summary>
        public IRenderable Create(String renderableType, ResourceManager resMgr)
        {
            return Create(renderableType, resMgr, false);
        }

        /// <summary>
        /// On a cache hit the passed document is ignored and a new renderable is built on the
        /// cached template. On a miss the document is parsed, and CreateImpl caches the result on
        /// success. The method returns null when parsing fails.
        /// </summary>
        public IRenderable Create(XmlDocument doc, String renderableType, ResourceManager resMgr, bool newformat)
        {
            if (_map.ContainsKey(renderableType))
            {
                StaticMeshRenderable.TemplateData tplData = _map[renderableType];
                return new StaticMeshRenderable(tplData);
            }

            StaticMeshRenderable.TemplateData data = CreateImpl(doc, resMgr, renderableType);
            if (data == null)
                return null;
            else
            {
                StaticMeshRenderable rdb = new StaticMeshRenderable(data);
                return rdb;
            }
        }

        /// <summary>
        /// Looks up "&lt;type&gt;.rdb" as given, then "&lt;root&gt;&lt;type&gt;.rdb". For example,
        /// type "props/box" with root "data/" tries "props/box.rdb" and then "data/props/box.rdb".
        /// It returns null if neither file exists or parsing fails. Every call returns a new
        /// StaticMeshRenderable that shares one template.
        /// </summary>
        public IRenderable Create(String renderableType,ResourceManager  resMgr, bool newFormat)
        {
            StaticMeshRenderable.TemplateData data;

            if (!_map.ContainsKey(renderableType))
            {
                String filename = renderableType + ".rdb";
                if (FileSystem.Instance.FileExist(PackingOptions.POT_PLAIN_FILE, filename) == false)
                {
                    filename = _root + renderableType + ".rdb";
                    if (FileSystem.Instance.FileExist(PackingOptions.POT_PLAIN_FILE, filename) == false)
                        return null;
                }

                data = CreateImpl(renderableType, filename,resMgr);
                if (data == null)
                    return null;
            }
            else
            {
                data = _map[renderableType];
            }

            StaticMeshRenderable rdb = new StaticMeshRenderable(data);
            return rdb;
        }

        /// <summary>
        /// Reads the document's "root" element. The "model" attribute gives LOD 0. Each "lods/lod"
        /// child adds a further LOD with its own model and distance. "node" children give per-LOD
        /// override materials, and "bound/aabb" and "bound/sphere" fill the bounds. Any exception,
        /// including the ArgumentException from _map.Add on a duplicate type, is written to Debug
        /// output and yields null.
        /// </summary>
        private StaticMeshRenderable.TemplateData CreateImpl(System.Xml.XmlDocument xmldoc, ResourceManager resMgr, String renderableType)
        {
            try
            {
                // SelectSingleNode returns null when no "root" element exists. The next attribute
                // read then fails inside the try block and the method returns null.
                XmlNode rootNode = xmldoc.SelectSingleNode("root");

                String subModelName = Utility.GetStringAttribute(rootNode, "model");

                // Only the LOD 0 model is checked for null here. Models for the "lods/lod" entries
                // are stored exactly as the resource manager returns them.
                ModelData modelData = resMgr.GetModelDataByName(subModelName);
                if (modelData == null)
                {
                    Log.Instance.Error("modelData Load Error {0}", subModelName);
                    return null;
                }

                StaticMeshRenderable.TemplateData data = new StaticMeshRenderable.TemplateData();

                XmlNodeList lodList = rootNode.SelectNodes("lods/lod");
                // One slot for the base model plus one per lod node. For example, two lod nodes
                // give three entries: slot 0 at distance 0 and slots 1 and 2 from the file.
                data.lods = new StaticMeshRenderable.TemplateData.LODData[1 + lodList.Count];
                data.lods[0].lodDist = 0.0f;
                data.lods[0].meshData = modelData;

                // Override materials for the base LOD come from "node" children directly under the
                // root element.
                LoadOverrideMaterials(ref data.lods[0], rootNode, renderableType, resMgr);

                // Lod entries are stored in document order. Their distances are not sorted or
                // validated here.
                for (int i = 0; i < lodList.Count; i++)
                {
                    data.lods[i + 1].meshData = resMgr.GetModelDataByName(Utility.GetStringAttribute(lodList[i], "model"));
                    // A missing "dist" attribute gives a distance of 0.
                    data.lods[i + 1].lodDist = Utility.GetFloatAttribute(lodList[i], "dist", 0.0f);

                    LoadOverrideMaterials(ref data.lods[i + 1], lodList[i], renderableType, resMgr);
                }

                XmlNode boundNode = rootNode.SelectSingleNode("bound");
                if (boundNode != null)
                {
                    XmlNode aabbNode = boundNode.SelectSingleNode("aabb");
                    XmlNode sphereNode = boundNode.SelectSingleNode("sphere");

                    #region AABB Processing
                    // The AABB is either computed from the LOD 0 geometry or read as literal min
                    // and max vectors.
                    if (aabbNode != null)
                    {
                        bool auto = Engine.Base.Utility.GetBoolAttribute(aabbNode, "auto_compute", false);
                        if (auto)
                        {
                            // Builds a model-space matrix for each node by chaining local
                            // transforms to the parent. The loop reads matrices[parent] as already
                            // final, so every parent must appear before its children in the helper
                            // array. A negative parent marks a root node, which keeps its local
                            // matrix.
                            TNodeHelper<ModelData.Node>[] nodeHelpers = data.lods[0].meshData.sorter.GetNodeHelpers();
                            Matrix[] matrices = new Matrix[nodeHelpers.Length];

                            for (int i = 0; i < nodeHelpers.Length; i++)
                            {
                                ModelData.Node node = nodeHelpers[i].node.GetData();
                                // Local matrix from the node's position, rotation and scale.
                                // Multiplying it by the parent's matrix on the right applies the
                                // parent after the child, following XNA's row-vector convention.
                                matrices[i] = com.talrerex.HurricaneXOL.Base.Math3D.MatrixFromPRS(node.position, node.rotation, node.scale);

                                int parent = nodeHelpers[i].parent;
                                if (parent >= 0)
                                    matrices[i] = matrices[i] * matrices[parent];
                            }

                            // Seeded inverted, with max at -1e8 and min at 1e8, so the first
                            // transformed point replaces both. If there are no submeshes the box
                            // stays inverted.
                            data.aabb.max = new Vector3(-1e8f, -1e8f, -1e8f);
                            data.aabb.min = new Vector3(1e8f, 1e8f, 1e8f);

                            // Only LOD 0 geometry contributes, so the bounds of other LODs are not
                            // considered.
                            foreach (ModelData.SubMesh subMesh in data.lods[0].meshData.subMeshes.Values)
                            {
                                // A submesh with a negative node index is not attached to a node
                                // and uses its positions untransformed.
                                Matrix matFixup = Matrix.Identity;
                                if (subMesh.nodeIndex >= 0)
                                    matFixup = matrices[subMesh.nodeIndex];

                                IMesh m = subMesh.mesh;
                                // Called once per submesh on the same data.aabb after the seed
                                // above, with positions read through the POSITION channel and
                                // transformed by that submesh's node matrix.
                                AABBHelper.AABBFromPointArray(ref data.aabb, new VertexStreamReader(m.GetChannelDataBySemantic(VertexDataSemantic.POSITION)), m.VertsNum, true, ref matFixup);
                            }
                        }
                        else
                        {
                            // Literal bounds, read as given. Nothing checks that min is below max.
                            data.aabb.max = Engine.Base.Utility.GetVector3Attribute(aabbNode, "max");
                            data.aabb.min = Engine.Base.Utility.GetVector3Attribute(aabbNode, "min");
                        }
                    }
                    #endregion

                    #region Sphere Processing
                    // An auto-computed sphere is derived from data.aabb, so it depends on the AABB
                    // section above having filled it first.
                    if (sphereNode != null)
                    {
                        bool auto = Engine.Base.Utility.GetBoolAttribute(sphereNode, "auto_compute", false);
                        if (auto)
                        {
                            // For example, min (0,0,0) and max (2,2,2) give center (1,1,1) and
                            // radius |(2,2,2)| * 0.5 = sqrt(12) / 2 ≈ 1.732, a sphere that
                            // encloses the box.
                            data.sphere.center = (data.aabb.max + data.aabb.min) * 0.5f;
                            Vector3 offset = data.aabb.max - data.aabb.min;
                            data.sphere.radius = offset.Length() * 0.5f;
                        }
                        else
                        {
                            // A missing radius defaults to 1.0.
                            data.sphere.radius = Engine.Base.Utility.GetFloatAttribute(sphereNode, "radius", 1.0f);
                            data.sphere.center = Engine.Base.Utility.GetVector3Attribute(sphereNode, "center");
                        }
                    }
                    #endregion
                }

                // The template is cached only after all LODs and bounds have been read. A failure
                // earlier in the method leaves _map unchanged.
                _map.Add(renderableType, data);
                return data;
            }
            catch (Exception e)
            {
                Debug.WriteLine(String.Format("static mesh loading error [{0}] stack[{1}]", e.Message, e.StackTrace));
                return null;
            }
        }

        /// <summary>
        /// Loads the file through the engine file system and hands the parsed document to the
        /// XmlDocument form of CreateImpl, which caches the result. Any load or parse exception is
        /// written to Debug output and yields null.
        /// </summary>
        private StaticMeshRenderable.TemplateData CreateImpl(string renderableType, string path, ResourceManager resMgr)
        {
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                // With no resolver set, external DTDs and entities named in the file are not
                // fetched while loading.
                xmldoc.XmlResolver = null;

                // The stream is disposed as soon as the document has been read, before any model
                // or material lookups start.
                using (Stream stream = FileSystem.Instance.LoadStream(PackingOptions.POT_PLAIN_FILE, path))
                {
                    xmldoc.Load(stream);
                }

                return CreateImpl(xmldoc, resMgr, renderableType);
            }
            catch (Exception e)
            {
                Debug.WriteLine(String.Format("static mesh loading error [{0}] stack[{1}]", e.Message, e.StackTrace));
                return null;
            }
        }

        /// <summary>
        /// Replaces the LOD's override dictionary with a fresh one, then maps each "node" child's
        /// "name" to the material named by its "mtl" attribute. Because the indexer is used, a
        /// repeated name keeps the last material listed. Whatever GetMaterialByName returns is
        /// stored, null included.
        /// </summary>
        private void LoadOverrideMaterials(ref StaticMeshRenderable.TemplateData.LODData lodData,XmlNode mtlRoot,string renderableType,ResourceManager resMgr)
        {
            lodData.overridemtls = new Dictionary<string, Material2>();

            XmlNodeList list = mtlRoot.SelectNodes("node");

            for (int i = 0; i < list.Count; i++)
            {
                string nodeName = Utility.GetStringAttribute(list[i],"name");

                lodData.overridemtls[nodeName] = resMgr.GetMaterialByName(Utility.GetStringAttribute(list[i], "mtl"));
            }
        }

        /// <summary>
        /// Reads the material, mesh, pass type and context from tasks[0] only and applies them to
        /// the whole group. The caller must therefore pass at least one task, and all tasks must
        /// share these values. The per-task path draws each task separately. The instanced path
        /// packs the tasks' transforms into chunks and draws each chunk in one call.
        /// </summary>
        public void Render(DeviceManager devMgr, RenderTask[] tasks, int count)
        {
            Task any = tasks[0] as Task;

            Material2 mtl = any.Key.mtl;
            IMesh mesh = any.mesh;
            // Pass types 7, 8 and 9 get the special handling below. Any other value only receives
            // the vertex-color and wind flags.
            int rpt = any.Key.renderPassType;

            Material2.ContextType ct = any.Key.contextType;
            Material2.ContextBase context = any.Key.context;

            Engine.Base.EffectCache.EffectWrapper ew = null;
            ulong baseComboKey;

            // Screen refraction applies only in pass 7 and only when enabled both globally and by
            // the material. It adds Flag.ScreenRefraction to the effect key and switches blend state
            // around the extra light passes.
            bool transmissive = devMgr.EffectManager.Global.screenRefractionEnable && mtl.IsScreenRefraction && rpt == 7;


            // Set only for a translucent context with at least one extended light on a litable
            // material. Extended lights need one extra draw per light for each task, so this
            // forces the per-task path.
            bool flag = false;
            if (ct == Material2.ContextType.CT_TranslucentContext && context != null)
            {
                Material2.TranslucentLitContext litcontext = context as Material2.TranslucentLitContext;
                flag = (litcontext.extendLightCount > 0 && mtl.IsLitable);
            }


            // Uses the per-task path when any of these holds: the material is not instanced, the
            // mesh has more than 9000 vertices, the material is colored-transmissive, the pass is
            // 8 or 9, or the flag above is set. For example, an instanced material on a
            // 12000-vertex mesh still takes this path.
            if (!mtl.IsInstance || mesh.VertsNum > _batchVertsLimit || mtl.IsColoredTransmissive || rpt == 8 || rpt == 9 || flag)
            {
                // The effect key starts at zero. Only fog is added unconditionally, before the
                // context-specific flags.
                baseComboKey = 0;

                if (devMgr.EffectManager.Global.fogEnable)
                {
                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Fog];
                }

                // The mesh is uploaded into the device's default binding and bound once. Every
                // draw in the loops below reuses that binding and changes only the per-task
                // parameters.
                devMgr.StaticMeshUploader.Upload(devMgr.DefaultMBD, mesh);
                devMgr.SetMeshBindingData(devMgr.DefaultMBD);

                // In pass 7 or 9 the context type selects the branch. A context type not listed in
                // the switch draws nothing.
                if (rpt == 7 || rpt == 9)
                {
                    switch (ct)
                    {
                        case Material2.ContextType.CT_ExtendContext:
                            {
                                // An extended-light context contributes its light code directly to
                                // the effect key. No lighting parameters are uploaded for it.
                                baseComboKey |= (context as Material2.ExtendContext).lightCode;

                                // With no matching effect the switch exits and this group is not
                                // drawn.
                                ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager, baseComboKey, devMgr.EffectManager.Global.timeTick);
                                if (ew == null)
                                    break;

                                devMgr.SetEffect(ew.effect);

                                // Each task sets its own world matrix, plus its instance vector
                                // through the one-element scratch array when the material uses
                                // instance data, then issues a draw.
                                for (int taski = 0; taski < count; taski++)
                                {
                                    Task task = tasks[taski] as Task;

                                    devMgr.EffectManager.Global.worldEP.SetValue(task.transform);
                                    if (mtl.IsUseInstanceData)
                                    {
                                        RenderPipeline.instanceData1[0] = task.userInstanceData;
                                        devMgr.EffectManager.Global.instanceDataEP.SetValue(RenderPipeline.instanceData1);
                                    }

                                    devMgr.Draw();
                                }
                            }
                            break;
                        case Material2.ContextType.CT_OpaqueContext:
                            {
                                // Opaque lighting flags. Lightmap and vertex color are mutually
                                // exclusive, and lightmap wins when both apply. Ambient cube,
                                // SSAO, instance data, wind, shadow and simple light are each
                                // added independently when both the context and the material allow
                                // them.
                                Material2.OpaqueStdLitContext stdLitContext = context as Material2.OpaqueStdLitContext;

                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Lightmap];
                                }
                                else if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                                }

                                if(stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                                }

                                if (stdLitContext.receiveSSAO && mtl.IsSSAOEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SSAO];
                                }

                                if (mtl.IsUseInstanceData)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.InstanceData];
                                }

                                if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                                }

                                // Shadows are only keyed in when there is at least one light, and
                                // the SimpleLight flag comes with them.
                                if (stdLitContext.lightCount > 0 && mtl.IsLitable)
                                {
                                    if(stdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled)
                                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];

                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                                }

                                // Nothing is drawn for a litable, non-emissive material whose key
                                // stayed zero. For example, with fog off, no lightmap, no vertex
                                // color and no lights, the group is skipped. With fog on the key
                                // is nonzero, so the draw happens.
                                if (baseComboKey == 0 && mtl.IsContainEmissive == false && mtl.IsLitable == true)
                                    break;

                                ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager, baseComboKey, devMgr.EffectManager.Global.timeTick);
                                if (ew == null)
                                    break;

                                // The key can carry both Lightmap and AmbientCube, but only one
                                // set of parameters is uploaded here, and the lightmap takes
                                // precedence.
                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    ew.Lightmap.SetValue(stdLitContext.lightmap);
                                    ew.LightmapConstant.SetValue(devMgr.EffectManager.Global.lightmapScale);
                                }
                                else if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube(RenderPipeline.acs, stdLitContext.ambientColors);
                                    ew.AmbientCube.SetValue(RenderPipeline.acs);
                                }

                                // Light vectors and colors go into the scratch array chosen by
                                // light count. With lightCount 2, entries [1][0] and [1][1] are
                                // filled. Ranges share one array whose first four entries are
                                // always packed into the near and far vectors. Entries at or
                                // beyond the light count keep their previous contents.
                                if (stdLitContext.lightCount > 0 && mtl.IsLitable)
                                {
                                    ew.LightNum.SetValue(stdLitContext.lightCount);

                                    for (int i = 0; i < stdLitContext.lightCount; i++)
                                    {
                                        stdLitContext.lights[i].GetLightVector(ref RenderPipeline.lightVectors[stdLitContext.lightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightColor(ref RenderPipeline.lightColors[stdLitContext.lightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                                    }

                                    ew.LightRangeNear.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));

                                    ew.LightRangeFar.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                                    ew.LightVectors.SetValue(RenderPipeline.lightVectors[stdLitContext.lightCount - 1]);
                                    ew.LightColors.SetValue(RenderPipeline.lightColors[stdLitContext.lightCount - 1]);
                                }

                                devMgr.SetEffect(ew.effect);

                                for (int taski = 0; taski < count; taski++)
                                {
                                    Task task = tasks[taski] as Task;

                                    devMgr.EffectManager.Global.worldEP.SetValue(task.transform);
                                    if (mtl.IsUseInstanceData)
                                    {
                                        RenderPipeline.instanceData1[0] = task.userInstanceData;
                                        devMgr.EffectManager.Global.instanceDataEP.SetValue(RenderPipeline.instanceData1);
                                    }

                                    devMgr.Draw();
                                }
                            }
                            break;
                        case Material2.ContextType.CT_TranslucentContext:
                            {
                                // Same flag logic as the opaque branch, but driven by
                                // stdLightCount. Extended lights are drawn separately for each
                                // task further down.
                                Material2.TranslucentLitContext stdLitContext = context as Material2.TranslucentLitContext;

                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Lightmap];
                                }
                                else if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                                }

                                if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                                }

                                if (stdLitContext.receiveSSAO && mtl.IsSSAOEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SSAO];
                                }

                                if (mtl.IsUseInstanceData)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.InstanceData];
                                }

                                if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                                }

                                if (stdLitContext.stdLightCount > 0 && mtl.IsLitable)
                                {
                                    if(stdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled)
                                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                                }

                                // A colored-transmissive material first draws with the pass 6
                                // effect, using the same key, before its regular effect.
                                Engine.Base.EffectCache.EffectWrapper ew2 = null;

                                if (mtl.IsColoredTransmissive)
                                {
                                    ew2 = mtl.GetEffectWrapper(6, devMgr.EffectCacheManager, baseComboKey, devMgr.EffectManager.Global.timeTick);
                                }

                                // The regular effect is fetched unless the material is
                                // colored-transmissive with an empty key, no emissive part and no
                                // refraction. In that case only the pass 6 draw happens for each
                                // task.
                                if (baseComboKey != 0 || mtl.IsContainEmissive == true || mtl.IsColoredTransmissive == false || transmissive == true)
                                {
                                    // When screen refraction is active, the refraction flag is
                                    // added only to this lookup. baseComboKey itself stays
                                    // unchanged.
                                    ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager,
                                        transmissive == true ? baseComboKey | EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ScreenRefraction] : baseComboKey,
                                        devMgr.EffectManager.Global.timeTick);
                                    if (ew == null)
                                        break;
                                }

                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    ew.Lightmap.SetValue(stdLitContext.lightmap);
                                    ew.LightmapConstant.SetValue(devMgr.EffectManager.Global.lightmapScale);
                                }
                                else if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube(RenderPipeline.acs, stdLitContext.ambientColors);
                                    ew.AmbientCube.SetValue(RenderPipeline.acs);
                                }

                                // Standard lights are uploaded once for the whole group, using the
                                // same count-indexed scratch arrays as in the opaque branch.
                                if (stdLitContext.stdLightCount > 0 && mtl.IsLitable)
                                {
                                    ew.LightNum.SetValue(stdLitContext.stdLightCount);

                                    for (int i = 0; i < stdLitContext.stdLightCount; i++)
                                    {
                                        stdLitContext.lights[i].GetLightVector(ref RenderPipeline.lightVectors[stdLitContext.stdLightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightColor(ref RenderPipeline.lightColors[stdLitContext.stdLightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                                    }

                                    ew.LightRangeNear.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));

                                    ew.LightRangeFar.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                                    ew.LightVectors.SetValue(RenderPipeline.lightVectors[stdLitContext.stdLightCount - 1]);
                                    ew.LightColors.SetValue(RenderPipeline.lightColors[stdLitContext.stdLightCount - 1]);
                                }

                                // Top four bits of the first task's long key, giving a value from
                                // 0 to 15. For example, a key starting 0x3 gives 3. It is passed
                                // to the stencil lookup for every task in the group.
                                int distOffset = (int)(any.Key.longKey >> 60 & 0xFUL);

                                for (int taski = 0; taski < count; taski++)
                                {
                                    Task task = tasks[taski] as Task;

                                    // The blend mode is set for each task, since the extra-light
                                    // passes below change it, and only when the material is not
                                    // colored-transmissive. The transmissive path sets its own blend
                                    // states for each draw.
                                    if (!mtl.IsColoredTransmissive)
                                    {
                                        if (mtl.IsSubract)
                                            devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsSubtract);
                                        else if (mtl.IsAdd)
                                            devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                                        else
                                            devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsTranslucent);
                                    }

                                    // In pass 9, each task gets its own stencil reference, derived
                                    // from its distance and whether the material is
                                    // water-transmissive.
                                    if (rpt == 9)
                                    {
                                        devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(task.Key.dist, mtl.IsWaterTransmissive, distOffset);
                                    }

                                    devMgr.EffectManager.Global.worldEP.SetValue(task.transform);
                                    if (mtl.IsUseInstanceData)
                                    {
                                        RenderPipeline.instanceData1[0] = task.userInstanceData;
                                        devMgr.EffectManager.Global.instanceDataEP.SetValue(RenderPipeline.instanceData1);
                                    }

                                    // The transmissive pass draws with its own blend state, then
                                    // leaves additive blending for the regular draw that follows.
                                    if (ew2 != null)
                                    {
                                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsTransmissive);
                                        devMgr.SetEffect(ew2.effect);
                                        devMgr.Draw();
                                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                                    }

                                    if (ew != null)
                                    {
                                        devMgr.SetEffect(ew.effect);
                                        devMgr.Draw();
                                    }

                                    // Each extended light gets an additional draw per task, with
                                    // an effect keyed by that light's code alone instead of
                                    // baseComboKey.
                                    if (stdLitContext.extendLightCount > 0 && mtl.IsLitable)
                                    {
                                        if (transmissive == true)
                                        {
                                            devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                                        }

                                        // Extended lights follow the standard ones in the lights
                                        // array. For example, with 2 standard and 3 extended
                                        // lights, this loop reads lights[2] to lights[4].
                                        for (int i = 0; i < stdLitContext.extendLightCount; i++)
                                        {
                                            com.talrerex.HurricaneXOL.Engine.ILight light = stdLitContext.lights[stdLitContext.stdLightCount + i];
                                            Engine.Base.EffectCache.EffectWrapper extendEW = mtl.GetEffectWrapper(
                                                rpt, devMgr.EffectCacheManager, light.GetLightCode(), devMgr.EffectManager.Global.timeTick);
                                            // A light whose code finds no effect is skipped
                                            // without drawing, and the remaining lights are still
                                            // processed.
                                            if (extendEW != null)
                                            {
                                                EngineExtesion.UploadParameters(light, devMgr);

                                                devMgr.SetEffect(extendEW.effect);
                                                devMgr.Draw();
                                            }
                                        }

                                        // After the extra light passes under refraction, the blend
                                        // state is left opaque.
                                        if (transmissive == true)
                                        {
                                            devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsOpaque);
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
                else if (rpt == 8)
                {
                    // Pass 8 uses only the fog bit in its key. One effect is set for the group,
                    // and each task gets its own world matrix and stencil reference from its
                    // distance.
                    ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager, baseComboKey, devMgr.EffectManager.Global.timeTick);
                    if (ew == null)
                        return;

                    devMgr.SetEffect(ew.effect);

                    int distOffset = (int)(any.Key.longKey >> 60 & 0xFUL);

                    for (int taski = 0; taski < count; taski++)
                    {
                        Task task = tasks[taski] as Task;
                        devMgr.EffectManager.Global.worldEP.SetValue(task.transform);
                        devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(task.Key.dist, mtl.IsWaterTransmissive, distOffset);
                        devMgr.Draw();
                    }
                }
                else
                {
                    // All other pass types add only vertex color and wind to the key, then draw
                    // each task with its own world matrix.
                    if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                    {
                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                    }

                    if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                    {
                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                    }

                    ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager, baseComboKey, devMgr.EffectManager.Global.timeTick);
                    if (ew == null)
                        return;

                    devMgr.SetEffect(ew.effect);

                    for (int taski = 0; taski < count; taski++)
                    {
                        Task task = tasks[taski] as Task;

                        devMgr.EffectManager.Global.worldEP.SetValue(task.transform);

                        devMgr.Draw();
                    }
                }
            }
            else
            {
                // Flag.Instance marks the instanced variant. It is always set in this path, so
                // baseComboKey is never zero here.
                baseComboKey = EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Instance];

                if (devMgr.EffectManager.Global.fogEnable)
                {
                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Fog];
                }

                // This always holds here, because colored-transmissive materials are routed to the
                // per-task path by the condition above.
                Debug.Assert(mtl.IsColoredTransmissive == false);

                // Only pass 7 builds lighting flags on the instanced path. Passes 8 and 9 never
                // arrive here, so the else branch covers every other pass type.
                if (rpt == 7)
                {
                    switch (ct)
                    {
                        case Material2.ContextType.CT_ExtendContext:
                            {
                                // As on the per-task path, an extended context adds only its light
                                // code. No parameters are uploaded for it later.
                                baseComboKey |= (context as Material2.ExtendContext).lightCode;
                            }
                            break;
                        case Material2.ContextType.CT_OpaqueContext:
                            {
                                Material2.OpaqueStdLitContext stdLitContext = context as Material2.OpaqueStdLitContext;

                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Lightmap];
                                }
                                else if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                                }

                                if(stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                                }

                                if (stdLitContext.receiveSSAO && mtl.IsSSAOEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SSAO];
                                }

                                if (mtl.IsUseInstanceData)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.InstanceData];
                                }

                                if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                                }

                                if (stdLitContext.lightCount > 0 && mtl.IsLitable)
                                {
                                    if (stdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled)
                                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                                }

                                // This mirrors the skip in the per-task path. Since Flag.Instance
                                // is always set, it is effectively unreachable unless that flag
                                // is zero.
                                if (baseComboKey == 0 && mtl.IsContainEmissive == false && mtl.IsLitable == true)
                                    return;
                            }
                            break;
                        case Material2.ContextType.CT_TranslucentContext:
                            {
                                // Translucent flags on the instanced path. Extended lights never
                                // reach here, because their presence sets the flag that forces the
                                // per-task path.
                                Material2.TranslucentLitContext stdLitContext = context as Material2.TranslucentLitContext;

                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Lightmap];
                                }
                                else if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                                }

                                if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.AmbientCube];
                                }

                                if (stdLitContext.receiveSSAO && mtl.IsSSAOEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SSAO];
                                }

                                if (mtl.IsUseInstanceData)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.InstanceData];
                                }

                                if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                                {
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                                }

                                if (stdLitContext.stdLightCount > 0 && mtl.IsLitable)
                                {
                                    if (stdLitContext.receiveShadow && mtl.IsReceiveShadowEnabled)
                                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.Shadowmap];
                                    baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.SimpleLight];
                                }
                            }
                            break;
                    }
                }
                else
                {
                    if (mtl.IsSupportVertexColor && mesh.IsContainVertexColor)
                    {
                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VertexColor];
                    }

                    if (devMgr.EffectManager.Global.windEnable && mtl.IsWindBendEnabled)
                    {
                        baseComboKey |= EffectCacheManager.Flags[(int)EffectCacheManager.Flag.VT_WINDBEND];
                    }
                }

                // One effect serves the whole group. Its lighting inputs come from the shared
                // context of tasks[0].
                ew = mtl.GetEffectWrapper(rpt, devMgr.EffectCacheManager,
                    transmissive == true ? baseComboKey | EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ScreenRefraction] : baseComboKey,
                    devMgr.EffectManager.Global.timeTick);
                if (ew == null)
                    return;

                // Lighting parameters are uploaded once, after the effect is known and before it
                // is set on the device.
                if (rpt == 7)
                {
                    switch (ct)
                    {
                        case Material2.ContextType.CT_OpaqueContext:
                            {
                                Material2.OpaqueStdLitContext stdLitContext = context as Material2.OpaqueStdLitContext;
                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    ew.Lightmap.SetValue(stdLitContext.lightmap);
                                    ew.LightmapConstant.SetValue(devMgr.EffectManager.Global.lightmapScale);
                                }
                                else if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube(RenderPipeline.acs, stdLitContext.ambientColors);
                                    ew.AmbientCube.SetValue(RenderPipeline.acs);
                                }

                                if (stdLitContext.lightCount > 0 && mtl.IsLitable)
                                {
                                    ew.LightNum.SetValue(stdLitContext.lightCount);

                                    for (int i = 0; i < stdLitContext.lightCount; i++)
                                    {
                                        stdLitContext.lights[i].GetLightVector(ref RenderPipeline.lightVectors[stdLitContext.lightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightColor(ref RenderPipeline.lightColors[stdLitContext.lightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                                    }

                                    ew.LightRangeNear.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));

                                    ew.LightRangeFar.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                                    ew.LightVectors.SetValue(RenderPipeline.lightVectors[stdLitContext.lightCount - 1]);
                                    ew.LightColors.SetValue(RenderPipeline.lightColors[stdLitContext.lightCount - 1]);
                                }
                            }
                            break;
                        case Material2.ContextType.CT_TranslucentContext:
                            {
                                Material2.TranslucentLitContext stdLitContext = context as Material2.TranslucentLitContext;
                                if (mtl.IsSupportLightmap && stdLitContext.lightmap != null)
                                {
                                    ew.Lightmap.SetValue(stdLitContext.lightmap);
                                    ew.LightmapConstant.SetValue(devMgr.EffectManager.Global.lightmapScale);
                                }
                                else if (stdLitContext.ambientColors != null && mtl.IsSupportAmbient)
                                {
                                    com.talrerex.HurricaneXOL.Base.Math3D.ConvertAmbientCube(RenderPipeline.acs, stdLitContext.ambientColors);
                                    ew.AmbientCube.SetValue(RenderPipeline.acs);
                                }

                                if (stdLitContext.stdLightCount > 0 && mtl.IsLitable)
                                {
                                    ew.LightNum.SetValue(stdLitContext.stdLightCount);

                                    for (int i = 0; i < stdLitContext.stdLightCount; i++)
                                    {
                                        stdLitContext.lights[i].GetLightVector(ref RenderPipeline.lightVectors[stdLitContext.stdLightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightColor(ref RenderPipeline.lightColors[stdLitContext.stdLightCount - 1][i]);
                                        stdLitContext.lights[i].GetLightRange(ref RenderPipeline.lightRanges[i].X, ref RenderPipeline.lightRanges[i].Y);
                                    }

                                    ew.LightRangeNear.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].X, RenderPipeline.lightRanges[1].X, RenderPipeline.lightRanges[2].X, RenderPipeline.lightRanges[3].X));

                                    ew.LightRangeFar.SetValue(new Vector4(
                                        RenderPipeline.lightRanges[0].Y, RenderPipeline.lightRanges[1].Y, RenderPipeline.lightRanges[2].Y, RenderPipeline.lightRanges[3].Y));
                                    ew.LightVectors.SetValue(RenderPipeline.lightVectors[stdLitContext.stdLightCount - 1]);
                                    ew.LightColors.SetValue(RenderPipeline.lightColors[stdLitContext.stdLightCount - 1]);
                                }
                            }
                            break;
                    }
                }

                // The effect is set once. Every chunk below is drawn with it, and only the
                // instance arrays and vertex counts change between chunks.
                devMgr.SetEffect(ew.effect);

                // Translucent instanced groups choose subtract, add or translucent blending once
                // for all chunks.
                if (rpt == 7 && ct == Material2.ContextType.CT_TranslucentContext)
                {
                    if (mtl.IsSubract)
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsSubtract);
                    else if (mtl.IsAdd)
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd);
                    else
                        devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsTranslucent);
                }

                int taskCount = count;
                int taskOffset = 0;

                ShaderInstanceCacheUnit unit = null;
                // A unit is created the first time a mesh id is drawn instanced. maxCount is the
                // smaller of the pipeline slot limit and 9000 / VertsNum + 1. For example, a
                // 2000-vertex mesh gets min(limit, 5).
                if (!_shaderInstanceCache.Find(mesh.GetUniqueID(), ref unit))
                {
                    unit = new ShaderInstanceCacheUnit();
                    unit.mbd = new DeviceManager.MeshBindingData();
                    unit.meshPrimtiveNum = mesh.PrimitiveNum;
                    unit.maxCount = Math.Min(RenderPipeline.INSTANCE_SLOT_LIMIT, _batchVertsLimit / mesh.VertsNum + 1);

                    _shaderInstanceCache.Add(mesh.GetUniqueID(), unit);
                }

                // The binding must hold enough data for maxCount copies of the mesh, because later
                // draws use VertsNum × tk vertices from it.
                devMgr.ShaderSimpleMeshBatchUploader.Upload(unit.mbd, (Engine.Base.IMesh)mesh, unit.maxCount, unit.GetUniqueID(), false);

                // Tasks are consumed in order, in chunks of at most maxCount.
                while (taskCount > 0)
                {
                    // The instance-data array is zeroed for each chunk, so slots beyond tk, or
                    // unused when the material has no instance data, hold zeros instead of an
                    // earlier chunk's values.
                    for (int i = 0; i < RenderPipeline.instanceArray3.Length; i++)
                        RenderPipeline.instanceArray3[i] = Vector4.Zero;

                    // For example, 25 tasks with maxCount 10 give chunks of 10, 10 and 5.
                    int tk = Math.Min(taskCount, unit.maxCount);

                    for (int j = 0; j < tk; j++)
                    {
                        Task task = tasks[j + taskOffset] as Task;
                        // Each task's matrix is stored by column. Array 0 gets column 1 (M11, M21,
                        // M31, M41), and arrays 1 and 2 get columns 2 and 3. Column 4 is not sent,
                        // which is enough for any transform whose last column is (0,0,0,1).
                        RenderPipeline.instanceArray0[j].X = task.transform.M11;
                        RenderPipeline.instanceArray0[j].Y = task.transform.M21;
                        RenderPipeline.instanceArray0[j].Z = task.transform.M31;
                        RenderPipeline.instanceArray0[j].W = task.transform.M41;

                        RenderPipeline.instanceArray1[j].X = task.transform.M12;
                        RenderPipeline.instanceArray1[j].Y = task.transform.M22;
                        RenderPipeline.instanceArray1[j].Z = task.transform.M32;
                        RenderPipeline.instanceArray1[j].W = task.transform.M42;

                        RenderPipeline.instanceArray2[j].X = task.transform.M13;
                        RenderPipeline.instanceArray2[j].Y = task.transform.M23;
                        RenderPipeline.instanceArray2[j].Z = task.transform.M33;
                        RenderPipeline.instanceArray2[j].W = task.transform.M43;

                        if (mtl.IsUseInstanceData)
                        {
                            RenderPipeline.instanceArray3[j] = task.userInstanceData;
                        }
                    }

                    // Only the first tk entries of each column array are uploaded.
                    ew.MatrixArrayCol0.SetValue(RenderPipeline.instanceArray0, 0, tk);
                    ew.MatrixArrayCol1.SetValue(RenderPipeline.instanceArray1, 0, tk);
                    ew.MatrixArrayCol2.SetValue(RenderPipeline.instanceArray2, 0, tk);

                    if (mtl.IsUseInstanceData)
                    {
                        // The instance-data parameter is limited to the first tk elements before
                        // the zero-padded array is uploaded.
                        devMgr.EffectManager.Global.instanceDataEP.SetArrayRange(0, tk);
                        devMgr.EffectManager.Global.instanceDataEP.SetValue(RenderPipeline.instanceArray3);
                    }

                    // Draw counts scale with the chunk. For example, a mesh with 1000 vertices and
                    // 500 primitives in a chunk of 5 gives 5000 vertices and 2500 primitives.
                    unit.mbd.vertsNum = mesh.VertsNum * tk;
                    unit.mbd.primitiveNum = unit.meshPrimtiveNum * tk;
                    devMgr.SetMeshBindingData(unit.mbd);

                    devMgr.Draw();

                    taskCount -= tk;
                    taskOffset += tk;
                }
            }
        }

        /// <summary>
        /// Returns the next pooled task, filled with the given values. The pool doubles when full,
        /// so the 17th call after a clear grows it from 16 to 32 slots, copying the existing
        /// references. Returned tasks stay valid until ClearTaskCache. After that the same objects
        /// are handed out again.
        /// </summary>
        public RenderTask NewTask(Base.Material2 mtl, float dist, int sortLayer, int renderPassType, ref Matrix trans, Base.IMesh m, ref Vector4 userInstanceData, 
            Base.Material2.ContextType contextType, Base.Material2.ContextBase context)
        {
            if (_taskOffset >= _taskCache.Length)
            {
                Task[] newCache = new Task[_taskCache.Length * 2];
                _taskCache.CopyTo(newCache, 0);
                _taskCache = newCache;
            }

            // Task objects are created lazily and kept across clears, so the pool allocates only
            // when it grows into new slots.
            if (_taskCache[_taskOffset] == null)
                _taskCache[_taskOffset] = new Task();

            _taskCache[_taskOffset].Init(mtl, dist, sortLayer, renderPassType,ref trans, m, ref userInstanceData, contextType,context);

            _taskOffset++;

            return _taskCache[_taskOffset - 1];
        }
        /// <summary>
        /// Clears every task handed out since the last reset, releasing their mesh references, and
        /// rewinds the counter. The Task objects stay in the pool for reuse. References held
        /// elsewhere point at objects that the next NewTask calls will overwrite.
        /// </summary>
        public void ClearTaskCache()
        {
            for (int i = 0; i < _taskOffset; i++)
                _taskCache[i].Clear();

            _taskOffset = 0;
        }


        /// <summary>
        /// Fixed identifier returned for this creator.
        /// </summary>
        public string GetCreatorName()
        {
            return "StaticMesh";
        }
    }
}
