/*
 * Plain data classes that describe an effect system template, plus the template class that spawns
 * instances of it. SFXNode entries form a tree stored in one array by first-child index and child
 * count. Nodes point at post-process, particle, appearance, light and sound entries by index into
 * the parallel arrays held by SFXSystem. CreateInstance gives each instance its own copy of every
 * node's active flag through SFXSystemUnique. It also registers each SFXData's default value into
 * the instance's data table. The getters return the template's own arrays, so every instance
 * shares them.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Device;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
	public class SFXNode
	{
		/// <summary>
		/// A false value here also keeps the whole subtree below the node from starting.
		/// </summary>
		public bool active;//定义是否启动，如果状态中某个节点定义其active为false，那么子树都不能启动

		//-------------------------------------结构---------------------------------
		public int nodeID;
		public string nodeName;//为调试和开发方便，存储名字
		public int firstChild;//等于-1是没有子节点，否则总小于自己的id
		public int childNum;//一共有多少个直接孩子。如果想要遍历所有后代，需要递归

		//-------------------------------------生命期控制----------------------------
		public int generateStartFrame;//开始产生的时间
		public int generateStartDelayFrame;
		public int generateEndFrame;//停止产生的时间
		public int generateLifeMin;//每次产生的持续时间
		public int generateLifeMax;
		public int generateNum;//每次产生的数目
		public int generateInterval;//两次产生的时间间隔
		/// <summary>
		/// Zero means no lifetime cap; any positive value is the total spawn limit.
		/// </summary>
		public int generateLimit;//一生产生的最大数量，为0就代表节点没有生命期限制，无限产生，否则为其正整数上限

		//-------------------------------------位置控制-------------------------------
		public bool inheriteTranslationOnly;//只继承位移

		//------------------------------------控制器------------------------------------
		public ISFXControl[] controllers;//所有挂在本节点上的controllers

		//------------------------------------各种实体-------------------------------------
		public int particleSystemIndex;
		/// <summary>
		/// Like appearanceIndex, these index the matching arrays on SFXSystem.
		/// </summary>
		public int fullscreenEffectIndex;
		public int lightIndex;
		public int appearanceIndex;//<0没有appearance，否是制定了appearance的序号
		public AABB boundingBox;//轴对齐的包围盒，坐标系是unit自己的坐标系
		public int soundIndex;
	}

	public class SFXLight
	{
		public int type;//3种类型
		public uint litGroups;//使用此灯照亮的group
		public bool litExclude;
		public string lightTexture;
		
		public int totalDuration;
		public DataSet[] dataSets;

		public struct DataSet
		{
			public int duration;//插值持续的时间
			public int interpolateMode;//插值方式
			
			public Vector3 color;//颜色

            /// <summary>
            /// For a point light, x is where falloff starts and y is where the light's influence
            /// ends.
            /// </summary>
            public Vector4 range;//当是PointLight的时候，x是衰减起始范围，y是光源终止范围，首先x是衰减覆盖范围，再之后一定范围y，
                                    //之后就没其影响了，要适中，因为会略大于z
		}

	}

	public class SFXAppearance
	{
		public uint litGroups;//受哪些灯光影响，这里是Appearance这一层参数，与Model本身的参数要匹配
		public int creatorID;
		public string parameter1; //指点额外参数，比如模型路径/粒子效果路径/图片路径
		public FaceToCameraType faceToCamera;
		public int animPlayMode;//播放控制类型
		public float speedFactor;
		public float animStartTime;
		public float animEndTime;
		public BillboardRenderable.TailTemplateData billboardTailTemplate;
		public BillboardRenderable.TemplateData billboardTemplate;
		public int texAnimStart;
		public int texAnimFrames;
		public int texAnimInterval;
		public int playMode;
		public int sortLayer;
		public bool castShadow;//是否投射阴影
		public bool canBeUnderWater;//是否可以被淹没
		public bool reflectable;//能否反射进入相机但即不会被写入表面上的法线，也不会被渲染
		public Vector4 userInstanceData;//用户定制的instance数据
	}

	public class SFXParticleSystem
	{
		public ParticleSystemDesc desc;
		public bool local;//是否在本地坐标系库发射顶点，这样的话速度在粒子发射那一时刻就可能和整个渲染坐标系不一样了
		public bool orientToVelocity;//是否根据速度方向对其，是的话就无法设置雷达那种直指模式（这样在某些方向上速度极小的话可能会导致抖动），也无法设置起始朝向
		public ParticleStretch stretch;//拉伸参数
		public int sortLayer;
		public bool reflectable;//能否反射进入相机但即不会被写入表面上的法线，也不会被渲染
		public bool canBeUnderWater;//水下是否可以看到
	}

	public class SFXSound
	{
		public string bankName;//声音Bank名字
		public string cue;//音效名称
		public float volume;//音量调节，0~1
	}

	public class SFXPostProcess
	{
		public string processName;//特效名字
		public int totalDuration;//总时间，单位毫秒
		/// <summary>
		/// Parallel to DataSet.datas: the i-th hash names the property the i-th vector drives.
		/// </summary>
		public int[] dataNameHashes;//属性名数组
		public DataSet[] dataSets;

		public struct DataSet
		{
			public int duration;//插值持续的时间，主要用于progress在0到1之间时
			public int interpolateMode;
			public Vector4[] datas;//对应每个属性的数据，支持任意数量的属性，
		}
	}

	/// <summary>
	/// 节点对象的固有属性，是与状态相关的
	/// </summary>
	public class SFXNodeUnique
	{
		public bool active;
	}

	/// <summary>
	/// 状态相关的固有属性
	/// </summary>
	public class SFXSystemUnique
	{
		/// <summary>
		/// Each entry matches the SFXNode at the same index in the template array.
		/// </summary>
		private SFXNodeUnique[] _nodesUnique;

		/// <summary>
		/// Copies only the active flag, so toggling a node here does not change the shared SFXNode
		/// template.
		/// </summary>
		public SFXSystemUnique(SFXNode[] nodes)
		{
			_nodesUnique = new SFXNodeUnique[nodes.Length];
			for (int i = 0; i < nodes.Length; i++)
			{
				_nodesUnique[i] = new SFXNodeUnique();
				_nodesUnique[i].active = nodes[i].active;//从默认值抄下来
			}
		}

		public SFXNodeUnique[] GetNodes()
		{
			return _nodesUnique;
		}
	}


	/// <summary>
	/// 状态的模板结构，系统的每个状态都是一种属性组合，
	/// </summary>
	public class SFXSystem
	{
		private SFXNode[] _nodes;
		private SFXPostProcess[] _postProcesses;
		private SFXParticleSystem[] _particleSystems;
		private SFXSound[] _sounds;
		private SFXAppearance[] _appearances;
		private SFXLight[] _lights;
		private SFXData[] _datas;
		private string _name;
		private string _defaultState;

        private float _fps=25f;
		/// <summary>
		/// Each call builds a fresh unique state and a fresh data table, so instances do not share
		/// mutable node state; the frame rate comes from the template.
		/// </summary>
		public SFXSystemInstance CreateInstance(ResourceManager resMgr)
		{
            SFXSystemUnique unique = new SFXSystemUnique(_nodes);
            SFXSystemInstance instance = new SFXSystemInstance(this, unique, resMgr, _name);
            instance.FPS = _fps;

            for (int i = 0; i < _datas.Length; i++)
            {
                instance.DataTable.RegisterData(_datas[i].dataID, ref _datas[i].defaultValue);//注册数据表头
            }

            return instance;
		}

        public SFXSystem(SFXNode[] nodes, SFXPostProcess[] pps, SFXParticleSystem[] pss, SFXAppearance[] apps, SFXLight[] lights, SFXSound[] sounds, SFXData[] datas, float fps, string name)
		{
			_nodes = nodes;
			_postProcesses = pps;
			_particleSystems = pss;
			_sounds = sounds;
			_lights = lights;
            _datas = datas;
			_appearances = apps;
            _fps = fps;
			_name = name;
		}
		public SFXNode[] GetNodes()
		{
			return _nodes;
		}

		public SFXPostProcess[] GetPostProcesses()
		{
			return _postProcesses;
		}

		public SFXParticleSystem[] GetParticleSystems()
		{
			return _particleSystems;
		}

		public SFXAppearance[] GetAppearances()
		{
			return _appearances;
		}

		public SFXLight[] GetLights()
		{
			return _lights;
		}

		public SFXSound[] GetSounds()
		{
			return _sounds;
		}

		public SFXData[] GetDatas()
		{
			return _datas;
		}

		/// <summary>
		/// Linear search that returns the position in _datas used as the handle, or -1 when there
		/// is no data or no match; with duplicate IDs the first one wins.
		/// </summary>
		public int GetDataHandleByID(int dataID)
		{
			if (_datas == null)
			{
				return -1;
			}
			for (int i = 0; i < _datas.Length; i++)
			{
				if (_datas[i].dataID == dataID)
				{
					return i;
				}
			}
			return -1;
		}

		public string DefaultState
		{
			get
			{ 
				return _defaultState;
			}
			set
			{
				_defaultState = value;
			}
		}
	}
    
}
