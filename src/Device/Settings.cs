/*
 * Holds engine configuration as public fields that XmlSerializer writes to and reads from an XML
 * file. XmlSerializer builds the object through its parameterless constructors, so any element the
 * file omits keeps the defaults set in initializers and constructors. Save writes straight to disk
 * through File.Create. Load reads through the engine's FileSystem from any packing, and it also
 * copies controllerType into the static EngineX.TheControllerType.
 */
using System.Xml.Serialization;
using System.IO;
using Engine.Base;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Device
{
	//engine配置
	public class Settings
	{
		/// <summary>
		/// 分辨率宽
		/// </summary>
		public int BackBufferWidth = 640;
		/// <summary>
		/// 分辨率高
		/// </summary>
		public int BackBufferHeight = 480;

		public EngineX.ControllerType controllerType;

		public bool SSAO;
		public bool SoftParticle;
		public bool Antialias;
		public bool Windowed;
		public bool VerticalSync;

		public class StdEffectManagerCfg
		{
			/// <summary>
			/// StdEffectSet的搜索目录
			/// </summary>
			public string Root = "";
			public string Lib = "";
		}

		/// <summary>
		/// 静态顶点缓冲区设置
		/// </summary>
		public class StaticVertexBufferManagerCfg
		{
			/// <summary>
			/// XmlSerializer runs this constructor before reading, so these buffer defaults remain
			/// whenever the file leaves the elements out.
			/// </summary>
			public StaticVertexBufferManagerCfg()
			{
				Buffers = new StaticVertexBufferDesc[] { new StaticVertexBufferDesc(4096 * 1024, 32, 1) };
				LazyAllocNonAlignedBuffer = true;
				NonAlignedBufferSize = 4096;
			}
			/// <summary>
			/// 非16对齐顶点缓冲区的大小
			/// </summary>
			public int NonAlignedBufferSize;
			/// <summary>
			/// 延迟分配非对齐顶点缓冲区
			/// </summary>
			public bool LazyAllocNonAlignedBuffer;
			public StaticVertexBufferDesc[] Buffers;
		}

		public struct StaticVertexBufferDesc
		{
			public int Size;
			public int Stride;
			public int Count;
			public StaticVertexBufferDesc(int size, int stride, int count)
			{
				Size = size;
				Stride = stride;
				Count = count;
			}
		}

		#region for test

		public StdEffectManagerCfg StdEffectManager = new StdEffectManagerCfg();
		public StaticVertexBufferManagerCfg StaticVertexBufferManager = new StaticVertexBufferManagerCfg();

		public BufferDesc[] DynamicVertexBufferManager = new BufferDesc[] { new BufferDesc(1024 * 1024, 1) };

		public BufferDesc[] StaticIndexBufferManager = new BufferDesc[] { new BufferDesc(1024 * 1024, 4) };

		public BufferDesc[] DynamicIndexBufferManager = new BufferDesc[] { new BufferDesc(1024 * 128, 1) };

		public struct BufferDesc
		{
			public int Size;
			public int Count;
			public BufferDesc(int size, int count)
			{
				Size = size;
				Count = count;
			}
		}
		#endregion

		//存储配置信息到文件
		public void Save(string filename)
		{
			// File.Create replaces any existing file of that name.
			Stream s = File.Create(filename);
			XmlSerializer xs = new XmlSerializer(typeof(Settings));
			xs.Serialize(s, this);
			s.Close();
		}
		//从文件载入配置信息
		static public Settings Load(string filename)
		{
			Log.Instance.Info("Settings.Load{0}",filename);
			Stream s = FileSystem.Instance.LoadStream(PackingOptions.Any, filename);
			XmlSerializer xs = new XmlSerializer(typeof(Settings));
			Settings o = (Settings)xs.Deserialize(s);
			s.Close();
			// Loading settings therefore changes the engine-wide controller type as a side effect;
			// Save does not touch it.
			EngineX.TheControllerType = o.controllerType;
			return o;
		}
	}
}
