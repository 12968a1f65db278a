/*
 * Applies saved and animated edits to scene objects and project lights, and restores objects to
 * their captured original state. It also creates, spawns, adjusts and deletes cinematic lights,
 * computes flicker brightness multipliers, saves and loads the edit document as JSON, and builds
 * the transform gizmo visuals. Its methods share _runtimeObjects (captured object states by key),
 * _runtimeLights (spawned light objects by id) and _document (the Objects and Lights edit lists).
 * The user-facing edits push an undo state before changing anything and finish with MarkDirty,
 * which bumps SceneRevision and sets a save time 0.75 s ahead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Writes the stored local transform, then screen media, then embedded light overrides
        /// (passing false, where RestoreRuntimeState passes true for originals), and finally the
        /// hidden flag. A null light list counts as empty, and null entries are skipped.
        /// </summary>
        private void ApplyObjectEdit(SPTVFXWorldObjectEdit edit, Transform target)
        {
            target.localPosition = edit.LocalPosition;
            target.localRotation = edit.LocalRotation;
            target.localScale = edit.LocalScale;
            ApplyScreenMedia(target, edit.Screen);
            foreach (var light in edit.EmbeddedLights ?? new List<ObjectLightOverride>()) light?.Apply(target, false);
            ApplyHidden(edit.TargetKey, edit.Hidden);
        }

        private void ApplyHidden(string key, bool hidden)
        {
            // Only keys with captured runtime state can be hidden or shown. An uncaptured key is
            // ignored silently, and state.Hidden is left untouched.
            if (!_runtimeObjects.TryGetValue(key, out var state)) return;
            ApplyVisualHidden(state, hidden);
            ApplyCollisionHidden(state, hidden);
            state.Hidden = hidden;
        }

        /// <summary>
        /// Runtime-only motion write that lets the animation evaluator drive mapped transforms
        /// and fixture anchors during playback.
        /// </summary>
        private bool ApplyAnimatedPose(
            string key,
            string path,
            string name,
            bool isLight,
            Vector3 localPosition,
            Quaternion localRotation,
            Vector3 localScale,
            bool visible)
        {
            // False tells the caller the pose could not be applied: the editor is unavailable, the
            // key is empty, or no target was found.
            if (!IsAvailable || string.IsNullOrEmpty(key)) return false;

            Transform target = null;
            if (isLight)
            {
                // Lights are only looked up among spawned runtime lights; unlike objects, they
                // have no fallback resolution.
                if (_runtimeLights.TryGetValue(key, out var runtimeLight) && runtimeLight != null)
                    target = runtimeLight.transform;
            }
            else
            {
                if (_runtimeObjects.TryGetValue(key, out var state) && state?.Transform != null)
                    target = state.Transform;
                // An uncaptured object is resolved through a temporary edit that carries only key,
                // path and name. Its runtime state is captured before the first animated write, so
                // later frames hit the cache.
                if (target == null)
                {
                    var edit = new SPTVFXWorldObjectEdit { TargetKey = key, TargetPath = path, TargetName = name };
                    target = ResolveTarget(edit);
                    if (target != null) CaptureRuntimeState(key, target, false);
                }
            }
            if (target == null) return false;

            // An active manual drag or live parameter edit on the selection owns the pose.
            if (target == _selectedTransform && (_dragAxis != SPTVFXWorldGizmoAxis.None || _liveParameterEditActive))
                return true;

            if (isLight)
            {
                // Lights with a document entry record the animated pose on the edit. Attached
                // lights are then placed by ApplyAttachedLight and return early, so the direct
                // transform write below never runs for them.
                var lightEdit = _document.Lights.FirstOrDefault(value => value.Id == key);
                if (lightEdit != null)
                {
                    lightEdit.AnimatedPosition = localPosition;
                    lightEdit.AnimatedRotation = localRotation;
                    lightEdit.AnimatedVisible = visible;
                    if (lightEdit.Attachment != null)
                    {
                        ApplyAttachedLight(lightEdit);
                        return true;
                    }
                }
            }

            target.localPosition = localPosition;
            target.localRotation = localRotation;
            if (!isLight)
            {
                // Each scale component is floored at 0.001, so a keyed (0, 2, -1) becomes (0.001,
                // 2, 0.001) and never collapses or mirrors the object.
                localScale.x = Mathf.Max(0.001f, localScale.x);
                localScale.y = Mathf.Max(0.001f, localScale.y);
                localScale.z = Mathf.Max(0.001f, localScale.z);
                target.localScale = localScale;
                // Object visibility goes through ApplyHidden, which needs captured state. Lights
                // never get their scale written.
                ApplyHidden(key, !visible);
            }
            else
            {
                // Every Light in the hierarchy, inactive children included, follows the visibility
                // flag.
                foreach (var light in target.GetComponentsInChildren<Light>(true))
                    if (light != null) light.enabled = visible;
            }
            return true;
        }

        /// <summary>
        /// Uses the same target lookup as ApplyAnimatedPose, then passes either the object key or
        /// the light id to the selection, with the other left null.
        /// </summary>
        private bool SelectAnimatedTarget(string key, string path, string name, bool isLight)
        {
            if (!IsAvailable || string.IsNullOrEmpty(key)) return false;
            Transform target = null;
            if (isLight)
            {
                if (_runtimeLights.TryGetValue(key, out var runtimeLight) && runtimeLight != null)
                    target = runtimeLight.transform;
            }
            else
            {
                if (_runtimeObjects.TryGetValue(key, out var state) && state?.Transform != null)
                    target = state.Transform;
                if (target == null)
                {
                    target = ResolveTarget(new SPTVFXWorldObjectEdit { TargetKey = key, TargetPath = path, TargetName = name });
                    if (target != null) CaptureRuntimeState(key, target, false);
                }
            }
            if (target == null) return false;
            SelectCreatedObject(target, isLight ? null : key, isLight ? key : null, false);
            return true;
        }

        private bool RestoreSelected()
        {
            if (!RequireObjectSelection()) return false;
            // The key set holds the tracked keys of fixture lights that are neither the selection
            // nor its descendants, and it always includes the selected object's key.
            var related = new HashSet<string>(FixtureLights.Where(l => !l.transform.IsChildOf(_selectedTransform) && l.transform != _selectedTransform).Select(l => GetTrackedObjectKey(l.transform)))
            {
                _selectedObjectKey,
            };
            var edits = _document.Objects.Where(value => related.Contains(value.TargetKey)).ToArray();
            // Returns before PushUndoState, so a reset with nothing to undo leaves no empty undo
            // step.
            if (edits.Length == 0)
            {
                _lastStatus = "The selected object has no project edits.";
                return false;
            }
            PushUndoState(DescribeSelectionAction("Reset"));
            foreach (var edit in edits)
            {
                // Captured states are restored in full. Only the selected object without captured
                // state falls back to the original transform stored on its edit; any other
                // uncaptured key is just dropped from the document.
                if (_runtimeObjects.TryGetValue(edit.TargetKey, out var state)) RestoreRuntimeState(state);
                else if (edit.TargetKey == _selectedObjectKey)
                {
                    _selectedTransform.localPosition = edit.OriginalLocalPosition;
                    _selectedTransform.localRotation = edit.OriginalLocalRotation;
                    _selectedTransform.localScale = edit.OriginalLocalScale;
                }
                // Removing items inside the loop works because the loop walks the ToArray
                // snapshot, not the live list.
                _document.Objects.Remove(edit);
                _runtimeObjects.Remove(edit.TargetKey);
            }
            MarkDirty("Selected map object reset to its authored state.");
            return true;
        }

        /// <summary>
        /// Static, so it reaches the instance through _instance. Collision and visual overrides are
        /// released even when the transform is already gone; only the transform-dependent steps
        /// stop at the null check.
        /// </summary>
        private static void RestoreRuntimeState(RuntimeObjectState state)
        {
            if (state == null) return;
            _instance?.ForgetCollisionState(state, true);
            _instance?.ReleaseVisualOverrides(state, true);
            if (state.Transform == null) return;
            state.Transform.GetComponent<ScreenMediaRuntime>()?.Clear();
            // Original light overrides are reapplied with true before the transform is reset to
            // its captured local position, rotation and scale.
            foreach (var light in state.OriginalLights ?? new List<ObjectLightOverride>()) light?.Apply(state.Transform, true);
            state.Transform.localPosition = state.OriginalLocalPosition;
            state.Transform.localRotation = state.OriginalLocalRotation;
            state.Transform.localScale = state.OriginalLocalScale;
        }

        private void ResetRuntimeObjects()
        {
            foreach (var state in _runtimeObjects.Values)
            {
                if (state == null) continue;
                if (state.IsClone)
                {
                    // Forget clone collider ownership before destroying the transform.
                    ApplyCollisionHidden(state, true);
                    // Clones pass false here, where RestoreRuntimeState passes true for authored
                    // objects that stay in the scene.
                    ForgetCollisionState(state, false);
                    ReleaseVisualOverrides(state, false);
                    // Destroying the clone's GameObject is the last step, so the collision and
                    // visual bookkeeping above still sees a live transform.
                    if (state.Transform != null) UnityEngine.Object.Destroy(state.Transform.gameObject);
                }
                else
                {
                    RestoreRuntimeState(state);
                }
            }
            // The hidden-tracking collections are emptied wholesale after the loop rather than
            // entry by entry.
            _runtimeObjects.Clear();
            _visibilityHiddenRenderers.Clear();
            _hiddenRenderers.Clear();
            _hiddenLights.Clear();
            _hiddenCollisions.Clear();
            _hiddenCollisionRoots.Clear();
            _deletedCollisionStates.Clear();
        }

        private bool CreateLight(LightType type)
        {
            // The enum name goes through NormalizeLightType, so LightType.Area becomes "Point".
            return CreateLight(type.ToString());
        }

        private bool CreateLight(string type)
        {
            if (!IsAvailable) { _lastStatus = "Cinematic lights require an isolated project replay."; return false; }
            var camera = FindEditorCamera();
            if (camera == null) { _lastStatus = "No active replay camera was found."; return false; }
            // The normal is set to face back toward the camera, so the light lands 1.92 units
            // ahead (2 minus the 0.08 surface offset) and aims along the camera's forward vector.
            return CreateLight(type, camera.transform.position + camera.transform.forward * 2f, -camera.transform.forward);
        }

        private bool CreateLight(LightType type, Vector3 position, Vector3 normal)
        {
            return CreateLight(type.ToString(), position, normal);
        }

        private bool CreateLight(string type, Vector3 position, Vector3 normal)
        {
            if (!IsAvailable) { _lastStatus = "Cinematic lights require an isolated project replay."; return false; }
            // "Fixture" and "PointSpot" both map to the fixture type, which gets its own name
            // prefix and brighter, longer-range defaults (2.5 and 24 against 2.0 and 20).
            var canonicalType = NormalizeLightType(type);
            var isFixture = canonicalType == "PointSpot";
            // The id is a GUID in "N" format, 32 hex digits without hyphens. The name number is
            // Lights.Count + 1, so after a deletion a new light can repeat an existing name. The
            // position sits 0.08 off the surface along the normal. Point lights keep an identity
            // rotation; the others face into the surface.
            var edit = new SPTVFXWorldLightEdit
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = (isFixture ? "Fixture" : canonicalType) + " Light " + (_document.Lights.Count + 1),
                Type = canonicalType,
                Position = position + normal.normalized * 0.08f,
                Rotation = canonicalType == "Point" ? Quaternion.identity : Quaternion.LookRotation(-normal.normalized, Vector3.up),
                Intensity = isFixture ? 2.5f : 2.0f,
                Range = isFixture ? 24f : 20f,
                SourceIntensity = 3f,
                SourceRange = 4f,
            };
            // The undo state is pushed before the document gains the new light.
            PushUndoState("Create Light \"" + edit.Name + "\"");
            _document.Lights.Add(edit);
            var light = SpawnLight(edit);
            SelectCreatedObject(light.transform, null, edit.Id, false);
            MarkDirty(edit.Name + " created and selected.");
            // The notification shows the status text that MarkDirty has just set.
            SPTVFXDemoController.ShowEditorNotification(_lastStatus, false);
            return true;
        }

        private GameObject SpawnLight(SPTVFXWorldLightEdit edit)
        {
            // A FlickerSeed of 0 counts as unset and is replaced by a hash of the id. The preset
            // is normalized and written back, so spawning changes the edit itself.
            if (edit.FlickerSeed == 0) edit.FlickerSeed = StableLightSeed(edit.Id);
            edit.FlickerPreset = NormalizeFlickerPreset(edit.FlickerPreset);
            var gameObject = new GameObject("SPTVFX_ProjectLight_" + edit.Id);
            gameObject.transform.position = edit.Position;
            gameObject.transform.rotation = edit.Rotation;
            var light = gameObject.AddComponent<Light>();
            // Directional maps to Directional, Spot and PointSpot both map to Spot, and anything
            // else becomes a Point light.
            light.type = string.Equals(edit.Type, "Directional", StringComparison.OrdinalIgnoreCase)
                ? LightType.Directional
                : string.Equals(edit.Type, "Spot", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(edit.Type, "PointSpot", StringComparison.OrdinalIgnoreCase)
                    ? LightType.Spot
                    : LightType.Point;
            light.color = new Color(edit.R, edit.G, edit.B, 1f);
            light.intensity = edit.Intensity;
            light.range = edit.Range;
            light.spotAngle = edit.SpotAngle;
            light.shadows = LightShadows.Soft;
            light.enabled = edit.Enabled;
            // Registered under the edit id before RefreshLightState runs, so later lookups by id
            // find this object.
            _runtimeLights[edit.Id] = gameObject;
            RefreshLightState(edit);
            return gameObject;
        }

        /// <summary>
        /// Returns the point child light that fixture lights may carry as their source, if present.
        /// </summary>
        private static Light GetCompositeSourceLight(GameObject gameObject)
        {
            if (gameObject == null) return null;
            // Without a slash, Transform.Find only matches direct children by name. The method
            // returns null when the child is missing or has no Light.
            var source = gameObject.transform.Find("SPTVFX_FixturePointSource");
            return source == null ? null : source.GetComponent<Light>();
        }

        private static string NormalizeLightType(string type)
        {
            // The match ignores case; null or unknown strings fall through to "Point".
            if (string.Equals(type, "Directional", StringComparison.OrdinalIgnoreCase)) return "Directional";
            if (string.Equals(type, "Spot", StringComparison.OrdinalIgnoreCase)) return "Spot";
            if (string.Equals(type, "PointSpot", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "Fixture", StringComparison.OrdinalIgnoreCase)) return "PointSpot";
            return "Point";
        }
        private void ApplyLightRuntime(SPTVFXWorldLightEdit edit, float playhead)
        {
            if (edit == null) return;
            // Lights that were never spawned, or whose Light component is gone, are skipped.
            if (!_runtimeLights.TryGetValue(edit.Id, out var gameObject) || gameObject == null) return;
            if (gameObject.GetComponent<Light>() == null) return;
            // A disabled flicker uses a multiplier of 1, which leaves brightness unchanged.
            var multiplier = edit.FlickerEnabled ? EvaluateLightFlicker(edit, playhead) : 1f;
            // Animated light state is cleared whenever no animation is active for this id, so
            // EffectiveLightState is not handed a leftover value.
            if (!SPTVFXDemoController.IsWorldObjectAnimationActive(edit.Id, true)) edit.AnimatedLight = null;
            ApplyLightStateRuntime(edit, gameObject, EffectiveLightState(edit), multiplier);
        }

        private static float EvaluateLightFlicker(SPTVFXWorldLightEdit edit, float time)
        {
            return EvaluateLightFlicker(edit.FlickerPreset, edit.FlickerAmount, edit.FlickerSpeed, edit.FlickerSeed, time);
        }

        private static float EvaluateLightFlicker(string flickerPreset, float amount, float flickerSpeed, int flickerSeed, float time)
        {
            // Speed is floored at 0.05 and a seed of 0 becomes 1. The final Lerp scales raw by
            // amount: at amount 0.5 a raw value of 0.2 gives 1 - 0.5 × 0.8 = 0.6, and amount 0
            // always gives 1.
            var speed = Mathf.Max(0.05f, flickerSpeed);
            var seed = flickerSeed == 0 ? 1 : flickerSeed;
            var preset = NormalizeFlickerPreset(flickerPreset);
            float raw;
            if (preset == "Candle")
            {
                // Candle mixes a slow Perlin layer with a faster flutter layer, giving a raw value
                // of about 0.62 to 1.0; any Perlin overshoot is clamped at the end.
                var slow = Mathf.PerlinNoise(seed * 0.0137f, time * speed * 0.45f);
                var flutter = Mathf.PerlinNoise(seed * 0.0271f + 17f, time * speed * 1.8f);
                raw = 0.62f + (slow * 0.26f + flutter * 0.12f);
            }
            else if (preset == "Electrical")
            {
                // Electrical steps ten ticks per second at speed 1. Dividing the tick by 7 groups
                // seven ticks into a window, and in a window whose hash is under 0.2, ticks with
                // value under 0.58 drop to at most about 0.128; otherwise the level stays between
                // 0.72 and 1.0.
                int tick = Mathf.FloorToInt(time * speed * 10f);
                var value = Hash01(tick, seed);
                // Mostly stable, occasionally sputtering without abandoning the lamp completely.
                raw = Hash01(tick / 7, seed + 7919) < 0.2f && value < 0.58f
                    ? value * 0.22f
                    : 0.72f + value * 0.28f;
            }
            else if (preset == "Pulse")
            {
                // Pulse is a sine with a period of 1/speed seconds, phase-shifted by seed × 0.001
                // cycles, and it spans the full 0 to 1 range.
                raw = 0.5f + Mathf.Sin((time * speed + seed * 0.001f) * Mathf.PI * 2f) * 0.5f;
            }
            else if (preset == "Strobe")
            {
                // Strobe is fully on for the first 18% of each cycle, with the phase offset by a
                // hash of the seed. At speed 2 the period is 0.5 s and the light is lit for 0.09 s
                // of it.
                raw = Mathf.Repeat(time * speed + Hash01(seed, 104729), 1f) < 0.18f ? 1f : 0f;
            }
            else
            {
                // Fluorescent: high-frequency shimmer with rare dips.
                int tick = Mathf.FloorToInt(time * speed * 12f);
                // Fluorescent uses 12 ticks per unit time and 11-tick burst windows. In a window
                // whose hash is under 0.12, ticks with noise under 0.35 dip to between 0.08 and
                // about 0.185; otherwise the level stays between 0.9 and 1.0.
                var noise = Hash01(tick, seed);
                var burst = Hash01(tick / 11, seed + 3571);
                raw = burst < 0.12f && noise < 0.35f ? 0.08f + noise * 0.3f : 0.9f + noise * 0.1f;
            }
            return Mathf.Lerp(1f, Mathf.Clamp01(raw), Mathf.Clamp01(amount));
        }

        private static float Hash01(int value, int seed)
        {
            // Unchecked lets the multiplies wrap instead of throwing, and the uint casts make the
            // right shifts logical. The low 24 bits divided by 0xFFFFFF give a value from 0 to 1
            // that repeats for the same inputs, so flicker replays identically at the same time.
            unchecked
            {
                var x = value * 374761393 + seed * 668265263;
                x = (x ^ (int)((uint)x >> 13)) * 1274126177;
                return (uint)((x ^ (int)((uint)x >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
            }
        }

        private static int StableLightSeed(string id)
        {
            unchecked
            {
                // A 17/31 polynomial hash over the id's characters, wrapping on overflow. A null
                // or empty id gives 17, and "a" gives 17 × 31 + 97 = 624. A result of 0 becomes 1
                // because SpawnLight treats 0 as an unset seed.
                var hash = 17;
                var source = id ?? string.Empty;
                for (int i = 0; i < source.Length; i++) hash = hash * 31 + source[i];
                return hash == 0 ? 1 : hash;
            }
        }

        private static string NormalizeFlickerPreset(string preset)
        {
            // The match ignores case; null or unknown presets fall through to "Fluorescent", the
            // default branch of EvaluateLightFlicker.
            if (string.Equals(preset, "Candle", StringComparison.OrdinalIgnoreCase)) return "Candle";
            if (string.Equals(preset, "Electrical", StringComparison.OrdinalIgnoreCase)) return "Electrical";
            if (string.Equals(preset, "Pulse", StringComparison.OrdinalIgnoreCase)) return "Pulse";
            if (string.Equals(preset, "Strobe", StringComparison.OrdinalIgnoreCase)) return "Strobe";
            return "Fluorescent";
        }

        private bool AdjustLight(float intensityDelta, float rangeDelta, float angleDelta)
        {
            // This needs a selected cinematic light, not just any selection.
            if (!RequireSelection() || string.IsNullOrEmpty(_selectedLightId)) { _lastStatus = "Select a cinematic light first."; return false; }
            var edit = FindSelectedLight();
            var light = _selectedTransform.GetComponent<Light>();
            if (edit == null || light == null) return false;
            PushUndoState(DescribeSelectionAction("Adjust"));
            BeginLightStatePreview();
            // Deltas are added to the stored values and then clamped: intensity at 0 or above,
            // range from 0.1 to 500, cone from 1 to 179 degrees. For example, a range of 0.5 plus
            // a delta of -1 becomes 0.1.
            edit.Intensity = Mathf.Max(0f, edit.Intensity + intensityDelta);
            edit.Range = Mathf.Clamp(edit.Range + rangeDelta, 0.1f, 500f);
            edit.SpotAngle = Mathf.Clamp(edit.SpotAngle + angleDelta, 1f, 179f);
            // Both the edit and the live Light get the clamped values, so the scene matches what
            // is saved.
            light.intensity = edit.Intensity;
            light.range = edit.Range;
            light.spotAngle = edit.SpotAngle;
            RefreshLightState(edit);
            MarkDirty("Light: " + edit.Intensity.ToString("0.0") + " intensity / " + edit.Range.ToString("0.0") + "m range / " + edit.SpotAngle.ToString("0") + "° cone.");
            return true;
        }

        /// <summary>
        /// Optional color override for lights.
        /// </summary>
        private bool SetLightColor(Color color)
        {
            if (!RequireSelection() || string.IsNullOrEmpty(_selectedLightId)) { _lastStatus = "Select a cinematic light first."; return false; }
            var edit = FindSelectedLight();
            var light = _selectedTransform.GetComponent<Light>();
            if (edit == null || light == null) return false;
            PushUndoState(DescribeSelectionAction("Change Color"));
            BeginLightStatePreview();
            edit.R = color.r;
            edit.G = color.g;
            edit.B = color.b;
            // Alpha is forced to 1. A fixture's point source child gets the same color so both
            // parts match.
            light.color = new Color(color.r, color.g, color.b, 1f);
            var source = GetCompositeSourceLight(_selectedTransform.gameObject);
            if (source != null) source.color = light.color;
            RefreshLightState(edit);
            MarkDirty("Cinematic light color updated.");
            return true;
        }

        private bool DeleteLight()
        {
            if (!RequireSelection() || string.IsNullOrEmpty(_selectedLightId)) { _lastStatus = "Select a cinematic light first."; return false; }
            var edit = FindSelectedLight();
            if (edit == null) return false;
            PushUndoState(DescribeSelectionAction("Delete"));
            // The light is removed by id before the selection is cleared, while its id is still
            // available.
            DeleteLightById(edit.Id);
            ClearSelectionInternal(null);
            MarkDirty("Cinematic light deleted.");
            return true;
        }

        /// <summary>
        /// Returns null when no light carries the selected id.
        /// </summary>
        private SPTVFXWorldLightEdit FindSelectedLight() => _document.Lights.FirstOrDefault(value => value.Id == _selectedLightId);
        /// <summary>
        /// Every call moves _saveAt to 0.75 s after the latest change, so a burst of edits leads to
        /// one save. Unscaled time keeps this timer running while game time is paused or slowed.
        /// </summary>
        private void MarkDirty(string status) { SceneRevision++; _dirty = true; _saveAt = Time.unscaledTime + 0.75f; _lastStatus = status; }

        private bool SaveDocument()
        {
            // Without a bound project directory nothing is written and the call returns false.
            if (!IsAvailable || string.IsNullOrEmpty(_boundProjectDirectory)) return false;
            try
            {
                var path = Path.Combine(_boundProjectDirectory, WorldEditsFileName);
                var tempPath = path + ".saving";
                // The JSON goes to a ".saving" file first, and DemoAtomicFile.Commit then moves it
                // onto the real path. _dirty is only cleared after that succeeds.
                File.WriteAllText(tempPath, JsonConvert.SerializeObject(_document, Formatting.Indented));
                DemoAtomicFile.Commit(tempPath, path);
                _dirty = false;
                SPTVFXDemoController.NotifyProjectAssetEdited();
                _lastStatus = "World edits saved to the active project.";
                return true;
            }
            catch (Exception exception)
            {
                // On failure the document stays dirty, and the error appears in both the status
                // text and the plugin log.
                _lastStatus = "World edit save failed: " + exception.Message;
                MELVERIOPlugin.Logger.LogError("SPTVFX world edit save failed: " + exception);
                return false;
            }
        }

        private static SPTVFXWorldEditDocument LoadDocument(string path)
        {
            try
            {
                // A missing file, a file whose JSON is "null", and any read or parse error all
                // yield an empty document rather than an exception.
                return File.Exists(path) ? JsonConvert.DeserializeObject<SPTVFXWorldEditDocument>(File.ReadAllText(path)) ?? new SPTVFXWorldEditDocument() : new SPTVFXWorldEditDocument();
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogError("SPTVFX world edit load failed: " + exception);
                return new SPTVFXWorldEditDocument();
            }
        }

        private void EnsureGizmoVisuals()
        {
            // Builds only the missing pieces and does nothing outside edit mode or without a
            // selection.
            if (!_editMode || _selectedTransform == null) return;
            if (_gizmoRoot == null)
            {
                _gizmoRoot = new GameObject("SPTVFX_WorldEditorGizmo");
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                _gizmoRoot.layer = 2;
                var shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
                _gizmoMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // ZTest Always, ZWrite off and render queue 5000 draw the gizmo over the scene
                // geometry.
                if (_gizmoMaterial.HasProperty("_ZTest")) _gizmoMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                if (_gizmoMaterial.HasProperty("_ZWrite")) _gizmoMaterial.SetInt("_ZWrite", 0);
                _gizmoMaterial.renderQueue = 5000;
            }
            _gizmoRoot.SetActive(true);
            foreach (var axis in new[] { SPTVFXWorldGizmoAxis.X, SPTVFXWorldGizmoAxis.Y, SPTVFXWorldGizmoAxis.Z })
            {
                // Each axis gets a 2-point line and a 65-point looping ring.
                if (!_gizmoLines.ContainsKey(axis)) _gizmoLines[axis] = CreateGizmoLine("Axis_" + axis, 2, false);
                if (!_gizmoRings.ContainsKey(axis)) _gizmoRings[axis] = CreateGizmoLine("Ring_" + axis, 65, true);
                if (!_gizmoHandles.ContainsKey(axis))
                {
                    // The handle shape is chosen only when a handle is created: cubes in Scale
                    // mode, spheres otherwise. Existing handles keep their shape until
                    // RebuildGizmoVisuals recreates them.
                    var handle = GameObject.CreatePrimitive(_gizmoMode == SPTVFXWorldGizmoMode.Scale ? PrimitiveType.Cube : PrimitiveType.Sphere);
                    handle.name = "Handle_" + axis;
                    handle.layer = 2;
                    handle.transform.SetParent(_gizmoRoot.transform, false);
                    var handleCollider = handle.GetComponent<Collider>();
                    // Handle colliders are disabled, so raycasts and physics never hit the
                    // handles.
                    if (handleCollider != null) handleCollider.enabled = false;
                    var renderer = handle.GetComponent<Renderer>();
                    if (renderer != null) renderer.sharedMaterial = _gizmoMaterial;
                    _gizmoHandles[axis] = handle;
                }
            }
            // A center handle for free movement; rotation mode does not use it.
            if (_gizmoMode != SPTVFXWorldGizmoMode.Rotate && !_gizmoHandles.ContainsKey(SPTVFXWorldGizmoAxis.Center))
            {
                var handle = GameObject.CreatePrimitive(PrimitiveType.Cube);
                handle.name = "Handle_Center";
                handle.layer = 2;
                handle.transform.SetParent(_gizmoRoot.transform, false);
                var handleCollider = handle.GetComponent<Collider>();
                if (handleCollider != null) handleCollider.enabled = false;
                var renderer = handle.GetComponent<Renderer>();
                if (renderer != null) renderer.sharedMaterial = _gizmoMaterial;
                _gizmoHandles[SPTVFXWorldGizmoAxis.Center] = handle;
            }
            // The selection bounds line starts with 24 points. The motion path starts with none,
            // and its drawn-route record is reset along with the new line.
            if (_selectionBounds == null) _selectionBounds = CreateGizmoLine("SelectionBounds", 24, false);
            if (_motionPathLine == null)
            {
                _motionPathLine = CreateGizmoLine("MotionPath", 0, false);
                _motionPathDrawnRoute = null;
                _motionPathLine.startColor = _motionPathLine.endColor = new Color(0.24f, 1f, 0.58f, 0.92f);
            }
        }

        private LineRenderer CreateGizmoLine(string name, int count, bool loop)
        {
            // _gizmoRoot must exist before this is called, because every line is parented to it.
            // Positions are in world space, and 32767 is the largest sorting order.
            var gameObject = new GameObject(name) { layer = 2 };
            gameObject.transform.SetParent(_gizmoRoot.transform, false);
            var line = gameObject.AddComponent<LineRenderer>();
            line.sharedMaterial = _gizmoMaterial;
            line.useWorldSpace = true;
            line.positionCount = count;
            line.loop = loop;
            line.numCapVertices = 4;
            line.numCornerVertices = 2;
            line.sortingOrder = 32767;
            return line;
        }

        private void RebuildGizmoVisuals()
        {
            // Destroying first means mode-dependent handle shapes are rebuilt for the current
            // mode.
            DestroyGizmoVisuals();
            EnsureGizmoVisuals();
        }

        private void DestroyGizmoVisuals()
        {
            // Object.Destroy takes effect at the end of the frame. The references are nulled right
            // away, so the next EnsureGizmoVisuals builds fresh objects.
            if (_gizmoRoot != null) UnityEngine.Object.Destroy(_gizmoRoot);
            if (_gizmoMaterial != null) UnityEngine.Object.Destroy(_gizmoMaterial);
            _gizmoRoot = null;
            _gizmoMaterial = null;
            _gizmoLines.Clear();
            _gizmoRings.Clear();
            _gizmoHandles.Clear();
            _motionKeyHandles.Clear();
            _selectionBounds = null;
            _motionPathLine = null;
            _motionPathDrawnRoute = null;
        }

        private void HideGizmoVisuals()
        {
            // Only deactivates the root and keeps every object for reuse; EnsureGizmoVisuals turns
            // it back on.
            if (_gizmoRoot != null) _gizmoRoot.SetActive(false);
        }
    }
}
