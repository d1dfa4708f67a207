namespace com.talrerex.HurricaneXOL.Base
{
    /// <summary>
    /// Where a volume lies against a plane: None = wholly on the positive side (nothing clipped),
    /// Cross = the plane cuts it, All = wholly on the negative side (all clipped). Front and BACK are
    /// the older callers' names for All.
    /// </summary>
    public enum PlaneClipCode
    {
        None,
        Cross,
        All,
        Front = All,
        BACK = All
    }

    /// <summary>
    /// Indices into a frustum written by Math3D.FrustumFromViewProjMatrix. PlaneLeft..PlaneFar are
    /// contiguous and cover all six planes; the near plane is index 1, as the renderables that take
    /// frustum[1] as their distance plane expect.
    /// </summary>
    public enum PlaneBits
    {
        PlaneLeft,
        PlaneNear,
        PlaneRight,
        PlaneBottom,
        PlaneTop,
        PlaneFar
    }

    /// <summary>The near plane's index, in PlaneBits order.</summary>
    public enum FRUSTUM_PLANE
    {
        FRUSTUM_PLANE_NEAR = PlaneBits.PlaneNear
    }
}
