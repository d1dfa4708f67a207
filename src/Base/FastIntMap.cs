using System.Collections.Generic;

namespace Engine.Base
{
    /// <summary>
    /// An int-keyed map whose values can also be walked by index, in the order their keys were
    /// first added. Adding a key again replaces its value in place.
    /// </summary>
    public class FastIntMap<T>
    {
        private readonly Dictionary<int, int> _indices = new Dictionary<int, int>();
        private readonly List<T> _values = new List<T>();

        public FastIntMap()
        {
        }

        public void Add(int key, T value)
        {
            int index;
            if (_indices.TryGetValue(key, out index))
            {
                _values[index] = value;
            }
            else
            {
                _indices.Add(key, _values.Count);
                _values.Add(value);
            }
        }

        /// <summary>Sets value and returns true when the key is present; otherwise leaves value alone.</summary>
        public bool Find(int key, ref T value)
        {
            int index;
            if (!_indices.TryGetValue(key, out index))
            {
                return false;
            }
            value = _values[index];
            return true;
        }

        public int Count { get { return _values.Count; } }

        public T GetData(int index)
        {
            return _values[index];
        }

        public void Clear()
        {
            _indices.Clear();
            _values.Clear();
        }
    }
}
