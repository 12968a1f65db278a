using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The building blocks the pages are made of: tab roots, cards, config rows (toggle, slider,
    /// value), tooltips and the enabled state of dependent rows.
    /// </summary>
    public partial class SPTMVMUI
    {
        /// <summary>
        /// A page root inside the content area: 68 units in from both sides, below the page title
        /// and above the bottom edge. Pages with a description move their top further down.
        /// </summary>
        private RectTransform CreateCameraTabRoot(string name)
        {
            RectTransform root = CreateRect(name, _contentArea, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            root.offsetMin = new Vector2(68f, 16f);
            root.offsetMax = new Vector2(-68f, -56f);
            return root;
        }

        /// <summary>
        /// A fixed page (weather tiles, diagnostics) uses the same frame as the camera pages.
        /// </summary>
        private RectTransform CreateTabRoot(string name)
        {
            return CreateCameraTabRoot(name);
        }

        /// <summary>
        /// A page root that scrolls vertically. The root object (handed out) holds the ScrollRect
        /// and clips; the returned content is anchored top-left, 1120 wide and height tall, and
        /// FinishColumns later sizes it to the cards.
        /// </summary>
        private RectTransform CreateScrollableCameraTabRoot(string name, float height, out GameObject contentObject)
        {
            RectTransform viewport = CreateCameraTabRoot(name);
            contentObject = viewport.gameObject;
            // A clear raycast target lets the wheel scroll over empty space between cards.
            AddImage(viewport.gameObject, Color.clear, true);
            viewport.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 32f;
            RectTransform content = CreateRect(name + " Rows", viewport, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(1120f, height), Vector2.zero);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            scroll.viewport = viewport;
            scroll.content = content;
            SPTVFXUIStyle.VerticalScrollbar(scroll, viewport);
            return content;
        }

        /// <summary>
        /// Closes every column and, when a scrolling root is given, makes it as tall as the
        /// tallest column so the scroll range ends at the last card.
        /// </summary>
        private static void FinishColumns(RectTransform root, params UiColumn[] columns)
        {
            float bottom = 0f;
            foreach (UiColumn column in columns)
            {
                column.Close();
                bottom = Mathf.Max(bottom, column.Top);
            }

            if (root != null)
            {
                root.sizeDelta = new Vector2(root.sizeDelta.x, bottom);
            }
        }

        /// <summary>
        /// A card placed by its top-left corner: background, title, an optional subtitle and the
        /// rule under them. Rows start at 40 without a subtitle and at 64 with one (UiColumn).
        /// </summary>
        private RectTransform CreateCard(Transform root, string title, string subtitle, float left, float top, float width, float height)
        {
            RectTransform card = CreateTopRect(title + " Card", root, left, top, width, height);
            SPTVFXConsoleSurface.Round(AddImage(card.gameObject, SPTVFXUITheme.Header, false));
            bool hasSubtitle = !string.IsNullOrEmpty(subtitle);
            CreateText("Title", card, title, 13, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(16f, -10f), new Vector2(width - 32f, 22f));
            if (hasSubtitle)
            {
                CreateText("Subtitle", card, subtitle, 10, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(16f, -34f), new Vector2(width - 32f, 18f));
            }
            AddImage(CreateTopRect("Rule", card, 16f, hasSubtitle ? 56f : 32f, width - 32f, 1f).gameObject, SPTVFXUITheme.Line, false);
            return card;
        }

        /// <summary>
        /// Changes the height of a rect laid out from its top edge while that edge stays put.
        /// </summary>
        private static void ResizeTopRectHeight(RectTransform rect, float height)
        {
            float topEdge = rect.anchoredPosition.y + (1f - rect.pivot.y) * rect.sizeDelta.y;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, topEdge - (1f - rect.pivot.y) * height);
        }

        /// <summary>
        /// One switch row bound to a setting: the label fills the row and the checkbox sits at its
        /// right end. A click anywhere on the row flips the checkbox; every change goes to
        /// setValue. The returned toggle's parent is the row.
        /// </summary>
        private Toggle CreateConfigToggle(RectTransform parent, string label, float top, bool value, Action<bool> setValue)
        {
            float width = parent.rect.width - 2f * UiSection.ContentInset;
            RectTransform row = CreateTopRect("Toggle " + label, parent, UiSection.ContentInset, top, width, 30f);
            AddImage(row.gameObject, Color.clear, true);
            CreateText("Label", row, label, 12, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, Vector2.zero, new Vector2(width - 34f, 30f));

            RectTransform box = CreateTopRect("Checkbox", row, width - 22f, 4f, 22f, 22f);
            Image border = AddImage(box.gameObject, SPTVFXUITheme.Control, true);
            SPTVFXConsoleSurface.Round(border);
            Image check = AddImage(CreateTopRect("Checkmark", box, 5f, 5f, 12f, 12f).gameObject, AccentColor, false);
            Toggle toggle = box.gameObject.AddComponent<Toggle>();
            toggle.navigation = new Navigation { mode = Navigation.Mode.None };
            toggle.targetGraphic = border;
            toggle.graphic = check;
            toggle.SetIsOnWithoutNotify(value);

            SPTVFXCheckboxHoverTarget hover = row.gameObject.AddComponent<SPTVFXCheckboxHoverTarget>();
            hover.Configure(toggle, border, SPTVFXUITheme.Control, SPTVFXUITheme.AccentShade, SPTVFXUITheme.Selected);
            hover.SetState(value);
            toggle.onValueChanged.AddListener(on =>
            {
                hover.SetState(on);
                setValue(on);
            });
            return toggle;
        }

        /// <summary>
        /// One slider row bound to a setting: label, a typed value field and the bar. The bar
        /// snaps to step; the field commits typed values through NumericSliderInput. With
        /// showUnit a label written "name / unit" shows the unit as a caption by the field. The
        /// returned group dims and blocks the whole row (SetControlState).
        /// </summary>
        private CanvasGroup CreateConfigSlider(RectTransform parent, string label, float top, float min, float max, float step, float value, Action<float> setValue, bool integerValue = false, bool showUnit = true)
        {
            float width = parent.rect.width - 2f * UiSection.ContentInset;
            RectTransform row = CreateTopRect("Slider " + label, parent, UiSection.ContentInset, top, width, 54f);
            CanvasGroup group = row.gameObject.AddComponent<CanvasGroup>();

            // The label takes the row up to the 86-unit value field and a 10-unit gap; a unit
            // caption, when shown, takes the right half of that space. Only a single word after
            // " / " is a unit ("Position / m"); longer tails describe the range and stay in the label.
            string caption = label;
            float labelWidth = width - 96f;
            int unitSplit = label.LastIndexOf(" / ", StringComparison.Ordinal);
            if (showUnit && unitSplit > 0 && label.IndexOf(' ', unitSplit + 3) < 0)
            {
                caption = label.Substring(0, unitSplit);
                labelWidth *= 0.5f;
                CreateText("Unit", row, label.Substring(unitSplit + 3), 10, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleRight, new Vector2(labelWidth, 0f), new Vector2(labelWidth, 24f));
            }
            CreateText("Label", row, caption, 12, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, Vector2.zero, new Vector2(labelWidth, 24f));
            TMP_InputField input = CreateInputField("Value", row, string.Empty, new Vector2(width - 86f, 0f), new Vector2(86f, 24f), false);
            input.textComponent.fontSize = 12f;

            RectTransform bar = CreateTopRect("Slider", row, 0f, 30f, width, 18f);
            // The clear bar image takes clicks along the whole track.
            AddImage(bar.gameObject, Color.clear, true);
            AddImage(CreateTopRect("Track", bar, 0f, 7f, width, 4f).gameObject, SPTVFXUITheme.Control, false);
            RectTransform fillArea = CreateRect("Fill Area", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            fillArea.offsetMin = new Vector2(0f, 7f);
            fillArea.offsetMax = new Vector2(0f, -7f);
            RectTransform fill = CreateRect("Fill", fillArea, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            AddImage(fill.gameObject, AccentColor, false);
            RectTransform handleArea = CreateRect("Handle Slide Area", bar, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            handleArea.offsetMin = new Vector2(7f, 0f);
            handleArea.offsetMax = new Vector2(-7f, 0f);
            RectTransform handle = CreateRect("Handle", handleArea, Vector2.zero, new Vector2(0f, 1f), new Vector2(14f, 0f), Vector2.zero);
            Image handleImage = AddImage(handle.gameObject, TextColor, true);
            SPTVFXConsoleSurface.Round(handleImage);

            Slider slider = bar.gameObject.AddComponent<Slider>();
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            slider.targetGraphic = handleImage;
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = integerValue;
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(raw =>
            {
                // Dragging lands between steps; the value is snapped and the bar put on the step.
                float snapped = step > 0f ? min + Mathf.Round((raw - min) / step) * step : raw;
                snapped = Mathf.Clamp(integerValue ? Mathf.Round(snapped) : snapped, min, max);
                if (!Mathf.Approximately(snapped, raw))
                {
                    slider.SetValueWithoutNotify(snapped);
                }
                if (!input.isFocused)
                {
                    // Same format as NumericSliderInput writes after a typed value.
                    input.SetTextWithoutNotify(integerValue
                        ? Mathf.RoundToInt(snapped).ToString(CultureInfo.InvariantCulture)
                        : snapped.ToString("0.###", CultureInfo.InvariantCulture));
                }
                setValue(snapped);
            });

            input.gameObject.AddComponent<NumericSliderInput>().Configure(input, slider, min, max, integerValue, setValue);
            return group;
        }

        /// <summary>
        /// A read-only row: label on the left, the value on the right. The value text is returned
        /// so its owner can update it.
        /// </summary>
        private TextMeshProUGUI CreateValueRow(RectTransform parent, string label, string value, float top)
        {
            float width = parent.rect.width - 2f * UiSection.ContentInset;
            RectTransform row = CreateTopRect("Value " + label, parent, UiSection.ContentInset, top, width, 28f);
            SPTVFXConsoleSurface.Round(AddImage(row.gameObject, SPTVFXUITheme.Inset, false));
            CreateText("Label", row, label, 11, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(10f, 0f), new Vector2(width * 0.4f - 10f, 28f));
            return CreateText("Value", row, value, 12, FontStyle.Normal, TextColor, TextAnchor.MiddleRight, new Vector2(width * 0.4f, 0f), new Vector2(width * 0.6f - 10f, 28f));
        }

        /// <summary>
        /// Dims rows that depend on a switch that is off and stops them taking input.
        /// </summary>
        private static void SetControlState(bool enabled, params CanvasGroup[] groups)
        {
            foreach (CanvasGroup group in groups)
            {
                SetRenderingRow(group, enabled);
            }
        }

        /// <summary>
        /// Shows message in the shared tooltip while the pointer is over target.
        /// </summary>
        private void AttachTooltip(GameObject target, string message)
        {
            EnsureTooltip();
            SPTVFXTooltipTarget tooltip = target.GetComponent<SPTVFXTooltipTarget>();
            if (tooltip == null)
            {
                tooltip = target.AddComponent<SPTVFXTooltipTarget>();
            }
            tooltip.Configure(_tooltip, _tooltipText, _tooltipGroup, _canvas, message);
        }

        /// <summary>
        /// One tooltip for the whole canvas, anchored bottom-left so SPTVFXTooltipTarget can place
        /// it at the pointer. It never takes clicks.
        /// </summary>
        private void EnsureTooltip()
        {
            if (_tooltip != null)
            {
                return;
            }

            _tooltip = CreateRect("Tooltip", _canvasObject.transform, Vector2.zero, Vector2.zero, new Vector2(120f, 17f), Vector2.zero);
            _tooltip.pivot = Vector2.zero;
            AddImage(_tooltip.gameObject, SPTVFXUITheme.Header, false);
            _tooltipGroup = _tooltip.gameObject.AddComponent<CanvasGroup>();
            _tooltipGroup.alpha = 0f;
            _tooltipGroup.interactable = false;
            _tooltipGroup.blocksRaycasts = false;
            _tooltipText = CreateText("Text", _tooltip, string.Empty, 10, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, Vector2.zero, new Vector2(120f, 17f));
            _tooltip.gameObject.SetActive(false);
        }

        /// <summary>
        /// A dropdown row of filter choices (AddChoiceMenu with FilterChoice entries).
        /// </summary>
        private void Choice(UiSection card, string label, params KeyValuePair<string, Action>[] choices)
        {
            AddChoiceMenu(card, label, choices);
        }

        private KeyValuePair<string, Action> Option(string label, Action action)
        {
            return FilterChoice(label, action);
        }
    }
}
