/*
 * Builds the lazily created pages of an in-game overlay and keeps its raid tools, actor list and
 * demo library controls in sync with game state. Each Ensure method runs once and caches its root
 * object. The controls it builds are columns of cards that either write plugin config entries
 * directly or call static controllers, and status messages appear in the shared status text.
 * RefreshRaidToolsUi is the shared refresh entry point: it updates only the pages that are
 * visible, clamps the hotspot selection and shows or hides the extract button. Actor rows are
 * destroyed and rebuilt after each action, so their labels and enabled states always reflect the
 * latest controller state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EFT;
using BepInEx.Configuration;
using Comfort.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Slider = UnityEngine.UI.Slider;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the Character page on first use; later calls return at once because the cached
        /// root is already set.
        /// </summary>
        private void EnsureCharacterContent()
        {
            // The non-null root is the only marker that the page was built, so clearing
            // _characterContent would make the next call rebuild the whole page.
            if (_characterContent != null)
                return;

            GameObject contentObject;
            RectTransform content = CreateScrollableCameraTabRoot("Character Content", 316f, out contentObject);
            _characterContent = contentObject;

            // Width of each of the two columns; the right column starts at 572, which is this
            // width plus a 24 px gutter.
            const float two = 548f;

            UiColumn playerColumn = new UiColumn(this, content, 0f, two);
            UiColumn viewColumn = new UiColumn(this, content, 572f, two);

                UiSection playerSection = playerColumn.Card("Player Settings");
            {
                // Each toggle starts from the current config value and writes straight back to it,
                // so a change takes effect wherever that entry is read, with no separate apply
                // step.
                playerSection.Toggle("god mode", MELVERIOPlugin.CharacterGodMode.Value, value =>
                {
                    MELVERIOPlugin.CharacterGodMode.Value = value;
                });
                playerSection.Toggle("infinite stamina", MELVERIOPlugin.CharacterInfiniteStamina.Value, value =>
                {
                    MELVERIOPlugin.CharacterInfiniteStamina.Value = value;
                });
                playerSection.Toggle("infinite ammo", MELVERIOPlugin.CharacterInfiniteAmmo.Value, value =>
                {
                    MELVERIOPlugin.CharacterInfiniteAmmo.Value = value;
                });
                playerSection.Toggle("no malfunction / overheat", MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value, value =>
                {
                    MELVERIOPlugin.CharacterDisableWeaponMalfunctions.Value = value;
                });
                playerSection.Toggle("global fall damage disable", MELVERIOPlugin.GlobalDisableFallDamage.Value, value =>
                {
                    MELVERIOPlugin.GlobalDisableFallDamage.Value = value;
                });
                playerSection.Toggle("smart fall damage prevention", MELVERIOPlugin.SmartDisableFallDamage.Value, value =>
                {
                    MELVERIOPlugin.SmartDisableFallDamage.Value = value;
                });
            }

                UiSection viewSection = viewColumn.Card("Perspective");
            {
                // The toggle is kept so its change event can also enable or disable the FOV slider
                // below.
                Toggle povFOVToggle = viewSection.Toggle("first-person fov", MELVERIOPlugin.CharacterUseCustomFov.Value, value =>
                {
                    MELVERIOPlugin.CharacterUseCustomFov.Value = value;
                });
                // The slider range is 1 to 120 in steps of 0.1, and its value is written to the
                // config entry on every change.
                CanvasGroup povFov = viewSection.Slider("pov field of view", 1f, 120f, .1f, MELVERIOPlugin.CharacterFov.Value, value =>
                {
                    MELVERIOPlugin.CharacterFov.Value = value;
                });
                // This second listener runs alongside the one that writes the config, so the
                // slider's interactive state follows the toggle while the user is on the page.
                povFOVToggle.onValueChanged.AddListener(value =>
                {
                    SetControlState(value, povFov);
                });
                // Syncs the slider's state once at build time, because the listener only fires on
                // later changes. Without this call, a disabled custom FOV would still leave the
                // slider usable.
                SetControlState(MELVERIOPlugin.CharacterUseCustomFov.Value, povFov);
            }

            FinishColumns(content, playerColumn, viewColumn);
        }

        /// <summary>
        /// Builds the Director Effects page once, inside a scrolling root, with effect triggers on
        /// the left and vision, shake and shortcut cards on the right.
        /// </summary>
        private void EnsureDirectorEffectsContent()
        {
            if (_directorEffectsContent != null)
                return;

            GameObject contentObject;
            RectTransform content = CreateScrollableCameraTabRoot("Director Effects", 560f, out contentObject);
            _directorEffectsContent = contentObject;

            const float two = 548f;
            UiColumn left = new UiColumn(this, content, 0f, two);
            UiColumn right = new UiColumn(this, content, two + 24f, two);

            UiSection damageSection = left.Card("Damage effects");
            // The change callback does nothing; the buttons below pass this slider group to
            // TriggerFxWithSlider when clicked, so the strength is taken at click time. The
            // default strength is 3.5.
            CanvasGroup dirFlashStrengthSlider = damageSection.Slider("flash strength", 0f, 10f, 0.1f, 3.5f, _ => { }, false);
            // Buttons returns the buttons in the order the tuples are given, so index 0 is BLOOD
            // HIT, 1 is ARTERIAL BLEED and 2 is FLASH POP for the tooltips below. The two blood
            // buttons call the same trigger and differ only in the final flag.
            Button[] hitButtons = damageSection.Buttons(36f,
                ("BLOOD HIT", new Color(0.16f, 0.045f, 0.04f, 1f), () => TriggerFxWithSlider(SPTVFXDirectorFxController.TriggerBloodHit, dirFlashStrengthSlider, false)),
                ("ARTERIAL BLEED", new Color(0.24f, 0.045f, 0.035f, 1f), () => TriggerFxWithSlider(SPTVFXDirectorFxController.TriggerBloodHit, dirFlashStrengthSlider, true)),
                ("FLASH POP", new Color(0.12f, 0.13f, 0.1f, 1f), () => TriggerFxWithSlider(SPTVFXDirectorFxController.TriggerFlash, dirFlashStrengthSlider, false)));
            AttachTooltip(hitButtons[0].gameObject, "Triggers EFT's native blood-on-screen hit effect from the active camera direction.");
            AttachTooltip(hitButtons[1].gameObject, "Triggers the heavier bleeding variant of EFT's native blood-on-screen effect.");
            AttachTooltip(hitButtons[2].gameObject, "Triggers EFT's native flashbang screen effect at the configured strength.");

            UiSection visorSection = left.Card("Visor");
            // Unlike the other sliders here, visor intensity is applied live on every change
            // rather than read when a button is clicked.
            CanvasGroup dirVisorIntensitySlider = visorSection.Slider("visor intensity", 0f, 1f, 0.01f, 0.65f, value => SPTVFXDirectorFxController.SetVisorIntensity(value), false);
            // Steps of 1 keep the scratch count whole, from 1 to 12. SCRATCH still rounds the
            // float with Mathf.RoundToInt before passing it on as an int.
            CanvasGroup dirScratchCountSlider = visorSection.Slider("scratch count", 1f, 12f, 1f, 4f, _ => { }, true);
            Button[] visorButtons = visorSection.Buttons(36f,
                ("SCRATCH", SPTVFXUITheme.Control, () => TriggerFxWithSlider(count => SPTVFXDirectorFxController.ScratchVisor(Mathf.RoundToInt(count)), dirScratchCountSlider, false)),
                ("BREAK", new Color(0.20f, 0.065f, 0.055f, 1f), () => TriggerFxWithSlider(SPTVFXDirectorFxController.BreakVisor, dirScratchCountSlider, false)),
                ("CLEAR", SPTVFXUITheme.Control, () => TriggerFxWithSlider(SPTVFXDirectorFxController.ClearVisor, dirScratchCountSlider, false)));
            AttachTooltip(dirVisorIntensitySlider.gameObject, "Controls EFT's native visor overlay intensity if a VisorEffect exists in the current scene.");
            AttachTooltip(visorButtons[0].gameObject, "Adds random visor scratches using EFT's native visor effect.");
            AttachTooltip(visorButtons[1].gameObject, "Applies a broken-visor style effect for impact shots.");
            AttachTooltip(visorButtons[2].gameObject, "Clears the native visor overlay.");

            UiSection tranSection = left.Card("Render passes");
            // Each button switches the demo controller to one render pass; NORMAL is the one that
            // restores full rendering.
            Button[] renderPassButtons = tranSection.Buttons(36f,
                ("NORMAL", SPTVFXUITheme.Control, () => SPTVFXDemoController.SetRenderPass(SPTVFXDemoController.DemoRenderPass.Normal)),
                ("PLAYERS ONLY", new Color(0.04f, 0.16f, 0.05f, 1f), () => SPTVFXDemoController.SetRenderPass(SPTVFXDemoController.DemoRenderPass.PlayersOnly)),
                ("WORLD ONLY", SPTVFXUITheme.Control, () => SPTVFXDemoController.SetRenderPass(SPTVFXDemoController.DemoRenderPass.WorldOnly)));
            AttachTooltip(renderPassButtons[0].gameObject, "Restores normal rendering.");
            AttachTooltip(renderPassButtons[1].gameObject, "Hides world/environment geometry and terrain, leaving only actors and their weapons against a solid green background.");
            AttachTooltip(renderPassButtons[2].gameObject, "Hides all replay actors and their weapons, leaving only the environment - useful for background plates.");

            UiSection visualSection = right.Card("Vision");
            Toggle dirThermalToggle = null;
            // The toggle starts from the controller's current thermal state. The result of
            // SetThermal is passed to SetDirectorFxStatus, which shows the controller's LastStatus
            // text.
            dirThermalToggle = visualSection.Toggle("Thermal vision", SPTVFXDirectorFxController.ThermalActive,
                enabled => SetDirectorFxStatus(SPTVFXDirectorFxController.SetThermal(enabled)));
            AttachTooltip(dirThermalToggle.gameObject, "Toggles EFT's native ThermalVision component if available. Useful for tactical/helmet-cam inserts.");

            Toggle dirDepthToggle = null;
            // Reads and writes the depth pass's active flag directly, with no status message.
            dirDepthToggle = visualSection.Toggle("Linear depth pass", SPTVFXDepthPass.Active, enabled => SPTVFXDepthPass.SetActive(enabled));
            AttachTooltip(dirDepthToggle.gameObject, "Grayscale camera depth: near is black, far is white. Uses the camera far clip distance; transparent materials may not write depth.");

            UiSection shakeSection = right.Card("Camera shake");
            // The local snapshot only supplies the starting values for the controls; every
            // callback writes through SPTVFXCameraShakeController.Continuous itself.
            DemoCameraRigState continuous = SPTVFXCameraShakeController.Continuous;
            Toggle shakeEnabledToggle = shakeSection.Toggle("Continuous shake", continuous.ShakeEnabled, value =>
                SPTVFXCameraShakeController.Continuous.ShakeEnabled = value);
            AttachTooltip(shakeEnabledToggle.gameObject, "Applies in freecam and replay. Camera shake keys take priority over the continuous preset.");
            // Ranges are 0 to 0.5 m for position, 0 to 10 degrees for rotation and 0.05 to 30 Hz
            // for frequency.
            CanvasGroup shakePositionSlider = shakeSection.Slider("Position / m", 0f, 0.5f, 0.001f,
                continuous.ShakePosition, value => SPTVFXCameraShakeController.Continuous.ShakePosition = value);
            CanvasGroup shakeRotationSlider = shakeSection.Slider("Rotation / deg", 0f, 10f, 0.01f,
                continuous.ShakeRotation, value => SPTVFXCameraShakeController.Continuous.ShakeRotation = value);
            CanvasGroup shakeFrequencySlider = shakeSection.Slider("Frequency / Hz", 0.05f, 30f, 0.05f,
                continuous.ShakeFrequency, value => SPTVFXCameraShakeController.Continuous.ShakeFrequency = value);
            // Each preset button passes a display name and a preset to ApplyShakePreset. Natural
            // hand sets only the three amplitudes and the frequency, so its Mode, Seed and axis
            // keep the preset type's defaults, while the others set a mode and a fixed seed.
            shakeSection.Buttons(36f,
                ("Natural hand", SPTVFXUITheme.Control, () => ApplyShakePreset("Natural", new CameraShakePreset { ShakePosition = .010f, ShakeRotation = .12f, ShakeFrequency = 1.2f })),
                ("Handheld", SPTVFXUITheme.Control, () => ApplyShakePreset("Handheld", new CameraShakePreset { Mode = CameraShakeMode.Handheld, Seed = 9201, ShakePosition = .014f, ShakeRotation = .25f, ShakeFrequency = 1.45f })),
                ("Running", SPTVFXUITheme.Control, () => ApplyShakePreset("Running", new CameraShakePreset { Mode = CameraShakeMode.Running, Seed = 3155, ShakePosition = .055f, ShakeRotation = .55f, ShakeFrequency = 3.1f, RotationAxis = ShakeRotationAxis.Z })),
                ("Vibration", SPTVFXUITheme.Control, () => ApplyShakePreset("Vibration", new CameraShakePreset { Mode = CameraShakeMode.Vibration, Seed = 4417, ShakePosition = .002f, ShakeRotation = .025f, ShakeFrequency = 14f })));
            // Keyframe shake is a separate row holding one toggle button.
            shakeSection.Buttons(36f,
                ("KEYFRAME SHAKE", SPTVFXUITheme.Control, () => ToggleKeyframeShake()));

            UiSection linksSection = right.Card("Related settings");
            // Shortcut buttons that jump to other pages. The atmosphere and camera-path buttons
            // select the tab first and then the section inside it.
            Button[] relatedButtons = linksSection.Buttons(36f,
                ("OPEN POST FX", SPTVFXUITheme.Selected, () => ShowPostFxNavigation().SetActive(true)),
                ("OPEN ATMOSPHERE", SPTVFXUITheme.Control, () => { SelectTab(SPTVFXTab.Environment); SelectWorldSection(WorldSection.Atmosphere); }),
                ("OPEN CAMERA PATHS", SPTVFXUITheme.Control, () => { SelectTab(SPTVFXTab.Camera); SelectCameraSection(CameraSection.Keyframes); }));
            AttachTooltip(relatedButtons[0].gameObject, "Open exposure, depth of field and motion blur.");
            AttachTooltip(relatedButtons[1].gameObject, "Open world settings.");
            AttachTooltip(relatedButtons[2].gameObject, "Open camera paths.");

            FinishColumns(content, left, right);
        }

        /// <summary>
        /// The success flag is not used. The status line always shows the director controller's
        /// latest message, whether the call worked or not, and nothing is shown if the status text
        /// has not been created.
        /// </summary>
        private void SetDirectorFxStatus(bool success)
        {
            if (_statusText != null)
                _statusText.text = SPTVFXDirectorFxController.LastStatus;
        }

        /// <summary>
        /// Reads the live value of the first Slider under a slider row's CanvasGroup, including
        /// inactive children. It returns fallback when the group is null or holds no Slider.
        /// </summary>
        private static float ReadSliderValue(CanvasGroup group, float fallback)
        {
            Slider slider = group != null ? group.GetComponentInChildren<Slider>(true) : null;
            return slider != null ? slider.value : fallback;
        }

        /// <summary>
        /// Builds the Debug page once. It uses a plain tab root rather than a scrolling one, and
        /// FinishColumns gets null for the content here.
        /// </summary>
        private void EnsureDebugContent()
        {
            if (_debugContent != null)
                return;

            RectTransform content = CreateTabRoot("Debug Content");
            _debugContent = content.gameObject;

            const float two = 548f;
            UiColumn left = new UiColumn(this, content, 0f, two);
            UiColumn right = new UiColumn(this, content, two + 24f, two);

            UiSection overlaySection = left.Card("Debug Overlay");
            {
                // The overlay toggles write their config entries directly; each entry controls one
                // line of the debug overlay, and the first one controls the whole overlay.
                overlaySection.Toggle("enable debug overlay", MELVERIOPlugin.DebugOverlayEnabled.Value, value =>
                {
                    MELVERIOPlugin.DebugOverlayEnabled.Value = value;
                });
                overlaySection.Toggle("world position", MELVERIOPlugin.DebugShowWorldPosition.Value, value =>
                {
                    MELVERIOPlugin.DebugShowWorldPosition.Value = value;
                });
                overlaySection.Toggle("ai count", MELVERIOPlugin.DebugShowAiCount.Value, value =>
                {
                    MELVERIOPlugin.DebugShowAiCount.Value = value;
                });
                overlaySection.Toggle("raid information", MELVERIOPlugin.DebugShowRaidInfo.Value, value =>
                {
                    MELVERIOPlugin.DebugShowRaidInfo.Value = value;
                });
                overlaySection.Toggle("camera information", MELVERIOPlugin.DebugShowCameraInfo.Value, value =>
                {
                    MELVERIOPlugin.DebugShowCameraInfo.Value = value;
                });
                overlaySection.Toggle("look target", MELVERIOPlugin.DebugShowLookTarget.Value, value =>
                {
                    MELVERIOPlugin.DebugShowLookTarget.Value = value;
                });
            }

            UiSection snapshotSection = right.Card("Snapshots");
            {
                snapshotSection.Buttons(
                    38f,
                    ("COPY WORLD POSITION", SPTVFXUITheme.Selected, () =>
                    {
                        // CopyPlayerPosition returns false when no position can be taken yet,
                        // which is reported as waiting for the raid.
                        _statusText.text = SPTVFXDebugOverlay.CopyPlayerPosition()
                            ? "world position copied"
                            : "awaiting raid initialization";
                    }));

                snapshotSection.Buttons(
                    38f,
                    ("LOG DEBUG SNAPSHOT", SPTVFXUITheme.Control, () =>
                    {
                        SPTVFXDebugOverlay.LogSnapshot();
                        _statusText.text = "debug snapshot logged";
                    }));
            }

            FinishColumns(null, left, right);
        }

        /// <summary>
        /// Refreshes every part of the raid tools that depends on live game state. Weather,
        /// rendering status and the actor list are refreshed only while their page is active in the
        /// hierarchy, which avoids rebuilding hidden UI.
        /// </summary>
        private void RefreshRaidToolsUi()
        {
            RefreshManualBotControls();
            if (_worldWeatherContent != null && _worldWeatherContent.activeInHierarchy)
                RefreshWeatherPage();
            if (_renderingStatusText != null && _postProcessingContent != null && _postProcessingContent.activeInHierarchy)
                _renderingStatusText.text = SPTVFXPrismFxController.RenderingStatus;
            RefreshKeyframeStatus();

            RefreshExtractButtonVisibility();

            // Map id and hotspot list are read once and used for both the map label and the
            // hotspot label below.
            string mapId = SPTVFXGameplayToolsController.CurrentMapId;
            IReadOnlyList<SPTVFXGameplayToolsController.Hotspot> hotspots =
                SPTVFXGameplayToolsController.CurrentHotspots;

            if (_mapStatusText != null)
                _mapStatusText.text = string.IsNullOrEmpty(mapId)
                    ? "Waiting for raid."
                    : "active map: " + mapId;

            // With no hotspots the selection resets to 0, and the label tells "no raid" (empty map
            // id) apart from "a map with no hotspots".
            if (hotspots.Count == 0)
            {
                _selectedHotspotIndex = 0;
                if (_hotspotNameText != null)
                    _hotspotNameText.text = string.IsNullOrEmpty(mapId)
                        ? "(none)"
                        : "no hotspot set for this map";
            }
            else
            {
                // Keeps the selection inside the current list, which can shrink when the map
                // changes. For example, index 5 with 3 hotspots becomes 2, and a negative index
                // becomes 0.
                _selectedHotspotIndex = Mathf.Clamp(_selectedHotspotIndex, 0, hotspots.Count - 1);
                if (_hotspotNameText != null)
                    _hotspotNameText.text = hotspots[_selectedHotspotIndex].Name;
            }

            if (_actorsContent != null && _actorsContent.activeInHierarchy)
                RefreshActorList();
        }

        /// <summary>
        /// Shows the extract button only when extraction can be offered. If it can no longer be
        /// offered while the modal is open, the modal is closed as well so it is not left showing.
        /// </summary>
        private void RefreshExtractButtonVisibility()
        {
            bool canExtract = CanOfferExtraction();
            if (_extractButton != null)
                _extractButton.gameObject.SetActive(canExtract);

            if (!canExtract && _extractModal != null && _extractModal.activeSelf)
                SetExtractModalVisible(false);
        }

        /// <summary>
        /// A raid counts as active when the GameWorld singleton exists and has a main player. Any
        /// exception while reading them is treated as no raid.
        /// </summary>
        private static bool IsRaidActive()
        {
            try
            {
                GameWorld world = Singleton<GameWorld>.Instance;
                return world != null
                    && world.MainPlayer != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extraction needs an active raid and is not offered during a dedicated replay session.
        /// </summary>
        private static bool CanOfferExtraction()
        {
            return IsRaidActive() && !SPTVFXDemoController.IsDedicatedReplaySession;
        }

        /// <summary>
        /// Opens a choice menu anchored to the hotspot label, with one entry per hotspot. Select's
        /// index overload gives each entry's closure its own index, so picking an entry stores that
        /// position and then refreshes the labels.
        /// </summary>
        private void ChooseHotspot()
        {
            IReadOnlyList<SPTVFXGameplayToolsController.Hotspot> hotspots = SPTVFXGameplayToolsController.CurrentHotspots;
            SPTVFXChoiceMenu.Show(_hotspotNameText.rectTransform, _tmpFont,
                hotspots.Select((hotspot, index) => new KeyValuePair<string, Action>(hotspot.Name, () =>
                {
                    _selectedHotspotIndex = index;
                    RefreshRaidToolsUi();
                })));
        }

        /// <summary>
        /// Teleports the local player to the selected hotspot. It reads the list again and clamps
        /// the index, because the list may have changed since the last refresh.
        /// </summary>
        private void TeleportToSelectedHotspot()
        {
            IReadOnlyList<SPTVFXGameplayToolsController.Hotspot> hotspots =
                SPTVFXGameplayToolsController.CurrentHotspots;
            if (hotspots.Count == 0)
            {
                _statusText.text = "no hotspot available";
                return;
            }

            SPTVFXGameplayToolsController.Hotspot hotspot =
                hotspots[Mathf.Clamp(_selectedHotspotIndex, 0, hotspots.Count - 1)];
            // The status message depends on whether the teleport call succeeded; a failure is
            // reported as waiting for raid initialization.
            _statusText.text = SPTVFXGameplayToolsController.TeleportLocalPlayer(hotspot.Position)
                ? "teleported to " + hotspot.Name.ToLowerInvariant()
                : "awaiting raid initialization";
        }

        /// <summary>
        /// Rebuilds the actor list from scratch for the current category. Every action button ends
        /// by calling this method again, so the rows never need to be updated in place.
        /// </summary>
        private void RefreshActorList()
        {
            if (_actorListContent == null)
                return;

            // Walks backwards so that removing each existing row leaves the remaining child
            // indices valid.
            for (int index = _actorListContent.childCount - 1; index >= 0; index--)
                UnityEngine.Object.Destroy(_actorListContent.GetChild(index).gameObject);

            List<Player> actors = SPTVFXGameplayToolsController.GetActors(_actorCategory);
            const float rowHeight = 58f;
            // Rows are 58 px apart, and the list is at least 250 px tall. For example, 3 actors
            // need 174 px, so the list stays at 250, while 6 actors give 348 px.
            _actorListContent.sizeDelta = new Vector2(
                0f,
                Mathf.Max(250f, actors.Count * rowHeight));

            // Highlights the category button that matches the current filter and resets the others
            // to the normal colour.
            foreach (KeyValuePair<SPTVFXGameplayToolsController.ActorCategory, Image> entry
                in _actorCategoryBackgrounds)
                entry.Value.color = entry.Key == _actorCategory
                    ? SPTVFXUITheme.Selected
                    : SPTVFXUITheme.Control;

            if (actors.Count == 0)
            {
                CreateText("Empty", _actorListContent, "None spawned yet", 11, FontStyle.Bold, MutedTextColor,
                    TextAnchor.MiddleCenter, new Vector2(0f, -18f), new Vector2(1096f, 36f));
                return;
            }

            for (int index = 0; index < actors.Count; index++)
            {
                Player actor = actors[index];
                bool isAlive = SPTVFXGameplayToolsController.IsActorAlive(actor);
                // Each row is 50 px tall and placed at index * 58 + 4, leaving an 8 px gap. Row 2,
                // for example, starts 120 px down.
                RectTransform row = CreateTopRect("Actor " + actor.ProfileId, _actorListContent,
                    4f, index * rowHeight + 4f, 1088f, 50f);
                AddImage(row.gameObject, SPTVFXUITheme.Control);
                // Dead actors stay listed but are faded to 38% opacity and marked *DEAD* in red.
                row.gameObject.AddComponent<CanvasGroup>().alpha = isAlive ? 1f : .38f;

                CreateText("Name", row, SPTVFXGameplayToolsController.GetActorName(actor) + (isAlive ? string.Empty : "  *DEAD*"),
                    11, FontStyle.Bold, isAlive ? TextColor : new Color(.95f, .42f, .42f, 1f), TextAnchor.MiddleLeft,
                    new Vector2(12f, -5f), new Vector2(314f, 20f));
                CreateText("Weapon", row, SPTVFXGameplayToolsController.GetEquippedWeapon(actor),
                    9, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft,
                    new Vector2(12f, -26f), new Vector2(314f, 16f));

                // The action buttons sit at x = 520, 616, 712, 808 and 904, a 96 px step made of
                // the 88 px button width plus an 8 px gap.
                Button teleportTo = CreateActorButton(row, "TO", 520f, () =>
                    SetActorStatus(SPTVFXGameplayToolsController.TeleportToActor(actor), "teleported to actor"));
                Button teleportMe = CreateActorButton(row, "TO ME", 616f, () =>
                    SetActorStatus(SPTVFXGameplayToolsController.TeleportActorToLocalPlayer(actor), "actor teleported"));
                Button kill = CreateActorButton(row, "KILL", 712f, () =>
                    SetActorStatus(SPTVFXGameplayToolsController.KillActor(actor), "actor killed"), true);
                // The FREEZE/UNFREEZE and TRACK/UNTRACK labels are fixed when the row is built.
                // Rebuilding the list after each toggle is what updates them.
                Button freeze = CreateActorButton(row, SPTVFXGameplayToolsController.IsFrozen(actor) ? "UNFREEZE" : "FREEZE", 808f, () =>
                {
                    bool frozen = SPTVFXGameplayToolsController.ToggleFreeze(actor);
                    _statusText.text = frozen ? "actor frozen" : "actor unfrozen";
                    RefreshActorList();
                });
                Button track = CreateActorButton(row, SPTVFXGameplayToolsController.IsTracked(actor) ? "UNTRACK" : "TRACK",
                    904f, () =>
                    {
                        bool tracking = SPTVFXGameplayToolsController.ToggleTrack(actor);
                        _statusText.text = tracking ? "camera tracking actor" : "camera tracking stopped";
                        RefreshActorList();
                    });

                // Every action button is disabled for a dead actor, so only living actors can be
                // teleported, killed, frozen or tracked.
                freeze.interactable = track.interactable = kill.interactable = teleportMe.interactable =
                    teleportTo.interactable = isAlive;
            }
        }

        /// <summary>
        /// Creates an 88 x 34 px action button at the given x offset, 8 px below the row's top.
        /// Danger buttons get a dark red fill instead of the normal control colour.
        /// </summary>
        private Button CreateActorButton(Transform parent, string label, float left, Action action, bool danger = false)
        {
            Button button = CreateButton(label, parent, label, new Vector2(left, -8f), new Vector2(88f, 34f),
                danger ? new Color(.24f, .055f, .05f, 1f) : SPTVFXUITheme.Control);
            button.onClick.AddListener(() => action());
            return button;
        }

        /// <summary>
        /// Shows the message if the action worked, or a generic failure if not, and then rebuilds
        /// the list so alive state and labels are current.
        /// </summary>
        private void SetActorStatus(bool success, string message)
        {
            _statusText.text = success ? message : "actor action failed";
            RefreshActorList();
        }

        /// <summary>
        /// The demo library page is built by BuildRaidLibrary only while _demosContent is still
        /// null.
        /// </summary>
        private void EnsureDemosContent()
        {
            if (_demosContent == null)
                BuildRaidLibrary();
        }

        /// <summary>
        /// Switching between demos and projects clears the selection, the name field and any
        /// pending delete confirmation, so nothing carries over into the other list. Choosing the
        /// mode that is already active does nothing.
        /// </summary>
        private void SetDemoLibraryMode(DemoLibraryMode mode)
        {
            if (_demoLibraryMode == mode)
                return;

            _demoLibraryMode = mode;
            _selectedDemoPath = string.Empty;
            if (_projectNameInput != null)
                _projectNameInput.SetTextWithoutNotify(string.Empty);
            _deleteProjectConfirmationPath = string.Empty;
            RefreshDemoLibraryUi(true);
            RefreshConsoleBreadcrumbs();
        }

        /// <summary>
        /// Only works in demos mode with a selection. The name is null when the input field does
        /// not exist and is passed on unchanged; a started promotion shows a progress message, and
        /// otherwise the controller's message is shown.
        /// </summary>
        private void PromoteSelectedDemo()
        {
            if (_demoLibraryMode != DemoLibraryMode.Demos || string.IsNullOrWhiteSpace(_selectedDemoPath))
                return;

            string projectName = _projectNameInput?.text;
            bool started = SPTVFXDemoController.PromoteDemo(_selectedDemoPath, projectName);
            _statusText.text = started
                ? "creating project working copy..."
                : SPTVFXDemoController.LastOperationMessage;
        }

        /// <summary>
        /// Renaming needs projects mode, a selected project and a non-blank name. On success the
        /// selection follows the project to its new path, and the list is refreshed either way.
        /// </summary>
        private void RenameSelectedProject()
        {
            if (_demoLibraryMode != DemoLibraryMode.Projects || string.IsNullOrWhiteSpace(_selectedDemoPath))
                return;

            if (string.IsNullOrWhiteSpace(_projectNameInput?.text))
            {
                _statusText.text = "enter a new project name";
                return;
            }

            string renamedPath;
            bool renamed = SPTVFXDemoController.RenameProject(
                _selectedDemoPath, _projectNameInput.text, out renamedPath);
            _statusText.text = SPTVFXDemoController.LastOperationMessage;
            if (renamed)
                _selectedDemoPath = renamedPath;
            RefreshDemoLibraryUi(true);
        }

        /// <summary>
        /// Deleting takes two presses. The first press, or any press after the window has expired
        /// or for a different project, only arms the confirmation for 5 seconds of unscaled time,
        /// so a paused game does not stop the countdown. For example, a press at t=10 arms it until
        /// 15; a second press at 13 deletes the project, while a press at 16 arms it again.
        /// </summary>
        private void DeleteSelectedProject()
        {
            if (_demoLibraryMode != DemoLibraryMode.Projects || string.IsNullOrWhiteSpace(_selectedDemoPath))
                return;

            // Paths are compared without regard to case.
            if (!string.Equals(_deleteProjectConfirmationPath, _selectedDemoPath, StringComparison.OrdinalIgnoreCase)
                || Time.unscaledTime > _deleteProjectConfirmationUntil)
            {
                _deleteProjectConfirmationPath = _selectedDemoPath;
                _deleteProjectConfirmationUntil = Time.unscaledTime + 5f;
                _statusText.text = "press DELETE PROJECT again within 5 seconds to confirm";
                return;
            }

            bool deleted = SPTVFXDemoController.DeleteProject(_selectedDemoPath);
            _statusText.text = SPTVFXDemoController.LastOperationMessage;
            if (deleted)
                _selectedDemoPath = string.Empty;
            // Cleared after any attempt, so the next delete needs two presses again.
            _deleteProjectConfirmationPath = string.Empty;
        }

        /// <summary>
        /// Starts playback of the selection as a project or a demo, depending on the mode. With a
        /// blank selection the &amp;&amp; skips the call and playback counts as not started.
        /// </summary>
        private void WatchSelectedDemo()
        {
            bool started = !string.IsNullOrWhiteSpace(_selectedDemoPath) && (
                _demoLibraryMode == DemoLibraryMode.Projects
                    ? SPTVFXDemoController.WatchProject(_selectedDemoPath)
                    : SPTVFXDemoController.WatchDemo(_selectedDemoPath));
            if (!started)
            {
                // A block reason from the controller takes priority over the generic "not ready
                // for playback" message.
                string reason = SPTVFXDemoController.LibraryOpenBlockReason;
                _statusText.text = !string.IsNullOrEmpty(reason)
                    ? reason
                    : "selected " + (_demoLibraryMode == DemoLibraryMode.Projects ? "project" : "demo") +
                      " is not ready for playback";
                RefreshDemoLibraryUi(true);
                return;
            }

            _statusText.text = "loading selected " +
                               (_demoLibraryMode == DemoLibraryMode.Projects ? "project" : "demo") + "...";
            // The overlay is closed only when playback has started.
            CloseOverlay();
        }
    }
}
