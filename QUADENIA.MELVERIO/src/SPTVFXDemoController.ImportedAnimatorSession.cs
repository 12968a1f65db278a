/*
 * Runs the animator editor session for an imported model: each frame it routes shortcuts, advances
 * playback, and drives viewport, scroll, layout, timeline and drag handling. Saving captures the
 * edits and either writes them to the model-animation library, with a baked humanoid clip when
 * detection is ready, or writes them onto the selected world-editor model or one of its timeline
 * placements. Closing puts back the UI objects, field labels and scene playback state stored in
 * session fields, then re-samples the scene. Rig gizmos are drawn in canvas space through the
 * preview camera, and the handle ids they register feed the drag methods, which turn pointer
 * motion on a plane into position or rotation overrides. Static hooks keep timeline undo history
 * and views consistent when an imported model is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Per-frame driver, called while the imported animator is open. Order matters: the
        /// confirmation dialog is handled first, then closing, then input locking and overlay
        /// checks, and only after those shortcuts, playback and layout.
        /// </summary>
        private void UpdateImportedAnimator()
        {
            // While a workspace confirmation is showing, the only action is Escape closing it,
            // unless the choice menu holds input. The early return freezes playback and editing
            // underneath.
            if (WorkspaceConfirmationOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape) && !SPTVFXChoiceMenu.OwnsInput)
                    CloseWorkspaceConfirmation();
                return;
            }
            // A missing player, Escape, or the editor toggle key closes the whole actor animator,
            // passing true.
            if (!IsOpen || _importedAnimatorPlayer == null || Input.GetKeyDown(KeyCode.Escape)
                || MELVERIOPlugin.ToggleDemoEditor.Value.IsDown())
            {
                CloseActorAnimator(true);
                return;
            }

            // The game keeps no input or cursor lock while the editor is up, so both are released
            // again every frame.
            LockGameInput();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // An open overlay disables interaction and raycasts on this canvas. The return also
            // skips shortcuts and playback advance, so the frame stays put until the overlay
            // closes.
            _canvasGroup.interactable = _raycaster.enabled = !SPTMVMUI.IsOverlayOpen;
            _canvasGroup.blocksRaycasts = !SPTMVMUI.IsOverlayOpen;
            if (SPTMVMUI.IsOverlayOpen)
                return;
            // Shortcuts are ignored while a timeline text field has focus, so typed characters
            // reach the field instead.
            if (!IsTimelineTextInputFocused())
            {
                bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPlay.Value))
                    ToggleAnimatorPlayback();
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorUndo.Value))
                    UndoActorAnimator(false);
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorRedo.Value))
                    UndoActorAnimator(true);
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorSave.Value))
                    SaveImportedAnimator(false);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorDuplicate.Value))
                    DuplicateAnimatorKeys();
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorDelete.Value))
                    DeleteAnimatorKeys();
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorKey.Value))
                    KeyAnimatorSelection(shift);
                // Ctrl moves the selected keys by one frame instead of the playhead. Shift jumps
                // to frame 0 (previous) or to the clip's last frame (next).
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPreviousFrame.Value))
                {
                    if (ctrl)
                        NudgeAnimatorKeys(-1);
                    else
                        SeekActorAnimator(shift ? 0 : _animatorFrame - 1);
                }
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorNextFrame.Value))
                {
                    if (ctrl)
                        NudgeAnimatorKeys(1);
                    else
                        SeekActorAnimator(shift ? _animatorClip.Frames : _animatorFrame + 1);
                }
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPreviousKey.Value))
                    JumpAnimatorKey(false);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorNextKey.Value))
                    JumpAnimatorKey(true);
                if (MELVERIOPlugin.WorldEditorMoveTool.Value.IsDown())
                    _poseMoveToolActive = true;
                if (MELVERIOPlugin.WorldEditorRotateTool.Value.IsDown())
                    _poseMoveToolActive = false;
                // Framing the view only fires when the pointer is over the 3D viewport, which
                // keeps the same key free for other panels.
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorFrameSelection.Value)
                    && PointerOverRect(_animatorViewport, Input.mousePosition))
                    FrameImportedAnimator();
            }
            if (_animatorPlaying)
            {
                // The frame is fractional and advances by real time, ignoring timeScale. Example:
                // 0.016 s at 30 fps and speed 1 adds 0.48 frames.
                _animatorFrame += Time.unscaledDeltaTime * _animatorClip.Fps * _animatorPreviewSpeed;
                float end = _animatorRangeEnabled ? _animatorRangeOut : _animatorClip.Frames;
                float start = _animatorRangeEnabled ? _animatorRangeIn : 0f;
                // Only overshooting the end is handled here. A looping clip or an active range
                // wraps back into [start, end].
                if (_animatorFrame > end)
                {
                    if (_animatorClip.Loop || _animatorRangeEnabled)
                        _animatorFrame = start + Mathf.Repeat(_animatorFrame - start, Mathf.Max(1f, end - start));
                    else
                    {
                        // A non-looping clip without a range clamps to its end and stops playback.
                        _animatorFrame = end;
                        _animatorPlaying = false;
                    }
                }
                // The timeline is scrolled to the new frame before the pose is sampled at it.
                RevealAnimatorFrame();
                SampleImportedAnimator(true);
            }
            UpdateAnimatorViewportInput();
            UpdateAnimatorScroll();
            UpdateAnimatorEdgeScroll();
            LayoutActorAnimator();
            LayoutImportedAnimator();
            // The timeline is only rebuilt when marked dirty, while the playhead is repositioned
            // every frame.
            if (_animatorTimelineDirty)
                RenderAnimatorTimeline();
            UpdateAnimatorPlayhead();
            // Curve drags and open edits end on mouse release. A non-null _animatorEditBefore
            // marks an edit in progress; it is not ended while a text field still has focus.
            if (_animatorCurveDragging && !Input.GetMouseButton(0))
                EndAnimatorCurveDrag();
            if (_animatorEditBefore != null && !Input.GetMouseButton(0) && !IsTimelineTextInputFocused())
                EndAnimatorEdit();
        }

        /// <summary>
        /// Tears down the session and restores scene state. When confirm is set and
        /// ConfirmDiscardAnimatorChanges returns true, the close is deferred: it returns false, and
        /// the passed delegate repeats the close with confirm off.
        /// </summary>
        private bool CloseImportedAnimator(bool confirm)
        {
            if (confirm && ConfirmDiscardAnimatorChanges(delegate { CloseImportedAnimator(false); }))
                return false;
            CloseWorkspaceConfirmation();
            EndAnimatorCurveDrag();
            _animatorPlaying = false;
            _animatorEdgePointer = null;
            _animatorEdgeScrub = _animatorBoxSelecting = false;
            _animatorDragFrames.Clear();
            // The sources panel, tools and rig are null-checked before being hidden.
            if (_importedAnimatorSources != null)
            {
                _importedAnimatorSources.Hide();
                _importedAnimatorSources.gameObject.SetActive(false);
            }
            if (_importedAnimatorTools != null)
                _importedAnimatorTools.gameObject.SetActive(false);
            if (_importedAnimatorRig != null)
                _importedAnimatorRig.gameObject.SetActive(false);
            EndAnimatorPreview();
            // _importedAnimatorUi maps objects to the active state they should get back on close.
            // Entries whose object was destroyed are skipped, and the map is emptied so the next
            // session starts fresh.
            foreach (var hidden in _importedAnimatorUi)
            {
                if (hidden.Key != null)
                    hidden.Key.SetActive(hidden.Value);
            }
            _importedAnimatorUi.Clear();
            // Fields, placeholder, clip images and labels are reset to their values for the
            // non-imported animator, since this window is shared with it.
            _animatorDuration.interactable = _animatorFps.interactable = true;
            if (_animatorSearch.placeholder is TMP_Text placeholder)
                placeholder.text = "Search joints or weapon parts…";
            foreach (TMP_InputField input in _animatorTransformInputs)
                input.interactable = true;
            foreach (RawImage image in _animatorClipImages)
                image.gameObject.SetActive(true);
            // Rebuilds the nine transform labels. For example, i = 4 gives "Rotation Y (°)" and i
            // = 7 gives "Scale Y", with no unit.
            for (int i = 0; i < 9; i++)
                _animatorTransformLabels[i].text = (i < 3 ? "Position " : i < 6 ? "Rotation " : "Scale ")
                    + new[] { "X", "Y", "Z" }[i % 3] + (i < 3 ? " (m)" : i < 6 ? " (°)" : "");
            _animatorOpen = false;
            _importedAnimatorPlayback = null;
            _importedAnimatorPlayer = null;
            _importedAnimatorPlacementId = null;
            _animatorClip = null;
            _animatorOverrides.Clear();
            _animatorEditBefore = null;
            _animatorWindow.gameObject.SetActive(false);
            foreach (GameObject hidden in _animatorCovered)
            {
                if (hidden != null)
                    hidden.SetActive(true);
            }
            _animatorCovered.Clear();
            // The scene playhead and playing flag saved in _animatorSceneTime and
            // _animatorOldPlaying are put back before the world is re-sampled.
            _playhead = _animatorSceneTime;
            _playing = _animatorOldPlaying;
            // The replay world frame is reapplied only when a project is loaded and the replay
            // world is ready. Imported model animations are re-sampled at the restored playhead in
            // every case.
            if (_project != null && _replayWorldReady)
            {
                ApplyReplayWorldFrame();
                RefreshAll(null);
            }
            SPTVFXWorldEditorController.ApplyImportedModelAnimations(_playhead);
            return true;
        }

        /// <summary>
        /// Pending overrides are committed and the open edit closed before capture, so the snapshot
        /// includes in-progress changes. Validation and every later failure throw, and the message
        /// lands in the status text.
        /// </summary>
        private void SaveImportedAnimator(bool place)
        {
            try
            {
                CommitAnimatorOverrides();
                EndAnimatorEdit();
                var edits = CaptureImportedAnimatorEdits();
                ImportedAnimationEdits.Validate(edits);
                // place false writes to the reusable library and keeps the editor open. place true
                // writes back to the selected model and closes the editor.
                if (!place)
                {
                    HumanoidDetection.Result detection = HumanoidRetargeter.DetectSource(_importedAnimatorPlayer.Data);
                    // When detection is complete but the mapping is not ready, the mapping dialog
                    // opens with a retry callback and nothing is written yet.
                    if (detection.Complete && !detection.Ready)
                    {
                        ShowHumanoidMapping(detection, delegate { SaveImportedAnimator(false); });
                        return;
                    }
                    ImportedAnimationEdits.Save(ImportedAnimatorLibrary, edits);
                    // The model clip is always written on this path; the retargeted humanoid clip
                    // is baked and saved only when detection reports ready.
                    bool humanoidSaved = detection.Ready;
                    if (humanoidSaved)
                        ActorAnimationLibrary.Save(AnimatorLibraryDirectory,
                            HumanoidRetargeter.Bake(_importedAnimatorPlayer.Data, edits), false);
                    _animatorDirty = false;
                    RefreshImportedAnimatorLibrary();
                    _animatorStatus.text = humanoidSaved
                        ? "Saved model clip + humanoid clip. Load it from another actor’s Clips tab."
                        : "Model clip saved. Humanoid detection is incomplete; inspect Rig mapping.";
                    return;
                }
                // Guards against the world-editor selection having moved to another model while
                // the animator was open.
                if (SPTVFXWorldEditorController.SelectedAnimationKey != _importedAnimatorKey)
                    throw new InvalidOperationException("The selected model changed. Reopen its animator.");
                ImportedModelPlayback updated = ImportedModelPlaybackData.Clone(_importedAnimatorPlayback);
                updated.Enabled = true;
                updated.Loop = _animatorClip.Loop;
                updated.Edits = edits;
                // When the session came from a timeline placement, updated is replaced with the
                // selected model's current playback, and only the placement with the stored id
                // receives the edits and the loop flag.
                if (_importedAnimatorPlacementId != null)
                {
                    updated = SPTVFXWorldEditorController.GetSelectedImportedAnimation().Playback;
                    ImportedAnimationPlacement placement = updated.Sequence?.FirstOrDefault(
                        candidate => candidate.Id == _importedAnimatorPlacementId);
                    if (placement == null)
                        throw new InvalidOperationException("This timeline clip was removed. Reopen its animator.");
                    // Switching to a different source clip resets the placement to that clip's
                    // full span: SourceIn 0, SourceOut the clip's duration, Offset 0.
                    if (placement.ClipIndex != edits.SourceClip)
                    {
                        placement.ClipIndex = edits.SourceClip;
                        placement.SourceIn = 0f;
                        placement.SourceOut = _importedAnimatorPlayer.Data.Clips[edits.SourceClip].Duration;
                        placement.Offset = 0f;
                    }
                    placement.Edits = edits;
                    placement.Loop = _animatorClip.Loop;
                }
                // A rejected update throws into the catch below. On success the dirty flag is
                // cleared first, so the close that follows does not ask to discard.
                if (!SPTVFXWorldEditorController.SetSelectedImportedAnimation(updated))
                    throw new InvalidOperationException("The model could not be updated.");
                _animatorDirty = false;
                CloseImportedAnimator(false);
            }
            catch (Exception exception)
            {
                _animatorStatus.text = exception.Message;
            }
        }

        /// <summary>
        /// Swaps the hierarchy panel for the library panel. Right tab 2 means library and 0 means
        /// hierarchy; the file list is only rescanned when showing it.
        /// </summary>
        private void ShowImportedAnimatorLibrary(bool show)
        {
            _animatorHierarchy.gameObject.SetActive(!show);
            _animatorLibraryPanel.gameObject.SetActive(show);
            _animatorRightTab = show ? 2 : 0;
            if (show)
                RefreshImportedAnimatorLibrary();
        }

        /// <summary>
        /// Lists saved clip files newest first and fills five fixed rows starting at
        /// _animatorLibraryOffset. Example: with 12 files the offset is clamped to 0..7, so an
        /// offset of 9 becomes 7.
        /// </summary>
        private void RefreshImportedAnimatorLibrary()
        {
            ReleaseAnimatorClipPreviews();
            _animatorLibraryPaths.Clear();
            if (Directory.Exists(ImportedAnimatorLibrary))
                _animatorLibraryPaths.AddRange(Directory.EnumerateFiles(ImportedAnimatorLibrary,
                    "*.model-animation.json").OrderByDescending(File.GetLastWriteTimeUtc));
            _animatorLibraryOffset = Mathf.Clamp(_animatorLibraryOffset, 0,
                Mathf.Max(0, _animatorLibraryPaths.Count - 5));
            _animatorLibraryCount.text = _animatorLibraryPaths.Count == 0
                ? "Save clip to add a reusable model animation."
                : AnimatorListRange(_animatorLibraryOffset, 5,
                    _animatorLibraryPaths.Count) + " clips";
            // Delete buttons, clip images and placeholders start hidden on every row, and rows
            // past the end of the list are hidden entirely.
            for (int row = 0; row < 5; row++)
            {
                int index = row + _animatorLibraryOffset;
                Button button = _animatorLibraryRows[row];
                button.gameObject.SetActive(index < _animatorLibraryPaths.Count);
                _animatorLibraryDeleteRows[row].gameObject.SetActive(false);
                _animatorClipImages[row].gameObject.SetActive(false);
                _animatorClipPlaceholders[row].gameObject.SetActive(false);
                if (index >= _animatorLibraryPaths.Count)
                    continue;
                // Each file is parsed for its name and duration. A row is clickable only if this
                // model's player accepts the clip; a file that fails to parse shows as unreadable
                // and disabled.
                try
                {
                    ImportedAnimationEdits edits = ImportedAnimationEdits.Read(_animatorLibraryPaths[index]);
                    button.GetComponentInChildren<TextMeshProUGUI>().text =
                        edits.Clip.Name + "\n" + edits.Clip.Duration.ToString("0.##") + " s";
                    button.interactable = _importedAnimatorPlayer.Accepts(edits);
                }
                catch
                {
                    button.GetComponentInChildren<TextMeshProUGUI>().text = "Unreadable clip";
                    button.interactable = false;
                }
            }
        }

        /// <summary>
        /// Uses the same deferral as closing: with discard false, a shown discard prompt ends this
        /// call, and its callback reloads with discard true.
        /// </summary>
        private void LoadImportedAnimatorLibrary(string path, bool discard)
        {
            if (!discard && ConfirmDiscardAnimatorChanges(delegate
            {
                LoadImportedAnimatorLibrary(path, true);
            })) return;
            try
            {
                ImportedAnimationEdits edits = ImportedAnimationEdits.Read(path);
                // Clips saved for another model are rejected before anything in the session
                // changes.
                if (!_importedAnimatorPlayer.Accepts(edits))
                    throw new InvalidDataException("This animation belongs to a different model.");
                LoadImportedAnimatorSource(edits.SourceClip, edits.Clip);
                ShowImportedAnimatorLibrary(false);
            }
            catch (Exception exception)
            {
                _animatorStatus.text = exception.Message;
            }
        }

        /// <summary>
        /// Projects a world point into the rig canvas rect through viewport coordinates. Example:
        /// viewport x 0.5 on a rect with xMin -400 and width 800 gives x 0. Returns false for
        /// points behind the camera.
        /// </summary>
        private bool ImportedAnimatorPoint(Vector3 world, out Vector2 point)
        {
            Vector3 viewport = _animatorCamera.WorldToViewportPoint(world);
            Rect rect = _importedAnimatorRig.rectTransform.rect;
            point = new Vector2(rect.xMin + viewport.x * rect.width, rect.yMin + viewport.y * rect.height);
            return viewport.z > 0f;
        }

        /// <summary>
        /// Inverse of the projection above: screen point to viewport-local point, normalised to 0–1
        /// across the viewport rect, then turned into a camera ray.
        /// </summary>
        private Ray ImportedAnimatorRay(Vector2 screen)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_animatorViewport, screen,
                PoseCanvasCamera, out Vector2 local);
            Rect area = _animatorViewport.rect;
            return _animatorCamera.ViewportPointToRay(new Vector3(
                (local.x - area.xMin) / area.width, (local.y - area.yMin) / area.height, 0f));
        }

        /// <summary>
        /// Redraws bones, joint dots and the selected joint's gizmo each call. Pick ids are the
        /// node index for dots, 10000 for the move centre, and 10001–10003 for the X, Y and Z
        /// handles. These ids are what BeginImportedAnimatorDrag decodes.
        /// </summary>
        private void DrawImportedAnimatorRig()
        {
            PoseGizmoGraphic canvas = _importedAnimatorRig;
            canvas.Clear();
            // The rig is hidden during playback, behind overlays and under confirmations, so no
            // handles can be grabbed then.
            canvas.gameObject.SetActive(!_animatorPlaying && !SPTMVMUI.IsOverlayOpen
                && !WorkspaceConfirmationOpen);
            if (!canvas.gameObject.activeSelf)
                return;
            Transform[] nodes = _importedAnimatorPlayer.Nodes;
            SPTVFXImportedModelData data = _importedAnimatorPlayer.Data;
            for (int i = 0; i < nodes.Length; i++)
            {
                // Joints behind the camera are skipped, and a bone line is only drawn when its
                // parent is also in front.
                if (!ImportedAnimatorPoint(nodes[i].position, out Vector2 point)) continue;
                int parent = data.Nodes[i].Parent;
                if (parent >= 0 && ImportedAnimatorPoint(nodes[parent].position, out Vector2 from))
                    canvas.Line(from, point, new Color(0.45f, 0.75f, 0.80f, 0.55f), 1.2f, -1);
                bool chosen = _animatorSelected == "node:" + i;
                canvas.Dot(point, chosen ? 4.5f : 2.8f,
                    chosen ? Accent : new Color(0.65f, 0.87f, 0.89f, 0.80f), i);
            }
            if (ImportedAnimationEdits.Node(_animatorSelected, out int selected) && selected < nodes.Length
                && ImportedAnimatorPoint(nodes[selected].position, out Vector2 center))
            {
                Transform chosenNode = nodes[selected];
                // The gizmo radius is 12% of the camera distance, so it keeps a roughly constant
                // on-screen size. Example: 2 m away gives 0.24, with a floor of 0.015.
                float radius = Mathf.Max(0.015f, Vector3.Distance(_animatorCamera.transform.position,
                    chosenNode.position) * 0.12f);
                Color[] colours = { new Color(0.95f, 0.3f, 0.25f), new Color(0.3f, 0.9f, 0.4f),
                    new Color(0.3f, 0.55f, 1f) };
                for (int axis = 0; axis < 3; axis++)
                {
                    Vector3 direction = chosenNode.rotation * (axis == 0 ? Vector3.right
                        : axis == 1 ? Vector3.up : Vector3.forward);
                    // The move tool draws one line per local axis from the joint to the axis tip.
                    if (_poseMoveToolActive)
                    {
                        if (ImportedAnimatorPoint(chosenNode.position + direction * radius, out Vector2 tip))
                            canvas.Line(center, tip, colours[axis], 3f, 10001 + axis);
                        continue;
                    }
                    // The rotate tool draws a ring perpendicular to each axis. The tangent falls
                    // back to world up when the axis nearly matches the camera's forward direction
                    // and the cross product collapses.
                    Vector3 tangent = Vector3.Cross(direction, _animatorCamera.transform.forward).normalized;
                    if (tangent.sqrMagnitude < 0.01f)
                        tangent = Vector3.Cross(direction, Vector3.up).normalized;
                    Vector3 bitangent = Vector3.Cross(direction, tangent);
                    Vector2 previous = default;
                    bool visible = false;
                    // 49 points close a full circle, and a segment is drawn only when both of its
                    // ends are in front of the camera.
                    for (int segment = 0; segment <= 48; segment++)
                    {
                        float angle = segment / 48f * Mathf.PI * 2f;
                        bool shown = ImportedAnimatorPoint(chosenNode.position + (tangent * Mathf.Cos(angle)
                            + bitangent * Mathf.Sin(angle)) * radius, out Vector2 current);
                        if (visible && shown)
                            canvas.Line(previous, current, colours[axis], 2.5f, 10001 + axis);
                        previous = current;
                        visible = shown;
                    }
                }
                if (_poseMoveToolActive)
                    canvas.Dot(center, 5f, Accent, 10000);
            }
            canvas.Hover = canvas.PickScreen(Input.mousePosition, PoseCanvasCamera);
            canvas.SetVerticesDirty();
        }

        /// <summary>
        /// Ignores joint dots (ids below 10000) and drags without a selected node. The axis becomes
        /// handle − 10001, so the centre handle gives −1, which uses the camera's forward
        /// direction.
        /// </summary>
        private void BeginImportedAnimatorDrag(int handle, Vector2 screen)
        {
            if (handle < 10000 || !ImportedAnimationEdits.Node(_animatorSelected, out int node))
                return;
            _animatorPlaying = false;
            BeginAnimatorEdit();
            _importedAnimatorDragNode = node;
            _importedAnimatorDragAxis = handle - 10001;
            Transform target = _importedAnimatorPlayer.Nodes[node];
            _importedAnimatorDragPointer = screen;
            _importedAnimatorDragPosition = target.position;
            _importedAnimatorDragLocalPosition = target.localPosition;
            _importedAnimatorDragRotation = target.localRotation;
            // The start pose, pointer and key are captured once, so each drag step is computed
            // from the drag start rather than accumulated.
            _importedAnimatorDragKey = SelectedAnimatorValue().Copy();
            _importedAnimatorDragAxisWorld = _importedAnimatorDragAxis < 0
                ? _animatorCamera.transform.forward
                : target.rotation * (_importedAnimatorDragAxis == 0 ? Vector3.right
                    : _importedAnimatorDragAxis == 1 ? Vector3.up : Vector3.forward);
            // Moves use a plane facing the camera, and rotations use the plane perpendicular to
            // the axis. Both pass through the joint.
            _importedAnimatorDragPlane = new Plane(_poseMoveToolActive
                ? _animatorCamera.transform.forward : _importedAnimatorDragAxisWorld, target.position);
            Ray ray = ImportedAnimatorRay(screen);
            // When the start ray is parallel to the plane, the joint position stands in for the
            // first hit point.
            _importedAnimatorDragPlanePoint = _importedAnimatorDragPlane.Raycast(ray, out float distance)
                ? ray.GetPoint(distance) : target.position;
        }

        /// <summary>
        /// Recomputes the override from the captured start key on every call. Pointer rays parallel
        /// to the drag plane are ignored.
        /// </summary>
        private void DragImportedAnimator(Vector2 screen)
        {
            if (_importedAnimatorDragNode < 0 || _importedAnimatorPlayer == null)
                return;
            Transform target = _importedAnimatorPlayer.Nodes[_importedAnimatorDragNode];
            ActorAnimationKey value = _importedAnimatorDragKey.Copy();
            Ray ray = ImportedAnimatorRay(screen);
            if (!_importedAnimatorDragPlane.Raycast(ray, out float distance))
                return;
            Vector3 point = ray.GetPoint(distance);
            if (_poseMoveToolActive)
            {
                // Free moves follow the plane hit point. Axis moves project the pointer delta onto
                // the axis's screen direction; for example, an axis spanning (100, 0) pixels per
                // metre and a delta of (50, 0) move 0.5 m along it.
                Vector3 world = point - _importedAnimatorDragPlanePoint;
                if (_importedAnimatorDragAxis >= 0)
                {
                    Vector3 origin = _animatorCamera.WorldToScreenPoint(_importedAnimatorDragPosition);
                    Vector2 axis = _animatorCamera.WorldToScreenPoint(
                        _importedAnimatorDragPosition + _importedAnimatorDragAxisWorld) - origin;
                    Vector2 delta = screen - _importedAnimatorDragPointer;
                    // Scales the pointer delta by the texture height over the viewport's on-screen
                    // height, so it is measured in the same pixels as the camera's screen points.
                    delta *= _animatorTexture.height / Mathf.Max(1f, _animatorViewport.rect.height * _canvas.scaleFactor);
                    world = _importedAnimatorDragAxisWorld
                        * (axis.sqrMagnitude > 0.01f ? Vector2.Dot(delta, axis) / axis.sqrMagnitude : 0f);
                }
                // The world offset becomes a parent-space delta, which is added to the key's
                // position rather than overwriting it.
                Vector3 local = target.parent.InverseTransformPoint(_importedAnimatorDragPosition + world);
                value.Position = (DemoVector3)((Vector3)value.Position + local - _importedAnimatorDragLocalPosition);
                ConstrainImportedAnimatorPosition(value);
            }
            else
            {
                // The angle is swept around the axis from the first hit point to the current one,
                // then snapped and applied in parent space.
                float angle = Vector3.SignedAngle(_importedAnimatorDragPlanePoint - _importedAnimatorDragPosition,
                    point - _importedAnimatorDragPosition, _importedAnimatorDragAxisWorld);
                Vector3 localAxis = Quaternion.Inverse(target.parent.rotation) * _importedAnimatorDragAxisWorld;
                // easingDelta is the gap between the joint's displayed local rotation and the
                // stored key rotation at drag start. Removing it converts the rotated displayed
                // pose back into a key value.
                Quaternion easingDelta = (Quaternion)_importedAnimatorDragRotation
                    * Quaternion.Inverse((Quaternion)_importedAnimatorDragKey.Rotation);
                value.Rotation = (DemoQuaternion)(Quaternion.Inverse(easingDelta)
                    * Quaternion.AngleAxis(RotationSnap.Apply(angle), localAxis) * _importedAnimatorDragRotation);
            }
            // The override is stored under the selected id. With auto-key on it is committed at
            // once; otherwise it stays pending until committed.
            _animatorOverrides[_animatorSelected] = value;
            if (_animatorAutoKey)
                CommitAnimatorOverrides();
            SampleImportedAnimator(true);
        }

        /// <summary>
        /// Refreshes timeline selection, tracks, inspector and object browser after an imported
        /// model is removed. Does nothing when no controller instance exists.
        /// </summary>
        internal static void RefreshAfterImportedModelDeletion()
        {
            if (_instance == null)
                return;
            _instance.SyncTimelineSelection();
            _instance.RebuildTimeline();
            _instance._workspaceSceneStamp = int.MinValue;
            _instance.RefreshTimelineTrackInspector();
            RefreshWorldEditorObjectBrowser();
        }

        /// <summary>
        /// Computes all pruned undo and redo states first and returns one action that applies them,
        /// so the caller decides when history changes. With no instance it returns an action that
        /// does nothing.
        /// </summary>
        internal static Action PrepareImportedModelHistoryRemoval(ImportedModelHistoryRemoval removal)
        {
            var updates = new List<Action>();
            SPTVFXDemoController demo = _instance;
            if (demo != null)
            {
                foreach (TimelineHistoryState history in demo._timelineUndoHistory.Concat(
                    demo._timelineRedoHistory))
                {
                    // States recorded while a single track was being edited keep their tracks and
                    // only lose their key selection.
                    if (history.EditedTrack >= 0)
                    {
                        updates.Add(() => { history.SelectedKeys = null; });
                        continue;
                    }
                    string tracks = removal.Prune(null, history.TracksJson, out Dictionary<int, int> indices);
                    // Selected keys are remapped to the surviving track indices. Example: with
                    // indices {0→0, 2→1}, key (2, 5) becomes (1, 5) and key (1, 3) is dropped.
                    List<Vector2Int> selected = history.SelectedKeys?
                        .Where(selection => indices.ContainsKey(selection.x))
                        .Select(selection => new Vector2Int(indices[selection.x], selection.y)).ToList();
                    // If the selected track was removed, the selection falls back to track 0 and
                    // the selected key is cleared.
                    bool selectedSurvives = indices.TryGetValue(history.SelectedTrack, out int selectedTrack);
                    updates.Add(() =>
                    {
                        history.TracksJson = tracks;
                        history.SelectedKeys = selected;
                        history.SelectedTrack = selectedSurvives ? selectedTrack : 0;
                        if (!selectedSurvives)
                        {
                            history.HadSelectedKey = false;
                            history.SelectedTargetKey = string.Empty;
                        }
                    });
                }
            }
            return () =>
            {
                foreach (Action update in updates)
                    update();
            };
        }

        /// <summary>
        /// Asks before deleting a library model. Models that are null or not deletable are ignored
        /// without a message.
        /// </summary>
        private void ConfirmDeleteImportedModel(SPTVFXWorldEditorController.ObjectTemplate model)
        {
            if (model == null || !ModelImportService.CanDeleteImportedModel(
                SPTVFXWorldEditorController.UserModelsDirectory, model.ImportedModelId))
            {
                return;
            }
            SPTVFXDemoProject project = _project;
            int usages = SPTVFXWorldEditorController.ImportedModelProjectInstanceCount(
                model.ImportedModelId);
            // The usage count sets the wording, for example "1 copy" or "3 copies".
            string message = "Permanently delete “" + model.Name
                + "” and its stored textures from the shared library?";
            message += "\nRemoves " + usages + " placed "
                + (usages == 1 ? "copy" : "copies") + " and their attachments in this project.";
            message += "\nOther projects using this model will have missing objects.";
            message += "\nThe original model package is kept. This cannot be undone.";
            // Rich text is turned off so a model name is shown exactly as typed. Auto-sizing
            // between 10 and 13 pt fits the longer message.
            _workspaceConfirmationText.richText = false;
            _workspaceConfirmationText.enableAutoSizing = true;
            _workspaceConfirmationText.fontSizeMin = 10f;
            _workspaceConfirmationText.fontSizeMax = 13f;
            ConfirmWorkspaceAction("Delete model", message, "Delete model", delegate
            {
                // The project is captured when the prompt opens, and the delete is refused if
                // another project became active before confirming.
                if (!ReferenceEquals(_project, project))
                {
                    ShowEditorNotification("The active project changed. Select the model again.", true);
                    return;
                }
                SPTVFXWorldEditorController.DeleteImportedModel(model.ImportedModelId, model.Name);
            });
        }

        /// <summary>
        /// Caches, per track id, the source frames that hold keys, plus the clip's fps and length.
        /// Node tracks merge their position, rotation and scale keys.
        /// </summary>
        private void RebuildImportedSourceFrames()
        {
            _importedSourceFps = _animatorClip.Fps;
            _importedSourceLength = _animatorClip.Frames;
            _importedSourceFrames.Clear();
            SPTVFXImportedModelData.Clip source = _importedAnimatorPlayer.Data.Clips[_importedAnimatorPlayback.ClipIndex];
            foreach (SPTVFXImportedModelData.Channel channel in source.Channels)
            {
                _importedSourceFrames["node:" + channel.NodeIndex] = CollectTrackFrames(new[]
                {
                    channel.PositionKeys, channel.RotationKeys, channel.ScaleKeys
                });
            }
            foreach (SPTVFXImportedModelData.MorphChannel channel in source.MorphChannels)
            {
                // Parts without shape names are skipped. Every shape of a part gets the frames of
                // that part's one weight channel.
                if (!_importedAnimatorPlayer.ShapeNames.TryGetValue(channel.PartIndex, out string[] shapes))
                    continue;
                for (int shape = 0; shape < shapes.Length; shape++)
                    _importedSourceFrames["shape:" + channel.PartIndex + ":" + shape]
                        = CollectTrackFrames(new[] { channel.WeightKeys });
            }
        }

        /// <summary>
        /// True only while the imported animator is open and the id has at least one source key
        /// frame.
        /// </summary>
        private bool ImportedChannelAnimated(string id)
        {
            return ImportedAnimatorOpen && _importedSourceFrames.TryGetValue(id, out int[] frames) && frames.Length > 0;
        }
    }
}
