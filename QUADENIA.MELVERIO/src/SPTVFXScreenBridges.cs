/*
 * Small UI building blocks for the overlay and timeline. A status label copies a screen-media
 * runtime's status into its text every frame. A switch graphic animates a toggle between off and
 * on and draws its track and knob as feathered capsule meshes. A mesh effect recolours a selected
 * tab with a horizontal gradient. A focus tracker records which text fields hold the keyboard;
 * SPTMVMUI.Update reads OwnsKeyboard and ignores the Toggle Overlay key while a field is being
 * typed into.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
    // ── Timeline screen status ───────────────────────────────────────
    internal sealed class ScreenMediaStatusLabel : MonoBehaviour {
        /// <summary>
        /// Object whose ScreenMediaRuntime supplies the status. When null, the label is blank; when
        /// it has no runtime or no status, a prompt to choose media is shown.
        /// </summary>
        internal Transform Target;
        private TextMeshProUGUI _text;
        private void Update() {
            // The text component is looked up once, on the first Update, and reused after that.
            _text = _text != null ? _text : GetComponent<TextMeshProUGUI>();
            _text.text = Target == null ? "" : Target.GetComponent<ScreenMediaRuntime>()?.Status ?? "Choose media, then Apply.";
        }
    }

    internal sealed class SPTVFXSwitchGraphic : MaskableGraphic {
        private Toggle _toggle;
        /// <summary>
        /// Animated state, running from 0 (off) to 1 (on), eased towards the toggle's isOn value by
        /// Advance.
        /// </summary>
        private float _position;
        private bool _interactive = true;
        internal float Position => _position;
        /// <summary>
        /// Snaps to the toggle's current state with no animation, so a switch built already on
        /// starts drawn on.
        /// </summary>
        internal void Configure(Toggle toggle) {
            _toggle = toggle;
            _position = toggle.isOn ? 1 : 0;
            SetVerticesDirty();
        }

        /// <summary>
        /// Snapping again on enable means a value changed while the switch was hidden is not
        /// animated when it reappears.
        /// </summary>
        protected override void OnEnable() {
            base.OnEnable();
            if (_toggle != null) _position = _toggle.isOn ? 1 : 0;
            SetVerticesDirty();
        }
        private void Update() => Advance(Time.unscaledDeltaTime);
        /// <summary>
        /// Moves 9 units per second of unscaled time, so a full slide takes about 0.11 s; at 60 fps
        /// that is roughly 0.15 per frame over 7 frames. The mesh is rebuilt only when the position
        /// or interactability changed, so an idle switch costs no redraw.
        /// </summary>
        internal void Advance(float elapsed) {
            if (_toggle == null) return;
            float destination = _toggle.isOn ? 1 : 0;
            float position = Mathf.MoveTowards(_position, destination, elapsed * 9);
            bool interactive = _toggle.IsInteractable();
            if (position == _position && interactive == _interactive) return;
            _position = position; _interactive = interactive; SetVerticesDirty();
        }

        /// <summary>
        /// Draws a 30 x 16 track and an 11 x 11 knob centred on the rect. The knob centre slides
        /// from 7 units left of centre to 7 right, and the whole switch drops to 40% alpha when not
        /// interactable. The track blends from dark grey to the graphic's colour as it turns on.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) {
            vh.Clear();
            Rect r = rectTransform.rect;
            Vector2 c = r.center;
            float alpha = _interactive ? 1 : .4f;
            // Smoothstep lets the knob accelerate and settle.
            float p = _position * _position * (3 - 2 * _position);
            Color track = Color.Lerp(new Color(.17f, .19f, .22f), color, p); track.a *= alpha;
            Capsule(vh, new Rect(c.x - 15, c.y - 8, 30, 16), track);
            Color knob = Color.Lerp(new Color(.62f, .66f, .71f), new Color(.96f, .97f, .99f), p); knob.a *= alpha;
            float x = Mathf.Lerp(c.x - 7, c.x + 7, p);
            Capsule(vh, new Rect(x - 5.5f, c.y - 5.5f, 11, 11), knob);
        }

        /// <summary>
        /// Builds a stadium shape from one centre vertex and 34 pairs of rim vertices. Each pair is
        /// an opaque inner point and a fully transparent outer point 0.65 units further out, which
        /// softens the edge. The shape assumes a rect that is wider than it is tall.
        /// </summary>
        private static void Capsule(VertexHelper vh, Rect rect, Color tint) {
            const int sides = 16;
            float radius = rect.height * .5f, feather = .65f;
            int center = vh.currentVertCount;
            vh.AddVert(rect.center, tint, Vector2.zero);
            Color clear = tint; clear.a = 0;
            for (int i = 0; i < (sides + 1) * 2; i++) {
                bool left = i <= sides;
                // The first 17 steps (i <= 16) sweep from -90 to +90 degrees around the centre of
                // the right-hand end. The next 17 sweep from +90 to +270 degrees around the centre
                // of the left-hand end.
                float angle = (left ? -Mathf.PI * .5f : Mathf.PI * .5f) + i % (sides + 1) * Mathf.PI / sides;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 axisCenter = new Vector2(left ? rect.xMax - radius : rect.xMin + radius, rect.center.y);
                vh.AddVert(axisCenter + direction * (radius - feather * .5f), tint, Vector2.zero);
                vh.AddVert(axisCenter + direction * (radius + feather * .5f), clear, Vector2.zero);
            }
            for (int i = 0; i < (sides + 1) * 2; i++) {
                // The modulo wraps the last rim pair back to the first, so the outline closes.
                // Each step adds one fan triangle from the centre plus two triangles for the
                // feathered band.
                int top = center + 1 + i * 2, bottom = center + 1 + (i + 1) % ((sides + 1) * 2) * 2;
                vh.AddTriangle(center, top, bottom);
                vh.AddTriangle(top, top + 1, bottom);
                vh.AddTriangle(top + 1, bottom + 1, bottom);
            }
        }
    }
    // Paints selected tabs from left to right; inactive colors remain on every other tab.
    internal sealed class SPTVFXTabGradient : BaseMeshEffect {
        /// <summary>
        /// Adds the gradient to the button's target graphic, disabled, and only once; repeat calls
        /// find the existing component and return.
        /// </summary>
        internal static void Attach(Button button) {
            Graphic target = button.targetGraphic;
            if (target.GetComponent<SPTVFXTabGradient>() != null) return;
            target.gameObject.AddComponent<SPTVFXTabGradient>().enabled = false;
        }
        /// <summary>
        /// A null button, a missing target graphic or a button that was never attached is ignored.
        /// </summary>
        internal static void Select(Button button, bool selected) {
            SPTVFXTabGradient gradient = button?.targetGraphic?.GetComponent<SPTVFXTabGradient>();
            if (gradient != null) gradient.enabled = selected;
        }
        /// <summary>
        /// Overwrites every vertex colour by its x position across the rect. The left edge gets the
        /// panel colour blended 32% towards the accent, and the right edge gets the header colour.
        /// The left colour also takes the header's alpha. Theme colours are read during the mesh
        /// rebuild, so a palette change shows on the next redraw of the tab.
        /// </summary>
        public override void ModifyMesh(VertexHelper mesh) {
            if (!IsActive() || mesh.currentVertCount == 0) return;
            Rect rect = graphic.rectTransform.rect;
            // The floor keeps a zero-width rect from dividing by zero.
            float width = Mathf.Max(.0001f, rect.width);
            Color start = SPTVFXUITheme.Header;
            Color end = Color.Lerp(SPTVFXUITheme.Panel, SPTVFXUITheme.Accent, .32f);
            end.a = start.a;
            UIVertex vertex = default;
            for (int i = 0; i < mesh.currentVertCount; i++) {
                mesh.PopulateUIVertex(ref vertex, i);
                float position = Mathf.Clamp01((vertex.position.x - rect.xMin) / width);
                vertex.color = Color.Lerp(end, start, position);
                mesh.SetUIVertex(vertex, i);
            }
        }
    }

    // ── Editor text fields ───────────────────────────────────────────
    internal sealed class EditorTextInput : MonoBehaviour, ISelectHandler, IDeselectHandler {
        /// <summary>
        /// Shared by all instances: fields that received OnSelect and have not since been
        /// deselected, disabled or destroyed.
        /// </summary>
        private static readonly HashSet<EditorTextInput> Focused = new HashSet<EditorTextInput>();
        private TMP_InputField _tmp;
        private InputField _legacy;
        /// <summary>
        /// Frame on which the field was last selected, or -1; JustSelected compares it with the
        /// current frame.
        /// </summary>
        private int _selectedFrame = -1;
        /// <summary>
        /// Adds the tracker once; the Focused set only knows fields that were watched.
        /// </summary>
        internal static void Watch(TMP_InputField field) { if (field.GetComponent<EditorTextInput>() == null) field.gameObject.AddComponent<EditorTextInput>(); }
        /// <summary>
        /// Gives a TMP field a masked "Text Area" viewport inset 8 by 4 units if it has none, and
        /// moves its text and placeholder into it. It then makes the field single-line, plain text,
        /// with no keyboard navigation between controls. The text and placeholder are stretched
        /// over the viewport, unwrapped and left-aligned, so long names scroll inside the mask.
        /// </summary>
        internal static void ConfigureProjectName(TMP_InputField field) {
            RectTransform viewport = field.textViewport;
            if (viewport == null) {
                GameObject go = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
                viewport = go.GetComponent<RectTransform>();
                viewport.SetParent(field.transform, false);
                viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
                viewport.offsetMin = new Vector2(8, 4); viewport.offsetMax = new Vector2(-8, -4);
                field.textComponent.transform.SetParent(viewport, false);
                if (field.placeholder != null) field.placeholder.transform.SetParent(viewport, false);
                field.textViewport = viewport;
            }
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.richText = false;
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            foreach (TMP_Text text in new TMP_Text[] { field.textComponent, field.placeholder as TMP_Text }) {
                if (text == null) continue;
                RectTransform rt = text.rectTransform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = new Vector2(.5f, .5f);
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                text.enableWordWrapping = false; text.richText = false;
                text.overflowMode = TextOverflowModes.Overflow;
                text.alignment = TextAlignmentOptions.MidlineLeft;
            }
        }
        /// <summary>
        /// A field carries either the TMP or the legacy component, so one of these is normally
        /// null; the checks below accept null.
        /// </summary>
        private void Awake() { _tmp = GetComponent<TMP_InputField>(); _legacy = GetComponent<InputField>(); }
        public void OnSelect(BaseEventData e) { _selectedFrame = Time.frameCount; Focused.Add(this); }
        public void OnDeselect(BaseEventData e) { _selectedFrame = -1; Focused.Remove(this); }
        private void OnDisable() => Focused.Remove(this);
        private void OnDestroy() => Focused.Remove(this);
        /// <summary>
        /// A field counts only if it is active, enabled and interactable, and both its nearest
        /// canvas and that canvas's root are active. A field on a hidden window therefore never
        /// holds the keyboard, even if it still reports focus.
        /// </summary>
        internal static bool Visible(Selectable field) {
            if (field == null || !field.isActiveAndEnabled || !field.IsInteractable()) return false;
            Canvas canvas = field.GetComponentInParent<Canvas>();
            return canvas != null && canvas.isActiveAndEnabled && canvas.rootCanvas.isActiveAndEnabled;
        }
        internal static bool Editing(TMP_InputField field) => Visible(field) && field.isFocused;
        /// <summary>
        /// True only on the very frame OnSelect ran; a field without the tracker gives null, which
        /// is not equal to the frame count, so false.
        /// </summary>
        internal static bool JustSelected(TMP_InputField field) => Visible(field) && field.GetComponent<EditorTextInput>()?._selectedFrame == Time.frameCount;
        /// <summary>
        /// First checks the watched fields of either kind. It then falls back to the event system's
        /// current selection and its parents, so a field that was never watched still blocks
        /// shortcuts while it is focused and visible.
        /// </summary>
        internal static bool OwnsKeyboard {
            get {
                foreach (EditorTextInput i in Focused) if (i != null && (Editing(i._tmp) || (Visible(i._legacy) && i._legacy.isFocused))) return true;
                GameObject selected = EventSystem.current?.currentSelectedGameObject;
                if (selected == null) return false;
                if (Editing(selected.GetComponentInParent<TMP_InputField>())) return true;
                InputField legacy = selected.GetComponentInParent<InputField>();
                return Visible(legacy) && legacy.isFocused;
            }
        }
    }
}
