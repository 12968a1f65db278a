/*
 * Holds a plain snapshot of lens and color-grade settings and moves it to and from BepInEx config
 * entries. CameraFilterConfig.Bind must run first: CaptureInto quietly does nothing while Lens is
 * unbound, but ApplyGrade and Apply write to the entries directly. BlendInto mixes two snapshots
 * into a caller-supplied result, clamping each field to the ranges Bind declares and treating a
 * disabled group as neutral values. Approximately compares snapshots within a small tolerance, and
 * ApplyGrade, which Apply also calls, raises the shared Preview flag.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Field defaults (both groups off, Distortion -35, LensScale 1, rest 0) match the Bind
    /// defaults, so a new instance mirrors an untouched config.
    /// </summary>
    [Serializable]
    public sealed class CameraFilterState
    {
        public bool LensEnabled, GradeEnabled;
        public float Distortion = -35f, LensScale = 1f, Aspect;
        public float Temperature, Tint, Contrast, Saturation, Hue;
        /// <summary>
        /// Math.Max and Math.Min would pass NaN through, so non-finite input returns the fallback
        /// first; e.g. Bound(250, -100, 100) gives 100 and Bound(NaN, .5f, 2f, 1) gives 1.
        /// </summary>
        internal static float Bound(float value, float min, float max,
            float fallback = 0f)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }
        internal static void BlendInto(CameraFilterState result,
            CameraFilterState a, CameraFilterState b, float t)
        {
            // The lambda captures t itself, so the clamping two lines below still applies to every
            // Mix call; e.g. t = 0.25 mixing -35 to 0 gives -26.25.
            Func<float, float, float> Mix = (x, y) => x + (y - x) * t;
            // A null side counts as a default snapshot with both groups off, so blending toward
            // null fades to neutral values.
            a = a ?? new CameraFilterState(); b = b ?? new CameraFilterState();
            t = Bound(t, 0f, 1f, 0f);
            // Endpoints take that side's flag exactly; in between, the group stays on if either
            // side has it, so the disabled side's neutral values can fade in.
            result.LensEnabled = t <= 0f ? a.LensEnabled : t >= 1 ? b.LensEnabled
                : a.LensEnabled || b.LensEnabled;
            result.GradeEnabled = t <= 0f ? a.GradeEnabled : t >= 1 ? b.GradeEnabled
                : a.GradeEnabled || b.GradeEnabled;
            // A disabled side contributes 0 rather than the -35 default, so fading an enabled -35
            // into a disabled lens gives -17.5 at t = 0.5.
            result.Distortion = Mix(a.LensEnabled ? Bound(a.Distortion, -100, 100) : 0,
                b.LensEnabled ? Bound(b.Distortion, -100, 100) : 0);
            result.LensScale = Mix(a.LensEnabled ? Bound(a.LensScale, .5f, 2f, 1) : 1,
                b.LensEnabled ? Bound(b.LensScale, .5f, 2f, 1) : 1);
            // Aspect is not interpolated and ignores LensEnabled: it keeps a's value until t
            // reaches 1, so t = 0.99 still uses a.Aspect.
            result.Aspect = t < 1 ? Bound(a.Aspect, 0f, 3f) : Bound(b.Aspect, 0f, 3f);
            result.Temperature = Mix(a.GradeEnabled ? Bound(a.Temperature, -100f, 100f) : 0,
                b.GradeEnabled ? Bound(b.Temperature, -100f, 100f) : 0);
            result.Tint = Mix(a.GradeEnabled ? Bound(a.Tint, -100f, 100f) : 0,
                b.GradeEnabled ? Bound(b.Tint, -100f, 100f) : 0);
            result.Contrast = Mix(a.GradeEnabled ? Bound(a.Contrast, -100f, 100f) : 0,
                b.GradeEnabled ? Bound(b.Contrast, -100f, 100f) : 0);
            result.Saturation = Mix(a.GradeEnabled ? Bound(a.Saturation, -100f, 100f) : 0,
                b.GradeEnabled ? Bound(b.Saturation, -100f, 100f) : 0);
            result.Hue = Mix(a.GradeEnabled ? Bound(a.Hue, -180f, 180f) : 0,
                b.GradeEnabled ? Bound(b.Hue, -180f, 180f) : 0);
        }
        /// <summary>
        /// Flags must match exactly and each float within 0.0001; null compares as a default
        /// snapshot.
        /// </summary>
        internal bool Approximately(CameraFilterState other)
        {
            other = other ?? new CameraFilterState();
            return LensEnabled == other.LensEnabled
                && GradeEnabled == other.GradeEnabled
                && Math.Abs(Distortion - other.Distortion) < .0001f
                && Math.Abs(LensScale - other.LensScale) < .0001f
                && Math.Abs(Aspect - other.Aspect) < .0001f
                && Math.Abs(Temperature - other.Temperature) < .0001f
                && Math.Abs(Tint - other.Tint) < .0001f
                && Math.Abs(Contrast - other.Contrast) < .0001f
                && Math.Abs(Saturation - other.Saturation) < .0001f
                && Math.Abs(Hue - other.Hue) < .0001f;
        }
        /// <summary>
        /// Names must match exactly; any other name returns grade enabled with every grade value 0
        /// and the lens off.
        /// </summary>
        internal static CameraFilterState Preset(string name)
        {
            var state = new CameraFilterState { GradeEnabled = true };
            switch (name)
            {
                case "Warm film": state.Temperature = 22; state.Tint = 4;
                    state.Contrast = 12; state.Saturation = -12; break;
                case "Cool thriller": state.Temperature = -24; state.Tint = -8;
                    state.Contrast = 20; state.Saturation = -22; break;
                case "Black & white": state.Saturation = -100; state.Contrast = 18; break;
                case "Bleach bypass": state.Saturation = -65; state.Contrast = 35; break;
                case "Vivid": state.Contrast = 12; state.Saturation = 25; break;
            }
            return state;
        }
    }

    // Lens and grading settings bound to the plugin configuration.
    internal static class CameraFilterConfig
    {
        /// <summary>
        /// All entries stay null until Bind runs.
        /// </summary>
        internal static ConfigEntry<bool> Lens;
        internal static ConfigEntry<bool> Grade;
        internal static ConfigEntry<float> Distortion;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> Aspect;
        internal static ConfigEntry<float> Temperature;
        internal static ConfigEntry<float> Tint;
        internal static ConfigEntry<float> Contrast;
        internal static ConfigEntry<float> Saturation;
        internal static ConfigEntry<float> Hue;
        /// <summary>
        /// Set to true by ApplyGrade and Apply; these methods never reset it.
        /// </summary>
        internal static bool Preview;

        /// <summary>
        /// Every entry goes into the one "Camera filters" section, and Number attaches a range to
        /// each float entry.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            const string s = "Camera filters";
            Func<string, float, float, float, string, ConfigEntry<float>> Number =
                (key, value, min, max, description) => config.Bind(s, key, value,
                    new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
            Lens = config.Bind(s, "Lens enabled", false, "Override lens distortion.");
            Grade = config.Bind(s, "Color grade enabled", false, "Override camera color grading.");
            Distortion = Number("Distortion", -35f, -100f, 100f,
                "Negative: fisheye / barrel. Positive: pincushion.");
            Scale = Number("Lens zoom", 1f, 0.5f, 2f,
                "Zoom to control distorted image edges.");
            Aspect = Number("Aspect ratio", 0f, 0f, 3f,
                "0: native. Otherwise center-crop with black bars; output dimensions stay unchanged.");
            Temperature = Number("Temperature", 0f, -100f, 100f, "Cool to warm white balance.");
            Tint = Number("Tint", 0f, -100f, 100f, "Green to magenta white balance.");
            Contrast = Number("Contrast", 0f, -100f, 100f, "Color grade contrast.");
            Saturation = Number("Saturation", 0f, -100f, 100f, "-100 produces black and white.");
            Hue = Number("Hue", 0f, -180f, 180f, "Hue rotation in degrees.");
        }

        internal static void CaptureInto(CameraFilterState state)
        {
            // An unbound config leaves state untouched, so Capture then returns a default
            // snapshot.
            if (Lens == null) return;
            state.LensEnabled = Lens.Value;
            state.GradeEnabled = Grade.Value;
            state.Distortion = Distortion.Value; state.LensScale = Scale.Value;
            state.Aspect = Aspect.Value;
            state.Temperature = Temperature.Value; state.Tint = Tint.Value;
            state.Contrast = Contrast.Value; state.Saturation = Saturation.Value;
            state.Hue = Hue.Value;
        }

        /// <summary>
        /// Writes only the grade entries and leaves the lens entries as they are; values go in
        /// without passing through Bound.
        /// </summary>
        internal static void ApplyGrade(CameraFilterState state)
        {
            Grade.Value = state.GradeEnabled;
            Temperature.Value = state.Temperature; Tint.Value = state.Tint;
            Contrast.Value = state.Contrast; Saturation.Value = state.Saturation;
            Hue.Value = state.Hue;
            Preview = true;
        }

        internal static CameraFilterState Capture()
        {
            var state = new CameraFilterState();
            CaptureInto(state);
            return state;
        }

        internal static void Apply(CameraFilterState state)
        {
            // A null state resets everything to defaults, lens included.
            state = state ?? new CameraFilterState();
            ApplyGrade(state);
            Lens.Value = state.LensEnabled;
            // Fallbacks equal the snapshot defaults, so a non-finite field restores the default
            // rather than 0.
            Distortion.Value = CameraFilterState.Bound(state.Distortion, -100f, 100f, -35f);
            Scale.Value = CameraFilterState.Bound(state.LensScale, .5f, 2f, 1f);
            Aspect.Value = CameraFilterState.Bound(state.Aspect, 0f, 3f);
        }
    }
}
