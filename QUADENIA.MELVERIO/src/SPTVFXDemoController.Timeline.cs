/*
 * Keeps the workspace timeline's view state and maps between seconds and lane pixels through a
 * scroll time, a zoom and the lane width. UpdateTimelineMetrics refreshes the cached duration and
 * width and clamps zoom and scroll; conversions, zoom and the playhead visual call it first.
 * Scrubbing and frame stepping pause playback, then Seek. Shift-drag scrubbing and key drags can
 * snap to nearby times. Per-frame mouse and hotkey handlers drive zoom, pan, keying, deletion,
 * undo and stepping. Most view changes only set _workspaceTimelineDirty, and the workspace update
 * redraws the lanes later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO
{
    // The workspace timeline's view: mapping between seconds and lane pixels, zoom, scrub,
    // snapping, the playhead and the keyboard and mouse shortcuts over it.
    public sealed partial class SPTVFXDemoController
    {
        // Re-reads the demo length and the lane width; the scroll stays inside the demo.
        private void UpdateTimelineMetrics()
        {
            // The 0.01 s floor keeps every later division by the duration finite; with no project
            // the view treats the demo as 0.01 s long.
            _timelineDuration = Mathf.Max(0.01f, _project != null ? _project.Duration : 0f);
            _timelineContentWidth = Mathf.Max(1f, _trackRows != null ? _trackRows.rect.width : 1f);
            // Zoom is kept between 1 and 512.
            _timelineZoom = Mathf.Clamp(_timelineZoom, 1f, 512f);
            // The scroll can go no later than the duration minus the visible span; when the span
            // covers the whole demo it is 0.
            _timelineScrollTime = Mathf.Clamp(_timelineScrollTime, 0f, Mathf.Max(0f, _timelineDuration - VisibleTimelineDuration));
        }

        // Seconds to lane x (pixels from the lane's left edge).
        private float TimeToX(float time)
        {
            // Example: scroll 10 s, visible 20 s, width 800 px; 15 s maps to 5 / 20 * 800 = 200
            // px. Times outside the view give x below 0 or past the width.
            return (time - _timelineScrollTime) / VisibleTimelineDuration * _timelineContentWidth;
        }

        // Lane x to seconds.
        private float XToTime(float x)
        {
            // Inverse of TimeToX: 200 px gives 10 + 200 / 800 * 20 = 15 s.
            return _timelineScrollTime + x / Mathf.Max(1f, _timelineContentWidth) * VisibleTimelineDuration;
        }

        private float ClampPlayhead(float time)
        {
            // NaN or infinite input becomes 0 instead of passing through the clamp.
            if (float.IsNaN(time) || float.IsInfinity(time)) time = 0f;
            return Mathf.Clamp(time, 0f, _project != null ? Mathf.Max(0f, _project.Duration) : 0f);
        }

        // Drops the view and rebuilds it for the current project: metrics, rows and playhead. The
        // key and track selection its callers just made is kept, less keys that are gone.
        private void RebuildTimeline()
        {
            SyncTimelineSelection();
            // The selection, its primary key and the selected track are copied before
            // ClearWorkspaceTimelineBindings and put back after it.
            var selection = _timelineSelection.ToArray();
            DemoTimelineKey primary = _timelineSelectionPrimary;
            int track = _selectedTrack;
            ClearWorkspaceTimelineBindings();
            SetTimelineSelection(selection, primary);
            _selectedTrack = track;
            UpdateTimelineMetrics();
            // A hidden timeline stays dirty; the workspace update draws it once it shows again.
            _workspaceTimelineDirty = _timelineWindow == null || !_timelineWindow.gameObject.activeInHierarchy;
            // Only a visible timeline is redrawn at once.
            if (!_workspaceTimelineDirty) RenderWorkspaceTimeline();
            RefreshTimeOnly();
        }

        private void UpdatePlayheadVisual()
        {
            if (_playheadLine == null || _playheadHandle == null) return;
            UpdateTimelineMetrics();
            float x = TimeToX(_playhead);
            // The line and handle are hidden when the playhead lies outside the visible range.
            bool visible = _project != null && x >= 0f && x <= _timelineContentWidth;
            _playheadLine.gameObject.SetActive(visible);
            _playheadHandle.gameObject.SetActive(visible);
            if (!visible) return;
            _playheadLine.anchoredPosition = new Vector2(x, _playheadLine.anchoredPosition.y);
            // The 10-pixel handle starts 4 pixels left of the line.
            SetPanelRect(_playheadHandle, x - 4f, 0f, 10f, 10f);
        }

        // Zooms by a factor around a point given as a fraction of the lane width, so the time
        // under that point stays where it is.
        private void ZoomTimeline(float factor, float anchor)
        {
            if (_project == null || factor <= 0f) return;
            UpdateTimelineMetrics();
            anchor = Mathf.Clamp01(anchor);
            // The pivot is taken with the old zoom. If the visible span shrinks from 20 s to 16 s
            // with anchor 0.5 and scroll 0, pivot 10 gives a new scroll of 10 - 8 = 2, so 10 s
            // stays mid-lane.
            float pivot = _timelineScrollTime + anchor * VisibleTimelineDuration;
            // At a zoom limit the span does not change, so the scroll comes out as before.
            _timelineZoom = Mathf.Clamp(_timelineZoom * factor, 1f, 512f);
            _timelineScrollTime = Mathf.Clamp(pivot - anchor * VisibleTimelineDuration, 0f,
                Mathf.Max(0f, _timelineDuration - VisibleTimelineDuration));
            _workspaceTimelineDirty = true;
            UpdatePlayheadVisual();
        }

        // Shows the whole demo.
        private void FitTimeline()
        {
            _timelineZoom = 1f;
            _timelineScrollTime = 0f;
            _workspaceTimelineDirty = true;
            UpdatePlayheadVisual();
            SetStatus("timeline fitted to " + FormatTime(_project?.Duration ?? 0f));
        }

        // The ruler reports the pointer as a fraction of the visible range.
        private void ScrubNormalized(float normalized, bool dragging)
        {
            if (_project == null) return;
            if (_playing) PausePlayback();
            // Pointer positions beyond the ruler land on the first or last visible time.
            float time = _timelineScrollTime + Mathf.Clamp01(normalized) * VisibleTimelineDuration;
            // Snapping applies only while dragging with either Shift held; otherwise any guide
            // left from an earlier snap is hidden.
            if (dragging && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && TrySnapTimelineTime(time, out float snapped))
            {
                time = snapped;
                ShowTimelineSnapGuide(snapped);
            }
            else
            {
                HideTimelineSnapGuide();
            }
            Seek(time);
        }

        private void EndTimelineScrub()
        {
            _timelineEdgeScrubbing = false;
            // A key drag still in progress keeps the edge pointer.
            if (!_keyDragActive) _timelineEdgePointer = null;
            HideTimelineSnapGuide();
        }

        // Snaps to the nearest key of any visible track, the playhead or the demo ends within 8
        // pixels. The keys being dragged are skipped so a drag does not snap to itself.
        private bool TrySnapTimelineTime(float time, out float snapped)
        {
            snapped = time;
            if (_project == null) return false;
            // Eight pixels in seconds: 20 s visible over 800 px gives a 0.2 s radius.
            float radius = 8f * VisibleTimelineDuration / Mathf.Max(1f, _timelineContentWidth);
            var candidates = new List<float> { 0f, _project.Duration };
            // During a key drag the playhead is not a snap target.
            if (!_keyDragActive) candidates.Add(_playhead);
            foreach (DemoTimelineTrack track in _workspaceVisibleTracks)
            {
                if (track?.Keys == null) continue;
                foreach (DemoTimelineKey key in track.Keys)
                    if (!_timelineSelection.ContainsKey(key)) candidates.Add(key.Time);
            }
            // The search starts at the radius, so only candidates within it count; with <=, a
            // later candidate at an equal gap replaces the earlier one.
            float best = float.NaN, distance = radius;
            foreach (float candidate in candidates)
            {
                float gap = Mathf.Abs(candidate - time);
                if (gap <= distance) { distance = gap; best = candidate; }
            }
            if (float.IsNaN(best)) return false;
            snapped = best;
            return true;
        }

        private void ShowTimelineSnapGuide(float time)
        {
            if (_timelineSnapGuide == null) return;
            _timelineSnapActive = true;
            _timelineSnapTime = time;
            float x = TimeToX(time);
            _timelineSnapGuide.anchoredPosition = new Vector2(x, _timelineSnapGuide.anchoredPosition.y);
            _timelineSnapGuide.gameObject.SetActive(true);
            // Moved last among its siblings so it draws over the lanes.
            _timelineSnapGuide.SetAsLastSibling();
            if (_timelineSnapLabel != null)
            {
                _timelineSnapLabel.text = FormatTime(time);
                SetPanelRect(_timelineSnapLabel.rectTransform, x + 4f, 2f, 120f, 24f);
                _timelineSnapLabel.gameObject.SetActive(true);
                _timelineSnapLabel.transform.SetAsLastSibling();
            }
        }

        private void HideTimelineSnapGuide()
        {
            _timelineSnapActive = false;
            _timelineSnapTime = float.NaN;
            if (_timelineSnapGuide != null) _timelineSnapGuide.gameObject.SetActive(false);
            if (_timelineSnapLabel != null) _timelineSnapLabel.gameObject.SetActive(false);
        }

        // One export frame back or forward.
        private void StepFrame(int direction)
        {
            if (_project == null) return;
            if (_playing) PausePlayback();
            // The export frame rate is clamped to 24–120, with 30 when there is no export setting:
            // 30 fps steps 1/30 s, and 200 fps steps 1/120 s.
            float frame = 1f / Mathf.Clamp(_project.Export != null ? _project.Export.FrameRate : 30, 24, 120);
            Seek(_playhead + direction * frame);
        }

        private bool ShouldShowTimeline()
        {
            return _workspaceReady && CanOpenWorkspace;
        }

        private void ToggleWorldEditorTimeline()
        {
            _worldEditorTimelineCollapsed = !_worldEditorTimelineCollapsed;
            // Layout runs only once the timeline window exists; the flag flips either way.
            if (_timelineWindow != null) LayoutCinematicWorkspace();
            RefreshAll(_worldEditorTimelineCollapsed ? "timeline hidden" : "timeline shown");
        }

        // Wheel over the lanes zooms around the pointer; the middle button pans.
        private void HandleTimelineMouse()
        {
            if (!_workspaceReady || !IsOpen || _project == null || _trackRows == null || _timelineWindow == null || !_timelineWindow.gameObject.activeInHierarchy) return;
            Vector2 mouse = Input.mousePosition;
            // The pointer must be over the lanes and not covered by another workspace panel.
            bool overLanes = PointerOverRect(_timelineViewport, mouse) && PointerOverUnobscuredWorkspacePanel(_timelineWindow, mouse);
            float wheel = Input.mouseScrollDelta.y;
            // The wheel is ignored during a key drag or a pending marquee so neither is disturbed.
            if (overLanes && Mathf.Abs(wheel) > 0.01f && !_keyDragActive && !_timelineMarqueePending)
            {
                // The camera is passed only for a canvas that is not screen-space overlay;
                // otherwise null is passed.
                Vector2 local = TimelinePointer(mouse, _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null);
                // 1.25 and 0.8 are reciprocals, so one notch in and one out restore the zoom.
                ZoomTimeline(wheel > 0f ? 1.25f : 0.8f, local.x / Mathf.Max(1f, _timelineContentWidth));
            }
            if (overLanes && Input.GetMouseButtonDown(2))
            {
                _timelinePanning = true;
                _timelinePanMouse = mouse.x;
                // The pan keeps its starting mouse x and scroll so each frame offsets from the
                // start and does not accumulate drift.
                _timelinePanScroll = _timelineScrollTime;
            }
            if (_timelinePanning)
            {
                if (!Input.GetMouseButton(2)) { _timelinePanning = false; return; }
                float scale = _canvas != null ? Mathf.Max(0.01f, _canvas.scaleFactor) : 1f;
                // Screen pixels are divided by the canvas scale to get lane units: a 160 px drag
                // at scale 2 is 80 units, which over 800 units of a 20 s view is 2 s.
                float seconds = (mouse.x - _timelinePanMouse) / scale / Mathf.Max(1f, _timelineContentWidth) * VisibleTimelineDuration;
                // Dragging right moves the scroll earlier, within the same limits as
                // UpdateTimelineMetrics.
                float scroll = Mathf.Clamp(_timelinePanScroll - seconds, 0f, Mathf.Max(0f, _timelineDuration - VisibleTimelineDuration));
                // The lanes are marked dirty only for a real change.
                if (Mathf.Abs(scroll - _timelineScrollTime) > 0.0001f)
                {
                    _timelineScrollTime = scroll;
                    _workspaceTimelineDirty = true;
                }
            }
        }

        private void HandleTimelineHotkeys()
        {
            // Hotkeys stand down while an animator is open, so their keys are not handled twice.
            if (!_workspaceReady || !IsOpen || _project == null || _animatorOpen || ImportedAnimatorOpen) return;
            if (IsTimelineTextInputFocused() || WorkspaceConfirmationOpen || EditorShortcutConsumedThisFrame) return;
            if (SPTVFXWorldEditorController.IsEditMode) return;
            if (ShortcutInput.Down(MELVERIOPlugin.AnimatorKey.Value)) AddKeyToSelectedTrack();
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorDelete.Value)) DeleteSelectedKey();
            // While the keyboard focus owns the keys this returned above, and its own commands undo and redo.
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorUndo.Value)) UndoFocusedEditor(false);
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorRedo.Value)) UndoFocusedEditor(true);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPreviousFrame.Value))
            {
                // Shift jumps to the demo start instead of stepping one frame.
                if (shift) Seek(0f); else StepFrame(-1);
            }
            if (ShortcutInput.Down(MELVERIOPlugin.AnimatorNextFrame.Value))
            {
                if (shift) Seek(_project.Duration); else StepFrame(1);
            }
        }

        // True while any text field of the editor has the keyboard.
        private bool IsTimelineTextInputFocused()
        {
            if (TextInputActive) return true;
            EventSystem system = _eventSystem != null ? _eventSystem : EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            TMP_InputField input = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            return input != null && input.isFocused;
        }

        private static bool AnyInputFocused(Transform root)
        {
            // Only active input fields under an active root count.
            return root != null && root.gameObject.activeInHierarchy && root.GetComponentsInChildren<TMP_InputField>(false).Any(input => input.isFocused);
        }

        private bool IsWorldEditorInspectorInputFocused()
        {
            return AnyInputFocused(_worldEditorInspector);
        }

        private bool DriveSetupInputFocused()
        {
            return AnyInputFocused(_driveSetupWindow) || AnyInputFocused(_driveWindow);
        }

        // The name a track shows on its row.
        private string DisplayTrackName(DemoTimelineTrack track)
        {
            if (track == null) return string.Empty;
            if (track.Kind == DemoTrackKind.ActorPose)
            {
                DemoPoseActor actor = FindPoseActor(track.TargetKey);
                // Actor pose tracks show their actor's friendly name when the actor has one;
                // otherwise the track name, or the kind when that is empty.
                if (actor != null && !string.IsNullOrEmpty(actor.Name)) return FriendlyActorName(actor.Name);
            }
            return string.IsNullOrEmpty(track.Name) ? track.Kind.ToString() : track.Name;
        }

        private void SelectTimelineTrack(int index)
        {
            if (_project?.Tracks == null || index < 0 || index >= _project.Tracks.Count) return;
            _selectedTrack = index;
            // Choosing a track clears any key selection.
            ClearTimelineKeySelection();
            _workspaceTimelineDirty = true;
            OpenSelectedContextInspector();
            RefreshAll("selected track " + DisplayTrackName(_project.Tracks[index]).ToLowerInvariant());
        }

        private void ToggleTimelineTrackEnabled(DemoTimelineTrack track)
        {
            if (track == null || _project?.Tracks == null || !_project.Tracks.Contains(track)) return;
            // The undo state is pushed before the flag flips, so undo restores the previous
            // enabled state, and the label names the action being taken.
            PushTimelineUndoState((track.Enabled ? "Disable " : "Enable ") + DisplayTrackName(track), true);
            track.Enabled = !track.Enabled;
            MarkProjectEdited();
            // The timeline is applied again at once, so the change takes effect without waiting
            // for the next playback update.
            ApplyTimeline();
            _workspaceTimelineDirty = true;
            RefreshAll(DisplayTrackName(track).ToLowerInvariant() + (track.Enabled ? " enabled" : " disabled"));
        }
    }
}
