/*
 * Collects the opaque primitives lit by one light into a reusable, growable array. Init must run
 * before use to allocate it, and Reset clears the light and the used slots while keeping the
 * capacity.
 */
using System.Collections.Generic;

namespace Engine.Scene
{
    public struct ExtendLightSet2
    {
        public ILightHandle light;
        public IPrimitiveHandle[] opaquePrimitives; 
        public int primitiveCount;

        public void Init()
        {
            this.light = null;
            this.primitiveCount = 0;
            this.opaquePrimitives = new IPrimitiveHandle[4]; 
        }

        public void Reset()
        {
            this.light = null;
            for (int i = 0; i < this.primitiveCount; ++i)
                this.opaquePrimitives[i] = null;
            this.primitiveCount = 0;
        }

        /// <summary>
        /// When full, capacity doubles, capped at 64 more: 4 becomes 8 and 100 becomes 164, with
        /// old entries copied over.
        /// </summary>
        public void AddPrimitive(IPrimitiveHandle p)
        {
            if (this.primitiveCount == this.opaquePrimitives.Length)
            {
                IPrimitiveHandle[] old = this.opaquePrimitives;
                int t = System.Math.Min(this.opaquePrimitives.Length + this.opaquePrimitives.Length,
                    this.opaquePrimitives.Length + 64);
                this.opaquePrimitives = new IPrimitiveHandle[t];
                old.CopyTo(this.opaquePrimitives, 0); 
            }

            this.opaquePrimitives[this.primitiveCount++] = p; 
        }
    }
}
