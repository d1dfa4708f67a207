/*
 * Holds the per-instance state of an effect node, including its frame range, local and global
 * transform, and attached actor, light, post-process pipeline, particle actor and audio cue.
 * Separate object pools hand out and take back particle systems, post-process pipelines, actors
 * and lights. Each GetNew method takes an object from its pool, and the matching Recycle method
 * puts it back into that same pool.
 */
using Engine.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    /// <summary>
    /// One live copy of a node, with its own transform and attached render, light and sound
    /// objects.
    /// </summary>
    public class SFXNodeInstance
    {
        public int genID;
        public int genIndex;

        public int activateFrame;
        public int endFrame;
        
        public int nodeIndex;
        public int parent;
        public Vector3 localTranslate;
        public Quaternion localRotate;
        public Vector3 localScale;

        public Matrix globalTransform;
        public Vector4 instanceData = Vector4.Zero;
        public float userAngle;
        public float userLocalAngle;

        public RenderableActor actor;
        public LightActor light;
        public PostProcessPipeline postProcess;
        public RenderableActor psActor;
        public Cue cue;
        public int childGenTrackAddr;
    }

    /// <summary>
    /// The pools are fields of each SFXNodeData, so objects are shared only by callers that use the
    /// same SFXNodeData.
    /// </summary>
    public class SFXNodeData
    {
        // single instance data
        private ObjectPool<PostProcessPipeline> postprocessPool = new ObjectPool<PostProcessPipeline>(4);
        private ObjectPool<RenderableActor> actorRecyclePool = new ObjectPool<RenderableActor>(16);
        private ObjectPool<LightActor> lightRecyclePool = new ObjectPool<LightActor>(4);
        private ObjectPool<ParticleSystem> psRecyclePool = new ObjectPool<ParticleSystem>(8);

        public int trackChildNum;

        public SFXNodeInstanceRPC rpc;

        public SFXNodeInstanceRPC transformRPC;

        /// <summary>
        /// An object from this pool should be given back through RecycleParticleSystem, not another
        /// Recycle method.
        /// </summary>
        public ParticleSystem GetNewParticleSystem()
        {
            ParticleSystem newPS = null;
            // The local starts as null, and the method returns whatever GetObject writes into it.
            this.psRecyclePool.GetObject(out newPS);
            return newPS;
        }

        public void RecycleParticleSystem(ParticleSystem ps)
        {
            this.psRecyclePool.PutObject(ps);
        }

        public PostProcessPipeline GetNewPostProcess()
        {
            PostProcessPipeline newPPP = null;
            this.postprocessPool.GetObject(out newPPP);
            return newPPP;
        }

        public void RecyclePostProcess(PostProcessPipeline pp)
        {
            postprocessPool.PutObject(pp);
        }

        public RenderableActor GetNewActor()
        {
            RenderableActor newA = null;
            this.actorRecyclePool.GetObject(out newA);
            return newA;
        }

        public void RecycleActor(RenderableActor actor)
        {
            actorRecyclePool.PutObject(actor);
        }

        public LightActor GetNewLight()
        {
            LightActor newLA = null;
            this.lightRecyclePool.GetObject(out newLA);
            return newLA;
        }

        public void RecycleLight(LightActor light)
        {
            this.lightRecyclePool.PutObject(light);
        }
    }
}
