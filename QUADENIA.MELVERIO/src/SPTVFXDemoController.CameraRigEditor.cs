/*
 * Drives the demo editor's camera panels: the bone camera and its viewport bone picker, the follow
 * and dolly status readouts, and the Camera Rig inspector, which edits a draft rig state and keys
 * it onto a timeline track. Rig edits follow a fixed order: a toggle or target change alters
 * _cameraRigDraft, MarkCameraRigPreview records the touched channels in the
 * _cameraRigPreviewChannels bit mask and applies the rig to the main camera, and a later commit
 * writes those channels into the key at the playhead and clears their preview bits. The two pick
 * modes share the canvas, and starting either one stops the other. Mouse clicks reach the
 * TrySelect methods, which resolve the click to a target and close their pick mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AnimationSystem.Types;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using EFT;
using EFT.Universal;
using Comfort.Common;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Looks the path up by ordinal key among the selected actor's bone targets; a null, empty
        /// or unknown path leaves the current bone unchanged. Clearing the orbit and smoothing
        /// flags makes the bone camera start fresh on the new bone rather than blend from the old
        /// one.
        /// </summary>
        private void SelectBoneCamPath(string path)
        {
            var targets = GetBoneCamTargets(GetSelectedReplayActor());
            int index = targets.FindIndex(target => string.Equals(target.Key, path, StringComparison.Ordinal));
            if (string.IsNullOrEmpty(path) || index < 0)
                return;

            _boneCamPath = path;
            _boneCamIndex = index;
            _boneCamOrbitInitialized = false;
            _boneCamSmoothingInitialized = false;
            RefreshBoneCamWindow();
            RefreshAll("bonecam bone: " + FriendlyBoneName(_boneCamPath));
        }

        /// <summary>
        /// Does nothing until the follow-cam status text exists, so it is harmless to call before
        /// the window is built.
        /// </summary>
        private void RefreshFollowCamWindow()
        {
            if (_followCamStatus == null)
                return;

            _followCamStatus.text = "AUTO CENTER  " + (_followAutoAimCenter ? "ON" : "OFF") +
                "\nMouse movement interrupts aim-centering. It recenters after 4 seconds idle.";
        }

        /// <summary>
        /// Both labels start with "Path:", one for whether the motion path is drawn and one for its
        /// interpolation mode; with no camera track they show "hidden" and "none", and the key
        /// count falls back to 0.
        /// </summary>
        private void RefreshDollyCamWindow()
        {
            if (_dollyCamStatus == null)
                return;

            var track = GetCameraTrack();
            var key = GetNearestCameraKey();
            if (_dollyPathLabel != null)
                _dollyPathLabel.text = track != null && track.ShowMotionPath ? "Path: shown" : "Path: hidden";
            if (_dollyInterpolationLabel != null)
                _dollyInterpolationLabel.text = "Path: " +
                    (track != null && track.CameraPath == DollyPathInterpolation.CatmullRom
                        ? "Catmull-Rom"
                        : track != null ? track.CameraPath.ToString() : "none");
            _dollyCamStatus.text =
                "CAMERA KEYS  " + (track?.Keys?.Count ?? 0) +
                "\nNEAREST EASE  " + (key == null ? "(no key)" : key.Ease.ToString().ToUpperInvariant()) +
                "  /  " + (_cameraOnlyPlaying ? "camera-only active" : "raid timeline linked");
        }

        /// <summary>
        /// The rig needs the replay world, so the window refuses to open before Demo Mode is
        /// entered. The draft is seeded from the state evaluated at the playhead, or a default
        /// state when evaluation fails, before the window is filled and shown.
        /// </summary>
        private void OpenCameraRigWindow()
        {
            if (!_replayWorldReady)
            {
                ShowDemoNotification("Enter Demo Mode before opening the Camera Rig.", true);
                return;
            }

            if (TryEvaluateCameraRigState(out DemoCameraRigState evaluated))
                _cameraRigDraft = evaluated;
            _cameraRigDraft ??= new DemoCameraRigState();
            RefreshCameraRigWindow();
            ShowContextInspector(_cameraRigWindow);
        }

        /// <summary>
        /// The draft is replaced on every refresh, by the state evaluated at the playhead or by a
        /// default state when evaluation fails. The target text falls back to "WORLD POINT" for a
        /// world target without a name, otherwise "NONE".
        /// </summary>
        private void RefreshCameraRigWindow()
        {
            if (_cameraRigWindow == null || _cameraRigDraft == null)
                return;

            if (TryEvaluateCameraRigState(out DemoCameraRigState evaluated))
                _cameraRigDraft = evaluated;
            else
                _cameraRigDraft = new DemoCameraRigState();

            var track = GetCameraRigTrack();
            string target = string.IsNullOrEmpty(_cameraRigDraft.TargetName)
                ? (string.Equals(_cameraRigDraft.TargetKind, "World", StringComparison.OrdinalIgnoreCase) ? "WORLD POINT" : "NONE")
                : _cameraRigDraft.TargetName;

            if (_cameraRigStatus != null)
                _cameraRigStatus.text =
                    "TARGET  " + target +
                    "  /  " + (_cameraRigDraft.TargetKind ?? "NONE").ToUpperInvariant() +
                    "\nRIG KEYS  " + (track?.Keys?.Count ?? 0) +
                    "  /  PLAYHEAD  " + FormatTime(CameraRigPlayhead) +
                    (_cameraRigPreviewChannels == DemoCameraRigChannels.None ? string.Empty : "  /  LIVE PREVIEW (UNKEYED)");

            if (_cameraRigFocusLabel != null)
                _cameraRigFocusLabel.text = "FOCUS  " + (_cameraRigDraft.FocusEnabled ? "ON" : "OFF");
            if (_cameraRigLookAtLabel != null)
                _cameraRigLookAtLabel.text = "LOOK AT  " + (_cameraRigDraft.LookAtEnabled ? "ON" : "OFF");
            if (_cameraRigFollowLabel != null)
                _cameraRigFollowLabel.text = "FOLLOW  " + (_cameraRigDraft.FollowEnabled ? "ON" : "OFF");
            if (_cameraRigHorizonLabel != null)
                _cameraRigHorizonLabel.text = "HORIZON  " + (_cameraRigDraft.KeepHorizon ? "LOCKED" : "FREE");

            // Raised around the slider writes so handlers that read it can tell these are the
            // window's own updates, not user edits. Each value is clamped to its slider's range
            // before display, while the text labels below show the unclamped draft values.
            _cameraRigUiSyncing = true;
            RefreshCameraShakeControls();
            _cameraRigApertureSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.Aperture, 0.7f, 22f));
            _cameraRigManualFocusSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.ManualFocusDistance, 0.1f, 250f));
            _cameraRigFocusOffsetSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.FocusOffset, -20f, 20f));
            _cameraRigFocusTransitionSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.FocusTransition, 0.05f, 50f));
            _cameraRigPositionDampingSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.PositionDamping, 0f, BoneCamRowHeight));
            _cameraRigRotationDampingSlider?.SetValueWithoutNotify(Mathf.Clamp(_cameraRigDraft.RotationDamping, 0f, BoneCamRowHeight));
            _cameraRigUiSyncing = false;
            if (_cameraRigApertureLabel != null)
                _cameraRigApertureLabel.text = "f/" + _cameraRigDraft.Aperture.ToString("0.0");
            if (_cameraRigManualFocusLabel != null)
                _cameraRigManualFocusLabel.text = _cameraRigDraft.ManualFocusDistance.ToString("0.0") + " m";
            if (_cameraRigFocusOffsetLabel != null)
                _cameraRigFocusOffsetLabel.text = _cameraRigDraft.FocusOffset.ToString("+0.0;-0.0;0.0") + " m";
            if (_cameraRigFocusTransitionLabel != null)
                _cameraRigFocusTransitionLabel.text = _cameraRigDraft.FocusTransition.ToString("0.0") + " m";
            if (_cameraRigPositionDampingLabel != null)
                _cameraRigPositionDampingLabel.text = _cameraRigDraft.PositionDamping.ToString("0.0");
            if (_cameraRigRotationDampingLabel != null)
                _cameraRigRotationDampingLabel.text = _cameraRigDraft.RotationDamping.ToString("0.0");

            // Each channel's KEY button has three looks: "KEY *" in orange while that channel has
            // an unkeyed preview edit, "UPDATE" in the accent color when the key at the playhead
            // already holds the channel, and plain "KEY" otherwise. Preview wins over keyed.
            foreach (var pair in _cameraRigKeyLabels)
            {
                if (pair.Value == null)
                    continue;
                bool preview = (_cameraRigPreviewChannels & pair.Key) != 0;
                bool keyed = HasCameraRigChannelKeyAtPlayhead(pair.Key);
                pair.Value.text = preview ? "KEY *" : keyed ? "UPDATE" : "KEY";
                pair.Value.color = preview ? new Color(1f, 0.72f, 0.22f, 1f) : keyed ? Accent : TextColor;
            }

            RefreshCameraShakeKeyLabels();
        }

        private void ToggleCameraRigFocus()
        {
            _cameraRigDraft.FocusEnabled = !_cameraRigDraft.FocusEnabled;
            MarkCameraRigPreview(DemoCameraRigChannels.FocusEnabled, null);
        }

        private void ToggleCameraRigLookAt()
        {
            _cameraRigDraft.LookAtEnabled = !_cameraRigDraft.LookAtEnabled;
            MarkCameraRigPreview(DemoCameraRigChannels.LookAtEnabled, null);
        }

        /// <summary>
        /// An offset is captured only when follow is switched on and none was captured yet, so an
        /// offset saved earlier survives turning follow off and on again. Both the follow flag and
        /// the offset are marked as previewed.
        /// </summary>
        private void ToggleCameraRigFollow()
        {
            _cameraRigDraft.FollowEnabled = !_cameraRigDraft.FollowEnabled;
            if (_cameraRigDraft.FollowEnabled && !_cameraRigDraft.FollowOffsetCaptured)
                CaptureCameraRigFollowOffsetForDraft();
            MarkCameraRigPreview(DemoCameraRigChannels.FollowEnabled | DemoCameraRigChannels.FollowOffset, null);
        }

        private void ToggleCameraRigHorizon()
        {
            _cameraRigDraft.KeepHorizon = !_cameraRigDraft.KeepHorizon;
            MarkCameraRigPreview(DemoCameraRigChannels.KeepHorizon, null);
        }

        /// <summary>
        /// Shared by every draft edit: it stops any camera navigation, adds the channels to the
        /// preview mask without dropping earlier ones, and clears the runtime-initialized flag so
        /// the next ApplyCameraRig rebuilds from the current state. The notification is optional
        /// and only shown when non-empty.
        /// </summary>
        private void MarkCameraRigPreview(DemoCameraRigChannels channels, string notification = null)
        {
            CancelCameraNavigation(true);
            _cameraRigPreviewChannels |= channels;
            _cameraRigRuntimeInitialized = false;
            ApplyCameraRig(Camera.main);
            RefreshCameraRigWindow();
            if (!string.IsNullOrEmpty(notification))
                ShowEditorNotification(notification, false);
        }

        /// <summary>
        /// Only resets the mask and runtime flag; the camera and draft are left as they are, so
        /// callers resync and reapply themselves.
        /// </summary>
        private void ClearCameraRigPreview()
        {
            _cameraRigPreviewChannels = DemoCameraRigChannels.None;
            _cameraRigRuntimeInitialized = false;
        }

        /// <summary>
        /// Order matters here: the preview mask is emptied before the draft is re-read from the
        /// playhead, and the camera is reapplied last so it shows the keyed state only.
        /// </summary>
        private void RevertCameraRigPreview()
        {
            CancelCameraNavigation(true);
            ClearCameraRigPreview();
            SyncCameraRigDraftToPlayhead();
            ApplyCameraRig(Camera.main);
            ShowEditorNotification("Camera Rig preview reverted.", false);
        }

        /// <summary>
        /// Stores a clone of the evaluated state, so later draft edits do not write into the
        /// evaluated object.
        /// </summary>
        private void SyncCameraRigDraftToPlayhead()
        {
            _cameraRigDraft = TryEvaluateCameraRigState(out DemoCameraRigState evaluated)
                ? CloneCameraRigState(evaluated)
                : new DemoCameraRigState();
            RefreshCameraRigWindow();
        }

        /// <summary>
        /// A key counts as at the playhead when its time is within 0.001 of it; the result is true
        /// only if that key carries rig data holding the given channel.
        /// </summary>
        private bool HasCameraRigChannelKeyAtPlayhead(DemoCameraRigChannels channel)
        {
            var track = GetCameraRigTrack();
            float time = CameraRigPlayhead;
            var existing = track?.Keys?.FirstOrDefault(value => Mathf.Abs(value.Time - time) < 0.001f);
            return existing?.CameraRig != null && CameraRigHasChannel(existing.CameraRig, channel);
        }

        /// <summary>
        /// Writes the current evaluated state for the given channels at the playhead and selects
        /// the written key on the timeline. Returns null, changing nothing, when there is no rig
        /// track. The rig is reapplied so the camera matches the new key.
        /// </summary>
        private DemoTimelineKey WriteCameraRigChannelsAtPlayhead(DemoCameraRigChannels channels)
        {
            var track = GetCameraRigTrack();
            if (track == null)
                return null;

            if (!TryEvaluateCameraRigState(out DemoCameraRigState evaluated))
                evaluated = new DemoCameraRigState();

            var key = WriteCameraRigKey(track, CameraRigPlayhead, evaluated, channels, ref _cameraRigPreviewChannels);
            _selectedTrack = _project.Tracks.IndexOf(track);
            _selectedKeyTrack = track;
            _selectedKey = key;
            _cameraRigRuntimeInitialized = false;
            ApplyCameraRig(Camera.main);
            return key;
        }

        /// <summary>
        /// Reuses a key within 0.001 of the time or inserts a SmoothStep key and re-sorts the list
        /// by time. When no key on the track has rig data yet, every channel is written, so the
        /// first rig key is complete even if only one channel was asked for.
        /// </summary>
        private static DemoTimelineKey WriteCameraRigKey(DemoTimelineTrack track, float time, DemoCameraRigState evaluated,
            DemoCameraRigChannels channels, ref DemoCameraRigChannels previewChannels)
        {
            var key = track.Keys.FirstOrDefault(value => Mathf.Abs(value.Time - time) < 0.001f);
            bool initializeAllChannels = !track.Keys.Any(value => value?.CameraRig != null);
            if (key == null)
            {
                key = new DemoTimelineKey { Time = time, Ease = DemoEase.SmoothStep };
                track.Keys.Add(key);
                track.Keys.Sort((left, right) => left.Time.CompareTo(right.Time));
            }

            var written = initializeAllChannels ? DemoCameraRigChannels.All : channels;
            if (key.CameraRig == null)
            {
                key.CameraRig = CloneCameraRigState(evaluated) ?? new DemoCameraRigState();
                key.CameraRig.KeyedChannels = written;
            }
            else
            {
                // On an existing key only the written channels are copied over. A mask of None
                // counts as all channels, so OR-ing in new bits never shrinks such a key to just
                // those bits.
                CopyCameraRigChannels(key.CameraRig, evaluated, written);
                var existingMask = key.CameraRig.KeyedChannels == DemoCameraRigChannels.None
                    ? DemoCameraRigChannels.All
                    : key.CameraRig.KeyedChannels;
                key.CameraRig.KeyedChannels = existingMask | written;
            }

            track.Enabled = true;
            // Written channels leave the preview mask. Example: a mask of FocusEnabled|Target with
            // Target written leaves FocusEnabled, which keeps its "KEY *" label.
            previewChannels = (DemoCameraRigChannels)((int)previewChannels & ~(int)written);
            return key;
        }

        /// <summary>
        /// The undo snapshot is pushed before the write; if no rig track exists the method returns
        /// after that, without marking the project edited or notifying.
        /// </summary>
        private void CommitCameraRigChannels(DemoCameraRigChannels channels, string action)
        {
            PushTimelineUndoState(action, true, -1);
            var key = WriteCameraRigChannelsAtPlayhead(channels);
            if (key == null)
                return;

            MarkProjectEdited();
            RefreshAll("camera rig keyed at " + FormatTime(key.Time));
            RefreshCameraRigWindow();
            ShowEditorNotification(action + ".", false);
        }

        private void CommitCameraRigDraft(string action)
        {
            CommitCameraRigChannels(DemoCameraRigChannels.All, action);
        }

        /// <summary>
        /// The key comes from the selection or the playhead, as the message says. Undo is pushed
        /// before removal, and the selection is cleared because the key no longer exists.
        /// </summary>
        private void DeleteNearestCameraRigKey()
        {
            var track = GetCameraRigTrack();
            var key = GetEditingTimelineKey(track);
            if (key == null)
            {
                ShowEditorNotification("Select a camera rig key or move the playhead onto one.", true);
                return;
            }

            PushTimelineUndoState("Delete Camera Rig Key", true, -1);
            track.Keys.Remove(key);
            _selectedKey = null;
            _selectedKeyTrack = null;
            MarkProjectEdited();
            _cameraRigRuntimeInitialized = false;
            // With the last rig key gone, the cinematic focus override is cleared so focus no
            // longer stays at the rig's last value.
            if (track.Keys.Count == 0)
                SPTVFXPrismFxController.ClearCinematicFocusOverride();
            ClearCameraRigPreview();
            SyncCameraRigDraftToPlayhead();
            RefreshAll("camera rig key deleted");
            RefreshCameraRigWindow();
            ShowEditorNotification("Camera Rig key deleted.", false);
        }

        /// <summary>
        /// The selected index is clamped into the actor list first. If no visual actor matches the
        /// selected id, the target is left unchanged but the preview is still marked.
        /// </summary>
        private void UseSelectedActorAsCameraRigTarget()
        {
            if (_project?.Actors == null || _project.Actors.Count == 0)
            {
                ShowEditorNotification("No replay actor is available.", true);
                return;
            }

            _selectedActorIndex = Mathf.Clamp(_selectedActorIndex, 0, _project.Actors.Count - 1);
            var actor = VisualActorChoices().FirstOrDefault(value => value.Id == SelectedVisualActorId());
            SetCameraRigActorTarget(actor);
            MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowOffset, null);
        }

        /// <summary>
        /// Points the draft at an actor and empties the object fields, so only one kind of target
        /// is set at a time. The default TargetOffset is 1.35 on Y, and the follow offset is
        /// recaptured because the old one was relative to the previous target.
        /// </summary>
        private void SetCameraRigActorTarget(DemoActorDefinition actor)
        {
            if (actor == null)
                return;
            _cameraRigDraft.TargetKind = "Actor";
            _cameraRigDraft.TargetActorId = actor.Id;
            _cameraRigDraft.TargetKey = string.Empty;
            _cameraRigDraft.TargetPath = string.Empty;
            _cameraRigDraft.TargetName = FriendlyActorName(actor.Name);
            _cameraRigDraft.TargetIsLight = false;
            _cameraRigDraft.TargetOffset = new Vector3(0f, 1.35f, 0f);
            _cameraRigDraft.FollowOffsetCaptured = false;
            CaptureCameraRigFollowOffsetForDraft();
        }

        /// <summary>
        /// Asks the world editor for its selected animation target; with nothing selected the draft
        /// is left untouched.
        /// </summary>
        private void UseSelectedMapObjectAsCameraRigTarget()
        {
            var snapshot = SPTVFXWorldEditorController.GetSelectedAnimationTarget(true);
            if (snapshot == null)
            {
                ShowEditorNotification("Select one map object or cinematic light first.", true);
                return;
            }
            SetCameraRigObjectTarget(snapshot);
            MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowOffset, null);
        }

        /// <summary>
        /// Object targets are identified by key and path, carry no offset, and record whether the
        /// target is a light.
        /// </summary>
        private void SetCameraRigObjectTarget(SPTVFXWorldEditorController.AnimationTargetSnapshot target)
        {
            if (target == null)
                return;
            _cameraRigDraft.TargetKind = "Object";
            _cameraRigDraft.TargetActorId = string.Empty;
            _cameraRigDraft.TargetKey = target.Key;
            _cameraRigDraft.TargetPath = target.Path;
            _cameraRigDraft.TargetName = target.Name ?? "Map Object";
            _cameraRigDraft.TargetIsLight = target.IsLight;
            _cameraRigDraft.TargetOffset = Vector3.zero;
            _cameraRigDraft.FollowOffsetCaptured = false;
            CaptureCameraRigFollowOffsetForDraft();
        }

        /// <summary>
        /// Follow is switched off as well as the target cleared, and all three channel groups are
        /// marked as previewed together.
        /// </summary>
        private void ClearCameraRigTarget()
        {
            _cameraRigDraft.TargetKind = "None";
            _cameraRigDraft.TargetActorId = string.Empty;
            _cameraRigDraft.TargetKey = string.Empty;
            _cameraRigDraft.TargetPath = string.Empty;
            _cameraRigDraft.TargetName = string.Empty;
            _cameraRigDraft.TargetIsLight = false;
            _cameraRigDraft.TargetOffset = Vector3.zero;
            _cameraRigDraft.FollowOffsetCaptured = false;
            _cameraRigDraft.FollowEnabled = false;
            MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowEnabled | DemoCameraRigChannels.FollowOffset, null);
        }

        /// <summary>
        /// Stores the camera's position relative to the target in the target's own frame, so
        /// following keeps the same offset as the target turns. Example: target at the origin with
        /// identity rotation and camera at (2, 1, 0) gives (2, 1, 0). Returns false, leaving the
        /// draft unchanged, with no main camera or no resolvable target.
        /// </summary>
        private bool CaptureCameraRigFollowOffsetForDraft()
        {
            var camera = Camera.main;
            if (camera == null || !TryResolveCameraRigTarget(_cameraRigDraft, out Vector3 target, out Quaternion rotation))
                return false;
            _cameraRigDraft.FollowLocalOffset = Quaternion.Inverse(rotation) * (camera.transform.position - target);
            _cameraRigDraft.FollowOffsetCaptured = true;
            return true;
        }

        /// <summary>
        /// The offset is only previewed here; the notice tells the user it needs a KEY press to be
        /// kept.
        /// </summary>
        private void CaptureCameraRigFollowOffset()
        {
            if (!CaptureCameraRigFollowOffsetForDraft())
            {
                ShowEditorNotification("Choose a valid Camera Rig target first.", true);
                return;
            }
            MarkCameraRigPreview(DemoCameraRigChannels.FollowOffset, "Follow offset adjusted. Press KEY to save it.");
        }

        /// <summary>
        /// Cancels the light attachment pick and stops bone picking first, so only one pick mode is
        /// active at a time.
        /// </summary>
        private void StartCameraRigPickMode()
        {
            CancelLightAttachmentPick();
            if (_bonePickActive)
                StopBonePickMode(false);
            EnsureCameraRigPickOverlay();
            _cameraRigPickActive = true;
            _cameraRigPickOverlay.gameObject.SetActive(true);
            _cameraRigPickOverlay.SetAsFirstSibling();
            SetStatus("click an actor, map object, light, or world point; Escape cancels");
        }

        private void StopCameraRigPickMode(bool selected)
        {
            _cameraRigPickActive = false;
            if (_cameraRigPickOverlay != null)
                _cameraRigPickOverlay.gameObject.SetActive(false);
            if (_cameraRigWindow != null)
                RefreshCameraRigWindow();
            SetStatus(selected ? "camera rig subject selected" : "camera rig subject selection cancelled");
        }

        /// <summary>
        /// Built once and reused. The CanvasGroup neither takes input nor blocks raycasts, so
        /// clicks pass through to the world under the full-screen overlay.
        /// </summary>
        private void EnsureCameraRigPickOverlay()
        {
            if (_cameraRigPickOverlay != null)
                return;
            _cameraRigPickOverlay = Rect("Camera Rig Pick Overlay", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(_cameraRigPickOverlay, Color.clear, false);
            var group = _cameraRigPickOverlay.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            var hint = Text("CameraRigPickHint", _cameraRigPickOverlay, "CAMERA RIG SUBJECT  /  click actor, object, light, or world point  /  ESC cancel", 11, FontStyle.Bold, Accent, 280f, 90f, 760f, 24f);
            hint.raycastTarget = false;
            _cameraRigPickOverlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Casts a ray through every layer up to 2000 units, ignoring triggers, with hits sorted
        /// nearest first. Resolution goes in order: an actor whose body or proxy root owns the
        /// nearest such hit, then an object picked by the world editor at the same screen point,
        /// then the nearest hit's surface point as a world target.
        /// </summary>
        private bool TrySelectCameraRigTargetFromMouse()
        {
            if (!_cameraRigPickActive || Camera.main == null)
                return false;
            var mouse = (Vector2)Input.mousePosition;
            var hits = Physics.RaycastAll(ScreenCoordinates.DisplayRay(Camera.main, mouse), 2000f, ~0, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance).ToArray();
            foreach (var hit in hits)
            {
                foreach (var actor in _project?.Actors ?? new List<DemoActorDefinition>())
                {
                    // Actors without an id or a spawned replay are skipped; the body transform is
                    // preferred, and the proxy is used only when there is no body.
                    if (actor == null || string.IsNullOrEmpty(actor.Id) || !_replayActors.TryGetValue(actor.Id, out var replay))
                        continue;
                    var root = replay?.Body != null ? replay.Body.transform : replay?.Proxy?.transform;
                    if (root == null)
                        continue;
                    if (hit.transform != root && !hit.transform.IsChildOf(root))
                        continue;
                    SetCameraRigActorTarget(actor);
                    MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowOffset, null);
                    StopCameraRigPickMode(true);
                    return true;
                }
            }

            var objectSnapshot = SPTVFXWorldEditorController.PickAnimationTargetAtScreen(mouse);
            if (objectSnapshot != null)
            {
                SetCameraRigObjectTarget(objectSnapshot);
                MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowOffset, null);
                StopCameraRigPickMode(true);
                return true;
            }
            // Only reached when no actor or object matched; any surface hit becomes a fixed world
            // point.
            if (hits.Length > 0)
            {
                _cameraRigDraft.TargetKind = "World";
                _cameraRigDraft.TargetActorId = string.Empty;
                _cameraRigDraft.TargetKey = string.Empty;
                _cameraRigDraft.TargetPath = string.Empty;
                _cameraRigDraft.TargetName = "World Point";
                _cameraRigDraft.TargetIsLight = false;
                _cameraRigDraft.TargetWorldPosition = (DemoVector3)hits[0].point;
                _cameraRigDraft.TargetOffset = Vector3.zero;
                _cameraRigDraft.FollowOffsetCaptured = false;
                CaptureCameraRigFollowOffsetForDraft();
                MarkCameraRigPreview(DemoCameraRigChannels.Target | DemoCameraRigChannels.FollowOffset, null);
                StopCameraRigPickMode(true);
                return true;
            }
            ShowEditorNotification("No subject or world surface was found.", true);
            return false;
        }

        /// <summary>
        /// Stops rig picking first so the two modes never run together. With no mapped bones on the
        /// selected actor, pick mode is not entered at all.
        /// </summary>
        private void StartBonePickMode()
        {
            CancelLightAttachmentPick();
            if (_cameraRigPickActive)
                StopCameraRigPickMode(false);
            if (GetBoneCamPaths(GetSelectedReplayActor()).Count == 0)
            {
                RefreshAll("bone picker unavailable: no replay bones mapped");
                return;
            }
            EnsureBonePickOverlay();
            _bonePickActive = true;
            ShowContextInspector(_boneCamWindow);
            _bonePickOverlay.gameObject.SetActive(true);
            _bonePickOverlay.SetAsFirstSibling();
            RefreshBonePickTargets(true);
            ProjectBonePickDots();
            RefreshAll("select a bone dot in the viewport; Escape cancels");
        }

        /// <summary>
        /// ResetBonePicker ends the pick; the status line then names the chosen bone or reports
        /// cancellation.
        /// </summary>
        private void StopBonePickMode(bool selected)
        {
            ResetBonePicker();
            RefreshBoneCamWindow();
            RefreshAll(selected ? "bone selected: " + FriendlyBoneName(_boneCamPath) : "bone selection cancelled");
        }

        /// <summary>
        /// The dot projection is subscribed to Canvas.willRenderCanvases here, inside the
        /// create-once branch, so it is added a single time and re-runs just before each canvas
        /// render.
        /// </summary>
        private void EnsureBonePickOverlay()
        {
            if (_bonePickOverlay != null)
                return;
            _bonePickOverlay = Rect("Bone Pick Overlay", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(_bonePickOverlay, Color.clear, false);
            var group = _bonePickOverlay.gameObject.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            var hint = Text("BonePickHint", _bonePickOverlay, "BONE SELECT  /  click a dot  /  ESC cancel", 11, FontStyle.Bold, Accent, 280f, 90f, 420f, 24f);
            hint.raycastTarget = false;
            _bonePickOverlay.gameObject.SetActive(false);
            Canvas.willRenderCanvases += ProjectBonePickDots;
        }

        /// <summary>
        /// Clicks over the demo UI are ignored so panel buttons keep working during picking. The
        /// nearest visible dot with a live transform wins, and only if it lies within 14 pixels of
        /// the mouse; a click 20 pixels from the closest dot selects nothing.
        /// </summary>
        private bool TrySelectBonePickFromMouse()
        {
            if (!_bonePickActive || IsPointerOverDemoUi())
                return false;

            var mouse = (Vector2)Input.mousePosition;
            BoneCamTarget best = null;
            float bestDistance = 999999f;
            foreach (var dot in _bonePickDots)
            {
                if (!dot.Visible || dot.Target?.Transform == null)
                    continue;
                var distance = Vector2.Distance(mouse, dot.ScreenPoint);
                if (distance >= bestDistance)
                    continue;
                best = dot.Target;
                bestDistance = distance;
            }
            if (best == null || bestDistance > 14f)
                return false;

            SelectBoneCamPath(best.Key);
            StopBonePickMode(true);
            return true;
        }
    }
}
