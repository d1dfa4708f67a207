using System.Collections.Generic;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    /// <summary>
    /// A node of the actor tree: a name, user properties, a local transform and a global one
    /// (local * the parent's global, or * the parent's attach point), and the scene the tree
    /// hangs in. Children are kept in attach order.
    /// </summary>
    public class BaseActor : IActor
    {
        public BaseActor()
            : this(0)
        {
        }

        public BaseActor(int childCapacity)
        {
            _children = new List<BaseActor>(childCapacity);
        }

        /// <summary>
        /// Set whenever the global transform changes. Subclasses push the new transform to what
        /// they own (renderable, light) and clear it themselves.
        /// </summary>
        protected bool _transformNeedUpdate = true;
        protected Scene _scene;

        private List<BaseActor> _children;
        private BaseActor _parent;
        private int _attachPointIndex = -1;
        private string _name = "";
        private string _userProperties = "";
        private Matrix _localTransform = Matrix.Identity;
        private Matrix _globalTransform = Matrix.Identity;
        private bool _globalTransformDirty = true;
        private bool _boundDirty = true;
        private bool _enabled = true;

        /// <summary>
        /// Moves the actor under parent, at the end of its children. attachPointIndex names one of
        /// the parent's attach points; a negative or unknown index follows the parent itself. The
        /// actor and its subtree take the parent's scene.
        /// </summary>
        public virtual void AttachTo(IActor parent, int attachPointIndex)
        {
            BaseActor newParent = (BaseActor)parent;
            if (_parent != null)
            {
                _parent._children.Remove(this);
            }
            _parent = newParent;
            _attachPointIndex = attachPointIndex;
            if (newParent != null)
            {
                newParent._children.Add(this);
            }
            MarkTransformDirty();
            SetIScene(newParent != null ? newParent._scene : null);
        }

        /// <summary>
        /// The actor keeps its subtree and local transform, and leaves the scene with it.
        /// </summary>
        public virtual void DetachFromParent()
        {
            if (_parent == null)
            {
                return;
            }
            _parent._children.Remove(this);
            _parent = null;
            _attachPointIndex = -1;
            MarkTransformDirty();
            SetIScene(null);
        }

        public virtual IActor GetChild(int index)
        {
            return _children[index];
        }

        public virtual int GetChildNum()
        {
            return _children.Count;
        }

        /// <summary>
        /// Recomputed only after the actor or one of its ancestors moved. An actor's cache is
        /// written only by its own task, or on the main thread (see Update), so tasks running side
        /// by side never write the same cache.
        /// </summary>
        public virtual Matrix GetGlobalTransform()
        {
            if (_globalTransformDirty)
            {
                if (_parent == null)
                {
                    _globalTransform = _localTransform;
                }
                else if (_attachPointIndex >= 0 && _attachPointIndex < _parent.GetAttachPointNum())
                {
                    _globalTransform = _localTransform * _parent.GetGlobalTransformByAttachPoint(_attachPointIndex);
                }
                else
                {
                    _globalTransform = _localTransform * _parent.GetGlobalTransform();
                }
                _globalTransformDirty = false;
            }
            return _globalTransform;
        }

        public virtual string GetName()
        {
            return _name;
        }

        public virtual void SetName(string name)
        {
            _name = name;
        }

        /// <summary>
        /// A plain actor hands out no task; subclasses with work of their own return theirs.
        /// </summary>
        public virtual UpdateTask GetTask()
        {
            return null;
        }

        /// <summary>
        /// Gives the actor and its whole subtree the scene (null: no scene), calling OnSceneChange
        /// on each of them.
        /// </summary>
        public virtual void SetIScene(IScene scene)
        {
            Scene newScene = (Scene)scene;
            Scene oldScene = _scene;
            if (oldScene == newScene)
            {
                return;
            }
            _scene = newScene;
            OnSceneChange(oldScene, newScene);
            for (int i = 0; i < _children.Count; ++i)
            {
                _children[i].SetIScene(newScene);
            }
        }

        public virtual void SetLocalTransform(Matrix transform)
        {
            _localTransform = transform;
            MarkTransformDirty();
        }

        /// <summary>
        /// Scene.Update calls this on the main thread after the tasks of the actor's level and
        /// before the next level's tasks run, so refreshing the global transform here lets the
        /// children's tasks read it without writing it.
        /// </summary>
        public virtual void Update(float deltaTime, ViewState viewState)
        {
            GetGlobalTransform();
        }

        public virtual void UpdateFaceToCamera(ViewState viewState)
        {
            for (int i = 0; i < _children.Count; ++i)
            {
                _children[i].UpdateFaceToCamera(viewState);
            }
        }

        public virtual void UpdatePositionToCamera(ViewState viewState)
        {
            for (int i = 0; i < _children.Count; ++i)
            {
                _children[i].UpdatePositionToCamera(viewState);
            }
        }

        public string UserProperties
        {
            get { return _userProperties; }
            set { _userProperties = value; }
        }

        /// <summary>
        /// Called on each actor of a subtree that changes scene; either side may be null.
        /// </summary>
        public virtual void OnSceneChange(Scene oldScene, Scene newScene)
        {
        }

        /// <summary>
        /// A plain actor has nothing registered with the visibility system, so it is never seen.
        /// </summary>
        public virtual bool IsVisible()
        {
            return false;
        }

        public virtual bool IsEnabled()
        {
            return _enabled;
        }

        public virtual void SetEnable(bool enable)
        {
            _enabled = enable;
        }

        public virtual bool IsClipped(ViewState viewState)
        {
            return false;
        }

        /// <summary>
        /// A plain actor has no extent: the box is the point at its global position.
        /// </summary>
        public virtual void GetAABB(ref AABB aabb)
        {
            Vector3 position = GetGlobalTransform().Translation;
            aabb.min = position;
            aabb.max = position;
        }

        public virtual int GetAttachPointNum()
        {
            return 0;
        }

        public virtual string GetAttachPointName(int index)
        {
            return null;
        }

        public virtual int GetAttachPointIndexByName(string attachPointName)
        {
            return -1;
        }

        public virtual int GetAttachPointIndexByID(int id)
        {
            return -1;
        }

        public virtual Matrix GetGlobalTransformByAttachPoint(int attachPointIndex)
        {
            return GetGlobalTransform();
        }

        /// <summary>
        /// Sets (or clears) the transform flags of every actor below this one, not of this actor
        /// itself: a parent whose attach points moved calls it so its children follow.
        /// </summary>
        protected void PropagateTransformDirty(bool dirty)
        {
            for (int i = 0; i < _children.Count; ++i)
            {
                BaseActor child = _children[i];
                child._transformNeedUpdate = dirty;
                if (dirty)
                {
                    child._globalTransformDirty = true;
                    child._boundDirty = true;
                }
                child.PropagateTransformDirty(dirty);
            }
        }

        protected bool IsBoundDirty()
        {
            return _boundDirty;
        }

        protected void SetBoundDirty(bool dirty)
        {
            _boundDirty = dirty;
        }

        private void MarkTransformDirty()
        {
            _transformNeedUpdate = true;
            _globalTransformDirty = true;
            _boundDirty = true;
            PropagateTransformDirty(true);
        }
    }
}
