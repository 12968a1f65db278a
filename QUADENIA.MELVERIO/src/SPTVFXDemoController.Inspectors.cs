/*
 * Builds and drives the right-hand inspector area. ShowContextInspector activates, focuses and
 * docks a panel and records it as the active inspector, which the windows' close actions later
 * close through the workspace panel path. OpenSelectedContextInspector sends the selected track to
 * its editor: it checks for manual drive first and then switches on the track kind. The track
 * properties window is built hidden, and RefreshTimelineTrackInspector fills its labels from the
 * selected track and the key being edited. Shared builders make sliders, number fields and camera
 * rig rows: a slider change writes into _cameraRigDraft and marks a live preview, and a KEY button
 * commits its channel.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // The right-hand context inspector (one at a time), its shared field builders, and the
    // windows that open in it: track properties and the camera option windows.
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// A null panel returns before anything changes, so the previously active inspector stays
        /// recorded. For a registered workspace window, ClosedByUser is cleared so the panel counts
        /// as open again. The panel is then activated, focused, stored as the active inspector and
        /// synced with the dock.
        /// </summary>
        private void ShowContextInspector(RectTransform panel)
        {
            if (panel == null) return;
            // Find yields null for a panel that is not a registered workspace window; in that case
            // only the flag reset is skipped.
            WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == panel);
            if (window != null) window.ClosedByUser = false;
            panel.gameObject.SetActive(true);
            FocusWorkspacePanel(panel);
            _activeContextInspector = panel;
            SyncInspectorDock(panel);
        }

        /// <summary>
        /// Nothing happens when no inspector has been shown yet; otherwise the active panel is
        /// closed through the shared workspace close path.
        /// </summary>
        private void CloseContextInspector()
        {
            if (_activeContextInspector != null) CloseWorkspacePanel(_activeContextInspector);
        }

        // Opens the inspector that edits the selected track's subject.
        private void OpenSelectedContextInspector()
        {
            // A negative index, or an index left past the end after tracks were removed, returns
            // without opening anything.
            if (_project?.Tracks == null || _selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count) return;
            DemoTimelineTrack track = _project.Tracks[_selectedTrack];
            // The manual drive check runs before the switch, so a manually driven track opens the
            // drive window whatever its Kind is.
            if (DriveData.IsManual(track)) { OpenDriveWindow(); return; }
            switch (track.Kind)
            {
                case DemoTrackKind.WorldObject:
                    // The animation target is selected by key, path and name, and edit mode is
                    // turned on, before the inspector is shown and refreshed.
                    SPTVFXWorldEditorController.SelectAnimationTarget(track.TargetKey, track.TargetPath, track.TargetName, false);
                    SPTVFXWorldEditorController.SetEditMode(true);
                    ShowContextInspector(_worldEditorInspector);
                    UpdateWorldEditorInspector();
                    break;
                case DemoTrackKind.ActorPose: OpenActorPoseTrack(track); break;
                case DemoTrackKind.CameraRig: OpenCameraRigWindow(); break;
                case DemoTrackKind.ObjectSpeed: OpenRouteMotionWindow(); break;
                // Any kind without a dedicated editor falls back to the generic track properties
                // window.
                default: OpenTimelineTrackInspector(); break;
            }
        }

        private void OpenTimelineTrackInspector()
        {
            // Only an empty or missing track list is refused here. A selection that is out of
            // range still opens the window, and the refresh then shows "NO TRACK SELECTED".
            if (_project?.Tracks == null || _project.Tracks.Count == 0)
            {
                ShowEditorNotification("Open a project with timeline tracks first.", false);
                return;
            }
            ShowContextInspector(_timelineTrackInspectorWindow);
            RefreshTimelineTrackInspector();
        }

        private void BuildTimelineTrackInspectorWindow()
        {
            // Child positions below are offsets from the top of this window, which is
            // WorkspaceInspectorWidth wide and 330 tall.
            _timelineTrackInspectorWindow = Top("Track properties", _canvasObject.transform, 0f, 0f, WorkspaceInspectorWidth, 330f);
            Image(_timelineTrackInspectorWindow, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_timelineTrackInspectorWindow, "TRACK PROPERTIES", CloseContextInspector);
            _timelineTrackInspectorTitle = Text("Track", _timelineTrackInspectorWindow, "", 14, FontStyle.Bold, TextColor, WorkspaceInspectorInset, 54f, 504f, AnimatorRowHeight);
            _timelineTrackInspectorDetails = Text("Details", _timelineTrackInspectorWindow, "", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 84f, 504f, 58f);
            // Only the label component of this button is kept, so the refresh can rewrite its text
            // and colour. The click checks the selection bounds again, because the selected track
            // can change after the window is built.
            _timelineTrackInspectorEnabled = Button(_timelineTrackInspectorWindow, "Enabled", WorkspaceInspectorInset, 150f, 160f, BoneCamRowHeight, () =>
            {
                if (_project?.Tracks != null && _selectedTrack >= 0 && _selectedTrack < _project.Tracks.Count) ToggleTimelineTrackEnabled(_project.Tracks[_selectedTrack]);
            }, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(_timelineTrackInspectorWindow, "Add key", 186f, 150f, 160f, BoneCamRowHeight, AddKeyToSelectedTrack, false, true);
            Button(_timelineTrackInspectorWindow, "Delete key", 354f, 150f, 168f, BoneCamRowHeight, DeleteSelectedKey, true, true);
            _timelineTrackInspectorEase = Button(_timelineTrackInspectorWindow, "Easing", WorkspaceInspectorInset, 190f, 246f, BoneCamRowHeight, CycleEase, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(_timelineTrackInspectorWindow, "Curves…", 272f, 190f, 250f, BoneCamRowHeight, OpenGraphEditor, false, true);
            Text("Help", _timelineTrackInspectorWindow, "Keys are added at the playhead. Select a key on the timeline to change its easing.", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 236f, 504f, WorkspaceHeaderHeight);
            // The window stays hidden until ShowContextInspector activates it.
            _timelineTrackInspectorWindow.gameObject.SetActive(false);
        }

        private void RefreshTimelineTrackInspector()
        {
            // This returns early while the window is hidden, so callers must show the window
            // before refreshing it, as OpenTimelineTrackInspector does.
            if (_timelineTrackInspectorWindow == null || !_timelineTrackInspectorWindow.gameObject.activeSelf || _timelineTrackInspectorTitle == null) return;
            if (_project?.Tracks == null || _selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count)
            {
                _timelineTrackInspectorTitle.text = "NO TRACK SELECTED";
                _timelineTrackInspectorDetails.text = string.Empty;
                return;
            }
            DemoTimelineTrack track = _project.Tracks[_selectedTrack];
            DemoTimelineKey key = GetEditingTimelineKey(track);
            // A null key list counts as zero keys. The time range below is then left out, so Min
            // and Max never run on an empty or null list.
            int count = track.Keys?.Count ?? 0;
            _timelineTrackInspectorTitle.text = CompactUiValue(DisplayTrackName(track), 40, "UNTITLED").ToUpperInvariant();
            // Example: a track with three keys at 1, 2.5 and 4 gives "<Kind>  /  3 keys  /  <1> –
            // <4>" followed by a playhead line. A single key uses " key", and zero keys drops the
            // range part.
            _timelineTrackInspectorDetails.text = track.Kind + "  /  " + count + (count == 1 ? " key" : " keys")
                + (count > 0 ? "  /  " + FormatTime(track.Keys.Min(k => k.Time)) + " – " + FormatTime(track.Keys.Max(k => k.Time)) : string.Empty)
                + "\nPlayhead " + FormatTime(_playhead) + (key != null ? "  /  key at " + FormatTime(key.Time) : "  /  no key selected");
            _timelineTrackInspectorEnabled.text = track.Enabled ? "ENABLED" : "DISABLED";
            _timelineTrackInspectorEnabled.color = track.Enabled ? Accent : Muted;
            // The easing label reads NO KEY when GetEditingTimelineKey finds no key to edit.
            _timelineTrackInspectorEase.text = "EASING  " + (key != null ? key.Ease.ToString().ToUpperInvariant() : "NO KEY");
        }

        private void BuildGraphWindow()
        {
            BuildWorkspaceCurveEditor();
        }

        // A horizontal slider; begin and end bracket a pointer drag, changed gets every value.
        private Slider BuildInspectorSlider(Transform parent, float left, float top, float width, float min, float max, Action begin, Action<float> changed, Action end)
        {
            // The slider is assembled by hand: a thin inset track strip, a fill rect that the
            // Slider resizes, and a handle area inset 6 on each side. The handle image doubles as
            // the target graphic for hover and press tinting.
            RectTransform rect = Top("Slider", parent, left, top, width, 18f);
            Image(TopStretch("Track", rect, 0f, 7f, 0f, 4f), SPTVFXUITheme.Inset, false);
            RectTransform fillArea = StretchChild("Fill Area", rect, 0f, 7f, 0f, 7f);
            RectTransform fill = StretchChild("Fill", fillArea, 0f, 0f, 0f, 0f);
            Image(fill, Accent, false);
            RectTransform handleArea = StretchChild("Handle Slide Area", rect, 6f, 0f, 6f, 0f);
            RectTransform handle = Rect("Handle", handleArea, Vector2.zero, new Vector2(0f, 1f), new Vector2(12f, 0f), Vector2.zero);
            Image handleImage = Image(handle, TextColor, true);
            Slider slider = rect.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            slider.minValue = min;
            slider.maxValue = max;
            // The wrapper tolerates a null changed callback. Slider raises onValueChanged on every
            // value change from the user, but not for SetValueWithoutNotify.
            slider.onValueChanged.AddListener(value => changed?.Invoke(value));
            // Slider has no drag start or end events of its own, so begin and end are stored on
            // this component.
            WorldEditorLiveSliderEvents events = rect.gameObject.AddComponent<WorldEditorLiveSliderEvents>();
            events.OnBegin = begin;
            events.OnEnd = end;
            return slider;
        }

        // A number field beside a slider; it accepts decimals only.
        private TMP_InputField BuildInspectorNumberInput(Transform parent, float left, float top, float width)
        {
            TMP_InputField input = TextInput(parent, "0", left, top, width, 24f);
            // DecimalNumber limits typing to digits, one decimal point and a sign, and the field
            // holds at most 16 characters.
            input.contentType = TMP_InputField.ContentType.DecimalNumber;
            input.characterLimit = 16;
            return input;
        }

        // The typed number, or the fallback when the field is missing or does not parse.
        private static float ReadInspectorNumber(TMP_InputField input, float fallback)
        {
            if (input == null) return fallback;
            // The invariant culture makes "1.5" parse the same on every system locale. Empty text,
            // non-numbers, NaN and values that parse to infinity all return the fallback.
            return float.TryParse(input.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && !float.IsNaN(value) && !float.IsInfinity(value)
                ? value : fallback;
        }

        // Shows a value in a field and its slider without raising their change events.
        private static void WriteInspectorScalar(TMP_InputField input, Slider slider, float value)
        {
            // "0.###" shows at most three decimals, for example 2.34567 becomes "2.346" and 5
            // becomes "5". Either control may be null and is then skipped.
            input?.SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture));
            // Only the slider is clamped to its range. A value of 30 on a 0.7 to 22 slider puts
            // the handle at 22 while the field still shows 30.
            slider?.SetValueWithoutNotify(Mathf.Clamp(value, slider.minValue, slider.maxValue));
        }

        // One camera rig row: label, slider, value and the channel's key button.
        private Slider BuildCameraRigSlider(RectTransform parent, string label, float top, float min, float max, DemoCameraRigChannels channel, string action, Action<float> write, out TextMeshProUGUI value)
        {
            Text(label + " label", parent, label, 11, FontStyle.Normal, TextColor, 16f, top, 126f, BoneCamRowHeight);
            // Begin and end do nothing for rig rows. Changes are ignored while _cameraRigUiSyncing
            // is set or no draft exists, so pushing values back into the UI or moving a slider
            // before a draft is loaded neither writes the draft nor marks a preview.
            Slider slider = BuildInspectorSlider(parent, 148f, top + 6f, 226f, min, max, () => { }, v =>
            {
                if (_cameraRigUiSyncing || _cameraRigDraft == null) return;
                write(v);
                // The draft field is written first, then only this channel is flagged as
                // previewed.
                MarkCameraRigPreview(channel);
            }, () => { });
            value = Text(label + " value", parent, string.Empty, 11, FontStyle.Bold, Accent, 382f, top, 64f, BoneCamRowHeight);
            value.alignment = TextAlignmentOptions.MidlineRight;
            // KEY commits just this row's channel, using the given action text as its label.
            TextMeshProUGUI key = Button(parent, "KEY", 452f, top, 72f, BoneCamRowHeight, () => CommitCameraRigChannels(channel, action), false, true).GetComponentInChildren<TextMeshProUGUI>();
            // Only the first label registered for a channel is kept; building the same channel
            // again does not replace it.
            if (!_cameraRigKeyLabels.ContainsKey(channel)) _cameraRigKeyLabels[channel] = key;
            return slider;
        }

        // Camera rig, bone camera, follow camera and dolly camera windows.
        private void BuildCameraOptionWindows()
        {
            // Each builder creates its window hidden; they only become visible through
            // ShowContextInspector.
            BuildCameraRigWindow();
            BuildBoneCamWindow();
            BuildFollowCamWindow();
            BuildDollyCamWindow();
        }

        private void BuildCameraRigWindow()
        {
            // Like the other camera windows, its close action is CloseContextInspector, so closing
            // it goes through the shared inspector close path.
            RectTransform window = _cameraRigWindow = BuildSmallWindow("Camera", "CAMERA", Vector2.zero, WorkspaceInspectorWidth, 560f, CloseContextInspector);
            _cameraRigStatus = Text("Status", window, string.Empty, 11, FontStyle.Normal, Muted, 16f, 50f, 508f, 40f);
            // The four toggle buttons keep their labels so their state can be shown in the text.
            _cameraRigFocusLabel = Button(window, "FOCUS", 16f, 96f, 122f, BoneCamRowHeight, ToggleCameraRigFocus, false, true).GetComponentInChildren<TextMeshProUGUI>();
            _cameraRigLookAtLabel = Button(window, "LOOK AT", 144f, 96f, 122f, BoneCamRowHeight, ToggleCameraRigLookAt, false, true).GetComponentInChildren<TextMeshProUGUI>();
            _cameraRigFollowLabel = Button(window, "FOLLOW", 272f, 96f, 122f, BoneCamRowHeight, ToggleCameraRigFollow, false, true).GetComponentInChildren<TextMeshProUGUI>();
            _cameraRigHorizonLabel = Button(window, "HORIZON", 400f, 96f, 124f, BoneCamRowHeight, ToggleCameraRigHorizon, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(window, "Target actor", 16f, 134f, 122f, BoneCamRowHeight, UseSelectedActorAsCameraRigTarget, false, true);
            Button(window, "Target object", 144f, 134f, 122f, BoneCamRowHeight, UseSelectedMapObjectAsCameraRigTarget, false, true);
            Button(window, "Pick target", 272f, 134f, 122f, BoneCamRowHeight, StartCameraRigPickMode, false, true);
            Button(window, "Clear target", 400f, 134f, 124f, BoneCamRowHeight, ClearCameraRigTarget, true, true);
            Button(window, "Capture follow offset", 16f, 172f, 250f, BoneCamRowHeight, CaptureCameraRigFollowOffset, false, true);
            // Key target commits the target together with the focus, look-at, follow and horizon
            // toggles and the follow offset as one combined channel set under one action.
            Button(window, "Key target", 272f, 172f, 252f, BoneCamRowHeight, () => CommitCameraRigChannels(DemoCameraRigChannels.Target | DemoCameraRigChannels.FocusEnabled | DemoCameraRigChannels.LookAtEnabled | DemoCameraRigChannels.FollowEnabled | DemoCameraRigChannels.KeepHorizon | DemoCameraRigChannels.FollowOffset, "Key Camera Target"), false, true);
            // Each row binds a slider range and a channel to one draft field, for example aperture
            // 0.7 to 22 and focus distance 0.1 to 250.
            _cameraRigApertureSlider = BuildCameraRigSlider(window, "APERTURE", 214f, 0.7f, 22f, DemoCameraRigChannels.Aperture, "Adjust Aperture", v => _cameraRigDraft.Aperture = v, out _cameraRigApertureLabel);
            _cameraRigManualFocusSlider = BuildCameraRigSlider(window, "FOCUS DISTANCE", 254f, 0.1f, 250f, DemoCameraRigChannels.ManualFocusDistance, "Adjust Focus Distance", v => _cameraRigDraft.ManualFocusDistance = v, out _cameraRigManualFocusLabel);
            _cameraRigFocusOffsetSlider = BuildCameraRigSlider(window, "FOCUS OFFSET", 294f, -20f, 20f, DemoCameraRigChannels.FocusOffset, "Adjust Focus Offset", v => _cameraRigDraft.FocusOffset = v, out _cameraRigFocusOffsetLabel);
            _cameraRigFocusTransitionSlider = BuildCameraRigSlider(window, "FOCUS TRANSITION", 334f, 0.05f, 50f, DemoCameraRigChannels.FocusTransition, "Adjust Focus Transition", v => _cameraRigDraft.FocusTransition = v, out _cameraRigFocusTransitionLabel);
            _cameraRigPositionDampingSlider = BuildCameraRigSlider(window, "POSITION DAMPING", 374f, 0f, BoneCamRowHeight, DemoCameraRigChannels.PositionDamping, "Adjust Position Damping", v => _cameraRigDraft.PositionDamping = v, out _cameraRigPositionDampingLabel);
            _cameraRigRotationDampingSlider = BuildCameraRigSlider(window, "ROTATION DAMPING", 414f, 0f, BoneCamRowHeight, DemoCameraRigChannels.RotationDamping, "Adjust Rotation Damping", v => _cameraRigDraft.RotationDamping = v, out _cameraRigRotationDampingLabel);
            // Key all commits the whole draft, while each row's KEY button commits only its own
            // channel.
            Button(window, "Key all", 16f, 460f, 122f, BoneCamRowHeight, () => CommitCameraRigDraft("Key Camera Rig"), false, true);
            Button(window, "Revert preview", 144f, 460f, 122f, BoneCamRowHeight, RevertCameraRigPreview, false, true);
            Button(window, "Delete key", 272f, 460f, 122f, BoneCamRowHeight, DeleteNearestCameraRigKey, true, true);
            Button(window, "Shake…", 400f, 460f, 124f, BoneCamRowHeight, OpenCameraShakeWindow, false, true);
            Text("Help", window, "Changes preview live. KEY writes the channel at the playhead.", 11, FontStyle.Normal, Muted, 16f, 500f, 508f, WorkspaceHeaderHeight);
            window.gameObject.SetActive(false);
        }

        private void BuildBoneCamWindow()
        {
            RectTransform window = _boneCamWindow = BuildSmallWindow("Bonecam", "BONECAM", Vector2.zero, WorkspaceInspectorWidth, 560f, CloseContextInspector);
            _boneCamStatus = Text("Status", window, string.Empty, 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 50f, 504f, 64f);
            // The bone list is a clipped viewport with RectMask2D and a content rect scrolled by a
            // vertical-only, clamped ScrollRect; one wheel step scrolls by BoneCamRowHeight.
            _boneCamListViewport = Top("Bone list", window, WorkspaceInspectorInset, 122f, 504f, 240f);
            Image(_boneCamListViewport, SPTVFXUITheme.Inset, true);
            _boneCamListViewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = TopStretch("Bone list content", _boneCamListViewport, 0f, 0f, 0f, 240f);
            // With a top pivot and a zero anchored position, the content's top edge starts at the
            // viewport's top, and any added height extends downward.
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            _boneCamListContent = content;
            ScrollRect scroll = _boneCamListViewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = _boneCamListViewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = BoneCamRowHeight;
            _boneCamActions = Top("Bone actions", window, WorkspaceInspectorInset, 466f, 504f, 32f);
            Button(_boneCamActions, "Pick bone in view", 0f, 0f, 166f, 32f, StartBonePickMode, false, true);
            Button(_boneCamActions, "Reset camera", 170f, 0f, 166f, 32f, ResetBoneCamCamera, false, true);
            // Freecam leaves this window's mode by switching the viewer mode directly.
            Button(_boneCamActions, "Freecam", 340f, 0f, 164f, 32f, () => SetViewerMode(DemoViewerMode.Freecam), false, true);
            _boneCamHint = Text("Hint", window, "RMB drag orbits the bone, the wheel changes the field of view.", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 508f, 504f, WorkspaceRowHeight);
            window.gameObject.SetActive(false);
        }

        private void BuildFollowCamWindow()
        {
            RectTransform window = _followCamWindow = BuildSmallWindow("Followcam", "FOLLOWCAM", Vector2.zero, WorkspaceInspectorWidth, 196f, CloseContextInspector);
            _followCamStatus = Text("Status", window, string.Empty, 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 50f, 504f, 58f);
            Button(window, "Auto center", WorkspaceInspectorInset, 120f, 246f, BoneCamRowHeight, () =>
            {
                // Toggling auto center also clears user control of the orbit, so the automatic aim
                // is not overridden by an earlier user orbit.
                _followAutoAimCenter = !_followAutoAimCenter;
                _followOrbitUserControlled = false;
                RefreshFollowCamWindow();
            }, false, true);
            Button(window, "Freecam", 276f, 120f, 246f, BoneCamRowHeight, () => SetViewerMode(DemoViewerMode.Freecam), false, true);
            window.gameObject.SetActive(false);
        }

        private void BuildDollyCamWindow()
        {
            RectTransform window = _dollyCamWindow = BuildSmallWindow("Dollycam", "DOLLYCAM", Vector2.zero, WorkspaceInspectorWidth, 268f, CloseContextInspector);
            _dollyCamStatus = Text("Status", window, string.Empty, 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 50f, 504f, 44f);
            Button(window, "Add camera key", WorkspaceInspectorInset, 104f, 246f, BoneCamRowHeight, AddCameraKeyFromDollyWindow, false, true);
            Button(window, "Easing…", 276f, 104f, 246f, BoneCamRowHeight, CycleNearestCameraKeyEase, false, true);
            _dollyPathLabel = Button(window, "Path: shown", WorkspaceInspectorInset, 142f, 246f, BoneCamRowHeight, ToggleDollyPath, false, true).GetComponentInChildren<TextMeshProUGUI>();
            // The variable is declared before assignment so the click lambda can capture it and
            // anchor the choice list to this button; it is assigned before any click can happen.
            Button interpolation = null;
            interpolation = Button(window, "Path: Catmull-Rom", 276f, 142f, 246f, BoneCamRowHeight, () => ShowWorkspaceChoices(interpolation.transform as RectTransform,
                new[] { "Linear", "Catmull-Rom", "Keyframed tangents" }, name => SetDollyInterpolation(name == "Linear" ? DollyPathInterpolation.Linear
                    : name == "Catmull-Rom" ? DollyPathInterpolation.CatmullRom : DollyPathInterpolation.KeyframedTangents)), false, true);
            // The interpolation button's label is kept so it can show the current mode.
            _dollyInterpolationLabel = interpolation.GetComponentInChildren<TextMeshProUGUI>();
            Text("Help", window, "Camera keys form the dolly path. Click a path point in the view to jump to its key.", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 186f, 504f, WorkspaceHeaderHeight);
            window.gameObject.SetActive(false);
        }
    }
}
