/*
 * Interface of a light that can be placed, coloured, range-tested and updated; GetSphere returns a
 * Sphere that Sphere.SphereClipPlane can test against frustum planes.
 */
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public interface ILight
    {
        bool EnableShadow { get; set; }

        int GetDetailedTypeHandle();
        ulong GetLightCode();
        void GetLightColor(ref Vector4 color);
        void GetLightRange(ref float nearRange, ref float farRange);
        void GetLightVector(ref Vector4 vector);
        bool GetSphere(out Sphere sphere);
        bool IsAffact(AABB aabb);
        void SetColor(ref Vector3 color);
        void SetTransform(Matrix transform);
        void Update(float deltaTime);
    }
}
