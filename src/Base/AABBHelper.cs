/*
 * Builds and combines axis-aligned bounding boxes. Both Merge overloads take the smaller min and
 * the larger max on each axis; one grows the first box in place and the other writes into a third.
 * AABBFromPointArray reads count points from a vertex stream and grows the box to enclose each
 * one, transforming each point first unless the matrix is the identity.
 */
using System;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;

namespace Engine.Base
{
    public static class AABBHelper
    {
        /// <summary>
        /// Only source changes; for example, a source min.X of 2 and a target min.X of -1 leave
        /// source.min.X at -1.
        /// </summary>
        public static void Merge(ref AABB source, ref AABB target)
        {
            source.min.X = Math.Min(source.min.X, target.min.X);
            source.min.Y = Math.Min(source.min.Y, target.min.Y);
            source.min.Z = Math.Min(source.min.Z, target.min.Z);
            source.max.X = Math.Max(source.max.X, target.max.X);
            source.max.Y = Math.Max(source.max.Y, target.max.Y);
            source.max.Z = Math.Max(source.max.Z, target.max.Z);
        }

        /// <summary>
        /// Each line reads and writes only one component, so result may be the same variable as
        /// either input.
        /// </summary>
        public static void Merge(ref AABB aabb1, ref AABB aabb2, ref AABB result)
        {
            result.min.X = Math.Min(aabb1.min.X, aabb2.min.X);
            result.min.Y = Math.Min(aabb1.min.Y, aabb2.min.Y);
            result.min.Z = Math.Min(aabb1.min.Z, aabb2.min.Z);
            result.max.X = Math.Max(aabb1.max.X, aabb2.max.X);
            result.max.Y = Math.Max(aabb1.max.Y, aabb2.max.Y);
            result.max.Z = Math.Max(aabb1.max.Z, aabb2.max.Z);
        }

        public static void AABBFromPointArray(ref AABB aabb, VertexStreamReader stream, int count, bool keepOldData, ref Matrix transform)
        {
            // Inverted bounds let the first point set both min and max; with count 0 the box is
            // left inverted, with min above max.
            if (!keepOldData)
            {
                aabb.max = new Vector3( float.MinValue, float.MinValue, float.MinValue );
                aabb.min = new Vector3( float.MaxValue, float.MaxValue, float.MaxValue );
            }

            // vec1 needs a value because it is passed by ref to the transform call.
            Vector3 vec0, vec1 = Vector3.Zero;
            // With the identity matrix the points are used as read, which saves one transform call
            // per point.
            if (transform != Matrix.Identity)
            {
                for (int i = 0; i < count; ++i)
                {
                    stream.Read(out vec0);
                    Math3D.Vector3TransformCoord(ref vec0, ref transform, ref vec1);

                    aabb.max.X = Math.Max(aabb.max.X, vec1.X);
                    aabb.max.Y = Math.Max(aabb.max.Y, vec1.Y);
                    aabb.max.Z = Math.Max(aabb.max.Z, vec1.Z);
                    aabb.min.X = Math.Min(aabb.min.X, vec1.X);
                    aabb.min.Y = Math.Min(aabb.min.Y, vec1.Y);
                    aabb.min.Z = Math.Min(aabb.min.Z, vec1.Z);
                }
            }
            else
            {
                for (int i = 0; i < count; ++i)
                {
                    stream.Read(out vec0);
                    aabb.max.X = Math.Max(aabb.max.X, vec0.X);
                    aabb.max.Y = Math.Max(aabb.max.Y, vec0.Y);
                    aabb.max.Z = Math.Max(aabb.max.Z, vec0.Z);
                    aabb.min.X = Math.Min(aabb.min.X, vec0.X);
                    aabb.min.Y = Math.Min(aabb.min.Y, vec0.Y);
                    aabb.min.Z = Math.Min(aabb.min.Z, vec0.Z);
                }
            }
        }
    }
}
