/*
 * Builds the settings pages for lens, roll, keyframes, world time, weather, atmosphere, gameplay
 * and actors, each one only once. Each Ensure method returns at once when its content field is
 * already set. Otherwise it creates a tab root and lays out one full-width column of 1120 or two
 * columns of 548. It fills cards with toggles, sliders and buttons whose callbacks write straight
 * to MELVERIOPlugin config entries, then hands the columns to FinishColumns. Some text and button
 * objects are kept in fields so the Refresh methods can update them later; those methods check for
 * null because the page may not exist yet.
 */
using System;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// The null check on _lensContent makes every call after the first a no-op, so repeated
        /// calls never add a second set of controls.
        /// </summary>
        private void EnsureLensContent()
        {
            if (_lensContent != null)
            {
                return;
            }

            GameObject lensContentObject;
            RectTransform root = CreateScrollableCameraTabRoot("Lens Controls", 400, out lensContentObject);
            // Storing the content object here is what the guard above tests.
            _lensContent = lensContentObject;
            // The left column starts at x 0 and the right one at x 572, both 548 wide, so there is
            // a 24-unit gap between them. Together they span the same 1120 used by single-column
            // pages. The last argument is the starting top, which the roll page later sets from
            // earlier columns.
            UiColumn columnObj = new UiColumn(this, root, 0, 548, 0);
            UiColumn functionsColumnObj = new UiColumn(this, root, 572, 548, 0);
            UiSection zoomSection = columnObj.Card("Zoom", "Scroll to change field of view.");
            // Each toggle and slider callback writes the new value straight to its config entry.
            // The initial control value is read from that entry, so the page opens showing the
            // current settings.
            Toggle useFovZoomToggle = zoomSection.Toggle("fov zoom", MELVERIOPlugin.CameraUseFovZoom.Value, delegate(bool value)
            {
                MELVERIOPlugin.CameraUseFovZoom.Value = value;
            });
            AttachTooltip(useFovZoomToggle.gameObject, "Allows the mousewheel to zoom the freecam by changing camera FOV while freecam is active.");
            // The slider arguments are label, minimum, maximum, step and initial value; here the
            // FOV can range from 1 to 120 in steps of 0.1.
            CanvasGroup defaultFovControls = zoomSection.Slider("default fov", 1f, 120f, 0.1f, MELVERIOPlugin.CameraDefaultFov.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraDefaultFov.Value = value;
            });
            AttachTooltip(defaultFovControls.gameObject, "The normal FOV used by the freecam before zooming in or out.");
            CanvasGroup minFovControls = zoomSection.Slider("minimum fov", 1f, 120f, 0.1f, MELVERIOPlugin.CameraMinFov.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraMinFov.Value = value;
            });
            AttachTooltip(minFovControls.gameObject, "The lowest FOV the mousewheel zoom can reach. Lower values create a stronger zoom-in effect.");
            CanvasGroup maxFovControls = zoomSection.Slider("maximum fov", 1f, 120f, 0.1f, MELVERIOPlugin.CameraMaxFov.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraMaxFov.Value = value;
            });
            AttachTooltip(maxFovControls.gameObject, "The highest FOV the mousewheel zoom can reach. Higher values create a wider zoom-out effect.");
            CanvasGroup scrollZoomControls = zoomSection.Slider("scroll zoom speed", 0.01f, 100f, 0.1f, MELVERIOPlugin.CameraFovZoomSpeed.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraFovZoomSpeed.Value = value;
            });
            AttachTooltip(scrollZoomControls.gameObject, "Controls how quickly the FOV changes when scrolling normally.");
            CanvasGroup shiftZoomControls = zoomSection.Slider("shift scroll zoom", 0.01f, 250f, 0.1f, MELVERIOPlugin.CameraFastFovZoomSpeed.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraFastFovZoomSpeed.Value = value;
            });
            AttachTooltip(shiftZoomControls.gameObject, "Controls how quickly the FOV changes when holding Shift while scrolling.");
            // Grouping the five zoom sliders lets the one FOV zoom toggle enable or disable them
            // all together.
            CanvasGroup[] zoomDependents = new CanvasGroup[] { defaultFovControls, minFovControls, maxFovControls, scrollZoomControls, shiftZoomControls };
            // This listener is added after the toggle's own callback, so a click both stores the
            // value and updates the dependent sliders.
            useFovZoomToggle.onValueChanged.AddListener(delegate(bool value)
            {
                SetControlState(value, zoomDependents);
            });
            // Adding a listener does not fire it, so the initial enabled state is applied here
            // from the stored config value.
            SetControlState(MELVERIOPlugin.CameraUseFovZoom.Value, zoomDependents);

            // An empty description string gives the card a title only.
            UiSection zoomSmoothingSection = functionsColumnObj.Card("Zoom smoothing", "");
            Toggle useFovSmoothingToggle = zoomSmoothingSection.Toggle("fov smoothing", MELVERIOPlugin.CameraUseFovSmoothing.Value, delegate(bool value)
            {
                MELVERIOPlugin.CameraUseFovSmoothing.Value = value;
            });
            AttachTooltip(useFovSmoothingToggle.gameObject, "Smooths FOV changes so zooming eases instead of snapping instantly.");
            CanvasGroup smoothingAmount = zoomSmoothingSection.Slider("smoothing amount", 0.1f, 25f, 0.1f, MELVERIOPlugin.CameraFovSmoothingAmt.Value, delegate(float value)
            {
                MELVERIOPlugin.CameraFovSmoothingAmt.Value = value;
            });
            AttachTooltip(smoothingAmount.gameObject, "Controls the strength of FOV smoothing. Higher values make zoom changes feel slower and more dampened.");
            // SetControlState is called here with a single group, elsewhere with two groups or an
            // array, so it accepts any number of groups.
            useFovSmoothingToggle.onValueChanged.AddListener(delegate(bool value)
            {
                SetControlState(value, smoothingAmount);
            });

            SetControlState(MELVERIOPlugin.CameraUseFovSmoothing.Value, smoothingAmount);
            UiSection exitSection = functionsColumnObj.Card("Exit", "Restore field of view after freecam.");
            Toggle resetFovToggle = exitSection.Toggle("reset fov on disable", MELVERIOPlugin.CameraResetFovOnDisable.Value, delegate(bool value)
            {
                MELVERIOPlugin.CameraResetFovOnDisable.Value = value;
            });
            AttachTooltip(resetFovToggle.gameObject, "Restores the camera's default FOV when freecam is disabled. Only affects freecam FOV changes.");

            // Every column on the page is passed to FinishColumns together with the scroll root.
            FinishColumns(root, columnObj, functionsColumnObj);
        }

        /// <summary>
        /// Uses the same build-once pattern as the lens page; the roll controls have no tooltips.
        /// </summary>
        private void EnsureRollContent()
        {
            if (_rollContent != null)
            {
                return;
            }

            GameObject rollContentObject;
            RectTransform root = CreateScrollableCameraTabRoot("Roll Controls", 326, out rollContentObject);
            _rollContent = rollContentObject;
            UiColumn columnObj = new UiColumn(this, root, 0, 548, 0);
            UiColumn functionsColumnObj = new UiColumn(this, root, 572, 548, 0);

            UiSection manualSection = columnObj.Card("Manual Roll", "Rotate the camera with the roll keys.");
            Toggle manualRoll = manualSection.Toggle("manual roll", MELVERIOPlugin.CameraAllowRoll.Value, delegate(bool value) { MELVERIOPlugin.CameraAllowRoll.Value = value; });
            CanvasGroup speed = manualSection.Slider("roll speed", 1f, 180f, 0.1f, MELVERIOPlugin.CameraRollSpeed.Value, delegate(float value) { MELVERIOPlugin.CameraRollSpeed.Value = value; });
            // The roll speed slider is usable only while manual roll is on, and is synced now and
            // on each toggle change.
            manualRoll.onValueChanged.AddListener(delegate(bool value) { SetControlState(value, speed); });
            SetControlState(MELVERIOPlugin.CameraAllowRoll.Value, speed);

            UiSection reactiveSection = functionsColumnObj.Card("Reactive Roll", "Roll follows mouse movement.");
            Toggle natural = reactiveSection.Toggle("natural roll", MELVERIOPlugin.CameraNaturalRoll.Value, delegate(bool value) { MELVERIOPlugin.CameraNaturalRoll.Value = value; });
            CanvasGroup naturalAmount = reactiveSection.Slider("natural roll amount", 0f, 25f, 0.1f, MELVERIOPlugin.CameraNaturalRollAmount.Value, delegate(float value) { MELVERIOPlugin.CameraNaturalRollAmount.Value = value; });
            // The natural roll amount slider can go down to 0, unlike the speed slider, whose
            // minimum is 1.
            natural.onValueChanged.AddListener(delegate(bool value) { SetControlState(value, naturalAmount); });
            SetControlState(MELVERIOPlugin.CameraNaturalRoll.Value, naturalAmount);

            // Both top columns are closed first so their Top values are final before the bottom
            // column is placed.
            columnObj.Close();
            functionsColumnObj.Close();
            // The full-width bottom column starts at the larger of the two Top values. For
            // example, tops of 200 and 260 give 260, so the shortcuts card clears the taller
            // column.
            UiColumn bottomColumn = new UiColumn(this, root, 0, 1120, Mathf.Max(columnObj.Top, functionsColumnObj.Top));
            UiSection shortcutsSection = bottomColumn.Card("Shortcuts", "");
            // The roll keys are fixed text. The reset key is read from config only when the page
            // is built, so this label keeps its first value because the page is never rebuilt.
            shortcutsSection.Info("Camera roll: Z / C");
            shortcutsSection.Info("Reset roll: " + MELVERIOPlugin.ResetCameraRoll.Value.ToString());
            FinishColumns(root, columnObj, functionsColumnObj, bottomColumn);
        }

        /// <summary>
        /// Single full-width column; the status line created below is kept in a field for
        /// RefreshKeyframeStatus.
        /// </summary>
        private void EnsureKeyframeContent()
        {
            if (_keyframeContent != null)
            {
                return;
            }

            GameObject content;
            RectTransform root = CreateScrollableCameraTabRoot("Keyframe Controls", 476, out content);
            _keyframeContent = content;
            UiColumn column = new UiColumn(this, root, 0, 1120, 0);
            UiSection timeline = column.Card("Camera paths", "");
            // Besides storing the setting, this toggle shows or hides the timeline status line.
            timeline.Toggle("enable keyframe window", MELVERIOPlugin.CameraShowKeyframeWindow.Value, delegate(bool value)
            {
                MELVERIOPlugin.CameraShowKeyframeWindow.Value = value;
                // The toggle is created before _keyframeStatusText is assigned on a later line, so
                // the callback checks for null.
                if (_keyframeStatusText != null)
                {
                    _keyframeStatusText.gameObject.SetActive(value);
                }
            });
            timeline.Toggle("hide editor during playback", MELVERIOPlugin.CameraHideKeyframeWindowDuringPlayback.Value, delegate(bool value)
            {
                MELVERIOPlugin.CameraHideKeyframeWindowDuringPlayback.Value = value;
            });
            // Reserves 24 units of height in the card; the value returned is used as the text's
            // top offset. The text sits at x 16 and is 1088 wide, leaving 16 on each side of 1120.
            float timelineTop = timeline.Reserve(24);
            // This placeholder wording is replaced by RefreshKeyframeStatus at the end of the
            // method.
            _keyframeStatusText = CreateText("Timeline", timeline.Card, "TIMELINE  0 keyframes  |  2.0s per segment", 11, FontStyle.Bold, AccentColor, TextAnchor.MiddleLeft, new Vector2(16, -timelineTop), new Vector2(1088, 24), false);
            // The status line starts hidden when the keyframe window setting is off, matching the
            // toggle.
            _keyframeStatusText.gameObject.SetActive(MELVERIOPlugin.CameraShowKeyframeWindow.Value);
            // Each tuple is label, background color and click action; 34 is the button height.
            timeline.Buttons(34, new ValueTuple<string, Color, Action>("ADD KEYFRAME", SPTVFXUITheme.Selected, delegate
            {
                // AddCurrentCamera reports success as a bool, and false is shown as "camera
                // unavailable".
                _statusText.text = SPTVFXKeyframeController.AddCurrentCamera() ? "keyframe captured" : "camera unavailable";
                RefreshKeyframeStatus();
            }), new ValueTuple<string, Color, Action>("PLAY", SPTVFXUITheme.Control, delegate
            {
                // A false result from Play is reported as needing at least two keyframes.
                _statusText.text = SPTVFXKeyframeController.Play() ? "keyframe playback started" : "capture at least two keyframes";
                RefreshKeyframeStatus();
            }), new ValueTuple<string, Color, Action>("STOP", SPTVFXUITheme.Control, delegate
            {
                // Each button action ends with RefreshKeyframeStatus so the count and
                // PLAYING/READY state follow the change.
                SPTVFXKeyframeController.Stop();
                _statusText.text = "keyframe playback stopped";
                RefreshKeyframeStatus();
            }), new ValueTuple<string, Color, Action>("CLEAR", new Color(0.24f, 0.055f, 0.05f, 1f), delegate
            {
                SPTVFXKeyframeController.Clear();
                _statusText.text = "keyframes cleared";
                RefreshKeyframeStatus();
            }));

            FinishColumns(root, column);
            // Replaces the placeholder with the real keyframe count now that the text exists.
            RefreshKeyframeStatus();
        }

        /// <summary>
        /// Does nothing until the keyframe page has created its status text. For example, with 3
        /// keyframes and no playback it shows "TIMELINE  3 keyframes  |  READY  |  standalone
        /// editor available in freecam".
        /// </summary>
        private void RefreshKeyframeStatus()
        {
            if (_keyframeStatusText != null)
            {
                _keyframeStatusText.text = "TIMELINE  " + SPTVFXKeyframeController.Count + " keyframes  |  " + (SPTVFXKeyframeController.IsPlaying ? "PLAYING" : "READY") + "  |  standalone editor available in freecam";
            }
        }

        /// <summary>
        /// Time controls are in the left column and speed sliders in the right, using the same
        /// build-once guard.
        /// </summary>
        private void EnsureWorldTimeContent()
        {
            if (_worldTimeContent != null)
            {
                return;
            }

            GameObject content;
            RectTransform root = CreateScrollableCameraTabRoot("World Time Controls", 360, out content);
            _worldTimeContent = content;
            UiColumn column = new UiColumn(this, root, 0, 548, 0);
            UiColumn speedColumn = new UiColumn(this, root, 572, 548, 0);
            UiSection timeSection = column.Card("Time", "");
            Toggle applyTime = timeSection.Toggle("apply time", MELVERIOPlugin.EnvironmentApplyTime.Value, delegate(bool value)
            {
                MELVERIOPlugin.EnvironmentApplyTime.Value = value;
            });
            AttachTooltip(applyTime.gameObject, "When enabled, SPTVFX applies the configured raid hour and minute.");
            // The slider steps by 1, and the callback rounds the float before storing it. For
            // example, 13.6 is stored as 14.
            CanvasGroup hour = timeSection.Slider("hour", 0f, 23f, 1f, MELVERIOPlugin.EnvironmentTimeHour.Value, delegate(float value)
            {
                MELVERIOPlugin.EnvironmentTimeHour.Value = Mathf.RoundToInt(value);
            }, true);
            CanvasGroup minute = timeSection.Slider("minute", 0f, 59f, 1f, MELVERIOPlugin.EnvironmentTimeMinute.Value, delegate(float value)
            {
                MELVERIOPlugin.EnvironmentTimeMinute.Value = Mathf.RoundToInt(value);
            }, true);
            AttachTooltip(hour.gameObject, "Raid hour override, using a 24-hour clock.");
            AttachTooltip(minute.gameObject, "Raid minute override.");
            // Buttons returns the created buttons in tuple order, so index 0 is APPLY TIME.
            Button[] timeButtons = timeSection.Buttons(38, new ValueTuple<string, Color, Action>("APPLY TIME", SPTVFXUITheme.Selected, delegate
            {
                bool wasEnabled = MELVERIOPlugin.EnvironmentApplyTime.Value;
                // The && short-circuits, so SetTimeOfDay is called only when the override is
                // enabled.
                bool applied = wasEnabled && MELVERIOEnvironmentController.SetTimeOfDay(MELVERIOPlugin.EnvironmentTimeHour.Value, MELVERIOPlugin.EnvironmentTimeMinute.Value);
                // There are three outcomes: override off; applied; or SetTimeOfDay returned false,
                // which is reported as being outside a raid.
                _statusText.text = !wasEnabled ? "time override is disabled" : applied ? "time settings applied" : "time unavailable outside a raid";
            }));
            AttachTooltip(timeButtons[0].gameObject, "Applies the configured time settings to the current raid.");
            // Only the hour and minute sliders are gated. APPLY TIME stays clickable and reports
            // the disabled state itself.
            applyTime.onValueChanged.AddListener(delegate(bool value)
            {
                SetControlState(value, hour, minute);
            });
            SetControlState(MELVERIOPlugin.EnvironmentApplyTime.Value, hour, minute);

            UiSection speedSection = speedColumn.Card("Speed", "Simulation and day/night speed.");
            // The two speed sliders are not gated by any toggle. Time scale is limited to 0.1 to
            // 1, while the raid clock multiplier goes up to 20.
            speedSection.Slider("time scale", 0.1f, 1f, 0.01f, MELVERIOPlugin.EnvironmentTimeScale.Value, delegate(float value) { MELVERIOPlugin.EnvironmentTimeScale.Value = value; });
            speedSection.Slider("raid time multiplier", 0.1f, 20f, 0.1f, MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value, delegate(float value) { MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value = value; });
            speedSection.Info("Time scale changes simulation speed. Raid time multiplier changes the clock.");

            FinishColumns(root, column, speedColumn);
        }

        /// <summary>
        /// Same once-only guard, but the page is built by BuildWeatherTiles instead of inline.
        /// </summary>
        private void EnsureWorldWeatherContent()
        {
            if (_worldWeatherContent == null)
            {
                BuildWeatherTiles();
            }
        }

        /// <summary>
        /// Both columns feed one set of sky values that a single toggle gates and a button pushes
        /// to the scene.
        /// </summary>
        private void EnsureWorldAtmosphereContent()
        {
            if (_worldAtmosphereContent != null)
            {
                return;
            }

            GameObject content;
            RectTransform root = CreateScrollableCameraTabRoot("World Atmosphere Controls", 480, out content);
            _worldAtmosphereContent = content;
            UiColumn column = new UiColumn(this, root, 0, 548, 0);
            UiColumn secondColumn = new UiColumn(this, root, 572, 548, 0);

            UiSection skySection = column.Card("Sky Scattering", "");
            // The toggle only arms or disarms the values; the status text tells the user that the
            // apply button is what pushes them.
            Toggle applySkyAtmosphere = skySection.Toggle("apply sky atmosphere", MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value, delegate(bool value)
            {
                MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value = value;
                _statusText.text = value ? "atmosphere settings armed; press apply" : "atmosphere settings disabled";
            });
            CanvasGroup rayleigh = skySection.Slider("rayleigh scattering", 0f, 5f, 0.01f, MELVERIOPlugin.EnvironmentSkyRayleigh.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyRayleigh.Value = value; });
            CanvasGroup mie = skySection.Slider("mie haze", 0f, 5f, 0.01f, MELVERIOPlugin.EnvironmentSkyMie.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyMie.Value = value; });
            CanvasGroup skyBrightness = skySection.Slider("sky brightness", 0f, 5f, 0.01f, MELVERIOPlugin.EnvironmentSkyBrightness.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyBrightness.Value = value; });
            CanvasGroup scatteringBrightness = skySection.Slider("scattering brightness", 0f, 5f, 0.01f, MELVERIOPlugin.EnvironmentSkyScattering.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyScattering.Value = value; });
            CanvasGroup contrast = skySection.Slider("sky contrast", 0f, 5f, 0.01f, MELVERIOPlugin.EnvironmentSkyContrast.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyContrast.Value = value; });
            // Sun haze focus uses a 0 to 1 range; the other sky sliders use 0 to 5.
            CanvasGroup directionality = skySection.Slider("sun haze focus", 0f, 1f, 0.01f, MELVERIOPlugin.EnvironmentSkyDirectionality.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyDirectionality.Value = value; });

            UiSection fogSection = secondColumn.Card("Fog and daylight", "");
            // Fogginess has a narrow range of 0 to 0.35 with a fine step of 0.005.
            CanvasGroup fogginess = fogSection.Slider("atmosphere fogginess", 0f, 0.35f, 0.005f, MELVERIOPlugin.EnvironmentSkyFogginess.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyFogginess.Value = value; });
            CanvasGroup fogHeight = fogSection.Slider("fog height bias", -1f, 1f, 0.01f, MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value = value; });
            // Day length runs from 1 to 1440 minutes in whole-minute steps.
            CanvasGroup dayLength = fogSection.Slider("day length minutes", 1f, 1440f, 1f, MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value, delegate(float value) { MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value = value; });
            fogSection.Info("Values adjust the map's default atmosphere. Disable to restore it.");
            Button[] atmosphereButtons = fogSection.Buttons(36, new ValueTuple<string, Color, Action>("APPLY ATMOSPHERE NOW", SPTVFXUITheme.Selected, delegate
            {
                // Whatever ApplyConfiguredAtmosphere returns, the status line shows the
                // controller's LastStatus text.
                _statusText.text = SPTVFXAtmosphereController.ApplyConfiguredAtmosphere(true) ? SPTVFXAtmosphereController.LastStatus : SPTVFXAtmosphereController.LastStatus;
            }));
            AttachTooltip(atmosphereButtons[0].gameObject, "Pushes the TOD/volumetric atmosphere values to the active raid scene immediately.");

            // The nine sliders span both columns, yet all are gated by the one toggle in the left
            // column.
            CanvasGroup[] skyControls = new CanvasGroup[] { rayleigh, mie, skyBrightness, scatteringBrightness, contrast, directionality, fogginess, fogHeight, dayLength };
            applySkyAtmosphere.onValueChanged.AddListener(delegate(bool value)
            {
                SetControlState(value, skyControls);
            });
            SetControlState(MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value, skyControls);
            FinishColumns(root, column, secondColumn);
        }

        /// <summary>
        /// Starts the spawn and refreshes the controls straight away, so they show whatever state
        /// SpawnOne has set by the time it returns its task. It refreshes again once the task
        /// completes. Being async void, callers cannot await it, and the button handlers just fire
        /// it.
        /// </summary>
        private async void SpawnManualBot(WildSpawnType role)
        {
            Task spawn = SPTVFXManualBots.SpawnOne(role);
            RefreshManualBotControls();
            await spawn;
            RefreshManualBotControls();
        }

        /// <summary>
        /// Both fields stay null until the gameplay page is built, so calls made before then change
        /// nothing. Each spawn button's interactable state follows CanSpawn, and null entries are
        /// skipped.
        /// </summary>
        private void RefreshManualBotControls()
        {
            if (_manualBotStatus != null)
            {
                _manualBotStatus.text = SPTVFXManualBots.Status;
            }
            if (_manualBotButtons != null)
            {
                foreach (Button button in _manualBotButtons)
                {
                    if (button != null)
                    {
                        button.interactable = SPTVFXManualBots.CanSpawn;
                    }
                }
            }
        }

        /// <summary>
        /// Single full-width column with a manual bot card and a locations card.
        /// </summary>
        private void EnsureGameplayContent()
        {
            if (_gameplayContent != null)
            {
                return;
            }

            GameObject content;
            RectTransform root = CreateScrollableCameraTabRoot("Gameplay Controls", 210, out content);
            _gameplayContent = content;
            UiColumn column = new UiColumn(this, root, 0, 1120, 0);
            UiSection spawnSection = column.Card("Manual bots", "");
            // This toggle only stores the setting; as its label says, it applies to the next raid.
            spawnSection.Toggle(
                "manual bots (next raid)",
                MELVERIOPlugin.ManualBots.Value,
                delegate (bool value) { MELVERIOPlugin.ManualBots.Value = value; });
            // Info returns the created text, which is kept so RefreshManualBotControls can
            // overwrite it with SPTVFXManualBots.Status.
            _manualBotStatus = spawnSection.Info("Start a new raid to use manual bots.");
            spawnSection.Info("Each click adds one normal-difficulty bot at a nearby map spawn point. Works from first person or freecam.");
            // The button array is kept so RefreshManualBotControls can enable or disable all three
            // buttons by CanSpawn. Each button passes a different WildSpawnType to SpawnManualBot.
            _manualBotButtons = spawnSection.Buttons(40,
                new ValueTuple<string, Color, Action>("SPAWN 1 SCAV", SPTVFXUITheme.Selected, delegate { SpawnManualBot(WildSpawnType.assault); }),
                new ValueTuple<string, Color, Action>("SPAWN 1 USEC", SPTVFXUITheme.Control, delegate { SpawnManualBot(WildSpawnType.pmcUSEC); }),
                new ValueTuple<string, Color, Action>("SPAWN 1 BEAR", SPTVFXUITheme.Control, delegate { SpawnManualBot(WildSpawnType.pmcBEAR); }));
            UiSection hotspotSection = column.Card("Locations", "");
            _mapStatusText = hotspotSection.Info("Waiting for raid.");
            _hotspotNameText = hotspotSection.Value("selected hotspot", "(none)");
            // The location buttons use method groups as their actions instead of inline delegates.
            hotspotSection.Buttons(40,
                new ValueTuple<string, Color, Action>("CHOOSE LOCATION", SPTVFXUITheme.Control, ChooseHotspot),
                new ValueTuple<string, Color, Action>("TELEPORT", SPTVFXUITheme.Selected, TeleportToSelectedHotspot));

            FinishColumns(root, column);
            // Fills the map status and hotspot texts right after they are created.
            RefreshRaidToolsUi();
        }

        /// <summary>
        /// Uses a non-scrollable root whose own GameObject marks the page as built; scrolling is
        /// provided by the inner actor list instead.
        /// </summary>
        private void EnsureActorsContent()
        {
            if (_actorsContent != null)
            {
                return;
            }

            RectTransform root = CreateCameraTabRoot("Actor Controls");
            _actorsContent = root.gameObject;
            UiColumn column = new UiColumn(this, root, 0, 1120, 0);
            UiSection actorsSection = column.Card("Actors", "");
            Color actorButton = SPTVFXUITheme.Control;
            // The order must match the button tuples below, because the loop pairs categories[i]
            // with categoryButtons[i].
            SPTVFXGameplayToolsController.ActorCategory[] categories =
            {
                SPTVFXGameplayToolsController.ActorCategory.Usec,
                SPTVFXGameplayToolsController.ActorCategory.Bear,
                SPTVFXGameplayToolsController.ActorCategory.Scav,
                SPTVFXGameplayToolsController.ActorCategory.Bosses
            };

            // The buttons are created with null actions; their click listeners are attached in the
            // loop.
            Button[] categoryButtons = actorsSection.Buttons(
                32,
                new ValueTuple<string, Color, Action>("USEC", actorButton, null),
                new ValueTuple<string, Color, Action>("BEAR", actorButton, null),
                new ValueTuple<string, Color, Action>("SCAV", actorButton, null),
                new ValueTuple<string, Color, Action>("BOSSES", actorButton, null));
            for (int button = 0; button < categories.Length; button++)
            {
                // Copying into a local declared inside the loop gives each listener its own
                // category. Capturing the loop counter would leave every listener sharing its
                // final value of 4.
                SPTVFXGameplayToolsController.ActorCategory category = categories[button];
                // Each category's button Image is stored by category so it can be looked up later.
                _actorCategoryBackgrounds[category] = categoryButtons[button].GetComponent<Image>();
                categoryButtons[button].onClick.AddListener(delegate
                {
                    // A click selects the category and rebuilds the list for it.
                    _actorCategory = category;
                    RefreshActorList();
                });
            }
            // Reserves 250 units in the card for the list viewport, which is placed 16 in and 1088
            // wide like the other full-width content.
            float listTop = actorsSection.Reserve(250);
            RectTransform listViewport = CreateTopRect("Actor Viewport", actorsSection.Card, 16, listTop, 1088, 250);
            AddImage(listViewport.gameObject, SPTVFXUITheme.Panel, true);
            // The Image added above gives the Mask its shape. With showMaskGraphic false, Unity
            // clips the rows to the viewport without drawing that image.
            listViewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            // The list scrolls vertically only, and Clamped movement stops the content at its ends
            // instead of letting it bounce.
            ScrollRect listScroller = listViewport.gameObject.AddComponent<ScrollRect>();
            listScroller.horizontal = false;
            listScroller.movementType = ScrollRect.MovementType.Clamped;
            listScroller.scrollSensitivity = 26;
            // The rows container is anchored across the top edge with its pivot at the top, so
            // increasing its height extends it downward inside the viewport.
            _actorListContent = CreateRect("Actor Rows", listViewport, new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, Vector2.zero);
            _actorListContent.pivot = new Vector2(0.5f, 1);
            _actorListContent.anchoredPosition = Vector2.zero;
            listScroller.viewport = listViewport;
            listScroller.content = _actorListContent;

            // Null is passed where the other pages pass their scroll root.
            FinishColumns(null, column);
            // Fills the list for the current _actorCategory once the viewport is ready.
            RefreshActorList();
        }
    }
}
