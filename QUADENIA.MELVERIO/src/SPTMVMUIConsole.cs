/*
 * Builds and drives the console-style overlay: a draggable header with brand, Capture, Extract,
 * Preferences and Close controls plus a breadcrumb trail, a left navigation tree whose top-level
 * tab buttons expand into per-tab section buttons, and the recordings and projects library page.
 * ShowConsolePage rebuilds the section buttons only when the tab changes and keeps three parallel
 * lists (buttons, selection predicates, labels) that RefreshConsoleSections,
 * RefreshConsoleBreadcrumbs and LayoutRaidTree read by the same index. LayoutRaidTree stacks the
 * top-level buttons and slots the active tab's sections beneath it, rebuilding the tree's item
 * list in screen order. The library page keeps a footer list whose order LayoutRaidLibrary uses to
 * place rows below a viewport that grows with the root's height.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Comfort.Common;
using EFT;
using EFT.UI;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI
    {
        /// <summary>
        /// Closes the presets panel when a left click lands outside the panel, the presets button
        /// and the dropdown menu. Input.GetMouseButtonDown is true only during the frame the button
        /// went down, so this acts only when called in that frame.
        /// </summary>
        private void DismissConsolePresets()
        {
            if (_presetPanel != null && _presetPanel.gameObject.activeSelf &&
                Input.GetMouseButtonDown(0))
            {
                // Overlay canvases need a null camera for the screen-point test, and other render
                // modes use the canvas camera. A null or inactive rect counts as not hit, so a
                // hidden menu never keeps the panel open.
                bool Contains(RectTransform rect)
                {
                    return rect != null && rect.gameObject.activeInHierarchy &&
                        RectTransformUtility.RectangleContainsScreenPoint(rect,
                            Input.mousePosition, _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                                ? null : _canvas.worldCamera);
                }
                if (!Contains(_presetPanel) &&
                    !Contains(_consolePresetsButton.transform as RectTransform) &&
                    !Contains(_presetDropdownMenu == null ? null : _presetDropdownMenu.transform as RectTransform))
                {
                    SetConsolePresetsVisible(false);
                }
            }
        }

        /// <summary>
        /// Builds the 1280x64 header and stores the window for other members. The Brand logo at
        /// (38, 14) and its text fallback at (38, -14) fill the same spot. This shows that
        /// CreateText and CreateButton take negative y for downward offsets, while CreateTopRect
        /// takes positive y.
        /// </summary>
        private void BuildConsoleHeader(RectTransform window)
        {
            _consoleWindow = window;
            var header = CreateTopRect("Header", window, 0, 0, 1280, 64);
            AddImage(header.gameObject, HeaderColor, true);

            // The handle sits on the header but targets the whole window, so dragging the header
            // moves the entire console.
            var drag = header.gameObject.AddComponent<PanelDragHandle>();
            drag.Target = window;
            drag.Canvas = _canvas;
            // The transparent drag zone covers the full header with raycasts on, so clicks between
            // the buttons still reach the header's drag handle.
            RectTransform grip = CreateTopRect("Drag Zone", header, 0, 0, 1280, 64);
            AddImage(grip.gameObject, Color.clear, true);
            // Draws six 2x2 grip dots in columns x = 16 and 21 and rows y = 25, 30 and 35. Raycast
            // is off so they never take pointer events.
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 2; col++)
                {
                    AddImage(CreateTopRect("Grip", grip, 16 + col * 5,
                        25 + row * 5, 2, 2).gameObject, MutedTextColor, false);
                }
            }

            // On success the texture and sprite are kept in fields. On failure a bold text label
            // takes the same 145x34 area.
            if (SPTVFXBrandLogo.Load(out _consoleLogoTexture, out _consoleLogoSprite))
            {
                Image logo = AddImage(CreateTopRect("Brand", header, 38, 14, 145, 34).gameObject,
                    Color.white, false);
                logo.sprite = _consoleLogoSprite;
                logo.preserveAspect = true;
                logo.gameObject.AddComponent<SPTVFXFixedColor>();
            }
            else
            {
                CreateText("Brand", header, "SPTVFX", 22,
                    FontStyle.Bold, TextColor, TextAnchor.MiddleLeft,
                    new Vector2(38, -14), new Vector2(145, 34), false);
            }

            // The Home button (x 196 to 286) carries an icon and a separate CAPTURE label.
            // Clicking it selects the Capture tab through ShowConsoleHome.
            _consoleHomeButton = CreateButton("Home", header, "",
                new Vector2(196, -16), new Vector2(90, 32), SPTVFXUITheme.Control);
            ConsoleIcon(_consoleHomeButton.transform, EditorIcon.Home, 8, 5, 22, TextColor);
            CreateText("Label", _consoleHomeButton.transform, "CAPTURE", 11, FontStyle.Bold,
                TextColor, TextAnchor.MiddleLeft, new Vector2(38, 0), new Vector2(46, 32), false);
            AttachTooltip(_consoleHomeButton.gameObject, "Capture");
            _consoleHomeButton.onClick.AddListener(ShowConsoleHome);
            // The breadcrumbs span x 298 to 756, between the Home button and the Extract button
            // that starts at 850.
            BuildConsoleBreadcrumbs(header);

            _extractButton = CreateButton("Extract", header, "EXTRACT",
                new Vector2(850, -16), new Vector2(112, 32),
                new Color(0.25f, 0.18f, 0.09f));
            _extractButton.onClick.AddListener(() =>
            {
                SetExtractModalVisible(true);
            });
            // The modal is created before the button's visibility is refreshed. Extract is not
            // simply left visible after creation.
            CreateExtractModal();
            RefreshExtractButtonVisibility();

            // The shortcut text is formatted once here from the setting's value when the header is
            // built.
            CreateText("Menu shortcut", header,
                FormatShortcut(MELVERIOPlugin.ToggleOverlay.Value.ToString()) + "  /  CLOSE", 10,
                FontStyle.Bold, MutedTextColor, TextAnchor.MiddleRight,
                new Vector2(976, -20), new Vector2(108, 24), false);
            var settings = CreateButton("Appearance preferences", header, "",
                new Vector2(1082, -16), new Vector2(136, 32),
                SPTVFXUITheme.Control);
            ConsoleIcon(settings.transform, EditorIcon.Settings, 8, 4, 24, TextColor);
            CreateText("Label", settings.transform, "Preferences", 12,
                FontStyle.Bold, TextColor, TextAnchor.MiddleLeft,
                new Vector2(42, 0), new Vector2(90, 32), false);
            settings.onClick.AddListener(ShowAppearancePreferences);
            AttachTooltip(settings.gameObject,
                "Preferences: keybindings, colors, UI scale and editing defaults.");
            var close = CreateButton("Close", header, "", new Vector2(1228, -16),
                new Vector2(32, 32), SPTVFXUITheme.Control);
            ConsoleIcon(close.transform, EditorIcon.Close, 7, 7, 18, TextColor);
            close.onClick.AddListener(CloseOverlay);
            // A 1 px line on the last row (y = 63) of the 64 px header separates it from the
            // content.
            AddImage(CreateTopRect("Header edge", header, 0, 63, 1280, 1).gameObject,
                SPTVFXUITheme.Line, false);
        }

        /// <summary>
        /// Builds the navigation tree, then a 1120x33 section strip at (68, 91) inside the content
        /// area. The strip stays empty here, because ConsoleSection parents its buttons to the
        /// navigation tree instead.
        /// </summary>
        private void BuildConsoleHome(RectTransform window)
        {
            BuildRaidNavigation(window);
            _consoleSections = CreateTopRect("Section navigation", _contentArea,
                68, 91, 1120, 33);
        }

        /// <summary>
        /// Creates a square icon under the parent at the given offset. Raycast is off so clicks
        /// pass through to the owning button. The icon is registered with the theme tracker
        /// together with its color.
        /// </summary>
        private EditorIconGraphic ConsoleIcon(Transform parent, EditorIcon icon,
            float x, float y, float size, Color color)
        {
            var image = CreateTopRect("Icon", parent, x, y, size, size)
                .gameObject.AddComponent<EditorIconGraphic>();
            image.Icon = icon;
            image.color = color;
            image.raycastTarget = false;
            SPTVFXUITheme.Track(image, color);
            return image;
        }

        private void ShowConsoleHome()
        {
            SelectTab(SPTVFXTab.Capture);
        }

        /// <summary>
        /// Leaves home mode and shows the content area. Section buttons are destroyed and rebuilt
        /// only when the tab differs from the last built one, so repeated calls for the same tab
        /// keep them. A tab change also resets the tree to expanded.
        /// </summary>
        private void ShowConsolePage(SPTVFXTab tab)
        {
            _consoleHomeOpen = false;
            _contentArea.gameObject.SetActive(true);
            if (_consoleHomeButton != null)
                _consoleHomeButton.interactable = true;
            if (_consoleSectionsTab != tab)
            {
                _raidTreeExpanded = true;
                foreach (var old in _consoleSectionButtons)
                {
                    // Destroy takes effect at the end of the frame, so the button is deactivated
                    // first to hide it immediately.
                    old.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(old.gameObject);
                }
                // The three lists are cleared together so their indexes stay aligned for the
                // refresh and layout passes.
                _consoleSectionButtons.Clear();
                _consoleSectionSelected.Clear();
                _consoleSectionLabels.Clear();
                _consoleSectionsTab = tab;
                // Tabs without a case, such as Capture or Demos, get no sections. The lists stay
                // empty, the tree shows no children and the breadcrumb leaf is blank.
                switch (tab)
                {
                    case SPTVFXTab.Camera:
                        ConsoleSection("Flight", () => SelectCameraSection(CameraSection.Movement),
                            () => _cameraSection == CameraSection.Movement);
                        ConsoleSection("Lens", () => SelectCameraSection(CameraSection.Lens),
                            () => _cameraSection == CameraSection.Lens);
                        ConsoleSection("Roll", () => SelectCameraSection(CameraSection.Roll),
                            () => _cameraSection == CameraSection.Roll);
                        ConsoleSection("Paths", () => SelectCameraSection(CameraSection.Keyframes),
                            () => _cameraSection == CameraSection.Keyframes);
                        break;
                    case SPTVFXTab.Environment:
                        ConsoleSection("Time / clock", () => SelectWorldSection(WorldSection.Time),
                            () => _worldSection == WorldSection.Time);
                        ConsoleSection("Weather", () => SelectWorldSection(WorldSection.Weather),
                            () => _worldSection == WorldSection.Weather);
                        ConsoleSection("Atmosphere", () => SelectWorldSection(WorldSection.Atmosphere),
                            () => _worldSection == WorldSection.Atmosphere);
                        break;
                    case SPTVFXTab.Gameplay:
                        ConsoleSection("Player", () => SelectGameplaySection(GameplaySection.Character),
                            () => _gameplaySection == GameplaySection.Character);
                        ConsoleSection("Player list", () => SelectGameplaySection(GameplaySection.Actors),
                            () => _gameplaySection == GameplaySection.Actors);
                        ConsoleSection("Map tools", () => SelectGameplaySection(GameplaySection.Raid),
                            () => _gameplaySection == GameplaySection.Raid);
                        ConsoleSection("Visuals", () => SelectGameplaySection(GameplaySection.Visuals),
                            () => _gameplaySection == GameplaySection.Visuals);
                        break;
                    case SPTVFXTab.PostProcessing:
                        ConsoleSection("Post processing", () => SelectEffectsSection(EffectsSection.Post),
                            () => _effectsSection == EffectsSection.Post);
                        ConsoleSection("Director", () => SelectEffectsSection(EffectsSection.Director),
                            () => _effectsSection == EffectsSection.Director);
                        break;
                }
            }
            RefreshConsoleSections();
        }

        /// <summary>
        /// Adds one section button to the navigation tree at a placeholder position that
        /// LayoutRaidTree replaces. The selected predicate is stored rather than evaluated, so
        /// every refresh re-reads the current section field. A click runs the section change and
        /// then refreshes, so the highlight follows at once.
        /// </summary>
        private void ConsoleSection(string label, Action select, Func<bool> selected)
        {
            var button = CreateButton("Section " + label, _raidNavigation,
                label, Vector2.zero, new Vector2(128, 30),
                Color.clear);
            SPTVFXTabGradient.Attach(button);
            var text = button.GetComponentInChildren<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.margin = new Vector4(10f, 0f, 4f, 0f);
            text.fontSize = 12f;
            button.onClick.AddListener(() => { select(); RefreshConsoleSections(); });
            _consoleSectionButtons.Add(button);
            _consoleSectionSelected.Add(selected);
            _consoleSectionLabels.Add(label);
        }

        /// <summary>
        /// Re-evaluates each predicate and sets the gradient, background and text color for that
        /// button. The breadcrumbs and tree layout are updated afterwards because the leaf label
        /// and the visible children depend on the selection.
        /// </summary>
        private void RefreshConsoleSections()
        {
            for (int i = 0; i < _consoleSectionButtons.Count; i++)
            {
                bool selected = _consoleSectionSelected[i]();
                SPTVFXTabGradient.Select(_consoleSectionButtons[i], selected);
                _consoleSectionButtons[i].GetComponent<Image>().color = selected
                    ? SPTVFXUITheme.Selected : Color.clear;
                _consoleSectionButtons[i].GetComponentInChildren<TextMeshProUGUI>().color =
                    selected ? AccentColor : MutedTextColor;
            }
            RefreshConsoleBreadcrumbs();
            LayoutRaidTree(_raidNavigation.rect.height);
        }

        private void BuildConsoleBreadcrumbs(RectTransform header)
        {
            _consoleBreadcrumbs = CreateTopRect("Breadcrumbs", header, 298, 16, 458, 32);
            ConsoleIcon(_consoleBreadcrumbs, EditorIcon.ChevronRight, 0, 8, 16, MutedTextColor);
            _consoleCategoryLabel = CreateText("Category", _consoleBreadcrumbs, "", 11,
                FontStyle.Bold, TextColor, TextAnchor.MiddleLeft,
                new Vector2(28, 0), new Vector2(132, 32), false);
            _consoleBreadcrumbLeaf = CreateTopRect("Current page", _consoleBreadcrumbs,
                164, 0, 268, 32);
            ConsoleIcon(_consoleBreadcrumbLeaf, EditorIcon.ChevronRight, 0, 8, 16, MutedTextColor);
            _consoleLeafLabel = CreateText("Page", _consoleBreadcrumbLeaf, "", 11,
                FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft,
                new Vector2(28, 0), new Vector2(236, 32), false);
            _consoleBreadcrumbs.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hidden in home mode. Otherwise it maps the active tab to a category name, with any
        /// unlisted tab shown as Diagnostics. The Demos tab takes its leaf from the library mode,
        /// and every other tab uses the first selected section's label.
        /// </summary>
        private void RefreshConsoleBreadcrumbs()
        {
            if (_consoleBreadcrumbs == null)
                return;
            _consoleBreadcrumbs.gameObject.SetActive(!_consoleHomeOpen);
            if (_consoleHomeOpen)
                return;
            string category;
            switch (_activeTab)
            {
                case SPTVFXTab.Gameplay: category = "Player & actors"; break;
                case SPTVFXTab.Environment: category = "World"; break;
                case SPTVFXTab.Camera: category = "Camera"; break;
                case SPTVFXTab.PostProcessing: category = "Effects"; break;
                case SPTVFXTab.Capture: category = "Capture"; break;
                case SPTVFXTab.Demos: category = "Library"; break;
                default: category = "Diagnostics"; break;
            }
            _consoleCategoryLabel.text = category;
            // FindIndex gives -1 when there are no sections or none is selected. This yields an
            // empty leaf, which hides the leaf group.
            int selectedIndex = _consoleSectionSelected.FindIndex(selected => selected());
            string leaf = _activeTab == SPTVFXTab.Demos
                ? (_demoLibraryMode == DemoLibraryMode.Projects ? "Projects" : "Recordings")
                : (selectedIndex >= 0 ? _consoleSectionLabels[selectedIndex] : string.Empty);
            _consoleBreadcrumbLeaf.gameObject.SetActive(!string.IsNullOrEmpty(leaf));
            _consoleLeafLabel.text = leaf;
            // Places the leaf just after the category text, with the 0.5 term adding half the leaf
            // width. A category 60 wide gives x = 40 + 60 + 134 = 234.
            _consoleBreadcrumbLeaf.anchoredPosition = new Vector2(40 +
                _consoleCategoryLabel.GetPreferredValues(category).x +
                _consoleBreadcrumbLeaf.sizeDelta.x * 0.5f, _consoleBreadcrumbLeaf.anchoredPosition.y);
        }

        /// <summary>
        /// Builds the post-processing controls on first use only. The null check prevents building
        /// them twice.
        /// </summary>
        private void EnsurePostProcessingContent()
        {
            if (_postProcessingContent == null)
                BuildCameraRenderingControls();
        }

        /// <summary>
        /// Lists the tabs that have section children, the same four that ShowConsolePage builds
        /// sections for. Only these show an expand arrow.
        /// </summary>
        private bool RaidHasChildren(SPTVFXTab tab)
        {
            return tab == SPTVFXTab.Camera || tab == SPTVFXTab.Environment ||
                tab == SPTVFXTab.Gameplay || tab == SPTVFXTab.PostProcessing;
        }

        private void SelectRaidTree(SPTVFXTab tab)
        {
            // Selecting a different tab always expands it. Reselecting the active tab flips the
            // expanded state, so a second click collapses and a third re-expands.
            _raidTreeExpanded = _activeTab != tab || !_raidTreeExpanded;
            SelectTab(tab);
        }

        /// <summary>
        /// Stacks the top-level buttons from y = 14 in 44 px steps (38 tall). The active tab's
        /// sections are inserted below it, indented to x = 36, in 34 px steps (30 tall), with 8 px
        /// extra after the group. For example, if Camera is second and expanded with 4 sections,
        /// Camera sits at 58, its sections at 102, 136, 170 and 204, and the next tab at 246.
        /// Sibling order and Items are rebuilt in the same order as the screen.
        /// </summary>
        private void LayoutRaidTree(float height)
        {
            if (_raidTree == null)
                return;
            _raidTree.Items.Clear();
            float y = 14f;
            int nextChild = 0;
            for (int index = 0; index < _raidNavigationButtons.Count; index++)
            {
                // The buttons, destination and arrow collections are read by the same index, so
                // they must stay the same length and order.
                var item = _raidNavigationButtons[index];
                SPTVFXUIOverflow.Place((RectTransform)item.transform, new Rect(12f, y, 152f, 38f));
                item.transform.SetSiblingIndex(nextChild++);
                _raidTree.Items.Add(item);
                y += 44f;
                bool expanded = _raidDestinations[index] == _activeTab && _raidTreeExpanded;
                _raidTreeArrows[index].gameObject.SetActive(RaidHasChildren(_raidDestinations[index]));
                // The arrow points down (0°) when the group is open and is turned 90° when closed.
                _raidTreeArrows[index].rectTransform.localRotation = Quaternion.Euler(0f, 0f, expanded ? 0f : 90f);
                if (_raidDestinations[index] == _activeTab)
                {
                    for (int child = 0; child < _consoleSectionButtons.Count; child++)
                    {
                        var childItem = _consoleSectionButtons[child];
                        // When collapsed, the sections are hidden and left out of Items, so they
                        // are skipped in the tree's item order.
                        childItem.gameObject.SetActive(expanded);
                        if (expanded)
                        {
                            SPTVFXUIOverflow.Place((RectTransform)childItem.transform,
                                new Rect(36f, y, 128f, 30f));
                            childItem.transform.SetSiblingIndex(nextChild++);
                            _raidTree.Items.Add(childItem);
                            y += 34f;
                        }
                    }
                    if (expanded && _consoleSectionButtons.Count > 0)
                        y += 8f;
                }
            }
        }

        /// <summary>
        /// Expands or collapses the tree around the focused item. An item that is not a top-level
        /// button is a section button. For that case only a collapse acts, and it folds the tree
        /// and moves focus back to the active tab's top-level button.
        /// </summary>
        private void ExpandRaidTree(Button item, bool expand)
        {
            int index = _raidNavigationButtons.IndexOf(item);
            if (index < 0)
            {
                if (!expand)
                {
                    _raidTreeExpanded = false;
                    LayoutRaidTree(_raidNavigation.rect.height);
                    EventSystem.current.SetSelectedGameObject(_raidNavigationButtons[Array.IndexOf(_raidDestinations, _activeTab)].gameObject);
                }
                return;
            }
            var tab = _raidDestinations[index];
            // Tabs without sections ignore expand and collapse. A collapse only applies to the
            // active tab.
            if (!RaidHasChildren(tab))
                return;
            if (!expand && tab != _activeTab)
                return;
            _raidTreeExpanded = expand;
            SelectTab(tab);
            // After expanding, focus moves to the first section so the user lands inside the
            // opened group.
            if (expand && _consoleSectionButtons.Count > 0)
                EventSystem.current.SetSelectedGameObject(_consoleSectionButtons[0].gameObject);
        }

        /// <summary>
        /// Builds the library page: mode tabs, a search box that refreshes the list on every
        /// keystroke, and a list viewport. It also adds an empty-state action and a footer of
        /// fields and buttons. In Projects mode the empty-state action switches to recordings, and
        /// otherwise it opens Capture.
        /// </summary>
        private void BuildRaidLibrary()
        {
            _raidLibraryRoot = CreateCameraTabRoot("Library Content");
            _demosContent = _raidLibraryRoot.gameObject;
            _raidLibraryRoot.offsetMax = new Vector2(-68f, -82f);
            _demosModeButton = CreateButton("Recordings tab", _raidLibraryRoot,
                "RECORDINGS", Vector2.zero, new Vector2(550, 32), SPTVFXUITheme.Control);
            _projectsModeButton = CreateButton("Projects tab", _raidLibraryRoot,
                "PROJECTS", new Vector2(566, 0), new Vector2(554, 32), SPTVFXUITheme.Control);
            SPTVFXTabGradient.Attach(_demosModeButton);
            SPTVFXTabGradient.Attach(_projectsModeButton);
            _demosModeButton.onClick.AddListener(() => SetDemoLibraryMode(DemoLibraryMode.Demos));
            _projectsModeButton.onClick.AddListener(() => SetDemoLibraryMode(DemoLibraryMode.Projects));
            _raidLibrarySearch = CreateInputField("Search library", _raidLibraryRoot,
                "Search by name or map", new Vector2(0f, -42f), new Vector2(1120, 32), true);
            _raidLibrarySearch.onValueChanged.AddListener(_ => RefreshDemoLibraryUi(true));
            _raidLibraryViewport = CreateTopRect("Demo List Viewport", _raidLibraryRoot, 0, 86, 1120, 300);
            AddImage(_raidLibraryViewport.gameObject, SPTVFXUITheme.Inset, true);
            _raidLibraryView = SPTVFXLibraryView.Create(_raidLibraryViewport, _tmpFont);
            _demoLibraryListContent = _raidLibraryView.Content;
            _raidLibraryEmptyAction = CreateButton("Empty library action", _raidLibraryViewport,
                "OPEN CAPTURE", new Vector2(16, -96), new Vector2(188, 34),
                SPTVFXUITheme.Selected);
            _raidLibraryEmptyActionLabel = _raidLibraryEmptyAction.GetComponentInChildren<TextMeshProUGUI>();
            _raidLibraryEmptyAction.onClick.AddListener(() =>
            {
                if (_demoLibraryMode == DemoLibraryMode.Projects)
                    SetDemoLibraryMode(DemoLibraryMode.Demos);
                else
                    SelectTab(SPTVFXTab.Capture);
            });
            // Choosing an entry stores its path and clears any pending delete confirmation before
            // refreshing the list.
            _raidLibraryView.Selected = entry =>
            {
                _selectedDemoPath = entry.Path;
                _deleteProjectConfirmationPath = "";
                RefreshDemoLibraryUi(true);
            };

            _demoSelectionText = CreateText("Library state", _raidLibraryRoot,
                "Select a recording or project.", 12, FontStyle.Normal, TextColor,
                TextAnchor.MiddleLeft, Vector2.zero, new Vector2(1120, 24), false);
            // Footer order is fixed: 0 is the status text, 1 the name input, 2 to 5 the four
            // action buttons and 6 to 8 the project buttons. LayoutRaidLibrary picks each row by
            // this index.
            _raidLibraryFooter.Add(_demoSelectionText.rectTransform);
            _projectNameInput = CreateInputField("Project Name", _raidLibraryRoot,
                "Project name for create or rename", Vector2.zero, new Vector2(1120, 32), true);
            EditorTextInput.ConfigureProjectName(_projectNameInput);
            _raidLibraryFooter.Add(_projectNameInput.transform as RectTransform);
            // 170 + 230 + 300 + 390 plus three 10 px gaps is 1120, the page width. The buttons
            // start at x 0, 180, 420 and 730.
            float[] actionWidths = { 170, 230, 300, 390 };
            float actionX = 0f;
            string[] labels = { "Refresh list", "Open studio", "Watch Raid", "Open library folder" };
            Action[] actions =
            {
                () =>
                {
                    SPTVFXDemoController.RefreshDemoLibrary();
                    SPTVFXDemoController.RefreshProjectLibrary();
                    RefreshDemoLibraryUi(true);
                },
                () => { CloseOverlay(); SPTVFXDemoController.OpenWindow(); },
                WatchSelectedDemo,
                () => { if (_demoLibraryMode == DemoLibraryMode.Projects)
                    SPTVFXDemoController.OpenProjectFolder();
                else SPTVFXDemoController.OpenDemoFolder(); }
            };
            for (int index = 0; index < labels.Length; index++)
            {
                // The for-loop index is one shared variable. Copying the action per iteration
                // keeps each listener bound to its own delegate rather than to the final index.
                Action action = actions[index];
                var button = CreateButton(labels[index], _raidLibraryRoot, labels[index],
                    new Vector2(actionX, 0f), new Vector2(actionWidths[index], 32), SPTVFXUITheme.Control);
                button.onClick.AddListener(() => action());
                _raidLibraryFooter.Add(button.transform as RectTransform);
                actionX += actionWidths[index] + 10f;
                // The Watch Raid button (index 2) and its label, plus the Open studio button
                // (index 1), are kept so later refreshes can change them.
                if (index == 2)
                {
                    _watchDemoButton = button;
                    _watchDemoButtonLabel = button.GetComponentInChildren<TextMeshProUGUI>();
                }
                if (index == 1)
                    _raidLibraryStudio = button;
            }
            // Three 364-wide buttons at x 0, 378 and 756 fill the 1120 row with 14 px gaps.
            _promoteDemoButton = RaidLibraryAction("Create project", 0f,
                PromoteSelectedDemo);
            _renameProjectButton = RaidLibraryAction("Rename project", 378f,
                RenameSelectedProject);
            _deleteProjectButton = RaidLibraryAction("Delete project", 756f,
                DeleteSelectedProject);
            LayoutRaidLibrary();
            RefreshDemoLibraryUi(true);
        }

        /// <summary>
        /// Creates a 364x32 footer button at x, adds it to the footer list after the buttons
        /// already there, and returns it.
        /// </summary>
        private Button RaidLibraryAction(string label, float x, Action action)
        {
            var button = CreateButton(label, _raidLibraryRoot, label, new Vector2(x, 0f),
                new Vector2(364, 32), SPTVFXUITheme.Control);
            button.onClick.AddListener(() => action());
            _raidLibraryFooter.Add(button.transform as RectTransform);
            return button;
        }

        /// <summary>
        /// Sizes the viewport to the root height minus 248, but never below 72. For example, a 548
        /// root gives a 300 viewport. The footer rows then sit at 394 (status), 424 (name), 466
        /// (actions) and 508 (project buttons).
        /// </summary>
        private void LayoutRaidLibrary()
        {
            if (_raidLibraryRoot == null)
                return;

            float rootHeight = _raidLibraryRoot.rect.height;
            float viewportHeight = Mathf.Max(72f, rootHeight - 248f);
            SPTVFXUIOverflow.Place(_raidLibraryViewport, new Rect(0f, 86f, 1120, viewportHeight));

            for (int index = 0; index < _raidLibraryFooter.Count; index++)
            {
                var item = _raidLibraryFooter[index];
                float y = 94f + viewportHeight + (index == 0 ? 0f : index == 1 ? 30f : index < 6 ? 72f : 114f);
                // Converts each item's current anchored x into its left edge, so placing it again
                // keeps the horizontal position set at build time.
                float left = item.anchoredPosition.x - item.rect.width * item.pivot.x;
                SPTVFXUIOverflow.Place(item, new Rect(left, y, item.rect.width, item.rect.height));
            }
        }

        /// <summary>
        /// Opens the overlay on a given navigation destination by index. The call does nothing
        /// without a live instance or with an out-of-range index.
        /// </summary>
        public static void OpenRaidTools(int destination)
        {
            if (_instance == null || destination < 0 ||
                destination >= _instance._raidDestinations.Length)
                return;
            _instance.OpenOverlay();
            _instance.SelectTab(_instance._raidDestinations[destination]);
        }
    }
}
