/*
 * Builds the visuals tab of a settings panel: two card columns of rows whose buttons show a text
 * summary of bound config entries and open a popup holding toggles, radio-style choices, sliders
 * or a color picker. Each summary, color chip and the layout preview register an update delegate,
 * and RefreshVisualSummaries reruns all of them after any setting changes so the whole tab stays
 * in step. Only one popup exists at a time: ShowVisualPopup closes any previous one first.
 * CloseVisualPopup runs a pending color commit, drops the popup's own updaters, destroys the layer
 * and refreshes.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI
    {
        /// <summary>
        /// Builds a static sample figure with text labels, then registers an updater that redraws
        /// the box, skeleton, head ring and health bar geometry from the current settings and
        /// _visualPreviewCategory on every refresh.
        /// </summary>
        private void VisualStylePreview(UiSection section)
        {
            // Reserve claims 156 px of the card's height, and the returned offset is the top
            // position of the preview canvas.
            var reservedY = section.Reserve(156.0f);
            var canvas = CreateTopRect("ESP layout preview", section.Card, 16.0f, reservedY, 516.0f, 156.0f);
            AddImage(canvas.gameObject, new Color(0.015f, 0.018f, 0.021f, 1.0f));
            var caption = CreateText("Preview caption", canvas, "LAYOUT PREVIEW", 8, FontStyle.Bold, MutedTextColor, TextAnchor.UpperLeft, new Vector2(12.0f, -10.0f), new Vector2(150.0f, 18.0f));
            var geometryRoot = CreateRect("Geometry", canvas, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            // With the pivot at (0,0), the drawing coordinates below, such as the body rect at
            // (228, 40), are measured from the bottom-left of this rect.
            geometryRoot.pivot = Vector2.zero;
            var previewGraphic = geometryRoot.gameObject.AddComponent<VisualGraphic>();
            // The preview is only decoration, so it must not take clicks meant for the controls
            // around it.
            previewGraphic.raycastTarget = false;
            var name = CreateText("Sample name", canvas, "Alex Morgan", 11, FontStyle.Bold, new Color(0.95f, 0.96f, 0.98f), TextAnchor.MiddleCenter, new Vector2(160.0f, -4.0f), new Vector2(196.0f, 18.0f));
            var detail = CreateText("Sample detail", canvas, "USEC · 24m", 10, FontStyle.Bold, VisualSettings.PmcColor.Value, TextAnchor.MiddleCenter, new Vector2(160.0f, -120.0f), new Vector2(196.0f, 16.0f));
            var weapon = CreateText("Sample weapon", canvas, "M4A1", 9, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleCenter, new Vector2(160.0f, -138.0f), new Vector2(196.0f, 16.0f));
            // Eleven points: index 0 is the head centre, 1 and 2 start the arm chains (3-4, 5-6)
            // and the leg chains (7-8, 9-10).
            var bones = new[]
            {
                new Vector2(258.0f, 102.0f), new Vector2(258.0f, 90.0f), new Vector2(258.0f, 61.0f),
                new Vector2(242.0f, 87.0f), new Vector2(236.0f, 70.0f),
                new Vector2(273.0f, 87.0f), new Vector2(280.0f, 70.0f),
                new Vector2(246.0f, 46.0f), new Vector2(243.0f, 29.0f),
                new Vector2(269.0f, 46.0f), new Vector2(273.0f, 29.0f)
            };
            // Read two at a time, so 20 entries give 10 segments, e.g. (1,3) then (3,4) for one
            // arm.
            int[] pairs = { 0, 1, 1, 2, 1, 3, 3, 4, 1, 5, 5, 6, 2, 7, 7, 8, 2, 9, 9, 10 };
            for (int index = 0; index < bones.Length; index++)
            {
                // Lifts the whole figure 16 px, so the head at (258, 102) moves to (258, 118),
                // inside the 40 to 132 body box.
                bones[index] += Vector2.up * 16.0f;
            }

            _visualSummaries.Add(delegate
            {
                // The delegate stays in _visualSummaries after its canvas is destroyed, so Unity's
                // destroyed-object check makes it a no-op then.
                if (!previewGraphic)
                {
                    return;
                }

                // The second argument is false only for category 3, the corpse preview.
                var color = VisualSettings.ColorFor(_visualPreviewCategory, _visualPreviewCategory != 3);
                var lineWidth = VisualSettings.Width.Value;
                // 0, 1 and 2 map to USEC, SCAV and BOSS. Any other value shows DEAD.
                var category = _visualPreviewCategory == 0
                    ? "USEC"
                    : _visualPreviewCategory == 1 ? "SCAV" : _visualPreviewCategory == 2 ? "BOSS" : "DEAD";
                caption.text = "LAYOUT PREVIEW / " + category;
                // Every draw call of this refresh sits between Begin here and End below.
                previewGraphic.Begin();
                // Body box spans x 228 to 288 and y 40 to 132 in preview space.
                var body = new Rect(228.0f, 40.0f, 60.0f, 92.0f);
                if (VisualSettings.Fill.Value)
                {
                    var fill = VisualSettings.FeatureColor(VisualSettings.Fill, color);
                    // Fill keeps only 8% of the feature color's alpha, e.g. alpha 1.0 becomes
                    // 0.08, so the box and skeleton stay readable over it.
                    fill.a *= 0.08f;
                    previewGraphic.Rect(body, fill);
                }

                if (VisualSettings.Boxes.Value)
                {
                    previewGraphic.Box(body, VisualSettings.FeatureColor(VisualSettings.Boxes, color), lineWidth, VisualSettings.Corners.Value);
                }

                if (VisualSettings.Skeleton.Value)
                {
                    var lineColor = VisualSettings.FeatureColor(VisualSettings.Skeleton, color);
                    for (int i = 0; i < pairs.Length; i += 2)
                    {
                        previewGraphic.Line(bones[pairs[i]], bones[pairs[i + 1]], lineColor, lineWidth);
                    }

                    // The skeleton draws its own radius-5 head circle; the Head option below adds
                    // a separate radius-8 ring around the same point.
                    previewGraphic.Circle(bones[0], 5.0f, lineColor, lineWidth);
                }

                if (VisualSettings.Head.Value)
                {
                    previewGraphic.Circle(bones[0], 8.0f, VisualSettings.FeatureColor(VisualSettings.Head, color), lineWidth);
                }

                if (VisualSettings.Health.Value)
                {
                    // A 4 px black frame just left of the body (x 221 against 228) with a 2 px bar
                    // inside that is 76 of 92 px tall, about 83% health.
                    previewGraphic.Rect(new Rect(221.0f, 39.0f, 4.0f, 94.0f), Color.black);
                    previewGraphic.Rect(new Rect(222.0f, 40.0f, 2.0f, 76.0f), VisualSettings.FeatureColor(VisualSettings.Health, new Color(0.4f, 0.95f, 0.65f)));
                }

                previewGraphic.End();
                // Names and weapon text use their feature's default color, not the category color
                // used by the detail line.
                name.gameObject.SetActive(VisualSettings.Names.Value);
                name.color = VisualSettings.FeatureColor(VisualSettings.Names, VisualSettings.DefaultFeatureColor(VisualSettings.Names));
                weapon.color = VisualSettings.FeatureColor(VisualSettings.Weapon, VisualSettings.DefaultFeatureColor(VisualSettings.Weapon));
                // Rich text must be on so the markup ColoredDetail returns is rendered and each
                // part can carry its own color.
                detail.richText = true;
                // Both options on gives "BOSS · 24m". Only distance gives "24m", and neither gives
                // an empty line. The separator appears only when both parts are present.
                detail.text = (VisualSettings.Roles.Value
                        ? SPTVFXVisualsController.ColoredDetail(category, VisualSettings.FeatureColor(VisualSettings.Roles, color))
                        : "")
                    + (VisualSettings.Roles.Value && VisualSettings.Distance.Value ? " · " : "")
                    + (VisualSettings.Distance.Value ? SPTVFXVisualsController.ColoredDetail("24m", VisualSettings.FeatureColor(VisualSettings.Distance, color)) : "");
                detail.color = color;
                weapon.gameObject.SetActive(VisualSettings.Weapon.Value);
            });

            // Runs every updater once so the preview and summaries show current values before the
            // user changes anything.
            RefreshVisualSummaries();
        }

        /// <summary>
        /// Creates the visuals tab on first use and rebuilds it only if its root object has been
        /// destroyed.
        /// </summary>
        private void EnsureVisualsContent()
        {
            // Unity's object check is false for a destroyed root, so a torn-down tab is rebuilt
            // instead of reused.
            if (_visualsContent)
            {
                return;
            }

            // Any open popup and the old updaters belong to the previous build, so they are
            // cleared before new ones register.
            CloseVisualPopup();
            _visualSummaries.Clear();
            var content = CreateScrollableCameraTabRoot("Visuals Content", 210.0f, out _visualsContent);
            // Closing the menu cancels instead of closes, so a pending default-color reset is
            // dropped rather than applied.
            _visualsContent.AddComponent<VisualMenuLifetime>().Closed = CancelVisualPopup;
            // Two 548 px columns at x 0 and 572 leave a 24 px gutter between them.
            var left = new UiColumn(this, content, 0.0f, 548.0f, 0.0f);
            var right = new UiColumn(this, content, 572.0f, 548.0f, 0.0f);
            var actors = left.Card("Actor visuals", "Features & target filters");
            VisualToggle(actors, "enable visuals", VisualSettings.Enabled);
            VisualMulti(actors, "Targets", new[] { "PMCs", "Scavs", "Bosses", "Corpses" }, VisualSettings.Pmcs, VisualSettings.Scavs, VisualSettings.Bosses, VisualSettings.Corpses);
            // Summary example: boxes on, corners off, fill on gives "Full + fill". Passing Boxes
            // as the feature adds a color swatch beside the row.
            VisualRow(actors, "Boxes", () => VisualSettings.Boxes.Value ? (VisualSettings.Corners.Value ? "Corners" : "Full") + (VisualSettings.Fill.Value ? " + fill" : "") : "Off", (UiSection section) =>
            {
                // Boxes and Corners together encode three exclusive states, so each choice writes
                // both flags where needed.
                VisualChoice(section, "Off", () => !VisualSettings.Boxes.Value, () => VisualSettings.Boxes.Value = false);
                VisualChoice(section, "Full", () => VisualSettings.Boxes.Value && !VisualSettings.Corners.Value, () => { VisualSettings.Boxes.Value = true; VisualSettings.Corners.Value = false; });
                VisualChoice(section, "Corners", () => VisualSettings.Boxes.Value && VisualSettings.Corners.Value, () => { VisualSettings.Boxes.Value = true; VisualSettings.Corners.Value = true; });
                VisualToggle(section, "translucent fill", VisualSettings.Fill);
            }, VisualSettings.Boxes);
            VisualMulti(actors, "Body", new[] { "Skeleton", "Head ring" }, VisualSettings.Skeleton, VisualSettings.Head);
            VisualMulti(actors, "Labels", new[] { "Name", "Role", "Distance", "Weapon" }, VisualSettings.Names, VisualSettings.Roles, VisualSettings.Distance, VisualSettings.Weapon);
            VisualMulti(actors, "Indicators", new[] { "Health", "Snaplines", "Facing", "Offscreen" }, VisualSettings.Health, VisualSettings.Snaplines, VisualSettings.Facing, VisualSettings.Arrows);
            // GlowOpacity is a fraction, so the P0 format shows e.g. 0.35 as a whole-number
            // percentage.
            VisualRow(actors, "Glow", () => VisualSettings.Glow.Value ? "On · " + VisualSettings.GlowOpacity.Value.ToString("P0") : "Off", (UiSection section) =>
            {
                VisualToggle(section, "outline glow", VisualSettings.Glow, showColor: false);
                VisualSlider(section, "intensity", VisualSettings.GlowOpacity, 0.05f, 1.0f, 0.05f);
                VisualSlider(section, "halo size (px)", VisualSettings.GlowRadius, 1.0f, 12.0f, 1.0f);
            }, VisualSettings.Glow);
            // Example summary: "Visible only · 150 m". No feature entry is passed, so this button
            // keeps the full 352 px width.
            VisualRow(actors, "Visibility", () => (VisualSettings.VisibleOnly.Value ? "Visible only" : "Through walls") + " · " + VisualSettings.Range.Value.ToString("F0") + " m", (UiSection section) =>
            {
                VisualChoice(section, "Through walls", () => !VisualSettings.VisibleOnly.Value, () => VisualSettings.VisibleOnly.Value = false);
                VisualChoice(section, "Visible only", () => VisualSettings.VisibleOnly.Value, () => VisualSettings.VisibleOnly.Value = true);
                VisualSlider(section, "actor range (m)", VisualSettings.Range, 25.0f, 1500.0f, 25.0f);
            });

            var worldDisplay = right.Card("World & display", "Markers, feedback & appearance");
            VisualRow(worldDisplay, "World markers", () => VisualSelection(new[] { "Loot", "Extracts" }, new[] { VisualSettings.Loot, VisualSettings.Extracts }), (UiSection section) =>
            {
                VisualToggle(section, "loose loot", VisualSettings.Loot);
                VisualSlider(section, "loot range (m)", VisualSettings.MarkerRange, 5.0f, 150.0f, 5.0f);
                VisualToggle(section, "extraction markers", VisualSettings.Extracts);
                section.Info("Extract markers show location and status.");
            });
            VisualRow(worldDisplay, "Radar", () => VisualSettings.Radar.Value ? "On · " + VisualSettings.RadarRange.Value.ToString("F0") + " m" : "Off", (UiSection section) =>
            {
                VisualToggle(section, "radar", VisualSettings.Radar, showColor: false);
                VisualSlider(section, "radius (m)", VisualSettings.RadarRange, 25.0f, 500.0f, 25.0f);
            }, VisualSettings.Radar);
            // The hitmarker flag lives on the plugin's gameplay settings rather than
            // VisualSettings, yet appears in the same summary.
            VisualRow(worldDisplay, "Feedback", () => VisualSelection(new[] { "Crosshair", "Hitmarkers" }, new[] { VisualSettings.Crosshair, MELVERIOPlugin.GameplayDrawHitmarkers }), (UiSection section) =>
            {
                VisualToggle(section, "crosshair", VisualSettings.Crosshair);
                VisualToggle(section, "hitmarkers", MELVERIOPlugin.GameplayDrawHitmarkers);
                // A hand-built row: the label and swatch share one reserved offset so they line up
                // on the same line.
                var reservedY = section.Reserve(30.0f);
                CreateText("Kill color label", section.Card, "Kill marker", 11, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(16.0f, -reservedY), new Vector2(260.0f, 30.0f));
                // No reset or opening callback here, so the kill color popup has no default button
                // and does not change the preview category.
                VisualColorSwatch(section, reservedY, "Kill marker", () => VisualSettings.KillColor.Value, color => VisualSettings.KillColor.Value = color);
                section.Info("Hit feedback works independently of actor ESP.");
            });
            VisualRow(worldDisplay, "Hide during", () => VisualSelection(new[] { "Recording", "Console" }, new[] { VisualSettings.HideRecording, VisualSettings.HideMenu }), (UiSection section) =>
            {
                VisualToggle(section, "demo recording", VisualSettings.HideRecording);
                VisualToggle(section, "console open", VisualSettings.HideMenu);
                section.Info("Always hidden in replay and exports.");
            });
            VisualRow(worldDisplay, "Style", () => VisualSettings.Width.Value.ToString("0.#") + " px lines · " + VisualSettings.TextSize.Value.ToString("F0") + " pt text", (UiSection section) =>
            {
                VisualSlider(section, "line width", VisualSettings.Width, 1.0f, 4.0f, 0.5f);
                VisualSlider(section, "text size", VisualSettings.TextSize, 10.0f, 20.0f, 1.0f);
            });
            // The preview goes last so it sits under the right column's rows.
            VisualStylePreview(worldDisplay);

            FinishColumns(content, left, right);
        }

        /// <summary>
        /// Names and entries are paired by index in both the toggles and the summary, so the two
        /// arrays must have equal length.
        /// </summary>
        private void VisualMulti(UiSection section, string title, string[] names, params ConfigEntry<bool>[] entries)
        {
            VisualRow(section, title, () => VisualSelection(names, entries), contents: section2 =>
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    VisualToggle(section2, names[i], entries[i]);
                }
            });
        }

        /// <summary>
        /// Example: names {"Loot", "Extracts"} with only Extracts on gives "Extracts". With none on
        /// it gives "None".
        /// </summary>
        private static string VisualSelection(string[] names, ConfigEntry<bool>[] entries)
        {
            var selected = names.Where((_, index) => entries[index].Value).ToArray();
            return selected.Length == 0 ? "None" : string.Join(", ", selected);
        }

        /// <summary>
        /// Places a label and a dropdown-style button on one 24 px row. The summary is read once
        /// now and again on every refresh, and the popup contents are rebuilt each time the button
        /// is clicked.
        /// </summary>
        private void VisualRow(UiSection section, string title, Func<string> summary, Action<UiSection> contents, ConfigEntry<bool> feature = null)
        {
            var reservedY = section.Reserve(24.0f);
            CreateText(title + " Label", section.Card, title, 11, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(16.0f, -reservedY), new Vector2(156.0f, 28.0f));
            // A feature row gives up 36 px on the right for its color swatch.
            float width = feature == null ? 352.0f : 316.0f;
            var button = CreateButton("Visual " + title, section.Card, summary(), new Vector2(180.0f, -reservedY), new Vector2(width, 28.0f), SPTVFXUITheme.Control);
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            label.alignment = TextAlignmentOptions.Left;
            // The 25 px right margin keeps ellipsised text clear of the arrow glyph drawn at width
            // minus 25.
            label.margin = new Vector4(10.0f, 0.0f, 25.0f, 0.0f);
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            CreateText("Arrow", button.transform, "\u25be", 12, FontStyle.Bold, AccentColor, TextAnchor.MiddleCenter, new Vector2(width - 25.0f, 0.0f), new Vector2(22.0f, 28.0f));
            _visualSummaries.Add(delegate
            {
                // Skips the update once the button's label has been destroyed with its tab.
                if (label)
                {
                    label.text = summary();
                }
            });
            // Contents are built fresh on each click, so the popup's controls always start from
            // the current config values.
            button.onClick.AddListener(delegate { ShowVisualPopup((RectTransform)button.transform, title, contents); });
            if (feature != null)
            {
                VisualFeatureSwatch(section, reservedY, title, feature);
            }
        }

        /// <summary>
        /// Adds a config toggle that writes through and refreshes all summaries. Unless showColor
        /// is false, it also adds a color swatch on the right for entries that have a color.
        /// </summary>
        private void VisualToggle(UiSection s, string label, ConfigEntry<bool> entry, bool showColor = true)
        {
            var reservedY = s.Reserve(24.0f);
            var toggle = CreateConfigToggle(s.Card, label, reservedY, entry.Value, delegate(bool value)
            {
                entry.Value = value;
                RefreshVisualSummaries();
            });
            if (!showColor)
            {
                return;
            }

            // True exactly for the entries that one of the three swatch branches below serves, so
            // space is reserved only when a swatch follows.
            bool hasColorSlot = VisualSettings.HasFeatureColor(entry) || entry == MELVERIOPlugin.GameplayDrawHitmarkers
                                     || entry == VisualSettings.Pmcs || entry == VisualSettings.Scavs
                                     || entry == VisualSettings.Bosses || entry == VisualSettings.Corpses;
            if (hasColorSlot)
            {
                ((RectTransform)toggle.transform).anchoredPosition += Vector2.left * 36.0f;
                var toggleRoot = (RectTransform)toggle.transform.parent;
                toggleRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, toggleRoot.rect.width - 36.0f);
                toggleRoot.anchoredPosition += Vector2.left * 18.0f;
            }

            if (VisualSettings.HasFeatureColor(entry))
            {
                // Feature colors come with a reset, so their popup offers a default button.
                VisualFeatureSwatch(s, reservedY, label, entry);
            }
            else if (entry == MELVERIOPlugin.GameplayDrawHitmarkers)
            {
                VisualColorSwatch(s, reservedY, label, () => VisualSettings.HitColor.Value, color => VisualSettings.HitColor.Value = color);
            }
            else
            {
                // Maps each target filter to its category color entry.
                ConfigEntry<Color> color = entry == VisualSettings.Pmcs ? VisualSettings.PmcColor
                    : entry == VisualSettings.Scavs ? VisualSettings.ScavColor
                    : entry == VisualSettings.Bosses ? VisualSettings.BossColor
                    : entry == VisualSettings.Corpses ? VisualSettings.CorpseColor
                    : null;
                if (color != null)
                {
                    VisualColorSwatch(s, reservedY, label, () => color.Value, value => color.Value = value,
                        opening: delegate
                        {
                            // Opening a target's color also switches the preview, e.g. the Scavs
                            // swatch sets category 1 so the caption reads SCAV.
                            _visualPreviewCategory = entry == VisualSettings.Pmcs ? 0 : entry == VisualSettings.Scavs ? 1 : entry == VisualSettings.Bosses ? 2 : 3;
                            RefreshVisualSummaries();
                        });
                }
            }
        }

        /// <summary>
        /// Wraps a feature's stored color, its setter and its reset into a swatch, using the
        /// feature's default when no color has been set.
        /// </summary>
        private void VisualFeatureSwatch(UiSection s, float y, string label, ConfigEntry<bool> feature)
        {
            VisualColorSwatch(s, y, label,
                () => VisualSettings.FeatureColor(feature, VisualSettings.DefaultFeatureColor(feature)),
                color => VisualSettings.SetFeatureColor(feature, color),
                () => VisualSettings.ResetFeatureColor(feature));
        }

        /// <summary>
        /// Draws a small color chip button 44 px from the card's right edge. The chip follows the
        /// getter on every refresh, and clicking opens a picker popup.
        /// </summary>
        private void VisualColorSwatch(UiSection s, float y, string label, Func<Color> color, Action<Color> set,
                                       Action reset = null, Action opening = null)
        {
            var button = CreateButton("Color swatch " + label, s.Card, "", new Vector2(s.Card.rect.width - 44.0f, -y + 1.0f), new Vector2(28.0f, 28.0f), Color.clear);
            // A 14 px bordered square inside the 28 px button holds a 10 px chip inset by 2 px.
            var border = AddImage(CreateTopRect("Swatch border", button.transform, 7.0f, 7.0f, 14.0f, 14.0f).gameObject, SPTVFXUITheme.Control, true);
            button.targetGraphic = border;
            var chip = AddImage(CreateTopRect("Color", border.transform, 2.0f, 2.0f, 10.0f, 10.0f).gameObject, color());
            (_visualPopup ? _visualPopupSummaries : _visualSummaries).Add(delegate
            {
                if (chip)
                {
                    chip.color = color();
                }
            });
            button.onClick.AddListener(delegate
            {
                // Runs before the picker opens, so the preview category has changed by the time
                // the picker appears.
                opening?.Invoke();
                // ShowVisualPopup closes whatever popup holds this swatch and replaces it with the
                // color picker.
                ShowVisualPopup((RectTransform)button.transform, label + " color", section =>
                {
                    VisualColorPicker(section, color(), set);
                    if (reset != null)
                    {
                        section.Buttons(26.0f, ("USE DEFAULT COLOR", SPTVFXUITheme.Control, delegate
                        {
                            // The reset is stored as the pending commit, and CloseVisualPopup runs
                            // it once while closing.
                            _visualColorCommit = reset;
                            CloseVisualPopup();
                        }));
                    }
                });
            });
        }

        /// <summary>
        /// Adds a slider on a 42 px row that writes each value to the entry and refreshes all
        /// summaries. The unit text is hidden, and the inner "Slider" child is moved up 4 px within
        /// the taller row.
        /// </summary>
        private void VisualSlider(UiSection s, string label, ConfigEntry<float> entry, float min, float max, float step)
        {
            var reservedY = s.Reserve(42.0f);
            var slider = CreateConfigSlider(s.Card, label, reservedY, min, max, step, entry.Value, delegate(float value)
            {
                entry.Value = value;
                RefreshVisualSummaries();
            }, showUnit: false);
            var sliderRoot = (RectTransform)slider.transform;
            ResizeTopRectHeight(sliderRoot, 42.0f);
            var sliderBar = (RectTransform)sliderRoot.Find("Slider");
            sliderBar.anchoredPosition += Vector2.up * 4.0f;
        }

        /// <summary>
        /// Adds a radio-style button whose ● or ○ prefix reflects the state when it was built.
        /// Clicking applies the choice, refreshes everything and closes the popup, so the prefix
        /// never needs updating in place.
        /// </summary>
        private void VisualChoice(UiSection s, string label, Func<bool> selected, Action set)
        {
            var reservedY = s.Reserve(24.0f);
            var button = CreateButton("Choice " + label, s.Card, (selected() ? "\u25cf  " : "\u25cb  ") + label, new Vector2(16.0f, -reservedY), new Vector2(s.Card.rect.width - 32.0f, 28.0f), SPTVFXUITheme.Control);
            button.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left;
            button.GetComponentInChildren<TextMeshProUGUI>().margin = new Vector4(10.0f, 0.0f, 0.0f, 0.0f);
            button.onClick.AddListener(delegate
            {
                set();
                RefreshVisualSummaries();
                CloseVisualPopup();
            });
        }

        /// <summary>
        /// Opens a 360 px popup card under the anchor button, over a full-window transparent layer
        /// that closes the popup when clicked outside the card.
        /// </summary>
        private void ShowVisualPopup(RectTransform anchor, string title, Action<UiSection> contents)
        {
            CloseVisualPopup();
            var overlay = CreateRect("Visual dropdown layer", _consoleWindow, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            StretchToParent(overlay);
            _visualPopupLayer = overlay.gameObject;
            var image = AddImage(overlay.gameObject, Color.clear, true);
            var backdrop = overlay.gameObject.AddComponent<Button>();
            backdrop.targetGraphic = image;
            backdrop.onClick.AddListener(CloseVisualPopup);
            _visualPopup = CreateCard(overlay, title, "", 0.0f, 0.0f, 360.0f, 100.0f);
            var popupImage = _visualPopup.GetComponent<Image>();
            popupImage.color = new Color(0.065f, 0.065f, 0.065f, 1.0f);
            popupImage.raycastTarget = true;
            // A transition-free Button on the card takes clicks on the card itself, so they do not
            // reach the backdrop and close the popup.
            _visualPopup.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            var title2 = (RectTransform)_visualPopup.Find("Rule");
            title2.anchoredPosition = new Vector2(title2.anchoredPosition.x, -36.5f);
            // The card's content starts 46 px down, below the title and rule.
            var section = new UiSection(this, _visualPopup, 360.0f, 46.0f);
            contents(section);
            // Adds 8 px net padding to the filled height, e.g. CursorY 150 gives 158.
            float height = section.CursorY - 8.0f + 16.0f;
            ResizeTopRectHeight(_visualPopup, height);
            var corners = new Vector3[4];
            anchor.GetWorldCorners(corners);
            var bottomLeft = overlay.InverseTransformPoint(corners[0]);
            var topLeft = overlay.InverseTransformPoint(corners[1]);
            // Left edge follows the anchor but stays 8 px inside the layer; 368 is the card width
            // plus that margin.
            float x = Mathf.Clamp(bottomLeft.x - overlay.rect.xMin, 8.0f, Mathf.Max(8.0f, overlay.rect.width - 368.0f));
            // y is measured downward from the layer's top: 4 px below the anchor's bottom edge.
            float y = overlay.rect.yMax - bottomLeft.y + 4.0f;
            // If the card would end within 8 px of the bottom, it opens above the anchor instead.
            // E.g. with layer height 800, anchor bottom 700 and height 158, 704 + 158 is past 792,
            // so it flips.
            if (y + height > overlay.rect.height - 8.0f)
            {
                y = overlay.rect.yMax - topLeft.y - height - 4.0f;
            }

            y = Mathf.Clamp(y, 8.0f, Mathf.Max(8.0f, overlay.rect.height - height - 8.0f));
            // The card is positioned by its centre, so half the width (180) and half the height
            // are added to the top-left corner computed above.
            _visualPopup.anchoredPosition = new Vector2(x + 180.0f, -y - height * 0.5f);
            // Last sibling draws the layer above everything else in the console window.
            overlay.SetAsLastSibling();
        }

        /// <summary>
        /// Runs the tab's updaters, then any updaters that belong to the open popup.
        /// </summary>
        private void RefreshVisualSummaries()
        {
            foreach (var update in _visualSummaries)
            {
                update();
            }

            foreach (var update in _visualPopupSummaries)
            {
                update();
            }
        }

        /// <summary>
        /// Clears the pending commit first, so closing applies nothing.
        /// </summary>
        private void CancelVisualPopup()
        {
            _visualColorCommit = null;
            CloseVisualPopup();
        }

        /// <summary>
        /// Applies and clears the pending color commit, removes the popup and its updaters, then
        /// refreshes.
        /// </summary>
        private void CloseVisualPopup()
        {
            // The field is cleared before the commit runs, so a commit that reaches this method
            // again cannot run twice.
            var commit = _visualColorCommit;
            _visualColorCommit = null;
            commit?.Invoke();
            var layer = _visualPopupLayer;
            _visualPopupLayer = null;
            _visualPopup = null;
            _visualPopupSummaries.Clear();
            if (layer)
            {
                // Unity destroys objects only at the end of the frame, so deactivating first hides
                // the layer at once.
                layer.SetActive(false);
                Destroy(layer);
            }
            // Refreshes last so a color reset applied above appears in the chips and preview.
            RefreshVisualSummaries();
        }
    }
}
