/*
 * Builds part of a MonoBehaviour's UI: it finds an installed font file by fuzzy name scoring, maps
 * legacy Unity text enums to TextMeshPro, and provides factory helpers for labels, input fields
 * and buttons. It also tears the UI down on destroy and runs a modal Preferences dialog whose
 * edits are staged. ShowAppearancePreferences copies the live theme, scale, tips, motion-path and
 * binding settings into draft fields, then builds an overlay canvas with three stacked pages.
 * Pickers, sliders and the palette menu change only the drafts and then call
 * RefreshPreferencePreview, which restyles a single sample box. The Apply, Cancel and Close
 * buttons hand off to ApplyPreferences and CloseAppearancePreferences.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// Collects candidate paths from the OS font list and the per-user Windows fonts folder,
        /// then keeps the highest score. It returns true only when that score is positive. Example:
        /// for "Sample Sans" the request normalizes to "samplesans"; "SampleSans-Regular" scores 80
        /// for containment, plus 10 for ending in "regular", giving 90. "SampleSans-BoldItalic"
        /// scores 80 - 10 = 70, so the regular face wins.
        /// </summary>
        static bool TryResolveInstalledFontPath(string requestedFamily, string normalizedRequested, out string resolvedPath)
        {
            // Cleared first so that every false return leaves the out parameter null.
            resolvedPath = null;
            var candidates = new List<string>();
            // A failure to enumerate either source is swallowed, so the search simply runs over
            // fewer candidates.
            try
            {
                string[] systemFonts = Font.GetPathsToOSFonts();
                if (systemFonts != null)
                    candidates.AddRange(systemFonts);
            }
            catch { }

            try
            {
                // Only top-level .ttf and .otf files in this folder are considered; subfolders are
                // not searched.
                string userFonts = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Microsoft", "Windows", "Fonts");
                if (Directory.Exists(userFonts))
                {
                    candidates.AddRange(Directory.GetFiles(userFonts, "*.ttf", SearchOption.TopDirectoryOnly));
                    candidates.AddRange(Directory.GetFiles(userFonts, "*.otf", SearchOption.TopDirectoryOnly));
                }
            }
            catch { }

            string bestPath = null;
            // Starting at int.MinValue lets any existing file become the best so far, even with
            // score 0. The check after the loop still rejects such a result.
            int bestScore = int.MinValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                string path = candidates[i];
                // Null or empty entries and paths that no longer exist are skipped. A file listed
                // by both sources is scored twice, but the strict comparison below keeps the first
                // occurrence.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    continue;

                string fileStem = Path.GetFileNameWithoutExtension(path);
                string normalizedFile = NormalizeFontName(fileStem);
                string normalizedFriendly = NormalizeFontName(GetFriendlyFontNameFromFile(fileStem));

                int score = GetFontPathMatchScore(normalizedRequested, normalizedFile, normalizedFriendly);
                // The style adjustments apply only to files that already match, so a non-matching
                // "Regular" file can never rise above zero. A matching variable font at 80 drops
                // to 55 and still counts as a match.
                if (score > 0)
                {
                    // Favour normal body faces over style variants when titles/names collide.
                    if (normalizedFile.Contains("variable")) score -= 25;
                    if (normalizedFile.Contains("italic") || normalizedFile.Contains("bold")) score -= 10;
                    if (normalizedFile.EndsWith("regular", StringComparison.Ordinal)) score += 10;
                }

                // Strict greater-than means ties keep the earlier candidate, and OS-listed fonts
                // are added before per-user ones.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPath = path;
                }
            }

            // Covers both an empty candidate list, where bestScore is still int.MinValue, and a
            // best candidate that scored 0.
            if (bestScore <= 0 || string.IsNullOrEmpty(bestPath))
                return false;

            resolvedPath = bestPath;
            MELVERIOPlugin.Logger.LogInfo("SPTVFX UI font file matched '" + requestedFamily + "': " + bestPath);
            return true;
        }

        /// <summary>
        /// Fixed tiers: an exact friendly name scores 100, an exact file stem 90, a friendly name
        /// containing the request 80, a stem containing it 70, and anything else 0. An empty
        /// request always scores 0, so it never resolves a file.
        /// </summary>
        static int GetFontPathMatchScore(string normalizedRequested, string normalizedFileName, string normalizedFriendlyName)
        {
            if (string.IsNullOrEmpty(normalizedRequested))
                return 0;

            if (normalizedFriendlyName == normalizedRequested) return 100;
            if (normalizedFileName == normalizedRequested) return 90;
            if (normalizedFriendlyName.Contains(normalizedRequested)) return 80;
            if (normalizedFileName.Contains(normalizedRequested)) return 70;
            return 0;
        }

        /// <summary>
        /// Keeps the text after the last " - " and then drops a trailing "_0". Example: "Set -
        /// Body_0" becomes "Body". A stem without a separator passes through unchanged apart from
        /// the suffix.
        /// </summary>
        static string GetFriendlyFontNameFromFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return string.Empty;

            string friendly = fileName;
            int separator = friendly.LastIndexOf(" - ", StringComparison.Ordinal);
            // The length check stops a stem ending in " - " from being reduced to an empty name.
            if (separator >= 0 && separator + 3 < friendly.Length)
                friendly = friendly.Substring(separator + 3);

            // Google Fonts static filenames commonly end in _0, which is not part of the family name.
            if (friendly.EndsWith("_0", StringComparison.OrdinalIgnoreCase))
                friendly = friendly.Substring(0, friendly.Length - 2);

            return friendly;
        }

        /// <summary>
        /// Normalizes the installed name and accepts an exact match or a prefix match. For
        /// "samplesans", an installed "Sample Sans Bold" ("samplesansbold") matches. An empty
        /// request is a prefix of every name and so matches anything.
        /// </summary>
        static bool FontNameMatches(string installed, string normalizedRequested)
        {
            string normalizedInstalled = NormalizeFontName(installed);
            return normalizedInstalled == normalizedRequested ||
                   normalizedInstalled.StartsWith(normalizedRequested, StringComparison.Ordinal);
        }

        /// <summary>
        /// Trims the value, removes hyphens, underscores and spaces, and lowercases it with the
        /// invariant culture, so "Sample Sans-Regular" becomes "samplesansregular". Null or
        /// whitespace-only input yields an empty string.
        /// </summary>
        static string NormalizeFontName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value.Trim().Replace("-", string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// BoldAndItalic combines both TMP flags; any unlisted value falls back to Normal.
        /// </summary>
        static TMPro.FontStyles ToTmpFontStyle(FontStyle fontStyle)
        {
            switch (fontStyle)
            {
                case FontStyle.Bold: return TMPro.FontStyles.Bold;
                case FontStyle.Italic: return TMPro.FontStyles.Italic;
                case FontStyle.BoldAndItalic: return TMPro.FontStyles.Bold | TMPro.FontStyles.Italic;
                default: return TMPro.FontStyles.Normal;
            }
        }

        /// <summary>
        /// The middle row maps to the Midline variants rather than the geometric-centre ones. Any
        /// unlisted anchor falls back to MidlineLeft.
        /// </summary>
        static TMPro.TextAlignmentOptions ToTmpAlignment(TextAnchor alignment)
        {
            switch (alignment)
            {
                case TextAnchor.UpperLeft: return TMPro.TextAlignmentOptions.TopLeft;
                case TextAnchor.UpperCenter: return TMPro.TextAlignmentOptions.Top;
                case TextAnchor.UpperRight: return TMPro.TextAlignmentOptions.TopRight;
                case TextAnchor.MiddleLeft: return TMPro.TextAlignmentOptions.MidlineLeft;
                case TextAnchor.MiddleCenter: return TMPro.TextAlignmentOptions.Midline;
                case TextAnchor.MiddleRight: return TMPro.TextAlignmentOptions.MidlineRight;
                case TextAnchor.LowerLeft: return TMPro.TextAlignmentOptions.BottomLeft;
                case TextAnchor.LowerCenter: return TMPro.TextAlignmentOptions.Bottom;
                case TextAnchor.LowerRight: return TMPro.TextAlignmentOptions.BottomRight;
                default: return TMPro.TextAlignmentOptions.MidlineLeft;
            }
        }

        /// <summary>
        /// Two layouts. In the non-stretch case the rect is anchored at the parent's top-left, and
        /// the offset is shifted by half the size: offset (10,-20) with size (100,30) is passed as
        /// (60,-35). With stretchHorizontal the anchors span the parent's top edge and the pivot
        /// moves to top-centre.
        /// </summary>
        TextMeshProUGUI CreateText(string name, Transform parent, string value, int fontSize, FontStyle fontStyle, Color color, TextAnchor alignment, Vector2 offset, Vector2 size, bool stretchHorizontal = false)
        {
            RectTransform rect = stretchHorizontal
                ? CreateRect(name, parent, new Vector2(0f, 1f), new Vector2(1f, 1f), size, offset)
                : CreateRect(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), size, new Vector2(offset.x + (size.x * 0.5f), offset.y - (size.y * 0.5f)));
            if (stretchHorizontal)
                rect.pivot = new Vector2(0.5f, 1f);

            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            // When no TMP font asset is loaded, the component keeps TextMeshPro's default font.
            if (_tmpFont != null)
                label.font = _tmpFont;
            label.text = value;
            SPTVFXUIStyle.Text(label, fontSize);
            label.fontStyle = ToTmpFontStyle(fontStyle);
            label.color = color;
            // Registered with the theme together with the colour it was created with.
            SPTVFXUITheme.Track(label, color);
            label.alignment = ToTmpAlignment(alignment);
            // Wrapping is on and overflow shows an ellipsis, so long text is cut off inside the
            // rect rather than spilling past it.
            label.enableWordWrapping = true;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Labels do not take raycasts, so clicks pass through to the button or field
            // underneath.
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// offset.y is negated before it reaches CreateTopRect, so callers give a positive downward
        /// distance. The text area is inset 10 px on the left, 8 px on the right and 2 px top and
        /// bottom.
        /// </summary>
        TMP_InputField CreateInputField(string name, Transform parent, string placeholder, Vector2 offset, Vector2 size, bool centerTextOrigin = false)
        {
            RectTransform rect = CreateTopRect(name, parent, offset.x, -offset.y, size.x, size.y);
            Image bg = AddImage(rect.gameObject, SPTVFXUITheme.Control);
            SPTVFXConsoleSurface.Round(bg);

            RectTransform area = CreateRect("Text Area", rect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            area.offsetMin = new Vector2(10f, 2f);
            area.offsetMax = new Vector2(-8f, -2f);
            // RectMask2D clips the text and caret to the inset area as the text scrolls
            // horizontally.
            area.gameObject.AddComponent<RectMask2D>();

            TextMeshProUGUI text = CreateText("Text", area, string.Empty, 14, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, Vector2.zero, Vector2.zero, true);
            // With centerTextOrigin the pivot is centred before stretching; the zeroed offsets
            // then make the text fill the area exactly.
            if (centerTextOrigin)
                text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            StretchToParent(text.rectTransform);
            text.rectTransform.offsetMin = Vector2.zero;
            text.rectTransform.offsetMax = Vector2.zero;

            TextMeshProUGUI placeholderText = CreateText("Placeholder", area, placeholder, 14, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, Vector2.zero, Vector2.zero, true);
            if (centerTextOrigin)
                placeholderText.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            StretchToParent(placeholderText.rectTransform);
            placeholderText.rectTransform.offsetMin = Vector2.zero;
            placeholderText.rectTransform.offsetMax = Vector2.zero;

            // Text, placeholder and viewport must exist before they are wired into the input field
            // here.
            TMP_InputField input = rect.gameObject.AddComponent<TMP_InputField>();
            EditorTextInput.Watch(input);
            input.targetGraphic = bg;
            input.textViewport = area;
            input.textComponent = text;
            input.placeholder = placeholderText;
            input.lineType = TMP_InputField.LineType.SingleLine;
            // Single-line input is capped at 48 characters.
            input.characterLimit = 48;
            input.customCaretColor = true;
            input.caretColor = AccentColor;
            input.caretWidth = 1;
            input.caretBlinkRate = 0.75f;
            input.selectionColor = SPTVFXUITheme.RangeSelection;
            return input;
        }

        /// <summary>
        /// With alignTopRight the rect is anchored to the parent's top-right corner and x is moved
        /// left by half the width. Otherwise it uses the same top-left conversion as CreateText.
        /// </summary>
        Button CreateButton(string name, Transform parent, string label, Vector2 offset, Vector2 size, Color color, bool alignTopRight = false)
        {
            RectTransform rect;
            if (alignTopRight)
                rect = CreateRect(name, parent, Vector2.one, Vector2.one, size, new Vector2(offset.x - (size.x * 0.5f), offset.y));
            else
                rect = CreateRect(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), size, new Vector2(offset.x + (size.x * 0.5f), offset.y - (size.y * 0.5f)));
            Image bg = AddImage(rect.gameObject, color);
            SPTVFXConsoleSurface.Round(bg);

            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            SPTVFXUIStyle.Button(button);

            // A label child is created only for non-empty text, which is why PreferenceButton
            // substitutes a space.
            if (!string.IsNullOrEmpty(label))
            {
                // The label's anchors and offsets are reset so that it fills the whole button.
                TextMeshProUGUI text = CreateText("Label", rect, label, 14, FontStyle.Normal, TextColor, TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero, true);
                RectTransform textRect = text.rectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = Vector2.zero;
                textRect.offsetMax = Vector2.zero;
                SPTVFXUIStyle.ButtonLabel(text);
            }

            return button;
        }

        /// <summary>
        /// The static instance is cleared only when it still points at this object, so a newer
        /// instance is left in place. The sceneLoaded handler is detached so the static event stops
        /// calling into a destroyed component.
        /// </summary>
        [UsedImplicitly]
        void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
            SceneManager.sceneLoaded -= OnSceneLoaded;
            CloseOverlay();
            ReleaseWeatherLogo();
            SPTVFXBrandLogo.Release(ref _consoleLogoTexture, ref _consoleLogoSprite);

            if (_canvasObject != null)
            {
                Destroy(_canvasObject);
            }

            // Only an EventSystem that this component created is destroyed here.
            if (_createdEventSystem != null)
            {
                Destroy(_createdEventSystem);
            }
        }

        /// <summary>
        /// Open while the instance holds a live modal object.
        /// </summary>
        internal static bool PreferencesOpen => _instance != null && _instance._appearanceModal != null;
        /// <summary>
        /// Also true on the frame in which the dialog closed, so that frame still counts as owned
        /// by Preferences.
        /// </summary>
        internal static bool PreferencesOwnInput => PreferencesOpen || _preferencesClosedFrame == Time.frameCount;
        /// <summary>
        /// Does nothing when no instance exists; EnsureInterface runs first so that the main canvas
        /// exists to parent the modal.
        /// </summary>
        internal static void OpenAppearancePreferences()
        {
            if (_instance != null)
            {
                _instance.EnsureInterface();
                _instance.ShowAppearancePreferences();
            }
        }

        /// <summary>
        /// y is given as a positive downward distance and negated; the height is fixed at 34. An
        /// empty label becomes a space so the button always has a TextMeshProUGUI child, which the
        /// palette callback later looks up.
        /// </summary>
        Button PreferenceButton(string name, Transform parent, string label, float x, float y, float width, Action action)
        {
            Button button = CreateButton(name, parent, string.IsNullOrEmpty(label) ? " " : label, new Vector2(x, -y), new Vector2(width, 34f), SPTVFXUITheme.Control, false);
            button.onClick.AddListener(() => action());
            return button;
        }

        void PreferenceText(string name, Transform parent, string value, float x, float y, float width, float height = 28f)
        {
            CreateText(name, parent, value, 13, FontStyle.Normal, TextColor, TextAnchor.MiddleLeft, new Vector2(x, -y), new Vector2(width, height));
        }

        void PreferenceChoice(Button button, IEnumerable<string> values, Action<string> select)
        {
            // Each menu entry's closure captures its own value, so choosing an entry passes that
            // exact string to select.
            SPTVFXChoiceMenu.Show(button.transform as RectTransform, _tmpFont, values.Select(value => new KeyValuePair<string, Action>(value, () => select(value))));
        }

        /// <summary>
        /// Returns early if the dialog is already open, so the drafts are not overwritten. The
        /// drafts are snapshots, and _appearanceDraft is a copy, so edits leave the live theme
        /// alone until Apply.
        /// </summary>
        void ShowAppearancePreferences()
        {
            if (_appearanceModal != null)
                return;

            SPTVFXChoiceMenu.Close();
            _appearanceOriginal = SPTVFXUITheme.Current;
            _appearanceDraft = _appearanceOriginal.Copy();
            _scaleDraft = SPTVFXUIScale.Percent;
            _tipsDraft = SPTVFXUITheme.ShowTips;
            _pathsDraft = SPTVFXUITheme.ShowMotionPaths;
            _preferenceBindings.Clear();
            _preferenceBindings.AddRange(PreferenceBinding.Read());
            // When the main interface is hidden, this dialog must capture the cursor, lock game
            // input and activate an event system itself. The previous selection is recorded in
            // either case.
            _preferencesOwnCursor = !_visible;
            _preferencesPreviousSelection = EventSystem.current?.currentSelectedGameObject;
            if (_preferencesOwnCursor)
            {
                CaptureCursorState();
                LockGameInput();
                ActivateOverlayEventSystem();
            }
            ForceCursorUnlocked();

            _appearanceModal = new GameObject("SPTVFX Preferences", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parented beside the main canvas, which requires _canvasObject to exist.
            _appearanceModal.transform.SetParent(_canvasObject.transform.parent, false);
            Canvas modalCanvas = _appearanceModal.GetComponent<Canvas>();
            modalCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            modalCanvas.overrideSorting = true;
            // Unity stores sorting order as a 16-bit value, so 32766 places this canvas above
            // almost every other one while leaving a single slot free above it.
            modalCanvas.sortingOrder = short.MaxValue - 1;
            _appearanceModal.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            FitPreferencesToScreen(Screen.width, Screen.height);

            RectTransform shield = CreateRect("Preferences shield", _appearanceModal.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // A 78%-opaque black layer covers the whole screen behind the card.
            AddImage(shield.gameObject, new Color(0f, 0f, 0f, 0.78f));
            _appearanceCard = CreateRect("Preferences card", shield, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(960f, 680f), Vector2.zero);
            // Alpha is forced to 1, so the card stays opaque whatever panel opacity is chosen.
            Color preferenceSurface = SPTVFXUITheme.Panel; preferenceSurface.a = 1f; AddImage(_appearanceCard.gameObject, preferenceSurface).gameObject.AddComponent<SPTVFXFixedColor>();

            // The 840-px drag strip stops short of the Close button at x 854 on the 960-px card;
            // each move is passed to ClampPreferencesPosition.
            Component dragHandle = CreateTopRect("Preferences drag handle", _appearanceCard, 0f, 0f, 840f, 86f);
            AddImage(dragHandle.gameObject, Color.clear);
            WorkspaceWindowDrag drag = dragHandle.gameObject.AddComponent<WorkspaceWindowDrag>();
            drag.Target = _appearanceCard;
            drag.Moved = ClampPreferencesPosition;

            CreateText("Title", _appearanceCard, "Preferences", 24, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(24f, -16f), new Vector2(750f, 36f));
            PreferenceText("Subtitle", _appearanceCard, "Personal settings shared across SPTVFX", 24f, 52f, 730f, 28f);
            PreferenceButton("Close preferences", _appearanceCard, "Close", 854f, 22f, 82f, () => CloseAppearancePreferences(false));

            string[] categories = { "Appearance", "Keybindings", "Editor & input" };
            for (int i = 0; i < categories.Length; i++)
            {
                // Copied per iteration so each button's closure keeps its own page index.
                int page = i;
                PreferenceButton("Preferences " + categories[i], _appearanceCard, categories[i], 18f, 106f + i * 44f, 164f, () => ShowPreferencesPage(page));
            }

            // All three pages share the same 738x510 rect inside the body; the
            // ShowPreferencesPage(0) call at the end chooses which page is shown first.
            _preferencesBody = CreateTopRect("Preferences body", _appearanceCard, 202f, 94f, 738f, 510f);
            _appearancePage = CreateTopRect("Appearance page", _preferencesBody, 0f, 0f, 738f, 510f);
            _bindingsPage = CreateTopRect("Keybindings page", _preferencesBody, 0f, 0f, 738f, 510f);
            _editorPreferencesPage = CreateTopRect("Editor preferences page", _preferencesBody, 0f, 0f, 738f, 510f);
            BuildAppearancePage();
            BuildBindingsPage();
            BuildEditorPreferencesPage();
            _appearanceMessage = CreateText("Preferences status", _appearanceCard, "Changes are staged until Apply.", 12, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(212f, -601f), new Vector2(715f, 30f));
            // The bottom button row sits at ContentBottomInset + 550, measured downward from the
            // card's top.
            PreferenceButton("Reset preferences page", _appearanceCard, "Reset page", 20f, ContentBottomInset + 550f, 164f, ResetPreferencesPage);
            PreferenceButton("Cancel preferences", _appearanceCard, "Cancel", 732f, ContentBottomInset + 550f, 92f, () => CloseAppearancePreferences(false));
            Button apply = PreferenceButton("Apply preferences", _appearanceCard, "Apply", 838f, ContentBottomInset + 550f, 98f, () => ApplyPreferences());
            apply.GetComponent<Image>().color = SPTVFXUITheme.Selected;
            SPTVFXUITheme.Register(_appearanceModal);
            ShowPreferencesPage(0);
        }

        void BuildAppearancePage()
        {
            PreferenceText("Palette title", _appearancePage, "Palette", 0, 0, 120);
            // Declared null first so the click lambda can refer to the button it is attached to.
            Button palette = null;
            palette = PreferenceButton("Palette", _appearancePage, "Choose palette…", 124f, 0f, 240f, () =>
            {
                PreferenceChoice(palette, new[] { "Amber / Charcoal", "Ice / Charcoal", "Mono / Charcoal", "Field / Olive" }, value =>
                {
                    // The chosen string is looked up by index in a parallel accent array. The new
                    // settings object keeps only the draft's Opacity; Accent takes the palette
                    // colour, and Surface and Text take whatever SPTVFXThemeSettings initializes
                    // them to.
                    string[] names = { "Amber / Charcoal", "Ice / Charcoal", "Mono / Charcoal", "Field / Olive" };
                    Color[] accents = { new Color(0.94f, 0.66f, 0.31f), new Color(0.43f, 0.72f, 0.91f), new Color(0.88f, 0.88f, 0.86f), new Color(0.72f, 0.79f, 0.51f) };
                    _appearanceDraft = new SPTVFXThemeSettings { Accent = accents[System.Array.IndexOf(names, value)], Opacity = _appearanceDraft.Opacity };
                    palette.GetComponentInChildren<TextMeshProUGUI>().text = value;
                    // The picker is rebuilt for the current channel so that it reads the new draft
                    // colours.
                    BuildAppearancePicker(_appearanceChannel);
                    RefreshPreferencePreview();
                });
            });

            string[] channels = { "Accent", "Panels", "Text" };
            for (int i = 0; i < 3; i++)
            {
                int channel = i;
                // The three channel buttons sit at x 0, 126 and 252, and each rebuilds the picker
                // for its own channel.
                PreferenceButton("Color channel " + channels[i], _appearancePage, channels[i], i * 126, 54, 118, () => BuildAppearancePicker(channel));
            }

            BuildAppearancePicker(0);
            RectTransform opacity = CreateTopRect("Opacity controls", _appearancePage, 380f, 47f, 336f, ContentBottomInset);
            // Panel opacity is edited in the draft only, with 0.65 and 1 given as the slider's
            // bounds and 0.01 as its step.
            _appearanceOpacity = CreateConfigSlider(opacity, "Panel opacity", 0f, 0.65f, 1f, 0.01f, _appearanceDraft.Opacity, v =>
            {
                _appearanceDraft.Opacity = v;
                RefreshPreferencePreview();
            }, false).GetComponentInChildren<Slider>();

            RectTransform scale = CreateTopRect("Interface size", _appearancePage, 380f, 145f, 336f, ContentBottomInset);
            _appearanceScale = CreateConfigSlider(scale, "UI scale (%)", 0f, 75f, 150f, 1f, _scaleDraft, v =>
            {
                _scaleDraft = v;
                RefreshPreferencePreview();
            }, false).GetComponentInChildren<Slider>();
            // Assigning the slider value, rather than _scaleDraft, sends the change through the
            // slider's own callback, so the draft and preview update exactly as they do when
            // dragging.
            PreferenceButton("Reset UI scale", _appearancePage, "Reset to 100%", 396f, 235f, 230f, () => _appearanceScale.value = 100f);
            PreferenceText("Scale explanation", _appearancePage, "Only the sample changes while dragging.\nApply updates the workspace; this dialog stays still.", 4f, 369f, 708f, 44f);
            RectTransform previewFrame = CreateTopRect("Preview frame", _appearancePage, 4f, 428f, 708f, 72f);
            AddImage(previewFrame.gameObject, SPTVFXUITheme.Control, false).gameObject.AddComponent<RectMask2D>();
            // The 410x42 sample sits in a 708x72 frame with a RectMask2D. At 150% it grows to
            // 615x63 and still fits, and the mask clips anything larger.
            _scalePreview = CreateRect("Appearance sample", previewFrame, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(410f, 42f), Vector2.zero);
            AddImage(_scalePreview.gameObject, _appearanceDraft.Surface, false).gameObject.AddComponent<SPTVFXFixedColor>();
            _scalePreviewLabel = CreateText("Sample text", _scalePreview, "Selected control · 100%", 14, FontStyle.Normal, _appearanceDraft.Accent, TextAnchor.MiddleCenter, new Vector2(0f, 0f), new Vector2(410f, 42f));
            _scalePreviewLabel.gameObject.AddComponent<SPTVFXFixedColor>();
            RefreshPreferencePreview();
        }

        /// <summary>
        /// Channel 0 reads Accent, channel 1 reads Surface, and every other value reads Text.
        /// </summary>
        Color AppearanceColor => _appearanceChannel == 0 ? _appearanceDraft.Accent : _appearanceChannel == 1 ? _appearanceDraft.Surface : _appearanceDraft.Text;

        void SetAppearanceColor(Color color)
        {
            if (_appearanceChannel == 0) _appearanceDraft.Accent = color;
            else if (_appearanceChannel == 1) _appearanceDraft.Surface = color;
            else _appearanceDraft.Text = color;
            // SetTextWithoutNotify updates the hex field without triggering its change handler, so
            // writing the field does not feed back into this setter.
            if (_appearanceHex != null) _appearanceHex.SetTextWithoutNotify("#" + ColorUtility.ToHtmlStringRGB(color));
            RefreshPreferencePreview();
        }

        /// <summary>
        /// The old picker is hidden before Destroy because Destroy only takes effect at the end of
        /// the frame; otherwise both pickers would be visible for that frame. The getter and setter
        /// closures always read and write the current draft for the selected channel.
        /// </summary>
        void BuildAppearancePicker(int channel)
        {
            if (_appearancePicker != null)
            {
                _appearancePicker.gameObject.SetActive(false);
                Destroy(_appearancePicker.gameObject);
            }

            _appearanceChannel = channel;
            var picker = SPTVFXColorPicker.Create(_appearancePage, _tmpFont, new[] { "Accent color", "Panel color", "Text color" }[channel], 0, 100, 367, 244, () => AppearanceColor, SetAppearanceColor);
            _appearancePicker = picker.gameObject.AddComponent<CanvasGroup>();
            _appearanceHex = picker.Hex;
        }

        /// <summary>
        /// Returns early until the sample exists, because setting callbacks can fire before
        /// BuildAppearancePage has created it.
        /// </summary>
        void RefreshPreferencePreview()
        {
            if (_scalePreview == null) return;
            // Percent becomes a scale factor, so 125 gives 1.25. The surface colour takes the
            // draft opacity as its alpha, and rich text colours only the "Selected control" part
            // with the accent.
            _scalePreview.localScale = Vector3.one * (_scaleDraft / 100f);
            _scalePreview.GetComponent<Image>().color = new Color(_appearanceDraft.Surface.r, _appearanceDraft.Surface.g, _appearanceDraft.Surface.b, _appearanceDraft.Opacity);
            _scalePreviewLabel.color = _appearanceDraft.Text;
            _scalePreviewLabel.text = "<color=#" + ColorUtility.ToHtmlStringRGB(_appearanceDraft.Accent) + ">Selected control</color> · " + _scaleDraft.ToString("0") + "%";
        }

    }
}
