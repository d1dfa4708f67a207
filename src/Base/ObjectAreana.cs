using System;

namespace Engine.Base
{
    /// <summary>
    /// An arena of reusable objects for one frame: GetObject hands out the next object, creating
    /// it the first time its slot is used; Reset makes all of them available again (they are
    /// not cleared). Room starts at capacity and grows by growBy slots.
    /// </summary>
    public class ObjectAreana<T> where T : class, new()
    {
        private T[] _objects;
        private int _used;
        private readonly int _growBy;

        public ObjectAreana(int capacity, int growBy)
        {
            _objects = new T[capacity];
            _growBy = growBy;
        }

        public T GetObject()
        {
            if (_used == _objects.Length)
            {
                Array.Resize(ref _objects, _objects.Length + _growBy);
            }
            if (_objects[_used] == null)
            {
                _objects[_used] = new T();
            }
            return _objects[_used++];
        }

        /// <summary>The index-th object handed out since the last Reset.</summary>
        public T GetUsedObject(int index)
        {
            if (index < 0 || index >= _used)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            return _objects[index];
        }

        public int CurrentUsage { get { return _used; } }

        public void Reset()
        {
            _used = 0;
        }
    }
}
