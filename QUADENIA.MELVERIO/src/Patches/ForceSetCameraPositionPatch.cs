/*
 * Prefix that skips CameraManager.ForceSetPosition whenever the plugin's freecam controller exists
 * and is active; with no controller, or freecam off, the original method runs as normal.
 */
using EFT.CameraControl;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    public class ForceSetCameraPositionPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(CameraManager), nameof(CameraManager.ForceSetPosition));
        }

        [PatchPrefix]
        public static bool PatchPrefix()
        {
            FreecamController freecam = MELVERIOPlugin.FreecamControllerInstance;
            return freecam == null || !freecam.IsFreecamActive;
        }
    }
}
