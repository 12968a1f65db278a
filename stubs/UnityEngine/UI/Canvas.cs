// Stands in for the engine's Canvas, CanvasGroup, CanvasRenderer and RenderMode, and for
// UnityEngine.UI.CanvasScaler and GraphicRaycaster: a root canvas spans the screen (scaled by its
// CanvasScaler), and its raycaster finds the graphics under a screen point. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public interface ICanvasRaycastFilter { bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera); }

    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> Live = new List<Canvas>();
        private static int _nextRenderOrder;
        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private int _sortingOrder;
        private float _scaleFactor = 1f;
        private int _renderOrder;

        // The engine brings the canvases up to date after LateUpdate every frame.
        static Canvas() { StandIn.Engine.WillRenderCanvases += () => ForceUpdateCanvases(); }

        public Canvas() { _renderOrder = _nextRenderOrder++; Live.Add(this); }

        // A copy draws after the canvases made before it.
        internal override void OnCloned() => _renderOrder = _nextRenderOrder++;

        public RenderMode renderMode { get => isRootCanvas ? _renderMode : rootCanvas.renderMode; set => _renderMode = value; }
        public bool overrideSorting;
        public int sortingOrder { get => isRootCanvas || overrideSorting ? _sortingOrder : parentCanvas.sortingOrder; set => _sortingOrder = value; }
        public Camera worldCamera;
        public float scaleFactor { get => isRootCanvas ? _scaleFactor : rootCanvas.scaleFactor; set => _scaleFactor = Mathf.Max(0.0001f, value); }
        public int renderOrder => rootCanvas._renderOrder;

        /// <summary>The nearest enabled canvas above this one, or null.</summary>
        internal Canvas parentCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public bool isRootCanvas => parentCanvas == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = parentCanvas; c != null; c = c.parentCanvas) root = c;
                return root;
            }
        }

        /// <summary>The screen size in pixels.</summary>
        internal static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        /// <summary>A root screen-space canvas covers the screen: its rect is the screen size over the scale factor.</summary>
        internal void FitScreen(RectTransform rect, ref Vector2 anchorMin, ref Vector2 anchorMax, ref Vector2 pivot, ref Vector2 sizeDelta, ref Vector2 anchoredPosition)
        {
            CanvasScaler scaler = GetComponent<CanvasScaler>();
            if (scaler != null && scaler.enabled) scaler.Handle();
            Vector2 screen = ScreenSize;
            anchorMin = Vector2.zero; anchorMax = Vector2.zero; pivot = new Vector2(0.5f, 0.5f);
            sizeDelta = screen / _scaleFactor;
            rect.position = new Vector3(screen.x * 0.5f, screen.y * 0.5f, 0f);
            rect.rotation = Quaternion.identity;
            rect.localScale = new Vector3(_scaleFactor, _scaleFactor, _scaleFactor);
            Vector3 local = rect.localPosition;
            anchoredPosition = new Vector2(local.x, local.y);
        }

        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        /// <summary>Brings every rect in place and rebuilds the changed graphics, as the engine does before it draws.</summary>
        public static void ForceUpdateCanvases()
        {
            try { willRenderCanvases?.Invoke(); }
            catch (System.Exception e) { Debug.LogException(e); }
            foreach (Canvas canvas in Live.ToArray())
            {
                if (canvas == null) { Live.Remove(canvas); continue; }
                if (!canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                if (canvas.transform is RectTransform rect) rect.SyncTree();
                Graphic.RebuildDirty(canvas.transform);
            }
        }

        /// <summary>Root canvases, the topmost first.</summary>
        internal static List<Canvas> Roots()
        {
            var roots = new List<Canvas>();
            foreach (Canvas c in Live) if (c != null && c.isActiveAndEnabled && c.isRootCanvas) roots.Add(c);
            roots.Sort((a, b) => a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b._renderOrder.CompareTo(a._renderOrder));
            return roots;
        }
    }

    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;

        /// <summary>Whether the groups above a transform let its controls be used.</summary>
        internal static bool AllowsInteraction(Transform from)
        {
            for (Transform t = from; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }

        /// <summary>The product of the group alphas above a transform.</summary>
        internal static float Alpha(Transform from)
        {
            float alpha = 1f;
            for (Transform t = from; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    alpha *= g.alpha;
                    if (g.ignoreParentGroups) return alpha;
                }
            }
            return alpha;
        }
    }

    /// <summary>Keeps the colour and alpha a graphic would be drawn with.</summary>
    public sealed class CanvasRenderer : Component
    {
        private Color _color = Color.white;
        public bool cull;
        public void SetColor(Color color) => _color = color;
        public Color GetColor() => _color;
        public void SetAlpha(float alpha) => _color.a = alpha;
        public float GetAlpha() => _color.a;
        public void Clear() { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Sets the canvas scale factor from the screen size, as the engine's scaler does.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight;
        public float scaleFactor = 1f;

        protected virtual void Update() => Handle();

        protected internal virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            if (canvas.renderMode == RenderMode.WorldSpace) { canvas.scaleFactor = 1f; return; }
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    Vector2 screen = Canvas.ScreenSize;
                    float scale;
                    if (screenMatchMode == ScreenMatchMode.Expand)
                        scale = Mathf.Min(screen.x / referenceResolution.x, screen.y / referenceResolution.y);
                    else if (screenMatchMode == ScreenMatchMode.Shrink)
                        scale = Mathf.Max(screen.x / referenceResolution.x, screen.y / referenceResolution.y);
                    else
                    {
                        // Matches width, height or a blend of them on a log scale.
                        float logWidth = Mathf.Log(screen.x / referenceResolution.x, 2f);
                        float logHeight = Mathf.Log(screen.y / referenceResolution.y, 2f);
                        scale = Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
                    }
                    canvas.scaleFactor = scale;
                    break;
                default:
                    // A constant size (the physical size, without a known screen DPI, too) keeps the scale factor set.
                    canvas.scaleFactor = scaleFactor;
                    break;
            }
        }
    }

    /// <summary>Finds the graphics of its canvas under a screen point, the topmost first once sorted.</summary>
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.renderOrder : base.renderOrderPriority;

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas own = canvas;
            if (own == null || !own.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            int depth = 0;
            Walk(own.rootCanvas.transform, own, cam, eventData.position, ref depth, resultAppendList);
        }

        // Graphics are numbered in hierarchy order, so a later sibling lies above an earlier one.
        private void Walk(Transform node, Canvas own, Camera cam, Vector2 position, ref int depth, List<RaycastResult> results)
        {
            if (!node.gameObject.activeInHierarchy) return;
            foreach (Graphic g in node.GetComponents<Graphic>())
            {
                if (!g.isActiveAndEnabled) continue;
                depth++;
                if (!g.raycastTarget || g.canvas != own || g.canvasRenderer.cull) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, position, cam)) continue;
                if (!g.Raycast(position, cam)) continue;
                results.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = 0f, index = results.Count, depth = depth,
                    sortingOrder = own.sortingOrder, screenPosition = position, worldPosition = g.rectTransform.position
                });
            }
            for (int i = 0; i < node.childCount; i++) Walk(node.GetChild(i), own, cam, position, ref depth, results);
        }
    }
}
