using System;
using System.IO;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Base
{
    public class FastFunctions
    {
        public static FastFunctions Instance => throw null;

        public float FastRand() => throw null;
        public float FastRand(int seed) => throw null;
        public float FastSin(float angle) => throw null;
        public float FastCos(float angle) => throw null;
        public float NRandf(float sigma) => throw null;
        public Random Rand => throw null;
    }
}
