/*
 * Lighting record for one opaque primitive: the primitive, a lightmap ID with -1 for none, ambient
 * colors and a four-slot light array counted by lightCount.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    public struct OpaquePrimitiveSet2
    {
        public IPrimitiveHandle primitive; 
        public int lightmapID; 
        public Color[] ambientColors;
        public ILightHandle[] standardLights;
        public int lightCount;

        public void Init()
        {
            this.primitive = null;
            this.lightmapID = -1; 
            this.ambientColors = null; 
            this.standardLights = new ILightHandle[4];
            this.lightCount = 0; 
        }

        /// <summary>
        /// Nulls the first lightCount light slots and keeps the array for reuse.
        /// </summary>
        public void Reset()
        {
            this.primitive = null;
            this.lightmapID = -1;
            this.ambientColors = null;
            for (int i = 0; i < this.lightCount; ++i)
                this.standardLights[i] = null; 
        }
    }
}
