/*
 * Harmony patches that let recording-camera visibility, via SPTVFXCameraVisibility, decide whether
 * culling volumes count as entered, and let World Editor and recording state veto renderer and
 * collider toggles. ReplayVolumeComponentsPatch swaps the volume's entered-collider list for a
 * shared empty or one-element list during SetComponentsEnabled, carrying the real list in Harmony
 * __state so the finalizer puts it back even if the method throws. The SetEnabledUniversal prefix
 * can skip the toggle and supply the return value itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EFT.Interactive;
using HarmonyLib;
using SPT.Reflection.Patching;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Lets the recording camera's visibility decide whether a culling volume counts as entered.
    /// </summary>
    public sealed class ReplayVolumeOccupancyPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.PropertyGetter(typeof(DisablerCullingObjectBase), nameof(DisablerCullingObjectBase.HasEntered));

        [PatchPostfix]
        public static void Postfix(DisablerCullingObjectBase __instance, ref bool __result)
        {
            // When TryGetEntered returns false the game's own value is kept.
            if (SPTVFXCameraVisibility.TryGetEntered(__instance, out bool hasEntered))
                __result = hasEntered;
        }
    }

    public sealed class ReplaySwitcherOccupancyPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.PropertyGetter(typeof(SwitcherCullingObject), nameof(SwitcherCullingObject.HasEntered));

        [PatchPostfix]
        public static void Postfix(SwitcherCullingObject __instance, ref bool __result)
        {
            if (SPTVFXCameraVisibility.TryGetEntered(__instance, out bool hasEntered))
                __result = hasEntered;
        }
    }

    /// <summary>
    /// Substitutes the entered-collider list while components are toggled and restores it afterwards, also when
    /// the original method throws.
    /// </summary>
    public sealed class ReplayVolumeComponentsPatch : ModulePatch
    {
        /// <summary>
        /// Harmony carries this from Prefix to Finalizer; Active false means no swap happened and
        /// nothing must be restored.
        /// </summary>
        public struct OccupancyScope
        {
            public bool Active;
            public System.Collections.Generic.List<ColliderReporter> Original;
        }

        private static readonly List<ColliderReporter> Outside = new List<ColliderReporter>(0);
        private static readonly List<ColliderReporter> Inside = new List<ColliderReporter>(1) { null };

        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(DisablerCullingObject), nameof(DisablerCullingObject.SetComponentsEnabled));

        [PatchPrefix]
        public static void Prefix(DisablerCullingObject __instance, ref List<ColliderReporter> ____enteredColliders,
            out OccupancyScope __state)
        {
            // The default leaves Active false, so the finalizer leaves the field alone when no
            // overlap answer exists.
            __state = default(OccupancyScope);
            if (!SPTVFXCameraVisibility.TryGetPositiveOverlap(__instance, out bool hasEntered))
                return;

            __state.Active = true;
            __state.Original = ____enteredColliders;
            ____enteredColliders = hasEntered ? Inside : Outside;
        }

        [PatchFinalizer]
        public static Exception Finalizer(Exception __exception, ref List<ColliderReporter> ____enteredColliders,
            OccupancyScope __state)
        {
            if (__state.Active)
                ____enteredColliders = __state.Original;
            return __exception;
        }
    }

    /// <summary>
    /// Intercepts renderer and collider toggles so hidden World Editor objects and recording visibility stay in
    /// control of what is shown.
    /// </summary>
    public sealed class ReplayCullingAuthoredVisibilityPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(ComponentExtensions), nameof(ComponentExtensions.SetEnabledUniversal),
                new[] { typeof(Component), typeof(bool) });

        [PatchPrefix]
        public static bool Prefix(Component component, bool isEnabled, ref bool __result)
        {
            // A hidden collider is never switched on: the call is skipped, an enabled collider is
            // turned off, and the result reports whether it was enabled before.
            if (isEnabled && component is Collider collider && SPTVFXWorldEditorController.IsCollisionHidden(collider))
            {
                __result = collider.enabled;
                if (__result)
                    collider.enabled = false;
                return false;
            }

            Renderer renderer = component as Renderer;
            if (renderer == null)
                return true;

            // Every renderer toggle is reported first, before any veto decides whether it applies.
            SPTVFXWorldEditorController.ObserveNativeRendererVisibility(renderer, isEnabled);
            // World Editor's hide owns the renderer unconditionally.
            if (SPTVFXWorldEditorController.IsVisibilityProtected(renderer))
            {
                __result = renderer.enabled;
                if (__result)
                    renderer.enabled = false;
                return false;
            }

            if (!SPTVFXCameraVisibility.Observing)
                return true;

            // While observing, protected renderers and suppressed terrain stay hidden.
            if (!SPTVFXDemoController.IsVisibilityProtected(renderer)
                && (!isEnabled || !SPTVFXCullingController.SuppressTerrainForRenderPass))
            {
                // The original runs when the renderer is not demo-protected and the call either
                // disables it or terrain suppression is off.
                return true;
            }

            // Vetoed: the toggle is skipped and reports false.
            __result = false;
            return false;
        }
    }
}
