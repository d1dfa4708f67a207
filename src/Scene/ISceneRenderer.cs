/*
 * The top-level scene renderer: Render draws a visible set for a view state using a lightmap
 * repository. It holds a main post-process pipeline and further post processes that are added and
 * removed one at a time. It also keeps a separate group of extra post processes and a dedicated
 * SSAO pipeline. Post-process parameters are set as strings by process and parameter name.
 * Background color, lightmap scale and bloom strength are get and set in pairs, and SetTarget
 * picks an optional render target.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Base;
using Engine.Device;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public interface ISceneRenderer
    {
        void SetBackgroundColor(Vector4 color);
        void GetBackgroundColor(out Vector4 color);
        void Render(VisibleSet2 vs, ViewState viewState, ILightmapRepository lightmapRepository);
        void SetPostProcessPipeline(PostProcessPipeline postprocess);
        PostProcessPipeline GetPostProcessPipeline();
        void AddPostProcess(PostProcessPipeline postprocess);
        void RemovePostProcess(PostProcessPipeline postprocess);

        void SetPostProcessParam(string postProcessName /* HDR,Shadow,etc*/, 
            string paramName /* scale,....,*/, string value);

        void SetPostProcessSSAO(PostProcessPipeline postprocess);
        void SetLightmapScale(Vector3 scale);
        void GetLightmapScale(out Vector3 scale);

        /// <summary>
        /// 移除额外的PostEffect.
        /// </summary>
        void RemoveExtraPostProcess(PostProcessPipeline postprocess);

        /// <summary>
        /// 去除增加的PostEffect.
        /// </summary>
        void ClearExtraPostporcess();

        /// <summary>
        /// 增加额外的PostEffect.
        /// </summary>
        void AddExtraPostProcess(PostProcessPipeline postprocess);

        /// <summary>
        /// Bloom的调节参数.
        /// </summary>
        void SetBloomStrength(Vector4 bloomStrength);
        Vector4 GetBloomStrength();

        /// <summary>
        /// 额外的RenderTarget. 
        /// 如果没有SetTarget,就渲染到屏幕上.
        /// </summary>
        /// <param name="target"></param>
        void SetTarget(RenderTargetManager.IRenderTargetWrapper target);

        void InitRes();
    }
}
