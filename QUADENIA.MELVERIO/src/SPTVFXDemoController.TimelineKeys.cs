/*
 * Handles the demo editor's timeline key editing, its shared right-click menu, seeking, and
 * showing or hiding the editor canvas. Track and key menus build label-and-action lists, and
 * ShowContextMenu rebuilds the single _trackContextMenu panel from them. Key edits all work on the
 * shared _timelineSelection. BeginKeyDrag captures the move and pushes an undo state, DragKey
 * turns pointer X into an offset for ApplyTimelineMove, and EndKeyDrag drops a no-op undo entry,
 * sorts keys and marks the project edited. Delete, duplicate and move-to-playhead use the same
 * push-undo, edit, refresh pattern. Seek resets replay cursors before reapplying world, timeline
 * and camera, and SetWindowVisible saves and restores cursor and game-input state around the
 * editor's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Creates a centre-anchored panel under the canvas at the given size and position, gives
        /// it a header wired to the close callback, and makes that header a drag handle whose
        /// target is the whole panel, so dragging the title bar moves the window.
        /// </summary>
        private RectTransform BuildSmallWindow(string name, string title, Vector2 position, float width, float height, Action close)
        {
            var menu = Rect(name, _canvasObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(width, height), position);
            Image(menu, EditorPanel, true);
            var header = BuildWorkspaceInspectorHeader(menu, title, close);
            header.gameObject.AddComponent<DemoDragHandle>().Target = menu;
            return menu;
        }

        private void BuildTrackContextMenu()
        {
            // One context menu panel is created once and reused for every track and key menu; its
            // size here is replaced by ShowContextMenu on each use.
            _trackContextMenu = Rect("Track Context", _canvasObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(214f, 86f), Vector2.zero);
            // A top-left pivot makes anchoredPosition the menu's top-left corner, which the edge
            // clamping in ShowContextMenu assumes when it subtracts the width on the right and
            // adds the height at the bottom.
            _trackContextMenu.pivot = new Vector2(0f, 1f);
            Image(_trackContextMenu, SPTVFXUITheme.Inset, true);
            // Stays hidden until ShowContextMenu fills and positions it.
            _trackContextMenu.gameObject.SetActive(false);
        }


        /// <summary>
        /// Restyles every button label under the menu, inactive ones included, after the Button
        /// helper has created them; buttons without a TextMeshPro label are skipped.
        /// </summary>
        private static void NormalizeContextMenuLabels(RectTransform menu)
        {
            foreach (var button in menu.GetComponentsInChildren<Button>(true))
            {
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                if (label == null)
                {
                    continue;
                }

                // Invariant-culture uppercasing keeps labels the same whatever the player's locale
                // is.
                label.text = label.text.ToUpperInvariant();
                label.fontSize = 10f;
                label.fontStyle = FontStyles.Bold;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.margin = new Vector4(10f, 0f, 10f, 0f);
            }
        }

        private void ShowContextMenu(Vector2 screenPosition, List<KeyValuePair<string, Action>> items)
        {
            // Nothing is shown if BuildTrackContextMenu has not created the panel yet.
            if (_trackContextMenu == null)
            {
                return;
            }

            // Existing buttons from the previous menu are destroyed so the panel shows only this
            // call's items.
            for (var i = _trackContextMenu.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_trackContextMenu.GetChild(i).gameObject);
            }

            var itemHeight = 34f;
            var spacing = 2f;
            // Height is 10px of padding plus 36px per row; four items give 10 + 4 × 36 = 154.
            _trackContextMenu.sizeDelta = new Vector2(214f, 10f + items.Count * (itemHeight + spacing));

            // Rows start 6px in and step by 36, so four items sit at y = 6, 42, 78 and 114.
            var y = 6f;
            foreach (var item in items)
            {
                var action = item.Value;
                // Any label starting with DELETE, in any case, is passed to Button as destructive,
                // for example "DELETE KEY" and "DELETE ANIMATION TRACK".
                var destructive = item.Key.StartsWith("DELETE", StringComparison.OrdinalIgnoreCase);
                Button(_trackContextMenu, item.Key, 7f, y, 200f, itemHeight, () =>
                {
                    // The menu is hidden before the action runs, so an action that opens this menu
                    // again is not hidden straight after.
                    _trackContextMenu.gameObject.SetActive(false);
                    action?.Invoke();
                }, destructive);
                y += itemHeight + spacing;
            }

            NormalizeContextMenuLabels(_trackContextMenu);

            var canvasRect = _canvasObject.GetComponent<RectTransform>();
            // Screen-space overlay canvases must convert with a null camera; other render modes
            // use the canvas world camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera,
                out var localPosition);

            var halfWidth = canvasRect.rect.width * 0.5f;
            var halfHeight = canvasRect.rect.height * 0.5f;
            // Keeps a 4px margin from every canvas edge. On a 1920×1080 canvas x stays in [-956,
            // 742], because the 214px width is taken off the right limit, and y is kept high
            // enough that the menu's bottom edge stays on screen.
            localPosition.x = Mathf.Clamp(localPosition.x, -halfWidth + 4f, halfWidth - _trackContextMenu.sizeDelta.x - 4f);
            localPosition.y = Mathf.Clamp(localPosition.y, -halfHeight + _trackContextMenu.sizeDelta.y + 4f, halfHeight - 4f);
            _trackContextMenu.anchoredPosition = localPosition;

            _trackContextMenu.gameObject.SetActive(true);
            // Moving it to the last sibling draws the menu above the other editor windows on the
            // canvas.
            _trackContextMenu.SetAsLastSibling();
        }

        private void ShowTrackContext(int trackIndex, Vector2 screenPosition)
        {
            // The index is pinned into the track list range, and the chosen track becomes the
            // selected one before the menu is built.
            _selectedTrack = Mathf.Clamp(trackIndex, 0, _project.Tracks.Count - 1);
            var track = _project.Tracks[_selectedTrack];
            // Every track kind gets these two entries; world object tracks add three more and
            // camera rig tracks add one.
            var items = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("ADD KEY AT PLAYHEAD", AddKeyToSelectedTrack),
                new KeyValuePair<string, Action>("OPEN GRAPH EDITOR", OpenGraphEditor)
            };

            if (track.Kind == DemoTrackKind.WorldObject)
            {
                items.Add(new KeyValuePair<string, Action>("OPEN MOTION DIRECTOR", OpenMotionDirector));
                // The picker lists only world object tracks, but selection uses IndexOf on the
                // full project list, so SelectTimelineTrack receives an index into all tracks, not
                // into the filtered list.
                items.Add(new KeyValuePair<string, Action>("CHOOSE OBJECT TRACK…", () =>
                    SPTVFXChoiceMenu.Show(
                        _timelineWindow,
                        _font,
                        _project.Tracks.Where(t => t.Kind == DemoTrackKind.WorldObject).Select(t => Choice(t.Name, () => SelectTimelineTrack(_project.Tracks.IndexOf(t))))
                    )));
                items.Add(new KeyValuePair<string, Action>("DELETE ANIMATION TRACK", DeleteSelectedWorldObjectTrack));
            }
            else if (track.Kind == DemoTrackKind.CameraRig)
            {
                items.Add(new KeyValuePair<string, Action>("OPEN CAMERA RIG", OpenCameraRigWindow));
            }
            ShowContextMenu(screenPosition, items);
            // RefreshAll runs after the menu is shown so the rest of the UI reflects the new
            // _selectedTrack.
            RefreshAll();
        }

        internal void ShowKeyContext(DemoTimelineTrack track, DemoTimelineKey key, Vector2 screenPosition)
        {
            // The selection is synced first so the membership test below is made against current
            // data.
            SyncTimelineSelection();
            if (!IsTimelineKeySelected(key))
            {
                SelectKey(track, key);
            }
            else
            {
                // Right-clicking inside an existing multi-selection acts on it
                // as a group, while preserving the clicked primary curve.
                SetTimelineSelection(_timelineSelection, key);
            }

            // With more than one key selected the labels say SELECTION, and the graph entry says
            // it edits the primary key's curve, because the graph editor works on one key.
            var selectionCount = _timelineSelection.Count;
            var subject = selectionCount > 1 ? "SELECTION" : "KEY";
            ShowContextMenu(screenPosition, new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("MOVE " + subject + " TO PLAYHEAD", MoveSelectedKeyToPlayhead),
                new KeyValuePair<string, Action>("DUPLICATE " + subject, DuplicateSelectedKey),
                new KeyValuePair<string, Action>(selectionCount > 1 ? "EDIT PRIMARY KEY CURVE" : "OPEN GRAPH EDITOR", OpenGraphEditor),
                new KeyValuePair<string, Action>("DELETE " + subject, DeleteSelectedKey)
            });
        }

        /// <summary>
        /// Makes one key the whole selection and its primary key. The track index is only updated
        /// when the track belongs to the project, otherwise the previous _selectedTrack is kept
        /// while the key and its track are still recorded.
        /// </summary>
        internal void SelectKey(DemoTimelineTrack track, DemoTimelineKey key)
        {
            if (track == null
                || key == null
                || _project?.Tracks == null)
            {
                return;
            }

            var trackIndex = _project.Tracks.IndexOf(track);
            if (trackIndex >= 0)
            {
                _selectedTrack = trackIndex;
            }

            _selectedKey = key;
            _selectedKeyTrack = track;
            SetTimelineSelection(new[] { new KeyValuePair<DemoTimelineKey, DemoTimelineTrack>(key, track) }, key);
        }


        /// <summary>
        /// Selects the key, then opens the editor that fits it. The manual drive check comes first
        /// regardless of track kind. A camera rig key with no CameraRig state falls through every
        /// branch to the generic track inspector.
        /// </summary>
        internal void OnKeyClicked(DemoTimelineTrack track, DemoTimelineKey key)
        {
            SelectKey(track, key);
            if (DriveData.IsManual(track))
            {
                // The manual take's target object is selected in the world editor before seeking,
                // so the drive window opens on that object at the key's time.
                SPTVFXWorldEditorController.SelectAnimationTarget(
                    track.TargetKey,
                    track.TargetPath,
                    track.TargetName,
                    false);
                Seek(key.Time);
                OpenDriveWindow();
            }

            else if (track.Kind == DemoTrackKind.CameraRig
                     && key.CameraRig != null)
            {
                OpenCameraRigWindow();
            }
            else if (track.Kind == DemoTrackKind.WorldObject)
            {
                OpenSelectedContextInspector();
            }
            else if (track.Kind == DemoTrackKind.ActorPose)
            {
                Seek(key.Time);
                OpenActorPoseTrack(track);
            }
            else if (track.Kind == DemoTrackKind.ObjectSpeed)
            {
                // The route speed dirty flag is cleared before seeking and opening the route
                // motion window for this key.
                _routeSpeedDirty = false;
                Seek(key.Time);
                OpenRouteMotionWindow();
            }
            else
            {
                OpenTimelineTrackInspector();
            }
            RefreshAll();
        }

        /// <summary>
        /// Starts a key drag for the current selection. pointer may be null, as in calls without a
        /// press position, and then the grab offset is zero.
        /// </summary>
        internal void BeginKeyDrag(
            DemoTimelineTrack track,
            DemoTimelineKey key,
            PointerEventData pointer = null)
        {
            SyncTimelineSelection();

            // Multi-selection is built with modified clicks. A plain press on an
            // unselected key establishes a new dragged selection.
            if (_timelinePointerModified && !IsTimelineKeySelected(key))
            {
                // The drag stays inactive here, so the following DragKey and EndKeyDrag calls
                // return at their _keyDragActive checks.
                return;
            }

            if (!IsTimelineKeySelected(key))
            {
                SelectKey(track, key);
            }

            // If the move cannot be captured the drag never becomes active and no undo entry is
            // pushed.
            if (!CaptureTimelineMove())
            {
                return;
            }

            // Measure the press in canvas-local seconds, then preserve that
            // press position throughout the drag so a key cannot jump to put
            // its centre under the mouse cursor.
            _keyDragStartTime = key != null ? key.Time : 0f;
            // Example: a key at 2.00s pressed where the pointer maps to 2.15s gives an offset of
            // 0.15; later, a pointer at 3.15s puts the key at 3.00s.
            _timelineKeyGrabOffset = pointer == null
                ? 0f
                : XToTime(TimelinePointer(pointer.pressPosition, pointer.pressEventCamera).x) - _keyDragStartTime;

            // Capture the pre-drag state once.
            _keyDragHistorySequence = PushTimelineUndoState(
                "Move " + _timelineSelection.Count + " key(s)",
                false);

            // The drag flags are set last, so DragKey only responds once the move and the undo
            // state have both been captured.
            HideTimelineSnapGuide();
            _keyDragActive = true;
            _timelineEdgeKey = key;
            _timelineEdgeTrack = track;
            _timelineEdgePointer = pointer;
        }

        /// <summary>
        /// Moves the selection to follow the pointer. The key argument is replaced by the key
        /// stored in BeginKeyDrag, so the lead key cannot change in the middle of a drag.
        /// </summary>
        internal void DragKey(
            DemoTimelineKey key,
            RectTransform pad,
            PointerEventData eventData)
        {
            if (!_keyDragActive || _timelineEdgeKey == null)
            {
                return;
            }

            key = _timelineEdgeKey;
            _timelineEdgePointer = eventData;
            var local =
                TimelinePointer(eventData.position, eventData.pressEventCamera);
            // Pointer X becomes a fraction of the visible width, with Max(1, width) avoiding a
            // division by zero. Example: width 800, x 200, scroll 10s and visible 20s give 0.25 →
            // 15s before the grab offset is removed.
            var fraction = Mathf.Clamp01(
                local.x / Mathf.Max(1f, _timelineContentWidth));
            var target = ClampPlayhead(
                _timelineScrollTime
                + fraction * VisibleTimelineDuration);
            // Removing the grab offset turns the pointer time into the lead key's time.
            target -= _timelineKeyGrabOffset;

            // Snapping snaps the grabbed lead key; companions keep their exact
            // original offsets from that key.
            if ((Input.GetKey(KeyCode.LeftShift)
                 || Input.GetKey(KeyCode.RightShift))
                && TrySnapTimelineTime(target, out var snappedTarget))
            {
                target = snappedTarget;
                ShowTimelineSnapGuide(snappedTarget);
            }
            else
            {
                HideTimelineSnapGuide();
            }

            // The offset is always measured from the drag-start time, not from the previous event,
            // so each DragKey call sets the full move again.
            ApplyTimelineMove(target - _keyDragStartTime);
            // If ApplyTimelineMove could not place the lead key on the snapped time, the guide is
            // hidden so it does not mark a time the key never reached.
            if (_timelineSnapActive
                && Mathf.Abs(key.Time - target) > 0.0001f)
            {
                HideTimelineSnapGuide();
            }

            // The offset shows three decimals with an explicit sign, such as +0.250 or -0.100, and
            // 0.000 with no sign.
            SetStatus(
                _timelineSelection.Count + " key(s)  /  offset "
                + _timelineMoveDelta.ToString("+0.000;-0.000;0.000") + "s");

            // Only time-related UI refreshes per drag event; the full RefreshAll runs once in
            // EndKeyDrag.
            RefreshTimeOnly();
        }


        /// <summary>
        /// Ends the drag using the track and key stored by BeginKeyDrag rather than its own
        /// arguments, and clears that stored state first.
        /// </summary>
        internal void EndKeyDrag(DemoTimelineTrack track, DemoTimelineKey key)
        {
            if (!_keyDragActive)
            {
                return;
            }

            track = _timelineEdgeTrack;
            key = _timelineEdgeKey;
            _timelineEdgePointer = null;
            _timelineEdgeKey = null;
            _timelineEdgeTrack = null;
            _keyDragActive = false;

            // Movements of 0.0001s or less count as a plain click.
            var moved = Mathf.Abs(_timelineMoveDelta) > 0.0001f;

            // A click with no movement should not add a no-op undo step.
            if (!moved
                && _timelineUndoHistory.Count > 0
                && _timelineUndoHistory[
                    _timelineUndoHistory.Count - 1
                ].Sequence == _keyDragHistorySequence)
            {
                _timelineUndoHistory.RemoveAt(_timelineUndoHistory.Count - 1);
            }

            // A real drag is a new edit. Redo history becomes invalid once the
            // captured drag-start state has been pushed to undo history.
            if (moved)
            {
                _timelineRedoHistory.Clear();
                SPTVFXWorldEditorController
                    .ClearRedoHistoryFromExternalEdit();
            }

            // -1 marks that no drag holds an undo sequence.
            _keyDragHistorySequence = -1L;
            // Clearing the captured times and takes ends the move session that CaptureTimelineMove
            // started.
            _timelineMoveTimes.Clear();
            _timelineMoveTakes.Clear();
            HideTimelineSnapGuide();

            if (track?.Keys != null)
            {
                // Keys are kept in time order after the move; only the lead key's track is sorted
                // here.
                track.Keys.Sort((left, right) => left.Time.CompareTo(right.Time));
            }

            if (moved)
            {
                // A moved drive take can only extend the project duration to its end time, never
                // shorten it.
                if (track?.Drive?.Take != null)
                {
                    _project.Duration = Math.Max(
                        _project.Duration,
                        track.Drive.Take.EndTime);
                }
                MarkProjectEdited();
            }

            RefreshAll(moved && key != null
                ? "key moved to " + FormatTime(key.Time)
                : "key selected");
        }

        /// <summary>
        /// Deletes every selected key from its own track. Manual vehicle takes block the whole
        /// delete, and an empty selection only sets a status message.
        /// </summary>
        private void DeleteSelectedKey()
        {
            SyncTimelineSelection();
            if (_timelineSelection.Count == 0)
            {
                SetStatus("Select a key first.");
                return;
            }

            // Manual takes are represented by two paired keys, but the Drive &
            // Record window owns their deletion and linked actor-clip cleanup.
            if (_timelineSelection.Values.Any(DriveData.IsManual))
            {
                ShowEditorNotification(
                    "Vehicle takes cannot be deleted as keys. Deselect them, or use Remove take in Drive & Record.",
                    false);
                return;
            }

            // The count is read before the selection is cleared, for the undo label and status
            // text.
            var removed = _timelineSelection.Count;
            PushTimelineUndoState("Delete " + removed + " key(s)");
            // Checked before removal, since the selection is cleared right after the keys are
            // removed.
            var affectedActorPose = _timelineSelection.Values.Any(
                track => track.Kind == DemoTrackKind.ActorPose);
            foreach (var selected in _timelineSelection)
            {
                selected.Value.Keys.Remove(selected.Key);
            }
            ClearTimelineKeySelection();

            if (affectedActorPose)
            {
                // The pose draft is dropped and the world frame reapplied, so a deleted actor pose
                // is no longer shown.
                _poseDirty = false;
                _poseDraft = null;
                ApplyReplayWorldFrame();
            }

            ApplyTimeline();
            MarkProjectEdited();
            RefreshAll(removed + " key(s) deleted");
        }

        /// <summary>
        /// Copies every selected key later in time on the same track, then selects the copies;
        /// manual takes block the whole operation.
        /// </summary>
        private void DuplicateSelectedKey()
        {
            SyncTimelineSelection();
            if (_timelineSelection.Count == 0)
            {
                return;
            }

            var guardedManualTrack = _timelineSelection.Values.FirstOrDefault(DriveData.IsManual);
            if (guardedManualTrack != null)
            {
                ShowEditorNotification(
                    "Vehicle takes cannot be duplicated as keys. Deselect them, or record another take.",
                    false);
                return;
            }

            // The delay is 4% of the visible span, at least 0.05s, but never past the project end.
            // Example: visible 20s gives 0.8s; with duration 30s and latest key at 29.5s it
            // becomes 0.5s; a key at 30s leaves 0 and the duplicate is refused.
            var maximumSelectedTime = _timelineSelection.Keys.Max(key => key.Time);
            var requestedDelay = Math.Min(
                Math.Max(0.05f, VisibleTimelineDuration * 0.04f),
                Math.Max(0f, _project.Duration - maximumSelectedTime));
            if (requestedDelay < 0.0001f)
            {
                ShowEditorNotification(
                    "Move the selection away from the end of the timeline before duplicating.",
                    false);
                return;
            }

            PushTimelineUndoState("Duplicate " + _timelineSelection.Count + " key(s)");
            var duplicates = new Dictionary<DemoTimelineKey, DemoTimelineTrack>();
            DemoTimelineKey duplicatedPrimary = null;
            foreach (var selected in _timelineSelection)
            {
                // CloneTimelineKey gives the copy its own camera rig and pose state before it is
                // shifted by the delay.
                var copy = CloneTimelineKey(selected.Key);
                copy.Time += requestedDelay;
                selected.Value.Keys.Add(copy);
                duplicates[copy] = selected.Value;
                // The primary key is matched by reference; if _selectedKey was not in the
                // selection, the new selection has no primary copy.
                if (ReferenceEquals(selected.Key, _selectedKey))
                {
                    duplicatedPrimary = copy;
                }
            }

            // Each affected track is sorted once, because the copies were added at its end.
            foreach (var affectedTrack in duplicates.Values.Distinct())
            {
                affectedTrack.Keys.Sort(
                    (left, right) => left.Time.CompareTo(right.Time));
            }

            // The copies become the selection, so duplicating again steps them further along the
            // timeline.
            SetTimelineSelection(duplicates, duplicatedPrimary);
            MarkProjectEdited();
            RefreshAll(duplicates.Count + " key(s) duplicated");
        }

        /// <summary>
        /// Moves the selection so its earliest key lands on the playhead while every key keeps its
        /// offset from it. Example: earliest 4s, playhead 10s and _timelineMoveMax 3 give delta 3,
        /// so the earliest key lands at 7s.
        /// </summary>
        private void MoveSelectedKeyToPlayhead()
        {
            if (!CaptureTimelineMove())
            {
                return;
            }

            var earliest = _timelineSelection.Keys.Min(key => key.Time);
            var requestedDelta = _playhead - earliest;

            // Clamping preserves the selected silhouette if the playhead is
            // outside the movable bounds of the selection.
            var delta = Mathf.Clamp(
                requestedDelta,
                _timelineMoveMin,
                _timelineMoveMax);
            // A zero move returns before any undo entry is pushed.
            if (Math.Abs(delta) < 0.0001f)
            {
                return;
            }

            PushTimelineUndoState(
                "Move " + _timelineSelection.Count + " key(s) to playhead");
            ApplyTimelineMove(delta);
            // As in EndKeyDrag, the captured move data is cleared once the move has been applied.
            _timelineMoveTimes.Clear();
            _timelineMoveTakes.Clear();
            ApplyTimeline();
            MarkProjectEdited();
            RefreshAll("Selection moved to playhead");
        }

        /// <summary>
        /// Copies a key field by field. The camera rig state and actor pose get their own instances
        /// through CloneCameraRigState and Copy; all other fields are assigned as they are.
        /// </summary>
        private static DemoTimelineKey CloneTimelineKey(DemoTimelineKey source)
        {
            return new DemoTimelineKey
            {
                Time = source.Time,
                Ease = source.Ease,
                Value = source.Value,
                Position = source.Position,
                Rotation = source.Rotation,
                Scale = source.Scale,
                Visible = source.Visible,
                LightFlickerEnabled = source.LightFlickerEnabled,
                LightFlickerPreset = source.LightFlickerPreset,
                LightFlickerAmount = source.LightFlickerAmount,
                LightFlickerSpeed = source.LightFlickerSpeed,
                LightFlickerSeed = source.LightFlickerSeed,
                Fov = source.Fov,
                CameraRig = CloneCameraRigState(source.CameraRig),
                ActorPose = source.ActorPose?.Copy(),
                Payload = source.Payload,
                InHandle = source.InHandle,
                OutHandle = source.OutHandle
            };
        }

        /// <summary>
        /// Returns the key being edited on a track: the selected key if it belongs to this track,
        /// otherwise a key within 0.001s of the playhead, where camera rig tracks use
        /// CameraRigPlayhead. Returns null when there is neither.
        /// </summary>
        private DemoTimelineKey GetEditingTimelineKey(DemoTimelineTrack track)
        {
            if (track?.Keys == null)
            {
                return null;
            }

            if (ReferenceEquals(_selectedKeyTrack, track)
                && _selectedKey != null
                && track.Keys.Contains(_selectedKey))
            {
                return _selectedKey;
            }

            var time = track.Kind == DemoTrackKind.CameraRig
                ? CameraRigPlayhead
                : _playhead;
            return track.Keys.FirstOrDefault(key => Mathf.Abs(key.Time - time) < 0.001f);
        }

        /// <summary>
        /// A null rig state stays null; otherwise each field is assigned one-to-one to a new
        /// instance.
        /// </summary>
        private static DemoCameraRigState CloneCameraRigState(DemoCameraRigState source)
        {
            if (source == null)
            {
                return null;
            }

            return new DemoCameraRigState
            {
                KeyedChannels = source.KeyedChannels,
                ShakeEnabled = source.ShakeEnabled,
                ShakePosition = source.ShakePosition,
                ShakeRotation = source.ShakeRotation,
                ShakeFrequency = source.ShakeFrequency,
                ShakeRoughness = source.ShakeRoughness,
                ShakeSeed = source.ShakeSeed,
                FocusEnabled = source.FocusEnabled,
                LookAtEnabled = source.LookAtEnabled,
                FollowEnabled = source.FollowEnabled,
                KeepHorizon = source.KeepHorizon,
                TargetKind = source.TargetKind,
                TargetActorId = source.TargetActorId,
                TargetKey = source.TargetKey,
                TargetPath = source.TargetPath,
                TargetName = source.TargetName,
                TargetIsLight = source.TargetIsLight,
                TargetWorldPosition = source.TargetWorldPosition,
                TargetOffset = source.TargetOffset,
                ManualFocusDistance = source.ManualFocusDistance,
                FocusOffset = source.FocusOffset,
                FocusTransition = source.FocusTransition,
                Aperture = source.Aperture,
                PositionDamping = source.PositionDamping,
                RotationDamping = source.RotationDamping,
                FollowLocalOffset = source.FollowLocalOffset,
                FollowOffsetCaptured = source.FollowOffsetCaptured
            };
        }

        /// <summary>
        /// Opens the graph editor for the subject of the active inspector: the posed actor's track,
        /// the selected world object's animation track, or else the selected track clamped into
        /// range. A track without keys shows a notification instead.
        /// </summary>
        private void OpenGraphEditor()
        {
            if (_project == null || _project.Tracks.Count == 0)
            {
                return;
            }

            var track = _activeContextInspector == _actorPoseInspector
                ? ActorPoseTrack(_poseActorId)
                : _activeContextInspector == _worldEditorInspector
                    ? GetSelectedWorldObjectAnimationTrack()
                    : _project.Tracks[Mathf.Clamp(_selectedTrack, 0, _project.Tracks.Count - 1)];
            if (track?.Keys == null || track.Keys.Count == 0)
            {
                ShowEditorNotification("Add a key for this subject before editing its interpolation.", false);
                return;
            }

            // The graph window's track becomes the selected track, and the context menu is closed
            // before the window is raised above the others.
            _selectedTrack = _project.Tracks.IndexOf(track);
            _trackContextMenu?.gameObject.SetActive(false);
            _graphWindow.gameObject.SetActive(true);
            _graphWindow.SetAsLastSibling();
            RefreshAll("graph editor opened for " + _project.Tracks[_selectedTrack].Name.ToLowerInvariant());
        }

        /// <summary>
        /// Moves the playhead and rebuilds everything that depends on it. Any running drive
        /// recording is ended first, even when the project is null.
        /// </summary>
        private void Seek(float time)
        {
            // Seeking is not a live keyboard/button shortcut. Preserve a manual
            // take before replay needs to evaluate camera/light takes.
            if (DriveRecording)
            {
                EndDriveRecording("Vehicle take kept before seeking.", false);
            }

            if (_project == null)
            {
                return;
            }

            var requested = ClampPlayhead(time);
            // Only a real time change, above 0.0001s, counts as a camera cut.
            var cameraTimeChanged = Mathf.Abs(requested - _playhead) > 0.0001f;
            if (cameraTimeChanged)
            {
                // A seek is not a continuous camera movement. Clear runtime
                // interpolation state so the next frame cannot blend across it
                // and make the camera pass through a transient position.
                // A temporary world animation preview must also stop the
                // instant the playhead leaves the keyed range it belongs to;
                // otherwise it can briefly steer the camera as if the replay
                // were still inside that animation.
                SPTVFXPrismFxController.NotifyCameraCut();
                CancelCameraNavigation(true);
                ClearWorldObjectAnimationPreview();
            }
            // Bone camera smoothing, audio voices and particles are reset on every seek, even when
            // the time does not change.
            _boneCamSmoothingInitialized = false;
            ResetReplayAudioVoices();
            ClearReplayParticles();
            _playhead = requested;
            if (!_cameraOnlyPlaying)
            {
                _cameraOnlyPlayhead = _playhead;
            }

            // Cursor times are set to -1 so the next evaluation does not continue from the old
            // playhead position.
            _lastEventPlayhead = _playhead;
            _replayEventCursorTime = -1f;
            _frameCursorTime = -1f;
            _primaryActorFrameCursorTime = -1f;
            _primaryWeaponFrameCursorTime = -1f;
            ApplyReplayWorldFrame();
            ApplyTimeline();
            ApplyViewerCamera();
            // The rig runtime is reinitialized before ApplyCameraRig so the rig starts fresh at
            // the new time.
            _cameraRigRuntimeInitialized = false;
            ApplyCameraRig(Camera.main);
            if (cameraTimeChanged
                && _cameraRigWindow != null
                && _cameraRigWindow.gameObject.activeSelf)
            {
                // An open camera rig window's draft follows the playhead only when the time
                // actually changed.
                SyncCameraRigDraftToPlayhead();
            }
            RefreshTimeOnly();
        }

        /// <summary>
        /// Shows or hides the editor. The library and readiness checks apply only to opening, so
        /// closing always goes ahead once the canvas exists.
        /// </summary>
        private void SetWindowVisible(bool visible)
        {
            if (visible && !CanOpenWorkspace)
            {
                ShowDemoNotification("Open a recording or project from Library before opening the replay studio.", true);
                return;
            }

            if (visible && !RequireEditorReady())
            {
                return;
            }

            if (_canvasObject == null)
            {
                return;
            }

            if (!visible)
            {
                // Anything capturing the mouse must be cancelled before the
                // editor closes. Otherwise the game's input node remains
                // locked while the panel is hidden.
                EndTimelineMarquee(true);
                CancelTimelineKeyDrag();
                EndTimelineScrub();
                CancelCameraNavigation(false);
                CancelLightAttachmentPick();
                CloseWorkspaceConfirmation();
                CloseModelImporter();
            }

            // The canvas object, Canvas and raycaster are switched together, so a hidden editor
            // neither draws nor receives clicks.
            _canvasObject.SetActive(visible);
            _canvas.enabled = visible;
            _raycaster.enabled = visible;
            if (visible)
            {
                if (_controlsWindow != null)
                {
                    _controlsWindow.gameObject.SetActive(true);
                    _controlsWindow.anchoredPosition = new Vector2(_controlsWindow.anchoredPosition.x, _controlsExpanded ? _controlsShownY : _controlsHiddenY);
                }
                if (_timelineWindow != null)
                {
                    _timelineWindow.gameObject.SetActive(ShouldShowTimeline());
                    // The timeline window sits at minus half its height when collapsed and plus
                    // half its height otherwise.
                    _timelineWindow.anchoredPosition = new Vector2(_timelineWindow.anchoredPosition.x, _worldEditorTimelineCollapsed ? -_workspaceTimelineHeight / 2f : _workspaceTimelineHeight / 2f);
                }
                if (_controlWidget != null)
                {
                    _controlWidget.SetActive(true);
                    if (_controlWidget.transform is RectTransform widget && _controlsWindow != null)
                    {
                        // When the controls are expanded the widget sits 10px below the controls
                        // window; otherwise it sits at a fixed -14.
                        widget.anchoredPosition = new Vector2(-80f, _controlsExpanded ? _controlsWindow.anchoredPosition.y - _controlsWindow.rect.height * 0.5f - 10f : -14f);
                    }
                    _controlWidget.transform.SetAsLastSibling();
                }
                // The game's cursor state is saved only once per capture, so opening twice does
                // not overwrite it with the editor's visible, unlocked cursor.
                if (!_cursorCaptured)
                {
                    _previousCursorVisible = Cursor.visible;
                    _previousCursorLock = Cursor.lockState;
                    _cursorCaptured = true;
                }
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                // The demo and project libraries are loaded on the first open only.
                if (!_demoLibraryInitialized)
                {
                    RefreshDemoList();
                }
                if (!_projectLibraryInitialized)
                {
                    RefreshProjectList();
                }
                SetStatus("demo workspace open");
                RefreshRecordingStatsOnly(true);
                RefreshTimeOnly();
                UpdateWorldEditorToolbar();
                DemoLog($"editor opened | managedMB={GC.GetTotalMemory(false) / 1048576.0:0.0}");
            }
            else
            {
                if (_cameraRigPickActive)
                {
                    StopCameraRigPickMode(false);
                }
                if (_bonePickActive)
                {
                    StopBonePickMode(false);
                }
                if (_actorDropdownMenu != null)
                {
                    _actorDropdownMenu.gameObject.SetActive(false);
                }
                if (_cameraModeDropdownMenu != null)
                {
                    _cameraModeDropdownMenu.gameObject.SetActive(false);
                }
                if (_workspaceWindowsMenu != null)
                {
                    _workspaceWindowsMenu.gameObject.SetActive(false);
                }
                if (_workspaceEditorOptionsMenu != null)
                {
                    _workspaceEditorOptionsMenu.gameObject.SetActive(false);
                }
                DeactivateEditorInput();
                // If another overlay is still open, game input stays locked; otherwise its earlier
                // state is restored.
                if (SPTMVMUI.IsOverlayOpen)
                {
                    LockGameInput();
                }
                else
                {
                    RestoreGameInput();
                }
                if (_cursorCaptured)
                {
                    // The saved cursor is restored unless an overlay still needs a visible,
                    // unlocked cursor.
                    Cursor.visible = SPTMVMUI.IsOverlayOpen || _previousCursorVisible;
                    Cursor.lockState = SPTMVMUI.IsOverlayOpen ? CursorLockMode.None : _previousCursorLock;
                    _cursorCaptured = false;
                }
                DemoLog($"editor closed | managedMB={GC.GetTotalMemory(false) / 1048576.0:0.0}");
            }
        }

        /// <summary>
        /// Deactivates the object named "___Input" and remembers whether it was active. Later calls
        /// only deactivate it again while the viewer is parked; if it is not found, nothing is
        /// captured and the next call searches again.
        /// </summary>
        private void LockGameInput()
        {
            if (_inputCaptured)
            {
                if (_viewerHostParked && _inputObject != null && _inputObject.activeSelf)
                {
                    // While the viewer is parked, the game's input node must
                    // stay inactive even if something reactivated it.
                    _inputObject.SetActive(false);
                }
                return;
            }

            _inputObject = GameObject.Find("___Input");
            if (_inputObject == null)
            {
                return;
            }

            _inputWasActive = _inputObject.activeSelf;
            _inputCaptured = true;
            _inputObject.SetActive(false);
        }

        private void RestoreGameInput()
        {
            // A parked viewer takes precedence: input stays off and the capture fields are kept,
            // so a later call can still restore the saved state.
            if (_viewerHostParked)
            {
                if (_inputObject != null && _inputObject.activeSelf)
                {
                    _inputObject.SetActive(false);
                }
                // The parked viewer keeps the game's input node inactive.
                return;
            }

            if (!_inputCaptured)
            {
                return;
            }

            // The object gets back the active state recorded by LockGameInput, and the capture is
            // then forgotten.
            if (_inputObject != null)
            {
                _inputObject.SetActive(_inputWasActive);
            }

            _inputObject = null;
            _inputCaptured = false;
        }

        /// <summary>
        /// Makes the editor's own EventSystem current. The previously current one is recorded only
        /// when this object was inactive and another was current, and it is used here only in the
        /// warning text.
        /// </summary>
        private void ActivateEditorInput()
        {
            if (_eventSystemObject == null || _eventSystem == null)
            {
                return;
            }

            if (!_eventSystemObject.activeSelf
                && EventSystem.current != null
                && EventSystem.current != _eventSystem)
            {
                _previousEventSystem = EventSystem.current;
            }

            if (!_eventSystemObject.activeSelf)
            {
                _eventSystemObject.SetActive(true);
            }

            _eventSystem.enabled = true;
            var module = _eventSystemObject.GetComponent<StandaloneInputModule>();
            if (module != null)
            {
                module.enabled = true;
            }

            // The game can leave a different EventSystem current while this
            // child remains active. Reaffirm ownership so uGUI receives both
            // pointer movement and click events again.
            if (EventSystem.current != _eventSystem)
            {
                EventSystem.current = _eventSystem;
                DemoWarn("demo editor EventSystem ownership recovered | previous=" + (_previousEventSystem == null ? "(none)" : _previousEventSystem.name));
            }
        }

    }
}
