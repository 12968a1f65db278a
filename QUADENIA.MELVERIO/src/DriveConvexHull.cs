using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// A convex collision hull in vehicle space: vertices, polygon faces (outward, counter-clockwise
    /// seen from outside), the triangles of those faces for a mesh collider, and the contact sample
    /// points (vertices and face centres).
    /// </summary>
    internal sealed class DriveConvexHull
    {
        /// <summary>
        /// Directions whose extreme points seed the hull, spread over the sphere. The hull through
        /// these points lies slightly inside the full point cloud between seed directions (a few
        /// centimetres on a car body).
        /// </summary>
        private const int SeedDirections = 100;
        private const float Epsilon = 1e-5f;

        internal Vector3[] Vertices;
        internal int[][] Faces;
        internal int[] Triangles;
        internal Vector3[] Samples;
        private Vector3[] _faceNormals;

        private DriveConvexHull() { }

        /// <summary>
        /// Fits a hull around a point cloud. The extreme points along 100 spread directions are kept,
        /// so the hull has at most 100 vertices whatever the model size; a flat cloud gives the box
        /// around it.
        /// </summary>
        internal static DriveConvexHull Fit(IReadOnlyList<Vector3> points)
        {
            if (points == null || points.Count == 0) throw new InvalidDataException("A collision hull needs points.");
            var seeds = new List<Vector3>();
            for (int i = 0; i < SeedDirections; i++)
            {
                // Golden-angle spiral: evenly spread directions over the sphere.
                float y = 1f - (i + .5f) * 2f / SeedDirections, r = Mathf.Sqrt(1f - y * y), a = i * 2.39996323f;
                Vector3 direction = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);
                Vector3 best = points[0];
                float bestDot = Vector3.Dot(best, direction);
                for (int p = 1; p < points.Count; p++)
                {
                    float dot = Vector3.Dot(points[p], direction);
                    if (dot > bestDot) { bestDot = dot; best = points[p]; }
                }
                if (!seeds.Any(s => (s - best).sqrMagnitude < Epsilon * Epsilon)) seeds.Add(best);
            }
            DriveConvexHull hull = Build(seeds);
            if (hull != null) return hull;
            Bounds bounds = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 point in points) bounds.Encapsulate(point);
            // A flat cloud gets a thin slab so the box still has volume.
            Vector3 extents = Vector3.Max(bounds.extents, Vector3.one * .01f);
            var corners = new List<Vector3>();
            for (int i = 0; i < 8; i++)
                corners.Add(bounds.center + Vector3.Scale(extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return Build(corners);
        }

        /// <summary>
        /// Exact hull of a small point set: every plane through three points with all points on one
        /// side is a face plane; the points on each plane are ordered around it into one polygon.
        /// Null when the points have no volume.
        /// </summary>
        private static DriveConvexHull Build(List<Vector3> points)
        {
            int n = points.Count;
            if (n < 4) return null;
            Vector3 centre = Vector3.zero;
            foreach (Vector3 p in points) centre += p;
            centre /= n;
            float scale = 0f;
            foreach (Vector3 p in points) scale = Math.Max(scale, (p - centre).magnitude);
            float tolerance = Math.Max(Epsilon, scale * 1e-4f);
            var planes = new List<(Vector3 Normal, float Offset)>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    for (int k = j + 1; k < n; k++)
                    {
                        Vector3 normal = Vector3.Cross(points[j] - points[i], points[k] - points[i]);
                        if (normal.sqrMagnitude < tolerance * tolerance * 1e-2f) continue;
                        normal.Normalize();
                        if (Vector3.Dot(normal, points[i] - centre) < 0f) normal = -normal;
                        float offset = Vector3.Dot(normal, points[i]);
                        bool outside = false;
                        for (int q = 0; q < n && !outside; q++) outside = Vector3.Dot(normal, points[q]) > offset + tolerance;
                        if (outside || planes.Any(pl => Vector3.Dot(pl.Normal, normal) > 1f - 1e-4f && Math.Abs(pl.Offset - offset) < tolerance)) continue;
                        planes.Add((normal, offset));
                    }
            if (planes.Count < 4) return null;
            // Nearly coincident planes share their points; only the plane holding the most points
            // is kept, so each face appears once and the faces close up.
            var candidates = planes.Select(plane => (plane.Normal, plane.Offset, On: Enumerable.Range(0, n)
                .Where(q => Math.Abs(Vector3.Dot(plane.Normal, points[q]) - plane.Offset) <= tolerance).ToList()))
                .OrderByDescending(c => c.On.Count).ToList();
            var kept = new List<(Vector3 Normal, float Offset, List<int> On)>();
            foreach (var candidate in candidates)
                if (candidate.On.Count >= 3 && !kept.Any(k => Vector3.Dot(k.Normal, candidate.Normal) > .99f && candidate.On.All(k.On.Contains)))
                    kept.Add(candidate);
            var used = new List<int>();
            var faces = new List<int[]>();
            var normals = new List<Vector3>();
            foreach (var plane in kept)
            {
                var on = plane.On;
                Vector3 faceCentre = Vector3.zero;
                foreach (int q in on) faceCentre += points[q];
                faceCentre /= on.Count;
                Vector3 u = Vector3.Cross(plane.Normal, Mathf.Abs(plane.Normal.y) < .9f ? Vector3.up : Vector3.right).normalized;
                Vector3 v = Vector3.Cross(plane.Normal, u);
                // Counter-clockwise around the outward normal.
                on.Sort((a, b) => Mathf.Atan2(Vector3.Dot(points[a] - faceCentre, v), Vector3.Dot(points[a] - faceCentre, u))
                    .CompareTo(Mathf.Atan2(Vector3.Dot(points[b] - faceCentre, v), Vector3.Dot(points[b] - faceCentre, u))));
                var face = new int[on.Count];
                for (int q = 0; q < on.Count; q++)
                {
                    int index = used.IndexOf(on[q]);
                    if (index < 0) { index = used.Count; used.Add(on[q]); }
                    face[q] = index;
                }
                faces.Add(face);
                normals.Add(plane.Normal);
            }
            var hull = new DriveConvexHull
            {
                Vertices = used.Select(q => points[q]).ToArray(),
                Faces = faces.ToArray(),
                _faceNormals = normals.ToArray()
            };
            hull.Finish();
            return hull;
        }

        private void Finish()
        {
            var triangles = new List<int>();
            foreach (int[] face in Faces)
                for (int i = 1; i + 1 < face.Length; i++)
                {
                    // Unity treats clockwise triangles as front-facing, so the fan is reversed.
                    triangles.Add(face[0]); triangles.Add(face[i + 1]); triangles.Add(face[i]);
                }
            Triangles = triangles.ToArray();
            var samples = new List<Vector3>(Vertices);
            foreach (int[] face in Faces)
            {
                Vector3 centre = Vector3.zero;
                foreach (int index in face) centre += Vertices[index];
                samples.Add(centre / face.Length);
            }
            Samples = samples.ToArray();
            if (_faceNormals == null || _faceNormals.Length != Faces.Length)
                _faceNormals = Faces.Select(f => Vector3.Cross(Vertices[f[1]] - Vertices[f[0]], Vertices[f[2]] - Vertices[f[0]]).normalized).ToArray();
        }

        /// <summary>
        /// The hull point deepest against a direction (lowest dot product), matching the box
        /// support used for hulls without a convex shape.
        /// </summary>
        internal Vector3 Support(Vector3 direction)
        {
            Vector3 best = Vertices[0];
            float bestDot = Vector3.Dot(best, direction);
            for (int i = 1; i < Vertices.Length; i++)
            {
                float dot = Vector3.Dot(Vertices[i], direction);
                if (dot < bestDot) { bestDot = dot; best = Vertices[i]; }
            }
            return best;
        }

        /// <summary>
        /// Outward push of each vertex for a margin: along the mean normal of its faces, lengthened
        /// so each face plane moves out by about the margin.
        /// </summary>
        private Vector3[] MarginOffsets(float margin)
        {
            var sums = new Vector3[Vertices.Length];
            for (int f = 0; f < Faces.Length; f++)
                foreach (int index in Faces[f]) sums[index] += _faceNormals[f];
            var offsets = new Vector3[Vertices.Length];
            for (int i = 0; i < Vertices.Length; i++)
            {
                Vector3 direction = sums[i].sqrMagnitude > 0f ? sums[i].normalized : Vector3.zero;
                float cosine = 1f;
                for (int f = 0; f < Faces.Length; f++)
                    if (Array.IndexOf(Faces[f], i) >= 0) cosine = Math.Min(cosine, Vector3.Dot(direction, _faceNormals[f]));
                offsets[i] = direction * (margin / Math.Max(.3f, cosine));
            }
            return offsets;
        }

        /// <summary>
        /// The same hull grown outward by the margin.
        /// </summary>
        internal DriveConvexHull Inflate(float margin)
        {
            Vector3[] offsets = MarginOffsets(margin);
            var hull = new DriveConvexHull
            {
                Vertices = Vertices.Select((v, i) => v + offsets[i]).ToArray(),
                Faces = Faces,
                _faceNormals = _faceNormals
            };
            hull.Finish();
            return hull;
        }

        internal Bounds MarginBounds(float margin)
        {
            Bounds bounds = new Bounds(Vertices[0], Vector3.zero);
            foreach (Vector3 vertex in Vertices) bounds.Encapsulate(vertex);
            bounds.Expand(margin * 2f);
            return bounds;
        }

        /// <summary>
        /// How much deeper the margin-grown hull reaches against a local direction than the hull
        /// itself, so a depth measured with the grown hull can be corrected.
        /// </summary>
        internal float MarginDepth(Vector3 localNormal, float margin)
        {
            if (margin == 0f) return 0f;
            Vector3[] offsets = MarginOffsets(margin);
            float plain = float.NegativeInfinity, grown = float.NegativeInfinity;
            for (int i = 0; i < Vertices.Length; i++)
            {
                plain = Math.Max(plain, -Vector3.Dot(Vertices[i], localNormal));
                grown = Math.Max(grown, -Vector3.Dot(Vertices[i] + offsets[i], localNormal));
            }
            return grown - plain;
        }

        /// <summary>
        /// The hull turned into the drive basis, scaled per axis and moved by the offset.
        /// </summary>
        internal DriveConvexHull Transform(Quaternion basis, Vector3 scale, Vector3 offset)
        {
            var hull = new DriveConvexHull
            {
                Vertices = Vertices.Select(v => Vector3.Scale(basis * v, scale) + offset).ToArray(),
                Faces = Faces
            };
            hull.Finish();
            return hull;
        }

        /// <summary>
        /// A hull part whose box fallback is the hull's bounds.
        /// </summary>
        internal DriveHullPart Part()
        {
            Bounds bounds = MarginBounds(0f);
            return new DriveHullPart { Center = bounds.center, Half = bounds.extents, Convex = this };
        }
    }

    /// <summary>
    /// Hand-authored collision hulls shipped with an imported vehicle as "collision.json" in its
    /// folder: a list of hulls, each a list of points in model space. They replace the hull fitted
    /// around the whole body.
    /// </summary>
    internal static class DriveConvexAsset
    {
        internal const string FileName = "collision.json";

        private sealed class Document
        {
            [JsonProperty] internal List<List<float[]>> Hulls;
        }

        /// <summary>
        /// Null when the model ships no collision file. Throws on a malformed one.
        /// </summary>
        internal static DriveHullPart[] Read(string directory)
        {
            string path = Path.Combine(directory, FileName);
            if (!ModelAssetFiles.Exists(path)) return null;
            if (ModelAssetFiles.Length(path) > 4L * 1024L * 1024L) throw new InvalidDataException("Oversized vehicle collision file.");
            Document document = JsonConvert.DeserializeObject<Document>(ModelAssetFiles.ReadAllText(path));
            if (document?.Hulls == null || document.Hulls.Count == 0 || document.Hulls.Count > 16)
                throw new InvalidDataException("A vehicle collision file needs 1 to 16 hulls.");
            var parts = new DriveHullPart[document.Hulls.Count];
            for (int i = 0; i < parts.Length; i++)
            {
                List<float[]> hull = document.Hulls[i];
                if (hull == null || hull.Count < 4 || hull.Count > 4096 || hull.Any(p => p == null || p.Length != 3 ||
                        p.Any(value => float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 100f)))
                    throw new InvalidDataException("Invalid vehicle collision hull " + (i + 1) + ".");
                parts[i] = DriveConvexHull.Fit(hull.Select(p => new Vector3(p[0], p[1], p[2])).ToList()).Part();
            }
            return parts;
        }
    }
}
