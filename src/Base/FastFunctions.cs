using System;

namespace Engine.Base
{
    /// <summary>
    /// Random numbers and trigonometry for the effects. FastRand() and Rand are shared by all
    /// threads; FastRand(seed) is a pure function of the seed, so a particle keyed by its
    /// generation ID gets the same value on every frame.
    /// </summary>
    public class FastFunctions
    {
        private static readonly FastFunctions _instance = new FastFunctions();

        public static FastFunctions Instance { get { return _instance; } }

        /// <summary>Uniform in [0, 1).</summary>
        public float FastRand()
        {
            return Random.Shared.NextSingle();
        }

        /// <summary>Uniform in [0, 1), the same for the same seed on every run (any int seed).</summary>
        public float FastRand(int seed)
        {
            uint h = unchecked((uint)seed);
            h ^= h >> 16;
            h *= 0x7feb352du;
            h ^= h >> 15;
            h *= 0x846ca68bu;
            h ^= h >> 16;
            return (h >> 8) * (1.0f / 16777216.0f);
        }

        public float FastSin(float angle)
        {
            return (float)Math.Sin(angle);
        }

        public float FastCos(float angle)
        {
            return (float)Math.Cos(angle);
        }

        /// <summary>Normally distributed with mean 0 and standard deviation sigma (Box-Muller).</summary>
        public float NRandf(float sigma)
        {
            double u1 = 1.0 - Random.Shared.NextDouble();
            double u2 = Random.Shared.NextDouble();
            return (float)(sigma * Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }

        public Random Rand { get { return Random.Shared; } }
    }
}
