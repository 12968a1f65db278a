/*
 * Prefix on ActiveHealthController.HandleFall: returning false skips the game's fall handling for
 * the non-AI player when god mode or global fall protection is on, or for one fall after a
 * teleport under smart mode.
 */
using EFT;
using EFT.HealthSystem;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    public class FallDamagePatch : ModulePatch
    {
        internal static bool HasTeleported;

        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(ActiveHealthController), nameof(ActiveHealthController.HandleFall));
        }

        [PatchPrefix]
        public static bool PatchPrefix(ActiveHealthController __instance, float height, Player ___Player)
        {
            if (___Player == null || ___Player.IsAI)
                return true;

            if (MELVERIOPlugin.CharacterGodMode.Value)
                return false;

            if (MELVERIOPlugin.GlobalDisableFallDamage.Value)
                return false;

            if (MELVERIOPlugin.SmartDisableFallDamage.Value && HasTeleported && height > 0)
            {
                // Consumed here, so only the first positive-height fall after HasTeleported is set
                // gets skipped.
                HasTeleported = false;
                return false;
            }

            return true;
        }
    }
}
