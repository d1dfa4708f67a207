// Stand-in for XNA Framework 3.1 written for this engine (no window, no sound, no network card):
// the game loop and the device setup. Run() creates the device through the GraphicsDeviceManager,
// then ticks Update and Draw at a fixed step of 1/60 s, about 60 times a second, until Exit();
// Ctrl+C stands for closing the window.
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class Game : IDisposable
    {
        /// <summary>
        /// The step is fixed and private here, whereas XNA exposes TargetElapsedTime and
        /// IsFixedTimeStep as settable Game properties.
        /// </summary>
        private static readonly TimeSpan TargetElapsedTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

        private readonly GameServiceContainer _services = new GameServiceContainer();
        private readonly ContentManager _content;
        private GraphicsDeviceManager _graphicsDeviceManager;
        private volatile bool _exitRequested;

        public Game()
        {
            _content = new ContentManager(_services);
        }

        public ContentManager Content
        {
            get { return _content; }
        }

        public GameServiceContainer Services
        {
            get { return _services; }
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return _graphicsDeviceManager == null ? null : _graphicsDeviceManager.GraphicsDevice; }
        }

        /// <summary>
        /// Set by the GraphicsDeviceManager made for this game, so that Run can create the device.
        /// </summary>
        internal GraphicsDeviceManager GraphicsDeviceManager
        {
            set { _graphicsDeviceManager = value; }
        }

        /// <summary>
        /// Creates the device, calls Initialize, then runs ticks until Exit is called; Exit ends the
        /// loop after the current tick, then OnExiting and UnloadContent run.
        /// </summary>
        public void Run()
        {
            // XNA has no console handler; here Ctrl+C is cancelled so the process stays alive, and
            // it ends the loop through Exit, as closing the window would.
            ConsoleCancelEventHandler closeWindow = (sender, e) =>
            {
                e.Cancel = true;
                Exit();
            };
            Console.CancelKeyPress += closeWindow;
            try
            {
                if (_graphicsDeviceManager != null)
                {
                    _graphicsDeviceManager.CreateDevice();
                }
                Initialize();

                Stopwatch clock = Stopwatch.StartNew();
                TimeSpan nextTick = clock.Elapsed;
                TimeSpan total = TimeSpan.Zero;
                // Unlike XNA's fixed-step loop, which calls Update several times to catch up when
                // behind and sets IsRunningSlowly, this loop always runs one Update and one Draw
                // per tick.
                while (!_exitRequested)
                {
                    total += TargetElapsedTime;
                    GameTime gameTime = new GameTime(total, TargetElapsedTime);
                    Update(gameTime);
                    Draw(gameTime);
                    if (GraphicsDevice != null)
                    {
                        GraphicsDevice.Present();
                    }

                    // A tick that ran late moves the schedule on rather than hurrying the next ones.
                    nextTick += TargetElapsedTime;
                    TimeSpan wait = nextTick - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        if (!_exitRequested)
                        {
                            Thread.Sleep(wait);
                        }
                    }
                    else
                    {
                        nextTick = clock.Elapsed;
                    }
                }

                OnExiting(this, EventArgs.Empty);
                UnloadContent();
            }
            finally
            {
                Console.CancelKeyPress -= closeWindow;
            }
        }

        public void Exit()
        {
            _exitRequested = true;
        }

        protected virtual void Initialize()
        {
            LoadContent();
        }

        protected virtual void LoadContent()
        {
        }

        protected virtual void UnloadContent()
        {
        }

        protected virtual void Update(GameTime gameTime)
        {
        }

        protected virtual void Draw(GameTime gameTime)
        {
        }

        protected virtual void OnExiting(object sender, EventArgs args)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_graphicsDeviceManager != null)
                {
                    _graphicsDeviceManager.Dispose();
                }
                _content.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class GameTime
    {
        private readonly TimeSpan _elapsedGameTime;

        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            // The total passed in is dropped, so this GameTime has no TotalGameTime, which XNA's
            // GameTime exposes.
            _elapsedGameTime = elapsedGameTime;
        }

        public TimeSpan ElapsedGameTime
        {
            get { return _elapsedGameTime; }
        }

    }

    public class GameServiceContainer : IServiceProvider
    {
        /// <summary>
        /// No provider is ever added, so there is none to give.
        /// </summary>
        public object GetService(Type type)
        {
            // In XNA the GraphicsDeviceManager adds itself to the game's services, so
            // IGraphicsDeviceService gives it; here every type gives null.
            return null;
        }
    }

    public class GraphicsDeviceManager : IDisposable
    {
        private GraphicsDevice _device;

        public GraphicsDeviceManager(Game game)
        {
            game.GraphicsDeviceManager = this;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 600;
            PreferredBackBufferFormat = SurfaceFormat.Color;
            PreferredDepthStencilFormat = DepthFormat.Depth24;
            SynchronizeWithVerticalRetrace = true;
        }

        public GraphicsDevice GraphicsDevice
        {
            get { return _device; }
        }

        /// <summary>
        /// IsFullScreen, the shader profiles and SynchronizeWithVerticalRetrace are only stored:
        /// CreateDevice reads none of them, whereas XNA uses them when it creates the device.
        /// </summary>
        public bool IsFullScreen { get; set; }
        public ShaderProfile MinimumPixelShaderProfile { get; set; }
        public ShaderProfile MinimumVertexShaderProfile { get; set; }
        public bool PreferMultiSampling { get; set; }
        public SurfaceFormat PreferredBackBufferFormat { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public int PreferredBackBufferWidth { get; set; }
        public DepthFormat PreferredDepthStencilFormat { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }

        public event EventHandler DeviceCreated;
        /// <summary>
        /// DeviceReset and DeviceResetting are never raised here, since the device is never reset.
        /// </summary>
        public event EventHandler DeviceReset;
        public event EventHandler DeviceResetting;
        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;

        /// <summary>
        /// Fills the presentation parameters from the preferred settings, lets PreparingDeviceSettings
        /// change them, then creates the device from them and raises DeviceCreated. The stand-in
        /// device has no multisampling, so PreferMultiSampling leaves MultiSampleType.None.
        /// </summary>
        internal void CreateDevice()
        {
            PresentationParameters pp = new PresentationParameters();
            pp.BackBufferWidth = PreferredBackBufferWidth;
            pp.BackBufferHeight = PreferredBackBufferHeight;
            pp.BackBufferFormat = PreferredBackBufferFormat;
            pp.EnableAutoDepthStencil = true;
            pp.AutoDepthStencilFormat = PreferredDepthStencilFormat;
            pp.MultiSampleType = MultiSampleType.None;
            pp.MultiSampleQuality = 0;

            GraphicsDeviceInformation info = new GraphicsDeviceInformation();
            info.Adapter = GraphicsAdapter.DefaultAdapter;
            info.DeviceType = DeviceType.Hardware;
            info.PresentationParameters = pp;
            if (PreparingDeviceSettings != null)
            {
                PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(info));
            }

            _device = new GraphicsDevice(info.Adapter, info.DeviceType, IntPtr.Zero, info.PresentationParameters);
            if (DeviceCreated != null)
            {
                DeviceCreated(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            if (_device != null)
            {
                _device.Dispose();
                _device = null;
            }
        }
    }

    public class GraphicsDeviceInformation
    {
        public GraphicsAdapter Adapter { get; set; }
        public DeviceType DeviceType { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs
    {
        private readonly GraphicsDeviceInformation _graphicsDeviceInformation;

        public PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation graphicsDeviceInformation)
        {
            _graphicsDeviceInformation = graphicsDeviceInformation;
        }

        public GraphicsDeviceInformation GraphicsDeviceInformation
        {
            get { return _graphicsDeviceInformation; }
        }
    }
}
