/*
 * Lets a hotkey or other code set the raid's clock and override its weather, and capture or
 * reapply those conditions as an SPTVFXEnvironmentState. Time goes straight into the world's
 * GameDateTime. Weather goes through ApplyWeatherValues, which turns on the controller's
 * WeatherDebug and writes clamped values into it. ReleaseWeatherOverride turns WeatherDebug off
 * again and writes back the fog density saved from the camera's TOD_Scattering. All state is
 * static and shared: the cached controller, the last named preset (read by WeatherStatus) and the
 * borrowed fog component with its saved density.
 */
using System;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Weather;
using JetBrains.Annotations;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Its only per-instance work is the hotkey poll in Update; everything else is static and
    /// callable without an instance.
    /// </summary>
    public class MELVERIOEnvironmentController : MonoBehaviour
    {
        /// <summary>
        /// Used both when the wind is too small to have a direction and as the starting pick in
        /// ClosestWindDirection.
        /// </summary>
        private const int DefaultWindDirectionIndex = 2;

        /// <summary>
        /// Refreshed by GetWeatherController; only read through it.
        /// </summary>
        private static WeatherController _weatherController;
        /// <summary>
        /// Set only by ApplyWeatherPreset. ApplyWeatherValues and ReleaseWeatherOverride clear it,
        /// so ApplyState and blends leave it null.
        /// </summary>
        private static MELVERIOWeatherPreset? _appliedPreset;

        // Whichever TOD_Scattering the override last borrowed. Restore the value
        // captured the first time we modified each one instead of re-reading it
        // mid-override.
        private static TOD_Scattering _ownedFog;
        /// <summary>
        /// Only meaningful while _ownedFog is non-null; captured once when that component is
        /// adopted.
        /// </summary>
        private static float _nativeFogDensity;

        /// <summary>
        /// Gives three answers: no controller or debug state, override off, or override on with or
        /// without a named preset.
        /// </summary>
        internal static string WeatherStatus
        {
            get
            {
                var weather = GetWeatherController();
                if (weather?.WeatherDebug == null)
                    return "Weather preview is available inside a raid or demo.";

                if (!weather.WeatherDebug.Enabled)
                    return "LIVE / Default Tarkov weather. The raid controls these conditions.";

                return _appliedPreset.HasValue
                    ? $"LIVE / {_appliedPreset.Value}. Select Default to release the override."
                    : "LIVE / Replay or custom weather controls the scene.";
            }
        }

        [UsedImplicitly]
        private void Update()
        {
            // Checked every frame.
            if (MELVERIOPlugin.ApplyEnvironmentSettings.Value.IsDown())
                ApplyConfiguredEnvironment();
        }

        public static void ApplyConfiguredEnvironment()
        {
            // Each step runs on its own config toggle, and the log line appears only if at least
            // one of them succeeded.
            var changed = false;
            if (MELVERIOPlugin.EnvironmentApplyTime.Value)
                changed |= SetTimeOfDay(MELVERIOPlugin.EnvironmentTimeHour.Value, MELVERIOPlugin.EnvironmentTimeMinute.Value);
            if (MELVERIOPlugin.EnvironmentApplyWeather.Value)
                changed |= ApplyWeatherPreset(MELVERIOPlugin.EnvironmentWeatherPreset.Value);
            if (changed) MELVERIOPlugin.Logger.LogInfo("Applied SPTVFX environment settings.");
        }

        /// <summary>
        /// Minutes become a fraction of an hour, so (13, 30) becomes 13.5. These int overloads log
        /// by default, while the float overload does not.
        /// </summary>
        public static bool SetTimeOfDay(int hour, int minute) => SetTimeOfDay(hour + minute / 60f, true);
        public static bool SetTimeOfDay(int hour, int minute, bool log) => SetTimeOfDay(hour + minute / 60f, log);

        public static bool SetTimeOfDay(float timeOfDayHours, bool log = false)
        {
            var dateTime = Singleton<GameWorld>.Instance?.GameDateTime;
            if (dateTime == null)
            {
                if (log) MELVERIOPlugin.Logger.LogWarning("Cannot set time. GameWorld/GameDateTime is unavailable outside a raid.");
                return false;
            }

            // Wraps into [0, 24), so 25.75 becomes 1.75 and -1 becomes 23. For 1.75: hour 1,
            // minutes 45.0, minute 45, second 0. Rounding the leftover can reach 60, and the clamp
            // keeps it at 59 so the DateTime constructor does not throw.
            var wrappedHours = Mathf.Repeat(timeOfDayHours, 24f);
            var hour = Mathf.FloorToInt(wrappedHours);
            var minutes = (wrappedHours - hour) * 60f;
            var minute = Mathf.FloorToInt(minutes);
            var second = Mathf.Clamp(Mathf.RoundToInt((minutes - minute) * 60f), 0, 59);

            // Keeps the current in-game date and DateTime.Kind and replaces only the clock time.
            var current = dateTime.Calculate();
            var target = new DateTime(current.Year, current.Month, current.Day, hour, minute, second, current.Kind);
            dateTime.ResetForce(target);

            // Points the sky's time at the same GameDateTime object, when a sky provider exists.
            if (TODSkyProvider.IsAvailable && TODSkyProvider.Instance?.CurrentTime != null)
                TODSkyProvider.Instance.CurrentTime.GameDateTime = dateTime;

            if (log) MELVERIOPlugin.Logger.LogInfo($"SPTVFX time set to {target:HH:mm:ss}.");
            return true;
        }

        // Snapshot of the current conditions, for a scene's EndingEnvironment.
        // Atmosphere values are read off config.
        public static SPTVFXEnvironmentState CaptureCurrentState()
        {
            var world = Singleton<GameWorld>.Instance;
            var weather = GetWeatherController();
            // Returns null only when neither time nor weather is reachable. Otherwise any part
            // that can't be read keeps its default value.
            if (world?.GameDateTime == null && weather == null) return null;

            var state = new SPTVFXEnvironmentState();
            if (world?.GameDateTime != null)
                state.TimeOfDayHours = (float)world.GameDateTime.Calculate().TimeOfDay.TotalHours;

            var curve = weather?.WeatherCurve;
            if (curve != null)
            {
                state.CloudDensity = curve.Cloudiness;
                state.Fog = curve.Fog;
                state.Rain = curve.Rain;
                state.LightningThunderProbability = curve.LightningThunderProbability;
                state.Temperature = curve.Temperature;
                state.Wind = curve.Wind;
                state.TopWind = curve.TopWind;
            }

            // Sky values are taken from config, not from the scene, so they describe what this
            // plugin would apply.
            state.AtmosphereEnabled = MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value;
            state.SkyRayleigh = MELVERIOPlugin.EnvironmentSkyRayleigh.Value;
            state.SkyMie = MELVERIOPlugin.EnvironmentSkyMie.Value;
            state.SkyBrightness = MELVERIOPlugin.EnvironmentSkyBrightness.Value;
            state.SkyScattering = MELVERIOPlugin.EnvironmentSkyScattering.Value;
            state.SkyContrast = MELVERIOPlugin.EnvironmentSkyContrast.Value;
            state.SkyDirectionality = MELVERIOPlugin.EnvironmentSkyDirectionality.Value;
            state.SkyFogginess = MELVERIOPlugin.EnvironmentSkyFogginess.Value;
            state.SkyFogHeightBias = MELVERIOPlugin.EnvironmentSkyFogHeightBias.Value;
            state.SkyDayLengthMinutes = MELVERIOPlugin.EnvironmentSkyDayLengthMinutes.Value;
            return state;
        }

        public static bool ApplyState(SPTVFXEnvironmentState state, bool applyTime = true)
        {
            if (state == null) return false;

            // ok is true when time is skipped. If weather can't be reached, the time result is
            // returned; otherwise the result is true even if setting time failed.
            var ok = !applyTime || SetTimeOfDay(state.TimeOfDayHours);

            var weather = GetWeatherController();
            if (weather == null || weather.WeatherDebug == null) return ok;

            // Through ApplyWeatherValues this clears _appliedPreset, so WeatherStatus reports
            // replay/custom weather.
            ApplyWeatherValues(weather, new WeatherValues(
                state.CloudDensity, state.Fog, state.Rain, state.LightningThunderProbability,
                state.Temperature, state.Wind, state.TopWind));
            return true;
        }

        // Sets the weather debug state directly from a blend of two presets, letting the
        // engine redraw every frame. Does not track _appliedPreset.
        public static bool ApplyBlendedWeather(MELVERIOWeatherPreset from, MELVERIOWeatherPreset to, float t)
        {
            var weather = GetWeatherController();
            if (weather == null || weather.WeatherDebug == null) return false;

            // Default and BsgPreset resolve here to the fixed fallback values in GetWeatherValues,
            // not to native weather, because UsesNativeWeather is not consulted.
            var a = GetWeatherValues(from);
            var b = GetWeatherValues(to);
            // t is clamped, so values outside [0, 1] hold at either end. For example, cloud
            // density going from -0.7 to 1 at t = 0.5 gives 0.15.
            ApplyWeatherValues(weather, WeatherValues.Lerp(a, b, Mathf.Clamp01(t)));
            return true;
        }

        /// <summary>
        /// ApplyWeatherPreset checks this first, so these two presets never reach GetWeatherValues
        /// there.
        /// </summary>
        internal static bool UsesNativeWeather(MELVERIOWeatherPreset preset)
            => preset == MELVERIOWeatherPreset.Default || preset == MELVERIOWeatherPreset.BsgPreset;

        public static bool ApplyWeatherPreset(MELVERIOWeatherPreset preset)
        {
            var weather = GetWeatherController();
            if (weather == null || weather.WeatherDebug == null)
            {
                MELVERIOPlugin.Logger.LogWarning("Cannot set weather. WeatherController is unavailable on this scene.");
                return false;
            }

            // Releasing counts as success once the controller exists.
            if (UsesNativeWeather(preset))
            {
                ReleaseWeatherOverride();
                MELVERIOPlugin.Logger.LogInfo("SPTVFX weather override released to the live BSG weather curve.");
                return true;
            }

            // Order matters: ApplyWeatherValues resets _appliedPreset to null, so the preset must
            // be recorded after it.
            ApplyWeatherValues(weather, GetWeatherValues(preset));
            _appliedPreset = preset;
            MELVERIOPlugin.Logger.LogInfo($"SPTVFX weather preset applied: {preset}.");
            return true;
        }

        public static void ReleaseWeatherOverride()
        {
            var weather = GetWeatherController();
            // The fog restore and the preset reset still run even when no controller is found.
            if (weather?.WeatherDebug != null)
                weather.WeatherDebug.Enabled = false;

            RestoreWeatherFog();
            _appliedPreset = null;
        }

        // See _ownedFog. Called on release and swap.
        private static void RestoreWeatherFog()
        {
            // Writes the saved density back and then forgets the component, so a second call does
            // nothing.
            if (_ownedFog != null) _ownedFog.GlobalDensity = _nativeFogDensity;
            _ownedFog = null;
        }

        public static bool IsWeatherOverrideActive()
        {
            var weather = GetWeatherController();
            return weather?.WeatherDebug != null && weather.WeatherDebug.Enabled;
        }

        private static WeatherController GetWeatherController()
        {
            // Prefers the live singleton and re-caches it. The scene search runs only when the
            // cache is null, which in Unity also covers a destroyed object.
            if (WeatherController.Instance != null)
            {
                _weatherController = WeatherController.Instance;
                return _weatherController;
            }

            if (_weatherController == null)
                _weatherController = FindObjectOfType<WeatherController>();

            return _weatherController;
        }

        private static void ApplyWeatherValues(WeatherController controller, WeatherValues values)
        {
            // Presets apply directly, so no preset is "active" any longer.
            _appliedPreset = null;

            // Read live each time, since a cached ref can go stale. Null outside a raid.
            var fogCamera = CameraManager.Exist ? CameraManager.Instance.Camera?.GetComponent<TOD_Scattering>() : null;
            // Adoption happens only when the camera's component changes. The previous component is
            // restored first, and the density seen at adoption is kept across repeated applies
            // rather than re-read.
            if (fogCamera != _ownedFog)
            {
                RestoreWeatherFog();
                _ownedFog = fogCamera;
                if (fogCamera != null)
                    _nativeFogDensity = fogCamera.GlobalDensity;
            }

            var debug = controller.WeatherDebug;
            // Turning the override on comes first; the clamps then bound each field, for example
            // fog to 0.001–0.255 and temperature to ±50.
            debug.Enabled = true;
            debug.CloudDensity = Mathf.Clamp(values.CloudDensity, -1f, 1f);
            debug.Fog = Mathf.Clamp(values.Fog, 0.001f, 0.255f);
            debug.Rain = Mathf.Clamp01(values.Rain);
            debug.LightningThunderProbability = Mathf.Clamp01(values.LightningThunderProbability);
            debug.Temperature = Mathf.Clamp(values.Temperature, -50f, 50f);
            // Strength and direction are split: the magnitude is clamped to [0, 1], and the
            // direction is snapped to the nearest table entry.
            debug.WindMagnitude = Mathf.Clamp01(values.Wind.magnitude);
            debug.WindDirection = ClosestWindDirection(values.Wind);
            debug.TopWindDirection = values.TopWind;
        }

        private static WeatherDebug.Direction ClosestWindDirection(Vector2 wind)
        {
            // A vector with squared length under 1e-6 (length under 0.001) has no usable
            // direction.
            if (wind.sqrMagnitude < 0.000001f)
                return (WeatherDebug.Direction)DefaultWindDirectionIndex;

            var direction = wind.normalized;
            var best = DefaultWindDirectionIndex;
            var bestDot = float.NegativeInfinity;
            // Only entries 1 to 8 are candidates. The strict comparison means a tie keeps the
            // earlier index, and the largest dot product is the smallest angle.
            for (var i = 1; i <= 8; i++)
            {
                var candidate = WeatherNode.WindDirections[i].normalized;
                var dot = Vector2.Dot(direction, candidate);
                if (dot <= bestDot) continue;
                bestDot = dot;
                best = i;
            }

            return (WeatherDebug.Direction)best;
        }

        private static WeatherValues GetWeatherValues(MELVERIOWeatherPreset preset)
        {
            switch (preset)
            {
                case MELVERIOWeatherPreset.Clear:
                    // Same result as Preset with zero wind, since zero times any direction is
                    // Vector2.zero.
                    return new WeatherValues(-0.7f, 0.004f, 0f, 0f, 22f, Vector2.zero, Vector2.left);
                case MELVERIOWeatherPreset.ClearWind:
                    return Preset(-0.7f, 0.004f, 0f, 0f, 22f, .4f);
                case MELVERIOWeatherPreset.ClearFog:
                    return Preset(-.4f, 0.02f, 0f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.PartlyCloud:
                    return Preset(-.2f, 0.004f, 0f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.MostlyCloud:
                    return Preset(0f, 0.004f, 0f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.FullCloud:
                    return Preset(1f, 0.004f, 0f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.CloudWind:
                    return Preset(.2f, 0.003f, 0f, 0f, 22f, .66f);
                case MELVERIOWeatherPreset.CloudFog:
                    return Preset(.2f, 0.02f, 0f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.ThunderCloud:
                    return Preset(1f, 0.004f, 0f, 0.8f, 22f, .4f);
                case MELVERIOWeatherPreset.LightRain:
                    return Preset(-.1f, 0.004f, .5f, 0f, 22f, 0f);
                case MELVERIOWeatherPreset.Rain:
                    return Preset(.05f, 0.004f, 1f, 0.3f, 22f, .15f);
                case MELVERIOWeatherPreset.Fog:
                    return Preset(-.4f, 0.1f, 0f, 0f, 22f, 0f);
                // Also reached by BsgPreset and any other unlisted value. Only blending uses these
                // values for Default, since ApplyWeatherPreset releases instead.
                case MELVERIOWeatherPreset.Default:
                default:
                    return Preset(-0.3f, 0.004f, 0f, 0f, 20f, 0.75f);
            }
        }

        private static WeatherValues Preset(float cloud, float fog, float rain, float lightning, float temperature, float wind)
        {
            // Every preset's wind points along entry 8, with the strength scaling it; top wind is
            // always Vector2.left.
            var direction = WeatherNode.WindDirections[8];
            return new WeatherValues(cloud, fog, rain, lightning, temperature, direction * wind, Vector2.left);
        }

        /// <summary>
        /// Immutable bundle of raw, unclamped values; clamping happens only when ApplyWeatherValues
        /// writes them.
        /// </summary>
        private struct WeatherValues
        {
            public readonly float CloudDensity;
            public readonly float Fog;
            public readonly float Rain;
            public readonly float LightningThunderProbability;
            public readonly float Temperature;
            public readonly Vector2 Wind;
            public readonly Vector2 TopWind;

            public WeatherValues(float cloudDensity, float fog, float rain, float lightningThunderProbability, float temperature, Vector2 wind, Vector2 topWind)
            {
                CloudDensity = cloudDensity;
                Fog = fog;
                Rain = rain;
                LightningThunderProbability = lightningThunderProbability;
                Temperature = temperature;
                Wind = wind;
                TopWind = topWind;
            }

            /// <summary>
            /// Interpolates each field on its own. Wind is blended as a vector, so going from wind
            /// 0 to a 0.4 wind at t = 0.5 gives a vector half as long in the same direction.
            /// Opposite winds can pass near zero, where the default direction is used.
            /// </summary>
            public static WeatherValues Lerp(WeatherValues a, WeatherValues b, float t) => new WeatherValues(
                Mathf.Lerp(a.CloudDensity, b.CloudDensity, t),
                Mathf.Lerp(a.Fog, b.Fog, t),
                Mathf.Lerp(a.Rain, b.Rain, t),
                Mathf.Lerp(a.LightningThunderProbability, b.LightningThunderProbability, t),
                Mathf.Lerp(a.Temperature, b.Temperature, t),
                Vector2.Lerp(a.Wind, b.Wind, t),
                Vector2.Lerp(a.TopWind, b.TopWind, t));
        }
    }
}
