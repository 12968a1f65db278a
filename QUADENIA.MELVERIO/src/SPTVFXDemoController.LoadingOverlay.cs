/*
 * Builds and drives a full-screen loading overlay for demo replays, a recording/saving badge, the
 * map-tools toolbar, and the component's teardown handlers. The overlay is built once and left
 * inactive. ShowDemoLoading activates it, reshuffles backgrounds when the map key changes, and
 * sets the stage text and progress bar. UpdateDemoLoadingOverlay refreshes the elapsed-time text
 * and advances the slideshow, and HideDemoLoading deactivates the overlay and forgets the picked
 * map. The slideshow stacks two images: the bottom one holds the current slide while the top one
 * fades in the next, then both shift one slot along the shuffled playlist. UpdateRecordingHud
 * shows, pulses and relabels the badge from the recording and saving flags.
 */
#nullable disable
namespace QUADENIA.MELVERIO
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using JetBrains.Annotations;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Picks candidates in three tiers: entries whose key matches the map, then entries keyed
        /// "Default", then every entry. Each tier skips null entries and entries without a sprite,
        /// and a later tier runs only when the earlier one found nothing.
        /// </summary>
        private void PickDemoLoadingBackground(string map)
        {
            if (_demoLoadingBackgroundImage == null)
                return;
            string mapKey = DemoLoadingMapKey(map);
            List<DemoLoadingBackground> candidates = _demoLoadingBackgrounds
                .Where(bg => bg != null && bg.Sprite != null && string.Equals(bg.MapKey, mapKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0)
                candidates = _demoLoadingBackgrounds
                    .Where(bg => bg != null && bg.Sprite != null && string.Equals(bg.MapKey, "Default", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            if (candidates.Count == 0)
                candidates = _demoLoadingBackgrounds
                    .Where(bg => bg != null && bg.Sprite != null)
                    .ToList();

            // Ordering by a random key shuffles the list, since OrderBy draws one key per element.
            // A sprite listed in several entries appears that many times.
            _demoLoadingPlaylist = candidates
                .Select(bg => bg.Sprite)
                .OrderBy(_ => UnityEngine.Random.value)
                .ToList();
            // Resetting the index and timer lets a new playlist start at slot 0 with a full hold
            // period.
            _demoLoadingSlideIndex = 0;
            _demoLoadingSlideTimer = 0f;
            // With no sprites both slide images are hidden, leaving only the dark backdrop.
            if (_demoLoadingPlaylist.Count == 0)
            {
                _demoLoadingBackgroundImage.enabled = false;
                if (_demoLoadingBackgroundTopImage != null)
                    _demoLoadingBackgroundTopImage.enabled = false;
                return;
            }

            AssignDemoSlide(_demoLoadingBackgroundImage, _demoLoadingBackgroundFitter, _demoLoadingPlaylist[0]);
            _demoLoadingBackgroundImage.color = Color.white;
            // With a single sprite the top image reuses slot 0 and stays transparent. The
            // slideshow update does nothing for fewer than two slides, so no fade ever runs.
            int nextIndex = _demoLoadingPlaylist.Count > 1 ? 1 : 0;
            AssignDemoSlide(_demoLoadingBackgroundTopImage, _demoLoadingBackgroundTopFitter, _demoLoadingPlaylist[nextIndex]);
            if (_demoLoadingBackgroundTopImage != null)
                _demoLoadingBackgroundTopImage.color = new Color(1f, 1f, 1f, 0f);
            DemoLog("[SPTVFX] Demo loading slideshow started with " + _demoLoadingPlaylist.Count + " backgrounds.");
        }

        /// <summary>
        /// Does nothing when the image or sprite is null, which leaves the previous sprite in
        /// place. The aspect ratio comes from the whole texture, not the sprite rect. For example,
        /// a 1920×1080 texture gives about 1.778, which the envelope fitter uses to cover the
        /// backdrop.
        /// </summary>
        private static void AssignDemoSlide(Image image, AspectRatioFitter fitter, Sprite sprite)
        {
            if (image == null || sprite == null)
                return;
            image.sprite = sprite;
            image.enabled = true;
            if (fitter != null && sprite.texture != null)
                fitter.aspectRatio = (float)sprite.texture.width / sprite.texture.height;
        }

        /// <summary>
        /// Each slide holds for 4.5 s and then crossfades for 2 s, so a cycle takes 6.5 s. Each
        /// call adds at most 0.1 s, so one long frame cannot skip a whole fade.
        /// </summary>
        private void UpdateDemoLoadingSlideshow(float dt)
        {
            if (_demoLoadingPlaylist == null || _demoLoadingPlaylist.Count < 2
                || _demoLoadingBackgroundImage == null || _demoLoadingBackgroundTopImage == null)
                return;

            _demoLoadingSlideTimer += Mathf.Min(dt, 0.1f);
            if (_demoLoadingSlideTimer < 4.5f)
            {
                // During the hold the top image stays fully transparent, so only the bottom slide
                // shows.
                _demoLoadingBackgroundTopImage.color = new Color(1f, 1f, 1f, 0f);
                return;
            }

            // For example, a timer of 5.5 gives fade 0.5 and a smoothstepped alpha of 0.5. A timer
            // of 6.5 gives fade 1, which triggers the swap.
            float fade = Mathf.Clamp01((_demoLoadingSlideTimer - 4.5f) / 2f);
            _demoLoadingBackgroundTopImage.color = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, fade));
            // The bottom image takes the slide that just finished fading in, so the swap shows no
            // jump. The top image is then loaded with the following slide at alpha 0. With three
            // slides, index 2 advances to 0 and the next slide is 1.
            if (fade >= 1f)
            {
                _demoLoadingSlideIndex = (_demoLoadingSlideIndex + 1) % _demoLoadingPlaylist.Count;
                AssignDemoSlide(_demoLoadingBackgroundImage, _demoLoadingBackgroundFitter, _demoLoadingPlaylist[_demoLoadingSlideIndex]);
                _demoLoadingBackgroundImage.color = Color.white;
                int nextIndex = (_demoLoadingSlideIndex + 1) % _demoLoadingPlaylist.Count;
                AssignDemoSlide(_demoLoadingBackgroundTopImage, _demoLoadingBackgroundTopFitter, _demoLoadingPlaylist[nextIndex]);
                _demoLoadingBackgroundTopImage.color = new Color(1f, 1f, 1f, 0f);
                // The timer resets to zero instead of carrying over the overshoot, so every hold
                // starts fresh.
                _demoLoadingSlideTimer = 0f;
            }
        }

        /// <summary>
        /// Children are created in draw order, with later siblings drawn on top: backdrop, bottom
        /// slide, top slide, scrim, info text, progress track.
        /// </summary>
        private void BuildDemoLoadingOverlay()
        {
            _demoLoadingObject = new GameObject("SPTVFX Dedicated Demo Loading", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
            _demoLoadingObject.transform.SetParent(transform, false);
            Canvas canvas = _demoLoadingObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest Canvas sorting order, so this overlay draws above the recording
            // badge at 32764.
            canvas.sortingOrder = 32767;
            CanvasScaler scaler = _demoLoadingObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Expand keeps the whole 1920×1080 reference area visible and grows the canvas on
            // screens with other aspect ratios.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            CanvasGroup group = _demoLoadingObject.GetComponent<CanvasGroup>();
            // The group blocks raycasts, so while the overlay is active its graphics catch clicks
            // before anything beneath them.
            group.blocksRaycasts = true;
            group.interactable = true;

            RectTransform backdrop = Rect("Backdrop", _demoLoadingObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(backdrop, new Color(0.008f, 0.011f, 0.01f, 1f), true);

            RectTransform background = Rect("Background Image", backdrop, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _demoLoadingBackgroundImage = Image(background, Color.white, false);
            // Slide images are not raycast targets and stay hidden until the picker assigns a
            // sprite.
            _demoLoadingBackgroundImage.raycastTarget = false;
            _demoLoadingBackgroundImage.enabled = false;
            _demoLoadingBackgroundImage.preserveAspect = true;
            _demoLoadingBackgroundFitter = background.gameObject.AddComponent<AspectRatioFitter>();
            // EnvelopeParent makes the image cover the whole backdrop and crop what overflows,
            // using the ratio AssignDemoSlide writes.
            _demoLoadingBackgroundFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;

            RectTransform backgroundTop = Rect("Background Image Top", backdrop, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            _demoLoadingBackgroundTopImage = Image(backgroundTop, new Color(1f, 1f, 1f, 0f), false);
            _demoLoadingBackgroundTopImage.raycastTarget = false;
            _demoLoadingBackgroundTopImage.enabled = false;
            _demoLoadingBackgroundTopImage.preserveAspect = true;
            _demoLoadingBackgroundTopFitter = backgroundTop.gameObject.AddComponent<AspectRatioFitter>();
            _demoLoadingBackgroundTopFitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;

            // Runs only after both slide images and their fitters exist.
            LoadDemoLoadingBackgrounds();

            Image scrim = Image(Rect("Bottom Scrim", backdrop, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 380f), new Vector2(0f, 190f)),
                Color.white, false);
            scrim.sprite = BuildBottomScrimSprite();
            scrim.type = UnityEngine.UI.Image.Type.Simple;

            RectTransform info = Rect("Loading Info", backdrop, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, Vector2.zero);
            // These offsets inset the info area 72 units from each side and span it from 54 to 272
            // units above the bottom edge, a height of 218.
            info.offsetMin = new Vector2(72f, 54f);
            info.offsetMax = new Vector2(-72f, 272f);
            Text("Brand", info, "SPTVFX  /  DEMO REPLAY", 12, FontStyle.Bold, new Color(0.72f, 0.72f, 0.72f, 1f), 0f, 0f, 1776f, 22f);
            _demoLoadingStage = Text("Stage", info, "PREPARING DEMO", 40, FontStyle.Bold, Color.white, 0f, 26f, 1776f, 58f);
            _demoLoadingDetail = Text("Detail", info, string.Empty, 13, FontStyle.Bold, new Color(0.72f, 0.72f, 0.72f, 1f), 0f, 98f, 1776f, 68f);
            string hints = $"[{MELVERIOPlugin.ToggleDemoEditor.Value}] timeline   •   [{MELVERIOPlugin.ToggleOverlay.Value}] toolkit   •   [RMB] camera   •   [{MELVERIOPlugin.PausePlayback.Value}] play / pause";
            Text("Hints", info, hints, 11, FontStyle.Bold, new Color(0.5f, 0.54f, 0.56f, 1f), 0f, 196f, 1776f, 22f);
            // Labels are created 1776 units wide, which is 1920 minus two 72-unit insets. This
            // loop re-anchors each label to stretch across the info area's actual width while
            // keeping its own height and vertical position.
            foreach (TextMeshProUGUI label in info.GetComponentsInChildren<TextMeshProUGUI>())
            {
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMax = Vector2.one;
                labelRect.sizeDelta = new Vector2(0f, labelRect.sizeDelta.y);
                labelRect.anchoredPosition = new Vector2(0f, labelRect.anchoredPosition.y);
            }

            // A thin track runs along the bottom edge. Its fill starts with zero width, and
            // ShowDemoLoading sets how far it reaches.
            RectTransform progressTrack = Rect("Progress Track", backdrop, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 4f), new Vector2(0f, 2f));
            Image(progressTrack, new Color(1f, 1f, 1f, 0.12f), false);
            RectTransform progress = Rect("Progress", progressTrack, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero);
            _demoLoadingProgress = Image(progress, new Color(0.92f, 0.93f, 0.93f, 0.96f), false);

            // The fixed-color component goes on every Graphic, inactive ones included.
            foreach (Graphic graphic in _demoLoadingObject.GetComponentsInChildren<Graphic>(true))
                graphic.gameObject.AddComponent<SPTVFXFixedColor>();
            // The overlay starts hidden, and ShowDemoLoading is what activates it.
            _demoLoadingObject.SetActive(false);
        }

        /// <summary>
        /// Only the first call after the overlay was inactive stamps the start time, so the elapsed
        /// counter runs across stage changes. A null or empty map keeps the current slideshow. A
        /// map whose key matches the last pick does not reshuffle.
        /// </summary>
        private void ShowDemoLoading(string stage, string detail, float progress, string map)
        {
            if (_demoLoadingObject == null)
                return;
            if (!_demoLoadingObject.activeSelf)
            {
                _demoLoadingStarted = Time.realtimeSinceStartup;
                _demoLoadingObject.SetActive(true);
            }
            if (!string.IsNullOrEmpty(map))
            {
                string mapKey = DemoLoadingMapKey(map);
                if (!string.Equals(mapKey, _demoLoadingPickedMapKey, StringComparison.OrdinalIgnoreCase))
                {
                    PickDemoLoadingBackground(map);
                    // The key is stored after picking, and HideDemoLoading clears it.
                    _demoLoadingPickedMapKey = mapKey;
                }
            }
            _demoLoadingBaseDetail = detail ?? string.Empty;
            if (_demoLoadingStage != null)
                _demoLoadingStage.text = stage ?? "LOADING DEMO";
            if (_demoLoadingProgress != null)
            {
                RectTransform bar = _demoLoadingProgress.rectTransform;
                // The clamped progress becomes the fill's right anchor, so 0.35 fills 35% of the
                // track. Zeroing the offsets makes the bar's edges follow its anchors exactly.
                bar.anchorMax = new Vector2(Mathf.Clamp01(progress), 1f);
                bar.offsetMin = bar.offsetMax = Vector2.zero;
            }
            // Refreshing here puts the elapsed time in the detail text on this same call.
            UpdateDemoLoadingOverlay();
        }

        /// <summary>
        /// Does nothing while the overlay is inactive. It uses real time, so the counter ignores
        /// timeScale.
        /// </summary>
        private void UpdateDemoLoadingOverlay()
        {
            if (_demoLoadingObject == null || !_demoLoadingObject.activeSelf || _demoLoadingDetail == null)
                return;
            // Clamped at zero so the elapsed time never shows as negative.
            float elapsed = Mathf.Max(0f, Time.realtimeSinceStartup - _demoLoadingStarted);
            _demoLoadingDetail.text = _demoLoadingBaseDetail + "   •   " + FormatTime(elapsed);
            // Unscaled delta keeps slides advancing when the game is paused. The slideshow moves
            // only as often as this method is called.
            UpdateDemoLoadingSlideshow(Time.unscaledDeltaTime);
        }

        private void HideDemoLoading()
        {
            if (_demoLoadingObject != null)
                _demoLoadingObject.SetActive(false);
            // Clearing the key makes the next ShowDemoLoading reshuffle, even for the same map.
            _demoLoadingPickedMapKey = null;
        }

        /// <summary>
        /// The badge has no GraphicRaycaster, and its group neither blocks raycasts nor is
        /// interactable, so it never takes input. Its sorting order sits just below the loading
        /// overlay's.
        /// </summary>
        private void BuildRecordingHud()
        {
            _recordingHudObject = new GameObject("SPTVFX Demo Recording HUD", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(CanvasGroup));
            _recordingHudObject.transform.SetParent(transform, false);
            Canvas canvas = _recordingHudObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32764;
            CanvasScaler scaler = _recordingHudObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            _recordingHudGroup = _recordingHudObject.GetComponent<CanvasGroup>();
            _recordingHudGroup.blocksRaycasts = false;
            _recordingHudGroup.interactable = false;

            // Anchored to the screen's top-right corner.
            RectTransform badge = Rect("Recording Badge", _recordingHudObject.transform, Vector2.one, Vector2.one, new Vector2(470f, 52f), new Vector2(-253f, -42f));
            Image(badge, new Color(0.025f, 0.018f, 0.018f, 0.94f), false);
            RectTransform stripe = Rect("Recording Stripe", badge, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(4f, 0f), new Vector2(2f, 0f));
            _recordingHudStripe = Image(stripe, new Color(0.95f, 0.16f, 0.12f, 1f), false);
            _recordingHudText = Text("Recording Text", badge, string.Empty, 11, FontStyle.Bold, new Color(1f, 0.9f, 0.88f, 1f), 18f, 8f, 438f, 36f);
            _recordingHudText.alignment = TextAlignmentOptions.MidlineLeft;
            _recordingHudObject.SetActive(false);
        }

        private void UpdateRecordingHud()
        {
            if (_recordingHudObject == null)
                return;
            // && binds tighter than ||. A save counts when it is a non-silent foreground save, or
            // when a buffer save is running.
            bool saving = _saveInProgress && !_saveIsSilentAutosave || _bufferSaveInProgress;
            if (!_recording && !saving)
            {
                if (_recordingHudObject.activeSelf)
                    _recordingHudObject.SetActive(false);
                return;
            }
            if (!_recordingHudObject.activeSelf)
                _recordingHudObject.SetActive(true);

            // sin·0.5+0.5 maps to the range 0–1. While recording, alpha pulses between 0.72 and
            // 1.0; while saving, it pulses more widely, between 0.3 and 1.0, and more slowly.
            _recordingHudGroup.alpha = _recording
                ? 0.72f + (Mathf.Sin(Time.unscaledTime * 2.4f) * 0.5f + 0.5f) * 0.28f
                : 0.3f + (Mathf.Sin(Time.unscaledTime * 1.5f) * 0.5f + 0.5f) * 0.7f;
            // The text is rebuilt at most four times a second, while alpha still animates every
            // frame.
            if (Time.unscaledTime < _nextRecordingHudTextRefresh)
                return;
            _nextRecordingHudTextRefresh = Time.unscaledTime + 0.25f;

            // Falls back to "demo" when there is no project or its name is blank.
            string name = string.IsNullOrWhiteSpace(_project?.ProjectName) ? "demo" : _project.ProjectName;
            // A buffer save with no recording running gets a fixed two-line message.
            if (!_recording && _bufferSaveInProgress)
            {
                _recordingHudText.text = "SAVING REPLAY CLIP\nWriting recent raid history to disk...";
                return;
            }

            if (_recording)
            {
                // Replay-buffer capture uses the theme accent stripe instead of the recording red.
                if (_bufferRecording)
                {
                    if (_recordingHudStripe != null)
                        _recordingHudStripe.color = SPTVFXUITheme.Accent;
                    // The buffer shows held seconds (from the first retained frame) up to its capacity. For
                    // example, with a 30-second capacity and 12.34 seconds held it reads "12.3 / 30 sec".
                    _recordingHudText.text = "REPLAY BUFFER  " + Math.Min(ReplayBufferSeconds, _project.Duration - (_project.Frames.Count > 0 ? _project.Frames[0].Time : 0f)).ToString("0.0")
                        + " / " + ReplayBufferSeconds.ToString("0.#") + " sec\n"
                        + (_bufferSaveInProgress
                            ? "Saving clip; capture continues"
                            : MELVERIOPlugin.SaveReplayBuffer.Value + "  SAVE REPLAY");
                    return;
                }

                if (_recordingHudStripe != null)
                    _recordingHudStripe.color = new Color(0.95f, 0.16f, 0.12f, 1f);
                // Grenade count falls back to zero when the project or its list is null.
                int grenades = _project?.Grenades?.Count ?? 0;
                _recordingHudText.text = "● RECORDING  " + name + ".raid\n" + FormatTime(_project?.Duration ?? 0f)
                    + "  •  grenades " + grenades + "  •  muzzle " + _recordedMuzzleFlashCount
                    + "  •  " + MELVERIOPlugin.StopDemoRecording.Value + " STOP + SAVE";
                return;
            }

            // The only case left is a non-silent foreground save, which gets a green stripe.
            if (_recordingHudStripe != null)
                _recordingHudStripe.color = new Color(0.16f, 0.85f, 0.22f, 1f);
            _recordingHudText.text = "● SAVING  " + name + ".raid\n" + FormatTime(_project?.Duration ?? 0f)
                + "  •  writing demo to disk / gameplay stays active...";
        }

        /// <summary>
        /// Cancels pending workspace-switch and exit waits, closes editor UI, and returns the game
        /// to its normal input and environment. A project with more than one frame stays Loaded,
        /// and one with zero or one frame, or none at all, resets to None. An active recording is
        /// ended with a reason string.
        /// </summary>
        [UsedImplicitly]
        private void OnDisable()
        {
            _workspaceSwitchCancellation?.Cancel();
            _dedicatedExitCompletion?.TrySetCanceled();
            CloseModelImporter();
            SetWindowVisible(false);
            RestoreGameInput();
            StopPlayback(false);
            RestorePlaybackEnvironment();
            CleanupReplayWorld();
            _dedicatedSessionStarted = false;
            _demoState = _project?.Frames == null || _project.Frames.Count <= 1
                ? DemoModeState.None
                : DemoModeState.Loaded;
            if (_recording)
                EndRecording("recording interrupted");
            ReleaseReplayMemoryPolicy();
        }

        [UsedImplicitly]
        private void OnDestroy()
        {
            _workspaceSwitchCancellation?.Cancel();
            _dedicatedExitCompletion?.TrySetCanceled();
            // The buffer is stopped before any recording storage is released.
            if (_bufferRecording)
                StopReplayBuffer();
            ReleaseRecordingStorage(_failedBufferClip);
            _failedBufferClip = null;
            CloseModelImporter();
            CloseActorAnimator(false);
            _recording = false;
            RestoreActorAnimationCulling();
            ReleaseRecordingStorage(_project);
            // willRenderCanvases is a static event, so without this the handler would stay
            // subscribed after destruction.
            Canvas.willRenderCanvases -= ProjectBonePickDots;
            // Cleared only when this component is the registered instance, so another registered
            // instance is left in place.
            if (_instance == this)
                _instance = null;
            RestorePlaybackEnvironment();
            CleanupReplayWorld();
            RestoreGameInput();
            // Each UI root built by the controller is destroyed only if it exists.
            if (_canvasObject != null)
                Destroy(_canvasObject);
            ReleaseWorkspaceBrand();
            ReleaseReplayMemoryPolicy();
            if (_recordingHudObject != null)
                Destroy(_recordingHudObject);
            if (_eventSystemObject != null)
                Destroy(_eventSystemObject);
            if (_editorNotificationObject != null)
                Destroy(_editorNotificationObject);
            EditorIconAtlas.Release();
        }

        private void BuildWindow()
        {
            BuildCinematicWorkspace();
        }

        /// <summary>
        /// Needs _canvasObject to be built first. The toolbar is anchored bottom-centre and raised
        /// _workspaceTimelineHeight + 56 units, keeping it above the timeline. Buttons sit in one
        /// row with 6-unit gaps: Move at x 12, width 94, puts Rotate at 112, and the last button
        /// ends at 868, leaving a 12-unit margin in the 880-wide panel.
        /// </summary>
        private void BuildWorldEditorToolbar()
        {
            _worldEditorToolbar = Rect("Map tools", _canvasObject.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(880f, 96f), new Vector2(-138f, _workspaceTimelineHeight + 56f));
            Image(_worldEditorToolbar, EditorPanel, true);
            RectTransform header = BuildWorkspaceWindowHeader(_worldEditorToolbar, "MAP TOOLS",
                () => CloseWorkspacePanel(_worldEditorToolbar), 722f);
            _worldEditorSelectionLabel = Text("Selection", header, "", 10, FontStyle.Normal, Muted, 160f, 6f, 410f, 30f);
            _worldEditorSelectionLabel.enableWordWrapping = false;
            _worldEditorSelectionLabel.alignment = TextAlignmentOptions.MidlineLeft;
            _worldEditorSelectionLabel.overflowMode = TextOverflowModes.Ellipsis;
            _worldEditorSelectionLabel.raycastTarget = false;
            BuildRotationSnap(header, 574f, 6f);

            IconButton(_worldEditorToolbar, EditorIcon.Move, "Move", 12f, 56f, 94f, 28f,
                () => SPTVFXWorldEditorController.SetGizmoMode(SPTVFXWorldGizmoMode.Move), "Move (W). Alt-drag duplicates.", false);
            IconButton(_worldEditorToolbar, EditorIcon.Rotate, "Rotate", 112f, 56f, 100f, 28f,
                () => SPTVFXWorldEditorController.SetGizmoMode(SPTVFXWorldGizmoMode.Rotate), "Rotate (E)", false);
            IconButton(_worldEditorToolbar, EditorIcon.Scale, "Scale", 218f, 56f, 94f, 28f,
                () => SPTVFXWorldEditorController.SetGizmoMode(SPTVFXWorldGizmoMode.Scale), "Scale (R). Center handle scales all axes.", false);
            // The space button's label is kept, starting as "Local".
            _workspaceSpaceLabel = Button(_worldEditorToolbar, "Local", 318f, 56f, 86f, 28f,
                SPTVFXWorldEditorController.ToggleGizmoSpace, false, true).GetComponentInChildren<TextMeshProUGUI>();
            IconButton(_worldEditorToolbar, EditorIcon.Add, "Add", 410f, 56f, 84f, 28f,
                OpenWorkspaceAddMenu, "Add an object or light at the camera center", false);
            Button(_worldEditorToolbar, "Deselect", 500f, 56f, 86f, 28f,
                SPTVFXWorldEditorController.ClearSelection, false, true);
            // The key button's label reference is kept as well.
            _worldEditorKeyButtonLabel = IconButton(_worldEditorToolbar, EditorIcon.Key, "Key object", 592f, 56f, 132f, 28f,
                AddSelectedWorldObjectKey, "Key selected object at the playhead", false).GetComponentInChildren<TextMeshProUGUI>();
            Button(_worldEditorToolbar, "Finish editing", 730f, 56f, 138f, 28f,
                () => SPTVFXWorldEditorController.SetEditMode(false), false, true);
            // The toolbar is built hidden.
            _worldEditorToolbar.gameObject.SetActive(false);
        }
    }
}
