/*
 * Lets the user pose replay actors and attach them to world objects or vehicle seats.
 * CaptureActorAttachments records the root and weapon transforms and visibility of attached actors
 * in _actorAttachmentRestores. ApplyActorAttachments first restores each record, then places the
 * actor again from its resolved binding. SetActorAttachment writes a new binding onto the selected
 * actor's pose track, with undo, and reapplies the frame. BuildActorPoseInspector builds the
 * inspector once, and OpenActorPoseInspector selects an actor, loads its draft and chooses between
 * the editing controls and the recorded-actor intro. Scalar edits are wrapped in
 * BeginPoseBaseEdit/EndPoseBaseEdit and marked with MarkActorPosePreview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Puts an actor back to the pose and visibility held in its captured record. The driver
        /// rig, when one was captured, is restored before the root is placed.
        /// </summary>
        private static void RestoreAttachedActor(ActorAttachmentRestore state)
        {
            state.Driver?.Restore();
            if (state.Root != null)
            {
                state.Root.SetPositionAndRotation(state.Position, state.Rotation);
                state.Root.gameObject.SetActive(state.Visible);
            }
            if (state.Weapon != null)
            {
                // A weapon parented under the root already moves with the root, so it gets its own
                // world pose only when it sits outside that hierarchy. Its visibility is restored
                // in both cases.
                if (state.Root == null || !state.Weapon.IsChildOf(state.Root))
                {
                    state.Weapon.SetPositionAndRotation(state.WeaponPosition, state.WeaponRotation);
                }
                state.Weapon.gameObject.SetActive(state.WeaponVisible);
            }
        }

        /// <summary>
        /// Records the baseline for every enabled ActorPose track that has an attachment and a live
        /// proxy. The actor currently open in the animator is skipped. Entries are keyed by the
        /// track's target, so a later track for the same actor overwrites the earlier record.
        /// </summary>
        private void CaptureActorAttachments()
        {
            if (_project?.Tracks == null)
            {
                return;
            }
            PruneVehicleDriverRigs();
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track != null && track.Kind == DemoTrackKind.ActorPose &&
                    track.Enabled && track.ActorAttachment != null &&
                    TryGetVisualActor(track.TargetKey, out ReplayActor entry) &&
                    entry.Proxy != null &&
                    (!_animatorOpen || track.TargetKey != _poseActorId))
                {
                    Transform root = entry.Proxy.transform;
                    Transform weapon = entry.Weapon?.transform;
                    // Only seated kinds fetch a driver rig. Capture records the rig's state so
                    // that Restore in RestoreAttachedActor can return it to that state.
                    VehicleDriverRig rig = VehicleSeatData.IsSeated(track.ActorAttachment.Kind)
                        ? GetVehicleDriverRig(entry) : null;
                    rig?.Capture();
                    // When there is no weapon, its fields get zero, identity and not-visible.
                    // RestoreAttachedActor never reads them in that case because Weapon is null.
                    _actorAttachmentRestores[track.TargetKey] = new ActorAttachmentRestore
                    {
                        Root = root,
                        Position = root.position, Rotation = root.rotation,
                        Visible = root.gameObject.activeSelf,
                        Weapon = weapon,
                        WeaponPosition = weapon != null ? weapon.position : Vector3.zero,
                        WeaponRotation = weapon != null ? weapon.rotation : Quaternion.identity,
                        WeaponVisible = weapon != null && weapon.gameObject.activeSelf,
                        Driver = rig
                    };
                }
            }
        }

        /// <summary>
        /// A "World" binding is valid with a zero position and identity rotation. Any other kind
        /// must pass VehicleDriverData.IsObject and return a visible object pose. Seated kinds must
        /// also resolve a driver vehicle. The result is written to binding.Resolved. LastPosition
        /// and LastRotation change only on success, so a failed frame keeps the last good pose.
        /// </summary>
        private static bool ResolveActorObjectAttachment(
            SPTVFXLightAttachment binding, out Vector3 position,
            out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            bool valid = binding.Kind == "World" ||
                (VehicleDriverData.IsObject(binding) &&
                 SPTVFXWorldEditorController.TryGetVisibleObjectAttachmentPose(
                    binding.ObjectKey, binding.ObjectPath, binding.TargetName,
                    out position, out rotation));
            if (valid && VehicleSeatData.IsSeated(binding.Kind) &&
                !TryDriverVehicle(binding, out _, out _))
            {
                valid = false;
            }
            binding.Resolved = valid;
            if (valid)
            {
                binding.LastPosition = position;
                binding.LastRotation = rotation;
            }
            return valid;
        }

        /// <summary>
        /// Runs only once the replay world is ready. Every recorded actor is first reset to its
        /// captured baseline, so each attachment is worked out again from that baseline rather than
        /// stacking on the last frame's placement. An actor with no track, a disabled track, no
        /// binding or no root stays at that baseline.
        /// </summary>
        private void ApplyActorAttachments()
        {
            if (!_replayWorldReady)
            {
                return;
            }
            foreach (KeyValuePair<string, ActorAttachmentRestore> actorState in _actorAttachmentRestores)
            {
                ActorAttachmentRestore state = actorState.Value;
                DemoTimelineTrack track = ActorPoseTrack(actorState.Key);
                SPTVFXLightAttachment binding = track?.ActorAttachment;
                RestoreAttachedActor(state);
                if (track == null || !track.Enabled || binding == null ||
                    state.Root == null)
                {
                    continue;
                }
                Vector3 freeLocalPosition;
                Quaternion freeLocalRotation;
                // When the target can't be resolved, the actor and its weapon are hidden instead
                // of being left at their unattached position.
                if (!ResolveActorObjectAttachment(binding, out freeLocalPosition, out freeLocalRotation))
                {
                    state.Root.gameObject.SetActive(false);
                    if (state.Weapon != null)
                    {
                        state.Weapon.gameObject.SetActive(false);
                    }
                    continue;
                }
                // Seated actors are placed by the vehicle driver code, not by the attachment math.
                // If that fails, the binding is marked unresolved and the actor is hidden, just
                // like a failed resolve.
                if (VehicleSeatData.IsSeated(binding.Kind))
                {
                    if (!ApplyVehicleDriver(state, binding))
                    {
                        binding.Resolved = false;
                        state.Root.gameObject.SetActive(false);
                        if (state.Weapon != null)
                        {
                            state.Weapon.gameObject.SetActive(false);
                        }
                        continue;
                    }
                    // Seated animation comes first. Passenger pose keys are used only when no
                    // seated animation was applied and the kind is a posed passenger.
                    if (!ApplySeatedActorAnimation(actorState.Key, track, state.Driver) &&
                        VehicleSeatData.IsPosedPassenger(binding.Kind))
                    {
                        ApplyPassengerPoseKeys(actorState.Key, track, state.Driver);
                    }
                    continue;
                }
                // Maps the captured baseline pose through the binding and the resolved attachment
                // pose. A weapon outside the root gets the same mapping from its own captured
                // pose.
                LightAttachmentMath.ToWorld(binding, freeLocalPosition, freeLocalRotation,
                    state.Position, state.Rotation,
                    out Vector3 rootPosition, out Quaternion rootWorldRotation);
                state.Root.SetPositionAndRotation(rootPosition, rootWorldRotation);
                if (state.Weapon != null && !state.Weapon.IsChildOf(state.Root))
                {
                    LightAttachmentMath.ToWorld(binding, freeLocalPosition, freeLocalRotation,
                        state.WeaponPosition, state.WeaponRotation,
                        out Vector3 weaponPosition, out Quaternion weaponRotation);
                    state.Weapon.SetPositionAndRotation(weaponPosition, weaponRotation);
                }
            }
        }

        /// <summary>
        /// Attaches the selected pose actor to the binding, or detaches it when the kind is
        /// "World". Returns false with no track change when the actor or binding can't be resolved,
        /// or when a seated kind has no driver vehicle whose rig has a Pelvis. Playback is paused
        /// and base editing ended before any transforms are read.
        /// </summary>
        private bool SetActorAttachment(SPTVFXLightAttachment binding, bool autoSeat = true)
        {
            if (!TryGetVisualActor(_poseActorId, out ReplayActor actor) ||
                actor.Proxy == null || !ResolveActorObjectAttachment(
                    binding, out Vector3 freeLocalPosition, out Quaternion freeLocalRotation))
            {
                return false;
            }
            PausePoseEditing();
            EndPoseBaseEdit();
            Transform root = actor.Proxy.transform;
            // This pose is read before anything moves. It is reused when a posed passenger leaves
            // its seat for a non-seated binding.
            Vector3 itemPosition = root.position;
            Quaternion itemLocalRotation = root.rotation;
            // idle means a captured baseline exists. That baseline is then the first reference
            // pose for Bind, instead of the current root, which may already carry an attachment
            // offset.
            bool idle = _actorAttachmentRestores.TryGetValue(
                _poseActorId, out ActorAttachmentRestore restore);
            bool wasSeated = VehicleSeatData.IsSeated(
                ActorPoseTrack(_poseActorId)?.ActorAttachment?.Kind);
            bool vehicleResolved = TryDriverVehicle(binding, out _, out SPTVFXRouteWheelRig driverRig) &&
                GetVehicleDriverRig(actor).Pelvis != null;
            if (VehicleSeatData.IsSeated(binding.Kind) && !vehicleResolved)
            {
                return false;
            }
            // With autoSeat on, an "Object" binding whose target resolves as a driver vehicle
            // becomes "Vehicle". This changes the caller's binding object.
            if (autoSeat && binding.Kind == "Object" && vehicleResolved)
            {
                binding.Kind = "Vehicle";
            }
            // The second pose pair uses the captured baseline only when a seated actor is moved to
            // "World" and a baseline exists. In every other case it uses the current root pose.
            LightAttachmentMath.Bind(binding, freeLocalPosition,
                freeLocalRotation,
                idle ? restore.Position : root.position,
                idle ? restore.Rotation : root.rotation,
                wasSeated && binding.Kind == "World" && idle ? restore.Position : root.position,
                wasSeated && binding.Kind == "World" && idle ? restore.Rotation : root.rotation);
            // Passenger kinds need a matching seat on the driver rig. A seat counts as occupied
            // when another ActorPose track has the same seat kind on the same ObjectKey.
            if (VehicleSeatData.IsSeated(binding.Kind))
            {
                VehiclePassengerSeat seat = VehicleSeatData.Find(
                    driverRig.Driver, binding.Kind);
                if (VehicleSeatData.IsPassenger(binding.Kind) && seat == null)
                {
                    return false;
                }
                bool occupied = _project.Tracks.Exists(other =>
                    other.Kind == DemoTrackKind.ActorPose &&
                    other.TargetKey != _poseActorId && VehicleSeatData.SameSeat(
                        other.ActorAttachment?.Kind, binding.Kind) &&
                    other.ActorAttachment.ObjectKey == binding.ObjectKey);
                if (occupied)
                {
                    ShowEditorNotification(
                        "That seat is occupied. Replace its occupant in the garage.",
                        false);
                    return false;
                }
                // A seated actor follows the vehicle's rotation. It sits at the passenger seat
                // position when a seat was found, otherwise at the driver rig's Seat, with no
                // rotation offset.
                binding.FollowRotation = true;
                binding.OffsetPosition = seat != null ? seat.Position : driverRig.Driver.Seat;
                binding.OffsetRotation = (DemoQuaternion)Quaternion.identity;
            }
            // The undo state is pushed before the track is changed, so undo returns to the earlier
            // binding. The label says Detach for "World" and Attach otherwise.
            PushTimelineUndoState((binding.Kind == "World" ? "Detach" : "Attach") +
                " Actor \"" + ActorPoseSelectionName() + "\"", true);
            DemoTimelineTrack track = ActorPoseTrack(_poseActorId);
            // Leaving a posed-passenger seat removes its passenger pose keys. A non-seated
            // destination is then bound again from the pose read at entry, not from wherever the
            // key removal left the actor.
            if (VehicleSeatData.IsPosedPassenger(track?.ActorAttachment?.Kind))
            {
                DetachPassengerPoseKeys(FindPoseActor(_poseActorId), track);
                if (!VehicleSeatData.IsSeated(binding.Kind))
                {
                    LightAttachmentMath.Bind(binding, freeLocalPosition,
                        freeLocalRotation, itemPosition, itemLocalRotation,
                        itemPosition, itemLocalRotation);
                }
            }
            // An actor with no pose track gets a new one, so the binding is stored even before any
            // pose is keyed.
            if (track == null)
            {
                track = new DemoTimelineTrack
                {
                    Kind = DemoTrackKind.ActorPose, TargetKey = _poseActorId,
                    TargetName = ActorPoseSelectionName(), Name = "Pose / " + ActorPoseSelectionName()
                };
                _project.Tracks.Add(track);
            }
            track.ActorAttachment = binding;
            MarkProjectEdited();
            // The frame is applied before the fields and timeline refresh, so they show the new
            // placement.
            ApplyReplayWorldFrame();
            RefreshActorPoseFields();
            RebuildTimeline();
            // The message checks a disabled track first, then detach, then seated, then a plain
            // attach.
            ShowEditorNotification(!track.Enabled ?
                "Attachment saved. Enable this actor's pose track to apply it." :
                binding.Kind == "World" ? "Actor detached. Placement preserved." :
                VehicleSeatData.IsSeated(binding.Kind) ? "Actor seated in " + binding.TargetName + "." :
                "Actor attached to " + binding.TargetName + ". Placement preserved.", false);
            return true;
        }

        /// <summary>
        /// Converts a world-space drag delta into the binding's authored space. The delta comes
        /// back unchanged when no enabled, resolved binding exists. A posed passenger uses the
        /// driver transform's local space, including its scale. Otherwise the delta is rotated by
        /// the inverse of the surface rotation times the inverse reference rotation. For example,
        /// with FollowRotation on, LastRotation set to 90° about Y, and identity offset and
        /// reference, a world +X drag becomes authored +Z.
        /// </summary>
        private Vector3 PoseWorldDragToAuthored(Vector3 delta)
        {
            DemoTimelineTrack selected = ActorPoseTrack(_poseActorId);
            SPTVFXLightAttachment binding = selected != null && selected.Enabled
                ? selected.ActorAttachment : null;
            if (binding == null || !binding.Resolved)
            {
                return delta;
            }
            if (VehicleSeatData.IsPosedPassenger(binding.Kind) &&
                TryDriverVehicle(binding, out Transform driver, out _))
            {
                return driver.InverseTransformVector(delta);
            }
            Quaternion surfaceRotation = (binding.FollowRotation ? binding.LastRotation : Quaternion.identity) *
                (Quaternion)binding.OffsetRotation;
            Quaternion localRotation = surfaceRotation *
                LightAttachmentMath.Inverse((Quaternion)binding.ReferenceRotation);
            return LightAttachmentMath.Inverse(localRotation) * delta;
        }

        private string ActorPoseSelectionName()
        {
            return VisualActorName(_poseActorId);
        }

        /// <summary>
        /// Builds the pose inspector once, with fixed pixel positions. The root and bone control
        /// panels share the same top offset of 278, and SelectPoseTab shows one at a time. At the
        /// end the inspector and helper root are hidden. The helper root becomes the canvas's first
        /// sibling, so it draws behind the rest of the UI.
        /// </summary>
        private void BuildActorPoseInspector()
        {
            _actorPoseInspector = Top("Actor pose inspector", _canvasObject.transform,
                0f, 0f, WorkspaceInspectorWidth, 652f);
            Image(_actorPoseInspector, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_actorPoseInspector, "ACTOR POSE",
                CloseContextInspector);
            Button(_actorPoseInspector, "Edit kit", 414f, 48f, 108f, 32f,
                OpenPoseWardrobe);
            _poseTitle = Text("Actor", _actorPoseInspector, "", 16,
                FontStyle.Bold, TextColor, WorkspaceInspectorInset, 54f, 390f, 24f);
            _poseStatus = Text("Preview", _actorPoseInspector, "", 11,
                FontStyle.Normal, Muted, WorkspaceInspectorInset, 84f, 504f, 20f);
            _poseTitle.enableWordWrapping = _poseStatus.enableWordWrapping =
                false;
            _poseEditingControls = Top("Pose editing", _actorPoseInspector,
                0f, 0f, WorkspaceInspectorWidth, 652f);
            _poseModeLabel = Button(_poseEditingControls, "Edit base",
                WorkspaceInspectorInset, 112f, 246f, 32f,
                ToggleActorPoseMode).GetComponentInChildren<TextMeshProUGUI>();
            // Each toggle is wrapped in Begin/EndPoseBaseEdit so that it counts as one base edit.
            // It does nothing when no draft is loaded.
            _poseGroundLabel = Button(_poseEditingControls, "Grounded",
                272f, 112f, 250f, 32f, () => {
                    if (_poseDraft == null) return;
                    BeginPoseBaseEdit();
                    _poseDraft.Grounded = !_poseDraft.Grounded;
                    MarkActorPosePreview();
                    EndPoseBaseEdit();
                }).GetComponentInChildren<TextMeshProUGUI>();
            IconButton(_poseEditingControls, EditorIcon.Key, "Key pose", WorkspaceInspectorInset, 154f,
                158f, 34f, KeyActorPose,
                "Add or update this actor's pose at the playhead. No automatic keys.");
            Button(_poseEditingControls, "Discard preview", 184f, 154f,
                166f, 34f, DiscardActorPosePreview);
            _poseVisibleLabel = Button(_poseEditingControls, "Visible",
                358f, 154f, 164f, 34f, () => {
                    if (_poseDraft == null) return;
                    BeginPoseBaseEdit();
                    _poseDraft.Visible = !_poseDraft.Visible;
                    MarkActorPosePreview();
                    EndPoseBaseEdit();
                }).GetComponentInChildren<TextMeshProUGUI>();
            _poseRootTabLabel = Button(_poseEditingControls, "Root transform",
                WorkspaceInspectorInset, 200f, 158f, BoneCamRowHeight,
                () => SelectPoseTab(false)).GetComponentInChildren<TextMeshProUGUI>();
            _poseBonesTabLabel = Button(_poseEditingControls, "Bones", 184f,
                200f, 166f, BoneCamRowHeight, () => SelectPoseTab(true)).
                GetComponentInChildren<TextMeshProUGUI>();
            BuildPoseAnimationPanel();
            BuildPoseToolStrip();
            _poseRootControls = Top("Root transform controls", _poseEditingControls,
                0f, 278f, WorkspaceInspectorWidth, 242f);
            _poseBoneControls = Top("Bone controls", _poseEditingControls,
                0f, 278f, WorkspaceInspectorWidth, 408f);
            // source copies the axis because every iteration of a for loop shares one variable.
            // Without the copy, each lambda would see 3 and index out of range.
            string[] axes = new[] { "X", "Y", "Z" };
            for (int axis = 0; axis < 3; axis++)
            {
                int source = axis;
                // The slider covers ±25, but the position flag lets the shared change handler
                // clamp typed values only to ±100000.
                BuildPoseScalar(_poseRootControls, "Position " + axes[axis], axis * 30,
                    -25f, 25f, () => ((Vector3)_poseDraft.Position)[source],
                    value => { Vector3 edited = (Vector3)_poseDraft.Position; edited[source] = value; _poseDraft.Position = (DemoVector3)edited; }, true);
                // Rotation is edited through the cached _poseRootEuler angles and then rebuilt
                // into a quaternion. The sliders therefore keep the entered angles instead of
                // re-deriving them from the quaternion.
                BuildPoseScalar(_poseRootControls, "Rotation " + axes[axis], 98 + axis * 30,
                    -180f, 180f, () => _poseRootEuler[source], value => {
                        _poseRootEuler[source] = value;
                        _poseDraft.Rotation = (DemoQuaternion)Quaternion.Euler(_poseRootEuler);
                    });
            }
            BuildPoseScalar(_poseRootControls, "Scale", 196f, .05f, 10f,
                () => _poseDraft.Scale, value => _poseDraft.Scale = value);
            _poseBoneSearch = TextInput(_poseBoneControls, "Search bones",
                WorkspaceInspectorInset, 0f, 332f, BoneCamRowHeight);
            _poseAllBonesLabel = Button(_poseBoneControls, "Rig: main bones",
                358f, 0f, 164f, BoneCamRowHeight, TogglePoseAllBones).
                GetComponentInChildren<TextMeshProUGUI>();
            EditorTooltip rigHint = _poseAllBonesLabel.transform.parent.
                gameObject.AddComponent<EditorTooltip>();
            rigHint.Message = "Show every bone from the bone list on the X-ray skeleton, " +
                "including twist and finger bones. Hover the rig and press Tab to cycle overlapping bones.";
            rigHint.Show = ShowWorkspaceTooltip;
            // A new search term resets the scroll offset, so the filtered list starts at its first
            // match.
            _poseBoneSearch.onValueChanged.AddListener(_ => {
                _poseBoneOffset = 0;
                RebuildPoseBoneList();
            });
            _poseBoneList = Top("Bone list", _poseBoneControls, WorkspaceInspectorInset, 38f, 504f, 144f);
            Image(_poseBoneList, new Color(.035f, .043f, .05f), true);
            // Six fixed rows act as a window over _poseBonePaths, starting at _poseBoneOffset.
            // With an offset of 12, row 3 selects path index 15. A click past the end of the list
            // does nothing.
            for (int i = 0; i < 6; i++)
            {
                int row = i;
                Button button = Button(_poseBoneList, "", 4f, i * 24f, 496f, 23f,
                    () => { int selected = _poseBoneOffset + row; if (selected < _poseBonePaths.Count) SelectPoseBone(_poseBonePaths[selected]); });
                button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.MidlineLeft;
                button.GetComponentInChildren<TextMeshProUGUI>().margin = new Vector4(8,0,8,0);
                _poseBoneRows.Add(button);
            }
            _poseBoneTitle = Text("Selected bone", _poseBoneControls, "Select a bone",
                12, FontStyle.Bold, Accent, WorkspaceInspectorInset, 196f, 504f, 28f);
            for (int axis = 0; axis < 3; axis++)
            {
                int source = axis;
                // EditablePoseBone creates the bone entry on first edit. When no bone is selected,
                // the change is ignored.
                BuildPoseScalar(_poseBoneControls, "Rotate " + axes[axis], 232 + axis * 30,
                    -180f, 180f, () => _poseBoneEuler[source], value => {
                        DemoActorPoseBone bone = EditablePoseBone(); if (bone == null) return;
                        _poseBoneEuler[source] = value;
                        bone.Rotation = (DemoQuaternion)Quaternion.Euler(_poseBoneEuler);
                    });
            }
            Button(_poseBoneControls, "Reset bone", WorkspaceInspectorInset, 332f,
                160f, BoneCamRowHeight, ResetPoseBone);
            _poseBoneHelp = Text("Help", _poseBoneControls, "", 11,
                FontStyle.Normal, Muted, WorkspaceInspectorInset, 370f, 504f, WorkspaceRowHeight);
            _poseSourceLabel = Button(_poseEditingControls, "Hide original",
                WorkspaceInspectorInset, 658f, 246f, BoneCamRowHeight,
                TogglePoseSourceVisibility).GetComponentInChildren<TextMeshProUGUI>();
            _poseDeleteButton = IconButton(_poseEditingControls, EditorIcon.Delete,
                "Delete pose actor", 272f, 658f, 250f, BoneCamRowHeight, DeleteSelectedPoseActor,
                "Delete this independent copy and its pose track. Undo restores it.");
            _poseRecordedIntro = Top("Recorded actor actions", _actorPoseInspector,
                WorkspaceInspectorInset, 112f, 504f, 176f);
            _poseIntroText = Text("Recorded actor help", _poseRecordedIntro, "", 12,
                FontStyle.Normal, TextColor, 0f, 0f, 504f, 48f);
            _poseCreateButton = IconButton(_poseRecordedIntro, EditorIcon.Add, "Create pose actor",
                0f, 58f, 246f, 34f, CreatePoseActorFromSelected, "Capture this actor's appearance, weapon and current pose as a project-owned copy.");
            _poseLegacyButton = Button(_poseRecordedIntro, "Legacy pose offsets",
                254f, 58f, 250f, 34f, () => { _poseLegacyEditing = true;
                    OpenActorPoseInspector(); });
            // Removing the recorded load failure and marking the visuals dirty lets
            // ReconcilePoseActorVisuals try loading this actor again.
            _poseRetryButton = Button(_poseRecordedIntro, "Retry loading actor",
                0f, 58f, 246f, 34f, () => { _poseActorLoadFailures.Remove(
                    _poseActorId); _poseVisualsDirty = true;
                    ReconcilePoseActorVisuals(); });
            _poseDeleteUnloadedButton = Button(_poseRecordedIntro, "Delete copy",254f, 58f, 250f, 34f, DeleteSelectedPoseActor);
            // Only the root panel is hidden here. SelectPoseTab decides later which control panel
            // is shown.
            _poseRootControls.gameObject.SetActive(false);
            BuildActorAttachmentPanel();
            _actorPoseInspector.gameObject.SetActive(false);
            _poseHelperRoot = StretchChild("Pose helpers", _canvasObject.transform, 0f, 0f, 0f, 0f);
            _poseHelperRoot.SetAsFirstSibling();
            BuildPoseViewportGizmo();
            _poseHelperRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds one labelled slider and number input over the read/write delegates and registers
        /// it in _poseScalars so the field refresh can read it back. The change handler does
        /// nothing while fields are syncing, when no draft exists, or for NaN or infinity. It
        /// clamps positions to ±100000 and other values to min..max, then opens a base edit and
        /// marks the preview.
        /// </summary>
        private void BuildPoseScalar(Transform parent, string label, float top, float min, float max,
            Func<float> read, Action<float> write, bool position = false)
        {
            var scalar = new PoseScalar { Read = read, Position = position };
            Text(label, parent, label, 11, FontStyle.Normal, TextColor,
                WorkspaceInspectorInset, top, 96f, 24f);
            scalar.Input = BuildInspectorNumberInput(parent, 424f, top, 98f);
            Action<float> changed = value => {
                if (_poseFieldsSyncing || _poseDraft == null || float.IsNaN(value) || float.IsInfinity(value))
                {
                    return;
                }
                value = position ? Mathf.Clamp(value, -100000f, 100000f)
                    : Mathf.Clamp(value, min, max);
                BeginPoseBaseEdit();
                write(value);
                MarkActorPosePreview();
            };
            // A slider drag opens the base edit on every change, and the slider's end callback
            // closes it.
            scalar.Slider = BuildInspectorSlider(parent, 120f, top + 3f, 292f, min, max,
                () => { }, changed, () => EndPoseBaseEdit());
            // Text is parsed with the invariant culture, so "1.5" is accepted and "1,5" is not.
            // The fields always refresh afterwards, so invalid text snaps back to the stored
            // value. A typed 250 on a rotation field is clamped to 180.
            scalar.Input.onEndEdit.AddListener(text => {
                float parsed;
                if (float.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed)) { changed(parsed); EndPoseBaseEdit(); }
                RefreshActorPoseFields();
            });
            _poseScalars.Add(scalar);
        }

        /// <summary>
        /// Needs a ready replay world and at least one actor, otherwise it shows a notification.
        /// Locked actors are ignored. Switching to another actor ends any manipulation or base edit
        /// in progress, drops the draft and bone selection, and applies the frame again.
        /// </summary>
        private void OpenActorPoseInspector()
        {
            if (!_replayWorldReady || _project?.Actors == null ||
                _project.Actors.Count == 0)
            { ShowEditorNotification("Enter demo playback and select an actor first.",
                false); return; }
            string actorId = SelectedVisualActorId();
            if (SceneActorLocked(actorId))
            {
                return;
            }
            SelectActorCameraNavigation();
            DemoPoseActor poseActor = FindPoseActor(actorId);
            ReplayActor configuredActor;
            TryGetVisualActor(actorId, out configuredActor);
            if (_poseActorId != actorId)
            {
                CancelActorAttachmentPick();
                EndPoseManipulation();
                EndPoseBaseEdit();
                _poseDirty = false;
                _poseDraft = null;
                _poseBonePath = "";
                _poseActorId = actorId;
                _poseLegacyEditing = false;
                // A pose actor whose track has no keys opens in base-editing mode. Any other
                // actor, including a recorded one, starts in keyed mode.
                _poseEditBase = poseActor != null && (ActorPoseTrack(actorId)?.Keys?.Count ?? 0) == 0;
                ApplyReplayWorldFrame();
            }
            // A selected key is cleared unless it belongs to this actor's pose track.
            if (_selectedKeyTrack?.Kind != DemoTrackKind.ActorPose || _selectedKeyTrack.TargetKey != _poseActorId)
            {
                _selectedKey = null;
                _selectedKeyTrack = null;
            }
            SPTVFXWorldEditorController.SetEditMode(false);
            EnablePassengerPoseKeys(actorId, configuredActor);
            if (IsPassengerPoseActor(actorId))
            {
                _poseAnimationTab = false;
            }
            // The draft is reloaded when there is none or when the playhead has moved more than
            // 0.001 from the time it was loaded at.
            if (_poseDraft == null || Mathf.Abs(_poseDraftTime - _playhead) > .001f)
            {
                LoadActorPoseDraft();
            }
            ShowContextInspector(_actorPoseInspector);
            // Editing controls need a loaded visual actor that is either a pose actor or in legacy
            // editing. Otherwise the recorded-actor intro is shown and the panel shrinks to a
            // height of 374.
            bool editablePose = configuredActor != null && (poseActor != null || _poseLegacyEditing);
            _poseEditingControls.gameObject.SetActive(editablePose);
            _poseRecordedIntro.gameObject.SetActive(!editablePose);
            _poseCreateButton.interactable = poseActor == null && configuredActor != null &&
                !_poseActorLoadBusy;
            _poseRetryButton.interactable = poseActor != null && !_poseActorLoadBusy;
            DemoTimelineTrack selectedTrack = ActorPoseTrack(_poseActorId);
            if (selectedTrack != null)
            {
                _selectedTrack = _project.Tracks.IndexOf(selectedTrack);
            }
            if (configuredActor != null)
            {
                CachePoseHelpers(configuredActor);
            }
            RebuildPoseBoneList();
            SyncPoseEuler();
            RefreshActorPoseFields();
            RebuildTimeline();
            // The animation tab opens only for pose actors. Passenger pose actors were already
            // forced off it above.
            if (_poseAnimationTab && poseActor != null)
            {
                SelectPoseAnimationTab();
            }
            else SelectPoseTab(_poseBonesTab);
            if (!editablePose)
            {
                _actorPoseInspector.sizeDelta = new Vector2(WorkspaceInspectorWidth, 374f);
                SyncInspectorDock(_actorPoseInspector);
            }
            RefreshActorAttachmentFields();
        }

        /// <summary>
        /// Stops playback only when it is running and refreshes the time display. A paused editor
        /// is left as it is.
        /// </summary>
        private void PausePoseEditing()
        {
            if (_playing)
            {
                _playing = false;
                RefreshTimeOnly();
            }
        }

        /// <summary>
        /// Without a replay world, opening the inspector only shows its notification. Otherwise
        /// playback pauses and the viewer switches to freecam before the inspector opens.
        /// </summary>
        private void BeginActorPosing()
        {
            if (!_replayWorldReady)
            {
                OpenActorPoseInspector();
                return;
            }
            PausePoseEditing();
            if (_viewerMode != DemoViewerMode.Freecam)
            {
                SetViewerMode(DemoViewerMode.Freecam);
            }
            OpenActorPoseInspector();
        }

        /// <summary>
        /// A pose actor's track selects that actor in keyed mode and drops the draft so it reloads.
        /// A recorded actor's track needs a matching entry in _project.Actors and opens in legacy
        /// editing. The draft is reset only when the actor changes.
        /// </summary>
        private void OpenActorPoseTrack(DemoTimelineTrack track)
        {
            if (track == null || _project?.Actors == null)
            {
                return;
            }
            if (SceneActorLocked(track.TargetKey))
            {
                return;
            }
            int index = _project.Actors.FindIndex(actor => actor.Id == track.TargetKey);
            if (FindPoseActor(track.TargetKey) != null)
            {
                SelectPoseActor(track.TargetKey, false);
                _poseEditBase = false;
                _poseDraft = null;
                OpenActorPoseInspector();
                return;
            }
            if (index < 0)
            {
                return;
            }
            _selectedActorIndex = index;
            _selectedPoseActorId = null;
            if (_poseActorId != track.TargetKey)
            {
                EndPoseBaseEdit();
                _poseDraft = null;
                _poseDirty = false;
                _poseBonePath = "";
            }
            _poseActorId = track.TargetKey;
            _poseLegacyEditing = true;
            OpenActorPoseInspector();
        }

        /// <summary>
        /// For a pose actor, this flips between editing the base and keyed editing, and discards
        /// the preview. For a recorded actor, it toggles Standalone on the draft.
        /// </summary>
        private void ToggleActorPoseMode()
        {
            if (FindPoseActor(_poseActorId) != null)
            {
                EndPoseBaseEdit();
                _poseEditBase = !_poseEditBase;
                DiscardActorPosePreview();
                SyncPoseEuler();
                return;
            }
            if (_poseDraft == null || !_replayActors.TryGetValue(_poseActorId, out ReplayActor actor))
            {
                return;
            }
            PausePoseEditing();
            bool standalone = !_poseDraft.Standalone;
            // A standalone capture needs a visible proxy. The frame is applied first so the
            // capture matches the playhead, and Scale and Grounded are carried over.
            if (standalone)
            {
                if (!actor.Proxy.activeSelf)
                {
                    ShowEditorNotification("Move to a frame where this actor is visible before capturing a standalone pose.", false);
                    return;
                }
                ApplyReplayWorldFrame();
                float scale = _poseDraft.Scale;
                bool grounded = _poseDraft.Grounded;
                _poseDraft = CaptureActorForPosing(actor, true);
                _poseDraft.Scale = scale;
                _poseDraft.Grounded = grounded;
            }
            else
            {
                // Switching back to offsets starts an empty draft that keeps only Grounded.
                _poseDraft = new DemoActorPoseState { Grounded = _poseDraft.Grounded };
            }
            SyncPoseEuler();
            MarkActorPosePreview();
            ShowEditorNotification(standalone
                ? "Standalone pose captured. Key it to replace recorded motion."
                : "Recorded motion with pose offsets. Key it to resume animation.", false);
        }

        /// <summary>
        /// Returns the draft's entry for the selected bone, creating it when missing. In a
        /// standalone draft a new entry is seeded from the live bone's local transform, so it
        /// starts at the current pose. Lookup is cleared whenever Bones grows. Returns null when
        /// there is no draft or no bone selected.
        /// </summary>
        private DemoActorPoseBone EditablePoseBone()
        {
            if (_poseDraft == null || string.IsNullOrEmpty(_poseBonePath))
            {
                return null;
            }
            DemoActorPoseBone bone = _poseDraft.Bones.FirstOrDefault(value => value.Path == _poseBonePath);
            if (bone == null)
            {
                bone = new DemoActorPoseBone { Path = _poseBonePath };
                Transform source;
                if (_poseDraft.Standalone && TryGetVisualActor(_poseActorId, out ReplayActor actor) &&
                    actor.BoneMap.TryGetValue(_poseBonePath, out source) && source != null)
                {
                    bone.Position = (DemoVector3)source.localPosition;
                    bone.Rotation = (DemoQuaternion)source.localRotation;
                    bone.Scale = (DemoVector3)source.localScale;
                }
                _poseDraft.Bones.Add(bone);
                _poseDraft.Lookup = null;
            }
            return bone;
        }

        /// <summary>
        /// While the animator is open, the bone maps to an animator channel instead. Otherwise a
        /// null path becomes "", and the bones tab, angles and rows refresh.
        /// </summary>
        private void SelectPoseBone(string path)
        {
            if (_animatorOpen)
            {
                SelectAnimatorChannel(ActorAnimationData.BoneId(path));
                return;
            }
            _poseBonePath = path ?? "";
            SelectPoseTab(true);
            SyncPoseEuler();
            RefreshActorPoseFields();
            RefreshPoseBoneRows();
        }
    }
}
