/*
 * Draws a wireframe preview of a vehicle hull, an optional obstacle collider and tire capsules
 * with a pool of child LineRenderers. Draw lays the pool out in a fixed order: hull lines first,
 * then one obstacle line, then 28 lines per wheel. Lines are created on demand and never removed,
 * so any surplus lines are disabled instead. Hide disables every line, and the shared material is
 * created on the first Draw and destroyed with the component.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO;

internal sealed class DriveHitboxView : MonoBehaviour
{
    private Material _material;
    private readonly List<LineRenderer> _lines = new();
    private readonly List<Vector3[]> _facePoints = new();
    /// <summary>
    /// Corner indices whose bits 0, 1 and 2 select +x, +y and +z; these 16 points trace all 12 box
    /// edges as one polyline, retracing 1-5, 3-7 and 2-6.
    /// </summary>
    private static readonly int[] Order = { 0, 1, 3, 2, 0, 4, 5, 1, 5, 7, 3, 7, 6, 2, 6, 4 };
    private readonly Vector3[] _points = new Vector3[16];
    private const int TireOutlines = 4, TireSegments = 16;
    /// <summary>
    /// 35 points: two 17-point half circles plus a closing point for side outlines, or one full
    /// ring for flat outlines.
    /// </summary>
    private readonly Vector3[] _tirePoints = new Vector3[2 * TireSegments + 3];
    internal void Draw(DriveHullPart[] hull, Vector3 position, Quaternion rotation, Collider obstacle, DriveWheel[] wheels = null, float steering = 0)
    {
        // If neither shader exists, nothing is drawn. ZWrite off and ZTest Always keep the lines
        // visible through geometry.
        if (_material == null)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            _material = new Material(shader) { name = "Drive hitbox preview" };
            _material.SetInt("_ZWrite", 0);
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
        int obstacleLine = 0;
        // There is one line per convex face, or one line per part without convex data. For
        // example, a 6-face convex plus one box part gives obstacleLine 7, and the tire lines
        // start at 8.
        foreach (DriveHullPart part in hull) obstacleLine += part.Convex?.Faces.Length ?? 1;
        int count = obstacleLine + 1;
        const int tireOutlines = 4;
        int tireStart = count, tireCount = 28;
        // For each wheel, the line ordinal divided by 4 picks the capsule index passed to Capsule
        // (0 to 6), and the remainder picks which of TireOutline's four outlines is drawn. For
        // example, ordinal 30 gives wheel 1, capsule 0 and outline 2.
        count = tireStart + (wheels == null ? 0 : wheels.Length * tireCount);
        while (_lines.Count < count)
        {
            GameObject child = new GameObject("Vehicle collision volume " + _lines.Count);
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>(); line.sharedMaterial = _material;
            line.useWorldSpace = true; line.widthMultiplier = .009f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            // _facePoints stays parallel to _lines, and its null slots are filled lazily.
            _lines.Add(line); _facePoints.Add(null);
        }
        for (int l = 0; l < _lines.Count; l++)
        {
            // The obstacle line is disabled when no obstacle is given.
            LineRenderer line = _lines[l]; line.enabled = l < count && (l != obstacleLine || obstacle != null);
            if (!line.enabled) continue;
            if (l >= tireStart)
            {
                int ordinal = l - tireStart;
                int wheelIndex = ordinal / tireCount, outline = ordinal % tireCount / tireOutlines, segment = ordinal % tireOutlines;
                DriveWheel wheel = wheels[wheelIndex];
                DriveTireCapsule shape = DriveWheelCollision.Capsule(wheel.Radius, wheel.Width, outline);
                // Only wheels 0 and 1 are steered. The hub is raised by Compression in vehicle
                // space.
                Quaternion tireOrientation = rotation * DriveMath.Turn(Vector3.up * (wheelIndex < 2 ? steering : 0));
                Vector3 tireCenter = position + rotation * (wheel.Center + Vector3.up * wheel.Compression);
                TireOutline(shape, segment, tireCenter, tireOrientation);
                line.startColor = line.endColor = new Color(.3f, .7f, 1); line.positionCount = _tirePoints.Length;
                line.SetPositions(_tirePoints); continue;
            }
            line.startColor = line.endColor = l == obstacleLine ? new Color(1, .55f, .15f) : new Color(.3f, 1, .6f);
            Vector3 center, half; Quaternion orientation;
            if (l < obstacleLine)
            {
                int faceIndex = l, partIndex = 0;
                // Subtracts each part's line count to map the global line index to a part and a
                // local face.
                while (faceIndex >= (hull[partIndex].Convex?.Faces.Length ?? 1)) { faceIndex -= hull[partIndex].Convex?.Faces.Length ?? 1; partIndex++; }
                DriveHullPart p = hull[partIndex];
                if (p.Convex != null)
                {
                    int[] face = p.Convex.Faces[faceIndex];
                    if (line.positionCount != face.Length + 1) line.positionCount = face.Length + 1;
                    Vector3[] points = _facePoints[l];
                    if (points == null || points.Length != face.Length + 1) _facePoints[l] = points = new Vector3[face.Length + 1];
                    // Wrapping with i % face.Length repeats the first vertex, which closes the
                    // polygon.
                    for (int i = 0; i <= face.Length; i++) points[i] = position + rotation * p.Convex.Vertices[face[i % face.Length]];
                    line.SetPositions(points); continue;
                }
                // A part without convex data is drawn as a box from Center and Half, rotated with
                // the vehicle.
                center = position + rotation * p.Center; half = p.Half; orientation = rotation;
            }
            else if (obstacle is BoxCollider box)
            {
                center = box.transform.TransformPoint(box.center);
                half = Vector3.Scale(box.size * .5f, box.transform.lossyScale);
                orientation = box.transform.rotation;
            }
            else
            {
                // Other collider types are drawn as their world-axis-aligned bounds.
                center = obstacle.bounds.center; half = obstacle.bounds.extents; orientation = Quaternion.identity;
            }
            for (int i = 0; i < 16; i++)
            {
                int o = Order[i];
                _points[i] = center + orientation * new Vector3((o & 1) == 0 ? -half.x : half.x, (o & 2) == 0 ? -half.y : half.y, (o & 4) == 0 ? -half.z : half.z);
            }
            if (line.positionCount != 16) line.positionCount = 16;
            line.SetPositions(_points);
        }
    }
    /// <summary>
    /// Outlines 0 and 1 draw a stadium in the tire's forward-up or right-up plane: points 0 to 16
    /// arc half a turn around B, points 17 to 33 arc the other half around A, and the last point
    /// returns to the first. Outlines 2 and 3 draw a full horizontal ring around B or A.
    /// </summary>
    private void TireOutline(DriveTireCapsule shape, int outline, Vector3 hub, Quaternion rotation)
    {
        for (int i = 0; i < _tirePoints.Length; i++)
        {
            Vector3 q;
            if (outline < 2)
            {
                if (i == _tirePoints.Length - 1) { _tirePoints[i] = _tirePoints[0]; continue; }
                bool lower = i <= TireSegments;
                float angle = i % (TireSegments + 1) / (float)TireSegments * Mathf.PI + (lower ? 0 : Mathf.PI);
                Vector3 side = outline == 0 ? Vector3.forward : Vector3.right;
                q = (lower ? shape.B : shape.A) + (Vector3.up * Mathf.Sin(angle) + side * Mathf.Cos(angle)) * shape.Radius;
            }
            else
            {
                float angle = i / (float)(_tirePoints.Length - 1) * Mathf.PI * 2;
                q = (outline == 2 ? shape.B : shape.A) + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * shape.Radius;
            }
            _tirePoints[i] = hub + rotation * q;
        }
    }
    internal void Hide()
    {
        foreach (LineRenderer line in _lines) if (line != null) line.enabled = false;
    }
    private void OnDestroy() { if (_material != null) Destroy(_material); }
}
