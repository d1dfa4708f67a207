/*
 * Holds the state of a directional light (a normalized direction, a position, a color and shadow
 * settings) and hands it out through the light interfaces. It reports no bounding sphere, and both
 * IsAffact overloads answer true for any sphere or box. DirectionalLightCreator is one shared
 * instance that makes new lights and fills them from a binary reader, setting the transform, the
 * color and, for newer files, the depth bias. Direction and position sit in the third and fourth
 * rows of a matrix, so the matrix GetTransform builds reads back through SetTransform to the same
 * direction and position.
 */
using System;

namespace Engine.Scene
{
    using com.talrerex.HurricaneXOL.Base;
    using com.talrerex.HurricaneXOL.Engine;

    using Engine.Base;
    using Engine.Device;

    using Microsoft.Xna.Framework;

    using Engine.Scene.Light;

    using Matrix = Microsoft.Xna.Framework.Matrix;
    using Vector3 = Microsoft.Xna.Framework.Vector3;

    public class DirectionalLight : ILightEx, IDirectionalLight
    {
        private bool _enableShadow;
        private Vector3 _position;
        private Vector3 _direction;
        private Vector4 _color;
        private float _shadowBias;
        private Matrix _shadowMatrix;

        public DirectionalLight()
        {
            this._color = Vector4.Zero;
            this._position = Vector3.Zero;
            // The default direction points down negative Z, and the color starts at zero in all
            // four components.
            this._direction = -Vector3.UnitZ;
        }

        public bool EnableShadow { get { return _enableShadow; } set { _enableShadow = value; } }

        public void Update(float deltaTime)
        {
        }

        public LightCategory GetCategory()
        {
            return LightCategory.LC_DIRECTIONAL;
        }

        public int GetDetailedTypeHandle()
        {
            return DirectionalLightCreator.Instance.DetailedTypeHandle;
        }

        /// <summary>
        /// Returns false with a zero sphere because this light has no bounded volume to report.
        /// </summary>
        public bool GetSphere(out Sphere sphere)
        {
            sphere.center = Vector3.Zero;
            sphere.radius = 0.0f;
            return false;
        }

        public bool IsAffact(Sphere sphere)
        {
            return true;
        }

        public bool IsAffact(AABB aabb)
        {
            return true;
        }

        /// <summary>
        /// Takes position from the translation row and direction from the third row, normalizing
        /// the direction so that a scaled transform still gives a unit vector.
        /// </summary>
        public void SetTransform(Matrix transform)
        {
            this._position.X = transform.M41;
            this._position.Y = transform.M42;
            this._position.Z = transform.M43;
            this._direction.X = transform.M31;
            this._direction.Y = transform.M32;
            this._direction.Z = transform.M33;
            this._direction.Normalize();
        }

        public void SetDirection(ref Vector3 dir)
        {
            this._direction = dir;
            this._direction.Normalize();
        }

        /// <summary>
        /// Builds an orthonormal basis around the direction. It starts from UnitX and switches to
        /// UnitY when UnitX is more than slightly aligned with the direction, then removes the
        /// direction's share so that up is perpendicular to it. Example: direction (1,0,0) has a
        /// dot of 1 with UnitX, so UnitY is used, its dot is 0, and up is (0,1,0).
        /// </summary>
        public Matrix GetTransform()
        {
            Vector3 up = Vector3.UnitX;
            float v = Vector3.Dot(up, _direction);
            if (Math.Abs(v) > 0.1f)
            {
                up = Vector3.UnitY;
                v = Vector3.Dot(up, this._direction);
            }

            up -= _direction * v;
            up.Normalize();

            // The rows are up, right, direction and position, with the last column zero and M44
            // set to 1. For direction (0,0,-1), up stays (1,0,0) and right is (0,-1,0).
            Vector3 right = Vector3.Cross(_direction, up);
            Matrix matrix;
            matrix.M11 = up.X;
            matrix.M12 = up.Y;
            matrix.M13 = up.Z;
            matrix.M21 = right.X;
            matrix.M22 = right.Y;
            matrix.M23 = right.Z;
            matrix.M31 = _direction.X;
            matrix.M32 = _direction.Y;
            matrix.M33 = _direction.Z;
            matrix.M41 = _position.X;
            matrix.M42 = _position.Y;
            matrix.M43 = _position.Z;
            matrix.M14 = matrix.M24 = matrix.M34 = 0.0f;
            matrix.M44 = 1.0f;

            return matrix;
        }

        /// <summary>
        /// Negates the direction so the vector points back toward the light, and w of 0 marks it as
        /// a direction rather than a point.
        /// </summary>
        public void GetLightVector(ref Vector4 vec)
        {
            vec = new Vector4(-_direction.X, -_direction.Y, -_direction.Z, 0.0f);
        }

        public void GetLightColor(ref Vector4 color)
        {
            color = _color;
        }

        public void GetLightRange(ref float nearRange, ref float farRange)
        {
            nearRange = 1.0f;
            farRange = 2.0f;
        }

        public void UploadParameters(DeviceManager devMgr)
        {
            return;
        }

        public UInt64 GetLightCode()
        {
            return 0UL;
        }

        public void GetDirection(out Vector3 dir)
        {
            dir = _direction;
        }

        /// <summary>
        /// _shadowMatrix goes by ref to the LisPSM calculation to be filled, so ShadowMatrix
        /// returns whatever was last stored there, an all-zero matrix before the first call.
        /// </summary>
        public void UpdateShadowMatrix(ViewState viewState, LisPSM lisPSM)
        {
            lisPSM.CalculateShadowMatrix(viewState, ref this._direction, ref this._shadowMatrix);
        }

        public Matrix ShadowMatrix
        {
            get
            {
                return this._shadowMatrix;
            }
        }

        public float DepthBias
        {
            get
            {
                return this._shadowBias;
            }
            set
            {
                this._shadowBias = value;
            }
        }
        
        /// <summary>
        /// Only the first three components change, so W keeps its constructed value of zero.
        /// </summary>
        public void SetColor(ref Vector3 color)
        {
            this._color.X = color.X;
            this._color.Y = color.Y;
            this._color.Z = color.Z;
        }
    }

    public class DirectionalLightCreator : ILightCreator
    {
        /// <summary>
        /// Created once when the type is first used, and the private constructor keeps it the only
        /// instance.
        /// </summary>
        private static DirectionalLightCreator _instance = new DirectionalLightCreator();
        private int _detailedTypeHandle;

        public static DirectionalLightCreator Instance
        {
            get
            {
                return _instance;
            }
        }

        private DirectionalLightCreator() { }

        public ILight Create(ResourceManager resMgr)
        {
            return new DirectionalLight();
        }

        /// <summary>
        /// Reads a matrix, then a color vector, then a single depth bias only when fileVersion is
        /// at least 1.1, and the stream must match that order. Older files leave DepthBias at its
        /// default of 0. The light passed in is expected to be a DirectionalLight, as made by
        /// Create.
        /// </summary>
        public bool LoadLightData(System.IO.BinaryReader reader, ILight light, ResourceManager resMgr, float fileVersion)
        {
            DirectionalLight dl = light as DirectionalLight;
            Matrix transform;
            A3DFile.ReadMatrix(out transform, reader);
            Vector3 color;
            A3DFile.ReadVector3(out color, reader);

            dl.SetTransform(transform);
            dl.SetColor(ref color);

            if (fileVersion >= 1.1f)
            {
                float depthBias = reader.ReadSingle();
                dl.DepthBias = depthBias;
            }

            return true;
        }

        /// <summary>
        /// Stays 0 until assigned, and each DirectionalLight reports it through
        /// GetDetailedTypeHandle.
        /// </summary>
        public int DetailedTypeHandle { get { return _detailedTypeHandle; } set { _detailedTypeHandle = value; } }
    }
}
