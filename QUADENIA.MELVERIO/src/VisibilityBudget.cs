using System;
using System.Runtime.InteropServices;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Memory policy of the replay visibility override and of pose-actor loads: how much free RAM,
    /// commit and GPU budget counts as healthy, limited or critical, and how many extra scenery
    /// renderers each level allows.
    /// </summary>
    internal static class VisibilityBudget
    {
        private const ulong MiB = 1024UL * 1024UL;
        private const ulong CriticalRam = 1536UL * MiB, LimitedRam = 3072UL * MiB;
        private const ulong CriticalCommit = 2048UL * MiB, LimitedCommit = 4096UL * MiB;
        private const ulong CriticalGpu = 384UL * MiB, LimitedGpu = 1024UL * MiB;
        /// <summary>Limited pressure, a latched budget or missing telemetry cap extras at this many renderers.</summary>
        internal const int LimitedRenderers = 64;
        /// <summary>The lease table holds 512 renderers, so no budget may exceed it.</summary>
        internal const int MaxRenderers = 512;
        internal const float ResumeSeconds = 10f;

        /// <summary>
        /// The override runs only in an isolated, ready replay that is not recording, in MemorySafe
        /// mode. Native keeps the game's culling.
        /// </summary>
        internal static bool ShouldRun(bool replayReady, bool isolated, bool recording, ReplayVisibilityMode mode)
            => replayReady && isolated && !recording && mode == ReplayVisibilityMode.MemorySafe;

        private static ulong GpuFree(VisibilityMemorySample sample)
            => sample.GpuBudget > sample.GpuUsage ? sample.GpuBudget - sample.GpuUsage : 0UL;

        /// <summary>
        /// The first limit that is critical, else the first that is low; None when all are fine.
        /// </summary>
        private static VisibilityMemoryLimit Tightest(VisibilityMemorySample sample, bool critical)
        {
            if (sample.RamKnown && sample.AvailableRam < (critical ? CriticalRam : LimitedRam)) return VisibilityMemoryLimit.Ram;
            if (sample.RamKnown && sample.AvailableCommit < (critical ? CriticalCommit : LimitedCommit)) return VisibilityMemoryLimit.Commit;
            if (sample.GpuKnown && GpuFree(sample) < (critical ? CriticalGpu : LimitedGpu)) return VisibilityMemoryLimit.Gpu;
            return VisibilityMemoryLimit.None;
        }

        /// <summary>
        /// Critical when any known figure is below its critical floor; Limited when one is below its
        /// low floor or when RAM cannot be read at all; otherwise Normal.
        /// </summary>
        internal static VisibilityPressure Classify(VisibilityMemorySample sample)
        {
            if (Tightest(sample, true) != VisibilityMemoryLimit.None) return VisibilityPressure.Critical;
            if (!sample.RamKnown || Tightest(sample, false) != VisibilityMemoryLimit.None) return VisibilityPressure.Limited;
            return VisibilityPressure.Normal;
        }

        /// <summary>
        /// Critical memory, now or latched, releases every extra; limited or latched pressure caps
        /// the configured budget at 64.
        /// </summary>
        internal static int EffectiveLimit(int configured, VisibilityPressure pressure, bool pressureLatched, bool criticalLatched)
        {
            int limit = Math.Max(0, Math.Min(MaxRenderers, configured));
            if (pressure == VisibilityPressure.Critical || criticalLatched) return 0;
            if (pressure == VisibilityPressure.Limited || pressureLatched) return Math.Min(limit, LimitedRenderers);
            return limit;
        }

        /// <summary>
        /// New renderers admitted per half-second sample: growth slows as memory gets tighter.
        /// </summary>
        internal static int AdmissionsPerSample(VisibilityPressure pressure)
            => pressure == VisibilityPressure.Critical ? 0 : pressure == VisibilityPressure.Limited ? 8 : 32;

        /// <summary>
        /// Whether the game itself would draw a renderer: every present source (culling group,
        /// culling volume, the renderer's own state at indexing) must allow it.
        /// </summary>
        internal static bool NativeVisibility(bool? groupEnabled, bool? volumeEntered, bool originalEnabled)
            => (groupEnabled ?? true) && (volumeEntered ?? true) && originalEnabled;

        internal static bool CanResume(VisibilityPressure pressure, float healthySeconds)
            => pressure == VisibilityPressure.Normal && healthySeconds >= ResumeSeconds;

        internal static string CriticalReason(VisibilityMemorySample sample)
        {
            switch (Tightest(sample, true))
            {
                case VisibilityMemoryLimit.Ram: return "Free RAM is below " + CriticalRam / MiB + " MB";
                case VisibilityMemoryLimit.Commit: return "Free commit is below " + CriticalCommit / MiB + " MB";
                case VisibilityMemoryLimit.Gpu: return "Free GPU budget is below " + CriticalGpu / MiB + " MB";
                default: return "Memory is not critical";
            }
        }

        internal static string Headroom(VisibilityMemorySample sample)
        {
            string ram = sample.RamKnown
                ? "ramFreeMB=" + sample.AvailableRam / MiB + "/" + sample.TotalRam / MiB + " commitFreeMB=" + sample.AvailableCommit / MiB
                : "ram=unknown";
            string gpu = sample.GpuKnown
                ? "gpuFreeMB=" + GpuFree(sample) / MiB + "/" + sample.GpuBudget / MiB
                : "gpu=unknown";
            return ram + " " + gpu;
        }
    }

    /// <summary>
    /// Reads free RAM and commit (GlobalMemoryStatusEx) and the local video-memory budget of the
    /// adapter the game renders on (DXGI 1.4 QueryVideoMemoryInfo). The adapter is found once by
    /// vendor and device id and held until Dispose. Where an API is missing, its figures are
    /// reported unknown.
    /// </summary>
    internal sealed unsafe class VisibilityMemoryProbe : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            internal uint Length, MemoryLoad;
            internal ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct VideoMemoryInfo { internal ulong Budget, CurrentUsage, AvailableForReservation, CurrentReservation; }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        private static Guid _factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        private static Guid _adapter3Id = new Guid("645967a4-1392-4310-a798-8053ce3e93fd");
        // vtable slots: IUnknown 0-2, IDXGIFactory1.EnumAdapters1 12, IDXGIAdapter1.GetDesc1 10,
        // IDXGIAdapter3.QueryVideoMemoryInfo 14.
        private const int ReleaseSlot = 2, EnumAdapters1Slot = 12, GetDesc1Slot = 10, QueryVideoMemorySlot = 14;
        private const int DescriptionBytes = 256, DescSize = 304;

        private IntPtr _adapter;
        private bool _adapterSearched, _ramFailed;

        internal VisibilityMemorySample Read(int vendorId, int deviceId)
        {
            var sample = new VisibilityMemorySample();
            if (!_ramFailed)
            {
                try
                {
                    var status = new MemoryStatus { Length = (uint)sizeof(MemoryStatus) };
                    if (GlobalMemoryStatusEx(ref status))
                    {
                        sample.RamKnown = true;
                        sample.TotalRam = status.TotalPhys;
                        sample.AvailableRam = status.AvailPhys;
                        sample.AvailableCommit = status.AvailPageFile;
                    }
                }
                catch (DllNotFoundException) { _ramFailed = true; }
                catch (EntryPointNotFoundException) { _ramFailed = true; }
            }
            if (!_adapterSearched) { _adapterSearched = true; _adapter = FindAdapter(vendorId, deviceId); }
            if (_adapter != IntPtr.Zero)
            {
                var info = new VideoMemoryInfo();
                var query = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, VideoMemoryInfo*, int>)Slot(_adapter, QueryVideoMemorySlot);
                if (query(_adapter, 0u, 0, &info) >= 0)
                {
                    sample.GpuKnown = true;
                    sample.GpuBudget = info.Budget;
                    sample.GpuUsage = info.CurrentUsage;
                }
            }
            return sample;
        }

        private static void* Slot(IntPtr instance, int slot) => (*(void***)instance)[slot];

        private static void Release(IntPtr instance)
        {
            if (instance != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(instance, ReleaseSlot))(instance);
        }

        /// <summary>
        /// The DXGI 1.4 adapter with the given ids, or the first one that has DXGI 1.4 when no id
        /// matches. Zero when DXGI is unavailable.
        /// </summary>
        private static IntPtr FindAdapter(int vendorId, int deviceId)
        {
            IntPtr factory;
            try { if (CreateDXGIFactory1(ref _factoryId, out factory) < 0 || factory == IntPtr.Zero) return IntPtr.Zero; }
            catch (DllNotFoundException) { return IntPtr.Zero; }
            catch (EntryPointNotFoundException) { return IntPtr.Zero; }
            IntPtr fallback = IntPtr.Zero, match = IntPtr.Zero;
            try
            {
                var enumerate = (delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(factory, EnumAdapters1Slot);
                byte* desc = stackalloc byte[DescSize];
                for (uint index = 0; match == IntPtr.Zero; index++)
                {
                    IntPtr adapter;
                    if (enumerate(factory, index, &adapter) < 0 || adapter == IntPtr.Zero) break;
                    try
                    {
                        var getDesc = (delegate* unmanaged[Stdcall]<IntPtr, byte*, int>)Slot(adapter, GetDesc1Slot);
                        bool same = getDesc(adapter, desc) >= 0 &&
                            *(uint*)(desc + DescriptionBytes) == (uint)vendorId && *(uint*)(desc + DescriptionBytes + 4) == (uint)deviceId;
                        IntPtr adapter3;
                        Guid id = _adapter3Id;
                        var query = (delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)Slot(adapter, 0);
                        if (query(adapter, &id, &adapter3) < 0 || adapter3 == IntPtr.Zero) continue;
                        if (same) match = adapter3;
                        else if (fallback == IntPtr.Zero) fallback = adapter3;
                        else Release(adapter3);
                    }
                    finally { Release(adapter); }
                }
            }
            finally { Release(factory); }
            if (match != IntPtr.Zero) { Release(fallback); return match; }
            return fallback;
        }

        public void Dispose()
        {
            Release(_adapter);
            _adapter = IntPtr.Zero;
        }
    }
}
