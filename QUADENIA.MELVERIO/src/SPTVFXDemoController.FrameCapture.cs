/*
 * Records a running game world into `_project` as timed frames: the camera, each player's pose,
 * animation and weapon state, and door and prop changes. `CaptureFrame` writes the shared world
 * stream. The `TryCapture…` wrappers feed two separate streams for one primary actor, one for the
 * body pose and one for the weapon. Per-actor rigs, first-seen definitions and last-recorded
 * states are cached in dictionaries keyed by actor id. These caches let later frames reuse bone
 * lists and store only changes. Capture cost and transform counts build up in counters as each
 * frame is recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using EFT;
using EFT.InventoryLogic;
using EFT.Interactive;
using EFT.UI;
using EFT.Vehicle;
using SPT.Reflection.Patching;
using SPT.Reflection.Utils;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Builds one world frame for `time`, appends it to `_project.Frames` and advances
        /// `_project.Duration` to `time`. Every call records each collected actor. Doors and props
        /// are written only when they differ from their last recorded state. Any exception while
        /// capturing one actor is caught and logged, so that actor is simply absent from this frame
        /// while the others are kept.
        /// </summary>
        private void CaptureFrame(GameWorld world, float time)
        {
            // With no main camera, fixed fallbacks are stored instead: zero position, identity
            // rotation, 60 FOV and 0.02/1000 clip planes. This keeps every frame's camera fields
            // filled.
            Camera camera = Camera.main;
            var frame = new DemoWorldFrame
            {
                Time = time,
                CameraPosition = camera != null ? camera.transform.position : Vector3.zero,
                CameraRotation = camera != null ? camera.transform.rotation : Quaternion.identity,
                CameraFov = camera != null ? camera.fieldOfView : 60.0f,
                CameraNearClipPlane = camera != null ? camera.nearClipPlane : 0.02f,
                CameraFarClipPlane = camera != null ? camera.farClipPlane : 1000.0f,
                SimulationScale = Time.timeScale
            };
            CaptureOpticCameraState(frame);
            CaptureBtrState(frame);
            // The players list is a reusable scratch field refilled on each call, so it must not
            // be held past this method.
            CollectRecordingPlayers(world, _recordingPlayersScratch);
            List<Player> players = _recordingPlayersScratch;
            // An empty player list still produces a frame, which carries camera, door and prop
            // data only.
            if (players.Count == 0)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX CaptureFrame at " + time.ToString("0.000") + "s found zero players; recording a camera-only frame.");
            }
            // The BTR shooter lookup is wrapped so that any exception leaves the id null. In that
            // case no actor is skipped for being the BTR shooter.
            string recordedBtrProfileId = null;
            try
            {
                recordedBtrProfileId = BtrController.Instance?.BotShooterBtr?.ProfileId;
            }
            catch
            {
            }
            foreach (Player player in players)
            {
                try
                {
                // Falls back to the Unity instance id when ProfileId is null. The primary-stream
                // methods use the same rule, so ids match across all streams.
                string id = player.ProfileId ?? player.GetInstanceID().ToString();
                // The actor whose id equals the BTR shooter's profile id is excluded from world
                // frames.
                if (!string.IsNullOrEmpty(recordedBtrProfileId)
                    && string.Equals(id, recordedBtrProfileId, StringComparison.Ordinal))
                {
                    continue;
                }
                Item weapon = player.HandsController?.Item;
                DemoActorDefinition definition;
                // On an actor's first sighting, a definition is added to the project and cached,
                // and a Spawn event carries the initial weapon template. The profile fields start
                // as placeholders ("queued", empty JSON, item count -1), marking the visual
                // profile as not yet captured.
                _recordingActorDefinitions.TryGetValue(id, out definition);
                if (definition == null)
                {
                    definition = new DemoActorDefinition
                    {
                        Id = id,
                        Name = player.Profile?.Nickname ?? "unknown",
                        Side = player.Side.ToString(),
                        Role = player.Profile?.Info?.Settings?.Role.ToString() ?? string.Empty,
                        InitialWeaponItemId = weapon?.Id ?? string.Empty,
                        InitialWeaponTemplate = GetRecordedWeaponTemplateId(weapon),
                        InitialWeaponName = weapon?.ShortName ?? "empty hands",
                        ProfileJson = string.Empty,
                        ProfileCaptureMethod = "queued",
                        ProfileCaptureError = player.Profile == null ? "profile is null" : "awaiting deferred visual profile capture",
                        NativeReady = false,
                        InventoryItemCount = -1
                    };
                    _project.Actors.Add(definition);
                    _recordingActorDefinitions[id] = definition;
                    DemoLog("actor definition captured; visual profile queued | id=" + id
                        + " | name=" + definition.Name
                        + " | side=" + definition.Side
                        + " | role=" + definition.Role
                        + " | profileExists=" + (player.Profile != null) + " | profileId=" + (player.Profile?.Id ?? "(none)"));
                    _project.Events.Add(new DemoEvent
                    {
                        Time = time,
                        Kind = DemoEventKind.Spawn,
                        ActorId = id,
                        Payload = definition.InitialWeaponTemplate
                    });
                }
                // The latest non-null profile overwrites the stored one each frame.
                if (player.Profile != null)
                {
                    _recordingProfiles[id] = player.Profile;
                }
                CaptureInitialBotProfile(player, id);

                // Both rigs are cached per id, so only the first call for an actor pays for
                // hierarchy discovery.
                Transform handsTransform = ResolveLiveWeaponTransform(player);
                AnimationCaptureRig weaponRig = GetOrCreateWeaponCaptureRig(id, player, handsTransform);
                AnimationCaptureRig animationRig = GetOrCreateAnimationCaptureRig(id, player);
                IAnimator animator = animationRig != null ? animationRig.AnimatorCommon : null;
                bool alive = player.HealthController != null && player.HealthController.IsAlive;
                // From format version 3, the primary actor's bones, hands and grip bones come from
                // the separate primary streams. This frame then keeps only that actor's state.
                bool primaryActorInSeparateStream = _project.FormatVersion >= 3 && string.Equals(id, _project.PrimaryActorId, StringComparison.Ordinal);
                // Dead actors get a full pose unless they are the separated primary actor; living
                // ones get it only when `ShouldCaptureExactActorPose` agrees. For example, a dead
                // bot gives alive=false and capturePose=true.
                bool capturePose = !primaryActorInSeparateStream && (!alive || ShouldCaptureExactActorPose(player, animationRig, camera));
                // A full pose records every rig bone; otherwise only the upper-body subset is
                // recorded, so arms and spine still move in state-only samples.
                List<KeyValuePair<string, Transform>> recordingBones = capturePose
                    ? animationRig != null ? animationRig.Bones : null
                    : animationRig != null ? animationRig.UpperBodyBones : null;
                if (primaryActorInSeparateStream)
                {
                    recordingBones = null;
                }
                // Weapon bone count is non-zero only when a full pose is captured, which matches
                // the weapon-transform loop below.
                int recordingBoneCount = capturePose ? weaponRig != null ? weaponRig.Bones.Count : 0 : 0;
                int recordingLayerCount = animator != null ? animator.layerCount : 0;
                int recordingTransformCount = recordingBones?.Count ?? 0;
                bool recordingIsMainPlayer = player == world.MainPlayer;
                // Animator parameters are counted only for non-AI players. A null AIData counts as
                // non-AI.
                int recordingAnimationParameterCount = (!(player.AIData?.IsAI ?? false))
                    ? (animationRig?.Parameters?.Length ?? 0)
                    : 0;
                // Rotation prefers the PlayerBody transform and falls back to the player root.
                // FullBodyPose is set only when a pose was requested and at least one bone list
                // entry exists.
                var snapshot = new DemoActorState(recordingBoneCount, recordingLayerCount, recordingTransformCount, recordingIsMainPlayer, recordingAnimationParameterCount)
                {
                    Id = id,
                    Position = player.Transform.position,
                    Rotation = player.PlayerBody != null ? player.PlayerBody.transform.rotation : player.Transform.rotation,
                    Alive = alive,
                    WeaponItemId = weapon?.Id ?? string.Empty,
                    WeaponTemplate = GetRecordedWeaponTemplateId(weapon),
                    FullBodyPose = capturePose && (recordingBones?.Count ?? 0) > 0,
                    Velocity = player.Velocity,
                    PoseLevel = player.PoseLevel,
                    Speed = player.Speed
                };
                CaptureBotState(player, snapshot);
                // The weapon's world pose comes from the live hands transform. The visual anchor
                // is optional. Local weapon bone transforms are added only during full-pose
                // capture, and null bones are skipped.
                if (handsTransform != null)
                {
                    snapshot.HasWeaponPose = true;
                    snapshot.WeaponPosition = handsTransform.position;
                    snapshot.WeaponRotation = handsTransform.rotation;
                    Transform visualAnchor = weaponRig != null ? weaponRig.VisualAnchor : null;
                    if (visualAnchor != null)
                    {
                        snapshot.HasWeaponVisualAnchor = true;
                        snapshot.WeaponVisualAnchorPosition = visualAnchor.position;
                        snapshot.WeaponVisualAnchorRotation = visualAnchor.rotation;
                    }
                    if (capturePose && weaponRig != null)
                    {
                        foreach (KeyValuePair<string, Transform> bone in weaponRig.Bones)
                        {
                            if (bone.Value == null)
                            {
                                continue;
                            }
                            snapshot.WeaponTransforms.Add(new DemoBonePose
                            {
                                Path = bone.Key,
                                LocalPosition = bone.Value.localPosition,
                                LocalRotation = bone.Value.localRotation,
                                LocalScale = bone.Value.localScale,
                                Active = bone.Value.gameObject.activeSelf,
                                HasScale = true,
                                HasActiveState = true
                            });
                        }
                    }
                }
                if (animator != null)
                {
                    // When the animator is the player's body animator and `ReuseBotBodyAnimation`
                    // succeeds, layer and parameter capture is skipped. Short-circuiting means the
                    // reuse call is made only for the body animator.
                    if (!ReferenceEquals(animator, player.BodyAnimatorCommon) || !ReuseBotBodyAnimation(snapshot))
                    {
                        for (int layer = 0; layer < animator.layerCount; layer++)
                        {
                            try
                            {
                                // During a transition the destination state is recorded. A layer
                                // that throws is skipped, so `snapshot.Animation` may have gaps in
                                // its layer indices.
                                AnimatorStateInfoWrapper state = animator.IsInTransition(layer)
                                    ? animator.GetNextAnimatorStateInfo(layer)
                                    : animator.GetCurrentAnimatorStateInfo(layer);
                                snapshot.Animation.Add(new DemoAnimationLayerState
                                {
                                    Layer = layer,
                                    StateHash = state.fullPathHash,
                                    NormalizedTime = state.normalizedTime,
                                    Weight = animator.GetLayerWeight(layer),
                                    HasWeight = true
                                });
                            }
                            catch
                            {
                            }
                        }
                        CaptureAnimatorParameters(animator, animationRig != null ? animationRig.Parameters : null, snapshot.AnimatorParameters);
                    }
                }
                // `recordingBones` is null for the separated primary actor, and may be null when
                // no animation rig was found.
                CaptureRecordingBodyBones(recordingBones, snapshot.Bones, alive);
                // Hands come from the primary body stream (`CapturePrimaryActorFrame`) for the
                // separated primary actor.
                if (!primaryActorInSeparateStream)
                {
                    CaptureFirstPersonHands(snapshot, animationRig);
                }
                // Grip bones come from the primary weapon stream (`CapturePrimaryWeaponFrame`) for
                // the separated primary actor.
                if (!primaryActorInSeparateStream)
                {
                    CaptureWeaponGripBones(snapshot, animationRig);
                }
                // The statistic sums all four transform lists. For example, 60 body bones, 10
                // weapon transforms, 0 hands and 4 grip bones add 74.
                if (capturePose)
                {
                    _recordedExactPoseActorSamples++;
                    _recordedPoseTransforms += snapshot.Bones.Count + snapshot.WeaponTransforms.Count + snapshot.HandsBones.Count + snapshot.WeaponGripBones.Count;
                }
                else
                {
                    _recordedStateOnlyActorSamples++;
                }

                DemoActorState previous;
                // Death is emitted only on an alive-to-dead change against a stored state. An
                // actor first seen dead produces no Death event, and a first sighting produces no
                // WeaponChanged event.
                if (_previousActorStates.TryGetValue(id, out previous))
                {
                    if (previous.Alive && !snapshot.Alive)
                    {
                        _project.Events.Add(new DemoEvent { Time = time, Kind = DemoEventKind.Death, ActorId = id });
                    }
                    if (!string.Equals(previous.WeaponTemplate, snapshot.WeaponTemplate, StringComparison.Ordinal))
                    {
                        _project.Events.Add(new DemoEvent { Time = time, Kind = DemoEventKind.WeaponChanged, ActorId = id, Payload = snapshot.WeaponTemplate });
                    }
                }
                // The stored state is replaced only after a successful capture, so a failed actor
                // compares against its last good snapshot next time.
                _previousActorStates[id] = snapshot;
                frame.Actors.Add(snapshot);
                }
                catch (Exception ex)
                {
                    // A definition or Spawn event added earlier in this iteration stays in the
                    // project even when the actor's sample fails here.
                    MELVERIOPlugin.Logger.LogWarning("SPTVFX failed to capture one actor at " + time.ToString("0.000") + "s: " + ex.Message);
                }
            }
            // Doors with null or empty ids are ignored. A door is written on first sighting or
            // when its state changes or its angle moves by more than 0.0001.
            foreach (Door door in _recordingDoors)
            {
                if (door == null || string.IsNullOrEmpty(door.Id))
                {
                    continue;
                }
                try
                {
                    int doorState = (int)door.DoorState;
                    float doorAngle = door.CurrentAngle;
                    DemoDoorState previousDoor;
                    if (_previousDoorStates.TryGetValue(door.Id, out previousDoor)
                        && previousDoor.State == doorState
                        && Mathf.Abs(previousDoor.Angle - doorAngle) <= 0.0001f)
                    {
                        continue;
                    }
                    var doorSnapshot = new DemoDoorState { Id = door.Id, State = doorState, Angle = doorAngle };
                    _previousDoorStates[door.Id] = doorSnapshot;
                    frame.Doors.Add(doorSnapshot);
                }
                catch (Exception ex)
                {
                    // Adding to the warning set fails for ids already present, so each door's
                    // failure is logged once per recording.
                    if (_doorCaptureWarnings.Add(door.Id))
                    {
                        DemoWarn("door capture failed | id=" + door.Id + " | " + ex.Message);
                    }
                }
            }
            // Props use the same delta rule without exception handling. A null prop or destroyed
            // object is recorded as Exists=false at the origin. Every null-id prop shares the
            // empty-string key.
            foreach (ReactiveWorldProp prop in _recordingReactiveProps)
            {
                bool exists = (prop != null ? prop.Object : null) != null;
                bool activeSelf = exists && prop.Object.activeSelf;
                // "Visible" means at least one renderer is enabled, not that the prop is on
                // screen.
                bool visible = exists && AnyRendererVisible(prop.Renderers);
                Vector3 position = exists ? prop.Object.transform.position : Vector3.zero;
                Quaternion rotation = exists ? prop.Object.transform.rotation : Quaternion.identity;
                string propId = prop != null ? prop.Id : null;
                if (propId == null)
                {
                    propId = string.Empty;
                }
                string id = propId;
                DemoWorldPropState previous;
                // The thresholds are a squared distance of 1e-8, which is 0.0001 world units, and
                // an angle of 0.001 degrees. Smaller motion counts as unchanged.
                if (_previousPropStates.TryGetValue(id, out previous)
                    && previous.Exists == exists
                    && previous.Active == activeSelf
                    && previous.Visible == visible
                    && (previous.Position - position).sqrMagnitude <= 0.00000001f
                    && Quaternion.Angle(previous.Rotation, rotation) <= 0.001f)
                {
                    continue;
                }
                var propState = new DemoWorldPropState
                {
                    Id = id,
                    Exists = exists,
                    Active = activeSelf,
                    Visible = visible,
                    Position = position,
                    Rotation = rotation
                };
                _previousPropStates[id] = propState;
                frame.Props.Add(propState);
            }
            // The frame is appended even when it holds no actors, doors or props.
            _project.Frames.Add(frame);
            if (frame.Actors.Count > _recordedMaxActorsPerFrame)
            {
                _recordedMaxActorsPerFrame = frame.Actors.Count;
            }
            // Duration tracks the latest captured time, so it relies on callers passing
            // non-decreasing times.
            _project.Duration = time;
            CaptureAutomaticRaidTrackChanges(time);
        }

        /// <summary>
        /// Runs the primary body capture, which reports its cost as stream 1. On failure the
        /// message is kept in `_lastValidationError`, the full exception is logged and false is
        /// returned. The finally block records the cost in both the success and failure cases.
        /// </summary>
        private bool TryCapturePrimaryActorFrame(Player actor, float time)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                CapturePrimaryActorFrame(actor, time);
                return true;
            }
            catch (Exception ex)
            {
                _lastValidationError = ex.GetType().Name + ": " + ex.Message;
                MELVERIOPlugin.Logger.LogError("SPTVFX primary actor capture failed at " + time.ToString("0.000") + "s: " + ex);
                return false;
            }
            finally
            {
                TrackRecordingCaptureCost(started, 1);
            }
        }

        /// <summary>
        /// Appends one pose frame for the primary actor. It does nothing when the actor or the
        /// stream list is null. Unlike `CaptureFrame`, every rig bone is recorded on every call,
        /// with no upper-body filtering and no reuse of bot animation.
        /// </summary>
        private void CapturePrimaryActorFrame(Player actor, float time)
        {
            if (actor == null || _project?.PrimaryActorFrames == null)
            {
                return;
            }
            string id = actor.ProfileId ?? actor.GetInstanceID().ToString();
            AnimationCaptureRig animationRig = GetOrCreateAnimationCaptureRig(id, actor);
            IAnimator animator = animationRig != null ? animationRig.AnimatorCommon : null;
            bool alive = actor.HealthController != null && actor.HealthController.IsAlive;
            Item weapon = actor.HandsController?.Item;
            // No weapon bones are counted here, since weapon data goes to the separate weapon
            // stream. The main-player argument is true for every actor passed in.
            var snapshot = new DemoActorState(0, animator != null ? animator.layerCount : 0, animationRig != null ? animationRig.Bones.Count : 0, true, animationRig?.Parameters?.Length ?? 0)
            {
                Id = id,
                Position = actor.Transform.position,
                Rotation = actor.PlayerBody != null ? actor.PlayerBody.transform.rotation : actor.Transform.rotation,
                Alive = alive,
                WeaponItemId = weapon?.Id ?? string.Empty,
                WeaponTemplate = GetRecordedWeaponTemplateId(weapon),
                FullBodyPose = true,
                Velocity = actor.Velocity,
                PoseLevel = actor.PoseLevel,
                Speed = actor.Speed
            };
            if (animator != null)
            {
                // Same layer rule as the world stream: the next state is recorded during a
                // transition, and layers that throw are skipped.
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    try
                    {
                        AnimatorStateInfoWrapper state = animator.IsInTransition(layer)
                            ? animator.GetNextAnimatorStateInfo(layer)
                            : animator.GetCurrentAnimatorStateInfo(layer);
                        snapshot.Animation.Add(new DemoAnimationLayerState
                        {
                            Layer = layer,
                            StateHash = state.fullPathHash,
                            NormalizedTime = state.normalizedTime,
                            Weight = animator.GetLayerWeight(layer),
                            HasWeight = true
                        });
                    }
                    catch
                    {
                    }
                }
                CaptureAnimatorParameters(animator, animationRig != null ? animationRig.Parameters : null, snapshot.AnimatorParameters);
            }
            if (animationRig?.Bones != null)
            {
                foreach (KeyValuePair<string, Transform> boneEntry in animationRig.Bones)
                {
                    Transform bone = boneEntry.Value;
                    if (bone == null)
                    {
                        continue;
                    }
                    // World pose is always stored, but flagged usable only for dead actors.
                    snapshot.Bones.Add(new DemoBonePose
                    {
                        Path = boneEntry.Key,
                        LocalPosition = bone.localPosition,
                        LocalRotation = bone.localRotation,
                        LocalScale = bone.localScale,
                        Active = bone.gameObject.activeSelf,
                        HasScale = true,
                        HasActiveState = true,
                        WorldPosition = bone.position,
                        WorldRotation = bone.rotation,
                        HasWorldPose = !alive
                    });
                }
            }
            CaptureFirstPersonHands(snapshot, animationRig);
            _project.PrimaryActorFrames.Add(new DemoPoseFrame { Time = time, Actor = snapshot });
            // Only body and hand transforms are counted, because this stream holds no weapon or
            // grip bones.
            _recordedPoseTransforms += snapshot.Bones.Count + snapshot.HandsBones.Count;
        }

        /// <summary>
        /// Runs the primary weapon capture, which reports its cost as stream 2. Failure handling
        /// matches `TryCapturePrimaryActorFrame`.
        /// </summary>
        private bool TryCapturePrimaryWeaponFrame(Player actor, float time)
        {
            long started = Stopwatch.GetTimestamp();
            try
            {
                CapturePrimaryWeaponFrame(actor, time);
                return true;
            }
            catch (Exception ex)
            {
                _lastValidationError = ex.GetType().Name + ": " + ex.Message;
                MELVERIOPlugin.Logger.LogError("SPTVFX primary weapon capture failed at " + time.ToString("0.000") + "s: " + ex);
                return false;
            }
            finally
            {
                TrackRecordingCaptureCost(started, 2);
            }
        }

        /// <summary>
        /// Appends one weapon pose frame with the camera state at that moment, using the same
        /// camera fallbacks as `CaptureFrame`. It does nothing when the actor or the stream list is
        /// null.
        /// </summary>
        private void CapturePrimaryWeaponFrame(Player actor, float time)
        {
            if (actor == null || _project?.PrimaryWeaponFrames == null)
            {
                return;
            }
            string id = actor.ProfileId ?? actor.GetInstanceID().ToString();
            Item item = actor.HandsController?.Item;
            Transform handsTransform = ResolveLiveWeaponTransform(actor);
            AnimationCaptureRig animationRig = GetOrCreateAnimationCaptureRig(id, actor);
            AnimationCaptureRig weaponRig = GetOrCreateWeaponCaptureRig(id, actor, handsTransform);
            var snapshot = new DemoActorState(weaponRig != null ? weaponRig.Bones.Count : 0, 0, 0, true, 0)
            {
                Id = id,
                Alive = actor.HealthController != null && actor.HealthController.IsAlive,
                WeaponItemId = item?.Id ?? string.Empty,
                WeaponTemplate = GetRecordedWeaponTemplateId(item)
            };
            // Weapon pose and local bone transforms need both a live hands transform and a held
            // item. Grip bones below are attempted either way.
            if (handsTransform != null && item != null)
            {
                snapshot.HasWeaponPose = true;
                snapshot.WeaponPosition = handsTransform.position;
                snapshot.WeaponRotation = handsTransform.rotation;
                Transform visualAnchor = weaponRig != null ? weaponRig.VisualAnchor : null;
                if (visualAnchor != null)
                {
                    snapshot.HasWeaponVisualAnchor = true;
                    snapshot.WeaponVisualAnchorPosition = visualAnchor.position;
                    snapshot.WeaponVisualAnchorRotation = visualAnchor.rotation;
                }
                if (weaponRig?.Bones != null)
                {
                    foreach (KeyValuePair<string, Transform> boneEntry in weaponRig.Bones)
                    {
                        Transform bone = boneEntry.Value;
                        if (bone == null)
                        {
                            continue;
                        }
                        snapshot.WeaponTransforms.Add(new DemoBonePose
                        {
                            Path = boneEntry.Key,
                            LocalPosition = bone.localPosition,
                            LocalRotation = bone.localRotation,
                            LocalScale = bone.localScale,
                            Active = bone.gameObject.activeSelf,
                            HasScale = true,
                            HasActiveState = true
                        });
                    }
                }
            }
            CaptureWeaponGripBones(snapshot, animationRig);
            var activeCamera = Camera.main;
            _project.PrimaryWeaponFrames.Add(new DemoPoseFrame
            {
                Time = time,
                Actor = snapshot,
                CameraPosition = activeCamera != null ? activeCamera.transform.position : Vector3.zero,
                CameraRotation = activeCamera != null ? activeCamera.transform.rotation : Quaternion.identity,
                CameraFov = activeCamera != null ? activeCamera.fieldOfView : 60.0f,
                CameraNearClipPlane = activeCamera != null ? activeCamera.nearClipPlane : 0.02f,
                CameraFarClipPlane = activeCamera != null ? activeCamera.farClipPlane : 1000.0f
            });
            _recordedPoseTransforms += snapshot.WeaponTransforms.Count + snapshot.WeaponGripBones.Count;
        }

        /// <summary>
        /// Adds the elapsed Stopwatch timestamp delta, in Stopwatch.Frequency units, to the overall
        /// totals and maximum. Per-stream totals are updated only for indices inside the samples
        /// array. The three per-stream arrays share that one bounds check.
        /// </summary>
        private void TrackRecordingCaptureCost(long started, int streamIndex)
        {
            long elapsed = Stopwatch.GetTimestamp() - started;
            _recordingCaptureTicks += elapsed;
            if (elapsed > _recordingCaptureMaxTicks)
            {
                _recordingCaptureMaxTicks = elapsed;
            }
            _recordingCaptureSamples++;
            if (streamIndex < 0 || streamIndex >= _recordingStreamSamples.Length)
            {
                return;
            }
            _recordingStreamTicks[streamIndex] += elapsed;
            if (elapsed > _recordingStreamMaxTicks[streamIndex])
            {
                _recordingStreamMaxTicks[streamIndex] = elapsed;
            }
            _recordingStreamSamples[streamIndex]++;
        }

        /// <summary>
        /// Returns true at the first renderer that is non-null and enabled. A null array or an
        /// all-disabled set gives false.
        /// </summary>
        private static bool AnyRendererVisible(Renderer[] renderers)
        {
            if (renderers == null)
            {
                return false;
            }
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null && renderers[index].enabled)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the cached rig while its Root is still live. Unity's null check treats destroyed
        /// transforms as null, so a destroyed skeleton causes rediscovery. A failed discovery
        /// returns null without caching, so later calls try again.
        /// </summary>
        private AnimationCaptureRig GetOrCreateAnimationCaptureRig(string actorId, Player actor)
        {
            AnimationCaptureRig existing;
            if (_recordingAnimationRigs.TryGetValue(actorId, out existing) && existing?.Root != null)
            {
                return existing;
            }

            // Discovery starts from the PlayerBody when present, otherwise from the player's own
            // GameObject.
            Transform start = actor?.PlayerBody != null ? actor.PlayerBody.transform : actor?.gameObject.transform;
            Transform skeletonRoot = FindCanonicalSkeletonRoot(start);
            if (skeletonRoot == null)
            {
                return null;
            }

            Animator animator = ResolveBodyAnimator(actor.gameObject, skeletonRoot);
            var rig = new AnimationCaptureRig
            {
                Animator = animator,
                AnimatorCommon = actor.BodyAnimatorCommon,
                Animators = actor.GetComponentsInChildren<Animator>(true),
                Parameters = CaptureAnimatorParameterLayout(actor.BodyAnimatorCommon),
                Renderers = actor.GetComponentsInChildren<Renderer>(true),
                Root = skeletonRoot
            };
            ConfigureActorAnimationCulling(rig.Animators);
            // Walks all descendants, including inactive ones, keeping the root and canonical
            // transforms under paths "$ROOT" or "$ROOT/<relative path>". The first transform with
            // a given path wins. The `Any` check is linear, so discovery cost grows with the
            // square of the bone count.
            foreach (Transform candidate in skeletonRoot.GetComponentsInChildren<Transform>(true))
            {
                if (candidate == null || (candidate != skeletonRoot && !IsCanonicalReplayTransform(candidate)))
                {
                    continue;
                }
                string path = candidate == skeletonRoot ? "$ROOT" : "$ROOT/" + RelativeTransformPath(skeletonRoot, candidate);
                if (string.IsNullOrEmpty(path) || rig.Bones.Any(value => value.Key == path))
                {
                    continue;
                }
                var entry = new KeyValuePair<string, Transform>(path, candidate);
                rig.Bones.Add(entry);
                // The upper-body list holds the same entries as `Bones`, not copies, which is why
                // state-only samples can use it directly.
                if (IsCinematicUpperBodyBone(path))
                {
                    rig.UpperBodyBones.Add(entry);
                }
            }
            CacheSupplementalActorBones(actor, rig);
            _recordingAnimationRigs[actorId] = rig;
            DemoLog("canonical transform capture rig discovered | actorId=" + actorId
                + " | root=" + skeletonRoot.name
                + " | animator=" + (animator == null ? "(none)" : animator.name)
                + " | animatorCommon=" + (rig.AnimatorCommon == null ? "(none)" : rig.AnimatorCommon.GetType().Name)
                + " | parameters=" + (rig.Parameters?.Length ?? 0)
                + " | transforms=" + rig.Bones.Count
                + " | alwaysCapturedUpperBody=" + rig.UpperBodyBones.Count);
            return rig;
        }

        /// <summary>
        /// Caches the first-person hand bones of the local player and the weapon grip bones
        /// found on the actor's skeleton root joint, sorted by hierarchy depth and path.
        /// </summary>
        private static void CacheSupplementalActorBones(Player actor, AnimationCaptureRig rig)
        {
            if (actor == null || rig == null)
            {
                return;
            }
            try
            {
                // Hands are collected only for the local player, and each block has its own try so
                // a failure in hands still lets grip bones be collected.
                Dictionary<string, Transform> firstPerson = actor.IsYourPlayer ? actor.PlayerBody?.SkeletonHands?.Bones : null;
                if (firstPerson != null)
                {
                    foreach (KeyValuePair<string, Transform> bone in firstPerson)
                    {
                        if (bone.Value != null && !string.IsNullOrEmpty(bone.Key))
                        {
                            rig.FirstPersonHandBones.Add(bone);
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                Dictionary<string, Transform> roots = actor.PlayerBody?.SkeletonRootJoint?.Bones;
                if (roots != null)
                {
                    foreach (KeyValuePair<string, Transform> bone in roots)
                    {
                        // Only non-null, named root-joint bones that pass the grip test are kept.
                        if (bone.Value != null && !string.IsNullOrEmpty(bone.Key)
                            && IsWeaponGripBone(bone.Key, bone.Value.name))
                        {
                            rig.WeaponGripBones.Add(bone);
                        }
                    }
                }
            }
            catch
            {
            }
            // Sorting by depth puts shallower paths first, so the lists have a fixed order that
            // does not depend on dictionary enumeration.
            rig.FirstPersonHandBones.Sort(CompareCaptureBoneHierarchy);
            rig.WeaponGripBones.Sort(CompareCaptureBoneHierarchy);
        }

        /// <summary>
        /// Orders paths by `PosePathDepth`, shallower first, and breaks ties by ordinal string
        /// comparison. In ordinal order "Hand" sorts before "arm" because uppercase code points are
        /// lower.
        /// </summary>
        private static int CompareCaptureBoneHierarchy(
            KeyValuePair<string, Transform> left,
            KeyValuePair<string, Transform> right)
        {
            int depth = PosePathDepth(left.Key).CompareTo(PosePathDepth(right.Key));
            return depth != 0 ? depth : string.CompareOrdinal(left.Key, right.Key);
        }

        /// <summary>
        /// Case-insensitive substring test on the whole path, excluding "$ROOT". A match in any
        /// segment counts, so "$ROOT/Base HumanSpine1" passes through "spine", and every descendant
        /// of a hand bone also passes.
        /// </summary>
        private static bool IsCinematicUpperBodyBone(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "$ROOT")
            {
                return false;
            }
            string lower = path.ToLowerInvariant();
            return lower.Contains("spine") || lower.Contains("ribcage")
                || lower.Contains("clavicle") || lower.Contains("collar")
                || lower.Contains("shoulder") || lower.Contains("upperarm")
                || lower.Contains("forearm") || lower.Contains("elbow")
                || lower.Contains("wrist") || lower.Contains("hand")
                || lower.Contains("weapon") || lower.Contains("twist");
        }

        /// <summary>
        /// Only animators with a controller are considered. The pick is ranked first by being on
        /// the skeleton root or an ancestor of it, then by being humanoid (an exception counts as
        /// not humanoid), then by the most descendant transforms. Ties keep the hierarchy order
        /// because LINQ ordering is stable.
        /// </summary>
        private static Animator ResolveBodyAnimator(GameObject actorRoot, Transform skeletonRoot)
        {
            if (actorRoot == null)
            {
                return null;
            }
            Animator[] animators = actorRoot.GetComponentsInChildren<Animator>(true)
                .Where(candidate => candidate != null && candidate.runtimeAnimatorController != null)
                .ToArray();
            if (animators.Length == 0)
            {
                return null;
            }
            return animators
                .OrderByDescending(candidate => skeletonRoot != null
                    && (candidate.transform == skeletonRoot || skeletonRoot.IsChildOf(candidate.transform)))
                .ThenByDescending(candidate => { try { return candidate.isHuman; } catch { return false; } })
                .ThenByDescending(candidate => candidate.GetComponentsInChildren<Transform>(true).Length)
                .FirstOrDefault();
        }
    }
}
