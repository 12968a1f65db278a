// Stands in for UnityEngine.UI.ScrollRect: the wheel and drags move the content inside the viewport
// (kept inside it unless Unrestricted), the scrollbars follow and move it, and onValueChanged reports
// the normalized position. Inertia and the elastic spring are not simulated: an elastic rect settles
// at once.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar _horizontalScrollbar, _verticalScrollbar;
        private Vector2 _pointerStartLocalCursor, _contentStartPosition, _previousNormalized = new Vector2(float.NaN, float.NaN);
        private bool _dragging;

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public bool inertia = true;
        public float scrollSensitivity = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        /// <summary>
        /// Only its setter, StopMovement and OnInitializePotentialDrag change velocity here, and
        /// nothing moves the content by it. Unity updates it from drags and applies it for inertia
        /// in LateUpdate.
        /// </summary>
        public Vector2 velocity { get; set; }

        internal override void OnCloned() => onValueChanged = new ScrollRectEvent();

        // The scrollbars move the content (bound again on enable, as a copied scrollbar starts without listeners).
        protected override void OnEnable()
        {
            // There is no OnDisable here, so the scrollbars keep their listeners and still move
            // the content while this is disabled; Unity removes the listeners on disable.
            base.OnEnable();
            horizontalScrollbar = _horizontalScrollbar;
            verticalScrollbar = _verticalScrollbar;
        }

        public Scrollbar horizontalScrollbar
        {
            get => _horizontalScrollbar;
            set
            {
                if (_horizontalScrollbar != null) _horizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                _horizontalScrollbar = value;
                if (_horizontalScrollbar != null) _horizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
        }

        public Scrollbar verticalScrollbar
        {
            get => _verticalScrollbar;
            set
            {
                if (_verticalScrollbar != null) _verticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                _verticalScrollbar = value;
                if (_verticalScrollbar != null) _verticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        /// <summary>The content's rect in the viewport's local space, grown about the content's pivot to at least the
        /// view's size, as the engine does: content shorter than the view cannot scroll and stays where it is.</summary>
        private Bounds ContentBounds()
        {
            if (content == null) return new Bounds();
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            RectTransform view = viewRect;
            Vector3 first = view.InverseTransformPoint(corners[0]);
            var bounds = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 4; i++) bounds.Encapsulate(view.InverseTransformPoint(corners[i]));
            Vector3 size = bounds.size, center = bounds.center, viewSize = ViewBounds().size;
            for (int axis = 0; axis < 2; axis++)
                if (viewSize[axis] > size[axis])
                {
                    center[axis] -= (viewSize[axis] - size[axis]) * (content.pivot[axis] - 0.5f);
                    size[axis] = viewSize[axis];
                }
            return new Bounds(center, size);
        }

        private Bounds ViewBounds()
        {
            Rect r = viewRect.rect;
            return new Bounds(r.center, r.size);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        private void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        private float GetNormalizedPosition(int axis)
        {
            if (content == null) return 0f;
            Bounds c = ContentBounds(), v = ViewBounds();
            if (c.size[axis] <= v.size[axis] || Mathf.Approximately(c.size[axis], v.size[axis]))
                return v.min[axis] > c.min[axis] ? 1f : 0f;
            return (v.min[axis] - c.min[axis]) / (c.size[axis] - v.size[axis]);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            Bounds c = ContentBounds(), v = ViewBounds();
            float hidden = c.size[axis] - v.size[axis];
            float contentMin = v.min[axis] - value * hidden;
            float offset = contentMin - c.min[axis];
            if (Mathf.Abs(offset) <= 0.01f) return;
            Vector2 position = content.anchoredPosition;
            position[axis] += offset;
            content.anchoredPosition = position;
            UpdateScrollbars();
        }

        /// <summary>How far the content must move to stay inside the viewport after moving by delta.</summary>
        private Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted || content == null) return offset;
            Bounds c = ContentBounds(), v = ViewBounds();
            Vector2 min = c.min, max = c.max;
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 ? !horizontal : !vertical) continue;
                min[axis] += delta[axis]; max[axis] += delta[axis];
                float maxOffset = v.max[axis] - max[axis];
                float minOffset = v.min[axis] - min[axis];
                if (minOffset < -0.001f) offset[axis] = minOffset;
                else if (maxOffset > 0.001f) offset[axis] = maxOffset;
            }
            return offset;
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position != content.anchoredPosition) content.anchoredPosition = position;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            // A wheel's up is the content's down.
            delta.y *= -1f;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0f; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0f; }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType != MovementType.Unrestricted) position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateScrollbars();
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            velocity = Vector2.zero;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            _pointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out _pointerStartLocalCursor);
            _contentStartPosition = content.anchoredPosition;
            _dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out Vector2 localCursor)) return;
            Vector2 position = _contentStartPosition + (localCursor - _pointerStartLocalCursor);
            // An elastic rect is held at the view's edge while it is dragged here. Unity lets it
            // run past the edge by a rubber-band amount.
            position += CalculateOffset(position - content.anchoredPosition);
            SetContentAnchoredPosition(position);
            UpdateScrollbars();
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _dragging = false;
        }

        public virtual void StopMovement() => velocity = Vector2.zero;

        /// <summary>Keeps the content inside, the scrollbars in step and reports a changed position.</summary>
        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (!_dragging && movementType != MovementType.Unrestricted)
            {
                Vector2 offset = CalculateOffset(Vector2.zero);
                if (offset != Vector2.zero) SetContentAnchoredPosition(content.anchoredPosition + offset);
            }
            UpdateScrollbars();
            Vector2 normalized = normalizedPosition;
            // This fires only when the normalized position changes. Because the stored value
            // starts as NaN, it also fires on the first LateUpdate that has content. Unity fires
            // whenever the content position or either bounds change.
            if (normalized != _previousNormalized)
            {
                _previousNormalized = normalized;
                onValueChanged.Invoke(normalized);
            }
        }

        private void UpdateScrollbars()
        {
            if (content == null) return;
            Bounds c = ContentBounds(), v = ViewBounds();
            UpdateScrollbar(_horizontalScrollbar, horizontalScrollbarVisibility, c, v, 0);
            UpdateScrollbar(_verticalScrollbar, verticalScrollbarVisibility, c, v, 1);
        }

        private void UpdateScrollbar(Scrollbar bar, ScrollbarVisibility visibility, Bounds c, Bounds v, int axis)
        {
            if (bar == null) return;
            bar.size = c.size[axis] > 0f ? Mathf.Clamp01((v.size[axis] - Mathf.Abs(CalculateOffset(Vector2.zero)[axis])) / c.size[axis]) : 1f;
            // The value is set without notifying here. Unity assigns value, so the scrollbar's
            // other onValueChanged listeners hear the change too.
            bar.SetValueWithoutNotify(GetNormalizedPosition(axis));
            // An auto-hidden bar shows only while the content is larger than the view.
            if (visibility != ScrollbarVisibility.Permanent)
            {
                bool needed = c.size[axis] > v.size[axis] + 0.01f;
                if (bar.gameObject.activeSelf != needed) bar.gameObject.SetActive(needed);
            }
        }
    }
}
