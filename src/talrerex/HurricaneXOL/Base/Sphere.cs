using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Base
{
    public struct Sphere
    {
        public Vector3 center;
        public float radius;
        public static PlaneClipCode SphereClipPlane(ref Sphere sphere, ref Plane plane) => throw null;
    }
}
