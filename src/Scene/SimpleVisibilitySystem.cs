/*
 * Tracks renderable primitives and lights for a scene and, once per call to GetVisibleSet, builds
 * the sets a renderer draws from: shadow casters, a frustum-culled main view, and optionally one
 * reflection view and an underwater subset. Primitive and light handles come from object pools and
 * carry a visibility bit set stamped with a shared frame counter, so each new frame makes every
 * earlier mark stale without touching the handles. Lights are sorted on insertion into one sky
 * light plus standard, ambient and extend lists, and each primitive keeps the ambient colour cube
 * of the nearest ambient light that affects it. A mutex guards the add and remove paths.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using com.talrerex.HurricaneXOL.Base;
using com.talrerex.HurricaneXOL.Engine;
using Engine.Base;

namespace Engine.Scene
{
    /// <summary>
    /// Every handle this class returns is one of the nested classes below, and the public methods
    /// cast incoming interfaces back with as, so a handle must come from this same instance's Add
    /// methods.
    /// </summary>
    public class SimpleVisibilitySystem : IVisibilitySystem
    {
        /// <summary>
        /// Boxed counter shared by reference with every Primitive and Light, so one increment in
        /// GetVisibleSet makes every stamped visibility mark stale at once.
        /// </summary>
        private class GlobalFrame
        {
            public int Frame;
        }

        /// <summary>
        /// Settings for one reflecting surface. Within this class only the plane and the water
        /// amplifier are read back, by GetVisibleSet; the other values are stored for callers of
        /// the getters.
        /// </summary>
        private class ReflectPlane : IReflectPlaneHandle
        {
            private Plane _plane;
            private string _name;
            private Vector2 _scale;
            private int _blurLevel;
            private float _blurMultiplier;
            private bool _enableAttenuation;
            private Vector4 _attenuationFactor;
            private Vector3 _depthColor;
            private float _underwaterDepth;
            private float _waterAmplifier;

            /// <summary>
            /// A scale of 0.5 on both axes lies inside the (0, 1] range that SetReflectScale
            /// asserts. The name starts null, so GetReflectPlaneByName(null) matches an unnamed
            /// plane.
            /// </summary>
            public ReflectPlane(Plane plane)
            {
                _plane = plane;
                _scale = new Vector2(0.5f, 0.5f);
                _blurMultiplier = 1.0f;
                _blurLevel = 0;
                _enableAttenuation = false;
                _attenuationFactor = new Vector4(0.1f, 0.1f, 0.1f, 0.2f);
                _depthColor = Vector3.Zero;
                _underwaterDepth = -0.5f;
                _waterAmplifier = 0.0f;
            }

            public void SetPlane(Plane plane)
            {
                _plane = plane;
            }

            public void GetReflectPlane(out Plane plane)
            {
                plane = _plane;
            }

            /// <summary>
            /// Writes the field that GetUnderwaterDepth returns, which the constructor sets to
            /// -0.5.
            /// </summary>
            public void SetClipOffset(float offset)
            {
                _underwaterDepth = offset;
            }

            public string GetName()
            {
                return _name;
            }

            public void SetName(string name)
            {
                _name = name;
            }

            public Vector2 GetReflectScale()
            {
                return _scale;
            }

            public void SetReflectScale(Vector2 scale)
            {
                _scale = scale;
                // Debug.Assert only runs in DEBUG builds, and the value is stored before the check
                // in every build.
                Debug.Assert(_scale.X > 0.0f && _scale.X <= 1.0f);
                Debug.Assert(_scale.Y > 0.0f && _scale.Y <= 1.0f);
            }

            public void SetBlurLevel(int blurLevel)
            {
                _blurLevel = blurLevel;
            }

            public void SetBlurMultiplier(float multiplier)
            {
                // Clamped from below, so SetBlurMultiplier(0) or SetBlurMultiplier(-2) both store
                // 0.001.
                _blurMultiplier = Math.Max(0.001f, multiplier);
            }

            public int GetBlurLevel()
            {
                return _blurLevel;
            }

            public float GetBlurMultiplier()
            {
                return _blurMultiplier;
            }

            public void SetAttenuationFactor(Vector4 factor)
            {
                _attenuationFactor = factor;
            }

            public void SetDepthColor(Vector3 color)
            {
                _depthColor = color;
            }

            public void EnableAttenuation(bool enable)
            {
                _enableAttenuation = enable;
            }

            public Vector4 GetAttenuationFactor()
            {
                return _attenuationFactor;
            }

            public Vector3 GetDepthColor()
            {
                return _depthColor;
            }

            public bool IsAttenuationEnabled()
            {
                return _enableAttenuation;
            }

            public float GetUnderwaterDepth()
            {
                return _underwaterDepth;
            }

            public void SetWaterAmplifier(float amplifier)
            {
                _waterAmplifier = amplifier;
            }

            public float GetWaterAmplifier()
            {
                return _waterAmplifier;
            }
        }

        /// <summary>
        /// Pooled handle for one renderable, holding its light group mask, lightmap id, reflection
        /// and underwater flags, the ambient cube chosen by UpdatePrimitiveAmbient and a
        /// frame-stamped bit set recording which culling passes saw it.
        /// </summary>
        private class Primitive : IPrimitiveHandle
        {
            private uint _lightGroups;
            private IRenderable _renderable;
            private int _frame;
            private GlobalFrame _globalFrame;
            private uint _reflectFlags;
            private IReflectPlaneHandle _reflectPlaneHandle;
            private bool _reflectable;
            private int _lightmapID;
            private bool _underwater;
            private Color[] _ambientCube;

            /// <summary>
            /// Resets every field except the ambient cube, which Deactivate nulls and AddPrimitive
            /// recomputes. A frame of 0 is below the counter's starting value of 1, so a fresh or
            /// reused primitive reads as not visible until a pass marks it.
            /// </summary>
            public void Activate(IRenderable renderable, GlobalFrame globalFrame)
            {
                _globalFrame = globalFrame;
                _frame = 0;
                _renderable = renderable;
                _reflectFlags = 0;
                _reflectPlaneHandle = null;
                _reflectable = false;
                _underwater = false;
                _lightmapID = -1;
                _lightGroups = Scene.CommonLightGroups;
            }

            public void Deactivate()
            {
                _ambientCube = null;
                _renderable = null;
            }

            /// <summary>
            /// The first mark in a new frame replaces the old bits and later marks in the same
            /// frame OR into them. For example, in frame 5, SetVisible(0x1) then SetVisible(0x2)
            /// leaves 0x3.
            /// </summary>
            public void SetVisible(uint reflectID)
            {
                if (_frame != _globalFrame.Frame)
                    _reflectFlags = reflectID;
                else
                    _reflectFlags |= reflectID;

                _frame = _globalFrame.Frame;
            }

            /// <summary>
            /// Every bit of reflectID must be set in the current frame. With 0x3 stored in frame 5,
            /// IsVisible(0x2) is true, but after the counter moves to 6 every query returns false.
            /// </summary>
            public bool IsVisible(uint reflectID)
            {
                if (_frame != _globalFrame.Frame)
                    return false;

                return (_reflectFlags & reflectID) == reflectID;
            }

            public IRenderable GetRenderable()
            {
                return _renderable;
            }

            public void SetReflectPlaneHandle(IReflectPlaneHandle handle)
            {
                _reflectPlaneHandle = handle;
            }

            public IReflectPlaneHandle GetReflectPlaneHandle()
            {
                return _reflectPlaneHandle;
            }

            /// <summary>
            /// RemoveReflectPlane calls this on each listed primitive, and it only clears the
            /// handle when it is the plane being removed.
            /// </summary>
            public void OnRemoveRefectPlane(IReflectPlaneHandle handle)
            {
                if (_reflectPlaneHandle == handle)
                    _reflectPlaneHandle = null;
            }

            public void EnableReflect(bool enable)
            {
                _reflectable = enable;
            }

            public bool IsReflectable()
            {
                return _reflectable;
            }

            public void EnableUnderwater(bool enable)
            {
                _underwater = enable;
            }

            public bool IsUnderwater()
            {
                return _underwater;
            }

            public int GetLightmapID()
            {
                return _lightmapID;
            }

            public void SetLightmapID(int lightmapID)
            {
                _lightmapID = lightmapID;
            }

            public void SetLightGroupFlags(uint groupFlags)
            {
                _lightGroups = groupFlags;
            }

            public uint GetLitGroupFlags()
            {
                return _lightGroups;
            }

            public void SetAmbientCube(Color[] ambientCube)
            {
                _ambientCube = ambientCube;
            }

            public Color[] GetAmbientCube()
            {
                return _ambientCube;
            }
        }

        /// <summary>
        /// Pooled handle for one ILight, with its own group mask, exclude mode and visibility bits
        /// stamped by frame in the same way as Primitive.
        /// </summary>
        private class Light : ILightHandle
        {
            private uint _lightGroups;
            private bool _exclude;
            private int _frame;
            private GlobalFrame _globalFrame;
            private uint _reflectFlags;
            private ILight _light;

            /// <summary>
            /// The group mask defaults to Scene.CommonLightGroups with exclude off, which is also a
            /// new primitive's default mask, so the two share bits unless that constant is zero.
            /// </summary>
            public void Activate(ILight light, GlobalFrame globalFrame)
            {
                _globalFrame = globalFrame;
                _lightGroups = Scene.CommonLightGroups;
                _light = light;
                _frame = 0;
                _reflectFlags = 0;
                _exclude = false;
            }

            public void Deactivate()
            {
                _light = null;
            }

            /// <summary>
            /// The group test runs first, so the bounding-box query is skipped for primitives whose
            /// groups do not match. The AABB is a local: update threads call this at the same time.
            /// </summary>
            public bool IsAffact(IPrimitiveHandle primitive)
            {
                Primitive pp = primitive as Primitive;
                if (!IsAffectGroup(pp.GetLitGroupFlags()))
                    return false;

                AABB aabb;
                pp.GetRenderable().GetAABB(out aabb);
                return _light.IsAffact(aabb);
            }

            public ILight GetLight()
            {
                return _light;
            }

            /// <summary>
            /// Stamping works the same way as Primitive.SetVisible. Within this class it is only
            /// called from the extend-light pass of GetViewSet.
            /// </summary>
            public void SetVisible(uint reflectID)
            {
                if (_frame != _globalFrame.Frame)
                    _reflectFlags = reflectID;
                else
                    _reflectFlags |= reflectID;

                _frame = _globalFrame.Frame;
            }

            public bool IsVisible(uint reflectID)
            {
                if (_frame != _globalFrame.Frame)
                    return false;

                return (_reflectFlags & reflectID) == reflectID;
            }

            public void SetLightGroupFlags(uint groupFlags, bool exclude)
            {
                _lightGroups = groupFlags;
                _exclude = exclude;
            }

            /// <summary>
            /// With exclude off, the light affects groups that overlap its mask; with exclude on,
            /// it affects groups that do not. For a mask of 0b0101 and primitive groups of 0b0010,
            /// the overlap is 0, so the result is false when exclude is off and true when it is on.
            /// </summary>
            public bool IsAffectGroup(uint groupFlags)
            {
                return _exclude == ((_lightGroups & groupFlags) == 0);
            }

            public uint GetLitGroupFlags()
            {
                return _lightGroups;
            }

            public bool IsExcludeGroups()
            {
                return _exclude;
            }
        }

        /// <summary>
        /// These scratch fields are reused across calls: GetViewSet and GetUnderwaterViewSet both
        /// overwrite _tempAABB, and GetVisibleSet overwrites _tempPlane for each candidate.
        /// </summary>
        private AABB _tempAABB = new AABB();
        private Sphere _tempSphere = new Sphere();
        private Plane _tempPlane = new Plane();
        /// <summary>
        /// The one directional light placed in slot 0 of every litable primitive's light array. It
        /// is kept out of all three light lists, and AddLight, RemoveLight and UpdateLight prefer a
        /// shadow-casting directional light for this role.
        /// </summary>
        private Light _skyLight = null;
        private bool _fogEnable;
        private Vector4 _fogColor;
        private float _fogMinDist;
        private float _fogMaxDist;
        /// <summary>
        /// Held in a field so it can be passed by ref for the main pass; GetViewSet treats a plane
        /// equal to Math3D.ZeroPlane as meaning no reflection clipping.
        /// </summary>
        private Plane _zeroPlane = Math3D.ZeroPlane;
        private ViewState _tempReflectViewState = new ViewState();
        private bool _windEnable;
        private Vector4 _windParams;

        /// <summary>
        /// Holds lights that the factory reports as neither directional, point nor ambient.
        /// GetViewSet culls each of them by sphere and gives each one its own list of lit
        /// primitives.
        /// </summary>
        private FastList<Light> _extendLightList = new FastList<Light>(4, 8);
        /// <summary>
        /// Directional and point lights other than the sky light; these fill the per-primitive
        /// standard light slots.
        /// </summary>
        private FastList<Light> _standardLightList = new FastList<Light>(4, 8);
        /// <summary>
        /// Ambient lights, used only to pick each primitive's ambient colour cube.
        /// </summary>
        private FastList<Light> _ambientLightList = new FastList<Light>(4, 8);
        /// <summary>
        /// Every active primitive, pooled and static alike; all culling and ambient passes iterate
        /// over this list.
        /// </summary>
        private FastList<Primitive> _primitiveList = new FastList<Primitive>(128, 32);
        /// <summary>
        /// Static primitives are created directly rather than taken from the pool, and they also
        /// sit in _primitiveList. Update advances their renderables.
        /// </summary>
        private List<Primitive> _staticPrimitives = new List<Primitive>();
        private GlobalFrame _globalFrame = new GlobalFrame();
        private ObjectPool<Primitive> _primitivePool = new ObjectPool<Primitive>(128);
        private ObjectPool<Light> _lightPool = new ObjectPool<Light>(16);
        private List<ReflectPlane> _reflectPlaneList = new List<ReflectPlane>();
        private AABB _virtualBound = new AABB();
        Mutex primitivelistmutex=new Mutex();
        public SimpleVisibilitySystem()
        {
            // Starts at 1 so that the frame of 0 written by Activate never matches.
            _globalFrame.Frame = 1;
            _fogEnable = false;
            _fogMinDist = 10;
            _fogMaxDist = 100;
            _fogColor = Vector4.Zero;

            _windEnable = false;
            _windParams = Vector4.Zero;
        }

        public IPrimitiveHandle AddPrimitive(IRenderable renderable)
        {
            primitivelistmutex.WaitOne();
            Primitive result = null;
            // The pool can return null when it is empty, in which case a new handle is built.
            _primitivePool.GetObject(out result);
            if (result == null)
                result = new Primitive();

            result.Activate(renderable, _globalFrame);
            _primitiveList.Add(result);

            // Computed while the lock is still held, so the new primitive gets its cube from the
            // ambient list as it stands at insertion.
            UpdatePrimitiveAmbient(result);

            primitivelistmutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// The handle is unlisted, stripped of its renderable and returned to the pool, which can
        /// then give the same object to a later AddPrimitive, so callers must drop their reference.
        /// </summary>
        public void RemovePrimitive(IPrimitiveHandle handle)
        {
            primitivelistmutex.WaitOne();
            Primitive pp = handle as Primitive;
            _primitiveList.Remove(pp);
            pp.Deactivate();
            _primitivePool.PutObject(pp);
            primitivelistmutex.ReleaseMutex();
        }

        public void UpdatePrimitive(IPrimitiveHandle handle)
        {
            Primitive primitive = handle as Primitive;
            UpdatePrimitiveAmbient(primitive);
        }

        /// <summary>
        /// Classification runs in this order: the first directional light becomes the sky light and
        /// joins no list; a shadowed directional light displaces an unshadowed sky light; otherwise
        /// directional and point lights go to the standard list, ambient lights to the ambient
        /// list, and everything else to the extend list.
        /// </summary>
        public ILightHandle AddLight(ILight light)
        {
            primitivelistmutex.WaitOne();
            Light result = null;
            _lightPool.GetObject(out result);
            if (result == null)
                result = new Light();

            result.Activate(light, _globalFrame);
            if (_skyLight == null)
            {
                if (LightFactory.Instance.IsDirectionalLight(light.GetDetailedTypeHandle()))
                {
                    // Both early returns release the mutex themselves, because they skip the
                    // release at the end of the method.
                    _skyLight = result;
                    {primitivelistmutex.ReleaseMutex();return result;}
                }
            }
            else
            {
                // The displaced sky light moves to the standard list, so it still lights
                // primitives through the ordinary slots.
                if (!_skyLight.GetLight().EnableShadow && LightFactory.Instance.IsDirectionalLight(light.GetDetailedTypeHandle()) && light.EnableShadow)
                {
                    _standardLightList.Add(_skyLight);
                    _skyLight = result;
                    { primitivelistmutex.ReleaseMutex(); return result; }
                }
            }

            if (LightFactory.Instance.IsDirectionalLight(light.GetDetailedTypeHandle()) ||
                LightFactory.Instance.IsPointLight(light.GetDetailedTypeHandle()))
                _standardLightList.Add(result);
            else if (LightFactory.Instance.IsAmbientLight(light.GetDetailedTypeHandle()))
            {
                _ambientLightList.Add(result);
                // Adding an ambient light can change which light is nearest, so the cube of every
                // primitive is chosen again.
                for (int i = 0; i < _primitiveList.Count; i++)
                    UpdatePrimitiveAmbient(_primitiveList.Data[i]);
            }
            else
                _extendLightList.Add(result);
            primitivelistmutex.ReleaseMutex();
            return result;
        }

        /// <summary>
        /// When the sky light is removed, a replacement is taken out of the standard list.
        /// Otherwise the light leaves the list matching its type, and removing an ambient light
        /// causes every primitive's cube to be chosen again.
        /// </summary>
        public void RemoveLight(ILightHandle handle)
        {
            primitivelistmutex.WaitOne();
            Light light = handle as Light;
            if(light==_skyLight)
            {
                _skyLight=null;
                for(int i=0;i<_standardLightList.Count;++i)
                {
                    // Chooses the first shadow-casting directional light. If there is none, the
                    // first directional light found is used. For example, with standard list
                    // [point, dirA(no shadow), dirB(shadow)], dirA is taken first and then
                    // replaced by dirB, and the loop stops.
                    if (LightFactory.Instance.IsDirectionalLight(_standardLightList.Data[i].GetLight().GetDetailedTypeHandle()))
                    {
                        if(_skyLight==null)
                        {
                            _skyLight = _standardLightList.Data[i];
                            if (!_skyLight.GetLight().EnableShadow)
                                continue;
                            else
                                break;
                        }
                        else
                        {
                            if (_standardLightList.Data[i].GetLight().EnableShadow)
                            {
                                _skyLight = _standardLightList.Data[i];
                                break;
                            }
                        }
                    }
                }
                // The replacement is unlisted so that it is not counted twice, once in slot 0 and
                // again as a standard light.
                if(_skyLight!=null)
                    _standardLightList.Remove(_skyLight);
            }
            else if (LightFactory.Instance.IsDirectionalLight(light.GetLight().GetDetailedTypeHandle()) ||
           LightFactory.Instance.IsPointLight(light.GetLight().GetDetailedTypeHandle()))
                _standardLightList.Remove(light);
            else if (LightFactory.Instance.IsAmbientLight(light.GetLight().GetDetailedTypeHandle()))
            {
                _ambientLightList.Remove(light);
                for (int i = 0; i < _primitiveList.Count; i++)
                    UpdatePrimitiveAmbient(_primitiveList.Data[i]);
            }
            else
                _extendLightList.Remove(light);

            // Deactivate runs before the handle goes back to the pool, so a pooled Light holds no
            // ILight reference.
            light.Deactivate();
            _lightPool.PutObject(light);
            primitivelistmutex.ReleaseMutex();
        }

        /// <summary>
        /// Called after a light's settings change. An ambient light causes every primitive's cube
        /// to be chosen again, and a directional light may take over the sky role.
        /// </summary>
        public void UpdateLight(ILightHandle handle)
        {
            Light light = handle as Light;
            if (LightFactory.Instance.IsAmbientLight(light.GetLight().GetDetailedTypeHandle()))
            {
                for (int i = 0; i < _primitiveList.Count; i++)
                    UpdatePrimitiveAmbient(_primitiveList.Data[i]);
            }
            if (LightFactory.Instance.IsDirectionalLight(light.GetLight().GetDetailedTypeHandle()))
            {
                // Promotion happens when there is no sky light, or when the current one has no
                // shadow and this one does. The previous sky light, if any, returns to the
                // standard list and this light leaves it.
                if (_skyLight == null || (!_skyLight.GetLight().EnableShadow && light.GetLight().EnableShadow))
                {
                    _standardLightList.Remove(light);
                    if(_skyLight!=null)
                        _standardLightList.Add(_skyLight);
                    _skyLight = light;
                }
            }
        }

        /// <summary>
        /// Only renderables added through AddStaticPrimitive are updated here.
        /// </summary>
        public void Update(float deltaTime)
        {
            for (int i = 0; i < _staticPrimitives.Count; i++)
                _staticPrimitives[i].GetRenderable().Update(deltaTime);
        }

        /// <summary>
        /// Stored without validation; GetVisibleSet copies these values into each VisibleSet2.
        /// </summary>
        public void SetGlobalFog(bool enable, Vector4 color, float minDist, float maxDist)
        {
            _fogEnable = enable;
            _fogColor = color;
            _fogMinDist = minDist;
            _fogMaxDist = maxDist;
        }

        public void GetGlobalFog(out bool enable, out Vector4 color, out float minDist, out float maxDist)
        {
            enable = _fogEnable;
            color = _fogColor;
            minDist = _fogMinDist;
            maxDist = _fogMaxDist;
        }

        public void SetGlobalWind(bool enable, Vector4 windParams)
        {
            _windEnable = enable;
            _windParams = windParams;
        }

        public void GetGlobalWind(out bool enable, out Vector4 windParams)
        {
            enable = _windEnable;
            windParams = _windParams;
        }

        /// <summary>
        /// Builds a Primitive directly rather than from the pool and does not compute its ambient
        /// cube, so the cube stays null until UpdatePrimitive or a change to an ambient light
        /// chooses it.
        /// </summary>
        public void AddStaticPrimitive(IRenderable renderable, uint litGroup, bool isReflectable, bool underwater, IReflectPlaneHandle reflectPlane, int lightmapID)
        {
            primitivelistmutex.WaitOne();
            Primitive prim = new Primitive();
            prim.Activate(renderable, _globalFrame);
            prim.SetLightGroupFlags(litGroup);
            prim.SetLightmapID(lightmapID);
            prim.EnableReflect(isReflectable);
            prim.SetReflectPlaneHandle(reflectPlane);
            prim.EnableUnderwater(underwater);
            _primitiveList.Add(prim);
            _staticPrimitives.Add(prim);

            primitivelistmutex.ReleaseMutex();
        }

        public void AddStaticLight(ILight light,uint litGroup,bool excluded)
        {
            primitivelistmutex.WaitOne();
            // AddLight takes the same mutex again; System.Threading.Mutex is re-entrant for its
            // owning thread, and each WaitOne here is matched by one ReleaseMutex.
            Light l = AddLight(light) as Light;
            // SetLightLitGroups ends in UpdateLight, so the new group mask is in place before any
            // sky-light promotion check.
            SetLightLitGroups(l, litGroup, excluded);
            primitivelistmutex.ReleaseMutex();
        }

        /// <summary>
        /// A linear search that returns the first plane whose name equals the argument, or null if
        /// none does.
        /// </summary>
        public IReflectPlaneHandle GetReflectPlaneByName(string name)
        {
            for (int i = 0; i < _reflectPlaneList.Count; i++)
            {
                ReflectPlane rp = _reflectPlaneList[i];
                if (rp.GetName() == name)
                    return rp;
            }
            return null;
        }

        /// <summary>
        /// Planes are appended without the mutex, and GetVisibleSet only runs its reflection search
        /// when this list is non-empty.
        /// </summary>
        public IReflectPlaneHandle AddReflectPlane(Plane plane)
        {
            ReflectPlane result = new ReflectPlane(plane);
            _reflectPlaneList.Add(result);
            return result;
        }

        /// <summary>
        /// Primitives still pointing at the plane have their handle cleared first, so none of them
        /// keeps a handle to a plane that is no longer listed.
        /// </summary>
        public void RemoveReflectPlane(IReflectPlaneHandle handle)
        {
            ReflectPlane plane = handle as ReflectPlane;
            for (int i = 0; i < _primitiveList.Count; i++)
                _primitiveList.Data[i].OnRemoveRefectPlane(plane);
            _reflectPlaneList.Remove(plane);
        }

        /// <summary>
        /// The ambient cube is chosen again because the group mask decides which ambient lights
        /// pass IsAffact.
        /// </summary>
        public void SetPrimitiveLitGroups(IPrimitiveHandle handle, uint groupFlags)
        {
            Primitive prim = handle as Primitive;
            prim.SetLightGroupFlags(groupFlags);
            UpdatePrimitive(handle);
        }

        public void SetLightLitGroups(ILightHandle handle, uint groupFlags, bool exclude)
        {
            Light light = handle as Light;
            light.SetLightGroupFlags(groupFlags, exclude);
            UpdateLight(handle);
        }

        /// <summary>
        /// Picks the ambient light nearest by squared distance from its Position to the
        /// bounding-sphere centre, among lights whose IsAffact accepts the primitive. A later light
        /// at an equal distance wins, since only a strictly greater distance is skipped.
        /// </summary>
        private void UpdatePrimitiveAmbient(Primitive primitive)
        {
            Sphere sphere;
            primitive.GetRenderable().GetSphere(out sphere);

            float dmin = 1000000.0f;
            for (int i = 0; i < _ambientLightList.Count; i++)
            {
                if (_ambientLightList.Data[i].IsAffact(primitive))
                {
                    ILight ambientLight = _ambientLightList.Data[i].GetLight();
                    AmbientLight al = ambientLight as AmbientLight;
                    float tmpDist = Vector3.DistanceSquared(al.Position, sphere.center);
                    // The 1000000 starting value also serves as the range limit: a light at
                    // squared distance 4 sets the cube and lowers the limit to 4, while a light at
                    // 1000000 exactly may set the cube but still leaves dmin unchanged.
                    if (tmpDist > dmin)
                        continue;

                    dmin = tmpDist;
                    primitive.SetAmbientCube(al.GetColorCube());
                }
            }
            // Reached without returning only when no accepted light was closer than squared
            // distance 1000000 (distance 1000), and in that case the cube is cleared even if a
            // light at exactly that distance set it.
            if (dmin < 1000000.0f)
                return;

            primitive.SetAmbientCube(null);
        }

        /// <summary>
        /// The arguments are only read; GetVisibleSet copies this box into vs.sceneBound.
        /// </summary>
        public void SetVirtualBound(ref Vector3 vMin, ref Vector3 vMax)
        {
            _virtualBound.min = vMin;
            _virtualBound.max = vMax;
        }

        /// <summary>
        /// Builds one frame's visible set. It advances the frame counter, copies the global
        /// settings, collects shadow casters, culls the main view with bit 0x1, and then may cull
        /// one reflection view with bit 0x2 and fill the underwater set.
        /// </summary>
        public void GetVisibleSet(VisibleSet2 vs, ViewState viewState, uint flags)
        {
            // Incremented before any pass, so marks left from the previous call no longer count.
            _globalFrame.Frame++;

            vs.Reset();

            vs.sceneBound = _virtualBound;
            vs.fogColor = _fogColor;
            vs.fogMinDist = _fogMinDist;
            vs.fogMaxDist = _fogMaxDist;
            vs.fogEnable = _fogEnable;
            vs.windEnable = _windEnable;
            vs.windParams = _windParams;
            vs.skyLight = _skyLight;

            // Shadow casters are taken from every listed primitive without frustum culling, and
            // only when the sky light casts shadows.
            if (_skyLight != null && _skyLight.GetLight().EnableShadow)
            {
                for (int i = 0; i < _primitiveList.Count; i++)
                {
                    if (_primitiveList.Data[i].GetRenderable().CastShadow &&
                        _primitiveList.Data[i].GetRenderable().ContainsOpaque() && 
                        _primitiveList.Data[i].GetRenderable().IsEnabled())
                        vs.AppendShadowCaster(_primitiveList.Data[i]);
                }
            }

            // The main pass uses the zero plane, so there is no reflection clipping and primitives
            // are marked with bit 0x1.
            GetViewSet(viewState.frustum, ref _zeroPlane, vs.viewSet, 0x1);

            if (_reflectPlaneList.Count > 0)
            {
                // Only the first opaque visible primitive that has a plane and passes the eye test
                // drives the reflection; the break below ends the search.
                for (int i = 0; i < vs.viewSet.opaquePrimitiveCount; i++)
                {
                    IReflectPlaneHandle rph = vs.viewSet.opaquePrimitives[i].primitive.GetReflectPlaneHandle();
                    if (rph == null)
                        continue;

                    rph.GetReflectPlane(out _tempPlane);
                    //倒影面偏移
                    Plane reflectPlane = new Plane(_tempPlane.Normal.X, _tempPlane.Normal.Y, _tempPlane.Normal.Z, _tempPlane.D + rph.GetWaterAmplifier());
                    //视景面
                    Plane reflectPlane2 = new Plane(_tempPlane.Normal.X, _tempPlane.Normal.Y, _tempPlane.Normal.Z, _tempPlane.D - rph.GetWaterAmplifier());
                    // For example, a stored D of 0 with an amplifier of 0.2 gives D values of 0.2
                    // for the clip plane and -0.2 for the underwater plane. The candidate is
                    // skipped when the eye's signed distance to the first of these is negative.
                    if (Math3D.PlaneSignedDistance(ref reflectPlane, ref viewState.eye) < 0.0f)
                        continue;

                    // The mirrored view is built from the unshifted plane, while culling uses the
                    // shifted one.
                    ViewState.ViewStateFromReflect(_tempReflectViewState, viewState, _tempPlane, true);

                    vs.reflectPlane = rph;
                    // The reflection pass ORs bit 0x2 onto the same frame stamp, so primitives
                    // seen in both passes hold 0x3.
                    GetViewSet(_tempReflectViewState.frustum, ref reflectPlane, vs.reflectSet, 0x2);
                    // Draws only on the main view set, so the underwater set can only contain
                    // primitives the main pass accepted.
                    GetUnderwaterViewSet(ref reflectPlane2, vs.viewSet, vs.underwaterSet);
                    break;
                }

                // viewSet 中没有找到，取透明  截取水面上的视景面和倒影面
                if (vs.reflectPlane == null)
                {
                    // Used as a fallback when the opaque search chose no plane. The same steps are
                    // repeated for translucent primitives, and the return ends the method after
                    // the first match.
                    for (int i = 0; i < vs.viewSet.translucentPrimitiveCount; i++)
                    {
                        IReflectPlaneHandle rph = vs.viewSet.translucentPrimitives[i].primitive.GetReflectPlaneHandle();
                        if (rph == null)
                            continue;

                        rph.GetReflectPlane(out _tempPlane);
                        Plane reflectPlane = new Plane(_tempPlane.Normal.X, _tempPlane.Normal.Y, _tempPlane.Normal.Z, _tempPlane.D + rph.GetWaterAmplifier());
                        Plane reflectPlane2 = new Plane(_tempPlane.Normal.X, _tempPlane.Normal.Y, _tempPlane.Normal.Z, _tempPlane.D - rph.GetWaterAmplifier());
                        if (Math3D.PlaneSignedDistance(ref reflectPlane, ref viewState.eye) < 0.0f)
                            continue;

                        ViewState.ViewStateFromReflect(_tempReflectViewState, viewState, _tempPlane, true);

                        vs.reflectPlane = rph;
                        GetViewSet(_tempReflectViewState.frustum, ref reflectPlane, vs.reflectSet, 0x2);
                        GetUnderwaterViewSet(ref reflectPlane2, vs.viewSet, vs.underwaterSet);

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Culls all primitives against six frustum planes and, when reflectPlane is not the zero
        /// plane, against that plane too. Survivors are marked with reflectID and appended to
        /// viewSet with their lights. Extend lights are then culled and each one is given the
        /// visible primitives it lights.
        /// </summary>
        private void GetViewSet(Plane[] frustum, ref Plane reflectPlane, ViewSet2 viewSet, uint reflectID)
        {
            int i;
            Primitive primitive;
            IRenderable renderable;
            bool visible;
            for (i = 0; i < _primitiveList.Count; i++)
            {
                primitive = _primitiveList.Data[i];
                renderable = primitive.GetRenderable();
                // Disabled renderables are skipped before any bounds test and never receive a
                // visibility mark.
                if (!renderable.IsEnabled())
                    continue;

                visible = true;
                renderable.GetAABB(out _tempAABB);

                // In a reflection pass, primitives not flagged reflectable are dropped, as are
                // those whose box the plane test reports as All.
                if (reflectPlane != Math3D.ZeroPlane)
                {
                    if (!primitive.IsReflectable() || AABB.AABBClipPlane(ref _tempAABB, ref reflectPlane) == PlaneClipCode.All)
                        continue;
                }

                // The frustum array must hold at least six planes; a box reported as All against
                // any one of them is culled.
                for (int j = 0; j < 6; j++)
                {
                    if (AABB.AABBClipPlane(ref _tempAABB, ref frustum[j]) == PlaneClipCode.All)
                    {
                        visible = false;
                        break;
                    }
                }
                
                if (!visible)
                    continue;

                // This mark must be set before the extend-light pass below, which selects its
                // primitives through IsVisible(reflectID).
                primitive.SetVisible(reflectID);
                // The flag only accumulates; once one visible renderable needs screen depth, it
                // stays set for this view set.
                viewSet.needScreenDepth = viewSet.needScreenDepth || renderable.NeedScreenDepth();
                if (renderable.ContainsOpaque())
                {
                    int opaqueId = viewSet.AppendOpaquePrimitive();
                    viewSet.opaquePrimitives[opaqueId].primitive = primitive;
                    viewSet.opaquePrimitives[opaqueId].ambientColors = null;
                    viewSet.opaquePrimitives[opaqueId].lightmapID = primitive.GetLightmapID();
                    viewSet.opaquePrimitives[opaqueId].lightCount = 0;

                    if (renderable.ContainsLitable())
                    {
                        viewSet.opaquePrimitives[opaqueId].ambientColors = primitive.GetAmbientCube();
                        // The sky light always takes slot 0 when its group test passes, before any
                        // standard lights are added.
                        if (_skyLight != null && _skyLight.IsAffectGroup(primitive.GetLitGroupFlags()))
                        {
                            viewSet.opaquePrimitives[opaqueId].standardLights[0] = _skyLight;
                            viewSet.opaquePrimitives[opaqueId].lightCount++;
                        }
                        // When SimplifyLighting is on, litable primitives get at most the sky
                        // light and the ambient cube, and the extend-light pass is skipped.
                        if (!VisibilitySystemFactory.Instance.SimplifyLighting)
                        {
                            for (int k = 0; k < _standardLightList.Count; k++)
                            {
                                Light light = _standardLightList.Data[k];
                                if (light.IsAffact(primitive))
                                {
                                    // Opaque primitives take at most four lights in total. With
                                    // the sky light in slot 0, at most three standard lights
                                    // follow.
                                    viewSet.opaquePrimitives[opaqueId].standardLights[viewSet.opaquePrimitives[opaqueId].lightCount++] = light;
                                    if (viewSet.opaquePrimitives[opaqueId].lightCount == 4)
                                        break;
                                }
                            }
                        }
                    }
                }

                if (renderable.ContainsTranslucent())
                {
                    viewSet.useScreenRefraction = viewSet.useScreenRefraction || renderable.ContainsScreenRefraction();
                    int transId = viewSet.AppendTranslucent();
                    viewSet.translucentPrimitives[transId].primitive = primitive;
                    viewSet.translucentPrimitives[transId].ambientColors = null;
                    viewSet.translucentPrimitives[transId].lightmapID = primitive.GetLightmapID();
                    // Translucent primitives share one light array: standard lights first (up to
                    // four, counting the sky light) and then extend lights.
                    viewSet.translucentPrimitives[transId].standardLightCount = 0;
                    viewSet.translucentPrimitives[transId].extendLightCount = 0;

                    if (renderable.ContainsLitable())
                    {
                        viewSet.translucentPrimitives[transId].ambientColors = primitive.GetAmbientCube();
                        if (_skyLight != null && _skyLight.IsAffectGroup(primitive.GetLitGroupFlags()))
                        {
                            viewSet.translucentPrimitives[transId].lights[0] = _skyLight;
                            viewSet.translucentPrimitives[transId].standardLightCount++;
                        }

                        if (!VisibilitySystemFactory.Instance.SimplifyLighting)
                        {
                            for (int k = 0; k < _standardLightList.Count; k++)
                            {
                                Light light = _standardLightList.Data[k];
                                if (light.IsAffact(primitive))
                                {
                                    viewSet.translucentPrimitives[transId].lights[viewSet.translucentPrimitives[transId].standardLightCount++] = light;
                                    if (viewSet.translucentPrimitives[transId].standardLightCount == 4)
                                        break;
                                }
                            }

                            for (int k = 0; k < _extendLightList.Count; k++)
                            {
                                Light light = _extendLightList.Data[k];
                                if (light.IsAffact(primitive))
                                {
                                    // The next free index equals the number of lights already
                                    // stored, and the array holds at most eight. With three
                                    // standard lights, extend lights fill indices 3 to 7.
                                    int remainCount = viewSet.translucentPrimitives[transId].standardLightCount + viewSet.translucentPrimitives[transId].extendLightCount;
                                    if (remainCount == 8)
                                        break;

                                    viewSet.translucentPrimitives[transId].lights[remainCount] = light;
                                    viewSet.translucentPrimitives[transId].extendLightCount++;
                                }
                            }
                        }
                    }
                }
            }

            if (!VisibilitySystemFactory.Instance.SimplifyLighting)
            {
                // Extend lights are culled by bounding sphere. A light whose GetSphere returns
                // false skips every test and counts as visible.
                for (i = 0; i < _extendLightList.Count; i++)
                {
                    Light light = _extendLightList.Data[i];

                    bool visible2 = true;
                    if (light.GetLight().GetSphere(out _tempSphere))
                    {
                        // In a reflection pass, a sphere reported as All against the reflection
                        // plane is dropped before the frustum checks.
                        if (reflectPlane != Math3D.ZeroPlane && Sphere.SphereClipPlane(ref _tempSphere,ref reflectPlane) == PlaneClipCode.All)
                        {
                            visible2 = false;//in water intersect
                        }
                        else
                        {
                            for (int k = 0; k < 6; k++)
                            {
                                if (Sphere.SphereClipPlane(ref _tempSphere, ref frustum[k]) == PlaneClipCode.All)
                                {
                                    visible2 = false;
                                    break;
                                }
                            }
                        }
                    }

                    if (!visible2)
                        continue;

                    // Marks the light with the same pass bit as the primitives, using the shared
                    // frame stamp.
                    light.SetVisible(reflectID);
                    int extendLightId = viewSet.AppendExtendLight();
                    viewSet.extendLights[extendLightId].light = light;
                    for (int j = 0; j < _primitiveList.Count; j++)
                    {
                        Primitive litPrimitive = _primitiveList.Data[j];
                        IRenderable litRenderable = litPrimitive.GetRenderable();
                        // Collects only primitives marked in this same pass that are litable,
                        // contain opaque parts and pass the light's group and bounds test.
                        // Translucent lighting was already handled per primitive above.
                        if (litPrimitive.IsVisible(reflectID) && litRenderable.ContainsLitable() &&
                               litRenderable.ContainsOpaque() && light.IsAffact(litPrimitive))
                        {
                            Debug.Assert(litPrimitive != null);
                            viewSet.extendLights[extendLightId].AddPrimitive(litPrimitive);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies underwater-flagged primitives from an already-built view set into
        /// underwaterViewSet, using the plane lowered by the water amplifier. Only the primitive
        /// reference is copied, without lights, ambient cube or lightmap.
        /// </summary>
        private void GetUnderwaterViewSet(ref Plane reflectPlane, ViewSet2 viewSet, ViewSet2 underwaterViewSet)
        {
            for (int i = 0; i < viewSet.opaquePrimitiveCount; i++)
            {
                if (!viewSet.opaquePrimitives[i].primitive.IsUnderwater())
                    continue;

                IRenderable renderable = viewSet.opaquePrimitives[i].primitive.GetRenderable();
                renderable.GetAABB(out _tempAABB);
                // A primitive is left out when the box test against this plane reports None.
                if (AABB.AABBClipPlane(ref _tempAABB, ref reflectPlane) == PlaneClipCode.None)
                    continue;

                int underwaterID = underwaterViewSet.AppendOpaquePrimitive();
                underwaterViewSet.opaquePrimitives[underwaterID].primitive = viewSet.opaquePrimitives[i].primitive;
            }

            // Translucent entries get the same filter and are appended to the underwater set's
            // translucent list.
            for (int i = 0; i < viewSet.translucentPrimitiveCount; i++)
            {
                if (!viewSet.translucentPrimitives[i].primitive.IsUnderwater())
                    continue;

                IRenderable renderable = viewSet.translucentPrimitives[i].primitive.GetRenderable();
                renderable.GetAABB(out _tempAABB);
                if (AABB.AABBClipPlane(ref _tempAABB, ref reflectPlane) == PlaneClipCode.None)
                    continue;

                int underwaterID = underwaterViewSet.AppendTranslucent();
                underwaterViewSet.translucentPrimitives[underwaterID].primitive = viewSet.translucentPrimitives[i].primitive;
            }
        }
    }
}
