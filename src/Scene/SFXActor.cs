/*
 * Places an SFX system instance in the scene as an actor. The constructor binds the instance to
 * the engine's renderer and audio objects and hooks up an update task that forwards frame updates
 * to it. Activation, state switching and data access are passed straight to the instance. The
 * bound is the instance's own AABB shifted by the actor's world translation, recomputed only when
 * the bound is marked dirty. Culling tests a sphere around that box against the view frustum
 * planes.
 */
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Profile;

namespace Engine.Scene
{
    /// <summary>
    /// 特效
    /// </summary>
    public class SFXActor : BaseActor
    {
		/// <summary>
		/// Init is called through a cast to SFXSystemInstance, so the instance passed in must be of
		/// that type. Until ComputeBound first runs, the box extends to infinity in every
		/// direction.
		/// </summary>
		public SFXActor(ISFXSystemInstance instance, EngineX engine)
        {
            SFXSystemInstance sfxInstance = instance as SFXSystemInstance;
            sfxInstance.Init(this, engine.Renderer, engine.AudioEngine, engine.AudioListener, engine.AudioEmitter); 
            _sfxInstance = instance;
            _aabb.max = new Vector3(float.PositiveInfinity);
            _aabb.min = new Vector3(float.NegativeInfinity);
            _ignoreBoundRotation = true;
            _ignoreBoundRotationScale = true;
            // The task delegate hands each update, with the same delta time and view state, to the
            // instance. The Update override only runs the base behaviour.
            ut.excute = new UpdateTask.Execute(TaskExcuete);
        }

        public void TaskExcuete(float deltaTime, ViewState viewState)
        {
            _sfxInstance.Update(deltaTime, viewState);
        }
        UpdateTask ut = new UpdateTask();
        public override UpdateTask GetTask()
        {
            return ut;
        }

        public override void Update(float deltaTime, ViewState viewState)
        {
            base.Update(deltaTime, viewState);
        }

        /// <summary>
        /// 激活SFX实例, 在SFX不可见情况下，实例化时时，CPU消耗大约110us, 因此引入原型, 具体细节参考“SFX快速实例化”
        /// </summary>
        public void Activate()
        {
            _sfxInstance.Activate();
        }

        /// <summary>
        /// 停止SFX实例
        /// </summary>
        public void Deactivate()
        {
            _sfxInstance.Deactivate();
        }

        public bool IsActive
        {
            get { return _sfxInstance.IsActive; }
        }

        /// <summary>
        /// 切换到另外一个状态
        /// </summary>
        /// <param name="state">状态名称</param>
        public void SwtichState(string state)
        {
            // Switching to the current state does nothing. Otherwise the previous state's node is
            // turned off, starting from the empty name, the new one is turned on, and the instance
            // is activated again.
            if (_currentState == state)
                return;

            _sfxInstance.ActiveNode(_currentState, false);
            
            _sfxInstance.ActiveNode(state, true);

            _currentState = state;
            _sfxInstance.Activate();
        }
        public string _currentState = "";

        /// <summary>
        /// 根据数据Id, 在行数据里面获取数据承载对象handle
        /// </summary>
        public int GetDataHandleByID(int dataID)
        {
            return _sfxInstance.GetDataHandleByID(dataID);
        }

        /// <summary>
        /// 设置数据承载对象的值
        /// </summary>
        public void SetData(int handle, Vector3 v)
        {
            _sfxInstance.SetData(handle, v);
        }

        /// <summary>
        /// Only the translation row M41..M43 of the world matrix is applied, so rotation and scale
        /// do not affect the box. For example, an instance box of (-1,0,-1)..(1,2,1) at translation
        /// (10,0,5) becomes (9,0,4)..(11,2,6).
        /// </summary>
        public void ComputeBound()
        {
            if (!IsBoundDirty()) return;   //世界矩阵没变，AABB也没变， 直接取缓存的。

            Matrix worldMatrix = GetGlobalTransform();
            SFXSystemInstance sfxInstance = _sfxInstance as SFXSystemInstance;
            AABB aabb = sfxInstance.GetAABB();

            Vector3 pos = new Vector3(worldMatrix.M41, worldMatrix.M42, worldMatrix.M43);
            _aabb.max.X = aabb.max.X + pos.X;
            _aabb.max.Y = aabb.max.Y + pos.Y;
            _aabb.max.Z = aabb.max.Z + pos.Z;
            _aabb.min.X = aabb.min.X + pos.X;
            _aabb.min.Y = aabb.min.Y + pos.Y;
            _aabb.min.Z = aabb.min.Z + pos.Z;

            SetBoundDirty(false);
        }

        public override void GetAABB(ref AABB aabb)
        {
            ComputeBound();
            aabb = _aabb;
        }

        /// <summary>
        /// A sphere enclosing the box is tested against each plane from PlaneLeft to PlaneFar, with
        /// each enum value used directly as a frustum index. A Front result against any single
        /// plane marks the actor clipped and counts it in the profiler.
        /// </summary>
        public override bool IsClipped(ViewState viewState)
        {
            AABB aabb = new AABB();
            GetAABB(ref aabb);

            Sphere sph = new Sphere();
            Math3D.SphereFromAABB(ref sph, ref aabb.max, ref aabb.min);
            for (PlaneBits i = PlaneBits.PlaneLeft; i <= PlaneBits.PlaneFar; ++i)
            {
                if (PlaneClipCode.Front == Sphere.SphereClipPlane(ref sph, ref viewState.frustum[(int)i]))
                {
                    PerformanceProfiler.DefaultInstance.CountClippedSfxActor();
                    return true;
                }
            }

            return false;
        }
        public bool GetData(int handle, ref Vector3 outResult)
        {
            return _sfxInstance.GetData(handle, ref outResult);
        }
        /// <summary>
        /// The handle is looked up again on every call. Repeated writes can keep the handle from
        /// GetDataHandleByID and call SetData instead.
        /// </summary>
        public void SetDataByID(int dataID, Vector3 v)
        {
            _sfxInstance.SetData(_sfxInstance.GetDataHandleByID(dataID), v);
        }
        public bool GetDataByID(int dataID, ref Vector3 outResult)
        {
            return _sfxInstance.GetData(_sfxInstance.GetDataHandleByID(dataID), ref outResult);
        }
        public ISFXSystemInstance Instance
        {
            get { return _sfxInstance; }
        }
        //----------------------------------------------------------------------------
        // Variables
        //----------------------------------------------------------------------------
        private ISFXSystemInstance _sfxInstance;

        /// <summary>
        /// AABB包围盒
        /// </summary>
        private AABB _aabb;

        private bool _ignoreBoundRotation;

        private bool _ignoreBoundRotationScale;
    }
}
