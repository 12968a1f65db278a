/*
 * Tests a hull part against the world by checking sample points on it. The points are either the
 * part's convex samples or 26 fixed box points: 8 corners, 6 face centres and 12 edge midpoints.
 * SweepPart casts every sample from a start pose to an end pose and keeps the earliest usable hit,
 * averaging the contact points of samples that hit at the same fraction on the same plane.
 * TerrainPenetration finds the deepest sample below the terrain and averages the surface points of
 * samples at about that depth. SupportPoint gives the world point of the part that lies furthest
 * against a normal.
 */
using System;
using UnityEngine;
namespace QUADENIA.MELVERIO {
internal static class DriveBodyCollision
{
    internal const int Samples = 26;
    internal static int SampleCount(DriveHullPart part) { return part.Convex != null ? part.Convex.Samples.Length : Samples; }
    internal static Vector3 Sample(DriveHullPart part, int index)
    {
        if (part.Convex != null) return part.Convex.Samples[index];
        Vector3 half = part.Half;
        // Indices 0 to 7 are corners, and bits 0, 1 and 2 choose the sign on x, y and z.
        if (index < 8) return part.Center + new Vector3((index & 1) == 0 ? -half.x : half.x, (index & 2) == 0 ? -half.y : half.y, (index & 4) == 0 ? -half.z : half.z);
        // Indices 14 to 25 are edge midpoints. For each axis group of four, that axis is zero and
        // the two remaining axes take the signs from bits 0 and 1.
        if (index >= 14) {
            int i = index - 14, axis = i / 4;
            float a = (i & 1) == 0 ? -1f : 1f, b = (i & 2) == 0 ? -1f : 1f;
            return part.Center + new Vector3(axis == 0 ? 0f : half.x * a, axis == 1 ? 0f : half.y * (axis == 0 ? a : b), axis == 2 ? 0f : half.z * b);
        }
        // Indices 8 to 13 are face centres, one pair per axis, with an even index on the negative
        // side.
        int q = (index - 8) / 2; float s = (index & 1) == 0 ? -1f : 1f;
        return part.Center + new Vector3(q == 0 ? s * half.x : 0f, q == 1 ? s * half.y : 0f, q == 2 ? s * half.z : 0f);
    }
    internal static Vector3 SupportPoint(DriveHullPart part, Vector3 origin, Quaternion rotation, Vector3 normal)
    {
        // The normal is turned into the part's local frame, so the box case can pick a coordinate
        // per axis.
        Vector3 direction = DriveMath.Inverse(rotation) * normal;
        if (part.Convex != null) return origin + rotation * part.Convex.Support(direction);
        Vector3 half = part.Half;
        return origin + rotation * (part.Center + new Vector3(Support(direction.x, half.x), Support(direction.y, half.y), Support(direction.z, half.z)));
    }
    private static float Support(float direction, float half)
    {
        // Picks the side opposite the direction. An axis whose projected box extent is at most
        // 0.015 uses the centre instead, so a face nearly perpendicular to the normal gives its
        // middle. For example, half 1 and direction 0.005 give 0.01, which yields 0.
        return Math.Abs(direction) * half * 2f > 0.015f ? -Math.Sign(direction) * half : 0f;
    }
    internal static bool SweepPart(DriveHullPart part, Vector3 origin, Quaternion rotation, Vector3 endOrigin,
        Quaternion endRotation, IDrivePointCastQuery query, out float fraction, out DriveSweepHit hit)
    {
        fraction = 1f; hit = new DriveSweepHit(); bool impact = false;
        Vector3 contact = Vector3.zero; int contacts = 0;

        for (int index = 0; index < SampleCount(part); index++) {
            Vector3 local = Sample(part, index);
            Vector3 start = origin + rotation * local;
            Vector3 delta = endOrigin + endRotation * local - start;
            float length = delta.magnitude;
            // Samples that barely move, or whose cast misses, are skipped.
            if (length < 0.000001f || !query.CastPoint(start, delta, out DriveSweepHit candidate)) continue;
            // Hits whose normal does not oppose the motion are ignored, so grazing or receding
            // contacts never stop the sweep.
            if (Vector3.Dot(delta, candidate.Normal) >= -0.0000001f) continue;
            // Backs off 0.015 from the contact along the path. For example, distance 0.5 and
            // length 2 give (0.5 − 0.015) / 2 = 0.2425.
            float value = DriveMath.Clamp((candidate.Distance - 0.015f) / length, 0f, 1f);
            // A sample that hits at the same fraction within 0.0001 on a nearly parallel normal is
            // merged into the averaged contact point. The first hit's normal and distance are
            // kept.
            if (impact && Math.Abs(value - fraction) < 0.0001f &&
                Vector3.Dot(candidate.Normal, hit.Normal) > 0.999f) {
                contact += candidate.Point; contacts++; hit.Point = contact / contacts;
                continue;
            }
            // A strictly earlier hit replaces the stored hit and restarts the contact average.
            if (!impact || value < fraction) {
                impact = true; fraction = value; hit = candidate; contact = candidate.Point; contacts = 1;
            }
        }
        return impact;
    }
    internal static bool TerrainPenetration(DriveHullPart part, Vector3 origin, Quaternion rotation,
        IDriveTerrainSurface terrain, out DriveSweepHit hit)
    {
        hit = new DriveSweepHit();
        // Only penetrations deeper than 1 mm count.
        float best = 0.001f;
        int best_contacts = 0;
        Vector3 contact = Vector3.zero;
        for (int index = 0; index < SampleCount(part); index++) {
            Vector3 point = origin + rotation * Sample(part, index);
            // Points with no terrain answer, or with a normal that is nearly vertical or facing
            // down, are skipped.
            if (!terrain.Surface(point, out Vector3 surface, out Vector3 normal) || normal.y <= 0.01f) continue;
            // A positive depth means the surface lies above the point along the normal, so the
            // point is buried.
            float depth = Vector3.Dot(surface - point, normal);
            // Depths larger than the greater of 0.5 and the half-diagonal are rejected. So are
            // depths more than 0.5 mm shallower than the best so far.
            if (depth <= 0.001f || depth > Math.Max(0.5f, part.Half.magnitude) || depth < best - 0.0005f) continue;
            // A deeper sample, beyond the 0.5 mm tolerance, or a differing normal starts a new
            // contact group.
            if (best_contacts == 0 || depth > best + 0.0005f || Vector3.Dot(normal, hit.Normal) < 0.999f) {
                best_contacts = 0; contact = Vector3.zero; hit.Normal = normal;
            }
            best = Math.Max(best, depth); contact += surface; best_contacts++;
        }
        if (best_contacts == 0) return false;
        hit.Depth = best; hit.Point = contact / best_contacts;
        return true;
    }
}
}
