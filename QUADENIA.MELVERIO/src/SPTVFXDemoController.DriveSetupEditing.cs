/*
 * Builds and runs the vehicle setup window. Each editable row binds a slider and a number box to
 * one value of the session's drive track. Every change goes through EditDriveSetup, which pushes
 * one undo state per parked-vehicle visit, validates tuning, paint and audio, rebuilds geometry on
 * the handling pages, reapplies paint and lamps, and refreshes the window. Refresh closures
 * gathered in _driveSetupRefresh copy track values back into the controls while _driveSetupSync is
 * set. Opening setup snapshots the track into SetupBefore and pauses playback, and closing
 * reverses this. Paint edits hit the selected material and, in garage editing, are mirrored onto
 * linked body or wheel materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using EFT;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Adds a label, slider and number box bound to one drive value through read and write
        /// delegates. Both controls feed apply, which clamps to min and to upper() when given, else
        /// max; with min 0 and max 1, typing 1.7 writes 1. The refresh closure resets
        /// slider.maxValue from upper each time, so the ceiling can follow another value.
        /// </summary>
        void AddSetupRow(RectTransform panel, string label, float y, float min, float max, Func<DemoDriveTrack, float> read, Action<DemoDriveTrack, float> write, Func<float> upper = null) {
            Text(label, panel, label, 11, FontStyle.Normal, TextColor, 0f, y + 5f, 177f, 24f);
            TMP_InputField input = BuildInspectorNumberInput(panel, 390f, y, 84f);
            Slider slider = null;
            Action<float> apply = delegate (float v) {
                // Changes are ignored while _driveSetupSync is set, so values pushed into the
                // controls by RefreshDriveSetup never loop back into EditDriveSetup.
                if (_driveSetupSync || VehicleSetupSession == null) return;
                EditDriveSetup(delegate (DemoDriveTrack d) {
                    write(d, Mathf.Clamp(v, min, (upper != null ? upper() : max)));
                });
            };
            // Only the value-changed callback does work; the other two callbacks are left empty.
            slider = BuildInspectorSlider(panel, 179f, y + 6f, 199f, min, max, delegate { }, delegate (float v) { apply(v); }, delegate { });
            input.onEndEdit.AddListener(delegate (string value) {
                // Parsing uses the invariant culture, so "0.5" is read the same on every locale.
                // Unparsable or non-finite text triggers a refresh, which puts the stored value
                // back in the box.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) && RouteMotionData.Finite(v)) apply(v);
                else RefreshDriveSetup();
            });
            _driveSetupRefresh.Add(delegate {
                if (VehicleSetupSession == null) return;
                float v = read(VehicleSetupSession.Track.Drive);
                slider.maxValue = upper != null ? upper() : max;
                slider.SetValueWithoutNotify(v);
                // A focused box is not overwritten, so a refresh mid-typing keeps the user's text.
                // "0.###" keeps at most three decimals, so 1.23456 shows as "1.235".
                if (!input.isFocused) input.SetTextWithoutNotify(v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            });
        }

        /// <summary>
        /// Returns without changes unless setup is open, the session has a target, and its track is
        /// still in the project.
        /// </summary>
        void EditDriveSetup(Action<DemoDriveTrack> edit, bool rebuildAll = false) {
            DriveSession s = VehicleSetupSession;
            if (s == null || !s.SetupOpen || s.Target == null || !_project.Tracks.Contains(s.Track)) return;
            // For a parked vehicle the undo state is pushed only before the first edit of the
            // visit; the flag stops later edits adding more undo entries.
            if (_parkedVehicleSetup != null && !_parkedVehicleSetupEdited) {
                PushTimelineUndoState("Customize car");
                _parkedVehicleSetupEdited = true;
            }
            edit(s.Track.Drive);
            // The route's audio is set to the drive's audio after the edit, so the route sees the
            // edited settings.
            if (s.Track.Route != null) s.Track.Route.Audio = s.Track.Drive.Audio;
            DemoDriveTuning.Validate(s.Track.Drive.Tuning);
            DemoDrivePaint.Validate(s.Track.Drive.Paint);
            RouteAudioData.Validate(s.Track.Drive.Audio);
            // Pages 0–3 change handling or shape, so the model basis and geometry are rebuilt. The
            // paint page skips this unless rebuildAll is passed, as a revert does.
            if (rebuildAll || _driveSetupPage < 4) {
                ApplyDriveModelBasis(s);
                RebuildDriveGeometry(s);
            }
            DrivePaintSurface surface = s.Target.GetComponent<DrivePaintSurface>();
            if (surface != null) {
                surface.Apply(s.Track.Drive.Paint);
                // Lamps are forced on while the Lighting finish tab (mode 2) is shown on the paint
                // page. Otherwise the light state comes from the frame for a parked vehicle or
                // from the sim for a live drive.
                surface.ApplyLamps((_driveSetupPage == 4 && _driveFinishMode == 2) || (_parkedVehicleSetup != null ? s.Frame.Lights : s.Sim.Lights), s.Frame.Braking);
            }
            _garagePreviewsDirty = true;
            MarkProjectEdited();
            RefreshDriveSetup();
            if (_driveSetupPage == 4) RefreshDriveMaterialMenu();
        }

        /// <summary>
        /// Shows one of six pages and sets tab visibility. Tabs 0–3 appear together only while a
        /// page below 4 is open. Tab 5 appears on every page except 4, and this loop never shows
        /// tab 4. On page 4 all six tabs and the handling tab are hidden.
        /// </summary>
        void ShowDriveSetupPage(int page) {
            CloseDriveMaterialMenu(); CloseDriveSoundMenu();
            _driveSetupPage = page;
            _driveMaterialOverlay?.gameObject.SetActive(false);
            if (_driveHandlingTab != null) _driveHandlingTab.gameObject.SetActive(page != 4);
            if (_driveHandlingTab != null) _driveHandlingTab.image.color = page < 4 ? new Color(0.13f, 0.24f, 0.19f) : EditorControl;
            // Assumes both arrays hold six entries.
            for (int i = 0; i < 6; i++) {
                if (_driveSetupPages[i] != null) _driveSetupPages[i].gameObject.SetActive(i == page);
                if (_driveSetupTabs[i] != null) {
                    _driveSetupTabs[i].gameObject.SetActive(i < 4 ? page < 4 : page != 4 && i == 5);
                    _driveSetupTabs[i].image.color = i == page ? new Color(0.13f, 0.24f, 0.19f) : EditorControl;
                    _driveSetupTabs[i].GetComponentInChildren<TextMeshProUGUI>().color = i == page ? Accent : TextColor;
                }
            }
            RefreshDriveSetup();
        }

        /// <summary>
        /// Opening closes the menus and clears material choices. It stores a copy of the drive
        /// settings in SetupBefore for a later revert. It then stops playback, replay particles and
        /// both audio sources before entering the customization view.
        /// </summary>
        void ToggleDriveSetup() {
            DriveSession s = VehicleSetupSession;
            if (s == null) return;
            if (s.SetupOpen) CloseDriveSetup(false);
            else {
                CloseDriveMaterialMenu(); CloseDriveSoundMenu();
                _driveMaterialChoices = new DriveMaterialNames.Choice[0];
                s.SetupBefore = s.Track.Drive.Copy();
                s.SetupOpen = true; _playing = false;
                PauseReplayParticles();
                StopRouteAudio(); StopDriveAudio();
                BeginVehicleCustomizationView();
                // The session is checked again after entering the customization view, before the
                // window is refreshed.
                if (VehicleSetupSession != null) { RefreshDriveSetup(); HideDrivePanels(); }
            }
        }

        void CloseDriveSetup(bool unused) {
            DriveSession s = VehicleSetupSession;
            if (s == null || !s.SetupOpen) return;
            // Parked setup closes through CloseParkedVehicleSetup. If the editor is still open,
            // the replay world ready and the track present, it then reopens the drive inspector on
            // that track.
            if (_parkedVehicleSetup != null) {
                CloseParkedVehicleSetup();
                if (IsOpen && _replayWorldReady && _project.Tracks.Contains(s.Track)) {
                    _driveTargetKey = s.Track.TargetKey; ShowContextInspector(_driveWindow); RefreshDriveWindow();
                }
                return;
            }
            CloseDriveMaterialMenu(); CloseDriveSoundMenu();
            EventSystem.current?.SetSelectedGameObject(null);
            // The live-drive path resets look, gamepad and Accumulator state before playback
            // resumes.
            EndVehicleCustomizationView(); s.SetupOpen = false; s.LookReady = false; s.Gamepad.RequireNeutral(); s.ControllerLook = Vector2.zero; s.Accumulator = 0;
            _driveSetupWindow.gameObject.SetActive(false); _playing = true;
            ResumeReplayParticles();
            HideDrivePanels();
        }

        void RefreshDriveSetup() {
            if (VehicleSetupSession == null || _driveSetupWindow == null) return;
            _driveSetupSync = true;
            // try/finally clears _driveSetupSync even if a refresh closure throws, so later
            // control edits are not silently ignored.
            try { foreach (Action refresh in _driveSetupRefresh) refresh(); UpdateDriveSetupStatus(); RefreshGarageSelection(); } finally { _driveSetupSync = false; }
        }

        void UpdateDriveSetupStatus() {
            DriveSession s = VehicleSetupSession;
            if (s == null) return;
            _driveSetupStatus.text = s.Track.TargetName + "\n" + (_parkedVehicleSetup != null ? "Changes save with your project." : "Driving and recording paused.");
            _driveHitboxLabel.text = s.ShowHitbox ? "Hide hitboxes" : "Show hitboxes";
            // Body size is local bounds times session scale; bounds 2 wide at scale 1.5 shows
            // "3.00".
            _driveSetupContact.text = "Green: vehicle chassis. Orange: last obstacle bounds.\nBody: " + (s.BodyBounds.size.x * s.Scale).ToString("0.00") + " x " + (s.BodyBounds.size.z * s.Scale).ToString("0.00") +
                " m   Wheelbase: " + s.Sim.Wheelbase.ToString("0.00") + " m\nLast contact: " + (s.LastContact != null ? s.LastContact : "none this drive");
        }

        /// <summary>
        /// Copies tuning, paint and audio, plus the scalar fields, back from the SetupBefore
        /// snapshot. It passes rebuildAll so geometry is rebuilt even from the paint page. The
        /// snapshot is kept, so a revert can be repeated in the same visit.
        /// </summary>
        void RevertDriveSetupVisit() {
            DriveSession s = VehicleSetupSession;
            if (s?.SetupBefore == null) return;
            DemoDriveTrack before = s.SetupBefore;
            EditDriveSetup(delegate (DemoDriveTrack d) {
                d.Tuning = before.Tuning.Copy(); d.Paint = before.Paint.Copy(); d.Audio = before.Audio.Copy();
                d.Acceleration = before.Acceleration; d.Brake = before.Brake; d.Grip = before.Grip; d.CameraDistance = before.CameraDistance;
            }, true);
        }

        /// <summary>
        /// Resets only the fields of the current page. Defaults come from a fresh DemoDriveTuning,
        /// while acceleration, brake, grip and camera distance use literal values (7, 11, 1.05 and
        /// 6).
        /// </summary>
        void ResetDriveSetupSection() {
            EditDriveSetup(delegate (DemoDriveTrack d) {
                DemoDriveTuning t = d.Tuning;
                DemoDriveTuning defaults = new DemoDriveTuning();
                if (_driveSetupPage == 0) {
                    d.Acceleration = 7f; d.Brake = 11f; d.Grip = 1.05f;
                    t.Mass = defaults.Mass; t.FrontWeight = defaults.FrontWeight; t.CenterOfMassHeight = defaults.CenterOfMassHeight;
                    t.BrakeBias = defaults.BrakeBias; t.HandbrakeGrip = defaults.HandbrakeGrip; t.HandbrakeForce = defaults.HandbrakeForce;
                    t.GripRecovery = defaults.GripRecovery; t.Drag = defaults.Drag;
                } else if (_driveSetupPage == 1) {
                    t.LowSpeedLock = defaults.LowSpeedLock; t.HighSpeedLock = defaults.HighSpeedLock; t.SteerRate = defaults.SteerRate;
                    t.ReturnRate = defaults.ReturnRate; t.SteerSpeedMph = defaults.SteerSpeedMph; t.Stability = defaults.Stability;
                    t.YawInertia = defaults.YawInertia; t.FrontGrip = defaults.FrontGrip; t.RearGrip = defaults.RearGrip;
                    t.FrontStiffness = defaults.FrontStiffness; t.RearStiffness = defaults.RearStiffness; t.DirectHandling = defaults.DirectHandling;
                } else if (_driveSetupPage == 2) {
                    t.HullWidth = t.HullLength = t.HullHeight = t.WheelbaseScale = 1f; t.HullOffsetX = t.HullOffsetY = t.HullOffsetZ = 0f;
                    t.Clearance = defaults.Clearance;
                } else if (_driveSetupPage == 3) {
                    t.Spring = defaults.Spring; t.Damping = defaults.Damping; t.Travel = defaults.Travel; t.BodyLean = defaults.BodyLean;
                    t.BodyResponse = defaults.BodyResponse; t.GroundResponse = defaults.GroundResponse; d.CameraDistance = 6f;
                } else if (_driveSetupPage == 4) {
                    // Resets the selected material. In garage editing without the material
                    // overlay, it also drops overrides on linked body materials, or on same-wheel
                    // materials when wheel linking is on, matching the mirroring in
                    // EditPaintSetup.
                    DrivePaintSurface surface = PaintSetupSurface();
                    string oldKey = d.Paint.SelectedKey(surface?.PrimaryMaterial);
                    d.Paint.ResetMaterial(surface?.PrimaryMaterial);
                    if (_garageEditing && surface != null && !_driveMaterialOverlay.gameObject.activeSelf)
                        foreach (string candidate in surface.Candidates())
                            if ((DriveDirtData.LinkedBodyName(oldKey) && DriveDirtData.LinkedBodyName(candidate)) ||
                                (_garageCategory == VehicleGarageCategory.Wheels && _garageWheelLink && VehicleGarageMaterials.SameWheelMaterial(oldKey, candidate)))
                                d.Paint.Materials.Remove(candidate);
                } else {
                    // This branch covers every page after 4. It reapplies the preset for the
                    // current audio profile and restores the reverse ratio default.
                    RouteAudioData.ApplyPreset(d.Audio, d.Audio.Profile);
                    d.Audio.Tires = 0f; d.Audio.DriveSound = DemoDriveSound.Auto; d.Audio.DriveSkidVolume = 0.35f;
                    t.ReverseRatio = defaults.ReverseRatio;
                }
            });
        }

        /// <summary>
        /// Switches among the three finish panels. It reapplies lamps, so entering Lighting forces
        /// them on for preview and leaving restores the real light state.
        /// </summary>
        void ShowDriveFinishMode(int mode) {
            if (_driveLampColorPanel != null) _driveLampColorPanel.gameObject.SetActive(false);
            _driveFinishMode = mode;
            for (int i = 0; i < 3; i++) {
                _driveFinishPages[i].gameObject.SetActive(i == mode);
                _driveFinishTabs[i].image.color = i == mode ? new Color(0.13f, 0.28f, 0.2f) : EditorControl;
                _driveFinishTabs[i].GetComponentInChildren<TextMeshProUGUI>().color = i == mode ? Accent : TextColor;
            }
            DriveSession s = VehicleSetupSession;
            if (s != null && s.SetupOpen) PaintSetupSurface()?.ApplyLamps(mode == 2 || (_parkedVehicleSetup != null ? s.Frame.Lights : s.Sim.Lights), s.Frame.Braking);
        }

        void BuildDrivePaintSetup() {
            RectTransform parent = _driveSetupPages[4];
            BuildDriveMaterialMenu(parent);
            const float bodyTop = 76f, bodyHeight = 347f;
            RectTransform color = Top("Material color", parent, 0f, bodyTop, 474f, bodyHeight);
            // Color and surface panels share the same rectangle; ShowDriveFinishMode keeps only
            // one active.
            RectTransform surface = Top("Material surface", parent, 0f, bodyTop, 474f, bodyHeight);
            RectTransform lamps = BuildVehicleLampSetup(parent);
            _driveFinishPages[0] = color; _driveFinishPages[1] = surface; _driveFinishPages[2] = lamps;
            string[] tabNames = { "Color", "Surface", "Lighting" };
            for (int i = 0; i < 3; i++) {
                // The index is copied to a local so each tab button captures its own mode rather
                // than the shared loop variable.
                int mode = i;
                _driveFinishTabs[i] = Button(parent, tabNames[i], i * 160f, 38f, 154f, 28f, delegate { ShowDriveFinishMode(mode); }, false, false);
            }
            ShowDriveFinishMode(0);

            // The picker shows the current color through PaintSetupColor. Picking turns on
            // OverrideColor and stores the chosen color in the selected material and any mirrored
            // ones.
            _drivePaintColorPicker = SPTVFXColorPicker.Create(color, _font, "Material color", 0f, 0f, 474f, 224f,
                delegate { return VehicleSetupSession == null ? Color.white : PaintSetupColor(VehicleSetupSession.Track.Drive); },
                delegate (Color picked) { EditDriveSetup(delegate (DemoDriveTrack d) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.OverrideColor = true; p.Color = new DemoVector3(picked.r, picked.g, picked.b); }); }); },
                null, null);
            string[] hex = { "E7E8EC", "17191D", "707782", "A20E1A", "104681", "183E32", "D1AC4C", "D64C13" };
            for (int i = 0; i < hex.Length; i++) {
                // preset is declared in each iteration, so every swatch button captures its own
                // color and is tinted with it.
                ColorUtility.TryParseHtmlString("#" + hex[i], out Color preset);
                Button(color, "", i * 60f, 230f, 54f, 32f, delegate { EditDriveSetup(delegate (DemoDriveTrack d) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.OverrideColor = true; p.Color = new DemoVector3(preset.r, preset.g, preset.b); }); }); }, false, false).image.color = preset;
            }
            AddSetupRow(surface, "Metallic", 4f, 0f, 1f, d => PaintSetupMaterial(d).Metallic,
                delegate (DemoDriveTrack d, float value) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.Metallic = value; }); });
            AddSetupRow(surface, "Smoothness", 46f, 0f, 1f, d => PaintSetupMaterial(d).Smoothness,
                delegate (DemoDriveTrack d, float value) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.Smoothness = value; }); });
            RectTransform glass = Top("Glass opacity", surface, 0f, 88f, 474f, 28f);
            // A negative stored opacity counts as unset, so the row shows the original material's
            // opacity instead.
            AddSetupRow(glass, "Glass opacity", 0f, 0f, 1f, d => PaintSetupMaterial(d).Opacity < 0f ? PaintSetupOriginal(d).Opacity : PaintSetupMaterial(d).Opacity,
                delegate (DemoDriveTrack d, float value) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.Opacity = value; }); });
            AddSetupRow(surface, "Dirt amount", 146f, 0f, 1f, d => PaintSetupMaterial(d).Dirt,
                delegate (DemoDriveTrack d, float value) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.Dirt = value; }); });
            AddSetupRow(surface, "Dirt detail scale", 188f, 0.3f, 3f, d => PaintSetupMaterial(d).DirtScale,
                delegate (DemoDriveTrack d, float value) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.DirtScale = value; }); });
            Text("Surface help", surface, "Reflections depend on the scene lighting.\nChanging metallic applies a uniform surface finish.\nReset material restores the original imported finish.", 11, FontStyle.Normal, Muted, 0f, 256f, 474f, 68f);
            // Clearing OverrideColor makes the original color show again; the stored Color value
            // is kept.
            Button(color, "Restore original color", 0f, 270f, 474f, 28f, delegate { EditDriveSetup(delegate (DemoDriveTrack d) { EditPaintSetup(d, delegate (DemoDriveMaterial p) { p.OverrideColor = false; }); }); }, false, true);
            TextMeshProUGUI paintHelp = Text("Paint help", color, "", 11, FontStyle.Normal, Muted, 0f, 308f, 474f, 38f);
            _driveSetupRefresh.Add(delegate {
                paintHelp.text = PaintSetupMaterial(VehicleSetupSession.Track.Drive).Lamp != null || PaintSetupOriginal(VehicleSetupSession.Track.Drive).Lamp != null
                    ? "Color tints the lens surface.\nUse Lighting to change the emitted light and beam."
                    : "Color tints the selected material and its texture.\nHighlight part shows exactly which surfaces you are editing.";
                DemoDriveTrack d = VehicleSetupSession.Track.Drive;
                // If there is no paint surface, the null-conditional skips the whole call,
                // including its argument, and ?? false hides the glass row.
                glass.gameObject.SetActive(PaintSetupSurface()?.IsGlass(d.Paint.SelectedKey(PaintSetupSurface().PrimaryMaterial)) ?? false);
                _drivePaintColorPicker.Refresh();
                RefreshDriveMaterialCaption();
            });
        }
        DrivePaintSurface PaintSetupSurface() { return VehicleSetupSession?.Target.GetComponent<DrivePaintSurface>(); }
        /// <summary>
        /// Falls back to a new DemoDriveMaterial when the target has no paint surface.
        /// </summary>
        DemoDriveMaterial PaintSetupOriginal(DemoDriveTrack d) { DrivePaintSurface s = PaintSetupSurface(); return s?.OriginalSettings(d.Paint.SelectedKey(s.PrimaryMaterial)) ?? new DemoDriveMaterial(); }
        /// <summary>
        /// Returns the stored material for the selected key, or the original settings when none is
        /// stored.
        /// </summary>
        DemoDriveMaterial PaintSetupMaterial(DemoDriveTrack d) { string n = PaintSetupSurface()?.PrimaryMaterial; return d.Paint.GetMaterial(d.Paint.SelectedKey(n), n) ?? PaintSetupOriginal(d); }
        /// <summary>
        /// Applies the edit to the material returned by EditMaterial for the selected key.
        /// </summary>
        void EditPaintSetup(DemoDriveTrack d, Action<DemoDriveMaterial> edit) {
            DrivePaintSurface surface = PaintSetupSurface();
            DemoDriveMaterial selected = d.Paint.EditMaterial(surface?.PrimaryMaterial, PaintSetupOriginal(d));
            if (selected != null) edit(selected);
            // Mirroring happens only in garage editing, with a paint surface, and while the
            // material overlay is hidden.
            if (!_garageEditing || surface == null || _driveMaterialOverlay.gameObject.activeSelf) return;
            string selectedKey = d.Paint.SelectedKey(surface.PrimaryMaterial);
            foreach (string key in surface.Candidates()) {
                bool linkedBody = DriveDirtData.LinkedBodyName(selectedKey) && DriveDirtData.LinkedBodyName(key);
                bool linkedWheel = _garageCategory == VehicleGarageCategory.Wheels && _garageWheelLink && VehicleGarageMaterials.SameWheelMaterial(selectedKey, key);
                if (key == selectedKey || (!linkedBody && !linkedWheel)) continue;
                // A linked key with no stored entry first gets one built from its original
                // settings, so the same edit lands on a full material.
                if (!d.Paint.Materials.TryGetValue(key, out DemoDriveMaterial mirrored)) d.Paint.Materials[key] = mirrored = surface.OriginalSettings(key);
                edit(mirrored);
            }
        }
        /// <summary>
        /// Uses the override color when OverrideColor is set, else the original color, mapped to
        /// Unity's Color.
        /// </summary>
        Color PaintSetupColor(DemoDriveTrack d) { DemoDriveMaterial p = PaintSetupMaterial(d); DemoVector3 c = p.OverrideColor ? p.Color : PaintSetupOriginal(d).Color; return new Color(c.X, c.Y, c.Z); }
    }
}
