/*
 * Eases the translation toward a position drawn between two bound vectors, moving on each active
 * frame by the remaining gap divided by the frames left.
 */
using System;
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXTranslateToRandom : SFXControlTime
    {
        private Vector3 _positionMin;
        private Vector3 _positionMax;

        public SFXTranslateToRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires two groups: the minimum position and the maximum position.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid paramters" );

            _positionMin = Base.Utility.GetVector3FromString( parts[0] );
            _positionMax = Base.Utility.GetVector3FromString( parts[1] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            Vector3 speedPerFrame = Vector3.Zero;
            Vector3 a = Vector3.Zero;

            // When the two bounds are equal, the random draws are skipped and the target is fixed,
            // so this behaves like SFXTranslateTo.
            if( _positionMin == _positionMax ) a = _positionMin;
            else
            {
                // Each component gets its own weight, at genID offsets 0 to 2.
                float rnd = Base.FastFunctions.Instance.FastRand( genID );
                float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
                float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );

                a.X = _positionMin.X * ( 1.0f - rnd ) + _positionMax.X * rnd;
                a.Y = _positionMin.Y * ( 1.0f - rnd1 ) + _positionMax.Y * rnd1;
                a.Z = _positionMin.Z * ( 1.0f - rnd2 ) + _positionMax.Z * rnd2;
            }

            // A timeLeft of 1 lands exactly on the target drawn on that frame.
            speedPerFrame = ( a - translate ) / timeLeft;
            translate = translate + speedPerFrame;
        }
    }
}
