using Microsoft.Xna.Framework;

namespace com.talrerex.HurricaneXOL.Engine
{
    public interface IDirectionalLight
    {
        Matrix ShadowMatrix { get; }

        float DepthBias { get; }

        /// <summary>Recomputes ShadowMatrix for the given view with lisPSM.</summary>
        void UpdateShadowMatrix(ViewState viewState, LisPSM lisPSM);
    }
}
