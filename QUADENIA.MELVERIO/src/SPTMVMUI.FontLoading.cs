/*
 * Turns a saved preset into live plugin settings, rebuilds the tabbed settings panels, shows or
 * hides the interface canvas, and provides the layout and font helpers the interface is built
 * with. A preset is pushed into the plugin's config entries field by field. Some fields are
 * clamped, and some fall back to a default when zero, so incomplete presets still produce usable
 * values. Panel rebuilds destroy every cached content object and then reopen whichever view was
 * showing. The interface font is resolved once and cached in static fields: OS font candidates are
 * tried in order, the first one found becomes a Unity Font, and that Font is turned into a dynamic
 * TextMeshPro SDF asset, with TMP's default asset as the last fallback.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// Camera filters are applied first, then visual settings, then every config entry. Several
        /// entries treat a zero or negative preset value as unset and write a fixed fallback
        /// instead, so a preset missing those fields still gets sensible values rather than zeros.
        /// Entries without such a check are copied as they are, including zero.
        /// </summary>
        private static void ApplyPreset(SPTVFXPreset preset)
        {
            CameraFilterConfig.Apply(preset.CameraFilters);

            // When VisualsJson is null or empty, visual settings are left as they are. A malformed
            // string makes DeserializeObject throw, which leaves this method before any of the
            // config entries below are assigned.
            if (!string.IsNullOrEmpty(preset.VisualsJson))
            {
                var visualPreset = JsonConvert.DeserializeObject<VisualPreset>(preset.VisualsJson);
                VisualSettings.Apply(visualPreset);
            }

            MELVERIOPlugin.CameraMoveSpeed.Value = preset.CameraMoveSpeed;
            MELVERIOPlugin.CameraFastMoveSpeed.Value = preset.CameraFastMoveSpeed;
            MELVERIOPlugin.CameraLookSensitivity.Value = preset.CameraLookSensitivity;
            MELVERIOPlugin.CameraHeightMovement.Value = preset.CameraHeightMovement;
            MELVERIOPlugin.CameraRememberLastPosition.Value = preset.CameraRememberLastPosition;
            MELVERIOPlugin.CameraUseSmoothing.Value = preset.CameraUseSmoothing;
            MELVERIOPlugin.CameraMovementSmoothingAmt.Value = preset.CameraMovementSmoothingAmt;
            MELVERIOPlugin.CameraRotationSmoothingAmt.Value = preset.CameraRotationSmoothingAmt;
            MELVERIOPlugin.CameraUseFovZoom.Value = preset.CameraUseFovZoom;
            MELVERIOPlugin.CameraDefaultFov.Value = preset.CameraDefaultFov;
            MELVERIOPlugin.CameraMinFov.Value = preset.CameraMinFov;
            MELVERIOPlugin.CameraMaxFov.Value = preset.CameraMaxFov;
            MELVERIOPlugin.CameraFovZoomSpeed.Value = preset.CameraFovZoomSpeed;
            MELVERIOPlugin.CameraFastFovZoomSpeed.Value = preset.CameraFastFovZoomSpeed;
            MELVERIOPlugin.CameraUseFovSmoothing.Value = preset.CameraUseFovSmoothing;
            MELVERIOPlugin.CameraFovSmoothingAmt.Value = preset.CameraFovSmoothingAmt;
            MELVERIOPlugin.CameraResetFovOnDisable.Value = preset.CameraResetFovOnDisable;
            MELVERIOPlugin.CameraAllowRoll.Value = preset.CameraAllowRoll;
            MELVERIOPlugin.CameraRollSpeed.Value = preset.CameraRollSpeed;
            MELVERIOPlugin.CameraNaturalRoll.Value = preset.CameraNaturalRoll;
            MELVERIOPlugin.CameraNaturalRollAmount.Value = preset.CameraNaturalRollAmount;
            MELVERIOPlugin.CameraDisableCulling.Value = preset.CameraDisableCulling;
            MELVERIOPlugin.CameraShowKeyframeWindow.Value = preset.CameraShowKeyframeWindow;
            MELVERIOPlugin.CameraHideKeyframeWindowDuringPlayback.Value = preset.CameraHideKeyframeWindowDuringPlayback;
            MELVERIOPlugin.CameraCinematicFrame.Value = preset.CameraCinematicFrame;
            // Aspect ratio and frame opacity use fallbacks when not positive. For example, 0
            // becomes 2.39 and 1.85 is kept; an opacity of 0 becomes 1, so a frame is never
            // applied fully transparent from a preset.
            MELVERIOPlugin.CameraCinematicAspectRatio.Value = preset.CameraCinematicAspectRatio > 0f ? preset.CameraCinematicAspectRatio : 2.39f;
            MELVERIOPlugin.CameraCinematicFrameOpacity.Value = preset.CameraCinematicFrameOpacity > 0f ? preset.CameraCinematicFrameOpacity : 1f;
            MELVERIOPlugin.EnvironmentApplyTime.Value = preset.EnvironmentApplyTime;
            MELVERIOPlugin.EnvironmentTimeHour.Value = preset.EnvironmentTimeHour;
            MELVERIOPlugin.EnvironmentTimeMinute.Value = preset.EnvironmentTimeMinute;
            MELVERIOPlugin.EnvironmentApplyWeather.Value = preset.EnvironmentApplyWeather;
            MELVERIOPlugin.EnvironmentWeatherPreset.Value = preset.EnvironmentWeatherPreset;
            MELVERIOPlugin.GlobalDisableFallDamage.Value = preset.GlobalDisableFallDamage;
            MELVERIOPlugin.SmartDisableFallDamage.Value = preset.SmartDisableFallDamage;
            MELVERIOPlugin.CharacterGodMode.Value = preset.CharacterGodMode;
            MELVERIOPlugin.CharacterInfiniteStamina.Value = preset.CharacterInfiniteStamina;
            MELVERIOPlugin.CharacterInfiniteAmmo.Value = preset.CharacterInfiniteAmmo;
            MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value = preset.CharacterDisableWeaponMalfunctions;
            MELVERIOPlugin.CharacterUseCustomFov.Value = preset.CharacterUseCustomFov;
            // Time scale and raid time multiplier fall back to 1 when zero or negative, so a
            // preset without them cannot freeze or reverse time.
            MELVERIOPlugin.EnvironmentTimeScale.Value = preset.EnvironmentTimeScale > 0f ? preset.EnvironmentTimeScale : 1f;
            MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value = preset.EnvironmentRaidTimeMultiplier > 0f ? preset.EnvironmentRaidTimeMultiplier : 1f;
            // The sky block counts as present when its flag is set or when any of the listed sky
            // fields is non-zero. Brightness and scattering are not part of this test, so a preset
            // that differs only in those two gets 1 for both.
            bool hasSkyAtmosphere = preset.EnvironmentApplySkyAtmosphere
                || !Mathf.Approximately(preset.EnvironmentSkyRayleigh, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyMie, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyContrast, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyDirectionality, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyFogginess, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyFogHeightBias, 0f)
                || !Mathf.Approximately(preset.EnvironmentSkyDayLengthMinutes, 0f);
            MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value = preset.EnvironmentApplySkyAtmosphere;
            // When hasSkyAtmosphere is false, each sky entry gets its fixed default, whatever the
            // preset holds. For example, Rayleigh, Mie, brightness, scattering and contrast become
            // 1 and directionality becomes 0.75.
            MELVERIOPlugin.EnvironmentSkyRayleigh.Value = hasSkyAtmosphere ? preset.EnvironmentSkyRayleigh : 1f;
            MELVERIOPlugin.EnvironmentSkyMie.Value = hasSkyAtmosphere ? preset.EnvironmentSkyMie : 1f;
            MELVERIOPlugin.EnvironmentSkyBrightness.Value = hasSkyAtmosphere ? preset.EnvironmentSkyBrightness : 1f;
            MELVERIOPlugin.EnvironmentSkyScattering.Value = hasSkyAtmosphere ? preset.EnvironmentSkyScattering : 1f;
            MELVERIOPlugin.EnvironmentSkyContrast.Value = hasSkyAtmosphere ? preset.EnvironmentSkyContrast : 1f;
            MELVERIOPlugin.EnvironmentSkyDirectionality.Value = hasSkyAtmosphere ? preset.EnvironmentSkyDirectionality : 0.75f;
            // Fogginess is limited to the range 0 to 0.35 even when it comes from the preset, so
            // 0.5 is stored as 0.35 and -0.1 as 0.
            MELVERIOPlugin.EnvironmentSkyFogginess.Value = hasSkyAtmosphere ? Mathf.Clamp(preset.EnvironmentSkyFogginess, 0f, 0.35f) : 0f;
            MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value = hasSkyAtmosphere ? preset.EnvironmentSkyFogHeightBias : 0f;
            // Day length needs both a sky block and a positive value. For example, a preset whose
            // sky block is switched on by a non-zero Rayleigh but whose day length is 0 still gets
            // 240.
            MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value = hasSkyAtmosphere && preset.EnvironmentSkyDayLengthMinutes > 0f ? preset.EnvironmentSkyDayLengthMinutes : 240f;
            MELVERIOPlugin.PostProcessingOverridePrismFx.Value = preset.PostProcessingOverridePrismFx;
            MELVERIOPlugin.PostProcessingPrismFxWeight.Value = preset.PostProcessingPrismFxWeight;
            MELVERIOPlugin.PostProcessingBloomIntensity.Value = preset.PostProcessingBloomIntensity;
            MELVERIOPlugin.PostProcessingBloomThreshold.Value = preset.PostProcessingBloomThreshold;
            MELVERIOPlugin.PostProcessingBloomSoftKnee.Value = preset.PostProcessingBloomSoftKnee;
            // Bloom diffusion falls back to 7 and bloom clamp to 65472 when the preset value is
            // not positive.
            MELVERIOPlugin.PostProcessingBloomDiffusion.Value = preset.PostProcessingBloomDiffusion > 0f ? preset.PostProcessingBloomDiffusion : 7f;
            MELVERIOPlugin.PostProcessingBloomAnamorphicRatio.Value = preset.PostProcessingBloomAnamorphicRatio;
            MELVERIOPlugin.PostProcessingBloomClamp.Value = preset.PostProcessingBloomClamp > 0f ? preset.PostProcessingBloomClamp : 65472f;
            MELVERIOPlugin.PostProcessingBloomColorR.Value = preset.PostProcessingBloomColorR;
            MELVERIOPlugin.PostProcessingBloomColorG.Value = preset.PostProcessingBloomColorG;
            MELVERIOPlugin.PostProcessingBloomColorB.Value = preset.PostProcessingBloomColorB;
            MELVERIOPlugin.PostProcessingBloomFastMode.Value = preset.PostProcessingBloomFastMode;
            MELVERIOPlugin.PostProcessingBloomScreenBlend.Value = preset.PostProcessingBloomScreenBlend;
            MELVERIOPlugin.PostProcessingBloomSeparableBlur.Value = preset.PostProcessingBloomSeparableBlur;
            MELVERIOPlugin.PostProcessingBloomStability.Value = preset.PostProcessingBloomStability;
            // Downsample is clamped to 1 through 12 and blur passes to 0 through 12. For example,
            // a downsample of 0 becomes 1 and 20 blur passes become 12.
            MELVERIOPlugin.PostProcessingBloomDownsample.Value = Mathf.Clamp(preset.PostProcessingBloomDownsample, 1, 12);
            MELVERIOPlugin.PostProcessingBloomBlurPasses.Value = Mathf.Clamp(preset.PostProcessingBloomBlurPasses, 0, 12);
            MELVERIOPlugin.PostProcessingVignette.Value = preset.PostProcessingVignette;
            MELVERIOPlugin.PostProcessingVignetteIntensity.Value = preset.PostProcessingVignetteIntensity;
            MELVERIOPlugin.PostProcessingVignetteSmoothness.Value = preset.PostProcessingVignetteSmoothness;
            MELVERIOPlugin.PostProcessingVignetteRoundness.Value = preset.PostProcessingVignetteRoundness;
            MELVERIOPlugin.PostProcessingLensDirt.Value = preset.PostProcessingLensDirt;
            MELVERIOPlugin.PostProcessingLensDirtIntensity.Value = preset.PostProcessingLensDirtIntensity;
            MELVERIOPlugin.PostProcessingExposure.Value = preset.PostProcessingExposure;
            // Exposure amount and both auto-exposure limits are clamped to the range -6 to 6.
            MELVERIOPlugin.PostProcessingExposureAmount.Value = Mathf.Clamp(preset.PostProcessingExposureAmount, -6f, 6f);
            MELVERIOPlugin.PostProcessingExposureAuto.Value = preset.PostProcessingExposureAuto;
            // The two limits are clamped first and then ordered, so the stored lower limit never
            // exceeds the upper one. For example, lower 3 and upper -2 are stored as lower -2 and
            // upper 3, and lower -9 becomes -6 before the comparison.
            float exposureLowerLimit = Mathf.Clamp(preset.PostProcessingExposureLowerLimit, -6f, 6f);
            float exposureUpperLimit = Mathf.Clamp(preset.PostProcessingExposureUpperLimit, -6f, 6f);
            MELVERIOPlugin.PostProcessingExposureLowerLimit.Value = Mathf.Min(exposureLowerLimit, exposureUpperLimit);
            MELVERIOPlugin.PostProcessingExposureUpperLimit.Value = Mathf.Max(exposureLowerLimit, exposureUpperLimit);
            // A speed of zero or less becomes 6; any other value is clamped to 0.1 through 20. For
            // example, 0.05 becomes 0.1 and 30 becomes 20.
            MELVERIOPlugin.PostProcessingExposureSpeed.Value = preset.PostProcessingExposureSpeed > 0f ? Mathf.Clamp(preset.PostProcessingExposureSpeed, 0.1f, 20f) : 6f;
            MELVERIOPlugin.PostProcessingNoise.Value = preset.PostProcessingNoise;
            MELVERIOPlugin.PostProcessingNoiseScale.Value = preset.PostProcessingNoiseScale;
            MELVERIOPlugin.PostProcessingNoiseIntensity.Value = preset.PostProcessingNoiseIntensity;
            MELVERIOPlugin.PostProcessingChromaticAberration.Value = preset.PostProcessingChromaticAberration;
            MELVERIOPlugin.PostProcessingChromaticIntensity.Value = preset.PostProcessingChromaticIntensity;
            MELVERIOPlugin.PostProcessingChromaticStart.Value = preset.PostProcessingChromaticStart;
            MELVERIOPlugin.PostProcessingChromaticEnd.Value = preset.PostProcessingChromaticEnd;
            MELVERIOPlugin.PostProcessingChromaticBlur.Value = preset.PostProcessingChromaticBlur;
            MELVERIOPlugin.PostProcessingChromaticBlurWidth.Value = preset.PostProcessingChromaticBlurWidth;
            MELVERIOPlugin.PostProcessingGamma.Value = preset.PostProcessingGamma;
            // A gamma value of zero or less is replaced with 1.
            MELVERIOPlugin.PostProcessingGammaValue.Value = preset.PostProcessingGammaValue > 0f ? preset.PostProcessingGammaValue : 1f;
            MELVERIOPlugin.PostProcessingSharpen.Value = preset.PostProcessingSharpen;
            MELVERIOPlugin.PostProcessingSharpenAmount.Value = preset.PostProcessingSharpenAmount;
            MELVERIOPlugin.PostProcessingDepthOfField.Value = preset.PostProcessingDepthOfField;
            MELVERIOPlugin.PostProcessingDofFocusPoint.Value = preset.PostProcessingDofFocusPoint;
            MELVERIOPlugin.PostProcessingDofFocusDistance.Value = preset.PostProcessingDofFocusDistance;
            MELVERIOPlugin.PostProcessingDofRadius.Value = preset.PostProcessingDofRadius;
            MELVERIOPlugin.PostProcessingDofBokehFactor.Value = preset.PostProcessingDofBokehFactor;
            MELVERIOPlugin.PostProcessingDofNearBlur.Value = preset.PostProcessingDofNearBlur;
            MELVERIOPlugin.PostProcessingDofNearDistance.Value = preset.PostProcessingDofNearDistance;
            MELVERIOPlugin.PostProcessingDofBlurSkybox.Value = preset.PostProcessingDofBlurSkybox;
            MELVERIOPlugin.PostProcessingPrismFog.Value = preset.PostProcessingPrismFog;
            MELVERIOPlugin.PostProcessingPrismFogSkybox.Value = preset.PostProcessingPrismFogSkybox;
            MELVERIOPlugin.PostProcessingPrismFogIntensity.Value = preset.PostProcessingPrismFogIntensity;
            MELVERIOPlugin.PostProcessingPrismFogStart.Value = preset.PostProcessingPrismFogStart;
            MELVERIOPlugin.PostProcessingPrismFogDistance.Value = preset.PostProcessingPrismFogDistance;
            MELVERIOPlugin.PostProcessingPrismFogHeight.Value = preset.PostProcessingPrismFogHeight;
            MELVERIOPlugin.PostProcessingPrismFogColorR.Value = preset.PostProcessingPrismFogColorR;
            MELVERIOPlugin.PostProcessingPrismFogColorG.Value = preset.PostProcessingPrismFogColorG;
            MELVERIOPlugin.PostProcessingPrismFogColorB.Value = preset.PostProcessingPrismFogColorB;
            MELVERIOPlugin.PostProcessingPrismFogEndColorR.Value = preset.PostProcessingPrismFogEndColorR;
            MELVERIOPlugin.PostProcessingPrismFogEndColorG.Value = preset.PostProcessingPrismFogEndColorG;
            MELVERIOPlugin.PostProcessingPrismFogEndColorB.Value = preset.PostProcessingPrismFogEndColorB;
            MELVERIOPlugin.PostProcessingAmbientObscurance.Value = preset.PostProcessingAmbientObscurance;
            MELVERIOPlugin.PostProcessingAoIntensity.Value = preset.PostProcessingAoIntensity;
            MELVERIOPlugin.PostProcessingAoMinIntensity.Value = preset.PostProcessingAoMinIntensity;
            MELVERIOPlugin.PostProcessingAoRadius.Value = preset.PostProcessingAoRadius;
            MELVERIOPlugin.PostProcessingAoBias.Value = preset.PostProcessingAoBias;
            MELVERIOPlugin.PostProcessingAoDownsample.Value = preset.PostProcessingAoDownsample;
            MELVERIOPlugin.PostProcessingAoBlurIterations.Value = preset.PostProcessingAoBlurIterations;
            MELVERIOPlugin.PostProcessingAoLightingContribution.Value = preset.PostProcessingAoLightingContribution;
            MELVERIOPlugin.PostProcessingMotionBlur.Value = preset.PostProcessingMotionBlur;
            // Motion blur falls back to a shutter angle of 180 and 10 samples when the preset
            // values are not positive.
            MELVERIOPlugin.PostProcessingMotionBlurShutterAngle.Value = preset.PostProcessingMotionBlurShutterAngle > 0f ? preset.PostProcessingMotionBlurShutterAngle : 180f;
            MELVERIOPlugin.PostProcessingMotionBlurSamples.Value = preset.PostProcessingMotionBlurSamples > 0 ? preset.PostProcessingMotionBlurSamples : 10;
            MELVERIOPlugin.DebugOverlayEnabled.Value = preset.DebugOverlayEnabled;
            MELVERIOPlugin.DebugShowWorldPosition.Value = preset.DebugShowWorldPosition;
            MELVERIOPlugin.DebugShowAiCount.Value = preset.DebugShowAiCount;
            MELVERIOPlugin.DebugShowRaidInfo.Value = preset.DebugShowRaidInfo;
            MELVERIOPlugin.DebugShowCameraInfo.Value = preset.DebugShowCameraInfo;
            MELVERIOPlugin.DebugShowLookTarget.Value = preset.DebugShowLookTarget;
            // Unlike the entries above, CharacterFov is written only when the preset holds a
            // positive value. Otherwise the current config value is kept rather than overwritten.
            if (preset.CharacterFov > 0f)
            {
                MELVERIOPlugin.CharacterFov.Value = preset.CharacterFov;
            }
        }

        /// <summary>
        /// Every cached content panel is torn down so the next view is built from the current
        /// settings, for example after a preset was applied. Afterwards the console home is shown
        /// again if it was open; only when it was not is the previously active tab reselected.
        /// </summary>
        private void RebuildConfigViews()
        {
            DestroyConfigView(_cameraContent);
            DestroyConfigView(_lensContent);
            DestroyConfigView(_rollContent);
            DestroyConfigView(_keyframeContent);
            DestroyConfigView(_worldTimeContent);
            DestroyConfigView(_worldWeatherContent);
            DestroyConfigView(_worldAtmosphereContent);
            DestroyConfigView(_gameplayContent);
            DestroyConfigView(_actorsContent);
            DestroyConfigView(_characterContent);
            DestroyConfigView(_visualsContent);
            DestroyConfigView(_postProcessingContent);
            DestroyConfigView(_directorEffectsContent);
            DestroyConfigView(_debugContent);
            // Destroy is deferred until the end of the frame, so until then these references would
            // still test non-null. Clearing them keeps ShowConsoleHome and SelectTab below from
            // reusing panels that are about to disappear. _actorListContent is only cleared here,
            // not destroyed.
            _cameraContent = null;
            _lensContent = null;
            _rollContent = null;
            _keyframeContent = null;
            _worldTimeContent = null;
            _worldWeatherContent = null;
            _worldAtmosphereContent = null;
            _gameplayContent = null;
            _actorsContent = null;
            _characterContent = null;
            _visualsContent = null;
            _postProcessingContent = null;
            _directorEffectsContent = null;
            _debugContent = null;
            _actorListContent = null;

            if (_consoleHomeOpen)
            {
                ShowConsoleHome();
                return;
            }

            SelectTab(_activeTab);
        }

        /// <summary>
        /// The view is deactivated before Destroy so it stops rendering and taking input right
        /// away, instead of remaining on screen beside the rebuilt panel until the deferred
        /// destruction runs. A null view is ignored.
        /// </summary>
        private static void DestroyConfigView(GameObject view)
        {
            if (view != null)
            {
                view.SetActive(false);
                UnityEngine.Object.Destroy(view);
            }
        }

        /// <summary>
        /// The format keeps at most two decimals and drops trailing zeros. For example, 2f becomes
        /// "2", 1.5f becomes "1.5" and 0.456f becomes "0.46". The decimal separator follows the
        /// current culture.
        /// </summary>
        private static string FormatValue(float value)
        {
            return value.ToString("0.##");
        }

        /// <summary>
        /// The specific keypad names must be replaced before the bare "Keypad" prefix; otherwise
        /// "KeypadPlus" would become "NUM Plus". For example, "KeypadPlus" becomes "NUM +" and
        /// "Keypad5" falls through to "NUM 5". The minus entry uses a typographic minus sign rather
        /// than a hyphen.
        /// </summary>
        private static string FormatShortcut(string shortcut)
        {
            return shortcut
                .Replace("KeypadMultiply", "NUM *")
                .Replace("KeypadDivide", "NUM /")
                .Replace("KeypadMinus", "NUM −")
                .Replace("KeypadPlus", "NUM +")
                .Replace("KeypadPeriod", "NUM .")
                .Replace("KeypadEnter", "NUM ENTER")
                .Replace("Keypad", "NUM ");
        }

        /// <summary>
        /// The eyebrow text is stored but its object is always hidden. The description object is
        /// hidden when the text is null or empty, so no blank line is left under the title.
        /// </summary>
        private void SetContent(string eyebrow, string title, string description)
        {
            _contentEyebrow.text = eyebrow;
            _contentEyebrow.gameObject.SetActive(false);
            _contentTitle.text = title;
            _contentDescription.text = description;
            _contentDescription.gameObject.SetActive(!string.IsNullOrEmpty(description));
        }

        /// <summary>
        /// When showing, the canvas object is activated before anything else; when hiding, it is
        /// deactivated only after the other parts. Showing resets alpha to 0 and asks the animator
        /// for 1, so the interface fades in each time it opens. Hiding sets alpha to 0 at once,
        /// with no fade.
        /// </summary>
        private void SetInterfaceVisible(bool visible)
        {
            MELVERIOPlugin.Logger.LogInfo("SPTVFX SetInterfaceVisible " + visible);
            if (_canvasObject != null && visible)
            {
                _canvasObject.SetActive(true);
            }

            if (_interfaceRoot != null)
            {
                _interfaceRoot.SetActive(visible);
            }

            if (_canvas != null)
            {
                _canvas.enabled = visible;
            }

            if (_raycaster != null)
            {
                _raycaster.enabled = visible;
            }

            if (_interfaceCanvasGroup != null)
            {
                _interfaceCanvasGroup.interactable = visible;
                _interfaceCanvasGroup.blocksRaycasts = visible;
                if (visible)
                {
                    _interfaceCanvasGroup.alpha = 0f;
                    // The animator is added to the canvas group's object the first time it is
                    // needed and reused on later calls.
                    var animator = _interfaceCanvasGroup.GetComponent<SPTVFXCanvasGroupAnimator>();
                    if (animator == null)
                    {
                        animator = _interfaceCanvasGroup.gameObject.AddComponent<SPTVFXCanvasGroupAnimator>();
                    }

                    animator.SetTarget(1f);
                }
                else
                {
                    _interfaceCanvasGroup.alpha = 0f;
                }
            }

            if (_canvasObject != null && !visible)
            {
                _canvasObject.SetActive(false);
            }

            // The final log records canvas, raycaster and EventSystem state. Without an active
            // EventSystem, Unity UI receives no pointer input even when the canvas is visible.
            var eventSystemStatus = EventSystem.current == null
                ? "none"
                : EventSystem.current.name + " active=" + EventSystem.current.isActiveAndEnabled;
            MELVERIOPlugin.Logger.LogInfo("SPTVFX Canvas state: objectActive=" + (_canvasObject != null && _canvasObject.activeSelf)
                + ", canvasEnabled=" + (_canvas != null && _canvas.enabled)
                + ", raycasterEnabled=" + (_raycaster != null && _raycaster.enabled)
                + ", EventSystem=" + eventSystemStatus);
        }

        /// <summary>
        /// The pivot is always centered, and SetParent keeps the local values rather than the world
        /// position, so the anchors, size and position given here are used exactly under a scaled
        /// canvas.
        /// </summary>
        private RectTransform CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta, Vector2 anchoredPosition)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = anchoredPosition;
            return rect;
        }

        /// <summary>
        /// Anchors sit at the parent's top-left corner, and the centered pivot means the
        /// rectangle's center is what gets positioned. For example, left 10, top 20, width 100 and
        /// height 40 give an anchored position of (60, -40).
        /// </summary>
        private RectTransform CreateTopRect(string name, Transform parent, float left, float top, float width, float height)
        {
            return CreateRect(
                name,
                parent,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(width, height),
                new Vector2(left + width * 0.5f, -top - height * 0.5f));
        }

        /// <summary>
        /// The rectangle fills its parent exactly with zero margins, whatever its earlier size or
        /// position.
        /// </summary>
        private static void StretchToParent(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The image and its starting color are passed to SPTVFXUITheme.Track. Decorative images
        /// pass false for raycastTarget so they do not intercept clicks meant for controls beneath
        /// them.
        /// </summary>
        private static Image AddImage(GameObject target, Color color, bool raycastTarget = true)
        {
            var image = target.AddComponent<Image>();
            image.color = color;
            SPTVFXUITheme.Track(image, color);
            image.raycastTarget = raycastTarget;
            return image;
        }

        private void AddVerticalGradientOverlay(RectTransform parent, Color top, Color bottom)
        {
            // The overlay stretches over the whole parent and is not a raycast target, so it tints
            // the panel without blocking input to it.
            var overlay = CreateRect("Subtle Gradient", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            overlay.offsetMin = Vector2.zero;
            overlay.offsetMax = Vector2.zero;
            AddImage(overlay.gameObject, Color.white, false);
            var gradient = overlay.gameObject.AddComponent<VerticalGradientEffect>();
            gradient.TopColor = top;
            gradient.BottomColor = bottom;
        }

        /// <summary>
        /// The font is built on first use and kept in static fields shared by every instance. If
        /// the whole chain ends in null, _interfaceFont stays null, and each later call repeats the
        /// OS lookup and asset creation.
        /// </summary>
        internal static TMP_FontAsset GetInterfaceFont()
        {
            if (_interfaceFont == null)
            {
                _interfaceSourceFont = LoadUiFont();
                _interfaceFont = CreateTmpFontAsset(_interfaceSourceFont);
            }

            return _interfaceFont;
        }

        /// <summary>
        /// Candidates are tried in array order and the first one that loads wins. Only the first
        /// candidate logs when it is missing, and the fallback message names that first candidate.
        /// If none of them loads, Unity's built-in Arial.ttf is returned.
        /// </summary>
        private static Font LoadUiFont()
        {
            for (var index = 0; index < UiFontCandidates.Length; index++)
            {
                var loadedFont = TryLoadVerifiedOsFont(UiFontCandidates[index], index == 0);
                if (loadedFont != null)
                {
                    if (index == 0)
                    {
                        MELVERIOPlugin.Logger.LogInfo("SPTVFX UI font selected: " + loadedFont.name);
                    }
                    else
                    {
                        MELVERIOPlugin.Logger.LogInfo("SPTVFX UI font selected: " + loadedFont.name + " (fallback after missing " + UiFontCandidates[0] + ")");
                    }
                    return loadedFont;
                }
            }

            MELVERIOPlugin.Logger.LogWarning("SPTVFX UI font fallback failed; using Unity builtin Arial.ttf");
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }

        /// <summary>
        /// Returns null for a blank name, a family that cannot be resolved, a null Font from Unity,
        /// or any exception during loading. logMissing only controls the warning for the not-found
        /// case.
        /// </summary>
        private static Font TryLoadVerifiedOsFont(string requestedFamily, bool logMissing)
        {
            if (string.IsNullOrWhiteSpace(requestedFamily))
            {
                return null;
            }

            string resolvedFamily;
            string resolvedPath;
            if (!TryResolveInstalledFontFamily(requestedFamily, out resolvedFamily, out resolvedPath))
            {
                if (logMissing)
                {
                    MELVERIOPlugin.Logger.LogWarning("SPTVFX UI font '" + requestedFamily + "' was not found in OS families or font files; not using Unity's fake dynamic fallback.");
                }
                return null;
            }

            try
            {
                Font runtimeFont;
                // A resolved file path takes priority, and the font's name then comes from the
                // file name; for example, a path ending in "Foo-Regular.ttf" gives "Foo-Regular".
                // Without a path, Unity creates a dynamic font from the OS family at size 16.
                if (!string.IsNullOrEmpty(resolvedPath))
                {
                    runtimeFont = new Font(resolvedPath);
                    resolvedFamily = Path.GetFileNameWithoutExtension(resolvedPath);
                }
                else
                {
                    runtimeFont = Font.CreateDynamicFontFromOSFont(resolvedFamily, 16);
                }

                if (runtimeFont == null)
                {
                    MELVERIOPlugin.Logger.LogWarning("SPTVFX UI font '" + resolvedFamily + "' resolved but Unity returned null.");
                    return null;
                }

                runtimeFont.name = resolvedFamily;
                // Glyphs for this sample set are requested at size 16 straight away, so the
                // dynamic font's texture holds them before any UI text is drawn.
                runtimeFont.RequestCharactersInTexture("SPTVFX 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", 16, FontStyle.Normal);
                return runtimeFont;
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX UI font '" + resolvedFamily + "' failed to load: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Falls back in three steps: a new dynamic SDF asset built from sourceFont, then TMP's
        /// default font asset, then null. A null sourceFont, a null result from CreateFontAsset, or
        /// any exception all go straight to the fallbacks.
        /// </summary>
        private static TMP_FontAsset CreateTmpFontAsset(Font sourceFont)
        {
            try
            {
                if (sourceFont != null)
                {
                    // The private static TMP field is read by reflection. A substitute shader is
                    // written into it only when the field exists, is empty, and the mobile
                    // distance-field shader cannot be found by name.
                    var tmpSdfShaderField = typeof(TMPro.ShaderUtilities).GetField("k_ShaderRef_MobileSDF", BindingFlags.NonPublic | BindingFlags.Static);
                    var originalTmpSdfShader = tmpSdfShaderField?.GetValue(null) as Shader;
                    var needsTmpSdfShaderFallback = originalTmpSdfShader == null
                        && tmpSdfShaderField != null
                        && Shader.Find("TextMeshPro/Mobile/Distance Field") == null;
                    TMP_FontAsset fontAsset;
                    try
                    {
                        if (needsTmpSdfShaderFallback)
                        {
                            // The substitute is the default font asset's material shader, or the
                            // "TextMeshPro/Distance Field" shader when that is unavailable.
                            tmpSdfShaderField.SetValue(null, TMP_Settings.defaultFontAsset?.material?.shader ?? Shader.Find("TextMeshPro/Distance Field"));
                        }

                        // Sampling size 96, padding 10, 8x8 supersampled SDF rendering and a 2048
                        // by 2048 atlas. Dynamic population adds glyphs from sourceFont as text
                        // needs them, and the final argument allows extra atlas textures once the
                        // first is full.
                        fontAsset = TMP_FontAsset.CreateFontAsset(
                            sourceFont,
                            96,
                            10,
                            GlyphRenderMode.SDF8,
                            2048,
                            2048,
                            AtlasPopulationMode.Dynamic,
                            true);
                    }
                    finally
                    {
                        // The field's original value is restored in finally, so the substitute
                        // shader does not remain in TMP's shared state even if CreateFontAsset
                        // throws.
                        if (needsTmpSdfShaderFallback)
                        {
                            tmpSdfShaderField.SetValue(null, originalTmpSdfShader);
                        }
                    }

                    if (fontAsset != null)
                    {
                        fontAsset.name = sourceFont.name + " TMP";
                        // Every atlas texture, including any added later through multi-atlas
                        // support, is set to bilinear filtering; null entries are skipped.
                        foreach (var atlasTexture in fontAsset.atlasTextures)
                        {
                            if (atlasTexture != null)
                            {
                                atlasTexture.filterMode = FilterMode.Bilinear;
                            }
                        }

                        MELVERIOPlugin.Logger.LogInfo("SPTVFX TMP font asset selected: " + fontAsset.name);
                        return fontAsset;
                    }
                }
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX TMP font asset creation failed: " + exception);
            }

            // Reached after any failure above. Callers receive the default font asset when TMP has
            // one, and otherwise null, which leaves TMP to choose its own runtime fallback.
            if (TMP_Settings.defaultFontAsset != null)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX TMP font fallback: " + TMP_Settings.defaultFontAsset.name);
                return TMP_Settings.defaultFontAsset;
            }

            MELVERIOPlugin.Logger.LogWarning("SPTVFX TMP default font asset was unavailable; TMP will use its runtime fallback.");
            return null;
        }

        /// <summary>
        /// Looks for the first installed OS font name that FontNameMatches accepts for the
        /// normalized request. On a match it returns true even when no file path is found, leaving
        /// resolvedPath null so the caller creates the font from the OS family instead. Errors
        /// while listing or matching names are swallowed, and the file-path lookup alone then
        /// decides the result.
        /// </summary>
        private static bool TryResolveInstalledFontFamily(string requestedFamily, out string resolvedFamily, out string resolvedPath)
        {
            resolvedFamily = null;
            resolvedPath = null;
            var normalizedRequest = NormalizeFontName(requestedFamily);

            try
            {
                var installedNames = Font.GetOSInstalledFontNames();
                if (installedNames != null)
                {
                    for (var index = 0; index < installedNames.Length; index++)
                    {
                        var installedName = installedNames[index];
                        if (FontNameMatches(installedName, normalizedRequest))
                        {
                            resolvedFamily = installedName;
                            // The path lookup's return value is ignored here; only a path it sets
                            // is used.
                            TryResolveInstalledFontPath(requestedFamily, normalizedRequest, out resolvedPath);
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when no installed name matched or the name lookup threw, so success now
            // depends entirely on finding a font file. resolvedFamily may still hold a matched
            // name if the exception came after the match.
            return TryResolveInstalledFontPath(requestedFamily, normalizedRequest, out resolvedPath);
        }
    }
}
