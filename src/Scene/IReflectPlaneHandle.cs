/*
 * A reflection plane's handle in the visibility system. Besides the plane, a clip offset and a
 * name used for lookup, it carries the reflection scale and the blur level and multiplier. It also
 * holds water settings: attenuation factor and switch, depth color, underwater depth and water
 * amplifier. Getters mirror most of the setters.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;
using Engine.Device;

namespace Engine.Scene
{
    public interface IReflectPlaneHandle
    {
        void SetPlane(Plane plane);
        void GetReflectPlane(out Plane plane);
        void SetClipOffset(float offset);
        string GetName();
        void SetName(string name);

        Vector2 GetReflectScale();
        void SetReflectScale(Vector2 scale);
        void SetBlurLevel(int blurLevel);
        void SetBlurMultiplier(float multiplier);
        int GetBlurLevel();
        float GetBlurMultiplier();

        #region μÚ◊˜RipPlane …Ë÷√õ˜∏È
        void SetAttenuationFactor(Vector4 factor);
        void SetDepthColor(Vector3 color);
        void EnableAttenuation(bool enable);

        Vector4 GetAttenuationFactor();
        Vector3 GetDepthColor();
        bool IsAttenuationEnabled();
        float GetUnderwaterDepth();
        void SetWaterAmplifier(float amplifier);
        float GetWaterAmplifier();
        #endregion
    }
}
