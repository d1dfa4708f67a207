namespace com.talrerex.HurricaneXOL.Engine
{
    /// <summary>The light "type" of an .sfx file (0..3); type 0 has colour only, no range.</summary>
    public enum LightType
    {
        Directional = 0,
        Point = 1,
        Project = 2,
        Cube = 3
    }
}
