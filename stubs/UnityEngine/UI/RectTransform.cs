// Stands in for UnityEngine.RectTransform and RectTransformUtility: a Transform whose rect comes from its
// anchors, pivot, sizeDelta and anchoredPosition inside the parent's rect (a root Canvas takes the screen
// size), and the screen/local point conversions the code uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _anchoredPosition;
        // The local position this rect last wrote; a different value means the code moved the
        // transform itself, and the anchored position follows that move.
        private Vector3 _applied;
        private bool _hasApplied;

        public Vector2 anchorMin { get { Sync(); return _anchorMin; } set { Sync(); _anchorMin = value; Changed(); } }
        public Vector2 anchorMax { get { Sync(); return _anchorMax; } set { Sync(); _anchorMax = value; Changed(); } }
        public Vector2 pivot { get { Sync(); return _pivot; } set { Sync(); _pivot = value; Changed(); } }
        public Vector2 sizeDelta { get { Sync(); return _sizeDelta; } set { Sync(); _sizeDelta = value; Changed(); } }
        public Vector2 anchoredPosition { get { Sync(); return _anchoredPosition; } set { Sync(); _anchoredPosition = value; Changed(); } }

        public Vector2 offsetMin
        {
            get { Sync(); return _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot); }
            set
            {
                Vector2 offset = value - offsetMin;
                _sizeDelta -= offset;
                _anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
                Changed();
            }
        }

        public Vector2 offsetMax
        {
            get { Sync(); return _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot); }
            set
            {
                Vector2 offset = value - offsetMax;
                _sizeDelta += offset;
                _anchoredPosition += Vector2.Scale(offset, _pivot);
                Changed();
            }
        }

        /// <summary>The rect in local space: its size from the parent's size and the anchors, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                // A finished Sync has just read the parent's size; reading it again would walk the parents twice a level.
                return LocalRect(Sync() ? SizeIn(_parentSize) : Size());
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Sync();
            int i = (int)axis;
            Vector2 delta = _sizeDelta;
            delta[i] = size - ParentSize()[i] * (_anchorMax[i] - _anchorMin[i]);
            _sizeDelta = delta;
            Changed();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        private Vector2 Size() => SizeIn(ParentSize());

        private Rect LocalRect(Vector2 size) => new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);

        private Vector2 SizeIn(Vector2 parent)
        {
            return new Vector2(parent.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, parent.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        private Vector2 ParentSize() => parent is RectTransform p ? p.rect.size : Vector2.zero;

        private void Place(Vector3 local) { localPosition = local; _applied = local; _hasApplied = true; }

        /// <summary>
        /// Brings the local position in line with the anchored position in the parent's current rect,
        /// first taking over any move the code made through the Transform itself. A root canvas first
        /// takes the screen's size. False when called again while syncing (nothing done then); true after syncing, with the
        /// parent's rect size it used in _parentSize.
        /// </summary>
        internal bool Sync() => Sync(null);

        // parentRect: the parent's rect when the caller has just brought the parent in place (a tree sync), else null.
        private bool Sync(Rect? parentRect)
        {
            if (_syncing) return false;
            _syncing = true;
            try
            {
                Vector3 local = localPosition;
                if (_hasApplied && local != _applied)
                {
                    _anchoredPosition += new Vector2(local.x - _applied.x, local.y - _applied.y);
                }
                Canvas canvas = GetComponent<Canvas>();
                if (canvas != null && canvas.enabled && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace)
                {
                    canvas.FitScreen(this, ref _anchorMin, ref _anchorMax, ref _pivot, ref _sizeDelta, ref _anchoredPosition);
                    _applied = localPosition; _hasApplied = true;
                    _parentSize = ParentSize();
                    return true;
                }
                Vector2 reference = Vector2.zero;
                _parentSize = Vector2.zero;
                if (parent is RectTransform p)
                {
                    Rect pr = parentRect ?? p.rect;
                    _parentSize = pr.size;
                    Vector2 anchor = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
                    reference = new Vector2(pr.xMin + pr.width * anchor.x, pr.yMin + pr.height * anchor.y);
                }
                Vector3 placed = new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, localPosition.z);
                if (placed != local) localPosition = placed;
                _applied = placed; _hasApplied = true;
                return true;
            }
            finally { _syncing = false; }
        }
        private bool _syncing;
        private Vector2 _parentSize;

        // A copy keeps the original's rect values: it is placed from them, wherever Instantiate put it.
        internal override void OnCloned() => _hasApplied = false;

        // A new parent places this rect in the parent's rect (keeping the anchored position, or the
        // world position when the move kept it).
        internal override void OnParentChanged() => SyncTree();

        // A changed rect moves this transform and, through their parent's rect, its child rects.
        private void Changed() => SyncTree();

        internal void SyncTree() => SyncTree(null);

        // Each rect is placed once: its children take the rect it has just got instead of walking up the parents again.
        private void SyncTree(Rect? parentRect)
        {
            Rect? own = Sync(parentRect) ? LocalRect(SizeIn(_parentSize)) : (Rect?)null;
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child) child.SyncTree(own);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen position of a world point: through the camera, or the point itself for an overlay canvas.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            if (rect == null) return false;
            rect.Sync();
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float distance)) return false;
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.rect.Contains(local);
        }

        /// <summary>The screen-space box around a rect's world corners.</summary>
        internal static Rect ScreenRect(RectTransform rect, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Vector2 min = WorldToScreenPoint(cam, corners[0]), max = min;
            for (int i = 1; i < 4; i++)
            {
                Vector2 p = WorldToScreenPoint(cam, corners[i]);
                min = Vector2.Min(min, p); max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
