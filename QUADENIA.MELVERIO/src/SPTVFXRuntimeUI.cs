using System;
using EFT;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The overlay's core: the component's lifetime, the window shell it builds once, opening and
    /// closing with the "Toggle Overlay" key, and the cursor and game input it takes over while
    /// shown. The pages themselves live in the other SPTMVMUI files.
    /// </summary>
    public partial class SPTMVMUI : MonoBehaviour
    {
        private static SPTMVMUI _instance;
        private static TMP_FontAsset _interfaceFont;
        private static Font _interfaceSourceFont;

        // Colours follow the live theme, so a palette change reaches every control built later.
        private static Color TextColor => SPTVFXUITheme.Text;
        private static Color MutedTextColor => SPTVFXUITheme.Muted;
        private static Color AccentColor => SPTVFXUITheme.Accent;
        private static Color HeaderColor => SPTVFXUITheme.Header;
        /// <summary>
        /// Height of one slider row plus its gaps; the content area keeps this much free at its
        /// bottom and the preferences dialog places its slider hosts and footer with it.
        /// </summary>
        private const float ContentBottomInset = 88f;

        // Window shell.
        private bool _visible;
        private TMP_FontAsset _tmpFont;
        private GameObject _canvasObject;
        private Canvas _canvas;
        private GraphicRaycaster _raycaster;
        private GameObject _interfaceRoot;
        private CanvasGroup _interfaceCanvasGroup;
        private RectTransform _consoleWindow;
        private RectTransform _contentArea;
        private TextMeshProUGUI _contentEyebrow;
        private TextMeshProUGUI _contentTitle;
        private TextMeshProUGUI _contentDescription;
        private TextMeshProUGUI _statusText;
        private Vector2 _scaleConsoleSize;
        private float _nextRaidToolsRefresh;

        // Header, navigation and breadcrumbs.
        private Texture2D _consoleLogoTexture;
        private Sprite _consoleLogoSprite;
        private Button _consoleHomeButton;
        private Button _consolePresetsButton;
        private Button _extractButton;
        private bool _consoleHomeOpen;
        private RectTransform _consoleSections;
        private SPTVFXTab? _consoleSectionsTab;
        private RectTransform _consoleBreadcrumbs;
        private RectTransform _consoleBreadcrumbLeaf;
        private TextMeshProUGUI _consoleCategoryLabel;
        private TextMeshProUGUI _consoleLeafLabel;
        private RectTransform _raidNavigation;
        private SPTVFXNavigationTree _raidTree;

        // Tooltip shared by every control that has one.
        private RectTransform _tooltip;
        private TextMeshProUGUI _tooltipText;
        private CanvasGroup _tooltipGroup;

        // Event system, cursor and the game's input node.
        private GameObject _createdEventSystem;
        private EventSystem _overlayEventSystem;
        private StandaloneInputModule _overlayInputModule;
        private EventSystem _previousEventSystem;
        private bool _cursorCaptured;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLock;
        private GameObject _inputObject;
        private bool _inputWasActive;
        private bool _inputCaptured;

        // Extract dialog.
        private GameObject _extractModal;
        private GameObject _extractDropdownMenu;
        private TextMeshProUGUI _extractStatusLabel;
        private ExitStatus _selectedExitStatus = ExitStatus.Survived;

        // Presets.
        private RectTransform _presetPanel;
        private TextMeshProUGUI _presetDropdownLabel;
        private GameObject _presetDropdownMenu;
        private GameObject _presetSaveModal;
        private TMP_InputField _presetSaveNameInput;

        // Pages and their sections; each page is built on first visit and null until then.
        private CameraSection _cameraSection = CameraSection.Movement;
        private WorldSection _worldSection = WorldSection.Time;
        private EffectsSection _effectsSection = EffectsSection.Post;
        private GameObject _cameraContent;
        private GameObject _lensContent;
        private GameObject _rollContent;
        private GameObject _keyframeContent;
        private TextMeshProUGUI _keyframeStatusText;
        private GameObject _worldTimeContent;
        private GameObject _worldWeatherContent;
        private GameObject _worldAtmosphereContent;
        private RectTransform _weatherVariants;
        private TextMeshProUGUI _weatherReadout;
        private Texture2D _weatherLogoTexture;
        private Sprite _weatherLogoSprite;
        private GameObject _gameplayContent;
        private TextMeshProUGUI _manualBotStatus;
        private Button[] _manualBotButtons;
        private TextMeshProUGUI _mapStatusText;
        private TextMeshProUGUI _hotspotNameText;
        private int _selectedHotspotIndex;
        private GameObject _actorsContent;
        private RectTransform _actorListContent;
        private SPTVFXGameplayToolsController.ActorCategory _actorCategory = SPTVFXGameplayToolsController.ActorCategory.Usec;
        private GameObject _characterContent;
        private GameObject _visualsContent;
        private RectTransform _visualPopup;
        private GameObject _visualPopupLayer;
        private Action _visualColorCommit;
        private int _visualPreviewCategory;
        private GameObject _postProcessingContent;
        private TextMeshProUGUI _renderingStatusText;
        private GameObject _directorEffectsContent;
        private GameObject _debugContent;
        private GameObject _captureContent;
        private TextMeshProUGUI _captureState;
        private Toggle _bufferToggle;
        private Button _bufferDurationButton;
        private CanvasGroup _bufferCustomGroup;
        private Slider _bufferCustomSlider;
        private TMP_InputField _bufferCustomInput;
        private TextMeshProUGUI _bufferStatus;
        private TextMeshProUGUI _bufferHint;
        private Button _bufferClipButton;

        // Library.
        private GameObject _demosContent;
        private DemoLibraryMode _demoLibraryMode = DemoLibraryMode.Demos;
        private RectTransform _raidLibraryRoot;
        private RectTransform _raidLibraryViewport;
        private SPTVFXLibraryView _raidLibraryView;
        private RectTransform _demoLibraryListContent;
        private TMP_InputField _raidLibrarySearch;
        private Button _demosModeButton;
        private Button _projectsModeButton;
        private Button _raidLibraryEmptyAction;
        private TextMeshProUGUI _raidLibraryEmptyActionLabel;
        private TextMeshProUGUI _demoSelectionText;
        private TMP_InputField _projectNameInput;
        private Button _watchDemoButton;
        private TextMeshProUGUI _watchDemoButtonLabel;
        private Button _raidLibraryStudio;
        private Button _promoteDemoButton;
        private Button _renameProjectButton;
        private Button _deleteProjectButton;
        private float _deleteProjectConfirmationUntil;
        private float _nextLibraryRefresh;

        // Preferences dialog.
        private GameObject _appearanceModal;
        private RectTransform _appearanceCard;
        private RectTransform _preferencesBody;
        private RectTransform _appearancePage;
        private RectTransform _bindingsPage;
        private RectTransform _editorPreferencesPage;
        private int _preferencesPage;
        private bool _preferencesOwnCursor;
        private GameObject _preferencesPreviousSelection;
        private TextMeshProUGUI _appearanceMessage;
        private SPTVFXThemeSettings _appearanceOriginal;
        private SPTVFXThemeSettings _appearanceDraft;
        private int _appearanceChannel;
        private CanvasGroup _appearancePicker;
        private TMP_InputField _appearanceHex;
        private Slider _appearanceOpacity;
        private Slider _appearanceScale;
        private RectTransform _scalePreview;
        private TextMeshProUGUI _scalePreviewLabel;
        private float _scaleDraft;
        private bool _tipsDraft;
        private bool _pathsDraft;
        private TMP_InputField _bindingSearch;
        private SPTVFXUIOverflow _bindingScroll;
        private TextMeshProUGUI _bindingPageLabel;
        private int _bindingOffset;
        private bool _bindingRefresh;
        private PreferenceBinding _capturingBinding;
        private KeyCode _pendingModifier;
        private int _captureFrame;

        /// <summary>
        /// True while the overlay window is shown; other controllers read it to keep their camera
        /// and hotkeys out of the way.
        /// </summary>
        internal static bool IsOverlayOpen => _instance != null && _instance._visible;

        private void Awake()
        {
            _instance = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// The window is built once, hidden, as soon as the plug-in is up, so the first key press
        /// only has to show it.
        /// </summary>
        private void Start()
        {
            EnsureInterface();
        }

        private void Update()
        {
            // The preferences dialog can be open without the overlay, so it is served first.
            if (_appearanceModal != null)
            {
                UpdatePreferences();
            }

            // Turning the overlay off in the config closes an open window at once.
            if (!MELVERIOPlugin.OverlayEnabled.Value)
            {
                if (_visible)
                {
                    CloseOverlay();
                }
                return;
            }

            // Keys typed into a text field or captured by the preferences dialog are not
            // shortcuts.
            if (!EditorTextInput.OwnsKeyboard && !PreferencesOwnInput && MELVERIOPlugin.ToggleOverlay.Value.IsDown())
            {
                if (_visible)
                {
                    CloseOverlay();
                }
                else
                {
                    OpenOverlay();
                }
            }

            if (!_visible)
            {
                return;
            }

            // Something else may have taken the cursor, the event system or the game's input
            // while the window is shown; all three are taken back every frame.
            EnsureOverlayEventSystemActive();
            ForceCursorUnlocked();
            LockGameInput();
            DismissConsolePresets();
            LayoutScaledConsole();
            if (_activeTab == SPTVFXTab.Demos)
            {
                RefreshDemoLibraryUi(false);
            }

            // Raid state (map, hotspots, extract, weather readout) changes slowly, so it is
            // refreshed once a second of real time.
            if (Time.unscaledTime >= _nextRaidToolsRefresh)
            {
                _nextRaidToolsRefresh = Time.unscaledTime + 1f;
                RefreshRaidToolsUi();
                // The buffer controls live on the Capture page; its labels are only found while it is shown.
                if (_activeTab == SPTVFXTab.Capture)
                    RefreshReplayBufferControls();
            }
        }

        /// <summary>
        /// A new scene brings its own input node; while the window is shown it is taken over
        /// again, and the raid tools are refreshed for the new map.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_inputCaptured && _inputObject == null)
            {
                _inputCaptured = false;
            }

            if (_visible)
            {
                LockGameInput();
                EnsureOverlayEventSystemActive();
            }

            _selectedHotspotIndex = 0;
            RefreshRaidToolsUi();
        }

        /// <summary>
        /// Builds the window once: a screen-space canvas above the game, the console window with
        /// its header, navigation tree, content area, status line and preset panel, and the
        /// dialogs that sit over the whole interface. Everything starts hidden.
        /// </summary>
        private void EnsureInterface()
        {
            if (_canvasObject != null)
            {
                return;
            }

            _tmpFont = GetInterfaceFont();
            _canvasObject = new GameObject("SPTVFX Overlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            _canvasObject.transform.SetParent(transform, false);
            SPTVFXUITheme.Register(_canvasObject);
            _canvas = _canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Just below the replay studio (32765) and the preferences dialog (32766), above the
            // game's own canvases.
            _canvas.sortingOrder = 32_764;
            _raycaster = _canvasObject.GetComponent<GraphicRaycaster>();
            SPTVFXUIScale.Register(_canvasObject.GetComponent<CanvasScaler>());

            RectTransform root = CreateRect("Interface", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _interfaceRoot = root.gameObject;
            _interfaceCanvasGroup = _interfaceRoot.AddComponent<CanvasGroup>();

            // The window is authored at 1280 x 720 and centred; LayoutScaledConsole scales it to
            // the screen and places the parts inside.
            RectTransform window = CreateRect("Console", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(1280f, 720f), Vector2.zero);
            SPTVFXConsoleSurface.Round(AddImage(window.gameObject, SPTVFXUITheme.Panel, true));
            AddVerticalGradientOverlay(window, new Color(1f, 1f, 1f, 0.025f), new Color(1f, 1f, 1f, 0f));

            _contentArea = CreateTopRect("Content", window, 176f, 64f, 1280f, 626f);
            AddImage(_contentArea.gameObject, SPTVFXUITheme.Panel, false);
            _contentEyebrow = CreateText("Eyebrow", _contentArea, string.Empty, 10, FontStyle.Bold, AccentColor, TextAnchor.MiddleLeft, new Vector2(68f, -2f), new Vector2(1120f, 16f));
            _contentTitle = CreateText("Title", _contentArea, string.Empty, 22, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(68f, -8f), new Vector2(1120f, 40f));
            _contentDescription = CreateText("Description", _contentArea, string.Empty, 12, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(68f, -52f), new Vector2(1120f, 24f));

            // The 30-unit strip under the content carries the status line.
            RectTransform statusBar = CreateRect("Status bar", window, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 30f), new Vector2(0f, 15f));
            _statusText = CreateText("Status", statusBar, "ready", 11, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(16f, -3f), new Vector2(1000f, 24f));

            BuildPresetPanel(window);
            BuildConsoleHeader(window);
            BuildConsoleHome(window);
            BuildModernConsoleChrome();
            CreatePresetSaveModal();
            EnsureEventSystem();
            SetInterfaceVisible(false);
        }

        /// <summary>
        /// Shows the window on its last page and takes the cursor, the game's input and the event
        /// system for as long as it is open. Does nothing while the overlay is disabled in the
        /// config.
        /// </summary>
        private void OpenOverlay()
        {
            if (!MELVERIOPlugin.OverlayEnabled.Value)
            {
                return;
            }

            EnsureInterface();
            if (_visible)
            {
                return;
            }

            _visible = true;
            CaptureCursorState();
            LockGameInput();
            ActivateOverlayEventSystem();
            ForceCursorUnlocked();
            SetInterfaceVisible(true);
            LayoutScaledConsole(true);
            SelectTab(_activeTab);
            RefreshRaidToolsUi();
            _nextRaidToolsRefresh = Time.unscaledTime + 1f;
            LogInputDiagnostics("open");
        }

        /// <summary>
        /// Hides the window with its menus and dialogs and hands cursor, input and event system
        /// back. An open preferences dialog keeps them and gives them back when it closes.
        /// </summary>
        private void CloseOverlay()
        {
            if (!_visible)
            {
                return;
            }

            _visible = false;
            SPTVFXChoiceMenu.Close();
            CloseVisualPopup();
            SetExtractModalVisible(false);
            SetPresetSaveModalVisible(false);
            if (_presetPanel != null)
            {
                SetConsolePresetsVisible(false);
            }
            SetInterfaceVisible(false);

            if (_appearanceModal != null)
            {
                _preferencesOwnCursor = true;
                return;
            }

            RestoreGameInput();
            DeactivateOverlayEventSystem();
            RestoreCursor();
            LogInputDiagnostics("close");
        }

        /// <summary>
        /// Closes the window before a viewport editor opens, so the editor records the game's
        /// own cursor and input state and hands that back when it closes.
        /// </summary>
        internal static void CloseOverlayForViewportEditing()
        {
            if (_instance != null)
            {
                _instance.CloseOverlay();
            }
        }

        /// <summary>
        /// Remembers the cursor as the game left it; later calls keep the first record until
        /// RestoreCursor hands it back.
        /// </summary>
        private void CaptureCursorState()
        {
            if (_cursorCaptured)
            {
                return;
            }

            _previousCursorVisible = Cursor.visible;
            _previousCursorLock = Cursor.lockState;
            _cursorCaptured = true;
        }

        private static void ForceCursorUnlocked()
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        private void RestoreCursor()
        {
            if (!_cursorCaptured)
            {
                return;
            }

            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousCursorLock;
            _cursorCaptured = false;
        }

        /// <summary>
        /// Deactivates the game's input node so keys and mouse used in the window do not move the
        /// player. Only the first lock records the node's state; a missing node means nothing to
        /// lock.
        /// </summary>
        private void LockGameInput()
        {
            if (_inputCaptured)
            {
                if (_inputObject != null && _inputObject.activeSelf)
                {
                    _inputObject.SetActive(false);
                }
                return;
            }

            _inputObject = GameObject.Find("___Input");
            if (_inputObject == null)
            {
                return;
            }

            _inputWasActive = _inputObject.activeSelf;
            _inputCaptured = true;
            _inputObject.SetActive(false);
        }

        /// <summary>
        /// Puts the input node back as it was found.
        /// </summary>
        private void RestoreGameInput()
        {
            if (!_inputCaptured)
            {
                return;
            }

            if (_inputObject != null)
            {
                _inputObject.SetActive(_inputWasActive);
            }

            _inputObject = null;
            _inputCaptured = false;
        }
    }
}
