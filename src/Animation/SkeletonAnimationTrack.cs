/*
 * Keeps the playback state of one skeleton animation on a layer: play mode, current time, a blend
 * weight that fades toward a target, optional per-group weights and an optional pre-transform. A
 * Play* method or PlayStatic resets the time and weights and activates the track, then each Update
 * call advances time by the speed-scaled delta according to the mode and moves the current weight
 * toward the target. Callers read the results through GetCurrentAnimTime, GetCurrentWeight,
 * GroupWeight and GetPreTransform. Clone copies the per-instance state but hands the copy the same
 * ShareData instance, so the skeleton, time factor, length, definition and ID are shared.
 */
using Microsoft.Xna.Framework;
using System;


namespace Engine.Animation
{
	/// <summary>
	/// 代表了骨骼动画中的一个轨道
	/// </summary>
	internal class SkeletonAnimationTrack : ISkeletonAnimationTrack
	{
        /// <summary>
        /// Values that a track and all of its clones hold by reference; the public constructor
        /// fills them and the private constructor reuses them.
        /// </summary>
        private class ShareData
        {
            public Skeleton skeleton;
            public float timeFactor;
            /// <summary>
            /// Track length, set once as skeleton.GetAnimationTime() multiplied by 0.001, so a
            /// skeleton value of 2000 becomes 2.0; every end, wrap and clamp test in Update and
            /// GetCurrentAnimTime compares against this number.
            /// </summary>
            public float animationTime;
            public SkeletonDefinition skeletonDefinition;

            public int trackID;
        }

		/// <summary>
		/// 差异动画
		/// </summary>
		private bool _differenceAnim;

        /// <summary>
        /// Only stored and returned through ExactKey; nothing in this class reads it.
        /// </summary>
        private bool _exactKey;

		/// <summary>
		/// 预变换掩码
		/// </summary>
		private uint _preTransformMask;

		/// <summary>
		/// 预变换的缩放变换
		/// </summary>
		private Vector3 _preScale;

		/// <summary>
		/// 预变换的旋转变换
		/// </summary>
		private Quaternion _preRotation;

		/// <summary>
		/// 预变换的平移变换
		/// </summary>
		private Vector3 _preTranslation;

		/// <summary>
		/// 动画的播放的模式
		/// </summary>
		private AnimationPlayMode _playMode;

		/// <summary>
		/// 当前的播放的时间
		/// </summary>
		private float _currentTime;

		/// <summary>
		/// 权重因子，最后的权重值从0到1
		/// </summary>
		private float _weightFactor;

		/// <summary>
		/// 当前的权重
		/// </summary>
		private float _currentWeight;

		/// <summary>
		/// 目标的权重
		/// </summary>
		private float _targetWeight;

		/// <summary>
		/// 剩余权重渡科时间
		/// </summary>
		private float _weightTransitionTimeLeft;

		/// <summary>
		/// 自动渡出时间
		/// </summary>
		private float _autoFadeOutTime;

		/// <summary>
		/// 当前动画的总采样数
		/// </summary>
		private int _totalSamples;

		/// <summary>
		/// Track是否是活动的
		/// </summary>
		private bool _active;

		/// <summary>
		/// 动画的层
		/// </summary>
		private int _layer;

		/// <summary>
		/// 动画的混合模式
		/// </summary>
		private SkeletonBlendMode _blendMode;

		/// <summary>
		/// 组权重
		/// </summary>
		private float[] _groupWeights;

		/// <summary>
		/// 动画的速度因子
		/// </summary>
		private float _speedFactor;


        /// <summary>
        /// A track built by the public constructor gets its own ShareData, while Clone passes this
        /// same instance to the copy.
        /// </summary>
        private ShareData _shareData=new ShareData();

        /// <summary>
        /// 骨骼动画轨道的构造函数
        /// </summary>
        /// <param name="skeleton">轨道对应的骨骼</param>
        /// <param name="timeFactor">时间的变化因子</param>
        /// <param name="layer">轨道所在的层值</param>        
        /// <param name="skeletonDefinition">骨骼的绑定信息</param>
        public SkeletonAnimationTrack(Skeleton skeleton, float timeFactor, int layer, SkeletonDefinition skeletonDefinition,int trackID)
        {
            _speedFactor = 1.0f;
            _layer = layer;
            _shareData.timeFactor = timeFactor;

            _shareData.skeleton = skeleton;

            // 初始播放模式
            _playMode = AnimationPlayMode.Forward;

            // 默认情况下，不是活动的
            _active = false;

            // 初始化动画的长度
            _shareData.animationTime =
                _shareData.skeleton.GetAnimationTime() * 0.001f;

            _targetWeight = 1.0f;

            // 当前播放的时间
            _currentTime = 0.0f;

            // 当前的权重
            _currentWeight = 0.0f;

            // 目标权重
            _targetWeight = 0.0f;

            // 权重渡科时间
            _weightTransitionTimeLeft = 0.0f;

            // 自动渡出时间
            _autoFadeOutTime = -1.0f;

            _shareData.trackID = trackID;
            _weightFactor = 1.0f;

            // The definition is kept only when it has at least one group; otherwise it stays null,
            // _groupWeights stays null, and IsSubAnimation returns false.
            if (null != skeletonDefinition && skeletonDefinition.GroupNum > 0)
            {
                _shareData.skeletonDefinition = skeletonDefinition;
            }
            else
            {
                _shareData.skeletonDefinition = null;
            }

            if (null != _shareData.skeletonDefinition)
            {
                _groupWeights = new float[_shareData.skeletonDefinition.GroupNum];
                // Every group starts at full weight 1.0 until SetSubGroupWeight changes it.
                for (int i = 0; i < _groupWeights.Length; i++)
                {
                    _groupWeights[i] = 1.0f;
                }
            }

            // The key count is read once here, and Clone copies it; later changes to the skeleton
            // are not picked up.
            _totalSamples = skeleton.GetTotalKeys();
            

            // New tracks blend in Mix mode until SetBlendMode is called.
            _blendMode = SkeletonBlendMode.Mix;
        }

		/// <summary>
		/// 开启或者关闭差异模式
		/// </summary>
		/// <param name="enabled"></param>
		public void EnableDifferenceAnimation(bool enabled)
		{
			_differenceAnim = enabled;
		}

		/// <summary>
		/// 当前是否是差异动画
		/// </summary>
		/// <returns></returns>
		public bool IsDifferenceAnimation()
		{
			return _differenceAnim;
		}

		/// <summary>
		/// 将Track置成某个时间的静止状态
		/// </summary>
		/// <param name="percentage">时间的百分比</param>
		/// <param name="targetWeight"></param>
		public void PlayStatic(float percentage, float targetWeight)
		{
			// 当前的权重
			_currentWeight = 0.0f;

			// 播放的模式
			_playMode = AnimationPlayMode.Static;

			// 当前的播放时间
			_currentTime = _shareData.animationTime * percentage;

			// 当前的权重和目标权重
			_currentWeight = _targetWeight = targetWeight;

			// 权重渡出的剩余时间
			_weightTransitionTimeLeft = 0.0f;

			// 自动渡出时间，-1表示为无效值
			_autoFadeOutTime = -1.0f;

			// 设置为激活状态
			_active = true;
		}

		/// <summary>
		/// 播放一次动画,从前往后
		/// </summary>
		/// <param name="fadeInTime">动画渡入时间</param>
		/// <param name="fadeOutTime">动画爬出时间</param>
		/// <param name="targetWeight">目标权重</param>
		public void PlayForward(float fadeInTime, float fadeOutTime, float targetWeight)
		{
			// Forward always starts from weight 0 whatever fadeInTime is; with fadeInTime 0 the
			// transition time is 0, so the first Update sets the weight straight to the target.
			_currentWeight = 0.0f;

			_playMode = AnimationPlayMode.Forward;

			// 动画渡入的剩余时间
			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;

			// A positive value makes Update start scaling the weight down once the time left in
			// the animation is shorter than this; zero or a negative value disables the automatic
			// fade.
			_autoFadeOutTime = fadeOutTime * _shareData.timeFactor;

			// 播放的时间
			_currentTime = 0.0f;

			_targetWeight = targetWeight;

			// 当前的权重
			_currentWeight = 0.0f;

			_active = true;
		}

		/// <summary>
		/// 播放一次动画，从后往前
		/// </summary>
		/// <param name="fadeInTime"></param>
		/// <param name="fadeOutTime"></param>
		/// <param name="targetWeight"></param>
		public void PlayBackward(float fadeInTime, float fadeOutTime, float targetWeight)
		{
			if (fadeInTime <= 0.0f)
			{
				_currentWeight = 1.0f;
			}
			else
			{
				_currentWeight = 0.0f;
			}

			_playMode = AnimationPlayMode.Backward;

			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;
			_autoFadeOutTime = fadeOutTime * _shareData.timeFactor;

			_targetWeight = targetWeight;

			// This unconditional reset overrides the branch above, so Backward always starts from
			// weight 0.
			_currentWeight = 0.0f;

			_currentTime = 0.0f;

			_active = true;
		}

        /// <summary>
        /// Count captured in the constructor from skeleton.GetTotalKeys().
        /// </summary>
        public int GetTotalSamples()
        {
            return _totalSamples;
        }


		/// <summary>
		/// 从前进行循环播放
		/// </summary>
		public void PlayForwardLoop(float fadeInTime, float targetWeight)
		{
			// With no fade-in the weight starts at 1.0 rather than at targetWeight; because the
			// transition time left is then 0, the first Update replaces it with the target.
			if (fadeInTime <= 0.0f)
			{
				_currentWeight = 1.0f;
			}
			else
			{
				_currentWeight = 0.0f;
			}

			_playMode = AnimationPlayMode.ForwardLoop;

			// Fade durations are multiplied by the shared time factor, but the deltas passed to
			// Update are not, so the factor stretches or shrinks fades relative to playback.
			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;

			// 自动渡出时间无效
			_autoFadeOutTime = -1.0f;

			_targetWeight = targetWeight;

			// 当前的时间
			_currentTime = 0.0f;

			_active = true;
		}

		/// <summary>
		/// 从后面前方向进行自动循环播放
		/// </summary>
		/// <param name="fadeInTime"></param>
		/// <param name="targetWeight"></param>
		public void PlayBackwardLoop(float fadeInTime, float targetWeight)
		{
			if (fadeInTime <= 0.0f)
			{
				_currentWeight = 1.0f;
			}
			else
			{
				_currentWeight = 0.0f;
			}

			_playMode = AnimationPlayMode.BackwardLoop;

			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;

			_autoFadeOutTime = -1.0f;

			_targetWeight = targetWeight;

			_currentTime = 0.0f;

			_active = true;
		}

		/// <summary>
		/// 从前面后方向进行自动播放一次
		/// </summary>
		/// <param name="fadeInTime">权重渡入时间</param>
		/// <param name="targetWeight">目标权重</param>
		public void PlayForwardClamp(float fadeInTime, float targetWeight)
		{
			if (fadeInTime <= 0.0f)
			{
				_currentWeight = 1.0f;
			}
			else
			{
				_currentWeight = 0.0f;
			}

			_playMode = AnimationPlayMode.ForwardClamp;

			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;

			// 自动渡出时间始终无效
			_autoFadeOutTime = -1.0f;

			_targetWeight = targetWeight;

			// 当前的动画播放时间
			_currentTime = 0.0f;

			_active = true;
		}

		/// <summary>
		/// 从后向前方向是自动播放一次
		/// </summary>
		/// <param name="fadeInTime"></param>
		/// <param name="targetWeight"></param>
		public void PlayBackwardClamp(float fadeInTime, float targetWeight)
		{
			if (fadeInTime <= 0.0f)
			{
				_currentWeight = 1.0f;
			}
			else
			{
				_currentWeight = 0.0f;
			}

			_playMode = AnimationPlayMode.BackwardClamp;

			_weightTransitionTimeLeft = fadeInTime * _shareData.timeFactor;

			_autoFadeOutTime = -1.0f;

			_targetWeight = targetWeight;

			_currentTime = 0.0f;

			_active = true;
		}

		/// <summary>
		/// 改变目标权重
		/// </summary>
		/// <param name="transitionTime">动画渡过的时间</param>
		/// <param name="targetWeight">动画的目标权重</param>
		public void ChangeTargetWeight(float transitionTime, float targetWeight)
		{
			// 如果动画不活动，则不做
			if (!Active)
			{
				// An inactive track ignores weight changes; the next Play call sets its own target
				// instead.
				return;
			}

			// 设置权重渡出时间
			_weightTransitionTimeLeft = transitionTime * _shareData.timeFactor;

			// 设置目标权重
			_targetWeight = targetWeight;
		}

		/// <summary>
		/// 停止动画
		/// </summary>
		public void Stop()
		{
			// Clearing all weight and fade state means a later Play starts from a known zero
			// weight.
			_active = false;
			_currentWeight = _targetWeight = 0;
			_weightTransitionTimeLeft = 0;
			_autoFadeOutTime = -1;
		}

		/// <summary>
		/// 轨道是否是活动的
		/// </summary>
		public bool Active
		{
			get
			{
				return _active;
			}
		}

		/// <summary>
		/// 设置子组合的权重
		/// </summary>
		/// <param name="groupName">子组名</param>
		/// <param name="weight">权重</param>
		public void SetSubGroupWeight(string groupName, float weight)
		{
			// Group weights exist only when the constructor received a definition with at least
			// one group, so any other track throws here.
			if (null == _groupWeights || _groupWeights.Length == 0)
			{
				throw new Exception("this is not an overlay animation");
			}

			// The definition maps the name to an index into _groupWeights; a negative index means
			// the name is unknown and throws before the array is touched.
			int groupID = _shareData.skeletonDefinition.GetGroupIndexByGroupName(groupName);
			if (groupID < 0)
			{
				throw new Exception("unknown groupname!");
			}

			_groupWeights[groupID] = weight;
		}

		/// <summary>
		/// 设置动画的层合并模式
		/// </summary>
		/// <param name="blendMode">动画的混合模式</param>
		public void SetBlendMode(SkeletonBlendMode blendMode)
		{
			_blendMode = blendMode;
		}

		/// <summary>
		/// 设置动画播放速度因子
		/// </summary>
		/// <param name="factor"></param>
		public void SetSpeedFactor(float factor)
		{
            System.Diagnostics.Debug.Assert(factor>=0.0f);
			// Update multiplies each delta by this value, e.g. factor 2 turns 0.016 into 0.032;
			// the scaled delta also drives weight transitions and the automatic fade.
			_speedFactor = factor;
		}

		/// <summary>
		/// 当前的动画是否是一个子动画(或者是一个蒙皮动画)
		/// </summary>
		/// <returns></returns>
		public bool IsSubAnimation()
		{
			return null != _groupWeights && _groupWeights.Length != 0;
		}

		public uint PreTransformMask
		{
			set
			{
				_preTransformMask = value;
			}
		}
		public Vector3 PreScale
		{
			set
			{
				_preScale = value;
			}
		}
		public Quaternion PreRotation
		{
			set
			{
				_preRotation = value;
			}
		}
		public Vector3 PreTranslation
		{
			set
			{
				_preTranslation = value;
			}
		}

		/// <summary>
		/// Mask bit 1 selects scale, bit 2 rotation and bit 4 translation; components whose bit is
		/// clear leave the caller's ref values unchanged, so mask 5 writes scale and translation
		/// and keeps the caller's rotation.
		/// </summary>
		public void GetPreTransform(out uint mask, ref Vector3 scale, ref Quaternion rotation, ref Vector3 translation)
		{
			mask = _preTransformMask;
			if ((mask & 1) == 1)
			{
				scale = _preScale;
			}
			if ((mask & 2) == 2)
			{
				rotation = _preRotation;
			}
			if ((mask & 4) == 4)
			{
				translation = _preTranslation;
			}
		}

		/// <summary>
		/// 当前动画的组权重
		/// </summary>
		public float[] GroupWeight
		{
			get
			{
				return _groupWeights;
			}
		}


		/// <summary>
		/// 当前动画绑定的骨骼
		/// </summary>
		public Skeleton Skeleton
		{
            get
            {
                return _shareData.skeleton;
            }
		}
        

        /// <summary>
        /// 向前进一定的时间
        /// </summary>
        /// <param name="deltaTime">前进的时间</param>
        public void Update(float deltaTime)
        {
            // 如果动画不是活动的，则返回
            if (!Active)
            {
                return;
            }

            // 处理速度因子
            deltaTime = _speedFactor == 1.0f ? deltaTime : deltaTime * _speedFactor;

            // Backward and the other Backward modes advance _currentTime forward like their
            // Forward counterparts; the reversal happens only when GetCurrentAnimTime maps the
            // time.
            switch (_playMode)
            {
                case AnimationPlayMode.Forward:
                case AnimationPlayMode.Backward:
                    {
                        // 时间直接更新
                        _currentTime += deltaTime;

                        // Reaching the end deactivates the track and returns before the weight
                        // update, so GetCurrentWeight then reports 0.
                        if (_currentTime >= _shareData.animationTime)
                        {
                            // 动画播放完成，终止动画
                            _active = false;
                            return;
                        }
                        else
                        {
                            // 如果动画应该被自动渡出
                            if (_autoFadeOutTime > 0.0f
                                && _autoFadeOutTime + _currentTime > _shareData.animationTime)
                            {
                                // Time left before this step. With length 2.0, previous time 1.6
                                // and delta 0.1: time becomes 1.7, this is 0.4, and the weight is
                                // multiplied by 0.3/0.4 = 0.75, a linear ramp that reaches 0 at
                                // the end; the early return skips the fade-in transition.
                                float autoFadeOutTimeLeft = _shareData.animationTime - _currentTime + deltaTime;

                                // 更新当前权重
                                _currentWeight = _currentWeight * (autoFadeOutTimeLeft - deltaTime) / autoFadeOutTimeLeft;
                                return;
                            }
                        }
                    }
                    break;
                case AnimationPlayMode.ForwardLoop:
                case AnimationPlayMode.BackwardLoop:
                    {
                        // A zero length is handled separately because the subtraction loop below
                        // would never end when it subtracts 0.
                        if (_shareData.animationTime == 0.0f)
                        {
                            _currentTime = 0.0f;
                        }
                        else
                        {
                            _currentTime += deltaTime;
                            // Wraps by whole lengths, e.g. length 2.0, time 1.8 plus 0.5 gives
                            // 2.3, then 0.3; a time exactly equal to the length is not wrapped.
                            while (_shareData.animationTime < _currentTime)
                            {
                                _currentTime -= _shareData.animationTime;
                            }
                        }
                    }
                    break;
                case AnimationPlayMode.ForwardClamp:
                case AnimationPlayMode.BackwardClamp:
                    {
                        // 如果当前的播放时间已经到了动画的末尾，则时间就不在向后前进
                        if (_currentTime < _shareData.animationTime)
                        {
                            // Time stops advancing once it reaches the length but may overshoot by
                            // the last delta (1.95 + 0.1 = 2.05); GetCurrentAnimTime clamps that
                            // back to the length, and the track stays active.
                            _currentTime += deltaTime;
                        }
                    }
                    break;
                // Static time never moves, but the weight transition below still runs.
                case AnimationPlayMode.Static:
                    {
                        // 如果Track处于静止状态，则不用更新Track了
                    }
                    break;
                default:
                    break;
            }

            // Each step moves the weight by the fraction of the remaining time consumed, giving a
            // linear ramp: from 0 to 1 over 0.3 with deltas of 0.1, the weight goes 0.333, 0.667,
            // 1.0.
            if (_weightTransitionTimeLeft > 0.0f)
            {
                // 如果权重的渡科时间大于0.0f,则需要更新轨道的权重设置

                // 使用时间更新权重
                float weightTransitionTime = System.Math.Min(deltaTime, _weightTransitionTimeLeft);

                _currentWeight += (_targetWeight - _currentWeight) * weightTransitionTime / _weightTransitionTimeLeft;

                _weightTransitionTimeLeft -= weightTransitionTime;
            }

            // Snaps to the target once the transition is over, which also covers a transition time
            // of 0 set by a Play call or ChangeTargetWeight.
            if (_weightTransitionTimeLeft <= 0.0f)
            {
                // 更新当前的权重
                _currentWeight = _targetWeight;
            }
        }
        public bool ExactKey
        {
            get
            {
                return _exactKey;
            }
            set
            {
                _exactKey = value;
            }
        }

		/// <summary>
		/// 获得当前的目标权重
		/// </summary>
		/// <returns></returns>
		public float GetCurrentWeight()
		{
			// Inactive tracks contribute 0; active ones scale the faded weight by the factor from
			// SetWeightFactor.
			if (Active)
			{
				return _currentWeight * _weightFactor;
			}
			else
			{
				return 0.0f;
			}
		}

		/// <summary>
		/// 当前的动画播放时间
		/// </summary>
		/// <returns></returns>
		public float GetCurrentAnimTime()
		{
			// An inactive track reports time 0 regardless of where it stopped.
			if (!Active)
			{
				return 0.0f;
			}

			switch (_playMode)
			{
				case AnimationPlayMode.Static:
					{
						return _currentTime;
					}
				case AnimationPlayMode.Forward:
					{
						return Math.Min(_shareData.animationTime, _currentTime);
					}
				case AnimationPlayMode.Backward:
					{
						// Backward modes map elapsed time onto the clip from the end: length 2.0
						// with 0.5 elapsed gives 1.5, and the result never drops below 0.
						return Math.Max(0.0f, _shareData.animationTime - _currentTime);
					}
				case AnimationPlayMode.ForwardLoop:
					{
						if (_currentTime > _shareData.animationTime)
						{
							return _currentTime - _shareData.animationTime;
						}
						else
						{
							return _currentTime;
						}
					}
				case AnimationPlayMode.BackwardLoop:
					{
						// Same reversal for the looping mode, e.g. length 2.0 and time 0.3 give
						// 1.7; the branch above covers a time beyond the length.
						if (_currentTime > _shareData.animationTime)
						{
							return _shareData.animationTime - (_currentTime - _shareData.animationTime);
						}
						else
						{
							return _shareData.animationTime - _currentTime;
						}
					}
				case AnimationPlayMode.ForwardClamp:
					{
						// Clamps any overshoot left by the last Update step to the clip length.
						return Math.Min(_shareData.animationTime, _currentTime);
					}

				case AnimationPlayMode.BackwardClamp:
					{
						return Math.Max(0.0f, _shareData.animationTime - _currentTime);
					}
				default:
					return 0.0f;
			}
		}

		/// <summary>
		/// 获得当前的动画播放层
		/// </summary>
		public int Layer
		{
			get
			{
				return _layer;
			}
		}     
		
		/// <summary>
		/// 获得当前动画的动画混合模式
		/// </summary>
		/// <returns></returns>
		public SkeletonBlendMode GetBlendMode()
		{
			return _blendMode;
		}

		/// <summary>
		/// 骨骼动画的克隆
		/// </summary>
		/// <returns>新克隆的动画</returns>
		public SkeletonAnimationTrack Clone()
		{
			// The copy shares this track's ShareData object rather than a new one, so it reports
			// the same ID, skeleton, length and time factor.
			SkeletonAnimationTrack track = new SkeletonAnimationTrack(_shareData);

			track._differenceAnim = _differenceAnim;
			track._playMode = _playMode;
			track._currentTime = _currentTime;
			track._totalSamples = _totalSamples;
			track._currentWeight = _currentWeight;
			track._targetWeight = _targetWeight;
			track._weightTransitionTimeLeft = _weightTransitionTimeLeft;
			track._autoFadeOutTime = _autoFadeOutTime;
			track._active = _active;
			track._layer = _layer;
			track._blendMode = _blendMode;
			track._weightFactor = _weightFactor;

			if (null != _groupWeights)
			{
				// The group weight array is copied, so SetSubGroupWeight on the clone does not
				// change the original's weights.
				track._groupWeights = _groupWeights.Clone() as float[];
			}

			track._speedFactor = _speedFactor;
			track._preTransformMask = _preTransformMask;
			track._preScale = _preScale;
			track._preRotation = _preRotation;
			track._preTranslation = _preTranslation;

			return track;
		}

        /// <summary>
        /// Comes from the shared data, so a track and its clones return the same ID.
        /// </summary>
        public int ID
        {
            get
            {
                return _shareData.trackID;
            }
        }

        /// <summary>
        /// Used only as a multiplier in GetCurrentWeight; it does not affect fades, target weight
        /// or time.
        /// </summary>
        public void SetWeightFactor(float weightFactor)
        {
            _weightFactor = weightFactor;
        }



        //----------------------------------------------------------
        //              私有方法
        //----------------------------------------------------------

        private SkeletonAnimationTrack(ShareData shareData)
        {
            // Only Clone uses this constructor; every other field keeps its default until Clone
            // copies it over.
            _shareData = shareData;
        }
    }
}
