/*
 * Builds, lays out and updates the cinematic workspace: the transport bar and timeline window, the
 * per-frame workspace tick, tooltip placement, and a static surface through which other code reads
 * replay state and drives the demo and project libraries. BuildWorkspaceTransport creates the
 * widgets once with fixed pixel offsets. LayoutCinematicWorkspace re-places them and caches the
 * canvas size in _workspaceSize, and UpdateCinematicWorkspace calls it again whenever the canvas
 * size differs from that cache. The tick also routes the mouse wheel to the explorer, scene list
 * or track labels, re-renders the timeline from a dirty flag, and refreshes labels at most every
 * 0.1 seconds. Every static member reads through _instance and falls back to false, zero, an empty
 * list or a default name when it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;



namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void FocusWorkspaceActors()
        {
            _workspaceScene.gameObject.SetActive(true);
            // The scene panel is activated before it is focused, so focusing works on a visible
            // panel.
            FocusWorkspacePanel(_workspaceScene);
            _workspaceCategory = "Actors";
            // SetTextWithoutNotify clears the search without raising its change callback, so no
            // search-driven refresh runs before the category and offset are set.
            _workspaceSearch.SetTextWithoutNotify(string.Empty);
            // The scroll offset is seeded from the selected actor index, and the forced refresh
            // that follows uses it, so the list opens at that actor's position rather than at the
            // top.
            _workspaceSceneOffset = _selectedActorIndex;
            RefreshWorkspaceScene(true);
            ShowEditorNotification("Choose an actor in the Scene list. Search shows every recorded actor.", false);
        }
        private void OpenWorkspaceAddMenu()
        {
            Camera activeCamera = Camera.main;
            if (activeCamera == null) return;
            // A ray is cast from the viewport centre against every layer (~0), up to 2000 units,
            // ignoring triggers. On a hit the menu gets the surface point and normal. On a miss it
            // gets a point 5 units along the ray with an up normal, so the menu always has a world
            // anchor.
            Ray viewportRay = activeCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
            bool hasHit = Physics.Raycast(viewportRay, out RaycastHit hit, 2000f, ~0,
                QueryTriggerInteraction.Ignore);
            ShowWorldEditorContextMenu(
                new Vector2(Screen.width * 0.5f, Screen.height * 0.5f),
                hasHit ? hit.point : viewportRay.GetPoint(5f),
                hasHit ? hit.normal : Vector3.up);
        }
        private void BuildWorkspaceTransport()
        {
            // The timeline window is built with a placeholder height of WorkspaceTimelineHeight.
            // LayoutCinematicWorkspace later overwrites its size, position and inner panels from
            // the canvas size, so the numbers here only hold until the first layout.
            _timelineWindow = Rect("Timeline", _canvasObject.transform, Vector2.zero, new Vector2(1, 0),
                new Vector2(0, WorkspaceTimelineHeight), new Vector2(0, 170));
            Image(_timelineWindow, EditorPanel, true);
            RectTransform transport = TopStretch("Transport", _timelineWindow, 0, 0, 0, 54);
            Image(transport, SPTVFXUITheme.Header, true);
            IconButton(transport, EditorIcon.Start, string.Empty, 12, 10, 32, 34, () => Seek(0), "Start");
            IconButton(transport, EditorIcon.Previous, string.Empty, 48, 10, 32, 34, () => StepFrame(-1), "Previous frame");
            // The label is kept so the update tick can switch its text between Play and Pause. The
            // matching icon is found later through this label's parent.
            _workspacePlayLabel = IconButton(transport, EditorIcon.Play, "Play", 84, 10, 82, 34, TogglePlayback,
                "Play or pause").GetComponentInChildren<TextMeshProUGUI>();
            IconButton(transport, EditorIcon.Stop, string.Empty, 170, 10, 32, 34, StopAndRewind, "Stop and rewind");
            IconButton(transport, EditorIcon.Next, string.Empty, 206, 10, 32, 34, () => StepFrame(1), "Next frame");
            IconButton(transport, EditorIcon.End, string.Empty, 242, 10, 32, 34,
                () => Seek(_project?.Duration ?? 0), "End");
            BuildTimescaleStepButton(transport, "-", 286, () =>
            {
                // Timescale steps by 0.1 and clamps to 0.1–4. At 0.1, one "-" gives 0, which
                // clamps back to 0.1. At 3.95, one "+" gives 4.05, which clamps to 4.
                _playbackSpeed = Mathf.Max(0.1f, _playbackSpeed - 0.1f);
                RefreshTimeOnly();
            });
            _playbackSpeedLabel = Text("Timescale", transport, FormatPlaybackTimescale(1f), 14, FontStyle.Bold,
                Accent, 320, 10, 122, 34);
            _playbackSpeedLabel.alignment = TextAlignmentOptions.Midline;
            BuildTimescaleStepButton(transport, "+", 448, () =>
            {
                _playbackSpeed = Mathf.Min(4f, _playbackSpeed + 0.1f);
                RefreshTimeOnly();
            });
            // Loop only flips the flag, then runs a full refresh so every view shows the new
            // state.
            Button(transport, "Loop", 484, 10, 58, 34, () => { _loopPlayback = !_loopPlayback; RefreshAll(null); }, false, true);
            Button(transport, "Camera only", 550, 10, 104, 34, ToggleCameraOnlyPlayback, false, true);
            _cameraModeDropdownButton = Button(transport, "Freecam", 670, 10, 138, 34, ToggleCameraModeDropdown, false, true);
            DecorateReplayButton(_cameraModeDropdownButton, EditorIcon.DropDown, false, true);
            _cameraModeDropdownLabel = _cameraModeDropdownButton.GetComponentInChildren<TextMeshProUGUI>();
            IconButton(transport, EditorIcon.Settings, string.Empty, 814, 10, 32, 34,
                OpenCameraModeOptions, "Camera mode settings");
            _actorDropdownButton = Button(transport, "Actor", 858, 10, 160, 34, ToggleActorDropdown, false, true);
            DecorateReplayButton(_actorDropdownButton, EditorIcon.DropDown, false, true);
            _workspaceMoveToButton = IconButton(transport, EditorIcon.Camera,
                "Move to selection", 1032, 10, 222, 34, BringCameraToSelectedTarget,
                    "Select an actor, object or light in the Scene panel, then move the camera to it. RMB cancels. No keys are added.");
            _workspaceMoveToLabel = _workspaceMoveToButton.GetComponentInChildren<TextMeshProUGUI>();
            IconButton(transport, EditorIcon.Key, "Add key", 1262, 10, 106, 34, AddKeyToSelectedTrack,
                "Key the active subject or selected track at the playhead · " + MELVERIOPlugin.AnimatorKey.Value);
            IconButton(transport, EditorIcon.FitScreen, "Fit", 1376, 10, 76, 34, FitTimeline, "Fit the full demo in the timeline");
            IconButton(transport, EditorIcon.ViewTimeline, "Hide timeline", 1460, 10, 148, 34, ToggleWorldEditorTimeline, "Collapse the timeline");
            _timeLabel = Text("Time", transport, string.Empty, 13, FontStyle.Bold, TextColor, 1620, 10, 272, 34);
            _timeLabel.alignment = TextAlignmentOptions.MidlineRight;
            // Both dropdown menus are created hidden under the timeline window at the x of their
            // buttons (670 and 858). The toggle handlers show and hide them later.
            _cameraModeDropdownMenu = Top("Camera modes", _timelineWindow, 670, -154, AnimatorChannelWidth, 200);
            Image(_cameraModeDropdownMenu, EditorPanel, true);
            _cameraModeDropdownMenu.gameObject.SetActive(false);
            _actorDropdownMenu = Top("Actors", _timelineWindow, 858, -154, 320, 200);
            Image(_actorDropdownMenu, EditorPanel, true);
            _actorDropdownMenu.gameObject.SetActive(false);
            string[] filters = { "All", "Selected", "Camera", "Objects", "Actors" };
            for (int i = 0; i < filters.Length; i++)
            {
                // Copying filters[i] into a per-iteration local gives each closure its own filter
                // value. Capturing i directly would let every button see the loop variable's final
                // value.
                string filter = filters[i];
                // Buttons sit 80 px apart from x = 12, so the fifth filter, "Actors", lands at
                // 332. A click resets the track scroll to 0 and only sets the dirty flag; the next
                // update tick does the render.
                _workspaceFilterButtons.Add(Button(_timelineWindow, filter, 12 + i * 80, 60,
                    74, 28, () =>
                    {
                        _workspaceTrackFilter = filter;
                        _workspaceTrackOffset = 0;
                        _workspaceTimelineDirty = true;
                    }, false, true));
            }
            // The zoom factors 0.8 and 1.25 are reciprocals, so one step out followed by one step
            // in returns to the same zoom.
            IconButton(_timelineWindow, EditorIcon.ZoomOut, string.Empty, 424, 60, BoneCamRowHeight, 28,
                () => ZoomTimeline(0.8f, 0.5f), "Zoom timeline out (mouse wheel also works)");
            IconButton(_timelineWindow, EditorIcon.ZoomIn, string.Empty, 460, 60, BoneCamRowHeight, 28,
                () => ZoomTimeline(1.25f, 0.5f), "Zoom timeline in (mouse wheel also works)");
            IconButton(_timelineWindow, EditorIcon.Curve, "Curves", 502, 60, 104, 28,
                OpenGraphEditor, "Edit key interpolation");
            _workspaceHelp = Text("Timeline help", _timelineWindow, "LMB drag: select  |  Shift: add / snap  |  Ctrl: toggle  |  Alt-click: cycle keys  |  Wheel: zoom  |  MMB: pan",
                11, FontStyle.Normal, Muted, 622, 60, 1274, 28);
            _workspaceHelp.alignment = TextAlignmentOptions.MidlineRight;
            _trackLabelRows = Top("Track labels", _timelineWindow, 12, 122, 244, 188);
            _timelineViewport = TopStretch("Timeline viewport", _timelineWindow, 266, 90, 12, AnimatorChannelWidth);
            Image(_timelineViewport, SPTVFXUITheme.Inset, true);
            // RectMask2D clips the lanes, playhead and snap guide to the viewport, so content
            // scrolled or zoomed past its edges is not drawn.
            _timelineViewport.gameObject.AddComponent<RectMask2D>();
            _timelineRuler = TopStretch("Ruler", _timelineViewport, 0, 0, 0, 32);
            Image(_timelineRuler, SPTVFXUITheme.Ruler, true);
            // The scrubber sits on the 32 px ruler and forwards three things: normalized scrub
            // positions, raw pointer tracking, and the end of the scrub.
            var scrubber = _timelineRuler.gameObject.AddComponent<DemoTimelineScrubber>();
            scrubber.OnScrubNormalized = ScrubNormalized;
            scrubber.OnScrubPointer = TrackTimelineScrub;
            scrubber.OnScrubEnd = EndTimelineScrub;
            // The lanes fill the viewport below the 32 px ruler.
            _trackRows = StretchChild("Lanes", _timelineViewport, 0, 32, 0, 0);
            // The marquee is created before the playhead and snap guide. Unity UI draws later
            // siblings on top, so those overlays render above the marquee and the lanes.
            BuildTimelineMarquee();
            _playheadLine = Rect("Playhead", _timelineViewport, Vector2.zero, new Vector2(0, 1),
                new Vector2(2, 0), Vector2.zero);
            Image(_playheadLine, new Color(0.97f, 0.52f, 0.34f, 1f), false);
            _playheadHandle = Top("Playhead head", _timelineViewport, 0, 0, 10, 10);
            Image(_playheadHandle, new Color(0.97f, 0.52f, 0.34f, 1f), false);
            _timelineSnapGuide = Rect("Snap guide", _timelineViewport, Vector2.zero, new Vector2(0, 1),
                new Vector2(1, 0), Vector2.zero);
            Image(_timelineSnapGuide, Accent, false);
            // The snap guide and its label start hidden and only appear during snapping.
            _timelineSnapGuide.gameObject.SetActive(false);
            _timelineSnapLabel = Text("Snap", _timelineViewport, string.Empty, 11, FontStyle.Bold,
                Accent, 0, 2, 120, 24);
            _timelineSnapLabel.gameObject.SetActive(false);
            _status = Text("Status", _timelineWindow, "Ready", 11, FontStyle.Normal, Muted, 14,
                314, 1860, 22);
        }
        private void LayoutCinematicWorkspace()
        {
            // Layout does nothing before the workspace is built or while the canvas still reports
            // a zero or negative size. This prevents layout from producing negative panel sizes.
            if (!_workspaceReady) return;
            Vector2 size = ((RectTransform)_canvasObject.transform).rect.size;
            if (size.x <= 0 || size.y <= 0) return;
            // The size is cached here, and the update tick compares it with the current canvas
            // size to decide whether to re-run layout.
            _workspaceSize = size;
            _workspaceInformation?.gameObject.SetActive(_controlsExpanded);
            LayoutScaledWorkspace(size);
            // The timeline height is clamped between 224 and the canvas height minus 320, and the
            // upper bound never drops below 224. With a 900 px canvas and a preferred 700, the
            // result is 580. With a 400 px canvas, both bounds are 224, so the result is 224.
            _workspaceTimelineHeight = Mathf.Clamp(_workspaceTimelinePreferredHeight,
                224f, Mathf.Max(224f, size.y - 320f));
            CalculateWorkspacePaneLayout(size.x, size.y, _controlsExpanded, _worldEditorTimelineCollapsed,
                _workspaceTimelineHeight);
            _timelineWindow.sizeDelta = new Vector2(0, _workspaceTimelineHeight);
            // Collapsing shifts the window down by its whole height compared with the expanded
            // state. For example, a height of 300 gives −150 instead of +150.
            _timelineWindow.anchoredPosition = new Vector2(0, _worldEditorTimelineCollapsed
                ? -_workspaceTimelineHeight / 2
                : _workspaceTimelineHeight / 2);
            // The track labels start 122 px down and fill the timeline height minus 152. The
            // viewport starts at x = 266 and takes the canvas width minus 278, leaving a 12 px
            // right margin, with a minimum of 100.
            SetPanelRect(_trackLabelRows, 12, 122, 244, _workspaceTimelineHeight - 152);
            SetPanelRect(_timelineViewport, 266, 90, Mathf.Max(100, size.x - 278),
                _workspaceTimelineHeight - 120);
            // The status line is placed AnimatorRowHeight above the bottom of the timeline and
            // spans the canvas width with 14 px margins.
            SetPanelRect(_status.rectTransform, 14,
                _workspaceTimelineHeight - AnimatorRowHeight,
                size.x - 28, 22);
            LayoutWorkspaceWindows();
            LayoutWorkspaceAssets();
            _workspaceTimelineReveal.gameObject.SetActive(_worldEditorTimelineCollapsed);
            if (_worldEditorToolbar != null) LayoutWorkspacePanel(_worldEditorToolbar);
            // The timeline is only marked dirty here, so the update tick re-renders its lanes at
            // the new size once no drag or marquee is pending.
            _workspaceTimelineDirty = true;
            RefreshWorkspaceScene(true);
            if (_activeContextInspector != null) SyncInspectorDock(_activeContextInspector);
        }
        internal static Rect[] CalculateWorkspaceLayout(float width, float height, bool controlsExpanded,
            bool timelineCollapsed)
        {
            // The rects use a top-left origin with y growing downward. Expanded controls push the
            // top edge from 34 to 76.
            float topEdge = controlsExpanded ? 76f : 34f;
            float timelineHeight = timelineCollapsed ? WorkspaceHeaderHeight : 352f;
            // Panel height is what is left after the top edge and the timeline, with a minimum of
            // AnimatorChannelWidth. For a 1080 px canvas with controls expanded and the timeline
            // open, that is 1080 − 76 − 352 = 652. The inspector starts 552 px from the right
            // edge, so at a width of 1920 it starts at 1368. The timeline rect uses the constant
            // WorkspaceTimelineHeight.
            float panelHeight = Mathf.Max(AnimatorChannelWidth, height - topEdge - timelineHeight);
            return new Rect[]
            {
                new Rect(12, topEdge, 244, panelHeight),
                new Rect(width - 552, topEdge, WorkspaceInspectorWidth, panelHeight),
                new Rect(0, height - WorkspaceTimelineHeight, width, WorkspaceTimelineHeight)
            };
        }

        /// <summary>
        /// Scene rows start at (12, 120) and take the panel height minus 158, with a minimum of 32.
        /// A 652 px panel gives 494 px of rows.
        /// </summary>
        internal static Rect CalculateWorkspaceSceneRows(float panelHeight) =>
            new Rect(12, 120,
                AnimatorChannelWidth,
                Mathf.Max(32, panelHeight - 158f));

        private static void SetPanelRect(RectTransform panel, float x, float y, float w, float h)
        {
            // Both anchors are pinned to the top-left corner, so x and y are offsets from that
            // corner with y measured downward.
            panel.anchorMin = panel.anchorMax = new Vector2(0, 1);
            panel.sizeDelta = new Vector2(w, h);
            // The anchored position is the rect's centre, so this places the panel correctly when
            // its pivot is centred. For example, x 12, y 122, w 244, h 188 gives (134, −216).
            panel.anchoredPosition = new Vector2(x + w / 2f, -y - h / 2f);
        }
        private void UpdateCinematicWorkspace()
        {
            // The tick is skipped while the workspace is unbuilt, the editor canvas is closed, or
            // a confirmation is open. No wheel, layout or label work happens in those states.
            if (!_workspaceReady || !IsOpen || WorkspaceConfirmationOpen) return;
            RefreshVisibilityInspector();
            UpdateWorkspaceWindows();
            // Re-running layout only when the canvas size differs from the cached size keeps this
            // full relayout off the common path.
            if (((RectTransform)_canvasObject.transform).rect.size != _workspaceSize) LayoutCinematicWorkspace();
            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f && _worldEditorExplorer != null &&
                PointerOverUnobscuredWorkspacePanel(_worldEditorExplorer, Input.mousePosition))
            {
                // The wheel scrolls the explorer three rows per notch: scrolling up moves back,
                // scrolling down moves forward. The page is floored at 0, and no upper bound is
                // applied here.
                _worldEditorExplorerPage = Mathf.Max(0, _worldEditorExplorerPage + (wheel > 0 ? -1 : 1) * 3);
                RenderSceneRows(true);
            }
            if (Mathf.Abs(wheel) > 0.01f && PointerOverUnobscuredWorkspacePanel(_workspaceScene, Input.mousePosition))
            {
                _workspaceSceneOffset = Mathf.Max(0, _workspaceSceneOffset + (wheel > 0 ? -1 : 1) * 3);
                RefreshWorkspaceScene(false);
            }
            // Scrolling the track labels is blocked during a key drag or a pending marquee, so
            // rows do not shift under an active gesture. It moves one track per notch.
            if (!_keyDragActive && !_timelineMarqueePending && Mathf.Abs(wheel) > 0.01f &&
                PointerOverRect(_trackLabelRows, Input.mousePosition) &&
                PointerOverUnobscuredWorkspacePanel(_timelineWindow, Input.mousePosition))
            {
                _workspaceTrackOffset = Mathf.Max(0, _workspaceTrackOffset + (wheel > 0 ? -1 : 1));
                _workspaceTimelineDirty = true;
            }
            // The flag is cleared before rendering. While a drag or marquee is pending, the flag
            // stays set, so the render simply waits until the gesture ends.
            if (_workspaceTimelineDirty && !_keyDragActive && !_timelineMarqueePending)
            {
                _workspaceTimelineDirty = false;
                RenderWorkspaceTimeline();
            }
            UpdateActorPoseEditor();
            UpdateRouteMotionEditor();
            // Everything below runs at most once per 0.1 s of unscaled time, so pausing or
            // changing the timescale does not slow the label refresh.
            if (Time.unscaledTime < _workspaceNextRefresh) return;
            _workspaceNextRefresh = Time.unscaledTime + 0.1f;
            RefreshWorkspaceScene(false);
            string project = _project?.ProjectName ?? "Untitled";
            _workspaceTitle.text = project + "  /  " + FriendlyMapName(_project?.MapId) +
                "  /  " + WorkspaceSaveState;
            // The selection line is chosen by which inspector is active, in the order pose, world
            // editor, camera rig, then a default prompt. A non-empty preview state overrides it on
            // the next line.
            _workspaceSelection.text = ReferenceEquals(_activeContextInspector, _actorPoseInspector)
                ? "Actor posing  /  " + ActorPoseSelectionName()
                : ReferenceEquals(_activeContextInspector, _worldEditorInspector)
                ? SPTVFXWorldEditorController.Selection
                : ReferenceEquals(_activeContextInspector, _cameraRigWindow)
                ? "Camera  /  Focus and framing"
                : "Select a scene subject or timeline track";
            if (!string.IsNullOrEmpty(WorkspacePreviewState))
                _workspaceSelection.text = WorkspacePreviewState;
            _workspacePlayLabel.text = _playing ? "Pause" : "Play";
            if (_actorDropdownButton != null)
            {
                _actorDropdownButton.GetComponentInChildren<TextMeshProUGUI>().text = SelectedActorDisplayName();
            }
            if (_workspaceMoveToLabel != null)
            {
                string selectedNavigationName = SelectedCameraNavigationName();
                // Move-to is enabled only when the replay world is ready, no export or load is
                // running, and there is a named selection to travel to.
                _workspaceMoveToButton.interactable = _replayWorldReady && !_exporting && !_loadInProgress && selectedNavigationName != null;
                string moveToLabel = selectedNavigationName != null ? "Move to " + selectedNavigationName : "Move to selection";
                // The label and tooltip are rewritten only when the target name changes, so the
                // tooltip string is not rebuilt on every tick.
                if (_workspaceMoveToLabel.text != moveToLabel)
                {
                    _workspaceMoveToLabel.text = moveToLabel;
                    _workspaceMoveToButton.GetComponent<EditorTooltip>().Message = moveToLabel + ". Frame the selected actor, object, light or Bonecam bone. RMB cancels; no keys added.";
                }
            }
            // The play icon is looked up through the play label's parent, and it is assigned only
            // when it differs from the current one.
            var playIcon = _workspacePlayLabel.transform.parent.GetComponentInChildren<EditorIconGraphic>();
            EditorIcon icon = _playing ? EditorIcon.Pause : EditorIcon.Play;
            if (playIcon.Icon != icon) playIcon.Icon = icon;
            if (_workspaceSpaceLabel != null) _workspaceSpaceLabel.text = SPTVFXWorldEditorController.LocalSpace ? "Local (Q)" : "World (Q)";
            _workspaceHelp.text = "LMB drag: select  |  Shift: add / snap  |  Ctrl: toggle  |  Alt-click: cycle keys  |  Wheel: zoom  |  MMB: pan";
            RefreshReplayButtonContent();
        }

        private void RefreshWorkspaceScene(bool force) => RefreshOrganizedScene(force);
        private void ShowWorkspaceTooltip(string message)
        {
            if (_workspaceTooltip == null) return;
            // The tooltip shows only when there is a message, the editor is open, tips are
            // enabled, preferences are closed, and no scene key drag is active. Otherwise it is
            // hidden and nothing is positioned.
            bool visible = !string.IsNullOrEmpty(message) && IsOpen && SPTVFXUITheme.ShowTips &&
                !SPTMVMUI.PreferencesOpen && _sceneDragKeys == null;
            _workspaceTooltip.gameObject.SetActive(visible);
            if (!visible) return;
            string wrapped = WrapWorkspaceTooltip(message);
            _workspaceTooltipText.text = wrapped;
            var canvas = (RectTransform)_canvasObject.transform;
            // The null camera is what this call takes for an overlay canvas. The resulting pointer
            // is relative to the canvas centre.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, Input.mousePosition, null, out Vector2 pointer);
            Vector2 tipSize = CalculateWorkspaceTooltipSize(wrapped);
            Vector2 canvasSize = canvas.rect.size;
            // The pointer is converted to a top-left origin with y downward, which matches
            // SetPanelRect. For example, the centre of a 1920×1080 canvas, local (0, 0), becomes
            // (960, 540).
            Vector2 pointerFromTopLeft = new Vector2(pointer.x + canvas.rect.width / 2f,
                canvas.rect.height / 2f - pointer.y);
            // Hidden panels pass a default, empty Rect, so the placement calculation only avoids
            // panels that are actually showing.
            Rect sceneBounds = _workspaceScene.gameObject.activeSelf
                ? GetWorkspacePanelBounds(_workspaceScene)
                : default(Rect);
            Rect inspectorBounds = _activeContextInspector != null && _activeContextInspector.gameObject.activeSelf
                ? GetWorkspacePanelBounds(_activeContextInspector)
                : default(Rect);
            Rect tip = CalculateWorkspaceTooltipRect(canvasSize, pointerFromTopLeft, tipSize,
                sceneBounds, inspectorBounds);
            SetPanelRect(_workspaceTooltip, tip.x, tip.y, tip.width, tip.height);
            // The text sits inside the tooltip with 12 px horizontal and 6 px vertical padding.
            SetPanelRect(_workspaceTooltipText.rectTransform, 12, 6, tip.width - 24, tip.height - 12);
            // Moving the tooltip to the last sibling makes it draw above every other child of its
            // parent.
            _workspaceTooltip.SetAsLastSibling();
        }
        private static Color Accent => SPTVFXUITheme.Accent;
        private static Color TextColor => SPTVFXUITheme.Text;
        private static Color Muted => SPTVFXUITheme.Muted;
        internal static bool IsVisibilityProtected(Renderer renderer)
        {
            // A renderer counts as protected if the controller owns its replay visibility or has
            // suppressed it as invalid. With no instance, this is always false.
            return _instance != null && (_instance._replayVisibilityOwnedRenderers.Contains(renderer) ||
                _instance._suppressedInvalidReplayRenderers.Contains(renderer));
        }
        /// <summary>Only true for the explicit DedicatedDemo host and pass.</summary>
        public static bool IsDedicatedReplaySessionActive => _instance != null && _instance._hostMode == DemoHostMode.DedicatedDemo &&
            (_instance._replayWorldLoading || _instance._replayWorldReady);
        /// <summary>
        /// "Open" means the editor canvas exists and is enabled.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.enabled;
        public static float CurrentPlayhead => _instance?._playhead ?? 0f;
        public static bool IsRecording => _instance != null && _instance._recording;
        public static bool ShouldForceRecordingVisualPass => IsRecording;
        public static bool IsPlaying => _instance != null && _instance._playing;
        public static bool IsReplayWorldActive => _instance != null && (_instance._replayWorldReady || _instance._replayWorldLoading);
        public static bool IsReplayWorldReady => _instance != null && _instance._replayWorldReady;
        /// <summary>
        /// Unlike IsDedicatedReplaySessionActive, this is also true once a dedicated session has
        /// started, even with no world loading or ready.
        /// </summary>
        public static bool IsDedicatedReplaySession => _instance != null && (_instance._hostMode == DemoHostMode.DedicatedDemo ||
            _instance._dedicatedSessionStarted);
        public static bool IsIsolatedReplayWorld => _instance != null && _instance._replayWorldReady && _instance._hostMode == DemoHostMode.DedicatedDemo;
        /// <summary>
        /// When the editor is open, camera input is blocked unless an editor camera gesture is
        /// latched. Recording drive, open preferences and an owning choice menu block it
        /// regardless.
        /// </summary>
        public static bool BlockCameraInput => DriveRecording || SPTMVMUI.PreferencesOwnInput || SPTVFXChoiceMenu.OwnsInput ||
            (IsOpen && !CameraInputLatched);
        public static bool CameraInputLatched => _instance != null && IsOpen && _instance.EditorCameraGestureActive;
        /// <summary>
        /// True only with a ready replay world, and then only when recording, in session setup,
        /// navigating, or in a viewer mode other than the free camera or actor POV.
        /// </summary>
        public static bool OwnsCamera => _instance != null && _instance._replayWorldReady &&
            (DriveRecording || _instance.sessionSetupVisible() || _instance._cameraNavigationActive || (_instance._viewerMode != DemoViewerMode.Freecam && _instance._viewerMode != DemoViewerMode.ActorPovExperimental));
        /// <summary>
        /// These values fall back to a placeholder name and zero duration when there is no instance
        /// or no project.
        /// </summary>
        public static string CurrentProjectName => _instance?._project?.ProjectName ?? "(no demo loaded)";
        public static float CurrentDuration => _instance?._project?.Duration ?? 0f;

        public static List<SPTVFXDemoLibraryEntry> GetDemoLibrarySnapshot()
        {
            // Each call returns a fresh list, and with no instance that list is empty, never null.
            if (_instance == null) return new List<SPTVFXDemoLibraryEntry>();
            return BuildLibrarySnapshot(_instance._demoFiles);
        }
        public static List<SPTVFXDemoLibraryEntry> GetProjectLibrarySnapshot()
        {
            if (_instance == null) return new List<SPTVFXDemoLibraryEntry>();
            return BuildLibrarySnapshot(_instance._projectFiles);
        }
        private static List<SPTVFXDemoLibraryEntry> BuildLibrarySnapshot(
            IEnumerable<SPTVFXDemoController.DemoFileMetadata> files)
        {
            // Each metadata record becomes a display entry. The map name, duration and file size
            // are formatted to text, and the source demo is reduced to its file name, or an empty
            // string when the path is blank.
            return files.Select(metadata => new SPTVFXDemoLibraryEntry
            {
                Path = metadata.Path,
                ProjectName = metadata.ProjectName,
                Map = FriendlyMapName(metadata.Map),
                Duration = FormatTime(metadata.Duration),
                FileSize = FormatFileSize(metadata.FileSize),
                Frames = metadata.FrameCount,
                Actors = metadata.ActorCount,
                Replayable = metadata.Replayable,
                Loading = metadata.MetadataPending,
                InvalidReason = metadata.InvalidReason,
                IsPromotedProject = metadata.IsPromotedProject,
                SourceDemo = string.IsNullOrWhiteSpace(metadata.SourceDemoPath)
                    ? string.Empty : Path.GetFileName(metadata.SourceDemoPath),
                ModifiedUtc = metadata.ModifiedUtc
            }).ToList();
        }
        /// <summary>
        /// These four calls do nothing when there is no controller instance.
        /// </summary>
        public static void RefreshDemoLibrary() => _instance?.RefreshDemoList();
        public static void RefreshProjectLibrary() => _instance?.RefreshProjectList();
        public static void OpenDemoFolder() => _instance?.OpenDemosFolder();
        public static void OpenProjectFolder() => _instance?.OpenProjectsFolder();

        // ── External control surface ──────────────────────────────────────
        // Returns true only when the replay began switching to that exact
        // replayable demo. A failed or in-flight request returns false.
        public static bool WatchDemo(string path)
        {
            // Requests are rejected with no instance, a blank path, or a workspace switch already
            // in progress.
            if (_instance == null || string.IsNullOrWhiteSpace(path)) return false;
            if (_instance._workspaceSwitchInProgress)
                return false;
            // When a replay switch is possible, the request is handed to RequestReplaySwitch as a
            // demo (false), and its result is returned as-is.
            if (_instance.CanSwitchReplay) return _instance.RequestReplaySwitch(path, false);
            if (!_instance.RequireProjectLoadContext()) return false;
            if (!_instance.RequireEditorReady()) return false;
            // The path is matched case-insensitively against the demo list. A path that is not
            // listed returns false.
            int index = _instance._demoFiles.FindIndex(
                value => string.Equals(value.Path, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return false;
            var metadata = _instance._demoFiles[index];
            // Demos whose metadata is still loading or that are not replayable are refused, as are
            // requests made while a save or load is running.
            if (metadata.MetadataPending || !metadata.Replayable ||
                _instance._saveInProgress || _instance._loadInProgress) return false;
            // The selection index is set to the demo's position in _demoFiles before the watch
            // starts.
            _instance._selectedProject = index;
            // The load is asynchronous, so true means the watch was started, not that it finished.
            _instance.WatchSelectedDemoAsync(path, false);
            return true;
        }

        // Opens a promoted editable project from its exact path.
        public static bool WatchProject(string path)
        {
            // The gating is the same as WatchDemo, but the lookup uses the project list, the
            // selected index is left unchanged, and the switch or load is flagged as a project
            // (true).
            if (_instance == null || string.IsNullOrWhiteSpace(path)) return false;
            if (_instance._workspaceSwitchInProgress) return false;
            if (_instance.CanSwitchReplay) return _instance.RequestReplaySwitch(path, true);
            if (!_instance.RequireProjectLoadContext()) return false;
            if (!_instance.RequireEditorReady()) return false;
            var metadata = _instance._projectFiles.FirstOrDefault(
                value => string.Equals(value.Path, path, StringComparison.OrdinalIgnoreCase));
            if (metadata == null || metadata.MetadataPending || !metadata.Replayable ||
                _instance._saveInProgress || _instance._loadInProgress) return false;
            _instance.WatchSelectedDemoAsync(path, true);
            return true;
        }

        /// <summary>
        /// Promotion fails with false when there is no instance. Otherwise the result is whatever
        /// StartProjectPromotion returns.
        /// </summary>
        public static bool PromoteDemo(string path, string projectName) =>
            _instance != null && _instance.StartProjectPromotion(path, projectName);
        /// <summary>
        /// This overload discards the renamed path.
        /// </summary>
        public static bool RenameProject(string path, string projectName) =>
            RenameProject(path, projectName, out _);
        internal static bool RenameProject(string path, string projectName, out string renamedPath)
        {
            // The out value must be set before the short-circuit, so it stays null when there is
            // no instance.
            renamedPath = null;
            return _instance != null && _instance.RenamePromotedProject(path, projectName, out renamedPath);
        }
        /// <summary>
        /// Deletion returns false with no instance. Otherwise it returns the result of
        /// DeletePromotedProject.
        /// </summary>
        public static bool DeleteProject(string path) =>
            _instance != null && _instance.DeletePromotedProject(path);
    }
}
