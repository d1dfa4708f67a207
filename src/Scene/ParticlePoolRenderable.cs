/*
 * Adapts a particle system and its template data to the renderable interface used by the render
 * pipeline. SetParticleSystem stores both, rebuilds the material flags and marks the bounds dirty.
 * Most queries read the template data, so that call must come before them. Bounds are the
 * template's local box moved by the transform's translation and recomputed lazily. Render builds a
 * task from the system's current buffers through the ParticlePoolRenderableCreator singleton and
 * adds it to the pipeline. Attach points, additional materials, shadows and the avatar are fixed
 * values or do nothing.
 */
using Microsoft.Xna.Framework;

using Engine.Base;
using Engine.Device;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class ParticlePoolRenderable : IRenderable
    {
        /// <summary>
        /// Passed through to each render task built in Render.
        /// </summary>
        bool _local = false;
        int _sortLayer = 0;

        bool _enabled = true;
        bool _freezed = true;
        /// <summary>
        /// Starts true so the first bound query computes bounds; SetTransform and SetParticleSystem
        /// set it again.
        /// </summary>
        bool _boundDirty = true;

        ParticlePoolTemplateData _data;

        // all effects of material
        ulong _mtlFlags = 0;

        Matrix _globalTransform;
        Sphere _sphere;
        AABB _aabb;

        ParticleSystem _particleSystem;

        public ParticlePoolRenderable()
        {
        }

        public void SetAdditionalMtl(int index, bool enable)
        {
        }

        public void AddAdditionalMtl(int index, Material2 addMtl)
        {
        }

        public bool GetAdditionalMtlEnable(int index)
        {
            return false;
        }

        public void SetAdditionalMtlEnable(int index, bool enable)
        {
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

        #region ILitable Members

        public int SortLayer
        {
            get
            {
                return _sortLayer;
            }
            set
            {
                // A value of 0 means choose automatically: translucent particles go to the main
                // translucency layer and others stay at 0, while any other value is kept. Reading
                // the blend mode means the template data must be set before assigning 0.
                _sortLayer = (0 == value) ? (ContainsTranslucent() ? (int)Renderer.RenderLayer.RL_TRANSLUCENCE_MAIN : value) : value;
            }
        }

        public bool CastShadow
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        #endregion

        public bool IsEnabled()
        {
            return _enabled;
        }

        public void SetEnable(bool enable)
        {
            _enabled = enable;
        }

        public bool ContainsLitable()
        {
            return (_mtlFlags & (ulong)Material2.PropertyFlag.PF_LITABLE) != 0;
        }

        public bool ContainsScreenRefraction()
        {
            return (_mtlFlags & (ulong)Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION) != 0;
        }

        public bool ContainsOpaque()
        {
            // Only the opaque alpha-test blend mode counts as opaque, so this and
            // ContainsTranslucent are never both true.
            return _data.blend == ParticlePoolTemplateData.BlendMode.OpaqueEmissiveAlphaTest;
        }

        public bool ContainsTranslucent()
        {
            return _data.blend != ParticlePoolTemplateData.BlendMode.OpaqueEmissiveAlphaTest;
        }

        public bool ContainsAlphaTest()
        {
            return _data.blend == ParticlePoolTemplateData.BlendMode.OpaqueEmissiveAlphaTest;
        }

        public bool NeedScreenDepth()
        {
            // Soft-edged particles need the scene depth to fade.
            return _data.softEdge;
        }

        public void CheckMaterials()
        {
            // Without template data the previous flags are kept.
            if (null == _data)
            {
                return;
            }

            _mtlFlags = 0;

            Material2 mtl = _data.material;
            if (null == mtl)
            {
                return;
            }

            // A missing material leaves the flags at zero, since they were cleared above.
            _mtlFlags |= mtl.Flags;
        }

        public void SetUserInstanceData(ref Vector4 userInstanceData)
        {
        }

        public void SetTransform(Matrix transform)
        {
            _globalTransform = transform;
            OnTransformDirty();
        }

        public Matrix GetTransform()
        {
            return _globalTransform;
        }

        public bool Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState, ulong renderFlags, int renderPassType, Material2.ContextType contextType, Material2.ContextBase context, LODAdjustment lodAdjust)
        {
            if (null == _particleSystem)
            {
                return false;
            }

            // Gives the cull bits in ALL that renderFlags leaves clear, so a clear bit counts as
            // culled: the frustum bit must be set in renderFlags for anything to draw.
            ulong culled = (ulong)Flags.Cull.ALL - ((ulong)Flags.Cull.ALL & renderFlags);
            if ((culled & (ulong)Flags.Cull.FRUSTUN) != 0)
            {
                return false;
            }

            int particleCount = _particleSystem.GetCurrentParticleCount();
            if (0 == particleCount)
            {
                return false;
            }

            Plane plane = viewState.frustum[1];        //the near plane of the frustum

            Material2 mtl = null;
            if (null != _data.material)
            {
                mtl = _data.material;
            }

            // The near-plane distance uses _sphere as last computed by GetSphere or GetAABB,
            // because Render does not call ComputeBound.
            RenderTask task = ParticlePoolRenderableCreator.Instance.NewTask(
                                                                                _data,
                                                                                _local,
                                                                                ref _globalTransform,
                                                                                _particleSystem.GetPool(),
                                                                                _particleSystem.GetVertices(),
                                                                                _particleSystem.GetParticles(),
                                                                                particleCount,
                                                                                ref viewState.up, ref viewState.dir,
                                                                                mtl,
                                                                                Math3D.PlaneSignedDistance(ref plane, ref _sphere.center),
                                                                                _sortLayer,
                                                                                renderPassType, contextType, context
                                                                                );

            pipeline.Add(task);

            // Returns false if there is no particle system, the frustum bit is culled or there are
            // no live particles, and true once a task is queued.
            return true;
        }

        public void UpdateRenderData(ref ViewState viewState)
        {
        }

        public void Update(float deltaTime)
        {
        }

        public int GetAttachPointNum()
        {
            return 0;
        }

        public string GetAttachPointName(int index)
        {
            return "";
        }

        public Matrix GetAttachPointGlobalTransform(int index)
        {
            // Every index gets the renderable's own transform.
            return _globalTransform;
        }

        public void Evaluate()
        {
        }

        public void Freeze(bool freeze)
        {
            _freezed = freeze;
        }

        public bool IsFreezed()
        {
            return _freezed;
        }

        public IAvatar Avatar
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public void SetParticleSystem(ParticlePoolTemplateData data, ParticleSystem ps)
        {
            _particleSystem = ps;
            _data = data;
            CheckMaterials();
            // The bounds depend on the new template's local bound, so they must be recomputed.
            _boundDirty = true;
        }

        public int GetAttachPointID(int index)
        {
            return -1;
        }

        public ParticleSystem GetParticleSystem()
        {
            return _particleSystem;
        }

        public bool Local
        {
            set
            {
                _local = value;
            }
            get
            {
                return _local;
            }
        }

        private void OnTransformDirty()
        {
            _boundDirty = true;
        }

        private void ComputeBound()
        {
            if (!_boundDirty)
            {
                return;
            }

            if (null != _data)
            {
                // Only translation is applied, with no rotation or scale: a local box from
                // (-1,-1,-1) to (1,1,1) moved by (5,0,0) becomes (4,-1,-1) to (6,1,1).
                _aabb.max = _data.localBound.max + _globalTransform.Translation;
                _aabb.min = _data.localBound.min + _globalTransform.Translation;
                Math3D.SphereFromAABB(ref _sphere, ref _aabb.max, ref _aabb.min);
            }

            // Cleared even without template data, so the bounds stay as they were until the next
            // transform or particle system change.
            _boundDirty = false;
        }
    }
}
