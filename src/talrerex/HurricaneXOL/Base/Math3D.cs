using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Base
{
    /// <summary>
    /// Math helpers in XNA's conventions: row vectors (v * M), right-handed, translation in
    /// M41..M43, view space looking down -Z, projected depth 0..1. A plane (a, b, c, d) holds the
    /// points with dot(n, p) + d = 0; its positive side is where that sum is positive.
    /// </summary>
    public static class Math3D
    {
        /// <summary>Fields, not properties: callers pass them by ref.</summary>
        public static Quaternion IdentityQuaternion = new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);
        public static Plane ZeroPlane = new Plane();

        /// <summary>
        /// Maps a shadow map's clip coordinates to texture coordinates: x -1..1 to u 0..1, y -1..1
        /// to v 1..0 (v runs down the texture), depth and w unchanged.
        /// </summary>
        public static Matrix ShadowProjectionBiasMatrix = ClipToTextureMatrix();

        /// <summary>The same mapping for a projector's texture lookup.</summary>
        public static Matrix ProjectionBiasMatrix = ClipToTextureMatrix();

        private const float AlikeEpsilon = 0.0001f;
        private const float ParallelEpsilon = 0.000001f;

        private static Matrix ClipToTextureMatrix()
        {
            Matrix m = Matrix.Identity;
            m.M11 = 0.5f;
            m.M22 = -0.5f;
            m.M41 = 0.5f;
            m.M42 = 0.5f;
            return m;
        }

        /// <summary>
        /// The box around the frustum that frustumMatrix projects to the clip volume
        /// (x, y -1..1, depth 0..1); the box lies in the space the matrix transforms from.
        /// </summary>
        public static void AABBFromFrustumMatrix(ref AABB aabb, ref Matrix frustumMatrix)
        {
            Matrix inverse;
            Matrix.Invert(ref frustumMatrix, out inverse);
            aabb.min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            aabb.max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; ++i)
            {
                float x = (i & 1) == 0 ? -1.0f : 1.0f;
                float y = (i & 2) == 0 ? -1.0f : 1.0f;
                float z = (i & 4) == 0 ? 0.0f : 1.0f;
                float w = x * inverse.M14 + y * inverse.M24 + z * inverse.M34 + inverse.M44;
                Vector3 corner = new Vector3(
                    (x * inverse.M11 + y * inverse.M21 + z * inverse.M31 + inverse.M41) / w,
                    (x * inverse.M12 + y * inverse.M22 + z * inverse.M32 + inverse.M42) / w,
                    (x * inverse.M13 + y * inverse.M23 + z * inverse.M33 + inverse.M43) / w);
                Grow(ref aabb, ref corner);
            }
        }

        /// <summary>The box around source after an affine transform.</summary>
        public static void AABBFromTransformedAABB(ref AABB result, AABB source, Matrix transform)
        {
            Vector3 center = Vector3.Transform((source.max + source.min) * 0.5f, transform);
            Vector3 e = (source.max - source.min) * 0.5f;
            Vector3 extent = new Vector3(
                Math.Abs(transform.M11) * e.X + Math.Abs(transform.M21) * e.Y + Math.Abs(transform.M31) * e.Z,
                Math.Abs(transform.M12) * e.X + Math.Abs(transform.M22) * e.Y + Math.Abs(transform.M32) * e.Z,
                Math.Abs(transform.M13) * e.X + Math.Abs(transform.M23) * e.Y + Math.Abs(transform.M33) * e.Z);
            result.min = center - extent;
            result.max = center + extent;
        }

        /// <summary>True when the boxes overlap or touch.</summary>
        public static bool AABBIntersectTest(AABB a, AABB b)
        {
            return a.min.X <= b.max.X && b.min.X <= a.max.X
                && a.min.Y <= b.max.Y && b.min.Y <= a.max.Y
                && a.min.Z <= b.max.Z && b.min.Z <= a.max.Z;
        }

        /// <summary>
        /// Unit axis in X, Y, Z and the angle (0..pi, the shorter way round) in W; a rotation of
        /// about nothing gives the X axis and angle 0.
        /// </summary>
        public static Vector4 AxisAngleFromQuaternion(Quaternion q)
        {
            float length = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            float sign = q.W < 0.0f ? -1.0f / length : 1.0f / length;
            float w = Math.Min(1.0f, q.W * sign);
            float s = (float)Math.Sqrt(Math.Max(0.0f, 1.0f - w * w));
            if (s < ParallelEpsilon)
            {
                return new Vector4(1.0f, 0.0f, 0.0f, 0.0f);
            }
            float k = sign / s;
            return new Vector4(q.X * k, q.Y * k, q.Z * k, 2.0f * (float)Math.Acos(w));
        }

        /// <summary>
        /// left = up x -dir (the camera's +X, named as EngineX names it), up made square to the view
        /// direction, and leftZAlign = left kept horizontal (Z is the world's up) for sprites that
        /// turn about the Z axis only.
        /// </summary>
        public static void BilloardVectorsFromCamera(ref Vector3 leftZAlign, ref Vector3 left, ref Vector3 up, Vector3 cameraUp, Vector3 cameraDir)
        {
            Vector3 back = -Vector3.Normalize(cameraDir);
            left = Vector3.Normalize(Vector3.Cross(cameraUp, back));
            up = Vector3.Cross(back, left);
            Vector3 flat = new Vector3(left.X, left.Y, 0.0f);
            leftZAlign = flat.LengthSquared() > ParallelEpsilon ? Vector3.Normalize(flat) : left;
        }

        /// <summary>
        /// Unpacks the six ambient cube colours into the Vector4 array the effect takes (0..1 per
        /// channel). The first argument is written, the second read.
        /// </summary>
        public static void ConvertAmbientCube(Vector4[] destination, Color[] source)
        {
            int count = Math.Min(destination.Length, source.Length);
            for (int i = 0; i < count; ++i)
            {
                uint packed = source[i].PackedValue;
                destination[i] = new Vector4((packed >> 16) & 0xFF, (packed >> 8) & 0xFF, packed & 0xFF, packed >> 24) / 255.0f;
            }
        }

        /// <summary>
        /// Writes the six planes of the view volume of viewProj in PlaneBits order (left, near,
        /// right, bottom, top, far), unit normals pointing into the volume.
        /// </summary>
        public static void FrustumFromViewProjMatrix(Plane[] frustum, Matrix viewProj)
        {
            Matrix m = viewProj;
            SetPlane(ref frustum[(int)PlaneBits.PlaneLeft], m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41);
            SetPlane(ref frustum[(int)PlaneBits.PlaneNear], m.M13, m.M23, m.M33, m.M43);
            SetPlane(ref frustum[(int)PlaneBits.PlaneRight], m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41);
            SetPlane(ref frustum[(int)PlaneBits.PlaneBottom], m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42);
            SetPlane(ref frustum[(int)PlaneBits.PlaneTop], m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42);
            SetPlane(ref frustum[(int)PlaneBits.PlaneFar], m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43);
        }

        /// <summary>(near, far) of a projection made as MatrixPerspectiveFovRH makes it.</summary>
        public static void GetClipRangeFromPerspectiveMatrix(ref Vector2 clipRange, ref Matrix proj)
        {
            clipRange.X = proj.M43 / proj.M33;
            clipRange.Y = proj.M43 / (proj.M33 + 1.0f);
        }

        /// <summary>The scale on each axis: the lengths of the first three rows.</summary>
        public static void MatrixDecomposeToScale(ref Matrix matrix, ref Vector3 scale)
        {
            scale.X = (float)Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12 + matrix.M13 * matrix.M13);
            scale.Y = (float)Math.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22 + matrix.M23 * matrix.M23);
            scale.Z = (float)Math.Sqrt(matrix.M31 * matrix.M31 + matrix.M32 * matrix.M32 + matrix.M33 * matrix.M33);
        }

        /// <summary>
        /// View matrix of a camera at eye looking along dir: the eye goes to the origin, dir to -Z,
        /// up to the +Y side of the YZ plane.
        /// </summary>
        public static Matrix MatrixFromCameraRH(Vector3 eye, Vector3 dir, Vector3 up)
        {
            Vector3 zAxis = -Vector3.Normalize(dir);
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(up, zAxis));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            Matrix m;
            m.M11 = xAxis.X; m.M12 = yAxis.X; m.M13 = zAxis.X; m.M14 = 0.0f;
            m.M21 = xAxis.Y; m.M22 = yAxis.Y; m.M23 = zAxis.Y; m.M24 = 0.0f;
            m.M31 = xAxis.Z; m.M32 = yAxis.Z; m.M33 = zAxis.Z; m.M34 = 0.0f;
            m.M41 = -Vector3.Dot(xAxis, eye);
            m.M42 = -Vector3.Dot(yAxis, eye);
            m.M43 = -Vector3.Dot(zAxis, eye);
            m.M44 = 1.0f;
            return m;
        }

        /// <summary>Scale, then rotate, then translate (row vectors).</summary>
        public static Matrix MatrixFromPRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Matrix result = new Matrix();
            MatrixFromPRS(ref result, ref position, ref rotation, ref scale);
            return result;
        }

        public static void MatrixFromPRS(ref Matrix result, ref Vector3 position, ref Quaternion rotation, ref Vector3 scale)
        {
            Matrix r;
            Matrix.CreateFromQuaternion(ref rotation, out r);
            result.M11 = r.M11 * scale.X; result.M12 = r.M12 * scale.X; result.M13 = r.M13 * scale.X; result.M14 = 0.0f;
            result.M21 = r.M21 * scale.Y; result.M22 = r.M22 * scale.Y; result.M23 = r.M23 * scale.Y; result.M24 = 0.0f;
            result.M31 = r.M31 * scale.Z; result.M32 = r.M32 * scale.Z; result.M33 = r.M33 * scale.Z; result.M34 = 0.0f;
            result.M41 = position.X; result.M42 = position.Y; result.M43 = position.Z; result.M44 = 1.0f;
        }

        public static Matrix MatrixLookAtRH(Vector3 eye, Vector3 at, Vector3 up)
        {
            return MatrixFromCameraRH(eye, at - eye, up);
        }

        /// <summary>View depth -zn..-zf maps to 0..1; w is the view distance.</summary>
        public static Matrix MatrixPerspectiveFovRH(float fovy, float aspect, float zn, float zf)
        {
            float yScale = 1.0f / (float)Math.Tan(fovy * 0.5f);
            Matrix m = new Matrix();
            m.M11 = yScale / aspect;
            m.M22 = yScale;
            m.M33 = zf / (zn - zf);
            m.M34 = -1.0f;
            m.M43 = zn * zf / (zn - zf);
            return m;
        }

        /// <summary>The same angle in -pi..pi.</summary>
        public static float NormalizeAngle(float angle)
        {
            return (float)Math.IEEERemainder(angle, 2.0 * Math.PI);
        }

        public static float PlaneSignedDistance(ref Plane plane, ref Vector3 point)
        {
            return Vector3.Dot(plane.Normal, point) + plane.D;
        }

        /// <summary>
        /// The plane carried along by matrix: points p on the plane give points p * matrix on the
        /// result. The inverse transpose is taken here.
        /// </summary>
        public static Plane PlaneTransform(Plane plane, Matrix matrix)
        {
            Matrix inverse;
            Matrix.Invert(ref matrix, out inverse);
            Matrix inverseTranspose = Matrix.Transpose(inverse);
            return PlaneTransform2(ref plane, ref inverseTranspose);
        }

        /// <summary>
        /// The plane as a row 4-vector times matrix, which the caller has already made the inverse
        /// transpose of the point transform.
        /// </summary>
        public static Plane PlaneTransform2(ref Plane plane, ref Matrix matrix)
        {
            Vector3 n = plane.Normal;
            float d = plane.D;
            return new Plane(
                n.X * matrix.M11 + n.Y * matrix.M21 + n.Z * matrix.M31 + d * matrix.M41,
                n.X * matrix.M12 + n.Y * matrix.M22 + n.Z * matrix.M32 + d * matrix.M42,
                n.X * matrix.M13 + n.Y * matrix.M23 + n.Z * matrix.M33 + d * matrix.M43,
                n.X * matrix.M14 + n.Y * matrix.M24 + n.Z * matrix.M34 + d * matrix.M44);
        }

        /// <summary>The shortest rotation taking direction v0 onto direction v1 (v0 * M ~ v1).</summary>
        public static Matrix SetRotationV0V1(Vector3 v0, Vector3 v1)
        {
            Vector3 from = Vector3.Normalize(v0);
            Vector3 to = Vector3.Normalize(v1);
            float cos = Math.Max(-1.0f, Math.Min(1.0f, Vector3.Dot(from, to)));
            Vector3 axis = Vector3.Cross(from, to);
            if (axis.LengthSquared() < ParallelEpsilon)
            {
                if (cos > 0.0f)
                {
                    return Matrix.Identity;
                }
                // Opposite directions: half a turn about any axis square to v0.
                axis = Vector3.Cross(from, Math.Abs(from.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY);
            }
            return Matrix.CreateFromAxisAngle(Vector3.Normalize(axis), (float)Math.Acos(cos));
        }

        public static void SphereFromAABB(ref Sphere sphere, ref Vector3 max, ref Vector3 min)
        {
            sphere.center = (max + min) * 0.5f;
            sphere.radius = (max - min).Length() * 0.5f;
        }

        /// <summary>A point spread evenly over the ball of the given radius round the origin.</summary>
        public static Vector3 SphereRandom(float radius)
        {
            Vector3 v;
            do
            {
                v = new Vector3(
                    (float)Random.Shared.NextDouble() * 2.0f - 1.0f,
                    (float)Random.Shared.NextDouble() * 2.0f - 1.0f,
                    (float)Random.Shared.NextDouble() * 2.0f - 1.0f);
            }
            while (v.LengthSquared() > 1.0f);
            return v * radius;
        }

        public static bool Vector3Alike(ref Vector3 a, ref Vector3 b)
        {
            return Math.Abs(a.X - b.X) < AlikeEpsilon && Math.Abs(a.Y - b.Y) < AlikeEpsilon && Math.Abs(a.Z - b.Z) < AlikeEpsilon;
        }

        /// <summary>v * m with the divide by w.</summary>
        public static Vector3 Vector3TransformCoord(Vector3 v, Matrix m)
        {
            Vector3 result = new Vector3();
            Vector3TransformCoord(ref v, ref m, ref result);
            return result;
        }

        public static void Vector3TransformCoord(ref Vector3 v, ref Matrix m, ref Vector3 result)
        {
            float w = v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + m.M44;
            float x = (v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41) / w;
            float y = (v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42) / w;
            float z = (v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43) / w;
            result.X = x;
            result.Y = y;
            result.Z = z;
        }

        private static void SetPlane(ref Plane plane, float a, float b, float c, float d)
        {
            float inverseLength = 1.0f / (float)Math.Sqrt(a * a + b * b + c * c);
            plane.Normal = new Vector3(a * inverseLength, b * inverseLength, c * inverseLength);
            plane.D = d * inverseLength;
        }

        private static void Grow(ref AABB aabb, ref Vector3 point)
        {
            aabb.min.X = Math.Min(aabb.min.X, point.X);
            aabb.min.Y = Math.Min(aabb.min.Y, point.Y);
            aabb.min.Z = Math.Min(aabb.min.Z, point.Z);
            aabb.max.X = Math.Max(aabb.max.X, point.X);
            aabb.max.Y = Math.Max(aabb.max.Y, point.Y);
            aabb.max.Z = Math.Max(aabb.max.Z, point.Z);
        }
    }
}
