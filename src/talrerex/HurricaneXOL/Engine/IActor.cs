/*
 * Interface of an actor: a named node attached to a parent at an attach-point index, with
 * children, a transform and per-frame updates against a ViewState.
 */
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    public interface IActor
    {
        void AttachTo(IActor parent, int attachPointIndex);
        IActor GetChild(int index);
        int GetChildNum();
        Matrix GetGlobalTransform();
        string GetName();
        /// <summary>
        /// The UpdateTask's DoExecute runs its delegate, or does nothing if none is set.
        /// </summary>
        UpdateTask GetTask();
        void SetIScene(IScene scene);
        void SetLocalTransform(Matrix transform);
        void SetName(string name);
        void Update(float deltaTime, ViewState viewState);
        void UpdateFaceToCamera(ViewState viewState);
        void UpdatePositionToCamera(ViewState viewState);
        string UserProperties { get; set; }
    }
}
