/*
 * Builds and runs the preferences modal's keybinding and editor pages, switches between its pages,
 * resets or applies staged values, and handles per-frame key capture, sizing and teardown; it also
 * builds the camera filter cards and the console header chrome. Bindings flow from
 * _preferenceBindings through the search and context filters into _visibleBindings, which is shown
 * in nine recycled rows. Edits only change drafts (binding Draft, _appearanceDraft, _tipsDraft,
 * _pathsDraft) until ApplyPreferences saves them. A capture starts from a row button, and
 * UpdatePreferences, called each frame while the modal is open, completes or cancels it.
 */
#nullable enable
using System;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

public partial class SPTMVMUI
{
    /// <summary>
    /// Creates the search field, the context filter, a scroll list with nine row objects, a page
    /// label and help text. The rows are created once and reused for whatever part of the filtered
    /// list is in view, not made one per binding.
    /// </summary>
    private void BuildBindingsPage()
    {
        _bindingSearch = CreateInputField("Search keybindings", _bindingsPage!, "Search actions…", new(0, 0), new(392, 34), false);
        // Each search edit first returns the list to the top, so the old offset cannot point past
        // the end of a shorter filtered list.
        _bindingSearch.onValueChanged.AddListener(_ =>
        {
            ResetBindingScroll();
            RefreshPreferenceBindings();
        });
        // The button is declared before assignment so the choice callback can capture it and
        // rewrite its own label.
        Button? filter = null;
        // The options are "All contexts" followed by each distinct binding context, in the order
        // each first appears.
        filter = PreferenceButton("Binding context", _bindingsPage!, _bindingContext, 408, 0, 306, () =>
            PreferenceChoice(filter!, new[] { "All contexts" }.Concat(_preferenceBindings.Select(b => b.Context).Distinct()), value =>
            {
                _bindingContext = value;
                filter!.GetComponentInChildren<TextMeshProUGUI>().text = value;
                ResetBindingScroll();
                RefreshPreferenceBindings();
            }));
        _bindingScroll = new(_bindingsPage!, "Keybindings list", new(0, 54, 714, 360), [], new(714, 360), false, true, false);
        // Nine rows cover the eight 45 px rows that fit the 360 px viewport (360 / 45 = 8), plus
        // one partly shown while scrolling.
        for (var row = 0; row < 9; row++)
        {
            // Each handler captures its own slot index and looks up _visibleBindings when clicked,
            // so a row acts on whichever binding it currently shows.
            var currentRow = row;
            var parent = CreateTopRect("Binding row " + row, _bindingScroll.Content, 8, row * 45, 686, 42);
            _bindingRows.Add(parent);
            PreferenceText("Action", parent, "", 0, 0, 350, 22);
            CreateText("Context", parent, "", 10, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new(0, -22), new(350, 18), false);
            var capture = PreferenceButton("Capture binding", parent, "", 354, 2, 244, () =>
            {
                // A click on a slot beyond the filtered list is ignored.
                if (currentRow >= _visibleBindings.Count)
                    return;
                _capturingBinding = _visibleBindings[currentRow];
                _pendingModifier = KeyCode.None;
                // UpdatePreferences skips this frame, so the click that started the capture is not
                // taken as the new key.
                _captureFrame = Time.frameCount;
                _appearanceMessage!.text = "Press a key combination. Esc cancels capture.";
                RefreshPreferenceBindings();
            });
            _bindingButtons.Add(capture);
            PreferenceButton("Clear binding", parent, "Clear", 608, 2, 78, () =>
            {
                if (currentRow < _visibleBindings.Count)
                {
                    // Clearing only stages an unbound draft; nothing is saved until Apply.
                    _visibleBindings[currentRow].Draft = new(KeyCode.None);
                    RefreshPreferenceBindings();
                }
            });
        }
        // Scrolling reruns the refresh, which moves the recycled rows to follow the view.
        _bindingScroll.Scroll.onValueChanged.AddListener(_ => RefreshPreferenceBindings());
        _bindingPageLabel = CreateText("Binding page", _bindingsPage!, "", 12, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new(0, -424), new(714, 28), false);
        PreferenceText("Binding help",
            _bindingsPage!,
            "Apply saves the same BepInEx settings used by F12.\nConflicts are shown by context. Modifier-only actions accept Ctrl, Shift or Alt.",
            0,
            465,
            716,
            44);
        RefreshPreferenceBindings();
    }

    /// <summary>
    /// Recomputes the filtered list, sizes the scroll content, derives the first visible index from
    /// the scroll position, and fills, hides and places the nine rows.
    /// </summary>
    private void RefreshPreferenceBindings()
    {
        // A call that arrives while a refresh is running, such as from the scroll listener,
        // returns at once; the finally block always clears the flag.
        if (_bindingRefresh)
            return;
        _bindingRefresh = true;
        try
        {
            var query = _bindingSearch?.text ?? "";
            // A binding matches when its context passes the filter and "Name Context" contains the
            // query, ignoring case. An empty query matches every binding, because IndexOf returns
            // 0 for "".
            var visible = _preferenceBindings
                .Where(b => (_bindingContext == "All contexts" || b.Context == _bindingContext) &&
                    (b.Name + " " + b.Context).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            // The content height is the larger of 360 and count × 45; for example, 20 bindings
            // give 900 px.
            _bindingScroll?.Layout(new(0, 54, 714, 360), new(714, Mathf.Max(360, visible.Count * 45)));
            var viewY = _bindingScroll?.Scroll.content.anchoredPosition.y ?? 0;
            // Example: viewY 100 gives floor(2.22) = 2. The offset is clamped to count − 8, so 20
            // bindings allow at most 12 and 5 bindings pin it at 0.
            _bindingOffset = Mathf.Clamp(Mathf.FloorToInt(viewY / 45), 0, Mathf.Max(0, visible.Count - 8));
            _visibleBindings = visible.Skip(_bindingOffset).Take(9).ToList();
            for (var i = 0; i < _bindingRows.Count; i++)
            {
                _bindingRows[i].gameObject.SetActive(i < _visibleBindings.Count);
                if (i >= _visibleBindings.Count)
                    continue;
                var binding = _visibleBindings[i];
                // Rows are placed at their absolute content position, (offset + i) × 45. With
                // offset 2, row 0 sits at y 90, where that binding would be if every row existed.
                SPTVFXUIOverflow.Place(_bindingRows[i], new(8, (_bindingOffset + i) * 45, 686, 42));
                _bindingRows[i].transform.Find("Action").GetComponent<TextMeshProUGUI>().text = binding.Name;
                // Conflicts are searched across every binding, not only the filtered ones, and the
                // first match is named.
                var conflict = _preferenceBindings.FirstOrDefault(other => Conflict(binding, other));
                _bindingRows[i].transform.Find("Context").GetComponent<TextMeshProUGUI>().text =
                    conflict is null ? binding.Context : "Also used by: " + conflict.Name;
                // The cast makes this a reference comparison. The label shows the capture prompt
                // first, then "Unbound" for no main key, otherwise the draft's text.
                _bindingButtons[i].GetComponentInChildren<TextMeshProUGUI>().text =
                    (object)binding == _capturingBinding ? "Press keys…" : binding.Draft.MainKey == KeyCode.None ? "Unbound" : binding.Draft.ToString();
            }
            if (_bindingPageLabel != null)
            {
                // Example: offset 12 with 20 matches shows "13–20 of 20".
                _bindingPageLabel.text = visible.Count == 0
                    ? "No matching actions"
                    : _bindingOffset + 1 + "–" + Mathf.Min(_bindingOffset + 8, visible.Count) + " of " + visible.Count +
                      "  ·  Scroll to browse";
            }
        }
        finally
        {
            _bindingRefresh = false;
        }
    }

    /// <summary>
    /// StopMovement keeps leftover scroll inertia from moving the content away after it is snapped
    /// to the top.
    /// </summary>
    private void ResetBindingScroll()
    {
        _bindingOffset = 0;
        if (_bindingScroll is null)
            return;
        _bindingScroll.Scroll.StopMovement();
        _bindingScroll.Scroll.content.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// Each toggle flips only its draft flag and its label; ApplyPreferences is what saves them.
    /// </summary>
    private void BuildEditorPreferencesPage()
    {
        PreferenceText("Editor title", _editorPreferencesPage!, "Editing defaults", 0, 0, 600, 28);
        Button? tips = null;
        tips = PreferenceButton("Helpful tooltips", _editorPreferencesPage!, "", 0, 52, 350, () =>
        {
            _tipsDraft = !_tipsDraft;
            tips!.GetComponentInChildren<TextMeshProUGUI>().text = "Helpful tooltips: " + (_tipsDraft ? "On" : "Off");
        });
        // The label is set after creation because the button was made with empty text.
        tips.GetComponentInChildren<TextMeshProUGUI>().text = "Helpful tooltips: " + (_tipsDraft ? "On" : "Off");
        Button? paths = null;
        paths = PreferenceButton("Motion path helpers", _editorPreferencesPage!, "", 0, 104, 350, () =>
        {
            _pathsDraft = !_pathsDraft;
            paths!.GetComponentInChildren<TextMeshProUGUI>().text = "Motion path helpers: " + (_pathsDraft ? "On" : "Off");
        });
        paths.GetComponentInChildren<TextMeshProUGUI>().text = "Motion path helpers: " + (_pathsDraft ? "On" : "Off");
        PreferenceText("Editor explanation",
            _editorPreferencesPage!,
            "Camera, object, animation and rendering values stay in their inspectors.\nThese options control your editor experience across projects.",
            0,
            170,
            716,
            64);
    }
    /// <summary>
    /// Page must be 0, 1 or 2, because it indexes the three-name array. An open choice menu is
    /// closed, and a pending capture is dropped without touching any draft.
    /// </summary>
    private void ShowPreferencesPage(int page)
    {
        SPTVFXChoiceMenu.Close();
        _capturingBinding = null;
        _preferencesPage = page;
        _appearancePage!.gameObject.SetActive(page == 0);
        _bindingsPage!.gameObject.SetActive(page == 1);
        _editorPreferencesPage!.gameObject.SetActive(page == 2);
        // Passing true includes inactive buttons, so every "Preferences " tab gets the selected or
        // plain colour.
        foreach (var button in _appearanceCard!.GetComponentsInChildren<Button>(true).Where(b => b.name.StartsWith("Preferences ")))
            button.GetComponent<Image>().color = button.name == "Preferences " + new[] { "Appearance", "Keybindings", "Editor & input" }[page] ? SPTVFXUITheme.Selected : SPTVFXUITheme.Control;
    }

    /// <summary>
    /// Restores defaults only on the current page, as drafts. On the keybindings page, only
    /// bindings in the current context filter are reset; the search text is not considered.
    /// </summary>
    private void ResetPreferencesPage()
    {
        if (_preferencesPage == 0)
        {
            _appearanceDraft = new();
            _appearanceOpacity!.value = _appearanceDraft.Opacity;
            // The scale slider is set straight to 100 rather than taken from the new draft.
            _appearanceScale!.value = 100;
            BuildAppearancePicker(0);
            RefreshPreferencePreview();
        }
        else if (_preferencesPage == 1)
        {
            foreach (var binding in _preferenceBindings.Where(b => _bindingContext == "All contexts" || b.Context == _bindingContext))
                binding.Reset();
            RefreshPreferenceBindings();
        }
        else
        {
            // Both editor options default to On.
            _tipsDraft = _pathsDraft = true;
            _editorPreferencesPage!.GetComponentsInChildren<Button>().First(b => b.name == "Helpful tooltips").GetComponentInChildren<TextMeshProUGUI>().text = "Helpful tooltips: On";
            _editorPreferencesPage.GetComponentsInChildren<Button>().First(b => b.name == "Motion path helpers").GetComponentInChildren<TextMeshProUGUI>().text = "Motion path helpers: On";
        }
        _appearanceMessage!.text = "Defaults staged. Apply to save.";
    }

    /// <summary>
    /// Returns true only when bindings and theme preferences both save. If the theme save throws
    /// after the bindings saved, every binding that had changed gets its config value and Original
    /// set back to the snapshot, and its file is saved again.
    /// </summary>
    private bool ApplyPreferences()
    {
        // Saving is refused while a capture is open, because the capture would otherwise be left
        // pending over saved data.
        if (_capturingBinding is not null)
        {
            _appearanceMessage!.text = "Finish or cancel key capture first.";
            return false;
        }
        // The snapshot keeps each changed binding's Original value, to roll back to if the later
        // step fails.
        var before = _preferenceBindings.Where(b => b.Changed).ToDictionary(b => b, b => b.Original);
        var savedBindings = false;
        try
        {
            PreferenceBinding.Save(_preferenceBindings);
            savedBindings = true;
            SPTVFXUITheme.SavePreferences(_appearanceDraft!, _scaleDraft, _tipsDraft, _pathsDraft);
            var overlay = SPTVFXUITheme.Panel;
            // The card takes the theme panel colour with alpha forced to 1, so it is fully opaque.
            overlay.a = 1;
            _appearanceCard!.GetComponent<Image>().color = overlay;
            // A copy is stored so later edits to the draft do not change the baseline.
            _appearanceOriginal = _appearanceDraft!.Copy();
            _appearanceMessage!.text = "Preferences applied and saved.";
            return true;
        }
        catch (Exception ex)
        {
            if (savedBindings)
            {
                foreach (var entry in before)
                {
                    entry.Key.Entry.Value = entry.Value;
                    entry.Key.Original = entry.Value;
                    // Save errors are ignored here so the rollback goes on for the remaining
                    // entries.
                    try { entry.Key.Entry.ConfigFile.Save(); } catch { }
                }
            }
            _appearanceMessage!.text = "Could not apply: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Keeps the modal fitted, on top, inside the screen and with a usable cursor, then handles
    /// keys. When no capture is open, Esc closes without saving unless a choice menu owns input.
    /// </summary>
    private void UpdatePreferences()
    {
        FitPreferencesToScreen(Screen.width, Screen.height);
        _appearanceModal!.transform.SetAsLastSibling();
        ClampPreferencesPosition();
        ForceCursorUnlocked();
        ActivateOverlayEventSystem();
        if (_capturingBinding is null)
        {
            if (!SPTVFXChoiceMenu.OwnsInput && Input.GetKeyDown(KeyCode.Escape))
                CloseAppearancePreferences(false);
            return;
        }
        // The frame the capture started is skipped.
        if (Time.frameCount == _captureFrame)
            return;
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            _capturingBinding = null;
            _appearanceMessage!.text = "Binding unchanged.";
            RefreshPreferenceBindings();
            return;
        }
        // The Command keys count as modifiers along with Ctrl, Shift and Alt.
        var modifiers = new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand };
        foreach (var modifier in modifiers)
            if (Input.GetKeyDown(modifier))
                _pendingModifier = modifier;
        KeyCode main = KeyCode.None;
        // Takes the first non-modifier key pressed this frame. Codes from Mouse0 upward, which are
        // the mouse and joystick entries in Unity's KeyCode, are excluded.
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key >= KeyCode.Mouse0 || modifiers.Contains(key))
                continue;
            if (Input.GetKeyDown(key)) { main = key; break; }
        }
        // A modifier-only binding comes from pressing and then releasing a modifier with no other
        // key. Pressing and releasing LeftShift, for example, makes LeftShift the main key.
        if (main == KeyCode.None && _pendingModifier != KeyCode.None && Input.GetKeyUp(_pendingModifier))
            main = _pendingModifier;
        if (main == KeyCode.None)
            return;
        // Modifiers still held, other than the main key, become the binding's modifiers. Holding
        // LeftControl and pressing K stages K with [LeftControl].
        _capturingBinding.Draft = new(main, modifiers.Where(k => k != main && Input.GetKey(k)).ToArray());
        _capturingBinding = null;
        _pendingModifier = KeyCode.None;
        _appearanceMessage!.text = "Binding staged. Apply to save.";
        RefreshPreferenceBindings();
    }

    /// <summary>
    /// Scale = min(1, (w − 48) / 960, (h − 48) / 680), never below 0.1. At 1280×720 that is min(1,
    /// 1.283, 0.988) = 0.988; at 1920×1080 it is 1.
    /// </summary>
    private void FitPreferencesToScreen(int width, int height)
    {
        if (_appearanceModal == null)
            return;
        var scaler = _appearanceModal.GetComponent<CanvasScaler>();
        scaler.scaleFactor = Mathf.Max(0.1f, Mathf.Min(1, Mathf.Min((width - 48) / 960f, (height - 48) / 680f)));
    }

    /// <summary>
    /// Clamps the card's anchored position to half the parent's free space minus a 12 px margin.
    /// When the card is larger than its parent, the limit becomes 0 and the card is pinned there.
    /// </summary>
    private void ClampPreferencesPosition()
    {
        if (_appearanceCard == null)
            return;
        var parent = (RectTransform)_appearanceCard.parent;
        var cardHalf = _appearanceCard.rect.size * 0.5f;
        var boundsHalf = parent.rect.size * 0.5f - cardHalf - Vector2.one * 12;
        var position = _appearanceCard.anchoredPosition;
        _appearanceCard.anchoredPosition = new(
            Mathf.Clamp(position.x, -Mathf.Max(0, boundsHalf.x), Mathf.Max(0, boundsHalf.x)),
            Mathf.Clamp(position.y, -Mathf.Max(0, boundsHalf.y), Mathf.Max(0, boundsHalf.y)));
    }

    /// <summary>
    /// With save true, a failed apply returns early and leaves the modal open. Otherwise the modal
    /// is destroyed, its references and row lists are cleared so the next open rebuilds everything,
    /// and the close frame is recorded.
    /// </summary>
    private void CloseAppearancePreferences(bool save)
    {
        if (_appearanceModal == null || save && !ApplyPreferences())
            return;
        SPTVFXChoiceMenu.Close();
        _capturingBinding = null;
        _preferencesClosedFrame = Time.frameCount;
        // Destroy takes effect at the end of the frame, so deactivating first hides the modal at
        // once.
        _appearanceModal.SetActive(false);
        Destroy(_appearanceModal);
        _appearanceModal = null;
        _appearancePicker = null;
        _appearanceHex = null;
        _bindingRows.Clear();
        _bindingButtons.Clear();
        // Game input, the overlay event system and the cursor are restored only when the
        // preferences took them over.
        if (_preferencesOwnCursor)
        {
            RestoreGameInput();
            DeactivateOverlayEventSystem();
            RestoreCursor();
        }
        // The earlier selection is restored only if it is still active in the hierarchy.
        if (_preferencesPreviousSelection != null && _preferencesPreviousSelection.activeInHierarchy)
            EventSystem.current?.SetSelectedGameObject(_preferencesPreviousSelection);
    }

    /// <summary>
    /// Does nothing when no instance exists; otherwise opens the overlay on the post-processing
    /// tab's post section.
    /// </summary>
    internal static void OpenCameraFilters()
    {
        if (_instance == null)
            return;
        _instance.OpenOverlay();
        _instance.SelectTab(SPTVFXTab.PostProcessing);
        _instance.SelectEffectsSection(EffectsSection.Post);
    }

    /// <summary>
    /// Rebuilds the post-processing controls while keeping the vertical scroll. The position is
    /// read from the field after rebuilding, which must then refer to the new content.
    /// ForceUpdateCanvases runs before the position is restored, so it applies to the new layout.
    /// </summary>
    private void RebuildCameraFilterControls()
    {
        var scroll = _postProcessingContent!.GetComponent<ScrollRect>().verticalNormalizedPosition;
        _postProcessingContent.SetActive(false);
        Destroy(_postProcessingContent);
        BuildCameraRenderingControls();
        Canvas.ForceUpdateCanvases();
        _postProcessingContent.GetComponent<ScrollRect>().verticalNormalizedPosition = scroll;
    }

    private void BuildCameraFilterCards(UiColumn lensColumn, UiColumn gradeColumn, UiColumn playbackColumn)
    {
        // Every slider writes its config entry and turns preview on; preset options only write the
        // entries.
        void Number(UiSection card, string label, ConfigEntry<float> entry, float min, float max, float step)
            => card.Slider(label, min, max, step, entry.Value, value =>
            {
                entry.Value = value;
                CameraFilterConfig.Preview = true;
            });
        var lens = lensColumn.Card("Lens & framing");
        lens.Toggle("Lens distortion", CameraFilterConfig.Lens.Value, value =>
        {
            CameraFilterConfig.Lens.Value = value;
            CameraFilterConfig.Preview = true;
        });
        Choice(lens, "Lens preset",
            Option("Fisheye", () =>
            {
                CameraFilterConfig.Lens.Value = true;
                CameraFilterConfig.Distortion.Value = -65;
                CameraFilterConfig.Scale.Value = 1;
            }),
            Option("Wide barrel", () =>
            {
                CameraFilterConfig.Lens.Value = true;
                CameraFilterConfig.Distortion.Value = -30;
                CameraFilterConfig.Scale.Value = 1;
            }),
            Option("Pincushion", () =>
            {
                CameraFilterConfig.Lens.Value = true;
                CameraFilterConfig.Distortion.Value = 35;
                CameraFilterConfig.Scale.Value = 1;
            }),
            Option("Off", () => CameraFilterConfig.Lens.Value = false));
        Number(lens, "Distortion / - fisheye, + pinch", CameraFilterConfig.Distortion, -100f, 100f, 1f);
        Number(lens, "Lens zoom", CameraFilterConfig.Scale, 0.5f, 2f, 0.01f);
        (string Name, float Ratio)[] aspects = [("Native", 0), ("16:9", 16f / 9), ("2.39:1 Cinema", 2.39f), ("1.85:1 Film", 1.85f), ("4:3", 4f / 3), ("1:1 Square", 1), ("9:16 Portrait", 9f / 16)];
        // Finds the preset within 0.001 of the stored ratio, where 0 means Native. When none
        // matches, the default tuple has a null Name, so the label reads "Custom".
        var aspect = aspects.FirstOrDefault(a => Math.Abs(a.Ratio - CameraFilterConfig.Aspect.Value) < 0.001f).Name ?? "Custom";
        Choice(lens, "Frame: " + aspect,
            aspects.Select(a => Option(a.Name, () => CameraFilterConfig.Aspect.Value = a.Ratio)).ToArray());
        lens.Info("Frame bars are included in exports.");
        var grade = gradeColumn.Card("Color grading");
        grade.Toggle("Override color grade", CameraFilterConfig.Grade.Value, value =>
        {
            CameraFilterConfig.Grade.Value = value;
            CameraFilterConfig.Preview = true;
        });
        // Each preset name is turned into a state by CameraFilterState.Preset and applied as a
        // whole grade.
        Choice(grade, "Color preset",
            new[] { "Neutral", "Warm film", "Cool thriller", "Black & white", "Bleach bypass", "Vivid" }
                .Select(name => Option(name, () => CameraFilterConfig.ApplyGrade(CameraFilterState.Preset(name)))).ToArray());
        Number(grade, "Temperature / cool to warm", CameraFilterConfig.Temperature, -100f, 100f, 1f);
        Number(grade, "Tint / green to magenta", CameraFilterConfig.Tint, -100f, 100f, 1f);
        Number(grade, "Contrast", CameraFilterConfig.Contrast, -100f, 100f, 1f);
        Number(grade, "Saturation", CameraFilterConfig.Saturation, -100f, 100f, 1f);
        Number(grade, "Hue / degrees", CameraFilterConfig.Hue, -180f, 180f, 1f);
        var playback = playbackColumn.Card("Playback filters");
        playback.Info("Adjust controls to preview filters.");
        playback.Info("Key saves all post FX at the playhead.");
        playback.Buttons(34, ("Key post FX", SPTVFXUITheme.Selected, SPTVFXDemoController.KeyCameraFilters));
        playback.Buttons(32, ("Use timeline", SPTVFXUITheme.Control, SPTVFXDemoController.UseTimelineCameraFilters));
        // After writing the defaults, the cards are rebuilt, because each control was built from
        // the values read at build time.
        playback.Buttons(32, ("Reset filters", SPTVFXUITheme.Control, () =>
        {
            CameraFilterConfig.Lens.Value = false;
            CameraFilterConfig.Distortion.Value = -35;
            CameraFilterConfig.Scale.Value = 1;
            CameraFilterConfig.Aspect.Value = 0;
            CameraFilterConfig.ApplyGrade(new());
            RebuildCameraFilterControls();
        }));
    }

    /// <summary>
    /// Adds a Presets toggle to the header and docks the preset panel at the window's top-right
    /// corner, with anchors and pivot at (1,1) and an offset of (−16, −64). It also restyles the
    /// content area and text and hides the menu shortcut.
    /// </summary>
    private void BuildModernConsoleChrome()
    {
        var header = _consoleWindow!.Find("Header");
        _consolePresetsButton = CreateButton("Presets", header, "Presets", new(970, -16), new(100, 32), SPTVFXUITheme.Control);
        _consolePresetsButton.onClick.AddListener(() => SetConsolePresetsVisible(!_presetPanel!.gameObject.activeSelf));
        AttachTooltip(_consolePresetsButton.gameObject, "Save, load and manage scene presets.");
        _presetPanel!.anchorMin = _presetPanel.anchorMax = Vector2.one;
        _presetPanel.pivot = Vector2.one;
        _presetPanel.sizeDelta = new(676, 52);
        _presetPanel.anchoredPosition = new(-16, -64);
        SPTVFXConsoleSurface.Round(_presetPanel.GetComponent<Image>());
        SetConsolePresetsVisible(false);
        _contentArea!.GetComponent<Image>().color = SPTVFXUITheme.Panel;
        SPTVFXUITheme.Track(_contentArea.GetComponent<Image>(), SPTVFXUITheme.Panel);
        _contentTitle!.fontSize = 27;
        _contentDescription!.fontSize = 13;
        _contentDescription.fontStyle = FontStyles.Normal;
        SPTVFXUIOverflow.Place(_contentTitle.rectTransform, new(68, 8, 1120, 40));
        SPTVFXUIOverflow.Place(_contentDescription.rectTransform, new(68, 52, 1120, 24));
        header.Find("Menu shortcut").gameObject.SetActive(false);
    }

    /// <summary>
    /// The dropdown is refreshed before the panel is shown. Hiding the panel also hides an open
    /// dropdown menu, so it is not left floating.
    /// </summary>
    private void SetConsolePresetsVisible(bool visible)
    {
        if (visible)
            RefreshPresetDropdown();
        _presetPanel!.gameObject.SetActive(visible);
        if (visible)
            _presetPanel.SetAsLastSibling();
        else if (_presetDropdownMenu != null)
            _presetDropdownMenu.SetActive(false);
    }
}
