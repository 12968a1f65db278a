/*
 * Keeps a rolling capture of a live raid and cuts saveable clips from it. The same code also hands
 * audio to a replay listener, decides when a project may be opened, builds bone and animator
 * lookups, and logs garbage-collection and memory state during replay work. UpdateReplayBuffer
 * starts a buffered recording through BeginRecording(true) when nothing else owns the project.
 * TrimReplayBufferHistory drops data older than ReplayBufferSeconds. SaveReplayBufferClip makes a
 * windowed copy with CreateReplayBufferClip and passes it to SaveReplayBufferWorker, which writes
 * it on a background task. StopReplayBuffer restores the project state that
 * PreserveProjectForReplayBuffer kept, and a clip whose save failed stays in _failedBufferClip so
 * the next save retries it.
 */
using Comfort.Common;
using EFT;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Scripting;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Moves the replay listener onto the main camera and turns off every other scene listener,
        /// keeping each one's first-seen enabled state in _replayListenerStates. The consistency
        /// manager is pointed at the camera, and its earlier follow target is stored once per
        /// manager.
        /// </summary>
        private void UpdateReplayAudioListener()
        {
            if (_replayAudioListener == null)
            {
                return;
            }

            Camera activeCamera = Camera.main;
            if (activeCamera == null)
            {
                // With no main camera, the replay listener is switched off rather than left at a
                // stale position.
                _replayAudioListener.enabled = false;
                return;
            }

            _replayAudioListener.transform.SetPositionAndRotation(
                activeCamera.transform.position,
                activeCamera.transform.rotation);

            // The scan over all loaded listeners is costly, so it runs at most once per second of
            // unscaled time. Listeners that appear between sweeps are picked up on the next one.
            if (Time.unscaledTime >= _nextReplayListenerSweep)
            {
                _nextReplayListenerSweep = Time.unscaledTime + 1f;
                foreach (AudioListener listener in Resources.FindObjectsOfTypeAll<AudioListener>())
                {
                    // FindObjectsOfTypeAll also returns listeners on assets that are not in a
                    // valid scene, so those are skipped. Listeners already recorded are skipped as
                    // well, so their original state is not overwritten by the disabled state set
                    // below.
                    if (listener == null || listener == _replayAudioListener
                        || !listener.gameObject.scene.IsValid()
                        || _replayListenerStates.ContainsKey(listener))
                    {
                        continue;
                    }
                    _replayListenerStates.Add(listener, listener.enabled);
                }
            }
            // This runs on every call, so a listener the game turns back on is switched off again
            // and only the replay listener stays active.
            foreach (KeyValuePair<AudioListener, bool> listener in _replayListenerStates)
            {
                if (listener.Key != null && listener.Key.enabled)
                {
                    listener.Key.enabled = false;
                }
            }

            _replayAudioListener.enabled = true;
            AudioListenerConsistencyManager manager =
                Singleton<AudioListenerConsistencyManager>.Instance;
            if (manager == null || AudioListenerFollowTarget == null)
            {
                return;
            }
            // Only the first follow target seen for a manager is stored. Otherwise later calls
            // would record the camera transform that Follow sets below.
            if (!_replayListenerFollowTargets.ContainsKey(manager))
            {
                _replayListenerFollowTargets.Add(
                    manager,
                    AudioListenerFollowTarget.GetValue(manager) as Transform);
            }
            manager.Follow(activeCamera.transform);
            manager.Update();
        }

        public static bool ReplayBufferEnabled
        {
            get
            {
                // Reads as off until the config entry is bound.
                return MELVERIOPlugin.ReplayBufferEnabled?.Value ?? false;
            }
        }

        public static bool IsReplayBufferCapturing
        {
            get
            {
                // Also requires _recording, so a buffer flag left over after recording ends does
                // not count as capturing.
                return _instance?._bufferRecording == true && _instance._recording;
            }
        }

        public static float ReplayBufferSeconds
        {
            get
            {
                // Falls back to the 60-second preset and a 60-second custom value when the config
                // entries are not bound.
                return BufferDurationSeconds(
                    MELVERIOPlugin.ReplayBufferPreset?.Value ?? ReplayBufferDuration.Seconds60,
                    MELVERIOPlugin.ReplayBufferCustomSeconds?.Value ?? 60f);
            }
        }

        /// <summary>
        /// Named presets map straight to seconds, and Seconds60 or any unknown value gives 60.
        /// Custom values are clamped to 5..600: 2 gives 5, 900 gives 600 and 90 stays 90. NaN or
        /// infinity gives 60.
        /// </summary>
        internal static float BufferDurationSeconds(
            ReplayBufferDuration preset, float custom)
        {
            switch (preset)
            {
                case ReplayBufferDuration.Seconds15: return 15f;
                case ReplayBufferDuration.Seconds30: return 30f;
                case ReplayBufferDuration.Seconds120: return 120f;
                case ReplayBufferDuration.Custom:
                    return float.IsNaN(custom) || float.IsInfinity(custom)
                        ? 60f : Math.Max(5f, Math.Min(600f, custom));
                default: return 60f;
            }
        }

        /// <summary>
        /// Status is chosen in priority order: first a retained failed clip, then a save in
        /// progress, then active buffering, then the reasons why buffering is idle.
        /// </summary>
        public static string ReplayBufferStatus
        {
            get
            {
                if (_instance?._failedBufferClip != null)
                {
                    return "Clip save failed. Save replay again to retry the retained clip.";
                }
                if (_instance?._bufferSaveInProgress == true)
                {
                    return "Saving replay clip; capture continues.";
                }
                if (IsReplayBufferCapturing)
                {
                    // Shows the span from the first held frame to the current duration, capped at
                    // the window. With 200 seconds captured, frames held from 140 and a 60-second
                    // window, it shows "60.0 / 60 seconds". Twenty seconds from 0 shows "20.0 / 60
                    // seconds".
                    return "Buffering " + Math.Min(
                            ReplayBufferSeconds,
                            _instance._project.Duration - (_instance._project.Frames.Count > 0 ? _instance._project.Frames[0].Time : 0f)).ToString("0.0")
                        + " / " + ReplayBufferSeconds.ToString("0.#")
                        + " seconds";
                }

                if (!ReplayBufferEnabled)
                {
                    return "Replay buffer off";
                }
                if (_instance?._bufferFailedWorld != null)
                {
                    return "Buffer stopped after a capture error. Toggle it off and on to retry.";
                }
                if (IsRecording)
                {
                    return "Full recording active; recent replay clips are available";
                }
                if (_instance?._unsavedRecordingProject == true
                    || _instance?._projectDirty == true)
                {
                    return "Buffer waiting: save the current demo or project first";
                }
                return "Replay buffer enabled; waiting for a live raid";
            }
        }

        public static void SetReplayBufferEnabled(bool enabled)
        {
            // The setting is written before the instance check, so it changes even when no
            // controller exists.
            MELVERIOPlugin.ReplayBufferEnabled.Value = enabled;
            if (_instance == null)
            {
                return;
            }
            // Clearing the failed world lets a world that failed before be tried again. Turning
            // the buffer on does not start capture here; UpdateReplayBuffer starts it once its
            // conditions hold.
            _instance._bufferFailedWorld = null;
            if (!enabled && _instance._bufferRecording)
            {
                _instance.StopReplayBuffer();
            }
        }

        public static bool SaveBufferedReplay()
        {
            return _instance != null
                && _instance.SaveReplayBufferClip("Save replay command");
        }

        /// <summary>
        /// Mirrors the checks in SaveReplayBufferClip. A retained failed clip can be saved whenever
        /// no save is running. Otherwise capture must be running, either buffered or as a full
        /// recording with the buffer enabled, and must be at least half a second long.
        /// </summary>
        public static bool CanSaveBufferedReplay
        {
            get
            {
                return _instance != null
                    && !_instance._bufferSaveInProgress
                    && (_instance._failedBufferClip != null
                        || ((IsReplayBufferCapturing
                                || (ReplayBufferEnabled && IsRecording))
                            && _instance._project.Duration >= 0.5f));
            }
        }

        /// <summary>
        /// Handles the toggle and save hotkeys, and stops buffering once it is disabled or
        /// recording has ended. It restarts buffering when every condition allows it.
        /// </summary>
        private void UpdateReplayBuffer(bool shortcutsAllowed)
        {
            if (shortcutsAllowed && !TextInputActive
                && ShortcutInput.Down(MELVERIOPlugin.ToggleReplayBuffer.Value))
            {
                SetReplayBufferEnabled(!ReplayBufferEnabled);
            }

            bool enabled = ReplayBufferEnabled;
            // A change to the setting from any source, hotkey or config alike, clears the
            // failed-world marker so a new attempt can be made.
            if (enabled != _bufferWasEnabled)
            {
                _bufferFailedWorld = null;
                _bufferWasEnabled = enabled;
            }
            // If recording was stopped elsewhere while it was a buffer capture, StopReplayBuffer
            // restores the preserved project.
            if (_bufferRecording && (!enabled || !_recording))
            {
                StopReplayBuffer();
            }
            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            // Buffering starts only when nothing else owns the project: no recording, save, load,
            // open animator, workspace switch, replay world or hosted demo. An unsaved or dirty
            // project that the buffer would displace also blocks it. A main player must exist, the
            // world must not have failed already, and the 5-second cooldown must have passed.
            if (enabled && !_workspaceSwitchInProgress && !_recording
                && !_saveInProgress && !_loadInProgress && !_animatorOpen
                && !_unsavedRecordingProject && !_projectDirty
                && !IsReplayWorldActive && _hostMode == DemoHostMode.None
                && gameWorld?.MainPlayer != null
                && gameWorld != _bufferFailedWorld && Time.unscaledTime >= _nextBufferStart)
            {
                // The cooldown is set before the attempt, so a failing BeginRecording is retried
                // at most every 5 seconds instead of every frame.
                _nextBufferStart = Time.unscaledTime + 5f;
                if (!BeginRecording(true))
                {
                    // Remembering the failed world blocks further attempts there until the world
                    // changes or the setting is toggled.
                    _bufferFailedWorld = gameWorld;
                    // If buffer state was already set before the failure, StopReplayBuffer rolls
                    // it back.
                    if (_bufferRecording)
                    {
                        StopReplayBuffer();
                    }
                }
            }

            if (shortcutsAllowed && !TextInputActive
                && ShortcutInput.Down(MELVERIOPlugin.SaveReplayBuffer.Value))
            {
                SaveReplayBufferClip("Save replay hotkey");
            }
        }

        /// <summary>
        /// Keeps the project's recording storage alive before the buffer replaces _project. Its
        /// paths, dirty flags and edit revision are copied so StopReplayBuffer can put them back.
        /// </summary>
        private void PreserveProjectForReplayBuffer()
        {
            RetainRecordingStorage(_project);
            _bufferPrevious = new BufferProjectState
            {
                Project = _project,
                ActivePath = _activeProjectFilePath,
                ManifestPath = _activeProjectManifestPath,
                SourcePath = _loadedSourceDemoPath,
                Unsaved = _unsavedRecordingProject,
                Dirty = _projectDirty,
                Revision = _projectEditRevision
            };
        }

        private void StopReplayBuffer()
        {
            // Still proceeds when only preserved state remains, so a half-started buffer is rolled
            // back too.
            if (!_bufferRecording && _bufferPrevious == null)
            {
                return;
            }

            // Clearing the pending sample flags stops capture from writing into the project that
            // is about to be restored.
            _recording = false;
            _bufferRecording = false;
            _captureSamplePending = false;
            _capturePrimaryActorSamplePending = false;
            _capturePrimaryWeaponSamplePending = false;
            RestoreActorAnimationCulling();
            // The buffer's own capture storage is released before _project is switched back to the
            // preserved one.
            ReleaseRecordingStorage(_project);

            BufferProjectState previous = _bufferPrevious;
            _bufferPrevious = null;
            _project = previous?.Project ?? new SPTVFXDemoProject();
            _activeProjectFilePath = previous?.ActivePath ?? string.Empty;
            _activeProjectManifestPath = previous?.ManifestPath ?? string.Empty;
            _loadedSourceDemoPath = previous?.SourcePath ?? string.Empty;
            _unsavedRecordingProject = previous?.Unsaved ?? false;
            _projectDirty = previous?.Dirty ?? false;
            _projectEditRevision = previous?.Revision ?? 0;
            // With no preserved project, a new empty one is used and the state falls back to None.
            _demoState = _project.Frames.Count > 1
                ? DemoModeState.Loaded : DemoModeState.None;
            _nextRecordingHudTextRefresh = 0f;
            RefreshAll(ReplayBufferStatus);
        }

        /// <summary>
        /// Runs at most every half second of unscaled time, and only during a buffered capture.
        /// </summary>
        private void TrimReplayBufferHistory()
        {
            if (!_bufferRecording || !_recording
                || Time.unscaledTime < _nextBufferTrim)
            {
                return;
            }
            _nextBufferTrim = Time.unscaledTime + 0.5f;
            // The cutoff is in project time: with 200 seconds captured and a 60-second window it
            // is 140, and with 30 seconds captured it is 0. Frame lists are trimmed only when they
            // are ReplayBufferFrames; for any other list type the cast yields null and nothing
            // happens.
            float cutoff = Math.Max(
                0f, _project.Duration - ReplayBufferSeconds);
            (_project.Frames as ReplayBufferFrames<DemoWorldFrame>)
                ?.TrimBefore(cutoff);
            (_project.PrimaryActorFrames as ReplayBufferFrames<DemoPoseFrame>)
                ?.TrimBefore(cutoff);
            (_project.PrimaryWeaponFrames as ReplayBufferFrames<DemoPoseFrame>)
                ?.TrimBefore(cutoff);
            // Events are single instants, so every event before the cutoff is dropped.
            _project.Events.RemoveAll(e => e.Time < cutoff);
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                // The last key at or before the cutoff is kept so the track value at the cutoff
                // can still be found. With keys at 100, 130 and 150 and a cutoff of 140, keep is
                // 1, so the key at 100 goes and the key at 130 stays. A result of 0 or -1 removes
                // nothing.
                int keep = track.Keys.FindLastIndex(
                    k => k.Time <= cutoff);
                if (keep > 0)
                {
                    track.Keys.RemoveRange(0, keep);
                }
            }
            foreach (DemoGrenadeTrack grenade in _project.Grenades)
            {
                // Same rule as for track keys: the last sample at or before the cutoff stays so
                // the grenade's position there is still known.
                int keep = grenade.Samples.FindLastIndex(
                    s => s.Time <= cutoff);
                if (keep > 0)
                {
                    grenade.Samples.RemoveRange(0, keep);
                }
            }
            // Grenades that detonated before the cutoff are removed. Undetonated ones, with a
            // negative DetonationTime, stay. ToArray copies the matches, so removing from the list
            // does not disturb the enumeration.
            foreach (DemoGrenadeTrack grenade in _project.Grenades
                .Where(g => g.DetonationTime >= 0f
                    && g.DetonationTime < cutoff).ToArray())
            {
                _project.Grenades.Remove(grenade);
                // Every recording id that maps to the removed grenade is dropped from
                // _recordingGrenadeTracks.
                foreach (int id in _recordingGrenadeTracks
                    .Where(pair => pair.Value == grenade)
                    .Select(pair => pair.Key).ToArray())
                {
                    _recordingGrenadeTracks.Remove(id);
                }
            }
        }

        /// <summary>
        /// Returns true once a save has been handed off, not once it finishes;
        /// SaveReplayBufferWorker reports the outcome later.
        /// </summary>
        private bool SaveReplayBufferClip(string trigger)
        {
            if (_bufferSaveInProgress)
            {
                ShowDemoNotification(
                    "A replay clip is already saving; buffering continues.",
                    false);
                return false;
            }
            // A retained failed clip skips the capture checks. Otherwise an active recording of at
            // least 0.5 seconds is needed, with the buffer flag or the setting on (&& binds
            // tighter than ||).
            if (_failedBufferClip == null
                && (!_bufferRecording && !ReplayBufferEnabled
                    || !_recording
                    || _project.Duration < 0.5f))
            {
                ShowDemoNotification(
                    "Replay buffer has no clip yet. Enable it during a live raid.",
                    true);
                return false;
            }

            SPTVFXDemoProject pendingClip = _failedBufferClip;
            if (pendingClip == null)
            {
                try
                {
                    // The final frame and queued profiles are captured before the snapshot, so the
                    // clip ends at the current moment.
                    CaptureFinalFrameIfPossible();
                    CaptureQueuedProfiles();
                    float now = Time.unscaledTime;
                    // Each sample timer is moved one interval past now; at 30 samples a second the
                    // next world sample comes about 0.033 seconds later. Regular sampling then
                    // follows on from the final frame just taken.
                    _nextSample = now + 1f / _project.SampleRate;
                    _nextPrimaryActorSample = now + 1f / _project.PrimaryActorSampleRate;
                    _nextPrimaryWeaponSample = now + 1f / _project.PrimaryWeaponSampleRate;
                    pendingClip = CreateReplayBufferClip(
                        _project,
                        ReplayBufferSeconds);
                }
                catch (Exception ex)
                {
                    DemoError("Replay clip snapshot failed", ex);
                    ShowDemoNotification(
                        "Replay clip could not start: " + ex.Message,
                        true);
                    return false;
                }
            }
            // Cleared before the save starts; if the save fails again, the worker stores the clip
            // back here.
            _failedBufferClip = null;
            _bufferSaveInProgress = true;

            DemoLog(
                "replay clip save requested | trigger=" + trigger
                + " | retainedSeconds=" + ReplayBufferSeconds.ToString()
                + " | captureSeconds=" + _project.Duration.ToString()
                + " | clip=" + pendingClip.ProjectName);
            ShowDemoNotification(
                "Saving replay clip (" + pendingClip.Duration.ToString("0.0")
                + " seconds)...",
                false);
            SaveReplayBufferWorker(pendingClip);
            return true;
        }

        /// <summary>
        /// Builds a copy of the source limited to the last duration seconds and shifted so the
        /// window start becomes time 0. Actors are copied whole, not windowed.
        /// </summary>
        private static SPTVFXDemoProject CreateReplayBufferClip(
            SPTVFXDemoProject source,
            float duration)
        {
            // Window arithmetic: with 200 seconds captured and a 60 second buffer, start is 140,
            // end is 200, and the clip lasts 60. With only 20 seconds captured, start is 0 and the
            // clip lasts 20. Start is never before the first frame the buffer still holds.
            float end = source.Duration;
            float start = Math.Max(source.Frames.Count > 0 ? source.Frames[0].Time : 0f, end - duration);
            SPTVFXDemoProject clip = CreateEditorSaveSnapshot(source);
            clip.ProjectName = source.MapId + "_clip_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff")
                + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            clip.CreatedUtc = DateTime.UtcNow.ToString("O");
            clip.Duration = end - start;
            clip.Actors = source.Actors.Select(a => a.Copy()).ToList();
            // Events at either edge of the window are kept, and times are shifted by start: an
            // event at 150 with start 140 becomes 10.
            clip.Events = source.Events.Where(e => e.Time >= start && e.Time <= end)
                .Select(e => new DemoEvent
                {
                    Time = e.Time - start,
                    Kind = e.Kind,
                    ActorId = e.ActorId,
                    Payload = e.Payload,
                    RuntimePayload = e.RuntimePayload
                })
                .ToList();
            // A grenade is kept if it spawned by the end and is either undetonated or detonated at
            // or after start. With start 140, a grenade spawned at 135 that detonated at 145 gets
            // spawn 0 and detonation 5, and -1 stays -1.
            clip.Grenades = source.Grenades
                .Where(g => g.SpawnTime <= end
                    && (g.DetonationTime < 0f || g.DetonationTime >= start))
                .Select(grenade => new DemoGrenadeTrack
                {
                    Id = grenade.Id,
                    ItemId = grenade.ItemId,
                    TemplateId = grenade.TemplateId,
                    OwnerProfileId = grenade.OwnerProfileId,
                    RuntimeType = grenade.RuntimeType,
                    ExplosionEffect = grenade.ExplosionEffect,
                    FuseSeconds = grenade.FuseSeconds,
                    SpawnTime = Math.Max(0f, grenade.SpawnTime - start),
                    DetonationTime = grenade.DetonationTime < 0f
                        ? -1f : grenade.DetonationTime - start,
                    Samples = ClipGrenadeSamples(grenade.Samples, start, end)
                })
                .ToList();
            // Keys inside the window are shifted. The last key at or before start becomes an
            // anchor at time 0, so the track keeps its value at the clip start.
            foreach (DemoTimelineTrack track in clip.Tracks)
            {
                DemoTimelineKey anchor = track.Keys.LastOrDefault(k => k.Time <= start);
                track.Keys = track.Keys.Where(k => k.Time > start && k.Time <= end).ToList();
                foreach (DemoTimelineKey key in track.Keys)
                {
                    key.Time -= start;
                }
                if (anchor != null)
                {
                    anchor.Time = 0f;
                    track.Keys.Insert(0, anchor);
                }
            }
            // A failure while windowing the frames releases the clip's storage
            // so the live raid snapshot is never left partially released.
            clip.Frames = null;
            clip.PrimaryActorFrames = null;
            clip.PrimaryWeaponFrames = null;
            try
            {
                clip.Frames = ClipFrameWindow(source.Frames, start, end);
                clip.PrimaryActorFrames = ClipFrameWindow(
                    source.PrimaryActorFrames, start, end);
                clip.PrimaryWeaponFrames = ClipFrameWindow(
                    source.PrimaryWeaponFrames, start, end);
                return clip;
            }
            catch
            {
                ReleaseRecordingStorage(clip);
                throw;
            }
        }

        /// <summary>
        /// A ReplayBufferFrames list builds its own window. Any other list is wrapped in a
        /// ReplayRecordingWindow over the source.
        /// </summary>
        private static IList<T> ClipFrameWindow<T>(
            IList<T> source, float start, float end)
        {
            return source is ReplayBufferFrames<T> buffered
                ? buffered.Window(start, end)
                : new ReplayRecordingWindow<T>(source, start, end);
        }

        /// <summary>
        /// Begins at the last sample at or before start, or at index 0 if there is none, and stops
        /// before the first sample past end. Times are clamped at 0, so a seeded sample at 138 with
        /// start 140 becomes 0.
        /// </summary>
        private static List<DemoGrenadeSample> ClipGrenadeSamples(
            List<DemoGrenadeSample> samples, float start, float end)
        {
            int seed = Math.Max(0, samples.FindLastIndex(s => s.Time <= start));
            return samples.Skip(seed)
                .TakeWhile(s => s.Time <= end)
                .Select(s => s.CopyAt(Math.Max(0f, s.Time - start)))
                .ToList();
        }


        /// <summary>
        /// The save runs on a long-running task. Any exception from starting or running it becomes
        /// a failed result rather than escaping this async void method.
        /// </summary>
        private async void SaveReplayBufferWorker(SPTVFXDemoProject clip)
        {
            string path;
            DemoSaveResult result;
            try
            {
                path = Path.Combine(ProjectDirectory, clip.ProjectName + DemoFileExtension);
                result = await Task.Factory.StartNew(
                    () => SaveProjectWorker(clip, path),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                result = new DemoSaveResult { Success = false, Error = ex.Message };
            }
            // Cleared on every outcome, so a later save is never blocked by this one.
            _bufferSaveInProgress = false;
            // Unity's overloaded equality reports a destroyed MonoBehaviour as null. In that case
            // only the clip's storage is released and no UI is touched.
            if (this == null)
            {
                ReleaseRecordingStorage(clip);
                return;
            }
            if (result.Success)
            {
                // On success the clip's storage is released. On failure the clip keeps its storage
                // so SaveReplayBufferClip can retry it without cutting a new one.
                ReleaseRecordingStorage(clip);
                RefreshDemoList(result.Path);
                _lastOperationMessage = "Replay clip saved: " + Path.GetFileName(result.Path);
                ShowDemoNotification(_lastOperationMessage, false);
            }
            else
            {
                _failedBufferClip = clip;
                _lastOperationMessage =
                    "Replay clip save failed: " + result.Error
                    + ". Save replay again to retry.";
                DemoWarn(_lastOperationMessage);
                ShowDemoNotification(_lastOperationMessage, true);
            }
            SetStatus(_lastOperationMessage);
        }
        /// <summary>
        /// Gathers runtime state and passes it to GetProjectLoadBlockReason. Being in a replay
        /// counts when the controller has a dedicated session, a replay world ready or loading, or
        /// a host mode, or when the replay exit is active.
        /// </summary>
        public static string ProjectLoadBlockReason
        {
            get
            {
                return GetProjectLoadBlockReason(
                    Singleton<GameWorld>.Instance != null,
                    Singleton<AbstractGame>.Instance != null,
                    _instance != null
                        && (_instance._dedicatedSessionStarted
                            || _instance._replayWorldReady
                            || _instance._replayWorldLoading
                            || _instance._hostMode != DemoHostMode.None)
                        || SPTVFXReplayExit.Active,
                    IsRecording);
            }
        }

        /// <summary>
        /// The first match wins: an active replay, then a live world or game, then a recording.
        /// Being in a replay inside a live world therefore gives the exit-demo message. An empty
        /// string means loading is allowed.
        /// </summary>
        internal static string GetProjectLoadBlockReason(
            bool worldPresent, bool gamePresent, bool replayActive,
            bool recording)
        {
            if (replayActive)
            {
                return "Exit the current demo before opening another demo or project.";
            }
            if (worldPresent || gamePresent)
            {
                return "Return to the main menu before opening a demo or project.";
            }
            if (recording)
            {
                return "Stop and save the recording before opening a demo or project.";
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns true when loading is allowed. Otherwise it shows the reason in the status line
        /// and as an error notification.
        /// </summary>
        private bool RequireProjectLoadContext()
        {
            string reason = ProjectLoadBlockReason;
            if (string.IsNullOrEmpty(reason))
            {
                return true;
            }

            SetStatus(reason);
            ShowDemoNotification(reason, true);
            return false;
        }

        /// <summary>
        /// Keys poses by canonical path and skips empty paths. When two raw paths canonicalize to
        /// the same key, the first pose wins.
        /// </summary>
        private static void PopulateReplayBodyLookup(
            List<DemoBonePose> source,
            Dictionary<string, DemoBonePose> result)
        {
            foreach (DemoBonePose pose in source)
            {
                if (string.IsNullOrEmpty(pose.Path))
                {
                    continue;
                }
                string canonical = CanonicalizeRecordedBonePath(pose.Path);
                if (!result.ContainsKey(canonical))
                {
                    result.Add(canonical, pose);
                }
            }
        }

        /// <summary>
        /// Keys poses by raw path, skipping empty paths; the first pose for a duplicate path wins.
        /// </summary>
        private static void PopulateReplayRawBoneLookup(
            List<DemoBonePose> source,
            Dictionary<string, DemoBonePose> result)
        {
            foreach (DemoBonePose pose in source)
            {
                if (!string.IsNullOrEmpty(pose.Path) && !result.ContainsKey(pose.Path))
                {
                    result.Add(pose.Path, pose);
                }
            }
        }

        /// <summary>
        /// Unlike the bone lookups, a duplicate hash is overwritten, so the last parameter wins.
        /// </summary>
        private static void PopulateReplayAnimatorLookup(
            List<DemoAnimatorParameterState> source,
            Dictionary<int, DemoAnimatorParameterState> result)
        {
            foreach (DemoAnimatorParameterState parameter in source)
            {
                result[parameter.Hash] = parameter;
            }
        }

        private static void ClearReplaySampleLookups()
        {
            ReplayBodyLookups.Clear();
            ReplayHandsLookups.Clear();
            ReplayGripLookups.Clear();
            ReplayWeaponLookups.Clear();
            ReplayAnimatorLookups.Clear();
        }

        /// <summary>
        /// Works only on Windows NT. The pseudo-handle -1 names the current process for
        /// GetProcessMemoryInfo, and Size must hold the struct size. It returns false on other
        /// platforms, on API failure, on any exception, or when either value is zero.
        /// </summary>
        private static bool TryReadReplayProcessMemory(out long resident, out long privateBytes)
        {
            resident = privateBytes = 0L;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return false;
            }
            try
            {
                ReplayProcessMemoryCounters counters = new ReplayProcessMemoryCounters
                {
                    Size = (uint)Marshal.SizeOf(typeof(ReplayProcessMemoryCounters))
                };
                if (!GetProcessMemoryInfo(new IntPtr(-1), ref counters, counters.Size))
                {
                    return false;
                }
                // A checked conversion throws above long.MaxValue, and the catch below turns that
                // into false.
                resident = checked((long)counters.WorkingSetSize.ToUInt64());
                privateBytes = checked((long)counters.PrivateUsage.ToUInt64());
                return privateBytes > 0L && resident > 0L;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// While not recording, but with a replay world ready, a dedicated demo hosted, or a save
        /// or load running, garbage collection is forced on and memory is logged periodically.
        /// Otherwise the earlier GC mode is restored.
        /// </summary>
        private void UpdateReplayMemoryPolicy()
        {
            if (!NeedsReplayMemoryPolicy(
                _recording,
                _replayWorldReady,
                _hostMode == DemoHostMode.DedicatedDemo,
                _saveInProgress,
                _loadInProgress))
            {
                ReleaseReplayMemoryPolicy();
                return;
            }

            // The earlier mode is captured only when ownership begins, so later calls do not
            // record the mode this method sets.
            if (!_replayMemoryPolicyOwned)
            {
                _replayPreviousGcMode = GarbageCollector.GCMode;
                _replayMemoryPolicyOwned = true;
                _replayNextMemoryLog = 0f;
            }
            if (GarbageCollector.GCMode != GarbageCollector.Mode.Enabled)
            {
                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                DemoLog("replay memory guard enabled normal garbage collection");
            }
            if (Time.unscaledTime >= _replayNextMemoryLog)
            {
                _replayNextMemoryLog = Time.unscaledTime + BoneCamRowHeight;
                DemoLog(
                    "replay memory | gcMode="
                    + GarbageCollector.GCMode.ToString()
                    + " | "
                    + ReplayMemoryStats()
                    + " | "
                    + ReplayEngineMemoryStats());
            }
        }

        /// <summary>
        /// Recording always gives false. When not recording, any one of the other flags gives true,
        /// for example loading alone.
        /// </summary>
        internal static bool NeedsReplayMemoryPolicy(
            bool recording, bool replayReady, bool dedicated, bool saving,
            bool loading)
        {
            return !recording && (replayReady || dedicated || saving || loading);
        }

        /// <summary>
        /// The earlier mode is restored only if GC is still Enabled, so a mode change made
        /// meanwhile by other code is left alone.
        /// </summary>
        private void ReleaseReplayMemoryPolicy()
        {
            if (!_replayMemoryPolicyOwned)
            {
                return;
            }
            _replayMemoryPolicyOwned = false;
            if (GarbageCollector.GCMode == GarbageCollector.Mode.Enabled)
            {
                GarbageCollector.GCMode = _replayPreviousGcMode;
            }
        }

        /// <summary>
        /// Resident and private sizes come from GetProcessMemoryInfo where it works. Otherwise
        /// Process.PrivateMemorySize64 is used, and failing that only managed figures are logged.
        /// Collection counts are listed for generations 0, 1 and 2.
        /// </summary>
        private static string ReplayMemoryStats()
        {
            string managed = "managedMB=" + (GC.GetTotalMemory(false)
                    / (1024.0 * 1024.0)).ToString("0.0")
                + " | collections="
                + GC.CollectionCount(0).ToString() + "/"
                + GC.CollectionCount(1).ToString() + "/"
                + GC.CollectionCount(2).ToString();
            long resident, privateBytes;
            if (TryReadReplayProcessMemory(out resident, out privateBytes))
            {
                return managed
                    + " | residentMB="
                    + (resident / (1024.0 * 1024.0)).ToString("0.0")
                    + " | privateMB="
                    + (privateBytes / (1024.0 * 1024.0)).ToString("0.0");
            }
            try
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    return managed + " | privateMB="
                        + (current.PrivateMemorySize64
                           / (1024.0 * 1024.0)).ToString("0.0");
                }
            }
            catch
            {
                return managed;
            }
        }

        /// <summary>
        /// Any exception yields a short marker with the exception type name, so the memory log line
        /// never throws. Pool prefill sizes are listed in the order players, weapons, mags, items,
        /// ammo.
        /// </summary>
        private static string ReplayEngineMemoryStats()
        {
            try
            {
                ObjectsFactory.Pools pools = (global::Comfort.Common.Singleton<ObjectsFactory>.Instance)?.GetPools(ObjectsFactory.PoolsCategory.Raid);
                ObjectsFactoryConfig config = pools != null ? pools.Config : null;
                return "unityUsedMB="
                    + (Profiler.GetTotalAllocatedMemoryLong() / (1024.0 * 1024.0)).ToString("0.0")
                    + " | unityReservedMB="
                    + (Profiler.GetTotalReservedMemoryLong() / (1024.0 * 1024.0)).ToString("0.0")
                    + " | unityUnusedMB="
                    + (Profiler.GetTotalUnusedReservedMemoryLong() / (1024.0 * 1024.0)).ToString("0.0")
                    + " | monoHeapMB="
                    + (Profiler.GetMonoHeapSizeLong() / (1024.0 * 1024.0)).ToString("0.0")
                    + " | monoUsedMB="
                    + (Profiler.GetMonoUsedSizeLong() / (1024.0 * 1024.0)).ToString("0.0")
                    + " | textureCurrentMB="
                    + (Texture.currentTextureMemory / (1024.0 * 1024.0)).ToString("0.0")
                    + " | textureDesiredMB="
                    + (Texture.desiredTextureMemory / (1024.0 * 1024.0)).ToString("0.0")
                    + " | textureTotalMB="
                    + (Texture.totalTextureMemory / (1024.0 * 1024.0)).ToString("0.0")
                    + " | mipStreaming="
                    + QualitySettings.streamingMipmapsActive.ToString()
                    + " | mipBudgetMB="
                    + QualitySettings.streamingMipmapsMemoryBudget.ToString("0.0")
                    + " | nativePlayers="
                    + GetRegisteredPlayerCount(Singleton<GameWorld>.Instance)
                        .ToString()
                    + " | raidPools="
                    + (pools != null ? pools.PoolsDictionary.Count : 0).ToString()
                    + " | poolPrefill="
                    + (config != null
                        ? config.PlayersPoolSize + "/"
                            + config.WeaponsPoolSize + "/"
                            + config.MagsPoolSize + "/"
                            + config.ItemsPoolSize + "/"
                            + config.AmmoPoolSize
                        : "unavailable")
                    + " | gcHeapPreallocation="
                    + InGameMemoryManagement.Settings.HeapPreAllocationEnabled
                        .ToString()
                    + "/"
                    + InGameMemoryManagement.Settings.HeapPreAllocationMB
                        .ToString();
            }
            catch (Exception ex)
            {
                return "engineMemory=unavailable:" + ex.GetType().Name;
            }
        }
    }
}
