using System;

namespace Engine.Base
{
    /// <summary>
    /// A list whose backing array is exposed for fast loops: the items are Data[0..Count-1].
    /// Full, it grows by growBy slots. Remove keeps the order of the remaining items.
    /// </summary>
    public class FastList<T>
    {
        private T[] _data;
        private int _count;
        private readonly int _growBy;

        public FastList(int capacity, int growBy)
        {
            _data = new T[capacity];
            _growBy = growBy;
        }

        public T[] Data { get { return _data; } }
        public int Count { get { return _count; } }

        public void Add(T item)
        {
            if (_count == _data.Length)
            {
                Array.Resize(ref _data, _data.Length + _growBy);
            }
            _data[_count++] = item;
        }

        /// <summary>Removes the first occurrence of item, if any.</summary>
        public void Remove(T item)
        {
            int index = Array.IndexOf(_data, item, 0, _count);
            if (index < 0)
            {
                return;
            }
            _count--;
            Array.Copy(_data, index + 1, _data, index, _count - index);
            _data[_count] = default(T);
        }
    }
}
