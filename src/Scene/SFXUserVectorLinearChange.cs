/*
 * Adds a constant four-component vector, read from initParams, to the per-instance data vector on
 * each active frame. For example, adding (0, 0, 0, -0.1) over 5 frames lowers W by 0.5.
 */
using Microsoft.Xna.Framework;
using Engine.Base;


namespace Engine.Scene
{
    class SFXUserVectorLinearChange : SFXControlTime
    {
        private Vector4 _speedPerFrame;

        public SFXUserVectorLinearChange( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            _speedPerFrame = Base.Utility.GetVector4FromString( initParams );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            instanceData = instanceData + _speedPerFrame;
        }
    }
}
