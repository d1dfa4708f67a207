/*
 * Lighting record for one translucent primitive, holding standard and extend lights in one
 * eight-slot array whose used part is the sum of the two counts.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    public struct TranslucentPrimitiveSet2
    {
        public IPrimitiveHandle primitive; 
        public int lightmapID;
        public Color[] ambientColors;
        public ILightHandle[] lights;
        public int standardLightCount;
        public int extendLightCount;

        public void Init()
        {
            this.primitive = null;
            this.lightmapID = -1; 
            this.ambientColors = null; 
            this.lights = new ILightHandle[8];
            this.standardLightCount = 0; 
            this.extendLightCount = 0; 
        }

        /// <summary>
        /// Nulls the slots covered by both light counts and keeps the array for reuse.
        /// </summary>
        public void Reset()
        {
            this.primitive = null;
            this.lightmapID = -1;
            this.ambientColors = null;
            for (int i = 0; i < this.standardLightCount + this.extendLightCount; ++i)
                this.lights[i] = null; 
        }
    }
}
