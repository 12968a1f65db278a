/*
 * Harmony patches that feed game events into SPTVFXDemoController for replay capture: weapon
 * report audio, muzzle flashes, grenade lifecycle samples, impact and explosion effects, small
 * physics objects and shot results. The audio and impact postfixes return early unless IsRecording
 * and wrap the recording in try/catch so a failure never reaches the game; the other observers
 * forward their arguments without such checks. A transpiler on Player.VisualPass reroutes its
 * camera distance and visibility checks so a recording can force the visual pass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EFT;
using EFT.Ballistics;
using EFT.CameraControl;
using HarmonyLib;
using SPT.Reflection.Patching;
using Systems.Effects;
using UnityEngine;

namespace QUADENIA.MELVERIO.Patches
{
    /// <summary>
    /// Postfix on SuperAudioSample.PlayOn(SuperSource) capturing the sample's two clip layers,
    /// balance, volume, pitch, position and timing.
    /// </summary>
    public sealed class DemoWeaponReportAudioPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(SuperAudioSample), nameof(SuperAudioSample.PlayOn), new[] { typeof(SuperSource) });

        [PatchPostfix]
        public static void Postfix(SuperAudioSample __instance, SuperSource source)
        {
            if (__instance == null || source == null || !SPTVFXDemoController.IsRecording)
                return;

            try
            {
                AudioClip firstLayer = __instance.Clip1;
                AudioClip secondLayer = __instance.Clip2;
                float balance = __instance.Balance;
                float volume = __instance.Volume;
                AudioSource output = source.source1;
                // Mixer group name of the first source, falling back to "Gunshots" when there is
                // no source or no group assigned.
                string outputGroup = output != null && output.outputAudioMixerGroup != null
                    ? output.outputAudioMixerGroup.name
                    : "Gunshots";
                // End == 0 is passed as a flag, and the delay is Start minus the current DSP time
                // clamped at zero; e.g. Start 10.25 with dspTime 10.00 gives 0.25 s, while a start
                // already past gives 0.
                SPTVFXDemoController.RecordWeaponReport(firstLayer, secondLayer, balance, volume,
                    source.transform.position, source.MaxDistance, outputGroup,
                    __instance.End == 0d, __instance.Pitch,
                    Mathf.Max(0f, (float)(__instance.Start - AudioSettings.dspTime)));
            }
            catch
            {
                // A production visual capture must not be altered by observer failures.
            }
        }
    }

    /// <summary>
    /// Forwards each StartFireEffects call, with its visibility and squared camera distance, as a
    /// non-launcher muzzle flash.
    /// </summary>
    public sealed class DemoMuzzleFlashPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(FirearmsEffects), nameof(FirearmsEffects.StartFireEffects),
                new[] { typeof(bool), typeof(float) });

        [PatchPostfix]
        public static void Postfix(FirearmsEffects __instance, bool isVisible, float sqrCameraDistance)
        {
            SPTVFXDemoController.RecordMuzzleFlash(__instance, isVisible, sqrCameraDistance, false);
        }
    }

    /// <summary>
    /// Launcher effects carry no visibility or distance arguments, so they are recorded as visible
    /// at distance zero with the launcher flag set.
    /// </summary>
    public sealed class DemoLauncherMuzzleFlashPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(FirearmsEffects), nameof(FirearmsEffects.StartLauncherEffects));

        [PatchPostfix]
        public static void Postfix(FirearmsEffects __instance)
        {
            SPTVFXDemoController.RecordMuzzleFlash(__instance, true, 0f, true);
        }
    }

    /// <summary>
    /// Init, physics steps, collision, detonation and destroy each call RecordGrenadeSample with a
    /// different pattern of the three flags and an optional contact point and normal.
    /// </summary>
    public sealed class DemoGrenadeInitPatch : ModulePatch
    {
        /// <summary>
        /// Takes the first Init with exactly six parameters among public and non-public instance
        /// methods, and throws MissingMethodException instead of returning null when none exists.
        /// </summary>
        protected override MethodBase GetTargetMethod()
        {
            foreach (MethodInfo method in typeof(Grenade).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name == "Init" && method.GetParameters().Length == 6)
                    return method;
            }

            throw new MissingMethodException(typeof(Grenade).FullName, "Init(6 params)");
        }

        [PatchPostfix]
        public static void Postfix(Grenade __instance)
        {
            SPTVFXDemoController.RecordGrenadeSample(__instance, true, false, false, Vector3.zero, Vector3.zero);
        }
    }

    public sealed class DemoGrenadePhysicsPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Throwable), nameof(Throwable.FixedUpdate));

        [PatchPostfix]
        public static void Postfix(Throwable __instance)
        {
            // FixedUpdate is patched on the Throwable base type, so only Grenade instances are
            // forwarded; the extra null test uses Unity's overloaded comparison, which also
            // rejects destroyed objects.
            if (__instance is Grenade grenade && grenade != null)
                SPTVFXDemoController.RecordGrenadeSample(grenade, true, false, false, Vector3.zero, Vector3.zero);
        }
    }

    public sealed class DemoGrenadeCollisionPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Grenade), "OnCollisionEnter", new[] { typeof(Collision) });

        [PatchPostfix]
        public static void Postfix(Grenade __instance, Collision collision)
        {
            // Without contact data the sample falls back to the grenade's own position and an
            // upward normal; with contacts, the first contact's point and normal are used.
            Vector3 position = __instance == null ? Vector3.zero : __instance.transform.position;
            Vector3 normal = Vector3.up;
            if (collision != null && collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                position = contact.point;
                normal = contact.normal;
            }

            SPTVFXDemoController.RecordGrenadeSample(__instance, true, true, false, position, normal);
        }
    }

    public sealed class DemoGrenadeDetonationPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Grenade), "InvokeBlowUpEvent");

        /// <summary>
        /// Prefix, so the sample is taken before InvokeBlowUpEvent runs, with only the third flag
        /// set.
        /// </summary>
        [PatchPrefix]
        public static void Prefix(Grenade __instance)
        {
            SPTVFXDemoController.RecordGrenadeSample(__instance, false, false, true, Vector3.zero, Vector3.zero);
        }
    }

    public sealed class DemoGrenadeDestroyPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Grenade), "OnDestroy");

        [PatchPrefix]
        public static void Prefix(Grenade __instance)
        {
            SPTVFXDemoController.RecordGrenadeSample(__instance, false, false, false, Vector3.zero, Vector3.zero);
        }
    }

    public sealed class DemoImpactEffectPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Systems.Effects.Effects), nameof(Systems.Effects.Effects.AddEffectEmit));

        [PatchPostfix]
        public static void Postfix(Systems.Effects.Effects.Effect effect, Vector3 position, Vector3 normal,
            BallisticCollider hitCollider, bool withDecal, float volume, bool isKnife, bool isHitPointVisible,
            bool isGrenade, EPointOfView pov)
        {
            if (effect == null || !SPTVFXDemoController.IsRecording)
                return;

            try
            {
                // The owning Player is looked up among the hit collider's parents; material is -1
                // and the profile id null when there is no collider or no Player.
                Player player = hitCollider == null ? null : hitCollider.GetComponentInParent<Player>();
                SPTVFXDemoController.RecordEffect(effect.Name, position, normal,
                    hitCollider == null ? -1 : (int)hitCollider.TypeOfMaterial, withDecal, volume, isKnife,
                    isHitPointVisible, isGrenade, (int)pov, player?.ProfileId);
            }
            catch
            {
                // Impact observation is diagnostic only; it must never alter the host effect lifecycle.
            }
        }
    }

    public sealed class DemoExplosionEffectPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Systems.Effects.Effects), nameof(Systems.Effects.Effects.EmitGrenade));

        [PatchPostfix]
        public static void Postfix(string ename, Vector3 position, Vector3 normal, float volume)
        {
            // Explosions have no collider or player here, so material -1, pov 1 and an empty
            // profile id are passed with the grenade flag set.
            SPTVFXDemoController.RecordEffect(ename, position, normal, -1, false, volume, false, true, true, 1, string.Empty);
        }
    }

    /// <summary>
    /// Registration happens after Awake finishes, so the component's own startup has already run.
    /// </summary>
    public sealed class DemoSmallPhysicsObjectAwakePatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(SmallPhysicsObject), "Awake");

        // Observe without changing the component's native startup.
        [PatchPostfix]
        public static void Postfix(SmallPhysicsObject __instance)
        {
            SPTVFXDemoController.RegisterSmallPhysicsObject(__instance);
        }
    }

    public sealed class DemoSmallPhysicsObjectCollisionPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(SmallPhysicsObject), "PlayCollision");

        [PatchPrefix]
        public static void Prefix(SmallPhysicsObject __instance)
        {
            SPTVFXDemoController.RecordSmallPhysicsObjectTransition(__instance);
        }
    }

    /// <summary>
    /// Records the host's shot result. It does not alter the game's ballistic calculation.
    /// </summary>
    public sealed class DemoShotPatch : ModulePatch
    {
        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(GameWorld), nameof(GameWorld.ShotDelegate));

        [PatchPostfix]
        public static void Postfix(Shot shotResult)
        {
            SPTVFXDemoController.RecordShot(shotResult);
        }
    }

    /// <summary>
    /// Lets a recording force the player's visual pass regardless of camera distance and visibility.
    /// </summary>
    public sealed class DemoVisualPassCullingPatch : ModulePatch
    {
        /// <summary>
        /// Resolved once; the transpiler matches calls against these and swaps in the two static
        /// replacements below.
        /// </summary>
        private static readonly MethodInfo DistanceMethod = AccessTools.Method(
            typeof(CameraManager), nameof(CameraManager.Distance), new[] { typeof(Vector3) });
        private static readonly MethodInfo VisibilityGetter = AccessTools.PropertyGetter(typeof(Player), nameof(Player.IsVisible));
        private static readonly MethodInfo RecordingDistanceMethod = AccessTools.Method(
            typeof(DemoVisualPassCullingPatch), nameof(GetRecordingDistance));
        private static readonly MethodInfo RecordingVisibilityMethod = AccessTools.Method(
            typeof(DemoVisualPassCullingPatch), nameof(GetRecordingVisibility));

        protected override MethodBase GetTargetMethod() =>
            AccessTools.Method(typeof(Player), nameof(Player.VisualPass));

        /// <summary>
        /// Each call to CameraManager.Distance(Vector3) or the Player.IsVisible getter in
        /// VisualPass becomes a call to a static replacement that takes the original receiver as
        /// its first argument plus the same arguments and returns the same type, so the stack
        /// layout is unchanged.
        /// </summary>
        [PatchTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(DistanceMethod))
                {
                    // The opcode is set to call because the replacement methods are static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = RecordingDistanceMethod;
                }
                else if (instruction.Calls(VisibilityGetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = RecordingVisibilityMethod;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Returns 0 while forcing, so the rewritten call reports no distance at all; otherwise it
        /// returns manager.Distance(position).
        /// </summary>
        public static float GetRecordingDistance(CameraManager manager, Vector3 position)
        {
            // Keep the native path when the recording does not force the visual pass.
            return SPTVFXDemoController.ShouldForceRecordingVisualPass
                ? 0f
                : manager.Distance(position);
        }

        /// <summary>
        /// True while forcing; otherwise the player's own IsVisible value, so behaviour is
        /// unchanged when not forcing.
        /// </summary>
        public static bool GetRecordingVisibility(Player player)
        {
            return SPTVFXDemoController.ShouldForceRecordingVisualPass || player.IsVisible;
        }
    }
}
