/*
 * Postfix on GameWorld.OnGameStarted that attaches a new FreecamController to the game world's
 * object and stores it in MELVERIOPlugin.FreecamControllerInstance, which
 * ForceSetCameraPositionPatch reads; nothing is attached without a GameWorld singleton.
 */
using Comfort.Common;
using EFT;
using HarmonyLib;
using SPT.Reflection.Patching;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    public class FreecamPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod()
        {
            return AccessTools.Method(typeof(GameWorld), nameof(GameWorld.OnGameStarted));
        }

        [PatchPostfix]
        public static void PatchPostFix()
        {
            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            if (gameWorld == null)
                return;

            MELVERIOPlugin.FreecamControllerInstance = gameWorld.gameObject.AddComponent<FreecamController>();
        }
    }
}
