/*
 * Tire and steering math. SlidingGrip lowers grip as slip grows, and InputLock and SteeringTarget
 * turn input into a steer angle. CombinedImpulse solves for a coupled longitudinal and lateral
 * wheel impulse; when the result exceeds the friction limit, it bisects on a scale factor to find
 * the largest impulse that fits.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal static class DriveTireResponse {
        /// <summary>
        /// Smoothstep on 0..1: 0, 0.5 and 1 map to themselves, with zero slope at both ends.
        /// </summary>
        internal static float Smooth(float value) {
            float x = DriveMath.Clamp(value, 0f, 1f);
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Slip is normalised by the larger of 2 and the wheel's speeds. Once the combined slip
        /// passes 1, the grip factor eases down and reaches 0.82 at 4 and beyond.
        /// </summary>
        internal static float SlidingGrip(float along, float side, float tread) {
            float scale = Math.Max(2f, Math.Max(Math.Abs(along), Math.Abs(tread)));
            float longitudinal = (tread - along) / (scale * 0.16f);
            float lateral = side / (scale * 0.20f);
            float excess = (float)Math.Sqrt(longitudinal * longitudinal + lateral * lateral);
            return 1f - 0.18f * Smooth((excess - 1f) / 3f);
        }
        /// <summary>
        /// With SteerSpeedMph 34 (about 15.2 m/s) and locks of 35 and 12 degrees, a speed of 15.2
        /// gives 12 + 23/2 = 23.5 degrees, which is returned in radians.
        /// </summary>
        internal static float InputLock(DemoDriveTrack settings, float speed, float wheelbase) {
            DemoDriveTuning t = settings.Tuning;
            float lock0 = t.SteerSpeedMph * 0.44704f;
            return (t.HighSpeedLock + (t.LowSpeedLock - t.HighSpeedLock) / (1f + speed * speed / (lock0 * lock0))) * Mathf.PI / 180f;
        }
        internal static float SteeringTarget(float input, float lockAngle, float maximum, float beta, float yaw, float speed, float stability, float slide = 1f) {
            // Extra lock toward maximum is granted only when input and beta share a sign, |beta|
            // is past 0.08 and speed is past 3. Otherwise the result is the input clamped to ±1
            // times lockAngle.
            float headroom = input * beta > 0f ? Smooth((Math.Abs(beta) - 0.08f) / 0.35f) * Smooth((speed - 3f) / 5f) : 0f;
            return DriveMath.Clamp(input, -1f, 1f) * (lockAngle + (maximum - lockAngle) * headroom);
        }
        internal static void CombinedImpulse(DriveWheel w, float along, float side, float limit, out float longitudinal, out float lateral) {
            float ll = w.LongBodyInverse + w.Radius * w.Radius * w.InverseInertia;
            float ss = w.SideBodyInverse;
            float crossCoupling = w.CrossBodyInverse;
            float x = w.Omega * w.Radius - along + ll * w.LongImpulse + crossCoupling * w.SideImpulse;
            float y = -side + crossCoupling * w.LongImpulse + ss * w.SideImpulse;
            float cx = Math.Max(1e-7f, w.LongSoftness);
            float cy = Math.Max(1e-7f, w.SideSoftness);
            SolveCombined(ll, ss, crossCoupling, cx, cy, x, y, 1f, out longitudinal, out lateral);
            // Within the limit, the unscaled solution is used as it is.
            if (longitudinal * longitudinal + lateral * lateral <= limit * limit) return;
            // Otherwise, 14 halvings keep the last result within the limit, starting from zero
            // impulse, so the returned pair never exceeds the limit in magnitude.
            float lo = 0f, hi = 1f;
            longitudinal = 0f;
            lateral = 0f;
            for (int i = 0; i < 14; i++) {
                float middle = (lo + hi) * 0.5f;
                SolveCombined(ll, ss, crossCoupling, cx, cy, x, y, middle, out float testX, out float testY);
                if (testX * testX + testY * testY > limit * limit) hi = middle;
                else { lo = middle; longitudinal = testX; lateral = testY; }
            }
        }
        /// <summary>
        /// Solves the symmetric 2x2 system with rows (a, c) and (c, b) for x and y. Scale weights
        /// the coupling terms against the softness terms.
        /// </summary>
        private static void SolveCombined(float ll, float ss, float ls, float cx, float cy, float x, float y, float scale, out float longitudinal, out float lateral) {
            float a = ll * scale + cx;
            float b = ss * scale + cy;
            float c = ls * scale;
            float det = a * b - c * c;
            longitudinal = scale * (b * x - c * y) / det;
            lateral = scale * (a * y - c * x) / det;
        }
    }
}
