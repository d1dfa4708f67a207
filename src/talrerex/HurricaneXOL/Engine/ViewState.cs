using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;

    /// <summary>
    /// What a camera sees this frame. Fields are public because callers pass them by ref;
    /// EngineX.BuildViewStateFromCameraState fills one from a camera.
    /// </summary>
    public class ViewState
    {
        public Vector3 eye;
        public Vector3 dir;
        public Vector3 up;
        public Matrix view;
        public Matrix proj;
        public Matrix viewProj;
        public Matrix invView;
        public Matrix invViewProj;
        public float fovy;
        public float aspect;
        public Vector2 clipRange;
        /// <summary>Six planes in PlaneBits order, normals pointing inside.</summary>
        public Plane[] frustum = new Plane[6];
        public Vector3 billboardLeftZAlign;
        public Vector3 billboardLeft;
        public Vector3 billboardUp;
        public Matrix faceToCamera;

        /// <summary>
        /// Fills result with source seen in the mirror plane: eye, dir and up reflected, the
        /// projection kept, everything derived from them recomputed. With mirrorImage the view is
        /// the source view of the reflected world, so a point on the plane lands on the same pixel in
        /// both views and a reflection map can be read at the screen position (the winding of
        /// triangles turns over); without it the view is the ordinary camera at the reflected eye,
        /// whose picture is that reflection turned left to right. faceToCamera is kept from source:
        /// actors face the real camera and the mirror shows them so.
        /// </summary>
        public static void ViewStateFromReflect(ViewState result, ViewState source, Plane plane, bool mirrorImage)
        {
            float inverseLength = 1.0f / plane.Normal.Length();
            Vector3 n = plane.Normal * inverseLength;
            float d = plane.D * inverseLength;

            result.eye = source.eye - n * (2.0f * (Vector3.Dot(n, source.eye) + d));
            result.dir = source.dir - n * (2.0f * Vector3.Dot(n, source.dir));
            result.up = source.up - n * (2.0f * Vector3.Dot(n, source.up));
            result.proj = source.proj;
            result.fovy = source.fovy;
            result.aspect = source.aspect;
            result.faceToCamera = source.faceToCamera;

            if (mirrorImage)
            {
                Matrix reflection = Matrix.Identity;
                reflection.M11 = 1.0f - 2.0f * n.X * n.X;
                reflection.M12 = reflection.M21 = -2.0f * n.X * n.Y;
                reflection.M13 = reflection.M31 = -2.0f * n.X * n.Z;
                reflection.M22 = 1.0f - 2.0f * n.Y * n.Y;
                reflection.M23 = reflection.M32 = -2.0f * n.Y * n.Z;
                reflection.M33 = 1.0f - 2.0f * n.Z * n.Z;
                reflection.M41 = -2.0f * d * n.X;
                reflection.M42 = -2.0f * d * n.Y;
                reflection.M43 = -2.0f * d * n.Z;
                result.view = reflection * source.view;
            }
            else
            {
                result.view = Math3D.MatrixFromCameraRH(result.eye, result.dir, result.up);
            }

            result.viewProj = result.view * result.proj;
            Matrix.Invert(ref result.view, out result.invView);
            Matrix.Invert(ref result.viewProj, out result.invViewProj);
            Math3D.GetClipRangeFromPerspectiveMatrix(ref result.clipRange, ref result.proj);
            Math3D.FrustumFromViewProjMatrix(result.frustum, result.viewProj);
            Math3D.BilloardVectorsFromCamera(ref result.billboardLeftZAlign, ref result.billboardLeft, ref result.billboardUp,
                result.up, result.dir);
        }
    }
}
