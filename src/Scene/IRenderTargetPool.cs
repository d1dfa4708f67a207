/*
 * Hands out render targets. Persistent ones are asked for by name, size and format and recycled by
 * name; local ones are asked for by size and format and recycled by passing them back.
 */
using Microsoft.Xna.Framework.Graphics;
using Engine.Device;

namespace Engine.Scene
{
    public interface IRenderTargetPool
    {
        RenderTargetManager.IRenderTargetWrapper GetPersistentRenderTarget(string name, int width, int height, SurfaceFormat format);
        RenderTargetManager.IRenderTargetWrapper GetLocalRenderTarget(int width, int height, SurfaceFormat format);
        void RecycleLocalRenderTarget(RenderTargetManager.IRenderTargetWrapper renderTarget);
        void RecyclePersistentRenderTarget(string name);
    }
}
