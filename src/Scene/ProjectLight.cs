/*
 * Projected spot light that takes its position and three axes from a transform, and its shape from
 * near and far range, angle and aspect ratio. From these it lazily builds a view-projection matrix
 * and its six planes. The IsAffact overloads use the planes for culling, and UploadParameters
 * sends the matrix to the shader after a bias matrix is applied. Setters only mark the frustum
 * dirty; the rebuild runs in UpdateFrustum, which is reached from the IsAffact overloads. The
 * bounding radius is derived from the far range and the half-angle cosine and is refreshed by both
 * the range and the angle setters.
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
    /// 聚光灯
    /// </summary>
    public class ProjectLight : Light.ILightEx
    {
        #region 物理属性
        /// <summary>
        /// 光源位置
        /// </summary>
        private Vector3 _position;

        /// <summary>
        /// 光的入射向量方向
        /// </summary>
        private Vector3 _direction;

        /// <summary>
        /// 本地坐标向量
        /// </summary>
        private Vector3 _left;
        /// <summary>
        /// Together with _left and _direction, this is taken from the first three rows of the
        /// transform and normalized.
        /// </summary>
        private Vector3 _up;

        /// <summary>
        /// 颜色
        /// </summary>
        private Vector3 _color;

        /// <summary>
        /// 光源的绘制范围
        /// </summary>
        private Vector4 _range;

        /// <summary>
        /// 光源的纹理
        /// </summary>
        private Texture2D _texture;
        /// <summary>
        /// 光源内部角度余弦的一半
        /// </summary>
        private float _cosHalfOutter;

        /// <summary>
        /// 影响半径
        /// </summary>
        private float _radius;

        /// <summary>
        /// 视锥体是否脏了
        /// </summary>
        private bool _frustumDirty;

        /// <summary>
        /// 光矩阵
        /// </summary>
        private Matrix _lightMatrix;

        /// <summary>
        /// Z偏移量
        /// </summary>
        private float _depthBias = 0.00008f;

        /// <summary>
        /// 光的视锥
        /// </summary>
        private Plane[] _frustum = new Plane[6];
        #endregion

        #region 构造函数
        /// <summary>
        /// Fields keep their default values, so SetTransform, SetRange and SetAngleAndAspectRatio
        /// must run before culling or upload.
        /// </summary>
        public ProjectLight()
        {

        }
        #endregion

        #region ILight 成员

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
            return LightCategory.LC_SPOT;
        }

        public int GetDetailedTypeHandle()
        {
            return ProjectLightCreator.Instance.DetailedTypeHandle;
        }

        /// <summary>
        /// 灯光影响范围的包围球
        /// </summary>
        public bool GetSphere(out Sphere sphere)
        {
            // The sphere is centred one radius ahead of the light along its direction and is
            // always reported as valid.
            sphere.center = (this._position + this._direction * _radius);
            sphere.radius = _radius;
            return true;
        }

        /// <summary>
        /// 判断灯光是否影响了包围球表示的物体
        /// </summary>
        public bool IsAffact(Sphere sphere)
        {
            //先用cone做个简易的裁剪
            Plane plg = new Plane();
            // First rejects anything wholly behind the plane through the light position facing
            // along the light direction, before paying for a frustum rebuild.
            plg.Normal = this._direction;
            plg.D = -Vector3.Dot(plg.Normal, this._position);
            PlaneClipCode pcode = Sphere.SphereClipPlane(ref sphere, ref plg);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            // Frustum planes 0 and 2 through 5 are tested in turn; the first BACK result rejects
            // the object.
            UpdateFrustum();
            pcode = Sphere.SphereClipPlane(ref sphere, ref _frustum[0]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = Sphere.SphereClipPlane(ref sphere, ref _frustum[2]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = Sphere.SphereClipPlane(ref sphere, ref _frustum[3]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = Sphere.SphereClipPlane(ref sphere, ref _frustum[4]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = Sphere.SphereClipPlane(ref sphere, ref _frustum[5]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }

            return true;
        }

        public bool IsAffact(AABB aabb)
        {
            //先用cone做个简易的裁剪
            Plane plg = new Plane();
            plg.Normal = this._direction;
            plg.D = -Vector3.Dot(plg.Normal, this._position);
            // Same test order as the sphere overload, using the box clip test.
            PlaneClipCode pcode = AABB.AABBClipPlane(ref aabb, ref plg);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            UpdateFrustum();
            pcode = AABB.AABBClipPlane(ref aabb, ref _frustum[0]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = AABB.AABBClipPlane(ref aabb, ref _frustum[2]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = AABB.AABBClipPlane(ref aabb, ref _frustum[3]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = AABB.AABBClipPlane(ref aabb, ref _frustum[4]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            pcode = AABB.AABBClipPlane(ref aabb, ref _frustum[5]);
            if (pcode == PlaneClipCode.BACK)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 设置转换矩阵
        /// </summary>
        /// <param name="transform">转化矩阵</param>
        public void SetTransform(Matrix transform)
        {
            // Rows one to three give left, up and direction, and row four gives the position;
            // normalizing removes any scale in the matrix.
            _position = new Vector3(transform.M41, transform.M42, transform.M43);
            _left = new Vector3(transform.M11, transform.M12, transform.M13);
            _up = new Vector3(transform.M21, transform.M22, transform.M23);
            _direction = new Vector3(transform.M31, transform.M32, transform.M33);
            _left.Normalize();
            _up.Normalize();
            _direction.Normalize();

            // The next culling test rebuilds the frustum and the light matrix.
            _frustumDirty = true;
        }

        /// <summary>
        /// 获得转化矩阵
        /// </summary>
        /// <returns>转化矩阵</returns>
        public Matrix GetTransform()
        {
            // Rebuilt from the stored normalized axes, so scale given to SetTransform is not
            // returned.
            Matrix trans;

            trans.M11 = _left.X;
            trans.M12 = _left.Y;
            trans.M13 = _left.Z;
            trans.M21 = _up.X;
            trans.M22 = _up.Y;
            trans.M23 = _up.Z;
            trans.M31 = _direction.X;
            trans.M32 = _direction.Y;
            trans.M33 = _direction.Z;
            trans.M41 = _position.X;
            trans.M42 = _position.Y;
            trans.M43 = _position.Z;
            trans.M14 = 0.0f;
            trans.M24 = 0.0f;
            trans.M34 = 0.0f;
            trans.M44 = 1.0f;

            return trans;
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
            devMgr.EffectManager.Global.lightCol3EP.SetValue(new Vector4(_position.X, _position.Y, _position.Z, 1.0f));
            devMgr.EffectManager.Global.lightRangeEP.SetValue(_range);
            devMgr.EffectManager.Global.lightTextureEP.SetValue(_texture);
            devMgr.EffectManager.Global.lightColorEP.SetValue(new Vector4(_color.X, _color.Y, _color.Z, 1.0f));
            // _lightMatrix is whatever UpdateFrustum last produced, biased, so it matches the
            // latest setters only after a culling test has run. The position goes out through
            // lightCol3EP with W set to 1.
            devMgr.EffectManager.Global.lightMatrixEP.SetValue(_lightMatrix);
        }

        public ulong GetLightCode()
        {
            return EffectCacheManager.Flags[(int)EffectCacheManager.Flag.ProjectLight];
        }
        #endregion

        #region ILightEx 成员

        public void SetColor(ref Vector3 color)
        {
            this.Color = color;
        }

        public Vector3 Color
        {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
            }
        }

        /// <summary>
        /// 设置远近裁剪
        /// </summary>
        /// <param name="nearRange">近处范围</param>
        /// <param name="farRange">远处范围</param>
        public void SetRange(float nearRange, float farRange)
        {
            // _range holds near in X, far in Y, angle in Z and aspect ratio in W, and is uploaded
            // whole. The radius computed here uses the current _cosHalfOutter, which stays zero
            // until SetAngleAndAspectRatio runs; that method recomputes the radius from _range.Y.
            _range.X = nearRange;
            _range.Y = farRange;
            //注意，需要更新半径,tan(a) = farRange / cosHalfOutter
            //1 + tan(a)^2 / (aspectRatio)^2 * (farRange ^ 2)= radius^2
            _radius = farRange / _cosHalfOutter;
            _frustumDirty = true;
        }

        /// <summary>
        /// 设置视角，长宽比
        /// </summary>
        /// <param name="angle">角度</param>
        /// <param name="aspectRatio">长宽比</param>
        public void SetAngleAndAspectRatio(float angle, float aspectRatio)
        {
            _range.Z = angle;
            _range.W = aspectRatio;
            float tanHalfOutter = (float)System.Math.Tan(angle * 0.5f);
            // Cosine between the light direction and the ray to a frustum corner, taking one
            // half-extent as tanHalfOutter and the other as tanHalfOutter / aspectRatio. An angle
            // of pi/2 and aspect 1 give tanHalfOutter 1 and a cosine of 1/sqrt(3), about 0.577;
            // with far range 10 the radius is about 17.3.
            _cosHalfOutter = 1.0f / (float)System.Math.Sqrt(((1.0f / (aspectRatio * aspectRatio)) + 1) * tanHalfOutter * tanHalfOutter + 1);
            //注意，需要更新半径,tan(a) = range.Y / cosHalfOutter
            //1 + tan(a)^2 / (aspectRatio)^2 * (farRange ^ 2)= radius^2
            _radius = _range.Y / _cosHalfOutter;
            _frustumDirty = true;
        }

        /// <summary>
        /// Defaults to 0.00008; ProjectLightCreator overwrites it from files of version 1.09 and
        /// later.
        /// </summary>
        public float DepthBias
        {
            get
            {
                return _depthBias;
            }
            set
            {
                _depthBias = value;
            }
        }

        public Texture2D Texture
        {
            get
            {
                return _texture;
            }
            set
            {
                _texture = value;
            }
        }

        /// <summary>
        /// 更新视锥
        /// </summary>
        private void UpdateFrustum()
        {
            // Lazy rebuild; a clean frustum returns at once.
            if (!this._frustumDirty)
            {
                return;
            }
            Matrix viewMat = new Matrix();
            // Places left, up and the negated direction in the columns, with the translation taken
            // from dot products, forming a right-handed view that looks along _direction.
            viewMat.M11 = _left.X;
            viewMat.M12 = _up.X;
            viewMat.M13 = -_direction.X;
            viewMat.M21 = _left.Y;
            viewMat.M22 = _up.Y;
            viewMat.M23 = -_direction.Y;
            viewMat.M31 = _left.Z;
            viewMat.M32 = _up.Z;
            viewMat.M33 = -_direction.Z;
            viewMat.M41 = -Vector3.Dot(_left, _position);
            viewMat.M42 = -Vector3.Dot(_up, _position);
            viewMat.M43 = Vector3.Dot(_direction, _position);
            viewMat.M14 = 0.0f;
            viewMat.M24 = 0.0f;
            viewMat.M34 = 0.0f;
            viewMat.M44 = 1.0f;
            // The near plane is the smaller of 0.05 and half the far range: a far range of 10
            // gives 0.05, and 0.06 gives 0.03.
            Matrix projMat = Math3D.MatrixPerspectiveFovRH(this._range.Z, this._range.W, 
                MathHelper.Min(0.05f, this._range.Y * 0.5f), this._range.Y);
            this._lightMatrix = viewMat * projMat;
            // Planes are extracted before the bias is applied, so culling uses the plain
            // view-projection while the uploaded matrix carries the bias.
            Math3D.FrustumFromViewProjMatrix(this._frustum, this._lightMatrix);

            //乘上偏移矩阵
            this._lightMatrix =  this._lightMatrix * Math3D.ProjectionBiasMatrix;
            this._frustumDirty = false;
        }
        #endregion
    }
}
