/*
 * Moves the translation toward the position stored for a named entry in the data table, by at most
 * a fixed distance per active frame. The constructor resolves the name to a table index once by
 * comparing its string hash with each entry's dataID. Update then reads that entry's current
 * position and either steps toward it or lands on it.
 */
using System;
using Microsoft.Xna.Framework;


namespace Engine.Scene
{
    class SFXMoveToTarget : SFXControlTime
    {
        private int _targetID;
        private float _speedPerFrame;

        public SFXMoveToTarget( SFXData[] dataTable, int startFrame, int startDelay, int duration, int durationDelay, int interval, bool preApply, string initParams )
            : base( startFrame, startDelay, duration, durationDelay, interval )
        {
            string[] parts;
            if( !Base.Utility.SplitStringGroup( initParams, out parts ) || parts.Length < 2 ) throw new Exception( "invalid params" );

            int nameHash = Base.Utility.GetStringHash( parts[0] );
            _targetID = -1;
            // The first entry whose dataID matches wins; any later entries with the same hash are
            // ignored.
            for( int i = 0; i < dataTable.Length; i++ )
            {
                if( nameHash != dataTable[i].dataID ) continue;
                _targetID = i;
                break;
            }
            // A name that matches no entry makes construction fail.
            if( _targetID < 0 ) throw new Exception( "invalid params" );

            _speedPerFrame = Convert.ToSingle( parts[1] );
        }

        public override void Update( SFXDataTable dataTable, ref float billboardAngle, ref Vector4 instanceData, ref Vector3 scale, ref Quaternion rotate, ref Vector3 translate, int frame, int genIndex, int totalGenNum, int genID, int controlIndex )
        {
            int timeLeft = UpdateTime( frame, genID );
            if( timeLeft <= 0 ) return;

            Vector3 position = Vector3.Zero;
            // The target position is read again on every frame, so a moving target is followed.
            dataTable.GetData( _targetID, ref position );
            Vector3 t = position - translate;

            // Comparing the squared distance with the squared speed avoids a square root.
            float len = Vector3.Dot( t, t );
            Vector3 speedPerFrame;

            // With speed 2, a distance of 1.5 snaps onto the target, while a distance of 5 moves 2
            // units. A zero distance also takes this branch, so Normalize never receives a zero
            // vector.
            if( len <= _speedPerFrame * _speedPerFrame ) speedPerFrame = t;
            else
            {
                t.Normalize();
                speedPerFrame = t * _speedPerFrame;
            }

            translate = translate + speedPerFrame;
        }
    }
}
