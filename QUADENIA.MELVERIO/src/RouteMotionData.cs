/*
 * Supplies the motion math behind route playback: speed and travelled distance from eased speed
 * keys, a smoothed body lean from acceleration and path curvature, and validation of route and
 * speed tracks. Distance integrates the same easing curves that Speed evaluates, using their
 * closed-form antiderivatives, so position and speed agree. RouteCurve turns waypoints into an
 * evenly spaced path. It fits Bezier segments through the points, samples them densely, then
 * smooths the samples with a biweight kernel along arc length to get positions, headings and
 * horizontal curvature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class RouteMotionData
    {
        internal const double MphToMps = .44704;
        internal const float DefaultTurnSmoothing = 12;

        internal static float Curvature(RouteArc arc, double distance)
        {
            return arc.Curvature(distance);
        }
        /// <summary>
        /// Soft-limits longitudinal and lateral acceleration with tanh, so the result is nearly
        /// linear for small loads and saturates at 6 and 8 times min(1, amount). Example, amount 1
        /// and 3 m/s² forward: -6 · tanh(0.3) ≈ -1.75.
        /// </summary>
        internal static Vector2 BodyTarget(double acceleration, double lateralAcceleration, float amount)
        {
            if (amount <= 0) return Vector2.zero;
            double limit = 6 * Math.Min(1, amount), circle = 8 * Math.Min(1, amount);
            return new Vector2((float)(-limit * Math.Tanh(acceleration * .6 * amount / limit)),
                (float)(circle * Math.Tanh(lateralAcceleration * .35 * amount / circle)));
        }
        /// <summary>
        /// Gives the instant load, which is zero before StartTime or past the arc end. Acceleration
        /// is a ±0.05 s central difference in m/s². Lateral acceleration is speed squared times arc
        /// curvature.
        /// </summary>
        private static Vector2 BodyLoadAt(DemoRouteMotion route, List<DemoTimelineKey> speeds, double time)
        {
            if (time < route.StartTime) return Vector2.zero;
            double distance = Distance(speeds, route.StartTime, time, route.SpeedMph);
            if (distance >= route.Arc.Length) return Vector2.zero;
            double mph = Speed(speeds, time, route.SpeedMph);
            double speed = mph * MphToMps;
            return BodyTarget((Speed(speeds, time + .05, route.SpeedMph) - Speed(speeds, time - .05, route.SpeedMph)) * MphToMps / .1,
                speed * speed * Curvature(route.Arc, distance), route.BodyMotion);
        }
        internal static Vector2 BodyLean(DemoRouteMotion route, List<DemoTimelineKey> speeds, double time)
        {
            if (route.Arc == null || route.BodyMotion <= 0 || time <= route.StartTime) return Vector2.zero;
            if (route.BodySmoothing <= .001f) return BodyLoadAt(route, speeds, time);
            // Takes a weighted average of 32 loads over the past BodySmoothing seconds. The weight
            // u²(1-u)² peaks mid-window and fades at both ends, so lean lags by about half the
            // window. Midpoint sampling keeps every weight above zero.
            double x = 0, z = 0, weight = 0;
            const int steps = 32;
            for (int i = 0; i < steps; i++)
            {
                double u = (i + .5) / steps;
                double w = u * u * (1 - u) * (1 - u);
                Vector2 v = BodyLoadAt(route, speeds, time - u * route.BodySmoothing);
                x += v.x * w; z += v.y * w; weight += w;
            }
            return new Vector2((float)(x / weight), (float)(z / weight));
        }
        internal static bool Finite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }
        /// <summary>
        /// True only when every component is finite and at least 0.001, and y and z are within 0.1%
        /// of x.
        /// </summary>
        internal static bool UniformScale(Vector3 scale)
        {
            return Finite(scale.x) && Finite(scale.y) && Finite(scale.z) && scale.x >= .001f && scale.y >= .001f && scale.z >= .001f &&
                Math.Abs(scale.x - scale.y) <= scale.x * .001f && Math.Abs(scale.x - scale.z) <= scale.x * .001f;
        }
        /// <summary>
        /// Throws InvalidDataException for bad drive data or route audio; a route with null Audio
        /// is rejected there. A route must sit on a non-light world object with a target key,
        /// in-range settings and at most 512 keys. Speed tracks allow 4096 keys of 0-200 mph. Their
        /// bezier handle heights must lie in 0..1, which keeps Ease within 0..1.
        /// </summary>
        internal static void Validate(DemoTimelineTrack track)
        {
            DriveData.Validate(track);
            DemoRouteMotion r = track.Route;
            if (r != null) RouteAudioData.Validate(r.Audio);
            if (r != null &&
                (track.Kind != DemoTrackKind.WorldObject || track.TargetIsLight || string.IsNullOrEmpty(track.TargetKey) ||
                 !Range(r.StartTime, 0, 86400) || !Range(r.SpeedMph, 0, 200) || !Range(r.HeightOffset, -5, 10) ||
                 !Range(r.Wheelbase, .1f, 30) || !Range(r.TrackWidth, .1f, 10) || !Range(r.WheelRadius, .02f, 3) ||
                 !Range(r.AxleCenterZ, -20, 20) || !Range(r.SuspensionTravel, .01f, 2) || !Range(r.ResponseDistance, 0, 5) ||
                 !Range(r.BodyMotion, 0, 3) || !Range(r.BodySmoothing, 0, 2) || !Range(r.TurnSmoothing, .5f, 30) || track.Keys?.Count > 512))
                throw new InvalidDataException("Invalid route motion settings.");
            if (track.Kind == DemoTrackKind.ObjectSpeed)
            {
                if (string.IsNullOrEmpty(track.TargetKey) || track.Keys?.Count > 4096) throw new InvalidDataException("Invalid speed track.");
                if (track.Keys != null) foreach (DemoTimelineKey key in track.Keys)
                    if (key == null || !Range(key.Time, 0, 86400) || !Range(key.Value, 0, 200) ||
                        (key.Ease == DemoEase.CustomBezier && (!Range(key.InHandle.y, 0, 1) || !Range(key.OutHandle.y, 0, 1))))
                        throw new InvalidDataException("Speed keys require finite 0-200 mph values and bounded interpolation.");
            }
            if (r != null && track.Keys != null) foreach (DemoTimelineKey k in track.Keys)
                if (k == null || !SPTVFXDemoController.FinitePoseVector((Vector3)k.Position) || !Range(k.Time, 0, 86400))
                    throw new InvalidDataException("Invalid route waypoint.");
        }
        private static bool Range(float f, float min, float max) { return Finite(f) && f >= min && f <= max; }
        /// <summary>
        /// Maps segment time t in 0..1 to a blend fraction. Hold stays on the earlier key until the
        /// next key. CustomBezier is a one-dimensional cubic with ends 0 and 1 and the handle
        /// heights as inner controls, evaluated directly at t. Unknown eases are linear.
        /// </summary>
        internal static double Ease(DemoTimelineKey key, double t)
        {
            switch (key.Ease)
            {
                case DemoEase.Hold: return 0;
                case DemoEase.SmoothStep: return t * t * (3 - 2 * t);
                case DemoEase.EaseIn: return t * t;
                case DemoEase.EaseOut: return 2 * t - t * t;
                case DemoEase.EaseInOut: return t < .5 ? 2 * t * t : -1 + 4 * t - 2 * t * t;
                case DemoEase.CustomBezier:
                    return 3 * (1 - t) * (1 - t) * t * key.InHandle.y + 3 * (1 - t) * t * t * key.OutHandle.y + t * t * t;
                default: return t;
            }
        }
        /// <summary>
        /// Gives the antiderivative of Ease from 0 to t. In the second half of EaseInOut, +1/6
        /// makes both halves meet at t = 0.5, where each gives 1/12.
        /// </summary>
        private static double EaseIntegral(DemoTimelineKey key, double t)
        {
            double t2 = t * t, t3 = t2 * t, t4 = t3 * t;
            switch (key.Ease)
            {
                case DemoEase.Hold: return 0;
                case DemoEase.SmoothStep: return t3 - .5 * t4;
                case DemoEase.EaseIn: return t3 / 3;
                case DemoEase.EaseOut: return t2 - t3 / 3;
                case DemoEase.EaseInOut: return t < .5 ? 2 * t3 / 3 : -t + 2 * t2 - 2 * t3 / 3 + 1 / 6.0;
                case DemoEase.CustomBezier:
                    return key.InHandle.y * (1.5 * t2 - 2 * t3 + .75 * t4) + key.OutHandle.y * (t3 - .75 * t4) + .25 * t4;
                default: return .5 * t2;
            }
        }
        /// <summary>
        /// Returns the first key's value before that key, the last key's value after the end, and
        /// fallback when there are no keys. Segments without positive duration are skipped.
        /// Example: linear keys at 0 s, 0 mph and 10 s, 60 mph give 30 mph at 5 s.
        /// </summary>
        internal static double Speed(List<DemoTimelineKey> keys, double time, float fallback)
        {
            if (keys == null || keys.Count == 0) return fallback;
            if (time <= keys[0].Time) return keys[0].Value;
            for (int i = 0; i < keys.Count - 1; i++)
            {
                DemoTimelineKey a = keys[i], b = keys[i + 1];
                if (time >= b.Time || b.Time <= a.Time) continue;
                return a.Value + (b.Value - a.Value) * Ease(a, (time - a.Time) / (b.Time - a.Time));
            }
            return keys[keys.Count - 1].Value;
        }
        /// <summary>
        /// Returns the metres travelled from start to time. The first key's value is held before
        /// that key, each segment is integrated exactly with EaseIntegral, and the last value is
        /// held afterwards. Example: linear keys at 0 s, 0 mph and 10 s, 60 mph from 0 to 10 s give
        /// 60 · 10 · 0.5 = 300 mph-seconds, about 134.1 m.
        /// </summary>
        internal static double Distance(List<DemoTimelineKey> keys, double start, double time, float fallback)
        {
            if (time <= start) return 0;
            if (keys == null || keys.Count == 0) return (time - start) * fallback * MphToMps;
            double mi = 0, prev = start;
            if (prev < keys[0].Time)
            {
                double end = Math.Min(time, keys[0].Time);
                mi += (end - prev) * keys[0].Value;
                prev = end;
            }
            for (int i = 0; i < keys.Count - 1 && prev < time; i++)
            {
                DemoTimelineKey a = keys[i], b = keys[i + 1];
                double dt = b.Time - a.Time;
                if (dt <= 0 || prev >= b.Time) continue;
                double u0 = Math.Max(prev, a.Time), u1 = Math.Min(time, b.Time);
                if (u1 <= u0) continue;
                mi += a.Value * (u1 - u0) + (b.Value - a.Value) * dt * (EaseIntegral(a, (u1 - a.Time) / dt) - EaseIntegral(a, (u0 - a.Time) / dt));
                prev = u1;
            }
            if (prev < time) mi += (time - prev) * keys[keys.Count - 1].Value;
            return Math.Max(0, mi * MphToMps);
        }
        internal static float Length(Vector3 v)
        {
            return (float)Math.Sqrt(Vector3.Dot(v, v));
        }
        /// <summary>
        /// Interpolates linearly between p1 and p2, or uses uniform Catmull-Rom through them with
        /// p0 and p3 as neighbours.
        /// </summary>
        internal static Vector3 Curve(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t, bool smooth)
        {
            if (!smooth) return p1 + (p2 - p1) * t;
            float t2 = t * t, t3 = t2 * t;
            return .5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
        }
    }

    internal static class RouteCurve
    {
        private const int MaxRawPoints = 65536;
        private const int MaxPoints = 32768;
        private const double Spacing = .2;
        /// <summary>
        /// A cubic Bezier whose inner control points are Start + A and End - B. Bound is the
        /// control polygon length, an upper bound on the curve length.
        /// </summary>
        private struct Segment
        {
            internal Vector3 Start, End, A, B;
            internal double Bound { get { return RouteMotionData.Length(A) + RouteMotionData.Length(End - Start - A - B) + RouteMotionData.Length(B); } }
            internal Vector3 At(float t)
            {
                float u = 1 - t;
                return Start + 3 * u * u * t * A + 3 * u * t * t * (End - Start - B) + t * t * t * (End - Start);
            }
        }
        private static Vector3 Direction(Vector3 v)
        {
            float length = RouteMotionData.Length(v);
            return length > 1e-7f ? v / length : Vector3.zero;
        }
        private static float Cross(Vector3 a, Vector3 b)
        {
            return a.x * b.z - a.z * b.x;
        }
        /// <summary>
        /// Handles follow the bisector of the adjacent directions, each a third of the shorter of
        /// this chord and the neighbouring one. At the ends the chord stands in for the missing
        /// neighbour. If the directions cancel, a third of the chord is used instead.
        /// </summary>
        private static Segment MakeSegment(List<Vector3> p, int i)
        {
            Vector3 chord = p[i + 1] - p[i];
            float length = RouteMotionData.Length(chord);
            Vector3 before = i > 0 ? p[i] - p[i - 1] : chord;
            Vector3 after = i + 2 < p.Count ? p[i + 2] - p[i + 1] : chord;
            Vector3 A = Direction(Direction(before) + Direction(chord)) * Math.Min(length, RouteMotionData.Length(before)) / 3f;
            Vector3 B = Direction(Direction(chord) + Direction(after)) * Math.Min(length, RouteMotionData.Length(after)) / 3f;
            if (A.sqrMagnitude < 1e-12f) A = chord / 3f;
            if (B.sqrMagnitude < 1e-12f) B = chord / 3f;
            // If both handles turn the same way in x-z, their lines meet at startB / cross along A
            // and endA / cross along B. Each handle is cut to 98% of that distance, so the control
            // polygon cannot fold past the crossing.
            float cross = Cross(A, B), endA = Cross(A, chord), startB = Cross(chord, B);
            if (Math.Abs(cross) > 1e-8f && endA * cross > 0 && startB * cross > 0)
            {
                float sa = Math.Min(1, .98f * startB / cross), sb = Math.Min(1, .98f * endA / cross);
                A *= sa; B *= sb;
            }
            return new Segment { Start = p[i], End = p[i + 1], A = A, B = B };
        }
        private static double[] Measure(IList<Vector3> points)
        {
            double[] d = new double[points.Count];
            for (int i = 1; i < points.Count; i++) d[i] = d[i - 1] + RouteMotionData.Length(points[i] - points[i - 1]);
            return d;
        }
        /// <summary>
        /// Finds the point by binary search over cumulative distances. Because t is not clamped,
        /// the first or last segment is extended linearly outside the range.
        /// </summary>
        private static Vector3 Along(IList<Vector3> points, double[] distances, double distance)
        {
            if (points.Count == 1) return points[0];
            int a = 0, b = points.Count - 1;
            if (distance < 0) b = 1;
            else if (distance > distances[b]) a = b - 1;
            else while (b - a > 1) { int mid = (a + b) >> 1; if (distances[mid] <= distance) a = mid; else b = mid; }
            double length = distances[b] - distances[a];
            float t = length > 1e-9 ? (float)((distance - distances[a]) / length) : 0;
            return points[a] + (points[b] - points[a]) * t;
        }
        /// <summary>
        /// Biweight kernel on -1..1. Times 15/16 it integrates to 1, since Integral(1) -
        /// Integral(-1) = 16/15.
        /// </summary>
        private static double Kernel(double u)
        {
            double q = 1 - u * u;
            return q * q;
        }
        private static double Integral(double u)
        {
            return u * (1 + u * u * (-2 / 3.0 + u * u / 5));
        }
        /// <summary>
        /// Antiderivative of u · Kernel(u), needed to weight positions that vary linearly along a
        /// segment.
        /// </summary>
        private static double Moment(double u)
        {
            return u * u * (.5 + u * u * (-.5 + u * u / 6));
        }
        /// <summary>
        /// Averages the polyline over d ± radius, integrating each segment exactly. Offsets are
        /// summed relative to the point at d. s is the weighted tangent, giving yaw = atan2(x, z).
        /// k is its derivative along d; the cross product of s and k over |s_h|²·|s| gives the
        /// signed horizontal curvature. Weights total 1 only when the window is fully covered.
        /// </summary>
        private static Vector3 Blend(IList<Vector3> points, double[] distances, double d, double radius, out float yaw, out float curvature)
        {
            int a = 0, b = points.Count - 1;
            while (b - a > 1) { int mid = (a + b) >> 1; if (distances[mid] <= d - radius) a = mid; else b = mid; }
            Vector3 center = Along(points, distances, d);
            double ix = 0, iy = 0, iz = 0, sx = 0, sy = 0, sz = 0, kx = 0, kz = 0;
            for (int i = a; i < points.Count - 1 && distances[i] < d + radius; i++)
            {
                double length = distances[i + 1] - distances[i];
                if (length < 1e-9) continue;
                double start = Math.Max(-1, (distances[i] - d) / radius), end = Math.Min(1, (distances[i + 1] - d) / radius);
                if (end <= start) continue;
                double mass = (Integral(end) - Integral(start)) * 15 / 16;
                double travel = (d - distances[i]) * mass + radius * (Moment(end) - Moment(start)) * 15 / 16;
                double tx = (points[i + 1].x - points[i].x) / length, tz = (points[i + 1].z - points[i].z) / length;
                ix += (points[i].x - center.x) * mass + tx * travel;
                iy += (points[i].y - center.y) * mass + (points[i + 1].y - points[i].y) / length * travel;
                iz += (points[i].z - center.z) * mass + tz * travel;
                sx += tx * mass; sy += (points[i + 1].y - points[i].y) / length * mass; sz += tz * mass;
                // The difference of the kernel at the ends, over radius, is the derivative of this
                // segment's weight with respect to d.
                double slope = (Kernel(start) - Kernel(end)) * 15 / (16 * radius);
                kx += tx * slope; kz += tz * slope;
            }
            double horizontal = sx * sx + sz * sz, slayer = Math.Sqrt(horizontal + sy * sy);
            yaw = horizontal > 1e-12 ? (float)Math.Atan2(sx, sz) : 0;
            curvature = horizontal > 1e-12 && slayer > 1e-6 ? (float)((sz * kx - sx * kz) / (horizontal * slayer)) : 0;
            return new Vector3((float)(center.x + ix), (float)(center.y + iy), (float)(center.z + iz));
        }
        /// <summary>
        /// Needs at least one point. Unsmoothed input, or fewer than three points, returns the
        /// waypoints with yaw from neighbours and curvature null. Otherwise the path is resampled
        /// at about 0.2 spacing into at most MaxPoints points.
        /// </summary>
        internal static Vector3[] Build(List<Vector3> points, bool smooth, float turnSmoothing, out float[] yaw, out float[] curvature)
        {
            Vector3 origin = points[0];
            List<Vector3> local = new List<Vector3>(points.Count);
            foreach (Vector3 p in points) local.Add(p - origin);
            bool curve = smooth && local.Count >= 3;
            yaw = null; curvature = null;
            Vector3[] result;
            if (!curve)
            {
                result = local.ToArray();
            }
            else
            {
                Segment[] segments = new Segment[local.Count - 1];
                double rawLength = 0;
                for (int i = 0; i < segments.Length; i++) { segments[i] = MakeSegment(local, i); rawLength += segments[i].Bound; }
                // Each segment takes ceil(3 · Bound / rawSpacing) samples, which is at most that
                // ratio plus 1. With this spacing their sum stays at most MaxRawPoints - 1, which
                // leaves room for the final point.
                double rawSpacing = Math.Max(Spacing, 3 * rawLength / (MaxRawPoints - segments.Length - 1));
                List<Vector3> raw = new List<Vector3>();
                foreach (Segment segment in segments)
                {
                    int n = Math.Max(1, (int)Math.Ceiling(3 * segment.Bound / rawSpacing));
                    for (int i = 0; i < n; i++) raw.Add(segment.At(i / (float)n));
                }
                raw.Add(local[local.Count - 1]);
                double[] rd = Measure(raw);
                double total = rd[rd.Length - 1];
                // Example: a length of 100 gives count 500 and 501 evenly spaced outputs.
                int count = Math.Max(1, Math.Min(MaxPoints - 1, (int)Math.Ceiling(total / Spacing)));
                result = new Vector3[count + 1];
                yaw = new float[result.Length]; curvature = new float[result.Length];
                double radius = Math.Min(Math.Max(.5, turnSmoothing), total * .25);
                List<Vector3> reflected = new List<Vector3>(); List<double> distances = new List<double>();
                // Mirrors raw points through the first and last points, with negative distances
                // before the start and distances beyond total after the end. Each mirrored part
                // covers radius where the points allow. The kernel window stays covered at the
                // ends, and the symmetric pairs keep the blend at each end on the endpoint.
                int mirrored = 1;
                while (mirrored < raw.Count - 1 && rd[mirrored] < radius) mirrored++;
                for (int i = mirrored; i > 0; i--) { reflected.Add(2 * raw[0] - raw[i]); distances.Add(-rd[i]); }
                reflected.AddRange(raw); distances.AddRange(rd);
                for (int i = raw.Count - 2; i >= 0; i--)
                {
                    reflected.Add(2 * raw[raw.Count - 1] - raw[i]); distances.Add(2 * total - rd[i]);
                    if (total - rd[i] >= radius) break;
                }
                double[] extendedDistances = distances.ToArray();
                for (int i = 0; i <= count; i++) result[i] = Blend(reflected, extendedDistances, total * i / count, radius, out yaw[i], out curvature[i]);
                result[0] = local[0]; result[result.Length - 1] = local[local.Count - 1];
            }
            // For an unsmoothed path a zero horizontal tangent keeps the previous heading. Every
            // heading is then unwrapped to within π of the one before it, so yaw has no jumps at
            // ±π.
            if (yaw == null) yaw = new float[result.Length];
            float last = 0;
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 tangent = result[Math.Min(result.Length - 1, i + 1)] - result[Math.Max(0, i - 1)];
                float heading = curve ? yaw[i] : (tangent.x * tangent.x + tangent.z * tangent.z > 1e-10 ? (float)Math.Atan2(tangent.x, tangent.z) : last);
                while (heading - last > Math.PI) heading -= (float)(2 * Math.PI);
                while (heading - last < -Math.PI) heading += (float)(2 * Math.PI);
                yaw[i] = heading;
                last = heading;
            }
            // Moves the path from coordinates relative to the first waypoint back to world
            // positions.
            for (int i = 0; i < result.Length; i++) result[i] += origin;
            return result;
        }
    }
}
