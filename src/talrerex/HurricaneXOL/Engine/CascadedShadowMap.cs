using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Engine
{
    using com.talrerex.HurricaneXOL.Base;
    public class CascadedShadowMap
    {
        public float[] SplitPoints;
        public void calculateSplitPoints(int splitCount, float nearClip, float farClip, float lambda) => throw null;
        public void getShadowMatrix(ViewState viewState, AABB sceneBound, ref IDirectionalLight light, int splitIndex) => throw null;
    }
}
