/*
 * A renderable's handle in the visibility system, holding its reflection plane and reflect flag,
 * lightmap ID, lit-group flags and underwater state.
 */
using Engine.Base;

namespace Engine.Scene
{
    public interface IPrimitiveHandle
    {
        bool IsVisible(uint reflectID);
        IRenderable GetRenderable();
        IReflectPlaneHandle GetReflectPlaneHandle();
        void SetReflectPlaneHandle(IReflectPlaneHandle handle);
        void EnableReflect(bool enable);
        bool IsReflectable();
        int GetLightmapID();
        void SetLightmapID(int lightmapID);
        uint GetLitGroupFlags();
        void EnableUnderwater(bool enable);
        bool IsUnderwater();
    }
}
