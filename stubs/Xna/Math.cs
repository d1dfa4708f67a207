// Placeholder declarations for Microsoft.Xna.Framework (XNA 3.1).
// Math types are stubbed with their full XNA 3.1 public API (signatures as in XNA 3.1) so that
// overload resolution is faithful; the usage report lists only what the code actually uses.
#pragma warning disable
using System;

namespace Microsoft.Xna.Framework
{


    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero => throw null;
        public static Vector2 One => throw null;
        public static Vector2 UnitX => throw null;
        public static Vector2 UnitY => throw null;

        public float Length() => throw null;
        public void Normalize() => throw null;
        public static bool operator ==(Vector2 value1, Vector2 value2) => throw null;
        public static bool operator !=(Vector2 value1, Vector2 value2) => throw null;
        public static Vector2 operator +(Vector2 value1, Vector2 value2) => throw null;
        public static Vector2 operator -(Vector2 value1, Vector2 value2) => throw null;
        public static Vector2 operator *(Vector2 value1, Vector2 value2) => throw null;
        public static Vector2 operator *(Vector2 value, float scaleFactor) => throw null;
        public static Vector2 operator /(Vector2 value1, float divider) => throw null;
        public bool Equals(Vector2 other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3(float value)
        {
            X = Y = Z = value;
        }

        public Vector3(Vector2 value, float z)
        {
            X = value.X;
            Y = value.Y;
            Z = z;
        }

        public static Vector3 Zero => throw null;
        public static Vector3 One => throw null;
        public static Vector3 UnitX => throw null;
        public static Vector3 UnitY => throw null;
        public static Vector3 UnitZ => throw null;

        public float Length() => throw null;
        public float LengthSquared() => throw null;
        public void Normalize() => throw null;
        public static Vector3 Normalize(Vector3 value) => throw null;
        public static void Normalize(ref Vector3 value, out Vector3 result) => throw null;
        public static float DistanceSquared(Vector3 value1, Vector3 value2) => throw null;
        public static float Dot(Vector3 vector1, Vector3 vector2) => throw null;
        public static void Dot(ref Vector3 vector1, ref Vector3 vector2, out float result) => throw null;
        public static Vector3 Cross(Vector3 vector1, Vector3 vector2) => throw null;
        public static void Cross(ref Vector3 vector1, ref Vector3 vector2, out Vector3 result) => throw null;
        public static Vector3 Transform(Vector3 position, Matrix matrix) => throw null;
        public static Vector3 TransformNormal(Vector3 normal, Matrix matrix) => throw null;
        public static void TransformNormal(ref Vector3 normal, ref Matrix matrix, out Vector3 result) => throw null;
        public static void Multiply(ref Vector3 value1, ref Vector3 value2, out Vector3 result) => throw null;
        public static Vector3 operator -(Vector3 value) => throw null;
        public static bool operator ==(Vector3 value1, Vector3 value2) => throw null;
        public static bool operator !=(Vector3 value1, Vector3 value2) => throw null;
        public static Vector3 operator +(Vector3 value1, Vector3 value2) => throw null;
        public static Vector3 operator -(Vector3 value1, Vector3 value2) => throw null;
        public static Vector3 operator *(Vector3 value, float scaleFactor) => throw null;
        public static Vector3 operator /(Vector3 value, float divider) => throw null;
        public bool Equals(Vector3 other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }

    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public Vector4(Vector2 value, float z, float w)
        {
            X = value.X;
            Y = value.Y;
            Z = z;
            W = w;
        }

        public Vector4(Vector3 value, float w)
        {
            X = value.X;
            Y = value.Y;
            Z = value.Z;
            W = w;
        }

        public Vector4(float value)
        {
            X = Y = Z = W = value;
        }

        public static Vector4 Zero => throw null;
        public static Vector4 One => throw null;

        public static bool operator ==(Vector4 value1, Vector4 value2) => throw null;
        public static bool operator !=(Vector4 value1, Vector4 value2) => throw null;
        public static Vector4 operator +(Vector4 value1, Vector4 value2) => throw null;
        public static Vector4 operator *(Vector4 value1, float scaleFactor) => throw null;
        public static Vector4 operator /(Vector4 value1, float divider) => throw null;
        public bool Equals(Vector4 other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }

    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
        public static Matrix Identity => throw null;
        public Vector3 Up { get => throw null; set => throw null; }
        public Vector3 Right { get => throw null; set => throw null; }
        public Vector3 Translation { get => throw null; set => throw null; }

        public static Matrix CreateTranslation(Vector3 position) => throw null;
        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition) => throw null;
        public static void CreateTranslation(float xPosition, float yPosition, float zPosition, out Matrix result) => throw null;
        public static void CreateScale(float xScale, float yScale, float zScale, out Matrix result) => throw null;
        public static Matrix CreateRotationZ(float radians) => throw null;
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) => throw null;
        public static void CreateFromQuaternion(ref Quaternion quaternion, out Matrix result) => throw null;
        public static Matrix Transpose(Matrix matrix) => throw null;
        public static Matrix Invert(Matrix matrix) => throw null;
        public static void Invert(ref Matrix matrix, out Matrix result) => throw null;
        public static bool operator ==(Matrix matrix1, Matrix matrix2) => throw null;
        public static bool operator !=(Matrix matrix1, Matrix matrix2) => throw null;
        public static Matrix operator *(Matrix matrix1, Matrix matrix2) => throw null;
        public bool Equals(Matrix other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static Quaternion Identity => throw null;

        public static Quaternion Inverse(Quaternion quaternion) => throw null;
        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle) => throw null;
        public static void CreateFromAxisAngle(ref Vector3 axis, float angle, out Quaternion result) => throw null;
        public static float Dot(Quaternion quaternion1, Quaternion quaternion2) => throw null;
        public static Quaternion Slerp(Quaternion quaternion1, Quaternion quaternion2, float amount) => throw null;
        public static Quaternion Lerp(Quaternion quaternion1, Quaternion quaternion2, float amount) => throw null;
        public static bool operator ==(Quaternion quaternion1, Quaternion quaternion2) => throw null;
        public static bool operator !=(Quaternion quaternion1, Quaternion quaternion2) => throw null;
        public static Quaternion operator *(Quaternion quaternion1, Quaternion quaternion2) => throw null;
        public bool Equals(Quaternion other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }

    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Vector3 Normal;
        public float D;
        public Plane(float a, float b, float c, float d) => throw null;
        public static bool operator ==(Plane lhs, Plane rhs) => throw null;
        public static bool operator !=(Plane lhs, Plane rhs) => throw null;
        public bool Equals(Plane other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
        public override string ToString() => throw null;
    }



    public static class MathHelper
    {
        public const float PiOver2 = 1.570796f;
        public const float PiOver4 = 0.7853982f;
        public const float TwoPi = 6.283185f;
        public static float Max(float value1, float value2) => throw null;
        public static float Min(float value1, float value2) => throw null;
        public static float ToRadians(float degrees) => throw null;
    }


    [Serializable]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public static bool operator ==(Rectangle a, Rectangle b) => throw null;
        public static bool operator !=(Rectangle a, Rectangle b) => throw null;
        public bool Equals(Rectangle other) => throw null;
        public override bool Equals(object obj) => throw null;
        public override int GetHashCode() => throw null;
    }
}
