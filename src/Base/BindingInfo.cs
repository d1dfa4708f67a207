namespace Engine.Base
{
    /// <summary>
    /// the binding info of skinmesh verts
    /// each vertex may depend on more then one bone
    /// </summary>
    public class BindingInfo : UniqueObject
    {
        /// <summary>
        /// Both arrays are filled in by the code that builds them; nothing is allocated here.
        /// </summary>
        public BindingInfo()
        {
        }

        /// <summary>
        ///  bindingInfo[i], where i = n2 * boneNum + boneId
        ///  value == 0 indicates vert[n2] is relative to bone[boneId]
        /// </summary>
        public int[] bindingData;

        /// <summary>
        /// inverseBindingInfo[i], where i = n * maxNBonesPerVert + j
        ///   value indicates bone id, bone id = inverseBindingData[i] - 1
        /// </summary>
        public int[] inverseIndices;
    }
}
