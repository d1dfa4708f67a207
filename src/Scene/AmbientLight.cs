/*
 * Ambient light whose data is a position, a far range and six face colors. Most of its ILight
 * getters and setters are empty, so its active work is the culling tests. A range of zero or less
 * makes it affect everything and report no bounding sphere. AmbientLightCreator fills the color
 * array in place through GetColorCube and then sets the transform and range.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;
using Engine.Device;

namespace Engine.Scene
{
    /// <summary>
    /// 使用球面谐波逼近的全局光
    /// </summary>
    public class AmbientLight : Light.ILightEx
    {
        #region 物理属性
        /// <summary>
        /// 光源位置
        /// </summary>
        private Vector3 _position;

        /// <summary>
        /// 衰减远处线段长度
        /// </summary>
        private float _farRange;

        /// <summary>
        /// 前后左右上下六个面的颜色, 用于实现 Distant Light Leak Treatment
        /// </summary>
        Color[] _colorCube = new Color[6];
        #endregion

        #region 构造方法
        public AmbientLight()
        {
            _position = Vector3.Zero;
            // The default range is 20, and every face starts black until loaded data overwrites
            // it.
            _farRange = 20;
            for (int i = 0; i < 6; ++i)
            {
                _colorCube[i] = Color.Black;
            }
        }
        #endregion

        #region ILight 成员

        public void SetColor(ref Vector3 color)
        {

        }

        /// <summary>
        /// 是否要阴影
        /// </summary>
        public bool EnableShadow
        {
            get
            {
                return false;
            }
            set
            {

            }
        }

        public void Update(float deltaTime)
        {
        }

        public LightCategory GetCategory()
        {
            return LightCategory.LC_GLOBE;
        }

        public int GetDetailedTypeHandle()
        {
            return AmbientLightCreator.Instance.DetailedTypeHandle;
        }

        /// <summary>
        /// 灯光影响范围的包围球
        /// </summary>
        public bool GetSphere(out Sphere sphere)
        {
            sphere.center = _position;
            sphere.radius = _farRange;
            // The sphere is filled in either case; false only signals that a range of zero or less
            // has no finite bound.
            return _farRange > 0;
        }

        /// <summary>
        /// 判断灯光是否影响了包围球表示的物体
        /// </summary>
        public bool IsAffact(Sphere sphere)
        {
            if (_farRange <= 0)
            {
                return true;
            }
            Vector3 delta = sphere.center - _position;
            // Compares squared distances to avoid a square root; with range 20, radius 5 and
            // centers 24 apart, 576 < 625, so the object is affected.
            return Vector3.Dot(delta, delta) < (_farRange + sphere.radius) * (_farRange + sphere.radius);
        }

        public bool IsAffact(AABB aabb)
        {
            if (_farRange <= 0)
            {
                return true;
            }
            // The box test uses a cube of half-size 1.5 times the range around the position, so a
            // range of 20 spans 30 units each way on every axis.
            AABB range = new AABB();
            range.max = _position;
            range.max.X += _farRange * 1.5f;
            range.max.Y += _farRange * 1.5f;
            range.max.Z += _farRange * 1.5f;
            range.min = _position;
            range.min.X -= _farRange * 1.5f;
            range.min.Y -= _farRange * 1.5f;
            range.min.Z -= _farRange * 1.5f;
            return Math3D.AABBIntersectTest(aabb, range);
        }

        /// <summary>
        /// 设置转换矩阵
        /// </summary>
        /// <param name="transform">转化矩阵</param>
        public void SetTransform(Matrix transform)
        {
            // Only the translation row is kept; rotation and scale in the matrix are dropped.
            _position = new Vector3(transform.M41, transform.M42, transform.M43);
        }

        /// <summary>
        /// 获得转化矩阵
        /// </summary>
        /// <returns>转化矩阵</returns>
        public Matrix GetTransform()
        {
            // Rebuilds a pure translation, so a transform given to SetTransform comes back without
            // its rotation or scale.
            Matrix mat = Matrix.Identity;
            mat.M41 = _position.X;
            mat.M42 = _position.Y;
            mat.M43 = _position.Z;
            mat.M44 = 1.0f;
            return mat;
        }

        /// <summary>
        /// 获得灯光的方向
        /// </summary>
        /// <param name="vec">方向向量</param>
        public void GetLightVector(ref Vector4 vec)
        {

        }

        /// <summary>
        /// 获得灯光的颜色
        /// </summary>
        /// <param name="color">颜色</param>
        public void GetLightColor(ref Vector4 color)
        {

        }

        /// <summary>
        /// 获得灯光的远近范围
        /// </summary>
        /// <param name="nearRange">近处范围</param>
        /// <param name="farRange">远处范围</param>
        public void GetLightRange(ref float nearRange, ref float farRange)
        {

        }

        /// <summary>
        /// 上传灯光参数
        /// </summary>
        /// <param name="devMgr">设备管理器</param>
        public void UploadParameters(Device.DeviceManager devMgr)
        {

        }

        public ulong GetLightCode()
        {
            // Returns a code of zero, whereas ProjectLight returns a flag from EffectCacheManager.
            return 0;
        }
        #endregion

        #region ILightEx 成员


        public Color[] GetColorCube()
        {
            // Returns the field's array itself, so writes by the caller change this light's
            // colors.
            return _colorCube;
        }

        public void SetRange(float farRange)
        {
            _farRange = farRange;
        }

        public Vector3 Position
        {
            get
            {
                return _position;
            }
        }
        #endregion
    }
}
