using System;
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Base
{
    public struct AABB
    {
        public Vector3 min;
        public Vector3 max;

        /// <summary>
        /// Compares the box with the plane through its centre and its extent projected on the plane
        /// normal. A box touching the plane from the positive side counts as None.
        /// </summary>
        public static PlaneClipCode AABBClipPlane(ref AABB aabb, ref Plane plane)
        {
            Vector3 center = (aabb.max + aabb.min) * 0.5f;
            Vector3 extent = (aabb.max - aabb.min) * 0.5f;
            float distance = Vector3.Dot(plane.Normal, center) + plane.D;
            float radius = Math.Abs(plane.Normal.X) * extent.X + Math.Abs(plane.Normal.Y) * extent.Y
                + Math.Abs(plane.Normal.Z) * extent.Z;
            if (distance + radius < 0.0f)
            {
                return PlaneClipCode.All;
            }
            return distance - radius >= 0.0f ? PlaneClipCode.None : PlaneClipCode.Cross;
        }
    }
}
