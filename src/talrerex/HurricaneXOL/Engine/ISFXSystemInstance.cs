/*
 * Instance activated and deactivated whole or per named node, updated each frame, exposing Vector3
 * data through handles looked up from IDs.
 */
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    public interface ISFXSystemInstance
    {
        void Activate();
        void ActiveNode(string nodeName, bool active);
        void Deactivate();
        bool GetData(int handle, ref Vector3 value);
        int GetDataHandleByID(int id);
        bool IsActive { get; }

        void SetData(int handle, Vector3 value);
        void Update(float deltaTime, ViewState viewState);
    }
}
