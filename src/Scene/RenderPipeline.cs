/*
 * Clips a light sphere's screen footprint to a scissor rectangle, maps object distance and sort
 * layer to a stencil value, and collects render tasks for batched drawing. An instance gathers
 * RenderTask objects through Add. Flush sorts them and groups neighbours whose keys report the
 * same batch. Each group goes to the IBatchRenderer registered for its type, so
 * RegisterBatchRenderer must run for every type used before Flush. The static arrays are shared
 * scratch buffers for light, instance and bone shader data.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Profile;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Device;

namespace Engine.Scene
{
	public class RenderPipeline
	{
		/// <summary>
		/// Static scratch rectangle as left, top, right, bottom in viewport pixels; every
		/// ComputeScissorRect call overwrites it first.
		/// </summary>
		private static int[] rect = new int[4];
		/// <param name="srect">返回裁切的屏幕Rect，在相机范围之外的部分裁去，如果该光源对viewState对应的相机来说看不到，则返回false；否则返回true。
		/// 由于.NET FrameWork中没有浮点的Rect，所以裁切的精度到整数的像素值，这是会略损失一点裁切效果的。</param>
		public static bool ComputeScissorRect(Sphere lightSphere, ViewState viewState, Viewport viewport, out Rectangle srect)
		{
			// Start from the full viewport; each tangent found below can only narrow one edge.
			rect[0] = 0;
			rect[1] = 0;
			rect[2] = viewport.Width;
			rect[3] = viewport.Height;

			float d;//距离
			float r = lightSphere.radius;
			float rr = r * r;
			Vector3 vCenter = Math3D.Vector3TransformCoord(lightSphere.center, viewState.view); //光源中心点在摄像机坐标系中的位置
			Vector3 vCenter2 = new Vector3(vCenter.X * vCenter.X, vCenter.Y * vCenter.Y, vCenter.Z * vCenter.Z);

            float aspect = (float)viewport.Width / (float)viewport.Height;
            float nearClip = -Math3D.PlaneSignedDistance(ref viewState.frustum[(int)FRUSTUM_PLANE.FRUSTUM_PLANE_NEAR], ref viewState.eye);//注意这个nearepplane不能简单的除以nearClip，取反，因为点乘的加法公式与当时推导出的公式里缺一正负号
			float nearClipX = nearClip * aspect;//左右的

			float npd;//nearplane distance
			float leftQX;//线段和nearplane的交点的X坐标
			float rightQX;
			float tx, bx;//tangent
			float zx;//同时在nearplane和线段上的点的Z坐标
            int sx;//裁剪面的屏幕的坐标

			// Expanding gives d = z²(x²+z²−r²). It goes negative only when the centre lies closer
			// than r to the eye in the XZ projection, and then the horizontal range stays full
			// width.
			d = rr * vCenter2.X - (vCenter2.X + vCenter2.Z) * (rr - vCenter2.Z);
			if (d >= 0)
			{
				d = (float)Math.Sqrt(d);
				// The two roots of the quadratic: tx takes +d and bx takes −d, both over the same
				// x²+z² denominator.
				tx = (r * vCenter.X + d) / (vCenter2.X + vCenter2.Z);//ax/az的切线的精确值
				bx = (r * vCenter.X - d) / (vCenter2.X + vCenter2.Z);//bx/bz的截面的精确值
				rightQX = (r - tx * vCenter.X) / vCenter.Z;//求出球与xz面在平面上的横坐标交点，和切线的串连第二个坐标
				leftQX = (r - bx * vCenter.X) / vCenter.Z;//求出球与xz面在平面上的横坐标交点，和切线的串连第二个坐标
				zx = (vCenter2.X + vCenter2.Z - rr) / (vCenter.Z - rightQX / tx * vCenter.X);//使用3个点求出球与xz面的交点的方程
				if (zx < 0)//左面的球和视野线交点在近剪切面(nearClip)之前
				{
					npd = rightQX * nearClipX / tx;//求出的left和right所在线与nearclip的交点的x值
					// Maps the normalised x from [-1,1] to pixels: with Width 1280, npd -1 gives
					// 0, 0 gives 640 and 1 gives 1280.
					sx = (int)((npd + 1.0f) * viewport.Width * 0.5f);//变为屏幕的像素坐标
					npd = -zx * rightQX / tx;//求出球与视线的串连交点，因求得的z是负值，因此取反测试与视角方向是否相同
					if (npd < vCenter.X)//相同，球的视线的交点位于摄像机左侧，屏幕细缝的区域
					{
						// The left edge only moves right, so the tighter of the two tangents wins.
						rect[0] = Math.Max(rect[0], sx);//图像左面的死角
					}
					else//相反，代表球的交点位于摄像机右侧，屏幕坏缝的区域
					{
						rect[2] = Math.Min(rect[2], sx);//图像右面的死角
					}
				}
				if (zx < 0)
				{
					npd = leftQX * nearClipX / bx;
					sx = (int)((npd + 1.0f) * viewport.Width * 0.5f);//变为屏幕的像素坐标
					npd = -zx * leftQX/ bx;
					if (npd < vCenter.X)
					{
						rect[0] = Math.Max(rect[0], sx);
					}
					else
					{
						rect[2] = Math.Min(rect[2], sx);
					}
				}
			}

			// By the same expansion as for X, d = z²(y²+z²−r²).
			d = rr * vCenter2.Y - (vCenter2.Y + vCenter2.Z) * (rr - vCenter2.Z);//横向切线的算法，类似上面算法
			float ty, by;//tangent
			float zy;//z
			float topQY;
			float bottomQY;
			int sy;
			if (d >= 0)
			{
				d = (float)Math.Sqrt(d);
				ty = (r * vCenter.Y + d) / (vCenter2.Y + vCenter2.Z);
				by = (r * vCenter.Y - d) / (vCenter2.Y + vCenter2.Z);
				topQY = (r - ty * vCenter.Y) / vCenter.Z;
				bottomQY = (r - by * vCenter.Y) / vCenter.Z;
                zy = (vCenter2.Y + vCenter2.Z - rr) / (vCenter.Z - topQY / ty * vCenter.Y);
				if (zy < 0)
				{
					npd = topQY * nearClip / ty;
					// Y is flipped against X because screen rows grow downward: npd 1 gives row 0
					// and npd -1 gives Height.
					sy = (int)((1.0f - npd) * viewport.Height * 0.5f);//变为屏幕的像素坐标
					npd = -zy * topQY / ty;
					if (npd < vCenter.Y)
					{
						rect[3] = Math.Max(rect[3], sy);
					}
					else
					{
						rect[1] = Math.Min(rect[1], sy);
					}
				}
				if (zy < 0)
				{
					npd = bottomQY * nearClip / by;
					sy = (int)((1.0f - npd) * viewport.Height * 0.5f);//变为屏幕的像素坐标
					npd = -zy * bottomQY / by;
					if (npd < vCenter.Y)
					{
						rect[3] = Math.Max(rect[3], sy);
					}
					else
					{
						rect[1] = Math.Min(rect[1], sy);
					}
				}
			}

			int clipArea = (rect[2] - rect[0]) * (rect[3] - rect[1]);//裁切出来的区域像素
			// Returns false when the rectangle is empty or inverted, and also when it still covers
			// the whole viewport, e.g. 1280×720 with no edge moved, since then a scissor would cut
			// nothing.
			if (clipArea <= 0 || clipArea == viewport.Width * viewport.Height)//相机不能看到，或者看到但是裁切没有意义
			{
				srect = new Rectangle();
				return false;
			}
			// The rectangle so far is relative to the viewport, so the viewport origin is added to
			// give render-target coordinates.
			srect = new Rectangle(viewport.X + rect[0], viewport.Y + rect[1], rect[2] - rect[0], rect[3] - rect[1]);
			return true;
		}

		/// <summary>
		/// 根据物理的距离远近和当前物件的sortLayer参数，计算其stencil buffer要绘制的值。
		/// farthest为true时返回0。
		/// sortLayer为0时作为常规层8处理；1..7直接作为stencil值返回；大于8时返回sortLayer+239，排在所有距离值之上。
		/// 常规层按距离分段映射到1~247，离镜头近的是大值，离镜头远的是小值。
		/// </summary>
		public static int GetStencilMaskByDistance(float distance, bool farthest, int sortLayer)
		{
			if (farthest)
			{
				return 0;
			}

			// Layer 0 is the regular distance-sorted layer. A layer of 9 returns 248 and 16
			// returns 255, above every distance value, which tops out at 247.
			int layer = (0 == sortLayer) ? 8 : sortLayer;
			if (layer < 8)
			{
				return layer;
			}
			if (layer > 8)
			{
				return layer + 0xef;
			}

			int n;
			// Worked values: distance 5 gives n 15 and returns 232. Distance 20 gives 50 and
			// returns 197. Distance 100 gives 160 and returns 87. Distance 200 gives 235 and
			// returns 12. A negative distance returns 247.
			if (distance < 0)
			{
				n = 0;
			}
			else if (distance < 10)//0~10米，每1/3米一个单位
			{
				n = (int)(distance + distance + distance);
			}
			else if (distance <50)//10~50米，每半米一个单位
			{
				n = 30 + (int)(distance - 10 + (distance - 10));
			}
			else if (distance < 150)//50~150米，每1米一个单位
			{
				n = 110 + (int)(distance) - 50;
			}
			else//其它每2米一个单位，最大到246
			{
				// The cap of 246 keeps the result at 1 or more, leaving 0 for the farthest case.
				n = Math.Min(210 + (int)( (distance - 150) * 0.5f), 246);
			}
			return 247 - n;//颠倒过来，离镜头近的是大值，离镜头远的是小值

		}


		/// <summary>
		/// Indexed by the integer value of RenderType, so that value must be below 32.
		/// </summary>
		private static IBatchRenderer[] _batchRenderers = new IBatchRenderer[32];
		public static void RegisterBatchRenderer(RenderTask.RenderType renderType, IBatchRenderer renderer)
		{
			_batchRenderers[(int)renderType] = renderer;
		}

		public static void ClearTaskCache()
		{
			for (int i = 0; i < _batchRenderers.Length; i++)
			{
				IBatchRenderer renderer = _batchRenderers[i];
				if (renderer != null)
				{
					renderer.ClearTaskCache();
				}
			}
		}

		/// <summary>
		/// Holds the current run of same-batch tasks. It is passed whole to IBatchRenderer.Render
		/// with the count; its capacity doubles when full.
		/// </summary>
		private RenderTask[] _taskBatchCache = new RenderTask[64];//把算出的batch中的一些global state写入这个数组里，通过IBatchRenderer使用
		private int _batchCount = 0;

		/// <summary>
		/// Pending tasks for the next Flush; it grows by 10 slots each time it is full.
		/// </summary>
		private RenderTask[] _renderList = new RenderTask[20];//用于存放各种ctxObject发出的renderTask，会将其中相同边界的批处理到一起
		private int _renderTaskCount = 0;

        public static Vector4[] acs = new Vector4[6]; //main character light array default

        /// <summary>
        /// Jagged arrays of lengths 1 to 4, so a caller can hand the shader an array sized exactly
        /// to the light count.
        /// </summary>
        public static Vector4[][] lightVectors = new Vector4[][]{
            new Vector4[1], 
            new Vector4[2],
            new Vector4[3],
            new Vector4[4]};
                                                                 
        public static Vector4[][] lightColors = new Vector4[][]{
            new Vector4[1],    
            new Vector4[2],
            new Vector4[3],
            new Vector4[4]};

        public static Vector2[] lightRanges = new Vector2[4];

        public static readonly int INSTANCE_SLOT_LIMIT = 32;
        public static Vector4[] instanceArray0 = new Vector4[INSTANCE_SLOT_LIMIT], 
                                    instanceArray1 = new Vector4[INSTANCE_SLOT_LIMIT],
                                    instanceArray2 = new Vector4[INSTANCE_SLOT_LIMIT],
                                    instanceArray3 = new Vector4[INSTANCE_SLOT_LIMIT];//用于数组形式的instance数据
        public static Vector4[] instanceData1 = new Vector4[1];//用于vectorType形式的instance数据

        public class SkinInstanceElement//骨骼动画的，为了重用方便封装成一个类
        {
            public Vector4[] boneArray0,
                            boneArray1,
                            boneArray2;
            public SkinInstanceElement(int count)
            {
                boneArray0 = new Vector4[count];
                boneArray1 = new Vector4[count];
                boneArray2 = new Vector4[count];
            }
        }
        /// <summary>
        /// Nine bone buffer sets with capacities from 8 to 72 in steps of 8.
        /// </summary>
        public static SkinInstanceElement[] skinInstances = new SkinInstanceElement[]{
							new SkinInstanceElement(8),
							new SkinInstanceElement(16),
							new SkinInstanceElement(24),
							new SkinInstanceElement(32),
							new SkinInstanceElement(40),
							new SkinInstanceElement(48),
							new SkinInstanceElement(56),
							new SkinInstanceElement(64),
							new SkinInstanceElement(72)
						  };

		public static int DebugValue = 0;//用于全局调试的值

		public void Flush(DeviceManager devMgr)
		{

			// The early return comes before BeginProfileElement, so Begin and End stay paired.
			if (_renderTaskCount == 0)
			{
				return;
			}

			PerformanceProfiler.DefaultInstance.BeginProfileElement(PerformanceProfiler.PROFILER_RENDER_TYPE.TYPE_INFO, 2, "Flush");

			//先排序
			Array.Sort<RenderTask>(_renderList, 0, _renderTaskCount);

			//再把可以合批的放在一起
			for (int i = 0; i != _renderTaskCount; i++)
			{
				RenderTask task = _renderList[i];
				// A task is compared only with the last accumulated one, so batching relies on the
				// sort having placed compatible tasks next to each other.
				if (_batchCount == 0 || _taskBatchCache[_batchCount- 1].Key.IsSameBatch(task.Key))
				{
					//首个task或者和上一个task具有相同渲染边界
					AccumulateBatch(task);
				}
				else
				{
					//和上一个具有不同的渲染边界，就执行之前的batch渲染进行
					_batchRenderers[(int)_taskBatchCache[_batchCount - 1].Key.type].Render(devMgr, _taskBatchCache, _batchCount);
					// The count is reset but the slots keep their old references until they are
					// overwritten.
					_batchCount = 0;

					AccumulateBatch(task);//再把新的pending
				}
			}


			if (_batchCount > 0)//剩下的最后一个batch
			{
				//当前batch渲染
				_batchRenderers[(int)_taskBatchCache[_batchCount - 1].Key.type].Render(devMgr, _taskBatchCache, _batchCount);
				_batchCount = 0;
			}

			// Resets the pending list for the next frame; the stale references in _renderList are
			// not cleared.
			_renderTaskCount = 0;

			PerformanceProfiler.DefaultInstance.EndProfileElement(PerformanceProfiler.PROFILER_RENDER_TYPE.TYPE_INFO, 2);
		}

		private void AccumulateBatch(RenderTask task)
		{
			if (_batchCount >= _taskBatchCache.Length)
			{
				//迁移到扩增后的缓冲数组里
				RenderTask[] largerRenderBatch = new RenderTask[_taskBatchCache.Length * 2];
				_taskBatchCache.CopyTo(largerRenderBatch, 0);
				_taskBatchCache = largerRenderBatch;
			}

			_taskBatchCache[_batchCount] = task;
			_batchCount++;
		}

		public void Add(RenderTask task)
		{
			if (_renderTaskCount == _renderList.Length)
			{
				RenderTask[] largerRenderTasks = new RenderTask[_renderList.Length + 10];
				_renderList.CopyTo(largerRenderTasks, 0);
				_renderList = largerRenderTasks;
			}

			_renderList[_renderTaskCount++] = task;
		}

	}
}
