using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Engine.Animation
{
    /// <summary>
    /// The clock of the UV animations: EngineX.Update advances it once a frame, and the
    /// controllers and the shaders' time functions read it as a tick in milliseconds.
    /// </summary>
    public class UVAnimationManager
    {
        /// <summary>
        /// anim_type of a material's uvanimation element that steps through a texture sheet.
        /// </summary>
        private const int PatternChange = 0;

        private static readonly UVAnimationManager _instance = new UVAnimationManager();

        public static UVAnimationManager Instance
        {
            get { return _instance; }
        }

        private double _timeSeconds;
        private List<IUVAnimationController> _controllers = new List<IUVAnimationController>();

        private UVAnimationManager()
        {
        }

        /// <summary>
        /// Milliseconds since the manager started.
        /// </summary>
        public int GetTimeTick()
        {
            return (int)(_timeSeconds * 1000.0);
        }

        /// <summary>
        /// playTime and interval are in seconds; data is "columns, rows, start frame, frames".
        /// An anim type with no controller gives null (the material then has no UV animation).
        /// </summary>
        public IUVAnimationController CreateController(int animType, int playMode, float playTime, float interval, Vector4 data)
        {
            IUVAnimationController controller;
            switch (animType)
            {
                case PatternChange:
                    controller = new UVAnimCtrlPatternChange(playMode, playTime, interval, data, GetTimeTick());
                    break;
                default:
                    return null;
            }
            _controllers.Add(controller);
            return controller;
        }

        /// <summary>
        /// Advances the clock by deltaTime seconds and every controller to the new tick.
        /// </summary>
        public void Update(float deltaTime)
        {
            _timeSeconds += deltaTime;
            int timeTick = GetTimeTick();
            for (int i = 0; i < _controllers.Count; ++i)
            {
                _controllers[i].GetUVOffset(timeTick);
            }
        }
    }
}
