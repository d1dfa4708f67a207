/*
 * Represents a light shaft as a perspective frustum placed by a world transform, and turns it into
 * light-shaft render tasks for the pipeline. SetTransform splits the matrix into a position and
 * unit axes, rescales the template's near, far, fov and aspect by the axis lengths, and marks the
 * projection, frustum and bounds dirty. UpdateProjection, UpdateFrustum and ComputeBound then
 * rebuild lazily, in that dependency order, when bounds are queried or Render runs. Render picks a
 * slice count from view distance, filters by material flags and hands matrices, a view-space box
 * and frustum planes to LightShaftRenderableCreator.Instance.NewTask. Most other IRenderable
 * members return fixed answers: translucent only, no shadow, no attach points, no additional
 * materials.
 */
using System;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
	/// <summary>
	/// 灯光环境光带渲染类
	/// </summary>
	public class LightShaftRenderable : IRenderable
	{
		/// <summary>
		/// 模板数据
		/// </summary>
		public class TemplateData
		{
			public Material2 material;		//属于哪个材质管理
			/// <summary>
			/// The creator clamps this into 4..LIGHTSHAFT_MAX_SLICE_LEVEL when it loads the
			/// template.
			/// </summary>
			public int sliceLevel;			//高度精度
			/// <summary>
			/// The creator stores z in radians, converted from degrees in the file.
			/// </summary>
			public Vector4 range;			//近平面（x）,远平面（y）,fov（z）,宽高比（w）
		}

		private int _sortLayer;			//排序层
		private TemplateData _data;		//模板数据
		private Matrix _globalTransform;	//全局transform矩阵
		/// <summary>
		/// Light view matrix rebuilt in UpdateFrustum from the unit axes and position; the light
		/// looks down its negative z.
		/// </summary>
		private Matrix _worldToLightSpace;
		private AABB _aabb;				//包围盒
		private Sphere _sphere;			//包围球
		private bool _boundDirty;
		/// <summary>
		/// Light view times projection; both the frustum planes and the world bounding box are
		/// derived from it.
		/// </summary>
		private Matrix _worldToLightProjectSpace;
		/// <summary>
		/// Planes extracted from _worldToLightProjectSpace; each task copies them into its own
		/// reordered array.
		/// </summary>
		private Plane[] _frustum = new Plane[6];
		private Vector3 _position;		//位置
		private Vector3 _direction;		//方向
		private Vector3 _left;			//left边
		private Vector3 _up;				//up边
		private bool _frustumDirty;
		private Matrix _projection;		// projection
		/// <summary>
		/// Template range after scaling by the transform's axis lengths; this is what the
		/// projection is built from.
		/// </summary>
		private Vector4 _range;			// 光锥范围, 宽高比
		/// <summary>
		/// Axis lengths seen by the last SetTransform, kept so the range is recomputed only when
		/// scale changes.
		/// </summary>
		private Vector3 _rangeScale;		// 光锥范围
		private bool _projectionDirty;	// 光锥先要更新
		/// <summary>
		/// The constructor resets this to zero, so a new instance passes zero until
		/// SetUserInstanceData is called.
		/// </summary>
		private Vector4 _userInstanceData = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);

		public int GetAttachPointID(int index)
		{
			return -1;
		}

		/// <summary>
		/// 默认构造函数
		/// </summary>
		/// <param name="data"></param>
		public LightShaftRenderable(TemplateData data)
		{
			// Every renderable created for the same type name gets the same cached TemplateData
			// object from the creator, so it must be treated as read-only here.
			_data = data;

			_globalTransform = Matrix.Identity;
			_worldToLightSpace = Matrix.Identity;
			_userInstanceData = Vector4.Zero;

			_projectionDirty = true;
			_boundDirty = true;
			_frustumDirty = true;
			_range = _data.range;
			// (1,1,1) equals the axis lengths of the identity, so the SetTransform call below sees
			// no scale change and _range keeps the template values; _projectionDirty is already
			// true from above.
			_rangeScale = new Vector3(1.0f, 1.0f, 1.0f);
			// Fills position and axes, which UpdateFrustum reads.
			this.SetTransform(Matrix.Identity);
			
		}

		/// <summary>
		/// 本类无附加材质
		/// </summary>
		/// <param name="index"></param>
		/// <param name="enable"></param>
		public void SetAdditionalMtl(int index, bool enable)
		{
		}

		public void AddAdditionalMtl(int index, Material2 addMtl)
		{
		}

		/// <summary>
		/// 本类无附加材质
		/// </summary>
		/// <param name="index"></param>
		public bool GetAdditionalMtlEnable(int index)
		{
			return false;
		}
		
		/// <summary>
		/// 本类无附加材质
		/// </summary>
		/// <param name="index"></param>
		/// <param name="enable"></param>
		public void SetAdditionalMtlEnable(int index, bool enable)
		{
		}

		/// <summary>
		/// 椎体参数
		/// </summary>
		public Vector4 Range
		{
			get { return _range; }
		}
		#region IRenderable 成员
		
		/// <summary>
		/// Starts frozen; the flag is only stored and reported.
		/// </summary>
		bool _freezed = true;	//是否冻结

		/// <summary>
		/// 是否启用
		/// </summary>
		bool _enabled = true;

		/// <summary>
		/// 设置是否启用
		/// </summary>
		/// <param name="enable">是否启用</param>
		public void SetEnable(bool enable)
		{
			_enabled = enable;
		}

		/// <summary>
		/// 判断是否启用
		/// </summary>
		/// <returns>是否启用</returns>
		public bool IsEnabled()
		{
			return _enabled;
		}

		/// <summary>
		/// 获得球
		/// </summary>
		/// <param name="sphere">球对象</param>
		public void GetSphere(out Sphere sphere)
		{
			// Rebuilds frustum and bounds first if the transform changed since the last query.
			ComputeBound();
			sphere = _sphere;
		}

		/// <summary>
		/// 获得aabb
		/// </summary>
		/// <param name="aabb">aabb对象</param>
		public void GetAABB(out AABB aabb)
		{
			ComputeBound();
			aabb = _aabb;
		}

		public int SortLayer
		{
			get { return _sortLayer; }
			set
			{
				// Checked against 0..15 because RenderTask packs the sort layer into the top four
				// bits of its long key.
				System.Diagnostics.Debug.Assert(value >= 0 && value < 16);
				_sortLayer = value; 
			}
		}

		/// <summary>
		/// 是否投射阴影
		/// </summary>
		public bool CastShadow
		{
			get { return false; }
			set { }
		}

		/// <summary>
		/// 包含有渲染渲染物理方式
		/// </summary>
		/// <returns></returns>
		public bool ContainsLitable()
		{
			return false;
		}

		public bool ContainsScreenRefraction()
		{
			return false;
		}

		/// <summary>
		/// 包含半透明渲染物理方式
		/// </summary>
		/// <returns></returns>
		public bool ContainsTranslucent()
		{
			// Only the translucent path reports true, so the shaft is drawn only in translucent
			// passes.
			return true;
		}

		/// <summary>
		/// 包含不透明渲染方式
		/// </summary>
		/// <returns></returns>
		public bool ContainsOpaque()
		{
			return false;
		}

		/// <summary>
		/// 包含alpha测试渲染方式
		/// </summary>
		/// <returns></returns>
		public bool ContainsAlphaTest()
		{
			return false;
		}

		/// <summary>
		/// 需要渲染深度
		/// </summary>
		/// <returns></returns>
		public bool NeedScreenDepth()
		{
			return false;
		}

		/// <summary>
		/// 此环境光带不需要avatar
		/// </summary>
		public IAvatar Avatar
		{
			get
			{
				return null;
			}
			set
			{
			}
		}

		/// <summary>
		/// 渲染接口，由渲染任务的执行线程发起
		/// </summary>
		public bool Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState, ulong renderFlags,
            int renderPassType, Material2.ContextType contextType, Material2.ContextBase context, LODAdjustment lodAdjust)
		{
			// Brings the matrices and _frustum up to date before they are copied into the task.
			UpdateFrustum();
			AABB viewAABB = new AABB();
			// View space to light clip space; viewWorldLight below is view space to light view
			// space.
			Matrix viewWorldProj = viewState.invView * _worldToLightProjectSpace;
			Matrix viewWorldLight = viewState.invView * _worldToLightSpace;
			Math3D.AABBFromFrustumMatrix(ref viewAABB, ref viewWorldProj);
			// Absolute mid-depth of the view-space box, e.g. min.Z -30 and max.Z -10 give 20; this
			// is also the task's sort distance.
			float dist = (float)Math.Abs((viewAABB.max.Z + viewAABB.min.Z) * 0.5f);
			// compute dist regard to set lod
			float objectDist=dist;
			// The LOD remap only affects slice selection, not the distance stored in the task.
			if (lodAdjust != null)
				objectDist = lodAdjust.distOffset + objectDist * lodAdjust.distScale;

			// The cap is 128 minus objectDist/5 (integer), limited so it never drops below 4. For
			// example, objectDist 100 gives 128-20 = 108, and the template's level is used if
			// smaller; from 620 onward the cap is 4. Since templates are at least 4, the result is
			// at least 4.
			int sliceLevel = Math.Min(_data.sliceLevel, (LightShaftRenderableCreator.LIGHTSHAFT_MAX_SLICE_LEVEL - Math.Min(LightShaftRenderableCreator.LIGHTSHAFT_MAX_SLICE_LEVEL - 4, (int)objectDist / 5)));
			// flags holds the low four bits that renderFlags leaves clear. For example,
			// renderFlags 0b0101 gives 0b1010, so a material with bit 1 or bit 3 set is skipped.
			ulong flags = 15UL - (15UL & renderFlags);
			if (_data.material == null || (flags & _data.material.Flags) != 0)
				return false;

			// add task
			pipeline.Add(LightShaftRenderableCreator.Instance.NewTask(_data.material, dist, _sortLayer, renderPassType,
				sliceLevel, ref _userInstanceData, ref viewWorldProj, ref viewWorldLight, ref viewAABB, _frustum,
                ref viewState.viewProj, contextType, context));
			return true;
		}

		public void SetUserInstanceData(ref Vector4 userInstanceData)
		{
			_userInstanceData = userInstanceData;
		}

		// 更新与视口矩阵有关的渲染数据,此处不需要
		public void UpdateRenderData(ref ViewState viewState)
		{

		}

		/// <summary>
		/// 每帧更新
		/// </summary>
		public void Update(float deltaTime)
		{

		}

		/// <summary>
		/// 设置全局矩阵
		/// </summary>
		public void SetTransform(Matrix transform)
		{
			// update range
			// 不用支持非等比缩放
			_position = new Vector3(transform.M41, transform.M42, transform.M43);
			// Rows 1 to 3 are taken as the left, up and forward axes; each must have non-zero
			// length for the division below.
			_left = new Vector3(transform.M11, transform.M12, transform.M13);
			_up = new Vector3(transform.M21, transform.M22, transform.M23);
			_direction = new Vector3(transform.M31, transform.M32, transform.M33);
			float left_length = _left.Length();
			float up_length = _up.Length();
			float forward_length = _direction.Length();
			_left /= left_length;
			_up /= up_length;
			_direction /= forward_length;
			// Exact float comparison, so any change of length triggers the recompute and a new
			// projection.
			if (left_length != _rangeScale.X || up_length != _rangeScale.Y || forward_length != _rangeScale.Z)
			{
				_rangeScale = new Vector3(left_length, up_length, forward_length);
				// Near and far scale with the forward length. fov scales by up/forward, and aspect
				// by (left/forward)/(up/forward). For example, lengths (2,4,2) keep near and far
				// doubled, double the fov and halve the aspect.
				_range.X = _data.range.X * forward_length;
				_range.Y = _data.range.Y * forward_length;
				left_length /= forward_length;
				up_length /= forward_length;
				_range.Z = _data.range.Z * up_length;
				left_length /= up_length;
				_range.W = _data.range.W * left_length;
				_projectionDirty = true;
			}

			_globalTransform = transform;
			// Position or axes may have moved even without a scale change, so frustum and bounds
			// are always marked stale.
			_frustumDirty = true;
			_boundDirty = true;
		}

		/// <summary>
		/// 获得全局矩阵
		/// </summary>
		/// <returns></returns>
		public Matrix GetTransform()
		{
			return _globalTransform;
		}

		/// <summary>
		/// 计算矩阵
		/// </summary>
		public void Evaluate()
		{

		}

		/// <summary>
		/// 获得挂接点数目
		/// </summary>
		/// <returns></returns>
		public int GetAttachPointNum()
		{
			return 0;
		}

		/// <summary>
		/// 获得挂接点名字
		/// </summary>
		/// <param name="index">挂接点索引</param>
		/// <returns></returns>
		public string GetAttachPointName(int index)
		{
			return "";
		}

		/// <summary>
		/// 获得挂接点全局矩阵
		/// </summary>
		/// <param name="index">挂接点索引</param>
		/// <returns></returns>
		public Matrix GetAttachPointGlobalTransform(int index)
		{
			// Same transform for any index, since there are no attach points.
			return this.GetTransform();
		}

		/// <summary>
		/// 设置是否冻结
		/// </summary>
		/// <param name="freeze">是否冻结</param>
		public void Freeze(bool freeze)
		{
			_freezed = freeze;
		}
		/// <summary>
		/// 判断是否冻结
		/// </summary>
		/// <returns></returns>
		public bool IsFreezed()
		{
			return _freezed;
		}
		#endregion

		/// <summary>
		/// 计算包围盒与包围球
		/// </summary>
		private void ComputeBound()
		{
			if (!_boundDirty)
				return;
			// Bounds come from _worldToLightProjectSpace, so the frustum must be current first.
			UpdateFrustum();
			// World-space box of the light frustum, then a sphere that encloses the box.
			Math3D.AABBFromFrustumMatrix(ref _aabb, ref _worldToLightProjectSpace);
			Math3D.SphereFromAABB(ref _sphere, ref _aabb.max, ref _aabb.min);
			_boundDirty = false;
		}

		private void UpdateFrustum()
		{
			if (!_frustumDirty)
				return;
			// _projection is multiplied in below, so it has to be rebuilt first.
			UpdateProjection();
			// The rotation part is the transpose of the axis basis (its inverse, since the axes
			// are unit), with the third column negated so forward maps to -z.
			_worldToLightSpace.M11 = _left.X;
			_worldToLightSpace.M12 = _up.X;
			_worldToLightSpace.M13 = -_direction.X;
			_worldToLightSpace.M21 = _left.Y;
			_worldToLightSpace.M22 = _up.Y;
			_worldToLightSpace.M23 = -_direction.Y;
			_worldToLightSpace.M31 = _left.Z;
			_worldToLightSpace.M32 = _up.Z;
			_worldToLightSpace.M33 = -_direction.Z;
			// The translation is the negated projection of the position on each axis; the z term
			// keeps a plus sign because that axis is negated.
			_worldToLightSpace.M41 = -Vector3.Dot(_left, _position);
			_worldToLightSpace.M42 = -Vector3.Dot(_up, _position);
			_worldToLightSpace.M43 = Vector3.Dot(_direction, _position);
			_worldToLightProjectSpace = _worldToLightSpace * _projection;
			// Planes are extracted from the combined matrix, so they lie in world space.
			Math3D.FrustumFromViewProjMatrix(_frustum, _worldToLightProjectSpace);
			_frustumDirty = false;
		}

		private void UpdateProjection()
		{
			if (!_projectionDirty)
				return;
			// Arguments are fov in radians, aspect, near and far, from the scaled _range.
			_projection = Math3D.MatrixPerspectiveFovRH(_range.Z, _range.W, _range.X, _range.Y);
			_projectionDirty = false;
		}
	}
}
