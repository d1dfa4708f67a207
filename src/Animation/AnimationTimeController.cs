/*
 * Keeps a playback clock for one animation. Callers choose a mode with a Play or Stop method, feed
 * elapsed time to Update, and read the position with GetCurrentTime. Update only adds scaled time
 * to _currentTime and then wraps or clamps it for the mode, so backward modes are produced at read
 * time by mirroring the value against the animation length. Section modes store their bounds and
 * start time multiplied by 4.8, and SetSpeedFactor applies the same factor, while the constructor
 * and PlayStatic use values as given.
 */
namespace Engine.Animation
{
    public class AnimationTimeController
    {
        public enum PlayMode
        {
            Hold,
            Forward_Clamp,
            Backward_Clamp,
            Forward_Loop,
            Backward_Loop,
            Section_Loop,
            Section_Clamp
        };

        /// <summary>
        /// 动画时间
        /// </summary>
        private float _animTime;
        /// <summary>
        /// Multiplier applied to every deltaTime in Update; the constructor stores it unchanged.
        /// </summary>
        private float _timeFactor;

        /// <summary>
        /// 动画当前时间
        /// </summary>
        private float _currentTime;

        private PlayMode _mode;

        /// <summary>
        /// 播放区域的
        /// </summary>
        private float _sectionStartTime;

        /// <summary>
        /// Like _sectionStartTime, this is stored already multiplied by 4.8 by the section Play
        /// methods.
        /// </summary>
        private float _sectionEndTime;

        public AnimationTimeController(float animationTime, float timeFactor)
        {
            _timeFactor = timeFactor;
            _animTime = 0;
            _currentTime = 0;
            _mode = PlayMode.Hold;
            _animTime = animationTime;
        }

        public void PlayForwardLoop()
        {
            // A zero-length animation keeps its current mode; the same guard appears in each
            // non-section Play method and in Stop(bool).
            if (_animTime == 0)
            {
                return;
            }
            _mode = PlayMode.Forward_Loop;
        }

        public void PlayBackwardLoop()
        {
            if (_animTime == 0)
            {
                return;
            }
            _mode = PlayMode.Backward_Loop;
        }

        public void PlayForwardClamp()
        {
            if (_animTime == 0)
            {
                return;
            }
            _mode = PlayMode.Forward_Clamp;
        }

        public void PlayBackwardClamp()
        {
            if (_animTime == 0)
            {
                return;
            }

            _mode = PlayMode.Backward_Clamp;
        }

        public void PlayStatic(float percentage)
        {
            if (_animTime == 0)
            {
                return;
            }
            _mode = PlayMode.Hold;
            // No clamping is done: with _animTime 10, percentage 0.5 gives 5 and 1.5 gives 15.
            _currentTime = _animTime * percentage;
        }

        public void PlaySectionLoop(float sectionStartTime, float sectionEndTime)
        {
            // Inputs are scaled by 4.8 before storing, so a section of 1 to 2 becomes 4.8 to 9.6,
            // and playback restarts at the section start.
            _sectionStartTime = sectionStartTime * 4.8f;
            _sectionEndTime = sectionEndTime * 4.8f;
            _currentTime = sectionStartTime * 4.8f;
            _mode = PlayMode.Section_Loop;
        }

        public void PlaySectionClamp(float sectionStartTime, float sectionEndTime)
        {
            _sectionStartTime = sectionStartTime * 4.8f;
            _sectionEndTime = sectionEndTime * 4.8f;
            _currentTime = sectionStartTime * 4.8f;
            _mode = PlayMode.Section_Clamp;
        }

        public void Stop()
        {
            // Stopping with no argument also rewinds to time zero.
            Stop(true);
        }

        public void Stop(bool reset)
        {
            if (_animTime == 0)
            {
                return;
            }
            _mode = PlayMode.Hold;
            if (reset)
            {
                _currentTime = 0;
            }
        }

        public float GetCurrentTime()
        {
            switch (_mode)
            {
                case PlayMode.Backward_Clamp:
                case PlayMode.Backward_Loop:
                    // Update keeps _currentTime at or below _animTime in these modes, so the
                    // mirrored value is not negative.
                    System.Diagnostics.Debug.Assert(_animTime >= _currentTime);
                    // _currentTime counts up even when playing backward; with _animTime 10 and
                    // _currentTime 3 this returns 7.
                    return _animTime - _currentTime;
                default:
                    return _currentTime;
            }
        }

        public void Update(float deltaTime)
        {
            if (_mode == PlayMode.Hold)
            {
                return;
            }

            // 根据播放速度因子计算 deltaTime
            float realDeltaTime = deltaTime * _timeFactor;

            _currentTime += realDeltaTime;
            switch (_mode)
            {
                case PlayMode.Forward_Loop:
                case PlayMode.Backward_Loop:
                    // Subtracts whole lengths until the time is back inside; with _animTime 10 and
                    // _currentTime 23 the result is 3. The Play methods refuse Loop modes when
                    // _animTime is zero.
                    while (_currentTime > _animTime)
                    {
                        _currentTime -= _animTime;
                    }
                    break;
                case PlayMode.Forward_Clamp:
                case PlayMode.Backward_Clamp:
                    if (_currentTime > _animTime)
                    {
                        _currentTime = _animTime;
                    }
                    break;
                case PlayMode.Section_Clamp:
                    // The whole animation length is checked first and ends the update there, so
                    // the section end is applied only while the time is still inside the
                    // animation.
                    if (_currentTime > _animTime)
                    {
                        _currentTime = _animTime;
                        return;
                    }
                    if (_currentTime > _sectionEndTime)
                    {
                        _currentTime = _sectionEndTime;
                    }
                    break;
                case PlayMode.Section_Loop:
                    if (_currentTime > _animTime)
                    {
                        _currentTime = _animTime;
                        return;
                    }
                    while (_currentTime > _sectionEndTime && _sectionEndTime > _sectionStartTime)
                    {
                        // Wraps the overshoot past the section end onto the section start (an
                        // empty section cannot wrap). Example: 4.8 to 9.6 with time at 10 gives 5.2.
                        _currentTime = _sectionStartTime + (_currentTime - _sectionEndTime);
                    }
                    break;
            }
        }

        public float GetAnimationTime()
        {
            return _animTime;
        }

        /// <summary>
        /// The constructor sets Hold and zero time, so each piece of playback state is copied over
        /// afterwards.
        /// </summary>
        public AnimationTimeController Clone()
        {
            AnimationTimeController ret = new AnimationTimeController(_animTime, _timeFactor);
            ret._currentTime = _currentTime;
            ret._mode = _mode;
            ret._sectionStartTime = _sectionStartTime;
            ret._sectionEndTime = _sectionEndTime;
            return ret;
        }

        /// <summary>
        /// 设置速度因子
        /// </summary>
        public void SetSpeedFactor(float speedFactor)
        {
            // A factor of 0.5 stores 2.4, so each Update then advances time by 2.4 times
            // deltaTime.
            _timeFactor = speedFactor * 4.8f;
        }
    }
}
