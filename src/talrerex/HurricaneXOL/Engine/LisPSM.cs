using System;
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;

    /// <summary>
    /// Shadow matrix of a directional light: an orthographic projection along the light fitted to
    /// the box, in light space, round the view's frustum. Depth runs 0 on the side toward the light
    /// to 1 away from it.
    /// </summary>
    public class LisPSM
    {
        /// <summary>
        /// The scene's bound. When it has volume, the shadow volume reaches toward the light to take
        /// in every caster inside it, and is trimmed to it elsewhere; a box without volume (as a
        /// scene that set none has) is not used.
        /// </summary>
        public AABB SceneBound;

        /// <summary>Writes shadowMatrix: world to the shadow map's clip space (view times projection).</summary>
        public void CalculateShadowMatrix(ViewState viewState, ref Vector3 lightDirection, ref Matrix shadowMatrix)
        {
            Vector3 dir = Vector3.Normalize(lightDirection);
            Vector3 upHint = Math.Abs(dir.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
            Matrix lightView = Math3D.MatrixFromCameraRH(Vector3.Zero, dir, upHint);

            Matrix lightToClip = Matrix.Invert(lightView) * viewState.viewProj;
            AABB box = new AABB();
            Math3D.AABBFromFrustumMatrix(ref box, ref lightToClip);

            if (SceneBound.max.X > SceneBound.min.X && SceneBound.max.Y > SceneBound.min.Y && SceneBound.max.Z > SceneBound.min.Z)
            {
                AABB scene = new AABB();
                Math3D.AABBFromTransformedAABB(ref scene, SceneBound, lightView);
                // The light looks down -Z: casters between it and the view have larger Z.
                box.max.Z = Math.Max(box.max.Z, scene.max.Z);
                AABB trimmed = box;
                trimmed.min.X = Math.Max(box.min.X, scene.min.X);
                trimmed.min.Y = Math.Max(box.min.Y, scene.min.Y);
                trimmed.min.Z = Math.Max(box.min.Z, scene.min.Z);
                trimmed.max.X = Math.Min(box.max.X, scene.max.X);
                trimmed.max.Y = Math.Min(box.max.Y, scene.max.Y);
                if (trimmed.max.X > trimmed.min.X && trimmed.max.Y > trimmed.min.Y && trimmed.max.Z > trimmed.min.Z)
                {
                    box = trimmed;
                }
            }

            float width = Math.Max(box.max.X - box.min.X, 0.0001f);
            float height = Math.Max(box.max.Y - box.min.Y, 0.0001f);
            float depth = Math.Max(box.max.Z - box.min.Z, 0.0001f);
            Matrix ortho = Matrix.Identity;
            ortho.M11 = 2.0f / width;
            ortho.M22 = 2.0f / height;
            ortho.M33 = -1.0f / depth;
            ortho.M41 = -(box.max.X + box.min.X) / width;
            ortho.M42 = -(box.max.Y + box.min.Y) / height;
            ortho.M43 = box.max.Z / depth;
            shadowMatrix = lightView * ortho;
        }
    }
}
