/*
 * Temporarily turns on a bounded set of mesh renderers that native culling or LOD switching has
 * hidden while a replay world is shown, and hands each one back to native control when it is
 * released. Update samples memory to set the shared budget, builds a widened frustum, indexes
 * candidate renderers a little at a time within a per-frame time budget, and admits leases and
 * baked-LOD repair units. LateUpdate, the world camera's pre-cull hook and the static
 * AfterNativeToggle/AfterBakedSwitch hooks reapply those overrides after native code changes
 * renderer state. Leases and repair units share one limit: _leaseCount plus _bakedRepairCost stays
 * at or below _effectiveLimit after each memory sample. A session starts in Update and ends on
 * scene load or unload, on a fault, on disable, or when it is no longer wanted; ReleaseSession
 * restores renderers before it drops the tables they are read from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using Koenigz.PerfectCulling;
using Koenigz.PerfectCulling.EFT;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
    // Runs after native LOD and culling code, then restores a small nearby
    // request queue. Native objects remain the normal source of visibility.
    [DefaultExecutionOrder(32700)]
    public sealed class SPTVFXReplayVisibility : MonoBehaviour
    {
        /// <summary>
        /// One indexed renderer together with the native source that decides its visibility: a bake
        /// group, a disabler volume, or both. OriginalEnabled is captured when the renderer is
        /// registered, and NativeWantsVisible combines all three to work out what native code would
        /// show.
        /// </summary>
        private struct Entry
        {
            public MeshRenderer Renderer;
            public PerfectCullingBakeGroup Group;
            public DisablerCullingObject Volume;
            public bool OriginalEnabled;
        }

        /// <summary>
        /// A held renderer, referenced by its index into _entries. Changed is set only when this
        /// code switched the renderer on, so ReleaseLease restores state only in that case. Score
        /// ranks leases for eviction, and LastWanted starts the 1.5 s grace period in ApplyLeases.
        /// </summary>
        private struct Lease
        {
            public int Index;
            public bool Changed;
            public float Score;
            public float LastWanted;
        }

        /// <summary>
        /// A switcher whose detail renderers and baked LOD renderers are disjoint sets; while
        /// Owned, exactly one set is shown and Cost is that set's length. The Original dictionaries
        /// hold state captured at indexing and serve as the fallback on release when no live native
        /// source is known.
        /// </summary>
        private sealed class BakedRepair
        {
            public ScreenDistanceSwitcher Switcher;
            public Renderer[] Detail;
            public Renderer[] Baked;
            public Bounds Bounds;
            public bool Owned;
            public int Cost;
            public readonly Dictionary<Renderer, bool> OriginalEnabled = new Dictionary<Renderer, bool>();
            public readonly Dictionary<Renderer, bool> OriginalForceOff = new Dictionary<Renderer, bool>();
            /// <summary>
            /// Last bake group that lists each renderer; on release, group.IsEnabled takes priority
            /// over the captured OriginalEnabled for detail renderers.
            /// </summary>
            public readonly Dictionary<Renderer, PerfectCullingBakeGroup> Groups = new Dictionary<Renderer, PerfectCullingBakeGroup>();
        }
        /// <summary>
        /// Lets the static hooks reach the live component; it is set in OnEnable and cleared in
        /// OnDisable only while it still points at this instance.
        /// </summary>
        private static SPTVFXReplayVisibility _instance;
        /// <summary>
        /// Refilled by the world editor on each refresh with the bounds of removed occluders near
        /// the camera; when the list is empty, nothing counts as visible through an opening.
        /// </summary>
        private readonly List<Bounds> _deletedOpenings = new List<Bounds>();
        private readonly List<BakedRepair> _bakedRepairs = new List<BakedRepair>();
        /// <summary>
        /// Reverse lookups used by AfterNativeToggle and AfterBakedSwitch to find the units
        /// affected by a native change.
        /// </summary>
        private readonly Dictionary<PerfectCullingBakeGroup, List<BakedRepair>> _bakedRepairGroups = new Dictionary<PerfectCullingBakeGroup, List<BakedRepair>>();
        private readonly Dictionary<ScreenDistanceSwitcher, BakedRepair> _bakedRepairSwitchers = new Dictionary<ScreenDistanceSwitcher, BakedRepair>();
        /// <summary>
        /// Sum of Cost over owned repair units; this is counted against _effectiveLimit together
        /// with _leaseCount.
        /// </summary>
        private int _bakedRepairCost;
        /// <summary>
        /// Last editor revision seen; a change drops every lease and repair and restarts discovery,
        /// because which renderers are wanted depends on which occluders are gone.
        /// </summary>
        private int _deletedRevision = -1;
        /// <summary>
        /// Prevents nested entry into ApplyBakedRepair; AfterBakedSwitch also returns while it is
        /// set.
        /// </summary>
        private bool _applyingBakedRepair;
        /// <summary>
        /// Fixed-size table allocated per session; only the first _entryCount slots are in use, and
        /// slots are reused by eviction once the table is full.
        /// </summary>
        private Entry[] _entries;
        /// <summary>
        /// Packed array: the first _leaseCount slots are live, and ReleaseLease moves the last
        /// lease into any slot it frees.
        /// </summary>
        private Lease[] _leases;
        private DisablerCullingObject[] _volumes;
        private int _entryCount;
        private int _leaseCount;
        /// <summary>
        /// Maps a renderer to its entry slot, so rediscovery updates an existing entry instead of
        /// adding a duplicate.
        /// </summary>
        private readonly Dictionary<MeshRenderer, int> _indices = new Dictionary<MeshRenderer, int>();
        /// <summary>
        /// Maps a renderer to its current lease slot; ReleaseLease keeps it in step when it moves
        /// leases around.
        /// </summary>
        private readonly Dictionary<MeshRenderer, int> _leasedIndices = new Dictionary<MeshRenderer, int>();
        /// <summary>
        /// Up to 16 transforms; renderers under a pin skip the frustum and size tests and get a
        /// large score bonus.
        /// </summary>
        private readonly List<Transform> _pins = new List<Transform>(16);
        /// <summary>
        /// Resume points for Discover, so indexing continues across frames where the previous
        /// frame's time or iteration budget ran out.
        /// </summary>
        private int _crossCursor, _groupCursor, _rendererCursor, _volumeCursor, _componentCursor;
        /// <summary>
        /// _evaluateCursor walks the entries round robin; _evictCursor picks replacement slots once
        /// the entry table is full.
        /// </summary>
        private int _evaluateCursor, _evictCursor;
        private bool _running, _indexed, _indexCapped, _faulted;
        /// <summary>
        /// Once set, these stay set even after memory recovers, and they keep the budget reduced
        /// until ResumeBudget clears them.
        /// </summary>
        private bool _pressureLatched, _criticalLatched;
        private bool _preparing;
        /// <summary>
        /// _healthySince is -1 whenever the latest sample was not Normal; otherwise it holds the
        /// time healthy samples began, which ResumeBudget measures against.
        /// </summary>
        private float _nextSample, _nextUi, _prepareStarted, _healthySince = -1f, _lastGrowth;
        private float _nextLog, _nextDiscovery;
        /// <summary>
        /// _admissionsRemaining caps new renderers per memory sample; a lease uses 1 and a repair
        /// unit uses its Cost, so it can fall below zero, which blocks further admissions until the
        /// next sample.
        /// </summary>
        private int _preparedSweep, _admissionsRemaining;
        /// <summary>
        /// Used only until the first SampleMemory call replaces it.
        /// </summary>
        private int _effectiveLimit = 64;
        private VisibilityPressure _pressure = VisibilityPressure.Limited;
        private VisibilityMemoryProbe _probe;
        private VisibilityMemorySample _memory;
        /// <summary>
        /// Widened frustum planes from BuildPlanes, shared by every visibility test in a frame.
        /// </summary>
        private readonly Plane[] _planes = new Plane[6];
        private Camera _camera;
        /// <summary>
        /// The camera whose occlusion culling was switched off for the current render, plus the
        /// value to put back.
        /// </summary>
        private Camera _editedOcclusionCamera;
        private bool _editedOcclusionOriginal;
        private string _lastNotice;
        private string _status = "Available during isolated demo playback.";
        private int _sweeps;

        /// <summary>
        /// Switches off occlusion culling on the camera about to render when any deleted opening
        /// intersects the widened frustum, the budget is non-zero and this is not a
        /// terrain-suppressed pass. The frustum comes from the visibility camera, so the render
        /// camera is affected through that test. Restoring happens in FinishEditedCameraRender
        /// after the render, or at the start of the next Update or BeforeCull.
        /// </summary>
        private void BeginEditedCameraRender(Camera camera)
        {
            bool deletedBehind = _effectiveLimit > 0
                && !SPTVFXCullingController.SuppressTerrainForRenderPass
                && _deletedOpenings.Any(bounds => GeometryUtility.TestPlanesAABB(_planes, bounds));
            if (!deletedBehind)
                return;

            // Restores any camera edited earlier before taking a new one, so only one camera is
            // edited at a time and its saved value is never overwritten with false.
            RestoreEditedCameraOcclusion();
            _editedOcclusionCamera = camera;
            _editedOcclusionOriginal = camera.useOcclusionCulling;
            // Render the native wall this frame instead of drawing one unusable
            // frame and relying on the next frame's occlusion feedback.
            camera.useOcclusionCulling = false;
        }

        /// <summary>
        /// Safe to call repeatedly; with no edited camera it only clears the field.
        /// </summary>
        private void RestoreEditedCameraOcclusion()
        {
            if (_editedOcclusionCamera != null)
                _editedOcclusionCamera.useOcclusionCulling = _editedOcclusionOriginal;
            _editedOcclusionCamera = null;
        }

        /// <summary>
        /// Subscribed to onPostRender for every camera; only the camera that was edited triggers a
        /// restore.
        /// </summary>
        internal static void FinishEditedCameraRender(Camera camera)
        {
            SPTVFXReplayVisibility instance = _instance;
            if (instance != null && instance._editedOcclusionCamera == camera)
                instance.RestoreEditedCameraOcclusion();
        }

        /// <summary>
        /// On a new editor revision, releases leases and repairs while their data still matches the
        /// old openings, then records the revision and restarts discovery. After that it always
        /// refills the opening list for the current camera position. It needs _camera set, which
        /// every caller checks first.
        /// </summary>
        private void RefreshDeletedOpenings()
        {
            int revision = SPTVFXWorldEditorController.DeletedOccluderRevision;
            if (_deletedRevision != revision)
            {
                ReleaseLeases();
                ReleaseBakedRepairs();
                _deletedRevision = revision;
                RestartDiscovery();
            }
            SPTVFXWorldEditorController.DeletedOpenings(_camera.transform.position, _deletedOpenings);
        }

        /// <summary>
        /// Returns true as soon as any opening passes DeletedOccluderPolicy.ThroughOpening from the
        /// camera position.
        /// </summary>
        private bool VisibleThroughDeletedOpening(Bounds target)
        {
            foreach (Bounds bounds in _deletedOpenings)
            {
                if (DeletedOccluderPolicy.ThroughOpening(_camera.transform.position, bounds, target))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one repair unit per enabled switcher that has a controlled LOD group and is
        /// outside catalog isolation. Its detail set is the mesh renderers of non-baked cross-scene
        /// content, and its baked set is the switcher's baked LOD renderers, both filtered by
        /// RepairRenderer. A second pass links bake groups to units so that Discover skips those
        /// groups and their renderers are not also leased.
        /// </summary>
        private void IndexBakedRepairs()
        {
            Dictionary<Renderer, BakedRepair> byRenderer = new Dictionary<Renderer, BakedRepair>();
            foreach (ScreenDistanceSwitcher switcher in FindObjectsByType<ScreenDistanceSwitcher>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (switcher == null || CatalogSceneIsolation.Contains(switcher) || !switcher._enableSwitch || switcher._controlLodGroup == null)
                    continue;
                Renderer[] detail = switcher.GetComponents<PerfectCullingCrossSceneContent>()
                    .Where(content => !(content is BakedLodContent))
                    .SelectMany(content => content.BakeGroups ?? Array.Empty<PerfectCullingBakeGroup>())
                    .Where(bakeGroup => bakeGroup != null)
                    .SelectMany(bakeGroup => bakeGroup.renderers ?? Array.Empty<Renderer>())
                    .Where(RepairRenderer)
                    .Distinct()
                    .ToArray();
                Renderer[] baked = switcher.GetBakedLodRenderers().Where(RepairRenderer).Cast<Renderer>().ToArray();
                // A unit needs both sets to be non-empty and disjoint, because ApplyBakedRepair
                // gives the two sets opposite states and a shared renderer would receive both.
                if (detail.Length == 0 || baked.Length == 0 || detail.Intersect(baked).Any())
                    continue;
                BakedRepair unit = new BakedRepair
                {
                    Switcher = switcher,
                    Detail = detail,
                    Baked = baked,
                    Bounds = baked[0].bounds
                };
                // Bounds start from the first baked renderer and grow to cover every renderer in
                // the unit; enabled and forceRenderingOff are captured here for use on release.
                foreach (Renderer renderer in detail.Concat(baked))
                {
                    unit.Bounds.Encapsulate(renderer.bounds);
                    unit.OriginalEnabled[renderer] = renderer.enabled;
                    unit.OriginalForceOff[renderer] = renderer.forceRenderingOff;
                    // A renderer that appears under several switchers ends up mapped to the last
                    // unit that claims it.
                    byRenderer[renderer] = unit;
                }
                _bakedRepairs.Add(unit);
                _bakedRepairSwitchers[switcher] = unit;
            }
            if (_bakedRepairs.Count == 0)
                return;
            // A bake group is linked when it names a unit's switcher or lists any of a unit's
            // renderers; a single group can link to several units.
            foreach (PerfectCullingCrossSceneGroup groupSet in PerfectCullingCrossSceneGroup.AllCrossGroups)
            {
                if (groupSet == null || CatalogSceneIsolation.Contains(groupSet) || groupSet.bakeGroups == null)
                    continue;
                foreach (PerfectCullingBakeGroup group in groupSet.bakeGroups)
                {
                    if (group == null)
                        continue;
                    HashSet<BakedRepair> linked = new HashSet<BakedRepair>();
                    if (group.screenDistanceSwitcher != null && _bakedRepairSwitchers.TryGetValue(group.screenDistanceSwitcher, out BakedRepair bySwitcher))
                        linked.Add(bySwitcher);
                    foreach (Renderer renderer in group.renderers ?? Array.Empty<Renderer>())
                    {
                        if (renderer != null && byRenderer.TryGetValue(renderer, out BakedRepair unit))
                        {
                            unit.Groups[renderer] = group;
                            linked.Add(unit);
                        }
                    }
                    if (linked.Count > 0)
                        _bakedRepairGroups[group] = linked.ToList();
                }
            }
        }

        /// <summary>
        /// Only mesh renderers that draw more than shadows take part in repairs.
        /// </summary>
        private static bool RepairRenderer(Renderer renderer)
        {
            return renderer is MeshRenderer && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
        }

        /// <summary>
        /// A unit is wanted only while its switcher is enabled and active, its bounds are within
        /// min(far clip, visibility distance) of the camera, inside the widened frustum and visible
        /// through a deleted opening. For example, far clip 1000 and distance 300 give a limit of
        /// 90000 squared metres. With no openings, no unit is wanted.
        /// </summary>
        private bool BakedWanted(BakedRepair unit)
        {
            return unit.Switcher != null
                && unit.Switcher._enableSwitch
                && unit.Switcher.gameObject.activeInHierarchy
                && unit.Bounds.SqrDistance(_camera.transform.position) <= Mathf.Pow(Mathf.Min(_camera.farClipPlane, MELVERIOPlugin.ReplayVisibilityDistance.Value), 2f)
                && GeometryUtility.TestPlanesAABB(_planes, unit.Bounds)
                && VisibleThroughDeletedOpening(unit.Bounds);
        }

        /// <summary>
        /// The baked set is used only when no detail renderer is protected by the world editor and
        /// the switcher's own screen-size test, fed the camera FOV and QualitySettings.lodBias,
        /// returns true; otherwise the detail set is used.
        /// </summary>
        private bool UseBaked(BakedRepair unit)
        {
            return !unit.Detail.Any(SPTVFXWorldEditorController.IsVisibilityProtected)
                && _camera.transform.position.IsVisibleByCamera(
                unit.Switcher.CenterPoint,
                _camera.fieldOfView,
                unit.Switcher.Size,
                unit.Switcher.RelativeScreenSwitchHeight,
                QualitySettings.lodBias);
        }

        /// <summary>
        /// Admits unowned, wanted units while admissions remain and the cost of the chosen set
        /// fits. For example, with a limit of 64, 40 leases and 10 repair renderers already held, a
        /// 20-renderer unit needs 70 and is skipped this sample. Units are checked in index order,
        /// so earlier units get first claim.
        /// </summary>
        private void EvaluateBakedRepairs()
        {
            foreach (BakedRepair unit in _bakedRepairs)
            {
                if (unit.Owned || _admissionsRemaining <= 0 || !BakedWanted(unit))
                    continue;
                int cost = (UseBaked(unit) ? unit.Baked : unit.Detail).Length;
                if (_leaseCount + _bakedRepairCost + cost > _effectiveLimit)
                    continue;
                unit.Owned = true;
                unit.Cost = cost;
                _bakedRepairCost += cost;
                _admissionsRemaining -= cost;
                _lastGrowth = Time.realtimeSinceStartup;
                ApplyBakedRepair(unit);
            }
        }

        /// <summary>
        /// Re-checks owned units each pass: a unit that is no longer wanted is released, and its
        /// cost is recomputed because switching between sets changes it. For example, Cost 5
        /// changing to a 12-renderer detail set with 20 repair and 40 lease renderers held gives 20
        /// - 5 + 12 + 40 = 67, which is over a limit of 64, so the unit is released.
        /// </summary>
        private void ApplyBakedRepairs()
        {
            foreach (BakedRepair unit in _bakedRepairs)
            {
                if (!unit.Owned)
                    continue;
                if (!BakedWanted(unit))
                {
                    ReleaseBakedRepair(unit);
                    continue;
                }
                int cost = (UseBaked(unit) ? unit.Baked : unit.Detail).Length;
                if (_bakedRepairCost - unit.Cost + cost + _leaseCount > _effectiveLimit)
                {
                    ReleaseBakedRepair(unit);
                    continue;
                }
                _bakedRepairCost += cost - unit.Cost;
                unit.Cost = cost;
                ApplyBakedRepair(unit);
            }
        }

        /// <summary>
        /// Shows either the baked or the detail set and sets the switcher's visible flag to match.
        /// Renderers protected by either controller are always forced off. The call is skipped
        /// while one is already running or during a terrain-suppressed pass.
        /// </summary>
        private void ApplyBakedRepair(BakedRepair unit)
        {
            void Apply(Renderer renderer, bool visible, bool forceOff)
            {
                if (renderer == null)
                    return;
                if (SPTVFXWorldEditorController.IsVisibilityProtected(renderer) || SPTVFXDemoController.IsVisibilityProtected(renderer))
                {
                    renderer.enabled = false;
                    return;
                }
                // Detail renderers get forceRenderingOff as well as enabled=false when the baked
                // set is chosen, so they stay undrawn even if native code enables them again.
                renderer.forceRenderingOff = forceOff;
                renderer.enabled = visible;
            }
            if (_applyingBakedRepair || SPTVFXCullingController.SuppressTerrainForRenderPass)
                return;
            _applyingBakedRepair = true;
            try
            {
                bool baked = UseBaked(unit);
                // LOD's internal visible flag stops it from fighting us between LateUpdate calls.
                if (unit.Switcher.IsVisible != baked)
                    unit.Switcher.Show(baked);
                foreach (Renderer renderer in unit.Detail)
                    Apply(renderer, !baked, baked);
                foreach (Renderer renderer in unit.Baked)
                    Apply(renderer, baked, false);
            }
            finally
            {
                _applyingBakedRepair = false;
            }
        }

        /// <summary>
        /// Hands the unit back to native state: the switcher shows according to IsAutocullVisible.
        /// Baked renderers follow that flag, and detail renderers get forceRenderingOff from it.
        /// Detail enabled comes from the linked group's IsEnabled, or from the captured value when
        /// no group is linked. When the switcher is gone, every renderer falls back to the linked
        /// group or the captured values.
        /// </summary>
        private void ReleaseBakedRepair(BakedRepair unit)
        {
            if (!unit.Owned)
                return;
            unit.Owned = false;
            _bakedRepairCost -= unit.Cost;
            unit.Cost = 0;
            if (unit.Switcher != null)
                unit.Switcher.Show(unit.Switcher.IsAutocullVisible);
            // Concat reads both arrays in full, including destroyed entries, which are skipped
            // below.
            foreach (Renderer renderer in unit.Detail.Concat(unit.Baked))
            {
                if (renderer == null)
                    continue;
                bool baked = Array.IndexOf(unit.Baked, renderer) >= 0;
                renderer.forceRenderingOff = !baked && unit.Switcher != null ? unit.Switcher.IsAutocullVisible : unit.OriginalForceOff[renderer];
                if (SPTVFXWorldEditorController.IsVisibilityProtected(renderer) || SPTVFXDemoController.IsVisibilityProtected(renderer))
                    renderer.enabled = false;
                else
                    renderer.enabled = baked && unit.Switcher != null
                        ? unit.Switcher.IsAutocullVisible
                        : unit.Groups.TryGetValue(renderer, out PerfectCullingBakeGroup group)
                            ? group.IsEnabled
                            : unit.OriginalEnabled[renderer];
            }
        }

        /// <summary>
        /// Drops ownership only; the units stay indexed for later admission.
        /// </summary>
        private void ReleaseBakedRepairs()
        {
            foreach (BakedRepair unit in _bakedRepairs)
                ReleaseBakedRepair(unit);
        }

        /// <summary>
        /// Re-applies every owned unit linked to a bake group that native code just toggled.
        /// </summary>
        private void ReapplyBakedGroup(PerfectCullingBakeGroup group)
        {
            if (_bakedRepairGroups.TryGetValue(group, out List<BakedRepair> units))
            {
                foreach (BakedRepair unit in units)
                {
                    if (unit.Owned)
                        ApplyBakedRepair(unit);
                }
            }
        }

        /// <summary>
        /// Runs after native code switches a switcher's LOD, so an owned unit regains its chosen
        /// set at once. It does nothing while the guard is set, under critical pressure or outside
        /// a wanted session, and any exception ends the session.
        /// </summary>
        internal static void AfterBakedSwitch(ScreenDistanceSwitcher switcher)
        {
            SPTVFXReplayVisibility instance = _instance;
            if (instance == null || !instance._running || !instance.Wanted || instance._applyingBakedRepair || instance._pressure == VisibilityPressure.Critical)
                return;
            try
            {
                if (instance._bakedRepairSwitchers.TryGetValue(switcher, out BakedRepair unit) && unit.Owned)
                    instance.ApplyBakedRepair(unit);
            }
            catch (Exception exception)
            {
                instance.StopAfterFault(exception);
            }
        }

        /// <summary>
        /// Coroutine used before an export with deleted occluders: it brings the session up to
        /// date, drops leases that are no longer wanted, then runs Update once per frame until no
        /// work is pending, the session stops, pressure turns critical, or 10 seconds pass.
        /// </summary>
        internal static IEnumerator PrepareDeletedOpeningExport()
        {
            SPTVFXReplayVisibility owner = _instance;
            if (owner == null || !owner.Wanted || !SPTVFXWorldEditorController.HasDeletedOccluders)
                yield break;
            // An extra Update pass here starts the session if needed and refreshes camera,
            // openings, memory and index before the checks below.
            owner.Update();
            if (!owner._running || owner._camera == null || owner._effectiveLimit <= 0 || owner._deletedOpenings.Count == 0)
                yield break;
            // Iterates backwards because ReleaseLease moves the last lease into the freed slot.
            for (int slot = owner._leaseCount - 1; slot >= 0; slot--)
            {
                if (!owner.WantedEntry(owner._leases[slot].Index, out _))
                    owner.ReleaseLease(slot);
            }
            float deadline = Time.realtimeSinceStartup + 10f;
            while (owner._running && owner.PendingDeletedOpeningWork() && !Critical && Time.realtimeSinceStartup < deadline)
            {
                owner.Update();
                yield return null;
            }
        }

        /// <summary>
        /// Reports work left for an export: indexing is unfinished, an unowned wanted repair unit
        /// would fit, or budget remains and some indexed renderer is hidden both by itself and
        /// natively while being wanted and visible through an opening.
        /// </summary>
        private bool PendingDeletedOpeningWork()
        {
            if (!_indexed)
                return true;
            foreach (BakedRepair unit in _bakedRepairs)
            {
                if (unit.Owned || !BakedWanted(unit))
                    continue;
                int cost = (UseBaked(unit) ? unit.Baked : unit.Detail).Length;
                if (_leaseCount + _bakedRepairCost + cost <= _effectiveLimit)
                    return true;
            }
            // Repair units are checked before this test because their own check already includes
            // the budget.
            if (_leaseCount + _bakedRepairCost >= _effectiveLimit)
                return false;
            for (int index = 0; index < _entryCount; index++)
            {
                Entry entry = _entries[index];
                MeshRenderer renderer = entry.Renderer;
                if (renderer != null && !renderer.enabled && !NativeWantsVisible(entry) && WantedEntry(index, out _)
                    && VisibleThroughDeletedOpening(renderer.bounds))
                    return true;
            }
            return false;
        }
        internal static string Status
        {
            // Falls back to a fixed message when no instance exists.
            get { return _instance?._status ?? "Visibility controller unavailable."; }
        }

        /// <summary>
        /// Reports what native code would show for a renderer, ignoring this controller's
        /// overrides. Indexed renderers with a group or volume use NativeWantsVisible. Renderers
        /// that are not indexed are looked up in the repair units, where baked renderers follow
        /// IsAutocullVisible and detail renderers follow their group. It returns false when no
        /// native source is known, including for indexed entries that have neither group nor
        /// volume.
        /// </summary>
        internal static bool TryGetNativeVisibility(Renderer renderer, out bool enabled)
        {
            enabled = false;
            SPTVFXReplayVisibility instance = _instance;
            if (instance == null || !(renderer is MeshRenderer meshRenderer)
                || !instance._indices.TryGetValue(meshRenderer, out int slot))
            {
                foreach (BakedRepair repair in instance?._bakedRepairs ?? Enumerable.Empty<BakedRepair>())
                {
                    if (repair.Groups.TryGetValue(renderer, out PerfectCullingBakeGroup group))
                    {
                        enabled = Array.IndexOf(repair.Baked, renderer) >= 0 && repair.Switcher != null
                            ? repair.Switcher.IsAutocullVisible
                            : group.IsEnabled;
                        return true;
                    }
                }
                return false;
            }
            Entry entry = instance._entries[slot];
            if (entry.Group == null && entry.Volume == null)
                return false;
            enabled = NativeWantsVisible(entry);
            return true;
        }
        internal static bool Preparing { get { return _instance != null && _instance._preparing; } }
        /// <summary>
        /// True only during a running session whose latest sample was Critical.
        /// </summary>
        internal static bool Critical { get { return _instance != null && _instance._running && _instance._pressure == VisibilityPressure.Critical; } }

        internal static bool CaptureHeadroomAvailable()
        {
            // With no session, nothing is held, so capture is never blocked.
            if (_instance == null || !_instance._running)
                return true;
            // High-quality capture can interleave several frames before the UI's
            // next half-second sample, so recheck at the minimum cost here.
            _instance.SampleMemory();
            // SampleMemory returns early within 0.5 s of the last sample, so rapid calls reuse the
            // previous pressure.
            return !Critical;
        }
        /// <summary>
        /// The most recently enabled instance becomes the target of the static hooks; OnDisable
        /// removes these subscriptions.
        /// </summary>
        private void OnEnable()
        {
            _instance = this;
            SceneManager.sceneLoaded += SceneChanged;
            SceneManager.sceneUnloaded += SceneRemoved;
            Camera.onPreCull += BeforeCull;
            Camera.onPostRender += FinishEditedCameraRender;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the controller runs when the budget policy
        /// enables replay visibility, or when the camera policy observes and the editor has deleted
        /// occluders.
        /// </summary>
        private bool Wanted
        {
            get
            {
                return VisibilityBudget.ShouldRun(
                           SPTVFXDemoController.IsReplayWorldReady,
                           SPTVFXDemoController.IsIsolatedReplayWorld,
                           SPTVFXDemoController.IsRecording,
                           MELVERIOPlugin.ReplayVisibility.Value)
                       || CameraVisibilityPolicy.ShouldObserve(
                           SPTVFXDemoController.IsReplayWorldReady,
                           SPTVFXDemoController.IsIsolatedReplayWorld,
                           SPTVFXDemoController.IsRecording)
                       && SPTVFXWorldEditorController.HasDeletedOccluders;
            }
        }

        /// <summary>
        /// Per frame: restore any edited camera, end the session when unwanted or faulted, start it
        /// if needed, then refresh openings and memory. A zero limit releases everything and stops
        /// here. Otherwise it builds planes, rediscovers every 2 s after indexing finishes, and
        /// spends one time budget, 1.5 ms while preparing or 0.65 ms otherwise, measured from the
        /// same start across Discover and Evaluate. Repair units are evaluated before leases, so
        /// they claim budget first.
        /// </summary>
        private void Update()
        {
            RestoreEditedCameraOcclusion();
            // _faulted stays set until the next scene load, so a failing session is not restarted
            // every frame.
            if (!Wanted || _faulted)
            {
                if (_running) ReleaseSession();
                return;
            }

            try
            {
                if (!_running) BeginSession();
                _camera = SPTVFXDemoController.WorldVisibilityCamera;
                if (_camera == null)
                    return;
                RefreshDeletedOpenings();
                SampleMemory();
                if (_effectiveLimit == 0)
                {
                    ReleaseLeases();
                    ReleaseBakedRepairs();
                    _preparing = false;
                    PublishStatus();
                    return;
                }
                BuildPlanes();
                if (_indexed && Time.realtimeSinceStartup >= _nextDiscovery)
                    RestartDiscovery();

                long frame = Stopwatch.GetTimestamp();
                double budget = _preparing ? 1.5 : 0.65;
                if (!_indexed) Discover(frame, budget);
                EvaluateBakedRepairs();
                Evaluate(frame, budget);
                UpdatePrepare();
                PublishStatus();
            }
            catch (Exception exception)
            {
                StopAfterFault(exception);
            }
        }

        // A second native LOD/culling pass handles objects added between Update
        // and camera rendering.
        private void LateUpdate()
        {
            // Uses the camera chosen in Update; under critical pressure nothing is reapplied.
            if (!_running || !Wanted || _pressure == VisibilityPressure.Critical)
                return;
            try
            {
                if (_camera == null)
                    return;
                BuildPlanes();
                RefreshDeletedOpenings();
                ApplyBakedRepairs();
                ApplyLeases();
            }
            catch (Exception exception) { StopAfterFault(exception); }
        }

        /// <summary>
        /// Runs just before the world render camera culls, reapplying overrides that native code
        /// may have undone since LateUpdate, then optionally switching off occlusion culling for
        /// this render. Other cameras are ignored.
        /// </summary>
        private void BeforeCull(Camera camera)
        {
            if (camera != SPTVFXDemoController.WorldRenderCamera)
                return;
            RestoreEditedCameraOcclusion();
            if (!Wanted)
            {
                if (_running) ReleaseSession();
                return;
            }
            if (!_running || _pressure == VisibilityPressure.Critical)
                return;
            try
            {
                _camera = SPTVFXDemoController.WorldVisibilityCamera;
                if (_camera == null)
                    return;
                BuildPlanes();
                RefreshDeletedOpenings();
                ApplyBakedRepairs();
                ApplyLeases();
                BeginEditedCameraRender(camera);
            }
            catch (Exception exception)
            {
                StopAfterFault(exception);
            }
        }

        /// <summary>
        /// Releases everything first so renderers return to native state, then latches the fault
        /// and logs the exception.
        /// </summary>
        private void StopAfterFault(Exception error)
        {
            _faulted = true;
            ReleaseSession();
            _status = "Visibility override stopped safely. See the log.";
            MELVERIOPlugin.Logger.LogError("Replay visibility disabled after error: " + error);
        }

        /// <summary>
        /// Allocates fixed capacities of 16384 entries and 512 leases, collects disabler volumes
        /// once per session and indexes repair units. Zeroed timers make the first SampleMemory and
        /// PublishStatus calls run immediately.
        /// </summary>
        private void BeginSession()
        {
            _running = true;
            _entries = new Entry[16384];
            _leases = new Lease[512];
            _probe = new VisibilityMemoryProbe();
            _volumes = UnityEngine.Object.FindObjectsOfType<DisablerCullingObject>();
            IndexBakedRepairs();
            _nextSample = _nextLog = _nextUi = 0f;
            _healthySince = -1f;
            _lastGrowth = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Throttled to one sample per 0.5 s. A classification ranked above the current pressure,
        /// or any Critical one, latches reduced budgets and posts a notice. The limit then comes
        /// from the user setting, the sample and the latches, and holdings are cut to fit. For
        /// example, a new limit of 32 with 10 repair and 30 lease renderers releases leases from
        /// the end until 22 remain.
        /// </summary>
        private void SampleMemory()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextSample) return;
            _nextSample = now + 0.5f;
            _memory = _probe.Read(SystemInfo.graphicsDeviceVendorID, SystemInfo.graphicsDeviceID);
            VisibilityPressure sampled = VisibilityBudget.Classify(_memory);
            if (sampled != VisibilityPressure.Normal)
                SPTVFXWorldEditorController.TrimUnusedImportedModels();
            if (sampled == VisibilityPressure.Normal)
            {
                if (_healthySince < 0f) _healthySince = now;
            }
            else _healthySince = -1f;

            // Pressure levels are compared by enum value, so a more severe sample latches while an
            // equal non-critical one does not.
            if (sampled > _pressure || sampled == VisibilityPressure.Critical)
            {
                _pressureLatched = true;
                Notice(sampled == VisibilityPressure.Critical
                    ? "Low memory: extra scenery released. Save your project and reduce the shot's demands."
                    : "Memory headroom is low. Extra scenery is capped; native grass and texture settings are unchanged.", true);
            }
            if (sampled == VisibilityPressure.Critical)
                _criticalLatched = true;
            _pressure = sampled;
            _effectiveLimit = VisibilityBudget.EffectiveLimit(
                MELVERIOPlugin.ReplayVisibilityRendererLimit.Value,
                sampled,
                _pressureLatched,
                _criticalLatched);
            // A latched budget admits at the Limited rate even after samples return to Normal.
            _admissionsRemaining = _effectiveLimit == 0
                ? 0
                : VisibilityBudget.AdmissionsPerSample(_pressureLatched && sampled == VisibilityPressure.Normal ? VisibilityPressure.Limited : sampled);

            // If repairs alone exceed the limit, all of them are dropped; leases are then trimmed
            // newest slot first.
            if (_bakedRepairCost > _effectiveLimit)
                ReleaseBakedRepairs();
            while (_leaseCount + _bakedRepairCost > _effectiveLimit)
                ReleaseLease(_leaseCount - 1);
        }

        /// <summary>
        /// Converts elapsed Stopwatch ticks to milliseconds: with Frequency 10,000,000, 6,500 ticks
        /// is 0.65 ms, which no longer fits a 0.65 ms budget.
        /// </summary>
        private static bool TimeAvailable(long start, double ms)
        {
            return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency < ms;
        }

        /// <summary>
        /// Resumable walk over cross-scene groups, then their bake groups, then each group's
        /// runtime renderer data, followed by disabler volumes and their components. Both loops
        /// share one guard of 256 iterations and one time budget per call, and skipped items count
        /// against the guard. When both sources are exhausted, the index is marked complete and
        /// rediscovery is scheduled 2 s later.
        /// </summary>
        private void Discover(long start, double ms)
        {
            var groups = PerfectCullingCrossSceneGroup.AllCrossGroups;
            int guard = 0;
            for (; _crossCursor < groups.Count && guard++ < 256 && TimeAvailable(start, ms); )
            {
                PerfectCullingCrossSceneGroup set = groups[_crossCursor];
                // Skipping a whole set resets the inner cursors so the next set starts at its
                // first group and renderer.
                if (set == null || CatalogSceneIsolation.Contains(set) || set.disableOnRuntime || set.lightsOnly || set.bakeGroups == null || _groupCursor >= set.bakeGroups.Length)
                {
                    _crossCursor++; _groupCursor = 0; _rendererCursor = 0; continue;
                }
                PerfectCullingBakeGroup group = set.bakeGroups[_groupCursor];
                if (group == null || group.RuntimeGroupData == null || _rendererCursor >= Math.Min(group.runtimeGroupDataSize, group.RuntimeGroupData.Length))
                {
                    _groupCursor++; _rendererCursor = 0; continue;
                }
                // Groups driven by a switcher or a repair unit, groups with runtime proxies, and
                // tree, grass and UI-control groups are left entirely to native handling.
                if (group.screenDistanceSwitcher != null || _bakedRepairGroups.ContainsKey(group) || (group.runtimeProxies != null && group.runtimeProxies.Length > 0
                    || group.groupType == PerfectCullingBakeGroup.GroupType.Tree
                    || group.groupType == PerfectCullingBakeGroup.GroupType.Grass
                    || group.groupType == PerfectCullingBakeGroup.GroupType.UiControl))
                {
                    _groupCursor++; _rendererCursor = 0; continue;
                }
                // Non-mesh renderers cast to null, which Register ignores.
                Register(group.RuntimeGroupData[_rendererCursor++].Renderer as MeshRenderer, group, null);
            }
            // Starts only after every cross-scene group is walked; the guard comparison
            // short-circuits first, so an unfinished group walk leaves the guard untouched.
            for (; _crossCursor >= groups.Count && _volumes != null && _volumeCursor < _volumes.Length && guard++ < 256 && TimeAvailable(start, ms);)
            {
                DisablerCullingObject volume = _volumes[_volumeCursor];
                List<Component> components = volume != null ? volume.ComponentsToTurnOff : null;
                if (components == null || _componentCursor >= components.Count)
                {
                    _volumeCursor++; _componentCursor = 0; continue;
                }
                Register(components[_componentCursor++] as MeshRenderer, null, volume);
            }
            if (_crossCursor >= groups.Count && (_volumes == null || _volumeCursor >= _volumes.Length))
            {
                // The cap flag reflects whether the table is full at the end of this pass.
                _indexCapped = _entryCount == _entries.Length;
                _indexed = true;
                _nextDiscovery = Time.realtimeSinceStartup + 2f;
            }
        }

        /// <summary>
        /// Only the cursors reset; existing entries stay, and Register updates the group or volume
        /// of renderers it meets again.
        /// </summary>
        private void RestartDiscovery()
        {
            _indexed = false;
            _crossCursor = _groupCursor = _rendererCursor = _volumeCursor = _componentCursor = 0;
        }

        /// <summary>
        /// Filters out null, shadow-only and hidden-flag renderers, updates links for known ones,
        /// and accepts new ones only with finite bounds within 1.1 times the visibility distance
        /// and a mesh. For a distance of 300, the squared factor 1.21 gives 108900, or 330 m. It
        /// reads _camera, which Update sets before Discover runs.
        /// </summary>
        private void Register(MeshRenderer renderer, PerfectCullingBakeGroup group, DisablerCullingObject volume)
        {
            if (renderer == null || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly || renderer.gameObject.hideFlags != HideFlags.None)
                return;
            if (_indices.TryGetValue(renderer, out int existing))
            {
                if (group != null) _entries[existing].Group = group;
                if (volume != null) _entries[existing].Volume = volume;
                return;
            }
            Bounds bounds = renderer.bounds;
            if (!FiniteBounds(bounds) || bounds.SqrDistance(_camera.transform.position) > MELVERIOPlugin.ReplayVisibilityDistance.Value * MELVERIOPlugin.ReplayVisibilityDistance.Value * 1.21f)
                return;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                return;

            int slot = _entryCount;
            // With a full table, up to 16 slots from the eviction cursor are tried; a slot is
            // reused when its renderer is destroyed, or when it is neither leased nor wanted. If
            // none qualifies, the new renderer is not indexed.
            if (_entryCount >= _entries.Length)
            {
                _indexCapped = true;
                slot = -1;
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    int candidate = _evictCursor;
                    _evictCursor = (_evictCursor + 1) % _entryCount;
                    MeshRenderer old = _entries[candidate].Renderer;
                    if (old == null || !_leasedIndices.ContainsKey(old) && !WantedEntry(candidate, out _))
                    {
                        // A destroyed renderer still compares equal to null but remains a
                        // dictionary key, so the reference check removes its stale entry.
                        if (!ReferenceEquals(old, null)) _indices.Remove(old);
                        slot = candidate;
                        break;
                    }
                }
                if (slot < 0) return;
            }
            else _entryCount++;
            _indices.Add(renderer, slot);
            // OriginalEnabled records the state native code left at registration; it is the last
            // fallback in NativeWantsVisible.
            _entries[slot] = new Entry { Renderer = renderer, Group = group, Volume = volume, OriginalEnabled = renderer.enabled };
        }

        /// <summary>
        /// Builds a frustum wider than the camera's: FOV plus 12 degrees, capped at 150, and far
        /// distance min(far clip, 1.1 times the visibility distance). A 60 degree camera is tested
        /// as 72 degrees, so scenery just off-screen is already held when the view turns.
        /// </summary>
        private void BuildPlanes()
        {
            Matrix4x4 projection = Matrix4x4.Perspective(
                Mathf.Min(150f, _camera.fieldOfView + 12f),
                _camera.aspect,
                Mathf.Max(0.01f, _camera.nearClipPlane),
                Mathf.Min(_camera.farClipPlane, MELVERIOPlugin.ReplayVisibilityDistance.Value * 1.10f));
            GeometryUtility.CalculateFrustumPlanes(projection * _camera.worldToCameraMatrix, _planes);
        }

        /// <summary>
        /// Scans at most 256 entries per call, wrapping round robin and counting a sweep on each
        /// wrap. Leased entries get a fresh score and time. New leases go only to renderers that
        /// are off and that native code also hides, at most 2 per call and within the admission
        /// count. A new lease is enabled later by ApplyLeases.
        /// </summary>
        private void Evaluate(long start, double ms)
        {
            if (_entryCount == 0 || _effectiveLimit == 0) return;
            int scanned = 0, newLeases = 0;
            while (scanned++ < 256 && TimeAvailable(start, ms))
            {
                if (_evaluateCursor >= _entryCount)
                {
                    _evaluateCursor = 0; _sweeps++;
                }
                int entryIndex = _evaluateCursor++;
                if (!WantedEntry(entryIndex, out float score)) continue;
                MeshRenderer renderer = _entries[entryIndex].Renderer;
                if (_leasedIndices.TryGetValue(renderer, out int lease))
                {
                    _leases[lease].Score = score;
                    _leases[lease].LastWanted = Time.realtimeSinceStartup;
                    continue;
                }
                if (renderer.enabled || NativeWantsVisible(_entries[entryIndex])
                    || _admissionsRemaining <= 0 || newLeases >= 2)
                    continue;
                // When the budget is full, the new renderer must score at least 1.25 times the
                // weakest lease to replace it; a worst score of 0.02 needs 0.025. If repair units
                // alone fill the budget, nothing is evicted.
                if (_leaseCount + _bakedRepairCost >= _effectiveLimit)
                {
                    if (_leaseCount == 0)
                        continue;
                    int worst = 0;
                    for (int i = 1; i < _leaseCount; i++)
                        if (_leases[i].Score < _leases[worst].Score) worst = i;
                    if (score < _leases[worst].Score * 1.25f) continue;
                    ReleaseLease(worst);
                }
                _leases[_leaseCount] = new Lease { Index = entryIndex, Score = score, LastWanted = Time.realtimeSinceStartup };
                _leasedIndices.Add(renderer, _leaseCount++);
                _admissionsRemaining--;
                newLeases++;
                _lastGrowth = Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Rejects missing, inactive, force-off and protected renderers and non-finite bounds,
        /// drops destroyed pins, and enforces 1.1 times the distance and the frustum unless pinned.
        /// The score is angular size plus 1000 when pinned and 100 through an opening. For example,
        /// extents magnitude 2 at 100 m scores 0.02, while the 0.0025 floor needs extents of at
        /// least 0.25 at that distance.
        /// </summary>
        private bool WantedEntry(int index, out float score)
        {
            score = 0f;
            MeshRenderer renderer = _entries[index].Renderer;
            if (renderer == null
                || !renderer.gameObject.activeInHierarchy
                || renderer.forceRenderingOff
                || SPTVFXWorldEditorController.IsVisibilityProtected(renderer)
                || SPTVFXDemoController.IsVisibilityProtected(renderer))
                return false;
            Bounds bounds = renderer.bounds;
            if (!FiniteBounds(bounds)) return false;
            bool throughDeletedOpening = VisibleThroughDeletedOpening(bounds);
            // In Native mode, only scenery seen through a deleted opening qualifies.
            if (MELVERIOPlugin.ReplayVisibility.Value == ReplayVisibilityMode.Native && !throughDeletedOpening) return false;
            bool pinned = false;
            for (int i = _pins.Count - 1; i >= 0; i--)
            {
                if (_pins[i] == null) _pins.RemoveAt(i);
                else if (renderer.transform.IsChildOf(_pins[i])) pinned = true;
            }
            float distance = Mathf.Sqrt(bounds.SqrDistance(_camera.transform.position));
            float maxDistance = MELVERIOPlugin.ReplayVisibilityDistance.Value;
            if (distance > maxDistance * 1.10f || !pinned && !GeometryUtility.TestPlanesAABB(_planes, bounds))
                return false;
            float size = bounds.extents.magnitude / Mathf.Max(1f, distance);
            if (!pinned && size < 0.0025f) return false;
            score = size + (pinned ? 1000f : 0f) + (throughDeletedOpening ? 100f : 0f);
            return true;
        }

        /// <summary>
        /// Accepts finite, non-negative sizes whose magnitude lies between 0.01 and 4000, which are
        /// the square roots of the squared-size bounds.
        /// </summary>
        internal static bool FiniteBounds(Bounds bounds)
        {
            Vector3 c = bounds.center, s = bounds.size;
            return Finite(c.x) && Finite(c.y) && Finite(c.z) && Finite(s.x) && Finite(s.y) && Finite(s.z)
                && s.x >= 0f && s.y >= 0f && s.z >= 0f && s.sqrMagnitude > 0.0001f && s.sqrMagnitude < 1.6e7f;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Walks leases backwards because a release moves the last lease into the freed slot.
        /// Destroyed, inactive or protected renderers are dropped without restore, and force-off
        /// ones are dropped with restore. A lease not wanted for over 1.5 s is released, while one
        /// inside that grace period is still kept on. Lit renderers are marked Changed so release
        /// can restore them.
        /// </summary>
        private void ApplyLeases()
        {
            for (int i = _leaseCount - 1; i >= 0; i--)
            {
                MeshRenderer renderer = _entries[_leases[i].Index].Renderer;
                if (renderer == null || !renderer.gameObject.activeInHierarchy
                    || SPTVFXWorldEditorController.IsVisibilityProtected(renderer)
                    || SPTVFXDemoController.IsVisibilityProtected(renderer))
                {
                    ReleaseLease(i, false);
                    continue;
                }
                if (renderer.forceRenderingOff)
                {
                    ReleaseLease(i);
                    continue;
                }
                if (WantedEntry(_leases[i].Index, out float score))
                {
                    _leases[i].LastWanted = Time.realtimeSinceStartup;
                    _leases[i].Score = score;
                }
                else if (Time.realtimeSinceStartup - _leases[i].LastWanted > 1.5f)
                {
                    ReleaseLease(i);
                    continue;
                }
                if (!SPTVFXCullingController.SuppressTerrainForRenderPass && !renderer.enabled)
                {
                    renderer.enabled = true;
                    _leases[i].Changed = true;
                }
            }
        }

        /// <summary>
        /// Called after native code toggles a bake group, so leased renderers and linked repair
        /// units are turned back on before anything renders; an exception ends the session.
        /// </summary>
        internal static void AfterNativeToggle(PerfectCullingBakeGroup group)
        {
            SPTVFXReplayVisibility instance = _instance;
            if (instance == null || !instance._running || !instance.Wanted || group?.RuntimeGroupData == null)
                return;
            try
            {
                instance.ReapplyGroup(group);
                instance.ReapplyBakedGroup(group);
            }
            catch (Exception exception) { instance.StopAfterFault(exception); }
        }

        /// <summary>
        /// Renderers protected by the world editor are forced off whether leased or not; leased
        /// renderers that pass the remaining checks are switched back on and marked Changed.
        /// </summary>
        private void ReapplyGroup(PerfectCullingBakeGroup group)
        {
            for (int i = 0; i < Math.Min(group.runtimeGroupDataSize, group.RuntimeGroupData.Length); i++)
            {
                MeshRenderer renderer = group.RuntimeGroupData[i].Renderer as MeshRenderer;
                if (renderer == null) continue;
                if (SPTVFXWorldEditorController.IsVisibilityProtected(renderer))
                {
                    renderer.enabled = false;
                    continue;
                }
                if (_effectiveLimit > 0 && !SPTVFXCullingController.SuppressTerrainForRenderPass
                    && renderer.gameObject.activeInHierarchy && !renderer.forceRenderingOff
                    && !SPTVFXDemoController.IsVisibilityProtected(renderer)
                    && _leasedIndices.TryGetValue(renderer, out int slot))
                {
                    renderer.enabled = true;
                    _leases[slot].Changed = true;
                }
            }
        }

        /// <summary>
        /// Passes null for a missing group or volume, so VisibilityBudget.NativeVisibility can tell
        /// which sources exist.
        /// </summary>
        private static bool NativeWantsVisible(Entry entry)
        {
            return VisibilityBudget.NativeVisibility(
                entry.Group?.IsEnabled,
                entry.Volume != null ? entry.Volume.HasEntered : (bool?)null,
                entry.OriginalEnabled);
        }

        /// <summary>
        /// Removes a lease by moving the last one into its slot and updating the renderer map, for
        /// example slot 4 into slot 1 when 5 leases are held. The bookkeeping is done before
        /// restoring, so an exception during restore leaves the tables consistent. Restore runs
        /// only for leases this code lit that are still on and unprotected, and it sets the
        /// renderer to what native code wants.
        /// </summary>
        private void ReleaseLease(int slot, bool restore = true)
        {
            Lease lease = _leases[slot];
            Entry entry = _entries[lease.Index];
            if (!ReferenceEquals(entry.Renderer, null)) _leasedIndices.Remove(entry.Renderer);
            _leaseCount--;
            if (slot != _leaseCount)
            {
                _leases[slot] = _leases[_leaseCount];
                MeshRenderer moved = _entries[_leases[slot].Index].Renderer;
                if (!ReferenceEquals(moved, null)) _leasedIndices[moved] = slot;
            }
            _leases[_leaseCount] = default(Lease);
            try
            {
                if (entry.Renderer != null && restore && lease.Changed && entry.Renderer.enabled
                    && !SPTVFXWorldEditorController.IsVisibilityProtected(entry.Renderer)
                    && !SPTVFXDemoController.IsVisibilityProtected(entry.Renderer))
                    entry.Renderer.enabled = NativeWantsVisible(entry);
            }
            catch (Exception exception)
            {
                // Logged rather than rethrown so teardown can release the remaining leases.
                MELVERIOPlugin.Logger.LogWarning("Visibility renderer restore skipped during teardown: " + exception.Message);
            }
        }
        /// <summary>
        /// Releasing from the end avoids moving leases; the map is cleared afterwards to drop any
        /// keys left behind.
        /// </summary>
        private void ReleaseLeases()
        {
            while (_leaseCount > 0) ReleaseLease(_leaseCount - 1);
            _leasedIndices.Clear();
        }

        /// <summary>
        /// Starts a preparation run: discovery restarts, and the current sweep count and time are
        /// recorded so that UpdatePrepare can see a full sweep and a quiet second.
        /// </summary>
        internal static string PrepareView()
        {
            SPTVFXReplayVisibility instance = _instance;
            if (instance == null || !instance._running)
                return "Open an isolated replay with Memory safe visibility enabled first.";
            if (instance._effectiveLimit == 0)
                return "Extra scenery is paused for memory safety. Resume the budget only after headroom recovers.";
            instance._preparing = true;
            instance._prepareStarted = Time.realtimeSinceStartup;
            instance.RestartDiscovery();
            instance._preparedSweep = instance._sweeps;
            instance._lastGrowth = instance._prepareStarted;
            return "Preparing this view using loaded scenery. Playback is paused; move the camera into position first.";
        }

        /// <summary>
        /// Preparation completes once indexing is done, Evaluate has wrapped at least once since
        /// the start, and nothing has been admitted for 1 s. It gives up after 10 s. The notice is
        /// a warning whenever the time limit passed, even when completion also holds.
        /// </summary>
        private void UpdatePrepare()
        {
            if (!_preparing) return;
            bool complete = _indexed && _sweeps > _preparedSweep && Time.realtimeSinceStartup - _lastGrowth > 1f;
            bool timedOut = Time.realtimeSinceStartup - _prepareStarted > 10f;
            if (!complete && !timedOut) return;
            _preparing = false;
            Notice(complete
                ? "View prepared within the visibility budget. Native foliage may still need time to settle."
                : "View preparation time limit reached. Remaining scenery uses native culling.", timedOut);
        }

        /// <summary>
        /// Toggles a pin on the selected transform. A new pin needs at least one indexed renderer
        /// beneath it, and the number of pins is capped at 16.
        /// </summary>
        internal static string PinSelection()
        {
            SPTVFXReplayVisibility instance = _instance;
            Transform target = SPTVFXWorldEditorController.VisibilitySelection;
            if (instance == null || !instance._running || target == null)
                return "Select one map object first.";
            if (instance._pins.Contains(target))
            {
                instance._pins.Remove(target);
                return "Visibility pin removed: " + target.name;
            }
            if (instance._pins.Count >= 16)
                return "Visibility pin limit reached (16). Clear pins before adding more.";
            bool indexed = false;
            for (int i = 0; i < instance._entryCount; i++)
                if (instance._entries[i].Renderer != null && instance._entries[i].Renderer.transform.IsChildOf(target)) { indexed = true; break; }
            if (!indexed)
                return "That object is not in the native scenery culling index. It may already be editor-controlled.";
            instance._pins.Add(target);
            return "Visibility pinned for this session: " + target.name + ". Distance and memory limits still apply.";
        }

        internal static void ClearPins() { _instance?._pins.Clear(); }

        internal static string ResumeBudget()
        {
            SPTVFXReplayVisibility instance = _instance;
            if (instance == null || !instance._running)
                return "No replay visibility session is active.";
            // CanResume receives 0 when the latest sample was not healthy.
            if (!VisibilityBudget.CanResume(
                    instance._pressure,
                    instance._healthySince < 0f ? 0f : Time.realtimeSinceStartup - instance._healthySince))
                return "Wait for 10 seconds of healthy RAM and GPU headroom before resuming the full budget.";
            // Clearing the latches and the sample timer applies the full limit at the next Update.
            instance._pressureLatched = false;
            instance._criticalLatched = false;
            instance._nextSample = 0f;
            return "Visibility budget resumed. Memory monitoring remains active.";
        }

        /// <summary>
        /// Skips a message identical to the previous one, so a steady condition does not repeat the
        /// same notice every sample.
        /// </summary>
        private void Notice(string text, bool warning)
        {
            if (_lastNotice == text) return;
            _lastNotice = text;
            MELVERIOPlugin.Logger.LogInfo("Replay visibility: " + text);
            if (SPTVFXDemoController.IsOpen)
                SPTVFXDemoController.ShowEditorNotification(text, warning);
        }

        /// <summary>
        /// Refreshes the status text every 0.5 s, converting bytes to MB by dividing by 1048576.
        /// Free GPU memory is clamped at 0 when usage exceeds the budget. The status is written to
        /// the log at most every 30 s, and on the first call of a session.
        /// </summary>
        private void PublishStatus()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextUi) return;
            _nextUi = now + 0.5f;
            string ram = _memory.RamKnown
                ? (_memory.AvailableRam / 1048576.0).ToString("0") + " MB RAM free / " + (_memory.AvailableCommit / 1048576.0).ToString("0") + " MB commit free"
                : "RAM telemetry unavailable";
            string gpu = _memory.GpuKnown
                ? (_memory.GpuUsage / 1048576.0).ToString("0") + " / " + (_memory.GpuBudget / 1048576.0).ToString("0") + " MB GPU budget (" + ((_memory.GpuBudget > _memory.GpuUsage ? (ulong)(_memory.GpuBudget - _memory.GpuUsage) : 0UL) / 1048576.0).ToString("0") + " MB free)"
                : "GPU budget unavailable (limited mode)";
            _status = (_preparing ? "Preparing view" : _pressure == VisibilityPressure.Critical ? "Safety stop: " + VisibilityBudget.CriticalReason(_memory) : _criticalLatched ? "Extra scenery paused (resume manually)" : _pressureLatched ? "Reduced budget (resume manually)" : _pressure.ToString())
                + "\n" + (_leaseCount + _bakedRepairCost) + " / " + _effectiveLimit + " extra renderers | " + _pins.Count + " session pins | " + _deletedOpenings.Count + " edited openings"
                + "\n" + (_indexed ? "Indexed " : "Indexing ") + _entryCount + (_indexCapped ? " (cap reached)" : "")
                + "\n" + ram + "\n" + gpu;
            if (now >= _nextLog)
            {
                _nextLog = now + 30f;
                MELVERIOPlugin.Logger.LogInfo("Replay visibility | " + _status.Replace('\n', '|') + " | commitFreeMB=" + (_memory.RamKnown ? (_memory.AvailableCommit / 1048576.0).ToString("0") : "unknown"));
            }
        }

        /// <summary>
        /// Restores the edited camera and releases leases and repairs first, because ReleaseLease
        /// reads _entries and repairs read their renderer lists. Only then are the tables, pins,
        /// cursors and probe dropped. _faulted is left unchanged here.
        /// </summary>
        private void ReleaseSession()
        {
            RestoreEditedCameraOcclusion();
            ReleaseLeases();
            ReleaseBakedRepairs();
            _bakedRepairs.Clear();
            _bakedRepairGroups.Clear();
            _bakedRepairSwitchers.Clear();
            _deletedOpenings.Clear();
            _running = false;
            _indexed = false;
            _indexCapped = false;
            _preparing = false;
            _entries = null;
            _leases = null;
            _volumes = null;
            _indices.Clear();
            _leasedIndices.Clear();
            _pins.Clear();
            _entryCount = _crossCursor = _groupCursor = _rendererCursor = _volumeCursor = _componentCursor = _evaluateCursor = _evictCursor = _sweeps = 0;
            _probe?.Dispose();
            _probe = null;
            _camera = null;
            _status = "Native culling. No extra scenery is being held.";
        }

        // Loading or exiting a world is a session boundary. Do not retain
        // renderer references across scenes or depend on unrelated object order.
        private void SceneChanged(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // A new scene also clears the fault latch, so the controller may start again in the
            // next world.
            if (_running) ReleaseSession();
            _faulted = false;
        }

        private void SceneRemoved(UnityEngine.SceneManagement.Scene scene)
        {
            if (_running) ReleaseSession();
        }

        /// <summary>
        /// Unsubscribes before releasing, so no camera callback runs against a session being torn
        /// down.
        /// </summary>
        private void OnDisable()
        {
            Camera.onPreCull -= BeforeCull;
            Camera.onPostRender -= FinishEditedCameraRender;
            SceneManager.sceneLoaded -= SceneChanged;
            SceneManager.sceneUnloaded -= SceneRemoved;
            ReleaseSession();
            if (_instance == this) _instance = null;
        }
    }
}
