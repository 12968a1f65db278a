/*
 * Static entry points over the single controller instance (`_instance`) let other code read and
 * change screen media, collider hiding, selection parameters and animation targets. Each member
 * returns a neutral value or does nothing when no instance exists. Collider hiding keeps two
 * pieces of state in step: the `_hiddenCollisions` registry and `_hiddenCollisionRoots`, keyed by
 * hidden object transform. `IsCollisionHidden` checks these roots by walking up a collider's
 * parents, so colliders that appear later are still caught. `EnforceHiddenCollisions` disables
 * every hidden collider again and drops states whose transform was destroyed. The animation API
 * takes snapshots of the selected target's pose, visibility and flicker settings, and
 * `ApplyAnimationPose`, `ApplyAnimationLightFlicker` and `SelectAnimationTarget` push values back
 * by key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Light = UnityEngine.Light;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Null when there is no controller instance or nothing is selected.
        /// </summary>
        internal static Transform MediaTarget => _instance?._selectedTransform;
        /// <summary>
        /// Finds the document object whose TargetKey equals the selected object key. Null when
        /// there is no instance, no matching object, or the match has no screen data.
        /// </summary>
        internal static ScreenMediaData SelectedMedia =>
            _instance?._document.Objects.FirstOrDefault(e => e.TargetKey == _instance._selectedObjectKey)?.Screen;

        /// <summary>
        /// Acts only on the currently selected transform. Other transforms are ignored without any
        /// error. Passing null data removes the media and is reported as a removal.
        /// </summary>
        internal static void SetScreenMedia(Transform target, ScreenMediaData data)
        {
            if (_instance == null || target == null || target != _instance._selectedTransform)
                return;
            data?.Validate();
            // The undo entry is pushed before the edit is fetched or changed, so the snapshot
            // holds the document as it was before this change.
            _instance.PushUndoState("Change screen media");
            var edit = _instance.GetOrCreateSelectedObjectEdit();
            if (edit == null)
                return;
            // The document keeps the result of Copy() rather than the caller's instance, and the
            // runtime is then driven from that stored value.
            edit.Screen = data?.Copy();
            ApplyScreenMedia(target, edit.Screen);
            // ApplyScreenMedia resets the cached Hidden flag of the runtime states, so the
            // object's hidden setting is applied again afterwards.
            _instance.ApplyHidden(edit.TargetKey, edit.Hidden);
            _instance.MarkDirty(data == null ? "Screen media removed." : "Screen media updated.");
        }

        /// <summary>
        /// With null data, an existing ScreenMediaRuntime is cleared but stays attached. With data,
        /// the component is added if missing and then given the data.
        /// </summary>
        private static void ApplyScreenMedia(Transform target, ScreenMediaData data)
        {
            var runtime = target.GetComponent<ScreenMediaRuntime>();
            if (data == null)
            {
                runtime?.Clear();
                return;
            }
            if (runtime == null) runtime = target.gameObject.AddComponent<ScreenMediaRuntime>();
            runtime.Apply(data);
            // Re-reads the renderers, including inactive children, for each runtime state bound to
            // this transform. Hidden is set to null so the next ApplyHidden applies the flag again
            // instead of skipping it.
            if (_instance != null)
                foreach (var state in _instance._runtimeObjects.Values.Where(s => s.Transform == target))
                {
                    state.Renderers = target.GetComponentsInChildren<Renderer>(true);
                    state.Hidden = null;
                }
        }

        #region Object visibility override

        /// <summary>Area-weighted centre and normal of one material's triangles,
        /// expressed in the renderer's local space.</summary>
        internal static bool ScreenSurfaceFrame(Renderer renderer, int material, out Vector3 center, out Vector3 normal)
        {
            // These are the values left in the out parameters whenever the method returns false:
            // the origin, and a normal along negative Z.
            center = Vector3.zero;
            normal = Vector3.back;
            // Only renderers with a MeshFilter mesh can be measured. Without one, the method
            // returns false.
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return false;
            // Any exception raised while reading the geometry is caught, and the method returns
            // false.
            try
            {
                var data = ReadPickGeometry(mesh);
                // A statically batched renderer shares a combined mesh, so its material index is
                // shifted by subMeshStartIndex. For example, material 1 with a start index of 4
                // reads submesh 5.
                int subMesh = material + (renderer.isPartOfStaticBatch && renderer is MeshRenderer meshRenderer ? meshRenderer.subMeshStartIndex : 0);
                if (data == null || subMesh < 0 || subMesh >= data.Triangles.Length) return false;
                int[] triangle = data.Triangles[subMesh];
                var areaSum = 0f;
                var bestArea = 0f;
                var normalSum = Vector3.zero;
                var bestNormal = Vector3.back;
                // Steps through whole triangles only. A trailing one or two indices that do not
                // form a triangle are ignored.
                for (int i = 0; i + 2 < triangle.Length; i += 3)
                {
                    Vector3 a = data.Vertices[triangle[i]];
                    Vector3 b = data.Vertices[triangle[i + 1]];
                    Vector3 c = data.Vertices[triangle[i + 2]];
                    // The length of the cross product is twice the triangle's area. Every weight
                    // carries the same factor of two, so it cancels out in both averages.
                    Vector3 cross = Vector3.Cross(b - a, c - a);
                    float area = cross.magnitude;
                    // Degenerate triangles, with near-zero area, add nothing and would give an
                    // undefined normal.
                    if (area <= 1e-10f) continue;
                    // Each triangle's centroid, (a+b+c)/3, is weighted by its area. Dividing by
                    // areaSum later gives the area-weighted centre.
                    center += (a + b + c) * (area / 3f);
                    // Unnormalised cross products are summed, so larger triangles count more and
                    // faces pointing in opposite directions cancel.
                    normalSum += cross;
                    areaSum += area;
                    // Keeps the normal of the largest triangle as a fallback. The comparison is
                    // strict, so on a tie the first such triangle wins.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        bestNormal = cross.normalized;
                    }
                }
                // Every triangle was degenerate, so there is no centre or normal to report.
                if (areaSum <= 0f) return false;
                center /= areaSum;
                // When normals mostly cancel, the summed normal is no longer usable, so the
                // largest triangle's normal is used instead. For example, two opposite-facing
                // triangles of weight 2 each give a sum of length 0, which is not above 0.4, so
                // bestNormal is used.
                normal = normalSum.magnitude > areaSum * 0.1f ? normalSum.normalized : bestNormal;
                // The point goes from mesh space to world space through the renderer's matrix,
                // then back through the transform. The result is in the transform's local space
                // even where the two matrices differ.
                center = renderer.transform.InverseTransformPoint(renderer.localToWorldMatrix.MultiplyPoint3x4(center));
                // Normals are carried with the transpose of each inverse mapping, so they stay
                // perpendicular to the surface under non-uniform scale.
                normal = renderer.transform.localToWorldMatrix.transpose
                    .MultiplyVector(renderer.worldToLocalMatrix.transpose.MultiplyVector(normal)).normalized;
                // Rejects a normal that collapsed to zero length during the transforms.
                return normal.sqrMagnitude > 0.5f;
            }
            catch (Exception) { return false; }
        }

        /// <summary>True for renderers the world editor currently keeps hidden.</summary>
        internal static bool IsVisibilityProtected(Renderer renderer) =>
            _instance != null && _instance._visibilityHiddenRenderers.Contains(renderer);

        /// <summary>The single selected edit object, or null.</summary>
        internal static Transform VisibilitySelection =>
            _instance != null && _instance.IsAvailable && _instance._selectedTransforms.Count == 1
                ? _instance._selectedTransform : null;

        /// <summary>
        /// Can change state even though it answers a question: when a hidden root is an ancestor of
        /// the collider, the collider is adopted and disabled before the final check.
        /// </summary>
        internal static bool IsCollisionHidden(Collider collider)
        {
            SPTVFXWorldEditorController instance = _instance;
            if (instance == null || collider == null) return false;
            // Fast path for colliders the registry already holds.
            if (instance._hiddenCollisions.IsHidden(collider)) return true;
            if (instance._hiddenCollisionRoots.Count == 0) return false;

            // Covers colliders added or materialized after hide was enabled.
            for (Transform transform = collider.transform; transform != null; transform = transform.parent)
            {
                // Every hidden ancestor adopts the collider, not only the nearest one, so each
                // owning state has it in its own arrays.
                if (!instance._hiddenCollisionRoots.TryGetValue(transform, out RuntimeObjectState state)) continue;
                instance.TrackHiddenCollider(state, collider);
            }
            return instance._hiddenCollisions.IsHidden(collider);
        }

        /// <summary>
        /// Colliders and ColliderEnabled are parallel arrays and are always resized together. A new
        /// collider records its original enabled flag from the registry, with its current flag
        /// passed as the fallback. An already tracked collider keeps the flag recorded earlier.
        /// </summary>
        private void TrackHiddenCollider(RuntimeObjectState state, Collider collider)
        {
            int index = Array.IndexOf(state.Colliders, collider);
            if (index < 0)
            {
                index = state.Colliders.Length;
                Array.Resize(ref state.Colliders, index + 1);
                Array.Resize(ref state.ColliderEnabled, index + 1);
                state.Colliders[index] = collider;
                state.ColliderEnabled[index] = _hiddenCollisions.OriginalEnabled(collider, collider.enabled);
            }
            _hiddenCollisions.Hide(state, collider, state.ColliderEnabled[index]);
            // The collider is disabled here directly instead of waiting for the next
            // EnforceHiddenCollisions pass.
            if (collider.enabled) collider.enabled = false;
        }

        private void ApplyCollisionHidden(RuntimeObjectState state, bool hidden)
        {
            // Registers the root only when switching into the hidden state. It then adopts every
            // collider under it, including inactive ones, that is not already tracked.
            if (hidden && !state.CollisionHidden && state.Transform != null)
            {
                state.CollisionHidden = true;
                _hiddenCollisionRoots[state.Transform] = state;
                var tracked = new HashSet<Collider>(state.Colliders);
                foreach (Collider collider in state.Transform.GetComponentsInChildren<Collider>(true))
                    if (collider != null && !tracked.Contains(collider)) TrackHiddenCollider(state, collider);
            }
            if (!hidden)
            {
                state.CollisionHidden = false;
                // ReferenceEquals is used so that a transform destroyed by Unity can still serve
                // as the key for removal. The entry is removed only when this state owns it, which
                // leaves another state's registration alone.
                if (!ReferenceEquals(state.Transform, null) && _hiddenCollisionRoots.TryGetValue(state.Transform, out RuntimeObjectState owner) && owner == state)
                    _hiddenCollisionRoots.Remove(state.Transform);
            }
            for (int i = 0; i < state.Colliders.Length; i++)
            {
                Collider collider = state.Colliders[i];
                // A reference-null slot is skipped. A Unity-destroyed collider compares equal to
                // null but not by reference, and is only released from the registry.
                if (ReferenceEquals(collider, null)) continue;
                if (collider == null)
                {
                    _hiddenCollisions.Release(state, collider);
                    continue;
                }
                if (hidden) _hiddenCollisions.Hide(state, collider, state.ColliderEnabled[i]);
                else _hiddenCollisions.Release(state, collider);
                // The collider is enabled only if it was originally enabled and the registry no
                // longer reports it hidden, for example by a different hidden root.
                bool enabled = !IsCollisionHidden(collider) && state.ColliderEnabled[i];
                if (collider.enabled != enabled) collider.enabled = enabled;
            }
        }

        /// <summary>
        /// Drops all of a state's collider hiding. With restore set to false, collider enabled
        /// flags are left untouched, which is how states with destroyed transforms are removed.
        /// </summary>
        private void ForgetCollisionState(RuntimeObjectState state, bool restore)
        {
            if (state == null) return;
            state.CollisionHidden = false;
            if (!ReferenceEquals(state.Transform, null) && _hiddenCollisionRoots.TryGetValue(state.Transform, out RuntimeObjectState owner) && owner == state)
                _hiddenCollisionRoots.Remove(state.Transform);
            for (int i = 0; i < state.Colliders.Length; i++)
            {
                Collider collider = state.Colliders[i];
                if (ReferenceEquals(collider, null)) continue;
                _hiddenCollisions.Release(state, collider);
                // With restore set to true, a collider is re-enabled only when no other owner
                // still hides it and it was enabled originally.
                if (restore && collider != null) collider.enabled = !IsCollisionHidden(collider) && state.ColliderEnabled[i];
            }
        }

        private void EnforceHiddenCollisions()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not yet been
            // visited.
            for (int i = _deletedCollisionStates.Count - 1; i >= 0; i--)
                if (_deletedCollisionStates[i].Transform == null)
                {
                    RuntimeObjectState state = _deletedCollisionStates[i];
                    ForgetCollisionState(state, false);
                    ReleaseVisualOverrides(state, false);
                    _deletedCollisionStates.RemoveAt(i);
                }
            // Disables every collider the registry holds again, on each call, in case something
            // enabled one in the meantime.
            foreach (Collider collider in _hiddenCollisions.Hidden)
            {
                if (collider != null && collider.enabled) collider.enabled = false;
            }
        }
        #endregion

        #region Public parameter API

        public static bool CanEdit => _instance != null && _instance.IsAvailable;

        public static int EditCount => _instance?._document?.Objects?.Count ?? 0;

        public static int LightCount => _instance?._document?.Lights?.Count ?? 0;

        public static string Status => _instance?._lastStatus ?? "World editor unavailable.";

        public static string Selection => _instance?.BuildSelectionLabel() ?? "Nothing selected";

        public static string SelectionTransform => _instance?.BuildSelectionTransformLabel() ?? string.Empty;

        public static bool IsEditMode => _instance != null && _instance._editMode;

        /// <summary>
        /// Defaults to Move when there is no instance.
        /// </summary>
        public static SPTVFXWorldGizmoMode GizmoMode => _instance?._gizmoMode ?? SPTVFXWorldGizmoMode.Move;

        /// <summary>
        /// Reports local space when there is no instance.
        /// </summary>
        public static bool LocalSpace => _instance == null || _instance._localSpace;

        public static bool ObjectTemplateCacheReady => _instance != null && _instance._objectTemplateCacheReady;

        public static bool ParameterEditActive => _instance != null && _instance._liveParameterEditActive;

        /// <summary>
        /// The Sequence value of the newest undo entry, or -1 when there is no instance or the
        /// history is empty. RedoSequence follows the same rule for the redo stack.
        /// </summary>
        internal static long UndoSequence =>
            _instance == null || _instance._undoHistory.Count == 0
                ? -1L : _instance._undoHistory[_instance._undoHistory.Count - 1].Sequence;

        internal static long RedoSequence =>
            _instance == null || _instance._redoHistory.Count == 0
                ? -1L : _instance._redoHistory[_instance._redoHistory.Count - 1].Sequence;

        /// <summary>
        /// Clears only the redo stack. The undo history is left unchanged.
        /// </summary>
        internal static void ClearRedoHistoryFromExternalEdit()
        {
            _instance?._redoHistory.Clear();
        }

        public static string SelectedAnimationKey
        {
            get
            {
                // Returns empty unless exactly one non-null transform is selected.
                if (_instance == null || _instance._selectedTransform == null
                    || _instance._selectedTransforms.Count(value => value != null) != 1)
                    return string.Empty;
                // A selected light id takes precedence over the object key.
                return string.IsNullOrEmpty(_instance._selectedLightId)
                    ? _instance._selectedObjectKey ?? string.Empty
                    : _instance._selectedLightId;
            }
        }

        public static bool SelectedAnimationIsLight =>
            _instance != null && _instance._selectedTransform != null && !string.IsNullOrEmpty(_instance._selectedLightId);

        /// <summary>
        /// For a light, this fails unless the runtime light object exists and is the selected
        /// transform itself. For an object, it succeeds even without a runtime state, and renderers
        /// then stays null.
        /// </summary>
        internal static bool TryGetSelectedCameraTarget(out Transform target, out Renderer[] renderers, out string name, out bool isLight)
        {
            target = null;
            renderers = null;
            name = null;
            isLight = false;
            SPTVFXWorldEditorController instance = _instance;
            string key = SelectedAnimationKey;
            if (instance == null || string.IsNullOrEmpty(key)) return false;
            target = instance._selectedTransform;
            isLight = SelectedAnimationIsLight;
            if (isLight)
            {
                if (!instance._runtimeLights.TryGetValue(key, out GameObject lightObject) || lightObject == null || lightObject.transform != target)
                    return false;
                name = instance._document?.Lights.FirstOrDefault(value => value.Id == key)?.Name;
            }
            else if (instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) && state?.Transform == target)
            {
                renderers = state.Renderers;
            }
            // Uses the light's document name when one is present. Otherwise, and always for
            // objects, it uses the target transform's name.
            name = string.IsNullOrWhiteSpace(name) ? target.name : name;
            return true;
        }

        /// <summary>
        /// Completed fraction, clamped to the range 0 to 1, for example 3 of 12 gives 0.25. Returns
        /// 0 when the total is zero or less.
        /// </summary>
        public static float ObjectTemplateCacheProgress =>
            _instance == null || _instance._objectTemplateCacheTotal <= 0
                ? 0f
                : Mathf.Clamp01((float)_instance._objectTemplateCacheProcessed / _instance._objectTemplateCacheTotal);

        public static SelectionParameters GetSelectionParameters()
        {
            if (_instance == null || _instance._selectedTransform == null) return null;
            Transform target = _instance._selectedTransform;
            bool local = _instance._localSpace;
            // Light status comes from the per-transform light id map, not from _selectedLightId.
            bool isLight = _instance._selectedLightIds.TryGetValue(target, out string lightId);
            _instance._selectedObjectKeys.TryGetValue(target, out string objectKey);
            SPTVFXWorldLightEdit light = isLight ? _instance._document.Lights.FirstOrDefault(value => value.Id == lightId) : null;
            Vector3 position = local ? target.localPosition : target.position;
            Quaternion rotation = local ? target.localRotation : target.rotation;
            // In local space, a light attached to anything other than "World" reports its pose
            // relative to the attachment instead of the transform's own local pose.
            if (local && light?.Attachment != null && light.Attachment.Kind != "World")
                _instance.GetAttachmentLocalPose(light, out position, out rotation);

            bool flickerEnabled = light != null && light.FlickerEnabled;
            string flickerPreset = light?.FlickerPreset ?? "Fluorescent";
            float flickerAmount = light != null ? light.FlickerAmount : 0.35f;
            float flickerSpeed = light != null ? light.FlickerSpeed : 8f;
            int flickerSeed = light != null ? light.FlickerSeed : 1;
            // While a live edit whose action name contains "Flicker" is in progress, the
            // document's flicker values are shown. Otherwise, values evaluated at the playhead
            // replace them.
            bool editingFlicker = _instance._liveParameterEditActive
                && _instance._liveParameterEditAction.IndexOf("Flicker", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isLight && !editingFlicker && SPTVFXDemoController.TryEvaluateLightFlickerAtPlayhead(lightId,
                    out bool animatedEnabled, out string animatedPreset, out float animatedAmount, out float animatedSpeed, out int animatedSeed))
            {
                flickerEnabled = animatedEnabled;
                flickerPreset = animatedPreset;
                flickerAmount = animatedAmount;
                flickerSpeed = animatedSpeed;
                flickerSeed = animatedSeed;
            }

            // An embedded scene light is only consulted for ordinary objects.
            SceneLight embedded = isLight ? null : _instance.EmbeddedLight;
            DemoLightState state = light == null ? null : EffectiveLightState(light);
            // Light keys carry a "LIGHT|" prefix. Object keys are used as they are, and may be
            // null when the transform has no key.
            var parameters = new SelectionParameters { Key = isLight ? "LIGHT|" + lightId : objectKey };
            parameters.Name = _instance._document.Organization.Label(
                SceneObjectId(isLight ? lightId : objectKey, isLight),
                isLight ? light?.Name ?? "Cinematic Light" : target.name);
            parameters.IsLight = isLight;
            parameters.HasLight = isLight || embedded != null;
            parameters.Multiple = _instance._selectedTransforms.Count(value => value != null) > 1;
            parameters.LocalSpace = local;
            parameters.Position = position;
            parameters.Rotation = rotation.eulerAngles;
            parameters.Scale = target.localScale;
            // Light fields come from the effective state of a document light first, then from the
            // embedded light, then from fixed defaults. A selected light with no document entry
            // therefore shows the defaults.
            parameters.LightType = state?.Type ?? embedded?.Type ?? string.Empty;
            parameters.LightColor = state == null ? embedded?.Color ?? Color.white : new Color(state.R, state.G, state.B, 1f);
            parameters.LightIntensity = state != null ? state.Intensity : embedded?.Intensity ?? 0f;
            parameters.LightRange = state != null ? state.Range : embedded?.Range ?? 0f;
            parameters.LightSpotAngle = state != null ? state.Angle : embedded?.Angle ?? 0f;
            parameters.LightIsComposite = state != null && state.Type == "PointSpot";
            // The source intensity and range default to 3 and 4 when there is no document light
            // state.
            parameters.LightSourceIntensity = state != null ? state.SpillIntensity : 3f;
            parameters.LightSourceRange = state != null ? state.SpillRange : 4f;
            parameters.LightEnabled = light != null ? light.Enabled : embedded?.Enabled ?? false;
            parameters.LightFlickerEnabled = flickerEnabled;
            parameters.LightFlickerPreset = flickerPreset;
            parameters.LightFlickerAmount = flickerAmount;
            parameters.LightFlickerSpeed = flickerSpeed;
            parameters.LightFlickerSeed = flickerSeed;
            return parameters;
        }

        public static AnimationTargetSnapshot GetSelectedAnimationTarget(bool ensureTracked = false)
        {
            // Requires exactly one non-null selection and an available editor. Otherwise it
            // returns null.
            if (_instance == null || !_instance.IsAvailable || _instance._selectedTransform == null
                || _instance._selectedTransforms.Count(value => value != null) != 1)
                return null;
            Transform target = _instance._selectedTransform;
            bool isLight = _instance._selectedLightIds.TryGetValue(target, out string lightId);
            string key;
            if (isLight)
                key = lightId;
            else if (!_instance._selectedObjectKeys.TryGetValue(target, out key) || string.IsNullOrEmpty(key))
                key = _instance.GetTrackedObjectKey(target);
            if (string.IsNullOrEmpty(key)) return null;

            SPTVFXWorldLightEdit light = isLight ? _instance._document.Lights.FirstOrDefault(value => value.Id == lightId) : null;
            bool flickerEnabled = light != null && light.FlickerEnabled;
            string flickerPreset = light?.FlickerPreset ?? "Fluorescent";
            // The defaults here, amount 0 and speed 1, differ from the ones GetSelectionParameters
            // uses.
            float flickerAmount = light != null ? light.FlickerAmount : 0f;
            float flickerSpeed = light != null ? light.FlickerSpeed : 1f;
            int flickerSeed = light != null ? light.FlickerSeed : 1;
            bool editingFlicker = _instance._liveParameterEditActive
                && _instance._liveParameterEditAction.IndexOf("Flicker", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isLight && !editingFlicker && SPTVFXDemoController.TryEvaluateLightFlickerAtPlayhead(lightId,
                    out bool animatedEnabled, out string animatedPreset, out float animatedAmount, out float animatedSpeed, out int animatedSeed))
            {
                flickerEnabled = animatedEnabled;
                flickerPreset = animatedPreset;
                flickerAmount = animatedAmount;
                flickerSpeed = animatedSpeed;
                flickerSeed = animatedSeed;
            }

            bool visible = true;
            if (isLight)
            {
                Light component = target.GetComponent<Light>();
                // Uses the Light component's enabled flag when one exists, and otherwise the
                // document's Enabled flag.
                visible = component != null ? component.enabled : light == null || light.Enabled;
                // For attached lights, the animated visibility is used only when an animated
                // position exists and animation is active for this key. Otherwise the document's
                // Enabled flag is used.
                if (light?.Attachment != null)
                    visible = light.AnimatedPosition.HasValue && SPTVFXDemoController.IsWorldObjectAnimationActive(key, true)
                        ? light.AnimatedVisible : light.Enabled;
            }
            else
            {
                SPTVFXWorldObjectEdit edit = _instance._document.Objects.FirstOrDefault(value => value.TargetKey == key);
                // When ensureTracked is set, the runtime state is captured before visibility is
                // read, so that the target is tracked from here on.
                if (ensureTracked)
                    _instance.CaptureRuntimeState(key, target, edit != null && edit.IsClone);
                visible = _instance.AuthoredObjectVisible(key, edit);
            }

            Vector3 position = target.localPosition;
            Quaternion rotation = target.localRotation;
            // Attached lights report their authored pose instead of the transform's current local
            // values.
            if (light?.Attachment != null)
                _instance.GetLightAuthoredPose(light, out position, out rotation);

            var snapshot = new AnimationTargetSnapshot { Key = key };
            // Objects get a path to resolve them again later. Lights are identified by their id
            // alone.
            snapshot.Path = isLight ? string.Empty : BuildStableTargetPath(target);
            snapshot.Name = isLight ? light?.Name ?? "Cinematic Light" : target.name;
            snapshot.IsLight = isLight;
            snapshot.LocalPosition = position;
            snapshot.LocalRotation = rotation;
            snapshot.LocalScale = target.localScale;
            snapshot.Visible = visible;
            // Objects always carry neutral flicker values: disabled, empty preset, amount 0, speed
            // 1 and seed 1.
            snapshot.FlickerEnabled = isLight && flickerEnabled;
            snapshot.FlickerPreset = isLight ? flickerPreset : string.Empty;
            snapshot.FlickerAmount = isLight ? flickerAmount : 0f;
            snapshot.FlickerSpeed = isLight ? flickerSpeed : 1f;
            snapshot.FlickerSeed = isLight ? flickerSeed : 1;
            // The effective light state is stored as a JSON string. It is null for objects and for
            // lights missing from the document.
            snapshot.LightPayload = light == null ? null : JsonConvert.SerializeObject(EffectiveLightState(light));
            return snapshot;
        }

        public static AnimationTargetSnapshot PickAnimationTargetAtScreen(Vector2 screenPosition)
        {
            if (_instance == null || !_instance.IsAvailable) return null;
            Camera camera = FindEditorCamera();
            // A successful pick changes the editor's selection. The snapshot below then describes
            // that new selection, with tracking forced.
            if (camera == null || !_instance.PickAtScreen(camera, screenPosition)) return null;
            return GetSelectedAnimationTarget(true);
        }

        public static bool TryGetAnimationTargetWorldPose(string key, string path, string name, bool isLight, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (_instance == null || !_instance.IsAvailable || string.IsNullOrEmpty(key)) return false;
            Transform target = null;
            if (isLight)
            {
                if (_instance._runtimeLights.TryGetValue(key, out GameObject lightObject) && lightObject != null)
                {
                    // The attached light is applied first, so the world pose read below reflects
                    // its current attachment.
                    _instance.ApplyAttachedLight(_instance._document.Lights.FirstOrDefault(light => light.Id == key));
                    target = lightObject.transform;
                }
            }
            else
            {
                if (_instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) && state?.Transform != null)
                    target = state.Transform;
                // An object that is not yet tracked is resolved from its key, path and name. It is
                // then captured so later lookups hit the runtime cache.
                if (target == null)
                {
                    target = _instance.ResolveTarget(new SPTVFXWorldObjectEdit { TargetKey = key, TargetPath = path, TargetName = name });
                    if (target != null)
                        _instance.CaptureRuntimeState(key, target, false);
                }
            }
            if (target == null) return false;
            position = target.position;
            rotation = target.rotation;
            return true;
        }

        public static bool ApplyAnimationPose(string key, string path, string name, bool isLight, Vector3 localPosition, Quaternion localRotation, Vector3 localScale, bool visible) =>
            _instance != null && _instance.ApplyAnimatedPose(key, path, name, isLight, localPosition, localRotation, localScale, visible);

        public static void ApplyAnimationLightFlicker(string lightId, bool enabled, string preset, float amount, float speed, int seed)
        {
            if (_instance == null || string.IsNullOrEmpty(lightId)) return;
            SPTVFXWorldLightEdit light = _instance._document.Lights.FirstOrDefault(value => value.Id == lightId);
            if (light == null) return;
            if (!_instance._runtimeLights.TryGetValue(lightId, out GameObject lightObject) || lightObject == null) return;
            if (lightObject.GetComponent<Light>() == null) return;
            // When flicker is disabled, the multiplier is 1, which leaves the light's output
            // unscaled. When enabled, it is evaluated at the current playhead.
            float multiplier = enabled ? EvaluateLightFlicker(preset, amount, speed, seed, SPTVFXDemoController.CurrentPlayhead) : 1f;
            _instance.ApplyLightStateRuntime(light, lightObject, EffectiveLightState(light), multiplier);
        }

        public static bool SelectAnimationTarget(string key, string path, string name, bool isLight) =>
            _instance != null && _instance.SelectAnimatedTarget(key, path, name, isLight);

        #endregion
    }
}
