/*
 * Postfix on PrismEffects.SetFogShaderValues(Material) that, when fog is enabled, rewrites two fog
 * properties on the passed material: intensity clamped into 0..1, and the skybox-blur value set to
 * 1 or just under 1 depending on fogAffectSkybox.
 */
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    public sealed class PrismFogMaterialPatch : ModulePatch
    {
        /// <summary>
        /// Property IDs are resolved once in the static initializer instead of by string on each
        /// call.
        /// </summary>
        private static readonly int FogIntensityId = Shader.PropertyToID("_FogIntensity");
        private static readonly int FogBlurSkyboxId = Shader.PropertyToID("_FogBlurSkybox");

        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(PrismEffects), "SetFogShaderValues", new[] { typeof(Material) });
        }

        [PatchPostfix]
        public static void PatchPostfix(PrismEffects __instance, Material __0)
        {
            if (__instance == null || __0 == null || !__instance.useFog)
                return;

            __0.SetFloat(FogIntensityId, Mathf.Clamp01(__instance.fogIntensity));
            __0.SetFloat(FogBlurSkyboxId, __instance.fogAffectSkybox ? 1f : 0.9999999f);
        }
    }
}
