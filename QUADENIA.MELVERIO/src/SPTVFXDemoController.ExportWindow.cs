/*
 * Builds the video export window once and leaves it hidden. It holds an output name field, three
 * choice buttons that each open a drop-down, an audio toggle, a time-scale slider, and a range bar
 * with a selection and two handles. The name field writes straight into the project's export
 * settings, creating them when missing. Each drop-down turns its chosen label into values for
 * SetExportPreset, SetExportResolution or SetExportFrameRate. The menus are built after every
 * other control, so as later siblings they draw over the controls beneath them.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // The video export window: output name, quality, size, frame rate, audio, time scale and the
    // range bar; Export starts the capture (BeginExportFromWindow).
    public sealed partial class SPTVFXDemoController
    {
        private void BuildExportWindow()
        {
            // The window is stored in _exportWindow here because BuildExportMenu, called below,
            // parents its menus to that field.
            RectTransform window = _exportWindow = BuildSmallWindow("Export", "EXPORT VIDEO", Vector2.zero, 620f, 520f, HideExportWindow);

            Text("Name label", window, "OUTPUT NAME", 10, FontStyle.Bold, Muted, 22f, 52f, 200f, 20f);
            _exportName = TextInput(window, "demo_export.mp4", 22f, 74f, 576f, 34f);
            _exportName.onEndEdit.AddListener(text =>
            {
                // Edits made while no project is loaded are ignored.
                if (_project == null) return;
                // A project without export settings gets new ones on its first name edit.
                DemoExportSettings export = _project.Export ?? (_project.Export = new DemoExportSettings());
                string name = string.IsNullOrWhiteSpace(text) ? "demo_export" : text.Trim();
                // ".mp4" is appended unless the name already ends with it in any letter case. For
                // example, "clip" becomes "clip.mp4", and "Clip.MP4" is kept as it is.
                export.OutputName = name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? name : name + ".mp4";
                MarkProjectEdited();
                RefreshAll("export name: " + export.OutputName);
            });

            Text("Preset label", window, "QUALITY", 10, FontStyle.Bold, Muted, 22f, 120f, 180f, 20f);
            Button preset = Button(window, "Standard", 22f, 142f, 180f, WorkspaceRowHeight, () => ToggleExportDropdown(_exportPresetMenu), false, true);
            // The label component is kept so a later choice can rewrite the button's text.
            _exportPresetLabel = preset.GetComponentInChildren<TextMeshProUGUI>();
            Text("Resolution label", window, "RESOLUTION", 10, FontStyle.Bold, Muted, 220f, 120f, 180f, 20f);
            Button resolution = Button(window, "1920 x 1080", 220f, 142f, 180f, WorkspaceRowHeight, () => ToggleExportDropdown(_exportResolutionMenu), false, true);
            _exportResolutionLabel = resolution.GetComponentInChildren<TextMeshProUGUI>();
            Text("Frame rate label", window, "FRAME RATE", 10, FontStyle.Bold, Muted, 418f, 120f, 180f, 20f);
            Button frameRate = Button(window, "60 FPS", 418f, 142f, 180f, WorkspaceRowHeight, () => ToggleExportDropdown(_exportFrameRateMenu), false, true);
            _exportFrameRateLabel = frameRate.GetComponentInChildren<TextMeshProUGUI>();

            Button(window, "Audio on / off", 22f, 190f, 180f, WorkspaceRowHeight, ToggleExportAudio, false, true);
            Text("Time scale label", window, "TIME SCALE", 10, FontStyle.Bold, Muted, 220f, 198f, 90f, 20f);
            // The slider spans 0.1x to 2x. SetExportTimeScale is the only callback that does
            // anything; the other two are empty.
            _exportTimeScaleSlider = BuildInspectorSlider(window, 310f, 198f, 220f, 0.1f, 2f, () => { }, SetExportTimeScale, () => { });
            _exportTimeScaleLabel = Text("Time scale", window, "1.0x", 12, FontStyle.Bold, Accent, 538f, 190f, 60f, WorkspaceRowHeight);
            _exportTimeScaleLabel.alignment = TextAlignmentOptions.MidlineRight;

            Text("Range title", window, "RANGE", 10, FontStyle.Bold, Muted, 22f, 244f, 200f, 20f);
            _exportRangeLabel = Text("Range", window, string.Empty, 12, FontStyle.Bold, TextColor, 220f, 244f, 378f, 20f);
            _exportRangeLabel.alignment = TextAlignmentOptions.MidlineRight;
            _exportRangeBar = Top("Range bar", window, 22f, 278f, 576f, 28f);
            Image(_exportRangeBar, SPTVFXUITheme.Inset, true);
            // The bar, the selection and each handle receive a reference to this controller
            // through their Controller field.
            _exportRangeBar.gameObject.AddComponent<DemoExportRangeBar>().Controller = this;
            // The selection is stretched with zero insets, so it covers the whole bar until
            // something resizes it.
            _exportRangeSelection = StretchChild("Selection", _exportRangeBar, 0f, 0f, 0f, 0f);
            // The accent color at 35% alpha keeps the bar visible under the selection.
            Image(_exportRangeSelection, new Color(Accent.r, Accent.g, Accent.b, 0.35f), true);
            _exportRangeSelection.gameObject.AddComponent<DemoExportRangeSelection>().Controller = this;
            _exportStartHandle = BuildExportRangeHandle("Start handle", true);
            _exportEndHandle = BuildExportRangeHandle("End handle", false);
            Button(window, "In = playhead", 22f, 318f, 138f, BoneCamRowHeight, SetExportInToPlayhead, false, true);
            Button(window, "Out = playhead", 168f, 318f, 138f, BoneCamRowHeight, SetExportOutToPlayhead, false, true);
            Button(window, "Visible range", 314f, 318f, 138f, BoneCamRowHeight, SetExportVisibleRange, false, true);
            Button(window, "Full demo", 460f, 318f, 138f, BoneCamRowHeight, SetExportFullRange, false, true);

            _exportSummaryLabel = Text("Summary", window, string.Empty, 11, FontStyle.Normal, Muted, 22f, 362f, 576f, 62f);
            Button(window, "Cancel", 22f, 444f, 280f, WorkspaceRowHeight, HideExportWindow, false, true);
            IconButton(window, EditorIcon.Export, "Export", 318f, 444f, 280f, WorkspaceRowHeight, BeginExportFromWindow, "Render the range to an MP4 with FFmpeg");

            // Every choice other than Draft, Standard or High falls to the last branch, which
            // gives Master's values.
            _exportPresetMenu = BuildExportMenu("Quality menu", 22f, new[] { "Draft", "Standard", "High", "Master" }, name =>
            {
                if (name == "Draft") SetExportPreset(name, 28, "veryfast");
                else if (name == "Standard") SetExportPreset(name, 18, "medium");
                else if (name == "High") SetExportPreset(name, 14, "slow");
                else SetExportPreset(name, 10, "slower");
            });
            _exportResolutionMenu = BuildExportMenu("Resolution menu", 220f, new[] { "1280 x 720", "1920 x 1080", "2560 x 1440", "3840 x 2160" }, name =>
            {
                // "1920 x 1080" splits on 'x' into "1920 " and " 1080", and trimming gives 1920
                // and 1080.
                string[] size = name.Split('x');
                SetExportResolution(int.Parse(size[0].Trim()), int.Parse(size[1].Trim()));
            });
            _exportFrameRateMenu = BuildExportMenu("Frame rate menu", 418f, new[] { "24 FPS", "30 FPS", "60 FPS", "120 FPS" }, name =>
                SetExportFrameRate(int.Parse(name.Split(' ')[0])));
            window.gameObject.SetActive(false);
        }

        private RectTransform BuildExportRangeHandle(string name, bool start)
        {
            // The start handle is anchored to the bar's top-left corner and the end handle to its
            // top-right. Each handle is 12 by 36, taller than the 28-high bar.
            RectTransform handle = Rect(name, _exportRangeBar, new Vector2(start ? 0f : 1f, 1f), new Vector2(start ? 0f : 1f, 1f), new Vector2(12f, 36f), new Vector2(0f, -10f));
            Image(handle, TextColor, true);
            DemoExportRangeHandle drag = handle.gameObject.AddComponent<DemoExportRangeHandle>();
            drag.Controller = this;
            drag.StartHandle = start;
            return handle;
        }

        // A drop-down list under one of the three choice buttons.
        private RectTransform BuildExportMenu(string name, float left, string[] choices, Action<string> choose)
        {
            // Menus open at y 178, below the choice buttons at 142. Their height is 8 of padding
            // plus one row step per choice, so four choices give 8 + 4 * BoneCamRowHeight.
            RectTransform menu = Top(name, _exportWindow, left, 178f, 180f, 8f + choices.Length * BoneCamRowHeight);
            Image(menu, EditorPanel, true);
            for (int i = 0; i < choices.Length; i++)
            {
                // The choice is copied so each row's lambda passes its own label.
                string choice = choices[i];
                // Rows step by BoneCamRowHeight but are AnimatorRowHeight tall.
                Button(menu, choice, 4f, 4f + i * BoneCamRowHeight, 172f, AnimatorRowHeight, () => choose(choice), false, false);
            }
            menu.gameObject.SetActive(false);
            return menu;
        }
    }
}
