/*
 * Turns the billboard angle by a constant amount per active frame, then folds the result back by
 * one full turn when it reaches 2π in either direction.
 */
using System;
using Microsoft.Xna.Framework;
using Engine.Base;


namespace Engine.Scene
{
    class SFXUserAngleLinearChange : SFXControlTime
    {
        private float _speedPerFrame;

        public SFXUserAngleLinearChange( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            // The whole initParams string is a single per-frame angle in degrees, converted to
            // radians on the next line.
            _speedPerFrame = Convert.ToSingle( initParams );
            _speedPerFrame = MathHelper.ToRadians( _speedPerFrame );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            billboardAngle = billboardAngle + _speedPerFrame;
            // One subtraction or addition of 2π is enough while each step is smaller than a full
            // turn; for example, 6.2 + 0.1 = 6.3 wraps to about 0.017.
            if( billboardAngle >= MathHelper.TwoPi ) billboardAngle -= MathHelper.TwoPi;
            else if( billboardAngle <= -MathHelper.TwoPi ) billboardAngle += MathHelper.TwoPi;
        }
    }
}
