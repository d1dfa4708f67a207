/*
 * A single camera- or transform-oriented sprite that records per-instance state and, when drawn,
 * submits a render task built by BillboardRenderableCreator. SetTransform and Update feed it
 * position and scale. Render picks up and right axes according to the template's facing type.
 * UpdateRenderData computes screen-space quad axes from angle, velocity and size. An optional tail
 * keeps recent positions (and directions, when not view-aligned) in a ring buffer filled through
 * Record and passed to the task. Bounds are recomputed lazily through a dirty flag set whenever
 * the transform or tail changes.
 */
using System;

using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Base;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Engine.Base;
using Engine.Device;

namespace Engine.Scene
{
    public class BillboardRenderable : IRenderable
    {
        /// <summary>
        /// Per-instance values passed to the render task. pos and prevPos give the motion direction
        /// used by velocity facing and orientToVelocity.
        /// </summary>
        public class BillboardData
        {
            public Vector3  pos;
			public Vector3 prevPos;
            public Vector4  color;
            public Vector4  sizeOffset; // x = sizeX,  y = sizeY, z = u offset, w = v offset
            public Single   angle;
            public Vector2  xAxis;      // non normalized screen space x axis.
            public Vector2  yAxis;      // non normalized screen space y axis.
            public Vector3  up;
            public Vector3  right;

        }

        /// <summary>
        /// Shared tail settings. tailLength sets the ring buffer size and must be above 1. When
        /// viewAlign is false, each point also stores a direction, and its position is pushed
        /// recordOffset along that direction.
        /// </summary>
        public class TailTemplateData : UniqueObject
        {
            public Boolean viewAlign = true;         
         
            public Int32   tailLength;
            public Vector2  uvTile;
            public Int32   sliceNum;
            public Single  attenuation;
            public Single  recordOffset;
        }

        public class TemplateData : UniqueObject
        {
            public Single  defaultWidth;
            public Single  defaultHeight;         
            public Single  defaultRadius;

            public EBillboardFacing  facingType;
            public Boolean            accurateFacing;
            public Vector3           upAxis;
            // if true, orient to align its velocity after align to camera.
            public Boolean            orientToVelocity;

            public Int32             row;
            public Int32             col;
            public Int32             frames;

            public Single            centerOffsetX;
            public Single            centerOffsetY;

            public UInt64            flags;
            public Material2          material;
			public Texture2D		texture;
            public BlendMode         blend;
			public bool				softEdge;
			public float				softScale;
			public float				softContrast;

            public enum EBillboardFacing
            {
                BillboardFacing_Camera,
                BillboardFacing_Free,
                BillboardFacing_Velocity,
                BillboardFacing_OrientAxis
            }

            public enum BlendMode
            {
                Translucent,
                TranslucentAdd,
                Add,
                Modulate,
                Subtract,
                OpaqueEmissiveAlphaTest
            }
        }

        private Int32  _frame;
        private Int32  _sortLayer;
        private Boolean _freezed = true;
        private Boolean _enabled = true;
        private Single  _scale;
        private TemplateData _data;
        private TailTemplateData _tailTemplate;
        /// <summary>
        /// Ring buffers indexed by _head (newest point) and _tail (oldest). The direction pool is
        /// allocated only for templates that are not view-aligned.
        /// </summary>
        private Vector3[] _tailPool;
        private Vector3[] _tailDirPool;
        
        private Int32    _head;      // -1 tail empty.
        private Int32    _tail;      // -1 tail empty.



        private BillboardData _instance;
        private UInt64 _mtlFlags;

        private Matrix _globalTransform;

        private static Single accTime;

        /// <summary>
        /// Set by transform and tail changes. ComputeBound clears it, so the sphere and box are
        /// rebuilt only when read after a change.
        /// </summary>
        private Boolean _boundDirty;
        private Sphere _sphere;
        private AABB _aabb;


        /// <summary>
        /// The quad starts at the template's default size, white, unrotated, on frame 0. The
        /// material flags are cached so the Contains* queries don't need the material.
        /// </summary>
        public BillboardRenderable(TemplateData data)
        {
            _frame = 0;
            _sortLayer = 0;           
            _data = data;
            _boundDirty = true;

            _globalTransform = Matrix.Identity;

            _enabled = true;
            _freezed = false;
            _instance = new BillboardData();
            _instance.color = new Vector4(1.0f,1.0f,1.0f,1.0f);
            _instance.angle = 0.0f;
            _instance.sizeOffset = new Vector4(_data.defaultWidth,_data.defaultHeight,0,0);
            _instance.xAxis = Vector2.UnitX * _data.defaultWidth;
            _instance.yAxis = Vector2.UnitY * _data.defaultHeight;

            SetFrame(0);
            CheckMaterials();
        }


        /// <summary>
        /// The frame is clamped to [0, frames-1], then turned into atlas UV offsets. Example: col
        /// 4, row 2, frame 6 gives Z = (6 % 4)/4 = 0.5 and W = (6 / 4 in integers = 1)/2 = 0.5.
        /// </summary>
        public void SetFrame(Int32 frame)
        {
            _frame = Math.Max(0, Math.Min(_data.frames - 1, frame));            
            _instance.sizeOffset.Z = _frame % _data.col/(float)_data.col;
            _instance.sizeOffset.W = _frame / _data.col/(float)_data.row;
        }

        /// <summary>
        /// Overrides the offsets that SetFrame derived. _frame is left unchanged.
        /// </summary>
        public void SetUVOffset(Single offsetU,Single offsetV)
        {
            _instance.sizeOffset.Z = offsetU;
            _instance.sizeOffset.W = offsetV;
        }

        public Int32 GetFrame()
        {
            return _frame;
        }


        public void SetAngle(Single angle)
        {
            _instance.angle = angle;
        }


        public Single GetAngle()
        {
            return _instance.angle;
        }

        public void SetEnable(Boolean enable)
        {
            _enabled = enable;
        }

        public Boolean IsEnabled()
        {
            return _enabled;
        }

        /// <summary>
        /// Both bound getters refresh the cached bounds first, so they reflect the latest
        /// transform.
        /// </summary>
        public void GetSphere(out Sphere sphere)
        {
            ComputeBound();
            sphere = _sphere;
        }

        public void GetAABB(out AABB aabb)
        {
            ComputeBound();
            aabb = _aabb;
        }
        #region IRenderable Members


        public Int32 SortLayer
        {
		    get
            {
                return _sortLayer;
            }
		    set
            {
                _sortLayer = value;
            }
        }

        public Boolean CastShadow
        {
            get
            {
                return false;
            }
            set
            {

            }
        }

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
        /// Answered from the flags cached by CheckMaterials. A change to the material is not seen
        /// until CheckMaterials runs again.
        /// </summary>
        public Boolean ContainsLitable()
        {
            return (_mtlFlags & (UInt64)Material2.PropertyFlag.PF_LITABLE) != 0;
        }

        public Boolean ContainsScreenRefraction()
        {
            return (_mtlFlags & (UInt64)Material2.PropertyFlag.PF_TRANSLUCENT_REFRACTION) != 0;
        }


        /// <summary>
        /// Blend mode alone decides the pass. OpaqueEmissiveAlphaTest counts as opaque and
        /// alpha-tested, and every other mode counts as translucent.
        /// </summary>
        public Boolean ContainsTranslucent()
        {
            return !(_data.blend == TemplateData.BlendMode.OpaqueEmissiveAlphaTest);
        }

        public Boolean ContainsOpaque()
        {
            return _data.blend == TemplateData.BlendMode.OpaqueEmissiveAlphaTest;
        }

        public Boolean ContainsAlphaTest() 
        {
            return _data.blend == TemplateData.BlendMode.OpaqueEmissiveAlphaTest;
        }

	    /// <summary>
	    /// Soft edges fade against scene depth, so they need the screen depth buffer.
	    /// </summary>
	    public Boolean NeedScreenDepth()
	    {
			return _data.softEdge;
	    }

        /// <summary>
        /// Resets the cache before reading, so removing the material clears all flags.
        /// </summary>
        public void CheckMaterials()
        {
            if (_data == null) return;
            _mtlFlags = 0;
            Material2 mtl = _data.material;
            if (mtl == null) return;
            _mtlFlags |= mtl.Flags;
        }       
      
        public void SetAdditionalMtl(Int32 index, Boolean enable)
        {
        }

        public void AddAdditionalMtl(Int32 index, Material2 addMtl)
        {           
        }       

        public Boolean GetAdditionalMtlEnable(Int32 index)
        {
            return false;
        }

        public void SetAdditionalMtlEnable(Int32 index, Boolean enable)
        {
        }

        /// <summary>
        /// Returns false when skipped, either by flag filtering or by an empty tail, and true once
        /// a task is added to the pipeline.
        /// </summary>
        public Boolean Render(RenderPipeline pipeline, DeviceManager devMgr, ViewState viewState, UInt64 renderFlags, Int32 renderPassType, Material2.ContextType contextType, Material2.ContextBase context, LODAdjustment lodAdjust)
        {            
            // Keeps the low four bits of renderFlags and inverts them. Example: renderFlags 5
            // (0101) becomes 10 (1010). A billboard whose flags share any bit with the result is
            // skipped, so it draws only when all of its low four flag bits are set in renderFlags.
            renderFlags = 15 - (15 & renderFlags);
            if ((renderFlags & _data.flags) != 0)
                return false;

            // Frustum plane 1 supplies the depth key. Translucent billboards are sorted by their
            // signed distance to it, and opaque ones get 0.
            Plane plane = viewState.frustum[1];
            Material2 material = null;
            if (_data.material != null)
                material = _data.material;

            Vector3 up;
            Vector3 right;
            Vector3 toEye = new Vector3();

            switch (_data.facingType)
            {
                case TemplateData.EBillboardFacing.BillboardFacing_Camera:
                    {
                        // Accurate facing builds the basis toward the eye from each billboard's
                        // own position. The fast path shares the view direction and view up across
                        // all billboards, so no per-instance normalization is needed.
                        if (_data.accurateFacing)
                        {
                            toEye = viewState.eye - _instance.pos;                          
                            toEye.Normalize();
                            right = Vector3.Cross(viewState.up,toEye);                           
                            right.Normalize();
                            up = Vector3.Cross(toEye,right);                           
                        }
                        else
                        {
                            right = Vector3.Cross(viewState.up,-viewState.dir);                          
                            right.Normalize();
                            up = viewState.up;
                        }

                    }
                    break;

                case TemplateData.EBillboardFacing.BillboardFacing_Free:

                    {
                        up = _globalTransform.Up;
                        up.Normalize();
                        right = _globalTransform.Right;                      
                        right.Normalize();
                    }                    
                    break;

                // Faces along the last movement between prevPos and pos. Update changes prevPos
                // only when the position actually changes.
                case TemplateData.EBillboardFacing.BillboardFacing_Velocity:
                    {
                       toEye = _instance.pos - _instance.prevPos;                      
                       toEye.Normalize();                          
                       right = Vector3.Cross(viewState.up,toEye);                         
                       right.Normalize();
                       up = Vector3.Cross(toEye,right);                        
                    }
                    break;

                // The up axis stays fixed to the template's upAxis, and only right turns toward
                // the viewer. up is not normalized here.
                case TemplateData.EBillboardFacing.BillboardFacing_OrientAxis:
                    {
                      
                        up = _data.upAxis;
                        if (_data.accurateFacing)
                        {
                            toEye = viewState.eye - _instance.pos;
                            toEye.Normalize();
                            right = Vector3.Cross(up, toEye);
                            right.Normalize();                           
                        }
                        else
                        {
							right = Vector3.Cross(up, -viewState.dir);
                            right.Normalize();
                        }
                    }
                    break;

                default:
                    right = Vector3.Zero;
                    up = Vector3.Zero;
                    break;
            }
            _instance.up = up;
            _instance.right = right;

          

            if (_tailTemplate != null)
            {
                // A tail with head equal to tail holds at most one point. That includes the reset
                // state of -1 and -1, and nothing is drawn then.
                if (_head == _tail){
                    return false;                    
                }                             
                ComputeBound();
                // The tail task receives the view's up and direction, not the computed axes. Those
                // axes are still stored on the instance through up and right.
                pipeline.Add(BillboardRenderableCreator.Instance.NewTask(_data, _instance, _tailTemplate, _tailPool, _tailDirPool,_head,_tail, ref viewState.up,ref viewState.dir, material, ContainsTranslucent() ? Math3D.PlaneSignedDistance(ref plane,ref _instance.pos) : 0.0f, _sortLayer, renderPassType, contextType, context));
            }
            else
            {
                ComputeBound();
                pipeline.Add(BillboardRenderableCreator.Instance.NewTask(_data, _instance, null, null, null,0,0, ref up, ref right, material, ContainsTranslucent() ? Math3D.PlaneSignedDistance(ref plane, ref _instance.pos) : 0.0f, _sortLayer, renderPassType, contextType, context));
            }
            return true;
        }

        public void SetUserInstanceData(ref Vector4 userInstanceData)
        {
            _instance.color = userInstanceData;
        }

        /// <summary>
        /// Rebuilds the screen-space quad axes. The default is an axis-aligned quad. Velocity
        /// orientation can turn it, and a non-zero angle replaces that direction. The axes are then
        /// scaled to size. Example: angle 0 with no velocity gives xAxis (width,0) and yAxis
        /// (0,height).
        /// </summary>
        public void SetVertices(TemplateData templateData, ref ViewState viewState)
        {
            _instance.xAxis = Vector2.UnitX;
            _instance.yAxis = Vector2.UnitY;
            Vector3 pos;
            if (templateData.orientToVelocity)
            {
                Vector3[] axes = new Vector3[3];
                ParticleHelper.GetScreenAxes(ref axes, ref _instance.pos, ref viewState);
                Matrix matrix = Matrix.Identity;
                matrix = ParticleHelper.GetScreenMatrix(ref axes[0], ref axes[1], ref axes[2]);
                // The world-space motion is transformed into screen axes, so pos here is a
                // screen-space velocity, not a position.
                Vector3 value = _instance.pos - _instance.prevPos;
                pos = Vector3.Transform(value, matrix);
            }
            else
            {
                pos = new Vector3();
            }


            // (Y, -X) is perpendicular to the screen velocity, so the quad's x axis lies across
            // the motion. A zero Y component skips the reorientation and leaves the unit X axis.
            if ((templateData.orientToVelocity) && (pos.Y != 0))
            {
                _instance.xAxis.X = pos.Y;
                _instance.xAxis.Y = -pos.X;
                _instance.xAxis.Normalize();

            }

            // An explicit angle wins over velocity orientation. The axis becomes (cos, sin) of the
            // angle in radians.
            if (_instance.angle != 0.0f)
            {
                _instance.xAxis.X = (Single)Math.Cos(_instance.angle);
                _instance.xAxis.Y = (Single)Math.Sin(_instance.angle);
            }

            // yAxis is xAxis turned 90 degrees counter-clockwise, so the two stay perpendicular
            // before the separate width and height scaling.
            _instance.yAxis.X = -_instance.xAxis.Y;
            _instance.yAxis.Y = _instance.xAxis.X;

            _instance.xAxis *= _instance.sizeOffset.X;
            _instance.yAxis *= _instance.sizeOffset.Y;
        }

	    public void UpdateRenderData(ref ViewState viewState)
	    {
		    SetVertices(_data, ref viewState);
	    }

        /// <summary>
        /// prevPos changes only when the translation actually moves. A billboard at rest therefore
        /// keeps its last motion direction for velocity facing.
        /// </summary>
        public void Update(Single deltaTime)
        {
            if (_instance.pos != _globalTransform.Translation)
            {
                _instance.prevPos = _instance.pos;
                _instance.pos = _globalTransform.Translation; 
            }
        }

        /// <summary>
        /// Empties the ring buffer using the -1 sentinel. Without a tail template, the call does
        /// nothing.
        /// </summary>
        public void ResetTail()
        {
            if (_tailTemplate != null)
                _head = _tail = -1;
        }


        /// <summary>
        /// Adds a sample at _head. When the buffer is full, it drops the oldest by advancing _tail.
        /// A sample matching the newest point advances _tail instead, so a still emitter shrinks
        /// its trail until only one point is left.
        /// </summary>
        public void Record(ref Vector3 newPos, ref Vector3 newDir)
        {
            System.Diagnostics.Debug.Assert(_tailTemplate != null);
            if (_tailTemplate.viewAlign)
            {
                if (_head < 0)
                {
                    _head = _tail = 0;
                    _tailPool[_head] = newPos;
                    _boundDirty = true;
                }
                else
                {
                    if (Math3D.Vector3Alike(ref _tailPool[_head],ref newPos) == true)
                    {
                        if (_head == _tail)
                            return;
                        _tail = (_tail + 1) % _tailTemplate.tailLength;
                        return;
                    }
                    // Example with tailLength 4, head 3 and tail 0: head wraps to 0, meets tail,
                    // and tail moves to 1, overwriting the oldest point.
                    _head = (_head + 1) % _tailTemplate.tailLength;
                    if (_head == _tail)
                        _tail = (_tail + 1) % _tailTemplate.tailLength;
                    _tailPool[_head] = newPos;
                    _boundDirty = true; 
                }         

                return;
            }


            // Without view alignment, the normalized direction is stored next to each point. The
            // point itself is pushed recordOffset along the unnormalized newDir.
            Vector3 dir = Vector3.Normalize(newDir);
            if (_head < 0)
            {
                _head = _tail = 0;
                _tailPool[_head] = newPos;
                _tailDirPool[_head] = dir;
                _tailPool[_head] = newPos + newDir * _tailTemplate.recordOffset;
                _boundDirty = true;
                return;
            }

            if (Math3D.Vector3Alike(ref _tailPool[_head],ref newPos)
                && Math3D.Vector3Alike(ref _tailDirPool[_head],ref dir))
            {
                if (_head == _tail)
                    return;
                _tail = (_tail + 1) % _tailTemplate.tailLength;
                return;
            }
           
            _head = (_head + 1) % _tailTemplate.tailLength;
            if (_head == _tail)
                _tail = (_tail + 1) % _tailTemplate.tailLength;

            _tailDirPool[_head] = dir;
            _tailPool[_head] = newPos + newDir * _tailTemplate.recordOffset;
            _boundDirty = true;
        }

        /// <summary>
        /// Passing the current template again only rewinds the indices to 0 and keeps both pools.
        /// Passing null detaches the tail so that Render takes the plain path.
        /// </summary>
        public void SetBillboardTail(TailTemplateData tailTemplate)
        {
            if (_tailTemplate == tailTemplate)
            {
                _head = _tail = 0;
                return;
            }

            _tailTemplate = tailTemplate;
            if (_tailTemplate != null)
            {
                System.Diagnostics.Debug.Assert(_tailTemplate.tailLength > 1);              
            
                // Pools only grow. A shorter template keeps the larger arrays and uses just
                // tailLength slots through the modulo arithmetic.
                if (ReferenceEquals(_tailPool,null) || _tailPool.Length < _tailTemplate.tailLength)
                {
                    _tailPool = new Vector3[_tailTemplate.tailLength];
                }
                if (!tailTemplate.viewAlign && (ReferenceEquals(_tailDirPool,null) || _tailDirPool.Length < _tailTemplate.tailLength))
                    _tailDirPool = new Vector3[_tailTemplate.tailLength];

                _head = _tail = 0;
                // The buffer is seeded with the current translation. Without view alignment, the
                // direction comes from the transform's first row, and the point is offset along it
                // by recordOffset, matching Record.
                if (tailTemplate.viewAlign)
                {
                    _tailPool[_head] =_globalTransform.Translation;
                }
                else
                {
                    _tailDirPool[_head] = Vector3.Normalize(new Vector3(_globalTransform.M11, _globalTransform.M12, _globalTransform.M13));
                    _tailPool[_head] = _globalTransform.Translation + _tailDirPool[_head] * tailTemplate.recordOffset;
                }               
            }
        }

        public void SetTransform(Matrix transform)
        {
            _globalTransform = transform;
            OnTransformDirty();
        }

        /// <summary>
        /// The row lengths of the upper 3x3 give the per-axis scale. Example: scales 2, 3 and 1
        /// give width*2, height*3, and _scale 3 for the bound radius.
        /// </summary>
        public void OnTransformDirty()
        {                   
            _boundDirty = true;
            Single xL = new Vector3(_globalTransform.M11, _globalTransform.M12, _globalTransform.M13).Length();
            Single yL = new Vector3(_globalTransform.M21, _globalTransform.M22, _globalTransform.M23).Length();
            Single zL = new Vector3(_globalTransform.M31, _globalTransform.M32, _globalTransform.M33).Length();
            _scale = Math.Max(Math.Max(xL,yL),zL);
            _instance.sizeOffset.X = _data.defaultWidth * xL;
            _instance.sizeOffset.Y = _data.defaultHeight * yL;
        }	

        public Matrix GetTransform()
        {
            return _globalTransform;
        }

        public void Evaluate()
        {
           
        }

        public Int32 GetAttachPointNum()
        {
            return 0;
        }

	
        public String GetAttachPointName(Int32 index)
        {
            return "";
        }

	    public Int32 GetAttachPointID(Int32 index)
        {
            return -1;
        }

	    public Matrix GetAttachPointGlobalTransform(Int32 index)
        {
            return GetTransform();
        }
	
        public void Freeze(Boolean freeze)
	    {
		    _freezed = freeze;
	    }

        public Boolean IsFreezed()
	    {
		    return _freezed;
	    }

        #endregion

        /// <summary>
        /// The bounds are a sphere around the transform's translation and the cube that encloses
        /// it.
        /// </summary>
        private void ComputeBound()
        {
            if (!_boundDirty)
                return;

            if (_tailTemplate != null)
            {
                _sphere.center = _globalTransform.Translation;
                // Tail points are not measured. A fixed radius of 100 covers the trail regardless
                // of its length.
                _sphere.radius = 100;
            }
            else
            {
                _sphere.center = _globalTransform.Translation;
                _sphere.radius = _data.defaultRadius * _scale;
            }

            _aabb.max = _sphere.center + new Vector3(_sphere.radius,_sphere.radius,_sphere.radius);
            _aabb.min = _sphere.center + new Vector3(-_sphere.radius,-_sphere.radius,-_sphere.radius);  
        
            _boundDirty = false;
        }
        
    }
}
