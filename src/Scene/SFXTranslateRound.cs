/*
 * Rotates the translation about a fixed point on each active frame, so the position orbits that
 * point by a constant angle per frame.
 */
using System;
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXTranslateRound : SFXControlTime
    {
        private Matrix _rotMat;

        public SFXTranslateRound( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires three groups: rotation axis, centre point and angle in degrees.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 3 ) throw new Exception( "invalid params" );

            Vector3 axis = Base.Utility.GetVector3FromString( parts[0] );
            Vector3 target = Base.Utility.GetVector3FromString( parts[1] );
            float angle = Convert.ToSingle( parts[2] );

            angle = MathHelper.ToRadians( angle );

            // The matrix moves the centre to the origin, rotates, then moves back. For example,
            // with axis (0, 1, 0), centre (1, 0, 0) and 90 degrees, the position (2, 0, 0) becomes
            // (1, 0, -1).
            _rotMat = Matrix.CreateTranslation( -target ) * Matrix.CreateFromAxisAngle( axis, angle ) * Matrix.CreateTranslation( target );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            translate = Vector3.Transform( translate, _rotMat );
        }
    }
}
