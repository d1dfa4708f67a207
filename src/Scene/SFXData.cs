/*
 * Pairs an SFX data ID with a three-component default value.
 */
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    public struct SFXData
    {
        public int dataID;
        public Vector3 defaultValue;
    }
}
