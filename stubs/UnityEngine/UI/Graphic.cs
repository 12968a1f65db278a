// Stands in for UnityEngine.UI's Graphic, MaskableGraphic, VertexHelper, UIVertex, BaseMeshEffect,
// Shadow/Outline, Image, RawImage, Mask and RectMask2D. A graphic keeps its colour, material and
// raycast settings; a changed graphic builds its mesh (OnPopulateMesh, then its mesh effects) when the
// canvases update, and the mesh is kept, not drawn. Masks clip raycasts to their rect.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
        public Vector4 uv1;
        public Vector4 uv2;
        public Vector4 uv3;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f),
            color = new Color32(255, 255, 255, 255), uv0 = Vector4.zero, uv1 = Vector4.zero, uv2 = Vector4.zero, uv3 = Vector4.zero
        };
    }
}

namespace UnityEngine.UI
{
    /// <summary>The vertices and triangles of a graphic's mesh while it is built.</summary>
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _vertices.Count;

        public void Clear() { _vertices.Clear(); _indices.Clear(); }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            UIVertex v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            _vertices.Add(v);
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0f, 0f));

        public void AddVert(UIVertex v) => _vertices.Add(v);

        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => _vertices[i] = vertex;

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in _indices) stream.Add(_vertices[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            for (int i = 0; i + 2 < verts.Count; i += 3)
            {
                int start = currentVertCount;
                AddVert(verts[i]); AddVert(verts[i + 1]); AddVert(verts[i + 2]);
                AddTriangle(start, start + 1, start + 2);
            }
        }

        public void Dispose() => Clear();
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private Material _material;
        private bool _verticesDirty = true;
        private CanvasRenderer _canvasRenderer;

        private static Material _defaultMaterial;
        public static Material defaultGraphicMaterial => _defaultMaterial ??= new Material(Shader.Find("UI/Default"));

        public virtual Color color { get => _color; set { if (_color == value) return; _color = value; SetVerticesDirty(); } }
        public bool raycastTarget = true;
        public virtual Material material { get => _material != null ? _material : defaultMaterial; set { _material = value; SetMaterialDirty(); } }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Texture mainTexture => null;

        public RectTransform rectTransform
        {
            get
            {
                if (transform is RectTransform rect) return rect;
                return gameObject.AddComponent<RectTransform>();
            }
        }

        /// <summary>The nearest enabled canvas at or above this graphic.</summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (_canvasRenderer == null) _canvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return _canvasRenderer;
            }
        }

        /// <summary>Order among the graphics of its canvas, or -1 when it is not on one.</summary>
        public int depth
        {
            get
            {
                Canvas c = canvas;
                // Unity takes this from the CanvasRenderer as the last canvas render set it; this
                // stub counts active, enabled graphics in a depth-first walk from the root canvas,
                // so a graphic on the root gets 0 and one on its first child gets 1.
                if (c == null || !isActiveAndEnabled) return -1;
                int n = 0;
                return Number(c.rootCanvas.transform, ref n);
            }
        }

        private int Number(Transform node, ref int n)
        {
            if (!node.gameObject.activeInHierarchy) return -1;
            foreach (Graphic g in node.GetComponents<Graphic>())
            {
                if (!g.isActiveAndEnabled) continue;
                if (g == this) return n;
                n++;
            }
            for (int i = 0; i < node.childCount; i++)
            {
                int found = Number(node.GetChild(i), ref n);
                if (found >= 0) return found;
            }
            return -1;
        }

        /// <summary>The vertices of the last built mesh.</summary>
        internal int BuiltVertexCount { get; private set; }

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); SetLayoutDirty(); }
        public virtual void SetVerticesDirty() => _verticesDirty = true;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which queues the graphic for a material
        /// rebuild.
        /// </summary>
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which marks the layout for a rebuild.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetNativeSize() { }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Returns the rect unchanged, unlike Unity, which snaps it to pixels on a pixel-perfect
        /// screen-space canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        /// <summary>Builds the mesh: OnPopulateMesh, then each enabled mesh effect on the object.</summary>
        public virtual void Rebuild()
        {
            _verticesDirty = false;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (Component c in GetComponents<Component>())
                if (c is IMeshModifier modifier && (!(c is Behaviour b) || b.enabled)) modifier.ModifyMesh(vh);
            // Only the vertex count is kept here; Unity hands the built mesh to the
            // CanvasRenderer.
            BuiltVertexCount = vh.currentVertCount;
        }

        /// <summary>Rebuilds every changed graphic under a canvas root.</summary>
        internal static void RebuildDirty(Transform node)
        {
            if (!node.gameObject.activeInHierarchy) return;
            foreach (Graphic g in node.GetComponents<Graphic>())
            {
                if (!g.isActiveAndEnabled || !g._verticesDirty) continue;
                try { g.Rebuild(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            for (int i = 0; i < node.childCount; i++) RebuildDirty(node.GetChild(i));
        }

        /// <summary>
        /// Whether a click at a screen point may land here: canvas groups that block no raycasts and
        /// masks the point lies outside of turn it away, as far up as the nearest sorting canvas.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (Transform t = transform; t != null;)
            {
                bool keepGoing = true;
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is Canvas canvas && canvas.overrideSorting) keepGoing = false;
                    if (!(c is ICanvasRaycastFilter filter)) continue;
                    bool valid = true;
                    if (c is CanvasGroup group)
                    {
                        if (!group.enabled) continue;
                        if (!ignoreParentGroups && group.ignoreParentGroups) { ignoreParentGroups = true; valid = filter.IsRaycastLocationValid(sp, eventCamera); }
                        else if (!ignoreParentGroups) valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    }
                    else valid = filter.IsRaycastLocationValid(sp, eventCamera);
                    if (!valid) return false;
                }
                t = keepGoing ? t.parent : null;
            }
            return true;
        }

        /// <summary>
        /// Sets the colour at once, alpha included, and ignores duration, ignoreTimeScale and
        /// useAlpha; Unity fades the CanvasRenderer colour over the duration and leaves its alpha
        /// alone when useAlpha is false.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => canvasRenderer.SetColor(targetColor);
    }

    public abstract class MaskableGraphic : Graphic
    {
        /// <summary>
        /// Only stored in this stub; Unity's MaskableGraphic uses it to take part in stencil
        /// masking and RectMask2D clipping.
        /// </summary>
        public bool maskable = true;
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
        protected override void OnEnable() { base.OnEnable(); if (graphic != null) graphic.SetVerticesDirty(); }
        protected override void OnDisable() { if (graphic != null) graphic.SetVerticesDirty(); base.OnDisable(); }
    }

    /// <summary>Adds a copy of the mesh offset by effectDistance in effectColor, under the original.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            var output = new List<UIVertex>(stream.Count * 2);
            foreach (UIVertex v in stream) output.Add(Offset(v, effectDistance));
            output.AddRange(stream);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }

        protected UIVertex Offset(UIVertex v, Vector2 distance)
        {
            v.position += new Vector3(distance.x, distance.y, 0f);
            Color32 c = effectColor;
            if (useGraphicAlpha) c.a = (byte)(c.a * v.color.a / 255);
            v.color = c;
            return v;
        }
    }

    /// <summary>A shadow in four directions.</summary>
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive()) return;
            var stream = new List<UIVertex>();
            vh.GetUIVertexStream(stream);
            var output = new List<UIVertex>(stream.Count * 5);
            Vector2 d = effectDistance;
            foreach (Vector2 offset in new[] { d, new Vector2(d.x, -d.y), new Vector2(-d.x, d.y), -d })
                foreach (UIVertex v in stream) output.Add(Offset(v, offset));
            output.AddRange(stream);
            vh.Clear();
            vh.AddUIVertexTriangleStream(output);
        }
    }

    public class Image : MaskableGraphic, ICanvasRaycastFilter
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        private Sprite _sprite;
        public Sprite sprite { get => _sprite; set { _sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get => _override != null ? _override : _sprite; set { _override = value; SetAllDirty(); } }
        private Sprite _override;
        /// <summary>
        /// type and preserveAspect are only stored, so the mesh stays the base quad; Unity's Image
        /// builds simple, sliced, tiled or filled geometry from the sprite with them.
        /// </summary>
        public Type type = Type.Simple;
        public bool preserveAspect;

        /// <summary>
        /// With no sprite this gives null, unlike Unity, which falls back to the material's main
        /// texture or a white texture.
        /// </summary>
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;

        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            if (s == null) return;
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, s.rect.width);
            rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, s.rect.height);
        }

        // Without pixel data every point of the rect counts as hit.
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;
    }

    public class RawImage : MaskableGraphic
    {
        private Texture _texture;
        public Texture texture { get => _texture; set { _texture = value; SetAllDirty(); } }
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// With no texture this gives null, unlike Unity, which falls back to the material's main
        /// texture or a white texture.
        /// </summary>
        public override Texture mainTexture => _texture;
    }

    /// <summary>Clips its children (and raycasts) to the rect of its graphic.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
            => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    /// <summary>Clips its children (and raycasts) to its rect, less its padding.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public Vector4 padding;
        public Vector2Int softness;
        public RectTransform rectTransform => transform as RectTransform;
        public Rect canvasRect => rectTransform.rect;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, sp, eventCamera, out Vector2 local)) return false;
            Rect r = rectTransform.rect;
            return local.x >= r.xMin + padding.x && local.y >= r.yMin + padding.y && local.x <= r.xMax - padding.z && local.y <= r.yMax - padding.w;
        }
    }
}
