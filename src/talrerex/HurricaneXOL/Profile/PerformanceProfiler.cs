using System.Collections.Generic;
using System.Diagnostics;

namespace com.talrerex.HurricaneXOL.Profile
{
    /// <summary>
    /// Times named elements. Each (processor, category) pair keeps its own stack of open elements,
    /// so elements of one pair may nest; EndProfileElement closes the latest one of the pair and adds
    /// its time to the total of its name.
    /// </summary>
    public class PerformanceProfiler
    {
        private static readonly PerformanceProfiler _defaultInstance = new PerformanceProfiler();

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Dictionary<long, Stack<KeyValuePair<string, long>>> _open = new Dictionary<long, Stack<KeyValuePair<string, long>>>();
        private readonly Dictionary<string, long> _totals = new Dictionary<string, long>();
        private readonly object _lock = new object();
        private int _clippedSfxActors;

        public static PerformanceProfiler DefaultInstance { get { return _defaultInstance; } }

        public void BeginProfileElement(int processorType, int hardwareCategory, string name)
        {
            long key = ((long)processorType << 32) | (uint)hardwareCategory;
            lock (_lock)
            {
                Stack<KeyValuePair<string, long>> stack;
                if (!_open.TryGetValue(key, out stack))
                {
                    stack = new Stack<KeyValuePair<string, long>>();
                    _open.Add(key, stack);
                }
                stack.Push(new KeyValuePair<string, long>(name, _clock.ElapsedTicks));
            }
        }

        /// <summary>Closing a pair that has no open element does nothing.</summary>
        public void EndProfileElement(int processorType, int hardwareCategory)
        {
            long key = ((long)processorType << 32) | (uint)hardwareCategory;
            lock (_lock)
            {
                Stack<KeyValuePair<string, long>> stack;
                if (!_open.TryGetValue(key, out stack) || stack.Count == 0)
                {
                    return;
                }
                KeyValuePair<string, long> element = stack.Pop();
                long total;
                _totals.TryGetValue(element.Key, out total);
                _totals[element.Key] = total + _clock.ElapsedTicks - element.Value;
            }
        }

        public void CountClippedSfxActor()
        {
            System.Threading.Interlocked.Increment(ref _clippedSfxActors);
        }

        public static class PROFILER_RENDER_TYPE
        {
            public const int TYPE_INFO = 0;
        }
    }

    /// <summary>Processor groups; the values do not collide with the other element groups.</summary>
    public enum ProcessorType
    {
        XNA = 1
    }

    public enum HardwareCategory
    {
        UNCLASSIFIED = 0
    }

    public enum ProfileElements
    {
        Others = 2
    }
}
