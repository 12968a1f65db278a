// Stands in for the Unity engine's Unity.Collections (NativeArray, Allocator, NativeArrayOptions) and UnityEngine.Profiling
// (Profiler memory figures, read from the .NET runtime).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    // A managed array behind the native-array surface.
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Items = (T[])array.Clone(); }

        public int Length => m_Items?.Length ?? 0;
        public bool IsCreated => m_Items != null;
        public T this[int index]
        {
            get => m_Items[index];
            set => m_Items[index] = value;
        }
        public T[] ToArray() => (T[])m_Items.Clone();
        public void CopyTo(T[] array) => Array.Copy(m_Items, array, m_Items.Length);
        public void Dispose() => m_Items = null;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0L, GC.GetGCMemoryInfo().HeapSizeBytes - GC.GetTotalMemory(false));
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
