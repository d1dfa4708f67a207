using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public static class GaussianBlur
    {
        public const int GaussianFilterSize = 0;
        public static void CalGaussianOffsets(int textureSize, float[] offsets, int filterSize) => throw null;
        public static void CalGaussianWeights(Vector4[] weights, int count, float multiplier, int filterSize) => throw null;
    }
}
