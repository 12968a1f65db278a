/*
 * Each frame, overrides sky atmosphere, day length and fog height bias with values from a playback
 * environment state or from plugin config. EnsureState snapshots the scene's original values, and
 * every apply computes from that snapshot, so reapplying never compounds. All state is static and
 * shared by LateUpdate, ApplyLateWeatherOverride and outside callers. Disabling, destroying or
 * switching the override off restores the snapshot and drops it.
 */
#pragma warning disable CS0436
using System;
using BepInEx.Logging;
using EFT.Weather;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// A high execution order runs this LateUpdate after most other scripts, so these values are
    /// the last written each frame.
    /// </summary>
    [DefaultExecutionOrder(32500)]
    public sealed class SPTVFXAtmosphereController : MonoBehaviour
    {
        private static AtmosphereState _state;
        /// <summary>
        /// When set, this state decides both whether to override (through AtmosphereEnabled) and
        /// each value, ahead of config.
        /// </summary>
        private static SPTVFXEnvironmentState _playbackOverride;
        private static string _lastStatus = "atmosphere idle";

        public static string LastStatus => _lastStatus;

        public static void SetPlaybackOverride(SPTVFXEnvironmentState state) =>
            _playbackOverride = state;

        /// <summary>
        /// Once playback ends, the config switch decides; if it is off, the originals are restored
        /// at once instead of at the next LateUpdate.
        /// </summary>
        public static void ClearPlaybackOverride()
        {
            _playbackOverride = null;
            if (MELVERIOPlugin.EnvironmentApplySkyAtmosphere == null
                || !MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value)
                RestoreOverride();
        }

        public static bool ApplyConfiguredAtmosphere(bool log = true)
        {
            try
            {
                var instance = TODSkyProvider.IsAvailable ? TODSkyProvider.Instance : null;
                if (instance?.Atmosphere == null)
                {
                    _lastStatus = "atmosphere unavailable on current scene";
                    if (log) MELVERIOPlugin.Logger.LogWarning("SPTVFX " + _lastStatus);
                    return false;
                }

                // The snapshot must exist before the calculations below, which all read _state.
                EnsureState(instance);
                var atmosphere = instance.Atmosphere;
                var preview = _playbackOverride;
                // For each value, a non-null playback field wins and the config entry is the
                // fallback.
                float rayleigh = preview?.SkyRayleigh
                    ?? MELVERIOPlugin.EnvironmentSkyRayleigh.Value,
                    mie = preview?.SkyMie ?? MELVERIOPlugin.EnvironmentSkyMie.Value,
                    brightness = preview?.SkyBrightness
                        ?? MELVERIOPlugin.EnvironmentSkyBrightness.Value,
                    scattering = preview?.SkyScattering
                        ?? MELVERIOPlugin.EnvironmentSkyScattering.Value,
                    contrast = preview?.SkyContrast
                        ?? MELVERIOPlugin.EnvironmentSkyContrast.Value,
                    directionality = preview?.SkyDirectionality
                        ?? MELVERIOPlugin.EnvironmentSkyDirectionality.Value,
                    fogginess = preview?.SkyFogginess
                        ?? MELVERIOPlugin.EnvironmentSkyFogginess.Value,
                    fogHeight = preview?.SkyFogHeightBias
                        ?? MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value;
                float dayLength = preview?.SkyDayLengthMinutes
                    ?? MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value;
                // Multipliers scale the snapshot, not the live value, so every frame gives the
                // same result: a stored Rayleigh of 2 with multiplier 1.5 always yields 3, and
                // negative results clamp to 0.
                atmosphere.RayleighMultiplier = Mathf.Max(
                    0f, _state.Rayleigh * rayleigh);
                atmosphere.MieMultiplier = Mathf.Max(0f, _state.Mie * mie);
                atmosphere.Brightness = Mathf.Max(0f, _state.Brightness * brightness);
                atmosphere.ScatteringBrightness = Mathf.Max(
                    0f, _state.ScatteringBrightness * scattering);
                atmosphere.Contrast = Mathf.Max(0f, _state.Contrast * contrast);
                // Directionality is absolute, while fogginess and fog height bias are offsets
                // added to the snapshot; a stored fogginess of 0.3 plus 0.5 gives 0.8, clamped to
                // 0–1.
                atmosphere.Directionality = Mathf.Clamp01(directionality);
                atmosphere.Fogginess = Mathf.Clamp01(_state.Fogginess + fogginess);
                // Day length is clamped to between 1 and 1440 minutes.
                if (instance.CurrentTime != null)
                    instance.CurrentTime.DayLengthInMinutes = Mathf.Clamp(
                        dayLength, 1f, 1440f);
                var full = _state.FullSky;
                if (full?.Fog != null)
                    full.Fog.HeightBias = Mathf.Clamp01(_state.FogHeightBias + fogHeight);
                _lastStatus = "atmosphere locked: native TOD controls";
                if (log) MELVERIOPlugin.Logger.LogInfo("SPTVFX " + _lastStatus);
                return true;
            }
            catch (Exception apply)
            {
                // Failures are logged whatever the log flag says and are reported as false.
                _lastStatus = "atmosphere failed: " + apply.Message;
                MELVERIOPlugin.Logger.LogWarning(
                    "SPTVFX atmosphere apply failed: " + apply);
                return false;
            }
        }

        /// <summary>
        /// Makes the same choice as LateUpdate for callers hooked into weather updates, always
        /// without logging.
        /// </summary>
        public static void ApplyLateWeatherOverride(WeatherController weatherController)
        {
            if (!WantsOverride())
            {
                RestoreOverride();
                return;
            }
            ApplyConfiguredAtmosphere(log: false);
        }

        public static void RestoreOverride()
        {
            // With no snapshot taken there is nothing to restore.
            if (_state == null)
                return;
            try
            {
                // The snapshot is dropped even if restoring throws, so the next apply takes a
                // fresh snapshot of whatever values are current then.
                _state.Restore();
                _lastStatus = "atmosphere restored";
            }
            catch (Exception restore)
            {
                MELVERIOPlugin.Logger.LogWarning(
                    "SPTVFX atmosphere restore failed: " + restore.Message);
            }
            finally { _state = null; }
        }

        private static void EnsureState(ITODSky sky)
        {
            // The snapshot is reused only while the same sky and atmosphere objects are live; a
            // new sky first restores the old one and then snapshots the new one.
            if (_state != null && _state.Sky == sky && _state.Atmosphere == sky.Atmosphere)
                return;
            RestoreOverride();
            var atmosphere = sky.Atmosphere;
            // The full sky singleton is optional; without it, fog height bias is neither
            // overridden nor restored.
            var full = MonoBehaviourSingleton<TOD_Sky>.Instantiated
                ? MonoBehaviourSingleton<TOD_Sky>.Instance : null;
            // DayLength falls back to 30 and FogHeightBias to 0 when their objects are missing;
            // Restore never writes these fallbacks because it skips missing objects.
            _state = new AtmosphereState
            {
                Sky = sky,
                Atmosphere = atmosphere,
                Time = sky.CurrentTime,
                FullSky = full,
                Rayleigh = atmosphere.RayleighMultiplier,
                Mie = atmosphere.MieMultiplier,
                Brightness = atmosphere.Brightness,
                ScatteringBrightness = atmosphere.ScatteringBrightness,
                Contrast = atmosphere.Contrast,
                Directionality = atmosphere.Directionality,
                Fogginess = atmosphere.Fogginess,
                DayLength = sky.CurrentTime != null ? sky.CurrentTime.DayLengthInMinutes : 30,
                FogHeightBias = full?.Fog != null ? full.Fog.HeightBias : 0
            };
        }

        private void LateUpdate()
        {
            if (WantsOverride())
                ApplyConfiguredAtmosphere(log: false);
            else
                RestoreOverride();
        }

        /// <summary>
        /// With no playback state, the config switch decides and a missing config entry counts as
        /// off; with playback state, its AtmosphereEnabled alone decides.
        /// </summary>
        private static bool WantsOverride() => _playbackOverride == null
            ? MELVERIOPlugin.EnvironmentApplySkyAtmosphere != null
                && MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value
            : _playbackOverride.AtmosphereEnabled;

        private void OnDisable() => RestoreOverride();
        private void OnDestroy() => RestoreOverride();

        /// <summary>
        /// Holds the captured originals together with the objects they came from, so Restore writes
        /// back to those objects even after the scene's sky has changed.
        /// </summary>
        private sealed class AtmosphereState
        {
            public ITODSky Sky;
            public TOD_AtmosphereParameters Atmosphere;
            public TOD_Time Time;
            public TOD_Sky FullSky;
            public float Rayleigh,Mie,Brightness,ScatteringBrightness,Contrast;
            public float Directionality,Fogginess,DayLength,FogHeightBias;

            public void Restore()
            {
                if (Atmosphere != null)
                {
                    Atmosphere.RayleighMultiplier = Rayleigh;
                    Atmosphere.MieMultiplier = Mie;
                    Atmosphere.Brightness = Brightness;
                    Atmosphere.ScatteringBrightness = ScatteringBrightness;
                    Atmosphere.Contrast = Contrast;
                    Atmosphere.Directionality = Directionality;
                    Atmosphere.Fogginess = Fogginess;
                }
                if (Time != null) Time.DayLengthInMinutes = DayLength;
                if (FullSky?.Fog != null) FullSky.Fog.HeightBias = FogHeightBias;
            }
        }
    }
}
