/*
 * Computes camera dolly positions between timeline keys and draws the path as a clickable UI
 * overlay. DollyPathData evaluates one segment in one of three ways, chosen by the track's
 * CameraPath: linearly, as a time-aware monotone Hermite curve built per axis from Slope and
 * Component, or as a centripetal Catmull-Rom spline. Sort puts keys in time order, giving the
 * non-negative intervals the Hermite path expects. DollyPathGraphic holds strokes and pickable
 * nodes that its caller refills through Clear, Line and Node. OnPopulateMesh turns the strokes
 * into quads, and the pointer handlers map a click to a node index passed to Select.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    internal static class DollyPathData
    {
        /// <summary>Smoothed tangent, stable for compressed keyframe clusters.</summary>
        internal static float Slope(float previous, float next, float before, float after)
        {
            // Returns zero when either neighbouring interval is empty, or when the two secant
            // slopes differ in sign or one is flat, so the curve levels off at local peaks and
            // valleys instead of overshooting them.
            if (before <= 0f || after <= 0f || previous * next <= 0f)
                return 0f;
            // A weighted harmonic mean of the two slopes, as in monotone piecewise cubic Hermite
            // interpolation. For example, previous 1 and next 3 over equal intervals give weights
            // 3 and 3, and 6 / (3/1 + 3/3) = 1.5.
            float numerator = 2f * after + before;
            float denominator = after + 2f * before;
            return (numerator + denominator) / (numerator / previous + denominator / next);
        }

        /// <summary>One Hermite component over an arbitrary forward interval.</summary>
        internal static float Component(
            float p0,
            float p1,
            float p2,
            float p3,
            float before,
            float span,
            float after,
            float t
        )
        {
            // A flat or zero-length segment is a hold at p1.
            if (p1 == p2 || span <= 0f)
                return p1;
            // Tangents are in value per unit time; they are scaled by span below to fit the
            // Hermite basis over t in 0..1.
            float rate = (p2 - p1) / span;
            // Without a previous interval (before <= 0), the start tangent falls back to the
            // segment's own slope; the end tangent does the same when there is no following
            // interval.
            float start = before <= 0f ? rate : Slope((p1 - p0) / before, rate, before, span);
            float end = after <= 0f ? rate : Slope(rate, (p3 - p2) / after, span, after);
            t = Mathf.Clamp01(t);
            float square = t * t;
            float cube = square * t;
            // Cubic Hermite basis. With p1 0, p2 10, span 2 and both tangents 5, t 0.5 gives 0 +
            // 1.25 + 5 - 1.25 = 5, the straight-line midpoint.
            float value = (2f * cube - 3f * square + 1f) * p1
                + (cube - 2f * square + t) * span * start
                + (-2f * cube + 3f * square) * p2
                + (cube - square) * span * end;
            // Clamping to the endpoints' range keeps every point of the segment between its two
            // keys on this axis.
            return Mathf.Clamp(value, Mathf.Min(p1, p2), Mathf.Max(p1, p2));
        }

        /// <summary>Position after the editor's requested tangent blend.</summary>
        internal static Vector3 Position(
            IList<DemoTimelineKey> keys,
            int segment,
            float t
        )
        {
            // segment must have a following key (segment + 1 < Count). The outer neighbours are
            // clamped to the ends, so on the first segment p0 is p1 and before is 0, which selects
            // the secant fallback in Component.
            DemoTimelineKey p1 = keys[segment];
            DemoTimelineKey p2 = keys[segment + 1];
            DemoTimelineKey p0 = keys[Math.Max(0, segment - 1)];
            DemoTimelineKey p3 = keys[Math.Min(keys.Count - 1, segment + 2)];
            Vector3 a = p0.Position;
            Vector3 b = p1.Position;
            Vector3 c = p2.Position;
            Vector3 d = p3.Position;
            float before = p1.Time - p0.Time;
            float span = p2.Time - p1.Time;
            float after = p3.Time - p2.Time;
            return new Vector3(
                Component(a.x, b.x, c.x, d.x, before, span, after, t),
                Component(a.y, b.y, c.y, d.y, before, span, after, t),
                Component(a.z, b.z, c.z, d.z, before, span, after, t)
            );
        }

        internal static Vector3 Position(
            DemoTimelineTrack track,
            int segment,
            float t
        )
        {
            IList<DemoTimelineKey> keys = track.Keys;
            Vector3 p1 = keys[segment].Position;
            Vector3 p2 = keys[segment + 1].Position;
            // Linear and KeyframedTangents are handled here; every other CameraPath value falls
            // through to the centripetal spline.
            if (track.CameraPath == DollyPathInterpolation.Linear)
                return Vector3.Lerp(p1, p2, t);
            if (track.CameraPath == DollyPathInterpolation.KeyframedTangents)
                return Position(keys, segment, t);

            // Missing neighbours at the path ends are mirrored; e.g. p1 (0,0,0) and p2 (1,0,0)
            // give p0 (-1,0,0), so an end segment continues as a straight line.
            Vector3 p0 = segment > 0 ? keys[segment - 1].Position : 2f * p1 - p2;
            Vector3 p3 = segment + 2 < keys.Count
                ? keys[segment + 2].Position
                : 2f * p2 - p1;
            return Centripetal(p0, p1, p2, p3, t);
        }

        /// <summary>
        /// Catmull-Rom centripetal spline for camera paths. It intentionally
        /// ignores author tangents and shared speed keys: those are useful for
        /// transform curves, but distort cinematic shot geometry. Exact for
        /// straight segments and stable for tight turns.
        /// </summary>
        internal static Vector3 Centripetal(
            Vector3 p0,
            Vector3 p1,
            Vector3 p2,
            Vector3 p3,
            float t
        )
        {
            // A zero-length segment would make k1 equal k2 and divide by zero in Blend, so p1 is
            // returned instead.
            if (t <= 0f || (p2 - p1).sqrMagnitude < 1e-10f)
                return p1;
            if (t >= 1f)
                return p2;
            // Coincident outer points are replaced by reflections for the same reason: a zero gap
            // between knots would divide by zero.
            if ((p0 - p1).sqrMagnitude < 1e-10f)
                p0 = 2f * p1 - p2;
            if ((p3 - p2).sqrMagnitude < 1e-10f)
                p3 = 2f * p2 - p1;

            float k0 = 0f;
            // Knot gaps are square roots of point distances; u maps t onto the middle interval
            // [k1, k2].
            float k1 = Mathf.Sqrt(Vector3.Distance(p0, p1));
            float k2 = k1 + Mathf.Sqrt(Vector3.Distance(p1, p2));
            float k3 = k2 + Mathf.Sqrt(Vector3.Distance(p2, p3));
            float u = Mathf.Lerp(k1, k2, t);
            // Linear interpolation by knot position; the three levels below form the pyramid
            // evaluation of the spline. For evenly spaced points at x -1, 0, 1 and 2, the knots
            // are 0, 1, 2 and 3, u is 1.5 at t 0.5, and every blend gives 0.5.
            Vector3 Blend(Vector3 a, Vector3 b, float start, float end)
            {
                return ((end - u) * a + (u - start) * b) / (end - start);
            }
            Vector3 b0 = Blend(p0, p1, k0, k1);
            Vector3 b1 = Blend(p1, p2, k1, k2);
            Vector3 b2 = Blend(p2, p3, k2, k3);
            return Blend(Blend(b0, b1, k0, k2), Blend(b1, b2, k1, k3), k1, k2);
        }

        internal static void Sort(List<DemoTimelineKey> keys)
        {
            // One linear pass checks the order, so an already sorted list is left untouched.
            // List.Sort is unstable, so once sorting runs, keys sharing a time may change their
            // relative order.
            for (int i = 1; i < keys.Count; i++)
                if (keys[i - 1].Time > keys[i].Time)
                {
                    keys.Sort(delegate(DemoTimelineKey a, DemoTimelineKey b) { return a.Time.CompareTo(b.Time); });
                    break;
                }
        }
    }

    /// <summary>
    /// A UI graphic that renders the strokes given to it and reports raycast hits only near its
    /// nodes.
    /// </summary>
    internal sealed class DollyPathGraphic : MaskableGraphic, IPointerClickHandler
    {
        private struct Stroke
        {
            internal Vector2 A, B;
            internal Color Color;
            internal float Width;
        }

        /// <summary>
        /// Both lists hold positions in this graphic's local rect space, the space ScreenPoint
        /// produces; the int in each node is the index reported to Select.
        /// </summary>
        private readonly List<Stroke> _lines = new List<Stroke>();
        private readonly List<KeyValuePair<Vector2, int>> _nodes =
            new List<KeyValuePair<Vector2, int>>();
        /// <summary>
        /// Read only by cycle picking to find the node after the current one; this class never
        /// assigns it.
        /// </summary>
        internal int SelectedNode = -1;
        internal Action<int> Select;

        /// <summary>
        /// These only edit the lists. The mesh is rebuilt from them when Unity next repopulates it,
        /// which these methods do not request.
        /// </summary>
        internal void Clear()
        {
            _lines.Clear();
            _nodes.Clear();
        }
        internal void Line(Vector2 a, Vector2 b, Color color, float width)
        {
            _lines.Add(new Stroke { A = a, B = b, Color = color, Width = width });
        }

        internal void Node(Vector2 point, int index)
        {
            _nodes.Add(new KeyValuePair<Vector2, int>(point, index));
        }

        /// <summary>
        /// Both modes consider nodes within 18 units and return -1 when none is in range. Without
        /// cycle, the nearest node wins. With cycle, nodes in range are walked in insertion order
        /// and the one after SelectedNode is returned, wrapping to the first; with nodes 0, 1 and 2
        /// in range, SelectedNode 1 gives 2 and SelectedNode 2 gives 0.
        /// </summary>
        internal int Pick(Vector2 point, bool cycle = false)
        {
            if (cycle)
            {
                int first = -1;
                bool sawSelected = false;
                foreach (KeyValuePair<Vector2, int> node in _nodes)
                {
                    if ((node.Key - point).sqrMagnitude >= 18f * 18f)
                        continue;
                    if (first < 0)
                        first = node.Value;
                    if (sawSelected)
                        return node.Value;
                    // Records whether the in-range node just passed was the selected one.
                    sawSelected = node.Value == SelectedNode;
                }
                return first;
            }
            float best = 18f * 18f;
            int picked = -1;
            foreach (KeyValuePair<Vector2, int> node in _nodes)
            {
                float distance = (node.Key - point).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    picked = node.Value;
                }
            }
            return picked;
        }

        /// <summary>
        /// Scales screen pixels linearly onto the rect, taking the screen's lower-left to rect min
        /// and its upper-right to rect max, so it matches the pointer only when the rect covers the
        /// whole screen. With a 1920-pixel screen and a rect from -480 to 480, pixel 960 maps to 0;
        /// Max(1, ...) avoids division by zero.
        /// </summary>
        internal Vector2 ScreenPoint(Vector2 screen)
        {
            return new Vector2(
                rectTransform.rect.xMin
                    + screen.x * rectTransform.rect.width / Mathf.Max(1, Screen.width),
                rectTransform.rect.yMin
                    + screen.y * rectTransform.rect.height / Mathf.Max(1, Screen.height));
        }
        private int PickScreen(Vector2 screen, Camera camera)
        {
            // Converting the raw screen point through a legacy UI camera can
            // place it outside the canvas; the rect-transform point is valid.
            return Pick(ScreenPoint(screen));
        }
        /// <summary>
        /// Reporting a hit only when a node is within range lets clicks elsewhere reach whatever UI
        /// lies below.
        /// </summary>
        public override bool Raycast(Vector2 screen, Camera camera)
        {
            return base.Raycast(screen, camera) && PickScreen(screen, camera) >= 0;
        }
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left)
                return;
            // Holding either Alt key cycles through overlapping nodes instead of picking the
            // nearest.
            int pick = Pick(ScreenPoint(e.position), Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
            if (pick >= 0)
                Select?.Invoke(pick);
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            foreach (Stroke line in _lines)
            {
                // UI meshes are limited to 65000 vertices; each stroke adds four, so stopping
                // above 64990 keeps the total under that limit.
                if (mesh.currentVertCount > 64990)
                    break;
                Vector2 delta = line.B - line.A;
                // Strokes shorter than about 0.03 units are skipped, since their direction cannot
                // be normalized reliably.
                if (delta.sqrMagnitude < 0.001f)
                    continue;
                // Half the width along the perpendicular. From (0,0) to (10,0) with width 2, the
                // corners are (0,-1), (0,1), (10,1) and (10,-1).
                Vector2 offset = new Vector2(-delta.y, delta.x).normalized
                    * line.Width * 0.5f;
                int first = mesh.currentVertCount;
                mesh.AddVert(line.A - offset, line.Color, Vector2.zero);
                mesh.AddVert(line.A + offset, line.Color, Vector2.zero);
                mesh.AddVert(line.B + offset, line.Color, Vector2.zero);
                mesh.AddVert(line.B - offset, line.Color, Vector2.zero);
                mesh.AddTriangle(first, first + 1, first + 2);
                mesh.AddTriangle(first, first + 2, first + 3);
            }
        }
    }
}
