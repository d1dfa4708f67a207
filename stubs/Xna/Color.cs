// Placeholder declarations for Microsoft.Xna.Framework.Graphics (XNA 3.1).
// Signatures follow XNA 3.1; members are added as the project's code needs them.
#pragma warning disable
using System;

namespace Microsoft.Xna.Framework.Graphics
{
    // ---------------- Color (in .Graphics in XNA 3.1; moved to Microsoft.Xna.Framework in 4.0) -------------
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public Color(Vector3 vector) => throw null;
        public Color(Vector4 vector) => throw null;
        public uint PackedValue { get => throw null; set => throw null; }
        public static Color White => throw null;
        public static Color Black => throw null;
        public static Color Cyan => throw null;

        public static bool operator ==(Color a, Color b) => throw null;
        public static bool operator !=(Color a, Color b) => throw null;
        public bool Equals(Color other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
    }
}
