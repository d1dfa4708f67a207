namespace com.talrerex.HurricaneXOL.Engine
{
    public class Flags
    {
        /// <summary>
        /// Bits of the low four render flags a pass hands to a renderable (the material classes of
        /// Material2.PropertyFlag): a renderable is culled from a pass whose flags lack its bit.
        /// FRUSTUN is the simple-translucent bit, the class particles draw in.
        /// </summary>
        public enum Cull : ulong
        {
            FRUSTUN = 2,
            ALL = 15
        }
    }
}
