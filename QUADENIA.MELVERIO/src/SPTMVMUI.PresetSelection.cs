/*
 * Builds a scrollable preset picker inside the preset panel from the `.json` files in the preset
 * directory, and snapshots the current settings into a preset object. `RefreshPresetDropdown`
 * destroys any previous menu and rebuilds it each time it runs. It sets the label to the wanted
 * preset and gives every row a button that calls `SelectPreset`. `TogglePresetDropdown` shows or
 * hides that menu and raises it above its siblings, and `SelectPreset` hides it and writes the
 * choice into the label and status text. The methods share `_presetPanel`, `_presetDropdownLabel`,
 * `_presetDropdownMenu` and `_statusText`, and the toggle does nothing until a refresh has built
 * the menu. `CapturePreset` is separate: it copies visual settings (as JSON), the plugin's config
 * values and camera filters into a new `SPTVFXPreset`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using Object = System.Object;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole menu from disk on every call. An explicit `selectedPreset` decides
        /// which name the label shows; otherwise the current selection from `GetSelectedPresetName`
        /// is used.
        /// </summary>
        private void RefreshPresetDropdown(string selectedPreset = null)
        {
            // The panel and label are built elsewhere. Without them nothing is rebuilt, and any
            // existing menu is left as it is.
            if (_presetPanel == null || _presetDropdownLabel == null)
            {
                return;
            }

            if (_presetDropdownMenu != null)
            {
                // Unity's `Destroy` takes effect only at the end of the frame, so the old menu is
                // hidden first to keep it from showing alongside the new one for that frame.
                _presetDropdownMenu.SetActive(false);
                UnityEngine.Object.Destroy(_presetDropdownMenu);
                // The field is cleared so that, if the rebuild below stops early,
                // `TogglePresetDropdown` sees no menu instead of a destroyed object.
                _presetDropdownMenu = null;
            }

            var presetDirectory = GetPresetDirectory();
            // A missing directory gives an empty list instead of letting `GetFiles` throw.
            var presetFiles = Directory.Exists(presetDirectory)
                ? Directory.GetFiles(presetDirectory, "*.json", SearchOption.TopDirectoryOnly)
                : new string[0];
            // Sorting with `OrdinalIgnoreCase` gives a stable, case-blind row order that does not
            // depend on how the file system enumerates files.
            Array.Sort(presetFiles, StringComparer.OrdinalIgnoreCase);
            var presetNames = new List<string>();
            foreach (var presetFile in presetFiles)
            {
                // The row text is the bare file name, so `…/Night.json` becomes `Night`. Only the
                // top folder is searched, so presets in subfolders never appear.
                presetNames.Add(Path.GetFileNameWithoutExtension(presetFile));
            }

            if (presetNames.Count == 0)
            {
                // The placeholder keeps at least one row, so `presetNames[0]` below is always
                // valid. `SelectPreset` ignores this exact text.
                presetNames.Add("(no presets)");
            }

            // An empty string is treated the same as no argument and falls back to the stored
            // selection.
            var desiredPreset = !string.IsNullOrEmpty(selectedPreset) ? selectedPreset : GetSelectedPresetName();
            // If the wanted name matches no file, the label shows the first sorted name, or the
            // placeholder.
            var labelText = presetNames[0];
            foreach (var presetName in presetNames)
            {
                // Matching ignores case, and the label takes the file's own spelling. For example,
                // a wanted name `night` and a file `Night.json` give the label `Night`.
                if (!string.IsNullOrEmpty(desiredPreset) && string.Equals(presetName, desiredPreset, StringComparison.OrdinalIgnoreCase))
                {
                    labelText = presetName;
                    break;
                }
            }
            _presetDropdownLabel.text = labelText;

            // Each row takes 30 units, with 2 units of padding above and below. With 10 presets, 6
            // rows are visible, the viewport is 6·30+4 = 184 and the content is 10·30+4 = 304.
            // With 3 presets, both are 94 and nothing scrolls.
            var visibleRows = Mathf.Min(6, presetNames.Count);
            var viewportHeight = visibleRows * 30f + 4f;
            var contentHeight = presetNames.Count * 30f + 4f;
            // The menu is created as a child of the preset panel, so it moves with that panel. Its
            // height follows the number of visible rows.
            var menu = CreateTopRect("Preset Dropdown Menu", _presetPanel, 76f, 52f, 176f, viewportHeight);
            _presetDropdownMenu = menu.gameObject;
            AddImage(menu.gameObject, SPTVFXUITheme.Panel, true);

            // The viewport is inset 2 units on each side: 176−4 = 172 wide and `viewportHeight`−4
            // high.
            var viewport = CreateTopRect("Viewport", menu, 2f, 2f, 172f, viewportHeight - 4f);
            // A near-invisible image gives the viewport a Graphic, so it can receive pointer and
            // scroll-wheel events. `RectMask2D` then clips rows that lie outside the viewport.
            AddImage(viewport.gameObject, new Color(0f, 0f, 0f, 0.001f), true);
            viewport.gameObject.AddComponent<RectMask2D>();

            var scrollRect = viewport.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            // Vertical scrolling is enabled only when there are more rows than the six that fit in
            // the viewport.
            scrollRect.vertical = presetNames.Count > 6;
            scrollRect.inertia = true;
            scrollRect.scrollSensitivity = 24f;
            // Clamped movement stops the list from being dragged past its first or last row.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.viewport = viewport;

            // The content is anchored to the viewport's top edge and stretched across its width,
            // with a fixed height of `contentHeight`.
            var content = CreateRect("Preset Options", viewport,
                new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, contentHeight), Vector2.zero);
            // A top pivot with a zero position lines the first row up with the viewport's top.
            // `ScrollRect` then scrolls by moving this rect.
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            scrollRect.content = content;

            for (var i = 0; i < presetNames.Count; i++)
            {
                var presetName = presetNames[i];
                // Each listener captures a variable declared inside the loop body, so every button
                // selects its own name rather than whichever name the loop ended on.
                var closureName = presetName;
                // Row `i` starts at y = −(2 + 30·i): row 0 at −2, row 1 at −32. A 28-unit height
                // leaves a 2-unit gap between rows. The 168 width fits inside the 172-unit
                // viewport with 2 units to spare on each side.
                var item = CreateButton("Preset " + presetName, content, presetName,
                    new Vector2(2f, -(2f + i * 30f)), new Vector2(168f, 28f), SPTVFXUITheme.Control, false);
                item.onClick.AddListener(() => SelectPreset(closureName));
            }

            // The menu is always built hidden. It appears only through `TogglePresetDropdown`.
            _presetDropdownMenu.SetActive(false);
        }

        /// <summary>
        /// Flips the menu between shown and hidden. The menu has to be last among its siblings, and
        /// its panel raised, to draw on top.
        /// </summary>
        private void TogglePresetDropdown()
        {
            // No menu exists until `RefreshPresetDropdown` has run at least once.
            if (_presetDropdownMenu == null)
            {
                return;
            }

            var show = !_presetDropdownMenu.activeSelf;
            if (show)
            {
                // On opening, the whole preset panel moves to the end of its parent's children so
                // the menu is not covered by panels drawn after it.
                _presetPanel.SetAsLastSibling();
            }
            // Within the panel, the menu goes last so it draws over the panel's other controls.
            // This runs on close as well, which is harmless.
            _presetDropdownMenu.transform.SetAsLastSibling();
            _presetDropdownMenu.SetActive(show);
        }

        /// <summary>
        /// Called by each row's button. It only hides the menu and updates the label and status
        /// text; it reads no file and applies no settings.
        /// </summary>
        private void SelectPreset(string selected)
        {
            if (_presetDropdownMenu != null)
            {
                _presetDropdownMenu.SetActive(false);
            }

            // The placeholder row closes the menu but leaves the label and status text unchanged.
            if (selected == "(no presets)")
            {
                return;
            }

            // The label now holds the chosen name. `RefreshPresetDropdown` uses an explicit
            // `selectedPreset` argument ahead of `GetSelectedPresetName`.
            _presetDropdownLabel.text = selected;
            _statusText.text = "preset selected: " + selected;
        }

        /// <summary>
        /// Builds a new preset from the live values at the moment of the call, and stores no state.
        /// `VisualSettings` is serialized into a string by Json.NET, `CameraFilters` comes from
        /// `CameraFilterConfig.Capture`, and every other field is copied from the matching
        /// `MELVERIOPlugin` config entry's `Value`.
        /// </summary>
        private static SPTVFXPreset CapturePreset()
        {
            // Adding a field to `SPTVFXPreset` means adding its assignment here too, or saved
            // presets will carry that field's default value.
            return new SPTVFXPreset
            {
                VisualsJson = JsonConvert.SerializeObject(VisualSettings.Capture()),
                CameraMoveSpeed = MELVERIOPlugin.CameraMoveSpeed.Value,
                CameraFastMoveSpeed = MELVERIOPlugin.CameraFastMoveSpeed.Value,
                CameraLookSensitivity = MELVERIOPlugin.CameraLookSensitivity.Value,
                CameraHeightMovement = MELVERIOPlugin.CameraHeightMovement.Value,
                CameraRememberLastPosition = MELVERIOPlugin.CameraRememberLastPosition.Value,
                CameraUseSmoothing = MELVERIOPlugin.CameraUseSmoothing.Value,
                CameraMovementSmoothingAmt = MELVERIOPlugin.CameraMovementSmoothingAmt.Value,
                CameraRotationSmoothingAmt = MELVERIOPlugin.CameraRotationSmoothingAmt.Value,
                CameraUseFovZoom = MELVERIOPlugin.CameraUseFovZoom.Value,
                CameraDefaultFov = MELVERIOPlugin.CameraDefaultFov.Value,
                CameraMinFov = MELVERIOPlugin.CameraMinFov.Value,
                CameraMaxFov = MELVERIOPlugin.CameraMaxFov.Value,
                CameraFovZoomSpeed = MELVERIOPlugin.CameraFovZoomSpeed.Value,
                CameraFastFovZoomSpeed = MELVERIOPlugin.CameraFastFovZoomSpeed.Value,
                CameraUseFovSmoothing = MELVERIOPlugin.CameraUseFovSmoothing.Value,
                CameraFovSmoothingAmt = MELVERIOPlugin.CameraFovSmoothingAmt.Value,
                CameraResetFovOnDisable = MELVERIOPlugin.CameraResetFovOnDisable.Value,
                CameraAllowRoll = MELVERIOPlugin.CameraAllowRoll.Value,
                CameraRollSpeed = MELVERIOPlugin.CameraRollSpeed.Value,
                CameraNaturalRoll = MELVERIOPlugin.CameraNaturalRoll.Value,
                CameraNaturalRollAmount = MELVERIOPlugin.CameraNaturalRollAmount.Value,
                CameraDisableCulling = MELVERIOPlugin.CameraDisableCulling.Value,
                CameraShowKeyframeWindow = MELVERIOPlugin.CameraShowKeyframeWindow.Value,
                CameraHideKeyframeWindowDuringPlayback = MELVERIOPlugin.CameraHideKeyframeWindowDuringPlayback.Value,
                CameraCinematicFrame = MELVERIOPlugin.CameraCinematicFrame.Value,
                CameraCinematicAspectRatio = MELVERIOPlugin.CameraCinematicAspectRatio.Value,
                CameraCinematicFrameOpacity = MELVERIOPlugin.CameraCinematicFrameOpacity.Value,
                EnvironmentApplyTime = MELVERIOPlugin.EnvironmentApplyTime.Value,
                EnvironmentTimeHour = MELVERIOPlugin.EnvironmentTimeHour.Value,
                EnvironmentTimeMinute = MELVERIOPlugin.EnvironmentTimeMinute.Value,
                EnvironmentApplyWeather = MELVERIOPlugin.EnvironmentApplyWeather.Value,
                EnvironmentWeatherPreset = MELVERIOPlugin.EnvironmentWeatherPreset.Value,
                GlobalDisableFallDamage = MELVERIOPlugin.GlobalDisableFallDamage.Value,
                SmartDisableFallDamage = MELVERIOPlugin.SmartDisableFallDamage.Value,
                CharacterGodMode = MELVERIOPlugin.CharacterGodMode.Value,
                CharacterInfiniteStamina = MELVERIOPlugin.CharacterInfiniteStamina.Value,
                CharacterInfiniteAmmo = MELVERIOPlugin.CharacterInfiniteAmmo.Value,
                CharacterDisableWeaponMalfunctions = MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value,
                CharacterUseCustomFov = MELVERIOPlugin.CharacterUseCustomFov.Value,
                CharacterFov = MELVERIOPlugin.CharacterFov.Value,
                EnvironmentTimeScale = MELVERIOPlugin.EnvironmentTimeScale.Value,
                EnvironmentRaidTimeMultiplier = MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value,
                EnvironmentApplySkyAtmosphere = MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value,
                EnvironmentSkyRayleigh = MELVERIOPlugin.EnvironmentSkyRayleigh.Value,
                EnvironmentSkyMie = MELVERIOPlugin.EnvironmentSkyMie.Value,
                EnvironmentSkyBrightness = MELVERIOPlugin.EnvironmentSkyBrightness.Value,
                EnvironmentSkyScattering = MELVERIOPlugin.EnvironmentSkyScattering.Value,
                EnvironmentSkyContrast = MELVERIOPlugin.EnvironmentSkyContrast.Value,
                EnvironmentSkyDirectionality = MELVERIOPlugin.EnvironmentSkyDirectionality.Value,
                EnvironmentSkyFogginess = MELVERIOPlugin.EnvironmentSkyFogginess.Value,
                EnvironmentSkyFogHeightBias = MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value,
                EnvironmentSkyDayLengthMinutes = MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value,
                PostProcessingOverridePrismFx = MELVERIOPlugin.PostProcessingOverridePrismFx.Value,
                PostProcessingPrismFxWeight = MELVERIOPlugin.PostProcessingPrismFxWeight.Value,
                PostProcessingBloomIntensity = MELVERIOPlugin.PostProcessingBloomIntensity.Value,
                PostProcessingBloomThreshold = MELVERIOPlugin.PostProcessingBloomThreshold.Value,
                PostProcessingBloomSoftKnee = MELVERIOPlugin.PostProcessingBloomSoftKnee.Value,
                PostProcessingBloomDiffusion = MELVERIOPlugin.PostProcessingBloomDiffusion.Value,
                PostProcessingBloomAnamorphicRatio = MELVERIOPlugin.PostProcessingBloomAnamorphicRatio.Value,
                PostProcessingBloomClamp = MELVERIOPlugin.PostProcessingBloomClamp.Value,
                PostProcessingBloomColorR = MELVERIOPlugin.PostProcessingBloomColorR.Value,
                PostProcessingBloomColorG = MELVERIOPlugin.PostProcessingBloomColorG.Value,
                PostProcessingBloomColorB = MELVERIOPlugin.PostProcessingBloomColorB.Value,
                PostProcessingBloomFastMode = MELVERIOPlugin.PostProcessingBloomFastMode.Value,
                PostProcessingBloomScreenBlend = MELVERIOPlugin.PostProcessingBloomScreenBlend.Value,
                PostProcessingBloomSeparableBlur = MELVERIOPlugin.PostProcessingBloomSeparableBlur.Value,
                PostProcessingBloomStability = MELVERIOPlugin.PostProcessingBloomStability.Value,
                PostProcessingBloomDownsample = MELVERIOPlugin.PostProcessingBloomDownsample.Value,
                PostProcessingBloomBlurPasses = MELVERIOPlugin.PostProcessingBloomBlurPasses.Value,
                PostProcessingVignette = MELVERIOPlugin.PostProcessingVignette.Value,
                PostProcessingVignetteIntensity = MELVERIOPlugin.PostProcessingVignetteIntensity.Value,
                PostProcessingVignetteSmoothness = MELVERIOPlugin.PostProcessingVignetteSmoothness.Value,
                PostProcessingVignetteRoundness = MELVERIOPlugin.PostProcessingVignetteRoundness.Value,
                PostProcessingLensDirt = MELVERIOPlugin.PostProcessingLensDirt.Value,
                PostProcessingLensDirtIntensity = MELVERIOPlugin.PostProcessingLensDirtIntensity.Value,
                PostProcessingExposure = MELVERIOPlugin.PostProcessingExposure.Value,
                PostProcessingExposureAmount = MELVERIOPlugin.PostProcessingExposureAmount.Value,
                PostProcessingExposureAuto = MELVERIOPlugin.PostProcessingExposureAuto.Value,
                PostProcessingExposureLowerLimit = MELVERIOPlugin.PostProcessingExposureLowerLimit.Value,
                PostProcessingExposureUpperLimit = MELVERIOPlugin.PostProcessingExposureUpperLimit.Value,
                PostProcessingExposureSpeed = MELVERIOPlugin.PostProcessingExposureSpeed.Value,
                PostProcessingNoise = MELVERIOPlugin.PostProcessingNoise.Value,
                PostProcessingNoiseScale = MELVERIOPlugin.PostProcessingNoiseScale.Value,
                PostProcessingNoiseIntensity = MELVERIOPlugin.PostProcessingNoiseIntensity.Value,
                PostProcessingChromaticAberration = MELVERIOPlugin.PostProcessingChromaticAberration.Value,
                PostProcessingChromaticIntensity = MELVERIOPlugin.PostProcessingChromaticIntensity.Value,
                PostProcessingChromaticStart = MELVERIOPlugin.PostProcessingChromaticStart.Value,
                PostProcessingChromaticEnd = MELVERIOPlugin.PostProcessingChromaticEnd.Value,
                PostProcessingChromaticBlur = MELVERIOPlugin.PostProcessingChromaticBlur.Value,
                PostProcessingChromaticBlurWidth = MELVERIOPlugin.PostProcessingChromaticBlurWidth.Value,
                PostProcessingGamma = MELVERIOPlugin.PostProcessingGamma.Value,
                PostProcessingGammaValue = MELVERIOPlugin.PostProcessingGammaValue.Value,
                PostProcessingSharpen = MELVERIOPlugin.PostProcessingSharpen.Value,
                PostProcessingSharpenAmount = MELVERIOPlugin.PostProcessingSharpenAmount.Value,
                PostProcessingDepthOfField = MELVERIOPlugin.PostProcessingDepthOfField.Value,
                PostProcessingDofFocusPoint = MELVERIOPlugin.PostProcessingDofFocusPoint.Value,
                PostProcessingDofFocusDistance = MELVERIOPlugin.PostProcessingDofFocusDistance.Value,
                PostProcessingDofRadius = MELVERIOPlugin.PostProcessingDofRadius.Value,
                PostProcessingDofBokehFactor = MELVERIOPlugin.PostProcessingDofBokehFactor.Value,
                PostProcessingDofNearBlur = MELVERIOPlugin.PostProcessingDofNearBlur.Value,
                PostProcessingDofNearDistance = MELVERIOPlugin.PostProcessingDofNearDistance.Value,
                PostProcessingDofBlurSkybox = MELVERIOPlugin.PostProcessingDofBlurSkybox.Value,
                PostProcessingPrismFog = MELVERIOPlugin.PostProcessingPrismFog.Value,
                PostProcessingPrismFogSkybox = MELVERIOPlugin.PostProcessingPrismFogSkybox.Value,
                PostProcessingPrismFogIntensity = MELVERIOPlugin.PostProcessingPrismFogIntensity.Value,
                PostProcessingPrismFogStart = MELVERIOPlugin.PostProcessingPrismFogStart.Value,
                PostProcessingPrismFogDistance = MELVERIOPlugin.PostProcessingPrismFogDistance.Value,
                PostProcessingPrismFogHeight = MELVERIOPlugin.PostProcessingPrismFogHeight.Value,
                PostProcessingPrismFogColorR = MELVERIOPlugin.PostProcessingPrismFogColorR.Value,
                PostProcessingPrismFogColorG = MELVERIOPlugin.PostProcessingPrismFogColorG.Value,
                PostProcessingPrismFogColorB = MELVERIOPlugin.PostProcessingPrismFogColorB.Value,
                PostProcessingPrismFogEndColorR = MELVERIOPlugin.PostProcessingPrismFogEndColorR.Value,
                PostProcessingPrismFogEndColorG = MELVERIOPlugin.PostProcessingPrismFogEndColorG.Value,
                PostProcessingPrismFogEndColorB = MELVERIOPlugin.PostProcessingPrismFogEndColorB.Value,
                PostProcessingAmbientObscurance = MELVERIOPlugin.PostProcessingAmbientObscurance.Value,
                PostProcessingAoIntensity = MELVERIOPlugin.PostProcessingAoIntensity.Value,
                PostProcessingAoMinIntensity = MELVERIOPlugin.PostProcessingAoMinIntensity.Value,
                PostProcessingAoRadius = MELVERIOPlugin.PostProcessingAoRadius.Value,
                PostProcessingAoBias = MELVERIOPlugin.PostProcessingAoBias.Value,
                PostProcessingAoDownsample = MELVERIOPlugin.PostProcessingAoDownsample.Value,
                PostProcessingAoBlurIterations = MELVERIOPlugin.PostProcessingAoBlurIterations.Value,
                PostProcessingAoLightingContribution = MELVERIOPlugin.PostProcessingAoLightingContribution.Value,
                PostProcessingMotionBlur = MELVERIOPlugin.PostProcessingMotionBlur.Value,
                PostProcessingMotionBlurShutterAngle = MELVERIOPlugin.PostProcessingMotionBlurShutterAngle.Value,
                PostProcessingMotionBlurSamples = MELVERIOPlugin.PostProcessingMotionBlurSamples.Value,
                CameraFilters = CameraFilterConfig.Capture(),
                DebugOverlayEnabled = MELVERIOPlugin.DebugOverlayEnabled.Value,
                DebugShowWorldPosition = MELVERIOPlugin.DebugShowWorldPosition.Value,
                DebugShowAiCount = MELVERIOPlugin.DebugShowAiCount.Value,
                DebugShowRaidInfo = MELVERIOPlugin.DebugShowRaidInfo.Value,
                DebugShowCameraInfo = MELVERIOPlugin.DebugShowCameraInfo.Value,
                DebugShowLookTarget = MELVERIOPlugin.DebugShowLookTarget.Value
            };
        }
    }
}
