using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public interface IDirectionalLight
    {
        Matrix ShadowMatrix { get; }

        float DepthBias { get; }

        /// <summary>Recomputes ShadowMatrix for the given view with lisPSM.</summary>
        void UpdateShadowMatrix(ViewState viewState, LisPSM lisPSM);
    }
}
