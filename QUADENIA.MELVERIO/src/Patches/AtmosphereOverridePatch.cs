/*
 * Harmony patches registered through SPT's ModulePatch that hand game hooks to the toolkit's
 * controllers. A postfix on the weather controller's LateUpdate applies the atmosphere override.
 * Two bot prefixes can skip a bot's update. The post-process settings update is wrapped by a
 * prefix and a postfix. While a demo is recording, the patches prepare each player's body update,
 * keep animators from being culled, and copy world audio playback into the recording.
 */
using System.Reflection;
using EFT;
using EFT.Weather;
using HarmonyLib;
using SPT.Reflection.Patching;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
namespace QUADENIA.MELVERIO.Patches;
public sealed class AtmosphereOverridePatch : ModulePatch
{
    /// <summary>
    /// The postfix runs after the game's own LateUpdate, so the override is applied over whatever
    /// the weather controller wrote that frame.
    /// </summary>
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(WeatherController), nameof(WeatherController.LateUpdate));
    [PatchPostfix]
    public static void PatchPostfix(WeatherController __instance) => SPTVFXAtmosphereController.ApplyLateWeatherOverride(__instance);
}
public sealed class BotFreezeManualUpdatePatch : ModulePatch
{
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(BotOwner), nameof(BotOwner.UpdateManual));
    /// <summary>
    /// When a Harmony prefix returns false, the original method is skipped, so a false from
    /// IsBotUpdateAllowed skips this bot's manual update.
    /// </summary>
    [PatchPrefix]
    public static bool PatchPrefix(BotOwner __instance) => SPTVFXGameplayToolsController.IsBotUpdateAllowed(__instance);
}
public sealed class BotFreezeFixedUpdatePatch : ModulePatch
{
    /// <summary>
    /// The same gate is applied to FixedUpdate, so a bot that is refused is skipped on this update
    /// path as well as the manual one.
    /// </summary>
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(BotOwner), "FixedUpdate");
    [PatchPrefix]
    public static bool PatchPrefix(BotOwner __instance) => SPTVFXGameplayToolsController.IsBotUpdateAllowed(__instance);
}
public sealed class CameraPostProcessSettingsPatch : ModulePatch
{
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(PostProcessManager), nameof(PostProcessManager.UpdateSettings));
    /// <summary>
    /// The prefix and postfix wrap UpdateSettings, so the controller runs both before and after the
    /// game's own settings update for that layer.
    /// </summary>
    [PatchPrefix]
    public static void Prefix(PostProcessLayer postProcessLayer) => SPTVFXPrismFxController.BeforeNativeVolumes(postProcessLayer);
    [PatchPostfix]
    public static void Postfix(PostProcessLayer postProcessLayer) => SPTVFXPrismFxController.AfterNativeVolumes(postProcessLayer);
}
public sealed class DemoRecordingBodyUpdatePatch : ModulePatch
{
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(EFT.Player), "BodyUpdate");
    /// <summary>
    /// Runs before every BodyUpdate call, so recording preparation is applied each time the body is
    /// updated.
    /// </summary>
    [PatchPrefix]
    public static void Prefix(EFT.Player __instance) => SPTVFXDemoController.PrepareRecordingBotAnimation(__instance);
}
public sealed class DemoFastAnimatorCullingPatch : ModulePatch
{
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(FastAnimatorSystem.PlayableAnimatorCuller), "ProcessAnimator");

    [PatchPrefix]
    public static bool Prefix(FastAnimatorSystem.PlayableAnimatorCuller __instance, ref bool __result)
    {
        // Outside recording, the game's own culling decides visibility.
        if (!SPTVFXDemoController.IsRecording) return true;
        // If the culler last saw this animator as hidden, playback is restarted first. It is then
        // marked visible and reported as processed, and the original is skipped, so offscreen
        // actors keep animating while recording.
        if (!__instance._prevIsVisible) __instance._playableAnimator?.Play();
        __instance._prevIsVisible = true;
        __instance.IsImportantParameterChanged = false;
        __result = true;
        return false;
    }
}
public sealed class DemoAudioPatch : ModulePatch
{
    /// <summary>
    /// Selects the Play overload by its six parameter types; the postfix only reads the first four.
    /// </summary>
    protected override MethodBase GetTargetMethod() => AccessTools.Method(typeof(BetterSource), nameof(BetterSource.Play), new[] { typeof(AudioClip), typeof(AudioClip), typeof(float), typeof(float), typeof(bool), typeof(bool) });
    [PatchPostfix]
    public static void Postfix(BetterSource __instance, AudioClip clip1, AudioClip clip2, float balance, float volume)
    {
        // The bool check on the Unity object also catches a destroyed source.
        if (!__instance || !SPTVFXDemoController.IsRecording) return;
        // Any exception is swallowed, so a recording failure never breaks the game's own sound
        // playback.
        try
        {
            var source = __instance.source1;
            Vector3 position = __instance.transform.position;
            float maxDistance = __instance.MaxDistance;
            // With no source or no mixer group, the name is empty and the sound passes the filter
            // below.
            string output = source && source.outputAudioMixerGroup ? source.outputAudioMixerGroup.name : string.Empty;
            // Mixer groups whose names contain UI or Music, in any case, are not recorded.
            if (output.IndexOf("UI", System.StringComparison.OrdinalIgnoreCase) >= 0 || output.IndexOf("Music", System.StringComparison.OrdinalIgnoreCase) >= 0) return;
            bool loop = __instance.Loop;
            // A base volume of zero or below is treated as 1.
            float baseVolume = __instance.BaseVolume > 0f ? __instance.BaseVolume : 1f;
            float sourceVolume = Mathf.Max(0f, volume);
            // Balance splits the volume between the two clips. For example, with base 1, volume
            // 0.8 and balance 0.25, clip1 is recorded at 0.2 and clip2 at 0.6.
            float sourceBalance = Mathf.Clamp01(balance);
            SPTVFXDemoController.RecordAudio(clip1, position, baseVolume * sourceVolume * sourceBalance, maxDistance, output, loop);
            SPTVFXDemoController.RecordAudio(clip2, position, baseVolume * sourceVolume * (1f - sourceBalance), maxDistance, output, loop);
        }
        catch { }
    }
}
