/*
 * Runs the editor's animator window in a mode for imported models. Opening it reuses the actor
 * animator window, hides the controls this mode does not use while remembering their earlier
 * active state, and points the shared animator state (_animatorClip, overrides, undo history,
 * frame) at a clip built from the model's nodes and blend shapes. Sampling copies the clip and any
 * unkeyed overrides into a preview playback, asks the imported player to pose the model at the
 * frame's time, then resyncs the UI fields. OpenImportedAnimator must run first, because most
 * methods here read the _importedAnimatorPlayer and _importedAnimatorPlayback it sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using Newtonsoft.Json;
using SPT.Reflection.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Open state comes only from _importedAnimatorPlayback being non-null, not from
        /// _animatorOpen.
        /// </summary>
        bool ImportedAnimatorOpen => _importedAnimatorPlayback != null;

        /// <summary>
        /// False when no instance exists, when the mode is not open, or when a different player is
        /// being edited.
        /// </summary>
        internal static bool ImportedAnimatorOwns(SPTVFXImportedAnimationPlayer player)
            => _instance != null && _instance.ImportedAnimatorOpen && _instance._importedAnimatorPlayer == player;

        /// <summary>
        /// Runs each frame while a pointer is held on the imported sequence timeline. When
        /// StepTimelineEdgeScroll reports that it scrolled, the drag is replayed at the same
        /// pointer position so the dragged item follows the scrolled view.
        /// </summary>
        void StepImportedSequenceEdge(float deltaTime)
        {
            if (_importedSequencePointer != null &&
                StepTimelineEdgeScroll(_importedSequencePointer.position, _importedSequencePointer.pressEventCamera, deltaTime, false))
                DragImportedSequence(_importedSequencePointer);
        }

        /// <summary>
        /// GetComponent returns null if the player lacks SPTVFXImportedModelRoot, so reading
        /// ModelId requires that component to be present.
        /// </summary>
        string ImportedAnimatorLibrary =>
            Path.Combine(AnimatorLibraryDirectory, "Models",
                _importedAnimatorPlayer.GetComponent<SPTVFXImportedModelRoot>().ModelId);

        /// <summary>
        /// If opening throws part way through, the mode is closed again and the exception message
        /// is shown with the same notification flag the core uses for its refusals.
        /// </summary>
        void OpenImportedAnimator()
        {
            try
            {
                OpenImportedAnimatorCore();
            }
            catch (Exception exception)
            {
                // CloseImportedAnimator is only called once _importedAnimatorPlayback has been
                // assigned. A failure before that point leaves the mode closed.
                if (ImportedAnimatorOpen) CloseImportedAnimator(false);
                ShowEditorNotification("Could not open model animator: " + exception.Message, true);
            }
        }

        void OpenImportedAnimatorCore()
        {
            // Returns silently while the actor animator is already open or busy.
            if (_animatorOpen || _animatorBusy) return;
            // Opening needs the selected world object to carry an imported animation player and
            // the editor to report a selected imported animation. If either is missing, the
            // reimport message is shown.
            var player = SPTVFXWorldEditorController.VisibilitySelection?
                .GetComponent<SPTVFXImportedAnimationPlayer>();
            var selection = SPTVFXWorldEditorController.GetSelectedImportedAnimation();
            if (player == null || selection == null)
            {
                ShowEditorNotification("This model has no saved animation clips. Reimport its animated source first.", true);
                return;
            }
            // A playback with a sequence can only be edited through one of its timeline clips.
            // Without a sequence, placement stays null and the selection's own playback is edited.
            var placement = SelectedImportedSequenceClip(selection.Playback, selection.Key);
            if (selection.Playback.Sequence != null && placement == null)
            {
                ShowEditorNotification("Add a timeline clip first.", true);
                return;
            }

            CloseWorldEditorPopups();
            EndPoseManipulation();
            if (_animatorWindow == null) BuildActorAnimator();
            _importedAnimatorKey = SPTVFXWorldEditorController.SelectedAnimationKey;
            _importedAnimatorPlayer = player;
            _importedAnimatorPlacementId = placement == null ? null : placement.Id;
            // Edits either the playback returned by the chosen placement or, with no placement,
            // the selection's playback.
            _importedAnimatorPlayback = placement?.Playback() ?? selection.Playback;
            // Stores the scene playhead and playing flag, then pauses scene playback while the
            // animator is open.
            _animatorSceneTime = _playhead;
            _animatorOldPlaying = _playing;
            _playing = false;
            _animatorWorld = false;
            _animatorPlaying = false;
            _animatorPlacement = null;
            _animatorCovered.Clear();
            // Every other active canvas child is hidden and listed in _animatorCovered. Children
            // that were already inactive are not listed.
            foreach (Transform child in _canvasObject.transform)
            {
                if (child != _animatorWindow && child.gameObject.activeSelf)
                {
                    _animatorCovered.Add(child.gameObject);
                    child.gameObject.SetActive(false);
                }
            }
            // Maps each control this mode shows or hides to the active state it had before; it is
            // cleared on every open.
            _importedAnimatorUi.Clear();
            var keepHeaderText = new HashSet<string> { "Back", "Save clip", "Use in scene", "Preview in world" };
            foreach (Transform child in AnimatorHeaderControls())
            {
                // A header child stays visible if it is one of the named panels or its first label
                // reads one of the four kept texts. A child with no label compares as "" and is
                // hidden unless it is a named panel.
                bool keep = child == _animatorViewport || child == _animatorRight ||
                            child == _animatorTimelinePanel || child == _animatorName.transform ||
                            child == _animatorStatus.transform || child == _animatorContext.transform ||
                            child == _animatorPlaceLabel.transform.parent ||
                            keepHeaderText.Contains(child.GetComponentInChildren<TextMeshProUGUI>()?.text ?? "");
                if (!keep) SetImportedAnimatorVisible(child.gameObject, false);
            }
            // In the viewport, only the render image and a child named "Navigation" stay visible.
            foreach (Transform child in _animatorViewport)
                SetImportedAnimatorVisible(child.gameObject, child == _animatorImage.transform || child.name == "Navigation");
            foreach (var child in AnimatorSideControls())
                SetImportedAnimatorVisible(child.gameObject, child == _animatorHierarchy);
            SetImportedAnimatorVisible(_animatorHelperLabel.transform.parent.gameObject, false);
            SetImportedAnimatorVisible(_animatorPartVisible.gameObject, false);
            // The true argument also finds inactive buttons, so the preset and import buttons are
            // hidden whatever their current state.
            foreach (var button in _animatorLibraryPanel.GetComponentsInChildren<Button>(true))
            {
                string label = button.GetComponentInChildren<TextMeshProUGUI>()?.text;
                if (label == "Native presets" || label == "Import animation…")
                    SetImportedAnimatorVisible(button.gameObject, false);
            }
            // Duration and fps are locked because NewImportedAnimatorClip derives them from the
            // source clip.
            _animatorDuration.interactable = _animatorFps.interactable = false;
            if (_animatorSearch.placeholder is TMP_Text placeholder) placeholder.text = "Search joints or shapes…";
            SetAnimatorCurveView(false);
            _animatorShowAll = true;
            _animatorRightTab = 0;
            _animatorOpen = true;
            _animatorWindow.gameObject.SetActive(true);
            _animatorWindow.SetAsLastSibling();
            // Controls are built once, on the first open, and reactivated on later opens.
            if (_importedAnimatorSources == null) BuildImportedAnimatorControls();
            _importedAnimatorSources.gameObject.SetActive(true);
            _importedAnimatorTools.gameObject.SetActive(true);
            _importedAnimatorRig.gameObject.SetActive(true);
            _animatorPlaceLabel.text = "Use in scene";
            // Saved edits are loaded through Edits.Clip.Copy(). Without edits, null is passed so
            // LoadImportedAnimatorSource builds a fresh clip.
            LoadImportedAnimatorSource(_importedAnimatorPlayback.ClipIndex,
                _importedAnimatorPlayback.Edits?.Clip.Copy());
            BeginAnimatorPreview();
            _animatorLayoutSize = Vector2.zero;
            LayoutActorAnimator();
            LayoutImportedAnimator();
            RenderImportedAnimator();
            // When opened from a timeline clip, the scene time is converted to that clip's source
            // time and then to a frame. For example, 1.5 s at 30 fps seeks to frame 45.
            if (placement != null)
            {
                double ignored;
                float localTime = (float)ImportedAnimationSequenceData.SourceTime(placement, _animatorSceneTime, out ignored);
                SeekActorAnimator(localTime * _animatorClip.Fps);
            }
        }

        /// <summary>
        /// The original active state is recorded only the first time a GameObject passes through
        /// here, so later calls cannot overwrite it with this mode's own setting.
        /// </summary>
        void SetImportedAnimatorVisible(GameObject go, bool visible)
        {
            if (!_importedAnimatorUi.ContainsKey(go)) _importedAnimatorUi.Add(go, go.activeSelf);
            go.SetActive(visible);
        }

        void BuildImportedAnimatorControls()
        {
            // Builds the source dropdown on the right panel, the toolbar over the viewport, and
            // the skeleton overlay.
            _importedAnimatorSources = VehicleDropdown(_animatorRight, "Source animation", 10, 8, 480,
                SwitchImportedAnimatorSource);
            _importedAnimatorTools = Top("Model animator tools", _animatorViewport, 10, 10, 930, 68);
            // Move and Rotate share one flag: true selects moving, false selects rotating.
            AnimatorButton(_importedAnimatorTools, "Move", 0, 0, 78, () => _poseMoveToolActive = true);
            AnimatorButton(_importedAnimatorTools, "Rotate", 86, 0, 78, () => _poseMoveToolActive = false);
            AnimatorButton(_importedAnimatorTools, "Frame model", 172, 0, 112, FrameImportedAnimator);
            AnimatorButton(_importedAnimatorTools, "Skeleton / shapes", 292, 0, 150, () =>
                ShowImportedAnimatorLibrary(false));
            AnimatorButton(_importedAnimatorTools, "Saved clips", 450, 0, 112, () => ShowImportedAnimatorLibrary(true));
            AnimatorButton(_importedAnimatorTools, "Stretch bones", 570, 0, 130, () =>
            {
                _poseAllowBoneStretch = !_poseAllowBoneStretch;
                RefreshImportedAnimatorUi();
            });
            AnimatorButton(_importedAnimatorTools, "Rig mapping", 708, 0, 130, () =>
                ShowHumanoidMapping(HumanoidRetargeter.DetectSource(_importedAnimatorPlayer.Data), null));
            BuildRotationSnap(_importedAnimatorTools, 846, 0);
            // The guidance label starts empty; RefreshImportedAnimatorUi fills in its text.
            Text("Model editing guidance", _importedAnimatorTools, "", 11, FontStyle.Normal, TextColor, 0, 38, 1000, 26);

            // The toolbar's buttons and the rotation snap control go into an overflow scroller: a
            // 930×38 strip holding 1056×38 of content. LayoutImportedAnimator later resizes the
            // strip to the viewport width.
            _scaleImportedTools = new SPTVFXUIOverflow(_importedAnimatorTools, "Model tools scrolling",
                new Rect(0, 0, 930, 38),
                _importedAnimatorTools.Cast<RectTransform>()
                    .Where(c => c.GetComponent<Button>() != null || c.name == "Shift rotation snap").ToArray(),
                new Vector2(1056, 38), true, false);

            var skeleton = StretchChild("Model skeleton", _animatorViewport, 0, 0, 0, 0);
            // Sibling index 1 sets the overlay's draw order among the viewport's children.
            skeleton.SetSiblingIndex(1);
            _importedAnimatorRig = skeleton.gameObject.AddComponent<PoseGizmoGraphic>();
            // Handle ids below 10000 are node indices, and pressing one selects channel
            // "node:<index>". Ids from 10000 up are transform handles, and pressing them leaves
            // the selection unchanged.
            _importedAnimatorRig.TransformHandleStart = 10000;
            _importedAnimatorRig.Press = (handle, point) =>
            {
                if (handle < 10000) SelectAnimatorChannel("node:" + handle);
            };
            _importedAnimatorRig.Begin = BeginImportedAnimatorDrag;
            _importedAnimatorRig.Drag = DragImportedAnimator;
            // Ending a drag clears the dragged node (-1) and closes the edit opened by
            // BeginImportedAnimatorDrag.
            _importedAnimatorRig.End = () =>
            {
                _importedAnimatorDragNode = -1;
                EndAnimatorEdit();
            };
        }

        /// <summary>
        /// Builds an empty editing clip at 30 fps with frames = ceil(duration × 30), at least 1.
        /// For example, 2.01 s gives ceil(60.3) = 61 frames and 0 s gives 1. Names are cut to 100
        /// characters.
        /// </summary>
        ActorAnimationClip NewImportedAnimatorClip(int source)
        {
            var data = _importedAnimatorPlayer.Data;
            string name = data.Clips[source].Name;
            var clip = new ActorAnimationClip
            {
                Name = name.Length > 100 ? name.Substring(0, 100) : name,
                Fps = 30,
                Frames = Mathf.Max(1, Mathf.CeilToInt(data.Clips[source].Duration * 30f)),
                Loop = _importedAnimatorPlayback.Loop
            };
            // Adds one channel per node with id "node:<index>", then one per blend shape with id
            // "shape:<key>:<index>". ImportedAnimationEdits.Node and Shape later parse these ids
            // back.
            for (int i = 0; i < data.Nodes.Count; i++)
                clip.Channels.Add(new ActorAnimationChannel { Id = "node:" + i, Path = data.Nodes[i].Name });
            foreach (var shape in _importedAnimatorPlayer.ShapeNames)
                for (int i = 0; i < shape.Value.Length; i++)
                    clip.Channels.Add(new ActorAnimationChannel
                        { Id = "shape:" + shape.Key + ":" + i, Path = "Shape / " + shape.Value[i] });
            return clip;
        }

        void SwitchImportedAnimatorSource(int index)
        {
            // The sync check stops SetVehicleChoices calls made during a UI refresh from
            // triggering a reload.
            if (!ImportedAnimatorOpen || _animatorFieldsSyncing || index == _importedAnimatorPlayback.ClipIndex) return;
            // Unkeyed overrides block switching, and the dropdown is set back to the current clip.
            if (_animatorOverrides.Count > 0)
            {
                SetVehicleChoices(_importedAnimatorSources,
                    _importedAnimatorPlayer.Data.Clips.Select(c => c.Name).ToArray(),
                    _importedAnimatorPlayback.ClipIndex);
                _animatorStatus.text = "Key or revert the pose first";
                return;
            }
            // When ConfirmDiscardAnimatorChanges returns true, loading is left to the callback and
            // the dropdown shows the current clip. When it returns false, the new source loads at
            // once.
            if (ConfirmDiscardAnimatorChanges(() => LoadImportedAnimatorSource(index, null)))
            {
                SetVehicleChoices(_importedAnimatorSources,
                    _importedAnimatorPlayer.Data.Clips.Select(c => c.Name).ToArray(),
                    _importedAnimatorPlayback.ClipIndex);
            }
            else LoadImportedAnimatorSource(index, null);
        }

        /// <summary>
        /// Resets all editing state shared with the actor animator. The view then spans the whole
        /// clip, the first node is selected, and overrides, key selection, undo/redo and the dirty
        /// flag are cleared.
        /// </summary>
        void LoadImportedAnimatorSource(int index, ActorAnimationClip clip)
        {
            _importedAnimatorPlayback.ClipIndex = index;
            _animatorClip = clip ?? NewImportedAnimatorClip(index);
            RebuildImportedSourceFrames();
            _animatorFrame = 0;
            _animatorViewStart = 0;
            _animatorViewFrames = _animatorClip.Frames;
            _animatorSelected = "node:0";
            _animatorOverrides.Clear();
            _animatorSelectedKeys.Clear();
            _animatorUndo.Clear();
            _animatorRedo.Clear();
            _animatorEditBefore = null;
            _animatorDirty = false;
            _animatorPlaying = false;
            _animatorHierarchyOffset = _animatorTimelineOffset = 0;
            // Clears the search without firing its listener, so the hierarchy rebuilt below lists
            // every channel.
            _animatorSearch.SetTextWithoutNotify("");
            ResetAnimatorPreviewRange();
            RebuildImportedAnimatorHierarchy();
            SampleImportedAnimator();
            RenderAnimatorTimeline();
        }

        /// <summary>
        /// The snapshot holds a reference to _animatorClip itself, not a copy.
        /// </summary>
        ImportedAnimationEdits CaptureImportedAnimatorEdits() => new ImportedAnimationEdits
        {
            Model = _importedAnimatorPlayer.GetComponent<SPTVFXImportedModelRoot>().ModelId,
            SourceClip = _importedAnimatorPlayback.ClipIndex,
            Clip = _animatorClip
        };

        void SampleImportedAnimator(bool invalidateHistory = true)
        {
            if (_importedAnimatorPlayer == null) return;
            // Pose history is kept during playback or when the caller passes false, as
            // RenderImportedAnimator does in world preview.
            if (invalidateHistory && !_animatorPlaying) InvalidatePosePreviewHistory();
            _importedAnimatorPreview.ClipIndex = _importedAnimatorPlayback.ClipIndex;
            _importedAnimatorPreview.Edits = CaptureImportedAnimatorEdits();
            // Overrides are keyed into a copy of the clip at the rounded frame (12.6 keys at 13).
            // The preview shows the unkeyed pose while _animatorClip stays unchanged.
            if (_animatorOverrides.Count > 0)
            {
                _importedAnimatorPreview.Edits.Clip = _animatorClip.Copy();
                foreach (var pair in _animatorOverrides)
                {
                    var key = pair.Value.Copy();
                    key.Frame = Mathf.RoundToInt(_animatorFrame);
                    ActorAnimationData.Key(_importedAnimatorPreview.Edits.Clip.Channels.First(c => c.Id == pair.Key),
                        key);
                }
            }
            // Time = frame / fps, capped at the source clip's duration. For example, frame 90 at
            // 30 fps is 3 s, and with a 2.5 s source it samples 2.5 s.
            _importedAnimatorPlayer.Sample(_importedAnimatorPreview,
                Mathf.Min(_animatorFrame / _animatorClip.Fps,
                    _importedAnimatorPlayer.Data.Clips[_importedAnimatorPreview.ClipIndex].Duration), true);
            RefreshImportedAnimatorUi();
        }

        /// <summary>
        /// Keeps channels whose path contains the search text, ignoring case; an empty query keeps
        /// them all.
        /// </summary>
        void RebuildImportedAnimatorHierarchy()
        {
            _animatorHierarchyIds.Clear();
            string query = _animatorSearch.text;
            _animatorHierarchyIds.AddRange(_animatorClip.Channels
                .Where(c => query.Length == 0 || c.Path.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(c => c.Id));
            // The scroll offset is limited to count − 10. With 25 rows it ranges 0–15; with 10 or
            // fewer it is 0.
            _animatorHierarchyOffset = Mathf.Clamp(_animatorHierarchyOffset, 0,
                Mathf.Max(0, _animatorHierarchyIds.Count - 10));
            RefreshAnimatorHierarchyRows();
            _animatorTimelineDirty = true;
        }

        void RefreshImportedAnimatorUi()
        {
            if (!_animatorOpen || _animatorClip == null) return;
            // While this flag is set, the change handlers that check it ignore the values written
            // here. The finally block clears it even if a write throws.
            _animatorFieldsSyncing = true;
            try
            {
                // A focused name field is not overwritten, so text being typed is kept.
                if (!_animatorName.isFocused) _animatorName.SetTextWithoutNotify(_animatorClip.Name);
                _animatorDuration.SetTextWithoutNotify(_animatorClip.Duration.ToString("0.###", CultureInfo.InvariantCulture));
                _animatorFps.SetTextWithoutNotify(_animatorClip.Fps.ToString());
                _animatorPlayLabel.text = _animatorPlaying ? "Pause" : "Play";
                _animatorLoopLabel.text = _animatorClip.Loop ? "Loop on" : "Play once";
                _animatorAutoLabel.text = _animatorAutoKey ? "Auto key on" : "Auto key off";
                _animatorWorldLabel.color = _animatorWorld ? Accent : TextColor;
                // Unkeyed overrides take priority over unsaved changes in the status text.
                _animatorStatus.text = _animatorOverrides.Count > 0 ? "Unkeyed pose" :
                    _animatorDirty ? "Unsaved changes" : "Source clip + keyed adjustments";
                var channel = AnimatorChannel;
                bool shape = channel != null && ImportedAnimationEdits.Shape(channel.Id, out _, out _);
                _animatorSelectionLabel.text = channel == null ? "Select a joint or shape" : channel.Path;
                var key = SelectedAnimatorValue();
                // Nine inputs: 0–2 position, 3–5 rotation as signed Euler angles, 6–8 scale. Scale
                // inputs are editable only while bone stretching is on. For a blend shape only
                // input 0 is used, showing Position.X × 100 as a percentage.
                for (int i = 0; i < 9; i++)
                {
                    _animatorTransformInputs[i].interactable = shape ? i == 0 : i < 6 || _poseAllowBoneStretch;
                    _animatorTransformLabels[i].text = shape ? i == 0 ? "Weight offset (%)" : "" :
                        (i < 3 ? "Position offset " : i < 6 ? "Rotation offset " : "Scale multiplier ") + new[] { "X", "Y", "Z" }[i % 3];
                    if (!_animatorTransformInputs[i].isFocused)
                    {
                        var rotation = SignedPoseEuler((Quaternion)key.Rotation);
                        Vector3 field = i < 3 ? (Vector3)key.Position : i < 6 ? rotation : (Vector3)key.Scale;
                        _animatorTransformInputs[i].SetTextWithoutNotify(shape ? i == 0 ? (key.Position.X * 100).ToString("0.###", CultureInfo.InvariantCulture) : "" : field[i % 3].ToString("0.###", CultureInfo.InvariantCulture));
                    }
                }
                if (_importedAnimatorSources != null)
                    SetVehicleChoices(_importedAnimatorSources,
                        _importedAnimatorPlayer.Data.Clips.Select(c => c.Name).ToArray(),
                        _importedAnimatorPlayback.ClipIndex);
                if (_importedAnimatorTools != null)
                {
                    // Finds the toggle by its label prefix, since its label changes; Single
                    // requires exactly one such button.
                    var bonesToggle = _importedAnimatorTools.GetComponentsInChildren<Button>()
                        .Single(b => b.GetComponentInChildren<TextMeshProUGUI>().text.StartsWith("Stretch bones"));
                    bonesToggle.GetComponentInChildren<TextMeshProUGUI>().text = "Stretch bones: " + (_poseAllowBoneStretch ? "on" : "off");
                    _importedAnimatorTools.Find("Model editing guidance")
                        .GetComponent<TextMeshProUGUI>().text = "Small muted keys = source motion; larger keys = editable adjustments. Save clip also exports mapped humanoid motion for other actors.";
                }
                RefreshAnimatorHierarchyRows();
                RefreshAnimatorEditControls();
            }
            finally { _animatorFieldsSyncing = false; }
        }

        void SetImportedAnimatorTransform(int field, string text)
        {
            // Text is parsed with the invariant culture. Unparsable or non-finite values are
            // ignored.
            if (_animatorFieldsSyncing || AnimatorChannel == null || !float.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var value) || !ActorAnimationData.Finite(value)) return;
            bool shape = ImportedAnimationEdits.Shape(_animatorSelected, out _, out _);
            if (shape && field != 0) return;
            // Joint scale fields are refused unless bone stretching is on, and the status line
            // says so.
            if (!shape && field >= 6 && !_poseAllowBoneStretch)
            {
                _animatorStatus.text = "Enable Stretch bones to scale a joint";
                RefreshImportedAnimatorUi();
                return;
            }
            BeginAnimatorEdit();
            var key = SelectedAnimatorValue().Copy();
            Vector3 vector = field < 3 ? (Vector3)key.Position : field < 6 ? SignedPoseEuler((Quaternion)key.Rotation) : (Vector3)key.Scale;
            // Shape percentages become fractions (50 gives 0.5). Scale is clamped to 0.01–10 and
            // everything else to ±1000. A rotation field changes one Euler component, and the
            // rotation is then rebuilt with Quaternion.Euler.
            vector[field % 3] = Mathf.Clamp(shape ? value / 100 : value, field >= 6 ? 0.01f : -1000, field >= 6 ? 10 : 1000);
            if (field < 3) key.Position = (DemoVector3)vector;
            else if (field < 6) key.Rotation = (DemoQuaternion)Quaternion.Euler(vector);
            else key.Scale = (DemoVector3)vector;
            // Position edits on joints are constrained before being stored; shape edits are not.
            if (!shape && field < 3) ConstrainImportedAnimatorPosition(key);
            // The edit is stored as an unkeyed override and is written into the clip at once only
            // when auto key is on.
            _animatorOverrides[_animatorSelected] = key;
            if (_animatorAutoKey) CommitAnimatorOverrides();
            EndAnimatorEdit();
            SampleImportedAnimator();
        }

        /// <summary>
        /// Without stretching, a non-root node's offset is adjusted to keep its distance from the
        /// parent equal to the source pose at this frame. For example, base (0,1,0) plus offset
        /// (1,0,0) gives target (1,1,0), rescaled to (0.707,0.707,0), so the offset becomes
        /// (0.707,−0.293,0).
        /// </summary>
        void ConstrainImportedAnimatorPosition(ActorAnimationKey key)
        {
            if (_poseAllowBoneStretch || !ImportedAnimationEdits.Node(_animatorSelected, out int node) ||
                _importedAnimatorPlayer.Data.Nodes[node].Parent < 0) return;
            var data = _importedAnimatorPlayer.Data.Nodes[node];
            var baseValue = new float[3];
            Array.Copy(data.Position, baseValue, 3);
            SPTVFXImportedModelData.EvaluateTrack(_importedAnimatorPlayer.Data.Clips[_importedAnimatorPlayback.ClipIndex]
                .Channels.FirstOrDefault(channel => channel.NodeIndex == node)?.PositionKeys,
                _animatorFrame / _animatorClip.Fps, baseValue, 3, false);
            var baseVector = new Vector3(baseValue[0], baseValue[1], baseValue[2]);
            var length = baseVector.magnitude;
            var target = baseVector + (Vector3)key.Position;
            // A target of near-zero length yields a zero offset instead of normalizing a zero
            // vector.
            key.Position = (DemoVector3)(target.sqrMagnitude < 1e-12f ? Vector3.zero :
                target.normalized * length - baseVector);
        }

        Bounds ImportedAnimatorBounds()
        {
            // Returns the union of all renderer bounds. With no renderers, it returns a 1-unit box
            // at the player's position.
            var renderers = _importedAnimatorPlayer.GetComponentsInChildren<Renderer>();
            var bounds = renderers.Length == 0 ? new Bounds(_importedAnimatorPlayer.transform.position, Vector3.one) :
                renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            return bounds;
        }

        void FrameImportedAnimator()
        {
            var bounds = ImportedAnimatorBounds();
            _animatorFocus = bounds.center;
            // Picks a distance that fits the bounds' radius inside a 19° half-angle with 20%
            // margin, clamped to 0.25–1000. For example, radius 1 gives 1 / tan 19° × 1.2 ≈ 3.48.
            _animatorDistance = Mathf.Clamp(bounds.extents.magnitude / Mathf.Tan(19f * Mathf.Deg2Rad) * 1.2f, .25f, 1000);
        }

        /// <summary>
        /// Resizes the controls to the current panel widths, so the controls must already be built.
        /// </summary>
        void LayoutImportedAnimator()
        {
            var source = _importedAnimatorSources.GetComponent<RectTransform>();
            SetPanelRect(source, 10, 8, _animatorRight.rect.width - 20, 30);
            SetPanelRect(_importedAnimatorTools, 10, 10, _animatorViewport.rect.width - 20, 68);
            _scaleImportedTools.Layout(new Rect(0, 0, _animatorViewport.rect.width - 20, 38));
            var help = _importedAnimatorTools.Find("Model editing guidance").GetComponent<TextMeshProUGUI>();
            SetPanelRect(help.rectTransform, 0, 38, _animatorViewport.rect.width - 20, 38);
            help.enableWordWrapping = true;
        }

        void RenderImportedAnimator()
        {
            // A destroyed player compares equal to null in Unity, which closes the mode instead of
            // rendering.
            if (_importedAnimatorPlayer == null)
            {
                CloseImportedAnimator(false);
                return;
            }
            PreparePoseSkinning(_importedAnimatorPlayer.gameObject);
            // In world preview, once the replay world is ready, world state is applied first and
            // the model is resampled on top without clearing pose history.
            if (_animatorWorld && _replayWorldReady)
            {
                ApplyReplayWorldFrame();
                ApplyWorldObjectTimeline();
                ApplyActorAttachments();
                SampleImportedAnimator(false);
            }
            RenderAnimatorViewport();
            DrawImportedAnimatorRig();
        }
    }
}
