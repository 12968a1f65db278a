/*
 * Freezes the main GameTimer of a dedicated replay session and everything driven by it. A timer is
 * marked once it is the current game's GameTimer while the session is dedicated. After that,
 * GetPastTime reports zero and EscapeDateTime reports null. EndByTimerScenario.Update is skipped
 * for that timer, and the main timer panel shows UNLIMITED. Enable patches all four hooks or rolls
 * back.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Comfort.Common;
using EFT;
using EFT.UI.BattleTimer;
using HarmonyLib;
using TMPro;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Dedicated replay sessions freeze only the current game's main GameTimer;
    /// other sessions keep their timer behavior unchanged.
    /// </summary>
    internal static class ReplayRaidTimerPatch
    {
        /// <summary>
        /// Weak keys avoid keeping a finished game's timer alive. A timer stays frozen for as long
        /// as it exists.
        /// </summary>
        private static readonly ConditionalWeakTable<GameTimer, Frozen> Timers = new();
        /// <summary>
        /// Field references give direct read and write access to private fields without reflection
        /// on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<EndByTimerScenario, GameTimer> ScenarioTimer =
            AccessTools.FieldRefAccess<EndByTimerScenario, GameTimer>("_timer");
        private static readonly AccessTools.FieldRef<TimerPanel, TimeSpan> PanelTime =
            AccessTools.FieldRefAccess<TimerPanel, TimeSpan>("TimeSpan");
        internal static bool Ready { get; private set; }

        /// <summary>
        /// Uses ReferenceEquals so only the exact owned timer instance is marked. A timer that is
        /// already marked stays frozen even if the session is no longer dedicated.
        /// </summary>
        internal static bool ShouldFreeze(GameTimer timer, GameTimer ownedTimer, bool dedicated)
        {
            if (timer == null) return false;
            if (Timers.TryGetValue(timer, out _)) return true;
            if (!dedicated || !ReferenceEquals(timer, ownedTimer)) return false;
            Timers.GetOrCreateValue(timer);
            return true;
        }

        /// <summary>
        /// The fast path skips the singleton lookup for a timer that is already marked.
        /// </summary>
        private static bool FrozenTimer(GameTimer timer)
        {
            if (timer == null) return false;
            if (Timers.TryGetValue(timer, out _)) return true;
            return ShouldFreeze(timer, Singleton<AbstractGame>.Instance?.GameTimer,
                SPTVFXDemoController.IsDedicatedReplaySession);
        }

        internal static MethodInfo[] ResolveTargets()
        {
            // The order must match the prefix names in Enable. The EscapeDateTime entry names the
            // property's get accessor method.
            var targets = new[] {
                AccessTools.DeclaredMethod(typeof(GameTimer), nameof(GameTimer.GetPastTime)),
                AccessTools.DeclaredMethod(typeof(GameTimer), "get_" + nameof(GameTimer.EscapeDateTime)),
                AccessTools.DeclaredMethod(typeof(EndByTimerScenario), nameof(EndByTimerScenario.Update)),
                AccessTools.DeclaredMethod(typeof(TimerPanel), nameof(TimerPanel.UpdateTimer)),
            };
            foreach (var target in targets) {
                if (target == null) throw new MissingMethodException(
                    "Required replay raid timer hook unavailable");
                // Generic hooks are rejected before anything is patched.
                if (target.DeclaringType.IsGenericType || target.IsGenericMethod)
                    throw new InvalidOperationException("Generic timer hook rejected");
            }
            return targets;
        }

        internal static void Enable()
        {
            if (Ready) return;
            var harmony = new Harmony("quadenia.sptvfx.replay-raid-timer");
            try {
                var targets = ResolveTargets();
                string[] prefixes = { nameof(PastTimePrefix), nameof(EscapeTimePrefix),
                    nameof(TimeoutPrefix), nameof(PanelPrefix) };
                for (int i = 0; i < targets.Length; i++)
                    harmony.Patch(targets[i], new HarmonyMethod(typeof(ReplayRaidTimerPatch), prefixes[i]));
                Ready = true;
                MELVERIOPlugin.Logger.LogInfo("SPTVFX dedicated replay raid timer protection ready");
            }
            catch { harmony.UnpatchSelf(); throw; }
        }

        /// <summary>
        /// Returning false with a zero result makes callers see no elapsed time.
        /// </summary>
        private static bool PastTimePrefix(GameTimer __instance, ref TimeSpan __result)
        {
            if (!FrozenTimer(__instance)) return true;
            __result = TimeSpan.Zero;
            return false;
        }

        /// <summary>
        /// A null escape time takes the place of a deadline.
        /// </summary>
        private static bool EscapeTimePrefix(GameTimer __instance, ref DateTime? __result)
        {
            if (!FrozenTimer(__instance)) return true;
            __result = null;
            return false;
        }

        /// <summary>
        /// Reads the scenario's private timer. For a frozen timer, the whole Update is skipped.
        /// </summary>
        private static bool TimeoutPrefix(EndByTimerScenario __instance) =>
            !FrozenTimer(ScenarioTimer(__instance));

        /// <summary>
        /// Only the main timer panel is overridden, and only during a dedicated session. Other
        /// panels, and other sessions, run UpdateTimer normally.
        /// </summary>
        private static bool PanelPrefix(TimerPanel __instance)
        {
            if (!(__instance is MainTimerPanel) || !SPTVFXDemoController.IsDedicatedReplaySession ||
                !FrozenTimer(Singleton<AbstractGame>.Instance?.GameTimer)) return true;
            // Sets the panel's stored span to its largest value. The text is written only when it
            // differs, which avoids reassigning the same string on every update.
            PanelTime(__instance) = TimeSpan.MaxValue;
            if (__instance.TimerText != null && __instance.TimerText.text != "UNLIMITED")
                __instance.TimerText.text = "UNLIMITED";
            return false;
        }

        /// <summary>
        /// A marker type only; its presence in the weak table is what freezes a timer.
        /// </summary>
        private sealed class Frozen { }
    }
}
