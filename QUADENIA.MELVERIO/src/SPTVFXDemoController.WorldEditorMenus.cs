using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using EFT;
using Movement;
using DrakiaXYZ.VersionChecker;
#if SPTVFX_HAS_SPT
using BepInEx.Configuration;
#endif

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
    private void CommitWorldEditorLightInputs()
    {
        if (!SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Light"))
        {
            return;
        }

        ApplyWorldEditorLightValuesLive();
        SPTVFXWorldEditorController.EndSelectionParameterEdit();
    }

    private void ApplyWorldEditorFlickerValuesLive()
    {
        SPTVFXWorldEditorController.SelectionParameters parameters = SPTVFXWorldEditorController.GetSelectionParameters();
        if (parameters == null || !parameters.IsLight || parameters.Multiple)
        {
            return;
        }

        SPTVFXWorldEditorController.SetSelectedLightFlickerLive(
            _worldEditorPendingFlickerEnabled,
            string.IsNullOrEmpty(_worldEditorPendingFlickerPreset) ? parameters.LightFlickerPreset : _worldEditorPendingFlickerPreset,
            ReadInspectorNumber(_worldEditorFlickerAmountInput, parameters.LightFlickerAmount),
            ReadInspectorNumber(_worldEditorFlickerSpeedInput, parameters.LightFlickerSpeed),
            _worldEditorPendingFlickerSeed);
    }
    private void CommitWorldEditorFlickerInputs()
    {
        if (!SPTVFXWorldEditorController.BeginSelectionParameterEdit("Edit Light Flicker"))
        {
            return;
        }

        ApplyWorldEditorFlickerValuesLive();
        SPTVFXWorldEditorController.EndSelectionParameterEdit();
    }

    private void ToggleWorldEditorFlicker()
    {
        if (!SPTVFXWorldEditorController.BeginSelectionParameterEdit("Toggle Light Flicker"))
        {
            return;
        }

        _worldEditorPendingFlickerEnabled = !_worldEditorPendingFlickerEnabled;
        ApplyWorldEditorFlickerValuesLive();
        SPTVFXWorldEditorController.EndSelectionParameterEdit();
        UpdateWorldEditorInspector();
    }

    private void CycleWorldEditorFlickerPreset()
    {
        ShowWorkspaceChoices(
            (RectTransform)_worldEditorFlickerPresetLabel.transform.parent,
            new[] { "Fluorescent", "Candle", "Electrical", "Pulse", "Strobe" },
            SetWorldEditorFlickerPreset);
    }

    private void SetWorldEditorFlickerPreset(string preset)
    {
        _worldEditorPendingFlickerPreset = preset;
        if (!SPTVFXWorldEditorController.BeginSelectionParameterEdit("Change Flicker Preset"))
        {
            return;
        }

        ApplyWorldEditorFlickerValuesLive();
        SPTVFXWorldEditorController.EndSelectionParameterEdit();
        UpdateWorldEditorInspector();
    }

    private void RerollWorldEditorFlickerSeed()
    {
        _worldEditorPendingFlickerSeed = UnityEngine.Random.Range(1, int.MaxValue);
        if (!SPTVFXWorldEditorController.BeginSelectionParameterEdit("Reroll Flicker Pattern"))
        {
            return;
        }

        ApplyWorldEditorFlickerValuesLive();
        SPTVFXWorldEditorController.EndSelectionParameterEdit();
        UpdateWorldEditorInspector();
    }

    private void BuildWorldEditorContextMenus()
    {
        _worldEditorContextMenu = Rect("World Editor Context Menu", _canvasObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(256f, 294f), Vector2.zero);
        Image(_worldEditorContextMenu, EditorPanel, true);
        Image(TopStretch("Accent", _worldEditorContextMenu, 0f, 0f, 0f, 2f), Accent);
        Text("Title", _worldEditorContextMenu, "CREATE / EDIT", 10, FontStyle.Bold, Accent, 12f, 8f, 232f, 20f);
        Button(_worldEditorContextMenu, "PASTE HERE", 12f, WorkspaceRowHeight, 232f, BoneCamRowHeight, () => { SPTVFXWorldEditorController.PasteAt(_worldEditorContextPosition); CloseWorldEditorPopups(); });
        Button(_worldEditorContextMenu, "DUPLICATE HERE", 12f, 72f, 232f, BoneCamRowHeight, () => { SPTVFXWorldEditorController.DuplicateSelectionAt(_worldEditorContextPosition); CloseWorldEditorPopups(); });
        Button(_worldEditorContextMenu, "NEW OBJECT...", 12f, 108f, 232f, BoneCamRowHeight, OpenWorldObjectPalette);
        Button(_worldEditorContextMenu, "NEW LIGHT...", 12f, 144f, 232f, BoneCamRowHeight, OpenWorldLightPalette);
        Button(_worldEditorContextMenu, "SPAWN ACTOR", 12f, 180f, 232f, BoneCamRowHeight, OpenActorSpawner);
        Button(_worldEditorContextMenu, "IMPORT MODEL...", 12f, 216f, 232f, BoneCamRowHeight, OpenModelImporter);
        _importedAnimatorContext = Button(_worldEditorContextMenu, "OPEN ANIMATOR", 12f, 252f, 232f, BoneCamRowHeight, OpenImportedAnimator);
        _importedAnimatorContext.gameObject.SetActive(false);
        _importedAnimatorContextCancel = Button(_worldEditorContextMenu, "CANCEL", 12f, 252f, 232f, 28f, CloseWorldEditorPopups, true);
        NormalizeContextMenuLabels(_worldEditorContextMenu);
        _worldEditorContextMenu.gameObject.SetActive(false);

        _worldEditorObjectPalette = Rect("World Object Palette", _canvasObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(700f, 594f), new Vector2(0f, 20f));
        Image(_worldEditorObjectPalette, EditorPanel, true);
        RectTransform objectPaletteHeader = BuildWorkspaceWindowHeader(
            _worldEditorObjectPalette,
            "NEW OBJECT",
            () => CloseWorkspacePanel(_worldEditorObjectPalette),
            274f);
        Button(objectPaletteHeader, "Import…", 432f, 6f, 108f, BoneCamRowHeight, OpenModelImporter, false, true);
        Button(objectPaletteHeader, "Refresh", 550f, 6f, 96f, BoneCamRowHeight, RefreshWorldEditorObjectCache, false, true);

        Text("PrimitiveLabel", _worldEditorObjectPalette, "PRIMITIVES", 9, FontStyle.Bold, Muted, WorkspaceInspectorInset, 44f, 664f, WorkspaceInspectorInset);
        string[] primitives = { "Cube", "Sphere", "Capsule", "Cylinder", "Plane" };
        for (int i = 0; i < primitives.Length; i++)
        {
            string primitive = primitives[i];
            Button(_worldEditorObjectPalette, primitive.ToUpperInvariant(), WorkspaceInspectorInset + i * 132f, 62f, 124f, 28f, () => { SPTVFXWorldEditorController.CreatePrimitiveAt(primitive, _worldEditorContextPosition); CloseWorldEditorPopups(); }, false, true);
        }
        Text("SearchLabel", _worldEditorObjectPalette, "SEARCH", 8, FontStyle.Bold, Muted, WorkspaceInspectorInset, 100f, 56f, 24f);
        _worldEditorObjectSearch = TextInput(_worldEditorObjectPalette, "name contains...", 78f, 96f, 604f, 28f);
        _worldEditorObjectSearch.onValueChanged.AddListener(delegate(string value) { ResetObjectBrowserScroll(); RebuildWorldObjectPalette(); });
        string[] categories = { "ALL", "IMPORTED", "PROPS", "WEAPONS", "ITEMS", "PARTS", "LIGHTS", "ARCH", "NATURE", "VEHICLES", "PREFABS" };
        Button categoryButton = null;
        categoryButton = Button(_worldEditorObjectPalette, "Category: ALL", WorkspaceInspectorInset, 132f, 210f, AnimatorRowHeight, () => SPTVFXChoiceMenu.Show(
            (RectTransform)categoryButton.transform,
            _font,
            categories.Select(c => Choice(c, () => { categoryButton.GetComponentInChildren<TextMeshProUGUI>().text = "Category: " + c + " ▾"; SetWorldEditorObjectCategory(c); }))));
        Button sourceButton = null;
        sourceButton = Button(_worldEditorObjectPalette, "All sources", 236f, 132f, 226f, AnimatorRowHeight, () => SPTVFXChoiceMenu.Show(
            (RectTransform)sourceButton.transform, _font, new[] { "All sources" }
                .Concat(_worldEditorObjectTemplates.Select(template => string.IsNullOrEmpty(template.ImportedModelId) ? template.Origin : "Imported")
                    .Distinct().OrderBy(v => v))
                .Select(c => Choice(c, () => { _catalogSource = c; sourceButton.GetComponentInChildren<TextMeshProUGUI>().text = c + " ▾"; ResetObjectBrowserScroll(); RebuildWorldObjectPalette(); }))));
        _catalogCategoryButton = categoryButton;
        _catalogSourceButton = sourceButton;
        _catalogIndexButton = Button(_worldEditorObjectPalette, "Index all maps…", 470f, 132f, 212f, AnimatorRowHeight, BuildAllMapCatalog);
        Text("MapLabel", _worldEditorObjectPalette, "OBJECT LIBRARY", 9, FontStyle.Bold, Muted, WorkspaceInspectorInset, 168f, 490f, WorkspaceInspectorInset);
        BuildObjectBrowserGrid();
        _worldEditorObjectPageLabel = Text("Results", _worldEditorObjectPalette, "", 10, FontStyle.Normal, Muted, WorkspaceInspectorInset, 550f, 664f, AnimatorRowHeight);
        _worldEditorObjectPalette.gameObject.SetActive(false);

        _worldEditorLightPalette = Rect("World Light Palette", _canvasObject.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(380f, 282f), new Vector2(0f, BoneCamRowHeight));
        Image(_worldEditorLightPalette, EditorPanel, true);
        BuildWorkspaceInspectorHeader(_worldEditorLightPalette, "NEW CINEMATIC LIGHT", null);
        Button(_worldEditorLightPalette, "FIXTURE LIGHT  /  POINT + SPOT", 16f, 54f, 348f, 38f, () => CreateContextLight("PointSpot"), false, true);
        Button(_worldEditorLightPalette, "POINT LIGHT", 16f, 100f, 348f, 38f, () => CreateContextLight("Point"), false, true);
        Button(_worldEditorLightPalette, "SPOT LIGHT", 16f, 146f, 348f, 38f, () => CreateContextLight("Spot"), false, true);
        Button(_worldEditorLightPalette, "DIRECTIONAL LIGHT", 16f, 192f, 348f, 38f, () => CreateContextLight("Directional"), false, true);
        Button(_worldEditorLightPalette, "CANCEL", 16f, 238f, 348f, 28f, () => CloseWorkspacePanel(_worldEditorLightPalette), false, true);
        _worldEditorLightPalette.gameObject.SetActive(false);
    }
    private void BuildExitDemoModal()
    {
        _exitDemoModal = Rect("Exit Demo Modal", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        Image(_exitDemoModal, new Color(0f, 0f, 0f, 0.78f), true);
        RectTransform card = Rect("Exit Demo Card", _exitDemoModal, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(420f, 268f), Vector2.zero);
        Image(card, EditorPanel, true);
        BuildWorkspaceWindowHeader(card, "EXIT DEMO", CloseExitDemoModal, 48f);
        MakeWorkspaceDialogMovable(card);
        Text("Description", card, "Choose what happens to the current playback workspace.", 9, FontStyle.Bold, TextColor, WorkspaceInspectorInset, 46f, 384f, 22f).enableWordWrapping = true;
        _exitDemoStatusLabel = Text("Status", card, string.Empty, 9, FontStyle.Bold, Muted, WorkspaceInspectorInset, 68f, 384f, BoneCamRowHeight);
        _exitDemoStatusLabel.enableWordWrapping = true;
        IconButton(card, EditorIcon.Save, "Save and exit", WorkspaceInspectorInset, 106f, 168f, 34f, SaveAndExitDemo, "Save this project and leave demo playback");
        IconButton(card, EditorIcon.Logout, "Exit without saving", 202f, 106f, 200f, 34f, ExitDemoWithoutSaving, "Leave playback without saving current edits", true);
        IconButton(card, EditorIcon.Cancel, "Cancel", WorkspaceInspectorInset, 150f, 384f, BoneCamRowHeight, CloseExitDemoModal, "Return to editing");
        IconButton(card, EditorIcon.Logout, "Quit to Desktop", WorkspaceInspectorInset, 190f, 384f, WorkspaceRowHeight, QuitToDesktopFromExitModal, "Quit the game", true);
        Text("Quit Hint", card, "Quit to Desktop closes the game immediately and does not save pending edits.", 8, FontStyle.Bold, Muted, WorkspaceInspectorInset, 232f, 384f, 22f).alignment = TextAlignmentOptions.Midline;
        _exitDemoModal.gameObject.SetActive(false);
    }

    private void OpenExitDemoModal()
    {
        if (_exitDemoModal == null)
        {
            return;
        }

        CloseWorldEditorPopups();
        _exitDemoStatusLabel.text = CurrentWorkspaceIsProject
            ? _projectDirty ? "This project has pending edits." : "This project is currently saved."
            : "Save and exit creates a project with your edits. The raid recording stays unchanged.";
        _exitDemoStatusLabel.color = _projectDirty ? new Color(1f, 0.68f, 0.25f, 1f) : Muted;
        _exitDemoModal.gameObject.SetActive(true);
        _exitDemoModal.SetAsLastSibling();
    }

    private void CloseExitDemoModal()
    {
        if (_exitDemoModal != null)
        {
            _exitDemoModal.gameObject.SetActive(false);
        }
    }

    private void ExitDemoWithoutSaving()
    {
        CloseExitDemoModal();
        ExitDemoMode();
    }

    private void SaveAndExitDemo()
    {
        if (_saveInProgress)
        {
            _exitDemoStatusLabel.text = "A project save is already running. Waiting to exit...";
            _exitDemoStatusLabel.color = Accent;
            StartCoroutine(WaitForProjectSaveAndExit());
            return;
        }

        bool flushed = SPTVFXWorldEditorController.FlushPendingEdits();
        bool started = SaveCurrentProject();
        if (!flushed || !started)
        {
            _exitDemoStatusLabel.text = "Save could not be started: " + LastOperationMessage;
            _exitDemoStatusLabel.color = new Color(1f, 0.42f, 0.34f, 1f);
            return;
        }

        _exitDemoStatusLabel.text = "Saving project...";
        _exitDemoStatusLabel.color = Accent;
        StartCoroutine(WaitForProjectSaveAndExit());
    }

    private IEnumerator WaitForProjectSaveAndExit()
    {
        while (_saveInProgress || !_watchRaidSaveTask.IsCompleted)
        {
            yield return null;
        }

        if (!string.IsNullOrEmpty(_lastValidationError) || _projectDirty || string.IsNullOrEmpty(_activeProjectFilePath))
        {
            if (_exitDemoStatusLabel != null)
            {
                _exitDemoStatusLabel.text = "Save incomplete: " + (string.IsNullOrEmpty(_lastValidationError)
                    ? "The replay still has unsaved changes. Retry Save and exit."
                    : _lastValidationError);
                _exitDemoStatusLabel.color = new Color(1f, 0.42f, 0.34f, 1f);
            }

            yield break;
        }

        CloseExitDemoModal();
        ExitDemoMode();
    }

    private void QuitToDesktopFromExitModal()
    {
        CloseExitDemoModal();
        Application.Quit();
    }

    private void ShowWorldEditorContextMenu(Vector2 screenPosition, Vector3 worldPosition, Vector3 worldNormal)
    {
        bool hasImportedAnimation = SPTVFXWorldEditorController.GetSelectedImportedAnimation() != null;
        _importedAnimatorContext.gameObject.SetActive(hasImportedAnimation);
        _worldEditorContextMenu.sizeDelta = new Vector2(256f, hasImportedAnimation ? 330f : 294f);
        SetPanelRect(_importedAnimatorContextCancel.GetComponent<RectTransform>(), 12f, hasImportedAnimation ? 288f : 252f, 232f, 28f);

        if (_worldEditorContextMenu == null || !SPTVFXWorldEditorController.IsEditMode)
        {
            return;
        }

        CloseWorldEditorPopups();
        _worldEditorContextPosition = worldPosition;
        _worldEditorContextNormal = worldNormal.sqrMagnitude > 0.001f ? worldNormal.normalized : Vector3.up;
        RectTransform root = _canvasObject.transform as RectTransform;
        Vector2 localPosition;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(root, screenPosition, _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera, out localPosition);
        Vector2 half = _worldEditorContextMenu.sizeDelta * 0.5f + Vector2.one * 8f;
        localPosition.x = Mathf.Clamp(localPosition.x, root.rect.xMin + half.x, root.rect.xMax - half.x);
        localPosition.y = Mathf.Clamp(localPosition.y, root.rect.yMin + half.y, root.rect.yMax - half.y);
        _worldEditorContextMenu.anchoredPosition = localPosition;
        _worldEditorContextMenu.gameObject.SetActive(true);
        _worldEditorContextMenu.SetAsLastSibling();
    }

    private void OpenWorldObjectPalette()
    {
        if (_worldEditorObjectCategory == "PREFABS") ReadPrefabLibrary();
        if (_worldEditorContextMenu != null)
        {
            _worldEditorContextMenu.gameObject.SetActive(false);
        }

        _worldEditorObjectTemplates = SPTVFXWorldEditorController.GetObjectTemplates();
        ResetObjectBrowserScroll();
        RebuildWorldObjectPalette();
        _worldEditorObjectPalette.gameObject.SetActive(true);
        _worldEditorObjectPalette.SetAsLastSibling();
    }

    private void RefreshWorldEditorObjectCache()
    {
        if (_worldEditorObjectCategory == "PREFABS") { RefreshPrefabBrowsers(); return; }
        _worldEditorObjectTemplates.Clear();
        SPTVFXWorldEditorController.RefreshObjectTemplateCache();
        RebuildWorldObjectPalette();
    }

    internal static void RefreshCatalogProgress()
    {
        SPTVFXDemoController instance = _instance;
        if (instance?._worldEditorObjectPalette == null)
        {
            return;
        }

        TextMeshProUGUI label = instance._worldEditorObjectPalette.GetComponentsInChildren<TextMeshProUGUI>(true)
            .FirstOrDefault(t => t.name == "MapLabel");
        if (label != null)
        {
            label.text = SceneObjectCatalog.Building
                ? SceneObjectCatalog.Status
                : NativeObjectCatalog.Building
                    ? NativeObjectCatalog.Status
                    : "OBJECT LIBRARY / CURRENT MAP + TARKOV ASSETS";
        }

        if (instance._catalogIndexButton != null)
        {
            instance._catalogIndexButton.GetComponentInChildren<TextMeshProUGUI>(true).text = SceneObjectCatalog.Building
                ? "Stop indexing"
                : "Index all maps…";
        }
    }

    private void RebuildWorldObjectPalette()
    {
        if (_worldEditorObjectRows == null) return;
        ClearObjectBrowserCells();

        if (_catalogCategoryButton != null) _catalogCategoryButton.GetComponentInChildren<TextMeshProUGUI>(true).text = "Category: " + _worldEditorObjectCategory + " ▾";
        if (_catalogSourceButton != null) _catalogSourceButton.GetComponentInChildren<TextMeshProUGUI>(true).text = _catalogSource + " ▾";
        RefreshCatalogProgress();
        foreach (KeyValuePair<string, UnityEngine.UI.Button> pair in _objectBrowserTabs) pair.Value.targetGraphic.color = pair.Key == _worldEditorObjectCategory ? SPTVFXUITheme.Selected : EditorControl;
        TextMeshProUGUI label = _worldEditorObjectPalette.GetComponentsInChildren<TextMeshProUGUI>(true)
            .FirstOrDefault(t => t.name == "MapLabel");
        if (label != null) {
            label.text = _worldEditorObjectCategory == "PREFABS" ? "PREFAB LIBRARY / CLICK TO PLACE AT CURSOR LOCATION"
                : SceneObjectCatalog.Building ? SceneObjectCatalog.Status
                : NativeObjectCatalog.Building ? NativeObjectCatalog.Status : "OBJECT LIBRARY / CURRENT MAP + TARKOV ASSETS";
        }
        if (_worldEditorObjectCategory == "PREFABS") { RebuildObjectBrowserPrefabs(); return; }
        if (!SPTVFXWorldEditorController.ObjectTemplateCacheReady && _worldEditorObjectCategory != "IMPORTED")
        {
            ConfigureObjectBrowserGrid(0, 5, 116f, null);
            if (_worldEditorObjectPageLabel != null) _worldEditorObjectPageLabel.text = "SCANNING MAP OBJECTS...";
            Text("Loading", _worldEditorObjectRows, "Building the project object library in the background.", 11, FontStyle.Bold, Accent, 0f, WorkspaceInspectorInset, 664f, WorkspaceRowHeight).alignment = TextAlignmentOptions.Midline;
            return;
        }
        string search = (_worldEditorObjectSearch?.text ?? string.Empty).Trim();
        List<SPTVFXWorldEditorController.ObjectTemplate> filtered = _worldEditorObjectTemplates.Where(template => template != null && (_catalogSource == "All sources" || _catalogSource == (string.IsNullOrEmpty(template.ImportedModelId) ? template.Origin : "Imported"))
            && (_worldEditorObjectCategory == "ALL"
                || (_worldEditorObjectCategory == "IMPORTED" && !string.IsNullOrEmpty(template.ImportedModelId))
                || string.Equals(template.Category, _worldEditorObjectCategory, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(search) || (template.Name ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        ConfigureObjectBrowserGrid(filtered.Count, 5, 116f, index => BuildObjectCatalogCard(filtered[index], index).gameObject);
        if (filtered.Count == 0)
        {
            Text("Empty", _worldEditorObjectRows, "No objects match the current search and category.", 10, FontStyle.Bold, Muted, 0f, 8f, 664f, BoneCamRowHeight);
        }
    }

    private void SetWorldEditorObjectCategory(string category)
    {
        _worldEditorObjectCategory = string.IsNullOrEmpty(category) ? "ALL" : category;
        if (_worldEditorObjectCategory == "PREFABS") ReadPrefabLibrary();
        ResetObjectBrowserScroll();
        RebuildWorldObjectPalette();
    }

    private void OpenWorldLightPalette()
    {
        if (_worldEditorContextMenu != null)
        {
            _worldEditorContextMenu.gameObject.SetActive(false);
        }

        _worldEditorLightPalette.gameObject.SetActive(true);
        _worldEditorLightPalette.SetAsLastSibling();
    }

    private void CreateContextLight(string type)
    {
        SPTVFXWorldEditorController.CreateLightAt(type, _worldEditorContextPosition, _worldEditorContextNormal);
        CloseWorldEditorPopups();
    }

    private void CloseWorldEditorPopups()
    {
        if (_actorSpawnerWindow != null) _actorSpawnerWindow.gameObject.SetActive(false);
        if (_worldEditorContextMenu != null)
        {
            _worldEditorContextMenu.gameObject.SetActive(false);
        }
        if (_worldEditorObjectPalette != null)
        {
            _worldEditorObjectPalette.gameObject.SetActive(false);
        }
        if (_worldEditorLightPalette != null)
        {
            _worldEditorLightPalette.gameObject.SetActive(false);
        }
    }

    private void ToggleWorldEditorFromTimeline()
    {
        SPTVFXWorldEditorController.ToggleEditMode();
        if (!SPTVFXWorldEditorController.IsEditMode)
        {
            _worldEditorTimelineCollapsed = false;
        }

        RefreshAll(SPTVFXWorldEditorController.Status);
        UpdateWorldEditorToolbar();
    }
    }
}
