/*
 * Exposes static entry points through which the editor UI lists created objects and lights,
 * selects them, and edits transforms, light settings and flicker on the single `_instance` set in
 * `Awake`. It also runs per-frame input gating, delayed saving and a snapshot-based undo/redo
 * history. Direct parameter edits follow Begin, then any number of Live calls, then End. Only the
 * first Begin of a session pushes an undo snapshot, so a whole slider drag undoes as one step.
 * Each history entry holds the whole document and the timeline as JSON, and restoring rebuilds
 * every runtime object and light from that JSON. Edits set `_dirty` and move `_saveAt` to 0.75
 * seconds ahead, and `Update` saves once that time passes.
 */
using HarmonyLib;
using JetBrains.Annotations;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Builds the scene browser list from clone objects and then from document lights. It
        /// returns an empty list when there is no instance or no document. The result is sorted
        /// with objects before lights and names compared without case, so objects "b" and "A" and
        /// light "C" come out as A, b, C.
        /// </summary>
        public static List<ProjectCreatedEntry> GetProjectCreatedEntries()
        {
            var entries = new List<ProjectCreatedEntry>();
            if (_instance == null || _instance._document == null) return entries;
            foreach (var object_ in _instance._document.Objects.Where(value => value != null && value.IsClone))
            {
                // The display name prefers the live transform's name, then `TargetName`, then
                // `SourceTargetName`, and falls back to "Created Object".
                string name = _instance._runtimeObjects.TryGetValue(object_.TargetKey, out RuntimeObjectState state) && state?.Transform != null
                    ? state.Transform.name
                    : !string.IsNullOrEmpty(object_.TargetName) ? object_.TargetName
                    : !string.IsNullOrEmpty(object_.SourceTargetName) ? object_.SourceTargetName : "Created Object";
                entries.Add(new ProjectCreatedEntry {
                    Key = object_.TargetKey, Name = name, IsLight = false, Hidden = object_.Hidden });
            }
            // Every non-null light is listed, and a disabled light shows as hidden.
            foreach (var luminaire in _instance._document.Lights.Where(value => value != null))
                entries.Add(new ProjectCreatedEntry { Key = luminaire.Id, Name = luminaire.Name ?? "Cinematic Light",
                    IsLight = true, Hidden = !luminaire.Enabled });
            return entries.OrderBy(value => value.IsLight ? 1 : 0).ThenBy(value => value.Name,
                StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>
        /// Rejects empty keys and entries that `SceneEntryLocked` reports locked. A light key is
        /// passed as the third argument of `SelectCreatedObject`, while an object key is passed as
        /// the second.
        /// </summary>
        public static bool SelectProjectCreatedEntry(string key, bool isLight)
        {
            if (_instance == null || string.IsNullOrEmpty(key) || SceneEntryLocked(SceneObjectId(key, isLight))) return false;
            if (isLight)
            {
                if (!_instance._runtimeLights.TryGetValue(key, out GameObject light) || light == null) return false;
                _instance.SelectCreatedObject(light.transform, null, key);
                return true;
            }
            if (!_instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) || state?.Transform == null) return false;
            _instance.SelectCreatedObject(state.Transform, key);
            return true;
        }
        /// <summary>
        /// One-shot form of a live edit. If Begin fails nothing changes. Once Begin succeeds, End
        /// runs even when the live setter returns false, so the session never stays open.
        /// </summary>
        public static bool SetSelectionParameters(Vector3 position, Vector3 rotation, Vector3 scale)
        {
            if (!BeginSelectionParameterEdit("Edit Parameters")) return false;
            bool applied = SetSelectionParametersLive(position, rotation, scale);
            EndSelectionParameterEdit();
            return applied;
        }
        /// <summary>
        /// Opens a live parameter session and needs exactly one non-null selected transform. Later
        /// calls while the session is open only return true. This keeps one undo entry per drag,
        /// and the description captured here is reused by End for its status text.
        /// </summary>
        public static bool BeginSelectionParameterEdit(string action)
        {
            if (_instance == null || !_instance.RequireSelection()) return false;
            if (_instance._selectedTransforms.Count(value => value != null) != 1)
            {
                SPTVFXDemoController.ShowEditorNotification("Direct parameters require a single selected object.", true);
                return false;
            }
            if (!_instance._liveParameterEditActive)
            {
                _instance._liveParameterEditAction = _instance.DescribeSelectionAction(action);
                _instance.PushUndoState(_instance._liveParameterEditAction);
                _instance.BeginLightStatePreview();
                _instance._liveParameterEditActive = true;
            }
            return true;
        }
        /// <summary>
        /// Works only inside an open session and applies the values to the primary selected
        /// transform.
        /// </summary>
        public static bool SetSelectionParametersLive(Vector3 position, Vector3 rotation, Vector3 scale)
        {
            if (_instance == null || _instance._selectedTransform == null || !_instance._liveParameterEditActive) return false;
            Transform target = _instance._selectedTransform;
            var attachedLight = _instance.FindSelectedLight();
            // In local space, a light attached to something other than "World" takes the position
            // and rotation as its attachment offset. Scale is ignored in that case and the
            // transform is not written directly.
            if (_instance._localSpace && attachedLight?.Attachment is { } attachment && attachment.Kind != "World")
            {
                _instance.SetAttachmentLocalPose(attachedLight, position, Quaternion.Euler(rotation));
                _instance.MarkDirty("Light attachment offset adjusted.");
                return true;
            }
            if (_instance._localSpace)
            {
                target.localPosition = position;
                target.localEulerAngles = rotation;
            }
            else
            {
                target.position = position;
                target.eulerAngles = rotation;
            }
            // Scale applies only to non-light transforms, and each axis is clamped to at least
            // 0.001. For example, (0, 2, -1) becomes (0.001, 2, 0.001), so zero or negative scale
            // is never written.
            if (!_instance._selectedLightIds.ContainsKey(target))
            {
                scale.x = Mathf.Max(0.001f, scale.x);
                scale.y = Mathf.Max(0.001f, scale.y);
                scale.z = Mathf.Max(0.001f, scale.z);
                target.localScale = scale;
            }
            _instance.UpdateSelectedEditValues(target, false);
            _instance._dirty = true;
            // Each call pushes the save deadline 0.75 seconds past now, so a continuous drag saves
            // once after the user pauses rather than every frame.
            _instance._saveAt = Time.unscaledTime + 0.75f;
            return true;
        }
        /// <summary>
        /// Closes the session, notifies the demo controller that a transform was committed, and
        /// shows the stored action with a trailing period. A call with no open session does
        /// nothing.
        /// </summary>
        public static void EndSelectionParameterEdit()
        {
            if (_instance == null || !_instance._liveParameterEditActive) return;
            SPTVFXDemoController.NotifyWorldObjectTransformCommitted();
            _instance._liveParameterEditActive = false;
            _instance._lastStatus = _instance._liveParameterEditAction + ".";
            SPTVFXDemoController.ShowEditorNotification(_instance._lastStatus);
            _instance._liveParameterEditAction = string.Empty;
        }
        /// <summary>
        /// One-shot form of the light edit, wrapped in its own Begin and End like
        /// `SetSelectionParameters`.
        /// </summary>
        public static bool SetSelectedLightParameters(string type, float intensity, float range, float spotAngle, Color color, bool sourceComponent = false)
        {
            if (!BeginSelectionParameterEdit("Edit Light")) return false;
            bool applied = SetSelectedLightParametersLive(type, intensity, range, spotAngle, color, sourceComponent);
            EndSelectionParameterEdit();
            return applied;
        }
        public static bool SetSelectedLightParametersLive(string type, float intensity, float range, float spotAngle, Color color, bool sourceComponent = false)
        {
            // With no light id selected, this branch runs before the session check and hands the
            // values to `EditEmbeddedLight`.
            if (_instance != null && string.IsNullOrEmpty(_instance._selectedLightId))
                return _instance.EditEmbeddedLight(type, intensity, range, spotAngle, color);
            if (_instance == null || !_instance._liveParameterEditActive || string.IsNullOrEmpty(_instance._selectedLightId)) return false;
            var light = _instance.FindSelectedLight();
            var component = _instance._selectedTransform.GetComponent<Light>();
            if (light == null || component == null) return false;
            light.Type = NormalizeLightType(type);
            // For a "PointSpot" light with `sourceComponent` set, only the source intensity and
            // range change, and `Intensity`, `Range` and `SpotAngle` keep their values.
            if (light.Type == "PointSpot" && sourceComponent)
            {
                light.SourceIntensity = Mathf.Clamp(intensity, 0f, 100000f);
                light.SourceRange = Mathf.Clamp(range, 0.1f, 5000f);
            }
            else
            {
                // Values are clamped before storing. Intensity 200000 becomes 100000, range 0
                // becomes 0.1, and spot angle 0 becomes 1.
                light.Intensity = Mathf.Clamp(intensity, 0f, 100000f);
                light.Range = Mathf.Clamp(range, 0.1f, 5000f);
                light.SpotAngle = Mathf.Clamp(spotAngle, 1f, 179f);
            }
            light.R = Mathf.Clamp01(color.r);
            light.G = Mathf.Clamp01(color.g);
            light.B = Mathf.Clamp01(color.b);
            // Maps the normalized type to Unity's `LightType`: "Directional" stays directional,
            // "Spot" and "PointSpot" become spot, and anything else becomes point. The component
            // always receives the main intensity, range and angle, never the source values.
            component.type = light.Type == "Directional" ? LightType.Directional : light.Type == "Spot" || light.Type == "PointSpot"
                ? LightType.Spot : LightType.Point;
            component.intensity = light.Intensity;
            component.range = light.Range;
            component.spotAngle = light.SpotAngle;
            component.color = new Color(light.R, light.G, light.B, 1f);
            _instance.RefreshLightState(light);
            _instance._dirty = true;
            _instance._saveAt = Time.unscaledTime + 0.75f;
            return true;
        }
        /// <summary>
        /// Stores the flicker settings and applies the light at the current playhead so the preview
        /// updates at once. Amount is clamped to 0–1 and speed to 0.05–60, and a seed of 0 is
        /// replaced by 1.
        /// </summary>
        public static bool SetSelectedLightFlickerLive(bool enabled, string preset, float amount, float speed, int seed)
        {
            if (_instance == null || !_instance._liveParameterEditActive || string.IsNullOrEmpty(_instance._selectedLightId)) return false;
            var light = _instance.FindSelectedLight();
            if (light == null) return false;
            light.FlickerEnabled = enabled;
            light.FlickerPreset = NormalizeFlickerPreset(preset);
            light.FlickerAmount = Mathf.Clamp01(amount);
            light.FlickerSpeed = Mathf.Clamp(speed, 0.05f, 60f);
            light.FlickerSeed = seed == 0 ? 1 : seed;
            _instance.ApplyLightRuntime(light, SPTVFXDemoController.CurrentPlayhead);
            _instance._dirty = true;
            _instance._saveAt = Time.unscaledTime + 0.75f;
            return true;
        }
        /// <summary>
        /// The editor is active only in an isolated replay world whose workspace is a project with
        /// a non-empty directory. `Update`, `LateUpdate`, `PushUndoState`, `ApplyUndo` and
        /// `ApplyRedo` all check this first.
        /// </summary>
        private bool IsAvailable => SPTVFXDemoController.IsIsolatedReplayWorld && SPTVFXDemoController.CurrentWorkspaceIsProject
            && !string.IsNullOrEmpty(SPTVFXDemoController.ActiveProjectDirectory);

        [UsedImplicitly]
        private void Awake()
        {
            // Static entry points read this instance, and a later `Awake` replaces it.
            _instance = this;
        }

        [UsedImplicitly]
        private void Update()
        {
            // When the editor becomes unavailable, the world is unbound once, and a second frame
            // sees no bound directory and skips the call.
            if (!IsAvailable)
            {
                if (!string.IsNullOrEmpty(_boundProjectDirectory)) UnbindWorld();
                return;
            }
            string active = SPTVFXDemoController.ActiveProjectDirectory;
            // A different project directory, compared without case, rebinds before anything else
            // runs this frame.
            if (!string.Equals(_boundProjectDirectory, active, StringComparison.OrdinalIgnoreCase)) BindProject(active);
            // The pending save runs before the input-owner checks, so saving still happens while
            // another panel holds input.
            if (_dirty && Time.unscaledTime >= _saveAt) SaveDocument();
            if (SPTMVMUI.PreferencesOwnInput)
            {
                SuspendViewportEditorInput();
                return;
            }
            if (SPTVFXChoiceMenu.OwnsInput)
            {
                SuspendViewportEditorInput();
                return;
            }
            if (SPTVFXDemoController.AnimatorOwnsInput)
            {
                SuspendViewportEditorInput();
                return;
            }
            if (SPTVFXDemoController.DriveControlsCaptured)
            {
                SuspendViewportEditorInput();
                return;
            }
            // Walks backward so that `RemoveAt` does not skip entries. Destroyed Unity objects
            // compare equal to null and are removed here.
            for (int index = _selectedTransforms.Count - 1; index >= 0; index--)
                if (_selectedTransforms[index] == null) _selectedTransforms.RemoveAt(index);
            // When the primary selection was destroyed, it is rebuilt from what remains.
            if (_selectedTransform == null) SyncPrimarySelection();
            // These pointer owners are checked after pruning, so selection cleanup still runs
            // while an attachment or route tool is active.
            if (SPTVFXDemoController.LightAttachmentOwnsPointer || SPTVFXDemoController.ActorAttachmentOwnsPointer
                || SPTVFXDemoController.RouteOwnsPointer)
            {
                SuspendViewportEditorInput();
                return;
            }
            HandleEditorShortcuts();
            // The viewport editor runs only while the demo controller is open, and edit mode
            // without it drops any hover or drag.
            if (_editMode && SPTVFXDemoController.IsOpen) UpdateViewportEditor();
            else if (_editMode) SuspendViewportEditorInput();
        }

        /// <summary>
        /// Reads configured shortcut keys and leaves when another input owner is active or a text
        /// field holds focus, so typed keys never trigger edits.
        /// </summary>
        private void HandleEditorShortcuts()
        {
            if (SPTVFXDemoController.AnimatorOwnsInput) return;
            if (SPTVFXDemoController.TextInputActive || SPTVFXDemoController.TimelineGestureActive) return;
            if (SPTVFXDemoController.WorkspaceConfirmationOpen) return;
            if (!SPTVFXDemoController.IsOpen || SPTVFXDemoController.EditorShortcutConsumedThisFrame) return;
            if (SPTVFXDemoController.HandleSceneExplorerShortcuts()) return;

            GameObject focused = EventSystem.current?.currentSelectedGameObject;
            if (focused != null && focused.GetComponentInParent<TMP_InputField>() != null) return;
            // Save works even outside edit mode, while the other shortcuts need edit mode and
            // timeline keys not owning shortcuts.
            if (MELVERIOPlugin.WorldEditorSave.Value.IsDown())
            {
                SaveProjectFromShortcut();
                return;
            }
            if (!_editMode || SPTVFXDemoController.TimelineKeysOwnShortcuts) return;
            // The else-if chain runs at most one action per frame, with priority in the order
            // undo, redo, delete, copy, paste, deselect.
            if (MELVERIOPlugin.WorldEditorUndo.Value.IsDown()) ApplyUndo();
            else if (MELVERIOPlugin.WorldEditorRedo.Value.IsDown()) ApplyRedo();
            else if (MELVERIOPlugin.WorldEditorDelete.Value.IsDown()) DeleteSelectedObjects();
            else if (MELVERIOPlugin.WorldEditorCopy.Value.IsDown()) CopySelectedObjects();
            else if (MELVERIOPlugin.WorldEditorPaste.Value.IsDown()) PasteClipboard(GetDefaultPastePosition());
            else if (MELVERIOPlugin.WorldEditorDeselect.Value.IsDown()) ClearSelectionInternal("Selection cleared.");
        }

        /// <summary>
        /// Clears hover and right-click state. If a gizmo drag was in progress, the current pose is
        /// committed before the drag ends, so suspending input keeps the partial move.
        /// </summary>
        private void SuspendViewportEditorInput()
        {
            _hoveredAxis = SPTVFXWorldGizmoAxis.None;
            _rightClickCandidate = false;
            if (_dragAxis == SPTVFXWorldGizmoAxis.None) return;
            CommitSelectedTransforms();
            _dragAxis = SPTVFXWorldGizmoAxis.None;
        }

        /// <summary>
        /// Saves the world document first and then the project, and each result is checked
        /// separately. With both saved the status is "queued". Otherwise the message names which
        /// part failed, adding `LastOperationMessage` when the project save failed.
        /// </summary>
        private void SaveProjectFromShortcut()
        {
            bool scene = SaveDocument();
            bool project = SPTVFXDemoController.SaveCurrentProject();
            if (scene && project)
            {
                _lastStatus = "Project save queued.";
                SPTVFXDemoController.ShowEditorNotification("Project saving...");
                return;
            }
            string message = project ? "Project saving, but world edits could not be saved."
                : scene ? $"World edits saved; {SPTVFXDemoController.LastOperationMessage}."
                : $"Project save failed; {SPTVFXDemoController.LastOperationMessage}.";
            _lastStatus = message;
            SPTVFXDemoController.ShowEditorNotification(message, true);
        }

        /// <summary>
        /// Call before changing anything, because the snapshot is the state to return to. A
        /// snapshot equal to the newest entry is not added again, but redo history and the
        /// timeline's redo are always cleared because a new edit starts a new branch.
        /// </summary>
        private void PushUndoState(string actionDescription)
        {
            if (!IsAvailable) return;
            var state = CaptureHistoryState(actionDescription, SPTVFXDemoController.NextEditorHistorySequence());
            if (_undoHistory.Count == 0 || !HistoryStatesEqual(_undoHistory[_undoHistory.Count - 1], state))
            {
                _undoHistory.Add(state);
                TrimHistory(_undoHistory);
            }
            _redoHistory.Clear();
            SPTVFXDemoController.ClearTimelineRedoHistoryFromExternalEdit();
        }

        /// <summary>
        /// The selected object's key, path and name are filled only when an object rather than a
        /// light is selected, while the light id is stored whenever one exists.
        /// </summary>
        private EditorHistoryState CaptureHistoryState(string actionDescription = null, long sequence = 0)
        {
            bool selectedObject = _selectedTransform != null && string.IsNullOrEmpty(_selectedLightId);
            return new EditorHistoryState
            {
                DocumentJson = JsonConvert.SerializeObject(_document),
                TimelineJson = SPTVFXDemoController.CaptureTimelineHistoryJson(),
                SelectedObjectKey = selectedObject ? _selectedObjectKey : string.Empty,
                SelectedObjectPath = selectedObject ? BuildStableTargetPath(_selectedTransform) : string.Empty,
                SelectedObjectName = selectedObject ? _selectedTransform.name : string.Empty,
                SelectedLightId = _selectedLightId ?? string.Empty,
                ActionDescription = actionDescription ?? string.Empty,
                Sequence = sequence
            };
        }

        /// <summary>
        /// Pops the newest snapshot and pushes the current state onto redo with the same
        /// description and sequence, so redoing shows the same label. The popped snapshot is then
        /// restored.
        /// </summary>
        private bool ApplyUndo()
        {
            if (!IsAvailable || _undoHistory.Count == 0)
            {
                SPTVFXDemoController.ShowEditorNotification("Nothing to undo.");
                return false;
            }
            var history = _undoHistory[_undoHistory.Count - 1];
            _undoHistory.RemoveAt(_undoHistory.Count - 1);
            _redoHistory.Add(CaptureHistoryState(history.ActionDescription, history.Sequence));
            TrimHistory(_redoHistory);
            return RestoreHistoryState(history, $"Undo: {DescribeHistoryAction(history)}");
        }

        /// <summary>
        /// Mirrors `ApplyUndo` in the other direction, moving the current state onto the undo list
        /// before restoring.
        /// </summary>
        private bool ApplyRedo()
        {
            if (!IsAvailable || _redoHistory.Count == 0)
            {
                SPTVFXDemoController.ShowEditorNotification("Nothing to redo.");
                return false;
            }
            var history = _redoHistory[_redoHistory.Count - 1];
            _redoHistory.RemoveAt(_redoHistory.Count - 1);
            _undoHistory.Add(CaptureHistoryState(history.ActionDescription, history.Sequence));
            TrimHistory(_undoHistory);
            return RestoreHistoryState(history, $"Redo: {DescribeHistoryAction(history)}");
        }

        /// <summary>
        /// Blank or missing descriptions are shown as "World Edit".
        /// </summary>
        private static string DescribeHistoryAction(EditorHistoryState state)
            => state != null && !string.IsNullOrWhiteSpace(state.ActionDescription) ? state.ActionDescription : "World Edit";

        /// <summary>
        /// The action "Move" becomes Move Object "Crate" for one object, Move Light "Lamp" when the
        /// transform is a tracked light, and "Move 3 Objects" for three.
        /// </summary>
        private string DescribeSelectionAction(string action)
        {
            var selected = _selectedTransforms.Where(value => value != null).ToList();
            if (selected.Count == 0) return action;
            if (selected.Count > 1) return $"{action} {selected.Count} Objects";
            var transform = selected[0];
            string kind = _selectedLightIds.ContainsKey(transform) ? "Light" : "Object";
            return $"{action} {kind} \"{transform.name}\"";
        }

        /// <summary>
        /// Builds the clipboard label the same way. A single primitive with kind "Cube" is labelled
        /// "Cinematic Cube", otherwise the source name is used, falling back to "Unnamed Object".
        /// </summary>
        private static string DescribeClipboardAction(string action, IList<ClipboardEntry> entries)
        {
            if (entries == null || entries.Count == 0) return action;
            if (entries.Count > 1) return $"{action} {entries.Count} Objects";
            var entry = entries[0];
            if (entry.Light != null) return $"{action} Light \"{entry.Light.Name}\"";
            string name = !string.IsNullOrEmpty(entry.PrimitiveKind) ? $"Cinematic {entry.PrimitiveKind}" : entry.SourceTargetName;
            return $"{action} Object \"{(string.IsNullOrEmpty(name) ? "Unnamed Object" : name)}\"";
        }

        /// <summary>
        /// Replaces the whole live scene with the snapshot. It clears the selection, resets runtime
        /// objects, destroys light objects, deserializes the document, then respawns clones,
        /// resolves scene targets and spawns lights. On an exception it reports the error and
        /// returns false. By then the entry has already moved between lists and the scene may be
        /// only partly rebuilt.
        /// </summary>
        private bool RestoreHistoryState(EditorHistoryState history, string message)
        {
            try
            {
                ClearSelectionInternal(null);
                ResetRuntimeObjects();
                foreach (var source in _runtimeLights.Values)
                    if (source != null) Object.Destroy(source);
                _runtimeLights.Clear();

                // A null result from deserializing becomes an empty document, and missing
                // organization or lists are filled in before any loop reads them.
                _document = JsonConvert.DeserializeObject<SPTVFXWorldEditDocument>(history.DocumentJson) ?? new SPTVFXWorldEditDocument();
                _document.Organization = _document.Organization ?? new SceneOrganization();
                _document.Organization.Normalize();
                SceneRevision++;
                if (_document.Objects == null) _document.Objects = new List<SPTVFXWorldObjectEdit>();
                if (_document.Lights == null) _document.Lights = new List<SPTVFXWorldLightEdit>();
                foreach (var object_ in _document.Objects)
                {
                    // Runtime state is captured before the edit is applied so the stored state
                    // reflects the target before editing. Targets that cannot be spawned or found
                    // are skipped, but their entries stay in the document.
                    var target = object_.IsClone ? SpawnEditedObject(object_) : ResolveTarget(object_);
                    if (target == null) continue;
                    CaptureRuntimeState(object_.TargetKey, target, object_.IsClone);
                    ApplyObjectEdit(object_, target);
                }
                foreach (var light in _document.Lights) SpawnLight(light);

                _selectedTransform = null;
                _selectedObjectKey = string.Empty;
                _selectedLightId = string.Empty;
                // Selection is restored with the light taking priority. Otherwise the object is
                // found by key, and when it has no document entry a temporary reference is built
                // from the stored path and name to resolve it.
                if (!string.IsNullOrEmpty(history.SelectedLightId)
                    && _runtimeLights.TryGetValue(history.SelectedLightId, out GameObject selectedLight)
                    && selectedLight != null)
                {
                    SelectCreatedObject(selectedLight.transform, null, history.SelectedLightId);
                }
                else if (!string.IsNullOrEmpty(history.SelectedObjectKey))
                {
                    var reference = _document.Objects.FirstOrDefault(value => string.Equals(value.TargetKey, history.SelectedObjectKey, StringComparison.Ordinal)) ?? new SPTVFXWorldObjectEdit
                    {
                        TargetKey = history.SelectedObjectKey,
                        TargetPath = history.SelectedObjectPath,
                        TargetName = history.SelectedObjectName
                    };
                    var target = ResolveTarget(reference);
                    if (target != null) SelectCreatedObject(target, history.SelectedObjectKey);
                }
                // The timeline is restored after the world so it sees the rebuilt objects.
                if (!string.IsNullOrEmpty(history.TimelineJson)) SPTVFXDemoController.RestoreTimelineHistoryJson(history.TimelineJson);

                // Marks the restored state dirty so it is saved like any other edit.
                _dirty = true;
                _saveAt = Time.unscaledTime + 0.75f;
                _lastStatus = message;
                EnsureGizmoVisuals();
                SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
                SPTVFXDemoController.ShowEditorNotification(message);
                return true;
            }
            catch (Exception exception)
            {
                _lastStatus = $"World edit history failed: {exception.Message}";
                MELVERIOPlugin.Logger.LogError("SPTVFX world edit history failed: " + exception);
                SPTVFXDemoController.ShowEditorNotification(_lastStatus, true);
                return false;
            }
        }

        /// <summary>
        /// Compares document, timeline, selected object key and light id only. Two snapshots
        /// differing just in label, sequence or path count as equal, and a null on either side
        /// counts as unequal.
        /// </summary>
        private static bool HistoryStatesEqual(EditorHistoryState left, EditorHistoryState right)
            => left != null && right != null
               && string.Equals(left.DocumentJson, right.DocumentJson, StringComparison.Ordinal)
               && string.Equals(left.TimelineJson, right.TimelineJson, StringComparison.Ordinal)
               && string.Equals(left.SelectedObjectKey, right.SelectedObjectKey, StringComparison.Ordinal)
               && string.Equals(left.SelectedLightId, right.SelectedLightId, StringComparison.Ordinal);

        /// <summary>
        /// First keeps at most the 64 newest entries. It then adds up an estimated size of two
        /// bytes per JSON character from newest to oldest. At the first older entry where the total
        /// passes 16 MiB, that entry and everything before it are removed. For example, with sizes
        /// of 10 MiB newest and 8 MiB next, the second reaches 18 MiB and is dropped along with all
        /// older entries. The newest entry is always kept.
        /// </summary>
        private static void TrimHistory(List<EditorHistoryState> history)
        {
            if (history.Count > 64) history.RemoveRange(0, history.Count - 64);
            long retained = 0;
            for (int index = history.Count - 1; index >= 0; index--)
            {
                retained += ((long)(history[index].DocumentJson?.Length ?? 0) + (long)(history[index].TimelineJson?.Length ?? 0)) * 2L;
                if (retained <= 16L * 1024 * 1024 || index >= history.Count - 1) continue;
                history.RemoveRange(0, index + 1);
                break;
            }
        }

        /// <summary>
        /// Reapplies document edits every frame after Unity's Update pass. Objects under active
        /// animation get only their embedded lights applied, so the animation keeps control of the
        /// transform.
        /// </summary>
        [UsedImplicitly]
        private void LateUpdate()
        {
            if (!IsAvailable) return;
            EnforceHiddenCollisions();
            foreach (var object_ in _document.Objects)
            {
                if (!_runtimeObjects.TryGetValue(object_.TargetKey, out RuntimeObjectState state) || state.Transform == null) continue;
                if (SPTVFXDemoController.IsWorldObjectAnimationActive(object_.TargetKey, false))
                {
                    foreach (var embedded in object_.EmbeddedLights ?? Enumerable.Empty<ObjectLightOverride>())
                        embedded?.Apply(state.Transform, false);
                    continue;
                }
                ApplyObjectEdit(object_, state.Transform);
            }
            ApplyImportedModelAnimations(SPTVFXDemoController.CurrentPlayhead);
            foreach (var light in _document.Lights)
            {
                ApplyAttachedLight(light);
                SyncLightVisualVisibility(light);
                // Attachment and helper visibility always apply, but runtime light values are
                // skipped while the light is animated.
                if (!SPTVFXDemoController.IsWorldObjectAnimationActive(light.Id, true)) ApplyLightRuntime(light, SPTVFXDemoController.CurrentPlayhead);
            }
            // Helpers and gizmos are shown only in edit mode with the controller open and the
            // animator not owning input, and are hidden otherwise.
            if (_editMode && SPTVFXDemoController.IsOpen && !SPTVFXDemoController.AnimatorOwnsInput)
            {
                UpdateLightHelperVisuals();
                UpdateGizmoVisuals();
            }
            else
            {
                HideLightHelperVisuals();
                HideGizmoVisuals();
            }
        }

        /// <summary>
        /// Both return false when no instance exists, otherwise whatever `SetViewportEditMode`
        /// returns.
        /// </summary>
        public static bool ToggleEditMode() => _instance != null && _instance.SetViewportEditMode(!_instance._editMode);
        public static bool SetEditMode(bool enabled) => _instance != null && _instance.SetViewportEditMode(enabled);

        /// <summary>
        /// Choosing the current mode does nothing. A change clears the hovered axis and rebuilds
        /// the gizmo visuals. Any mode other than Scale or Move gets the rotate status text.
        /// </summary>
        public static void SetGizmoMode(SPTVFXWorldGizmoMode mode)
        {
            if (_instance == null) return;
            if (_instance._gizmoMode == mode) return;
            _instance._gizmoMode = mode;
            _instance._hoveredAxis = SPTVFXWorldGizmoAxis.None;
            _instance.RebuildGizmoVisuals();
            _instance._lastStatus = mode switch
            {
                SPTVFXWorldGizmoMode.Scale => "Scale gizmo active. Drag the center handle for uniform scaling.",
                SPTVFXWorldGizmoMode.Move => "Move gizmo active. Drag the center handle for camera-plane movement.",
                _ => "Rotate gizmo active."
            };
        }

        /// <summary>
        /// Flips between local and world orientation. This also decides whether
        /// `SetSelectionParametersLive` writes local or world values.
        /// </summary>
        public static void ToggleGizmoSpace()
        {
            if (_instance == null) return;
            _instance._localSpace = !_instance._localSpace;
            _instance._lastStatus = (_instance._localSpace ? "Local" : "World") + " transform orientation active.";
        }

        /// <summary>
        /// Unlike the deselect shortcut, this also notifies the demo controller that the selection
        /// changed.
        /// </summary>
        public static void ClearSelection()
        {
            if (_instance == null) return;
            _instance.ClearSelectionInternal("Selection cleared.");
            SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
        }

        public static bool PickCenterObject() => _instance != null && _instance.PickCenter();
        /// <summary>
        /// Snapshots for undo before moving, then adds the same world-space offset to each selected
        /// transform and commits.
        /// </summary>
        public static bool NudgeSelected(Vector3 amount)
        {
            if (_instance == null || !_instance.RequireSelection()) return false;
            _instance.PushUndoState(_instance.DescribeSelectionAction("Move"));
            foreach (var transform in _instance._selectedTransforms.Where(value => value != null)) transform.position += amount;
            _instance.CommitSelectedTransforms();
            return true;
        }
        /// <summary>
        /// Rotates each selected transform by the same Euler angles about world axes, after an undo
        /// snapshot, then commits.
        /// </summary>
        public static bool RotateSelected(Vector3 euler)
        {
            if (_instance == null || !_instance.RequireSelection()) return false;
            _instance.PushUndoState(_instance.DescribeSelectionAction("Rotate"));
            foreach (var transform in _instance._selectedTransforms.Where(value => value != null)) transform.Rotate(euler, Space.World);
            _instance.CommitSelectedTransforms();
            return true;
        }
    }
}
