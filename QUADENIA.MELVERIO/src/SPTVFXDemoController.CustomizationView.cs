/*
 * Handles timeline key retiming, scroll-overflow layouts for the workspace and animator, vehicle
 * audio diagnostics and the vehicle customization camera view. A key drag first calls
 * CaptureTimelineMove to record each key's and take's starting time and the allowed offset range.
 * ApplyTimelineMove then writes absolute offsets from that snapshot, and CancelTimelineKeyDrag
 * reapplies zero to undo the drag. The Build methods wrap existing children in SPTVFXUIOverflow
 * scrollers, and the matching Layout methods resize those scrollers to the current canvas size.
 * BeginVehicleCustomizationView saves the main camera's pose and the visibility of other panels,
 * and EndVehicleCustomizationView restores both and releases the highlight command buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using Comfort.Common;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using UnityRaycastHit = UnityEngine.RaycastHit;
using HarmonyLib;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns false when nothing is selected or a manual track has no recorded take, and true
        /// once a drag snapshot is stored. The snapshot is stored in _timelineMoveTimes and
        /// _timelineMoveTakes, and _timelineMoveMin and _timelineMoveMax bound the offset so no
        /// moved item starts before zero or ends after the clamped project duration.
        /// </summary>
        private bool CaptureTimelineMove()
        {
            SyncTimelineSelection();
            // The snapshot is rebuilt from scratch so that entries from a previous drag cannot be
            // shifted again.
            _timelineMoveTimes.Clear();
            _timelineMoveTakes.Clear();
            _timelineMoveDelta = 0;
            if (_timelineSelection.Count == 0) return false;
            foreach (KeyValuePair<DemoTimelineKey, DemoTimelineTrack> pair in _timelineSelection)
            {
                DemoTimelineTrack track = pair.Value;
                if (DriveData.IsManual(track))
                {
                    if (track.Drive.Take == null)
                    {
                        ShowEditorNotification("Only recorded vehicle takes can be retimed.", false);
                        return false;
                    }

                    _timelineMoveTakes[track] = track.Drive.Take.StartTime;
                    // A manual track moves as one block: every key on it is captured, not just the
                    // selected ones, so its keys stay aligned with its take.
                    foreach (DemoTimelineKey key in track.Keys) _timelineMoveTimes[key] = key.Time;
                    continue;
                }

                _timelineMoveTimes[pair.Key] = pair.Key.Time;
            }

            // The bounds cover the captured keys, widened by each take's start and end. Example:
            // earliest 5 and latest 100 in a 120 s project give a range from -5 to +20.
            float earliest = _timelineMoveTimes.Values.Min();
            float latest = _timelineMoveTimes.Values.Max();
            foreach (KeyValuePair<DemoTimelineTrack, float> pair in _timelineMoveTakes)
            {
                earliest = Math.Min(earliest, pair.Value);
                latest = Math.Max(latest, pair.Key.Drive.Take.EndTime);
            }
            _timelineMoveMin = -earliest;
            // The end limit is capped at 86400 seconds even when the project is longer, and is
            // floored at 0 so an item already past the end cannot push the range negative.
            _timelineMoveMax = Math.Max(0, Math.Min(86400f, _project.Duration) - latest);
            return true;
        }

        private void ApplyTimelineMove(float delta)
        {
            // The delta is a total offset from the drag start, not an increment. Each call adds it
            // to the captured originals, so repeated calls during a drag never accumulate.
            delta = Mathf.Clamp(delta, _timelineMoveMin, _timelineMoveMax);
            _timelineMoveDelta = delta;
            foreach (KeyValuePair<DemoTimelineKey, float> pair in _timelineMoveTimes) pair.Key.Time = pair.Value + delta;
            foreach (KeyValuePair<DemoTimelineTrack, float> pair in _timelineMoveTakes) pair.Key.Drive.Take.StartTime = pair.Value + delta;
            // Moving keys can change their order, so each affected track is re-sorted by time.
            // Distinct prevents sorting a track once for every selected key it holds.
            foreach (DemoTimelineTrack track in _timelineSelection.Values.Distinct()) track.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
            // Only the handles whose keys were captured are repositioned, and only horizontally,
            // so the rows do not have to be rebuilt during a drag.
            foreach (WorkspaceTimelineRow row in _workspaceTimelineRows)
                foreach (DemoKeyHandle handle in row.Keys)
                    if (handle != null && handle.Key != null && _timelineMoveTimes.ContainsKey(handle.Key))
                        handle.Pad.anchoredPosition = new Vector2(TimeToX(handle.Key.Time), handle.Pad.anchoredPosition.y);
        }

        private void CancelTimelineKeyDrag()
        {
            if (!_keyDragActive) return;
            // Applying an offset of zero writes the captured original times back before the drag
            // is ended.
            ApplyTimelineMove(0);
            EndKeyDrag(_selectedKeyTrack, _selectedKey);
            HideTimelineSnapGuide();
        }

        /// <summary>
        /// Records the selection as (track index, key index) pairs, so it can be restored by
        /// position rather than by object reference.
        /// </summary>
        private List<UnityEngine.Vector2Int> CaptureTimelineSelectionIndices()
        {
            SyncTimelineSelection();
            return _timelineSelection.Select(pair => new UnityEngine.Vector2Int(
                _project.Tracks.IndexOf(pair.Value), pair.Value.Keys.IndexOf(pair.Key))).ToList();
        }

        /// <summary>
        /// Rebuilds a selection from index pairs and silently drops any pair whose track or key
        /// index is out of range. The current _selectedKey is kept as the primary key.
        /// </summary>
        private void RestoreTimelineSelectionIndices(List<UnityEngine.Vector2Int> indices)
        {
            if (indices == null) return;
            Dictionary<DemoTimelineKey, DemoTimelineTrack> selected = new Dictionary<DemoTimelineKey, DemoTimelineTrack>();
            foreach (UnityEngine.Vector2Int index in indices)
            {
                if (index.x < 0 || index.x >= _project.Tracks.Count) continue;
                DemoTimelineTrack track = _project.Tracks[index.x];
                // A track with a null key list counts as having zero keys, so every index into it
                // is skipped.
                if (index.y < 0 || index.y >= (track.Keys?.Count ?? 0)) continue;
                selected[track.Keys[index.y]] = track;
            }
            SetTimelineSelection(selected, _selectedKey);
        }

        /// <summary>
        /// When the header scroller exists, its Root is replaced in the result by the children of
        /// its Content. Callers therefore see the header controls whether they sit directly in the
        /// window or inside the scroller.
        /// </summary>
        private IEnumerable<Transform> AnimatorHeaderControls()
        {
            if (_scaleAnimatorHeader != null) return _animatorWindow.Cast<Transform>().Where(t => t != _scaleAnimatorHeader.Root).Concat(_scaleAnimatorHeader.Content.Cast<Transform>());
            return _animatorWindow.Cast<Transform>();
        }

        private IEnumerable<Transform> AnimatorSideControls()
        {
            if (_scaleAnimatorSide != null) return _animatorRight.Cast<Transform>().Where(t => t != _scaleAnimatorSide.Root).Concat(_scaleAnimatorSide.Content.Cast<Transform>());
            return _animatorRight.Cast<Transform>();
        }

        /// <summary>
        /// Wraps every current child of the command bar and of the transport strip in horizontal
        /// scrollers. The scrollers start with 1920-wide design rects and 1530- and 1920-wide
        /// content.
        /// </summary>
        private void BuildScaledWorkspace()
        {
            _scaleCommands = new SPTVFXUIOverflow(_controlsWindow, "Command scrolling",
                new Rect(0, 0, 1920, 56), _controlsWindow.Cast<RectTransform>().ToArray(),
                new Vector2(1530, 56), true, false, false);
            RectTransform transport = (RectTransform)_timelineWindow.Find("Transport");
            _scaleTransport = new SPTVFXUIOverflow(transport, "Transport scrolling",
                new Rect(0, 0, 1920, 54), transport.Cast<RectTransform>().ToArray(),
                new Vector2(1920, 54), true, false, false);
        }

        private void LayoutScaledWorkspace(Vector2 size)
        {
            if (_scaleCommands != null)
            {
                // The toolbar content width comes from LayoutWorkspaceToolbar, so the command bar
                // scrolls only when the laid-out toolbar is wider than the screen.
                _scaleCommands.Layout(new Rect(0, 0, size.x, 56), new Vector2(LayoutWorkspaceToolbar(size.x), 56));
            }
            if (_scaleTransport != null) _scaleTransport.Layout(new Rect(0, 0, size.x, 54));
            // The help text starts at x 622 and takes the remaining width less 24, never going
            // below zero. The status line is 28 narrower than the screen but at least 100 wide.
            if (_workspaceHelp != null) SetPanelRect(_workspaceHelp.rectTransform, 622, 60, Mathf.Max(0, size.x - 646), 28);
            if (_status != null) SetPanelRect(_status.rectTransform, 14, 314, Mathf.Max(100, size.x - 28), 22);
            // The window-list scroller is created lazily, the first time the list is taller than
            // the screen height minus 80, and is kept afterwards.
            if (_scaleWindowsMenu == null && _workspaceWindowsMenu.rect.height > size.y - 80)
            {
                Vector2 designSize = _workspaceWindowsMenu.rect.size;
                _scaleWindowsMenu = new SPTVFXUIOverflow(_workspaceWindowsMenu, "Window list scrolling", new Rect(0, 0, designSize.x, designSize.y),
                    _workspaceWindowsMenu.Cast<RectTransform>().ToArray(), designSize, false, true, false);
            }
            if (_scaleWindowsMenu != null)
            {
                // Example: with a 700-high screen and 900 of list content, the list is cut to 620
                // and its contents scroll.
                float listHeight = Mathf.Min(_scaleWindowsMenu.Content.rect.height, size.y - 80);
                _workspaceWindowsMenu.sizeDelta = new Vector2(264, listHeight);
                _scaleWindowsMenu.Layout(new Rect(0, 0, 264, listHeight));
            }
        }

        private void BuildScaledAnimator()
        {
            // Header controls are the top-anchored children at most 50 high whose computed offset
            // from the top is under 72. For example, anchoredPosition.y -30, height 28 and pivot
            // .5 give 30 - 14 = 16, so that control is included.
            RectTransform[] headers = _animatorWindow.Cast<RectTransform>().Where(c =>
                c.anchorMin.y == 1 && c.anchorMax.y == 1 && c.rect.height <= 50 && -c.anchoredPosition.y - c.rect.height * c.pivot.y < 72).ToArray();
            _scaleAnimatorHeader = new SPTVFXUIOverflow(_animatorWindow, "Animator commands",
                new Rect(0, 0, 1920, 64), headers,
                new Vector2(860, 64), true, false, false);

            // The ruler and time body are excluded explicitly. Only short top-anchored controls
            // near the top of the panel go into the timeline scroller.
            RectTransform[] timeline = _animatorTimelinePanel.Cast<RectTransform>().Where(c =>
                c != _animatorTimeRuler && c != _animatorTimeBody && c.anchorMin.y == 1 && c.rect.height <= 40 &&
                -c.anchoredPosition.y - c.rect.height * c.pivot.y < 120).ToArray();
            _scaleAnimatorTimeline = new SPTVFXUIOverflow(_animatorTimelinePanel, "Timeline controls",
                new Rect(0, 0, 1896, AnimatorRulerTop), timeline,
                new Vector2(1640, AnimatorRulerTop), true, false, false);

            RectTransform[] side = new RectTransform[]
            {
                _animatorHierarchy, _animatorEquipmentPanel,
                _animatorLibraryPanel, _animatorPosesPanel, _animatorContactsPanel, _animatorPropPanel
            };
            _scaleAnimatorSide = new SPTVFXUIOverflow(_animatorRight, "Inspector scrolling",
                new Rect(10, 46, WorkspaceInspectorWidth, 512), side, 
                new Vector2(WorkspaceInspectorWidth, 512), false, true, false);
            // The inspector scroller gives up wheel input whenever AnimatorListOwnsWheel reports
            // that the pointer is over a scrollable list region.
            _scaleAnimatorSide.Scroll.WheelReserved = AnimatorListOwnsWheel;

            RectTransform[] viewport = _animatorPrimaryTools.Concat(new RectTransform[]
            {
                _animatorHoverJoint.rectTransform, _animatorMotionLegend.rectTransform
            }).ToArray();
            _scaleAnimatorViewport = new SPTVFXUIOverflow(_animatorViewport, "Viewport controls",
                new Rect(0, 0, 1100, 114),
                viewport, new Vector2(1100, 114), false, false, false);
        }

        /// <summary>
        /// This method has no null checks, so BuildScaledAnimator must have run first. The header
        /// content is at least 860 wide, and the side content keeps a fixed 512 design height
        /// inside a viewport of top - 48.
        /// </summary>
        private void LayoutScaledAnimator(float left, float right, float top, Vector2 size)
        {
            _scaleAnimatorHeader.Layout(new Rect(0, 0, size.x, 64),
                new Vector2(Mathf.Max(860, size.x), 64));
            _scaleAnimatorTimeline.Layout(new Rect(0, 0, size.x - 24, AnimatorRulerTop));
            _scaleAnimatorSide.Layout(new Rect(10, 46, right - 20, top - 48),
                new Vector2(right - 20, 512));
            _scaleAnimatorViewport.Layout(new Rect(0, 0, left, _animatorToolbarHeight),
                new Vector2(left, _animatorToolbarHeight));
        }

        /// <summary>
        /// Picks the list for the active inspector tab; tabs outside 0 to 3 have none and never
        /// claim the wheel. The pointer is converted to a depth y measured down from the list's top
        /// edge. The wheel is claimed only inside a band per tab: for example, tab 1 with y 100 is
        /// inside 78 to 302, so it returns true.
        /// </summary>
        private bool AnimatorListOwnsWheel(Vector2 pointer)
        {
            RectTransform list = _animatorRightTab == 0 ? _animatorHierarchy :
                _animatorRightTab == 1 ? _animatorEquipmentPanel :
                _animatorRightTab == 2 ? _animatorLibraryPanel :
                _animatorRightTab == 3 ? _animatorPosesPanel : null;
            if (list == null || !PointerOverRect(list, pointer)) return false;
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(list, pointer, _canvas.worldCamera, out local);
            float y = list.rect.yMax - local.y;
            int firstVisible = _animatorRightTab == 0 ? 36 : 78;
            int firstChrome = _animatorRightTab == 0 ? 286 :
                _animatorRightTab == 1 ? 302 : 388;
            return y >= firstVisible && y < firstChrome;
        }

        private void ReportVehicleAudioState()
        {
            // Reports are rate-limited to at most 30, at least 10 unscaled seconds apart. They are
            // sent only when some track has a drive or enabled route audio.
            if (_vehicleAudioReports >= 30 || Time.unscaledTime < _nextVehicleAudioReport || _project == null) return;
            bool vehicles = false;
            if (_project.Tracks != null)
                foreach (DemoTimelineTrack track in _project.Tracks)
                    if (track?.Drive != null || track?.Route?.Audio?.Enabled == true)
                    {
                        vehicles = true;
                        break;
                    }
            if (!vehicles) return;
            // The counter and the next report time advance before the report is built, so a report
            // that fails still uses up its slot.
            _vehicleAudioReports++;
            _nextVehicleAudioReport = Time.unscaledTime + 10;
            try
            {
                var report = new System.Text.StringBuilder("vehicle audio diagnostic | running=")
                    .Append(RouteAudioRunning()).Append(" | playing=").Append(_playing)
                    .Append(" | ready=").Append(_replayWorldReady)
                    .Append(" | project=").Append(CurrentWorkspaceIsProject)
                    .Append(" | live=").Append(_driveSession != null)
                    .Append(" | focused=").Append(Application.isFocused)
                    .Append(" | speed=").Append(AudioNumber(_playbackSpeed))
                    .Append(" | listenerPause=").Append(AudioListener.pause)
                    .Append(" | listenerVolume=").Append(AudioNumber(AudioListener.volume))
                    .Append(" | driveFailed=").Append(_driveAudioFailed)
                    .Append(" | routeFailed=").Append(_routeAudioFailed)
                    .Append(" | voices=").Append(_driveVoices.Count).Append('/').Append(_routeAudioVoices.Count);
                // Every AudioListener, including inactive ones, is listed when its object belongs
                // to a valid scene, with its enabled flag, active state and position.
                foreach (AudioListener listener in Resources.FindObjectsOfTypeAll<AudioListener>())
                    if (listener != null && listener.gameObject.scene.IsValid())
                        report.Append(" | listener=").Append(listener.name).Append(':')
                            .Append(listener.enabled).Append('/').Append(listener.gameObject.activeInHierarchy)
                            .Append('@').Append(listener.transform.position);
                int reportedVehicles = 0;
                foreach (DemoTimelineTrack track in _project.Tracks)
                {
                    // Only manual tracks are counted. The post-increment lets the first eight
                    // through and skips the rest, while the loop still runs to the end.
                    if (!DriveData.IsManual(track) || reportedVehicles++ >= 8) continue;
                    Transform target = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
                    DemoDriveFrame frame = DriveFrameAt(track);
                    report.Append(" | car=").Append(track.TargetName)
                        .Append(" enabled=").Append(track.Enabled)
                        .Append(" visible=").Append(target != null && target.gameObject.activeInHierarchy &&
                            SPTVFXWorldEditorController.RouteAudioVisible(track.TargetKey))
                        .Append(" inTime=").Append(DriveData.IsVisible(track.Drive, _playhead))
                        .Append(" sound=").Append(track.Drive.Audio?.Enabled)
                        .Append(" gain=").Append(AudioNumber(track.Drive.Audio?.Volume ?? 0))
                        .Append(" ignition=").Append(frame.Ignition)
                        .Append(" age=").Append(AudioNumber(frame.EngineAge))
                        .Append(" rpm=").Append(AudioNumber(frame.Rpm));
                    if (_driveVoices.TryGetValue(track.TargetKey, out DriveAudioVoice oneShot))
                        AppendVehicleVoiceState(report, oneShot.Engine);
                }
                foreach (RouteAudioVoice voice in _routeAudioVoices.Values)
                    AppendVehicleVoiceState(report, voice);
                DemoLog(report.ToString());
            }
            catch (Exception ex)
            {
                // After any exception the counter is set to its limit, so diagnostics stop for the
                // rest of the session.
                _vehicleAudioReports = 30;
                DemoWarn("Vehicle audio diagnostics unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Formats a value with up to three decimals in invariant culture: 1.23456 gives "1.235",
        /// 0.5 gives "0.5" and 2 gives "2".
        /// </summary>
        private static string AudioNumber(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private void AppendVehicleVoiceState(System.Text.StringBuilder report, RouteAudioVoice voice)
        {
            if (voice?.Root == null)
            {
                report.Append(" root=missing");
                return;
            }
            // Passing true includes sources on inactive children, so disabled voices still appear
            // in the counts.
            AudioSource[] sources = voice.Root.GetComponentsInChildren<AudioSource>(true);
            int playing = 0, muted = 0, disabled = 0;
            float gain = 0;
            AudioSource loudest = null;
            foreach (AudioSource source in sources)
            {
                if (source.isPlaying) playing++;
                if (source.mute) muted++;
                if (!source.isActiveAndEnabled) disabled++;
                // The first source is always taken as loudest, even at volume zero. Later sources
                // replace it only when strictly louder, so ties keep the earlier source.
                if (loudest == null || source.volume > gain)
                {
                    gain = source.volume;
                    loudest = source;
                }
            }
            report.Append(" sources=").Append(sources.Length)
                .Append(" playing=").Append(playing)
                .Append(" muted=").Append(muted)
                .Append(" disabled=").Append(disabled)
                .Append(" maxGain=").Append(AudioNumber(gain))
                .Append(" rootActive=").Append(voice.Root.activeInHierarchy);
            if (loudest == null) return;
            report.Append(" source=").Append(loudest.name)
                .Append(" clip=").Append(loudest.clip != null ? loudest.clip.name : "missing")
                .Append(" pitch=").Append(AudioNumber(loudest.pitch))
                .Append(" range=").Append(AudioNumber(loudest.maxDistance))
                .Append(" distance=").Append(_replayAudioListener != null
                    ? AudioNumber(Vector3.Distance(loudest.transform.position, _replayAudioListener.transform.position))
                    : "no listener");
            UnityEngine.Audio.AudioMixerGroup group = loudest.outputAudioMixerGroup;
            report.Append(" mixer=").Append(group != null ? group.name : "direct");
            // A mixer's exposed parameters are appended only when GetFloat succeeds, so names the
            // mixer does not expose are left out.
            if (group == null || group.audioMixer == null) return;
            foreach (string exposed in new[] { "InGame", "MainVolume", "WorldVolume",
                "EnvironmentVolume", "OutEnvironmentVolume",
                "EnvTechnicalCompressorSendLevel", "HeadphonesMixerVolume" })
                if (group.audioMixer.GetFloat(exposed, out float exposedValue))
                    report.Append(' ').Append(exposed).Append('=').Append(AudioNumber(exposedValue));
        }

        /// <summary>
        /// Builds the orbit toolbar anchored at the bottom centre of the canvas. It stays hidden
        /// until the customization view opens.
        /// </summary>
        private void BuildVehicleCustomizationToolbar()
        {
            _driveOrbitToolbar = Rect("Vehicle viewport controls", _canvasObject.transform,
                new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(460, 48), new Vector2(-85, 63));
            Image(_driveOrbitToolbar, EditorPanel, true);
            _driveOrbitCaption = Button(_driveOrbitToolbar, "Orbit: On", 10, 10, 135, 28, delegate
            {
                _customizationOrbit.Auto = !_customizationOrbit.Auto;
                RefreshCustomizationOrbitCaption();
            }).GetComponentInChildren<TextMeshProUGUI>();
            Button(_driveOrbitToolbar, "Frame car", 155, 10, 135, 28, FrameCustomizationCar);
            _garageHighlightButton = Button(_driveOrbitToolbar, "Highlight part", 300, 10, 150, 28,
                () => _customizationHighlightUntil = Time.unscaledTime + 1.6f);
            _garageAutoFrameButton = Button(_driveOrbitToolbar, "Auto-frame: On", 460, 10, 162, 28,
                () => SetGarageAutoFrame(!SPTVFXUITheme.GarageAutoFrame));
            _driveOrbitToolbar.gameObject.SetActive(false);
        }

        /// <summary>
        /// These five panels stay visible during customization. Every other canvas child may be
        /// hidden.
        /// </summary>
        private bool IsCustomizationPanel(Transform child)
        {
            return child == _driveSetupWindow || child == _driveMaterialOverlay || child == _driveOrbitToolbar ||
                   child == _vehicleGarageRoot || child == _garageDriverPanel;
        }

        private void BeginVehicleCustomizationView()
        {
            // Ending any previous session first restores the camera pose and panels. Otherwise the
            // capture below would save the customization pose as the one to return to.
            EndVehicleCustomizationView();
            RestoreDriverReplayCamera();
            _rmbCameraLatch = false;
            _rmbCameraPending = false;
            _cameraRigRmbAdjusting = false;
            _customizationCamera = Camera.main;
            if (_customizationCamera != null)
            {
                _customizationCameraPosition = _customizationCamera.transform.position;
                _customizationCameraRotation = _customizationCamera.transform.rotation;
                _customizationFov = _customizationCamera.fieldOfView;
                _customizationNear = _customizationCamera.nearClipPlane;
            }
            // Other panels are hidden only for a parked vehicle setup. Each panel's previous
            // activeSelf is recorded so EndVehicleCustomizationView can restore it exactly.
            if (_parkedVehicleSetup != null)
            {
            foreach (Transform child in _canvasObject.transform)
                if (!IsCustomizationPanel(child))
                {
                    _customizationPanels[child.gameObject] = child.gameObject.activeSelf;
                    if (child.gameObject.activeSelf) child.gameObject.SetActive(false);
                }
            }
            _driveSetupWindow.gameObject.SetActive(true);
            // Moving the setup window and toolbar to the last sibling draws them above the other
            // canvas children.
            _driveSetupWindow.SetAsLastSibling();
            _driveOrbitToolbar.gameObject.SetActive(true);
            _driveOrbitToolbar.SetAsLastSibling();
            _driveMaterialSearch.SetTextWithoutNotify("");
            _driveMaterialLightsOnly = false;
            _driveMaterialEditedOnly = false;
            _driveMaterialChoices = DriveMaterialNames.Build(PaintSetupSurface()?.Candidates());
            _customizationOrbit.Auto = true;
            _customizationDragging = false;
            _garageCameraReady = false;
            ShowDriveFinishMode(0);
            ShowDriveSetupPage(4);
            BeginVehicleGarage();
            // Framing runs after the setup window is activated because CustomizationViewport
            // measures the edges of the active panels.
            FrameCustomizationCar();
            RefreshDriveMaterialMenu(true);
        }

        private void EndVehicleCustomizationView()
        {
            if (_customizationHighlightDraw != null)
            {
                // The highlight command buffer is detached from the camera before it is released.
                if (_customizationCamera != null)
                    _customizationCamera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _customizationHighlightDraw);
                _customizationHighlightDraw.Release();
                _customizationHighlightDraw = null;
            }
            if (_customizationCamera != null)
            {
                _customizationCamera.transform.SetPositionAndRotation(_customizationCameraPosition, _customizationCameraRotation);
                _customizationCamera.fieldOfView = _customizationFov;
                _customizationCamera.nearClipPlane = _customizationNear;
                // After the saved pose, field of view and near plane are restored,
                // AdoptExternalCameraPose is called on the camera's MELVERIO component, if it has
                // one.
                _customizationCamera.GetComponent<MELVERIO>()?.AdoptExternalCameraPose();
            }
            _customizationCamera = null;
            _customizationDragging = false;
            _customizationHighlightUntil = 0;
            CloseGarageDriver();
            _garageCameraReady = false;
            ReleaseGaragePreviews();
            if (_vehicleGarageRoot != null) _vehicleGarageRoot.gameObject.SetActive(false);
            SPTVFXDemoController.DriveSession session = VehicleSetupSession;
            if (session?.Target != null)
                PaintSetupSurface()?.ApplyLamps(_parkedVehicleSetup != null ? session.Frame.Lights : session.Sim.Lights, session.Frame.Braking);
            if (_customizationHighlight != null) Destroy(_customizationHighlight);
            _customizationHighlight = null;
            if (_driveMaterialOverlay != null) _driveMaterialOverlay.gameObject.SetActive(false);
            if (_driveOrbitToolbar != null) _driveOrbitToolbar.gameObject.SetActive(false);
            foreach (KeyValuePair<GameObject, bool> pair in _customizationPanels)
                if (pair.Key != null) pair.Key.SetActive(pair.Value);
            _customizationPanels.Clear();
        }

        /// <summary>
        /// Returns the horizontal span between the panels as fractions of canvas width. Left is the
        /// right edge of the material overlay (corner 2, top-right). Right is the left edge (corner
        /// 0, bottom-left) of the setup window, or of the driver panel when it is active. Example:
        /// on a 1920 canvas, edges at 480 and 1440 give .25 and .75.
        /// </summary>
        private void CustomizationViewport(out float left, out float right)
        {
            left = 0;
            right = 1;
            RectTransform canvas = (RectTransform)_canvasObject.transform;
            // The width is floored at 1 to avoid dividing by zero on a collapsed canvas.
            float width = Math.Max(1, canvas.rect.width);
            if (_driveMaterialOverlay != null && _driveMaterialOverlay.gameObject.activeInHierarchy)
            {
                _driveMaterialOverlay.GetWorldCorners(_customizationCorners);
                left = (canvas.InverseTransformPoint(_customizationCorners[2]).x - canvas.rect.xMin) / width;
            }
            if (_driveSetupWindow != null && _driveSetupWindow.gameObject.activeInHierarchy)
            {
                _driveSetupWindow.GetWorldCorners(_customizationCorners);
                right = (canvas.InverseTransformPoint(_customizationCorners[0]).x - canvas.rect.xMin) / width;
            }
            if (_garageDriverPanel != null && _garageDriverPanel.gameObject.activeInHierarchy)
            {
                _garageDriverPanel.GetWorldCorners(_customizationCorners);
                right = (canvas.InverseTransformPoint(_customizationCorners[0]).x - canvas.rect.xMin) / width;
            }
            left = Mathf.Clamp(left, 0, .70f);
            // Left is capped at .7 and right is kept at least .15 beyond it, so the car always has
            // some width to fit into.
            right = Mathf.Clamp(right, left + .15f, 1);
        }

        private void FrameCustomizationCar()
        {
            DriveSession session = VehicleSetupSession;
            if (session == null) return;
            CustomizationViewport(out float left, out float right);
            // Without a camera, the aspect falls back to the screen ratio, with the height floored
            // at 1.
            float aspect = _customizationCamera != null ? _customizationCamera.aspect : Screen.width / (float)Math.Max(1, Screen.height);
            Vector3 halfSize = session.BodyBounds.extents * session.Scale;
            // The distance fits the scaled half-extents into the free span, using 90% of it while
            // editing and 85% otherwise. The yaw and pitch passed in match the ones set below, so
            // the fitted distance holds for the pose the orbit actually takes.
            _customizationOrbit.Distance = VehicleGarageFraming.Distance(halfSize.x, halfSize.y, halfSize.z, 145f,
                _garageShowroom ? 9 : 10, 45f, aspect,
                (right - left) * (_garageEditing ? .9f : .85f), _garageEditing ? .69f : (_garageShowroom ? .8f : .65f));
            _garageFocusTarget = GarageCarCenter();
            _customizationOrbit.Yaw = 145f;
            _customizationOrbit.Pitch = _garageShowroom ? 9 : 10;
            _customizationOrbit.Idle = 2;
            RefreshCustomizationOrbitCaption();
        }
    }
}
