/*
 * Builds and refreshes the weather page of the editor UI and holds the layout helpers shared by
 * the other config pages. BuildWeatherTiles lays out one tile per WeatherFamilies entry and a
 * container for variant buttons. A tile or variant click goes through SelectWeatherPreset, which
 * stores the preset in plugin config, tries to apply it, and then calls RefreshWeatherPage. That
 * refresh reads the config back to highlight the tile, rebuild the variant row and update the
 * status text. UiColumn and UiSection stack cards and rows top-down by advancing a running Y
 * cursor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        private string _selectedDemoPath = string.Empty;
        private string _deleteProjectConfirmationPath = string.Empty;
        /// <summary>
        /// Holds one background image per actor category, keyed by category, so each background can
        /// be looked up by its category.
        /// </summary>
        private readonly Dictionary<SPTVFXGameplayToolsController.ActorCategory, Image> _actorCategoryBackgrounds = new Dictionary<SPTVFXGameplayToolsController.ActorCategory, Image>();
        private GameplaySection _gameplaySection = GameplaySection.Character;
        private SPTVFXTab _activeTab = SPTVFXTab.Capture;
        private string _bindingContext = "All contexts";
        private readonly List<PreferenceBinding> _preferenceBindings = new List<PreferenceBinding>();
        private readonly List<Button> _bindingButtons = new List<Button>();
        private readonly List<RectTransform> _bindingRows = new List<RectTransform>();
        /// <summary>
        /// Not readonly, unlike the lists around it, because the whole list can be replaced rather
        /// than only cleared.
        /// </summary>
        private List<PreferenceBinding> _visibleBindings = new List<PreferenceBinding>();
        private readonly List<Button> _consoleSectionButtons = new List<Button>();
        /// <summary>
        /// Parallel to _consoleSectionButtons and _consoleSectionLabels: entry i of each list
        /// describes the same section button.
        /// </summary>
        private readonly List<Func<bool>> _consoleSectionSelected = new List<Func<bool>>();
        private readonly List<string> _consoleSectionLabels = new List<string>();
        private bool _raidTreeExpanded = true;
        private readonly List<EditorIconGraphic> _raidTreeArrows = new List<EditorIconGraphic>();
        private readonly List<RectTransform> _raidLibraryFooter = new List<RectTransform>();
        private readonly List<Button> _raidNavigationButtons = new List<Button>();
        private readonly SPTVFXTab[] _raidDestinations = { SPTVFXTab.Capture, SPTVFXTab.Camera, SPTVFXTab.Environment, SPTVFXTab.Gameplay, SPTVFXTab.PostProcessing, SPTVFXTab.Demos, SPTVFXTab.Debug };
        private readonly List<Action> _visualPopupSummaries = new List<Action>();
        private readonly List<Action> _visualSummaries = new List<Action>();
        private readonly List<Button> _weatherTiles = new List<Button>();
        private readonly List<TextMeshProUGUI> _weatherTileMarks = new List<TextMeshProUGUI>();
        private readonly List<Button> _weatherVariantButtons = new List<Button>();
        /// <summary>
        /// Index into WeatherFamilies whose variant buttons are currently built, or -1 when none
        /// are. RefreshWeatherPage rebuilds the variant row only when this differs from the
        /// selected family.
        /// </summary>
        private int _weatherVariantFamily = -1;
        private static readonly string[] UiFontCandidates = { "Roboto Condensed", "Roboto", "Arial" };
        private static int _preferencesClosedFrame = -1;
        private static readonly string[] BufferDurationLabels = { "15 seconds", "30 seconds", "60 seconds", "120 seconds", "Custom" };
        /// <summary>
        /// Tile order and the index math in RefreshWeatherPage depend on this order. The DEFAULT
        /// entry must stay last, because an unmatched preset falls back to the last index. Its null
        /// icon makes the tile show the logo instead. Each family needs at least as many variant
        /// labels as presets, because the variant row reads Variants[i] for every Presets[i].
        /// </summary>
        private static readonly WeatherFamily[] WeatherFamilies =
        {
            new WeatherFamily("CLEAR", "Clear sky", EditorIcon.WeatherClear,
                new[] { MELVERIOWeatherPreset.Clear, MELVERIOWeatherPreset.ClearWind, MELVERIOWeatherPreset.ClearFog },
                "Still", "Breeze", "Haze"),
            new WeatherFamily("CLOUDY", "Partial cloud cover", EditorIcon.WeatherCloudy,
                new[] { MELVERIOWeatherPreset.PartlyCloud, MELVERIOWeatherPreset.MostlyCloud,
                MELVERIOWeatherPreset.CloudWind, MELVERIOWeatherPreset.CloudFog },
                "Scattered", "Mostly cloudy", "Windy", "Haze"),
            new WeatherFamily("OVERCAST", "Full cloud cover", EditorIcon.WeatherOvercast,
                new[] { MELVERIOWeatherPreset.FullCloud }, "Overcast"),
            new WeatherFamily("THUNDERSTORM", "Storm clouds", EditorIcon.WeatherThunderstorm,
                new[] { MELVERIOWeatherPreset.ThunderCloud }, "Thunderstorm"),
            new WeatherFamily("RAIN", "Light or heavy rain", EditorIcon.WeatherRain,
                new[] { MELVERIOWeatherPreset.LightRain, MELVERIOWeatherPreset.Rain }, "Light rain", "Heavy rain"),
            new WeatherFamily("FOG", "Dense fog", EditorIcon.WeatherFog,
                new[] { MELVERIOWeatherPreset.Fog }, "Fog"),
            new WeatherFamily("DEFAULT", "Use Tarkov's weather", null,
                new[] { MELVERIOWeatherPreset.Default }, "Default")
        };

        private void BuildWeatherTiles()
        {
            // Lists and the variant sentinel are reset below, so calling this again builds a fresh
            // page instead of appending to stale tiles.
            var content = CreateTabRoot("Weather tiles");
            _worldWeatherContent = content.gameObject;
            CreateText("Weather instructions", content, "PRESETS", 11, FontStyle.Bold, AccentColor, TextAnchor.MiddleLeft, Vector2.zero, new Vector2(700f, 20f));
            CreateText("Weather hint", content, "Select to apply", 11, FontStyle.Normal, MutedTextColor, TextAnchor.MiddleRight, new Vector2(720f, 0f), new Vector2(400f, 20f));
            _weatherTiles.Clear();
            _weatherTileMarks.Clear();
            _weatherVariantButtons.Clear();
            _weatherVariantFamily = -1;

            // Tiles fill a four-column grid, 284 px apart horizontally and 174 px vertically.
            // Index 5 (FOG) lands in column 1, row 1, at x = 284 and y = -34 - 174 = -208. List
            // position in _weatherTiles matches the WeatherFamilies index, which the refresh loop
            // relies on.
            for (var index = 0; index < WeatherFamilies.Length; index++)
            {
                var family = WeatherFamilies[index];
                var card = CreateButton(
                    "Weather tile " + family.Title,
                    content,
                    "",
                    new Vector2((index % 4) * 284f, -34f - (index / 4) * 174f),
                    new Vector2(268f, 160f),
                    SPTVFXUITheme.Header);
                _weatherTiles.Add(card);

                // Families with an icon get a drawn icon. The icon-less entry gets the embedded
                // logo image, tinted with the accent color and registered with the theme.
                if (family.Icon is EditorIcon icon)
                {
                    ConsoleIcon(card.transform, icon, 98f, 12f, 72f, AccentColor);
                }
                else
                {
                    var logoHost = CreateTopRect(
                        "Tarkov logo",
                        card.transform,
                        30f,
                        30f,
                        208f,
                        58f);
                    var logo = logoHost.gameObject.AddComponent<Image>();
                    logo.sprite = WeatherLogo();
                    logo.preserveAspect = true;
                    logo.raycastTarget = false;
                    logo.color = AccentColor;
                    SPTVFXUITheme.Track(logo, AccentColor);
                }

                AddImage(CreateTopRect("Weather divider", card.transform, 14f, 96f, 240f, 1f).gameObject, SPTVFXUITheme.Line);
                CreateText("Weather name", card.transform, family.Title, 16, FontStyle.Bold,
                    TextColor, TextAnchor.MiddleLeft, new Vector2(14f, -102f), new Vector2(244f, 23f));
                CreateText("Weather description", card.transform, family.Description, 10, FontStyle.Normal,
                    MutedTextColor, TextAnchor.MiddleLeft, new Vector2(14f, -134f), new Vector2(244f, 18f));

                var markBackground = CreateTopRect("Selected badge", card.transform, 184f, 8f, 76f, 20f);
                AddImage(markBackground.gameObject, SPTVFXUITheme.Header);
                // Only the text is stored. RefreshWeatherPage reaches the badge background through
                // the text's parent to show or hide the whole badge.
                _weatherTileMarks.Add(CreateText("Selection", markBackground, "SELECTED", 9,
                    FontStyle.Bold, AccentColor, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(76f, 20f)));
                // Clicking a tile selects the family's first preset. Other presets of the family
                // are reached through the variant row.
                card.onClick.AddListener(() => SelectWeatherPreset(family.Presets[0]));
            }

            // Empty container for the variant buttons. RefreshWeatherPage fills it for whichever
            // family is selected.
            _weatherVariants = CreateTopRect("Weather variations", content, 0f, 395f, 1120f, 36f);
            _weatherReadout = CreateText("Weather status", content, "", 11, FontStyle.Normal,
                MutedTextColor, TextAnchor.UpperLeft, new Vector2(0f, -453f), new Vector2(1120f, 44f));
            // Turns off the custom sky atmosphere in config, restores the native atmosphere and
            // refreshes so the readout drops its custom-atmosphere note.
            CreateButton("Use native atmosphere", content, "RESET ATMOSPHERE", new Vector2(822f, -513f), new Vector2(298f, 32f), SPTVFXUITheme.Control).onClick.AddListener(() =>
            {
                MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value = false;
                SPTVFXAtmosphereController.RestoreOverride();
                RefreshWeatherPage();
            });
            CreateText("Fog explanation", content, "Fog varies by map, time and lighting.", 10,
                FontStyle.Normal, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(0f, -511f), new Vector2(800f, 32f));
            // Initial refresh builds the variant row and highlights, since _weatherVariantFamily
            // is -1 at this point.
            RefreshWeatherPage();
        }

        private void SelectWeatherPreset(MELVERIOWeatherPreset preset)
        {
            // Any preset the environment controller treats as native weather collapses to Default,
            // so config never stores a second name for "no override".
            if (MELVERIOEnvironmentController.UsesNativeWeather(preset))
            {
                preset = MELVERIOWeatherPreset.Default;
            }

            // The choice is saved to config even when it cannot be applied yet. The status line
            // below then tells the user it is only selected.
            MELVERIOPlugin.EnvironmentWeatherPreset.Value = preset;
            // Weather application is enabled only for non-native presets. Picking Default
            // therefore switches the override off rather than applying a preset.
            MELVERIOPlugin.EnvironmentApplyWeather.Value = !MELVERIOEnvironmentController.UsesNativeWeather(preset);
            var applied = MELVERIOEnvironmentController.ApplyWeatherPreset(preset);
            _statusText.text = applied
                ? (MELVERIOEnvironmentController.UsesNativeWeather(preset)
                    ? "default Tarkov weather restored"
                    : "weather applied: " + FormatWeatherPresetName(preset).ToLowerInvariant())
                : "weather selected; open a raid or demo to apply";
            RefreshWeatherPage();
        }

        /// <summary>
        /// Config is the source of truth here: the page state is always recomputed from the plugin
        /// settings, not from what was last clicked.
        /// </summary>
        private void RefreshWeatherPage()
        {
            // Returns early if the page has not been built, so selection or reset calls made
            // before BuildWeatherTiles are harmless.
            if (_worldWeatherContent == null || _weatherReadout == null)
            {
                return;
            }

            // When weather application is off, the page shows Default whatever preset is stored.
            var current = MELVERIOPlugin.EnvironmentApplyWeather.Value
                ? MELVERIOPlugin.EnvironmentWeatherPreset.Value : MELVERIOWeatherPreset.Default;
            if (MELVERIOEnvironmentController.UsesNativeWeather(current))
            {
                current = MELVERIOWeatherPreset.Default;
            }
            var selectedFamily = Array.FindIndex(WeatherFamilies, family => Array.IndexOf(family.Presets, current) >= 0);
            if (selectedFamily < 0)
            {
                // A preset that belongs to no family falls back to the last family (DEFAULT)
                // instead of leaving the index at -1.
                selectedFamily = WeatherFamilies.Length - 1;
            }

            for (var index = 0; index < _weatherTiles.Count; index++)
            {
                var image = _weatherTiles[index].GetComponent<Image>();
                image.color = index == selectedFamily ? SPTVFXUITheme.Selected : SPTVFXUITheme.Header;
                _weatherTileMarks[index].transform.parent.gameObject.SetActive(index == selectedFamily);
            }

            // The variant row is rebuilt only when the family changes. Switching between variants
            // of the same family keeps the existing buttons and just recolors them.
            if (_weatherVariantFamily != selectedFamily)
            {
                foreach (var old in _weatherVariantButtons)
                {
                    // Destroy takes effect later in the frame, so the button is hidden first to
                    // stop it showing or taking clicks in the meantime.
                    old.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(old.gameObject);
                }
                _weatherVariantButtons.Clear();
                _weatherVariantFamily = selectedFamily;
                var family = WeatherFamilies[selectedFamily];
                // Buttons are placed 220 px apart. CLOUDY's four variants span 3 * 220 + 208 = 868
                // px of the 1120 px row.
                for (var index = 0; index < family.Presets.Length; index++)
                {
                    // Copied into a local declared inside the loop, so each click handler keeps
                    // its own preset.
                    var variant = family.Presets[index];
                    var button = CreateButton(
                        "Weather variation " + family.Variants[index],
                        _weatherVariants,
                        family.Variants[index].ToUpperInvariant(),
                        new Vector2(index * 220f, 0f),
                        new Vector2(208f, 34f),
                        SPTVFXUITheme.Control);
                    button.onClick.AddListener(() => SelectWeatherPreset(variant));
                    _weatherVariantButtons.Add(button);
                }
            }

            // Relies on _weatherVariantButtons[i] having been built from Presets[i] of the same
            // family. The rebuild above keeps that true.
            for (var index = 0; index < _weatherVariantButtons.Count; index++)
            {
                var image = _weatherVariantButtons[index].GetComponent<Image>();
                image.color = WeatherFamilies[selectedFamily].Presets[index] == current
                    ? SPTVFXUITheme.Selected : SPTVFXUITheme.Control;
            }

            _weatherReadout.text = MELVERIOEnvironmentController.WeatherStatus + (MELVERIOPlugin.EnvironmentApplySkyAtmosphere.Value
                ? "\nCustom atmosphere is active. Reset atmosphere to restore the map's defaults."
                : "");
        }

        private Sprite WeatherLogo()
        {
            // The sprite is built once and cached until ReleaseWeatherLogo clears it.
            if (_weatherLogoSprite != null)
            {
                return _weatherLogoSprite;
            }

            // A missing embedded resource throws instead of returning a null sprite.
            using (var source = typeof(SPTMVMUI).Assembly.GetManifestResourceStream("SPTVFX.Weather.Tarkov.png")
                ?? throw new InvalidDataException("Weather logo is missing."))
            using (var reader = new BinaryReader(source))
            {
                // The 2x2 size is a placeholder: LoadImage resizes the texture to the decoded
                // image.
                _weatherLogoTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Weather Tarkov logo",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // Reads the whole stream into memory. Passing true as the last argument marks the
                // texture non-readable after upload, so its CPU-side pixel copy is dropped.
                if (!ImageConversion.LoadImage(_weatherLogoTexture, reader.ReadBytes((int)source.Length), true))
                {
                    throw new InvalidDataException("Weather logo is invalid.");
                }
            }

            // Covers the full texture, pivots at the center and uses 100 pixels per unit.
            _weatherLogoSprite = Sprite.Create(
                _weatherLogoTexture,
                new Rect(0f, 0f, _weatherLogoTexture.width, _weatherLogoTexture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            return _weatherLogoSprite;
        }

        /// <summary>
        /// Destroys the cached sprite and texture and clears both fields, so the next WeatherLogo
        /// call loads the resource again.
        /// </summary>
        private void ReleaseWeatherLogo()
        {
            if (_weatherLogoSprite != null)
            {
                UnityEngine.Object.Destroy(_weatherLogoSprite);
            }
            if (_weatherLogoTexture != null)
            {
                UnityEngine.Object.Destroy(_weatherLogoTexture);
            }
            _weatherLogoSprite = null;
            _weatherLogoTexture = null;
        }

        /// <summary>
        /// Adds a single full-width button that opens a choice menu anchored to itself, with a
        /// drop-down icon near its right edge.
        /// </summary>
        private void AddChoiceMenu(UiSection card, string label,
            params KeyValuePair<string, Action>[] choices)
        {
            // Declared before assignment so the click lambda can capture it. The lambda reads it
            // only when clicked, after the assignment below has run.
            Button button = null;
            button = card.Buttons(32f, (label, SPTVFXUITheme.Control, () => SPTVFXChoiceMenu.Show(
                button.GetComponent<RectTransform>(), _tmpFont, choices)))[0];
            ConsoleIcon(button.transform, EditorIcon.DropDown, 300f, 6f, 18f, AccentColor);
        }

        /// <summary>
        /// Wraps a camera-filter change so that picking it also turns on preview and rebuilds the
        /// filter controls to show the new value.
        /// </summary>
        private KeyValuePair<string, Action> FilterChoice(string label, Action action)
        {
            return new KeyValuePair<string, Action>(label, () =>
            {
                action();
                CameraFilterConfig.Preview = true;
                RebuildCameraFilterControls();
            });
        }

        /// <summary>
        /// Flat snapshot of camera, environment, gameplay, post-processing and debug settings, one
        /// public field per setting. Colors are split into separate R, G and B floats. VisualsJson
        /// carries the visual settings as a JSON string rather than as fields.
        /// </summary>
        [Serializable]
        private sealed class SPTVFXPreset
        {
            public CameraFilterState CameraFilters;
            public string VisualsJson;

            public float CameraMoveSpeed; public float CameraFastMoveSpeed; public float CameraLookSensitivity;
            public bool CameraHeightMovement; public bool CameraRememberLastPosition; public bool CameraUseSmoothing;
            public float CameraMovementSmoothingAmt; public float CameraRotationSmoothingAmt; public bool CameraUseFovZoom;
            public float CameraDefaultFov; public float CameraMinFov; public float CameraMaxFov;
            public float CameraFovZoomSpeed; public float CameraFastFovZoomSpeed; public bool CameraUseFovSmoothing;
            public float CameraFovSmoothingAmt; public bool CameraResetFovOnDisable; public bool CameraAllowRoll;
            public float CameraRollSpeed; public bool CameraNaturalRoll; public float CameraNaturalRollAmount;

            public bool EnvironmentApplyTime; public int EnvironmentTimeHour; public int EnvironmentTimeMinute;
            public bool EnvironmentApplyWeather; public MELVERIOWeatherPreset EnvironmentWeatherPreset;
            public bool GlobalDisableFallDamage; public bool SmartDisableFallDamage;
            public bool CharacterGodMode; public bool CharacterInfiniteStamina;
            public bool CharacterInfiniteAmmo; public bool CharacterDisableWeaponMalfunctions;
            public bool CharacterUseCustomFov; public float CharacterFov;
            public float EnvironmentTimeScale; public float EnvironmentRaidTimeMultiplier;
            public bool EnvironmentApplySkyAtmosphere;
            public float EnvironmentSkyRayleigh; public float EnvironmentSkyMie; public float EnvironmentSkyBrightness;
            public float EnvironmentSkyScattering; public float EnvironmentSkyContrast; public float EnvironmentSkyDirectionality;
            public float EnvironmentSkyFogginess; public float EnvironmentSkyFogHeightBias; public float EnvironmentSkyDayLengthMinutes;

            public bool PostProcessingOverridePrismFx; public float PostProcessingPrismFxWeight;

            public bool CameraDisableCulling; public bool CameraShowKeyframeWindow;
            public bool CameraHideKeyframeWindowDuringPlayback;
            public bool CameraCinematicFrame; public float CameraCinematicAspectRatio;
            public float CameraCinematicFrameOpacity;
            public float PostProcessingBloomIntensity; public float PostProcessingBloomThreshold;
            public float PostProcessingBloomSoftKnee; public float PostProcessingBloomDiffusion;
            public float PostProcessingBloomAnamorphicRatio; public float PostProcessingBloomClamp;
            public float PostProcessingBloomColorR; public float PostProcessingBloomColorG; public float PostProcessingBloomColorB;
            public bool PostProcessingBloomFastMode; public bool PostProcessingBloomScreenBlend;
            public bool PostProcessingBloomSeparableBlur; public bool PostProcessingBloomStability;
            public int PostProcessingBloomDownsample; public int PostProcessingBloomBlurPasses;
            public bool PostProcessingVignette; public float PostProcessingVignetteIntensity;
            public float PostProcessingVignetteSmoothness; public float PostProcessingVignetteRoundness;
            public bool PostProcessingLensDirt; public float PostProcessingLensDirtIntensity;
            public bool PostProcessingExposure; public float PostProcessingExposureAmount;
            public bool PostProcessingExposureAuto;
            public float PostProcessingExposureLowerLimit; public float PostProcessingExposureUpperLimit;
            public float PostProcessingExposureSpeed;
            public bool PostProcessingNoise; public float PostProcessingNoiseScale; public float PostProcessingNoiseIntensity;
            public bool PostProcessingChromaticAberration; public float PostProcessingChromaticIntensity;
            public float PostProcessingChromaticStart; public float PostProcessingChromaticEnd;
            public bool PostProcessingChromaticBlur; public float PostProcessingChromaticBlurWidth;
            public bool PostProcessingGamma; public float PostProcessingGammaValue;
            public bool PostProcessingSharpen; public float PostProcessingSharpenAmount;
            public bool PostProcessingDepthOfField; public float PostProcessingDofFocusPoint;
            public float PostProcessingDofFocusDistance; public float PostProcessingDofRadius;
            public float PostProcessingDofBokehFactor; public bool PostProcessingDofNearBlur;
            public float PostProcessingDofNearDistance; public bool PostProcessingDofBlurSkybox;
            public bool PostProcessingPrismFog; public bool PostProcessingPrismFogSkybox;
            public float PostProcessingPrismFogIntensity; public float PostProcessingPrismFogStart;
            public float PostProcessingPrismFogDistance; public float PostProcessingPrismFogHeight;
            public float PostProcessingPrismFogColorR; public float PostProcessingPrismFogColorG; public float PostProcessingPrismFogColorB;
            public float PostProcessingPrismFogEndColorR; public float PostProcessingPrismFogEndColorG; public float PostProcessingPrismFogEndColorB;
            public bool PostProcessingAmbientObscurance; public float PostProcessingAoIntensity;
            public float PostProcessingAoMinIntensity; public float PostProcessingAoRadius;
            public float PostProcessingAoBias; public bool PostProcessingAoDownsample;
            public int PostProcessingAoBlurIterations; public float PostProcessingAoLightingContribution;
            public bool PostProcessingMotionBlur; public float PostProcessingMotionBlurShutterAngle;
            public int PostProcessingMotionBlurSamples;
            public bool DebugOverlayEnabled; public bool DebugShowWorldPosition; public bool DebugShowAiCount;
            public bool DebugShowRaidInfo; public bool DebugShowCameraInfo; public bool DebugShowLookTarget;
        }

        /// <summary>Controls vertical flow inside one card.</summary>
        private sealed class UiSection
        {
            /// <summary>
            /// Shared spacing: 8 px between rows and 16 px inset from the card edges.
            /// </summary>
            public const float RowGap = 8f; public const float ContentInset = 16f;
            private const float ToggleHeight = 30f; private const float SliderHeight = 54f; private const float ButtonGap = 10f;
            private readonly SPTMVMUI _ui; private readonly RectTransform _card; private readonly float _width;
            /// <summary>
            /// Y offset of the next row, measured down from the card top. Rows are placed at
            /// -CursorY because they are positioned from the top, and each row method advances it
            /// by its height plus gap.
            /// </summary>
            public float CursorY { get; private set; }
            public RectTransform Card => _card;
            public UiSection(SPTMVMUI ui, RectTransform card, float width, float startY) { _ui = ui; _card = card; _width = width; CursorY = startY; }
            /// <summary>
            /// Advances 38 px, which is the 30 px toggle height plus the 8 px row gap.
            /// </summary>
            public Toggle Toggle(string label, bool initialValue, Action<bool> setValue) { var value = _ui.CreateConfigToggle(_card, label, CursorY, initialValue, setValue); CursorY += 38f; return value; }
            public CanvasGroup Slider(string label, float min, float max, float step, float initialValue, Action<float> setValue, bool integerValue = false) { var value = _ui.CreateConfigSlider(_card, label, CursorY, min, max, step, initialValue, setValue, integerValue); CursorY += SliderHeight + RowGap; return value; }
            /// <summary>
            /// Info lines advance 28 px and value rows (below) 36 px, each including their gap.
            /// </summary>
            public TextMeshProUGUI Info(string text) { var value = _ui.CreateText("Info", _card, text, 11, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(ContentInset, -CursorY), new Vector2(_width - 2f * ContentInset, 20f)); CursorY += 28f; return value; }
            public TextMeshProUGUI Value(string label, string value) { var result = _ui.CreateValueRow(_card, label, value, CursorY); CursorY += 36f; return result; }
            /// <summary>Creates one row of buttons inside the card's content width.</summary>
            public Button[] Buttons(float height, params (string label, Color color, Action action)[] items)
            {
                // Splits the inner width evenly after removing the side insets and the gaps
                // between buttons. For a 400 px card with 3 buttons: (400 - 32 - 20) / 3 = 116 px
                // each, at x = 16, 142 and 268.
                var buttonWidth = (_width - 2f * ContentInset - (items.Length - 1) * ButtonGap) / items.Length;
                var buttons = new Button[items.Length];
                for (var index = 0; index < items.Length; index++)
                {
                    var item = items[index];
                    var x = ContentInset + index * (buttonWidth + ButtonGap);
                    buttons[index] = _ui.CreateButton(item.label + " Btn", _card, item.label,
                        new Vector2(x, -CursorY), new Vector2(buttonWidth, height), item.color);
                    // Null actions are skipped, so a caller can create a button and wire its click
                    // later.
                    if (item.action != null)
                    {
                        // item is a per-iteration local, so each button invokes its own action.
                        buttons[index].onClick.AddListener(() => item.action());
                    }
                }
                CursorY += height + RowGap;
                return buttons;
            }
            /// <summary>Reserves a row for child UI built after this section is created.</summary>
            public float Reserve(float height) { var rowY = CursorY; CursorY += height + RowGap; return rowY; }
        }

        /// <summary>Rhythm: 8 px rows, 16 px content and card padding, 16 px card gaps.</summary>
        private sealed class UiColumn
        {
            /// <summary>
            /// The first row starts 64 px down with a subtitle and 40 px without one, leaving room
            /// for the title block.
            /// </summary>
            private const float CardGap = 16f; private const float CardBottomPad = 16f; private const float FirstRowY = 64f;
            private readonly SPTMVMUI _ui; private readonly Transform _root; private readonly float _left, _width;
            private RectTransform _card; private UiSection _section;
            public float Top { get; private set; }
            public UiColumn(SPTMVMUI ui, Transform root, float left, float width, float startTop = 0f) { _ui = ui; _root = root; _left = left; _width = width; Top = startTop; }
            /// <summary>
            /// Opening a card first closes the previous one, so cards stack without overlap. Each
            /// card starts 100 px tall and is resized when closed.
            /// </summary>
            public UiSection Card(string title, string subtitle = "") { Close(); _card = _ui.CreateCard(_root, title, subtitle, _left, Top, _width, 100f); _section = new UiSection(_ui, _card, _width, string.IsNullOrEmpty(subtitle) ? FirstRowY - 24f : FirstRowY); return _section; }
            /// <summary>
            /// Shrinks or grows the card to fit its rows. The trailing 8 px row gap is removed and
            /// 16 px bottom padding added, so CursorY 200 gives height 208 and moves Top down 224.
            /// Callers must call Close after their last card, or that card keeps its 100 px height
            /// and Top does not advance.
            /// </summary>
            public void Close() { if (_card == null) return; var height = _section.CursorY - 8f + CardBottomPad; ResizeTopRectHeight(_card, height); Top += height + CardGap; _card = null; _section = null; }
        }

        /// <summary>
        /// One weather tile: a title, a short description, an optional icon, and parallel arrays
        /// where Variants[i] is the button label for Presets[i].
        /// </summary>
        private sealed class WeatherFamily
        {
            internal string Title;
            internal string Description;
            /// <summary>
            /// Null means the tile shows the embedded logo instead of an icon.
            /// </summary>
            internal EditorIcon? Icon;
            internal MELVERIOWeatherPreset[] Presets;
            internal string[] Variants;

            internal WeatherFamily(string title, string description, EditorIcon? icon,
                MELVERIOWeatherPreset[] presets, params string[] variants)
            {
                Title = title;
                Description = description;
                Icon = icon;
                Presets = presets;
                Variants = variants;
            }
        }
    }
}
