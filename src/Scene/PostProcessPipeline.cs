/*
 * Runs a configurable chain of full-screen post-process passes. Setup registers global parameters,
 * render targets and nodes; each call returns an index that serves later as a handle. Nodes are
 * then given output slots and effect parameters, each pointing either at a global parameter or at
 * a render target's texture. Each frame the caller sets variable render targets and parameter
 * values, then calls Execute, which draws the enabled nodes in the order added, each as a screen
 * quad into up to four targets. Recycle hands persistent targets back to the pool by name.
 */
using System;
using System.Collections.Generic;
using Engine.Base;
using Engine.Device;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Diagnostics;
using IRenderTargetWrapper = Engine.Device.RenderTargetManager.IRenderTargetWrapper;

namespace Engine.Scene{
    /// <summary>
    /// 后处理的管线
    /// </summary>
    public class PostProcessPipeline:IPostProcessPipeline
    {
        /// <summary>
        /// Tick read at the start of each Execute; it feeds the value uploaded for a global
        /// parameter named Time.
        /// </summary>
        int _timeTick;
        /// <summary>
        /// Supplies Local targets for each Execute and Persistent targets by name.
        /// </summary>
        IRenderTargetPool _pool;
        #region Declare
        public string _name;
        /// <summary>
        /// Recorded on each global parameter; only the string overload of SetValue reads it, to
        /// pick how to parse the text.
        /// </summary>
        public enum DataType
        {
            DT_Int,
            DT_Float,
            DT_Vector,
            DT_Matrix,
            DT_Texture,
        }
        /// <summary>
        /// Description: 全局数据
        /// </summary>
        abstract class DataBase
        {
            /// <summary>
            /// Every getter and setter in this base throws unless a subclass overrides it, so
            /// reading or writing a parameter with the wrong type fails with an invalid type
            /// exception instead of converting.
            /// </summary>
            public string name;
            /// <summary>
            /// Computed once in the constructor so that lookups by hash compare integers;
            /// GetParameterHandleByNameHash returns the first entry whose hash matches.
            /// </summary>
            public int nameHash;
            public DataType dataType;
            public DataBase(string n)
            {
                name = n;
                nameHash = Utility.GetStringHash(name);
            }
            /// <summary>
            /// Number of elements: 1 for single values, the storage length for the array types.
            /// </summary>
            public virtual int Count
            {
                get { return 1; }
            }
            /// <summary>
            /// Pushes the stored value into the given effect parameter; Execute calls this for each
            /// data-backed parameter of a node.
            /// </summary>
            public abstract void Upload(EffectParameter handle);
            public virtual int GetValueInt()
            {
                throw new Exception("invalid type");
            }
            public virtual float GetValueFloat()
            {
                throw new Exception("invalid type");
            }
            public virtual Vector4 GetValueVector4()
            {
                throw new Exception("invalid type");
            }
            public virtual Matrix GetValueMatrix()
            {
                throw new Exception("invalid type");
            }
            public virtual Vector4[] GetValueVector4Array()
            {
                throw new Exception("invalid type");
            }
            public virtual Matrix[] GetValueMatrixArray()
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(int v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(float v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(Vector4 v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(Matrix v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(Texture v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(Vector4[] v)
            {
                throw new Exception("invalid type");
            }
            public virtual void SetValue(Matrix[] v)
            {
                throw new Exception("invalid type");
            }
        }
        class IntData : DataBase
        {
            public int value;

            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public IntData(string n)
                : base(n)
            { }
            public override int GetValueInt()
            {
                return value;
            }
            public override void SetValue(int v)
            {
                value = v;
            }
        }
        class FloatData : DataBase
        {

            public float value;

            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public FloatData(string n)
                : base(n)
            { }
            public override float GetValueFloat()
            {
                return value;
            }
            public override void SetValue(float v)
            {
                value = v;
            }
        }
        class TextureData : DataBase
        {
            /// <summary>
            /// Textures can be set and uploaded but have no getter override, so any GetValue call
            /// on a texture handle throws.
            /// </summary>
            public Texture value;
            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public TextureData(string n) : base(n) { }
            public override void SetValue(Texture v)
            {
                value = v;
            }

        }
        class Vector4Data : DataBase
        {
            public Vector4 value;
            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public Vector4Data(string n) : base(n) { }
            public override Vector4 GetValueVector4()
            {
                return value;
            }
            public override void SetValue(Vector4 v)
            {
                value = v;
            }
        }
        class MatrixData : DataBase
        {
            public Matrix value;
            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public MatrixData(string n) : base(n) { }
            public override Matrix GetValueMatrix()
            {
                return value;
            }
            public override void SetValue(Matrix v)
            {
                value = v;
            }
        }
        class Vector4ArrayData : DataBase
        {
            public Vector4[] value;
            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public override Vector4[] GetValueVector4Array()
            {
                return value;
            }
            public Vector4ArrayData(string n, int count) : base(n) { value = new Vector4[count]; }
            /// <summary>
            /// A longer input replaces the storage with a copy, which grows Count. A shorter or
            /// equal input is copied in from index 0 and leaves the tail as it was. With storage of
            /// 4, setting 2 elements overwrites 0 and 1 and keeps 2 and 3; setting 6 makes the
            /// storage length 6.
            /// </summary>
            public override void SetValue(Vector4[] v)
            {
                if (v.Length > value.Length)
                {
                    value = v.Clone() as Vector4[];
                }
                else
                {
                    v.CopyTo(value, 0);
                }
            }
            public override int Count
            {
                get
                {
                    return value.Length;
                }
            }
        }
        class MatrixArrayData : DataBase
        {
            public Matrix[] value;
            public override void Upload(EffectParameter handle)
            {
                handle.SetValue(value);
            }
            public override Matrix[] GetValueMatrixArray()
            {
                return value;
            }
            public MatrixArrayData(string n, int count) : base(n) { value = new Matrix[count]; }
            /// <summary>
            /// Same rule as the Vector4 array: a longer input grows the storage by copying,
            /// otherwise only the leading entries are overwritten.
            /// </summary>
            public override void SetValue(Matrix[] v)
            {
                if (v.Length > value.Length)
                {
                    value = v.Clone() as Matrix[];
                }
                else
                {
                    v.CopyTo(value, 0);
                }
            }
            public override int Count
            {
                get
                {
                    return value.Length;
                }
            }
        }
        /// <summary>
        /// Description: 描述Shader参数
        /// </summary>
        struct EffectParameterDesc
        {
            /// <summary>
            /// Effect parameter that receives the value when the node runs.
            /// </summary>
            public EffectParameter handle;
            public int dataHandle;
            /// <summary>
            /// A non-negative render target handle takes precedence: the target's texture is bound
            /// and dataHandle is ignored. With both handles negative the parameter is skipped.
            /// </summary>
            public int renderTargetHandle;
        }
        #region RenderTarget
        public enum RenderTargetType
        {
            /// <summary>
            /// Variable targets are supplied by the caller through SetRenderTarget and cleared
            /// after each Execute. Local targets are taken from the pool at the start of Execute
            /// and returned at its end. Persistent targets are fetched by name when added and
            /// released in Recycle.
            /// </summary>
            RTT_Variable,
            RTT_Local,
            RTT_Persistent,
        }
        /// <summary>
        /// Description: RenderTarget的描述
        /// </summary>
        private class RenderTargetDesc
        {
            public string name;
            public RenderTargetType type;
            public int width;
            public int height;
            public SurfaceFormat format;
            /// <summary>
            /// Current target; null for Variable and Local targets outside Execute unless the
            /// caller has set one.
            /// </summary>
            public IRenderTargetWrapper rtt;
        }
        #endregion

        #region node
        public enum BlendType
        {
            /// <summary>
            /// Replace disables blending. Add sums source and destination. Translucent blends color
            /// by source alpha while keeping destination alpha. Custom leaves whatever blend state
            /// is already set.
            /// </summary>
            BT_Replace,
            BT_Add,
            BT_Translucent,
            BT_Custom,
        }
        /// <summary>
        /// Description: node描述
        /// </summary>
        class NodeDesc
        {
            public string name;
            public StdEffect effect;
            /// <summary>
            /// Applied in list order before the node's quad is drawn.
            /// </summary>
            public List<EffectParameterDesc> parameters = new List<EffectParameterDesc>();
            /// <summary>
            /// Render target handle for each of the four output slots; -1 leaves the slot unbound.
            /// </summary>
            public int[] outputs = new int[] { -1, -1, -1, -1 };
            public ColorWriteChannels[] channels = new ColorWriteChannels[] { DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll, DeviceManager.ColorWriteChannelsAll };
            public Vector4 clearColor;
            public bool clear;
            public BlendType blendType;
            /// <summary>
            /// Index into _processes, shared by every node with the same name, so enabling or
            /// disabling a process toggles all of those nodes.
            /// </summary>
            public int processIndex;
        }
        #endregion
        /// <summary>
        /// Description: process描述
        /// </summary>
        class ProcessDesc
        {
            public string name;
            /// <summary>
            /// New processes start enabled.
            /// </summary>
            public bool enabled;
        }
        #endregion
        #region Field
        /// <summary>
        /// Handles returned by the Add methods are positions in these lists. Nothing is removed
        /// from them, so handles stay valid.
        /// </summary>
        List<DataBase> _datas = new List<DataBase>();
        List<RenderTargetDesc> _renderTargets = new List<RenderTargetDesc>();
        List<NodeDesc> _nodes = new List<NodeDesc>();
        List<ProcessDesc> _processes = new List<ProcessDesc>();
        #endregion
        #region Constructor
        public PostProcessPipeline(IRenderTargetPool pool)
        {
            _pool = pool;
        }
        #endregion
        #region Method
        /// <summary>
        /// Unknown names are ignored. Names are unique in _processes because GetProcessIndex reuses
        /// existing entries.
        /// </summary>
        public void EnableProcess(string processName, bool enable)
        {
            for (int i = 0; i < _processes.Count; ++i)
            {
                if (_processes[i].name == processName)
                {
                    _processes[i].enabled = enable;
                    break;
                }
            }
        }
        /// <summary>
        /// Returns -1 when no hash matches; when hashes are equal, the earliest added entry wins.
        /// </summary>
        public int GetParameterHandleByNameHash(int hashCode)
        {
            int index = -1;
            for (int i = 0; i < _datas.Count; ++i)
            {
                if (_datas[i].nameHash == hashCode)
                {
                    return i;
                }
            }
            return index;
        }
        /// <summary>
        /// Returns the first entry with this exact name, or -1.
        /// </summary>
        public int GetParameterHandleByName(string name)
        {
            int index = -1;
            for (int i = 0; i < _datas.Count; ++i)
            {
                if (_datas[i].name == name)
                {
                    return i;
                }
            }
            return index;
        }
        /// <summary>
        /// The handle must be a valid index; the call throws if the entry's type does not accept an
        /// int.
        /// </summary>
        public void SetValue(int handle, int value)
        {
            _datas[handle].SetValue(value);
        }

        public void SetValue(int handle, float value)
        {
            _datas[handle].SetValue(value);
        }
        public void SetValue(int handle, Vector4 value)
        {
            _datas[handle].SetValue(value);
        }
        public void SetValue(int handle, Matrix value)
        {
            _datas[handle].SetValue(value);
        }
        public void SetValue(int handle, Vector4[] values)
        {
            _datas[handle].SetValue(values);
        }
        public void SetValue(int handle, Matrix[] values)
        {
            _datas[handle].SetValue(values);
        }
        public void SetValue(int handle, Texture value)
        {
            _datas[handle].SetValue(value);
        }
        /// <summary>
        /// Parses the text according to the entry's declared DataType and forwards it to the typed
        /// setter; for textures nothing is set. Parsing errors from Convert propagate to the
        /// caller.
        /// </summary>
        public void SetValue(int handle, string str)
        {
            switch (_datas[handle].dataType)
            {
                case DataType.DT_Int:
                    {
                        int v = Convert.ToInt32(str);
                        this.SetValue(handle, v);
                        break;
                    }
                case DataType.DT_Float:
                    {
                        float v = Convert.ToSingle(str);
                        this.SetValue(handle, v);
                        break;
                    }
                case DataType.DT_Vector:
                    {
                        Vector4 v = Utility.GetVector4FromString(str);
                        this.SetValue(handle, v);
                        break;
                    }
                case DataType.DT_Matrix:
                    {
                        Matrix v = Utility.GetMatrixFromString(str);
                        this.SetValue(handle, v);
                        break;
                    }
                case DataType.DT_Texture:
                    break;
            }
        }

        /// <summary>
        /// Like the setters, each getter throws when the entry holds a different type.
        /// </summary>
        public int GetValueInt(int handle)
        {
            return _datas[handle].GetValueInt();
        }
        public float GetValueFloat(int handle)
        {
            return _datas[handle].GetValueFloat();
        }
        public Vector4 GetValueVector4(int handle)
        {
            return _datas[handle].GetValueVector4();
        }
        public Matrix GetValueMatrix(int handle)
        {
            return _datas[handle].GetValueMatrix();
        }
        public Vector4[] GetValueVector4Array(int handle)
        {
            return _datas[handle].GetValueVector4Array();
        }
        public Matrix[] GetValueMatrixArray(int handle)
        {
            return _datas[handle].GetValueMatrixArray();
        }
        /// <summary>
        /// Returns -1 when no target has this name.
        /// </summary>
        public int GetRenderTargetHandleByName(string name)
        {
            for (int i = 0; i < _renderTargets.Count; ++i)
            {
                if (_renderTargets[i].name == name)
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Only Variable targets may be set. The binding lasts until the end of the next Execute,
        /// which clears it.
        /// </summary>
        public void SetRenderTarget(int handle, IRenderTargetWrapper renderTarget)
        {
            Debug.Assert(_renderTargets[handle].type == RenderTargetType.RTT_Variable);
            _renderTargets[handle].rtt = renderTarget;
        }

        /// <summary>
        /// The tick is read before the empty check, so _timeTick updates even when nothing is
        /// drawn.
        /// </summary>
        public void Execute(DeviceManager devMgr)
        {
            _timeTick = Animation.UVAnimationManager.Instance.GetTimeTick();
            if (_nodes.Count == 0)
            {
                return;
            }
            // fill the rt
            for (int i = 0; i < _renderTargets.Count; ++i)
            {
                // Local targets are acquired from the pool at their declared size and format for
                // this call only. This happens even for targets used only by disabled nodes.
                if (_renderTargets[i].type == RenderTargetType.RTT_Local)
                {
                    _renderTargets[i].rtt = _pool.GetLocalRenderTarget(_renderTargets[i].width, _renderTargets[i].height, _renderTargets[i].format);
                }
            }
            // Depth testing stays off for every node: it is disabled here and no depth-stencil
            // buffer is bound while the quads draw.
            devMgr.GraphicsDevice.RenderState.DepthBufferEnable = false;
            devMgr.GraphicsDevice.DepthStencilBuffer = null;
            for (int i = 0; i < _nodes.Count; ++i)
            {
                // Nodes of a disabled process are skipped entirely: no target binding, no clear
                // and no draw.
                if (!_processes[_nodes[i].processIndex].enabled)
                {
                    continue;
                }
                // Write masks are set for all four slots on every node. Slots beyond the count
                // given to SetNodeOutput therefore use their default all-channel mask.
                devMgr.GraphicsDevice.RenderState.ColorWriteChannels = _nodes[i].channels[0];
                devMgr.GraphicsDevice.RenderState.ColorWriteChannels1 = _nodes[i].channels[1];
                devMgr.GraphicsDevice.RenderState.ColorWriteChannels2 = _nodes[i].channels[2];
                devMgr.GraphicsDevice.RenderState.ColorWriteChannels3 = _nodes[i].channels[3];
                // Every slot is rebound for each node, so targets from the previous node never
                // carry over. A slot with handle -1, or a target with no current rtt such as an
                // unset Variable one, is bound to null.
                for (int h = 0; h < 4; ++h)
                {
                    if (_nodes[i].outputs[h] < 0)
                    {
                        devMgr.SetRenderTarget(h, null);
                    }
                    else if (_renderTargets[_nodes[i].outputs[h]].rtt != null)
                    {
                        devMgr.SetRenderTarget(h, _renderTargets[_nodes[i].outputs[h]].rtt.RenderTarget);
                    }
                    else
                    {
                        devMgr.SetRenderTarget(h, null);
                    }
                }

                // Only the color target is cleared, with the node's clear color, so the depth 1
                // and stencil 0 arguments have no effect.
                if (_nodes[i].clear)
                {
                    devMgr.GraphicsDevice.Clear(ClearOptions.Target, new Color(_nodes[i].clearColor), 1, 0);
                }
                switch (_nodes[i].blendType)
                {
                    case BlendType.BT_Add:
                        devMgr.GraphicsDevice.RenderState.AlphaBlendEnable = true;
                        devMgr.GraphicsDevice.RenderState.SeparateAlphaBlendEnabled = false;
                        devMgr.GraphicsDevice.RenderState.SourceBlend = Blend.One;
                        devMgr.GraphicsDevice.RenderState.DestinationBlend = Blend.One;
                        devMgr.GraphicsDevice.RenderState.BlendFunction = BlendFunction.Add;
                        break;
                    // Color uses src*alpha + dst*(1-alpha), while the separate alpha path keeps
                    // destination alpha unchanged (0*src + 1*dst). For example, source color 0.4
                    // with alpha 0.25 over destination color 0.8 gives 0.4*0.25 + 0.8*0.75 = 0.7.
                    case BlendType.BT_Translucent:
                        devMgr.GraphicsDevice.RenderState.AlphaBlendEnable = true;
                        devMgr.GraphicsDevice.RenderState.SeparateAlphaBlendEnabled = true;
                        devMgr.GraphicsDevice.RenderState.AlphaSourceBlend = Blend.Zero;
                        devMgr.GraphicsDevice.RenderState.AlphaDestinationBlend = Blend.One;
                        devMgr.GraphicsDevice.RenderState.AlphaBlendOperation = BlendFunction.Add;
                        devMgr.GraphicsDevice.RenderState.SourceBlend = Blend.SourceAlpha;
                        devMgr.GraphicsDevice.RenderState.DestinationBlend = Blend.InverseSourceAlpha;
                        devMgr.GraphicsDevice.RenderState.BlendFunction = BlendFunction.Add;
                        break;
                    // Custom leaves whatever blend state earlier nodes or callers set.
                    case BlendType.BT_Custom:
                        break;
                    // BT_Replace and any other value turn blending off.
                    default:
                        devMgr.GraphicsDevice.RenderState.AlphaBlendEnable = false;
                        break;
                }
                for (int p = 0, sz = _nodes[i].parameters.Count; p < sz; ++p)
                {
                    EffectParameterDesc param = _nodes[i].parameters[p];
                    // A render target handle takes precedence. Otherwise a data handle is
                    // uploaded, and with both handles negative the parameter is skipped.
                    if (param.renderTargetHandle < 0)
                    {
                        if (param.dataHandle >= 0)
                        {
                            // A global named exactly Time is refreshed from the tick before each
                            // upload: a tick of 250000 gives 2.5. It must have been added as a
                            // float, otherwise SetValue throws.
                            if (_datas[param.dataHandle].name == "Time")
                            {
                                float time = this._timeTick / 100000.0f;
                                _datas[param.dataHandle].SetValue(time);
                            }
                            _datas[param.dataHandle].Upload(param.handle);
                        }
                    }
                    else
                    {
                        // Binds the texture of the target as it stands now, so a target written by
                        // an earlier node in this Execute is read here. The target must have a
                        // non-null rtt at this point.
                        param.handle.SetValue((Texture)_renderTargets[param.renderTargetHandle].rtt.RenderTarget.GetTexture());
                    }
                }

                // draw screen quad
                devMgr.SetEffect(_nodes[i].effect);
                // Parameters were written through their handles before the effect was set; the
                // quad then covers the bound targets with this node's effect.
                devMgr.DrawScreenQuad();
            }
            for (int i = 0; i < _renderTargets.Count; ++i)
            {
                // Locals go back to the pool and Variable bindings are dropped, so each Execute
                // needs fresh SetRenderTarget calls. Persistent targets stay bound.
                if (_renderTargets[i].type == RenderTargetType.RTT_Local)
                {
                    _pool.RecycleLocalRenderTarget(_renderTargets[i].rtt);
                    _renderTargets[i].rtt = null;
                }
                else if (_renderTargets[i].type == RenderTargetType.RTT_Variable)
                {
                    _renderTargets[i].rtt = null;
                }
            }
        }

        /// <summary>
        /// A count above 1 creates array storage of that size, otherwise a single matrix; both are
        /// tagged DT_Matrix. The returned handle is the entry's index in _datas.
        /// </summary>
        public int AddGlobalParamMatrix(string name, int count)
        {
            int index = _datas.Count;
            if (count > 1)
            {
                _datas.Add(new MatrixArrayData(name, count));
            }
            else
            {
                _datas.Add(new MatrixData(name));
            }
            _datas[index].dataType = DataType.DT_Matrix;
            return index;
        }
        /// <summary>
        /// Same as the matrix version, for Vector4 values.
        /// </summary>
        public int AddGlobalParamVector4(string name, int count)
        {
            int index = _datas.Count;
            if (count > 1)
            {
                _datas.Add(new Vector4ArrayData(name, count));
            }
            else
            {
                _datas.Add(new Vector4Data(name));
            }
            _datas[index].dataType = DataType.DT_Vector;
            return index;
        }
        public int AddGlobalParamTexture(string name)
        {
            int index = _datas.Count;
            _datas.Add(new TextureData(name));
            _datas[index].dataType = DataType.DT_Texture;
            return index;
        }
        public int AddGlobalParamFloat(string name)
        {
            int index = _datas.Count;
            _datas.Add(new FloatData(name));
            _datas[index].dataType = DataType.DT_Float;
            return index;
        }
        public int AddGlobalParamInt(string name)
        {
            int index = _datas.Count;
            _datas.Add(new IntData(name));
            _datas[index].dataType = DataType.DT_Int;
            return index;
        }
        /// <summary>
        /// Persistent targets are fetched from the pool immediately and must exist. The others get
        /// their rtt later: Local ones in Execute, Variable ones through SetRenderTarget.
        /// </summary>
        public int AddRenderTarget(RenderTargetType type, string name, int width, int height, SurfaceFormat format)
        {
            RenderTargetDesc desc = new RenderTargetDesc();
            desc.name = name;
            desc.type = type;
            desc.width = width;
            desc.height = height;
            desc.format = format;
            if (type == RenderTargetType.RTT_Persistent)
            {
                desc.rtt = _pool.GetPersistentRenderTarget(name, width, height, format);
                Debug.Assert(desc.rtt != null);
            }
            int index = _renderTargets.Count;
            _renderTargets.Add(desc);
            return index;
        }
        /// <summary>
        /// Adds a node that does not clear its targets.
        /// </summary>
        public int AddNode(string name, StdEffect effect)
        {
            return this.AddNode(name, effect, Vector4.Zero, false);
        }
        /// <summary>
        /// Giving a clear color makes the node clear its targets before drawing.
        /// </summary>
        public int AddNode(string name, StdEffect effect, Vector4 clearColor)
        {
            return this.AddNode(name, effect, clearColor, true);
        }
        int AddNode(string name, StdEffect effect, Vector4 clearColor, bool clear)
        {
            NodeDesc desc = new NodeDesc();
            desc.name = name;
            desc.effect = effect;
            desc.clearColor = clearColor;
            desc.clear = clear;
            // The node's name doubles as its process name.
            desc.processIndex = GetProcessIndex(desc.name);
            int index = _nodes.Count;
            _nodes.Add(desc);
            return index;
        }
        /// <summary>
        /// Only the first count slots are replaced, up to 4; later slots keep their earlier values.
        /// rtHandles and masks need at least count entries. The blend type is set only here, so a
        /// node never given outputs keeps BT_Replace, the enum's default.
        /// </summary>
        public void SetNodeOutput(int nodeHandle, int[] rtHandles, ColorWriteChannels[] masks, int count, BlendType blendType)
        {
            Debug.Assert(count <= 4);
            NodeDesc node = _nodes[nodeHandle];
            node.blendType = blendType;
            for (int i = 0; i < count; ++i)
            {
                node.outputs[i] = rtHandles[i];
                node.channels[i] = masks[i];
            }
        }
        /// <summary>
        /// Pass -1 for whichever handle is unused; a non-negative rtHandle makes Execute ignore
        /// dataHandle.
        /// </summary>
        public void AddNodeParam(int nodeHandle, EffectParameter handle, int dataHandle, int rtHandle)
        {
            NodeDesc node = _nodes[nodeHandle];
            EffectParameterDesc ep;
            ep.dataHandle = dataHandle;
            ep.handle = handle;
            ep.renderTargetHandle = rtHandle;
            node.parameters.Add(ep);
        }
        /// <summary>
        /// Finds the process with this name, or appends a new enabled one, and returns its index.
        /// </summary>
        int GetProcessIndex(string name)
        {
            for (int i = 0; i < _processes.Count; ++i)
            {
                if (_processes[i].name == name)
                {
                    return i;
                }
            }

            // 没有找到则新增
            ProcessDesc processDesc = new ProcessDesc();
            processDesc.enabled = true;
            processDesc.name = name;
            _processes.Add(processDesc);
            return _processes.Count - 1;
        }
        /// <summary>
        /// Releases each Persistent target by name. Local and Variable targets are already released
        /// at the end of Execute.
        /// </summary>
        public void Recycle()
        {
            // 去掉perpertual的引用
            for (int i = 0; i < _renderTargets.Count; ++i)
            {
                if (_renderTargets[i].type == RenderTargetType.RTT_Persistent)
                {
                    _pool.RecyclePersistentRenderTarget(_renderTargets[i].name);
                }
            }
        }

        #endregion    
    }
}
