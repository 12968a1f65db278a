/*
 * Samples the camera-rig timeline at a playhead time into one rig state and drives the camera from
 * it, alongside a bone-attached camera and Catmull-Rom helpers for dolly paths. For each channel,
 * TryGetCameraRigChannelKeys finds the keys on either side of the time whose channel mask includes
 * it, plus an eased fraction between them; float channels interpolate, while booleans and targets
 * switch halfway. Unsaved draft channels are then laid over the keyed result. ApplyCameraRig
 * resolves target poses, moves and aims the camera with exponential damping and sends a focus
 * distance to SPTVFXPrismFxController. The bone camera keeps its offset in the bone's local space
 * and re-anchors after right-mouse free flight; both cameras carry smoothing state across frames
 * in _cameraRig* and _boneCam* fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Comfort;
using Diz.Skinning;
using EFT;
using MasterClient;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityEngine.Video;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns null only when there are no enabled rig keys and no draft to preview. Otherwise
        /// the first rig key's values serve as defaults for channels that no key brackets, each
        /// keyed channel is evaluated at time, and the draft's preview channels overwrite the
        /// result last, so unsaved edits win over keys.
        /// </summary>
        private static DemoCameraRigState EvaluateCameraRigState(DemoTimelineTrack track, float time, DemoCameraRigState draft, DemoCameraRigChannels previewChannels)
        {
            // A track counts as keyed only if it is enabled and at least one key carries a
            // CameraRig; null keys are tolerated.
            bool hasKeys = track != null && track.Enabled && track.Keys?.Any(key => key?.CameraRig != null) == true;
            // previewChannels is a flag mask, so zero means nothing is being previewed even if a
            // draft exists.
            bool hasDraft = draft != null && previewChannels != 0;
            if (!hasKeys && !hasDraft)
                return null;
            // The clone is made so that evaluation writes never touch the stored key. A null
            // result from the clone still falls back to a fresh state.
            DemoCameraRigState state = hasKeys
                ? CloneCameraRigState(track.Keys.First(key => key?.CameraRig != null).CameraRig)
                : new DemoCameraRigState();
            if (state == null)
                state = new DemoCameraRigState();
            // The evaluated state is marked as carrying every channel, so that CameraRigHasChannel
            // treats it as complete when it is used later.
            state.KeyedChannels = DemoCameraRigChannels.All;
            if (hasKeys)
            {
                // The target is evaluated first and copied as a block; the individual channels
                // below override their own fields afterwards.
                EvaluateCameraRigTarget(track, time, state);
                state.FocusEnabled = EvaluateCameraRigBool(track, time, DemoCameraRigChannels.FocusEnabled, value => value.FocusEnabled, state.FocusEnabled);
                state.LookAtEnabled = EvaluateCameraRigBool(track, time, DemoCameraRigChannels.LookAtEnabled, value => value.LookAtEnabled, state.LookAtEnabled);
                state.FollowEnabled = EvaluateCameraRigBool(track, time, DemoCameraRigChannels.FollowEnabled, value => value.FollowEnabled, state.FollowEnabled);
                state.KeepHorizon = EvaluateCameraRigBool(track, time, DemoCameraRigChannels.KeepHorizon, value => value.KeepHorizon, state.KeepHorizon);
                state.ManualFocusDistance = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.ManualFocusDistance, value => value.ManualFocusDistance, state.ManualFocusDistance);
                state.FocusOffset = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.FocusOffset, value => value.FocusOffset, state.FocusOffset);
                state.FocusTransition = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.FocusTransition, value => value.FocusTransition, state.FocusTransition);
                state.Aperture = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.Aperture, value => value.Aperture, state.Aperture);
                state.PositionDamping = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.PositionDamping, value => value.PositionDamping, state.PositionDamping);
                state.RotationDamping = EvaluateCameraRigFloat(track, time, DemoCameraRigChannels.RotationDamping, value => value.RotationDamping, state.RotationDamping);
                // ShakeEnabled is stepped rather than blended: it keeps the earlier key's value
                // until the playhead reaches the next key that has this channel.
                if (TryGetCameraRigChannelKeys(track, time, DemoCameraRigChannels.ShakeEnabled,
                        out DemoTimelineKey shakeEnabledFrom,
                        out DemoTimelineKey shakeEnabledTo,
                        out float _))
                {
                    state.ShakeEnabled = shakeEnabledFrom.CameraRig.ShakeEnabled;
                }
                state.ShakePosition = EvaluateCameraRigFloat(track, time,
                    DemoCameraRigChannels.ShakePosition, value => value.ShakePosition, state.ShakePosition);
                state.ShakeRotation = EvaluateCameraRigFloat(track, time,
                    DemoCameraRigChannels.ShakeRotation, value => value.ShakeRotation, state.ShakeRotation);
                // Frequency and roughness share the ShakeDynamics channel, so keying one keys
                // both. Each is interpolated between the same pair of keys.
                state.ShakeFrequency = EvaluateCameraRigFloat(track, time,
                    DemoCameraRigChannels.ShakeDynamics, value => value.ShakeFrequency, state.ShakeFrequency);
                state.ShakeRoughness = EvaluateCameraRigFloat(track, time,
                    DemoCameraRigChannels.ShakeDynamics, value => value.ShakeRoughness, state.ShakeRoughness);
                // The seed is an identifier rather than a magnitude, so it is taken from the
                // earlier bracketing key instead of being interpolated.
                if (TryGetCameraRigChannelKeys(track, time, DemoCameraRigChannels.ShakeDynamics,
                        out DemoTimelineKey shakeDynamicsFrom,
                        out DemoTimelineKey shakeDynamicsTo,
                        out float _))
                {
                    state.ShakeSeed = shakeDynamicsFrom.CameraRig.ShakeSeed;
                }
                // Follow offset needs special handling for keys that have no captured offset,
                // which is why it is not a plain float channel.
                EvaluateCameraRigFollowOffset(track, time, state);
            }

            // The draft is applied after keyed evaluation, so previewed channels replace keyed
            // values even on a keyed track.
            if (hasDraft)
                CopyCameraRigChannels(state, draft, previewChannels);
            return state;
        }
        /// <summary>
        /// Checks whether a rig state takes part in the given channel; a null state never does.
        /// </summary>
        private static bool CameraRigHasChannel(DemoCameraRigState state,
            DemoCameraRigChannels channel)
        {
            if (state == null)
                return false;
            // A KeyedChannels mask of zero is read as All, so keys saved without a mask take part
            // in every channel.
            DemoCameraRigChannels channels = state.KeyedChannels == 0
                ? DemoCameraRigChannels.All
                : state.KeyedChannels;
            return (channels & channel) != 0;
        }
        /// <summary>
        /// Finds the keys on either side of time among keys whose rig has the channel and computes
        /// the eased fraction between them. The scan treats the key list as ordered by time and
        /// stops at the first matching key at or after time. Trace, with matching keys at 1, 3 and
        /// 5 and time 4: from becomes 3, to becomes 5, span is 2 and raw is 0.5. At time 0, from
        /// and to are both the key at 1 and raw is 0. At time 6, both are the key at 5 and raw
        /// clamps to 1.
        /// </summary>
        private static bool TryGetCameraRigChannelKeys(DemoTimelineTrack track, float time, DemoCameraRigChannels channel,
            out DemoTimelineKey from, out DemoTimelineKey to, out float eased)
        {
            from = null;
            to = null;
            eased = 0f;
            if (track?.Keys == null || !track.Enabled)
                return false;
            foreach (DemoTimelineKey key in track.Keys)
            {
                if (key?.CameraRig == null ||
                    !CameraRigHasChannel(key.CameraRig, channel))
                    continue;
                // The first matching key seeds from, so a time before every key still has a start
                // key.
                if (from == null)
                    from = key;
                to = key;
                // A key exactly at time sets both from and to and ends the scan, giving a zero
                // span.
                if (key.Time <= time)
                    from = key;
                if (key.Time >= time)
                {
                    to = key;
                    break;
                }
            }
            // No matching key at all means the channel is unkeyed, and callers fall back to their
            // defaults.
            if (from == null)
                return false;
            if (to == null)
                to = from;
            // Before the first key, the evaluation holds on that key instead of blending toward
            // the next one.
            if (time <= from.Time)
                to = from;

            // The minimum span avoids dividing by zero when from and to are the same key. The
            // division then yields 0 or a large value, and Clamp01 turns that into 0 or 1.
            float span = Mathf.Max(0.0001f, to.Time - from.Time);
            float raw = Mathf.Clamp01((time - from.Time) / span);
            // The easing is taken from the start key, so each segment uses the ease of the key it
            // leaves.
            eased = EvaluateEase(from, raw);
            return true;
        }
        private static float EvaluateCameraRigFloat(DemoTimelineTrack track, float time,
            DemoCameraRigChannels channel, Func<DemoCameraRigState, float> selector, float fallback)
        {
            if (!TryGetCameraRigChannelKeys(track, time, channel,
                    out DemoTimelineKey from, out DemoTimelineKey to, out float eased))
                return fallback;
            // The unclamped lerp lets an ease curve that goes beyond 0 to 1 overshoot the key
            // values.
            return Mathf.LerpUnclamped(selector(from.CameraRig), selector(to.CameraRig), eased);
        }
        /// <summary>
        /// Booleans cannot be blended, so the value switches from the earlier key to the later one
        /// at the eased halfway point.
        /// </summary>
        private static bool EvaluateCameraRigBool(DemoTimelineTrack track, float time,
            DemoCameraRigChannels channel, Func<DemoCameraRigState, bool> selector, bool fallback)
        {
            if (!TryGetCameraRigChannelKeys(track, time, channel,
                    out DemoTimelineKey from, out DemoTimelineKey to, out float eased))
                return fallback;
            // For example, eased 0.49 still gives the earlier key's value and 0.5 gives the later
            // key's value.
            return selector(eased >= 0.5f ? to.CameraRig : from.CameraRig);
        }
        /// <summary>
        /// The target is switched whole at the eased halfway point, so kind, identifiers and
        /// offsets always come from a single key.
        /// </summary>
        private static void EvaluateCameraRigTarget(DemoTimelineTrack track, float time, DemoCameraRigState state)
        {
            if (!TryGetCameraRigChannelKeys(track, time, DemoCameraRigChannels.Target,
                    out DemoTimelineKey from, out DemoTimelineKey to, out float eased))
                return;
            DemoCameraRigState source = eased >= 0.5f ? to.CameraRig : from.CameraRig;
            CopyCameraRigChannels(state, source, DemoCameraRigChannels.Target);
        }

        private static void EvaluateCameraRigFollowOffset(DemoTimelineTrack track, float time,
            DemoCameraRigState state)
        {
            if (!TryGetCameraRigChannelKeys(track, time, DemoCameraRigChannels.FollowOffset,
                    out DemoTimelineKey from, out DemoTimelineKey to, out float eased))
                return;
            // A start key without a captured offset contributes a zero offset.
            Vector3 fromOffset = from.CameraRig.FollowOffsetCaptured
                ? (Vector3)from.CameraRig.FollowLocalOffset
                : Vector3.zero;
            // An end key without a captured offset holds the start offset, so the camera does not
            // slide back toward zero.
            Vector3 toOffset = to.CameraRig.FollowOffsetCaptured
                ? (Vector3)to.CameraRig.FollowLocalOffset
                : fromOffset;
            state.FollowLocalOffset = (DemoVector3)Vector3.LerpUnclamped(fromOffset, toOffset, eased);
            // The captured flag switches at halfway, matching how the other stepped channels
            // behave.
            state.FollowOffsetCaptured = (eased >= 0.5f ? to.CameraRig : from.CameraRig).FollowOffsetCaptured;
        }
        /// <summary>
        /// Copies only the field groups whose flags are set in channels. Does nothing if either
        /// state is null.
        /// </summary>
        private static void CopyCameraRigChannels(DemoCameraRigState target,
            DemoCameraRigState source, DemoCameraRigChannels channels)
        {
            if (target == null || source == null)
                return;
            if ((channels & DemoCameraRigChannels.ShakeEnabled) != 0)
                target.ShakeEnabled = source.ShakeEnabled;

            if ((channels & DemoCameraRigChannels.ShakePosition) != 0)
                target.ShakePosition = source.ShakePosition;

            if ((channels & DemoCameraRigChannels.ShakeRotation) != 0)
                target.ShakeRotation = source.ShakeRotation;

            // The dynamics flag carries frequency, roughness and seed together, matching how they
            // are evaluated.
            if ((channels & DemoCameraRigChannels.ShakeDynamics) != 0)
            {
                target.ShakeFrequency = source.ShakeFrequency;
                target.ShakeRoughness = source.ShakeRoughness;
                target.ShakeSeed = source.ShakeSeed;
            }

            if ((channels & DemoCameraRigChannels.Target) != 0)
            {
                target.TargetKind = source.TargetKind;
                target.TargetActorId = source.TargetActorId;
                target.TargetKey = source.TargetKey;
                target.TargetPath = source.TargetPath;
                target.TargetName = source.TargetName;
                target.TargetIsLight = source.TargetIsLight;
                target.TargetWorldPosition = source.TargetWorldPosition;
                target.TargetOffset = source.TargetOffset;
            }

            if ((channels & DemoCameraRigChannels.FocusEnabled) != 0)
                target.FocusEnabled = source.FocusEnabled;

            if ((channels & DemoCameraRigChannels.LookAtEnabled) != 0)
                target.LookAtEnabled = source.LookAtEnabled;

            if ((channels & DemoCameraRigChannels.FollowEnabled) != 0)
                target.FollowEnabled = source.FollowEnabled;

            if ((channels & DemoCameraRigChannels.KeepHorizon) != 0)
                target.KeepHorizon = source.KeepHorizon;

            if ((channels & DemoCameraRigChannels.ManualFocusDistance) != 0)
                target.ManualFocusDistance = source.ManualFocusDistance;

            if ((channels & DemoCameraRigChannels.FocusOffset) != 0)
                target.FocusOffset = source.FocusOffset;

            if ((channels & DemoCameraRigChannels.FocusTransition) != 0)
                target.FocusTransition = source.FocusTransition;

            if ((channels & DemoCameraRigChannels.Aperture) != 0)
                target.Aperture = source.Aperture;

            if ((channels & DemoCameraRigChannels.PositionDamping) != 0)
                target.PositionDamping = source.PositionDamping;

            if ((channels & DemoCameraRigChannels.RotationDamping) != 0)
                target.RotationDamping = source.RotationDamping;

            if ((channels & DemoCameraRigChannels.FollowOffset) != 0)
            {
                target.FollowLocalOffset = source.FollowLocalOffset;
                target.FollowOffsetCaptured = source.FollowOffsetCaptured;
            }
        }

        /// <summary>
        /// True only when a rig state evaluates, follow or look-at is on, and its target resolves
        /// to a pose.
        /// </summary>
        private bool IsCameraRigTransformActive()
        {
            if (!TryEvaluateCameraRigState(out DemoCameraRigState rig) ||
                (!rig.FollowEnabled && !rig.LookAtEnabled))
                return false;
            return TryResolveCameraRigTarget(rig, out Vector3 _, out Quaternion _);
        }
        /// <summary>
        /// Turns the current camera framing into a draft follow offset; this needs follow to be on
        /// and the offset capture to succeed.
        /// </summary>
        private void CommitCameraRigRmbAdjustment()
        {
            if (!TryEvaluateCameraRigState(out DemoCameraRigState state) || !state.FollowEnabled)
                return;
            // The draft starts from the fully evaluated state, so channels that are not previewed
            // keep their keyed values.
            _cameraRigDraft = state;
            if (!CaptureCameraRigFollowOffsetForDraft())
                return;
            // Only the follow-offset channel is marked as previewed, so the draft overrides
            // nothing else.
            MarkCameraRigPreview(DemoCameraRigChannels.FollowOffset,
                "Follow framing adjusted. Press KEY to save it.");
        }
        /// <summary>
        /// Runs once per frame for the given camera. It resolves the blended target, applies follow
        /// position and look-at rotation with damping, then sets or clears the cinematic focus
        /// override.
        /// </summary>
        private void ApplyCameraRig(Camera camera)
        {
            // In Driver viewer mode the rig leaves the camera alone entirely.
            if (_viewerMode == DemoViewerMode.Driver)
                return;
            DemoTimelineTrack track = GetCameraRigTrack();
            float time = CameraRigPlayhead;
            // Without a camera or a rig state, the focus override is cleared and runtime smoothing
            // is reset, so the next active frame snaps instead of easing from stale values.
            if (camera == null || !TryEvaluateCameraRigState(out DemoCameraRigState draftState))
            {
                SPTVFXPrismFxController.ClearCinematicFocusOverride();
                _cameraRigRuntimeInitialized = false;
                return;
            }

            DemoCameraRigState stateA = draftState;
            DemoCameraRigState stateB = draftState;
            float targetBlend = 0f;
            // When the draft is previewing the target, both ends use the draft and the blend stays
            // 0. Otherwise the target blends between the bracketing keys, so the camera moves
            // smoothly between subjects instead of jumping.
            if (_cameraRigDraft == null ||
                (_cameraRigPreviewChannels & DemoCameraRigChannels.Target) == 0)
            {
                if (TryGetCameraRigChannelKeys(track, time, DemoCameraRigChannels.Target,
                        out DemoTimelineKey from, out DemoTimelineKey to, out targetBlend))
                {
                    stateA = from.CameraRig;
                    stateB = to.CameraRig;
                }
            }
            // Each end can fail independently, for example when an actor is not present.
            bool targetAAvailable = TryResolveCameraRigTarget(stateA, out Vector3 targetA, out Quaternion rotationA);
            bool targetBAvailable = TryResolveCameraRigTarget(stateB, out Vector3 targetB, out Quaternion rotationB);

            // If only one end resolves, it is used for both, so the blend becomes a constant
            // instead of heading toward a zero vector.
            if (!targetAAvailable && targetBAvailable)
            {
                targetA = targetB;
                rotationA = rotationB;
                targetAAvailable = true;
            }
            if (!targetBAvailable && targetAAvailable)
            {
                targetB = targetA;
                rotationB = rotationA;
                targetBAvailable = true;
            }
            bool targetAvailable = targetAAvailable && targetBAvailable;
            // Unclamped interpolation follows eases that overshoot; with no target at all the zero
            // placeholders are never used, because every branch below checks targetAvailable.
            Vector3 target = targetAvailable ? Vector3.LerpUnclamped(targetA, targetB, targetBlend) : Vector3.zero;
            Quaternion targetRotation = targetAvailable
                ? Quaternion.SlerpUnclamped(rotationA, rotationB, targetBlend)
                : Quaternion.identity;

            // A playhead jump of more than 0.25 between frames counts as a scrub, and smoothing
            // snaps straight to the new pose.
            bool firstRuntimeSample = !_cameraRigRuntimeInitialized || float.IsNaN(_cameraRigLastPlayhead)
                || Mathf.Abs(time - _cameraRigLastPlayhead) > 0.25f;
            _cameraRigLastPlayhead = time;
            // While the user steers the camera by hand or drags a gizmo, the rig does not write
            // the transform.
            bool manualTransientActive = _rmbCameraLatch || _poseGizmoDragging
                || _cameraNavigationPreview;

            // The follow offset is expressed in the target's rotation frame, so the camera turns
            // with the target it follows.
            if (!manualTransientActive && draftState.FollowEnabled && targetAvailable)
            {
                Vector3 runtimeOffset = draftState.FollowOffsetCaptured
                    ? (Vector3)draftState.FollowLocalOffset
                    : Vector3.zero;
                Vector3 desiredPosition = target + targetRotation * runtimeOffset;
                float damping = draftState.PositionDamping;
                // The blend comes from the time step, so damping behaves the same at any frame
                // rate. For example, damping 5 at 60 fps gives 1 - e^(-5/60), about 0.08 per
                // frame; damping of zero or less snaps.
                float posBlend = firstRuntimeSample || damping <= 0f
                    ? 1f
                    : 1f - Mathf.Exp(-damping * Time.unscaledDeltaTime);
                _cameraRigSmoothedPosition = firstRuntimeSample
                    ? desiredPosition
                    : Vector3.Lerp(_cameraRigSmoothedPosition,
                        desiredPosition, posBlend);
                camera.transform.position = _cameraRigSmoothedPosition;
            }
            else
            {
                // The smoothed position tracks the real camera while the rig is idle, so the rig
                // resumes easing from wherever the user left the camera.
                _cameraRigSmoothedPosition = camera.transform.position;
            }

            // Look-at uses the position just applied above, so follow and aim agree within the
            // same frame.
            if (!manualTransientActive && draftState.LookAtEnabled && targetAvailable)
            {
                Vector3 toTarget = target - camera.transform.position;
                // When the camera sits practically on the target, the look direction is undefined,
                // so rotation and its smoothing state are left untouched.
                if (toTarget.sqrMagnitude > 1e-6f)
                {
                    // KeepHorizon uses world up to hold the horizon level; otherwise the camera's
                    // current up lets any existing roll carry on.
                    Vector3 upHint = draftState.KeepHorizon
                        ? Vector3.up
                        : camera.transform.up;
                    Quaternion desiredRotation = Quaternion.LookRotation(toTarget.normalized, upHint);
                    float damping = draftState.RotationDamping;
                    float rotBlend = firstRuntimeSample || damping <= 0f ? 1f
                        : 1f - Mathf.Exp(-damping * Time.unscaledDeltaTime);
                    _cameraRigSmoothedRotation = firstRuntimeSample
                        ? desiredRotation
                        : Quaternion.Slerp(_cameraRigSmoothedRotation,
                            desiredRotation, rotBlend);
                    camera.transform.rotation = _cameraRigSmoothedRotation;
                }
            }
            else
            {
                _cameraRigSmoothedRotation = camera.transform.rotation;
            }

            // Each end's focus distance is measured from the final camera position to that end's
            // target, or is the manual distance when the target did not resolve. The two are
            // blended with the same weight as the target.
            if (draftState.FocusEnabled)
            {
                float aDistance = targetAAvailable
                    ? Vector3.Distance(camera.transform.position, targetA) + draftState.FocusOffset
                    : draftState.ManualFocusDistance + draftState.FocusOffset;
                float bDistance = targetBAvailable
                    ? Vector3.Distance(camera.transform.position, targetB) + draftState.FocusOffset
                    : draftState.ManualFocusDistance + draftState.FocusOffset;
                SPTVFXPrismFxController.SetCinematicFocusOverride(Mathf.LerpUnclamped(aDistance, bDistance, targetBlend), draftState.FocusTransition, draftState.Aperture);
            }
            else
            {
                SPTVFXPrismFxController.ClearCinematicFocusOverride();
            }
            _cameraRigRuntimeInitialized = true;
        }
        /// <summary>
        /// Resolves a rig's target kind, compared case-insensitively, into a world pose. A null or
        /// unknown kind fails, and so does a target that cannot be found.
        /// </summary>
        private bool TryResolveCameraRigTarget(DemoCameraRigState rig, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (rig == null)
                return false;
            string kind = rig.TargetKind ?? "None";
            if (string.Equals(kind, "Actor", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryGetVisualActor(rig.TargetActorId, out ReplayActor actor))
                    return false;
                // The actor's body transform is preferred, with its proxy used when there is no
                // body.
                Transform transform = actor?.Body != null ? actor.Body.transform : actor?.Proxy?.transform;
                if (transform == null)
                    return false;
                // TransformPoint applies the offset in the actor's local space, including its
                // scale.
                position = transform.TransformPoint((Vector3)rig.TargetOffset);
                rotation = transform.rotation;
                return true;
            }
            if (string.Equals(kind, "Object", StringComparison.OrdinalIgnoreCase))
            {
                if (!SPTVFXWorldEditorController.TryGetAnimationTargetWorldPose(rig.TargetKey,
                    rig.TargetPath, rig.TargetName, rig.TargetIsLight, out Vector3 pos, out Quaternion rot))
                    return false;
                // The offset is rotated by the object's rotation but not scaled.
                position = pos + rot * (Vector3)rig.TargetOffset;
                rotation = rot;
                return true;
            }
            if (string.Equals(kind, "World", StringComparison.OrdinalIgnoreCase))
            {
                // World targets have no orientation of their own, so rotation stays identity and
                // the offset is added in world space.
                position = (Vector3)rig.TargetWorldPosition + (Vector3)rig.TargetOffset;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Prefers the selected actor's weapon rotation when it has a weapon pose, then its body
        /// rotation, then the fallback transform, and finally identity.
        /// </summary>
        private Quaternion GetSelectedActorAimRotation(Transform fallback)
        {
            DemoActorState actor = GetSelectedActorState();
            if (actor != null)
                return actor.HasWeaponPose ? (Quaternion)actor.WeaponRotation : (Quaternion)actor.Rotation;
            return fallback != null ? fallback.rotation : Quaternion.identity;
        }
        /// <summary>
        /// Keeps the camera on the selected bone at an offset stored in the bone's space. While the
        /// right mouse button is held, free flight takes over; on release the new position becomes
        /// the anchor.
        /// </summary>
        private void ApplyBoneCamera(Camera camera)
        {
            ReplayActor selected = GetSelectedReplayActor();
            Transform bone = GetSelectedBoneCamTransform(selected);
            if (bone == null)
                return;

            // On first use, a distance of zero or less becomes 0.35 and is clamped to 0.02–2, then
            // the current camera pose is anchored.
            if (!_boneCamOrbitInitialized)
            {
                _boneCamDistance = Mathf.Clamp(_boneCamDistance <= 0f ? 0.35f : _boneCamDistance, 0.02f, 2f);
                CaptureBoneCamAnchor(camera, bone);
                _boneCamOrbitInitialized = true;
            }

            // Resetting the smoothing here makes the first follow frame after free flight snap
            // instead of easing from an old pose.
            if (_rmbCameraLatch || (!IsOpen && Input.GetMouseButton(1)))
            {
                _boneCamEditing = true;
                _boneCamSmoothingInitialized = false;
                ApplyBoneCamFreeMove(camera);
                return;
            }

            // This runs on the first frame after free flight: the anchor is recaptured from where
            // the user left the camera, so following continues from the new framing.
            if (_boneCamEditing)
            {
                _boneCamEditing = false;
                CaptureBoneCamAnchor(camera, bone);
                RefreshBoneCamWindow();
            }

            Vector3 desiredPosition = bone.position + bone.rotation * _boneCamLocalOffset;
            Quaternion desiredRotation = bone.rotation * _boneCamRotationOffset;
            ApplySmoothedBoneCameraTransform(camera, desiredPosition, desiredRotation);
        }
        /// <summary>
        /// Smooths toward the bone pose with a fixed rate and a hard limit on lag. It snaps when
        /// uninitialised or when the target jumps more than 2 m or 120 degrees.
        /// </summary>
        private void ApplySmoothedBoneCameraTransform(Camera camera, Vector3 desiredPosition, Quaternion desiredRotation)
        {
            bool snap = _boneCamSmoothingInitialized
                && ((_boneCamSmoothedPosition - desiredPosition).sqrMagnitude > 4f
                    || Quaternion.Angle(_boneCamSmoothedRotation, desiredRotation) > 120f);
            if (!_boneCamSmoothingInitialized || snap)
            {
                _boneCamSmoothedPosition = desiredPosition;
                _boneCamSmoothedRotation = desiredRotation;
                _boneCamSmoothingInitialized = true;
            }
            else
            {
                float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
                // During export the step size comes from the export frame rate, which defaults to
                // 60 and is clamped to 24–120. For example, 60 fps gives dt of 0.5/60, about
                // 0.0083.
                if (_exporting)
                {
                    int fps = Mathf.Clamp(_project?.Export?.FrameRate ?? 60, 24, 120);
                    dt = 0.5f / fps;
                }
                // The rate of 24 per second gives a blend of about 0.33 at a 1/60 step and about
                // 0.18 at the export step for 60 fps.
                float blend = 1f - Mathf.Exp(-24f * dt);
                _boneCamSmoothedPosition = Vector3.Lerp(_boneCamSmoothedPosition, desiredPosition, blend);
                _boneCamSmoothedRotation = Quaternion.Slerp(_boneCamSmoothedRotation, desiredRotation, blend);

                Vector3 positionError = _boneCamSmoothedPosition - desiredPosition;
                // The threshold is 0.0025 squared, so positional lag is capped at 2.5 mm from the
                // bone pose.
                if (positionError.sqrMagnitude > 2.5f * 2.5f * 0.001f * 0.001f)
                    _boneCamSmoothedPosition = desiredPosition + positionError.normalized * 0.0025f;
                // Rotational lag is capped at 0.15 degrees. For example, an error of 0.6 degrees
                // uses t = 0.25, which puts the result 0.15 degrees from the desired rotation.
                float rotationError = Quaternion.Angle(desiredRotation, _boneCamSmoothedRotation);
                if (rotationError > 0.15f)
                {
                    _boneCamSmoothedRotation = Quaternion.SlerpUnclamped(desiredRotation,
                        _boneCamSmoothedRotation, 0.15f / rotationError);
                }
            }
            camera.transform.SetPositionAndRotation(_boneCamSmoothedPosition, _boneCamSmoothedRotation);
        }

        /// <summary>
        /// Stores the camera's offset and rotation relative to the bone in bone-local space, so
        /// later frames can rebuild the pose from the bone alone.
        /// </summary>
        private void CaptureBoneCamAnchor(Camera camera, Transform bone)
        {
            Vector3 offset = camera.transform.position - bone.position;
            // A camera closer than 0.1 m to the bone is given a default offset behind the bone
            // along its forward axis, plus 0.08 up.
            if (offset.sqrMagnitude < 0.01f)
                offset = -bone.forward * _boneCamDistance + bone.up * 0.08f;
            _boneCamLocalOffset = Quaternion.Inverse(bone.rotation) * offset;
            _boneCamRotationOffset = Quaternion.Inverse(bone.rotation) * camera.transform.rotation;
            // A quaternion whose squared length is almost zero cannot serve as a rotation, so
            // identity is used instead.
            if (Quaternion.Dot(_boneCamRotationOffset, _boneCamRotationOffset) <= 0.0001f)
                _boneCamRotationOffset = Quaternion.identity;
            _boneCamDistance = Mathf.Max(0.02f, _boneCamLocalOffset.magnitude);
        }
        /// <summary>
        /// Mouse look and WASD/QE flight applied directly to the camera, with Shift for fast
        /// movement and the scroll wheel for FOV zoom.
        /// </summary>
        private void ApplyBoneCamFreeMove(Camera camera)
        {
            float sensitivity = MELVERIOPlugin.CameraLookSensitivity.Value;
            float mx = Input.GetAxis("Mouse X");
            float my = Input.GetAxis("Mouse Y");
            if (Mathf.Abs(mx) > 0.001f || Mathf.Abs(my) > 0.001f)
            {
                Vector3 euler = camera.transform.eulerAngles;
                // Euler x comes back in the 0–360 range. Values above 180 are mapped to negative,
                // so 350 becomes -10 before clamping.
                float pitch = euler.x > 180f ? euler.x - 360f : euler.x;
                float yaw = euler.y + mx * sensitivity;
                // Pitch is held within ±89 degrees so the view never flips over the pole; roll is
                // always reset to zero.
                pitch = Mathf.Clamp(pitch - my * sensitivity, -89f, 89f);
                camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            }

            float speed = MELVERIOPlugin.CameraMoveSpeed.Value * Time.unscaledDeltaTime;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                speed = MELVERIOPlugin.CameraFastMoveSpeed.Value * Time.unscaledDeltaTime;
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += camera.transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= camera.transform.forward;
            if (Input.GetKey(KeyCode.D)) move += camera.transform.right;
            if (Input.GetKey(KeyCode.A)) move -= camera.transform.right;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
            float scroll = Input.GetAxis("Mouse ScrollWheel");
            if (Mathf.Abs(scroll) > 0.0001f)
                ApplyBoneCamFovScroll(camera, scroll);
            // The combined direction is normalised so diagonal movement is no faster than straight
            // movement.
            if (move.sqrMagnitude > 0.000001f)
                camera.transform.position += move.normalized * speed;
        }
        /// <summary>
        /// Positive scroll narrows the field of view, which zooms in. The result is clamped to the
        /// configured minimum and maximum, and nothing happens unless FOV zoom is enabled.
        /// </summary>
        private static void ApplyBoneCamFovScroll(Camera camera, float scroll)
        {
            if (camera == null || !MELVERIOPlugin.CameraUseFovZoom.Value)
                return;
            bool fast = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float speed = fast ? MELVERIOPlugin.CameraFastFovZoomSpeed.Value : MELVERIOPlugin.CameraFovZoomSpeed.Value;
            camera.fieldOfView = Mathf.Clamp(camera.fieldOfView - scroll * speed, MELVERIOPlugin.CameraMinFov.Value, MELVERIOPlugin.CameraMaxFov.Value);
        }
        /// <summary>
        /// Puts the main camera 0.85 behind the selected bone and 0.12 above it, looking at the
        /// bone. It then re-anchors there and resets editing and smoothing so the next frame snaps.
        /// </summary>
        private void ResetBoneCamCamera()
        {
            Camera camera = Camera.main;
            Transform bone = GetSelectedBoneCamTransform(GetSelectedReplayActor());
            if (camera == null || bone == null)
            {
                RefreshAll("bonecam reset unavailable: no selected target");
                return;
            }
            Vector3 focus = bone.position;
            Vector3 position = focus - bone.forward * 0.85f + bone.up * 0.12f;
            Quaternion rotation = Quaternion.LookRotation(focus - position, Vector3.up);
            camera.transform.SetPositionAndRotation(position, rotation);
            CaptureBoneCamAnchor(camera, bone);
            _boneCamOrbitInitialized = true;
            _boneCamEditing = false;
            _boneCamSmoothingInitialized = false;
            RefreshBoneCamWindow();
            RefreshAll("bonecam camera reset to selected target");
        }
        /// <summary>
        /// Uses the first enabled Camera track and needs at least two keys to form a path.
        /// </summary>
        private void ApplyDollyCamera(Camera camera, float time)
        {
            DemoTimelineTrack track = _project?.Tracks?.FirstOrDefault(value => value.Kind == DemoTrackKind.Camera && value.Enabled);
            List<DemoTimelineKey> keys = track?.Keys;
            if (keys == null || keys.Count < 2)
                return;
            EvaluateDollyPath(track, time, out Vector3 position, out Quaternion rotation, out float fieldOfView);
            camera.transform.SetPositionAndRotation(position, rotation);
            camera.fieldOfView = fieldOfView;
        }
        /// <summary>
        /// Uniform Catmull-Rom on one component. At t = 0 it returns p1 and at t = 1 it returns p2;
        /// p0 and p3 only shape the tangents.
        /// </summary>
        private static float CatmullScalar(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * ((2f * p1) + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
        /// <summary>
        /// Runs Catmull-Rom on each quaternion component and then normalises the result. Each
        /// neighbour is first put into the same hemisphere as the one next to it, so the spline
        /// does not take the long way round.
        /// </summary>
        private static Quaternion CatmullRomRotation(Quaternion q0, Quaternion q1, Quaternion q2,
            Quaternion q3, float t)
        {
            // q and -q are the same rotation, so flipping signs changes only the interpolation
            // path, not the orientations.
            if (Quaternion.Dot(q1, q0) < 0f) q0 = new Quaternion(-q0.x, -q0.y, -q0.z, -q0.w);
            if (Quaternion.Dot(q1, q2) < 0f) q2 = new Quaternion(-q2.x, -q2.y, -q2.z, -q2.w);
            if (Quaternion.Dot(q2, q3) < 0f) q3 = new Quaternion(-q3.x, -q3.y, -q3.z, -q3.w);
            float x = CatmullScalar(q0.x, q1.x, q2.x, q3.x, t);
            float y = CatmullScalar(q0.y, q1.y, q2.y, q3.y, t);
            float z = CatmullScalar(q0.z, q1.z, q2.z, q3.z, t);
            float w = CatmullScalar(q0.w, q1.w, q2.w, q3.w, t);
            float length = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            // If the components cancel to almost zero length, q1 is returned instead of dividing
            // by that length.
            return length > 1e-5f ? new Quaternion(x / length, y / length, z / length, w / length) : q1;
        }
    }
}
