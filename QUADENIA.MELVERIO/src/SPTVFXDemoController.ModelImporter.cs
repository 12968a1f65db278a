/*
 * Runs the model import dialog: a modal where the user picks a model file or folder, chooses one
 * model from a folder, names it, reviews detected textures per material and channel, sets unit,
 * axis and surface options, and then imports and places the result. Typing or browsing resets the
 * derived state through InvalidateModelImportSource, and ReviewModelImport then either discovers
 * models in a folder or inspects one file through ModelImportService. Each async step creates its
 * own CancellationTokenSource and stores it as the current operation. A result is applied only
 * while ModelImportOperationCurrent still matches it, and FinishModelImportOperation runs when the
 * step ends. The shared state lives in _modelImportOptions, _modelImportInspection,
 * _modelImportReviewCurrent and _modelImportBusy, and SetModelImportBusy turns that state into
 * which controls are enabled and what the primary button says.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO;

public sealed partial class SPTVFXDemoController
{
    /// <summary>
    /// True only once the modal exists and it and all its parents are active, so a hidden canvas
    /// also counts as closed.
    /// </summary>
    private bool ModelImporterOpen => _modelImportModal != null && _modelImportModal.gameObject.activeInHierarchy;

    /// <summary>
    /// Builds the whole dialog once. Every user-editable control is added to _modelImportSettings
    /// so SetModelImportBusy can enable or disable them together.
    /// </summary>
    private void BuildModelImporter()
    {
        // Stretches across the full canvas. Its semi-transparent raycast-target image blocks
        // clicks on the editor behind the dialog.
        _modelImportModal = Rect("Model importer", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Image(_modelImportModal, new Color(0f, 0f, 0f, 0.65f), true);
        var card = Rect("Model import card", _modelImportModal, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(820f, 700f), Vector2.zero);
        // The panel colour is copied with alpha forced to 1, so the card is opaque while the
        // overlay behind it stays see-through.
        var surface = EditorPanel; surface.a = 1f; Image(card, surface, true);
        BuildWorkspaceWindowHeader(card, "IMPORT MODEL", CloseModelImporter, 48f);
        MakeWorkspaceDialogMovable(card);
        Text("Model formats", card, "MODEL FILE OR FOLDER  ·  GLB / FBX", 11, FontStyle.Bold, Accent, 22f, 48f, 776f, 22f);
        _modelImportSource = TextInput(card, "Choose a model or its folder…", 22f, 74f, 492f, 34f);
        _modelImportSource.characterLimit = 4096;
        _modelImportSettings.Add(_modelImportSource);
        // "model" and "package" are separate browse kinds. BrowseModelImport shows a folder picker
        // for "package" but keeps the kind for its status text.
        _modelImportSettings.Add(Button(card, "Model file…", 526f, 74f, AnimatorRulerTop, 34f, () => BrowseModelImport("model")));
        _modelImportSettings.Add(Button(card, "Model folder…", 668f, 74f, AnimatorRulerTop, 34f, () => BrowseModelImport("package")));

        // The settings viewport and the report panel built later occupy the same rectangle, and
        // only one of them is active at a time. RectMask2D clips the scrolled content to the
        // viewport.
        _modelImportBody = Top("Import settings viewport", card, 22f, 122f, 776f, 458f);
        Image(_modelImportBody, new Color(0f, 0f, 0f, 0f), true);
        _modelImportBody.gameObject.AddComponent<RectMask2D>();
        _modelImportContent = Top("Import settings content", _modelImportBody, 0f, 0f, 752f, 458f);
        // A top-left pivot lets the content grow downward from the top edge as panels are added or
        // expanded.
        ModelImportTopPivot(_modelImportContent, 0f, 0f);
        _modelImportScroll = _modelImportBody.gameObject.AddComponent<ScrollRect>();
        _modelImportScroll.viewport = _modelImportBody; _modelImportScroll.content = _modelImportContent;
        _modelImportScroll.horizontal = false; _modelImportScroll.vertical = true; _modelImportScroll.inertia = false;
        _modelImportScroll.movementType = ScrollRect.MovementType.Clamped; _modelImportScroll.scrollSensitivity = BoneCamRowHeight;
        VehicleScrollbar(_modelImportBody, _modelImportScroll);

        _modelImportModelPanel = Top("Models in folder", _modelImportContent, 0f, 0f, 752f, 66f);
        Text("Models label", _modelImportModelPanel, "MODEL IN FOLDER", 10, FontStyle.Bold, Muted, 0f, 0f, 752f, 20f);
        // Index 0 of this dropdown is the "Choose a model…" placeholder, so i - 1 maps to
        // _modelImportModels. Picking entry 2 selects model 1, and the placeholder gives -1, which
        // clears the selection.
        _modelImportModelsDropdown = VehicleDropdown(_modelImportModelPanel, "Contained models", 0f, 24f, 752f, i => SelectModelImportModel(i - 1));
        _modelImportSettings.Add(_modelImportModelsDropdown);

        _modelImportNamePanel = Top("Model name", _modelImportContent, 0f, 0f, 752f, 66f);
        Text("Model name label", _modelImportNamePanel, "MODEL NAME", 10, FontStyle.Bold, Muted, 0f, 0f, 752f, 20f);
        _modelImportName = TextInput(_modelImportNamePanel, "Model name", 0f, 24f, 752f, 34f);
        _modelImportName.characterLimit = 120;
        _modelImportSettings.Add(_modelImportName);
        // The name is re-checked for availability only while idle and before an import has
        // produced a result, so a finished import's name is left alone.
        _modelImportName.onEndEdit.AddListener(value => { if (!_modelImportBusy && _modelImportResult == null) RefreshModelImportName(); });

        _modelImportMaterialPanel = Top("Material review", _modelImportContent, 0f, 70f, 752f, 76f);
        Text("Materials label", _modelImportMaterialPanel, "MATERIALS", 11, FontStyle.Bold, Accent, 0f, 0f, 752f, 22f);
        _modelImportMaterialSummary = Text("Material summary", _modelImportMaterialPanel, "Choose a model to review its textures.", 12, FontStyle.Normal, Muted, 0f, 25f, 752f, WorkspaceHeaderHeight);
        _modelImportMaterialSummary.richText = false;
        _modelImportMaterialsDropdown = VehicleDropdown(_modelImportMaterialPanel, "Material selection", 0f, 66f, 752f, i => { _modelImportSelectedMaterial = i; RefreshModelImportMaterials(); });
        _modelImportSettings.Add(_modelImportMaterialsDropdown);
        // One row per texture channel. The four lists filled here are indexed by the same channel
        // number and must stay the same length and order.
        for (var channelIndex = 0; channelIndex < ModelImportChannels.Length; channelIndex++)
        {
            // Copies the loop variable so each row's lambdas capture their own channel rather than
            // the loop counter's final value.
            var channel = channelIndex;
            // Rows are 58 apart from y 110: channel 0 sits at 110 and channel 6 at 458. The inline
            // label array is read by the same index, so ModelImportChannels must not have more
            // than seven entries.
            var y = 110f + channelIndex * 58f;
            Text("Channel " + ModelImportChannels[channelIndex], _modelImportMaterialPanel, new[]
            {
                "Base color", "Normal", "Height / bump", "Metallic", "Roughness", "Opacity", "Emission"
            }[channelIndex], 11, FontStyle.Bold, TextColor, 0f, y + 7f, 106f, 24f);
            var channelChoices = VehicleDropdown(_modelImportMaterialPanel, ModelImportChannels[channelIndex] + " texture", 112f, y, 554f, index => ChooseModelImportMap(channel, index));
            var beginBrowse =
                Button(_modelImportMaterialPanel, "Browse…", 676f, y, 76f, 34f, () => BrowseModelImport("texture", channel));
            var channelStatus = Text(ModelImportChannels[channelIndex] + " resolution", _modelImportMaterialPanel, "", 10, FontStyle.Normal, Muted, 112f, y + 35f, 640f, 22f);
            channelStatus.richText = false;
            _modelImportMapChoices.Add(channelChoices);
            _modelImportMapBrowse.Add(beginBrowse);
            _modelImportMapStatus.Add(channelStatus);
            _modelImportMapPaths.Add(new List<string>());
            _modelImportSettings.Add(channelChoices); _modelImportSettings.Add(beginBrowse);
        }
        // y 522 sits just below the last channel row, whose status text ends at 458 + 35 + 22 =
        // 515.
        _modelImportReviewWarnings = Text("Material review warnings", _modelImportMaterialPanel, "", 11, FontStyle.Normal, Muted, 0f, 522f, 752f, 20f);
        _modelImportReviewWarnings.richText = false; _modelImportReviewWarnings.overflowMode = TextOverflowModes.Overflow;
        // Only flips the flag; LayoutModelImporter decides what the new state shows.
        _modelImportAdvanced = Button(_modelImportContent, "Advanced options  ▸", 0f, 154f, 752f, 32f, () => { _modelImportAdvancedOpen = !_modelImportAdvancedOpen; LayoutModelImporter(); });
        _modelImportSettings.Add(_modelImportAdvanced);
        _modelImportAdvancedPanel = Top("Advanced import options", _modelImportContent, 0f, 192f, 752f, 246f);
        Text("Textures label", _modelImportAdvancedPanel, "TEXTURE FOLDER OVERRIDE  ·  OPTIONAL", 10, FontStyle.Bold, Muted, 0f, 0f, 752f, 20f);
        _modelImportTextures = TextInput(_modelImportAdvancedPanel, "Search the selected model folder automatically", 0f, 24f, 664f, 34f);
        _modelImportTextures.characterLimit = 4096;
        _modelImportSettings.Add(_modelImportTextures);
        _modelImportSettings.Add(Button(_modelImportAdvancedPanel, "Browse…", 676f, 24f, 76f, 34f, () => BrowseModelImport("folder")));
        Text("Units label", _modelImportAdvancedPanel, "SOURCE UNITS", 10, FontStyle.Bold, Muted, 0f, 74f, 364f, 20f);
        Text("Axis label", _modelImportAdvancedPanel, "SOURCE UP AXIS", 10, FontStyle.Bold, Muted, 388f, 74f, 364f, 20f);
        // The button index is the stored Units value (0 from file, 1 metres, 2 cm, 3 mm).
        // RefreshModelImportOptions highlights buttons by comparing against that same index.
        for (var i = 0; i < 4; i++)
        {
            var value = i; var label = new[] { "From file", "Metres", "cm", "mm" }[i];
            var unit = Button(_modelImportAdvancedPanel, label, i * 94, 98f, 86f, BoneCamRowHeight, () => { _modelImportOptions.Units = value; RefreshModelImportOptions(); });
            _modelImportUnitButtons.Add(unit); _modelImportSettings.Add(unit);
        }
        // Same index-equals-value rule for UpAxis: 0 from file, 1 Y up, 2 Z up.
        for (var i = 0; i < 3; i++)
        {
            var value = i; var label = new[] { "From file", "Y up", "Z up" }[i];
            var axis = Button(_modelImportAdvancedPanel, label, 388 + i * 123, 98f, 116f, BoneCamRowHeight, () => { _modelImportOptions.UpAxis = value; RefreshModelImportOptions(); });
            _modelImportAxisButtons.Add(axis); _modelImportSettings.Add(axis);
        }
        // Keep textures goes through ToggleModelImportTextures because it invalidates the material
        // review. The other two toggles only restyle their buttons.
        _modelImportKeepTextures = Button(_modelImportAdvancedPanel, "Keep textures", 0f, 146f, 242f, 32f, ToggleModelImportTextures);
        _modelImportDoubleSided = Button(_modelImportAdvancedPanel, "Two-sided surfaces", 255f, 146f, 242f, 32f, () => { _modelImportOptions.DoubleSided = !_modelImportOptions.DoubleSided; RefreshModelImportOptions(); });
        _modelImportNormals = Button(_modelImportAdvancedPanel, "Rebuild normals", 510f, 146f, 242f, 32f, () => { _modelImportOptions.RecalculateNormals = !_modelImportOptions.RecalculateNormals; RefreshModelImportOptions(); });
        _modelImportSettings.AddRange(new Selectable[] { _modelImportKeepTextures, _modelImportDoubleSided, _modelImportNormals });
        Text("Import guidance", _modelImportAdvancedPanel, "Imports as a scene object. Move, rotate and scale it with the level editor.\nOpen Animation after placement to play imported model, skeleton and morph clips.",
            12, FontStyle.Normal, Muted, 0f, 196f, 752f, 46f);

        // The progress bar is a 3-pixel track with a fill that starts at width 0. Widening the
        // fill's sizeDelta.x grows it rightward from its top-left pivot.
        var progressBackground = Top("Import progress background", card, 22f, 590f, 776f, 3f);
        Image(progressBackground, EditorControl, false);
        _modelImportProgressFill = Top("Import progress", card, 22f, 590f, 0f, 3f);
        Image(_modelImportProgressFill, Accent, false);
        ModelImportTopPivot(_modelImportProgressFill, 22f, 590f);
        _modelImportStatus = Text("Import status", card, "Choose a model file or folder.", 12, FontStyle.Normal, TextColor,
            22f, 606f, 776f, 34f);
        _modelImportStatus.richText = false;

        // Covers the settings viewport exactly and stays hidden until an import result exists.
        _modelImportReportPanel = Top("Import report", card, 22f, 122f, 776f, 458f);
        Image(_modelImportReportPanel, surface, true);
        Text("Import report heading", _modelImportReportPanel, "ADDED TO LIBRARY", 11, FontStyle.Bold, Accent, 0f, 0f, 752f, AnimatorRowHeight);
        var reportViewport = Top("Report viewport", _modelImportReportPanel, 0f, WorkspaceRowHeight, 776f, 422f);
        reportViewport.gameObject.AddComponent<RectMask2D>(); Image(reportViewport, new Color(0f, 0f, 0f, 0f), true);
        _modelImportReportContent = Top("Report content", reportViewport, 0f, 0f, 752f, 422f);
        ModelImportTopPivot(_modelImportReportContent, 0f, 0f);
        _modelImportReport = Text("Report", _modelImportReportContent, "", 13, FontStyle.Normal, TextColor,
            0f, 0f, 752f, 422f);
        _modelImportReport.richText = false; _modelImportReport.enableWordWrapping = true; _modelImportReport.overflowMode = TextOverflowModes.Overflow;
        var reportScroll = reportViewport.gameObject.AddComponent<ScrollRect>();
        reportScroll.viewport = reportViewport; reportScroll.content = _modelImportReportContent;
        reportScroll.horizontal = false; reportScroll.vertical = true;
        reportScroll.movementType = ScrollRect.MovementType.Clamped; reportScroll.scrollSensitivity = BoneCamRowHeight;
        VehicleScrollbar(reportViewport, reportScroll);
        _modelImportReportPanel.gameObject.SetActive(false);

        var cancel = Button(card, "Cancel", 22f, 652f, 208f, 34f, CloseModelImporter);
        // The label is kept so its text can be reset to "Cancel" whenever the dialog reopens.
        _modelImportCancelLabel = cancel.GetComponentInChildren<TextMeshProUGUI>();
        // One handler serves all three stages; SetModelImportBusy sets the label to Review
        // materials, Import or Add to scene.
        _modelImportPrimary = Button(card, "Review materials", 574f, 652f, 224f, 34f, ImportModelOrPlace);
        _modelImportPrimaryLabel = _modelImportPrimary.GetComponentInChildren<TextMeshProUGUI>();
        // Every keystroke in the source box cancels any running operation and discards the review,
        // discovered models and texture bindings.
        _modelImportSource.onValueChanged.AddListener(path => InvalidateModelImportSource(path, true));
        // Committing a non-blank source starts a review. Text set with SetTextWithoutNotify fires
        // neither listener.
        _modelImportSource.onEndEdit.AddListener(path => { if (!_modelImportBusy && ModelImporterOpen && !string.IsNullOrWhiteSpace(path)) ReviewModelImport(); });
        // A new texture-folder override triggers a re-review only when a model source is already
        // chosen.
        _modelImportTextures.onEndEdit.AddListener(path => { if (!_modelImportBusy && ModelImporterOpen && !string.IsNullOrEmpty(_modelImportOptions.SourcePath)) ReviewModelImport(); });
        RefreshModelImportMaterials();
        _modelImportModal.gameObject.SetActive(false);
    }

    /// <summary>
    /// Anchors and pivots the rect at its parent's top-left and takes y as distance downward. For
    /// example, (22, 590) becomes anchoredPosition (22, -590).
    /// </summary>
    private static void ModelImportTopPivot(RectTransform rect, float x, float y)
    {
        rect.anchorMin = new Vector2(0f, 1f); rect.anchorMax = new Vector2(0f, 1f); rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
    }

    /// <summary>
    /// Does nothing while an operation is running, and builds the dialog on first use.
    /// </summary>
    private void OpenModelImporter()
    {
        if (_modelImportBusy) return;
        CloseWorldEditorPopups(); PausePlayback();
        if (_modelImportModal == null) BuildModelImporter();
        // After a completed import, the old name is cleared and re-suggested from the same source.
        // RefreshModelImportName then picks a name that is free again instead of reusing the one
        // just taken.
        if (_modelImportResult != null)
        {
            _modelImportName.SetTextWithoutNotify("");
            _modelImportSuggestedName = null;
            if (!string.IsNullOrEmpty(_modelImportOptions.SourcePath)) SuggestModelImportName(_modelImportOptions.SourcePath);
        }
        // The target project and the world editor's context position are captured at the moment
        // the dialog opens.
        _modelImportProject = _project;
        _modelImportContextPosition = _worldEditorContextPosition;
        // Clearing the result returns the dialog to settings mode. It must happen before
        // SetModelImportBusy, which reads it to decide whether controls are ready.
        _modelImportResult = null;
        _modelImportCancelLabel.text = "Cancel";
        _modelImportReportPanel.gameObject.SetActive(false);
        _modelImportBody.gameObject.SetActive(true);
        _modelImportStatus.text = "Choose a model file or folder. Imported assets are reusable across projects.";
        _modelImportStatus.color = TextColor;
        _modelImportProgressFill.sizeDelta = new Vector2(0f, 3f);
        RefreshModelImportName();
        SetModelImportBusy(false);
        RefreshModelImportOptions();
        RefreshModelImportMaterials();
        _modelImportModal.gameObject.SetActive(true);
        // Moves the modal to the end of its sibling list so it draws above other canvas children.
        _modelImportModal.SetAsLastSibling();
    }

    private void RefreshModelImportOptions()
    {
        void State(Button button, bool on)
        {
            // Selected buttons get the accent darkened to 35 % as their background and the accent
            // as text colour; unselected ones use the normal control colours.
            button.targetGraphic.color = on ? new Color(Accent.r * 0.35f, Accent.g * 0.35f, Accent.b * 0.35f, 1f) : EditorControl;
            button.GetComponentInChildren<TextMeshProUGUI>().color = on ? Accent : TextColor;
        }
        for (var i = 0; i < _modelImportUnitButtons.Count; i++) State(_modelImportUnitButtons[i], i == _modelImportOptions.Units);
        for (var i = 0; i < _modelImportAxisButtons.Count; i++) State(_modelImportAxisButtons[i], i == _modelImportOptions.UpAxis);
        State(_modelImportKeepTextures, _modelImportOptions.ImportTextures);
        State(_modelImportDoubleSided, _modelImportOptions.DoubleSided);
        State(_modelImportNormals, _modelImportOptions.RecalculateNormals);
    }

    /// <summary>
    /// Flipping texture import makes any existing review stale. A new review runs only if an
    /// inspection already existed and a source file is set.
    /// </summary>
    private void ToggleModelImportTextures()
    {
        _modelImportOptions.ImportTextures = !_modelImportOptions.ImportTextures;
        _modelImportReviewCurrent = false;
        RefreshModelImportOptions();
        RefreshModelImportMaterials();
        if (_modelImportInspection != null && !string.IsNullOrEmpty(_modelImportOptions.SourcePath)) ReviewModelImport();
    }

    /// <summary>
    /// The busy flag is stored even before the dialog is built. Control states are applied only
    /// once it exists.
    /// </summary>
    private void SetModelImportBusy(bool busy)
    {
        _modelImportBusy = busy;
        if (_modelImportModal == null) return;
        // Settings are editable only when idle and before a result exists. After an import only
        // the primary button can remain active.
        var ready = !busy && _modelImportResult == null;
        foreach (var control in _modelImportSettings) control.interactable = ready;
        // The model chooser needs more than one discovered model, and the material chooser needs
        // more than one material; a missing inspection counts as zero.
        _modelImportModelsDropdown.interactable = ready && _modelImportModels.Length > 1;
        _modelImportMaterialsDropdown.interactable = ready && (_modelImportInspection?.Materials?.Count ?? 0) > 1;
        for (var i = 0; i < _modelImportMapChoices.Count; i++)
            _modelImportMapChoices[i].interactable = _modelImportMapBrowse[i].interactable = ready && _modelImportOptions.ImportTextures && CurrentModelImportMaterial() != null;
        // Stays enabled after a result so the label can act as Add to scene. With several models
        // it also needs one to be chosen.
        _modelImportPrimary.interactable = !busy && (_modelImportModels.Length <= 1 ||
            _modelImportSelectedModel >= 0);
        _modelImportPrimaryLabel.text = _modelImportResult != null ? "Add to scene" : _modelImportReviewCurrent ? "Import" : "Review materials";
    }

    /// <summary>
    /// Cancels any running operation and collapses open dropdown lists before hiding. Null checks
    /// cover a close before the dialog was ever built.
    /// </summary>
    private void CloseModelImporter()
    {
        _modelImportCancellation?.Cancel();
        _modelImportModelsDropdown?.Hide();
        _modelImportMaterialsDropdown?.Hide();
        foreach (var choices in _modelImportMapChoices) choices.Hide();
        if (_modelImportModal != null) _modelImportModal.gameObject.SetActive(false);
    }

    private void SuggestModelImportName(string path)
    {
        // Strips whitespace and surrounding quotes, as in pasted paths. For example,
        // "C:\m\Car.glb" with its quotes becomes "Car".
        var suggestion =
            Path.GetFileNameWithoutExtension(path.Trim().Trim('"'));
        // Overwrites the name only if it is blank or still equals the last suggestion, so a name
        // the user typed survives a source change.
        if (string.IsNullOrWhiteSpace(_modelImportName.text) || _modelImportName.text == _modelImportSuggestedName)
            _modelImportName.SetTextWithoutNotify(suggestion);
        _modelImportSuggestedName = suggestion;
        RefreshModelImportName();
    }

    /// <summary>
    /// Returns false only when the availability check throws. ReviewModelImport stops on that
    /// value.
    /// </summary>
    private bool RefreshModelImportName()
    {
        var name = _modelImportName.text;
        if (string.IsNullOrWhiteSpace(name))
        {
            // With a blank name and no source there is nothing to check yet, which counts as
            // success.
            if (string.IsNullOrEmpty(_modelImportOptions.SourcePath)) return true;
            name = Path.GetFileNameWithoutExtension(_modelImportOptions.SourcePath);
            _modelImportSuggestedName = name;
        }
        // Decides whether the field still holds a suggestion. If it does, the adjusted free name
        // becomes the new suggestion and later source changes may replace it.
        var automatic = string.IsNullOrWhiteSpace(_modelImportName.text)
            || _modelImportName.text == _modelImportSuggestedName;
        try
        {
            // SuggestAvailableName checks the name against the user models folder. Its result is
            // written both to the field and to the import options.
            var available = ModelImportService.SuggestAvailableName(SPTVFXWorldEditorController.UserModelsDirectory, name);
            _modelImportName.SetTextWithoutNotify(available);
            _modelImportOptions.Name = available;
            if (automatic) _modelImportSuggestedName = available;
            return true;
        }
        catch (Exception error)
        {
            SetModelImportError("Could not check model name: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// BrowseModelImport passes cancel = false because it calls this from inside its own running
    /// operation and must not cancel itself.
    /// </summary>
    private void InvalidateModelImportSource(string path, bool cancel)
    {
        if (cancel) _modelImportCancellation?.Cancel();
        _modelImportReviewCurrent = false;
        _modelImportInspection = null;
        _modelImportModels = Array.Empty<string>();
        _modelImportSelectedModel = -1;
        _modelImportOptions.SourcePath = null;
        _modelImportOptions.PackageDirectory = null;
        _modelImportOptions.TextureBindings = new List<ModelImportMaterialBinding>();
        _modelImportOptions.TextureDirectory = null;
        _modelImportTextures.SetTextWithoutNotify("");
        // Only non-folder input proposes a name. A folder waits for a model to be chosen from it.
        // ArgumentException from the path calls is ignored so a half-typed path cannot break
        // editing.
        try { if (!Directory.Exists(path.Trim().Trim('"'))) SuggestModelImportName(path); }
        catch (ArgumentException) { }
        RefreshModelImportMaterials();
    }

    private void ApplyModelImportDiscovery(string directory, string[] models)
    {
        // A null discovery result is treated as an empty list.
        _modelImportModels = models ?? Array.Empty<string>();
        _modelImportSelectedModel = -1;
        _modelImportInspection = null;
        _modelImportReviewCurrent = false;
        _modelImportOptions.PackageDirectory = directory;
        _modelImportOptions.SourcePath = null;
        _modelImportOptions.TextureBindings = new List<ModelImportMaterialBinding>();
        // The source box shows the folder, while SourcePath stays empty until a model is chosen.
        _modelImportSource.SetTextWithoutNotify(directory);
        // A folder with exactly one model selects it automatically.
        if (_modelImportModels.Length == 1) SetModelImportSource(0);
        var labels = new List<string> { "Choose a model…" };
        labels.AddRange(_modelImportModels.Select(ModelImportPathLabel));
        // Dropdown value is the model index + 1 because of the placeholder. No selection (-1)
        // shows the placeholder, and an auto-selected model 0 shows entry 1.
        SetVehicleChoices(_modelImportModelsDropdown, labels, _modelImportSelectedModel + 1);
        RefreshModelImportMaterials();
    }

    /// <summary>
    /// Out-of-range indexes are ignored. A valid pick resets bindings, inspection and material
    /// selection, since they belong to the previous model.
    /// </summary>
    private void SetModelImportSource(int index)
    {
        if (index < 0 || index >= _modelImportModels.Length) return;
        _modelImportSelectedModel = index;
        _modelImportOptions.SourcePath = _modelImportModels[index];
        _modelImportOptions.TextureBindings = new List<ModelImportMaterialBinding>();
        _modelImportInspection = null; _modelImportSelectedMaterial = 0; _modelImportReviewCurrent = false;
        SuggestModelImportName(_modelImportOptions.SourcePath);
        RefreshModelImportMaterials();
    }

    private void SelectModelImportModel(int index)
    {
        // Ignores picks while busy, past the end of the list, or equal to the current selection,
        // so re-choosing a model does not start another review.
        if (_modelImportBusy || index >= _modelImportModels.Length || index == _modelImportSelectedModel) return;
        // The placeholder (-1) clears the chosen model without starting a review.
        if (index < 0)
        {
            _modelImportSelectedModel = -1;
            _modelImportOptions.SourcePath = null;
            _modelImportOptions.TextureBindings = new List<ModelImportMaterialBinding>();
            _modelImportInspection = null; _modelImportReviewCurrent = false;
            RefreshModelImportMaterials();
            _modelImportStatus.text = "Choose which model to import from this folder.";
            return;
        }
        SetModelImportSource(index);
        ReviewModelImport();
    }

    /// <summary>
    /// Marks the review current, which switches the primary label to Import.
    /// </summary>
    private void ApplyModelImportInspection(ModelImportInspection inspection)
    {
        _modelImportInspection = inspection;
        _modelImportReviewCurrent = true;
        // Keeps the selected material inside the new list. Selection 5 with 3 materials becomes 2,
        // and zero materials gives 0.
        _modelImportSelectedMaterial = Mathf.Clamp(_modelImportSelectedMaterial, 0, Mathf.Max(0, (inspection.Materials?.Count ?? 0) - 1));
        RefreshModelImportMaterials();
        _modelImportStatus.text = "Review the detected materials, then import. Choose a map where a match needs your help.";
        _modelImportStatus.color = TextColor;
        _modelImportProgressFill.sizeDelta = new Vector2(0f, 3f);
        RefreshModelImportName();
    }

    /// <summary>
    /// async void entry point for UI events. Storing a new CancellationTokenSource makes any
    /// earlier operation stale, so its late results are dropped.
    /// </summary>
    private async void ReviewModelImport()
    {
        if (_modelImportBusy || _modelImportResult != null) return;
        var operation = new CancellationTokenSource();
        _modelImportCancellation = operation;
        SetModelImportBusy(true);
        try { await ReviewModelImport(operation); }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (ModelImportOperationCurrent(operation)) SetModelImportError("Could not read model: " + error.Message); }
        finally { FinishModelImportOperation(operation); }
    }

    private async Task ReviewModelImport(CancellationTokenSource operation)
    {
        // The review stays stale until an inspection is applied, even if a step returns early.
        _modelImportReviewCurrent = false;
        var input = _modelImportSource.text.Trim().Trim('"');
        // Without a chosen SourcePath, the typed text decides the path: a folder triggers
        // discovery, anything else is used directly as the model file.
        if (string.IsNullOrEmpty(_modelImportOptions.SourcePath))
        {
            if (Directory.Exists(input))
            {
                _modelImportStatus.text = "Finding models in this folder…";
                var discovered = await ModelImportService.DiscoverModelsAsync(input, operation.Token);
                if (!ModelImportOperationCurrent(operation)) return;
                ApplyModelImportDiscovery(Path.GetFullPath(input), discovered);
                // With no models or several, the user must act first. With exactly one,
                // ApplyModelImportDiscovery has already set SourcePath, so the code continues to
                // inspection.
                if (discovered.Length == 0) { _modelImportStatus.text = "No GLB or FBX models were found in this folder or its subfolders."; return; }
                if (discovered.Length > 1) { _modelImportStatus.text = "Choose which model to import. Its textures will be found throughout the selected folder."; return; }
            }
            else { _modelImportOptions.SourcePath = input; _modelImportOptions.PackageDirectory = null; SuggestModelImportName(input); }
        }
        // Stops if the name could not be checked; the error is already shown.
        if (!RefreshModelImportName()) return;
        _modelImportOptions.Name = _modelImportName.text;
        // An empty override box is passed as is.
        _modelImportOptions.TextureDirectory = _modelImportTextures.text;
        _modelImportStatus.text = "Reading materials and finding textures…";
        // The inspection result is applied only if no newer operation has replaced this one.
        var inspection = await ModelImportService.InspectAsync(_modelImportOptions, ModelImporterDirectory, ModelImportProgressFor(operation), operation.Token);
        if (ModelImportOperationCurrent(operation)) ApplyModelImportInspection(inspection);
    }

    private async void BrowseModelImport(string kind, int channel = -1)
    {
        if (_modelImportBusy) return;
        // The material is captured before the dialog awaits, so a texture is bound to the material
        // that was selected when Browse was pressed.
        var material = CurrentModelImportMaterial();
        var operation = new CancellationTokenSource();
        _modelImportCancellation = operation;
        SetModelImportBusy(true);
        _modelImportStatus.text = kind == "package" ? "Choose the model's folder in the Windows dialog…"
            : kind == "folder" ? "Choose a texture folder in the Windows dialog…"
            : kind == "texture" ? "Choose the texture image in the Windows dialog…"
            : "Choose a GLB or FBX in the Windows dialog…";
        try
        {
            // A "package" pick uses the folder picker. A null path means the dialog was dismissed,
            // and current choices are kept.
            var path = await PickImportPath(kind == "package" ? "folder" : kind, operation.Token);
            if (!ModelImportOperationCurrent(operation)) return;
            if (path == null) { _modelImportStatus.text = "Selection canceled. Your current choices are unchanged."; return; }
            if (kind == "texture")
            {
                // A texture pick with no material or channel ends quietly without a new review.
                if (material == null || channel < 0) return;
                SetModelImportBinding(material, channel, path);
                await ReviewModelImport(operation); return;
            }
            if (kind == "folder") { _modelImportTextures.SetTextWithoutNotify(path); await ReviewModelImport(operation); return; }
            // The path is set without notify so the source listener does not cancel this
            // operation. The source is then invalidated without cancelling and reviewed within the
            // same operation.
            _modelImportSource.SetTextWithoutNotify(path);
            InvalidateModelImportSource(path, false);
            await ReviewModelImport(operation);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        { if (ModelImportOperationCurrent(operation)) SetModelImportError("Could not read selection: " + error.Message + " You can also paste a source or texture-folder path."); }
        finally { FinishModelImportOperation(operation); }
    }
}
