/*
 * Multiplies scale by a constant factor on each active frame, so the change compounds: 1.1 over 10
 * frames gives about 2.59 times the starting size, and factors below 1 shrink it.
 */
using System;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
    class SFXScale : SFXControlTime
    {
        private float _scaleSpeedPerFrame;

        public SFXScale( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            // The whole initParams string is parsed as a single number using Convert.ToSingle with
            // the current culture.
            _scaleSpeedPerFrame = Convert.ToSingle( initParams );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            scale = scale * _scaleSpeedPerFrame;
        }
    }
}
