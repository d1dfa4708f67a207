namespace Engine.Scene
{
    /// <summary>
    /// The billboard modes: each one fixes one axis and turns toward the camera along another.
    /// </summary>
    public enum FaceToCameraType
    {
        None,
        Camera,
        FixZCameraX,     // fix Z, camera X
        FixZCameraY,     // fix Z, camera Y
        FixXCameraY,     // fix X, camera Y
        FixXCameraZ,     // fix X, camera Z
        FixYCameraX,     // fix Y, camera X
        FixYCameraZ,     // fix Y, camera Z
    }
}
