/*
 * Draws one animated model instance made of skinned submeshes and node-attached static submeshes,
 * and chooses a detail level from its distance to the view. The constructor clones LOD 0's
 * submeshes from the shared template and applies override materials. When static submeshes exist,
 * it also builds a node transform array and an optional looping animation clock. Each Render call
 * picks the LOD, refreshes node transforms and bone states, recomputes bounds after a transform
 * change, and adds one pipeline task per submesh and per enabled additional material that passes
 * the pass flags. Avatar parts add and remove submeshes by slot, and each change to the submesh
 * set or its materials rebuilds a combined material flag mask that the Contains queries read.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Engine.Base;
using static Engine.Base.ModelData;
using Engine.Device;
using Engine.Animation;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    /// <summary>
    /// special mesh that has skin meshes outside and static inside(recursively)
    /// </summary>
    public class SkinMeshRenderable: IRenderable
    {
        #region public member
        /// <summary>
        /// Shared model description. Each instance keeps a reference to it and clones only the
        /// submeshes and the animation instance, so lods, sphere and aabb are read from here on
        /// every use.
        /// </summary>
        public class TemplateData
        {
            /// <summary>
            /// One detail level. animDepth limits how many bones are evaluated through
            /// GetBoneNumByDepth, and lodDist is the distance from which this level applies (see
            /// GetLod).
            /// </summary>
            public struct LODData
            {
                public int animDepth;
                public float lodDist;

                public ModelData meshData;
                /// <summary>
                /// Keyed by alternative index string. Each array is indexed by a submesh's
                /// nodeIndex, not by submesh order.
                /// </summary>
                public Dictionary<string, Material2[]> alternativeMtls;
                /// <summary>
                /// Materials by submesh name that replace the model's own material in the
                /// constructor; only LOD 0's map is applied there.
                /// </summary>
                public Dictionary<string, Material2> overridemtls;
                public BindingInfo[] bindingInfos ;

                /// <summary>
                /// Example: if altIdx maps to an array whose entry at the submesh's nodeIndex is
                /// set, that material is returned. If altIdx is empty or unknown, or the array is
                /// empty, or that entry is null, the submesh's own template material is used
                /// instead.
                /// </summary>
                public Material2 GetMaterial(string subMeshname, string altIdx)
                {
                    if(!string.IsNullOrEmpty(altIdx) && alternativeMtls != null && alternativeMtls.ContainsKey(altIdx))
                    {
                        int index = meshData.subMeshes[subMeshname].nodeIndex;
                        if(alternativeMtls[altIdx] != null 
                            && alternativeMtls[altIdx].Length > 0 
                            && (alternativeMtls[altIdx][index] != null))
                        {
                            return alternativeMtls[altIdx][index];
                        }
                    }
                    return GetMaterial(subMeshname);
                }
                public void ChangeMaterial(string name, string mtlname)
                {

                }
                /// <summary>
                /// Returns the template submesh's material cast to Material2, or null when it has
                /// none.
                /// </summary>
                public Material2 GetMaterial(string subMeshname)
                {
                    if (meshData.subMeshes[subMeshname].mtl != null)
                    {
                        return (Material2)(meshData.subMeshes[subMeshname].mtl);
                    }
                    return null;
                }
            }
            public LODData[] lods;
            public SkeletonAnimationInstance animationInstance;
            public Sphere sphere;
            public AABB aabb;
            /// <summary>
            /// Thresholds are read from lods[1] on, so lods[0].lodDist is never consulted, and they
            /// are expected to ascend. Example with thresholds 0, 10, 50: dist 5 gives 0, dist 10
            /// gives 1, dist 30 gives 1 (50 &gt; 30 at i=2), and dist 100 gives 2.
            /// </summary>
            public int GetLod(float dist)
            {
                if(lods.Length == 1) return 0;
                for (int i = 1; i < lods.Length; i++)
                {
                    if (lods[i].lodDist > dist)
                    {
                        return i-1;
                    }
                }
                return lods.Length-1;
            }
        }
        /// <summary>
        /// Implements IAvatar explicitly by forwarding each call to the owning renderable, so these
        /// operations are reached only through the Avatar property.
        /// </summary>
        public class SkinAvatar : IAvatar
        {
            private SkinMeshRenderable _smr;
            public SkinAvatar(SkinMeshRenderable smr)
            {
                _smr = smr;
            }

            void IAvatar.AddSkinMesh(int slot, PartRenderable part)
            {
                _smr.AddSkinMesh(slot, part);
            }
            void IAvatar.RemoveSkinMesh(int slot)
            {
                _smr.RemoveSkinMesh(slot);
            }
            void IAvatar.AddStaticMesh(string nodename, string meshname, string mtl)
            {
                _smr.AddStaticMesh(nodename, meshname, mtl);
            }
            void IAvatar.RemoveStaticMesh(string nodename, string meshname)
            {
                _smr.RemoveStaticMesh(nodename, meshname);
            }
            void IAvatar.ChangeMaterial(string nodename, Material2 mtl)
            {
                _smr.ChangeMaterial(nodename, mtl);
            }
        }
        #endregion

        #region IRenderable
        /// <summary>
        /// When non-empty, Render takes materials from the template's alternative sets for
        /// submeshes whose names exist in LOD 0's model. Parts' own submeshes keep their current
        /// material.
        /// </summary>
        public string AlternativeIdx { get; set; }
        public bool RenderAdditioanlPassOnly { get { return _addPassOnly; } set { _addPassOnly = value; } }
        #endregion

        public SkinMeshRenderable(TemplateData data)
        {
            _avatar = new SkinAvatar(this);
            _submeshs = new Dictionary<string, SubMesh>();
            // Each instance gets its own clones of LOD 0's submeshes, so overrides and
            // ChangeMaterial set materials on this instance's submesh objects.
            foreach(string key in data.lods[0].meshData.subMeshes.Keys)
            {
                _submeshs[key] = data.lods[0].meshData.subMeshes[key].Clone();
            }
            _ignoreBoundRotation = false;
            _enabled = true;
            // Instances start frozen, so Update advances no animation until Freeze(false) is
            // called.
            _freezed = true;
            _globalTransform = Matrix.Identity;
            _boundDirty = true;
            _data = data;
            _transformDirty = true;
            _lastAnimTime = 0;
            // The instance animates its own clone of the template's skeleton instance;
            // ResetAnimationInstance replaces it with a fresh clone.
            _animationInstance = data.animationInstance.Clone();

            // Selecting a LOD at distance 0 sets _lastLOD before CheckMaterials and
            // EvaluateTransforms run, and both return early when it is negative.
            int lod = UpdateLOD(0, null);
            _containsNonskinMesh = false;
            if (lod >= 0)
            {
                // Only override names that exist among the cloned submeshes are applied.
                foreach (string key in data.lods[0].overridemtls.Keys)
                {
                    if (_submeshs.ContainsKey(key))
                    {
                        SubMesh submesh = _submeshs[key];
                        submesh.mtl = (Material2)(data.lods[0].overridemtls[key]);
                    }
                }

                // A submesh without a skinMesh is drawn as a static mesh at its node's world
                // matrix, which needs the transform array built below.
                foreach (SubMesh submesh in _submeshs.Values)
                {
                    if (submesh.skinMesh == null)
                    {
                        _containsNonskinMesh = true;
                    }
                }
                CheckMaterials();
                if (_containsNonskinMesh)
                {
                    TNodeHelper<ModelData.Node>[] nodeHelpers = _data.lods[lod].meshData.sorter.GetNodeHelpers();

                    if (data.lods[lod].meshData.anims.Length > 0)
                    {
                        // Clip lengths are truncated to integers before taking the maximum.
                        // Scaling by 1e-3 turns, for example, 2500 into 2.5 for the controller,
                        // and EvaluateTransforms multiplies controller time by 1000 to return to
                        // the tracks' integer unit.
                        int maxAnimTime = 0;
                        for (int i = 0; i < _data.lods[lod].meshData.anims.Length; i++)
                        {
                            maxAnimTime = Math.Max(maxAnimTime, (int)(_data.lods[lod].meshData.anims[i].GetAnimationTime()));
                        }
                        _animController = new AnimationTimeController(maxAnimTime * 1e-3f, 4.8f);
                        _animController.PlayForwardLoop();
                    }

                    // One matrix per node helper, in the sorter's order. EvaluateTransforms fills
                    // the array in that order, and submesh.nodeIndex indexes it.
                    _transforms = new Matrix[nodeHelpers.Length];
                    for (int i = 0; i < _transforms.Length; i++)
                    {
                        ref Matrix m = ref _transforms[i];
                        m = Matrix.Identity;
                    }

                    // _transformDirty is still true here, so this first evaluation always fills
                    // the array.
                    EvaluateTransforms();
                }
            }
        }

        public void ResetAnimationInstance()
        {
            _animationInstance = _data.animationInstance.Clone();
        }
        /// <summary>
        /// Null when there are no static submeshes or their LOD has no animation tracks.
        /// </summary>
        public AnimationTimeController StaticAnimationController { get { return _animController; } }

        public IAvatar Avatar { get { return _avatar; } set { } }

        /// <summary>
        /// An occupied slot is emptied first. Part submeshes whose names already exist are not
        /// added, and removing the part later leaves those names to the base model or the other
        /// part that owns them.
        /// </summary>
        public void AddSkinMesh(int slot, PartRenderable partrenderable)
        {
            if (_slotsPart.ContainsKey(slot))
            {
                RemoveSkinMesh(slot);
            }
            foreach (string key in partrenderable._submeshs.Keys)
            {
                if(!_submeshs.ContainsKey(key))
                    _submeshs.Add(key, partrenderable._submeshs[key]);
            }
            _slotsPart.Add(slot, partrenderable);
            // Rebuilds the flag mask so the Contains queries include the part's materials.
            CheckMaterials();
        }
        public void RemoveSkinMesh(int slot)
        {
            if (_slotsPart.ContainsKey(slot))
            {
                PartRenderable part = _slotsPart[slot];
                foreach (string key in part._submeshs.Keys)
                {
                    // Reference comparison: only entries that still hold this part's own SubMesh
                    // object are removed.
                    if (_submeshs.ContainsKey(key) && _submeshs[key] == part._submeshs[key])
                        _submeshs.Remove(key);
                }
                CheckMaterials();
                _slotsPart.Remove(slot);
            }
        }
        public void AddStaticMesh(string nodename, string meshname, string mtl)
        { }
        public void RemoveStaticMesh(string nodename, string meshname)
        { }
        public void ChangeMaterial(string nodename, Material2 mtl)
        {
            // Unknown names are ignored. The material is set on this instance's submesh, and the
            // flag mask is then rebuilt.
            if (_submeshs.ContainsKey(nodename))
            {
                SubMesh submesh = _submeshs[nodename];
                submesh.mtl = mtl;
                CheckMaterials();
            }
        }

        public int SortLayer
        {
            set
            {
                // The layer must fit in four bits (0 to 15); the check runs only in debug builds.
                Debug.Assert(value >= 0 && value < (1 << 4));
                _sortLayer = value;
            }

            get { return _sortLayer; }
        }

        public bool CastShadow { get { return _castShadow; } set { _castShadow = value; } }

        public void ChangeMtl(string nodename, string mtl)
        {}

        public void SetUserInstanceData(ref Vector4 userInstanceData)
        {
            _userInstanceData = userInstanceData;
        }

        public void GetSphere(out Sphere sphere)
        {
            ComputeBound();
            sphere = _sphere;
        }
        public void GetAABB(out AABB aabb)
        {
            ComputeBound();
            aabb = _aabb;
        }

        public bool IsEnabled()
        {
            return _enabled;
        }

        public void SetEnable(bool enable)
        {
            _enabled = enable;
        }
        /// <summary>
        /// These queries test bits of _mtlFlags: 64 for litable, 1 for screen refraction, 3 (bit 0
        /// or 1) for translucent, 12 (bit 2 or 3) for opaque and 4 for alpha test. A screen
        /// refraction material therefore also counts as translucent, and a default material added
        /// by CheckMaterials counts as both opaque and alpha tested.
        /// </summary>
        public bool ContainsLitable()
        {
            return ((_mtlFlags & 64ul) != 0);
        }
        public bool ContainsScreenRefraction()
        {
            return ((_mtlFlags & 1ul) != 0);
        }
        public bool ContainsTranslucent()
        {
            return ((_mtlFlags & 3ul) !=0);
        }
        public bool ContainsOpaque()
        {
            return ((_mtlFlags & 12ul) !=0);
        }

        public bool ContainsAlphaTest()
        {
            return ((_mtlFlags & 4ul) != 0);
        }
        public bool NeedScreenDepth()
        {
            return false;
        }

        /// <summary>
        /// Stores the world matrix and marks node transforms and bounds for recomputation; the
        /// animation instance receives it as its parent transform.
        /// </summary>
        public void SetTransform(Matrix transform)
        {
            _globalTransform = transform;
            OnTransformDirty();
        }

        /// <summary>
        /// 返回的transform为每次调用SetTransform时，存储的值
        /// </summary>
        /// <returns></returns>
        public Matrix GetTransform()
        {
            return _globalTransform;
        }

        /// <summary>
        /// Forwards the switch to each submesh's material. Render also requires the per-index
        /// switch set by SetAdditionalMtlEnable.
        /// </summary>
        public void SetAdditionalMtl(int index, bool enable)
        {
            foreach (SubMesh submesh in _submeshs.Values)
            {
                submesh.mtl.SetAdditionalMtl(index, enable);
            }
        }

        /// <summary>
        /// After adding, CheckMaterials copies the base material's vertex shader register
        /// parameters into each additional material and merges their flags.
        /// </summary>
        public void AddAdditionalMtl(int index, Material2 addMtl)
        {
            foreach (SubMesh submesh in _submeshs.Values)
            {
                submesh.mtl.AddAdditionalMtl(index, addMtl);
            }
            CheckMaterials();
        }

        /// <summary>
        /// Valid indices are 0 to 3, since the switch array has four entries. All start false, so
        /// no additional material is drawn until one is enabled here.
        /// </summary>
        public bool GetAdditionalMtlEnable(int index)
        {
            return _addMtlsEnable[index];
        }

        public void SetAdditionalMtlEnable(int index, bool enable)
        {
            _addMtlsEnable[index] = enable;
        }

        public bool Render(RenderPipeline pipeline, DeviceManager devMgr,
            ViewState viewState, UInt64 renderFlags, int renderPassType,
            Material2.ContextType contextType, Material2.ContextBase context, LODAdjustment lodAdjust)
        {
            int num = 0;

            // Signed distance of the bounding sphere's centre to frustum plane 1, using the sphere
            // as last computed. It drives LOD selection and the sort distance of translucent
            // skinned submeshes.
            Plane worldDistancePlane = viewState.frustum[1];
            float d = Math3D.PlaneSignedDistance(ref worldDistancePlane, ref _sphere.center);

            // A LOD change marks transforms dirty and rebuilds the material flags before anything
            // is drawn.
            int lod = UpdateLOD(d, lodAdjust);
            if (lod < 0)
            {
                return false;
            }

            if (_containsNonskinMesh)
            {
                EvaluateTransforms();
            }

            // flags holds the low four bits that are not set in renderFlags. A material passes
            // only if its low four bits are a subset of renderFlags. Example: renderFlags 0b0100
            // gives flags 0b1011, so a material with flags 4 passes and one with flags 1 is
            // skipped.
            UInt64 flags = (UInt64)((1 << 4) - 1) - (((UInt64)((1 << 4) - 1)) & renderFlags);
            // effecttest is bit 15 of renderFlags. A material is drawn only when its own bit 15
            // matches, so bit-15 materials appear only in bit-15 passes and other materials only
            // outside them.
            UInt64 effecttest = (1u << 15) & renderFlags;

            Dictionary<string, SubMesh> subMeshs = _submeshs;
            // Only as many bones as this LOD's animDepth allows are evaluated, and the same
            // matrices go to every skinned task in this call.
            Matrix[] boneStates = _animationInstance.Evaluate(_data.animationInstance.GetBoneNumByDepth(_data.lods[lod].animDepth));

            ComputeBound();

            foreach (SubMesh submesh in subMeshs.Values)
            {
                Material2 mtl = null;
                // Submeshes whose names are absent from the template (those added by parts) always
                // use their own material.
                if (string.IsNullOrEmpty(AlternativeIdx) || !_data.lods[0].meshData.subMeshes.ContainsKey(submesh.meshname))
                {
                    mtl = (Material2)(submesh.mtl);
                }
                else
                {
                    mtl = _data.lods[0].GetMaterial(submesh.meshname, AlternativeIdx);
                }
                if (mtl != null && ((flags & mtl.Flags) == 0) && ((mtl.Flags & (UInt64)(1u << 15)) == effecttest))
                {
                    // Pass types 4 and 5 skip materials without shadow casting. This continue
                    // moves on to the next submesh, so that submesh's additional materials are
                    // also skipped in those passes.
                    if ((renderPassType == 5 || renderPassType == 4) && !mtl.IsCastShadowEnabled)
                        continue;

                    float distance = 0;
                    if (submesh.skinMesh != null)
                    {
                        // A translucent skinned submesh sorts by the whole object's distance d;
                        // opaque ones use 0.
                        if (mtl.IsTranslucent)
                        {
                            distance = d;
                        }
                        pipeline.Add(SkinMeshRenderableCreator.Instance.NewTask(mtl, distance, _sortLayer, renderPassType,
                            boneStates, submesh.skinMesh, submesh.bindingInfo, _userInstanceData, contextType, context));
                    }
                    else
                    {
                        // A static submesh uses its node's world matrix from EvaluateTransforms,
                        // and a translucent one sorts by the signed distance of that node's
                        // origin.
                        Matrix transformForRenderPass = _transforms[submesh.nodeIndex];
                        if (mtl.IsTranslucent)
                        {
                            Vector3 translation = transformForRenderPass.Translation;
                            distance = Math3D.PlaneSignedDistance(ref worldDistancePlane, ref translation);
                        }
                        pipeline.Add(StaticMeshRenderableCreator.Instance.NewTask(mtl, distance, _sortLayer, renderPassType,
                            ref transformForRenderPass, submesh.mesh, ref _userInstanceData, contextType, context));
                    }
                    num++;
                }

                if(mtl != null && mtl._additionalMtlNum > 0)
                {
                    for (int ex = 0; ex < mtl._additionalMtls.Length; ex++)
                    {

                        Material2 addmtl = mtl._additionalMtls[ex];
                        // An additional material needs its own _enable flag, the per-index switch
                        // in _addMtlsEnable, and the same pass-flag tests as a base material; ex
                        // indexes both arrays.
                        if (addmtl != null && (addmtl._enable && _addMtlsEnable[ex]) 
                            && ((flags & addmtl.Flags) == 0)  && ((addmtl.Flags & (UInt64)(1u << 15)) == effecttest))
                        {
                            // Here continue skips only this additional material.
                            if ((renderPassType == 5 || renderPassType == 4) && !addmtl.IsCastShadowEnabled)
                                continue;

                            float distance = 0;
                            if (submesh.skinMesh != null)
                            {
                                if (addmtl.IsTranslucent)
                                {
                                    distance = d;
                                }
                                pipeline.Add(SkinMeshRenderableCreator.Instance.NewTask(addmtl, distance, _sortLayer, renderPassType,
                                    boneStates, submesh.skinMesh, submesh.bindingInfo, _userInstanceData, contextType, context));
                            }
                            else
                            {
                                Matrix transformForRenderPass = _transforms[submesh.nodeIndex];
                                if (addmtl.IsTranslucent)
                                {
                                    Vector3 translation = transformForRenderPass.Translation;
                                    distance = Math3D.PlaneSignedDistance(ref worldDistancePlane, ref translation);
                                }
                                pipeline.Add(StaticMeshRenderableCreator.Instance.NewTask(addmtl, distance, _sortLayer, renderPassType,
                                    ref transformForRenderPass, submesh.mesh, ref _userInstanceData, contextType, context));
                            }
                            num++;
                        }
                    }
                }
            }
            // True when at least one task was added, and false when the LOD selection is negative.
            return (num > 0);
        }

        public void UpdateRenderData(ref ViewState viewState)
        {

        }

        /// <summary>
        /// Advances the node clock and the skeleton only while not frozen. Node matrices follow on
        /// the next EvaluateTransforms, once the controller time changes in whole thousandths.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (!_freezed)
            {
                if (_animController != null)
                {
                    _animController.Update(deltaTime);
                }
                _animationInstance.Update(deltaTime);
            }
        }

        /// <summary>
        /// get number of attach point
        /// </summary>
        /// <returns></returns>
        public int GetAttachPointNum()
        {
            return _animationInstance.GetBoneNum();
        }

        public string GetAttachPointName(int index)
        {
            return _animationInstance.GetBoneName(index);
        }
        public int GetAttachPointID(int index)
        {
            return _animationInstance.GetBoneID(index);
        }

        /// <summary>
        /// A negative index returns the object's world transform; otherwise the bone state
        /// currently held by the animation instance is returned.
        /// </summary>
        public Matrix GetAttachPointGlobalTransform(int index)
        {
            if (index < 0)
            {
                return GetTransform();
            }
            return _animationInstance.GetCurrentBoneState(index);
        }

        /// <summary>
        /// Update bone's transform
        /// </summary>
        public void Evaluate()
        {
            // Refreshes node transforms and bones without drawing, using the level chosen by the
            // last UpdateLOD; the returned bone array is not kept here.
            if (_containsNonskinMesh)
            {
                EvaluateTransforms();
            }

            if (_lastLOD < 0)
                return;
            _animationInstance.Evaluate(_animationInstance.GetBoneNumByDepth(_data.lods[_lastLOD].animDepth));
        }

        public void Freeze(bool freeze)
        {
            _freezed = freeze;
        }

        public bool IsFreezed()
        {
            return _freezed;
        }

        public void IgnoreBoundRotation(bool ignore)
        {
            _ignoreBoundRotation = ignore;
        }

        /// <summary>
        /// Flags are rebuilt from scratch. A missing material is replaced with a default one,
        /// which adds the bits 12.
        /// </summary>
        public void CheckMaterials()
        {
            // With no valid LOD the mask stays zero and no default materials are created.
            _mtlFlags = (UInt64)0;
            if (_lastLOD < 0)
                return;

            foreach (SubMesh subMesh in _submeshs.Values)
            {
                Material2 mtl = (Material2) subMesh.mtl;
                if (mtl == null)
                {
                    subMesh.mtl = new Material2();
                    _mtlFlags |= 12ul;
                }
                else
                {
                    _mtlFlags |= mtl.Flags;
                    if (mtl._additionalMtlNum > 0)
                    {
                        for (int i = 0; i < mtl._additionalMtls.Length; i++)
                        {
                            if (mtl._additionalMtls[i] != null)
                            {
                                // Each additional material takes its base material's vertex shader
                                // register parameters before its flags are merged.
                                mtl._additionalMtls[i].CopyVSRegisterParamsFrom(mtl);
                                _mtlFlags |= mtl._additionalMtls[i].Flags;
                            }
                        }
                    }
                }
            }
        }

        public SkeletonAnimationInstance AnimationInstance { get { return _animationInstance; } set { _animationInstance = value; } }
        public TemplateData GetData()
        { return _data;}

        #region private member
        bool _addPassOnly;
        /// <summary>
        /// The part occupying each avatar slot; AddSkinMesh empties an occupied slot first, so each
        /// slot holds at most one part.
        /// </summary>
        Dictionary<int, PartRenderable> _slotsPart = new Dictionary<int, PartRenderable>();
        /// <summary>
        /// The set that Render draws: cloned base submeshes plus parts' submeshes, keyed by name,
        /// where the first owner of a name keeps it.
        /// </summary>
        Dictionary<string, SubMesh> _submeshs;
        SkinAvatar _avatar;
        int _sortLayer;
        bool _castShadow;
        TemplateData _data;
        bool _freezed;
        bool _enabled;
        UInt64 _mtlFlags;
        bool _containsNonskinMesh;

        bool _transformDirty;
        /// <summary>
        /// World matrix per node helper; allocated only when static submeshes exist.
        /// </summary>
        Matrix[] _transforms;
        Matrix _globalTransform;

        AnimationTimeController _animController;
        /// <summary>
        /// The integer time of the last node evaluation, compared against the controller each time.
        /// </summary>
        int _lastAnimTime;
        SkeletonAnimationInstance _animationInstance;

        bool _ignoreBoundRotation;
        bool _boundDirty;
        Sphere _sphere;
        AABB _aabb;

        /// <summary>
        /// The level chosen by the last UpdateLOD. It starts at 0, so the constructor's first
        /// selection of 0 is not seen as a change.
        /// </summary>
        int _lastLOD;

        /// <summary>
        /// Passed to every task this renderable adds; defaults to all ones.
        /// </summary>
        Vector4 _userInstanceData = new Vector4(1, 1, 1, 1);
        bool[] _addMtlsEnable = new bool[4];

        void OnTransformDirty()
        {
            _transformDirty = true;
            _boundDirty = true;
            _animationInstance.SetParentTransform(_globalTransform);

        }

        /// <summary>
        /// Fills _transforms in node helper order. Each node takes its rest position, rotation and
        /// scale, or samples its PRS track at the current time, and is then multiplied by its
        /// parent's world matrix, or by _globalTransform for a root. A parent must come before its
        /// children in this order, because its entry is read as already final.
        /// </summary>
        void EvaluateTransforms()
        {
            if (_lastLOD < 0)
                return;

            Debug.Assert(_containsNonskinMesh);
            int currentTime = 0;
            if (_animController != null)
            {
                // Example: controller time 1.2345 becomes 1234. Recomputation is skipped unless
                // the transforms are dirty or this integer changed.
                currentTime = (int)(_animController.GetCurrentTime() * 1000);
            }

            if (_transformDirty || _lastAnimTime != currentTime)
            {
                _lastAnimTime = currentTime;
                TNodeHelper<ModelData.Node>[] nodeHelpers = _data.lods[_lastLOD].meshData.sorter.GetNodeHelpers();
                for (int i = 0; i < nodeHelpers.Length; i++)
                {
                    ModelData.Node node = nodeHelpers[i].node.GetData();
                    if (node.animIndex < 0)
                    {
                        ref Matrix transform = ref _transforms[i];
                        transform = Math3D.MatrixFromPRS(node.position, node.rotation, node.scale);
                    }
                    else
                    {
                        Vector3 pos = node.position, scale = node.scale;
                        Quaternion quat = node.rotation;
                        PRSAnimation prsAnim = _data.lods[_lastLOD].meshData.anims[node.animIndex];
                        prsAnim.EvaluatePosition(ref pos, currentTime, false, false);
                        prsAnim.EvaluateRotation(ref quat, currentTime, false, false);
                        prsAnim.EvaluateScale(ref scale, currentTime, false, false);
                        ref Matrix transform = ref _transforms[i];
                        transform = Math3D.MatrixFromPRS(pos, quat, scale);
                    }
                    int parentIndex = nodeHelpers[i].parent;
                    if (parentIndex < 0)
                    {
                        ref Matrix transform = ref _transforms[i];
                        // Under XNA's row-vector convention, local * parent applies the node's own
                        // transform first and then its parent's.
                        transform *= _globalTransform;
                    }
                    else
                    {
                        ref Matrix transform = ref _transforms[i];
                        transform *= _transforms[parentIndex];
                    }
                }
                _transformDirty = false;
            }
        }

        /// <summary>
        /// Recomputes the world bounds from the template bounds only after SetTransform has marked
        /// them dirty.
        /// </summary>
        void ComputeBound()
        {
            if (_boundDirty == false)
                return;

            if (_ignoreBoundRotation == false)
            {
                // Transforms the template box by the full world matrix and derives the sphere from
                // the resulting box, so rotation can enlarge both.
                Math3D.AABBFromTransformedAABB(ref _aabb, _data.aabb, _globalTransform);
                Math3D.SphereFromAABB(ref _sphere, ref _aabb.max, ref _aabb.min);
                _boundDirty = false;
            }
            else
            {
                // Uses the lengths of the first three matrix rows as per-axis scales and the
                // fourth row as translation. Example: rows (0,2,0), (-1,0,0), (0,0,1) and
                // translation (5,0,0) give scales 2, 1, 1, so a template sphere at (1,0,0) with
                // radius 3 becomes centre (7,0,0) with radius 6.
                Vector3 translation = new Vector3(_globalTransform.M41, _globalTransform.M42, _globalTransform.M43);
                Vector3 tmp = new Vector3(_globalTransform.M11, _globalTransform.M12, _globalTransform.M13);

                float size0 = tmp.Length();

                tmp.X = _globalTransform.M21;
                tmp.Y = _globalTransform.M22;
                tmp.Z = _globalTransform.M23;
                float size1 = tmp.Length();

                tmp.X = _globalTransform.M31;
                tmp.Y = _globalTransform.M32;
                tmp.Z = _globalTransform.M33;
                float size2 = tmp.Length();

                float sizemax = Math.Max(Math.Max(size0, size1), size2);
                _sphere.radius = _data.sphere.radius * sizemax;
                _sphere.center.X = _data.sphere.center.X * size0 + translation.X;
                _sphere.center.Y = _data.sphere.center.Y * size1 + translation.Y;
                _sphere.center.Z = _data.sphere.center.Z * size2 + translation.Z;

                _aabb.max.X = _data.aabb.max.X * size0 + translation.X;
                _aabb.max.Y = _data.aabb.max.Y * size1 + translation.Y;
                _aabb.max.Z = _data.aabb.max.Z * size2 + translation.Z;
                _aabb.min.X = _data.aabb.min.X * size0 + translation.X;
                _aabb.min.Y = _data.aabb.min.Y * size1 + translation.Y;
                _aabb.min.Z = _data.aabb.min.Z * size2 + translation.Z;
                _boundDirty = false;
            }
        }

        /// <summary>
        /// lodAdjust maps the distance first: dist 20 with distScale 0.5 and distOffset 5 gives 15.
        /// When the chosen level differs from _lastLOD, node transforms are marked dirty and the
        /// material mask is rebuilt.
        /// </summary>
        int UpdateLOD(float dist, LODAdjustment lodAdjust)
        {
            if (lodAdjust != null)
            {
                dist = dist * lodAdjust.distScale + lodAdjust.distOffset;
            }
            int lod = _data.GetLod(dist);
            if (lod < 0)
                return -1;

            if (_lastLOD != lod)
            {
                _transformDirty = true;
                _lastLOD = lod;
                CheckMaterials();
            }
            return lod;
        }
        #endregion
    }
}
