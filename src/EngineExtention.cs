/*
 * Forwards calls made through the public SFX and light interfaces to their extended interfaces,
 * and defines a 16-byte buffer whose bytes can also be addressed as four ints or four floats.
 */
using System;
using System.Linq;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base; 
using Engine.Scene.Light;
using Engine.Scene.SpecialEffect;
using Engine.Scene;
using Engine.Device;


namespace Engine
{
	/// <summary>
	/// Each helper converts its argument with as and then asserts. Debug.Assert checks only in
	/// debug builds, so elsewhere an instance that lacks the extended interface fails with a
	/// NullReferenceException at the forwarding call.
	/// </summary>
	public static class EngineExtesion
	{  
        /// <summary>
        /// 设置节点绘制方式
        /// </summary>
        /// <param name="ext">特效实例</param>
        /// <param name="nodeIndex">获取节点接口定义的那个整数</param>
        /// <param name="rpc">节点绘制的RenderPass, 详细请参考 Engine.Scene.SFXNodeInstanceRPC 相关定义</param>
        public static void SetRPC(ISFXSystemInstance ext, int nodeIndex, SFXNodeInstanceRPC rpc)
        {
            ISFXSystemInstanceEx ex = ext as ISFXSystemInstanceEx;
            Debug.Assert(null != ex, "SFX should be derived from ISFXSystemInstanceEx"); 

            ex.SetRPC(nodeIndex, rpc);
        }

        /// <summary>
        /// 设置节点的变换更新方式
        /// </summary>
        public static void SetTransformRPC(ISFXSystemInstance ext, int nodeIndex, SFXNodeInstanceRPC rpc)
        {
            ISFXSystemInstanceEx ex = ext as ISFXSystemInstanceEx;
            Debug.Assert(null != ex, "SFX should be derived from ISFXSystemInstanceEx");

            ex.SetTransformRPC(nodeIndex, rpc);
        }
        /// <summary>
        /// Unlike the two helpers above, this is an extension method, so it can be written as
        /// light.UploadParameters(devMgr).
        /// </summary>
        public static void UploadParameters(this ILight light, DeviceManager devMgr)
        {
            ILightEx lightEx = light as ILightEx;
            Debug.Assert(null != lightEx, "Light should be derived from ILightEx");

            lightEx.UploadParameters(devMgr);
        }
	}

    /// <summary>
    /// All three array fields sit at offset 0, so they hold one shared reference. Init allocates 16
    /// bytes, and IntVals and FloatVals then refer to that same array. The marshalling sizes of 16
    /// bytes, 4 ints and 4 floats all span the same 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PackHelper
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        [FieldOffset(0)]
        public Byte[] buf;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        [FieldOffset(0)]
        public Int32[] IntVals;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        [FieldOffset(0)]
        public float[] FloatVals;

        public void Init()
        {
            buf = new Byte[16];
        }
    }

}
