/*
 * Builds a clipped, scrollable region under a parent RectTransform and moves existing controls
 * into it without shifting them on screen. The constructor creates Root, a masked viewport, a
 * scroll content sized to the design size and a Content holder for the controls, then calls
 * Layout. Layout decides which thin scrollbars are needed and sizes everything to match, and can
 * be called again when the region changes. All rects are top-left anchored through Place, so x and
 * y count right and down from the parent's top-left corner. SPTVFXOverflowScroll turns vertical
 * wheel input into horizontal scrolling for horizontal-only regions, and SPTVFXUIStyle holds
 * shared styling helpers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    internal sealed class SPTVFXUIOverflow
    {
        internal readonly RectTransform Root;
        internal readonly RectTransform Content;
        internal readonly SPTVFXOverflowScroll Scroll;
        private readonly RectTransform _viewport, _scrollContent, _horizontal, _vertical;
        /// <summary>
        /// When true, Content is shifted by minus region.x and minus region.y and grown by the same
        /// amounts, so controls positioned in the parent's coordinate space keep their place
        /// relative to the region.
        /// </summary>
        private readonly bool _parentCoordinates;
        private readonly Vector2 _design;

        internal SPTVFXUIOverflow(RectTransform parent, string name, Rect region, IEnumerable<RectTransform> children,
            Vector2 design, bool horizontal, bool vertical, bool parentCoordinates = false)
        {
            _design = design;
            _parentCoordinates = parentCoordinates;
            Root = Rect(parent, name, region.x, region.y, region.width, region.height);
            // A clear Image that is a raycast target gives Root a hit area, so pointer raycasts
            // land on it even over gaps between controls and the scroll component added to Root
            // can receive wheel events there.
            var mask = Root.gameObject.AddComponent<Image>(); mask.color = Color.clear; mask.raycastTarget = true;
            _viewport = Rect(Root, "Viewport", 0, 0, region.width, region.height);
            // RectMask2D clips everything under the viewport to its bounds, which is what hides
            // the overflowing part of the content.
            _viewport.gameObject.AddComponent<RectMask2D>();
            _scrollContent = Rect(_viewport, "Scroll content", 0, 0, design.x, design.y);
            // Example: region (40, 20, 300, 200), design (500, 400) and parentCoordinates true put
            // Content at (-40, -20) with size 540 x 420, so a child at parent position (40, 20)
            // appears at the viewport's top-left corner.
            Content = Rect(_scrollContent, "Controls",
                parentCoordinates ? -region.x : 0, parentCoordinates ? -region.y : 0,
                design.x + (parentCoordinates ? region.x : 0), design.y + (parentCoordinates ? region.y : 0));
            // Forces a layout pass so the rect sizes and world positions read below are current
            // before reparenting.
            Canvas.ForceUpdateCanvases();
            foreach (var child in children)
            {
                // Size and world position are captured before SetParent because the new parent's
                // top-left anchoring can change the rect's size for stretched anchors. Both are
                // reapplied afterwards so each control looks unchanged.
                var size = child.rect.size; var world = child.position;
                child.SetParent(Content, true);
                child.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size.x);
                child.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size.y);
                child.position = world;
            }
            Scroll = Root.gameObject.AddComponent<SPTVFXOverflowScroll>();
            Scroll.viewport = _viewport; Scroll.content = _scrollContent;
            // With inertia off and Clamped movement, scrolling stops exactly at the content edges
            // with no elastic overshoot.
            Scroll.horizontal = horizontal; Scroll.vertical = vertical; Scroll.inertia = false;
            Scroll.scrollSensitivity = 32f; Scroll.movementType = ScrollRect.MovementType.Clamped;
            Scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            Scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // A bar is created only for an enabled axis, so _horizontal or _vertical stays null
            // otherwise, and Layout checks for that.
            if (horizontal) { _horizontal = Bar(Root, false); Scroll.horizontalScrollbar = _horizontal.GetComponent<Scrollbar>(); }
            if (vertical) { _vertical = Bar(Root, true); Scroll.verticalScrollbar = _vertical.GetComponent<Scrollbar>(); }
            // Layout runs last because it reads Scroll and the bars created above.
            Layout(region, design);
        }

        /// <summary>
        /// A bar is needed when the design size exceeds the region by more than 0.5. A visible bar
        /// takes 10 px of width (vertical) or 8 px of height (horizontal), so the other axis is
        /// also switched on when it is within 10 px of overflowing. Example: region 300 x 200,
        /// design 295 x 250, both axes enabled: v is true since 250 &gt; 200.5, h starts false
        /// since 295 &lt;= 300.5, then 295 &gt; 290 makes h true, and the viewport becomes 290 x
        /// 192.
        /// </summary>
        internal void Layout(Rect region, Vector2? design = null)
        {
            var d = design ?? _design;
            bool h = Scroll.horizontal && d.x > region.width + 0.5f;
            bool v = Scroll.vertical && d.y > region.height + 0.5f;
            if (v && Scroll.horizontal && d.x > region.width - 10f) h = true;
            if (h && Scroll.vertical && d.y > region.height - 10f) v = true;
            Place(Root, region);
            Place(_viewport, new Rect(0, 0, region.width - (v ? 10 : 0), region.height - (h ? 8 : 0)));
            // The scroll content is never smaller than the viewport, so a small design leaves no
            // scroll range under Clamped movement.
            _scrollContent.sizeDelta = new Vector2(Mathf.Max(d.x, _viewport.rect.width), Mathf.Max(d.y, _viewport.rect.height));
            Place(Content, new Rect(_parentCoordinates ? -region.x : 0, _parentCoordinates ? -region.y : 0,
                _scrollContent.rect.width + (_parentCoordinates ? region.x : 0), _scrollContent.rect.height + (_parentCoordinates ? region.y : 0)));
            // The horizontal bar is 7 px tall along the bottom edge and is shortened by 10 px when
            // the vertical bar also shows, so the two do not overlap.
            if (_horizontal != null) { _horizontal.gameObject.SetActive(h); Place(_horizontal, new Rect(0, region.height - 7, region.width - (v ? 10 : 0), 7)); }
            if (_vertical != null) { _vertical.gameObject.SetActive(v); Place(_vertical, new Rect(region.width - 8, 0, 8, region.height - (h ? 8 : 0))); }
            // Hidden axes are reset to the start, left for horizontal (0) and top for vertical
            // (1), so content is not left scrolled after the region grows.
            if (!h) Scroll.horizontalNormalizedPosition = 0;
            if (!v) Scroll.verticalNormalizedPosition = 1;
        }

        internal static RectTransform Rect(Transform parent, string name, float x, float y, float w, float h)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false to SetParent keeps the local values, so Place sets the position
            // relative to the new parent.
            rect.SetParent(parent, false); Place(rect, new Rect(x, y, w, h));
            return rect;
        }

        /// <summary>
        /// Pivot and both anchors sit at the top-left (0, 1), so anchoredPosition is the rect's
        /// top-left corner and sizeDelta equals its size. The y value is negated because UI y grows
        /// upward while bounds.y counts downward.
        /// </summary>
        internal static void Place(RectTransform rect, Rect bounds)
        {
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(bounds.x, -bounds.y); rect.sizeDelta = bounds.size;
        }

        /// <summary>
        /// Builds a track Image on the root with a stretched slide area and handle. The 8 x 8 sizes
        /// are placeholders that Layout replaces. Both images are passed to Track so theme changes
        /// recolor them.
        /// </summary>
        private static RectTransform Bar(Transform parent, bool vertical)
        {
            var root = Rect(parent, vertical ? "Vertical scroll" : "Horizontal scroll", 0, 0, 8, 8);
            var track = root.gameObject.AddComponent<Image>(); track.color = SPTVFXUITheme.Control;
            var area = Rect(root, "Slide area", 0, 0, 8, 8);
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one; area.offsetMin = area.offsetMax = Vector2.zero;
            var handle = Rect(area, "Handle", 0, 0, 8, 8);
            handle.anchorMin = Vector2.zero; handle.anchorMax = Vector2.one; handle.offsetMin = handle.offsetMax = Vector2.zero;
            var image = handle.gameObject.AddComponent<Image>(); image.color = SPTVFXUITheme.Muted;
            var scrollbar = root.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle; scrollbar.targetGraphic = image;
            scrollbar.direction = vertical ? Scrollbar.Direction.BottomToTop : Scrollbar.Direction.LeftToRight;
            SPTVFXUITheme.Track(track, track.color); SPTVFXUITheme.Track(image, image.color);
            return root;
        }
    }

    internal sealed class SPTVFXOverflowScroll : ScrollRect
    {
        /// <summary>
        /// When this returns true for the pointer's screen position, the wheel event is ignored,
        /// which leaves the wheel to whatever the caller reserved it for.
        /// </summary>
        internal Func<Vector2, bool> WheelReserved;
        public override void OnScroll(PointerEventData eventData)
        {
            if (WheelReserved?.Invoke(eventData.position) == true) return;
            var original = eventData.scrollDelta;
            // The finally block restores the original delta even if the base call throws, so the
            // swapped delta stays local to this handler.
            try
            {
                // Example: in a horizontal-only region a wheel delta of (0, -1) is passed on as
                // (-1, 0), so an ordinary mouse wheel scrolls sideways.
                if (horizontal && !vertical && Mathf.Abs(original.y) > Mathf.Abs(original.x))
                    eventData.scrollDelta = new Vector2(original.y, 0);
                base.OnScroll(eventData);
            }
            finally { eventData.scrollDelta = original; }
        }
    }

    internal static class SPTVFXUIStyle
    {
        internal static void Button(Button button)
        {
            // Navigation is disabled so buttons are not reached by keyboard or gamepad navigation.
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            var c = button.colors;
            c.normalColor = c.selectedColor = Color.white;
            // Tints multiply the graphic's color, so 1.2 brightens on hover and 0.78 darkens on
            // press.
            c.highlightedColor = new Color(1.2f, 1.2f, 1.2f, 1); c.pressedColor = new Color(0.78f, 0.78f, 0.78f, 1);
            c.disabledColor = new Color(0.65f, 0.65f, 0.65f, 0.7f); c.fadeDuration = 0.09f;
            button.colors = c;
        }

        internal static void Text(TMPro.TextMeshProUGUI text, float size)
        {
            // Font size has a floor of 10, so smaller requests are raised.
            text.fontSize = Mathf.Max(10, size);
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
        }


        // Bounded button text has no width to wrap into. Keep symmetric padding
        // and let the text end in an ellipsis when the width is exhausted.
        internal static void ButtonLabel(TMPro.TextMeshProUGUI text)
        {
            text.enableWordWrapping = false;
            text.margin = new Vector4(5, 0, 5, 0);
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Attaches an 8 px wide bar to the parent's right edge, from 10 px to 2 px inside it and
        /// inset 4 px at top and bottom. The ScrollRect's AutoHide setting controls when it shows.
        /// </summary>
        internal static void VerticalScrollbar(ScrollRect scroll, RectTransform parent)
        {
            var root = new GameObject("Vertical scrollbar", typeof(RectTransform),
                typeof(Image), typeof(Scrollbar));
            var rect = root.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(1, 0); rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(-10, 4); rect.offsetMax = new Vector2(-2, -4);
            var background = root.GetComponent<Image>();
            background.color = SPTVFXUITheme.Header;
            SPTVFXUITheme.Track(background, background.color);
            var area = new GameObject("Sliding area", typeof(RectTransform)).GetComponent<RectTransform>();
            area.SetParent(rect, false);
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
            area.offsetMin = area.offsetMax = Vector2.zero;
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            handle.SetParent(area, false);
            handle.anchorMin = Vector2.zero; handle.anchorMax = Vector2.one;
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            var image = handle.GetComponent<Image>(); image.color = SPTVFXUITheme.Muted;
            SPTVFXUITheme.Track(image, image.color);
            var bar = root.GetComponent<Scrollbar>();
            bar.handleRect = handle; bar.targetGraphic = image; bar.direction = Scrollbar.Direction.BottomToTop;
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }
    }
}
