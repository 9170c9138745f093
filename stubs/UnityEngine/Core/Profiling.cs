// Stand-in for the Unity engine (it can't be had here): profiler counters answered from the .NET runtime, holding only what the client calls.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static string logFile { get; set; }
        /// <summary>
        /// Always 0 here. Unity reports the object's native memory size.
        /// </summary>
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => Process.GetCurrentProcess().WorkingSet64;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string m_name;
        public ProfilerCategory(string name) { m_name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public override string ToString() => m_name;
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    /// <summary>Counters that the .NET runtime can answer (GC, memory) report values; render counters stay invalid at zero.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        string m_stat;
        bool m_valid;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { m_stat = statName, m_valid = Read(statName).HasValue };
        static long? Read(string stat) => stat switch
        {
            "GC Allocated In Frame" => 0,
            "GC Used Memory" or "GC Reserved Memory" => GC.GetTotalMemory(false),
            "Total Used Memory" or "System Used Memory" => GC.GetTotalMemory(false),
            "Total Reserved Memory" => Process.GetCurrentProcess().WorkingSet64,
            _ => null,
        };
        public bool Valid => m_valid;
        public long CurrentValue => Read(m_stat ?? "") ?? 0;
        public long LastValue => CurrentValue;
        public void Start() { }
        public void Reset() { }
        public void Dispose() { m_valid = false; }
    }
}
