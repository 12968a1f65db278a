/*
 * Runs the demo editor each frame and feeds the active recording. Update first settles who owns
 * input: overlays, the session setup, drive capture, modal dialogs, pick modes, popups, and a
 * right-mouse camera gesture kept in three latch flags. It also runs the recording, playback,
 * autosave, tracer, audio and HUD steps, which keep going while the window is closed. LateUpdate
 * takes the capture samples flagged earlier in the frame, applies the replay world, timeline and
 * attachments, and only then positions the cameras so they follow final poses. Static entry points
 * let other code drive the single _instance and add shots, muzzle flashes, grenade samples and
 * audio to the project's event list, with times measured in unscaled seconds from _recordStarted.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPT.Reflection.Utils;
using HarmonyLib;
using EFT.SynchronizableObjects;
using EFT.Cameras;
using EFT.AssetsManager;
using EFT.Interactive;
using UnityEngine.EventSystems;
using EFT.Ballistics;
#pragma warning disable 0168, 0169, 0219, 0414, 0436, 0067, 0649
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        [UsedImplicitly]
        private void Update()
        {
            // Until the editor is initialized every step below is skipped, including the canvas
            // and cursor writes made by the ownership refresh.
            if (!_editorInitialized)
            {
                return;
            }

            // Ownership is refreshed before any handler runs, so the canvas, raycaster and cursor
            // state already match the current overlay and right-mouse gesture state when the
            // handlers below read them.
            RefreshEditorInputOwnership();
            // overlayOpen joins the preferences UI and the choice menu. While either owns input,
            // the key and mouse handlers below are skipped, but time-driven steps such as
            // recording and playback still run.
            bool overlayOpen = SPTMVMUI.PreferencesOwnInput || SPTVFXChoiceMenu.OwnsInput;
            UpdateReplayBuffer(!overlayOpen);
            // With the actor animator open, Update stops here, so recording, playback, hotkeys and
            // HUD steps do not run; LateUpdate also only renders the animator in this state.
            if (_animatorOpen)
            {
                if (!overlayOpen)
                {
                    UpdateActorAnimator();
                }
                return;
            }


            if (!overlayOpen) UpdateTimelineSelectionGesture();
            UpdateDriveRecording();

            UpdateReplayMemoryPolicy();

            // The pose base edit ends whenever the left button is not held, even with an overlay
            // open, so a release that happened while another UI had focus still closes the edit.
            if (_poseBaseEditActive && !UnityEngine.Input.GetMouseButton(0))
            {
                EndPoseBaseEdit();
            }

            // The toggle key can open the window only when it is already open or the timeline
            // should be shown; it is ignored while an overlay or the drive controls hold input.
            if (!overlayOpen && !DriveControlsCaptured && MELVERIOPlugin.ToggleDemoEditor.Value.IsDown())
            {
                if (IsOpen || ShouldShowTimeline()) ToggleWindow();
            }

            // The stop key is ignored during text input, so typing that key into a field does not
            // end and save the recording.
            if (!overlayOpen && !TextInputActive && _recording && ShortcutInput.Down(MELVERIOPlugin.StopDemoRecording.Value)) StopAndSaveRecording();
            // These steps run every frame before the window and setup checks below, so recording,
            // playback and their upkeep continue with the editor window hidden.
            EnforceDedicatedHostQuarantine();
            UpdateDemoLoadingOverlay();
            RecordUpdate();
            PlaybackUpdate();
            CameraOnlyPlaybackUpdate();
            UpdatePromotedProjectAutosave();
            UpdateReplayParticleClock();
            UpdateReplayTracers();
            HandleGlobalPlaybackHotkeys();
            RefreshReplayAudioVoices();
            UpdateRecordingHud();

            // A replay world still marked ready after the game world or its main player has gone
            // is cleaned up here.
            if (_replayWorldReady)
            {
                GameWorld game = Singleton<GameWorld>.Instance;
                if (game?.MainPlayer == null)
                {
                    CleanupReplayWorld();
                }
            }

            UpdateDriveUi();

            // On the frame the parked setup was closed, the remaining UI steps are skipped for
            // that one frame; on the next frame frameCount differs and they resume.
            if (_parkedSetupCloseFrame == Time.frameCount)
            {
                return;
            }

            // During drive recording the drive panels are hidden and no editor window handling
            // runs.
            if (DriveRecording)
            {
                HideDrivePanels();
                return;
            }

            // While session setup is shown, the canvas accepts clicks unless the feedback overlay
            // is open, the cursor is freed and game input is locked. The editor handlers below are
            // not reached.
            if (sessionSetupVisible())
            {
                _canvasGroup.blocksRaycasts = _canvasGroup.interactable = !SPTMVMUI.IsOverlayOpen;
                _raycaster.enabled = !SPTMVMUI.IsOverlayOpen;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                LockGameInput();
                return;
            }
            if (DriveControlsCaptured)
            {
                return;
            }

            UpdateControlsSlide();
            UpdateWorldEditorToolbar();
            UpdateCinematicWorkspace();
            // Post-demo recovery runs once per arming. It runs only for a dedicated demo host
            // outside the replay world, and only after a live main player exists; until then the
            // guard stays armed and the check repeats each frame. The guard is cleared first, then
            // orphaned demo players are removed, a leaked freecam is turned off and a single audio
            // listener is enforced.
            if (_audioListenerGuardArmed && !IsReplayWorldActive && _hostMode == DemoHostMode.DedicatedDemo)
            {
                GameWorld postDemoGame = Singleton<GameWorld>.Instance;
                if (postDemoGame?.MainPlayer != null)
                {
                    _audioListenerGuardArmed = false;
                    DestroyOrphanedDemoPlayers();
                    FreecamController postDemoFreecam = MELVERIOPlugin.FreecamControllerInstance;
                    if (postDemoFreecam != null && postDemoFreecam.IsFreecamActive)
                    {
                        postDemoFreecam.ForceDisableFreecam();
                        DemoLog("post-demo recovery | forced leaked freecam off at live-raid entry");
                    }
                    EnforceSingleAudioListener();
                    LogPostDemoDiagnostics();
                }
            }


            // With the window closed, the cursor is hidden and locked each frame while in a ready
            // replay world with no overlay. Everything after this point needs the window open.
            if (!IsOpen)
            {
                if (_replayWorldReady && !SPTMVMUI.IsOverlayOpen)
                {
                    Cursor.visible = false;
                    Cursor.lockState = CursorLockMode.Locked;
                }

                return;
            }

            if (overlayOpen) return;

            // Leave light attachment pick mode once edit mode, the inspector
            // or the overlay no longer allow picking.
            if (!string.IsNullOrEmpty(_lightAttachmentPickId)
                && (!SPTVFXWorldEditorController.IsEditMode
                    || !_worldEditorInspector.gameObject.activeSelf
                    || SPTMVMUI.IsOverlayOpen))
            {
                CancelLightAttachmentPick();
            }
            // Confirmation dialogs are modal: each frame they are moved to the last sibling so
            // they draw on top, only Escape is handled, and every later handler is skipped. The
            // model importer takes precedence over the workspace confirmation.
            if (WorkspaceConfirmationOpen)
            {
                if (ModelImporterOpen)
                {
                    _modelImportModal.SetAsLastSibling();
                    if (Input.GetKeyDown(KeyCode.Escape)) CloseModelImporter();
                    return;
                }
                _workspaceConfirmation.SetAsLastSibling();
                if (Input.GetKeyDown(KeyCode.Escape)) CloseWorkspaceConfirmation();
                return;
            }
            // Escape cancels at most one thing per frame, in this order: route picking, light
            // attachment pick, actor attachment pick, camera navigation, camera rig pick, bone
            // pick, then popups. Cancelling a route pick also clears the route target and the
            // preview and reapplies the timeline.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (_routePicking) { CancelRoutePointPick(); _routeEditingTarget = null; ClearWorldObjectAnimationPreview(); ApplyTimeline(); return; }
                if (!string.IsNullOrEmpty(_lightAttachmentPickId)) { CancelLightAttachmentPick(); return; }
                if (!string.IsNullOrEmpty(_actorAttachmentPickId)) { CancelActorAttachmentPick(); return; }
                if (_cameraNavigationActive) { CancelCameraNavigation(false); return; }
                if (_cameraRigPickActive) { StopCameraRigPickMode(false); return; }
                if (_bonePickActive) { StopBonePickMode(false); return; }
                // With no pick mode active, Escape closes the first open popup.
                if (CloseOpenPopup()) { return; }
            }
            // The two workspace menus close on any outside click before the pick modes run. Each
            // pick mode takes the click only when the pointer is off the demo UI, so clicks on
            // panels still reach their buttons. The remaining dropdowns close only when no pick
            // mode or car selection consumed the click.
            if (Input.GetMouseButtonDown(0))
            {
                CloseDropdownWhenClickedOutside(_workspaceWindowsMenu, _workspaceWindowsButton);
                CloseDropdownWhenClickedOutside(_workspaceEditorOptionsMenu, _workspaceEditorOptionsButton);
                if (_routePicking && !IsPointerOverDemoUi()) { PickRoutePoint(); return; }
                if (!string.IsNullOrEmpty(_actorAttachmentPickId) && !IsPointerOverDemoUi()) { TryPickActorAttachment(); return; }
                if (!string.IsNullOrEmpty(_lightAttachmentPickId) && !IsPointerOverDemoUi()) { TryPickLightAttachment(); return; }
                if (_cameraRigPickActive && !IsPointerOverDemoUi()) { TrySelectCameraRigTargetFromMouse(); return; }
                if (_bonePickActive && !IsPointerOverDemoUi()) { TrySelectBonePickFromMouse(); return; }
                // Drivable-car selection runs after the pick modes so those
                // get the click first.
                if (TrySelectDrivableCarAtMouse()) { return; }
                CloseDropdownWhenClickedOutside(_actorDropdownMenu, _actorDropdownButton);
                CloseDropdownWhenClickedOutside(_cameraModeDropdownMenu, _cameraModeDropdownButton);
                // The demo dropdown has no button here, so only a click inside the menu keeps it
                // open.
                CloseDropdownWhenClickedOutside(_demoDropdownMenu, null);
                // Close the keyframe context menu when the user clicks
                // anywhere outside it.
                if (_trackContextMenu != null && _trackContextMenu.gameObject.activeSelf
                    && !RectTransformUtility.RectangleContainsScreenPoint(
                        _trackContextMenu, Input.mousePosition, null))
                {
                    _trackContextMenu.gameObject.SetActive(false);
                }
            }
            // RMB camera gesture: a press in the world starts the latch
            // directly, or stays pending in edit mode until the pointer has
            // travelled past a small threshold. Releasing RMB or opening an
            // overlay clears it.
            bool feedbackOverlayOpen = SPTMVMUI.IsOverlayOpen;
            // A right press counts as a world press only with the freecam or orbit camera active,
            // no feedback overlay, and the pointer off the demo UI. Outside edit mode it latches
            // at once. In edit mode it only becomes pending. Camera rig adjustment starts only on
            // an immediate latch, with no navigation preview and a rig transform active.
            if (Input.GetMouseButtonDown(1))
            {
                bool manipulationCamera = IsFreecamActive() || IsReplayOrbitCameraMode();
                bool worldOpen = !feedbackOverlayOpen && manipulationCamera
                    && !IsPointerOverDemoUi();
                _rmbCameraLatch = worldOpen && !SPTVFXWorldEditorController.IsEditMode;
                _rmbCameraPending = worldOpen && SPTVFXWorldEditorController.IsEditMode;
                _rmbCameraStart = Input.mousePosition;
                _cameraRigRmbAdjusting = _rmbCameraLatch
                    && !_cameraNavigationPreview
                    && IsCameraRigTransformActive();
            }
            // A pending press becomes a latch once the pointer moves more than 6 pixels with the
            // button held. For example, a start at (100,100) and a pointer at (104,105) gives a
            // distance of about 6.4, so the gesture latches. A short right click in edit mode
            // never latches; it is cleared on release.
            if (_rmbCameraPending && Input.GetMouseButton(1) && !feedbackOverlayOpen
                && Vector2.Distance(_rmbCameraStart, Input.mousePosition) > 6f)
            {
                _rmbCameraPending = false;
                _rmbCameraLatch = true;
                _cameraRigRmbAdjusting = !_cameraNavigationPreview
                    && IsCameraRigTransformActive();
            }
            // Releasing the button or opening the overlay clears all three flags. A rig adjustment
            // is committed only on the button-up frame with no overlay, so an overlay that opens
            // mid-drag drops the adjustment.
            if (!Input.GetMouseButton(1) || feedbackOverlayOpen)
            {
                if (_cameraRigRmbAdjusting && Input.GetMouseButtonUp(1) && !feedbackOverlayOpen)
                    CommitCameraRigRmbAdjustment();
                _cameraRigRmbAdjusting = _rmbCameraPending = _rmbCameraLatch = false;
            }

            // Timeline mouse and hotkeys are skipped while a camera gesture
            // owns the pointer.
            RefreshEditorInputOwnership();
            // The ownership refresh just above applies any latch set this frame to the canvas and
            // cursor before this check, so timeline input stops on the same frame a camera drag
            // begins.
            if (!feedbackOverlayOpen && !EditorCameraGestureActive)
            {
                HandleTimelineMouse();
                HandleTimelineHotkeys();
            }
        }

        // True while the editor camera is being driven by a right-drag
        // gesture.
        private bool EditorCameraGestureActive
        {
            get
            {
                // Every condition is read live. Losing focus, opening any overlay, menu,
                // confirmation or the animator, or releasing the button makes this false at once,
                // even before the latch flags are reset.
                return _rmbCameraLatch
                    && Input.GetMouseButton(1)
                    && Application.isFocused
                    && !_animatorOpen
                    && !SPTMVMUI.IsOverlayOpen
                    && !SPTVFXChoiceMenu.OwnsInput
                    && !WorkspaceConfirmationOpen;
            }
        }

        /// <summary>
        /// Sets canvas, raycaster, cursor and input state from the overlay, gesture and busy state.
        /// It is called at the start of Update, again after the right-mouse handling, and in
        /// LateUpdate; each call recomputes the same state. It does nothing with the window closed
        /// or during drive capture or drive recording, so the last settings stay in place.
        /// </summary>
        private void RefreshEditorInputOwnership()
        {
            if (!IsOpen || DriveControlsCaptured || DriveRecording) return;
            bool overlay = SPTMVMUI.IsOverlayOpen;
            bool transient = overlay || SPTVFXChoiceMenu.OwnsInput || WorkspaceConfirmationOpen || _animatorOpen;
            // A rig adjustment is normally committed here on the button-up frame. The flags are
            // cleared in the same call, so the commit check later in Update finds the flag already
            // false and does not commit a second time.
            if (_cameraRigRmbAdjusting && Input.GetMouseButtonUp(1) && Application.isFocused && !transient)
                CommitCameraRigRmbAdjustment();
            if (!Input.GetMouseButton(1) || !Application.isFocused || transient)
                _rmbCameraLatch = _rmbCameraPending = _cameraRigRmbAdjusting = false;
            bool camera = EditorCameraGestureActive;
            // Busy covers workspace switches, loads and saves other than silent autosaves. When
            // busy, the canvas is dimmed to 0.82 alpha and made non-interactive, but it still
            // blocks raycasts, so clicks do not fall through to the world.
            bool busy = _workspaceSwitchInProgress || _loadInProgress || (_saveInProgress && !_saveIsSilentAutosave);
            _canvasGroup.alpha = busy ? 0.82f : 1f;
            _canvasGroup.blocksRaycasts = !overlay && !camera;
            _canvasGroup.interactable = !overlay && !camera && !busy;
            _raycaster.enabled = !overlay && !camera;
            // Game input is locked in both branches. A camera gesture also deactivates editor
            // input and hides and locks the cursor. Otherwise editor input is reactivated and the
            // cursor is freed.
            if (overlay || camera) { DeactivateEditorInput(); LockGameInput(); if (camera) { Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked; } }
            else { LockGameInput(); ActivateEditorInput(); Cursor.visible = true; Cursor.lockState = CursorLockMode.None; }
        }

        /// <summary>
        /// The pause key toggles playback only in a ready replay world with a project loaded, no
        /// load or export running, the application focused and no timeline text field focused. This
        /// runs before the window-open check in Update, so it also works with the editor window
        /// hidden.
        /// </summary>
        private void HandleGlobalPlaybackHotkeys()
        {
            if (WorkspaceConfirmationOpen)
            {
                return;
            }

            if (DriveControlsCaptured)
            {
                return;
            }

            if (!_replayWorldReady || _project == null || _loadInProgress || _exporting || !Application.isFocused)
            {
                return;
            }

            if (!ShortcutInput.Down(MELVERIOPlugin.PausePlayback.Value) || IsTimelineTextInputFocused()) return;
            TogglePlayback();
        }

        /// <summary>
        /// With no camera argument the screen-point tests treat the rects as screen space. A null
        /// button means only the menu area keeps the menu open.
        /// </summary>
        private static void CloseDropdownWhenClickedOutside(RectTransform menu, Button button)
        {
            if (menu == null || !menu.gameObject.activeSelf)
            {
                return;
            }

            bool overMenu = RectTransformUtility.RectangleContainsScreenPoint(menu, Input.mousePosition);
            RectTransform buttonRect = button != null ? button.transform as RectTransform : null;
            bool overButton = buttonRect != null && RectTransformUtility.RectangleContainsScreenPoint(buttonRect, Input.mousePosition);
            if (!overMenu && !overButton)
            {
                menu.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Only the first active popup in array order is closed, and the call returns true, so
        /// repeated Escape presses close open popups one at a time, with the exit modal last. Null
        /// entries are skipped.
        /// </summary>
        private bool CloseOpenPopup()
        {
            RectTransform[] popups = new[]
            {
                _workspaceEditorOptionsMenu,
                _workspaceWindowsMenu,
                _demoDropdownMenu,
                _actorDropdownMenu,
                _cameraModeDropdownMenu,
                _trackContextMenu,
                _worldEditorContextMenu,
                _exitDemoModal
            };
            for (int i = 0; i < popups.Length; i++)
            {
                RectTransform popup = popups[i];
                if (popup == null || !popup.gameObject.activeSelf)
                {
                    continue;
                }

                popup.gameObject.SetActive(false);
                return true;
            }

            return false;
        }

        [UsedImplicitly]
        private void LateUpdate()
        {
            // Ownership and the storage failure check run before the initialization check, unlike
            // in Update.
            RefreshEditorInputOwnership();
            CheckRecordingStorageFailure();
            if (!_editorInitialized) return;
            if (_animatorOpen)
            {
                UpdateDollyPathGuide();
                RenderActorAnimator();
                return;
            }
            GameWorld captureGame = null;
            // The game world is looked up only when a capture is pending. Each flag is cleared
            // even when recording has stopped or there is no main player, so a stale request is
            // dropped, not retried. Each capture uses the time stored when it was requested.
            if (_capturePrimaryActorSamplePending || _capturePrimaryWeaponSamplePending || _captureSamplePending) captureGame = Singleton<GameWorld>.Instance;
            if (_capturePrimaryActorSamplePending)
            {
                _capturePrimaryActorSamplePending = false;
                if (_recording && captureGame?.MainPlayer != null) TryCapturePrimaryActorFrame(captureGame.MainPlayer, _pendingPrimaryActorCaptureTime);
            }
            if (_capturePrimaryWeaponSamplePending)
            {
                _capturePrimaryWeaponSamplePending = false;
                if (_recording && captureGame?.MainPlayer != null) TryCapturePrimaryWeaponFrame(captureGame.MainPlayer, _pendingPrimaryWeaponCaptureTime);
            }
            if (_captureSamplePending)
            {
                _captureSamplePending = false;
                if (_recording && captureGame?.MainPlayer != null) TryCaptureFrame(captureGame, _pendingCaptureTime);
            }
            if (_renderPass != DemoRenderPass.Normal)
            {
                EnforceRenderPassCameraState();
                RelayerReplayActorsToSubjectLayer();
                // Camera state and layers are enforced every frame in a non-normal render pass,
                // but the full sweep runs at most every 2 unscaled seconds; a sweep at 10.0
                // schedules the next for 12.0 or later.
                if (Time.unscaledTime >= _renderPassNextSweep)
                {
                    _renderPassNextSweep = Time.unscaledTime + 2f;
                    SweepRenderPass();
                }
            }
            TrimReplayBufferHistory();
            if (!_replayWorldReady)
            {
                UpdateDollyPathGuide();
                return;
            }
            // Order matters: replay frame, world object timeline, attachments, then attached
            // lights, and only then the cameras, so cameras and lights follow final transforms.
            // The viewer camera is skipped in the freecam and experimental actor POV modes.
            ApplyReplayWorldFrame();
            ApplyWorldObjectTimeline();
            ApplyActorAttachments();
            // Refresh attached lights after the final transforms are applied.
            SPTVFXWorldEditorController.RefreshFinalAttachedLights();
            if (!sessionSetupVisible() && _viewerMode != DemoViewerMode.Freecam && _viewerMode != DemoViewerMode.ActorPovExperimental) ApplyViewerCamera();
            if (!sessionSetupVisible()) UpdateCameraNavigation();
            // The camera rig is not applied during drive recording or session setup; the drive
            // camera that follows always runs.
            if (!DriveRecording && !sessionSetupVisible()) ApplyCameraRig(Camera.main);
            ApplyDriveCamera();
            ApplyVehicleCustomizationCamera();
            UpdateReplayAudioListener();
            UpdateDriveSmoke();
            UpdateRouteAudio();
            if (_bonePickActive) { RefreshBonePickTargets(false); }
            UpdateActorPoseHelpers();
            UpdateDollyPathGuide();
        }

        /// <summary>
        /// Flips visibility based on the static IsOpen; does nothing when no controller instance
        /// exists.
        /// </summary>
        public static void ToggleWindow()
        {
            if (_instance == null)
            {
                return;
            }

            _instance.SetWindowVisible(!IsOpen);
        }

        public static void OpenWindow()
        {
            if (_instance != null)
            {
                _instance.SetWindowVisible(true);
            }
        }

        public static void OpenWorldEditorContextMenu(Vector2 screenPosition, Vector3 worldPosition, Vector3 worldNormal)
        {
            _instance?.ShowWorldEditorContextMenu(screenPosition, worldPosition, worldNormal);
        }

        // Rebuilds the object palette from the current templates, but only
        // while the palette is visible.
        public static void RefreshWorldEditorObjectBrowser()
        {
            if (_instance == null || _instance._worldEditorObjectPalette == null
                || !_instance._worldEditorObjectPalette.gameObject.activeSelf)
            {
                return;
            }
            // Templates are fetched again on each call, so the rebuilt palette reflects the
            // current template list.
            _instance._worldEditorObjectTemplates = SPTVFXWorldEditorController.GetObjectTemplates();
            _instance.RebuildWorldObjectPalette();
        }

        /// <summary>
        /// Short-circuits in order: false with no instance, false if the editor is not ready,
        /// otherwise the result of BeginRecording(false).
        /// </summary>
        public static bool StartRecording()
        {
            return _instance != null && _instance.RequireEditorReady() && _instance.BeginRecording(false);
        }

        public static void StopRecording()
        {
            _instance?.StopAndSaveRecording();
        }

        public static void RegisterSmallPhysicsObject(SmallPhysicsObject physicsObject)
        {
            // Plain registrations pass false; transitions pass true and also reject a null object
            // before forwarding.
            _instance?.TrackSmallPhysicsObject(physicsObject, false);
        }

        public static void RecordSmallPhysicsObjectTransition(SmallPhysicsObject physicsObject)
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || physicsObject == null) return;
            controller.TrackSmallPhysicsObject(physicsObject, true);
        }

        /// <summary>
        /// Reports Normal when no controller exists.
        /// </summary>
        public static DemoRenderPass CurrentRenderPass => _instance?._renderPass ?? DemoRenderPass.Normal;

        public static void SetRenderPass(DemoRenderPass pass)
        {
            _instance?.ApplyRenderPass(pass);
        }

        /// <summary>
        /// Three save paths. A loaded project with no file path, no recording and no unsaved
        /// recording is saved as a watched raid project, refused while any save, load or earlier
        /// watch save is still running. In an isolated replay world with a project workspace,
        /// pending world edits are flushed first and a failed flush stops the save. Otherwise a
        /// background save starts. True means a save was started, not that it finished.
        /// </summary>
        public static bool SaveCurrentProject()
        {
            if (_instance != null && _instance._project != null && !_instance._recording && string.IsNullOrEmpty(_instance._activeProjectFilePath) && !_instance._unsavedRecordingProject)
            {
                if (_instance._saveInProgress || _instance._loadInProgress || !_instance._watchRaidSaveTask.IsCompleted)
                {
                    ShowDemoNotification("Wait for the current project save or load to finish.", true);
                    return false;
                }
                _instance._watchRaidSaveTask = _instance.SaveWatchedRaidAsProject();
                return true;
            }
            if (_instance != null && IsIsolatedReplayWorld && CurrentWorkspaceIsProject && !SPTVFXWorldEditorController.FlushPendingEdits())
            {
                ShowEditorNotification("World edits could not be saved. Project save stopped.", true);
                return false;
            }
            return _instance != null && _instance.StartBackgroundSave("manual save");
        }

        public static string LastOperationMessage => _instance?._lastOperationMessage ?? "demo controller unavailable";

        public static void RecordShot(Shot shot)
        {
            if (_instance == null || !_instance._recording || shot == null) return;
            // Shot times are unscaled seconds since _recordStarted, so slow motion does not
            // stretch the timeline. A missing profile or weapon is stored as an empty string.
            float t = Time.unscaledTime - _instance._recordStarted;
            DemoShotEvent payload = new DemoShotEvent
            {
                Position = (DemoVector3)shot.StartPosition,
                Direction = (DemoVector3)shot.Direction,
                WeaponTemplate = shot.Weapon?.StringTemplateId ?? string.Empty,
            };
            _instance._project.Events.Add(new DemoEvent { Time = t, Kind = DemoEventKind.Shot, ActorId = shot.PlayerProfileID ?? string.Empty, RuntimePayload = payload });
        }

        public static void RecordMuzzleFlash(FirearmsEffects firearmsEffects, bool visible, float sqrCameraDistance, bool launcher = false)
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || !controller._recording || controller._project == null || firearmsEffects == null) return;
            float t = Mathf.Max(0f, Time.unscaledTime - controller._recordStarted);
            Vector3 position = firearmsEffects.transform.position;
            // The flash is attributed to the nearest recording actor within 4.5 units of the
            // effect's position. A negative squared distance is stored as 0.
            string actorId = controller.FindNearestRecordingActorId(position, 4.5f);
            DemoMuzzleFlashEvent payload = new DemoMuzzleFlashEvent
            {
                Position = (DemoVector3)position,
                Visible = visible,
                SqrCameraDistance = Mathf.Max(0f, sqrCameraDistance),
                Launcher = launcher,
            };
            controller._project.Events.Add(new DemoEvent { Time = t, Kind = DemoEventKind.MuzzleFlash, ActorId = actorId, RuntimePayload = payload });
            controller._recordedMuzzleFlashCount++;
        }

        public static void RecordGrenadeSample(Grenade grenade, bool active, bool collision, bool detonated, Vector3 contactPoint, Vector3 contactNormal)
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || !controller._recording || controller._project == null || grenade == null) return;
            if (controller._project.Grenades == null) controller._project.Grenades = new List<DemoGrenadeTrack>();
            float localTime = Mathf.Max(0f, Time.unscaledTime - controller._recordStarted);
            // Tracks are keyed by Unity instance ID, and the track id joins the grenade Id with
            // that instance ID, so two objects with the same Id still get separate tracks.
            int instanceId = grenade.GetInstanceID();
            if (!controller._recordingGrenadeTracks.TryGetValue(instanceId, out DemoGrenadeTrack track))
            {
                string id = grenade.Id.ToString() + ":" + instanceId;
                ThrowWeap source = grenade.WeaponSource;
                track = new DemoGrenadeTrack
                {
                    Id = id,
                    ItemId = source?.Id ?? string.Empty,
                    TemplateId = source?.StringTemplateId ?? string.Empty,
                    OwnerProfileId = grenade.ProfileId ?? string.Empty,
                    RuntimeType = grenade.GetType().FullName ?? grenade.GetType().Name,
                    ExplosionEffect = source?.ExplosionEffectType ?? string.Empty,
                    FuseSeconds = source?.GetExplDelay ?? 0f,
                    SpawnTime = localTime,
                };
                // Cache the runtime references once per track so samples
                // only read cached transforms.
                CacheGrenadeTrackRuntime(track, grenade);
                controller._recordingGrenadeTracks.Add(instanceId, track);
                controller._project.Grenades.Add(track);
                DemoLog("grenade recording started | id=" + id + " | template=" + track.TemplateId + " | owner=" + track.OwnerProfileId + " | type=" + track.RuntimeType + " | fuse=" + track.FuseSeconds.ToString("0.00") + "s");
            }
            else if (track.RuntimeRoot == null)
            {
                // The cached root is gone; resolve the references again.
                CacheGrenadeTrackRuntime(track, grenade);
            }
            // Ordinary in-flight samples closer than 5 ms to the previous one are dropped;
            // collision, detonation and inactive samples are always kept. For example, after a
            // sample at 1.000 an active sample at 1.003 is dropped, while one at 1.006 is kept.
            DemoGrenadeSample previous = track.Samples.Count == 0 ? null : track.Samples[track.Samples.Count - 1];
            if (previous != null && !collision && !detonated && active && localTime - previous.Time < 0.005f) return;

            Rigidbody cachedRb = track.RuntimeRigidbody;
            int partCount = track.RuntimeParts?.Length ?? 0;
            DemoGrenadeSample sample = new DemoGrenadeSample(partCount)
            {
                Time = localTime,
                Active = active,
                Collision = collision,
                Detonated = detonated,
                CollisionNumber = grenade.CollisionNumber,
                Position = (DemoVector3)grenade.transform.position,
                Rotation = (DemoQuaternion)grenade.transform.rotation,
                Velocity = (DemoVector3)(cachedRb != null ? cachedRb.velocity : Vector3.zero),
                AngularVelocity = (DemoVector3)(cachedRb != null ? cachedRb.angularVelocity : Vector3.zero),
                ContactPoint = (DemoVector3)contactPoint,
                ContactNormal = (DemoVector3)contactNormal,
            };
            // Sample the visual anchor too, in case it moves separately
            // from the root.
            Transform cachedVisualAnchor = track.RuntimeVisualAnchor;
            if (cachedVisualAnchor != null)
            {
                sample.HasVisualAnchor = true;
                sample.VisualAnchorPosition = (DemoVector3)cachedVisualAnchor.position;
                sample.VisualAnchorRotation = (DemoQuaternion)cachedVisualAnchor.rotation;
            }
            // Parts destroyed since caching are skipped, so Parts can hold fewer than partCount
            // entries. Paths stay matched because both arrays share index i.
            for (int i = 0; i < partCount; i++)
            {
                Transform part = track.RuntimeParts[i];
                if (part == null) continue;
                sample.Parts.Add(new DemoBonePose
                {
                    Path = track.RuntimePartPaths[i],
                    LocalPosition = (DemoVector3)part.localPosition,
                    LocalRotation = (DemoQuaternion)part.localRotation,
                    LocalScale = (DemoVector3)part.localScale,
                    Active = part.gameObject.activeSelf,
                    HasScale = true,
                    HasActiveState = true,
                });
            }
            track.Samples.Add(sample);
            // Each detonated sample overwrites DetonationTime, so the last one recorded wins.
            if (detonated)
            {
                track.DetonationTime = localTime;
                DemoLog("grenade detonation recorded | id=" + track.Id + " | time=" + localTime.ToString("0.000") + " | samples=" + track.Samples.Count + " | collisions=" + sample.CollisionNumber);
            }
        }

        // Resolves and caches the runtime Transform references for the
        // recording track.
        private static void CacheGrenadeTrackRuntime(DemoGrenadeTrack track, Grenade grenade)
        {
            // Two passes: the first counts the child transforms, including inactive ones but not
            // the root, so both arrays get the exact size; the second fills them with each
            // transform and its path relative to the root.
            if (track == null || grenade == null) return;
            track.RuntimeRoot = grenade.transform;
            track.RuntimeRigidbody = grenade.GetComponent<Rigidbody>();
            track.RuntimeVisualAnchor = ResolveGrenadeVisualAnchor(grenade.gameObject);

            // Cache the part transforms with their relative paths.
            Transform[] allTransforms = grenade.GetComponentsInChildren<Transform>(includeInactive: true);
            int partCount = 0;
            for (int i = 0; i < allTransforms.Length; i++)
            {
                Transform part = allTransforms[i];
                if (part == null || part == grenade.transform) continue;
                partCount++;
            }
            track.RuntimeParts = new Transform[partCount];
            track.RuntimePartPaths = new string[partCount];
            int cursor = 0;
            for (int i = 0; i < allTransforms.Length; i++)
            {
                Transform part = allTransforms[i];
                if (part == null || part == grenade.transform) continue;
                track.RuntimeParts[cursor] = part;
                track.RuntimePartPaths[cursor] = RelativeTransformPath(grenade.transform, part);
                cursor++;
            }
        }

        private static Transform ResolveGrenadeVisualAnchor(GameObject root)
        {
            // Picks the first renderer anywhere in the hierarchy, including the root, then a
            // GrenadePrefab, then the root itself; for a non-null root it never returns null.
            if (root == null) return null;
            Renderer renderer = root.GetComponentsInChildren<Renderer>(includeInactive: true)
                .FirstOrDefault(value => value != null);
            if (renderer != null) return renderer.transform;
            GrenadePrefab grenadePrefab = root.GetComponentInChildren<GrenadePrefab>(includeInactive: true);
            return grenadePrefab != null ? grenadePrefab.transform : root.transform;
        }

        public static void RecordAudio(AudioClip clip, Vector3 position, float volume, float maxDistance, string mixerGroup, bool loop)
        {
            SPTVFXDemoController controller = _instance;
            // Looping clips, volumes at or below 0.0001, blank names, continuous world audio and
            // likely gunshots are never recorded here.
            if (controller == null || !controller._recording || controller._project == null || clip == null || loop || volume <= 0.0001f) return;
            string clipName = clip.name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(clipName) || IsContinuousWorldAudio(clipName, mixerGroup)) return;
            // Gunshots are recorded through RecordWeaponReport; skip them
            // here so the same burst is not captured twice.
            if (IsLikelyGunshotAudio(clipName, mixerGroup)) return;
            float time = Mathf.Max(0f, Time.unscaledTime - controller._recordStarted);
            // Old dedupe entries are pruned at the current time before the lookup.
            controller.PruneRecordingEventDedupe(time);
            // The key puts positions on a half-unit grid: (10.2, 0, 3.9) becomes (20, 0, 8). The
            // same clip on the same grid cell within 0.045 s is dropped, and the stored time is
            // updated only when an event is accepted.
            RecordingEventKey key = new RecordingEventKey
            {
                Category = 1,
                Name = clipName,
                X = Mathf.RoundToInt(position.x * 2f),
                Y = Mathf.RoundToInt(position.y * 2f),
                Z = Mathf.RoundToInt(position.z * 2f),
            };
            if (controller._recentAudioEventTimes.TryGetValue(key, out float lastTime) && time - lastTime < 0.045f) return;
            controller._recentAudioEventTimes[key] = time;
            string actorId = controller.FindNearestRecordingActorId(position, 4.5f);
            DemoAudioEvent payload = new DemoAudioEvent
            {
                ClipName = clipName,
                Position = (DemoVector3)position,
                Volume = Mathf.Clamp(volume, 0f, 2f),
                MaxDistance = Mathf.Clamp(maxDistance <= 0f ? 120f : maxDistance, 5f, 1000f),
                MixerGroup = mixerGroup ?? string.Empty,
                Loop = false,
            };
            controller._project.Events.Add(new DemoEvent { Time = time, Kind = DemoEventKind.Audio, ActorId = actorId, RuntimePayload = payload });
        }

        public static void RecordWeaponAudio(AudioClip clip, Vector3 position, float volume)
        {
            // Forwards to RecordWeaponReport with no second argument, a fixed 420 distance and the
            // "Gunshots" group, passing the caller's clip, volume and position.
            RecordWeaponReport(clip, null, 1f, volume, position, 420f, "Gunshots", false, 1f, 0f);
        }
    }
}
