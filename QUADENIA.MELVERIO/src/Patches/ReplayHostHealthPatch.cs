/*
 * Installs Harmony prefixes that stop health changes, health effect progress and player damage for
 * any host that SPTVFXReplayHostHealth.IsProtected reports as protected. Enable first resolves the
 * health controller methods, the health value setters and Init, the effect methods and
 * Player.ApplyDamageInfo. It checks that none is generic and then patches each one with a
 * first-priority prefix. Each prefix returns false to skip the original for a protected host. The
 * exceptions are that ValuePrefix also zeroes LastDiff, and that an effect's NextState still runs
 * once the effect is force-removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EFT;
using EFT.HealthSystem;
using HarmonyLib;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Protects replay hosts from health changes, health effect progression and player damage.
    /// </summary>
    internal static class ReplayHostHealthPatch
    {
        /// <summary>
        /// This Harmony id owns every patch made here, so UnpatchSelf removes only these hooks.
        /// </summary>
        private const string Owner = "quadenia.sptvfx.replay-host-health";
        /// <summary>
        /// Set only after every hook is in place; while false, Enable may be called again.
        /// </summary>
        internal static bool Ready { get; private set; }

        internal static void Enable()
        {
            // Makes repeated calls harmless once a previous call has succeeded.
            if (Ready) return;
            var controllerTargets = ResolveControllerTargets();
            var valueTargets = ResolveValueTargets();
            var effectTargets = ResolveEffectTargets();
            var playerDamage = Require(typeof(Player), nameof(Player.ApplyDamageInfo),
                typeof(EFT.Ballistics.DamageInfo), typeof(EBodyPart),
                typeof(EBodyPartColliderType), typeof(float));
            // The check covers all targets, including the player damage method, before any patch
            // is applied. A generic target therefore aborts with nothing patched.
            foreach (MethodInfo target in controllerTargets.Concat(valueTargets)
                .Concat(effectTargets).Concat(new[] { playerDamage })) {
                if (target.IsGenericMethod || target.ContainsGenericParameters ||
                    target.DeclaringType.IsGenericType)
                    throw new System.InvalidOperationException(
                        "Replay health hooks cannot patch shared generic methods: " + target);
            }
            var harmony = new Harmony(Owner);
            try {
                foreach (var method in controllerTargets)
                    harmony.Patch(method, prefix: Prefix(nameof(ControllerPrefix)));
                foreach (var method in valueTargets)
                    harmony.Patch(method, prefix: Prefix(nameof(ValuePrefix)));
                foreach (var method in effectTargets)
                    harmony.Patch(method, prefix: Prefix(method.Name == "NextState"
                        ? nameof(EffectAdvancePrefix) : nameof(EffectPrefix)));
                harmony.Patch(playerDamage, prefix: Prefix(nameof(PlayerDamagePrefix)));
                Ready = true;
                // The count adds one for ApplyDamageInfo to the sizes of the three lists. For
                // example, 3 value setters and 2 effect methods give 6 plus the controller count.
                MELVERIOPlugin.Logger.LogInfo("SPTVFX replay host health protection ready | hooks=" +
                    (controllerTargets.Count + valueTargets.Count + effectTargets.Count + 1));
            }
            catch {
                // Rolls back any hooks already applied when a later patch fails, then rethrows.
                // Ready stays false.
                harmony.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// Priority.First gives this prefix the highest Harmony priority among prefixes on the same
        /// method.
        /// </summary>
        private static HarmonyMethod Prefix(string name) => new(typeof(ReplayHostHealthPatch),
            name) { priority = Priority.First };

        private static MethodInfo Require(System.Type type, string name, params System.Type[] args)
        {
            // A missing overload fails loudly with the type and method name instead of passing
            // null to Harmony.
            return AccessTools.Method(type, name, args) ??
                throw new System.MissingMethodException(type.FullName, name);
        }

        internal static List<MethodInfo> ResolveControllerTargets()
        {
            var result = new List<MethodInfo>();
            string[] names = {
                "ManualUpdate", "ManualEffectUpdate", "ApplyDamage", "ChangeHealth", "ChangeEnergy",
                "ChangeHydration", "ChangeTemperature", "ChangePoison", "DestroyBodyPart",
                "TryToKillAfterDestroyPart", "Kill", "RestoreBodyPart", "FullRestoreBodyPart",
                "RestoreFullHealth", "HandleFall", "SetDamageCoeff", "SetStaminaCoeff",
                "AddDamageMultiplier", "SetEncumbered", "SetOverEncumbered", "AddFatigue",
                "DoExternalBuff", "DoPainKiller", "DoScavRegeneration", "DoPain", "DoBleed",
                "DoRadExposure", "DoStun", "DoPermanentHealthBoost", "DoFracture", "DoSandingScreen",
                "DoDisorientation", "DoContusion", "BluntContusion", "DoShootOnArmor",
                "DoWoundRelapse", "DoBurnEyes", "DoZombieInfection", "TryApplySideEffects",
                "DoEventEffect",
            };
            // DeclaredOnly leaves out inherited methods, so only members declared on
            // ActiveHealthController itself are considered.
            var methods = typeof(ActiveHealthController).GetMethods(BindingFlags.Instance |
                BindingFlags.Public | BindingFlags.DeclaredOnly);
            foreach (string name in names) {
                // Keeps every non-generic overload of the name that returns void, bool or float,
                // so one name can add several methods.
                var matches = methods.Where(method => method.Name == name &&
                    !method.ContainsGenericParameters && (method.ReturnType == typeof(void) ||
                    method.ReturnType == typeof(bool) || method.ReturnType == typeof(float))).ToArray();
                // Every listed name must match at least one method; otherwise enabling fails
                // before anything is patched.
                if (matches.Length == 0)
                    throw new System.MissingMethodException(typeof(ActiveHealthController).FullName, name);
                result.AddRange(matches);
            }
            // The PlayerHealthController overload is looked up on its own type, because the
            // DeclaredOnly scan of ActiveHealthController does not include it.
            result.Add(Require(typeof(PlayerHealthController), nameof(PlayerHealthController.ManualEffectUpdate),
                typeof(ActiveHealthController.Effect), typeof(float)));
            // Distinct keeps a method reached twice from getting the same prefix twice.
            return result.Distinct().ToList();
        }

        internal static List<MethodInfo> ResolveValueTargets()
        {
            // Covers both Current setters and the three-float Init. A missing setter throws with
            // the property's name.
            var result = new List<MethodInfo> {
                AccessTools.PropertySetter(typeof(HealthValue), nameof(HealthValue.Current)) ??
                    throw new System.MissingMethodException("HealthValue.Current"),
                AccessTools.PropertySetter(typeof(RelativeHealthValue), nameof(RelativeHealthValue.Current)) ??
                    throw new System.MissingMethodException("RelativeHealthValue.Current"),
                Require(typeof(HealthValue), nameof(HealthValue.Init), typeof(float), typeof(float), typeof(float)),
            };
            return result;
        }

        internal static List<MethodInfo> ResolveEffectTargets()
        {
            return new List<MethodInfo> {
                Require(typeof(ActiveHealthController.Effect), nameof(ActiveHealthController.Effect.ManualUpdate),
                    typeof(float)),
                Require(typeof(ActiveHealthController.Effect), nameof(ActiveHealthController.Effect.NextState)),
            };
        }

        /// <summary>
        /// Takes object because the targets span more than one controller type. The as cast passes
        /// null for anything that is not an ActiveHealthController.
        /// </summary>
        internal static bool ControllerPrefix(object __instance) =>
            !SPTVFXReplayHostHealth.IsProtected(__instance as ActiveHealthController);
        internal static bool PlayerDamagePrefix(Player __instance) => !SPTVFXReplayHostHealth.IsProtected(__instance);
        /// <summary>
        /// A null effect forwards a null controller instead of throwing.
        /// </summary>
        internal static bool EffectPrefix(ActiveHealthController.Effect __instance) =>
            !SPTVFXReplayHostHealth.IsProtected(__instance?.HealthController);
        /// <summary>
        /// Unprotected gives true; protected and force-removed gives true; protected and not
        /// removed gives false, which skips NextState.
        /// </summary>
        internal static bool CanAdvanceEffect(bool protectedHost, bool forceRemoved) =>
            !protectedHost || forceRemoved;
        internal static bool EffectAdvancePrefix(ActiveHealthController.Effect __instance)
        {
            return CanAdvanceEffect(SPTVFXReplayHostHealth.IsProtected(__instance?.HealthController),
                __instance?.ForceRemoved == true);
        }
        /// <summary>
        /// For a protected value, LastDiff is set to 0 and the setter or Init is skipped, so
        /// Current keeps its old value.
        /// </summary>
        internal static bool ValuePrefix(HealthValue __instance)
        {
            if (!SPTVFXReplayHostHealth.IsProtected(__instance)) return true;
            __instance.LastDiff = 0f;
            return false;
        }
    }
}
