/*
 * Keeps a single registry that maps light type names to their creator objects. Each registered
 * type gets an integer handle equal to its registration position. The private constructor
 * registers the five built-in types and stores each handle on its creator. Handles for
 * directional, point and ambient lights are also remembered so they can be checked by number, and
 * a static helper turns a light group number into a bit flag.
 */
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Device;
using Engine.Base;

namespace Engine.Scene
{
    public class LightFactory
    {
        #region 各种光对应的常量
        /// <summary>
        /// Bits for light groups 0 through 7.
        /// </summary>
        public static readonly uint CommonLightGroupFlags = 0x000000ff;

        // 所有灯光的光照组
        public static readonly uint AllLightGroupFlags = 0xffffffff;

        private static LightFactory _instance = new LightFactory();

        public static LightFactory Instance
        {
            get { return _instance; }
        }

        #endregion

        /// <summary>
        /// Doubles 1 once per group, giving 1 &lt;&lt; group, so group 3 gives 8. Zero or negative
        /// groups give 1, and group 32 or more wraps to 0 under the default unchecked uint
        /// arithmetic.
        /// </summary>
        public static uint GetLightGroupFlag(int group)
        {
            uint litGroupFlags = 1;
            for (int i = 0; i < group; ++i)
            {
                litGroupFlags += litGroupFlags;//左移
            }
            return litGroupFlags;
        }

        /// <summary>
        /// These stay -1 until a type of that name registers, so until then the Is...Light checks
        /// are false for every handle.
        /// </summary>
        private int _directionalLightHandle = -1;
        private int _ambientLightHandle = -1;
        private int _pointLightHandle = -1;

        private Dictionary<string, ILightCreator> _map = new Dictionary<string, ILightCreator>();
        private List<string> _lightTypeList = new List<string>(); //用于存储灯光类型，方便Client判断某种灯光是否存在

        //完成对基础类型灯光的注册工作
        private LightFactory()
        {
            // Registration order fixes the handles: AmbientLight 0, DirectionalLight 1, PointLight
            // 2, ProjectLight 3, CubeLight 4.
            AmbientLightCreator.Instance.DetailedTypeHandle = RegisterCreator("AmbientLight", AmbientLightCreator.Instance);
            DirectionalLightCreator.Instance.DetailedTypeHandle = RegisterCreator("DirectionalLight", DirectionalLightCreator.Instance);
            PointLightCreator.Instance.DetailedTypeHandle = RegisterCreator("PointLight", PointLightCreator.Instance);
            ProjectLightCreator.Instance.DetailedTypeHandle = RegisterCreator("ProjectLight", ProjectLightCreator.Instance);
            CubeLightCreator.Instance.DetailedTypeHandle = RegisterCreator("CubeLight", CubeLightCreator.Instance);
        }

        public bool IsDirectionalLight(int lightTypeHandle)
        {
            return _directionalLightHandle == lightTypeHandle;
        }

        public bool IsPointLight(int lightTypeHandle)
        {
            return _pointLightHandle == lightTypeHandle;
        }

        public bool IsAmbientLight(int lightTypeHandle)
        {
            return _ambientLightHandle == lightTypeHandle;
        }

        /// <summary>
        /// 光照注册
        /// </summary>
        /// <param name="lightType">光照类型</param>
        /// <param name="creator">光照创建工厂对象</param>
        /// <returns></returns>
        public int RegisterCreator(string lightType, ILightCreator creator)
        {
            // Dictionary.Add throws on a name that is already registered before the list is
            // touched, so the list and the map stay in step.
            _map.Add(lightType, creator);

            this._lightTypeList.Add(lightType);

            int index = this._lightTypeList.Count - 1;

            if (lightType == "DirectionalLight")
            {
                _directionalLightHandle = index;
            }
            else if (lightType == "PointLight")
            {
                _pointLightHandle = index;
            }
            else if (lightType == "AmbientLight")
            {
                _ambientLightHandle = index;
            }

            // The handle is the type's position in LightTypeList.
            return index;
        }

        /// <summary>
        /// 通过光照类型获取创建光照的工厂对象
        /// </summary>
        /// <param name="lightType">光照类型</param>
        /// <returns></returns>
        public ILightCreator GetCreatorByName(string lightType)
        {
            // Unknown names give null rather than throwing.
            if (_map.ContainsKey(lightType))
            {
                return _map[lightType];
            }
            else//没有找到返回NULL
            {
                return null;
            }
        }

        /// <summary>
        /// 登记场景引擎支持所有层级的光照类型
        /// </summary>
        public List<string> LightTypeList
        {
            get { return this._lightTypeList; }
        }
    }
}
