using System.Threading;

namespace Engine.Base
{
    public interface IUniqueObject
    {
        int GetUniqueID();
    }

    /// <summary>
    /// Gives every object a distinct ID (1, 2, 3, ... in construction order, across threads), used
    /// as a cache key for meshes, skeletons, materials and vertex formats.
    /// </summary>
    public class UniqueObject : IUniqueObject
    {
        private static int _lastID;
        private readonly int _uniqueID = Interlocked.Increment(ref _lastID);

        public int GetUniqueID()
        {
            return _uniqueID;
        }
    }
}
