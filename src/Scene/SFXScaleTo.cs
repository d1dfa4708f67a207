/*
 * Eases scale toward a fixed target vector, moving it on each active frame by the remaining gap
 * divided by the frames left that UpdateTime reports.
 */
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXScaleTo : SFXControlTime
    {
        private Vector3 _scaleTarget;

        public SFXScaleTo( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            _scaleTarget = Base.Utility.GetVector3FromString( initParams );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            Vector3 speedPerFrame = Vector3.Zero;
            // For example, scale 1, target 3 and timeLeft 4 give a step of 0.5, so the new scale
            // is 1.5. When timeLeft is 1, the step closes the gap exactly. The earlier timeLeft >
            // 0 check keeps this division away from zero.
            speedPerFrame = ( _scaleTarget - scale ) / timeLeft;
            scale = scale + speedPerFrame;
        }
    }
}
