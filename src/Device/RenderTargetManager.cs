/*
 * Creates off-screen render targets and depth buffers, keeps every one it creates, and rebuilds
 * them around a graphics device reset. Each wrapper stores the parameters it was made with.
 * OnResetting disposes the underlying device resource and OnReset creates a new one from those
 * parameters, so the manager must get OnResetting before the device resets and OnReset after it.
 * Callers hold the wrapper interfaces rather than the resources, because the RenderTarget2D or
 * DepthStencilBuffer behind a wrapper is replaced on each reset. The back buffer is represented by
 * a screen wrapper that owns no resource, and Dispose releases every tracked resource.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Graphics;

namespace Engine.Device
{
    /// <summary>
    /// Render target manager interface class
    /// </summary>
    public class RenderTargetManager : IDisposable
    {
        private GraphicsDevice _device;
        private int _backBufferWidth;
        private int _backBufferHeight;

        private IRenderTargetWrapper _defaultRenderTarget;
        private DepthStencilBuffer _defaultDepthBuffer;

        private List<RenderTargetWrapper> _targets = new List<RenderTargetWrapper>();
        private List<DepthBufferWrapper> _buffers = new List<DepthBufferWrapper>();

        /// <summary>
        /// The back buffer size and format are read once here. OnReset does not re-read them; it
        /// only refreshes the default depth buffer.
        /// </summary>
        public RenderTargetManager(GraphicsDevice device)
        {
            _device = device;

            _defaultDepthBuffer = _device.DepthStencilBuffer;
            _backBufferWidth = _device.PresentationParameters.BackBufferWidth;
            _backBufferHeight = _device.PresentationParameters.BackBufferHeight;

            _defaultRenderTarget = new ScreenRenderTargetWrapper(_backBufferWidth, _backBufferHeight,
                _device.PresentationParameters.BackBufferFormat);
        }
        
        public int BackBufferWidth
        {
            get { return _backBufferWidth; }
        }
        public int BackBufferHeight
        {
            get { return _backBufferHeight; }
        }

        public IRenderTargetWrapper DefaultRenderTarget
        {
            get { return _defaultRenderTarget; }
        }

        public DepthStencilBuffer DefaultDepthBuffer
        {
            get { return _defaultDepthBuffer; }
        }

        /// <summary>
        /// Builds a depth buffer without multisampling. Like every created buffer, it stays in the
        /// tracking list until Dispose, since the manager offers no way to release a single buffer.
        /// </summary>
        public IDepthBufferWrapper CreateDepthBuffer(int width, int height, DepthFormat format)
        {
            DepthBufferWrapper buf = new DepthBufferWrapper(_device, width, height, format, 
                MultiSampleType.None, 0);
            _buffers.Add(buf);
            return buf;
        }
        /// <summary>
        /// mt and mq pass unchanged to the DepthStencilBuffer and are stored so the same settings
        /// are used again after a reset.
        /// </summary>
        public IDepthBufferWrapper CreateDepthBuffer(int width, int height, DepthFormat format, MultiSampleType mt, int mq)
        {
            DepthBufferWrapper buf = new DepthBufferWrapper(_device, width, height, format,
                mt, mq);
            _buffers.Add(buf);
            return buf;
        }

        /// <summary>
        /// Create a render target with MultiSampleLevel=0
        /// </summary>
        public IRenderTargetWrapper CreateRenderTarget(int width, int height, SurfaceFormat format)
        {
            RenderTargetWrapper tgt = new RenderTargetWrapper(_device, width, height, format, MultiSampleType.None, 0);
            _targets.Add(tgt);
            return tgt;
        }

        /// <summary>
        /// Same as the three-argument overload but with the given multisample type and quality,
        /// which are also kept for re-creation after a reset.
        /// </summary>
        public IRenderTargetWrapper CreateRenderTarget(int width, int height, SurfaceFormat format, MultiSampleType mt, int mq)
        {
            RenderTargetWrapper tgt = new RenderTargetWrapper(_device, width, height, format, mt,mq);
            _targets.Add(tgt);
            return tgt;
        }

        /// <summary>
        /// Call before the device resets. After this, every tracked wrapper's RenderTarget or
        /// DepthBuffer returns null until OnReset runs.
        /// </summary>
        public void OnResetting()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                _targets[i].OnResetting();
            }

            for (int i = 0; i < _buffers.Count; i++)
            {
                _buffers[i].OnResetting();
            }
        }

        /// <summary>
        /// Call after the device has reset. Each wrapper gets a fresh resource with its original
        /// size, format and multisample settings, so earlier contents are gone. The default depth
        /// buffer is read again because the device may now hold a different object.
        /// </summary>
        public void OnReset()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                _targets[i].OnReset();
            }

            for (int i = 0; i < _buffers.Count; i++)
            {
                _buffers[i].OnReset();
            }

            _defaultDepthBuffer = _device.DepthStencilBuffer;
        }

        /// <summary>
        /// Disposes and forgets every tracked wrapper, so wrappers handed out earlier then return
        /// null resources. The screen wrapper and the default depth buffer are not disposed here.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                _targets[i].Dispose();
            }
            _targets.Clear();

            for (int i = 0; i < _buffers.Count; i++)
            {
                _buffers[i].Dispose();
            }
            _buffers.Clear();
        }

        /// <summary>
        /// Render target wrapper interface, for release id validation
        /// </summary>
        public interface IRenderTargetWrapper : IDisposable
        {
            /// <summary>
            /// RenderTarget is null for DefaultRenderTarget. For created targets it is also null
            /// between OnResetting and OnReset and after Dispose. Read it each time it is needed
            /// instead of keeping the returned object.
            /// </summary>
            RenderTarget2D RenderTarget { get; }
            int Width { get; }
            int Height { get; }
            SurfaceFormat Format { get; }
        }

        /// <summary>
        /// DepthBuffer follows the same rule: it is null between OnResetting and OnReset and after
        /// Dispose, and a new object after each reset.
        /// </summary>
        public interface IDepthBufferWrapper
        {
            DepthStencilBuffer DepthBuffer { get; }
        }

        /// <summary>
        /// Render target wrapper class
        /// </summary>
        class RenderTargetWrapper : IRenderTargetWrapper
        {
            private GraphicsDevice _device;
            private int _width, _height;
            private SurfaceFormat _format;
            private MultiSampleType _mt;
            private int _mq;

            private RenderTarget2D _renderTarget;

            /// <summary>
            /// The render target is created immediately with a single level and PlatformContents
            /// usage. OnReset reuses exactly these arguments.
            /// </summary>
            public RenderTargetWrapper(GraphicsDevice device, int width, int height, SurfaceFormat format, MultiSampleType mt, int mq)
            {
                _device = device;
                _width = width;
                _height = height;
                _format = format;
                _mt = mt;
                _mq = mq;
                
                _renderTarget = new RenderTarget2D(_device,
                    _width, _height, 1, _format, _mt, _mq, RenderTargetUsage.PlatformContents);
            }

            public SurfaceFormat Format
            {
                get { return _format; }
            }
            public int Width
            {
                get { return _width; }
            }

            public int Height
            {
                get { return _height; }
            }

            /// <summary>
            /// The null check lets repeated calls, or a call after Dispose, pass without touching a
            /// released target.
            /// </summary>
            public void OnResetting()
            {
                if (null != _renderTarget)
                {
                    _renderTarget.Dispose();
                    _renderTarget = null;
                }
            }

            /// <summary>
            /// Rebuilds the target from the stored parameters. The manager calls this only after
            /// OnResetting has already released and cleared the old target.
            /// </summary>
            public void OnReset()
            {
                _renderTarget = new RenderTarget2D(_device,
                    _width, _height, 1, _format, _mt, _mq, RenderTargetUsage.PlatformContents);
            }

            public RenderTarget2D RenderTarget
            {
                get { return _renderTarget; }
            }

            public void Dispose()
            {
                if (null != _renderTarget)
                {
                    _renderTarget.Dispose();
                    _renderTarget = null;
                }
            }
        }

        /// <summary>
        /// Depth buffer counterpart of RenderTargetWrapper. It follows the same cycle: dispose on
        /// resetting, recreate from the stored parameters on reset, and a null-checked release.
        /// </summary>
        class DepthBufferWrapper : IDepthBufferWrapper, IDisposable
        {
            private GraphicsDevice _device;
            private int _width, _height;
            private DepthFormat _format;
            private MultiSampleType _mt;
            private int _mq;
            private DepthStencilBuffer _buffer;

            public DepthBufferWrapper(GraphicsDevice device, int width, int height, DepthFormat format, MultiSampleType mt, int mq)
            {
                _device = device;
                _width = width;
                _height = height;
                _format = format;
                _mt = mt;
                _mq = mq;

                _buffer = new DepthStencilBuffer(_device, _width, _height, _format, _mt, _mq);
            }

            public void OnResetting()
            {
                if (null != _buffer)
                {
                    _buffer.Dispose();
                    _buffer = null;
                }
            }

            public void OnReset()
            {
                _buffer = new DepthStencilBuffer(_device, _width, _height, _format, _mt, _mq);
            }

            public DepthStencilBuffer DepthBuffer
            {
                get
                {
                    return _buffer;
                }
            }

            public void Dispose()
            {
                if (null != _buffer)
                {
                    _buffer.Dispose();
                    _buffer = null;
                }
            }
        }

        /// <summary>
        /// Stands for the back buffer. It holds only the size and format captured by the manager,
        /// its RenderTarget is always null, and Dispose has nothing to release.
        /// </summary>
        class ScreenRenderTargetWrapper : IRenderTargetWrapper, IDisposable
        {
            private int _width, _height;
            private SurfaceFormat _format;

            public ScreenRenderTargetWrapper(int width, int height, SurfaceFormat format)
            {
                _width = width;
                _height = height;
                _format = format;
            }

            public void Dispose()
            {
            }

            public RenderTarget2D RenderTarget
            {
                get { return null; }
            }
            
            public SurfaceFormat Format
            {
                get { return _format; }
            }
            public int Width
            {
                get { return _width; }
            }

            public int Height
            {
                get { return _height; }
            }
        }
    }
}
