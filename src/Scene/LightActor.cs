/*
 * Binds a light to the actor hierarchy and to a scene's visibility system. Joining a scene
 * registers the light and yields a handle, and leaving removes it. Each Update pushes a changed
 * global transform to the light, advances the light and refreshes its visibility entry. Group-flag
 * and visibility queries go through the handle and fall back to defaults while the actor is in no
 * scene.
 */
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public class LightActor : BaseActor, ILightActor
    {
        private ILight _light;
        private ILightHandle _handle;

        public LightActor(ILight light)
        {
            _light = light;
            _handle = null;
        }

        public override void Update(float deltaTime, ViewState viewState)
        {
            // The global transform is sent only when flagged dirty, and before the light's own
            // Update runs.
            if (_transformNeedUpdate)
            {
                _light.SetTransform(GetGlobalTransform());
                _transformNeedUpdate = false;
            }

            _light.Update(deltaTime);

            if (_handle != null && _scene != null)
            {
                _scene.VisibilitySystem.UpdateLight(_handle);
            }

            base.Update(deltaTime, viewState);
        }

        public override void OnSceneChange(Scene oldScene, Scene newScene)
        {
            // The handle is dropped before joining the new scene, so it never refers to a scene
            // the actor has left.
            if (oldScene != null && _handle != null)
            {
                oldScene.VisibilitySystem.RemoveLight(_handle);
                _handle = null;
            }

            if (newScene != null)
            {
                _handle = newScene.VisibilitySystem.AddLight(_light);
            }
        }

        public ILight GetLight()
        {
            return _light;
        }

        /// <summary>
        /// Without a handle the light counts as invisible; GetLitGroupFlags then returns 0 and
        /// IsExcludeGroups returns false.
        /// </summary>
        public override bool IsVisible()
        {
            return _handle != null && _handle.IsVisible(1);
        }

        public uint GetLitGroupFlags()
        {
            if (_handle != null)
            {
                return _handle.GetLitGroupFlags();
            }
            else
            {
                return 0;
            }
        }

        public bool IsExcludeGroups()
        {
            return _handle != null && _handle.IsExcludeGroups();
        }

        /// <summary>
        /// Calls made before the actor joins a scene are ignored; the flags are not stored for
        /// later.
        /// </summary>
        public void SetLitGroupFlags(uint flags, bool exclude)
        {
            if(_scene != null && _handle != null)
            {
                _scene.VisibilitySystem.SetLightLitGroups(_handle, flags, exclude);
            }
        }

        public ILight Light
        {
            get
            {
                return _light;
            }
        }
    }
}
