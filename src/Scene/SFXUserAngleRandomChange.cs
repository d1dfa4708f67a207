/*
 * Turns the billboard angle on each active frame by a random amount between two per-frame angles.
 * The result is then folded back by one full turn when it reaches ±2π.
 */
using Microsoft.Xna.Framework;
using Engine.Base;


namespace Engine.Scene
{
    class SFXUserAngleRandomChange : SFXControlTime
    {
        private Vector2 _speedRange;

        public SFXUserAngleRandomChange( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            // initParams holds the minimum and maximum per-frame angles in degrees as one
            // two-component vector; both are converted to radians.
            _speedRange = Base.Utility.GetVector2FromString( initParams );
            _speedRange.X = MathHelper.ToRadians( _speedRange.X );
            _speedRange.Y = MathHelper.ToRadians( _speedRange.Y );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            float rnd = Base.FastFunctions.Instance.FastRand( genID );
            // A weight of 0 gives the X bound and 1 gives the Y bound; for example, 0 and 10
            // degrees with rnd 0.5 give 5 degrees.
            float speedPerFrame = ( 1.0f - rnd ) * _speedRange.X + rnd * _speedRange.Y;

            billboardAngle = billboardAngle + speedPerFrame;
            if( billboardAngle >= MathHelper.TwoPi ) billboardAngle -= MathHelper.TwoPi;
            else if( billboardAngle <= -MathHelper.TwoPi ) billboardAngle += MathHelper.TwoPi;
        }
    }
}
