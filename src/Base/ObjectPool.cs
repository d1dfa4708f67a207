using System.Collections.Generic;

namespace Engine.Base
{
    /// <summary>
    /// Keeps up to capacity returned objects for reuse. GetObject gives the most recently returned
    /// one, or default(T) (null) when the pool is empty, and the caller then makes a new one.
    /// Objects returned to a full pool are dropped.
    /// </summary>
    public class ObjectPool<T>
    {
        private readonly Stack<T> _objects;
        private readonly int _capacity;

        public ObjectPool(int capacity)
        {
            _capacity = capacity;
            _objects = new Stack<T>(capacity);
        }

        public void GetObject(out T obj)
        {
            obj = _objects.Count > 0 ? _objects.Pop() : default(T);
        }

        public void PutObject(T obj)
        {
            if (_objects.Count < _capacity)
            {
                _objects.Push(obj);
            }
        }
    }
}
