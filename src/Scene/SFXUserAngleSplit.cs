/*
 * Spreads the billboard angles of generated instances evenly across an arc. Each instance's angle
 * is set from its index within the generated group, plus a fixed offset.
 */
using System;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
    class SFXUserAngleSplit : SFXControlTime
    {
        private float _splitAngle;
        private float _splitOffset;

        public SFXUserAngleSplit( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires two groups: the arc angle in degrees and the offset in degrees.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid params" );

            _splitAngle = Convert.ToSingle( parts[0] );
            _splitOffset = Convert.ToSingle( parts[1] );
            _splitAngle = MathHelper.ToRadians( _splitAngle );
            _splitOffset = MathHelper.ToRadians( _splitOffset );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            // This assigns the angle rather than adding to it. Multiplying the float first keeps
            // genIndex / totalGenNum from integer division. For example, a 360-degree arc, 4
            // instances and index 1 give 90 degrees plus the offset.
            billboardAngle = _splitOffset + _splitAngle * genIndex / totalGenNum;
            if( billboardAngle >= MathHelper.TwoPi ) billboardAngle -= MathHelper.TwoPi;
            else if( billboardAngle <= -MathHelper.TwoPi ) billboardAngle += MathHelper.TwoPi;
        }
    }
}
