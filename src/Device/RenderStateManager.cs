/*
 * Pushes engine blend and depth settings onto the XNA GraphicsDevice render state. Each Apply
 * overload copies every field of its state object straight onto the device. A state object
 * therefore describes the whole blend or depth setup, not a change to it. Nothing is cached, so
 * each call rewrites those device states.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Device 
{
    public class RenderStateManager
    {
        private GraphicsDevice _dev;
        public RenderStateManager(GraphicsDevice dev)
        {
            _dev = dev;
        }

        public void Apply(BlendState bs)
        {
            _dev.RenderState.ColorWriteChannels = bs.writeMask;

            _dev.RenderState.AlphaBlendEnable = bs.alphaBlendEnable;
            _dev.RenderState.BlendFunction = bs.colorOp;
            _dev.RenderState.SourceBlend = bs.srcColor;
            _dev.RenderState.DestinationBlend = bs.dstColor;

            _dev.RenderState.SeparateAlphaBlendEnabled = bs.seperateAlphaBlend;
            _dev.RenderState.AlphaBlendOperation = bs.alphaOp;
            _dev.RenderState.AlphaSourceBlend = bs.srcAlpha;
            _dev.RenderState.AlphaDestinationBlend = bs.dstAlpha;
        }

        public void Apply(DepthState ds)
        {
            _dev.RenderState.DepthBufferEnable = ds.depthEnable;
            _dev.RenderState.DepthBufferFunction = ds.depthCmp;
            _dev.RenderState.DepthBufferWriteEnable = ds.depthWriteEnable;
        }

        /// <summary>
        /// The defaults leave blending off, with One/One factors and Add for both color and alpha,
        /// and writing to all color channels.
        /// </summary>
        public class BlendState
        {
            public bool seperateAlphaBlend = false;
            public bool alphaBlendEnable = false;            
            public ColorWriteChannels writeMask = DeviceManager.ColorWriteChannelsAll;
            public BlendFunction colorOp = BlendFunction.Add;
            public Blend srcColor = Blend.One;
            public Blend dstColor = Blend.One;
            public BlendFunction alphaOp = BlendFunction.Add;
            public Blend srcAlpha = Blend.One;
            public Blend dstAlpha = Blend.One;
        }

        /// <summary>
        /// The defaults leave depth testing and depth writes off, with LessEqual as the compare
        /// function once testing is enabled.
        /// </summary>
        public class DepthState
        {
            public bool depthWriteEnable = false;
            public bool depthEnable = false;
            public CompareFunction depthCmp = CompareFunction.LessEqual;
        }
    }
}
