/*
 * Draws a random scale vector between two bounds on each active frame and applies it according to
 * the mode setting. Mode 1 adds it, mode 2 replaces the scale, mode 3 blends toward it over
 * elapsed time, and any other mode multiplies component by component. The constructor reads six
 * groups: minimum scale, maximum scale, uniform flag, mode, blend-curve selector and a time range
 * used by mode 3.
 */
using System;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Scene
{
    class SFXScaleRandom : SFXControlTime
    {
        private Vector3 _scaleMin;
        private Vector3 _scaleMax;
        private int _mode;
        private bool _uniform;
        private int _lerpMode;
        private Vector2 _lerpTime;

        public SFXScaleRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 6 ) throw new Exception( "invalid paramters" );

            _scaleMin = Base.Utility.GetVector3FromString( parts[0] );
            _scaleMax = Base.Utility.GetVector3FromString( parts[1] );
            // Only the exact strings "true", "TRUE" and "1" enable uniform mode; any other value
            // disables it.
            _uniform = ( parts[2] == "true" || parts[2] == "TRUE" || parts[2] == "1" );
            _mode = Convert.ToInt32( parts[3] );
            _lerpMode = Convert.ToInt32( parts[4] );
            _lerpTime = Base.Utility.GetVector2FromString( parts[5] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            float rnd = Base.FastFunctions.Instance.FastRand( genID );

            Vector3 a = Vector3.Zero;
            // Uniform mode uses one weight for all three components, so each lands at the same
            // fraction of its range; the components are equal only when the bounds are.
            if( _uniform )
            {
                a = _scaleMin * ( 1.0f - rnd ) + _scaleMax * rnd;
            }
            else
            {
                float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
                float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );

                a.X = _scaleMin.X * ( 1.0f - rnd ) + _scaleMax.X * rnd;
                a.Y = _scaleMin.Y * ( 1.0f - rnd1 ) + _scaleMax.Y * rnd1;
                a.Z = _scaleMin.Z * ( 1.0f - rnd2 ) + _scaleMax.Z * rnd2;
            }

            switch( _mode )
            {
                case 1:
                    {
                        scale = scale + a;
                    } break;
                case 2:
                    {
                        scale = a;
                    } break;
                case 3:
                    {
                        // Elapsed time is the frame number times 0.04; for example, frame 100
                        // gives 4.
                        float timePast = frame * 0.04f;

                        float rnd3 = Base.FastFunctions.Instance.FastRand( genID + 3 );
                        // The blend target time is drawn between the X and Y values of the lerp
                        // time range, using the draw at offset 3.
                        float timeTarget = _lerpTime.X * ( 1.0f - rnd3 ) + _lerpTime.Y * rnd3;

                        float delta;
                        // With lerpMode 1, delta = log10(timePast + 1) / log10(timeTarget). For
                        // timeTarget 10 and timePast 4 this gives log10 5 ≈ 0.70, where the linear
                        // form gives 0.4. Math.Min caps delta at 1.
                        if( _lerpMode == 1 ) delta = Math.Min( 1.0f, ( float )Math.Log10( timePast + 1.0f ) / ( float )Math.Log10( timeTarget ) );
                        else delta = Math.Min( 1.0f, timePast / timeTarget );

                        // The blend starts from the current scale, which already includes earlier
                        // frames' blending, so the approach compounds from frame to frame.
                        scale = scale * ( 1.0f - delta ) + a * delta;
                    } break;
                default:
                    {
                        scale = new Vector3( scale.X * a.X, scale.Y * a.Y, scale.Z * a.Z );
                    } break;
            }
        }
    }
}
