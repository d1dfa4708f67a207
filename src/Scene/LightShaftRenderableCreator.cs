/*
 * Singleton factory and batch renderer for light shafts. Create looks up a template by type name
 * or parses one from an XML .rdb document, caching it in _map so all renderables of a type share
 * it. OnInitialize builds one shared mesh of LIGHTSHAFT_MAX_SLICE_LEVEL stacked unit quads, which
 * Render needs. Renderables ask NewTask for pooled Task objects; the pipeline, with which the
 * constructor registers this instance for RenderType.LightShaft, hands batches back to Render.
 * Render draws the first sliceLevel quads per task with the light matrices and clip planes.
 * ClearTaskCache recycles the pool.
 */
using System;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Engine.Scene
{
	/// <summary>
	/// 灯光环境光带渲染对象创建器
	/// </summary>
	public class LightShaftRenderableCreator : IRenderableCreator, IBatchRenderer
	{
        /// <summary>
        /// Pooled task carrying one shaft's per-draw data for Render.
        /// </summary>
        public class Task : RenderTask
        {
            public Matrix viewWorldProjLight;
            public Matrix viewWorldLight;
            public AABB viewAABB;
            public Vector4 userInstanceData;
            public int sliceLevel;
			/// <summary>
			/// Owned by the task and filled by value in Init, so it never aliases the renderable's
			/// plane array.
			/// </summary>
			public Plane[] frustum = new Plane[6]; 
            public void Init(Material2 mtl, int sliceLevel_, float dist, int sortLayer, int renderPassType, ref Matrix viewWorldProjLight_, ref Matrix viewWorldLight_, ref AABB viewAABB_, Plane[] frustum, ref Matrix viewProj, ref Vector4 instanceData, Material2.ContextType contextType, Material2.ContextBase context)
            {
				userInstanceData = instanceData;
                sliceLevel = sliceLevel_;
				viewWorldProjLight = viewWorldProjLight_;
				viewWorldLight = viewWorldLight_;
				viewAABB = viewAABB_;
				// Each plane goes through Math3D.PlaneTransform2 with the transposed inverse of
				// viewProj, so it follows the space that viewProj maps points into.
				Matrix projInvMatrix = Matrix.Transpose(Matrix.Invert(viewProj));
				this.frustum[0] = Math3D.PlaneTransform2(ref frustum[0], ref projInvMatrix);
				// Source planes 2 to 5 fill slots 1 to 4 and plane 1 goes last. Render fills only
				// the clip slots left free, starting from slot 0 of this array, so source plane 1
				// is the first to be dropped.
				this.frustum[1] = Math3D.PlaneTransform2(ref frustum[2], ref projInvMatrix);
				this.frustum[2] = Math3D.PlaneTransform2(ref frustum[3], ref projInvMatrix);
				this.frustum[3] = Math3D.PlaneTransform2(ref frustum[4], ref projInvMatrix);
				this.frustum[4] = Math3D.PlaneTransform2(ref frustum[5], ref projInvMatrix);
				this.frustum[5] = Math3D.PlaneTransform2(ref frustum[1], ref projInvMatrix);
				// userLongKey is 0, so tasks differ in key only by layer, material, context and
				// pass, and those that match batch together.
				Init(mtl, dist, sortLayer, renderPassType, RenderTask.RenderType.LightShaft, 0, contextType, context);
            }

			public void Clear()
			{
				// Drops the material reference so a pooled task does not hold it.
				Key.Clear();
			}
        }

        /// <summary>
        /// 切片最大层次
        /// </summary>
        public static readonly int LIGHTSHAFT_MAX_SLICE_LEVEL = 128;
		/// <summary>
		/// Created with the type, so the constructor's registration runs before any use of
		/// Instance.
		/// </summary>
		private static LightShaftRenderableCreator _instance = new LightShaftRenderableCreator();

		/// <summary>
		/// Prefix for file names in the old format; it is concatenated with no separator added.
		/// </summary>
		private string _root;	//渲染数据文件根目录
		/// <summary>
		/// Templates stay cached until OnUninitialize; renderables already made keep their
		/// references.
		/// </summary>
		private Dictionary<string, LightShaftRenderable.TemplateData> _map = new Dictionary<string, LightShaftRenderable.TemplateData>(); //方式模板库
		/// <summary>
		/// Position-only slice mesh and its binding; Render changes primitiveNum per task.
		/// </summary>
		private SimpleMesh _slices;
        private DeviceManager.MeshBindingData _mbdSlices;
		/// <summary>
		/// Starts with 16 slots and doubles when full; Task objects are reused across rounds.
		/// </summary>
		private Task[] _taskCache = new Task[16];
		/// <summary>
		/// Number of pool entries handed out since the last ClearTaskCache.
		/// </summary>
		private int _taskOffset = 0;

		/// <summary>
		/// 私有构造函数
		/// </summary>
		private LightShaftRenderableCreator()
		{
			RenderPipeline.RegisterBatchRenderer(RenderTask.RenderType.LightShaft, this);
			_root = "";
		}

		#region IRenderableCreator 成员

		/// <summary>
		/// 初始化
		/// </summary>
		/// <param name="devMgr"></param>
		/// <param name="root">渲染数据文件根目录</param>
		public void OnInitialize(DeviceManager devMgr, string root)
		{
			_root = root;
			InitRenderData(devMgr);
		}

		/// <summary>
		/// 释放
		/// </summary>
		public void OnUninitialize()
		{
			_map.Clear();
			_root = "";
		}

		/// <summary>
		/// 取得创建器的名字
		/// </summary>
		/// <returns>创建器名字</returns>
		public string GetCreatorName()
		{
			return "LightShaft";
		}

		/// <summary>
		/// 创建接口，此接口解析渲染对象的配置文件
		/// </summary>
		/// <param name="doc">渲染对象配置文件</param>
		/// <param name="renderableType">渲染对象类型名，根据此名字去寻找已缓存的渲染模板，若无此模板则创建之并加入渲染模板库</param>
		/// <param name="resMgr">资源管理器</param>
		/// <param name="newformat">是否使用新格式</param>
		/// <returns></returns>
		public IRenderable Create(System.Xml.XmlDocument doc, string renderableType, ResourceManager resMgr, bool newformat)
		{
			// On a cache hit the document is not read at all.
			if (_map.ContainsKey(renderableType))
			{
				LightShaftRenderable.TemplateData data = _map[renderableType];

				return new LightShaftRenderable(data);
			}
			else
			{
				// Parses and caches; null when parsing fails, so the method returns null.
				LightShaftRenderable.TemplateData data = CreateImpl(doc, renderableType, resMgr);
				if (data != null)
				{
					return new LightShaftRenderable(data);
				}
			}

			return null;
		}

		/// <summary>
		/// 创建接口，由渲染类型名找到渲染配置文件
		/// </summary>
		/// <param name="renderableType">渲染类型名</param>
		/// <param name="resMgr">资源管理器</param>
		/// <param name="newformat">是否使用新格式</param>
		/// <returns></returns>
		public IRenderable Create(string renderableType, ResourceManager resMgr, bool newformat)
		{
			LightShaftRenderable.TemplateData data = null;
			if (_map.ContainsKey(renderableType))
			{
				data = _map[renderableType];
			}
			else
			{
				// Loads the .rdb file for this type and parses it; null on any failure.
				data = CreateImpl(renderableType, resMgr, newformat);
				if (data == null)
					return null;
			}

			return new LightShaftRenderable(data);
		}
		#endregion

		/// <summary>
		/// 创建渲染对象
		/// </summary>
		/// <param name="doc">渲染对象的配置文件</param>
		/// <param name="renderableType">渲染对象类型名，根据此名字去寻找已缓存的渲染模板，若无此模板则创建之并加入渲染模板库</param>
		/// <returns></returns>
		private LightShaftRenderable.TemplateData CreateImpl(System.Xml.XmlDocument doc, string renderableType, ResourceManager resMgr)
		{
			LightShaftRenderable.TemplateData data;
			
			try
			{
				//创建渲染模板
				data = new LightShaftRenderable.TemplateData();

				//从配置文件中获得属性
				System.Xml.XmlNode node = doc.SelectSingleNode("root");
				// Every value comes from attributes of the document's root element.
				data.material = resMgr.GetMaterialByName(Utility.GetStringAttribute(node, "mtl"));
				// Clamped into 4..LIGHTSHAFT_MAX_SLICE_LEVEL, e.g. 2 becomes 4 and 200 becomes
				// 128.
				data.sliceLevel = Math.Min(LIGHTSHAFT_MAX_SLICE_LEVEL, Math.Max(4, Utility.GetIntAttribute(node, "slice_level", 4)));
				data.range.X = Utility.GetFloatAttribute(node, "near", 0.1f);
				data.range.Y = Utility.GetFloatAttribute(node, "far", 3.0f);
				// fov is given in degrees in the file and stored in radians for
				// MatrixPerspectiveFovRH.
				data.range.Z = MathHelper.ToRadians(Utility.GetFloatAttribute(node, "fov", 60.0f));
				data.range.W = Utility.GetFloatAttribute(node, "aspect_ratio", 1.0f);
				//将此渲染模板加入模板库
				_map.Add(renderableType, data);
			}
			catch (Exception)
			{
				return null;
			}

			return data;
		}

		/// <summary>
		/// 创建渲染对象
		/// </summary>
		/// <param name="renderableType">渲染类型类型名</param>
		/// <param name="resMgr">资源管理器</param>
		/// <param name="newformat">是否使用新格式</param>
		/// <returns></returns>
		private LightShaftRenderable.TemplateData CreateImpl(string renderableType, ResourceManager resMgr, bool newformat)
		{
			try
			{
				//渲染数据配置文件名
				string fileName = (newformat) ? renderableType + ".rdb" : _root + renderableType + ".rdb";
				//载入

				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // The stream is disposed once the XML is read into memory.
                using (System.IO.Stream stream = FileSystem.Instance.LoadStream(PackingOptions.BINARY, fileName))
				{
					doc.Load(stream);
				}
				//创建渲染模板
				return CreateImpl(doc, renderableType, resMgr);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// 初始化渲染数据
		/// </summary>
		/// <param name="devMgr"></param>
		private void InitRenderData(DeviceManager devMgr)
		{
			//construct vertex format
			VertexFormat vf = new VertexFormat();
			// One float3 position per vertex, matching the single Vector3 element at offset 0
			// below.
			VertexDesc[] vertDescs = new VertexDesc[1];
			vertDescs[0].semantic = VertexDataSemantic.POSITION;
			vertDescs[0].dataType = VertexDataType.FLOAT3;
			vf.vertDescs = vertDescs;

			// define vertex declaration
			VertexElementArray veArray = new VertexElementArray();
			veArray.data = new VertexElement[1];
			veArray.data[0] = new VertexElement(0, 0, VertexElementFormat.Vector3, VertexElementMethod.Default, VertexElementUsage.Position, 0);
			VertexDeclaration vd = devMgr.GetVertexDeclaration(veArray);

			// Four vertices and six indices per slice: 512 vertices and 768 indices at 128 slices,
			// so every index fits in a ushort.
			_slices = new SimpleMesh(PrimitiveType.TriangleList, vf, LIGHTSHAFT_MAX_SLICE_LEVEL * 4, LIGHTSHAFT_MAX_SLICE_LEVEL * 6);
            _mbdSlices = new DeviceManager.MeshBindingData();
            // Defaults to all slices; Render overwrites this per task.
            _mbdSlices.primitiveNum = LIGHTSHAFT_MAX_SLICE_LEVEL * 2;
            _mbdSlices.vertsNum = _slices.VertsNum;
            _mbdSlices.primitiveType = PrimitiveType.TriangleList;
            _mbdSlices.decl = vd;

			VertexStreamWriter writer = new VertexStreamWriter(_slices.Channels[0].data);
			ushort[] indices = _slices.Indices;
			int indexNum = 0;
			// Slice i is a unit square in x and y at z = i, written in the same order as its index
			// range, so drawing the first n*2 triangles draws slices 0 to n-1.
			for (int i = 0; i < LIGHTSHAFT_MAX_SLICE_LEVEL; ++i)
			{
				float s = (float)i;
				Vector3 v1 = new Vector3(1.0f, 1.0f, s);
				Vector3 v2 = new Vector3(1.0f, 0.0f, s);
				Vector3 v3 = new Vector3(0.0f, 0.0f, s);
				Vector3 v4 = new Vector3(0.0f, 1.0f, s);
				writer.Write(v1); writer.Write(v2); writer.Write(v3); writer.Write(v4);
				// Two triangles per quad with the base at i*4: (0,2,1) and (2,0,3). For example, i
				// = 1 gives 4,6,5,6,4,7.
				indices[indexNum] = (ushort)(i * 4);
				indices[indexNum + 1] = (ushort)(indices[indexNum] + 2);
				indices[indexNum + 2] = (ushort)(indices[indexNum] + 1);
				indices[indexNum + 3] = (ushort)(indices[indexNum] + 2);
				indices[indexNum + 4] = indices[indexNum];
				indices[indexNum + 5] = (ushort)(indices[indexNum] + 3);
				indexNum += 6;
			}
		}

		public void Render(DeviceManager devMgr, RenderTask[] tasks, int count)
		{
			// Material and pass are read from the first task only; every task in the batch is
			// drawn with the same effect.
			Task task = tasks[0] as Task;
			Material2 mtl = task.Key.mtl;
			int renderPassType = task.Key.renderPassType;
			// Only pass types 7 and 9 are drawn; any other pass returns without drawing.
			if ((renderPassType == 7) ||
				(renderPassType == 9))
			{
                // Uploads the shared slice mesh before binding it.
                devMgr.StaticMeshUploader.Upload(_mbdSlices, _slices, false);

				// With no effect for this pass, the whole batch is skipped.
				EffectCache.EffectWrapper wrapper = mtl.GetEffectWrapper(renderPassType, devMgr.EffectCacheManager, 0, devMgr.EffectManager.Global.timeTick);
				if (wrapper == null)
					return;

                // Finds the first disabled clip plane. Planes already enabled are kept, and task
                // planes fill the remaining slots; for example, two enabled planes leave slots 2
                // to 5 for task planes 0 to 3.
                int clippedNewBegin = 0;
				for (clippedNewBegin = 0; clippedNewBegin < 6; ++clippedNewBegin)
				{
					if (!devMgr.GraphicsDevice.ClipPlanes[clippedNewBegin].IsEnabled)
						break;
				}
				// Additive blending for every shaft in the batch.
				devMgr.RenderStateManager.Apply(devMgr.EffectManager.Global.bsAdd); 
				devMgr.GraphicsDevice.ClipPlanes.EnableAll();
				// The top four bits of the long key, which RenderTask fills with the sort layer.
				int stencilIndex = (int)((task.Key.longKey / 0x1000000000000000UL));
				for (int i = 0; i < count; ++i)
				{
					task = tasks[i] as Task;
					if (renderPassType == 9)
						devMgr.GraphicsDevice.RenderState.ReferenceStencil = RenderPipeline.GetStencilMaskByDistance(task.Key.dist, mtl.IsWaterTransmissive, stencilIndex);
					// Two triangles per slice, e.g. sliceLevel 10 draws the first 10 quads.
					_mbdSlices.primitiveNum = task.sliceLevel * 2;
					devMgr.SetMeshBindingData(_mbdSlices);
					devMgr.EffectManager.Global.lightMatrixEP.SetValue(task.viewWorldProjLight);
					devMgr.EffectManager.Global.worldEP.SetValue(task.viewWorldLight);
					// Box corners plus 1/sliceLevel and 1/(sliceLevel-1); the slice level reaching
					// here is at least 4, so neither divides by zero.
					devMgr.EffectManager.Global.lightCol0EP.SetValue(new Vector4(task.viewAABB.max, 1.0f / task.sliceLevel));
					devMgr.EffectManager.Global.lightCol1EP.SetValue(new Vector4(task.viewAABB.min, 1.0f / (task.sliceLevel - 1)));
					int index = 0;
					for (int j = clippedNewBegin; j < 6; ++j)
						devMgr.GraphicsDevice.ClipPlanes[j].Plane = task.frustum[index++];
					devMgr.SetEffect(wrapper.effect);
					devMgr.Draw();
				}
				// Restores the incoming clip state: everything off if none was enabled, otherwise
				// only the slots this method took are turned off.
				if (clippedNewBegin == 0)
					devMgr.GraphicsDevice.ClipPlanes.DisableAll();
				else
				{
					for (int i = clippedNewBegin; i < 6; ++i)
						devMgr.GraphicsDevice.ClipPlanes[i].IsEnabled = false;
				}
			}
		}

        /// <summary>
        /// Returns a pooled Task filled with this shaft's data. The pool keeps ownership, and
        /// ClearTaskCache makes the slot reusable.
        /// </summary>
        public RenderTask NewTask(Material2 mtl, float dist, int sortLayer, int renderPassType, int sliceLevel, ref Vector4 userInstanceData,
			ref Matrix viewWorldProjLight, ref Matrix viewWorldLight, ref AABB viewAABB, Plane[] frustum, ref Matrix viewProj,
            Material2.ContextType contextType, Material2.ContextBase context)
        {
            if (_taskOffset >= _taskCache.Length)
            {
                // Doubling copies existing Task references, so tasks already handed out stay
                // valid.
                Task[] cache = new Task[_taskCache.Length * 2];
                _taskCache.CopyTo(cache, 0);
                _taskCache = cache;
            }
            // Slots are allocated on first use and kept afterwards.
            if (_taskCache[_taskOffset] == null)
                _taskCache[_taskOffset] = new Task();
            _taskCache[_taskOffset].Init(mtl, sliceLevel, dist, sortLayer, renderPassType, ref viewWorldProjLight, ref viewWorldLight,
                ref viewAABB, frustum, ref viewProj, ref userInstanceData, contextType, context);
            _taskOffset++;
            return _taskCache[_taskOffset - 1];
		}

        /// <summary>
        /// Clears keys of all handed-out tasks and rewinds the pool so the next NewTask reuses them
        /// from slot 0.
        /// </summary>
        public void ClearTaskCache()
        { 
            for (int i = 0; i < _taskOffset; ++i)
                _taskCache[i].Clear();
            _taskOffset = 0;
        }

		/// <summary>
		/// 取得实例
		/// </summary>
		public static LightShaftRenderableCreator Instance
		{
			get 
			{ 
				return _instance;
			}
		}
	}
}
