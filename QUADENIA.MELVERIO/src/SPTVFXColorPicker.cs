/*
 * Provides an HSV color editor with a saturation/value square, a hue strip, an opaque preview
 * swatch and a hex field. An intensity field appears for HDR colors and an opacity field when
 * alpha is editable. Create stores the get/set delegates, Build creates the child controls, and
 * Read loads the current color into hue, saturation, value, an intensity multiplier and alpha.
 * Every edit path (dragging, hex, number fields, Choose) updates that state and calls Apply, which
 * rebuilds the color, records it, passes it to the setter and refreshes the display. Begin and End
 * bracket each edit so the optional callbacks fire once per drag or commit. Outside an edit,
 * Update re-reads the external color whenever it differs from the last one seen.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

internal sealed class SPTVFXColorPicker : MonoBehaviour
{
    private Func<Color> _get = null!;
    private Action<Color> _set = null!;
    private Action? _begin;
    private Action? _end;
    private float _hue;
    private float _saturation;
    private float _value;
    private float _alpha;
    private bool _editAlpha;
    /// <summary>
    /// Set between Begin and End, for text commits as well as drags, and it stops Update from
    /// re-reading during that time.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// The last color read from or written through the delegates, which Update and Refresh compare
    /// against to detect outside changes.
    /// </summary>
    private Color _last;
    private RawImage _sv = null!;
    private Image _preview = null!;
    private RectTransform _svCursor = null!;
    private RectTransform _hueCursor = null!;
    private TMP_InputField? _intensityInput;
    private TMP_InputField? _alphaInput;
    private Texture2D _svTexture = null!;
    private Texture2D _hueTexture = null!;
    /// <summary>
    /// HDR multiplier equal to the brightest channel (at least 1 when read), so the stored HSV
    /// value stays within the visible range.
    /// </summary>
    private float _intensity = 1f;
    private float _maxValue = 1f;
    /// <summary>
    /// Starts at -1, outside the hue range, so the first Gradient call always paints the square.
    /// </summary>
    private float _gradientHue = -1f;
    /// <summary>
    /// Holds the last text Display wrote into each field, so onEndEdit can ignore commits that
    /// changed nothing.
    /// </summary>
    private string _displayHex = "";
    private string _displayIntensity = "";
    private string _displayAlpha = "";

    internal RectTransform Rect => (RectTransform)transform;
    internal TMP_InputField Hex { get; private set; } = null!;

    internal static SPTVFXColorPicker Create(Transform parent, TMP_FontAsset font,
        string name, float left, float top, float width, float height,
        Func<Color> get, Action<Color> set, Action? begin = null, Action? end = null,
        float maxValue = 1f, bool editAlpha = false)
    {
        var picker = Box(name, parent, left, top, width, height).gameObject.AddComponent<SPTVFXColorPicker>();
        picker._get = get;
        picker._set = set;
        picker._begin = begin;
        picker._end = end;
        picker._editAlpha = editAlpha;
        var value = get();
        // Raises the limit to the current brightest channel so an existing HDR color is not
        // clamped, for example get returning (2.5, 1, 0) with maxValue 1 gives 2.5 and shows the
        // intensity field.
        picker._maxValue = Mathf.Max(1f, maxValue, value.r, value.g, value.b);
        picker.Build(font, width, height);
        picker.Read(value);
        return picker;
    }

    private void Build(TMP_FontAsset font, float width, float height)
    {
        const float hex = 30;
        // The hex row takes 30 px, and the intensity/opacity row adds 32 px when either field
        // exists.
        var auxiliary = _maxValue > 1f || _editAlpha ? hex + 32 : hex;
        // The square height is what is left after the rows, for example a height of 200 with an
        // extra row gives 200 - 62 - 8 = 130, with a floor of 42.
        var picker = Mathf.Max(42f, height - auxiliary - 8f);
        // Width is reserved for the 18 px hue strip, two 8 px gaps and the 32 px preview.
        var visual = Mathf.Max(70f, width - 18f - 8f - 8f - 32f);
        _sv = Box("Saturation value", transform, 0f, 0f, visual, picker).gameObject.AddComponent<RawImage>();
        _svTexture = Texture(64, 64);
        _sv.texture = _svTexture;
        var hue = Box("Hue", transform, visual + 8f, 0f, 18f, picker).gameObject.AddComponent<RawImage>();
        _hueTexture = Texture(1, 64);
        for (var i = 0; i < 64; i++)
            _hueTexture.SetPixel(0, i, Color.HSVToRGB(i / 63f, 1f, 1f));
        _hueTexture.Apply(false, false);
        hue.texture = _hueTexture;
        _preview = Paint(Box("Current color", transform, visual + 34f, 0f, 32f, 32f), Color.white);
        _svCursor = Cursor("SV cursor", _sv.rectTransform, 8f, 8f);
        _hueCursor = Cursor("Hue cursor", hue.rectTransform, 22f, 3f);
        var area = _sv.gameObject.AddComponent<UiDragField>();
        area.OnStarted = Begin;
        area.OnCompleted = End;
        area.OnNormalized = p =>
        {
            _saturation = p.x;
            _value = p.y;
            Apply();
        };
        var bar = hue.gameObject.AddComponent<UiDragField>();
        bar.OnStarted = Begin;
        bar.OnCompleted = End;
        bar.OnNormalized = p =>
        {
            // Gradient runs before Apply so the square is repainted for the new hue.
            _hue = p.y;
            Gradient();
            Apply();
        };
        Label("HEX", transform, font, 0f, picker + 8f, 38f, 28f);
        Hex = Field("Hex color", transform, font, 42f, picker + 8f, width - 42f, 28f);
        Hex.characterLimit = 9;
        Hex.onEndEdit.AddListener(text =>
        {
            // Leaving the field with its text unchanged (trimmed, case-insensitive) applies
            // nothing, and an invalid hex restores the displayed text.
            if (SameDisplay(text, _displayHex)) return;
            if (!SetHex(text))
                Display();
        });
        var y = picker + hex + 10;
        // When both number fields exist they split the row with a 10 px gap, for example a width
        // of 240 gives 115 each.
        var numberWidth = _maxValue > 1f && _editAlpha ? (width - 10) / 2f : width;
        if (_maxValue > 1f)
        {
            Label("Intensity", transform, font, 0f, y, 58f, 28f);
            _intensityInput = Field("Color intensity", transform, font, 62f, y, numberWidth - 62f, 28f);
            _intensityInput.onEndEdit.AddListener(text =>
            {
                if (!SameDisplay(text, _displayIntensity))
                    Number(text, v => _intensity = Mathf.Clamp(v, 0f, _maxValue));
            });
        }
        if (_editAlpha)
        {
            var alphaX = _maxValue > 1f ? numberWidth + 10 : 0f;
            Label("Opacity", transform, font, alphaX, y, 58f, 28f);
            _alphaInput = Field("Color opacity", transform, font, alphaX + 62f, y, numberWidth - 62f, 28f);
            _alphaInput.onEndEdit.AddListener(text =>
            {
                if (!SameDisplay(text, _displayAlpha))
                    Number(text, v => _alpha = Mathf.Clamp01(v));
            });
        }
    }

    private static bool SameDisplay(string input, string display)
    {
        return string.Equals(input?.Trim(), display, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parsing uses the invariant culture, so only '.' is a decimal point. Unparsable, NaN or
    /// infinite input restores the fields, and the finally block keeps End paired with Begin even
    /// if the choose delegate or Apply throws.
    /// </summary>
    private void Number(string text, Action<float> choose)
    {
        if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
            float.IsNaN(number) || float.IsInfinity(number))
        {
            Display();
            return;
        }

        Begin();
        try
        {
            choose(number);
            Apply();
        }
        finally
        {
            End();
        }
    }

    internal bool SetHex(string text)
    {
        if (!TryHex(text, out var color))
            return false;
        // Alpha is taken only from an eight-digit hex while alpha is editable. A six-digit hex
        // keeps the current alpha, and the current intensity still scales the result, so #FF0000
        // at intensity 2 sets (2, 0, 0).
        var hasAlpha = text.Trim().TrimStart('#').Length == 8 && _editAlpha;
        Begin();
        try
        {
            Color.RGBToHSV(color, out _hue, out _saturation, out _value);
            if (hasAlpha)
                _alpha = color.a;
            Gradient();
            Apply();
        }
        finally
        {
            End();
        }
        return true;
    }

    internal void Choose(Color color)
    {
        Begin();
        try
        {
            Color.RGBToHSV(color, out _hue, out _saturation, out _value);
            if (_editAlpha)
                _alpha = color.a;
            Gradient();
            Apply();
        }
        finally
        {
            End();
        }
    }

    internal static bool TryHex(string input, out Color color)
    {
        color = Color.white;
        if (string.IsNullOrWhiteSpace(input)) return false;
        // TrimStart removes every leading '#', and the length check rejects short forms such as
        // "#abc" before parsing.
        var text = input.Trim().TrimStart('#');
        return (text.Length == 6 || text.Length == 8) &&
               ColorUtility.TryParseHtmlString("#" + text, out color);
    }

    internal void Refresh()
    {
        if (_get != null && !_dragging && _get() != _last)
            Read(_get());
    }

    private void Update()
    {
        // Skipping the re-read during an edit keeps values echoed back through the delegates from
        // resetting the cursors mid-drag.
        if (!_dragging && _get != null && _get() != _last)
            Read(_get());
    }

    private void Read(Color color)
    {
        _last = color;
        _alpha = color.a;
        // Splits an HDR color into a multiplier and a normalized color, for example (2, 1, 0.5)
        // gives intensity 2 and (1, 0.5, 0.25), which is hue 20/360 ≈ 0.056, saturation 0.75 and
        // value 1.
        _intensity = Mathf.Max(1f, color.r, color.g, color.b);
        Color.RGBToHSV(new Color(color.r / _intensity, color.g / _intensity, color.b / _intensity),
            out _hue, out _saturation, out _value);
        Gradient();
        Display();
    }

    private void Begin()
    {
        // The guards make Begin and End idempotent, so each callback fires once per edit and End
        // does nothing if no edit is open.
        if (_dragging) return;
        _dragging = true;
        _begin?.Invoke();
    }

    private void End()
    {
        if (!_dragging) return;
        _dragging = false;
        _end?.Invoke();
    }

    private void OnDisable()
    {
        // Closes an edit that is still open when the picker is hidden, so the end callback is not
        // left pending.
        End();
    }

    private void Apply()
    {
        var color = Color.HSVToRGB(_hue, _saturation, _value);
        color.r *= _intensity;
        color.g *= _intensity;
        color.b *= _intensity;
        color.a = _alpha;
        // _last is recorded before the setter runs so Update does not treat this picker's own
        // write as an outside change.
        _last = color;
        _set?.Invoke(color);
        Display();
    }

    private void Display()
    {
        // The preview and hex show the unscaled color with full opacity in the swatch, while
        // intensity appears only in its own field.
        var visible = Color.HSVToRGB(_hue, _saturation, _value);
        _preview.color = new Color(visible.r, visible.g, visible.b, 1f);
        // The cursors are anchored at the parent's bottom-left, so saturation and value map
        // directly to pixel offsets, and x = 9 centers the hue cursor on the 18 px strip.
        _svCursor.anchoredPosition = new Vector2(_saturation * _sv.rectTransform.rect.width,
            _value * _sv.rectTransform.rect.height);
        _hueCursor.anchoredPosition = new Vector2(9f, _hue * ((RectTransform)_hueCursor.parent).rect.height);
        visible.a = _alpha;
        // Alpha is written into the hex only when it is editable and below 0.999, for example
        // alpha 0.5 adds the digits 80.
        _displayHex = "#" + (_editAlpha && _alpha < 0.999f ? ColorUtility.ToHtmlStringRGBA(visible) : ColorUtility.ToHtmlStringRGB(visible));
        Hex.SetTextWithoutNotify(_displayHex);
        _displayIntensity = _intensity.ToString("0.###", CultureInfo.InvariantCulture);
        _displayAlpha = _alpha.ToString("0.###", CultureInfo.InvariantCulture);
        if (_intensityInput != null)
            _intensityInput.SetTextWithoutNotify(_displayIntensity);
        if (_alphaInput != null)
            _alphaInput.SetTextWithoutNotify(_displayAlpha);
    }

    private void Gradient()
    {
        // Repainting is skipped when the hue has not changed, because each repaint is 4096
        // SetPixel calls.
        if (Mathf.Abs(_gradientHue - _hue) < .00001f) return;
        _gradientHue = _hue;
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
                _svTexture.SetPixel(x, y, Color.HSVToRGB(_hue, x / 63f, y / 63f));
        }
        _svTexture.Apply(false, false);
    }

    private void OnDestroy()
    {
        // Both textures are created in code, so they are destroyed here along with the picker.
        if (_svTexture != null) Destroy(_svTexture);
        if (_hueTexture != null) Destroy(_hueTexture);
    }

    private static Texture2D Texture(int width, int height)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }

    private static RectTransform Box(string name, Transform parent, float x, float y, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        // Top-left anchors and pivot let callers give y downward from the parent's top, which is
        // why it is negated.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private static Image Paint(RectTransform rect, Color color, bool hit = false)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = hit;
        rect.gameObject.AddComponent<SPTVFXFixedColor>();
        return image;
    }

    private static RectTransform Cursor(string name, RectTransform parent, float width, float height)
    {
        var cursor = Box(name, parent, 0f, 0f, width, height);
        // Re-anchored to the bottom-left with a centred pivot, so anchoredPosition places the
        // cursor's centre in parent pixels.
        cursor.anchorMin = cursor.anchorMax = Vector2.zero;
        cursor.pivot = new Vector2(.5f, .5f);
        Paint(cursor, Color.black);
        // A white inner rect inset by 1 px over the black one draws an outlined marker, and the
        // Max keeps the thin hue cursor at least 1 px tall.
        Paint(Box("Center", cursor, 1f, 1f, width - 2f, Mathf.Max(1f, height - 2f)), Color.white);
        return cursor;
    }

    private static TextMeshProUGUI Label(string text, Transform parent, TMP_FontAsset font, float x, float y, float width, float height)
    {
        var label = Box(text, parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.text = text;
        label.fontSize = 11;
        label.alignment = TextAlignmentOptions.MidlineLeft;
        label.color = SPTVFXUITheme.Text;
        label.raycastTarget = false;
        SPTVFXUITheme.Track(label, label.color);
        return label;
    }

    private static TMP_InputField Field(string name, Transform parent, TMP_FontAsset font,
        float x, float y, float width, float height)
    {
        var control = Box(name, parent, x, y, width, height);
        var box = Paint(control, SPTVFXUITheme.Control, true);
        var text = Label("", control, font, 7f, 0f, width - 14f, height);
        var input = control.gameObject.AddComponent<TMP_InputField>();
        input.textViewport = (RectTransform)text.transform;
        input.textComponent = text;
        input.targetGraphic = box;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        input.customCaretColor = true;
        input.caretColor = SPTVFXUITheme.Text;
        input.selectionColor = SPTVFXUITheme.RangeSelection;
        EditorTextInput.Watch(input);
        return input;
    }
}
