/*
 * Prefix on FireOperationBase.ProcessInventoryOperationsForSingleShot that, for the main player
 * with CharacterInfiniteAmmo on, adds one to the stack count of the last cartridge in the current
 * magazine before the original method runs. GetTargetMethod throws MissingMethodException rather
 * than returning null when the method cannot be found.
 */
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using static EFT.Player.FirearmController;

namespace QUADENIA.MELVERIO.Patches
{
    public class InfiniteAmmoPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            var method = AccessTools.Method(typeof(FireOperationBase), nameof(FireOperationBase.ProcessInventoryOperationsForSingleShot));
            if (method == null)
                throw new System.MissingMethodException(typeof(FireOperationBase).FullName, nameof(FireOperationBase.ProcessInventoryOperationsForSingleShot));

            return method;
        }

        [PatchPrefix]
        public static void PatchPrefix(FireOperationBase __instance)
        {
            if (!MELVERIOPlugin.CharacterInfiniteAmmo.Value || __instance == null)
                return;

            Player player = ((FirearmOperation)__instance).Player;
            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            if (player == null || gameWorld == null || gameWorld.MainPlayer != player)
                return;

            // Each step is null-conditional, so a missing weapon, magazine or cartridge list ends
            // the prefix with nothing changed; only the last cartridge entry is touched.
            Item boundItem = ((FirearmOperation)__instance).Weapon?.GetCurrentMagazine()?.Cartridges?.Last;
            if (!(boundItem is Ammo ammo))
                return;

            // Never overflow at int.MaxValue.
            if (ammo.StackObjectsCount == int.MaxValue)
                return;

            ammo.StackObjectsCount++;
        }
    }
}
