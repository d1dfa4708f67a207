/*
 * Anything the scene can cull, sort and draw. It exposes a bounding sphere and box, a sort layer
 * and shadow flag, and queries on which material kinds it contains. It also carries a world
 * transform and per-instance user data. Per-frame work is split into Update by elapsed time and
 * UpdateRenderData against a view state. Attach-point queries give the name, ID and global
 * transform of each point by index.
 */
using System;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    public interface IRenderable
    {
        void GetSphere(out Sphere sphere);
        void GetAABB(out AABB aabb);
        int SortLayer { get; set; }
        bool CastShadow { get; set; }
        bool IsEnabled();
        void SetEnable(bool enable);
        bool ContainsLitable();
        bool ContainsScreenRefraction();
        bool ContainsOpaque();
        bool ContainsTranslucent();//包含半透明
        bool ContainsAlphaTest();
        bool NeedScreenDepth();
        void SetUserInstanceData(ref Vector4 userInstanceData);
        void SetTransform(Matrix transform);
        Matrix GetTransform();
        /// <summary>
        /// Additional materials are addressed by index; SetAdditionalMtl and SetAdditionalMtlEnable
        /// both take an index and an enable flag.
        /// </summary>
        void SetAdditionalMtl(int index, bool enable);
        void AddAdditionalMtl(int index, Material2 mtl);
        bool GetAdditionalMtlEnable(int index);
        void SetAdditionalMtlEnable(int index, bool enable);
        
        /// <summary>
        /// 到pipeline.submit中去绘制
        /// </summary>
        bool Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState, UInt64 renderFlags,
            int renderPassType, Material2.ContextType contextType, Material2.ContextBase context, LODAdjustment lodAdjust);
        void Update(float deltaTime);
        void UpdateRenderData(ref ViewState viewState);
        
        //与链接点相关的方法
        int GetAttachPointNum();
        string GetAttachPointName(int index);
        int GetAttachPointID(int index);
        Matrix GetAttachPointGlobalTransform(int index);

        void Evaluate();
        void Freeze(bool freeze);
        bool IsFreezed();

        IAvatar Avatar { get; set; }
    }
}
