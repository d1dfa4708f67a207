/*
 * Models a point-category light that carries an orientation and a cube texture, along with a
 * singleton that creates such lights and reads them from a binary stream. Placement is stored as a
 * position plus three unit axes taken from a transform's rows, and GetTransform rebuilds the
 * matrix from them. Culling uses a sphere of the far range and, for boxes, a cube of 1.5 times the
 * far range around the position. UploadParameters sends the axes, position, ranges, texture and
 * color to the shared effect globals. LoadLightData reads its fields in a fixed order and passes
 * them through the light's setters.
 */
using System;
using Engine.Device;
using Engine.Base;
using System.IO;
using com.talrerex.HurricaneXOL.Base;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using com.talrerex.HurricaneXOL.Engine;

namespace Engine.Scene
{
    /// <summary>
    /// Starts at the origin with identity axes, black color, near 0 and far 20.
    /// </summary>
    public class CubeLight : Light.ILightEx
    {
        private Vector3 _position;
        private Vector3 _dir;
        private Vector3 _left;
        private Vector3 _up;
        private Vector3 _color;
        private float _nearRange;
        private float _farRange;
        private TextureCube _cubeTex;

        public CubeLight()
        {
            _position = Vector3.Zero;
            _left = Vector3.UnitX;
            _up = Vector3.UnitY;
            _dir = Vector3.UnitZ;
            _color = Vector3.Zero;
            _nearRange = 0.0f;
            _farRange = 20.0f;
            _cubeTex = null;
        }

        #region ILightEx Members

        /// <summary>
        /// Shadows stay off: the getter returns false and the setter does nothing.
        /// </summary>
        public bool EnableShadow
        {
            get { return false; }
            set { }
        }

        #endregion

        #region ILight Members

        public void Update(float deltaTime)
        {
        }

        public LightCategory GetCategory()
        {
            return LightCategory.POINT;
        }

        public int GetDetailedTypeHandle()
        {
            return CubeLightCreator.Instance.DetailedTypeHandle;
        }

        public bool GetSphere(out Sphere sphere)
        {
            // The bounding sphere is the far range around the position, and the method always
            // reports success.
            sphere.center = _position;
            sphere.radius = _farRange;
            return true;
        }

        public bool IsAffact(Sphere sphere)
        {
            Vector3 diff = sphere.center - _position;
            // Squared distances avoid a square root: far 20 and a sphere of radius 5 at distance
            // 24 give 576 < 625, so it counts; exact contact does not.
            return (Vector3.Dot(diff, diff) < (_farRange + sphere.radius) * (_farRange + sphere.radius));
        }

        public bool IsAffact(AABB aabb)
        {
            // The box has a half-extent of 1.5 times the far range, so far 20 covers position ±30
            // on each axis, wider than the light's sphere.
            AABB aabb0 = new AABB();
            aabb0.max = _position;
            aabb0.max.X += _farRange * 1.5f;
            aabb0.max.Y += _farRange * 1.5f;
            aabb0.max.Z += _farRange * 1.5f;
            aabb0.min = _position;
            aabb0.min.X -= _farRange * 1.5f;
            aabb0.min.Y -= _farRange * 1.5f;
            aabb0.min.Z -= _farRange * 1.5f;
            return Math3D.AABBIntersectTest(aabb, aabb0);
        }

        public void SetTransform(Matrix transform)
        {
            // Rows 1 to 3 give the axes and row 4 the translation; normalizing drops any scale, so
            // GetTransform returns unit axes.
            _position = new Vector3(transform.M41, transform.M42, transform.M43);
            _left = new Vector3(transform.M11, transform.M12, transform.M13);
            _up = new Vector3(transform.M21, transform.M22, transform.M23);
            _dir = new Vector3(transform.M31, transform.M32, transform.M33);
            _left.Normalize();
            _up.Normalize();
            _dir.Normalize();
        }

        public Matrix GetTransform()
        {
            // Every matrix field is assigned, which the compiler needs before an uninitialized
            // struct local can be returned.
            Matrix ret;
            ret.M11 = _left.X;
            ret.M12 = _left.Y;
            ret.M13 = _left.Z;
            ret.M21 = _up.X;
            ret.M22 = _up.Y;
            ret.M23 = _up.Z;
            ret.M31 = _dir.X;
            ret.M32 = _dir.Y;
            ret.M33 = _dir.Z;
            ret.M41 = _position.X;
            ret.M42 = _position.Y;
            ret.M43 = _position.Z;
            ret.M14 = ret.M24 = ret.M34 = 0f;
            ret.M44 = 1f;
            return ret;
        }

        /// <summary>
        /// The three getters leave their ref arguments unchanged; this light's values reach the
        /// effect through UploadParameters.
        /// </summary>
        public void GetLightVector(ref Vector4 vec)
        {
        }

        public void GetLightColor(ref Vector4 color)
        {
        }

        public void GetLightRange(ref float nearRange, ref float farRange)
        {
        }

        public void UploadParameters(DeviceManager devMgr)
        {
            // The axes go into lightCol0 to lightCol2 and the position into lightCol3, each with w
            // set to 1; the range vector carries near in x and far in y.
            devMgr.EffectManager.Global.lightCol0EP.SetValue(new Vector4(_left.X, _left.Y, _left.Z, 1.0f));
            devMgr.EffectManager.Global.lightCol1EP.SetValue(new Vector4(_up.X, _up.Y, _up.Z, 1.0f));
            devMgr.EffectManager.Global.lightCol2EP.SetValue(new Vector4(_dir.X, _dir.Y, _dir.Z, 1.0f));
            devMgr.EffectManager.Global.lightCol3EP.SetValue(new Vector4(_position.X, _position.Y, _position.Z, 1.0f));
            devMgr.EffectManager.Global.lightRangeEP.SetValue(new Vector4(_nearRange, _farRange, 0f, 0f));
            devMgr.EffectManager.Global.lightTextureEP.SetValue(_cubeTex);
            devMgr.EffectManager.Global.lightColorEP.SetValue(new Vector4(_color.X, _color.Y, _color.Z, 1.0f));
        }

        public ulong GetLightCode()
        {
            // Returns the CubeLight entry from EffectCacheManager.Flags.
            return EffectCacheManager.Flags[(int)EffectCacheManager.Flag.CubeLight];
        }
        #endregion

        #region ILightEx Members

        public void SetColor(ref Vector3 color)
        {
            this.Color = color;
        }

        public Vector3 Color
        {
            get { return _color; }
            set { _color = value; }
        }

        /// <summary>
        /// Both values are stored as given, with no ordering or range check.
        /// </summary>
        public void SetRange(float nearRange, float farRange)
        {
            _nearRange = nearRange;
            _farRange = farRange;
        }

        public TextureCube Texture
        {
            get { return _cubeTex; }
            set { _cubeTex = value; }
        }

        #endregion
    }
    /// <summary>
    /// A singleton: the constructor is private and Instance returns the one object;
    /// DetailedTypeHandle stays 0 until it is set through the property.
    /// </summary>
    public class CubeLightCreator : ILightCreator
    {
        private int _detailedTypeHandle = 0;

        private CubeLightCreator() { }
        private static CubeLightCreator _instance = new CubeLightCreator();

        public static CubeLightCreator Instance { get { return CubeLightCreator._instance; } }
        #region ILightCreator Members

        public ILight Create(ResourceManager resMgr)
        {
            return new CubeLight();
        }

        public bool LoadLightData(BinaryReader reader, ILight light, ResourceManager resMgr, float fileVersion)
        {
            // The light passed in must be a CubeLight, such as one made by Create.
            CubeLight cubeLight = light as CubeLight;

            // The read order is fixed: matrix, color, near, far, then the texture name; the method
            // always reports success.
            Matrix trans; A3DFile.ReadMatrix(out trans, reader);
            Vector3 color;
            A3DFile.ReadVector3(out color, reader);
            float nearRange = reader.ReadSingle();
            float farRange = reader.ReadSingle();
            string name = A3DFile.ReadString(reader);

            cubeLight.SetTransform(trans);
            cubeLight.Color = color;
            cubeLight.SetRange(nearRange, farRange);
            // The cube texture is looked up by name through the resource manager.
            cubeLight.Texture = resMgr.GetTextureCubeByName(name, true);
            return true;
        }

        public int DetailedTypeHandle
        {
            get { return _detailedTypeHandle; }
            set { _detailedTypeHandle = value; }
        }

        #endregion
    }

}
