/*
 * Helpers for editing replay timelines. TimelineActorLayer decides which bones a layer mask covers
 * and blends a layer's pose into the current one, as a direct target or as an offset from a rest
 * pose. TimelineEdgeScroll turns a pointer's nearness to a viewport edge into a signed scroll
 * strength. DemoTimelineMarquee forwards left-button press, drag and release on a track to the
 * controller's marquee selection.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO {
    internal static class TimelineActorLayer {
        /// <summary>
        /// Expects lower-case ids, with "l" or "r" prefixes marking the sides. Mask 0 keeps
        /// everything, 1 drops leg and pelvis bones, 2 keeps only those, 3 keeps left arm and hand
        /// bones, and 4 keeps right ones. Any other mask keeps nothing.
        /// </summary>
        internal static bool Includes(int mask, string id) {
            bool left = id.StartsWith("l", StringComparison.Ordinal), right = id.StartsWith("r", StringComparison.Ordinal);
            bool twist = id.Contains("thigh") || id.Contains("calf") || id.Contains("foot") || id.Contains("toe") || id.Contains("pelvis");
            bool upper = id.Contains("arm") || id.Contains("palm") || id.Contains("digit") || id.Contains("collar") || id.Contains("hand");
            if (mask == 0) return true;
            if (mask == 1) return !twist;
            if (mask == 2) return twist;
            if (mask == 3) return left && upper;
            return mask == 4 && right && upper;
        }
        /// <summary>
        /// In additive mode, the target's offset from the rest pose is applied on top of the
        /// current rotation. The result is then slerped from current by weight.
        /// </summary>
        internal static Quaternion Rotation(Quaternion current, Quaternion target, Quaternion rest, float weight, bool additive) {
            return SPTVFXDemoController.SlerpPoseRotation(current, additive ? current * LightAttachmentMath.Inverse(rest) * target : target, weight);
        }
    }
    // Keeps a drag's last in-content time visible when the pointer leaves the horizontal viewport.
    internal static class TimelineEdgeScroll {
        /// <summary>
        /// The edge zone is a quarter of the size, clamped to 1..24 units. The result runs from -1
        /// to 0 near the start and from 0 to 1 near the end, deeper meaning faster. Example: size
        /// 400 gives a zone of 24, and position 6 gives -0.75.
        /// </summary>
        internal static float Direction(float position, float size) {
            float zone = Math.Min(24, Math.Max(1, size * .25f));
            return position < zone ? -Mathf.Clamp01((zone - position) / zone)
                : position > size - zone ? Mathf.Clamp01((position - size + zone) / zone) : 0;
        }
    }
    internal sealed class DemoTimelineMarquee : MonoBehaviour, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerUpHandler {
        internal SPTVFXDemoController Controller;
        /// <summary>
        /// Evaluated at pointer down; it may yield null.
        /// </summary>
        internal Func<DemoTimelineTrack> Track;
        /// <summary>
        /// Shift and Ctrl are read once, at press time, to set how the marquee combines with the
        /// existing selection.
        /// </summary>
        public void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Controller?.BeginTimelineMarquee(e, Track?.Invoke(), Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift), Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)); }
        public void OnBeginDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Controller?.DragTimelineMarquee(e); }
        public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Controller?.DragTimelineMarquee(e); }
        /// <summary>
        /// A finished drag raises both OnEndDrag and OnPointerUp, so FinishTimelineMarquee is
        /// called twice for one drag.
        /// </summary>
        public void OnEndDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Controller?.FinishTimelineMarquee(e); }
        public void OnPointerUp(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Controller?.FinishTimelineMarquee(e); }
    }
}
