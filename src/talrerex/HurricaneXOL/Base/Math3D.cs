using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Base
{
    public static class Math3D
    {
        public static Quaternion IdentityQuaternion;
        public static Plane ZeroPlane;
        public static Matrix ShadowProjectionBiasMatrix;
        public static Matrix ProjectionBiasMatrix;
        public static void AABBFromFrustumMatrix(ref AABB aabb, ref Matrix frustumMatrix) => throw null;
        public static void AABBFromTransformedAABB(ref AABB result, AABB source, Matrix transform) => throw null;
        public static bool AABBIntersectTest(AABB a, AABB b) => throw null;
        public static Vector4 AxisAngleFromQuaternion(Quaternion q) => throw null;
        public static void BilloardVectorsFromCamera(ref Vector3 leftZAlign, ref Vector3 left, ref Vector3 up, Vector3 cameraUp, Vector3 cameraDir) => throw null;
        public static void ConvertAmbientCube(Vector4[] source, Color[] destination) => throw null;
        public static void FrustumFromViewProjMatrix(Plane[] frustum, Matrix viewProj) => throw null;
        public static void GetClipRangeFromPerspectiveMatrix(ref Vector2 clipRange, ref Matrix proj) => throw null;
        public static void MatrixDecomposeToScale(ref Matrix matrix, ref Vector3 scale) => throw null;
        public static Matrix MatrixFromCameraRH(Vector3 eye, Vector3 dir, Vector3 up) => throw null;
        public static Matrix MatrixFromPRS(Vector3 position, Quaternion rotation, Vector3 scale) => throw null;
        public static void MatrixFromPRS(ref Matrix result, ref Vector3 position, ref Quaternion rotation, ref Vector3 scale) => throw null;
        public static Matrix MatrixLookAtRH(Vector3 eye, Vector3 at, Vector3 up) => throw null;
        public static Matrix MatrixPerspectiveFovRH(float fovy, float aspect, float zn, float zf) => throw null;
        public static float NormalizeAngle(float angle) => throw null;
        public static float PlaneSignedDistance(ref Plane plane, ref Vector3 point) => throw null;
        public static Plane PlaneTransform(Plane plane, Matrix matrix) => throw null;
        public static Plane PlaneTransform2(ref Plane plane, ref Matrix matrix) => throw null;
        public static Matrix SetRotationV0V1(Vector3 v0, Vector3 v1) => throw null;
        public static void SphereFromAABB(ref Sphere sphere, ref Vector3 max, ref Vector3 min) => throw null;
        public static Vector3 SphereRandom(float radius) => throw null;
        public static bool Vector3Alike(ref Vector3 a, ref Vector3 b) => throw null;
        public static Vector3 Vector3TransformCoord(Vector3 v, Matrix m) => throw null;
        public static void Vector3TransformCoord(ref Vector3 v, ref Matrix m, ref Vector3 result) => throw null;
    }
}
