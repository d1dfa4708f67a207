/*
 * Holds the settings for a particle pool: local bounds, soft-edge values, material and blend mode,
 * the texture with its animation grid, the centre offsets, and the billboard facing choice. Every
 * field is public and is set after the empty constructor runs.
 */
using Engine.Base;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace Engine.Scene
{
    public class ParticlePoolTemplateData : UniqueObject
    {
        public enum BlendMode
        {
            /// <summary>
            /// Explicit values fix each member's integer, so reordering the members does not change
            /// what stored numbers mean.
            /// </summary>
            Translucent = 0,
            TranslucentAdd = 1,
            Add = 2,
            Modulate = 3,
            Subtract = 4,
            OpaqueEmissiveAlphaTest = 5
        }
        public enum EBillboardFacing
        {
            BillboardFacing_Camera = 0,
            BillboardFacing_Free = 1,
            BillboardFacing_Velocity = 2,
            BillboardFacing_OrientAxis = 3,
        }

        public AABB localBound;

        public bool softEdge;
        public float softScale;
        public float softContrast;
        public Material2 material;
        public BlendMode blend;

        public Texture2D texture;
        public int animCols;
        public int animRows;
        public int animTotalFrames;

        public float centerOffsetX;
        public float centerOffsetY;

        public EBillboardFacing facingType;
        public bool accurateFacing;
        public Vector3 upAxis;

        public ParticlePoolTemplateData()
        {
        }
    }
}
