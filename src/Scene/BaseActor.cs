using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class BaseActor : IActor
    {
        public BaseActor() => throw null;
        public BaseActor(int childCapacity) => throw null;
        protected bool _transformNeedUpdate;
        protected Scene _scene;
        public virtual void AttachTo(IActor parent, int attachPointIndex) => throw null;
        public virtual void DetachFromParent() => throw null;
        public virtual IActor GetChild(int index) => throw null;
        public virtual int GetChildNum() => throw null;
        public virtual Matrix GetGlobalTransform() => throw null;
        public virtual string GetName() => throw null;
        public virtual void SetName(string name) => throw null;
        public virtual UpdateTask GetTask() => throw null;
        public virtual void SetIScene(IScene scene) => throw null;
        public virtual void SetLocalTransform(Matrix transform) => throw null;
        public virtual void Update(float deltaTime, ViewState viewState) => throw null;
        public virtual void UpdateFaceToCamera(ViewState viewState) => throw null;
        public virtual void UpdatePositionToCamera(ViewState viewState) => throw null;
        public string UserProperties { get => throw null; set => throw null; }

        public virtual void OnSceneChange(Scene oldScene, Scene newScene) => throw null;
        public virtual bool IsVisible() => throw null;
        public virtual bool IsEnabled() => throw null;
        public virtual void SetEnable(bool enable) => throw null;
        public virtual bool IsClipped(ViewState viewState) => throw null;
        public virtual void GetAABB(ref AABB aabb) => throw null;
        public virtual int GetAttachPointNum() => throw null;
        public virtual string GetAttachPointName(int index) => throw null;
        public virtual int GetAttachPointIndexByName(string attachPointName) => throw null;
        public virtual int GetAttachPointIndexByID(int id) => throw null;
        public virtual Matrix GetGlobalTransformByAttachPoint(int attachPointIndex) => throw null;
        protected void PropagateTransformDirty(bool dirty) => throw null;
        protected bool IsBoundDirty() => throw null;
        protected void SetBoundDirty(bool dirty) => throw null;
    }
}
