using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Base
{
    public struct Sphere
    {
        public Vector3 center;
        public float radius;

        /// <summary>The plane's normal is taken to be unit length, as frustum planes are.</summary>
        public static PlaneClipCode SphereClipPlane(ref Sphere sphere, ref Plane plane)
        {
            float distance = Vector3.Dot(plane.Normal, sphere.center) + plane.D;
            if (distance < -sphere.radius)
            {
                return PlaneClipCode.All;
            }
            return distance >= sphere.radius ? PlaneClipCode.None : PlaneClipCode.Cross;
        }
    }
}
