/*
 * Runs the actor animation editor: it samples a clip at the current frame into a pose draft,
 * records hand edits as per-channel overrides, keys those overrides, keeps snapshot-based undo and
 * redo, saves clips to the library or places them on an actor, loads clips (retargeting humanoid
 * motion when needed), and drives per-frame input and playback. Edits follow a fixed order:
 * BeginAnimatorEdit stores a JSON snapshot of the clip, changes are written as keys, and
 * EndAnimatorEdit compares against that snapshot to decide whether an undo entry is pushed. While
 * overrides are pending, seeking and playback are refused so that sampling cannot overwrite the
 * unkeyed pose. _animatorClip, _animatorFrame, _animatorOverrides and _animatorEditBefore are
 * shared by almost every method here. When ImportedAnimatorOpen is set, most entry points hand off
 * to the imported-animator counterparts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EFT;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Returns true when a confirmation dialog was opened, so the caller must stop; the discard
        /// callback runs later only if the user confirms. Returns false when there is nothing to
        /// lose: the clip is not dirty, no overrides are pending, and the name field still matches
        /// the clip name.
        /// </summary>
        bool ConfirmDiscardAnimatorChanges(Action discard)
        {
            EndPoseManipulation();
            EndAnimatorCurveDrag();
            // Renaming alone is enough to prompt: if the name field reads "Walk 2" while the clip
            // is still named "Walk", the dialog opens even though no keys changed.
            if (!_animatorDirty && _animatorOverrides.Count == 0 &&
                _animatorName.text == _animatorClip.Name) return false;
            // Playback is stopped while the dialog is open.
            _animatorPlaying = false;
            ConfirmWorkspaceAction(
                "Unsaved animation", "Discard unsaved changes?", "Discard", discard);
            return true;
        }

        /// <summary>
        /// Returns false only when closing was deferred to a confirmation dialog; that dialog calls
        /// back with confirmDiscard false so the second pass skips the prompt. Returns true when
        /// the animator was already closed.
        /// </summary>
        bool CloseActorAnimator(bool confirmDiscard = true)
        {
            if (ImportedAnimatorOpen) return CloseImportedAnimator(confirmDiscard);
            if (!_animatorOpen) return true;
            if (confirmDiscard && ConfirmDiscardAnimatorChanges(
                () => CloseActorAnimator(false))) return false;
            CloseMotionImporter();
            _animatorEdgePointer = null;
            _animatorEdgeScrub = false;
            _animatorBoxSelecting = false; _animatorDragFrames.Clear();
            CloseWorkspaceConfirmation();
            EndPoseManipulation();
            EndAnimatorCurveDrag();
            _animatorPropSliderEditing = false;
            _animatorOpen = false;
            _animatorPlaying = false;
            // The equipment entry stored under "original" is used to put back the actor's parts
            // that the animator may have swapped.
            if (AnimatorVisual != null &&
                AnimatorVisual.AnimatorEquipment.TryGetValue("original",
                    out var current)) RestoreAnimatorParts(current);
            ReleaseAnimatorPoseTextures();
            ReleaseAnimatorClipPreviews();
            EndAnimatorPreview();
            PruneAnimatorEquipment();
            _animatorWindow.gameObject.SetActive(false);
            // The pose helper root is moved back under the canvas, stretched to fill it, placed
            // first among its siblings and hidden, which undoes the layout it had inside the
            // animator window.
            _poseHelperRoot.SetParent(_canvasObject.transform, false);
            _poseHelperRoot.anchorMin = Vector2.zero;
            _poseHelperRoot.anchorMax = Vector2.one;
            _poseHelperRoot.offsetMin = _poseHelperRoot.offsetMax = Vector2.zero;
            _poseHelperRoot.SetAsFirstSibling();
            _poseHelperRoot.gameObject.SetActive(false);
            // Backgrounds hidden while the animator was open are shown again; destroyed objects
            // compare equal to null in Unity and are skipped.
            foreach (var background in _animatorCovered)
                if (background != null) background.SetActive(true);
            _animatorCovered.Clear();
            // Restores the pose-editor state saved when the animator opened, and returns the
            // playhead to the scene time it had then.
            _poseDraft = _animatorOldDraft;
            _poseDirty = _animatorOldDirty;
            _poseEditBase = _animatorOldBase;
            _poseDraftTime = _animatorOldDraftTime;
            _poseBonePath = _animatorOldBone;
            _poseBonesTab = _animatorOldBones;
            _playhead = _animatorSceneTime;
            _playing = _animatorOldPlaying;
            // Pending overrides and any open edit snapshot are dropped without being committed, so
            // they never reach the undo history.
            _animatorOverrides.Clear();
            _animatorEditBefore = null;
            // The replay world is re-applied only when a project exists and the replay world is
            // ready.
            if (_project != null && _replayWorldReady)
            {
                ApplyReplayWorldFrame();
                RefreshAll(null);
            }
            return true;
        }

        /// <summary>
        /// Builds a new evaluation from the clip, the origin and the rest pose, then samples it at
        /// frame / fps seconds; for example, frame 45 of a 30 fps clip samples at 1.5 s. Playback
        /// in UpdateActorAnimator reuses this evaluation without rebuilding it, so it must run
        /// after any clip change.
        /// </summary>
        void SampleActorAnimator()
        {
            if (ImportedAnimatorOpen) { SampleImportedAnimator(true); return; }
            // Preview history is invalidated even when the method returns early on the next line.
            InvalidatePosePreviewHistory();
            if (_animatorClip == null || AnimatorVisual == null) return;
            // Pending hold contacts are kept only while overrides still need them for a commit.
            if (_animatorOverrides.Count == 0) _animatorPendingHoldContacts = null;
            _animatorEvaluation = new ActorAnimationEvaluation(
                _animatorClip, _animatorOrigin, AnimatorVisual.AnimatorRest);
            _animatorEvaluation.Sample(_animatorFrame / _animatorClip.Fps);
            _poseDraft = _animatorEvaluation.Pose;
            _animatorWeaponDraft = _animatorEvaluation.Weapon;
            // The draft now matches the clip exactly, so it is not marked dirty.
            _poseDirty = false;
            SyncAnimatorPoseSelection();
            SyncPoseEuler();
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Refuses to move while overrides exist, because resampling would replace the draft and
        /// lose the unkeyed pose.
        /// </summary>
        void SeekActorAnimator(float frame)
        {
            if (_animatorOverrides.Count > 0)
            {
                _animatorStatus.text = "Key or revert the pose first";
                return;
            }
            EndPoseManipulation();
            _animatorPlaying = false;
            // Rounds and then clamps: 12.6 becomes 13, -3 becomes 0, and anything past Frames
            // becomes Frames.
            _animatorFrame = Mathf.Clamp(
                Mathf.Round(frame), 0f, _animatorClip.Frames);
            RevealAnimatorFrame();
            SampleActorAnimator();
            UpdateAnimatorPlayhead();
        }

        /// <summary>
        /// Only the first call stores a snapshot; nested calls keep the earliest one, so a
        /// multi-step edit becomes a single undo entry.
        /// </summary>
        void BeginAnimatorEdit()
        {
            _animatorPlaying = false;
            if (_animatorEditBefore == null)
                _animatorEditBefore = JsonConvert.SerializeObject(_animatorClip);
        }

        /// <summary>
        /// Does nothing without an open snapshot. The version bump runs before serialization, so a
        /// version change alone is enough to count as an edit.
        /// </summary>
        void EndAnimatorEdit()
        {
            if (_animatorEditBefore == null) return;
            // Any key with Mount 2 sets Version to exactly 3. Otherwise, precision data raises
            // Version to at least 2 but never lowers a higher value.
            if (_animatorClip.Channels.Any(channel =>
                channel.Keys.Any(key => key.Mount == 2)))
                _animatorClip.Version = 3;
            else if (ActorAnimationPrecision.HasPrecisionData(_animatorClip))
                _animatorClip.Version = Math.Max(2, _animatorClip.Version);
            string after = JsonConvert.SerializeObject(_animatorClip);
            // An unchanged clip pushes no undo entry. A real change pushes the old snapshot, drops
            // the oldest entry once the count passes MaximumTimelineHistoryStates, clears redo and
            // marks the clip dirty.
            if (after != _animatorEditBefore)
            {
                _animatorUndo.Add(_animatorEditBefore);
                if (_animatorUndo.Count > MaximumTimelineHistoryStates)
                    _animatorUndo.RemoveAt(0);
                _animatorRedo.Clear();
                _animatorDirty = true;
            }
            _animatorEditBefore = null;
            // The motion and timeline views are flagged for refresh even when the clip did not
            // change.
            _animatorMotionDirty = true;
            _animatorTimelineDirty = true;
            RefreshAnimatorDestinations();
            RefreshAnimatorEditControls();
        }

        /// <summary>Converts the visible body pose back into its
        /// unchanged parent-local channel coordinates.</summary>
        ActorAnimationKey AnimatorBodyValue(ActorAnimationChannel channel)
        {
            // The imported animator has no body draft to read, so the channel's own value at the
            // current, unrounded frame is returned.
            if (ImportedAnimatorOpen)
            {
                var sampled = new ActorAnimationKey();
                ActorAnimationData.Sample(channel, _animatorFrame, sampled);
                return sampled;
            }
            // Keys are stored on whole frames, so the frame is rounded.
            var key = new ActorAnimationKey
                { Frame = Mathf.RoundToInt(_animatorFrame) };
            // For example, a draft scale of 1.5 on an origin of scale 0.75 stores a multiplier of
            // 2. An origin scale of zero is clamped to 0.0001 so the division cannot fail.
            if (channel.Id == "@root")
            {
                // Root channels store parent-local motion and scale
                // multipliers; they do not inherit the actor's exact
                // live placement scale.
                key.Position = Quaternion.Inverse(_animatorOrigin.Rotation) *
                    (_poseDraft.Position - _animatorOrigin.Position);
                key.Rotation = Quaternion.Inverse(_animatorOrigin.Rotation) *
                    _poseDraft.Rotation;
                key.Scale = Vector3.one *
                    (_poseDraft.Scale / Mathf.Max(0.0001f,
                        _animatorOrigin.Scale));
                return key;
            }
            // Returns null when the draft has no bone whose path maps to this channel id; every
            // caller skips null values.
            var draft = System.Linq.Enumerable.FirstOrDefault(
                _poseDraft.Bones, bone =>
                    ActorAnimationData.BoneId(bone.Path) == channel.Id);
            if (draft == null) return null;
            // When the visual has no rest entry for the path, the draft bone serves as its own
            // reference. The delta is then zero, so the key takes the channel's rest rotation and
            // position.
            var reference = AnimatorVisual.AnimatorRest.TryGetValue(
                draft.Path, out var rest) ? rest : draft;
            // The rotation change from the visual's rest pose is applied on top of the channel's
            // rest rotation, so a clip recorded on a different rest pose still gets a correct
            // relative rotation.
            key.Rotation = channel.Rest.Rotation *
                Quaternion.Inverse(reference.Rotation) * draft.Rotation;
            // The position offset is scaled by the ratio of rest bone lengths. If the source rest
            // length is 0.3, the channel rest length is 0.45 and the draft moved 0.02, the key
            // moves 0.03. Source lengths of 0.001 or less skip the scaling.
            float sourceLength = PoseLimbMath.Length(reference.Position);
            float restLength = PoseLimbMath.Length(channel.Rest.Position);
            key.Position = channel.Rest.Position +
                (draft.Position - reference.Position) *
                (sourceLength > 0.001f ? restLength / sourceLength : 1f);
            // Scale is copied as is, without conversion.
            key.Scale = draft.Scale;
            return key;
        }

        /// <summary>
        /// Compares each root and bone channel's body value with the clip's value at the same
        /// frame. Differences are stored as overrides and matches are removed, so moving a bone
        /// back by hand clears its override. With auto-key on, the overrides are committed at once.
        /// </summary>
        void AnimatorPoseChanged()
        {
            InvalidatePosePreviewHistory();
            var sampled = new ActorAnimationKey();
            foreach (var channel in _animatorClip.Channels)
            {
                // Only the root and bone channels follow the body draft.
                if (channel.Id.StartsWith("@", StringComparison.Ordinal) &&
                    channel.Id != "@root")
                    continue;
                var value = AnimatorBodyValue(channel);
                if (value == null) continue;
                // A single key instance is reused: Sample fills it for each channel before the
                // comparison.
                ActorAnimationData.Sample(channel, _animatorFrame, sampled);
                if (!ActorAnimationData.SameTransform(value, sampled))
                    _animatorOverrides[channel.Id] = value;
                else _animatorOverrides.Remove(channel.Id);
            }
            if (_animatorAutoKey) CommitAnimatorOverrides();
            _poseDirty = false;
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Opens its own edit bracket only when none is open, so inside KeyAnimatorSelection or
        /// SaveActorAnimation the new keys join the caller's undo entry. Pending hold contacts are
        /// written first.
        /// </summary>
        void CommitAnimatorOverrides()
        {
            bool ownEdit = _animatorEditBefore == null;
            if (ownEdit) BeginAnimatorEdit();
            if (_animatorPendingHoldContacts != null)
            {
                _animatorClip.Contacts = _animatorPendingHoldContacts;
                _animatorPendingHoldContacts = null;
            }
            foreach (var pair in _animatorOverrides)
            {
                // An override whose channel no longer exists in the clip is dropped silently.
                var channel = System.Linq.Enumerable.FirstOrDefault(
                    _animatorClip.Channels, c => c.Id == pair.Key);
                if (channel == null) continue;
                // The key frame is taken at commit time, not when the override was recorded.
                pair.Value.Frame = Mathf.RoundToInt(_animatorFrame);
                StoreAnimatorKey(channel, pair.Value);
            }
            // Clearing the overrides unblocks seeking and playback.
            _animatorOverrides.Clear();
            _animatorMotionDirty = true;
            if (ownEdit) EndAnimatorEdit();
            _animatorTimelineDirty = true;
        }

        /// <summary>
        /// With all set (Shift held in UpdateActorAnimator), every channel is keyed; otherwise only
        /// the selected one. Overrides are committed inside the same edit, so one undo step covers
        /// both.
        /// </summary>
        void KeyAnimatorSelection(bool all)
        {
            BeginAnimatorEdit();
            CommitAnimatorOverrides();
            foreach (var channel in _animatorClip.Channels)
            {
                if (!all && channel.Id != _animatorSelected) continue;
                ActorAnimationKey value;
                if (channel.Id == "@weapon")
                    value = _animatorWeaponDraft.Copy();
                else if (channel.Id.StartsWith("@part/", StringComparison.Ordinal))
                {
                    // Part channels get a key holding their current interpolated value, which pins
                    // that value at this frame.
                    value = new ActorAnimationKey();
                    ActorAnimationData.Sample(channel, _animatorFrame, value);
                }
                else value = AnimatorBodyValue(channel);
                if (value == null) continue;
                value.Frame = Mathf.RoundToInt(_animatorFrame);
                StoreAnimatorKey(channel, value);
            }
            EndAnimatorEdit();
            _animatorTimelineDirty = true;
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Drops the overrides and pending contacts, closes any open edit (which still pushes undo
        /// if the clip had already changed), and resamples so the draft matches the clip again.
        /// </summary>
        void RevertAnimatorPose()
        {
            _animatorOverrides.Clear();
            _animatorPendingHoldContacts = null;
            EndAnimatorEdit();
            SampleActorAnimator();
        }

        /// <summary>
        /// While overrides are pending, undo first discards them and leaves the history untouched.
        /// Otherwise the current clip is serialized onto the opposite stack and the newest snapshot
        /// is restored.
        /// </summary>
        void UndoActorAnimator(bool redo)
        {
            EndAnimatorCurveDrag();
            if (_animatorOverrides.Count > 0)
            {
                RevertAnimatorPose();
                return;
            }
            EndPoseManipulation();
            var source = redo ? _animatorRedo : _animatorUndo;
            var destination = redo ? _animatorUndo : _animatorRedo;
            if (source.Count == 0) return;
            destination.Add(JsonConvert.SerializeObject(_animatorClip));
            _animatorClip = JsonConvert.DeserializeObject<ActorAnimationClip>(
                source[source.Count - 1]);
            source.RemoveAt(source.Count - 1);
            // Selected keys referred to the replaced clip object, so they are cleared.
            _animatorSelectedKeys.Clear();
            // The clip is marked dirty even if the restored snapshot equals the saved one.
            _animatorDirty = true;
            // Keeps the frame inside a restored clip that may be shorter.
            _animatorFrame = Mathf.Min(_animatorFrame, _animatorClip.Frames);
            _animatorTimelineDirty = true;
            _animatorMotionDirty = true;
            RefreshAnimatorDestinations();
            RefreshAnimatorMotionControls();
            RebuildAnimatorHierarchy();
            SampleActorAnimator();
        }

        /// <summary>
        /// With place false, the clip is saved to the library and the animator stays open. With
        /// place true, the clip is placed on the actor's timeline and the animator closes.
        /// Exceptions end up in the status text.
        /// </summary>
        void SaveActorAnimation(bool place)
        {
            if (ImportedAnimatorOpen)
            {
                SaveImportedAnimator(place);
                return;
            }
            if (_animatorBusy) return;
            EndAnimatorCurveDrag();
            try
            {
                // Overrides are committed and the edit closed first, so the saved clip contains
                // every pending change.
                CommitAnimatorOverrides();
                EndAnimatorEdit();
                // A blank name is saved as "Animation"; other names are trimmed.
                _animatorClip.Name = string.IsNullOrWhiteSpace(_animatorName.text)
                    ? "Animation" : _animatorName.text.Trim();
                _animatorName.SetTextWithoutNotify(_animatorClip.Name);
                if (!place)
                {
                    ActorAnimationLibrary.Save(AnimatorLibraryDirectory,
                        _animatorClip);
                    // A failed preview does not fail the save; it only changes the status message.
                    bool preview = SaveAnimatorClipPreview();
                    _animatorDirty = false;
                    _animatorLibrarySnapshot = JsonConvert.SerializeObject(_animatorClip);
                    RefreshAnimatorDestinations();
                    RefreshAnimatorLibrary();
                    _animatorStatus.text = preview
                        ? "Saved to library" : "Saved to library · preview unavailable";
                    _animatorStatus.color = Muted;
                    return;
                }
                var actor = FindPoseActor(_poseActorId);
                if (actor == null) return;
                // Editing an already placed clip reuses a copy of its placement; otherwise a new
                // placement starts at the scene time. candidate and placement refer to the same
                // object.
                var placement = _animatorPlacement?.Copy() ??
                    new ActorAnimationPlacement { Start = _animatorSceneTime };
                var candidate = placement;
                candidate.Clip = _animatorClip.Copy();
                // A new placement that joins an existing clip matches the root and blends in over
                // 0.2.
                if (_animatorPlacement == null &&
                    actor.AnimationClips.Any(existing =>
                        ActorAnimationSequence.Joined(existing, candidate)))
                {
                    candidate.MatchRoot = true;
                    candidate.BlendIn = 0.2f;
                }
                // An overlapping clip is rejected before anything is changed.
                if (!ActorAnimationData.CanPlace(actor.AnimationClips, candidate))
                {
                    _animatorStatus.text = "Clip overlaps another animation";
                    return;
                }
                // The timeline undo state is pushed before the actor's clips are modified.
                PushTimelineUndoState(
                    "Place Animation \"" + candidate.Clip.Name + "\"", true);
                // Removing by id first makes placing an existing clip replace it rather than add a
                // duplicate.
                actor.AnimationClips.RemoveAll(p => p.Id == candidate.Id);
                actor.AnimationClips.Add(candidate);
                actor.AnimationClips.Sort((a, b) => a.Start.CompareTo(b.Start));
                // The actor gets an ActorPose track if it has none.
                if (ActorPoseTrack(actor.Id) == null)
                    _project.Tracks.Add(new DemoTimelineTrack
                    {
                        Kind = DemoTrackKind.ActorPose, TargetKey = actor.Id,
                        TargetName = actor.Name, Name = actor.Name, Enabled = true
                    });
                // The project only ever grows to fit the clip's end, never shrinks.
                _project.Duration = Mathf.Max(_project.Duration, candidate.End);
                MarkProjectEdited();
                // With the old draft cleared and dirty reset, the close below finds no overrides,
                // a matching name and a clean clip, so it closes without prompting.
                _animatorOldDraft = null;
                _animatorOldDirty = false;
                _animatorOldBase = false;
                _animatorDirty = false;
                CloseActorAnimator(true);
                _workspaceTimelineDirty = true;
                RebuildTimeline();
            }
            catch (Exception ex)
            {
                _animatorStatus.text = ex.Message;
            }
        }

        void NewActorAnimation()
        { NewActorAnimation(false); }

        /// <summary>
        /// discard is true only when re-entered from the confirmation callback, which skips the
        /// prompt. A new clip resets the view to its full length and clears both history stacks.
        /// </summary>
        void NewActorAnimation(bool discard)
        {
            if (ImportedAnimatorOpen) return;
            if (_animatorBusy || !discard && ConfirmDiscardAnimatorChanges(
                () => NewActorAnimation(true))) return;
            try
            {
                _animatorOverrides.Clear();
                _animatorEditBefore = null;
                _animatorClip = CreateActorAnimationClip(AnimatorVisual);
                _animatorPlacement = null;
                _animatorFrame = 0f;
                _animatorDirty = false;
                _animatorSelectedKeys.Clear();
                _animatorViewStart = 0f;
                _animatorViewFrames = _animatorClip.Frames;
                _animatorUndo.Clear();
                _animatorRedo.Clear();
                RefreshAnimatorDestinations(true);
                ResetAnimatorPreviewRange();
                RebuildAnimatorHierarchy();
                SampleActorAnimator();
            }
            catch (Exception ex)
            {
                _animatorStatus.text = ex.Message;
            }
        }

        /// <summary>
        /// A humanoid clip that cannot be mapped opens the mapping window, which calls back with
        /// discard true. The finally block clears the busy flag even after the early returns inside
        /// the try block.
        /// </summary>
        async void LoadActorAnimation(string path, bool discard = false)
        {
            if (ImportedAnimatorOpen)
            {
                LoadImportedAnimatorLibrary(path, discard);
                return;
            }
            if (_animatorBusy || !discard && ConfirmDiscardAnimatorChanges(
                () => LoadActorAnimation(path, true))) return;
            try
            {
                var source = ActorAnimationLibrary.Read(path);
                // A clip whose skeleton is incompatible with the actor's appearance is refused
                // before any state changes.
                if (!ActorAnimationData.Compatible(source,
                        FindPoseActor(_poseActorId)?.Appearance))
                {
                    _animatorStatus.text = "This animation uses a different skeleton";
                    return;
                }
                if (source.Rig == "humanoid-motion-v1")
                {
                    var detection = HumanoidRetargeter.DetectTarget(
                        AnimatorVisual.AnimatorRest);
                    if (!detection.Ready)
                    {
                        ShowHumanoidMapping(detection,
                            () => LoadActorAnimation(path, true));
                        return;
                    }
                    source = HumanoidRetargeter.ToTarget(source,
                        AnimatorVisual.AnimatorRest,
                        ActorAnimationData.RigFor(
                            FindPoseActor(_poseActorId)?.Appearance));
                    // The retargeted clip gets a fresh id, which also names its preview file. A
                    // weapon channel with one key captured from the actor is added.
                    source.Id = Guid.NewGuid().ToString("N");
                    source.Channels.Add(new ActorAnimationChannel
                    {
                        Id = "@weapon", Path = "Weapon",
                        Keys = new List<ActorAnimationKey>
                            { CaptureRetargetedWeapon(AnimatorVisual.Actor) }
                    });
                }
                // Busy is set before the await, so other loads, new clips and saves are refused
                // until finally runs.
                _animatorBusy = true;
                _animatorStatus.text = "Loading clip";
                if (source.EquipmentMode == 2)
                    await LoadAnimatorEquipment(AnimatorVisual,
                        FindPoseActor(_poseActorId), source,
                        _poseActorCancellation.Token);
                // The window may have closed during the await; in that case the loaded clip is
                // discarded.
                if (!_animatorOpen) return;
                _animatorOverrides.Clear();
                _animatorEditBefore = null;
                _animatorSelectedKeys.Clear();
                _animatorClip = source;
                _animatorPlacement = null;
                _animatorFrame = 0f;
                _animatorViewStart = 0f;
                _animatorViewFrames = source.Frames;
                _animatorDirty = false;
                _animatorUndo.Clear();
                _animatorRedo.Clear();
                RefreshAnimatorDestinations(true);
                ResetAnimatorPreviewRange();
                RebuildAnimatorHierarchy();
                SampleActorAnimator();
                RefreshAnimatorPreviewRenderers();
                // A preview is generated only when none exists for this clip id.
                if (!File.Exists(AnimatorClipPreviewPath(
                        AnimatorLibraryDirectory, source.Id)))
                    SaveAnimatorClipPreview();
            }
            catch (Exception ex)
            {
                if (_animatorOpen) _animatorStatus.text = ex.Message;
            }
            finally
            {
                _animatorBusy = false;
                if (_animatorOpen)
                {
                    RefreshAnimatorLibrary();
                    // The UI is refreshed only while the status still shows a loading message, so
                    // an error message stays visible.
                    if (_animatorStatus.text == "Loading equipment…" ||
                        _animatorStatus.text == "Loading clip")
                        RefreshAnimatorUi();
                }
            }
        }

        /// <summary>
        /// Ids containing "digit" or "finger" switch on hand detail. The imported path skips the
        /// pose syncing.
        /// </summary>
        void SelectAnimatorChannel(string id)
        {
            if (ImportedAnimatorOpen)
            {
                _animatorSelected = id;
                _animatorSelectedKeys.Clear();
                _animatorRevealChannel = true;
                RevealAnimatorSelection();
                RefreshImportedAnimatorUi();
                return;
            }
            EndPoseManipulation();
            EndAnimatorCurveDrag();
            _animatorSelected = id;
            _animatorSelectedKeys.Clear();
            SyncAnimatorPoseSelection();
            if (id.Contains("digit") || id.Contains("finger")) _animatorHandDetail = true;
            if (AnimatorVisual != null) CachePoseHelpers(AnimatorVisual.Actor);
            _animatorRevealChannel = true;
            RevealAnimatorSelection();
            SyncPoseEuler();
            _animatorTimelineDirty = true;
            RefreshAnimatorUi();
        }

        void SyncAnimatorPoseSelection()
        {
            if (ImportedAnimatorOpen) return;
            _poseBonesTab = _animatorSelected != "@root";
            _poseBonePath = _animatorSelected.StartsWith("@", StringComparison.Ordinal)
                ? ""
                : _poseDraft?.Bones.FirstOrDefault(
                    bone => ActorAnimationData.BoneId(bone.Path) ==
                        _animatorSelected)?.Path ?? "";
        }

        /// <summary>
        /// Clears the search so the selection can appear, rebuilds the list, and scrolls the 10-row
        /// window when the selection is out of view. For example, index 27 in 30 ids gives
        /// Clamp(23, 0, 20) = 20.
        /// </summary>
        void RevealAnimatorSelection()
        {
            var channel = AnimatorChannel;
            if (channel != null && _animatorSelected != "@root")
                _animatorExpandedGroup = AnimatorGroup(channel);
            _animatorSearch.SetTextWithoutNotify("");
            RebuildAnimatorHierarchy();
            int index = _animatorHierarchyIds.IndexOf(_animatorSelected);
            if (index >= 0 && (index < _animatorHierarchyOffset ||
                    index >= _animatorHierarchyOffset + 10))
                _animatorHierarchyOffset = Mathf.Clamp(
                    index - 4, 0,
                    Mathf.Max(0, _animatorHierarchyIds.Count - 10));
        }

        #region Runtime input and preview

        /// <summary>
        /// Runs every frame. Escape goes to the topmost layer in order: imported animator, motion
        /// importer or mapping, confirmation, guide; only after those does it close the animator.
        /// </summary>
        void UpdateActorAnimator()
        {
            if (ImportedAnimatorOpen) { UpdateImportedAnimator(); return; }
            if (MotionImporterOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape) && !SPTVFXChoiceMenu.OwnsInput)
                {
                    if (_humanoidMappingWindow != null) CloseHumanoidMapping();
                    else CloseMotionImporter();
                }
                return;
            }
            if (WorkspaceConfirmationOpen)
            {
                if (Input.GetKeyDown(KeyCode.Escape) && !SPTVFXChoiceMenu.OwnsInput)
                    CloseWorkspaceConfirmation();
                return;
            }
            if (_animatorGuide.gameObject.activeSelf && Input.GetKeyDown(KeyCode.Escape))
            {
                _animatorGuide.gameObject.SetActive(false);
                return;
            }
            // CloseActorAnimator may open a confirmation instead of closing; the next frame then
            // goes to the confirmation branch.
            if (!IsOpen || Input.GetKeyDown(KeyCode.Escape) ||
                MELVERIOPlugin.ToggleDemoEditor.Value.IsDown())
            {
                CloseActorAnimator();
                return;
            }
            LockGameInput();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // The canvas stops taking input while an overlay is open.
            _canvasGroup.interactable = _raycaster.enabled =
                _canvasGroup.blocksRaycasts = !SPTMVMUI.IsOverlayOpen;
            if (SPTMVMUI.IsOverlayOpen) return;
            // Shortcuts are ignored while a text field has focus.
            if (!IsTimelineTextInputFocused())
            {
                HandlePoseToolShortcuts(null);
                // Ctrl turns previous/next frame into nudging keys; Shift keys every channel and
                // jumps to the first or last frame.
                bool range = Input.GetKey(KeyCode.LeftControl) ||
                    Input.GetKey(KeyCode.RightControl);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPlay.Value))
                    ToggleAnimatorPlayback();
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorUndo.Value))
                    UndoActorAnimator(false);
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorRedo.Value))
                    UndoActorAnimator(true);
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorSave.Value))
                    SaveActorAnimation(false);
                if (ShortcutInput.Down(MELVERIOPlugin.WorldEditorDelete.Value))
                    DeleteAnimatorKeys();
                bool all = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorKey.Value))
                    KeyAnimatorSelection(all);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPreviousFrame.Value))
                {
                    if (range) {
                        NudgeAnimatorKeys(-1);
                    } else {
                        SeekActorAnimator(all ? 0f : _animatorFrame - 1f);
                    }
                }
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorNextFrame.Value))
                {
                    if (range) {
                        NudgeAnimatorKeys(1);
                    } else {
                        SeekActorAnimator(all ? _animatorClip.Frames
                            : _animatorFrame + 1f);
                    }
                }
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorPreviousKey.Value))
                    JumpAnimatorKey(false);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorNextKey.Value))
                    JumpAnimatorKey(true);
                if (ShortcutInput.Down(MELVERIOPlugin.AnimatorDuplicate.Value))
                    DuplicateAnimatorKeys();
                // Frame actions apply only while the pointer is over the viewport.
                if (PointerOverRect(_animatorViewport,
                        (Vector2)Input.mousePosition))
                {
                    if (AnimatorShortcutAvailable(
                            MELVERIOPlugin.AnimatorFrameSelection.Value.MainKey) &&
                        ShortcutInput.Down(MELVERIOPlugin.AnimatorFrameSelection.Value))
                        FrameAnimatorSelection();
                    if (AnimatorShortcutAvailable(
                            MELVERIOPlugin.AnimatorNearbyJoint.Value.MainKey) &&
                        ShortcutInput.Down(MELVERIOPlugin.AnimatorNearbyJoint.Value))
                        CycleAnimatorNearbyJoint();
                }
            }
            // Advances by real time × fps × speed, so one 1/60 s frame on a 30 fps clip at speed 1
            // moves 0.5 frames. Outside the range, looping wraps it: with range 10–20, 21.5
            // becomes 10 + Repeat(11.5, 10) = 11.5. Max(1, …) keeps a zero-length range from
            // dividing by zero.
            if (_animatorPlaying)
            {
                _animatorFrame += Time.unscaledDeltaTime * _animatorClip.Fps *
                    _animatorPreviewSpeed;
                float end = _animatorRangeEnabled
                    ? _animatorRangeOut : _animatorClip.Frames;
                float start = _animatorRangeEnabled ? _animatorRangeIn : 0f;
                if (_animatorFrame > end || _animatorFrame < start)
                {
                    if (_animatorClip.Loop || _animatorRangeEnabled)
                        _animatorFrame = start + Mathf.Repeat(
                            _animatorFrame - start,
                            Mathf.Max(1, end - start));
                    else { _animatorFrame = end; _animatorPlaying = false; }
                }
                RevealAnimatorFrame();
                _animatorEvaluation.Sample(_animatorFrame / _animatorClip.Fps);
                _poseDraft = _animatorEvaluation.Pose;
                _animatorWeaponDraft = _animatorEvaluation.Weapon;
            }
            UpdateAnimatorViewportInput();
            UpdateAnimatorScroll();
            UpdateAnimatorEdgeScroll();
            LayoutActorAnimator();
            if (_animatorTimelineDirty) RenderAnimatorTimeline();
            UpdateAnimatorPlayhead();
            RefreshAnimatorSubject();
            // Contacts are refreshed while playing only when right tab 4 is shown.
            if (_animatorPlaying && _animatorRightTab == 4)
                RefreshAnimatorContacts(false);
            if (_animatorCurveDragging && !Input.GetMouseButton(0))
                EndAnimatorCurveDrag();
            // An open edit is closed once the mouse is released and no text field has focus, so a
            // whole drag becomes one undo step.
            if (_animatorEditBefore != null && !Input.GetMouseButton(0) &&
                !IsTimelineTextInputFocused()) EndAnimatorEdit();
        }

        /// <summary>
        /// Playback that starts outside the range restarts at its beginning. Sampling before
        /// starting builds the fresh evaluation that playback reuses.
        /// </summary>
        void ToggleAnimatorPlayback()
        {
            if (_animatorOverrides.Count > 0)
            {
                _animatorStatus.text = "Key or revert the pose first";
                return;
            }
            EndPoseManipulation();
            float start = _animatorRangeEnabled ? _animatorRangeIn : 0;
            float end = _animatorRangeEnabled
                ? _animatorRangeOut : _animatorClip.Frames;
            if (!_animatorPlaying && (_animatorFrame >= end || _animatorFrame < start))
                SeekActorAnimator(start);
            if (!_animatorPlaying) SampleActorAnimator();
            _animatorPlaying = !_animatorPlaying;
            RefreshAnimatorUi();
        }

        #endregion
        static string AnimatorClipPreviewPath(string directory, string id)
        { return Path.Combine(directory, id + ".preview.png"); }
        /// <summary>
        /// Images are detached before their textures are destroyed, so none keeps a destroyed
        /// texture; the list is then emptied.
        /// </summary>
        void ReleaseAnimatorClipPreviews()
        {
            foreach (var image in _animatorClipImages)
            {
                image.texture = null;
                image.enabled = false;
            }
            foreach (var texture in _animatorClipTextures)
                if (texture != null) Destroy(texture);
            _animatorClipTextures.Clear();
        }
    }
}
