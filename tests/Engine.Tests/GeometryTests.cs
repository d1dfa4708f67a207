using System;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Scene;
using Microsoft.Xna.Framework;
using Xunit;

namespace Engine.Tests
{
    public class GeometryTests
    {
        // The engine's camera: Z is up, looking along +X from (1, 2, 3), clipping 1..100.
        private static readonly Vector3 Eye = new Vector3(1, 2, 3);
        private static readonly Vector3 Dir = Vector3.UnitX;
        private static readonly Vector3 Up = Vector3.UnitZ;

        private static Matrix ViewProj()
        {
            return Math3D.MatrixFromCameraRH(Eye, Dir, Up) * Math3D.MatrixPerspectiveFovRH(MathHelper.PiOver4, 4.0f / 3.0f, 1.0f, 100.0f);
        }

        private static bool Inside(Plane[] frustum, Vector3 p)
        {
            foreach (Plane plane in frustum)
            {
                Plane q = plane;
                if (Math3D.PlaneSignedDistance(ref q, ref p) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        [Fact]
        public void CameraMatrixIsRightHandedAndProjectionMapsNearFarToZeroOne()
        {
            Matrix view = Math3D.MatrixFromCameraRH(Eye, Dir, Up);
            Matrix proj = Math3D.MatrixPerspectiveFovRH(MathHelper.PiOver4, 4.0f / 3.0f, 1.0f, 100.0f);

            Assert.True(Vector3.Transform(Eye, view).Length() < 1e-5f);
            Vector3 ahead = Vector3.Transform(Eye + Dir * 10, view);
            Assert.Equal(-10.0f, ahead.Z, 4);
            Assert.Equal(1.0f, Vector3.Transform(Eye + Up, view).Y, 4);

            Assert.Equal(0.0f, Math3D.Vector3TransformCoord(Eye + Dir * 1.0f, view * proj).Z, 4);
            Assert.Equal(1.0f, Math3D.Vector3TransformCoord(Eye + Dir * 100.0f, view * proj).Z, 4);
            Vector2 clipRange = new Vector2();
            Math3D.GetClipRangeFromPerspectiveMatrix(ref clipRange, ref proj);
            Assert.Equal(1.0f, clipRange.X, 3);
            Assert.Equal(100.0f, clipRange.Y, 2);
        }

        [Fact]
        public void FrustumPlanesPointInside()
        {
            Plane[] frustum = new Plane[6];
            Math3D.FrustumFromViewProjMatrix(frustum, ViewProj());

            Assert.True(Inside(frustum, Eye + Dir * 10));
            Vector3 behind = Eye - Dir * 10;
            Assert.True(Math3D.PlaneSignedDistance(ref frustum[(int)FRUSTUM_PLANE.FRUSTUM_PLANE_NEAR], ref behind) < 0);
            Assert.False(Inside(frustum, Eye + Dir * 10 + Vector3.UnitY * 100));
            Assert.False(Inside(frustum, Eye + Dir * 150));
            // RenderPipeline reads the near distance as minus the eye's distance to the near plane.
            Vector3 eye = Eye;
            Assert.Equal(-1.0f, Math3D.PlaneSignedDistance(ref frustum[(int)FRUSTUM_PLANE.FRUSTUM_PLANE_NEAR], ref eye), 3);
        }

        [Fact]
        public void BoxAndSphereClipAgainstPlane()
        {
            Plane ground = new Plane(0, 0, 1, 0);
            AABB above = new AABB { min = new Vector3(-1, -1, 1), max = new Vector3(1, 1, 2) };
            AABB across = new AABB { min = new Vector3(-1, -1, -1), max = new Vector3(1, 1, 2) };
            AABB below = new AABB { min = new Vector3(-1, -1, -3), max = new Vector3(1, 1, -2) };
            Assert.Equal(PlaneClipCode.None, AABB.AABBClipPlane(ref above, ref ground));
            Assert.Equal(PlaneClipCode.Cross, AABB.AABBClipPlane(ref across, ref ground));
            Assert.Equal(PlaneClipCode.All, AABB.AABBClipPlane(ref below, ref ground));

            Sphere high = new Sphere { center = new Vector3(5, 0, 2), radius = 1 };
            Sphere middle = new Sphere { center = new Vector3(5, 0, 0.5f), radius = 1 };
            Sphere low = new Sphere { center = new Vector3(5, 0, -2), radius = 1 };
            Assert.Equal(PlaneClipCode.None, Sphere.SphereClipPlane(ref high, ref ground));
            Assert.Equal(PlaneClipCode.Cross, Sphere.SphereClipPlane(ref middle, ref ground));
            Assert.Equal(PlaneClipCode.All, Sphere.SphereClipPlane(ref low, ref ground));
        }

        [Fact]
        public void PRSScalesThenRotatesThenTranslates()
        {
            Quaternion quarterTurnZ = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.PiOver2);
            Matrix m = Math3D.MatrixFromPRS(new Vector3(10, 0, 0), quarterTurnZ, new Vector3(2, 1, 1));

            Vector3 p = Vector3.Transform(Vector3.UnitX, m);

            Assert.Equal(10.0f, p.X, 4);
            Assert.Equal(2.0f, p.Y, 4);
            Assert.Equal(0.0f, p.Z, 4);
        }

        [Fact]
        public void ShadowMatrixCoversTheViewAndTheCastersTowardTheLight()
        {
            ViewState viewState = new ViewState { eye = Eye, dir = Dir, up = Up };
            viewState.view = Math3D.MatrixFromCameraRH(Eye, Dir, Up);
            viewState.proj = Math3D.MatrixPerspectiveFovRH(MathHelper.PiOver4, 4.0f / 3.0f, 1.0f, 100.0f);
            viewState.viewProj = viewState.view * viewState.proj;
            DirectionalLight sun = new DirectionalLight();
            IDirectionalLight light = sun;
            CascadedShadowMap csm = new CascadedShadowMap();
            AABB scene = new AABB { min = new Vector3(-200, -200, -10), max = new Vector3(200, 200, 300) };

            csm.calculateSplitPoints(1, 1.0f, 100.0f, 0.95f);
            csm.getShadowMatrix(viewState, scene, ref light, 0);

            Assert.Equal(new[] { 1.0f, 100.0f }, csm.SplitPoints);
            // The sun shines straight down (-Z): a seen point lies inside the map, a caster high
            // above it still in front of the map's near depth.
            Vector3 seen = Math3D.Vector3TransformCoord(Eye + Dir * 50, light.ShadowMatrix);
            Vector3 caster = Math3D.Vector3TransformCoord(Eye + Dir * 50 + Up * 250, light.ShadowMatrix);
            Assert.InRange(seen.X, -1.0f, 1.0f);
            Assert.InRange(seen.Y, -1.0f, 1.0f);
            Assert.InRange(seen.Z, 0.0f, 1.0f);
            Assert.InRange(caster.Z, 0.0f, seen.Z);
            // The bias takes the map's top-left clip corner to texture (0, 0).
            Vector3 topLeft = Math3D.Vector3TransformCoord(new Vector3(-1, 1, 0), Math3D.ShadowProjectionBiasMatrix);
            Assert.Equal(new Vector3(0, 0, 0), topLeft);
        }
    }
}
