// Stand-in for XNA Framework 3.1 (Microsoft.Xna.Framework.Graphics effects) written for this engine:
// only the members the engine calls. An Effect holds the parameters and techniques declared in its
// asset file (see the format in Content.cs); nothing is compiled or run. Parameters keep the last
// value set and give it back through the GetValue* getters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// The pool holds nothing in this stub. In XNA, effects created with one pool share their
    /// parameters marked shared. Here sharing comes only from the shared flag on each parameter,
    /// which makes EffectParameter.Clone return the same object.
    /// </summary>
    public class EffectPool : IDisposable
    {
        public EffectPool()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Effect : GraphicsResource
    {
        private bool _begun;

        internal Effect(GraphicsDevice graphicsDevice, IList<EffectParameter> parameters, IList<EffectTechnique> techniques) : base(graphicsDevice)
        {
            Parameters = new EffectParameterCollection(parameters);
            Techniques = new EffectTechniqueCollection(techniques);
            CurrentTechnique = techniques.Count > 0 ? techniques[0] : null;
        }

        public EffectTechnique CurrentTechnique { get; set; }
        public EffectParameterCollection Parameters { get; private set; }
        public EffectTechniqueCollection Techniques { get; private set; }

        /// <summary>A copy with the same parameters (and their values) and techniques.</summary>
        public virtual Effect Clone(GraphicsDevice device)
        {
            EffectParameter[] parameters = new EffectParameter[Parameters.Count];
            for (int i = 0; i < parameters.Length; i++)
                parameters[i] = Parameters[i].Clone();
            EffectTechnique[] techniques = new EffectTechnique[Techniques.Count];
            for (int i = 0; i < techniques.Length; i++)
                techniques[i] = Techniques[i].Clone();
            Effect clone = new Effect(device, parameters, techniques);
            int current = Techniques.IndexOf(CurrentTechnique);
            clone.CurrentTechnique = current < 0 ? null : techniques[current];
            return clone;
        }

        /// <summary>
        /// This only marks the effect as begun. Unlike XNA, no render states or shader constants
        /// reach the device, and End has nothing to undo.
        /// </summary>
        public void Begin()
        {
            if (_begun)
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            _begun = true;
        }

        public void End()
        {
            if (!_begun)
                throw new InvalidOperationException("Begin must be called before End.");
            _begun = false;
        }
    }

    /// <summary>
    /// Keeps the last value set as floats (bool as 1/0, int converted, vectors, quaternions and
    /// matrices by their fields in order), textures and strings as objects. After
    /// SetArrayRange(start, end), array values write only elements start..end-1 and keep the rest.
    /// A value never set reads as zero. A shared parameter is one object in every effect that has it,
    /// clones included.
    /// </summary>
    public sealed class EffectParameter
    {
        private float[] _values = new float[0];
        private object _object;
        private int _rangeStart;
        private int _rangeEnd = -1;

        private readonly bool _shared;

        internal EffectParameter(string name, string semantic, bool shared)
        {
            Name = name;
            Semantic = semantic;
            _shared = shared;
        }

        public string Name { get; private set; }
        public string Semantic { get; private set; }

        public void SetArrayRange(int start, int end)
        {
            _rangeStart = start;
            _rangeEnd = end;
        }

        public void SetValue(bool value) { Set(value ? 1f : 0f); }
        public void SetValue(bool[] value) { SetArray(Array.ConvertAll(value, b => b ? 1f : 0f)); }
        public void SetValue(int value) { Set((float)value); }
        public void SetValue(int[] value) { SetArray(Array.ConvertAll(value, i => (float)i)); }
        public void SetValue(float value) { Set(value); }
        public void SetValue(float[] value) { SetArray(value); }
        public void SetValue(Matrix value) { Set(value); }
        public void SetValue(Matrix[] value) { SetArray(value); }
        public void SetValue(Quaternion value) { Set(value); }
        public void SetValue(Quaternion[] value) { SetArray(value); }
        public void SetValue(Vector2 value) { Set(value); }
        public void SetValue(Vector2[] value) { SetArray(value); }
        public void SetValue(Vector3 value) { Set(value); }
        public void SetValue(Vector3[] value) { SetArray(value); }
        public void SetValue(Vector4 value) { Set(value); }
        public void SetValue(Vector4[] value) { SetArray(value); }
        public void SetValue(string value) { _object = value; }
        public void SetValue(Texture value) { _object = value; }

        public int GetValueInt32() { return (int)GetArray<float>(1)[0]; }
        public float GetValueSingle() { return GetArray<float>(1)[0]; }
        public Vector4 GetValueVector4() { return GetArray<Vector4>(1)[0]; }
        public Vector4[] GetValueVector4Array(int count) { return GetArray<Vector4>(count); }
        public Matrix GetValueMatrix() { return GetArray<Matrix>(1)[0]; }
        public Texture2D GetValueTexture2D() { return _object as Texture2D; }

        internal EffectParameter Clone()
        {
            if (_shared)
                return this;
            EffectParameter clone = (EffectParameter)MemberwiseClone();
            clone._values = (float[])_values.Clone();
            return clone;
        }

        private void Set<T>(T value)
            where T : struct
        {
            _values = MemoryMarshal.Cast<T, float>(new T[] { value }).ToArray();
        }

        private void SetArray<T>(T[] value)
            where T : struct
        {
            float[] values = MemoryMarshal.Cast<T, float>(value).ToArray();
            if (_rangeEnd < 0)
            {
                _values = values;
                return;
            }
            int width = values.Length / Math.Max(value.Length, 1);
            int start = _rangeStart * width;
            int end = Math.Min(_rangeEnd, value.Length) * width;
            if (_values.Length < end)
                Array.Resize(ref _values, end);
            Array.Copy(values, start, _values, start, Math.Max(end - start, 0));
        }

        private T[] GetArray<T>(int count)
            where T : struct
        {
            T[] result = new T[count];
            Span<float> target = MemoryMarshal.Cast<T, float>(result.AsSpan());
            _values.AsSpan(0, Math.Min(_values.Length, target.Length)).CopyTo(target);
            return result;
        }
    }

    public sealed class EffectParameterCollection : ReadOnlyCollection<EffectParameter>
    {
        internal EffectParameterCollection(IList<EffectParameter> parameters) : base(parameters)
        {
        }
    }

    public sealed class EffectTechnique
    {
        internal EffectTechnique(string name, IList<EffectPass> passes)
        {
            Name = name;
            Passes = new EffectPassCollection(passes);
        }

        public string Name { get; private set; }
        public EffectPassCollection Passes { get; private set; }

        internal EffectTechnique Clone()
        {
            EffectPass[] passes = new EffectPass[Passes.Count];
            for (int i = 0; i < passes.Length; i++)
                passes[i] = new EffectPass(Passes[i].Name);
            return new EffectTechnique(Name, passes);
        }
    }

    public sealed class EffectTechniqueCollection : ReadOnlyCollection<EffectTechnique>
    {
        internal EffectTechniqueCollection(IList<EffectTechnique> techniques) : base(techniques)
        {
        }
    }

    public sealed class EffectPass
    {
        private bool _begun;

        internal EffectPass(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// This only toggles a flag. In XNA, beginning a pass sets that pass's shaders and states
        /// on the device, and nothing here does so.
        /// </summary>
        public void Begin()
        {
            if (_begun)
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            _begun = true;
        }

        public void End()
        {
            if (!_begun)
                throw new InvalidOperationException("Begin must be called before End.");
            _begun = false;
        }
    }

    public sealed class EffectPassCollection : ReadOnlyCollection<EffectPass>
    {
        internal EffectPassCollection(IList<EffectPass> passes) : base(passes)
        {
        }
    }
}
