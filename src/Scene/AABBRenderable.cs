/*
 * Draws an axis-aligned box as a wireframe of its twelve edges, using a helper material. SetAABB
 * stores the corners and rebuilds an eight-vertex, 24-index line list. Render then submits that
 * mesh to the pipeline as a single static mesh task with an identity transform, because the
 * vertices are already in world coordinates. The bounds queries answer from the same corners, and
 * most other renderable members return fixed values or ignore their input.
 */
using System;
using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Engine.Device;
using Engine.Base;

namespace Engine.Scene
{
    public class AABBRenderable: IRenderable
    {
        private Vector3 _min;
        private Vector3 _max;
        /// <summary>
        /// Created by SetAABB; Render passes it on as it is, so SetAABB has to run before the first
        /// render.
        /// </summary>
        private SimpleMesh _mesh;
        private Material2 _material;

        public AABBRenderable(ResourceManager resMgr)
        {
            // The material is loaded once here and reused for every box shape.
            _material = resMgr.CreateMaterialByName("data/materials/Common/m_helper_1");
        }

        public void SetAABB(Vector3 min, Vector3 max)
        {
            _min = min;
            _max = max;
            
            ReInitMesh();
        }

        /// <summary>
        /// Builds a new mesh on each call rather than editing the previous one, with a single
        /// float3 position channel.
        /// </summary>
        private void ReInitMesh()
        {
            VertexFormat format = new VertexFormat();
            format.vertDescs = new VertexDesc[1];
            format.vertDescs[0] = new VertexDesc(
                VertexDataSemantic.POSITION, VertexDataType.FLOAT3);

            _mesh = new SimpleMesh(
                PrimitiveType.LineList,
                format,
                8, 24);

            // Corner i takes max on Y when bit 0 is set, max on X when bit 1 is set and max on Z
            // when bit 2 is set. For example, corner 6 (binary 110) is (max.X, min.Y, max.Z).
            Vector3[] points = new Vector3[8];
            points[0] = new Vector3(_min.X, _min.Y, _min.Z);
            points[1] = new Vector3(_min.X, _max.Y, _min.Z);
            points[2] = new Vector3(_max.X, _min.Y, _min.Z);
            points[3] = new Vector3(_max.X, _max.Y, _min.Z);

            points[4] = new Vector3(_min.X, _min.Y, _max.Z);
            points[5] = new Vector3(_min.X, _max.Y, _max.Z);
            points[6] = new Vector3(_max.X, _min.Y, _max.Z);
            points[7] = new Vector3(_max.X, _max.Y, _max.Z);
            
            // Eight vertices of 12 bytes each, so this comes to 8.
            int numPoints = _mesh.Channels[0].data.Length / (3 * sizeof(float));
            for (int i = 0; i < numPoints; ++i)
            {
                // Each coordinate is copied as its four bytes in machine byte order: X at offset
                // 0, Y at 4 and Z at 8 within the vertex's 12-byte slot.
                byte[] x = BitConverter.GetBytes(points[i].X);
                byte[] y = BitConverter.GetBytes(points[i].Y);
                byte[] z = BitConverter.GetBytes(points[i].Z);

                for (int n = 0; n < sizeof(float); ++n)
                {
                    _mesh.Channels[0].data[12 * i + 0 + n] = x[n];
                    _mesh.Channels[0].data[12 * i + 0 + sizeof(float) + n] = y[n];
                    _mesh.Channels[0].data[12 * i + 0 + 2 * sizeof(float) + n] = z[n];
                }
            }

            // Each pair of indices is one edge joining two corners whose numbers differ in a
            // single bit. Together the pairs give all 12 edges of the box: 0-1, 0-2, 0-4, 1-3,
            // 1-5, 2-3, 2-6, 4-5, 4-6, 5-7, 6-7 and 3-7.
            _mesh.Indices[0] = Convert.ToUInt16(0);
            _mesh.Indices[1] = Convert.ToUInt16(1);

            _mesh.Indices[2] = Convert.ToUInt16(0);
            _mesh.Indices[3] = Convert.ToUInt16(2);

            _mesh.Indices[4] = Convert.ToUInt16(0);
            _mesh.Indices[5] = Convert.ToUInt16(4);

            _mesh.Indices[6] = Convert.ToUInt16(1);
            _mesh.Indices[7] = Convert.ToUInt16(3);

            _mesh.Indices[8] = Convert.ToUInt16(1);
            _mesh.Indices[9] = Convert.ToUInt16(5);

            _mesh.Indices[10] = Convert.ToUInt16(2);
            _mesh.Indices[11] = Convert.ToUInt16(3);

            _mesh.Indices[12] = Convert.ToUInt16(2);
            _mesh.Indices[13] = Convert.ToUInt16(6);

            _mesh.Indices[14] = Convert.ToUInt16(4);
            _mesh.Indices[15] = Convert.ToUInt16(5);

            _mesh.Indices[16] = Convert.ToUInt16(4);
            _mesh.Indices[17] = Convert.ToUInt16(6);

            _mesh.Indices[18] = Convert.ToUInt16(5);
            _mesh.Indices[19] = Convert.ToUInt16(7);

            _mesh.Indices[20] = Convert.ToUInt16(6);
            _mesh.Indices[21] = Convert.ToUInt16(7);

            _mesh.Indices[22] = Convert.ToUInt16(3);
            _mesh.Indices[23] = Convert.ToUInt16(7);
        }

        #region IRenderable 成员

        /// <summary>
        /// Encloses the box in a sphere: the center is the midpoint and the radius is half the
        /// diagonal. For min (0,0,0) and max (2,2,1) the diagonal is 3, so the radius is 1.5 around
        /// (1,1,0.5).
        /// </summary>
        public void GetSphere(out Sphere sphere)
        {
            sphere.center = (_min + _max) * 0.5f;
            float length = (_max - _min).Length();
            sphere.radius = length*0.5f;
        }

        public void GetAABB(out AABB aabb)
        {
            aabb.min = _min;
            aabb.max = _max;
        }

        //渲染属性通道控制
        public IAvatar Avatar
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// Fixed sort layer of 100; the setter ignores its value.
        /// </summary>
        public int SortLayer
        {
            get
            {
                return 100;
            }
            set
            {
                // 不设置
            }
        }

        public bool CastShadow
        {
            get
            {
                return false;
            }
            set
            {
                // 什么都不做
            }
        }

        /// <summary>
        /// Always reports enabled; SetEnable below doesn't change that.
        /// </summary>
        public bool IsEnabled()
        {
            return true;
        }

        public void SetEnable(bool enable)
        {
        }

        public bool ContainsLitable()
        {
            return false;
        }

        public bool ContainsScreenRefraction()
        {
            return false;
        }

        public bool ContainsOpaque()
        {
            // The visibility system draws only what holds opaque or translucent parts.
            return true;
        }

        public bool ContainsTranslucent()
        {
            return false;
        }

        public bool ContainsAlphaTest()
        {
            return false;
        }

        public bool NeedScreenDepth()
        {
            return false;
        }

        public void SetUserInstanceData(ref Vector4 userInstanceData)
        {
        }

        /// <summary>
        /// The transform is ignored and GetTransform reports identity, since the box corners are
        /// placed in world space directly.
        /// </summary>
        public void SetTransform(Matrix transform)
        {
        }

        public Matrix GetTransform()
        {
            return Matrix.Identity;
        }

        public void SetAdditionalMtl(int index, bool enable)
        {
        }
        public void AddAdditionalMtl(int index, Material2 mtl)
        {
        }
        public bool GetAdditionalMtlEnable(int index)
        {
            return false;
        }
        public void SetAdditionalMtlEnable(int index, bool enable)
        {
        }

        /// <summary>
        /// Always adds exactly one task and returns true; the render flags and LOD adjustment are
        /// not consulted.
        /// </summary>
        public bool Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState,
        //渲染时的控制
        UInt64 renderFlags, int renderPassType, Material2.ContextType contextType,
        Material2.ContextBase context, LODAdjustment lodAdjust)
        {
            Matrix trans = Matrix.Identity;
            Vector4 userInstanceData = Vector4.One;

            pipeline.Add(StaticMeshRenderableCreator.Instance.NewTask(
                _material, 0f, 0, renderPassType, ref trans,
                _mesh, ref userInstanceData, contextType, context));

            return true;
        }

        public void UpdateRenderData(ref ViewState viewState)
        {
        }

        public void Update(float deltaTime)
        {
        }


        /// <summary>
        /// The box has no attach points, so this and the index-based queries below return defaults.
        /// </summary>
        public int GetAttachPointNum()
        {
            return 0;
        }

        public string GetAttachPointName(int index)
        {
            return null;
        }

        public int GetAttachPointID(int index)
        {
            return 0;
        }

        public Matrix GetAttachPointGlobalTransform(int index)
        {
            return Matrix.Identity;
        }

        public void Evaluate()
        {
        }

        public void Freeze(bool freeze)
        {
        }

        public bool IsFreezed()
        {
            return false;
        }

        #endregion
    }
}
