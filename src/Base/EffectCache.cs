/*
 * Builds and caches, for one shader template, the effect for each sub-shader code together with
 * wrappers for its parameters. GetWrapper first looks the 64-bit code up in a map. On a miss it
 * forms the effect name from the template name and the code, then asks the EffectManager for it.
 * It either logs and returns null, or binds every parameter by semantic and stores the result.
 * Each ManageredEffectParameter forwards a value to its EffectParameter inside a profiler element,
 * so the time spent setting parameters is recorded under the XNA processor type. A cache instance
 * serves the single template code fixed at construction.
 */
using System;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Profile;
using Engine.Device;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Engine.Base
{
    public class EffectCache
    {
        /// <summary>
        /// Wraps one EffectParameter so that every write is timed. Each overload brackets the
        /// matching EffectParameter.SetValue between BeginProfileElement and EndProfileElement,
        /// using the XNA processor type, the unclassified hardware category and the label SetValue.
        /// </summary>
        public class ManageredEffectParameter
        {
            /// <summary>
            /// Public, so it can also be read or written directly, bypassing the profiling done by
            /// the overloads below.
            /// </summary>
            public EffectParameter effectParameter;
            private bool first = true;

            /// <summary>
            /// The parameter passed in is whatever the effect's semantic lookup returned; it is
            /// stored as is, with no check here.
            /// </summary>
            public ManageredEffectParameter(EffectParameter ep)
            {
                effectParameter = ep;
            }

            /// <summary>
            /// Every overload below repeats this three-step pattern and only the value type
            /// differs, so each Begin call stays paired with exactly one End call.
            /// </summary>
            public void SetValue(bool value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);               
            }

            public void SetValue(bool[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(float value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(float[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(int value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(int[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            /// <summary>
            /// Takes the matrix by ref, which avoids copying the struct into this call; it is still
            /// passed by value to EffectParameter.SetValue.
            /// </summary>
            public void SetValue(ref Matrix value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Matrix[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Quaternion value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Quaternion[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value); 
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(string value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            /// <summary>
            /// The profiler label is the same SetValue as for the constant overloads, so texture
            /// binds and constant writes land in one element name and category.
            /// </summary>
            public void SetValue(Texture value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector2 value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector2[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector3 value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector3[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector4 value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            public void SetValue(Vector4[] value)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

            /// <summary>
            /// The only overload that takes a range. SetArrayRange(start, end) is called before
            /// SetValue, so the range is already set on the parameter when the array is written.
            /// </summary>
            public void SetValue(Vector4[] value, int start, int end)
            {
                PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED, "SetValue");
                effectParameter.SetArrayRange(start, end);
                effectParameter.SetValue(value);
                PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProcessorType.XNA, (int)HardwareCategory.UNCLASSIFIED);
            }

        }

        /// <summary>
        /// Holds one effect and one ManageredEffectParameter per semantic. All fields are filled
        /// once in GetWrapper, and the same object is then returned to every caller asking for that
        /// sub-shader code.
        /// </summary>
        public class EffectWrapper
        {
            /// <summary>
            /// The effect returned by EffectManager.GetEffectByName for this wrapper's name.
            /// </summary>
            public StdEffect effect;
            public ManageredEffectParameter VS_REG_PM_1;
            public ManageredEffectParameter VS_REG_PM_2;
            public ManageredEffectParameter VS_REG_PM_3;

            public ManageredEffectParameter SkinLinkNum;

            public ManageredEffectParameter MatrixArrayCol0;
            public ManageredEffectParameter MatrixArrayCol1;
            public ManageredEffectParameter MatrixArrayCol2;

            public ManageredEffectParameter UVAnimationFactor;

            public ManageredEffectParameter TimeFunction;

            public ManageredEffectParameter LightNum;
            public ManageredEffectParameter LightVectors;
            public ManageredEffectParameter LightColors;
            public ManageredEffectParameter LightRangeNear;
            public ManageredEffectParameter LightRangeFar;

            public ManageredEffectParameter LightmapConstant;
            public ManageredEffectParameter Lightmap;

            public ManageredEffectParameter AmbientColor;
            public ManageredEffectParameter AmbientCube;

            public ManageredEffectParameter TranslucentConstant;
            public ManageredEffectParameter TranslucentMap;

            public ManageredEffectParameter EmitColor;
            public ManageredEffectParameter EmitMap;

            public ManageredEffectParameter RefractionConstant;
            public ManageredEffectParameter EnvironmentMap;

            public ManageredEffectParameter ReflectionColor;
            public ManageredEffectParameter ReflectionMap;

            public ManageredEffectParameter DiffuseColor;
            public ManageredEffectParameter DiffuseMap;

            public ManageredEffectParameter BumpConstant;
            public ManageredEffectParameter NormalMap;

            public ManageredEffectParameter SpecularColor;
            public ManageredEffectParameter SpecularMap;

            /// <summary>
            /// Bound to the semantic PI_Wind. Every other field here is bound to a semantic spelled
            /// exactly like the field.
            /// </summary>
            public ManageredEffectParameter WindParams;

            public ManageredEffectParameter CustomMap0;
            public ManageredEffectParameter CustomMap1;
            public ManageredEffectParameter CustomMap2;
        }

        /// <summary>
        /// Index into the template name list kept by EffectCacheManager; it is used to rebuild the
        /// effect name on a cache miss.
        /// </summary>
        private int _templateCode;

        /// <summary>
        /// Names of effects already reported as missing. It keeps the warning and the flag dump to
        /// once per name, even though a missing effect is looked up again on every call.
        /// </summary>
        private List<string> _invalidFXList = new List<string>();

        /// <summary>
        /// Maps sub-shader code to wrapper; only successful lookups are ever added.
        /// </summary>
        private FastUIntMap<EffectWrapper> _map = new FastUIntMap<EffectWrapper>(5);

        public EffectCache(int templateCode)
        {
            _templateCode = templateCode;
        }

        /// <summary>
        /// Returns the cached wrapper, or builds and caches one. When the effect does not exist it
        /// returns null, and that null is not cached.
        /// </summary>
        public EffectWrapper GetWrapper(UInt64 subShaderCode, EffectManager eftMgr)
        {
            EffectWrapper ew = null;

            // On a hit, the string formatting and all parameter lookups are skipped.
            if (_map.Find(subShaderCode, ref ew))
            {
                return ew;
            }

            // The name is the template name, an underscore, and the code in decimal. Example: a
            // template named Mesh with the Skin and Lightmap bits set gives the code (1<<0)|(1<<6)
            // = 65 and the name Mesh_65.
            string FXName = string.Format("{0}_{1}", EffectCacheManager.GetTemplateName(_templateCode), subShaderCode);
           

            StdEffect eft = eftMgr.GetEffectByName(FXName);

            if (eft == null)
            {
                if (!_invalidFXList.Contains(FXName))
                {
                    _invalidFXList.Add(FXName);

                    Log.Instance.Warn(string.Format("{0}.fx not valid or not exist!", FXName));

                    // Walks each flag index from 0 to Flag.Max - 1 and logs the name of every bit
                    // set in the code; for code 65 it prints SKIN and LIGHTMAP. This relies on
                    // Flags and FlagNames sharing the order of the Flag enum.
                    for (int i = 0; i < (int)EffectCacheManager.Flag.Max; ++i)
                    {
                        if ((subShaderCode & EffectCacheManager.Flags[i]) == EffectCacheManager.Flags[i])
                        {
                            Log.Instance.Info(string.Format("\tflag contains : {0}", EffectCacheManager.FlagNames[i]));
                        }
                    }
                }
                // Nothing is added to _map, so the next call with this code repeats the effect
                // lookup but not the logging.
                return null;
            }

            // Every parameter is resolved here, once, by its semantic string, so later writes
            // through the wrapper need no name lookup.
            ew = new EffectWrapper();
            ew.effect = eft;

            ew.VS_REG_PM_1 = new ManageredEffectParameter(eft.GetParameterBySemantic("VS_REG_PM_1"));
            ew.VS_REG_PM_2 = new ManageredEffectParameter(eft.GetParameterBySemantic("VS_REG_PM_2"));
            ew.VS_REG_PM_3 = new ManageredEffectParameter(eft.GetParameterBySemantic("VS_REG_PM_3"));

            ew.SkinLinkNum = new ManageredEffectParameter(eft.GetParameterBySemantic("SkinLinkNum"));
            ew.MatrixArrayCol0 = new ManageredEffectParameter(eft.GetParameterBySemantic("MatrixArrayCol0"));
            ew.MatrixArrayCol1 = new ManageredEffectParameter(eft.GetParameterBySemantic("MatrixArrayCol1"));
            ew.MatrixArrayCol2 = new ManageredEffectParameter(eft.GetParameterBySemantic("MatrixArrayCol2"));

            ew.UVAnimationFactor = new ManageredEffectParameter(eft.GetParameterBySemantic("UVAnimationFactor"));

            ew.TimeFunction = new ManageredEffectParameter(eft.GetParameterBySemantic("TimeFunction"));

            ew.LightNum = new ManageredEffectParameter(eft.GetParameterBySemantic("LightNum"));
            ew.LightVectors = new ManageredEffectParameter(eft.GetParameterBySemantic("LightVectors"));
            ew.LightColors = new ManageredEffectParameter(eft.GetParameterBySemantic("LightColors"));
            ew.LightRangeNear = new ManageredEffectParameter(eft.GetParameterBySemantic("LightRangeNear"));
            ew.LightRangeFar = new ManageredEffectParameter(eft.GetParameterBySemantic("LightRangeFar"));

            ew.LightmapConstant = new ManageredEffectParameter(eft.GetParameterBySemantic("LightmapConstant"));
            ew.Lightmap = new ManageredEffectParameter(eft.GetParameterBySemantic("Lightmap"));

            ew.AmbientColor = new ManageredEffectParameter(eft.GetParameterBySemantic("AmbientColor"));
            ew.AmbientCube = new ManageredEffectParameter(eft.GetParameterBySemantic("AmbientCube"));

            ew.TranslucentConstant = new ManageredEffectParameter(eft.GetParameterBySemantic("TranslucentConstant"));
            ew.TranslucentMap = new ManageredEffectParameter(eft.GetParameterBySemantic("TranslucentMap"));

            ew.EmitColor = new ManageredEffectParameter(eft.GetParameterBySemantic("EmitColor"));
            ew.EmitMap = new ManageredEffectParameter(eft.GetParameterBySemantic("EmitMap"));

            ew.RefractionConstant = new ManageredEffectParameter(eft.GetParameterBySemantic("RefractionConstant"));
            ew.EnvironmentMap = new ManageredEffectParameter(eft.GetParameterBySemantic("EnvironmentMap"));

            ew.ReflectionColor = new ManageredEffectParameter(eft.GetParameterBySemantic("ReflectionColor"));
            ew.ReflectionMap = new ManageredEffectParameter(eft.GetParameterBySemantic("ReflectionMap"));

            ew.DiffuseColor = new ManageredEffectParameter(eft.GetParameterBySemantic("DiffuseColor"));
            ew.DiffuseMap = new ManageredEffectParameter(eft.GetParameterBySemantic("DiffuseMap"));

            ew.BumpConstant = new ManageredEffectParameter(eft.GetParameterBySemantic("BumpConstant"));
            ew.NormalMap = new ManageredEffectParameter(eft.GetParameterBySemantic("NormalMap"));

            ew.SpecularColor = new ManageredEffectParameter(eft.GetParameterBySemantic("SpecularColor"));
            ew.SpecularMap = new ManageredEffectParameter(eft.GetParameterBySemantic("SpecularMap"));

            ew.WindParams = new ManageredEffectParameter(eft.GetParameterBySemantic("PI_Wind"));

            ew.CustomMap0 = new ManageredEffectParameter(eft.GetParameterBySemantic("CustomMap0"));
            ew.CustomMap1 = new ManageredEffectParameter(eft.GetParameterBySemantic("CustomMap1"));
            ew.CustomMap2 = new ManageredEffectParameter(eft.GetParameterBySemantic("CustomMap2"));
            // The wrapper is stored only after every field is set, so a wrapper taken from the map
            // has all its parameters bound.
            _map.Add(subShaderCode, ew);

            return ew;
        }
    }
}
