/*
 * Each frame this MonoBehaviour finds the active raid or demo camera and puts user-chosen post
 * effects on top of what the game set. The effects land in three places: the camera's PrismEffects
 * components, the motion blur settings of its PostProcessLayer, and that layer's lens distortion
 * and color grading settings. Every value is saved before it is first overwritten and written back
 * when its effect turns off, the camera changes, or the component is disabled or destroyed.
 * PrismState keeps the saved Prism values per EffectGroup bit. Layer settings are saved in
 * AfterNativeVolumes and put back in BeforeNativeVolumes, so the two must bracket each other on
 * the same layer. Depth texture flags this class adds are recorded and removed only when no
 * remaining effect still needs them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO;

/// <summary>
/// The high execution order makes Unity run this LateUpdate after scripts with a lower order value,
/// so values written here follow theirs in the same frame.
/// </summary>
[DefaultExecutionOrder(32150)]
public sealed class SPTVFXPrismFxController : MonoBehaviour
{
    /// <summary>
    /// Each group is one distinct bit, so PrismState can record every overridden group in a single
    /// mask. BloomSwitch is split from Bloom because useBloom must stay on whenever either bloom or
    /// lens dirt is enabled.
    /// </summary>
    [Flags]
    private enum EffectGroup
    {
        BloomSwitch = 1 << 0,
        Bloom = 1 << 1,
        Dirt = 1 << 2,
        Vignette = 1 << 3,
        Exposure = 1 << 4,
        Noise = 1 << 5,
        Chromatic = 1 << 6,
        Gamma = 1 << 7,
        Sharpen = 1 << 8,
        Dof = 1 << 9,
        Fog = 1 << 10,
        Ao = 1 << 11
    }

    /// <summary>
    /// Holds the original values of one PrismEffects component, kept per group, and records which
    /// groups this controller currently overrides on it.
    /// </summary>
    private sealed class PrismState
    {
        /// <summary>
        /// Compared with null before use, because a destroyed Unity component compares equal to
        /// null.
        /// </summary>
        public PrismEffects Target;
        public bool UseBloom; public bool BloomUseScreenBlend; public bool UseSeparableBlur; public bool UseBloomStability; public int BloomDownsample; public int BloomBlurPasses; public float BloomIntensity; public float BloomThreshold;
        public bool UseLensDirt; public float DirtIntensity; public Texture2D LensDirtTexture;
        public bool UseVignette; public float VignetteStart; public float VignetteEnd; public float VignetteStrength; public Color VignetteColor;
        public bool UseExposure; public float ExposureMiddleGrey; public float ExposureLowerLimit; public float ExposureUpperLimit; public float ExposureSpeed;
        public bool UseNoise; public float NoiseScale; public float NoiseIntensity;
        public bool UseChromaticAberration; public float ChromaticDistanceOne; public float ChromaticDistanceTwo; public float ChromaticIntensity; public bool UseChromaticBlur; public float ChromaticBlurWidth;
        public bool UseGammaCorrection; public float GammaValue;
        public bool UseSharpen; public float SharpenAmount;
        public Transform DofFocusTransform; public bool UseDof; public bool UseNearDofBlur; public float DofNearFocusDistance; public float DofFocusPoint; public float DofFocusDistance; public float DofRadius; public float DofBokehFactor; public bool DofBlurSkybox; public bool DebugDofPass; public bool DofForceMedian;
        public bool UseFog; public bool FogAffectSkybox; public float FogIntensity; public float FogStartPoint; public float FogDistance; public float FogHeight; public Color FogColor; public Color FogEndColor;
        public bool UseAmbientObscurance; public float AoIntensity; public float AoMinIntensity; public float AoRadius; public float AoBias; public bool AoDownsample; public int AoBlurIterations; public float AoLightingContribution;
        /// <summary>
        /// A group's fields hold valid originals only while its bit is set here; Own sets and
        /// clears the bits.
        /// </summary>
        private EffectGroup _owned;
        /// <summary>
        /// False until exposure is first prepared, and reset whenever the Exposure group is
        /// released, so enabling it again forces a fresh first run.
        /// </summary>
        private bool _exposureModeReady;
        private bool _adaptiveExposure;

        public PrismState(PrismEffects target) => Target = target;

        /// <summary>
        /// Sets Prism's private firstRun flag on the first call and again whenever the adaptive
        /// choice differs from the last call. With the null-conditional call, a missing firstRun
        /// field only skips that reset.
        /// </summary>
        public void PrepareExposure(bool adaptive)
        {
            // Exposure only adapts on the first update and has no runtime Adaptive toggle.
            if (!_exposureModeReady || _adaptiveExposure != adaptive)
            {
                PrismFirstRun?.SetValue(Target, true);
            }
            // After this, only a change of the adaptive flag triggers another reset.
            _exposureModeReady = true;
            _adaptiveExposure = adaptive;
        }

        /// <summary>
        /// Captures a group's originals on the transition from off to on, and restores them on the
        /// transition from on to off. Repeated calls with the same flag do nothing. For example,
        /// calling Own(Vignette, true) on two frames captures once, so the second frame does not
        /// save this controller's own overrides as originals.
        /// </summary>
        public void Own(EffectGroup group, bool enabled)
        {
            // With a destroyed target nothing is captured, restored or marked as owned.
            if (Target == null) return;
            if (enabled && (_owned & group) == 0)
            {
                // The capture runs before the bit is set, so the snapshot holds the values from
                // before any override.
                Capture(group);
                _owned |= group;
            }
            else if (!enabled && (_owned & group) != 0)
            {
                Restore(group);
                _owned &= ~group;
                // Releasing exposure makes the next PrepareExposure treat the group as new and set
                // firstRun again.
                if (group == EffectGroup.Exposure) _exposureModeReady = false;
            }
        }

        /// <summary>
        /// Expects a single group bit. A combined mask matches no case, so nothing would be
        /// captured.
        /// </summary>
        private void Capture(EffectGroup group)
        {
            switch (group)
            {
                // Only the master switch is saved here; the bloom parameters are in the Bloom
                // group, so either group can be owned without the other.
                case EffectGroup.BloomSwitch: UseBloom = Target.useBloom; break;
                case EffectGroup.Bloom: BloomUseScreenBlend = Target.bloomUseScreenBlend; UseSeparableBlur = Target.useSeparableBlur; UseBloomStability = Target.useBloomStability; BloomDownsample = Target.bloomDownsample; BloomBlurPasses = Target.bloomBlurPasses; BloomIntensity = Target.bloomIntensity; BloomThreshold = Target.bloomThreshold; break;
                case EffectGroup.Dirt: UseLensDirt = Target.useLensDirt; DirtIntensity = Target.dirtIntensity; LensDirtTexture = Target.lensDirtTexture; break;
                case EffectGroup.Vignette: UseVignette = Target.useVignette; VignetteStart = Target.vignetteStart; VignetteEnd = Target.vignetteEnd; VignetteStrength = Target.vignetteStrength; VignetteColor = Target.vignetteColor; break;
                case EffectGroup.Exposure: UseExposure = Target.useExposure; ExposureMiddleGrey = Target.exposureMiddleGrey; ExposureLowerLimit = Target.exposureLowerLimit; ExposureUpperLimit = Target.exposureUpperLimit; ExposureSpeed = Target.exposureSpeed; break;
                case EffectGroup.Noise: UseNoise = Target.useNoise; NoiseScale = Target.noiseScale; NoiseIntensity = Target.noiseIntensity; break;
                case EffectGroup.Chromatic: UseChromaticAberration = Target.useChromaticAberration; ChromaticDistanceOne = Target.chromaticDistanceOne; ChromaticDistanceTwo = Target.chromaticDistanceTwo; ChromaticIntensity = Target.chromaticIntensity; UseChromaticBlur = Target.useChromaticBlur; ChromaticBlurWidth = Target.chromaticBlurWidth; break;
                case EffectGroup.Gamma: UseGammaCorrection = Target.useGammaCorrection; GammaValue = Target.gammaValue; break;
                case EffectGroup.Sharpen: UseSharpen = Target.useSharpen; SharpenAmount = Target.sharpenAmount; break;
                // Also saves the focus transform, because ApplyPrismValues clears it while depth
                // of field is overridden.
                case EffectGroup.Dof: UseDof = Target.useDof; UseNearDofBlur = Target.useNearDofBlur; DofNearFocusDistance = Target.dofNearFocusDistance; DofFocusPoint = Target.dofFocusPoint; DofFocusDistance = Target.dofFocusDistance; DofRadius = Target.dofRadius; DofBokehFactor = Target.dofBokehFactor; DofBlurSkybox = Target.dofBlurSkybox; DebugDofPass = Target.debugDofPass; DofForceMedian = Target.dofForceEnableMedian; DofFocusTransform = Target.dofFocusTransform; break;
                case EffectGroup.Fog: UseFog = Target.useFog; FogAffectSkybox = Target.fogAffectSkybox; FogIntensity = Target.fogIntensity; FogStartPoint = Target.fogStartPoint; FogDistance = Target.fogDistance; FogHeight = Target.fogHeight; FogColor = Target.fogColor; FogEndColor = Target.fogEndColor; break;
                case EffectGroup.Ao: UseAmbientObscurance = Target.useAmbientObscurance; AoIntensity = Target.aoIntensity; AoMinIntensity = Target.aoMinIntensity; AoRadius = Target.aoRadius; AoBias = Target.aoBias; AoDownsample = Target.aoDownsample; AoBlurIterations = Target.aoBlurIterations; AoLightingContribution = Target.aoLightingContribution; break;
            }
        }

        /// <summary>
        /// Writes back exactly the fields that Capture saved for the same group.
        /// </summary>
        private void Restore(EffectGroup group)
        {
            switch (group)
            {
                case EffectGroup.BloomSwitch: Target.useBloom = UseBloom; break;
                case EffectGroup.Bloom: Target.bloomUseScreenBlend = BloomUseScreenBlend; Target.useSeparableBlur = UseSeparableBlur; Target.useBloomStability = UseBloomStability; Target.bloomDownsample = BloomDownsample; Target.bloomBlurPasses = BloomBlurPasses; Target.bloomIntensity = BloomIntensity; Target.bloomThreshold = BloomThreshold; break;
                case EffectGroup.Dirt: Target.useLensDirt = UseLensDirt; Target.dirtIntensity = DirtIntensity; Target.lensDirtTexture = LensDirtTexture; break;
                case EffectGroup.Vignette: Target.useVignette = UseVignette; Target.vignetteStart = VignetteStart; Target.vignetteEnd = VignetteEnd; Target.vignetteStrength = VignetteStrength; Target.vignetteColor = VignetteColor; break;
                case EffectGroup.Exposure: Target.useExposure = UseExposure; Target.exposureMiddleGrey = ExposureMiddleGrey; Target.exposureLowerLimit = ExposureLowerLimit; Target.exposureUpperLimit = ExposureUpperLimit; Target.exposureSpeed = ExposureSpeed; break;
                case EffectGroup.Noise: Target.useNoise = UseNoise; Target.noiseScale = NoiseScale; Target.noiseIntensity = NoiseIntensity; break;
                case EffectGroup.Chromatic: Target.useChromaticAberration = UseChromaticAberration; Target.chromaticDistanceOne = ChromaticDistanceOne; Target.chromaticDistanceTwo = ChromaticDistanceTwo; Target.chromaticIntensity = ChromaticIntensity; Target.useChromaticBlur = UseChromaticBlur; Target.chromaticBlurWidth = ChromaticBlurWidth; break;
                case EffectGroup.Gamma: Target.useGammaCorrection = UseGammaCorrection; Target.gammaValue = GammaValue; break;
                case EffectGroup.Sharpen: Target.useSharpen = UseSharpen; Target.sharpenAmount = SharpenAmount; break;
                case EffectGroup.Dof: Target.useDof = UseDof; Target.useNearDofBlur = UseNearDofBlur; Target.dofNearFocusDistance = DofNearFocusDistance; Target.dofFocusPoint = DofFocusPoint; Target.dofFocusDistance = DofFocusDistance; Target.dofRadius = DofRadius; Target.dofBokehFactor = DofBokehFactor; Target.dofBlurSkybox = DofBlurSkybox; Target.debugDofPass = DebugDofPass; Target.dofForceEnableMedian = DofForceMedian; Target.dofFocusTransform = DofFocusTransform; break;
                case EffectGroup.Fog: Target.useFog = UseFog; Target.fogAffectSkybox = FogAffectSkybox; Target.fogIntensity = FogIntensity; Target.fogStartPoint = FogStartPoint; Target.fogDistance = FogDistance; Target.fogHeight = FogHeight; Target.fogColor = FogColor; Target.fogEndColor = FogEndColor; break;
                case EffectGroup.Ao: Target.useAmbientObscurance = UseAmbientObscurance; Target.aoIntensity = AoIntensity; Target.aoMinIntensity = AoMinIntensity; Target.aoRadius = AoRadius; Target.aoBias = AoBias; Target.aoDownsample = AoDownsample; Target.aoBlurIterations = AoBlurIterations; Target.aoLightingContribution = AoLightingContribution; break;
            }
        }

        /// <summary>
        /// Releases all twelve groups one by one. Own acts only on groups still owned, so calling
        /// this twice leaves the second call without effect.
        /// </summary>
        public void Restore()
        {
            if (Target == null) return;
            Own(EffectGroup.BloomSwitch, false); Own(EffectGroup.Bloom, false); Own(EffectGroup.Dirt, false);
            Own(EffectGroup.Vignette, false); Own(EffectGroup.Exposure, false); Own(EffectGroup.Noise, false);
            Own(EffectGroup.Chromatic, false); Own(EffectGroup.Gamma, false); Own(EffectGroup.Sharpen, false);
            Own(EffectGroup.Dof, false); Own(EffectGroup.Fog, false); Own(EffectGroup.Ao, false);
        }
    }

    /// <summary>
    /// Minimum gap, in unscaled seconds, between scans of the camera for new PrismEffects
    /// components.
    /// </summary>
    private const float TargetRetrySeconds = 1f;
    /// <summary>
    /// Reflection handle to the layer's private resources field. It is read to find the motion blur
    /// shader, and compared when swapping in a runtime copy.
    /// </summary>
    private static readonly FieldInfo LayerResources = AccessTools.Field(typeof(PostProcessLayer), "m_Resources");
    /// <summary>
    /// Reflection handle to Prism's private firstRun flag. Setting it true makes Prism rerun its
    /// first-update path.
    /// </summary>
    private static readonly FieldInfo PrismFirstRun = AccessTools.Field(typeof(PrismEffects), "firstRun");
    /// <summary>
    /// Getter of the bundle's renderer property. RemoveMotionBlur invokes it to ask each enabled
    /// effect which camera depth flags it needs.
    /// </summary>
    private static readonly MethodInfo BundleRenderer = AccessTools.PropertyGetter(typeof(PostProcessBundle), "renderer");
    /// <summary>
    /// The most recently awoken controller. All static entry points act through it and do nothing
    /// while it is null.
    /// </summary>
    private static SPTVFXPrismFxController _instance;
    /// <summary>
    /// While set, replaces the configured state as the source of effect values in LateUpdate.
    /// </summary>
    private static DemoPostFxState _playbackOverride;
    private static bool _cinematicFocusOverride;
    /// <summary>
    /// Defaults used until SetCinematicFocusOverride supplies clamped values; they are read only
    /// while _cinematicFocusOverride is true.
    /// </summary>
    private static float _cinematicFocusPoint = 5f, _cinematicFocusTransition = 3f, _cinematicAperture = 2.8f;
    /// <summary>
    /// Saved lens distortion values in order: intensity, scale, intensityX, intensityY, centerX,
    /// centerY. They are valid only while _lensOwned is true.
    /// </summary>
    private readonly float[] _lensSaved = new float[6];
    /// <summary>
    /// Saved color grading values in order: temperature, tint, contrast, saturation, hueShift. They
    /// are valid only while _gradeOwned is true.
    /// </summary>
    private readonly float[] _gradeSaved = new float[5];
    private Camera _camera;
    private Texture2D _fallbackDirtTexture;
    private PostProcessLayer _filterLayer;
    private CameraFilterState _filterState;
    private LensDistortion _lensSettings;
    private ColorGrading _gradeSettings;
    private bool _lensOwned, _gradeOwned, _lensEnabled, _gradeEnabled;
    private GradingMode _gradeMode;
    private SPTVFXAspectMask _aspectMask;
    /// <summary>
    /// Status text shown by RenderingStatus; one of off, connected, or waiting for camera stack.
    /// </summary>
    private string _filterStatus = "off";
    private PostProcessLayer _motionLayer;
    /// <summary>
    /// Effect state read by AfterNativeVolumes; null while motion blur is not connected.
    /// </summary>
    private DemoPostFxState _motionState;
    private MotionBlur _motionSettings;
    private bool _savedMotionEnabled, _ownsMotionSettings;
    private float _savedMotionAngle;
    private int _savedMotionSamples;
    /// <summary>
    /// Holds the layer's original resources and, when the blur shader was missing, the runtime copy
    /// that replaced them. Both are cleared on disconnect.
    /// </summary>
    private PostProcessResources _originalMotionResources, _ownedMotionResources;
    /// <summary>
    /// Depth and motion vector flags that the camera lacked when motion blur connected. Only these
    /// flags are candidates for removal on disconnect.
    /// </summary>
    private DepthTextureMode _addedMotionDepthFlags;
    private string _motionStatus = "Game managed";
    /// <summary>
    /// One entry per active PrismEffects component on the current camera that this controller has
    /// picked up.
    /// </summary>
    private readonly List<PrismState> _prismStates = [];
    /// <summary>
    /// Filled in place each frame from the user configuration, when no playback override is set.
    /// </summary>
    private readonly DemoPostFxState _configuredState = new();
    /// <summary>
    /// Buffer for GetComponents, reused for every scan.
    /// </summary>
    private readonly List<PrismEffects> _prismCandidates = [];
    /// <summary>
    /// True once Prism values have been written. This lets LateUpdate call RestorePrism once when
    /// all effects turn off, instead of every frame.
    /// </summary>
    private bool _postOverrideActive;
    /// <summary>
    /// Unscaled time before which the component scan is skipped. It is reset to zero on a camera
    /// change so the new camera is scanned at once.
    /// </summary>
    private float _nextTargetRetry;
    /// <summary>
    /// Depth flags this controller turned on that the camera did not already have; the flag below
    /// records that some were turned on.
    /// </summary>
    private DepthTextureMode _addedDepthTextureMode;
    private bool _capturedDepthTextureMode;
    /// <summary>
    /// The state used for Prism this frame, or null when Prism is not being overridden;
    /// ApplyRenderTimeOverrides reads it.
    /// </summary>
    private DemoPostFxState _activeRenderState;

    /// <summary>
    /// Decides whether the camera's layer can take lens and grade overrides this frame, and manages
    /// the aspect mask. The settings themselves are written later, in OverrideCameraFilterSettings
    /// during AfterNativeVolumes.
    /// </summary>
    private void ApplyCameraFilters(CameraFilterState state)
    {
        var cameraLayer = _camera != null ? _camera.GetComponent<PostProcessLayer>() : null;
        // If the camera's layer is no longer the attached one, saved values go back to the old
        // layer before anything else.
        if (_filterLayer && _filterLayer != cameraLayer) RemoveCameraFilters();
        if (_camera == null || state == null) { RemoveCameraFilters(); return; }
        _filterState = state;
        var active = state.LensEnabled || state.GradeEnabled;
        // Attaches only to an active layer whose bundles are initialised, and only when the lens
        // or grade filter is on; otherwise no layer is attached.
        _filterLayer = active && cameraLayer && cameraLayer.isActiveAndEnabled && cameraLayer.haveBundlesBeenInited ? cameraLayer : null;
        // When detached, owned settings are written back now, because OverrideCameraFilterSettings
        // will skip them from here on.
        if (!_filterLayer) RestoreCameraFilterSettings();
        _filterStatus = active ? (_filterLayer ? "connected" : "waiting for camera stack") : "off";

        // A positive aspect enables the mask, using the .25 and 3 limits passed to
        // CameraFilterState.Bound; zero or a negative value disables it.
        if (state.Aspect > 0f)
        {
            // Added once to the camera's GameObject and then reused; only RemoveCameraFilters
            // destroys it.
            if (!_aspectMask) _aspectMask = _camera.gameObject.AddComponent<SPTVFXAspectMask>();
            _aspectMask.Ratio = CameraFilterState.Bound(state.Aspect, .25f, 3f);
            _aspectMask.enabled = true;
        }
        else if (_aspectMask)
        {
            // Disabled but kept, so enabling the aspect again needs no new component.
            _aspectMask.Ratio = 0f;
            _aspectMask.enabled = false;
        }
    }

    /// <summary>
    /// Writes the saved values back into the same settings objects they came from, then drops
    /// ownership so a repeated call does nothing. BeforeNativeVolumes calls it every frame, so
    /// overrides last only from AfterNativeVolumes to the next BeforeNativeVolumes.
    /// </summary>
    private void RestoreCameraFilterSettings()
    {
        // Only restore owned effects, and never load the camera's profile.
        if (_lensOwned && _lensSettings)
        {
            var s = _lensSettings;
            s.enabled.value = _lensEnabled;
            s.intensity.value = _lensSaved[0]; s.scale.value = _lensSaved[1];
            s.intensityX.value = _lensSaved[2]; s.intensityY.value = _lensSaved[3];
            s.centerX.value = _lensSaved[4]; s.centerY.value = _lensSaved[5];
        }
        if (_gradeOwned && _gradeSettings)
        {
            var s = _gradeSettings;
            s.enabled.value = _gradeEnabled;
            s.gradingMode.value = _gradeMode;
            s.temperature.value = _gradeSaved[0]; s.tint.value = _gradeSaved[1];
            s.contrast.value = _gradeSaved[2]; s.saturation.value = _gradeSaved[3]; s.hueShift.value = _gradeSaved[4];
        }
        _lensOwned = _gradeOwned = false;
        _lensSettings = null;
        _gradeSettings = null;
    }

    /// <summary>
    /// Saves the layer's current lens and grade values, then overwrites them with the filter state.
    /// This runs only for the layer that ApplyCameraFilters attached.
    /// </summary>
    private void OverrideCameraFilterSettings(PostProcessLayer layer)
    {
        if (_filterLayer != layer || _filterState == null) return;
        var state = _filterState;
        if (state.LensEnabled)
        {
            // The settings instance fetched from the layer is the one both saved and overwritten,
            // and it is kept so restoring writes to the same object.
            var s = layer.GetSettings<LensDistortion>();
            _lensSettings = s;
            _lensOwned = true;
            // The save must come after BeforeNativeVolumes has restored the previous frame;
            // otherwise this frame's save would capture last frame's override as the original.
            _lensEnabled = s.enabled.value;
            _lensSaved[0] = s.intensity.value; _lensSaved[1] = s.scale.value; _lensSaved[2] = s.intensityX.value;
            _lensSaved[3] = s.intensityY.value; _lensSaved[4] = s.centerX.value; _lensSaved[5] = s.centerY.value;
            s.enabled.value = true;
            s.intensity.value = CameraFilterState.Bound(state.Distortion, -100f, 100f);
            s.scale.value = CameraFilterState.Bound(state.LensScale, .5f, 2f, 1f);
            // The per-axis multipliers and the center are reset, so only the configured intensity
            // and scale shape the distortion.
            s.intensityX.value = s.intensityY.value = 1f;
            s.centerX.value = s.centerY.value = 0f;
        }
        if (state.GradeEnabled)
        {
            var s = layer.GetSettings<ColorGrading>();
            _gradeSettings = s;
            _gradeOwned = true;
            _gradeEnabled = s.enabled.value;
            _gradeMode = s.gradingMode.value;
            _gradeSaved[0] = s.temperature.value; _gradeSaved[1] = s.tint.value; _gradeSaved[2] = s.contrast.value;
            _gradeSaved[3] = s.saturation.value; _gradeSaved[4] = s.hueShift.value;
            s.enabled.value = true;
            // The grading mode is forced too; the original mode is kept in _gradeMode and restored
            // with the other values.
            s.gradingMode.value = GradingMode.LowDefinitionRange;
            s.temperature.value = CameraFilterState.Bound(state.Temperature, -100f, 100f);
            s.tint.value = CameraFilterState.Bound(state.Tint, -100f, 100f);
            s.contrast.value = CameraFilterState.Bound(state.Contrast, -100f, 100f);
            s.saturation.value = CameraFilterState.Bound(state.Saturation, -100f, 100f);
            s.hueShift.value = CameraFilterState.Bound(state.Hue, -180f, 180f);
        }
    }

    /// <summary>
    /// Full detach: restores owned settings, forgets the layer and state, and destroys the aspect
    /// mask. Unity's Destroy takes effect at the end of the frame, so the mask is disabled first to
    /// stop it at once.
    /// </summary>
    private void RemoveCameraFilters()
    {
        RestoreCameraFilterSettings();
        _filterLayer = null;
        _filterState = null;
        _filterStatus = "off";
        if (_aspectMask)
        {
            _aspectMask.Ratio = 0f;
            _aspectMask.enabled = false;
            Destroy(_aspectMask);
        }
        _aspectMask = null;
    }

    /// <summary>
    /// Builds a one-line summary, for example "Camera: X  /  Prism connected  /  Motion blur:
    /// connected  /  Filters: off", or a prompt when there is no controller or camera.
    /// </summary>
    internal static string RenderingStatus
    {
        get
        {
            var controller = _instance;
            if (controller == null || controller._camera == null)
                return "Open a raid or demo to preview rendering.";
            return "Camera: " + controller._camera.name +
                "  /  " + (controller._prismStates.Count > 0 ? "Prism connected" : "Prism ready when an effect is enabled") +
                "  /  Motion blur: " + controller._motionStatus + "  /  Filters: " + controller._filterStatus;
        }
    }

    /// <summary>
    /// Attaches motion blur to the camera's layer and stores this frame's state. The blur settings
    /// are written in AfterNativeVolumes. The first connection to a layer may swap in a copy of its
    /// resources that carries a usable blur shader.
    /// </summary>
    private void ApplyMotionBlur(DemoPostFxState fx)
    {
        var layer = _camera != null ? _camera.GetComponent<PostProcessLayer>() : null;
        // A different layer, or none, detaches from the previous one, so its settings and
        // resources are restored first.
        if (_motionLayer != layer) RemoveMotionBlur();
        if (layer == null || !layer.isActiveAndEnabled || !layer.haveBundlesBeenInited)
        {
            RemoveMotionBlur();
            _motionStatus = "waiting for camera stack";
            return;
        }
        // The camera needs motion vector support and RGHalf render textures; without them the
        // method reports and stops.
        if (!SystemInfo.supportsMotionVectors || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf))
        {
            _motionStatus = "motion vectors unsupported";
            return;
        }

        // One-time setup per layer connection; later frames skip straight to storing the state.
        if (_motionLayer == null)
        {
            var resources = LayerResources.GetValue(layer) as PostProcessResources;
            if (resources == null || resources.shaders == null)
            {
                _motionStatus = "camera resources unavailable";
                return;
            }

            // Do not mutate the camera's shared profile. If its shader is stripped,
            // use a runtime-owned Resources override for this camera only.
            var shader = resources.shaders.motionBlur;
            if (shader == null || !shader.isSupported)
            {
                // Falls back to looking the shader up by name when the layer's own resources lack
                // a supported one.
                shader = Shader.Find("Hidden/PostProcessing/MotionBlur");
                if (shader == null || !shader.isSupported)
                {
                    _motionStatus = "waiting for shipped blur shader";
                    return;
                }
                // The original is kept so RemoveMotionBlur can reinitialise the layer with it. The
                // copy is hidden and not saved with the scene, so it must be destroyed explicitly
                // on disconnect.
                _originalMotionResources = resources;
                _ownedMotionResources = Instantiate(resources);
                _ownedMotionResources.name = "SPTVFX camera rendering resources";
                _ownedMotionResources.hideFlags = HideFlags.HideAndDontSave;
                _ownedMotionResources.shaders.motionBlur = shader;
                layer.Init(_ownedMotionResources);
            }
            _motionLayer = layer;
            // Records which of these flags the camera lacked at this moment. For example, a camera
            // with only Depth set gives MotionVectors.
            _addedMotionDepthFlags = (DepthTextureMode.Depth | DepthTextureMode.MotionVectors) & ~_camera.depthTextureMode;
            // The layer's history is reset when the connection starts.
            layer.ResetHistory();
        }

        // Stored every frame, so AfterNativeVolumes always reads the current shutter angle and
        // sample count.
        _motionState = fx;
        _motionStatus = "connected";
    }

    /// <summary>
    /// Puts saved values back on the given layer before the game's volumes run. Whatever runs
    /// between this and AfterNativeVolumes sees the original values, and the next save does not
    /// capture this controller's own overrides.
    /// </summary>
    internal static void BeforeNativeVolumes(PostProcessLayer layer)
    {
        if (_instance != null && _instance._filterLayer == layer) _instance.RestoreCameraFilterSettings();
        if (_instance != null && _instance._motionLayer == layer) _instance.RestoreMotionSettings();
    }

    /// <summary>
    /// Reapplies the filter overrides, then saves and overrides motion blur if this layer is the
    /// connected one. Example: a shutter angle of 400 becomes 360, and 2 samples become 4.
    /// </summary>
    internal static void AfterNativeVolumes(PostProcessLayer layer)
    {
        var instance = _instance;
        if (instance != null) instance.OverrideCameraFilterSettings(layer);
        if (instance == null || instance._motionLayer != layer || instance._motionState == null) return;

        var fx = instance._motionState;
        var motionBlur = layer.GetSettings<MotionBlur>();
        instance._motionSettings = motionBlur;
        instance._savedMotionEnabled = motionBlur.enabled.value;
        instance._savedMotionAngle = motionBlur.shutterAngle.value;
        instance._savedMotionSamples = motionBlur.sampleCount.value;
        instance._ownsMotionSettings = true;

        motionBlur.enabled.value = true;
        motionBlur.shutterAngle.value = Mathf.Clamp(fx.MotionBlurShutterAngle, 0f, 360f);
        motionBlur.sampleCount.value = Mathf.Clamp(fx.MotionBlurSamples, 4, 32);
    }

    /// <summary>
    /// Writes back the three saved motion blur values if they were captured, then drops the
    /// reference, so later calls do nothing.
    /// </summary>
    private void RestoreMotionSettings()
    {
        if (_ownsMotionSettings && _motionSettings != null)
        {
            _motionSettings.enabled.value = _savedMotionEnabled;
            _motionSettings.shutterAngle.value = _savedMotionAngle;
            _motionSettings.sampleCount.value = _savedMotionSamples;
        }
        _ownsMotionSettings = false;
        _motionSettings = null;
    }

    /// <summary>
    /// Disconnects motion blur: restores settings, reinitialises the layer with its original
    /// resources, and removes the depth flags it added that nothing else needs.
    /// </summary>
    private void RemoveMotionBlur()
    {
        RestoreMotionSettings();
        if (_motionLayer != null)
        {
            // The original resources are reinstated only if the layer still uses this controller's
            // copy; resources set by anything else are left alone.
            if (_ownedMotionResources != null &&
                LayerResources.GetValue(_motionLayer) as PostProcessResources == _ownedMotionResources)
                _motionLayer.Init(_originalMotionResources);
            if (_motionLayer.haveBundlesBeenInited) _motionLayer.ResetHistory();
            if (_camera != null && _motionLayer.haveBundlesBeenInited)
            {
                var required = DepthTextureMode.None;
                // Collects the depth flags each enabled effect's renderer asks for, so the flags
                // they need are not removed.
                foreach (var type in PostProcessManager.instance.settingsTypes.Keys)
                {
                    var bundle = _motionLayer.GetBundle(type);
                    if (bundle.settings.enabled.value)
                        required |= ((PostProcessEffectRenderer)BundleRenderer.Invoke(bundle, null)).GetCameraFlags();
                }
                // Temporal antialiasing needs both depth and motion vectors, so it keeps both
                // flags.
                if (_motionLayer.antialiasingMode == PostProcessLayer.Antialiasing.TemporalAntialiasing)
                    required |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;
                if (_motionLayer.fog.enabled) required |= DepthTextureMode.Depth;
                // Prism depth of field, fog and ambient obscurance read depth, so an active Prism
                // using any of them keeps Depth.
                var prism = _camera.GetComponent<PrismEffects>();
                if (prism != null && prism.isActiveAndEnabled &&
                    (prism.useDof || prism.useFog || prism.useAmbientObscurance))
                    required |= DepthTextureMode.Depth;
                // Clears only flags this controller added that are not required. Example: added
                // Depth and MotionVectors, required Depth, so only MotionVectors is cleared.
                _camera.depthTextureMode &= ~(_addedMotionDepthFlags & ~required);
            }
        }
        // The copy is destroyed only after the layer has been given back its original resources.
        if (_ownedMotionResources != null) Destroy(_ownedMotionResources);
        _motionLayer = null;
        _motionState = null;
        _addedMotionDepthFlags = DepthTextureMode.None;
        _originalMotionResources = _ownedMotionResources = null;
        // Marks the camera's motion blur as back under the game's control.
        _motionStatus = "game managed";
    }

    /// <summary>
    /// Drops temporal state after a camera cut. It resets upscaler history for the controller's
    /// camera (or the demo render camera when there is no controller), forces each tracked Prism
    /// component to rerun its first update, and resets the layer's history.
    /// </summary>
    internal static void NotifyCameraCut()
    {
        var instance = _instance;
        PoseUpscalerHistory.Reset(instance != null && instance._camera != null ? instance._camera : SPTVFXDemoController.WorldRenderCamera);
        if (instance == null) return;
        for (var i = 0; i < instance._prismStates.Count; i++)
        {
            var state = instance._prismStates[i];
            if (state.Target != null) PrismFirstRun?.SetValue(state.Target, true);
        }
        var layer = instance._camera != null ? instance._camera.GetComponent<PostProcessLayer>() : null;
        if (layer != null && layer.haveBundlesBeenInited) layer.ResetHistory();
    }

    /// <summary>
    /// The newest instance takes over all static entry points.
    /// </summary>
    [UsedImplicitly]
    private void Awake() => _instance = this;

    public static void SetPlaybackOverride(DemoPostFxState state) => _playbackOverride = state;

    public static void ClearPlaybackOverride() => _playbackOverride = null;

    /// <summary>
    /// Turns the cinematic focus override on with clamped values. For example, an aperture of 32
    /// becomes 22, and a focus point of 0 becomes .1.
    /// </summary>
    public static void SetCinematicFocusOverride(float focusPoint, float focusTransition, float aperture)
    {
        _cinematicFocusOverride = true;
        _cinematicFocusPoint = Mathf.Clamp(focusPoint, .1f, 1000f);
        _cinematicFocusTransition = Mathf.Clamp(focusTransition, .05f, 100f);
        _cinematicAperture = Mathf.Clamp(aperture, .7f, 22f);
    }

    public static void ClearCinematicFocusOverride() => _cinematicFocusOverride = false;

    /// <summary>
    /// Rewrites the exposure fields from the active render state on a Prism component, only when
    /// exposure is enabled this frame and the component is one this controller tracks; otherwise it
    /// returns without changes.
    /// </summary>
    internal static void ApplyRenderTimeOverrides(PrismEffects target)
    {
        var controller = _instance;
        var fx = controller != null ? controller._activeRenderState : null;
        if (target == null || fx == null || !fx.ExposureEnabled) return;
        foreach (var state in controller._prismStates)
        {
            if (state.Target != target) continue;
            ApplyExposureValues(target, fx);
            return;
        }
    }

    /// <summary>
    /// Per-frame driver: it picks the camera, chooses the effect state, then applies or removes
    /// Prism values, motion blur and camera filters in that order.
    /// </summary>
    [UsedImplicitly]
    private void LateUpdate()
    {
        var world = Singleton<GameWorld>.Instance;
        var inRaid = world?.MainPlayer != null;
        // The demo render camera takes priority; otherwise the raid camera is resolved. With no
        // main player, the target is null and everything is removed.
        var target = inRaid ? (SPTVFXDemoController.WorldRenderCamera ?? ResolveRaidCamera(world.MainPlayer)) : null;
        if (_camera != target)
        {
            // All saved state refers to the old camera's objects, so it is restored before the
            // camera reference changes.
            RestoreAll();
            _camera = target;
            _nextTargetRetry = 0f;
        }

        var fx = _playbackOverride;
        if (fx == null)
        {
            // Without a playback override, the user configuration is copied into the reused state
            // object.
            DemoPostFxState.CaptureConfiguredInto(_configuredState);
            fx = _configuredState;
        }
        // Prism is also needed when only the cinematic focus override is active, because that
        // override drives depth of field.
        var apply = inRaid && (fx.AnyPrismEnabled || _cinematicFocusOverride);
        var applyMotionBlur = inRaid && fx.MotionBlurEnabled;
        _activeRenderState = apply ? fx : null;
        if (apply)
        {
            EnsurePrismTargets();
            // No writes happen until at least one PrismEffects component has been found.
            if (_prismStates.Count > 0) ApplyPrismValues(fx);
        }
        else if (_postOverrideActive)
        {
            // Runs once on the frame all Prism effects turn off; _postOverrideActive stops repeat
            // calls.
            RestorePrism();
        }
        if (applyMotionBlur) ApplyMotionBlur(fx);
        else RemoveMotionBlur();

        if (inRaid)
        {
            // Filters are captured every frame. In preview mode the configured filters win even
            // during playback; otherwise the filters of the chosen state apply.
            CameraFilterConfig.CaptureInto(_configuredState.Filters);
            ApplyCameraFilters(CameraFilterConfig.Preview ? _configuredState.Filters : fx.Filters);
        }
        else RemoveCameraFilters();
    }

    /// <summary>
    /// Tries the camera manager, then the player's camera controller, then Camera.main, and may
    /// return null.
    /// </summary>
    private static Camera ResolveRaidCamera(EFT.Player player)
    {
        if (CameraManager.Exist && CameraManager.Instance.Camera != null) return CameraManager.Instance.Camera;
        var controller = player?.GetComponent<PlayerCameraController>();
        return controller?.Camera ?? Camera.main;
    }

    /// <summary>
    /// Keeps _prismStates matched to the active PrismEffects on the current camera. Stale entries
    /// are restored and dropped at once, while new components are looked for at most once per
    /// TargetRetrySeconds.
    /// </summary>
    private void EnsurePrismTargets()
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited.
        for (var i = _prismStates.Count - 1; i >= 0; i--)
        {
            var state = _prismStates[i];
            // Drops entries whose component was destroyed, disabled or is no longer on the current
            // camera, restoring their originals first.
            if (state.Target == null || !state.Target.isActiveAndEnabled || state.Target.gameObject != _camera?.gameObject)
            {
                state.Restore();
                _prismStates.RemoveAt(i);
            }
        }

        if (_camera == null || Time.unscaledTime < _nextTargetRetry) return;
        _nextTargetRetry = Time.unscaledTime + TargetRetrySeconds;
        // Fills the reused buffer with every PrismEffects on the camera.
        _camera.GetComponents(_prismCandidates);
        foreach (var candidate in _prismCandidates)
        {
            if (!candidate.isActiveAndEnabled) continue;
            var alreadyOwned = false;
            // Skips components already tracked, so no component gets two states and its originals
            // are never captured twice.
            foreach (var state in _prismStates) if (state.Target == candidate) { alreadyOwned = true; break; }
            if (!alreadyOwned) _prismStates.Add(new PrismState(candidate));
        }
    }

    /// <summary>
    /// For each tracked component, Own first moves every group to match this frame's enable flags.
    /// Values are then written only for enabled groups; disabled groups were already restored by
    /// Own.
    /// </summary>
    private void ApplyPrismValues(DemoPostFxState fx)
    {
        if (_prismStates.Count == 0) return;

        var bloom = fx.BloomEnabled;
        var dirt = fx.LensDirtEnabled;
        var vignette = fx.VignetteEnabled;
        var exposure = fx.ExposureEnabled;
        var depthOfField = fx.DofEnabled || _cinematicFocusOverride;
        var fog = fx.FogEnabled;
        var needsDepth = false;
        // Blend factor between the component's original bloom and the configured bloom, clamped to
        // 0..1.
        var weight = Mathf.Clamp01(fx.BloomWeight);
        foreach (var state in _prismStates)
        {
            var target = state.Target; if (target == null) continue;
            // The master switch is owned while either bloom or dirt is on, because dirt also needs
            // useBloom.
            state.Own(EffectGroup.BloomSwitch, bloom || dirt);
            state.Own(EffectGroup.Bloom, bloom);
            state.Own(EffectGroup.Dirt, dirt);
            state.Own(EffectGroup.Vignette, vignette);
            state.Own(EffectGroup.Exposure, exposure);
            state.Own(EffectGroup.Noise, fx.NoiseEnabled);
            state.Own(EffectGroup.Chromatic, fx.ChromaticEnabled);
            state.Own(EffectGroup.Gamma, fx.GammaEnabled);
            state.Own(EffectGroup.Sharpen, fx.SharpenEnabled);
            state.Own(EffectGroup.Dof, depthOfField);
            state.Own(EffectGroup.Fog, fog);
            state.Own(EffectGroup.Ao, fx.AoEnabled);

            if (bloom)
            {
                // Example: original intensity .5, configured 2, weight .5 gives 1.25. At weight 0
                // the original is kept.
                target.bloomIntensity = Mathf.Lerp(state.BloomIntensity, fx.BloomIntensity, weight);
                target.bloomThreshold = Mathf.Lerp(state.BloomThreshold, Mathf.Clamp(fx.BloomThreshold, -2f, 2f), weight);
                target.bloomBlurPasses = Mathf.Clamp(fx.BloomBlurPasses, 0, 12);
                target.bloomDownsample = Mathf.Clamp(fx.BloomDownsample, 1, 12);
                target.bloomUseScreenBlend = fx.BloomScreenBlend;
                target.useSeparableBlur = fx.BloomSeparableBlur;
                target.useBloomStability = fx.BloomStability;
            }
            if (dirt)
            {
                target.useLensDirt = true;
                target.dirtIntensity = fx.LensDirtIntensity;
                // The procedural texture is used only when the component has none; the original
                // null is saved in the Dirt group and restored later.
                if (target.lensDirtTexture == null) target.lensDirtTexture = GetFallbackDirtTexture();
            }
            if (bloom || dirt) target.useBloom = true;
            if (vignette)
            {
                target.useVignette = true;
                target.vignetteStrength = fx.VignetteIntensity;
                // Smoothness 0 gives start .72 and end .12, 1 gives .98 and .62, and .5 gives .85
                // and .37. The color is always black.
                var softness = Mathf.Clamp01(fx.VignetteSmoothness);
                target.vignetteStart = Mathf.Lerp(.72f, .98f, softness);
                target.vignetteEnd = Mathf.Lerp(.12f, .62f, softness);
                target.vignetteColor = Color.black;
            }
            if (exposure)
            {
                // Exposure is prepared before the values are written, so a change of mode resets
                // Prism's first run in the same frame.
                state.PrepareExposure(fx.AdaptiveExposure);
                ApplyExposureValues(target, fx);
            }
            if (fx.NoiseEnabled)
            {
                target.useNoise = true;
                target.noiseScale = fx.NoiseScale;
                target.noiseIntensity = fx.NoiseIntensity;
            }
            if (fx.ChromaticEnabled)
            {
                target.useChromaticAberration = true;
                target.chromaticIntensity = Mathf.Clamp01(fx.ChromaticIntensity);
                var a = Mathf.Clamp01(fx.ChromaticStart);
                var b = Mathf.Clamp01(fx.ChromaticEnd);
                // Sorting keeps distance one at or below distance two; for example, start .8 and
                // end .3 give .3 and .8.
                target.chromaticDistanceOne = Mathf.Min(a, b);
                target.chromaticDistanceTwo = Mathf.Max(a, b);
                target.useChromaticBlur = fx.ChromaticBlur;
                target.chromaticBlurWidth = fx.ChromaticBlurWidth;
            }
            if (fx.GammaEnabled)
            {
                target.useGammaCorrection = true;
                target.gammaValue = fx.Gamma;
            }
            if (fx.SharpenEnabled)
            {
                target.useSharpen = true;
                target.sharpenAmount = fx.Sharpen;
            }
            if (depthOfField)
            {
                target.useDof = true;
                // The transform is cleared so the numeric focus values below are the ones set; the
                // original transform comes back with the Dof group.
                target.dofFocusTransform = null;
                // Prism's debug pass replaces the composited image; it is not an optional effect mask.
                target.debugDofPass = false;
                target.dofForceEnableMedian = true;
                if (_cinematicFocusOverride)
                {
                    // Maps aperture 22 to 0 and .7 to 1. At the default 2.8 this gives about .90,
                    // so the radius is about 1.81 and the bokeh about 91.
                    var lens = Mathf.InverseLerp(22f, .7f, _cinematicAperture);
                    target.dofFocusPoint = _cinematicFocusPoint;
                    target.dofFocusDistance = _cinematicFocusTransition;
                    target.dofRadius = Mathf.Lerp(.05f, 2f, lens);
                    target.dofBokehFactor = Mathf.Lerp(10f, 100f, lens);
                    target.useNearDofBlur = true;
                    // Near blur starts the transition distance in front of the focus point, but
                    // never closer than .1; the defaults give 5 - 3 = 2.
                    target.dofNearFocusDistance = Mathf.Max(.1f, _cinematicFocusPoint - _cinematicFocusTransition);
                    target.dofBlurSkybox = true;
                }
                else
                {
                    target.dofFocusPoint = fx.DofFocusPoint;
                    target.dofFocusDistance = fx.DofFocusDistance;
                    target.dofRadius = fx.DofRadius;
                    target.dofBokehFactor = fx.DofBokeh;
                    target.useNearDofBlur = fx.DofNearBlur;
                    target.dofNearFocusDistance = fx.DofNearDistance;
                    target.dofBlurSkybox = fx.DofBlurSkybox;
                }
            }
            if (fog)
            {
                target.useFog = true;
                target.fogAffectSkybox = fx.FogAffectsSkybox;
                target.fogIntensity = Mathf.Clamp01(fx.FogIntensity);
                target.fogStartPoint = Mathf.Clamp(fx.FogStart, 0f, 500f);
                target.fogDistance = Mathf.Clamp(fx.FogDistance, 1f, 1000f);
                target.fogHeight = Mathf.Clamp(fx.FogHeight, 0f, 10f);
                target.fogColor = fx.FogColor;
                target.fogEndColor = fx.FogEndColor;
            }
            if (fx.AoEnabled)
            {
                target.useAmbientObscurance = true;
                target.aoIntensity = Mathf.Clamp(fx.AoIntensity, 0f, 4f);
                // Minimum intensity stays at the component's captured original rather than a
                // configured value.
                target.aoMinIntensity = state.AoMinIntensity;
                target.aoRadius = Mathf.Clamp(fx.AoRadius, .05f, 5f);
                target.aoBias = Mathf.Clamp(fx.AoBias, 0f, .5f);
                target.aoDownsample = fx.AoDownsample;
                target.aoBlurIterations = Mathf.Clamp(fx.AoBlurIterations, 0, 3);
                target.aoLightingContribution = Mathf.Clamp01(fx.AoLightingContribution);
            }
            // Depth is needed whenever any component uses depth of field, fog or ambient
            // obscurance this frame.
            needsDepth |= depthOfField || fog || fx.AoEnabled;
        }
        // Ambient obscurance also requests depth normals.
        SetCameraDepthTextureOwned(needsDepth, fx.AoEnabled);
        _postOverrideActive = true;
    }

    /// <summary>
    /// Writes exposure limits as powers of two of stops clamped to -6..6. Fixed exposure pins both
    /// limits to one value with a speed of 1000; for example, 1 stop gives 2 and -6 gives 1/64.
    /// Adaptive exposure sorts the two limits; for example, lower 2 and upper -1 give .5 and 4.
    /// </summary>
    private static void ApplyExposureValues(PrismEffects target, DemoPostFxState fx)
    {
        target.useExposure = true;
        var exposure = Mathf.Clamp(fx.Exposure, -6f, 6f);
        if (!fx.AdaptiveExposure)
        {
            target.exposureMiddleGrey = .12f;
            target.exposureLowerLimit = Mathf.Pow(2f, exposure);
            target.exposureUpperLimit = Mathf.Pow(2f, exposure);
            target.exposureSpeed = 1000f;
            return;
        }
        var lower = Mathf.Clamp(fx.ExposureLowerLimit, -6f, 6f);
        var upper = Mathf.Clamp(fx.ExposureUpperLimit, -6f, 6f);
        target.exposureMiddleGrey = .12f;
        target.exposureLowerLimit = Mathf.Pow(2f, Mathf.Min(lower, upper));
        target.exposureUpperLimit = Mathf.Pow(2f, Mathf.Max(lower, upper));
        target.exposureSpeed = Mathf.Clamp(fx.ExposureSpeed, .1f, 20f);
    }

    /// <summary>
    /// Restores every component before the depth flags are released. SetCameraDepthTextureOwned
    /// then reads the restored Prism flags, not this controller's overrides, before the list is
    /// cleared.
    /// </summary>
    private void RestorePrism()
    {
        _activeRenderState = null;
        foreach (var state in _prismStates) state?.Restore();
        SetCameraDepthTextureOwned(false);
        _prismStates.Clear();
        _postOverrideActive = false;
    }

    /// <summary>
    /// Turning ownership on adds the needed flags and records the ones the camera lacked. Turning
    /// it off removes only the recorded flags that neither the layer nor any active tracked Prism
    /// component still needs.
    /// </summary>
    private void SetCameraDepthTextureOwned(bool owned, bool depthNormals = false)
    {
        if (_camera == null) return;
        if (owned)
        {
            var needed = DepthTextureMode.Depth | (depthNormals ? DepthTextureMode.DepthNormals : DepthTextureMode.None);
            // Accumulates over frames. For example, if the camera already had Depth and AO asks
            // for DepthNormals, only DepthNormals is recorded.
            _addedDepthTextureMode |= needed & ~_camera.depthTextureMode;
            _camera.depthTextureMode |= needed;
            _capturedDepthTextureMode = true;
            return;
        }
        // If nothing was turned on, nothing is undone.
        if (!_capturedDepthTextureMode) return;
        var required = DepthTextureMode.None;
        var layer = _camera.GetComponent<PostProcessLayer>();
        if (layer && layer.isActiveAndEnabled) required |= layer.cameraDepthFlags;
        foreach (var state in _prismStates)
        {
            var target = state.Target;
            if (target == null || !target.isActiveAndEnabled) continue;
            if (target.useDof || target.useFog || target.useAmbientObscurance) required |= DepthTextureMode.Depth;
            if (target.useAmbientObscurance) required |= DepthTextureMode.DepthNormals;
        }
        // Clears only recorded flags not in required, then forgets the record.
        _camera.depthTextureMode &= ~(_addedDepthTextureMode & ~required);
        _addedDepthTextureMode = DepthTextureMode.None;
        _capturedDepthTextureMode = false;
    }

    /// <summary>
    /// Undoes filters, Prism values and motion blur on the current camera; each step does nothing
    /// when it has nothing to undo.
    /// </summary>
    private void RestoreAll()
    {
        RemoveCameraFilters();
        RestorePrism();
        RemoveMotionBlur();
    }
    /// <summary>
    /// Creates the 64 by 64 grayscale dirt texture once and caches it; OnDestroy destroys it.
    /// </summary>
    private Texture2D GetFallbackDirtTexture()
    {
        if (_fallbackDirtTexture != null) return _fallbackDirtTexture;
        _fallbackDirtTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "SPTVFX Procedural Lens Dirt", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var pixels = new Color[64 * 64];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                var u = x / 64f; var v = y / 64f;
                // Dirt is grayscale luminance multiplied by the bloom result, not a colored overlay.
                var star = Mathf.Clamp01((Mathf.Abs(u - .5f) + Mathf.Abs(v - .5f)) * 1.4f);
                // Perlin values up to .52 give 0, and values from about .94 up give 1, which
                // leaves sparse blotches scaled by the star factor.
                var noise = Mathf.Clamp01((Mathf.PerlinNoise(u * 14f, v * 14f) - .52f) * 2.4f) * star;
                pixels[y * 64 + x] = new Color(noise, noise, noise, 1f);
            }
        }
        _fallbackDirtTexture.SetPixels(pixels);
        // Uploads without mipmaps and releases the CPU copy, so the pixels cannot be read or
        // changed afterwards.
        _fallbackDirtTexture.Apply(false, true);
        return _fallbackDirtTexture;
    }

    /// <summary>
    /// Disabling restores everything, so no override outlives the component.
    /// </summary>
    [UsedImplicitly]
    private void OnDisable() => RestoreAll();

    /// <summary>
    /// RestoreAll runs again after OnDisable and does nothing when nothing is owned. The static
    /// reference is cleared only if it still points here, and the cached texture is destroyed.
    /// </summary>
    [UsedImplicitly]
    private void OnDestroy()
    {
        RestoreAll();
        if (_instance == this) _instance = null;
        if (_fallbackDirtTexture != null) Destroy(_fallbackDirtTexture);
    }
}
