/*
 * Pools render targets for post-processing pipelines and hands itself to each pipeline it creates.
 * Local targets are matched by width, height and format, held while in use and freed wholesale on
 * recycle. Persistent targets are held by name with a reference count; a name is mapped again
 * while in use, and an entry whose count reaches zero can be taken over by another name with the
 * same size and format. Entries are never removed from either pool, so indexes in the name map
 * stay valid. On device reset every persistent target is cleared to black.
 */
using Engine.Device;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using System.Diagnostics;
using System;
using RenderTargetManager = Engine.Device.RenderTargetManager;

namespace Engine.Scene
{
    public class PostProcessSystem : IRenderTargetPool
    {
        public static readonly string POSTPROCESS_STDINPUT = "StdInput";
        public static readonly string POSTPROCESS_STDINPUTPBUFFER = "StdInputPBuffer";
        public static readonly string POSTPROCESS_STDOUTPUT = "StdOutput";
        public static readonly string POSTPROCESS_STDSCREENDEPTHBUFFER = "StdScreenDepthBuffer";
        public static readonly string POSTPROCESS_STDSCREENDEPTHFACTOR = "StdScreenDepthFactor";
        public static readonly string POSTPROCESS_SUNPOSITION = "SunPosition";
        public static readonly string POSTPROCESS_SUNCOLOR = "SunColor";
        public static readonly string POSTPROCESS_VIEWPROJECTION = "ViewProj";

        /// <summary>
        /// A count of zero or less marks the target as free to hand out again.
        /// </summary>
        private class RenderTargetEntry
        {
            public RenderTargetManager.IRenderTargetWrapper rtt;
            public int refCount;
        }
        private DeviceManager _devMgr;
        private List<RenderTargetEntry> _localPool = new List<RenderTargetEntry>();
        private List<RenderTargetEntry> _persistentPool = new List<RenderTargetEntry>();
        /// <summary>
        /// Maps a name to an index in _persistentPool; indexes stay valid because the pool only
        /// grows.
        /// </summary>
        private Dictionary<string, int> _persistentMap = new Dictionary<string, int>();

        public PostProcessSystem(DeviceManager devMgr)
        {
            _devMgr = devMgr;
            _devMgr.ResetHandlers += _DeviceReset;
        }

        void _DeviceReset(object sender, EventArgs e)
        {
            // Clears every persistent target, free or not, with no depth buffer attached; the last
            // one is left set as render target 0.
            for (int i = 0; i < _persistentPool.Count; ++i)
            {
                RenderTargetEntry ent = _persistentPool[i];
                _devMgr.SetRenderTarget(0, ent.rtt.RenderTarget);
                _devMgr.GraphicsDevice.DepthStencilBuffer = null;
                _devMgr.GraphicsDevice.Clear(ClearOptions.Target, DeviceManager.ColorBlack, 1.0f, 0);
            }
        }

        public PostProcessPipeline CreatePipeline()
        {
            return new PostProcessPipeline(this);
        }

        public RenderTargetManager.IRenderTargetWrapper GetPersistentRenderTarget(string name, int width, int height, SurfaceFormat format)
        {
            int index;
            // Asking again for a live name returns the same target with its count raised; the size
            // checks are Debug.Assert calls, so release builds skip them.
            if (_persistentMap.ContainsKey(name))
            {
                index = _persistentMap[name];
                Debug.Assert(_persistentPool[index].rtt.Width == width);
                Debug.Assert(_persistentPool[index].rtt.Height == height);
                Debug.Assert(_persistentPool[index].rtt.Format == format);
                _persistentPool[index].refCount++;
                return _persistentPool[index].rtt;
            }
            else
            {
                int i;
                // A freed entry of the same size and format is taken over by the new name with
                // count 1 and keeps whatever it last held, since only new targets are cleared.
                for (i = 0; i < _persistentPool.Count; ++i)
                {
                    if (_persistentPool[i].refCount <= 0 &&
                        _persistentPool[i].rtt.Width == width &&
                        _persistentPool[i].rtt.Height == height &&
                        _persistentPool[i].rtt.Format == format)
                    {
                        index = i;
                        _persistentMap.Add(name, index);
                        _persistentPool[index].refCount = 1;
                        return _persistentPool[index].rtt;
                    }
                }
                // construct new one!
                RenderTargetEntry ent = new RenderTargetEntry();
                ent.refCount = 1;
                ent.rtt = _devMgr.RenderTargetManager.CreateRenderTarget(width, height, format);
                Debug.Assert(ent.rtt != null);
                _persistentPool.Add(ent);
                _persistentMap.Add(name, _persistentPool.Count - 1);

                _devMgr.SetRenderTarget(0, ent.rtt.RenderTarget);
                _devMgr.GraphicsDevice.DepthStencilBuffer = null;
                _devMgr.GraphicsDevice.Clear(ClearOptions.Target, DeviceManager.ColorBlack, 1.0f, 0);
                return ent.rtt;
            }
        }

        /// <summary>
        /// A local target's count is only ever 1 or 0, so it is either in use or free; the first
        /// free match wins.
        /// </summary>
        public RenderTargetManager.IRenderTargetWrapper GetLocalRenderTarget(int width, int height, SurfaceFormat format)
        {
            int i;
            for (i = 0; i < _localPool.Count; ++i)
            {
                if (_localPool[i].refCount <= 0 &&
                    _localPool[i].rtt.Width == width &&
                    _localPool[i].rtt.Height == height &&
                    _localPool[i].rtt.Format == format)
                {
                    _localPool[i].refCount = 1;
                    return _localPool[i].rtt;
                }
            }
            // construct new one!
            RenderTargetEntry ent = new RenderTargetEntry();
            ent.refCount = 1;
            ent.rtt = _devMgr.RenderTargetManager.CreateRenderTarget(width, height, format);
            Debug.Assert(ent.rtt != null);
            _localPool.Add(ent);
            return ent.rtt;
        }

        /// <summary>
        /// Matches by reference and frees the entry outright; a target not in the pool is ignored.
        /// </summary>
        public void RecycleLocalRenderTarget(RenderTargetManager.IRenderTargetWrapper renderTarget)
        {
            for (int i = 0; i < _localPool.Count; ++i)
            {
                if (_localPool[i].rtt == renderTarget)
                {
                    _localPool[i].refCount = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Two requests for one name leave its count at 2; the first recycle drops it to 1, and the
        /// second drops it to 0 and unmaps the name, leaving the entry free. An unknown name is
        /// ignored.
        /// </summary>
        public void RecyclePersistentRenderTarget(string name)
        {
            if (!_persistentMap.ContainsKey(name))
                return;
            int index = _persistentMap[name];
            _persistentPool[index].refCount--;
            if (_persistentPool[index].refCount == 0)
                _persistentMap.Remove(name);
        }
    }
}
