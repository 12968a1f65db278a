/*
 * Keeps location loot out of the game world of a dedicated replay session, using prefixes on
 * LocalGame.Create, GameWorld.SpawnLoot and GameWorld.SpawnLootItem. A world is marked the first
 * time it is both the current GameWorld singleton and part of a dedicated session. A weak table
 * remembers that mark, so later calls on that world keep skipping even if the session flag or the
 * singleton changes. CreatePrefix hands the game shallow copies whose loot is empty, SpawnPrefix
 * swaps in empty LootData, and ItemPrefix cancels single-item spawns.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT;
using HarmonyLib;
using JsonType;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Dedicated replay sessions skip location loot, but only for the current game world.
    /// </summary>
    internal static class ReplayLootLoadingPatch
    {
        /// <summary>
        /// Weak keys let a marked world be collected; the value is only a marker.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ReplayWorld> Worlds = new();
        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection to get a shallow copy
        /// of any object.
        /// </summary>
        private static readonly MethodInfo Clone = AccessTools.DeclaredMethod(typeof(object), nameof(MemberwiseClone));
        internal static bool Ready { get; private set; }

        /// <summary>
        /// For example, a null world gives false, and an already marked world gives true. An
        /// unmarked world gives true, and is marked, only when dedicated is true and it is the same
        /// reference as currentWorld. Anything else gives false.
        /// </summary>
        internal static bool ShouldSkip(object world, object currentWorld, bool dedicated)
        {
            if (world == null) return false;
            if (Worlds.TryGetValue(world, out _)) return true;
            if (!dedicated || world != currentWorld) return false;
            Worlds.GetOrCreateValue(world);
            return true;
        }

        /// <summary>
        /// Reads the current world singleton and the session flag on every call.
        /// </summary>
        private static bool Skip(GameWorld world) => ShouldSkip(world, Singleton<GameWorld>.Instance,
            SPTVFXDemoController.IsDedicatedReplaySession);

        /// <summary>
        /// Copies the location so the caller's original object keeps its loot. The copy is shallow,
        /// so all other fields still share their references.
        /// </summary>
        internal static LocationSettings.Location WithoutLoot(LocationSettings.Location location)
        {
            if (location == null) throw new ArgumentNullException(nameof(location));
            var empty = (LocationSettings.Location)Clone.Invoke(location, null);
            empty.Loot = new LootData();
            return empty;
        }

        /// <summary>
        /// Null passes through. The selected location inside the copy is also replaced with a
        /// loot-free copy.
        /// </summary>
        internal static LocalRaidSettings WithoutRaidLoot(LocalRaidSettings settings)
        {
            if (settings == null) return null;
            var empty = (LocalRaidSettings)Clone.Invoke(settings, null);
            if (empty.selectedLocation != null) empty.selectedLocation = WithoutLoot(empty.selectedLocation);
            return empty;
        }

        internal static MethodInfo[] ResolveTargets()
        {
            // The order must match the prefix names in Enable, because they are paired by index.
            var targets = new[] {
                AccessTools.DeclaredMethod(typeof(LocalGame), nameof(LocalGame.Create)),
                AccessTools.DeclaredMethod(typeof(GameWorld), nameof(GameWorld.SpawnLoot)),
                AccessTools.DeclaredMethod(typeof(GameWorld), nameof(GameWorld.SpawnLootItem)),
            };
            foreach (var target in targets) {
                // Any missing or generic hook aborts before Harmony is touched.
                if (target == null || target.ContainsGenericParameters || target.DeclaringType.IsGenericType ||
                    target.IsGenericMethod) throw new MissingMethodException(
                    "Required concrete replay loot loading hook unavailable");
            }
            return targets;
        }

        internal static void Enable()
        {
            if (Ready) return;
            var harmony = new Harmony("quadenia.sptvfx.replay-loot-loading");
            try {
                var targets = ResolveTargets();
                // Index i of this array patches targets[i].
                string[] prefixes = { nameof(CreatePrefix), nameof(SpawnPrefix), nameof(ItemPrefix) };
                for (int i = 0; i < targets.Length; i++)
                    harmony.Patch(targets[i], new HarmonyMethod(typeof(ReplayLootLoadingPatch), prefixes[i]));
                Ready = true;
                MELVERIOPlugin.Logger.LogInfo("SPTVFX replay loot loading prevention ready");
            }
            catch {
                harmony.UnpatchSelf();
                throw;
            }
        }

        /// <summary>
        /// The ref parameters let the prefix replace the arguments the original receives. Harmony
        /// binds them by the original's parameter names.
        /// </summary>
        private static void CreatePrefix(GameWorld gameWorld, ref LocationSettings.Location location,
            ref LocalRaidSettings raidSettings)
        {
            if (!Skip(gameWorld)) return;
            // The count is taken before replacement and prefers the raid settings' location. It is
            // 0 when neither has loot data.
            int skipped = raidSettings?.selectedLocation?.Loot?.Count ?? location?.Loot?.Count ?? 0;
            location = WithoutLoot(location);
            raidSettings = WithoutRaidLoot(raidSettings);
            MELVERIOPlugin.Logger?.LogInfo("SPTVFX replay skipped " + skipped +
                " location loot entries before bundle pooling and spawning");
        }

        /// <summary>
        /// __0 binds the first argument by position, and assigning to it replaces the loot that
        /// SpawnLoot receives.
        /// </summary>
        private static void SpawnPrefix(GameWorld __instance, ref LootData __0)
        {
            if (Skip(__instance)) __0 = new LootData();
        }

        /// <summary>
        /// Returning false cancels the item spawn for a skipped world.
        /// </summary>
        private static bool ItemPrefix(GameWorld __instance) => !Skip(__instance);

        /// <summary>
        /// Carries no data; only its presence in the weak table matters.
        /// </summary>
        private sealed class ReplayWorld { }
    }
}
