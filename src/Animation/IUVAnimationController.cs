/*
 * Sets UV animation progress as a percentage, returns a UV offset for a time tick, and reports the
 * cycle time.
 */
using Microsoft.Xna.Framework;

namespace Engine.Animation
{
    public interface IUVAnimationController
    {
        void SetTime(float percent);
        Vector4 GetUVOffset(int timeTick);
        int GetCycleTime();
    }
}
