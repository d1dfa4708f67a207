// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework.Graphics.Color, which lives in the Graphics
// namespace in 3.1), written for this engine: only the members the engine calls.
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>Bytes R, G, B, A packed as 0xAARRGGBB (B in the lowest byte).</summary>
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        private uint _packedValue;

        /// <summary>Components 0..1 (clamped, rounded); A = 255.</summary>
        public Color(Vector3 vector)
        {
            _packedValue = Pack(vector.X, vector.Y, vector.Z, 1f);
        }

        /// <summary>Components 0..1 (clamped, rounded); A from W.</summary>
        public Color(Vector4 vector)
        {
            _packedValue = Pack(vector.X, vector.Y, vector.Z, vector.W);
        }

        public uint PackedValue { get => _packedValue; set => _packedValue = value; }
        public static Color White => new Color { _packedValue = 0xFFFFFFFF };
        public static Color Black => new Color { _packedValue = 0xFF000000 };
        public static Color Cyan => new Color { _packedValue = 0xFF00FFFF };

        public static bool operator ==(Color a, Color b) => a._packedValue == b._packedValue;
        public static bool operator !=(Color a, Color b) => a._packedValue != b._packedValue;
        public bool Equals(Color other) => _packedValue == other._packedValue;
        public override bool Equals(object obj) => obj is Color other && _packedValue == other._packedValue;
        public override int GetHashCode() => _packedValue.GetHashCode();

        private static uint Pack(float r, float g, float b, float a)
        {
            return (ToByte(a) << 24) | (ToByte(r) << 16) | (ToByte(g) << 8) | ToByte(b);
        }

        private static uint ToByte(float value)
        {
            return (uint)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);
        }
    }
}
