namespace com.talrerex.HurricaneXOL.Engine
{
    /// <summary>
    /// The package a file would come from. Files are loose on disk, so it does not change where
    /// FileSystem looks.
    /// </summary>
    public enum PackingOptions
    {
        Any,
        BINARY,
        ItemData,
        Material,
        MediaCustom,
        ModelData,
        PACKINGOPTION_COMMON,
        POT_PLAIN_FILE,
        Packed,
        PostScript,
        Skeleton,
        SmallPackage,
        Engine
    }
}
