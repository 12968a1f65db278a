/*
 * Builds and drives several workspace panels: a modal confirmation dialog, a key interpolation
 * curve editor, an editor options dropdown, shared window headers and the timeline resize strip.
 * It also holds static helpers for actor display names, tooltip wrapping and placement, ruler time
 * labels and bone camera inspector layout. All state lives in fields shared with the controller's
 * other parts, so each panel is built once, hidden, and later shown and refreshed from those
 * fields. A curve handle edit runs Begin, then repeated Drag, then End, and the undo entry pushed
 * at Begin is kept or dropped at End.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using QUADENIA.MELVERIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RectTransform = UnityEngine.RectTransform;
using Slider = UnityEngine.UI.Slider;
using Toggle = UnityEngine.UI.Toggle;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void BuildWorkspaceConfirmation()
        {
            // A full-canvas overlay at 65% black sits behind the card and catches clicks aimed at
            // the workspace below while the dialog is open.
            _workspaceConfirmation = Rect("Confirmation", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(_workspaceConfirmation, new Color(0f, 0f, 0f, .65f));
            var card = Rect("Confirmation card", _workspaceConfirmation, new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(560f,240f), Vector2.zero);
            Image(card, EditorPanel);
            var header = BuildWorkspaceWindowHeader(card, string.Empty, CloseWorkspaceConfirmation);
            _workspaceConfirmationTitle = header.Find("Title").GetComponent<TextMeshProUGUI>();
            MakeWorkspaceDialogMovable(card); _workspaceConfirmationText = Text("Message", card, "", 13, FontStyle.Normal, TextColor, 22, 60, 516, 104); _workspaceConfirmationText.enableWordWrapping = true;
            // The pending action is copied to a local before CloseWorkspaceConfirmation runs,
            // because closing sets _workspaceConfirmedAction to null; invoking the field
            // afterwards would do nothing.
            Button(card, "Cancel", 22, 186, 248, 34, CloseWorkspaceConfirmation); _workspaceConfirmationAction = Button(card, "Confirm", 290, 186, 248, 34, delegate { var confirmed = _workspaceConfirmedAction; CloseWorkspaceConfirmation(); confirmed?.Invoke(); }, true).GetComponentInChildren<TextMeshProUGUI>();
            // The dialog starts hidden and is shown only through ConfirmWorkspaceAction.
            _workspaceConfirmation.gameObject.SetActive(false); BuildCarSpawnChoice();
        }
        /// <summary>
        /// Closing first hides any other open dialog and drops an earlier pending action, so only
        /// the newest request can fire. SetAsLastSibling then draws the dialog above its siblings.
        /// </summary>
        private void ConfirmWorkspaceAction(string title, string message, string actionLabel, Action action)
        {
            CloseWorkspaceConfirmation();
            _workspaceConfirmationTitle.text = title; _workspaceConfirmationText.text = message; _workspaceConfirmationAction.text = actionLabel; _workspaceConfirmedAction = action;
            _workspaceConfirmation.gameObject.SetActive(true); _workspaceConfirmation.SetAsLastSibling();
        }
        /// <summary>
        /// Hides every modal dialog and clears both pending callbacks. The null checks let it run
        /// before those dialogs are built.
        /// </summary>
        private void CloseWorkspaceConfirmation() { CloseSceneName(); CloseHumanoidMapping(); CloseWardrobe(); CloseScreenMedia(); _workspaceConfirmedAction = null; _carSpawnAction = null; if (_carSpawnChoice != null) _carSpawnChoice.gameObject.SetActive(false); if (_workspaceConfirmation != null) _workspaceConfirmation.gameObject.SetActive(false); }
        private void BuildWorkspaceCurveEditor()
        {
            _graphWindow = Rect("Interpolation", _canvasObject.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(580f, 374f), Vector2.zero); Image(_graphWindow, EditorPanel);
            BuildWorkspaceInspectorHeader(_graphWindow, "KEY INTERPOLATION", null);
            _easeLabel = Text("Selection", _graphWindow, "Select a key to edit", 12, FontStyle.Normal, TextColor, WorkspaceInspectorInset, 54, 544f, AnimatorRowHeight);
            // The curve area is 516 by 176 with an 8 unit inset, leaving a 500 by 160 plot.
            // RefreshWorkspaceCurve places handles using the same numbers.
            _workspaceCurveArea = Top("Progress curve", _graphWindow, 32f, 92f, 516f, 176f);
            Image(_workspaceCurveArea, SPTVFXUITheme.Inset, false);
            for (var i = 0; i <= 4; i++) {
                Image(Top("Grid", _workspaceCurveArea, 8f, 8 + i * 40, 500f, 1f), new Color(.15f, .18f, .2f), false);
                Image(Top("Grid", _workspaceCurveArea, 8 + i * 125, 8f, 1f, 160f), new Color(.15f, .18f, .2f), false);
            }
            _curve = StretchChild("Curve", _workspaceCurveArea, 0f, 0f, 0f, 0f).gameObject.AddComponent<DemoCurveGraphic>(); _curve.color = Accent; _curve.raycastTarget = false;
            // slot is copied per iteration so each drag closure keeps its own index. Handle 0
            // edits InHandle and handle 1 edits OutHandle.
            for (var i = 0; i < 2; i++) { int slot = i; var handle = Top("Curve handle", _workspaceCurveArea, 0f, 0f, WorkspaceInspectorInset, WorkspaceInspectorInset); Image(handle, new Color(1f,.76f,.34f)); _workspaceCurveHandles[i] = handle; var control = handle.gameObject.AddComponent<EditorDragValue>(); control.Begin = delegate { BeginWorkspaceCurveDrag(); }; control.Drag = delegate(PointerEventData e) { DragWorkspaceCurve(slot, e); }; control.End = delegate { EndWorkspaceCurveDrag(); }; var tooltip = handle.gameObject.AddComponent<EditorTooltip>(); tooltip.Message = slot == 0 ? "Drag vertically to shape the start of the motion" : "Drag vertically to shape the end of the motion"; tooltip.Show = ShowWorkspaceTooltip; }
            var eases = new[]{DemoEase.Linear,DemoEase.SmoothStep,DemoEase.EaseIn,DemoEase.EaseOut,DemoEase.Hold}; var names = new[]{"Linear","Smooth","Ease in","Ease out","Hold"};
            // ease is a per-iteration copy so each button sets its own interpolation rather than
            // the last value of the loop.
            for (var i = 0; i < eases.Length; i++) { var ease = eases[i]; Button(_graphWindow, names[i], 18 + i * 110, 284f, 104f, 32f, delegate { SetWorkspaceKeyEase(ease); }, false, true); }
            Text("Help", _graphWindow, "Edits the selected key's outgoing segment. Drag the amber handles for a custom curve.", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 328f, 544f, 34);
            _graphWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns quietly on an out-of-range track and warns when no key is selected. Choosing the
        /// key's current ease adds no undo entry; otherwise undo state is pushed before the key
        /// changes.
        /// </summary>
        private void SetWorkspaceKeyEase(DemoEase ease) { if (_project?.Tracks == null || _selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count) return; var track = _project.Tracks[_selectedTrack]; var key = GetEditingTimelineKey(track); if (key == null) { ShowEditorNotification("Select a timeline key first.", false); return; } if (key.Ease == ease) return; PushTimelineUndoState($"Change Interpolation \"{track.Name}\""); key.Ease = ease; MarkProjectEdited(); RefreshAll(); }
        /// <summary>
        /// Stores the key's handles and ease as they were before the drag, plus the undo sequence
        /// number pushed here, so EndWorkspaceCurveDrag can tell whether anything changed. With no
        /// editable key the drag stays inert, because Drag and End both check for a null key.
        /// </summary>
        private void BeginWorkspaceCurveDrag() { var track = _project?.Tracks?[_selectedTrack]; _workspaceCurveDragKey = GetEditingTimelineKey(track); if (_workspaceCurveDragKey == null) return; _workspaceCurveStartIn = _workspaceCurveDragKey.InHandle; _workspaceCurveStartOut = _workspaceCurveDragKey.OutHandle; _workspaceCurveStartEase = _workspaceCurveDragKey.Ease; _workspaceCurveUndoSequence = PushTimelineUndoState($"Edit Curve \"{track.Name}\"", false); }
        /// <summary>
        /// InverseLerp clamps, so the pointer's height inside the inset plot becomes 0 at the
        /// bottom and 1 at the top, and dragging past an edge stops at that edge. Only y follows
        /// the pointer; x stays fixed at .25 or .75. Any drag switches the key to CustomBezier.
        /// </summary>
        private void DragWorkspaceCurve(int slot, PointerEventData e) { if (_workspaceCurveDragKey == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(_workspaceCurveArea, e.position, e.pressEventCamera, out var local)) return; var y = Mathf.InverseLerp(_workspaceCurveArea.rect.yMin + 8f, _workspaceCurveArea.rect.yMax - 8f, local.y); _workspaceCurveDragKey.Ease = DemoEase.CustomBezier; if (slot == 0) _workspaceCurveDragKey.InHandle = new Vector2(.25f, y); else _workspaceCurveDragKey.OutHandle = new Vector2(.75f, y); RefreshWorkspaceCurve(); }
        /// <summary>
        /// A real change clears both redo histories and marks the project edited. An unchanged drag
        /// removes the undo entry from Begin, but only if it is still the newest entry, matched by
        /// its sequence number.
        /// </summary>
        private void EndWorkspaceCurveDrag() { if (_workspaceCurveDragKey == null) return; if (_workspaceCurveDragKey.InHandle != _workspaceCurveStartIn || _workspaceCurveDragKey.OutHandle != _workspaceCurveStartOut || _workspaceCurveDragKey.Ease != _workspaceCurveStartEase) { _timelineRedoHistory.Clear(); SPTVFXWorldEditorController.ClearRedoHistoryFromExternalEdit(); MarkProjectEdited(); } else if (_timelineUndoHistory.Count > 0 && _timelineUndoHistory[_timelineUndoHistory.Count - 1].Sequence == _workspaceCurveUndoSequence) _timelineUndoHistory.RemoveAt(_timelineUndoHistory.Count - 1); _workspaceCurveDragKey = null; RefreshAll(); }
        /// <summary>
        /// With no key the curve shows Linear with default handle heights and the handles are
        /// hidden. Handle positions come from the same 8 unit inset: InHandle.y .25 gives x = 8 +
        /// .25 * 500 = 133 and y = -8 - .75 * 160 = -128.
        /// </summary>
        private void RefreshWorkspaceCurve() { if (_graphWindow == null || !_graphWindow.gameObject.activeInHierarchy || _project?.Tracks == null || _project.Tracks.Count == 0) return; var track = _project.Tracks[Mathf.Clamp(_selectedTrack, 0, _project.Tracks.Count - 1)]; var key = GetEditingTimelineKey(track); _easeLabel.text = key == null ? "Select a key to edit" : track.Name + "  /  " + FormatTime(key.Time) + "  /  " + key.Ease; _curve.Ease = key == null ? DemoEase.Linear : key.Ease; _curve.InY = key == null ? .25f : key.InHandle.y; _curve.OutY = key == null ? .75f : key.OutHandle.y; _curve.SetVerticesDirty(); var innerWidth = 500f; var innerHeight = 160f; for (var i = 0; i < 2; i++) { var handle = _workspaceCurveHandles[i]; handle.gameObject.SetActive(key != null); if (key != null) handle.anchoredPosition = new Vector2(8 + (i == 0 ? .25f : .75f) * innerWidth, -8 - (1 - (i == 0 ? key.InHandle.y : key.OutHandle.y)) * innerHeight); } }
        /// <summary>
        /// An option counts as enabled only when all of its bits are set in the instance's flags.
        /// Tips and MotionPaths also need their theme switches. With no instance, only the theme
        /// switches apply.
        /// </summary>
        internal static bool EditorOptionEnabled(WorkspaceEditorOptions option) { return (option != WorkspaceEditorOptions.Tips || SPTVFXUITheme.ShowTips) && (option != WorkspaceEditorOptions.MotionPaths || SPTVFXUITheme.ShowMotionPaths) && (_instance == null || (_instance._workspaceEditorOptions & option) == option); }
        private void BuildWorkspaceEditorOptions() { _workspaceEditorOptionsButton = Button(_controlsWindow, "Editor Options", 690, 10, 166, WorkspaceRowHeight, ToggleWorkspaceEditorOptionsMenu); DecorateReplayButton(_workspaceEditorOptionsButton, EditorIcon.DropDown, false, true); _workspaceEditorOptionsMenu = Top("Editor options menu", _canvasObject.transform, 690f, 58f, 264f, 390f); Image(_workspaceEditorOptionsMenu, EditorPanel); AddWorkspaceEditorOption("Light Markers", WorkspaceEditorOptions.LightMarkers, 8f); AddWorkspaceEditorOption("Light Ranges", WorkspaceEditorOptions.LightRanges, 40f); AddWorkspaceEditorOption("Gizmos", WorkspaceEditorOptions.Gizmos, 72f); AddWorkspaceEditorOption("Selection Bounds", WorkspaceEditorOptions.SelectionBounds, 104f); AddWorkspaceEditorOption("Motion Paths", WorkspaceEditorOptions.MotionPaths, 136f); AddWorkspaceEditorOption("Tips / Notifications", WorkspaceEditorOptions.Tips, 168f); AddWorkspaceEditorOption("Warnings / Errors", WorkspaceEditorOptions.Warnings, 200f); Image(Top("Divider", _workspaceEditorOptionsMenu, 8f, 238f, 248f, 1f), EditorControl, false); IconButton(_workspaceEditorOptionsMenu, EditorIcon.Settings, "Preferences", 8f, 246f, 248f, BoneCamRowHeight, SPTMVMUI.OpenAppearancePreferences, "Shared editor colors and preferences"); IconButton(_workspaceEditorOptionsMenu, EditorIcon.Eye, "Hide UI", 8f, 280f, 248f, BoneCamRowHeight, delegate { SetWindowVisible(false); }, "Hide the workspace and its helpers. Num2 restores the UI."); Button(_workspaceEditorOptionsMenu, "Reset Defaults", 8f, 314f, 248f, BoneCamRowHeight, delegate { _workspaceEditorOptions = WorkspaceEditorOptions.Defaults; RefreshWorkspaceEditorOptionsMenu(); }); IconButton(_workspaceEditorOptionsMenu, EditorIcon.Demos, "Recording & replay buffer", 8f, 348f, 248f, BoneCamRowHeight, SPTMVMUI.OpenRecordingSettings, "Shared recording controls and replay history settings"); RefreshWorkspaceEditorOptionsMenu(); _workspaceEditorOptionsMenu.gameObject.SetActive(false); }
        /// <summary>
        /// XOR flips the option's bits. If the category of the notification now showing (warning or
        /// tip) has just been turned off, the notification is hidden at once. Adding the same
        /// option twice would throw on the dictionary Add.
        /// </summary>
        private void AddWorkspaceEditorOption(string label, WorkspaceEditorOptions option, float y) { var button = Button(_workspaceEditorOptionsMenu, label, 8f, y, 248f, BoneCamRowHeight, delegate { _workspaceEditorOptions ^= option; if (!EditorOptionEnabled(_editorNotificationWarning ? WorkspaceEditorOptions.Warnings : WorkspaceEditorOptions.Tips)) HideEditorNotification(); RefreshWorkspaceEditorOptionsMenu(); }); var text = button.GetComponentInChildren<TextMeshProUGUI>(); text.alignment = TextAlignmentOptions.MidlineLeft; text.margin = new Vector4(10f, 0f, 54f, 0f); var state = Text("State", button.transform, string.Empty, 10, FontStyle.Bold, Accent, 190f, 0, 48, BoneCamRowHeight); state.alignment = TextAlignmentOptions.MidlineRight; _workspaceEditorOptionStates.Add(option, state); }
        /// <summary>
        /// Opening this menu closes the windows menu, refreshes the ON/OFF labels and brings the
        /// menu to the front before aligning it under its button. Closing skips all of that.
        /// </summary>
        private void ToggleWorkspaceEditorOptionsMenu() { var open = !_workspaceEditorOptionsMenu.gameObject.activeSelf; _workspaceEditorOptionsMenu.gameObject.SetActive(open); if (!open) return; _workspaceWindowsMenu.gameObject.SetActive(false); RefreshWorkspaceEditorOptionsMenu(); _workspaceEditorOptionsMenu.SetAsLastSibling(); AlignScaledMenu(_workspaceEditorOptionsMenu, _workspaceEditorOptionsButton.GetComponent<RectTransform>(), false); }
        private void RefreshWorkspaceEditorOptionsMenu() { foreach (var pair in _workspaceEditorOptionStates) { var enabled = (_workspaceEditorOptions & pair.Key) == pair.Key; pair.Value.text = enabled ? "ON" : "OFF"; pair.Value.color = enabled ? Accent : Muted; } }
        /// <summary>
        /// Names with no character code from 0x0400 through 0x052F pass through unchanged. Other
        /// names are transliterated once and cached, and the cache is emptied whenever it reaches
        /// 512 entries so it cannot grow without bound. Blank input gives "Unknown actor".
        /// </summary>
        internal static string FriendlyActorName(string name) { if (string.IsNullOrWhiteSpace(name)) return "Unknown actor"; var non_latin = false; foreach (var c in name) { if (c >= 0x0400 && c <= 0x052F) { non_latin = true; break; } } if (!non_latin) return name; if (ActorDisplayNames.TryGetValue(name, out var cached)) return cached; var transliterated = Transliteration.Transliterate(name, "en"); if (ActorDisplayNames.Count >= 512) ActorDisplayNames.Clear(); ActorDisplayNames[name] = transliterated; return transliterated; }
        /// <summary>
        /// A selected pose actor takes priority. Otherwise the actor index is clamped into range,
        /// and an empty or missing actor list gives "Choose actor".
        /// </summary>
        private string SelectedActorDisplayName() { if (FindPoseActor(_selectedPoseActorId) != null) return VisualActorName(_selectedPoseActorId); return _project?.Actors?.Count > 0 ? FriendlyActorName(_project.Actors[Mathf.Clamp(_selectedActorIndex, 0, _project.Actors.Count - 1)].Name) : "Choose actor"; }
        internal static string FormatMoveToActorLabel(string name) { return "Move to " + FriendlyActorName(name); }
        /// <summary>
        /// Invariant culture keeps the decimal point fixed whatever the system locale, e.g. 0.5
        /// gives "Timescale: 0.5x" and 2 gives "Timescale: 2.0x".
        /// </summary>
        internal static string FormatPlaybackTimescale(float value) { return "Timescale: " + value.ToString("0.0", CultureInfo.InvariantCulture) + "x"; }
        /// <summary>
        /// Only "+" gets an icon. Any other symbol has its label cleared and a 12 by 2 bar drawn in
        /// its place.
        /// </summary>
        private void BuildTimescaleStepButton(Transform parent, string symbol, float x, Action action) { var button = Button(parent, symbol, x, 10f, 28f, 34f, action); if (symbol == "+") DecorateReplayButton(button, EditorIcon.Add, true); else { button.GetComponentInChildren<TextMeshProUGUI>().text = string.Empty; Image(Rect("Minus", button.transform, Vector2.one*.5f, Vector2.one*.5f, new Vector2(12,2), Vector2.zero), TextColor, false); } }
        /// <summary>
        /// When the logo loads, an image is shown and the method returns; otherwise a text label
        /// takes the same 164 by 32 slot. ReleaseWorkspaceBrand frees what Load produced.
        /// </summary>
        private void BuildWorkspaceBrand() { if (SPTVFXBrandLogo.Load(out _workspaceLogoTexture, out _workspaceLogoSprite)) { var image = Image(Top("SPTVFX Logo", _controlsWindow, WorkspaceInspectorInset, 12, 164, 32), Color.white, false); image.sprite = _workspaceLogoSprite; image.preserveAspect = true; image.gameObject.AddComponent<SPTVFXFixedColor>(); return; } var fallback = Text("Brand", _controlsWindow, "SPTVFX", 19, FontStyle.Bold, Accent, WorkspaceInspectorInset, 12, 164, 32); fallback.alignment = TextAlignmentOptions.MidlineLeft; }
        private void ReleaseWorkspaceBrand() { SPTVFXBrandLogo.Release(ref _workspaceLogoTexture, ref _workspaceLogoSprite); }
        private RectTransform BuildWorkspaceInspectorHeader(RectTransform panel, string title, Action close) { return BuildWorkspaceWindowHeader(panel, title, delegate { CloseWorkspacePanel(panel); }); }
        /// <summary>
        /// rightSpace is the width held free at the right of the title for the close button and any
        /// extra header controls.
        /// </summary>
        private RectTransform BuildWorkspaceWindowHeader(RectTransform panel, string title, Action close, float rightSpace = 48f)
        {
            var header = TopStretch("Header", panel, 0f, 0f, 0f, WorkspaceHeaderHeight);
            Image(header, SPTVFXUITheme.Header);
            for (var row = 0; row < 3; row++)
                for (var column = 0; column < 2; column++)
                    Image(Top("Grip", header, 12f + column * 5f, 14f + row * 5f, 2f, 2f), Muted, false);
            Image(TopStretch("Divider", header, 0f, 41f, 0f, 1f), new Color(1f,1f,1f,.07f), false);
            // Title width is the panel width minus the left offset and rightSpace, so long titles
            // end in an ellipsis instead of running under the close button.
            var heading = Text("Title", header, title, 12, FontStyle.Bold, Accent, BoneCamRowHeight, 6f, panel.sizeDelta.x - BoneCamRowHeight - rightSpace, BoneCamRowHeight);
            heading.alignment = TextAlignmentOptions.MidlineLeft;
            heading.enableWordWrapping = false;
            heading.overflowMode = TextOverflowModes.Ellipsis;
            heading.raycastTarget = false;
            var closeButton = (RectTransform)IconButton(header, EditorIcon.Close, string.Empty, panel.sizeDelta.x - WorkspaceHeaderHeight, 6, BoneCamRowHeight, BoneCamRowHeight, close, "Close window").transform;
            // Anchoring to the top-right corner makes the later anchoredPosition replace the x and
            // y given to IconButton, so the button stays 27 units in from the right edge if the
            // panel is resized.
            closeButton.anchorMin = closeButton.anchorMax = Vector2.one;
            closeButton.anchoredPosition = new Vector2(-27f, -21f);
            return header;
        }
        internal static Rect[] CalculateBoneCamInspectorLayout(float availableHeight)
        {
            const float contentWidth = 504f;
            var panelMargin = WorkspaceInspectorInset;
            // The panel is at least 420 high. The list starts at 122 and leaves 106 below it, e.g.
            // available height 600 gives list height 372, actions at y 506 and hint at y 548.
            float panelHeight = Mathf.Max(420f, availableHeight), listHeight = panelHeight - 122f - 106f;
            return new[] { new Rect(0,0,WorkspaceInspectorWidth,panelHeight), new Rect(panelMargin,122,contentWidth,listHeight), new Rect(panelMargin,panelHeight-94,contentWidth,32), new Rect(panelMargin,panelHeight-52,contentWidth,WorkspaceRowHeight) };
        }
        private void LayoutBoneCamInspector()
        {
            if (_boneCamListViewport == null) return;
            var layout = CalculateBoneCamInspectorLayout(_boneCamWindow.sizeDelta.y);
            var items = new[] { _boneCamWindow, _boneCamListViewport, _boneCamActions, _boneCamHint.rectTransform };
            // Starts at 1, so the window (index 0) keeps its own size and only its children are
            // placed.
            for (var i = 1; i < items.Length; i++) SetPanelRect(items[i], layout[i].x, layout[i].y, layout[i].width, layout[i].height);
            // Content is at least as tall as the viewport, so a short list still fills the scroll
            // area.
            _boneCamListContent.sizeDelta = new Vector2(0f, Mathf.Max(layout[1].height, _boneCamListRowsHeight));
        }
        internal static Rect[] CalculateWorkspaceTrackTextRects() { return new[] { new Rect(10f, 2f, 176f, 16f), new Rect(10f, 19f, 164f, 12f) }; }
        private static float WorkspaceTextWidth(string text) { var width = 0f; foreach (var c in text) width += WorkspaceCharacterWidth(c); return width; }
        /// <summary>
        /// Approximate widths used in place of font measurement: 4 for whitespace, 11 for M, W, @,
        /// #, % and anything outside ASCII, 7.7 for other ASCII. "Hi you" measures 7.7 * 5 + 4 =
        /// 42.5.
        /// </summary>
        private static float WorkspaceCharacterWidth(char c) { if (char.IsWhiteSpace(c)) return 4f; if (c <= 127 && "MW@#%".IndexOf(c) < 0) return 7.7f; return 11f; }
        /// <summary>
        /// Greedy wrap to 300 units that keeps the message's own line breaks, including empty
        /// lines, and folds runs of spaces into one. A word that does not fit after a space starts
        /// a new line, and a word wider than 300 is split between characters. Null gives an empty
        /// string.
        /// </summary>
        internal static string WrapWorkspaceTooltip(string message) { var wrapped = new StringBuilder(); const float width = 300f; var lines = (message ?? string.Empty).Replace("\r", string.Empty).Split('\n'); for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++) { if (wrapped.Length > 0) wrapped.Append('\n'); var total = 0f; var words = lines[lineIndex].Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries); foreach (var word in words) { if (total > 0f) { if (total + WorkspaceCharacterWidth(' ') + WorkspaceTextWidth(word) > width) { wrapped.Append('\n'); total = 0f; } else { wrapped.Append(' '); total += WorkspaceCharacterWidth(' '); } } foreach (var c in word) { var next = WorkspaceCharacterWidth(c); if (total + next > width) { wrapped.Append('\n'); total = 0f; } wrapped.Append(c); total += next; } } } return wrapped.ToString(); }
        /// <summary>
        /// Width is the longest line plus 24 padding, at least 80; height is 18 per line plus 12,
        /// e.g. two lines with the longest at 200 give 224 by 48.
        /// </summary>
        internal static Vector2 CalculateWorkspaceTooltipSize(string wrapped) { var lines = wrapped.Split(new[]{'\n'}); var longest = 0f; foreach (var line in lines) longest = Mathf.Max(longest, WorkspaceTextWidth(line)); return new Vector2(Mathf.Max(80f, longest + 24f), lines.Length * 18 + 12); }
        /// <summary>
        /// Starts 12 right and 20 past the pointer, clamped 8 inside the canvas. If the box
        /// overlaps the scene rect it moves right of it, and if it then overlaps a non-empty
        /// inspector it moves left of that. Only x is clamped again, so y keeps its first clamp.
        /// </summary>
        internal static Rect CalculateWorkspaceTooltipRect(Vector2 canvas, Vector2 pointer, Vector2 size, Rect scene, Rect inspector) { var x = Mathf.Clamp(pointer.x + 12f, 8f, canvas.x - size.x - 8f); var y = Mathf.Clamp(pointer.y + 20f, 8f, canvas.y - size.y - 8f); var rect = new Rect(x, y, size.x, size.y); if (rect.Overlaps(scene)) x = scene.xMax + 12f; if (inspector.width > 0f && new Rect(x, y, size.x, size.y).Overlaps(inspector)) x = inspector.xMin - size.x - 12f; return new Rect(Mathf.Clamp(x, 8f, canvas.x - size.x - 8f), y, size.x, size.y); }
        /// <summary>
        /// Decimal places follow the tick step: 1 or more gives none, .1 to 1 gives one, and so on
        /// down to three. E.g. 75.26 s at step .25 rounds to 753 tenths, giving "01:15.3". Negative
        /// times show as zero, and minutes do not roll into hours, so 3600 s gives "60:00".
        /// </summary>
        internal static string FormatWorkspaceRulerTime(float seconds, float step) { var precision = step >= 1f ? 0 : step >= .1f ? 1 : step >= .01f ? 2 : 3; var multiplier = precision == 0 ? 1 : precision == 1 ? 10 : precision == 2 ? 100 : 1000; var total = (long)Math.Round(Math.Max(0f, seconds) * multiplier, MidpointRounding.AwayFromZero); var wholeSeconds = total / multiplier; var label = (wholeSeconds / 60L).ToString("00", CultureInfo.InvariantCulture) + ":" + (wholeSeconds % 60L).ToString("00", CultureInfo.InvariantCulture); return precision == 0 ? label : label + "." + (total % multiplier).ToString(new string('0', precision), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Keeps 4 units between the tick and the label and 4 units before the viewport's right
        /// edge; a negative tick never fits.
        /// </summary>
        internal static bool WorkspaceRulerLabelFits(float tickX, float labelWidth, float viewportWidth) { return tickX >= 0f && tickX + 4f + labelWidth <= viewportWidth - 4f; }
        private void BuildWorkspaceInformation()
        {
            _workspaceInformation = TopStretch("Project and selection state", _canvasObject.transform, 12f, 56f, 12f, 20f);
            _workspaceTitle.transform.SetParent(_workspaceInformation, false);
            _workspaceSelection.transform.SetParent(_workspaceInformation, false);
            var timelineResize = TopStretch("Resize timeline", _timelineWindow, 0f, 0f, 0f, 6f);
            Image(timelineResize, SPTVFXUITheme.Line);
            // Pointer delta comes in screen pixels and is divided by the canvas scale (at least
            // .01 so it never divides by zero). The height is clamped to 224 at least and to
            // canvas height minus 320 at most, and the upper bound never drops below 224.
            timelineResize.gameObject.AddComponent<SPTVFXPaneResize>().Resize = delegate(float delta) { var scale = _canvas.scaleFactor; _workspaceTimelinePreferredHeight = Mathf.Clamp(_workspaceTimelineHeight + delta / Mathf.Max(.01f, scale), 224f, Mathf.Max(224f, ((RectTransform)_canvasObject.transform).rect.height - 320f)); LayoutCinematicWorkspace(); };
            // The scope is null while the workspace is closed or an overlay or preferences own
            // input, which keeps workspace commands off at those times.
            var focus = _canvasObject.AddComponent<SPTVFXKeyboardFocus>(); focus.Scope = delegate { return IsOpen && !SPTMVMUI.IsOverlayOpen && !SPTMVMUI.PreferencesOwnInput ? _canvasObject.transform : null; }; focus.Commands = HandleFocusedWorkspaceCommands;
        }
        private void CaptureWorkspaceToolbar()
        {
            // The three lists are filled in step, so one index gives a button, its width and its
            // label text. Only buttons active on their own object are recorded, and the label is
            // read once here.
            foreach (var button in _controlsWindow.GetComponentsInChildren<UnityEngine.UI.Button>().Where(b => b.gameObject.activeSelf)) { _workspaceToolbar.Add(button); _workspaceToolbarWidths.Add(((RectTransform)button.transform).rect.width); _workspaceToolbarLabels.Add(button.GetComponentInChildren<TextMeshProUGUI>().text); }
        }
    }
}
