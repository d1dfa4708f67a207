/*
 * Wraps a renderable object as a scene actor. It pushes the actor's global transform to the
 * renderable, registers the renderable with the scene's visibility system, and forwards attach
 * point, bounds and enable queries to it. The camera-facing step can replace the renderable's
 * rotation with a frame built from the view direction. The position step either offsets the
 * renderable by the camera eye or applies the plain global transform. The update task applies
 * pending transform changes, advances the renderable and refreshes its render data. The visibility
 * handle exists only while the actor is in a scene, and calls that need it do nothing or return
 * false or 0 without it.
 */
using System;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;


namespace Engine.Scene
{
    public class RenderableActor
        : BaseActor
    {
        /// <summary>
        /// Selects which camera-facing frame UpdateFaceToCamera builds; None leaves rotation to the
        /// actor's own transform.
        /// </summary>
        private FaceToCameraType _faceToCamera = FaceToCameraType.None;

        public FaceToCameraType FaceToCamera
        {
            set
            {
                _faceToCamera = value;
            }
            get
            {
                return _faceToCamera;
            }
        }

        /// <summary>
        /// When set, UpdatePositionToCamera moves the renderable by the camera eye position.
        /// </summary>
        private bool _bindToCamera;

        public bool BindToCamera
        {
            set
            {
                _bindToCamera = value;
            }
            get
            {
                return _bindToCamera;
            }
        }

        /// <summary>
        /// Each facing case keeps the actor's position, strips translation from its global
        /// transform, and multiplies by a frame whose rows are the new axes. As a result, the
        /// actor's own rotation and scale apply first and the frame's orientation after.
        /// </summary>
        public override void UpdateFaceToCamera(ViewState viewState)
        {
            switch (_faceToCamera)
            {
                case FaceToCameraType.Camera:
                    {
                        // Uses the view's faceToCamera matrix as the rotation, with the actor's
                        // position put in its translation.
                        Matrix cameraMat = viewState.faceToCamera;
                        Matrix globalTransform = GetGlobalTransform();
                        cameraMat.Translation = globalTransform.Translation;
                        globalTransform.Translation = Vector3.Zero;
                        _renderable.SetTransform(globalTransform * cameraMat);
                        break;
                    }
                case FaceToCameraType.FixZCameraX:
                    {
                        // The view direction with its Z part removed and negated points back
                        // toward the camera in the XY plane; for dir (0, 1, -1) it is (0, -1, 0).
                        // This becomes the X row, the Y row is Z cross X, and the Z row stays (0,
                        // 0, 1), so the actor turns about Z only.
                        Vector3 fixZCameraXXAxis = -(viewState.dir - Vector3.UnitZ * viewState.dir.Z);
                        // When the camera looks almost along the kept axis, the projected vector
                        // is near zero and can't be normalized. In that case this and every
                        // following case leave the transform as it was for this frame.
                        if (fixZCameraXXAxis.LengthSquared() > 1e-05f)
                        {
                            fixZCameraXXAxis.Normalize();
                            Matrix fixedZCameraMatrix = Matrix.Identity;
                            fixedZCameraMatrix.M11 = fixZCameraXXAxis.X;
                            fixedZCameraMatrix.M12 = fixZCameraXXAxis.Y;
                            fixedZCameraMatrix.M13 = fixZCameraXXAxis.Z;

                            Vector3 fixZCameraXYAxis = Vector3.Cross(Vector3.UnitZ, fixZCameraXXAxis);
                            fixedZCameraMatrix.M21 = fixZCameraXYAxis.X;
                            fixedZCameraMatrix.M22 = fixZCameraXYAxis.Y;
                            fixedZCameraMatrix.M23 = fixZCameraXYAxis.Z;

                            Matrix globalTransform2 = GetGlobalTransform();
                            fixedZCameraMatrix.Translation = globalTransform2.Translation;
                            globalTransform2.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform2 * fixedZCameraMatrix);
                        }
                        break;
                    }


                case FaceToCameraType.FixZCameraY:
                    {
                        // Same XY-plane vector as the case above, but placed in the Y row, with
                        // the X row as Y cross Z so the frame stays right-handed.
                        Vector3 fixZCameraYXAxis = -(viewState.dir - Vector3.UnitZ * viewState.dir.Z);
                        if (fixZCameraYXAxis.LengthSquared() > 1e-05f)
                        {
                            fixZCameraYXAxis.Normalize();
                            Matrix fixedZCameraMatrix = Matrix.Identity;
                            fixedZCameraMatrix.M21 = fixZCameraYXAxis.X;
                            fixedZCameraMatrix.M22 = fixZCameraYXAxis.Y;
                            fixedZCameraMatrix.M23 = fixZCameraYXAxis.Z;

                            Vector3 fixZCameraYYAxis = Vector3.Cross(fixZCameraYXAxis, Vector3.UnitZ);
                            fixedZCameraMatrix.M11 = fixZCameraYYAxis.X;
                            fixedZCameraMatrix.M12 = fixZCameraYYAxis.Y;
                            fixedZCameraMatrix.M13 = fixZCameraYYAxis.Z;

                            Matrix globalTransform = GetGlobalTransform();
                            fixedZCameraMatrix.Translation = globalTransform.Translation;
                            globalTransform.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform * fixedZCameraMatrix);
                        }
                        break;
                    }
                case FaceToCameraType.FixXCameraY:
                    {
                        // The view direction without its X part lies in the YZ plane and becomes
                        // the Y row. The Z row is X cross Y and the X row stays (1, 0, 0), so the
                        // actor turns about X only.
                        Vector3 fixXCameraYXAxis = -(viewState.dir - Vector3.UnitX * viewState.dir.X);
                        if (fixXCameraYXAxis.LengthSquared() > 1e-05f)
                        {
                            fixXCameraYXAxis.Normalize();
                            Matrix fixedXCameraMatrix = Matrix.Identity;
                            fixedXCameraMatrix.M21 = fixXCameraYXAxis.X;
                            fixedXCameraMatrix.M22 = fixXCameraYXAxis.Y;
                            fixedXCameraMatrix.M23 = fixXCameraYXAxis.Z;

                            Vector3 fixXCameraYYAxis = Vector3.Cross(Vector3.UnitX, fixXCameraYXAxis);
                            fixedXCameraMatrix.M31 = fixXCameraYYAxis.X;
                            fixedXCameraMatrix.M32 = fixXCameraYYAxis.Y;
                            fixedXCameraMatrix.M33 = fixXCameraYYAxis.Z;

                            Matrix globalTransform = GetGlobalTransform();
                            fixedXCameraMatrix.Translation = globalTransform.Translation;
                            globalTransform.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform * fixedXCameraMatrix);
                        }
                        break;
                    }
                case FaceToCameraType.FixXCameraZ:
                    {
                        // Same YZ-plane vector placed in the Z row, with the Y row as Z cross X.
                        Vector3 fixXCameraZXAxis = -(viewState.dir - Vector3.UnitX * viewState.dir.X);
                        if (fixXCameraZXAxis.LengthSquared() > 1e-05f)
                        {
                            fixXCameraZXAxis.Normalize();
                            Matrix fixedXCameraMatrix = Matrix.Identity;
                            fixedXCameraMatrix.M31 = fixXCameraZXAxis.X;
                            fixedXCameraMatrix.M32 = fixXCameraZXAxis.Y;
                            fixedXCameraMatrix.M33 = fixXCameraZXAxis.Z;

                            Vector3 fixXCameraZYAxis = Vector3.Cross(fixXCameraZXAxis, Vector3.UnitX);
                            fixedXCameraMatrix.M21 = fixXCameraZYAxis.X;
                            fixedXCameraMatrix.M22 = fixXCameraZYAxis.Y;
                            fixedXCameraMatrix.M23 = fixXCameraZYAxis.Z;

                            Matrix globalTransform = GetGlobalTransform();
                            fixedXCameraMatrix.Translation = globalTransform.Translation;
                            globalTransform.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform * fixedXCameraMatrix);
                        }
                        break;
                    }
                case FaceToCameraType.FixYCameraX:
                    {
                        // The view direction without its Y part becomes the X row. The Z row is X
                        // cross Y and the Y row stays (0, 1, 0), so the actor turns about Y only.
                        Vector3 fixYCameraXXAxis = -(viewState.dir - Vector3.UnitY * viewState.dir.Y);
                        if (fixYCameraXXAxis.LengthSquared() > 1e-05f)
                        {
                            fixYCameraXXAxis.Normalize();
                            Matrix fixedYCameraMatrix = Matrix.Identity;
                            fixedYCameraMatrix.M11 = fixYCameraXXAxis.X;
                            fixedYCameraMatrix.M12 = fixYCameraXXAxis.Y;
                            fixedYCameraMatrix.M13 = fixYCameraXXAxis.Z;

                            Vector3 fixYCameraXYAxis = Vector3.Cross(fixYCameraXXAxis, Vector3.UnitY);
                            fixedYCameraMatrix.M31 = fixYCameraXYAxis.X;
                            fixedYCameraMatrix.M32 = fixYCameraXYAxis.Y;
                            fixedYCameraMatrix.M33 = fixYCameraXYAxis.Z;

                            Matrix globalTransform = GetGlobalTransform();
                            fixedYCameraMatrix.Translation = globalTransform.Translation;
                            globalTransform.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform * fixedYCameraMatrix);
                        }
                        break;
                    }
                case FaceToCameraType.FixYCameraZ:
                    {
                        // Same XZ-plane vector placed in the Z row, with the X row as Y cross Z.
                        Vector3 fixYCameraZXAxis = -(viewState.dir - Vector3.UnitY * viewState.dir.Y);
                        if (fixYCameraZXAxis.LengthSquared() > 1e-05f)
                        {
                            fixYCameraZXAxis.Normalize();
                            Matrix fixedYCameraMatrix = Matrix.Identity;
                            fixedYCameraMatrix.M31 = fixYCameraZXAxis.X;
                            fixedYCameraMatrix.M32 = fixYCameraZXAxis.Y;
                            fixedYCameraMatrix.M33 = fixYCameraZXAxis.Z;

                            Vector3 fixYCameraZYAxis = Vector3.Cross(Vector3.UnitY, fixYCameraZXAxis);
                            fixedYCameraMatrix.M11 = fixYCameraZYAxis.X;
                            fixedYCameraMatrix.M12 = fixYCameraZYAxis.Y;
                            fixedYCameraMatrix.M13 = fixYCameraZYAxis.Z;

                            Matrix globalTransform = GetGlobalTransform();
                            fixedYCameraMatrix.Translation = globalTransform.Translation;
                            globalTransform.Translation = Vector3.Zero;
                            _renderable.SetTransform(globalTransform * fixedYCameraMatrix);
                        }
                        break;
                    }
            }

            // Children attached to the renderable's attach points follow the new rotation only
            // after the renderable re-evaluates and the dirty flag reaches them.
            if (_faceToCamera != FaceToCameraType.None
                && _renderable.GetAttachPointNum() > 0 //存在关联点
                && GetChildNum() > 0)
            {
                _renderable.Evaluate();
                PropagateTransformDirty(true);
            }

            base.UpdateFaceToCamera(viewState);
        }

        public override void UpdatePositionToCamera(ViewState viewState)
        {
            // A bound actor gets its global transform first and the eye translation after, so its
            // global position acts as an offset from the camera. This replaces whatever transform
            // the facing step set.
            if (BindToCamera)
            {
                var cameraPos = viewState.eye;

                var globalTransform = GetGlobalTransform();
                var trans = Matrix.CreateTranslation(cameraPos.X, cameraPos.Y, cameraPos.Z);

                _renderable.SetTransform(globalTransform * trans);
            }
            // An actor facing the camera keeps the transform UpdateFaceToCamera gave it.
            else if (_faceToCamera == FaceToCameraType.None)
            {
                var globalTransform = GetGlobalTransform();
                _renderable.SetTransform(globalTransform);
            }

            base.UpdatePositionToCamera(viewState);
        }

        /// <summary>
        /// Single update task whose callback is bound to TaskExcuete in the constructor; GetTask
        /// returns this same instance every time.
        /// </summary>
        private UpdateTask ut = new UpdateTask();

        public
            RenderableActor(IRenderable renderable)
        {
            _renderable = renderable;
            _handle = null;
            _bindToCamera = false;
            ut.excute = TaskExcuete;
        }

        /// <summary>
        /// Per-frame work. A pending transform is pushed before Update so the renderable advances
        /// with its new placement. The visibility system is told about the move only when the actor
        /// is registered in a scene.
        /// </summary>
        public void TaskExcuete(float deltaTime, ViewState viewState)
        {
            if (_transformNeedUpdate)
            {
                _renderable.SetTransform(GetGlobalTransform());
            }

            _renderable.Update(deltaTime);

            if (_transformNeedUpdate
                && _handle != null
                && _scene != null)
            {
                _scene.VisibilitySystem.UpdatePrimitive(_handle);
            }

            // Cleared before the unconditional steps below, which run every frame whether or not
            // the transform changed: the renderable is evaluated, its render data refreshed and
            // the dirty flag propagated.
            _transformNeedUpdate = false;

            //渲染、可视关系、AABB

            _renderable.Evaluate();
            _renderable.UpdateRenderData(ref viewState);
            PropagateTransformDirty(true);
        }

        public override UpdateTask GetTask()
        {
            return ut;
        }

        public override void Update(float deltaTime, ViewState viewState)
        {
            base.Update(deltaTime, viewState);
        }

        public override int GetAttachPointNum()
        {
            return _renderable.GetAttachPointNum();
        }

        public override string GetAttachPointName(int index)
        {
            return _renderable.GetAttachPointName(index);
        }

        /// <summary>
        /// Linear search by name over the renderable's attach points; returns -1 when none matches.
        /// </summary>
        public override int GetAttachPointIndexByName(string attachPointName)
        {
            int attch_num = GetAttachPointNum();
            for (int i = 0; i < attch_num; ++i)
            {
                if (_renderable.GetAttachPointName(i) == attachPointName)
                {
                    return i;
                }
            }
            return -1;
        }

        public override void GetAABB(ref AABB aabb)
        {
            _renderable.GetAABB(out aabb);
        }

        /// <summary>
        /// Same search by ID; returns -1 when not found.
        /// </summary>
        public override int GetAttachPointIndexByID(int ID)
        {
            int attch_num = GetAttachPointNum();
            for (int i = 0; i < attch_num; ++i)
            {
                if (_renderable.GetAttachPointID(i) == ID)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A negative index stands for the actor itself, so the actor's global transform is
        /// returned; other indices are passed to the renderable.
        /// </summary>
        public override Microsoft.Xna.Framework.Matrix GetGlobalTransformByAttachPoint(int attachPointIndex)
        {
            if (attachPointIndex < 0)
                return GetGlobalTransform();

            return _renderable.GetAttachPointGlobalTransform(attachPointIndex);
        }

        /// <summary>
        /// Moves registration between visibility systems. The old handle is removed and dropped,
        /// and a new one is made when there is a new scene; leaving for no scene leaves the handle
        /// null.
        /// </summary>
        override public void OnSceneChange(Scene oldScene, Scene newScene)
        {
            // 处理vis；场景不一样了
            if (oldScene != null && _handle != null)
            {
                oldScene.VisibilitySystem.RemovePrimitive(_handle);
                _handle = null;
            }
            if (newScene != null)
            {
                _handle = newScene.VisibilitySystem.AddPrimitive(_renderable);
            }
        }

        public IRenderable GetRenderable()
        {
            return _renderable;
        }

        /// <summary>
        /// Enable state is set on both the renderable and the base actor, but IsEnabled reads only
        /// the renderable.
        /// </summary>
        override public void SetEnable(bool enable)
        {
            _renderable.SetEnable(enable);
            base.SetEnable(enable);
        }

        override public bool IsEnabled()
        {
            return _renderable.IsEnabled();
        }

        /// <summary>
        /// Clipped when the box classifies as Front against any one of the six frustum planes;
        /// checking stops at the first such plane.
        /// </summary>
        override public bool IsClipped(ViewState viewState)//处理裁剪
        {
            AABB aabb = new AABB();
            GetAABB(ref aabb);
            for (int i = 0; i < 6; ++i)
            {
                if (PlaneClipCode.Front == AABB.AABBClipPlane(ref aabb, ref viewState.frustum[i]))
                {
                    return true;
                }
            }
            return false;
        }


        private IRenderable _renderable;

        /// <summary>
        /// Null whenever the actor isn't in a scene; the reflection, underwater and light group
        /// methods below then do nothing or return false or 0.
        /// </summary>
        private IPrimitiveHandle _handle;

        override public bool IsVisible()
        {
            return _handle != null && _handle.IsVisible(1);
        }

        public bool IsReflectable()
        {
            return null != _handle && _handle.IsReflectable();
        }
        public void EnableReflect(bool enable)
        {
            if (null != _handle)
            {
                _handle.EnableReflect(enable);
            }
        }
	
        public bool IsUnderwater()
        {
            return null != _handle && _handle.IsUnderwater();
        }
        public void EnableUnderwater(bool enable)
        {
            if (null != _handle)
            {
                _handle.EnableUnderwater(enable);
            }
        }

        public uint  GetLitGroupFlags()
		{
			if(null != _handle)
			{
				return _handle.GetLitGroupFlags();
			}
			return 0;
		}

        /// <summary>
        /// Needs both a scene and a handle; otherwise the flags are dropped.
        /// </summary>
        public void SetLitGroupFlags(uint  flags)
		{
			if(null != _scene && null != _handle)
			{
				_scene.VisibilitySystem.SetPrimitiveLitGroups(_handle,flags);
			}
		}

        public IRenderable Renderable
        {
            get { return _renderable; }
        }
    }
}
