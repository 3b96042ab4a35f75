// Stand-in for Unity (Unity.Profiling / UnityEngine.Profiling): ProfilerMarker and Profiler; nothing is recorded.
using System;

namespace Unity.Profiling
{
    public readonly struct ProfilerMarker
    {
        readonly string m_Name;

        public ProfilerMarker(string name) { m_Name = name; }

        public AutoScope Auto() => new AutoScope(this);

        public readonly struct AutoScope : IDisposable
        {
            readonly ProfilerMarker m_Marker;
            internal AutoScope(ProfilerMarker marker) { m_Marker = marker; }
            public void Dispose() { }
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void EndThreadProfiling() { }

        // Managed-heap figures stand in for the engine's allocator totals.
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes is long heap && heap > 0 ? heap : GC.GetTotalMemory(false);
    }
}
