/*
 * Drives several parts of the replay editor's workspace on the single controller instance. It
 * refreshes the replay visibility inspector, turns a loaded recording into a working project, and
 * builds and lays out the Scene/Assets browser and the Library panel. It also runs the "bring
 * camera to" flight: BringCameraToSelectedTarget works out a focus point, radius and distance and
 * stores them in the _cameraNavigation fields. UpdateCameraNavigation reads those fields each
 * frame to move the freecam, and CancelCameraNavigation clears them. Workspace commands are
 * registered by id with optional block-reason and shortcut callbacks, and menus and shortcuts
 * later look them up by that id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SPT.Reflection.Patching;
using SPT.Reflection.Utils;

namespace QUADENIA.MELVERIO
{
    using static SPTVFXDemoController;
    [DefaultExecutionOrder(32000)]
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void OpenVisibilityInspector()
        {
            // Shows the panel first, so the refresh below passes its activeSelf check.
            ShowContextInspector(_visibilityInspector);
            // With the drag flag cleared, the refresh also overwrites the sliders and input fields
            // with the current config values.
            _visibilityDragging = false;
            // A zero deadline lets the refresh run at once instead of waiting out the half-second
            // throttle.
            _visibilityNextRefresh = 0f;
            RefreshVisibilityInspector();
        }

        /// <summary>
        /// Runs only while the inspector is active, and at most once every 0.5 s. The mode buttons
        /// are recoloured on each pass, but the value widgets are left alone during a drag or while
        /// their field has focus, so the user's input is not overwritten.
        /// </summary>
        private void RefreshVisibilityInspector()
        {
            if (_visibilityInspector == null ||
                !_visibilityInspector.gameObject.activeSelf ||
                Time.unscaledTime < _visibilityNextRefresh) return;
            // Uses unscaled time, so the throttle keeps running when the game's time scale is
            // changed.
            _visibilityNextRefresh = Time.unscaledTime + 0.5f;
            _visibilityStatus.text = SPTVFXCameraVisibility.Status + "\n" +
                SPTVFXReplayVisibility.Status;
            // Only MemorySafe lights the Safe button; every other mode value lights the Native
            // button instead.
            bool safe = MELVERIOPlugin.ReplayVisibility.Value ==
                ReplayVisibilityMode.MemorySafe;
            _visibilitySafe.targetGraphic.color = safe
                ? new Color(.1f, .25f, .18f) : EditorControl;
            _visibilityNative.targetGraphic.color = !safe
                ? new Color(.1f, .25f, .18f) : EditorControl;
            if (_visibilityDragging) return;
            // SetValueWithoutNotify keeps the sliders' change callbacks from firing, so syncing
            // from config does not write the values back.
            _visibilityDistance.SetValueWithoutNotify(
                MELVERIOPlugin.ReplayVisibilityDistance.Value);
            _visibilityLimit.SetValueWithoutNotify(
                MELVERIOPlugin.ReplayVisibilityRendererLimit.Value);
            // A focused field is skipped so text being typed is not replaced mid-edit.
            if (!_visibilityDistanceInput.isFocused)
                _visibilityDistanceInput.SetTextWithoutNotify(
                    MELVERIOPlugin.ReplayVisibilityDistance.Value.ToString(
                        "0", CultureInfo.InvariantCulture));
            if (!_visibilityLimitInput.isFocused)
                _visibilityLimitInput.SetTextWithoutNotify(
                    MELVERIOPlugin.ReplayVisibilityRendererLimit.Value.ToString(
                        CultureInfo.InvariantCulture));
        }


        /// <summary>
        /// Returns the name unchanged when it is free; otherwise it tries the suffixes 2, 3 and so
        /// on. The suffix is always added to the base name, never stacked: if "Raid - edits" and
        /// "Raid - edits 2" both exist, the result is "Raid - edits 3".
        /// </summary>
        internal static string AvailableProjectName(string name,
            Func<string, bool> exists)
        {
            string candidate = name;
            for (int suffix = 2; exists(candidate); suffix++)
                candidate = name + " " + suffix;
            return candidate;
        }
        /// <summary>
        /// Does nothing when a project file is already active. Otherwise it promotes the loaded
        /// source recording into a new, uniquely named project folder and awaits that work. The
        /// controller's project fields are only updated after every check passes, so any failure
        /// leaves the previous state in place.
        /// </summary>
        private async Task EnsureWorkingProject(CancellationToken cancellation)
        {
            if (!string.IsNullOrEmpty(_activeProjectFilePath)) return;
            if (string.IsNullOrEmpty(_loadedSourceDemoPath) ||
                !File.Exists(_loadedSourceDemoPath))
                throw new InvalidOperationException(
                    "The source recording is unavailable; your edits remain open.");
            // The project reference is captured before the await, so the identity check after it
            // can detect that another recording was opened in the meantime.
            SPTVFXDemoProject project = _project;
            // The folder name comes from the sanitized project name plus " - edits". It is checked
            // against existing directories under ProjectsDirectory.
            string name = AvailableProjectName(
                Sanitize(project.ProjectName) + " - edits",
                candidate => Directory.Exists(
                    Path.Combine(ProjectsDirectory, candidate)));
            // A refused start is reported with the controller's last operation message.
            if (!StartProjectPromotion(_loadedSourceDemoPath, name))
                throw new InvalidOperationException(LastOperationMessage);
            // Awaits the promotion task field; the start check above ensures the promotion was
            // actually begun.
            DemoSaveResult result = await _projectPromotionTask;
            // Cancellation is checked only after the promotion finishes, so a cancel throws before
            // any project field below is written.
            cancellation.ThrowIfCancellationRequested();
            if (!result.Success) throw new IOException(result.Error);
            if (project != _project)
                throw new InvalidOperationException(
                    "The open recording changed while creating its project.");
            _activeProjectFilePath = result.Path;
            // The manifest path sits in the same directory as the promoted project file.
            _activeProjectManifestPath = Path.Combine(
                Path.GetDirectoryName(result.Path), ProjectManifestFileName);
            project.ProjectName = name;
            _unsavedRecordingProject = false;
            // Marks the project dirty so the open edits still count as unsaved until a save writes
            // them.
            _projectDirty = true;
        }
        /// <summary>
        /// Promotes the recording if needed, flushes pending world-editor edits and starts a
        /// background save. It then polls until the save finishes. Every failure, including one
        /// that is only detected afterwards, is caught here and shown, so callers never receive the
        /// exception.
        /// </summary>
        private async Task SaveWatchedRaidAsProject()
        {
            try
            {
                // Passes no token, so the promotion step cannot be cancelled from here.
                await EnsureWorkingProject(CancellationToken.None);
                if (!SPTVFXWorldEditorController.FlushPendingEdits() ||
                    !StartBackgroundSave("first project save"))
                    throw new InvalidOperationException(
                        "The project was created, but its edits could not be saved. " +
                        "Retry Save project.");
                while (_saveInProgress) await Task.Delay(50);
                // Success is judged from state after the poll loop: a project that is still dirty,
                // or any validation error, counts as a failed save.
                if (_projectDirty || !string.IsNullOrEmpty(_lastValidationError))
                    throw new IOException(string.IsNullOrEmpty(_lastValidationError)
                        ? "The project still has unsaved changes."
                        : _lastValidationError);
            }
            catch (Exception ex)
            {
                // Storing the message as the validation error lets later checks see the failed
                // state.
                _lastValidationError = ex.Message;
                _lastOperationMessage = "Project save failed: " + ex.Message;
                SetStatus(_lastOperationMessage); ShowDemoNotification(_lastOperationMessage, true);
                // Logs the full exception while the notification shows only its message.
                DemoError("first project save failed", ex);
            }
        }
        /// <summary>
        /// Hides the header title and places two 64-wide tabs at x 28 and 96. It builds the Asset
        /// sources panel of creation buttons, wraps that panel in a scroll view and ends on the
        /// Scene tab.
        /// </summary>
        private void BuildWorkspaceBrowserTabs()
        {
            Transform header = _workspaceScene.Find("Header");
            header.Find("Title").gameObject.SetActive(false);
            _workspaceSceneTab = Button(header, "Scene",
                28f, 6f, 64f, BoneCamRowHeight,
                () => SetWorkspaceBrowserTab(false), false, false);
            _workspaceAssetsTab = Button(header, "Assets",
                96f, 6f, 64f, BoneCamRowHeight,
                () => SetWorkspaceBrowserTab(true), false, false);
            SPTVFXTabGradient.Attach(_workspaceSceneTab);
            SPTVFXTabGradient.Attach(_workspaceAssetsTab);

            _workspaceAssets = Top("Asset sources", _workspaceScene,
                12f, 46f, AnimatorChannelWidth, 380f);
            // Each row's y is the current child count times 42, so buttons stack in call order:
            // the first at 0 and the third at 84. A 34-high button leaves an 8-unit gap.
            Action<string, string, Action> addSource = (label, hint, action) =>
            {
                int row = _workspaceAssets.childCount;
                IconButton(_workspaceAssets, EditorIcon.Add, label,
                    0f, row * 42, AnimatorChannelWidth,
                    34f, action, hint, false);
            };
            addSource("Actor…", "Add a replay actor",
                () => OpenWorkspaceCreationBrowser(false, true));
            addSource("Object…", "Browse and place scene objects",
                () => OpenWorkspaceCreationBrowser(false, false));
            addSource("Light…", "Browse and place lights",
                () => OpenWorkspaceCreationBrowser(true, false));
            addSource("Vehicle…", "Browse imported vehicles", OpenCarSpawner);
            addSource("Prefab…", "Browse saved groups and prefabs",
                OpenPrefabManager);
            addSource("Import model…", "Import a model into the asset library",
                OpenModelImporter);
            addSource("Recording / project…", "Open the shared Library",
                OpenWorkspaceProjectBrowser);
            // Receives the children that exist at this point, so it has to run after every
            // addSource call. The 294 content height is 7 rows × 42.
            _workspaceAssetsScroll = new SPTVFXUIOverflow(_workspaceAssets,
                "Asset sources scrolling",
                new Rect(0f, 0f, AnimatorChannelWidth, 380f),
                _workspaceAssets.Cast<RectTransform>().ToArray(),
                new Vector2(AnimatorChannelWidth, 294f),
                false, true, false);
            // Starting on the Scene tab hides the assets panel that was just built.
            SetWorkspaceBrowserTab(false);
        }

        /// <summary>
        /// Shows either the assets panel or the scene controls (search, category buttons, rows and
        /// count row). It then colours and marks the selected tab. Only the assets panel is
        /// null-checked; the scene controls must already exist.
        /// </summary>
        private void SetWorkspaceBrowserTab(bool assets)
        {
            _workspaceAssets?.gameObject.SetActive(assets);
            _workspaceSearch.gameObject.SetActive(!assets);
            foreach (Button button in _workspaceCategoryButtons)
                button.gameObject.SetActive(!assets);
            _workspaceSceneRows.gameObject.SetActive(!assets);
            // Hides the count label's parent, so the whole row that holds it disappears.
            _workspaceSceneCount.transform.parent.gameObject.SetActive(!assets);
            _workspaceSceneTab.targetGraphic.color = assets
                ? EditorControl : SPTVFXUITheme.Selected;
            _workspaceAssetsTab.targetGraphic.color = assets
                ? SPTVFXUITheme.Selected : EditorControl;
            SPTVFXTabGradient.Select(_workspaceSceneTab, !assets);
            SPTVFXTabGradient.Select(_workspaceAssetsTab, assets);
        }

        /// <summary>
        /// Fits the assets panel to the scene panel with a 12-unit margin and a 46-unit top offset,
        /// never less than 80 high; a 400×300 scene gives 376×238. The content height stays 294, so
        /// rows scroll rather than stretch.
        /// </summary>
        private void LayoutWorkspaceAssets()
        {
            if (_workspaceAssets == null) return;
            float height = Mathf.Max(80f, _workspaceScene.rect.height - 62f);
            float width = _workspaceScene.rect.width - 24f;
            SetPanelRect(_workspaceAssets, 12f, 46f, width, height);
            _workspaceAssetsScroll.Layout(new Rect(0, 0, width, height),
                new Vector2(width, 294f));
            foreach (RectTransform child in _workspaceAssetsScroll.Content)
                SetPanelRect(child, 0, -child.anchoredPosition.y - child.rect.height * .5f,
                    width, child.rect.height);
        }

        /// <summary>
        /// Returns the world editor's target name when in world-selection mode. Otherwise it
        /// returns the selected actor's display name, or null when there is no selection.
        /// </summary>
        private string SelectedCameraNavigationName()
        {
            if (_cameraNavigationWorldSelection)
            {
                return SPTVFXWorldEditorController.TryGetSelectedCameraTarget(
                    out Transform _, out Renderer[] _, out string worldName, out bool _)
                    ? worldName : null;
            }
            return string.IsNullOrEmpty(SelectedVisualActorId()) ? null
                : SelectedActorDisplayName();
        }
        /// <summary>
        /// Switches back to actor targeting and cancels any flight, but keeps the preview flag.
        /// </summary>
        private void SelectActorCameraNavigation()
        {
            _cameraNavigationWorldSelection = false;
            CancelCameraNavigation(false);
        }
        /// <summary>
        /// Picks a target, either the world-editor selection or the selected actor (a bone in
        /// BoneCamera mode). It derives a focus point and a radius and computes a framing distance.
        /// It then switches to freecam and arms the state that UpdateCameraNavigation animates each
        /// frame.
        /// </summary>
        private void BringCameraToSelectedTarget()
        {
            if (!IsOpen || !_replayWorldReady || _exporting || _loadInProgress)
            { ShowEditorNotification("Enter demo playback before moving the camera to a scene item.", false); return; }
            Camera camera = Camera.main;
            if (camera == null) return;
            // A radius of 0.9 is the default for actors when no usable renderer bounds are found.
            Transform target; Renderer[] renderers; string targetName; float radius = .9f; Vector3 focus;
            bool attachment = false;
            bool worldTarget = false;
            if (_cameraNavigationWorldSelection)
            {
                if (!SPTVFXWorldEditorController.TryGetSelectedCameraTarget(
                    out target, out renderers, out targetName, out attachment))
                { ShowEditorNotification("Select an available object or light in the Scene panel.", false); return; }
                // Attachments frame tightly at a 0.3 radius; other world items start at 1 until
                // the renderer bounds refine it.
                focus = target.position; radius = attachment ? .3f : 1f;
                worldTarget = true;
            }
            else
            {
                ReplayActor actor = GetSelectedReplayActor();
                // Prefers the body and falls back to the proxy; the actor must be active in the
                // hierarchy at this moment.
                Transform fallback = actor?.Body != null ? actor.Body.transform : actor?.Proxy?.transform;
                if (fallback == null || !fallback.gameObject.activeInHierarchy)
                { ShowEditorNotification("The selected actor is not available at this time.", false); return; }
                // In BoneCamera mode the selected bone becomes the target. It is then treated as
                // an attachment: radius 0.3, focus on the bone itself, and its name appended to
                // the label.
                target = _viewerMode == DemoViewerMode.BoneCamera
                    ? GetSelectedBoneCamTransform(actor) : null;
                targetName = SelectedActorDisplayName();
                attachment = target != null;
                if (attachment) { radius = .3f; targetName += " / " + FriendlyBoneName(_boneCamPath); }
                else target = fallback;
                // A whole actor is framed one unit above its root instead of at its feet.
                focus = target.position + (attachment ? Vector3.zero : Vector3.up);
                renderers = actor.BodyRenderers;
            }
            if (!IsFiniteVector(target.position))
            { ShowEditorNotification("The selected target has no valid camera position.", false); return; }
            // Non-attachments are framed by the union of their renderer bounds. World targets
            // include inactive renderers and accept parts up to 100 units; actors use only active
            // renderers and an 8-unit limit.
            if (!attachment)
            {
                bool found = false; Bounds bounds = new Bounds();
                if (renderers != null)
                    foreach (Renderer renderer in renderers)
                        if (renderer != null &&
                            (worldTarget || renderer.gameObject.activeInHierarchy))
                        {
                            Bounds part = renderer.bounds;
                            if (!CameraNavigationBoundsValid(part, target.position,
                                worldTarget ? 100f : 8f)) continue;
                            if (!found) { bounds = part; found = true; }
                            else bounds.Encapsulate(part);
                        }
                if (found)
                {
                    focus = bounds.center;
                    // The radius is the bounds' half-diagonal; extents (1, 2, 2) give 3, kept
                    // between 0.4 and 100.
                    radius = Mathf.Clamp(bounds.extents.magnitude, .4f, 100f);
                }
            }
            if (!IsFiniteVector(focus))
            { ShowEditorNotification("The selected target has no valid camera position.", false); return; }

            Vector3 startPosition = camera.transform.position;
            Quaternion startRotation = camera.transform.rotation;
            // Keeps the current viewing direction to the focus. If the camera sits on the focus,
            // it backs off along its own forward axis instead.
            Vector3 offset = startPosition - focus;
            if (offset.sqrMagnitude < .0001f) offset = -camera.transform.forward;
            offset.Normalize();
            float distance = CalculateCameraNavigationDistance(radius,
                camera.fieldOfView, camera.aspect);
            // Pick modes and any earlier flight are stopped first, and the preview is released
            // before the new one is armed.
            if (_bonePickActive) StopBonePickMode(false);
            if (_cameraRigPickActive) StopCameraRigPickMode(false);
            CancelCameraNavigation(true);
            _cameraOnlyPlaying = false;
            if (_viewerMode != DemoViewerMode.Freecam) SetViewerMode(DemoViewerMode.Freecam);
            else EnsureReplayFreecam();
            // Reapplies the pose captured above, so the flight starts from where the user was
            // looking whatever the mode switch changed.
            camera.transform.SetPositionAndRotation(startPosition, startRotation);
            _cameraNavigationCamera = camera;
            _cameraNavigationFreecam = camera.GetComponent<MELVERIO>();
            _cameraNavigationTarget = target;
            _cameraNavigationAllowInactiveTarget = _cameraNavigationWorldSelection;
            // The focus is stored in the target's local space, so a moving target carries the end
            // point with it.
            _cameraNavigationLocalFocus = target.InverseTransformPoint(focus);
            _cameraNavigationOffset = offset * distance;
            _cameraNavigationStartPosition = startPosition;
            _cameraNavigationStartRotation = startRotation;
            _cameraNavigationStartTime = Time.unscaledTime;
            // The preview flag stays set after the flight ends; only a cancel with releasePreview
            // clears it.
            _cameraNavigationActive = _cameraNavigationPreview = true;
            _cameraNavigationFreecam?.AdoptExternalCameraPose();
            ShowEditorNotification("Bring camera to: " + targetName +
                ". RMB or Escape cancels.", false);
        }

        /// <summary>
        /// Advances one frame of the flight. Losing the replay world, freecam, export state or the
        /// camera cancels and releases the preview. User input (right mouse, overlays, closing) or
        /// a lost target cancels but keeps the preview.
        /// </summary>
        private void UpdateCameraNavigation()
        {
            if (!_cameraNavigationActive) return;
            if (!_replayWorldReady || _viewerMode != DemoViewerMode.Freecam ||
                _exporting || _cameraNavigationCamera == null)
            { CancelCameraNavigation(true); return; }
            // World targets may be inactive, but lose the flight once the world editor's selected
            // animation key is empty; actor targets must stay active.
            if (!IsOpen || SPTMVMUI.IsOverlayOpen || Input.GetMouseButton(1) ||
                (_cameraNavigationAllowInactiveTarget &&
                    string.IsNullOrEmpty(SPTVFXWorldEditorController
                        .SelectedAnimationKey)) ||
                (_cameraNavigationTarget == null ||
                (!_cameraNavigationAllowInactiveTarget &&
                !_cameraNavigationTarget.gameObject.activeInHierarchy)))
            { CancelCameraNavigation(false); return; }
            Vector3 focus = _cameraNavigationTarget.TransformPoint(
                _cameraNavigationLocalFocus);
            if (!IsFiniteVector(focus)) { CancelCameraNavigation(false); return; }
            // Progress runs over CameraNavigationDuration in unscaled seconds; the value can
            // exceed 1, and the blend clamps it.
            float raw = (Time.unscaledTime - _cameraNavigationStartTime) /
                CameraNavigationDuration;
            float normalized = CameraNavigationBlend(raw);
            Vector3 endPosition = focus + _cameraNavigationOffset;
            Vector3 toCamera = _cameraNavigationOffset.normalized;
            // Near straight up or down (|dot| > 0.98, about 11.5°), forward replaces up, so
            // LookRotation gets a usable up vector.
            Vector3 referenceUp = Mathf.Abs(Vector3.Dot(toCamera, Vector3.up)) > .98f
                ? Vector3.forward : Vector3.up;
            Quaternion endRotation = Quaternion.LookRotation(-_cameraNavigationOffset,
                referenceUp);
            // Interpolates from the fixed start pose toward an end point that follows the target,
            // so the camera converges on it even while it moves.
            _cameraNavigationCamera.transform.SetPositionAndRotation(
                Vector3.Lerp(_cameraNavigationStartPosition, endPosition, normalized),
                Quaternion.Slerp(_cameraNavigationStartRotation, endRotation,
                    normalized));
            _cameraNavigationFreecam?.AdoptExternalCameraPose();
            // On completion the flight stops but the preview stays active.
            if (raw >= 1f) CancelCameraNavigation(false);
        }

        /// <summary>
        /// Syncs the freecam to the camera's final pose only when a flight was running, then drops
        /// every reference. Releasing the preview also resets the camera rig's runtime
        /// initialization flag.
        /// </summary>
        private void CancelCameraNavigation(bool releasePreview)
        {
            if (_cameraNavigationActive && _cameraNavigationFreecam != null)
                _cameraNavigationFreecam.AdoptExternalCameraPose();
            _cameraNavigationActive = false;
            _cameraNavigationCamera = null;
            _cameraNavigationFreecam = null;
            _cameraNavigationTarget = null;
            if (releasePreview)
            {
                _cameraNavigationPreview = false;
                _cameraRigRuntimeInitialized = false;
            }
        }

        /// <summary>
        /// Smootherstep, 6t⁵ − 15t⁴ + 10t³: zero velocity and acceleration at both ends. t = 0.5
        /// gives 0.5 and t = 0.25 gives about 0.1035.
        /// </summary>
        internal static float CameraNavigationBlend(float normalized)
        {
            float t = Mathf.Clamp01(normalized);
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        /// <summary>
        /// Accepts a renderer's bounds only when they are finite and their half-diagonal lies
        /// between 0.01 and maxRadius. The centre must also lie within twice maxRadius of the
        /// origin; for actors (8) that is 16 units.
        /// </summary>
        internal static bool CameraNavigationBoundsValid(Bounds part,
            Vector3 origin, float maxRadius)
        {
            return IsFiniteVector(part.center) && IsFiniteVector(part.extents) &&
                part.extents.sqrMagnitude >= .0001f &&
                part.extents.sqrMagnitude <= maxRadius * maxRadius &&
                (part.center - origin).sqrMagnitude <= maxRadius * maxRadius * 4f;
        }

        /// <summary>
        /// Returns how far back the camera must sit so a sphere of radius × 1.15 fits the narrower
        /// half field of view. Non-finite inputs fall back to 0.9, 60° and 1, and the result is
        /// never below 1.2.
        /// </summary>
        internal static float CalculateCameraNavigationDistance(float radius,
            float fov, float aspect)
        {
            if (float.IsNaN(radius) || float.IsInfinity(radius)) radius = .9f;
            if (float.IsNaN(fov) || float.IsInfinity(fov)) fov = 60f;
            if (float.IsNaN(aspect) || float.IsInfinity(aspect)) aspect = 1f;
            // fov·π/360 is half the vertical FOV in radians; the horizontal half-angle follows
            // from the aspect ratio.
            double vertical = Mathf.Clamp(fov, 5f, 150f) *
                System.Math.PI / 360d;
            double horizontal = System.Math.Atan(System.Math.Tan(vertical) *
                Mathf.Max(.1f, aspect));
            double tangent = System.Math.Sin(System.Math.Min(vertical,
                horizontal));
            // Example: FOV 60 and aspect 16:9 give half-angles of 30° and about 45.7°. The sine of
            // 30° is 0.5, so radius 1 gives 1 × 1.15 / 0.5 = 2.3.
            return Mathf.Max(1.2f,
                Mathf.Clamp(radius, .1f, 100f) * 1.15f / (float)tangent);
        }

        /// <summary>
        /// Polls shortcuts for the single instance each frame it is called; nothing runs while
        /// preferences own the input. Save, replay-buffer and stop-recording shortcuts work even
        /// with the demo closed. Undo and redo need the demo open and no overlay.
        /// </summary>
        internal static void HandleFocusedWorkspaceCommands()
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || SPTMVMUI.PreferencesOwnInput) return;
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorSave.Value))
                controller.SaveFocusedEditor();
            if (ShortcutInput.Down(MELVERIOPlugin.SaveReplayBuffer.Value))
                SaveBufferedReplay();
            if (ShortcutInput.Down(MELVERIOPlugin.ToggleReplayBuffer.Value))
                SetReplayBufferEnabled(!ReplayBufferEnabled);
            if (controller._recording &&
                ShortcutInput.Down(MELVERIOPlugin.StopDemoRecording.Value))
                StopRecording();
            if (!IsOpen || SPTMVMUI.IsOverlayOpen) return;
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorUndo.Value))
                controller.UndoFocusedEditor(false);
            if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorRedo.Value))
                controller.UndoFocusedEditor(true);
        }

        private void SaveFocusedEditor() => SaveCurrentProject();

        /// <summary>
        /// Undo and redo go to the actor animator while either animator is open; otherwise the
        /// unified history is used.
        /// </summary>
        private void UndoFocusedEditor(bool redo)
        {
            if (_animatorOpen || ImportedAnimatorOpen) UndoActorAnimator(redo);
            else if (redo) PerformUnifiedRedo();
            else PerformUnifiedUndo();
        }

        /// <summary>
        /// Fills the command table that menus and shortcuts look up by id. Block reasons are
        /// evaluated at the moment a menu is built or a command runs, not here.
        /// </summary>
        private void RegisterWorkspaceCommands()
        {
            Command("capture.open", "Capture & replay buffer", () => SPTMVMUI.OpenRecordingSettings());
            Command("library.open", "Library…", OpenWorkspaceProjectBrowser);
            Command("project.save", "Save project", () => SaveCurrentProject(),
                () => _project == null ? "Open a recording or project first." :
                    _saveInProgress ? "A save is already in progress." : null,
                () => MELVERIOPlugin.WorldEditorSave.Value.ToString());
            Command("project.export", "Export video", ExportVideo,
                () => _project == null ? "Open a recording or project first." :
                    _loadInProgress ? "Wait for loading to finish." : null);
            Command("edit.undo", "Undo", () => UndoFocusedEditor(false),
                shortcut: () => MELVERIOPlugin.WorldEditorUndo.Value.ToString());
            Command("edit.redo", "Redo", () => UndoFocusedEditor(true),
                shortcut: () => MELVERIOPlugin.WorldEditorRedo.Value.ToString());
            Command("preferences.open", "Preferences",
                SPTMVMUI.OpenAppearancePreferences);
            Command("create.model", "Import model…", OpenModelImporter);
            Command("create.actor", "Actor…",
                () => OpenWorkspaceCreationBrowser(false, true));
            Command("create.object", "Object…",
                () => OpenWorkspaceCreationBrowser(false, false));
            Command("create.light", "Light…",
                () => OpenWorkspaceCreationBrowser(true, false));
            Command("create.vehicle", "Vehicle…", OpenCarSpawner);
            Command("create.prefab", "Prefab…", OpenPrefabManager);
            Command("view.helpers", "Viewport helpers…",
                ShowViewportHelperChoices);
            Command("view.options", "Editor options…",
                ToggleWorkspaceEditorOptionsMenu);
            Command("view.layout", "Reset Unity panel layout",
                ResetWorkspaceLayout);
            Command("view.timeline", "Show / hide Unity timeline",
                ToggleWorldEditorTimeline);
            Command("tools.animator", "Model animator", OpenImportedAnimator);
            Command("tools.level-editor", "Toggle level editor",
                ToggleWorldEditorFromTimeline);
            Command("session.exit", "Exit demo…", OpenExitDemoModal);
            // Registered as "raid.0" through "raid.6", following the order of this array.
            string[] tools = { "Capture", "Camera", "World", "Player & actors",
                "Effects", "Library", "Diagnostics" };
            for (int i = 0; i < tools.Length; i++)
            {
                // A for loop shares its variable across iterations, so each lambda needs its own
                // copy of the index.
                int index = i;
                Command("raid." + i, tools[i], () => SPTMVMUI.OpenRaidTools(index));
            }
            foreach (WorkspaceWindow window in _workspaceWindows)
            {
                WorkspaceWindow entry = window;
                // The id is the window name in lower case with spaces turned into hyphens: "Scene
                // View" becomes "window.scene-view".
                Command("window." + window.Name.ToLowerInvariant()
                        .Replace(" ", "-"), window.Name, () =>
                {
                    // Clearing the user-closed flag comes before opening; focus and layout run
                    // only if the panel actually became active.
                    entry.ClosedByUser = false;
                    entry.Open();
                    if (entry.Panel.gameObject.activeSelf)
                    {
                        FocusWorkspacePanel(entry.Panel);
                        LayoutWorkspacePanel(entry.Panel);
                    }
                });
            }
        }

        private void Command(string id, string label, Action execute,
            Func<string> reason = null, Func<string> shortcut = null)
        {
            _workspaceCommands.Add(id, new SPTVFXWorkspaceCommand
            {
                Id = id, Label = label, Execute = execute,
                BlockReason = reason, Shortcut = shortcut
            });
        }

        /// <summary>
        /// Builds a menu entry whose label shows the shortcut after " / " and any current block
        /// reason after " — ". Choosing it goes through ExecuteWorkspaceCommand, so the block is
        /// checked again at that point.
        /// </summary>
        private KeyValuePair<string, Action> CommandChoice(string id)
        {
            SPTVFXWorkspaceCommand command = _workspaceCommands[id];
            string reason = command.BlockReason?.Invoke();
            string label = command.Label +
                (command.Shortcut == null ? "" : "  /  " + command.Shortcut()) +
                (string.IsNullOrEmpty(reason) ? "" : "  —  " + reason);
            return Choice(label, () => ExecuteWorkspaceCommand(id));
        }

        /// <summary>
        /// Re-evaluates the block reason at run time. A blocked command only shows the reason as an
        /// error; otherwise the open popup closes before the action runs.
        /// </summary>
        private void ExecuteWorkspaceCommand(string id)
        {
            SPTVFXWorkspaceCommand command = _workspaceCommands[id];
            string reason = command.BlockReason?.Invoke();
            if (!string.IsNullOrEmpty(reason))
            {
                ShowEditorNotification(reason, true);
                return;
            }
            CloseOpenPopup();
            command.Execute();
        }

        private void ShowWorkspaceWindowChoices()
        {
            // Lists only the commands whose id starts with "window.", in the order the command
            // table yields them.
            SPTVFXChoiceMenu.Show(_workspaceViewButton, _font,
                _workspaceCommands.Values.Where(c => c.Id.StartsWith("window."))
                    .Select(c => CommandChoice(c.Id)));
        }

        /// <summary>
        /// Pins the Library controls relative to a panel height of at least 440. Example with 600:
        /// status at 404, name at 456, the button row at 494 and the footer at 552. The three row
        /// buttons sit at the inset, 214 and 410.
        /// </summary>
        private void LayoutWorkspaceLibrary(float height)
        {
            height = Mathf.Max(440f, height);
            SetPanelRect(_workspaceLibraryViewport, WorkspaceInspectorInset,
                136f, 584f, height - WorkspaceTimelineHeight);
            SetPanelRect(_workspaceLibraryStatus.rectTransform,
                WorkspaceInspectorInset,
                height - 196f, 584f, 44f);
            SetPanelRect(_workspaceLibraryName.transform as RectTransform,
                WorkspaceInspectorInset,
                height - 144f,
                584f, BoneCamRowHeight);
            SetPanelRect(_workspaceLibraryCreate.transform as RectTransform,
                WorkspaceInspectorInset,
                height - 106f, 188f, BoneCamRowHeight);
            SetPanelRect(_workspaceLibraryRename.transform as RectTransform,
                214f, height - 106f, 188f,
                BoneCamRowHeight);
            SetPanelRect(_workspaceLibraryRemove.transform as RectTransform,
                410f, height - 106f, 192f,
                BoneCamRowHeight);
            // Only the direct Refresh, Open folder and Open buttons are moved. Each keeps its x:
            // the anchored centre minus half the width becomes the left edge.
            foreach (Button button in _workspaceProjectBrowser
                .GetComponentsInChildren<Button>(true))
                if (button.transform.parent == _workspaceProjectBrowser &&
                    (button.name == "Refresh" || button.name == "Open folder" ||
                     button == _workspaceLibraryOpen))
                {
                    RectTransform rect = button.transform as RectTransform;
                    SetPanelRect(rect, rect.anchoredPosition.x - rect.rect.width / 2f,
                        height - 48f,
                        rect.rect.width, BoneCamRowHeight);
                }
        }

        /// <summary>
        /// True when any tracked modal, importer or confirmation window is active; false when no
        /// controller instance exists.
        /// </summary>
        internal static bool WorkspaceConfirmationOpen =>
            _instance != null && ((_instance._sceneNameDialog != null &&
            _instance._sceneNameDialog.gameObject.activeInHierarchy) ||
            (_instance._screenMediaWindow != null &&
            _instance._screenMediaWindow.gameObject.activeInHierarchy) ||
            (_instance._wardrobeWindow != null &&
            _instance._wardrobeWindow.gameObject.activeInHierarchy) ||
            (_instance._workspaceConfirmation != null &&
            _instance._workspaceConfirmation.gameObject.activeInHierarchy) ||
            (_instance._humanoidMappingWindow != null &&
            _instance._humanoidMappingWindow.gameObject.activeInHierarchy) ||
            (_instance._carSpawnChoice != null &&
            _instance._carSpawnChoice.gameObject.activeInHierarchy) ||
            _instance.ModelImporterOpen || _instance.MotionImporterOpen);
    }
}
