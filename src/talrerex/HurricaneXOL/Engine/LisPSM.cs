using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class LisPSM
    {
        public void CalculateShadowMatrix(ViewState viewState, ref Vector3 lightDirection, ref Matrix shadowMatrix) => throw null;
    }
}
