/*
 * Builds and runs the demo workspace's car-spawning flow: a searchable, windowed list of drivable
 * models, a modal that asks whether the car will be driven or follow a route, and placement on
 * ground found by raycasts from the main camera. When the modal opens, the spawn is stored as a
 * deferred callback. It runs only when a choice button is pressed, and only after it rechecks that
 * the same project is still open and no drive recording, load or export is running. A successful
 * spawn marks the project edited, reapplies and rebuilds the timeline, then selects the new track
 * in the route or drive inspector. The code also picks existing drivable cars under the mouse and
 * builds catalog item previews with their muzzle lights switched off. It assembles the whole
 * workspace canvas: command bar, scene browser, sub-windows, tooltip, hidden metadata labels and
 * its own event system.
 */
namespace QUADENIA.MELVERIO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using TMPro;
    using Comfort.Common;
    using EFT;
    using EFT.Animations;
    using EFT.CameraControl;
    using EFT.Communications;
    using EFT.InventoryLogic;
    using EFT.Interactive;
    using EFT.UI;
    using EFT.UI.Matchmaker;
    using EFT.UI.Settings;
    using EFT.UI.Stylization;
    using EFT.UI.Workspaces;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.PostProcessing;
    using UnityEngine.UI;
    using UnityEngine.Video;

    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Builds the use-choice modal once, hidden, for AskCarUse to show later. Only the two
        /// choice buttons reach CompleteCarSpawnChoice, which runs the stored spawn callback. The
        /// header close and Cancel call only CloseWorkspaceConfirmation and never invoke that
        /// callback.
        /// </summary>
        private void BuildCarSpawnChoice()
        {
            // Anchors from (0,0) to (1,1) with a zero size delta stretch this backdrop over the
            // whole canvas, so the 0.65-alpha black covers everything behind the centered card.
            _carSpawnChoice = Rect("Car use", _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(_carSpawnChoice, new Color(0f, 0f, 0f, 0.65f));
            RectTransform modal = Rect(
                "Car use card",
                _carSpawnChoice, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(560f, 290f), Vector2.zero);
            Image(modal, EditorPanel);
            BuildWorkspaceWindowHeader(modal, "SPAWN CAR", CloseWorkspaceConfirmation, 48f);
            MakeWorkspaceDialogMovable(modal);
            // The car name starts empty; AskCarUse writes the chosen model's name here each time
            // the modal opens.
            _carSpawnChoiceName = Text("Car", modal, "", 15, FontStyle.Bold, TextColor, 22f, 56f, 516f, 28f);
            Text("Prompt", modal, "How will you use this car?", 12, FontStyle.Normal, Muted, 22f, 88f, 516f, AnimatorRowHeight);
            Button(modal, "Driveable car", 22f, 126f, 248f, 40f,
                () => { CompleteCarSpawnChoice(CarUse.Driveable); });
            Button(modal, "Route car", 290f, 126f, 248f, 40f,
                () => { CompleteCarSpawnChoice(CarUse.Route); });
            Text("Drive help", modal, "Drive it yourself and record takes.", 11, FontStyle.Normal,
                Muted, 22f, 172f, 248f, WorkspaceHeaderHeight);
            Text("Route help", modal, "Draw a path and key its speed.", 11, FontStyle.Normal,
                Muted, 290f, 172f, 248f, WorkspaceHeaderHeight);
            Button(modal, "Cancel", 22f, 234f, 516f, 34f, CloseWorkspaceConfirmation);
            _carSpawnChoice.gameObject.SetActive(false);
        }
        /// <summary>
        /// Shows the modal for one car and stores a wrapped callback that runs the spawn only if
        /// conditions still hold when the user answers. The project is captured now, so a callback
        /// left over from an earlier project is inert. Example: the modal opens on project A, then
        /// B is loaded, then Driveable is pressed; _project != attempt, so nothing spawns.
        /// </summary>
        private void AskCarUse(string name, Action<CarUse> spawn)
        {
            // Runs before the new callback is assigned below, so closing the previous dialog
            // cannot touch the callback for this car.
            CloseWorkspaceConfirmation();
            // Playback stops while the user decides. The spawn time was already captured by
            // SpawnCarWithChoice, so pausing does not change it.
            PausePlayback();
            SPTVFXDemoProject attempt = _project;
            _carSpawnChoiceName.text = name;
            _carSpawnAction = use =>
            {
                // These checks repeat at press time because the replay world, workspace,
                // recording, loading or export state can all change while the modal stays open.
                if (_project != attempt || !_replayWorldReady ||
                    !CurrentWorkspaceIsProject ||
                    DriveRecording || _loadInProgress || _exporting) return;
                spawn(use);
            };
            _carSpawnChoice.gameObject.SetActive(true);
            // Moving the backdrop to the last sibling draws the modal above any canvas children
            // created or reordered after it was built.
            _carSpawnChoice.SetAsLastSibling();
        }
        /// <summary>
        /// Copies the stored callback into a local before closing the dialog, so the callback still
        /// runs after the close. A null callback does nothing.
        /// </summary>
        private void CompleteCarSpawnChoice(CarUse use)
        {
            Action<CarUse> action = _carSpawnAction;
            CloseWorkspaceConfirmation();
            if (action != null) action(use);
        }
        /// <summary>
        /// Routes a placement through the use-choice modal. The playhead is read before the modal
        /// opens, so the new track starts at the time shown when the user asked, not when they
        /// answered.
        /// </summary>
        private void SpawnCarWithChoice(SPTVFXWorldEditorController.ObjectTemplate model, Vector3 ground, float heading)
        {
            float at = _playhead;
            AskCarUse(model.Name, use =>
            {
                try
                {
                    CloseParkedVehicleSetup();
                    // The new track joins _project.Tracks through the supplied callback.
                    // SelectDrivableCar below finds it there with IndexOf, so it must be added
                    // before selection.
                    DemoTimelineTrack track = SPTVFXWorldEditorController.SpawnDrivableCar(
                        model, ground, heading, at, t => _project.Tracks.Add(t), use);
                    // Marks the project edited, applies the timeline to the scene, rebuilds the
                    // timeline UI, then refreshes every view. This brings the new car into all of
                    // them before it is selected.
                    MarkProjectEdited();
                    ApplyTimeline();
                    RebuildTimeline();
                    RefreshAll(null);
                    // The browser hides only when every earlier step succeeds. A throw jumps to
                    // the catch, so the window stays open after a failure.
                    _carSpawnerWindow.gameObject.SetActive(false);
                    SelectDrivableCar(track);
                    ShowEditorNotification(
                        "Placed " + track.TargetName + " as a " +
                        (use == CarUse.Route ? "route" : "driveable") + " car.", false);
                }
                catch (Exception exception)
                {
                    // The exception is shown to the user and logged here and does not leave the
                    // button handler. The project may already hold the track if the throw came
                    // after it was added.
                    ShowEditorNotification("Cannot spawn car: " + exception.Message, true);
                    DemoError("Car spawning failed", exception);
                }
            });
        }
        /// <summary>
        /// Places a picked template by one of three paths: a humanoid model, an imported vehicle
        /// through the use-choice modal, or a plain template created directly. Popups close on
        /// every path; for vehicles they close at once while the modal waits.
        /// </summary>
        private void PlaceObjectTemplate(SPTVFXWorldEditorController.ObjectTemplate template, Vector3 position)
        {
            if (TryPlaceHumanoidModel(template, position)) { CloseWorldEditorPopups(); return; }
            if (template.Category == "VEHICLES" &&
                SPTVFXImportedModelData.ValidId(template.ImportedModelId))
            {
                // The car faces the main camera's yaw, or 0 degrees when there is no main camera.
                SpawnCarWithChoice(
                    template, position,
                    Camera.main != null ? Camera.main.transform.eulerAngles.y : 0f);
            }
            else SPTVFXWorldEditorController.CreateTemplateAt(template, position);
            CloseWorldEditorPopups();
        }
        /// <summary>
        /// Builds the browser as six reused row buttons over a scroll control. Slot i always shows
        /// filtered car _carSpawnerPage + i, so the page field is a first-visible index, not a page
        /// number.
        /// </summary>
        private void BuildCarSpawner()
        {
            _carSpawnerWindow = Top("Car spawner", _canvasObject.transform, 0f, 0f, 560f, 450f);
            Image(_carSpawnerWindow, EditorPanel);
            BuildWorkspaceInspectorHeader(_carSpawnerWindow, "CAR SPAWNER", () => CloseWorkspacePanel(_carSpawnerWindow));
            _carSpawnerSearch = TextInput(_carSpawnerWindow, "Find a car", WorkspaceInspectorInset, 54f, 524f, BoneCamRowHeight);
            // Any edit to the search text returns the list to the first match before refreshing.
            _carSpawnerSearch.onValueChanged.AddListener(_ =>
            {
                _carSpawnerPage = 0;
                RefreshCarSpawner();
            });
            for (int slot = 0; slot < 6; slot++)
            {
                // A per-iteration copy gives each click handler its own slot number instead of the
                // loop's final value.
                int index = slot;
                _carSpawnerRows.Add(Button(
                    _carSpawnerWindow, "", WorkspaceInspectorInset, 96 + (slot * 40), 524f, 34f,
                    () => SpawnCarFromBrowser(index)));
            }
            // Six rows at a 40 pixel pitch fill this 240 pixel collection; the last row spans 200
            // to 234.
            RectTransform collection = Top("Vehicle collection", _carSpawnerWindow, WorkspaceInspectorInset, 96f, 524f, 240f);
            for (int index = 0; index < _carSpawnerRows.Count; index++)
            {
                RectTransform row = (RectTransform)_carSpawnerRows[index].transform;
                // With worldPositionStays set to false, the row's layout is reset inside the
                // collection, and SetPanelRect then stacks the rows at index * 40.
                row.SetParent(collection, false);
                SetPanelRect(row, 0f, index * 40, 508f, 34f);
            }
            // The scroll control reports a first-visible offset for a six-row window; it becomes
            // the page and the rows are redrawn.
            _carSpawnerScroll = SPTVFXCatalogScroll.Create(collection, 6,
                offset =>
                {
                    _carSpawnerPage = offset;
                    RefreshCarSpawner();
                });
            _carSpawnerStatus = Text("Cars", _carSpawnerWindow, "", 11, FontStyle.Normal, Muted, 134f, 344f, 292f, 28f);
            Text("Help", _carSpawnerWindow, "Choose a model, then choose Driveable car or Route car.\n" +
                "The car is placed on the ground ahead of the camera.", 11, FontStyle.Normal,
                Muted, WorkspaceInspectorInset, 391f, 524f, 43f);
            _carSpawnerWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Refuses unless a project is open in a ready replay world with no drive recording. The
        /// drivable model list is fetched again on each open and cached; filtering and spawning
        /// read only that cache.
        /// </summary>
        private void OpenCarSpawner()
        {
            if (!_replayWorldReady || !CurrentWorkspaceIsProject || DriveRecording)
            {
                ShowEditorNotification("Open a project in demo playback before spawning a car.", false);
                return;
            }
            CloseParkedVehicleSetup();
            _carSpawnerModels = SPTVFXWorldEditorController.DrivableModels();
            _carSpawnerWindow.gameObject.SetActive(true);
            FocusWorkspacePanel(_carSpawnerWindow);
            RefreshCarSpawner();
        }
        /// <summary>
        /// Keeps models whose name contains the trimmed search text, ignoring case, in cache order.
        /// An empty search keeps every model because IndexOf of an empty string returns 0. Refresh
        /// and spawn both call this, so a slot maps to the same car while the text and cache stay
        /// unchanged.
        /// </summary>
        private SPTVFXWorldEditorController.ObjectTemplate[] FilteredCars()
        {
            return _carSpawnerModels
                .Where(m => m.Name.IndexOf(_carSpawnerSearch.text.Trim(),
                    StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }
        private void RefreshCarSpawner()
        {
            SPTVFXWorldEditorController.ObjectTemplate[] cars = FilteredCars();
            // Clamps the offset so the last window is full when possible. Example: with 9 cars the
            // maximum is 3, so an offset of 5 becomes 3 and shows cars 3 to 8. With 4 or fewer
            // cars the offset is always 0.
            _carSpawnerPage = Mathf.Clamp(_carSpawnerPage, 0,
                Math.Max(0, cars.Length - 6));
            _carSpawnerScroll.SetState(cars.Length, _carSpawnerPage);
            for (int slot = 0; slot < _carSpawnerRows.Count; slot++)
            {
                int index = _carSpawnerPage + slot;
                Button button = _carSpawnerRows[slot];
                // Rows past the end of the filtered list are hidden rather than left showing stale
                // names.
                button.gameObject.SetActive(index < cars.Length);
                if (index < cars.Length)
                    button.GetComponentInChildren<TextMeshProUGUI>().text =
                        "Spawn  /  " + cars[index].Name;
            }
            _carSpawnerStatus.text = cars.Length == 0 ? "No installed cars match." :
                cars.Length + " cars  /  scroll to browse";
        }
        /// <summary>
        /// Resolves a clicked row to a car by filtering again, then finds ground. The guards match
        /// the modal's press-time checks, and clicks are ignored while any of them fail.
        /// </summary>
        private void SpawnCarFromBrowser(int slot)
        {
            if (!_replayWorldReady || !CurrentWorkspaceIsProject || DriveRecording ||
                _loadInProgress || _exporting) return;
            SPTVFXWorldEditorController.ObjectTemplate[] cars = FilteredCars();
            int index = _carSpawnerPage + slot;
            Camera camera = Camera.main;
            if (index >= cars.Length || camera == null) return;
            Vector3 ground;
            // The first try casts through the screen center for up to 80 m against drive collision
            // layers, ignoring triggers. Only surfaces whose normal has y above 0.5, under 60
            // degrees from flat, count as ground.
            if (Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out RaycastHit aim, 80f,
                    DriveCollisionLayers.Mask(), QueryTriggerInteraction.Ignore) && aim.normal.y > 0.5f)
                ground = aim.point;
            else
            {
                // The fallback flattens the view direction, starts 6 m ahead and 3 m above the
                // camera, and casts straight down up to 200 m. When looking straight down the
                // flattened vector is zero, so the cast starts 3 m above the camera itself.
                Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
                if (!Physics.Raycast(camera.transform.position + forward * 6f + Vector3.up * 3f,
                        Vector3.down, out aim, 200f, DriveCollisionLayers.Mask(), QueryTriggerInteraction.Ignore) ||
                    aim.normal.y <= 0.5f)
                {
                    // Steep or missing ground stops the spawn with a hint, and the modal never
                    // opens.
                    ShowEditorNotification("Aim toward a clear stretch of ground to place the car.", false);
                    return;
                }
                ground = aim.point;
            }
            SpawnCarWithChoice(cars[index], ground, camera.transform.eulerAngles.y);
        }
        /// <summary>
        /// Makes a track the active drivable car. It pauses playback, selects the object in the
        /// world editor, clears any key selection and opens the route inspector for route cars or
        /// the drive inspector otherwise. _driveTargetKey is set for both kinds; _routeTargetKey
        /// only for route cars.
        /// </summary>
        private void SelectDrivableCar(DemoTimelineTrack track)
        {
            CloseParkedVehicleSetup();
            PausePlayback();
            SPTVFXWorldEditorController.SelectProjectCreatedEntry(track.TargetKey, false);
            _driveTargetKey = track.TargetKey;
            // IndexOf gives -1 if the track is not in the current project's list.
            _selectedTrack = _project.Tracks.IndexOf(track);
            _selectedKey = null;
            _selectedKeyTrack = null;
            if (track.Route != null)
            {
                _routeTargetKey = track.TargetKey;
                ShowContextInspector(_routeWindow);
                RefreshRouteMotionWindow();
            }
            else
            {
                ShowContextInspector(_driveWindow);
                RefreshDriveWindow();
            }
        }
        /// <summary>
        /// Returns true only when a click selected a car. It returns false, without raycasting,
        /// during map edit mode, overlays, camera navigation, export or load, over demo UI, or with
        /// no main camera, so the caller can handle the click another way.
        /// </summary>
        private bool TrySelectDrivableCarAtMouse()
        {
            if (!_replayWorldReady || !CurrentWorkspaceIsProject ||
                SPTVFXWorldEditorController.IsEditMode ||
                SPTMVMUI.IsOverlayOpen || _rmbCameraLatch || _cameraNavigationActive ||
                _exporting || _loadInProgress || IsPointerOverDemoUi() || Camera.main == null) return false;
            DemoTimelineTrack track = DrivableCarAtRay(ScreenCoordinates.DisplayRay(Camera.main, UnityEngine.Input.mousePosition));
            if (track == null) return false;
            SelectDrivableCar(track);
            return true;
        }
        /// <summary>
        /// Returns the nearest drivable car along the ray. It casts up to 1000 m on every layer,
        /// triggers included, and sorts the hits by distance because RaycastAll returns them
        /// unordered. Hidden colliders, triggers and colliders outside the drive collision layers
        /// let the search continue. The first solid drive-layer collider that matches no car ends
        /// the search with null, hiding anything behind it.
        /// </summary>
        private DemoTimelineTrack DrivableCarAtRay(Ray ray)
        {
            RaycastHit[] hits = Physics.RaycastAll(ray, 1000f, ~0, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                Collider collider = hit.collider;
                if (collider == null || SPTVFXWorldEditorController.IsCollisionHidden(collider)) continue;
                // Imported models nest the playable geometry inside layer-bearing
                // children, so a hit on that geometry reports the child's object key
                // and would otherwise miss the drivable car.
                SPTVFXImportedModelRoot model = collider.GetComponentInParent<SPTVFXImportedModelRoot>();
                Transform hitRoot = SPTVFXImportedModelRoot.DriveableRoot(collider.transform);
                // Cars are matched for plain colliders, or for imported-model colliders that
                // resolve to a driveable root. An imported-model hit with no driveable root
                // matches nothing but can still block.
                if (model == null || hitRoot != null)
                {
                    foreach (DemoTimelineTrack track in _project.Tracks)
                    {
                        // Skips tracks without drive data, disabled tracks, and manual tracks that
                        // are not visible at the current playhead.
                        if (track.Drive == null || !track.Enabled ||
                            (DriveData.IsManual(track) && !DriveData.IsVisible(track.Drive, _playhead))) continue;
                        Transform target = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
                        if (target == null || !target.gameObject.activeInHierarchy) continue;
                        // Imported hits must resolve exactly to the track's world target; other
                        // hits match the target or any descendant of it.
                        if (hitRoot != null
                            ? hitRoot == target
                            : collider.transform == target || collider.transform.IsChildOf(target)) return track;
                    }
                }
                // Tests the collider's layer bit against the mask. Example: layer 9 gives 1 << 9 =
                // 512, and the hit blocks when bit 512 is set in the mask.
                if (!collider.isTrigger && (DriveCollisionLayers.Mask() &
                    (1 << collider.gameObject.layer)) != 0) return null;
            }
            return null;
        }
        /// <summary>
        /// Builds a preview or placed object for an item template under parent. The item comes from
        /// the matching passenger catalog entry, else the factory preset, else a new item with a
        /// generated id. Its visual comes from CreateRecordedWeaponGhost, with the leases and
        /// cancellation token passed through. It throws when the item factory is not ready or no
        /// visual instance is produced.
        /// </summary>
        internal static async Task<GameObject> CreateCatalogItem(
            string template, Transform parent, List<IDisposable> leases, CancellationToken token)
        {
            EFT.ItemFactory factory = Singleton<EFT.ItemFactory>.Instance ?? throw new InvalidOperationException("Item templates are not ready.");
            // Alias the server-free passenger set by template, so previewing or
            // placing an everyday item never asks the server for its prefab.
            PassengerHeldItem prop = PassengerItemCatalog.All
                .FirstOrDefault(p => p.Item.Template == template);
            EFT.InventoryLogic.Item item;
            if (prop != null) item = PassengerItemData.Create(prop);
            else
            {
                // A NullReferenceException from the preset lookup counts the same as finding no
                // preset, so creation falls through to CreateItem.
                try { item = factory.GetPresetItem(template); } catch (NullReferenceException) { item = null; }
                if (item == null) item = factory.CreateItem(MongoID.Generate(true), template, null);
            }
            GameObject instance = await CreateRecordedWeaponGhost(null, new DemoActorDefinition { Id = "catalog-preview" }, parent.gameObject, null, template, leases, token, item);
            if (instance == null) throw new InvalidOperationException("The item has no usable visual prefab.");
            // The instance is activated only after it is reparented, reset to the parent's origin,
            // and has pose simulation and muzzle lights turned off.
            instance.SetActive(false);
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = Vector3.zero; instance.transform.localRotation = Quaternion.identity;
            DisablePoseActorSimulation(instance);
            DisableCatalogMuzzleLights(instance);
            instance.SetActive(true);
            return instance;
        }
        /// <summary>
        /// Switches off every light tied to a MuzzleLight under root, inactive ones included. It
        /// merges the control's Lights array, treating null as empty, with the Light components
        /// under the control and removes duplicates. Each light inside root gets zero intensity and
        /// is disabled; listed lights outside root are left alone.
        /// </summary>
        internal static void DisableCatalogMuzzleLights(GameObject root)
        {
            foreach (MuzzleLight control in root.GetComponentsInChildren<MuzzleLight>(true))
            {
                var lights = (control.Lights ?? Array.Empty<Light>()).Concat(control.GetComponentsInChildren<Light>(true)).Distinct();
                foreach (Light light in lights)
                {
                    if (light != null && (light.transform == root.transform || light.transform.IsChildOf(root.transform)))
                    { light.intensity = 0f; light.enabled = false; }
                }
            }
        }

        private static Color EditorPanel => SPTVFXUITheme.Panel;
        private static Color EditorControl => SPTVFXUITheme.Control;
        /// <summary>
        /// Creates the workspace overlay canvas under this controller, then the command bar, the
        /// scene browser, every sub-window in turn, the tooltip, hidden metadata labels and an
        /// event system. _workspaceReady is set before the first layout and refresh, and everything
        /// ends hidden until shown elsewhere.
        /// </summary>
        private void BuildCinematicWorkspace()
        {
            EditorIconAtlas.EnsureLoaded();
            _font = SPTMVMUI.GetInterfaceFont();
            _canvasObject = new GameObject("SPTVFX Cinematic Workspace", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(CanvasGroup));
            SPTVFXUITheme.Register(_canvasObject);
            _canvasObject.transform.SetParent(transform, false);
            _canvas = _canvasObject.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32765 is just below the Int16 maximum of 32767, which puts this canvas above overlay
            // canvases with lower sorting orders.
            _canvas.sortingOrder = 32_765;
            _raycaster = _canvasObject.GetComponent<GraphicRaycaster>();
            // The same opacity family still applies as one group, while content
            // inside never cross-fades through overlapping translucency.
            _canvasGroup = _canvasObject.GetComponent<CanvasGroup>();
            CanvasScaler scaler = _canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The layout is scaled from a 1920x1080 reference, and the command bar's x positions
            // use that space; the Exit button ends at 1774 + 138 = 1912.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            SPTVFXUIScale.Register(scaler);
            _controlsShownY = -28f;
            _controlsHiddenY = 28f;
            _controlsWindow = Rect("Workspace command bar",
                _canvasObject.transform, new Vector2(0f, 1f), Vector2.one,
                new Vector2(0f, 56f), new Vector2(0f, -28f));
            Image(_controlsWindow, EditorPanel);
            BuildWorkspaceBrand();
            _workspaceTitle = Text("Project", _controlsWindow, "Cinematic workspace",
                12, FontStyle.Bold, TextColor, 200f, 8f, 322f, 24f);
            _workspaceSelection = Text("Selection", _controlsWindow, "Select a subject to begin",
                11, FontStyle.Normal, Muted, 200f, BoneCamRowHeight, 322f, 20f);
            // Both header labels stay on one line instead of wrapping inside their 322 pixel
            // width.
            _workspaceTitle.enableWordWrapping = _workspaceSelection.enableWordWrapping = false;
            IconButton(_controlsWindow, EditorIcon.Settings, "Rendering", 866f, 10f, 132f,
                WorkspaceRowHeight, OpenWorkspaceRenderingMenu,
                "Camera filters, post FX, scenery visibility and memory safety");
            IconButton(_controlsWindow, EditorIcon.Save, "Save", 1008f, 10f, 94f,
                WorkspaceRowHeight, () => { SaveCurrentProject(); }, "Save project (Ctrl+S)");
            IconButton(_controlsWindow, EditorIcon.Undo, "", 1110f, 10f, WorkspaceRowHeight, WorkspaceRowHeight,
                PerformUnifiedUndo, "Undo (Ctrl+Z)");
            IconButton(_controlsWindow, EditorIcon.Redo, "", 1152f, 10f, WorkspaceRowHeight, WorkspaceRowHeight,
                PerformUnifiedRedo, "Redo (Ctrl+Y)");
            IconButton(_controlsWindow, EditorIcon.Camera, "Camera", 1206f, 10f, 116f, WorkspaceRowHeight,
                OpenWorkspaceCamera, "Camera framing, focus and constraints");
            // Only the Map edit label is kept, through the button's text child, so its caption can
            // change later.
            _worldEditorModeButtonLabel = IconButton(_controlsWindow, EditorIcon.Move, "Map edit", 1330f, 10f, 122f, WorkspaceRowHeight,
                    ToggleWorldEditorFromTimeline, "Select and transform scene objects")
                .GetComponentInChildren<TextMeshProUGUI>();
            IconButton(_controlsWindow, EditorIcon.Actor, "Actor", 1460f, 10f, AnimatorRulerTop, WorkspaceRowHeight,
                BeginActorPosing, "Pause and pose the selected replay actor in freecam");
            IconButton(_controlsWindow, EditorIcon.Export, "Export", 1598f, 10f, 104f, WorkspaceRowHeight,
                ExportVideo, "Export the current project range");
            IconButton(_controlsWindow, EditorIcon.Logout, "Exit", 1774f, 10f, 138f, WorkspaceRowHeight,
                OpenExitDemoModal, "Save or exit this demo");
            _workspaceScene = Top("Scene browser", _canvasObject.transform, 12f, 76f, 244f, 640f);
            Image(_workspaceScene, EditorPanel);
            RectTransform sceneHeader = BuildWorkspaceWindowHeader(_workspaceScene, "SCENE", () => CloseWorkspacePanel(_workspaceScene), 84f);
            _workspaceSceneExplorerButton = IconButton(sceneHeader, EditorIcon.Folder, "", 166f, 6f, BoneCamRowHeight,
                BoneCamRowHeight, ToggleWorldEditorExplorer, "Project object explorer");
            _workspaceSearch = TextInput(_workspaceScene, "Search actors and objects", 12f, 46f,
                AnimatorChannelWidth, BoneCamRowHeight);
            // Typing in the scene search jumps back to the first row before refreshing the list.
            _workspaceSearch.onValueChanged.AddListener(_ => { _workspaceSceneOffset = 0; RefreshWorkspaceScene(true); });
            string[] sceneCategories = { "All", "Actors", "Objects", "Deleted" };
            for (int c = 0; c < sceneCategories.Length; c++)
            {
                string category = sceneCategories[c];
                // Category buttons sit 56 pixels apart starting at x 12, and the captured category
                // string is what the click passes on.
                Button button = Button(_workspaceScene, category, 12 + c * 56, 80f, 52f, 28f, () => SetSceneBrowserCategory(category, false), false, true);
                EditorTooltip tooltip = button.gameObject.AddComponent<EditorTooltip>();
                tooltip.Message = category == "Deleted" ? "Show deleted scene items" : ("Show " + category.ToLowerInvariant() + " scene items");
                tooltip.Show = ShowWorkspaceTooltip;
                _workspaceCategoryButtons.Add(button);
            }
            _workspaceSceneRows = Top("Scene rows", _workspaceScene, 12f, 120f, AnimatorChannelWidth, 448f);
            for (int r = 0; r < 18; r++)
            {
                // Each of the 18 reused rows captures its own slot for its click handler and row
                // tools.
                int slot = r;
                Button row = Button(_workspaceSceneRows, "", 0f, r * 32, 224f, BoneCamRowHeight, () => ClickSceneRow(slot, false), false, true);
                TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.margin = new Vector4(34f, 0f, 8f, 0f);
                label.overflowMode = TextOverflowModes.Ellipsis;
                // The type icon ignores raycasts, so clicks on it reach the row button underneath.
                Graphic icon = Top("Type", row.transform, 8f, 7f, 16f, 16f).gameObject.AddComponent<EditorIconGraphic>();
                icon.raycastTarget = false;
                icon.color = Muted;
                _workspaceSceneButtons.Add(row);
                BuildSceneRowTools(row, slot, false);
            }
            _sceneScrollbar = BuildSceneScrollbar(_workspaceSceneRows, false);
            BuildSceneBackgroundMenu(_workspaceScene, false);
            RectTransform sceneFooter = Rect("Scene footer", _workspaceScene,
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(0f, 14f));
            _workspaceSceneCount = Text("Scene help", sceneFooter, "Scroll to browse",
                10, FontStyle.Normal, Muted, 0f, 0f, 216f, 22f);
            BuildWorkspaceBrowserTabs();
            BuildWorkspaceTransport();
            _workspaceTimelineReveal = Rect("Reveal timeline", _canvasObject.transform,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(168f, BoneCamRowHeight), new Vector2(0f, 17f));
            IconButton(_workspaceTimelineReveal, EditorIcon.ViewTimeline, "Show timeline",
                0f, 0f, 168f, BoneCamRowHeight, ToggleWorldEditorTimeline, "Restore the timeline");
            _workspaceTimelineReveal.gameObject.SetActive(false);
            BuildWorldEditorInspector();
            BuildMotionDirectorWindow();
            BuildRouteMotionWindow();
            BuildDriveWindow();
            BuildCameraOptionWindows();
            BuildTimelineTrackInspectorWindow();
            BuildGraphWindow();
            BuildTrackContextMenu();
            BuildWorldEditorToolbar();
            BuildWorldEditorExplorer();
            BuildWorldEditorContextMenus();
            BuildExportWindow();
            BuildExitDemoModal();
            BuildActorPoseInspector();
            BuildVisibilityInspector();
            BuildWorkspaceWindows();
            BuildWorkspaceEditorOptions();
            BuildFamiliarWorkspace();
            BuildScaledWorkspace();
            BuildWorkspaceConfirmation();
            BuildControlWidget();
            _workspaceTooltip = Top("Tooltip", _canvasObject.transform, 0f, 0f, WorkspaceTimelineHeight, 44f);
            Image(_workspaceTooltip, SPTVFXUITheme.Header, false);
            _workspaceTooltipText = Text("Text", _workspaceTooltip, "", 11, FontStyle.Normal, TextColor, 12f, 6f, 316f, 32f);
            _workspaceTooltipText.enableWordWrapping = false;
            _workspaceTooltipText.alignment = TextAlignmentOptions.MidlineLeft;
            _workspaceTooltip.gameObject.SetActive(false);
            // Labels parented to this inactive container are never drawn, whatever text is written
            // to them.
            RectTransform hiddenMetadata = Top("Session metadata", _canvasObject.transform, 0f, 0f, 1f, 1f);
            hiddenMetadata.gameObject.SetActive(false);
            _projectLabel = Text("Project", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 600f, 60f);
            _diagnosticsLabel = Text("Diagnostics", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 600f, 60f);
            _trackInspector = Text("Track", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 600f, BoneCamRowHeight);
            _actorLabel = Text("Actor", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 600f, 60f);
            _viewerLabel = Text("Viewer", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 200f, BoneCamRowHeight);
            _replayModeLabel = Text("Replay", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 200f, BoneCamRowHeight);
            _exportLabel = Text("Export", hiddenMetadata, "", 11, FontStyle.Normal, TextColor, 0f, 0f, 400f, 60f);
            _demoDropdownMenu = Top("Unused library dropdown", hiddenMetadata, 0f, 0f, 1f, 1f);
            _demoDropdownMenu.gameObject.SetActive(false);
            // The workspace gets its own event system, created inactive. Navigation events are
            // off, so arrow and submit keys do not move the UI selection.
            _eventSystemObject = new GameObject("SPTVFX Demo EventSystem",
                typeof(EventSystem), typeof(StandaloneInputModule));
            _eventSystemObject.transform.SetParent(transform, false);
            _eventSystem = _eventSystemObject.GetComponent<EventSystem>();
            _eventSystem.sendNavigationEvents = false;
            _eventSystemObject.SetActive(false);
            // Marked ready before the layout, dropdown rebuild and refresh that follow.
            _workspaceReady = true;
            LayoutCinematicWorkspace();
            RebuildActorDropdown();
            RefreshAll(null);
            // The fully built workspace starts hidden, with both the canvas and its object turned
            // off.
            _canvas.enabled = false;
            _canvasObject.SetActive(false);
        }
        /// <summary>
        /// Builds a standard button, decorates it with an icon (icon-only when the label is empty)
        /// and attaches a hover tooltip shown through ShowWorkspaceTooltip. The button is returned
        /// so callers can keep its label, as Map edit does.
        /// </summary>
        private Button IconButton(Transform parent, EditorIcon icon, string label,
            float x, float y, float w, float h, Action action, string tooltip,
            bool danger = false)
        {
            Button button = Button(parent, label, x, y, w, h, action, danger, false);
            // The raster handles pressed/held-arrow/danger states. Labeled
            // buttons also reuse its text child instead of adding a duplicate.
            DecorateReplayButton(button, icon, string.IsNullOrEmpty(label), false);
            EditorTooltip tip = button.gameObject.AddComponent<EditorTooltip>();
            tip.Message = tooltip;
            tip.Show = ShowWorkspaceTooltip;
            return button;
        }
        private void SyncInspectorDock(RectTransform panel)
        {
            LayoutWorkspacePanel(panel);
        }
        /// <summary>
        /// Selects the camera rig track when the project has one, leaving the selection unchanged
        /// otherwise, then opens the camera rig window either way.
        /// </summary>
        private void OpenWorkspaceCamera()
        {
            DemoTimelineTrack cameraRig = GetCameraRigTrack();
            if (cameraRig != null) _selectedTrack = _project.Tracks.IndexOf(cameraRig);
            OpenCameraRigWindow();
        }
    }
}
