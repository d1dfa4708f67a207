/*
 * Extends ILight with a call that uploads the light's parameters through a device manager.
 */
using com.talrerex.HurricaneXOL.Engine;
using Microsoft.Xna.Framework;

namespace Engine.Scene.Light
{
    public interface ILightEx :ILight
    {
        void UploadParameters(Engine.Device.DeviceManager devMgr);
    }
}
