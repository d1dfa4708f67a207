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
        /// bindingData[skin bone index] = the skeleton bone index that bone follows
        /// </summary>
        public int[] bindingData;

        /// <summary>
        /// inverseIndices[skeleton bone index] = the skin bone index bound to it, or -1
        /// </summary>
        public int[] inverseIndices;
    }
}
