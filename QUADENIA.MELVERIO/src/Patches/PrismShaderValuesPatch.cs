/*
 * Prefix on PrismEffects.UpdateShaderValues that hands the instance to
 * SPTVFXPrismFxController.ApplyRenderTimeOverrides first; it returns void, so the original always
 * runs afterwards.
 */
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    public sealed class PrismShaderValuesPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(PrismEffects), "UpdateShaderValues");
        }

        [PatchPrefix]
        public static void PatchPrefix(PrismEffects __instance)
        {
            SPTVFXPrismFxController.ApplyRenderTimeOverrides(__instance);
        }
    }
}
