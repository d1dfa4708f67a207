namespace com.talrerex.HurricaneXOL.Engine
{
    public enum LightCategory
    {
        POINT,
        LC_DIRECTIONAL,
        /// <summary>Ambient light filling a ball round its position.</summary>
        LC_GLOBE,
        /// <summary>Projected (spot) light.</summary>
        LC_SPOT
    }
}
