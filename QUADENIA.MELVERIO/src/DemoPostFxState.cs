/*
 * Holds a snapshot of post-processing settings, fills it from the plugin's configuration entries,
 * and blends two snapshots into a third for a transition factor. It also compares snapshots with a
 * small tolerance. CaptureConfiguredInto and LerpInto write into an instance the caller supplies,
 * so one result object can be refilled on every update, while CaptureConfigured and Lerp allocate
 * a fresh one. Camera filter settings live in a nested CameraFilterState, and each method hands
 * that part to CameraFilterConfig or CameraFilterState before it handles the flat fields. Colors
 * are stored in JSON as r/g/b/a objects through the converter here, and DemoPrefab is a separate
 * serializable record that stores its own data.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Each effect group has an on/off flag followed by its parameters. All values are public
    /// fields, so Newtonsoft.Json and Unity serialization both read and write them directly.
    /// </summary>
    [Serializable]
    public sealed class DemoPostFxState
    {
        /// <summary>
        /// ORs the eleven effect flags from bloom through ambient obscurance. MotionBlurEnabled and
        /// the Filters state are not part of it, so a state with only motion blur or filters
        /// switched on reports false.
        /// </summary>
        public bool AnyPrismEnabled
        {
            get
            {
                return BloomEnabled || VignetteEnabled || LensDirtEnabled || ExposureEnabled || NoiseEnabled ||
                    ChromaticEnabled || GammaEnabled || SharpenEnabled || DofEnabled || FogEnabled || AoEnabled;
            }
        }

        /// <summary>
        /// Captured from the PostProcessingOverridePrismFx entry, and BloomWeight comes from
        /// PostProcessingPrismFxWeight, so both are tied to those entries rather than to entries
        /// named for bloom.
        /// </summary>
        public bool BloomEnabled;
        public float BloomWeight;
        public float BloomIntensity;
        public float BloomThreshold;
        public bool BloomScreenBlend;
        public bool BloomSeparableBlur;
        public bool BloomStability;
        /// <summary>
        /// Integer settings such as this one are blended by lerping as floats and rounding, so a
        /// blend can give a value that neither endpoint has.
        /// </summary>
        public int BloomDownsample;
        public int BloomBlurPasses;

        public bool VignetteEnabled;
        public float VignetteIntensity;
        public float VignetteSmoothness;

        public bool LensDirtEnabled;
        public float LensDirtIntensity;

        public bool ExposureEnabled;
        public float Exposure;
        public bool AdaptiveExposure;
        public float ExposureLowerLimit;
        public float ExposureUpperLimit;
        public float ExposureSpeed;

        public bool NoiseEnabled;
        public float NoiseScale;
        public float NoiseIntensity;

        public bool ChromaticEnabled;
        public float ChromaticIntensity;
        public float ChromaticStart;
        public float ChromaticEnd;
        public bool ChromaticBlur;
        public float ChromaticBlurWidth;

        public bool GammaEnabled;
        public float Gamma;

        public bool SharpenEnabled;
        public float Sharpen;

        public bool DofEnabled;
        public float DofFocusPoint;
        public float DofFocusDistance;
        public float DofRadius;
        public float DofBokeh;
        public bool DofNearBlur;
        public float DofNearDistance;
        public bool DofBlurSkybox;

        public bool FogEnabled;
        public bool FogAffectsSkybox;
        public float FogIntensity;
        public float FogStart;
        public float FogDistance;
        public float FogHeight;
        /// <summary>
        /// Both fog colors go through PostFxColorConverter, so in JSON they appear as objects with
        /// r, g, b and a members.
        /// </summary>
        [JsonConverter(typeof(PostFxColorConverter))] public Color FogColor;
        [JsonConverter(typeof(PostFxColorConverter))] public Color FogEndColor;

        public bool AoEnabled;
        public float AoIntensity;
        public float AoMinimum;
        public float AoRadius;
        public float AoBias;
        public bool AoDownsample;
        public int AoBlurIterations;
        public float AoLightingContribution;

        public bool MotionBlurEnabled;
        public float MotionBlurShutterAngle;
        public int MotionBlurSamples;

        /// <summary>
        /// Starts non-null for a new instance, but deserialized data can still leave it null, which
        /// is why the capture and blend methods replace a null value before use.
        /// </summary>
        public CameraFilterState Filters = new CameraFilterState();

        /// <summary>
        /// Allocates a new snapshot and fills every field from the current configuration values.
        /// </summary>
        public static DemoPostFxState CaptureConfigured()
        {
            var state = new DemoPostFxState();
            CaptureConfiguredInto(state);
            return state;
        }

        /// <summary>
        /// A null state is ignored without error. Otherwise the filters are captured first, and
        /// then each field is copied from the .Value of its plugin configuration entry, so the
        /// result reflects the configuration at the moment of the call.
        /// </summary>
        public static void CaptureConfiguredInto(DemoPostFxState state)
        {
            if (state == null)
            {
                return;
            }
            // Replaced here because CameraFilterConfig.CaptureInto is given state.Filters as the
            // object to fill.
            if (state.Filters == null)
            {
                state.Filters = new CameraFilterState();
            }
            CameraFilterConfig.CaptureInto(state.Filters);
            state.BloomEnabled = MELVERIOPlugin.PostProcessingOverridePrismFx.Value;
            state.BloomWeight = MELVERIOPlugin.PostProcessingPrismFxWeight.Value;
            state.BloomIntensity = MELVERIOPlugin.PostProcessingBloomIntensity.Value;
            state.BloomThreshold = MELVERIOPlugin.PostProcessingBloomThreshold.Value;
            state.BloomScreenBlend = MELVERIOPlugin.PostProcessingBloomScreenBlend.Value;
            state.BloomSeparableBlur = MELVERIOPlugin.PostProcessingBloomSeparableBlur.Value;
            state.BloomStability = MELVERIOPlugin.PostProcessingBloomStability.Value;
            state.BloomDownsample = MELVERIOPlugin.PostProcessingBloomDownsample.Value;
            state.BloomBlurPasses = MELVERIOPlugin.PostProcessingBloomBlurPasses.Value;

            state.VignetteEnabled = MELVERIOPlugin.PostProcessingVignette.Value;
            state.VignetteIntensity = MELVERIOPlugin.PostProcessingVignetteIntensity.Value;
            state.VignetteSmoothness = MELVERIOPlugin.PostProcessingVignetteSmoothness.Value;

            state.LensDirtEnabled = MELVERIOPlugin.PostProcessingLensDirt.Value;
            state.LensDirtIntensity = MELVERIOPlugin.PostProcessingLensDirtIntensity.Value;

            state.ExposureEnabled = MELVERIOPlugin.PostProcessingExposure.Value;
            state.Exposure = MELVERIOPlugin.PostProcessingExposureAmount.Value;
            state.AdaptiveExposure = MELVERIOPlugin.PostProcessingExposureAuto.Value;
            state.ExposureLowerLimit = MELVERIOPlugin.PostProcessingExposureLowerLimit.Value;
            state.ExposureUpperLimit = MELVERIOPlugin.PostProcessingExposureUpperLimit.Value;
            state.ExposureSpeed = MELVERIOPlugin.PostProcessingExposureSpeed.Value;

            state.NoiseEnabled = MELVERIOPlugin.PostProcessingNoise.Value;
            state.NoiseScale = MELVERIOPlugin.PostProcessingNoiseScale.Value;
            state.NoiseIntensity = MELVERIOPlugin.PostProcessingNoiseIntensity.Value;

            state.ChromaticEnabled = MELVERIOPlugin.PostProcessingChromaticAberration.Value;
            state.ChromaticIntensity = MELVERIOPlugin.PostProcessingChromaticIntensity.Value;
            state.ChromaticStart = MELVERIOPlugin.PostProcessingChromaticStart.Value;
            state.ChromaticEnd = MELVERIOPlugin.PostProcessingChromaticEnd.Value;
            state.ChromaticBlur = MELVERIOPlugin.PostProcessingChromaticBlur.Value;
            state.ChromaticBlurWidth = MELVERIOPlugin.PostProcessingChromaticBlurWidth.Value;

            state.GammaEnabled = MELVERIOPlugin.PostProcessingGamma.Value;
            state.Gamma = MELVERIOPlugin.PostProcessingGammaValue.Value;

            state.SharpenEnabled = MELVERIOPlugin.PostProcessingSharpen.Value;
            state.Sharpen = MELVERIOPlugin.PostProcessingSharpenAmount.Value;

            state.DofEnabled = MELVERIOPlugin.PostProcessingDepthOfField.Value;
            state.DofFocusPoint = MELVERIOPlugin.PostProcessingDofFocusPoint.Value;
            state.DofFocusDistance = MELVERIOPlugin.PostProcessingDofFocusDistance.Value;
            state.DofRadius = MELVERIOPlugin.PostProcessingDofRadius.Value;
            state.DofBokeh = MELVERIOPlugin.PostProcessingDofBokehFactor.Value;
            state.DofNearBlur = MELVERIOPlugin.PostProcessingDofNearBlur.Value;
            state.DofNearDistance = MELVERIOPlugin.PostProcessingDofNearDistance.Value;
            state.DofBlurSkybox = MELVERIOPlugin.PostProcessingDofBlurSkybox.Value;

            state.FogEnabled = MELVERIOPlugin.PostProcessingPrismFog.Value;
            state.FogAffectsSkybox = MELVERIOPlugin.PostProcessingPrismFogSkybox.Value;
            state.FogIntensity = MELVERIOPlugin.PostProcessingPrismFogIntensity.Value;
            state.FogStart = MELVERIOPlugin.PostProcessingPrismFogStart.Value;
            state.FogDistance = MELVERIOPlugin.PostProcessingPrismFogDistance.Value;
            state.FogHeight = MELVERIOPlugin.PostProcessingPrismFogHeight.Value;
            // The configuration holds only red, green and blue for fog, so alpha is fixed at 1. As
            // a result, two captured colors compare equal in ColorNear only when their RGB values
            // match.
            state.FogColor = new Color(MELVERIOPlugin.PostProcessingPrismFogColorR.Value, MELVERIOPlugin.PostProcessingPrismFogColorG.Value, MELVERIOPlugin.PostProcessingPrismFogColorB.Value, 1f);
            state.FogEndColor = new Color(MELVERIOPlugin.PostProcessingPrismFogEndColorR.Value, MELVERIOPlugin.PostProcessingPrismFogEndColorG.Value, MELVERIOPlugin.PostProcessingPrismFogEndColorB.Value, 1f);

            state.AoEnabled = MELVERIOPlugin.PostProcessingAmbientObscurance.Value;
            state.AoIntensity = MELVERIOPlugin.PostProcessingAoIntensity.Value;
            state.AoMinimum = MELVERIOPlugin.PostProcessingAoMinIntensity.Value;
            state.AoRadius = MELVERIOPlugin.PostProcessingAoRadius.Value;
            state.AoBias = MELVERIOPlugin.PostProcessingAoBias.Value;
            state.AoDownsample = MELVERIOPlugin.PostProcessingAoDownsample.Value;
            state.AoBlurIterations = MELVERIOPlugin.PostProcessingAoBlurIterations.Value;
            state.AoLightingContribution = MELVERIOPlugin.PostProcessingAoLightingContribution.Value;

            state.MotionBlurEnabled = MELVERIOPlugin.PostProcessingMotionBlur.Value;
            state.MotionBlurShutterAngle = MELVERIOPlugin.PostProcessingMotionBlurShutterAngle.Value;
            state.MotionBlurSamples = MELVERIOPlugin.PostProcessingMotionBlurSamples.Value;
        }

        /// <summary>
        /// A convenience wrapper that allocates the result. Per-frame callers can use LerpInto with
        /// a reused instance instead.
        /// </summary>
        public static DemoPostFxState Lerp(DemoPostFxState from, DemoPostFxState to, float t)
        {
            var result = new DemoPostFxState();
            LerpInto(result, from, to, t);
            return result;
        }

        /// <summary>
        /// Float fields use Mathf.Lerp, integer fields use a rounded lerp, and colors use
        /// Color.Lerp. Effect enable flags go through BlendEnabled and other boolean options
        /// through Pick. Every field of result is overwritten, so the previous contents of result
        /// do not matter.
        /// </summary>
        public static void LerpInto(DemoPostFxState result, DemoPostFxState from, DemoPostFxState to, float t)
        {
            if (result == null)
            {
                return;
            }
            // If one endpoint is missing, the other is used for both ends, so the result becomes a
            // copy of the snapshot that is present whatever t is.
            if (from == null)
            {
                from = to;
            }
            if (to == null)
            {
                to = from;
            }
            // Reached only when both endpoints are null, and result is then left unchanged.
            if (from == null)
            {
                return;
            }
            // Clamps t to 0..1, so t = 1.7 behaves as 1 and t = -0.2 as 0. This is what lets
            // BlendEnabled return exactly the from or to flag at the ends.
            float amount = Mathf.Clamp01(t);
            // Replaced when null because CameraFilterState.BlendInto is given result.Filters to
            // write into.
            if (result.Filters == null)
            {
                result.Filters = new CameraFilterState();
            }
            CameraFilterState.BlendInto(result.Filters, from.Filters, to.Filters, amount);
            // Through BlendEnabled an effect stays on for the whole transition if either end has
            // it on, so its parameters can fade in or out. For example, going from off to on at
            // amount 0.3 gives true, with the bloom values 30% of the way to the target.
            result.BloomEnabled = BlendEnabled(from.BloomEnabled, to.BloomEnabled, amount);
            result.BloomWeight = Mathf.Lerp(from.BloomWeight, to.BloomWeight, amount);
            result.BloomIntensity = Mathf.Lerp(from.BloomIntensity, to.BloomIntensity, amount);
            result.BloomThreshold = Mathf.Lerp(from.BloomThreshold, to.BloomThreshold, amount);
            // Options that cannot fade switch at the midpoint: amount 0.49 keeps the from value
            // and 0.5 takes the to value.
            result.BloomScreenBlend = Pick(from.BloomScreenBlend, to.BloomScreenBlend, amount);
            result.BloomSeparableBlur = Pick(from.BloomSeparableBlur, to.BloomSeparableBlur, amount);
            result.BloomStability = Pick(from.BloomStability, to.BloomStability, amount);
            // Example: from 1 to 4 at amount 0.3 gives Lerp 1.9, and RoundToInt turns that into 2.
            result.BloomDownsample = Mathf.RoundToInt(Mathf.Lerp(from.BloomDownsample, to.BloomDownsample, amount));
            result.BloomBlurPasses = Mathf.RoundToInt(Mathf.Lerp(from.BloomBlurPasses, to.BloomBlurPasses, amount));
            result.VignetteEnabled = BlendEnabled(from.VignetteEnabled, to.VignetteEnabled, amount);
            result.VignetteIntensity = Mathf.Lerp(from.VignetteIntensity, to.VignetteIntensity, amount);
            result.VignetteSmoothness = Mathf.Lerp(from.VignetteSmoothness, to.VignetteSmoothness, amount);
            result.LensDirtEnabled = BlendEnabled(from.LensDirtEnabled, to.LensDirtEnabled, amount);
            result.LensDirtIntensity = Mathf.Lerp(from.LensDirtIntensity, to.LensDirtIntensity, amount);
            result.ExposureEnabled = BlendEnabled(from.ExposureEnabled, to.ExposureEnabled, amount);
            result.Exposure = Mathf.Lerp(from.Exposure, to.Exposure, amount);
            result.AdaptiveExposure = Pick(from.AdaptiveExposure, to.AdaptiveExposure, amount);
            result.ExposureLowerLimit = Mathf.Lerp(from.ExposureLowerLimit, to.ExposureLowerLimit, amount);
            result.ExposureUpperLimit = Mathf.Lerp(from.ExposureUpperLimit, to.ExposureUpperLimit, amount);
            result.ExposureSpeed = Mathf.Lerp(from.ExposureSpeed, to.ExposureSpeed, amount);
            result.NoiseEnabled = BlendEnabled(from.NoiseEnabled, to.NoiseEnabled, amount);
            result.NoiseScale = Mathf.Lerp(from.NoiseScale, to.NoiseScale, amount);
            result.NoiseIntensity = Mathf.Lerp(from.NoiseIntensity, to.NoiseIntensity, amount);
            result.ChromaticEnabled = BlendEnabled(from.ChromaticEnabled, to.ChromaticEnabled, amount);
            result.ChromaticIntensity = Mathf.Lerp(from.ChromaticIntensity, to.ChromaticIntensity, amount);
            result.ChromaticStart = Mathf.Lerp(from.ChromaticStart, to.ChromaticStart, amount);
            result.ChromaticEnd = Mathf.Lerp(from.ChromaticEnd, to.ChromaticEnd, amount);
            result.ChromaticBlur = Pick(from.ChromaticBlur, to.ChromaticBlur, amount);
            result.ChromaticBlurWidth = Mathf.Lerp(from.ChromaticBlurWidth, to.ChromaticBlurWidth, amount);
            result.GammaEnabled = BlendEnabled(from.GammaEnabled, to.GammaEnabled, amount);
            result.Gamma = Mathf.Lerp(from.Gamma, to.Gamma, amount);
            result.SharpenEnabled = BlendEnabled(from.SharpenEnabled, to.SharpenEnabled, amount);
            result.Sharpen = Mathf.Lerp(from.Sharpen, to.Sharpen, amount);
            result.DofEnabled = BlendEnabled(from.DofEnabled, to.DofEnabled, amount);
            result.DofFocusPoint = Mathf.Lerp(from.DofFocusPoint, to.DofFocusPoint, amount);
            result.DofFocusDistance = Mathf.Lerp(from.DofFocusDistance, to.DofFocusDistance, amount);
            result.DofRadius = Mathf.Lerp(from.DofRadius, to.DofRadius, amount);
            result.DofBokeh = Mathf.Lerp(from.DofBokeh, to.DofBokeh, amount);
            result.DofNearBlur = Pick(from.DofNearBlur, to.DofNearBlur, amount);
            result.DofNearDistance = Mathf.Lerp(from.DofNearDistance, to.DofNearDistance, amount);
            result.DofBlurSkybox = Pick(from.DofBlurSkybox, to.DofBlurSkybox, amount);
            result.FogEnabled = BlendEnabled(from.FogEnabled, to.FogEnabled, amount);
            result.FogAffectsSkybox = Pick(from.FogAffectsSkybox, to.FogAffectsSkybox, amount);
            result.FogIntensity = Mathf.Lerp(from.FogIntensity, to.FogIntensity, amount);
            result.FogStart = Mathf.Lerp(from.FogStart, to.FogStart, amount);
            result.FogDistance = Mathf.Lerp(from.FogDistance, to.FogDistance, amount);
            result.FogHeight = Mathf.Lerp(from.FogHeight, to.FogHeight, amount);
            // Color.Lerp blends all four channels, including alpha.
            result.FogColor = Color.Lerp(from.FogColor, to.FogColor, amount);
            result.FogEndColor = Color.Lerp(from.FogEndColor, to.FogEndColor, amount);
            result.AoEnabled = BlendEnabled(from.AoEnabled, to.AoEnabled, amount);
            result.AoIntensity = Mathf.Lerp(from.AoIntensity, to.AoIntensity, amount);
            result.AoMinimum = Mathf.Lerp(from.AoMinimum, to.AoMinimum, amount);
            result.AoRadius = Mathf.Lerp(from.AoRadius, to.AoRadius, amount);
            result.AoBias = Mathf.Lerp(from.AoBias, to.AoBias, amount);
            // AoDownsample is a bool, unlike the integer BloomDownsample, so it switches at the
            // midpoint instead of being rounded.
            result.AoDownsample = Pick(from.AoDownsample, to.AoDownsample, amount);
            result.AoBlurIterations = Mathf.RoundToInt(Mathf.Lerp(from.AoBlurIterations, to.AoBlurIterations, amount));
            result.AoLightingContribution = Mathf.Lerp(from.AoLightingContribution, to.AoLightingContribution, amount);
            result.MotionBlurEnabled = BlendEnabled(from.MotionBlurEnabled, to.MotionBlurEnabled, amount);
            result.MotionBlurShutterAngle = Mathf.Lerp(from.MotionBlurShutterAngle, to.MotionBlurShutterAngle, amount);
            result.MotionBlurSamples = Mathf.RoundToInt(Mathf.Lerp(from.MotionBlurSamples, to.MotionBlurSamples, amount));
        }

        /// <summary>
        /// Returns false for a null other. Otherwise floats must differ by less than 0.0001 in
        /// absolute value, while integers and bools must match exactly. The chain stops at the
        /// first mismatch.
        /// </summary>
        public bool Approximately(DemoPostFxState other)
        {
            if (other == null)
            {
                return false;
            }

            // A null Filters on this side is compared as a default CameraFilterState, so a missing
            // filter state counts as equal to an untouched one.
            return (Filters ?? new CameraFilterState()).Approximately(other.Filters) &&
                   BloomEnabled == other.BloomEnabled &&
                Mathf.Abs(BloomWeight - other.BloomWeight) < 0.0001f &&
                Mathf.Abs(BloomIntensity - other.BloomIntensity) < 0.0001f &&
                Mathf.Abs(BloomThreshold - other.BloomThreshold) < 0.0001f &&
                BloomScreenBlend == other.BloomScreenBlend &&
                BloomSeparableBlur == other.BloomSeparableBlur &&
                BloomStability == other.BloomStability &&
                BloomDownsample == other.BloomDownsample &&
                BloomBlurPasses == other.BloomBlurPasses &&
                VignetteEnabled == other.VignetteEnabled &&
                Mathf.Abs(VignetteIntensity - other.VignetteIntensity) < 0.0001f &&
                Mathf.Abs(VignetteSmoothness - other.VignetteSmoothness) < 0.0001f &&
                LensDirtEnabled == other.LensDirtEnabled &&
                Mathf.Abs(LensDirtIntensity - other.LensDirtIntensity) < 0.0001f &&
                ExposureEnabled == other.ExposureEnabled &&
                Mathf.Abs(Exposure - other.Exposure) < 0.0001f &&
                AdaptiveExposure == other.AdaptiveExposure &&
                Mathf.Abs(ExposureLowerLimit - other.ExposureLowerLimit) < 0.0001f &&
                Mathf.Abs(ExposureUpperLimit - other.ExposureUpperLimit) < 0.0001f &&
                Mathf.Abs(ExposureSpeed - other.ExposureSpeed) < 0.0001f &&
                NoiseEnabled == other.NoiseEnabled &&
                Mathf.Abs(NoiseScale - other.NoiseScale) < 0.0001f &&
                Mathf.Abs(NoiseIntensity - other.NoiseIntensity) < 0.0001f &&
                ChromaticEnabled == other.ChromaticEnabled &&
                Mathf.Abs(ChromaticIntensity - other.ChromaticIntensity) < 0.0001f &&
                Mathf.Abs(ChromaticStart - other.ChromaticStart) < 0.0001f &&
                Mathf.Abs(ChromaticEnd - other.ChromaticEnd) < 0.0001f &&
                ChromaticBlur == other.ChromaticBlur &&
                Mathf.Abs(ChromaticBlurWidth - other.ChromaticBlurWidth) < 0.0001f &&
                GammaEnabled == other.GammaEnabled &&
                Mathf.Abs(Gamma - other.Gamma) < 0.0001f &&
                SharpenEnabled == other.SharpenEnabled &&
                Mathf.Abs(Sharpen - other.Sharpen) < 0.0001f &&
                DofEnabled == other.DofEnabled &&
                Mathf.Abs(DofFocusPoint - other.DofFocusPoint) < 0.0001f &&
                Mathf.Abs(DofFocusDistance - other.DofFocusDistance) < 0.0001f &&
                Mathf.Abs(DofRadius - other.DofRadius) < 0.0001f &&
                Mathf.Abs(DofBokeh - other.DofBokeh) < 0.0001f &&
                DofNearBlur == other.DofNearBlur &&
                Mathf.Abs(DofNearDistance - other.DofNearDistance) < 0.0001f &&
                DofBlurSkybox == other.DofBlurSkybox &&
                FogEnabled == other.FogEnabled &&
                FogAffectsSkybox == other.FogAffectsSkybox &&
                Mathf.Abs(FogIntensity - other.FogIntensity) < 0.0001f &&
                Mathf.Abs(FogStart - other.FogStart) < 0.0001f &&
                Mathf.Abs(FogDistance - other.FogDistance) < 0.0001f &&
                Mathf.Abs(FogHeight - other.FogHeight) < 0.0001f &&
                ColorNear(FogColor, other.FogColor, 0.0001f) &&
                ColorNear(FogEndColor, other.FogEndColor, 0.0001f) &&
                AoEnabled == other.AoEnabled &&
                Mathf.Abs(AoIntensity - other.AoIntensity) < 0.0001f &&
                Mathf.Abs(AoMinimum - other.AoMinimum) < 0.0001f &&
                Mathf.Abs(AoRadius - other.AoRadius) < 0.0001f &&
                Mathf.Abs(AoBias - other.AoBias) < 0.0001f &&
                AoDownsample == other.AoDownsample &&
                AoBlurIterations == other.AoBlurIterations &&
                Mathf.Abs(AoLightingContribution - other.AoLightingContribution) < 0.0001f &&
                MotionBlurEnabled == other.MotionBlurEnabled &&
                Mathf.Abs(MotionBlurShutterAngle - other.MotionBlurShutterAngle) < 0.0001f &&
                MotionBlurSamples == other.MotionBlurSamples;
        }

        /// <summary>
        /// Returns from below 0.5 and to from 0.5 upward, so exactly halfway chooses the target.
        /// </summary>
        private static bool Pick(bool from, bool to, float t)
        {
            return t < 0.5f ? from : to;
        }

        /// <summary>
        /// Only the endpoints return a single side. Any t strictly between 0 and 1 ORs the two
        /// flags. For example, from true to false at t = 0.99 still gives true, and at t = 1 it
        /// gives false.
        /// </summary>
        private static bool BlendEnabled(bool from, bool to, float t)
        {
            if (t <= 0f)
            {
                return from;
            }
            if (t >= 1f)
            {
                return to;
            }
            return from || to;
        }

        /// <summary>
        /// Uses a strict less-than on each of the four channels, including alpha, so a difference
        /// exactly equal to e counts as not near.
        /// </summary>
        private static bool ColorNear(Color a, Color b, float e)
        {
            return Mathf.Abs(a.r - b.r) < e &&
                   Mathf.Abs(a.g - b.g) < e &&
                   Mathf.Abs(a.b - b.b) < e &&
                   Mathf.Abs(a.a - b.a) < e;
        }
    }

    /// <summary>
    /// Writes a Unity Color as a JSON object with float members r, g, b and a, and reads the same
    /// shape back. CanConvert accepts only Color, and the fields above opt in with the
    /// JsonConverter attribute.
    /// </summary>
    internal sealed class PostFxColorConverter : JsonConverter
    {
        public override bool CanConvert(Type type)
        {
            return type == typeof(Color);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Unboxes the value, which must be a Color. CanConvert restricts this converter to
            // that type.
            var color = (Color)value;
            writer.WriteStartObject();
            writer.WritePropertyName("r"); writer.WriteValue(color.r);
            writer.WritePropertyName("g"); writer.WriteValue(color.g);
            writer.WritePropertyName("b"); writer.WriteValue(color.b);
            writer.WritePropertyName("a"); writer.WriteValue(color.a);
            writer.WriteEndObject();
        }

        /// <summary>
        /// A JSON null yields default(Color), which has all four channels at 0, including alpha.
        /// For an object, missing r, g or b become 0 and a missing alpha becomes 1, so {"r":0.5}
        /// reads as (0.5, 0, 0, 1). Members other than these four are ignored.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return default(Color);
            }
            // Loading into a JObject consumes the whole object from the reader, leaving it
            // positioned after the closing brace as the serializer expects.
            var obj = JObject.Load(reader);
            return new Color(
                (float?)obj["r"] ?? 0f,
                (float?)obj["g"] ?? 0f,
                (float?)obj["b"] ?? 0f,
                (float?)obj["a"] ?? 1f);
        }
    }

    /// <summary>
    /// Defaults are set in field initializers, so both a newly constructed prefab and one
    /// deserialized from JSON that omits these members start from them.
    /// </summary>
    [Serializable]
    internal sealed class DemoPrefab
    {
        public int Version = 1;
        /// <summary>
        /// Generates a new GUID as 32 hex digits without hyphens each time an instance is
        /// constructed. Deserialization first builds the object and then overwrites Id when the
        /// JSON supplies one, so JSON without an Id gets a fresh value.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name;
        public string Category = "Cars";
        public string SourceMap;
        public SPTVFXWorldObjectEdit Object;
        /// <summary>
        /// These lists start empty rather than null, so code that iterates them works on a new
        /// prefab with no lights, actors or tracks.
        /// </summary>
        public List<SPTVFXWorldLightEdit> Lights = new List<SPTVFXWorldLightEdit>();
        public List<DemoPoseActor> Actors = new List<DemoPoseActor>();
        public List<DemoTimelineTrack> ActorTracks = new List<DemoTimelineTrack>();
        public DemoTimelineTrack Vehicle;
        /// <summary>
        /// Marked JsonIgnore and declared internal, so it is never written to or read from the
        /// prefab JSON and holds only the value set at runtime.
        /// </summary>
        [JsonIgnore] internal string LibraryPath;
    }
}
