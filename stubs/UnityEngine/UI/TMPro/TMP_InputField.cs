// Stands in for TMPro.TMP_InputField (and the little of UnityEngine.UI.InputField the code reads): a
// selected field takes focus, typed characters (StandInPointer.Type) edit its text at the caret within
// the content type and character limit, and onValueChanged, onSubmit, onEndEdit, onSelect and
// onDeselect fire as the engine's field fires them. The text is shown through textComponent.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";
        private string _originalText = "";
        private bool _allowInput;
        private bool _wasCanceled;
        private int _anchor, _focus;
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public OnValidateInput onValidateInput { get; set; }

        internal override void OnCloned()
        {
            onValueChanged = new OnChangeEvent(); onEndEdit = new SubmitEvent(); onSubmit = new SubmitEvent();
            onSelect = new SelectionEvent(); onDeselect = new SelectionEvent(); _allowInput = false;
        }

        public RectTransform textViewport;
        public TMP_Text textComponent { get => _textComponent; set { _textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => _placeholder; set { _placeholder = value; UpdateLabel(); } }
        public ContentType contentType = ContentType.Standard;
        public LineType lineType = LineType.SingleLine;
        public int characterLimit;
        public bool readOnly;
        public bool richText = true;
        public bool onFocusSelectAll = true;
        public bool resetOnDeActivation = true;
        public bool restoreOriginalTextOnEscape = true;
        public bool customCaretColor;
        public Color caretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth = 1;
        public float caretBlinkRate = 0.85f;
        public Color selectionColor = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);

        public bool isFocused => _allowInput;

        public string text { get => _text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        public int caretPosition { get => _focus; set { selectionAnchorPosition = value; selectionFocusPosition = value; } }
        public int selectionAnchorPosition { get => _anchor; set => _anchor = Mathf.Clamp(value, 0, _text.Length); }
        public int selectionFocusPosition { get => _focus; set => _focus = Mathf.Clamp(value, 0, _text.Length); }

        private void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (_text == value) return;
            // Text set from code is checked like typed text, when the content type asks for it.
            if (contentType != ContentType.Standard && contentType != ContentType.Autocorrected && contentType != ContentType.Custom)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in value) if (Validate(sb.ToString(), sb.Length, c) != '\0') sb.Append(c);
                value = sb.ToString();
            }
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            _text = value;
            _anchor = Mathf.Min(_anchor, _text.Length);
            _focus = Mathf.Min(_focus, _text.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(_text);
        }

        /// <summary>Shows the text (masked for passwords) and the placeholder while the text is empty.</summary>
        private void UpdateLabel()
        {
            if (_textComponent != null)
                _textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', _text.Length) : _text;
            if (_placeholder != null) _placeholder.enabled = string.IsNullOrEmpty(_text);
        }

        /// <summary>The character accepted for the content type at a position, or '\0' when refused.</summary>
        private char Validate(string current, int pos, char ch)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber:
                case ContentType.Pin:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && contentType == ContentType.IntegerNumber && current.IndexOf('-') < 0) return ch;
                    return '\0';
                case ContentType.DecimalNumber:
                    if (ch >= '0' && ch <= '9') return ch;
                    if (ch == '-' && pos == 0 && current.IndexOf('-') < 0) return ch;
                    if ((ch == '.' || ch == ',') && current.IndexOf('.') < 0 && current.IndexOf(',') < 0) return ch;
                    return '\0';
                case ContentType.Alphanumeric:
                    return char.IsLetterOrDigit(ch) ? ch : '\0';
                case ContentType.Name:
                    return char.IsLetter(ch) || ch == ' ' || ch == '\'' || ch == '-' ? ch : '\0';
                case ContentType.EmailAddress:
                    return char.IsLetterOrDigit(ch) || "@.!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0 ? ch : '\0';
                default:
                    return ch;
            }
        }

        /// <summary>
        /// Focus is taken at once here, while the TMP field only flags activation and takes focus
        /// in its next LateUpdate, so isFocused turns true a frame later there; this stub also does
        /// not require a text component with a font, which the TMP field checks before it
        /// activates.
        /// </summary>
        public void ActivateInputField()
        {
            if (_allowInput || !IsActive() || !IsInteractable()) return;
            _allowInput = true;
            _wasCanceled = false;
            _originalText = _text;
            if (onFocusSelectAll) { _anchor = 0; _focus = _text.Length; }
            else _anchor = _focus = _text.Length;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!_allowInput) return;
            _allowInput = false;
            if (IsInteractable())
            {
                if (_wasCanceled && restoreOriginalTextOnEscape) text = _originalText;
                if (resetOnDeActivation || clearSelection) _anchor = _focus = 0;
                onEndEdit.Invoke(_text);
            }
            UpdateLabel();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(_text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(_text);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            // A press always selects the field, whatever its navigation.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) ActivateInputField();
        }

        /// <summary>
        /// Takes typed characters as the focused field takes key presses: '\b' deletes, '\n' or '\r'
        /// ends a single line (onSubmit, then onEndEdit) or breaks a multi-line one, '\u001b' (Escape)
        /// cancels and restores the text the edit began with; other characters replace the selection.
        /// </summary>
        internal void Type(string input)
        {
            foreach (char c in input)
            {
                if (!_allowInput) return;
                if (c == '\u001b')
                {
                    _wasCanceled = true;
                    DeactivateInputField();
                    Release();
                    continue;
                }
                if (c == '\n' || c == '\r')
                {
                    if (lineType != LineType.MultiLineNewline)
                    {
                        onSubmit.Invoke(_text);
                        DeactivateInputField();
                        Release();
                        continue;
                    }
                }
                if (readOnly) continue;
                if (c == '\b') { Backspace(); continue; }
                Insert(c == '\r' ? '\n' : c);
            }
        }

        private void Release()
        {
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        private void Backspace()
        {
            int start = Math.Min(_anchor, _focus), end = Math.Max(_anchor, _focus);
            if (start == end) { if (start == 0) return; start--; }
            string changed = _text.Remove(start, end - start);
            _anchor = _focus = start;
            SetText(changed, true);
            _anchor = _focus = start;
        }

        private void Insert(char c)
        {
            int start = Math.Min(_anchor, _focus), end = Math.Max(_anchor, _focus);
            string rest = _text.Remove(start, end - start);
            if (characterLimit > 0 && rest.Length >= characterLimit) return;
            if (onValidateInput != null) c = onValidateInput(rest, start, c);
            else c = Validate(rest, start, c);
            if (c == '\0') return;
            _anchor = _focus = start + 1;
            SetText(rest.Insert(start, c.ToString()), true);
            _anchor = _focus = start + 1;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>The engine's older input field; the code only asks whether one has focus.</summary>
    public class InputField : Selectable
    {
        public bool isFocused { get; private set; }
        public override void OnSelect(EventSystems.BaseEventData eventData) { base.OnSelect(eventData); isFocused = IsActive() && IsInteractable(); }
        public override void OnDeselect(EventSystems.BaseEventData eventData) { isFocused = false; base.OnDeselect(eventData); }
    }
}
