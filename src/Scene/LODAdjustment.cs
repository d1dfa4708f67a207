/*
 * Plain holder of a distance offset and scale for LOD distances.
 */
namespace Engine.Scene
{
    /// <summary>
    /// 一个用来描述lod距离的缩放和偏移的
    /// </summary>
    public class LODAdjustment{
        public float distOffset;
        public float distScale;
    }
}
