using Engine;
using Engine.Animation;
using Microsoft.Xna.Framework;

namespace Engine.Animation
{
    /// <summary>
    /// Flags: channels combine by bitwise OR, so PosRot is 3 and All is 7.
    /// </summary>
    public enum SkeletonAnimationChannel : int
    {
        None = 0,
        Position = 1,
        Rotation = 2,
        Scaling = 4,
        PosRot = Position | Rotation,
        All = Position | Rotation | Scaling
    };

    /// <summary>
    /// Static holds a single pose; the Loop modes wrap around, and the Clamp modes hold the end
    /// key.
    /// </summary>
    public enum AnimationPlayMode : int
    {
        Static = 0,
        Forward = 1,
        Backward = 2,
        ForwardLoop = 3,
        BackwardLoop = 4,
        ForwardClamp = 5,
        BackwardClamp = 6,
        SectionClamp = 7,
        SectionLoop = 8,
        SinglePlay = Static,
    }

    /// <summary>
    /// Bone animation blend modes
    /// </summary>
    public enum SkeletonBlendMode
    {
        /// <summary>
        /// Mix animations - default mode, A linear blend of each bone's weight
        /// </summary>
        Mix = 0,

        /// <summary>
        /// Additive animations - starts from neutral 0 transform state and applies transforms
        /// on top of it
        /// </summary>
        Additive = 1,

        /// <summary>
        /// Overlay animation mode - starts from source state and applies transforms on top
        /// </summary>
        Overlay = 2
    }

    /// <summary>
    /// The per-track state that is gathered before the tracks are blended into one skeleton pose.
    /// </summary>
    struct SkeletonBlendElement
    {
        public uint preTransformMask;
        public Vector3 preScale;
        public Quaternion preRotation;
        public Vector3 preTranslation;
        public Skeleton skeleton;
        public int time;
        public float weight;
        public bool differenceAnim;
        public SkeletonBlendMode mode;
        /// <summary>
        /// One weight for each bone subgroup; these scale the track weight for the bones in that
        /// group.
        /// </summary>
        public float[] groupWeights;
        public bool exactKey;
    }

    /// <summary>
    /// SnapshotData
    /// </summary>
    public struct SnapShotData
    {
        /// <summary>
        /// A captured pose that is blended in with this weight. The three arrays are indexed per
        /// bone and must have the same length.
        /// </summary>
        public float snapshotBlendWeight;
        public Vector3[] snapshotTranslations;
        public Quaternion[] snapshotRotations;
        public Vector3[] snapshotScales;

    }

    public struct PRSData
    {
        public Vector3 pos;
        public Quaternion rotation;
        public Vector3 scale;
    };

    public enum PlayMode
    {
        /// <summary>暂无动画播放信息</summary>
        Pause,
        /// <summary>一次性动画，播放完后Active 返回false</summary>
        PlayOnce,
        /// <summary>循环播放动画</summary>
        PlayLoop,
    }
}
