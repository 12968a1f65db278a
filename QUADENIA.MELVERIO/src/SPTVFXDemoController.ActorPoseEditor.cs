/*
 * Edits and applies authored actor poses for replay actors, and drives the inspector and viewport
 * helpers used to edit them. Each frame, UpdateActorPoseEditor handles bone-list scrolling, then
 * at most ten times a second reloads the pose draft at the playhead and rewrites the inspector
 * fields, while UpdateActorPoseHelpers shows or hides the joint helpers. ApplyActorPoseTracks
 * blends ActorPose track keys onto recorded actors through ApplyAuthoredActorPose and
 * ApplyPoseBone. Those two methods snapshot the root, bone and weapon transforms into
 * _poseRestores first, so RestoreActorPoseBase can put the recorded state back. The methods share
 * _poseDraft, _poseDirty, _poseDraftTime, _poseActorId and _poseBonePath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Switches the inspector between the root and bone tabs and closes the animation tab. For
        /// independent copies, the inspector height is 688 on the bone tab and 710 on the root tab;
        /// for recorded actors it is 668 on the root tab.
        /// </summary>
        private void SelectPoseTab(bool bones)
        {
            // Ends any drag in progress before the controls it targets are hidden.
            EndPoseManipulation();
            _poseToolStrip.gameObject.SetActive(true);
            _poseAnimationTab = false;
            _poseAnimationPanel.gameObject.SetActive(false);
            _poseAnimationTabLabel.color = TextColor;
            _poseBonesTab = bones;
            _poseRootControls.gameObject.SetActive(!bones);
            _poseBoneControls.gameObject.SetActive(bones);
            _poseRootTabLabel.color = bones ? TextColor : Accent;
            _poseBonesTabLabel.color = bones ? Accent : TextColor;
            // The source toggle and the delete button only apply to independent pose actors, the
            // ones FindPoseActor returns.
            bool independent = FindPoseActor(_poseActorId) != null;
            _poseSourceLabel.transform.parent.gameObject.SetActive(independent);
            _poseDeleteButton.gameObject.SetActive(independent);
            // The coordinates differ per tab so that these two buttons line up with whichever
            // control group is visible.
            SetPanelRect(_poseSourceLabel.transform.parent as RectTransform,
                bones ? 184 : 18, bones ? 610 : 668,
                bones ? 166 : 246, BoneCamRowHeight);
            SetPanelRect(_poseDeleteButton.transform as RectTransform,
                bones ? 358 : 272, bones ? 610 : 668,
                bones ? 164 : 250, BoneCamRowHeight);
            _actorPoseInspector.sizeDelta = new Vector2(WorkspaceInspectorWidth,
                bones ? 688 : independent ? 710 : 668);
            RefreshActorAttachmentFields();
            // Re-docks only when the inspector is shown, so a hidden inspector is not moved.
            if (_actorPoseInspector.gameObject.activeSelf)
                SyncInspectorDock(_actorPoseInspector);
        }

        /// <summary>
        /// Returns the selected bone to its unedited value by one of three routes: an independent
        /// copy copies seated or rest values, a standalone draft rereads the restored source bone,
        /// and an additive draft drops the bone's row. Every route that gets past the first check
        /// runs between BeginPoseBaseEdit and EndPoseBaseEdit.
        /// </summary>
        private void ResetPoseBone()
        {
            // With no draft or no selected bone there is nothing to reset.
            if (_poseDraft == null || string.IsNullOrEmpty(_poseBonePath)) return;
            // Normal source pose is represented by absence, not by retaining a
            // recording-time snapshot.
            BeginPoseBaseEdit();
            var p = FindPoseActor(_poseActorId);
            if (p != null)
            {
                var b = EditablePoseBone();
                // A passenger resets to the pose captured by seating its visual in the track's
                // current attachment, and it copies position, rotation and scale from that pose.
                if (IsPassengerPoseActor(_poseActorId) &&
                    TryGetVisualActor(_poseActorId, out ReplayActor pa))
                {
                    var seated = CaptureSeatedPassenger(
                        pa, ActorPoseTrack(_poseActorId).ActorAttachment);
                    if (b != null && seated?.BoneLookup().TryGetValue(
                        _poseBonePath, out var seatPose) == true)
                    {
                        b.Position = seatPose.Position;
                        b.Rotation = seatPose.Rotation;
                        b.Scale = seatPose.Scale;
                    }
                }
                else
                {
                    // Other independent actors reset rotation only. The animation's reference pose
                    // is tried first, then the rest rotations cached on the visual.
                    if (b != null && p.Animation?.ReferencePose?.BoneLookup().TryGetValue(
                        _poseBonePath, out DemoActorPoseBone rest) == true)
                        b.Rotation = rest.Rotation;
                    else if (_poseActorVisuals.TryGetValue(
                        p.Id, out PoseActorVisual vv) &&
                        b != null && vv.RestRotations.TryGetValue(
                            _poseBonePath, out Quaternion r))
                        b.Rotation = r;
                }
                SyncPoseEuler();
                MarkActorPosePreview();
                EndPoseBaseEdit();
                return;
            }
            // Standalone drafts store absolute values. The reset value is therefore read back from
            // the recorded bone once the proxy has been restored.
            if (_poseDraft.Standalone)
            {
                // Preserve keys and scrub preview. Change only the source base.
                var draft = _poseDraft;
                bool dirty = _poseDirty;
                // The draft and dirty flag are detached around the restore and reattached
                // afterwards, so the keys and the unkeyed state survive unchanged.
                _poseDirty = false; _poseDraft = null;
                RestoreActorPoseBase();
                if (_replayActors.TryGetValue(_poseActorId, out ReplayActor rebuilt) &&
                    rebuilt.BoneMap != null &&
                    rebuilt.BoneMap.TryGetValue(_poseBonePath, out Transform source))
                {
                    var row = draft.Bones.FirstOrDefault(b => b.Path == _poseBonePath);
                    // If the draft has no row for this bone, nothing is changed.
                    if (row != null) row.Rotation = source.localRotation;
                }
                _poseDraft = draft; _poseDirty = dirty;
            }
            else
                _poseDraft.Bones.RemoveAll(b => b.Path == _poseBonePath);
            // Shared tail for both draft modes: refresh the cached angles and the preview before
            // closing the edit.
            SyncPoseEuler();
            MarkActorPosePreview();
            EndPoseBaseEdit();
        }

        /// <summary>
        /// Caches signed Euler angles for the root and for the selected bone. The bone angles fall
        /// back to zero when the draft has no row for that bone.
        /// </summary>
        private void SyncPoseEuler()
        {
            if (_poseDraft == null) return;
            _poseRootEuler = SignedPoseEuler(_poseDraft.Rotation);
            var b = _poseDraft.Bones.FirstOrDefault(x => x.Path == _poseBonePath);
            _poseBoneEuler = b == null ? Vector3.zero : SignedPoseEuler(b.Rotation);
        }

        /// <summary>
        /// Maps Unity's 0..360 Euler output into the -180..180 range. For example, 350 on x becomes
        /// DeltaAngle(0, 350) = -10, so a small negative tilt reads as negative.
        /// </summary>
        private static Vector3 SignedPoseEuler(Quaternion q)
        {
            Vector3 e = SafePoseRotation(q).eulerAngles;
            return new Vector3(Mathf.DeltaAngle(0, e.x), Mathf.DeltaAngle(0, e.y),
                Mathf.DeltaAngle(0, e.z));
        }

        private void RefreshActorPoseFields()
        {
            // Skips the whole refresh while the inspector is hidden, which saves the per-field
            // work.
            if (_actorPoseInspector == null || !_actorPoseInspector.gameObject.activeInHierarchy)
                return;
            // Marks the writes below as programmatic, and the finally block clears the mark even
            // if one of them throws.
            _poseFieldsSyncing = true;
            try
            {
                _poseTitle.text = ActorPoseSelectionName();
                // This is the status for recorded actors; the independent-copy branch below
                // replaces it.
                _poseStatus.text = _poseDraft == null ? "No pose available at this time."
                    : _poseDirty ? "Unkeyed changes" : "Pose ready";
                _poseStatus.color = _poseDirty ? new Color(1f, 0.76f, 0.34f) : Muted;
                _poseModeLabel.text = _poseDraft?.Standalone == true
                    ? "Standalone pose" : "Recorded motion + offsets";
                // Whether a copy exists decides which button set is shown: create and legacy for
                // recorded actors, retry and delete for copies.
                var independent = FindPoseActor(_poseActorId);
                _poseCreateButton.gameObject.SetActive(independent == null);
                _poseLegacyButton.gameObject.SetActive(independent == null);
                _poseRetryButton.gameObject.SetActive(independent != null);
                _poseDeleteUnloadedButton.gameObject.SetActive(independent != null);
                // Create needs no load in progress and a recorded visual whose proxy is active in
                // the hierarchy.
                _poseCreateButton.interactable = independent == null &&
                    !_poseActorLoadBusy &&
                    TryGetVisualActor(_poseActorId, out ReplayActor source) &&
                    source.Proxy.activeInHierarchy;
                _poseRetryButton.interactable = independent != null && !_poseActorLoadBusy;
                _poseIntroText.text = independent == null
                    ? "Recorded motion is read-only here. Create an independent copy\nto pose and animate it without changing the raid."
                    : _poseActorLoadBusy
                        ? "Reconstructing this independent actor. One visual is loaded at a time.\nYour saved pose and keys are preserved."
                        : "This copy is saved but its visual is not loaded. Retry when memory\nis available, or delete the copy. Its source recording is untouched.";
                if (independent != null)
                {
                    // For copies, the mode label and status describe base editing versus key
                    // preview instead of the standalone/additive distinction.
                    _poseModeLabel.text = _poseEditBase ? "Edit base" : "Preview keys";
                    _poseStatus.text = _poseDraft == null
                        ? "Copy not loaded. Retry when memory is available."
                        : _poseEditBase ? "Editing base pose"
                        : _poseDirty ? "Unkeyed changes" : "Pose at playhead";
                    _poseSourceLabel.text = independent.HideSource ? "Show original" : "Hide original";
                }
                else if (!_poseLegacyEditing)
                    _poseStatus.text = "Recorded actor / Create a copy to begin posing.";
                RefreshPoseAnimationPanel();
                RefreshActorAttachmentFields();
                // Passengers follow their vehicle, so the animation tab and the grounding toggle
                // are disabled for them.
                bool passenger = IsPassengerPoseActor(_poseActorId);
                _poseAnimationTabLabel.transform.parent.gameObject.SetActive(!passenger);
                _poseGroundLabel.GetComponentInParent<Button>().interactable = !passenger;
                _poseGroundLabel.text = passenger ? "Seated · follows car"
                    : (_poseDraft?.Grounded == true ? "Grounded root" : "Free floating");
                _poseBoneHelp.text = "Drag joints to pose · Drag rings to rotate · Key pose to animate";
                RefreshPoseToolStrip();
                _poseVisibleLabel.text = _poseDraft?.Visible == true ? "Visible" : "Hidden";
                _poseBoneTitle.text = string.IsNullOrEmpty(_poseBonePath)
                    ? "Select a bone to rotate" : PoseViewportBoneLabel(_poseBonePath);
                for (int i = 0; i < _poseScalars.Count; i++)
                {
                    var f = _poseScalars[i];
                    // The first seven scalars need only a draft; every scalar after them also
                    // needs a selected bone.
                    bool ok = _poseDraft != null && (i < 7 || !string.IsNullOrEmpty(_poseBonePath));
                    f.Slider.interactable = ok; f.Input.interactable = ok;
                    if (!ok) continue;
                    float v = f.Read();
                    // Position channels expand for extreme mocap/export offsets.
                    // Rotation and uniform scale retain their natural stable domains.
                    if (f.Position && !Input.GetMouseButton(0))
                    {
                        f.Slider.minValue = v - 25f;
                        f.Slider.maxValue = v + 25f;
                    }
                    // SetValueWithoutNotify keeps this refresh from firing the slider's change
                    // callback.
                    f.Slider.SetValueWithoutNotify(v);
                    // Text the user is typing is left alone. Invariant culture keeps "." as the
                    // decimal mark, with at most three decimals.
                    if (!f.Input.isFocused)
                        f.Input.SetTextWithoutNotify(
                            v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            finally { _poseFieldsSyncing = false; }
        }

        /// <summary>
        /// Rebuilds the filtered, path-sorted bone list. The proxy root and null transforms are
        /// excluded, and the search matches either the path or its label, ignoring case.
        /// </summary>
        private void RebuildPoseBoneList()
        {
            _poseBonePaths.Clear();
            if (TryGetVisualActor(_poseActorId, out ReplayActor a) && a.BoneMap != null)
            {
                // A missing search field counts as an empty query, which keeps every bone.
                string q = _poseBoneSearch?.text ?? "";
                foreach (var pair in a.BoneMap.OrderBy(p => p.Key))
                    if (pair.Value != null && pair.Value != a.Proxy.transform &&
                        (q.Length == 0 ||
                         pair.Key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                         PoseBoneLabel(pair.Key).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                        _poseBonePaths.Add(pair.Key);
            }
            RefreshPoseBoneRows();
        }

        /// <summary>
        /// Shows a window of the bone paths through a fixed pool of rows. With 50 paths and 12
        /// rows, the offset is clamped to 0..38; with fewer paths than rows it is clamped to 0.
        /// </summary>
        private void RefreshPoseBoneRows()
        {
            _poseBoneOffset = Mathf.Clamp(_poseBoneOffset, 0,
                Mathf.Max(0, _poseBonePaths.Count - _poseBoneRows.Count));
            for (int i = 0; i < _poseBoneRows.Count; i++)
            {
                var row = _poseBoneRows[i];
                int idx = _poseBoneOffset + i;
                // Rows past the end of the list are hidden instead of being reused.
                row.gameObject.SetActive(idx < _poseBonePaths.Count);
                if (idx >= _poseBonePaths.Count) continue;
                string path = _poseBonePaths[idx];
                var text = row.GetComponentInChildren<TextMeshProUGUI>();
                text.text = PoseViewportBoneLabel(path);
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.color = path == _poseBonePath ? Accent : TextColor;
            }
        }

        private void UpdateActorPoseEditor()
        {
            // The scene lock is enforced before the early return, so it applies even while the
            // inspector is closed.
            EnforceSceneActorLock();
            if (_actorPoseInspector == null || !_actorPoseInspector.gameObject.activeSelf) return;
            // Keyboard tool shortcuts only work outside the animation tab and while the editing
            // controls are visible.
            if (!_poseAnimationTab && _poseEditingControls.gameObject.activeInHierarchy)
                HandlePoseToolShortcuts(null);
            // A wheel over the fixed hierarchy is navigation.
            if (PointerOverRect(_poseBoneList, Input.mousePosition) &&
                PointerOverUnobscuredWorkspacePanel(_actorPoseInspector, Input.mousePosition))
            {
                float d = Input.mouseScrollDelta.y;
                if (Mathf.Abs(d) > .01f)
                {
                    // Scrolling up moves the list up two rows, and scrolling down moves it down
                    // two. RefreshPoseBoneRows clamps the offset.
                    _poseBoneOffset += d > 0 ? -2 : 2;
                    RefreshPoseBoneRows();
                }
            }
            // The rest of the work is throttled to every 0.1 s of unscaled time, so it keeps
            // running when the time scale is zero.
            if (Time.unscaledTime < _poseNextRefresh) return;
            _poseNextRefresh = Time.unscaledTime + .1f;
            // The draft is reloaded only when there are no unkeyed changes and the draft is
            // missing or more than 1 ms away from the playhead, so unkeyed edits are not
            // overwritten.
            if (!_poseDirty && (_poseDraft == null || Mathf.Abs(_poseDraftTime - _playhead) > .001f))
            {
                LoadActorPoseDraft();
                SyncPoseEuler();
            }
            RefreshActorPoseFields();
        }

        /// <summary>
        /// Collects the joints to draw as helpers and links each one to its nearest drawn ancestor.
        /// The bone map is built lazily if it is missing.
        /// </summary>
        private void CachePoseHelpers(ReplayActor actor)
        {
            if (actor.BoneMap == null) actor.BoneMap = BuildReplayBoneMap(actor);
            _poseHelpers.Clear();
            foreach (var pair in actor.BoneMap)
            {
                Transform t = pair.Value;
                if (t == null || t == actor.Proxy.transform) continue;
                // Unless all bones are shown, only main or detail joints are kept, and any path
                // containing "weapon" is dropped.
                if (!_poseShowAllBones && (!(IsMainJoint(t.name) ||
                    ShowPoseDetail(pair.Key)) ||
                    pair.Key.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                _poseHelpers.Add(new PoseHelper
                {
                    Path = pair.Key,
                    Bone = t,
                    Group = PoseDisplayGroup(pair.Key)
                });
            }
            // Parent the visible joints in rig hierarchy.
            foreach (PoseHelper helper in _poseHelpers)
            {
                // Climbs past bones that are not drawn until it reaches a drawn helper. Reaching
                // the proxy gives a null parent, so the top joints stand alone.
                Transform parent = helper.Bone.parent;
                while (parent != null && parent != actor.Proxy.transform &&
                       !_poseHelpers.Any(other => other.Bone == parent))
                    parent = parent.parent;
                helper.Parent = parent == actor.Proxy.transform ? null : parent;
            }
        }

        /// <summary>
        /// Matches by suffix and ignores case, so a bone named "LeftHand" counts because it ends
        /// with "Hand".
        /// </summary>
        private static bool IsMainJoint(string name)
        {
            string[] keep = { "Head", "Neck", "Pelvis", "Spine", "Spine1", "Spine2", "Spine3",
                "Ribcage", "Collarbone", "UpperArm", "Forearm", "Forearm1", "LowerArm", "Hand", "Palm",
                "Thigh", "Thigh1", "Calf", "Foot", "Toe" };
            return keep.Any(h => name.EndsWith(h, StringComparison.OrdinalIgnoreCase));
        }

        private void UpdateActorPoseHelpers()
        {
            // Without a helper root there is nothing to show or hide.
            if (_poseHelperRoot == null) return;
            // Suppress and cancel while any runtime/workspace/modal overlay has
            // focus.
            bool enabled = EditorOptionEnabled(WorkspaceEditorOptions.Gizmos) &&
                IsOpen && !SPTMVMUI.IsOverlayOpen &&
                _activeContextInspector == _actorPoseInspector &&
                _poseEditingControls.gameObject.activeSelf && !_poseAnimationTab &&
                !_bonePickActive && !_rmbCameraLatch && !_exporting &&
                !SceneActorLocked(_poseActorId);
            // Preview history is refreshed before the enabled check, so it keeps updating while
            // the helpers are hidden.
            Camera viewportCamera = Camera.main;
            RefreshPosePreviewHistory(viewportCamera);
            // If any condition fails, the helpers are hidden, any drag ends and the skinning is
            // restored, so no half-edited state is left on screen.
            if (!enabled || viewportCamera == null || _poseDraft == null || !TryGetVisualActor(_poseActorId, out ReplayActor actor) ||
                actor.BoneMap == null || !actor.Proxy.activeInHierarchy)
            {
                _poseHelperRoot.gameObject.SetActive(false);
                EndPoseManipulation(); RestorePoseSkinning(); return;
            }
            // Skinning is prepared before the viewport helpers are drawn over the proxy.
            PreparePoseSkinning(actor.Proxy);
            _poseHelperRoot.gameObject.SetActive(true);
            DrawPoseViewport(actor, viewportCamera);
        }

        /// <summary>
        /// Undoes every applied snapshot: attachments first, then the root in world space, the
        /// bones in local space and the weapon. Clearing Applied makes a repeat call a no-op for
        /// that snapshot.
        /// </summary>
        private void RestoreActorPoseBase()
        {
            RestoreActorAttachments();
            foreach (ActorPoseRestore restore in _poseRestores.Values)
            {
                if (!restore.Applied) continue;
                restore.Applied = false;
                if (restore.Root != null)
                {
                    restore.Root.SetPositionAndRotation(restore.RootPosition, restore.RootRotation);
                    restore.Root.localScale = restore.RootScale;
                    restore.Root.gameObject.SetActive(restore.RootActive);
                }
                foreach (BoneRestore b in restore.Bones)
                    if (b.Bone != null)
                    {
                        b.Bone.localPosition = b.Position;
                        b.Bone.localRotation = b.Rotation;
                        b.Bone.localScale = b.Scale;
                    }
                if (restore.Weapon != null)
                {
                    restore.Weapon.SetPositionAndRotation(restore.WeaponPosition, restore.WeaponRotation);
                    restore.Weapon.localScale = restore.WeaponScale;
                    restore.Weapon.gameObject.SetActive(restore.WeaponActive);
                }
                // Bone snapshots are dropped so that the next apply captures fresh recorded
                // values.
                restore.Bones.Clear();
            }
        }

        private void ClearActorPoseRuntime()
        {
            CloseTimelineActorRig(); RestorePoseSkinning(); CancelActorAttachmentPick();
            // The snapshots are restored here before _poseRestores is cleared below; clearing them
            // first would lose the recorded transforms.
            EndPoseManipulation(); ClearWorkspaceTimelineBindings(); RestoreActorPoseBase();
            _vehicleDriverRigs.Clear();
            _poseRestores.Clear();
            _poseDraft = null; _poseDirty = false; _poseActorId = "";
            _poseBonePath = "";
            if (_poseHelperRoot != null) _poseHelperRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the first ActorPose track targeting the actor, enabled or not. It returns null
        /// when there is no project, no track list or no match.
        /// </summary>
        private DemoTimelineTrack ActorPoseTrack(string actorId)
        {
            if (_project?.Tracks != null)
                foreach (DemoTimelineTrack track in _project.Tracks)
                    if (track != null && track.Kind == DemoTrackKind.ActorPose &&
                        track.TargetKey == actorId) return track;
            return null;
        }

        private void ApplyActorPoseTracks()
        {
            if (_project?.Tracks == null || !_replayWorldReady) return;
            // A draft counts as selected only while it is dirty and the playhead is within 1 ms of
            // its time. Moving the playhead away discards the unkeyed edits.
            bool draftSelected = _poseDirty && Mathf.Abs(_playhead - _poseDraftTime) < .001f;
            if (_poseDirty && !draftSelected) { _poseDirty = false; _poseDraft = null; }
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track == null || track.Kind != DemoTrackKind.ActorPose || !track.Enabled ||
                    track.Keys == null || track.Keys.Count == 0) continue;
                bool independent = FindPoseActor(track.TargetKey) != null;
                // Independent copies are posed by ApplyIndependentPoseActors, not by their tracks
                // here.
                if (independent) continue;
                // Keep the selected authored pose stable while its source remains
                // in ordinary longform preview.
                if (draftSelected && track.TargetKey == _poseActorId) continue;
                // Preserve the recorded source before the track's first authored
                // key; every other frame receives live base + track interpolation.
                if (_playhead < track.Keys[0].Time - 0.0001f) continue;
                if (!_replayActors.TryGetValue(track.TargetKey ?? "", out ReplayActor actor) ||
                    actor?.Proxy == null) continue;
                // FindKeys brackets the playhead with two keys, and the eased fraction between
                // them is clamped to 0..1.
                FindKeys(track, _playhead, out DemoTimelineKey a, out DemoTimelineKey b, out float t);
                if (a?.ActorPose == null) continue;
                ApplyAuthoredActorPose(actor, a.ActorPose, b?.ActorPose ?? a.ActorPose,
                    Mathf.Clamp01(EvaluateEase(a, t)));
            }
            // A dirty draft on a recorded actor is applied on its own, in place of that actor's
            // track, which was skipped above.
            if (draftSelected && _poseDraft != null && FindPoseActor(_poseActorId) == null &&
                _replayActors.TryGetValue(_poseActorId, out ReplayActor dragged) &&
                dragged?.Proxy != null)
                ApplyAuthoredActorPose(dragged, _poseDraft, _poseDraft, 0);
            ApplyIndependentPoseActors(draftSelected);
            // Imported animation geometry is refreshed after all poses have been applied.
            foreach (PoseActorVisual target in _poseActorVisuals.Values)
                target.Actor?.Proxy?.GetComponent<SPTVFXImportedAnimationPlayer>()
                    ?.RefreshActorGeometry();
        }

        /// <summary>
        /// Blends two pose states onto a replay proxy. Standalone states are absolute transforms;
        /// other states are offsets on the live recorded transforms. The prior transforms are
        /// snapshotted into _poseRestores first.
        /// </summary>
        private void ApplyAuthoredActorPose(ReplayActor actor, DemoActorPoseState from,
            DemoActorPoseState to, float t)
        {
            if (actor?.Proxy == null || from == null) return;
            // States in different modes cannot be blended, so the from state is held.
            if (from.Standalone != to.Standalone) { to = from; t = 0; }
            Transform proxy = actor.Proxy.transform;
            bool standalone = from.Standalone;
            // In additive mode a hidden recorded proxy has nothing to offset, so it is skipped.
            if (!standalone && !actor.Proxy.activeSelf) return;
            // Each recorded id keeps one snapshot, and its fields are overwritten on every call.
            if (!_poseRestores.TryGetValue(actor.RecordedId, out ActorPoseRestore restore))
            {
                restore = new ActorPoseRestore();
                _poseRestores[actor.RecordedId] = restore;
            }
            restore.Root = proxy;
            restore.RootPosition = proxy.position; restore.RootRotation = proxy.rotation;
            restore.RootScale = proxy.localScale;
            restore.RootActive = actor.Proxy.activeSelf;
            restore.Bones.Clear();
            restore.Applied = true;
            // The weapon's pose relative to its reference is captured before anything moves, so
            // additive mode can put it back at the same relative offset.
            Transform weaponReference = ResolvePoseWeaponReference(actor, null);
            Vector3 recordedWeaponPosition = actor.Weapon != null
                ? weaponReference.InverseTransformPoint(actor.Weapon.transform.position) : Vector3.zero;
            Quaternion recordedWeaponRotation = actor.Weapon != null
                ? Quaternion.Inverse(weaponReference.rotation) * actor.Weapon.transform.rotation
                : Quaternion.identity;
            // Switch to the authored weapon.
            if (standalone && !string.IsNullOrEmpty(from.WeaponKey) &&
                actor.ActiveWeaponKey != from.WeaponKey)
            {
                foreach (GameObject holster in actor.Weapons.Values)
                    if (holster != null) holster.SetActive(false);
                actor.Weapons.TryGetValue(from.WeaponKey, out actor.Weapon);
                actor.ActiveWeaponKey = from.WeaponKey;
            }
            restore.Weapon = actor.Weapon?.transform;
            if (restore.Weapon != null)
            {
                restore.WeaponPosition = restore.Weapon.position; restore.WeaponRotation = restore.Weapon.rotation;
                restore.WeaponScale = restore.Weapon.localScale;
                restore.WeaponActive = restore.Weapon.gameObject.activeSelf;
                // The weapon's visibility follows the pose's visibility.
                restore.Weapon.gameObject.SetActive(from.Visible);
            }
            if (actor.Proxy.activeSelf != from.Visible) actor.Proxy.SetActive(from.Visible);
            // A hidden pose stops here, after the visibility change; the root and bones are not
            // touched.
            if (!from.Visible) return;
            Vector3 authoredPosition = Vector3.Lerp(from.Position, to.Position, t);
            Quaternion authoredRotation = SafePoseRotation(SlerpPoseRotation(
                SafePoseRotation(from.Rotation), SafePoseRotation(to.Rotation), t));
            // A non-finite blended position abandons the rest of the apply and leaves the root
            // where it is.
            if (!FinitePoseVector(authoredPosition)) return;
            // In additive mode the authored position is added to the recorded one and the rotation
            // is applied before it. An offset of (0,1,0) lifts the actor one unit.
            proxy.SetPositionAndRotation(standalone ? authoredPosition : restore.RootPosition + authoredPosition,
                standalone ? authoredRotation : authoredRotation * restore.RootRotation);
            float rootScale = Mathf.Lerp(from.Scale, to.Scale, t);
            // A non-finite scale becomes 1, and others are clamped to 0.05..10, so 20 gives 10.
            // The result multiplies the captured scale.
            rootScale = float.IsNaN(rootScale) || float.IsInfinity(rootScale) ? 1f
                : Mathf.Clamp(rootScale, 0.05f, 10f);
            proxy.localScale = restore.RootScale * rootScale;
            if (actor.BoneMap == null) actor.BoneMap = BuildReplayBoneMap(actor);
            Dictionary<string, DemoActorPoseBone> toBones = to.BoneLookup();
            Dictionary<string, DemoActorPoseBone> fromBones = from.BoneLookup();
            // Bones found only in the to state are skipped in standalone mode; in additive mode
            // they blend in from identity.
            foreach (KeyValuePair<string, DemoActorPoseBone> pair in fromBones)
                ApplyPoseBone(actor, restore, pair.Key, pair.Value,
                    toBones.TryGetValue(pair.Key, out DemoActorPoseBone result) ? result : null,
                    t, standalone);
            if (!standalone)
                foreach (KeyValuePair<string, DemoActorPoseBone> pair in toBones)
                    if (!fromBones.ContainsKey(pair.Key)) ApplyPoseBone(actor, restore,
                        pair.Key, null, pair.Value, t, false);
            // Grounding runs after the bones are posed, since they affect where the actor touches
            // the ground.
            if (from.Grounded) GroundPoseActor(actor);
            // Absolute mode follows saved labels. Additive mode preserves the
            // weapon attached to whatever baked/proxy limb currently drives it.
            if (actor.Weapon != null)
            {
                // A standalone pose uses its saved weapon offset, either at the mount bone or
                // relative to the proxy. An additive pose restores the recorded offset captured
                // above.
                Vector3 wp = standalone ? Vector3.Lerp(from.WeaponPosition, to.WeaponPosition, t)
                    : recordedWeaponPosition;
                Quaternion wr = standalone ? SlerpPoseRotation(SafePoseRotation(from.WeaponRotation),
                    SafePoseRotation(to.WeaponRotation), t) : recordedWeaponRotation;
                if (standalone) weaponReference = from.WeaponAtMount ?
                    ResolvePoseWeaponReference(actor, from.WeaponBonePath) : proxy;
                AlignPoseWeapon(actor, weaponReference, wp, wr,
                    standalone && from.WeaponVisualAnchor);
                // A weapon not parented under the proxy does not inherit its scale, so the clamped
                // root scale is applied to the weapon directly.
                if (!actor.Weapon.transform.IsChildOf(proxy))
                    actor.Weapon.transform.localScale = restore.WeaponScale *
                        Mathf.Clamp(rootScale, 0.05f, 10f);
            }
            ApplyAuthoredFaceShields(actor);
        }
        /// <summary>
        /// Only applies face-shield state when the actor has a raised or lowered value set.
        /// </summary>
        private static void ApplyAuthoredFaceShields(ReplayActor actor)
        {
            if (actor?.FaceShieldRaised == null) return;
            ActorHelmetVisuals.Apply(actor.FaceShields, actor.FaceShieldRaised.Value);
        }

        /// <summary>
        /// Poses one bone after snapshotting its local transform. A missing side blends toward
        /// identity in additive mode and holds a in standalone mode. Unknown paths and the proxy
        /// root are ignored.
        /// </summary>
        private void ApplyPoseBone(ReplayActor actor, ActorPoseRestore restore, string path,
            DemoActorPoseBone a, DemoActorPoseBone b, float t, bool standalone)
        {
            if (actor.BoneMap == null || !actor.BoneMap.TryGetValue(path, out Transform bone) ||
                bone == null || bone == actor.Proxy.transform) return;
            if (restore != null) restore.Bones.Add(new BoneRestore
            {
                Bone = bone, Position = bone.localPosition,
                Rotation = bone.localRotation, Scale = bone.localScale
            });
            // In standalone mode a is never null here, because the caller only passes a null a in
            // additive mode.
            Quaternion r = SlerpPoseRotation(a == null ? Quaternion.identity : SafePoseRotation(a.Rotation),
                b == null ? (standalone ? SafePoseRotation(a.Rotation) : Quaternion.identity)
                    : SafePoseRotation(b.Rotation), t);
            if (standalone)
            {
                Vector3 p = Vector3.Lerp(a.Position, b != null ? b.Position : a.Position, t);
                if (FinitePoseVector(p)) bone.localPosition = p;
                bone.localRotation = r;
                Vector3 s = Vector3.Lerp(a.Scale, b != null ? b.Scale : a.Scale, t);
                // Scale is applied only when it is finite and positive on every axis, which rules
                // out zero or mirrored scale.
                if (FinitePoseVector(s) && s.x > 0 && s.y > 0 && s.z > 0) bone.localScale = s;
            }
            else bone.localRotation = bone.localRotation * r;
        }
    }
}
