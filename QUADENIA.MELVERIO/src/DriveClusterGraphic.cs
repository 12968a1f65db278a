/*
 * A Unity UI graphic that draws a speedometer or tachometer. Set stores the value and redline and
 * marks the vertices dirty only on a visible change. OnPopulateMesh then builds the gauge
 * triangles and copies each one into the vertex helper.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO {
internal sealed class DriveClusterGraphic : MaskableGraphic
{
    private readonly DriveGaugeMesh _mesh = new DriveGaugeMesh();
    private float _value;
    private float _redline;
    internal bool Tachometer;

    internal void Set(float value, float redline)
    {
        // Value changes under 0.01 with the same redline skip the mesh rebuild.
        if (Math.Abs(value - _value) < 0.01 && redline == _redline) return;
        _value = value;
        _redline = redline;
        SetVerticesDirty();
    }
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // A redline of zero or less falls back to 8000.
        _mesh.Build(_value, _redline > 0f ? _redline : 8000f, Tachometer);
        Rect rect = rectTransform.rect;
        foreach (DriveGaugeTriangle triangle in _mesh.Triangles) {
            DriveGaugeTriangle t = triangle;
            int start = vh.currentVertCount;
            // Gauge coordinates grow downward from the top-left, so x is offset from rect.xMin and
            // y is subtracted from rect.yMax.
            vh.AddVert(new Vector2(rect.xMin + t.A.x, rect.yMax - t.A.y), t.Color, Vector2.zero);
            vh.AddVert(new Vector2(rect.xMin + t.B.x, rect.yMax - t.B.y), t.Color, Vector2.zero);
            vh.AddVert(new Vector2(rect.xMin + t.C.x, rect.yMax - t.C.y), t.Color, Vector2.zero);
            vh.AddTriangle(start, start + 1, start + 2);
        }
    }
}
}
