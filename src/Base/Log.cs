using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Engine.Base
{
    /// <summary>
    /// Console log. Lines are "INFO ...", "INFO [Category] ...", "WARN ..." and "ERROR ..."
    /// (errors on the error stream). A message with no arguments is written as it is, so callers
    /// may pass text that is already formatted. StartTick/EndTick time a span in milliseconds;
    /// the spans nest per thread.
    /// </summary>
    public class Log
    {
        public enum Category
        {
            Anim,
            Resource
        }

        private static readonly Log _instance = new Log();

        [ThreadStatic]
        private static Stack<long> _ticks;

        public static Log Instance { get { return _instance; } }

        public void Info(string format, params object[] args)
        {
            Console.Out.WriteLine("INFO " + Format(format, args));
        }

        public void Info(Category category, string format, params object[] args)
        {
            Console.Out.WriteLine("INFO [" + category + "] " + Format(format, args));
        }

        public void Warn(string format, params object[] args)
        {
            Console.Out.WriteLine("WARN " + Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            Console.Error.WriteLine("ERROR " + Format(format, args));
        }

        public void StartTick()
        {
            if (_ticks == null)
            {
                _ticks = new Stack<long>();
            }
            _ticks.Push(Stopwatch.GetTimestamp());
        }

        /// <summary>Milliseconds since the matching StartTick on this thread (0 without one).</summary>
        public double EndTick()
        {
            if (_ticks == null || _ticks.Count == 0)
            {
                return 0.0;
            }
            return Stopwatch.GetElapsedTime(_ticks.Pop()).TotalMilliseconds;
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
