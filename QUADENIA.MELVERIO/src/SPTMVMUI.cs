/*
 * Builds and runs part of an in-game overlay console. It sets up two modal dialogs: one for ending
 * the raid with a chosen exit status, and one for naming a preset to save. It also manages a
 * private Unity EventSystem that takes over UI input while the overlay is shown, and handles tab
 * and section switching. Modals are built once and hidden, then shown by the Set…Visible methods,
 * which move them to the last sibling so they draw on top. SelectTab builds a tab's content on
 * first use through the Ensure… methods and then lets the Select…Section methods show one panel
 * per group. The shared fields _statusText, _selectedExitStatus and the remembered section values
 * tie these steps together.
 */
using BepInEx.Configuration;

using System.Diagnostics;
using System;

using EFT;
using EFT.Communications;
using EFT.InventoryLogic;
using EFT.UI;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;

using HarmonyLib;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the end-raid dialog once: a full-screen overlay, a centred card, a button that
        /// opens an exit-type dropdown, and confirm and cancel buttons. The dialog and its dropdown
        /// are left inactive at the end, so SetExtractModalVisible decides when the dialog appears.
        /// </summary>
        private void CreateExtractModal()
        {
            RectTransform overlay = CreateRect("Extract Modal", _interfaceRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _extractModal = overlay.gameObject;
            const float cardWidth = 420f;
            const float cardHeight = 248f;
            const float contentWidth = 376f;

            // The translucent black image stretched over the whole overlay dims whatever lies
            // behind the dialog.
            AddImage(overlay.gameObject, new Color(0f, 0f, 0f, 0.72f), true);
            RectTransform card = CreateRect("Card", overlay, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(cardWidth, cardHeight), Vector2.zero);
            MakeConsoleDialogMovable(card, cardWidth);
            AddImage(card.gameObject, SPTVFXUITheme.Panel, true);
            CreateText("Title", card, "END RAID", 15, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(22f, -20f), new Vector2(contentWidth, 26f), false);
            CreateText("Description", card, "Choose how to end the raid.", 11, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(22f, -52f), new Vector2(contentWidth, 24f), false);
            Button extractTypeButton = CreateButton("Exit Type", card, string.Empty, new Vector2(22f, -92f), new Vector2(contentWidth, 38f), SPTVFXUITheme.Panel, false);
            // The label is parented to the dropdown button and starts from _selectedExitStatus.
            // SelectExitStatus rewrites it each time an option is picked, so the button always
            // names the current choice.
            _extractStatusLabel = CreateText("Label", extractTypeButton.transform, FormatExitStatus(_selectedExitStatus), 11, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(12f, -8f), new Vector2(326f, 22f), false);
            // The icon sits at x 342 with width 22, ending at 364, which stays inside the 376-wide
            // content column.
            ConsoleIcon(extractTypeButton.transform, EditorIcon.DropDown, 342f, 8f, 22f, AccentColor);
            extractTypeButton.onClick.AddListener(ToggleExtractDropdown);
            Button confirmButton = CreateButton("Confirm Extract", card, "CONFIRM EXTRACTION", new Vector2(22f, -184f), new Vector2(224f, 42f), new Color(0.22f, 0.11f, 0.035f, 1f), false);
            Button cancelButton = CreateButton("Cancel Extract", card, "CANCEL", new Vector2(258f, -184f), new Vector2(140f, 42f), SPTVFXUITheme.Control, false);
            // The dialog and the overlay close only when Extract reports the request was accepted.
            // Otherwise both stay open and the status line explains why.
            confirmButton.onClick.AddListener(() =>
            {
                bool requested = SPTVFXRaidController.Extract(_selectedExitStatus);
                // For example, with Runner selected a successful request shows "extract requested:
                // run through", built from FormatExitStatus lowered to invariant case.
                _statusText.text = requested ? "extract requested: " + FormatExitStatus(_selectedExitStatus).ToLowerInvariant() : "extract unavailable outside raid";
                if (requested)
                {
                    SetExtractModalVisible(false);
                    CloseOverlay();
                }
            });
            cancelButton.onClick.AddListener(() => SetExtractModalVisible(false));

            // The menu's top is at 132, just below the exit-type button, which spans 92 to 130.
            // Its height of 184 fits six 28-high rows at a 30 pitch: the last row starts at 2 +
            // 5×30 = 152 and ends at 180. It is created after the confirm and cancel buttons, so
            // it draws over them when open.
            RectTransform optionsMenu = CreateTopRect("Exit Options", card, 22f, 132f, contentWidth, 184f);
            _extractDropdownMenu = optionsMenu.gameObject;
            AddImage(optionsMenu.gameObject, SPTVFXUITheme.Panel, true);
            // The order of this array is the top-to-bottom order of the dropdown rows.
            ExitStatus[] statuses = { ExitStatus.Survived, ExitStatus.Runner, ExitStatus.Killed, ExitStatus.MissingInAction, ExitStatus.Left, ExitStatus.Transit };
            for (int statusIndex = 0; statusIndex < statuses.Length; statusIndex++)
            {
                // Copying the element into a local inside the loop gives each click lambda its own
                // status. Capturing statusIndex instead would give every lambda the single shared
                // loop variable.
                ExitStatus status = statuses[statusIndex];
                Button option = CreateButton(status.ToString() + " Option", optionsMenu, FormatExitStatus(status), new Vector2(2f, -(2f + statusIndex * 30f)), new Vector2(372f, 28f), SPTVFXUITheme.Control, false);
                option.onClick.AddListener(() => SelectExitStatus(status));
            }
            // Both start hidden. The dropdown is reopened only through ToggleExtractDropdown, and
            // the dialog only through SetExtractModalVisible.
            _extractDropdownMenu.SetActive(false);
            _extractModal.SetActive(false);
        }
        /// <summary>
        /// Builds the preset-naming dialog once, with the same overlay and card layout as the
        /// extract dialog, plus a thin accent strip along the card's top edge. It is left hidden
        /// until OpenPresetSaveModal shows it.
        /// </summary>
        private void CreatePresetSaveModal()
        {
            RectTransform overlay = CreateRect("Preset Save Modal", _interfaceRoot.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _presetSaveModal = overlay.gameObject;
            const float cardWidth = 420f;
            const float cardHeight = 214f;
            const float contentWidth = 376f;

            AddImage(overlay.gameObject, new Color(0f, 0f, 0f, 0.58f), true);
            RectTransform card = CreateRect("Card", overlay, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(cardWidth, cardHeight), Vector2.zero);
            MakeConsoleDialogMovable(card, cardWidth);
            AddImage(card.gameObject, SPTVFXUITheme.Panel, true);
            AddImage(CreateTopRect("Accent", card, 0f, 0f, cardWidth, 2f).gameObject, AccentColor, false);
            CreateText("Title", card, "SAVE PRESET", 14, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(22f, -22f), new Vector2(contentWidth, 24f), false);
            CreateText("Description", card, "Preset name. Saving replaces an existing preset.", 10, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(22f, -52f), new Vector2(contentWidth, 22f), false);

            _presetSaveNameInput = CreateInputField("Preset Name", card, "preset name", new Vector2(22f, -88f), new Vector2(contentWidth, 38f), false);
            // This starting text is replaced every time the dialog is opened through
            // OpenPresetSaveModal.
            _presetSaveNameInput.text = "default";

            Button saveButton = CreateButton("Confirm Preset Save", card, "SAVE PRESET", new Vector2(22f, -150f), new Vector2(224f, 40f), SPTVFXUITheme.Selected, false);
            Button cancelButton = CreateButton("Cancel Preset Save", card, "CANCEL", new Vector2(258f, -150f), new Vector2(140f, 40f), SPTVFXUITheme.Control, false);
            saveButton.onClick.AddListener(() => SavePreset());
            cancelButton.onClick.AddListener(() => SetPresetSaveModalVisible(false));
            _presetSaveModal.SetActive(false);
        }
        /// <summary>
        /// Shows the save dialog prefilled with the currently selected preset name, or "default"
        /// when that name is null or empty. It then focuses the input so typing goes straight into
        /// the field. It does nothing if the dialog has not been built.
        /// </summary>
        private void OpenPresetSaveModal()
        {
            if (_presetSaveModal == null)
            {
                return;
            }

            string selectedPresetName = GetSelectedPresetName();
            SetPresetSaveModalVisible(true);
            if (_presetSaveNameInput != null)
            {
                // Saving under the prefilled name replaces that existing preset, as the dialog's
                // description says.
                _presetSaveNameInput.text = string.IsNullOrEmpty(selectedPresetName) ? "default" : selectedPresetName;
                _presetSaveNameInput.ActivateInputField();
                _presetSaveNameInput.Select();
            }
        }
        /// <summary>
        /// Shows or hides the save dialog. Raising it to the last sibling before showing keeps it
        /// above other console content.
        /// </summary>
        private void SetPresetSaveModalVisible(bool visible)
        {
            if (_presetSaveModal == null)
            {
                return;
            }

            if (visible)
            {
                _presetSaveModal.transform.SetAsLastSibling();
            }

            _presetSaveModal.SetActive(visible);
            // On hide, the input field's editing is ended so the field no longer captures typed
            // keys.
            if (!visible && _presetSaveNameInput != null)
            {
                _presetSaveNameInput.DeactivateInputField();
            }
        }
        /// <summary>
        /// Shows or hides the end-raid dialog. A request to show it is turned into a hide when
        /// CanOfferExtraction says no, and the status line then gives the reason.
        /// </summary>
        private void SetExtractModalVisible(bool visible)
        {
            if (_extractModal == null)
            {
                return;
            }

            if (visible && !CanOfferExtraction())
            {
                if (_statusText != null)
                {
                    // A dedicated replay session gets its own message. Any other refusal is
                    // reported as being outside a raid.
                    _statusText.text = SPTVFXDemoController.IsDedicatedReplaySession
                        ? "extraction is disabled during dedicated replay"
                        : "extract unavailable outside raid";
                }

                visible = false;
            }

            // This sibling move also runs when hiding, which does no harm and keeps the dialog on
            // top for the next show.
            _extractModal.transform.SetAsLastSibling();
            _extractModal.SetActive(visible);
            // Closing the dropdown on hide means the dialog always reopens with the menu
            // collapsed.
            if (!visible && _extractDropdownMenu != null)
            {
                _extractDropdownMenu.SetActive(false);
            }
        }
        /// <summary>
        /// Flips the exit-type dropdown open or closed. It raises the menu to the last sibling so
        /// an open menu draws above the card's other children.
        /// </summary>
        private void ToggleExtractDropdown()
        {
            if (_extractDropdownMenu == null)
            {
                return;
            }

            _extractDropdownMenu.transform.SetAsLastSibling();
            _extractDropdownMenu.SetActive(!_extractDropdownMenu.activeSelf);
        }
        /// <summary>
        /// Stores the picked status, updates the dropdown button's label and collapses the menu. It
        /// uses the label and menu without null checks, and is only wired to option buttons that
        /// exist alongside them.
        /// </summary>
        private void SelectExitStatus(ExitStatus status)
        {
            _selectedExitStatus = status;
            _extractStatusLabel.text = FormatExitStatus(status);
            _extractDropdownMenu.SetActive(false);
        }
        /// <summary>
        /// Turns an exit status into display text. Runner becomes "Run Through" and MissingInAction
        /// becomes "MIA"; any other value, such as Survived, uses its enum name unchanged.
        /// </summary>
        private static string FormatExitStatus(ExitStatus status)
        {
            switch (status)
            {
                case ExitStatus.Runner:
                    return "Run Through";
                case ExitStatus.MissingInAction:
                    return "MIA";
                default:
                    return status.ToString();
            }
        }
        /// <summary>
        /// Creates the overlay's own EventSystem and StandaloneInputModule once, on a child of this
        /// object so it shares its lifetime. Later calls return at once.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (_createdEventSystem != null)
            {
                return;
            }
            _createdEventSystem = new GameObject("SPTVFX EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            _createdEventSystem.transform.SetParent(this.transform, false);
            _overlayEventSystem = _createdEventSystem.GetComponent<EventSystem>();
            _overlayInputModule = _createdEventSystem.GetComponent<StandaloneInputModule>();
            // With navigation events off, keyboard and controller navigation do not move the UI
            // selection while the console is open.
            _overlayEventSystem.sendNavigationEvents = false;
            // It starts inactive. ActivateOverlayEventSystem turns it on only while the overlay
            // needs input.
            _createdEventSystem.SetActive(false);
        }
        /// <summary>
        /// Makes the overlay's EventSystem the current one. It first records the system that was
        /// current so DeactivateOverlayEventSystem can hand input back.
        /// </summary>
        private void ActivateOverlayEventSystem()
        {
            EnsureEventSystem();
            // The previous system is recorded only when it is a different object. Calling this
            // twice therefore never overwrites the saved system with the overlay's own.
            if (EventSystem.current != null && EventSystem.current != _overlayEventSystem)
            {
                _previousEventSystem = EventSystem.current;
            }
            _createdEventSystem.SetActive(true);
            _overlayEventSystem.enabled = true;
            _overlayInputModule.enabled = true;
            EventSystem.current = _overlayEventSystem;
        }
        /// <summary>
        /// Re-asserts the overlay's input setup while the console is visible. It restores each
        /// piece that something else may have changed: the object's active state, either
        /// component's enabled flag, or EventSystem.current. When hidden it does nothing.
        /// </summary>
        private void EnsureOverlayEventSystemActive()
        {
            if (!_visible)
            {
                return;
            }

            // A missing or inactive object takes the full activation path, which also records the
            // previous system.
            if (_createdEventSystem == null || !_createdEventSystem.activeSelf)
            {
                ActivateOverlayEventSystem();
                return;
            }

            if (!_overlayEventSystem.enabled)
            {
                _overlayEventSystem.enabled = true;
            }

            if (!_overlayInputModule.enabled)
            {
                _overlayInputModule.enabled = true;
            }

            if (EventSystem.current != _overlayEventSystem)
            {
                EventSystem.current = _overlayEventSystem;
            }
        }
        /// <summary>
        /// Gives input back when the overlay closes. EventSystem.current is changed only if it
        /// still points at the overlay's system.
        /// </summary>
        private void DeactivateOverlayEventSystem()
        {
            if (_createdEventSystem == null)
            {
                return;
            }

            if (EventSystem.current == _overlayEventSystem)
            {
                // The saved system is restored only if it is still active and enabled; otherwise
                // current is set to null rather than to a dead system. The saved reference is
                // cleared afterwards so a stale one is never reused.
                EventSystem.current = _previousEventSystem != null && _previousEventSystem.isActiveAndEnabled ? _previousEventSystem : null;
            }
            _createdEventSystem.SetActive(false);
            _previousEventSystem = null;
        }
        /// <summary>
        /// Writes one log line describing the current input state under the given context label. It
        /// covers the current EventSystem and its selection, the cursor, the overlay's raycaster
        /// and canvas group, the mouse, and whether the pointer is over UI. Every value is
        /// null-guarded, so it can run before the overlay is built. The left-click value is true
        /// only on the frame the button goes down.
        /// </summary>
        private void LogInputDiagnostics(string context)
        {
            var eventSystem = EventSystem.current;
            string eventSystemName = eventSystem == null ? "none" : eventSystem.name;
            string selectedName = eventSystem == null || eventSystem.currentSelectedGameObject == null ? "none" : eventSystem.currentSelectedGameObject.name;
            bool eventSystemOverUi = eventSystem != null && eventSystem.IsPointerOverGameObject();
            MELVERIOPlugin.Logger.LogInfo(
                "SPTVFX input [" + context +
                "]: EventSystem=" + eventSystemName +
                ", active=" + (eventSystem != null && eventSystem.isActiveAndEnabled) +
                ", selected=" + selectedName +
                ", cursorVisible=" + Cursor.visible +
                ", cursorLock=" + Cursor.lockState +
                ", raycasterEnabled=" + (_raycaster != null && _raycaster.enabled) +
                ", canvasGroupInteractable=" + (_interfaceCanvasGroup != null && _interfaceCanvasGroup.interactable) +
                ", canvasGroupBlocksRaycasts=" + (_interfaceCanvasGroup != null && _interfaceCanvasGroup.blocksRaycasts) +
                ", mousePosition=" + Input.mousePosition +
                ", leftClick=" + Input.GetMouseButtonDown(0) +
                ", pointerOverUI=" + eventSystemOverUi);
        }
        /// <summary>
        /// Switches the console to a tab: it records the tab, shows its page, and builds the tab's
        /// content on first visit. It then shows the right panels, hides those of other tabs and
        /// updates the status line. Everything after ShowConsolePage is skipped while the content
        /// header has not been built.
        /// </summary>
        private void SelectTab(SPTVFXTab tab)
        {
            _activeTab = tab;
            ShowConsolePage(tab);

            if (_contentEyebrow == null)
            {
                return;
            }

            switch (tab)
            {
                // Each case builds the tab's panels through Ensure… calls, which only create
                // content that is still missing, so repeat visits reuse what was built.
                case SPTVFXTab.Camera:
                    SetContent("CAMERA", "Camera", string.Empty);
                    EnsureCameraContent();
                    EnsureLensContent();
                    EnsureRollContent();
                    EnsureKeyframeContent();
                    break;
                case SPTVFXTab.Environment:
                    SetContent("WORLD", "World", string.Empty);
                    EnsureWorldTimeContent();
                    EnsureWorldWeatherContent();
                    EnsureWorldAtmosphereContent();
                    break;
                case SPTVFXTab.Gameplay:
                    SetContent(string.Empty, "Player & actors", string.Empty);
                    EnsureGameplayContent();
                    EnsureActorsContent();
                    EnsureCharacterContent();
                    EnsureVisualsContent();
                    break;
                case SPTVFXTab.PostProcessing:
                    SetContent("EFFECTS", "Effects", string.Empty);
                    EnsurePostProcessingContent();
                    EnsureDirectorEffectsContent();
                    break;
                case SPTVFXTab.Debug:
                    SetContent("DEBUG", "Diagnostics", string.Empty);
                    EnsureDebugContent();
                    break;
                case SPTVFXTab.Capture:
                    SetContent(string.Empty, "Capture", "Record this raid or save the moments just before your keypress.");
                    EnsureCaptureContent();
                    // Capture content is built first so the replay buffer controls exist when they
                    // are refreshed.
                    RefreshReplayBufferControls();
                    break;
                case SPTVFXTab.Demos:
                    SetContent(string.Empty, "Library", "Recordings are source footage. Projects keep your edits.");
                    EnsureDemosContent();
                    // The demo and project libraries are refreshed before the UI redraw so the
                    // list reflects the current state.
                    SPTVFXDemoController.RefreshDemoLibrary();
                    SPTVFXDemoController.RefreshProjectLibrary();
                    RefreshDemoLibraryUi(true);
                    break;
            }

            // The content area is re-inset on every tab change: the bottom by ContentBottomInset
            // and the top by 66 units.
            _contentArea.offsetMin = new Vector2(0f, ContentBottomInset);
            _contentArea.offsetMax = new Vector2(0f, -66f);

            // Re-selecting the remembered section makes a return to a tab show the section last
            // used there. The else branch hides that group's panels for every other tab.
            if (tab == SPTVFXTab.Camera)
            {
                SelectCameraSection(_cameraSection);
            }
            else
            {
                SetTabContentActive(_cameraContent, false);
                SetTabContentActive(_lensContent, false);
                SetTabContentActive(_rollContent, false);
                SetTabContentActive(_keyframeContent, false);
            }

            if (tab == SPTVFXTab.Gameplay)
            {
                SelectGameplaySection(_gameplaySection);
            }
            else
            {
                SetTabContentActive(_gameplayContent, false);
                SetTabContentActive(_actorsContent, false);
                SetTabContentActive(_characterContent, false);
                SetTabContentActive(_visualsContent, false);
            }

            if (tab == SPTVFXTab.PostProcessing)
            {
                SelectEffectsSection(_effectsSection);
            }
            else
            {
                SetTabContentActive(_postProcessingContent, false);
                SetTabContentActive(_directorEffectsContent, false);
            }

            if (tab == SPTVFXTab.Environment)
            {
                SelectWorldSection(_worldSection);
            }
            else
            {
                SetTabContentActive(_worldTimeContent, false);
                SetTabContentActive(_worldWeatherContent, false);
                SetTabContentActive(_worldAtmosphereContent, false);
            }

            // Tabs without sections simply show their single panel when they are the active tab
            // and hide it otherwise.
            SetTabContentActive(_debugContent, tab == SPTVFXTab.Debug);
            SetTabContentActive(_demosContent, tab == SPTVFXTab.Demos);
            SetTabContentActive(_captureContent, tab == SPTVFXTab.Capture);
            RefreshRaidNavigation();

            if (_statusText != null)
            {
                // The status line names the tab and section. Tabs with no sections fall back to
                // the lowered enum name, so Debug shows "debug tab".
                if (tab == SPTVFXTab.Camera)
                {
                    _statusText.text = "camera / " + _cameraSection.ToString().ToLowerInvariant();
                }
                else if (tab == SPTVFXTab.Gameplay)
                {
                    _statusText.text = "gameplay / " + FriendlyGameplaySectionName(_gameplaySection);
                }
                else if (tab == SPTVFXTab.Environment)
                {
                    _statusText.text = "world / " + FriendlyWorldSectionName(_worldSection);
                }
                else if (tab == SPTVFXTab.PostProcessing)
                {
                    _statusText.text = "effects / " + _effectsSection.ToString().ToLowerInvariant();
                }
                else
                {
                    _statusText.text = tab.ToString().ToLowerInvariant() + " tab";
                }
            }
            RefreshConsoleSections();
        }
        /// <summary>
        /// Maps a gameplay section to status-line text. For example, Actors becomes "player list"
        /// and Raid becomes "map tools"; unlisted values use the lowered enum name.
        /// </summary>
        private static string FriendlyGameplaySectionName(GameplaySection section)
        {
            switch (section)
            {
                case GameplaySection.Character:
                    return "player";
                case GameplaySection.Actors:
                    return "player list";
                case GameplaySection.Raid:
                    return "map tools";
                case GameplaySection.Visuals:
                    return "visuals";
                default:
                    return section.ToString().ToLowerInvariant();
            }
        }
        /// <summary>
        /// Maps a world section to status-line text. Time becomes "time / clock", which
        /// SelectWorldSection shows as "world / time / clock".
        /// </summary>
        private static string FriendlyWorldSectionName(WorldSection section)
        {
            switch (section)
            {
                case WorldSection.Time:
                    return "time / clock";
                case WorldSection.Weather:
                    return "weather";
                case WorldSection.Atmosphere:
                    return "atmosphere";
                default:
                    return section.ToString().ToLowerInvariant();
            }
        }
        /// <summary>
        /// Content panels are built lazily and may still be null, so every show or hide goes
        /// through this null check.
        /// </summary>
        private static void SetTabContentActive(GameObject content, bool active)
        {
            if (content != null)
            {
                content.SetActive(active);
            }
        }
        /// <summary>
        /// Records the camera section and shows only its panel, comparing each panel to the section
        /// so exactly one is active. It then refreshes the section navigation and status line. The
        /// other Select…Section methods follow the same pattern for their groups.
        /// </summary>
        private void SelectCameraSection(CameraSection section)
        {
            _cameraSection = section;
            SetTabContentActive(_cameraContent, section == CameraSection.Movement);
            SetTabContentActive(_lensContent, section == CameraSection.Lens);
            SetTabContentActive(_rollContent, section == CameraSection.Roll);
            SetTabContentActive(_keyframeContent, section == CameraSection.Keyframes);
            RefreshConsoleSections();
            if (_statusText != null)
            {
                _statusText.text = "camera / " + section.ToString().ToLowerInvariant();
            }
        }
        private void SelectWorldSection(WorldSection section)
        {
            _worldSection = section;
            SetTabContentActive(_worldTimeContent, section == WorldSection.Time);
            SetTabContentActive(_worldWeatherContent, section == WorldSection.Weather);
            SetTabContentActive(_worldAtmosphereContent, section == WorldSection.Atmosphere);
            RefreshConsoleSections();
            if (_statusText != null)
            {
                _statusText.text = "world / " + FriendlyWorldSectionName(section);
            }
        }
        private void SelectGameplaySection(GameplaySection section)
        {
            _gameplaySection = section;
            SetTabContentActive(_gameplayContent, section == GameplaySection.Raid);
            SetTabContentActive(_actorsContent, section == GameplaySection.Actors);
            SetTabContentActive(_characterContent, section == GameplaySection.Character);
            SetTabContentActive(_visualsContent, section == GameplaySection.Visuals);
            RefreshConsoleSections();
            if (_statusText != null)
            {
                _statusText.text = "gameplay / " + FriendlyGameplaySectionName(section);
            }
        }
        private void SelectEffectsSection(EffectsSection section)
        {
            _effectsSection = section;
            SetTabContentActive(_postProcessingContent, section == EffectsSection.Post);
            SetTabContentActive(_directorEffectsContent, section == EffectsSection.Director);
            RefreshConsoleSections();
            if (_statusText != null)
            {
                _statusText.text = "effects / " + section.ToString().ToLowerInvariant();
            }
        }
        /// <summary>
        /// Builds the camera movement page once, provided the content area exists. Every control
        /// writes its new value straight into the matching plugin config entry, and its starting
        /// value is read from that entry.
        /// </summary>
        private void EnsureCameraContent()
        {
            if (_cameraContent != null || _contentArea == null)
            {
                return;
            }
            RectTransform root = CreateScrollableCameraTabRoot("Camera Controls", 420f, out _cameraContent);
            // The two columns start at x 0 and x 572 and are each 548 wide, leaving a 24-unit gap
            // between them.
            SPTMVMUI.UiColumn first = new SPTMVMUI.UiColumn(this, root, 0f, 548f, 0f);
            SPTMVMUI.UiColumn second = new SPTMVMUI.UiColumn(this, root, 572f, 548f, 0f);
            SPTMVMUI.UiSection movement = first.Card("Movement", string.Empty);
            _ = movement.Slider("normal speed", 0.01f, 100f, 0.1f, MELVERIOPlugin.CameraMoveSpeed.Value, value => MELVERIOPlugin.CameraMoveSpeed.Value = value, false);
            _ = movement.Slider("shift speed", 0.01f, 1000f, 1f, MELVERIOPlugin.CameraFastMoveSpeed.Value, value => MELVERIOPlugin.CameraFastMoveSpeed.Value = value, false);
            _ = movement.Slider("look sensitivity", 0.1f, 10f, 0.1f, MELVERIOPlugin.CameraLookSensitivity.Value, value => MELVERIOPlugin.CameraLookSensitivity.Value = value, false);
            SPTMVMUI.UiSection options = second.Card("Options", string.Empty);
            _ = options.Toggle("height movement keys", MELVERIOPlugin.CameraHeightMovement.Value, value => MELVERIOPlugin.CameraHeightMovement.Value = value);
            _ = options.Toggle("remember last position", MELVERIOPlugin.CameraRememberLastPosition.Value, value => MELVERIOPlugin.CameraRememberLastPosition.Value = value);
            _ = options.Toggle("disable culling in freecam", MELVERIOPlugin.CameraDisableCulling.Value, value => MELVERIOPlugin.CameraDisableCulling.Value = value);
            SPTMVMUI.UiSection smoothing = second.Card("Smoothing", string.Empty);
            Toggle smoothingToggle = smoothing.Toggle("camera smoothing", MELVERIOPlugin.CameraUseSmoothing.Value, value => MELVERIOPlugin.CameraUseSmoothing.Value = value);
            CanvasGroup movementSmoothing = smoothing.Slider("movement smoothing", 0.1f, 25f, 0.1f, MELVERIOPlugin.CameraMovementSmoothingAmt.Value, value => MELVERIOPlugin.CameraMovementSmoothingAmt.Value = value, false);
            CanvasGroup rotationSmoothing = smoothing.Slider("look / roll smoothing", 0.1f, 25f, 0.1f, MELVERIOPlugin.CameraRotationSmoothingAmt.Value, value => MELVERIOPlugin.CameraRotationSmoothingAmt.Value = value, false);
            // The smoothing sliders' enabled state follows the toggle from now on. The next line
            // applies the saved setting once, because the listener only runs on later changes.
            smoothingToggle.onValueChanged.AddListener(value => SetControlState(value, new CanvasGroup[] { movementSmoothing, rotationSmoothing }));
            SetControlState(MELVERIOPlugin.CameraUseSmoothing.Value, new CanvasGroup[] { movementSmoothing, rotationSmoothing });
            FinishColumns(root, new SPTMVMUI.UiColumn[] { first, second });
        }
    }
}
