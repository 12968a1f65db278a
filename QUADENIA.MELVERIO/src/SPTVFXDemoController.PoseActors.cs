/*
 * Poses replay actors as vehicle passengers and manages the demo editor's authored pose actors. A
 * seated pose is solved on the live driver rig and captured relative to the seat, and then the rig
 * is put back. Keyed passenger poses are then laid over the seated rig each frame, with the held
 * item's grip kept relative to its hand. Pose actors are cloned from a visible recorded actor and
 * added with an ActorPose track. Their visuals are built asynchronously, one actor per pass, by a
 * reconcile loop that the _poseVisualsDirty flag drives. Smaller helpers resolve actor lookups,
 * selection and whether a text field holds keyboard input.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Only fingers whose names the side test accepts are changed. The last two characters of
        /// the name are read as digits giving a row and a joint. Rows 2 to 5 get an absolute Z set
        /// from curl, while row 1 gets a fixed offset added to its current Z. Any other row is left
        /// untouched.
        /// </summary>
        private static void CurlPassengerFingers(VehicleDriverRig actor, bool left, float curl)
        {
            // Fingers rotate on the bone's local Z.
            foreach (Transform finger in actor.Fingers)
            {
                if (left ? VehicleDriverData.LeftBone(finger.name) : VehicleDriverData.RightBone(finger.name))
                {
                    string name = finger.name;
                    // Worked example: a name ending in "32" gives row 3 and joint 2, so Z becomes
                    // curl + 22. A name ending in "13" gives row 1 and joint 3, which adds 15 to
                    // the existing Z. A name shorter than two characters falls back to row 0 and
                    // is skipped.
                    int row = name.Length >= 2 ? name[name.Length - 2] - '0' : 0, joint = name[name.Length - 1] - '0';
                    Vector3 value = finger.localEulerAngles;
                    // Row 1 adds to the current angle instead of replacing it, so calling this
                    // again on the same rig adds the offset again.
                    if (row == 1) value.z += joint == 1 ? 12f : joint == 2 ? 25f : 15f;
                    else if (row >= 2 && row <= 5) value.z = curl + (joint == 1 ? 0f : joint == 2 ? 22f : -8f);
                    finger.localEulerAngles = value;
                }
            }
        }

        private bool IsPassengerPoseActor(string id)
        {
            // When the track or its attachment is missing, the null-propagation passes a null kind
            // to the seat check.
            return VehicleSeatData.IsPosedPassenger(ActorPoseTrack(id)?.ActorAttachment?.Kind);
        }

        /// <summary>
        /// Everything the seat solve will move is recorded first: the root transform, each rest
        /// bone's local transform, and the held item's world transform. The finally block puts them
        /// all back, whether the capture succeeds, returns null or throws. The returned state is
        /// seat-relative: its root offset is zero, its rotation is identity and its scale is 1.
        /// Only the bones and the weapon grip carry the pose.
        /// </summary>
        private DemoActorPoseState CaptureSeatedPassenger(ReplayActor actor, SPTVFXLightAttachment binding)
        {
            // Solve the seat on the live rig, read the model back as actor pose data,
            // then restore the rig.
            if (!TryDriverVehicle(binding, out var visual, out var body)) return null;
            var seat = VehicleSeatData.Find(body.Driver, binding.Kind);
            var rig = GetVehicleDriverRig(actor);
            Vector3 position = rig.Root.position, scale = rig.Root.localScale;
            Quaternion rotation = rig.Root.rotation;
            var restored = rig.Rest.Select(bone => new BoneRestore { Bone = bone.Bone, Position = bone.Bone.localPosition, Rotation = bone.Bone.localRotation, Scale = bone.Bone.localScale }).ToArray();
            var heldRoot = rig.Held?.Root;
            Vector3 heldPosition = heldRoot != null ? heldRoot.position : Vector3.zero, heldScale = heldRoot != null ? heldRoot.localScale : Vector3.one;
            Quaternion heldRotation = heldRoot != null ? heldRoot.rotation : Quaternion.identity;
            try
            {
                // The seat is solved at time 0.0. If it fails, null is returned, and the finally
                // block still restores the rig.
                if (!PoseVehiclePassenger(rig, visual, seat, binding, 0.0)) return null;
                DemoActorPoseState captured = CaptureActorForPosing(actor, true);
                // Store the held item's grip relative to its hand bone with the pose.
                if (rig.Held?.Root != null)
                {
                    // The same hand choice is used when the pose is applied, so the stored grip
                    // and the replayed grip refer to the same bone.
                    Transform hand = rig.Held.Definition.Grip == "Prop" && rig.Held.Definition.LeftHand ? rig.LeftHand : rig.RightHand;
                    Transform weaponAnchor = PoseWeaponVisualAnchor(actor.Weapon);
                    // The hand bone must appear among the BoneMap values, because First throws
                    // when nothing matches.
                    captured.WeaponBonePath = actor.BoneMap.First(pair => pair.Value == hand).Key;
                    captured.WeaponAtMount = true;
                    captured.WeaponPosition = hand.InverseTransformPoint(weaponAnchor.position);
                    // The anchor's rotation is stored in hand space: multiplying the hand's world
                    // rotation by this value gives the anchor's world rotation again.
                    captured.WeaponRotation = Quaternion.Inverse(hand.rotation) * weaponAnchor.rotation;
                }
                // The root offset is zeroed so that, when applied, the pose adds nothing beyond
                // the seat placement itself.
                captured.Position = Vector3.zero;
                captured.Rotation = Quaternion.identity;
                captured.Scale = 1f;
                captured.Grounded = false;
                return captured;
            }
            finally
            {
                rig.Root.SetPositionAndRotation(position, rotation);
                rig.Root.localScale = scale;
                foreach (BoneRestore bone in restored)
                {
                    bone.Bone.localPosition = bone.Position;
                    bone.Bone.localRotation = bone.Rotation;
                    bone.Bone.localScale = bone.Scale;
                }
                if (heldRoot != null)
                {
                    heldRoot.SetPositionAndRotation(heldPosition, heldRotation);
                    heldRoot.localScale = heldScale;
                }
            }
        }

        /// <summary>
        /// Converts a plain seated passenger into a posed passenger. Calls for actors that are not
        /// passengers, or that are already posed, are ignored. The undo state is pushed after the
        /// capture succeeds but before any project data changes, so a failed capture leaves no undo
        /// entry.
        /// </summary>
        private void EnablePassengerPoseKeys(string id, ReplayActor actor)
        {
            DemoTimelineTrack track = ActorPoseTrack(id);
            DemoPoseActor definition = FindPoseActor(id);
            SPTVFXLightAttachment binding = track?.ActorAttachment;
            if (actor == null || definition == null || !VehicleSeatData.IsPassenger(binding?.Kind) || VehicleSeatData.IsPosedPassenger(binding.Kind)) return;
            DemoActorPoseState state = CaptureSeatedPassenger(actor, binding);
            if (state == null) return;
            PushTimelineUndoState("Pose passenger \"" + definition.Name + "\"");
            // Keep the base pose's visibility; existing keys are rebased onto the newly
            // solved seated pose.
            DemoActorPoseState original = definition.BasePose;
            // The visibility of the old base pose carries over, so a hidden passenger stays hidden
            // after the change.
            state.Visible = original.Visible;
            foreach (DemoTimelineKey key in track.Keys)
            {
                // Each key is rebased from the old base pose onto the new seated base. Keys with
                // no actor pose are left alone.
                if (key.ActorPose != null) key.ActorPose = PassengerPoseData.Rebase(state, original, key.ActorPose);
            }
            definition.BasePose = state;
            // The seat id is taken from the old kind before the kind is overwritten, so the seat
            // binding is kept under the posed prefix.
            binding.Kind = "VehiclePassengerPose:" + VehicleSeatData.SeatId(binding.Kind);
            // Any open draft belonged to the old base. It is dropped, and the inspector switches
            // to the bones tab.
            _poseDraft = null;
            _poseDirty = false;
            _poseAnimationTab = false;
            _poseBonesTab = true;
            MarkProjectEdited();
            ApplyReplayWorldFrame();
        }

        /// <summary>
        /// Runs after the rig has been seated for the frame. The root offset, rotation and scale
        /// from the sampled key pair are applied as deltas on top of that seat placement. Then
        /// bones are blended, the held item is put back in its hand-relative grip, and for
        /// two-handed grips the left arm is placed onto the item.
        /// </summary>
        private void ApplyPassengerPoseKeys(string id, DemoTimelineTrack track, VehicleDriverRig rig)
        {
            DemoPoseActor definition = FindPoseActor(id);
            if (definition == null || rig == null || !TryGetVisualActor(id, out ReplayActor actor) || !TryDriverVehicle(track.ActorAttachment, out Transform visual, out SPTVFXRouteWheelRig body)) return;
            // Base editing counts only while the pose inspector for this actor is active, playback
            // is stopped and the editor is open.
            bool edit = _poseEditBase && _poseActorId == id && _activeContextInspector == _actorPoseInspector && !_playing && IsOpen;
            SampleIndependentPose(definition, track, _playhead, edit, out DemoActorPoseState a, out DemoActorPoseState b, out float blend);
            // An unsaved draft replaces the sampled keys only when the playhead sits within 0.001
            // of the draft's time. It is then shown unblended.
            if (_poseDirty && _poseActorId == id && Math.Abs(_playhead - _poseDraftTime) < 0.001f) { a = b = _poseDraft; blend = 0f; }
            if (a == null) return;
            // With no second key, a is blended with itself, so blend has no effect.
            b = b ?? a;
            var item = rig.Held; Transform hand = (item?.Definition.Grip == "Prop" && item.Definition.LeftHand) ? rig.LeftHand : rig.RightHand;
            Vector3 heldPosition = default, heldScale = default; Quaternion heldRotation = Quaternion.identity;
            // The grip is read in hand space before the bones move, so it can be rebuilt on the
            // posed hand afterwards.
            if (item?.Root != null && hand != null)
            {
                // Keep the held item's grip relative to the hand across the pose.
                heldPosition = hand.InverseTransformPoint(item.Root.position);
                heldRotation = Quaternion.Inverse(hand.rotation) * item.Root.rotation;
                heldScale = item.Root.lossyScale;
            }
            // For example, a.Scale 1, b.Scale 2 and blend 0.25 give 1.25. This factor scales the
            // root, the held item and the arm reach below.
            float passengerScale = Mathf.Lerp(a.Scale, b.Scale, blend);
            // The offset is mapped through the vehicle transform, so it follows the vehicle's
            // rotation and scale rather than world axes.
            rig.Root.position += visual.TransformVector(Vector3.Lerp(a.Position, b.Position, blend));
            // The rotation is multiplied on the right, so it turns the passenger in the seat's own
            // frame.
            rig.Root.rotation = rig.Root.rotation * SlerpPoseRotation(a.Rotation, b.Rotation, blend);
            rig.Root.localScale *= passengerScale;
            rig.Root.gameObject.SetActive(a.Visible);
            var next = b.BoneLookup();
            foreach (DemoActorPoseBone bone in a.Bones)
            {
                // A bone missing from b leaves other null, and that bone is applied from a alone.
                next.TryGetValue(bone.Path, out DemoActorPoseBone other);
                ApplyPoseBone(actor, null, bone.Path, bone, other, blend, true);
            }
            rig.CloseFaceShields();
            // Without a held item or a hand, the pose stops after the bones.
            if (item?.Root == null || hand == null) return;
            item.Root.SetPositionAndRotation(hand.TransformPoint(heldPosition), hand.rotation * heldRotation);
            Vector3 parent = item.Root.parent != null ? item.Root.parent.lossyScale : Vector3.one;
            // Dividing the stored world scale by the parent's world scale per axis gives the local
            // scale. For example, held 1 and parent 2 give 0.5, and a passengerScale of 1.2 makes
            // it 0.6.
            item.Root.localScale = new Vector3(heldScale.x / parent.x, heldScale.y / parent.y, heldScale.z / parent.z) * passengerScale;
            item.Root.gameObject.SetActive(a.Visible);
            // Prop grips, and grips that leave the support hand free, skip left-arm placement.
            if (item.Definition.Grip != "Prop" && !item.Definition.FreeSupportHand)
            {
                var left = rig.LeftArm; bool rifle = item.Definition.Grip == "Rifle";
                // A rifle targets its support point in item space. Other grips target the hand
                // contact offset on the item's left transform.
                Vector3 target = rifle ? item.Root.TransformPoint(item.Support) : item.Left.TransformPoint(VehicleDriverData.HandContact);
                Quaternion control = rifle ? item.Root.rotation * Quaternion.Inverse(Quaternion.Euler(12f, -65f, 0f)) * Quaternion.LookRotation(Vector3.left, Vector3.down) : item.Left.rotation;
                // The reach scale is the seat's body scale × the vehicle's absolute X scale ×
                // passengerScale, so the arm solve matches the scaled passenger.
                left.PlaceGrip(target, left.Middle.position, control, 0f, false, VehicleSeatData.Find(body.Driver, track.ActorAttachment.Kind).BodyScale * Math.Abs(visual.lossyScale.x) * passengerScale);
            }
        }

        /// <summary>
        /// The rig is seated at time 0.0 and its root is read as the reference frame. The base
        /// pose, every key pose and any open draft are then converted from seat-relative to world
        /// values against that frame. The vehicle scale and the seat's body scale are passed so
        /// that offsets can be scaled back.
        /// </summary>
        private void DetachPassengerPoseKeys(DemoPoseActor definition, DemoTimelineTrack track)
        {
            if (definition == null || !TryGetVisualActor(definition.Id, out ReplayActor actor) || !TryDriverVehicle(track.ActorAttachment, out Transform visual, out SPTVFXRouteWheelRig body)) return;
            var seat = VehicleSeatData.Find(body.Driver, track.ActorAttachment.Kind);
            var rig = GetVehicleDriverRig(actor);
            PoseVehiclePassenger(rig, visual, seat, track.ActorAttachment, 0.0);
            Vector3 wheelPosition = rig.Root.position;
            Quaternion carRotation = rig.Root.rotation;
            float carScale = Math.Abs(visual.lossyScale.x);
            PassengerPoseData.ToWorld(definition.BasePose, wheelPosition, carRotation, visual.rotation, carScale, seat.BodyScale);
            foreach (DemoTimelineKey key in track.Keys) PassengerPoseData.ToWorld(key.ActorPose, wheelPosition, carRotation, visual.rotation, carScale, seat.BodyScale);
            if (_poseDraft != null) PassengerPoseData.ToWorld(_poseDraft, wheelPosition, carRotation, visual.rotation, carScale, seat.BodyScale);
            // A passenger holding an item keeps its weapon shown once detached.
            if (rig.Held != null) definition.ShowWeapon = true;
        }

        /// <summary>
        /// The draft is replaced with a freshly solved seated pose inside a base-edit bracket, so
        /// the reset is recorded as one undoable base edit.
        /// </summary>
        private void ResetPassengerPose()
        {
            if (!TryGetVisualActor(_poseActorId, out ReplayActor actor)) return;
            DemoActorPoseState seated = CaptureSeatedPassenger(actor, ActorPoseTrack(_poseActorId)?.ActorAttachment);
            // A null capture means the seat could not be solved, and the draft is then left as it
            // was.
            if (seated == null) return;
            BeginPoseBaseEdit();
            _poseDraft = seated;
            SyncPoseEuler();
            MarkActorPosePreview();
            EndPoseBaseEdit();
        }

        /// <summary>
        /// The camera pose and field of view are recorded before the session ends and the viewer
        /// mode changes. They are written back afterwards, and the camera controller is told to
        /// adopt them.
        /// </summary>
        private void OpenGaragePassengerPose()
        {
            // End the drive session and select the driver's pose actor in freecam,
            // keeping the current camera view.
            DemoPoseActor driver = GarageDriver();
            // Runs only while the garage driver is idle and a passenger seat is selected.
            if (_garageDriverBusy || driver == null || !VehicleSeatData.IsPassenger(_garageSeatKind)) return;
            Camera camera = Camera.main;
            Vector3 position = camera != null ? camera.transform.position : Vector3.zero;
            Quaternion rotation = camera != null ? camera.transform.rotation : Quaternion.identity;
            float field = camera != null ? camera.fieldOfView : 60f;
            // An active drive session ends through recording, which keeps the takes; otherwise
            // only the setup panel closes.
            if (_driveSession != null) EndDriveRecording("Driving ended. Takes kept; passenger ready to pose.", false);
            else CloseDriveSetup(false);
            PausePoseEditing();
            CloseWorkspacePanel(_driveWindow);
            SetViewerMode(DemoViewerMode.Freecam);
            SelectPoseActor(driver.Id);
            if (camera != null)
            {
                camera.transform.SetPositionAndRotation(position, rotation);
                camera.fieldOfView = field;
                camera.GetComponent<MELVERIO>()?.AdoptExternalCameraPose();
            }
        }

        /// <summary>
        /// True when any one of these sources holds the keyboard.
        /// </summary>
        internal static bool TextInputActive => SPTMVMUI.PreferencesOpen || SPTVFXChoiceMenu.IsOpen || EditorTextInput.OwnsKeyboard || SPTVFXKeyboardFocus.OwnsKeyboard;
        /// <summary>
        /// All four conditions must hold; any one false means the entry does not own input.
        /// </summary>
        internal static bool TextEntryOwnsInput(bool visible, bool enabled, bool interactable, bool editing) => visible && enabled && interactable && editing;

        private static bool IsTextFieldEditing(TMP_InputField field)
        {
            if (field == null) return false;
            // A field under a missing or inactive canvas, or under an inactive root canvas, does
            // not count as visible.
            Canvas canvas = field.GetComponentInParent<Canvas>();
            // Only a visible, enabled, interactable and focused field counts as taking text input.
            return TextEntryOwnsInput(field.gameObject.activeInHierarchy && canvas != null &&
                canvas.isActiveAndEnabled && canvas.rootCanvas.isActiveAndEnabled,
                field.isActiveAndEnabled, field.IsInteractable(), field.isFocused);
        }

        /// <summary>
        /// Selection is cleared only when the selected object lies under this controller's canvas.
        /// The right-mouse camera latches are reset on every call.
        /// </summary>
        private void ClearDriveInputFocus()
        {
            GameObject current = _eventSystem?.currentSelectedGameObject;
            if (current != null && _canvasObject != null && current.transform.IsChildOf(_canvasObject.transform))
            {
                // Drop UI focus so a field inside this canvas does not keep keyboard input.
                current.GetComponentInParent<TMP_InputField>()?.DeactivateInputField();
                _eventSystem.SetSelectedGameObject(null);
            }
            _rmbCameraLatch = _rmbCameraPending = _cameraRigRmbAdjusting = false;
        }

        /// <summary>
        /// A linear search that returns the first actor with a matching id. An empty id or a
        /// project without pose actors gives null.
        /// </summary>
        private DemoPoseActor FindPoseActor(string id)
        {
            if (!string.IsNullOrEmpty(id) && _project?.PoseActors != null)
            {
                foreach (DemoPoseActor actor in _project.PoseActors) if (actor.Id == id) return actor;
            }
            return null;
        }

        /// <summary>
        /// A pose actor's visual is checked first, then the recorded replay actor. The call
        /// succeeds only when the found actor has a proxy, so actor can be non-null even when false
        /// is returned.
        /// </summary>
        private bool TryGetVisualActor(string id, out ReplayActor actor)
        {
            actor = null;
            if (string.IsNullOrEmpty(id)) return false;
            if (_poseActorVisuals.TryGetValue(id, out PoseActorVisual visual)) actor = visual.Actor;
            else _replayActors.TryGetValue(id, out actor);
            return actor?.Proxy != null;
        }

        private string SelectedVisualActorId()
        {
            // A selected pose actor takes priority over the recorded-actor index.
            if (!string.IsNullOrEmpty(_selectedPoseActorId)) return _selectedPoseActorId;
            // The index is clamped into range. For example, index 7 with 3 actors picks index 2,
            // and a negative index picks 0.
            return _project?.Actors?.Count > 0 ? _project.Actors[Mathf.Clamp(_selectedActorIndex, 0, _project.Actors.Count - 1)].Id : null;
        }
        private string VisualActorName(string id)
        {
            // A pose actor's own name is preferred. Otherwise the recorded actor's name is made
            // friendly.
            return FindPoseActor(id)?.Name ?? FriendlyActorName(_project?.Actors?.FirstOrDefault(a => a.Id == id)?.Name);
        }

        /// <summary>
        /// Lazily yields pose actors first, wrapped as definitions, and then the recorded actors
        /// unchanged.
        /// </summary>
        private IEnumerable<DemoActorDefinition> VisualActorChoices()
        {
            if (_project?.PoseActors != null)
            {
                foreach (DemoPoseActor pose in _project.PoseActors)
                    yield return new DemoActorDefinition { Id = pose.Id, Name = pose.Name, Role = "Pose actor", Side = "Authored" };
            }

            if (_project?.Actors != null)
            {
                foreach (DemoActorDefinition actor in _project.Actors) yield return actor;
            }
        }

        private void SelectPoseActor(string id, bool openInspector = true)
        {
            if (FindPoseActor(id) == null) return;
            // Any base edit in progress ends before the selection changes.
            EndPoseBaseEdit();
            // Switching actors cancels camera navigation; a recorded camera view switches to freecam.
            CancelCameraNavigation(false);
            _cameraNavigationWorldSelection = false;
            _selectedPoseActorId = id;
            _followOrbitInitialized = _followOrbitUserControlled = false;
            _boneCamPath = string.Empty;
            if (_actorDropdownMenu != null) _actorDropdownMenu.gameObject.SetActive(false);
            if (_viewerMode == DemoViewerMode.RecordedCamera) SetViewerMode(DemoViewerMode.Freecam);
            if (openInspector) OpenActorPoseInspector();
            // If the id is not a pose actor, nothing happens and no refresh runs.
            RefreshAll("selected pose actor: " + VisualActorName(id));
        }

        private bool CanLoadPoseActor(out string reason)
        {
            // Refuse a load under critical memory pressure; with unknown RAM only one
            // pose actor is admitted.
            using (VisibilityMemoryProbe memoryProbe = new VisibilityMemoryProbe())
            {
                VisibilityMemorySample sample = memoryProbe.Read(
                    SystemInfo.graphicsDeviceVendorID, SystemInfo.graphicsDeviceID);
                if (VisibilityBudget.Classify(sample) == VisibilityPressure.Critical)
                {
                    reason = "Actor load paused. " + VisibilityBudget.CriticalReason(sample) + ". " + VisibilityBudget.Headroom(sample) + ".";
                    return false;
                }
                // Without RAM figures, loading is allowed only while no pose actor visual is
                // loaded yet.
                if (!sample.RamKnown && _poseActorVisuals.Count >= 1)
                {
                    reason = "Memory telemetry is unavailable. Additional actor loads are paused for safety.";
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// The guards run in order: the replay world must be ready, the source must be a recorded
        /// actor that is visible and reconstructed, the pose actor limit must not be reached, and
        /// memory must allow a load. The capture and weapon data are validated before the undo
        /// push, so any rejection leaves the project unchanged.
        /// </summary>
        private void CreatePoseActorFromSelected()
        {
            if (!_replayWorldReady || _poseActorLoadBusy) { ShowEditorNotification("Wait for actor reconstruction to finish."); return; }
            string sourceId = SelectedVisualActorId();
            // A pose actor id resolves here, so pose actors cannot be cloned.
            if (FindPoseActor(sourceId) != null) { ShowEditorNotification("Select a recorded actor to create another pose actor."); return; }
            // Clone the current visual of a visible reconstructed actor.
            if (!TryGetVisualActor(sourceId, out ReplayActor source) || !source.Proxy.activeInHierarchy || !source.VisualGhost) { ShowEditorNotification("Choose a visible reconstructed actor at the pose you want to capture."); return; }
            // The count of pose actors is capped by MaximumTimelineHistoryStates.
            if ((_project.PoseActors?.Count ?? 0) >= MaximumTimelineHistoryStates) { ShowEditorNotification("This project has reached its pose actor limit."); return; }
            if (!CanLoadPoseActor(out string memoryReason)) { ShowEditorNotification(memoryReason, true); return; }
            PausePoseEditing();
            // The current sampled transform becomes the base pose.
            DemoActorPoseState state = CaptureActorForPosing(source, true);
            // Only the X component of the proxy's local scale is used, clamped to the range 0.05
            // to 10.
            state.Scale = Mathf.Clamp(source.Proxy.transform.localScale.x, 0.05f, 10f);
            state.Grounded = false;
            try { SPTVFXDemoBinary.ValidateActorPose(state); }
            catch (InvalidDataException exception)
            {
                ShowEditorNotification("Cannot capture this pose: " + exception.Message, true);
                return;
            }
            string weaponItemId = null, weaponTemplate = null;
            if (!string.IsNullOrEmpty(source.ActiveWeaponKey))
            {
                // The initial weapon is the default. The first frame whose state for this actor
                // matches the active key, by item id or by template, overrides it.
                DemoActorDefinition original = _project.Actors.First(actor => actor.Id == sourceId);
                weaponItemId = original.InitialWeaponItemId;
                weaponTemplate = original.InitialWeaponTemplate;
                foreach (DemoWorldFrame frame in _project.Frames)
                {
                    DemoActorState item = frame?.Actors?.FirstOrDefault(actor => actor.Id == sourceId &&
                        (actor.WeaponItemId == source.ActiveWeaponKey || actor.WeaponTemplate == source.ActiveWeaponKey));
                    if (item != null) { weaponItemId = item.WeaponItemId; weaponTemplate = item.WeaponTemplate; break; }
                }
            }
            string friendly = FriendlyActorName(_project.Actors.First(actor => actor.Id == sourceId).Name);
            // The friendly name is cut to 160 characters before the suffix is added.
            if (friendly.Length > 160) friendly = friendly.Substring(0, 160);
            string stem = friendly + " / Pose ";
            int number = 1;
            while (_project.PoseActors?.Any(actor => actor.Name == stem + number) == true) number++;
            string name = stem + number;
            DemoPoseActor pose = new DemoPoseActor
            {
                Id = "pose:" + Guid.NewGuid().ToString("N"), Name = name, SourceActorId = sourceId,
                BasePose = state, WeaponItemId = weaponItemId, WeaponTemplate = weaponTemplate,
                WeaponParts = CapturePoseWeaponParts(source),
                WeaponScale = source.Weapon != null ? source.Weapon.transform.localScale : Vector3.one
            };
            try
            {
                PoseAnimationData.Validate(pose);
                ActorAnimationData.ValidatePlacements(pose.AnimationClips);
            }
            catch (InvalidDataException exception)
            {
                ShowEditorNotification("Cannot capture this weapon: " + exception.Message, true);
                return;
            }
            PushTimelineUndoState("Create Pose Actor \"" + name + "\"");
            if (_project.PoseActors == null) _project.PoseActors = new List<DemoPoseActor>();
            _project.PoseActors.Add(pose);
            _poseVisualsDirty = true;
            // Each pose actor gets its own ActorPose track, keyed by its id.
            _project.Tracks.Add(new DemoTimelineTrack { Kind = DemoTrackKind.ActorPose, TargetKey = pose.Id, TargetName = name, Name = "Pose / " + name });
            _selectedPoseActorId = pose.Id;
            _poseActorId = pose.Id; _poseDraft = null; _poseDirty = false;
            _poseEditBase = true; _poseLegacyEditing = false;
            MarkProjectEdited();
            RefreshAll();
            ShowEditorNotification("Creating pose actor \"" + name + "\". Original unchanged.");
            // The visual is not built here. Setting the dirty flag lets the reconcile start its
            // asynchronous load.
            ReconcilePoseActorVisuals();
        }

        private void DeleteSelectedPoseActor()
        {
            DemoPoseActor actor = FindPoseActor(_poseActorId);
            if (actor == null) return;
            EndPoseBaseEdit();
            // The world editor deletes the pose actor with its attachments as one undo step;
            // otherwise it is removed here. The visual goes on the next reconcile.
            if (!SPTVFXWorldEditorController.DeletePoseActorAndAttachments(actor.Id, actor.Name))
            {
                PushTimelineUndoState("Delete Pose Actor \"" + actor.Name + "\"");
                _project.PoseActors.Remove(actor);
            }
            _poseVisualsDirty = true;
            // Tracks are removed on both delete paths, so no ActorPose track is left pointing at
            // the deleted id.
            _project.Tracks.RemoveAll(track => track.Kind == DemoTrackKind.ActorPose && track.TargetKey == actor.Id);
            _selectedPoseActorId = null; _poseDraft = null; _poseDirty = false; CloseContextInspector();
            ReconcilePoseActorVisuals();
            MarkProjectEdited(); ApplyReplayWorldFrame(); RefreshAll();
            ShowEditorNotification("Deleted pose actor \"" + actor.Name + "\". Undo restores it.");
        }

        private void TogglePoseSourceVisibility()
        {
            DemoPoseActor actor = FindPoseActor(_poseActorId);
            if (actor == null) return;
            EndPoseBaseEdit();
            // The label is worked out from the state before the toggle: a hidden source gives
            // "Show".
            PushTimelineUndoState((actor.HideSource ? "Show" : "Hide") + " Original Actor \"" + VisualActorName(actor.SourceActorId) + "\"");
            actor.HideSource = !actor.HideSource;
            MarkProjectEdited();
            ApplyReplayWorldFrame();
            RefreshActorPoseFields();
        }

        /// <summary>
        /// When the animator is open, the edit is routed there. Otherwise one undo state is pushed
        /// at the start of a base edit, and _poseBaseEditActive stops later calls from pushing more
        /// until EndPoseBaseEdit clears it.
        /// </summary>
        private void BeginPoseBaseEdit()
        {
            if (_animatorOpen) { BeginAnimatorEdit(); return; }
            PausePoseEditing();
            if (!_poseEditBase || _poseBaseEditActive || FindPoseActor(_poseActorId) == null) return;
            PushTimelineUndoState("Edit Base Pose \"" + ActorPoseSelectionName() + "\"");
            _poseBaseEditActive = true;
        }

        private void EndPoseBaseEdit()
        {
            if (_animatorOpen) EndAnimatorEdit();
            _poseBaseEditActive = false;
        }

        /// <summary>
        /// Each pass releases visuals that no longer match their descriptor and clears a selection
        /// whose pose actor is gone. It then starts at most one load for an actor that has no
        /// visual and has not failed before. The load sets the dirty flag again when it finishes,
        /// which triggers the next pass and so the next missing actor.
        /// </summary>
        private void ReconcilePoseActorVisuals()
        {
            if (!_replayWorldReady || _project == null || !_poseVisualsDirty) return;

            // Release visuals whose pose actor was removed or changed, then load one
            // missing actor at a time.
            foreach (string id in _poseActorVisuals.Keys.Where(id => !PoseActorVisualMatches(FindPoseActor(id), _poseActorVisuals[id])).ToArray())
            {
                ReleasePoseActorVisual(_poseActorVisuals[id]);
                _poseActorVisuals.Remove(id);
                _poseRestores.Remove(id);
            }
            if (!string.IsNullOrEmpty(_selectedPoseActorId) && FindPoseActor(_selectedPoseActorId) == null)
            {
                _selectedPoseActorId = null;
                _poseDraft = null;
                _poseDirty = false;
                if (_activeContextInspector == _actorPoseInspector) CloseContextInspector();
            }
            if (_poseActorLoadBusy || _project.PoseActors == null) return;
            // Ids that already failed are skipped, so a broken actor is not retried on every pass.
            DemoPoseActor missing = _project.PoseActors.FirstOrDefault(actor => !_poseActorVisuals.ContainsKey(actor.Id) && !_poseActorLoadFailures.Contains(actor.Id));
            // The flag is cleared before the load starts. The load's finally block sets it again.
            _poseVisualsDirty = false;
            if (missing != null) LoadPoseActorVisual(missing);
        }

        /// <summary>
        /// The project and cancellation token are captured up front so that results from a replaced
        /// project or a cancelled load are discarded. A visual that is not installed is released in
        /// finally. Failures are recorded only for the current, uncancelled project.
        /// </summary>
        private async void LoadPoseActorVisual(DemoPoseActor descriptor)
        {
            _poseActorLoadBusy = true;
            var project = _project; var cancellation = _poseActorCancellation.Token;
            PoseActorVisual visual = new PoseActorVisual();
            bool installed = false;
            try
            {
                // Yield once before the memory check and the model reconstruction.
                await Task.Yield();
                cancellation.ThrowIfCancellationRequested();
                if (!CanLoadPoseActor(out string memoryReason))
                    throw new InvalidOperationException(memoryReason);
                await BuildPoseActorVisual(descriptor, project, visual, cancellation);
                // If the project was swapped or the descriptor changed during the build, the
                // result is dropped, and finally releases it.
                if (!ReferenceEquals(project, _project) || !PoseActorVisualMatches(FindPoseActor(descriptor.Id), visual)) return;
                _poseActorVisuals.Add(descriptor.Id, visual); installed = true;
                // The actor is selected again once its visual exists, so the inspector binds to
                // the loaded visual.
                ApplyReplayWorldFrame(); if (_selectedPoseActorId == descriptor.Id) SelectPoseActor(descriptor.Id);
                RefreshAll(); ShowEditorNotification("Pose actor ready: " + descriptor.Name + ".");
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                if (!cancellation.IsCancellationRequested && ReferenceEquals(project, _project))
                {
                    _poseActorLoadFailures.Add(descriptor.Id); DemoError("pose actor reconstruction failed | id=" + descriptor.Id, exception);
                    ShowEditorNotification("Pose actor not loaded: " + exception.Message + " Use Retry in its inspector.", true);
                }
            }
            finally
            {
                // Whether the load succeeds, fails or is cancelled, the busy flag clears and the
                // dirty flag is set, so the reconcile can continue.
                if (!installed) ReleasePoseActorVisual(visual);
                _poseActorLoadBusy = false; _poseVisualsDirty = true;
            }
        }

        /// <summary>
        /// The fields that shape the visual are serialized into one JSON string, so descriptors
        /// with equal source, appearance and weapon fields give equal strings. The weapon key is
        /// included only when a weapon template is set.
        /// </summary>
        private static string PoseActorVisualSource(DemoPoseActor descriptor)
        {
            return descriptor == null ? null : JsonConvert.SerializeObject(new
            { descriptor.SourceActorId, descriptor.Appearance, descriptor.WeaponItemId, descriptor.WeaponTemplate, WeaponKey = string.IsNullOrEmpty(descriptor.WeaponTemplate) ? null : descriptor.BasePose?.WeaponKey });
        }
    }
}
