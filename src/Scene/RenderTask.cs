/*
 * Base class for pooled render tasks ordered by a packed sort key. Init derives the sort layer
 * from the material and packs layer, render type, material id, context id and pass into one ulong.
 * CompareTo orders by that key, except that two tasks both in layer 8 sort far-to-near by
 * distance.
 */
using System;
using System.Diagnostics;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
	public abstract class RenderTask : IComparable<RenderTask>
	{
        public class RenderKey : IComparable<RenderKey>
        {
            public Material2.ContextType contextType;
            public Material2.ContextBase context;
            /// <summary>
            /// 材质
            /// </summary>
            public Material2 mtl;
            /// <summary>
            /// 渲染类型（RenderType中的值）
            /// </summary>
            public RenderType type;
            /// <summary>
            /// 物体到摄像机的距离
            /// </summary>
            public float dist;
            /// <summary>
            /// 渲染序列
            /// </summary>
            public int renderPassType;
            /// <summary>
            /// 排序用key
            /// 高4位：排序层
            /// 52-59位：渲染类型
            /// 20-51位：材质索引
            /// 4-19位：上下文id
            /// 低4位：渲染序列
            /// </summary>
            public ulong longKey;

            /// <summary>
            /// 扩展排序用
            /// </summary>
            public ulong userLongKey;

            public void Clear()
            { 
                mtl = null;
            }

            /// <summary>
            /// Tasks batch together only when both keys are equal.
            /// </summary>
            public bool IsSameBatch(RenderKey other)
            {
				return longKey == other.longKey && userLongKey == other.userLongKey;
            }

            public int CompareTo(RenderKey other)
            {
                // Both in layer 8, the layer Init gives to translucent materials by default:
                // farther first, e.g. dist 10 sorts before dist 5.
                if ((longKey & 0xF000000000000000UL) == 0x8000000000000000UL && (other.longKey & 0xF000000000000000UL) == 0x8000000000000000UL && dist != other.dist)
                {
                    if (dist < other.dist)
                        return 1;
                    else
                        return -1;
                }
                if (longKey != other.longKey)
                    return longKey.CompareTo(other.longKey);
                else
                    return userLongKey.CompareTo(other.userLongKey);
            }
        }

        public enum RenderType
        { 
            StaticMesh = 0,
            SkinMesh = 1,
			LightShaft = 2,
			Billboard = 3,
			ParticlePool = 4,
        }

        private RenderKey _key = new RenderKey();
        public RenderKey Key
        {
            get { return _key; }
        }

		protected void Init(Material2 mtl, float dist, int sortLayer, int renderPassType, RenderType type,
            ulong userLongKey, Material2.ContextType contextType, Material2.ContextBase context)
        {
            // With no material the given layer stays; a translucent material moves layer 0 to 8,
            // and any other material forces layer 0.
            sortLayer = (mtl == null) ? sortLayer : (mtl.IsTranslucent ? ((sortLayer == 0) ?
                8 : sortLayer) : 0);
			Debug.Assert(((int)type < 16));
			int contextTempID = (context == null) ? 0 : context.tempID;
            Debug.Assert(contextTempID < 65535);
			_key.context = context;
            _key.contextType = contextType;
            _key.mtl = mtl;
            _key.dist = dist;
            _key.renderPassType = renderPassType;
            _key.type = type;
            // Layer in bits 60 to 63, type from bit 52, material id from bit 20, context from bit
            // 4, pass in the low four bits. For example, layer 8, type 2, id 3, context 0 and pass
            // 7 give 0x8020000000300007.
            _key.longKey = ((ulong)sortLayer * 0x1000000000000000UL + (ulong)type * 0x10000000000000UL
                + (ulong)((mtl == null) ? 0L : (mtl.GetUniqueID() * 0x100000L))
                + (ulong)contextTempID * 16UL + (ulong)renderPassType);
            _key.userLongKey = userLongKey;
        }


        public int CompareTo(RenderTask other)
        {
            int cmp = _key.CompareTo(other.Key);
			return cmp;
		}
	}
}
