/*
 * Tears down the editor's replay and demo state and shows its notifications and loading
 * backgrounds. A render-pass layer saves the main camera, fog and skybox, then either shows only
 * layer 3 against solid green, with every other renderer set to one matte material and terrain
 * hidden, or removes layer 3 from the saved mask; one restore method undoes all of it. Actor and
 * world cleanup call that restore plus many others in a fixed order. Leaving demo mode can cancel
 * a dedicated session through a reflected application callback, then a coroutine waits up to 90
 * seconds for the menu-return task. The last part handles a topmost toast that fades out, and JPEG
 * loading screens read from embedded resources and keyed by map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Reflection;
using Comfort.Common;
using EFT;
using EFT.AssetsManager;
using EFT.Interactive;
using EFT.InventoryLogic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void NukeNonSubjectRendererMaterials()
        {
            // The matte material is created on demand; if it still cannot be made, renderers are
            // left untouched rather than getting null material slots.
            EnsureRenderPassMatteMaterial();
            if (_renderPassMatteMaterial == null)
            {
                return;
            }
            // The true argument includes inactive objects, so renderers that are enabled later in
            // the pass are already matted.
            Renderer[] all = FindObjectsOfType<Renderer>(true);
            for (int ri = 0; ri < all.Length; ri++)
            {
                Renderer r = all[ri];
                // Layer 3 is the subject layer that replay actors are moved to. The set check
                // matters on repeat sweeps: without it a matted renderer's matte array would be
                // recorded as its original and a restore could not bring back the real materials.
                if (r == null || r.gameObject.layer == 3 || _renderPassNukedRenderers.Contains(r))
                {
                    continue;
                }
                Material[] original = r.sharedMaterials;
                if (original == null || original.Length == 0)
                {
                    continue;
                }
                // The slot count is kept, so a renderer with three sub-meshes gets three matte
                // entries and every sub-mesh draws matte.
                Material[] matte = new Material[original.Length];
                for (int mi = 0; mi < matte.Length; mi++)
                {
                    matte[mi] = _renderPassMatteMaterial;
                }
                r.sharedMaterials = matte;
                // The original array is kept in the override list so RestoreNukedRendererMaterials
                // can put it back; the set only answers whether a renderer was already processed.
                _renderPassMaterialOverrides.Add((r, original));
                _renderPassNukedRenderers.Add(r);
            }
        }

        private void RestoreNukedRendererMaterials()
        {
            foreach ((Renderer Renderer, Material[] Materials) entry in _renderPassMaterialOverrides)
            {
                // Renderers destroyed since the override compare equal to null under Unity's rules
                // and are skipped, but their entries are still dropped by the Clear below.
                if (entry.Renderer != null)
                {
                    entry.Renderer.sharedMaterials = entry.Materials;
                }
            }
            _renderPassMaterialOverrides.Clear();
            _renderPassNukedRenderers.Clear();
        }

        private void ApplyRenderPass(DemoRenderPass pass)
        {
            // Any earlier pass is undone first, so the camera values saved below are the scene's
            // own and not the green background or narrowed mask of a previous pass.
            RestoreRenderPassState();
            _renderPass = pass;
            if (pass == DemoRenderPass.Normal)
            {
                DemoLog("render pass reset | pass=Normal");
                return;
            }
            Camera camera = Camera.main;
            if (camera == null)
            {
                // With no main camera nothing is saved, so the pass falls back to Normal and
                // RestoreRenderPassState has no camera state to write back.
                _renderPass = DemoRenderPass.Normal;
                return;
            }
            _renderPassSavedCullingMask = camera.cullingMask;
            _renderPassSavedClearFlags = camera.clearFlags;
            _renderPassSavedBackgroundColor = camera.backgroundColor;
            _renderPassFogWasEnabled = RenderSettings.fog;
            // This flag gates the camera restore; only the values saved here are ever written back
            // to Camera.main.
            _renderPassCameraSaved = true;
            Skybox s = camera.GetComponent<Skybox>();
            if (s != null)
            {
                // The skybox is optional; when it is absent _renderPassSkybox keeps the null that
                // RestoreRenderPassState left, and enabling and restoring both skip it.
                _renderPassSkybox = s;
                _renderPassSkyboxWasEnabled = s.enabled;
            }
            // Actors are moved onto the subject layer before the camera mask is narrowed to it, so
            // they stay visible once EnforceRenderPassCameraState runs.
            RelayerReplayActorsToSubjectLayer();
            int subjectMask = 1 << 3;
            // Only PlayersOnly widens light masks, suppresses terrain and mattes materials; any
            // other non-Normal pass just leaves the subject layer out of the camera mask.
            if (pass == DemoRenderPass.PlayersOnly)
            {
                WidenLightCullingMasks(subjectMask);
                SPTVFXCullingController.SuppressTerrainForRenderPass = true;
                NukeNonSubjectRendererMaterials();
            }
            EnforceRenderPassCameraState();
            // Time.unscaledTime is used so the sweep timer keeps running while the game's time
            // scale is paused or slowed.
            _renderPassNextSweep = Time.unscaledTime + 2f;
            DemoLog("render pass applied | pass=" + pass + " | relayered=" + _renderPassOriginalLayers.Count + " | widenedLights=" + _renderPassLightMasks.Count + " | nukedMaterials=" + _renderPassMaterialOverrides.Count);
        }

        /// <summary>
        /// Applies the camera settings of the current pass again and again; each write is guarded
        /// by a comparison, so repeated calls change only what has drifted.
        /// </summary>
        private void EnforceRenderPassCameraState()
        {
            if (_renderPass == DemoRenderPass.Normal)
            {
                return;
            }
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            // 1 << 3 is 8, the mask bit for layer 3 alone.
            int subjectMask = 1 << 3;
            if (_renderPass == DemoRenderPass.PlayersOnly)
            {
                if (camera.cullingMask != subjectMask)
                {
                    camera.cullingMask = subjectMask;
                }
                if (camera.clearFlags != CameraClearFlags.SolidColor)
                {
                    camera.clearFlags = CameraClearFlags.SolidColor;
                }
                Color chromaKeyGreen = new Color(0f, 1f, 0f, 1f);
                if (camera.backgroundColor != chromaKeyGreen)
                {
                    camera.backgroundColor = chromaKeyGreen;
                }
                if (RenderSettings.fog)
                {
                    RenderSettings.fog = false;
                }
                if (_renderPassSkybox != null && _renderPassSkybox.enabled)
                {
                    _renderPassSkybox.enabled = false;
                }
                SPTVFXCullingController.SuppressTerrainForRenderPass = true;
                Terrain[] terrains = Terrain.activeTerrains;
                if (terrains != null)
                {
                    foreach (Terrain terrain in terrains)
                    {
                        if (terrain == null) { continue; }
                        // Each terrain hidden here is remembered so RestoreRenderPassState can
                        // turn its heightmap and foliage drawing back on, including terrains that
                        // became active after the pass began.
                        if (!_renderPassHiddenTerrains.Contains(terrain)) { _renderPassHiddenTerrains.Add(terrain); }
                        if (terrain.drawHeightmap) { terrain.drawHeightmap = false; }
                        if (terrain.drawTreesAndFoliage) { terrain.drawTreesAndFoliage = false; }
                    }
                }
            }
            else
            {
                // Every layer except the subject layer, based on the saved mask: a saved mask of
                // -1 (all layers) gives -1 & ~8 = -9, every bit but bit 3.
                int mask = _renderPassSavedCullingMask & ~subjectMask;
                if (camera.cullingMask != mask)
                {
                    camera.cullingMask = mask;
                }
            }
        }

        /// <summary>
        /// Repeats the PlayersOnly material and light work so renderers and lights that appear
        /// after the pass began are handled too; renderers already matted are skipped by the set
        /// check.
        /// </summary>
        private void SweepRenderPass()
        {
            if (_renderPass != DemoRenderPass.PlayersOnly)
            {
                return;
            }
            NukeNonSubjectRendererMaterials();
            WidenLightCullingMasks(1 << 3);
        }

        /// <summary>
        /// Reverses ApplyRenderPass in full and can be called when no pass is active: each step
        /// clears its own tracking, so a second call does nothing more.
        /// </summary>
        private void RestoreRenderPassState()
        {
            RestoreRenderPassLayers();
            RestoreLightCullingMasks();
            RestoreNukedRendererMaterials();
            foreach (Terrain terrain in _renderPassHiddenTerrains)
            {
                if (terrain != null)
                {
                    // Heightmap and foliage drawing are switched on rather than set back to
                    // earlier values, because only the terrain list was recorded.
                    terrain.drawHeightmap = true;
                    terrain.drawTreesAndFoliage = true;
                }
            }
            _renderPassHiddenTerrains.Clear();
            SPTVFXCullingController.SuppressTerrainForRenderPass = false;
            // Camera, fog and skybox are written back only when ApplyRenderPass saved them, so a
            // pass that never reached a camera leaves these settings untouched.
            if (_renderPassCameraSaved && Camera.main != null)
            {
                Camera.main.cullingMask = _renderPassSavedCullingMask;
                Camera.main.clearFlags = _renderPassSavedClearFlags;
                Camera.main.backgroundColor = _renderPassSavedBackgroundColor;
                RenderSettings.fog = _renderPassFogWasEnabled;
                if (_renderPassSkybox != null)
                {
                    _renderPassSkybox.enabled = _renderPassSkyboxWasEnabled;
                }
            }
            _renderPassCameraSaved = false;
            _renderPassSkybox = null;
            _renderPass = DemoRenderPass.Normal;
        }

        /// <summary>
        /// Releases every replay actor and what depends on it: route rigs, pose runtime,
        /// point-of-view presentation, render pass, grenades, particles, tracers and impact proxies
        /// go first, then weapons and proxies are destroyed and every per-replay collection and
        /// counter is reset.
        /// </summary>
        private void CleanupReplayActors()
        {
            // Cancel any in-flight audition voice before its clip/emitter disappear.
            ClearRouteAudio();
            ResetInactiveRouteRigs(true);
            CancelRoutePointPick();
            _routeEditingTarget = _routeTargetKey = _routeRuntimeStatus = null;
            ClearReplaySampleLookups();
            ClearActorPoseRuntime();
            CleanupPoseActorVisuals();
            RestoreReplayPovPresentation();
            // Layers and materials are restored here, while actor objects and the renderers
            // recorded by the pass still exist.
            RestoreRenderPassState();
            CleanupReplayGrenades();
            ClearReplayParticles();
            ClearReplayTracers();
            CleanupReplayImpactMaterialProxies();
            _initializedReplayMuzzleEffects.Clear();
            DemoLog("replay actor cleanup start | objects=" + _replayActors.Count + " | native=" + _nativeActorCount + " | proxies=" + _proxyActorCount + " | mode=" + _replayMode + " | host=" + _hostMode);
            // Weapons and proxies destroyed below are collected so the retained replay assets can
            // be released with that list once destruction has been requested.
            List<UnityEngine.Object> deferredReplayAssets = new List<UnityEngine.Object>();
            foreach (ReplayActor actor in _replayActors.Values)
            {
                // Distinct stops a weapon object stored under several keys from being added to the
                // list or destroyed more than once.
                foreach (GameObject weapon in actor.Weapons.Values.Distinct())
                {
                    if (weapon != null)
                    {
                        deferredReplayAssets.Add(weapon);
                        // Destroy only takes effect at the end of the frame, so the weapon is
                        // deactivated first to vanish right away.
                        weapon.SetActive(false);
                        UnityEngine.Object.Destroy(weapon);
                    }
                }
                actor.Weapons.Clear();
                actor.Weapon = null;
                if (actor.Proxy != null)
                {
                    deferredReplayAssets.Add(actor.Proxy);
                    DestroyRecordedVisual(actor.Proxy);
                }
            }
            _replayActors.Clear();
            _suppressedInvalidReplayRenderers.Clear();
            // Zero sets the next renderer sanity check to a time already passed, so a new replay
            // is checked straight away.
            _nextReplayRendererSanityCheck = 0f;
            ReleaseReplayAssetRetainsAfterDestroy(_replayAssetRetains, deferredReplayAssets);
            _replayWeaponStates = null;
            _replayDoors.Clear();
            _replayReactiveProps.Clear();
            _replayVisibilityOwnedRenderers.Clear();
            _replaySmallPhysicsObjects.Clear();
            _nativeActorCount = _proxyActorCount = _nativeFailureCount = 0;
            DemoLog("replay actor cleanup complete | remaining=" + _replayActors.Count);
        }

        /// <summary>
        /// Releases the replay host: open setup dialogs, drive recording and props, camera
        /// navigation and rig preview are closed, then playback stops, actors and audio are
        /// cleaned, and host presentation, freecam and host mode are reset.
        /// </summary>
        private void CleanupReplayWorld()
        {
            CloseParkedVehicleSetup();
            CloseWorkspaceConfirmation();
            _cameraNavigationWorldSelection = false;
            // An active drive recording is ended and kept, with the message shown, rather than
            // lost with the scene.
            if (DriveRecording)
            {
                EndDriveRecording("Vehicle take kept before leaving the scene.", true);
            }
            ClearLooseDriveProps();
            RestoreDriveSources();
            CancelLightAttachmentPick();
            CancelCameraNavigation(true);
            ClearCameraRigPreview();
            _cameraRigDraft = new DemoCameraRigState();
            ResetBonePicker();
            DemoLog("replay host cleanup start | ready=" + _replayWorldReady + " | loading=" + _replayWorldLoading);
            SPTVFXPrismFxController.ClearCinematicFocusOverride();
            _cameraRigRuntimeInitialized = false;
            // NaN never compares equal to any playhead value, so the next rig update sees the
            // playhead as changed.
            _cameraRigLastPlayhead = float.NaN;
            // Incremented before actors are cleaned, as ExitDemoMode also does.
            _replayBuildGeneration++;
            StopPlayback(false);
            CleanupReplayActors();
            ClearReplayAudioVoices();
            RestoreReplayAudioListener();
            RestoreDedicatedHostPresentation();
            _viewerPlayer = null;
            _replayWorldReady = false;
            ReleaseReplayFreecam();
            _hostMode = DemoHostMode.None;
            DemoLog("replay host cleanup complete");
        }

        /// <summary>
        /// Finds an instance method on the running application by signature and invokes it to close
        /// the session, passing a default-constructed result object built from the method's fourth
        /// parameter type. Returns false with a reason when the application, the game or the method
        /// is missing, or when the call throws.
        /// </summary>
        private static bool CancelDedicatedDemoSessionWithoutRaidResult(out string reason)
        {
            reason = string.Empty;
            TarkovApplication application = FindRunningTarkovApplication();
            // The game instance is fetched only for this presence check; the call below uses the
            // application and the world.
            AbstractGame game = Singleton<AbstractGame>.Instance;
            GameWorld world = Singleton<GameWorld>.Instance;
            if (application == null)
            {
                reason = "running TarkovApplication was not found";
                return false;
            }
            if (game == null)
            {
                reason = "active local game was not found";
                return false;
            }
            // Non-public methods are searched too. The match needs a void return and exactly four
            // parameters: string, Profile, any third type, and a generic Result`3 whose first two
            // arguments are ExitStatus and TimeSpan.
            MethodInfo close = application.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method =>
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    if (method.ReturnType != typeof(void) || parameters.Length != 4)
                    {
                        return false;
                    }
                    if (parameters[0].ParameterType != typeof(string) ||
                        parameters[1].ParameterType != typeof(Profile))
                    {
                        return false;
                    }
                    Type result = parameters[3].ParameterType;
                    if (!result.IsGenericType)
                    {
                        return false;
                    }
                    Type definition = result.GetGenericTypeDefinition();
                    Type[] arguments = result.GetGenericArguments();
                    return definition.FullName == "Comfort.Common.Result`3" &&
                           arguments.Length == 3 &&
                           arguments[0] == typeof(ExitStatus) &&
                           arguments[1] == typeof(TimeSpan);
                });
            if (close == null)
            {
                reason = "safe in-process raid cancellation callback was not found";
                return false;
            }
            try
            {
                // Profile and world may be null here; the call then gets null for the profile id
                // and profile, and the log shows "(unknown)" for the map.
                Profile profile = world?.MainPlayer?.Profile;
                object selectedLocation = application.CurrentRaidSettings?.SelectedLocation;
                string locationId = world?.LocationId ?? "(unknown)";
                // Activator.CreateInstance with no arguments builds the result object with its
                // parameterless constructor.
                object result = Activator.CreateInstance(close.GetParameters()[3].ParameterType);
                // Begin is called before the invoke and End on any failure, so every Begin in this
                // method is paired with an End when the session is not handed off.
                SPTVFXReplayExit.Begin(application);
                close.Invoke(application, new object[] { profile?.Id, profile, selectedLocation, result });
                DemoLog("dedicated demo session cancellation requested | applicationMethod=" + close.Name + " | submittedRaidResult=false | applicationOwnsCleanup=true | map=" + locationId);
                return true;
            }
            catch (Exception exception)
            {
                // Reflection wraps exceptions from the invoked method in
                // TargetInvocationException; the inner one is used so the reason names the real
                // error.
                Exception actual = exception is TargetInvocationException && exception.InnerException != null
                    ? exception.InnerException
                    : exception;
                SPTVFXReplayExit.End();
                reason = actual.GetType().Name + ": " + actual.Message;
                DemoError("dedicated demo session cancellation failed", actual);
                return false;
            }
        }

        /// <summary>
        /// Leaves demo mode: playback, environment, actors, audio listener, host presentation and
        /// freecam are reset, a dedicated session is cancelled when one was started, and input
        /// returns to the game before the window is hidden.
        /// </summary>
        private void ExitDemoMode()
        {
            if (!_replayWorldReady && !_replayWorldLoading && _hostMode == DemoHostMode.None)
            {
                // With no world ready, no world loading and no host mode there is nothing to tear
                // down, so only the UI is refreshed.
                RefreshAll("no active demo mode to exit");
                return;
            }
            _demoState = DemoModeState.ExitingDemoMode;
            _replayBuildGeneration++;
            bool dedicated = _hostMode == DemoHostMode.DedicatedDemo && _dedicatedSessionStarted;
            // A completion source is created only when a workspace switch waits on a dedicated
            // exit; it is failed right away if cancellation cannot start, otherwise
            // MonitorDedicatedDemoExit settles it.
            _dedicatedExitCompletion = _workspaceSwitchInProgress && dedicated
                ? new TaskCompletionSource<bool>()
                : null;
            // The host player is captured before _viewerPlayer is cleared below, so the monitor
            // coroutine can still destroy it later.
            EFT.Player dedicatedHost = dedicated ? _viewerPlayer : null;
            StopPlayback(false);
            RestorePlaybackEnvironment();
            SPTVFXPrismFxController.ClearCinematicFocusOverride();
            _cameraRigRuntimeInitialized = false;
            CleanupReplayActors();
            RestoreReplayAudioListener();
            RestoreDedicatedHostPresentation();
            _viewerPlayer = null;
            _replayWorldReady = false;
            _replayWorldLoading = false;
            ReleaseReplayFreecam();
            _hostMode = DemoHostMode.None;
            RestoreDriverReplayCamera();
            _driverReplayTargetKey = null;
            _viewerMode = DemoViewerMode.Freecam;
            bool dedicatedExitStarted = false;
            string dedicatedExitReason = string.Empty;
            if (dedicated)
            {
                // Cancellation runs after local teardown, so a failed cancellation still leaves
                // the demo state cleaned, as the message below reports.
                dedicatedExitStarted = CancelDedicatedDemoSessionWithoutRaidResult(out dedicatedExitReason);
                if (!dedicatedExitStarted)
                {
                    MELVERIOPlugin.Logger.LogWarning(
                        "SPTVFX dedicated demo session cancellation failed: " +
                        dedicatedExitReason);
                    // The null-conditional covers exits that are not part of a workspace switch,
                    // where no completion source exists.
                    _dedicatedExitCompletion?.TrySetException(
                        new InvalidOperationException(dedicatedExitReason));
                }
                else
                {
                    StartCoroutine(MonitorDedicatedDemoExit(dedicatedHost));
                }
            }
            _dedicatedSessionStarted = false;
            RestoreGameInput();
            // The state goes back to Loaded at once, even while a dedicated session is still
            // closing in the background.
            _demoState = DemoModeState.Loaded;
            string message = dedicated
                ? dedicatedExitStarted
                    ? "cancelling dedicated demo session; no extraction result submitted"
                    : "demo state cleaned; dedicated session cancellation failed: " + dedicatedExitReason
                : "demo state exited; replay actors, proxies, and camera ownership released";
            RefreshAll(message);
            SetWindowVisible(false);
        }

        /// <summary>
        /// Polls each frame, for up to 90 real-time seconds, for the menu-return task from
        /// SPTVFXReplayExit. The finally block always ends the exit tracking, destroys the host
        /// player if the world has no main player, and settles the completion source that was
        /// captured at start.
        /// </summary>
        private IEnumerator MonitorDedicatedDemoExit(EFT.Player dedicatedHost)
        {
            float started = Time.realtimeSinceStartup;
            // The source is copied into a local so the outcome goes to the request that started
            // this coroutine, even if the field changes meanwhile.
            TaskCompletionSource<bool> completion = _dedicatedExitCompletion;
            bool returned = false;
            try
            {
                // realtimeSinceStartup ignores time scale, so the 90-second limit holds even when
                // game time is paused.
                while (Time.realtimeSinceStartup - started < 90f)
                {
                    yield return null;
                    Task menu = SPTVFXReplayExit.MenuReturnTask;
                    if (menu != null && menu.IsCompleted)
                    {
                        // A completed task without MenuReturned counts as failure; the task's
                        // exception is logged, which may be null if it did not fault.
                        if (SPTVFXReplayExit.MenuReturned)
                        {
                            returned = true;
                            DemoLog("dedicated demo main menu return completed | " +
                                (Time.realtimeSinceStartup - started).ToString("0.0") + "s");
                            yield break;
                        }
                        DemoError("dedicated demo main menu return failed", menu.Exception);
                        ShowDedicatedExitFailure();
                        yield break;
                    }
                }
                // Reached only when the loop times out without a completed task; no second menu
                // load is started.
                DemoWarn("dedicated demo main menu return exceeded 90s; no concurrent menu load requested");
                ShowDedicatedExitFailure();
            }
            finally
            {
                Exception cleanupFailure = null;
                try
                {
                    SPTVFXReplayExit.End();
                    if (Singleton<GameWorld>.Instance?.MainPlayer == null)
                    {
                        // The host is destroyed only when no main player remains in the world,
                        // leaving it alone while a world still holds one.
                        DestroyDedicatedHostPlayer(dedicatedHost);
                    }
                }
                catch (Exception exception)
                {
                    cleanupFailure = exception;
                    DemoError("dedicated demo cleanup failed", exception);
                }
                finally
                {
                    // Outcome order: a cleanup error wins, then a successful return, and any other
                    // case (timeout or failed return) faults with a message telling the user the
                    // project is saved.
                    if (cleanupFailure != null)
                    {
                        completion?.TrySetException(cleanupFailure);
                    }
                    else if (returned)
                    {
                        completion?.TrySetResult(true);
                    }
                    else
                    {
                        completion?.TrySetException(new InvalidOperationException(
                            "Tarkov could not finish closing the previous replay. The project is saved."));
                    }
                }
            }
        }

        /// <summary>
        /// Puts the game back into a usable state after a failed menu return: normal time scale,
        /// unpaused audio, game input, a free visible cursor, and a blocking error screen when the
        /// preloader UI exists.
        /// </summary>
        private void ShowDedicatedExitFailure()
        {
            Time.timeScale = 1f;
            AudioListener.pause = false;
            RestoreGameInput();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (MonoBehaviourSingleton<EFT.UI.PreloaderUI>.Instantiated)
            {
                EFT.UI.PreloaderUI preloader = MonoBehaviourSingleton<EFT.UI.PreloaderUI>.Instance;
                preloader.SetLoaderStatus(false);
                preloader.ShowErrorScreen(
                    "SPTVFX",
                    "Tarkov could not return to the main menu. Restart the game. Any completed project save is on disk.",
                    () => preloader.CloseErrorScreen());
            }
        }

        /// <summary>
        /// Static so it can be called without an instance. Tips and warnings each have an editor
        /// option; a disabled category shows nothing. The overlay is used while the editor is open,
        /// otherwise the game's own notification manager.
        /// </summary>
        private static void ShowDemoNotification(string message, bool warning = false)
        {
            if (!EditorOptionEnabled(warning ? WorkspaceEditorOptions.Warnings : WorkspaceEditorOptions.Tips))
            {
                return;
            }
            if (_instance != null && _instance._editorNotificationObject != null && IsOpen)
            {
                _instance.ShowTopmostEditorNotification(message, warning);
                return;
            }
            try
            {
                if (warning)
                {
                    EFT.Communications.NotificationManager.DisplayWarningNotification(
                        message,
                        EFT.Communications.ENotificationDurationType.Long);
                }
                else
                {
                    EFT.Communications.NotificationManager.DisplayMessageNotification(
                        message,
                        EFT.Communications.ENotificationDurationType.Long,
                        EFT.Communications.ENotificationIconType.Note,
                        Accent);
                }
            }
            catch (Exception exception)
            {
                // Failures of the native notification path are only logged, so a notification can
                // never break the calling code.
                DemoWarn("native notification unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds the toast overlay once and leaves it inactive until ShowTopmostEditorNotification
        /// turns it on.
        /// </summary>
        private void BuildEditorNotificationOverlay()
        {
            _editorNotificationObject = new GameObject(
                "SPTVFX Topmost Notifications",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(UnityEngine.UI.CanvasScaler),
                typeof(CanvasGroup));
            _editorNotificationObject.transform.SetParent(transform, false);
            Canvas canvas = _editorNotificationObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // sortingOrder is a 16-bit value, so short.MaxValue places this canvas above any other
            // overlay canvas.
            canvas.sortingOrder = short.MaxValue;
            UnityEngine.UI.CanvasScaler scaler = _editorNotificationObject.GetComponent<UnityEngine.UI.CanvasScaler>();
            scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With ScaleWithScreenSize the toast's pixel sizes are laid out for 1920x1080 and
            // scaled to the real screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            SPTVFXUIScale.Register(scaler);
            _editorNotificationGroup = _editorNotificationObject.GetComponent<CanvasGroup>();
            // The group neither blocks raycasts nor takes input, so clicks pass through the toast
            // to the UI beneath.
            _editorNotificationGroup.blocksRaycasts = false;
            _editorNotificationGroup.interactable = false;
            RectTransform toast = Rect("Toast", _editorNotificationObject.transform, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(620f, 52f), new Vector2(0f, 94f));
            Image(toast, new Color(0.012f, 0.017f, 0.014f, 0.975f), false);
            _editorNotificationStripe = Image(Rect("Stripe", toast, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(4f, 0f), new Vector2(2f, 0f)), Accent, false);
            _editorNotificationText = Text("Message", toast, string.Empty, 11, FontStyle.Bold, TextColor, 50f, 7f, 552f, 38f);
            _editorNotificationIcon = AddEditorIcon(
                toast,
                EditorIcon.Info,
                WorkspaceInspectorInset,
                16f,
                20f,
                Accent);
            _editorNotificationText.alignment = TextAlignmentOptions.Left;
            // Single line with ellipsis, so long messages are cut off rather than growing the
            // fixed-height toast.
            _editorNotificationText.enableWordWrapping = false;
            _editorNotificationText.overflowMode = TextOverflowModes.Ellipsis;
            _editorNotificationObject.SetActive(false);
        }

        /// <summary>
        /// Restarts the toast for each message: the previous fade is stopped, the overlay is moved
        /// last among its siblings so it draws over them, opacity returns to full and a new fade
        /// begins.
        /// </summary>
        private void ShowTopmostEditorNotification(string message, bool warning)
        {
            if (_editorNotificationObject == null)
            {
                return;
            }
            _editorNotificationWarning = warning;
            if (_editorNotificationRoutine != null)
            {
                // Without stopping the earlier routine, its fade would hide the new message early.
                StopCoroutine(_editorNotificationRoutine);
            }
            _editorNotificationObject.transform.SetAsLastSibling();
            _editorNotificationObject.SetActive(true);
            _editorNotificationGroup.alpha = 1f;
            _editorNotificationStripe.color = warning ? new Color(0.95f, 0.18f, 0.14f, 1f) : Accent;
            _editorNotificationText.color = warning ? new Color(1f, 0.83f, 0.81f, 1f) : TextColor;
            // A null message shows only the prefix.
            _editorNotificationText.text = (warning ? "WARNING  •  " : "SPTVFX  •  ") + (message ?? string.Empty);
            _editorNotificationIcon.Icon = GetEditorNoticeIcon(message, warning);
            _editorNotificationIcon.color = warning
                ? new Color(1f, 0.55f, 0.42f)
                : Accent;
            _editorNotificationRoutine = StartCoroutine(FadeEditorNotification());
        }

        private void HideEditorNotification()
        {
            if (_editorNotificationRoutine != null)
            {
                StopCoroutine(_editorNotificationRoutine);
            }
            _editorNotificationRoutine = null;
            if (_editorNotificationObject != null)
            {
                _editorNotificationObject.SetActive(false);
            }
        }

        /// <summary>
        /// Holds the toast at full opacity for 2.6 seconds, then fades it over 0.35 seconds, all in
        /// unscaled time so it works while the game is paused. At 0.175 seconds into the fade alpha
        /// is 1 - 0.5 = 0.5.
        /// </summary>
        private IEnumerator FadeEditorNotification()
        {
            float shownAt = Time.unscaledTime;
            while (Time.unscaledTime - shownAt < 2.6f)
            {
                yield return null;
            }
            float fadeStarted = Time.unscaledTime;
            while (Time.unscaledTime - fadeStarted < 0.35f)
            {
                _editorNotificationGroup.alpha = 1f - Mathf.Clamp01((Time.unscaledTime - fadeStarted) / 0.35f);
                yield return null;
            }
            // Alpha is set to exactly zero because the last loop frame may stop just short of it.
            _editorNotificationGroup.alpha = 0f;
            _editorNotificationObject.SetActive(false);
            // The routine field is cleared so a later HideEditorNotification has nothing left to
            // stop.
            _editorNotificationRoutine = null;
        }

        /// <summary>
        /// Takes the name segment right after ".LoadingScreens." and up to the next dot:
        /// "X.LoadingScreens.bigmap.jpg" gives "bigmap", which maps to "Customs". A missing marker
        /// or an empty segment gives "Default".
        /// </summary>
        private string ExtractLoadingScreenMapKey(string resourceName)
        {
            int markerIndex = resourceName.IndexOf(".LoadingScreens.", StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
            {
                return "Default";
            }

            string afterMarker = resourceName.Substring(markerIndex + ".LoadingScreens.".Length);
            int dotIndex = afterMarker.IndexOf('.');
            if (dotIndex <= 0)
            {
                return "Default";
            }

            string token = afterMarker.Substring(0, dotIndex);
            return DemoLoadingMapKey(token);
        }

        /// <summary>
        /// Maps a location id or loose spelling to a loading-screen key, ignoring case and outer
        /// spaces. Null or empty input gives "Default"; names not listed go to FriendlyMapName.
        /// </summary>
        private static string DemoLoadingMapKey(string map)
        {
            if (string.IsNullOrEmpty(map))
            {
                return "Default";
            }
            map = map.Trim();
            // The prefix test catches every factory4 variant, so "factory4_night" also gives
            // "Factory".
            if (map.StartsWith("factory4", StringComparison.OrdinalIgnoreCase))
            {
                return "Factory";
            }
            switch (map.ToLowerInvariant())
            {
                case "bigmap":
                case "custom":
                case "customs":
                    return "Customs";
                case "factory":
                    return "Factory";
                case "sandbox":
                case "sandbox_high":
                case "sandbox_hard":
                case "groundzero":
                case "ground_zero":
                case "ground zero":
                case "gz":
                    return "GZ";
                case "hideout":
                    return "Hideout";
                case "interchange":
                    return "Interchange";
                case "thelabyrinth":
                case "labyrinth":
                case "labrynth":
                case "the_labyrinth":
                    return "Labyrinth";
                case "laboratory":
                case "labs":
                case "lab":
                    return "Labs";
                case "lighthouse":
                    return "Lighthouse";
                case "reserve":
                case "rezervbase":
                    return "Reserve";
                case "shoreline":
                    return "Shoreline";
                case "streets":
                case "tarkovstreets":
                case "streetsoftarkov":
                case "streets_of_tarkov":
                case "streets of tarkov":
                    return "Streets";
                case "default":
                    return "Default";
                default:
                    return FriendlyMapName(map);
            }
        }

        /// <summary>
        /// Rebuilds the background list from embedded JPEG resources whose names contain
        /// ".LoadingScreens.", in sorted name order. Each resource is handled in its own try block,
        /// so one unreadable image is logged and skipped without stopping the rest.
        /// </summary>
        private void LoadDemoLoadingBackgrounds()
        {
            _demoLoadingBackgrounds.Clear();

            foreach (string resourceName in typeof(MELVERIOPlugin).Assembly.GetManifestResourceNames()
                .Where(name =>
                    name.IndexOf(".LoadingScreens.", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                     name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(name => name)
                .ToArray())
            {
                try
                {
                    string mapKey = ExtractLoadingScreenMapKey(resourceName);

                    using (Stream stream = typeof(MELVERIOPlugin).Assembly.GetManifestResourceStream(resourceName))
                    {
                        // A continue inside the using block still disposes the stream.
                        if (stream == null)
                        {
                            continue;
                        }

                        byte[] bytes = new byte[stream.Length];
                        int offset = 0;
                        // Stream.Read can return fewer bytes than asked for, so reading repeats
                        // until the buffer is full or the stream returns zero.
                        while (offset < bytes.Length)
                        {
                            int read = stream.Read(bytes, offset, bytes.Length - offset);
                            if (read <= 0)
                            {
                                break;
                            }

                            offset += read;
                        }

                        // Nothing read means nothing to decode, so the resource is skipped.
                        if (offset <= 0)
                        {
                            continue;
                        }

                        // The 2x2 size is only a starting size; LoadImage resizes the texture to
                        // the decoded image.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (!texture.LoadImage(bytes))
                        {
                            // A texture that fails to decode is destroyed so it does not linger
                            // unreferenced.
                            UnityEngine.Object.Destroy(texture);
                            continue;
                        }

                        texture.name = resourceName;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;

                        // The sprite covers the whole texture with a centered pivot at 100 pixels
                        // per unit.
                        Sprite sprite = Sprite.Create(
                            texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f),
                            100f);
                        sprite.name = resourceName;

                        _demoLoadingBackgrounds.Add(new DemoLoadingBackground
                        {
                            MapKey = mapKey,
                            Sprite = sprite
                        });

                        DemoLog("[SPTVFX] Registered demo loading background: " + resourceName + " => " + mapKey);
                    }
                }
                catch (Exception exception)
                {
                    DemoLog(
                        "[SPTVFX] Failed loading embedded demo background: " +
                        resourceName +
                        "\n" +
                        exception);
                }
            }

            DemoLog("[SPTVFX] Loaded " + _demoLoadingBackgrounds.Count + " embedded demo loading backgrounds.");
        }
    }
}
