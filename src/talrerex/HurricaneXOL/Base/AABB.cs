using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Base
{
    public struct AABB
    {
        public Vector3 min;
        public Vector3 max;
        public static PlaneClipCode AABBClipPlane(ref AABB aabb, ref Plane plane) => throw null;
    }
}
