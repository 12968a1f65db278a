/*
 * Runs an interactive vehicle drive inside the replay editor and optionally records it as a take.
 * Each frame, UpdateDriveRecording checks that the session is still valid and handles focus and
 * pause. It then reads keyboard and gamepad input and advances a fixed 60 Hz simulation through
 * StepDrive, blending the last two ticks into the presented frame. ToggleDriveCapture and
 * StopDriveCapture anchor the session timeline to the project playhead, and StepDrive appends each
 * tick to the open take. ApplyDriveCamera places the main camera for the chosen view.
 * EndDriveRecording, guarded by _endingDrive, parks the car and undoes every session change to
 * camera, panels, cursor, audio and time scale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// The order of checks matters: validity, then pause transitions, then exit, then the setup
        /// menu, and only then physics. Each stage can return early, so later stages only run when
        /// the earlier ones let them.
        /// </summary>
        private void UpdateDriveRecording()
        {
            DriveSession s = _driveSession; if (s == null) { return; }
            // The frame stamp is written before any early return, so it is set even on frames
            // where the session ends or input is paused.
            _driveInputFrame = Time.frameCount;
            // A missing target or project, or a track no longer in the project, ends the session
            // with sceneClosing false, so the editor view is still restored and the message shown.
            if (!_replayWorldReady || s.Target == null || _project == null || !_project.Tracks.Contains(s.Track))
            { EndDriveRecording("Driving ended: scene changed.", false); return; }
            // Input counts as owned elsewhere when the window lacks focus, an overlay is open, or
            // the config-window callback reports open. A null callback counts as closed.
            bool owned = !Application.isFocused || SPTMVMUI.IsOverlayOpen ||
                (_driveConfigWindowOpen != null && _driveConfigWindowOpen());
            // The controller is updated before the pause decision, so PadOwner.Paused reflects
            // this frame's pad state.
            UpdateDriveController(s, owned);
            bool pauseInput = owned || s.PadOwner.Paused;
            // This block acts only on a change of pause state. Clearing Accumulator keeps paused
            // wall time from being simulated as catch-up steps on resume. Clearing LookReady
            // discards the first mouse delta after resume.
            if (pauseInput != s.InputPaused)
            {
                s.InputPaused = pauseInput; s.LookReady = false; s.Accumulator = 0;
                // Playback runs only while input is active and the setup menu is closed.
                _playing = !pauseInput && !s.SetupOpen;
                if (pauseInput) { PauseReplayParticles(); StopDriveAudio(); StopRouteAudio(); }
                else if (!s.SetupOpen) { ResumeReplayParticles(); }
            }
            // While paused, no physics, playhead or recovery work happens.
            if (pauseInput) { return; }
            // The keyboard exit key is only honoured with setup closed; the gamepad exit action
            // works in either state.
            if ((!s.SetupOpen && DriveKeys.Down(MELVERIOPlugin.DriveExit.Value)) || s.Gamepad.Down(DrivePadAction.Exit))
            { EndDriveRecording("Driving ended. Car parked; recorded takes kept."); return; }
            // Any exception from here on ends the session through the catch below, and the
            // recorded take is kept.
            try
            {
                // The setup key is ignored while DriveSetupInputFocused reports a focused setup
                // field.
                if ((DriveKeys.Down(MELVERIOPlugin.DriveSetup.Value) && !DriveSetupInputFocused()) ||
                    s.Gamepad.Down(DrivePadAction.Setup)) { ToggleDriveSetup(); return; }
                // While setup is open the simulation does not step, so the car stays frozen at its
                // last tick.
                if (s.SetupOpen)
                {
                    UpdateDriveMaterialMenuInput();
                    if (Input.GetKeyDown(KeyCode.Escape) || s.Gamepad.Down(DrivePadButton.Cancel))
                    {
                        // Short-circuit evaluation unwinds one level per press: the sound menu,
                        // then the material menu, then the garage. Setup itself closes only when
                        // none of those closed anything.
                        if (!CloseDriveSoundMenu() && !CloseDriveMaterialMenu() &&
                            !BackVehicleGarage())
                        {
                            ToggleDriveSetup();
                        }
                    }
                    UpdateDriveSetupStatus();
                    return;
                }
                // The timestamp and tick are taken before the sync and steps, so the work log
                // covers all of this frame's physics and counts the steps it ran.
                long physicsStarted = Stopwatch.GetTimestamp(); int tickStart = s.Tick;
                // Pending transform changes are pushed to the physics scene so this frame's
                // queries see current object positions.
                Physics.SyncTransforms();
                // A reset starts only when righting is not already active. Begin returning false
                // means no ground was found.
                if (DriveKeys.Down(MELVERIOPlugin.DriveFlip.Value) || s.Gamepad.Down(DrivePadAction.Reset))
                { if (!s.Sim.Righting.Active && !s.Sim.Righting.Begin(s.Sim.Body, s.Hull, s.Query))
                    { ShowEditorNotification("No ground found nearby for a vehicle reset.", false); } }
                // The press is kept so ShouldStart below knows the ignition was toggled by hand
                // this frame.
                bool ignitionHeld = DriveKeys.Down(MELVERIOPlugin.DriveIgnition.Value) || s.Gamepad.Down(DrivePadAction.Ignition);
                if (ignitionHeld) { s.Sim.ToggleIgnition(); }
                if (DriveKeys.Down(MELVERIOPlugin.DriveLights.Value) || s.Gamepad.Down(DrivePadAction.Lights)) { s.Sim.Lights = !s.Sim.Lights; }
                // The length of the gear ratio table is passed to Shift as the gear count.
                if (DriveKeys.Down(MELVERIOPlugin.DriveShiftUp.Value) || s.Gamepad.Down(DrivePadAction.ShiftUp)) { s.Sim.Shift(1, s.Track.Drive.Audio.GearRatios.Length); }
                if (DriveKeys.Down(MELVERIOPlugin.DriveShiftDown.Value) || s.Gamepad.Down(DrivePadAction.ShiftDown)) { s.Sim.Shift(-1, s.Track.Drive.Audio.GearRatios.Length); }
                // Keyboard values are digital. Throttle and brake are 0 or 1, and steer is right
                // minus left, so holding both gives 0.
                DriveInput input = new DriveInput {
                    Throttle = DriveKeys.Held(MELVERIOPlugin.DriveAccelerate.Value) ? 1 : 0,
                    Brake = DriveKeys.Held(MELVERIOPlugin.DriveBrake.Value) ? 1 : 0,
                    Steer = (DriveKeys.Held(MELVERIOPlugin.DriveRight.Value) ? 1 : 0) - (DriveKeys.Held(MELVERIOPlugin.DriveLeft.Value) ? 1 : 0),
                    Handbrake = DriveKeys.Held(MELVERIOPlugin.DriveHandbrake.Value)
                };
                input = DriveGamepad.Merge(input, s.Gamepad, DriveControllerConfig.Button(DrivePadAction.Handbrake));
                // ShouldStart may start the engine from throttle alone. It receives the current
                // ignition state and whether it was toggled by hand above.
                if (s.IgnitionInput.ShouldStart(input.Throttle, s.Sim.Ignition, ignitionHeld)) { s.Sim.ToggleIgnition(); }
                if (DriveKeys.Down(MELVERIOPlugin.DriveRecord.Value) || s.Gamepad.Down(DrivePadAction.Record)) { ToggleDriveCapture(s); }
                if (DriveKeys.Down(MELVERIOPlugin.DriveHideHud.Value) || s.Gamepad.Down(DrivePadAction.Hud)) { s.HudMode = DriveHudData.Next(s.HudMode); }
                if (DriveKeys.Down(MELVERIOPlugin.DriveCamera.Value) || s.Gamepad.Down(DrivePadAction.Camera)) { ToggleDriveCamera(s); }
                // Mouse look reads 0 on the first frame after LookReady is cleared (resume or
                // camera change), which avoids a jump from a stale delta.
                s.MouseX = s.LookReady ? Input.GetAxisRaw("Mouse X") : 0f;
                s.MouseY = s.LookReady ? Input.GetAxisRaw("Mouse Y") : 0f;
                s.LookReady = true;
                // Wall time per frame is capped at four steps, about 0.0667 s. For example, a 0.25
                // s hitch adds 0.0667 s to Accumulator and 0.1833 s to DroppedTime, so at most
                // four steps run.
                float step = 1f / 60f;
                double elapsed = Math.Min(step * 4f, Time.unscaledDeltaTime);
                s.Accumulator += elapsed; s.DroppedTime += Time.unscaledDeltaTime - elapsed;
                // Each iteration uses exactly one step. Any remainder under 1/60 s carries to the
                // next frame.
                while (s.Accumulator >= step) { StepDrive(s, input); s.Accumulator -= step; }
                LogDrivePhysicsWork(s, physicsStarted, s.Tick - tickStart);
                // The fraction lies in [0, 1) after the loop. For example, 0.008 s left gives
                // 0.48, so Presented sits about halfway between Previous and Frame.
                float fraction = (float)(s.Accumulator / step);
                s.Presented = DriveData.Blend(s.Previous, s.Frame, fraction);
                // The playhead follows the blended time. The unforced recovery save runs every
                // simulated frame.
                UpdateDrivePlayhead(s, s.Presented.Time); SaveDriveRecovery(s);
            }
            catch (Exception ex) { DemoError("Vehicle driving stopped; completed samples retained", ex); EndDriveRecording("Vehicle take kept. Driving stopped after an error; see the log."); }
        }

        /// <summary>
        /// Duration is widened with IncludeTake before mapping, so the playhead is computed against
        /// a duration that covers the current take.
        /// </summary>
        private void UpdateDrivePlayhead(DriveSession s, float simulationTime)
        {
            _project.Duration = DriveTimelineClock.IncludeTake(_project.Duration, s.Take);
            _playhead = s.Timeline.At(simulationTime, _project.Duration);
        }

        private void ToggleDriveCapture(DriveSession s)
        {
            if (s.Take != null)
            {
                StopDriveCapture(s);
                return;
            }
            // A new take starts at the timeline position that the current simulation time maps to.
            float from = s.Timeline.At(s.Frame.Time, _project.Duration);
            // Start returning false means storage is full. In that case nothing is anchored or
            // marked as edited.
            if (!s.Capture.Start(s.Track.Drive, s.Frame, from))
            { ShowEditorNotification("Take storage is full. Driving remains available; save a project copy before removing takes.", false); return; }
            // Anchoring ties timeline time `from` to the current simulation time, so later At
            // calls advance the playhead from there. The recovery save is forced.
            s.Timeline.Anchor(from, s.Frame.Time); MarkProjectEdited(); SaveDriveRecovery(s, true);
        }

        /// <summary>
        /// s.Take is read for the duration and the anchor before Capture.Stop is called, and the
        /// timeline is re-anchored at the take's end.
        /// </summary>
        private void StopDriveCapture(DriveSession s)
        {
            if (s.Take == null) { return; }
            if (_project != null) { _project.Duration = DriveTimelineClock.IncludeTake(_project.Duration, s.Take); }
            s.Timeline.Anchor(s.Take.EndTime, s.Frame.Time); SaveDriveRecovery(s, true);
            s.Capture.Stop(); _driveRecoveryTake = null;
            UpdateDriveTimelineMarkers(s.Track); MarkProjectEdited();
        }

        /// <summary>
        /// Decides whether a collider counts as an obstacle for the camera and the hitbox preview.
        /// It rejects disabled or inactive colliders, the vehicle's own shapes, colliders with
        /// hidden collision, and anything under a transform in s.Ignore.
        /// </summary>
        private bool DriveObstacle(DriveSession s, Collider collider)
        {
            if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy ||
                collider == s.Shape || collider == s.TireShape) { return false; }
            if (SPTVFXWorldEditorController.IsCollisionHidden(collider)) { return false; }
            foreach (Transform owner in s.Ignore)
            { if (owner != null && (collider.transform == owner || collider.transform.IsChildOf(owner))) { return false; } }
            // The layer bit must be set in CollisionMask (layer 8 tests 1 << 8 = 256). A trigger
            // counts only when it sits under an imported model root.
            return (s.CollisionMask & (1 << collider.gameObject.layer)) != 0 &&
                (!collider.isTrigger || collider.GetComponentInParent<SPTVFXImportedModelRoot>() != null);
        }

        /// <summary>
        /// A pose is clear when the query finds no penetration for the hull at that position and
        /// rotation.
        /// </summary>
        private bool DrivePlacementClear(DriveSession s, Vector3 p, Quaternion r)
        { DriveSweepHit h; return !s.Query.Penetration(p, r, out h); }

        private void StepDrive(DriveSession s, DriveInput input)
        {
            // Previous is saved before stepping, so the blend in UpdateDriveRecording interpolates
            // between consecutive ticks.
            s.Previous = s.Frame;
            s.Sim.Step(s.Track.Drive, input, s.Query, s.Query, 1f / 60f);
            StepLooseDriveProps(s, 1f / 60f);
            DriveRigidBody body = s.Sim.Body; Vector3 o = body.Origin;
            // A non-finite origin or one below -1000 throws. The caller's catch then ends driving
            // and keeps the take.
            if (!RouteMotionData.Finite(o.x) || !RouteMotionData.Finite(o.y) || !RouteMotionData.Finite(o.z) || o.y < -1000f)
            { throw new InvalidOperationException("Vehicle left supported map bounds."); }
            s.Position = o;
            // Tick is incremented before use, so tick 120 gives 2.0 s. ModelBasis turns body
            // rotation into model rotation, and ApplyDriveCamera removes it again with its
            // inverse.
            DemoDriveFrame next = new DemoDriveFrame {
                Time = ++s.Tick * (1f / 60f),
                Position = o,
                Rotation = body.Rotation * s.ModelBasis, Steering = s.Sim.Steering,
                Speed = s.Sim.RoadSpeed, Rpm = s.Sim.Rpm, Throttle = s.Sim.EngineThrottle,
                Slip = s.Sim.Slip, TireSqueal = s.Sim.TireSqueal, EngineAge = s.Sim.EngineAge,
                Gear = s.Sim.Gear, Ignition = s.Sim.Ignition, Lights = s.Sim.Lights,
                Handbrake = input.Handbrake, Braking = input.Brake > 0.05f
            };
            // Four wheels are read by index. Suspension compression is divided by Scale so the
            // stored value does not depend on vehicle scale.
            for (int i = 0; i < 4; i++) { next.Spin.Set(i, s.Sim.Wheels[i].Spin); next.Suspension.Set(i, s.Sim.Wheels[i].Compression / s.Scale); next.Smoke.Set(i, s.Sim.Wheels[i].Smoke); }
            // A failed append means the recording limit was hit. Capture stops while simulation
            // continues.
            s.Frame = next; if (!s.Capture.Append(next)) { StopDriveCapture(s); ShowEditorNotification("Recording limit reached. Take kept; driving continues.", false); }
        }

        /// <summary>
        /// Work is accumulated every frame but logged at most once per 10 s window. The first call
        /// only sets the deadline. Stopwatch ticks become ms through * 1000 / Frequency; for
        /// example, 30,000 ticks at a 10 MHz frequency is 3 ms.
        /// </summary>
        private static void LogDrivePhysicsWork(DriveSession s, long started, int steps)
        {
            long elapsed = Stopwatch.GetTimestamp() - started;
            s.WorkTicks += elapsed; s.WorkFrames++; s.WorkSteps += steps;
            s.WorkPeak = Math.Max(s.WorkPeak, elapsed * 1000d / Stopwatch.Frequency);
            // A NextWorkLog of 0 means the first window has not started yet.
            if (s.NextWorkLog == 0) { s.NextWorkLog = Time.unscaledTime + 10; return; }
            if (Time.unscaledTime < s.NextWorkLog) { return; }
            DemoLog("Driving physics | " + s.WorkFrames + " updates / " + s.WorkSteps +
                " frames | mean=" + (s.WorkTicks * 1000d / Stopwatch.Frequency / s.WorkFrames).ToString("0.000") +
                " ms | peak=" + s.WorkPeak.ToString("0.00") + " ms | queries road/sweep/overlap=" +
                s.Query.RoadQueries + "/" + s.Query.SweepQueries + "/" + s.Query.OverlapQueries +
                " | rotation/terrain=" + s.Query.RotationQueries + "/" + s.Query.TerrainQueries +
                " | body=" + s.Sim.Body.Origin.ToString("F3") +
                " | up=" + (s.Sim.Body.Rotation * Vector3.up).ToString("F3") +
                " | velocity=" + s.Sim.Body.Velocity.ToString("F3") +
                " | angular=" + s.Sim.Body.AngularVelocity.ToString("F3") +
                " | righting=" + s.Sim.Righting.Active +
                " | steering=" + s.Sim.Steering.ToString("F3") +
                " | rear omega=" + s.Sim.Wheels[2].Omega.ToString("F1") + "/" + s.Sim.Wheels[3].Omega.ToString("F1") +
                " | rpm/axleNm/clutch=" + s.Sim.Rpm.ToString("F0") + "/" + s.Sim.Powertrain.AxleTorque.ToString("F0") +
                "/" + s.Sim.Clutch.ToString("F2") + " | gear=" + s.Sim.Gear +
                " radius=" + s.Sim.Wheels[2].Radius.ToString("F3") +
                " fuelCut=" + s.Sim.Powertrain.FuelCut +
                " | pedals=" + s.Frame.Throttle.ToString("F2") + "/" + s.Frame.Handbrake +
                " | reversing=" + s.Sim.DirectionChanging +
                " | hitch time dropped=" + s.DroppedTime.ToString("0.000") + " s");
            // Counters are cleared after each log, so every line reports one window.
            s.Query.RoadQueries = s.Query.SweepQueries = s.Query.OverlapQueries = 0;
            s.Query.RotationQueries = s.Query.TerrainQueries = 0;
            s.WorkTicks = 0; s.WorkFrames = s.WorkSteps = 0; s.DroppedTime = s.WorkPeak = 0; s.NextWorkLog = Time.unscaledTime + 10;
        }

        /// <summary>
        /// _endingDrive blocks re-entry while teardown runs, and the finally block clears it even
        /// if teardown throws. sceneClosing true skips restoring editor UI and selection.
        /// </summary>
        private void EndDriveRecording(string message, bool sceneClosing = false)
        {
            DriveSession s = _driveSession; if (s == null || _endingDrive) { return; }
            _endingDrive = true; _driveInputFrame = Time.frameCount;
            try {
            ClearDriveInputFocus();
            if (sessionSetupVisible())
            {
                CloseDriveSetup(false);
            }
            if (s.Hitbox != null) { Destroy(s.Hitbox.gameObject); }
            // Whether a take was open is read before StopDriveCapture ends it.
            bool kept = s.Take != null;
            StopDriveCapture(s);
            if (_project != null) { UpdateDrivePlayhead(s, s.Frame.Time); }
            // The parked frame takes the playhead time and zeroes speed, throttle, slip and smoke,
            // so the parked car is stored without motion effects.
            DemoDriveFrame end = s.Frame; end.Time = _playhead;
            end.Speed = end.Throttle = end.Slip = 0; end.Smoke = default(DemoDriveWheels);
            // ActiveTake is cleared only when no take was being recorded at exit.
            s.Track.Drive.Parked = end; if (!kept) { s.Track.Drive.ActiveTake = -1; }
            RestoreDriveCamera(s);
            _driveSession = null; _playing = false; _cameraOnlyPlaying = false; _driveConfigWindowOpen = null; _driveRecoveryTake = null;
            _playbackSpeed = s.OldSpeed; _loopPlayback = s.OldLoop; _viewerMode = DemoViewerMode.Freecam;
            s.ConvexQuery?.Dispose(); s.ConvexQuery = null;
            if (s.Shape != null) { Destroy(s.Shape.gameObject); }
            // Each canvas panel returns to the active state recorded when HideDrivePanels first
            // hid it.
            foreach (KeyValuePair<GameObject, bool> panel in s.Panels) { if (panel.Key != null) { panel.Key.SetActive(panel.Value); } }
            if (_driveHud != null) { _driveHud.gameObject.SetActive(false); }
            if (_canvasGroup != null) { _canvasGroup.blocksRaycasts = true; _canvasGroup.interactable = true; }
            StopRouteAudio(); StopDriveAudio();
            PauseReplayParticles();
            // The time scale is restored only if it was captured earlier.
            if (_capturedPlaybackTimeScale) { Time.timeScale = _originalPlaybackTimeScale; }
            _capturedPlaybackTimeScale = false;
            SPTVFXWorldEditorController.StoreDrivingEndpoint(s.Track, s.Frame);
            UpdateDriveTimelineMarkers(s.Track); MarkProjectEdited();
            SPTVFXWorldEditorController.FlushPendingEdits();
            if (!sceneClosing)
            {
                SPTVFXWorldEditorController.SetEditMode(s.OldEdit);
                SPTVFXWorldEditorController.SelectAnimationTarget(s.Track.TargetKey, s.Track.TargetPath, s.Track.TargetName, false);
                ApplyTimeline(); RebuildTimeline(); RefreshAll(null); OpenDriveWindow();
                ShowEditorNotification(message, false);
                // The next autosave is pushed 20 s after driving ends.
                _nextProjectAutosave = Time.unscaledTime + 20;
            }
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            Camera.main?.GetComponent<MELVERIO>()?.AdoptExternalCameraPose();
            DemoLog("Driving ended | " + s.Track.Drive.Takes.Count + " takes kept | " + s.Frame.Time.ToString("0.00") + " s driven");
            } finally { _endingDrive = false; }
        }

        /// <summary>
        /// The dictionary stores each panel's active state only the first time it is seen. Repeated
        /// calls therefore keep the pre-drive state that EndDriveRecording restores.
        /// </summary>
        private void HideDrivePanels()
        {
            DriveSession s = _driveSession; if (s == null) { return; }
            Transform root = _canvasObject.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == _driveHud || IsCustomizationPanel(child)) { continue; }
                GameObject go = child.gameObject;
                if (!s.Panels.ContainsKey(go)) { s.Panels.Add(go, go.activeSelf); }
                if (go.activeSelf) { go.SetActive(false); }
            }
            bool gauges = DriveHudData.Gauges(s.HudMode);
            // The HUD shows in gauge modes or while the pad is paused, but never while setup is
            // open.
            _driveHud.gameObject.SetActive((gauges || s.PadOwner.Paused) && !s.SetupOpen);
            _driveTachPanel.gameObject.SetActive(gauges);
            _driveSpeedPanel.gameObject.SetActive(gauges);
            _driveControlPanel.gameObject.SetActive(DriveHudData.Controls(s.HudMode));
            _driveSetupWindow.gameObject.SetActive(s.SetupOpen && _garageEditing && !_garageDriverOpen);
            // The canvas takes clicks only while setup is open.
            _canvasGroup.blocksRaycasts = s.SetupOpen;
            _canvasGroup.interactable = s.SetupOpen;
            // The cursor is freed whenever setup, pause or an overlay is active, and locked
            // otherwise.
            bool showCursor = s.SetupOpen || s.InputPaused || SPTMVMUI.IsOverlayOpen;
            Cursor.lockState = showCursor ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = showCursor;
        }

        private void ApplyDriveCamera()
        {
            DriveSession s = _driveSession; Camera camera = Camera.main; if (s == null || camera == null) { return; }
            s.DriverHeadView?.Configure(null);
            // The preview object is created on first use, and its transform is added to s.Ignore
            // so DriveObstacle never treats it as an obstacle. LastObstacle is drawn only if it
            // still passes DriveObstacle.
            if (s.ShowHitbox)
            {
                if (s.Hitbox == null)
                {
                    GameObject drawer = new GameObject("Drive collision preview");
                    s.Hitbox = drawer.AddComponent<DriveHitboxView>();
                    s.Ignore.Add(drawer.transform);
                }
                s.Hitbox.Draw(s.Hull, s.Sim.Body.Origin, s.Sim.Body.Rotation,
                    DriveObstacle(s, s.LastObstacle) ? s.LastObstacle : null, s.Sim.Wheels, s.Sim.Steering);
            }
            else if (s.Hitbox != null) { s.Hitbox.Hide(); }
            // The hitbox preview above still updates during setup or pause, but the camera is left
            // alone.
            if (s.SetupOpen || s.InputPaused) { return; }
            SPTVFXRouteWheelRig wheels = s.Target.GetComponent<SPTVFXRouteWheelRig>();
            // When the main camera changes, the old camera's clip and field of view are restored
            // and the new camera's values are saved.
            if (s.CockpitCamera != camera)
            {
                RestoreDriveCamera(s); s.CockpitCamera = camera; s.PreviousNearClip = camera.nearClipPlane; s.PreviousFieldOfView = camera.fieldOfView;
            }
            // Removing ModelBasis recovers the body orientation. In body space, localVelocity z is
            // forward speed and x is sideways speed.
            Quaternion actualRotation = s.Presented.Rotation * DriveMath.Inverse(s.ModelBasis);
            Vector3 localVelocity = DriveMath.Inverse(actualRotation) * s.Sim.Body.Velocity;
            float heading = actualRotation.eulerAngles.y;
            // Look and motion step at most once per rendered frame, even if this method runs more
            // than once.
            if (s.LookFrame != Time.frameCount)
            {
                s.LookFrame = Time.frameCount;
                if (!s.CameraReady) { s.CameraMotion = new DriveCameraMotion(); }
                s.CameraMotion.Step(heading, localVelocity.z, localVelocity.x, s.Sim.Grounded,
                    s.Look.Returning, Time.unscaledDeltaTime);
                // Mouse look is scaled by the configured sensitivity and then added to controller
                // look.
                double xInput = s.MouseX * MELVERIOPlugin.CameraLookSensitivity.Value + s.ControllerLook.x;
                double yInput = s.MouseY * MELVERIOPlugin.CameraLookSensitivity.Value + s.ControllerLook.y;
                if (s.CameraView == DriveCameraView.Chase || s.CameraView == DriveCameraView.FarChase)
                { s.Look.StepChase(xInput, yInput, 1, Time.unscaledDeltaTime, s.Sim.RoadSpeed,
                    s.CameraMotion.Heading); }
                else if (s.CameraView == DriveCameraView.Cockpit)
                { s.Look.Step(xInput, yInput, 1, Time.unscaledDeltaTime); }
                else { s.Look.StepExterior(xInput, yInput, 1, Time.unscaledDeltaTime, s.Sim.RoadSpeed); }
            }
            float speedBlend = (float)s.CameraMotion.SpeedBlend;
            // With the Cockpit view but no cockpit on the rig, neither branch matches, so control
            // falls through to the chase placement at the end.
            if (s.CameraView == DriveCameraView.Cockpit && wheels != null && wheels.HasCockpit)
            {
                s.CameraReady = true;
                camera.nearClipPlane = 0.025f;
                camera.fieldOfView = 75f + speedBlend * 3f;
                camera.transform.position = s.Target.TransformPoint(wheels.CockpitPosition);
                // Cockpit pitch gets a fixed 8° downward offset. Yaw adds drift yaw weighted by
                // AutomaticLook.
                camera.transform.rotation = actualRotation * Quaternion.Euler(
                    8f + (float)s.Look.Pitch, (float)(s.Look.Yaw + s.CameraMotion.DriftYaw *
                        s.CameraMotion.AutomaticLook), 0f);
                // After the cockpit placement, the camera may be moved to a visible driver's head.
                ConfigureDriverHeadView(s, camera);
                return;
            }
            if (s.CameraView == DriveCameraView.Hood || s.CameraView == DriveCameraView.Bumper)
            {
                s.CameraReady = true;
                bool hood = s.CameraView == DriveCameraView.Hood;
                Bounds body = s.BodyBounds;
                // Points are in body bounds space and scaled afterwards. Hood is 78% of max
                // height, 58% of the way from centre to front. Bumper is 0.38 above the bottom and
                // 0.14 ahead of the front.
                Vector3 onEyes = new Vector3(body.center.x,
                    hood ? body.max.y * 0.78f : body.min.y + 0.38f, hood ?
                    Mathf.Lerp(body.center.z, body.max.z, 0.58f) : body.max.z + 0.14f);
                camera.nearClipPlane = 0.04f;
                camera.fieldOfView = (hood ? 72 : 78) + speedBlend * 5f;
                camera.transform.position = s.Presented.Position + actualRotation * (onEyes * s.Scale);
                camera.transform.rotation = actualRotation * Quaternion.Euler((hood ? 3 : 0) +
                    (float)s.Look.Pitch, (float)s.Look.Yaw, 0);
                return;
            }
            // The chase views use the near clip that was saved from this camera.
            camera.nearClipPlane = s.PreviousNearClip;
            {
            bool farView = s.CameraView == DriveCameraView.FarChase;
            camera.fieldOfView = (farView ? 62 : 66) + speedBlend * 8f;
            Vector3 focus = s.Presented.Position + Vector3.up * (1.1f * s.Scale);
            // 400 is 20 squared, so the focus snaps instead of smoothing when it is more than 20
            // units away or the camera is not ready.
            if (!s.CameraReady || (focus - s.CameraFocus).sqrMagnitude > 400f)
            { s.CameraFocus = focus; s.CameraReady = true; }
            else
            {
                // The smoothing does not depend on frame rate. At 60 fps it closes about 15% of
                // the gap per frame (1 - e^(-1/6)). Lag is then capped at 0.65 × Scale.
                s.CameraFocus = Vector3.Lerp(s.CameraFocus, focus,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime * 10f));
                s.CameraFocus = focus + Vector3.ClampMagnitude(s.CameraFocus - focus,
                    0.65f * s.Scale);
            }
            s.CameraHeading = (float)s.Look.ChaseHeading;
            Quaternion view = Quaternion.Euler((float)s.Look.Pitch, s.CameraHeading, 0);
            float distance = s.Track.Drive.CameraDistance * (farView ? 1.4f : 1) +
                speedBlend * 0.8f;
            // The offset is measured from the true focus. It combines the lag of the smoothed
            // focus with the rotated boom at height ChaseBoomHeight and distance `distance`.
            Vector3 desired = s.CameraFocus + view * new Vector3(0, DriveCameraMotion.ChaseBoomHeight(farView),
                -distance) * s.Scale - focus;
            // A 0.2 radius sphere is cast along the boom. Each obstacle hit pulls the camera to
            // the hit distance minus 0.2, but never closer than 0.5. For example, a hit at 3.0
            // gives 2.8 and a hit at 0.4 gives 0.5.
            int hitCount = Physics.SphereCastNonAlloc(focus, 0.2f, desired.normalized,
                _driveHits, desired.magnitude, s.CollisionMask, QueryTriggerInteraction.Ignore);
            float allowed = desired.magnitude;
            for (int i = 0; i < hitCount; i++)
            {
                if (DriveObstacle(s, _driveHits[i].collider))
                { allowed = Mathf.Min(allowed, Mathf.Max(0.5f, _driveHits[i].distance - 0.2f)); }
            }
            camera.transform.position = focus + desired.normalized * allowed;
            // The look target leads along horizontal velocity by 1.1 × speedBlend × AutomaticLook.
            Vector3 motionLook = Vector3.ProjectOnPlane(s.Sim.Body.Velocity, Vector3.up).normalized *
                speedBlend * 1.1f * (float)s.CameraMotion.AutomaticLook;
            camera.transform.rotation = Quaternion.LookRotation(focus + motionLook -
                camera.transform.position, Vector3.up);
            }
        }

        private void ToggleDriveCamera(DriveSession s)
        {
            SPTVFXPrismFxController.NotifyCameraCut();
            SPTVFXRouteWheelRig wheels = s.Target.GetComponent<SPTVFXRouteWheelRig>();
            // Look state is reset after the view changes, and LookFrame -1 makes the next
            // ApplyDriveCamera step look again this frame.
            s.CameraView = DriveCameraMotion.Next(s.CameraView, wheels != null && wheels.HasCockpit);
            s.Look = new DriveCameraLook(); s.LookReady = false; s.CameraReady = false;
            s.LookFrame = -1;
            // The label is picked by enum value, so these five names must follow DriveCameraView's
            // order.
            ShowEditorNotification(new[] { "Chase view", "Far chase view", "Hood view",
                "Bumper view", "Cockpit view" }[(int)s.CameraView], false);
        }

        private static void RestoreDriveCamera(DriveSession s)
        {
            // The head view is configured with null before it is destroyed.
            if (s.DriverHeadView != null)
            {
                s.DriverHeadView.Configure(null);
                UnityEngine.Object.Destroy(s.DriverHeadView);
                s.DriverHeadView = null;
            }
            if (s.CockpitCamera != null)
            {
                s.CockpitCamera.nearClipPlane = s.PreviousNearClip;
                s.CockpitCamera.fieldOfView = s.PreviousFieldOfView;
            }
            s.CockpitCamera = null;
        }

        private void ConfigureDriverHeadView(DriveSession session, Camera camera)
        {
            // Only the first enabled actor-pose track attached as "Vehicle" to this car is used,
            // matched by target key or drive source key, and its proxy must be active. If none
            // matches, the camera stays at the cockpit point.
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                SPTVFXLightAttachment attachment = track.ActorAttachment;
                if (track.Kind != DemoTrackKind.ActorPose || !track.Enabled ||
                    attachment?.Kind != "Vehicle" || (attachment.ObjectKey != session.Track.TargetKey &&
                    attachment.ObjectKey != session.Track.Drive.SourceKey)) { continue; }
                ReplayActor actor;
                if (!TryGetVisualActor(track.TargetKey, out actor) || actor.Proxy == null ||
                    !actor.Proxy.activeInHierarchy) { continue; }
                if (session.DriverHeadView == null)
                {
                    // The head view component is added to the camera once and reused on later
                    // frames.
                    session.DriverHeadView = camera.gameObject.AddComponent<VehicleDriverHeadView>();
                }
                VehicleDriverRig driver = GetVehicleDriverRig(actor);
                session.DriverHeadView.Configure(driver.HeadRenderers);
                if (driver.Head != null)
                {
                    // The camera sits on the driver's head, offset slightly up and forward along
                    // the vehicle's axes.
                    camera.transform.position = driver.Head.position +
                        session.Target.up * 0.06f + session.Target.forward * 0.025f;
                }
                return;
            }
        }
    }
}
