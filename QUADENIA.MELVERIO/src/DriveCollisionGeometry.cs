/*
 * Derives collision data for an imported vehicle model. It computes the bounds of every vertex
 * outside the wheel and steering parts, and a tire width and bump clearance for each of the four
 * wheels. The hull parts are either the authored ones or one convex hull fitted to the body
 * vertices. Tuned then reshapes those parts with tuning sizes and offsets. Vertices are read from
 * flat arrays with a stride of six floats, and the first three are the position.
 */
using System;
using System.Linq;
using UnityEngine;
namespace QUADENIA.MELVERIO {
internal sealed class DriveCollisionGeometry
{
    internal Bounds Bounds;
    internal readonly float[] Widths = new float[4];
    internal readonly float[] Bump = new float[4];
    internal DriveHullPart[] Parts;

    internal static DriveCollisionGeometry Build(SPTVFXImportedModelData data, ImportedVehicleRig rig,
        DriveHullPart[] authored = null)
    {
        // Returns null without a rig, or when the body has no vertices.
        if (rig == null) return null;
        DriveCollisionGeometry result = new DriveCollisionGeometry();
        bool first = true;
        SPTVFXImportedModelData.Part[] hull = data.Parts.Where(p =>
            !p.Name.StartsWith("wheel-", StringComparison.Ordinal) &&
            !p.Name.StartsWith("steering::", StringComparison.Ordinal)).ToArray();
        foreach (SPTVFXImportedModelData.Part part in hull)
            for (int index = 0; index < part.Vertices.Length; index += 6) {
                Vector3 point = Vertex(part, index / 6);
                if (first) { result.Bounds = new Bounds(point, Vector3.zero); first = false; }
                else result.Bounds.Encapsulate(point);
            }
        if (first) return null;

        // rig.Wheels must hold at least four wheels.
        for (int wheelIndex = 0; wheelIndex < 4; wheelIndex++) {
            ImportedVehicleWheel wheel = rig.Wheels[wheelIndex];
            Vector3 center = (Vector3)wheel.Center;
            float width = 0.04f;
            foreach (SPTVFXImportedModelData.Part part in data.Parts.Where(p =>
                p.Name.StartsWith("wheel-" + wheel.Id + "::", StringComparison.Ordinal)))
                for (int index = 0; index < part.Vertices.Length; index += 6)
                    width = Math.Max(width, Math.Abs(Vector3.Dot(Vertex(part, index / 6) - center, (Vector3)wheel.Axis)));
            // Doubles the half-width into a full width clamped between 0.08 and 1.1 × radius.
            result.Widths[wheelIndex] = DriveMath.Clamp(width * 2f, 0.08f,
                wheel.Radius * 1.1f);
            float bump = float.PositiveInfinity;
            foreach (SPTVFXImportedModelData.Part part in hull)
                for (int index = 0; index < part.Vertices.Length; index += 6) {
                    Vector3 offset = Vertex(part, index / 6) - center;
                    // Only body vertices sitting over the tire count. They must be within the
                    // half-width sideways, within 0.55 × radius fore and aft, and above 0.85 ×
                    // radius.
                    if (Math.Abs(offset.x) < width && Math.Abs(offset.z) < wheel.Radius * 0.55f &&
                        offset.y > wheel.Radius * 0.85f) {
                        float top = DriveWheelCollision.Top(wheel.Radius, result.Widths[wheelIndex], offset.x, offset.z);
                        // Bump becomes the smallest vertical gap between such a vertex and the
                        // tire top beneath it.
                        if (!float.IsNegativeInfinity(top)) bump = Math.Min(bump, offset.y - top);
                    }
                }
            // With no vertex above the wheel the gap is 0.18. Otherwise it is the gap less 0.012,
            // clamped to 0 through 0.3.
            result.Bump[wheelIndex] = float.IsInfinity(bump) ? 0.18f : DriveMath.Clamp(bump - 0.012f, 0f, 0.3f);
        }
        // Authored parts bypass hull fitting but still get the bounds, widths and bumps computed
        // above.
        if (authored != null) { result.Parts = authored; return result; }
        Vector3[] points = hull.SelectMany(p => Enumerable.Range(0, p.Vertices.Length / 6).Select(i => Vertex(p, i))).ToArray();
        result.Parts = new[] { DriveConvexHull.Fit(points).Part() };
        return result;
    }

    private static Vector3 Vertex(SPTVFXImportedModelData.Part p, int i)
    {
        return new Vector3(p.Vertices[i * 6], p.Vertices[i * 6 + 1], p.Vertices[i * 6 + 2]);
    }
    internal DriveHullPart[] Tuned(DemoDriveTuning tuning, Quaternion basis, float scale)
    {
        // Requires Parts with convex data, which both branches of Build provide.
        Bounds bounds = DriveModelBasis.Transform(Bounds, basis);
        DriveHullPart[] result = new DriveHullPart[Parts.Length];
        Vector3 extents = new Vector3(tuning.HullWidth, tuning.HullHeight, tuning.HullLength);
        Vector3 offset = new Vector3(tuning.HullOffsetX, tuning.HullOffsetY, tuning.HullOffsetZ);
        // Clearance is applied relative to 0.18, so a clearance of 0.18 adds no vertical shift.
        offset.y += tuning.Clearance - 0.18f;
        for (int index = 0; index < Parts.Length; index++)
            result[index] = Parts[index].Convex.Transform(basis, extents * scale,
                (bounds.center - Vector3.Scale(bounds.center, extents) + offset) * scale).Part();
        return result;
    }
}
}
