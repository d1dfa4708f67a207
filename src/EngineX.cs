/*
 * Loads binary scene files into a scene graph and drives the per-frame update and render of the
 * single scene it holds. A load reads the header and version, and a versioned reader builds the
 * visibility system, the lightmap repository, the post-process settings and the actor tree,
 * depth-first. LoadSceneFromFile then swaps these in, disposing the previous scene and repository
 * and replacing the scene's post-process pipelines on the renderer. RenderScene turns a camera
 * state into the shared view state, culls through the scene's visibility system and hands the
 * visible set to the renderer, and Update passes the view state from the last render to the scene.
 * The static ServiceProvider, written by the constructor, is read by the static loaders when they
 * create lightmap repositories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;
using Engine.Base;
using Engine.Scene;
using Engine.Device;
using Engine.Animation;

namespace Engine
{
    public class EngineX
    {
        #region for auto path format
        public static bool DefaultPathFormatNew { get; set; }
        #endregion
        #region public functions

        //为了兼容，对按键名称进行格式化
        static public string GetControllerStr(string name, int tailLength)
        {
            // Inserts a controller suffix before the last tailLength characters. For name
            // "btn_a.png", tailLength 4 and PS, this gives "btn_a_ps.png", while Xbox names pass
            // through unchanged. A tailLength larger than the name gives a negative index, and
            // Insert then throws ArgumentOutOfRangeException.
            switch (TheControllerType)
            {
                case ControllerType.Xbox:
                    return name;
                case ControllerType.PS:
                    return name.Insert(name.Length - tailLength, "_ps");
                case ControllerType.Keyboard1:
                    return name.Insert(name.Length - tailLength, "_kb1");
                case ControllerType.Keyboard2:
                    return name.Insert(name.Length - tailLength, "_kb2");
            }

            // Reached only for a ControllerType value outside the four named members, such as one
            // cast from an integer.
            throw new NotImplementedException();    // should never reach here
        }

        // populate viewstate structure from camera state
        static public void BuildViewStateFromCameraState(ref ViewState viewState, CameraState camState)
        {
            // The camera inputs are copied first because every derived matrix below is built from
            // the copied eye, dir and up rather than from camState.
            viewState.eye = camState.eye;
            viewState.dir = camState.dir;
            viewState.proj = camState.proj;
            viewState.up = camState.up;
            // The view matrix must exist before viewProj. viewProj is view followed by projection,
            // taking points from world to view to clip space, and the frustum and both inverses
            // below are derived from it.
            viewState.view = Math3D.MatrixFromCameraRH(viewState.eye, viewState.dir, viewState.up);
            viewState.viewProj = viewState.view * viewState.proj;
            viewState.fovy = camState.fovy;
            viewState.aspect = camState.aspect;

            // The inverses let later code map view space or clip space back to world space.
            Matrix.Invert(ref viewState.view, out viewState.invView);
            Matrix.Invert(ref viewState.viewProj, out viewState.invViewProj);

            //计算视椎体
            Math3D.FrustumFromViewProjMatrix(viewState.frustum, viewState.viewProj);

            // The billboard vectors are derived from up and dir only, so billboards follow the
            // camera's orientation but not the eye position.
            Math3D.BilloardVectorsFromCamera(ref viewState.billboardLeftZAlign, ref viewState.billboardLeft, ref viewState.billboardUp, 
                viewState.up, viewState.dir);

            // faceToCamera is a rotation whose rows are left, up and -dir. A mesh's local Y maps
            // to camera up and its local Z to the direction back toward the camera. Translation
            // stays zero from Identity.
            viewState.faceToCamera = Matrix.Identity;
            viewState.faceToCamera.M21 = viewState.up.X;
            viewState.faceToCamera.M22 = viewState.up.Y;
            viewState.faceToCamera.M23 = viewState.up.Z;
            viewState.faceToCamera.M31 = -viewState.dir.X;
            viewState.faceToCamera.M32 = -viewState.dir.Y;
            viewState.faceToCamera.M33 = -viewState.dir.Z;
            // left is up × (-dir). With up (0,1,0) and dir (0,0,-1) this is (0,1,0)×(0,0,1) =
            // (1,0,0), so a camera looking down -Z yields an identity rotation.
            Vector3 left = Vector3.Cross(viewState.up, -viewState.dir);
            viewState.faceToCamera.M11 = left.X;
            viewState.faceToCamera.M12 = left.Y;
            viewState.faceToCamera.M13 = left.Z;
        }

        #endregion

        #region public members
        /// <summary>
        /// Creates the renderer immediately but leaves its resources for InitRes. It also stores
        /// the service provider in the static field, so a later instance replaces it for every
        /// loader.
        /// </summary>
        public EngineX(DeviceManager devMgr, InitParams initParams, bool softParticle, IServiceProvider serviceProvider)
        {
            _devMgr = devMgr;
            _resMgr = initParams.resMgr;
            _renderer = new Xbox360SceneRenderer(_devMgr, initParams.shadowMapSize, softParticle);
            ServiceProvider = serviceProvider;
            _renderableRoot = initParams.renderableRoot;
        }

        public GraphicsDevice Device
        {
            get
            {
                return _devMgr.GraphicsDevice;
            }
        }

        /// <summary>
        /// Snapshot of a loaded or current scene that can be held and later reinstalled with
        /// ApplySceneState. The scene and lightmap repository are shared references; the colour,
        /// clip, bloom and scale fields are values.
        /// </summary>
        public struct SceneState
        {
            public Scene.Scene scene;
            public ILightmapRepository lightmapRepository;
            public PostProcessPipeline postProcess;
            public Vector4 clipData;
            public Vector4 bkColor;
            public Vector4 bloomStrength;
            public Vector3 lightmapScale;

            /// <summary>
            /// Disposes and nulls the scene and the lightmap repository. postProcess is only
            /// referenced here and is not disposed.
            /// </summary>
            public void Dispose()
            {
                if (scene != null)
                {
                    scene.Dispose();
                    scene = null;
                }
                if (lightmapRepository != null)
                {
                    lightmapRepository.Dispose();
                    lightmapRepository = null;
                }
            }

            /// <summary>
            /// Drops the three references without disposing anything. Use it instead of Dispose
            /// when the scene and repository are still installed in the engine, since Dispose would
            /// release the objects the engine renders.
            /// </summary>
            public void Clear()
            {
                scene = null;
                lightmapRepository = null;
                postProcess = null;
            }
        }
        
        /// <summary>
        /// Input to BuildViewStateFromCameraState. proj is used as given, so fovy and aspect are
        /// only copied into the view state and are not used to rebuild the projection.
        /// </summary>
        public struct CameraState
        {
            public Vector3 eye;
            public Vector3 dir;
            public Vector3 up;
            public Matrix proj;
            public float fovy;
            public float aspect;
        }

        /// <summary>
        /// Selects the suffix that GetControllerStr inserts into a name; Xbox adds none.
        /// </summary>
        public enum ControllerType
        {
            Xbox,
            PS,
            Keyboard1,
            Keyboard2,
        }

        /// <summary>
        /// Construction settings. The renderable root path is kept until InitRes passes it to the
        /// renderable factory.
        /// </summary>
        public struct InitParams
        {
            public String renderableRoot;
            public ResourceManager resMgr;
            public int shadowMapSize;
            public bool msaa;
        }

        /// <summary>
        /// Initializes the renderer's resources, then the shared renderable factory with the device
        /// manager and root path. The actor loaders later ask this factory for renderable creators
        /// by name.
        /// </summary>
        public void InitRes()
        {
            _renderer.InitRes();
            RenderableFactory.Instance.Initialize(_devMgr, _renderableRoot);
        }

        public Scene.Scene Scene
        {
            get
            {
                return _scene;
            }
        }

        public AudioListener AudioListener
        {
            get
            {
                return _audioListener;
            }
            set
            {
                _audioListener = value;
            }
        }

        public AudioEmitter AudioEmitter
        {
            get
            {
                return _audioEmitter;
            }
            set
            {
                _audioEmitter = value;
            }
        }

        public AudioEngine AudioEngine
        {
            set
            {
                _audioEngine = value;
            }
            get
            {
                return _audioEngine;
            }
        }

        /// <summary>
        /// _viewState is the one built by the latest RenderScene, so the scene updates against the
        /// previous frame's camera. Before the first render it is the freshly constructed
        /// ViewState. UV animations and the audio engine advance even when no scene is loaded.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (_scene != null)
            {
                _scene.Update(deltaTime, _viewState);
            }
            UVAnimationManager.Instance.Update(deltaTime);
            if (_audioEngine != null)
            {
                _audioEngine.Update();
            }
        }

        /// <summary>
        /// Every frame starts by clearing the render pipeline's task cache. EndScene closes both
        /// branches, so a frame with no scene still begins and ends the device scene.
        /// </summary>
        public void RenderScene(CameraState camState)
        {
            RenderPipeline.ClearTaskCache();
            
            _devMgr.BeginScene();

            if (_scene == null || _renderer == null)
            {
                // With no scene, only the colour target is cleared to cyan; depth and stencil are
                // not cleared.
                _devMgr.GraphicsDevice.Clear(
                    ClearOptions.Target,
                    Color.Cyan, 1.0f, 0);
            }
            else
            {
                // The view state is rebuilt first. Actors that face or follow the camera are then
                // updated from it, and only after that is the visible set collected for the
                // renderer.
                BuildViewStateFromCameraState(ref _viewState, camState);
                _scene.RootActor.UpdateFaceToCamera(_viewState);
                _scene.RootActor.UpdatePositionToCamera(_viewState);
                // _visibleSet is refilled each frame rather than allocated anew. The renderer also
                // receives the lightmap repository installed with the current scene.
                _scene.VisibilitySystem.GetVisibleSet(_visibleSet, _viewState, 0);
                Debug.Assert(_scene != null);
                _renderer.Render(_visibleSet, _viewState, _lightmapRepository);
            }
            _devMgr.EndScene();
        }

        /// <summary>
        /// Silently ignored without a scene, whereas GetGlobalFog throws in that case. Fog lives on
        /// the scene's visibility system, so loading another scene applies that file's fog instead.
        /// </summary>
        public void SetGlobalFog(bool enable, Vector4 color, float minDist, float maxDist)
        {
            if (_scene == null)
            {
                return;
            }
            _scene.VisibilitySystem.SetGlobalFog(enable, color, minDist, maxDist);
        }

        /// <summary>
        /// Throws when no scene is loaded, because the out values have no visibility system to come
        /// from.
        /// </summary>
        public void GetGlobalFog(out bool enable, out Vector4 color, out float minDist, out float maxDist)
        {
            if (_scene == null)
                throw new Exception("no scene available!");
            _scene.VisibilitySystem.GetGlobalFog(out enable, out color, out minDist, out maxDist);
        }

        /// <summary>
        /// Like SetGlobalFog, this does nothing without a scene. Loading a file of version 1.17 or
        /// later sets the wind stored in that file.
        /// </summary>
        public void SetGlobalWind(bool enable, Vector4 windParams)
        {
            if (_scene == null)
            {
                return;
            }
            _scene.VisibilitySystem.SetGlobalWind(enable, windParams);
        }

        public void GetGlobalWind(out bool enable, out Vector4 windParams)
        {
            if (_scene == null)
                throw new Exception("no scene available!");
            _scene.VisibilitySystem.GetGlobalWind(out enable, out windParams);
        }

        //从文件创建场景
        public bool CreateSceneStateFromFile(string path, out string errorMsg, out SceneState sceneState)
        {
            // Builds a state without installing it, so the engine's scene, renderer and
            // post-processes are untouched. The post-process map read from the file is not carried
            // over, so postProcess stays null and bloomStrength stays zero.
            sceneState = new SceneState();
            errorMsg = "";
            try
            {
                SceneData sceneData = CreateFromFile(path, _resMgr);
                // A null scene returns false with an empty errorMsg. Exceptions thrown while
                // reading are caught below and reported through errorMsg.
                if (sceneData.scene == null)
                {
                    return false;
                }
                sceneState.clipData = sceneData.clipData;
                sceneState.bkColor = sceneData.backColor;
                sceneState.lightmapScale = sceneData.lightmapScale;
                sceneState.scene = sceneData.scene;
                sceneState.lightmapRepository = sceneData.lightmapRepository;
                return true;
            }
            catch (Exception ex)
            {
                // The message and the stack trace go to errorMsg and to debug output, and the
                // method reports failure.
                errorMsg = String.Format("load scene error[{0}], stack[{1}", ex.Message, ex.StackTrace);
                Debug.WriteLine(errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Reads the file, then replaces the current scene, lightmap repository, background colour,
        /// lightmap scale and scene post-processes. If the read fails, the engine keeps its current
        /// scene and the method returns false.
        /// </summary>
        public bool LoadSceneFromFile(string path, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                SceneData sceneData = CreateFromFile(path, _resMgr);
                if (sceneData.scene == null)
                {
                    return false;
                }
                // The post-process scripts are loaded before anything is installed, so a script
                // that fails to load also leaves the current scene in place.
                List<PostProcessPipeline> pipelines = new List<PostProcessPipeline>();
                // Pipelines are fetched in the map's key order. The loop below walks the same
                // unchanged dictionary, so ppIndex pairs each key with the pipeline fetched for
                // it.
                foreach (string o in sceneData.postProcessMap.Keys)
                {
                    pipelines.Add(_resMgr.GetPostProcessPipelineByName(o));
                }
                // Files older than 1.18 leave clipData at zero, so the engine keeps its previous
                // clip data. A 1.18 file whose stored X and Y are both zero does the same.
                if (sceneData.clipData != Vector4.Zero)
                {
                    _clipData = sceneData.clipData;
                }
                _renderer.SetBackgroundColor(sceneData.backColor);
                _renderer.SetLightmapScale(sceneData.lightmapScale);
                // The previous scene and repository are disposed before the new ones are stored.
                // Any SceneState taken earlier with GetCurrentSceneState then refers to disposed
                // objects.
                if (_scene != null) 
                    _scene.Dispose();
                _scene = sceneData.scene;

                if (_lightmapRepository != null)
                    _lightmapRepository.Dispose();
                _lightmapRepository = sceneData.lightmapRepository;

                // The extra post-process passes and the pipelines the previous scene file added are
                // removed before adding this scene's set.
                _renderer.ClearExtraPostporcess();
                foreach (PostProcessPipeline old in _scenePostProcesses)
                {
                    _renderer.RemovePostProcess(old);
                }
                // Remembering this list lets the next load remove exactly these pipelines.
                _scenePostProcesses = pipelines;
                int ppIndex = 0;

                //根据文件中的配置信息创建后处理流程
                foreach (string o in sceneData.postProcessMap.Keys)
                {
                    // Each pipeline is added before its parameters are set. The parameters are
                    // addressed by the post-process name o, the same key the pipeline was fetched
                    // with.
                    _renderer.AddPostProcess(pipelines[ppIndex++]);
                    PostProcess postproc = sceneData.postProcessMap[o];
                    //apply post process params from scene data
                    foreach (string key in postproc.properties.Keys)
                    {
                        // The parser stores property values as strings, and they are passed on to
                        // the renderer as strings.
                        string val = (string)(postproc.properties[key]);
                        _renderer.SetPostProcessParam(o, key, val);
                    }
                }



                return true;
            }
            catch (Exception ex)
            {
                errorMsg = String.Format("load scene error[{0}], stack[{1}", ex.Message, ex.StackTrace);
                Debug.WriteLine(errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Returns null when no scene is loaded; otherwise the search starts at the root actor.
        /// </summary>
        public ILightActor GetLightByName(string light)
        {
            if (_scene == null)
                return null;
            return _scene.GetLightActorByName(light, _scene.RootActor, true);
        }

        /// <summary>
        /// Returns at once when no scene is loaded, so the repository is released only together
        /// with a scene. Renderer settings and post-processes from the last load are left in place.
        /// </summary>
        public void UnloadScene()
        {
            if (_scene == null)
                return;
            _scene.Dispose();
            _scene = null;
            if (_lightmapRepository != null)
            {
                _lightmapRepository.Dispose();
                _lightmapRepository = null;
            }
        }

        public ISceneRenderer Renderer
        {
            get
            {
                return _renderer;
            }
        }

        /// <summary>
        /// Collects the current scene references and renderer settings. The scene and repository
        /// are the engine's live objects, not copies, so calling Dispose on the returned state
        /// disposes the installed scene.
        /// </summary>
        public SceneState GetCurrentSceneState()
        {
            SceneState sceneState;
            sceneState.scene = _scene;
            sceneState.clipData = _clipData;
            sceneState.lightmapRepository = _lightmapRepository;
            sceneState.postProcess = _renderer.GetPostProcessPipeline();
            sceneState.bloomStrength = _renderer.GetBloomStrength();
            _renderer.GetLightmapScale(out sceneState.lightmapScale);
            _renderer.GetBackgroundColor(out sceneState.bkColor);
            return sceneState;
        }
        /// <summary>
        /// Fills an existing struct with the same fields as the overload above.
        /// </summary>
        public void GetCurrentSceneState(ref SceneState ss)
        {
            ss.scene = _scene;
            ss.clipData = _clipData;
            ss.lightmapRepository = _lightmapRepository;
            ss.postProcess = _renderer.GetPostProcessPipeline();
            ss.bloomStrength = _renderer.GetBloomStrength();
            _renderer.GetLightmapScale(out ss.lightmapScale);
            _renderer.GetBackgroundColor(out ss.bkColor);
            return;
        }

        /// <summary>
        /// The current scene and repository are replaced but not disposed, so the caller stays
        /// responsible for them. Only the extra post-process passes are cleared, and the state's
        /// postProcess and bloomStrength fields are not read.
        /// </summary>
        public void ApplySceneState(SceneState sceneState)
        {
            _renderer.ClearExtraPostporcess();
            _renderer.SetBackgroundColor(sceneState.bkColor);
            _renderer.SetLightmapScale(sceneState.lightmapScale);
            _scene = sceneState.scene;
            _lightmapRepository = sceneState.lightmapRepository;
            _clipData = sceneState.clipData;
        }

        #endregion

        #region private members

        /// <summary>
        /// Reads an 8-character header and a float version, then hands the reader to the matching
        /// version reader. The version is compared by exact float equality, so it must be one of
        /// the listed values as written by the file; any other value throws. Versions 1.08 to 1.18
        /// share CreateFrom108, which uses the version to decide which optional fields are present.
        /// </summary>
        private static SceneData CreateFromFile(string path, ResourceManager resMgr)
        {
            Stream fis = FileSystem.Instance.LoadStream(PackingOptions.Any, path);
            using (BinaryReader reader = new BinaryReader(fis))
            {
                try
                {
                    // The header must be exactly "A3DSCENE"; anything else throws before any
                    // version-specific reading.
                    string fileID = new string(reader.ReadChars(8));
                    if (fileID != "A3DSCENE")
                    {
                        throw new Exception("invalid scene file");
                    }
                    float fileVersion = reader.ReadSingle();
                    if (fileVersion == 1.07f)
                    {
                        return CreateFrom107(reader, resMgr);
                    }
                    else if (fileVersion == 1.08f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.09f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.10f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.11f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.12f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.13f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.14f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.15f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.16f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.17f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else if (fileVersion == 1.18f)
                    {
                        return CreateFrom108(reader, resMgr, fileVersion);
                    }
                    else
                    {
                        throw new Exception("unsupported version");
                    }
                }
                finally
                {
                    // The reader and the stream are closed on success and on failure. Exceptions
                    // still propagate to LoadSceneFromFile and CreateSceneStateFromFile, which
                    // catch them.
                    reader.Close();
                    fis.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads one actor record and then, recursively, its children, so the stream holds the tree
        /// in depth-first pre-order: each node's fields, then its child count, then its children.
        /// Every field present for the version is read, even when its value is not applied, so the
        /// reader stays aligned for the next record.
        /// </summary>
        private static bool LoadActor108(
            BinaryReader reader,
            IActor parent,
            ResourceManager resMgr,
            float fileVersion)
        {
            string name = A3DFile.ReadString(reader);
            Matrix localTransform;
            A3DFile.ReadMatrix(out localTransform, reader);
            //read variable 这个忽略
            bool visi_lock = reader.ReadBoolean();
            //read attached var
            int sortKey = reader.ReadInt32();
            //actor类型
            string userPropertiesStr="";
            // User properties exist from 1.14 and come before the type name. For older files the
            // string stays empty and is never assigned to the actor.
            if(fileVersion>=1.14f)
                userPropertiesStr = A3DFile.ReadString(reader);
            string actorTypeName = A3DFile.ReadString(reader);
            IActor newActor = null;
            if (actorTypeName == "Renderable")
            {
                string creatorName = A3DFile.ReadString(reader);
                string meshPath = A3DFile.ReadString(reader);
                bool freezeMesh = reader.ReadBoolean();
                uint staticLitGroupFlags = reader.ReadUInt32();
                bool reflect = reader.ReadBoolean();
                bool castShadow = reader.ReadBoolean();
                bool underWater = false;
                // 1.1f is the same float as 1.10f, so versions 1.08 and 1.09 have no underwater
                // flag.
                if (fileVersion >= 1.1f)
                {
                     underWater = reader.ReadBoolean();
                }
                int sortLayer = 0;
                if (fileVersion >= 1.11f)
                {
                    sortLayer = reader.ReadInt32();
                    // Out-of-range layers fall back to 0. A stored 20 or -1 becomes layer 0, while
                    // values from 0 to 15 are kept.
                    if (sortLayer < 0 || sortLayer > 15)
                    {
                        sortLayer = 0;
                    }
                }
                Vector4 userInstanceData = Vector4.Zero;
                if (fileVersion >= 1.12f)
                {
                    A3DFile.ReadVector4(out userInstanceData, reader);
                }
                bool bindToCamera = false;
                if (fileVersion >= 1.15f)
                {
                    bindToCamera = reader.ReadBoolean();
                }

                IRenderableCreator creator = RenderableFactory.Instance.GetCreatorByName(creatorName);
                // Backslashes become forward slashes before the creator sees the path, so
                // "props\tree.mesh" is looked up as "props/tree.mesh".
                meshPath = meshPath.Replace('\\', '/');
                
                // If this returns null, a BaseActor takes the node's place below, so the tree
                // shape and the child records that follow still load.
                IRenderable renderable = creator.Create(meshPath, resMgr, false);
                
                if (renderable != null)
                {
                    renderable.SetUserInstanceData(ref userInstanceData);
                    renderable.CastShadow = castShadow;
                    renderable.SortLayer = sortLayer;
                    renderable.Freeze(freezeMesh);
                    RenderableActor model = new RenderableActor(renderable);
                    model.AttachTo(parent, (int)sortKey);
                    model.SetLitGroupFlags(staticLitGroupFlags);
                    model.EnableReflect(reflect);
                    model.EnableUnderwater(underWater);
                    model.BindToCamera = bindToCamera;
                    newActor = model;
                }
                else
                {
                    Debug.WriteLine(String.Format(
                        "failed to create renderable [{0}] [{1}], replace it with dummy actor", creatorName, meshPath));
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }

                // The physique block follows both branches, so it is read whether or not the
                // renderable was created. Its values are read only to move the reader past them.
                bool hasPhysique = reader.ReadBoolean();
                if (hasPhysique)
                {
                    Vector4 restitutionTransform;
                    A3DFile.ReadVector4(out restitutionTransform, reader);
                    float inertia = reader.ReadSingle();
                    Vector3 localGravity;
                    A3DFile.ReadVector3(out localGravity, reader);
                    bool useGravity = reader.ReadBoolean();
                    string userProperties = A3DFile.ReadString(reader);
                    bool is_sensor = reader.ReadBoolean();
                    bool collide_camera = reader.ReadBoolean();
                }
            }
            else if (actorTypeName == "Light")
            {
                // From 1.08, light records carry a shadow flag. The creator then reads its own
                // light data from the same stream, and a false result throws, which aborts the
                // whole load.
                string lightName = A3DFile.ReadString(reader);
                bool lightEnable = reader.ReadBoolean();
                uint litGroupFlags = reader.ReadUInt32();
                bool useShadow = reader.ReadBoolean();
                ILightCreator creator = LightFactory.Instance.GetCreatorByName(lightName);
                ILight light = creator.Create(resMgr);
                if (light != null)
                {
                    light.EnableShadow = useShadow;
                    if (!creator.LoadLightData(reader, light, resMgr, fileVersion))
                    {
                        throw new Exception("failed to load light " + lightName + " data");
                    }
                    LightActor la = new LightActor(light);
                    la.AttachTo(parent, (int)sortKey);
                    la.SetLitGroupFlags(litGroupFlags, lightEnable);
                    newActor = la;
                }
                else
                {
                    Debug.WriteLine(String.Format(
                        "failed to create light [{0}], replace it with dummy actor", lightName));
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }
            }
            else if (actorTypeName == "Dummy")
            {
                // A special dummy's mesh, subset and reflect values are read to keep the stream
                // aligned, but only its size is applied to the DummyActor.
                bool isSpecialDummy = reader.ReadBoolean();
                if (isSpecialDummy)
                {
                    string mesh = A3DFile.ReadString(reader);
                    uint subset = (uint)reader.ReadInt32();
                    bool reflect = reader.ReadBoolean();
                    
                    Vector3 size;
                    A3DFile.ReadVector3(out size, reader);
                    //create special dummy
                    DummyActor dummy = new DummyActor();
                    dummy.Size = size;
                    newActor = dummy;
                    newActor.AttachTo(parent, (int)sortKey);
                }
                else
                {
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }

            }
            else
            {
                // For any other type name nothing more is read before the child count, and a plain
                // BaseActor holds the node's place.
                newActor = new BaseActor();
                newActor.AttachTo(parent, (int)sortKey);
            }
            // On every branch, the name and the local transform are applied after AttachTo.
            newActor.SetName(name);
            newActor.SetLocalTransform(localTransform);

            if (fileVersion >= 1.14f)
            {
                newActor.UserProperties = userPropertiesStr;
            }
            int childCount = reader.ReadInt32();
            // A false result from any child stops reading its remaining siblings and is passed up
            // to the caller.
            for (int i = 0; i < childCount; ++i)
            {
                if (!LoadActor108(reader, newActor, resMgr, fileVersion))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the scene-wide fields in the fixed order below, with some blocks present only from
        /// certain versions. It then builds the visibility system from the stream, creates the
        /// scene around it and loads the top-level actors. Fog, wind and the virtual bound are read
        /// first but applied only once the visibility system exists.
        /// </summary>
        private static SceneData CreateFrom108(
            BinaryReader reader,
            ResourceManager resMgr,
            float fileVersion)
        {
            SceneData sceneData = new SceneData();
            //Fog
            bool fogEnable = false;
            Vector4 fogColor = Vector4.Zero;
            Vector4 backColor = Vector4.Zero;
            Vector2 fogInfo = Vector2.UnitY;
            Vector3 lightmapScale = Vector3.Zero;
            bool windEnable = false;
            Vector4 windParams = Vector4.Zero;
            //Fog
            fogEnable = reader.ReadBoolean();
            // Colours are stored with W first, then X, Y and Z.
            backColor.W = reader.ReadSingle();
            backColor.X = reader.ReadSingle();
            backColor.Y = reader.ReadSingle();
            backColor.Z = reader.ReadSingle();
            fogColor.W = reader.ReadSingle();
            fogColor.X = reader.ReadSingle();
            fogColor.Y = reader.ReadSingle();
            fogColor.Z = reader.ReadSingle();
            // The fog maximum comes before the minimum in the file. fogInfo.X is later passed as
            // min and fogInfo.Y as max.
            fogInfo.Y = reader.ReadSingle();   //max
            fogInfo.X = reader.ReadSingle();   //min
            if (fileVersion >= 1.17f)
            {
                windEnable = reader.ReadBoolean();
                windParams.X = reader.ReadSingle();
                windParams.Y = reader.ReadSingle();
                windParams.Z = reader.ReadSingle();
                windParams.W = reader.ReadSingle();
            }
            //Lightmap
            float lightmapFactor = reader.ReadSingle();
            // Both factors are read so the lightmap scale that follows is at the right offset;
            // only the scale is kept.
            float bumpLightFactor = reader.ReadSingle();
            lightmapScale.X = reader.ReadSingle();
            lightmapScale.Y = reader.ReadSingle();
            lightmapScale.Z = reader.ReadSingle();
            //Virtual Bound
            Vector3 boundMin = new Vector3(-20, -20, 0);
            Vector3 boundMax = new Vector3(20, 20, 20);
            // From 1.13, the file's bound replaces the default of (-20,-20,0) to (20,20,20). Each
            // corner is read as X, Y, Z.
            if (fileVersion >= 1.13f)
            {
                boundMin = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                boundMax = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            // The material and environment block, present from 1.15, is read in full but none of
            // its values are stored. userTech appears inside it only from 1.16.
            if (fileVersion >= 1.15f)
            {
                bool bakeShadow = reader.ReadBoolean();
                string effect = A3DFile.ReadString(reader);
                string matName = A3DFile.ReadString(reader);
                string mainTex = A3DFile.ReadString(reader);
                string windTex = A3DFile.ReadString(reader);
                string detailTex = A3DFile.ReadString(reader);
                string alphaRgbTex = A3DFile.ReadString(reader);
                string alphaAlphaTex = A3DFile.ReadString(reader);
                bool envMask = reader.ReadBoolean();
                string cubeMap = A3DFile.ReadString(reader);
                string userTrace = A3DFile.ReadString(reader);
                if (fileVersion >= 1.16f)
                {
                    string userTech = A3DFile.ReadString(reader);
                }
                string envEffect = A3DFile.ReadString(reader);
                bool envBakeShadow = reader.ReadBoolean();
                bool culling = reader.ReadBoolean();
                string sceneEffect = A3DFile.ReadString(reader);
                float refraction = reader.ReadSingle();
            }

            //lightmap
            string lightmapName = A3DFile.ReadString(reader);
            // The repository below is built with the static ServiceProvider, so an EngineX must
            // have been constructed before any file is loaded.
            int lightmapCount = reader.ReadInt32();
            // The repository is created even when there are no lightmaps; textures are looked up by
            // lightmap name and bitmap name, as in version 1.07.
            SimpleLightmapRepository lightmapRepository = new SimpleLightmapRepository(lightmapCount, ServiceProvider);
            // The bitmap names follow the count, one per slot, and slot i receives the lightmap
            // texture for bitmap i.
            if (lightmapCount > 0)
            {
                for (int i = 0; i < lightmapCount; ++i)
                {
                    string bitmap = A3DFile.ReadString(reader);
                    lightmapRepository.SetTexture(i, resMgr.GetLightmapByName(lightmapName, bitmap));
                }
            }
            sceneData.lightmapRepository = lightmapRepository;

            string visibilitySystemName = A3DFile.ReadString(reader);
            // Clip data exists from 1.18, and only X and Y are read, so Z and W stay zero.
            if (fileVersion >= 1.18f)
            {
                sceneData.clipData.X = reader.ReadSingle();
                sceneData.clipData.Y = reader.ReadSingle();
            }

            sceneData.postProcess = A3DFile.ReadString(reader);
            sceneData.postProcessMap = new Dictionary<string, PostProcess>();
            if (fileVersion >= 1.16f)
            {
                string ppres = A3DFile.ReadString(reader);
                // The post-process string is laid out as
                // count|name|propCount|key|value...|name|propCount.... For
                // "2|bloom|1|strength|0.5|blur|0", pos 1 gives bloom with strength=0.5 at q[3] and
                // q[4]; pos then becomes 1+1*2+2=5, giving blur with no properties. A non-numeric
                // count throws FormatException, and a repeated name throws in Dictionary.Add.
                string[] q = ppres.Split('|');
                int numOfPostProcess = Convert.ToInt32(q[0]);
                int pos = 1;
                for (int i = 0; i < numOfPostProcess; i++)
                {
                    string ppname = q[pos];
                    PostProcess pp = new PostProcess(ppname);
                    sceneData.postProcessMap.Add(ppname, pp);
                    int numOfProp = Convert.ToInt32(q[pos + 1]);
                    for (int j = 0; j < numOfProp; j++)
                    {
                        string key = q[pos + (1 + j * 2) + 1];
                        string val = q[pos + (1 + j * 2) + 2];
                        sceneData.postProcessMap[ppname].properties.Add(key, val);
                    }
                    pos = pos + numOfProp * 2 + 2;										//ppname + prop nums + propslength
                }
            }

            IVisibilitySystemCreator visibilityCreator =
                VisibilitySystemFactory.Instance.GetCreatorByName(visibilitySystemName);
            // The visibility system's data follows the header, so its creator reads next from the
            // same reader. An unknown name or a failed creation throws.
            if (visibilityCreator == null)
            {
                throw new Exception("unknown visibility system : " + visibilitySystemName);
            }
            IVisibilitySystem visibilitySystem = visibilityCreator.CreateFromStream(reader, resMgr, fileVersion);
            if (visibilitySystem == null)
            {
                throw new Exception("load visibility system " + visibilitySystemName + " failed");
            }
            sceneData.scene = new Scene.Scene(visibilitySystem);
            sceneData.lightmapScale = lightmapScale;
            sceneData.backColor = backColor;		
            visibilitySystem.SetGlobalFog(fogEnable, fogColor, fogInfo.X, fogInfo.Y);
            // Wind is applied only for files that store it; for older files the visibility system
            // keeps its own wind setting.
            if (fileVersion >= 1.17f)
            {
                visibilitySystem.SetGlobalWind(windEnable, windParams);
            }
            visibilitySystem.SetVirtualBound(ref boundMin, ref boundMax);
            IActor root = sceneData.scene.RootActor;
            int numNode = 0;
            numNode = reader.ReadInt32();
            // Top-level actors attach to the scene's root. On a false result, the partly loaded
            // scene is still returned.
            for (int i = 0; i < numNode; ++i)
            {
                if (!LoadActor108(reader, root, resMgr, fileVersion))
                {
                    return sceneData;
                }
            }
            return sceneData;
        }

        /// <summary>
        /// Version 1.07 actor reader. It follows the same record order as LoadActor108 but has no
        /// user properties, no later renderable fields and no light shadow flag, and light data is
        /// read as version 1.07.
        /// </summary>
        private static bool LoadActor107(
            BinaryReader reader,
            IActor parent,
            ResourceManager resMgr)
        {
            string name = A3DFile.ReadString(reader);
            Matrix localTransform;
            A3DFile.ReadMatrix(out localTransform, reader);
            //read variable 这个忽略
            bool visi_lock = reader.ReadBoolean();
            //read attached var
            int sortKey = reader.ReadInt32();
            //actor类型
            string actorTypeName = A3DFile.ReadString(reader);
            IActor newActor = null;
            if (actorTypeName == "Renderable")
            {
                string creatorName = A3DFile.ReadString(reader);
                string meshPath = A3DFile.ReadString(reader);
                bool freezeMesh = reader.ReadBoolean();
                uint staticLitGroupFlags = reader.ReadUInt32();
                bool reflect = reader.ReadBoolean();
                IRenderableCreator creator = RenderableFactory.Instance.GetCreatorByName(creatorName);
                IRenderable renderable = creator.Create(meshPath, resMgr, false);
                if (renderable != null)
                {
                    renderable.Freeze(freezeMesh);
                    RenderableActor model = new RenderableActor(renderable);
                    model.AttachTo(parent, (int)sortKey);
                    model.SetLitGroupFlags(staticLitGroupFlags);
                    model.EnableReflect(reflect);
                    newActor = model;
                }
                else
                {
                    Debug.WriteLine(String.Format(
                        "failed to create renderable [{0}] [{1}], replace it with dummy actor", creatorName, meshPath));
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }

                bool hasPhysique = reader.ReadBoolean();
                if (hasPhysique)
                {
                    Vector4 restitutionTransform;
                    A3DFile.ReadVector4(out restitutionTransform, reader);
                    float inertia = reader.ReadSingle();
                    Vector3 localGravity;
                    A3DFile.ReadVector3(out localGravity, reader);
                    bool useGravity = reader.ReadBoolean();
                    string userProperties = A3DFile.ReadString(reader);
                    bool is_sensor = reader.ReadBoolean();
                    bool collide_camera = reader.ReadBoolean();
                }
            }
            else if (actorTypeName == "Light")
            {
                string lightName = A3DFile.ReadString(reader);
                bool lightEnable = reader.ReadBoolean();
                uint litGroupFlags = reader.ReadUInt32();
                ILightCreator creator = LightFactory.Instance.GetCreatorByName(lightName);
                ILight light = creator.Create(resMgr);
                if (light != null)
                {
                    if (!creator.LoadLightData(reader, light, resMgr, 1.0700f))
                    {
                        throw new Exception("failed to load light " + lightName + " data");
                    }
                    LightActor la = new LightActor(light);
                    la.AttachTo(parent, (int)sortKey);
                    la.SetLitGroupFlags(litGroupFlags, lightEnable);
                    newActor = la;
                }
                else
                {
                    Debug.WriteLine(String.Format(
                        "failed to create light [{0}], replace it with dummy actor", lightName));
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }
            }
            else if (actorTypeName == "Dummy")
            {
                bool isSpecialDummy = reader.ReadBoolean();
                if (isSpecialDummy)
                {
                    string mesh = A3DFile.ReadString(reader);
                    uint subset = (uint)reader.ReadInt32();
                    bool reflect = reader.ReadBoolean();
                    Vector3 size;
                    A3DFile.ReadVector3(out size, reader);
                    // In 1.07 a special dummy's values are read, but it is created as a plain
                    // BaseActor, so its size is not applied.
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }
                else
                {
                    newActor = new BaseActor();
                    newActor.AttachTo(parent, (int)sortKey);
                }
            }
            else
            {
                newActor = new BaseActor();
                newActor.AttachTo(parent, (int)sortKey);
            }
            newActor.SetName(name);
            newActor.SetLocalTransform(localTransform);
            int childCount = reader.ReadInt32();
            for (int i = 0; i < childCount; ++i)
            {
                if (!LoadActor107(reader, newActor, resMgr))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Version 1.07 scene reader. Its header has no wind, virtual bound, material block, clip
        /// data or packed post-process list, so the engine keeps its previous clip data when such a
        /// scene is loaded.
        /// </summary>
        private static SceneData CreateFrom107(BinaryReader reader, ResourceManager resMgr)
        {
            SceneData sceneData = new SceneData();

            //Fog
            bool fogEnable = false;
            Vector4 fogColor = Vector4.Zero;
            Vector4 backColor = Vector4.Zero;
            Vector2 fogInfo = Vector2.UnitY;
            Vector3 lightmapScale = Vector3.Zero;
            
            //Fog
            fogEnable = reader.ReadBoolean();
            backColor.W = reader.ReadSingle();
            backColor.X = reader.ReadSingle();
            backColor.Y = reader.ReadSingle();
            backColor.Z = reader.ReadSingle();
            fogColor.W = reader.ReadSingle();
            fogColor.X = reader.ReadSingle();
            fogColor.Y = reader.ReadSingle();
            fogColor.Z = reader.ReadSingle();
            fogInfo.Y = reader.ReadSingle();   //max
            fogInfo.X = reader.ReadSingle();   //min
            //Lightmap
            float lightmapFactor = reader.ReadSingle();
            float bumpLightFactor = reader.ReadSingle();
            lightmapScale.X = reader.ReadSingle();
            lightmapScale.Y = reader.ReadSingle();
            lightmapScale.Z = reader.ReadSingle();

            string lightmapName = A3DFile.ReadString(reader);
            int lightmapCount = reader.ReadInt32();
            // Textures are looked up by lightmap name and bitmap name. With no lightmaps the
            // repository is empty, since the renderer asks it for every primitive.
            if (lightmapCount > 0)
            {
                SimpleLightmapRepository lightmapRepository = 
                    new SimpleLightmapRepository(lightmapCount, ServiceProvider);
                for (int i = 0; i < lightmapCount; ++i)
                {
                    string bitmap = A3DFile.ReadString(reader);
                    lightmapRepository.SetTexture(i, resMgr.GetLightmapByName(lightmapName, bitmap));
                }
                sceneData.lightmapRepository = lightmapRepository;
            }
            else
            {
                sceneData.lightmapRepository = new SimpleLightmapRepository(0, ServiceProvider);
            }

            string visibilitySystemName = A3DFile.ReadString(reader);
            sceneData.postProcess = A3DFile.ReadString(reader);
            // Version 1.07 names no post-processes.
            sceneData.postProcessMap = new Dictionary<string, PostProcess>();
            IVisibilitySystemCreator visibilityCreator =
                VisibilitySystemFactory.Instance.GetCreatorByName(visibilitySystemName);
            if (visibilityCreator == null)
            {
                throw new Exception("unknown visibility system : " + visibilitySystemName);
            }
            IVisibilitySystem visibilitySystem = visibilityCreator.CreateFromStream(reader, resMgr, 1.0700f);
            if (visibilitySystem == null)
            {
                throw new Exception("load visibility system " + visibilitySystemName + " failed");
            }
            sceneData.scene = new Scene.Scene(visibilitySystem);
            sceneData.lightmapScale = lightmapScale;
            sceneData.backColor = backColor;
            // No wind and no virtual bound are set for 1.07, so the visibility system keeps
            // whatever values it starts with.
            visibilitySystem.SetGlobalFog(fogEnable, fogColor, fogInfo.X, fogInfo.Y);
            IActor root = sceneData.scene.RootActor;
            int numNode = 0;
            numNode = reader.ReadInt32();
            for (int i = 0; i < numNode; ++i)
            {
                if (!LoadActor107(reader, root, resMgr))
                {
                    return sceneData;
                }
            }
            return sceneData;
        }
        #endregion

        #region 注入属性
        /// <summary>
        /// Read by GetControllerStr; because it is static, one setting applies to every engine
        /// instance.
        /// </summary>
        public static ControllerType TheControllerType = ControllerType.Xbox;
        #endregion

        #region private struct
        /// <summary>
        /// The loader's result before installation. clipData stays zero unless a 1.18 file sets it,
        /// and postProcess is the plain name string read from the file.
        /// </summary>
        private struct SceneData
        {
            public Scene.Scene scene;
            public ILightmapRepository lightmapRepository;
            public Vector4 backColor;
            public Vector4 clipData;
            public string postProcess;
            public Dictionary<string, PostProcess> postProcessMap;
            public Vector3 lightmapScale;
        }
        #endregion

        #region private members
        private string _renderableRoot;
        /// <summary>
        /// Public and static: written by the constructor and read by the static loaders when they
        /// create lightmap repositories.
        /// </summary>
        public static IServiceProvider ServiceProvider;
        private DeviceManager _devMgr;
        private ResourceManager _resMgr;
        private Scene.Scene _scene;
        private ISceneRenderer _renderer;
        private ILightmapRepository _lightmapRepository;
        /// <summary>
        /// Pipelines added by the last LoadSceneFromFile, kept so the next load can remove them.
        /// </summary>
        private List<PostProcessPipeline> _scenePostProcesses = new List<PostProcessPipeline>();

        /// <summary>
        /// Kept across loads whose file gives zero clip data, and returned by GetCurrentSceneState.
        /// </summary>
        private Vector4 _clipData;

        private AudioEngine _audioEngine;
        private AudioEmitter _audioEmitter;
        private AudioListener _audioListener;

        /// <summary>
        /// Rebuilt by each RenderScene and passed to the scene by Update.
        /// </summary>
        ViewState _viewState = new ViewState();
        /// <summary>
        /// Refilled by the visibility system every frame and reused across frames.
        /// </summary>
        VisibleSet2 _visibleSet = new VisibleSet2(16, 16, 8);
        #endregion
    }
}
