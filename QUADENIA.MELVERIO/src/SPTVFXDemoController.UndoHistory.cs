/*
 * Exposes the editor controller's singleton to other editor parts through static members and keeps
 * the timeline's undo and redo stacks. Each undo entry is a JSON snapshot of either every track
 * plus pose actors, or one camera track, along with the selection and object-timeline view at that
 * moment. Entries carry numbers from a shared increasing counter, so the unified undo and redo can
 * compare the newest timeline entry with the world editor's entry and act on whichever edit is
 * more recent. Stacks are capped by entry count and by an estimated memory budget. Awake builds
 * the UI and records whether replay sessions may start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.Animations;
using EFT.Animations.NewRecoil;
using EFT.Camera;
using EFT.Counters;
using EFT.Custom;
using EFT.Interactive;
using EFT.NextObservedPlayer;
using EFT.Sound;
using EFT.UI;
using EFT.UI.ScreenEffects;
using EFT.Visual;
using JetBrains.Annotations;
using Newtonsoft.Json;
using QUADENIA.MELVERIO.Patches;
using SPT.Reflection.Patching;
using Systems.Effects;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// True only when the singleton exists and an active project file path is set;
        /// ActiveProjectDirectory uses the same test and otherwise returns an empty string.
        /// </summary>
        public static bool CurrentWorkspaceIsProject { get { return _instance != null && !string.IsNullOrEmpty(_instance._activeProjectFilePath); } }
        public static string ActiveProjectDirectory { get { return _instance != null && !string.IsNullOrEmpty(_instance._activeProjectFilePath) ? Path.GetDirectoryName(_instance._activeProjectFilePath) : string.Empty; } }
        public static string CurrentProjectMapId { get { return _instance?._project?.MapId ?? string.Empty; } }
        /// <summary>
        /// Does nothing unless a project manifest path is active, so edits made outside a project
        /// leave no manifest change.
        /// </summary>
        public static void NotifyProjectAssetEdited()
        {
            if (_instance == null || string.IsNullOrEmpty(_instance._activeProjectManifestPath))
                return;
            _instance.TouchActiveProjectManifest();
        }

        public static void AddSelectedWorldObjectKey()
        {
            _instance?.AddWorldObjectKeyAtPlayhead(false);
        }

        /// <summary>
        /// Pre-increments a static counter, so each call returns a value one higher than the last.
        /// Timeline entries take their Sequence from here, and PerformUnifiedUndo and
        /// PerformUnifiedRedo order them against the world editor's UndoSequence and RedoSequence.
        /// </summary>
        internal static long NextEditorHistorySequence()
        {
            return ++_editorHistorySequence;
        }

        /// <summary>
        /// True only during the frame whose Time.frameCount was stored when a shortcut was
        /// consumed; it turns false on the next frame without any reset.
        /// </summary>
        internal static bool EditorShortcutConsumedThisFrame
        {
            get { return _editorShortcutConsumedFrame == Time.frameCount; }
        }

        /// <summary>
        /// Called when the world editor records an edit, mirroring PushTimelineUndoState clearing
        /// the world editor's redo, so neither redo stack can replay over a newer edit.
        /// </summary>
        internal static void ClearTimelineRedoHistoryFromExternalEdit()
        {
            _instance?._timelineRedoHistory.Clear();
        }

        /// <summary>
        /// Returns an empty string when there is no instance, project or track list, and otherwise
        /// serializes tracks together with pose actors.
        /// </summary>
        internal static string CaptureTimelineHistoryJson()
        {
            return _instance?._project?.Tracks == null
                ? string.Empty
                : PoseActorData.SerializeHistory(_instance._project.Tracks, _instance._project.PoseActors);
        }

        /// <summary>
        /// Returns false for a missing instance or project, empty JSON, a snapshot with no tracks,
        /// or any exception, which is logged. Both validation calls run before the project is
        /// changed, so a validation throw leaves the current tracks in place.
        /// </summary>
        internal static bool RestoreTimelineHistoryJson(string tracksJson)
        {
            if (_instance == null || _instance._project == null || String.IsNullOrEmpty(tracksJson))
                return false;
            try
            {
                DemoAuthoringHistory historySnapshot = PoseActorData.ReadHistory(tracksJson);
                List<DemoTimelineTrack> restoredTracks = historySnapshot?.Tracks;
                if (restoredTracks == null)
                    return false;
                PoseActorData.Validate(historySnapshot.PoseActors, _instance._project.Actors);
                // A snapshot without pose actors has its tracks checked against the project's
                // current pose actors, which are then kept.
                PoseActorData.ValidateTracks(historySnapshot.PoseActors ?? _instance._project.PoseActors, restoredTracks);
                // Pose editing and route rigs are reset before the track list is swapped, while
                // the old tracks are still in place.
                _instance.EndPoseBaseEdit();
                _instance.RestoreActorPoseBase();
                _instance.ResetInactiveRouteRigs(true);

                _instance._project.Tracks = restoredTracks;
                if (historySnapshot.PoseActors != null)
                    _instance._project.PoseActors = historySnapshot.PoseActors;
                _instance._poseVisualsDirty = true;
                _instance._workspaceSceneStamp = Int32.MinValue;
                _instance._poseDirty = false;
                _instance._poseDraft = null;
                _instance.ReconcilePoseActorVisuals();
                _instance.EnsureTracks(false);
                // Keeps the selection inside the restored list. For example, selection 4 with
                // three restored tracks becomes 2. With zero tracks, Mathf.Clamp(x, 0, -1) gives
                // -1.
                _instance._selectedTrack = Mathf.Clamp(_instance._selectedTrack, 0, _instance._project.Tracks.Count - 1);
                _instance._selectedKey = null;
                _instance._selectedKeyTrack = null;
                _instance.MarkProjectEdited();
                _instance.ApplyTimeline();
                _instance.RefreshAll();
                return true;
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogError("SPTVFX timeline history restore failed: " + exception);
                return false;
            }
        }

        /// <summary>
        /// Returns -1 when there are no tracks. A sequence number is consumed even when the new
        /// snapshot equals the top entry and is not added, and that number is still returned. With
        /// clearRedo, both the timeline and world editor redo stacks are emptied. A non-negative
        /// editedTrack stores only that track's JSON instead of the whole timeline.
        /// </summary>
        long PushTimelineUndoState(string actionDescription, bool clearRedo = true, int editedTrack = -1)
        {
            if (_project?.Tracks == null)
                return -1L;

            // The snapshot is taken before the edit is applied, so undo returns to this state.
            TimelineHistoryState state = CaptureTimelineHistoryState(actionDescription, NextEditorHistorySequence(), editedTrack);
            if (_timelineUndoHistory.Count == 0 || !TimelineHistoryStatesEqual(_timelineUndoHistory[_timelineUndoHistory.Count - 1], state))
            {
                _timelineUndoHistory.Add(state);
                TrimTimelineHistory(_timelineUndoHistory);
            }

            if (clearRedo)
            {
                _timelineRedoHistory.Clear();
                SPTVFXWorldEditorController.ClearRedoHistoryFromExternalEdit();
            }

            return state.Sequence;
        }

        /// <summary>
        /// The selected track is captured only when _selectedTrack is in range. If Tracks is null,
        /// the lifted comparison is false and track stays null. A non-negative editedTrack must be
        /// a valid index, because it is read from _project.Tracks directly.
        /// </summary>
        TimelineHistoryState CaptureTimelineHistoryState(string actionDescription, long sequence, int editedTrack = -1)
        {
            DemoTimelineTrack track = _selectedTrack >= 0 && _selectedTrack < _project?.Tracks?.Count
                ? _project.Tracks[_selectedTrack]
                : null;
            // The key counts as selected only if it is still in its track's key list, so a key
            // that was deleted does not survive into history.
            bool hadKey = _selectedKey != null && _selectedKeyTrack != null && _selectedKeyTrack.Keys != null && _selectedKeyTrack.Keys.Contains(_selectedKey);
            return new TimelineHistoryState
            {
                TracksJson = editedTrack >= 0
                    ? JsonConvert.SerializeObject(_project.Tracks[editedTrack])
                    : CaptureTimelineHistoryJson(),
                SelectedKeys = CaptureTimelineSelectionIndices(),
                EditedTrack = editedTrack,
                EditedTrackName = editedTrack >= 0 ? _project.Tracks[editedTrack].Name : null,
                SelectedTrack = _selectedTrack,
                SelectedTrackName = track?.Name ?? String.Empty,
                SelectedTrackKind = track?.Kind ?? default(DemoTrackKind),
                SelectedTargetKey = track?.TargetKey ?? String.Empty,
                SelectedTargetIsLight = track != null && track.TargetIsLight,
                HadSelectedKey = hadKey,
                SelectedKeyTime = hadKey ? _selectedKey.Time : 0f,
                ObjectTimelineView = _objectTimelineView,
                ObjectTimelinePage = _objectTimelinePage,
                ActionDescription = actionDescription ?? "Timeline Edit",
                Sequence = sequence
            };
        }

        /// <summary>
        /// Peeks at the top entry first. A single-track entry whose camera track can no longer be
        /// found by name returns false and leaves both stacks unchanged. Otherwise the current
        /// state is saved on the redo stack under the same description and sequence before
        /// restoring, so a later redo returns here and keeps its ordering against world editor
        /// entries.
        /// </summary>
        bool ApplyTimelineUndo()
        {
            if (_timelineUndoHistory.Count == 0)
            {
                return false;
            }

            TimelineHistoryState state = _timelineUndoHistory[_timelineUndoHistory.Count - 1];
            int editedIndex = ResolveEditedHistoryTrack(state);
            if (state.EditedTrack >= 0 && editedIndex < 0)
                return false;
            _timelineUndoHistory.RemoveAt(_timelineUndoHistory.Count - 1);
            // Passing the resolved index makes the redo entry a single-track snapshot exactly when
            // the undone entry was one.
            _timelineRedoHistory.Add(CaptureTimelineHistoryState(state.ActionDescription, state.Sequence, editedIndex));
            TrimTimelineHistory(_timelineRedoHistory);
            return RestoreTimelineHistoryState(state, "Undo: " + state.ActionDescription);
        }

        /// <summary>
        /// Mirror of ApplyTimelineUndo with the stacks swapped. The displaced state goes onto the
        /// undo stack with the redone entry's sequence number.
        /// </summary>
        bool ApplyTimelineRedo()
        {
            if (_timelineRedoHistory.Count == 0)
            {
                return false;
            }

            TimelineHistoryState state = _timelineRedoHistory[_timelineRedoHistory.Count - 1];
            int editedIndex = ResolveEditedHistoryTrack(state);
            if (state.EditedTrack >= 0 && editedIndex < 0)
                return false;
            _timelineRedoHistory.RemoveAt(_timelineRedoHistory.Count - 1);
            _timelineUndoHistory.Add(CaptureTimelineHistoryState(state.ActionDescription, state.Sequence, editedIndex));
            TrimTimelineHistory(_timelineUndoHistory);
            return RestoreTimelineHistoryState(state, "Redo: " + state.ActionDescription);
        }

        /// <summary>
        /// A single-track entry replaces one track by index and then does a light refresh. A full
        /// entry goes through RestoreTimelineHistoryJson and then re-applies the replay frame,
        /// camera rig and previews. Both paths then restore the object-timeline view, match the
        /// selected track by identity, and choose the key nearest the saved time.
        /// </summary>
        bool RestoreTimelineHistoryState(TimelineHistoryState history, string message)
        {
            if (history == null)
            {
                return false;
            }

            if (history.EditedTrack >= 0)
            {
                int index = ResolveEditedHistoryTrack(history);
                if (index < 0)
                    return false;
                // A null deserialization result fails here, before the track list is touched.
                DemoTimelineTrack editedTrack = JsonConvert.DeserializeObject<DemoTimelineTrack>(history.TracksJson);
                if (editedTrack == null)
                    return false;
                _project.Tracks[index] = editedTrack;
                MarkProjectEdited();
            }
            else if (!RestoreTimelineHistoryJson(history.TracksJson))
            {
                return false;
            }

            _objectTimelineView = history.ObjectTimelineView;
            _objectTimelinePage = history.ObjectTimelinePage;
            DemoTimelineTrack selectedTrack = FindHistoryTrack(history);
            // If the saved track is no longer found, the old index is clamped into the current
            // list instead.
            _selectedTrack = selectedTrack != null
                ? _project.Tracks.IndexOf(selectedTrack)
                : Mathf.Clamp(history.SelectedTrack, 0, _project.Tracks.Count - 1);
            _selectedKey = null;
            _selectedKeyTrack = null;
            if (history.HadSelectedKey && selectedTrack?.Keys != null && selectedTrack.Keys.Count > 0)
            {
                // Picks the key closest in time to the saved one. With keys at 1.0, 2.5 and 4.0
                // and a saved time of 2.4, the differences are 1.4, 0.1 and 1.6, so 2.5 is chosen.
                // OrderBy is stable, so on a tie the earlier key in list order wins.
                _selectedKey = selectedTrack.Keys
                    .OrderBy(key => Mathf.Abs(key.Time - history.SelectedKeyTime))
                    .FirstOrDefault();
                _selectedKeyTrack = selectedTrack;
            }

            // A single-track restore returns here and skips the previews, replay frame and
            // camera-rig rebuild that a full restore performs below.
            if (history.EditedTrack >= 0)
            {
                RestoreTimelineSelectionIndices(history.SelectedKeys);
                RefreshCameraPathControls(message);
                ShowEditorNotification(message + ".");
                return true;
            }

            // Previews and the unkeyed pose draft are discarded so they do not remain over the
            // restored tracks.
            ClearCameraRigPreview();
            ClearWorldObjectAnimationPreview();
            _poseDirty = false;
            _poseDraft = null;
            RestoreTimelineSelectionIndices(history.SelectedKeys);
            ApplyReplayWorldFrame();
            ApplyTimeline();
            _cameraRigRuntimeInitialized = false;
            ApplyCameraRig(Camera.main);
            SyncCameraRigDraftToPlayhead();
            RefreshAll(message);
            ShowEditorNotification(message + ".");
            return true;
        }

        /// <summary>
        /// Returns null when there is no track list or no history. World-object and actor-pose
        /// tracks with a target key are matched on kind, light flag and ordinal target key. All
        /// other cases are matched on kind and ordinal name. The first match wins in both branches.
        /// </summary>
        DemoTimelineTrack FindHistoryTrack(TimelineHistoryState history)
        {
            if (_project?.Tracks == null || history == null)
            {
                return null;
            }

            // Object/pose tracks are identified by target plus kind.
            if (history.SelectedTrackKind == DemoTrackKind.WorldObject ||
                history.SelectedTrackKind == DemoTrackKind.ActorPose)
            {
                if (!string.IsNullOrEmpty(history.SelectedTargetKey))
                {
                    return _project.Tracks.FirstOrDefault(track =>
                        track != null &&
                        track.Kind == history.SelectedTrackKind &&
                        track.TargetIsLight == history.SelectedTargetIsLight &&
                        String.Equals(track.TargetKey, history.SelectedTargetKey, StringComparison.Ordinal));
                }
            }

            return _project.Tracks.FirstOrDefault(track => track != null &&
                track.Kind == history.SelectedTrackKind &&
                String.Equals(track.Name, history.SelectedTrackName, StringComparison.Ordinal));
        }

        /// <summary>
        /// Only Camera tracks are searched, matched by name, so a snapshot stays valid when tracks
        /// are reordered. The first camera track with that name is used. Full snapshots return -1.
        /// </summary>
        int ResolveEditedHistoryTrack(TimelineHistoryState history)
        {
            return history.EditedTrack >= 0
                ? _project.Tracks.FindIndex(track => track.Kind == DemoTrackKind.Camera && track.Name == history.EditedTrackName)
                : -1;
        }

        /// <summary>
        /// Compares the top timeline sequence with the world editor's. For example, timeline 12
        /// against world 9 undoes the timeline, and equal values also go to the timeline. When both
        /// are -1, nothing is undone. If the timeline undo is chosen and returns false, the world
        /// editor is not tried.
        /// </summary>
        void PerformUnifiedUndo()
        {
            // A dirty pose draft owns the pose inspector, not the timeline.
            if (_poseDirty && _activeContextInspector == _actorPoseInspector)
            {
                DiscardActorPosePreview();
                ShowEditorNotification("Undo: Discard unkeyed actor pose preview.");
                return;
            }
            long timelineSequence = _timelineUndoHistory.Count > 0
                ? _timelineUndoHistory[_timelineUndoHistory.Count - 1].Sequence
                : -1L;
            long worldSequence = SPTVFXWorldEditorController.UndoSequence;
            bool undone = timelineSequence >= worldSequence && timelineSequence >= 0
                ? ApplyTimelineUndo()
                : (worldSequence >= 0 && SPTVFXWorldEditorController.Undo());
            if (!undone)
            {
                ShowEditorNotification("Nothing to undo.");
            }
        }

        /// <summary>
        /// The redo entry with the lower sequence is redone first, because it was undone last. For
        /// example, after undoing timeline 7 and then world 5, the redo tops are 7 and 5, so world
        /// 5 is redone first. An empty stack, or a negative world RedoSequence, is treated as
        /// Int64.MaxValue.
        /// </summary>
        void PerformUnifiedRedo()
        {
            long timelineSequence = _timelineRedoHistory.Count > 0
                ? _timelineRedoHistory[_timelineRedoHistory.Count - 1].Sequence
                : Int64.MaxValue;
            long worldSequence = SPTVFXWorldEditorController.RedoSequence >= 0
                ? SPTVFXWorldEditorController.RedoSequence
                : Int64.MaxValue;
            bool redone = timelineSequence <= worldSequence && timelineSequence != Int64.MaxValue
                ? ApplyTimelineRedo()
                : (worldSequence != Int64.MaxValue && SPTVFXWorldEditorController.Redo());
            if (!redone)
            {
                ShowEditorNotification("Nothing to redo.");
            }
        }

        /// <summary>
        /// Entries whose EditedTrack differs never compare equal, so a single-track snapshot and a
        /// full snapshot are always stored separately even when they describe the same state.
        /// </summary>
        static bool TimelineHistoryStatesEqual(TimelineHistoryState left, TimelineHistoryState right)
        {
            // Selected key and active editor tab are still restored, but they do not create a new undoable edit.
            return left != null && right != null &&
                   left.EditedTrack == right.EditedTrack &&
                   String.Equals(left.TracksJson, right.TracksJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// The count cap is applied first, dropping the oldest entries. Then sizes are summed from
        /// the newest entry backwards, counting each JSON character as two. Once the total passes
        /// 16×1024×1024, that entry and every older one are removed. The newest entry is always
        /// kept. For example, three entries of 6M characters each count 12M, then 24M at the second
        /// newest, so only the newest remains.
        /// </summary>
        static void TrimTimelineHistory(List<TimelineHistoryState> history)
        {
            if (history.Count > MaximumTimelineHistoryStates)
            {
                history.RemoveRange(0, history.Count - MaximumTimelineHistoryStates);
            }

            const long maximumHistoryCharacters = 16L * 1024L * 1024L;
            long retainedCharacters = 0L;
            for (int index = history.Count - 1; index >= 0; index--)
            {
                retainedCharacters += (long)(history[index].TracksJson?.Length ?? 0) * 2L;
                if (retainedCharacters > maximumHistoryCharacters && index < history.Count - 1)
                {
                    history.RemoveRange(0, index + 1);
                    break;
                }
            }
        }

        /// <summary>
        /// Clears only the timeline stacks and key selection. The world editor's history is left as
        /// it is.
        /// </summary>
        void ClearTimelineHistory()
        {
            _timelineUndoHistory.Clear();
            _timelineRedoHistory.Clear();
            _selectedKey = null;
            _selectedKeyTrack = null;
        }

        /// <summary>
        /// Checks for a route waypoint commit first, then a parked car placement. The first one
        /// that reports true stops the chain. Only when neither applies is the world-object
        /// animation preview marked.
        /// </summary>
        public static void NotifyWorldObjectTransformCommitted()
        {
            // The inspector's values follow the committed transform, as after its own steps.
            _instance?.UpdateWorldEditorInspector();
            if (_instance?.CommitRouteWaypointEdit() == true)
            {
                return;
            }
            if (_instance?.CommitParkedCarPlacement() == true)
            {
                return;
            }

            _instance?.MarkWorldObjectAnimationPreview();
        }

        public static void MigrateWorldObjectTrackTarget(string oldKey, string newKey, string path, string name)
        {
            _instance?.MigrateWorldObjectTracks(oldKey, newKey, path, name);
        }

        public static void RemoveWorldObjectAnimationTracks(string key, bool isLight)
        {
            _instance?.RemoveWorldObjectTracks(key, isLight, false, false);
        }

        /// <summary>
        /// Does nothing until the replay world is ready, so the timeline is not applied to a scene
        /// that has not been loaded.
        /// </summary>
        public static void RefreshWorldObjectAnimationAtPlayhead()
        {
            if (_instance?._project == null || !_instance._replayWorldReady)
            {
                return;
            }

            _instance.ApplyTimeline();
        }

        /// <summary>
        /// True only inside a project with the replay world ready, when an enabled world-object
        /// track with the same ordinal key and light flag has at least one key.
        /// </summary>
        public static bool IsWorldObjectAnimationActive(string key, bool isLight)
        {
            return _instance?._project?.Tracks != null &&
                   _instance._replayWorldReady &&
                   CurrentWorkspaceIsProject &&
                   !string.IsNullOrEmpty(key) &&
                   _instance._project.Tracks.Any(track => track != null &&
                                                 track.Enabled &&
                                                 track.Kind == DemoTrackKind.WorldObject &&
                                                 track.TargetIsLight == isLight &&
                                                 string.Equals(track.TargetKey, key, StringComparison.Ordinal) &&
                                                 track.Keys != null &&
                                                 track.Keys.Count > 0);
        }

        public static DemoTimelineTrack SelectedWorldObjectMotionTrack
        {
            get { return _instance?.GetSelectedWorldObjectAnimationTrack(); }
        }

        /// <summary>
        /// Returns the selected key only when its track is, by reference, the selected world-object
        /// animation track. Otherwise it returns null.
        /// </summary>
        public static DemoTimelineKey SelectedWorldObjectMotionKey
        {
            get { return _instance != null && ReferenceEquals(_instance._selectedKeyTrack, _instance.GetSelectedWorldObjectAnimationTrack()) ? _instance._selectedKey : null; }
        }

        /// <summary>
        /// On false, the outputs keep the defaults set here. Only the first enabled light track
        /// with keys for this id is used. Enabled, preset and seed come from the left key until the
        /// segment reaches 1, then from the right key. Amount and speed are interpolated with the
        /// eased weight, so amounts 0.2 and 0.6 at weight 0.5 give 0.4. LerpUnclamped lets a weight
        /// outside 0 to 1 overshoot.
        /// </summary>
        public static bool TryEvaluateLightFlickerAtPlayhead(string lightId, out bool enabled, out string preset, out float amount, out float speed, out int seed)
        {
            enabled = false;
            preset = "Fluorescent";
            amount = 0f;
            speed = 1f;
            seed = 1;
            if (_instance?._project?.Tracks == null || String.IsNullOrEmpty(lightId)) return false;
            DemoTimelineTrack track = _instance._project.Tracks.FirstOrDefault(value =>
                value != null && value.Enabled && value.Kind == DemoTrackKind.WorldObject &&
                value.TargetIsLight && String.Equals(value.TargetKey, lightId, StringComparison.Ordinal) &&
                value.Keys != null && value.Keys.Count > 0);
            if (track == null) return false;
            FindKeys(track, _instance._playhead, out DemoTimelineKey left, out DemoTimelineKey right, out float segment);
            float weight = EvaluateEase(left, segment);
            bool exactRight = segment >= 1f;
            enabled = exactRight ? right.LightFlickerEnabled : left.LightFlickerEnabled;
            preset = exactRight ? right.LightFlickerPreset : left.LightFlickerPreset;
            amount = Mathf.LerpUnclamped(left.LightFlickerAmount, right.LightFlickerAmount, weight);
            speed = Mathf.LerpUnclamped(left.LightFlickerSpeed, right.LightFlickerSpeed, weight);
            seed = exactRight ? right.LightFlickerSeed : left.LightFlickerSeed;
            return true;
        }

        /// <summary>
        /// Returns false unless the key belongs to the selected world-object animation track. It
        /// switches to the object view and seeks the playhead to the key.
        /// </summary>
        public static bool SelectWorldObjectMotionKey(DemoTimelineKey key)
        {
            if (_instance == null || key == null) return false;
            DemoTimelineTrack track = _instance.GetSelectedWorldObjectAnimationTrack();
            if (track?.Keys == null || !track.Keys.Contains(key)) return false;
            _instance._objectTimelineView = true;
            _instance._selectedTrack = _instance._project.Tracks.IndexOf(track);
            _instance._selectedKeyTrack = track;
            _instance._selectedKey = key;
            int page = _instance.GetWorldObjectAnimationTracks().IndexOf(track);
            // Shows four tracks per page, so the track at list index 9 is on page 2.
            if (page >= 0) _instance._objectTimelinePage = page / 4;
            _instance.Seek(key.Time);
            _instance.RefreshAll("motion key selected at " + FormatTime(key.Time));
            return true;
        }

        public static Vector3 EvaluateWorldObjectMotionPosition(DemoTimelineTrack track, float time)
        {
            // Returns Vector3.zero for a null track or a track with no keys, before FindKeys is
            // called.
            if (track?.Keys == null || track.Keys.Count == 0) return Vector3.zero;
            FindKeys(track, time, out DemoTimelineKey left, out DemoTimelineKey right, out float segment);
            return EvaluateMotionPosition(track, left, right, EvaluateEase(left, segment));
        }

        public static void NotifyWorldObjectSelectionChanged()
        {
            if (_instance == null)
            {
                return;
            }

            _instance.SyncSceneSelectionFromWorld();
            string objectKey = SPTVFXWorldEditorController.SelectedAnimationKey;
            bool isLight = SPTVFXWorldEditorController.SelectedAnimationIsLight;
            _instance.CancelCameraNavigation(false);
            _instance._cameraNavigationWorldSelection = true;
            // The current preview is cleared only when the newly selected object differs by key or
            // by light flag. Reselecting the same object keeps its preview.
            if (!string.IsNullOrEmpty(_instance._worldObjectPreviewKey) &&
                (!string.Equals(_instance._worldObjectPreviewKey, objectKey, StringComparison.Ordinal) ||
                 _instance._worldObjectPreviewIsLight != isLight))
            {
                _instance.ClearWorldObjectAnimationPreview();
            }
            _instance.RefreshWorldObjectSelectionTrack();
            // The world inspector is opened only when the window is open, the world editor is in
            // edit mode and an object is actually selected.
            if (IsOpen && SPTVFXWorldEditorController.IsEditMode && !string.IsNullOrEmpty(objectKey))
            {
                _instance.ShowContextInspector(_instance._worldEditorInspector);
                _instance.UpdateWorldEditorInspector();
            }
        }

        public static void ShowEditorNotification(string message, bool warning = false)
        {
            ShowDemoNotification(message, warning);
        }

        /// <summary>
        /// A session can start only when all three conditions hold. A missing loading overlay
        /// blocks it, because replay launches display that overlay.
        /// </summary>
        internal static bool CanStartReplaySession(bool initialized, bool workspaceReady, bool loadingOverlayPresent)
        {
            return initialized && workspaceReady && loadingOverlayPresent;
        }

        /// <summary>
        /// On failure, the message is both logged and shown as a warning notification, and the
        /// caller is expected to abort the launch.
        /// </summary>
        bool RequireEditorReady()
        {
            bool ready = CanStartReplaySession(_editorInitialized, _workspaceReady, _demoLoadingObject != null);
            if (!ready)
                DemoWarn("Replay UI did not initialize. Restart Tarkov and check the SPTVFX log. No replay session was started.");
            if (!ready)
                ShowDemoNotification("Replay UI did not initialize. Restart Tarkov and check the SPTVFX log. No replay session was started.", true);
            return ready;
        }

        /// <summary>
        /// On failure, clears the pending auto-play and hides the loading overlay before reporting,
        /// so a rejected launch does not leave the overlay on screen or play later.
        /// </summary>
        bool RequireReplayHostHealthProtection()
        {
            if (ReplayHostHealthPatch.Ready)
                return true;
            _autoPlayAfterDedicatedLoad = false;
            HideDemoLoading();
            SetStatus("Replay health protection did not initialize. Restart Tarkov and check the SPTVFX log. No replay session was started.");
            DemoWarn("Replay health protection did not initialize. Restart Tarkov and check the SPTVFX log. No replay session was started.");
            ShowDemoNotification("Replay health protection did not initialize. Restart Tarkov and check the SPTVFX log. No replay session was started.", true);
            return false;
        }

        /// <summary>
        /// Assigns _instance before building anything, so the static members work even if the build
        /// fails. Any exception hides whichever UI objects were created and leaves
        /// _editorInitialized false, which makes RequireEditorReady refuse every replay session.
        /// </summary>
        [UsedImplicitly]
        void Awake()
        {
            _instance = this;
            DemoLog("=== SPTVFX demo controller session started ===");
            try
            {
                NewProject();
                BuildWindow();
                BuildDemoLoadingOverlay();
                BuildRecordingHud();
                BuildEditorNotificationOverlay();
                _editorInitialized = true;
                DemoLog("demo editor initialized | log=" + DemoLogFilePath);
            }
            catch (Exception exception)
            {
                _editorInitialized = false;
                if (_canvasObject != null) _canvasObject.SetActive(false);
                if (_eventSystemObject != null) _eventSystemObject.SetActive(false);
                if (_demoLoadingObject != null) _demoLoadingObject.SetActive(false);
                if (_recordingHudObject != null) _recordingHudObject.SetActive(false);
                if (_editorNotificationObject != null) _editorNotificationObject.SetActive(false);
                DemoError("Replay UI initialization failed; replay launch is disabled", exception);
            }
        }
    }
}
