/*
 * Eases the translation toward a fixed position, moving it on each active frame by the remaining
 * gap divided by the frames left.
 */
using System;
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXTranslateTo : SFXControlTime
    {
        private Vector3 _position;

        public SFXTranslateTo( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Needs only one group, the target position.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 1 ) throw new Exception( "invalid paramters" );

            _position = Base.Utility.GetVector3FromString( parts[0] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            Vector3 speedPerFrame = Vector3.Zero;
            // For example, a gap of (6, 0, 0) with timeLeft 3 gives a step of (2, 0, 0); timeLeft
            // 1 lands exactly on the target.
            speedPerFrame = ( _position - translate ) / timeLeft;

            translate = translate + speedPerFrame;
        }
    }
}
