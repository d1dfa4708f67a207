using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Base
{
    public enum PlaneClipCode
    {
        None,
        Cross,
        All,
        Front = All,
        BACK = All
    }

    public enum PlaneBits
    {
        PlaneLeft,
        PlaneFar
    }

    public enum FRUSTUM_PLANE
    {
        FRUSTUM_PLANE_NEAR
    }
}
