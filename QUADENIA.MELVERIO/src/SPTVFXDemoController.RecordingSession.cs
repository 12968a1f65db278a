/*
 * Handles starting demo recordings and keeping them sampled. NewProject throws away all recording,
 * playback and preview state and builds an empty sparse project with five default timeline tracks.
 * BeginRecording checks the game world, clamps the three sample rates and caches doors and
 * reactive props. It then captures the first world, primary-actor and primary-weapon samples at
 * time zero, and every failure path rolls the recording flags back. RecordUpdate runs each frame:
 * it sets the pending flag and capture time for each of those three streams at its own rate, logs
 * timing, and ends the recording when the main player is gone. Reactive props are keyed by a scene
 * path built from object names and sibling indices, and their number is capped at 2048.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using EFT;
using EFT.Interactive;
using EFT.InventoryLogic;
using Comfort.Common;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Puts the controller back to an empty project. Replay-world cleanup and playback stop run
        /// first, so nothing active still refers to the old project while its state is cleared.
        /// </summary>
        private void NewProject()
        {
            CleanupReplayWorld();
            StopPlayback(false);
            _playhead = 0f;
            _activeProjectFilePath = string.Empty;
            _activeProjectManifestPath = string.Empty;
            _loadedSourceDemoPath = string.Empty;
            _unsavedRecordingProject = false;
            _projectDirty = false;
            _projectEditRevision = 0L;
            _saveQueuedRevision = 0L;
            _nextProjectAutosave = 0f;
            // Runs before the reassignment below, so it receives the outgoing project and not the
            // new empty one.
            ReleaseRecordingStorage(_project);
            _project = new SPTVFXDemoProject
            {
                SparseWorldState = true
            };
            // Camera-rig and world-object previews are dropped along with the draft. A NaN last
            // playhead cannot equal any real playhead, so the next rig evaluation is never treated
            // as unchanged.
            _cameraRigDraft = new DemoCameraRigState();
            ClearCameraRigPreview();
            ClearWorldObjectAnimationPreview();
            _cameraRigRuntimeInitialized = false;
            _cameraRigLastPlayhead = float.NaN;
            SPTVFXPrismFxController.ClearCinematicFocusOverride();
            ClearTimelineHistory();
            // A -1 cursor time is below any valid sample time, so the next frame lookup cannot
            // reuse a cursor left from the old project.
            _frameCursorProject = null;
            _frameCursorTime = -1f;
            _captureSamplePending = false;
            _capturePrimaryActorSamplePending = false;
            _capturePrimaryWeaponSamplePending = false;
            _primaryActorFrameCursorTime = -1f;
            _primaryWeaponFrameCursorTime = -1f;
            _previousActorStates.Clear();
            RestoreActorAnimationCulling();
            _recordingAnimationRigs.Clear();
            _recordingWeaponRigs.Clear();
            _recordingActorDefinitions.Clear();
            _recordingProfiles.Clear();
            _recordingPlayersScratch.Clear();
            _recordingPlayerInstanceIds.Clear();
            _recordingDoors.Clear();
            _recordingReactiveProps.Clear();
            _previousDoorStates.Clear();
            _previousPropStates.Clear();
            _recordingGrenadeTracks.Clear();
            _doorCaptureWarnings.Clear();
            _recentAudioEventTimes.Clear();
            _expiredRecordingEventKeys.Clear();
            _nextRecordingDedupePrune = 0f;
            _recordedMuzzleFlashCount = 0;
            _recordedMaxActorsPerFrame = 0;
            _recordedExactPoseActorSamples = 0L;
            _recordedStateOnlyActorSamples = 0L;
            _recordedPoseTransforms = 0L;
            _recordingCaptureTicks = 0L;
            _recordingCaptureMaxTicks = 0L;
            _recordingCaptureSamples = 0;
            // The stream timing arrays stay allocated and are only zeroed. Slots 0, 1 and 2 are
            // the world, actor and weapon streams read by FormatRecordingStreamCost.
            Array.Clear(_recordingStreamTicks, 0, _recordingStreamTicks.Length);
            Array.Clear(_recordingStreamMaxTicks, 0, _recordingStreamMaxTicks.Length);
            Array.Clear(_recordingStreamSamples, 0, _recordingStreamSamples.Length);
            _recordingFrameSeconds = 0d;
            _recordingFrameMaxSeconds = 0f;
            _recordingFrameSamples = 0;
            // Baseline GC counts per generation, so the performance log reports only collections
            // made since this reset.
            _recordingGen0Start = GC.CollectionCount(0);
            _recordingGen1Start = GC.CollectionCount(1);
            _recordingGen2Start = GC.CollectionCount(2);
            _nextRecordingHudTextRefresh = 0f;
            // BeginRecording finds the raid track with First on its Kind, and that lookup depends
            // on this track always being added here.
            _project.Tracks.Add(new DemoTimelineTrack { Name = "RAID PLAYBACK", Kind = DemoTrackKind.Raid });
            _project.Tracks.Add(new DemoTimelineTrack { Name = "CAMERA", Kind = DemoTrackKind.Camera, CameraPath = DollyPathInterpolation.CatmullRom });
            _project.Tracks.Add(new DemoTimelineTrack { Name = "CAMERA RIG", Kind = DemoTrackKind.CameraRig });
            _project.Tracks.Add(new DemoTimelineTrack { Name = "WEATHER", Kind = DemoTrackKind.Weather });
            _project.Tracks.Add(new DemoTimelineTrack { Name = "POST PROCESSING", Kind = DemoTrackKind.PostProcessing });
            _demoState = DemoModeState.None;
            _hostMode = DemoHostMode.None;
            RefreshAll("new demo project");
        }
        /// <summary>
        /// Starts a recording, or a replay buffer when replayBuffer is true, and returns false on
        /// every refusal or capture failure. A running replay buffer gives way to a new recording,
        /// but a normal recording blocks a second one.
        /// </summary>
        private bool BeginRecording(bool replayBuffer = false)
        {
            if (_recording && !_bufferRecording)
            {
                SetStatus("a demo recording is already active");
                return false;
            }
            if (_bufferRecording) StopReplayBuffer();
            // Recording replaces _project, so it is refused while a save or load may still be
            // reading or writing the project.
            if (_saveInProgress || _loadInProgress)
            {
                SetStatus("recording unavailable while demo file I/O is active");
                return false;
            }
            // Null-conditional reads let the diagnostic log line below be written even when the
            // world or player is missing. The refusals come after it.
            var world = Singleton<GameWorld>.Instance;
            var player = world?.MainPlayer;
            string mapId = world?.LocationId;
            var everExisted = world?.AllPlayersEverExisted;
            // Counts only non-null entries. For example, a list of five with two destroyed players
            // logs 3.
            int everExistedCount = everExisted?.Count(value => value != null) ?? 0;
            MELVERIOPlugin.Logger.LogInfo($"SPTVFX demo BeginRecording: GameWorld={world != null} MainPlayer={player != null} LocationId={mapId ?? "(null)"} SampleRate={MELVERIOPlugin.DemoSampleRate.Value:0.#} ExactAllActorPoses={MELVERIOPlugin.DemoCaptureAllActorPoses.Value} AllPlayersEverExisted={everExistedCount} MainProfile={player?.ProfileId ?? "(null)"} MainName={player?.Profile?.Nickname ?? "(null)"}");
            if (world == null) { SetStatus("recording refused: GameWorld is missing"); return false; }
            if (player == null) { SetStatus("recording refused: MainPlayer is missing"); return false; }
            if (string.IsNullOrWhiteSpace(mapId)) { SetStatus("recording refused: LocationId is missing"); return false; }

            // Must run before NewProject, which discards the current _project.
            if (replayBuffer) PreserveProjectForReplayBuffer();
            NewProject();
            // Set after NewProject because NewProject clears _unsavedRecordingProject.
            _bufferRecording = replayBuffer;
            _unsavedRecordingProject = true;
            _project.MapId = mapId;
            _project.ProjectName = BuildDefaultDemoName(mapId);
            _project.PrimaryActorId = player.ProfileId ?? string.Empty;
            // Config values are clamped to fixed ranges. For example, a world rate of 90 is stored
            // as 60, and a weapon rate of 30 is raised to 60. RecordUpdate clamps again with the
            // same bounds.
            _project.SampleRate = Mathf.Clamp(MELVERIOPlugin.DemoSampleRate.Value, 2f, 60f);
            _project.PrimaryActorSampleRate = Mathf.Clamp(MELVERIOPlugin.DemoPrimaryActorSampleRate.Value, 20f, 120f);
            _project.PrimaryWeaponSampleRate = Mathf.Clamp(MELVERIOPlugin.DemoPrimaryWeaponSampleRate.Value, 60f, 240f);
            // A storage failure returns before _recording is set, so no rollback is needed here.
            if (!InitializeRecordingStorage()) return false;
            CacheRecordingDoors();
            CacheRecordingReactiveProps();
            // Unscaled time keeps the sampling schedule tied to real time when the game time scale
            // changes for slow motion.
            _recordStarted = Time.unscaledTime;
            _nextSample = _recordStarted;
            _nextPrimaryActorSample = _recordStarted;
            _nextPrimaryWeaponSample = _recordStarted;
            _nextRecordingUiRefresh = _recordStarted;
            // Unlike the other schedule fields, this one is in seconds since the recording
            // started, because RecordUpdate compares it with recordTime. The first progress log
            // comes at 5 s.
            _nextRecordingStatsLog = 5f;
            _lastRecordedTimeScale = Time.timeScale;
            // Recording is flagged active before the first capture. Each failure path below clears
            // it, restores actor animation culling and resets the demo state.
            _recording = true;
            _demoState = DemoModeState.Recording;
            if (!TryCaptureFrame(world, 0f))
            {
                _recording = false;
                RestoreActorAnimationCulling();
                _demoState = DemoModeState.None;
                SetStatus($"recording failed during first frame capture: {_lastValidationError}");
                return false;
            }
            // Short-circuit evaluation means the weapon sample is not attempted when the actor
            // sample fails.
            if (!TryCapturePrimaryActorFrame(player, 0f) ||
                !TryCapturePrimaryWeaponFrame(player, 0f))
            {
                _recording = false;
                RestoreActorAnimationCulling();
                _demoState = DemoModeState.None;
                SetStatus($"recording failed during initial multi-rate pose capture: {_lastValidationError}");
                return false;
            }
            // Rescheduled after the time-zero captures so each stream's next sample is one
            // interval later. For example, 30 Hz gives start + 0.0333 s and 120 Hz gives start +
            // 0.0083 s.
            _nextPrimaryActorSample = _recordStarted + 1f / _project.PrimaryActorSampleRate;
            _nextPrimaryWeaponSample = _recordStarted + 1f / _project.PrimaryWeaponSampleRate;
            _nextSample = _recordStarted + 1f / _project.SampleRate;
            if (_project.Frames == null || _project.Frames.Count == 0)
            {
                _recording = false;
                RestoreActorAnimationCulling();
                _demoState = DemoModeState.None;
                _lastValidationError = "first CaptureFrame produced no frames";
                MELVERIOPlugin.Logger.LogError($"SPTVFX demo recording aborted: {_lastValidationError}");
                SetStatus($"recording failed: {_lastValidationError}");
                return false;
            }
            // The raid track's first key records the time scale at the start, at time zero, with
            // linear easing.
            _project.Tracks.First(value => value.Kind == DemoTrackKind.Raid).Keys.Add(new DemoTimelineKey { Time = 0f, Value = Time.timeScale, Ease = DemoEase.Linear });
            // An empty first frame only logs a warning, and recording continues.
            if (_project.Frames[0].Actors == null || _project.Frames[0].Actors.Count == 0)
            {
                MELVERIOPlugin.Logger.LogWarning($"SPTVFX first demo frame has zero actors. AllPlayersEverExisted={everExistedCount} RegisteredPlayers={GetRegisteredPlayerCount(world)} MainPlayer={player.ProfileId}/{player.Profile?.Nickname ?? "unknown"} Position={player.Transform.position}");
            }
            MELVERIOPlugin.Logger.LogInfo($"SPTVFX demo recording started: {GetProjectStats(_project)}");
            DemoLog($"recording started | map={_project.MapId} | sampleRate={_project.SampleRate} | initialActors={_project.Actors.Count} | profiles={GetProfileCaptureCount(_project)}/{_project.Actors.Count}");
            ShowDemoNotification(replayBuffer ? "Replay buffer enabled" : $"Demo recording started: {_project.ProjectName}{DemoFileExtension}", false);
            RefreshAll($"recording started: {_project.ProjectName}");
            RefreshRecordingStatsOnly(true);
            return true;
        }
        /// <summary>
        /// Only doors with a non-empty Id are kept.
        /// </summary>
        private void CacheRecordingDoors()
        {
            _recordingDoors.Clear();

            foreach (var door in FindObjectsOfType<Door>())
                if (door != null && !string.IsNullOrEmpty(door.Id)) _recordingDoors.Add(door);
            DemoLog($"recording world-interaction cache built | doors={_recordingDoors.Count}");
        }
        /// <summary>
        /// Rebuilds the reactive-prop list from a scene scan plus any physics objects tracked
        /// earlier. The local physicsObjects list is used only for the count in the log line.
        /// </summary>
        private void CacheRecordingReactiveProps()
        {
            _recordingReactiveProps.Clear();

            var physicsObjects = new List<SmallPhysicsObject>();
            CollectReactiveWorldProps(_recordingReactiveProps, physicsObjects);
            // The loop walks backwards so RemoveAt on destroyed entries does not skip the next
            // element.
            for (int i = _trackedSmallPhysicsObjects.Count - 1; i >= 0; i--)
            {
                SmallPhysicsObject physicsObject = _trackedSmallPhysicsObjects[i];
                if (physicsObject == null)
                {
                    _trackedSmallPhysicsObjects.RemoveAt(i);
                    continue;
                }
                AddSmallPhysicsObjectHierarchy(_recordingReactiveProps, physicsObject);
                if (!physicsObjects.Contains(physicsObject)) physicsObjects.Add(physicsObject);
            }

            DemoLog($"recording reactive-prop cache built | props={_recordingReactiveProps.Count} | physicsObjects={physicsObjects.Count}");
        }

        /// <summary>
        /// Adds props without duplicating ids already in destination: the id set is seeded from the
        /// existing entries. Door, gate and switch renderers go in first, then the map-scene
        /// physics objects with their parts.
        /// </summary>
        private static void CollectReactiveWorldProps(List<ReactiveWorldProp> destination,
            List<SmallPhysicsObject> physicsObjects)
        {
            if (destination == null) return;
            var ids = new HashSet<string>(destination.Where(value => value != null).Select(value => value.Id),
                StringComparer.Ordinal);

            foreach (Renderer candidate in EnumerateNetworkedWorldRenderers())
                AddReactiveWorldProp(destination, ids, candidate?.gameObject);

            foreach (SmallPhysicsObject physicsObject in FindObjectsProxy
                .FindAllObjectsOfTypeOnLoadedScenes<SmallPhysicsObject>())
            {
                if (!IsMapSceneObject(physicsObject?.gameObject)) continue;
                physicsObjects?.Add(physicsObject);
                AddSmallPhysicsObjectHierarchy(destination, ids, physicsObject);
            }
        }

        /// <summary>
        /// Convenience overload that rebuilds the id set from destination on every call. It costs a
        /// pass over the list each time.
        /// </summary>
        private static void AddSmallPhysicsObjectHierarchy(List<ReactiveWorldProp> destination,
            SmallPhysicsObject physicsObject)
        {
            if (destination == null || physicsObject == null) return;
            var ids = new HashSet<string>(destination.Where(value => value != null).Select(value => value.Id),
                StringComparer.Ordinal);
            AddSmallPhysicsObjectHierarchy(destination, ids, physicsObject);
        }

        /// <summary>
        /// Registers the physics object itself, its solid and fragmented objects and each
        /// rigidbody's object. Null or duplicate targets are filtered inside AddReactiveWorldProp.
        /// </summary>
        private static void AddSmallPhysicsObjectHierarchy(List<ReactiveWorldProp> destination,
            HashSet<string> ids, SmallPhysicsObject physicsObject)
        {
            if (physicsObject == null) return;
            AddReactiveWorldProp(destination, ids, physicsObject.gameObject);
            AddReactiveWorldProp(destination, ids, physicsObject.SolidObject);
            AddReactiveWorldProp(destination, ids, physicsObject.FragmentedObject);
            if (physicsObject.Rigidbodies == null) return;
            foreach (Rigidbody rigidbody in physicsObject.Rigidbodies)
                AddReactiveWorldProp(destination, ids, rigidbody?.gameObject);
        }

        /// <summary>
        /// Remembers a map-scene physics object for later caches and adds it to the live recording
        /// and replay prop sets when those are active. Only transitions made during recording are
        /// logged.
        /// </summary>
        private void TrackSmallPhysicsObject(SmallPhysicsObject physicsObject, bool transition)
        {
            if (physicsObject == null || !IsMapSceneObject(physicsObject.gameObject)) return;
            if (!_trackedSmallPhysicsObjects.Contains(physicsObject)) _trackedSmallPhysicsObjects.Add(physicsObject);
            if (_recording) AddSmallPhysicsObjectHierarchy(_recordingReactiveProps, physicsObject);
            if (_replayWorldLoading || _replayWorldReady) AddReplaySmallPhysicsObject(physicsObject);
            if (transition && _recording)
            {
                DemoLog("native physics-prop transition captured " +
                    $"| object={physicsObject.name} | path={StableScenePath(physicsObject.transform)} | effect={physicsObject.ParticlesEffectName ?? string.Empty}");
            }
        }

        /// <summary>
        /// Collects the object's props into a temporary list, using an id set seeded from the
        /// replay dictionary's keys. It then inserts only ids the dictionary does not already hold,
        /// so repeated calls add nothing.
        /// </summary>
        private void AddReplaySmallPhysicsObject(SmallPhysicsObject physicsObject)
        {
            if (physicsObject == null) return;
            if (!_replaySmallPhysicsObjects.Contains(physicsObject)) _replaySmallPhysicsObjects.Add(physicsObject);
            var props = new List<ReactiveWorldProp>();
            var ids = new HashSet<string>(_replayReactiveProps.Keys, StringComparer.Ordinal);
            AddSmallPhysicsObjectHierarchy(props, ids, physicsObject);
            foreach (var prop in props)
                if (prop != null && !string.IsNullOrEmpty(prop.Id) && !_replayReactiveProps.ContainsKey(prop.Id))
                    _replayReactiveProps.Add(prop.Id, prop);
        }

        /// <summary>
        /// Scans all loaded scenes and registers every physics object without logging a transition.
        /// Objects outside map scenes are rejected in TrackSmallPhysicsObject.
        /// </summary>
        private void RefreshTrackedSmallPhysicsObjects()
        {
            var trackedObjects = FindObjectsProxy.FindAllObjectsOfTypeOnLoadedScenes<SmallPhysicsObject>();
            foreach (SmallPhysicsObject physicsObject in trackedObjects)
            {
                TrackSmallPhysicsObject(physicsObject, false);
            }
        }

        /// <summary>
        /// The list is capped at 2048 entries, and once full, further props are skipped without
        /// notice. Renderers come only from the target itself, not its children.
        /// </summary>
        private static void AddReactiveWorldProp(List<ReactiveWorldProp> destination, HashSet<string> ids, GameObject target)
        {
            if (destination == null || ids == null || !IsMapSceneObject(target) ||
                destination.Count >= 2048) return;
            string id = StableScenePath(target.transform);
            // HashSet.Add returns false for an id already present, which is how duplicates are
            // rejected.
            if (string.IsNullOrEmpty(id) || !ids.Add(id)) return;
            destination.Add(new ReactiveWorldProp
            {
                Id = id,
                Object = target,
                Renderers = target.GetComponents<Renderer>()
            });
        }

        /// <summary>
        /// Excludes objects in the persistent DontDestroyOnLoad scene and objects with no valid
        /// scene.
        /// </summary>
        private static bool IsMapSceneObject(GameObject target) =>
            target != null && target.scene.IsValid() && !string.Equals(target.scene.name, "DontDestroyOnLoad", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps gate, sliding-door, keycard-door and switch objects and orders them by priority.
        /// Gate and door renderers are therefore added before switch renderers when the 2048 cap is
        /// reached. Inactive children are included.
        /// </summary>
        private static IEnumerable<Renderer> EnumerateNetworkedWorldRenderers()
        {
            return FindObjectsOfType<WorldInteractiveObject>()
                .Where(value => value is BufferGates || value is SlidingDoor || value is KeycardDoor ||
                    value is BufferGateSwitcher || value is DoorSwitch || value is Switch)
                .OrderBy(value => InteractiveObjectPriority(value))
                .SelectMany(value => value.GetComponentsInChildren<Renderer>(true))
                .Where(renderer => renderer != null);
        }

        private static int InteractiveObjectPriority(WorldInteractiveObject value)
        {
            if (value is BufferGates || value is SlidingDoor || value is KeycardDoor) return 0;
            if (value is Door) return 1;
            if (value is Switch || value is DoorSwitch || value is BufferGateSwitcher) return 2;
            return 3;
        }

        /// <summary>
        /// Builds the id from the root down. For example, Lamp at sibling index 2 under Props at
        /// index 0 in scene Map gives "Map:Props[0]/Lamp[2]". Because sibling indices are part of
        /// the path, reordering the hierarchy changes the id.
        /// </summary>
        private static string StableScenePath(Transform transform)
        {
            if (transform == null || !transform.gameObject.scene.IsValid()) return string.Empty;
            var parts = new Stack<string>();
            // The walk goes from leaf to root, and the stack reverses it into root-first order.
            for (Transform current = transform; current != null; current = current.parent)
                parts.Push(current.name + "[" + current.GetSiblingIndex().ToString() + "]");
            return transform.gameObject.scene.name + ":" + string.Join("/", parts.ToArray());
        }
        /// <summary>
        /// Runs once per frame while recording. It accumulates frame-time statistics and finalizes
        /// the recording once the main player is gone. It also raises pending capture flags for the
        /// three streams, which are only flags, so several due samples in one frame collapse into
        /// one.
        /// </summary>
        private void RecordUpdate()
        {
            if (!_recording) return;
            float rawFrameSeconds = Time.unscaledDeltaTime;
            _recordingFrameSeconds += rawFrameSeconds;
            if (rawFrameSeconds > _recordingFrameMaxSeconds) _recordingFrameMaxSeconds = rawFrameSeconds;
            _recordingFrameSamples++;
            var world = Singleton<GameWorld>.Instance;
            if (world?.MainPlayer == null) { EndRecording("raid ended; recording finalized"); return; }
            float now = Time.unscaledTime;
            float recordTime = Time.unscaledTime - _recordStarted;
            // Advances by one interval to keep a steady grid, but resyncs after a stall. For
            // example, at 60 Hz with next = 1.000 and a hitch to now = 1.200: next becomes 1.0167,
            // which is below 1.1833, so it is reset to 1.2167 instead of firing catch-up samples.
            if (now >= _nextPrimaryWeaponSample)
            {
                float interval = 1f / Mathf.Clamp(_project.PrimaryWeaponSampleRate, 60f, 240f);
                _pendingPrimaryWeaponCaptureTime = recordTime;
                _capturePrimaryWeaponSamplePending = true;
                _nextPrimaryWeaponSample += interval;
                if (_nextPrimaryWeaponSample < now - interval)
                    _nextPrimaryWeaponSample = now + interval;
            }
            if (now >= _nextPrimaryActorSample)
            {
                float interval = 1f / Mathf.Clamp(_project.PrimaryActorSampleRate, 20f, 120f);
                _pendingPrimaryActorCaptureTime = recordTime;
                _capturePrimaryActorSamplePending = true;
                _nextPrimaryActorSample += interval;
                if (_nextPrimaryActorSample < now - interval)
                    _nextPrimaryActorSample = now + interval;
            }
            if (now >= _nextSample)
            {
                float interval = 1f / Mathf.Clamp(_project.SampleRate, 2f, 60f);
                _pendingCaptureTime = recordTime;
                _captureSamplePending = true;
                _nextSample += interval;
                if (_nextSample < now - interval) _nextSample = now + interval;
            }
            // Stats UI text is refreshed at most every half second of real time.
            if (now >= _nextRecordingUiRefresh)
            {
                _nextRecordingUiRefresh = now + 0.5f;
                RefreshRecordingStatsOnly(false);
            }
            // Adding 5 keeps the log on a fixed grid. A frame at 5.3 s logs, and the next log
            // comes at 10 s, not 10.3 s.
            if (recordTime >= _nextRecordingStatsLog)
            {
                _nextRecordingStatsLog += 5f;
                MELVERIOPlugin.Logger.LogInfo($"SPTVFX demo recording progress: {GetRecordingProgressStats()} | {GetRecordingPerformanceStats()}");
            }
        }

        /// <summary>
        /// A null item, or one without a template id, records an empty string.
        /// </summary>
        internal static string GetRecordedWeaponTemplateId(Item item) =>
            item?.StringTemplateId ?? string.Empty;

        private string GetRecordingProgressStats()
        {
            return $"name={_project?.ProjectName ?? "(none)"} | duration={_project?.Duration ?? 0f:0.000}s | rate={_project?.SampleRate ?? 0f:0.#}Hz | frames={_project?.Frames?.Count ?? 0} | primary actor/weapon={_project?.PrimaryActorFrames?.Count ?? 0}/{_project?.PrimaryWeaponFrames?.Count ?? 0} | actors={_project?.Actors?.Count ?? 0} | max/frame={_recordedMaxActorsPerFrame} | events={_project?.Events?.Count ?? 0} | muzzle={_recordedMuzzleFlashCount} | grenades={_project?.Grenades?.Count ?? 0} | pose actors={_recordedExactPoseActorSamples}/{_recordedExactPoseActorSamples + _recordedStateOnlyActorSamples} | pose transforms={_recordedPoseTransforms}";
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds using its frequency. For example, a frequency
        /// of 10,000,000 gives 0.0001 ms per tick. Averages are 0 when nothing has been sampled
        /// yet, which avoids dividing by zero.
        /// </summary>
        private string GetRecordingPerformanceStats()
        {
            double ticksToMilliseconds = 1000d / Stopwatch.Frequency;
            double averageCapture = _recordingCaptureSamples > 0
                ? (double)_recordingCaptureTicks * ticksToMilliseconds / _recordingCaptureSamples
                : 0d;
            double maximumCapture = (double)_recordingCaptureMaxTicks * ticksToMilliseconds;
            double averageFrame = _recordingFrameSamples > 0
                ? _recordingFrameSeconds * 1000d / _recordingFrameSamples
                : 0d;
            return $"capture avg/max={averageCapture:0.000}/{maximumCapture:0.000}ms | streams world={FormatRecordingStreamCost(0, ticksToMilliseconds)} actor={FormatRecordingStreamCost(1, ticksToMilliseconds)} weapon={FormatRecordingStreamCost(2, ticksToMilliseconds)} | frame avg/max={averageFrame:0.000}/{_recordingFrameMaxSeconds * 1000f:0.000}ms | GC={GC.CollectionCount(0) - _recordingGen0Start}/{GC.CollectionCount(1) - _recordingGen1Start}/{GC.CollectionCount(2) - _recordingGen2Start} | pose actors={_recordedExactPoseActorSamples}/{_recordedExactPoseActorSamples + _recordedStateOnlyActorSamples} | pose transforms={_recordedPoseTransforms}";
        }

        /// <summary>
        /// Reports average and maximum cost for one stream slot: 0 is world, 1 is actor and 2 is
        /// weapon. An index out of range, or a slot with no samples, gives "0/0ms".
        /// </summary>
        private string FormatRecordingStreamCost(int index, double tickMilliseconds)
        {
            if (index < 0 || index >= _recordingStreamSamples.Length || _recordingStreamSamples[index] <= 0)
                return "0/0ms";
            double average = (double)_recordingStreamTicks[index] * tickMilliseconds /
                _recordingStreamSamples[index];
            double maximum = (double)_recordingStreamMaxTicks[index] * tickMilliseconds;
            return $"{average:0.000}/{maximum:0.000}ms";
        }
        /// <summary>
        /// Serializes profiles after live sampling, for actors whose ProfileJson is still empty.
        /// Actors already filled are skipped, so repeat runs redo nothing. An actor without a
        /// cached profile gets an error and no JSON. Serialization and validation errors are joined
        /// with " | ", and only native-ready actors count toward the logged total.
        /// </summary>
        private void CaptureQueuedProfiles() { if (_project?.Actors == null) return; var stopwatch = Stopwatch.StartNew(); int captured = 0; foreach (var actor in _project.Actors) { if (actor == null || !string.IsNullOrWhiteSpace(actor.ProfileJson)) continue; string actorId = actor.Id ?? string.Empty; Profile profile; if (!_recordingProfiles.TryGetValue(actorId, out profile) || profile == null) { actor.ProfileCaptureError = "final capture: actor/profile is no longer available"; DemoWarn($"final visual profile capture unavailable | actorId={actorId} | name={actor.Name}"); continue; } string method, error; string serialized = SerializeProfile(profile, out method, out error); string validationError; bool nativeReady = ValidateCapturedProfileJson(serialized, out validationError); if (!string.IsNullOrEmpty(validationError)) error = string.IsNullOrEmpty(error) ? validationError : error + " | " + validationError; actor.ProfileJson = serialized; actor.ProfileCaptureMethod = method; actor.ProfileCaptureError = error; actor.NativeReady = nativeReady; actor.InventoryItemCount = GetInventoryItemCount(profile); actor.CustomizationIds = CollectRecordedCustomizationIds(profile); actor.CustomizationBundlePaths = CollectRecordedProfileCustomizationBundlePaths(profile).ToList(); if (nativeReady) captured++; string detail = "final visual profile capture | actorId=" + actorId + " | name=" + actor.Name + " | captured=" + (!string.IsNullOrEmpty(serialized)).ToString() + " | nativeReady=" + nativeReady + " | method=" + method + " | jsonLength=" + (serialized == null ? 0 : serialized.Length) + " | inventoryItems=" + actor.InventoryItemCount + " | customizationIds=" + actor.CustomizationIds.Count + " | customizationBundles=" + actor.CustomizationBundlePaths.Count + " | error=" + (string.IsNullOrEmpty(error) ? "(none)" : error); if (nativeReady) DemoLog(detail); else DemoWarn(detail); } DemoLog("final profile capture completed outside live sampling | captured=" + captured + "/" + _project.Actors.Count + " | ms=" + stopwatch.ElapsedMilliseconds); }
    }
}
