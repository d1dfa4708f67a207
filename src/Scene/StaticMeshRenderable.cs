/*
 * Draws a mesh whose nodes may be animated, choosing a level of detail from the distance to the
 * view. The constructor selects a LOD for distance zero, which clones that LOD's submeshes into a
 * per-instance dictionary, and starts a looping time controller when that LOD has animations. Each
 * Render call refreshes the world bound if the transform changed and measures the bound centre
 * against the second frustum plane. It then reselects the LOD, rebuilds node matrices through
 * Evaluate and queues one pipeline task per submesh material and per enabled additional material
 * that passes the flag masks. Update advances animation time only while unfrozen, and the Contains
 * methods read bits of the material flags that CheckMaterials gathers.
 */
using Engine.Animation;
using Engine.Base;
using Engine.Device;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace Engine.Scene
{
    public class StaticMeshRenderable : IRenderable
    {
        #region Additional Materials
        /// <summary>
        /// Per-instance switches for additional material slots 0 to 3. Render checks each one
        /// together with the material's own enable flag, and the getter and setter index the array
        /// without a bounds check.
        /// </summary>
        private bool[] _addMtlsEnable = new bool[4];
        #endregion

        private int _sortLayer;
        private bool _castShadow;

        public bool Show { get; set; }

        public class TemplateData
        {
            public struct LODData
            {
                /// <summary>
                /// Distance at which this LOD takes over. GetLod expects these values in ascending
                /// order and never reads the value for entry 0.
                /// </summary>
                public float lodDist;
                public ModelData meshData;
                /// <summary>
                /// Keyed by submesh name. A matching entry replaces that submesh's material when
                /// UpdateLOD loads this LOD.
                /// </summary>
                public Dictionary<String, Material2> overridemtls;
            }

            public LODData[] lods;
            public Sphere sphere;
            public AABB aabb;

            /// <summary>
            /// Returns the last LOD whose start distance does not exceed dist. For distances [0,
            /// 10, 30]: dist 15 stops at i=2 and returns 1, dist 5 returns 0, and dist 40 returns
            /// 2. An empty array skips the loop and returns -1, the only negative result.
            /// </summary>
            public int GetLod(float dist)
            {
                if (lods.Length == 1)
                {
                    return 0;
                }
                else
                {
                    for (int i = 1; i < lods.Length; i++)
                    {
                        if (lods[i].lodDist > dist)
                        {
                            return i - 1;
                        }
                    }
                    return lods.Length-1;
                }                
            }
        }

        //animation
        private AnimationTimeController _animController;
        /// <summary>
        /// Null when the LOD chosen in the constructor has no animations, so Update and Evaluate
        /// then run without time.
        /// </summary>
        public AnimationTimeController StaticAnimationController { get { return _animController; } }
        public bool IsAnimatable()
        {
            return _animController != null;
        }        

        private TemplateData _data;
      
        /// <summary>
        /// Starts true, so the animation clock does not advance until Freeze(false) is called.
        /// </summary>
        private bool _freezed;
        private bool _enabled;
               
        /// <summary>
        /// OR of the Flags of the current submesh materials and their additional materials, rebuilt
        /// by CheckMaterials.
        /// </summary>
        private ulong _mtlFlags;       

        //mesh rendering property
        private bool _transformDirty;
        /// <summary>
        /// World matrix per node in sorter order. Submesh nodeIndex and attach point indices both
        /// index into it.
        /// </summary>
        private Matrix[] _transforms;
        private Matrix _globalTransform;

        /// <summary>
        /// Submeshes of the current LOD, filled with clones of the template entries in UpdateLOD
        /// and cleared on every LOD change.
        /// </summary>
        private Dictionary<String, ModelData.SubMesh> _submeshs = new Dictionary<string, ModelData.SubMesh>();

        /// <summary>
        /// Animation time in whole milliseconds at the last rebuild. Evaluate compares it to skip
        /// redundant work.
        /// </summary>
        private int _lastAnimTime;

        //bound
        private bool _boundDirty;
        private bool _ignoreBoundRotation;
        private Sphere _sphere;
        private AABB _aabb;

        /// <summary>
        /// Stays -1 until a LOD is selected, and also when the template has no LODs. Evaluate and
        /// CheckMaterials then do nothing.
        /// </summary>
        private int _lastLOD;
        #region User instance data
        /// <summary>
        /// Passed by reference to every render task this instance queues.
        /// </summary>
        private Vector4 _userInstanceData = new Vector4(1, 1, 1, 1);
        #endregion

        //init by template data
        public StaticMeshRenderable(TemplateData data)
        {            
            _ignoreBoundRotation = false;

            _freezed = true;
            _enabled = true;          
            _boundDirty = true;
            _data = data;
            _globalTransform = Matrix.Identity;
            _transformDirty = true;
            _lastAnimTime = 0;
            Show = true;

            // Setting -1 makes UpdateLOD treat the first selection as a change, so submeshes and
            // material flags get loaded.
            _lastLOD = -1;
            // Distance 0 with no adjustment selects the nearest LOD and takes its submeshes.
            int lod = UpdateLOD(0, null);
            if (lod >= 0)
            {
                var nodeHelpers = _data.lods[lod].meshData.sorter.GetNodeHelpers();

                // Animation length is the longest of the LOD's animations. For example, animation
                // times of 2000 and 3500 give stopTime 3500, which becomes 3.5 after scaling by
                // 0.001.
                if (_data.lods[lod].meshData.anims.Length > 0)
                {
                    int stopTime = 0;
                    for (int i = 0; i < _data.lods[lod].meshData.anims.Length; i++)
                    {
                        stopTime = Math.Max(stopTime,
                            _data.lods[lod].meshData.anims[i].GetAnimationTime());
                    }
                    _animController = new AnimationTimeController(stopTime * 0.001f, 1.0f);
                    _animController.PlayForwardLoop();
                }

                // Every node starts at identity until the first Evaluate fills real matrices.
                _transforms = new Matrix[nodeHelpers.Length];
                for (int i = 0; i < _transforms.Length; i++)
                {
                    _transforms[i] = Matrix.Identity;
                }
            }
            else
                _transforms = new Matrix[0];
        }

        public int GetLodNum()
        {
            return _data.lods.Length;
        }

        /// <summary>
        /// Neither lod nor the node name is validated here.
        /// </summary>
        public int GetNodeIndexByName(string nodeName, int lod)
        {
            return _data.lods[lod].meshData.GetNodeIndexByName(nodeName);
        }

        #region IRenderable Members

        public int SortLayer
        {
            get
            {
                return _sortLayer;
            }
            set
            {
                _sortLayer = value;
            }
        }

        public bool CastShadow
        {
            get
            {
                return _castShadow;
            }
            set
            {
                _castShadow = value;
            }
        }
        #region User instance data

        public void SetUserInstanceData(ref Vector4 userInstanceData)
        {
            _userInstanceData = userInstanceData;
        }
        #endregion

        public void SetEnable(bool enable)
        {
            _enabled = enable;
        }

        public bool IsEnabled()
        {
            return _enabled;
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

        public bool ContainsLitable()
        {
            return (_mtlFlags & 64ul) != 0;
        }

        public bool ContainsScreenRefraction()
        {
            return (_mtlFlags & 1ul) != 0;
        }

        public bool ContainsTranslucent()
        {
            // Mask 3 covers bits 0 and 1, so the screen refraction bit also counts as translucent.
            return (_mtlFlags & 3ul) != 0;
        }

        public bool ContainsOpaque()
        {
            // Mask 12 covers bits 2 and 3, so the alpha-test bit (4) also counts as opaque.
            return (_mtlFlags & 12ul) != 0;
        }

        public bool ContainsAlphaTest()
        {
            return (_mtlFlags & 4ul) != 0;
        }

        public bool NeedScreenDepth()
        {
            return false;
        }

        public void CheckMaterials()
        {
            // Flags are cleared first, so they reflect only the submeshes currently loaded.
            _mtlFlags = 0;

            if (_lastLOD < 0)
            {
                return;
            }

            foreach (ModelData.SubMesh sub in _submeshs.Values)
            {
                var mtl = sub.mtl;
                if (mtl == null)
                {
                    // A submesh without a material gets a default Material2, and the flags are set
                    // to 12, the two opaque bits. This is an assignment, not an OR with the flags
                    // gathered so far.
                    sub.mtl = new Material2();
                    _mtlFlags = 12ul;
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
                                // Each additional material receives the base material's vertex
                                // shader register parameters before its flags are merged.
                                mtl._additionalMtls[i].CopyVSRegisterParamsFrom(mtl);
                                _mtlFlags |= mtl._additionalMtls[i].Flags;
                            }
                        }
                    }
                }
            }
        }
        #region IRenderable Members


        public IAvatar Avatar
        {
            get
            {
                return null;
            }
            set
            {
                // not implemented
            }
        }
        #endregion

        public void SetTransform(Matrix transform)
        {
            _globalTransform = transform;
            // Both the bound and the node matrices are rebuilt lazily: the bound on the next
            // ComputeBound and the nodes on the next Evaluate.
            OnTransformDirty();
        }

        public Matrix GetTransform()
        {
            return _globalTransform;
        }

        //=================================================================================
        public void SetAdditionalMtl(int index, bool enable)
        {
            // Reaches only the current LOD's submeshes. A later LOD change reloads submeshes from
            // the template, which have not received this call.
            foreach (ModelData.SubMesh sub in _submeshs.Values)
            {
                sub.mtl.SetAdditionalMtl(index, enable);
            }
        }

        public void AddAdditionalMtl(int index, Material2 addMtl)
        {
            foreach (ModelData.SubMesh sub in _submeshs.Values)
            {
                sub.mtl.AddAdditionalMtl(index, addMtl); 
            }
            // Refreshes the flags so that the new material's bits take part in the pass queries.
            CheckMaterials();
        }

        #region Additional material
        public bool GetAdditionalMtlEnable(int index)
        {
            return _addMtlsEnable[index];
        }

        public void SetAdditionalMtlEnable(int index, bool enable)
        {
            _addMtlsEnable[index] = enable;
        }
        #endregion

        public bool Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState, ulong renderFlags, int renderPassType, Material2.ContextType contextType, 
                    Material2.ContextBase context, LODAdjustment lodAdjust)
        {
            // Hidden instances queue nothing and report false.
            if (Show == false)
            {
                return false;
            }

            int num = 0;

            Plane clipPlane = viewState.frustum[1];

            ComputeBound();

            // The signed distance of the bound centre to this plane drives LOD selection.
            float dist = Math3D.PlaneSignedDistance(ref clipPlane, ref _sphere.center);

            int lod = UpdateLOD(dist, lodAdjust);
            if (lod < 0)
            {
                return false;
            }

            //only do a evaluate after getting lod
            Evaluate();           

            Dictionary<String, ModelData.SubMesh> submeshs = _submeshs;

            // A material passes when none of its bits 0 to 3 fall outside the requested ones. With
            // renderFlags 12 the mask is 3, so a material carrying flag 1 is skipped and one
            // carrying flag 4 is kept.
            ulong mask = (15ul - (15ul & renderFlags));
            // Bit 15 must match exactly: it must be set in both the material and the render flags,
            // or clear in both.
            ulong opaqueMask = 32768ul & renderFlags;

            foreach (ModelData.SubMesh sub in submeshs.Values)
            {
                var mtl = sub.mtl;

                if (mtl != null)                {

                    if ((mask & mtl.Flags) == 0 && (mtl.Flags & 32768ul) == opaqueMask)
                    {
                        //no cast shadow, then just ignore
                        if ((renderPassType == 5
                            || renderPassType == 4)
                            && !mtl.IsCastShadowEnabled)
                            continue;

                        float sortDepth = 0;
                        // Submeshes inherit the world matrix of their node, taken from Evaluate's
                        // output.
                        Matrix transform = _transforms[sub.nodeIndex];

                        // Translucent tasks get a sort depth measured from the node origin, while
                        // other tasks use 0.
                        if (mtl.IsTranslucent)
                        {
                            Vector3 transWorldPos = transform.Translation;
                            sortDepth = Math3D.PlaneSignedDistance(ref clipPlane, ref transWorldPos);
                        }

                        pipeline.Add(StaticMeshRenderableCreator.Instance.NewTask(mtl, sortDepth, _sortLayer, renderPassType,
                                                        ref transform, sub.mesh, ref _userInstanceData, contextType, context));

                        num++;
                    }

                    //additional material
                    if (mtl._additionalMtlNum > 0)
                    {
                        for (int i = 0; i < mtl._additionalMtls.Length; i++)
                        {
                            Material2 addmtl = mtl._additionalMtls[i];

                            // An additional material is drawn only if its slot is filled, the
                            // material itself is enabled and this instance's switch for that slot
                            // is on.
                            if (addmtl == null || !addmtl._enable || !_addMtlsEnable[i])
                                continue;

                            // Additional materials go through the same pass masks and shadow-pass
                            // filter as the base material.
                            if ((mask & addmtl.Flags) == 0 && (addmtl.Flags & 32768ul) == opaqueMask)
                            {
                                //no cast shadow, then just ignore
                                if ((renderPassType == 5
                                    || renderPassType == 4)
                                    && !addmtl.IsCastShadowEnabled)
                                    continue;

                                float sortDepth = 0;
                                Matrix transform = _transforms[sub.nodeIndex];

                                if (addmtl.IsTranslucent)
                                {
                                    Vector3 transWorldPos = transform.Translation;
                                    sortDepth = Math3D.PlaneSignedDistance(ref clipPlane, ref transWorldPos);
                                }

                                pipeline.Add(StaticMeshRenderableCreator.Instance.NewTask(addmtl, sortDepth, _sortLayer, renderPassType,
                                                                ref transform, sub.mesh, ref _userInstanceData, contextType, context));

                                num++;
                            }
                        }
                    }

                }
            }

            // True only if at least one task was queued.
            return num > 0;
        }     

        public void UpdateRenderData(ref ViewState viewState)
        {
          //not implemented
        }

        public void Update(float deltaTime)
        {
            // When frozen or not animated, time stays put, but Evaluate still rebuilds nodes after
            // a transform change.
            if (_freezed
                || _animController == null)
            {
                return;
            }
          
            _animController.Update(deltaTime);           
        }

        public void IgnoreBoundRotation(bool ignore)
        {
            _ignoreBoundRotation = ignore;
        }

        #endregion

        #region IAttachableEntity Members

        public int GetAttachPointNum()
        {
            // Attach points are always described from LOD 0, while GetAttachPointGlobalTransform
            // reads matrices built from the current LOD.
            return _data.lods[0].meshData.GetNodeNum();
        }

        public String GetAttachPointName(int index)
        {
            return _data.lods[0].meshData.GetNode(index).name;
        }

        public int GetAttachPointID(int index)
        {
            return Utility.GetStringHash(_data.lods[0].meshData.GetNode(index).name);
        }

        public Matrix GetAttachPointGlobalTransform(int index)
        {
            // A negative index asks for the object's own world transform rather than a node.
            if (index < 0)
            {
                return GetTransform();
            }

            return _transforms[index];
        }

        #endregion

        public void Evaluate()
        {
            if (_lastLOD < 0)
            {
                return;
            }

            int time = 0;

            if (_animController != null)
            {
                // Seconds are truncated to whole milliseconds. For example, 1.2345 s becomes 1234,
                // so any change under a millisecond skips the rebuild.
                time = (int)(_animController.GetCurrentTime() * 1000);
            }

            if (_transformDirty || _lastAnimTime != time)
            {
                _lastAnimTime = time;

                var nodeHelpers = _data.lods[_lastLOD].meshData.sorter.GetNodeHelpers();

                Matrix globalTransformInverse = _globalTransform;

                // The array only grows. Entries past the current LOD's node count keep values from
                // an earlier LOD.
                if (_transforms.Length < nodeHelpers.Length)
                {
                    _transforms = new Matrix[nodeHelpers.Length];
                }

                // Parents must precede their children in sorter order, because a child multiplies
                // by its parent's matrix as already computed in this loop.
                for (int i = 0; i < nodeHelpers.Length; i++)
                {
                    ModelData.Node node = nodeHelpers[i].node.GetData();
                    if (node.animIndex < 0)
                    {
                        _transforms[i] = Math3D.MatrixFromPRS(node.position, node.rotation, node.scale);
                    }
                    else
                    {
                        Vector3 location = node.position;
                        Vector3 scale = node.scale;
                        Quaternion orientation = node.rotation;
                        PRSAnimation anim = _data.lods[_lastLOD].meshData.anims[node.animIndex];
                        

                        // The animation overwrites the bind-pose position, rotation and scale that
                        // were loaded just above.
                        anim.EvaluatePosition(ref location, time, false, false);
                        anim.EvaluateRotation(ref orientation, time, false, false);
                        anim.EvaluateScale(ref scale, time, false, false);

                            _transforms[i] = Math3D.MatrixFromPRS(location, orientation, scale);
                    }

                    int parent = nodeHelpers[i].parent;
                    if (parent < 0)
                    {
                        // Root nodes are multiplied by the global transform (local times parent,
                        // with the parent on the right), so every entry ends up in world space.
                        _transforms[i] = _transforms[i] * globalTransformInverse;
                    }
                    else
                    {
                        _transforms[i] = _transforms[i] * _transforms[parent];
                    }
                }

                _transformDirty = false;
            }
        }

        public void Freeze(bool freeze)
        {
            _freezed = freeze;
        }

        public bool IsFreezed()
        {
            return _freezed;
        }

        private void OnTransformDirty()
        {
            _boundDirty = true;
            _transformDirty = true;
        }

        private void ComputeBound()
        {
            if (!_boundDirty)
            {
                return;
            }

            if (!_ignoreBoundRotation)
            {
                // Full path: the template AABB is transformed with rotation, and the sphere is
                // derived from the resulting box.
                Math3D.AABBFromTransformedAABB(ref _aabb, _data.aabb, _globalTransform);
                Math3D.SphereFromAABB(ref _sphere, ref _aabb.max, ref _aabb.min);
                _boundDirty = false;
            }
            else
            {
                // Cheaper path: the translation is read from row 4 and the per-axis scale from the
                // lengths of rows 1 to 3, and rotation is ignored. For example, row lengths
                // (2,1,1), translation (5,0,0), template centre (1,1,1) and radius 3 give centre
                // (7,1,1) and radius 6.
                Vector3 translation = new Vector3(_globalTransform.M41, _globalTransform.M42, _globalTransform.M43);
                float scaleX = new Vector3(_globalTransform.M11, _globalTransform.M12, _globalTransform.M13).Length();
                float scaleY = new Vector3(_globalTransform.M21, _globalTransform.M22, _globalTransform.M23).Length();
                float scaleZ = new Vector3(_globalTransform.M31, _globalTransform.M32, _globalTransform.M33).Length();

                float maxScale = Math.Max(Math.Max(scaleX, scaleY), scaleZ);

                _sphere.radius = _data.sphere.radius * maxScale;
                _sphere.center.X = _data.sphere.center.X * scaleX + translation.X;
                _sphere.center.Y = _data.sphere.center.Y * scaleY + translation.Y;
                _sphere.center.Z = _data.sphere.center.Z * scaleZ + translation.Z;

                _aabb.max.X = _data.aabb.max.X * scaleX + translation.X;
                _aabb.max.Y = _data.aabb.max.Y * scaleY + translation.Y;
                _aabb.max.Z = _data.aabb.max.Z * scaleZ + translation.Z;

                _aabb.min.X = _data.aabb.min.X * scaleX + translation.X;
                _aabb.min.Y = _data.aabb.min.Y * scaleY + translation.Y;
                _aabb.min.Z = _data.aabb.min.Z * scaleZ + translation.Z;

                _boundDirty = false;
            }
        }

        private int UpdateLOD(float dist, LODAdjustment lodAdjust)
        {
            if (lodAdjust != null)
            {
                // For example, distScale 0.5 and distOffset 2 turn a distance of 20 into 12 before
                // the lookup.
                dist = dist * lodAdjust.distScale + lodAdjust.distOffset;
            }

            int lod = _data.GetLod(dist);

            // Reached only when the template has no LODs.
            if (lod < 0)
            {
                return -1;
            }

            // A LOD change takes that LOD's submeshes, forces node re-evaluation and recomputes
            // the material flags.
            if (_lastLOD != lod)
            {
                _transformDirty = true;
                _lastLOD = lod;
                _submeshs.Clear();
                foreach (var k in _data.lods[lod].meshData.subMeshes.Keys)
                {
                    ModelData.SubMesh sub = _data.lods[lod].meshData.subMeshes[k].Clone();
                    if (_data.lods[lod].overridemtls.ContainsKey(k))
                        sub.mtl = _data.lods[lod].overridemtls[k];
                    _submeshs.Add(k, sub);
                }
                CheckMaterials();
            }

            return lod;
        }
    }
}
