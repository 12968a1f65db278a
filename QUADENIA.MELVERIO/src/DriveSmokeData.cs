/*
 * Helpers for tyre-smoke particles: capacity constants, camera range culling, colours, smoke
 * strength from tyre slip, byte packing of samples, 60-tick-per-second history indexing, a seeded
 * random generator and a procedural puff sprite. DriveSmokeEmission turns per-wheel strength into
 * whole particle counts, carrying the fractions between calls.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class DriveSmokeData
    {
        internal const int MaxVehicles = 8;
        internal const int MaxParticles = 640;
        internal const int HistoryTicks = 192;
        internal const float Lifetime = 3.2f;
        internal const float ParticlesPerSecond = 48f;

        internal static bool InRange(bool live, Vector3 target, Vector3 camera)
        {
            // Live vehicles always count as in range. Others must be within 140 units of the
            // camera, compared squared to avoid a square root.
            return live || (target - camera).sqrMagnitude <= 140f * 140f;
        }

        /// <summary>
        /// Relative tolerance of 0.01%, with an absolute floor of 0.00001 for values near zero.
        /// </summary>
        internal static bool SameScale(float a, float b) => Math.Abs(a - b) <= Math.Max(0.00001f, Math.Max(Math.Abs(a), Math.Abs(b)) * 0.0001f);

        internal static Color FallbackLighting(Color ambient, Color direct)
        {
            var lighting = ambient + direct * 0.4f;
            return new Color(DriveMath.Clamp(lighting.r, 0f, 1f), DriveMath.Clamp(lighting.g, 0f, 1f), DriveMath.Clamp(lighting.b, 0f, 1f), 1f);
        }
        internal static Color PuffColor(float strength) => new Color(0.42f, 0.43f, 0.44f, 0.2f + DriveMath.Clamp(strength, 0f, 1f) * 0.22f);
        internal static float RiseSpeed(float strength) => 0.08f + DriveMath.Clamp(strength, 0f, 1f) * 0.12f;

        internal static DemoDriveFrame LiveFrame(DemoDriveFrame previous, DemoDriveFrame current, double previousTime, double time, double at)
        {
            // If the two times are equal or out of order, the current frame is used.
            float amount = time > previousTime ? (float)((at - previousTime) / (time - previousTime)) : 1f;
            return DriveData.Blend(previous, current, amount);
        }

        internal static float Strength(bool contact, float load, float along, float side, float tread)
        {
            // No smoke without contact, at 80 or less load, or when any input is not finite.
            if (!contact || load <= 80f || !RouteMotionData.Finite(load) || !RouteMotionData.Finite(along) || !RouteMotionData.Finite(side) || !RouteMotionData.Finite(tread)) return 0f;
            // Scrub is the contact's slip speed: tread-minus-ground along the wheel, combined with
            // the sideways speed.
            float scrub = (float)Math.Sqrt((double)((tread - along) * (tread - along) + side * side));
            float slide = scrub / Math.Max(4f, Math.Abs(along));
            // A product of three ramps, one each for slip speed, slip ratio and load. For example,
            // tread 10 and along 4 give scrub 6 and slide 1.5.
            return DriveTireResponse.Smooth((scrub - 2f) / 7f) * DriveTireResponse.Smooth((slide - 0.12f) / 0.3f) * DriveTireResponse.Smooth((load - 80f) / 700f);
        }

        internal static byte Pack(float value)
        {
            if (!DriveData.Range(value, 0f, 1f)) throw new System.IO.InvalidDataException("Invalid tire smoke sample.");
            // 0.5 packs to 128.
            return (byte)Math.Round(value * 255f);
        }

        /// <summary>
        /// The small offset stops a time that sits exactly on a tick from flooring to the one
        /// before.
        /// </summary>
        internal static int Tick(double time) => (int)Math.Floor(time * 60.0 + 0.0001);

        internal static bool Rebuild(int previous, int tick, bool changed)
        {
            // A rebuild is needed when the data changed, there is no previous tick, time ran
            // backward, or more than 15 ticks (0.25 s) were skipped.
            return changed || previous < 0 || tick < previous || tick - previous > 15;
        }

        internal static int FirstTick(int tick, double start, bool live)
        {
            // Replay history reaches back 192 ticks (3.2 s, the puff lifetime) but not before the
            // take starts.
            return live ? tick - 1 : Math.Max(Tick(start), tick - HistoryTicks);
        }

        internal static bool Emits(DemoDriveTake take, double time)
        {
            return take != null && time >= take.StartTime && time <= take.EndTime;
        }

        internal static Vector3 Contact(DemoDriveFrame f, int wheel, Vector3 center, float radius, Quaternion basis, float middle, float wheelbaseScale, float scale)
        {
            var local = basis * center;
            // Applies the same wheelbase stretch about the axle midpoint as the simulation's
            // Configure.
            local.z = middle + (local.z - middle) * wheelbaseScale;
            local.y += f.Suspension.Get(wheel) - radius;
            return f.Position + f.Rotation * DriveMath.Inverse(basis) * (local * scale);
        }

        internal static float Random01(ref uint state)
        {
            // Linear congruential step; the top 24 bits give a value in [0, 1).
            state = state * 1664525u + 1013904223u;
            return (state >> 8) * (1f / 16777216f);
        }

        internal static float SpriteAlpha(float x, float y)
        {
            float outside = x * x + y * y;
            if (outside >= 1f) return 0f;
            // Three offset Gaussian lobes, modulated by crossed sine wrinkles, and faded by (1 -
            // r²)² so the edge of the unit circle reaches zero.
            double core = Math.Exp(-((x + 0.24) * (x + 0.24) + (y - 0.16) * (y - 0.16)) * 7.0)
                + 0.8 * Math.Exp(-((x - 0.27) * (x - 0.27) + (y + 0.2) * (y + 0.2)) * 11.0)
                + 0.65 * Math.Exp(-((x - 0.1) * (x - 0.1) + (y - 0.34) * (y - 0.34)) * 15.0);
            double wrinkle = 0.82 + 0.1 * Math.Sin(19f * x + 7f * y) * Math.Sin(13f * y - 3f * x) + 0.08 * Math.Sin(31f * x - 21f * y);
            return (float)Math.Min(1.0, core * wrinkle * (1f - outside) * (1f - outside));
        }
    }

    internal sealed class DriveSmokeEmission
    {
        internal void Clear() { Array.Clear(_fraction, 0, 4); }

        internal int Count(int wheel, float strength)
        {
            if (strength <= 0f)
            {
                _fraction[wheel] = 0f;
                return 0;
            }
            // At full strength this adds 0.8 particles per call, which assumes one call per 1/60 s
            // tick, so 48 per second. The fraction left over carries to the next call.
            _fraction[wheel] += Math.Min(1f, strength) * DriveSmokeData.ParticlesPerSecond * (1f / 60f);
            int count = (int)_fraction[wheel];
            _fraction[wheel] -= count;
            return count;
        }

        private readonly float[] _fraction = new float[4];
    }
}
