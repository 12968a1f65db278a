/*
 * Registers a BepInEx plugin whose Start method binds every user setting into the plugin's config
 * file, enables the game patches one at a time, and then adds a series of controller components to
 * the plugin's own GameObject. Settings live in internal static ConfigEntry fields, so patches and
 * controllers can read them without a reference to the plugin. Those fields are assigned only by
 * InitConfiguration and its per-section binders, which Start runs before creating any patch or
 * controller. Each patch and controller starts inside its own try block, so a failure is logged
 * and startup goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EFT;
using EFT.Weather;
using JetBrains.Annotations;
using QUADENIA.MELVERIO.Patches;
using Systems.Effects;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO;

/// <summary>
/// BepInEx names the config file after this GUID, as com.quadenia.melverio.cfg in the config folder.
/// Changing the GUID makes every setting start again from its default. The version argument must be
/// a compile-time constant because it is used inside an attribute.
/// </summary>
[BepInPlugin("com.quadenia.melverio", "SPTVFX", PluginVersion)]
public class MELVERIOPlugin : BaseUnityPlugin
{
    /// <summary>
    /// PluginDisplayVersion is concatenated from this constant at compile time, so changing it
    /// updates the attribute's version and the display string together.
    /// </summary>
    internal const string PluginVersion = "1.0.0";
    /// <summary>
    /// Bound near the end of InitConfiguration in its own "Gameplay - Bots" section. Like every
    /// static entry in this class, it is null until Start has called InitConfiguration.
    /// </summary>
    internal static ConfigEntry<bool> ManualBots;
    /// <summary>
    /// Display-only version string: the plugin version followed by a fixed suffix. Because both
    /// parts are constants, the result is also a compile-time constant.
    /// </summary>
    internal const string PluginDisplayVersion = PluginVersion + " ● 2026-11-02";

    /// <summary>
    /// Section titles double as the section keys in the cfg file. BepInEx finds a setting by
    /// section plus key, so changing any of these strings makes the affected settings start again
    /// from their defaults, and values saved under the old title are no longer read.
    /// </summary>
    private const string OverlaySectionName = "User Interface";
    private const string KeybindSectionName = "Keybinds";
    private const string CameraMovementSectionName = "Camera - Movement";
    private const string CameraSmoothingSectionName = "Camera - Smoothing";
    private const string CameraFovSectionName = "Camera - FOV";
    private const string CameraRollSectionName = "Camera - Roll";
    private const string CameraOptionsSectionName = "Camera - Options";
    private const string CharacterSectionName = "Character";
    private const string EnvironmentSectionName = "Environment";
    private const string PostProcessingSectionName = "Post Processing";
    private const string DebugSectionName = "Debug";
    private const string DemoSectionName = "Demos";
    private const string WorldEditorControlsSectionName = "Map Editor - Controls";
    private const string FallDamageSectionName = "Fall Damage";


    /// <summary>
    /// Shortcuts for freecam, replay, driving, the map editor and the animation editor, all
    /// assigned in BindKeybinds and BindWorldEditorControls. The Drive and Animator shortcuts use
    /// sections named by string literals rather than the constants above, so the same renaming rule
    /// applies to those literals.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> ToggleFreecamMode;
    internal static ConfigEntry<KeyboardShortcut> ToggleFreecamControls;
    internal static ConfigEntry<KeyboardShortcut> TeleportToCamera;
    internal static ConfigEntry<KeyboardShortcut> ToggleUi;
    internal static ConfigEntry<KeyboardShortcut> PausePlayback;
    internal static ConfigEntry<KeyboardShortcut> ToggleSmoothing;
    internal static ConfigEntry<KeyboardShortcut> ResetCameraFov;
    internal static ConfigEntry<KeyboardShortcut> ResetCameraRoll;
    internal static ConfigEntry<KeyboardShortcut> ToggleOverlay;
    internal static ConfigEntry<KeyboardShortcut> ToggleKeyframeEditor;
    internal static ConfigEntry<KeyboardShortcut> ToggleDemoEditor;
    internal static ConfigEntry<KeyboardShortcut> StopDemoRecording;
    internal static ConfigEntry<KeyboardShortcut> SaveReplayBuffer;
    internal static ConfigEntry<KeyboardShortcut> ToggleReplayBuffer;
    /// <summary>
    /// Replay buffer settings. The toggle and the duration preset are plain entries, while the
    /// custom length carries a 5 to 600 second range that BepInEx enforces whenever the value is
    /// set or loaded.
    /// </summary>
    internal static ConfigEntry<bool> ReplayBufferEnabled;
    internal static ConfigEntry<ReplayBufferDuration> ReplayBufferPreset;
    internal static ConfigEntry<float> ReplayBufferCustomSeconds;
    internal static ConfigEntry<KeyboardShortcut> DriveAccelerate;
    internal static ConfigEntry<KeyboardShortcut> DriveBrake;
    internal static ConfigEntry<KeyboardShortcut> DriveLeft;
    internal static ConfigEntry<KeyboardShortcut> DriveRight;
    internal static ConfigEntry<KeyboardShortcut> DriveHandbrake;
    internal static ConfigEntry<KeyboardShortcut> DriveShiftDown;
    internal static ConfigEntry<KeyboardShortcut> DriveShiftUp;
    internal static ConfigEntry<KeyboardShortcut> DriveLights;
    internal static ConfigEntry<KeyboardShortcut> DriveExit;
    internal static ConfigEntry<KeyboardShortcut> DriveIgnition;
    internal static ConfigEntry<KeyboardShortcut> DriveFlip;
    internal static ConfigEntry<KeyboardShortcut> DriveRecord;
    internal static ConfigEntry<KeyboardShortcut> DriveHideHud;
    internal static ConfigEntry<KeyboardShortcut> DriveSetup;
    internal static ConfigEntry<KeyboardShortcut> DriveCamera;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorMoveTool;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorRotateTool;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorScaleTool;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorToggleSpace;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorDelete;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorDeselect;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorCopy;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorPaste;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorUndo;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorRedo;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorSave;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorDuplicateModifier;
    internal static ConfigEntry<KeyboardShortcut> WorldEditorMultiSelectModifier;
    internal static ConfigEntry<KeyboardShortcut> AnimatorPlay;
    internal static ConfigEntry<KeyboardShortcut> AnimatorKey;
    internal static ConfigEntry<KeyboardShortcut> AnimatorPreviousFrame;
    internal static ConfigEntry<KeyboardShortcut> AnimatorNextFrame;
    internal static ConfigEntry<KeyboardShortcut> AnimatorPreviousKey;
    internal static ConfigEntry<KeyboardShortcut> AnimatorNextKey;
    internal static ConfigEntry<KeyboardShortcut> AnimatorDuplicate;
    internal static ConfigEntry<KeyboardShortcut> AnimatorFrameSelection;
    internal static ConfigEntry<KeyboardShortcut> AnimatorNearbyJoint;
    /// <summary>
    /// Overlay flag. Its matching shortcut, ToggleOverlay, is bound beside it in BindOverlay, which
    /// InitConfiguration calls second to last.
    /// </summary>
    internal static ConfigEntry<bool> OverlayEnabled;
    /// <summary>
    /// Freecam tuning values. Each float here is bound with an AcceptableValueRange, so a
    /// hand-edited value outside its range is clamped on load rather than rejected: a Normal Move
    /// Speed of 250 in the file reads back as 100.
    /// </summary>
    internal static ConfigEntry<float> CameraMoveSpeed;
    internal static ConfigEntry<float> CameraFastMoveSpeed;
    internal static ConfigEntry<float> CameraLookSensitivity;
    internal static ConfigEntry<bool> CameraUseSmoothing;
    internal static ConfigEntry<float> CameraMovementSmoothingAmt;
    internal static ConfigEntry<float> CameraRotationSmoothingAmt;
    internal static ConfigEntry<bool> CameraUseFovZoom;
    internal static ConfigEntry<bool> CameraUseFovSmoothing;
    internal static ConfigEntry<bool> CameraResetFovOnDisable;
    /// <summary>
    /// The three FOV bounds share the 1 to 120 range. Their defaults of 20, 60 and 90 place the
    /// default FOV between the minimum and the maximum.
    /// </summary>
    internal static ConfigEntry<float> CameraDefaultFov;
    internal static ConfigEntry<float> CameraMinFov;
    internal static ConfigEntry<float> CameraMaxFov;
    internal static ConfigEntry<float> CameraFovZoomSpeed;
    internal static ConfigEntry<float> CameraFastFovZoomSpeed;
    internal static ConfigEntry<float> CameraFovSmoothingAmt;
    internal static ConfigEntry<bool> CameraAllowRoll;
    internal static ConfigEntry<bool> CameraNaturalRoll;
    internal static ConfigEntry<float> CameraRollSpeed;
    internal static ConfigEntry<float> CameraNaturalRollAmount;
    internal static ConfigEntry<bool> CameraHeightMovement;
    internal static ConfigEntry<bool> CameraRememberLastPosition;
    internal static ConfigEntry<bool> CameraDisableCulling;
    /// <summary>
    /// ReplayVisibility is an enum entry, which BepInEx writes by member name, so renaming a
    /// ReplayVisibilityMode member leaves a stored value unparseable and the default MemorySafe is
    /// used. The distance and renderer-count entries are bound with bare ConfigDescriptions, so
    /// they have ranges but no ordering attributes.
    /// </summary>
    internal static ConfigEntry<ReplayVisibilityMode> ReplayVisibility;
    internal static ConfigEntry<float> ReplayVisibilityDistance;
    internal static ConfigEntry<int> ReplayVisibilityRendererLimit;
    internal static ConfigEntry<bool> CameraShowKeyframeWindow;
    internal static ConfigEntry<bool> CameraHideKeyframeWindowDuringPlayback;
    internal static ConfigEntry<bool> CameraCinematicFrame;
    internal static ConfigEntry<float> CameraCinematicAspectRatio;
    internal static ConfigEntry<float> CameraCinematicFrameOpacity;
    /// <summary>
    /// Two fall-damage switches bound in BindFallDamage. With their defaults, only the smart
    /// prevention is on.
    /// </summary>
    internal static ConfigEntry<bool> GlobalDisableFallDamage;
    internal static ConfigEntry<bool> SmartDisableFallDamage;
    /// <summary>
    /// Character toggles and the first-person FOV, bound in BindCharacter. CharacterFov is a
    /// separate entry from the freecam FOV entries above.
    /// </summary>
    internal static ConfigEntry<bool> CharacterGodMode;
    internal static ConfigEntry<bool> CharacterInfiniteStamina;
    internal static ConfigEntry<bool> CharacterInfiniteAmmo;
    internal static ConfigEntry<bool> CharacterDisableWeaponMalfunctions;
    internal static ConfigEntry<bool> CharacterUseCustomFov;
    internal static ConfigEntry<float> CharacterFov;
    internal static ConfigEntry<bool> GameplayDrawHitmarkers;
    internal static ConfigEntry<float> DemoThirdPersonWeaponScale;
    internal static ConfigEntry<KeyboardShortcut> ApplyEnvironmentSettings;
    internal static ConfigEntry<bool> EnvironmentApplyTime;
    internal static ConfigEntry<bool> EnvironmentApplyWeather;
    /// <summary>
    /// Hour and minute are int entries, so they are bound through the int Range overload. A float
    /// range on an int entry would make Bind throw.
    /// </summary>
    internal static ConfigEntry<int> EnvironmentTimeHour;
    internal static ConfigEntry<int> EnvironmentTimeMinute;
    internal static ConfigEntry<MELVERIOWeatherPreset> EnvironmentWeatherPreset;
    internal static ConfigEntry<float> EnvironmentTimeScale;
    internal static ConfigEntry<float> EnvironmentRaidTimeMultiplier;
    internal static ConfigEntry<bool> EnvironmentApplySkyAtmosphere;
    internal static ConfigEntry<float> EnvironmentSkyRayleigh;
    internal static ConfigEntry<float> EnvironmentSkyMie;
    internal static ConfigEntry<float> EnvironmentSkyBrightness;
    internal static ConfigEntry<float> EnvironmentSkyScattering;
    internal static ConfigEntry<float> EnvironmentSkyContrast;
    internal static ConfigEntry<float> EnvironmentSkyDirectionality;
    internal static ConfigEntry<float> EnvironmentSkyFogginess;
    internal static ConfigEntry<float> EnvironmentSkyFogHeightBias;
    internal static ConfigEntry<float> EnvironmentSkyDayLengthMinutes;
    /// <summary>
    /// Post-processing entries bound in BindPostProcessing. Several are hidden from the settings UI
    /// with Browsable = false yet still load and save normally. A few are rewritten at startup when
    /// they hold particular stored values.
    /// </summary>
    internal static ConfigEntry<bool> PostProcessingOverridePrismFx;
    internal static ConfigEntry<float> PostProcessingPrismFxWeight;
    internal static ConfigEntry<float> PostProcessingBloomIntensity;
    internal static ConfigEntry<float> PostProcessingBloomThreshold;
    internal static ConfigEntry<float> PostProcessingBloomSoftKnee;
    internal static ConfigEntry<float> PostProcessingBloomDiffusion;
    internal static ConfigEntry<float> PostProcessingBloomAnamorphicRatio;
    internal static ConfigEntry<float> PostProcessingBloomClamp;
    internal static ConfigEntry<float> PostProcessingBloomColorR;
    internal static ConfigEntry<float> PostProcessingBloomColorG;
    internal static ConfigEntry<float> PostProcessingBloomColorB;
    internal static ConfigEntry<bool> PostProcessingBloomFastMode;
    internal static ConfigEntry<bool> PostProcessingBloomScreenBlend;
    internal static ConfigEntry<bool> PostProcessingBloomSeparableBlur;
    internal static ConfigEntry<bool> PostProcessingBloomStability;
    /// <summary>
    /// Bloom downsample and blur pass counts are int entries with int ranges, 1 to 12 and 0 to 12.
    /// </summary>
    internal static ConfigEntry<int> PostProcessingBloomDownsample;
    internal static ConfigEntry<int> PostProcessingBloomBlurPasses;
    internal static ConfigEntry<bool> PostProcessingVignette;
    internal static ConfigEntry<float> PostProcessingVignetteIntensity;
    internal static ConfigEntry<float> PostProcessingVignetteSmoothness;
    internal static ConfigEntry<float> PostProcessingVignetteRoundness;
    internal static ConfigEntry<bool> PostProcessingLensDirt;
    internal static ConfigEntry<float> PostProcessingLensDirtIntensity;
    internal static ConfigEntry<bool> PostProcessingExposure;
    internal static ConfigEntry<float> PostProcessingExposureAmount;
    internal static ConfigEntry<bool> PostProcessingExposureAuto;
    internal static ConfigEntry<float> PostProcessingExposureLowerLimit;
    internal static ConfigEntry<float> PostProcessingExposureUpperLimit;
    internal static ConfigEntry<float> PostProcessingExposureSpeed;
    internal static ConfigEntry<bool> PostProcessingNoise;
    internal static ConfigEntry<float> PostProcessingNoiseScale;
    internal static ConfigEntry<float> PostProcessingNoiseIntensity;
    internal static ConfigEntry<bool> PostProcessingChromaticAberration;
    internal static ConfigEntry<float> PostProcessingChromaticIntensity;
    internal static ConfigEntry<float> PostProcessingChromaticStart;
    internal static ConfigEntry<float> PostProcessingChromaticEnd;
    internal static ConfigEntry<bool> PostProcessingChromaticBlur;
    internal static ConfigEntry<float> PostProcessingChromaticBlurWidth;
    internal static ConfigEntry<bool> PostProcessingGamma;
    internal static ConfigEntry<float> PostProcessingGammaValue;
    internal static ConfigEntry<bool> PostProcessingSharpen;
    internal static ConfigEntry<float> PostProcessingSharpenAmount;
    internal static ConfigEntry<bool> PostProcessingDepthOfField;
    internal static ConfigEntry<float> PostProcessingDofFocusPoint;
    internal static ConfigEntry<float> PostProcessingDofFocusDistance;
    internal static ConfigEntry<float> PostProcessingDofRadius;
    internal static ConfigEntry<float> PostProcessingDofBokehFactor;
    internal static ConfigEntry<bool> PostProcessingDofNearBlur;
    internal static ConfigEntry<float> PostProcessingDofNearDistance;
    internal static ConfigEntry<bool> PostProcessingDofBlurSkybox;
    internal static ConfigEntry<bool> PostProcessingPrismFog;
    internal static ConfigEntry<bool> PostProcessingPrismFogSkybox;
    internal static ConfigEntry<float> PostProcessingPrismFogIntensity;
    internal static ConfigEntry<float> PostProcessingPrismFogStart;
    internal static ConfigEntry<float> PostProcessingPrismFogDistance;
    internal static ConfigEntry<float> PostProcessingPrismFogHeight;
    internal static ConfigEntry<float> PostProcessingPrismFogColorR;
    internal static ConfigEntry<float> PostProcessingPrismFogColorG;
    internal static ConfigEntry<float> PostProcessingPrismFogColorB;
    internal static ConfigEntry<float> PostProcessingPrismFogEndColorR;
    internal static ConfigEntry<float> PostProcessingPrismFogEndColorG;
    internal static ConfigEntry<float> PostProcessingPrismFogEndColorB;
    internal static ConfigEntry<bool> PostProcessingAmbientObscurance;
    internal static ConfigEntry<float> PostProcessingAoIntensity;
    internal static ConfigEntry<float> PostProcessingAoMinIntensity;
    internal static ConfigEntry<float> PostProcessingAoRadius;
    internal static ConfigEntry<float> PostProcessingAoBias;
    internal static ConfigEntry<bool> PostProcessingAoDownsample;
    internal static ConfigEntry<int> PostProcessingAoBlurIterations;
    internal static ConfigEntry<float> PostProcessingAoLightingContribution;
    internal static ConfigEntry<bool> PostProcessingMotionBlur;
    internal static ConfigEntry<float> PostProcessingMotionBlurShutterAngle;
    internal static ConfigEntry<int> PostProcessingMotionBlurSamples;
    /// <summary>
    /// Debug overlay switches. The master flag defaults off, while World Position, AI Count and
    /// Raid Information default on and Camera Information and Look Target default off.
    /// </summary>
    internal static ConfigEntry<bool> DebugOverlayEnabled;
    internal static ConfigEntry<bool> DebugShowWorldPosition;
    internal static ConfigEntry<bool> DebugShowAiCount;
    internal static ConfigEntry<bool> DebugShowRaidInfo;
    internal static ConfigEntry<bool> DebugShowCameraInfo;
    internal static ConfigEntry<bool> DebugShowLookTarget;
    /// <summary>
    /// Demo recording rates and options, bound in BindDemos. Each rate has its own floor and
    /// ceiling.
    /// </summary>
    internal static ConfigEntry<float> DemoSampleRate;
    internal static ConfigEntry<float> DemoPrimaryActorSampleRate;
    internal static ConfigEntry<float> DemoPrimaryWeaponSampleRate;
    internal static ConfigEntry<float> DemoTimelineSnapDistance;
    internal static ConfigEntry<bool> DemoAutoSave;
    internal static ConfigEntry<bool> DemoCaptureAllActorPoses;

    /// <summary>
    /// Public, unlike the other statics. Nothing in this class assigns it, so it stays null unless
    /// another type sets it.
    /// </summary>
    public static FreecamController FreecamControllerInstance;

    /// <summary>
    /// Static, and declared with the same name as BaseUnityPlugin's instance Logger, so inside this
    /// class the bare name means this property. It is null until Start copies the base logger into
    /// it, and the TryEnablePatch and TryAddController helpers log through it.
    /// </summary>
    internal static ManualLogSource Logger { get; private set; }

    /// <summary>
    /// Unity finds and calls Start by name through reflection. The attribute only tells JetBrains
    /// code analysis not to flag the method as unused. Everything below runs inside this single
    /// call, before the component's first Update.
    /// </summary>
    [UsedImplicitly]
    internal void Start()
    {
        // Must come first. The static Logger is null until this line, and every later step,
        // including the error path inside TryEnablePatch, logs through it.
        Logger = base.Logger;
        // Runs before any patch or controller is created, so each static ConfigEntry field is
        // assigned by the time those types are constructed.
        InitConfiguration();

        // Each TryEnablePatch call runs one lambda inside its own try block, so the patches are
        // independent: one that throws is logged as an error, and the next call still runs.
        // Patches are enabled in the order listed.
        TryEnablePatch(
            "Manual bot population",
            () => SPTVFXManualBots.EnablePatches());

        // These instance patches are constructed and enabled in the same expression, so no
        // reference to the patch object is kept here.
        TryEnablePatch(
            "FreecamPatch",
            () => new FreecamPatch().Enable());

        TryEnablePatch(
            "DriveConsoleInputPatch",
            () => new DriveConsoleInputPatch().Enable());

        TryEnablePatch(
            "FallDamagePatch",
            () => new Patches.FallDamagePatch().Enable());

        TryEnablePatch(
            "GodModePatch",
            () => new Patches.GodModePatch().Enable());
        // These three pass a static Enable method group as the Action instead of building a patch
        // object in a lambda. TryEnablePatch treats both forms the same way.
        TryEnablePatch(
            "ReplayHostHealthPatch",
            Patches.ReplayHostHealthPatch.Enable);
        TryEnablePatch(
            "ReplayRaidTimerPatch",
            Patches.ReplayRaidTimerPatch.Enable);
        TryEnablePatch(
            "ReplayLootLoadingPatch",
            Patches.ReplayLootLoadingPatch.Enable);

        TryEnablePatch(
            "InfiniteStaminaPatch",
            () => new Patches.InfiniteStaminaPatch().Enable());
        TryEnablePatch(
            "HitmarkerPatch",
            () => new Patches.HitmarkerPatch().Enable());

        TryEnablePatch(
            "InfiniteAmmoPatch",
            () => new Patches.InfiniteAmmoPatch().Enable());

        TryEnablePatch(
            "WeaponReliabilityPatch",
            () => new Patches.WeaponReliabilityPatch().Enable());

        TryEnablePatch(
            "WeaponOverheatPatch",
            () => new Patches.WeaponOverheatPatch().Enable());

        TryEnablePatch(
            "BotFreezeManualUpdatePatch",
            () => new Patches.BotFreezeManualUpdatePatch().Enable());

        TryEnablePatch(
            "BotFreezeFixedUpdatePatch",
            () => new Patches.BotFreezeFixedUpdatePatch().Enable());

        TryEnablePatch(
            "ForceSetCameraPositionPatch",
            () => new Patches.ForceSetCameraPositionPatch().Enable());



        // The demo patches are enabled one per call, unlike the occupancy group below, so each can
        // fail on its own without affecting the others.
        TryEnablePatch(
            "DemoShotPatch",
            () => new Patches.DemoShotPatch().Enable());
        TryEnablePatch(
            "DemoFastAnimatorCullingPatch",
            () => new Patches.DemoFastAnimatorCullingPatch().Enable());
        TryEnablePatch(
            "DemoRecordingBodyUpdatePatch",
            () => new Patches.DemoRecordingBodyUpdatePatch().Enable());
        TryEnablePatch(
            "DemoVisualPassCullingPatch",
            () => new Patches.DemoVisualPassCullingPatch().Enable());
        TryEnablePatch(
            "ReplaySceneryVisibilityPatch",
            () => new Patches.ReplaySceneryVisibilityPatch().Enable());
        TryEnablePatch(
            "ReplayBakedVisibilityPatch",
            () => new Patches.ReplayBakedVisibilityPatch().Enable());
        // Four patches share one try block. If the third throws, the first two stay enabled, the
        // fourth is never attempted, and the log names the group label rather than the patch that
        // failed.
        TryEnablePatch("Replay camera occupancy", () =>
        {
            new Patches.ReplayVolumeOccupancyPatch().Enable();
            new Patches.ReplaySwitcherOccupancyPatch().Enable();
            new Patches.ReplayVolumeComponentsPatch().Enable();
            new Patches.ReplayCullingAuthoredVisibilityPatch().Enable();
            // Reached only if all four Enable calls above returned without throwing, so
            // PatchesReady stays false after a partial failure.
            SPTVFXCameraVisibility.PatchesReady = true;
        });
        TryEnablePatch(
            "DemoAudioPatch",
            () => new Patches.DemoAudioPatch().Enable());
        TryEnablePatch(
            "DemoWeaponReportAudioPatch",
            () => new Patches.DemoWeaponReportAudioPatch().Enable());
        TryEnablePatch(
            "DemoImpactEffectPatch",
            () => new Patches.DemoImpactEffectPatch().Enable());
        TryEnablePatch(
            "DemoExplosionEffectPatch",
            () => new Patches.DemoExplosionEffectPatch().Enable());
        TryEnablePatch(
            "DemoSmallPhysicsObjectAwakePatch",
            () => new Patches.DemoSmallPhysicsObjectAwakePatch().Enable());
        TryEnablePatch(
            "DemoSmallPhysicsObjectCollisionPatch",
            () => new Patches.DemoSmallPhysicsObjectCollisionPatch().Enable());
        TryEnablePatch(
            "DemoMuzzleFlashPatch",
            () => new Patches.DemoMuzzleFlashPatch().Enable());
        TryEnablePatch(
            "DemoLauncherMuzzleFlashPatch",
            () => new Patches.DemoLauncherMuzzleFlashPatch().Enable());
        TryEnablePatch(
            "DemoGrenadeInitPatch",
            () => new Patches.DemoGrenadeInitPatch().Enable());
        TryEnablePatch(
            "DemoGrenadePhysicsPatch",
            () => new Patches.DemoGrenadePhysicsPatch().Enable());
        TryEnablePatch(
            "DemoGrenadeCollisionPatch",
            () => new Patches.DemoGrenadeCollisionPatch().Enable());
        TryEnablePatch(
            "DemoGrenadeDetonationPatch",
            () => new Patches.DemoGrenadeDetonationPatch().Enable());
        TryEnablePatch(
            "DemoGrenadeDestroyPatch",
            () => new Patches.DemoGrenadeDestroyPatch().Enable());

        TryEnablePatch(
            "AtmosphereOverridePatch",
            () => new Patches.AtmosphereOverridePatch().Enable());

        TryEnablePatch(
            "PrismFogMaterialPatch",
            () => new Patches.PrismFogMaterialPatch().Enable());

        TryEnablePatch(
            "PrismShaderValuesPatch",
            () => new Patches.PrismShaderValuesPatch().Enable());

        TryEnablePatch(
            "CameraPostProcessSettingsPatch",
            () => new Patches.CameraPostProcessSettingsPatch().Enable());

        // Logged whether or not every patch succeeded. Failures appear as separate error lines
        // before it.
        Logger.LogInfo("SPTVFX loaded successfully.");

        // Controllers are added in this order as components of the plugin's GameObject, so they
        // share its lifetime. Unity runs a component's Awake inside AddComponent when the object
        // is active, so this order also decides the order of any setup done in Awake.
        TryAddController<MELVERIOEnvironmentController>();
        TryAddController<SPTMVMUI>();
        TryAddController<SPTVFXCharacterController>();
        TryAddController<SPTVFXGameplayToolsController>();
        TryAddController<SPTVFXPrismFxController>();
        TryAddController<SPTVFXAtmosphereController>();
        TryAddController<SPTVFXDirectorFxController>();
        TryAddController<SPTVFXCameraShakeController>();
        TryAddController<SPTVFXDepthPass>();
        TryAddController<SPTVFXCullingController>();
        TryAddController<SPTVFXCameraVisibility>();
        TryAddController<SPTVFXReplayVisibility>();
        TryAddController<SPTVFXDebugOverlay>();
        TryAddController<SPTVFXVisualsController>();
        TryAddController<SPTVFXKeyframeController>();
        TryAddController<SPTVFXHitmarkerController>();
        TryAddController<SPTVFXCinematicFrameController>();
        TryAddController<SPTVFXDemoController>();
        TryAddController<SPTVFXWorldEditorController>();
        // Like the message above, this is logged whether or not every controller was added.
        Logger.LogInfo("SPTVFX Environment Controller loaded successfully.");
    }

    /// <summary>
    /// Runs one patch-enabling action and turns any exception into a logged error, so startup
    /// continues. Success is logged only at debug level, and the name is used only in the log text.
    /// </summary>
    private static void TryEnablePatch(string name, Action enable)
    {
        try
        {
            enable();
            Logger.LogDebug($"SPTVFX patch enabled: {name}");
        }
        catch (Exception ex)
        {
            Logger.LogError($"SPTVFX patch failed but startup will continue: {name} | {ex}");
        }
    }

    /// <summary>
    /// Adds one component of type T to the plugin's GameObject. Any exception is logged with the
    /// type name and swallowed. Calling this twice with the same T would add a second instance,
    /// because AddComponent does not look for an existing one unless T is marked
    /// DisallowMultipleComponent.
    /// </summary>
    private void TryAddController<T>() where T : Component
    {
        try
        {
            gameObject.AddComponent<T>();
            Logger.LogDebug($"SPTVFX controller initialized: {typeof(T).Name}");
        }
        catch (Exception ex)
        {
            Logger.LogError($"SPTVFX controller failed but remaining controllers will continue: {typeof(T).Name} | {ex}");
        }
    }

    /// <summary>
    /// Binds every setting into Config, the ConfigFile BepInEx ties to this plugin's GUID. The
    /// first two calls pass that same file to other types, so their settings share the cfg file.
    /// </summary>
    private void InitConfiguration()
    {
        VisualSettings.Bind(Config);
        CameraFilterConfig.Bind(Config);
        SPTVFXUITheme.Initialize();

        // One binder per section. BindEnvironment must run before BindPostProcessing, because
        // BindPostProcessing ends by clamping EnvironmentSkyFogginess; swapping the two would
        // dereference a null entry.
        BindKeybinds();
        BindCameraMovement();
        BindCameraSmoothing();
        BindCameraFov();
        BindCameraRoll();
        BindCameraOptions();
        BindCharacter();
        BindEnvironment();
        BindPostProcessing();
        BindDebug();
        BindDemos();

        // Default false. The section name is a literal, so this entry sits alone in "Gameplay -
        // Bots", sorted by Order 10 within that section.
        ManualBots = Config.Bind(
            "Gameplay - Bots",
            "Manual Bots",
            false,
            Description(10,
                "Applies at the next raid start. Stops automatic scav, PMC and boss population; use Gameplay to spawn one Scav, USEC or BEAR at a time. Existing raids keep their starting mode.",
                false));
        // Binds both the animation editor and the map editor shortcuts, in that order.
        BindWorldEditorControls();

        // Enum entry with a default of MemorySafe. This one and the two entries below share the
        // literal section "Replay - Visibility".
        ReplayVisibility = Config.Bind(
            "Replay - Visibility",
            "Mode",
            ReplayVisibilityMode.MemorySafe,
            Description(10,
                "Isolated replay only. Native keeps game culling except for views through deleted structural geometry. MemorySafe adds budgeted loaded scenery. Does not change recording.",
                false));
        // Built with a bare ConfigDescription: the 100 to 1500 metre range is enforced, but with
        // no ConfigurationManagerAttributes the entry has no Order value and no advanced flag.
        ReplayVisibilityDistance = Config.Bind(
            "Replay - Visibility",
            "Scenery Distance",
            750f,
            new ConfigDescription(
                "Maximum distance in metres for extra scenery, still limited by the filming camera and memory guard. Does not increase grass or texture budgets.",
                new AcceptableValueRange<float>(100f, 1500f)));
        // Same pattern with an int range, so a stored value outside 32 to 512 is clamped: for
        // example, 1000 loads as 512.
        ReplayVisibilityRendererLimit = Config.Bind(
            "Replay - Visibility",
            "Extra Renderer Budget",
            128,
            new ConfigDescription(
                "Maximum extra scenery renderers. Limited telemetry/headroom caps this at 64; critical memory releases all extras. This is not a RAM allocation budget.",
                new AcceptableValueRange<int>(32, 512)));

        // The overlay and fall-damage sections are bound last. Neither depends on the entries
        // bound before them.
        BindOverlay();
        BindFallDamage();
    }

    /// <summary>
    /// Binds the overlay shortcut and the flag that enables the overlay.
    /// </summary>
    private void BindOverlay()
    {
        ToggleOverlay = Config.Bind(
            OverlaySectionName,
            "Toggle Overlay",
            new KeyboardShortcut(KeyCode.Keypad8),
            Description(10, "Toggles the SPTVFX in-raid overlay."));

        OverlayEnabled = Config.Bind(
            OverlaySectionName,
            "Enable Overlay",
            true,
            Description(20, "Enables the SPTVFX overlay."));
    }

    /// <summary>
    /// Binds the general shortcuts and the driving controls. Freecam and demo shortcuts default to
    /// numpad keys, while the driving block defaults to letters, Space and Tab. These overlap
    /// defaults in the map and animation editors, such as W, E, Q, F, Tab and Space.
    /// </summary>
    private void BindKeybinds()
    {
        ToggleFreecamMode = Config.Bind(
            KeybindSectionName,
            "Toggle Freecam",
            new KeyboardShortcut(KeyCode.KeypadPlus),
            Description(10, "Toggles freecam mode."));

        ToggleFreecamControls = Config.Bind(
            KeybindSectionName,
            "Toggle Freecam Controls",
            new KeyboardShortcut(KeyCode.KeypadPeriod),
            Description(20, "Toggles freecam controls while keeping the freecam perspective active."));

        TeleportToCamera = Config.Bind(
            KeybindSectionName,
            "Teleport Player To Camera",
            new KeyboardShortcut(KeyCode.KeypadEnter),
            Description(30, "Teleports the player to the current freecam position."));

        ToggleUi = Config.Bind(
            KeybindSectionName,
            "Toggle UI",
            new KeyboardShortcut(KeyCode.KeypadMultiply),
            Description(40, "Toggles the game UI."));

        ToggleSmoothing = Config.Bind(
            KeybindSectionName,
            "Toggle Camera Smoothing",
            new KeyboardShortcut(KeyCode.KeypadDivide),
            Description(50, "Toggles camera smoothing while in freecam."));

        ResetCameraFov = Config.Bind(
            KeybindSectionName,
            "Reset Camera FOV",
            new KeyboardShortcut(KeyCode.KeypadMinus),
            Description(60, "Resets the camera FOV back to the configured default FOV."));

        ResetCameraRoll = Config.Bind(
            KeybindSectionName,
            "Reset Camera Roll",
            new KeyboardShortcut(KeyCode.Keypad0),
            Description(70, "Resets camera roll back to level."));

        ToggleKeyframeEditor = Config.Bind(
            KeybindSectionName,
            "Toggle Keyframe Editor",
            new KeyboardShortcut(KeyCode.Keypad4),
            Description(80, "Shows or hides the standalone camera path editor while freecam is active."));

        ToggleDemoEditor = Config.Bind(
            KeybindSectionName,
            "Toggle Demo Editor",
            new KeyboardShortcut(KeyCode.Keypad2),
            Description(90, "Shows or hides the SPTVFX demo recorder and timeline editor."));

        StopDemoRecording = Config.Bind(
            KeybindSectionName,
            "Stop And Save Demo Recording",
            new KeyboardShortcut(KeyCode.Keypad3),
            Description(100, "Stops the active demo recording and saves it in the background."));

        // Orders 101 and 102 place these two between Stop And Save at 100 and Play/Pause at 110 in
        // the Keybinds section.
        SaveReplayBuffer = Config.Bind(
            KeybindSectionName,
            "Save Replay Buffer Clip",
            new KeyboardShortcut(KeyCode.F10),
            Description(101, "Save the recent replay buffer as an editable demo while capture continues."));

        // With KeyCode.None as the main key, the shortcut is unbound until the user assigns a key.
        ToggleReplayBuffer = Config.Bind(
            KeybindSectionName,
            "Toggle Replay Buffer",
            new KeyboardShortcut(KeyCode.None),
            Description(102, "Enable or disable continuous replay buffering."));

        // The driving shortcuts use Bind's plain string description overload, so they get no
        // ConfigurationManagerAttributes: no Order and no advanced flag.
        DriveAccelerate = Config.Bind(
            "Drive & Record",
            "Throttle",
            new KeyboardShortcut(KeyCode.W),
            "Accelerate the active driving vehicle.");

        DriveBrake = Config.Bind(
            "Drive & Record",
            "Brake",
            new KeyboardShortcut(KeyCode.S),
            "Brake the active driving vehicle. Select reverse with Shift Down; throttle brakes opposing travel before reversing.");

        DriveLeft = Config.Bind(
            "Drive & Record",
            "Steer Left",
            new KeyboardShortcut(KeyCode.A),
            "Turn left while driving.");

        DriveRight = Config.Bind(
            "Drive & Record",
            "Steer Right",
            new KeyboardShortcut(KeyCode.D),
            "Turn right while driving.");

        DriveHandbrake = Config.Bind(
            "Drive & Record",
            "Handbrake",
            new KeyboardShortcut(KeyCode.Space),
            "Lock the rear wheels and reduce rear grip while held.");

        DriveShiftDown = Config.Bind(
            "Drive & Record",
            "Shift Down",
            new KeyboardShortcut(KeyCode.Q),
            "Shift down, including neutral and reverse while moving. Drive torque engages progressively.");

        DriveShiftUp = Config.Bind(
            "Drive & Record",
            "Shift Up",
            new KeyboardShortcut(KeyCode.E),
            "Shift up.");

        DriveLights = Config.Bind(
            "Drive & Record",
            "Attached Lights",
            new KeyboardShortcut(KeyCode.L),
            "Toggle lights bound to the active driving vehicle.");

        DriveIgnition = Config.Bind(
            "Drive & Record",
            "Ignition",
            new KeyboardShortcut(KeyCode.F),
            "Start or stop the engine while driving.");

        DriveFlip = Config.Bind(
            "Drive & Record",
            "Recover vehicle",
            new KeyboardShortcut(KeyCode.F1),
            "Reset the car near the ground from any orientation or speed. Smoothly slows, lifts and rights the car with collision active; repeated presses do not restart the reset.");

        DriveRecord = Config.Bind(
            "Drive & Record",
            "Record take",
            new KeyboardShortcut(KeyCode.G),
            "Start or stop a vehicle-only take while driving.");

        DriveHideHud = Config.Bind(
            "Drive & Record",
            "Hide driving HUD",
            new KeyboardShortcut(KeyCode.H),
            "Cycle driving UI: Hudless, Gauges, Gauges & Controls. Driving starts with gauges only.");

        DriveSetup = Config.Bind(
            "Drive & Record",
            "Vehicle setup",
            new KeyboardShortcut(KeyCode.Tab),
            "Pause driving and take capture to adjust the vehicle. Press again to resume.");

        DriveCamera = Config.Bind(
            "Drive & Record",
            "Camera view",
            new KeyboardShortcut(KeyCode.V),
            "Cycle chase, far chase, hood, bumper, and cockpit views. Cockpit is skipped on vehicles without an interior camera.");

        DriveExit = Config.Bind(
            "Drive & Record",
            "Exit Vehicle",
            new KeyboardShortcut(KeyCode.BackQuote),
            "Exit driving, keep the car at its final position, and finish the vehicle take.");

        // Passes the same ConfigFile on, so whatever DriveControllerConfig binds shares this
        // plugin's cfg file. It runs between the driving shortcuts and PausePlayback.
        DriveControllerConfig.Bind(Config);

        // Bound last in this method but placed in the Keybinds section with Order 110, after the
        // replay buffer shortcuts. Its default of Space matches DriveHandbrake and AnimatorPlay.
        PausePlayback = Config.Bind(
            KeybindSectionName,
            "Play/Pause Demo Playback",
            new KeyboardShortcut(KeyCode.Space),
            Description(110, "Plays or pauses a dedicated demo replay."));
    }

    /// <summary>
    /// Freecam move and look speeds. Each Range call passes float literals, which selects the float
    /// overload and so an AcceptableValueRange&lt;float&gt; matching these float entries.
    /// </summary>
    private void BindCameraMovement()
    {
        CameraMoveSpeed = Config.Bind(
            CameraMovementSectionName,
            "Normal Move Speed",
            10f,
            Range(10, "The speed at which the camera moves normally.", 0.01f, 100f));

        CameraFastMoveSpeed = Config.Bind(
            CameraMovementSectionName,
            "Sprint Move Speed",
            100f,
            Range(20, "The speed at which the camera moves while Shift is held.", 0.01f, 1000f));

        CameraLookSensitivity = Config.Bind(
            CameraMovementSectionName,
            "Look Sensitivity",
            3f,
            Range(30, "Mouse sensitivity for freecam look movement.", 0.1f, 10f));
    }

    /// <summary>
    /// The smoothing switch defaults off, while its two amounts keep their values. Both amounts
    /// share the 0.1 to 25 range.
    /// </summary>
    private void BindCameraSmoothing()
    {
        CameraUseSmoothing = Config.Bind(
            CameraSmoothingSectionName,
            "Enable Camera Smoothing",
            false,
            Description(10, "If enabled, smoothing will be applied to camera movement, look rotation, and roll."));

        CameraMovementSmoothingAmt = Config.Bind(
            CameraSmoothingSectionName,
            "Movement Smoothing Amount",
            1.5f,
            Range(20, "Smoothing applied to camera movement. Lower is floatier, higher is tighter.", 0.1f, 25f));

        CameraRotationSmoothingAmt = Config.Bind(
            CameraSmoothingSectionName,
            "Look / Roll Smoothing Amount",
            5f,
            Range(30, "Smoothing applied to camera look rotation and camera roll. Lower is floatier, higher is tighter.", 0.1f, 25f));
    }

    /// <summary>
    /// Binds mouse-wheel FOV zoom. The orders run from 10 to 90 in steps of 10, so the
    /// reset-on-disable flag, bound last, also sorts last.
    /// </summary>
    private void BindCameraFov()
    {
        CameraUseFovZoom = Config.Bind(
            CameraFovSectionName,
            "Enable FOV Zoom",
            true,
            Description(10, "If enabled, mousewheel scroll will adjust the camera field of view while in freecam."));

        CameraUseFovSmoothing = Config.Bind(
            CameraFovSectionName,
            "Enable FOV Smoothing",
            true,
            Description(20, "If enabled, FOV zoom changes will be smoothed."));

        CameraDefaultFov = Config.Bind(
            CameraFovSectionName,
            "Default FOV",
            60f,
            Range(30, "Default field of view used when resetting FOV.", 1f, 120f));

        CameraMinFov = Config.Bind(
            CameraFovSectionName,
            "Minimum FOV",
            20f,
            Range(40, "Minimum allowed field of view for FOV zoom.", 1f, 120f));

        CameraMaxFov = Config.Bind(
            CameraFovSectionName,
            "Maximum FOV",
            90f,
            Range(50, "Maximum allowed field of view for FOV zoom.", 1f, 120f));

        CameraFovZoomSpeed = Config.Bind(
            CameraFovSectionName,
            "FOV Zoom Speed",
            10f,
            Range(60, "Speed of FOV zoom when using mousewheel scroll.", 0.01f, 100f));

        CameraFastFovZoomSpeed = Config.Bind(
            CameraFovSectionName,
            "Sprint FOV Zoom Speed",
            35f,
            Range(70, "Speed of FOV zoom when using mousewheel scroll while holding Shift.", 0.01f, 250f));

        CameraFovSmoothingAmt = Config.Bind(
            CameraFovSectionName,
            "FOV Smoothing Amount",
            8f,
            Range(80, "Smoothing applied to FOV zoom. Lower is floatier, higher is tighter.", 0.1f, 25f));

        CameraResetFovOnDisable = Config.Bind(
            CameraFovSectionName,
            "Reset FOV On Freecam Disable",
            true,
            Description(90, "If enabled, camera FOV will reset when freecam is disabled."));
    }

    /// <summary>
    /// Roll switches and speeds. Manual roll is on by default and natural roll is off. Natural Roll
    /// Amount may be 0, whereas Manual Roll Speed has a floor of 1 degree per second.
    /// </summary>
    private void BindCameraRoll()
    {
        CameraAllowRoll = Config.Bind(
            CameraRollSectionName,
            "Enable Camera Roll",
            true,
            Description(10, "Enables manual camera roll controls. Defaults are Z and C."));

        CameraRollSpeed = Config.Bind(
            CameraRollSectionName,
            "Manual Roll Speed",
            45f,
            Range(20, "Camera roll speed in degrees per second. Defaults are Z and C.", 1f, 180f));

        CameraNaturalRoll = Config.Bind(
            CameraRollSectionName,
            "Enable Natural Camera Roll",
            false,
            Description(30, "Adds subtle automatic camera roll from mouse movement while in freecam."));

        CameraNaturalRollAmount = Config.Bind(
            CameraRollSectionName,
            "Natural Roll Amount",
            4f,
            Range(40, "Maximum automatic roll angle in degrees from mouse movement.", 0f, 25f));
    }

    /// <summary>
    /// Camera options mixing flags and two ranged floats for the cinematic frame. The orders run
    /// from 10 to 80.
    /// </summary>
    private void BindCameraOptions()
    {
        CameraHeightMovement = Config.Bind(
            CameraOptionsSectionName,
            "Height Movement Keys",
            true,
            Description(10, "Enables camera height movement keys. Defaults are Q, E, R, F, PageUp, and PageDown. Disable this if you want to use character lean while in freecam."));

        CameraRememberLastPosition = Config.Bind(
            CameraOptionsSectionName,
            "Remember Last Camera Position",
            false,
            Description(20, "If enabled, returning to freecam mode will put the camera at its last saved freecam position."));

        CameraDisableCulling = Config.Bind(
            CameraOptionsSectionName,
            "Disable Culling In Freecam",
            false,
            Description(30, "Disables camera occlusion and EFT Perfect Culling while freecam is active."));

        CameraShowKeyframeWindow = Config.Bind(
            CameraOptionsSectionName,
            "Show Keyframe Window",
            false,
            Description(40, "Shows the prepared keyframe tracking workspace in the Camera tab."));

        CameraHideKeyframeWindowDuringPlayback = Config.Bind(
            CameraOptionsSectionName,
            "Hide Keyframe Window During Playback",
            true,
            Description(50, "Hides the standalone path editor while a camera path is playing."));

        CameraCinematicFrame = Config.Bind(
            CameraOptionsSectionName,
            "Cinematic Frame Overlay",
            false,
            Description(60, "Adds non-destructive cinematic aspect-ratio bars during freecam."));

        // Float range of 1.33 to 3 with the default of 2.39 inside it. A stored 4 loads as 3.
        CameraCinematicAspectRatio = Config.Bind(
            CameraOptionsSectionName,
            "Cinematic Aspect Ratio",
            2.39f,
            Range(70, "Target frame aspect ratio.", 1.33f, 3f));

        CameraCinematicFrameOpacity = Config.Bind(
            CameraOptionsSectionName,
            "Cinematic Frame Opacity",
            1f,
            Range(80, "Opacity of cinematic framing bars.", 0.1f, 1f));
    }

    /// <summary>
    /// Character toggles, the first-person FOV, hitmarkers and the demo weapon scale, all in the
    /// Character section.
    /// </summary>
    private void BindCharacter()
    {
        CharacterGodMode = Config.Bind(
            CharacterSectionName,
            "God Mode",
            false,
            Description(10, "Prevents damage from being applied to the local player."));

        CharacterInfiniteStamina = Config.Bind(
            CharacterSectionName,
            "Infinite Stamina",
            false,
            Description(12, "Keeps the local player's movement, arm, and breath stamina full."));

        CharacterInfiniteAmmo = Config.Bind(
            CharacterSectionName,
            "Infinite Ammo",
            false,
            Description(15, "Prevents the local player's firearm from consuming magazine or chamber ammunition."));

        CharacterDisableWeaponMalfunctions = Config.Bind(
            CharacterSectionName,
            "Disable Weapon Malfunction And Overheat",
            false,
            Description(17, "Prevents local-player weapon malfunctions and clears accumulated weapon heat."));

        CharacterUseCustomFov = Config.Bind(
            CharacterSectionName,
            "Enable POV FOV",
            false,
            Description(20, "Applies a separate field of view while controlling the character in first person. Does not affect freecam FOV."));

        CharacterFov = Config.Bind(
            CharacterSectionName,
            "POV FOV",
            60f,
            Range(30, "Character first-person field of view.", 1f, 120f));

        GameplayDrawHitmarkers = Config.Bind(
            CharacterSectionName,
            "Draw Hitmarkers",
            false,
            Description(40, "Flashes a hitmarker on screen when the local player lands a hit (red on a kill)."));

        // Shares Order 40 with Draw Hitmarkers in the same section, so Order alone does not decide
        // which of the two appears first.
        DemoThirdPersonWeaponScale = Config.Bind(
            CharacterSectionName,
            "Demo 3rd-Person Weapon Scale",
            1.29f,
            Range(40, "Upscales the RECORDED player's weapon when viewed in 3rd-person/observer during demo replay. EFT builds the first-person weapon smaller than the 3rd-person body expects, so it looks shrunk on the body; ~1.29 (1/0.7755) compensates. The first-person POV view is unaffected. Bots' weapons are unaffected (recorded in 3rd person already).", 0.5f, 2.5f));

    }

    /// <summary>
    /// Binds the environment shortcut, the time and weather entries, and the sky atmosphere
    /// multipliers. Orders run from 10 to 180.
    /// </summary>
    private void BindEnvironment()
    {
        ApplyEnvironmentSettings = Config.Bind(
            EnvironmentSectionName,
            "Apply Time And Weather",
            new KeyboardShortcut(KeyCode.Keypad7),
            Description(10, "Applies the configured time of day and weather preset."));

        EnvironmentApplyTime = Config.Bind(
            EnvironmentSectionName,
            "Apply Time Of Day",
            true,
            Description(20, "If enabled, applying environment settings will change the raid time."));

        // Int overload of Range. Hour 0 to 23 and minute 0 to 59 together cover a full day, so
        // 23:59 is the latest time the pair can hold.
        EnvironmentTimeHour = Config.Bind(
            EnvironmentSectionName,
            "Time Hour",
            12,
            Range(30, "Raid time hour.", 0, 23));

        EnvironmentTimeMinute = Config.Bind(
            EnvironmentSectionName,
            "Time Minute",
            0,
            Range(40, "Raid time minute.", 0, 59));

        EnvironmentApplyWeather = Config.Bind(
            EnvironmentSectionName,
            "Apply Weather",
            true,
            Description(50, "If enabled, applying environment settings will change the raid weather."));

        EnvironmentWeatherPreset = Config.Bind(
            EnvironmentSectionName,
            "Weather Preset",
            MELVERIOWeatherPreset.Default,
            Description(60, "Weather preset to apply."));

        // The range tops out at its default of 1, so this value can only be lowered, down to 0.1.
        // The raid clock multiplier below goes up to 20.
        EnvironmentTimeScale = Config.Bind(
            EnvironmentSectionName,
            "Time Scale",
            1f,
            Range(70, "Controls simulation speed while in raid.", 0.1f, 1f));

        EnvironmentRaidTimeMultiplier = Config.Bind(
            EnvironmentSectionName,
            "Raid Time Multiplier",
            1f,
            Range(80, "Speeds up or slows down the raid day/night clock without changing simulation speed.", 0.1f, 20f));

        EnvironmentApplySkyAtmosphere = Config.Bind(
            EnvironmentSectionName,
            "Apply Sky Atmosphere",
            false,
            Description(90, "Continuously applies the SPTVFX TOD sky and fog atmosphere controls while in raid."));

        EnvironmentSkyRayleigh = Config.Bind(
            EnvironmentSectionName,
            "Sky Rayleigh",
            1f,
            Range(100, "TOD Rayleigh scattering multiplier. Higher values push a denser blue sky/haze response.", 0f, 5f));

        EnvironmentSkyMie = Config.Bind(
            EnvironmentSectionName,
            "Sky Mie",
            1f,
            Range(110, "TOD Mie scattering multiplier. Higher values create heavier sun/atmospheric haze.", 0f, 5f));

        EnvironmentSkyBrightness = Config.Bind(
            EnvironmentSectionName,
            "Sky Brightness",
            1f,
            Range(120, "TOD sky brightness multiplier.", 0f, 5f));

        EnvironmentSkyScattering = Config.Bind(
            EnvironmentSectionName,
            "Sky Scattering Brightness",
            1f,
            Range(130, "TOD scattering brightness multiplier.", 0f, 5f));

        EnvironmentSkyContrast = Config.Bind(
            EnvironmentSectionName,
            "Sky Contrast",
            1f,
            Range(140, "TOD atmosphere contrast.", 0f, 5f));

        EnvironmentSkyDirectionality = Config.Bind(
            EnvironmentSectionName,
            "Sky Directionality",
            0.75f,
            Range(150, "TOD Mie directionality. Higher values focus haze around the sun direction.", 0f, 1f));

        // The literal 0.000f is just 0. BindPostProcessing clamps this entry again into the same 0
        // to 0.35 range, which leaves a loaded value unchanged.
        EnvironmentSkyFogginess = Config.Bind(
            EnvironmentSectionName,
            "Sky Fogginess",
            0.000f,
            Range(160, "TOD atmosphere fogginess contribution. Kept intentionally subtle because TOD fog ramps aggressively.", 0f, 0.35f));

        EnvironmentSkyFogHeightBias = Config.Bind(
            EnvironmentSectionName,
            "Sky Fog Height Bias",
            0f,
            Range(170, "Additive offset to TOD's 0..1 fog colour sampling height.", -1f, 1f));

        // The default is 240. The 1440 minutes at the top of the range equal 24 hours.
        EnvironmentSkyDayLengthMinutes = Config.Bind(
            EnvironmentSectionName,
            "Sky Day Length Minutes",
            240f,
            Range(180, "TOD day length in minutes. Only affects maps exposing TOD_Time.", 1f, 1440f));
    }

    /// <summary>
    /// Binds the post-processing overrides, then rewrites certain stored values and clamps two
    /// entries again. The rewrites run on every start against the values loaded from the file, so
    /// they act only when a stored value matches the tested number.
    /// </summary>
    private void BindPostProcessing()
    {
        PostProcessingOverridePrismFx = Config.Bind(
            PostProcessingSectionName,
            "Override PrismFX",
            false,
            Description(10, "Overrides the active EFT PrismFX renderer while in raid."));

        // Orders 10 to 84 keep the bloom entries together at the top of the section. The other
        // effects start at 140.
        PostProcessingPrismFxWeight = Config.Bind(
            PostProcessingSectionName,
            "Bloom Blend Weight",
            1f,
            Range(20, "Blends only authored bloom intensity and threshold with Tarkov's current values.", 0f, 1f));

        PostProcessingBloomIntensity = Config.Bind(
            PostProcessingSectionName,
            "Bloom Intensity",
            0.15f,
            Range(30, "Prism bloom multiplier (EFT default 0.15; values above 2 are generally destructive).", 0f, 2f));

        PostProcessingBloomThreshold = Config.Bind(
            PostProcessingSectionName,
            "Bloom Threshold",
            0.01f,
            Range(40, "Brightness threshold for bloom (EFT Prism range -2..2, default 0.01).", -2f, 2f));

        // HiddenRange entries keep their range and Order but are hidden from the settings UI. They
        // are still read from and written to the cfg file, so a value edited by hand still loads
        // and is still clamped.
        PostProcessingBloomSoftKnee = Config.Bind(
            PostProcessingSectionName,
            "Bloom Soft Knee",
            0.5f,
            HiddenRange(50, 0f, 1f));

        PostProcessingBloomDiffusion = Config.Bind(
            PostProcessingSectionName,
            "Bloom Diffusion",
            7f,
            HiddenRange(60, 1f, 10f));

        PostProcessingBloomAnamorphicRatio = Config.Bind(
            PostProcessingSectionName,
            "Bloom Anamorphic Ratio",
            0f,
            HiddenRange(70, -1f, 1f));

        PostProcessingBloomClamp = Config.Bind(
            PostProcessingSectionName,
            "Bloom Clamp",
            65472f,
            HiddenRange(72, 0f, 65472f));

        PostProcessingBloomColorR = Config.Bind(
            PostProcessingSectionName,
            "Bloom Color Red",
            1f,
            HiddenRange(74, 0f, 1f));

        PostProcessingBloomColorG = Config.Bind(
            PostProcessingSectionName,
            "Bloom Color Green",
            1f,
            HiddenRange(76, 0f, 1f));

        PostProcessingBloomColorB = Config.Bind(
            PostProcessingSectionName,
            "Bloom Color Blue",
            1f,
            HiddenRange(78, 0f, 1f));

        // Bool entries use HiddenDescription, since a bool has no numeric bounds. Hidden and
        // visible flags alternate through Orders 79 to 82.
        PostProcessingBloomFastMode = Config.Bind(
            PostProcessingSectionName,
            "Bloom Fast Mode",
            false,
            HiddenDescription(79));
        PostProcessingBloomScreenBlend = Config.Bind(
            PostProcessingSectionName,
            "Bloom Screen Blend",
            false,
            Description(80, "Uses Prism's screen-blend bloom composition."));
        PostProcessingBloomSeparableBlur = Config.Bind(
            PostProcessingSectionName,
            "Bloom Separable Blur",
            false,
            HiddenDescription(81));
        PostProcessingBloomStability = Config.Bind(
            PostProcessingSectionName,
            "Bloom Stability",
            false,
            Description(82, "Enables Prism temporal bloom stability."));
        // Int literals select the int HiddenRange overload, which matches this int entry.
        PostProcessingBloomDownsample = Config.Bind(
            PostProcessingSectionName,
            "Bloom Downsample",
            2,
            HiddenRange(83, 1, 12));
        // Visible int entry with a default of 4. The startup rewrite later in this method also
        // turns a stored 7 into 4.
        PostProcessingBloomBlurPasses = Config.Bind(
            PostProcessingSectionName,
            "Bloom Blur Passes",
            4,
            Range(84, "Prism bloom blur passes (EFT Prism range 0..12, default 4).", 0, 12));

        PostProcessingVignette = Config.Bind(
            PostProcessingSectionName,
            "Override Vignette",
            false,
            Description(140, "Enables the SPTVFX vignette override."));

        PostProcessingVignetteIntensity = Config.Bind(
            PostProcessingSectionName,
            "Vignette Intensity",
            0.25f,
            Range(150, "Vignette darkness.", 0f, 1f));

        PostProcessingVignetteSmoothness = Config.Bind(
            PostProcessingSectionName,
            "Vignette Smoothness",
            0.5f,
            Range(160, "Vignette edge softness.", 0.01f, 1f));

        PostProcessingVignetteRoundness = Config.Bind(
            PostProcessingSectionName,
            "Vignette Roundness",
            1f,
            HiddenRange(170, 0f, 1f));

        PostProcessingLensDirt = Config.Bind(
            PostProcessingSectionName,
            "Override Lens Dirt",
            false,
            Description(180, "Uses the PrismFX bloom dirt texture and overrides its intensity."));

        PostProcessingLensDirtIntensity = Config.Bind(
            PostProcessingSectionName,
            "Lens Dirt Intensity",
            1f,
            Range(190, "Prism squares this value before compositing; 1 is native strength.", 0f, 3f));

        PostProcessingExposure = Config.Bind(
            PostProcessingSectionName,
            "Override Exposure",
            false,
            Description(200, "Overrides the active camera's exposure."));

        PostProcessingExposureAmount = Config.Bind(
            PostProcessingSectionName,
            "Fixed Exposure Compensation",
            0f,
            Range(210, "Exposure stops: 0 is neutral, +1 doubles brightness, -1 halves it. Converted to the linear multiplier required by EFT's Prism shader.", -6f, 6f));

        PostProcessingExposureAuto = Config.Bind(
            PostProcessingSectionName,
            "Adaptive Exposure",
            false,
            Description(215, "Uses Prism's eye adaptation between the EV limits below instead of a fixed exposure."));

        // Both limits share the -6 to 6 range and default to its two ends, so by default the
        // adaptive window covers the whole range.
        PostProcessingExposureLowerLimit = Config.Bind(
            PostProcessingSectionName,
            "Exposure Lower Limit",
            -6f,
            Range(220, "Adaptive minimum log2 exposure. It is always constrained to be no greater than the upper limit.", -6f, 6f));
        PostProcessingExposureUpperLimit = Config.Bind(
            PostProcessingSectionName,
            "Exposure Upper Limit",
            6f,
            Range(230, "Adaptive maximum log2 exposure. It is always constrained to be no less than the lower limit.", -6f, 6f));
        PostProcessingExposureSpeed = Config.Bind(
            PostProcessingSectionName,
            "Exposure Speed",
            6f,
            Range(240, "Adaptive: eye adaptation speed (Prism default 6).", 0.5f, 20f));

        PostProcessingNoise = Config.Bind(
            PostProcessingSectionName,
            "Override Noise",
            false,
            Description(250, "Enables Prism film noise."));

        PostProcessingNoiseScale = Config.Bind(
            PostProcessingSectionName,
            "Noise Scale",
            1f,
            HiddenRange(260, 0.1f, 10f));

        PostProcessingNoiseIntensity = Config.Bind(
            PostProcessingSectionName,
            "Noise Intensity",
            0.2f,
            Range(270, "Prism noise intensity.", 0f, 1f));

        PostProcessingChromaticAberration = Config.Bind(
            PostProcessingSectionName,
            "Override Chromatic Aberration",
            false,
            Description(280, "Enables Prism chromatic aberration."));

        PostProcessingChromaticIntensity = Config.Bind(
            PostProcessingSectionName,
            "Chromatic Intensity",
            0.03f,
            Range(290, "Chromatic aberration input (EFT default 0.03); Prism squares this value in the shader.", 0f, 1f));

        PostProcessingChromaticStart = Config.Bind(
            PostProcessingSectionName,
            "Chromatic Start",
            0.29f,
            Range(300, "Chromatic effect inner distance (EFT Prism range 0..1).", 0f, 1f));

        PostProcessingChromaticEnd = Config.Bind(
            PostProcessingSectionName,
            "Chromatic End",
            0.599f,
            Range(310, "Chromatic effect outer distance (EFT Prism range 0..1).", 0f, 1f));

        PostProcessingChromaticBlur = Config.Bind(
            PostProcessingSectionName,
            "Chromatic Blur",
            false,
            Description(320, "Enables Prism chromatic blur."));

        PostProcessingChromaticBlurWidth = Config.Bind(
            PostProcessingSectionName,
            "Chromatic Blur Width",
            0.5f,
            Range(330, "Chromatic blur width.", 0f, 2f));

        PostProcessingGamma = Config.Bind(
            PostProcessingSectionName,
            "Override Gamma",
            false,
            Description(340, "Enables Prism gamma correction."));

        PostProcessingGammaValue = Config.Bind(
            PostProcessingSectionName,
            "Gamma",
            1f,
            Range(350, "Prism gamma correction value.", 0.1f, 3f));

        PostProcessingSharpen = Config.Bind(
            PostProcessingSectionName,
            "Override Sharpen",
            false,
            Description(360, "Enables Prism sharpening."));

        PostProcessingSharpenAmount = Config.Bind(
            PostProcessingSectionName,
            "Sharpen Amount",
            0.2f,
            Range(370, "Prism sharpen amount.", 0f, 2f));

        PostProcessingDepthOfField = Config.Bind(
            PostProcessingSectionName,
            "Override Depth Of Field",
            false,
            Description(380, "Enables Prism depth of field."));

        PostProcessingDofFocusPoint = Config.Bind(
            PostProcessingSectionName,
            "DOF Focus Point",
            5f,
            Range(390, "Prism focus point distance.", 0.1f, 250f));

        PostProcessingDofFocusDistance = Config.Bind(
            PostProcessingSectionName,
            "DOF Focus Distance",
            15f,
            Range(400, "Prism focus transition distance.", 0.1f, 100f));

        PostProcessingDofRadius = Config.Bind(
            PostProcessingSectionName,
            "DOF Radius",
            0.6f,
            Range(410, "Prism blur radius.", 0.05f, 2f));

        PostProcessingDofBokehFactor = Config.Bind(
            PostProcessingSectionName,
            "DOF Bokeh",
            60f,
            Range(420, "Prism bokeh factor.", 0f, 100f));

        PostProcessingDofNearBlur = Config.Bind(
            PostProcessingSectionName,
            "DOF Near Blur",
            false,
            Description(430, "Enables near depth-of-field blur."));

        PostProcessingDofNearDistance = Config.Bind(
            PostProcessingSectionName,
            "DOF Near Distance",
            15f,
            Range(440, "Near blur focus distance.", 0.1f, 100f));

        PostProcessingDofBlurSkybox = Config.Bind(
            PostProcessingSectionName,
            "DOF Blur Skybox",
            true,
            Description(450, "Allows depth of field to blur the skybox."));

        PostProcessingPrismFog = Config.Bind(
            PostProcessingSectionName,
            "Override Prism Fog",
            false,
            Description(460, "Enables Prism screen-space fog."));

        PostProcessingPrismFogSkybox = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Affects Skybox",
            false,
            Description(470, "Applies Prism fog to the skybox."));

        PostProcessingPrismFogIntensity = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Opacity",
            0.15f,
            Range(480, "SPTVFX opacity multiplier applied after Prism uploads its native fog parameters.", 0f, 1f));

        PostProcessingPrismFogStart = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Start",
            50f,
            Range(490, "Distance where fog begins, in metres (EFT Prism default 50). 0 starts fog at the camera and washes the whole frame.", 0f, 500f));

        PostProcessingPrismFogDistance = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Fade Distance",
            170f,
            Range(500, "Depth span over which fog reaches full strength, in metres (EFT Prism default 170).", 1f, 1000f));

        PostProcessingPrismFogHeight = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Height Falloff",
            2f,
            Range(510, "Vertical fog falloff coefficient (EFT Prism default 2).", 0f, 10f));

        PostProcessingPrismFogColorR = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Color Red",
            0.62f,
            Range(512, "Near fog colour red.", 0f, 1f));

        PostProcessingPrismFogColorG = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Color Green",
            0.66f,
            Range(513, "Near fog colour green.", 0f, 1f));

        PostProcessingPrismFogColorB = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog Color Blue",
            0.72f,
            Range(514, "Near fog colour blue.", 0f, 1f));

        PostProcessingPrismFogEndColorR = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog End Color Red",
            0.7f,
            Range(515, "Far/horizon fog colour red (tints the sky).", 0f, 1f));

        PostProcessingPrismFogEndColorG = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog End Color Green",
            0.75f,
            Range(516, "Far/horizon fog colour green (tints the sky).", 0f, 1f));

        PostProcessingPrismFogEndColorB = Config.Bind(
            PostProcessingSectionName,
            "Prism Fog End Color Blue",
            0.82f,
            Range(517, "Far/horizon fog colour blue (tints the sky).", 0f, 1f));

        PostProcessingAmbientObscurance = Config.Bind(
            PostProcessingSectionName,
            "Override Ambient Obscurance",
            false,
            Description(520, "Enables Prism ambient obscurance."));

        PostProcessingAoIntensity = Config.Bind(
            PostProcessingSectionName,
            "AO Intensity",
            0.7f,
            Range(530, "Prism AO strength (EFT default 0.7).", 0f, 4f));

        PostProcessingAoMinIntensity = Config.Bind(
            PostProcessingSectionName,
            "AO Minimum",
            0f,
            HiddenRange(540, 0f, 2f));

        PostProcessingAoRadius = Config.Bind(
            PostProcessingSectionName,
            "AO Radius",
            1f,
            Range(550, "World-space sampling radius (EFT default 1).", 0.05f, 5f));

        PostProcessingAoBias = Config.Bind(
            PostProcessingSectionName,
            "AO Bias",
            0.1f,
            Range(560, "Raw Prism depth bias; the shader scales this by 0.02 (EFT default 0.1).", 0f, 0.5f));

        PostProcessingAoDownsample = Config.Bind(
            PostProcessingSectionName,
            "AO Downsample",
            true,
            Description(570, "Runs ambient obscurance at reduced resolution."));

        PostProcessingAoBlurIterations = Config.Bind(
            PostProcessingSectionName,
            "AO Blur Iterations",
            1,
            Range(580, "Ambient obscurance blur passes (EFT Prism range 0..3).", 0, 3));

        PostProcessingAoLightingContribution = Config.Bind(
            PostProcessingSectionName,
            "AO Lighting Contribution",
            1f,
            Range(590, "How strongly direct lighting reduces AO (EFT default 1).", 0f, 1f));

        // Motion blur uses Orders 650 to 670, which sort after the AO entries at 520 to 590.
        PostProcessingMotionBlur = Config.Bind(
            PostProcessingSectionName,
            "Override Motion Blur",
            false,
            Description(650, "Enables the native post-processing motion blur used by EFT's camera stack."));

        PostProcessingMotionBlurShutterAngle = Config.Bind(
            PostProcessingSectionName,
            "Motion Blur Shutter Angle",
            180f,
            Range(660, "Virtual shutter angle.", 0f, 360f));

        // Int range of 4 to 32, so a stored 2 loads as 4.
        PostProcessingMotionBlurSamples = Config.Bind(
            PostProcessingSectionName,
            "Motion Blur Samples",
            10,
            Range(670, "Motion blur sample count.", 4, 32));

        // By now each loaded value has already been clamped to its range. A stored exposure
        // compensation of 1 is rewritten to 0, and because this check runs on every start, a value
        // of exactly 1 stop does not survive a restart. Values such as 0.9 or 1.5 are left alone.
        if (Mathf.Approximately(PostProcessingExposureAmount.Value, 1f))
            PostProcessingExposureAmount.Value = 0f;

        // All five values must match together. Focus point 10, distance 5, radius 1, bokeh 1 and
        // near distance 1 trigger the rewrite, but the same set with a radius of 0.6 does not.
        // When it fires, the five values and the skybox flag are set to this method's defaults.
        if (Mathf.Approximately(PostProcessingDofFocusPoint.Value, 10f) &&
            Mathf.Approximately(PostProcessingDofFocusDistance.Value, 5f) &&
            Mathf.Approximately(PostProcessingDofRadius.Value, 1f) &&
            Mathf.Approximately(PostProcessingDofBokehFactor.Value, 1f) &&
            Mathf.Approximately(PostProcessingDofNearDistance.Value, 1f))
        {
            PostProcessingDofFocusPoint.Value = 5f;
            PostProcessingDofFocusDistance.Value = 15f;
            PostProcessingDofRadius.Value = 0.6f;
            PostProcessingDofBokehFactor.Value = 60f;
            PostProcessingDofNearDistance.Value = 15f;
            PostProcessingDofBlurSkybox.Value = true;
        }

        // A threshold of 1 is replaced with the 0.01 default. Any other value in -2 to 2 is kept.
        if (Mathf.Approximately(PostProcessingBloomThreshold.Value, 1f))
        {
            PostProcessingBloomThreshold.Value = 0.01f;
        }

        // An intensity of 1 becomes the 0.15 default. A value of 0.99 is kept, because
        // Mathf.Approximately tolerates only a tiny difference.
        if (Mathf.Approximately(PostProcessingBloomIntensity.Value, 1f))
        {
            PostProcessingBloomIntensity.Value = 0.15f;
        }


        // Ints compare exactly, so 7 becomes the default of 4, while 6 or 8 are kept.
        if (PostProcessingBloomBlurPasses.Value == 7)
        {
            PostProcessingBloomBlurPasses.Value = 4;
        }

        // An AO blur iteration count of 2 becomes 1 on every start, so within the 0 to 3 range a
        // stored 2 does not persist.
        if (PostProcessingAoBlurIterations.Value == 2)
        {
            PostProcessingAoBlurIterations.Value = 1;
        }

        // A chromatic intensity of 0.1 becomes the 0.03 default. Other values in 0 to 1 are kept.
        if (Mathf.Approximately(PostProcessingChromaticIntensity.Value, 0.1f))
            PostProcessingChromaticIntensity.Value = 0.03f;

        // Start and fade distance must both match. Start 0 with distance 300 becomes 50 and 170,
        // and the height falloff is also reset to 2. Start 0 with any other distance is kept.
        if (Mathf.Approximately(PostProcessingPrismFogStart.Value, 0f) &&
            Mathf.Approximately(PostProcessingPrismFogDistance.Value, 300f))
        {
            PostProcessingPrismFogStart.Value = 50f;
            PostProcessingPrismFogDistance.Value = 170f;
            PostProcessingPrismFogHeight.Value = 2f;
        }
        // Setting Value to the value it already holds changes nothing, so this line alters the
        // falloff only when it lies outside 0 to 20.
        PostProcessingPrismFogHeight.Value = Mathf.Clamp(PostProcessingPrismFogHeight.Value, 0f, 20f);
        // Clamps the environment fogginess entry again, which requires BindEnvironment to have run
        // first. Its own range is the same 0 to 0.35, so a loaded value is already within it.
        EnvironmentSkyFogginess.Value = Mathf.Clamp(EnvironmentSkyFogginess.Value, 0f, 0.35f);
    }

    /// <summary>
    /// Binds the animation editor shortcuts, carrying the Insert Key value over to Add Key, then
    /// binds the map editor shortcuts. Shortcuts with modifiers pass the main key first and the
    /// modifier after it, so Ctrl+D is written as KeyCode.D, KeyCode.LeftControl.
    /// </summary>
    private void BindWorldEditorControls()
    {
        AnimatorPlay = Config.Bind(
            "Animation Editor - Controls",
            "Play Pause",
            new KeyboardShortcut(KeyCode.Space),
            "Preview the current animation.");

        // Bound only to read whatever the file holds under Insert Key. If the file has no such
        // entry, its value is the default I.
        var deprecatedInsert = Config.Bind(
            "Animation Editor - Controls",
            "Insert Key",
            new KeyboardShortcut(KeyCode.I),
            "Legacy animation key binding.");
        // The Insert Key value becomes the default of Add Key, and a default applies only when the
        // file has no Add Key value. So a file with Insert Key set to K and no Add Key gives K.
        // Once Add Key is stored, its own value wins and Insert Key no longer matters.
        AnimatorKey = Config.Bind(
            "Animation Editor - Controls",
            "Add Key",
            deprecatedInsert.Value,
            "Add or update a key for the active inspector or selected timeline track. In the Animator, key the selected joint; hold Shift for the whole pose.");
        // Removes the Insert Key entry from the ConfigFile after its value has been read, so it is
        // not kept as a setting of its own.
        Config.Remove(deprecatedInsert.Definition);

        AnimatorPreviousFrame = Config.Bind(
            "Animation Editor - Controls",
            "Previous Frame",
            new KeyboardShortcut(KeyCode.LeftArrow),
            "Previous frame; Ctrl nudges selected keys and Shift goes to the beginning.");

        AnimatorNextFrame = Config.Bind(
            "Animation Editor - Controls",
            "Next Frame",
            new KeyboardShortcut(KeyCode.RightArrow),
            "Next frame; Ctrl nudges selected keys and Shift goes to the end.");

        AnimatorPreviousKey = Config.Bind(
            "Animation Editor - Controls",
            "Previous Key",
            new KeyboardShortcut(KeyCode.PageUp),
            "Seek to the previous key.");

        AnimatorNextKey = Config.Bind(
            "Animation Editor - Controls",
            "Next Key",
            new KeyboardShortcut(KeyCode.PageDown),
            "Seek to the next key.");

        AnimatorDuplicate = Config.Bind(
            "Animation Editor - Controls",
            "Duplicate Keys",
            new KeyboardShortcut(KeyCode.D, KeyCode.LeftControl),
            "Duplicate selected keys at the playhead.");

        AnimatorFrameSelection = Config.Bind(
            "Animation Editor - Controls",
            "Frame Selection",
            new KeyboardShortcut(KeyCode.F),
            "Frame the selected joint in the viewport.");

        AnimatorNearbyJoint = Config.Bind(
            "Animation Editor - Controls",
            "Nearby Joint",
            new KeyboardShortcut(KeyCode.Tab),
            "Select the next overlapping joint. The joint list also allows direct selection.");

        // Map editor shortcuts in their own section with Orders 10 to 130. The tool keys W, E, R
        // and Q are single keys with no modifier.
        WorldEditorMoveTool = Config.Bind(
            WorldEditorControlsSectionName,
            "Move Tool",
            new KeyboardShortcut(KeyCode.W),
            Description(10, "Activates the map editor move gizmo."));

        WorldEditorRotateTool = Config.Bind(
            WorldEditorControlsSectionName,
            "Rotate Tool",
            new KeyboardShortcut(KeyCode.E),
            Description(20, "Activates the map editor rotate gizmo."));

        WorldEditorScaleTool = Config.Bind(
            WorldEditorControlsSectionName,
            "Scale Tool",
            new KeyboardShortcut(KeyCode.R),
            Description(30, "Activates the map editor scale gizmo."));

        WorldEditorToggleSpace = Config.Bind(
            WorldEditorControlsSectionName,
            "Toggle Local World Space",
            new KeyboardShortcut(KeyCode.Q),
            Description(40, "Switches gizmos between local and world coordinates."));

        WorldEditorDelete = Config.Bind(
            WorldEditorControlsSectionName,
            "Delete Selection",
            new KeyboardShortcut(KeyCode.Delete),
            Description(50, "Deletes cloned objects/lights or hides authored map objects. Undoable."));

        WorldEditorDeselect = Config.Bind(
            WorldEditorControlsSectionName,
            "Deselect All",
            new KeyboardShortcut(KeyCode.Escape),
            Description(60, "Clears the current map editor selection."));

        WorldEditorCopy = Config.Bind(
            WorldEditorControlsSectionName,
            "Copy Selection",
            new KeyboardShortcut(KeyCode.C, KeyCode.LeftControl),
            Description(70, "Copies selected objects with their current transforms."));

        WorldEditorPaste = Config.Bind(
            WorldEditorControlsSectionName,
            "Paste",
            new KeyboardShortcut(KeyCode.P, KeyCode.LeftControl),
            Description(80, "Pastes copied objects in front of the editor camera."));

        WorldEditorUndo = Config.Bind(
            WorldEditorControlsSectionName,
            "Undo",
            new KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl),
            Description(90, "Undoes the latest world-editor mutation."));

        WorldEditorRedo = Config.Bind(
            WorldEditorControlsSectionName,
            "Redo",
            new KeyboardShortcut(KeyCode.Y, KeyCode.LeftControl),
            Description(100, "Redoes the latest undone world-editor mutation."));

        WorldEditorSave = Config.Bind(
            WorldEditorControlsSectionName,
            "Save Project",
            new KeyboardShortcut(KeyCode.S, KeyCode.LeftControl),
            Description(110, "Saves world edits and the active project."));

        // A modifier can serve as the main key: LeftAlt alone here and LeftControl alone for
        // multi-select. LeftControl is also the modifier for copy, paste, undo, redo and save.
        WorldEditorDuplicateModifier = Config.Bind(
            WorldEditorControlsSectionName,
            "Duplicate Drag Modifier",
            new KeyboardShortcut(KeyCode.LeftAlt),
            Description(120, "Hold while starting a move-gizmo drag to duplicate the selection."));

        WorldEditorMultiSelectModifier = Config.Bind(
            WorldEditorControlsSectionName,
            "Multi-Select Modifier",
            new KeyboardShortcut(KeyCode.LeftControl),
            Description(130, "Hold while clicking scene objects to add or remove them from the selection."));
    }

    /// <summary>
    /// Debug overlay flags with Orders 10 to 60. Only the first one is described as enabling the
    /// overlay itself.
    /// </summary>
    private void BindDebug()
    {
        DebugOverlayEnabled = Config.Bind(
            DebugSectionName,
            "Enable Debug Overlay",
            false,
            Description(10, "Displays selected live diagnostics while the game UI is visible."));
        DebugShowWorldPosition = Config.Bind(
            DebugSectionName,
            "World Position",
            true,
            Description(20, "Shows player world position and rotation."));
        DebugShowAiCount = Config.Bind(
            DebugSectionName,
            "AI Count",
            true,
            Description(30, "Shows alive and total AI counts."));
        DebugShowRaidInfo = Config.Bind(
            DebugSectionName,
            "Raid Information",
            true,
            Description(40, "Shows map, raid clock, and simulation multipliers."));
        DebugShowCameraInfo = Config.Bind(
            DebugSectionName,
            "Camera Information",
            false,
            Description(50, "Shows active camera position, rotation, and FOV."));
        DebugShowLookTarget = Config.Bind(
            DebugSectionName,
            "Look Target",
            false,
            Description(60, "Shows the collider currently under the camera crosshair."));
    }

    /// <summary>
    /// Orders 1 to 3 put the replay buffer entries first in the Demos section. The sample rates
    /// have separate floors: 2 for world snapshots, 20 for local-player poses and 30 for weapon
    /// samples.
    /// </summary>
    private void BindDemos()
    {
        ReplayBufferEnabled = Config.Bind(
            DemoSectionName,
            "Replay Buffer Enabled",
            false,
            Description(1, "Continuously capture a rolling replay window during live raids. Saving a clip does not stop capture."));
        // Enum entry stored by member name. Renaming a ReplayBufferDuration member leaves a saved
        // value unparseable, and the default Seconds60 is used.
        ReplayBufferPreset = Config.Bind(
            DemoSectionName,
            "Replay Buffer Duration",
            ReplayBufferDuration.Seconds60,
            Description(2, "15, 30, 60 or 120 seconds, or Custom. Changes apply to the current buffer."));
        ReplayBufferCustomSeconds = Config.Bind(
            DemoSectionName,
            "Replay Buffer Custom Seconds",
            60f,
            Range(3, "Retained replay history when duration is Custom, in seconds.", 5f, 600f));
        // Multi-line Range call: Order 10, then a minimum of 2 and a maximum of 30 snapshots per
        // second, with the default of 20 inside.
        DemoSampleRate = Config.Bind(
            DemoSectionName,
            "Recording Sample Rate",
            20f,
            Range(
                10,
                "World, distant-actor, and interaction snapshots captured per second.",
                2f,
                30f));
        // Order 25 sorts this after the two actor and weapon rates at 15 and 20, although it is
        // bound before them.
        DemoTimelineSnapDistance = Config.Bind(
            DemoSectionName,
            "Timeline Snap Distance",
            12f,
            Range(
                25,
                "Maximum timeline distance in UI pixels for Shift-drag playhead snapping.",
                4f,
                32f));

        // Order 15 places this between the world sample rate at 10 and the weapon rate at 20.
        DemoPrimaryActorSampleRate = Config.Bind(
            DemoSectionName,
            "Primary Actor Sample Rate",
            60f,
            Range(
                15,
                "Full-body pose samples per second for the local player. Effective rate cannot exceed rendered FPS.",
                20f,
                120f));

        DemoPrimaryWeaponSampleRate = Config.Bind(
            DemoSectionName,
            "Primary Weapon Sample Rate",
            120f,
            Range(
                20,
                "Weapon, moving-part, and grip samples per second for the local player. Effective rate cannot exceed rendered FPS.",
                30f,
                240f));

        // Defaults on. Uses Order 30, after every rate entry above.
        DemoAutoSave = Config.Bind(
            DemoSectionName,
            "Auto Save Completed Recordings",
            true,
            Description(30, "Writes the demo project when recording stops or the raid ends."));
        // Defaults off. Order 40 makes it the last entry in the Demos section.
        DemoCaptureAllActorPoses = Config.Bind(
            DemoSectionName,
            "Capture Exact Poses For Every Actor",
            false,
            Description(
                40,
                "Also capture exact poses for off-camera non-AI actors. Bots always record full skeletons, weapon parts and host brain/animation state at the world sample rate; the local player uses its dedicated pose streams. Full capture increases recording CPU and memory use."));
    }

    /// <summary>
    /// Both fall-damage flags go through Description with Orders 10 and 20.
    /// </summary>
    private void BindFallDamage()
    {
        GlobalDisableFallDamage = Config.Bind(
            FallDamageSectionName,
            "Globally Disable Fall Damage",
            false,
            Description(10, "Completely disables fall damage. This is the safest option for using freecam. Overrides Smart Fall Damage Prevention."));

        SmartDisableFallDamage = Config.Bind(
            FallDamageSectionName,
            "Smart Fall Damage Prevention",
            true,
            Description(20, "Fall damage will only be disabled after using teleport, until your player lands. Less cheat-y, but may be less reliable."));
    }

    /// <summary>
    /// Builds a ConfigDescription with no value range plus Configuration Manager attributes. Order
    /// sorts an entry among others in its section, and IsAdvanced hides it unless advanced settings
    /// are shown.
    /// </summary>
    private static ConfigDescription Description(int order, string description, bool advanced = false)
    {
        return new ConfigDescription(
            description,
            null,
            new ConfigurationManagerAttributes
            {
                Order = order,
                IsAdvanced = advanced,
            });
    }

    /// <summary>
    /// Float range variant. The range's type must match the entry's type, because BepInEx throws
    /// when the acceptable-value type does not fit the setting. C# picks this overload when min and
    /// max are float literals.
    /// </summary>
    private static ConfigDescription Range(int order, string description, float min, float max, bool advanced = false)
    {
        return new ConfigDescription(
            description,
            new AcceptableValueRange<float>(min, max),
            new ConfigurationManagerAttributes
            {
                Order = order,
                IsAdvanced = advanced,
            });
    }

    /// <summary>
    /// Int variant. With int literals such as 0 and 23, the compiler prefers this overload over the
    /// float one, which keeps int entries such as Time Hour valid.
    /// </summary>
    private static ConfigDescription Range(int order, string description, int min, int max, bool advanced = false)
    {
        return new ConfigDescription(
            description,
            new AcceptableValueRange<int>(min, max),
            new ConfigurationManagerAttributes
            {
                Order = order,
                IsAdvanced = advanced,
            });
    }

    /// <summary>
    /// Hidden counterpart of Description. The text is fixed, there is no advanced flag, and
    /// Browsable = false keeps the entry out of the settings UI while leaving it in the cfg file.
    /// </summary>
    private static ConfigDescription HiddenDescription(int order)
    {
        return new ConfigDescription(
            "Legacy setting retained for preset compatibility; EFT 4.1.2 Prism does not expose this control.",
            null,
            new ConfigurationManagerAttributes
            {
                Order = order,
                Browsable = false,
            });
    }

    /// <summary>
    /// Hidden float range. The range is still enforced on load and on set even though the entry is
    /// not shown.
    /// </summary>
    private static ConfigDescription HiddenRange(int order, float min, float max)
    {
        return new ConfigDescription(
            "Legacy setting retained for preset compatibility; EFT 4.1.2 Prism does not expose this control.",
            new AcceptableValueRange<float>(min, max),
            new ConfigurationManagerAttributes
            {
                Order = order,
                Browsable = false,
            });
    }

    /// <summary>
    /// Int version of HiddenRange, used here by Bloom Downsample.
    /// </summary>
    private static ConfigDescription HiddenRange(int order, int min, int max)
    {
        return new ConfigDescription(
            "Legacy setting retained for preset compatibility; EFT 4.1.2 Prism does not expose this control.",
            new AcceptableValueRange<int>(min, max),
            new ConfigurationManagerAttributes
            {
                Order = order,
                Browsable = false,
            });
    }
}
