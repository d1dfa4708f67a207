using System;
using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;

    /// <summary>Splits the view depth into slices and fits a directional light's shadow map to each.</summary>
    public class CascadedShadowMap
    {
        /// <summary>View distances of the slice bounds: [0] is the near clip, [splitCount] the far clip.</summary>
        public float[] SplitPoints = new float[0];

        private ViewState _slice = new ViewState();
        private LisPSM _lisPSM = new LisPSM();

        /// <summary>
        /// The practical split scheme: each bound blends the logarithmic split (weight lambda) with
        /// the uniform one.
        /// </summary>
        public void calculateSplitPoints(int splitCount, float nearClip, float farClip, float lambda)
        {
            if (SplitPoints.Length != splitCount + 1)
            {
                SplitPoints = new float[splitCount + 1];
            }
            for (int i = 0; i <= splitCount; ++i)
            {
                float f = (float)i / splitCount;
                float logSplit = nearClip * (float)Math.Pow(farClip / nearClip, f);
                float uniformSplit = nearClip + (farClip - nearClip) * f;
                SplitPoints[i] = lambda * logSplit + (1.0f - lambda) * uniformSplit;
            }
            SplitPoints[0] = nearClip;
            SplitPoints[splitCount] = farClip;
        }

        /// <summary>
        /// Fits the light's shadow matrix (light.ShadowMatrix afterwards) to the slice splitIndex of
        /// the view, taking in the casters of sceneBound that lie toward the light.
        /// </summary>
        public void getShadowMatrix(ViewState viewState, AABB sceneBound, ref IDirectionalLight light, int splitIndex)
        {
            float near = SplitPoints[splitIndex];
            float far = SplitPoints[splitIndex + 1];

            _slice.eye = viewState.eye;
            _slice.dir = viewState.dir;
            _slice.up = viewState.up;
            _slice.view = viewState.view;
            _slice.invView = viewState.invView;
            _slice.fovy = viewState.fovy;
            _slice.aspect = viewState.aspect;
            _slice.proj = viewState.proj;
            _slice.proj.M33 = far / (near - far);
            _slice.proj.M43 = near * far / (near - far);
            _slice.clipRange = new Vector2(near, far);
            _slice.viewProj = _slice.view * _slice.proj;
            Matrix.Invert(ref _slice.viewProj, out _slice.invViewProj);
            Math3D.FrustumFromViewProjMatrix(_slice.frustum, _slice.viewProj);

            _lisPSM.SceneBound = sceneBound;
            light.UpdateShadowMatrix(_slice, _lisPSM);
        }
    }
}
