/*
 * Edits animation tracks and keys, runs demo playback, and saves the editor project in the
 * background. Adding a key first checks the active inspector window; if none handles it, the
 * selected timeline track gets a key at the playhead that captures the camera, time scale,
 * environment or post-processing state. Play, pause and stop switch the playback flags and put
 * back the Time.timeScale that was captured when play began. Each edit calls MarkProjectEdited,
 * which raises a revision counter and schedules a batched autosave. A save takes a snapshot on the
 * calling thread, writes it on a worker task, and on completion compares revisions before clearing
 * the dirty flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Environment;
using EFT.HealthSystem;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityRandom = UnityEngine.Random;
using EFT.InputSystem;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Removes every track bound to the given target key. For lights only WorldObject tracks
        /// match; for other objects ObjectSpeed tracks match too. Returns false with nothing
        /// changed when there is no project, the key is empty or nothing matches. The undo label
        /// uses the first match's name, or "Object" when that name is empty.
        /// </summary>
        bool RemoveWorldObjectTracks(string key, bool isLight, bool refresh, bool recordHistory = false)
        {
            if (_project?.Tracks == null || string.IsNullOrEmpty(key))
                return false;

            // ToList takes a separate copy of the matches because the loop below removes them from
            // _project.Tracks, and changing a list while enumerating it throws.
            var targets = _project.Tracks
                .Where(value => value != null &&
                    (value.Kind == DemoTrackKind.WorldObject ||
                     (!isLight && value.Kind == DemoTrackKind.ObjectSpeed)) &&
                    value.TargetIsLight == isLight &&
                    string.Equals(value.TargetKey, key, StringComparison.Ordinal))
                .ToList();
            if (targets.Count == 0)
                return false;
            if (recordHistory)
                PushTimelineUndoState("Delete Animation Track \"" + (string.IsNullOrEmpty(targets[0].TargetName) ? "Object" : targets[0].TargetName) + "\"", true);

            foreach (DemoTimelineTrack target in targets)
            {
                // Before a routed track is dropped, the wheel rig on its resolved target gets
                // ResetPose. The null-conditionals skip this when the target or the component
                // cannot be found.
                if (target.Route != null)
                    SPTVFXWorldEditorController.ResolveRouteTarget(target)?
                        .GetComponent<SPTVFXRouteWheelRig>()?
                        .ResetPose();
                _project.Tracks.Remove(target);
            }
            // Clears the key selection when it pointed into a removed track, so later key edits
            // cannot reach a key that is no longer in the project.
            if (targets.Contains(_selectedKeyTrack))
            {
                _selectedKey = null;
                _selectedKeyTrack = null;
            }
            // Keeps the selected index inside the shrunken list. For example, with five tracks,
            // selection 4 and two tracks removed, the count becomes 3 and the index clamps to 2.
            // With no tracks left it becomes 0, so callers still check it against Count.
            _selectedTrack = Mathf.Clamp(_selectedTrack, 0, Mathf.Max(0, _project.Tracks.Count - 1));
            MarkProjectEdited();
            if (refresh)
                RefreshAll("object animation track deleted");
            return true;
        }

        /// <summary>
        /// Acts only when the selected track is itself a WorldObject track. It then deletes every
        /// track sharing that target, including ObjectSpeed tracks for non-lights, and records undo
        /// and refreshes.
        /// </summary>
        void DeleteSelectedWorldObjectTrack()
        {
            if (_project == null || _selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count)
                return;
            DemoTimelineTrack track = _project.Tracks[_selectedTrack];
            if (track.Kind != DemoTrackKind.WorldObject)
                return;

            RemoveWorldObjectTracks(track.TargetKey, track.TargetIsLight, true, true);
        }

        /// <summary>
        /// The key shortcut is routed in order of priority. An open animator wins, with either
        /// Shift key passed through. Next comes whichever inspector is visible. Otherwise the
        /// selected timeline track is keyed, and this also happens when the world editor inspector
        /// is open but not in edit mode or has no selection.
        /// </summary>
        void AddKeyToSelectedTrack()
        {
            if (_animatorOpen)
            {
                KeyAnimatorSelection(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                return;
            }
            if (_activeContextInspector != null && _activeContextInspector.gameObject.activeInHierarchy)
            {
                if (_activeContextInspector == _routeWindow)
                {
                    KeyRouteSpeed();
                    return;
                }
                if (_activeContextInspector == _dollyCamWindow)
                {
                    AddCameraKeyFromDollyWindow();
                    return;
                }
                if (_activeContextInspector == _cameraRigWindow || _activeContextInspector == _cameraShakeWindow)
                {
                    CommitCameraRigDraft("Key All Camera Rig Controls");
                    return;
                }
                // The pose inspector only keys when a pose draft exists; otherwise control falls
                // through to the generic track key.
                if (_activeContextInspector == _actorPoseInspector && _poseDraft != null)
                {
                    KeyActorPose();
                    return;
                }
                if (_activeContextInspector == _worldEditorInspector &&
                    SPTVFXWorldEditorController.IsEditMode &&
                    SPTVFXWorldEditorController.GetSelectionParameters() != null)
                {
                    AddSelectedWorldObjectKey();
                    return;
                }
            }
            AddSelectedTimelineKey();
        }

        /// <summary>
        /// Route-speed, pose, world-object and camera-rig tracks go to their own handlers and
        /// return before the undo push below. Every other kind gets a generic key at the playhead.
        /// </summary>
        void AddSelectedTimelineKey()
        {
            if (_project == null || _selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count)
                return;

            DemoTimelineTrack track = _project.Tracks[_selectedTrack];
            if (track.Kind == DemoTrackKind.ObjectSpeed)
            {
                OpenRouteMotionWindow();
                KeyRouteSpeed();
                return;
            }
            if (track.Kind == DemoTrackKind.ActorPose)
            {
                // Reopens the pose track when the draft belongs to another actor or is missing, so
                // KeyActorPose keys the actor of this track.
                if (_poseActorId != track.TargetKey || _poseDraft == null)
                    OpenActorPoseTrack(track);
                KeyActorPose();
                return;
            }
            if (track.Kind == DemoTrackKind.WorldObject)
            {
                AddWorldObjectKeyAtPlayhead(false, track);
                return;
            }
            if (track.Kind == DemoTrackKind.CameraRig)
            {
                CommitCameraRigDraft("Key All Camera Rig Controls");
                return;
            }

            // Undo is pushed before the key list changes, so undoing restores any key that the
            // playhead key replaces.
            PushTimelineUndoState("Add Key \"" + track.Name + "\"");
            Camera cameraComponent = Camera.main;
            DemoTimelineKey key = new DemoTimelineKey { Time = _playhead, Ease = DemoEase.Linear };
            if (track.Kind == DemoTrackKind.Camera && cameraComponent != null)
            {
                key.Position = cameraComponent.transform.position;
                key.Rotation = cameraComponent.transform.rotation;
                key.Fov = cameraComponent.fieldOfView;
            }
            else if (track.Kind == DemoTrackKind.Raid)
            {
                // The time scale is clamped before it is stored. For example, 8 is stored as 4 and
                // 0 as 0.05.
                key.Value = Mathf.Clamp(Time.timeScale, 0.05f, 4f);
            }
            else if (track.Kind == DemoTrackKind.Weather)
            {
                // The full environment state is serialized into the payload. Ignoring reference
                // loops drops back-references instead of throwing. Value holds the time of day in
                // hours; with no state it comes from the configured hour plus minute/60, so 14 and
                // 30 give 14.5.
                SPTVFXEnvironmentState state = MELVERIOEnvironmentController.CaptureCurrentState();
                key.Payload = JsonConvert.SerializeObject(state, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
                key.Value = state != null
                    ? state.TimeOfDayHours
                    : MELVERIOPlugin.EnvironmentTimeHour.Value + MELVERIOPlugin.EnvironmentTimeMinute.Value / 60f;
            }
            else
            {
                // Any remaining track kind stores a JSON snapshot of the configured
                // post-processing state.
                key.Payload = CapturePostFxPayload();
            }

            // Any key within 1 ms of the playhead is replaced rather than duplicated. Sorting
            // afterwards keeps the keys in ascending time order.
            track.Keys.RemoveAll(value => Mathf.Abs(value.Time - _playhead) < 0.001f);
            track.Keys.Add(key);
            track.Keys.Sort((left, right) => left.Time.CompareTo(right.Time));
            MarkProjectEdited();
            RefreshAll("key added to " + track.Name.ToLowerInvariant());
        }

        /// <summary>
        /// Acts as a toggle: while playing it pauses. Starting is refused while drive controls are
        /// captured, when the project fails replay validation, or when no replay world is ready.
        /// </summary>
        void TogglePlayback()
        {
            if (DriveControlsCaptured)
                return;
            if (_playing)
            {
                PausePlayback();
                return;
            }
            _cameraOnlyPlaying = false;

            string validation;
            if (!IsProjectReplayable(_project, out validation))
            {
                _lastValidationError = validation;
                SetStatus("cannot play demo: " + validation);
                RefreshDiagnosticsOnly();
                return;
            }
            // Without a replay world the user is offered the two host modes instead of starting
            // playback; the menu only appears if the controls window exists.
            if (!_replayWorldReady)
            {
                SetStatus("choose ENTER DEMO MODE or DEBUG: PROXY IN CURRENT RAID before playback");
                if (_controlsWindow != null)
                    SPTVFXChoiceMenu.Show(_controlsWindow, _font, new[] { Choice("ENTER DEMO MODE", EnterDedicatedDemoMode),
                        Choice("DEBUG: PROXY IN CURRENT RAID", EnterDebugCurrentRaidHost) });
                RefreshDiagnosticsOnly();
                return;
            }

            CancelCameraNavigation(true);

            // The time scale is captured only on the first start after a pause or stop, because
            // both of those clear this flag. Pause and stop leave the environment flag set, so the
            // pre-playback environment comes from the earliest start. A null capture leaves it
            // false, so the next start tries again.
            if (!_capturedPlaybackTimeScale)
            {
                _originalPlaybackTimeScale = Time.timeScale;
                _capturedPlaybackTimeScale = true;
            }
            if (!_capturedPlaybackEnvironment)
            {
                _prePlaybackEnvironment = MELVERIOEnvironmentController.CaptureCurrentState();
                _prePlaybackWeatherWasOverridden = MELVERIOEnvironmentController.IsWeatherOverrideActive();
                _capturedPlaybackEnvironment = _prePlaybackEnvironment != null;
            }
            // Starting from the end rewinds. For example, with a duration of 30 and the playhead
            // at 30, play restarts at 0.
            if (_playhead >= _project.Duration)
                _playhead = 0f;
            _lastEventPlayhead = _playhead;
            _playing = true;
            CancelRoutePointPick();
            _routeEditingTarget = null;
            ResumeReplayParticles();
            SetDemoState(DemoModeState.Playing, "demo playback started");
            RefreshAll();
        }

        /// <summary>
        /// Restores the captured time scale and clears the flag so the next play captures a fresh
        /// value. Does nothing while drive controls are captured or when not playing.
        /// </summary>
        void PausePlayback()
        {
            if (DriveControlsCaptured)
                return;
            if (!_playing)
                return;

            _playing = false;
            ResetReplayAudioVoices();
            PauseReplayParticles();
            if (_capturedPlaybackTimeScale)
                Time.timeScale = _originalPlaybackTimeScale;
            _capturedPlaybackTimeScale = false;
            SetDemoState(DemoModeState.Paused, "demo playback paused");
            RefreshTimeOnly();
        }

        /// <summary>
        /// Unlike pause, this runs even when nothing is playing and while drive controls are
        /// captured, and it ends any drive recording first. The demo state returns to the ready
        /// state of the host mode. Without a replay world it becomes Loaded only when more than one
        /// frame exists; otherwise it is left unchanged.
        /// </summary>
        void StopPlayback(bool rewind)
        {
            if (DriveRecording)
                EndDriveRecording("Vehicle take recorded.", false);
            _playing = false;
            _cameraOnlyPlaying = false;
            ResetReplayAudioVoices();
            PauseReplayParticles();
            if (_capturedPlaybackTimeScale)
                Time.timeScale = _originalPlaybackTimeScale;
            _capturedPlaybackTimeScale = false;
            if (rewind)
                Seek(0f);
            if (_replayWorldReady)
                _demoState = _hostMode == DemoHostMode.DebugCurrentRaid ? DemoModeState.DebugHostReady : DemoModeState.DemoModeReady;
            else if (_project != null && _project.Frames != null && _project.Frames.Count > 1)
                _demoState = DemoModeState.Loaded;
            RefreshTimeOnly();
        }

        /// <summary>
        /// Toggles a separate playhead that runs only the camera track, pausing main playback and
        /// switching to the dolly viewer. It needs a replay world and an enabled camera track whose
        /// latest key lies after time 0.001.
        /// </summary>
        void ToggleCameraOnlyPlayback()
        {
            if (DriveControlsCaptured)
                return;
            if (!_replayWorldReady || _project == null)
            {
                RefreshAll("enter demo mode before camera-only playback");
                return;
            }
            if (GetCameraTrackDuration() <= 0.001f)
            {
                RefreshAll("camera-only playback needs at least two camera keys");
                return;
            }
            if (_viewerMode != DemoViewerMode.DollyCamera)
                SetViewerMode(DemoViewerMode.DollyCamera);
            if (_playing)
                PausePlayback();
            // Resumes from its own position, or from the main playhead when at or below zero,
            // clamped to the camera duration. For example, a playhead of 12 with a camera duration
            // of 8 gives 8.
            _cameraOnlyPlayhead = Mathf.Clamp(_cameraOnlyPlayhead <= 0f ? _playhead : _cameraOnlyPlayhead, 0f, GetCameraTrackDuration());
            _cameraOnlyPlaying = !_cameraOnlyPlaying;
            if (_cameraOnlyPlaying)
                PauseReplayParticles();
            RefreshAll(_cameraOnlyPlaying ? "camera-only playback started; raid frozen" : "camera-only playback paused");
        }

        DemoTimelineTrack GetCameraTrack()
        {
            // Returns the first camera track whether or not it is enabled, whereas
            // GetCameraTrackDuration looks only at enabled camera tracks.
            return _project?.Tracks?.FirstOrDefault(value => value.Kind == DemoTrackKind.Camera);
        }

        DemoTimelineKey GetNearestCameraKey()
        {
            DemoTimelineTrack track = GetCameraTrack();
            // Measures distance from the camera-only playhead while it runs, otherwise from the
            // main playhead. OrderBy is stable, so on a tie the key earlier in the list wins.
            return track?.Keys?
                .OrderBy(value => Mathf.Abs(value.Time - (_cameraOnlyPlaying ? _cameraOnlyPlayhead : _playhead)))
                .FirstOrDefault();
        }

        /// <summary>
        /// Selects the camera track and reuses the generic key path, which records the Camera.main
        /// position, rotation and field of view.
        /// </summary>
        void AddCameraKeyFromDollyWindow()
        {
            DemoTimelineTrack camera = GetCameraTrack();
            if (camera == null)
                return;
            _selectedTrack = _project.Tracks.IndexOf(camera);
            AddSelectedTimelineKey();
            RefreshDollyCamWindow();
        }

        void CycleNearestCameraKeyEase()
        {
            // The choices are the enum's names, parsed back into a DemoEase when one is picked.
            ShowWorkspaceChoices(_dollyCamWindow, Enum.GetNames(typeof(DemoEase)), name =>
                SetNearestCameraKeyEase((DemoEase)Enum.Parse(typeof(DemoEase), name)));
        }

        /// <summary>
        /// Picking the current ease returns early, so no undo entry is created. A null camera track
        /// also gives a null key, so camera is set by the time undo is pushed.
        /// </summary>
        void SetNearestCameraKeyEase(DemoEase ease)
        {
            DemoTimelineTrack camera = GetCameraTrack();
            DemoTimelineKey key = GetNearestCameraKey();
            if (key == null)
            {
                RefreshAll("add a camera key before choosing dolly easing");
                return;
            }
            if (key.Ease == ease)
                return;
            PushTimelineUndoState("Change Easing \"" + (camera?.Name ?? "Camera") + "\"", true, _project.Tracks.IndexOf(camera));
            key.Ease = ease;
            MarkProjectEdited();
            RefreshCameraPathControls("dolly key easing: " + key.Ease);
        }

        /// <summary>
        /// Returns without an undo entry when every key already has this ease.
        /// </summary>
        void ApplyEaseToCameraKeys(DemoEase ease)
        {
            DemoTimelineTrack camera = GetCameraTrack();
            if (camera?.Keys == null || camera.Keys.Count == 0)
            {
                RefreshAll("no camera keys to update");
                return;
            }
            if (camera.Keys.All(key => key.Ease == ease))
                return;
            PushTimelineUndoState("Change All Easing \"" + camera.Name + "\"", true, _project.Tracks.IndexOf(camera));
            foreach (DemoTimelineKey key in camera.Keys)
                key.Ease = ease;
            MarkProjectEdited();
            RefreshCameraPathControls("all dolly keys set to " + ease);
        }

        float GetCameraTrackDuration()
        {
            DemoTimelineTrack camera = _project?.Tracks?.FirstOrDefault(value => value.Kind == DemoTrackKind.Camera && value.Enabled);
            // The duration is the latest key time, not last minus first. Keys at 2 and 10 give 10.
            // Fewer than two keys give 0.
            return camera?.Keys == null || camera.Keys.Count < 2 ? 0f : Mathf.Max(0f, camera.Keys.Max(value => value.Time));
        }

        /// <summary>
        /// In debug current-raid hosting this also removes proxies and the freecam and marks the
        /// replay world not ready. The next play therefore offers the host choice again.
        /// </summary>
        void StopAndRewind()
        {
            StopPlayback(true);
            if (_hostMode == DemoHostMode.DebugCurrentRaid)
            {
                CleanupReplayActors();
                ReleaseReplayFreecam();
                _viewerPlayer = null;
                _replayWorldReady = false;
                _hostMode = DemoHostMode.None;
                SetDemoState(DemoModeState.Loaded, "debug replay stopped; visual ghosts and proxies cleaned");
            }
            else
                SetStatus("playback stopped and rewound");
            RefreshAll();
        }

        static string CapturePostFxPayload()
        {
            return JsonConvert.SerializeObject(CapturePostFxState());
        }

        static DemoPostFxState CapturePostFxState()
        {
            return DemoPostFxState.CaptureConfigured();
        }

        /// <summary>
        /// The parsed state is cached on the key and reused while the payload string is ordinally
        /// unchanged. Bad JSON returns null without updating the cache, so every later call parses
        /// again.
        /// </summary>
        static DemoPostFxState DeserializePostFx(DemoTimelineKey key)
        {
            if (key == null)
                return null;
            string payload = key.Payload;
            if (string.IsNullOrEmpty(payload))
                return null;
            if (key.CachedPostFx != null && string.Equals(key.CachedPostFxPayload, payload, StringComparison.Ordinal))
                return key.CachedPostFx;
            try
            {
                key.CachedPostFx = JsonConvert.DeserializeObject<DemoPostFxState>(payload);
                key.CachedPostFxPayload = payload;
                return key.CachedPostFx;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same per-key cache rule as DeserializePostFx, keyed on the environment payload.
        /// </summary>
        static SPTVFXEnvironmentState DeserializeEnvironment(DemoTimelineKey key)
        {
            if (key == null || string.IsNullOrEmpty(key.Payload))
                return null;
            if (key.CachedEnvironment != null && string.Equals(key.CachedEnvironmentPayload, key.Payload, StringComparison.Ordinal))
                return key.CachedEnvironment;
            try
            {
                key.CachedEnvironment = JsonConvert.DeserializeObject<SPTVFXEnvironmentState>(key.Payload);
                key.CachedEnvironmentPayload = key.Payload;
                return key.CachedEnvironment;
            }
            catch
            {
                return null;
            }
        }

        void CycleEase()
        {
            ShowWorkspaceChoices(_timelineTrackInspectorWindow, Enum.GetNames(typeof(DemoEase)), name =>
                SetSelectedKeyEase((DemoEase)Enum.Parse(typeof(DemoEase), name)));
        }

        /// <summary>
        /// Indexes the track list directly, so _selectedTrack must be in range. The undo entry
        /// names a track index only for camera tracks and -1 for any other kind.
        /// </summary>
        void SetSelectedKeyEase(DemoEase ease)
        {
            DemoTimelineTrack track = _project.Tracks[_selectedTrack];
            DemoTimelineKey key = GetEditingTimelineKey(track);
            if (key == null)
            {
                RefreshAll("add a key before choosing easing");
                return;
            }
            if (key.Ease == ease)
                return;

            PushTimelineUndoState("Change Easing \"" + track.Name + "\"", true, track.Kind == DemoTrackKind.Camera ? _selectedTrack : -1);
            key.Ease = ease;
            MarkProjectEdited();
            if (track.Kind == DemoTrackKind.Camera)
                RefreshCameraPathControls("easing: " + key.Ease);
            else
                RefreshAll("easing: " + key.Ease);
        }

        /// <summary>
        /// Demos saved before promotion are written under this folder inside the BepInEx config
        /// path.
        /// </summary>
        string ProjectDirectory { get { return Path.Combine(Paths.ConfigPath, "SPTVFX", "Demos"); } }
        string ProjectsDirectory { get { return Path.Combine(Paths.ConfigPath, "SPTVFX", "Projects"); } }

        /// <summary>
        /// The revision lets a save that finishes later detect edits made during it. Min keeps an
        /// earlier deadline, so steady editing cannot delay autosave forever. For example, an edit
        /// at t=100 sets 120, and an edit at 115 computes min(120, 135) = 120. A deadline at or
        /// below zero counts as unset.
        /// </summary>
        void MarkProjectEdited()
        {
            _projectDirty = true;
            _projectEditRevision++;
            if (!string.IsNullOrEmpty(_activeProjectFilePath))
            {
                // Batch high-frequency slider/gizmo edits instead of writing every frame.
                _nextProjectAutosave = Mathf.Min(_nextProjectAutosave <= 0f ? float.MaxValue : _nextProjectAutosave, Time.unscaledTime + 20f);
            }
        }

        /// <summary>
        /// Skips while recording, saving, loading, exporting or switching workspaces, before the
        /// deadline, or during the back-off after a failure. The next deadline is set before the
        /// save starts.
        /// </summary>
        void UpdatePromotedProjectAutosave()
        {
            if (DriveRecording || _workspaceSwitchInProgress)
                return;
            if (!_projectDirty || string.IsNullOrEmpty(_activeProjectFilePath) ||
                _recording || _saveInProgress || _loadInProgress || _exporting ||
                Time.unscaledTime < _nextProjectAutosave || Time.unscaledTime < _projectAutosaveRetryAfter)
            {
                return;
            }
            _nextProjectAutosave = Time.unscaledTime + 20f;
            StartBackgroundSave("project autosave");
        }

        /// <summary>
        /// Refuses while recording, saving or loading, with no project, or when neither a promoted
        /// project nor an unsaved recording is open. A blank or "untitled_demo" name is replaced by
        /// a map-based default and sanitized, so the file name matches the stored name.
        /// </summary>
        bool StartBackgroundSave(string source)
        {
            if (_recording)
            {
                SetStatus("stop recording before saving the demo");
                return false;
            }
            if (_saveInProgress)
            {
                SetStatus("a demo save is already running in the background");
                return false;
            }
            if (_loadInProgress)
            {
                SetStatus("wait for the background demo load before saving");
                return false;
            }
            if (_project == null)
            {
                _lastValidationError = "project is null";
                SetStatus("save refused: " + _lastValidationError);
                return false;
            }
            bool editingPromotedProject = !string.IsNullOrEmpty(_activeProjectFilePath);
            if (!editingPromotedProject && !_unsavedRecordingProject)
            {
                SetStatus("promote this demo to a project before saving timeline or world edits");
                ShowDemoNotification("Promote the demo to a project before saving edits.", true);
                return false;
            }

            string projectName = _project.ProjectName;
            if (string.IsNullOrWhiteSpace(projectName) || projectName.Equals("untitled_demo", StringComparison.OrdinalIgnoreCase))
                projectName = BuildDefaultDemoName(_project.MapId);
            _project.ProjectName = Sanitize(projectName);

            string validation = "valid";
            // Only unpromoted recordings must pass replay validation; edits to a promoted project
            // skip it.
            if (!editingPromotedProject && !IsProjectReplayable(_project, out validation))
            {
                _lastValidationError = validation;
                string message = "save refused: " + validation;
                MELVERIOPlugin.Logger.LogError("SPTVFX " + message + " | " + GetProjectStats(_project));
                SetStatus(message);
                return false;
            }
            // Validation can pass while returning a message other than "valid"; that message is
            // logged as a warning.
            if (!editingPromotedProject && !validation.Equals("valid", StringComparison.Ordinal))
                MELVERIOPlugin.Logger.LogWarning("SPTVFX saving replayable project with warning: " + validation);

            Directory.CreateDirectory(editingPromotedProject ? Path.GetDirectoryName(_activeProjectFilePath) : ProjectDirectory);
            string savedPath = editingPromotedProject
                ? _activeProjectFilePath
                : Path.Combine(ProjectDirectory, _project.ProjectName + DemoFileExtension);
            // The snapshot is taken on the calling thread, so the worker writes a fixed copy of
            // the tracks while editing continues. If it fails, autosave waits 180 seconds before
            // trying again.
            SPTVFXDemoProject saveSnapshot;
            try
            {
                saveSnapshot = CreateEditorSaveSnapshot(_project);
            }
            catch (Exception error)
            {
                _projectAutosaveRetryAfter = Time.unscaledTime + 180f;
                DemoError("project save snapshot failed | " + ReplayMemoryStats(), error);
                ShowDemoNotification("Project save could not start: " + error.Message, true);
                return false;
            }
            MELVERIOPlugin.Logger.LogInfo("SPTVFX demo before save: " + GetProjectStats(_project, savedPath));
            DemoLog("background project save queued | source=" + source + " | " + GetProjectStats(_project, savedPath));

            // Autosave is recognized by this exact source string; silent saves skip status
            // messages and notifications.
            bool silentAutosave = string.Equals(source, "project autosave", StringComparison.Ordinal);
            _saveInProgress = true;
            _savingEditLayer = editingPromotedProject;
            UpdateReplayMemoryPolicy();
            _saveIsSilentAutosave = silentAutosave;
            // Records the revision at queue time. On success the dirty flag is cleared only if the
            // revision has not moved.
            _saveQueuedRevision = _projectEditRevision;
            if (!silentAutosave)
            {
                _lastOperationMessage = "saving " + (editingPromotedProject ? "project" : "demo") + " in background: " + _project.ProjectName;
                SetStatus(_lastOperationMessage + " (gameplay remains active)");
                RefreshRecordingStatsOnly(true);
            }
            // Held until RunBackgroundSave releases it after the worker finishes, whatever the
            // result.
            RetainRecordingStorage(saveSnapshot);
            RunBackgroundSave(saveSnapshot, savedPath, silentAutosave, editingPromotedProject);
            return true;
        }

        /// <summary>
        /// Tracks and keys get new lists and cloned entries, and the export settings are cloned.
        /// Actors, Frames, Events, Grenades and the other recorded lists are assigned by reference,
        /// so the snapshot shares them with the live project.
        /// </summary>
        static SPTVFXDemoProject CreateEditorSaveSnapshot(SPTVFXDemoProject source)
        {
            if (source == null)
                return null;
            var copy = new SPTVFXDemoProject
            {
                FormatVersion = source.FormatVersion,
                ProjectName = source.ProjectName,
                MapId = source.MapId,
                PrimaryActorId = source.PrimaryActorId,
                CreatedUtc = source.CreatedUtc,
                Duration = source.Duration,
                SampleRate = source.SampleRate,
                PrimaryActorSampleRate = source.PrimaryActorSampleRate,
                PrimaryWeaponSampleRate = source.PrimaryWeaponSampleRate,
                SparseWorldState = source.SparseWorldState,
                Actors = source.Actors,
                PoseActors = PoseActorData.Copy(source.PoseActors),
                Grenades = source.Grenades,
                Frames = source.Frames,
                PrimaryActorFrames = source.PrimaryActorFrames,
                PrimaryWeaponFrames = source.PrimaryWeaponFrames,
                Events = source.Events,
                Tracks = new List<DemoTimelineTrack>(),
                Export = CloneExportSettings(source.Export)
            };
            // Null tracks and null keys are skipped, so the snapshot can hold fewer entries than
            // the source.
            if (source.Tracks == null)
                return copy;
            foreach (DemoTimelineTrack track in source.Tracks)
            {
                if (track == null)
                    continue;
                var trackCopy = new DemoTimelineTrack
                {
                    Name = track.Name,
                    Kind = track.Kind,
                    Enabled = track.Enabled,
                    TargetKey = track.TargetKey,
                    TargetPath = track.TargetPath,
                    TargetName = track.TargetName,
                    TargetIsLight = track.TargetIsLight,
                    SmoothMotionPath = track.SmoothMotionPath,
                    CameraPath = track.CameraPath,
                    OrientToMotionPath = track.OrientToMotionPath,
                    MotionRotationOffset = track.MotionRotationOffset,
                    MotionBank = track.MotionBank,
                    ShowMotionPath = track.ShowMotionPath,
                    ActorAttachment = track.ActorAttachment?.Copy(),
                    Route = track.Route?.Copy(),
                    Drive = track.Drive?.Copy(true),
                    Keys = new List<DemoTimelineKey>()
                };
                if (track.Keys != null)
                    foreach (DemoTimelineKey key in track.Keys)
                        if (key != null)
                            trackCopy.Keys.Add(CloneTimelineKey(key));
                copy.Tracks.Add(trackCopy);
            }
            return copy;
        }

        /// <summary>
        /// A null source yields default settings, so the snapshot always has export settings.
        /// </summary>
        static DemoExportSettings CloneExportSettings(DemoExportSettings source)
        {
            if (source == null)
                return new DemoExportSettings();
            return new DemoExportSettings
            {
                Width = source.Width,
                Height = source.Height,
                FrameRate = source.FrameRate,
                Codec = source.Codec,
                Crf = source.Crf,
                Preset = source.Preset,
                Quality = source.Quality,
                OutputName = source.OutputName,
                StartTime = source.StartTime,
                EndTime = source.EndTime,
                IncludeAudio = source.IncludeAudio,
                TimeScale = source.TimeScale
            };
        }

        /// <summary>
        /// Runs the chosen worker on a long-running task and handles the result after the await.
        /// Exceptions that escape the worker become a failure result, so the flags below are always
        /// reset.
        /// </summary>
        async void RunBackgroundSave(SPTVFXDemoProject saveSnapshot, string savedPath, bool silentAutosave, bool editLayer)
        {
            DemoSaveResult result;
            try
            {
                result = await System.Threading.Tasks.Task.Factory.StartNew(
                    () => editLayer ? SaveProjectEditsWorker(saveSnapshot, savedPath) : SaveProjectWorker(saveSnapshot, savedPath),
                    System.Threading.CancellationToken.None,
                    System.Threading.Tasks.TaskCreationOptions.LongRunning,
                    System.Threading.Tasks.TaskScheduler.Default);
            }
            catch (Exception error)
            {
                result = new DemoSaveResult
                {
                    Success = false,
                    Path = savedPath,
                    Error = error.GetType().Name + ": " + error.Message,
                    ErrorDetails = error.ToString()
                };
            }
            // Storage and the in-progress flags are released before the result is handled, so a
            // new save can start even after a failure.
            ReleaseRecordingStorage(saveSnapshot);
            _saveInProgress = false;
            _savingEditLayer = false;
            _saveIsSilentAutosave = false;
            UpdateReplayMemoryPolicy();
            if (!_recording)
                RestoreActorAnimationCulling();
            if (result.Success)
            {
                // An unpromoted demo's saved file becomes its source path and is no longer marked
                // unsaved. For a promoted project, dirty is cleared only when no edit happened
                // during the save. For example, a save queued at revision 7 with edits up to 9
                // stays dirty, and autosave runs again 20 seconds later.
                if (string.IsNullOrEmpty(_activeProjectFilePath))
                {
                    _loadedSourceDemoPath = result.Path;
                    _unsavedRecordingProject = false;
                }
                else
                {
                    if (_projectEditRevision == _saveQueuedRevision)
                        _projectDirty = false;
                    TouchActiveProjectManifest();
                    _nextProjectAutosave = Time.unscaledTime + 20f;
                }
                _lastValidationError = string.Empty;
                _projectAutosaveRetryAfter = 0f;
                if (!_recording && _hostMode == DemoHostMode.None)
                    _demoState = DemoModeState.Loaded;
                MELVERIOPlugin.Logger.LogInfo("SPTVFX " + result.Message + " | path=" + result.Path);
                DemoLog("background project save verified | " + result.Message + " | path=" + result.Path + " | " + result.MemoryStats);
                if (!silentAutosave)
                {
                    _lastOperationMessage = result.Message;
                    ShowDemoNotification((string.IsNullOrEmpty(_activeProjectFilePath) ? "Demo saved: " : "Project saved: ") + Path.GetFileName(result.Path), false);
                    if (string.IsNullOrEmpty(_activeProjectFilePath))
                        RefreshDemoList(result.Path);
                    else
                        RefreshProjectList(result.Path);
                    SetStatus(result.Message);
                }
            }
            else
            {
                _lastValidationError = result.Error;
                _lastOperationMessage = "background save failed: " + result.Error;
                // A failed save holds off autosave for 180 seconds.
                _projectAutosaveRetryAfter = Time.unscaledTime + 180f;
                DemoError("background demo save failed | path=" + savedPath + " | " + result.Error + " | " + result.MemoryStats + "\n" + result.ErrorDetails, null);
                ShowDemoNotification("Demo save failed: " + result.Error, true);
                SetStatus(_lastOperationMessage);
            }
            // A successful silent autosave leaves the recording stats alone; every other outcome
            // refreshes them.
            if (!silentAutosave || !result.Success)
                RefreshRecordingStatsOnly(true);
        }

        /// <summary>
        /// Writes to a unique sibling temp file, checks it against the expected bytes, commits it
        /// over the target, then writes the metadata sidecar. The phase names the failing step in
        /// the error, such as "verify: IOException: ...". A metadata failure reports failure even
        /// though the target was already replaced.
        /// </summary>
        DemoSaveResult SaveProjectWorker(SPTVFXDemoProject saveSnapshot, string savedPath)
        {
            string validation;
            // The 32-hex-digit GUID gives each save its own temp name next to the target.
            string temporaryPath = savedPath + "." + Guid.NewGuid().ToString("N") + ".saving";
            string phase = "write";
            string before = ReplayMemoryStats();
            try
            {
                byte[] expectedBytes = WriteProject(temporaryPath, saveSnapshot);
                // The size is read from the temp file on disk and used only in the success
                // message.
                long byteLength = new FileInfo(temporaryPath).Length;
                phase = "verify";
                if (!VerifyWrittenProjectFile(temporaryPath, saveSnapshot, expectedBytes, out validation))
                {
                    return new DemoSaveResult
                    {
                        Success = false,
                        Path = savedPath,
                        Error = "save verification failed: " + validation,
                        MemoryStats = "before: " + before + " | after: " + ReplayMemoryStats()
                    };
                }
                // Keep the previous target until the full replacement has been written and verified.
                phase = "commit";
                DemoAtomicFile.Commit(temporaryPath, savedPath);
                phase = "metadata";
                WriteDemoMetadataSidecar(savedPath, saveSnapshot);
                string message = "saved valid demo: " + saveSnapshot.ProjectName +
                                 " | " + saveSnapshot.MapId +
                                 " | " + saveSnapshot.Duration.ToString("0.0") +
                                 "s | " + (saveSnapshot.Frames?.Count ?? 0) +
                                 " frames | " + (saveSnapshot.Actors?.Count ?? 0) +
                                 " actors | profiles " + GetProfileCaptureCount(saveSnapshot) + "/" + (saveSnapshot.Actors?.Count ?? 0) +
                                 " | " + FormatFileSize(byteLength);
                return new DemoSaveResult { Success = true, Path = savedPath, Message = message, MemoryStats = "before: " + before + " | after: " + ReplayMemoryStats() };
            }
            catch (Exception error)
            {
                return new DemoSaveResult
                {
                    Success = false,
                    Path = savedPath,
                    Error = phase + ": " + error.GetType().Name + ": " + error.Message,
                    ErrorDetails = error.ToString(),
                    MemoryStats = "before: " + before + " | after: " + ReplayMemoryStats()
                };
            }
            finally
            {
                // Removes a leftover temp file on every path, and ignores errors so cleanup cannot
                // hide the result.
                try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            }
        }
    }
}
