/*
 * Keeps replay recordings as time-ordered frames split into segments of about two seconds, each
 * backed by a RecordingFrameList, and cuts time windows from that buffer or from any time-ordered
 * frame list. Windows rebase frame times to the window start, and they rebuild door and prop state
 * for their first frame. Buffers and windows share segment stores through Retain/Release reference
 * counts, so a store outlives the buffer while a window still holds it. Alongside sit the
 * replay-exit Harmony patches, health protection for the local player during replay, an LRU lookup
 * cache, a bit-exact binary writer, an atomic file commit, a cancellable save-close-open sequence,
 * rotation snapping and route audio settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Comfort.Common;
using EFT;
using EFT.AssetsManager;
using EFT.Ballistics;
using EFT.Communications;
using EFT.InventoryLogic;
using EFT.Interactive;
using EFT.Weather;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Rolling frame buffer. Add appends frames in time order and starts a new segment once the
    /// active one spans two seconds. TrimBefore drops whole segments from the front. Window seals
    /// the active segment and returns a view that retains the segments it covers, so trimming or
    /// releasing the buffer later does not free them under the view.
    /// </summary>
    internal sealed class ReplayBufferFrames<T> : ReplayFrameCollection<T>, IRecordingFrameStorage, IRecordingFrameMetrics
    {
        /// <summary>
        /// One storage chunk. Times runs parallel to Store, one entry per frame, and Read and the
        /// windows use it to map indices without touching the store. CameraFrames counts this
        /// chunk's frames that carry a usable camera FOV.
        /// </summary>
        internal sealed class Segment
        {
            internal RecordingFrameList<T> Store;
            internal int CameraFrames;
            internal readonly List<float> Times = new List<float>();
        }

        private readonly List<Segment> _segments = new List<Segment>();
        private readonly string _directory;
        private readonly bool _sparse;
        /// <summary>
        /// Door and prop state gathered from every frame in sparse mode. Each new segment's store
        /// is seeded with a snapshot of it.
        /// </summary>
        private readonly RecordingWorldState _world = new RecordingWorldState();
        private readonly Action _beforeWrite;
        private Segment _active;
        private bool _sealed;
        /// <summary>
        /// Starts at 1 because the creator holds the first reference.
        /// </summary>
        private int _references = 1;
        /// <summary>
        /// Frames in the live segments. TrimBefore lowers it and Release resets it.
        /// </summary>
        private int _count;
        /// <summary>
        /// The Max values are high-water marks over every frame ever added; neither TrimBefore nor
        /// Release lowers them, unlike CameraFrames.
        /// </summary>
        public int MaxActors { get; private set; }
        public int MaxDoors { get; private set; }
        public int MaxBones { get; private set; }
        public int MaxProps { get; private set; }
        public int CameraFrames { get; private set; }
        internal ReplayBufferFrames(string directory, bool sparse = false) : this(directory, sparse, null) { }

        internal ReplayBufferFrames(string directory, bool sparse, Action beforeWrite)
        {
            _directory = directory; _sparse = sparse; _beforeWrite = beforeWrite;
        }
        public override int Count { get { return _count; } }
        public override bool IsReadOnly { get { return _sealed; } }
        /// <summary>
        /// Reports the first non-null store failure, taken in segment order, or null when no store
        /// has failed.
        /// </summary>
        public Exception Failure { get { return _segments.Select(s => s.Store.Failure).FirstOrDefault(e => e != null); } }
        internal int SegmentCount { get { return _segments.Count; } }
        /// <summary>
        /// Accepts only DemoWorldFrame or DemoPoseFrame. A frame of any other type fails the cast
        /// to DemoPoseFrame.
        /// </summary>
        internal static float FrameTime(T frame)
        {
            DemoWorldFrame world = frame as DemoWorldFrame;
            return world != null ? world.Time : ((DemoPoseFrame)(object)frame).Time;
        }
        public override void Add(T frame)
        {
            if (_sealed) throw new InvalidOperationException("Replay buffer is sealed.");
            float time = FrameTime(frame);
            // A timestamp equal to the last stored one is accepted, so only strictly earlier
            // frames are rejected.
            if (float.IsNaN(time) || float.IsInfinity(time) || _segments.Count != 0 && time < _segments[_segments.Count - 1].Times.Last()) throw new ArgumentException("Replay buffer samples must have ordered, finite timestamps.");
            // A new segment starts when the frame is at least two seconds past the active
            // segment's first frame. Example: frames at 0.0, 1.5 and 2.0 put 2.0 in a new segment,
            // because 2.0 - 0.0 >= 2.
            if (_active == null || time - _active.Times[0] >= 2f)
            {
                if (_active != null) _active.Store.Seal();
                // Waits on the segment before the one just sealed, so storage errors surface here
                // as RecordingStorageException before another segment is opened.
                if (_segments.Count > 1)
                {
                    var previous = _segments[_segments.Count - 2].Store;
                    previous.WaitForWrites();
                    if (previous.Failure != null) throw new RecordingStorageException(previous.Failure);
                }
                _active = new Segment { Store = new RecordingFrameList<T>(_directory, _sparse, _beforeWrite) };
                // Seeding the new store with the state observed so far lets it start from full
                // door and prop state without reading older segments.
                if (_sparse) _active.Store.SeedWorldState(_world.Snapshot());
                _segments.Add(_active);
            }
            _active.Store.Add(frame); _active.Times.Add(time); ++_count;
            var world = frame as DemoWorldFrame;
            if (world != null)
            {
                MaxActors = Math.Max(MaxActors, world.Actors.Count);
                MaxDoors = Math.Max(MaxDoors, world.Doors.Count);
                MaxProps = Math.Max(MaxProps, world.Props.Count);
                foreach (DemoActorState actor in world.Actors) MaxBones = Math.Max(MaxBones, actor.Bones?.Count ?? 0);
                // Only frames with a positive, non-NaN FOV count as camera frames, both in the
                // buffer total and in the segment tally that TrimBefore later subtracts.
                if (world.CameraFov > 0f && !float.IsNaN(world.CameraFov))
                {
                    ++CameraFrames;
                    ++_active.CameraFrames;
                }
            }
            // Observing after the frame is stored means the next segment's seed includes this
            // frame.
            if (_sparse) _world.Observe(frame as DemoWorldFrame);
        }
        /// <summary>
        /// Walks the segments and subtracts each one's length until the index falls inside one.
        /// Example: with segments of 3 and 5 frames, index 4 reads frame 1 of the second segment.
        /// </summary>
        protected override T Read(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            foreach (Segment segment in _segments)
            {
                if (index < segment.Times.Count) return segment.Store[index];
                index -= segment.Times.Count;
            }
            throw new ArgumentOutOfRangeException("index");
        }
        /// <summary>
        /// Drops the first segment only while the second one starts at or before the cutoff, so the
        /// remaining first segment still covers the cutoff. Example: with starts 0, 2 and 4 and a
        /// cutoff of 3, the segment at 0 is dropped and the one at 2 stays. At least one segment
        /// always remains.
        /// </summary>
        internal void TrimBefore(float cutoff)
        {
            while (_segments.Count > 1 && _segments[1].Times[0] <= cutoff)
            {
                Segment removed = _segments[0];
                _segments.RemoveAt(0);
                _count -= removed.Times.Count;
                CameraFrames -= removed.CameraFrames;
                removed.Store.Release();
            }
        }
        /// <summary>
        /// Seals and detaches the active segment, so the next Add opens a fresh one. Frames already
        /// in the window are then never appended to.
        /// </summary>
        internal ReplayBufferWindow<T> Window(float start, float end)
        {
            if (Count == 0 || end < start) throw new InvalidOperationException("Replay buffer has no complete samples.");
            if (_active != null) _active.Store.Seal();
            _active = null;
            float[] times = _segments.SelectMany(s => s.Times).ToArray();
            // An exact hit on start is used as is. Otherwise the sample just before start is used,
            // clamped to 0, so the window opens with the state in effect at start.
            int first = Array.BinarySearch(times, start);
            if (first < 0) first = Math.Max(0, ~first - 1);
            // Last is the final sample at or before end. Example: times [0, 0.5, 1, 1.5] with
            // start 0.7 and end 1.2 give first 1 and last 2, a window of two frames.
            int last = Array.BinarySearch(times, end);
            if (last < 0) last = ~last - 1;
            if (last < first) throw new InvalidOperationException("Replay buffer has no samples in the requested window.");
            // The window gets a copy of the segment array and retains each store, so later
            // trimming of this buffer leaves the window intact.
            return new ReplayBufferWindow<T>(_segments.ToArray(), first, last - first + 1, start);
        }
        public void Seal() { _sealed = true; if (_active != null) _active.Store.Seal(); }
        /// <summary>
        /// Seals first so that no frame can be added after the stores are prepared.
        /// </summary>
        public void PrepareForPlayback()
        {
            Seal();
            foreach (Segment segment in _segments) segment.Store.PrepareForPlayback();
        }
        public void Retain() { ReplayStorageReferences.Retain(ref _references, "ReplayBufferFrames"); }
        /// <summary>
        /// Only when ReplayStorageReferences.Release returns true are the stores released and the
        /// buffer emptied and left sealed.
        /// </summary>
        public void Release()
        {
            if (!ReplayStorageReferences.Release(ref _references)) return;
            foreach (Segment segment in _segments) segment.Store.Release();
            _segments.Clear();
            _count = 0;
            _active = null;
            _sealed = true;
        }
    }
    /// <summary>
    /// Fixed view over a snapshot of buffer segments. Read maps the window index onto the segments
    /// and returns a copy of the frame with its time rebased to the window start.
    /// </summary>
    internal sealed class ReplayBufferWindow<T> : ReplayFrameCollection<T>, IRecordingFrameStorage
    {
        private readonly ReplayBufferFrames<T>.Segment[] _segments;
        private readonly int _first, _count;
        private readonly float _start;
        private int _references = 1;
        internal ReplayBufferWindow(ReplayBufferFrames<T>.Segment[] segments, int first, int count, float start)
        { _segments = segments; _first = first; _count = count; _start = start; foreach (ReplayBufferFrames<T>.Segment segment in _segments) segment.Store.Retain(); }

        public override int Count { get { return _count; } }
        public Exception Failure { get { return _segments.Select(s => s.Store.Failure).FirstOrDefault(e => e != null); } }
        protected override T Read(int index)
        {
            if (_references <= 0) throw new ObjectDisposedException("ReplayBufferWindow");
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            // The window index is offset by the first selected frame, then walked through the
            // segments the same way ReplayBufferFrames.Read walks them.
            int source = _first + index;
            foreach (ReplayBufferFrames<T>.Segment segment in _segments)
            {
                if (source >= segment.Times.Count) { source -= segment.Times.Count; continue; }
                T frame = segment.Store[source];
                // Times are clamped at zero, so the sample taken from just before start plays at
                // 0. Example: with start 10, a frame at 9.8 reads as 0 and one at 10.5 reads as
                // 0.5.
                float time = Math.Max(0f, ReplayBufferFrames<T>.FrameTime(frame) - _start);
                var world = frame as DemoWorldFrame;
                if (world != null)
                {
                    DemoWorldFrame copy = world.CopyAt(time);
                    // The first frame replaces its door and prop lists with the full lookup values
                    // when those lookups exist, and otherwise keeps the frame's own lists.
                    if (index == 0)
                    {
                        copy.Doors = world.DoorLookup?.Values.ToList() ?? world.Doors;
                        copy.Props = world.PropLookup?.Values.ToList() ?? world.Props;
                    }
                    return (T)(object)copy;
                }
                return (T)(object)((DemoPoseFrame)(object)frame).CopyAt(time);
            }
            throw new ArgumentOutOfRangeException("index");
        }
        /// <summary>
        /// The window is fixed at construction, so sealing has nothing to do.
        /// </summary>
        public void Seal() { }
        public void PrepareForPlayback() { foreach (ReplayBufferFrames<T>.Segment segment in _segments) segment.Store.PrepareForPlayback(); }
        public void Retain() { ReplayStorageReferences.Retain(ref _references, "ReplayBufferWindow"); }
        /// <summary>
        /// The stores retained in the constructor are released once each, when the window's last
        /// reference goes.
        /// </summary>
        public void Release() { if (ReplayStorageReferences.Release(ref _references)) foreach (ReplayBufferFrames<T>.Segment segment in _segments) segment.Store.Release(); }
    }
    /// <summary>
    /// Window over any time-ordered IList&lt;T&gt;. The list is retained and released only when it
    /// also implements IRecordingFrameStorage.
    /// </summary>
    internal sealed class ReplayRecordingWindow<T> : ReplayFrameCollection<T>, IRecordingFrameStorage
    {
        private readonly IList<T> _source;
        private readonly IRecordingFrameStorage _storage;
        private readonly int _first, _count;
        private readonly float _start;
        private int _references;
        internal ReplayRecordingWindow(IList<T> source, float start, float end)
        {
            _references = 1;
            if ((_source = source).Count == 0) throw new InvalidOperationException("Recording has no complete samples.");
            // _first is the last sample at or before start, clamped to 0, and the window runs
            // through the last sample at or before end. Example: times [0, 1, 2, 3], start 1.5 and
            // end 2.5 give _first 1 and _count 2.
            _start = start; _first = Math.Max(0, LowerBound(start) - 1); _count = LowerBound(end) - _first;
            if (_count < 1) throw new InvalidOperationException("Recording has no samples in the requested window.");
            _storage = source as IRecordingFrameStorage;
            if (_storage != null) _storage.Retain();
        }
        public override int Count { get { return _count; } }
        public Exception Failure { get { return _storage != null ? _storage.Failure : null; } }
        protected override T Read(int index)
        {
            if (_references <= 0) throw new ObjectDisposedException("ReplayRecordingWindow");
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index");
            T frame = _source[_first + index];
            float time = Math.Max(0f, ReplayBufferFrames<T>.FrameTime(frame) - _start);
            var world = frame as DemoWorldFrame;
            if (world != null)
            {
                DemoWorldFrame copy = world.CopyAt(time);
                // To rebuild door and prop state for the first frame, walk back from it until a
                // frame has both lookups and seed from those. Then replay the skipped frames
                // oldest first. Example: _first 5, where frames 5 and 4 lack lookups and frame 3
                // has them: seed from 3, then observe 4, then 5.
                if (index == 0)
                {
                    var tail = new List<DemoWorldFrame>();
                    var state = new RecordingWorldState();
                    for (int i = _first; i >= 0; --i)
                    {
                        var previous = (DemoWorldFrame)(object)_source[i];
                        if (previous.DoorLookup != null && previous.PropLookup != null)
                        {
                            state.Observe(new DemoWorldFrame { Doors = previous.DoorLookup.Values.ToList(), Props = previous.PropLookup.Values.ToList() });
                            break;
                        }
                        tail.Add(previous);
                    }
                    // If no earlier frame has lookups, every frame from index 0 to _first is
                    // replayed in order.
                    for (int i = tail.Count - 1; i >= 0; --i) state.Observe(tail[i]);
                    var selected = state.Snapshot();
                    copy.Doors = selected.Doors;
                    copy.Props = selected.Props;
                }
                return (T)(object)copy;
            }
            return (T)(object)((DemoPoseFrame)(object)frame).CopyAt(time);
        }
        public void Seal() { }
        public void PrepareForPlayback() { }
        public void Retain() { ReplayStorageReferences.Retain(ref _references, "ReplayRecordingWindow"); }
        public void Release() { if (ReplayStorageReferences.Release(ref _references) && _storage != null) _storage.Release(); }
        /// <summary>
        /// Binary search that returns the number of leading frames whose time is at or below the
        /// given time. The source must be sorted by frame time.
        /// </summary>
        private int LowerBound(float time)
        {
            int lo = 0, hi = _source.Count;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (ReplayBufferFrames<T>.FrameTime(_source[mid]) <= time) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }
    /// <summary>
    /// Replay exit hooks. Begin installs two Harmony patches once per process and marks an
    /// application as active. While it is active, unloading a scene that is no longer loaded
    /// completes at once, and the task returned by the menu return is captured so MenuReturned can
    /// report its completion. End clears both.
    /// </summary>
    internal static class SPTVFXReplayExit
    {
        private static bool _patched;
        private static TarkovApplication _application;
        internal static bool Active { get { return _application != null; } }
        internal static System.Threading.Tasks.Task MenuReturnTask { get; private set; }
        internal static bool MenuReturned { get { return MenuReturnTask?.Status == System.Threading.Tasks.TaskStatus.RanToCompletion; } }
        internal static void Begin(TarkovApplication application)
        {
            if (application == null) throw new ArgumentNullException("application");
            if (!_patched)
            {
                var harmony = new HarmonyLib.Harmony("quadenia.sptvfx.replay-exit");
                try
                {
                    harmony.Patch(HarmonyLib.AccessTools.Method(typeof(ModernLoadScenesFromPreset), "UnloadScene"), prefix: new HarmonyLib.HarmonyMethod(typeof(SPTVFXReplayExit), "UnloadScenePrefix"));
                    harmony.Patch(HarmonyLib.AccessTools.Method(typeof(TarkovApplication), "ComebackToMainMenu"), postfix: new HarmonyLib.HarmonyMethod(typeof(SPTVFXReplayExit), "MenuReturnPostfix"));
                    _patched = true;
                }
                catch { harmony.UnpatchSelf(); throw; }
            }
            _application = application;
            // Clears any task captured in an earlier session, so MenuReturned reports false until
            // the new menu return runs.
            MenuReturnTask = null;
        }
        internal static void End() { _application = null; MenuReturnTask = null; }
        internal static bool UnloadScenePrefix(string sceneName, Action<float> progressCallback, ref System.Threading.Tasks.Task __result)
        {
            // Returning true lets the original unload run.
            if (!Active || string.IsNullOrEmpty(sceneName)) return true;
            // The scene is looked up by its file name without extension, so a path ending in
            // "Foo.unity" looks up "Foo".
            Scene scene = SceneManager.GetSceneByName(System.IO.Path.GetFileNameWithoutExtension(sceneName));
            if (scene.IsValid() && scene.isLoaded) return true;
            MELVERIOPlugin.Logger.LogInfo("SPTVFX replay exit: scene already unloaded: " + sceneName);
            if (progressCallback != null) progressCallback(1f);
            // Setting __result and returning false skips the original method. Its caller receives
            // a completed task, and any progress callback has already been told 1.
            __result = System.Threading.Tasks.Task.CompletedTask;
            return false;
        }
        /// <summary>
        /// The task is captured only for the application passed to Begin, and only while replay
        /// exit is active.
        /// </summary>
        internal static void MenuReturnPostfix(TarkovApplication __instance, System.Threading.Tasks.Task __result)
        { if (Active && _application == __instance) MenuReturnTask = __result; }
    }
    /// <summary>
    /// Decides whether the local player's health is frozen during replay. ConditionalWeakTable keys
    /// let controllers and health values be collected without this class keeping them alive.
    /// </summary>
    internal static class SPTVFXReplayHostHealth
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, HostState> Hosts = new System.Runtime.CompilerServices.ConditionalWeakTable<object, HostState>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EFT.HealthSystem.HealthValue, WeakReference<EFT.HealthSystem.ActiveHealthController>> Values = new System.Runtime.CompilerServices.ConditionalWeakTable<EFT.HealthSystem.HealthValue, WeakReference<EFT.HealthSystem.ActiveHealthController>>();
        private sealed class HostState { public bool Dedicated, ValuesRegistered; }
        /// <summary>
        /// Only the local player's own controller can freeze. A controller once seen in a dedicated
        /// session stays frozen on later calls even after both flags are false. Otherwise it
        /// freezes while either flag is set.
        /// </summary>
        internal static bool ShouldFreeze(object controller, bool localPlayer, bool ownsController, bool dedicated, bool replay)
        {
            if (controller == null || !localPlayer || !ownsController) return false;
            HostState state;
            if (Hosts.TryGetValue(controller, out state) && state.Dedicated) return true;
            if (!dedicated && !replay) return false;
            state = Hosts.GetOrCreateValue(controller);
            if (dedicated) state.Dedicated = true;
            return true;
        }
        internal static bool IsProtected(EFT.Player player)
        {
            return player != null && IsProtected(player.HealthController as EFT.HealthSystem.ActiveHealthController);
        }
        /// <summary>
        /// The first protected check also records the controller's energy, hydration, temperature,
        /// poison and body-part values. The HealthValue overload can then map a value back to its
        /// owner.
        /// </summary>
        internal static bool IsProtected(EFT.HealthSystem.ActiveHealthController health)
        {
            var player = health != null ? health.Player : null;
            if (player == null || !ShouldFreeze(health, player.IsYourPlayer, object.ReferenceEquals(player.HealthController, health), SPTVFXDemoController.IsDedicatedReplaySession, SPTVFXDemoController.IsReplayWorldActive)) return false;
            HostState state = Hosts.GetOrCreateValue(health);
            if (!state.ValuesRegistered)
            {
                state.ValuesRegistered = true;
                RegisterValue(health._energy, health); RegisterValue(health._hydration, health); RegisterValue(health._temperature, health); RegisterValue(health._poison, health);
                foreach (EFT.HealthSystem.BaseHealthController<EFT.HealthSystem.ActiveHealthController.Effect>.BodyPartState part in health.BodyState.Values) RegisterValue(part.Health, health);
            }
            return true;
        }
        private static void RegisterValue(EFT.HealthSystem.HealthValue value, EFT.HealthSystem.ActiveHealthController owner)
        { if (value != null && !Values.TryGetValue(value, out _)) Values.Add(value, new WeakReference<EFT.HealthSystem.ActiveHealthController>(owner)); }
        /// <summary>
        /// A value counts as protected only if it was recorded, its owner is still alive, and the
        /// owner is protected right now.
        /// </summary>
        internal static bool IsProtected(EFT.HealthSystem.HealthValue value)
        { WeakReference<EFT.HealthSystem.ActiveHealthController> owner; EFT.HealthSystem.ActiveHealthController target; return value != null && Values.TryGetValue(value, out owner) && owner.TryGetTarget(out target) && IsProtected(target); }
    }

    /// <summary>
    /// Small LRU cache of lookup dictionaries built from lists. Lists are keyed by reference, so
    /// each list instance is populated once, and later changes to that list are not seen until its
    /// entry is evicted or Clear runs.
    /// </summary>
    internal sealed class DemoReplayLookupCache<TKey, TValue>
    {
        private sealed class Entry { internal List<TValue> Source; internal Dictionary<TKey, TValue> Values; }
        private readonly int _capacity;
        private readonly IEqualityComparer<TKey> _comparer;
        private readonly Action<List<TValue>, Dictionary<TKey, TValue>> _populate;
        private readonly Dictionary<TKey, TValue> _empty;
        private readonly Dictionary<List<TValue>, LinkedListNode<Entry>> _entries = new Dictionary<List<TValue>, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _recent = new LinkedList<Entry>();

        internal DemoReplayLookupCache(int capacity, IEqualityComparer<TKey> comparer, Action<List<TValue>, Dictionary<TKey, TValue>> populate)
        {
            // Fewer than three entries is rejected.
            if (capacity < 3) throw new ArgumentOutOfRangeException("capacity");
            _capacity = capacity;
            _comparer = comparer;
            _populate = populate ?? throw new ArgumentNullException("populate");
            _empty = new Dictionary<TKey, TValue>(comparer);
        }

        internal int Count { get { return _entries.Count; } }
        internal Dictionary<TKey, TValue> Get(List<TValue> source)
        {
            if (source == null) return null;
            // A null list gives null. Every empty list shares one empty dictionary and never takes
            // a cache slot.
            if (source.Count == 0) return _empty;
            LinkedListNode<Entry> node;
            if (_entries.TryGetValue(source, out node))
            {
                _recent.Remove(node);
                _recent.AddFirst(node);
                return node.Value.Values;
            }

            // When full, the least recent node and its dictionary are reused: the dictionary is
            // cleared and refilled, so a dictionary returned earlier for the evicted list changes
            // under its holder.
            if (_entries.Count == _capacity)
            {
                node = _recent.Last;
                _recent.RemoveLast();
                _entries.Remove(node.Value.Source);
                node.Value.Values.Clear();
            }
            else node = new LinkedListNode<Entry>(new Entry { Values = new Dictionary<TKey, TValue>(source.Count, _comparer) });
            node.Value.Source = source;
            _populate(source, node.Value.Values);
            _entries.Add(source, node);
            _recent.AddFirst(node);
            return node.Value.Values;
        }

        /// <summary>
        /// Forgets every entry. Dictionaries already handed out are left as they are.
        /// </summary>
        internal void Clear()
        {
            _entries.Clear();
            _recent.Clear();
        }
    }

    /// <summary>
    /// Binary writer for UTF-8 text that writes floats and doubles as their raw IEEE bit patterns
    /// through the integer overloads, so NaN payloads and the sign of zero come through unchanged.
    /// </summary>
    internal sealed class DemoBinaryWriter : BinaryWriter
    {
        internal DemoBinaryWriter(System.IO.Stream stream, bool leaveOpen = false) : base(stream, Encoding.UTF8, leaveOpen) { }
        public override void Write(float value)
        {
            FloatBits bits = default(FloatBits);
            bits.Value = value;
            base.Write(bits.Bits);
        }
        public override void Write(double value)
        {
            DoubleBits bits = default(DoubleBits);
            bits.Value = value;
            base.Write(bits.Bits);
        }
        /// <summary>
        /// Value and Bits share offset 0, so storing a value exposes its exact bits without any
        /// arithmetic conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct DoubleBits
        {
            [FieldOffset(0)] public double Value;
            [FieldOffset(0)] public ulong Bits;
        }
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits
        {
            [FieldOffset(0)] public float Value;
            [FieldOffset(0)] public uint Bits;
        }
    }

    internal static class DemoAtomicFile
    {
        /// <summary>
        /// An existing destination is swapped for the temporary file, with the old one kept as
        /// ".previous" and metadata errors ignored. Otherwise the temporary file is simply moved
        /// into place.
        /// </summary>
        internal static void Commit(string temporaryPath, string destinationPath)
        {
            if (File.Exists(destinationPath)) File.Replace(temporaryPath, destinationPath, destinationPath + ".previous", true);
            else File.Move(temporaryPath, destinationPath);
        }
    }

    internal static class ReplaySwitchSequence
    {
        /// <summary>
        /// Runs save, close and open strictly in order and checks cancellation before each. The
        /// token is not passed to the steps, so a step that has begun runs to its end, and a
        /// throwing step stops the ones after it.
        /// </summary>
        internal static async Task Run(Func<Task> save, Func<Task> close, Func<Task> open, System.Threading.CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            await save();
            cancellation.ThrowIfCancellationRequested();
            await close();
            cancellation.ThrowIfCancellationRequested();
            await open();
        }
    }

    // Angle-snap setting. While Shift is held, each value rounds to a
    // multiple of the configured step; releasing Shift resumes free
    // adjustment.
    internal static class RotationSnap
    {
        /// <summary>
        /// Kept so that Set can save the file after changing the value.
        /// </summary>
        private static BepInEx.Configuration.ConfigFile _config;
        private static BepInEx.Configuration.ConfigEntry<float> _angle;

        internal static void Initialize(BepInEx.Configuration.ConfigFile config)
        {
            _config = config;
            _angle = config.Bind(
                "Editor", "Rotation snap degrees", 15f,
                new BepInEx.Configuration.ConfigDescription(
                    "Hold Shift while rotating objects or bones to snap relative to the start of the gesture.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 180f)));
        }

        /// <summary>
        /// Falls back to 15 degrees until Initialize has bound the entry.
        /// </summary>
        internal static float Angle { get { return _angle != null ? _angle.Value : 15f; } }
        internal static bool Held
        {
            get { return UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) || UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift); }
        }

        internal static event Action Changed;

        /// <summary>
        /// Values that are NaN, infinite or outside 0.1 to 180 are ignored without raising Changed.
        /// Before Initialize, listeners are notified but nothing is stored.
        /// </summary>
        internal static void Set(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.1f || value > 180f) return;
            if (_angle != null) { _angle.Value = value; _config.Save(); }
            if (Changed != null) Changed();
        }

        internal static float Quantize(float raw, float step, bool enabled)
        {
            // The inverted comparison also rejects a NaN step. Example: raw 22 with step 15 rounds
            // 1.47 to 1, giving 15. Raw 22.5 rounds 1.5 away from zero to 2, giving 30, and raw
            // -22.5 gives -30.
            if (!enabled || !(step >= 0.1f) || step > 180f) return raw;
            return (float)(Math.Round(raw / step, MidpointRounding.AwayFromZero) * step);
        }

        /// <summary>
        /// Reads the Shift keys on every call, so snapping follows the key state at that moment.
        /// </summary>
        internal static float Apply(float raw) { return Quantize(raw, Angle, Held); }
    }

    // Keeps an editor row's angle field synchronised with the shared
    // setting, and never overwrites a value its user is still typing.
    internal sealed class RotationSnapLabel : UnityEngine.MonoBehaviour
    {
        internal TMPro.TMP_InputField Field;
        /// <summary>
        /// Refreshing on enable shows the current value at once, even if it changed while the row
        /// was disabled.
        /// </summary>
        private void OnEnable() { RotationSnap.Changed += Refresh; Refresh(); }
        /// <summary>
        /// Unsubscribing stops the static event from keeping a disabled row alive and updating it.
        /// </summary>
        private void OnDisable() { RotationSnap.Changed -= Refresh; }
        internal void Refresh()
        {
            // Formats with at most two decimals in invariant culture. For example, 15 shows as
            // "15" and 7.333 as "7.33".
            if (Field != null && !Field.isFocused)
                Field.SetTextWithoutNotify(RotationSnap.Angle.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    [Serializable]
    public sealed class DemoRouteAudio
    {
        public bool Enabled;
        public DemoRouteEngineProfile Profile;
        public bool GearChanges = true;
        public float Volume = 0.65f;
        public float Engine = 1f;
        public float Tires = 0.30f;
        public float Wind = 0.20f;
        public float Pitch = 0.65f;
        public float Range = 100f;
        public float ShiftMph = 30f;
        public float DriveSkidVolume = 0.35f;
        public float FinalDrive = 3.44f;
        public float TireRadius = 0.32f;
        public float IdleRpm = 900f;
        public float ShiftRpm = 6800f;
        public float ShiftTime = 0.35f;
        public float Variation = 0.4f;
        /// <summary>
        /// Six forward ratios by default. The first, 3.4, is also used when the box is grown from
        /// no gears.
        /// </summary>
        public float[] GearRatios = new float[] { 3.40f, 2.30f, 1.70f, 1.30f, 1.00f, 0.80f };
        public DemoDriveSound DriveSound;
        /// <summary>
        /// Number of forward gears. Growing the box repeats the last step between ratios; shrinking
        /// drops the top gears. Internal, so the saved form keeps only GearRatios.
        /// </summary>
        internal int GearCount
        {
            get { return GearRatios?.Length ?? 0; }
            set
            {
                // The count is clamped to 1 through RouteAudioData.MaxGears, so 0 gives a single
                // gear.
                int count = Math.Max(1, Math.Min(RouteAudioData.MaxGears, value));
                float[] ratios = GearRatios ?? new float[0];
                var resized = new float[count];
                for (int i = 0; i < count; i++)
                {
                    if (i < ratios.Length) resized[i] = ratios[i];
                    else if (i == 0) resized[i] = 3.4f;
                    else
                    {
                        // From the third gear on, the step repeats the last ratio of ratios; the
                        // second gear uses 0.7. Example: [3.4, 2.3] grown to four gears gives
                        // about 1.556, then about 1.052. Starting from none gives 3.4, then 2.38.
                        float step = i >= 2 ? resized[i - 1] / resized[i - 2] : 0.7f;
                        // Ratios must keep decreasing and stay at or above 0.1.
                        resized[i] = Math.Min(resized[i - 1] - .01f, Math.Max(.1f, resized[i - 1] * step));
                    }
                }
                GearRatios = resized;
            }
        }
        /// <summary>
        /// The final drive under the name the gearing panel shows.
        /// </summary>
        internal float FinalDriveRatio
        {
            get { return FinalDrive; }
            set { FinalDrive = value; }
        }
        /// <summary>
        /// MemberwiseClone copies the fields shallowly. GearRatios is cloned, so gear edits on the
        /// copy leave the original alone, while any other reference-typed field stays shared.
        /// </summary>
        internal DemoRouteAudio Copy()
        {
            var copy = (DemoRouteAudio)MemberwiseClone();
            copy.GearRatios = GearRatios == null ? null : (float[])GearRatios.Clone();
            return copy;
        }
    }
}
