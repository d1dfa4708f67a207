/*
 * A light's handle, with reflect visibility, lit-group flags and exclusion, and a test for whether
 * it affects a primitive.
 */
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public interface ILightHandle
    {
        bool IsVisible(uint reflectID);
        ILight GetLight();
        bool IsAffact(IPrimitiveHandle primitive);
        uint GetLitGroupFlags();
        bool IsExcludeGroups();
    }
}
