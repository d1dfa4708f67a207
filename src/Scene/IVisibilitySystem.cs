/*
 * Decides what is visible. Renderables, lights and reflection planes are added in exchange for
 * handles, which are passed back to update or remove them and to assign lit-group flags; a light's
 * flags can be marked exclusive. GetVisibleSet fills a VisibleSet2 for a view state and flags. The
 * system also holds global fog and wind settings and a virtual bound. IVisibilitySystemCreator
 * builds a system from a binary stream of a given file version.
 */
using System.IO;
using Engine.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public interface IVisibilitySystem
    {
        IPrimitiveHandle AddPrimitive(IRenderable renderable);
        void RemovePrimitive(IPrimitiveHandle handle);
        void UpdatePrimitive(IPrimitiveHandle handle);
        ILightHandle AddLight(ILight light);
        void RemoveLight(ILightHandle handle);
        void UpdateLight(ILightHandle handle);
        IReflectPlaneHandle AddReflectPlane(Plane plane);
        void RemoveReflectPlane(IReflectPlaneHandle handle);
        IReflectPlaneHandle GetReflectPlaneByName(string name);
        void SetPrimitiveLitGroups(IPrimitiveHandle handle, uint groupFlags);
        void SetLightLitGroups(ILightHandle handle, uint groupFlags, bool exclude);
        void GetVisibleSet(VisibleSet2 vs, ViewState viewState, uint flags);
        void Update(float deltaTime);
        void SetGlobalFog(bool enable, Vector4 color, float minDist, float maxDist);
        void GetGlobalFog(out bool enable, out Vector4 color, out float minDist, out float maxDist);
        void SetGlobalWind(bool enable, Vector4 windParams);
        void GetGlobalWind(out bool enable, out Vector4 windParams);

        void SetVirtualBound(ref Vector3 vMin, ref Vector3 vMax);
    }

    public interface IVisibilitySystemCreator
    {
        IVisibilitySystem CreateFromStream(BinaryReader reader, ResourceManager resMgr, float fileVersion);
    }
}
