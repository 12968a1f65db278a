/*
 * Builds and runs the editor for an imported model's animation sequence, which has two parts: a
 * scrolling inspector panel of clip controls and per-object timeline lanes whose clip blocks can
 * be moved, trimmed and overlapped. Inspector edits are passed as (clip, playback) lambdas to
 * EditImportedSequence. RefreshImportedSequenceEditor writes the current state back into the
 * controls with _importedSequenceSyncing set, so control callbacks ignore those writes.
 * _importedSequenceSelectionKey and _importedSequenceClipId hold the selected object and clip: the
 * clip dropdown, lane clicks and drag start set them, and the number fields and block colours read
 * them. A drag runs BeginImportedSequenceDrag (snapshot), then DragImportedSequence per move
 * (preview), then EndImportedSequenceDrag (commit or cancel), and UpdateImportedSequenceGesture
 * ends it on release or interruption.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using Comfort.Common;
using EFT;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
                private void BuildImportedSequenceEditor()
        {
            // The panel is a 512 by 308 window onto 574 units of controls, so the content scrolls
            // vertically inside a masked viewport, and one wheel step moves one row height.
            _importedSequencePanel = Top("Animation sequence", _importedAnimationArea, 0f, 40f, 512f, 308f);
            Image(_importedSequencePanel, EditorPanel, true);
            RectTransform viewport = StretchChild("Viewport", _importedSequencePanel, 0f, 0f, 0f, 0f);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform content = Top("Clip controls", viewport, 0f, 0f, 512f, 574f);
            // A top-left pivot at position zero pins the content's first row to the top of the
            // viewport when scrolling starts.
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            var scroll = _importedSequencePanel.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = content; scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false;
            scroll.scrollSensitivity = BoneCamRowHeight; scroll.movementType = ScrollRect.MovementType.Clamped;
            _importedSequenceChoice = VehicleDropdown(content, "Timeline clip", 8f, 0f, 326f, index =>
            {
                // The guard skips the callback while a refresh is setting the dropdown, so
                // rebuilding the choices never changes the selection.
                if (_importedSequenceSyncing) { return; }
                var selection = SPTVFXWorldEditorController.GetSelectedImportedAnimation();
                if (selection?.Playback.Sequence == null) { return; }
                var clips = ImportedAnimationSequenceData.Ordered(selection.Playback.Sequence);
                // With no clips, the list shows only the placeholder "No timeline clips" at index
                // 0, and this bound check stops that placeholder from indexing an empty array.
                if (index >= clips.Length) { return; }
                _importedSequenceSelectionKey = selection.Key;
                _importedSequenceClipId = clips[index].Id;
                UpdateWorldEditorInspector();
            });
            Button(content, "Add clip", 342f, 0f, 162f, BoneCamRowHeight, AddImportedSequenceClip);
            _importedSequenceSource = VehicleDropdown(content, "Source clip", 8f, WorkspaceHeaderHeight, 496f, index =>
            {
                EditImportedSequence((clip, playback) =>
                {
                    // Picking the source already in use returns early, so opening the list and
                    // choosing the same entry keeps the clip's trims and edits.
                    if (clip == null || clip.ClipIndex == index) { return; }
                    var selection = SPTVFXWorldEditorController.GetSelectedImportedAnimation();
                    clip.ClipIndex = index;
                    clip.SourceIn = 0f;
                    // Switching source resets the clip to the full length of the new source with
                    // no offset. It also drops Edits, because those edits belonged to the previous
                    // source.
                    clip.SourceOut = selection.ClipDurations[index];
                    clip.Offset = 0f;
                    clip.Edits = null;
                });
            });
            Button(content, "Open animator", 8f, 84f, 240f, BoneCamRowHeight, OpenImportedAnimator);
            Button(content, "Duplicate", 256f, 84f, 120f, BoneCamRowHeight, DuplicateImportedSequenceClip);
            Button(content, "Remove", 384f, 84f, 120f, BoneCamRowHeight, RemoveImportedSequenceClip);
            SequenceNumber(content, "Timeline start (s)", 124f, c => c.Start,
                (c, p, v) => { c.Start = v; });
            SequenceNumber(content, "Duration (s)", 160f, c => c.Duration,
                (c, p, v) => { c.Duration = v; });
            SequenceNumber(content, "Playback speed", 196f, c => c.Speed,
                (c, p, v) => { c.Speed = v; });
            // Changing either source bound resets Offset to zero, so an offset set for the old
            // range is not carried into the new one.
            SequenceNumber(content, "Source in (s)", 232f, c => c.SourceIn,
                (c, p, v) => { c.SourceIn = v; c.Offset = 0f; });
            SequenceNumber(content, "Source out (s)", 268f, c => c.SourceOut,
                (c, p, v) => { c.SourceOut = v; c.Offset = 0f; });
            SequenceNumber(content, "Source offset (s)", 304f, c => c.Offset,
                (c, p, v) => { c.Offset = v; });
            SequenceNumber(content, "Blend from previous (s)", WorkspaceTimelineHeight, c =>
            {
                var selection = SPTVFXWorldEditorController.GetSelectedImportedAnimation();
                // The previous clip is the latest-starting clip that begins before this one, and
                // the shown blend is how far it runs past this start. For example, a clip spanning
                // 0 to 4 followed by one starting at 3 reads 1.
                var before = selection?.Playback.Sequence?
                    .Where(x => x.Start < c.Start).OrderBy(x => x.Start).LastOrDefault();
                return before == null ? 0f : Mathf.Max(0f, before.End - c.Start);
            }, (c, p, v) =>
            {
                // Writing moves this clip's start rather than changing the previous clip. For
                // example, a blend of 1.5 after a clip ending at 4 sets Start to 2.5, and 0 makes
                // the two clips touch.
                var before = p.Sequence.Where(x => x.Start < c.Start).OrderBy(x => x.Start).LastOrDefault();
                if (before == null || v < 0f) { throw new InvalidOperationException("Choose a later clip and a nonnegative transition length."); }
                c.Start = before.End - v;
            });
            _importedSequenceTravel = Button(content, "Source travel", 8f, 382f, 240f, BoneCamRowHeight, () =>
            {
                EditImportedSequence((c, p) => { if (c != null) { c.InPlace = !c.InPlace; } });
            });
            _importedSequenceLoop = Button(content, "Loop", 256f, 382f, 248f, BoneCamRowHeight, () =>
            {
                EditImportedSequence((c, p) => { if (c != null) { c.Loop = !c.Loop; } });
            });
            _importedSequenceEnabled = Button(content, "Sequence on", 8f, 424f, 496f, BoneCamRowHeight, () =>
            {
                EditImportedSequence((c, p) => { p.Enabled = !p.Enabled; });
            });
            Text("Travel node label", content, "HORIZONTAL TRAVEL NODE", 9, FontStyle.Bold, Muted, 8f, 466f, 496f, WorkspaceInspectorInset);
            _importedSequenceMotionNode = VehicleDropdown(content, "Travel node", 8f, 488f, 496f, index =>
            {
                // Dropdown entry 0 is "Automatic" and is stored as -1, and entry n stands for node
                // n-1, the reverse of the +1 used when refreshing.
                EditImportedSequence((c, p) => { p.MotionNode = index - 1; });
            });
            var help = Text("Sequence help", content, "Overlap two blocks to blend. Drag either edge to trim. Double-click a block to edit its joints and shapes.", 11, FontStyle.Normal, Muted, 8f, 530f, 496f, 38f);
            help.enableWordWrapping = true;
            // The panel starts hidden and is shown only when an imported animation is selected.
            _importedSequencePanel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds one labelled number row, and each row keeps its own displayed text and focus-time
        /// selection in its closures. Its refresh lambda goes into _importedSequenceFields, and
        /// RefreshImportedSequenceEditor calls it with the current clip and playback.
        /// </summary>
        private void SequenceNumber(Transform parent, string name, float y,
                                    Func<ImportedAnimationPlacement, float> read, Action<ImportedAnimationPlacement, ImportedModelPlayback, float> write)
        {
            Text(name, parent, name, 11, FontStyle.Normal, TextColor, 8f,
                y, 256f, AnimatorRowHeight);
            var field = BuildInspectorNumberInput(parent, 278f,
                y, 226f);
            field.gameObject.name = name;
            string displayed = string.Empty;
            string selected = string.Empty;
            // On focus, the field records which object and clip are selected, so the typed value
            // can later be checked against the selection that was current when editing began.
            field.onSelect.AddListener(_ =>
            {
                selected = _importedSequenceSelectionKey + "|" + _importedSequenceClipId;
            });
            field.onEndEdit.AddListener(value =>
            {
                // If the text matches what refresh last wrote, nothing was typed, so no edit is
                // issued just because focus left the field.
                if (_importedSequenceSyncing || value == displayed) { return; }
                // The edit is rejected and the text reverted if the selection changed while the
                // field had focus, or if the value is not an invariant-culture number that passes
                // Finite. Without this, a value typed for one clip could land on another.
                if (selected != _importedSequenceSelectionKey + "|" + _importedSequenceClipId ||
                    !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ||
                    !ActorAnimationData.Finite(number))
                {
                    field.SetTextWithoutNotify(displayed);
                    return;
                }
                EditImportedSequence((clip, playback) =>
                {
                    // When no clip is selected the write is skipped, but the edit is still routed
                    // through EditImportedSequence.
                    if (clip != null) { write(clip, playback, number); }
                });
            });
            _importedSequenceFields.Add((clip, playback) =>
            {
                field.interactable = clip != null;
                // A focused field is left alone so that refreshes don't overwrite what the user is
                // typing.
                if (field.isFocused) { return; }
                displayed = clip == null ? string.Empty :
                    read(clip).ToString("0.#####", CultureInfo.InvariantCulture);
                field.SetTextWithoutNotify(displayed);
            });
        }

        private void RefreshImportedSequenceEditor(SPTVFXWorldEditorController.ImportedAnimationSelection selection)
        {
            // The flag stays set for the whole refresh, and the finally block clears it even if a
            // lookup throws, so control callbacks never stay blocked.
            _importedSequenceSyncing = true;
            try
            {
                var playback = selection.Playback;
                var sequence = ImportedAnimationSequenceData.Ordered(playback.Sequence);
                var clip = SelectedImportedSequenceClip(playback, selection.Key);
                SetVehicleChoices(_importedSequenceChoice,
                    sequence.Length == 0 ? new[] { "No timeline clips" } :
                    sequence.Select(c => selection.ClipNames[c.ClipIndex] + "  ·  " +
                                         c.Start.ToString("0.##") + "–" + c.End.ToString("0.##") + " s").ToArray(),
                    clip == null ? 0 : Array.IndexOf(sequence, clip));
                SetVehicleChoices(_importedSequenceSource, selection.ClipNames, clip != null ? clip.ClipIndex : 0);
                _importedSequenceSource.interactable = clip != null;
                foreach (var field in _importedSequenceFields) { field(clip, playback); }
                _importedSequenceTravel.GetComponentInChildren<TextMeshProUGUI>().text =
                    clip != null && clip.InPlace ? "Movement: In place" : "Movement: Source travel";
                _importedSequenceLoop.GetComponentInChildren<TextMeshProUGUI>().text =
                    clip != null && clip.Loop ? "Loop" : "Once";
                _importedSequenceEnabled.GetComponentInChildren<TextMeshProUGUI>().text =
                    playback.Enabled ? "Sequence on" : "Sequence off";
                // Node names come from the player on the selected visibility object. Without one,
                // only "Automatic" is offered, and the stored node index is still shown shifted by
                // one.
                var player = SPTVFXWorldEditorController.VisibilitySelection?
                    .GetComponent<SPTVFXImportedAnimationPlayer>();
                SetVehicleChoices(_importedSequenceMotionNode,
                    new[] { "Automatic" }.Concat(player == null ? Enumerable.Empty<string>() : player.Data.Nodes.Select((n, i) =>
                        i + " · " + n.Name)).ToArray(),
                    playback.MotionNode + 1);
            }
            finally { _importedSequenceSyncing = false; }
        }

        private void AppendImportedSequenceLanes(List<DemoTimelineTrack> tracks)
        {
            // Animation lanes appear only under the All, Objects and Selected filters, and under
            // Selected only the lane of the selected animation is added.
            if (_workspaceTrackFilter != "All" && _workspaceTrackFilter != "Objects" &&
                _workspaceTrackFilter != "Selected") { return; }
            foreach (var item in SPTVFXWorldEditorController.ImportedAnimationLanes())
            {
                if (_workspaceTrackFilter == "Selected" && item.Key != SPTVFXWorldEditorController.SelectedAnimationKey) { continue; }
                // Lane tracks are cached by object key, so each rebuild reuses the same
                // DemoTimelineTrack instance, and only its name and enabled state are refreshed.
                if (!_importedSequenceLanes.TryGetValue(item.Key, out var track))
                {
                    _importedSequenceLanes.Add(item.Key, track = new DemoTimelineTrack
                    { Kind = DemoTrackKind.WorldObject, ImportedAnimationLane = true, TargetKey = item.Key });
                }
                track.Name = item.Name + " · Animation";
                track.TargetName = track.Name;
                track.Enabled = item.Playback.Enabled;
                tracks.Add(track);
            }
        }

        private void RevealImportedSequenceLane(string key)
        {
            // Switching to the Objects filter makes sure the lane is listed, and the track offset
            // is scrolled to its row only if the row was found.
            _workspaceTrackFilter = "Objects";
            var rows = FilterWorkspaceTracks();
            var index = rows.FindIndex(t => t.ImportedAnimationLane && t.TargetKey == key);
            if (index >= 0) { _workspaceTrackOffset = index; }
            _workspaceTimelineDirty = true;
            RebuildTimeline();
        }

        private void SelectImportedSequenceLane(DemoTimelineTrack track, string clipId = null, bool open = false)
        {
            // Nothing changes unless the world editor accepts the lane's target as the animation
            // selection.
            if (track == null || !SPTVFXWorldEditorController.SelectAnimationTarget(track.TargetKey, null, track.TargetName, false)) { return; }
            // Any track or keyframe selection is cleared, so the lane's clip becomes the only
            // active selection.
            _selectedTrack = -1; _selectedKey = null; _selectedKeyTrack = null; ClearTimelineKeySelection();
            _importedSequenceSelectionKey = track.TargetKey;
            // A null clipId keeps the current clip, which lets callers select the lane without
            // changing the clip.
            if (clipId != null) { _importedSequenceClipId = clipId; }
            _worldEditorInspectorMotionTab = true;
            _importedAnimationObjectMotion = false;
            ShowContextInspector(_worldEditorInspector);
            UpdateWorldEditorInspector();
            _workspaceTimelineDirty = true;
            // Only a double-click passes open as true, and that opens the animator after the
            // inspector shows the clip.
            if (open) { OpenImportedAnimator(); }
        }

        private void RenderImportedSceneClips(WorkspaceTimelineRow row)
        {
            // Blocks are pooled per row and reused in order across renders. Used counts how many
            // are filled this time, and the rest are hidden at the end.
            if (!_importedSceneBlocks.TryGetValue(row, out var blocks)) { _importedSceneBlocks.Add(row, blocks = new List<ImportedSceneBlock>()); }
            var selection = row.Track?.ImportedAnimationLane == true ?
                SPTVFXWorldEditorController.GetImportedAnimation(row.Track.TargetKey, false) : null;
            int used = 0;
            var sequence = selection?.Playback.Sequence;
            if (sequence != null)
            {
                var ordered = ImportedAnimationSequenceData.Ordered(sequence);
                row.Count.text = ordered.Length + " clips";
                for (int i = 0; i < ordered.Length; i++)
                {
                    var clip = ordered[i];
                    float blockStart = TimeToX(clip.Start);
                    float blockEnd = TimeToX(clip.End);
                    // Clips wholly left or right of the visible area get no block and do not use a
                    // pooled one.
                    if (blockEnd < 0f || blockStart > _timelineContentWidth) { continue; }
                    if (used >= blocks.Count)
                    {
                        var block = new ImportedSceneBlock();
                        block.Button = Button(row.Lane, "Model animation", 0f, 3f, 100f,
                            BoneCamRowHeight, () => { });
                        // The transition stripe is placed first among the button's children, so it
                        // draws behind the label.
                        block.Blend = Top("Transition", block.Button.transform, 0f, 0f, 1f, BoneCamRowHeight);
                        Image(block.Blend, new Color(0.25f, 0.68f, 0.65f, 0.25f), false);
                        block.Blend.SetAsFirstSibling();
                        // Two thin trim-handle marks are added, one pinned to the left edge and
                        // one to the right.
                        foreach (var m in new[] { true, false })
                        {
                            var handle = Top("Trim handle", block.Button.transform, 0f, 4f,
                                3f, 22f);
                            Image(handle, new Color(0.6f, 0.9f, 0.88f, 0.6f), false);
                            var p = new Vector2(m ? 0f : 1f, 1f);
                            handle.anchorMax = p;
                            handle.anchorMin = p;
                            handle.anchoredPosition = new Vector2(m ? 2f : -2f, -15f);
                        }
                        var pointer = block.Button.gameObject.AddComponent<ImportedClipPointer>();
                        // Pressing clears the drag flag so that a later click can tell a plain
                        // click from the end of a drag.
                        pointer.Press = e => { block.Dragged = false; };
                        pointer.Click = e =>
                        {
                            // A click that ends a drag is ignored, so releasing a moved block
                            // doesn't select it again or open it.
                            if (block.Dragged) { block.Dragged = false; return; }
                            // The handlers read block.Id when they run, so a reused block acts on
                            // whatever clip it shows at that moment, not the clip it was created
                            // for.
                            SelectImportedSequenceLane(row.Track, block.Id, e.clickCount >= 2);
                        };
                        pointer.Begin = e =>
                        {
                            block.Dragged = true;
                            SelectImportedSequenceLane(row.Track, block.Id);
                            BeginImportedSequenceDrag(block, e);
                        };
                        pointer.Drag = DragImportedSequence;
                        pointer.End = e => EndImportedSequenceDrag(false);
                        AnimatorHint(block.Button.gameObject,
                            "Drag to move; drag an edge to trim. Overlap two clips to blend. " +
                                     "Double-click to open this clip in the animator.");
                        blocks.Add(block);
                    }
                    var item = blocks[used++];
                    item.Key = selection.Key; item.Id = clip.Id;
                    item.Button.gameObject.SetActive(true);
                    // Blocks are raised in clip order, so later clips draw over earlier ones where
                    // they overlap.
                    item.Button.transform.SetAsLastSibling();
                    // The block is clipped to the visible area and is at least 5 wide. For
                    // example, a clip spanning x from -20 to 80 is drawn at 0 with width 80.
                    float left = Mathf.Max(0f, blockStart);
                    float width = Mathf.Max(5f,
                        Mathf.Min(_timelineContentWidth, blockEnd) - left);
                    SetPanelRect(item.Button.GetComponent<RectTransform>(), left,
                        3f, width, BoneCamRowHeight);
                    var label = item.Button.GetComponentInChildren<TextMeshProUGUI>();
                    // The name of the edited clip takes precedence over the source clip's name.
                    label.text = clip.Edits?.Clip.Name ?? selection.ClipNames[clip.ClipIndex];
                    label.enableWordWrapping = false; label.overflowMode = TextOverflowModes.Ellipsis;
                    SetPanelRect(label.rectTransform, 8f, 0f,
                        Mathf.Max(0f, width - 16f), BoneCamRowHeight);
                    item.Button.GetComponent<Image>().color =
                        selection.Key == _importedSequenceSelectionKey && clip.Id == _importedSequenceClipId ?
                        new Color(0.13f, 0.33f, 0.32f) : new Color(0.08f, 0.19f, 0.21f);
                    // The stripe covers the part of this block that the previous clip in order
                    // still spans. For example, a previous end at x 120 with this block at 100 and
                    // width 60 gives a 20-wide stripe.
                    float overlap = i > 0 ? Mathf.Clamp(TimeToX(ordered[i - 1].End) - left, 0f, width) : 0f;
                    item.Blend.gameObject.SetActive(overlap > 0f);
                    SetPanelRect(item.Blend, 0f, 0f, overlap, BoneCamRowHeight);
                }
            }
            // Hidden blocks have Key and Id cleared, so they can't match the selection in the
            // raise-to-top check below.
            for (int i = used; i < blocks.Count; i++) { blocks[i].Button.gameObject.SetActive(false); blocks[i].Key = blocks[i].Id = null; }
            // The selected clip's block is raised last, so it draws above every overlapping block.
            blocks.FirstOrDefault(b => b.Button.gameObject.activeSelf &&
                b.Key == _importedSequenceSelectionKey && b.Id == _importedSequenceClipId)?.Button.transform.SetAsLastSibling();
        }

        private void BeginImportedSequenceDrag(ImportedSceneBlock block, PointerEventData pointer)
        {
            // Any drag still in progress is cancelled first, so two snapshots never exist at once.
            EndImportedSequenceDrag(true);
            var selection = SPTVFXWorldEditorController.GetImportedAnimation(block.Key, true);
            var clip = selection?.Playback.Sequence?.FirstOrDefault(c => c.Id == block.Id);
            if (clip == null) { return; }
            _importedSequenceDragBefore = selection.Playback; _importedSequenceDragKey = block.Key;
            _importedSequenceDragId = block.Id; _importedSequencePointer = pointer;
            _importedSequenceDragMouse = pointer.pressPosition.x;
            // The press position, scroll time, visible duration and project duration are captured
            // here. Every later move is measured from these and not from the previous move.
            _importedSequenceDragScroll = _timelineScrollTime; _importedSequenceDragView = VisibleTimelineDuration;
            _importedSequenceDragDuration = _project.Duration;
            var rect = block.Button.GetComponent<RectTransform>();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect,
                pointer.pressPosition, pointer.pressEventCamera, out var local);
            // A press within 8 of the left edge trims the start (-1), within 8 of the right edge
            // trims the end (+1), and elsewhere moves the clip (0). An edge counts only when the
            // clip's true edge is on screen, because a clipped block's drawn edge is not the
            // clip's edge.
            _importedSequenceDragMode = local.x - rect.rect.xMin < 8f &&
                TimeToX(clip.Start) >= 0f ? -1 : rect.rect.xMax - local.x < 8f &&
                TimeToX(clip.End) <= _timelineContentWidth ? 1 : 0;
            _importedSequenceSelectionKey = block.Key; _importedSequenceClipId = block.Id;
            PausePlayback();
        }

        private void DragImportedSequence(PointerEventData pointer)
        {
            if (_importedSequenceDragBefore == null) { return; }
            _importedSequencePointer = pointer;
            // The pointer's pixel movement is converted to seconds of visible time. For example,
            // 100 pixels at scale factor 2 over a content width of 500 with 10 seconds visible
            // gives 1 second. Any scroll since the press is added so the clip stays under the
            // pointer.
            float delta = (pointer.position.x - _importedSequenceDragMouse) / _canvas.scaleFactor /
                _timelineContentWidth * (_importedSequenceDragView) + _timelineScrollTime - _importedSequenceDragScroll;
            // The delta is snapped to steps of 1/BoneCamRowHeight seconds.
            delta = Mathf.Round(delta * BoneCamRowHeight) / BoneCamRowHeight;
            // Each move rebuilds from the snapshot taken at drag start, so rounding never
            // accumulates and dragging back returns the clip exactly.
            var next = ImportedModelPlaybackData.Clone(_importedSequenceDragBefore);
            var clip = next.Sequence.First(c => c.Id == _importedSequenceDragId);
            if (_importedSequenceDragMode < 0)
            {
                // A start trim stops the minimum clip length before the end, and the end trim and
                // move keep the clip within 0 to 86400 on the timeline.
                ImportedAnimationSequenceData.TrimStart(clip, Mathf.Clamp(clip.Start + delta, 0f,
                    clip.End - 0.008333334f));
            }
            else if (_importedSequenceDragMode > 0)
            {
                clip.Duration = Mathf.Clamp(clip.Duration + delta,
                    0.008333334f, 86400f - clip.Start);
            }
            else { clip.Start = Mathf.Clamp(clip.Start + delta, 0f, 86400f - clip.Duration); }
            // If the proposed sequence fails validation, the move is dropped and the last valid
            // preview stays on screen.
            try { ImportedModelPlaybackData.Validate(next, true); }
            catch (InvalidDataException) { return; }
            // Previews are set with false. Only EndImportedSequenceDrag sets with true, once per
            // gesture.
            SPTVFXWorldEditorController.SetImportedAnimation(_importedSequenceDragKey, next, false);
            // The zoom keeps the visible duration captured at drag start, clamped to 1–512. For
            // example, a 60-second project with a 15-second view gives zoom 4.
            _timelineZoom = Mathf.Clamp(_project.Duration / _importedSequenceDragView, 1f, 512f);
            RenderWorkspaceTimeline();
        }

        private void EndImportedSequenceDrag(bool cancel)
        {
            if (_importedSequenceDragBefore == null) { return; }
            var before = _importedSequenceDragBefore;
            var key = _importedSequenceDragKey;
            // The dragged result is read before the snapshot is cleared, because the next line
            // makes later drag events return early.
            var changed = SPTVFXWorldEditorController.GetImportedAnimation(key, true)?.Playback;
            _importedSequenceDragBefore = null; _importedSequencePointer = null;
            // The pre-drag playback is restored with false first, and then, unless the drag was
            // cancelled, the dragged result is set once with true.
            SPTVFXWorldEditorController.SetImportedAnimation(key, before, false);
            if (!cancel && changed != null) { SPTVFXWorldEditorController.SetImportedAnimation(key, changed, true); }
            // The project is only lengthened, never shortened: its duration becomes the larger of
            // its length at drag start and the latest clip end in any lane.
            float duration = SPTVFXWorldEditorController.ImportedAnimationLanes()
                .Where(s => s.Playback.Sequence != null)
                .SelectMany(s => s.Playback.Sequence).Select(c => c.End).DefaultIfEmpty(0f).Max();
            _project.Duration = Mathf.Max(_importedSequenceDragDuration, duration);
            _timelineZoom = Mathf.Clamp(_project.Duration / _importedSequenceDragView, 1f, 512f);
            // Scroll is clamped into the new length, so a shortened timeline is not left scrolled
            // past its end.
            _timelineScrollTime = Mathf.Clamp(_timelineScrollTime, 0f,
                Mathf.Max(0f, _project.Duration - VisibleTimelineDuration));
            _workspaceTimelineDirty = true;
            UpdateWorldEditorInspector();
        }

        /// <summary>
        /// Returns true while a clip drag is active, which tells the caller that this gesture owns
        /// the mouse for the frame.
        /// </summary>
        private bool UpdateImportedSequenceGesture()
        {
            if (_importedSequencePointer == null) { return false; }
            // Losing focus, closing the workspace, opening a confirmation or pressing Escape
            // cancels the drag, while releasing the mouse commits it.
            if (!Application.isFocused || !IsOpen || WorkspaceConfirmationOpen || Input.GetKeyDown(KeyCode.Escape))
            { EndImportedSequenceDrag(true); }
            else if (!Input.GetMouseButton(0)) { EndImportedSequenceDrag(false); }
            else
            {
                // The pointer position is refreshed from Input every frame, so the edge step works
                // even when no drag event arrives. It uses unscaled time, so the game's time scale
                // does not affect it.
                _importedSequencePointer.position = Input.mousePosition;
                StepImportedSequenceEdge(Time.unscaledDeltaTime);
            }
            return true;
        }
}
}
