/*
 * Records AI bot state during a recording and hosts three editor panels: timeline camera filters,
 * camera shake and car placement. While recording, bots keep their animators running through
 * `_botAnimatorLease`. Each capture pass stores brain, movement, health and animator layers and
 * parameters per actor. The initial profile is stored once per actor. `_botAnimatorLayouts`,
 * `_botCaptureWarnings` and `_botInitialProfiles` live only for one recording, and
 * `RestoreBotRecordingAnimators` clears them. The camera shake window edits `_cameraRigDraft`,
 * which is seeded from the evaluated rig state, and keys it through the shared camera rig commit
 * and preview helpers.
 */
using BepInEx;
using BepInEx.Configuration;
using EFT;
using EFT.Weather;
using FluffyUnderware.Curvy;
using FluffyUnderware.Curvy.Controllers;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SPT.Reflection.Patching;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Appends one pose per bone with a live transform to `destination` without clearing it,
        /// and a null bone list adds nothing. Only non-living bodies get a world pose. With `alive`
        /// true the world fields are left at their defaults and `HasWorldPose` is false, so only
        /// the local transform is meaningful.
        /// </summary>
        private static void CaptureRecordingBodyBones(List<KeyValuePair<string, Transform>> bones, List<DemoBonePose> destination, bool alive)
        {
            if (bones == null)
            {
                return;
            }
            foreach (KeyValuePair<string, Transform> bone in bones)
            {
                // Unity's overloaded null check also catches transforms that were destroyed after
                // the list was built, so dead entries are skipped instead of throwing.
                if (bone.Value == null)
                {
                    continue;
                }
                destination.Add(new DemoBonePose
                {
                    Path = bone.Key,
                    LocalPosition = bone.Value.localPosition,
                    LocalRotation = bone.Value.localRotation,
                    LocalScale = bone.Value.localScale,
                    Active = bone.Value.gameObject.activeSelf,
                    HasScale = true,
                    HasActiveState = true,
                    WorldPosition = alive ? new DemoVector3() : bone.Value.position,
                    WorldRotation = alive ? new DemoQuaternion() : bone.Value.rotation,
                    HasWorldPose = !alive
                });
            }
        }

        /// <summary>
        /// Acts only while this controller is recording and only for a living AI player. The `!=
        /// true` tests treat a missing `AIData` or health controller as "not AI" or "not alive". It
        /// leases the body, arms and underbarrel animators so they keep animating. It then applies
        /// the recording configuration to the Unity `Animator` behind the playable animator, if the
        /// bones expose one.
        /// </summary>
        internal static void PrepareRecordingBotAnimation(Player actor)
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || !controller._recording || actor == null || actor.AIData?.IsAI != true || actor.HealthController?.IsAlive != true)
            {
                return;
            }
            try
            {
                controller._botAnimatorLease.KeepAnimating(actor.BodyAnimatorCommon);
                controller._botAnimatorLease.KeepAnimating(actor.ArmsAnimatorCommon);
                controller._botAnimatorLease.KeepAnimating(actor.UnderbarrelWeaponArmsAnimator);
                FastAnimatorSystem.PlayableAnimator playableAnimator = actor.PlayerBones?.PlayableAnimator;
                if (playableAnimator != null)
                {
                    controller.ConfigureRecordingAnimator(playableAnimator.GetComponent<Animator>());
                }
            }
            catch (Exception ex)
            {
                // A failure is reported at most once per actor for this stage, so a bot that fails
                // every frame does not flood the log.
                controller.WarnBotCapture(actor.ProfileId, "animation preparation", ex);
            }
        }

        /// <summary>
        /// `Restore` returns how many leased animators could not be put back, and any non-zero
        /// count is logged. The three per-recording sets are cleared afterwards, so the next
        /// recording rebuilds parameter layouts, can warn again and re-captures each initial
        /// profile.
        /// </summary>
        private void RestoreBotRecordingAnimators()
        {
            int failures = _botAnimatorLease.Restore();
            if (failures > 0)
            {
                DemoWarn("bot animator culling restoration failed | animators=" + failures);
            }
            _botAnimatorLayouts.Clear();
            _botCaptureWarnings.Clear();
            _botInitialProfiles.Clear();
        }

        /// <summary>
        /// Deduplicates warnings on the key "id/stage". A null id becomes "unknown" in the key but
        /// prints as empty in the message. For example, two "body" failures for the same actor
        /// produce one warning.
        /// </summary>
        private void WarnBotCapture(string id, string stage, Exception exception)
        {
            if (_botCaptureWarnings.Add((id ?? "unknown") + "/" + stage))
            {
                DemoWarn("bot capture incomplete | actorId=" + id + " | stage=" + stage + " | " + exception.Message);
            }
        }

        /// <summary>
        /// Runs once per id, because `HashSet.Add` returns false for an id already seen. The id is
        /// marked before capture starts, so a failed capture is not retried within the recording.
        /// The id must already exist in `_recordingActorDefinitions`, since that lookup sits
        /// outside the try.
        /// </summary>
        private void CaptureInitialBotProfile(Player actor, string id)
        {
            if (actor.AIData?.IsAI != true || actor.Profile == null || !_botInitialProfiles.Add(id))
            {
                return;
            }
            DemoActorDefinition definition = _recordingActorDefinitions[id];
            try
            {
                // A serializer error takes precedence over a validation error in
                // `ProfileCaptureError`. The method name is prefixed with "host-spawn/" to record
                // where the capture happened.
                definition.ProfileJson = SerializeProfile(actor.Profile, out string method, out string error);
                definition.NativeReady = ValidateCapturedProfileJson(definition.ProfileJson, out string validationError);
                definition.ProfileCaptureMethod = "host-spawn/" + method;
                definition.ProfileCaptureError = !string.IsNullOrEmpty(error) ? error : validationError;
                definition.InventoryItemCount = GetInventoryItemCount(actor.Profile);
                definition.CustomizationIds = CollectRecordedCustomizationIds(actor.Profile);
                definition.CustomizationBundlePaths = CollectRecordedProfileCustomizationBundlePaths(actor.Profile).ToList();
                // An invalid profile drops only the JSON. The item count, customization ids and
                // bundle paths gathered above stay on the definition.
                if (!definition.NativeReady)
                {
                    definition.ProfileJson = string.Empty;
                    DemoWarn("initial bot profile unavailable | actorId=" + id + " | " + definition.ProfileCaptureError);
                }
            }
            catch (Exception ex)
            {
                definition.ProfileJson = string.Empty;
                WarnBotCapture(id, "initial profile", ex);
            }
        }

        /// <summary>
        /// Non-AI players leave `state.Bot` untouched. The bot record is attached before the try,
        /// so fields filled before an exception are still kept. -1 marks owner, stand-by, decision
        /// and movement values that could not be read.
        /// </summary>
        private void CaptureBotState(Player actor, DemoActorState state)
        {
            if (actor.AIData?.IsAI != true)
            {
                return;
            }
            DemoBotState bot = new DemoBotState();
            state.Bot = bot;
            try
            {
                BotOwner owner = actor.AIData.BotOwner;
                StandartBotBrain brain = owner?.Brain;
                // Prefers the inner `BaseBrain` type name, then the brain's own type name, then an
                // empty string.
                bot.Brain = brain?.BaseBrain?.GetType().FullName ?? brain?.GetType().FullName ?? string.Empty;
                bot.BrainState = brain?.GetStateName ?? string.Empty;
                bot.OwnerState = owner == null ? -1 : (int)owner.BotState;
                bot.StandByState = owner?.StandBy == null ? -1 : (int)owner.StandBy.StandByType;
                bot.Decision = brain != null && brain.LastDecision.HasValue ? (int)brain.LastDecision.Value : -1;
                EnemyInfo enemy = owner?.Memory?.GoalEnemy;
                bot.HasEnemy = enemy != null;
                bot.EnemyId = enemy?.Person?.ProfileId ?? string.Empty;
                if (enemy != null)
                {
                    bot.EnemyPosition = enemy.EnemyLastPosition;
                }
                bot.MovementState = actor.MovementContext?.CurrentState == null ? -1 : (int)actor.CurrentStateName;
                // The 2D input maps x to x and y to z with a zero vertical component, so input
                // (0.5, 1) is stored as (0.5, 0, 1).
                bot.InputDirection = new DemoVector3(actor.InputDirection.x, 0f, actor.InputDirection.y);
                if (actor.MovementContext != null)
                {
                    bot.LookDirection = actor.LookDirection;
                    bot.Sprinting = actor.IsSprintEnabled;
                    bot.Prone = actor.IsInPronePose;
                }
                bot.HeadRotation = actor.HeadRotation;
                bot.Aiming = actor.HandsController?.IsAiming ?? false;
                if (actor.HealthController != null)
                {
                    // Adds one current/maximum entry per body part listed in `BotHealthParts`.
                    foreach (EBodyPart part in BotHealthParts)
                    {
                        EFT.HealthSystem.ValueStruct health = actor.HealthController.GetBodyPartHealth(part);
                        bot.Health.Add(new DemoBotHealth { BodyPart = (int)part, Current = health.Current, Maximum = health.Maximum });
                    }
                }
                // `Complete` is set only when every source was present. An exception skips this
                // assignment, leaving the record's initial value.
                bot.Complete = owner != null && brain != null && actor.MovementContext != null && actor.HealthController != null;
            }
            catch (Exception ex)
            {
                WarnBotCapture(state.Id, "brain/movement", ex);
            }
            // The animator channels are captured outside the try above, each with its own handler,
            // so a brain or movement failure does not stop animator capture.
            CaptureBotAnimator(state.Id, bot, "body", actor.BodyAnimatorCommon);
            CaptureBotAnimator(state.Id, bot, "hands", actor.ArmsAnimatorCommon);
            CaptureBotAnimator(state.Id, bot, "underbarrel", actor.UnderbarrelWeaponArmsAnimator);
        }

        /// <summary>
        /// Feeds the first complete "body" animator capture into the generic animation state and
        /// returns false when there is none. For a layer in transition, it uses the destination
        /// state's hash and time, so playback lands on the state being blended toward. Layers are
        /// appended to `state.Animation` without clearing it first.
        /// </summary>
        internal static bool ReuseBotBodyAnimation(DemoActorState state)
        {
            var source = state.Bot?.Animators?.FirstOrDefault(value => value.Channel == "body" && value.Complete);
            if (source == null)
            {
                return false;
            }
            state.AnimatorParameters = source.Parameters;
            foreach (DemoBotAnimationLayer layer in source.Layers)
            {
                state.Animation.Add(new DemoAnimationLayerState
                {
                    Layer = layer.Layer,
                    StateHash = layer.InTransition ? layer.NextStateHash : layer.StateHash,
                    NormalizedTime = layer.InTransition ? layer.NextNormalizedTime : layer.NormalizedTime,
                    Weight = layer.Weight,
                    HasWeight = true
                });
            }
            return true;
        }

        /// <summary>
        /// The animator entry is added before the try, so a capture that throws partway still
        /// leaves its channel and backend recorded, with `Complete` not set.
        /// </summary>
        private void CaptureBotAnimator(string id, DemoBotState bot, string channel, IAnimator animator)
        {
            if (animator == null)
            {
                return;
            }
            DemoBotAnimator value = new DemoBotAnimator { Channel = channel, Backend = animator.GetType().FullName };
            bot.Animators.Add(value);
            try
            {
                value.Enabled = animator.enabled;
                value.Speed = animator.speed;
                int count = animator.layerCount;
                // Presizes the list to the layer count so adding one entry per layer does not
                // regrow it.
                value.Layers.Capacity = count;
                for (int layer = 0; layer < count; layer++)
                {
                    AnimatorStateInfoWrapper current = animator.GetCurrentAnimatorStateInfo(layer);
                    bool transitioning = animator.IsInTransition(layer);
                    // When a layer is not transitioning, the "next" state is the current one, so
                    // both hash and time pairs hold the same values.
                    AnimatorStateInfoWrapper next = transitioning ? animator.GetNextAnimatorStateInfo(layer) : current;
                    value.Layers.Add(new DemoBotAnimationLayer
                    {
                        Layer = layer,
                        StateHash = current.fullPathHash,
                        NormalizedTime = current.normalizedTime,
                        InTransition = transitioning,
                        NextStateHash = next.fullPathHash,
                        NextNormalizedTime = next.normalizedTime,
                        Weight = animator.GetLayerWeight(layer)
                    });
                }
                // Parameter layouts are cached per animator and rebuilt only when the animator's
                // parameter count no longer matches the cached array.
                if (!_botAnimatorLayouts.TryGetValue(animator, out AnimatorParameterInfo[] parameters) || parameters.Length != animator.parameterCount)
                {
                    _botAnimatorLayouts[animator] = parameters = CaptureAnimatorParameterLayout(animator);
                }
                value.Parameters.Capacity = parameters.Length;
                CaptureAnimatorParameters(animator, parameters, value.Parameters);
                // Trigger parameters are not counted as expected values. For example, 10
                // parameters including 2 triggers count as complete only when 8 values were
                // captured.
                value.Complete = value.Parameters.Count == parameters.Count(p => p.type != AnimatorControllerParameterType.Trigger);
            }
            catch (Exception ex)
            {
                WarnBotCapture(id, channel, ex);
            }
        }

        /// <summary>
        /// Keys the current post-FX settings at the playhead on the first enabled post-processing
        /// track. If no such track exists, it creates one. The undo state is pushed before the
        /// track is added, so undo also removes a track created here.
        /// </summary>
        internal static void KeyCameraFilters()
        {
            SPTVFXDemoController owner = _instance;
            if (owner?._project == null)
            {
                return;
            }
            DemoTimelineTrack track = owner._project.Tracks.FirstOrDefault(t => t.Kind == DemoTrackKind.PostProcessing && t.Enabled);
            owner.PushTimelineUndoState("Key camera filters");
            if (track == null)
            {
                track = new DemoTimelineTrack { Name = "POST PROCESSING", Kind = DemoTrackKind.PostProcessing };
                owner._project.Tracks.Add(track);
            }
            float time = owner._playhead;
            // Any key within 0.001 s of the playhead is replaced. At playhead 2.0, a key at 2.0004
            // is removed rather than duplicated.
            track.Keys.RemoveAll(k => Math.Abs(k.Time - time) < 0.001f);
            track.Keys.Add(new DemoTimelineKey { Time = time, Ease = DemoEase.Linear, Payload = CapturePostFxPayload() });
            // Keys stay ordered by time after the append.
            track.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
            // Turns live preview off so the filters shown come from the timeline that
            // `ApplyTimeline` evaluates next.
            CameraFilterConfig.Preview = false;
            owner.MarkProjectEdited();
            owner.ApplyTimeline();
            owner.RefreshAll("camera filters keyed");
        }

        /// <summary>
        /// Leaves preview mode and re-applies the timeline so the keyed filters take effect again.
        /// Without a project, only the preview flag changes.
        /// </summary>
        internal static void UseTimelineCameraFilters()
        {
            CameraFilterConfig.Preview = false;
            if (_instance?._project != null)
            {
                _instance.ApplyTimeline();
            }
        }

        private void OpenWorkspaceRenderingMenu()
        {
            SPTVFXChoiceMenu.Show(_controlsWindow, _font, new[] { new KeyValuePair<string, Action>("Camera filters & post FX", SPTMVMUI.OpenCameraFilters), new KeyValuePair<string, Action>("Scenery visibility & memory", OpenVisibilityInspector) });
        }

        /// <summary>
        /// `time` is the camera rig playhead when a replay world is ready, otherwise unscaled real
        /// time. Shake comes from the rig when its shake channels are being previewed or when any
        /// key on an enabled rig track carries a shake channel. In that case, a failed evaluation
        /// returns null rather than falling back. Otherwise continuous shake applies only in
        /// freecam or a ready replay.
        /// </summary>
        internal static DemoCameraRigState CameraShakeState(out float time)
        {
            SPTVFXDemoController controller = _instance;
            time = controller != null && controller._replayWorldReady ? controller.CameraRigPlayhead : Time.unscaledTime;
            if (controller != null && controller._replayWorldReady)
            {
                DemoTimelineTrack track = controller.GetCameraRigTrack();
                bool animated = track != null && track.Enabled && track.Keys.Any(k => k?.CameraRig != null && (k.CameraRig.KeyedChannels & DemoCameraRigChannels.Shake) != 0);
                if ((controller._cameraRigPreviewChannels & DemoCameraRigChannels.Shake) != 0 || animated)
                {
                    return controller.TryEvaluateCameraRigState(out DemoCameraRigState state) ? state : null;
                }
            }
            bool freecamActive = MELVERIOPlugin.FreecamControllerInstance != null && MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive;
            return freecamActive || controller != null && controller._replayWorldReady
                ? SPTVFXCameraShakeController.Continuous
                : null;
        }

        /// <summary>
        /// Does nothing without a ready replay world. Otherwise it closes the overlay for viewport
        /// editing, opens the main window and shows the shake inspector.
        /// </summary>
        internal static void OpenShakeInspector()
        {
            if (_instance == null || !_instance._replayWorldReady)
            {
                return;
            }
            SPTMVMUI.CloseOverlayForViewportEditing();
            OpenWindow();
            _instance.OpenCameraShakeWindow();
        }

        /// <summary>
        /// The draft is seeded from the rig state evaluated at the playhead. If evaluation fails,
        /// it keeps the previous draft, or a new default state when there is none.
        /// </summary>
        private void OpenCameraShakeWindow()
        {
            if (!_replayWorldReady)
            {
                ShowEditorNotification("Open a replay to key camera shake.", false);
                return;
            }
            if (TryEvaluateCameraRigState(out DemoCameraRigState state))
            {
                _cameraRigDraft = state;
            }
            _cameraRigDraft ??= new DemoCameraRigState();
            BuildCameraShakeWindow();
            RefreshCameraShakeControls();
            ShowContextInspector(_cameraShakeWindow);
        }

        /// <summary>
        /// Builds the window only on the first call, and later calls return at once. The window is
        /// created hidden, and `ShowContextInspector` makes it visible.
        /// </summary>
        private void BuildCameraShakeWindow()
        {
            if (_cameraShakeWindow != null)
            {
                return;
            }
            _cameraShakeWindow = BuildSmallWindow("Camera shake", "CAMERA SHAKE", Vector2.zero, WorkspaceInspectorWidth, 414f, CloseContextInspector);
            _shakeToggle = Button(_cameraShakeWindow, "Shake off", 16f, 54f, 180f, BoneCamRowHeight, () =>
            {
                _cameraRigDraft.ShakeEnabled = !_cameraRigDraft.ShakeEnabled;
                MarkCameraRigPreview(DemoCameraRigChannels.ShakeEnabled);
            }, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button presetButton = null;
            // `presetButton` is declared before assignment so the click lambda can anchor the
            // choice list to this same button.
            presetButton = Button(_cameraShakeWindow, "Preset…", 204f, 54f, 164f, BoneCamRowHeight, () => ShowWorkspaceChoices(presetButton.transform as RectTransform, new[] { "Natural hand", "Handheld", "Running", "Engine vibration" }, name =>
            {
                // A preset overwrites only the shake channels of the draft. Other rig channels
                // keep their values.
                CopyCameraRigChannels(_cameraRigDraft, CameraShakeNoise.Preset(name), DemoCameraRigChannels.Shake);
                MarkCameraRigPreview(DemoCameraRigChannels.Shake);
            }), false, true);
            Button(_cameraShakeWindow, "Key toggle", 376f, 54f, 148f, BoneCamRowHeight, () => CommitCameraRigChannels(DemoCameraRigChannels.ShakeEnabled, "Key Shake Toggle"), false, true);
            _shakePositionSlider = BuildCameraRigSlider(_cameraShakeWindow, "POSITION / m", 104f, 0f, 0.5f, DemoCameraRigChannels.ShakePosition, "Adjust Shake Position", value => _cameraRigDraft.ShakePosition = value, out _shakePositionValue);
            _shakeRotationSlider = BuildCameraRigSlider(_cameraShakeWindow, "ROTATION / deg", 148f, 0f, 10f, DemoCameraRigChannels.ShakeRotation, "Adjust Shake Rotation", value => _cameraRigDraft.ShakeRotation = value, out _shakeRotationValue);
            _shakeFrequencySlider = BuildCameraRigSlider(_cameraShakeWindow, "FREQUENCY / Hz", 192f, 0.05f, BoneCamRowHeight, DemoCameraRigChannels.ShakeDynamics, "Adjust Shake Frequency", value => _cameraRigDraft.ShakeFrequency = value, out _shakeFrequencyValue);
            // Keeps a reference to the key label registered for `ShakeDynamics`, which
            // `RefreshCameraShakeKeyLabels` later mirrors.
            _shakeFrequencyKey = _cameraRigKeyLabels[DemoCameraRigChannels.ShakeDynamics];
            _shakeRoughnessSlider = BuildCameraRigSlider(_cameraShakeWindow, "ROUGHNESS", 236f, 0f, 1f, DemoCameraRigChannels.ShakeDynamics, "Adjust Shake Roughness", value => _cameraRigDraft.ShakeRoughness = value, out _shakeRoughnessValue);
            Text("Seed label", _cameraShakeWindow, "SEED", 11, FontStyle.Normal, TextColor, 16f, 276f, 126f, BoneCamRowHeight);
            _shakeSeed = TextInput(_cameraShakeWindow, "Seed", 148f, 276f, 226f, BoneCamRowHeight);
            _shakeSeed.contentType = TMP_InputField.ContentType.IntegerNumber;
            // Text that does not parse leaves the seed unchanged. The refresh that follows
            // restores the field from the draft unless the field still has focus.
            _shakeSeed.onEndEdit.AddListener(text =>
            {
                if (int.TryParse(text, out int seed))
                {
                    _cameraRigDraft.ShakeSeed = seed;
                    MarkCameraRigPreview(DemoCameraRigChannels.ShakeDynamics);
                }
                RefreshCameraShakeControls();
            });
            Button(_cameraShakeWindow, "Key shake", 16f, 324f, 160f, 32f, () => CommitCameraRigChannels(DemoCameraRigChannels.Shake, "Key Camera Shake"), false, true);
            Button(_cameraShakeWindow, "Revert preview", 184f, 324f, 164f, 32f, RevertCameraRigPreview, false, true);
            Button(_cameraShakeWindow, "Camera rig", 356f, 324f, 168f, 32f, OpenCameraRigWindow, false, true);
            Text("Shake hint", _cameraShakeWindow, "Key amplitude at zero for a smooth start or finish. Frequency and roughness share a key.", 11, FontStyle.Normal, Muted, 16f, 366f, 508f, 32f);
            _cameraShakeWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// `SetValueWithoutNotify` updates the sliders without firing their change callbacks, so
        /// refreshing does not mark a preview or adjust the draft. The seed field is skipped while
        /// focused so typing is not overwritten.
        /// </summary>
        private void RefreshCameraShakeControls()
        {
            if (_cameraShakeWindow == null || _cameraRigDraft == null)
            {
                return;
            }
            DemoCameraRigState state = _cameraRigDraft;
            _shakeToggle.text = state.ShakeEnabled ? "Shake on" : "Shake off";
            _shakePositionSlider.SetValueWithoutNotify(state.ShakePosition);
            _shakePositionValue.text = state.ShakePosition.ToString("0.000");
            _shakeRotationSlider.SetValueWithoutNotify(state.ShakeRotation);
            _shakeRotationValue.text = state.ShakeRotation.ToString("0.00");
            _shakeFrequencySlider.SetValueWithoutNotify(state.ShakeFrequency);
            _shakeFrequencyValue.text = state.ShakeFrequency.ToString("0.00");
            _shakeRoughnessSlider.SetValueWithoutNotify(state.ShakeRoughness);
            _shakeRoughnessValue.text = state.ShakeRoughness.ToString("0.00");
            if (!_shakeSeed.isFocused)
            {
                _shakeSeed.SetTextWithoutNotify(state.ShakeSeed.ToString());
            }
        }

        /// <summary>
        /// Copies both text and color from the shared `ShakeDynamics` key label, so the shake
        /// window's key indicator matches the camera rig window.
        /// </summary>
        private void RefreshCameraShakeKeyLabels()
        {
            if (_shakeFrequencyKey == null)
            {
                return;
            }
            TextMeshProUGUI source = _cameraRigKeyLabels[DemoCameraRigChannels.ShakeDynamics];
            _shakeFrequencyKey.text = source.text;
            _shakeFrequencyKey.color = source.color;
        }

        /// <summary>
        /// Builds the car panel hidden inside the world editor inspector. Each gizmo button enables
        /// world edit mode before switching the gizmo mode.
        /// </summary>
        private void BuildCarObjectInspector()
        {
            _carObjectInspector = Top("Car placement", _worldEditorInspector, 14f, 132f, 512f, 198f);
            _carObjectStatus = Text("Mode", _carObjectInspector, string.Empty, 12, FontStyle.Bold, TextColor, 8f, 0f, 496f, AnimatorRowHeight);
            IconButton(_carObjectInspector, EditorIcon.Move, "Move  W", 8f, 40f, AnimatorBodyTop, 34f, () => SetCarGizmo(SPTVFXWorldGizmoMode.Move), "Move with the viewport gizmo");
            IconButton(_carObjectInspector, EditorIcon.Rotate, "Rotate  E", 172f, 40f, AnimatorBodyTop, 34f, () => SetCarGizmo(SPTVFXWorldGizmoMode.Rotate), "Rotate with the viewport gizmo");
            IconButton(_carObjectInspector, EditorIcon.Scale, "Scale  R", 336f, 40f, 168f, 34f, () => SetCarGizmo(SPTVFXWorldGizmoMode.Scale), "Use the center handle to scale the car uniformly");
            _carObjectHint = Text("Help", _carObjectInspector, string.Empty, 11, FontStyle.Normal, Muted, 8f, 86f, 496f, 56f);
            _carObjectAction = Button(_carObjectInspector, string.Empty, 8f, 152f, 244f, WorkspaceRowHeight, OpenSelectedCarControls, false, true).GetComponentInChildren<TextMeshProUGUI>();
            Button(_carObjectInspector, "Customize", 260f, 152f, 244f, WorkspaceRowHeight, OpenParkedVehicleSetup, false, true);
            _carObjectInspector.gameObject.SetActive(false);
        }

        private void SetCarGizmo(SPTVFXWorldGizmoMode mode)
        {
            SPTVFXWorldEditorController.SetEditMode(true);
            SPTVFXWorldEditorController.SetGizmoMode(mode);
        }

        /// <summary>
        /// Opens route editing for a selected track with a route, and otherwise the
        /// drive-and-record window. The world editor panel is closed first in both cases.
        /// </summary>
        private void OpenSelectedCarControls()
        {
            DemoTimelineTrack track = GetSelectedWorldObjectAnimationTrack();
            CloseWorkspacePanel(_worldEditorInspector);
            if (track?.Route != null)
            {
                OpenRouteMotionWindow();
            }
            else
            {
                OpenDriveWindow();
            }
        }

        /// <summary>
        /// The car panel replaces the generic inspector only for a single selection whose track has
        /// drive data. In that case, the light, flicker, attachment and motion tabs are hidden, and
        /// the inspector and its footer are shortened by 144 units (564 to 420, 488 to 344).
        /// </summary>
        private void RefreshCarObjectInspector(DemoTimelineTrack track, bool multiple)
        {
            bool visible = !multiple && track?.Drive != null;
            _carObjectInspector.gameObject.SetActive(visible);
            foreach (TextMeshProUGUI label in new TextMeshProUGUI[] { _worldEditorLightTabLabel, _worldEditorFlickerTabLabel, _lightAttachmentTabLabel, _worldEditorMotionTabLabel })
            {
                label.transform.parent.gameObject.SetActive(!visible);
            }
            _worldEditorTransformTabLabel.text = visible ? "PLACEMENT" : "TRANSFORM";
            _worldEditorInspector.sizeDelta = new Vector2(_worldEditorInspector.sizeDelta.x, visible ? 420f : 564f);
            SetPanelRect(_worldEditorInspectorFooter, 0f, visible ? 344f : 488f, WorkspaceInspectorWidth, 66f);
            // `track` is non-null whenever `visible` is true, so `track.Route` is only read for a
            // car track.
            _worldEditorFooterKey.gameObject.SetActive(!visible || track.Route != null);
            if (!visible)
            {
                return;
            }
            _worldEditorTransformInspector.gameObject.SetActive(false);
            _worldEditorMotionInspector.gameObject.SetActive(false);
            _worldEditorLightInspector.gameObject.SetActive(false);
            _worldEditorFlickerInspector.gameObject.SetActive(false);
            _lightAttachmentInspector.gameObject.SetActive(false);
            _worldEditorTransformTabLabel.color = Accent;
            bool hasRoute = track.Route != null;
            _worldEditorInspectorTitle.text = "INSPECTOR  /  CAR";
            _worldEditorInspectorSpace.text = hasRoute ? "ROUTE CAR" : "DRIVEABLE CAR";
            // Route cars show waypoint and speed-key counts, for example "1 waypoint  /  3 speed
            // keys". Drive cars show "3 recorded takes", or "Ready to drive" when there are no
            // takes.
            _carObjectStatus.text = hasRoute
                ? track.Keys.Count + (track.Keys.Count == 1 ? " waypoint" : " waypoints") + "  /  " + (RouteSpeedTrack(track.TargetKey)?.Keys.Count ?? 0) + " speed keys"
                : track.Drive.Takes.Count > 0 ? track.Drive.Takes.Count + " recorded takes" : "Ready to drive";
            _carObjectAction.text = hasRoute ? "Route + speed" : "Drive + record";
            _carObjectHint.text = hasRoute
                ? "Use Route + speed to draw or edit waypoints.\nMove and rotate the selected waypoint with its viewport gizmo."
                : "Place the car with the viewport gizmos.\nEnter the car to drive and record a take.";
            _worldEditorInspectorHint.text = hasRoute ? "POSITION AND ROTATION: USE THE VIEWPORT GIZMOS" : "PLACEMENT CHANGES SAVE AUTOMATICALLY  /  UNDO TO RESTORE";
            if (!hasRoute && track.Drive.Take != null)
            {
                _worldEditorInspectorHint.text = "RECORDED MOTION COMES FROM THE SELECTED TAKE";
            }
        }

        /// <summary>
        /// Saves the gizmo-edited pose of the selected car as its parked frame and first key. It
        /// only applies to a manual drive track with no selected take and an existing parked frame,
        /// and it returns false otherwise. The first key must exist.
        /// </summary>
        private bool CommitParkedCarPlacement()
        {
            SPTVFXWorldEditorController.AnimationTargetSnapshot target = SPTVFXWorldEditorController.GetSelectedAnimationTarget(false);
            DemoTimelineTrack track = target == null || _project == null ? null : _project.Tracks.FirstOrDefault(t => t.Kind == DemoTrackKind.WorldObject && t.TargetKey == target.Key);
            if (!DriveData.IsManual(track) || track.Drive.Take != null || !track.Drive.Parked.HasValue)
            {
                return false;
            }
            Transform transform = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
            if (transform == null)
            {
                return false;
            }
            // The parked frame is a nullable struct, so `Value` yields a copy. The edited copy
            // must be written back to `Parked`, or the change would be lost.
            DemoDriveFrame frame = track.Drive.Parked.Value;
            frame.Position = transform.position;
            frame.Rotation = transform.rotation;
            track.Drive.Parked = frame;
            // The key stores the target's local pose from the selection snapshot, while the parked
            // frame above holds the world pose of the driven transform.
            track.Keys[0].Position = target.LocalPosition;
            track.Keys[0].Rotation = target.LocalRotation;
            track.Keys[0].Scale = target.LocalScale;
            ClearWorldObjectAnimationPreview();
            MarkProjectEdited();
            return true;
        }
    }
}
