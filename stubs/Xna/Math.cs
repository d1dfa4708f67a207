// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework math types), written for this engine:
// only the members the engine calls. Conventions as in XNA: row vectors (v * M), right-handed,
// translation in M41..M43, Quaternion X,Y,Z,W with the Hamilton product.
using System;
using System.Globalization;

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

        public static Vector2 Zero => new Vector2(0f, 0f);
        public static Vector2 One => new Vector2(1f, 1f);
        public static Vector2 UnitX => new Vector2(1f, 0f);
        public static Vector2 UnitY => new Vector2(0f, 1f);

        public float Length() => MathF.Sqrt(X * X + Y * Y);

        public void Normalize()
        {
            float inv = 1f / Length();
            X *= inv;
            Y *= inv;
        }

        public static bool operator ==(Vector2 value1, Vector2 value2) => value1.X == value2.X && value1.Y == value2.Y;
        public static bool operator !=(Vector2 value1, Vector2 value2) => !(value1 == value2);
        public static Vector2 operator +(Vector2 value1, Vector2 value2) => new Vector2(value1.X + value2.X, value1.Y + value2.Y);
        public static Vector2 operator -(Vector2 value1, Vector2 value2) => new Vector2(value1.X - value2.X, value1.Y - value2.Y);
        public static Vector2 operator *(Vector2 value1, Vector2 value2) => new Vector2(value1.X * value2.X, value1.Y * value2.Y);
        public static Vector2 operator *(Vector2 value, float scaleFactor) => new Vector2(value.X * scaleFactor, value.Y * scaleFactor);
        public static Vector2 operator /(Vector2 value1, float divider) => value1 * (1f / divider);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 other && this == other;
        /// <summary>
        /// HashCode.Combine is seeded per process, so equal vectors hash differently from one run
        /// to the next, unlike XNA's fixed hashes. The same holds for every GetHashCode in this
        /// file.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1}}}", X, Y);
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

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public static Vector3 One => new Vector3(1f, 1f, 1f);
        public static Vector3 UnitX => new Vector3(1f, 0f, 0f);
        public static Vector3 UnitY => new Vector3(0f, 1f, 0f);
        public static Vector3 UnitZ => new Vector3(0f, 0f, 1f);

        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public void Normalize()
        {
            float inv = 1f / Length();
            X *= inv;
            Y *= inv;
            Z *= inv;
        }

        public static Vector3 Normalize(Vector3 value)
        {
            value.Normalize();
            return value;
        }

        public static void Normalize(ref Vector3 value, out Vector3 result) => result = Normalize(value);

        public static float DistanceSquared(Vector3 value1, Vector3 value2) => (value1 - value2).LengthSquared();
        public static float Dot(Vector3 vector1, Vector3 vector2) => vector1.X * vector2.X + vector1.Y * vector2.Y + vector1.Z * vector2.Z;
        public static void Dot(ref Vector3 vector1, ref Vector3 vector2, out float result) => result = Dot(vector1, vector2);

        public static Vector3 Cross(Vector3 vector1, Vector3 vector2)
        {
            return new Vector3(vector1.Y * vector2.Z - vector1.Z * vector2.Y,
                               vector1.Z * vector2.X - vector1.X * vector2.Z,
                               vector1.X * vector2.Y - vector1.Y * vector2.X);
        }

        public static void Cross(ref Vector3 vector1, ref Vector3 vector2, out Vector3 result) => result = Cross(vector1, vector2);

        /// <summary>position * matrix with w = 1; the result is not divided by w.</summary>
        public static Vector3 Transform(Vector3 position, Matrix matrix)
        {
            return new Vector3(position.X * matrix.M11 + position.Y * matrix.M21 + position.Z * matrix.M31 + matrix.M41,
                               position.X * matrix.M12 + position.Y * matrix.M22 + position.Z * matrix.M32 + matrix.M42,
                               position.X * matrix.M13 + position.Y * matrix.M23 + position.Z * matrix.M33 + matrix.M43);
        }

        /// <summary>normal * upper 3x3 of matrix (translation ignored).</summary>
        public static Vector3 TransformNormal(Vector3 normal, Matrix matrix)
        {
            return new Vector3(normal.X * matrix.M11 + normal.Y * matrix.M21 + normal.Z * matrix.M31,
                               normal.X * matrix.M12 + normal.Y * matrix.M22 + normal.Z * matrix.M32,
                               normal.X * matrix.M13 + normal.Y * matrix.M23 + normal.Z * matrix.M33);
        }

        public static void TransformNormal(ref Vector3 normal, ref Matrix matrix, out Vector3 result) => result = TransformNormal(normal, matrix);

        public static void Multiply(ref Vector3 value1, ref Vector3 value2, out Vector3 result)
        {
            result = new Vector3(value1.X * value2.X, value1.Y * value2.Y, value1.Z * value2.Z);
        }

        public static Vector3 operator -(Vector3 value) => new Vector3(-value.X, -value.Y, -value.Z);
        public static bool operator ==(Vector3 value1, Vector3 value2) => value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z;
        public static bool operator !=(Vector3 value1, Vector3 value2) => !(value1 == value2);
        public static Vector3 operator +(Vector3 value1, Vector3 value2) => new Vector3(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z);
        public static Vector3 operator -(Vector3 value1, Vector3 value2) => new Vector3(value1.X - value2.X, value1.Y - value2.Y, value1.Z - value2.Z);
        public static Vector3 operator *(Vector3 value, float scaleFactor) => new Vector3(value.X * scaleFactor, value.Y * scaleFactor, value.Z * scaleFactor);
        public static Vector3 operator /(Vector3 value, float divider) => value * (1f / divider);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z);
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

        public static Vector4 Zero => new Vector4(0f);
        public static Vector4 One => new Vector4(1f);

        public static bool operator ==(Vector4 value1, Vector4 value2) => value1.X == value2.X && value1.Y == value2.Y && value1.Z == value2.Z && value1.W == value2.W;
        public static bool operator !=(Vector4 value1, Vector4 value2) => !(value1 == value2);
        public static Vector4 operator +(Vector4 value1, Vector4 value2) => new Vector4(value1.X + value2.X, value1.Y + value2.Y, value1.Z + value2.Z, value1.W + value2.W);
        public static Vector4 operator *(Vector4 value1, float scaleFactor) => new Vector4(value1.X * scaleFactor, value1.Y * scaleFactor, value1.Z * scaleFactor, value1.W * scaleFactor);
        public static Vector4 operator /(Vector4 value1, float divider) => value1 * (1f / divider);
        public bool Equals(Vector4 other) => this == other;
        public override bool Equals(object obj) => obj is Vector4 other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W);
    }

    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

        public static Matrix Identity => new Matrix { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f };

        public Vector3 Up
        {
            get => new Vector3(M21, M22, M23);
            set { M21 = value.X; M22 = value.Y; M23 = value.Z; }
        }

        public Vector3 Right
        {
            get => new Vector3(M11, M12, M13);
            set { M11 = value.X; M12 = value.Y; M13 = value.Z; }
        }

        public Vector3 Translation
        {
            get => new Vector3(M41, M42, M43);
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        public static Matrix CreateTranslation(Vector3 position) => CreateTranslation(position.X, position.Y, position.Z);

        public static Matrix CreateTranslation(float xPosition, float yPosition, float zPosition)
        {
            Matrix result = Identity;
            result.M41 = xPosition;
            result.M42 = yPosition;
            result.M43 = zPosition;
            return result;
        }

        public static void CreateTranslation(float xPosition, float yPosition, float zPosition, out Matrix result)
        {
            result = CreateTranslation(xPosition, yPosition, zPosition);
        }

        public static void CreateScale(float xScale, float yScale, float zScale, out Matrix result)
        {
            result = new Matrix { M11 = xScale, M22 = yScale, M33 = zScale, M44 = 1f };
        }

        /// <summary>Positive radians turn +X toward +Y.</summary>
        public static Matrix CreateRotationZ(float radians)
        {
            float c = MathF.Cos(radians), s = MathF.Sin(radians);
            Matrix result = Identity;
            result.M11 = c;
            result.M12 = s;
            result.M21 = -s;
            result.M22 = c;
            return result;
        }

        /// <summary>Counter-clockwise about a unit axis for positive angles (the axis is not normalized).</summary>
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.CreateFromAxisAngle(axis, angle);
            CreateFromQuaternion(ref q, out Matrix result);
            return result;
        }

        public static void CreateFromQuaternion(ref Quaternion quaternion, out Matrix result)
        {
            float x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
            float xx = x * x, yy = y * y, zz = z * z;
            float xy = x * y, xz = x * z, yz = y * z, xw = x * w, yw = y * w, zw = z * w;
            result = new Matrix
            {
                M11 = 1f - 2f * (yy + zz), M12 = 2f * (xy + zw), M13 = 2f * (xz - yw),
                M21 = 2f * (xy - zw), M22 = 1f - 2f * (xx + zz), M23 = 2f * (yz + xw),
                M31 = 2f * (xz + yw), M32 = 2f * (yz - xw), M33 = 1f - 2f * (xx + yy),
                M44 = 1f
            };
        }

        public static Matrix Transpose(Matrix matrix)
        {
            return new Matrix
            {
                M11 = matrix.M11, M12 = matrix.M21, M13 = matrix.M31, M14 = matrix.M41,
                M21 = matrix.M12, M22 = matrix.M22, M23 = matrix.M32, M24 = matrix.M42,
                M31 = matrix.M13, M32 = matrix.M23, M33 = matrix.M33, M34 = matrix.M43,
                M41 = matrix.M14, M42 = matrix.M24, M43 = matrix.M34, M44 = matrix.M44
            };
        }

        public static Matrix Invert(Matrix matrix)
        {
            Invert(ref matrix, out Matrix result);
            return result;
        }

        /// <summary>General 4x4 inverse by cofactors (a singular matrix gives infinities / NaN).</summary>
        public static void Invert(ref Matrix matrix, out Matrix result)
        {
            float a = matrix.M11, b = matrix.M12, c = matrix.M13, d = matrix.M14;
            float e = matrix.M21, f = matrix.M22, g = matrix.M23, h = matrix.M24;
            float i = matrix.M31, j = matrix.M32, k = matrix.M33, l = matrix.M34;
            float m = matrix.M41, n = matrix.M42, o = matrix.M43, p = matrix.M44;

            // 2x2 minors of the lower two rows and of the upper two rows.
            float kp = k * p - l * o, jp = j * p - l * n, jo = j * o - k * n;
            float ip = i * p - l * m, io = i * o - k * m, in_ = i * n - j * m;
            float gh = c * h - d * g, fh = b * h - d * f, fg = b * g - c * f;
            float eh = a * h - d * e, eg = a * g - c * e, ef = a * f - b * e;

            float c11 = f * kp - g * jp + h * jo;
            float c12 = -(e * kp - g * ip + h * io);
            float c13 = e * jp - f * ip + h * in_;
            float c14 = -(e * jo - f * io + g * in_);
            float invDet = 1f / (a * c11 + b * c12 + c * c13 + d * c14);

            result.M11 = c11 * invDet;
            result.M21 = c12 * invDet;
            result.M31 = c13 * invDet;
            result.M41 = c14 * invDet;
            result.M12 = -(b * kp - c * jp + d * jo) * invDet;
            result.M22 = (a * kp - c * ip + d * io) * invDet;
            result.M32 = -(a * jp - b * ip + d * in_) * invDet;
            result.M42 = (a * jo - b * io + c * in_) * invDet;
            result.M13 = (n * gh - o * fh + p * fg) * invDet;
            result.M23 = -(m * gh - o * eh + p * eg) * invDet;
            result.M33 = (m * fh - n * eh + p * ef) * invDet;
            result.M43 = -(m * fg - n * eg + o * ef) * invDet;
            result.M14 = -(j * gh - k * fh + l * fg) * invDet;
            result.M24 = (i * gh - k * eh + l * eg) * invDet;
            result.M34 = -(i * fh - j * eh + l * ef) * invDet;
            result.M44 = (i * fg - j * eg + k * ef) * invDet;
        }

        public static bool operator ==(Matrix matrix1, Matrix matrix2)
        {
            return matrix1.M11 == matrix2.M11 && matrix1.M12 == matrix2.M12 && matrix1.M13 == matrix2.M13 && matrix1.M14 == matrix2.M14
                && matrix1.M21 == matrix2.M21 && matrix1.M22 == matrix2.M22 && matrix1.M23 == matrix2.M23 && matrix1.M24 == matrix2.M24
                && matrix1.M31 == matrix2.M31 && matrix1.M32 == matrix2.M32 && matrix1.M33 == matrix2.M33 && matrix1.M34 == matrix2.M34
                && matrix1.M41 == matrix2.M41 && matrix1.M42 == matrix2.M42 && matrix1.M43 == matrix2.M43 && matrix1.M44 == matrix2.M44;
        }

        public static bool operator !=(Matrix matrix1, Matrix matrix2) => !(matrix1 == matrix2);

        /// <summary>Row-major product: v * (A * B) == (v * A) * B.</summary>
        public static Matrix operator *(Matrix matrix1, Matrix matrix2)
        {
            Matrix a = matrix1, b = matrix2;
            return new Matrix
            {
                M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
                M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
                M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
                M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
                M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
                M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
                M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
                M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
                M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
                M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
                M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
                M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
                M41 = a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
                M42 = a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
                M43 = a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
                M44 = a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44
            };
        }

        public bool Equals(Matrix other) => this == other;
        public override bool Equals(object obj) => obj is Matrix other && this == other;

        public override int GetHashCode()
        {
            return HashCode.Combine(HashCode.Combine(M11, M12, M13, M14), HashCode.Combine(M21, M22, M23, M24),
                                    HashCode.Combine(M31, M32, M33, M34), HashCode.Combine(M41, M42, M43, M44));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture,
                "{{ {{M11:{0} M12:{1} M13:{2} M14:{3}}} {{M21:{4} M22:{5} M23:{6} M24:{7}}} {{M31:{8} M32:{9} M33:{10} M34:{11}}} {{M41:{12} M42:{13} M43:{14} M44:{15}}} }}",
                M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44);
        }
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

        public static Quaternion Identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Conjugate divided by the squared length.</summary>
        public static Quaternion Inverse(Quaternion quaternion)
        {
            float inv = 1f / Dot(quaternion, quaternion);
            return new Quaternion(-quaternion.X * inv, -quaternion.Y * inv, -quaternion.Z * inv, quaternion.W * inv);
        }

        /// <summary>Counter-clockwise about a unit axis for positive angles (the axis is not normalized).</summary>
        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float s = MathF.Sin(angle * 0.5f);
            return new Quaternion(axis.X * s, axis.Y * s, axis.Z * s, MathF.Cos(angle * 0.5f));
        }

        public static void CreateFromAxisAngle(ref Vector3 axis, float angle, out Quaternion result) => result = CreateFromAxisAngle(axis, angle);

        public static float Dot(Quaternion quaternion1, Quaternion quaternion2)
        {
            return quaternion1.X * quaternion2.X + quaternion1.Y * quaternion2.Y + quaternion1.Z * quaternion2.Z + quaternion1.W * quaternion2.W;
        }

        /// <summary>Spherical interpolation along the shorter arc.</summary>
        public static Quaternion Slerp(Quaternion quaternion1, Quaternion quaternion2, float amount)
        {
            float cos = Dot(quaternion1, quaternion2);
            float sign = 1f;
            if (cos < 0f)
            {
                cos = -cos;
                sign = -1f;
            }
            float w1, w2;
            if (cos > 0.999999f)
            {
                // Nearly the same rotation: linear blend avoids dividing by sin(0).
                w1 = 1f - amount;
                w2 = amount;
            }
            else
            {
                float theta = MathF.Acos(cos);
                float invSin = 1f / MathF.Sin(theta);
                w1 = MathF.Sin((1f - amount) * theta) * invSin;
                w2 = MathF.Sin(amount * theta) * invSin;
            }
            w2 *= sign;
            return new Quaternion(w1 * quaternion1.X + w2 * quaternion2.X, w1 * quaternion1.Y + w2 * quaternion2.Y,
                                  w1 * quaternion1.Z + w2 * quaternion2.Z, w1 * quaternion1.W + w2 * quaternion2.W);
        }

        /// <summary>Linear blend along the shorter arc, normalized.</summary>
        public static Quaternion Lerp(Quaternion quaternion1, Quaternion quaternion2, float amount)
        {
            float w1 = 1f - amount;
            float w2 = Dot(quaternion1, quaternion2) < 0f ? -amount : amount;
            Quaternion result = new Quaternion(w1 * quaternion1.X + w2 * quaternion2.X, w1 * quaternion1.Y + w2 * quaternion2.Y,
                                               w1 * quaternion1.Z + w2 * quaternion2.Z, w1 * quaternion1.W + w2 * quaternion2.W);
            float inv = 1f / MathF.Sqrt(Dot(result, result));
            result.X *= inv;
            result.Y *= inv;
            result.Z *= inv;
            result.W *= inv;
            return result;
        }

        public static bool operator ==(Quaternion quaternion1, Quaternion quaternion2)
        {
            return quaternion1.X == quaternion2.X && quaternion1.Y == quaternion2.Y && quaternion1.Z == quaternion2.Z && quaternion1.W == quaternion2.W;
        }

        public static bool operator !=(Quaternion quaternion1, Quaternion quaternion2) => !(quaternion1 == quaternion2);

        /// <summary>Hamilton product: applied to a vector, quaternion2 rotates first, then quaternion1.</summary>
        public static Quaternion operator *(Quaternion quaternion1, Quaternion quaternion2)
        {
            Quaternion a = quaternion1, b = quaternion2;
            return new Quaternion(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                                  a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                                  a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                                  a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
        }

        public bool Equals(Quaternion other) => this == other;
        public override bool Equals(object obj) => obj is Quaternion other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2} W:{3}}}", X, Y, Z, W);
    }

    [Serializable]
    public struct Plane : IEquatable<Plane>
    {
        public Vector3 Normal;
        public float D;

        /// <summary>Normal = (a, b, c), D = d, as given (not normalized).</summary>
        public Plane(float a, float b, float c, float d)
        {
            Normal = new Vector3(a, b, c);
            D = d;
        }

        public static bool operator ==(Plane lhs, Plane rhs) => lhs.Normal == rhs.Normal && lhs.D == rhs.D;
        public static bool operator !=(Plane lhs, Plane rhs) => !(lhs == rhs);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane other && this == other;
        public override int GetHashCode() => HashCode.Combine(Normal, D);
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{Normal:{0} D:{1}}}", Normal, D);
    }

    public static class MathHelper
    {
        public const float PiOver2 = 1.570796f;
        public const float PiOver4 = 0.7853982f;
        public const float TwoPi = 6.283185f;
        public static float Max(float value1, float value2) => value1 > value2 ? value1 : value2;
        public static float Min(float value1, float value2) => value1 < value2 ? value1 : value2;
        public static float ToRadians(float degrees) => degrees * (MathF.PI / 180f);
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

        public static bool operator ==(Rectangle a, Rectangle b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);
        public bool Equals(Rectangle other) => this == other;
        public override bool Equals(object obj) => obj is Rectangle other && this == other;
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    }
}
