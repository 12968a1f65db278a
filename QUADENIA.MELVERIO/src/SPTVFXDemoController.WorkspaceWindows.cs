/*
 * Builds and runs a set of floating editor windows on the demo canvas. Each panel is registered
 * once into _workspaceWindows with its open action and whether it is an inspector. That list then
 * drives the Windows dropdown, focus and close rules, layout and per-frame click-to-focus.
 * Focusing an inspector closes the other open inspectors. Focusing an ordinary window closes the
 * other ordinary windows, but the scene browser and map toolbar are never closed this way. Layout
 * places unmoved windows in panes from CalculateWorkspacePaneLayout and adds a scroll area to
 * panels taller than their limit.
 */
using BepInEx.Bootstrap;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// The component windows are built first because registration needs their panels.
        /// Registration order fixes the order of the menu rows, since the loop below reads
        /// _workspaceWindows as it stands at that point.
        /// </summary>
        private void BuildWorkspaceWindows()
        {
            BuildWorkspaceProjectBrowser();
            BuildPrefabManager();
            BuildCarSpawner();
            BuildActorSpawner();
            BuildCameraShakeWindow();
            // The true flag marks an inspector, so this window shares the single inspector slot
            // and replaces any other open inspector when focused.
            RegisterWorkspaceWindow("Camera shake", _cameraShakeWindow, OpenCameraShakeWindow, true);
            RegisterWorkspaceWindow("Scene", _workspaceScene, () => _workspaceScene.gameObject.SetActive(true));
            RegisterWorkspaceWindow("Actor Pose", _actorPoseInspector, BeginActorPosing, true);
            RegisterWorkspaceWindow("Camera", _cameraRigWindow, OpenWorkspaceCamera, true);
            RegisterWorkspaceWindow("Bonecam", _boneCamWindow, () =>
            {
                ShowContextInspector(_boneCamWindow);
                RefreshBoneCamWindow();
            }, true);
            RegisterWorkspaceWindow("Followcam", _followCamWindow, () =>
            {
                ShowContextInspector(_followCamWindow);
                RefreshFollowCamWindow();
            }, true);
            RegisterWorkspaceWindow("Dollycam", _dollyCamWindow, () =>
            {
                ShowContextInspector(_dollyCamWindow);
                RefreshDollyCamWindow();
            }, true);
            RegisterWorkspaceWindow("Object properties", _worldEditorInspector,
                OpenWorkspaceObjectProperties, true);
            RegisterWorkspaceWindow("Route motion", _routeWindow, OpenRouteMotionWindow, true);
            RegisterWorkspaceWindow("Drive & Record", _driveWindow, OpenDriveWindow, true);
            RegisterWorkspaceWindow("Track properties", _timelineTrackInspectorWindow, OpenTimelineTrackInspector, true);
            RegisterWorkspaceWindow("Rendering", _visibilityInspector, OpenVisibilityInspector, true);
            RegisterWorkspaceWindow("Curves", _graphWindow, OpenGraphEditor);
            RegisterWorkspaceWindow("Export", _exportWindow, OpenExportWindow);
            RegisterWorkspaceWindow("Project Browser", _workspaceProjectBrowser,
                OpenWorkspaceProjectBrowser);
            RegisterWorkspaceWindow("Prefab Manager", _prefabWindow, OpenPrefabManager);
            RegisterWorkspaceWindow("Car spawner", _carSpawnerWindow, OpenCarSpawner);
            RegisterWorkspaceWindow("Actor spawner", _actorSpawnerWindow,
                () => OpenWorkspaceCreationBrowser(false, true));
            RegisterWorkspaceWindow("Project objects", _worldEditorExplorer,
                ToggleWorldEditorExplorer);
            RegisterWorkspaceWindow("Object browser", _worldEditorObjectPalette,
                () => OpenWorkspaceCreationBrowser(false, false));
            RegisterWorkspaceWindow("Light browser", _worldEditorLightPalette,
                () => OpenWorkspaceCreationBrowser(true, false));
            RegisterWorkspaceWindow("Map tools", _worldEditorToolbar, () =>
            {
                SPTVFXWorldEditorController.SetEditMode(true);
                UpdateWorldEditorToolbar();
            });
            // Adds a shortcut button to the controls bar that opens the car spawner directly,
            // outside the Windows menu.
            Button(_controlsWindow, "Cars", 1710f, 10f, 58f, WorkspaceRowHeight,
                OpenCarSpawner, false, true);
            _workspaceWindowsButton = Button(_controlsWindow, "Windows",
                538f, 10f, 138f, WorkspaceRowHeight, ToggleWorkspaceWindowsMenu, false, false);
            DecorateReplayButton(_workspaceWindowsButton, EditorIcon.DropDown, false, true);
            // The 612 height is only provisional; SetPanelRect at the end resizes the menu to fit
            // the rows actually built.
            _workspaceWindowsMenu = Top("Windows menu", _canvasObject.transform,
                538f, 58f, 264f, 612f);
            Image(_workspaceWindowsMenu, EditorPanel, true);
            float wy = 8f;
            foreach (WorkspaceWindow entry in _workspaceWindows)
            {
                // The click lambda below captures w, so each button toggles its own window.
                WorkspaceWindow w = entry;
                UnityEngine.UI.Button wb = Button(_workspaceWindowsMenu,
                    entry.Name, 8f, wy, 248f, BoneCamRowHeight, () =>
                    {
                        // The menu hides before the toggle, so a click always dismisses it whether
                        // the window opens or closes.
                        _workspaceWindowsMenu.gameObject.SetActive(false);
                        if (w.Panel.gameObject.activeSelf)
                        {
                            CloseWorkspacePanel(w.Panel);
                        }
                        else
                        {
                            // Clearing ClosedByUser makes IsWorkspacePanelClosed report false
                            // again. An open action may refuse, for example by showing a
                            // notification and returning, so the panel is focused only if it
                            // really became active.
                            w.ClosedByUser = false;
                            w.Open();
                            if (w.Panel.gameObject.activeSelf)
                            {
                                FocusWorkspacePanel(w.Panel);
                            }
                        }
                    }, false, false);
                TMPro.TextMeshProUGUI label =
                    wb.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                label.alignment = TMPro.TextAlignmentOptions.Left;
                // The 54 right margin keeps the name clear of the state label, which sits at x 190
                // with width 48.
                label.margin = new Vector4(10f, 0f, 54f, 0f);
                w.MenuState = Text("State", wb.transform, "", 10, FontStyle.Bold,
                    Accent, 190f, 0f, 48f, BoneCamRowHeight);
                w.MenuState.alignment = TMPro.TextAlignmentOptions.Right;
                // Rows step by BoneCamRowHeight plus a 2 gap. With N registered windows the
                // Timeline row lands at wy = 8 + N * (BoneCamRowHeight + 2).
                wy += BoneCamRowHeight + 2f;
            }
            // Timeline is not a registered window. Its row reads _worldEditorTimelineCollapsed
            // instead of a panel's active state, so it refreshes the menu itself after toggling.
            UnityEngine.UI.Button timelineWindow = Button(_workspaceWindowsMenu, "Timeline",
                8f, wy, 248f, BoneCamRowHeight, () =>
                {
                    ToggleWorldEditorTimeline();
                    RefreshWorkspaceWindowsMenu();
                }, false, false);
            timelineWindow.GetComponentInChildren<TMPro.TextMeshProUGUI>()
                .alignment = TMPro.TextAlignmentOptions.Left;
            timelineWindow.GetComponentInChildren<TMPro.TextMeshProUGUI>()
                .margin = new Vector4(10f, 0f, 54f, 0f);
            _workspaceTimelineMenuState = Text("State", timelineWindow.transform, "",
                10, FontStyle.Bold, Accent, 190f, 0f, 48f,
                BoneCamRowHeight);
            _workspaceTimelineMenuState.alignment = TMPro.TextAlignmentOptions.Right;
            // Clearing Moved makes LayoutWorkspacePanel compute each window's default pane
            // position again instead of keeping the dragged one.
            Button(_workspaceWindowsMenu, "Reset window positions",
                8f, wy + 40f, 248f, BoneCamRowHeight, () =>
                {
                    foreach (WorkspaceWindow w in _workspaceWindows) w.Moved = false;
                    LayoutCinematicWorkspace();
                    _workspaceWindowsMenu.gameObject.SetActive(false);
                }, false, true);
            // The height is wy + 78: the Reset row starts at wy + 40 and leaves room for its
            // height plus the bottom margin.
            SetPanelRect(_workspaceWindowsMenu, 538f,
                58f, 264f, wy + 78f);
            _workspaceWindowsMenu.gameObject.SetActive(false);
        }

        /// <summary>
        /// Records the window, reparents the panel to the canvas and drives it by header drag only.
        /// The centre pivot and top-left anchor are the frame that GetWorkspacePanelBounds and
        /// SetPanelRect positions assume.
        /// </summary>
        private void RegisterWorkspaceWindow(string name, UnityEngine.RectTransform panel,
            Action open, bool inspector = false)
        {
            WorkspaceWindow window = new WorkspaceWindow
            {
                Name = name,
                Panel = panel,
                Open = open,
                Inspector = inspector
            };
            _workspaceWindows.Add(window);
            // worldPositionStays is false, so the panel keeps its local layout values; they are
            // overwritten by the next layout anyway.
            panel.SetParent(_canvasObject.transform, false);
            panel.pivot = new UnityEngine.Vector2(0.5f, 0.5f);
            panel.anchorMin = new UnityEngine.Vector2(0f, 1f);
            panel.anchorMax = new UnityEngine.Vector2(0f, 1f);
            // An existing child named Header is reused. Otherwise a header with a close button
            // that routes through CloseWorkspacePanel is built.
            UnityEngine.RectTransform header = panel.Find("Header") as UnityEngine.RectTransform
                ?? BuildWorkspaceWindowHeader(panel, name, () => CloseWorkspacePanel(panel),
                    48f);
            // Disabling the inner drag handles, inactive children included, leaves the header drag
            // below as the only way to move the panel.
            foreach (DemoDragHandle handle in panel.GetComponentsInChildren<DemoDragHandle>(true))
            {
                handle.enabled = false;
            }

            WorkspaceWindowDrag drag = header.gameObject.AddComponent<WorkspaceWindowDrag>();
            drag.Target = panel;
            drag.Focus = () => FocusWorkspacePanel(panel);
            // After a drag the window counts as user-placed. Its position is stored, and relayout
            // clamps it to the canvas and keeps it out of default pane placement.
            drag.Moved = () =>
            {
                window.Moved = true;
                window.Position = GetWorkspacePanelBounds(panel).position;
                LayoutWorkspacePanel(panel);
            };
        }

        /// <summary>
        /// Lets a modal card be dragged by its Header child, reusing a drag component if one is
        /// already there. The card must have a Header child, otherwise the GetComponent call fails
        /// on null. Drags only clamp the card inside its parent; no focus callback is set.
        /// </summary>
        private void MakeWorkspaceDialogMovable(UnityEngine.RectTransform card)
        {
            UnityEngine.RectTransform header =
                (UnityEngine.RectTransform)card.Find("Header");
            WorkspaceWindowDrag drag =
                header.GetComponent<WorkspaceWindowDrag>()
                ?? header.gameObject.AddComponent<WorkspaceWindowDrag>();
            drag.Target = card;
            drag.Moved = () => EditorModalFit.ClampToParent(card);
        }

        /// <summary>
        /// Refuses with a notification when nothing is selected, so the inspector never opens
        /// empty.
        /// </summary>
        private void OpenWorkspaceObjectProperties()
        {
            if (SPTVFXWorldEditorController.GetSelectionParameters() == null)
            {
                ShowEditorNotification("Select an object or light first.", false);
                return;
            }
            SPTVFXWorldEditorController.SetEditMode(true);
            ShowContextInspector(_worldEditorInspector);
            UpdateWorldEditorInspector();
        }

        /// <summary>
        /// Needs a loaded replay world and a main camera. The palettes place new items at the
        /// context point computed here. The actor flag wins over light when both are set.
        /// </summary>
        private void OpenWorkspaceCreationBrowser(bool light, bool actor = false)
        {
            if (!_replayWorldReady || UnityEngine.Camera.main == null)
            {
                ShowEditorNotification("Enter demo playback first.", false);
                return;
            }
            SPTVFXWorldEditorController.SetEditMode(true);
            // A ray from the screen centre is cast up to 2000 units against all layers, ignoring
            // triggers. On a miss the point falls back to 5 units along the ray with an upward
            // normal.
            UnityEngine.Ray ray = UnityEngine.Camera.main.ViewportPointToRay(new Vector3(
                0.5f, 0.5f, 0f));
            bool hit = Physics.Raycast(ray, out RaycastHit surface, 2000f, -1,
                UnityEngine.QueryTriggerInteraction.Ignore);
            _worldEditorContextPosition = hit ? surface.point : ray.GetPoint(5f);
            _worldEditorContextNormal = hit ? surface.normal : Vector3.up;
            if (actor)
            {
                OpenActorSpawner();
                return;
            }
            if (light)
            {
                OpenWorldLightPalette();
            }
            else
            {
                OpenWorldObjectPalette();
            }
        }

        /// <summary>
        /// Opening the menu closes the editor options menu, so only one dropdown shows. It also
        /// refreshes the state labels, raises the menu above other canvas children and aligns it to
        /// the Windows button.
        /// </summary>
        private void ToggleWorkspaceWindowsMenu()
        {
            bool open = !_workspaceWindowsMenu.gameObject.activeSelf;
            _workspaceWindowsMenu.gameObject.SetActive(open);
            if (!open)
            {
                return;
            }
            if (_workspaceEditorOptionsMenu != null)
            {
                _workspaceEditorOptionsMenu.gameObject.SetActive(false);
            }
            RefreshWorkspaceWindowsMenu();
            _workspaceWindowsMenu.SetAsLastSibling();
            AlignScaledMenu(_workspaceWindowsMenu,
                _workspaceWindowsButton.GetComponent<UnityEngine.RectTransform>(), false);
        }

        /// <summary>
        /// Shows OPEN for each active panel and for the timeline when it is not collapsed; closed
        /// entries show an empty label.
        /// </summary>
        private void RefreshWorkspaceWindowsMenu()
        {
            foreach (WorkspaceWindow window in _workspaceWindows)
            {
                window.MenuState.text = window.Panel.gameObject.activeSelf ? "OPEN" : "";
            }
            _workspaceTimelineMenuState.text = _worldEditorTimelineCollapsed ? "" :
                "OPEN";
        }

        /// <summary>
        /// Unregistered panels are ignored. Otherwise conflicting windows are closed first, then
        /// the panel is raised to the top sibling position, which is also the drawing order.
        /// </summary>
        private void FocusWorkspacePanel(UnityEngine.RectTransform panel)
        {
            WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == panel);
            if (window == null)
            {
                return;
            }
            // If the focused window is an inspector, every other open inspector closes. Otherwise,
            // unless the focused panel is the scene or toolbar, every other open non-inspector
            // closes except the scene and toolbar. ToArray snapshots the list because closing
            // changes the activeSelf values the filter reads.
            foreach (WorkspaceWindow other in _workspaceWindows
                .Where(w => w != window && w.Panel.gameObject.activeSelf &&
                    (window.Inspector ? w.Inspector :
                    (panel != _workspaceScene &&
                     panel != _worldEditorToolbar && !w.Inspector &&
                     w.Panel != _workspaceScene && w.Panel != _worldEditorToolbar)))
                .ToArray())
            {
                CloseWorkspacePanel(other.Panel);
            }
            panel.SetAsLastSibling();
            if (window.Inspector)
            {
                _activeContextInspector = panel;
            }
        }

        /// <summary>
        /// Every close through here sets ClosedByUser, even when triggered by code, and first runs
        /// that panel's cleanup so no pick mode or preview outlives its window.
        /// </summary>
        private void CloseWorkspacePanel(UnityEngine.RectTransform panel)
        {
            if (panel == null)
            {
                return;
            }
            WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == panel);
            if (window != null)
            {
                window.ClosedByUser = true;
            }
            if (panel == _worldEditorInspector)
            {
                CancelLightAttachmentPick();
            }
            if (panel == _exportWindow)
            {
                HideExportDropdowns();
            }
            if (panel == _actorPoseInspector)
            {
                CancelActorAttachmentPick();
                // Closing the pose window ends posing mode.
                EndPoseManipulation();
            }
            if (panel == _routeWindow)
            {
                CancelRoutePointPick();
                _routeEditingTarget = null;
                ClearWorldObjectAnimationPreview();
            }
            if (panel == _boneCamWindow && _bonePickActive)
            {
                StopBonePickMode(false);
            }
            if (panel == _cameraRigWindow && _cameraRigPickActive)
            {
                StopCameraRigPickMode(false);
            }
            panel.gameObject.SetActive(false);
            // When the active inspector closes, the slot passes to the open inspector with the
            // highest sibling index, which is the one drawn on top, or to null if none remain.
            if (_activeContextInspector == panel)
            {
                _activeContextInspector = _workspaceWindows
                    .Where(w => w.Inspector && w.Panel.gameObject.activeSelf)
                    .OrderByDescending(w => w.Panel.GetSiblingIndex())
                    .Select(w => w.Panel)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// True only for a registered panel last closed through CloseWorkspacePanel and not
        /// reopened from the menu since; unregistered panels give false.
        /// </summary>
        private bool IsWorkspacePanelClosed(UnityEngine.RectTransform panel)
        {
            return _workspaceWindows.Find(w => w.Panel == panel)?.ClosedByUser == true;
        }

        private void LayoutWorkspaceWindows()
        {
            foreach (WorkspaceWindow window in _workspaceWindows)
            {
                LayoutWorkspacePanel(window.Panel);
            }
        }

        /// <summary>
        /// Computes the panel's size and position from its own size, the pane layout and the moved
        /// flag, adds scrolling if needed, clamps to the canvas and stores the result. LastSize and
        /// DesignSize together tell an unchanged panel from one resized elsewhere.
        /// </summary>
        private void LayoutWorkspacePanel(UnityEngine.RectTransform panel)
        {
            WorkspaceWindow window = _workspaceWindows.Find(w => w.Panel == panel);
            if (window == null)
            {
                return;
            }

            UnityEngine.Vector2 canvas = ((UnityEngine.RectTransform)_canvasObject.transform)
                .rect.size;
            UnityEngine.Rect[] panes = CalculateWorkspacePaneLayout(canvas.x, canvas.y,
                _controlsExpanded, _worldEditorTimelineCollapsed,
                _workspaceTimelineHeight);
            UnityEngine.Vector2 size = panel.sizeDelta;
            // Once scrolling exists the panel has been shrunk to its limit. If nothing resized it
            // since the last layout, the full design size is restored so the limit is computed
            // from the real content height.
            if (window.Overflow != null && size == window.LastSize)
            {
                size = window.DesignSize;
            }
            UnityEngine.Vector2 position = window.Position;
            // Unless moved, the scene fills pane 0. When moved it keeps its width and its height
            // is capped at the canvas height minus 16.
            if (panel == _workspaceScene)
            {
                if (!window.Moved)
                {
                    size.x = panes[0].width;
                }
                size.y = window.Moved ?
                    Mathf.Min(size.y, canvas.y - 16f) :
                    panes[0].height;
            }
            if (panel == _boneCamWindow)
            {
                size.y = window.Moved ? Mathf.Min(size.y, canvas.y - 16f) :
                    Mathf.Max(420f, panes[1].height);
            }
            if (panel == _workspaceProjectBrowser)
            {
                // Height is clamped between 440 and 660 and to canvas height minus 92. A 1080
                // canvas gives 660; a 500 canvas gives 408, which is then raised to 440.
                size.y = Mathf.Max(440f, Mathf.Min(660f, canvas.y - 92f));
            }
            if (!window.Moved)
            {
                // Default spots are pane 0 for the scene and pane 1 for inspectors. The toolbar
                // goes 138 left of centre, resting above the timeline (or 40 from the bottom when
                // it is collapsed). The project browser goes at (12, 76); all others are centred.
                position = panel == _workspaceScene ? panes[0].position :
                    window.Inspector ? panes[1].position :
                    panel == _worldEditorToolbar ?
                    new UnityEngine.Vector2((canvas.x - size.x) / 2f - 138f,
                    canvas.y - (_worldEditorTimelineCollapsed ? 40f :
                    _workspaceTimelineHeight + 8f) - size.y) :
                    panel == _workspaceProjectBrowser ? new Vector2(12f, 76f) :
                    (canvas - size) / 2f;
            }
            // Unmoved inspectors must also fit pane 1; any other window may use the canvas height
            // minus 16.
            float limit = window.Inspector && !window.Moved ?
                Mathf.Min(canvas.y - 16f, panes[1].height) :
                canvas.y - 16f;
            window.DesignSize = size;
            // The scroll area is created once, only for panels that keep their own height. It
            // wraps every child but Header below the header. For example, a design height of 900
            // with a limit of 700 gives a 700 panel scrolling 900 minus header of content.
            if (size.y > limit && panel != _workspaceScene && panel != _boneCamWindow &&
                panel != _workspaceProjectBrowser &&
                window.Overflow == null)
            {
                window.Overflow = new SPTVFXUIOverflow(panel, "Panel scrolling",
                    new Rect(0f, WorkspaceHeaderHeight, size.x,
                    size.y - WorkspaceHeaderHeight),
                    ((IEnumerable)panel).Cast<RectTransform>()
                        .Where(c => c.name != "Header").ToArray(),
                    new Vector2(size.x, size.y - WorkspaceHeaderHeight), false, true, true);
            }
            if (window.Overflow != null)
            {
                size.y = Mathf.Min(size.y, limit);
                window.Overflow.Layout(new Rect(0f, WorkspaceHeaderHeight, size.x,
                    size.y - WorkspaceHeaderHeight), new Vector2(window.DesignSize.x,
                    window.DesignSize.y - WorkspaceHeaderHeight));
            }
            // Clamping can move the rect but never resizes it, so the stored position is the
            // clamped one.
            Rect rect = ClampWorkspaceWindow(new Rect(position, size), canvas);
            SetPanelRect(panel, rect.x, rect.y, rect.width, rect.height);
            if (panel == _workspaceScene)
            {
                LayoutWorkspaceSceneBrowser(rect.width);
            }
            window.LastSize = rect.size;
            window.Position = rect.position;
            if (panel == _boneCamWindow)
            {
                LayoutBoneCamInspector();
            }
            if (panel == _workspaceProjectBrowser)
            {
                LayoutWorkspaceLibrary(size.y);
            }
        }

        /// <summary>
        /// Lays out the scene browser's header button, search box, row list and four category
        /// buttons for the given width.
        /// </summary>
        private void LayoutWorkspaceSceneBrowser(float width)
        {
            float innerWidth = width - 24f;
            SetPanelRect((UnityEngine.RectTransform)_workspaceSceneExplorerButton.transform,
                width - 78f, 6f, BoneCamRowHeight, BoneCamRowHeight);
            SetPanelRect((UnityEngine.RectTransform)_workspaceSearch.transform, 12f, 46f,
                innerWidth, BoneCamRowHeight);
            UnityEngine.Rect rows = CalculateWorkspaceSceneRows(_workspaceScene.rect.height);
            SetPanelRect(_workspaceSceneRows, rows.x, rows.y, innerWidth, rows.height);
            float spacing = 4f;
            // Four equal columns share the inner width minus three 4-unit gaps. A width of 300
            // gives an inner width of 276 and columns of 66.
            float categoryWidth = (innerWidth - spacing * 3f) / 4f;
            for (int column = 0; column < _workspaceCategoryButtons.Count; column++)
            {
                SetPanelRect((UnityEngine.RectTransform)
                    _workspaceCategoryButtons[column].transform,
                    12f + column * (categoryWidth + spacing), 80f, categoryWidth, 28f);
                TMPro.TextMeshProUGUI label = _workspaceCategoryButtons[column]
                    .GetComponentInChildren<TMPro.TextMeshProUGUI>();
                SetPanelRect(label.rectTransform, 0f, 0f, categoryWidth, 28f);
                // Below 288 wide, the third and fourth buttons use short labels; otherwise each
                // shows its object name.
                label.text = width < 288f && column == 2 ? "Obj." :
                    width < 288f && column == 3 ? "Del." :
                    _workspaceCategoryButtons[column].name;
            }
            SetPanelRect(_workspaceSceneCount.rectTransform, 0f, 0f, innerWidth, 22f);
        }

        /// <summary>
        /// Keeps an 8-unit margin on every side. The Max(8) pins a rect larger than the canvas to
        /// 8. For a 1920 canvas and width 400, x is limited to 1512.
        /// </summary>
        internal static UnityEngine.Rect ClampWorkspaceWindow(UnityEngine.Rect rect,
            UnityEngine.Vector2 canvas)
        {
            return new UnityEngine.Rect(
                UnityEngine.Mathf.Clamp(rect.x, 8f,
                    UnityEngine.Mathf.Max(8f,
                    canvas.x - rect.width - 8f)),
                UnityEngine.Mathf.Clamp(rect.y, 8f,
                    UnityEngine.Mathf.Max(8f,
                    canvas.y - rect.height - 8f)),
                rect.width, rect.height);
        }

        /// <summary>
        /// Converts the centre-pivot, top-left-anchored position into a top-left rect whose y grows
        /// downward. Anchored (300, -200) with size (200, 100) gives x 200, y 150.
        /// </summary>
        private static UnityEngine.Rect GetWorkspacePanelBounds(UnityEngine.RectTransform panel)
        {
            return new UnityEngine.Rect(panel.anchoredPosition.x - panel.sizeDelta.x * 0.5f,
                -panel.anchoredPosition.y - panel.sizeDelta.y * 0.5f, panel.sizeDelta.x,
                panel.sizeDelta.y);
        }

        /// <summary>
        /// An open confirmation counts as covering the whole screen, so everything under the
        /// pointer is treated as window area.
        /// </summary>
        private bool PointerOverWorkspaceWindow(UnityEngine.Vector2 mouse)
        {
            if (WorkspaceConfirmationOpen)
            {
                return true;
            }
            return PointerOverRect(_workspaceWindowsMenu, mouse) ||
                PointerOverRect(_workspaceEditorOptionsMenu, mouse) ||
                _workspaceWindows.Any(w => PointerOverRect(w.Panel, mouse));
        }

        /// <summary>
        /// Fails when a confirmation is open, when the point is under any overlay menu or modal, or
        /// when a registered window with a higher sibling index also contains it.
        /// </summary>
        private bool PointerOverUnobscuredWorkspacePanel(UnityEngine.RectTransform panel,
            UnityEngine.Vector2 mouse)
        {
            if (WorkspaceConfirmationOpen)
            {
                return false;
            }
            if (!PointerOverRect(panel, mouse) || PointerOverRect(_exitDemoModal, mouse) ||
                PointerOverRect(_driveSetupWindow, mouse) ||
                PointerOverRect(_workspaceWindowsMenu, mouse) ||
                PointerOverRect(_workspaceEditorOptionsMenu, mouse) ||
                PointerOverRect(_trackContextMenu, mouse) ||
                PointerOverRect(_worldEditorContextMenu, mouse) ||
                PointerOverRect(_actorDropdownMenu, mouse) ||
                PointerOverRect(_cameraModeDropdownMenu, mouse))
            {
                return false;
            }
            foreach (WorkspaceWindow other in _workspaceWindows)
            {
                if (other.Panel != panel &&
                    other.Panel.GetSiblingIndex() > panel.GetSiblingIndex() &&
                    PointerOverRect(other.Panel, mouse))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs each frame. While the menu is open its labels follow panels opened or closed
        /// elsewhere. A left click outside the menu and exit modal focuses the topmost window that
        /// is unobscured at the pointer.
        /// </summary>
        private void UpdateWorkspaceWindows()
        {
            if (_workspaceWindowsMenu.gameObject.activeSelf)
            {
                RefreshWorkspaceWindowsMenu();
            }
            if (Input.GetMouseButtonDown(0) &&
                !PointerOverRect(_workspaceWindowsMenu, Input.mousePosition) &&
                !PointerOverRect(_exitDemoModal, Input.mousePosition))
            {
                WorkspaceWindow front = null;
                foreach (WorkspaceWindow window in _workspaceWindows)
                {
                    if (!PointerOverUnobscuredWorkspacePanel(window.Panel,
                        Input.mousePosition))
                    {
                        continue;
                    }
                    if (front == null ||
                        window.Panel.GetSiblingIndex() > front.Panel.GetSiblingIndex())
                    {
                        front = window;
                    }
                }
                if (front != null)
                {
                    FocusWorkspacePanel(front.Panel);
                }
            }
            UpdateWorkspaceProjectBrowser();
        }
    }
}
