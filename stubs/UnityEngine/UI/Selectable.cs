// Stands in for UnityEngine.UI's Selectable, Navigation, ColorBlock, Button, Toggle, ToggleGroup, Slider
// and Scrollbar: they keep what the code sets, take pointer and submit events as the engine's do, and
// fire onClick/onValueChanged to the listeners. State colours are kept, not drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        [System.Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private bool _interactable = true;
        private bool _pointerInside, _pointerDown, _hasSelection;

        public Navigation navigation = Navigation.defaultNavigation;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        public bool interactable
        {
            get => _interactable;
            set { if (_interactable == value) return; _interactable = value; if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); DoStateTransition(currentSelectionState, false); }
        }

        /// <summary>Usable when set interactable and no CanvasGroup above forbids it.</summary>
        public virtual bool IsInteractable() => _interactable && CanvasGroup.AllowsInteraction(transform);

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (_pointerDown) return SelectionState.Pressed;
                if (_hasSelection) return SelectionState.Selected;
                if (_pointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        /// <summary>Tints the target graphic with the colour of the state, as the ColorTint transition does.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // SpriteSwap and Animation do nothing here, where Unity swaps the sprite or sets the
            // animator trigger for the state.
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            Color tint = state == SelectionState.Disabled ? colors.disabledColor : state == SelectionState.Pressed ? colors.pressedColor
                : state == SelectionState.Selected ? colors.selectedColor : state == SelectionState.Highlighted ? colors.highlightedColor : colors.normalColor;
            targetGraphic.CrossFadeColor(tint * colors.colorMultiplier, instant ? 0f : colors.fadeDuration, true, true);
        }

        protected override void OnEnable() { base.OnEnable(); DoStateTransition(currentSelectionState, true); }
        protected override void OnDisable() { _pointerInside = _pointerDown = _hasSelection = false; base.OnDisable(); }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // A pointer press selects the control, unless it takes no navigation.
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            _pointerDown = true;
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _pointerDown = false;
            DoStateTransition(currentSelectionState, false);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { _pointerInside = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerExit(PointerEventData eventData) { _pointerInside = false; DoStateTransition(currentSelectionState, false); }
        public virtual void OnSelect(BaseEventData eventData) { _hasSelection = true; DoStateTransition(currentSelectionState, false); }
        public virtual void OnDeselect(BaseEventData eventData) { _hasSelection = false; DoStateTransition(currentSelectionState, false); }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A copy made by Instantiate has none of the listeners added at run time, as in the engine.
        internal override void OnCloned() => onClick = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        /// <summary>
        /// Submit only clicks here; Unity also shows the pressed tint and then fades it back.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        private ToggleGroup _group;
        private Graphic _graphic;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        internal override void OnCloned() => onValueChanged = new ToggleEvent();

        /// <summary>The check mark: shown (alpha 1) while on.</summary>
        public Graphic graphic { get => _graphic; set { _graphic = value; PlayEffect(); } }

        public ToggleGroup group
        {
            get => _group;
            set
            {
                if (_group != null) _group.UnregisterToggle(this);
                _group = value;
                if (_group != null && IsActive())
                {
                    _group.RegisterToggle(this);
                    if (_isOn) _group.NotifyToggleOn(this);
                }
                PlayEffect();
            }
        }

        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            _isOn = value;
            // In an active group a toggle that is on turns the others off, and the last one on
            // stays on unless the group allows none.
            if (_group != null && _group.isActiveAndEnabled && IsActive())
            {
                if (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff))
                {
                    _isOn = true;
                    _group.NotifyToggleOn(this, sendCallback);
                }
            }
            PlayEffect();
            if (sendCallback) onValueChanged.Invoke(_isOn);
        }

        private void PlayEffect()
        {
            // The check mark's alpha is set at once here; Unity cross-fades it over 0.1 s when the
            // toggle uses its Fade transition.
            if (_graphic != null) _graphic.canvasRenderer.SetAlpha(_isOn ? 1f : 0f);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Enabling a toggle that is on does not turn the group's other toggles off here, while
            // Unity's OnEnable also notifies the group.
            if (_group != null) _group.RegisterToggle(this);
            PlayEffect();
        }

        protected override void OnDisable()
        {
            if (_group != null) _group.UnregisterToggle(this);
            base.OnDisable();
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }

        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    public class ToggleGroup : UIBehaviour
    {
        private List<Toggle> _toggles = new List<Toggle>();
        public bool allowSwitchOff;
        // A copied group gathers its own toggles as they are enabled.
        internal override void OnCloned() => _toggles = new List<Toggle>();

        public void RegisterToggle(Toggle toggle) { if (!_toggles.Contains(toggle)) _toggles.Add(toggle); }
        public void UnregisterToggle(Toggle toggle) => _toggles.Remove(toggle);

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            // A toggle that is not registered with the group is accepted here; Unity throws an
            // ArgumentException for it.
            foreach (Toggle other in _toggles.ToArray())
            {
                if (other == toggle || other == null) continue;
                if (sendCallback) other.isOn = false; else other.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => _toggles.Exists(t => t != null && t.isOn);
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        private float _minValue, _maxValue = 1f, _value;
        private bool _wholeNumbers;
        private RectTransform _fillRect, _handleRect;
        private Vector2 _offset;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        internal override void OnCloned() => onValueChanged = new SliderEvent();
        public Direction direction = Direction.LeftToRight;
        public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public float minValue { get => _minValue; set { _minValue = value; Set(_value, true); UpdateVisuals(); } }
        public float maxValue { get => _maxValue; set { _maxValue = value; Set(_value, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => _wholeNumbers; set { _wholeNumbers = value; Set(_value, true); UpdateVisuals(); } }
        public virtual float value { get => _wholeNumbers ? Mathf.Round(_value) : _value; set => Set(value, true); }

        public float normalizedValue
        {
            get => Mathf.Approximately(_minValue, _maxValue) ? 0f : Mathf.InverseLerp(_minValue, _maxValue, value);
            set => this.value = Mathf.Lerp(_minValue, _maxValue, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) clamped = Mathf.Round(clamped);
            if (_value == clamped) return;
            _value = clamped;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(clamped);
        }

        private int axis => direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
        private bool reverse => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        /// <summary>Moves the fill and handle anchors to the value, as the engine's slider does.</summary>
        private void UpdateVisuals()
        {
            float n = normalizedValue;
            // The fill always moves by its anchors here; Unity sets fillAmount instead when the
            // fill is a Filled image.
            if (_fillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (reverse) min[axis] = 1f - n; else max[axis] = n;
                _fillRect.anchorMin = min; _fillRect.anchorMax = max;
            }
            if (_handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                min[axis] = max[axis] = reverse ? 1f - n : n;
                _handleRect.anchorMin = min; _handleRect.anchorMax = max;
            }
        }

        // The area a pointer maps onto the value: the handle's parent, else the fill's, else the slider.
        private RectTransform ClickRect
        {
            get
            {
                if (_handleRect != null && _handleRect.parent is RectTransform h) return h;
                if (_fillRect != null && _fillRect.parent is RectTransform f) return f;
                // Unity ignores presses and drags when neither the handle nor the fill has a
                // RectTransform parent; here the slider's own rect takes them.
                return transform as RectTransform;
            }
        }

        private void UpdateDrag(PointerEventData eventData, Camera cam)
        {
            RectTransform clickRect = ClickRect;
            if (clickRect == null || clickRect.rect.size[axis] <= 0f) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(clickRect, eventData.position, cam, out Vector2 local)) return;
            local -= clickRect.rect.position;
            float v = Mathf.Clamp01((local - _offset)[axis] / clickRect.rect.size[axis]);
            normalizedValue = reverse ? 1f - v : v;
        }

        private bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            _offset = Vector2.zero;
            // A press on the handle keeps the handle where it was grabbed; elsewhere the value jumps to the pointer.
            if (_handleRect != null && RectTransformUtility.RectangleContainsScreenPoint(_handleRect, eventData.position, eventData.enterEventCamera))
            {
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_handleRect, eventData.position, eventData.pressEventCamera, out Vector2 local))
                    _offset = local;
            }
            else UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            UpdateDrag(eventData, eventData.pressEventCamera);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        private float _value, _size = 0.2f;
        private int _numberOfSteps;
        private RectTransform _handleRect;
        private Vector2 _offset;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        internal override void OnCloned() => onValueChanged = new ScrollEvent();
        public Direction direction = Direction.LeftToRight;
        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public float size { get => _size; set { _size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public int numberOfSteps { get => _numberOfSteps; set { _numberOfSteps = value; Set(_value, true); } }

        public float value
        {
            get
            {
                float v = _value;
                if (_numberOfSteps > 1) v = Mathf.Round(v * (_numberOfSteps - 1)) / (_numberOfSteps - 1);
                return v;
            }
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            float old = _value;
            _value = Mathf.Clamp01(input);
            if (old == _value) return;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(value);
        }

        private int axis => direction == Direction.LeftToRight || direction == Direction.RightToLeft ? 0 : 1;
        private bool reverse => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        /// <summary>Sizes and places the handle inside its parent from size and value.</summary>
        private void UpdateVisuals()
        {
            if (_handleRect == null) return;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1f - _size);
            if (reverse) { min[axis] = 1f - movement - _size; max[axis] = 1f - movement; }
            else { min[axis] = movement; max[axis] = movement + _size; }
            _handleRect.anchorMin = min; _handleRect.anchorMax = max;
        }

        private RectTransform Container => _handleRect != null ? _handleRect.parent as RectTransform : null;

        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform container = Container;
            if (eventData.button != PointerEventData.InputButton.Left || container == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Vector2 handleCorner = local - _offset - container.rect.position - (_handleRect.rect.size - _handleRect.sizeDelta) * 0.5f;
            float remaining = (axis == 0 ? container.rect.width : container.rect.height) * (1f - _size);
            if (remaining <= 0f) return;
            float v = handleCorner[axis] / remaining;
            Set(reverse ? 1f - v : v, true);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left || Container == null) return;
            _offset = Vector2.zero;
            if (RectTransformUtility.RectangleContainsScreenPoint(_handleRect, eventData.pressPosition, eventData.enterEventCamera)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(_handleRect, eventData.pressPosition, eventData.pressEventCamera, out Vector2 local))
                _offset = local - _handleRect.rect.center;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            UpdateDrag(eventData);
        }

        /// <summary>A press beside the handle moves the value one handle size towards the pointer.</summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            if (!IsActive() || !IsInteractable() || eventData.button != PointerEventData.InputButton.Left || _handleRect == null) return;
            if (RectTransformUtility.RectangleContainsScreenPoint(_handleRect, eventData.position, eventData.enterEventCamera)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_handleRect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            float along = local[axis] - _handleRect.rect.center[axis];
            // A zero size steps by 0.1 here; in Unity the step is the size, so a zero-size bar
            // does not move.
            float step = _size > 0f ? _size : 0.1f;
            // One press gives one step here. Unity repeats the step each frame while the pointer
            // stays down without dragging, until the handle lies under the pointer.
            value += (reverse ? -1f : 1f) * Mathf.Sign(along) * step;
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
