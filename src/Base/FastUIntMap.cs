using System.Collections.Generic;

namespace Engine.Base
{
    /// <summary>A ulong-keyed map. Adding a key again replaces its value.</summary>
    public class FastUIntMap<T>
    {
        private readonly Dictionary<ulong, T> _map;

        public FastUIntMap(int capacity)
        {
            _map = new Dictionary<ulong, T>(capacity);
        }

        public void Add(ulong key, T value)
        {
            _map[key] = value;
        }

        /// <summary>Sets value and returns true when the key is present; otherwise leaves value alone.</summary>
        public bool Find(ulong key, ref T value)
        {
            T found;
            if (!_map.TryGetValue(key, out found))
            {
                return false;
            }
            value = found;
            return true;
        }
    }
}
