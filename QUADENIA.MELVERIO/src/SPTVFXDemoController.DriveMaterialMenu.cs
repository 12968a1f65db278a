/*
 * Runs the loose-prop physics and the material picker for the drivable vehicle, and starts and
 * re-orients a driving session. StepLooseDriveProps pushes each loose prop out of the car's hull,
 * then moves it with gravity and drag until it falls asleep. ClearLooseDriveProps puts the props'
 * colliders back and empties the lists. BuildDriveMaterialMenu makes the overlay once;
 * RefreshDriveMaterialMenu then filters _driveMaterialChoices into _driveMaterialFiltered and
 * reuses a growing pool of row buttons. BeginDriveRecording checks the project state, resolves the
 * model basis, hull and wheels, and installs the session in _driveSession; ApplyDriveModelBasis
 * later re-bases that session when the stored basis changes.
 */
using Comfort.Common;
using EFT;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// For each prop, pushes it out of any overlapping car hull part, then moves it, then
        /// decides whether it sleeps, then copies the body pose onto its visual.
        /// </summary>
        private void StepLooseDriveProps(DriveSession car, float dt)
        {
            foreach (DriveLooseProp prop in _driveLooseProps)
            {
                // Props that have lost their visual or source object are skipped. They stay in the
                // list until ClearLooseDriveProps runs.
                if (prop.Visual == null || prop.Source == null) continue;
                DriveSession q = prop.QuerySession;
                // The car's own transforms are added to the prop's ignore set, so the prop's
                // movement queries skip the car. Car contact is handled only by the overlap test
                // below.
                q.Ignore.Add(car.Target); if (car.Source != null) q.Ignore.Add(car.Source);
                // Only the first hull part of the prop is used as its collision box.
                DriveRigidBody body = q.Sim.Body; DriveHullPart part = q.Hull[0];
                // This is a squared distance, so only props within 8 units of the car are tested.
                // A prop 5 units away (25) is tested; one 9 units away (81) is not.
                if ((car.Sim.Body.Position - body.Position).sqrMagnitude < 64f)
                    foreach (DriveHullPart part2 in car.Hull)
                    {
                        // PartShape supplies a collider and a local offset for each car hull part.
                        // The offset is placed in world space with the car body's origin and
                        // rotation.
                        Collider shape = car.Query.PartShape(part2, 0f, out Vector3 local);
                        // The prop's shared query box is resized to the full size of its part
                        // before each test, because the same collider object is reused.
                        q.Shape.size = part.Half * 2f;
                        if (DriveConvexQuery.Penetration(shape, car.Sim.Body.Origin + car.Sim.Body.Rotation * local, car.Sim.Body.Rotation,
                            q.Shape, body.Origin + body.Rotation * part.Center, body.Rotation, out Vector3 n, out float depth))
                        {
                            // The push point is taken from the prop's centre along the normal, at
                            // half its half-extent length. For Half (0.2,0.2,0.2) that is about
                            // 0.173 along n.
                            Vector3 point = body.Position + n * part.Half.magnitude * 0.5f;
                            DriveLoosePropData.Push(car.Sim.Body, body, point, n);
                            // Each overlap moves the prop against n by the depth plus 0.002, but
                            // never more than 0.12. So a depth of 0.05 moves it 0.052, and a depth
                            // of 0.3 moves it only 0.12; deep overlaps clear over several frames.
                            body.Position -= n * Math.Min(0.12f, depth + 0.002f);
                            // Any contact wakes the prop and restarts its quiet timer.
                            prop.Sleeping = false; prop.Quiet = 0f;
                        }
                    }
                // Awake props are moved in two half-dt substeps. Sleeping props skip movement but
                // are still pushed and drawn.
                if (!prop.Sleeping)
                    for (int i = 0; i < 2; i++)
                    {
                        // Gravity for one half step.
                        body.Velocity += Vector3.down * (9.81f * dt * 0.5f);
                        // This drag grows with speed. At |v| = 10 and dt = 0.02 the factor is
                        // 1/(1+0.0035), which is about 0.9965 per substep.
                        body.Velocity *= 1f / (1f + 0.035f * body.Velocity.magnitude * dt * 0.5f);
                        // The prop moves with its own scene query, which ignores the car
                        // transforms added above.
                        DriveContactSolver.Move(body, q.Query, dt * 0.5f);
                    }
                // Quiet time builds up only while both linear speed (below 0.03) and angular speed
                // (below 0.1) stay low. Any faster frame resets it.
                if (body.Velocity.magnitude < .03f && body.AngularVelocity.magnitude < .1f) prop.Quiet += dt; else prop.Quiet = 0f;
                // A prop sleeps after more than 0.7 s of quiet in a row.
                prop.Sleeping = prop.Quiet > .7f;
                // The body rotation is multiplied by the prop's Basis, so the visual keeps its
                // mesh orientation.
                prop.Visual.SetPositionAndRotation(body.Origin, body.Rotation * prop.Basis);
            }
        }
        private void ClearLooseDriveProps()
        {
            foreach (DriveLooseProp prop in _driveLooseProps)
            {
                SPTVFXWorldEditorController.ProtectLoosePropVisual(prop, prop.Renderers, false);
                // Each collider's enabled flag is set back to its Solid entry at the same index.
                // Colliders hidden by the world editor are left as they are.
                for (int i = 0; i < prop.Colliders.Length; i++) if (prop.Colliders[i] != null && !SPTVFXWorldEditorController.IsCollisionHidden(prop.Colliders[i])) prop.Colliders[i].enabled = prop.Solid[i];
                // Both the visual copy and the query box object are destroyed with each prop.
                if (prop.Visual != null) UnityEngine.Object.Destroy(prop.Visual.gameObject);
                if (prop.QuerySession.Shape != null) UnityEngine.Object.Destroy(prop.QuerySession.Shape.gameObject);
            }
            // The candidate list is cleared together with the props, so the next session starts
            // empty.
            _driveLooseProps.Clear(); _drivePropCandidates.Clear();
        }
        /// <summary>
        /// Builds the caption in the setup panel and the floating overlay. Rows are not created
        /// here; RefreshDriveMaterialMenu creates them when needed.
        /// </summary>
        private void BuildDriveMaterialMenu(RectTransform panel)
        {
            _driveMaterialLabel = Text("Selected material", panel, "Body paint",
                14, FontStyle.Bold, TextColor, 0f, -32f, 474f, 58f);
            // Rich text is off, so names that contain angle brackets show as typed.
            _driveMaterialLabel.richText = false;
            _driveMaterialLabel.enableWordWrapping = true;

            // The row pool is emptied because the overlay and its content are rebuilt here.
            _driveMaterialRows.Clear();
            RectTransform overlay = _driveMaterialOverlay = Rect("Vehicle materials", _canvasObject.transform,
                new Vector2(0f, .5f), new Vector2(0f, .5f), new Vector2(360f, 720f), new Vector2(198f, 0f));
            Image(overlay, EditorPanel, true);
            BuildWorkspaceWindowHeader(overlay, "ADVANCED MATERIALS", () => CloseDriveMaterialMenu(), 48f);
            MakeWorkspaceDialogMovable(overlay);
            _driveMaterialSearch = TextInput(overlay, "Search parts or materials", 14f, 56f, 332f, BoneCamRowHeight);
            // Every search edit filters the list again and scrolls back to the top.
            _driveMaterialSearch.onValueChanged.AddListener(text => RefreshDriveMaterialMenu(true));
            // A null key means the automatic body-paint choice.
            _driveMaterialAuto = Button(overlay, "Body paint (Auto)", 14f, 132f, 332f, BoneCamRowHeight,
                () => SelectDriveMaterial(null));
            // All turns both filters off. Lights and Edited each toggle their own filter and turn
            // the other off, so at most one filter is on at a time.
            _driveMaterialAll = Button(overlay, "All", 14f, 94f, 104f, 28f, () => { _driveMaterialLightsOnly = _driveMaterialEditedOnly = false; RefreshDriveMaterialMenu(true); });
            _driveMaterialLights = Button(overlay, "Lights", 128f, 94f, 104f, 28f, () => { _driveMaterialLightsOnly = !_driveMaterialLightsOnly; _driveMaterialEditedOnly = false; RefreshDriveMaterialMenu(true); });
            _driveMaterialEdited = Button(overlay, "Edited", 242f, 94f, 104f, 28f, () => { _driveMaterialEditedOnly = !_driveMaterialEditedOnly; _driveMaterialLightsOnly = false; RefreshDriveMaterialMenu(true); });
            RectTransform viewport = Top("Material list", overlay, 14f, 174f, 310f, 502f);
            Image(viewport, EditorControl, true);
            // The mask clips rows that scroll outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored to the top edge with a top-left pivot. Rows stack downward from
            // y = 0, and RefreshDriveMaterialMenu sets the height.
            _driveMaterialContent = Rect("Material rows", viewport,
                new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, Vector2.zero);
            _driveMaterialContent.pivot = new Vector2(0f, 1f);
            _driveMaterialScroll = viewport.gameObject.AddComponent<ScrollRect>();
            _driveMaterialScroll.viewport = viewport;
            _driveMaterialScroll.content = _driveMaterialContent;
            _driveMaterialScroll.horizontal = false;
            _driveMaterialScroll.vertical = true;
            // Clamped movement with no inertia stops the list exactly at its ends.
            _driveMaterialScroll.movementType = ScrollRect.MovementType.Clamped;
            _driveMaterialScroll.scrollSensitivity = WorkspaceHeaderHeight;
            _driveMaterialScroll.inertia = false;
            RectTransform track = Top("Material scrollbar", overlay, 330f, 174f, 16f, 502f);
            Image(track, EditorControl, true);
            RectTransform slide = StretchChild("Slide area", track, 2f, 2f, 2f, 2f);
            RectTransform handle = StretchChild("Handle", slide, 0f, 0f, 0f, 0f);
            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            bar.targetGraphic = Image(handle, new Color(0.30f, 0.45f, 0.36f), true);
            bar.handleRect = handle;
            // With BottomToTop, a normalized position of 1 is the top of the list, which the
            // scroll reset relies on.
            bar.direction = Scrollbar.Direction.BottomToTop;
            _driveMaterialScroll.verticalScrollbar = bar;
            // The empty-state text sits inside the viewport and is shown only when the filter
            // finds nothing.
            _driveMaterialEmpty = Text("No matching materials", viewport, "No matching materials", 12,
                FontStyle.Normal, Muted, 12f, 12f, 280f, 28f);
            _driveMaterialCount = Text("Material count", overlay, "", 11, FontStyle.Normal, Muted,
                14f, 690f, 332f, WorkspaceInspectorInset);
            // The overlay starts hidden. While it stays hidden, refreshes only update the caption.
            overlay.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns true only if it actually hid the overlay, so a caller can tell whether the close
        /// did anything. It focuses the garage part again when garage editing is on.
        /// </summary>
        private bool CloseDriveMaterialMenu()
        {
            if (_driveMaterialOverlay == null || !_driveMaterialOverlay.gameObject.activeSelf) return false;
            _driveMaterialOverlay.gameObject.SetActive(false);
            if (_customizationCamera != null && _garageEditing && sessionSetupVisible()) FocusGaragePart();
            return true;
        }
        private void UpdateDriveMaterialMenuInput()
        {
        }
        /// <summary>
        /// Does nothing unless a setup session is open. After the selection, the setup is refreshed
        /// before the menu so the rows and marks read the new state.
        /// </summary>
        private void SelectDriveMaterial(string key)
        {
            DriveSession session = VehicleSetupSession; if (session == null || !session.SetupOpen) return;
            DemoDrivePaint paint = session.Track.Drive.Paint;
            // When the Lights filter is on and the selected material has a Lamp,
            // ShowDriveFinishMode(2) is also called.
            paint.SelectMaterial(key, PaintSetupSurface()?.PrimaryMaterial);         if (PaintSetupMaterial(session.Track.Drive).Lamp != null && _driveMaterialLightsOnly) ShowDriveFinishMode(2);
            RefreshDriveSetup();
            RefreshDriveMaterialMenu();
            if (_garageEditing) FocusGaragePart();
        }
        private void RefreshDriveMaterialMenu(bool resetScroll = false)
        {
            if (VehicleSetupSession == null || _driveMaterialSearch == null) return;
            // When the overlay is hidden, only the caption is updated and the rows are left as
            // they were.
            if (!_driveMaterialOverlay.gameObject.activeInHierarchy)
            {
                RefreshDriveMaterialCaption();
                return;
            }
            DrivePaintSurface surface = PaintSetupSurface();
            DemoDrivePaint paint = VehicleSetupSession.Track.Drive.Paint;
            // A choice is kept when it matches the search and passes the active filter. Lights
            // keeps choices whose current override or original surface settings have a Lamp.
            // Edited keeps choices for which GetMaterial returns an override.
            _driveMaterialFiltered = _driveMaterialChoices.
                Where(c => c.Matches(_driveMaterialSearch.text) && (!_driveMaterialLightsOnly || paint.GetMaterial(c.Key, surface?.PrimaryMaterial)?.Lamp != null || surface?.OriginalSettings(c.Key).Lamp != null) && (!_driveMaterialEditedOnly || paint.GetMaterial(c.Key, surface?.PrimaryMaterial) != null)).ToArray();
            // A null or empty MaterialName means the automatic body paint is selected.
            string selection = paint.MaterialName;
            Color selected = new Color(0.13f, 0.28f, 0.2f);
            _driveMaterialAuto.image.color = string.IsNullOrEmpty(selection) ? selected : EditorControl;
            _driveMaterialAll.image.color = !_driveMaterialLightsOnly && !_driveMaterialEditedOnly ? selected : EditorControl;
            _driveMaterialLights.image.color = _driveMaterialLightsOnly ? selected : EditorControl;
            _driveMaterialEdited.image.color = _driveMaterialEditedOnly ? selected : EditorControl;
            for (int i = 0; i < _driveMaterialFiltered.Length; i++)
            {
                // The pool only grows. Row i is created the first time the filter has more than i
                // entries, and surplus rows are hidden below.
                if (i >= _driveMaterialRows.Count)
                {
                    // The index is copied so each click handler keeps its own slot. The handler
                    // reads _driveMaterialFiltered when clicked, so after a new filter the row
                    // selects whatever now sits in that slot; the bounds check covers a list that
                    // has shrunk.
                    int slot = i;
                    // Rows are placed 44 units apart, starting at the top of the content.
                    Button created = Button(_driveMaterialContent, "", 0f, i * 44,
                        310f, WorkspaceHeaderHeight,
                        () => { if (slot < _driveMaterialFiltered.Length) SelectDriveMaterial(_driveMaterialFiltered[slot].Key); });
                    TextMeshProUGUI createdText = created.GetComponentInChildren<TextMeshProUGUI>();
                    createdText.fontSize = 11f;
                    createdText.alignment = TextAlignmentOptions.MidlineLeft;
                    createdText.margin = new Vector4(10f, 3f, 10f, 3f);
                    createdText.enableWordWrapping = true;
                    createdText.richText = false;
                    _driveMaterialRows.Add(created);
                }
                Button row = _driveMaterialRows[i];
                DriveMaterialNames.Choice choice = _driveMaterialFiltered[i];
                row.gameObject.SetActive(true);
                row.GetComponentInChildren<TextMeshProUGUI>().text = choice.Label + DriveMaterialEditedMark(choice.Key);
                row.image.color = choice.Key == selection ? selected : EditorControl;
            }
            for (int i = _driveMaterialFiltered.Length; i < _driveMaterialRows.Count; i++)
                _driveMaterialRows[i].gameObject.SetActive(false);
            _driveMaterialEmpty.gameObject.SetActive(_driveMaterialFiltered.Length == 0);
            // Content height is at least the viewport's 502. For example, 20 rows give 880 and 5
            // rows give 502, so short lists do not scroll.
            _driveMaterialContent.sizeDelta = new Vector2(0f, Math.Max(502, _driveMaterialFiltered.Length * 44));
            // The scroll is reset in three ways at once: the content position, the motion, and the
            // normalized position. This puts the list at its top after a filter change.
            if (resetScroll) { _driveMaterialContent.anchoredPosition = Vector2.zero; _driveMaterialScroll.StopMovement(); _driveMaterialScroll.verticalNormalizedPosition = 1f; }
            _driveMaterialAuto.GetComponentInChildren<TextMeshProUGUI>().text = "Body paint (Auto)" + DriveMaterialEditedMark(null);
            // For example, "12 / 80 materials    * Edited", where the trailing text explains the
            // star marker.
            _driveMaterialCount.text = _driveMaterialFiltered.Length + " / " + _driveMaterialChoices.Length + " materials    * Edited";
            RefreshDriveMaterialCaption();
        }
        /// <summary>
        /// Uses the picker's label for the selected key, or DriveMaterialNames.Friendly when the
        /// key is not among the choices.
        /// </summary>
        private void RefreshDriveMaterialCaption()
        {
            string key = VehicleSetupSession.Track.Drive.Paint.MaterialName;
            DriveMaterialNames.Choice choice = _driveMaterialChoices.FirstOrDefault(c => c.Key == key);
            _driveMaterialLabel.text = (choice?.Label ?? DriveMaterialNames.Friendly(key)) + DriveMaterialEditedMark(key);
        }
        private string DriveMaterialEditedMark(string key)
        {
            string defaultKey = PaintSetupSurface()?.PrimaryMaterial;
            // Returns " *" when the paint holds an override for the key. A null or empty key is
            // mapped to the surface's primary material, so the Auto entry is marked when body
            // paint is edited.
            return VehicleSetupSession.Track.Drive.Paint.GetMaterial(string.IsNullOrEmpty(key) ? defaultKey : key, defaultKey) == null ? "" : " *";
        }
        private void ReverseDriveModelForward()
        {
            // Refused for targets with a route wheel rig, and below for a session that is
            // recording a take. The change goes through EditDriveSetup, which is expected to
            // re-apply the basis.
            DriveSession session = VehicleSetupSession; if (session == null || !session.SetupOpen || ((Component)session.Target).GetComponent<SPTVFXRouteWheelRig>() != null) return;
            if (session.Take != null) { ShowEditorNotification("Stop the take with G before changing model direction.", false); return; }
            EditDriveSetup(d => { d.Tuning.ModelBasis = (DemoQuaternion)DriveModelBasis.Reverse(session.ModelBasis); d.Tuning.ModelBasisVersion = 1; });
        }
        private void ApplyDriveModelBasis(DriveSession s)
        {
            Quaternion target = (Quaternion)s.Track.Drive.Tuning.ModelBasis;
            // A dot product near +1 or -1 means the same rotation, since q and -q are equal, so
            // nothing changes.
            if (Quaternion.Dot(target, s.ModelBasis) > .99999f || Quaternion.Dot(target, s.ModelBasis) < -.99999f) return;
            // delta turns vectors from the old model frame into the new one.
            Quaternion delta = target * DriveMath.Inverse(s.ModelBasis);
            DriveRigidBody b = s.Sim.Body;
            Vector3 position = b.Origin;
            // The model's world pose is kept: after the change the body rotation is
            // rotation*inverse(target), so body*target still equals rotation.
            Quaternion rotation = b.Rotation * s.ModelBasis;
            s.BodyBounds = DriveModelBasis.Transform(s.BodyBounds, delta);
            // Wheel i swaps with its diagonal partner (0↔3, 1↔2). In the layout
            // BeginDriveRecording builds, even indices sit at -x and indices 0–1 at +z, so a half
            // turn about the vertical axis moves each wheel to its partner's place. Radii swap
            // with them.
            for (int axle = 0; axle < 2; axle++)
            {
                int pair = 3 - axle; Vector3 center = s.Centers[axle]; float radius = s.Radii[axle];
                s.Centers[axle] = delta * s.Centers[pair]; s.Radii[axle] = s.Radii[pair];
                s.Centers[pair] = delta * center; s.Radii[pair] = radius;
            }
            b.Rotation = rotation * DriveMath.Inverse(target); b.Origin = position; s.ModelBasis = target;
            // The sim is configured again with the new geometry. Wheel speed, steering,
            // interpolation frames, accumulator and camera state are reset so nothing blends
            // across the change.
            s.Sim.Configure(s.Track.Drive, s.Centers, s.Radii, s.BodyBounds, s.Scale);
            s.Sim.MatchWheelSpeed(); s.Sim.Steering = 0f; s.Sim.Handling.RackVelocity = 0f;
            s.Frame.Rotation = (DemoQuaternion)rotation; s.Frame.Position = (DemoVector3)position; s.Frame.Steering = 0f;
            s.Previous = s.Presented = s.Frame; s.Accumulator = 0;
            s.Look = new DriveCameraLook(); s.LookReady = false; s.CameraReady = false;
        }
        private void BeginDriveRecording()
        {
            // Returns at once if a session is already running.
            if (_driveSession != null) return;
            if (!_replayWorldReady || !CurrentWorkspaceIsProject || _exporting || _recording || _loadInProgress ||
                (_saveInProgress && !_savingEditLayer)) { ShowEditorNotification(_saveInProgress ? "Wait for the current project save to finish before driving." : "Open a project in demo mode before driving.", false); return; }
            // With no vehicle track, the car spawner opens. Non-manual tracks open the route
            // motion window instead.
            DemoTimelineTrack track = SelectedDriveTrack(); if (track == null) { OpenCarSpawner(); return; }
            if (!DriveData.IsManual(track)) { OpenRouteMotionWindow(); return; }
            CloseParkedVehicleSetup();
            Transform ground = SPTVFXWorldEditorController.ResolveRouteTarget(track); if (ground == null) return;
            // The session keeps only lossyScale.x as its Scale, so unequal or negative scale is
            // refused.
            if (!RouteMotionData.UniformScale(ground.lossyScale)) { ShowEditorNotification("Driving needs positive, equal X/Y/Z scale.", false); return; }
            RestoreDriverReplayCamera(); PausePlayback(); CancelCameraNavigation(true); CancelRoutePointPick();
            _routeEditingTarget = null;
            DriveSession s = new DriveSession
            {
                Track = track, Target = ground, Source = SPTVFXWorldEditorController.DriveWorldTarget(track.Drive.SourceKey),
                Scale = ground.lossyScale.x, Position = ground.position, OldSpeed = _playbackSpeed,
                OldLoop = _loopPlayback, OldEdit = SPTVFXWorldEditorController.IsEditMode
            };
            SPTVFXRouteWheelRig rig = ground.GetComponent<SPTVFXRouteWheelRig>();
            Bounds local = SPTVFXWorldEditorController.DriveLocalBounds(ground);
            DemoDriveTuning tune = track.Drive.Tuning;
            // The body rotation is the ground rotation times the inverse basis, so body*basis
            // gives the object's real rotation.
            s.ModelBasis = DriveModelBasis.Resolve(tune, ground.rotation, local, rig != null);
            s.Sim.Body.Rotation = ground.rotation * DriveMath.Inverse(s.ModelBasis);
            s.Sim.Body.Origin = s.Position;
            // From here on the bounds are in the model frame, and hull and wheels are built from
            // them.
            local = DriveModelBasis.Transform(local, s.ModelBasis); s.BodyBounds = local;
            s.CollisionMask = DriveCollisionLayers.Mask();
            s.Hull = DriveHull.Build(local, tune, s.Scale);
            // Hull part 1 is used as the main chassis box. The check below accepts half-width
            // 0.1–10 and half-length 0.2–20.
            s.Half = s.Hull[1].Half; s.Center = s.Hull[1].Center;
            if (s.Half.x < .1f || s.Half.z < .2f || s.Half.x > 10f || s.Half.z > 20f)
            { ShowEditorNotification("Vehicle geometry is outside supported chassis dimensions.", false); return; }
            // For bounds of size (2, 1.5, 4.5) with centre z 0.1, the fallback gives wheelbase
            // 2.7, track 1.7, radius 0.33 and axle centre 0.1.
            DemoRouteMotion fallback = new DemoRouteMotion
            {
                Wheelbase = Mathf.Max(.4f, local.size.z * .6f), TrackWidth = Mathf.Max(.3f, local.size.x * .85f),
                WheelRadius = Mathf.Clamp(local.size.y * .22f, .15f, .6f), AxleCenterZ = local.center.z
            };
            for (int i = 0; i < 4; i++)
            {
                // Rig centres are used only when the rig has exactly four, turned into the model
                // frame. Otherwise even indices go to -x and indices 0–1 to the +z half. Each
                // wheel sits one radius above the bounds' bottom.
                s.Centers[i] = rig == null || rig.Centers == null || rig.Centers.Length != 4 ?
                    new Vector3(local.center.x + (i % 2 == 0 ? -.5f : .5f) * fallback.TrackWidth, fallback.WheelRadius + local.min.y,
                    (i < 2 ? .5f : -.5f) * fallback.Wheelbase + fallback.AxleCenterZ) : s.ModelBasis * rig.Centers[i];
                s.Radii[i] = rig == null || rig.Radii == null || rig.Radii.Length != 4 ? fallback.WheelRadius : rig.Radii[i];
            }
            RebuildDriveGeometry(s);
            // The ignore set holds the vehicle, its source, all loose props, the main player and
            // riders attached to this vehicle, so scene queries skip them.
            s.Ignore.Add(ground); if (s.Source != null) s.Ignore.Add(s.Source);
            foreach (DriveLooseProp prop in _driveLooseProps) { if (prop.Source != null) s.Ignore.Add(prop.Source); if (prop.Visual != null) s.Ignore.Add(prop.Visual); }
            Player player = Singleton<GameWorld>.Instance?.MainPlayer;
            if (player != null) s.Ignore.Add(player.transform);
            foreach (DemoTimelineTrack actor in _project.Tracks)
                if (VehicleDriverData.IsObject(actor?.ActorAttachment) && (actor.ActorAttachment.ObjectKey == track.Drive.SourceKey || actor.ActorAttachment.ObjectKey == track.TargetKey) && TryGetVisualActor(actor.TargetKey, out ReplayActor rider))
                { if (rider.Proxy != null) s.Ignore.Add(rider.Proxy.transform); if (rider.Weapon != null) s.Ignore.Add(rider.Weapon.transform); }
            // The box and capsule are kept disabled and used only as shapes for queries. They
            // belong to this controller's transform.
            GameObject shape = new GameObject("SPTVFX Drive Query Shape"); shape.transform.SetParent(transform, false);
            s.Shape = shape.AddComponent<BoxCollider>(); s.Shape.size = s.Half * 2f; s.Shape.enabled = false;
            s.TireShape = shape.AddComponent<CapsuleCollider>(); s.TireShape.enabled = false; s.TireShape.direction = 1;
            s.Query = new DriveSceneQuery(this, s);
            // If the start pose overlaps something solid, the query resources and the shape object
            // are released before returning, so a refused start leaves nothing behind.
            if (!DrivePlacementClear(s, s.Position, s.Sim.Body.Rotation)) { s.ConvexQuery?.Dispose(); UnityEngine.Object.Destroy(shape); ShowEditorNotification("Move the car clear of solid obstacles before driving.", false); return; }
            // The undo state is pushed before the track's tuning and enabled flag are changed.
            PushTimelineUndoState("Enter driving car", true);
            // The resolved basis is stored back in the tuning, so later sessions and
            // ApplyDriveModelBasis begin from it.
            track.Drive.Tuning.ModelBasis = (DemoQuaternion)s.ModelBasis; track.Drive.Tuning.ModelBasisSet = true; track.Drive.Tuning.ModelBasisVersion = 1;
            // The first frame stores the object's own rotation, not the body rotation, and starts
            // in gear 1 with lights on.
            track.Enabled = true; s.Timeline.Anchor(_playhead, 0f); s.Frame = new DemoDriveFrame { Position = (DemoVector3)s.Position, Rotation = (DemoQuaternion)ground.rotation, Gear = 1, Lights = true, EngineAge = 10f }; s.Presented = s.Previous = s.Frame; _driveSession = s;
            ClearDriveInputFocus();
            FindDriveConfigWindow();
            // Playback speed and loop were saved in OldSpeed and OldLoop above before being
            // overwritten here.
            _driveInputFrame = Time.frameCount; _driveTargetKey = track.TargetKey; _selectedTrack = _project.Tracks.IndexOf(track); _selectedKeyTrack = null; _selectedKey = null; _playbackSpeed = 1f; _loopPlayback = false;
            _viewerMode = DemoViewerMode.Freecam; _cameraOnlyPlaying = false; ClearWorldObjectAnimationPreview(); SPTVFXWorldEditorController.SetEditMode(false); CancelCameraNavigation(true); _lastEventPlayhead = _playhead; _playing = true; ResumeReplayParticles(); MarkProjectEdited(); SPTVFXWorldEditorController.FlushPendingEdits(); RebuildTimeline(); HideDrivePanels(); ApplyWorldObjectTimeline(); ApplyDriveCamera();
            DemoLog("Driving entered | " + track.TargetName + " | body sections=" + s.Hull.Length + " | round tire slices=7" + " | bump limits=" + string.Join(",", s.Sim.Wheels.Select(w => w.MaxCompression.ToString("F3"))) + " | practice; press record to capture vehicle samples");
        }
    }
}
