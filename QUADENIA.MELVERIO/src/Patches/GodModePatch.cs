/*
 * Prefix on the four-argument Player.ApplyDamageInfo overload that skips the whole damage
 * application for the main player while CharacterGodMode is on; other players, and every player
 * when no GameWorld exists, take damage normally.
 */
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;

namespace QUADENIA.MELVERIO.Patches
{
    public class GodModePatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(Player), nameof(Player.ApplyDamageInfo), new[]
            {
                typeof(DamageInfo),
                typeof(EBodyPart),
                typeof(EBodyPartColliderType),
                typeof(float)
            });
        }

        [PatchPrefix]
        public static bool PatchPrefix(Player __instance)
        {
            // The flag only ever protects the local player.
            if (!MELVERIOPlugin.CharacterGodMode.Value)
                return true;

            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            // Reference comparison against MainPlayer; a false result here cancels the original
            // call.
            return gameWorld == null || gameWorld.MainPlayer != __instance;
        }
    }
}
