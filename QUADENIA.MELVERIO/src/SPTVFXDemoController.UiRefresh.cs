/*
 * Keeps the demo editor's labels, windows, export range and timeline in step with the loaded
 * project, and supplies the small builders (rects, images, text, buttons, inputs) that lay out
 * that UI in code. RefreshAll is the broad pass: it fills in missing tracks and export settings,
 * then calls the narrower refreshers. Those overlap: RefreshTimeOnly also refreshes viewer labels
 * and the track inspector, so one RefreshAll can update some windows more than once. It also
 * samples the dolly camera path by time and changes path settings behind an undo step.
 * DeactivateEditorInput turns off the editor's own EventSystem and points EventSystem.current at
 * another live one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns at once when the editor's EventSystem object is missing or already inactive, so
        /// a repeated call does nothing and leaves _previousEventSystem as it is.
        /// </summary>
        private void DeactivateEditorInput()
        {
            if (_eventSystemObject == null || !_eventSystemObject.activeSelf)
                return;

            _eventSystemObject.SetActive(false);
            // EventSystem.current is changed only if it is null, is the editor's own system, or is
            // disabled; a working system that some other code has already made current is left in
            // place.
            if (EventSystem.current == null
                || EventSystem.current == _eventSystem
                || !EventSystem.current.isActiveAndEnabled)
            {
                // The system saved before the editor took over wins, but only while it is still
                // active and enabled.
                EventSystem restored = _previousEventSystem != null && _previousEventSystem.isActiveAndEnabled
                    ? _previousEventSystem
                    : null;
                if (restored == null)
                {
                    // FindObjectsOfTypeAll also returns inactive objects and objects that are not
                    // in a scene, so the checks keep only enabled scene instances other than the
                    // editor's. The first match is used, and if none is found current becomes
                    // null.
                    foreach (EventSystem candidate in Resources.FindObjectsOfTypeAll<EventSystem>())
                    {
                        if (candidate != null
                            && candidate != _eventSystem
                            && candidate.gameObject != null
                            && candidate.gameObject.scene.IsValid()
                            && candidate.isActiveAndEnabled)
                        {
                            restored = candidate;
                            break;
                        }
                    }
                }
                EventSystem.current = restored;
                DemoLog(
                    "editor EventSystem deactivated | restoredCurrent=" +
                    (restored != null ? restored.gameObject.name : "(null)"));
            }
            // Cleared on every path past the early return, so the next activation records a fresh
            // previous system.
            _previousEventSystem = null;
        }
        /// <summary>
        /// Does nothing until both a project and the canvas exist; a null message leaves the status
        /// line unchanged.
        /// </summary>
        private void RefreshAll(string message = null)
        {
            if (_project == null || _canvasObject == null) return;
            // Runs before the lookup below, which indexes _project.Tracks with _selectedTrack and
            // has no range check of its own.
            EnsureTracks(false);
            if (_project.Export == null) _project.Export = new DemoExportSettings();
            // The stored name is not pushed into a focused field, so text the user is typing is
            // not overwritten; SetTextWithoutNotify keeps the write from firing the field's change
            // handlers.
            if (_exportName != null && !_exportName.isFocused)
                _exportName.SetTextWithoutNotify(_project.Export.OutputName);
            RefreshRecordingStatsOnly(true);
            if (_trackInspector != null)
            {
                DemoTimelineTrack track = _project.Tracks[_selectedTrack];
                _trackInspector.text = CompactUiValue(track.Name, 28, "UNTITLED").ToUpperInvariant()
                    + "  •  " + track.Keys.Count + (track.Keys.Count == 1 ? " KEY" : " KEYS");
                // With no key to edit, the curve preview shows a Linear ease with the default
                // handle heights 0.25 and 0.75; SetVerticesDirty makes the curve graphic rebuild
                // its mesh.
                DemoTimelineKey key = GetEditingTimelineKey(track);
                _easeLabel.text = "EASING  " + (key != null ? key.Ease.ToString().ToUpperInvariant() : "NO KEY");
                _curve.Ease = key != null ? key.Ease : DemoEase.Linear;
                _curve.InY = key != null ? key.InHandle.y : 0.25f; _curve.OutY = key != null ? key.OutHandle.y : 0.75f;
                _curve.SetVerticesDirty();
            }
            if (message != null) SetStatus(message);
            RefreshDiagnosticsOnly();
            RefreshTimeOnly();
            UpdateExportWindow();
            RebuildTimeline();
            RefreshMotionDirectorWindow();
            if (_cameraRigWindow != null && _cameraRigWindow.gameObject.activeSelf)
                RefreshCameraRigWindow();
            RefreshTimelineTrackInspector();
            RefreshWorkspaceCurve();
            RefreshGarageDriver();
            // Pose fields are reloaded from the actor only while the pose inspector is visible and
            // _poseDirty is false, so unsaved pose edits are not replaced.
            if (_actorPoseInspector != null && _actorPoseInspector.gameObject.activeSelf
                && !_poseDirty)
            {
                LoadActorPoseDraft();
                SyncPoseEuler();
                RefreshActorPoseFields();
            }
        }
        /// <summary>
        /// Missing collections count as zero. force also refreshes diagnostics, and RefreshTimeOnly
        /// always runs. The grenade part is left out at 0 and pluralised above 1, for example 1
        /// gives "1 GRENADE" and 3 gives "3 GRENADES".
        /// </summary>
        private void RefreshRecordingStatsOnly(bool force)
        {
            if (_project == null) return;
            int frames = _project.Frames?.Count ?? 0;
            int actors = _project.Actors?.Count ?? 0;
            int events = _project.Events?.Count ?? 0;
            int grenades = _project.Grenades?.Count ?? 0;
            if (_projectLabel != null)
            {
                string projectName = CompactUiValue(_project.ProjectName, 28, "UNTITLED");
                string map = CompactUiValue(_project.MapId, 18, "NO MAP");
                // "DEMO" means no project file path is set; any non-empty path shows "PROJECT".
                string state = string.IsNullOrEmpty(_activeProjectFilePath) ? "DEMO" : "PROJECT";
                _projectLabel.text = state + "  " + projectName.ToUpperInvariant()
                    + (_projectDirty ? "  •  UNSAVED" : string.Empty) + "  •  " + map.ToUpperInvariant() + "\n"
                    + frames + " FRAMES  •  " + actors + " ACTORS  •  " + events + " EVENTS"
                    + (grenades > 0
                    ? "  •  " + grenades + " GRENADE" + (grenades == 1 ? string.Empty : "S")
                    : string.Empty);
            }

            RefreshTimeOnly();
            if (force)
                RefreshDiagnosticsOnly();
        }
        /// <summary>
        /// Skipped when the label is missing or hidden in the hierarchy, so frequent calls cost
        /// little.
        /// </summary>
        private void RefreshDiagnosticsOnly()
        {
            if (_diagnosticsLabel == null
                || !_diagnosticsLabel.gameObject.activeInHierarchy)
                return;
            int actorCount = _project?.Actors?.Count ?? 0;
            int nativeReady = GetNativeReadyCount(_project);
            // Native, proxy and failure counts are shown only when there is at least one proxy or
            // failure; otherwise a ready/total count is shown. For example 3 native, 1 proxy and
            // no failures gives "3 NATIVE • 1 PROXY", and 4 of 4 ready gives "4/4 ACTORS READY".
            string actorSummary = actorCount == 0
                ? "NO ACTORS RECORDED"
                : _proxyActorCount > 0 || _nativeFailureCount > 0
                ? _nativeActorCount + " NATIVE  •  " + _proxyActorCount + " PROXY"
                + (_nativeFailureCount > 0
                    ? "  •  " + _nativeFailureCount + " FAILED"
                    : string.Empty)
                : nativeReady + "/" + actorCount + " ACTORS READY";
            // The four known states get fixed wording, and any other value shows its enum name in
            // upper case.
            string state = _demoState == DemoModeState.DebugHostReady
                ? "DEBUG HOST READY"
                : _demoState == DemoModeState.EnteringDemoMode
                ? "ENTERING DEMO"
                : _demoState == DemoModeState.DemoModeReady
                ? "DEMO READY"
                : _demoState == DemoModeState.ExitingDemoMode
                ? "EXITING DEMO"
                : _demoState.ToString().ToUpperInvariant();
            string host = _hostMode == DemoHostMode.DedicatedDemo
                ? "DEDICATED DEMO"
                : _hostMode == DemoHostMode.DebugCurrentRaid
                ? "DEBUG RAID"
                : "NO HOST";
            _diagnosticsLabel.text = state + "  •  " + host + "\n" + actorSummary;
        }
        /// <summary>
        /// Null or whitespace input returns fallback unchanged. Line breaks become spaces, and text
        /// longer than maxLength is cut to maxLength-1 characters plus an ellipsis, so a
        /// 30-character name with maxLength 28 becomes 27 characters plus "…". Mathf.Max keeps at
        /// least one character when maxLength is 1 or less.
        /// </summary>
        private static string CompactUiValue(string value, int maxLength, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            string compact = value.Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();
            return compact.Length > maxLength
                ? compact.Substring(0, Mathf.Max(1, maxLength - 1)) + "…"
                : compact;
        }
        /// <summary>
        /// Updates mode labels, then refreshes only the camera windows that are active.
        /// </summary>
        private void RefreshViewerLabels()
        {
            if (_replayModeLabel != null) _replayModeLabel.text = FriendlyReplayMode(_replayMode).ToUpperInvariant();
            if (_viewerLabel != null) _viewerLabel.text = FriendlyViewerMode(_viewerMode).ToUpperInvariant();
            if (_cameraModeDropdownLabel != null)
                _cameraModeDropdownLabel.text = FriendlyViewerMode(_viewerMode).ToUpperInvariant();
            if (_boneCamWindow != null && _boneCamWindow.gameObject.activeSelf)
            {
                RefreshBoneCamWindow();
            }
            if (_followCamWindow != null && _followCamWindow.gameObject.activeSelf)
            {
                RefreshFollowCamWindow();
            }
            if (_dollyCamWindow != null && _dollyCamWindow.gameObject.activeSelf)
            {
                RefreshDollyCamWindow();
            }
            if (_cameraRigWindow != null && _cameraRigWindow.gameObject.activeSelf)
            {
                RefreshCameraRigWindow();
            }
            if (_project?.Actors != null && _project.Actors.Count > 0)
            {
                // The selected index is clamped before it is used, so an actor list that has
                // shrunk cannot push the index out of range.
                _selectedActorIndex = Mathf.Clamp(
                    _selectedActorIndex, 0, _project.Actors.Count - 1);
                DemoActorDefinition actor = _project.Actors[_selectedActorIndex];
                DemoActorState state = GetSelectedActorState();
                // A spawned native actor reads "RECORDED VISUAL", a spawned non-native one "PROXY
                // FALLBACK", and an actor with no replay entry "NOT SPAWNED".
                bool spawned = _replayActors.TryGetValue(actor.Id, out ReplayActor replay);
                string nativeStatus = spawned
                    ? replay.IsNative ? "RECORDED VISUAL" : "PROXY FALLBACK"
                    : "NOT SPAWNED";
                // The failure text is taken from the first available source: the spawned replay's
                // reason, then _nativeActorFailures by id (a null id is looked up as the empty
                // string, because dictionary keys cannot be null), then a message about a missing
                // profile. The third label line appears only when one of these is found.
                string nativeFailure = spawned ? replay.NativeFailureReason : null;
                if (string.IsNullOrEmpty(nativeFailure))
                    _nativeActorFailures.TryGetValue(actor.Id ?? string.Empty, out nativeFailure);
                if (string.IsNullOrEmpty(nativeFailure)
                    && string.IsNullOrEmpty(actor.ProfileJson))
                    nativeFailure = "NATIVE PROFILE MISSING";
                if (_actorLabel != null)
                    _actorLabel.text = CompactUiValue(FriendlyActorName(actor.Name), 28, "UNKNOWN ACTOR").ToUpperInvariant() + "  •  " + nativeStatus + "\n"
                    + CompactUiValue(actor.Side, 14, "UNKNOWN").ToUpperInvariant() + " / "
                    + CompactUiValue(actor.Role, 18, "UNKNOWN").ToUpperInvariant()
                    + "  •  " + (state == null ? "OFF TIMELINE" : state.Alive ? "ALIVE" : "DEAD")
                    + (string.IsNullOrEmpty(nativeFailure) ? string.Empty : "\n"
                        + CompactUiValue(nativeFailure, 48, "NATIVE REPLAY ERROR").ToUpperInvariant());
            }
            else if (_actorLabel != null)
                _actorLabel.text = "NO RECORDED ACTORS";

            DemoExportSettings export = _project?.Export;
            if (_exportLabel != null && export != null)
                _exportLabel.text = FormatTime(export.StartTime)
                    + "–" + FormatTime(GetExportEndTime(export)) + "  •  "
                    + export.Width + "×" + export.Height + "\n"
                    + export.FrameRate + " FPS  •  CRF " + export.Crf + "  •  "
                    + export.Preset.ToUpperInvariant();
        }
        /// <summary>
        /// Duration has a floor of 1 ms so the fractions below never divide by zero. Start is
        /// clamped into the clip and end into [start, duration], so end never comes before start.
        /// With duration 20, StartTime 5 and end 15, the fractions are 0.25 and 0.75, the selection
        /// spans that part of the bar's width, and both handles sit at those x anchors, 10 px below
        /// its top edge.
        /// </summary>
        private void UpdateExportWindow()
        {
            DemoExportSettings export = _project?.Export;
            if (export == null)
                return;

            EnsureExportRange();
            float duration = Mathf.Max(0.001f, _project.Duration);
            float start = Mathf.Clamp(export.StartTime, 0f, duration);
            float end = Mathf.Clamp(GetExportEndTime(export), start, duration);
            float startFraction = Mathf.Clamp01(start / duration);
            float endFraction = Mathf.Clamp01(end / duration);

            if (_exportPresetLabel != null)
                _exportPresetLabel.text = export.Quality.ToUpperInvariant();
            if (_exportResolutionLabel != null)
                _exportResolutionLabel.text = export.Width + " x " + export.Height;
            if (_exportFrameRateLabel != null)
                _exportFrameRateLabel.text = export.FrameRate + " FPS";
            // Time scale is clamped to 0.1–2 for the label and slider only; the stored value is
            // not changed here.
            if (_exportTimeScaleLabel != null)
                _exportTimeScaleLabel.text = Mathf.Clamp(export.TimeScale, 0.1f, 2f).ToString("0.0") + "x";
            if (_exportTimeScaleSlider != null)
                _exportTimeScaleSlider.SetValueWithoutNotify(
                    Mathf.Clamp(export.TimeScale, 0.1f, 2f));
            if (_exportRangeLabel != null)
                _exportRangeLabel.text = FormatTime(start) + "  -  " + FormatTime(end);

            if (_exportRangeSelection != null)
            {
                _exportRangeSelection.anchorMin = new Vector2(startFraction, 0f);
                _exportRangeSelection.anchorMax = new Vector2(endFraction, 1f);
                _exportRangeSelection.offsetMin = _exportRangeSelection.offsetMax = Vector2.zero;
            }
            if (_exportStartHandle != null)
            {
                _exportStartHandle.anchorMin = _exportStartHandle.anchorMax = new Vector2(startFraction, 1f);
                _exportStartHandle.anchoredPosition = new Vector2(0f, -10f);
            }
            if (_exportEndHandle != null)
            {
                _exportEndHandle.anchorMin = _exportEndHandle.anchorMax = new Vector2(endFraction, 1f);
                _exportEndHandle.anchoredPosition = new Vector2(0f, -10f);
            }
            if (_exportSummaryLabel != null)
            {
                // For example, start 5 and end 15 give 10 s of source. At time scale 0.5 that
                // becomes 20 s of output, and at 60 FPS (clamped to 24–120) 1200 frames, rounded
                // up and never below 1. The entered extension is dropped and ".mp4" is always
                // shown.
                float sourceDuration = Mathf.Max(0f, end - start);
                float timeScale = Mathf.Clamp(export.TimeScale, 0.1f, 2f);
                float outputDuration = sourceDuration / timeScale;
                int frames = Mathf.Max(1, Mathf.CeilToInt(
                    outputDuration * Mathf.Clamp(export.FrameRate, 24, 120)));
                _exportSummaryLabel.text = "Output  "
                    + Sanitize(Path.GetFileNameWithoutExtension(export.OutputName))
                    + ".mp4\nSource  " + FormatTime(sourceDuration)
                    + "  ->  Export  " + FormatTime(outputDuration)
                    + "  /  " + frames + " frames"
                    + "  /  " + (export.IncludeAudio
                        ? "audio enabled" : "video only");
            }
        }
        /// <summary>
        /// The stored copy turns null into an empty string, but the label gets the message as
        /// passed.
        /// </summary>
        private void SetStatus(string message)
        {
            _lastOperationMessage = message ?? string.Empty;
            if (_status != null) _status.text = message;
        }
        /// <summary>
        /// The mode suffix follows a fixed order: recording over playing over camera-only.
        /// Camera-only playback also shows its own camera playhead.
        /// </summary>
        private void RefreshTimeOnly()
        {
            if (_playbackSpeedLabel != null)
                _playbackSpeedLabel.text = FormatPlaybackTimescale(_playbackSpeed);
            if (_timeLabel != null)
            {
                string mode = _recording ? "  REC" : _playing ? "  PLAY"
                    : _cameraOnlyPlaying ? "  CAM ONLY" : string.Empty;
                _timeLabel.text = FormatTime(_playhead) + " / "
                    + FormatTime(_project?.Duration ?? 0f)
                    + (_cameraOnlyPlaying
                        ? "  cam " + FormatTime(_cameraOnlyPlayhead)
                        : string.Empty)
                    + mode;
            }
            UpdatePlayheadVisual();
            RefreshViewerLabels();
            RefreshTimelineTrackInspector();
        }
        /// <summary>
        /// Negative input shows as zero. Minutes come from truncated TotalMinutes, so they keep
        /// counting past an hour: 3725.5 s gives "62:05.500".
        /// </summary>
        private static string FormatTime(float seconds)
        {
            TimeSpan ts = TimeSpan.FromSeconds(Mathf.Max(0f, seconds));
            return string.Format("{0:00}:{1:00}.{2:000}",
                (int)ts.TotalMinutes, ts.Seconds, ts.Milliseconds);
        }
        /// <summary>
        /// SetParent with worldPositionStays false makes the anchors and position below local to
        /// the parent.
        /// </summary>
        private RectTransform Rect(string name, Transform parent, Vector2 min, Vector2 max, Vector2 size, Vector2 position)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = min; rt.anchorMax = max; rt.sizeDelta = size; rt.anchoredPosition = position;
            return rt;
        }
        /// <summary>
        /// Converts a top-left box, measured in pixels down and right from the parent's top-left
        /// corner, into a centre position with both anchors at that corner. For example left 10,
        /// top 20, width 100, height 30 gives position (60, -35).
        /// </summary>
        private RectTransform Top(string name, Transform parent, float left, float top, float width, float height)
        {
            return Rect(name, parent, new Vector2(0, 1), new Vector2(0, 1), new Vector2(width, height), new Vector2(left + width * 0.5f, -top - height * 0.5f));
        }
        /// <summary>
        /// The rect spans the parent's width, and the negative size shrinks it by both margins. The
        /// x offset moves its centre by half their difference, so left 10 and right 30 give a width
        /// 40 px narrower than the parent, shifted 10 px left.
        /// </summary>
        private RectTransform TopStretch(string name, Transform parent, float left, float top, float right, float height)
        {
            return Rect(name, parent, new Vector2(0, 1), new Vector2(1, 1),
                new Vector2(-left - right, height), new Vector2((left - right) * 0.5f, -top - height * 0.5f));
        }
        /// <summary>
        /// Fills the parent minus the given insets; offsetMax is negated because it is measured
        /// back from the top-right corner.
        /// </summary>
        private RectTransform StretchChild(string name, Transform parent, float left, float top, float right, float bottom)
        {
            var rt = Rect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            rt.offsetMin = new Vector2(left, bottom); rt.offsetMax = new Vector2(-right, -top);
            return rt;
        }
        /// <summary>
        /// The colour is registered with SPTVFXUITheme.Track. Passing raycast false lets clicks
        /// pass through to what lies beneath.
        /// </summary>
        private static Image Image(RectTransform rect, Color color, bool raycast = true)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            SPTVFXUITheme.Track(image, color);
            image.raycastTarget = raycast;
            return image;
        }
        /// <summary>
        /// Builds a 1×64 vertical gradient. Texture row 0 is the bottom, so the lower 70% stays at
        /// alpha 0.62 and the rest fades in a straight line to 0 at the top row; row 54 (t ≈ 0.857)
        /// gives about 0.295. Clamp wrapping stops the transparent top from bleeding into the
        /// bottom when the sprite is stretched, and Apply uploads the pixels.
        /// </summary>
        private static Sprite BuildBottomScrimSprite()
        {
            Texture2D texture = new Texture2D(1, 64, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int row = 0; row < 64; row++)
            {
                float t = row / 63f;
                float alpha = t <= 0.7f
                    ? 0.62f
                    : 0.62f * Mathf.Clamp01(1f - ((t - 0.7f) / 0.3f));
                texture.SetPixel(0, row, new Color(0f, 0f, 0f, alpha));
            }
            texture.Apply();
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, 1f, 64f),
                new Vector2(0.5f, 0.5f),
                100f);
        }
        /// <summary>
        /// Labels start top-left aligned, wrapped, cut with an ellipsis and not raycast targets, so
        /// they never block clicks; callers adjust these after creation.
        /// </summary>
        private TextMeshProUGUI Text(string name, Transform parent, string value, int size, FontStyle style, Color color, float left, float top, float width, float height)
        {
            var t = Top(name, parent, left, top, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            t.font = _font; t.text = value;
            SPTVFXUIStyle.Text(t, size); t.fontStyle = ToTmpFontStyle(style);
            t.color = color;
            SPTVFXUITheme.Track(t, color);
            t.alignment = TextAlignmentOptions.TopLeft; t.enableWordWrapping = true;
            t.overflowMode = TextOverflowModes.Ellipsis; t.raycastTarget = false;
            return t;
        }
        /// <summary>
        /// Danger buttons get a dark red fill instead of EditorControl. The label is stretched over
        /// the whole button with 5 px side margins and no wrapping, and the GameObject takes the
        /// label as its name. When decorate is true, the button and its label text are passed to
        /// DecorateReplayButtonByLabel.
        /// </summary>
        private Button Button(Transform parent, string label, float left, float top, float width, float height, Action action, bool danger = false, bool decorate = true)
        {
            var rect = Top(label, parent, left, top, width, height);
            var image = Image(rect, danger ? new Color(0.27f, 0.12f, 0.12f, 1) : EditorControl, true);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            SPTVFXConsoleSurface.Round(image);
            button.onClick.AddListener(() => action());
            SPTVFXUIStyle.Button(button);
            var text = Text("Label", rect, label, 12, FontStyle.Normal, TextColor, 0, 0, width, height);
            text.alignment = TextAlignmentOptions.Midline;
            text.enableWordWrapping = false;
            text.margin = new Vector4(5f, 0f, 5f, 0f);
            SPTVFXUIStyle.ButtonLabel(text);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
            if (decorate) DecorateReplayButtonByLabel(button, label);
            return button;
        }
        // Named TextInput so it does not hide UnityEngine.Input inside this class.
        private TMP_InputField TextInput(Transform parent, string placeholder, float left, float top, float width, float height)
        {
            // The GameObject is named "Project Name" whatever the placeholder is.
            var rect = Top("Project Name", parent, left, top, width, height);
            var image = Image(rect, SPTVFXUITheme.Inset, true);
            SPTVFXConsoleSurface.Round(image);
            var text = Text("Text", rect, "", 12, FontStyle.Normal, TextColor, 8, 5, width - 16, height - 10);
            var hint = Text("Placeholder", rect, placeholder, 11, FontStyle.Normal, Muted, 8, 5, width - 16, height - 10);
            text.alignment = hint.alignment = TextAlignmentOptions.MidlineLeft;
            text.enableWordWrapping = hint.enableWordWrapping = false;
            var input = rect.gameObject.AddComponent<TMP_InputField>();
            EditorTextInput.Watch(input);
            input.targetGraphic = image; input.textComponent = text; input.placeholder = hint;
            // Input is limited to one line of at most 64 characters.
            input.characterLimit = 64; input.lineType = TMP_InputField.LineType.SingleLine;
            // A placeholder starting with "Search", in any case, adds a search icon and a 32 px
            // left inset. The loop below then resets anchors and offsets on both labels, replacing
            // the SetPanelRect values.
            if (placeholder.StartsWith("Search", StringComparison.OrdinalIgnoreCase))
            {
                AddEditorIcon(rect, EditorIcon.Search, 7f,
                    (height - 18f) * 0.5f, 18f, Muted);
                SetPanelRect(text.rectTransform, 32f, 5f, width - 40f, height - 10f);
                SetPanelRect(hint.rectTransform, 32f, 5f, width - 40f, height - 10f);
            }
            float inset = placeholder.StartsWith("Search", StringComparison.OrdinalIgnoreCase) ? 32f : 8f;
            foreach (TextMeshProUGUI label in new[] { text, hint })
            {
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = new Vector2(inset, 5f);
                label.rectTransform.offsetMax = new Vector2(-8f, -5f);
            }
            // The field's own rect acts as the text viewport, so the whole input box bounds the
            // text.
            input.textViewport = rect;
            return input;
        }
        /// <summary>
        /// Maps Unity's FontStyle onto TextMeshPro flags; Normal and any other value map to Normal.
        /// </summary>
        private static FontStyles ToTmpFontStyle(FontStyle style)
        {
            switch (style)
            {
                case FontStyle.Bold:
                    return FontStyles.Bold;
                case FontStyle.Italic:
                    return FontStyles.Italic;
                case FontStyle.BoldAndItalic:
                    return FontStyles.Bold | FontStyles.Italic;
                default:
                    return FontStyles.Normal;
            }
        }
        /// <summary>
        /// Returns when there is no camera track or the mode is unchanged, so no empty undo entry
        /// is pushed. The undo state is saved before the change so it holds the old mode.
        /// </summary>
        private void SetDollyInterpolation(DollyPathInterpolation mode)
        {
            DemoTimelineTrack track = GetCameraTrack();
            if (track == null || track.CameraPath == mode) return;
            PushTimelineUndoState("Change camera path", true,
                _project.Tracks.IndexOf(track));
            track.CameraPath = mode;
            MarkProjectEdited();
            RefreshCameraPathControls("Camera path: " + mode.ToString());
        }
        /// <summary>
        /// Brings the status, dolly window, inspector, curve and workspace timeline in line after a
        /// camera path change.
        /// </summary>
        private void RefreshCameraPathControls(string message)
        {
            SetStatus(message);
            RefreshDollyCamWindow();
            RefreshTimelineTrackInspector();
            RefreshWorkspaceCurve();
            RenderWorkspaceTimeline();
        }
        /// <summary>
        /// Needs at least one key, and sorts track.Keys in place. At or after the last key, or with
        /// a single key, the last key is held. Before the first key the fraction clamps to 0, which
        /// gives the first key.
        /// </summary>
        private static void EvaluateDollyPath(DemoTimelineTrack track, float time,
            out Vector3 position, out Quaternion rotation, out float fov)
        {
            List<DemoTimelineKey> keys = track.Keys;
            DollyPathData.Sort(keys);
            if (time >= keys[keys.Count - 1].Time || keys.Count == 1)
            {
                DemoTimelineKey key = keys[keys.Count - 1];
                position = key.Position;
                rotation = key.Rotation;
                fov = key.Fov;
                return;
            }

            // The scan stops at Count-2 so key b always exists. With keys at 0, 2 and 5 and time
            // 3, segment becomes 1, a=2, b=5, and linear=(3-2)/3≈0.33 before the segment's easing.
            int segment = 0;
            while (segment < keys.Count - 2 && time >= keys[segment + 1].Time)
                segment++;
            DemoTimelineKey a = keys[segment];
            DemoTimelineKey b = keys[segment + 1];
            float linear = Mathf.Clamp01((time - a.Time)
                / Mathf.Max(0.0001f, b.Time - a.Time));
            float eased = Mathf.Clamp01(EvaluateEase(a, linear));

            position = DollyPathData.Position(track, segment, eased);
            // Near-identical rotations skip interpolation. CatmullRom uses the neighbouring keys,
            // with indexes clamped at both ends; any other mode uses Slerp.
            rotation = Quaternion.Angle(a.Rotation, b.Rotation) < 0.001f
                ? a.Rotation
                : track.CameraPath == DollyPathInterpolation.CatmullRom
                    ? CatmullRomRotation(
                        keys[Math.Max(0, segment - 1)].Rotation,
                        a.Rotation,
                        b.Rotation,
                        keys[Math.Min(keys.Count - 1, segment + 2)].Rotation,
                        eased)
                    : Quaternion.Slerp(a.Rotation, b.Rotation, eased);
            // FOV is lerped with the same eased fraction and kept within 2–120 degrees.
            fov = Mathf.Clamp(Mathf.Lerp(a.Fov, b.Fov, eased), 2f, 120f);
        }
        /// <summary>
        /// Unlike SetDollyInterpolation, this always pushes an undo step, then flips motion path
        /// visibility and refreshes only the dolly window.
        /// </summary>
        private void ToggleDollyPath()
        {
            DemoTimelineTrack track = GetCameraTrack();
            if (track == null) return;
            PushTimelineUndoState("Toggle camera path", true,
                _project.Tracks.IndexOf(track));
            track.ShowMotionPath = !track.ShowMotionPath;
            MarkProjectEdited();
            RefreshDollyCamWindow();
        }
    }
}
