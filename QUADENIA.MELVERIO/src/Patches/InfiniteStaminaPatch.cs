/*
 * Postfix on Physical.Update(float) that, for the main player only and while
 * CharacterInfiniteStamina is on, refills body stamina, hand stamina and oxygen after each update.
 * The first refill records each pool's ForceMode in a ConditionalWeakTable keyed by the Physical;
 * once the setting is turned off, the next update writes those saved modes back and drops the
 * entry, so the restore happens once per enable. The weak table lets a discarded Physical be
 * collected without manual cleanup.
 */
using Comfort.Common;
using EFT;
using EFT.HealthSystem;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace QUADENIA.MELVERIO.Patches
{
    public sealed class InfiniteStaminaPatch : ModulePatch
    {
        private sealed class OriginalModes
        {
            public bool Body;
            public bool Hands;
            public bool Oxygen;
        }

        /// <summary>
        /// An entry present means the pools are currently forced; no entry means nothing needs
        /// restoring.
        /// </summary>
        private static readonly ConditionalWeakTable<Physical, OriginalModes> OriginalModesByPhysical =
            new ConditionalWeakTable<Physical, OriginalModes>();

        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(Physical), nameof(Physical.Update), new[] { typeof(float) });
        }

        [PatchPostfix]
        public static void Postfix(Physical __instance)
        {
            if (__instance == null)
                return;

            // Physical.Update runs for every character; never let remote/AI players into this local-only patch.
            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            if (gameWorld?.MainPlayer == null || gameWorld.MainPlayer.Physical != __instance)
                return;

            if (!MELVERIOPlugin.CharacterInfiniteStamina.Value)
            {
                if (!OriginalModesByPhysical.TryGetValue(__instance, out OriginalModes original))
                    return;

                Restore(__instance.Stamina, original.Body);
                Restore(__instance.HandsStamina, original.Hands);
                Restore(__instance.Oxygen, original.Oxygen);
                OriginalModesByPhysical.Remove(__instance);
                return;
            }

            // Only the first enabled update saves the modes; a later save would record the forced
            // value true instead of the original.
            if (!OriginalModesByPhysical.TryGetValue(__instance, out OriginalModes originalModes))
            {
                originalModes = new OriginalModes
                {
                    Body = __instance.Stamina?.ForceMode ?? false,
                    Hands = __instance.HandsStamina?.ForceMode ?? false,
                    Oxygen = __instance.Oxygen?.ForceMode ?? false
                };
                OriginalModesByPhysical.Add(__instance, originalModes);
            }

            // After Physical's update, keep each pool full.
            Fill(__instance.Stamina);
            Fill(__instance.HandsStamina);
            Fill(__instance.Oxygen);
        }

        private static void Fill(Stamina stamina)
        {
            if (stamina == null)
                return;

            // Refilled to TotalCapacity after the game's own update each call, with Overuse
            // cleared, so any drain from that update is undone.
            stamina.ForceMode = true;
            stamina.Overuse = 0f;
            stamina.UpdateStamina((float)stamina.TotalCapacity);
        }

        private static void Restore(Stamina stamina, bool forceMode)
        {
            if (stamina != null)
                stamina.ForceMode = forceMode;
        }
    }
}
