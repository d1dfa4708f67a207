/*
 * A post-processing chain driven through integer handles. Callers resolve a parameter handle once,
 * by name or by name hash, then set or read typed values through it. Render targets are bound the
 * same way before Execute runs the chain on a DeviceManager. Single processes can be switched on
 * or off by name, and Recycle is also exposed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Animation;
using Engine.Base;
using Engine.Device;

namespace Engine.Scene
{
    public interface IPostProcessPipeline
    {
        int GetParameterHandleByName(string name);
        int GetParameterHandleByNameHash(int hashCode);

        void SetValue(int handle, int value);
        void SetValue(int handle, float value);
        void SetValue(int handle, Vector4 value);
        void SetValue(int handle, Matrix value);
        void SetValue(int handle, Vector4[] values);
        void SetValue(int handle, Matrix[] values);
        void SetValue(int handle, Texture value);
        void SetValue(int handle, string value);

        int GetValueInt(int handle);
        float GetValueFloat(int handle);
        Vector4 GetValueVector4(int handle);
        Matrix GetValueMatrix(int handle);
        Vector4[] GetValueVector4Array(int handle);
        Matrix[] GetValueMatrixArray(int handle);

        int GetRenderTargetHandleByName(string name);
        void SetRenderTarget(int handle, RenderTargetManager.IRenderTargetWrapper renderTarget);

        void Execute(DeviceManager devMgr);
        void EnableProcess(string processName, bool enable);
        void Recycle();
    }
}
