/*
 * Renders the first count render tasks through a DeviceManager and can clear its cached task data.
 */
using Engine.Device;
using Engine.Base;
using Engine.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
    public interface IBatchRenderer
    {
        void Render(DeviceManager devMgr, RenderTask[] tasks, int count);
        void ClearTaskCache();
    }
}
