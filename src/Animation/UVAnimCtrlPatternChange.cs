/*
 * Plays a sprite-sheet flipbook by choosing which grid cell of a texture to sample. The
 * constructor converts seconds to milliseconds and places the offset on the start cell.
 * GetUVOffset then adds the difference between successive ticks to a running time, wraps it by the
 * cycle of play time plus interval, and maps it to a frame, while SetTime maps a 0–1 fraction
 * directly. Play mode 1 runs the frames backwards, and mode 2 makes GetUVOffset leave the offset
 * unchanged.
 */
using System;
using Microsoft.Xna.Framework;

namespace Engine.Animation
{
    class UVAnimCtrlPatternChange : IUVAnimationController
    {
        public UVAnimCtrlPatternChange(int playMode, float playTime, float interval, Vector4 data, int timeTick)
        {
            // At least 1 ms, because _playTime divides the elapsed time in GetUVOffset and also
            // keeps the cycle length nonzero for the modulo there.
            _playTime = Math.Max(1, (int)(playTime * 1000));
            _interval = Math.Max(0, (int)(interval * 1000));

            _playMode = playMode;
            _lastTimeTick = timeTick;
            _cycleTime = _playTime + _interval;

            int col = (int)data.X;
            int row = (int)data.Y;
            int start = (int)data.Z;
            int frames = (int)data.W;

            // Z and W hold the size of one cell in UV units; frames run along a row of col cells,
            // as on the billboard and particle sheets.
            _offset.Z = 1.0f / (col);
            _offset.W = 1.0f / (row);
            _offset.X = (start % col) * _offset.Z;
            _offset.Y = (start / col) * _offset.W;

            _col = col;
            _frames = frames;
            _startFrame = start;
        }
        public int GetCycleTime()
        {
            return _cycleTime;
        }

        public void SetTime(float percent)
        {
            // With 8 frames, percent 1.0 gives 8, so the clamp keeps the result on the last frame,
            // 7.
            int frame = Math.Min(_frames - 1, (int)(_frames * percent));
            if (_playMode == 1) frame = (_frames - 1) - frame;
            frame += _startFrame;
            _offset.X = (frame % _col) * _offset.Z;
            _offset.Y = (frame / _col) * _offset.W;
        }

        public Vector4 GetUVOffset(int timeTick)
        {
            if (_lastTimeTick != timeTick)
            {
                if (_playMode != 2)
                {
                    int delta = timeTick - _lastTimeTick;
                    _roundTime += delta;
                    _roundTime %= _cycleTime;

                    int frame;

                    // Once the play time has passed, the last frame is held for the interval. With
                    // 4 frames, 1000 ms play and 500 ms interval, a round time of 600 gives frame
                    // 2 and a round time of 1200 holds frame 3.
                    if (_roundTime < _playTime)
                        frame = (_frames * _roundTime) / _playTime;
                    else
                        frame = _frames - 1;

                    if (_playMode == 1)
                        frame = (_frames - 1) - frame;
                    frame += _startFrame;

                    // Frame 5 on a 4-column sheet lands in column 1, row 1.
                    _offset.X = (frame % _col) * _offset.Z;
                    _offset.Y = (frame / _col) * _offset.W;
                }
                _lastTimeTick = timeTick;
            }
            return _offset;
        }

        private int _playMode;
        private int _playTime;
        private int _interval;
        private int _lastTimeTick;
        private int _cycleTime;
        private int _roundTime;
        private int _col;
        private int _startFrame;
        private int _frames;
        private Vector4 _offset;
    }
}
