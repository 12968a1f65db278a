/*
 * Drives the garage camera, renders garage thumbnails, builds the lamp material and replay
 * visibility panels, and poses seated passengers. Thumbnails are produced one per
 * UpdateGaragePreviews call. QueueGaragePreviews resets _garagePreviewNext to 0, and each call
 * renders the category with that index into its own RenderTexture and card image. The shared
 * hidden camera and lighting are created on demand and released after index 4 is reached or on an
 * error. Lamp edits resolve the effective lamp through LampSetup and write it into the material
 * override through EditLampSetup. The panels register refresh closures in _driveSetupRefresh to
 * keep controls in step with the current session.
 */
namespace QUADENIA.MELVERIO;

#region Imports

using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

#endregion

    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Reframes the customization orbit on the selected garage part, but only while editing and
        /// on setup page 4.
        /// </summary>
        private void FocusGaragePart()
        {
            if (!_garageEditing || _driveSetupPage != 4)
                return;
            // With auto-framing off, the camera is paused rather than moved, so a manual orbit
            // stays where the user left it.
            if (!SPTVFXUITheme.GarageAutoFrame)
            {
                PauseGarageCameraMotion();
                return;
            }
            var session = VehicleSetupSession;
            if (session == null)
                return;
            // The Body group of the Body category frames the whole car and hands the orbit back to
            // automatic motion instead of focusing on one part.
            if (_garageCategory == VehicleGarageCategory.Body && _garageGroup == "Body")
            {
                FrameCustomizationCar();
                _customizationOrbit.Auto = true;
                RefreshCustomizationOrbitCaption();
                return;
            }
            var surface = PaintSetupSurface();
            // If the selected paint key has no bounds on the surface, the whole car is framed
            // instead.
            if (!surface.TrySelectionBounds(session.Track.Drive.Paint.SelectedKey(surface.PrimaryMaterial), out var part))
            {
                FrameCustomizationCar();
                return;
            }
            _garageFocusTarget = part.center;
            CustomizationViewport(out float left, out float right);
            // The distance is fitted from the part's bounding radius (extents magnitude), a 45
            // degree field of view, the camera aspect and the viewport width fraction (right minus
            // left).
            _customizationOrbit.Distance = VehicleCustomizationOrbit.Fit(part.extents.magnitude, 45f, _customizationCamera.aspect, right - left);
            // Moves the center-to-part offset into the car's model frame by inverting the car
            // rotation with the model basis removed.
            var local = DriveMath.Inverse(session.Target.rotation * DriveMath.Inverse(session.ModelBasis)) * (part.center - GarageCarCenter());
            // Yaw looks at the part from its own side. For example, local (0,0,1) gives
            // Atan2(0,-1) = 180 degrees, and local (1,0,0) gives Atan2(-1,0) = -90 degrees.
            _customizationOrbit.Yaw = Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg;
            // Interior overrides the computed framing. The target is raised 0.3 units times the
            // model scale, yaw is fixed at 115, and distance is at least 2.2. For example,
            // extents.x 0.9 at scale 1 gives 2.115, so 2.2 is used.
            if (_garageCategory == VehicleGarageCategory.Interior)
                {
                    _garageFocusTarget += Vector3.up * 0.3f * session.Scale;
                    _customizationOrbit.Yaw = 115f;
                    _customizationOrbit.Distance = Math.Max(2.2f, session.BodyBounds.extents.x * session.Scale * 2.35f);
            }
            // Pitch is 8 degrees for wheels and interior, and 12 for other categories.
            _customizationOrbit.Pitch = _garageCategory == VehicleGarageCategory.Wheels ||
                _garageCategory == VehicleGarageCategory.Interior ? 8 : 12;
            // Manual focus stops auto orbit, resets its idle timer and clears any pending
            // highlight.
            _customizationOrbit.Auto = false;
            _customizationOrbit.Idle = 0f;
            _customizationHighlightUntil = 0f;
            RefreshCustomizationOrbitCaption();
        }

        /// <summary>
        /// Restarts the thumbnail sequence at category 0. Releasing the camera here means the next
        /// update builds a fresh camera and lighting rig.
        /// </summary>
        private void QueueGaragePreviews()
        {
            ReleaseGaragePreviewCamera();
            _garagePreviewsDirty = false;
            _garagePreviewNext = 0;
        }

        /// <summary>
        /// Renders at most one category thumbnail per call, so the four cards are spread over four
        /// calls. Nothing runs while editing, in the showroom, or without a customization camera.
        /// </summary>
        private void UpdateGaragePreviews()
        {
            if (_garagePreviewNext >= 4 || _garageEditing || _garageShowroom || _customizationCamera == null)
                return;
            // The index advances before any work, so a category that returns early or throws is
            // not retried in this sequence.
            int index = _garagePreviewNext++;
            try
            {
                var category = (VehicleGarageCategory)index;
                // A category with no choices keeps whatever texture its card already has. The
                // finally block still runs.
                if (!_garageChoices.TryGetValue(category, out var choices) || choices.Length == 0)
                    return;
                // The camera is hidden, disabled so it draws only on an explicit Render, and culls
                // everything except the preview lighting layer.
                if (_garagePreviewCamera == null)
                {
                    var go = new GameObject("Garage thumbnail camera")
                    { hideFlags = HideFlags.HideAndDontSave };
                    _garagePreviewCamera = go.AddComponent<Camera>();
                    _garagePreviewCamera.enabled = false;
                    _garagePreviewCamera.renderingPath = RenderingPath.Forward;
                    _garagePreviewCamera.tag = "Untagged";
                    _garagePreviewCamera.cullingMask = 1 << GaragePreviewLighting.Layer;
                    _garagePreviewCamera.farClipPlane = _customizationCamera.farClipPlane;
                    _garagePreviewCamera.allowHDR = false;
                    _garagePreviewCamera.allowMSAA = false;
                    _garagePreviewCamera.useOcclusionCulling = false;
                    _garagePreviewCamera.clearFlags = CameraClearFlags.SolidColor;
                    _garagePreviewCamera.backgroundColor = new Color(.09f, .10f, .115f, 1f);
                    // The lighting is created alongside the camera and disposed with it in
                    // ReleaseGaragePreviewCamera.
                    _garagePreviewLighting = new GaragePreviewLighting();
                }
                var session = VehicleSetupSession;
                var surface = PaintSetupSurface();
                // Picks the first group, in the category's own group order, that has at least one
                // choice, then the first choice in that group.
                string group = VehicleGarageMaterials.Groups(category).FirstOrDefault(g =>
                    choices.Any(c => VehicleGarageMaterials.Group(category, c.Label) == g));
                var choice = choices.First(c => VehicleGarageMaterials.Group(category, c.Label) == group);
                // For Body, the current primary paint material wins if it is among the choices.
                if (category == VehicleGarageCategory.Body)
                    choice = choices.FirstOrDefault(c => c.Key == surface.PrimaryMaterial) ?? choice;
                var center = GarageCarCenter();
                // The shot is centered on the chosen part's bounds when the surface has them,
                // otherwise on the car center.
                if (surface.TrySelectionBounds(choice.Key, out var photoBounds))
                    center = photoBounds.center;
                float yaw = 145f;
                float pitch = 12f;
                // For non-body categories, yaw is derived the same way as in FocusGaragePart.
                // Interior's pitch of 18 is then overridden to 8 below.
                if (category != VehicleGarageCategory.Body)
                {
                    var local = DriveMath.Inverse(
                        session.Target.rotation * DriveMath.Inverse(session.ModelBasis)) *
                        (center - GarageCarCenter());
                    yaw = Mathf.Atan2(-local.x, -local.z) * Mathf.Rad2Deg;
                    pitch = category == VehicleGarageCategory.Interior ? 18 : 8;
                }
                if (category == VehicleGarageCategory.Interior)
                {
                    center += Vector3.up * .3f * session.Scale;
                    yaw = 115f;
                    pitch = 8;
                }
                // Yaw is relative to the car's heading: the world y angle of the car rotation
                // without the model basis, plus yaw.
                var rotation = Quaternion.Euler(pitch,
                    (session.Target.rotation * DriveMath.Inverse(session.ModelBasis)).eulerAngles.y + yaw, 0f);
                // Extents default to the scaled body bounds and are replaced by the part bounds
                // when those exist.
                var extents = session.BodyBounds.extents * session.Scale;
                if (surface.TrySelectionBounds(choice.Key, out photoBounds))
                    extents = photoBounds.extents;
                // Framing uses the same 38 degree field of view and 640 by 288 aspect that the
                // camera and render texture use below.
                float distance = VehicleGarageFraming.Distance(
                    extents.x, extents.y, extents.z, yaw, pitch, 38f, 640f / 288f,
                    .92f, .87f);
                // The body shot is pulled in to 70 percent of the fitted distance.
                if (category == VehicleGarageCategory.Body)
                    distance *= .7f;
                // The interior distance uses the same formula as FocusGaragePart, with a minimum
                // of 2.2.
                if (category == VehicleGarageCategory.Interior)
                    distance = Math.Max(2.2f, session.BodyBounds.extents.x * session.Scale * 2.35f);
                var camera = _garagePreviewCamera;
                camera.fieldOfView = 38;
                camera.nearClipPlane = .04f;
                // The camera sits distance units back from the center along its viewing direction.
                camera.transform.SetPositionAndRotation(center - rotation * Vector3.forward * distance, rotation);
                // For interior, the cockpit view replaces this orbit position only if the car has
                // a cockpit. Otherwise the orbit shot is kept.
                if (category == VehicleGarageCategory.Interior)
                    FrameGarageInteriorPhoto(camera);
                // Each category gets its own texture. It is created once and reused by later
                // queues until ReleaseGaragePreviews destroys it.
                if (_garagePreviewTextures[index] == null)
                {
                    _garagePreviewTextures[index] = new RenderTexture(640, 288, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                    {
                        name = "Garage " + category + " preview",
                        filterMode = FilterMode.Bilinear,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _garagePreviewTextures[index].Create();
                }
                camera.targetTexture = _garagePreviewTextures[index];
                camera.aspect = 640f / 288f;
                // The target texture is cleared in finally, so the camera is not left bound to a
                // card texture if capture throws.
                try
                {
                    // Render is passed as a callback so the lighting rig can wrap the actual draw.
                    _garagePreviewLighting.Capture(session.Target, camera, camera.Render);
                }
                finally
                {
                    camera.targetTexture = null;
                }
                // The card displays the texture, which stays valid after the camera is released.
                _garageCardImages[index].texture = _garagePreviewTextures[index];
            }
            catch (Exception exception)
            {
                // Any failure ends the sequence for this queue and is logged. Cards already
                // rendered keep their textures.
                _garagePreviewNext = 4;
                MELVERIOPlugin.Logger?.LogWarning("Garage preview unavailable: " + exception.Message);
            }
            finally
            {
                // After the last category, or after a failure, only the camera and lighting are
                // released. The textures stay with the cards.
                if (_garagePreviewNext >= 4)
                    ReleaseGaragePreviewCamera();
            }
        }

        /// <summary>
        /// Places the camera inside the cockpit using the wheel rig's points in the car's local
        /// space. It returns false, leaving the camera untouched, when there is no session, rig or
        /// cockpit.
        /// </summary>
        private bool FrameGarageInteriorPhoto(Camera camera)
        {
            var session = VehicleSetupSession;
            var rig = session == null ? null :
                session.Target?.GetComponent<SPTVFXRouteWheelRig>();
            if (rig == null || !rig.HasCockpit)
                return false;
            Vector3 compartment = rig.CockpitPosition;
            // Without a driver, the seat is taken as 0.55 below the cockpit position and 0.08
            // lower in z.
            Vector3 seat = rig.Driver != null ? rig.Driver.Seat :
                compartment - new Vector3(0, .55f, .08f);
            // An ordinal match on one model id switches to a centered eye and a different field of
            // view.
            bool pickup = string.Equals(session.Target.GetComponent<SPTVFXImportedModelRoot>()?.ModelId,
                "toyota-pickup-1985", StringComparison.Ordinal);
            // The default eye is at 80 percent of the seat's x, 0.04 below the compartment and
            // 0.52 ahead of it in z. It looks at the mirrored seat x, 0.34 above the seat.
            Vector3 eye = new Vector3(seat.x * .8f, compartment.y - .04f,
                compartment.z + .52f);
            Vector3 look = new Vector3(-seat.x, seat.y + .34f,
                seat.z - .12f);
            if (pickup)
            {
                // For that model, the eye is centered in x and placed 0.23 beyond the steering
                // wheel's z. Without a driver, it falls back to 0.45 + 0.23 = 0.68 past the
                // compartment.
                eye = new Vector3(0f, compartment.y + .03f,
                    (rig.Driver != null ? rig.Driver.WheelCenter.Z :
                    compartment.z + .45f) + .23f);
                look = new Vector3(0f, seat.y + .3f, seat.z - .12f);
            }
            // Local points become world points. Using the car's up vector makes the view roll with
            // the car.
            eye = session.Target.TransformPoint(eye);
            look = session.Target.TransformPoint(look);
            camera.transform.SetPositionAndRotation(
                eye, Quaternion.LookRotation(look - eye, session.Target.up));
            camera.fieldOfView = pickup ? MaximumTimelineHistoryStates : 60;
            // The near clip scales with the model and is floored at 0.005. For example, a scale of
            // 0.1 gives 0.002, so 0.005 is used.
            camera.nearClipPlane = Mathf.Max(.005f, .02f * session.Scale);
            return true;
        }

        /// <summary>
        /// Disposes the lighting and destroys the camera's GameObject. Null checks make repeated
        /// calls harmless no-ops.
        /// </summary>
        private void ReleaseGaragePreviewCamera()
        {
            _garagePreviewLighting?.Dispose();
            _garagePreviewLighting = null;
            if (_garagePreviewCamera != null)
                UnityEngine.Object.Destroy(_garagePreviewCamera.gameObject);
            _garagePreviewCamera = null;
        }

        /// <summary>
        /// Full teardown. Setting the index to 4 stops UpdateGaragePreviews until the next queue,
        /// and card references are cleared before their textures are destroyed.
        /// </summary>
        private void ReleaseGaragePreviews()
        {
            ReleaseGaragePreviewCamera();
            _garagePreviewNext = 4;
            for (int i = 0; i < 4; i++)
            {
                if (_garageCardImages[i] != null)
                    _garageCardImages[i].texture = null;
                if (_garagePreviewTextures[i] != null)
                {
                    _garagePreviewTextures[i].Release();
                    UnityEngine.Object.Destroy(_garagePreviewTextures[i]);
                    _garagePreviewTextures[i] = null;
                }
            }
        }

        /// <summary>
        /// The effective lamp is the material override first, then the original material's lamp,
        /// then an Off preset.
        /// </summary>
        private DemoVehicleLamp LampSetup(DemoDriveTrack d) =>
            PaintSetupMaterial(d).Lamp ?? PaintSetupOriginal(d).Lamp ?? DemoVehicleLamp.Preset(VehicleLampKind.Off);

        /// <summary>
        /// The effective lamp is read before EditPaintSetup runs, so an override without a lamp is
        /// seeded from a Copy of it before the single edit is applied.
        /// </summary>
        private void EditLampSetup(DemoDriveTrack d, Action<DemoVehicleLamp> edit)
        {
            var original = LampSetup(d);
            EditPaintSetup(d, p =>
            {
                p.Lamp ??= original.Copy();
                edit(p.Lamp);
            });
        }

        /// <summary>
        /// Builds the lamp settings panel. Every control reads through LampSetup and writes through
        /// EditLampSetup, and the refresh closures redraw state after edits.
        /// </summary>
        private RectTransform BuildVehicleLampSetup(RectTransform page)
        {
            var panel = Top("Material lighting", page, 0, 76, 474, 347);
            string[] names = { "Off", "Headlight", "Taillight", "Glow only" };
            for (int i = 0; i < names.Length; i++)
            {
                // The button index is cast to VehicleLampKind, so the names array must follow the
                // enum order.
                var kind = (VehicleLampKind)i;
                var b = Button(panel, names[i], i * 120, 0, 114, 28, () => EditDriveSetup(d =>
                {
                    // Choosing a kind replaces the whole lamp override with the SelectKind result.
                    var lamp = LampSetup(d).SelectKind(kind);
                    EditPaintSetup(d, p => p.Lamp = lamp);
                }));
                // Highlights the button whose kind matches the current lamp.
                _driveSetupRefresh.Add(() => b.image.color = LampSetup(VehicleSetupSession.Track.Drive).Kind == kind ? new Color(.13f, .30f, .21f) : EditorControl);
            }
            // Opens the palette overlay and moves it to the front of the panel.
            var color = Button(panel, "Light color", 0, 35, 474, 28, () =>
            {
                _driveLampColorPanel.gameObject.SetActive(true);
                _driveLampColorPanel.SetAsLastSibling();
                _driveLampColorPicker.Refresh();
            });
            // The right margin on the label leaves room for the swatch placed inside the button.
            TextMeshProUGUI colorLabel = color.GetComponentInChildren<TextMeshProUGUI>();
            colorLabel.alignment = TextAlignmentOptions.MidlineLeft;
            colorLabel.margin = new Vector4(8, 0, 50, 0);
            var swatch = Image(Top("Light color swatch", color.transform, 430, 4, WorkspaceRowHeight, 20), Color.white);
            AddSetupRow(panel, "Lens brightness", 70, 0, 20, d => LampSetup(d).Glow, (d, v) => EditLampSetup(d, l => l.Glow = v));

            // Beam controls are shown only for headlights and taillights, and brake controls only
            // for taillights.
            var beams = Top("Beam controls", panel, 0, 100, 474, 120);
            AddSetupRow(beams, "Beam brightness", 0, 0, 8, d => LampSetup(d).Beam, (d, v) => EditLampSetup(d, l => l.Beam = v));
            AddSetupRow(beams, "Beam range (m)", BoneCamRowHeight, 1, 120, d => LampSetup(d).Range, (d, v) => EditLampSetup(d, l => l.Range = v));
            AddSetupRow(beams, "Beam width (deg)", 60, 15, 150, d => LampSetup(d).Angle, (d, v) => EditLampSetup(d, l => l.Angle = v));
            AddSetupRow(beams, "Aim down (deg)", 90, -10, BoneCamRowHeight, d => LampSetup(d).AimDown, (d, v) => EditLampSetup(d, l => l.AimDown = v));
            var brake = Top("Brake light controls", panel, 0, AnimatorChannelWidth, 474, 28);
            AddSetupRow(brake, "Brake boost", 0, 1, 5, d => LampSetup(d).BrakeBoost, (d, v) => EditLampSetup(d, l => l.BrakeBoost = v));
            var presets = Top("Light color presets", panel, 0, 259, 474, 28);
            Button(presets, "Warm white", 0, 0, 152, 28, () => EditDriveSetup(d => EditLampSetup(d, l => l.Color = new DemoVector3(1, .94f, .82f))));
            Button(presets, "Cool white", 161, 0, 152, 28, () => EditDriveSetup(d => EditLampSetup(d, l => l.Color = new DemoVector3(.8f, .91f, 1))));
            Button(presets, "Red", 322, 0, 152, 28, () => EditDriveSetup(d => EditLampSetup(d, l => l.Color = new DemoVector3(1, .015f, .008f))));
            var help = Text("Lighting help", panel, "", 11, FontStyle.Normal, Muted, 0, 304, 474, WorkspaceHeaderHeight);
            // Shows or hides groups by lamp kind, then reflows the preset row. It sits at 259 for
            // taillight, 231 for headlight and 118 otherwise, with the help text 45 below it.
            _driveSetupRefresh.Add(() => {
                var lamp = LampSetup(VehicleSetupSession.Track.Drive); var c = lamp.Color;
                swatch.color = new Color(c.X, c.Y, c.Z);
                bool vehicleLight = lamp.Kind == VehicleLampKind.Headlight || lamp.Kind == VehicleLampKind.Taillight;
                beams.gameObject.SetActive(vehicleLight);
                brake.gameObject.SetActive(lamp.Kind == VehicleLampKind.Taillight);
                float presetTop = lamp.Kind == VehicleLampKind.Taillight ? 259 : vehicleLight ? 231 : 118;
                SetPanelRect(presets, 0, presetTop, 474, 28); SetPanelRect(help.rectTransform, 0, presetTop + 45, 474, WorkspaceHeaderHeight);
                // The hex shown on the button is derived from the swatch color just set.
                colorLabel.text = "Light color    #" + ColorUtility.ToHtmlStringRGB(swatch.color);
                _driveLampColorPicker?.Refresh();
                string emission = lamp.Kind == VehicleLampKind.Glow ? "Glow only: lens glow, no road beam." :
                    lamp.Kind == VehicleLampKind.Off ? "Off: choose a lamp type to enable this material." :
                    "Light color affects both the lens and beam.";
                // The second help line depends on the model id of the session target.
                string note = VehicleSetupSession.Target.GetComponent<SPTVFXImportedModelRoot>()?.ModelId ==
                    "bmw-m5-f90" ? "BMW rings and projectors are separate materials." : "Each lamp material keeps its own settings.";
                help.text = emission + "\n" + note + "\nLights are previewed while this tab is open.";
            });

            // The palette overlays the panel's controls at the same width and starts hidden.
            _driveLampColorPanel = Top("Light color palette", panel, 0, 35, 474, 304);
            Image(_driveLampColorPanel, EditorPanel, true);
            _driveLampColorPicker = SPTVFXColorPicker.Create(
                _driveLampColorPanel, _font, "Emitted light color", 8, 8, 458, 246,
                () =>
                {
                    // Without a session, the picker shows white.
                    var k = VehicleSetupSession == null ? new DemoVector3(1, 1, 1) : LampSetup(VehicleSetupSession.Track.Drive).Color;
                    return new Color(k.X, k.Y, k.Z);
                },
                c => EditDriveSetup(d => EditLampSetup(d, l => l.Color = new DemoVector3(c.r, c.g, c.b))));
            Button(_driveLampColorPanel, "Done", 8, 266, 458, 28, () => _driveLampColorPanel.gameObject.SetActive(false));
            _driveLampColorPanel.gameObject.SetActive(false);
            return panel;
        }

        /// <summary>
        /// Poses a seated passenger. It returns false without a seat or when the pelvis or any limb
        /// is missing. Feet must be placed before hands, because hand rests come from leg bone
        /// positions.
        /// </summary>
        private static bool PoseVehiclePassenger(VehicleDriverRig actor, Transform car, VehiclePassengerSeat seat, SPTVFXLightAttachment binding, double time)
        {
            if (seat == null || actor.Pelvis == null || actor.LeftArm == null || actor.RightArm == null ||
                actor.LeftLeg == null || actor.RightLeg == null)
                return false;
            actor.BasePose(null);
            // The body is scaled by seat size times the absolute x lossy scale of the car.
            actor.Root.localScale = actor.RootScale * (seat.BodyScale * Math.Abs(car.lossyScale.x));
            actor.Root.rotation = car.rotation * binding.OffsetRotation;
            var anchor = car.TransformPoint(binding.OffsetPosition);
            // SeatRoot receives the current root and pelvis positions and the anchor, and its
            // result repositions the root.
            actor.Root.position = VehicleDriverData.SeatRoot(actor.Root.position, actor.Pelvis.position, anchor);
            // Recline tilts the pelvis about the car's right axis.
            actor.Pelvis.rotation = Quaternion.AngleAxis(-seat.BackRecline, car.right) * actor.Pelvis.rotation;
            // Gaze angles come from the time and the actor seed XORed with a seat seed. They are
            // applied in the car frame, and the head is turned back by the recline angle.
            if (actor.Head != null)
                actor.Head.rotation = car.rotation * Quaternion.Euler(PassengerGaze.Angles(
                    time, actor.PassengerSeed ^ PassengerGaze.Seed(seat.Id),
                    seat.LookYaw, seat.Position.X)) * Quaternion.Inverse(car.rotation) *
                    Quaternion.AngleAxis(seat.BackRecline, car.right) * actor.Head.rotation;
            float height = seat.BodyScale * Math.Abs(car.lossyScale.x);
            // Foot targets come from the seat offsets, with a second point at ±0.17 x, 0.08 up and
            // 0.48 forward from the anchor.
            PlaceDriverFoot(actor.LeftLeg, anchor + car.TransformVector(seat.LeftFoot),
                anchor + car.TransformVector(new Vector3(-.17f, .08f, .48f)), car, 5, height);
            PlaceDriverFoot(actor.RightLeg, anchor + car.TransformVector(seat.RightFoot),
                anchor + car.TransformVector(new Vector3(.17f, .08f, .48f)), car, 5, height);
            PlacePassengerHand(actor.LeftArm, actor.LeftLeg, car, seat, true);
            PlacePassengerHand(actor.RightArm, actor.RightLeg, car, seat, false);
            PosePassengerItem(actor, car, seat);
            return true;
        }

        /// <summary>
        /// The hand rests along the thigh, lerped between the upper and middle leg by the seat rest
        /// fraction and raised by HandHeight times body height.
        /// </summary>
        private static void PlacePassengerHand(DriverLimb arm, DriverLimb leg, Transform car, VehiclePassengerSeat seat, bool left)
        {
            float side = left ? -1 : 1;
            float height = seat.BodyScale * Math.Abs(car.lossyScale.x);
            Vector3 rest = Vector3.Lerp(leg.Upper.position, leg.Middle.position,
                left ? seat.LeftHandRest : seat.RightHandRest) + car.up * (seat.HandHeight * height);
            // The elbow hint moves outward by ElbowSpread (negative x for the left arm), 0.30 down
            // and 0.03 forward, scaled by body height.
            Vector3 elbow = arm.Upper.position + car.rotation *
                new Vector3(side * seat.ElbowSpread, -.30f, .03f) * height;
            Quaternion hand = car.rotation * Quaternion.LookRotation(Vector3.right, Vector3.up);
            arm.PlaceGrip(rest, elbow, hand, 0, false, height);
        }

        /// <summary>
        /// Builds the replay visibility window. Mode buttons write the plugin config directly, and
        /// sliders commit only on release or on finishing an edit.
        /// </summary>
        private void BuildVisibilityInspector()
        {
            _visibilityInspector = BuildSmallWindow("Replay Visibility", "RENDERING / VISIBILITY",
                Vector2.zero, WorkspaceInspectorWidth, 548, CloseContextInspector);
            Text("Introduction", _visibilityInspector, "Deleted openings repair automatically near the camera. Opened views can draw more scenery.",
                12, FontStyle.Normal, TextColor, 16, 46, 508, 28);
            _visibilityNative = Button(_visibilityInspector, "Native", 16, 82, 152, 32,
                () => MELVERIOPlugin.ReplayVisibility.Value = ReplayVisibilityMode.Native);
            _visibilitySafe = IconButton(_visibilityInspector, EditorIcon.Eye, "Memory safe", 176, 82, 184, 32,
                () => MELVERIOPlugin.ReplayVisibility.Value = ReplayVisibilityMode.MemorySafe,
                "Bounded loaded scenery only. Memory guard cannot be disabled.");
            _visibilityStatus = Text("Status", _visibilityInspector, "", 12, FontStyle.Normal, TextColor, 16, 126, 508, 112);
            BuildVisibilitySlider("Scenery reach (m)", 250, 100, 1500, true,
                value => MELVERIOPlugin.ReplayVisibilityDistance.Value = value, out _visibilityDistance, out _visibilityDistanceInput);
            BuildVisibilitySlider("Extra renderer cap", 300, 32, 512, true,
                value => MELVERIOPlugin.ReplayVisibilityRendererLimit.Value = (int)value, out _visibilityLimit, out _visibilityLimitInput);
            IconButton(_visibilityInspector, EditorIcon.CheckCircle, "Prepare view", 16, 354, 160, 34,
                () => {
                    // Preparing requires a loaded replay world and memory that is not in a
                    // critical state.
                    if (!_replayWorldReady || SPTVFXReplayVisibility.Critical)
                    {
                        ShowEditorNotification("A loaded replay with memory headroom is required.", true);
                        return;
                    }
                    // Playback stops first, so the view being settled is not advancing.
                    StopPlayback(false);
                    ShowEditorNotification(SPTVFXReplayVisibility.PrepareView(), false);
                }, "Pause and settle the current view. Does not preload the map or advance the demo.");
            IconButton(_visibilityInspector, EditorIcon.Eye, "Pin selection", 184, 354, 166, 34,
                () => ShowEditorNotification(SPTVFXReplayVisibility.PinSelection(), false),
                "Prioritize one selected map object. Click again to unpin. Session only; memory limits still apply.");
            Button(_visibilityInspector, "Clear pins", 358, 354, 166, 34, () => {
                SPTVFXReplayVisibility.ClearPins(); ShowEditorNotification("Visibility pins cleared.", false); });
            Button(_visibilityInspector, "Resume budget", 16, 398, 200, 32,
                () => ShowEditorNotification(SPTVFXReplayVisibility.ResumeBudget(), false));
            Text("Limits", _visibilityInspector, "Native grass, texture, light and shadow settings stay unchanged. Reach is limited by the camera's far clip. Pins last for this replay session, not in the saved project.\n\nIf headroom runs low, extra scenery is reduced or released. This cannot prevent every game or driver allocation failure.",
                11, FontStyle.Normal, Muted, 16, 444, 508, 92);
            _visibilityInspector.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a labelled slider and number input pair that share one commit action. While the
        /// slider is dragged, _visibilityDragging is set.
        /// </summary>
        private void BuildVisibilitySlider(string label, float top, float min, float max, bool whole,
            Action<float> commit, out Slider slider, out TMP_InputField input)
        {
            Text("Label", _visibilityInspector, label, 12, FontStyle.Normal, TextColor, 16, top, 196, 24);
            // Locals are declared before the lambdas because C# forbids capturing out parameters,
            // and each closure needs the other control.
            Slider localSlider = null;
            TMP_InputField localInput = null;
            localSlider = BuildInspectorSlider(_visibilityInspector, 210, top + 3, 210, min, max,
                () => _visibilityDragging = true,
                value => { if (localInput != null) localInput.SetTextWithoutNotify(value.ToString("0", CultureInfo.InvariantCulture)); },
                () => { _visibilityDragging = false; commit(localSlider.value); });
            localSlider.wholeNumbers = whole;
            localInput = BuildInspectorNumberInput(_visibilityInspector, 436, top - 1, 88);
            localInput.onEndEdit.AddListener(text =>
            {
                // Typed text is parsed with the invariant culture, and NaN or infinite values are
                // ignored. Whole values are rounded then clamped, so 1720.6 for reach becomes
                // 1721, then 1500.
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) &&
                    !float.IsNaN(value) && !float.IsInfinity(value))
                    commit(Mathf.Clamp(whole ? Mathf.Round(value) : value, min, max));
                // The refresh timer resets even when the parse fails, so the field is rewritten
                // from current values.
                _visibilityNextRefresh = 0f;
            });
            slider = localSlider;
            input = localInput;
        }
    }
