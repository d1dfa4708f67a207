/*
 * Plays one effect defined by an SFXSystem by growing and pruning a tree of node instances frame
 * by frame. Each instance can carry a mesh or billboard actor, a particle system, a light, a
 * post-process and a sound cue. Instances live in _instancePool. _instanceIndices lists the live
 * slots first, in creation order, and the free slots after them. The caller must call the
 * constructor, then Init, then Activate, then Update each tick; Update runs _Update once for every
 * whole frame that has passed, and _Update animates, spawns and expires instances. Resources are
 * released into per-node recycle pools in _nodeDatas when an instance expires, when its parent's
 * subtree is removed, or on Deactivate.
 */
#define DEBUG

using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Engine.Base;
using Engine.Animation;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using System.Collections.Generic;

namespace Engine.Scene
{
    public class SFXSystemInstance : SpecialEffect.ISFXSystemInstanceEx, com.talrerex.HurricaneXOL.Engine.ISFXSystemInstance
    {
        /// <summary>
        /// Searches the node definitions in order and returns the index of the first one whose
        /// nodeID equals the given hash, or -1 if none does; ActiveNode passes the string hash of a
        /// node name here.
        /// </summary>
        public int GetNodeIndexByNameID(int nameID)
        {
            SFXNode[] nodes = _system.GetNodes();
            for (int i = 0; i < nodes.Length; ++i)
            {
                if (nodes[i].nodeID == nameID)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// The callback is stored per node definition, so every instance of that node shares it.
        /// _Update calls it near the end of each frame with the instance's age, after all
        /// transforms, lights, post-processes and audio have been updated.
        /// </summary>
        public void SetRPC(int nodeIndex, SFXNodeInstanceRPC rpc)
        {
            _nodeDatas[nodeIndex].rpc = rpc;
        }

        /// <summary>
        /// _Update calls this callback after the controllers and before the local matrix is built.
        /// It can therefore overwrite localTranslate, localRotate or localScale for that frame.
        /// </summary>
        public void SetTransformRPC(int nodeIndex, SFXNodeInstanceRPC rpc)
        {
            _nodeDatas[nodeIndex].transformRPC = rpc;
        }

        /// <summary>
        /// Removes both callbacks from every node definition; live instances simply stop receiving
        /// them from the next frame on.
        /// </summary>
        public void ClearAllRPC()
        {
            for (int i = 0; i < _nodeDatas.Length; i++)
            {
                _nodeDatas[i].rpc = null;
                _nodeDatas[i].transformRPC = null;
            }
        }

        /// <summary>
        /// When true, CreateNodeInstance sets genID to the running spawn count alone, with no
        /// random offset of up to 4095. The same spawn order then yields the same genIDs each time
        /// the effect is played.
        /// </summary>
        public bool FixedRandomSeed { get { return _fixedRandomSeed; } set { _fixedRandomSeed = value; } }


        /// <summary>
        /// Prepares an inactive instance. The pool starts with 16 free slots (activateFrame -1),
        /// and the index list starts as 0..15. For each node definition it counts the children with
        /// a positive generateLimit; those children sit contiguously from firstChild. For example,
        /// a node whose three children have limits 0, 5 and 2 gets trackChildNum 2.
        /// </summary>
        public SFXSystemInstance(SFXSystem system, SFXSystemUnique systemUnique, ResourceManager resMgr, string name)
        {
            _name = name;
             
            _instancePool = new SFXNodeInstance[16];
            _instanceIndices = new int[_instancePool.Length];
            for (int i = 0; i < _instancePool.Length; i++)
            {
                _instancePool[i] = new SFXNodeInstance();
                _instancePool[i].activateFrame = -1;
                _instanceIndices[i] = i;
            }
            _root = null;
            _renderer = null;

            _system = system;
            _systemUnique = systemUnique;
            _resMgr = resMgr;
             
            // A negative elapsed time marks the effect as inactive; Update, Deactivate and
            // IsActive all test for it.
            _elapsedTime = -1.0f;
            _currentInstanceNum = 0;
            _trackUsage = 0;

            SFXNode[] nodes = system.GetNodes();
           
            _nodeDatas = new SFXNodeData[nodes.Length];
            for (int i = 0; i < nodes.Length; ++i)
            {
                _nodeDatas[i] = new SFXNodeData();
                for (int j = 0; j < nodes[i].childNum; j++)
                {
                    if (nodes[nodes[i].firstChild + j].generateLimit > 0)
                        _nodeDatas[i].trackChildNum++;
                }
            }
            _totalGenNodes = 0;
            int nameID, handle;

            // Reads the bounding box from the data entries named BoundingBoxMax and
            // BoundingBoxMin. If an entry is missing, that side becomes infinite, so an effect
            // with neither entry reports an unbounded box.
            SFXData[] datas = _system.GetDatas();
            nameID = Utility.GetStringHash("BoundingBoxMax");
            handle = _system.GetDataHandleByID(nameID);
            if (handle < 0)
            {
                _aabb.max = new Vector3(float.PositiveInfinity);
            }
            else
            {
                _aabb.max = datas[handle].defaultValue;
            }

            nameID = Utility.GetStringHash("BoundingBoxMin");
            handle = _system.GetDataHandleByID(nameID);
            if (handle < 0)
            {
                _aabb.min = new Vector3(float.NegativeInfinity);
            }
            else
            {
                _aabb.min = datas[handle].defaultValue;
            }
        }

        /// <summary>
        /// Grows the pool by its current size, but by at most 32 slots, so it goes 16, 32, 64, 96,
        /// 128 and so on. Live order and slot numbers are kept. Every slot number appears exactly
        /// once in _instanceIndices, so the new slots n..m-1 are free and are appended with their
        /// own numbers.
        /// </summary>
        private void ExpandInstancePool()
        {
            SFXNodeInstance[] pool = new SFXNodeInstance[_instanceIndices.Length + Math.Min(32, _instanceIndices.Length)];
            int[] indices = new int[pool.Length];
            _instanceIndices.CopyTo(indices, 0);
            _instancePool.CopyTo(pool, 0);
            for (int i = _instanceIndices.Length; i < indices.Length; i++)
            {
                indices[i] = i;
                pool[i] = new SFXNodeInstance();
                pool[i].activateFrame = -1;
            }

            _instanceIndices = indices;
            _instancePool = pool;
        }

        /// <summary>
        /// Must run once before Activate, which asserts that a root was set. The audio listener and
        /// emitter may be null, because _Update checks both before using them.
        /// </summary>
        public void Init(IActor root, ISceneRenderer renderer, AudioEngine audioEngine, AudioListener  audioListener, AudioEmitter audioEmitter)
        {
            Debug.Assert(_root == null);

            _root = root;
            _renderer = renderer;
            _audioEngine = audioEngine;
            _audioEmitter = audioEmitter;
            _audioListener = audioListener;
        }

        /// <summary>
        /// Restarts the effect from frame 0. It first calls Deactivate so that a running effect
        /// releases everything. It then puts the root node definition into pool slot 0 as the only
        /// live instance.
        /// </summary>
        public void Activate()
        {
            Deactivate();

            Debug.Assert(_root != null);

            _bParticlePreUpdated = false;

            _elapsedTime = 0.0f;
            // Setting -1 makes the first Update simulate frame 0, where the root has age 0.
            _lastFrame = -1;

            SFXNode[] nodes = _system.GetNodes();
             
            int lifeTime = nodes[0].generateLifeMin;
            float r = FastFunctions.Instance.FastRand();

            _instancePool[0].activateFrame = 0;
            _instancePool[0].nodeIndex = 0;
            _instancePool[0].localTranslate = Vector3.Zero;
            _instancePool[0].localRotate = Quaternion.Identity;
            _instancePool[0].localScale = Vector3.One;
            _instancePool[0].globalTransform = Matrix.Identity;
            _instancePool[0].parent = -1;
            _instancePool[0].instanceData = Vector4.Zero;

            // The root's lifetime is generateLifeMin. A value of 0 means age never expires the
            // root, and the effect then ends only through IsActive.
            _instancePool[0].endFrame = nodes[0].generateLifeMin;
            _instancePool[0].genIndex = 0;
            _instancePool[0].genID = 0;
            // Reserves a counter block for the root's limited children, or gets -1 if it has none.
            _instancePool[0].childGenTrackAddr = AllocGenNumAddr(_nodeDatas[0].trackChildNum);
            _instancePool[0].userAngle = 0.0f;
            _instancePool[0].userLocalAngle = 0.0f;

            _currentInstanceNum = 1;
        }

        /// <summary>
        /// Does nothing when the effect is already inactive. Otherwise it releases the resources of
        /// every live instance and marks its slot free. The per-node recycle pools keep the
        /// released objects for the next activation.
        /// </summary>
        public void Deactivate()
        {
            if (_elapsedTime < 0.0f)
                return;

            _totalGenNodes = 0;

            _elapsedTime = -1.0f;

            for (int i = 0; i < _currentInstanceNum; ++i)
            {
                RemoveSingleNodeResource(i);
                _instancePool[_instanceIndices[i]].activateFrame = -1;
            }

            _currentInstanceNum = 0;
        }

        /// <summary>
        /// This getter has a side effect: when it finds nothing left to do, it calls Deactivate.
        /// More than one live instance means active. With only the root left, a root with a finite
        /// lifetime is still active. Otherwise the effect stays active only while some direct child
        /// of the root could still spawn.
        /// </summary>
        public bool IsActive
        {
            get
            {
                if (_elapsedTime < 0.0f)
                    return false;

                int num = GetCurrentNodeNum();
                if (num == 0)
                {
                    Deactivate();
                    return false;
                }

                if (num > 1)
                {
                    return true;
                }

                SFXNodeInstance firstInstance = _instancePool[0];

                if (firstInstance.endFrame > 0)
                    return true;

                SFXNode[] nodes = _system.GetNodes();
                int childIndex = 0;

                int slotHandle = _instanceIndices[0];
                // A child counts as spent when its generateLimit has been reached or its
                // generateEndFrame has passed. childIndex advances only for limited children, so
                // it matches the counter layout that AllocGenNumAddr reserved.
                for (int i = nodes[0].firstChild; i < nodes[0].firstChild + nodes[0].childNum; i++)
                {
                    SFXNodeData nodeData = _nodeDatas[i];
                    SFXNode node = nodes[i];

                    if (node.generateLimit > 0)
                    {
                        int count = _generateNumTrackPools[firstInstance.childGenTrackAddr].generateNum[childIndex];
                        childIndex++;
                        if (count >= node.generateLimit)
                        {
                            continue;
                        }
                    }

                    if (node.generateEndFrame > 0 && _lastFrame >= node.generateEndFrame)
                        continue;

                    return true;
                }

                Deactivate();
                return false;
            }
        }

        /// <summary>
        /// Frames per second used to turn elapsed seconds into frame numbers; it defaults to 25.
        /// </summary>
        public float FPS
        {
            get { return _fps; }
            set { _fps = value; }
        }

        /// <summary>
        /// Pushes each live actor's current instanceData to its renderable again, outside the frame
        /// step; for particle actors it only asserts that a particle system is present.
        /// </summary>
        public void UpdateRenderData()
        {
            SFXNode[] nodes = _system.GetNodes();

            int nodeNum = GetCurrentNodeNum();
            for (int i = 0; i < nodeNum; ++i)
            {
                int slotHandle = _instanceIndices[i];
                SFXNodeInstance nodeInstance = _instancePool[slotHandle];

                if (nodeInstance.actor != null)
                {
                    nodeInstance.actor.GetRenderable().SetUserInstanceData(ref nodeInstance.instanceData);
                }

                if (nodeInstance.psActor != null)
                {
                    ParticlePoolRenderable ppr = nodeInstance.psActor.GetRenderable() as ParticlePoolRenderable;
                    ParticleSystem ps = ppr.GetParticleSystem();
                    Debug.Assert(ps != null);
                }
            }
        }

        /// <summary>
        /// Does nothing while the effect is inactive. Frames are whole numbers. For example, at 25
        /// fps an elapsed time of 0.1 s is frame 2, and if the last frame was 0, _Update runs for
        /// frames 1 and 2 in order. A long delta therefore replays every missed frame rather than
        /// skipping ahead.
        /// </summary>
        public void Update(float deltaTime, ViewState viewState)
        {
            if (_elapsedTime < 0.0f)
                return;

            _elapsedTime += deltaTime;

            int currentFrame = (int)(_elapsedTime * _fps);
            if (_lastFrame == currentFrame)
                return;

            for (int i = currentFrame, j = _lastFrame + 1; j <= i; ++j)
            {
                _Update(j, ref viewState);
            }

            _lastFrame = currentFrame;
        }

        /// <summary>
        /// The data table belongs to this instance; controllers and particle systems read from it
        /// during _Update.
        /// </summary>
        public int GetDataHandleByID(int dataID)
        {
            return _globalDataTable.GetDataHandleByID(dataID);
        }

        public void SetData(int handle, Vector3 v)
        {
            _globalDataTable.SetData(handle, ref v);
        }

        public bool GetData(int handle, ref Vector3 outResult)
        {
            return _globalDataTable.GetData(handle, ref outResult);
        }

        public SFXDataTable DataTable { get { return _globalDataTable; } } 

        public AABB GetAABB()
        {
            return _aabb;
        }

        /// <summary>
        /// Steps the whole tree by one frame. The loop walks live positions in order and reads the
        /// count again on each pass, because removals shrink the list and spawns grow it. Children
        /// are appended after their parent, and removal keeps the relative order. So a parent's
        /// globalTransform is already updated when its children use it, and children spawned in
        /// this pass are also processed in it, at age 0.
        /// </summary>
        private void _Update(int frame, ref ViewState viewState)
        {
            Matrix localTransform = default(Matrix);
            SFXNode[] nodes = _system.GetNodes();
            SFXNodeUnique[] nodesUnique = _systemUnique.GetNodes();

            for (int i = 0; i < GetCurrentNodeNum(); )
            {
                int slotHandle = _instanceIndices[i];
                SFXNodeInstance nodeInstance = _instancePool[slotHandle];

                // Frames since this instance was created; the root was created at frame 0.
                int age = frame - nodeInstance.activateFrame;

                SFXNode node = nodes[nodeInstance.nodeIndex];
                SFXNodeData nodeData = _nodeDatas[nodeInstance.nodeIndex];

                // An endFrame of 0 means no age limit. For example, an instance created at frame
                // 10 with lifetime 5 is removed at frame 15 before it is updated, so it lives
                // through ages 0 to 4. When the root expires, the whole effect ends.
                if (nodeInstance.endFrame > 0 && age >= nodeInstance.endFrame)
                {
                    if (i == 0)
                    {
                        Deactivate();
                        return;
                    }
                    else
                    {
                        // Removal compacts the list, so position i now holds the next live
                        // instance; continue skips the ++i.
                        RemoveNodeInstanceTree(i);
                        continue;
                    }
                }

                // CreateNodeInstance only creates or reuses the objects. They are attached to
                // _root, registered with the renderer, or started here, on the instance's first
                // frame. A billboard tail is reset so that a reused renderable does not carry its
                // previous trail.
                if (age == 0)
                {
                    if (nodeInstance.actor != null)
                    {
                        Debug.Assert(_root != null);

                        SFXAppearance appearance = _system.GetAppearances()[node.appearanceIndex];

                        nodeInstance.actor.AttachTo(_root, -1);
                        nodeInstance.actor.SetLitGroupFlags(appearance.litGroups);
                        nodeInstance.actor.EnableReflect(appearance.reflectable);
                        nodeInstance.actor.EnableUnderwater(appearance.canBeUnderWater);

                        if (appearance.billboardTailTemplate != null)
                        {
                            BillboardRenderable renderable = nodeInstance.actor.GetRenderable() as BillboardRenderable;
                            renderable.ResetTail();
                        }
                    }

                    if (nodeInstance.light != null)
                    {
                        Debug.Assert(_root != null);

                        nodeInstance.light.AttachTo(_root, -1);
                        SFXLight light = _system.GetLights()[node.lightIndex];
                        nodeInstance.light.SetLitGroupFlags(light.litGroups, light.litExclude);
                    }

                    if (nodeInstance.postProcess != null)
                    {
                        _renderer.AddPostProcess(nodeInstance.postProcess);
                    }

                    if (nodeInstance.psActor != null)
                    {
                        Debug.Assert(_root != null);

                        SFXParticleSystem psInfo = _system.GetParticleSystems()[node.particleSystemIndex];

                        nodeInstance.psActor.AttachTo(_root, -1);
                        nodeInstance.psActor.EnableReflect(psInfo.reflectable);
                        nodeInstance.psActor.EnableUnderwater(psInfo.canBeUnderWater);
                    }

                    if (nodeInstance.cue != null)
                    {
                        if (!nodeInstance.cue.IsPlaying)
                            nodeInstance.cue.Play();
                    }
                }

                // Controllers run in order, each writing the angle, instance data, scale, rotation
                // and translation by reference, so each one sees the values written by the ones
                // before it. The spawn index, generateNum and genID let a controller vary its
                // output among siblings.
                for (int j = 0; j < node.controllers.Length; ++j)
                {
                    node.controllers[j].Update(_globalDataTable, ref nodeInstance.userLocalAngle, ref nodeInstance.instanceData, ref nodeInstance.localScale, ref nodeInstance.localRotate, ref nodeInstance.localTranslate, age, nodeInstance.genIndex, node.generateNum, nodeInstance.genID, j);
                }

                if (nodeData.transformRPC != null)
                    nodeData.transformRPC(age, ref nodeInstance, _system);
                

                Math3D.MatrixFromPRS(ref localTransform, ref nodeInstance.localTranslate, ref nodeInstance.localRotate, ref nodeInstance.localScale);

                // A parent value of -1 (the root) or 0 (the slot Activate uses for the root) both
                // mean no parent here. Such instances take their local transform as global, and
                // their actors are placed in the world through _root.
                if (nodeInstance.parent <= 0)
                {
                    nodeInstance.globalTransform = localTransform;
                    nodeInstance.userAngle = nodeInstance.userLocalAngle;
                }
                else
                {
                    Matrix m = _instancePool[nodeInstance.parent].globalTransform;
                    
                    // With inheriteTranslationOnly the child follows only the parent's position
                    // and ignores its rotation and scale. Otherwise the local matrix is applied
                    // first and the parent's after it. The user angle always adds up along the
                    // chain.
                    if (nodes[nodeInstance.nodeIndex].inheriteTranslationOnly)
                    {
                        nodeInstance.globalTransform = localTransform;
                        nodeInstance.globalTransform.Translation += m.Translation;
                    }
                    else
                        nodeInstance.globalTransform = localTransform * m;

                    nodeInstance.userAngle  = _instancePool[nodeInstance.parent].userAngle + nodeInstance.userLocalAngle;
                }

                // The actor is attached to _root, so the effect-space global transform is its
                // local transform.
                if (nodeInstance.actor != null)
                {
                    nodeInstance.actor.SetLocalTransform(nodeInstance.globalTransform);
                    nodeInstance.actor.GetRenderable().SetUserInstanceData(ref nodeInstance.instanceData);

                    SFXAppearance appearance = _system.GetAppearances()[node.appearanceIndex];

                    if (appearance.billboardTemplate != null)
                    {
                        BillboardRenderable renderable = nodeInstance.actor.GetRenderable() as BillboardRenderable;
                        renderable.SetAngle(nodeInstance.userAngle);

                        if (appearance.billboardTailTemplate != null)
                        {
                            Matrix mat = nodeInstance.actor.GetGlobalTransform();
                            Vector3 pos = mat.Translation;
                            Vector3 dir = new Vector3(mat.M11, mat.M12, mat.M13);
                            renderable.Record(ref pos, ref dir);
                        }

                        // A negative texAnimStart picks a start frame from the renderable's hash
                        // code modulo 1 - texAnimStart; for example, -3 takes the hash modulo 4.
                        // An interval of 0 or less shows that start frame without animating.
                        int start = appearance.texAnimStart < 0 ? renderable.GetHashCode() % (1 - appearance.texAnimStart) : appearance.texAnimStart;
                        if (appearance.texAnimInterval <= 0)
                        {
                            renderable.SetFrame(start);
                        }
                        else
                        {
                            // delta is the number of whole intervals since spawn. Take 8 frames,
                            // interval 2, start 0 and age 9, so delta is 4. Mode 0 (forward clamp)
                            // gives 4, mode 1 (backward clamp) gives 3, mode 2 (forward loop)
                            // gives 4 and mode 3 (backward loop) gives 3. At age 30, delta is 15:
                            // mode 0 clamps to 7 and mode 2 wraps to 7. Any other mode shows frame
                            // 0.
                            int delta = age / appearance.texAnimInterval;

                            int texFrame = 0;
                            switch (appearance.playMode)
                            {
                                case 0: texFrame = Math.Min(appearance.texAnimFrames - 1, start + Math.Min(appearance.texAnimFrames - 1, delta)); break;
                                case 1: texFrame = Math.Min(appearance.texAnimFrames - 1, start + appearance.texAnimFrames - 1 - Math.Min(appearance.texAnimFrames - 1, delta)); break;
                                case 2: texFrame = start + delta % appearance.texAnimFrames; break;
                                case 3: texFrame = start + appearance.texAnimFrames - 1 - delta % appearance.texAnimFrames; break;
                            }

                            renderable.SetFrame(texFrame);
                        }
                    }
                }

                // The particle system is given its world transform, the node's global transform
                // times _root's. It also gets the view state used by its own update.
                if (nodeInstance.psActor != null)
                {
                    nodeInstance.psActor.SetLocalTransform(nodeInstance.globalTransform);

                    ParticlePoolRenderable ppr = nodeInstance.psActor.GetRenderable() as ParticlePoolRenderable;
                    ParticleSystem ps = ppr.GetParticleSystem();
                    Debug.Assert(ps != null);

                    Matrix m = nodeInstance.globalTransform * _root.GetGlobalTransform();
                    ps.SetTransform(ref m);
                    
                    ps.SetViewState(viewState);

                    // The flag is shared by the whole effect and cleared only by Activate. So only
                    // the first particle node updated after activation is pre-run preRunFrames
                    // times.
                    if (!_bParticlePreUpdated)
                    {
                        for (int j = 0; j < ps.GetUniformState().preRunFrames; j++)
                        {
                            ps.Update(age, _globalDataTable);
                        }

                        _bParticlePreUpdated = true;
                    }

                    ps.Update(age, _globalDataTable);

                    ps.UpdateRenderData(ref viewState);
                }

                // Light keys are dataSets played in sequence, each lasting its duration. The loop
                // subtracts durations until the age falls inside one key. When totalDuration is
                // positive the age wraps and the last key blends back into the first. Otherwise an
                // age past the end leaves both indices on the last key. Take durations 10 and 20:
                // with totalDuration 30, age 35 becomes 5, which blends key 0 into key 1. Without
                // it, age 35 holds key 1.
                if (nodeInstance.light != null)
                {
                    nodeInstance.light.SetLocalTransform(nodeInstance.globalTransform);

                    SFXLight lightInfo = _system.GetLights()[node.lightIndex];

                    if (lightInfo.dataSets != null && lightInfo.dataSets.Length > 0)
                    {
                        int idx0, idx1;
                        idx0 = idx1 = lightInfo.dataSets.Length - 1;

                        int age2 = lightInfo.totalDuration > 0 ? age % lightInfo.totalDuration : age;

                        for (int j = 0; j < lightInfo.dataSets.Length; ++j)
                        {
                            if (age2 < lightInfo.dataSets[j].duration)
                            {
                                idx0 = j;
                                // Without looping, a position inside the last key gives idx1 equal
                                // to idx0, so the last key is shown unblended.
                                idx1 = lightInfo.totalDuration > 0 ? (j + 1) % lightInfo.dataSets.Length : Math.Min(lightInfo.dataSets.Length - 1, j + 1);
                                break;
                            }
                            else
                                age2 -= lightInfo.dataSets[j].duration;
                        }

                        // Equal indices take the key's values directly. The range vector's meaning
                        // depends on the light type: type 1 uses X and Y as near and far range,
                        // type 2 also uses Z and W as angle and aspect ratio, and type 3 uses X
                        // and Y. Any other type only gets the colour.
                        if (idx0 == idx1)
                        {
                            nodeInstance.light.GetLight().SetColor(ref lightInfo.dataSets[idx0].color);

                            switch (lightInfo.type)
                            {
                                case 1:
                                    {
                                        PointLight l = nodeInstance.light.GetLight() as PointLight;
                                        l.NearRange = lightInfo.dataSets[idx0].range.X;
                                        l.FarRange = lightInfo.dataSets[idx0].range.Y;
                                    }
                                    break;

                                case 2:
                                    {
                                        ProjectLight l = nodeInstance.light.GetLight() as ProjectLight;
                                        l.SetRange(lightInfo.dataSets[idx0].range.X, lightInfo.dataSets[idx0].range.Y);
                                        l.SetAngleAndAspectRatio(lightInfo.dataSets[idx0].range.Z, lightInfo.dataSets[idx0].range.W);
                                    }
                                    break;

                                case 3:
                                    {
                                        CubeLight l = nodeInstance.light.GetLight() as CubeLight;
                                        l.SetRange(lightInfo.dataSets[idx0].range.X, lightInfo.dataSets[idx0].range.Y);
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            // t is the fraction of the current key elapsed, from 0 up to but not
                            // including 1. Mode 0 eases out with sin(t·π/2), and a positive mode
                            // raises t to that power. A negative mode stays linear. At t 0.5, mode
                            // 0 gives about 0.707 and mode 2 gives 0.25.
                            Debug.Assert(age2 < lightInfo.dataSets[idx0].duration);

                            float delta = age2 / (float)lightInfo.dataSets[idx0].duration;
                            switch (lightInfo.dataSets[idx0].interpolateMode)
                            {
                                case 0: delta = (float)Math.Sin((double)delta * Math.PI * 0.5); break;
                                default: if (lightInfo.dataSets[idx0].interpolateMode > 0)
                                        delta = (float)Math.Pow((double)delta, (double)lightInfo.dataSets[idx0].interpolateMode); break;
                            }

                            Vector3 v = lightInfo.dataSets[idx0].color * (1.0f - delta) + lightInfo.dataSets[idx1].color * delta;
                            nodeInstance.light.GetLight().SetColor(ref v);

                            Vector4 vv = lightInfo.dataSets[idx0].range * (1.0f - delta) + lightInfo.dataSets[idx1].range * delta;
                            switch (lightInfo.type)
                            {
                                case 1:
                                    {
                                        PointLight l = nodeInstance.light.GetLight() as PointLight;
                                        l.NearRange = vv.X;
                                        l.FarRange = vv.Y;
                                    }
                                    break;

                                case 2:
                                    {
                                        ProjectLight l = nodeInstance.light.GetLight() as ProjectLight;
                                        l.SetRange(vv.X, vv.Y);
                                        l.SetAngleAndAspectRatio(vv.Z, vv.W);
                                    }
                                    break;

                                case 3:
                                    {
                                        CubeLight l = nodeInstance.light.GetLight() as CubeLight;
                                        l.SetRange(vv.X, vv.Y);
                                    }
                                    break;
                            }
                        }
                    }
                }

                // Post-process parameters follow the same key walk and easing as lights. Each
                // value j is matched to its effect parameter through dataNameHashes[j], and the
                // lookup is done again every frame.
                if (nodeInstance.postProcess != null)
                {
                    SFXPostProcess postProcessInfo = _system.GetPostProcesses()[node.fullscreenEffectIndex];

                    if (postProcessInfo.dataSets != null && postProcessInfo.dataSets.Length > 0)
                    {
                        int idx0, idx1;
                        idx0 = idx1 = postProcessInfo.dataSets.Length - 1;

                        int age2 = postProcessInfo.totalDuration > 0 ? age % postProcessInfo.totalDuration : age;
                        for (int j = 0; j < postProcessInfo.dataSets.Length; ++j)
                        {
                            if (age2 < postProcessInfo.dataSets[j].duration)
                            {
                                idx0 = j;
                                idx1 = postProcessInfo.totalDuration > 0 ? (j + 1) % postProcessInfo.dataSets.Length : Math.Min(postProcessInfo.dataSets.Length - 1, j + 1);
                                break;
                            }
                            else
                                age2 -= postProcessInfo.dataSets[j].duration;
                        }

                        if (idx0 == idx1)
                        {
                            for (int j = 0; j < postProcessInfo.dataSets[idx0].datas.Length; ++j)
                            {
                                int handle = nodeInstance.postProcess.GetParameterHandleByNameHash(postProcessInfo.dataNameHashes[j]);

                                nodeInstance.postProcess.SetValue(handle, postProcessInfo.dataSets[idx0].datas[j]);
                            }
                        }
                        else
                        {
                            Debug.Assert(age2 < postProcessInfo.dataSets[idx0].duration);

                            float delta = age2 / (float)postProcessInfo.dataSets[idx0].duration;
                            if (postProcessInfo.dataSets[idx0].interpolateMode == 0)
                            {
                                delta = (float)Math.Sin((double)delta * Math.PI * 0.5);
                            }
                            else if (postProcessInfo.dataSets[idx0].interpolateMode > 0)
                            {
                                delta = (float)Math.Pow((double)delta, (double)postProcessInfo.dataSets[idx0].interpolateMode);
                            }

                            for (int j = 0; j < postProcessInfo.dataSets[idx0].datas.Length; ++j)
                            {
                                int handle = nodeInstance.postProcess.GetParameterHandleByNameHash(postProcessInfo.dataNameHashes[j]);

                                Vector4 v = postProcessInfo.dataSets[idx0].datas[j] * (1.0f - delta) + postProcessInfo.dataSets[idx1].datas[j] * delta;
                                nodeInstance.postProcess.SetValue(handle, v);
                            }
                        }
                    }
                }

                // There is one emitter for the whole effect. Its position is overwritten per node,
                // so each node's cue is positioned from its own node, in the world like the
                // listener, before Apply3D.
                if (_audioEmitter != null)
                {
                    // The node's effect-space position is carried into world space through _root's
                    // global transform.
                    _audioEmitter.Position = Vector3.Transform(nodeInstance.globalTransform.Translation, _root.GetGlobalTransform());
                }

                // The listener is set from the camera each time; every node in the frame writes
                // the same values.
                if (_audioListener != null)
                {
                    _audioListener.Position = viewState.eye;
                    _audioListener.Forward = viewState.dir;
                    _audioListener.Up = viewState.up;
                }

                if (nodeInstance.cue != null)
                {
                    nodeInstance.cue.Apply3D(_audioListener, _audioEmitter);
                }

                // Runs after all of this frame's outputs are set and before children are spawned.
                if (nodeData.rpc != null)
                    nodeData.rpc(age, ref nodeInstance, _system);

                // generate child nodes
                if (node.firstChild > 0)
                {
                    // A firstChild of 0 counts as having no children; the assertion only runs
                    // because DEBUG is defined at the top.
                    Debug.Assert(node.childNum > 0);

                    // childIndex counts only the children that have a generateLimit, in child
                    // order, before any of them is skipped, so that it lines up with the slots
                    // AllocGenNumAddr reserved from trackChildNum.
                    int childIndex = -1;
                    for (int j = node.firstChild; j < node.firstChild + node.childNum; ++j)
                    {
                        SFXNode child = nodes[j];
                        SFXNodeUnique childUnique = nodesUnique[j];
                        if (child.generateLimit > 0)
                            childIndex++;

                        // A child is skipped if ActiveNode has turned it off, if it is before its
                        // start frame, or if it is at or past its end frame. The counter index has
                        // already advanced, so skipping does not shift it.
                        if (childUnique.active == false)
                            continue;

                        if (age < child.generateStartFrame)
                            continue;

                        if (child.generateEndFrame > 0 && age >= child.generateEndFrame)
                            continue;

                        // The spawn count is capped by the budget left. For example, generateNum
                        // 3, limit 10 and 8 already spawned gives 2 this time. The counter then
                        // reaches 10 and later frames skip this child.
                        int generateNum = child.generateNum;
                        if (child.generateLimit > 0)
                        {
                            int count = _generateNumTrackPools[_instancePool[slotHandle].childGenTrackAddr].generateNum[childIndex];
                            generateNum = Math.Min(generateNum, child.generateLimit - count);
                            if (generateNum <= 0)
                            {
                                continue;
                            }
                        }

                        // Random.Next(n) returns a value from 0 to n-1, or 0 when n is 0. It is
                        // drawn again every frame, so the spawn phase is tested against a fresh
                        // offset each time.
                        int delay = s_rand.Next(child.generateStartDelayFrame);

                        // A spawn happens when the frames since start, minus the delay, are a
                        // multiple of the interval. With start 0, delay 0 and interval 5, that is
                        // ages 0, 5 and 10. An interval of 0 would throw DivideByZeroException.
                        if ((age - (child.generateStartFrame + delay)) % child.generateInterval != 0)
                            continue;

                        for (int k = 0; k < generateNum; ++k)
                        {
                            // Lifetime is the minimum plus the min–max span scaled by FastRand and
                            // truncated. When min equals max no random value is drawn, and a
                            // lifetime of 0 never expires.
                            int lifeTime = child.generateLifeMin == child.generateLifeMax ? child.generateLifeMin : child.generateLifeMin + (int)((child.generateLifeMax - child.generateLifeMin) * FastFunctions.Instance.FastRand());
                           
                            // The parent is passed as its pool slot, not its list position. k
                            // becomes the new instance's genIndex, so siblings spawned together
                            // are numbered 0, 1, 2 and so on.
                            int newInstance = CreateNodeInstance(slotHandle, j, frame, lifeTime, ref _instancePool[slotHandle].globalTransform, k);
                        }

                        if (child.generateLimit > 0)
                        {
                            // The counter is raised by the capped number actually spawned, so
                            // later frames see the remaining budget.
                            _generateNumTrackPools[_instancePool[slotHandle].childGenTrackAddr].generateNum[childIndex] += generateNum;
                        }

                    }
                }

                // Advances only when the instance at i was kept.
                ++i;
            }
        }

		/// <summary>
		/// Looks up the node by the hash of its name and ignores unknown names. The flag only gates
		/// spawning of that node as a child; instances already alive are not removed.
		/// </summary>
		public void ActiveNode(String name, bool active)
        {
            int stringHash = Utility.GetStringHash(name);
            int index = GetNodeIndexByNameID(stringHash);
            if (index < 0)
                return;

            SFXNodeUnique[] uniqueNodes = _systemUnique.GetNodes();
            uniqueNodes[index].active = active;
        }

        private int GetCurrentNodeNum()
        {
            return _currentInstanceNum;
        }

        /// <summary>
        /// index is a list position. A node definition without children is freed and the list is
        /// shifted left. Its slot number is put at the first free position so each slot number
        /// still appears once.
        /// </summary>
        private void RemoveNodeInstanceTree(int index)
        {
            int slotHandle = _instanceIndices[index];
           
            //  release bottom
            if (_system.GetNodes()[_instancePool[slotHandle].nodeIndex].childNum <= 0)
            {
                RemoveSingleNodeInstance(index);
                for (int i = index; i < _currentInstanceNum - 1; i++)
                {
                    _instanceIndices[i] = _instanceIndices[i + 1];
                }
                _currentInstanceNum -= 1;
                _instanceIndices[_currentInstanceNum] = slotHandle;
                return;

            }

            // Otherwise, one forward pass frees every later instance whose parent slot is now
            // free. Children come after their parents, so grandchildren see their parent freed
            // earlier in the same pass, and the whole subtree goes.
            RemoveSingleNodeInstance(index);
            //recycle child and children
            for (int i = index + 1; i < _currentInstanceNum; i++)
            {
                if (_instancePool[_instanceIndices[i]].parent < 0 ||
                    _instancePool[_instancePool[_instanceIndices[i]].parent].activateFrame >= 0) continue;
               
                RemoveSingleNodeInstance(i);
            }
            // The remaining live entries are then compacted over the gaps by swapping, keeping
            // their order and pushing freed slot numbers past the live range. For example, with
            // [A,B,C,D,E] and B and D freed, C swaps into position 1 and E into position 2, giving
            // [A,C,E,D,B] and a count of 3.
            int blankindex = index;//empty pos
            int blanklen = 0;
            while (true)
            {
                int srcIndex = blankindex + blanklen;
                if (srcIndex >= _currentInstanceNum)
                {
                    _currentInstanceNum = blankindex;
                    return;
                }
                if (_instancePool[_instanceIndices[srcIndex]].activateFrame < 0)
                {
                    blanklen++;
                    continue;
                }
                for (int i = 0; i < blanklen; i++)
                {
                    int temp = _instanceIndices[blankindex];
                    _instanceIndices[blankindex] = _instanceIndices[srcIndex];
                    _instanceIndices[srcIndex] = temp;
                    blankindex++;
                    srcIndex++;
                    if (srcIndex >= _currentInstanceNum)
                    {
                        _currentInstanceNum = blankindex;
                        return;
                    }
                    if (_instancePool[_instanceIndices[srcIndex]].activateFrame < 0)
                    {
                        blanklen++;
                        break;
                    }
                }
            }
          
        }

        /// <summary>
        /// Releases the instance's resources and marks its slot free but leaves the list order
        /// alone; callers compact the list afterwards.
        /// </summary>
        private void RemoveSingleNodeInstance(int index)
        {
            Debug.Assert(_currentInstanceNum > 0);

            RemoveSingleNodeResource(index);

            int slotHandle = _instanceIndices[index];
            _instancePool[slotHandle].activateFrame = -1;
           
        }

        /// <summary>
        /// Returns the instance's counter block and detaches its objects. Actors, lights,
        /// post-processes and particle systems go to the pools of that node definition. The
        /// particle actor goes to the effect-wide pool, since it can wrap any particle system. The
        /// cue is stopped, disposed and not reused.
        /// </summary>
        private void RemoveSingleNodeResource(int index)
        {
            int slotHandle = _instanceIndices[index];
 
            SFXNode node = _system.GetNodes()[_instancePool[slotHandle].nodeIndex];
            SFXNodeData nodeData = _nodeDatas[_instancePool[slotHandle].nodeIndex];

            FreeGenNumAddr(_instancePool[slotHandle].childGenTrackAddr);

            if (_instancePool[slotHandle].actor != null)
            {
                _instancePool[slotHandle].actor.DetachFromParent();
                nodeData.RecycleActor(_instancePool[slotHandle].actor);
                _instancePool[slotHandle].actor = null;
            }

            if (_instancePool[slotHandle].light != null)
            {
                _instancePool[slotHandle].light.DetachFromParent();
                nodeData.RecycleLight(_instancePool[slotHandle].light);
                _instancePool[slotHandle].light = null;
            }

            if (_instancePool[slotHandle].postProcess != null)
            {
                _renderer.RemovePostProcess(_instancePool[slotHandle].postProcess);
                nodeData.RecyclePostProcess(_instancePool[slotHandle].postProcess);
                _instancePool[slotHandle].postProcess = null;
            }

            if (_instancePool[slotHandle].psActor != null)
            {
                _instancePool[slotHandle].psActor.DetachFromParent();

                ParticlePoolRenderable ppr = _instancePool[slotHandle].psActor.GetRenderable() as ParticlePoolRenderable;
                Debug.Assert(ppr.GetParticleSystem() != null);
                nodeData.RecycleParticleSystem(ppr.GetParticleSystem());

                RecyclePSActor(_instancePool[slotHandle].psActor);
                _instancePool[slotHandle].psActor = null;
            }

            if (_instancePool[slotHandle].cue != null)
            {
                _instancePool[slotHandle].cue.Stop(AudioStopOptions.Immediate);
                _instancePool[slotHandle].cue.Dispose();
                _instancePool[slotHandle].cue = null;
            }
        }

        /// <summary>
        /// Takes the first free slot, at position _currentInstanceNum, growing the pool if the list
        /// is full, and resets its state. Its objects come from the node's recycle pools, or are
        /// created or loaded when a pool has none. It returns the list position of the new
        /// instance. Nothing is attached until the instance reaches age 0 in _Update.
        /// </summary>
        private int CreateNodeInstance(int parent, int nodeIndex, int globalFrame, int lifeTime, ref Matrix parentGlobalTransform, int genIndex)
        {
            _totalGenNodes++;
            SFXNode node = _system.GetNodes()[nodeIndex];
            if (_currentInstanceNum >= _instanceIndices.Length)
                ExpandInstancePool();

            int slotHandle = _instanceIndices[_currentInstanceNum];
            _instancePool[slotHandle].activateFrame = globalFrame;
            _instancePool[slotHandle].nodeIndex = nodeIndex;
            _instancePool[slotHandle].localScale = Vector3.One;
            _instancePool[slotHandle].localRotate = Quaternion.Identity;
            _instancePool[slotHandle].localTranslate = Vector3.Zero;
            // The parent's global transform is used as a starting value until the first update
            // overwrites it.
            _instancePool[slotHandle].globalTransform = parentGlobalTransform;
            _instancePool[slotHandle].parent = parent;
            // Instance data defaults to one unless the node has an appearance, which supplies its
            // own.
            _instancePool[slotHandle].instanceData = Vector4.One;

            _instancePool[slotHandle].endFrame = lifeTime;
            _instancePool[slotHandle].genIndex = genIndex;
            // genID is the running count of spawns since the last Deactivate, plus a random offset
            // below 4096 unless FixedRandomSeed is set.
            _instancePool[slotHandle].genID = _totalGenNodes + (FixedRandomSeed ? 0 : FastFunctions.Instance.Rand.Next(4096));
            _instancePool[slotHandle].userLocalAngle = 0.0f;
            _instancePool[slotHandle].userAngle = 0.0f;

            SFXNodeData nodeData = _nodeDatas[nodeIndex];

            // The block holds one counter for each limited child, in child order, all starting at
            // 0.
            _instancePool[slotHandle].childGenTrackAddr = AllocGenNumAddr(nodeData.trackChildNum);
            int track = 0;
            for (int i = 0; i < node.childNum; i++)
            {
                SFXNode childNode = _system.GetNodes()[node.firstChild + i];
                if (childNode.generateLimit > 0)
                {
                    _generateNumTrackPools[_instancePool[slotHandle].childGenTrackAddr].generateNum[track++] = 0;
                }
            }
            // A reused post-process is taken when available; otherwise the pipeline is fetched by
            // name. It is added to the renderer at age 0.
            if (node.fullscreenEffectIndex >= 0)
            {
                _instancePool[slotHandle].postProcess = nodeData.GetNewPostProcess();

                if (_instancePool[slotHandle].postProcess == null)
                {
                    SFXPostProcess postProcessInfo = _system.GetPostProcesses()[node.fullscreenEffectIndex];
                    _instancePool[slotHandle].postProcess = _resMgr.GetPostProcessPipelineByName(postProcessInfo.processName);
                }
            }

            if (node.appearanceIndex >= 0)
            {
                _instancePool[slotHandle].actor = nodeData.GetNewActor();

                SFXAppearance appearance = _system.GetAppearances()[node.appearanceIndex];
                _instancePool[slotHandle].instanceData = appearance.userInstanceData;

                // Only a newly built actor gets a renderable. Billboards come from the billboard
                // template. Meshes come from the factory using parameter1; for them, any play mode
                // other than SinglePlay sets the speed factor and unfreezes the renderable, and
                // SinglePlay freezes it.
                if (_instancePool[slotHandle].actor == null)
                {
                    IRenderable renderable;
                    if (appearance.billboardTemplate != null)
                    {
                        renderable = BillboardRenderableCreator.Instance.Create(appearance.billboardTemplate);

                        if (appearance.billboardTailTemplate != null)
                        {
                            BillboardRenderable billboard = renderable as BillboardRenderable;
                            billboard.SetBillboardTail(appearance.billboardTailTemplate);
                        }
                    }
                    else
                    {
                        renderable = RenderableFactory.Instance.Create(appearance.parameter1, _resMgr, true);

                        if (appearance.playMode != (int)AnimationPlayMode.SinglePlay)
                        {
                            if (appearance.creatorID == RenderableFactory.Instance.StaticMeshCreatorID)
                            {
                                StaticMeshRenderable staticMesh = renderable as StaticMeshRenderable;
                                if (staticMesh.IsAnimatable())
                                    staticMesh.StaticAnimationController.SetSpeedFactor(appearance.speedFactor);
                            }
                            else if (appearance.creatorID == RenderableFactory.Instance.SkinMeshCreatorID)
                            {
                                SkinMeshRenderable skinMesh = renderable as SkinMeshRenderable;
                                skinMesh.AnimationInstance.SetSpeedFactor(appearance.speedFactor);
                            }

                            renderable.Freeze(false);
                        }
                        else
                        {
                            renderable.Freeze(true);
                        }
                    }

                    renderable.SortLayer = appearance.sortLayer;
                    _instancePool[slotHandle].actor = new RenderableActor(renderable);
                    _instancePool[slotHandle].actor.FaceToCamera = appearance.faceToCamera;
                    renderable.CastShadow = appearance.castShadow;
                }

                // The animation is started again for new and reused actors alike. A reused static
                // mesh therefore stops its previous playback and begins the mode's animation from
                // the start.
                if (appearance.playMode != (int)AnimationPlayMode.SinglePlay)
                {
                    if (appearance.creatorID == RenderableFactory.Instance.StaticMeshCreatorID)
                    {
                        StaticMeshRenderable staticMesh = _instancePool[slotHandle].actor.GetRenderable() as StaticMeshRenderable;

                        if (staticMesh.IsAnimatable())
                        {
                            staticMesh.StaticAnimationController.Stop();

                            switch (appearance.playMode)
                            {
                                case (int)AnimationPlayMode.ForwardClamp: staticMesh.StaticAnimationController.PlayForwardClamp(); break;
                                case (int)AnimationPlayMode.BackwardClamp: staticMesh.StaticAnimationController.PlayBackwardClamp(); break;
                                case (int)AnimationPlayMode.ForwardLoop: staticMesh.StaticAnimationController.PlayForwardLoop(); break;
                                case (int)AnimationPlayMode.BackwardLoop: staticMesh.StaticAnimationController.PlayBackwardLoop(); break;
                                case (int)AnimationPlayMode.SectionClamp: staticMesh.StaticAnimationController.PlaySectionClamp(appearance.animStartTime, appearance.animEndTime); break;
                                case (int)AnimationPlayMode.SectionLoop: staticMesh.StaticAnimationController.PlaySectionLoop(appearance.animStartTime, appearance.animEndTime); break;
                            }
                        }
                    }
                    else if (appearance.creatorID == RenderableFactory.Instance.SkinMeshCreatorID)
                    {
                    }
                }
            }

            // The particle actor comes from the effect-wide pool, and the particle system from the
            // node's pool or is built from the description. Reset always runs, so a reused system
            // starts empty.
            if (node.particleSystemIndex >= 0)
            {
                _instancePool[slotHandle].psActor = GetNewPSActor();
                SFXParticleSystem particleSystemInfo = _system.GetParticleSystems()[node.particleSystemIndex];

                if (_instancePool[slotHandle].psActor == null)
                {
                    ParticlePoolRenderable ppr = ParticlePoolRenderableCreator.Instance.Create();
                    _instancePool[slotHandle].psActor = new RenderableActor(ppr);
                }

                ParticlePoolRenderable renderable = _instancePool[slotHandle].psActor.GetRenderable() as ParticlePoolRenderable;

                ParticleSystem ps = nodeData.GetNewParticleSystem();

                if (ps == null)
                    ps = ParticleSystem.CreateParticleSystem(_globalDataTable, ref particleSystemInfo.desc);

                ps.Reset();
                renderable.SetParticleSystem(particleSystemInfo.desc.templateData, ps);

                renderable.SortLayer = particleSystemInfo.sortLayer;
                renderable.Local = particleSystemInfo.local;
                ps.Local = particleSystemInfo.local;

                ps.OrientToVelocity = particleSystemInfo.orientToVelocity;
                ps.Stretch = particleSystemInfo.stretch;
            }

            if (node.lightIndex >= 0)
            {
                _instancePool[slotHandle].light = nodeData.GetNewLight();

                // A new light is built by type, and projected and cube lights load their texture
                // by name. A type not listed leaves light null, so that instance has no light.
                if (_instancePool[slotHandle].light == null)
                {
                    SFXLight lightInfo = _system.GetLights()[node.lightIndex];

                    switch (lightInfo.type)
                    {
                        case (int)LightType.Directional:
                            _instancePool[slotHandle].light = new LightActor(new DirectionalLight());
                            break;

                        case (int)LightType.Point:
                            _instancePool[slotHandle].light = new LightActor(new PointLight());
                            break;

                        case (int)LightType.Project:
                            {
                                ProjectLight light = new ProjectLight();
                                light.Texture = _resMgr.GetTextureByName(lightInfo.lightTexture, false);
                                _instancePool[slotHandle].light = new LightActor(light);
                                break;
                            }

                        case (int)LightType.Cube:
                            {
                                CubeLight light = new CubeLight();
                                light.Texture = _resMgr.GetTextureCubeByName(lightInfo.lightTexture);
                                _instancePool[slotHandle].light = new LightActor(light);
                                break;
                            }
                    }
                }
            }

            if (node.soundIndex >= 0)
            {
                SFXSound soundInfo = _system.GetSounds()[node.soundIndex];

                // A stopped cue left in the slot is disposed. A new cue is fetched when there is
                // none or it is not prepared, its volume variable is set, and its 3D position is
                // set before it plays at age 0. Any exception is logged and creation goes on,
                // possibly with no cue.
                try
                {
                    if (_instancePool[slotHandle].cue != null && _instancePool[slotHandle].cue.IsStopped)
                    {
                        _instancePool[slotHandle].cue.Dispose();
                        _instancePool[slotHandle].cue = null;
                    }

                    if (_instancePool[slotHandle].cue == null || !_instancePool[slotHandle].cue.IsPrepared)
                    {
                        _instancePool[slotHandle].cue = _resMgr.GetCueByName(soundInfo.cue, soundInfo.bankName);
                        _instancePool[slotHandle].cue.SetVariable("PlayVolume", soundInfo.volume);
                        _instancePool[slotHandle].cue.Apply3D(_audioListener, _audioEmitter);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(string.Format("Create Sound {0} Failed, Error {1}", soundInfo.cue, ex.Message));
                }
            }
            // Returns the new instance's position, then counts it as live.
            return _currentInstanceNum++;
        }
        /// <summary>
        /// get an empty track
        /// </summary>
        private int AllocGenNumAddr(int count)
        {
            // A count of 0 means nothing to track, and -1 is stored as the address. _trackUsage
            // equals the number of taken entries, so when all are taken a new entry is added
            // before the scan. The first free entry is marked taken, its array is grown only if
            // too short, and the first count counters are cleared.
            if (count == 0)
            {
                return -1;
            }
            if (_trackUsage >= _generateNumTrackPools.Count)
            {
                _generateNumTrackPools.Add(new TrackPool());
            }
            _trackUsage++;
            for (int i = 0; i < _generateNumTrackPools.Count; i++)
            {
                if (_generateNumTrackPools[i].free)
                {
                    _generateNumTrackPools[i].free = false;
                    if (_generateNumTrackPools[i].generateNum == null || _generateNumTrackPools[i].generateNum.Length < count)
                    {
                        _generateNumTrackPools[i].generateNum = new int[count];
                    }
                    for (int j = 0; j < count; j++)
                    {
                        _generateNumTrackPools[i].generateNum[j] = 0;
                    }
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// free a track 
        /// </summary>
        private void FreeGenNumAddr(int addr)
        {
            // The -1 address of nodes without limited children is ignored. Otherwise the entry is
            // marked free, and its array stays in place for the next allocation.
            if (addr < 0) return;
            _generateNumTrackPools[addr].free = true;
            _trackUsage--;
        }

        /// <summary>
        /// Returns null when the pool is empty, and the caller then builds a new actor.
        /// </summary>
        private RenderableActor GetNewPSActor()
        {
            RenderableActor actor = null;

            psActorRecyclePool.GetObject(out actor);
            return actor;
        }

        private void RecyclePSActor(RenderableActor actor)
        {
            psActorRecyclePool.PutObject(actor);
        }

        /// <summary>
        /// Frames per second used by Update; 25 unless FPS is set.
        /// </summary>
        float _fps = 25.0f;
        /// <summary>
        /// Shared by all instances of this class; _Update draws spawn delays from it.
        /// </summary>
        public static Random s_rand = new Random();
        /// <summary>
        /// Holds the named values read by controllers and particle systems; it belongs to this
        /// instance.
        /// </summary>
        SFXDataTable _globalDataTable = new SFXDataTable();

        /// <summary>
        /// One block of spawn counters. generateNum[k] counts the spawns of an instance's k-th
        /// limited child, and free shows whether the block can be handed out.
        /// </summary>
        class TrackPool
        {
            public int[] generateNum;
            public bool free=true;
        }

        /// <summary>
        /// Indexed by the childGenTrackAddr stored in each instance; the list only grows.
        /// </summary>
        List<TrackPool> _generateNumTrackPools = new List<TrackPool>();

        bool _fixedRandomSeed;
        string _name;
        /// <summary>
        /// Set after the first particle pre-run following Activate.
        /// </summary>
        bool _bParticlePreUpdated;

        /// <summary>
        /// The effect definition: nodes, appearances, lights, particle systems, post-processes and
        /// sounds, all indexed by node fields.
        /// </summary>
        SFXSystem _system;
        /// <summary>
        /// Holds the per-node active flags that ActiveNode sets and _Update checks.
        /// </summary>
        SFXSystemUnique _systemUnique;

        /// <summary>
        /// Pool slots; a slot is free when its activateFrame is negative.
        /// </summary>
        SFXNodeInstance[] _instancePool;
        /// <summary>
        /// The first _currentInstanceNum entries are live slot numbers, with each parent before its
        /// children; the rest are free slot numbers.
        /// </summary>
        int[] _instanceIndices;
        int _currentInstanceNum;
        
        /// <summary>
        /// One entry per node definition, holding trackChildNum, the RPC callbacks and the recycle
        /// pools.
        /// </summary>
        SFXNodeData[] _nodeDatas;
        /// <summary>
        /// Number of counter blocks currently taken.
        /// </summary>
        int _trackUsage;

        /// <summary>
        /// Last frame simulated; Activate sets it to -1.
        /// </summary>
        int _lastFrame;
        /// <summary>
        /// Seconds since Activate, or negative while inactive.
        /// </summary>
        float _elapsedTime;
        Engine.Base.ObjectPool<RenderableActor> psActorRecyclePool = new Engine.Base.ObjectPool<RenderableActor>(8);
        
        /// <summary>
        /// Counts CreateNodeInstance calls and is reset by Deactivate; it is the base of genID.
        /// </summary>
        int _totalGenNodes;

        /// <summary>
        /// Parent of every actor, light and particle actor; its global transform maps effect space
        /// to world space for particles and sound.
        /// </summary>
        private IActor _root;
        private ISceneRenderer _renderer;
        private ResourceManager _resMgr;
        private ViewState _viewState;
        /// <summary>
        /// Set only in the constructor from the bounding-box data.
        /// </summary>
        private AABB _aabb;


        private AudioEngine _audioEngine;
        /// <summary>
        /// One emitter for the whole effect; _Update moves it to each node in turn before that
        /// node's cue is positioned.
        /// </summary>
        private AudioEmitter _audioEmitter;
        private AudioListener _audioListener;
    }
}
