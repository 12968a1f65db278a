using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.Ballistics;
using HarmonyLib;
using System;
using System.Reflection;
using SPT.Reflection.Patching;

namespace QUADENIA.MELVERIO.Patches;

/// <summary>
/// Observes hits by the local player on other players and forwards them to the hitmarker controller.
/// </summary>
public sealed class HitmarkerPatch : ModulePatch
{
    // Damage types that count as direct hits.
    private const EDamageType DirectHitMask = (EDamageType)8404516;

    protected override MethodBase GetTargetMethod()
    {
        return AccessTools.Method(typeof(Player), nameof(Player.ApplyDamageInfo),
            new[] { typeof(DamageInfo), typeof(EBodyPart), typeof(EBodyPartColliderType), typeof(float) });
    }

    /// <summary>Observer only; never changes any stock damage outcome.</summary>
    [PatchPostfix]
    public static void Postfix(Player __instance, object[] __args)
    {
        try
        {
            // A missing or disabled config entry turns hitmarkers off.
            if (MELVERIOPlugin.GameplayDrawHitmarkers == null || !MELVERIOPlugin.GameplayDrawHitmarkers.Value)
                return;

            if (__instance == null || __args == null || __args.Length == 0)
                return;

            // __args[0] is the DamageInfo parameter of the patched overload.
            DamageInfo damageInfo = (DamageInfo)__args[0];
            // Only damage types inside the mask draw a marker.
            if ((damageInfo.DamageType & DirectHitMask) == 0)
                return;

            GameWorld gameWorld = Singleton<GameWorld>.Instance;
            Player local = gameWorld?.MainPlayer;
            // Hits on the local player itself never draw a marker.
            if (local == null || ReferenceEquals(__instance, local))
                return;

            IPlayer attacker = damageInfo.Player?.iPlayer;
            // The attacker must match the local profile id by ordinal comparison, so only the
            // local player's own hits count.
            if (attacker == null || !string.Equals(attacker.ProfileId, local.ProfileId, StringComparison.Ordinal))
                return;

            // As a postfix this runs after the damage is applied, so IsAlive reflects this hit. A
            // target without a health controller counts as killed.
            SPTVFXHitmarkerController.Trigger(__instance.HealthController == null || !__instance.HealthController.IsAlive,
                damageInfo.HitPoint);
        }
        catch
        {
            // The game's ApplyDamageInfo must never be affected by hitmarker observation failures.
        }
    }
}
