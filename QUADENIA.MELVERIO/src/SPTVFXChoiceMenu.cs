/*
 * Shows a single popup menu on the root canvas and routes the other entry points through it. Show
 * builds a full-screen overlay layer with a transparent close shield and a scrolling panel of rows
 * placed next to the anchor, and adds a search box when there are more than eight choices. Only
 * one menu exists at a time, held in the static _open. Show closes any previous menu first, and
 * each row closes the menu before running its action. ShowNumber adds a numeric input to the title
 * row, and ShowNested walks a '/'-separated label tree one level at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

internal sealed class SPTVFXChoiceMenu : MonoBehaviour
{
    private static SPTVFXChoiceMenu _open;
    /// <summary>
    /// This is the frame of the last Close, and it starts at −1. OwnsInput stays true for the rest
    /// of that frame as well as while a menu is open.
    /// </summary>
    private static int _closedFrame = -1;
    private RectTransform _anchor;
    /// <summary>
    /// Holds the options of the open menu, and is reset to an empty array on Close.
    /// </summary>
    internal static KeyValuePair<string, Action>[] CurrentChoices { get; private set; } = new KeyValuePair<string, Action>[0];
    internal static bool IsOpen => _open != null;
    internal static bool OwnsInput => _open != null || _closedFrame == Time.frameCount;
    /// <summary>
    /// Opens a two-row menu: a disabled title row that holds the input field, and an Apply row that
    /// runs Submit.
    /// </summary>
    internal static void ShowNumber(RectTransform anchor, TMP_FontAsset font, string title, float value,
        float minimum, float maximum, Action<float> apply)
    {
        TMP_InputField field = null;
        void Submit()
        {
            // Parsing uses the invariant culture and accepts only values within minimum..maximum.
            // Otherwise the menu reopens titled with the allowed range and the original value, not
            // the rejected text. The field is still readable here because Close runs first and
            // Destroy only takes effect at the end of the frame.
            if (float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float result)
                && !float.IsNaN(result)
                && result >= minimum && result <= maximum)
            {
                apply(result);
            }
            else
            {
                ShowNumber(anchor, font, minimum + " – " + maximum, value, minimum, maximum, apply);
            }
        }

        Show(anchor, font, new[]
        {
            new KeyValuePair<string, Action>(title, null),
            new KeyValuePair<string, Action>("Apply", Submit)
        });
        // The path follows the names built in Show, and child 0 is the first option row, which
        // here is the title.
        RectTransform titleRow = (RectTransform)_open.transform.Find("Choices/Viewport/Items").GetChild(0);
        titleRow.GetComponent<Button>().interactable = false;
        TextMeshProUGUI titleText = titleRow.GetComponentInChildren<TextMeshProUGUI>();
        // The title label is narrowed to 106 so the input starting at x 116 fits beside it.
        titleText.rectTransform.sizeDelta = new Vector2(106, 32);
        titleText.overflowMode = TextOverflowModes.Ellipsis;
        RectTransform inputRect = SPTVFXUIOverflow.Rect(titleRow, "Custom value", 116, 2, 120, 28);
        Image background = Paint(inputRect, SPTVFXUITheme.Inset);
        SPTVFXConsoleSurface.Round(background);
        TextMeshProUGUI text = Label(inputRect, font, value.ToString("0.##", CultureInfo.InvariantCulture), 8, 0, 104, 28);
        field = inputRect.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = inputRect;
        field.textComponent = text;
        field.targetGraphic = background;
        field.characterLimit = 12;
        field.lineType = TMP_InputField.LineType.SingleLine;
        text.raycastTarget = false;
        EditorTextInput.Watch(field);
        field.SetTextWithoutNotify(value.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A menu over '/'-separated labels ("path/to/joint [node]"): each level lists its leaves and
    /// its folders, a folder opens the next level, and a leaf picks its value. It opens at the
    /// level of the current value; "Clear" picks -1.
    /// </summary>
    internal static void ShowNested(Button anchor, string title, int current, KeyValuePair<string, int>[] options,
        Action<int> pick, Transform owner)
    {
        // The menu is placed against owner when that is a RectTransform, and otherwise against the
        // anchor button.
        RectTransform rect = owner as RectTransform ?? anchor.transform as RectTransform;
        TMP_FontAsset font = anchor.GetComponentInChildren<TMP_Text>(true)?.font;
        string prefix = "";
        // The menu opens at the level of the current value's parent path. For example,
        // "spine/chest/neck [n]" gives the prefix "spine/chest/". If no option matches, the top
        // level is used, and if several match, the last one wins.
        foreach (KeyValuePair<string, int> option in options)
            if (option.Value == current)
            {
                string path = NestedPath(option.Key);
                prefix = path.Substring(0, path.LastIndexOf('/') + 1);
            }

        ShowNestedLevel(rect, font, title, prefix, current, options, pick);
    }

    // The label without its trailing " [node]" part.
    private static string NestedPath(string label)
    {
        // The last " [" is used, so "a/b [x]" becomes "a/b".
        int bracket = label.LastIndexOf(" [", StringComparison.Ordinal);
        return bracket < 0 ? label : label.Substring(0, bracket);
    }

    private static void ShowNestedLevel(RectTransform anchor, TMP_FontAsset font, string title, string prefix, int current,
        KeyValuePair<string, int>[] options, Action<int> pick)
    {
        // The title row names the level. For example, title "Bone" with prefix "spine/chest/"
        // shows "Bone · spine/chest".
        var choices = new List<KeyValuePair<string, Action>> { new(prefix.Length == 0 ? title : title + " · " + prefix.TrimEnd('/'), null) };
        if (prefix.Length > 0)
        {
            // The parent level is found by dropping the last segment. For example, "spine/chest/"
            // becomes "spine/", and "spine/" becomes "" (LastIndexOf gives −1, plus 1 is 0).
            string up = prefix.Substring(0, prefix.TrimEnd('/').LastIndexOf('/') + 1);
            choices.Add(new("‹ Back", () => ShowNestedLevel(anchor, font, title, up, current, options, pick)));
        }

        // Clear is offered only when something is currently selected.
        if (current >= 0)
            choices.Add(new("Clear", () => pick(-1)));
        var folders = new Dictionary<string, List<KeyValuePair<string, int>>>();
        var leaves = new List<KeyValuePair<string, Action>>();
        foreach (KeyValuePair<string, int> option in options)
        {
            // The prefix is matched against the raw label, but slashes are searched for in the
            // bracket-free path, so a '/' inside " [node]" never creates a folder.
            if (!option.Key.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            string rest = NestedPath(option.Key).Substring(prefix.Length);
            int slash = rest.IndexOf('/');
            if (slash < 0)
            {
                int value = option.Value;
                // Leaf text is the rest of the full label, including its " [node]" part, with "● "
                // marking the current value.
                leaves.Add(new((value == current ? "● " : "") + option.Key.Substring(prefix.Length), () => pick(value)));
                continue;
            }

            string folder = rest.Substring(0, slash);
            if (!folders.TryGetValue(folder, out List<KeyValuePair<string, int>> members))
                folders[folder] = members = new List<KeyValuePair<string, int>>();
            members.Add(option);
        }

        // Rows follow the title, Back and Clear rows, with leaves listed before folders.
        choices.AddRange(leaves);
        foreach (KeyValuePair<string, List<KeyValuePair<string, int>>> folder in folders)
        {
            // A folder holding a single joint is shown as that joint, so a deep chain is not one click per level.
            if (folder.Value.Count == 1)
            {
                int value = folder.Value[0].Value;
                choices.Add(new((value == current ? "● " : "") + folder.Value[0].Key.Substring(prefix.Length), () => pick(value)));
                continue;
            }

            // Opening a folder extends the prefix, for example from "spine/" to "spine/chest/".
            string next = prefix + folder.Key + "/";
            choices.Add(new(folder.Key + " ›", () => ShowNestedLevel(anchor, font, title, next, current, options, pick)));
        }

        // Back and folder rows call ShowNestedLevel only after their row has closed this menu, and
        // Show closes again anyway.
        Show(anchor, font, choices);
        // The title row only names the level.
        if (_open != null)
            _open.transform.Find("Choices/Viewport/Items").GetChild(0).GetComponent<Button>().interactable = false;
    }

    /// <summary>
    /// _open is cleared before destruction, so IsOpen is false at once. The object is also
    /// deactivated straight away because Destroy takes effect only at the end of the frame.
    /// </summary>
    internal static void Close()
    {
        if (_open == null)
            return;
        SPTVFXChoiceMenu open = _open;
        _open = null;
        _closedFrame = Time.frameCount;
        CurrentChoices = new KeyValuePair<string, Action>[0];
        open.gameObject.SetActive(false);
        Destroy(open.gameObject);
    }

    /// <summary>
    /// The menu closes itself when its anchor is destroyed or hidden, or when Escape is pressed.
    /// </summary>
    private void Update()
    {
        if (_anchor == null || !_anchor.gameObject.activeInHierarchy
            || Input.GetKeyDown(KeyCode.Escape))
            Close();
    }

    /// <summary>
    /// The previous menu is always closed first. Nothing opens if the anchor is null, has no
    /// canvas, or there are no choices.
    /// </summary>
    internal static void Show(RectTransform anchor, TMP_FontAsset font, IEnumerable<KeyValuePair<string, Action>> choices)
    {
        Close();
        if (anchor == null)
            return;
        Canvas root = anchor.GetComponentInParent<Canvas>()?.rootCanvas;
        if (root == null)
            return;
        KeyValuePair<string, Action>[] options = choices.ToArray();
        if (options.Length == 0)
            return;
        CurrentChoices = options;
        RectTransform layer = SPTVFXUIOverflow.Rect(root.transform, "Choice menu", 0, 0, 1, 1);
        layer.anchorMin = Vector2.zero; layer.anchorMax = Vector2.one; layer.offsetMin = layer.offsetMax = Vector2.zero;
        Canvas layerCanvas = layer.gameObject.AddComponent<Canvas>();
        // The nested canvas uses sorting order 32767, the highest Unity allows, so it draws above
        // other canvases. It needs its own GraphicRaycaster to receive clicks.
        layerCanvas.overrideSorting = true; layerCanvas.sortingOrder = 32767;
        layer.gameObject.AddComponent<GraphicRaycaster>();
        _open = layer.gameObject.AddComponent<SPTVFXChoiceMenu>();
        _open._anchor = anchor;
        Image shield = layer.gameObject.AddComponent<Image>();
        shield.color = Color.clear;
        // The shield covers the whole layer behind the panel, so a click anywhere outside the
        // panel closes the menu.
        Button close = layer.gameObject.AddComponent<Button>();
        close.targetGraphic = shield; close.onClick.AddListener(Close);
        SPTVFXUIStyle.Button(close);
        // Canvases are updated first so layer.rect already has its stretched size when the menu is
        // measured below.
        Canvas.ForceUpdateCanvases();
        // Width is at least 250 or the anchor's width, and at most the layer width minus 16.
        float width = Mathf.Min(Mathf.Max(250, anchor.rect.width), layer.rect.width - 16);
        bool searchable = options.Length > 8;
        float headerHeight = searchable ? 42 : 0f;
        // Height allows 34 per row plus 12, plus 42 for search. For example, 10 searchable options
        // give 42 + 340 + 12 = 394, which is capped at 390 or at the layer height minus 16.
        float height = Mathf.Min(headerHeight + options.Length * 34 + 12, Mathf.Min(390, layer.rect.height - 16));
        // Expressed in this Canvas's coordinate space, not the anchor row's.
        Vector3[] worldCorners = new Vector3[4];
        anchor.GetWorldCorners(worldCorners);
        Vector3 anchorBottomLeft = layer.InverseTransformPoint(worldCorners[0]);
        float x = Mathf.Clamp(anchorBottomLeft.x - layer.rect.xMin,
            8, Mathf.Max(8, layer.rect.width - width - 8));
        // y is the distance from the layer's top edge down to the anchor's bottom edge.
        float y = layer.rect.yMax - anchorBottomLeft.y;
        // If the panel would run past the bottom margin, it is moved up so its bottom meets the
        // anchor's top edge.
        if (y + height > layer.rect.height - 8)
        {
            // Open upward from the anchor's top corner.
            Vector3 anchorTopLeft = layer.InverseTransformPoint(worldCorners[1]);
            y = layer.rect.yMax - anchorTopLeft.y - height;
        }

        // A final clamp keeps an 8-unit margin inside the layer.
        y = Mathf.Clamp(y, 8, Mathf.Max(8, layer.rect.height - height - 8));
        RectTransform panel = SPTVFXUIOverflow.Rect(layer, "Choices", x, y, width, height);
        // Only the panel's base colour is forced fully opaque.
        Color opaque = SPTVFXUITheme.Panel; opaque.a = 1;
        SPTVFXConsoleSurface.Round(Paint(panel, opaque));
        panel.gameObject.AddComponent<SPTVFXFixedColor>();

        RectTransform viewport = SPTVFXUIOverflow.Rect(panel, "Viewport", 4, headerHeight + 4, width - 8, height - headerHeight - 8);
        Paint(viewport, SPTVFXUITheme.Panel);
        viewport.gameObject.AddComponent<RectMask2D>();
        // Content height is 34 per option: each row is 32 tall with a 2-unit gap.
        RectTransform content = SPTVFXUIOverflow.Rect(viewport, "Items", 0, 0, width - 8, options.Length * 34);
        ScrollRect scroll = panel.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false;
        // A scroll sensitivity of 34 matches one row's spacing.
        scroll.inertia = false; scroll.scrollSensitivity = 34;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        var rows = new List<RectTransform>();
        foreach (KeyValuePair<string, Action> pair in options)
        {
            KeyValuePair<string, Action> choice = pair;
            RectTransform rect = SPTVFXUIOverflow.Rect(content, pair.Key, 0, rows.Count * 34, width - 8, 32);
            rows.Add(rect);
            Image image = Paint(rect, SPTVFXUITheme.Header);
            SPTVFXConsoleSurface.Round(image);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image; SPTVFXUIStyle.Button(button);
            Label(rect, font, pair.Key, 10, 0, width - 28, 32).raycastTarget = false;
            // Closing before invoking matters: closing afterwards would destroy any menu the
            // action itself had just opened.
            button.onClick.AddListener(() => { Close(); choice.Value?.Invoke(); });
        }

        if (searchable)
        {
            RectTransform inputRect = SPTVFXUIOverflow.Rect(panel, "Search choices", 6, 6, width - 12, 30);
            Image input = Paint(inputRect, SPTVFXUITheme.Control);
            TextMeshProUGUI text = Label(inputRect, font, "", 8, 0, width - 28, 30);
            TextMeshProUGUI placeholder = Label(inputRect, font, "Search…", 8, 0, width - 28, 30);
            placeholder.color = SPTVFXUITheme.Muted;
            TMP_InputField field = inputRect.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = inputRect; field.textComponent = text;
            field.placeholder = placeholder; field.targetGraphic = input;
            EditorTextInput.Watch(field);
            // Rows are matched on their object name, which is the choice label, as a
            // case-insensitive substring, so the title row can be filtered out too. Matching rows
            // are packed upward and the content shrinks to fit, for example 3 matches give a
            // height of 102.
            field.onValueChanged.AddListener(value =>
            {
                int visible = 0;
                foreach (RectTransform row in rows)
                {
                    bool match = row.name.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                    row.gameObject.SetActive(match);
                    if (match)
                        row.anchoredPosition = new Vector2(0, -34 * visible++);
                }

                content.sizeDelta = new Vector2(width - 8, visible * 34);
                // Scroll back to the first result when searching.
                scroll.verticalNormalizedPosition = 1;
            });
        }

        // The whole layer is registered with the theme once it has been built.
        SPTVFXUITheme.Register(layer.gameObject);
    }

    /// <summary>
    /// Every painted image is tracked by the theme together with its base colour.
    /// </summary>
    private static Image Paint(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        SPTVFXUITheme.Track(image, color);
        return image;
    }

    /// <summary>
    /// Labels use 14-point left-aligned text with no wrapping, and their colour is tracked by the
    /// theme.
    /// </summary>
    private static TextMeshProUGUI Label(Transform parent, TMP_FontAsset font, string value,
        float x, float y, float width, float height)
    {
        TextMeshProUGUI text = SPTVFXUIOverflow.Rect(parent, "Label", x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = 14;
        text.text = value;
        text.color = SPTVFXUITheme.Text;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        SPTVFXUITheme.Track(text, text.color);
        return text;
    }
}
