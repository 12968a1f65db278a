/*
 * Each replay tick poses the recorded world at the playhead. ApplyReplayWorldFrame finds the two
 * world frames around the playhead and, for the primary actor, the denser actor and weapon tracks.
 * It blends each replay actor's position, rotation, skeleton, animation state and weapon, then
 * steps doors and reactive props, then hands off to the BTR, grenade, pose-track and attachment
 * passes. The blends use a Hermite position curve, a Catmull-Rom vector spline and a SQUAD
 * rotation spline, and the two splines are limited to a set distance from the straight blend.
 * Renderer caching and a throttled bounds check disable visuals whose bounds are broken, and the
 * door and prop end-state lookups are cached per end frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.Ballistics;
using EFT.Counters;
using EFT.HealthSystem;
using EFT.InputSystem;
using EFT.Interactive;
using EFT.PostEffects;
using EFT.ScreenEffects;
using HarmonyLib;
using LowPolyAuroraSky;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EFT.Animations;
using RootMotion.FinalIK;
using EFT.Trainer.Features.Implementation;
using EFTHardSettings = EFT.UI.EFTHardSettings;
using UnityEngine;
using ArchetypeAnimationState = global::PlayerAnimatorController.eArchetypeAnimationState;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Called once per replay tick. The actor loop, doors, props and the trailing passes all
        /// read the same a, b and t, so they stay in step for a given playhead.
        /// </summary>
        private void ApplyReplayWorldFrame()
        {
            // Runs before the readiness check, so it also happens on ticks that return early.
            RestoreActorPoseBase();
            // With no ready world or no frames there is nothing to interpolate, so no actor, door
            // or prop is touched this tick.
            if (!_replayWorldReady || _project.Frames.Count == 0)
            {
                return;
            }

            // Gives the frames a and b that bracket _playhead and the blend fraction t between
            // them. Every door, prop and actor blend below that does not use a dense track uses
            // this t.
            FindWorldFrames(_playhead, out DemoWorldFrame a, out DemoWorldFrame b, out float t);
            // Caches lookups for the end frame b. _cachedReplayDoorsById and
            // _cachedReplayPropsById then hold b's states, which the door and prop loops below use
            // as end states.
            EnsureReplayFrameLookups(b);
            // The door and prop loops read a.DoorLookup and a.PropLookup, so the begin frame's
            // lookups are built here on first use.
            if (a != null && a.DoorLookup == null)
            {
                BuildFrameRuntimeLookups(a);
            }

            foreach (var entry in _replayActors)
            {
                // Either state can be null when the actor is missing from that frame; the null
                // cases are handled after the proxy check.
                DemoActorState beginActorState = FindActorState(a, entry.Key);
                DemoActorState endActorState = FindActorState(b, entry.Key);
                // The neighbour states start equal to the begin and end states. Without a dense
                // track the cubic rotation blend then has no outside neighbours to bend the curve.
                DemoActorState previousActorState = beginActorState;
                DemoActorState nextActorState = beginActorState;
                DemoActorState actorEndState = endActorState;
                DemoActorState actorNextState = endActorState;
                float actorAlpha = t;
                // The floor keeps the duration positive for the Hermite tangents; two frames with
                // equal times give 0.0001 rather than zero.
                float actorIntervalDuration = Mathf.Max(0.0001f, b.Time - a.Time);
                DemoActorState beginWeaponState = beginActorState;
                DemoActorState previousWeaponState = beginActorState;
                DemoActorState endWeaponState = endActorState;
                DemoActorState nextWeaponState = endActorState;
                float weaponAlpha = t;
                DemoPoseFrame previousWeaponFrame = null;
                DemoPoseFrame endWeaponFrame = null;
                DemoPoseFrame nextWeaponFrame = null;
                DemoPoseFrame beginWeaponFrame = null;
                // Only the primary actor uses the dense actor and weapon tracks; every other actor
                // is blended from the world frames alone.
                bool primaryActor = string.Equals(entry.Key, _project.PrimaryActorId, StringComparison.Ordinal);
                // Needs at least two dense frames. The dense track then replaces the begin, end
                // and neighbour states and the alpha. The cursor fields are passed by ref, so they
                // persist from one tick to the next.
                if (primaryActor && _project.PrimaryActorFrames.Count > 1)
                {
                    FindPoseFrames(_project.PrimaryActorFrames, _playhead, ref _primaryActorFrameCursorLower, ref _primaryActorFrameCursorTime, out DemoPoseFrame previousActorFrame, out DemoPoseFrame beginActorFrame, out DemoPoseFrame actorEndFrame, out DemoPoseFrame actorNextFrame, out actorAlpha);
                    // Each dense frame falls back to the world-frame state when the frame or its
                    // Actor is null.
                    previousActorState = previousActorFrame?.Actor ?? beginActorState;
                    beginActorState = beginActorFrame?.Actor ?? beginActorState;
                    actorEndState = actorEndFrame?.Actor ?? endActorState;
                    actorNextState = actorNextFrame?.Actor ?? actorEndState;
                    // The interval length comes from the dense frame times when they exist, so the
                    // Hermite tangents scale to the real sample spacing.
                    actorIntervalDuration = Mathf.Max(0.0001f, (actorEndFrame?.Time ?? b.Time) - (beginActorFrame?.Time ?? a.Time));
                }
                // The weapon track has its own alpha. Its four frames are kept because the
                // first-person branch below also reads their camera samples.
                if (primaryActor && _project.PrimaryWeaponFrames.Count > 1)
                {
                    FindPoseFrames(_project.PrimaryWeaponFrames, _playhead, ref _primaryWeaponFrameCursorLower, ref _primaryWeaponFrameCursorTime, out previousWeaponFrame, out beginWeaponFrame, out endWeaponFrame, out nextWeaponFrame, out weaponAlpha);
                    previousWeaponState = previousWeaponFrame?.Actor ?? beginWeaponState;
                    beginWeaponState = beginWeaponFrame?.Actor ?? beginWeaponState;
                    // Falls back to the world-frame end state, because endActorState is never
                    // replaced by the dense actor track.
                    endWeaponState = endWeaponFrame?.Actor ?? endActorState;
                    nextWeaponState = nextWeaponFrame?.Actor ?? endWeaponState;
                }

                ReplayActor replay = entry.Value;
                GameObject proxy = replay.Proxy;
                // Without a proxy the actor is skipped entirely, weapon included.
                if (proxy == null)
                {
                    continue;
                }
                // An actor absent at the begin sample but present at the end appears only once
                // alpha reaches 0.999, in effect at the end sample.
                if (beginActorState == null && actorEndState != null && actorAlpha >= 0.999f)
                {
                    beginActorState = actorEndState;
                }
                // An actor with no begin state is hidden rather than left at a stale pose.
                if (beginActorState == null)
                {
                    proxy.SetActive(false);
                    continue;
                }
                // With no end state, the actor blends from the begin state to itself, so it holds
                // its begin pose.
                if (actorEndState == null)
                {
                    actorEndState = beginActorState;
                }
                Vector3 position = InterpolateActorPosition(beginActorState, actorEndState, actorAlpha, actorIntervalDuration);
                // A missing neighbour falls back to the matching begin or end rotation.
                Quaternion rotation = InterpolateQuaternionCubic((Quaternion)(previousActorState?.Rotation ?? beginActorState.Rotation), (Quaternion)beginActorState.Rotation, (Quaternion)actorEndState.Rotation, (Quaternion)(actorNextState?.Rotation ?? actorEndState.Rotation), actorAlpha);
                // Is 1 when already dead at the begin sample and 0 when alive at both. When dying
                // inside the interval it eases in, for example alpha 0.25 gives SmoothStep 0.15625
                // and alpha 0.5 gives 0.5.
                float deathFallbackAlpha = !beginActorState.Alive ? 1f : !actorEndState.Alive ? Mathf.SmoothStep(0f, 1f, actorAlpha) : 0f;
                // Blending a skeleton needs bones on both the begin and end states.
                bool hasSkeletonPose = beginActorState.Bones != null && beginActorState.Bones.Count > 0
                    && actorEndState.Bones != null && actorEndState.Bones.Count > 0;
                // A recorded death pose means the end state is dead and at least one of its bones
                // has a world pose.
                bool deathPoseRecorded = !actorEndState.Alive
                    && actorEndState.Bones != null
                    && actorEndState.Bones.Any(value => value.HasWorldPose);
                // Marks the alive-to-dead interval that has a recorded dead pose to animate
                // toward.
                bool animateRecordedDeath = beginActorState.Alive && deathPoseRecorded;
                // Recorded bones are used only if HasUsableRecordedSkeleton accepts both bone
                // lists for this proxy.
                bool useSkeletonPose = (hasSkeletonPose || deathPoseRecorded)
                    && HasUsableRecordedSkeleton(replay, beginActorState.Bones, actorEndState.Bones);
                // Both states must be full-body poses. Then the bones alone drive the body, and
                // the animation-state and grip passes below are skipped.
                bool fullBodySkeletonPose = useSkeletonPose
                    && IsFullBodyPose(beginActorState)
                    && IsFullBodyPose(actorEndState);
                // The synthetic fall is used whenever the actor is dying or dead and either no
                // skeleton is used or HasUsableRecordedDeathPose rejects the recorded one.
                bool useDeathFallback = deathFallbackAlpha > 0f
                    && (!useSkeletonPose || !HasUsableRecordedDeathPose(entry.Key, replay));
                if (useDeathFallback)
                {
                    // Rolls the actor up to 88 degrees about its local z axis and drops it up to
                    // 0.42 units. At deathFallbackAlpha 0.5 that is 44 degrees and 0.21 units.
                    rotation *= Quaternion.Euler(0f, 0f, 88f * deathFallbackAlpha);
                    position += Vector3.down * (0.42f * deathFallbackAlpha);
                    // The flag stays on the actor, so each actor logs the fallback at most once.
                    if (!replay.DeathFallbackLogged)
                    {
                        replay.DeathFallbackLogged = true;
                        DemoWarn($"death pose fallback applied | actorId={entry.Key} | reason={(useSkeletonPose ? "recorded skeleton remained upright" : "no usable recorded skeleton")}");
                    }
                }

                // Re-shows a proxy that an earlier tick hid because it had no begin state.
                if (!proxy.activeSelf)
                {
                    proxy.SetActive(true);
                }
                // The root transform is placed before any bone pass, so the bone passes below work
                // from this tick's root position and rotation.
                proxy.transform.SetPositionAndRotation(position, rotation);
                // For a recorded death, the pose switches at the middle of the interval instead of
                // blending between the alive and dead skeletons.
                if (animateRecordedDeath && useSkeletonPose)
                {
                    if (actorAlpha < 0.5f)
                    {
                        // Only the begin state is checked here, because this half shows the begin
                        // pose alone.
                        bool fullBodyProxyPose = IsFullBodyPose(beginActorState);
                        if (!fullBodyProxyPose)
                        {
                            // Begin passed twice with alpha 0 holds the last alive animation
                            // state.
                            ApplyRecordedAnimationState(replay, beginActorState, beginActorState, 0f);
                        }
                        // Keep the proxy at its last alive pose until the
                        // second half of the interval reaches the dead pose.
                        ApplyRecordedBonePose(
                            replay,
                            beginActorState,
                            beginActorState,
                            0f,
                            null,
                            null);
                        // The grip is held on the alive pose as well, unless the begin pose is
                        // full-body.
                        if (!fullBodyProxyPose)
                        {
                            ApplyRecordedWeaponGripPose(replay, beginActorState, beginActorState, 0f);
                        }
                    }
                    else
                    {
                        // End passed twice with alpha 1 and no neighbours snaps the proxy to the
                        // recorded dead skeleton.
                        ApplyRecordedBonePose(
                            replay,
                            actorEndState,
                            actorEndState,
                            1f,
                            null,
                            null);
                    }
                }
                else
                {
                    // The animation state is skipped for full-body skeleton poses and when the
                    // actor is dead at both samples.
                    if (!fullBodySkeletonPose
                        && (beginActorState.Alive || actorEndState.Alive))
                    {
                        ApplyRecordedAnimationState(replay, beginActorState, actorEndState, actorAlpha);
                    }
                    if (useSkeletonPose)
                    {
                        // The neighbour states are passed along with begin and end, so the bone
                        // pass can use them.
                        ApplyRecordedBonePose(replay, beginActorState, actorEndState, actorAlpha, previousActorState, actorNextState);
                    }
                    if (!fullBodySkeletonPose)
                    {
                        ApplyRecordedWeaponGripPose(replay, beginActorState, actorEndState, actorAlpha);
                    }
                }
                // The hands pose is only written for the point-of-view actor while the viewer is
                // using the recorded camera.
                if (ReferenceEquals(replay, _povReplayActor) && _viewerMode == DemoViewerMode.RecordedCamera)
                {
                    ApplyRecordedHandsPose(replay, beginActorState, actorEndState, actorAlpha);
                }

                // The shown weapon comes from the begin or end weapon state, chosen using
                // weaponAlpha; its key and template below come from that choice.
                DemoActorState replayWeaponState = SelectReplayWeaponState(beginWeaponState, endWeaponState, weaponAlpha);
                // A null template becomes an empty string.
                string weaponTemplate = replayWeaponState.WeaponTemplate ?? string.Empty;
                string weaponKey = GetWeaponStateKey(replayWeaponState);
                // A neighbour with a different weapon key is replaced by the begin state.
                // Otherwise the spline would bend toward the pose of a different weapon.
                DemoActorState replayPreviousWeaponState = previousWeaponState != null
                    && string.Equals(GetWeaponStateKey(previousWeaponState), weaponKey, StringComparison.Ordinal)
                    ? previousWeaponState
                    : beginWeaponState;
                // The next neighbour follows the same rule, falling back to the end state.
                DemoActorState replayNextWeaponState = nextWeaponState != null
                    && string.Equals(GetWeaponStateKey(nextWeaponState), weaponKey, StringComparison.Ordinal)
                    ? nextWeaponState
                    : endWeaponState;

                // On a key change every cached weapon object is hidden first, so only the newly
                // selected one can be shown.
                if (!string.Equals(replay.ActiveWeaponKey, weaponKey, StringComparison.Ordinal))
                {
                    foreach (GameObject weaponObject in replay.Weapons.Values)
                    {
                        if (weaponObject != null)
                        {
                            weaponObject.SetActive(false);
                        }
                    }
                    // When the key has no cached weapon, TryGetValue leaves replay.Weapon null and
                    // no weapon is drawn.
                    replay.Weapons.TryGetValue(weaponKey, out replay.Weapon);
                    replay.ActiveWeaponKey = weaponKey;
                    if (ReferenceEquals(replay, _povReplayActor))
                    {
                        // The ghost optic sight is cleared when the point-of-view actor switches
                        // weapon.
                        _replayGhostOpticSight = null;
                    }
                }
                if (replay.Weapon != null)
                {
                    // The weapon is shown only when the chosen state has a weapon pose and a
                    // non-empty key.
                    bool shouldShow = replayWeaponState.HasWeaponPose && !string.IsNullOrEmpty(weaponKey);
                    if (replay.Weapon.activeSelf != shouldShow)
                    {
                        replay.Weapon.SetActive(shouldShow);
                    }
                    if (shouldShow)
                    {
                        bool firstPerson = ReferenceEquals(replay, _povReplayActor)
                            && _viewerMode == DemoViewerMode.RecordedCamera;
                        bool interpolateWeapon = CanInterpolateWeaponPose(
                            beginWeaponState,
                            endWeaponState,
                            weaponKey);
                        // Dense camera samples are used only for the primary actor when the begin
                        // and end weapon frames both have a positive camera FOV.
                        bool useDenseWeaponCamera = primaryActor
                            && beginWeaponFrame != null
                            && beginWeaponFrame.CameraFov > 0f
                            && (endWeaponFrame?.CameraFov ?? 0f) > 0f;
                        // && binds tighter than ||, so the world-frame camera counts only when a
                        // and b both have a positive FOV.
                        bool hasCameraPose = useDenseWeaponCamera
                            || a.CameraFov > 0f && b.CameraFov > 0f;
                        Vector3 mountedLocalPosition;
                        Quaternion mountedLocalRotation;
                        bool interpolateAnimation;
                        // In first person, the weapon's offset from the camera is blended and then
                        // placed on the blended camera. The weapon follows the recorded camera
                        // instead of drifting apart from it between samples.
                        if (firstPerson && interpolateWeapon && hasCameraPose)
                        {
                            Vector3 beginCameraPosition = useDenseWeaponCamera
                                ? (Vector3)beginWeaponFrame.CameraPosition
                                : (Vector3)a.CameraPosition;
                            Vector3 endCameraPosition = useDenseWeaponCamera
                                ? (Vector3)endWeaponFrame.CameraPosition
                                : (Vector3)b.CameraPosition;
                            Quaternion beginCameraRotation = useDenseWeaponCamera
                                ? (Quaternion)beginWeaponFrame.CameraRotation
                                : (Quaternion)a.CameraRotation;
                            Quaternion endCameraRotation = useDenseWeaponCamera
                                ? (Quaternion)endWeaponFrame.CameraRotation
                                : (Quaternion)b.CameraRotation;
                            // Dense camera samples use the weapon track's alpha; world-frame
                            // camera samples use the world-frame t.
                            float weaponCameraAlpha = useDenseWeaponCamera ? weaponAlpha : t;
                            // World-space weapon samples are carried by the
                            // interpolated recorded camera motion.
                            Vector3 beginCameraLocalPosition = Quaternion.Inverse(beginCameraRotation)
                                * ((Vector3)beginWeaponState.WeaponPosition - beginCameraPosition);
                            // Moves the weapon into camera space. For example, a camera at
                            // (0,1.6,0) with no rotation and a weapon at (0.2,1.4,0.5) gives a
                            // local offset of (0.2,-0.2,0.5).
                            Vector3 endCameraLocalPosition = Quaternion.Inverse(endCameraRotation)
                                * ((Vector3)endWeaponState.WeaponPosition - endCameraPosition);
                            // The rotation is made relative to the camera in the same way, by
                            // multiplying with the inverse camera rotation.
                            Quaternion beginCameraLocalRotation = Quaternion.Inverse(beginCameraRotation)
                                * (Quaternion)beginWeaponState.WeaponRotation;
                            Quaternion endCameraLocalRotation = Quaternion.Inverse(endCameraRotation)
                                * (Quaternion)endWeaponState.WeaponRotation;
                            // Dense camera positions follow a spline whose missing neighbours fall
                            // back to the begin or end frame. World-frame cameras are blended
                            // linearly.
                            Vector3 cameraPosition = useDenseWeaponCamera
                                ? InterpolateVectorCubic(
                                    previousWeaponFrame != null
                                        ? (Vector3)previousWeaponFrame.CameraPosition
                                        : (Vector3)beginWeaponFrame.CameraPosition,
                                    (Vector3)beginWeaponFrame.CameraPosition,
                                    (Vector3)endWeaponFrame.CameraPosition,
                                    nextWeaponFrame != null
                                        ? (Vector3)nextWeaponFrame.CameraPosition
                                        : (Vector3)endWeaponFrame.CameraPosition,
                                    weaponAlpha)
                                : Vector3.Lerp((Vector3)a.CameraPosition, (Vector3)b.CameraPosition, weaponCameraAlpha);
                            // The camera rotation follows the same rule, a cubic blend over dense
                            // frames and Slerp over world frames.
                            Quaternion cameraRotation = useDenseWeaponCamera
                                ? InterpolateQuaternionCubic(
                                    previousWeaponFrame != null
                                        ? (Quaternion)previousWeaponFrame.CameraRotation
                                        : (Quaternion)beginWeaponFrame.CameraRotation,
                                    (Quaternion)beginWeaponFrame.CameraRotation,
                                    (Quaternion)endWeaponFrame.CameraRotation,
                                    nextWeaponFrame != null
                                        ? (Quaternion)nextWeaponFrame.CameraRotation
                                        : (Quaternion)endWeaponFrame.CameraRotation,
                                    weaponAlpha)
                                : Quaternion.Slerp(
                                    (Quaternion)a.CameraRotation,
                                    (Quaternion)b.CameraRotation,
                                    weaponCameraAlpha);
                            // Composing the blended camera pose with the blended offset gives a
                            // world pose, which SetPositionAndRotation below writes when the
                            // weapon is not hand-mounted.
                            mountedLocalPosition = cameraPosition
                                + cameraRotation * Vector3.Lerp(
                                    beginCameraLocalPosition,
                                    endCameraLocalPosition,
                                    weaponAlpha);
                            mountedLocalRotation = cameraRotation * Quaternion.Slerp(
                                beginCameraLocalRotation,
                                endCameraLocalRotation,
                                weaponAlpha);
                        }
                        else
                        {
                            // Outside first person, the weapon's recorded world pose is splined
                            // using same-key neighbours. When CanInterpolateWeaponPose refuses,
                            // the chosen state's pose is used as is.
                            mountedLocalPosition = interpolateWeapon
                                ? InterpolateVectorCubic(
                                    replayPreviousWeaponState != null
                                        ? (Vector3)replayPreviousWeaponState.WeaponPosition
                                        : (Vector3)beginWeaponState.WeaponPosition,
                                    (Vector3)beginWeaponState.WeaponPosition,
                                    (Vector3)endWeaponState.WeaponPosition,
                                    replayNextWeaponState != null
                                        ? (Vector3)replayNextWeaponState.WeaponPosition
                                        : (Vector3)endWeaponState.WeaponPosition,
                                    weaponAlpha)
                                : (Vector3)replayWeaponState.WeaponPosition;
                            // The rotation follows the same rule as the position, using the same
                            // neighbours and alpha.
                            mountedLocalRotation = interpolateWeapon
                                ? InterpolateQuaternionCubic(
                                    replayPreviousWeaponState != null
                                        ? (Quaternion)replayPreviousWeaponState.WeaponRotation
                                        : (Quaternion)beginWeaponState.WeaponRotation,
                                    (Quaternion)beginWeaponState.WeaponRotation,
                                    (Quaternion)endWeaponState.WeaponRotation,
                                    replayNextWeaponState != null
                                        ? (Quaternion)replayNextWeaponState.WeaponRotation
                                        : (Quaternion)endWeaponState.WeaponRotation,
                                    weaponAlpha)
                                : (Quaternion)replayWeaponState.WeaponRotation;
                        }
                        // The hand mount is only tried in third person; the first-person pose
                        // always comes from the camera composition above.
                        bool mountedToPlayerHand = !firstPerson
                            && TryAttachThirdPersonWeaponToMount(
                                replay,
                                beginWeaponState,
                                endWeaponState,
                                weaponAlpha);
                        // The computed pose is written only when the hand mount was not used.
                        if (!mountedToPlayerHand)
                        {
                            replay.Weapon.transform.SetPositionAndRotation(mountedLocalPosition, mountedLocalRotation);
                        }
                        bool weaponAnimationInterpolated = interpolateWeapon;
                        // Runs after the weapon root is placed, with the same neighbours and alpha
                        // used above.
                        ApplyRecordedWeaponPose(
                            replay,
                            weaponKey,
                            weaponTemplate,
                            beginWeaponState,
                            endWeaponState,
                            weaponAlpha,
                            firstPerson,
                            weaponAnimationInterpolated,
                            replayPreviousWeaponState,
                            replayNextWeaponState);
                        if (!firstPerson)
                        {
                            // Only the point-of-view actor's third-person weapon takes the
                            // configured scale, clamped to 0.1–4; every other actor's weapon uses
                            // scale 1.
                            float visualScale = ReferenceEquals(replay, _povReplayActor)
                                ? Mathf.Clamp(MELVERIOPlugin.DemoThirdPersonWeaponScale.Value, 0.1f, 4f)
                                : 1f;
                            Vector3 requiredScale = Vector3.one * visualScale;
                            // The scale is written only when it differs by a squared distance over
                            // 1e-7, so unchanged ticks write nothing.
                            if ((replay.Weapon.transform.localScale - requiredScale).sqrMagnitude > 1e-7f)
                            {
                                replay.Weapon.transform.localScale = requiredScale;
                            }
                        }
                        // Anchor alignment applies only to third-person weapons placed by the
                        // computed pose above.
                        if (!mountedToPlayerHand && !firstPerson)
                        {
                            AlignRecordedWeaponVisualAnchor(
                                replay,
                                weaponKey,
                                beginWeaponState,
                                endWeaponState,
                                weaponAlpha);
                        }
                    }
                }
            }

            if (a.DoorLookup != null)
            {
                foreach (var entry in _replayDoors)
                {
                    // A door without a begin state keeps whatever state and angle it already has.
                    if (!a.DoorLookup.TryGetValue(entry.Key, out DemoDoorState beginDoorState)
                        || beginDoorState == null)
                    {
                        continue;
                    }
                    Door door = entry.Value;
                    if (door == null)
                    {
                        continue;
                    }
                    try
                    {
                        // The end state comes from frame b's cached lookup. A door missing from b
                        // keeps its begin state, so its angle stays constant.
                        if (!_cachedReplayDoorsById.TryGetValue(entry.Key, out DemoDoorState endDoorState))
                        {
                            endDoorState = beginDoorState;
                        }
                        // The discrete open or closed state switches halfway through the interval
                        // while the angle below blends smoothly.
                        var targetState = (EDoorState)(t < 0.5f ? beginDoorState.State : endDoorState.State);
                        // The state is assigned only when it changes.
                        if (door.DoorState != targetState)
                        {
                            door.DoorState = targetState;
                        }
                        // The angle blends with the world-frame t; for example 0 to 90 degrees at
                        // t 0.25 gives 22.5.
                        door.CurrentAngle = Mathf.Lerp(beginDoorState.Angle, endDoorState.Angle, t);
                    }
                    catch (Exception ex)
                    {
                        // HashSet.Add returns false for an id already in the set, so each failing
                        // door warns once.
                        if (_doorReplayWarnings.Add(entry.Key))
                        {
                            DemoWarn($"door replay failed | id={entry.Key} | {ex.Message}");
                        }
                    }
                }
            }

            // Frames without prop state leave the spawned props untouched.
            if (a.PropLookup != null)
            {
                foreach (var entry in _replayReactiveProps)
                {
                    // A prop absent from the begin frame keeps its current transform and
                    // visibility.
                    if (!a.PropLookup.TryGetValue(entry.Key, out DemoWorldPropState beginProp)
                        || beginProp == null)
                    {
                        continue;
                    }
                    ReactiveWorldProp reactive = entry.Value;
                    // Entries whose wrapper or object is null are skipped.
                    if (reactive?.Object == null)
                    {
                        continue;
                    }
                    // A prop missing from frame b uses its begin state, so it holds still.
                    if (!_cachedReplayPropsById.TryGetValue(entry.Key, out DemoWorldPropState endProp))
                    {
                        endProp = beginProp;
                    }
                    // Existence, activity and visibility switch halfway through the interval, like
                    // the door state.
                    DemoWorldPropState targetProp = t < 0.5f ? beginProp : endProp;
                    bool targetActive = targetProp.Exists && targetProp.Active;
                    if (reactive.Object.activeSelf != targetActive)
                    {
                        reactive.Object.SetActive(targetActive);
                    }
                    if (targetProp.Exists && targetProp.Active)
                    {
                        // The position blends between the begin and end samples whichever of the
                        // two is the target state.
                        Vector3 targetPosition = Vector3.Lerp(
                            (Vector3)beginProp.Position,
                            (Vector3)endProp.Position,
                            t);
                        Quaternion targetRotation = Quaternion.Slerp(
                            (Quaternion)beginProp.Rotation,
                            (Quaternion)endProp.Rotation,
                            t);
                        // The transform is written only when the prop has moved more than 0.001
                        // units or turned more than 0.01 degrees.
                        if ((reactive.Object.transform.position - targetPosition).sqrMagnitude > 0.000001f
                            || Quaternion.Angle(reactive.Object.transform.rotation, targetRotation) > 0.01f)
                        {
                            reactive.Object.transform.SetPositionAndRotation(targetPosition, targetRotation);
                        }
                        // Visibility toggles the renderers and leaves the object active.
                        if (reactive.Renderers != null)
                        {
                            foreach (Renderer renderer in reactive.Renderers)
                            {
                                if (renderer != null && renderer.enabled != targetProp.Visible)
                                {
                                    renderer.enabled = targetProp.Visible;
                                }
                            }
                        }
                    }
                }
            }
            // These passes run after actors, doors and props are placed. The renderer check runs
            // last, so it measures this tick's final transforms.
            ApplyReplayBtr(a, b, t);
            ApplyReplayGrenades(_playhead);
            ApplyActorPoseTracks();
            CaptureActorAttachments();
            ApplyActorAttachments();
            SuppressPathologicalReplayRenderers();
        }


        /// <summary>
        /// Collects body and weapon renderers, inactive children included. A null proxy or weapon
        /// object gets an empty array, so later loops need no null check.
        /// </summary>
        private static void CacheReplayRenderers(ReplayActor replay)
        {
            if (replay == null)
            {
                return;
            }
            replay.BodyRenderers = replay.Proxy != null
                ? replay.Proxy.GetComponentsInChildren<Renderer>(true)
                : Array.Empty<Renderer>();
            // The weapon renderer map is cleared before the rebuild, so keys removed from
            // replay.Weapons drop out.
            replay.WeaponRenderers.Clear();
            foreach (var entry in replay.Weapons)
            {
                replay.WeaponRenderers[entry.Key] = entry.Value != null
                    ? entry.Value.GetComponentsInChildren<Renderer>(true)
                    : Array.Empty<Renderer>();
            }

            // Object-mode motion vectors with skinned motion vectors are turned on for every
            // skinned body and weapon renderer.
            foreach (SkinnedMeshRenderer skinned in replay.BodyRenderers.OfType<SkinnedMeshRenderer>())
            {
                skinned.skinnedMotionVectors = true;
                skinned.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
            }
            foreach (Renderer[] renderers in replay.WeaponRenderers.Values)
            {
                foreach (SkinnedMeshRenderer skinned in renderers.OfType<SkinnedMeshRenderer>())
                {
                    skinned.skinnedMotionVectors = true;
                    skinned.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                }
            }
        }

        private void SuppressPathologicalReplayRenderers()
        {
            // Throttled to one pass every 0.1 s of unscaled time, so the check keeps its rate when
            // time is scaled.
            if (Time.unscaledTime < _nextReplayRendererSanityCheck)
            {
                return;
            }
            _nextReplayRendererSanityCheck = Time.unscaledTime + 0.1f;

            // Renderers with invalid or oversized bounds are disabled.
            foreach (ReplayActor replay in _replayActors.Values)
            {
                if (replay == null)
                {
                    continue;
                }
                // The body is measured against the proxy root. Each weapon is measured against its
                // own object, whose root is null when the key is missing, and then the set is
                // skipped.
                CheckReplayRendererSet(replay, replay.Proxy?.transform, replay.BodyRenderers, "body");
                foreach (KeyValuePair<string, Renderer[]> weapon in replay.WeaponRenderers)
                {
                    replay.Weapons.TryGetValue(weapon.Key, out GameObject root);
                    CheckReplayRendererSet(replay, root?.transform, weapon.Value, "weapon " + weapon.Key);
                }
            }
        }

        /// <summary>
        /// Disables every enabled renderer in the set whose bounds are non-finite, larger than 6
        /// units on any axis, or centred more than 10 units from the root.
        /// </summary>
        private void CheckReplayRendererSet(ReplayActor replay, Transform visualRoot, Renderer[] renderers, string category)
        {
            // Nothing is checked under a missing or inactive root.
            if (visualRoot == null || renderers == null || !visualRoot.gameObject.activeInHierarchy)
            {
                return;
            }
            Vector3 rootPosition = visualRoot.position;
            foreach (Renderer renderer in renderers)
            {
                // Renderers already in _suppressedInvalidReplayRenderers are skipped. Nothing in
                // this code removes them from that set, so a suppressed renderer stays off.
                if (renderer == null || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy
                    || _suppressedInvalidReplayRenderers.Contains(renderer))
                {
                    continue;
                }
                Bounds bounds;
                // A renderer whose bounds throw is skipped for this pass only.
                try { bounds = renderer.bounds; } catch { continue; }
                Vector3 size = bounds.size;
                Vector3 center = bounds.center;
                bool finite = IsFiniteVector(size) && IsFiniteVector(center);
                // The extent is the largest absolute axis size of the bounds.
                float extent = Mathf.Max(Mathf.Abs(size.x), Mathf.Max(Mathf.Abs(size.y), Mathf.Abs(size.z)));
                // Non-finite bounds count as infinitely far, so they always fail the check.
                float distance = finite ? Vector3.Distance(center, rootPosition) : float.PositiveInfinity;
                // For example, bounds of size (0.5,1.8,0.4) centred 1 unit from the root pass,
                // while a 7-unit-wide bound or a centre 12 units away is disabled.
                if (finite && extent <= 6f && distance <= 10f)
                {
                    continue;
                }
                renderer.enabled = false;
                _suppressedInvalidReplayRenderers.Add(renderer);
                DemoWarn("pathological replay renderer suppressed | actorId=" + replay.RecordedId +
                         " | category=" + category + " | renderer=" + renderer.name +
                         " | size=" + size.ToString("F3") + " | centerDistance=" + distance.ToString("F3"));
            }
        }

        /// <summary>
        /// Each component must be neither NaN nor infinite.
        /// </summary>
        private static bool IsFiniteVector(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
                   !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Moves along the straight segment between the two positions and only eases the timing
        /// along it, with Hermite tangents taken from the recorded velocities. The result stays on
        /// that segment.
        /// </summary>
        private static Vector3 InterpolateActorPosition(
            DemoActorState from,
            DemoActorState to,
            float t,
            float sampleDuration)
        {
            Vector3 begin = (Vector3)from.Position;
            Vector3 end = (Vector3)to.Position;
            t = Mathf.Clamp01(t);
            // Identical states or a near-zero interval leave no tangents to use, so the position
            // falls back to a straight blend.
            if (ReferenceEquals(from, to) || sampleDuration <= 0.0001f)
            {
                return Vector3.Lerp(begin, end, t);
            }
            // No movement between the samples.
            Vector3 displacement = end - begin;
            float distanceSqr = displacement.sqrMagnitude;
            // A squared distance under 1e-8, or under 0.0001 units, counts as standing still.
            if (distanceSqr < 0.00000001f)
            {
                return begin;
            }
            // A non-finite velocity falls back to a straight blend.
            if (!IsFiniteVector((Vector3)from.Velocity) || !IsFiniteVector((Vector3)to.Velocity))
            {
                return Vector3.Lerp(begin, end, t);
            }
            // Hermite tangents use sample velocity relative to this interval's
            // chord, clamped so the combined tangent magnitude stays bounded.
            float fromScale = Mathf.Clamp(
                Vector3.Dot((Vector3)from.Velocity, displacement) * sampleDuration / distanceSqr,
                0f,
                3f);
            // The scale is velocity projected on the chord times duration over squared length. For
            // example, 2 m/s along a 1 m chord over 0.5 s gives 1, which means linear timing;
            // backward velocity clamps to 0.
            float toScale = Mathf.Clamp(
                Vector3.Dot((Vector3)to.Velocity, displacement) * sampleDuration / distanceSqr,
                0f,
                3f);
            // If both scales are 3, the magnitude is about 4.24, and scaling by 3/4.24 brings each
            // down to about 2.12.
            float tangentMagnitude = Mathf.Sqrt((fromScale * fromScale) + (toScale * toScale));
            if (tangentMagnitude > 3f)
            {
                float projection = 3f / tangentMagnitude;
                fromScale *= projection;
                toScale *= projection;
            }
            // With both scales 1 the curve reduces to t; with both 0 it is the smoothstep ease.
            float tSquared = t * t;
            float tCubed = tSquared * t;
            float smoothedT = (-2f * tCubed) + (3f * tSquared)
                + ((tCubed - (2f * tSquared) + t) * fromScale)
                + ((tCubed - tSquared) * toScale);
            // The clamp keeps the result between the two samples even when the tangents would
            // overshoot.
            return begin + (displacement * Mathf.Clamp01(smoothedT));
        }

        /// <summary>
        /// Evaluates a uniform Catmull-Rom spline and limits how far it may stray from the straight
        /// blend.
        /// </summary>
        private static Vector3 InterpolateVectorCubic(
            Vector3 previous,
            Vector3 from,
            Vector3 to,
            Vector3 next,
            float t)
        {
            t = Mathf.Clamp01(t);
            float tSquared = t * t;
            float tCubed = tSquared * t;
            Vector3 spline = 0.5f * (
                (2f * from)
                + ((-previous + to) * t)
                + (((2f * previous) - (5f * from) + (4f * to) - next) * tSquared)
                + ((-previous + (3f * from) - (3f * to) + next) * tCubed));
            Vector3 linear = Vector3.Lerp(from, to, t);
            // The limit is half the segment length, with a floor of 0.002. A 1-unit segment may
            // stray up to 0.5 units.
            float maximumDeviation = Mathf.Max(0.002f, Vector3.Distance(from, to) * 0.5f);
            Vector3 deviation = spline - linear;
            // When the spline strays too far, the straight point is pushed along the same
            // direction to exactly the limit.
            return deviation.sqrMagnitude > maximumDeviation * maximumDeviation
                ? linear + deviation.normalized * maximumDeviation
                : spline;
        }

        /// <summary>
        /// Blends with SQUAD through the neighbour rotations, then limits how far the result may
        /// turn away from plain Slerp.
        /// </summary>
        private static Quaternion InterpolateQuaternionCubic(
            Quaternion previous,
            Quaternion from,
            Quaternion to,
            Quaternion next,
            float t)
        {
            t = Mathf.Clamp01(t);
            // Each rotation is aligned with the one before it, so the logs below take the short
            // way round.
            previous = MatchQuaternionHemisphere(previous, from);
            to = MatchQuaternionHemisphere(to, from);
            next = MatchQuaternionHemisphere(next, to);

            // SQUAD control points.
            Quaternion inFrom = Quaternion.Inverse(from);
            // Control points use the SQUAD rule: the key rotation times exp of minus a quarter of
            // the summed logs toward its neighbours.
            Quaternion incoming = Quaternion.Normalize(
                from * QuaternionExp(-0.25f * (QuaternionLog(inFrom * previous)
                    + QuaternionLog(inFrom * to))));
            Quaternion inTo = Quaternion.Inverse(to);
            Quaternion outgoing = Quaternion.Normalize(
                to * QuaternionExp(-0.25f * (QuaternionLog(inTo * from)
                    + QuaternionLog(inTo * next))));

            Quaternion linear = Quaternion.SlerpUnclamped(from, to, t);
            Quaternion spline = Quaternion.SlerpUnclamped(incoming, outgoing, t);
            // The weight 2t(1−t) is 0 at both ends and 0.5 at the midpoint, so the curve passes
            // through from and to.
            Quaternion resolved = Quaternion.Normalize(Quaternion.SlerpUnclamped(linear, spline, 2f * t * (1f - t)));

            // The allowed deviation is half the from–to angle, with a floor of 0.5 degrees; 40
            // degrees apart allows 20.
            float allowedTurn = Mathf.Max(0.5f, Quaternion.Angle(from, to) * 0.5f);
            float actualTurn = Quaternion.Angle(linear, resolved);
            // Slerping by allowed/actual from the straight result pulls an oversized turn back to
            // the limit.
            return actualTurn > allowedTurn
                ? Quaternion.SlerpUnclamped(linear, resolved, allowedTurn / Mathf.Max(0.0001f, actualTurn))
                : resolved;
        }

        /// <summary>
        /// q and −q are the same rotation. The sign is flipped when the dot product is negative, so
        /// the two rotations lie in the same hemisphere.
        /// </summary>
        private static Quaternion MatchQuaternionHemisphere(Quaternion value, Quaternion reference)
        {
            return Quaternion.Dot(value, reference) < 0f
                ? new Quaternion(-value.x, -value.y, -value.z, -value.w)
                : value;
        }

        /// <summary>
        /// Returns the rotation axis scaled by the half angle. Near the identity the sine is close
        /// to zero, so the raw vector part is used as a small-angle approximation.
        /// </summary>
        private static Vector3 QuaternionLog(Quaternion value)
        {
            value = Quaternion.Normalize(value);
            float halfAngle = Mathf.Acos(Mathf.Clamp(value.w, -1f, 1f));
            float sin = Mathf.Sin(halfAngle);
            if (Mathf.Abs(sin) < 0.00001f)
            {
                return new Vector3(value.x, value.y, value.z);
            }
            float scale = halfAngle / sin;
            return new Vector3(value.x * scale, value.y * scale, value.z * scale);
        }

        /// <summary>
        /// Is the inverse of QuaternionLog: a vector of length θ becomes (axis·sin θ, cos θ). Very
        /// small inputs return a normalised first-order approximation.
        /// </summary>
        private static Quaternion QuaternionExp(Vector3 value)
        {
            float angle = value.magnitude;
            if (angle < 0.00001f)
            {
                return Quaternion.Normalize(new Quaternion(value.x, value.y, value.z, 1f));
            }
            float scale = Mathf.Sin(angle) / angle;
            return new Quaternion(
                value.x * scale,
                value.y * scale,
                value.z * scale,
                Mathf.Cos(angle));
        }

        /// <summary>
        /// Compares by reference, so lookups are rebuilt only when the end frame object changes.
        /// </summary>
        private void EnsureReplayFrameLookups(DemoWorldFrame frame)
        {
            if (ReferenceEquals(_cachedReplayLookupFrame, frame))
            {
                return;
            }
            _cachedReplayLookupFrame = frame;
            // In sparse-world projects, a frame missing either lookup triggers a project-wide
            // build; otherwise only this frame's lookups are built.
            if (_project != null
                && _project.SparseWorldState
                && (frame?.DoorLookup == null || frame.PropLookup == null))
            {
                // Sparse frames build the project-wide lookups once per
                // frame transition.
                BuildProjectRuntimeLookups(_project);
            }
            else
            {
                BuildFrameRuntimeLookups(frame);
            }
            // A null frame, or a frame whose lookups are still null, leaves empty dictionaries, so
            // the door and prop loops fall back to begin states.
            _cachedReplayDoorsById = frame?.DoorLookup ?? new Dictionary<string, DemoDoorState>();
            _cachedReplayPropsById = frame?.PropLookup ?? new Dictionary<string, DemoWorldPropState>();
        }
    }
}
