/*
 * Holds one snapshot of time of day, weather and sky settings as public fields. Snapshots can be
 * blended or compared within tolerances. LerpInto fills an instance the caller supplies, so one
 * object can be reused across frames, while Lerp allocates a new one. Both clamp the blend factor
 * to 0..1 and treat time of day as a 24-hour circle. Approximately compares each field with its
 * own tolerance and measures time circularly, so 23.999 and 0.0 count as 0.001 hours apart.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO;

/// <summary>
/// A snapshot of the gameplay sky, atmospherics and weather state that can be blended.
/// </summary>
[System.Serializable]
public sealed class SPTVFXEnvironmentState
{
    /// <summary>
    /// Hours of the day; blending wraps the result into 0..24.
    /// </summary>
    public float TimeOfDayHours;
    public float CloudDensity;
    public float Fog;
    public float Rain;
    public float LightningThunderProbability;
    public float Temperature;
    public Vector2 Wind;
    public Vector2 TopWind;

    public bool AtmosphereEnabled;
    /// <summary>
    /// Any new instance starts with these sky values rather than zero; LerpInto overwrites every
    /// one of them.
    /// </summary>
    public float SkyRayleigh = 1f;
    public float SkyMie = 1f;
    public float SkyBrightness = 1f;
    public float SkyScattering = 1f;
    public float SkyContrast = 1f;
    public float SkyDirectionality = 0.75f;
    public float SkyFogginess;
    public float SkyFogHeightBias;

    public float SkyDayLengthMinutes = 240f;


    public static SPTVFXEnvironmentState Lerp(SPTVFXEnvironmentState from, SPTVFXEnvironmentState to, float t)
    {
        var result = new SPTVFXEnvironmentState();
        LerpInto(result, from, to, t);
        return result;
    }

    public static void LerpInto(SPTVFXEnvironmentState result, SPTVFXEnvironmentState from, SPTVFXEnvironmentState to,
        float t)
    {
        // A null result is ignored. If one side is null the other is blended with itself. If both
        // are null, only TimeOfDayHours is set, to 12, and every other field keeps its value.
        if (result == null) return;
        if (from == null) from = to;
        if (to == null) to = from;
        if (from == null)
        {
            result.TimeOfDayHours = 12f;
            return;
        }

        var blend = Mathf.Clamp01(t);
        var fromHours = Mathf.Repeat(from.TimeOfDayHours, 24f);
        // Hours are turned into degrees (15 per hour) so DeltaAngle finds the short way round.
        // Example: from 22 to 2 gives +4 hours, and t 0.5 lands on 24, which wraps to 0.
        var deltaHours = Mathf.DeltaAngle(fromHours * 15f, Mathf.Repeat(to.TimeOfDayHours, 24f) * 15f) / 15f;
        // When the short way runs backward but the raw target is not earlier, time goes forward
        // instead. From 2 to 20 gives -6, which becomes +18. From 10 to 6 stays at -4 and runs
        // backward.
        if (deltaHours < 0f && to.TimeOfDayHours >= from.TimeOfDayHours) deltaHours += 24f;

        result.TimeOfDayHours = Mathf.Repeat(fromHours + deltaHours * blend, 24f);
        result.CloudDensity = Mathf.Lerp(from.CloudDensity, to.CloudDensity, blend);
        result.Fog = Mathf.Lerp(from.Fog, to.Fog, blend);
        result.Rain = Mathf.Lerp(from.Rain, to.Rain, blend);
        result.LightningThunderProbability = Mathf.Lerp(from.LightningThunderProbability,
            to.LightningThunderProbability, blend);
        result.Temperature = Mathf.Lerp(from.Temperature, to.Temperature, blend);
        result.Wind = Vector2.Lerp(from.Wind, to.Wind, blend);
        result.TopWind = Vector2.Lerp(from.TopWind, to.TopWind, blend);
        // A boolean can't be lerped: each end keeps its own value, and in between it is on if
        // either side is on.
        result.AtmosphereEnabled = blend <= 0f ? from.AtmosphereEnabled :
            blend >= 1f ? to.AtmosphereEnabled :
            from.AtmosphereEnabled || to.AtmosphereEnabled;
        result.SkyRayleigh = Mathf.Lerp(from.SkyRayleigh, to.SkyRayleigh, blend);
        result.SkyMie = Mathf.Lerp(from.SkyMie, to.SkyMie, blend);
        result.SkyBrightness = Mathf.Lerp(from.SkyBrightness, to.SkyBrightness, blend);
        result.SkyScattering = Mathf.Lerp(from.SkyScattering, to.SkyScattering, blend);
        result.SkyContrast = Mathf.Lerp(from.SkyContrast, to.SkyContrast, blend);
        result.SkyDirectionality = Mathf.Lerp(from.SkyDirectionality, to.SkyDirectionality, blend);
        result.SkyFogginess = Mathf.Lerp(from.SkyFogginess, to.SkyFogginess, blend);
        result.SkyFogHeightBias = Mathf.Lerp(from.SkyFogHeightBias, to.SkyFogHeightBias, blend);
        result.SkyDayLengthMinutes = Mathf.Lerp(from.SkyDayLengthMinutes, to.SkyDayLengthMinutes, blend);
    }

    public bool Approximately(SPTVFXEnvironmentState other, float weatherTolerance = 0.0025f, float timeTolerance = 0.002f)
    {
        if (other == null) return false;
        // Time is compared by circular distance in hours. Fog gets a quarter of weatherTolerance
        // (0.000625 by default). Temperature and day length use a fixed 0.1. Wind vectors are
        // compared by length through squared magnitudes. AtmosphereEnabled must match exactly.
        return Mathf.Abs(Mathf.DeltaAngle(TimeOfDayHours * 15f, other.TimeOfDayHours * 15f)) / 15f <= timeTolerance &&
               Mathf.Abs(CloudDensity - other.CloudDensity) <= weatherTolerance &&
               Mathf.Abs(Fog - other.Fog) <= weatherTolerance * 0.25f &&
               Mathf.Abs(Rain - other.Rain) <= weatherTolerance &&
               Mathf.Abs(LightningThunderProbability - other.LightningThunderProbability) <= weatherTolerance &&
               Mathf.Abs(Temperature - other.Temperature) <= 0.1f &&
               (Wind - other.Wind).sqrMagnitude <= weatherTolerance * weatherTolerance &&
               (TopWind - other.TopWind).sqrMagnitude <= weatherTolerance * weatherTolerance &&
               AtmosphereEnabled == other.AtmosphereEnabled &&
               Mathf.Abs(SkyRayleigh - other.SkyRayleigh) <= weatherTolerance &&
               Mathf.Abs(SkyMie - other.SkyMie) <= weatherTolerance &&
               Mathf.Abs(SkyBrightness - other.SkyBrightness) <= weatherTolerance &&
               Mathf.Abs(SkyScattering - other.SkyScattering) <= weatherTolerance &&
               Mathf.Abs(SkyContrast - other.SkyContrast) <= weatherTolerance &&
               Mathf.Abs(SkyDirectionality - other.SkyDirectionality) <= weatherTolerance &&
               Mathf.Abs(SkyFogginess - other.SkyFogginess) <= weatherTolerance &&
               Mathf.Abs(SkyFogHeightBias - other.SkyFogHeightBias) <= weatherTolerance &&
               Mathf.Abs(SkyDayLengthMinutes - other.SkyDayLengthMinutes) <= 0.1f;
    }
}
