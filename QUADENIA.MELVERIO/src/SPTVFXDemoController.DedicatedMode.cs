/*
 * Builds a replay world for a recorded project by starting an isolated local map session with no
 * AI, then restoring recorded actors, camera mode, freecam and playback. It also provides the
 * weapon-visual builder, the nested state types used by the controller, and the serializable
 * animation clip, channel, key and placement data. EnterDedicatedDemoMode runs a chain of
 * readiness gates, cleans up any earlier world and increments _replayBuildGeneration. It then
 * starts the game and awaits each stage. After every await it compares its captured generation
 * with the field and stops if they differ, so a stale load never overwrites newer state.
 * _replayWorldLoading blocks re-entry while a build is running.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using EFT;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using QUADENIA.MELVERIO.Patches;
using Debug = UnityEngine.Debug;
using Terrain = UnityEngine.Terrain;
using Object = UnityEngine.Object;
using Math = System.Math;
using System.Threading;
using System.Threading.Tasks;
using JsonType;
using System.Runtime.CompilerServices;
using EFT.UI.DragAndDrop;
using EFT.CameraControl;
using UnityStandardAssets.ImageEffects;
using Comfort.Common;
using EFT.InputSystem;
using EFT.UI;
using EFT.Weather;
using EFT.Health;
using EFT.Communications;
using EFT.InventoryLogic;
using ChartAndGraph;
using EFT.Console.Core;
using Diz.Resources;
using Diz.DependencyManager;
using EFT.AssetsManager;
using EFT.Settings.Graphics;
using EFT.Interactive;
using EFT.Bots;
using UnityEngine.UI;
using UnityEngine.Profiling;
using Unity.Profiling;
using AnimationSystem.Types;
using AnimationFramework;
using Comfort.Common;
using TMPro;
using QUADENIA.MELVERIO;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Finds the item to show in this order: visualItem, then an inventory item with the
        /// recorded id, then the first item with the template, then a new item from ItemFactory. It
        /// retains and loads that item's bundles and builds a physics-free GameObject. It returns
        /// null when any step has nothing to work with. On success the bundle retain is added to
        /// assetRetains, so the caller owns its release. On failure or cancellation the finally
        /// block destroys the object and releases the retain.
        /// </summary>
        static async Task<GameObject> BuildRecordedWeaponAsync (
            string weaponItemId,
            string weaponTemplate,
            Item visualItem,
            Profile profile,
            GameObject actorRoot,
            DemoActorDefinition definition,
            List<IDisposable> assetRetains,
            CancellationToken cancellation)
        {
            // When visualItem is null this guard ensures the profile inventory exists, so the
            // inventory lookups below can dereference it, because they only run while sourceItem
            // is still null.
            if ((visualItem == null && profile?.Inventory?.AllRealPlayerItems == null)
                || actorRoot == null || string.IsNullOrEmpty(weaponTemplate))
                return null;
            // The id lookup is case-insensitive and is skipped when weaponItemId is empty, falling
            // through to the template match.
            Item sourceItem = visualItem
                ?? (!string.IsNullOrEmpty(weaponItemId) ? profile.Inventory.AllRealPlayerItems.FirstOrDefault(item =>
                string.Equals(item?.Id, weaponItemId, StringComparison.OrdinalIgnoreCase)) : null);
            // If several inventory items share the template, the first one in enumeration order is
            // used.
            if (sourceItem == null)
                sourceItem = profile.Inventory.AllRealPlayerItems.FirstOrDefault(item =>
                string.Equals(item?.TemplateId, weaponTemplate, StringComparison.OrdinalIgnoreCase));
            bool rebuiltFromTemplate = false;
            // The last resort is a new item with a freshly generated id. A factory exception is
            // only logged, so the result is either an item or the missing-item warning and null.
            if (sourceItem == null)
            {
                try
                {
                    ItemFactory templateFactory = Singleton<ItemFactory>.Instance;
                    if (templateFactory != null)
                        sourceItem = templateFactory.CreateItem(MongoID.Generate(true), weaponTemplate, null);
                }
                catch (Exception exception)
                {
                    DemoWarn($"recorded item template rebuild failed | actorId={definition.Id} | template={weaponTemplate} | {exception.Message}");
                }
                if (sourceItem == null)
                {
                    DemoWarn($"recorded weapon item missing from actor inventory | actorId={definition.Id} | template={weaponTemplate}");
                    return null;
                }
                rebuiltFromTemplate = true;
            }
            // Grids are cleared on the result of CloneItemWithSameId, and prefab paths are
            // gathered from that same result, so the bundle set matches the item actually built.
            Item item = sourceItem.CloneItemWithSameId();
            ClearReplayStorageGrids(item);
            IEasyAssets easyAssets = Singleton<IEasyAssets>.Instance;
            if (easyAssets == null)
                throw new InvalidOperationException("IEasyAssets is unavailable for recorded item");
            // The case-insensitive set keeps one entry for bundle paths that differ only in letter
            // case.
            HashSet<string> itemBundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddRecordedBundlePaths(itemBundles, item.GetPrefabPathsWithChildren());
            // Checking cancellation before Retain means no retain is taken for a cancelled call,
            // and nothing needs releasing.
            cancellation.ThrowIfCancellationRequested();
            // A null token throws before the try block, so the finally teardown does not run for
            // it.
            DependencyGraph<IEasyBundle>.Token itemToken = easyAssets.Retain(itemBundles, null, cancellation);
            if (itemToken == null)
                throw new InvalidOperationException("recorded item bundle retain returned null");
            // If the token is not IDisposable, itemRetain is null: nothing is added to
            // assetRetains and nothing is released on failure.
            IDisposable itemRetain = itemToken as IDisposable;
            GameObject weaponRoot = null;
            // Set only on the success path; every other exit from the try, including exceptions
            // and cancellation after LoadBundles, triggers the teardown in finally.
            bool retainKept = false;
            try
            {
                await itemToken.LoadBundles();
                cancellation.ThrowIfCancellationRequested();
                // creationMethod only feeds the ready log and records which of the build routes
                // produced the object.
                string creationMethod = rebuiltFromTemplate ? "template factory fallback" : string.Empty;
                // The first route is the ObjectsFactory build. Its exception is logged and leaves
                // weaponRoot null, so the prefab route below gets a turn.
                try
                {
                    ObjectsFactory factory = Singleton<ObjectsFactory>.Instance;
                    if (factory != null)
                    {
                        weaponRoot = factory.CreateItem(item, false);
                        creationMethod = rebuiltFromTemplate ? "template factory via PoolManager" : "recorded inventory via PoolManager";
                    }
                }
                catch (Exception exception)
                {
                    DemoWarn($"recorded weapon PoolManager build failed | actorId={definition.Id} | {exception.Message}");
                }
                // The second route instantiates the item's prefab from the already loaded bundles.
                if (weaponRoot == null)
                {
                    try
                    {
                        IEasyAssets assets = Singleton<IEasyAssets>.Instance;
                        GameObject prefab = assets != null && item.Prefab != null ? assets.GetAsset<GameObject>(item.Prefab) : null;
                        if (prefab != null)
                        {
                            weaponRoot = UnityEngine.Object.Instantiate(prefab);
                            creationMethod = "recorded weapon prefab fallback";
                        }
                    }
                    catch (Exception exception)
                    {
                        DemoWarn($"recorded weapon prefab build failed | actorId={definition.Id} | {exception.Message}");
                    }
                }
                // With both routes failed, the null return passes through finally, which has no
                // object to destroy and only releases the retain.
                if (weaponRoot == null)
                {
                    DemoWarn($"recorded weapon visual unavailable | actorId={definition.Id} | template={weaponTemplate}");
                    return null;
                }
                weaponRoot.name = $"SPTVFX Recorded Weapon {weaponTemplate}";
                // The object is detached while keeping its world transform.
                weaponRoot.transform.SetParent(null, true);
                weaponRoot.SetActive(true);
                // Colliders are disabled and rigidbodies made kinematic without collision
                // detection, so the weapon visual takes no part in physics.
                foreach (Collider collision in weaponRoot.GetComponentsInChildren<Collider>(true))
                    collision.enabled = false;
                foreach (Rigidbody body in weaponRoot.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.detectCollisions = false;
                }
                DemoLog(
                    $"recorded weapon ghost ready | actorId={definition.Id} | template={weaponTemplate} | itemId={item.Id} | creation={creationMethod} | renderers={weaponRoot.GetComponentsInChildren<Renderer>(true).Length}");
                // Ownership of the retain moves to the caller's list here, which is why retainKept
                // must be set before returning.
                if (itemRetain != null)
                    assetRetains.Add(itemRetain);
                retainKept = true;
                return weaponRoot;
            }
            finally
            {
                // teardownObjects is built even when weaponRoot is null. The release is awaited
                // after Destroy, so the bundles are freed only once the object using them is gone.
                if (!retainKept)
                {
                    List<UnityEngine.Object> teardownObjects = new List<UnityEngine.Object> { weaponRoot };
                    if (weaponRoot != null)
                    {
                        weaponRoot.SetActive(false);
                        UnityEngine.Object.Destroy(weaponRoot);
                    }
                    if (itemRetain != null)
                        await ReleaseReplayAssetRetainsAfterDestroy(new List<IDisposable> { itemRetain }, teardownObjects);
                }
            }
        }

        /// <summary>
        /// The early gates return in order. Only the project-context and validation failures also
        /// cancel a pending auto-play and hide the loading screen. The editor, host-protection,
        /// patch and loading gates leave those untouched.
        /// </summary>
        async void EnterDedicatedDemoMode ()
        {
            if (!RequireProjectLoadContext())
            {
                if (_autoPlayAfterDedicatedLoad)
                {
                    _autoPlayAfterDedicatedLoad = false;
                    HideDemoLoading();
                }
                return;
            }
            if (!RequireEditorReady())
                return;
            if (!RequireReplayHostHealthProtection())
                return;
            // Both the loot-loading and the raid-timer patches must report ready before a replay
            // world may be built.
            if (!ReplayLootLoadingPatch.Ready)
            {
                ShowEditorNotification(
                    "Replay loot loading prevention is unavailable. Check the SPTVFX log before opening a demo.",
                    true);
                return;
            }
            if (!ReplayRaidTimerPatch.Ready)
            {
                ShowEditorNotification(
                    "Replay timer protection is unavailable. Check the SPTVFX log before opening a demo.",
                    true);
                return;
            }
            // A second call while a build is in flight is ignored rather than queued.
            if (_replayWorldLoading)
                return;
            string validationError;
            // A failed validation keeps the error for diagnostics, logs it with the project stats
            // and cancels auto-play.
            if (!IsProjectReplayable(_project, out validationError))
            {
                _lastValidationError = validationError;
                SetStatus("cannot enter replay: " + validationError);
                RefreshDiagnosticsOnly();
                MELVERIOPlugin.Logger.LogError("SPTVFX EnterDedicatedDemoMode refused: " + validationError +
                    " | " + GetProjectStats(_project));
                if (_autoPlayAfterDedicatedLoad)
                {
                    _autoPlayAfterDedicatedLoad = false;
                    HideDemoLoading();
                }
                return;
            }
            CleanupReplayWorld();
            // Each entry takes a new generation number. If the field changes while this call
            // awaits (captured 5, field now 6), the checks below return without touching shared
            // state.
            int buildGeneration = ++_replayBuildGeneration;
            _replayWorldLoading = true;
            _hostMode = DemoHostMode.DedicatedDemo;
            _demoState = DemoModeState.EnteringDemoMode;
            // The auto-play flag is copied locally because the field is cleared on several paths
            // before playback starts.
            bool autoPlayAfterLoad = _autoPlayAfterDedicatedLoad;
            // The window counts as open when auto-play is pending, so it is hidden during the map
            // load and shown again afterwards.
            bool windowWasOpenBeforeLoad = IsOpen || autoPlayAfterLoad;
            // Auto-play collapses the control bar and zeroes the playhead, so the seek below
            // starts at the beginning.
            if (autoPlayAfterLoad)
            {
                _controlsExpanded = false;
                if (_controlWidgetLabel != null) _controlWidgetLabel.text = "SHOW BAR";
                _playhead = 0f;
            }
            // The loading screen advances through 0.16, 0.24, 0.62, 0.88 and 1 as the stages
            // complete.
            ShowDemoLoading("PREPARING REPLAY", FriendlyMapName(_project.MapId) + " | " +
                FormatTime(_project.Duration),
                0.16f, _project.MapId);
            DemoLog("experimental dedicated demo mode attempted | map=" + _project.MapId +
                " | project=" + _project.ProjectName);
            RefreshAll("entering dedicated demo mode on " + _project.MapId + "...");
            try
            {
                try
                {
                    GameWorld existing = Singleton<GameWorld>.Instance;
                    // A replay may only start from the main menu: any live GameWorld or
                    // AbstractGame aborts with an error.
                    if (existing != null || Singleton<AbstractGame>.Instance != null)
                        throw new InvalidOperationException(
                            "Return to the main menu before opening a demo or project.");
                    if (existing?.MainPlayer == null ||
                        !string.Equals(existing.LocationId, _project.MapId,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        if (windowWasOpenBeforeLoad)
                            SetWindowVisible(false);
                        ShowDemoLoading("LOADING MAP",
                            FriendlyMapName(_project.MapId) +
                            " | starting an isolated local replay world", 0.24f,
                            _project.MapId);
                        // This message contains "unavailable", so the catch block shows it
                        // verbatim. "Unknown EFT location" does not, and gets the generic prefix.
                        TarkovApplication application = FindRunningTarkovApplication();
                        if (application == null)
                            throw new InvalidOperationException(
                                "Dedicated demo mode unavailable in this context. Return to the main menu and try again.");
                        JsonType.LocationSettings.Location selectedLocation = default(JsonType.LocationSettings.Location);
                        if (!application.TryGetLocationById(_project.MapId, ref selectedLocation))
                            throw new InvalidOperationException("Unknown EFT location: " +
                                _project.MapId);
                        // The current raid settings are reused when present, otherwise a PMC local
                        // default is created. Either way they are forced to local, offline PvE, no
                        // waves and no bots.
                        RaidSettings settings = application.CurrentRaidSettings ?? new RaidSettings(
                            ESideType.Pmc, EDateTime.CURR, ERaidMode.Local);
                        settings.SelectedLocation = selectedLocation;
                        settings.LocationId = _project.MapId;
                        settings.RaidMode = ERaidMode.Local;
                        settings.IsPveOffline = true;
                        settings.OnlinePveRaid = false;
                        settings.WavesSettings = new WavesSettings(EBotAmount.NoBots,
                            EBotDifficulty.AsOnline, false, false);
                        // BotSettings is read, changed and assigned back, so the change reaches
                        // settings whether the property returns a copy or not.
                        BotControllerSettings bots = settings.BotSettings;
                        bots.BotAmount = EBotAmount.NoBots;
                        settings.BotSettings = bots;
                        DemoLog("dedicated demo raid configured with no live AI | map=" +
                            _project.MapId);
                        // The settings are rechecked after assignment, and the build refuses to
                        // continue unless they are local and offline.
                        if (settings.RaidMode != ERaidMode.Local || !settings.IsPveOffline ||
                            settings.OnlinePveRaid)
                            throw new InvalidOperationException(
                                "Replay session safety check refused non-local or online raid settings.");
                        // The private field is set through reflection. If the field is not found,
                        // the null-conditional call skips the write silently.
                        typeof(TarkovApplication)
                            .GetField("_raidSettings", BindingFlags.Instance | BindingFlags.NonPublic)
                            ?.SetValue(application, settings);
                        // _dedicatedSessionStarted is set as soon as the game start is requested,
                        // and it is reset to false only in the failure path below.
                        Task startGameTask = application.InternalStartGame(_project.MapId, true, false);
                        _dedicatedSessionStarted = true;
                        // Passes a limit of 3000 iterations and a 100 ms delay, about 300 seconds
                        // in all. The wait can end early when the generation changes or a main
                        // player appears.
                        await WaitForDedicatedHostStartup(
                            startGameTask,
                            () => buildGeneration == _replayBuildGeneration,
                            () => GameWorld.Instance?.MainPlayer != null,
                            () => Task.Delay(100),
                            iteration => DemoProgress(
                                $"MAIN_PLAYER_WAIT iteration={iteration}/3000 map={_project.MapId} {ReplayMemoryStats()}"),
                            3000);
                        UpdateReplayMemoryPolicy();
                        DemoLog("dedicated host startup complete | " + ReplayMemoryStats() +
                            " | " + ReplayEngineMemoryStats());
                    }

                    // The world is re-read after the wait. A superseded build returns quietly,
                    // while a current one without a main player times out.
                    existing = Singleton<GameWorld>.Instance;
                    if (buildGeneration != _replayBuildGeneration)
                        return;
                    if (existing?.MainPlayer == null)
                        throw new TimeoutException("Replay map did not initialize in time.");
                    ShowDemoLoading("RECONSTRUCTING RAID", "Restoring recorded actors and world state",
                        0.62f, _project.MapId);
                    // If the generation changed during the actor build, the actors just created
                    // are removed and auto-play is cancelled.
                    await BuildReplayActors(existing, true);
                    if (buildGeneration != _replayBuildGeneration)
                    {
                        CleanupReplayActors();
                        HideDemoLoading();
                        _autoPlayAfterDedicatedLoad = false;
                        return;
                    }

                    ShowDemoLoading("FINALIZING VIEWER", "Binding camera, audio, timeline, and playback controls",
                        0.88f, _project.MapId);
                    // The ready flag is set before the audio listener, camera and freecam setup
                    // that follow.
                    _replayWorldReady = true;
                    EnsureReplayAudioListener();
                    // The recorded camera is chosen if any frame has a positive FOV, otherwise
                    // freecam. For example, frames with FOV 0 only give Freecam.
                    _viewerMode = _project.Frames.Any(delegate(DemoWorldFrame frame)
                    {
                        return frame != null && frame.CameraFov > 0f;
                    }) ? DemoViewerMode.RecordedCamera : DemoViewerMode.Freecam;
                    UpdateReplayPovPresentation();
                    PauseDedicatedHostClock();
                    // Waits up to 50 × 100 ms, about 5 seconds, for the freecam controller.
                    // EnsureReplayFreecam runs even if the wait runs out.
                    for (int waitingCount = 0;
                        waitingCount < 50 && MELVERIOPlugin.FreecamControllerInstance == null;
                        waitingCount++)
                        await Task.Delay(100);
                    EnsureReplayFreecam();
                    // Auto-play starts at 0. Otherwise the previous playhead is kept.
                    Seek(autoPlayAfterLoad ? 0f : _playhead);
                    // The world is ready: the studio refuses to open while loading is still set.
                    _replayWorldLoading = false;
                    if (windowWasOpenBeforeLoad)
                    {
                        SetWindowVisible(true);
                        LayoutCinematicWorkspace();
                    }

                    SetDemoState(DemoModeState.DemoModeReady,
                        BuildReplayReadyMessage("Demo Mode Ready on " +
                            FriendlyMapName(_project.MapId)));
                    RefreshAll(null);
                    // The 120 ms delay keeps the ready screen visible before it is hidden.
                    ShowDemoLoading("REPLAY READY", "Starting playback", 1f, _project.MapId);
                    await Task.Delay(120);
                    HideDemoLoading();
                    // Playback is toggled only when auto-play was requested and playback is not
                    // already running, so a running playback is not paused.
                    if (autoPlayAfterLoad && !_playing)
                        TogglePlayback();
                    _autoPlayAfterDedicatedLoad = false;
                }
                catch (Exception exception)
                {
                    // A superseded build exits without cleanup, leaving the state to the newer
                    // build.
                    if (buildGeneration != _replayBuildGeneration)
                        return;
                    DemoError("experimental dedicated demo mode failed", exception);
                    CleanupReplayWorld();
                    _hostMode = DemoHostMode.None;
                    _demoState = DemoModeState.Loaded;
                    _dedicatedSessionStarted = false;
                    _replayWorldLoading = false;
                    if (windowWasOpenBeforeLoad)
                        SetWindowVisible(true);
                    HideDemoLoading();
                    _autoPlayAfterDedicatedLoad = false;
                    // Messages that mention "unavailable" are shown as they are. All others are
                    // wrapped with the main-menu hint and the details.
                    RefreshAll(
                        exception.Message.IndexOf("unavailable", StringComparison.OrdinalIgnoreCase) >= 0
                            ? exception.Message
                            : "Dedicated demo mode unavailable in this context. Return to the main menu and try again. Details: " +
                            exception.Message);
                }
            }
            finally
            {
                // Only the current generation clears the loading flag, so a stale finish cannot
                // unblock a newer build.
                if (buildGeneration == _replayBuildGeneration)
                    _replayWorldLoading = false;
            }
        }

        private struct PoseSkinState
        {
            internal bool Matrices;
            internal bool MotionVectors;
            internal MotionVectorGenerationMode MotionMode;
        }
        public enum DemoRenderPass { Normal, PlayersOnly, WorldOnly }
        /// <summary>
        /// Set to DedicatedDemo on entry and back to None when the build fails.
        /// </summary>
        private enum DemoHostMode
        {
            None,
            DebugCurrentRaid,
            DedicatedDemo,
        }
        /// <summary>
        /// Entry sets EnteringDemoMode, success sets DemoModeReady and failure falls back to
        /// Loaded.
        /// </summary>
        private enum DemoModeState
        {
            None,
            Loaded,
            Recording,
            DebugHostReady,
            EnteringDemoMode,
            DemoModeReady,
            Playing,
            Paused,
            ExitingDemoMode,
        }
        private enum DemoReplayMode
        {
            ProxyReplay,
            NativeActorReplay,
            AutoReplay,
        }
        /// <summary>
        /// The dedicated load picks RecordedCamera or Freecam from the frames' FOV values.
        /// </summary>
        private enum DemoViewerMode
        {
            Freecam,
            RecordedCamera,
            ActorFollow,
            BoneCamera,
            DollyCamera,
            ActorPovExperimental,
            Driver,
        }

        private struct AnimatorVisibleKey
        {
            internal ActorAnimationChannel Channel;
            internal ActorAnimationKey Key;
            internal Vector2 Point;
        }

        private struct ActorAttachmentRestore
        {
            public Transform Root;
            public Transform Weapon;
            public Vector3 Position;
            public Vector3 WeaponPosition;
            public Quaternion Rotation;
            public Quaternion WeaponRotation;
            public bool Visible;
            public bool WeaponVisible;
            public VehicleDriverRig Driver;
        }

        private struct BoneRestore
        {
            public Transform Bone;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        private struct RoadPose
        {
            public Vector3 Position;
            public float Pitch;
            public float Roll;
            public int Contacts;
        }

        /// <summary>
        /// Field order and widths follow the Windows PROCESS_MEMORY_COUNTERS_EX layout, with nuint
        /// for the pointer-sized counters. Structs lay out sequentially by default.
        /// </summary>
        private struct ReplayProcessMemoryCounters
        {
            internal uint Size;
            internal uint PageFaultCount;
            internal nuint PeakWorkingSetSize;
            internal nuint WorkingSetSize;
            internal nuint QuotaPeakPagedPoolUsage;
            internal nuint QuotaPagedPoolUsage;
            internal nuint QuotaPeakNonPagedPoolUsage;
            internal nuint QuotaNonPagedPoolUsage;
            internal nuint PagefileUsage;
            internal nuint PeakPagefileUsage;
            internal nuint PrivateUsage;
        }
    }

    [Serializable]
    public sealed class ActorAnimationClip
    {
        /// <summary>
        /// Frames divided by Fps: 90 frames at 30 fps gives 3 seconds. An Fps of 0 gives Infinity,
        /// or NaN when Frames is also 0.
        /// </summary>
        internal float Duration { get { return Frames / (float)Fps; } }
        /// <summary>
        /// A deep copy made by a JSON round trip: only serialized members survive, so
        /// EquipmentCacheKey comes back null.
        /// </summary>
        internal ActorAnimationClip Copy () { return JsonConvert.DeserializeObject<ActorAnimationClip>(JsonConvert.SerializeObject(this)); }
        public int Version = 2;
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "New animation";
        public string Rig;
        public int Fps = 30;
        public int Frames = 90;
        public bool Loop;
        public List<ActorAnimationChannel> Channels = new List<ActorAnimationChannel>();
        public List<ActorAnimationContact> Contacts = new List<ActorAnimationContact>();
        /// <summary>
        /// Excluded from JSON, so it is neither saved nor carried over by Copy.
        /// </summary>
        [JsonIgnore] internal string EquipmentCacheKey;
        public int EquipmentMode;
        public PassengerHeldItem Equipment;
        /// <summary>
        /// The clip's own pose of one joint at a time, in the clip's origin space: the joint's
        /// sampled local transform carried up through its parent channels. Null when the clip has
        /// no channel for the joint.
        /// </summary>
        internal ActorAnimationKey Bone(float seconds, string joint)
        {
            ActorAnimationChannel channel = Channels.FirstOrDefault(c => c.Id == joint);
            if (channel == null) return null;
            // The time is converted to a frame and clamped to the range 0 to Frames: 1.5 s at 30
            // fps gives 45, and 5 s in a 90-frame clip gives 90.
            float frame = Math.Max(0, Math.Min(Frames, seconds * Fps));
            var sample = new ActorAnimationKey();
            Matrix4x4 pose = Matrix4x4.identity;
            // The seen set stops a parent cycle in a damaged clip from looping forever.
            var seen = new HashSet<string>();
            // Walks from the joint up its Parent chain. Each parent's sampled TRS is multiplied on
            // the left, so the result is root × … × joint. One sample object is reused for every
            // step.
            for (ActorAnimationChannel c = channel; c != null && seen.Add(c.Id); c = Channels.FirstOrDefault(p => p.Id == c.Parent))
            {
                ActorAnimationData.Sample(c, frame, sample);
                pose = Matrix4x4.TRS((Vector3)sample.Position, (Quaternion)sample.Rotation, (Vector3)sample.Scale) * pose;
            }
            // Only Frame, Position and Rotation are filled, so Scale stays at its default of one.
            // Frame is truncated, so 45.7 becomes 45.
            return new ActorAnimationKey { Frame = (int)frame, Position = (DemoVector3)pose.MultiplyPoint3x4(Vector3.zero), Rotation = (DemoQuaternion)pose.rotation };
        }
    }

    [Serializable]
    public sealed class ActorAnimationChannel
    {
        /// <summary>
        /// Parent holds another channel's Id. Bone follows these links up the chain and stops on a
        /// missing or repeated Id.
        /// </summary>
        public string Id, Path, Parent;
        public DemoActorPoseBone Rest = new DemoActorPoseBone();
        public List<ActorAnimationKey> Keys = new List<ActorAnimationKey>();
    }

    [Serializable]
    public sealed class ActorAnimationKey
    {
        public int Frame;
        public DemoVector3 Position;
        public DemoQuaternion Rotation = (DemoQuaternion)Quaternion.identity;
        public DemoVector3 Scale = (DemoVector3)Vector3.one;
        public bool Visible = true;
        public int Mount;
        public bool LeftGrip = true;
        public bool RightGrip = true;
        public int Ease = 1;
        public ActorAnimationCurve[] Curves;
        /// <summary>
        /// Curves gets a new array of per-curve copies, and null curves stay null. The other fields
        /// are copied as MemberwiseClone copies them.
        /// </summary>
        internal ActorAnimationKey Copy () { var c = (ActorAnimationKey)MemberwiseClone(); c.Curves = Curves?.Select(curve => curve?.Copy()).ToArray(); return c; }
    }

    [Serializable]
    public sealed class ActorAnimationPlacement
    {
        /// <summary>
        /// A positive Duration wins. Otherwise the clip length is divided by Speed: Start 2, a 3 s
        /// clip and Speed 1.5 give End 4. With no clip, End equals Start.
        /// </summary>
        internal float End { get { return Start + (Duration > 0f ? Duration : (Clip?.Duration ?? 0f) / Speed); } }
        /// <summary>
        /// The timeline time maps to clip time as (time − Start) × Speed, clamped to the clip
        /// length: Start 2, Speed 1.5 and time 3 give 1.5. A clip is required here.
        /// </summary>
        internal float SourceTime (float time) { return Math.Max(0f, Math.Min(Clip.Duration, (time - Start) * Speed)); }
        /// <summary>
        /// Every field is copied and the clip is deep-copied through its JSON Copy. The Id stays
        /// the same, so the copy matches the original by Id.
        /// </summary>
        internal ActorAnimationPlacement Copy () { return new ActorAnimationPlacement { Id = Id, Start = Start, Speed = Speed, Duration = Duration, BlendIn = BlendIn, MatchRoot = MatchRoot, Layer = Layer, Mask = Mask, Weight = Weight, Additive = Additive, Clip = Clip?.Copy() }; }
        public string Id = Guid.NewGuid().ToString("N");
        public float Start, Speed = 1f, Duration, BlendIn;
        public int Layer, Mask;
        public float Weight = 1f;
        public bool Additive, MatchRoot;
        public ActorAnimationClip Clip;
    }
}
