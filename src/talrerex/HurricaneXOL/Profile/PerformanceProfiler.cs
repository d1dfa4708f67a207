using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace com.talrerex.HurricaneXOL.Profile
{
    public class PerformanceProfiler
    {
        public static PerformanceProfiler DefaultInstance => throw null;

        public void BeginProfileElement(int processorType, int hardwareCategory, string name) => throw null;
        public void EndProfileElement(int processorType, int hardwareCategory) => throw null;
        public void CountClippedSfxActor() => throw null;
        public static class PROFILER_RENDER_TYPE
        {
            public const int TYPE_INFO = 0;
        }
    }

    public enum ProcessorType
    {
        XNA
    }

    public enum HardwareCategory
    {
        UNCLASSIFIED
    }

    public enum ProfileElements
    {
        Others
    }
}
