using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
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
