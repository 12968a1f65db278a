/*
 * Applies one-off screen effects to components on the current effect camera, recording each
 * outcome in LastStatus and the plugin log. Public triggers go through WithEffect, which looks the
 * component up on EffectCamera, runs the change and turns any exception into a failed status.
 * Flash and thermal store the touched component and its earlier state on the live instance. Update
 * restores the flash after 1.05 s of unscaled time or on a camera change, and thermal on a camera
 * change; OnDisable restores both. Visor drawing runs inside WithVisorRandom, which puts back the
 * global random state and the active render texture.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Triggers short-lived screen effects on the active effect camera.
    /// Flash and thermal snapshot and restore their component state.
    /// </summary>
    public sealed class SPTVFXDirectorFxController : MonoBehaviour
    {
        private static SPTVFXDirectorFxController _instance;
        private static string _lastStatus = "Ready";
        /// <summary>
        /// A private field of the flash effect, found by reflection. When it is absent this is
        /// null, TriggerFlash fails and Update skips the timing write.
        /// </summary>
        private static readonly FieldInfo FlashTime = typeof(GrenadeFlashScreenEffect).GetField(
            "_explosionTime",
            BindingFlags.Instance | BindingFlags.NonPublic
        );

        /// <summary>
        /// Restore snapshot: the component last driven and its enabled or On state from before this
        /// controller first touched it.
        /// </summary>
        private GrenadeFlashScreenEffect _flash;
        private bool _flashWasEnabled;
        private float _flashStarted;
        private ThermalVision _thermal;
        private bool _thermalWasOn;
        private bool _thermalWasEnabled;

        public static string LastStatus => _lastStatus;

        internal static bool ThermalActive
        {
            get { return _instance != null && _instance._thermal != null && _instance._thermal.On; }
        }

        private void Awake()
        {
            _instance = this;
        }

        private void Update()
        {
            // Checked before the flash early return so thermal is still restored when no flash is
            // running.
            if (_thermal != null && _thermal.GetComponent<Camera>() != EffectCamera)
                RestoreThermal();
            if (_flash == null)
                return;
            if (_flash.GetComponent<Camera>() != EffectCamera || Time.unscaledTime - _flashStarted >= 1.05f)
            {
                RestoreFlash();
                return;
            }

            // Sets _explosionTime so that Time.time minus it equals the unscaled seconds since the
            // trigger, keeping that gap on unscaled time even when Time.timeScale slows or stops
            // game time; e.g. 0.4 s after triggering with Time.time 50, it writes 49.6.
            FlashTime?.SetValue(_flash, Time.time - (Time.unscaledTime - _flashStarted));
        }

        internal static Camera EffectCamera
        {
            // Unity's overloaded != treats a destroyed camera as null, so a destroyed world camera
            // falls back to Camera.main.
            get { return SPTVFXDemoController.WorldRenderCamera != null ? SPTVFXDemoController.WorldRenderCamera : Camera.main; }
        }

        private void RestoreFlash()
        {
            if (_flash != null)
                _flash.enabled = _flashWasEnabled;
            _flash = null;
        }

        private void RestoreThermal()
        {
            ThermalVision thermal = _thermal;
            // Cleared before switching so the snapshot is dropped even if the calls below throw.
            _thermal = null;
            if (thermal == null)
                return;
            try
            {
                thermal.StartSwitch(_thermalWasOn);
                thermal.FastForwardSwitch();
                thermal.FastForwardSwitch();
            }
            catch (Exception error)
            {
                Fail("Thermal restore failed: " + error.Message);
            }
            finally
            {
                // The earlier enabled state is put back even when the switch throws.
                thermal.enabled = _thermalWasEnabled;
            }
        }

        private void OnDisable()
        {
            RestoreFlash();
            RestoreThermal();
            if (_instance == this)
                _instance = null;
        }

        private static bool WithEffect<T>(string label, Action<T> apply)
            where T : Component
        {
            Camera camera = EffectCamera;
            // Only the camera's own GameObject is searched, and only when it belongs to a valid
            // scene.
            T component = camera != null && camera.gameObject.scene.IsValid() ? camera.GetComponent<T>() : null;
            if (component == null)
                return Fail(label + " is unavailable on the active camera.");
            try
            {
                apply(component);
                // Returns true only when the change completed; an exception becomes a Fail
                // carrying its message.
                return Ok(label);
            }
            catch (Exception error)
            {
                return Fail(label + " failed: " + error.Message);
            }
        }

        public static bool TriggerBloodHit(bool arterial)
        {
            return WithEffect<BloodOnScreen>(
                arterial ? "Arterial blood" : "Blood hit",
                delegate(BloodOnScreen blood)
                {
                    // Unlike flash and thermal, the earlier enabled state is not recorded, so
                    // blood stays enabled afterwards.
                    blood.enabled = true;
                    Vector3 direction = -EffectCamera.transform.forward;
                    if (arterial)
                        blood.HitBleeding(direction, true);
                    else
                        blood.Hit(direction);
                }
            );
        }

        public static bool TriggerFlash(float strength)
        {
            // NaN is rejected here because Mathf.Clamp below would pass it through; the instance
            // is required because the flash snapshot is stored on it.
            if (_instance == null || float.IsNaN(strength) || float.IsInfinity(strength))
                return Fail("Invalid flash strength.");
            return WithEffect<GrenadeFlashScreenEffect>(
                "Flash",
                delegate(GrenadeFlashScreenEffect flash)
                {
                    if (
                        flash.PrismEffects == null
                        || flash.FlashMaterial == null
                        || flash.WhiteBlack == null
                        || FlashTime == null
                    )
                        throw new InvalidOperationException(
                            "The active camera has no configured flash effect."
                        );
                    // The snapshot is taken only when moving to a different component, so a repeat
                    // flash keeps the original enabled state instead of the forced true; e.g. a
                    // disabled flash triggered twice is disabled again after the restore.
                    if (_instance._flash != flash)
                    {
                        _instance.RestoreFlash();
                        _instance._flash = flash;
                        _instance._flashWasEnabled = flash.enabled;
                    }
                    flash.enabled = true;
                    flash.Explode(Mathf.Clamp(strength, 0f, 10f));
                    // Each trigger restarts the 1.05-second window that Update measures.
                    _instance._flashStarted = Time.unscaledTime;
                }
            );
        }

        public static bool SetThermal(bool enabled)
        {
            if (_instance == null)
                return Fail("Effects controller unavailable.");
            if (!enabled)
            {
                _instance.RestoreThermal();
                return Ok("Thermal restored");
            }
            bool triggered = WithEffect<ThermalVision>(
                "Thermal",
                delegate(ThermalVision thermal)
                {
                    if (thermal.ThermalVisionUtilities == null)
                        throw new InvalidOperationException(
                            "The active camera has no thermal settings."
                        );
                    // Snapshots only on a new component, as for the flash, so repeated calls keep
                    // the earliest On and enabled values.
                    if (_instance._thermal != thermal)
                    {
                        _instance.RestoreThermal();
                        _instance._thermal = thermal;
                        _instance._thermalWasOn = thermal.On;
                        _instance._thermalWasEnabled = thermal.enabled;
                    }
                    thermal.enabled = true;
                    thermal.StartSwitch(true);
                    thermal.FastForwardSwitch();
                    thermal.FastForwardSwitch();
                    // Throwing here makes WithEffect report failure, and the check below then
                    // restores the original state.
                    if (!thermal.On)
                        throw new InvalidOperationException("The camera did not switch on.");
                }
            );
            // Undoes a partly applied switch, since the snapshot may already have been taken when
            // apply threw.
            if (!triggered)
                _instance.RestoreThermal();
            return triggered;
        }

        public static bool SetVisorIntensity(float intensity)
        {
            return WithEffect<VisorEffect>(
                "Visor intensity",
                delegate(VisorEffect visor)
                {
                    visor.Visible = true;
                    visor.SetIntensity(Mathf.Clamp01(intensity));
                }
            );
        }

        public static bool ScratchVisor(int count)
        {
            return WithEffect<VisorEffect>(
                "Visor scratches",
                delegate(VisorEffect visor)
                {
                    WithVisorRandom(
                        delegate
                        {
                            PrepareVisor(visor);
                            // The scratch count is kept within 1..12 whatever the caller passes.
                            visor.DrawScratches(Seed(), Mathf.Clamp(count, 1, 12));
                        }
                    );
                }
            );
        }

        public static bool BreakVisor()
        {
            return WithEffect<VisorEffect>(
                "Broken visor",
                delegate(VisorEffect visor)
                {
                    WithVisorRandom(
                        delegate
                        {
                            PrepareVisor(visor);
                            visor.BreakCompletely(Seed(), true);
                        }
                    );
                }
            );
        }

        public static bool ClearVisor()
        {
            return WithEffect<VisorEffect>("Visor cleared", delegate(VisorEffect visor) { visor.Clear(); });
        }

        private static byte Seed()
        {
            // The unsigned hash modulo 253 lies in 0..252, so the seed is 1..253 and never 0.
            return (byte)(1 + (int)((uint)Guid.NewGuid().GetHashCode() % 253));
        }

        private static void PrepareVisor(VisorEffect visor)
        {
            visor.Visible = true;
            // A zero or negative intensity is raised to 0.65 before drawing; a positive one is
            // kept.
            if (visor.Intensity <= 0f)
                visor.SetIntensity(0.65f);
        }

        private static void WithVisorRandom(Action action)
        {
            // Both are globals; restoring them in finally leaves other code's random sequence and
            // render target as they were, even if drawing throws.
            UnityEngine.Random.State previous = UnityEngine.Random.state;
            RenderTexture active = RenderTexture.active;
            try
            {
                action();
            }
            finally
            {
                UnityEngine.Random.state = previous;
                RenderTexture.active = active;
            }
        }

        private static bool Ok(string message)
        {
            _lastStatus = message;
            MELVERIOPlugin.Logger.LogInfo("Director FX: " + message);
            return true;
        }

        /// <summary>
        /// Returns false so callers can return its result directly.
        /// </summary>
        private static bool Fail(string message)
        {
            _lastStatus = message;
            MELVERIOPlugin.Logger.LogWarning("Director FX: " + message);
            return false;
        }
    }
}
