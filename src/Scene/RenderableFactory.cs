/*
 * Singleton registry that maps hashed creator names to IRenderableCreator instances and routes
 * every Create call to one of them. The constructor registers five built-in creators, Initialize
 * later hands each one a data folder under a root path, and Uninitialize tears them all down.
 * Create either takes a creator by id or by name, or, given only a renderable name, reads its .rdb
 * XML to learn the creator type and remembers that type for later calls. All Create overloads lock
 * the factory object.
 */
using System.Collections.Generic;
using Engine.Base;
using Engine.Device;

using System.Xml;
using System.IO;

using com.talrerex.HurricaneXOL.Engine;

using com.talrerex.HurricaneXOL.Base;

using Microsoft.Xna.Framework;

namespace Engine.Scene
{
    /// <summary>
    /// 渲染接口工厂类, 使用单例模式
    /// </summary>
    /// <remarks>
    /// RenderableFactory 是个静态工厂, 由 ResourceManager 统一对外操作. 
    /// </remarks>
    public class RenderableFactory
    {
        //------------------------------------------------------------------------
        // 静态访问
        //------------------------------------------------------------------------
        /// <summary>
        /// 获得单例的对象
        /// </summary>
        public static RenderableFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Runs at most once until Uninitialize resets _init. Each creator gets the root plus its
        /// own creator name plus a slash, so root "res/" and name "Billboard" give
        /// "res/Billboard/".
        /// </summary>
        public void Initialize(DeviceManager devMgr, string root)
        {
            // 防止多次初始化
            if (!this._init)
            {
                this._init = true;
            }
            else
            {
                return;
            }

            _root = root;
            foreach(int id in _map.Keys)
            {
                IRenderableCreator creator = _map[id];
                creator.OnInitialize(devMgr, root + creator.GetCreatorName() + "/");
            }
        }

        /// <summary>
        /// 卸载
        /// </summary>
        public void Uninitialize()
        {
            foreach (IRenderableCreator v in _map.Values)
            {
                v.OnUninitialize();
            }
            // The creators registered by the constructor are removed as well, so lookups find
            // nothing afterwards unless creators are registered again.
            _map.Clear();
            this._root = "";
            this._init = false;
        }
        
        /// <summary>
        /// 注册一个 IRenderable 创建器
        /// </summary>
        /// <param name="creatorType">创建器类型ID, 每种渲染接口指定的创建器对应</param>
        /// <param name="creator">创建器</param>
        public void RegisterCreator(string creatorType, IRenderableCreator creator)
        {
            // Keys are the hash of the name, so a duplicate name, or two names with the same hash,
            // makes Dictionary.Add throw.
            _map.Add(Utility.GetStringHash(creatorType), creator);
        }

        /// <summary>
        /// 通过名字创建一个 IRenderable
        /// </summary>
        /// <param name="creatorTypeID">创建器的类型ID, 与 renderableType 属性组合获得唯一的渲染接口</param>
        /// <param name="renderableType">渲染接口的名称属性, 文件名或者模板名</param>
        public IRenderable Create(int creatorTypeID, string renderableType, ResourceManager resMgr)
        {
            // C# lock is re-entrant on the same thread, so calling the locking four-argument
            // overload from inside this lock does not deadlock.
            lock (this)
            {
                return Create(creatorTypeID, renderableType, resMgr, false);
            }
        }

        /// <summary>
        /// 通过名字创建一个 IRenderable
        /// </summary>
        /// <param name="creatorType">创建器的类型ID, 与 renderableType 属性组合获得唯一的渲染接口</param>
        /// <param name="renderableType">渲染接口的名称属性, 文件名或者模板名</param>
        public IRenderable Create(string creatorType, string renderableType, ResourceManager resMgr)
        {
            lock (this)
            {
                return Create(creatorType, renderableType, resMgr, false);
            }
        }

        public IRenderable Create(string renderableType, ResourceManager resMgr, bool newformat)
        {
            lock (this)
            {
                // A known name skips the file and goes to the creator's name-based Create, whereas
                // the first call passed the parsed XmlDocument instead.
                if (_rederableCreateMap.ContainsKey(renderableType))
                {
                    return Create(_rederableCreateMap[renderableType], renderableType, resMgr, newformat);
                }

                // 读取 rdb 文件, 获得属性
                string filename = renderableType + ".rdb";
                // The name is tried as a path first and then under _root; "tree" checks "tree.rdb"
                // and then _root + "tree.rdb".
                if (!FileSystem.Instance.FileExist(PackingOptions.Engine, filename))
                {
                    filename = _root + renderableType + ".rdb";
                }
                if (FileSystem.Instance.FileExist(PackingOptions.Engine, filename))
                {
                    Stream stream = com.talrerex.HurricaneXOL.Engine.FileSystem.Instance.LoadStream(PackingOptions.Engine, filename);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(stream);
                    XmlNode xmlRoot = xmlDoc.SelectSingleNode("root");
                    string type = "";
                    // Files without a type attribute are treated as StaticMesh.
                    if (xmlRoot.Attributes["type"] != null)
                    {
                        type = xmlRoot.Attributes["type"].Value;
                    }
                    else
                    {
                        //old format
                        type = "StaticMesh";
                    }
                    // The type is remembered before creation, so it stays cached even if the
                    // creator returns null.
                    _rederableCreateMap[renderableType] = type;
                    // The type must match a registered creator name, because GetCreatorByName
                    // returns null for unknown names.
                    IRenderable ret = GetCreatorByName(type).Create(xmlDoc, renderableType, resMgr, newformat);
                    if (ret == null)
                    {
                        Log.Instance.Error("CreateRenderable Fail Renderable name = {0} ", renderableType);
                    }
                    return ret;
                }
                // With no .rdb in either place, nothing is cached and null is returned.
                return null;
            }
        }

        /// <summary>
        /// 通过名字创建一个 IRenderable
        /// </summary>
        /// <param name="creatorTypeID">创建器的类型ID, 与 renderableType 属性组合获得唯一的渲染接口</param>
        /// <param name="renderableType">渲染接口的名称属性, 文件名或者模板名</param>
        public IRenderable Create(int creatorTypeID, string renderableType, ResourceManager resMgr, bool newformat)
        {
            lock (this)
            {
                return GetCreatorByID(creatorTypeID).Create(renderableType, resMgr, newformat);
            }
        }

        /// <summary>
        /// 通过名字创建一个 IRenderable
        /// </summary>
        /// <param name="creatorType">创建器的类型ID, 与 renderableType 属性组合获得唯一的渲染接口</param>
        /// <param name="renderableType">渲染接口的名称属性, 文件名或者模板名</param>
        public IRenderable Create(string creatorType, string renderableType, ResourceManager resMgr, bool newformat)
        {
            lock (this)
            {
                return GetCreatorByName(creatorType).Create(renderableType, resMgr, newformat);
            }
        }

        public IRenderableCreator GetCreatorByName(string creatorType)
        {
            // Uses the same hash as RegisterCreator, so names resolve to the ids it stored.
            return GetCreatorByID(Utility.GetStringHash(creatorType));
        }

        public IRenderableCreator GetCreatorByID(int creatorTypeID)
        {
            if (_map.ContainsKey(creatorTypeID))
            {
                return _map[creatorTypeID];
            }
            // The Create overloads call a method on this result directly.
            return null;
        }

        public string Root
        {
            get
            {
                return _root;
            }
        }

        /// <summary>
        /// Precomputed with the same hash as RegisterCreator, for use with the id-based Create
        /// overloads.
        /// </summary>
        public int StaticMeshCreatorID = Utility.GetStringHash("StaticMesh");
        public int SkinMeshCreatorID = Utility.GetStringHash("SkinMesh");
        public int BillboardCreatorID = Utility.GetStringHash("Billboard");
        public int ParticleSystemCreatorID = Utility.GetStringHash("ParticlePool");

        /// <summary>
        /// Maps a renderable name to the creator type read from its .rdb file.
        /// </summary>
        private Dictionary<string, string> _rederableCreateMap = new Dictionary<string, string>();

        //------------------------------------------------------------------------
        // 内部数据
        //------------------------------------------------------------------------
        private Dictionary<int, IRenderableCreator> _map = new Dictionary<int, IRenderableCreator>();

        /// <summary>
        /// Set by Initialize and cleared by Uninitialize.
        /// </summary>
        private bool _init;

        private string _root;
        /// <summary>
        /// 构造函数
        /// </summary>
        private RenderableFactory() 
        {
            _init = false;
            _root = "";
            this.RegisterCreator("StaticMesh", StaticMeshRenderableCreator.Instance);
            this.RegisterCreator("SkinMesh", SkinMeshRenderableCreator.Instance);
            this.RegisterCreator("LightShaft", LightShaftRenderableCreator.Instance);
            this.RegisterCreator("Billboard", BillboardRenderableCreator.Instance);
            this.RegisterCreator("ParticlePool", ParticlePoolRenderableCreator.Instance);
        }

        /// <summary>
        /// 单件对象
        /// </summary>
        private static RenderableFactory _instance = new RenderableFactory();
    }
}
