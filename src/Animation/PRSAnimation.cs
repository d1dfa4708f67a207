/*
 * Stores position, rotation and scale keyframe channels for one animated node and samples any
 * channel at a given tick. Keys sit either on a uniform grid (a start tick plus a fixed tick step,
 * with the same sample count in every channel) or at per-channel times set through the SetXKeyTime
 * methods. In difference mode each stored key is relative to that channel's key 0: an offset for
 * position, an inverse-rotation product for rotation, a per-axis ratio for scale. The Evaluate
 * methods convert the result to whichever form the caller asks for. Each evaluation gets a key
 * index and fraction from FindInterpKey or FindExactKey, then reads or interpolates through the
 * channel's interpolation object.
 */
using Microsoft.Xna.Framework;
using Engine.Base;
using System.Diagnostics;
using System;

namespace Engine.Animation {
    public class PRSAnimation {
        /// <summary>
        /// Positive in uniform mode and -1 in non-uniform mode; every key lookup branches on its
        /// sign.
        /// </summary>
        public int _uniformTicksPerSample;
        /// <summary>
        /// A positive uniformTicksPerSample selects uniform mode, where each channel has either no
        /// keys (count 0 or less) or exactly samples keys. A channel whose count is 0 or less gets
        /// no interpolation object, so its Evaluate method returns false.
        /// </summary>
        public PRSAnimation(int samples, int uniformTicksPerSample, int startTick, int posKeyNum, int rotKeyNum, int scaleKeyNum, bool differenceAnimation) {
            _initPRS.pos = new Vector3(0, 0, 0);
            _initPRS.rotation = new Quaternion(0, 0, 0, 1);
            _initPRS.scale = new Vector3(1, 1, 1);

            _differenceAnimation = differenceAnimation;
            if (uniformTicksPerSample > 0) {
                InitializeUniform(samples, uniformTicksPerSample, startTick);
                Debug.Assert(posKeyNum <= 0 || posKeyNum == samples);
                Debug.Assert(rotKeyNum <= 0 || rotKeyNum == samples);
                Debug.Assert(scaleKeyNum <= 0 || scaleKeyNum == samples);
                InitializeInterpolation(posKeyNum, rotKeyNum, scaleKeyNum);
                // Holds offsets from the first sample without startTick: 4 samples at 10 ticks
                // give 0, 10, 20, 30.
                _keys = new int[samples];
                for (int i = 0; i < samples; ++i) {
                    _keys[i] = i * uniformTicksPerSample;
                }
            } else {
                InitializeNonUniform(posKeyNum, rotKeyNum, scaleKeyNum);
                InitializeInterpolation(posKeyNum, rotKeyNum, scaleKeyNum);
            }

        }
        public void SetTimeKey(int[] key) {
            _keys = key;
        }
        public void SetPositionKey(int index, Vector3 pos) {
            // Key 0 becomes the reference for difference mode, so it must be set before any other
            // index. Otherwise earlier keys are measured against the identity defaults set in the
            // constructor.
            if (index == 0) {
                _initPRS.pos = pos;
            }

            if (_differenceAnimation) {
                // In difference mode key 0 itself is stored as a zero offset.
                _posInterpolation.Keys[index] = pos - _initPRS.pos;
            } else {
                _posInterpolation.Keys[index] = pos;
            }
        }
        public void SetRotationKey(int index, Quaternion rot) {
            if (index == 0) {
                _initPRS.rotation = rot;
            }
            if (_differenceAnimation) {
                // Stores inverse(first) * rot so that first * stored gives rot back, which is the
                // reverse step EvaluateRotation uses.
                Quaternion invRot1 = Quaternion.Inverse(_initPRS.rotation);
                _rotInterpolation.Keys[index] = invRot1 * rot;
            } else {
                _rotInterpolation.Keys[index] = rot;
            }
        }
        public void SetScaleKey(int index, Vector3 scale) {
            if (index == 0) {
                _initPRS.scale = scale;
            }
            if (_differenceAnimation) {
                Vector3 ret = Vector3.Zero;
                // Per-axis ratio to key 0, so key 0 itself is stored as (1, 1, 1).
                ret.X = scale.X / _initPRS.scale.X;
                ret.Y = scale.Y / _initPRS.scale.Y;
                ret.Z = scale.Z / _initPRS.scale.Z;
                _scaleInterpolation.Keys[index] = ret;
            } else {
                _scaleInterpolation.Keys[index] = scale;
            }
        }

        public void SetPositionKeyTime(int index, int time) {
            // Valid only in non-uniform mode. _animTime grows to the latest time set across all
            // three channels.
            Debug.Assert(_uniformTicksPerSample < 0);
            _animTime = Math.Max(_animTime, time);
            _posTimes[index] = time;
        }
        public void SetRotationKeyTime(int index, int time) {
            Debug.Assert(_uniformTicksPerSample < 0);

            _animTime = Math.Max(_animTime, time);
            _rotTimes[index] = time;
        }
        public void SetScaleKeyTime(int index, int time) {
            Debug.Assert(_uniformTicksPerSample < 0);

            _animTime = Math.Max(_animTime, time);
            _scaleTimes[index] = time;
        }
        public bool EvaluatePosition(ref Vector3 result, int time, bool difference, bool exactKey) {
            if (_posInterpolation == null) {
                return false;
            }
            // exactKey snaps to the key at or before time, with no blending.
            if (exactKey == true) {
                result = _posInterpolation.Keys[FindExactKey(time, _posTimes)];
            } else {
                int key = 0;
                float t = 0.0f;
                // A false return means time is clamped before the first key or after the last, so
                // the boundary key is returned unchanged.
                if (FindInterpKey(time, ref t, ref key, _posTimes) == false) {
                    result = _posInterpolation.Keys[key];
                } else {
                    _posInterpolation.Interpolate(ref result, t, key);
                }
            }

            // Conversion happens only when the requested form differs from the stored form. For
            // example, a stored offset (1,0,0) with key 0 at (5,0,0) and difference false yields
            // (6,0,0).
            if (difference == _differenceAnimation) {
            } else if (difference) {
                result = result - _initPRS.pos;
            } else {
                result = result + _initPRS.pos;
            }
            return true;
        }
        public bool EvaluateRotation(ref Quaternion result, int time, bool difference, bool exactKey) {
            if (_rotInterpolation == null) {
                return false;
            }
            if (exactKey == true) {
                result = _rotInterpolation.Keys[FindExactKey(time, _rotTimes)];
            } else {
                int key = 0;
                float t = 0.0f;
                if (FindInterpKey(time, ref t, ref key, _rotTimes) == false) {
                    result = _rotInterpolation.Keys[key];
                } else
                    _rotInterpolation.Interpolate(ref result, t, key);
            }

            if (difference == _differenceAnimation) {
            } else if (difference) {
                Quaternion invRot1 = Quaternion.Inverse(_initPRS.rotation);
                // Uses the same left-multiply order as SetRotationKey, so the two conversions undo
                // each other.
                result = invRot1 * result;
            } else {
                result = _initPRS.rotation * result;
            }

            return true;
        }
        public bool EvaluateScale(ref Vector3 result, int time, bool difference, bool exactKey) {
            if (_scaleInterpolation == null) {
                return false;
            }
            if (exactKey == true) {
                result = _scaleInterpolation.Keys[FindExactKey(time, _scaleTimes)];
            } else {
                int key = 0;
                float t = 0.0f;
                if (FindInterpKey(time, ref t, ref key, _scaleTimes) == false) {
                    result = _scaleInterpolation.Keys[key];
                } else {
                    _scaleInterpolation.Interpolate(ref result, t, key);
                }
            }

            if (difference == _differenceAnimation) {
            } else if (difference) {
                // Dividing per axis turns an absolute scale into a ratio to key 0; the multiply
                // branch below reverses it.
                result.X = result.X / _initPRS.scale.X;
                result.Y = result.Y / _initPRS.scale.Y;
                result.Z = result.Z / _initPRS.scale.Z;
            } else {
                result.X = result.X * _initPRS.scale.X;
                result.Y = result.Y * _initPRS.scale.Y;
                result.Z = result.Z * _initPRS.scale.Z;
            }
            return true;
        }
        public int GetAnimationTime() {
            return _animTime;
        }
        /// <summary>
        /// Returns 0 in non-uniform mode, because _uniformSamples is never assigned there.
        /// </summary>
        public int GetSamples() {
            return _uniformSamples;
        }
        /// <summary>
        /// Forwards to each channel that exists; channels without keys are skipped.
        /// </summary>
        public void CalcCoefficients() {
            if (_posInterpolation != null) {
                _posInterpolation.CalcCoefficients();
            }
            if (_scaleInterpolation != null) {
                _scaleInterpolation.CalcCoefficients();
            }
            if (_rotInterpolation != null) {
                _rotInterpolation.CalcCoefficients();
            }
        }
        void InitializeUniform(int samples, int uniformTicksPerSample, int startTick) {
            _startTick = startTick;
            _uniformTicksPerSample = uniformTicksPerSample;
            // The tick of the last sample: 5 samples of 10 ticks starting at 100 end at 140.
            _animTime = startTick + (samples - 1) * uniformTicksPerSample;
            _uniformSamples = samples;
            // The reciprocal is cached so FindInterpKey can multiply instead of divide.
            _invUniformTicksPerSample = 1f / (float)_uniformTicksPerSample;
        }
        void InitializeNonUniform(int posKeyNum, int rotKeyNum, int scaleKeyNum) {
            _animTime = 0;
            _uniformTicksPerSample = -1;
            _startTick = -1;

            // The time arrays exist only in this mode. In uniform mode they stay null, and the
            // lookups never read them.
            _posTimes = new int[posKeyNum];
            _rotTimes = new int[rotKeyNum];
            _scaleTimes = new int[scaleKeyNum];
        }

        void InitializeInterpolation(int posKeyNum, int rotKeyNum, int scaleKeyNum) {
            if (posKeyNum > 0) {
                _posInterpolation = new InterpolationVector3Linear(posKeyNum);
            }
            if (scaleKeyNum > 0) {
                _scaleInterpolation = new InterpolationVector3Linear(scaleKeyNum);
            }
            if (rotKeyNum > 0) {
                _rotInterpolation = new InterpolationQuaternionMatrix(rotKeyNum);
            }
        }
        /// <summary>
        /// In uniform mode this is the floor of (time - start) / step, clamped to [0, samples - 1];
        /// with start 0, step 10 and time 25 it gives 2. In non-uniform mode it is the last index
        /// whose time is not after time, clamped to the ends. The times must be ascending.
        /// </summary>
        int FindExactKey(int time, int[] times) {
            if (_uniformTicksPerSample > 0) {
                if (time <= _startTick) {
                    return 0;
                } else if (time >= _animTime) {
                    return _uniformSamples - 1;
                } else {
                    return (time - _startTick) / _uniformTicksPerSample;
                }
            }

            if (time <= times[0]) {
                return 0;
            }

            if (time >= times[times.Length - 1]) {
                return times.Length - 1;
            }

            // Scanning down from the second-to-last key returns the last key not after time.
            // Because time > times[0] here, the loop returns by i = 0 at the latest. For times
            // [0,10,30] and time 15 it gives 1.
            for (int i = times.Length - 2; i >= 0; --i) {
                if (time >= times[i]) {
                    return i;
                }
            }
            throw new Exception("shouldn't happen here");
        }

        bool FindInterpKey(int time, ref float t, ref int key0, int[] times) {
            if (_uniformTicksPerSample > 0) {
                if (time <= _startTick) {
                    key0 = 0;
                    return false;
                } else if (time >= _animTime) {
                    key0 = _uniformSamples - 1;
                    return false;
                }
                key0 = (time - _startTick) / _uniformTicksPerSample;
                // With start 0, step 10 and time 25, key0 is 2 and t is 5 * 0.1 = 0.5.
                t = (time - _startTick) % _uniformTicksPerSample * _invUniformTicksPerSample;
                return true;
            }

            if (time <= times[0]) {
                key0 = 0;
                return false;
            }

            if (time >= times[times.Length - 1]) {
                key0 = times.Length - 1;
                return false;
            }

            for (int i = times.Length - 2; i >= 0; --i) {
                if (time >= times[i]) {
                    key0 = i;
                    // For times [0,10,30] and time 20, key0 is 1 and t is 10 / 20 = 0.5.
                    t = (float)(time - times[i]) / (float)(times[i + 1] - times[i]);
                    return true;
                }
            }
            throw new Exception("shouldn't happen here");
        }
        /// <summary>
        /// Returns the array built by the constructor in uniform mode, or the one given to
        /// SetTimeKey. In non-uniform mode it is null until SetTimeKey is called.
        /// </summary>
        public int[] GetTimesKey() {
            return _keys;
        }
        int _animTime;
        int[] _posTimes;
        int[] _rotTimes;
        int[] _scaleTimes;
        int[] _keys;


        int _startTick;
        int _uniformSamples;
        float _invUniformTicksPerSample;

        InterpolationVector3 _posInterpolation;
        InterpolationVector3 _scaleInterpolation;
        InterpolationQuaternion _rotInterpolation;

        bool _differenceAnimation;
        /// <summary>
        /// Holds each channel's key 0 value (identity if never set), the reference for all
        /// difference conversions.
        /// </summary>
        PRSData _initPRS;

    }
}
