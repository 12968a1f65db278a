using System.Reflection;
using HarmonyLib;
using Koenigz.PerfectCulling;
using Koenigz.PerfectCulling.EFT;
using SPT.Reflection.Patching;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// After a baked screen-distance switcher is shown, replay visibility is applied again.
    /// </summary>
    public sealed class ReplayBakedVisibilityPatch : ModulePatch
    {
        /// <summary>
        /// The postfix runs after Show has switched visibility, so the replay visibility is applied
        /// last.
        /// </summary>
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(ScreenDistanceSwitcher), "Show");

        [PatchPostfix]
        public static void Postfix(ScreenDistanceSwitcher __instance) =>
            SPTVFXReplayVisibility.AfterBakedSwitch(__instance);
    }

    /// <summary>
    /// After PerfectCulling natively toggles a bake group, replay visibility is applied again.
    /// </summary>
    public sealed class ReplaySceneryVisibilityPatch : ModulePatch
    {
        /// <summary>
        /// The postfix runs after Toggle, so the replay's visibility choice is applied over the
        /// native toggle.
        /// </summary>
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(PerfectCullingBakeGroup), nameof(PerfectCullingBakeGroup.Toggle));

        [PatchPostfix]
        public static void Postfix(PerfectCullingBakeGroup __instance) =>
            SPTVFXReplayVisibility.AfterNativeToggle(__instance);
    }
}
