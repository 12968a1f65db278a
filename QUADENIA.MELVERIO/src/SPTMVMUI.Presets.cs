using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Scene presets: one .json file per preset in the preset folder, holding an SPTVFXPreset
    /// captured from the live config.
    /// </summary>
    public partial class SPTMVMUI
    {
        private static string GetPresetDirectory()
        {
            return Path.Combine(Paths.ConfigPath, "SPTVFX", "Presets");
        }

        /// <summary>
        /// The dropdown label is the selection; the placeholder shown with no presets is none.
        /// </summary>
        private string GetSelectedPresetName()
        {
            if (_presetDropdownLabel == null || _presetDropdownLabel.text == "(no presets)")
            {
                return null;
            }

            return _presetDropdownLabel.text;
        }

        /// <summary>
        /// The panel the header's Presets button opens: the preset dropdown, LOAD and SAVE AS.
        /// BuildModernConsoleChrome pins it under the header's right end; it starts hidden.
        /// </summary>
        private void BuildPresetPanel(RectTransform window)
        {
            _presetPanel = CreateTopRect("Presets", window, 588f, 64f, 676f, 52f);
            AddImage(_presetPanel.gameObject, SPTVFXUITheme.Header, true);
            CreateText("Label", _presetPanel, "PRESET", 11, FontStyle.Bold, MutedTextColor, TextAnchor.MiddleLeft, new Vector2(14f, -14f), new Vector2(60f, 24f));
            // The dropdown menu that RefreshPresetDropdown builds opens under this button (left 76,
            // 176 wide).
            Button dropdown = CreateButton("Preset Dropdown", _presetPanel, string.Empty, new Vector2(76f, -8f), new Vector2(176f, 36f), SPTVFXUITheme.Control, false);
            _presetDropdownLabel = CreateText("Label", dropdown.transform, "(no presets)", 11, FontStyle.Bold, TextColor, TextAnchor.MiddleLeft, new Vector2(10f, -6f), new Vector2(136f, 24f));
            ConsoleIcon(dropdown.transform, EditorIcon.DropDown, 150f, 9f, 18f, AccentColor);
            dropdown.onClick.AddListener(TogglePresetDropdown);
            CreateButton("Load Preset", _presetPanel, "LOAD", new Vector2(264f, -8f), new Vector2(192f, 36f), SPTVFXUITheme.Selected, false).onClick.AddListener(LoadSelectedPreset);
            CreateButton("Save Preset", _presetPanel, "SAVE AS", new Vector2(468f, -8f), new Vector2(192f, 36f), SPTVFXUITheme.Control, false).onClick.AddListener(OpenPresetSaveModal);
            _presetPanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Writes the live settings under the name typed in the save dialog, replacing a preset of
        /// the same name. A blank name or one that is not a valid file name keeps the dialog open.
        /// </summary>
        private void SavePreset()
        {
            string name = _presetSaveNameInput.text.Trim();
            if (name.Length == 0)
            {
                _statusText.text = "enter a preset name";
                return;
            }

            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                _statusText.text = "preset name contains characters a file name cannot hold";
                return;
            }

            try
            {
                string directory = GetPresetDirectory();
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, name + ".json"), JsonConvert.SerializeObject(CapturePreset(), Formatting.Indented));
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX preset save failed: " + exception);
                _statusText.text = "preset save failed: " + exception.Message;
                return;
            }

            SetPresetSaveModalVisible(false);
            RefreshPresetDropdown(name);
            _statusText.text = "preset saved: " + name;
        }

        /// <summary>
        /// Applies the selected preset to the config and rebuilds the pages so every control shows
        /// the loaded values.
        /// </summary>
        private void LoadSelectedPreset()
        {
            string name = GetSelectedPresetName();
            if (string.IsNullOrEmpty(name))
            {
                _statusText.text = "no preset selected";
                return;
            }

            try
            {
                ApplyPreset(JsonConvert.DeserializeObject<SPTVFXPreset>(File.ReadAllText(Path.Combine(GetPresetDirectory(), name + ".json"))));
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX preset load failed: " + exception);
                _statusText.text = "preset load failed: " + exception.Message;
                return;
            }

            RebuildConfigViews();
            _statusText.text = "preset loaded: " + name;
        }
    }
}
