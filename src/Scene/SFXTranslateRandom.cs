/*
 * Adds a random velocity to the translation on each active frame. Each component is interpolated
 * between a minimum and a maximum speed vector using its own draw at genID offsets 0 to 2.
 */
using System;
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXTranslateRandom : SFXControlTime
    {
        private Vector3 _speedMin;
        private Vector3 _speedMax;

        public SFXTranslateRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires two groups: the minimum speed vector and the maximum speed vector.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid paramters" );

            _speedMin = Base.Utility.GetVector3FromString( parts[0] );
            _speedMax = Base.Utility.GetVector3FromString( parts[1] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            float rnd = Base.FastFunctions.Instance.FastRand( genID );
            float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
            float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );

            Vector3 a = Vector3.Zero;
            // For example, a minimum X of -1, a maximum X of 1 and rnd 0.75 give a step of 0.5 in
            // X.
            a.X = _speedMin.X * ( 1.0f - rnd ) + _speedMax.X * rnd;
            a.Y = _speedMin.Y * ( 1.0f - rnd1 ) + _speedMax.Y * rnd1;
            a.Z = _speedMin.Z * ( 1.0f - rnd2 ) + _speedMax.Z * rnd2;
            translate = translate + a;
        }
    }
}
