using System;
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{

    /// <summary>
    /// Taps of a separable Gaussian blur: filterSize taps (odd) centred on the pixel, one texel
    /// apart, with standard deviation (filterSize + 1) / 4 texels (1, 1.5 and 2 for 3, 5 and 7
    /// taps).
    /// </summary>
    public static class GaussianBlur
    {
        /// <summary>The largest filter (taps) the blur effects take; weight arrays have this length.</summary>
        public const int GaussianFilterSize = 7;

        /// <summary>Texture-coordinate offsets of the taps along one axis of a textureSize-texel texture.</summary>
        public static void CalGaussianOffsets(int textureSize, float[] offsets, int filterSize)
        {
            int half = filterSize / 2;
            for (int i = 0; i < filterSize; ++i)
            {
                offsets[i] = (float)(i - half) / textureSize;
            }
        }

        /// <summary>
        /// Weights summing to one; the first channelCount components of each weight (3: RGB) are
        /// also multiplied by multiplier, the others are not. Entries past filterSize are zeroed.
        /// </summary>
        public static void CalGaussianWeights(Vector4[] weights, int channelCount, float multiplier, int filterSize)
        {
            int half = filterSize / 2;
            float sigma = (filterSize + 1) * 0.25f;
            float sum = 0.0f;
            for (int i = 0; i < filterSize; ++i)
            {
                float x = i - half;
                float g = (float)Math.Exp(-x * x / (2.0f * sigma * sigma));
                weights[i] = new Vector4(g);
                sum += g;
            }
            for (int i = 0; i < filterSize; ++i)
            {
                float g = weights[i].X / sum;
                float scaled = g * multiplier;
                weights[i] = new Vector4(channelCount > 0 ? scaled : g, channelCount > 1 ? scaled : g,
                    channelCount > 2 ? scaled : g, channelCount > 3 ? scaled : g);
            }
            for (int i = filterSize; i < weights.Length; ++i)
            {
                weights[i] = Vector4.Zero;
            }
        }
    }
}
