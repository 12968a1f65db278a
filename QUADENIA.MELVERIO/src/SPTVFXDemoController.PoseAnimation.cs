/*
 * Runs the animation tab of the pose-actor inspector and the direct limb dragging used while
 * posing. The tab has a searchable clip list shown three rows per page, plus speed, start and
 * phase controls. Every edit from the tab goes through EditPoseAnimation, which pushes an undo
 * state, applies the change, marks the project edited and reapplies the replay frame. Limb drags
 * share the _poseLimb* fields: BeginPoseLimbDrag or MovePoseBoneWithoutStretch sets them before
 * ApplyPoseLimbTarget solves, and the resulting rotations are folded into _poseDraft bones.
 * Skinned renderer settings are saved and restored per target, and the preview camera's temporal
 * history is reset after pose edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using TMPro;
using EFT;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Weapon scale, position and rotation blend between pose states a and b at fraction t.
        /// Visibility, the mount choice, the bone path and the visual anchor come only from a. For
        /// example, WeaponScale (1,1,1) with a.Scale 1, b.Scale 2 and t 0.5 gives a scale of 1.5.
        /// </summary>
        private void ApplyPoseEquipment(PoseActorVisual visual, DemoPoseActor definition, DemoActorPoseState a, DemoActorPoseState b, float t)
        {
            var actor = visual.Actor;
            // Parts are reapplied only when the definition holds a different list instance than
            // the last one applied. Assigning a new list triggers a reapply, but changing the same
            // list in place does not.
            if (!ReferenceEquals(visual.AppliedWeaponParts, definition.WeaponParts))
            {
                visual.AppliedWeaponParts = definition.WeaponParts;
                // A part is skipped when its path has no entry in WeaponPartsMap or the mapped
                // transform has been destroyed.
                if (definition.WeaponParts != null)
                    foreach (var part in definition.WeaponParts)
                        if (visual.WeaponPartsMap.TryGetValue(part.Path, out var component) && component != null)
                        {
                            component.localPosition = part.LocalPosition;
                            component.localRotation = part.LocalRotation;
                            // Scale and active state are written only when the part recorded them,
                            // so other parts keep their current values.
                            if (part.HasScale) component.localScale = part.LocalScale;
                            if (part.HasActiveState) component.gameObject.SetActive(part.Active);
                        }
            }
            if (actor.Weapon != null)
            {
                actor.Weapon.SetActive(a.Visible && definition.ShowWeapon);
                actor.Weapon.transform.localScale = definition.WeaponScale * Mathf.Lerp(a.Scale, b.Scale, t);
                // A mounted weapon aligns to the bone resolved from the pose's path; otherwise it
                // aligns to the proxy root.
                var target = a.WeaponAtMount ? ResolvePoseWeaponReference(actor, a.WeaponBonePath) : actor.Proxy.transform;
                AlignPoseWeapon(actor, target, Vector3.Lerp(a.WeaponPosition, b.WeaponPosition, t), SlerpPoseRotation(a.WeaponRotation, b.WeaponRotation, t), a.WeaponVisualAnchor);
            }
            // Each light also needs its own captured flag in LightEnabled at the same index, so
            // LightEnabled must be at least as long as Lights. Flares in Flares have no per-entry
            // flag and all follow the shared switch.
            var lights = a.Visible && definition.ShowWeapon && definition.EquipmentLights;
            for (var i = 0; i < visual.Lights.Length; i++)
                if (visual.Lights[i] != null) visual.Lights[i].enabled = lights && visual.LightEnabled[i];
            foreach (var flare in visual.Flares)
                if (flare != null) flare.enabled = lights;
            for (var i = 0; i < visual.NativeFlares.Length; i++)
                if (visual.NativeFlares[i] != null) visual.NativeFlares[i].enabled = lights && visual.NativeFlareEnabled[i];
        }

        /// <summary>
        /// The panel is built once and left hidden (see the end of this method). Its three row
        /// buttons are reused for every page of clips.
        /// </summary>
        private void BuildPoseAnimationPanel()
        {
            var controlsTab = Button(_poseEditingControls, "Animator", 358f, 200f, 164f, BoneCamRowHeight, () => OpenActorAnimator(), false, true);
            _poseAnimationTabLabel = controlsTab.GetComponentInChildren<TextMeshProUGUI>();
            _poseAnimationPanel = Top("Pose animations", _poseEditingControls, 0f, 242f, WorkspaceInspectorWidth, 398f);
            _poseClipSearch = TextInput(_poseAnimationPanel, "Search idle, walk, run, crouch...", WorkspaceInspectorInset, 0f, 390f, 28f);
            // Typing sends the list back to the first page. Refresh clamps the page anyway, but
            // this keeps new results starting from the top.
            _poseClipSearch.onValueChanged.AddListener(_ => { _poseClipPage = 0; RefreshPoseAnimationPanel(); });
            _poseClipLoad = Button(_poseAnimationPanel, "Load", 416f, 0f, 106f, 28f, () => LoadPoseAnimationCatalog(), false, true);
            for (var row = 0; row < 3; row++)
            {
                // The loop variable is copied because all iterations of a C# for loop share one
                // variable. Without the copy, every button would see row 3.
                var rowIndex = row;
                var button = Button(_poseAnimationPanel, "", WorkspaceInspectorInset, 36 + row * 25, 504f, 24f, () =>
                {
                    // Row buttons map to the filtered list by page. For example, page 2, row 1
                    // selects index 7, and rows past the end do nothing.
                    var index = _poseClipPage * 3 + rowIndex;
                    if (index < _poseClipFiltered.Count)
                        SelectPoseAnimation(_poseClipFiltered[index]);
                }, false, true);
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.margin = new Vector4(8f, 0f, 8f, 0f);
                _poseClipRows.Add(button);
            }
            // Previous and Next do not bound the page themselves. RefreshPoseAnimationPanel clamps
            // it, so Previous on page 0 gives -1, which becomes 0 again.
            Button(_poseAnimationPanel, "Previous", WorkspaceInspectorInset, 116f, 118f, AnimatorRowHeight, () => { _poseClipPage--; RefreshPoseAnimationPanel(); }, false, true);
            _poseClipPageLabel = Text("Animation page", _poseAnimationPanel, "", 11, FontStyle.Normal, Muted, 144f, 116f, 242f, AnimatorRowHeight);
            _poseClipPageLabel.alignment = TextAlignmentOptions.Midline;
            Button(_poseAnimationPanel, "Next", 394f, 116f, 128f, AnimatorRowHeight, () => { _poseClipPage++; RefreshPoseAnimationPanel(); }, false, true);
            // The order of the scalars matters because refresh treats them by index: 0 (Speed)
            // keeps its fixed 0.05–4 range, 1 (Start) is sized from the project duration, and 2
            // (Phase) from the clip length.
            BuildPoseAnimationScalar("Speed", 150f, 0.05f, 4f, a => a.Speed, (a, v) => a.Speed = v);
            BuildPoseAnimationScalar("Start (sec)", 180f, 0f, 86400f, a => a.Start, (a, v) => a.Start = v);
            BuildPoseAnimationScalar("Phase (sec)", 210f, 0f, 86400f, a => a.Offset, (a, v) => a.Offset = v);
            // With no animation assigned, these toggles change no setting but still push an undo
            // state and mark the project edited through EditPoseAnimation.
            _poseClipToggle = Button(_poseAnimationPanel, "Clip off", WorkspaceInspectorInset, 246f, 158f, 28f, () => EditPoseAnimation("Toggle Animation", d => { if (d.Animation != null) d.Animation.Enabled = !d.Animation.Enabled; }), false, true).GetComponentInChildren<TextMeshProUGUI>();
            _poseClipLoop = Button(_poseAnimationPanel, "Loop", 184f, 246f, 166f, 28f, () => EditPoseAnimation("Toggle Animation Loop", d => { if (d.Animation != null) d.Animation.Loop = !d.Animation.Loop; }), false, true).GetComponentInChildren<TextMeshProUGUI>();
            // Sets the animation start to the current playhead time.
            Button(_poseAnimationPanel, "Start here", 358f, 246f, 164f, 28f, () => EditPoseAnimation("Animation Start", d => { if (d.Animation != null) d.Animation.Start = _playhead; }), false, true);
            _poseWeaponToggle = Button(_poseAnimationPanel, "Weapon visible", WorkspaceInspectorInset, 282f, 246f, 28f, () => EditPoseAnimation("Toggle Pose Weapon", d => d.ShowWeapon = !d.ShowWeapon), false, true).GetComponentInChildren<TextMeshProUGUI>();
            _poseLightToggle = Button(_poseAnimationPanel, "Captured lights off", 272f, 282f, 250f, 28f, () => EditPoseAnimation("Toggle Equipment Lights", d => d.EquipmentLights = !d.EquipmentLights), false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(_poseAnimationPanel, "Repair grip from original", WorkspaceInspectorInset, 318f, 504f, 28f, () => RepairPoseActorGrip(), false, true);
            _poseClipStatus = Text("Animation help", _poseAnimationPanel, "", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 354f, 504f, WorkspaceHeaderHeight);
            _poseAnimationPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Read falls back to min when there is no selected actor or animation, so refresh always
        /// has a number to show. The same changed handler serves both the slider and the typed
        /// input.
        /// </summary>
        private void BuildPoseAnimationScalar(string label, float y, float min, float max, Func<DemoPoseAnimation, float> read, Action<DemoPoseAnimation, float> write)
        {
            var control = new PoseScalar
            {
                Read = () => { var a = FindPoseActor(_poseActorId)?.Animation; return a == null ? min : read(a); }
            };
            Text(label, _poseAnimationPanel, label, 11, FontStyle.Normal, TextColor, WorkspaceInspectorInset, y, 96f, 24f);
            control.Input = BuildInspectorNumberInput(_poseAnimationPanel, 424f, y, 98f);
            Action<float> changed = value =>
            {
                var actor = FindPoseActor(_poseActorId);
                // Changes are ignored while fields are being synced from data, when there is no
                // animation, and for NaN or infinite values.
                if (_poseFieldsSyncing || actor?.Animation == null || float.IsNaN(value) || float.IsInfinity(value))
                    return;
                // Only the first change of a drag or edit pushes an undo state. end clears the
                // flag, so the next edit gets its own undo entry.
                if (!_poseAnimationEditing)
                {
                    PushTimelineUndoState("Edit Animation " + label + " \"" + actor.Name + "\"");
                    _poseAnimationEditing = true;
                }
                PausePoseEditing();
                // Values are clamped to the control's range; typing 10 for Speed stores 4.
                write(actor.Animation, Mathf.Clamp(value, min, max));
                MarkProjectEdited();
                ApplyReplayWorldFrame();
            };
            Action end = () => { _poseAnimationEditing = false; RefreshActorPoseFields(); };
            // The slider's first callback is deliberately empty because all handling happens in
            // changed and end.
            control.Slider = BuildInspectorSlider(_poseAnimationPanel, 120f, y + 3f, 292f, min, max, () => { }, changed, end);
            // Text is parsed with the invariant culture, so "1.5" works on any locale. Text that
            // cannot be parsed still calls end, which resyncs the fields without changing
            // anything.
            control.Input.onEndEdit.AddListener(text => { if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) changed(value); end(); });
            _poseAnimationScalars.Add(control);
        }

        /// <summary>
        /// Any drag in progress is ended before the tab switches. Without a selected actor the tab
        /// does not open, and a notification is shown instead.
        /// </summary>
        private void SelectPoseAnimationTab()
        {
            EndPoseManipulation();
            if (FindPoseActor(_poseActorId) == null)
            {
                ShowEditorNotification("Create a pose actor to use animation presets.", false);
                return;
            }
            _poseToolStrip.gameObject.SetActive(false);
            _poseAnimationTab = true;
            RefreshActorAttachmentFields();
            _poseRootControls.gameObject.SetActive(false);
            _poseBoneControls.gameObject.SetActive(false);
            _poseAnimationPanel.gameObject.SetActive(true);
            _poseRootTabLabel.color = _poseBonesTabLabel.color = TextColor;
            _poseAnimationTabLabel.color = Accent;
            _poseSourceLabel.transform.parent.gameObject.SetActive(true);
            _poseDeleteButton.gameObject.SetActive(true);
            // The source label and delete button are moved to y 644 below the animation panel, and
            // the inspector is resized to 688 to fit them.
            SetPanelRect((RectTransform)_poseSourceLabel.transform.parent, WorkspaceInspectorInset, 644f, 246f, BoneCamRowHeight);
            SetPanelRect((RectTransform)_poseDeleteButton.transform, 272f, 644f, 250f, BoneCamRowHeight);
            _actorPoseInspector.sizeDelta = new Vector2(WorkspaceInspectorWidth, 688f);
            SyncInspectorDock(_actorPoseInspector);
            // This must run after the panel is activated, because refresh returns early while the
            // panel is inactive in the hierarchy.
            RefreshPoseAnimationPanel();
        }

        private void SelectPoseAnimation(PoseClip clip)
        {
            // An existing reference pose is kept; otherwise a copy of the base pose is used. The
            // new animation starts at the playhead, and the other settings of the previous
            // animation are not carried over. Any recorded failure for this actor is dropped.
            EditPoseAnimation("Set Animation", d => { var reference = d.Animation?.ReferencePose ?? d.BasePose.Copy(); d.Animation = new DemoPoseAnimation { Clip = clip.Id, Start = _playhead, ReferencePose = reference }; _poseAnimationFailures.Remove(d.Id); });
            ShowEditorNotification("Animation: " + clip.Label + ". Root keys control travel.");
        }

        /// <summary>
        /// This is the shared path for every animation edit. With no selected actor it returns
        /// before pushing undo. The base edit ends and the slider edit flag is cleared first, and
        /// undo is pushed before the edit so that undoing restores the prior state.
        /// </summary>
        private void EditPoseAnimation(string label, Action<DemoPoseActor> edit)
        {
            var actor = FindPoseActor(_poseActorId);
            if (actor == null) return;
            EndPoseBaseEdit();
            _poseAnimationEditing = false;
            PausePoseEditing();
            PushTimelineUndoState(label + " \"" + actor.Name + "\"");
            edit(actor);
            MarkProjectEdited();
            ApplyReplayWorldFrame();
            RefreshActorPoseFields();
        }

        private void RefreshPoseAnimationPanel()
        {
            // The early return lets callers refresh freely while the panel is absent or hidden.
            if (_poseAnimationPanel == null || !_poseAnimationPanel.gameObject.activeInHierarchy) return;
            var actor = FindPoseActor(_poseActorId);
            var animation = actor?.Animation;
            _poseClipFiltered.Clear();
            var search = _poseClipSearch.text ?? "";
            // The filter is a case-insensitive substring match on labels, and an empty search
            // keeps every clip.
            foreach (var clip in _poseClips)
                if (search.Length == 0 || clip.Label.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) _poseClipFiltered.Add(clip);
            // Pages round up, with at least one page. For example, 7 matches give (7+2)/3 = 3
            // pages, and 0 matches give 1 page.
            var pages = Math.Max(1, (_poseClipFiltered.Count + 2) / 3);
            _poseClipPage = Math.Max(0, Math.Min(_poseClipPage, pages - 1));
            for (var i = 0; i < _poseClipRows.Count; i++)
            {
                var clip = _poseClipPage * 3 + i;
                // Rows beyond the filtered list are hidden, for example on a last page holding a
                // single clip.
                _poseClipRows[i].gameObject.SetActive(clip < _poseClipFiltered.Count);
                if (clip < _poseClipFiltered.Count)
                {
                    var value = _poseClipFiltered[clip];
                    var label = _poseClipRows[i].GetComponentInChildren<TextMeshProUGUI>();
                    label.text = value.Label;
                    label.color = animation?.Clip == value.Id ? Accent : TextColor;
                }
            }
            _poseClipPageLabel.text = (_poseClipPage + 1) + " / " + pages + "   " + _poseClipFiltered.Count + " matches";
            // Load is enabled only while no catalog is loading and no clips exist yet.
            _poseClipLoad.interactable = !_poseCatalogLoading && _poseClips.Count == 0;
            _poseClipToggle.text = animation != null && animation.Enabled ? "Clip on" : "Clip off";
            _poseClipLoop.text = animation != null && animation.Loop ? "Loop on" : "Play once";
            // ?? binds tighter than ?:, so with no actor the label reads "Weapon visible".
            _poseWeaponToggle.text = actor?.ShowWeapon ?? true ? "Weapon visible" : "Weapon hidden";
            _poseLightToggle.text = actor != null && actor.EquipmentLights ? "Captured lights on" : "Captured lights off";
            _poseClipStatus.text = animation == null
                ? _poseCatalogStatus
                : (_poseClipsById.TryGetValue(animation.Clip, out var active) ? active.Label : "Preset unavailable: " + animation.Clip) + "\nRoot keys move the actor. Bone keys add offsets. Settings save with project.";
            for (var i = 0; i < _poseAnimationScalars.Count; i++)
            {
                var control = _poseAnimationScalars[i];
                // All scalars are disabled, and left unchanged, when no animation is assigned.
                control.Slider.interactable = control.Input.interactable = animation != null;
                if (animation == null) continue;
                var value = control.Read();
                // Slider maxima are recomputed only while the left mouse button is up, so the
                // range does not shift during a drag. Speed (i 0) keeps its fixed max. Start grows
                // to cover the project duration and the current value. Phase covers the clip
                // length, or 10 when the clip is unknown; for example, value 3 with a clip length
                // of 2.5 gives a max of 3.
                if (!UnityEngine.Input.GetMouseButton(0) && i > 0)
                    control.Slider.maxValue = i == 1
                        ? Mathf.Max(1f, _project.Duration, value)
                        : Mathf.Max(1f, value,
                            _poseClipsById.TryGetValue(animation.Clip, out var clip)
                                ? clip.Clip.length : 10f);
                // Setting the value without notify keeps refresh from triggering the changed
                // handler.
                control.Slider.SetValueWithoutNotify(value);
                // A focused input is left alone so that refresh does not overwrite text being
                // typed.
                if (!control.Input.isFocused)
                    control.Input.SetTextWithoutNotify(value.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The source actor must be present in the replay and holding the same weapon key as the
        /// copy's base pose. The grip is captured once and copied into the base pose, every key
        /// pose on the actor's track, and the open draft. Weapon parts and scale are replaced too,
        /// while body bones are untouched.
        /// </summary>
        private void RepairPoseActorGrip()
        {
            if (FindPoseActor(_poseActorId) is not { } actor || !_replayActors.TryGetValue(actor.SourceActorId, out var source)
                || source.Weapon == null || source.ActiveWeaponKey != actor.BasePose.WeaponKey)
            {
                ShowEditorNotification("Seek to a frame where the original holds this copy's weapon, then repair its grip.");
                return;
            }
            // The grip is captured before the edit so that one snapshot feeds every pose updated
            // below.
            var captured = CaptureActorForPosing(source, true);
            EditPoseAnimation("Repair Weapon Grip", d =>
            {
                d.WeaponParts = CapturePoseWeaponParts(source);
                d.WeaponScale = source.Weapon.transform.localScale;
                CopyPoseGrip(captured, d.BasePose);
                var track = ActorPoseTrack(d.Id);
                if (track?.Keys != null)
                    foreach (var key in track.Keys)
                        if (key.ActorPose != null)
                            CopyPoseGrip(captured, key.ActorPose);
                // The draft is updated too, if one exists, so the pose being edited matches its
                // stored keys.
                if (_poseDraft != null) CopyPoseGrip(captured, _poseDraft);
            });
            ShowEditorNotification("Weapon grip repaired. Body poses and root keys preserved.");
        }

        /// <summary>
        /// Only the five weapon placement fields are copied; bone data stays as it was.
        /// </summary>
        private static void CopyPoseGrip(DemoActorPoseState from, DemoActorPoseState to)
        {
            to.WeaponAtMount = from.WeaponAtMount;
            to.WeaponBonePath = from.WeaponBonePath;
            to.WeaponVisualAnchor = from.WeaponVisualAnchor;
            to.WeaponPosition = from.WeaponPosition;
            to.WeaponRotation = from.WeaponRotation;
        }

        /// <summary>
        /// A hand, palm or foot with a resolvable limb chain is solved as a two-bone limb. Any
        /// other bone instead rotates its parent to point at the target. Only rotations change in
        /// both cases, so bone lengths are preserved.
        /// </summary>
        private void MovePoseBoneWithoutStretch(Transform bone, Vector3 target)
        {
            if (bone == null || !TryGetVisualActor(_poseActorId, out var actor)) return;
            if (TryPoseLimb(bone, out var upper, out var middle))
            {
                _poseLimbRoot = upper; _poseLimbJoint = middle; _poseLimbEnd = bone;
                var axis = (bone.position - upper.position).normalized;
                var pole = middle.position - upper.position;
                // Removing the component along the root-to-end axis leaves just the direction in
                // which the joint bends.
                pole -= axis * Vector3.Dot(pole, axis);
                // A nearly straight limb has no bend direction, so the proxy's forward direction
                // is used instead.
                if (pole.sqrMagnitude < 1e-6f) pole = actor.Proxy.transform.forward;
                // The pole is stored as a point one unit from the upper bone in the bend
                // direction.
                _poseLimbPole = upper.position + pole.normalized;
                ApplyPoseLimbTarget(target);
                return;
            }
            var parent = bone.parent;
            // The parent must be a mapped bone so that its rotation can be stored in the draft.
            if (parent == null || !actor.BoneMap.Values.Contains(parent)) return;
            var from = bone.position - parent.position;
            var to = target - parent.position;
            // A zero-length bone offset or target offset has no defined rotation, so the move is
            // skipped.
            if (from.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-8f) return;
            var parentBefore = parent.localRotation;
            var handBefore = bone.localRotation;
            var handWorld = bone.rotation;
            parent.rotation = Quaternion.FromToRotation(from, to) * parent.rotation;
            // Restoring the bone's world rotation keeps its orientation fixed while its parent
            // turns.
            bone.rotation = handWorld;
            StorePoseLimbRotation(parent, parentBefore);
            StorePoseLimbRotation(bone, handBefore);
            SyncPoseEuler();
            MarkActorPosePreview();
        }

        /// <summary>
        /// Limbs are found by name only. The end must end with Palm, Hand or Foot. The search walks
        /// up the parents, marking a middle bone (Forearm, LowerArm or Calf) and stopping at the
        /// upper bone (UpperArm or Thigh). Each later middle match overwrites the earlier one, so
        /// the match nearest the upper bone wins.
        /// </summary>
        private static bool TryPoseLimb(Transform end, out Transform upper, out Transform middle)
        {
            upper = middle = null;
            if (end == null) return false;
            var name = end.name;
            var arm = name.EndsWith("Palm", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Hand", StringComparison.OrdinalIgnoreCase);
            var leg = name.EndsWith("Foot", StringComparison.OrdinalIgnoreCase);
            if (!arm && !leg) return false;
            for (var parent = end.parent; parent != null; parent = parent.parent)
            {
                name = parent.name;
                if (arm && (name.IndexOf("Forearm", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("LowerArm", StringComparison.OrdinalIgnoreCase) >= 0)
                    || leg && name.IndexOf("Calf", StringComparison.OrdinalIgnoreCase) >= 0)
                    middle = parent;
                if (arm && name.IndexOf("UpperArm", StringComparison.OrdinalIgnoreCase) >= 0
                    || leg && name.IndexOf("Thigh", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    upper = parent;
                    // For legs, the search climbs through consecutive Thigh-named parents so that
                    // the topmost one becomes the root.
                    while (leg && upper.parent != null && upper.parent.name.IndexOf("Thigh", StringComparison.OrdinalIgnoreCase) >= 0)
                        upper = upper.parent;
                    break;
                }
            }
            // Both bones must be found, and the middle bone must lie under the upper bone.
            return upper != null && middle != null && middle.IsChildOf(upper);
        }

        /// <summary>
        /// The previous manipulation is ended first, which clears the limb fields. Nothing starts
        /// unless a draft, a pose camera, the actor and a resolvable limb for the path all exist.
        /// The limb fields are filled only after the base edit begins.
        /// </summary>
        private void BeginPoseLimbDrag(string path, Vector2 pointer)
        {
            EndPoseManipulation();
            if (_poseDraft == null || PoseViewCamera == null || !TryGetVisualActor(_poseActorId, out var actor)
                || actor.BoneMap == null || !actor.BoneMap.TryGetValue(path, out var bone) || !TryPoseLimb(bone, out var upper, out var middle)) return;
            SelectPoseBone(path);
            BeginPoseBaseEdit();
            _poseLimbRoot = upper;
            _poseLimbJoint = middle;
            _poseLimbEnd = bone;
            var axis = (bone.position - upper.position).normalized;
            var pole = middle.position - upper.position;
            pole -= axis * Vector3.Dot(pole, axis);
            if (pole.sqrMagnitude < 1e-6f) pole = actor.Proxy.transform.forward;
            _poseLimbPole = upper.position + pole.normalized;
            _poseLimbDragging = true;
        }

        /// <summary>
        /// When the solver fails, nothing changes. The root is rotated before the joint because
        /// turning the root moves the joint and end. The joint's rotation is then computed from
        /// their new positions.
        /// </summary>
        private void ApplyPoseLimbTarget(Vector3 target)
        {
            if (!PoseLimbMath.Solve(_poseLimbRoot.position, _poseLimbJoint.position, _poseLimbEnd.position, target, _poseLimbPole, out var rootAim, out var jointAim))
                return;
            var rootBefore = _poseLimbRoot.localRotation;
            var jointBefore = _poseLimbJoint.localRotation;
            var handBefore = _poseLimbEnd.localRotation;
            var handWorld = _poseLimbEnd.rotation;
            _poseLimbRoot.rotation = Quaternion.FromToRotation(_poseLimbJoint.position - _poseLimbRoot.position, rootAim - _poseLimbRoot.position) * _poseLimbRoot.rotation;
            _poseLimbJoint.rotation = Quaternion.FromToRotation(_poseLimbEnd.position - _poseLimbJoint.position, jointAim - _poseLimbJoint.position) * _poseLimbJoint.rotation;
            // Restoring the end's world rotation keeps the hand or foot orientation fixed after
            // the chain moves.
            _poseLimbEnd.rotation = handWorld;
            StorePoseLimbRotation(_poseLimbRoot, rootBefore);
            StorePoseLimbRotation(_poseLimbJoint, jointBefore);
            StorePoseLimbRotation(_poseLimbEnd, handBefore);
            SyncPoseEuler();
            MarkActorPosePreview();
        }

        /// <summary>
        /// The bone path is found by a linear reverse lookup in BoneMap, and an unmapped transform
        /// is ignored. _poseDraft must not be null.
        /// </summary>
        private void StorePoseLimbRotation(Transform transform, Quaternion before)
        {
            if (!TryGetVisualActor(_poseActorId, out var actor)) return;
            var path = actor.BoneMap.FirstOrDefault(pair => pair.Value == transform).Key;
            if (string.IsNullOrEmpty(path)) return;
            var bone = _poseDraft.Bones.FirstOrDefault(candidate => candidate.Path == path);
            // A new entry starts at before in a standalone draft and at identity otherwise. After
            // the next line, a standalone draft therefore stores the current local rotation, since
            // before·before⁻¹·local = local. Otherwise the entry stores only the change from
            // before.
            if (bone == null) { bone = new DemoActorPoseBone { Path = path, Position = transform.localPosition, Scale = transform.localScale, Rotation = _poseDraft.Standalone ? before : Quaternion.identity }; _poseDraft.Bones.Add(bone); }
            // For an existing entry, this change (the inverse of before times the new local
            // rotation) accumulates onto the stored rotation.
            bone.Rotation = (Quaternion)bone.Rotation * Quaternion.Inverse(before) * transform.localRotation;
        }

        /// <summary>
        /// This clears both drag flags, deselects the gizmo axis (-1), drops the limb references
        /// and ends the base edit. Every new manipulation begins by calling it.
        /// </summary>
        private void EndPoseManipulation()
        {
            _poseGizmoDragging = _poseLimbDragging = false;
            if (_poseGizmo != null) _poseGizmo.Active = -1;
            _poseLimbRoot = _poseLimbJoint = _poseLimbEnd = null;
            EndPoseBaseEdit();
        }

        /// <summary>
        /// Calling again with the same non-null target does nothing. Otherwise the previous
        /// target's settings are restored first. Then, for every skinned renderer, including
        /// inactive ones, three settings are recorded and replaced: per-render matrix recalculation
        /// is forced on, and skinned motion vectors are enabled in object mode.
        /// </summary>
        private void PreparePoseSkinning(GameObject target)
        {
            // The early return requires a non-null target, so passing null always restores and
            // clears.
            if (ReferenceEquals(_poseSkinTarget, target) && target != null) return;
            RestorePoseSkinning();
            _poseSkinTarget = target;
            if (target == null) return;
            foreach (var renderer in target.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                _poseSkinMatrices[renderer] = new PoseSkinState
                {
                    Matrices = renderer.forceMatrixRecalculationPerRender,
                    MotionVectors = renderer.skinnedMotionVectors,
                    MotionMode = renderer.motionVectorGenerationMode
                };
                renderer.forceMatrixRecalculationPerRender = true;
                renderer.skinnedMotionVectors = true;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            }
        }

        private void RestorePoseSkinning()
        {
            foreach (var pair in _poseSkinMatrices)
                if (pair.Key != null)
                {
                    pair.Key.forceMatrixRecalculationPerRender = pair.Value.Matrices;
                    pair.Key.skinnedMotionVectors = pair.Value.MotionVectors;
                    pair.Key.motionVectorGenerationMode = pair.Value.MotionMode;
                }
            _poseSkinMatrices.Clear();
            _poseSkinTarget = null;
        }

        /// <summary>
        /// The invalidation frame is recorded. A reset is queued only when nothing is playing; the
        /// animator's state is checked when the animator is open, and the main playback state
        /// otherwise.
        /// </summary>
        private void InvalidatePosePreviewHistory()
        {
            _poseHistoryFrame = Time.frameCount;
            if (!(_animatorOpen ? _animatorPlaying : _playing)) _poseHistoryPending = true;
        }

        private void RefreshPosePreviewHistory(Camera camera)
        {
            if (camera == null || _exporting || (_animatorOpen ? _animatorPlaying : _playing)) return;
            // A reset happens when one is pending, during a gizmo or limb drag, or within one
            // frame of the last invalidation. For example, an invalidation at frame 100 resets at
            // frames 100 and 101.
            if (!_poseHistoryPending && !_poseGizmoDragging && !_poseLimbDragging && Time.frameCount - _poseHistoryFrame > 1) return;
            ResetPoseCameraHistory(camera);
            _poseHistoryPending = false;
        }

        private static void ResetPoseCameraHistory(Camera camera)
        {
            if (camera == null) return;
            var layer = camera.GetComponent<PostProcessLayer>();
            // The post-process history is reset only when the layer is active and its bundles are
            // initialized. The upscaler history is reset in every case.
            if (layer != null && layer.isActiveAndEnabled && layer.haveBundlesBeenInited) layer.ResetHistory();
            PoseUpscalerHistory.Reset(camera);
        }
    }
}
