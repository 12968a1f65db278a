/*
 * Two patches, both gated by the CharacterDisableWeaponMalfunctions setting, keep the main
 * player's own weapon free of malfunctions. The first forces GetMalfunctionState to return None
 * when the patched controller is the main player's hands controller. The second snapshots
 * durability in a prefix on Weapon.OnShot. Its postfix restores that durability, clears the
 * overheat fields and repairs any malfunction. Harmony passes the prefix's state value to the
 * postfix of the same call.
 */
using System.Reflection;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using HarmonyLib;
using SPT.Reflection.Patching;
using static EFT.InventoryLogic.Weapon;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Hooks the firearm controller's malfunction state check: while "no malfunction" is on, the
    /// local character's weapon always reports no malfunction.
    /// </summary>
    public sealed class WeaponReliabilityPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            // Looks up public and non-public instance methods, so a non-public GetMalfunctionState
            // is found too.
            return typeof(Player.FirearmController).GetMethod(
                nameof(Player.FirearmController.GetMalfunctionState),
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        [PatchPostfix]
        public static void PatchPostfix(Player.FirearmController __instance, ref EMalfunctionState __result)
        {
            // With the setting off, the game's result is left untouched.
            if (!MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value)
                return;

            // Bots and other players keep the game's own malfunction roll.
            Player mainPlayer = Singleton<GameWorld>.Instance?.MainPlayer;
            // The result is only overridden when this controller is the same object as the main
            // player's current hands controller.
            if (mainPlayer == null || !ReferenceEquals(mainPlayer.HandsController, __instance))
                return;

            __result = EMalfunctionState.None;
        }
    }

    /// <summary>
    /// Keeps the local character's weapon durability across a shot and clears overheat
    /// and malfunction state afterwards.
    /// </summary>
    public sealed class WeaponOverheatPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return typeof(Weapon).GetMethod("OnShot",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        [PatchPrefix]
        public static void PatchPrefix(Weapon __instance, out WeaponShotState __state)
        {
            // Starts from default so Restore stays false whenever the prefix returns early.
            __state = default;
            if (!IsProtectedLocalWeapon(__instance) ||
                __instance.Repairable == null)
                return;

            // The snapshot is taken before OnShot can change durability.
            __state.Restore = true;
            __state.Durability = __instance.Repairable.Durability;
            __state.MaxDurability = __instance.Repairable.MaxDurability;
        }

        [PatchPostfix]
        public static void PatchPostfix(Weapon __instance, WeaponShotState __state)
        {
            // The postfix checks again, so nothing is restored or cleared if the weapon is no
            // longer protected by the time the shot completes.
            if (!IsProtectedLocalWeapon(__instance))
                return;

            // Durability is written back only when the prefix captured it.
            if (__state.Restore && __instance.Repairable != null)
            {
                __instance.Repairable.Durability = __state.Durability;
                __instance.Repairable.MaxDurability = __state.MaxDurability;
            }

            if (__instance.MalfState == null)
                return;

            // Overheat values are reset after every protected shot, whatever the malfunction
            // state.
            __instance.MalfState.LastShotOverheat = 0.0f;
            __instance.MalfState.SlideOnOverheatReached = false;

            // Repair is called only when a malfunction is actually set.
            if (__instance.MalfState.State != EMalfunctionState.None)
                __instance.MalfState.Repair();
        }

        private static bool IsProtectedLocalWeapon(Weapon weapon)
        {
            if (!MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value)
                return false;

            Player mainPlayer = Singleton<GameWorld>.Instance?.MainPlayer;
            // True only when the main player's hands controller holds this weapon item. A null
            // anywhere along the chain gives false.
            return mainPlayer?.HandsController?.Item == weapon;
        }

        /// <summary>
        /// Carries the pre-shot durability from prefix to postfix; Restore marks whether the other
        /// two fields were filled.
        /// </summary>
        public struct WeaponShotState
        {
            public bool Restore;
            public float Durability;
            public float MaxDurability;
        }
    }
}
