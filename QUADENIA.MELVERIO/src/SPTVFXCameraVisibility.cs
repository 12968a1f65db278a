/*
 * Evaluates native culling volumes against the replay camera's position while an isolated replay
 * world is ready and not recording. Each LateUpdate samples the discovered disabler volumes in a
 * time-budgeted round-robin. It caches each volume's inside, inverse and switcher state, and
 * pushes that state to the target only when it changes. It also moves the PerfectCulling camera's
 * observe position into a baked volume. The static TryGet methods expose the cached state to
 * callers only while observation is live. Release restores every volume and clears the caches, and
 * scene events reset discovery and the fault latch. CameraVisibilityPolicy holds the pure geometry
 * and gating tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Koenigz.PerfectCulling;
using Koenigz.PerfectCulling.EFT;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The high execution order places this LateUpdate after scripts using the default order, so
    /// camera positions set earlier in the frame are what gets sampled.
    /// </summary>
    [DefaultExecutionOrder(32650)]
    public sealed class SPTVFXCameraVisibility : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on tracked volumes. Once it is reached, Discover stops adding, and any
        /// further volumes keep their native behaviour.
        /// </summary>
        const int MaximumVolumes = 4096;

        /// <summary>
        /// Cached per-target state. Sampled stays false until the first evaluation, and until then
        /// TryGetVolume reports the volume as unavailable. PreviousPosition is the camera position
        /// from the last sample, which switchers use to detect crossings.
        /// </summary>
        private sealed class Volume
        {
            internal DisablerCullingObjectBase Target;
            internal bool Sampled;
            internal bool Inside;
            internal bool Inverse;
            internal bool SwitcherEntered;
            internal Vector3 PreviousPosition;
        }

        private static SPTVFXCameraVisibility _instance;
        private readonly List<Volume> _volumes = new List<Volume>();
        /// <summary>
        /// Mirrors _volumes for constant-time lookup by target, and stops Discover from adding the
        /// same target twice.
        /// </summary>
        private readonly Dictionary<DisablerCullingObjectBase, Volume> _lookup = new Dictionary<DisablerCullingObjectBase, Volume>();
        private Camera _camera;
        private Camera _renderCamera;
        private PerfectCullingCamera _perfect;
        private bool _running;
        /// <summary>
        /// Set when an exception escapes sampling. It blocks observation until a scene load or
        /// unload clears it.
        /// </summary>
        private bool _faulted;
        /// <summary>
        /// Starts true, and is set again by Release and SceneLoaded, so the next active frame
        /// rescans the scene.
        /// </summary>
        private bool _discover = true;
        /// <summary>
        /// Round-robin position into _volumes. It persists across frames so that each frame
        /// continues where the previous one stopped.
        /// </summary>
        private int _cursor;
        private float _nextLog;
        /// <summary>
        /// World-space bounds of the baked cross-scene volumes, refreshed on every discovery and
        /// emptied on release.
        /// </summary>
        private Bounds[] _bakedBounds = Array.Empty<Bounds>();
        internal static bool PatchesReady;

        internal static bool Observing => _instance != null && _instance._running && !_instance._faulted && Wanted;

        internal static string Status => _instance != null && _instance._running
            ? "Camera observer: " + _instance._volumes.Count + " native volumes"
            : "Camera observer: " + (_instance != null && _instance._faulted ? "stopped (see log)" : "inactive");

        private static bool Wanted => PatchesReady && CameraVisibilityPolicy.ShouldObserve(
            SPTVFXDemoController.IsReplayWorldReady,
            SPTVFXDemoController.IsIsolatedReplayWorld,
            SPTVFXDemoController.IsRecording);

        private void OnEnable()
        {
            _instance = this;
            SceneManager.sceneLoaded += SceneLoaded;
            SceneManager.sceneUnloaded += SceneUnloaded;
        }

        /// <summary>
        /// Runs in one of two modes. When observation is not wanted, it only adjusts the baked
        /// observer position for freecam with culling disabled. Otherwise it performs full volume
        /// sampling.
        /// </summary>
        private void LateUpdate()
        {
            // Observation is off, so any live sampling is released first. The freecam path that
            // follows then touches only the PerfectCulling observe position, never the volumes'
            // status.
            if (!Wanted || _faulted)
            {
                if (_running) Release();
                FreecamController controller = MELVERIOPlugin.FreecamControllerInstance;
                if (!_faulted && controller != null && controller.IsFreecamActive
                    && MELVERIOPlugin.CameraDisableCulling.Value)
                {
                    Camera render = SPTVFXDemoController.WorldRenderCamera;
                    if (render != null)
                    {
                        // Rediscovery here refreshes the baked bounds that BakedObserver depends
                        // on, whenever the render camera changes or a discovery is pending.
                        if (!ReferenceEquals(_renderCamera, render) || _discover)
                        {
                            _renderCamera = render;
                            _perfect = render.GetComponent<PerfectCullingCamera>();
                            Discover();
                        }
                        if (_perfect != null && _perfect.enabled)
                            _perfect.ObservePosition = BakedObserver(render.transform.position);
                    }
                }
                else if (_renderCamera != null)
                {
                    Release();
                }
                return;
            }

            try
            {
                Camera camera = SPTVFXDemoController.WorldVisibilityCamera;
                // A missing camera or a NaN or infinite position stops sampling for this frame and
                // restores the volumes.
                if (camera == null || !CameraVisibilityPolicy.Finite(camera.transform.position))
                {
                    if (_running) Release();
                    return;
                }
                _camera = camera;

                Camera render = SPTVFXDemoController.WorldRenderCamera;
                // The PerfectCullingCamera component is looked up again only when the render
                // camera object changes.
                if (!ReferenceEquals(_renderCamera, render))
                {
                    _renderCamera = render;
                    _perfect = render != null ? render.GetComponent<PerfectCullingCamera>() : null;
                }
                _running = true;
                if (_discover) Discover();
                if (_perfect != null && _perfect.enabled)
                    _perfect.ObservePosition = BakedObserver(camera.transform.position);
                // While terrain is suppressed for the render pass, volume sampling is skipped this
                // frame, and cached states and the cursor are left unchanged.
                if (!SPTVFXCullingController.SuppressTerrainForRenderPass)
                    SampleVolumes(camera.transform.position);

                // Every 30 seconds of real time, this logs how many terrain volumes are sampled
                // and entered (inside and not inverse) out of all terrain volumes.
                if (Time.realtimeSinceStartup >= _nextLog)
                {
                    _nextLog = Time.realtimeSinceStartup + 30f;
                    int terrain = 0;
                    int entered = 0;
                    foreach (Volume volume in _volumes)
                    {
                        if (!(volume.Target is DisablerTerrainCullingObject)) continue;
                        terrain++;
                        if (volume.Sampled && CameraVisibilityPolicy.Entered(volume.Inside, volume.Inverse)) entered++;
                    }
                    MELVERIOPlugin.Logger.LogInfo("Replay " + Status + " | position=" + camera.transform.position +
                        " | terrainVolumes=" + entered + "/" + terrain);
                }
            }
            catch (Exception exception)
            {
                _faulted = true;
                Release();
                MELVERIOPlugin.Logger.LogError("Replay camera visibility stopped safely: " + exception);
            }
        }

        /// <summary>
        /// Scans all loaded culling objects, including inactive ones. It appends only disabler,
        /// terrain-disabler and switcher targets that are not already tracked and belong to a valid
        /// scene, so repeated calls only add newcomers.
        /// </summary>
        private void Discover()
        {
            _discover = false;
            DiscoverBakedBounds();
            foreach (DisablerCullingObjectBase target in FindObjectsOfType<DisablerCullingObjectBase>(true))
            {
                if (target == null || !target.gameObject.scene.IsValid() || _lookup.ContainsKey(target)) continue;
                if (!(target is DisablerCullingObject || target is DisablerTerrainCullingObject ||
                      target is OcclusionCullingSwitcher)) continue;
                if (_volumes.Count >= MaximumVolumes)
                {
                    MELVERIOPlugin.Logger.LogWarning("Replay camera volume cache reached its safety cap; remaining volumes stay native.");
                    return;
                }
                Volume volume = new Volume { Target = target };
                _volumes.Add(volume);
                _lookup.Add(target, volume);
            }
        }

        private void DiscoverBakedBounds()
        {
            List<PerfectCullingCrossSceneVolume.RuntimeCrossGroupVolume> volumes = PerfectCullingCrossSceneVolume.AllRuntimeCrossGroupVolumes;
            _bakedBounds = new Bounds[volumes.Count];
            for (int i = 0; i < volumes.Count; i++)
                _bakedBounds[i] = volumes[i].runtimeBounds;
        }

        /// <summary>
        /// Returns the position unchanged if it lies inside any baked bounds. Otherwise, among
        /// bounds that lie wholly below the position within the same x/z footprint, it picks the
        /// one whose top is closest beneath, and drops the eye to just under that top. With no such
        /// bounds, the position is returned as is.
        /// </summary>
        private Vector3 BakedObserver(Vector3 position)
        {
            float best = float.PositiveInfinity;
            float eye = position.y;
            foreach (Bounds gate in _bakedBounds)
            {
                if (gate.Contains(position)) return position;
                float height;
                if (CameraVisibilityPolicy.TryProjectAbove(position, gate.min, gate.max, out height))
                {
                    float lift = position.y - height;
                    if (lift < best)
                    {
                        best = lift;
                        eye = height;
                    }
                }
            }
            return new Vector3(position.x, eye, position.z);
        }

        /// <summary>
        /// Evaluates at most 128 volumes per call, stopping early once 0.75 ms have elapsed. For
        /// example, with 300 volumes and enough time budget, every volume is refreshed once every
        /// three frames.
        /// </summary>
        private void SampleVolumes(Vector3 position)
        {
            long started = Stopwatch.GetTimestamp();
            int work = Math.Min(_volumes.Count, 128);
            for (; work-- > 0; )
            {
                // The wrap check sits before the read, so the cursor stays valid even if the list
                // shrank since the last frame.
                if (_cursor >= _volumes.Count) _cursor = 0;
                Volume volume = _volumes[_cursor++];
                DisablerCullingObjectBase target = volume.Target;
                if (target != null && target.isActiveAndEnabled)
                {
                    bool inside = Contains(target._colliders, position);
                    // A terrain volume also counts as inside when its colliders lie anywhere below
                    // the camera within the far clip distance.
                    if (!inside && target is DisablerTerrainCullingObject)
                        inside = ContainsTerrainBelow(target._colliders, position, _camera.farClipPlane);
                    bool inverse = Contains(target._inverseColliders, position);
                    // Non-switchers keep their previous SwitcherEntered value, so it never
                    // registers as a change for them.
                    bool entered = volume.SwitcherEntered;
                    SwitcherCullingObject switcher = target as SwitcherCullingObject;
                    if (switcher != null) entered = EvaluateSwitcher(switcher, volume, position);
                    // The first sample always counts as a change, so every target is pushed its
                    // status at least once.
                    bool changed = !volume.Sampled || inside != volume.Inside ||
                        inverse != volume.Inverse || entered != volume.SwitcherEntered;
                    volume.Inside = inside;
                    volume.Inverse = inverse;
                    volume.SwitcherEntered = entered;
                    volume.PreviousPosition = position;
                    volume.Sampled = true;
                    // Status is pushed only when the cached state differs, but ManualUpdate runs
                    // on every sample of an active target.
                    if (changed) target.UpdateComponentsStatusOnUpdate();
                    target.ManualUpdate(0f);
                }
                double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                if (elapsed >= 0.75) break;
            }
        }

        /// <summary>
        /// Tests point containment for enabled colliders on active objects. Boxes are tested
        /// exactly in their local space. Spheres, capsules and convex meshes pass a bounds
        /// pre-check, then count as inside when ClosestPoint returns the point itself (squared
        /// distance under 1e-6). Other collider types, including non-convex meshes, never match.
        /// </summary>
        private static bool Contains(List<Collider> colliders, Vector3 position)
        {
            if (colliders == null) return false;
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                BoxCollider box = collider as BoxCollider;
                if (box != null)
                {
                    if (CameraVisibilityPolicy.ContainsBox(box.transform.InverseTransformPoint(position), box.center, box.size))
                        return true;
                    continue;
                }
                if (!(collider is SphereCollider || collider is CapsuleCollider ||
                      (collider is MeshCollider mesh && mesh.convex)) ||
                    !collider.bounds.Contains(position))
                    continue;
                if ((collider.ClosestPoint(position) - position).sqrMagnitude < 0.000001f) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests whether a straight-down segment of length reach, starting at the position, touches
        /// any enabled collider. Boxes use a local-space slab test, and other colliders use
        /// Collider.Raycast. A non-positive or non-finite reach returns false.
        /// </summary>
        private static bool ContainsTerrainBelow(List<Collider> colliders, Vector3 position, float reach)
        {
            if (colliders == null || !CameraVisibilityPolicy.ValidTerrainReach(reach)) return false;
            Vector3 end = position + Vector3.down * reach;
            Ray ray = new Ray(position, Vector3.down);
            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                BoxCollider box = collider as BoxCollider;
                if (box != null)
                {
                    float ignored;
                    if (CameraVisibilityPolicy.TryBoxSegment(
                            box.transform.InverseTransformPoint(position),
                            box.transform.InverseTransformPoint(end), box.center, box.size, out ignored))
                        return true;
                    continue;
                }
                RaycastHit ignoredHit;
                if (collider.Raycast(ray, out ignoredHit, reach)) return true;
            }
            return false;
        }

        /// <summary>
        /// On the first sample, entered is true when the camera is within _firstCheckRadius of the
        /// switcher. After that, the previous state holds unless the move since the last sample
        /// left an enabled box. In that case, the box whose exit lies furthest along the move
        /// decides, and a move along that box's forward axis means entered while a move against it
        /// means not entered.
        /// </summary>
        private static bool EvaluateSwitcher(SwitcherCullingObject target, Volume volume, Vector3 position)
        {
            bool entered = volume.Sampled
                ? volume.SwitcherEntered
                : Vector3.Distance(position, target.transform.position) < target._firstCheckRadius;
            if (!volume.Sampled || target._colliders == null) return entered;
            float nearest = -1f;
            foreach (Collider collider in target._colliders)
            {
                BoxCollider box = collider as BoxCollider;
                float exit;
                if (box == null || !box.enabled || !box.gameObject.activeInHierarchy ||
                    !CameraVisibilityPolicy.TryBoxExit(
                        box.transform.InverseTransformPoint(volume.PreviousPosition),
                        box.transform.InverseTransformPoint(position), box.center, box.size, out exit) ||
                    exit < nearest)
                    continue;
                nearest = exit;
                entered = Vector3.Dot(position - volume.PreviousPosition, box.transform.forward) > 0f;
            }
            return entered;
        }

        /// <summary>
        /// Reports a volume only while the observer is running, not faulted and still wanted, and
        /// the target is active, tracked and already sampled. Otherwise callers should fall back to
        /// native behaviour.
        /// </summary>
        private static bool TryGetVolume(DisablerCullingObjectBase target, out Volume volume)
        {
            volume = null;
            SPTVFXCameraVisibility instance = _instance;
            return instance != null && instance._running && !instance._faulted && Wanted &&
                target != null && target.isActiveAndEnabled && instance._lookup.TryGetValue(target, out volume) &&
                volume.Sampled;
        }

        /// <summary>
        /// For switchers, the switcher flag is the answer. For other targets, entered means inside
        /// the positive colliders and not inside the inverse ones.
        /// </summary>
        internal static bool TryGetEntered(DisablerCullingObjectBase target, out bool entered)
        {
            Volume volume;
            bool available = TryGetVolume(target, out volume);
            entered = available && (target is SwitcherCullingObject
                ? volume.SwitcherEntered
                : CameraVisibilityPolicy.Entered(volume.Inside, volume.Inverse));
            return available;
        }

        internal static bool TryGetPositiveOverlap(DisablerCullingObjectBase target, out bool inside)
        {
            Volume volume;
            bool available = TryGetVolume(target, out volume);
            inside = available && volume.Inside;
            return available;
        }

        /// <summary>
        /// Clears _running first, so TryGetVolume reports nothing while targets are restored. The
        /// targets are then restored in two passes: status for every volume first, then a manual
        /// update for active ones. Each target is wrapped separately so that one failure does not
        /// skip the rest.
        /// </summary>
        private void Release()
        {
            _running = false;
            foreach (Volume volume in _volumes)
            {
                try
                {
                    if (volume.Target != null) volume.Target.UpdateComponentsStatusOnUpdate();
                }
                catch (Exception exception)
                {
                    MELVERIOPlugin.Logger.LogWarning("Camera volume restore skipped: " + exception.Message);
                }
            }
            foreach (Volume volume in _volumes)
            {
                try
                {
                    if (volume.Target != null && volume.Target.isActiveAndEnabled) volume.Target.ManualUpdate(0f);
                }
                catch (Exception exception)
                {
                    MELVERIOPlugin.Logger.LogWarning("Camera volume update skipped: " + exception.Message);
                }
            }
            _lookup.Clear();
            _volumes.Clear();
            _cursor = 0;
            _bakedBounds = Array.Empty<Bounds>();
            _camera = null;
            _renderCamera = null;
            _perfect = null;
            // Leaves the discovery flag set so that the next active frame rebuilds the volume list
            // and the baked bounds from scratch.
            _discover = true;
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A new scene may add volumes, so discovery is requested and a previous fault is
            // forgiven.
            _discover = true;
            _faulted = false;
        }

        /// <summary>
        /// Volumes from the unloaded scene may be destroyed, so everything is restored and the
        /// caches are dropped.
        /// </summary>
        private void SceneUnloaded(Scene scene)
        {
            Release();
            _faulted = false;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneUnloaded -= SceneUnloaded;
            Release();
            if (_instance == this) _instance = null;
        }
    }

    internal static class CameraVisibilityPolicy
    {
        /// <summary>
        /// Succeeds only when the x/z of the position lies inside the bounds and the position is
        /// strictly above the top. The height is then the top minus the smaller of 0.1 and 1% of
        /// the bounds' height. For example, with min.y 0 and max.y 20 the height is 19.9, and with
        /// a height of 5 it is 4.95.
        /// </summary>
        internal static bool TryProjectAbove(Vector3 position, Vector3 min, Vector3 max, out float height)
        {
            height = position.y;
            if (!Finite(position) || !Finite(min) || !Finite(max) || max.y <= min.y || position.x < min.x ||
                position.x > max.x || position.z < min.z || position.z > max.z || position.y <= max.y)
                return false;
            height = max.y - Mathf.Min(0.1f, (max.y - min.y) * 0.01f);
            return true;
        }

        internal static bool ShouldObserve(bool ready, bool isolated, bool recording) { return ready && isolated && !recording; }
        internal static bool Entered(bool positive, bool inverse) { return positive && !inverse; }
        internal static bool ValidTerrainReach(float reach) { return Finite(reach) && reach > 0f; }
        internal static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// The point must already be in the collider's local space. Zero or negative sizes never
        /// contain anything, and points exactly on a face count as inside.
        /// </summary>
        internal static bool ContainsBox(Vector3 localPoint, Vector3 center, Vector3 size)
        {
            if (!Finite(localPoint) || !Finite(center) || !Finite(size) || size.x <= 0f ||
                size.y <= 0f || size.z <= 0f)
                return false;
            Vector3 offset = localPoint - center;
            Vector3 half = size * 0.5f;
            return Mathf.Abs(offset.x) <= half.x && Mathf.Abs(offset.y) <= half.y && Mathf.Abs(offset.z) <= half.z;
        }

        /// <summary>
        /// Reports an exit only when the move ends outside the box and actually moved (squared
        /// length at least 1e-8). The exit value is the parameter along the segment from
        /// TryBoxSegment.
        /// </summary>
        internal static bool TryBoxExit(Vector3 from, Vector3 to, Vector3 center, Vector3 size, out float exit)
        {
            exit = 1f;
            if (ContainsBox(to, center, size) || (to - from).sqrMagnitude < 0.00000001f) return false;
            return TryBoxSegment(from, to, center, size, out exit);
        }

        /// <summary>
        /// Slab test over the parameter t in [0,1] along from→to. Enter starts at 0 and exit starts
        /// at 1, so only the segment itself counts. For example, from (0,0,0) to (2,0,0) against a
        /// size-2 box at the origin, the x axis gives t0 of −0.5 and t1 of 0.5, so exit is 0.5. The
        /// other axes do not move and lie within the half-size of 1, so the result is true.
        /// </summary>
        internal static bool TryBoxSegment(Vector3 from, Vector3 to, Vector3 center, Vector3 size, out float exit)
        {
            exit = 1f;
            if (!Finite(from) || !Finite(to) || !Finite(center) || !Finite(size) || !Finite(to - from) ||
                !Finite(from - center) || size.x <= 0f || size.y <= 0f || size.z <= 0f) return false;
            Vector3 half = size * 0.5f, direction = to - from, source = from - center;
            float enter = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float delta = direction[axis], value = source[axis];
                // An axis that barely moves cannot be divided by, so the segment only needs to lie
                // within the slab on that axis.
                if (Mathf.Abs(delta) < 0.000001f)
                {
                    if (Mathf.Abs(value) > half[axis]) return false;
                    continue;
                }
                float t0 = (-half[axis] - value) / delta, t1 = (half[axis] - value) / delta;
                enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                if (enter > exit) return false;
            }
            return exit >= 0f && exit <= 1f;
        }
    }
}
