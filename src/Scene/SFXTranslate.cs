/*
 * Adds a constant velocity vector to the translation on each active frame; for example, (0, 0.5,
 * 0) over 10 frames moves the instance up 5 units in Y.
 */
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
    class SFXTranslate : SFXControlTime
    {
        private Vector3 _speedPerFrame;

        public SFXTranslate( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            // The whole initParams string is read as one vector.
            _speedPerFrame = Base.Utility.GetVector3FromString( initParams );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            translate = translate + _speedPerFrame;
        }
    }
}
