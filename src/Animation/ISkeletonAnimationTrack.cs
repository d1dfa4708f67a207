using Microsoft.Xna.Framework;

namespace Engine.Animation
{
    /// <summary>
    /// Defines the operations that every skeleton animation should be able to perform.
    /// </summary>
    public interface ISkeletonAnimationTrack
    {
        //---------------------------------------------------------------------
        // Playback to pose
        /// <summary>
        /// Switches the animation track into PMODE_STATIC, with no blend-in/blend-out effect.
        /// 
        /// If targetWeight specifies, the weight of the track once this function has been carried out
        /// will be modified to the provided target weight.  This is useful for animations which core
        /// purpose is to provide a static pose, but which may be blended with other animations
        /// at the same time.
        /// </summary>
        /// <param name="percentage">Should be a value between [0, 1], describes the percentage through
        /// the animation where the skeleton should adapt its pose.</param>
        void PlayStatic(float percentage, float targetWeight);

        //---------------------------------------------------------------------
        // Playback in time
        /// <summary>
        /// Switches the animation track into forward with optional fade in and fade out
        /// progress.
        /// </summary>
        void PlayForward(float fadeInTime, float fadeOutTime, float targetWeight);

        /// <summary>
        /// Switches the animation track into backward with optional fade in and fade out
        /// progress.
        /// </summary>
        void PlayBackward(float fadeInTime, float fadeOutTime, float targetWeight);

        /// <summary>
        /// Switches the animation track into forward_loop.
        /// </summary>
        void PlayForwardLoop(float fadeInTime, float targetWeight);
        
        /// <summary>
        /// Switches the animation track into backward_loop.
        /// </summary>
        void PlayBackwardLoop(float fadeInTime, float targetWeight);

        /// <summary>
        /// Switches the animation track into forward_clamp.
        /// </summary>
        void PlayForwardClamp(float fadeInTime, float targetWeight);

        /// <summary>
        /// Switches the animation track into backward_clamp.
        /// </summary>
        void PlayBackwardClamp(float fadeInTime, float targetWeight);

        //---------------------------------------------------------------------
        // Target weight management

        /// <summary>
        /// To change the target weight of an animation in progress for blending.
        /// </summary>
        /// <remarks>
        /// This is useful for smooth transitions between a base pose which is already in place. In
        /// that case you will start all your animations with this function so that they fade in,
        /// then switch all the other animations off with a normal Stop(), leaving you with the
        /// 'to' animation eased into position.
        /// </remarks>
        void ChangeTargetWeight(float transitionTime, float targetWeight);

        /// <summary>
        /// To stop an animation that in progress for blending.
        /// </summary>
        void Stop();

        /// <summary>
        /// Reports whether the track is currently contributing to the pose.
        /// </summary>
        bool Active { get; }
        // Is animation reached exact key
        // If animation track is normal track,or pmode!=backward_loop,forward_loop,backward_clamp,forward_clamp it return false
        bool ExactKey { get; set;} 

        /// <summary>
        /// Weights are set per named bone subgroup; the group names are defined by the skeleton
        /// data.
        /// </summary>
        void SetSubGroupWeight(string groupName, float weight);


        /// <summary>
        /// To set the blend mode of the bone animation.
        /// </summary>
        void SetBlendMode(SkeletonBlendMode blendMode);

        /// <summary>
        /// To set the multiplied speed factor of the animation time.
        /// </summary>
        void SetSpeedFactor(float factor);

        bool IsSubAnimation(); 

        /// <summary>
        /// To set the pre transform mask.
        /// </summary>
        uint PreTransformMask { set; }

        /// <summary>
        /// To set the pre scale of the skeleton.
        /// </summary>
        Vector3 PreScale { set; }

        /// <summary>
        /// To set the pre rotation of the skeleton.
        /// </summary>
        Quaternion PreRotation { set; }

        /// <summary>
        /// A difference animation is applied relative to another pose rather than as an absolute
        /// pose.
        /// </summary>
        void EnableDifferenceAnimation(bool enabled);
        bool IsDifferenceAnimation();
        void SetWeightFactor(float weightFactor);

        /// <summary>
        /// The total number of samples in the track; this bounds the sample index used by playback.
        /// </summary>
        int GetTotalSamples();

        /// <summary>
        /// To set the pre translation of the skeleton.
        /// </summary>
        Vector3 PreTranslation { set; }

        /// <summary>
        /// Animation track id. unique in a animation set.
        /// </summary>
        int ID { get; }
    }
}
