/*
 * Builds the vehicle setup window and runs the take recovery save, the route gear-ratio entry and
 * the engine sound caches. The window's six pages are stacked in one rect below the tabs, and each
 * slider row reads and writes a DemoDriveTrack through a delegate pair. A row's height on its page
 * comes from its index times DriveSetupRowPitch, so rows land in the order they are passed.
 * Recovery saves are throttled per take. Sound banks are cached by resolved sound set and clips by
 * resource name, and ClearRes2Banks empties both caches together.
 */
using System;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // Vehicle setup: the tuning window with its handling, gearing + sound and finish pages, the
    // garage around it, the take recovery save and the route sound edits.
    public sealed partial class SPTVFXDemoController
    {
        // Pages 0 to 3 (power, steering, body, suspension) sit under the Handling tab, page 4 is
        // the finish page the garage opens, page 5 is gearing and sound.
        private static readonly string[] DriveSetupPageNames = { "Power", "Steering", "Body", "Suspension" };
        /// <summary>
        /// Pages start at y 170, below the tab rows at 100 and 134 (each 28 high, so they end at
        /// 162). Rows step 35 apart, so for example row 3 sits at 105 within its page.
        /// </summary>
        private const float DriveSetupPageTop = 170f, DriveSetupRowPitch = 35f;

        private void BuildDriveSetup()
        {
            _driveSetupWindow = Top("Vehicle setup", _canvasObject.transform, 0f, 0f, 510f, 680f);
            Image(_driveSetupWindow, EditorPanel, true);
            BuildWorkspaceWindowHeader(_driveSetupWindow, "VEHICLE SETUP", () => CloseDriveSetup(false));
            _driveSetupStatus = Text("Status", _driveSetupWindow, string.Empty, 12, FontStyle.Normal, TextColor, WorkspaceInspectorInset, 50f, 474f, 44f);
            // With rich text off, status text that holds angle brackets is shown as typed and not
            // read as markup.
            _driveSetupStatus.richText = false;
            // The Handling tab reopens whichever handling page (0 to 3) is current and falls back
            // to Power otherwise. For example, on page 2 it stays on 2, and on page 5 it opens
            // page 0.
            _driveHandlingTab = Button(_driveSetupWindow, "Handling", WorkspaceInspectorInset, 100f, 232f, 28f,
                () => ShowDriveSetupPage(_driveSetupPage < 4 ? _driveSetupPage : 0), false, false);
            _driveSetupTabs[5] = Button(_driveSetupWindow, "Gearing + sound", 260f, 100f, 232f, 28f, () => ShowDriveSetupPage(5), false, false);
            // All six pages get the same position and size, so they overlap and ShowDriveSetupPage
            // chooses among them.
            for (int i = 0; i < 6; i++)
                _driveSetupPages[i] = Top("Setup page " + i, _driveSetupWindow, WorkspaceInspectorInset, DriveSetupPageTop, 474f, 423f);
            for (int i = 0; i < DriveSetupPageNames.Length; i++)
            {
                // The index is copied so each tab's lambda keeps its own page. Without the copy,
                // every lambda would share the loop variable and all of them would see its final
                // value.
                int page = i;
                // Tabs step 120 apart and are 114 wide, so the fourth spans 360 to 474 and exactly
                // fills the 474-wide page area.
                _driveSetupTabs[i] = Button(_driveSetupWindow, DriveSetupPageNames[i], WorkspaceInspectorInset + i * 120f, 134f, 114f, 28f,
                    () => ShowDriveSetupPage(page), false, false);
            }
            BuildDrivePowerSetup(_driveSetupPages[0]);
            BuildDriveSteeringSetup(_driveSetupPages[1]);
            BuildDriveBodySetup(_driveSetupPages[2]);
            BuildDriveSuspensionSetup(_driveSetupPages[3]);
            BuildDrivePaintSetup();
            BuildDriveGearSetup();
            Button(_driveSetupWindow, "Revert this visit", WorkspaceInspectorInset, 636f, 232f, 30f, RevertDriveSetupVisit, false, true);
            Button(_driveSetupWindow, "Reset section", 260f, 636f, 232f, 30f, ResetDriveSetupSection, true, true);
            BuildVehicleCustomizationToolbar();
            BuildVehicleGarage();
            // Page 0 is selected during the build, so the first open shows Power.
            ShowDriveSetupPage(0);
            _driveSetupWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each tuple becomes one row at y = (first + i) * 35. The first argument lets a caller
        /// continue the numbering after rows it placed itself. For example, the steering page
        /// passes 2, so its first tuple lands at 70.
        /// </summary>
        private void AddDriveSetupRows(RectTransform page, int first, params (string Label, float Min, float Max, Func<DemoDriveTrack, float> Read, Action<DemoDriveTrack, float> Write)[] rows)
        {
            for (int i = 0; i < rows.Length; i++)
                AddSetupRow(page, rows[i].Label, (first + i) * DriveSetupRowPitch, rows[i].Min, rows[i].Max, rows[i].Read, rows[i].Write);
        }

        // The ranges are the ones DemoDriveTuning.Validate and DriveData.Validate accept.
        private void BuildDrivePowerSetup(RectTransform page)
        {
            // Eleven rows fill rows 0 to 10, with the last one at y 350.
            AddDriveSetupRows(page, 0,
                ("Acceleration", 1f, 15f, d => d.Acceleration, (d, v) => d.Acceleration = v),
                ("Brake force", 2f, 25f, d => d.Brake, (d, v) => d.Brake = v),
                ("Tire grip", .3f, 2f, d => d.Grip, (d, v) => d.Grip = v),
                ("Mass (kg)", 400f, 6000f, d => d.Tuning.Mass, (d, v) => d.Tuning.Mass = v),
                ("Front weight", .2f, .8f, d => d.Tuning.FrontWeight, (d, v) => d.Tuning.FrontWeight = v),
                ("Center of mass (m)", .1f, 1.5f, d => d.Tuning.CenterOfMassHeight, (d, v) => d.Tuning.CenterOfMassHeight = v),
                ("Brake bias", .2f, .8f, d => d.Tuning.BrakeBias, (d, v) => d.Tuning.BrakeBias = v),
                ("Handbrake grip", .05f, .8f, d => d.Tuning.HandbrakeGrip, (d, v) => d.Tuning.HandbrakeGrip = v),
                ("Handbrake force", .1f, 1f, d => d.Tuning.HandbrakeForce, (d, v) => d.Tuning.HandbrakeForce = v),
                ("Grip recovery (s)", .1f, 2f, d => d.Tuning.GripRecovery, (d, v) => d.Tuning.GripRecovery = v),
                ("Air drag", 0f, .01f, d => d.Tuning.Drag, (d, v) => d.Tuning.Drag = v));
        }

        private void BuildDriveSteeringSetup(RectTransform page)
        {
            // Writing the low-speed lock also pulls the high-speed lock down to at most the new
            // value. For example, setting low to 20 while high is 30 leaves high at 20.
            AddDriveSetupRows(page, 0,
                ("Low-speed lock (deg)", 10f, 50f, d => d.Tuning.LowSpeedLock, (d, v) => { d.Tuning.LowSpeedLock = v; d.Tuning.HighSpeedLock = Mathf.Min(d.Tuning.HighSpeedLock, v); }));
            // High-speed lock may not exceed low-speed lock, so its ceiling follows that row.
            AddSetupRow(page, "High-speed lock (deg)", DriveSetupRowPitch, 3f, 35f, d => d.Tuning.HighSpeedLock, (d, v) => d.Tuning.HighSpeedLock = v,
                () => Mathf.Min(35f, VehicleSetupSession.Track.Drive.Tuning.LowSpeedLock));
            // These rows continue at row 2, after the two lock rows. The nine entries end at row
            // 10, which leaves row 11 (y 385) for the toggle below.
            AddDriveSetupRows(page, 2,
                ("Steer rate (deg/s)", 15f, 240f, d => d.Tuning.SteerRate, (d, v) => d.Tuning.SteerRate = v),
                ("Return rate (deg/s)", 15f, 360f, d => d.Tuning.ReturnRate, (d, v) => d.Tuning.ReturnRate = v),
                ("Steer fade speed (mph)", 10f, 100f, d => d.Tuning.SteerSpeedMph, (d, v) => d.Tuning.SteerSpeedMph = v),
                ("Stability", 0f, 1.5f, d => d.Tuning.Stability, (d, v) => d.Tuning.Stability = v),
                ("Yaw inertia", .3f, 3f, d => d.Tuning.YawInertia, (d, v) => d.Tuning.YawInertia = v),
                ("Front grip", .3f, 2f, d => d.Tuning.FrontGrip, (d, v) => d.Tuning.FrontGrip = v),
                ("Rear grip", .3f, 2f, d => d.Tuning.RearGrip, (d, v) => d.Tuning.RearGrip = v),
                ("Front stiffness", 3f, 25f, d => d.Tuning.FrontStiffness, (d, v) => d.Tuning.FrontStiffness = v),
                ("Rear stiffness", 3f, 25f, d => d.Tuning.RearStiffness, (d, v) => d.Tuning.RearStiffness = v));
            // The button only flips the flag through EditDriveSetup. Its label is written by the
            // refresh action registered on the next line.
            TextMeshProUGUI direct = Button(page, "Direct handling", 0f, 11 * DriveSetupRowPitch, 474f, 28f,
                () => EditDriveSetup(d => d.Tuning.DirectHandling = !d.Tuning.DirectHandling), false, true).GetComponentInChildren<TextMeshProUGUI>();
            // The label reads the session's track when the refresh runs, not when the page is
            // built, so it follows whichever car is being set up.
            _driveSetupRefresh.Add(() => direct.text = "Direct handling: " + (VehicleSetupSession.Track.Drive.Tuning.DirectHandling ? "On" : "Off"));
        }

        private void BuildDriveBodySetup(RectTransform page)
        {
            AddDriveSetupRows(page, 0,
                ("Hull width", .5f, 1.4f, d => d.Tuning.HullWidth, (d, v) => d.Tuning.HullWidth = v),
                ("Hull length", .5f, 1.4f, d => d.Tuning.HullLength, (d, v) => d.Tuning.HullLength = v),
                ("Hull height", .5f, 1.4f, d => d.Tuning.HullHeight, (d, v) => d.Tuning.HullHeight = v),
                ("Wheelbase scale", .6f, 1.5f, d => d.Tuning.WheelbaseScale, (d, v) => d.Tuning.WheelbaseScale = v),
                ("Hull offset X (m)", -1f, 1f, d => d.Tuning.HullOffsetX, (d, v) => d.Tuning.HullOffsetX = v),
                ("Hull offset Y (m)", -1f, 1f, d => d.Tuning.HullOffsetY, (d, v) => d.Tuning.HullOffsetY = v),
                ("Hull offset Z (m)", -1f, 1f, d => d.Tuning.HullOffsetZ, (d, v) => d.Tuning.HullOffsetZ = v),
                ("Ground clearance (m)", .05f, .6f, d => d.Tuning.Clearance, (d, v) => d.Tuning.Clearance = v));
            // The eight rows take rows 0 to 7, so the button row starts at 8 * 35 + 4 = 284.
            float y = 8 * DriveSetupRowPitch + 4f;
            _driveHitboxLabel = Button(page, "Show hitboxes", 0f, y, 232f, 28f, () =>
            {
                DriveSession s = VehicleSetupSession;
                // Without a setup session the toggle does nothing.
                if (s == null) return;
                s.ShowHitbox = !s.ShowHitbox;
                UpdateDriveSetupStatus();
            }, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(page, "Reverse model forward", 242f, y, 232f, 28f, ReverseDriveModelForward, false, true);
            // The contact text sits 38 below the buttons, at y 322.
            _driveSetupContact = Text("Contact", page, string.Empty, 11, FontStyle.Normal, Muted, 0f, y + 38f, 474f, 58f);
        }

        private void BuildDriveSuspensionSetup(RectTransform page)
        {
            AddDriveSetupRows(page, 0,
                ("Spring", 20f, 300f, d => d.Tuning.Spring, (d, v) => d.Tuning.Spring = v),
                ("Damping", 2f, 60f, d => d.Tuning.Damping, (d, v) => d.Tuning.Damping = v),
                ("Travel (m)", .05f, .6f, d => d.Tuning.Travel, (d, v) => d.Tuning.Travel = v),
                ("Body lean", 0f, 2f, d => d.Tuning.BodyLean, (d, v) => d.Tuning.BodyLean = v),
                ("Body response", 1f, 15f, d => d.Tuning.BodyResponse, (d, v) => d.Tuning.BodyResponse = v),
                ("Ground response", 2f, 20f, d => d.Tuning.GroundResponse, (d, v) => d.Tuning.GroundResponse = v),
                ("Camera distance (m)", 3f, 15f, d => d.CameraDistance, (d, v) => d.CameraDistance = v));
            // The help text sits under the seven rows, at 7 * 35 + 8 = 253.
            Text("Suspension help", page, "Stiffer springs and more damping settle the body faster.\nBody lean and response shape how the car rolls and pitches.",
                11, FontStyle.Normal, Muted, 0f, 7 * DriveSetupRowPitch + 8f, 474f, 40f);
        }

        // The project autosave waits while a car is driven, so a take being recorded is saved on
        // its own: when it starts and stops (force) and every 20 seconds in between. Only a
        // promoted project has a file to save into.
        private void SaveDriveRecovery(DriveSession s, bool force = false)
        {
            // The save is skipped when there is no take, no project file path, or a save or load
            // already running. A skipped call leaves the timer alone, so the next call tries
            // again.
            if (s?.Take == null || string.IsNullOrEmpty(_activeProjectFilePath) || _saveInProgress || _loadInProgress) return;
            // Unforced calls for the same take wait for the deadline. A different take fails the
            // ReferenceEquals test and saves at once. For example, after a save at t = 100, a call
            // at 115 is skipped and one at 120 saves.
            if (!force && ReferenceEquals(_driveRecoveryTake, s.Take) && Time.unscaledTime < _driveRecoveryNextSave) return;
            _driveRecoveryTake = s.Take;
            // The deadline is set before the save starts, so the 20 seconds count from this
            // request.
            _driveRecoveryNextSave = Time.unscaledTime + 20f;
            StartBackgroundSave("project autosave");
        }

        // A route edit from the sound page, recorded as one undo step named for the section.
        private void RecordRouteMotion(Action<DemoRouteMotion> edit, string section)
        {
            // The undo label is built from the section, so "Gearing" gives "Change route gearing".
            EditRouteSetting("Change route " + section.ToLowerInvariant(), edit);
        }

        private void RouteGearRatio(int gear, string text)
        {
            // Only finite invariant-culture numbers are taken; anything else puts the stored
            // ratio back into the field.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float ratio) && RouteMotionData.Finite(ratio))
                RecordRouteMotion(route => RouteAudioData.SetGearRatio(route.Audio, gear, ratio), "Gearing");
            else
                RefreshRouteMotionWindow();
        }

        // One bank per sound set, shared by every voice that plays it.
        private DriveRes2Bank GetRes2Bank(DemoDriveSound sound)
        {
            // The lookup uses the resolved set, so any sounds that resolve to the same set get the
            // same bank. The resolved value is both the key and what the bank is built from.
            DemoDriveSound resolved = DriveRes2Data.Resolve(sound, null);
            if (!_driveRes2Banks.TryGetValue(resolved, out DriveRes2Bank bank))
                _driveRes2Banks[resolved] = bank = new DriveRes2Bank(resolved);
            return bank;
        }

        // Reads an embedded RES2 clip once; null when the set does not ship that clip.
        private AudioClip LoadRes2Clip(string resourceName)
        {
            // A stored null is returned too, so a resource that is absent from the assembly is
            // only looked up once.
            if (_driveRes2Clips.TryGetValue(resourceName, out AudioClip cached)) return cached;
            AudioClip clip = null;
            // The stream comes from the assembly that holds DriveAudioData and is disposed once
            // the wave is read.
            using (Stream stream = typeof(DriveAudioData).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    DriveRes2Data.Wave wave = DriveRes2Data.ReadWave(stream);
                    // The clip takes the resource name without its extension. Its length, channel
                    // count and rate come from the decoded wave, and false makes it a non-streamed
                    // clip.
                    clip = AudioClip.Create(Path.GetFileNameWithoutExtension(resourceName), wave.Frames, wave.Channels, wave.Frequency, false);
                    // When SetData refuses the samples, the clip is destroyed before the throw.
                    // Because the throw skips the cache write below, nothing is stored for that
                    // name.
                    if (!clip.SetData(wave.Samples, 0))
                    {
                        Destroy(clip);
                        throw new InvalidDataException("Engine audio was rejected: " + resourceName);
                    }
                }
            }
            // Missing resources are cached as null, which is what makes the early return above
            // work for them.
            _driveRes2Clips[resourceName] = clip;
            return clip;
        }

        // Drops every bank and destroys the clips they indexed.
        private void ClearRes2Banks()
        {
            // Null entries, which stand for missing resources, are skipped. The clips are
            // destroyed before both dictionaries are cleared.
            foreach (AudioClip clip in _driveRes2Clips.Values)
                if (clip != null) Destroy(clip);
            _driveRes2Clips.Clear();
            _driveRes2Banks.Clear();
        }
    }
}
