/*
 * Builds the gear-ratio and engine-sound tabs of the vehicle setup window, draws tire smoke behind
 * driven vehicles each frame, and fills the list of recorded drive takes. Setup rows read and
 * write the session's DemoDriveTrack through getter/setter delegates, and delegates added to
 * _driveSetupRefresh recompute derived labels and highlights. UpdateDriveSmoke visits the live
 * driving track first and then the project's manual tracks, keeping at most eight DriveSmokeEffect
 * instances keyed by target key, all sharing one lazily built material. Effects not visited in a
 * frame are disposed, and any exception tears everything down and sets _driveSmokeFailed, which
 * stops smoke until ClearDriveSmoke is called again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using Comfort.Unity;
using EFT;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using AnimationSystem.Types;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using IOFile = System.IO.File;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void BuildDriveGearSetup()
        {
            RectTransform page = _driveSetupPages[5];
            RectTransform gears = Top("Gear ratios", page, 0f, 40f, 474f, 383f);
            RectTransform sound = Top("Engine sound", page, 0f, 40f, 474f, 383f);
            Button(page, "Gearing", 0f, 0f, 232f, 28f, delegate { gears.gameObject.SetActive(true); sound.gameObject.SetActive(false); });
            Button(page, "Engine + sound", 242f, 0f, 232f, 28f,
                delegate { gears.gameObject.SetActive(false); sound.gameObject.SetActive(true); });
            for (int gearIndex = 0; gearIndex < 6; gearIndex++)
            {
                // Each delegate needs its own copy of the index; capturing gearIndex directly
                // would leave every row reading index 6 after the loop ends.
                int gear = gearIndex;
                // Six rows at 35 px spacing (0 to 175). A gear past the end of GearRatios reads as
                // 0, and editing it first grows the array to gear + 1 entries, which is what the
                // help text below means by a zero row adding a gear.
                AddSetupRow(gears, "Gear " + (gearIndex + 1) + " ratio", gearIndex * 35f, 0.1f, 8f,
                    delegate(DemoDriveTrack d) { return gear < d.Audio.GearRatios.Length ? d.Audio.GearRatios[gear] : 0f; },
                    delegate(DemoDriveTrack d, float v)
                    {
                        if (gear >= d.Audio.GearRatios.Length) { RouteAudioData.ResizeGears(d.Audio, gear + 1); }
                        RouteAudioData.SetGearRatio(d.Audio, gear, v);
                    });
            }
            AddSetupRow(gears, "Final drive", 210f, 1f, 12f,
                delegate(DemoDriveTrack d) { return d.Audio.FinalDrive; },
                delegate(DemoDriveTrack d, float v) { d.Audio.FinalDrive = v; });
            AddSetupRow(gears, "Reverse ratio", 245f, 1f, 8f,
                delegate(DemoDriveTrack d) { return d.Tuning.ReverseRatio; },
                delegate(DemoDriveTrack d, float v) { d.Tuning.ReverseRatio = v; });
            AddSetupRow(gears, "Shift delay (s)", 280f, 0.05f, 1.5f,
                delegate(DemoDriveTrack d) { return d.Audio.ShiftTime; },
                delegate(DemoDriveTrack d, float v) { d.Audio.ShiftTime = v; });
            TextMeshProUGUI limits = Text("Redline speeds", gears, "", 10, FontStyle.Normal, Accent, 0f, 318f, 474f, 28f);
            _driveSetupRefresh.Add(delegate
            {
                DemoDriveTrack d = VehicleSetupSession.Track.Drive;
                // Averages the radii of wheels 2 and 3 to get the tire radius used for the speed
                // estimate.
                float radius = (VehicleSetupSession.Sim.Wheels[2].Radius + VehicleSetupSession.Sim.Wheels[3].Radius) * 0.5f;
                // RPM × π/30 gives rad/s, times radius gives m/s, divided by final drive and by
                // 0.44704 (m/s per mph) gives mph per unit gear ratio. Example: 6000 RPM, 0.33 m,
                // final drive 3.5 gives 628.3 × 0.33 / 3.5 / 0.44704 ≈ 132.5, so a 2.0 gear shows
                // 66 MPH.
                float factor = d.Audio.ShiftRpm * Mathf.PI / 30f * radius / d.Audio.FinalDrive / 0.44704f;
                limits.text = "Redline MPH: " + string.Join("  ",
                        d.Audio.GearRatios.Select(delegate(float r, int i) { return (i + 1) + ": " + (factor / r).ToString("0"); }))
                    + "\nReverse: " + (factor / d.Tuning.ReverseRatio).ToString("0") + " MPH  /  no tire slip";
            });
            Text("Gearing help", gears, "Higher ratios shorten gears. Lower ratios lengthen them.\nShifting stays manual. A zero row adds that gear when edited.",
                11, FontStyle.Normal, Muted, 0f, 351f, 474f, 32f);
            // The button cycles the engine profile through three values (0→1→2→0) by applying that
            // preset, then zeroes Tires; its label is kept so the refresh below can name the
            // current preset.
            TextMeshProUGUI preset = Button(sound, "Gearing setup", 0f, 38f, 474f, 28f,
                delegate
                {
                    EditDriveSetup(delegate(DemoDriveTrack d)
                    {
                        RouteAudioData.ApplyPreset(d.Audio, (DemoRouteEngineProfile)(((int)d.Audio.Profile + 1) % 3));
                        d.Audio.Tires = 0f;
                    });
                }).GetComponentInChildren<TextMeshProUGUI>();
            _driveSetupRefresh.Add(delegate
            {
                preset.text = "Gearing preset: " + RouteAudioData.ProfileName(VehicleSetupSession.Track.Drive.Audio.Profile);
            });
            AddSetupRow(sound, "Idle RPM", 72f, 300f, 2000f,
                delegate(DemoDriveTrack d) { return d.Audio.IdleRpm; },
                delegate(DemoDriveTrack d, float v)
                {
                    // Raising idle also pushes the redline up so it stays at least 500 RPM above
                    // idle.
                    d.Audio.IdleRpm = v;
                    d.Audio.ShiftRpm = Math.Max(d.Audio.ShiftRpm, v + 500f);
                });
            // The setter enforces the same 500 RPM gap from the other side: with idle at 1800, a
            // redline of 2000 is stored as 2300.
            AddSetupRow(sound, "Redline RPM", 103f, 800f, 12000f,
                delegate(DemoDriveTrack d) { return d.Audio.ShiftRpm; },
                delegate(DemoDriveTrack d, float v) { d.Audio.ShiftRpm = Math.Max(d.Audio.IdleRpm + 500f, v); });
            AddSetupRow(sound, "Master volume", 134f, 0f, 1f,
                delegate(DemoDriveTrack d) { return d.Audio.Volume; },
                delegate(DemoDriveTrack d, float v) { d.Audio.Volume = v; });
            AddSetupRow(sound, "Engine volume", 165f, 0f, 1f,
                delegate(DemoDriveTrack d) { return d.Audio.Engine; },
                delegate(DemoDriveTrack d, float v) { d.Audio.Engine = v; });
            AddSetupRow(sound, "Engine pitch", 196f, 0.1f, 3f,
                delegate(DemoDriveTrack d) { return d.Audio.Pitch; },
                delegate(DemoDriveTrack d, float v) { d.Audio.Pitch = v; });
            AddSetupRow(sound, "Wind volume", 227f, 0f, 1f,
                delegate(DemoDriveTrack d) { return d.Audio.Wind; },
                delegate(DemoDriveTrack d, float v) { d.Audio.Wind = v; });
            AddSetupRow(sound, "Sound range (m)", 258f, 5f, 500f,
                delegate(DemoDriveTrack d) { return d.Audio.Range; },
                delegate(DemoDriveTrack d, float v) { d.Audio.Range = v; });
            AddSetupRow(sound, "Squeal volume", 289f, 0f, 1f,
                delegate(DemoDriveTrack d) { return d.Audio.DriveSkidVolume; },
                delegate(DemoDriveTrack d, float v) { d.Audio.DriveSkidVolume = v; });
            TextMeshProUGUI help = Text("Sound help", sound, "", 11, FontStyle.Normal, Muted, 0f, 333f, 474f, 48f);
            _driveSetupRefresh.Add(delegate
            {
                // The chosen sound set is resolved against the imported model's id, which is null
                // when the target has no SPTVFXImportedModelRoot.
                DemoDriveSound resolved = DriveRes2Data.Resolve(VehicleSetupSession.Track.Drive.Audio.DriveSound,
                    VehicleSetupSession.Target.GetComponent<SPTVFXImportedModelRoot>()?.ModelId);
                help.text = "Sound set: " + DriveRes2Data.Name(resolved) + "\nSqueal follows tire slip. Sound choice keeps your gearing.";
            });
            BuildDriveSoundMenu(sound);
            sound.gameObject.SetActive(false);
        }

        private void UpdateDriveSmoke()
        {
            // After a failure the method does nothing, so a broken shader or effect cannot throw
            // every frame.
            if (_driveSmokeFailed) { return; }
            // Leaving the replay world or project workspace drops every effect rather than leaving
            // smoke frozen in place.
            if (!_replayWorldReady || !CurrentWorkspaceIsProject || _project?.Tracks == null)
            {
                if (_driveSmoke.Count > 0) { ClearDriveSmoke(); }
                return;
            }
            try
            {
                // Rebuilt every frame; any effect whose key is not added here is disposed after
                // the loop.
                _driveSmokeSeen.Clear();
                Camera camera = Camera.main;
                UpdateDriveSmokeLighting();
                // Index -1 stands for the live driving session, so the car being driven is handled
                // before any playback track and gets first claim on the eight slots.
                for (int ti = -1; ti < _project.Tracks.Count; ti++)
                {
                    DemoTimelineTrack smokeTrack = ti < 0 ? _driveSession?.Track : _project.Tracks[ti];
                    bool smokeLive = ReferenceEquals(_driveSession?.Track, smokeTrack);
                    // A project track that is the live session's track is skipped because it was
                    // already handled at index -1.
                    if (!DriveData.IsManual(smokeTrack) || ti >= 0 && smokeLive) { continue; }
                    if (!smokeTrack.Enabled || smokeTrack.Keys == null || smokeTrack.Keys.Count < 1) { continue; }
                    if (!smokeLive && ShouldPreserveWorldObjectAnimationPreview(smokeTrack)) { continue; }
                    DemoDriveTake smokeTake = smokeTrack.Drive.Take;
                    // Playback tracks only smoke when they have a loaded take and are visible at
                    // the current playhead.
                    if (!smokeLive && (smokeTake == null || !DriveData.IsVisible(smokeTrack.Drive, _playhead))) { continue; }
                    Transform smokeTarget = smokeLive ? _driveSession.Target : SPTVFXWorldEditorController.DriveWorldTarget(smokeTrack.TargetKey);
                    if (smokeTarget == null || !smokeTarget.gameObject.activeInHierarchy) { continue; }
                    if (!smokeLive && !SPTVFXWorldEditorController.RouteAudioVisible(smokeTrack.TargetKey)) { continue; }
                    // The distance test runs only when a main camera exists; without one, range is
                    // not checked.
                    if (camera != null && !DriveSmokeData.InRange(smokeLive, smokeTarget.position, camera.transform.position)) { continue; }
                    DriveSmokeEffect smoke;
                    // An existing effect is rebuilt when its target transform or tuning no longer
                    // match.
                    if (_driveSmoke.TryGetValue(smokeTrack.TargetKey, out smoke) && !smoke.Matches(smokeTarget, smokeTrack.Drive.Tuning))
                    {
                        smoke.Dispose();
                        _driveSmoke.Remove(smokeTrack.TargetKey);
                    }
                    if (!_driveSmoke.TryGetValue(smokeTrack.TargetKey, out smoke))
                    {
                        // When eight effects exist, a playback track gets none this frame, while
                        // the live car evicts the first key the dictionary enumerates.
                        if (_driveSmoke.Count >= 8)
                        {
                            if (!smokeLive) { continue; }
                            string oldest = null;
                            foreach (string key in _driveSmoke.Keys) { oldest = key; break; }
                            _driveSmoke[oldest].Dispose();
                            _driveSmoke.Remove(oldest);
                        }
                        SPTVFXRouteWheelRig rig = smokeTarget.GetComponent<SPTVFXRouteWheelRig>();
                        // Smoke needs exactly four wheel centers and four radii; the arrays are
                        // cloned so the effect keeps its own copies.
                        if (rig == null || rig.Centers?.Length != 4) { continue; }
                        if (rig.Radii?.Length != 4) { continue; }
                        EnsureDriveSmokeMaterial();
                        smoke = new DriveSmokeEffect(transform, smokeTarget, _driveSmokeMaterial, (Vector3[])rig.Centers.Clone(), (float[])rig.Radii.Clone(), smokeTrack.Drive.Tuning);
                        _driveSmoke.Add(smokeTrack.TargetKey, smoke);
                        DemoLog("Tire smoke attached | " + smokeTrack.TargetName + " | " + (smokeLive ? "live driving" : "take playback"));
                    }
                    _driveSmokeSeen.Add(smokeTrack.TargetKey);
                    // The live session object, or the take during playback, is passed as the
                    // effect's source alongside the frame at the playhead.
                    smoke.Advance(_playhead, DriveFrameAt(smokeTrack), smokeTake, smokeLive ? (object)_driveSession : smokeTake, smokeLive);
                }
                // Stale keys are collected first because removing from a Dictionary while
                // enumerating it throws.
                _driveSmokeRemove.Clear();
                foreach (KeyValuePair<string, DriveSmokeEffect> item in _driveSmoke)
                {
                    if (!_driveSmokeSeen.Contains(item.Key)) { _driveSmokeRemove.Add(item.Key); }
                }
                foreach (string key in _driveSmokeRemove)
                {
                    _driveSmoke[key].Dispose();
                    _driveSmoke.Remove(key);
                }
            }
            catch (Exception error)
            {
                // Clearing first and then setting the flag leaves the flag true, since
                // ClearDriveSmoke itself resets it to false.
                ClearDriveSmoke();
                _driveSmokeFailed = true;
                DemoWarn("Tire smoke unavailable; driving continues: " + error);
            }
        }

        private void EnsureDriveSmokeMaterial()
        {
            // Built once and shared by every effect until ClearDriveSmoke destroys it.
            if (_driveSmokeMaterial != null) { return; }
            Shader shader = null;
            // The first shader that is both found and supported on this device wins, in the listed
            // order.
            foreach (string name in new[] { "Particles/Standard Surface", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit" })
            {
                Shader candidate = Shader.Find(name);
                if (candidate != null && candidate.isSupported) { shader = candidate; break; }
            }
            // This exception lands in UpdateDriveSmoke's catch, which disables smoke instead of
            // breaking driving.
            if (shader == null) { throw new InvalidOperationException("No supported alpha-blended particle shader is loaded."); }
            // A 128×128 texture with mipmaps; 16384 below is 128 × 128 pixels.
            _driveSmokeTexture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "SPTVFX Soft Tire Smoke" };
            _driveSmokeTexture.wrapMode = TextureWrapMode.Clamp;
            _driveSmokeTexture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[16384];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Each pixel is mapped to -1..1 on both axes (x = 0 gives -1, x = 127 gives
                    // 1); colour stays white and only alpha comes from SpriteAlpha, so tinting
                    // happens in the material.
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, DriveSmokeData.SpriteAlpha((float)x * 2f / 127f - 1f, (float)y * 2f / 127f - 1f));
                }
            }
            _driveSmokeTexture.SetPixels(pixels);
            // Applying with mipmap update and makeNoLongerReadable builds the mip chain and frees
            // the CPU-side pixel copy.
            _driveSmokeTexture.Apply(true, true);
            // Queue 3000 is Unity's Transparent queue, so smoke draws after opaque geometry.
            _driveSmokeMaterial = new Material(shader) { name = "SPTVFX Tire Smoke", mainTexture = _driveSmokeTexture, renderQueue = 3000 };
            // The candidate shaders expose different properties, so each one is set only if
            // present; together they give SrcAlpha/OneMinusSrcAlpha blending, no depth writes, no
            // metal or gloss, and soft-particle fading.
            if (_driveSmokeMaterial.HasProperty("_Color")) { _driveSmokeMaterial.SetColor("_Color", Color.white); }
            if (_driveSmokeMaterial.HasProperty("_TintColor")) { _driveSmokeMaterial.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)); }
            if (_driveSmokeMaterial.HasProperty("_Mode")) { _driveSmokeMaterial.SetFloat("_Mode", 2f); }
            if (_driveSmokeMaterial.HasProperty("_SrcBlend")) { _driveSmokeMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); }
            if (_driveSmokeMaterial.HasProperty("_DstBlend")) { _driveSmokeMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha); }
            if (_driveSmokeMaterial.HasProperty("_ZWrite")) { _driveSmokeMaterial.SetInt("_ZWrite", 0); }
            if (_driveSmokeMaterial.HasProperty("_Metallic")) { _driveSmokeMaterial.SetFloat("_Metallic", 0f); }
            if (_driveSmokeMaterial.HasProperty("_Glossiness")) { _driveSmokeMaterial.SetFloat("_Glossiness", 0f); }
            if (_driveSmokeMaterial.HasProperty("_SoftParticlesEnabled")) { _driveSmokeMaterial.SetFloat("_SoftParticlesEnabled", 1f); }
            if (_driveSmokeMaterial.HasProperty("_InvFade")) { _driveSmokeMaterial.SetFloat("_InvFade", 1.25f); }
            _driveSmokeMaterial.SetVector("_SoftParticleFadeParams", new Vector4(0f, 1.25f, 0f, 0f));
            _driveSmokeMaterial.EnableKeyword("SOFTPARTICLES_ON");
            _driveSmokeMaterial.SetOverrideTag("RenderType", "Transparent");
            _driveSmokeMaterial.EnableKeyword("_ALPHABLEND_ON");
            _driveSmokeMaterial.DisableKeyword("_ALPHATEST_ON");
            _driveSmokeMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            _driveSmokeMaterial.DisableKeyword("_EMISSION");
            // Applies the current scene lighting right away so the first frame of smoke is not
            // drawn at full white.
            UpdateDriveSmokeLighting();
            DemoLog("Tire smoke ready | shader=" + shader.name + " | contact/slip emitters; max " + 4 * 160 + " particles per vehicle");
        }

        private void UpdateDriveSmokeLighting()
        {
            // The Standard Surface particle shader is lit by the scene itself; only the unlit
            // fallbacks need the light colour written into the material.
            if (_driveSmokeMaterial == null || _driveSmokeMaterial.shader.name == "Particles/Standard Surface") { return; }
            // Prefers the TOD_Sky ambient colour and sun when that singleton exists, otherwise
            // Unity's RenderSettings ambient and sun.
            TOD_Sky sky = MonoBehaviourSingleton<TOD_Sky>.Instantiated ? MonoBehaviourSingleton<TOD_Sky>.Instance : null;
            Color ambient = sky != null ? sky.AmbientColor : RenderSettings.ambientLight * RenderSettings.ambientIntensity;
            Light sun = sky != null ? sky.LightObject : RenderSettings.sun;
            Color direct = sun != null && sun.isActiveAndEnabled ? sun.color * sun.intensity : Color.black;
            Color lighting = DriveSmokeData.FallbackLighting(ambient, direct);
            // The RGB is halved to match the 0.5 grey base _TintColor set at creation, keeping
            // alpha at 0.5.
            if (_driveSmokeMaterial.HasProperty("_TintColor")) { _driveSmokeMaterial.SetColor("_TintColor", new Color(lighting.r * 0.5f, lighting.g * 0.5f, lighting.b * 0.5f, 0.5f)); }
            if (_driveSmokeMaterial.HasProperty("_Color")) { _driveSmokeMaterial.SetColor("_Color", lighting); }
        }

        private void ClearDriveSmoke()
        {
            foreach (DriveSmokeEffect smoke in _driveSmoke.Values) { smoke.Dispose(); }
            _driveSmoke.Clear();
            _driveSmokeSeen.Clear();
            _driveSmokeRemove.Clear();
            // Destroying the material and texture makes the next EnsureDriveSmokeMaterial rebuild
            // them from scratch.
            if (_driveSmokeMaterial != null) { Destroy(_driveSmokeMaterial); }
            if (_driveSmokeTexture != null) { Destroy(_driveSmokeTexture); }
            _driveSmokeMaterial = null;
            _driveSmokeTexture = null;
            _driveSmokeFailed = false;
        }

        /// <summary>
        /// Returns true only if the overlay was open, which lets the dropdown button act as a
        /// toggle.
        /// </summary>
        private bool CloseDriveSoundMenu()
        {
            if (_driveSoundOverlay == null || !_driveSoundOverlay.gameObject.activeSelf) { return false; }
            GameObject selected = EventSystem.current?.currentSelectedGameObject;
            // Clears the EventSystem selection when it sits inside the overlay so focus is not
            // left on a hidden control.
            if (selected != null && selected.transform.IsChildOf(_driveSoundOverlay)) { EventSystem.current.SetSelectedGameObject(null); }
            _driveSoundOverlay.gameObject.SetActive(false);
            return true;
        }

        private void BuildDriveSoundMenu(RectTransform panel)
        {
            Button button = Button(panel, "Sound set", 0f, 0f, 474f, BoneCamRowHeight,
                delegate
                {
                    // A click while open just closes the menu; otherwise the material menu is
                    // closed first so only one dropdown shows.
                    if (CloseDriveSoundMenu()) { return; }
                    CloseDriveMaterialMenu();
                    _driveSoundOverlay.gameObject.SetActive(true);
                    // Moving the overlay to last sibling draws it above the rest of the setup
                    // window.
                    _driveSoundOverlay.SetAsLastSibling();
                }, false, false);
            DecorateReplayButton(button, EditorIcon.DropDown, false, true);
            TextMeshProUGUI caption = button.GetComponentInChildren<TextMeshProUGUI>();
            caption.alignment = TextAlignmentOptions.Left; caption.margin = new Vector4(12f, 0f, 36f, 0f);
            _driveSetupRefresh.Add(delegate { caption.text = "Sound: " + DriveRes2Data.Name(VehicleSetupSession.Track.Drive.Audio.DriveSound); });
            // The overlay covers the whole setup window with a clear, clickable backdrop, so a
            // click anywhere outside the menu closes it.
            _driveSoundOverlay = StretchChild("Engine sound dropdown", _driveSetupWindow, 0f, 0f, 0f, 0f);
            Image backdrop = Image(_driveSoundOverlay, Color.clear);
            Button close = _driveSoundOverlay.gameObject.AddComponent<Button>();
            close.targetGraphic = backdrop;
            close.transition = Selectable.Transition.None;
            close.onClick.AddListener(delegate { CloseDriveSoundMenu(); });
            RectTransform menu = Top("Sound sets", _driveSoundOverlay, WorkspaceInspectorInset, 273f, 474f, 229f);
            Image(menu, EditorPanel);
            DemoDriveSound[] choices = new[] { DemoDriveSound.Auto, DemoDriveSound.Res2ItalianV8, DemoDriveSound.Res2GermanI6, DemoDriveSound.Res2GermanI4, DemoDriveSound.Res2ClassicV8, DemoDriveSound.Res2Rotary, DemoDriveSound.Res2GermanI6Alternate };
            for (int i = 0; i < choices.Length; i++)
            {
                DemoDriveSound choice = choices[i];
                // Rows sit at 31 px steps from 6 px; the seventh ends at 6 + 186 + 29 = 221,
                // inside the 229 px menu. Choosing closes the menu before applying the edit.
                Button row = Button(menu, DriveRes2Data.Name(choice), 6f, 6f + i * 31f, 462f, 29f, delegate { CloseDriveSoundMenu(); EditDriveSetup(d => d.Audio.DriveSound = choice); }, false, false);
                TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(); label.alignment = TextAlignmentOptions.Left; label.margin = new Vector4(10f, 0f, 10f, 0f);
                // Highlights the row whose sound set is currently stored on the session track.
                _driveSetupRefresh.Add(delegate { row.image.color = VehicleSetupSession.Track.Drive.Audio.DriveSound == choice ? new Color(0.13f, 0.28f, 0.2f) : EditorControl; });
            }
            _driveSoundOverlay.gameObject.SetActive(false);
        }

        private void BuildDriveTakeList()
        {
            RectTransform frame = Top("Recorded takes", _driveMain, WorkspaceInspectorInset, 0f, 504f, 114f);
            Image(frame, EditorControl);
            // RectMask2D clips rows to the 114 px frame, which also serves as the scroll viewport.
            frame.gameObject.AddComponent<RectMask2D>();
            _driveTakeContent = Top("Takes", frame, 0f, 0f, 488f, 114f);
            // A top-left pivot at zero makes the content grow downward from the frame's top edge
            // as rows are added.
            _driveTakeContent.pivot = new Vector2(0f, 1f);
            _driveTakeContent.anchoredPosition = Vector2.zero;
            ScrollRect scroll = frame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = frame;
            scroll.content = _driveTakeContent;
            scroll.horizontal = false;
            scroll.inertia = false;
            scroll.scrollSensitivity = 38f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            VehicleScrollbar(frame, scroll);
            _driveTakeEmpty = Text("Empty takes", frame, "Recorded takes will appear here.", 12, FontStyle.Normal, Muted, 12f, 12f, 480f, 34f);
            // Loads the chosen take by its index in the chosen track's take list; nothing happens
            // when no track is chosen.
            _driveLoadTake = Button(_driveMain, "LOAD TAKE", WorkspaceInspectorInset, 122f, 504f, 32f, delegate { if (_driveChosenTrack != null) { LoadDriveTake(_driveChosenTrack, _driveChosenTrack.Drive.Takes.IndexOf(_driveChosenTake)); } });
        }

        private void RefreshDriveTakeList()
        {
            if (_driveTakeContent == null) { return; }
            // Two parallel lists flatten every take of every manual track, so index i in each
            // describes the same row.
            _driveTakeTracks.Clear(); _driveTakeValues.Clear();
            if (_project?.Tracks != null)
            {
                foreach (DemoTimelineTrack track in _project.Tracks.Where(DriveData.IsManual))
                {
                    foreach (DemoDriveTake take in track.Drive.Takes)
                    {
                        _driveTakeTracks.Add(track);
                        _driveTakeValues.Add(take);
                    }
                }
            }
            // When the chosen take no longer exists, selection falls back to the replay track or
            // the first listed track, then to its loaded take or its first take.
            if (!_driveTakeValues.Contains(_driveChosenTake))
            {
                _driveChosenTrack = DriverReplayTrack() ?? _driveTakeTracks.FirstOrDefault();
                _driveChosenTake = _driveChosenTrack?.Drive.Take ?? _driveChosenTrack?.Drive.Takes.FirstOrDefault();
            }
            for (int i = 0; i < _driveTakeValues.Count; i++)
            {
                // Row buttons are created only when the list grows past the pool and are reused
                // afterwards.
                if (i >= _driveTakeRows.Count)
                {
                    int slot = i;
                    Button row = Button(_driveTakeContent, "", 0f, i * 38f, 488f, WorkspaceRowHeight,
                        delegate
                        {
                            // Pooled rows outlive shrinking lists, so a click on a slot past the
                            // current count is ignored.
                            if (slot >= _driveTakeValues.Count) { return; }
                            _driveChosenTrack = _driveTakeTracks[slot];
                            _driveChosenTake = _driveTakeValues[slot];
                            RefreshDriveWindow();
                        }, false, false);
                    TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
                    label.richText = false; label.fontSize = 12f; label.alignment = TextAlignmentOptions.Left;
                    label.margin = new Vector4(10f, 0f, 10f, 0f); label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Ellipsis;
                    _driveTakeRows.Add(row);
                }
                DemoTimelineTrack track = _driveTakeTracks[i];
                DemoDriveTake take = _driveTakeValues[i];
                Button button = _driveTakeRows[i];
                button.gameObject.SetActive(true);
                button.GetComponentInChildren<TextMeshProUGUI>().text = track.TargetName + " / " + take.Name
                    + "   " + take.StartTime.ToString("0.0") + "s – " + take.EndTime.ToString("0.0") + "s"
                    + (track.Enabled && ReferenceEquals(track.Drive.Take, take) ? "  · Loaded" : "");
                button.image.color = ReferenceEquals(take, _driveChosenTake) ? SPTVFXUITheme.Selected : EditorControl;
                // Rows and the load button are disabled while recording so the selection cannot
                // change mid-take.
                button.interactable = !DriveRecording;
            }
            // Pooled rows beyond the current count are hidden, not destroyed.
            for (int i = _driveTakeValues.Count; i < _driveTakeRows.Count; i++) { _driveTakeRows[i].gameObject.SetActive(false); }
            // Content height is 38 px per take but never below the 114 px frame, so scrolling only
            // starts with four or more takes.
            _driveTakeContent.sizeDelta = new Vector2(488f, Math.Max(114f, _driveTakeValues.Count * 38f));
            _driveTakeEmpty.gameObject.SetActive(_driveTakeValues.Count == 0);
            _driveLoadTake.interactable = _driveChosenTake != null && !DriveRecording;
        }
    }
}
