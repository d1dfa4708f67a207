/*
 * Starts the game and drives the engine each frame. The constructor reads the settings and creates
 * the device manager. LoadContent builds the audio engine, resource manager and engine, turns on
 * SSAO if the settings ask for it, sets up the camera and loads the scene from the command line.
 * Each frame, Update advances the engine and Draw hands it a snapshot of the camera. On exit, the
 * task threads are released.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Engine.Device;
using Engine.Scene;
using Engine.Scene.Actor;

namespace Engine
{
    /// <summary>
    /// The program's start: makes the device, resource and engine objects, loads the scene file
    /// named on the command line and runs Update and RenderScene every frame until the window closes.
    /// </summary>
    public class Program : Game
    {
        /// <summary>
        /// This relative name is read in the constructor, after Main has made the program's folder
        /// the current directory.
        /// </summary>
        public const string SettingsFile = "settings.xml";

        private readonly string _sceneFile;
        private readonly Settings _settings;
        private readonly DeviceManager _deviceManager;
        /// <summary>
        /// This field and _engine stay null until LoadContent runs, so their properties return null
        /// before then.
        /// </summary>
        private ResourceManager _resourceManager;
        private EngineX _engine;
        private readonly Camera3D _camera = new Camera3D();

        public Program(string sceneFile)
        {
            _sceneFile = sceneFile;
            Content.RootDirectory = "Content";
            _settings = Settings.Load(SettingsFile);
            _deviceManager = new DeviceManager(this, _settings, Content);
        }

        public DeviceManager DeviceManager
        {
            get { return _deviceManager; }
        }

        public ResourceManager ResourceManager
        {
            get { return _resourceManager; }
        }

        public EngineX Engine
        {
            get { return _engine; }
        }

        public Camera3D Camera
        {
            get { return _camera; }
        }

        protected override void LoadContent()
        {
            AudioEngine audioEngine = new AudioEngine("Content/sounddata/sounddata.xgs");
            _resourceManager = new ResourceManager(_deviceManager, audioEngine, "", Content);
            _resourceManager.InitSoundResource();
            EngineX.InitParams initParams = new EngineX.InitParams();
            initParams.resMgr = _resourceManager;
            initParams.renderableRoot = "data/renderables/";
            initParams.shadowMapSize = 512;
            _engine = new EngineX(_deviceManager, initParams, _settings.SoftParticle, Services);
            _engine.AudioEngine = audioEngine;
            _engine.AudioListener = new AudioListener();
            _engine.AudioEmitter = new AudioEmitter();
            _engine.InitRes();
            if (_settings.SSAO)
            {
                _engine.Renderer.SetPostProcessSSAO(_resourceManager.GetPostProcessPipelineByName("ssao"));
            }
            _camera.SetPosition(new Vector3(-10.0f, 0.0f, 2.0f));
            // Near plane 0.1, far plane 1000, a 45 degree vertical field of view, and the
            // viewport's aspect ratio as it is at load time.
            _camera.SetProjection(0.1f, 1000.0f, MathHelper.PiOver4, GraphicsDevice.Viewport.AspectRatio);

            if (_sceneFile != null)
            {
                string error;
                // A failed load only prints the error, and the program keeps running without that
                // scene.
                if (!_engine.LoadSceneFromFile(_sceneFile, out error))
                {
                    Console.Error.WriteLine("Cannot load the scene {0}: {1}", _sceneFile, error);
                }
            }
        }

        protected override void Update(GameTime gameTime)
        {
            // The engine takes the frame time in seconds as a float, about 0.0167 at 60 frames per
            // second.
            _engine.Update((float)gameTime.ElapsedGameTime.TotalSeconds);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            // The state is filled field by field without new, so every field must be set before it
            // is passed on.
            EngineX.CameraState camera;
            camera.eye = _camera.Position;
            camera.dir = _camera.Direction;
            camera.up = _camera.Up;
            camera.fovy = _camera.FieldOfView;
            camera.aspect = _camera.AspectRatio;
            camera.proj = _camera.GetProjMatrix();
            _engine.RenderScene(camera);
            base.Draw(gameTime);
        }

        protected override void OnExiting(object sender, EventArgs args)
        {
            // The task threads are released before the base exit handling runs.
            UpdateTaskThreadManager.Instance.ReleaseAllThread();
            base.OnExiting(sender, args);
        }

        public static void Main(string[] args)
        {
            // The data that ships with the program lies beside it; a scene named on the command
            // line is taken relative to where the program was started.
            string sceneFile = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // The using block disposes the game once Run returns after the window closes.
            using (Program program = new Program(sceneFile))
            {
                program.Run();
            }
        }
    }
}
