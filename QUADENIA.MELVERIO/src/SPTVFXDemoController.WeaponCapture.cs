/*
 * Records per-frame replay data and applies replayed vehicle state. It decides which actors get an
 * exact pose, snapshots animator parameters, builds per-actor weapon transform rigs, copies hand
 * and grip bone poses, and reads the active optic and BTR state into a world frame.
 * _recordingAnimatorCullingModes holds each animator's original culling mode from the moment it is
 * forced to AlwaysAnimate until RestoreActorAnimationCulling puts it back. _recordingWeaponRigs
 * caches rigs by actor id, and the reflection lookups run once behind their resolved flags. Most
 * capture steps catch their own exceptions so one bad object cannot stop a frame, and repeated
 * warnings are limited to every 120th frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// An actor gets an exact pose when it is AI, when the capture-all setting is on, or when
        /// it is the local player. Any other actor qualifies only when a point one unit above its
        /// transform lies in front of the camera and inside the viewport widened by 0.15 on each
        /// side, and at least one rig renderer is enabled, active and visible. For example,
        /// viewport x = 1.1 passes and x = 1.2 fails.
        /// </summary>
        private static bool ShouldCaptureExactActorPose(EFT.Player actor, AnimationCaptureRig rig, Camera camera)
        {
            if (actor == null)
            {
                return false;
            }

            // A missing AIData counts as not AI through the ?? false.
            if ((actor.AIData?.IsAI ?? false) || MELVERIOPlugin.DemoCaptureAllActorPoses.Value || actor.IsYourPlayer)
            {
                return true;
            }

            if (camera == null || actor.Transform == null)
            {
                return false;
            }

            // Viewport z is depth along the camera view, so z <= 0 means the point is at or behind
            // the camera.
            Vector3 head = camera.WorldToViewportPoint(actor.Transform.position + Vector3.up);
            if (head.z <= 0f || head.x < -0.15f || head.x > 1.15f || head.y < -0.15f || head.y > 1.15f)
            {
                return false;
            }

            // Without a rig there are no renderers to test, so a non-AI, non-local actor without a
            // rig is never captured exactly.
            Renderer[] renderers = rig != null ? rig.Renderers : null;
            if (renderers == null)
            {
                return false;
            }

            for (int index = 0; index < renderers.Length; index++)
            {
                Renderer renderer = renderers[index];
                // Renderer.isVisible is true when any camera renders the object, not only the
                // camera passed in, so this test is looser than the viewport check above.
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.isVisible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an empty array instead of null when there is no animator or no parameters, so
        /// callers can loop over the result without a check. The descriptors are read by index in
        /// the animator's own order.
        /// </summary>
        private static AnimatorParameterInfo[] CaptureAnimatorParameterLayout(IAnimator animator)
        {
            if (animator == null || animator.parameterCount <= 0)
            {
                return Array.Empty<AnimatorParameterInfo>();
            }

            AnimatorParameterInfo[] parameters = new AnimatorParameterInfo[animator.parameterCount];
            for (int index = 0; index < parameters.Length; index++)
            {
                parameters[index] = animator.GetParameter(index);
            }

            return parameters;
        }

        /// <summary>
        /// Reads the current value of each parameter in a layout from
        /// CaptureAnimatorParameterLayout and keys it by name hash. The parameter type is stored as
        /// a byte next to the value. Each parameter has its own try block, so a failing read drops
        /// only that entry.
        /// </summary>
        private static void CaptureAnimatorParameters(
            IAnimator animator,
            AnimatorParameterInfo[] parameters,
            List<DemoAnimatorParameterState> destination)
        {
            if (animator == null || parameters == null || destination == null)
            {
                return;
            }

            for (int index = 0; index < parameters.Length; index++)
            {
                AnimatorParameterInfo parameter = parameters[index];
                try
                {
                    DemoAnimatorParameterState state = new DemoAnimatorParameterState
                    {
                        Hash = parameter.nameHash,
                        Type = (byte)parameter.type
                    };

                    // Only Float, Int and Bool have a readable value to record, so only these
                    // three kinds are stored.
                    switch (parameter.type)
                    {
                        case AnimatorControllerParameterType.Float:
                            state.FloatValue = animator.GetFloat(parameter.nameHash);
                            break;
                        case AnimatorControllerParameterType.Int:
                            state.IntValue = animator.GetInteger(parameter.nameHash);
                            break;
                        case AnimatorControllerParameterType.Bool:
                            state.BoolValue = animator.GetBool(parameter.nameHash);
                            break;
                        default:
                            // Inside the loop this continue skips the Add and moves to the next
                            // parameter, so Trigger and any other type never reach destination.
                            continue;
                    }

                    destination.Add(state);
                }
                catch
                {
                    // A transient animator binding swap must not stop the full capture.
                }
            }
        }

        /// <summary>
        /// A null sequence is ignored. Each element goes through ConfigureRecordingAnimator, which
        /// skips null animators.
        /// </summary>
        private void ConfigureActorAnimationCulling(IEnumerable<UnityEngine.Animator> animators)
        {
            if (animators == null)
            {
                return;
            }

            foreach (UnityEngine.Animator animator in animators)
            {
                ConfigureRecordingAnimator(animator);
            }
        }

        /// <summary>
        /// The first call for an animator saves its current cullingMode, and every call then forces
        /// AlwaysAnimate so the animator keeps updating while off screen during recording.
        /// </summary>
        private void ConfigureRecordingAnimator(Animator animator)
        {
            if (animator == null)
            {
                return;
            }

            // Without this guard a second call would save AlwaysAnimate as the original mode, and
            // restoring would no longer return the animator to its pre-recording setting.
            if (!_recordingAnimatorCullingModes.ContainsKey(animator))
            {
                _recordingAnimatorCullingModes[animator] = animator.cullingMode;
            }

            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        /// <summary>
        /// Puts back every saved culling mode, skipping animators that Unity reports as destroyed
        /// and ignoring failures on single animators, then empties the dictionary so the next
        /// recording starts fresh. Bot animators are restored separately afterwards.
        /// </summary>
        private void RestoreActorAnimationCulling()
        {
            foreach (KeyValuePair<UnityEngine.Animator, UnityEngine.AnimatorCullingMode> entry in _recordingAnimatorCullingModes)
            {
                if (entry.Key == null)
                {
                    continue;
                }

                try
                {
                    entry.Key.cullingMode = entry.Value;
                }
                catch
                {
                }
            }

            // The count is taken before Clear and includes destroyed animators that were skipped,
            // so the log shows the number of entries, not the number actually restored.
            int restored = _recordingAnimatorCullingModes.Count;
            _recordingAnimatorCullingModes.Clear();
            RestoreBotRecordingAnimators();
            if (restored > 0)
            {
                DemoLog("actor animation culling restored | animators=" + restored);
            }
        }

        /// <summary>
        /// A cached rig is reused only while its Root is the same weapon root. Otherwise a new rig
        /// is built. Its animators are forced to AlwaysAnimate (inactive ones included), each
        /// descendant transform that passes ShouldExcludeWeaponTransform is added under a
        /// "$ROOT/"-prefixed path, and the rig replaces the cache entry for actorId. Returns null
        /// when there is no weapon root.
        /// </summary>
        private AnimationCaptureRig GetOrCreateWeaponCaptureRig(string actorId, EFT.Player actor, Transform weaponRoot)
        {
            if (weaponRoot == null)
            {
                return null;
            }

            // Switching weapons changes the root, so the rig is rebuilt. The previous weapon's
            // animators stay in the culling dictionary until RestoreActorAnimationCulling runs.
            if (_recordingWeaponRigs.TryGetValue(actorId, out AnimationCaptureRig existing) &&
                existing != null &&
                existing.Root == weaponRoot)
            {
                return existing;
            }

            AnimationCaptureRig rig = new AnimationCaptureRig
            {
                Root = weaponRoot,
                VisualAnchor = ResolveLiveWeaponVisualAnchor(actor, weaponRoot)
            };

            ConfigureActorAnimationCulling(weaponRoot.GetComponentsInChildren<UnityEngine.Animator>(true));
            foreach (Transform transform in weaponRoot.GetComponentsInChildren<Transform>(true))
            {
                if (transform == null || transform == weaponRoot)
                {
                    continue;
                }

                if (ShouldExcludeWeaponTransform(transform))
                {
                    continue;
                }
                // The path is taken relative to the weapon root. For example, root/mount/scope
                // becomes "$ROOT/mount/scope".
                string relativePath = "$ROOT/" + RelativeTransformPath(weaponRoot, transform);
                // Siblings with the same name produce the same path, and only the first one found
                // is kept, so every key in Bones is unique. Any scans the whole list for each
                // transform.
                if (!string.IsNullOrEmpty(relativePath) &&
                    !System.Linq.Enumerable.Any(rig.Bones, value => value.Key == relativePath))
                {
                    rig.Bones.Add(new KeyValuePair<string, Transform>(relativePath, transform));
                }
            }

            _recordingWeaponRigs[actorId] = rig;
            DemoLog("weapon transform capture rig discovered | actorId=" + actorId + " | root=" + weaponRoot.name + " | transforms=" + rig.Bones.Count);
            return rig;
        }

        /// <summary>
        /// The tests run in order: null, name prefixes, empty leaves, higher LODs and "patron"
        /// names, then holster, sheath and scabbard names. A transform is kept only if it passes
        /// all of them.
        /// </summary>
        private static bool ShouldExcludeWeaponTransform(Transform value)
        {
            if (value == null)
            {
                return true;
            }

            string name = value.name ?? string.Empty;
            // These two prefixes are compared ordinally and case-sensitively, unlike the later
            // substring tests, which ignore case.
            if (name.StartsWith("Base Human", StringComparison.Ordinal) ||
                name.StartsWith("MuzzleJetCombinedMesh", StringComparison.Ordinal))
            {
                return true;
            }

            bool effectAnchor = IsWeaponEffectAnchor(value, name);
            // A leaf with no renderer that is not an effect anchor draws nothing, so it is
            // dropped. Leaves carrying lights, particles, trails or similar components are kept.
            if (value.childCount == 0 && value.GetComponent<Renderer>() == null && !effectAnchor)
            {
                return true;
            }

            if (IsRedundantWeaponLod(name) ||
                name.IndexOf("patron", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return name.IndexOf("holster", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("sheath", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("scabbard", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A transform counts as an effect anchor when one of three tests passes: it carries a
        /// built-in light, particle, trail or line component; its lowercased name starts with
        /// "mode_" or contains one of the keywords; or any of its component types has Light, Laser,
        /// Flare or Beam in its class name.
        /// </summary>
        private static bool IsWeaponEffectAnchor(Transform value, string name)
        {
            if (value == null)
            {
                return false;
            }
            if (value.GetComponent<Light>() != null ||
                value.GetComponent<ParticleSystem>() != null ||
                value.GetComponent<TrailRenderer>() != null ||
                value.GetComponent<LineRenderer>() != null)
            {
                return true;
            }

            string lower = (name ?? string.Empty).ToLowerInvariant();
            if (lower.StartsWith("mode_") ||
                lower.Contains("flashlight") ||
                lower.Contains("light") ||
                lower.Contains("laser") ||
                lower.Contains("flare") ||
                lower.Contains("beam"))
            {
                return true;
            }

            // Any exception while listing or inspecting components is swallowed, and the transform
            // then falls through to false.
            try
            {
                foreach (Component component in value.GetComponents<Component>())
                {
                    if (component == null || component is Transform)
                    {
                        continue;
                    }

                    string typeName = component.GetType().Name;
                    if (typeName.IndexOf("Light", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Flare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Beam", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Only the first "_LOD" (any case) is checked, and a single digit from 1 to 9 after it
        /// marks a redundant LOD. For example, "scope_LOD0" gives false, "scope_lod2" gives true,
        /// and "scope_LOD" gives false because nothing follows the marker.
        /// </summary>
        private static bool IsRedundantWeaponLod(string name)
        {
            int marker = name.IndexOf("_LOD", StringComparison.OrdinalIgnoreCase);
            if (marker < 0 || marker + 4 >= name.Length)
            {
                return false;
            }

            char suffix = name[marker + 4];
            return suffix >= '1' && suffix <= '9';
        }

        /// <summary>
        /// Searches the root and all its descendants, inactive ones included, for names starting
        /// with "Base ". It picks the one with the most descendants, and OrderByDescending is
        /// stable, so ties keep hierarchy order. If none exists it falls back to the first
        /// "Root_Joint", or returns null when neither is found.
        /// </summary>
        private static Transform FindCanonicalSkeletonRoot(Transform root)
        {
            if (root == null)
            {
                return null;
            }

            // Prefer the largest "Base ..." skeleton root; fall back to Root_Joint.
            Transform best = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OrderByDescending(
                    System.Linq.Enumerable.Where(
                        root.GetComponentsInChildren<UnityEngine.Transform>(true),
                        value => value != null && value.name.StartsWith("Base ", StringComparison.Ordinal)),
                    value => value.GetComponentsInChildren<Transform>(true).Length));
            return best ?? System.Linq.Enumerable.FirstOrDefault(
                root.GetComponentsInChildren<UnityEngine.Transform>(true),
                value => value != null && value.name == "Root_Joint");
        }

        /// <summary>
        /// Exact, case-sensitive name matching. The three weapon-root spellings are each listed
        /// because == does not ignore case.
        /// </summary>
        private static bool IsCanonicalReplayTransform(Transform value)
        {
            if (value == null)
            {
                return false;
            }

            string name = value.name ?? string.Empty;
            return name.StartsWith("Base ", StringComparison.Ordinal) ||
                   name == "Root_Joint" ||
                   name == "Weapon_root" ||
                   name == "Weapon_Root" ||
                   name == "weapon_root";
        }

        /// <summary>
        /// Looks for a WeaponPrefab under the hands controller's game object first, then under
        /// weaponRoot, and falls back to weaponRoot itself. An exception in the first lookup falls
        /// through to the second, so a non-null weaponRoot always yields a non-null anchor.
        /// </summary>
        private static Transform ResolveLiveWeaponVisualAnchor(EFT.Player actor, Transform weaponRoot)
        {
            try
            {
                // The null-conditional chain returns null for a missing actor, hands controller or
                // controller object, and the second lookup then runs.
                WeaponPrefab prefab = actor?.HandsController?.ControllerGameObject?.GetComponentInChildren<WeaponPrefab>(true);
                if (prefab != null)
                {
                    return prefab.transform;
                }
            }
            catch
            {
            }

            try
            {
                WeaponPrefab prefab = weaponRoot?.GetComponentInChildren<WeaponPrefab>(true);
                return prefab != null ? prefab.transform : weaponRoot;
            }
            catch
            {
                return weaponRoot;
            }
        }

        /// <summary>
        /// Appends one full pose per hand bone: local position, rotation and scale, activeSelf, and
        /// the world position and rotation, with all three Has flags set. Null transforms and empty
        /// keys are skipped, and HandsBones is not cleared here. An exception stops the remaining
        /// bones but keeps those already added, and logs a warning.
        /// </summary>
        private static void CaptureFirstPersonHands(DemoActorState actorState, AnimationCaptureRig rig)
        {
            if (actorState == null || rig?.FirstPersonHandBones == null)
            {
                return;
            }

            try
            {
                foreach (KeyValuePair<string, Transform> entry in rig.FirstPersonHandBones)
                {
                    Transform transform = entry.Value;
                    if (transform == null || string.IsNullOrEmpty(entry.Key))
                    {
                        continue;
                    }

                    actorState.HandsBones.Add(new DemoBonePose
                    {
                        Path = entry.Key,
                        LocalPosition = (DemoVector3)transform.localPosition,
                        LocalRotation = (DemoQuaternion)transform.localRotation,
                        LocalScale = (DemoVector3)transform.localScale,
                        Active = transform.gameObject.activeSelf,
                        HasScale = true,
                        HasActiveState = true,
                        WorldPosition = (DemoVector3)transform.position,
                        WorldRotation = (DemoQuaternion)transform.rotation,
                        HasWorldPose = true
                    });
                }
            }
            catch (Exception exception)
            {
                DemoWarn("first-person hand pose capture failed | actorId=" + actorState.Id + " | " + exception.Message);
            }
        }

        /// <summary>
        /// Same capture as CaptureFirstPersonHands, but it reads rig.WeaponGripBones and writes to
        /// actorState.WeaponGripBones. A failure partway leaves a partial list plus a warning.
        /// </summary>
        private static void CaptureWeaponGripBones(DemoActorState actorState, AnimationCaptureRig rig)
        {
            if (actorState == null || rig?.WeaponGripBones == null)
            {
                return;
            }

            try
            {
                foreach (KeyValuePair<string, Transform> entry in rig.WeaponGripBones)
                {
                    Transform transform = entry.Value;
                    if (transform == null || string.IsNullOrEmpty(entry.Key))
                    {
                        continue;
                    }

                    actorState.WeaponGripBones.Add(new DemoBonePose
                    {
                        Path = entry.Key,
                        LocalPosition = (DemoVector3)transform.localPosition,
                        LocalRotation = (DemoQuaternion)transform.localRotation,
                        LocalScale = (DemoVector3)transform.localScale,
                        Active = transform.gameObject.activeSelf,
                        HasScale = true,
                        HasActiveState = true,
                        WorldPosition = (DemoVector3)transform.position,
                        WorldRotation = (DemoQuaternion)transform.rotation,
                        HasWorldPose = true
                    });
                }
            }
            catch (Exception exception)
            {
                DemoWarn("weapon grip pose capture failed | actorId=" + actorState.Id + " | " + exception.Message);
            }
        }

        /// <summary>
        /// Joins the key and the transform name with a space, lowercases the result, and tests
        /// plain substrings, so a match in either part qualifies. For example, key
        /// "$ROOT/weapon_root" or name "L_Forearm" gives true.
        /// </summary>
        private static bool IsWeaponGripBone(string key, string transformName)
        {
            string value = ((key ?? string.Empty) + " " + (transformName ?? string.Empty)).ToLowerInvariant();
            return value.Contains("shoulder") ||
                   value.Contains("clavicle") ||
                   value.Contains("upperarm") ||
                   value.Contains("upper_arm") ||
                   value.Contains("forearm") ||
                   value.Contains("lowerarm") ||
                   value.Contains("lower_arm") ||
                   value.Contains("elbow") ||
                   value.Contains("wrist") ||
                   value.Contains("hand") ||
                   value.Contains("weapon_root") ||
                   value.Contains("weaponroot");
        }

        /// <summary>
        /// Returns null when no CameraManager instance exists or reading its OpticCameraManager
        /// throws.
        /// </summary>
        private static EFT.CameraControl.OpticCameraManager GetNativeOpticManager()
        {
            try
            {
                return EFT.CameraControl.CameraManager.Instance?.OpticCameraManager;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs once. The flag is set before the lookups, so a field that is not found stays null
        /// and is never looked up again. Each field is looked up by exact name among public and
        /// non-public instance fields, and the log records which ones were found.
        /// </summary>
        private void ResolveScopeZoomReflection()
        {
            if (_scopeZoomReflectionResolved)
            {
                return;
            }

            _scopeZoomReflectionResolved = true;
            Type type = typeof(ScopeZoomHandler);
            _scopeZoomFovField = type.GetField("_filedOfView", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            _scopeZoomFovTargetField = type.GetField("float_2", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            _scopeZoomFovInputField = type.GetField("float_4", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            DemoLog("native scope zoom API | fov=" + (_scopeZoomFovField != null) + " | target=" + (_scopeZoomFovTargetField != null) + " | input=" + (_scopeZoomFovInputField != null));
        }

        /// <summary>
        /// Returns the sight's position among the OpticSight components (inactive ones included)
        /// under its WeaponPrefab, or under its transform root when it has no prefab. The result is
        /// -1 for a null sight or one not in that list. The index is positional, so it depends on
        /// the hierarchy order.
        /// </summary>
        private static int FindOpticIndex(EFT.CameraControl.OpticSight sight)
        {
            if (sight == null)
            {
                return -1;
            }

            WeaponPrefab prefab = sight.GetComponentInParent<WeaponPrefab>();
            return Array.IndexOf((prefab != null ? prefab.GetComponentsInChildren<EFT.CameraControl.OpticSight>(true) : sight.transform.root.GetComponentsInChildren<EFT.CameraControl.OpticSight>(true)), sight);
        }

        private void CaptureOpticCameraState(DemoWorldFrame frame)
        {
            if (frame == null)
            {
                return;
            }

            // Resetting first means a frame records no optic unless every check below passes.
            // OpticFov is written only when the optic is active, so an inactive frame keeps
            // whatever OpticFov it already held.
            frame.OpticActive = false;
            frame.OpticSightIndex = -1;
            try
            {
                EFT.CameraControl.OpticCameraManager manager = GetNativeOpticManager();
                EFT.CameraControl.OpticSight sight = manager?.CurrentOpticSight;
                Camera camera = manager?.Camera;
                // A manager can report a current sight while its camera is disabled, so the
                // camera's active state is also required.
                if (sight == null || camera == null || !camera.gameObject.activeInHierarchy)
                {
                    return;
                }

                frame.OpticActive = true;
                frame.OpticSightIndex = FindOpticIndex(sight);
                frame.OpticFov = camera.fieldOfView;
            }
            catch (Exception exception)
            {
                frame.OpticActive = false;
                // Limits the warning to one frame in 120, for example about once every two seconds
                // at 60 fps, so a failure that repeats every frame does not flood the log.
                if (Time.frameCount % 120 == 0)
                {
                    DemoWarn("native optic capture failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Takes the non-public instance float fields of BTRTurretView sorted by MetadataToken,
        /// which follows their order in metadata. The first becomes the turret rotation and the
        /// second the guns block rotation, and at least two are needed. As with the scope lookup,
        /// the flag is set first, so a failure is not retried.
        /// </summary>
        private void ResolveBtrReflection()
        {
            if (_btrReflectionResolved)
            {
                return;
            }

            _btrReflectionResolved = true;
            try
            {
                System.Collections.Generic.List<System.Reflection.FieldInfo> floats =
                    System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(
                            typeof(EFT.Vehicle.BTRTurretView).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic),
                            field => field.FieldType == typeof(float)),
                        field => field.MetadataToken));
                if (floats.Count >= 2)
                {
                    _btrTurretRotationField = floats[0];
                    _btrGunsBlockRotationField = floats[1];
                }
                DemoLog("native BTR reflection | turretField=" + (_btrTurretRotationField != null) + " | gunsBlockField=" + (_btrGunsBlockRotationField != null));
            }
            catch (Exception exception)
            {
                DemoWarn("native BTR reflection unavailable: " + exception.Message);
            }
        }

        private void CaptureBtrState(DemoWorldFrame frame)
        {
            if (frame == null)
            {
                return;
            }

            try
            {
                // When no BTR view exists, the frame is marked inactive and its other BTR fields
                // are left as they were.
                EFT.Vehicle.BTRView view = EFT.Vehicle.BtrController.Instance?.BtrView;
                if (view == null)
                {
                    frame.BtrActive = false;
                    return;
                }

                // The reflection is resolved lazily on the first frame that has a BTR view.
                ResolveBtrReflection();
                frame.BtrActive = true;
                frame.BtrPosition = (DemoVector3)view.transform.position;
                frame.BtrRotation = (DemoQuaternion)view.transform.rotation;
                frame.BtrCurrentSpeed = view.CurrentSpeed;
                frame.BtrMoveSpeed = view.MoveSpeed;
                frame.BtrState = (byte)view.BtrState;
                frame.BtrRouteState = (byte)view.RouteState;
                frame.BtrMoveDirection = (byte)view.VehicleMoveDirection;
                // Side 0 is stored as the left side and side 1 as the right, and every enum-like
                // state is narrowed to a byte.
                frame.BtrLeftSideState = (byte)view.GetBtrSide((byte)0).State;
                frame.BtrRightSideState = (byte)view.GetBtrSide((byte)1).State;
                // The rotation fields are written only when a turret exists. A missing reflection
                // field records 0, and a missing turret leaves the frame's previous values.
                if (view.turret != null)
                {
                    frame.BtrTurretRotation = _btrTurretRotationField != null ? (float)_btrTurretRotationField.GetValue(view.turret) : 0f;
                    frame.BtrGunsBlockRotation = _btrGunsBlockRotationField != null ? (float)_btrGunsBlockRotationField.GetValue(view.turret) : 0f;
                }
            }
            catch (Exception exception)
            {
                frame.BtrActive = false;
                if (Time.frameCount % 120 == 0)
                {
                    DemoWarn("BTR capture failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Blends two recorded frames at t. Discrete states (state, route, sides, direction, move
        /// speed) come from the nearer frame: from when t &lt; 0.5, otherwise to. If that frame has
        /// no active BTR, the other one is used. Position, rotation, turret angles and current
        /// speed are interpolated only when both frames are active.
        /// </summary>
        private void ApplyReplayBtr(DemoWorldFrame from, DemoWorldFrame to, float t)
        {
            bool hasFrom = from != null && from.BtrActive;
            bool hasTo = to != null && to.BtrActive;
            if (!hasFrom && !hasTo)
            {
                return;
            }

            EFT.Vehicle.BTRView view = EFT.Vehicle.BtrController.Instance?.BtrView;
            if (view == null)
            {
                return;
            }

            try
            {
                // Example: t = 0.7 with only from active picks to first, finds it inactive, and
                // falls back to from. Interpolation is then off, so every value comes from from.
                DemoWorldFrame source = t < 0.5f ? from : to;
                if (source == null || !source.BtrActive)
                {
                    source = hasFrom ? from : to;
                }
                bool interpolate = hasFrom && hasTo;
                Vector3 position = interpolate ? Vector3.Lerp((Vector3)from.BtrPosition, (Vector3)to.BtrPosition, t) : (Vector3)source.BtrPosition;
                Quaternion rotation = interpolate ? Quaternion.Slerp((Quaternion)from.BtrRotation, (Quaternion)to.BtrRotation, t) : (Quaternion)source.BtrRotation;

                EFT.Vehicle.ShapshotBTRMessage snapshot = new EFT.Vehicle.ShapshotBTRMessage();
                snapshot.position = position;
                snapshot.rotation = rotation;
                // LerpAngle takes the short way around the circle. For example, 350 to 10 at t =
                // 0.5 gives 360, the same heading as 0, rather than 180.
                snapshot.turretRotation = interpolate ? Mathf.LerpAngle(from.BtrTurretRotation, to.BtrTurretRotation, t) : source.BtrTurretRotation;
                snapshot.gunsBlockRotation = interpolate ? Mathf.LerpAngle(from.BtrGunsBlockRotation, to.BtrGunsBlockRotation, t) : source.BtrGunsBlockRotation;
                snapshot.State = source.BtrState;
                snapshot.RouteState = source.BtrRouteState;
                snapshot.LeftSideState = source.BtrLeftSideState;
                snapshot.RightSideState = source.BtrRightSideState;
                snapshot.currentSpeed = interpolate ? Mathf.Lerp(from.BtrCurrentSpeed, to.BtrCurrentSpeed, t) : source.BtrCurrentSpeed;
                snapshot.moveDirection = source.BtrMoveDirection;
                snapshot.MoveSpeed = source.BtrMoveSpeed;

                // The snapshot goes through the view's own sync entry point. The transform is then
                // set explicitly so the final pose is exactly the interpolated one.
                view.SyncViewFromServer(ref snapshot);
                view.transform.SetPositionAndRotation(position, rotation);
                // A periodic diagnostic of the BTR sound controller and view state, logged through
                // DemoWarn once every 120 frames.
                if (Time.frameCount % 120 == 0)
                {
                    var soundController = view.GetComponent<Audio.Vehicles.BTR.BtrSoundController>();
                    DemoWarn("BTR audio diag: soundController=" + (soundController != null) +
                             " | enabled=" + (soundController != null && soundController.enabled) +
                             " | gameObjectActive=" + view.gameObject.activeInHierarchy +
                             " | state=" + view.BtrState + " | speed=" + view.CurrentSpeed + "/" + view.MoveSpeed);
                }
            }
            catch (Exception exception)
            {
                if (Time.frameCount % 120 == 0)
                {
                    DemoWarn("BTR replay apply failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Walks up the parents from child to root, pushing each name. Popping the stack puts the
        /// names back in root-first order. For example, root W with child W/mod/sight gives
        /// "mod/sight". It returns an empty string for null input, for child == root, or when root
        /// is not an ancestor.
        /// </summary>
        private static string RelativeTransformPath(Transform root, Transform child)
        {
            if (root == null || child == null || child == root)
            {
                return string.Empty;
            }

            Stack<string> names = new Stack<string>();
            Transform current = child;
            while (current != null && current != root)
            {
                names.Push(current.name);
                current = current.parent;
            }

            return current == root ? string.Join("/", names.ToArray()) : string.Empty;
        }

        /// <summary>
        /// Wraps CaptureFrame so a failure records its type and message in _lastValidationError,
        /// logs the full exception with the time to three decimals, updates the status text and
        /// returns false. The finally block records the capture cost even when the frame fails.
        /// </summary>
        private bool TryCaptureFrame(EFT.GameWorld world, float time)
        {
            long captureStart = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                CaptureFrame(world, time);
                return true;
            }
            catch (Exception exception)
            {
                _lastValidationError = exception.GetType().Name + ": " + exception.Message;
                MELVERIOPlugin.Logger.LogError("SPTVFX CaptureFrame failed at " + time.ToString("0.000") + "s: " + exception);
                SetStatus("recording capture error: " + _lastValidationError);
                return false;
            }
            finally
            {
                TrackRecordingCaptureCost(captureStart, 0);
            }
        }

        /// <summary>
        /// Returns 0 for a null world, a missing collection or any exception while reading the
        /// count.
        /// </summary>
        private static int GetRegisteredPlayerCount(EFT.GameWorld world)
        {
            if (world == null)
            {
                return 0;
            }

            try
            {
                return world.RegisteredPlayers?.Count ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds the list of players to record in three passes: the main player first, then every
        /// player that ever existed, then the registered players. Instance ids in
        /// _recordingPlayerInstanceIds make sure each player appears once, because HashSet.Add
        /// returns false for repeats. Both collections are cleared at the start so each call
        /// rebuilds the list from scratch.
        /// </summary>
        private void CollectRecordingPlayers(EFT.GameWorld world, List<EFT.Player> destination)
        {
            destination.Clear();
            _recordingPlayerInstanceIds.Clear();
            if (world == null)
            {
                return;
            }

            EFT.Player main = world.MainPlayer;
            if (main != null)
            {
                destination.Add(main);
                _recordingPlayerInstanceIds.Add(main.GetInstanceID());
            }

            if (world.AllPlayersEverExisted != null)
            {
                foreach (EFT.Player player in world.AllPlayersEverExisted)
                {
                    if (player != null && _recordingPlayerInstanceIds.Add(player.GetInstanceID()))
                    {
                        destination.Add(player);
                    }
                }
            }

            // Only the registered-player pass is guarded. Players added by the first two passes
            // stay in the list if it throws.
            try
            {
                if (world.RegisteredPlayers != null)
                {
                    foreach (EFT.IPlayer iplayer in world.RegisteredPlayers)
                    {
                        EFT.Player player = iplayer as EFT.Player;
                        if (player != null && _recordingPlayerInstanceIds.Add(player.GetInstanceID()))
                        {
                            destination.Add(player);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // The warning is keyed in _doorCaptureWarnings, so it is logged only once for as
                // long as that set keeps the key.
                if (_doorCaptureWarnings.Add("registered-players"))
                {
                    DemoWarn("registered-player recording fallback failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Adds a linear key to the Raid track whenever Time.timeScale has moved more than 0.001
        /// from the last recorded value. For example, a change from 1 to 0.5 at 12.3 s adds a key
        /// with Time 12.3 and Value 0.5. Nothing happens when not recording or at time &lt;= 0.
        /// </summary>
        private void CaptureAutomaticRaidTrackChanges(float time)
        {
            if (!_recording || time <= 0f)
            {
                return;
            }

            if (Mathf.Abs(Time.timeScale - _lastRecordedTimeScale) > 0.001f)
            {
                // First throws when the project has no Raid track.
                DemoTimelineTrack raidTrack = System.Linq.Enumerable.First(_project.Tracks, value => value.Kind == DemoTrackKind.Raid);
                raidTrack.Keys.Add(new DemoTimelineKey { Time = time, Value = Time.timeScale, Ease = DemoEase.Linear });
                _lastRecordedTimeScale = Time.timeScale;
            }
        }

        /// <summary>
        /// Returns the profile as compact JSON with method set, or an empty string with error set
        /// and a warning logged. The descriptor is built with the fully-searched search controller
        /// and simplified before serialization.
        /// </summary>
        private static string SerializeProfile(EFT.Profile profile, out string method, out string error)
        {
            method = string.Empty;
            error = string.Empty;
            if (profile == null)
            {
                error = "profile is null";
                return string.Empty;
            }

            try
            {
                System.Diagnostics.Stopwatch descriptorWatch = System.Diagnostics.Stopwatch.StartNew();
                DemoLog("profile descriptor capture start | profileId=" + profile.Id);
                // Capture the complete EFT profile descriptor.
                EFT.ProfileDescriptor descriptor = new EFT.ProfileDescriptor(profile, EFT.FullySearchedSearchController.Instance);
                SimplifyReplayProfileDescriptor(descriptor);
                // descriptorMs covers building and simplifying the descriptor. totalMs, read
                // later, also includes the JSON conversion.
                long descriptorMs = descriptorWatch.ElapsedMilliseconds;
                string json = descriptor.ToUnparsedData()?.JToken?.ToString(Newtonsoft.Json.Formatting.None);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    method = "deferred EFT complete-profile descriptor";
                    DemoLog("profile descriptor capture complete | profileId=" + profile.Id + " | descriptorMs=" + descriptorMs + " | totalMs=" + descriptorWatch.ElapsedMilliseconds + " | jsonLength=" + json.Length);
                    return json;
                }

                // Whitespace-only output is treated as a failure, just like null, and reaches the
                // same warning as an exception.
                error = "EFT complete-profile descriptor serializer returned empty JSON";
            }
            catch (Exception exception)
            {
                error = "deferred EFT descriptor capture: " + exception.GetType().Name + " - " + exception.Message;
            }

            DemoWarn("profile serialization failed | profileId=" + profile.Id + " | " + error);
            return string.Empty;
        }
    }
}
