// Stands in for the engine's pointer processing (what StandaloneInputModule does with the mouse each
// frame): pointer moves, presses, releases and the wheel are raycast against the live UI and turned
// into the same handler calls the engine makes (enter/exit, down/up/click, potential drag, begin/drag/
// end/drop, scroll, select/deselect). The module feeds it from Input every frame; the host example's click
// and drag set Input and run the frames (the button down in one frame, up in a later one), and it scrolls
// and types into the focused field directly.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public static class StandInPointer
    {
        private const float DoubleClickSeconds = 0.3f;
        private static readonly PointerEventData[] Buttons = new PointerEventData[3];
        private static readonly bool[] Held = new bool[3];
        private static EventSystem _system;
        private static Vector2 _position;

        /// <summary>Where the pointer is, in screen pixels from the bottom left.</summary>
        public static Vector2 Position => _position;

        /// <summary>The UI element the mouse pointer last entered, or null.</summary>
        internal static GameObject Entered => _system == EventSystem.current ? Buttons[0]?.pointerEnter : null;

        private static PointerEventData Data(int button)
        {
            EventSystem system = EventSystem.current;
            if (system != _system)
            {
                // A new event system starts with fresh pointer data (the engine keeps it per module).
                _system = system;
                for (int i = 0; i < Buttons.Length; i++) { Buttons[i] = null; Held[i] = false; }
            }
            if (Buttons[button] == null)
                Buttons[button] = new PointerEventData(system) { pointerId = -1 - button, button = (PointerEventData.InputButton)button, position = _position };
            return Buttons[button];
        }

        private static RaycastResult Raycast(PointerEventData data)
        {
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, hits);
            foreach (RaycastResult hit in hits) if (hit.gameObject != null) return hit;
            return default;
        }

        private static bool Ready()
        {
            if (EventSystem.current != null && EventSystem.current.isActiveAndEnabled) return true;
            Debug.LogWarning("StandInPointer: no active EventSystem, so the UI gets no pointer events.");
            return false;
        }

        /// <summary>Moves the pointer: enter/exit as it crosses elements, and drag events for held buttons.</summary>
        public static void MoveTo(Vector2 screenPoint)
        {
            _position = screenPoint;
            StandIn.Engine.SetMousePosition(screenPoint.x, screenPoint.y);
            if (!Ready()) return;
            for (int b = 0; b < Buttons.Length; b++)
            {
                PointerEventData data = Data(b);
                data.delta = screenPoint - data.position;
                data.position = screenPoint;
                data.pointerCurrentRaycast = Raycast(data);
            }
            PointerEventData left = Data(0);
            HandlePointerExitAndEnter(left, left.pointerCurrentRaycast.gameObject);
            for (int b = 0; b < Buttons.Length; b++) if (Held[b]) ProcessDrag(Data(b));
        }

        /// <summary>Presses a mouse button where the pointer is; returns the object that took the press.</summary>
        public static GameObject Press(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            int b = (int)button;
            StandIn.Engine.SetMouseButton(b, true);
            if (!Ready() || Held[b]) return null;
            Held[b] = true;
            PointerEventData data = Data(b);
            data.position = _position;
            data.pointerCurrentRaycast = Raycast(data);
            GameObject over = data.pointerCurrentRaycast.gameObject;
            data.eligibleForClick = true;
            data.delta = Vector2.zero;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = data.position;
            data.pointerPressRaycast = data.pointerCurrentRaycast;

            // A press on something that cannot be selected clears the selection.
            GameObject selectable = ExecuteEvents.GetEventHandler<ISelectHandler>(over);
            if (selectable != EventSystem.current.currentSelectedGameObject) EventSystem.current.SetSelectedGameObject(null, data);

            GameObject pressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
            GameObject click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (pressed == null) pressed = click;
            float now = Time.unscaledTime;
            if (pressed != null && pressed == data.lastPress && now - data.clickTime < DoubleClickSeconds) data.clickCount++;
            else data.clickCount = 1;
            data.clickTime = now;
            data.pointerPress = pressed;
            data.pointerClick = click;
            data.rawPointerPress = over;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            return pressed;
        }

        /// <summary>Releases a mouse button: up, then click (released over what was pressed) or drop, then end drag.</summary>
        public static void Release(PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            int b = (int)button;
            StandIn.Engine.SetMouseButton(b, false);
            if (!Ready() || !Held[b]) return;
            Held[b] = false;
            PointerEventData data = Data(b);
            data.pointerCurrentRaycast = Raycast(data);
            GameObject over = data.pointerCurrentRaycast.gameObject;
            ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
            else if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.dropHandler);
            data.eligibleForClick = false;
            data.lastPress = data.pointerPress;
            data.pointerPress = null;
            data.pointerClick = null;
            data.rawPointerPress = null;
            if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.dragging = false;
            data.pointerDrag = null;
            if (b == 0 && over != data.pointerEnter)
            {
                HandlePointerExitAndEnter(data, null);
                HandlePointerExitAndEnter(data, over);
            }
        }

        /// <summary>Turns the wheel where the pointer is (notches up are positive y).</summary>
        public static GameObject Scroll(Vector2 delta)
        {
            if (!Ready()) return null;
            PointerEventData data = Data(0);
            data.pointerCurrentRaycast = Raycast(data);
            data.scrollDelta = delta;
            GameObject handler = ExecuteEvents.GetEventHandler<IScrollHandler>(data.pointerCurrentRaycast.gameObject);
            ExecuteEvents.ExecuteHierarchy(handler, data, ExecuteEvents.scrollHandler);
            data.scrollDelta = Vector2.zero;
            return handler;
        }

        private static void ProcessDrag(PointerEventData data)
        {
            if (!data.IsPointerMoving() || data.pointerDrag == null) return;
            if (!data.dragging)
            {
                float threshold = EventSystem.current.pixelDragThreshold;
                if (!data.useDragThreshold || (data.pressPosition - data.position).sqrMagnitude >= threshold * threshold)
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
            }
            if (!data.dragging) return;
            // Once a drag starts, what was pressed gets its up and will not be clicked.
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                data.eligibleForClick = false;
                data.pointerPress = null;
                data.rawPointerPress = null;
            }
            ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
        }

        // Exit for the old hovered chain and enter for the new one, below their common parent.
        private static void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnter)
        {
            if (newEnter == null || data.pointerEnter == null)
            {
                foreach (GameObject hovered in data.hovered.ToArray()) ExecuteEvents.Execute(hovered, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newEnter == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newEnter && newEnter != null) return;
            Transform common = null;
            if (data.pointerEnter != null && newEnter != null)
                for (Transform t = data.pointerEnter.transform; t != null && common == null; t = t.parent)
                    if (newEnter.transform.IsChildOf(t)) common = t;
            if (data.pointerEnter != null)
            {
                for (Transform t = data.pointerEnter.transform; t != null && t != common; t = t.parent)
                {
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                    data.hovered.Remove(t.gameObject);
                }
            }
            data.pointerEnter = newEnter;
            for (Transform t = newEnter.transform; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }

        /// <summary>The level state of the mouse in Input, applied once a frame by the input module.</summary>
        internal static void FollowInput()
        {
            Vector2 mouse = Input.mousePosition;
            if (mouse != _position) MoveTo(mouse);
            for (int b = 0; b < Buttons.Length; b++)
            {
                bool down = Input.GetMouseButton(b);
                if (down && !Held[b]) Press((PointerEventData.InputButton)b);
                else if (!down && Held[b]) Release((PointerEventData.InputButton)b);
            }
            Vector2 wheel = Input.mouseScrollDelta;
            if (wheel != Vector2.zero) Scroll(wheel);
        }

        // ---- The host's entries ----

        /// <summary>The screen point at the middle of a UI element (or of its first RectTransform parent).</summary>
        public static Vector2 CenterOf(GameObject target)
        {
            RectTransform rect = target.transform as RectTransform ?? target.GetComponentInParent<RectTransform>();
            Camera cam = null;
            Canvas canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay) cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
            if (rect == null) return RectTransformUtility.WorldToScreenPoint(Camera.main, target.transform.position);
            return RectTransformUtility.WorldToScreenPoint(cam, rect.TransformPoint(rect.rect.center));
        }

        /// <summary>
        /// Clicks at the middle of a UI element: the pointer moves there and the button goes down in one frame and comes up in
        /// the next, as the engine sees a click (the input module sends down, then up and click); the element the raycast finds
        /// on top there gets the events (as with a real click, a covering element takes it). Returns the object that took the
        /// press, or null.
        /// </summary>
        public static GameObject Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Click(CenterOf(target), button);

        public static GameObject Click(Vector2 screenPoint, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            GameObject pressed = Down(screenPoint, (int)button);
            Up((int)button);
            return pressed;
        }

        /// <summary>Presses at the middle of a UI element, moves by delta in steps (a frame each), then releases in a later frame.</summary>
        public static GameObject Drag(GameObject target, Vector2 delta, int steps = 5, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
            => Drag(CenterOf(target), delta, steps, button);

        public static GameObject Drag(Vector2 from, Vector2 delta, int steps = 5, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            GameObject pressed = Down(from, (int)button);
            steps = Math.Max(1, steps);
            for (int i = 1; i <= steps; i++)
            {
                Vector2 to = from + delta * ((float)i / steps);
                StandIn.Engine.SetMousePosition(to.x, to.y);
                StandIn.Engine.Frame();
            }
            Up((int)button);
            return pressed;
        }

        // The mouse moves to the point and its button goes down for a frame; returns what the input module's press took.
        private static GameObject Down(Vector2 screenPoint, int b)
        {
            Canvas.ForceUpdateCanvases();
            if (!Ready()) return null;
            StandIn.Engine.SetMousePosition(screenPoint.x, screenPoint.y);
            StandIn.Engine.SetMouseButton(b, true);
            StandIn.Engine.Frame();
            return Buttons[b] != null ? Buttons[b].pointerPress : null;
        }

        private static void Up(int b)
        {
            StandIn.Engine.SetMouseButton(b, false);
            StandIn.Engine.Frame();
        }

        /// <summary>Turns the wheel over the middle of a UI element by some notches (up positive).</summary>
        public static GameObject Scroll(GameObject target, float notches)
        {
            Canvas.ForceUpdateCanvases();
            MoveTo(CenterOf(target));
            return Scroll(new Vector2(0f, notches));
        }

        /// <summary>
        /// Types into the focused input field (select one first, e.g. by clicking it). '\b' deletes,
        /// '\n' submits a single-line field, '\u001b' cancels the edit. False when no field has focus.
        /// </summary>
        public static bool Type(string text)
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            TMP_InputField field = selected != null ? selected.GetComponent<TMP_InputField>() : null;
            if (field == null || !field.isFocused) return false;
            field.Type(text);
            return true;
        }

        /// <summary>Sends Submit (the Enter key's event) to the selected object.</summary>
        public static bool Submit()
        {
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && ExecuteEvents.Execute(selected, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        }

        /// <summary>
        /// The visible UI label (TMP or UI text) reading the given text, without rich-text tags: an exact
        /// match first, else one differing only in case, else the first label containing it (ignoring case).
        /// Topmost canvases are searched first. Null when none is visible.
        /// </summary>
        public static GameObject FindByLabel(string label)
        {
            Canvas.ForceUpdateCanvases();
            string wanted = label.Trim();
            GameObject ignoringCase = null, partial = null;
            foreach (Canvas root in Canvas.Roots())
            {
                foreach (Graphic g in root.GetComponentsInChildren<Graphic>())
                {
                    string shown = g is TMP_Text tmp ? TextMetrics.Plain(tmp.text, tmp.richText) : g is Text text ? TextMetrics.Plain(text.text, text.supportRichText) : null;
                    if (string.IsNullOrEmpty(shown) || !Visible(g)) continue;
                    shown = shown.Trim();
                    if (shown == wanted) return g.gameObject;
                    if (ignoringCase == null && string.Equals(shown, wanted, StringComparison.OrdinalIgnoreCase)) ignoringCase = g.gameObject;
                    if (partial == null && shown.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) partial = g.gameObject;
                }
            }
            return ignoringCase ?? partial;
        }

        /// <summary>Shown: enabled, not transparent, not faded out by a CanvasGroup, on screen and inside its masks.</summary>
        public static bool Visible(Graphic g)
        {
            if (g == null || !g.isActiveAndEnabled || g.canvas == null || g.color.a <= 0.01f) return false;
            if (CanvasGroup.Alpha(g.transform) <= 0.01f) return false;
            Vector2 center = CenterOf(g.gameObject);
            if (center.x < 0f || center.y < 0f || center.x > Screen.width || center.y > Screen.height) return false;
            for (Transform t = g.transform.parent; t != null; t = t.parent)
            {
                RectMask2D rectMask = t.GetComponent<RectMask2D>();
                if (rectMask != null && !rectMask.IsRaycastLocationValid(center, null)) return false;
                Mask mask = t.GetComponent<Mask>();
                if (mask != null && !mask.IsRaycastLocationValid(center, null)) return false;
            }
            return true;
        }
    }
}
