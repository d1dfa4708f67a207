/*
 * Eases scale toward a target drawn between two bound vectors. Each active frame draws one weight
 * per component at genID offsets 0 to 2 and moves by the remaining gap divided by the frames left,
 * as SFXScaleTo does with a fixed target.
 */
using System;
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    class SFXScaleToRandom : SFXControlTime
    {
        private Vector3 _scaleTargetMin;
        private Vector3 _scaleTargetMax;

        public SFXScaleToRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires two groups: the minimum target scale and the maximum target scale.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid params" );

            _scaleTargetMin = Base.Utility.GetVector3FromString( parts[0] );
            _scaleTargetMax = Base.Utility.GetVector3FromString( parts[1] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            // The target is rebuilt from these draws on every active frame rather than stored.
            float rnd = Base.FastFunctions.Instance.FastRand( genID );
            float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
            float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );

            Vector3 a = Vector3.Zero;
            a.X = _scaleTargetMin.X * ( 1.0f - rnd ) + _scaleTargetMax.X * rnd;
            a.Y = _scaleTargetMin.Y * ( 1.0f - rnd1 ) + _scaleTargetMax.Y * rnd1;
            a.Z = _scaleTargetMin.Z * ( 1.0f - rnd2 ) + _scaleTargetMax.Z * rnd2;

            Vector3 speedPerFrame = Vector3.Zero;
            // A timeLeft of 1 sets the scale exactly to the target drawn on that frame.
            speedPerFrame = ( a - scale ) / timeLeft;
            scale = scale + speedPerFrame;
        }
    }
}
