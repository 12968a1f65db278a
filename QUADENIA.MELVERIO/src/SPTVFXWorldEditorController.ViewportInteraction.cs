/*
 * Drives the in-replay viewport map editor: loading a project's world edits onto the live scene,
 * unloading them, and turning mouse and hotkey input into selection and gizmo transforms.
 * BindProject resolves or spawns each saved object edit and rebuilds cinematic lights, and
 * UnbindWorld tears all of that down first. Each frame UpdateViewportEditor checks input gates,
 * then routes a left click to a gizmo drag, a motion key or a scene pick, and a short right click
 * to the context menu. A drag is started by BeginGizmoDragAt, which snapshots every selected
 * transform and a drag plane; ApplyGizmoDragAt recomputes from those snapshots; release commits.
 * Selection is held in a list whose last live entry is the primary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using EFT;
using EFT.Animations;
using EFT.Interactive;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Replaces whatever world is bound with the edits saved in the given project directory and
        /// applies them to the current scene.
        /// </summary>
        private void BindProject(string directory)
        {
            // Unbinding first resets the runtime objects, lights, selection and history, so edits
            // from a previous project cannot stack onto this one.
            UnbindWorld();
            _boundProjectDirectory = directory;
            _document = LoadDocument(Path.Combine(directory, WorldEditsFileName));
            _document.Organization = _document.Organization ?? new SceneOrganization();
            _document.Organization.Normalize();
            // The revision is bumped once per load, after the organization is normalized and
            // before any object is resolved.
            SceneRevision++;
            // A document missing either list is treated as empty, so the loops below and the light
            // count in the status never see null.
            if (_document.Objects == null) _document.Objects = new List<SPTVFXWorldObjectEdit>();
            if (_document.Lights == null) _document.Lights = new List<SPTVFXWorldLightEdit>();
            _document.MapId = SPTVFXDemoController.CurrentProjectMapId;

            var resolved = 0;
            var unresolved = 0;
            var upgraded = false;
            // Iterates a snapshot array, so the loop does not depend on the list staying unchanged
            // while spawning or resolving runs.
            foreach (var objectEdit in _document.Objects.ToArray())
            {
                // Clone edits create a new object; the others must be found in the loaded map, and
                // a miss only counts as unresolved without removing the edit.
                var target = objectEdit.IsClone ? SpawnEditedObject(objectEdit) : ResolveTarget(objectEdit);
                if (target == null) { unresolved++; continue; }
                if (!objectEdit.IsClone)
                {
                    var oldKey = objectEdit.TargetKey;
                    var newKey = BuildTargetKey(target);
                    var stablePath = BuildStableTargetPath(target);
                    // When the target's current key or stable path differs from what was saved,
                    // the edit is rewritten to the new identity, its organization membership and
                    // animation track are moved from the old key to the new one, and the load is
                    // later marked dirty.
                    if (!string.Equals(objectEdit.TargetKey, newKey, StringComparison.Ordinal) ||
                        !string.Equals(objectEdit.TargetPath, stablePath, StringComparison.Ordinal))
                    {
                        objectEdit.TargetKey = newKey;
                        objectEdit.TargetPath = stablePath;
                        // Membership is re-keyed only when the old key had an entry; any entry
                        // already stored under the new key is overwritten.
                        if (_document.Organization.Members.TryGetValue(SceneObjectId(oldKey), out var member))
                        {
                            _document.Organization.Members.Remove(SceneObjectId(oldKey));
                            _document.Organization.Members[SceneObjectId(newKey)] = member;
                        }
                        SPTVFXDemoController.MigrateWorldObjectTrackTarget(oldKey, newKey, stablePath, target.name);
                        upgraded = true;
                    }
                }
                // State is captured before the edit is applied, so what is recorded reflects the
                // target as it was before this edit's values.
                CaptureRuntimeState(objectEdit.TargetKey, target, objectEdit.IsClone);
                ApplyObjectEdit(objectEdit, target);
                resolved++;
            }

            foreach (var lightEdit in _document.Lights) SpawnLight(lightEdit);
            SPTVFXDemoController.RefreshWorldObjectAnimationAtPlayhead();
            _lastStatus = $"World project loaded: {resolved} map edits, {unresolved} unresolved, and {_document.Lights.Count} cinematic lights.";
            // Only an identity rewrite marks the document dirty; a plain load leaves it clean.
            if (upgraded) MarkDirty(_lastStatus + " Object identities upgraded.");
            BeginObjectTemplateCacheBuild();
        }

        /// <summary>
        /// Returns the editor to an empty, unbound state: stops the template cache build, destroys
        /// gizmo and light helpers, runtime objects, imported models and runtime lights, and clears
        /// selection, dirty flag, document and undo/redo.
        /// </summary>
        private void UnbindWorld()
        {
            // Unchecked lets the generation counter wrap at int.MaxValue instead of throwing if
            // the build runs with overflow checking.
            unchecked { _objectTemplateCacheGeneration++; }
            if (_objectTemplateCacheRoutine != null) StopCoroutine(_objectTemplateCacheRoutine);
            _objectTemplateCacheRoutine = null;
            _objectTemplateCache.Clear();
            _objectTemplateCacheReady = false;
            _objectTemplateCacheBuilding = false;
            _objectTemplateCacheProcessed = _objectTemplateCacheTotal = 0;
            _editMode = false;
            _dragAxis = SPTVFXWorldGizmoAxis.None;
            DestroyGizmoVisuals();
            DestroyLightHelperVisuals();
            ResetRuntimeObjects();
            DisposeImportedModels();
            SceneObjectCatalog.Close();
            foreach (var runtimeLight in _runtimeLights.Values)
                if (runtimeLight != null) Object.Destroy(runtimeLight);
            _runtimeLights.Clear();
            ClearSelectionInternal(null);
            _boundProjectDirectory = string.Empty;
            _dirty = false;
            _document = new SPTVFXWorldEditDocument();
            _undoHistory.Clear();
            _redoHistory.Clear();
        }

        /// <summary>
        /// Enabling fails with a status message when the editor is unavailable; disabling always
        /// succeeds, and both directions cancel any drag or hover.
        /// </summary>
        private bool SetViewportEditMode(bool enabled)
        {
            if (enabled && !IsAvailable)
            {
                _lastStatus = "Map editing requires an isolated replay opened from a promoted project.";
                return false;
            }
            _editMode = enabled;
            _dragAxis = SPTVFXWorldGizmoAxis.None;
            _hoveredAxis = SPTVFXWorldGizmoAxis.None;
            if (enabled)
            {
                SPTMVMUI.CloseOverlayForViewportEditing();
                SPTVFXDemoController.OpenWindow();
                Cursor.visible = true;
                // The cursor is freed and unlocked so the viewport can be clicked even if replay
                // navigation had locked it.
                Cursor.lockState = CursorLockMode.None;
                _lastStatus = "Viewport map editor enabled. Click a scene object; W/E/R changes the gizmo.";
                EnsureGizmoVisuals();
                EnsureLightHelperVisuals();
            }
            else
            {
                HideGizmoVisuals();
                HideLightHelperVisuals();
                _lastStatus = "Viewport map editor disabled.";
            }
            return true;
        }

        /// <summary>
        /// Per-frame editor input; the order is text/timeline gates, confirmation dialog,
        /// availability, camera, hotkeys, context click, hover, click, drag, release.
        /// </summary>
        private void UpdateViewportEditor()
        {
            if (SPTVFXDemoController.TextInputActive || SPTVFXDemoController.TimelineGestureActive)
            {
                SuspendViewportEditorInput();
                return;
            }
            if (SPTVFXDemoController.WorkspaceConfirmationOpen)
            {
                SuspendViewportEditorInput();
                return;
            }
            if (!IsAvailable)
            {
                // Losing availability while running switches edit mode off rather than just
                // skipping the frame.
                SetViewportEditMode(false);
                return;
            }

            var camera = FindEditorCamera();
            if (camera == null) return;
            var pointerOverUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            // Holding the right mouse button counts as camera navigation, which suppresses tool
            // hotkeys, hover picking and new left-click actions.
            var viewportNavigating = Input.GetMouseButton(1);
            if (!viewportNavigating)
            {
                if (MELVERIOPlugin.WorldEditorMoveTool.Value.IsDown()) SetGizmoMode(SPTVFXWorldGizmoMode.Move);
                if (MELVERIOPlugin.WorldEditorRotateTool.Value.IsDown()) SetGizmoMode(SPTVFXWorldGizmoMode.Rotate);
                if (MELVERIOPlugin.WorldEditorScaleTool.Value.IsDown()) SetGizmoMode(SPTVFXWorldGizmoMode.Scale);
                if (MELVERIOPlugin.WorldEditorToggleSpace.Value.IsDown()) ToggleGizmoSpace();
            }

            UpdateWorldContextClick(camera, pointerOverUi);
            // Hover is recomputed every frame with a 13 pixel pick radius, and is none when
            // nothing is selected or the pointer is over UI.
            _hoveredAxis = _selectedTransform == null || pointerOverUi || viewportNavigating ?
                SPTVFXWorldGizmoAxis.None :
                PickGizmoAxis(camera, Input.mousePosition, 13f);

            if (Input.GetMouseButtonDown(0) && !pointerOverUi && !viewportNavigating)
            {
                SPTVFXDemoController.ReleaseTimelineKeySelection();
                // A click on a gizmo axis wins over a motion key, which wins over picking a scene
                // object.
                if (_hoveredAxis != SPTVFXWorldGizmoAxis.None)
                    BeginGizmoDrag(camera, _hoveredAxis);
                else if (!TryPickMotionKey(camera, Input.mousePosition))
                    PickAtScreen(camera, Input.mousePosition);
            }

            // The drag is applied while the button is held, then on the release frame the selected
            // transforms are committed and the drag ends.
            if (_dragAxis != SPTVFXWorldGizmoAxis.None && Input.GetMouseButton(0))
                ApplyGizmoDrag(camera);
            if (_dragAxis != SPTVFXWorldGizmoAxis.None && Input.GetMouseButtonUp(0))
            {
                CommitSelectedTransforms();
                _dragAxis = SPTVFXWorldGizmoAxis.None;
            }
        }

        /// <summary>
        /// Separates a context-menu right click from a right-button camera drag.
        /// </summary>
        private void UpdateWorldContextClick(Camera camera, bool pointerOverUi)
        {
            if (Input.GetMouseButtonDown(1))
            {
                // A right press that starts over UI can never become a context click.
                _rightClickCandidate = !pointerOverUi;
                _rightClickStart = Input.mousePosition;
                _rightClickStartedAt = Time.unscaledTime;
            }
            // Moving more than 6 pixels while held cancels the candidate for good, even if the
            // pointer comes back before release.
            if (_rightClickCandidate && Input.GetMouseButton(1) && Vector2.Distance(_rightClickStart, Input.mousePosition) > 6f)
                _rightClickCandidate = false;

            if (!Input.GetMouseButtonUp(1)) return;
            // The menu opens only if the press began off UI, the release is also off UI, the
            // pointer ended within 6 pixels of the start and at most 0.45 seconds passed.
            var opened = _rightClickCandidate && !pointerOverUi &&
                Vector2.Distance(_rightClickStart, Input.mousePosition) <= 6f &&
                Time.unscaledTime - _rightClickStartedAt <= 0.45f;
            _rightClickCandidate = false;
            if (!opened) return;

            var ray = ScreenCoordinates.DisplayRay(camera, Input.mousePosition);
            RaycastHit hit;
            // Without a hit, the menu anchors at a point 5 units in front of the camera with an
            // upward normal.
            var point = camera.transform.position + camera.transform.forward * 5f;
            var normal = Vector3.up;
            // Casts against every layer up to 2000 units, ignoring trigger colliders, so the menu
            // gets the surface point and normal under the cursor.
            if (Physics.Raycast(ray, out hit, 2000f, ~0, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                normal = hit.normal;
            }
            SPTVFXDemoController.OpenWorldEditorContextMenu(Input.mousePosition, point, normal);
        }

        private void BeginGizmoDrag(Camera camera, SPTVFXWorldGizmoAxis axis)
        {
            BeginGizmoDragAt(camera, axis, (Vector2)Input.mousePosition);
        }

        /// <summary>
        /// Starts a drag on the given axis by recording an undo state, snapshotting every selected
        /// transform and building the plane the pointer is projected onto.
        /// </summary>
        private void BeginGizmoDragAt(Camera camera, SPTVFXWorldGizmoAxis axis, Vector2 pointer)
        {
            if (_selectedTransform == null) return;
            // With the duplicate modifier in Move mode, the selection is duplicated at the
            // primary's position before dragging; if duplication fails the drag never starts.
            if (_gizmoMode == SPTVFXWorldGizmoMode.Move && MELVERIOPlugin.WorldEditorDuplicateModifier.Value.IsPressed())
            {
                PushUndoState(DescribeSelectionAction("Duplicate"));
                if (!DuplicateSelectedObjects(_selectedTransform.position, false)) return;
            }
            else PushUndoState(DescribeSelectionAction(_gizmoMode == SPTVFXWorldGizmoMode.Move ? "Move" :
                (_gizmoMode == SPTVFXWorldGizmoMode.Rotate ? "Rotate" : "Scale")));
            _dragAxis = axis;
            _dragStartPosition = _selectedTransform.position;
            _dragStartRotation = _selectedTransform.rotation;
            // The basis is frozen at drag start so GetAxisDirection keeps returning the same axes
            // while a local-space rotation changes the object.
            _dragBasis = _localSpace ? _dragStartRotation : Quaternion.identity;
            _dragStartPositions.Clear();
            _dragStartRotations.Clear();
            _dragStartScales.Clear();
            foreach (var target in _selectedTransforms.Where(value => value != null))
            {
                _dragStartPositions[target] = target.position;
                _dragStartRotations[target] = target.rotation;
                _dragStartScales[target] = target.localScale;
                // An edit entry is fetched or created for each target with a tracked key before
                // any transform is changed.
                if (_selectedObjectKeys.TryGetValue(target, out var key)) GetOrCreateObjectEdit(target, key);
            }
            _dragStartMouse = _dragLastMouse = pointer;
            var axisDirection = axis == SPTVFXWorldGizmoAxis.Center ? Vector3.zero : GetAxisDirection(axis);
            var center = _selectedTransform.position;
            Vector3 normal;
            // Plane choice: center drags use a plane facing the camera, rotation uses the plane
            // perpendicular to the axis, and axis move or scale uses a plane containing the axis
            // and turned toward the camera.
            if (axis == SPTVFXWorldGizmoAxis.Center) normal = camera.transform.forward;
            else if (_gizmoMode == SPTVFXWorldGizmoMode.Rotate) normal = axisDirection;
            else
            {
                // Axis × (forward × axis) is the part of the view direction perpendicular to the
                // axis, so the plane holds the axis and faces the camera as much as possible; it
                // collapses when the axis points along the view, hence the camera-up fallback.
                normal = Vector3.Cross(axisDirection, Vector3.Cross(camera.transform.forward, axisDirection)).normalized;
                if (normal.sqrMagnitude < 0.001f) normal = camera.transform.up;
            }
            _dragPlane = new Plane(normal, center);
            var ray = ScreenCoordinates.DisplayRay(camera, pointer);
            float planeDistance;
            // If the start ray misses the plane, the primary's position is used as the reference
            // point.
            _dragStartWorld = _dragPlane.Raycast(ray, out planeDistance) ? ray.GetPoint(planeDistance) : center;
            // The start vector is the reference direction for rotation angles, measured from the
            // primary's position in the plane of the axis.
            _dragStartVector = axis == SPTVFXWorldGizmoAxis.Center ? Vector3.zero :
                Vector3.ProjectOnPlane(_dragStartWorld - center, axisDirection).normalized;
        }

        private void ApplyGizmoDrag(Camera camera)
        {
            ApplyGizmoDragAt(camera, Input.mousePosition);
        }

        /// <summary>
        /// Recomputes every selected transform from its drag-start snapshot, so errors do not build
        /// up across frames.
        /// </summary>
        private void ApplyGizmoDragAt(Camera camera, Vector2 pointer)
        {
            if (_selectedTransform == null) { _dragAxis = SPTVFXWorldGizmoAxis.None; return; }
            // Work is skipped only when the pointer has not moved and the rotation-snap held state
            // is the same as the last frame; a snap toggle alone still forces a recompute.
            if (pointer == _dragLastMouse && _dragSnapHeld == RotationSnap.Held) return;
            _dragSnapHeld = RotationSnap.Held;
            var ray = ScreenCoordinates.DisplayRay(camera, pointer);
            float planeDistance;
            // If the pointer ray no longer meets the drag plane, the frame is ignored and the last
            // mouse position is left unchanged.
            if (!_dragPlane.Raycast(ray, out planeDistance)) return;
            _dragLastMouse = pointer;
            var currentWorld = ray.GetPoint(planeDistance);
            var axis = _dragAxis == SPTVFXWorldGizmoAxis.Center ? Vector3.zero : GetAxisDirection(_dragAxis);
            var worldSize = GetGizmoWorldSize(camera);
            switch (_gizmoMode)
            {
                case SPTVFXWorldGizmoMode.Move:
                    // Axis moves keep only the displacement's component along the axis, so a
                    // pointer moved 3 units diagonally across an X drag moves objects only by its
                    // X part; center moves use the full in-plane displacement.
                    var offset = _dragAxis != SPTVFXWorldGizmoAxis.Center ? axis * Vector3.Dot(currentWorld - _dragStartWorld, axis) : currentWorld - _dragStartWorld;
                    foreach (var value in _dragStartPositions)
                        if (value.Key != null) value.Key.position = value.Value + offset;
                    break;
                case SPTVFXWorldGizmoMode.Rotate:
                    // The current angle is measured from the primary's start position, matching
                    // the start vector; vectors shorter than the threshold are ignored to avoid an
                    // undefined angle.
                    var vector = Vector3.ProjectOnPlane(currentWorld - _dragStartPosition, axis).normalized;
                    if (_dragStartVector.sqrMagnitude > 0.001f && vector.sqrMagnitude > 0.001f)
                    {
                        var signedAngle = RotationSnap.Apply(Vector3.SignedAngle(_dragStartVector, vector, axis));
                        var delta = Quaternion.AngleAxis(signedAngle, axis);
                        foreach (var value in _dragStartPositions)
                        {
                            var target = value.Key;
                            if (target == null) continue;
                            // Every target is orbited around the primary's start position and
                            // turned by the same delta, so a multi-selection rotates as one rigid
                            // group.
                            target.position = _dragStartPosition + delta * (value.Value - _dragStartPosition);
                            target.rotation = delta * _dragStartRotations[target];
                        }
                    }
                    break;
                case SPTVFXWorldGizmoMode.Scale:
                    float scaleFactor;
                    if (_dragAxis == SPTVFXWorldGizmoAxis.Center)
                        scaleFactor = Mathf.Exp(Vector2.Dot(pointer - _dragStartMouse, new Vector2(0.70710677f, 0.70710677f)) * 0.0075f);
                    else
                        scaleFactor = Mathf.Max(0.01f, 1f + Vector3.Dot(currentWorld - _dragStartWorld, axis) / Mathf.Max(0.01f, worldSize));
                    foreach (var value in _dragStartScales)
                    {
                        var target = value.Key;
                        // Selected lights keep their scale, though they still move and rotate with
                        // the group.
                        if (target == null || _selectedLightIds.ContainsKey(target)) continue;
                        var scale = value.Value;
                        if (_dragAxis == SPTVFXWorldGizmoAxis.X)
                            scale.x = Mathf.Max(0.01f, value.Value.x * scaleFactor);
                        if (_dragAxis == SPTVFXWorldGizmoAxis.Y)
                            scale.y = Mathf.Max(0.01f, value.Value.y * scaleFactor);
                        if (_dragAxis == SPTVFXWorldGizmoAxis.Z)
                            scale.z = Mathf.Max(0.01f, value.Value.z * scaleFactor);
                        if (_dragAxis == SPTVFXWorldGizmoAxis.Center)
                        {
                            scale.x = Mathf.Max(0.01f, value.Value.x * scaleFactor);
                            scale.y = Mathf.Max(0.01f, value.Value.y * scaleFactor);
                            scale.z = Mathf.Max(0.01f, value.Value.z * scaleFactor);
                            // Uniform scale also spreads or pulls in positions around the
                            // primary's start position by the same factor.
                            target.position = _dragStartPosition + (_dragStartPositions[target] - _dragStartPosition) * scaleFactor;
                        }
                        target.localScale = scale;
                    }
                    break;
            }
            foreach (var target in _selectedTransforms.Where(value => value != null))
                UpdateSelectedEditValues(target, false);
        }
        /// <summary>
        /// Returns an axis in world space: the frozen drag basis during a drag, otherwise the
        /// primary's rotation in local space or world axes in global space.
        /// </summary>
        private Vector3 GetAxisDirection(SPTVFXWorldGizmoAxis axis)
        {
            // Any axis that is not X or Y, including Center or None, maps to forward.
            var local = axis == SPTVFXWorldGizmoAxis.X ? Vector3.right : (axis == SPTVFXWorldGizmoAxis.Y ? Vector3.up : Vector3.forward);
            if (_dragAxis != SPTVFXWorldGizmoAxis.None) return _dragBasis * local;
            return _localSpace && _selectedTransform != null ? _selectedTransform.rotation * local : local;
        }

        /// <summary>
        /// Returns which gizmo part is under the mouse, or none when gizmos are hidden, nothing is
        /// selected or no axis is within the pixel limit.
        /// </summary>
        private SPTVFXWorldGizmoAxis PickGizmoAxis(Camera camera, Vector2 mouse, float maximumPixels)
        {
            if (!SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.Gizmos)) return SPTVFXWorldGizmoAxis.None;
            if (_selectedTransform == null) return SPTVFXWorldGizmoAxis.None;
            var origin = _selectedTransform.position;
            var size = GetGizmoWorldSize(camera);
            if (_gizmoMode != SPTVFXWorldGizmoMode.Rotate)
            {
                var projectedOrigin = ScreenCoordinates.WorldToDisplay(camera, origin);
                // In move and scale modes the 11 pixel center handle is checked first and wins
                // over the axes; rotate mode has no center handle.
                if (projectedOrigin.z > 0f && Vector2.Distance(mouse, new Vector2(projectedOrigin.x, projectedOrigin.y)) <= 11f)
                    return SPTVFXWorldGizmoAxis.Center;
            }
            var best = SPTVFXWorldGizmoAxis.None;
            var bestDistance = maximumPixels;
            foreach (var axis in new[] { SPTVFXWorldGizmoAxis.X, SPTVFXWorldGizmoAxis.Y, SPTVFXWorldGizmoAxis.Z })
            {
                float distance;
                if (_gizmoMode == SPTVFXWorldGizmoMode.Rotate)
                {
                    distance = DistanceToRingScreen(camera, mouse, origin, GetAxisDirection(axis), size);
                }
                else
                {
                    var projectedEnd = ScreenCoordinates.WorldToDisplay(camera, origin + GetAxisDirection(axis) * size);
                    var projectedStart = ScreenCoordinates.WorldToDisplay(camera, origin);
                    // An axis whose start or end projects behind the camera is skipped rather than
                    // measured.
                    if (projectedStart.z <= 0f || projectedEnd.z <= 0f) continue;
                    distance = DistancePointToSegment(mouse, new Vector2(projectedStart.x, projectedStart.y), new Vector2(projectedEnd.x, projectedEnd.y));
                }
                // A strict less-than means an axis exactly at the limit is not picked, and on a
                // tie the earlier axis in X, Y, Z order stays.
                if (distance < bestDistance) { bestDistance = distance; best = axis; }
            }
            return best;
        }

        /// <summary>
        /// Screen distance from a point to a segment, found by clamping the projection onto the
        /// segment: start (0,0), end (10,0) and point (15,3) give t = 150/100 clamped to 1, so the
        /// distance is to (10,0), about 5.83.
        /// </summary>
        private static float DistancePointToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            var segment = end - start;
            var length = segment.sqrMagnitude;
            // A segment that is almost a point is measured as the distance to its start, avoiding
            // division by near zero.
            if (length < 0.001f) return Vector2.Distance(point, start);
            var t = Mathf.Clamp01(Vector2.Dot(point - start, segment) / length);
            return Vector2.Distance(point, start + segment * t);
        }

        /// <summary>
        /// Approximates a rotation ring as a 64-segment polyline on screen and returns the mouse's
        /// smallest distance to any segment.
        /// </summary>
        private static float DistanceToRingScreen(Camera camera, Vector2 mouse, Vector3 center, Vector3 normal, float radius)
        {
            // Crossing with world up, or with forward when the normal is nearly vertical, keeps
            // the reference vector from collapsing to zero.
            var reference = Mathf.Abs(normal.y) < 0.9f ? Vector3.Cross(normal, Vector3.up).normalized : Vector3.Cross(normal, Vector3.forward).normalized;
            var second = Vector3.Cross(normal, reference).normalized;
            var best = float.MaxValue;
            var previous = Vector2.zero;
            var hasPrevious = false;
            // Sample 64 repeats the angle of sample 0, which closes the loop.
            for (var index = 0; index <= 64; index++)
            {
                var angle = index * Mathf.PI * 2f / 64f;
                var world = center + (reference * Mathf.Cos(angle) + second * Mathf.Sin(angle)) * radius;
                var projected = ScreenCoordinates.WorldToDisplay(camera, world);
                // A sample behind the camera breaks the polyline, so no segment is drawn across
                // the back; if no two neighbours are visible the result stays float.MaxValue and
                // never beats the pick limit.
                if (projected.z <= 0f) { hasPrevious = false; continue; }
                var current = new Vector2(projected.x, projected.y);
                if (hasPrevious) best = Mathf.Min(best, DistancePointToSegment(mouse, previous, current));
                previous = current; hasPrevious = true;
            }
            return best;
        }

        /// <summary>
        /// Converts the gizmo's pixel size into world units at the given position: at distance 10
        /// with a 60 degree field of view the frustum height is about 11.55, so one pixel on a 1080
        /// high screen is about 0.0107 units, times GizmoPixelSize.
        /// </summary>
        private static float GetGizmoWorldSize(Camera camera, Vector3 position)
        {
            var distance = Mathf.Max(0.1f, Vector3.Distance(camera.transform.position, position));
            var height = 2f * distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // The screen height divisor is at least 1 and the result at least 0.05, so a tiny
            // window or a point at the camera cannot yield zero or infinity.
            return Mathf.Max(0.05f, height * GizmoPixelSize / Mathf.Max(1f, Screen.height));
        }

        private float GetGizmoWorldSize(Camera camera)
        {
            // With nothing selected a size of 1 is used.
            return _selectedTransform != null ? GetGizmoWorldSize(camera, _selectedTransform.position) : 1f;
        }

        /// <summary>
        /// Picks whatever lies under the screen center of the replay camera, for use without a
        /// mouse click.
        /// </summary>
        private bool PickCenter()
        {
            if (!IsAvailable)
            {
                _lastStatus = "Map editing is only available in an isolated replay opened from Projects.";
                return false;
            }
            var camera = FindEditorCamera();
            if (camera == null)
            {
                _lastStatus = "No active replay camera was found.";
                return false;
            }
            return PickAtScreen(camera, new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
        }

        private bool PickAtScreen(Camera camera, Vector2 screenPosition)
        {
            // Light markers are tried first, so a marker in front of or near a surface wins over
            // the surface.
            if (TryPickLightHelper(camera, screenPosition)) return true;
            var ray = ScreenCoordinates.DisplayRay(camera, screenPosition);
            var target = PickSceneSurface(ray);
            if (target != null) return SelectTransform(target);

            _lastStatus = "No editable scene object was clicked.";
            return false;
        }

        /// <summary>
        /// Selects the light marker whose screen position is nearest the click within 18 pixels,
        /// skipping locked lights and markers behind the camera.
        /// </summary>
        private bool TryPickLightHelper(Camera camera, Vector2 screenPosition)
        {
            if (!SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.LightMarkers)) return false;
            string bestId = null;
            GameObject bestVisual = null;
            var best = 18f;
            foreach (var helper in _runtimeLights)
            {
                var visual = helper.Value;
                if (visual == null || SceneEntryLocked(SceneObjectId(helper.Key, true))) continue;
                var relative = visual.transform.position;
                var projected = ScreenCoordinates.WorldToDisplay(camera, relative);
                if (projected.z <= 0f) continue;
                var distance = Vector2.Distance(screenPosition, new Vector2(projected.x, projected.y));
                if (distance >= best) continue;
                best = distance; bestId = helper.Key; bestVisual = visual;
            }
            if (bestVisual == null || string.IsNullOrEmpty(bestId)) return false;
            var additive = MELVERIOPlugin.WorldEditorMultiSelectModifier.Value.IsPressed();
            var target = bestVisual.transform;
            // If the light belongs to a scene group, the group is selected instead and nothing
            // else happens.
            if (SelectSceneGroupFromViewport(SceneObjectId(bestId, true), additive)) return true;
            // An additive click on a selected marker removes it and hands the primary role to the
            // previous live entry.
            if (additive && _selectedTransforms.Contains(target))
            {
                _selectedTransforms.Remove(target);
                _selectedObjectKeys.Remove(target);
                _selectedLightIds.Remove(target);
                SyncPrimarySelection();
                if (_selectedTransform == null) HideGizmoVisuals(); else EnsureGizmoVisuals();
                _lastStatus = _selectedTransforms.Count == 0 ? "Selection cleared." : _selectedTransforms.Count + " objects selected.";
                SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
            }
            else
            {
                SelectCreatedObject(target, null, bestId, additive);
                var helperLight = _document.Lights.FirstOrDefault(value => value.Id == bestId);
                _lastStatus = "Selected " + ((helperLight != null ? helperLight.Name : null) ?? "cinematic light") + ".";
            }
            return true;
        }

        /// <summary>
        /// Selects a scene object from a viewport pick, redirecting the hit to the owning clone
        /// root and respecting groups, locks and the multi-select modifier.
        /// </summary>
        private bool SelectTransform(Transform target)
        {
            if (!IsEditableTransform(target) || SceneTransformLocked(target)) return false;
            // A hit on a child of a spawned clone is redirected to the clone root so the whole
            // clone moves together.
            target = ResolveTrackedRuntimeRoot(target);
            var additive = MELVERIOPlugin.WorldEditorMultiSelectModifier.Value.IsPressed();
            if (SelectSceneGroupFromViewport(SceneObjectId(GetTrackedObjectKey(target)), additive)) return true;
            // Without the modifier the old selection is cleared first, so the target cannot
            // already be in the list and is added below.
            if (!additive) ClearSelectionInternal(null);
            if (_selectedTransforms.Contains(target))
            {
                // With the modifier a second click on a selected object deselects it; otherwise it
                // is added and becomes the primary.
                if (additive)
                {
                    _selectedTransforms.Remove(target);
                    _selectedObjectKeys.Remove(target);
                    _selectedLightIds.Remove(target);
                    SyncPrimarySelection();
                    _lastStatus = _selectedTransforms.Count == 0 ? "Selection cleared." : _selectedTransforms.Count + " objects selected.";
                    if (_selectedTransform == null) HideGizmoVisuals(); else EnsureGizmoVisuals();
                    SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
                    return true;
                }
            }
            else _selectedTransforms.Add(target);
            _selectedObjectKeys[target] = GetTrackedObjectKey(target);
            _selectedLightIds.Remove(target);
            _selectedTransform = target;
            _selectedObjectKey = _selectedObjectKeys[target];
            _selectedLightId = string.Empty;
            _lastStatus = _selectedTransforms.Count > 1 ? _selectedTransforms.Count + " objects selected." : "Selected " + target.name + ". Drag the gizmo or press W/E/R to change tools.";
            EnsureGizmoVisuals();
            // Once the primary is set, the selection is grown by any group it belongs to.
            ExpandSceneGroupSelection();
            SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
            return true;
        }

        /// <summary>
        /// Walks from the hit toward the root and returns the first transform that a clone runtime
        /// state owns, or the hit itself when none does; each step scans all runtime objects.
        /// </summary>
        private Transform ResolveTrackedRuntimeRoot(Transform target)
        {
            for (var candidate = target; candidate != null; candidate = candidate.parent)
            {
                foreach (var state in _runtimeObjects.Values)
                    if (state != null && state.IsClone && state.Transform == candidate) return candidate;
            }
            return target;
        }

        /// <summary>
        /// Prefers the key a runtime object is registered under, falling back to a key built from
        /// the transform for untracked objects.
        /// </summary>
        private string GetTrackedObjectKey(Transform target)
        {
            foreach (var entry in _runtimeObjects)
                if (entry.Value != null && entry.Value.Transform == target) return entry.Key;
            return BuildTargetKey(target);
        }

        /// <summary>
        /// Empties every selection collection and hides the gizmo; a null status leaves the last
        /// status text unchanged.
        /// </summary>
        private void ClearSelectionInternal(string status)
        {
            _selectedTransforms.Clear();
            _selectedObjectKeys.Clear();
            _selectedLightIds.Clear();
            _selectedTransform = null;
            _selectedObjectKey = _selectedLightId = string.Empty;
            HideGizmoVisuals();
            if (status != null) _lastStatus = status;
        }

        /// <summary>
        /// Drops destroyed entries, scanning backwards so removal does not skip items, then makes
        /// the last remaining entry the primary and reloads its key or light id.
        /// </summary>
        private void SyncPrimarySelection()
        {
            for (var index = _selectedTransforms.Count - 1; index >= 0; index--)
                if (_selectedTransforms[index] == null) _selectedTransforms.RemoveAt(index);
            // The latest addition is the transform gizmo's primary selection; earlier items remain grouped.
            _selectedTransform = _selectedTransforms.Count == 0 ? null : _selectedTransforms[_selectedTransforms.Count - 1];
            _selectedObjectKey = _selectedLightId = string.Empty;
            if (_selectedTransform == null) return;
            _selectedObjectKeys.TryGetValue(_selectedTransform, out _selectedObjectKey);
            _selectedLightIds.TryGetValue(_selectedTransform, out _selectedLightId);
        }
    }
}
