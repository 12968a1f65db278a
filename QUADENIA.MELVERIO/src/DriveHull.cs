/*
 * Approximates a body's bounds with three boxes laid along z. The floor sits Clearance above the
 * body bottom, and the top is the body top but at least 0.3 above the floor. Tuning then scales
 * and offsets the box, and every centre and half-size is multiplied by scale.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal static class DriveHull {
        internal static DriveHullPart[] Build(Bounds body, DemoDriveTuning t, float scale) {
            float floor = body.min.y + t.Clearance;
            float ceiling = Math.Max(floor + 0.3f, body.max.y);
            Vector3 center = new Vector3(body.center.x, (floor + ceiling) * 0.5f, body.center.z) + new Vector3(t.HullOffsetX, t.HullOffsetY, t.HullOffsetZ);
            Vector3 half = new Vector3(body.extents.x * t.HullWidth, (ceiling - floor) * 0.5f * t.HullHeight, body.extents.z * t.HullLength);
            // The slices meet exactly: the end boxes cover 0.6 to 1.0 of the half-length on each
            // side, and the middle covers ±0.6. The end boxes are narrowed to 90% and 88% of the
            // width.
            return new[] { Part(center + new Vector3(0f, 0f, -half.z * 0.8f), new Vector3(half.x * 0.9f, half.y, half.z * 0.2f), scale), Part(center, new Vector3(half.x, half.y, half.z * 0.6f), scale), Part(center + new Vector3(0f, 0f, half.z * 0.8f), new Vector3(half.x * 0.88f, half.y, half.z * 0.2f), scale) };
        }

        private static DriveHullPart Part(Vector3 center, Vector3 half, float scale) { return new DriveHullPart { Center = center * scale, Half = half * scale }; }
    }
}
