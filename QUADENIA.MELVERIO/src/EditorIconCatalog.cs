/*
 * Holds the grid layout constants for the icon atlas and a set of small editor UI helpers.
 * EditorModalFit scales and clamps a card inside its parent every frame. EditorIconGraphic and
 * EditorEventTicks build their own meshes, while EditorTooltip and EditorDragValue pass pointer
 * events to assigned callbacks. DemoCurveVectorConverter stores Vector2 as an x/y object, and
 * ExportFrameCapture renders a camera into a resolved render target and reads the pixels back.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace QUADENIA.MELVERIO
{
    internal static class EditorIconCatalog
    {
        /// <summary>
        /// Count matches the 59 Names entries and fits the atlas: 8 columns of 128-pixel cells
        /// across 1024 pixels give 64 cells.
        /// </summary>
        internal const int Count = 59;
        internal const int AtlasSize = 1024;
        internal const int CellSize = 128;
        internal const int ArtSize = 96;
        internal const int Columns = 8;
        internal static readonly string[] Names =
        {
            "play_arrow", "pause", "stop", "first_page", "last_page", "arrow_left", "arrow_right", "save", "undo", "redo",
            "videocam", "accessibility_new", "deployed_code", "lightbulb", "animation", "timeline", "visibility", "close",
            "open_with", "rotate_right", "open_in_full", "folder", "settings", "check_circle", "add", "delete", "arrow_back",
            "arrow_forward", "arrow_drop_down", "logout", "cancel", "search", "menu", "zoom_in", "zoom_out", "fit_screen",
            "view_timeline", "movie", "content_copy", "repeat", "info", "warning", "refresh", "stadia_controller", "landscape_2",
            "auto_awesome", "live_tv", "troubleshoot", "palette", "grid_view", "videocam_wght300", "clear_day", "rainy", "cloud",
            "thunderstorm", "partly_cloudy_day", "foggy", "chevron_right", "expand_more"
        };
    }

    internal sealed class EditorModalFit : MonoBehaviour
    {
        /// <summary>
        /// Refits every frame so the card follows changes in parent size.
        /// </summary>
        private void LateUpdate() { Fit(); }

        internal static void ClampToParent(RectTransform card)
        {
            if (card == null || !(card.parent is RectTransform parent)) return;
            Vector2 scaled = Vector2.Scale(card.rect.size, new Vector2(Mathf.Abs(card.localScale.x), Mathf.Abs(card.localScale.y)));
            // Bounds for localPosition that keep the scaled card 8 units inside the parent,
            // measured from the card's pivot.
            Vector2 min = parent.rect.min + Vector2.Scale(scaled, card.pivot) + Vector2.one * 8f;
            Vector2 max = parent.rect.max - Vector2.Scale(scaled, Vector2.one - card.pivot) - Vector2.one * 8f;
            Vector3 position = card.localPosition;
            // Max(min, max) keeps the clamp range valid when the card is larger than the parent.
            // In that case the card is pinned to the minimum edge.
            card.localPosition = new Vector3(Mathf.Clamp(position.x, min.x, Mathf.Max(min.x, max.x)), Mathf.Clamp(position.y, min.y, Mathf.Max(min.y, max.y)), position.z);
        }

        internal void Fit()
        {
            var rect = (RectTransform)transform;
            var screen = (RectTransform)rect.parent;
            // Fits the card with 12 units of margin on each side, never enlarging it and never
            // shrinking below 0.1. Example: a 1000-wide card in an 800-wide parent scales to
            // 0.776. The parent must be a RectTransform.
            float scale = Mathf.Min(1f, Mathf.Min((screen.rect.width - 24f) / rect.rect.width, (screen.rect.height - 24f) / rect.rect.height));
            rect.localScale = Vector3.one * Mathf.Max(0.1f, scale);
            ClampToParent(rect);
        }
    }

    internal sealed class DemoCurveVectorConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(System.Type type) { return type == typeof(Vector2); }
        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            Vector2 vector = (Vector2)value;
            writer.WriteStartObject();
            writer.WritePropertyName("x"); writer.WriteValue(vector.x);
            writer.WritePropertyName("y"); writer.WriteValue(vector.y);
            writer.WriteEndObject();
        }
        public override object ReadJson(Newtonsoft.Json.JsonReader reader, System.Type type, object existing, Newtonsoft.Json.JsonSerializer serializer)
        {
            // A JSON null reads as Vector2.zero.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null) return Vector2.zero;
            var data = Newtonsoft.Json.Linq.JObject.Load(reader);
            // Accepts lower- or upper-case keys, and a missing component reads as 0.
            return new Vector2(((float?)(data["x"] ?? data["X"])).GetValueOrDefault(), ((float?)(data["y"] ?? data["Y"])).GetValueOrDefault());
        }
    }

    /// <summary>Centered, verticesDirty-only draws of one UV rectangle.</summary>
    internal sealed class EditorIconGraphic : MaskableGraphic
    {
        private EditorIcon _icon;
        public EditorIcon Icon
        {
            get { return _icon; }
            // Rebuilds the mesh only when the icon actually changes.
            set { if (_icon == value) return; _icon = value; SetVerticesDirty(); }
        }
        /// <summary>
        /// Reading the atlas here triggers its lazy load.
        /// </summary>
        public override Texture mainTexture { get { return EditorIconAtlas.Texture; } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // With no atlas loaded the graphic draws nothing.
            if (EditorIconAtlas.Texture == null) return;
            Rect uv = EditorIconAtlas.GetUv(_icon);
            Rect rect = GetPixelAdjustedRect();
            // The icon is drawn as a square whose side is the shorter rect side, centered so a
            // non-square rect does not stretch it.
            float side = Mathf.Min(rect.width, rect.height);
            Vector2 center = rect.center;
            float x = center.x - side * 0.5f;
            float y = center.y - side * 0.5f;
            // Corners go bottom-left, top-left, top-right, bottom-right, each paired with the
            // matching UV corner. The two triangles cover the quad.
            vh.AddVert(new Vector2(x, y), color, new Vector2(uv.xMin, uv.yMin));
            vh.AddVert(new Vector2(x, y + side), color, new Vector2(uv.xMin, uv.yMax));
            vh.AddVert(new Vector2(x + side, y + side), color, new Vector2(uv.xMax, uv.yMax));
            vh.AddVert(new Vector2(x + side, y), color, new Vector2(uv.xMax, uv.yMin));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
        }
    }

    internal sealed class EditorTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Message;
        public System.Action<string> Show;
        public void OnPointerEnter(PointerEventData e) { if (Show != null) Show(Message); }
        public void OnPointerExit(PointerEventData e) { if (Show != null) Show(null); }
        /// <summary>
        /// Clears the tooltip when the object is disabled, not only on pointer exit.
        /// </summary>
        private void OnDisable() { if (Show != null) Show(null); }
    }

    internal sealed class EditorDragValue : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public System.Action<PointerEventData> Begin, Drag, End;
        /// <summary>
        /// Only left-button drags are passed on, and each callback is optional.
        /// </summary>
        public void OnBeginDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && Begin != null) Begin(e); }
        public void OnDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && Drag != null) Drag(e); }
        public void OnEndDrag(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && End != null) End(e); }
    }

    internal sealed class EditorEventTicks : MaskableGraphic
    {
        /// <summary>
        /// x is the tick's offset from the left edge in local units. A y above 0 picks the red
        /// tone, otherwise amber. Changing the list does not rebuild the mesh, so the owner must
        /// mark the vertices dirty.
        /// </summary>
        public readonly List<Vector2> Ticks = new List<Vector2>();
        protected override void OnPopulateMesh(VertexHelper v)
        {
            v.Clear();
            Rect r = rectTransform.rect;
            foreach (var tick in Ticks)
            {
                // baseVertex offsets the triangle indices because the vertices of all ticks share
                // one buffer.
                float x = r.xMin + tick.x; int baseVertex = v.currentVertCount;
                Color tickColor = tick.y > 0f ? new Color(0.94f, 0.44f, 0.34f) : new Color(0.83f, 0.63f, 0.26f);
                // Each tick is a 2-unit-wide bar inset 5 units from the top and bottom.
                v.AddVert(new Vector2(x, r.yMin + 5f), tickColor, Vector2.zero);
                v.AddVert(new Vector2(x, r.yMax - 5f), tickColor, Vector2.zero);
                v.AddVert(new Vector2(x + 2f, r.yMax - 5f), tickColor, Vector2.zero);
                v.AddVert(new Vector2(x + 2f, r.yMin + 5f), tickColor, Vector2.zero);
                v.AddTriangle(baseVertex, baseVertex + 1, baseVertex + 2);
                v.AddTriangle(baseVertex, baseVertex + 2, baseVertex + 3);
            }
        }
    }

    internal sealed class ExportFrameCapture : System.IDisposable
    {
        private readonly Camera _camera;
        private readonly AnimatorWorldPreviewOutput _output;
        private readonly RenderTexture _cameraTarget;
        private readonly RenderTexture _resolved;

        internal ExportFrameCapture(Camera camera, int width, int height)
        {
            _camera = camera;
            try
            {
                // When the camera has an SSAAPropagator, the camera target is sized to the screen
                // rather than the export size. The resolved target always uses the export size.
                bool hasSupersamplingPropagator = camera.GetComponent<SSAAPropagator>() != null;
                _cameraTarget = new RenderTexture(hasSupersamplingPropagator ? Screen.width : width,
                    hasSupersamplingPropagator ? Screen.height : height,
                    24, RenderTextureFormat.ARGB32);
                _resolved = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                if (!_cameraTarget.Create() || !_resolved.Create())
                    throw new System.InvalidOperationException("Could not allocate export render targets.");
                // The output component is added disabled and enabled only during Capture.
                _output = camera.gameObject.AddComponent<AnimatorWorldPreviewOutput>();
                _output.enabled = false;
            }
            catch
            {
                // Releases whatever was allocated before the failure, then rethrows. Dispose skips
                // fields that are still null.
                Dispose();
                throw;
            }
        }

        internal void Capture(RenderTexture destination, Texture2D pixels)
        {
            // The camera target, viewport and active render texture are saved here and restored in
            // finally, so the camera returns to its previous state even on failure.
            RenderTexture oldTarget = _camera.targetTexture;
            Rect oldRect = _camera.rect;
            RenderTexture oldRender = RenderTexture.active;
            try
            {
                SSAA viewportSsaa = _camera.GetComponent<SSAA>();
                // The viewport uses the SSAA component's current ratio capped at 1, or the full
                // target when there is no SSAA component.
                float viewportRatio = viewportSsaa != null ? Mathf.Min(1f, viewportSsaa.GetCurrentSSRatio()) : 1f;
                _camera.targetTexture = _cameraTarget;
                _camera.rect = new Rect(0f, 0f, viewportRatio, viewportRatio);
                _camera.aspect = (float)destination.width / destination.height;
                _output.Target = _resolved;
                // Captured is cleared before rendering. If the render does not set it, the capture
                // throws.
                _output.Captured = false;
                _output.enabled = true;
                try { _camera.Render(); }
                finally { SPTVFXReplayVisibility.FinishEditedCameraRender(_camera); }
                if (!_output.Captured) throw new System.InvalidOperationException("The export camera did not produce a resolved frame.");
                Rect uv = _output.DisplayUv;
                // Copies only the DisplayUv sub-rectangle of the resolved frame, passed as scale
                // and offset. Example: uv (0, 0, 0.5, 0.5) stretches the bottom-left quarter over
                // the whole destination.
                Graphics.Blit(_resolved, destination, new Vector2(uv.width, uv.height), new Vector2(uv.x, uv.y));
                RenderTexture.active = destination;
                // Reads from the active render texture, so pixels must be at least as large as the
                // destination.
                pixels.ReadPixels(new Rect(0f, 0f, destination.width, destination.height), 0, 0, false);
                pixels.Apply(false, false);
            }
            finally
            {
                _output.enabled = false;
                _output.Target = null;
                _camera.targetTexture = oldTarget;
                _camera.rect = oldRect;
                // ResetAspect makes the camera derive its aspect from the viewport again, undoing
                // the override set for this capture.
                _camera.ResetAspect();
                RenderTexture.active = oldRender;
            }
        }

        /// <summary>
        /// Handles a partly constructed instance by releasing each resource only if it was created.
        /// </summary>
        public void Dispose()
        {
            if (_output != null)
            {
                _output.enabled = false;
                _output.Target = null;
                UnityEngine.Object.Destroy(_output);
            }
            if (_resolved != null) { _resolved.Release(); UnityEngine.Object.Destroy(_resolved); }
            if (_cameraTarget != null) { _cameraTarget.Release(); UnityEngine.Object.Destroy(_cameraTarget); }
        }
    }
}
