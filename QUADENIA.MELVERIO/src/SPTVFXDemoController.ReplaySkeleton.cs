/*
 * Maps recorded bone poses onto a replay actor's live skeleton and drives the viewer camera during
 * playback. Each ReplayActor carries caches that these methods fill on first use and then reuse:
 * the weapon mount, the hands, grip and body bone maps, and the skeleton and death-pose usability
 * verdicts. The Apply methods blend one recorded state toward the next by t, matching bones by
 * path string. Recorded body paths are rewritten into the same "$ROOT/..." form that
 * BuildReplayBoneMap gives its keys, so the two sides can be matched. ApplyViewerCamera picks a
 * camera behaviour from the viewer mode and otherwise runs a smoothed orbit around the selected
 * actor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns the first body bone whose key ends with ThirdPersonWeaponMountSuffix, using
        /// ordinal comparison, and caches it on the replay actor. If several keys match, the
        /// dictionary's enumeration order decides which one wins. When no bone matches, the method
        /// returns null, and it keeps returning null on later calls.
        /// </summary>
        private static Transform ResolveReplayWeaponMount(ReplayActor replay)
        {
            if (replay.ThirdPersonWeaponMountResolved)
            {
                return replay.ThirdPersonWeaponMount;
            }
            // The flag is set before the search, so a miss is cached too and the bone scan runs at
            // most once per actor.
            replay.ThirdPersonWeaponMountResolved = true;
            Dictionary<string, Transform> bones = replay.Body?.SkeletonRootJoint?.Bones;
            if (bones != null)
            {
                foreach (KeyValuePair<string, Transform> pair in bones)
                {
                    if (pair.Value != null && !string.IsNullOrEmpty(pair.Key) && pair.Key.EndsWith(ThirdPersonWeaponMountSuffix, StringComparison.Ordinal))
                    {
                        replay.ThirdPersonWeaponMount = pair.Value;
                        break;
                    }
                }
            }
            return replay.ThirdPersonWeaponMount;
        }

        /// <summary>
        /// Blends the first-person hand bones from fromState toward toState by t, where 0 gives the
        /// source pose and 1 the target pose. Bones are matched by exact recorded path against a
        /// map built from SkeletonHands.Bones, and that map is cached on the replay actor.
        /// </summary>
        private void ApplyRecordedHandsPose(ReplayActor replay, DemoActorState fromState, DemoActorState toState, float t)
        {
            if (replay?.Body == null)
            {
                return;
            }
            List<DemoBonePose> from = fromState != null ? fromState.HandsBones : null;
            List<DemoBonePose> to = toState != null ? toState.HandsBones : null;
            // If the source state has no hand bones but the target does, the target list becomes
            // the source and t is forced to 1. The first state that has data is therefore shown as
            // it is, with no blend from nothing.
            if (from == null || from.Count == 0)
            {
                if (to != null && to.Count > 0)
                {
                    from = to;
                    t = 1f;
                }
            }
            if (from == null || from.Count == 0)
            {
                return;
            }
            // The map is built only while it is null. If it comes out empty, it stays cached as
            // empty and the Count check below returns early on every later call for this actor.
            if (replay.HandsBoneMap == null)
            {
                replay.HandsBoneMap = new Dictionary<string, Transform>(StringComparer.Ordinal);
                Dictionary<string, Transform> bones = replay.Body.SkeletonHands?.Bones;
                if (bones != null)
                {
                    foreach (KeyValuePair<string, Transform> pair in bones)
                    {
                        // Empty keys and null transforms are skipped, and on a duplicate key the
                        // first entry is kept.
                        if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null && !replay.HandsBoneMap.ContainsKey(pair.Key))
                        {
                            replay.HandsBoneMap.Add(pair.Key, pair.Value);
                        }
                    }
                }
            }
            if (replay.HandsBoneMap.Count == 0)
            {
                return;
            }
            // Logs once per actor how many captured hand paths have an exact match in the replay
            // skeleton, which helps diagnose path mismatches.
            if (!replay.HandsBoneMapLogged)
            {
                replay.HandsBoneMapLogged = true;
                int exact = from.Count(pose => !string.IsNullOrEmpty(pose.Path) && replay.HandsBoneMap.ContainsKey(pose.Path));
                DemoLog("first-person hand skeleton mapping | actorId=" + replay.RecordedId + " | captured=" + from.Count.ToString() + " | replay=" + replay.HandsBoneMap.Count.ToString() + " | exactMatches=" + exact.ToString());
            }
            // A target lookup keyed by path. A bone missing from toState uses its own source pose
            // as the target, so it holds still for the whole blend.
            Dictionary<string, DemoBonePose> poseLookup = GetHandsBoneLookup(toState);
            foreach (DemoBonePose sourcePose in from)
            {
                Transform target;
                if (string.IsNullOrEmpty(sourcePose.Path) || !replay.HandsBoneMap.TryGetValue(sourcePose.Path, out target) || target == null)
                {
                    continue;
                }
                if (poseLookup == null || !poseLookup.TryGetValue(sourcePose.Path, out DemoBonePose targetPose))
                {
                    targetPose = sourcePose;
                }
                // If either side has a world pose, both position and rotation are blended in world
                // space. A missing source falls back to the bone's current transform, and a
                // missing target falls back to the source. Example: the source has a world pose
                // and the target does not, so to3 equals from3 and the bone stays at the source
                // position for any t.
                if (sourcePose.HasWorldPose || targetPose.HasWorldPose)
                {
                    Vector3 from3 = sourcePose.HasWorldPose ? (Vector3)sourcePose.WorldPosition : target.position;
                    Vector3 to3 = targetPose.HasWorldPose ? (Vector3)targetPose.WorldPosition : from3;
                    Quaternion rotFrom = sourcePose.HasWorldPose ? (Quaternion)sourcePose.WorldRotation : target.rotation;
                    Quaternion rotTo = targetPose.HasWorldPose ? (Quaternion)targetPose.WorldRotation : rotFrom;
                    target.SetPositionAndRotation(Vector3.Lerp(from3, to3, t), Quaternion.Slerp(rotFrom, rotTo, t));
                }
                else
                {
                    target.localPosition = Vector3.Lerp(sourcePose.LocalPosition, targetPose.LocalPosition, t);
                    target.localRotation = Quaternion.Slerp(sourcePose.LocalRotation, targetPose.LocalRotation, t);
                }
                // Scale is only written when at least one side recorded it, so bones without scale
                // data keep their current localScale.
                if (sourcePose.HasScale || targetPose.HasScale)
                {
                    Vector3 fromScale = sourcePose.HasScale ? (Vector3)sourcePose.LocalScale : target.localScale;
                    Vector3 toScale = targetPose.HasScale ? (Vector3)targetPose.LocalScale : fromScale;
                    target.localScale = Vector3.Lerp(fromScale, toScale, t);
                }
                // Active state cannot be blended, so it switches at the midpoint. With t = 0.49
                // the source flag is used, and with t = 0.5 the target flag is used.
                DemoBonePose activeSource = t < 0.5f ? sourcePose : targetPose;
                if (activeSource.HasActiveState && target.gameObject.activeSelf != activeSource.Active)
                {
                    target.gameObject.SetActive(activeSource.Active);
                }
            }
        }

        /// <summary>
        /// Works the same way as ApplyRecordedHandsPose, but for WeaponGripBones. Its path map is
        /// built from the body's SkeletonRootJoint bones and cached separately in
        /// WeaponGripBoneMap, with its own flag for the one-time log.
        /// </summary>
        private void ApplyRecordedWeaponGripPose(ReplayActor replay, DemoActorState fromState, DemoActorState toState, float t)
        {
            if (replay?.Body == null)
            {
                return;
            }
            List<DemoBonePose> from = fromState != null ? fromState.WeaponGripBones : null;
            List<DemoBonePose> to = toState != null ? toState.WeaponGripBones : null;
            if (from == null || from.Count == 0)
            {
                if (to != null && to.Count > 0)
                {
                    from = to;
                    t = 1f;
                }
            }
            if (from == null || from.Count == 0)
            {
                return;
            }
            if (replay.WeaponGripBoneMap == null)
            {
                replay.WeaponGripBoneMap = new Dictionary<string, Transform>(StringComparer.Ordinal);
                Dictionary<string, Transform> bones = replay.Body.SkeletonRootJoint?.Bones;
                if (bones != null)
                {
                    foreach (KeyValuePair<string, Transform> pair in bones)
                    {
                        if (!string.IsNullOrEmpty(pair.Key) && pair.Value != null && !replay.WeaponGripBoneMap.ContainsKey(pair.Key))
                        {
                            replay.WeaponGripBoneMap.Add(pair.Key, pair.Value);
                        }
                    }
                }
            }
            if (replay.WeaponGripBoneMap.Count == 0)
            {
                return;
            }
            if (!replay.WeaponGripBoneMapLogged)
            {
                replay.WeaponGripBoneMapLogged = true;
                int exact = from.Count(pose => !string.IsNullOrEmpty(pose.Path) && replay.WeaponGripBoneMap.ContainsKey(pose.Path));
                DemoLog("weapon grip skeleton mapping | actorId=" + replay.RecordedId + " | captured=" + from.Count.ToString() + " | replay=" + replay.WeaponGripBoneMap.Count.ToString() + " | exactMatches=" + exact.ToString());
            }
            Dictionary<string, DemoBonePose> poseLookup = GetWeaponGripBoneLookup(toState);
            foreach (DemoBonePose sourcePose in from)
            {
                Transform target;
                if (string.IsNullOrEmpty(sourcePose.Path) || !replay.WeaponGripBoneMap.TryGetValue(sourcePose.Path, out target) || target == null)
                {
                    continue;
                }
                if (poseLookup == null || !poseLookup.TryGetValue(sourcePose.Path, out DemoBonePose targetPose))
                {
                    targetPose = sourcePose;
                }
                if (sourcePose.HasWorldPose || targetPose.HasWorldPose)
                {
                    Vector3 from3 = sourcePose.HasWorldPose ? (Vector3)sourcePose.WorldPosition : target.position;
                    Vector3 to3 = targetPose.HasWorldPose ? (Vector3)targetPose.WorldPosition : from3;
                    Quaternion rotFrom = sourcePose.HasWorldPose ? (Quaternion)sourcePose.WorldRotation : target.rotation;
                    Quaternion rotTo = targetPose.HasWorldPose ? (Quaternion)targetPose.WorldRotation : rotFrom;
                    target.SetPositionAndRotation(Vector3.Lerp(from3, to3, t), Quaternion.Slerp(rotFrom, rotTo, t));
                }
                else
                {
                    target.localPosition = Vector3.Lerp(sourcePose.LocalPosition, targetPose.LocalPosition, t);
                    target.localRotation = Quaternion.Slerp(sourcePose.LocalRotation, targetPose.LocalRotation, t);
                }
                if (sourcePose.HasScale || targetPose.HasScale)
                {
                    Vector3 fromScale = sourcePose.HasScale ? (Vector3)sourcePose.LocalScale : target.localScale;
                    Vector3 toScale = targetPose.HasScale ? (Vector3)targetPose.LocalScale : fromScale;
                    target.localScale = Vector3.Lerp(fromScale, toScale, t);
                }
                DemoBonePose activeSource = t < 0.5f ? sourcePose : targetPose;
                if (activeSource.HasActiveState && target.gameObject.activeSelf != activeSource.Active)
                {
                    target.gameObject.SetActive(activeSource.Active);
                }
            }
        }

        /// <summary>
        /// Each kind of bone list (hands, grip, weapon transforms, body) has its own lookup holder.
        /// A null state passes a null list to Get.
        /// </summary>
        private static Dictionary<string, DemoBonePose> GetHandsBoneLookup(DemoActorState state)
        {
            return ReplayHandsLookups.Get(state?.HandsBones);
        }

        private static Dictionary<string, DemoBonePose> GetWeaponGripBoneLookup(DemoActorState state)
        {
            return ReplayGripLookups.Get(state?.WeaponGripBones);
        }

        private static Dictionary<string, DemoBonePose> GetWeaponTransformLookup(DemoActorState state)
        {
            return ReplayWeaponLookups.Get(state?.WeaponTransforms);
        }

        /// <summary>
        /// Maps every descendant of the weapon, including inactive ones, by a key of the form
        /// "$ROOT/&lt;relative path&gt;". The root itself and any transform that
        /// ShouldExcludeWeaponTransform rejects are left out. When two siblings share a name and so
        /// produce the same path, the first one found is kept. A null weapon gives an empty map.
        /// </summary>
        private static Dictionary<string, Transform> BuildReplayWeaponTransformMap(GameObject weapon)
        {
            Dictionary<string, Transform> explicitMap = new Dictionary<string, Transform>(StringComparer.Ordinal);
            if (weapon == null)
            {
                return explicitMap;
            }
            Transform root = weapon.transform;
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                if (transform == null || transform == root || ShouldExcludeWeaponTransform(transform))
                {
                    continue;
                }
                string path = "$ROOT/" + RelativeTransformPath(root, transform);
                if (!explicitMap.ContainsKey(path))
                {
                    explicitMap.Add(path, transform);
                }
            }
            return explicitMap;
        }

        private static Dictionary<string, DemoBonePose> GetBoneLookup(DemoActorState state)
        {
            return ReplayBodyLookups.Get(state?.Bones);
        }

        /// <summary>
        /// Rewrites a recorded path into the key form used by BuildReplayBoneMap. Everything up to
        /// and including the first "Base Human" or "BaseHuman" segment is dropped. Examples:
        /// "Armature/Base Human/Pelvis" becomes "$ROOT/Pelvis", "X/BaseHuman" becomes "$ROOT", and
        /// "Pelvis/Spine" becomes "$ROOT/Pelvis/Spine". Null, empty and paths already in "$ROOT"
        /// form come back unchanged.
        /// </summary>
        private static string CanonicalizeRecordedBonePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path == "$ROOT" || path.StartsWith("$ROOT/", StringComparison.Ordinal))
            {
                return path;
            }
            string[] segments = path.Split('/');
            int rootIndex = Array.FindIndex(segments, value => value == "Base Human" || value == "BaseHuman");
            if (rootIndex >= 0)
            {
                return rootIndex == segments.Length - 1
                    ? "$ROOT"
                    : "$ROOT/" + string.Join("/", segments.Skip(rootIndex + 1).ToArray());
            }
            return "$ROOT/" + path;
        }

        /// <summary>
        /// Decides whether the recorded body bones match this native replay skeleton well enough to
        /// drive it. Non-native actors and cases with no bones on either side return false before
        /// the cache is read or written. Otherwise the verdict is computed once and stored on the
        /// actor.
        /// </summary>
        private static bool HasUsableRecordedSkeleton(ReplayActor replay, List<DemoBonePose> fromBones, List<DemoBonePose> toBones)
        {
            if (replay == null || !replay.IsNative)
            {
                return false;
            }
            List<DemoBonePose> source = fromBones != null && fromBones.Count > 0 ? fromBones : toBones;
            if (source == null || source.Count == 0)
            {
                return false;
            }
            if (replay.RecordedSkeletonUsable.HasValue)
            {
                return replay.RecordedSkeletonUsable.Value;
            }
            // The body bone map is built lazily here and shared with any other code that reads
            // replay.BoneMap.
            if (replay.BoneMap == null)
            {
                replay.BoneMap = BuildReplayBoneMap(replay);
            }
            int exact = source.Count(value => !string.IsNullOrEmpty(value.Path) && replay.BoneMap.ContainsKey(CanonicalizeRecordedBonePath(value.Path)));
            // At least min(8, count) canonical paths must match. With 5 recorded bones, all 5 must
            // match. With 100 recorded bones, 8 matches are enough.
            replay.RecordedSkeletonUsable = exact >= Mathf.Min(8, source.Count);
            return replay.RecordedSkeletonUsable.Value;
        }

        /// <summary>
        /// True when the state is flagged as full body. Otherwise it uses a heuristic: at least 40
        /// bones, with both an "LThigh" and an "RThigh" path found by case-insensitive substring
        /// match.
        /// </summary>
        private static bool IsFullBodyPose(DemoActorState state)
        {
            if (state == null)
            {
                return false;
            }
            if (state.FullBodyPose)
            {
                return true;
            }
            return state.Bones != null
                && state.Bones.Count >= 40
                && state.Bones.Any(b => b.Path != null && b.Path.IndexOf("LThigh", StringComparison.OrdinalIgnoreCase) >= 0)
                && state.Bones.Any(b => b.Path != null && b.Path.IndexOf("RThigh", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Checks once per actor whether the recorded frames show a visible death, and caches the
        /// result on the replay actor. It walks the actor's states in order. For the primary actor
        /// it uses the dedicated PrimaryActorFrames when they exist; otherwise it searches each
        /// project frame for the actor.
        /// </summary>
        private bool HasUsableRecordedDeathPose(string actorId, ReplayActor replay)
        {
            if (replay.RecordedDeathPoseUsable.HasValue)
            {
                return replay.RecordedDeathPoseUsable.Value;
            }
            DemoActorState last = null;
            bool recordedDeath = false;
            bool sufficient = false;
            foreach (DemoActorState state in string.Equals(actorId, _project.PrimaryActorId, StringComparison.Ordinal) && _project.PrimaryActorFrames != null
                ? _project.PrimaryActorFrames.Select(frame => frame.Actor)
                : _project.Frames.Select(frame => FindActorState(frame, actorId)))
            {
                if (state == null)
                {
                    continue;
                }
                // Alive states only update the reference pose. That reference is the last alive
                // state that had bones.
                if (state.Alive)
                {
                    if (state.Bones != null && state.Bones.Count > 0)
                    {
                        last = state;
                    }
                    continue;
                }
                // A dead state that has any death-pose bone (pelvis, spine, legs and so on) is
                // accepted at once.
                recordedDeath = true;
                if (state.Bones != null && state.Bones.Any(bone => !string.IsNullOrEmpty(bone.Path) && IsDeathPoseBone(bone.Path)))
                {
                    sufficient = true;
                    break;
                }
                if (last == null)
                {
                    continue;
                }
                // Otherwise, a large root change from the last alive pose is enough. Examples: the
                // rotation differs by more than 25 degrees, or the height changes by more than
                // 0.30 units, such as a 0.4 drop.
                if (Quaternion.Angle(last.Rotation, state.Rotation) > 25f || Mathf.Abs(((Vector3)last.Position).y - ((Vector3)state.Position).y) > 0.30f)
                {
                    sufficient = true;
                    break;
                }
                if (last.Bones == null || state.Bones == null)
                {
                    continue;
                }
                Dictionary<string, DemoBonePose> before = last.Bones.Where(b => !string.IsNullOrEmpty(b.Path)).GroupBy(b => b.Path).ToDictionary(g => g.Key, g => g.First());
                int meaningful = 0;
                foreach (DemoBonePose bone in state.Bones)
                {
                    if (string.IsNullOrEmpty(bone.Path) || !IsDeathPoseBone(bone.Path) || !before.TryGetValue(bone.Path, out DemoBonePose old))
                    {
                        continue;
                    }
                    if (Quaternion.Angle(old.LocalRotation, bone.LocalRotation) > 18f || Vector3.Distance(old.LocalPosition, bone.LocalPosition) > 0.06f)
                    {
                        meaningful++;
                    }
                    if (meaningful >= 2)
                    {
                        sufficient = true;
                        break;
                    }
                }
                if (sufficient)
                {
                    break;
                }
            }
            // An actor that never died in the recording counts as usable, because there is no
            // death pose to doubt. The result is logged once, together with the verdict.
            replay.RecordedDeathPoseUsable = !recordedDeath || sufficient;
            DemoLog("recorded death-pose audit | actorId=" + actorId + " | deathRecorded=" + recordedDeath + " | usable=" + replay.RecordedDeathPoseUsable.Value);
            return replay.RecordedDeathPoseUsable.Value;
        }

        /// <summary>
        /// Case-insensitive substring test against lower-body, spine and neck names. For example,
        /// "$ROOT/Pelvis/Spine1" matches. Callers pass only non-empty paths.
        /// </summary>
        private static bool IsDeathPoseBone(string path)
        {
            string normalized = path.ToLowerInvariant();
            return normalized.Contains("pelvis") || normalized.Contains("hips") || normalized.Contains("spine") || normalized.Contains("thigh") || normalized.Contains("calf") || normalized.Contains("knee") || normalized.Contains("foot") || normalized.Contains("neck");
        }

        /// <summary>
        /// Builds the path-to-transform map for the replay body. An actor-driven imported animation
        /// player on the proxy supplies its bones directly. Otherwise the map covers the canonical
        /// skeleton root under Body (or Proxy when Body is null), keyed "$ROOT" for the root and
        /// "$ROOT/&lt;relative path&gt;" for its canonical descendants.
        /// </summary>
        private static Dictionary<string, Transform> BuildReplayBoneMap(ReplayActor replay)
        {
            SPTVFXImportedAnimationPlayer prepared = replay.Proxy?.GetComponent<SPTVFXImportedAnimationPlayer>();
            if (prepared != null && prepared.ActorDriven)
            {
                return ModelActorData.Bones(prepared);
            }
            Dictionary<string, Transform> bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            Transform root = FindCanonicalSkeletonRoot(replay.Body != null ? replay.Body.transform : replay.Proxy?.transform);
            if (root == null)
            {
                return bones;
            }
            foreach (Transform itr in root.GetComponentsInChildren<Transform>(true))
            {
                if (itr == null || (itr != root && !IsCanonicalReplayTransform(itr)))
                {
                    continue;
                }
                bool weapon = false;
                // Walks the ancestors up to, but not including, the root. A transform under any
                // parent whose name contains "weapon" or "holster" is excluded, so attached gear
                // never enters the body map. The transform's own name is not tested here.
                for (Transform parent = itr.parent; parent != null && parent != root; parent = parent.parent)
                {
                    if (parent.name.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) >= 0 || parent.name.IndexOf("holster", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        weapon = true;
                        break;
                    }
                }
                if (weapon)
                {
                    continue;
                }
                string path = itr == root ? "$ROOT" : "$ROOT/" + RelativeTransformPath(root, itr);
                // Duplicate paths keep the first transform found in hierarchy order.
                if (!string.IsNullOrEmpty(path) && !bones.ContainsKey(path))
                {
                    bones.Add(path, itr);
                }
            }
            return bones;
        }
        /// <summary>
        /// Positions Camera.main each frame according to _viewerMode. It needs a ready replay
        /// world, a main camera and at least one frame. Driver mode has its own camera handling.
        /// Every other mode first restores the driver camera state, and Freecam and
        /// ActorPovExperimental leave the camera untouched after that.
        /// </summary>
        private void ApplyViewerCamera()
        {
            if (!_replayWorldReady || Camera.main == null || _project.Frames.Count == 0)
            {
                return;
            }
            if (_viewerMode == DemoViewerMode.Driver)
            {
                ApplyDriverReplayCamera();
                return;
            }
            RestoreDriverReplayCamera();
            if (_viewerMode == DemoViewerMode.Freecam || _viewerMode == DemoViewerMode.ActorPovExperimental)
            {
                return;
            }
            // The world-frame pair and its blend factor serve as the fallback source for
            // recorded-camera mode.
            FindWorldFrames(_playhead, out DemoWorldFrame a, out DemoWorldFrame b, out float t);
            if (_viewerMode == DemoViewerMode.RecordedCamera)
            {
                FindPoseFrames(_project.PrimaryWeaponFrames, _playhead,
                    ref _primaryWeaponFrameCursorLower, ref _primaryWeaponFrameCursorTime,
                    out DemoPoseFrame cameraBefore, out DemoPoseFrame cameraA, out DemoPoseFrame cameraB, out DemoPoseFrame cameraAfter, out float cameraT);
                // The primary weapon pose frames drive a cubic path only when both bracketing
                // frames have a positive FOV; a zero FOV marks a frame with no camera data. At the
                // ends of the track, the missing before or after frame is replaced by the nearest
                // endpoint. Otherwise the camera blends linearly between the world frames.
                bool cameraFresh = cameraA != null && cameraB != null && cameraA.CameraFov > 0f && cameraB.CameraFov > 0f;
                Vector3 position = cameraFresh
                    ? InterpolateVectorCubic(
                        (Vector3)(cameraBefore != null ? cameraBefore.CameraPosition : cameraA.CameraPosition),
                        (Vector3)cameraA.CameraPosition,
                        (Vector3)cameraB.CameraPosition,
                        (Vector3)(cameraAfter != null ? cameraAfter.CameraPosition : cameraB.CameraPosition),
                        cameraT)
                    : Vector3.Lerp(a.CameraPosition, b.CameraPosition, t);
                Quaternion rotation = cameraFresh
                    ? InterpolateQuaternionCubic(
                        (Quaternion)(cameraBefore != null ? cameraBefore.CameraRotation : cameraA.CameraRotation),
                        (Quaternion)cameraA.CameraRotation,
                        (Quaternion)cameraB.CameraRotation,
                        (Quaternion)(cameraAfter != null ? cameraAfter.CameraRotation : cameraB.CameraRotation),
                        cameraT)
                    : Quaternion.Slerp(a.CameraRotation, b.CameraRotation, t);
                Camera.main.transform.SetPositionAndRotation(position, rotation);
                Camera.main.fieldOfView = cameraFresh ? Mathf.Lerp(cameraA.CameraFov, cameraB.CameraFov, cameraT) : Mathf.Lerp(a.CameraFov, b.CameraFov, t);
                float near = cameraFresh ? Mathf.Lerp(cameraA.CameraNearClipPlane, cameraB.CameraNearClipPlane, cameraT) : Mathf.Lerp(a.CameraNearClipPlane, b.CameraNearClipPlane, t);
                float far = cameraFresh ? Mathf.Lerp(cameraA.CameraFarClipPlane, cameraB.CameraFarClipPlane, cameraT) : Mathf.Lerp(a.CameraFarClipPlane, b.CameraFarClipPlane, t);
                // Clip planes are only written when the blended value is positive, so frames
                // without clip data keep the camera's current planes.
                if (near > 0f)
                {
                    Camera.main.nearClipPlane = near;
                }
                if (far > 0f)
                {
                    Camera.main.farClipPlane = far;
                }
                ApplyReplayOptic(a, b, t);
                return;
            }
            if (_viewerMode == DemoViewerMode.DollyCamera)
            {
                ApplyDollyCamera(Camera.main, _cameraOnlyPlaying ? _cameraOnlyPlayhead : _playhead);
                return;
            }
            if (_viewerMode == DemoViewerMode.BoneCamera)
            {
                ApplyBoneCamera(Camera.main);
                return;
            }
            // In the remaining mode, the follow orbit, the camera circles the selected actor's
            // proxy.
            GameObject actor = GetSelectedReplayActor()?.Proxy;
            if (actor == null)
            {
                return;
            }
            // The orbit centre is 1.25 units above the actor's pivot.
            Vector3 focus = actor.transform.position + Vector3.up * 1.25f;
            // The first-time setup puts the camera behind the actor, at the actor's yaw plus 180.
            // The distance defaults to 3.6 when unset and is clamped to 1.5–8. Later scrolling
            // allows a range of 1.5–10.
            if (!_followOrbitInitialized)
            {
                _followDistance = Mathf.Clamp(_followDistance <= 0f ? 3.6f : _followDistance, 1.5f, 8f);
                _followYaw = actor.transform.eulerAngles.y + 180f;
                _followPitch = 8f;
                _followOrbitUserControlled = false;
                _lastFollowOrbitInputTime = Time.unscaledTime;
                _followOrbitInitialized = true;
            }
            // Mouse input is read only when the panel is closed or the right-button camera latch
            // is held. Any movement hands the orbit to the user and restarts the idle timer.
            if (!IsOpen || _rmbCameraLatch)
            {
                float mx = Input.GetAxis("Mouse X");
                float my = Input.GetAxis("Mouse Y");
                float scroll = Input.GetAxis("Mouse ScrollWheel");
                if (Mathf.Abs(mx) > 0.001f || Mathf.Abs(my) > 0.001f || Mathf.Abs(scroll) > 0.0001f)
                {
                    _followOrbitUserControlled = true;
                    _lastFollowOrbitInputTime = Time.unscaledTime;
                }
                if (_followOrbitUserControlled)
                {
                    _followYaw += mx * MELVERIOPlugin.CameraLookSensitivity.Value;
                    _followPitch = Mathf.Clamp(_followPitch - my * MELVERIOPlugin.CameraLookSensitivity.Value, -75f, 75f);
                    _followDistance = Mathf.Clamp(_followDistance - scroll * 2f, 1.5f, 10f);
                }
            }
            // With auto aim-centre on, the orbit returns to automatic after 4 seconds without
            // input.
            if (_followAutoAimCenter && Time.unscaledTime - _lastFollowOrbitInputTime > 4f)
            {
                _followOrbitUserControlled = false;
            }
            // In automatic mode the camera follows the actor's aim from behind. The aim pitch is
            // mapped from 0–360 to a signed angle, so 350 becomes -10. When auto aim-centre is on,
            // that angle is negated and clamped to ±55.
            if (!_followOrbitUserControlled)
            {
                Quaternion aim = GetSelectedActorAimRotation(actor.transform);
                Vector3 euler = aim.eulerAngles;
                float aimPitch = euler.x > 180f ? euler.x - 360f : euler.x;
                _followYaw = euler.y + 180f;
                if (_followAutoAimCenter)
                {
                    _followPitch = Mathf.Clamp(-aimPitch, -55f, 55f);
                }
            }
            Quaternion orbit = Quaternion.Euler(_followPitch, _followYaw, 0f);
            Vector3 targetPosition = focus + orbit * (Vector3.forward * _followDistance);
            Quaternion targetRotation = Quaternion.LookRotation(focus - targetPosition, Vector3.up);
            // Exponential smoothing that gives the same result at any frame rate. At 60 fps, 1 -
            // exp(-10 × 0.0167) ≈ 0.15 of the remaining gap is closed each frame. During export
            // the factor is 1, so the camera snaps to its target.
            float follow = _exporting ? 1f : 1f - Mathf.Exp(-10f * Mathf.Max(0.001f, Time.unscaledDeltaTime));
            Camera.main.transform.position = Vector3.Lerp(Camera.main.transform.position, targetPosition, follow);
            Camera.main.transform.rotation = Quaternion.Slerp(Camera.main.transform.rotation, targetRotation, follow);
        }
        /// <summary>
        /// Returns the first camera-rig track, or null when there is no project, no tracks, or no
        /// rig track.
        /// </summary>
        private DemoTimelineTrack GetCameraRigTrack()
        {
            return _project?.Tracks?.FirstOrDefault(value => value != null && value.Kind == DemoTrackKind.CameraRig);
        }

        /// <summary>
        /// Evaluates the rig track at the current playhead, passing the current draft and preview
        /// channels. It returns false when the evaluation yields no state.
        /// </summary>
        private bool TryEvaluateCameraRigState(out DemoCameraRigState state)
        {
            state = EvaluateCameraRigState(
                GetCameraRigTrack(),
                CameraRigPlayhead,
                _cameraRigDraft,
                _cameraRigPreviewChannels);
            return state != null;
        }

        /// <summary>
        /// Uses the camera-only playhead while camera-only playback runs, and the main playhead
        /// otherwise. Dolly mode applies the same choice.
        /// </summary>
        private float CameraRigPlayhead => _cameraOnlyPlaying ? _cameraOnlyPlayhead : _playhead;
    }
}
