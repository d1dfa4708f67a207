// Placeholder declarations for Microsoft.Xna.Framework (XNA 3.1).
// Math types are stubbed with their full XNA 3.1 public API (signatures as in XNA 3.1) so that
// overload resolution is faithful; the usage report lists only what the code actually uses.
#pragma warning disable
using System;

namespace Microsoft.Xna.Framework
{
    // ---- game loop / application ----
    public class Game : IDisposable
    {
        public Game() => throw null;
        public Microsoft.Xna.Framework.Content.ContentManager Content => throw null;
        public GameServiceContainer Services => throw null;
        public Microsoft.Xna.Framework.Graphics.GraphicsDevice GraphicsDevice => throw null;
        public void Run() => throw null;
        public void Exit() => throw null;
        protected virtual void Initialize() => throw null;
        protected virtual void LoadContent() => throw null;
        protected virtual void UnloadContent() => throw null;
        protected virtual void Update(GameTime gameTime) => throw null;
        protected virtual void Draw(GameTime gameTime) => throw null;
        protected virtual void OnExiting(object sender, EventArgs args) => throw null;
        protected virtual void Dispose(bool disposing) => throw null;
        public void Dispose() => throw null;
    }

    public class GameTime
    {
        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime) => throw null;
        public TimeSpan ElapsedGameTime => throw null;
        public TimeSpan TotalGameTime => throw null;
    }

    public class GameServiceContainer : IServiceProvider
    {
        public void AddService(Type type, object provider) => throw null;
        public object GetService(Type type) => throw null;
    }

    public class GraphicsDeviceManager : IDisposable
    {
        public GraphicsDeviceManager(Game game) => throw null;
        public Microsoft.Xna.Framework.Graphics.GraphicsDevice GraphicsDevice => throw null;
        public bool IsFullScreen { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.ShaderProfile MinimumPixelShaderProfile { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.ShaderProfile MinimumVertexShaderProfile { get => throw null; set => throw null; }
        public bool PreferMultiSampling { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.SurfaceFormat PreferredBackBufferFormat { get => throw null; set => throw null; }
        public int PreferredBackBufferHeight { get => throw null; set => throw null; }
        public int PreferredBackBufferWidth { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.DepthFormat PreferredDepthStencilFormat { get => throw null; set => throw null; }
        public bool SynchronizeWithVerticalRetrace { get => throw null; set => throw null; }

        public event EventHandler DeviceCreated;
        public event EventHandler DeviceReset;
        public event EventHandler DeviceResetting;
        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;
        public void Dispose() => throw null;
    }

    public class GraphicsDeviceInformation
    {
        public Microsoft.Xna.Framework.Graphics.GraphicsAdapter Adapter { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.DeviceType DeviceType { get => throw null; set => throw null; }
        public Microsoft.Xna.Framework.Graphics.PresentationParameters PresentationParameters { get => throw null; set => throw null; }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs
    {
        public GraphicsDeviceInformation GraphicsDeviceInformation => throw null;
    }
}