/*
 * Plays back recorded actor frames onto a live replay actor by blending a from-state and a
 * to-state at fraction t, together with optional neighbouring previous and next states. It covers
 * skeleton bone poses, animator layer states, animator parameters (recorded ones and ones inferred
 * from velocity), internal weapon part poses, weapon visual anchor alignment and attaching the
 * third-person weapon to a body bone. Per-actor caches and one-time log flags live on ReplayActor:
 * the bone map, weapon transform maps, anchor transforms and the animator parameter table.
 * Continuous values are lerped or slerped. Discrete ones (active flags, ints, bools, state hashes,
 * weapon choice) switch from the from-state to the to-state at t 0.5 or 0.999. In
 * ApplyRecordedAnimationState, inferred locomotion parameters are written first, so recorded
 * parameters with the same hash overwrite them.
 */
using Comfort.Common;
using EFT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Poses each mapped replay bone from the recorded bones of fromState, blended toward the
        /// matching bone of toState by t. When both previousState and nextState hold local-only
        /// data for a bone, that bone gets a cubic curve through all four samples instead of a
        /// straight blend. Bones whose recorded path is empty or has no live transform in the bone
        /// map are skipped.
        /// </summary>
        private void ApplyRecordedBonePose(SPTVFXDemoController.ReplayActor replay, DemoActorState fromState, DemoActorState toState, float t, DemoActorState previousState = null, DemoActorState nextState = null)
        {
            if (replay == null)
            {
                return;
            }

            List<DemoBonePose> fromBones = fromState != null ? fromState.Bones : null;
            List<DemoBonePose> toBones = toState != null ? toState.Bones : null;
            // When the from-frame has no bones but the to-frame does, the to-bones are used as the
            // source and t is forced to 1. Each bone then looks itself up in toState, so from and
            // to are the same pose and the result snaps to the to-frame.
            if (fromBones == null || fromBones.Count == 0)
            {
                if (toBones != null && toBones.Count > 0)
                {
                    fromBones = toBones;
                    t = 1f;
                }
            }
            if (fromBones == null || fromBones.Count == 0)
            {
                return;
            }
            // The bone map is built on first use and stored on the actor. While that stored map is
            // non-null but empty, every later call returns at the next check, because the map is
            // not rebuilt.
            if (replay.BoneMap == null)
            {
                replay.BoneMap = BuildReplayBoneMap(replay);
            }
            if (replay.BoneMap.Count == 0)
            {
                return;
            }
            // Logged once per actor. The count shows how many captured paths still find a replay
            // bone after canonicalization, which helps when bones stay unposed.
            if (!replay.BoneMapLogged)
            {
                replay.BoneMapLogged = true;
                int exactMatches = fromBones.Count(
                    (DemoBonePose value) => !string.IsNullOrEmpty(value.Path) &&
                        replay.BoneMap.ContainsKey(CanonicalizeRecordedBonePath(value.Path)));
                DemoLog(
                    "recorded skeleton mapping | actorId=" + replay.RecordedId +
                    " | captured=" + fromBones.Count +
                    " | replayBones=" + replay.BoneMap.Count +
                    " | exactMatches=" + exactMatches);
            }

            // Each from-bone can find its partner in the other frames by path lookup rather than
            // by scanning their lists. A null lookup makes every bone fall back as if its partner
            // were missing.
            Dictionary<string, DemoBonePose> toBoneLookup = GetBoneLookup(toState);
            Dictionary<string, DemoBonePose> previousBoneLookup = GetBoneLookup(previousState);
            Dictionary<string, DemoBonePose> nextBoneLookup = GetBoneLookup(nextState);
            // True when one frame is a full-body pose and the other is not. In that case, bones
            // missing from the to-frame are skipped rather than held.
            bool bodyShapeChanged = IsFullBodyPose(fromState) != IsFullBodyPose(toState);
            for (int i = 0; i < fromBones.Count; i++)
            {
                DemoBonePose fromPose = fromBones[i];
                if (string.IsNullOrEmpty(fromPose.Path))
                {
                    continue;
                }

                string canonicalPath = CanonicalizeRecordedBonePath(fromPose.Path);
                Transform transform;
                if (!replay.BoneMap.TryGetValue(canonicalPath, out transform) || transform == null)
                {
                    continue;
                }

                // Bones that were only present in the other body shape are
                // left untouched instead of being held at their old pose.
                DemoBonePose toPose;
                if (toBoneLookup == null || !toBoneLookup.TryGetValue(canonicalPath, out toPose))
                {
                    if (bodyShapeChanged)
                    {
                        continue;
                    }
                    // With the same body shape, a bone missing from the to-frame blends toward its
                    // own from-pose, so it stays at the from-pose for every t.
                    toPose = fromPose;
                }
                // When both samples carry world data, the blend runs in world space. A write
                // happens only when the squared distance exceeds 1e-8 (about 1e-4 units) or the
                // angle exceeds 0.001 degrees, so bones already at the target are not touched
                // every frame.
                if (fromPose.HasWorldPose && toPose.HasWorldPose)
                {
                    Vector3 position = Vector3.Lerp(fromPose.WorldPosition, toPose.WorldPosition, t);
                    Quaternion rotation = Quaternion.Slerp(
                        fromPose.WorldRotation,
                        toPose.WorldRotation,
                        t);
                    if ((transform.position - position).sqrMagnitude > 1e-8f ||
                        Quaternion.Angle(transform.rotation, rotation) > 0.001f)
                    {
                        transform.SetPositionAndRotation(position, rotation);
                    }
                }
                else if (toPose.HasWorldPose)
                {
                    // A local pose and a world pose cannot be blended with each other, so the bone
                    // jumps at the midpoint. For example, t 0.3 keeps the from local pose, and t
                    // 0.5 places the bone at the to world pose.
                    if (t < 0.5f)
                    {
                        transform.localPosition = fromPose.LocalPosition;
                        transform.localRotation = fromPose.LocalRotation;
                    }
                    else
                    {
                        transform.SetPositionAndRotation(toPose.WorldPosition, toPose.WorldRotation);
                    }
                }
                else if (fromPose.HasWorldPose)
                {
                    // The mirror case of the branch above: the from world pose holds below t 0.5,
                    // then the to local pose takes over.
                    if (t < 0.5f)
                    {
                        transform.SetPositionAndRotation(fromPose.WorldPosition, fromPose.WorldRotation);
                    }
                    else
                    {
                        transform.localPosition = toPose.LocalPosition;
                        transform.localRotation = toPose.LocalRotation;
                    }
                }
                else
                {
                    // beforePose and afterPose start as the from and to poses. A failed
                    // TryGetValue overwrites them with defaults, but in that case useNeighborhood
                    // is false and they are never read.
                    DemoBonePose beforePose = fromPose;
                    DemoBonePose afterPose = toPose;
                    bool useNeighborhood = previousBoneLookup != null &&
                        nextBoneLookup != null &&
                        previousBoneLookup.TryGetValue(canonicalPath, out beforePose) &&
                        nextBoneLookup.TryGetValue(canonicalPath, out afterPose) &&
                        !beforePose.HasWorldPose && !afterPose.HasWorldPose;

                    // The cubic path needs both neighbours to be local-only too, because mixing
                    // world samples into a local curve would bend it. If either neighbour is
                    // missing or has world data, this falls back to a linear blend between from
                    // and to.
                    Vector3 localPosition = useNeighborhood
                        ? InterpolateVectorCubic(
                            beforePose.LocalPosition,
                            fromPose.LocalPosition,
                            toPose.LocalPosition,
                            afterPose.LocalPosition,
                            t)
                        : Vector3.Lerp(fromPose.LocalPosition, toPose.LocalPosition, t);
                    Quaternion localRotation = useNeighborhood
                        ? InterpolateQuaternionCubic(
                            beforePose.LocalRotation,
                            fromPose.LocalRotation,
                            toPose.LocalRotation,
                            afterPose.LocalRotation,
                            t)
                        : Quaternion.Slerp(fromPose.LocalRotation, toPose.LocalRotation, t);
                    if ((transform.localPosition - localPosition).sqrMagnitude > 1e-8f)
                    {
                        transform.localPosition = localPosition;
                    }
                    if (Quaternion.Angle(transform.localRotation, localRotation) > 0.001f)
                    {
                        transform.localRotation = localRotation;
                    }
                }

                // A from-frame without scale starts from the bone's current scale, and a to-frame
                // without scale holds the from scale. For example, if from has (1,1,1) and to has
                // no scale, the bone stays at (1,1,1) for every t.
                if (fromPose.HasScale || toPose.HasScale)
                {
                    Vector3 fromScale = fromPose.HasScale
                        ? fromPose.LocalScale
                        : transform.localScale;
                    Vector3 toScale = toPose.HasScale ? toPose.LocalScale : fromScale;
                    Vector3 localScale = Vector3.Lerp(fromScale, toScale, t);
                    if ((transform.localScale - localScale).sqrMagnitude > 1e-8f)
                    {
                        transform.localScale = localScale;
                    }
                }

                // Active flags cannot be blended, so the from-frame decides below t 0.5 and the
                // to-frame decides from 0.5 on. Poses without a recorded active state leave the
                // GameObject as it is.
                DemoBonePose active = t < 0.5f ? fromPose : toPose;
                if (active.HasActiveState && transform.gameObject.activeSelf != active.Active)
                {
                    transform.gameObject.SetActive(active.Active);
                }
            }
        }

        /// <summary>
        /// Drives the replay Animator from recorded frames. It first writes locomotion floats and
        /// bools inferred from velocity, then recorded parameters, then plays each recorded layer
        /// state at its blended normalized time. If no layer could be played, it advances the
        /// animator by real playhead time instead, so the parameters drive the pose.
        /// </summary>
        private void ApplyRecordedAnimationState(
            SPTVFXDemoController.ReplayActor replay,
            DemoActorState fromState,
            DemoActorState toState,
            float t)
        {
            Animator animator = replay != null ? replay.Animator : null;
            List<DemoAnimationLayerState> fromLayers = fromState != null
                ? fromState.Animation
                : null;
            List<DemoAnimationLayerState> toLayers = toState != null
                ? toState.Animation
                : null;

            if (animator == null || animator.runtimeAnimatorController == null || fromState == null)
            {
                return;
            }

            // Any exception thrown inside this block ends the call silently, and whatever had
            // already been set on the animator stays.
            try
            {
                // Root motion is turned off so that playing states cannot move the actor. Its
                // placement comes from the recorded data, not from the clips.
                animator.applyRootMotion = false;
                ApplyInferredLocomotionParameters(replay, fromState, toState, t);
                ApplyRecordedAnimatorParameters(replay, fromState, toState, t);

                bool applied = false;
                if (fromLayers != null)
                {
                    for (int i = 0; i < fromLayers.Count; i++)
                    {
                        DemoAnimationLayerState fromLayer = fromLayers[i];
                        // A state hash of 0 or a layer index outside the controller's layer count
                        // cannot be played, so that layer is skipped.
                        if (fromLayer.StateHash == 0 ||
                            fromLayer.Layer < 0 ||
                            fromLayer.Layer >= animator.layerCount)
                        {
                            continue;
                        }

                        // Never blend clip hashes into an invalid hybrid state.
                        // Only hold the outgoing state until the new one takes
                        // over at the end of the interval.
                        DemoAnimationLayerState toLayer = fromLayer;
                        float beforeTime = fromLayer.NormalizedTime;
                        float beforeWeight = fromLayer.Weight;
                        bool hasBeforeWeight = fromLayer.HasWeight;
                        if (toLayers != null)
                        {
                            // Only the first to-layer with the same index is used, because of the
                            // break below. Weight blends when both samples carry it. If only the
                            // to-sample has a weight, that weight is taken from t 0.5 on.
                            for (int j = 0; j < toLayers.Count; j++)
                            {
                                DemoAnimationLayerState candidate = toLayers[j];
                                if (candidate.Layer != fromLayer.Layer)
                                {
                                    continue;
                                }
                                if (fromLayer.HasWeight && candidate.HasWeight)
                                {
                                    beforeWeight = Mathf.Lerp(
                                        fromLayer.Weight,
                                        candidate.Weight,
                                        t);
                                }
                                else if (candidate.HasWeight && t >= 0.5f)
                                {
                                    beforeWeight = candidate.Weight;
                                    hasBeforeWeight = true;
                                }
                                // Normalized time is lerped only within the same state. With a
                                // different state, the from-state and its time are kept until t
                                // reaches 0.999, and then the to-state is played at its own
                                // recorded time.
                                if (candidate.StateHash == fromLayer.StateHash)
                                {
                                    beforeTime = Mathf.Lerp(
                                        fromLayer.NormalizedTime,
                                        candidate.NormalizedTime,
                                        t);
                                }
                                else if (t >= 0.999f)
                                {
                                    toLayer = candidate;
                                    beforeTime = candidate.NormalizedTime;
                                }
                                break;
                            }
                        }

                        // The controller must contain the state on that layer, so a recorded hash
                        // unknown to this controller is skipped rather than played.
                        if (!animator.HasState(toLayer.Layer, toLayer.StateHash))
                        {
                            continue;
                        }
                        if (hasBeforeWeight)
                        {
                            animator.SetLayerWeight(
                                toLayer.Layer,
                                beforeWeight);
                        }
                        animator.Play(
                            toLayer.StateHash,
                            toLayer.Layer,
                            beforeTime);
                        applied = true;
                    }
                }

                // Update(0) evaluates the just-played states at once without moving time forward.
                // Storing the playhead here gives the next inferred advance a correct starting
                // point, so it does not replay the span that was already posed.
                if (applied)
                {
                    animator.Update(0f);
                    replay.LastInferredAnimationPlayhead = _playhead;
                }
                else
                {
                    AdvanceInferredReplayAnimator(replay);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Advances the animator by the playhead step since its last call. The step is used only
        /// while playing and only when it is in (0, 0.2]. For example, going from 10.00 to 10.05
        /// gives Update(0.05), while a seek from 10 to 12, a pause or a step backwards gives
        /// Update(0), which only re-evaluates.
        /// </summary>
        private void AdvanceInferredReplayAnimator(SPTVFXDemoController.ReplayActor replay)
        {
            Animator animator = replay != null ? replay.Animator : null;
            if (animator == null)
            {
                return;
            }

            if (!replay.InferredAnimationLogged)
            {
                replay.InferredAnimationLogged = true;
                DemoLog("replay locomotion estimator active | actorId=" +
                    replay.RecordedId + " | animator=" + animator.name);
            }

            float deltaTime = 0f;
            // A NaN stored playhead means there is no earlier sample, so the first call only
            // evaluates and records the current playhead.
            if (!float.IsNaN(replay.LastInferredAnimationPlayhead))
            {
                float playheadDelta = _playhead - replay.LastInferredAnimationPlayhead;
                if (_playing && playheadDelta > 0f && playheadDelta <= 0.2f)
                {
                    deltaTime = playheadDelta;
                }
            }
            replay.LastInferredAnimationPlayhead = _playhead;
            animator.Update(deltaTime);
        }

        /// <summary>
        /// Estimates locomotion animator parameters from the recorded velocity and facing. For
        /// example, take velocity (0,0,2) with identity facing: planar speed is 2, direction is
        /// (0,1) at full strength, speed is max(recorded, 2/3.2 = 0.625), sprint amount is 0 and
        /// forward velocity is 2. Every value goes through the type-checked setters, so parameters
        /// the controller lacks are skipped.
        /// </summary>
        private static void ApplyInferredLocomotionParameters(
            SPTVFXDemoController.ReplayActor replay,
            DemoActorState fromState,
            DemoActorState toState,
            float t)
        {
            if (replay?.Animator == null || fromState == null)
            {
                return;
            }
            EnsureReplayAnimatorParameterCache(replay);

            Vector3 velocity = Vector3.Lerp(
                fromState.Velocity,
                toState != null ? toState.Velocity : fromState.Velocity,
                t);
            Quaternion rotation = Quaternion.Slerp(
                fromState.Rotation,
                toState != null ? toState.Rotation : fromState.Rotation,
                t);
            Vector3 horizontalVelocity = new Vector3(velocity.x, 0f, velocity.z);
            float planarSpeed = horizontalVelocity.magnitude;
            // The inverse facing rotation turns the world horizontal velocity into the actor's own
            // frame, where x is sideways and z is forward.
            Vector3 local = Quaternion.Inverse(rotation) * horizontalVelocity;
            Vector2 direction = new Vector2(local.x, local.z);
            // Normalizing only above a length of 0.01 avoids dividing by a near-zero vector. The
            // direction is then scaled by directionAmount, so it fades to zero as planar speed
            // drops from 0.45 toward 0.04.
            if (direction.sqrMagnitude > 0.0001f)
            {
                direction.Normalize();
            }
            float directionAmount = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(0.04f, 0.45f, planarSpeed));
            direction *= directionAmount;

            // The larger of the recorded Speed and planar speed divided by 3.2 is used, then
            // clamped to 0..1. For example, a planar speed of 4 gives 1.25, which is clamped to 1.
            float esftSpeed = Mathf.Clamp01(Mathf.Max(
                Mathf.Lerp(fromState.Speed, toState != null ? toState.Speed : fromState.Speed, t),
                planarSpeed / 3.2f));
            float poseLevel = Mathf.Clamp01(Mathf.Lerp(
                fromState.PoseLevel,
                toState != null ? toState.PoseLevel : fromState.PoseLevel,
                t));
            // Sprint fades in smoothly over planar speeds 2.7 to 5.2. The sprint bool needs an
            // amount of at least 0.45 and an alive actor. For example, speed 3.9 gives InverseLerp
            // 0.48, smoothstep 0.470, so the actor is sprinting.
            float sprintAmount = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(2.7f, 5.2f, planarSpeed));
            bool sprinting = sprintAmount >= 0.45f && fromState.Alive;

            SetReplayAnimatorFloat(replay, PlayerAnimator.POSE_LEVEL_PARAM_HASH, poseLevel);
            SetReplayAnimatorFloat(replay, PlayerAnimator.SPEED_PARAM_HASH, esftSpeed);
            SetReplayAnimatorFloat(replay, PlayerAnimator.DIRECTION_X_PARAM_HASH, direction.x);
            SetReplayAnimatorFloat(replay, PlayerAnimator.DIRECTION_Y_PARAM_HASH, direction.y);
            SetReplayAnimatorFloat(replay, PlayerAnimator.SPRINT_SPEED_PARAM_HASH, sprintAmount);
            SetReplayAnimatorFloat(replay, PlayerAnimator.SIDESTEP_FLOAT_HASH, Mathf.Abs(direction.x));
            // Side-back speed is the larger of the sideways share and the backward share. For
            // example, direction (0,-1) gives 1 and direction (0,1) gives 0.
            SetReplayAnimatorFloat(replay, PlayerAnimator.SIDEBACK_SPEED_PARAMETR_HASH, Mathf.Clamp01(Mathf.Max(
                Mathf.Abs(direction.x),
                Mathf.Max(0f, -direction.y))));
            SetReplayAnimatorFloat(
                replay,
                PlayerAnimator.FLOAT_ABSOLUTE_FORWARD_VELOCITY,
                Mathf.Abs(local.z));
            SetReplayAnimatorBool(replay, PlayerAnimator.SPRINT_PARAM_HASH, sprinting);
            // A pose level below 0.08 counts as prone, and a vertical speed under 1.2 counts as
            // grounded.
            SetReplayAnimatorBool(replay, PlayerAnimator.PRONE_PARAM_HASH, poseLevel < 0.08f);
            SetReplayAnimatorBool(replay, PlayerAnimator.BOOL_IS_GROUNDED, Mathf.Abs(velocity.y) < 1.2f);
            // The third-person float and bool are always forced on for replay actors.
            SetReplayAnimatorFloat(replay, PlayerAnimator.THIRDPERSON_FLOAT_HASH, 1f);
            SetReplayAnimatorBool(replay, PlayerAnimator.THIRDPERSON_HASH, true);
        }

        /// <summary>
        /// Builds the per-actor table of the controller's non-trigger parameter hashes and types
        /// once. The collections are assigned before the try block, so if reading the parameters
        /// throws, an empty table stays. Every setter then skips, and the table is not rebuilt on
        /// later calls.
        /// </summary>
        private static void EnsureReplayAnimatorParameterCache(
            SPTVFXDemoController.ReplayActor replay)
        {
            if (replay == null || (replay.AnimatorParameterHashes != null &&
                replay.AnimatorParameterTypes != null))
            {
                return;
            }

            replay.AnimatorParameterHashes = new HashSet<int>();
            replay.AnimatorParameterTypes = new Dictionary<int, AnimatorControllerParameterType>();
            try
            {
                AnimatorControllerParameter[] parameters = replay.Animator.parameters;
                for (int i = 0; i < parameters.Length; i++)
                {
                    AnimatorControllerParameter parameter = parameters[i];
                    // Triggers are left out of the table, so neither the inferred setters nor the
                    // recorded parameter pass ever fires one.
                    if (parameter.type == AnimatorControllerParameterType.Trigger)
                    {
                        continue;
                    }
                    replay.AnimatorParameterHashes.Add(parameter.nameHash);
                    replay.AnimatorParameterTypes[parameter.nameHash] = parameter.type;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the float only when the cached table lists this hash as a Float. A missing table,
        /// an unknown hash or a type mismatch all return without writing.
        /// </summary>
        private static void SetReplayAnimatorFloat(
            SPTVFXDemoController.ReplayActor replay,
            int hash,
            float value)
        {
            AnimatorControllerParameterType type;
            if (replay?.Animator == null ||
                replay.AnimatorParameterTypes == null ||
                !replay.AnimatorParameterTypes.TryGetValue(hash, out type) ||
                type != AnimatorControllerParameterType.Float)
            {
                return;
            }
            replay.Animator.SetFloat(hash, value);
        }

        /// <summary>
        /// Bool counterpart of the float setter, with the same type guard against the cached table.
        /// </summary>
        private static void SetReplayAnimatorBool(
            SPTVFXDemoController.ReplayActor replay,
            int hash,
            bool value)
        {
            AnimatorControllerParameterType type;
            if (replay?.Animator == null ||
                replay.AnimatorParameterTypes == null ||
                !replay.AnimatorParameterTypes.TryGetValue(hash, out type) ||
                type != AnimatorControllerParameterType.Bool)
            {
                return;
            }
            replay.Animator.SetBool(hash, value);
        }

        /// <summary>
        /// Writes recorded animator parameters that exist in the controller, blended toward the
        /// to-frame. Floats lerp by t, while ints and bools switch to the to-value at t 0.5.
        /// Because this runs after the inferred locomotion pass, a recorded value wins over an
        /// inferred one for the same hash.
        /// </summary>
        private static void ApplyRecordedAnimatorParameters(
            SPTVFXDemoController.ReplayActor replay,
            DemoActorState fromState,
            DemoActorState toState,
            float t)
        {
            Animator animator = replay != null ? replay.Animator : null;
            if (animator == null || fromState == null)
            {
                return;
            }
            // The cache must exist before the Contains check below. After this call
            // AnimatorParameterHashes is non-null, because replay itself was already checked.
            EnsureReplayAnimatorParameterCache(replay);

            List<DemoAnimatorParameterState> fromParameters =
                fromState.AnimatorParameters;
            if (fromParameters == null || fromParameters.Count == 0)
            {
                return;
            }

            Dictionary<int, DemoAnimatorParameterState> toLookup =
                GetAnimatorParameterLookup(toState);
            for (int i = 0; i < fromParameters.Count; i++)
            {
                DemoAnimatorParameterState fromParameter = fromParameters[i];
                if (!replay.AnimatorParameterHashes.Contains(fromParameter.Hash))
                {
                    continue;
                }

                DemoAnimatorParameterState toParameter;
                // The to-value is used only when the to-frame has the same hash with the same
                // recorded type. Otherwise the from-value is held for the whole interval.
                if (toLookup == null ||
                    !toLookup.TryGetValue(fromParameter.Hash, out toParameter) ||
                    toParameter.Type != fromParameter.Type)
                {
                    toParameter = fromParameter;
                }

                // The recorded type is cast to Unity's enum, so the stored number must match the
                // enum's values for the right branch to run.
                AnimatorControllerParameterType type = (AnimatorControllerParameterType)fromParameter.Type;
                if (type == AnimatorControllerParameterType.Float)
                {
                    animator.SetFloat(
                        fromParameter.Hash,
                        Mathf.Lerp(fromParameter.FloatValue, toParameter.FloatValue, t));
                }
                else if (type == AnimatorControllerParameterType.Int)
                {
                    animator.SetInteger(
                        fromParameter.Hash,
                        t < 0.5f ? fromParameter.IntValue : toParameter.IntValue);
                }
                else if (type == AnimatorControllerParameterType.Bool)
                {
                    animator.SetBool(
                        fromParameter.Hash,
                        t < 0.5f ? fromParameter.BoolValue : toParameter.BoolValue);
                }
                // Triggers are pulses, not continuous state, and are not replayed.
            }
        }

        /// <summary>
        /// Returns null when the state is null or has no parameters, which makes the caller hold
        /// every from-value.
        /// </summary>
        private static Dictionary<int, DemoAnimatorParameterState> GetAnimatorParameterLookup(
            DemoActorState state)
        {
            return state?.AnimatorParameters != null && state.AnimatorParameters.Count > 0
                ? ReplayAnimatorLookups.Get(state.AnimatorParameters)
                : null;
        }

        /// <summary>
        /// The weapon key is the item id when it is non-empty, otherwise the template, and
        /// otherwise an empty string. A null state also gives an empty string. For example, id ""
        /// with template "x" gives "x".
        /// </summary>
        private static string GetWeaponStateKey(DemoActorState state)
        {
            return state == null
                ? string.Empty
                : (string.IsNullOrEmpty(state.WeaponItemId) ? state.WeaponTemplate : state.WeaponItemId)
                  ?? string.Empty;
        }

        /// <summary>
        /// Picks which frame supplies weapon data. With equal keys, the from-frame is used if it
        /// has a weapon pose. With different keys, the from-frame holds until t 0.999, unless only
        /// the to-frame has a pose. Two frames whose keys are both empty count as equal.
        /// </summary>
        private static DemoActorState SelectReplayWeaponState(
            DemoActorState from,
            DemoActorState to,
            float t)
        {
            if (from == null)
            {
                return to;
            }
            if (to == null)
            {
                return from;
            }

            string fromKey = GetWeaponStateKey(from);
            string toKey = GetWeaponStateKey(to);
            if (string.Equals(fromKey, toKey, StringComparison.Ordinal))
            {
                return from.HasWeaponPose ? from : to;
            }

            if (t >= 0.999f)
            {
                return to;
            }

            if (from.HasWeaponPose || !to.HasWeaponPose)
            {
                return from;
            }
            return to;
        }

        /// <summary>
        /// True only when both frames have weapon poses and both of their keys equal the given
        /// non-empty key, which is when a blend between them stays on one weapon.
        /// </summary>
        private static bool CanInterpolateWeaponPose(
            DemoActorState from,
            DemoActorState to,
            string weaponKey)
        {
            return from != null &&
                   to != null &&
                   !string.IsNullOrEmpty(weaponKey) &&
                   from.HasWeaponPose &&
                   to.HasWeaponPose &&
                   string.Equals(GetWeaponStateKey(from), weaponKey, StringComparison.Ordinal) &&
                   string.Equals(GetWeaponStateKey(to), weaponKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Prefers a frame whose weapon key equals weaponKey. If both match, the from-frame is used
        /// until t 0.999. If neither matches, the choice falls back to SelectReplayWeaponState. An
        /// empty key gives null.
        /// </summary>
        private static DemoActorState SelectWeaponPoseSourceForKey(
            DemoActorState from,
            DemoActorState to,
            string weaponKey,
            float t)
        {
            if (string.IsNullOrEmpty(weaponKey))
            {
                return null;
            }

            bool fromMatches = from != null &&
                               string.Equals(GetWeaponStateKey(from), weaponKey, StringComparison.Ordinal);
            bool toMatches = to != null &&
                             string.Equals(GetWeaponStateKey(to), weaponKey, StringComparison.Ordinal);
            if (fromMatches && toMatches)
            {
                return t < 0.999f ? from : to;
            }
            if (fromMatches)
            {
                return from;
            }
            if (toMatches)
            {
                return to;
            }

            return SelectReplayWeaponState(from, to, t);
        }

        /// <summary>
        /// Poses the replay weapon's internal parts from recorded part transforms. Parts blend
        /// between frames only when both frames hold this weapon key and both have part data.
        /// Otherwise one frame's parts are applied as they are.
        /// </summary>
        private void ApplyRecordedWeaponPose(
            SPTVFXDemoController.ReplayActor replay,
            string weaponKey,
            string weaponTemplate,
            DemoActorState fromState,
            DemoActorState toState,
            float t,
            bool firstPersonWeaponView,
            bool smoothInternalWeaponParts,
            DemoActorState previousState = null,
            DemoActorState nextState = null)
        {
            if (replay?.Weapon == null || string.IsNullOrEmpty(weaponKey))
            {
                return;
            }

            bool interpolateInternalParts =
                fromState != null &&
                toState != null &&
                string.Equals(GetWeaponStateKey(fromState), weaponKey, StringComparison.Ordinal) &&
                string.Equals(GetWeaponStateKey(toState), weaponKey, StringComparison.Ordinal) &&
                fromState.WeaponTransforms != null &&
                fromState.WeaponTransforms.Count > 0 &&
                toState.WeaponTransforms != null &&
                toState.WeaponTransforms.Count > 0;
            DemoActorState weaponState = interpolateInternalParts
                ? fromState
                : SelectWeaponPoseSourceForKey(fromState, toState, weaponKey, t);
            // If the chosen source has no part data, this falls back to the to-frame when it holds
            // this key, and otherwise to the from-frame. Blending is turned off for the rest of
            // the call.
            if (weaponState?.WeaponTransforms == null || weaponState.WeaponTransforms.Count == 0)
            {
                weaponState = toState != null && string.Equals(
                        GetWeaponStateKey(toState),
                        weaponKey,
                        StringComparison.Ordinal)
                    ? toState
                    : fromState;
                interpolateInternalParts = false;
            }
            if (weaponState?.WeaponTransforms == null || weaponState.WeaponTransforms.Count == 0)
            {
                return;
            }

            // Part maps are cached per weapon key, not per weapon object. A map is built from
            // whichever weapon is attached the first time its key is seen.
            Dictionary<string, Transform> transformMap; if (!replay.WeaponTransformMaps.TryGetValue(weaponKey, out transformMap) || transformMap == null)
            {
                transformMap = BuildReplayWeaponTransformMap(replay.Weapon);
                replay.WeaponTransformMaps[weaponKey] = transformMap;
            }
            if (transformMap.Count == 0)
            {
                return;
            }
            // HashSet.Add returns true only the first time, so the mapping summary is logged once
            // per weapon key.
            if (replay.WeaponTransformMapsLogged.Add(weaponKey))
            {
                int exactMatches = weaponState.WeaponTransforms.Count(
                    (DemoBonePose pose) => !string.IsNullOrEmpty(pose.Path) && transformMap.ContainsKey(pose.Path));
                DemoLog(
                    "weapon transform mapping | actorId=" + replay.RecordedId +
                    " | template=" + weaponTemplate +
                    " | captured=" + weaponState.WeaponTransforms.Count +
                    " | replay=" + transformMap.Count +
                    " | exactMatches=" + exactMatches);
            }

            // The to, previous and next lookups are built only when blending. Otherwise they stay
            // null, so each toPart equals its fromPart and every blend below gives the from value.
            Dictionary<string, DemoBonePose> toPartLookup = interpolateInternalParts
                ? GetWeaponTransformLookup(toState)
                : null;
            Dictionary<string, DemoBonePose> previousPartLookup = interpolateInternalParts
                ? GetWeaponTransformLookup(previousState)
                : null;
            Dictionary<string, DemoBonePose> nextPartLookup = interpolateInternalParts
                ? GetWeaponTransformLookup(nextState)
                : null;
            foreach (DemoBonePose fromPart in weaponState.WeaponTransforms)
            {
                Transform transform;
                if (string.IsNullOrEmpty(fromPart.Path) ||
                    !transformMap.TryGetValue(fromPart.Path, out transform) ||
                    transform == null)
                {
                    continue;
                }

                DemoBonePose toPart;
                if (!interpolateInternalParts ||
                    toPartLookup == null ||
                    !toPartLookup.TryGetValue(fromPart.Path, out toPart))
                {
                    toPart = fromPart;
                }
                Vector3 localPosition;
                Quaternion localRotation;
                // When smoothing is off, parts take the from pose exactly. The active flag below
                // can still switch to the to-part at t 0.5.
                if (smoothInternalWeaponParts)
                {
                    DemoBonePose beforePart = fromPart;
                    DemoBonePose afterPart = toPart;
                    // Unlike skeleton bones, parts use the cubic path whenever both neighbouring
                    // frames contain the part. World pose flags are not checked here.
                    bool useNeighborhood = previousPartLookup != null &&
                        nextPartLookup != null &&
                        previousPartLookup.TryGetValue(fromPart.Path, out beforePart) &&
                        nextPartLookup.TryGetValue(fromPart.Path, out afterPart);
                    localPosition = useNeighborhood
                        ? InterpolateVectorCubic(
                            beforePart.LocalPosition,
                            fromPart.LocalPosition,
                            toPart.LocalPosition,
                            afterPart.LocalPosition,
                            t)
                        : Vector3.Lerp(fromPart.LocalPosition, toPart.LocalPosition, t);
                    localRotation = useNeighborhood
                        ? InterpolateQuaternionCubic(
                            beforePart.LocalRotation,
                            fromPart.LocalRotation,
                            toPart.LocalRotation,
                            afterPart.LocalRotation,
                            t)
                        : Quaternion.Slerp(fromPart.LocalRotation, toPart.LocalRotation, t);
                }
                else
                {
                    localPosition = fromPart.LocalPosition;
                    localRotation = fromPart.LocalRotation;
                }
                if ((transform.localPosition - localPosition).sqrMagnitude > 1e-8f)
                {
                    transform.localPosition = localPosition;
                }
                if (Quaternion.Angle(transform.localRotation, localRotation) > 0.001f)
                {
                    transform.localRotation = localRotation;
                }
                // Scale is never blended here. It uses the from scale, or the part's current scale
                // when the from-frame has none. The to-part only decides whether this block runs.
                if (fromPart.HasScale || toPart.HasScale)
                {
                    Vector3 localScale = fromPart.HasScale
                        ? fromPart.LocalScale
                        : transform.localScale;
                    // The reset applies only outside first-person view, only to parts whose path
                    // ends in ".generated(Clone)", and only when x is between 0.05 and 0.995 and y
                    // and z are within 0.02 of x. For example, (0.9, 0.9, 0.91) becomes (1,1,1),
                    // while (0.9, 0.95, 0.9) is kept.
                    if (!firstPersonWeaponView &&
                        !string.IsNullOrEmpty(fromPart.Path) &&
                        fromPart.Path.EndsWith(".generated(Clone)", StringComparison.Ordinal) &&
                        localScale.x > 0.05f &&
                        localScale.x < 0.995f &&
                        Mathf.Abs(localScale.x - localScale.y) < 0.02f &&
                        Mathf.Abs(localScale.x - localScale.z) < 0.02f)
                    {
                        // Generated clone parts can carry a uniform shrink
                        // that does not belong in third person; reset it.
                        localScale = Vector3.one;
                    }
                    if ((transform.localScale - localScale).sqrMagnitude > 1e-8f)
                    {
                        transform.localScale = localScale;
                    }
                }

                // The to-part's active flag is used only while blending and only from t 0.5. In
                // every other case the from-part decides.
                DemoBonePose active = interpolateInternalParts && t >= 0.5f
                    ? toPart
                    : fromPart;
                if (active.HasActiveState && transform.gameObject.activeSelf != active.Active)
                {
                    transform.gameObject.SetActive(active.Active);
                }
            }

        }

        /// <summary>
        /// Moves and turns the whole weapon root so that its visual anchor lands on the recorded
        /// anchor pose. The anchor is the first WeaponPrefab found among the weapon's children,
        /// including inactive ones, or else the weapon root itself. It is cached per weapon key.
        /// </summary>
        private static void AlignRecordedWeaponVisualAnchor(
            SPTVFXDemoController.ReplayActor replay,
            string weaponKey,
            DemoActorState fromState,
            DemoActorState toState,
            float t)
        {
            if (replay?.Weapon == null || string.IsNullOrEmpty(weaponKey))
            {
                return;
            }

            bool interpolate =
                fromState != null &&
                toState != null &&
                fromState.HasWeaponVisualAnchor &&
                toState.HasWeaponVisualAnchor &&
                string.Equals(GetWeaponStateKey(fromState), weaponKey, StringComparison.Ordinal) &&
                string.Equals(GetWeaponStateKey(toState), weaponKey, StringComparison.Ordinal);
            // While blending, the from-frame only serves the presence check. When not blending,
            // the anchor pose switches from the from-frame to the to-frame at t 0.5.
            DemoActorState active = interpolate || t < 0.5f
                ? fromState
                : toState;
            // If the chosen frame has no anchor pose, the to-frame is used without blending. If
            // that also has none, nothing moves.
            if (active == null || !active.HasWeaponVisualAnchor)
            {
                active = toState;
                interpolate = false;
            }
            if (active == null || !active.HasWeaponVisualAnchor)
            {
                return;
            }

            Transform anchor; if (!replay.WeaponVisualAnchors.TryGetValue(weaponKey, out anchor) || anchor == null)
            {
                WeaponPrefab authoredPrefab =
                    replay.Weapon.GetComponentInChildren<WeaponPrefab>(true);
                anchor = authoredPrefab != null
                    ? authoredPrefab.transform
                    : replay.Weapon.transform;
                replay.WeaponVisualAnchors[weaponKey] = anchor;
            }

            Vector3 targetPosition = interpolate
                ? Vector3.Lerp(
                    fromState.WeaponVisualAnchorPosition,
                    toState.WeaponVisualAnchorPosition,
                    t)
                : active.WeaponVisualAnchorPosition;
            Quaternion targetRotation = interpolate
                ? Quaternion.Slerp(
                    fromState.WeaponVisualAnchorRotation,
                    toState.WeaponVisualAnchorRotation,
                    t)
                : active.WeaponVisualAnchorRotation;
            // The root is rotated first, because turning the root also moves a child anchor. The
            // position gap is then measured from the anchor's new position, so both steps together
            // put the anchor exactly on the target.
            Quaternion delta = targetRotation * Quaternion.Inverse(anchor.rotation);
            replay.Weapon.transform.rotation = delta * replay.Weapon.transform.rotation;
            replay.Weapon.transform.position += targetPosition - anchor.position;
        }

        /// <summary>
        /// Places the third-person weapon at its recorded offset from a body mount bone. It returns
        /// false without moving anything when the weapon or body is missing, when neither frame has
        /// a weapon pose with a world-space mount pose, or when no mount bone can be resolved.
        /// </summary>
        private bool TryAttachThirdPersonWeaponToMount(
            SPTVFXDemoController.ReplayActor replay,
            DemoActorState from,
            DemoActorState to,
            float t)
        {
            if (replay?.Weapon == null || replay.Body == null)
            {
                return false;
            }

            DemoBonePose? fromMount = FindRecordedWeaponMountPose(from);
            DemoBonePose? toMount = FindRecordedWeaponMountPose(to);
            bool hasFromMount = from != null && from.HasWeaponPose && fromMount.HasValue && fromMount.Value.HasWorldPose;
            bool hasToMount = to != null && to.HasWeaponPose && toMount.HasValue && toMount.Value.HasWorldPose;
            if (!hasFromMount && !hasToMount)
            {
                return false;
            }

            Transform mount = ResolveReplayWeaponMount(replay);
            if (mount == null)
            {
                return false;
            }
            // These local blend endpoints use any mount pose that was found, including one without
            // world data, while the offsets below need world data. If only one frame has a mount,
            // both endpoints are that pose and t has no effect.
            DemoBonePose activeMount = fromMount.HasValue ? fromMount.Value : toMount.Value;
            DemoBonePose inactiveMount = toMount.HasValue ? toMount.Value : fromMount.Value;

            // Drive the mount bone from its recorded local pose, then place the
            // weapon at its recorded offset from that bone.
            mount.localPosition = Vector3.Lerp(
                activeMount.LocalPosition,
                inactiveMount.LocalPosition,
                t);
            mount.localRotation = Quaternion.Slerp(
                activeMount.LocalRotation,
                inactiveMount.LocalRotation,
                t);

            Vector3 localOffset;
            Quaternion localRot;
            // The weapon's pose is expressed in the mount bone's recorded frame: the inverse of
            // the bone's world rotation times the weapon's offset from the bone. For example, a
            // bone at (1,0,0) with identity rotation and a weapon at (1,0.2,0) give an offset of
            // (0,0.2,0).
            if (hasFromMount && hasToMount)
            {
                DemoBonePose fromB = fromMount.Value;
                DemoBonePose toB = toMount.Value;
                Vector3 fromOffset = Quaternion.Inverse(fromB.WorldRotation) *
                    (from.WeaponPosition - fromB.WorldPosition);
                Vector3 toOffset = Quaternion.Inverse(toB.WorldRotation) *
                    (to.WeaponPosition - toB.WorldPosition);
                localOffset = Vector3.Lerp(fromOffset, toOffset, t);

                Quaternion fromRot = Quaternion.Inverse(fromB.WorldRotation) *
                    from.WeaponRotation;
                Quaternion toRot = Quaternion.Inverse(toB.WorldRotation) *
                    to.WeaponRotation;
                localRot = Quaternion.Slerp(fromRot, toRot, t);
            }
            else
            {
                // With a mount in only one frame, that frame's offset is held for the whole
                // interval.
                DemoActorState src = hasFromMount ? from : to;
                DemoBonePose b = hasFromMount ? fromMount.Value : toMount.Value;
                Quaternion inv = Quaternion.Inverse(b.WorldRotation);
                localOffset = inv * (src.WeaponPosition - b.WorldPosition);
                localRot = inv * src.WeaponRotation;
            }

            // The offset is applied from the live mount after it has been posed above, so the
            // weapon follows the mount bone's current world pose.
            replay.Weapon.transform.SetPositionAndRotation(
                mount.position + mount.rotation * localOffset,
                mount.rotation * localRot);
            if (!replay.ThirdPersonWeaponMountLogged)
            {
                replay.ThirdPersonWeaponMountLogged = true;
                DemoLog(
                    "weapon mounted to body bone | actorId=" + replay.RecordedId +
                    " | mount=" + mount.name +
                    " | localOffset=" + localOffset.ToString("F4"));
            }
            return true;
        }

        /// <summary>
        /// Returns the first weapon grip bone whose path ends with ThirdPersonWeaponMountSuffix,
        /// compared ordinally. It returns null when the state, its grip list or any matching entry
        /// is missing.
        /// </summary>
        private static DemoBonePose? FindRecordedWeaponMountPose(DemoActorState state)
        {
            List<DemoBonePose> gripBones = state?.WeaponGripBones;
            if (gripBones == null)
            {
                return null;
            }
            for (int i = 0; i < gripBones.Count; i++)
            {
                DemoBonePose pose = gripBones[i];
                if (!string.IsNullOrEmpty(pose.Path) &&
                    pose.Path.EndsWith(ThirdPersonWeaponMountSuffix, StringComparison.Ordinal))
                {
                    return pose;
                }
            }
            return null;
        }
    }
}
