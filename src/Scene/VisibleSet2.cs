/*
 * Holds the results of visibility gathering in preallocated arrays of lighting records that are
 * reused between frames. ViewSet2 keeps opaque, translucent and extend-light records for one view.
 * Its Append methods return the index of the next slot, which the caller fills in place, and grow
 * the arrays when full; Reset clears only the used slots and zeroes the counts. VisibleSet2
 * bundles the main, reflection and underwater views with fog, wind, sky light, shadow casters and
 * a reflect plane.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
    public class ViewSet2
    {
        public bool useScreenRefraction;
        public bool needScreenDepth;
        public OpaquePrimitiveSet2[] opaquePrimitives;
        public int opaquePrimitiveCount;
        public TranslucentPrimitiveSet2[] translucentPrimitives;
        public int translucentPrimitiveCount;
        public ExtendLightSet2[] extendLights;
        public int extendLightCount;

        /// <summary>
        /// Every slot is Init-ed so it owns its light arrays; Reset then only clears flags, since
        /// all counts are still zero.
        /// </summary>
        public ViewSet2(int startOpaqueSize, int startTranslucentSize)
        {
            this.opaquePrimitives = new OpaquePrimitiveSet2[startOpaqueSize];
            this.translucentPrimitives = new TranslucentPrimitiveSet2[startTranslucentSize];
            this.extendLights = new ExtendLightSet2[2];
            for (int i = 0; i < this.opaquePrimitives.Length; ++i)
                this.opaquePrimitives[i].Init();
            for (int i = 0; i < this.translucentPrimitives.Length; ++i)
                this.translucentPrimitives[i].Init();
            for (int i = 0; i < this.extendLights.Length; ++i)
                this.extendLights[i].Init(); 

            Reset();
        }
               
        /// <summary>
        /// Clears just the slots in use, so the arrays stay allocated for the next frame.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < this.opaquePrimitiveCount; ++i)
                this.opaquePrimitives[i].Reset();
            for (int i = 0; i < this.translucentPrimitiveCount; ++i)
                this.translucentPrimitives[i].Reset();
            for (int i = 0; i < this.extendLightCount; ++i)
                this.extendLights[i].Reset(); 

            this.opaquePrimitiveCount = 0;
            this.extendLightCount = 0;
            this.translucentPrimitiveCount = 0;
            this.useScreenRefraction = false; 
            this.needScreenDepth = false;
        }

        /// <summary>
        /// Returns the index of the next opaque record. When full, the array doubles, capped at 64
        /// more (10 to 20, 200 to 264); copied records keep their arrays and only the new tail is
        /// Init-ed.
        /// </summary>
        public int AppendOpaquePrimitive()
        {
            if (this.opaquePrimitiveCount == this.opaquePrimitives.Length)
            {
                OpaquePrimitiveSet2[] old = this.opaquePrimitives;
                int t = Math.Min(this.opaquePrimitives.Length + this.opaquePrimitives.Length, 
                    this.opaquePrimitives.Length + 64);
                this.opaquePrimitives = new OpaquePrimitiveSet2[t];
                old.CopyTo(this.opaquePrimitives, 0);
                for (int i = old.Length; i < this.opaquePrimitives.Length; ++i)
                    this.opaquePrimitives[i].Init(); 
            }

            return this.opaquePrimitiveCount++;
        }

        /// <summary>
        /// Same growth rule for translucent records.
        /// </summary>
        public int AppendTranslucent()
        {
            if (this.translucentPrimitiveCount == this.translucentPrimitives.Length)
            {
                TranslucentPrimitiveSet2[] old = this.translucentPrimitives;
                int t = Math.Min(this.translucentPrimitives.Length + this.translucentPrimitives.Length, 
                    this.translucentPrimitives.Length + 64);
                this.translucentPrimitives = new TranslucentPrimitiveSet2[t];
                old.CopyTo(this.translucentPrimitives, 0);
                for (int i = old.Length; i < this.translucentPrimitives.Length; ++i)
                    this.translucentPrimitives[i].Init(); 
            }

            return this.translucentPrimitiveCount++;
        }

        /// <summary>
        /// Extend lights grow by at most 8 at a time: 2, 4, 8, 16, 24.
        /// </summary>
        public int AppendExtendLight()
        {
            if (this.extendLightCount == this.extendLights.Length)
            {
                ExtendLightSet2[] old = this.extendLights;
                int t = Math.Min(this.extendLights.Length + this.extendLights.Length, this.extendLights.Length + 8);
                this.extendLights = new ExtendLightSet2[t];
                old.CopyTo(this.extendLights, 0);
                for (int i = old.Length; i < this.extendLights.Length; ++i)
                    this.extendLights[i].Init(); 
            }

            return this.extendLightCount++;
        }
    }

    public class VisibleSet2
    {
        public bool fogEnable;
        public Vector4 fogColor;
        public float fogMinDist;
        public float fogMaxDist;

        public bool windEnable;
        public Vector4 windParams;

        public ILightHandle skyLight; 
        public IPrimitiveHandle[] shadowCasters;
        public int shadowCasterCount;
        public IReflectPlaneHandle reflectPlane;
        public ViewSet2 reflectSet;
        public ViewSet2 underwaterSet;
        public ViewSet2 viewSet;
        public com.talrerex.HurricaneXOL.Base.AABB sceneBound; 

        /// <summary>
        /// Reflection and underwater views start at half the main view's sizes.
        /// </summary>
        public VisibleSet2(int startShadowCaster, int startOpaquePrimitive, int startTranslucentPrimitive)
        {
            this.viewSet = new ViewSet2(startOpaquePrimitive, startTranslucentPrimitive);
            this.reflectSet = new ViewSet2(startOpaquePrimitive / 2, startTranslucentPrimitive / 2);
            this.underwaterSet = new ViewSet2(startOpaquePrimitive / 2, startTranslucentPrimitive / 2);
            this.skyLight = null; 
            this.shadowCasters = new IPrimitiveHandle[startShadowCaster];
            this.Reset();
        }

        /// <summary>
        /// Leaves fog, wind and sky light as they are; only the three views, the reflect plane and
        /// the shadow caster count are reset.
        /// </summary>
        public void Reset()
        {
            this.reflectPlane = null;
            this.reflectSet.Reset();
            this.viewSet.Reset();
            this.underwaterSet.Reset();
            this.shadowCasterCount = 0;
        }


        /// <summary>
        /// Stores the caster, first growing the array by doubling capped at 64 more when it is
        /// full.
        /// </summary>
        public void AppendShadowCaster(IPrimitiveHandle caster)
        {
            if (this.shadowCasterCount == this.shadowCasters.Length)
            {
                IPrimitiveHandle[] old = this.shadowCasters;
                int t = Math.Min(this.shadowCasters.Length + this.shadowCasters.Length, this.shadowCasters.Length + 64); 
                this.shadowCasters = new IPrimitiveHandle[t];
                old.CopyTo(this.shadowCasters, 0); 
            }

            this.shadowCasters[this.shadowCasterCount++] = caster; 
        }
    }
}
