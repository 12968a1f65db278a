// Stands in for UnityEngine.UI.AspectRatioFitter: keeps its rect at the aspect ratio set, sized from
// its parent (fit inside or cover it) or from its own width or height, as the engine's fitter does.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        private AspectMode _aspectMode = AspectMode.None;
        private float _aspectRatio = 1f;

        public AspectMode aspectMode { get => _aspectMode; set { _aspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => _aspectRatio; set { _aspectRatio = value; UpdateRect(); } }

        protected override void OnEnable() { base.OnEnable(); UpdateRect(); }

        // The parent's size can change at any time (a screen resize); the rect follows each frame.
        protected virtual void Update() => UpdateRect();

        private void UpdateRect()
        {
            if (!IsActive() || !(transform is RectTransform rect) || _aspectRatio <= 0f) return;
            Rect r = rect.rect;
            switch (_aspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.width / _aspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.height * _aspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    Vector2 parent = rect.parent is RectTransform p ? p.rect.size : Vector2.zero;
                    if (parent.x <= 0f || parent.y <= 0f) return;
                    // Fit: the largest rect inside the parent; envelope: the smallest covering it.
                    bool byWidth = parent.y * _aspectRatio < parent.x;
                    if (_aspectMode == AspectMode.EnvelopeParent) byWidth = !byWidth;
                    Vector2 size = byWidth ? new Vector2(parent.y * _aspectRatio, parent.y) : new Vector2(parent.x, parent.x / _aspectRatio);
                    Vector2 delta = size - parent;
                    if (rect.anchorMin != Vector2.zero) rect.anchorMin = Vector2.zero;
                    if (rect.anchorMax != Vector2.one) rect.anchorMax = Vector2.one;
                    if (rect.anchoredPosition != Vector2.zero) rect.anchoredPosition = Vector2.zero;
                    if (rect.sizeDelta != delta) rect.sizeDelta = delta;
                    break;
            }
        }
    }
}
