/*
 * Runs the vehicle garage view and poses replay actors seated in vehicles, plus builds the
 * garage's dropdown lists. ApplyVehicleCustomizationCamera reads mouse input outside the garage
 * panels and steps the orbit. It then eases the visible focus, yaw, pitch and distance toward the
 * orbit's targets and places the camera so the focus sits in the free part of the viewport. On
 * setup page 4 it can also draw a material highlight through a command buffer. Driver rigs are
 * built once per RecordedId by GetVehicleDriverRig and dropped by PruneVehicleDriverRigs;
 * ApplyVehicleDriver uses TryDriverVehicle to find the car, then PoseVehicleDriver places the
 * seat, hands, feet and fingers. The dropdown helpers build a masked scrolling list, and
 * SetVehicleChoices rebuilds its options only when the labels change.
 */
using EFT;
using EFT.InventoryLogic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        // Refresh presentation labels.
        private void RefreshCustomizationOrbitCaption()
        {
            // The orbit caption follows the orbit's Auto flag, while the button label reads the
            // theme's GarageAutoFrame setting, so calling this after either changes keeps both
            // labels current.
            if (_driveOrbitCaption != null) _driveOrbitCaption.text = "Orbit: " + (_customizationOrbit.Auto ? "On" : "Paused");
            if (_garageAutoFrameButton != null)
                _garageAutoFrameButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                    "Auto-frame: " + (SPTVFXUITheme.GarageAutoFrame ? "On" : "Off");
        }

        private void SetGarageAutoFrame(bool enabled)
        {
            SPTVFXUITheme.SetGarageAutoFrame(enabled);
            // Only turning auto-frame off freezes the camera; turning it on just stores the
            // setting and refreshes the labels.
            if (!enabled) PauseGarageCameraMotion();
            RefreshCustomizationOrbitCaption();
        }

        private void PauseGarageCameraMotion()
        {
            _customizationOrbit.Auto = false;
            // Auto and Idle are reset together whether or not the camera has drawn a frame yet.
            _customizationOrbit.Idle = 0f;
            // Preserve the visible camera frame. Freezing the interpolated target
            // keeps an already-focused car exactly where it appears.
            if (_garageCameraReady)
            {
                // Copying the visible values into the targets makes the next interpolation in
                // ApplyVehicleCustomizationCamera lerp from a value to itself, so nothing moves.
                // Before the first camera frame the visible values have not been set here, so they
                // are not copied.
                _garageFocusTarget = _garageVisualFocus;
                _customizationOrbit.Yaw = _garageVisualYaw;
                _customizationOrbit.Pitch = _garageVisualPitch;
                _customizationOrbit.Distance = _garageVisualDistance;
            }
            RefreshCustomizationOrbitCaption();
        }

        private void ApplyVehicleCustomizationCamera()
        {
            var garage = VehicleSetupSession;
            // Without an open setup session that has a target, the customization view is torn down
            // if a camera exists, and nothing else runs.
            if (garage == null || !garage.SetupOpen || garage.Target == null)
            {
                if (_customizationCamera != null) EndVehicleCustomizationView();
                return;
            }
            var camera = _customizationCamera;
            if (camera == null) return;
            // The highlight buffer is emptied on every pass, so it stays blank on frames where the
            // highlight below is skipped, even though it remains attached to the camera.
            _customizationHighlightDraw?.Clear();
            LayoutVehicleGarage(false);

            // The standalone garage camera must obey the same pointer boundary as
            // the orbit panel; otherwise clicking a toolbar button also spins it.
            bool viewInput = Application.isFocused && !SPTMVMUI.IsOverlayOpen && !WorkspaceConfirmationOpen;
            Vector3 mousePosition = Input.mousePosition;
            bool pointerOverGarageUi = PointerOverRect(_driveSetupWindow, mousePosition)
                || PointerOverRect(_driveMaterialOverlay, mousePosition)
                || PointerOverRect(_driveOrbitToolbar, mousePosition)
                || PointerOverVehicleGarage(mousePosition);
            // A drag starts only on a press outside the garage UI. Snapping the orbit to the
            // visible values at that moment makes the drag continue from what is on screen rather
            // than from a target the camera has not yet reached.
            if (viewInput && !pointerOverGarageUi
                && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)))
            { _customizationDragging = true; _customizationMouse = mousePosition;
              _customizationOrbit.Yaw = _garageVisualYaw; _customizationOrbit.Pitch = _garageVisualPitch; _customizationOrbit.Distance = _garageVisualDistance; }
            // Releasing both buttons or losing view input ends a drag. The pointer-over-UI test is
            // not applied here, so a drag that has started keeps going when the cursor passes over
            // a panel.
            if (!viewInput || (!Input.GetMouseButton(0) && !Input.GetMouseButton(1))) _customizationDragging = false;
            // The last mouse position is updated on every pass, and a new drag resets it to the
            // press position, so the first drag frame has zero motion.
            Vector3 motion = mousePosition - _customizationMouse;
            _customizationMouse = mousePosition;
            // The wheel is ignored over UI so scrolling a list does not also zoom the camera.
            float wheel = viewInput && !pointerOverGarageUi ? Input.mouseScrollDelta.y : 0f;
            _customizationOrbit.Step(Time.unscaledDeltaTime, motion.x, motion.y, wheel, _customizationDragging, viewInput && _driveSetupPage == 4);

            // Intermediate frames may glide, but every automatic transition
            // reaches its target quickly.
            float interpolation = _garageCameraReady ? 1f - Mathf.Exp(-Math.Min(0.05f, Time.unscaledDeltaTime) * 8f) : 1f;
            // On the first frame the factor is 1 and the camera snaps into place. After that it is
            // 1 - exp(-8·dt), with dt capped at 0.05: at 60 fps dt≈0.0167 gives ≈0.125 per frame,
            // and the cap limits one step to ≈0.33.
            _garageVisualFocus = Vector3.Lerp(_garageVisualFocus, _garageFocusTarget, interpolation);
            // LerpAngle takes the short way round, so yaw eases from 350° to 10° through 0° rather
            // than spinning back through 180°.
            _garageVisualYaw = Mathf.LerpAngle(_garageVisualYaw, _customizationOrbit.Yaw, interpolation);
            _garageVisualPitch = Mathf.Lerp(_garageVisualPitch, _customizationOrbit.Pitch, interpolation);
            _garageVisualDistance = Mathf.Lerp(_garageVisualDistance, _customizationOrbit.Distance, interpolation);
            _garageCameraReady = true;
            // Yaw is added to the body's heading, so the orbit turns with the car.
            Quaternion rotation = Quaternion.Euler(_garageVisualPitch, garage.Sim.Body.Rotation.eulerAngles.y + _garageVisualYaw, 0f);
            CustomizationViewport(out var left, out var right);
            const float VerticalFov = 45f * Mathf.Deg2Rad; float half = Mathf.Tan(VerticalFov * .5f);
            // Half the visible width at the focus distance is distance·tan(fov/2)·aspect. With
            // left=0 and right=0.6 the midpoint 0.3 gives a factor of -0.4, so the centre moves
            // right by 0.4 half-widths and the focus shows at x=0.3, the middle of the free area.
            float offset = ((left + right) * .5f - .5f) * 2f * _garageVisualDistance * half * camera.aspect;
            // Outside editing and the showroom, the centre drops by 7.5% of the view height, so
            // the focus sits above screen centre.
            float lift = _garageEditing || _garageShowroom ? 0f : .075f;
            Vector3 center = _garageVisualFocus - rotation * Vector3.right * offset
                - rotation * Vector3.up * (lift * 2f * _garageVisualDistance * half);
            // The fixed 45° field of view must match VerticalFov, or the offset math above stops
            // centring the focus.
            camera.fieldOfView = 45f; camera.nearClipPlane = .04f;
            camera.transform.SetPositionAndRotation(center - rotation * Vector3.forward * _garageVisualDistance, rotation);
            UpdateGaragePreviews();
            // The highlight is drawn only on page 4 and only before _customizationHighlightUntil.
            if (_driveSetupPage == 4 && Time.unscaledTime < _customizationHighlightUntil)
            {
                if (_customizationHighlight == null)
                {
                    Shader shader = Shader.Find("Hidden/Internal-Colored");
                    // If the shader is missing, the method returns with no material, and creation
                    // is tried again on the next pass.
                    if (shader == null) return;
                    _customizationHighlight = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    _customizationHighlight.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    _customizationHighlight.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    _customizationHighlight.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                    _customizationHighlight.SetInt("_ZWrite", 0);
                    // Alpha blending with ZTest Always and no culling lets the translucent tint
                    // show through any geometry in front of it.
                    _customizationHighlight.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                }
                _customizationHighlight.SetColor("_Color", new Color(.25f, 1f, .6f, .35f));
                // A world overlay would cover the Back/Continue controls
                // whenever an opaque exterior panel faces the camera.
                if (_customizationHighlightDraw == null)
                {
                    // The buffer is created and attached once, then reused and cleared on each
                    // pass.
                    _customizationHighlightDraw = new UnityEngine.Rendering.CommandBuffer { name = "Garage material highlight" };
                    camera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha, _customizationHighlightDraw);
                }
                var surface = PaintSetupSurface();
                string selected = garage.Track.Drive.Paint.SelectedKey(surface.PrimaryMaterial);
                // When editing with the material overlay hidden and the selected key is a linked
                // body name, every candidate that is also linked is drawn, so the linked panels
                // light up together; otherwise only the selected key is drawn.
                if (_garageEditing && !_driveMaterialOverlay.gameObject.activeSelf && DriveDirtData.LinkedBodyName(selected))
                {
                    foreach (string key in surface.Candidates())
                        if (DriveDirtData.LinkedBodyName(key)) surface.DrawSelection(key, _customizationHighlight, _customizationHighlightDraw);
                }
                else surface?.DrawSelection(selected, _customizationHighlight, _customizationHighlightDraw);
            }
        }

        private void PruneVehicleDriverRigs()
        {
            // Expired keys are gathered into a reused list first, because removing entries from
            // the dictionary inside its own foreach would throw.
            _vehicleDriverExpired.Clear();
            foreach (var pair in _vehicleDriverRigs)
            {
                // A rig expires when its root has been destroyed or the actor's attachment is no
                // longer a seated kind.
                if (pair.Value.Root == null || !VehicleSeatData.IsSeated(ActorPoseTrack(pair.Key)?.ActorAttachment?.Kind)) _vehicleDriverExpired.Add(pair.Key);
            }
            for (int i = 0; i < _vehicleDriverExpired.Count; i++) _vehicleDriverRigs.Remove(_vehicleDriverExpired[i]);
        }

        /// <summary>
        /// Fails unless the binding is a vehicle object, the redirected key resolves to a world
        /// transform, and that transform has a wheel rig with a Driver setup. target can be
        /// non-null even when this returns false.
        /// </summary>
        private static bool TryDriverVehicle(SPTVFXLightAttachment binding, out Transform target, out SPTVFXRouteWheelRig rig)
        {
            target = null; rig = null;
            if (!VehicleDriverData.IsObject(binding)) return false;
            string key = binding.ObjectKey, path = binding.ObjectPath, bone = binding.TargetName;
            RedirectDriveAttachment(ref key, ref path, ref bone);
            target = SPTVFXWorldEditorController.DriveWorldTarget(key); if (target == null) return false;
            rig = target.GetComponent<SPTVFXRouteWheelRig>(); return rig?.Driver != null;
        }

        private VehicleDriverRig GetVehicleDriverRig(ReplayActor actor)
        {
            // Cached rigs are keyed by RecordedId and reused only while their root is still this
            // proxy's transform; a replaced proxy gets a new rig that overwrites the entry.
            if (_vehicleDriverRigs.TryGetValue(actor.RecordedId, out var existing) && existing.Root == actor.Proxy.transform) return existing;
            // The bone map is built lazily and stored on the actor, so later calls reuse it.
            if (actor.BoneMap == null) actor.BoneMap = BuildReplayBoneMap(actor);
            var rig = new VehicleDriverRig { Root = actor.Proxy.transform, RootScale = actor.Proxy.transform.localScale,
                Bones = new Dictionary<string, Transform>(StringComparer.Ordinal),
                PassengerSeed = PassengerGaze.Seed(actor.RecordedId) };
            rig.FaceShields = actor.Proxy.GetComponentsInChildren<EFT.Visual.HelmetDress>(true);
            // An unknown shield state counts as lowered.
            rig.FaceShieldRaised = actor.FaceShieldRaised ?? false;
            if (actor.Body != null && actor.Body.BodySkins.TryGetValue(EFT.EBodyModelPart.Head, out var headSkin) && headSkin != null)
                rig.HeadRenderers = headSkin.GetRenderers().ToArray();

            // Head-slot equipment renderers join the head renderer set.
            if (actor.Body != null)
            {
                // Distinct removes renderers that appear both in the head skin and in a head slot
                // view.
                rig.HeadRenderers = rig.HeadRenderers.Concat(actor.Body.SlotViews._iteration
                    .Where(view => view != null && OccupantCosmetics.IsHeadSlot(view.EquipmentSlot.ToString()))
                    .SelectMany(view => view.Renderers)
                    .Where(renderer => renderer != null)).Distinct().ToArray();
            }

            // Derive each bone's rest relative to its parent from the skinned bind poses.
            var parentMatrix = new Dictionary<Transform, Matrix4x4>();
            // A bind pose is a bone's world-to-local matrix times the mesh's local-to-world
            // matrix, so bind[parent]·bind[child]⁻¹ reduces to the child's transform relative to
            // its parent at bind time.
            foreach (var renderer in actor.Proxy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null) continue;
                try
                {
                    var bones = renderer.bones;
                    var bind = renderer.sharedMesh.bindposes;
                    // Some EFT bundles carry duplicate bone entries. Prefer the first
                    // matching slot consistently so renderer.bones[i] and bindposes[i]
                    // never cross Armature variants.
                    var slotByBone = new Dictionary<Transform, int>();
                    // Taking the shorter of the two arrays keeps bones[i] and bind[i] paired.
                    for (int i = 0; i < Math.Min(bones.Length, bind.Length); i++)
                        if (bones[i] != null && !slotByBone.ContainsKey(bones[i])) slotByBone.Add(bones[i], i);
                    foreach (var child in slotByBone)
                    {
                        // Root bones are skipped, as are bones already recorded from an earlier
                        // renderer (the first renderer wins) and bones whose parent is not skinned
                        // in this mesh.
                        if (child.Key.parent == null || parentMatrix.ContainsKey(child.Key) || !slotByBone.TryGetValue(child.Key.parent, out int parentSlot)) continue;
                        var bindTransform = bind[parentSlot] * bind[child.Value].inverse;
                        parentMatrix.Add(child.Key, bindTransform);
                    }
                }
                catch (UnityException) { }
            }

            var authoredBones = new HashSet<Transform>();
            foreach (var pair in actor.BoneMap)
            {
                var bone = pair.Value;
                // Null bones, the rig root, non-body paths and transforms already reached through
                // another key are skipped, so each bone gets only one restore entry.
                if (bone == null || bone == rig.Root || !VehicleDriverData.BodyBonePath(pair.Key) || !authoredBones.Add(bone)) continue;
                rig.Bones[pair.Key] = bone;
                // The rest pose starts from the live local transform; scale always stays live,
                // while position and rotation may be replaced by the bind pose.
                var restore = new BoneRestore { Bone = bone, Position = bone.localPosition, Rotation = bone.localRotation, Scale = bone.localScale };
                if (parentMatrix.TryGetValue(bone, out var skinnedPose))
                {
                    var position = (Vector3)skinnedPose.GetColumn(3);
                    var rotation = skinnedPose.rotation;
                    // A bind pose with NaN or infinite parts is rejected, and the live values are
                    // kept.
                    if (FinitePoseVector(position) && FinitePoseVector(new Vector3(rotation.x, rotation.y, rotation.z)) && RouteMotionData.Finite(rotation.w))
                    { restore.Position = position; restore.Rotation = rotation; }
                }
                rig.Rest.Add(restore);
                string name = bone.name;
                // Later matches overwrite earlier ones, so the last matching bone in the map's
                // enumeration order is kept for each role.
                if (name.EndsWith("HumanHead", StringComparison.OrdinalIgnoreCase)) rig.Head = bone;
                if (name.IndexOf("Pelvis", StringComparison.OrdinalIgnoreCase) >= 0 || name.Equals("Hips", StringComparison.OrdinalIgnoreCase)) rig.Pelvis = bone;
                bool handBone = name.EndsWith("Palm", StringComparison.OrdinalIgnoreCase) || name.EndsWith("Hand", StringComparison.OrdinalIgnoreCase);
                bool footBone = name.EndsWith("Foot", StringComparison.OrdinalIgnoreCase);
                if (handBone && VehicleDriverData.LeftBone(name)) rig.LeftHand = bone;
                if (handBone && VehicleDriverData.RightBone(name)) rig.RightHand = bone;
                if (footBone && VehicleDriverData.LeftBone(name)) rig.LeftFoot = bone;
                if (footBone && VehicleDriverData.RightBone(name)) rig.RightFoot = bone;
                // Digit bones are collected for the finger curl in PoseVehicleDriver.
                if (name.IndexOf("Digit", StringComparison.OrdinalIgnoreCase) >= 0) rig.Fingers.Add(bone);
            }

            // If no bone name matched a pelvis but both feet resolve and share a parent, that
            // parent is used as the pelvis.
            if (rig.Pelvis == null && TryPoseLimb(rig.LeftFoot, out var left, out var sharedPelvis)
                && TryPoseLimb(rig.RightFoot, out var right, out _) && left.parent == right.parent) rig.Pelvis = left.parent;
            // Limbs are built only after the hand and foot bones are known; PoseVehicleDriver
            // refuses to pose while any limb is null.
            rig.LeftArm = DriverLimb.Create(rig.LeftHand); rig.RightArm = DriverLimb.Create(rig.RightHand);
            rig.LeftLeg = DriverLimb.Create(rig.LeftFoot); rig.RightLeg = DriverLimb.Create(rig.RightFoot);
            _vehicleDriverRigs[actor.RecordedId] = rig;
            return rig;
        }

        private bool ApplyVehicleDriver(ActorAttachmentRestore state, SPTVFXLightAttachment binding)
        {
            // Returns false for unseated kinds, an unresolved vehicle, a driver without a pelvis,
            // or a failed pose, leaving the caller to handle the attachment.
            if (!VehicleSeatData.IsSeated(binding.Kind) || !TryDriverVehicle(binding, out var target, out var rig)) return false;
            var driver = state.Driver;
            if (driver?.Pelvis == null) return false;
            if (!PoseVehicleDriver(driver, target, rig, binding, _playhead)) return false;
            // The held weapon shows only for passengers who hold something and are visible, so a
            // driver's weapon is hidden.
            if (state.Weapon != null) state.Weapon.gameObject.SetActive(VehicleSeatData.IsPassenger(binding.Kind) && driver.Held != null && state.Visible);
            return true;
        }

        private static bool PoseVehicleDriver(VehicleDriverRig driver, Transform target, SPTVFXRouteWheelRig vehicle, SPTVFXLightAttachment binding, double passengerTime = 0d)
        {
            // All five parts are required before anything is moved.
            if (driver.Pelvis == null || driver.LeftArm == null || driver.RightArm == null || driver.LeftLeg == null || driver.RightLeg == null) return false;
            if (VehicleSeatData.IsPassenger(binding.Kind))
                return PoseVehiclePassenger(driver, target, VehicleSeatData.Find(vehicle.Driver, binding.Kind), binding, passengerTime);
            // Restore the base pose before applying this frame's
            // vehicle-specific seat, grips and pedals.
            driver.BasePose(vehicle.Driver.DrivingPose);

            // The root is rotated first, because SeatRoot reads the pelvis position, which must
            // already reflect this frame's orientation.
            driver.Root.rotation = target.rotation * (Quaternion)binding.OffsetRotation;
            Vector3 seat = target.TransformPoint(VehicleDriverData.AttachmentSeat(vehicle.Driver, (Vector3)binding.OffsetPosition));
            driver.Root.position = VehicleDriverData.SeatRoot(driver.Root.position, driver.Pelvis.position, seat);

            var setup = vehicle.Driver;
            var grips = vehicle.DriverHands;
            // Grip contacts are computed in vehicle space and moved into world space by the target
            // transform.
            Vector3 leftRim = target.TransformPoint(VehicleDriverData.GripContact(setup, true, grips.Left));
            Vector3 rightRim = target.TransformPoint(VehicleDriverData.GripContact(setup, false, grips.Right));
            // Opposite wrist axes mirror a symmetric spoke grip exactly like two
            // hands around a physical wheel.
            Vector3 wheelForward = Vector3.Cross(Vector3.right, (Vector3)setup.WheelAxis).normalized;
            // The ±25° wrist twist is mirrored between hands, and each hand's grip angle is
            // subtracted from its twist below.
            const float WristLateralTwist = 25f;
            // Each contact spins the base hand frame about the wheel axis by its grip angle; the
            // left and right frames use opposite forward and up vectors so the two grips mirror
            // each other.
            Quaternion leftContact = target.rotation * Quaternion.AngleAxis(grips.Left.Angle, (Vector3)setup.WheelAxis)
                * Quaternion.LookRotation(wheelForward, Vector3.left);
            Quaternion rightContact = target.rotation * Quaternion.AngleAxis(grips.Right.Angle, (Vector3)setup.WheelAxis)
                * Quaternion.LookRotation(-wheelForward, Vector3.right);
            // With no authored driving pose, recline is applied by hand: the pelvis tips back and
            // the head tips forward by the same angle.
            if (setup.DrivingPose == null)
            {
                // Tilt pelvis and head opposite ways by the same recline amount.
                driver.Pelvis.rotation = Quaternion.AngleAxis(-setup.BackRecline, target.right) * driver.Pelvis.rotation;
                if (driver.Head != null) driver.Head.rotation = Quaternion.AngleAxis(setup.BackRecline, target.right) * driver.Head.rotation;
            }

            float lateral = Vector3.Dot(leftRim - rightRim, target.right);
            // lateral is how far the left contact sits to the right of the right one, usually
            // negative. InverseLerp maps -0.24…0.04 to 0…1; for example, -0.10 gives 0.5, which
            // SmoothStep leaves at 0.5, so crowded hands raise the one-handed weight.
            float oneHanded = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.24f, .04f, lateral));
            float asymmetry = grips.Over;
            // The sign of Over picks which elbow swings: Over=0.5 with oneHanded=1 swivels the
            // left pole by -50° and leaves the right pole alone.
            float leftWeight = Math.Max(0f, asymmetry) * oneHanded;
            float rightWeight = Math.Max(0f, -asymmetry) * oneHanded;
            Vector3 leftPole = DriverElbowPole(driver.LeftArm, leftRim, seat + target.TransformVector(new Vector3(-0.25f, 0.14f, 0.17f)), -100f * leftWeight);
            Vector3 rightPole = DriverElbowPole(driver.RightArm, rightRim, seat + target.TransformVector(new Vector3(0.25f, 0.14f, .17f)), 100f * rightWeight);
            // The final arguments are the same for both hands; only the pole, rotation and twist
            // differ.
            driver.LeftArm.PlaceGrip(leftRim, leftPole, leftContact, WristLateralTwist - grips.Left.Angle, true, 1f);
            driver.RightArm.PlaceGrip(rightRim, rightPole, rightContact, -WristLateralTwist - grips.Right.Angle, true, 1f);

            // Each pedal target is the seat plus the foot offset in vehicle space, and the knee
            // pole sits ahead of and above the seat, mirrored in x.
            PlaceDriverFoot(driver.LeftLeg, target.TransformPoint((Vector3)setup.Seat + (Vector3)setup.LeftFoot), seat + target.TransformVector(new Vector3(-0.16f, .2f, 0.6f)), target, setup.PedalPitch);
            PlaceDriverFoot(driver.RightLeg, target.TransformPoint((Vector3)setup.Seat + (Vector3)setup.RightFoot), seat + target.TransformVector(new Vector3(0.16f, .2f, 0.6f)), target, setup.PedalPitch);

            // The source car exposes a hand center, not one transform per phalange.
            // Curl only EFT's Digit hierarchy from its vanilla rest; never collapse the
            // common palm/hand bone or scale fingertips toward the root origins.
            if (setup.DrivingPose == null) foreach (var finger in driver.Fingers)
            {
                // The last two characters of the name are read as digits: the second-to-last picks
                // the finger and the last picks the joint.
                string name = finger.name; int first = name.Length >= 2 ? name[name.Length - 2] - '0' : 0, joint = name[name.Length - 1] - '0';
                var local = finger.localEulerAngles;
                DriverHandGrip hand = VehicleDriverData.LeftBone(name) ? grips.Left : grips.Right;
                // grip runs from 1 with no relax to 0 when fully relaxed.
                float grip = 1f - hand.Relax;
                // Finger 1 adds to its current angle: at full grip joint 2 gains 25°, and at grip
                // 0 it gains 12.5°. Fingers 2–5 are set outright: finger 3, joint 1, grip 0.5
                // gives lerp(20,48,0.5)=34°, and fingers 4–5 open 4° further. Any other finger
                // number is left unchanged.
                if (first == 1) local.z += (0.5f + 0.5f * grip) * (joint == 2 ? 25 : joint == 1 ? 12 : 15);
                else if (first >= 2 && first <= 5) local.z = Mathf.Lerp((first >= 4 ? 4 : 0) + (joint == 2 ? 38 : joint == 1 ? 20 : 24), joint == 2 ? 92 : joint == 1 ? 48 : 55, grip);
                finger.localEulerAngles = local;
            }
            return true;
        }
        /// <summary>
        /// The pole is the rest offset from the upper arm, rotated about the shoulder-to-contact
        /// line by the swivel angle; a swivel of 0 returns the rest point.
        /// </summary>
        private static Vector3 DriverElbowPole(DriverLimb arm, Vector3 contact, Vector3 rest, float swivel)
            => arm.Upper.position + Quaternion.AngleAxis(swivel, (contact - arm.Upper.position).normalized) * (rest - arm.Upper.position);

        /// <summary>
        /// The foot faces the vehicle's right with its up vector tilted back by the pedal pitch
        /// (pitch 0 keeps it straight up). The contact offset is subtracted so the contact point,
        /// not the foot origin, lands on the pedal.
        /// </summary>
        private static void PlaceDriverFoot(DriverLimb limb, Vector3 pedal, Vector3 pole, Transform car, float pitch, float contactScale = 1f)
        { float rad = pitch * Mathf.Deg2Rad; Quaternion rotation = car.rotation * Quaternion.LookRotation(Vector3.right, new Vector3(0, Mathf.Cos(rad), -Mathf.Sin(rad))); limb.Place(pedal - rotation * VehicleDriverData.PedalContact * contactScale, pole, rotation, true); }

        // A masked viewport gives a vertically scrolling list with the scrollbar inside.
        private TMPro.TMP_Dropdown VehicleDropdown(RectTransform parent, string name, float x, float y, float width, Action<int> select)
        {
            // The root is 34 tall, and the label stops 36 short of the right edge to leave room
            // for the arrow.
            var root = Top(name, parent, x, y, width, 34f);
            var background = Image(root, EditorControl, true);
            var label = Text("Selection", root, "", 12, FontStyle.Normal, TextColor, 10, 0, width - 36f, 34f);
            label.alignment = TMPro.TextAlignmentOptions.MidlineLeft; label.richText = false; label.overflowMode = TMPro.TextOverflowModes.Ellipsis; label.enableWordWrapping = false;
            var arrow = Text("Arrow", root, "▾", 14, FontStyle.Normal, Muted, width - 28f, 0, 24f, 34f);
            arrow.alignment = TMPro.TextAlignmentOptions.Center;
            var dropdown = root.gameObject.AddComponent<VehicleChoiceDropdown>();
            dropdown.targetGraphic = background; dropdown.captionText = label;
            const int VisibleRows = 6;
            // The list is six rows tall plus 8 of padding; with a top pivot and a y of -36 it
            // hangs just below the root.
            var template = Top("Template", root, 0f, 36f, width, VisibleRows * WorkspaceRowHeight + 8f);
            Image(template, EditorControl, true); template.pivot = new Vector2(0f, 1f); template.anchoredPosition = new Vector2(0f, -36f);
            // The 20-unit right inset keeps the scrollbar inside the template, beside the masked
            // rows.
            var viewport = StretchChild("Viewport", template, 4f, 0f, 20f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            var content = Top("Content", viewport, 0f, 0f, width - 24f, WorkspaceRowHeight + 8f);
            content.pivot = new Vector2(0f, 1f); content.anchoredPosition = Vector2.zero;
            // This row is the item template, and its Toggle marker shows which option is selected.
            var item = Top("Item", content, 0f, 4f, width - 24f, 36f);
            var itemBackground = Image(item, EditorControl, true); var toggle = item.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = itemBackground; var marker = Image(Top("Selected", item, 4f, 10f, 4f, 16f), Accent, false); toggle.graphic = marker;
            var itemLabel = Text("Label", item, "", 12, FontStyle.Normal, TextColor, 14, 0, width - 42f, 36f);
            itemLabel.alignment = TMPro.TextAlignmentOptions.MidlineLeft; itemLabel.richText = false; itemLabel.overflowMode = TMPro.TextOverflowModes.Ellipsis; itemLabel.enableWordWrapping = false;
            var scroll = template.gameObject.AddComponent<ScrollRect>();
            // Each wheel notch scrolls one row, with no inertia and no overscroll.
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false; scroll.scrollSensitivity = WorkspaceRowHeight;
            scroll.movementType = ScrollRect.MovementType.Clamped; VehicleScrollbar(template, scroll);
            dropdown.template = template; dropdown.itemText = itemLabel;
            dropdown.onValueChanged.AddListener(i => select(i));
            // The template starts inactive; the dropdown copies it to show the list when opened.
            template.gameObject.SetActive(false); return dropdown;
        }

        private void VehicleScrollbar(RectTransform parent, ScrollRect scroll)
        {
            var bar = Rect("Scrollbar", parent, new Vector2(1, 0), new Vector2(1, 1), new Vector2(10, -8), new Vector2(-9, 0));
            Image(bar, EditorControl, true); var area = StretchChild("Slide area", bar, 2, 2, 2, 2); var handle = StretchChild("Handle", area, 0, 0, 0, 0);
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>(); scrollbar.targetGraphic = Image(handle, new Color(.30f, .45f, .36f), true);
            // BottomToTop matches a vertical ScrollRect, and AutoHide hides the bar when every row
            // fits.
            scrollbar.handleRect = handle; scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar = scrollbar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        private static void SetVehicleChoices(TMPro.TMP_Dropdown dropdown, IList<string> labels, int selected)
        {
            // The list is rebuilt only when the count or any label differs, so refreshing with the
            // same labels does not close an open list.
            bool changed = dropdown.options.Count != labels.Count;
            if (!changed) for (int i = 0; i < labels.Count; i++) if (dropdown.options[i].text != labels[i]) { changed = true; break; }
            // Hide runs before the options are cleared so a list that is showing is not left on
            // screen with old rows.
            if (changed) { dropdown.Hide(); dropdown.ClearOptions(); dropdown.AddOptions(new List<string>(labels)); }
            // A negative selection shows the first option, and SetValueWithoutNotify keeps the
            // select callback from firing.
            dropdown.SetValueWithoutNotify(Math.Max(0, selected)); dropdown.RefreshShownValue();
        }
    }
}
