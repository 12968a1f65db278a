/*
 * Builds flat-colored triangle lists for a round gauge on a 260 × 280 canvas whose y grows
 * downward. The dial spans 270 degrees, running clockwise on screen from lower left to lower
 * right. Layers are drawn in order: a dark disc with a dim rim arc and a red zone from the
 * redline, a progress arc, tick marks, and a pointer. DriveGaugeMesh caches the background and
 * ticks, rebuilding them only when the redline or gauge mode changes. It rebuilds the progress arc
 * and pointer on every call and keeps the same layer order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace QUADENIA.MELVERIO {
internal struct DriveGaugeTriangle
{
    public Vector2 A, B, C;
    public Color32 Color;
    internal DriveGaugeTriangle(Vector2 a, Vector2 b, Vector2 c, Color32 color)
    {
        A = a; B = b; C = c; Color = color;
    }
}

internal static class DriveGaugeGeometry
{
    internal const float Width = 260f, Height = 280f, CenterX = 130f, CenterY = 124f;
    internal const float SpeedMaximum = 240f;
    internal static readonly Color32 Ink = new Color32(248, 249, 252, 245);
    internal static readonly Color32 Dim = new Color32(220, 225, 233, 110);
    internal static readonly Color32 Red = new Color32(255, 65, 79, 255);

    internal static Vector2 Point(float x, float y, float radius, double fraction)
    {
        // Fraction 0 maps to 135 degrees, 0.5 to 270 degrees (the top when y points down), and 1
        // to 405 degrees.
        double angle = (135.0 + 270.0 * fraction) * Math.PI / 180.0;
        return new Vector2(x + (float)Math.Cos(angle) * radius, y + (float)Math.Sin(angle) * radius);
    }
    internal static float RpmMaximum(float redline)
    {
        // Rounds the redline up to whole thousands plus one thousand, with a floor of 4000. For
        // example, 6500 gives ceil(7.5) = 8, so 8000, and 3000 gives 4000.
        return Math.Max(4000f, (float)Math.Ceiling(redline / 1000f + 1f) * 1000f);
    }
    internal static void Build(List<DriveGaugeTriangle> mesh, float value, float redline, bool tachometer)
    {
        mesh.Clear();
        BuildBackground(mesh, redline, tachometer);
        BuildProgress(mesh, value, redline, tachometer);
        BuildTicks(mesh, redline, tachometer);
        BuildPointer(mesh, value, redline, tachometer);
    }
    internal static void BuildBackground(List<DriveGaugeTriangle> mesh, float redline, bool tachometer)
    {
        float maximum = tachometer ? RpmMaximum(redline) : SpeedMaximum;
        Disc(mesh, 112f, new Color32(5, 8, 13, 75));
        Arc(mesh, 110f, 1f, 0f, 1f, Dim);
        // The red zone runs from the redline's fraction of the scale to the end of the dial.
        if (tachometer) Arc(mesh, 110f, 3f, redline / maximum, 1f, Red);
    }
    internal static void BuildProgress(List<DriveGaugeTriangle> mesh, float value, float redline, bool tachometer)
    {
        float maximum = tachometer ? RpmMaximum(redline) : SpeedMaximum;
        // Uses the absolute value, so negative readings display as positive, clamped to a full
        // dial.
        float displayed = Math.Max(0f, Math.Min(1f, Math.Abs(value) / maximum));
        // The progress arc turns red from 94% of the redline on the tachometer.
        if (displayed > 0f) Arc(mesh, 115f, 2f, 0f, displayed, tachometer && value >= redline * 0.94f ? Red : Ink);
    }
    internal static void BuildTicks(List<DriveGaugeTriangle> mesh, float redline, bool tachometer)
    {
        float maximum = tachometer ? RpmMaximum(redline) : SpeedMaximum;
        // There is one major tick per 1000 on the tachometer, or 12 on the speed dial, each split
        // into five. The loop includes both ends, so it draws count + 1 marks.
        int labels = tachometer ? (int)(maximum / 1000f) : 12;
        int count = labels * 5;
        for (int index = 0; index <= count; index++) {
            float fraction = index / (float)count;
            bool major = index % 5 == 0;
            // Major ticks run from radius 105 in to 94 at width 2. Minor ticks stop at 100 at
            // width 1. Tachometer ticks at or past the redline are red.
            Line(mesh, Point(CenterX, CenterY, 105f, fraction), Point(CenterX, CenterY, major ? 94f : 100f, fraction), major ? 2f : 1f,
                tachometer && fraction >= redline / maximum ? Red : major ? Ink : Dim);
        }
    }
    internal static void BuildPointer(List<DriveGaugeTriangle> mesh, float value, float redline, bool tachometer)
    {
        float maximum = tachometer ? RpmMaximum(redline) : SpeedMaximum;
        float displayed = Math.Max(0f, Math.Min(1f, Math.Abs(value) / maximum));
        // The pointer tip sits at radius 109 and its base at 90, spread ±0.012 of the dial (about
        // 3.2 degrees).
        mesh.Add(new DriveGaugeTriangle(Point(CenterX, CenterY, 109f, displayed),
            Point(CenterX, CenterY, 90f, displayed - 0.012), Point(CenterX, CenterY, 90f, displayed + 0.012),
            tachometer ? Red : Ink));
    }
    private static void Disc(List<DriveGaugeTriangle> m, float radius, Color32 color)
    {
        Vector2 center = new Vector2(CenterX, CenterY), previous = new Vector2(CenterX + radius, CenterY);
        // The disc is a 72-segment fan around the centre, closing back on the starting point at
        // index 72.
        for (int index = 1; index <= 72; index++) {
            double angle = index * Math.PI * 2.0 / 72.0;
            Vector2 current = new Vector2(CenterX + (float)Math.Cos(angle) * radius, CenterY + (float)Math.Sin(angle) * radius);
            m.Add(new DriveGaugeTriangle(center, previous, current, color)); previous = current;
        }
    }
    private static void Arc(List<DriveGaugeTriangle> m, float radius, float width, float from, float to, Color32 color)
    {
        // Uses about 100 segments per full dial sweep and at least one. An empty span yields one
        // zero-length segment, which Line drops.
        int count = Math.Max(1, (int)Math.Ceiling((to - from) * 100f));
        Vector2 previous = Point(CenterX, CenterY, radius, from);
        for (int index = 1; index <= count; index++) {
            Vector2 current = Point(CenterX, CenterY, radius, from + (to - from) * index / count);
            Line(m, previous, current, width, color); previous = current;
        }
    }
    private static void Line(List<DriveGaugeTriangle> m, Vector2 a, Vector2 b, float width, Color32 color)
    {
        Vector2 delta = b - a; float length = (float)Math.Sqrt(delta.x * delta.x + delta.y * delta.y);
        // Degenerate segments under 0.001 long add no triangles.
        if (length < 0.001) return;
        // The perpendicular is scaled to half the width, and the two triangles form a quad centred
        // on the segment.
        Vector2 normal = new Vector2(-delta.y, delta.x) * (width * 0.5f / length);
        m.Add(new DriveGaugeTriangle(a - normal, a + normal, b + normal, color));
        m.Add(new DriveGaugeTriangle(a - normal, b + normal, b - normal, color));
    }
}

internal sealed class DriveGaugeMesh
{
    internal readonly List<DriveGaugeTriangle> Triangles = new List<DriveGaugeTriangle>(800);
    private readonly List<DriveGaugeTriangle> _background = new List<DriveGaugeTriangle>(360);
    private readonly List<DriveGaugeTriangle> _ticks = new List<DriveGaugeTriangle>(180);
    private bool _ready;
    private bool _tachometer;
    private float _redline;

    internal void Build(float value, float redline, bool tachometer)
    {
        // Recomputes the cached layers only on the first call or when the redline or mode changes.
        if (!_ready || _redline != redline || _tachometer != tachometer) {
            _background.Clear();
            _ticks.Clear();
            DriveGaugeGeometry.BuildBackground(_background, redline, tachometer);
            DriveGaugeGeometry.BuildTicks(_ticks, redline, tachometer);
            _redline = redline;
            _tachometer = tachometer;
            _ready = true;
        }
        // The order of these steps sets the draw order: the background, then progress, with the
        // ticks drawn over the progress and the pointer on top.
        Triangles.Clear();
        Triangles.AddRange(_background);
        DriveGaugeGeometry.BuildProgress(Triangles, value, redline, tachometer);
        Triangles.AddRange(_ticks);
        DriveGaugeGeometry.BuildPointer(Triangles, value, redline, tachometer);
    }
}
}
