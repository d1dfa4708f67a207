/*
 * Four timed controls that rotate an instance by changing the quaternion passed in by reference.
 * Two of them ease the rotation toward a target orientation, either fixed or built from random
 * draws. The other two multiply in a rotation step on each frame, either fixed or random. Each
 * constructor parses its settings from initParams, converts degrees to radians, and throws when
 * there are too few groups. Each Update first passes the frame and genID to UpdateTime and returns
 * unless that call gives a positive frames-left count.
 */
using System;
using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    /// <summary>
    /// Blends the rotation toward an orientation whose axis and angle are interpolated between
    /// configured bounds using random weights.
    /// </summary>
    class SFXRotateToRandom : SFXControlTime
    {
        /// <summary>
        /// Axis bounds; each of X, Y and Z is interpolated with its own random weight.
        /// </summary>
        private Vector3 _axisMin;
        private Vector3 _axisMax;
        /// <summary>
        /// Angle bounds, stored in radians once the constructor has run.
        /// </summary>
        private float _angleTargetMin;
        private float _angleTargetMax;

        public SFXRotateToRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires four groups, in order: minimum axis, maximum axis, minimum angle in degrees
            // and maximum angle in degrees.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 4 ) throw new Exception( "invalid params" );

            _axisMin = Base.Utility.GetVector3FromString( parts[0] );
            _axisMax = Base.Utility.GetVector3FromString( parts[1] );
            _angleTargetMin = Convert.ToSingle( parts[2] );
            _angleTargetMin = MathHelper.ToRadians( _angleTargetMin );
            _angleTargetMax = Convert.ToSingle( parts[3] );
            _angleTargetMax = MathHelper.ToRadians( _angleTargetMax );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            // Offsets 0 to 3 on genID give the three axis components and the angle separately
            // drawn weights.
            float rnd = Base.FastFunctions.Instance.FastRand( genID );
            float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
            float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );
            float rnd3 = Base.FastFunctions.Instance.FastRand( genID + 3 );

            Vector3 a = Vector3.Zero;
            // A weight of 0 gives the minimum component and 1 gives the maximum; for example, min
            // 0, max 2 and rnd 0.25 give 0.5.
            a.X = _axisMin.X * ( 1.0f - rnd ) + _axisMax.X * rnd;
            a.Y = _axisMin.Y * ( 1.0f - rnd1 ) + _axisMax.Y * rnd1;
            a.Z = _axisMin.Z * ( 1.0f - rnd2 ) + _axisMax.Z * rnd2;
            // A zero vector cannot be normalized, so an all-zero axis is passed to
            // CreateFromAxisAngle unchanged.
            if( a != Vector3.Zero ) a.Normalize();

            float angle = _angleTargetMin * ( 1.0f - rnd3 ) + _angleTargetMax * rnd3;

            Quaternion nq;
            Quaternion.CreateFromAxisAngle( ref a, angle, out nq );

            // Weighting the Lerp by 1/timeLeft moves the rotation by that fraction of the
            // remaining gap. If timeLeft falls 4, 3, 2, 1 over successive frames, the weights are
            // 1/4, 1/3, 1/2 and 1, so the last active frame lands on the target.
            float per = 1.0f / timeLeft;
            rotate = Quaternion.Lerp( rotate, nq, per );
        }
    }

    /// <summary>
    /// Eases the rotation toward one fixed orientation, using the same 1/timeLeft blending as the
    /// random variant.
    /// </summary>
    class SFXRotateTo : SFXControlTime
    {
        private Quaternion _targetRot;

        public SFXRotateTo( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            // Requires two groups: an axis vector and an angle in degrees.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid params" );

            Vector3 axis = Base.Utility.GetVector3FromString( parts[0] );
            float angle = Convert.ToSingle( parts[1] );

            angle = MathHelper.ToRadians( angle );
            // The target quaternion is built once here, so Update only has to blend toward it.
            Quaternion.CreateFromAxisAngle( ref axis, angle, out _targetRot );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            float per = 1.0f / timeLeft;
            rotate = Quaternion.Lerp( rotate, _targetRot, per );
        }
    }

    /// <summary>
    /// Multiplies in a fixed rotation step on every active frame, so the turn accumulates; for
    /// example, 5 degrees over 18 active frames gives 90 degrees.
    /// </summary>
    class SFXRotate : SFXControlTime
    {
        private bool _preApply;
        private Quaternion _quat;

        public SFXRotate( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            // Chooses which side of the current rotation the step is multiplied on.
            _preApply = preApply;

            string[] parts;
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid params" );

            Vector3 axis = Base.Utility.GetVector3FromString( parts[0] );
            float angle = Convert.ToSingle( parts[1] );

            angle = MathHelper.ToRadians( angle );
            Quaternion.CreateFromAxisAngle( ref axis, angle, out _quat );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            // Quaternion products do not commute, so _quat * rotate and rotate * _quat differ
            // whenever the two rotations use different axes; preApply selects the order.
            rotate = _preApply ? _quat * rotate : rotate * _quat;
        }
    }

    /// <summary>
    /// Multiplies in a random rotation step on each active frame; the axis and the per-frame angle
    /// are drawn between configured bounds.
    /// </summary>
    class SFXRotateRandom : SFXControlTime
    {
        private bool _preApply;
        private Vector3 _axisMin;
        private Vector3 _axisMax;
        /// <summary>
        /// Per-frame angle bounds in radians; a drawn angle is applied again on each active frame.
        /// </summary>
        private float _angleSpeedPerFrameMin;
        private float _angleSpeedPerFrameMax;

        public SFXRotateRandom( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            _preApply = preApply;
            string[] parts;
            // Requires four groups: minimum axis, maximum axis, minimum per-frame angle and
            // maximum per-frame angle, with the angles in degrees.
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 4 ) throw new Exception( "invalid params" );

            _axisMin = Base.Utility.GetVector3FromString( parts[0] );
            _axisMax = Base.Utility.GetVector3FromString( parts[1] );
            _angleSpeedPerFrameMin = Convert.ToSingle( parts[2] );
            _angleSpeedPerFrameMin = MathHelper.ToRadians( _angleSpeedPerFrameMin );
            _angleSpeedPerFrameMax = Convert.ToSingle( parts[3] );
            _angleSpeedPerFrameMax = MathHelper.ToRadians( _angleSpeedPerFrameMax );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            float rnd = Base.FastFunctions.Instance.FastRand( genID );
            float rnd1 = Base.FastFunctions.Instance.FastRand( genID + 1 );
            float rnd2 = Base.FastFunctions.Instance.FastRand( genID + 2 );

            Vector3 a = Vector3.Zero;
            a.X = _axisMin.X * ( 1.0f - rnd ) + _axisMax.X * rnd;
            a.Y = _axisMin.Y * ( 1.0f - rnd1 ) + _axisMax.Y * rnd1;
            a.Z = _axisMin.Z * ( 1.0f - rnd2 ) + _axisMax.Z * rnd2;
            if( a != Vector3.Zero ) a.Normalize();

            // The angle weight uses offset 3, separate from the three axis weights.
            float rnd3 = Base.FastFunctions.Instance.FastRand( genID + 3 );
            float angle = _angleSpeedPerFrameMin * ( 1.0f - rnd3 ) + _angleSpeedPerFrameMax * rnd3;
            Quaternion nq;

            // An all-zero interpolated axis, for example when both bounds are zero, is replaced by
            // a direction built from two further draws at offsets 4 and 5.
            if( a == Vector3.Zero )
            {
                float rnd4 = Base.FastFunctions.Instance.FastRand( genID + 4 );
                float rnd5 = Base.FastFunctions.Instance.FastRand( genID + 5 );

                // The vector (cos θ cos φ, sin θ cos φ, sin φ) has length 1 because cos²θ + sin²θ
                // = 1 and cos²φ + sin²φ = 1, within the accuracy of FastCos and FastSin.
                float theta = 2.0f * ( float )Math.PI * rnd4;
                float phi = ( float )Math.PI * rnd5;
                float cosPhi = Base.FastFunctions.Instance.FastCos( phi );
                Vector3 axis = new Vector3( Base.FastFunctions.Instance.FastCos( theta ) * cosPhi, Base.FastFunctions.Instance.FastSin( theta ) * cosPhi, Base.FastFunctions.Instance.FastSin( phi ) );

                Quaternion.CreateFromAxisAngle( ref axis, angle, out nq );
            }
            else
            {
                Quaternion.CreateFromAxisAngle( ref a, angle, out nq );
            }

            // As in SFXRotate, preApply sets the multiplication order, which changes the result
            // when the axes differ.
            rotate = _preApply ? nq * rotate : rotate * nq;
        }
    }
}
