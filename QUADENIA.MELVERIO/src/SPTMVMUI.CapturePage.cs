/*
 * Builds and lays out part of an in-raid overlay: a left navigation tree of seven destinations,
 * the Capture tab with recording and replay-buffer cards, the post-processing camera controls and
 * an inline color picker. The builders create widgets and wire callbacks that write plugin config
 * values or call the demo controller, then call a matching Refresh method that reads that state
 * back into the widgets. LayoutScaledConsole scales the 1280-wide editor window to fit the canvas
 * and places navigation, content and header buttons, and RefreshRaidNavigation forces it after a
 * selection change. OpenRecordingSettings brings the overlay up on the Capture tab, scrolled to
 * the top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EFT;
using EFT.InventoryLogic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO {
public partial class SPTMVMUI : MonoBehaviour {
    /// <summary>
    /// Labels, icons and _raidDestinations are paired by index, so the three must stay in the same
    /// order and _raidDestinations needs at least seven entries. Buttons stack downward at y = -18
    /// - i*48, so the sixth (i = 5) sits at -258.
    /// </summary>
    private void BuildRaidNavigation(RectTransform window) {
        _raidNavigation = CreateTopRect("Raid navigation", window, 0f, 64f, 192f, 694f);
        AddImage(_raidNavigation.gameObject, SPTVFXUITheme.Header);
        // Makes the panel the window's second child, so it draws after the first child and before
        // the later ones.
        _raidNavigation.SetSiblingIndex(1);
        _raidTree = _raidNavigation.gameObject.AddComponent<SPTVFXNavigationTree>();
        // Assumes _activeTab is one of _raidDestinations; IndexOf gives -1 for any other tab, and
        // the list indexer rejects that.
        _raidTree.Current = () => _raidNavigationButtons[Array.IndexOf(_raidDestinations, _activeTab)];
        _raidTree.Expand = ExpandRaidTree;
        // Tab reaches the tree through the overlay's keyboard focus, as in the studio; a null
        // scope turns it off while the overlay is hidden or preferences own the keys.
        _canvasObject.AddComponent<SPTVFXKeyboardFocus>().Scope = () => _visible && !PreferencesOwnInput ? _canvasObject.transform : null;
        string[] labels = { "Capture", "Camera", "World", "Player & actors", "Effects", "Library", "Diagnostics" };
        EditorIcon[] icons = { EditorIcon.Demos, EditorIcon.CameraTile, EditorIcon.World, EditorIcon.Gameplay, EditorIcon.Effects, EditorIcon.Folder, EditorIcon.Diagnostics };
        for (int i = 0; i < labels.Length; i++) {
            // Copied to a local so each click handler captures its own destination instead of the
            // shared loop counter.
            SPTVFXTab destination = _raidDestinations[i];
            Button button = CreateButton("Navigate " + labels[i], _raidNavigation, "", new Vector2(12f, -18f - i * 48f), new Vector2(168f, 40f), SPTVFXUITheme.Control, false);
            SPTVFXTabGradient.Attach(button);
            ConsoleIcon(button.transform, icons[i], 10f, 10f, 20f, TextColor);
            CreateText("Label", button.transform, labels[i], 12, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, new Vector2(40f, 0f), new Vector2(94f, 38f), false);
            // Arrow icons are stored in button order, so arrow i belongs to navigation button i.
            _raidTreeArrows.Add(ConsoleIcon(button.transform, EditorIcon.ExpandMore, 136f, 12f, 14f, MutedTextColor));
            button.onClick.AddListener(() => SelectRaidTree(destination));
            _raidNavigationButtons.Add(button);
        }
        // The home button is hidden once the navigation tree is built.
        _consoleHomeButton.gameObject.SetActive(false);
    }
    /// <summary>
    /// The selected destination gets the gradient, the selected fill and accent-coloured text;
    /// every other button gets a clear background and normal text. The layout is forced because the
    /// canvas size may not have changed.
    /// </summary>
    private void RefreshRaidNavigation() {
        for (int i = 0; i < _raidNavigationButtons.Count; i++) {
            Button button = _raidNavigationButtons[i];
            bool selected = _activeTab == _raidDestinations[i];
            SPTVFXTabGradient.Select(button, selected);
            button.targetGraphic.color = selected ? SPTVFXUITheme.Selected : Color.clear;
            button.GetComponentInChildren<TextMeshProUGUI>().color = selected ? AccentColor : TextColor;
        }
        LayoutScaledConsole(true);
    }
    /// <summary>
    /// Builds lazily: once _captureContent exists the method returns at once, so repeated calls
    /// never duplicate widgets. The left column is 480 wide at x 0 and the right is 608 wide at x
    /// 512, leaving a 32-unit gap.
    /// </summary>
    private void EnsureCaptureContent() {
        if (_captureContent != null) return;
        RectTransform captureRoot = CreateScrollableCameraTabRoot("Capture Content", 640f, out _captureContent);
        ((RectTransform)_captureContent.transform).offsetMax = new Vector2(-68f, -82f);
        var left = new UiColumn(this, captureRoot, 0f, 480f);
        UiSection recording = left.Card("Raid recording", "Save a complete raid as an editable recording.");
        // Each recording button runs its controller action first and then RefreshCaptureState, so
        // this line shows the message that action left behind.
        _captureState = recording.Info(SPTVFXDemoController.LastOperationMessage);
        recording.Buttons(38f, ("Start recording", SPTVFXUITheme.Selected, () => { SPTVFXDemoController.StartRecording(); RefreshCaptureState(); }), ("Stop & save", SPTVFXUITheme.Control, () => { SPTVFXDemoController.StopRecording(); RefreshCaptureState(); }));
        recording.Buttons(34f, ("Open Library", SPTVFXUITheme.Control, () => SelectTab(SPTVFXTab.Demos)));
        UiSection files = left.Card("Saved work", "Projects keep edits. Video exports keep footage.");
        files.Buttons(32f, ("Save project", SPTVFXUITheme.Control, () => { SPTVFXDemoController.SaveCurrentProject(); RefreshCaptureState(); }), ("Open recordings folder", SPTVFXUITheme.Control, SPTVFXDemoController.OpenDemoFolder));
        var right = new UiColumn(this, captureRoot, 512f, 608f);
        BuildReplayBufferCard(right);
        FinishColumns(captureRoot, left, right);
    }
    /// <summary>
    /// Writes the same message to the capture card and the status bar; either may be null when its
    /// widget has not been built.
    /// </summary>
    private void RefreshCaptureState() {
        if (_captureState != null) _captureState.text = SPTVFXDemoController.LastOperationMessage;
        if (_statusText != null) _statusText.text = SPTVFXDemoController.LastOperationMessage;
    }
    /// <summary>
    /// Three 362-wide columns at x 0, 378 and 756 leave 16-unit gaps and span 1118, the width used
    /// for the status line below. BuildCameraFilterCards fills the columns first, so the exposure,
    /// depth-of-field and motion cards stack under those cards.
    /// </summary>
    private void BuildCameraRenderingControls() {
        RectTransform parent = CreateScrollableCameraTabRoot("Post Processing Content", 1200f, out _postProcessingContent);
        var exposureColumn = new UiColumn(this, parent, 0f, 362f);
        var dofColumn = new UiColumn(this, parent, 378f, 362f);
        var motionColumn = new UiColumn(this, parent, 756f, 362f);
        BuildCameraFilterCards(exposureColumn, dofColumn, motionColumn);
        UiSection exposure = exposureColumn.Card("Exposure", "");
        Toggle exposureToggle = exposure.Toggle("Override exposure", MELVERIOPlugin.PostProcessingExposure.Value, v => { MELVERIOPlugin.PostProcessingExposure.Value = v; });
        AttachTooltip(exposureToggle.gameObject, "Use custom exposure. Turning this off restores the game's exposure without discarding your values.");
        CanvasGroup brightness = exposure.Slider("Brightness / stops", -6f, 6f, .1f, MELVERIOPlugin.PostProcessingExposureAmount.Value, v => { MELVERIOPlugin.PostProcessingExposureAmount.Value = v; }, false);
        // Declared before refreshMode so the closure can reach them; they are still null when the
        // closure is created, and SetRenderingRow skips null rows. refreshMode runs once all three
        // are assigned.
        CanvasGroup lower = null, upper = null, speed = null;
        Action refreshMode = () => {
            bool auto = MELVERIOPlugin.PostProcessingExposureAuto.Value;
            SetRenderingRow(brightness, !auto); SetRenderingRow(lower, auto); SetRenderingRow(upper, auto); SetRenderingRow(speed, auto);
        };
        // With eye adaptation on, the limit and speed rows are enabled and the brightness row is
        // dimmed; with it off the reverse holds.
        exposure.Toggle("Eye adaptation", MELVERIOPlugin.PostProcessingExposureAuto.Value, v => { MELVERIOPlugin.PostProcessingExposureAuto.Value = v; SPTVFXPrismFxController.NotifyCameraCut(); refreshMode(); });
        lower = exposure.Slider("Dark limit / stops", -6f, 6f, .1f, MELVERIOPlugin.PostProcessingExposureLowerLimit.Value, v => { MELVERIOPlugin.PostProcessingExposureLowerLimit.Value = v; }, false);
        upper = exposure.Slider("Bright limit / stops", -6f, 6f, .1f, MELVERIOPlugin.PostProcessingExposureUpperLimit.Value, v => { MELVERIOPlugin.PostProcessingExposureUpperLimit.Value = v; }, false);
        speed = exposure.Slider("Adaptation speed", .5f, 20f, .5f, MELVERIOPlugin.PostProcessingExposureSpeed.Value, v => { MELVERIOPlugin.PostProcessingExposureSpeed.Value = v; }, false);
        AttachTooltip(brightness.gameObject, "Exposure stops: 0 is neutral; +1 doubles the light.");
        refreshMode();
        UiSection dof = dofColumn.Card("Depth of field", "");
        Toggle dofToggle = dof.Toggle("Override depth of field", MELVERIOPlugin.PostProcessingDepthOfField.Value, v => { MELVERIOPlugin.PostProcessingDepthOfField.Value = v; });
        AttachTooltip(dofToggle.gameObject, "Use custom depth of field. Authored camera focus takes priority. Turning this off restores the game's focus without discarding your values.");
        dof.Slider("Focus distance / m", .1f, 250f, .1f, MELVERIOPlugin.PostProcessingDofFocusPoint.Value, v => { MELVERIOPlugin.PostProcessingDofFocusPoint.Value = v; }, false);
        dof.Slider("Focus transition / m", .1f, 100f, .1f, MELVERIOPlugin.PostProcessingDofFocusDistance.Value, v => { MELVERIOPlugin.PostProcessingDofFocusDistance.Value = v; }, false);
        dof.Slider("Blur strength", .05f, 2f, .05f, MELVERIOPlugin.PostProcessingDofRadius.Value, v => { MELVERIOPlugin.PostProcessingDofRadius.Value = v; }, false);
        dof.Toggle("Blur foreground", MELVERIOPlugin.PostProcessingDofNearBlur.Value, v => { MELVERIOPlugin.PostProcessingDofNearBlur.Value = v; });
        dof.Slider("Foreground distance / m", .1f, 100f, .1f, MELVERIOPlugin.PostProcessingDofNearDistance.Value, v => { MELVERIOPlugin.PostProcessingDofNearDistance.Value = v; }, false);
        dof.Toggle("Blur sky", MELVERIOPlugin.PostProcessingDofBlurSkybox.Value, v => { MELVERIOPlugin.PostProcessingDofBlurSkybox.Value = v; });
        UiSection motion = motionColumn.Card("Motion blur", "");
        Toggle motionToggle = motion.Toggle("Override motion blur", MELVERIOPlugin.PostProcessingMotionBlur.Value, v => { MELVERIOPlugin.PostProcessingMotionBlur.Value = v; });
        AttachTooltip(motionToggle.gameObject, "Use custom motion blur. Turning this off restores the game's blur without discarding your values.");
        CanvasGroup shutter = motion.Slider("Shutter angle / degrees", 0f, 360f, 15f, MELVERIOPlugin.PostProcessingMotionBlurShutterAngle.Value, v => { MELVERIOPlugin.PostProcessingMotionBlurShutterAngle.Value = v; }, false);
        AttachTooltip(shutter.gameObject, "Higher angles create longer motion trails. 180 degrees is a natural starting point.");
        // The slider is created in whole-number mode, and its value is rounded before it is stored
        // in the integer setting.
        CanvasGroup samples = motion.Slider("Quality / samples", 4f, 32f, 1f, MELVERIOPlugin.PostProcessingMotionBlurSamples.Value, v => { MELVERIOPlugin.PostProcessingMotionBlurSamples.Value = Mathf.RoundToInt(v); }, true);
        AttachTooltip(samples.gameObject, "More samples make motion blur smoother and cost more GPU time.");
        FinishColumns(parent, exposureColumn, dofColumn, motionColumn);
        // The bottom of the tallest column. The status line goes right under it, and the scroll
        // content ends 50 below it: 42 for the text plus 8 spare. For example, a column bottom of
        // 900 puts the text at -900 and makes the content 950 tall.
        float cardBottom = Mathf.Max(exposureColumn.Top, Mathf.Max(dofColumn.Top, motionColumn.Top));
        _renderingStatusText = CreateText("Rendering status", parent, SPTVFXPrismFxController.RenderingStatus, 10, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(0f, -cardBottom), new Vector2(1118f, 42f), false);
        parent.sizeDelta = new Vector2(parent.sizeDelta.x, cardBottom + 50f);
    }

    /// <summary>
    /// A disabled row stays visible at 32% opacity but takes no input and blocks no clicks.
    /// </summary>
    private static void SetRenderingRow(CanvasGroup row, bool enabled) {
        if (row == null) return;
        row.alpha = enabled ? 1f : .32f;
        row.interactable = enabled;
        row.blocksRaycasts = enabled;
    }

    /// <summary>
    /// Does nothing before an instance exists. The interface is built before the overlay opens and
    /// the tab is selected; the null-conditional covers capture content that has not been built
    /// yet. A vertical normalized position of 1 is the top of a ScrollRect.
    /// </summary>
    internal static void OpenRecordingSettings()
    {
        if (_instance == null) return;
        _instance.EnsureInterface();
        _instance.OpenOverlay();
        _instance.SelectTab(SPTVFXTab.Capture);
        var scroll = _instance._captureContent?.GetComponentInParent<ScrollRect>();
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    private void BuildReplayBufferCard(UiColumn column) {
        UiSection section = column.Card("Replay buffer", "Keep recent raid history. Save an editable demo without stopping capture.");
        // The duration button takes at most 300 units or 48% of the card width. For a 608-wide
        // card, 0.48 * 608 = 291.84 is under 300, which leaves 608 - 291.84 - 16 = 300.16 for the
        // label column.
        float innerWidth = section.Card.rect.width;
        float durationWidth = Mathf.Min(300f, innerWidth * .48f);
        float labelWidth = innerWidth - durationWidth - 16f;

        _bufferToggle = section.Toggle("Enable replay buffer", SPTVFXDemoController.ReplayBufferEnabled,
            enabled => { SPTVFXDemoController.SetReplayBufferEnabled(enabled); RefreshReplayBufferControls(); });

        float durationRow = section.Reserve(34f);
        CreateText("Duration label", section.Card, "History to retain", 11, FontStyle.Normal,
            TextColor, TextAnchor.MiddleLeft, new Vector2(16f, -durationRow), new Vector2(labelWidth - 32f, 34f), false);
        _bufferDurationButton = CreateButton("Replay buffer duration", section.Card, "",
            new Vector2(labelWidth, -durationRow), new Vector2(durationWidth, 34f), SPTVFXUITheme.Control, false);
        CreateText("Label", _bufferDurationButton.transform, "", 11, FontStyle.Normal,
            TextColor, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(durationWidth - 26f, 34f), false);
        ConsoleIcon(_bufferDurationButton.transform, EditorIcon.DropDown, durationWidth - 24f, 8f, 18f, TextColor);
        // Each menu entry casts its label's index to ReplayBufferDuration, so BufferDurationLabels
        // must follow the enum's order.
        _bufferDurationButton.onClick.AddListener(() => SPTVFXChoiceMenu.Show((RectTransform)_bufferDurationButton.transform, _tmpFont,
            BufferDurationLabels.Select((label, index) => new KeyValuePair<string, Action>(label, () => { MELVERIOPlugin.ReplayBufferPreset.Value = (ReplayBufferDuration)index; RefreshReplayBufferControls(); }))));

        _bufferCustomGroup = section.Slider("Custom history (seconds)", 5f, 600f, 1f,
            MELVERIOPlugin.ReplayBufferCustomSeconds.Value, value => { MELVERIOPlugin.ReplayBufferCustomSeconds.Value = value; }, true);
        // The slider and input field are kept so the refresh can sync them without firing their
        // change callbacks.
        _bufferCustomSlider = _bufferCustomGroup.GetComponentInChildren<Slider>();
        _bufferCustomInput = _bufferCustomGroup.GetComponentInChildren<TMP_InputField>();

        _bufferStatus = section.Info(SPTVFXDemoController.ReplayBufferStatus);
        _bufferHint = section.Info("");
        // Buttons returns the created buttons in order; index 0 is Save replay, which the refresh
        // enables only when a buffered replay can be saved.
        _bufferClipButton = section.Buttons(34f,
            ("Save replay", SPTVFXUITheme.Selected, () => { SPTVFXDemoController.SaveBufferedReplay(); RefreshReplayBufferControls(); }),
            ("Keybindings & preferences", SPTVFXUITheme.Control, ShowAppearancePreferences))[0];
        RefreshReplayBufferControls();
    }

    /// <summary>
    /// Returns until the replay-buffer card exists. The toggle is set without notification because
    /// its own callback calls this method.
    /// </summary>
    private void RefreshReplayBufferControls() {
        if (_bufferToggle == null) return;
        _bufferToggle.SetIsOnWithoutNotify(SPTVFXDemoController.ReplayBufferEnabled);
        _bufferStatus.text = SPTVFXDemoController.ReplayBufferStatus;
        _bufferHint.text = "Save replay: " + MELVERIOPlugin.SaveReplayBuffer.Value + "   |   Toggle buffer: " + MELVERIOPlugin.ToggleReplayBuffer.Value;
        int selected = (int)MELVERIOPlugin.ReplayBufferPreset.Value;
        // The clamp keeps the label index in 0..4, so an out-of-range preset value such as 7 shows
        // label 4; this requires at least five labels.
        _bufferDurationButton.GetComponentInChildren<TextMeshProUGUI>(true).text = BufferDurationLabels[Mathf.Clamp(selected, 0, 4)];
        bool custom = MELVERIOPlugin.ReplayBufferPreset.Value == ReplayBufferDuration.Custom;
        // The custom-seconds slider takes input only while the Custom preset is chosen; otherwise
        // it is dimmed to 45%.
        _bufferCustomGroup.interactable = _bufferCustomGroup.blocksRaycasts = custom;
        _bufferCustomGroup.alpha = custom ? 1f : .45f;
        // Skipped while the user is typing, so the field's text is not replaced mid-edit; "0"
        // formats the value as whole seconds.
        if (!_bufferCustomInput.isFocused) {
            _bufferCustomSlider.SetValueWithoutNotify(MELVERIOPlugin.ReplayBufferCustomSeconds.Value);
            _bufferCustomInput.SetTextWithoutNotify(MELVERIOPlugin.ReplayBufferCustomSeconds.Value.ToString("0"));
        }
        _bufferClipButton.interactable = SPTVFXDemoController.CanSaveBufferedReplay;
    }
    /// <summary>
    /// A transparent 62-tall strip across the top of the card serves as the drag handle; a clear
    /// Image still receives raycasts. After each move the card is clamped back inside its parent,
    /// and Fit places it at the start.
    /// </summary>
    private void MakeConsoleDialogMovable(RectTransform card, float width) {
        Component header = CreateTopRect("Dialog header", card, 0f, 0f, width, 62f);
        AddImage(header.gameObject, Color.clear);
        var drag = header.gameObject.AddComponent<WorkspaceWindowDrag>();
        drag.Target = card;
        drag.Moved = () => EditorModalFit.ClampToParent(card);
        card.gameObject.AddComponent<EditorModalFit>().Fit();
    }
    /// <summary>
    /// Returns early when the canvas size is unchanged, unless forced. Scale = min(1, (width - 16)
    /// / 1280), so a 1040-wide canvas gives 0.8. Height = min(720, (canvas height - 16) / scale),
    /// so a 600-tall canvas at 0.8 gives 730, which is capped to 720.
    /// </summary>
    private void LayoutScaledConsole(bool force = false) {
        if (_consoleWindow == null) return;
        Vector2 display = ((RectTransform)_canvasObject.transform).rect.size;
        if (!force && display == _scaleConsoleSize) return;
        _scaleConsoleSize = display;
        const float editorWidth = 1280f, rightInset = 16f, bottomInset = 16f;
        float scale = Mathf.Min(1f, (display.x - rightInset) / editorWidth);
        float height = Mathf.Min(720f, (display.y - bottomInset) / scale);
        const float shellContentScale = .8625f;
        _consoleWindow.localScale = Vector3.one * scale; _consoleWindow.sizeDelta = new Vector2(editorWidth, height);
        SPTVFXUIOverflow.Place(_raidNavigation, new Rect(0f, 64f, 176f, height - 94f));
        LayoutRaidTree(height - 94f);
        _contentArea.pivot = _contentArea.anchorMin = _contentArea.anchorMax = new Vector2(0f, 1f);
        // The content height is divided by the 0.8625 content scale so that after scaling it fills
        // exactly height - 94; at height 720 that is 626 / 0.8625 ≈ 725.8.
        _contentArea.anchoredPosition = new Vector2(176f, -64f); _contentArea.sizeDelta = new Vector2(editorWidth, (height - 94f) / shellContentScale);
        _contentArea.localScale = Vector3.one * shellContentScale;
        _contentEyebrow.gameObject.SetActive(false);
        _consoleSections.gameObject.SetActive(false);
        LayoutRaidLibrary();
        var header = (RectTransform)_consoleWindow.Find("Header");
        SPTVFXUIOverflow.Place(header, new Rect(0f, 0f, editorWidth, 64f));
        // The breadcrumb x follows the scaled content inset: 176 + 68 * 0.8625 - 28 ≈ 206.65.
        SPTVFXUIOverflow.Place(_consoleBreadcrumbs, new Rect(176f + 68f*shellContentScale - 28f, 16f, 458f, 32f));
        // X positions are paired with names by index. Header buttons that are not present are
        // skipped, and Menu shortcut sits 4 units lower than the rest.
        float[] headerButtonX = { 850f, 976f, 1082f, 1228f, 970f };
        string[] headerButtonNames = { "Extract", "Menu shortcut", "Appearance preferences", "Close", "Presets" };
        for (int i = 0; i < headerButtonNames.Length; i++) {
            var button = (RectTransform)header.Find(headerButtonNames[i]);
            if (button == null) continue;
            float y = headerButtonNames[i] == "Menu shortcut" ? 20f : 16f;
            SPTVFXUIOverflow.Place(button, new Rect(headerButtonX[i] + editorWidth - 1280f, y, button.rect.width, button.rect.height));
        }
        Vector2 p = _consoleWindow.anchoredPosition;
        // restX and restY are half the unused canvas space, floored at 0, with 8 more taken off
        // vertically. The window's position is clamped within them so it stays on screen; a
        // 1600-wide canvas at scale 1 gives restX = 160.
        float restX = Mathf.Max(0f, (display.x - editorWidth*scale)/2f), restY = Mathf.Max(0f, (display.y - height*scale)/2f - 8f);
        p.x = Mathf.Clamp(p.x, -restX, restX); p.y = Mathf.Clamp(p.y, -restY, restY); _consoleWindow.anchoredPosition = p;
    }
    /// <summary>
    /// Edits go to a draft copy. The stored commit action applies the draft later, and only if it
    /// differs from the original; REVERT resets the draft and redraws the picker.
    /// </summary>
    private void VisualColorPicker(UiSection section, Color original, Action<Color> commit) {
        Color draft = original; _visualColorCommit = () => { if (draft != original) commit(draft); };
        const float pickerRows = 236f;
        float top = section.Reserve(pickerRows);
        var picker = SPTVFXColorPicker.Create(section.Card, _tmpFont, "Color picker",
            16f, top, 328f, pickerRows, () => draft,
            c => { draft = c; RefreshVisualSummaries(); });
        float row = section.Reserve(26f);
        string[] hex = { "FF5B47", "FFCE45", "70DE9B", "57C7F7", "9A8CFF", "E586D5", "F1F3F5", "96A2AE" };
        for (int i = 0; i < hex.Length; i++) {
            // The parse result is not checked. The colour is copied into a per-iteration local so
            // each swatch's handler keeps its own colour, and clicking a swatch keeps the draft's
            // current alpha.
            ColorUtility.TryParseHtmlString("#" + hex[i], out Color c); Color selected = c;
            // Swatches are 34 wide on a 42-unit step from x 16, so the eighth starts at 310 and
            // ends at 344, the right edge of the 328-wide picker.
            CreateButton("Palette " + i, section.Card, "", new Vector2(16 + i * 42f, -row), new Vector2(34f, 26f), c, false).onClick.AddListener(() => { selected.a = draft.a; picker.Choose(selected); });
        }
        section.Buttons(28f, ("COPY HEX", SPTVFXUITheme.Control, () => GUIUtility.systemCopyBuffer = picker.Hex.text), ("PASTE", SPTVFXUITheme.Control, () => picker.SetHex(GUIUtility.systemCopyBuffer)), ("REVERT", SPTVFXUITheme.Control, () => { draft = original; picker.Refresh(); }));
        section.Info("Click outside to apply · Esc to cancel");
    }
    /// <summary>
    /// Delegates hex parsing to the color picker's parser.
    /// </summary>
    internal static bool TryVisualHex(string input, out Color color) => SPTVFXColorPicker.TryHex(input, out color);
}
}
