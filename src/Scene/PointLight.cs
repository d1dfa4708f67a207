/*
 * Models a point light by its position, color and a near and far range; the far range is the
 * radius for its bounding sphere and its reach tests. Transforms are reduced to their translation,
 * so rotation and scale are not kept. Shadows stay off, the light code is 0, and Update and
 * UploadParameters do nothing. PointLightCreator fills the light from file data and provides its
 * detailed type handle.
 */
using Microsoft.Xna.Framework;

using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;

namespace Engine.Scene
{
    public class PointLight : Light.ILightEx
    {
        private Vector3 _position;
        private Vector3 _color;
        private float _nearRange;
        private float _farRange;

        public bool EnableShadow
        {
            set
            {
            }
            get
            {
                return false;
            }
        }

        public void Update(float deltaTime)
        {
        }

        public LightCategory GetCategory()
        {
            return LightCategory.POINT;
        }

        public int GetDetailedTypeHandle()
        {
            return PointLightCreator.Instance.DetailedTypeHandle;
        }

        public bool GetSphere(out Sphere sphere)
        {
            sphere.center = _position;
            sphere.radius = _farRange;
            return true;
        }

        /// <summary>
        /// Compares squared distances to avoid a square root, with a strict comparison. For a light
        /// at the origin with far range 20 and a sphere of radius 5 at (25,0,0), 625 is not less
        /// than 625, so touching spheres do not count.
        /// </summary>
        public bool IsAffact(Sphere sphere)
        {
            Vector3 dis = sphere.center - _position;
            return Vector3.Dot(dis, dis) < (_farRange + sphere.radius) * (_farRange + sphere.radius);
        }

        /// <summary>
        /// Tests against a cube of half-size FarRange around the light, so boxes near the cube's
        /// corners, outside the sphere of reach, also count as affected.
        /// </summary>
        public bool IsAffact(AABB aabb)
        {
            AABB lightAABB = new AABB();
            lightAABB.max = _position;
            lightAABB.max.X += _farRange;
            lightAABB.max.Y += _farRange;
            lightAABB.max.Z += _farRange;

            lightAABB.min = _position;
            lightAABB.min.X -= _farRange;
            lightAABB.min.Y -= _farRange;
            lightAABB.min.Z -= _farRange;

            return Math3D.AABBIntersectTest(aabb, lightAABB);        
        }

        public void SetTransform(Matrix transform)
        {
            // XNA matrices hold the translation in the fourth row.
            _position.X = transform.M41;
            _position.Y = transform.M42;
            _position.Z = transform.M43;
        }

        public Matrix GetTransform()
        {
            Matrix transform = Matrix.Identity;
            transform.M41 = _position.X;
            transform.M42 = _position.Y;
            transform.M43 = _position.Z;

            return transform;
        }
        public void GetLightVector(ref Vector4 vec)
        {
            // W of 1 marks the vector as a position.
            vec = new Vector4(_position.X, _position.Y, _position.Z, 1.0f);
        }

        public void GetLightColor(ref Vector4 color)
        {
            color = new Vector4(_color.X, _color.Y, _color.Z, 1.0f);
        }

        public void GetLightRange(ref float nearRange, ref float farRange)
        {
            nearRange = _nearRange;
            farRange = _farRange;
        }

        public void UploadParameters(Device.DeviceManager devMgr)
        {
        }

        public ulong GetLightCode()
        {
            return 0UL;
        }

        public PointLight()
        {
            _color = Vector3.Zero;
            _position = Vector3.Zero;
            _nearRange = 0;
            // A new light is black with a far range of 20 until data is loaded.
            _farRange = 20.0f;
        }

        public void SetColor(ref Vector3 color)
        {
            Color = color;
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

        public float NearRange
        {
            get
            {
                return _nearRange;
            }
            set
            {
                _nearRange = value;
            }
        }

        public float FarRange
        {
            get
            {
                return _farRange;
            }
            set
            {
                _farRange = value;
            }
        }
    }
}
