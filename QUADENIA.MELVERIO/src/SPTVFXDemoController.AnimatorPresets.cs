/*
 * Runs the animator's native preset panel and its helper UI: filtering a catalog of pose clips by
 * search words, paging them in rows of eight, and inserting a chosen clip at the playhead. On
 * insert, the clip is sampled through a manually evaluated PlayableGraph on the actor's Animator,
 * and each sampled bone transform is retargeted into body keys. The new clip is then swapped in
 * between BeginAnimatorEdit and EndAnimatorEdit before the timeline is rebuilt. Button tooltips
 * write a shared hover hint that RefreshAnimatorContext prefers over its own guidance, and
 * RefreshAnimatorEditControls prunes the key selection and sets which timing controls are usable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
    public sealed partial class SPTVFXDemoController : MonoBehaviour {
        /// <summary>
        /// Rebuilds the preset list, page label and info text from the current search, selection
        /// and catalog state; does nothing while the panel is hidden or no clip is open.
        /// </summary>
        private void RefreshAnimatorNativePresets() {
            if (_animatorNativePanel == null || !_animatorNativePanel.gameObject.activeInHierarchy || _animatorClip == null) return;
            // Presets are offered only when the posed actor's rig resolves to "tarkov-humanoid";
            // every other rig gets an empty match list and an explanatory message.
            bool humanoid = ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance) == "tarkov-humanoid";
            // A selection that is no longer in the catalog is dropped so that Insert cannot act on
            // a stale entry.
            if (_animatorNativeSelection != null && !_poseClips.Contains(_animatorNativeSelection)) _animatorNativeSelection = null;
            // Null search text becomes empty, which yields no words; All over no words is true, so
            // every clip matches.
            string[] words = (_animatorNativeSearch.text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _animatorNativeMatches.Clear();
            // Every word must occur somewhere in the label, ignoring case and order, so "walk fwd"
            // matches "Walk Fwd Slow".
            if (humanoid) _animatorNativeMatches.AddRange(_poseClips.Where(p => words.All(w => p.Label.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)));
            // Clamps the offset to the first row of the last page. With 20 matches the limit is
            // (19/8)*8 = 16; with 0 matches it is 0.
            _animatorNativeOffset = Mathf.Clamp(_animatorNativeOffset, 0, Math.Max(0, (_animatorNativeMatches.Count - 1) / 8 * 8));
            // The row buttons are reused across pages, and rows beyond the last match are hidden
            // rather than destroyed.
            for (int i = 0; i < _animatorNativeRows.Count; i++) {
                int index = _animatorNativeOffset + i;
                Button row = _animatorNativeRows[i];
                row.gameObject.SetActive(index < _animatorNativeMatches.Count);
                if (index >= _animatorNativeMatches.Count) continue;
                PoseClip entry = _animatorNativeMatches[index];
                // The length uses the invariant culture with up to two decimals, so a 1.5 s clip
                // reads "1.5 s" in any locale.
                row.GetComponentInChildren<TextMeshProUGUI>().text = entry.Label + "  ·  " + entry.Clip.length.ToString("0.##", CultureInfo.InvariantCulture) + " s";
                SetAnimatorButtonState(row, entry == _animatorNativeSelection);
            }
            // Load is usable only while the catalog is empty and not already loading, so the
            // catalog is requested once.
            _animatorNativeLoad.interactable = humanoid && !_poseCatalogLoading && _poseClips.Count == 0;
            _animatorNativeInsert.interactable = humanoid && _animatorNativeSelection?.Clip != null && !_animatorBusy;
            // Shows the visible span, e.g. offset 16 with 20 matches gives "17–20 of 20".
            _animatorNativePage.text = _animatorNativeMatches.Count == 0 ? "No matches" : (_animatorNativeOffset + 1) + "–" + Math.Min(_animatorNativeOffset + 8, _animatorNativeMatches.Count) + " of " + _animatorNativeMatches.Count;
            if (!humanoid) _animatorNativeInfo.text = "Native presets use the Tarkov skeleton.\nUse saved clips made for this actor's skeleton.";
            else if (_animatorNativeSelection?.Clip == null) _animatorNativeInfo.text = _poseCatalogLoading || _poseClips.Count == 0 ? _poseCatalogStatus : "Choose a motion, then insert it at the playhead.\nYour current equipment stays on the actor.";
            else {
                // Frames can throw for the clip length and fps; the message replaces the info text
                // and Insert is disabled.
                try {
                    int frames = ActorAnimationNativePresetData.Frames(_animatorNativeSelection.Clip.length, _animatorClip.Fps);
                    _animatorNativeInfo.text = _animatorNativeSelection.Label + "\n" + frames + " frames at " + _animatorClip.Fps + " fps · starts at playhead\nReplaces body keys in this range; keeps equipment.";
                } catch (Exception error) {
                    _animatorNativeInsert.interactable = false;
                    _animatorNativeInfo.text = error.Message;
                }
            }
        }

        /// <summary>
        /// Replaces the body keys over the preset's span, starting at the rounded playhead, then
        /// selects that span as the range and view.
        /// </summary>
        private void InsertAnimatorNativePreset() {
            if (_animatorBusy || !_animatorOpen || _animatorNativeSelection?.Clip == null) return;
            // Any pose or curve drag in progress is ended and playback is stopped before the clip
            // is replaced.
            EndPoseManipulation();
            EndAnimatorCurveDrag();
            _animatorPlaying = false;
            // Pending unkeyed pose changes block the insert, so they are neither lost nor mixed
            // into the preset.
            if (_animatorOverrides.Count > 0) {
                _animatorNativeInfo.text = "Key or revert your unkeyed pose before inserting a preset.";
                return;
            }
            try {
                // The rig is checked again here; a mismatch falls to the catch and is shown in the
                // info text.
                if (ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance) != "tarkov-humanoid") throw new InvalidOperationException("This actor uses a different skeleton.");
                int start = Mathf.RoundToInt(_animatorFrame);
                int frames = ActorAnimationNativePresetData.Frames(_animatorNativeSelection.Clip.length, _animatorClip.Fps);
                // The limit is Fps*600 frames. At 30 fps that is 18000, so starting at 17900 with
                // 150 frames throws.
                if (start + frames > _animatorClip.Fps * 600) throw new InvalidOperationException("The preset would extend past the ten-minute clip limit.");
                var channels = SampleAnimatorNativePreset(_animatorNativeSelection.Clip, frames);
                // Insert returns a new clip, which is assigned only inside the BeginAnimatorEdit /
                // EndAnimatorEdit pair.
                var imported = ActorAnimationNativePresetData.Insert(_animatorClip, start, frames, channels);
                BeginAnimatorEdit();
                _animatorClip = imported;
                EndAnimatorEdit();
                _animatorSelectedKeys.Clear();
                // The inserted span becomes the active range, and the view is zoomed to it; Max(1)
                // keeps a zero-frame preset from giving an empty view.
                _animatorRangeIn = start;
                _animatorRangeOut = start + frames;
                _animatorRangeEnabled = true;
                _animatorViewStart = start;
                _animatorViewFrames = Math.Max(1, frames);
                _animatorTimelineDirty = _animatorMotionDirty = true;
                RebuildAnimatorHierarchy();
                RefreshAnimatorMotionControls();
                SampleActorAnimator();
                RenderAnimatorTimeline();
                // The panel closes only on success; on failure it stays open with the error.
                _animatorNativePanel.gameObject.SetActive(false);
                _animatorStatus.text = "Inserted " + _animatorNativeSelection.Label + " · frames " + start + "–" + (start + frames) + " · Play to preview";
            } catch (Exception error) {
                // The short message goes to the panel, and the full exception goes to the warning
                // log.
                _animatorNativeInfo.text = "Could not insert preset: " + error.Message;
                DemoWarn("native preset import: " + error);
            }
        }

        /// <summary>
        /// Returns channel id → frames+1 keys, one per frame from 0 to frames, sampled from the
        /// clip on the actor proxy's Animator.
        /// </summary>
        private Dictionary<string, List<ActorAnimationKey>> SampleAnimatorNativePreset(AnimationClip clip, int frames) {
            Transform skeleton;
            var target = AnimatorVisual.Actor;
            // The "$ROOT" bone locates the skeleton that the driving Animator must own.
            target.BoneMap.TryGetValue("$ROOT", out skeleton);
            // Picks an Animator, including inactive ones, whose transform is the root bone or an
            // ancestor of it; with no root bone nothing matches and the next line throws.
            Animator animator = target.Proxy.GetComponentsInChildren<Animator>(true).FirstOrDefault(a => skeleton != null && (a.transform == skeleton || skeleton.IsChildOf(a.transform)));
            if (animator == null) throw new InvalidOperationException("This actor has no native animation output.");
            // Pairs each body channel with the bone-map entry whose body bone id equals the
            // channel id; FirstOrDefault yields a null-valued pair when there is none, and that
            // pair is filtered out below, as are bones with no rest pose.
            var bindings = _animatorClip.Channels
                .Where(c => ActorAnimationNativePresetData.BodyChannel(c.Id))
                .Select(c => new { Channel = c, Bone = target.BoneMap.FirstOrDefault(p => ActorAnimationData.BodyBonePath(p.Key) && ActorAnimationData.BoneId(p.Key) == c.Id) })
                .Where(b => b.Bone.Value != null && AnimatorVisual.AnimatorRest.ContainsKey(b.Bone.Key)).ToArray();
            // Caps the total key count; the long cast keeps the product from overflowing. 1000
            // frames with 200 bindings is 200200 keys, which throws.
            if ((long)(frames + 1) * bindings.Length > 200000) throw new InvalidOperationException("This preset contains too many body keys. Use a lower clip frame rate.");
            var result = bindings.ToDictionary(b => b.Channel.Id, _ => new List<ActorAnimationKey>(frames + 1));
            // Snapshots every local transform under the proxy so each frame starts from the same
            // pose and the actor can be restored afterwards.
            var transforms = target.Proxy.GetComponentsInChildren<Transform>(true).Select(t => new { Transform = t, Position = t.localPosition, Rotation = t.localRotation, Scale = t.localScale }).ToArray();
            // Animator settings are saved here, and the finally block restores them even if
            // sampling throws.
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            bool wasEnabled = animator.enabled;
            bool rootMotion = animator.applyRootMotion;
            bool fireEvents = animator.fireEvents;
            AnimatorCullingMode culling = animator.cullingMode;
            PlayableGraph graph = default;
            try {
                // The controller is detached, and root motion, events and culling are neutralised,
                // for the sampling pass only.
                animator.runtimeAnimatorController = null;
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true;
                graph = PlayableGraph.Create("SPTVFX native preset import");
                // Manual update mode means the graph moves only on the explicit Evaluate calls
                // below.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                var playable = AnimationClipPlayable.Create(graph, clip);
                playable.SetApplyFootIK(false);
                playable.SetApplyPlayableIK(false);
                // IK is off and speed is zero, so the pose depends only on the time set each
                // frame.
                playable.SetSpeed(0);
                AnimationPlayableOutput.Create(graph, "Body", animator).SetSourcePlayable(playable);
                graph.Play();
                // The loop is inclusive, giving frames+1 samples, so the final key lands at the
                // end of the span.
                for (int frame = 0; frame <= frames; frame++) {
                    // Resetting before each evaluation keeps properties the clip does not animate
                    // at their snapshot values instead of carrying over from the previous frame.
                    foreach (var item in transforms) { item.Transform.localPosition = item.Position; item.Transform.localRotation = item.Rotation; item.Transform.localScale = item.Scale; }
                    // The sample time is frame/Fps, clamped to the clip length; at 30 fps with a
                    // 1.0 s clip, frame 31 (1.033 s) samples 1.0 s.
                    playable.SetTime(Math.Min(clip.length, frame / (double)_animatorClip.Fps));
                    // Evaluate(0) applies the pose at the set time without advancing it.
                    graph.Evaluate(0);
                    foreach (var binding in bindings) {
                        DemoActorPoseBone rest = AnimatorVisual.AnimatorRest[binding.Bone.Key];
                        Transform child = binding.Bone.Value;
                        ActorAnimationChannel channel = binding.Channel;
                        // Bone lengths from the two rest poses scale the translation to the
                        // channel's proportions.
                        float clipLength = PoseLimbMath.Length((Vector3)rest.Position);
                        float referenceLength = PoseLimbMath.Length((Vector3)channel.Rest.Position);
                        // The position offset from the rig rest is scaled by
                        // referenceLength/clipLength and added to the channel rest. For lengths
                        // 0.5 and 0.4, a 0.1 move becomes 0.08, and rest lengths of 0.001 or less
                        // use a scale of 1. The rotation applies the rig's change from its rest
                        // onto the channel rest, and the scale is copied.
                        result[channel.Id].Add(new ActorAnimationKey {
                            Frame = frame, Ease = 0,
                            Position = (DemoVector3)((Vector3)channel.Rest.Position + (child.localPosition - (Vector3)rest.Position) * (clipLength > 0.001f ? referenceLength / clipLength : 1f)),
                            Rotation = (DemoQuaternion)((Quaternion)channel.Rest.Rotation * Quaternion.Inverse((Quaternion)rest.Rotation) * child.localRotation),
                            Scale = (DemoVector3)child.localScale
                        });
                    }
                }
            } finally {
                // The graph is destroyed only if it was created, since a throw before Create
                // leaves it default.
                if (graph.IsValid()) graph.Destroy();
                animator.runtimeAnimatorController = controller;
                animator.applyRootMotion = rootMotion;
                animator.fireEvents = fireEvents;
                animator.cullingMode = culling;
                animator.enabled = wasEnabled;
                // Restores every snapshot transform that still exists; the null check skips
                // objects destroyed meanwhile.
                foreach (var item in transforms.Where(i => i.Transform != null)) { item.Transform.localPosition = item.Position; item.Transform.localRotation = item.Rotation; item.Transform.localScale = item.Scale; }
            }
            return result;
        }

        /// <summary>
        /// Reuses an existing tooltip component, or adds one, and routes its Show callback into the
        /// shared hover hint and the context line.
        /// </summary>
        private void AnimatorHint(GameObject target, string message) {
            EditorTooltip tooltip = target.GetComponent<EditorTooltip>() ?? target.AddComponent<EditorTooltip>();
            tooltip.Message = message;
            tooltip.Show = value => { _animatorHoverHint = value; RefreshAnimatorContext(); };
        }

        /// <summary>
        /// Assigns hints by matching each button's visible label exactly; a label not listed here,
        /// or one that is renamed, gets no hint.
        /// </summary>
        private void ConfigureAnimatorHints() {
            foreach (Button button in _animatorWindow.GetComponentsInChildren<Button>(true)) {
                string text = button.GetComponentInChildren<TextMeshProUGUI>()?.text;
                string hint = null;
                switch (text) {
                    case "Save clip": hint = "Ctrl+S · Save this animation in the reusable library. Scene placement is a separate action."; break;
                    case "Use in scene": hint = "Place a copy at the scene playhead, or update the placement you opened. Returns to the scene."; break;
                    case "New": hint = "Start a new clip from this actor's original pose. Unsaved work offers Discard or Cancel."; break;
                    case "Back": hint = "Return to the scene. Unsaved changes offer Discard or Cancel."; break;
                    case "Preview in world": hint = "Switch between the lit studio and the scene at this animation frame."; break;
                    case "Auto key on": hint = "On: pose edits create keys automatically. Off: preview changes, then Key selected / Key pose to record them."; break;
                    case "Key selected · I": hint = "I · Key this joint at the current frame. Also records pending pose changes, including linked limb joints."; break;
                    case "Key pose · Shift+I": hint = "Shift+I · Record all joints and equipment at this frame to create a complete pose."; break;
                    case "Revert pose": hint = "Discard unkeyed changes and restore the animation's pose at this frame."; break;
                    case "Duplicate": hint = "Ctrl+D · Copy selected keys to the playhead, preserving spacing. Existing keys are protected."; break;
                    case "Delete keys": hint = "Delete · Remove selected diamonds. Undo restores them."; break;
                    case "Prev key": hint = "Page Up · Jump to the previous key on the selected joint."; break;
                    case "Next key": hint = "Page Down · Jump to the next key on the selected joint."; break;
                    case "Start": hint = "Shift+Left · Go to the first frame."; break;
                    case "End": hint = "Shift+Right · Go to the final frame."; break;
                    case "Preview 1×": hint = "Choose 1×, 0.5× or 0.25× preview speed. Saved timing stays the same."; break;
                    case "Linear": hint = "Constant-speed interpolation to the next key. Choose the scope beside these buttons. Replaces component curves in that scope; Selected / new keys changes only the default when no keys are selected."; break;
                    case "Smooth": hint = "Ease in and out between poses. Choose the scope beside these buttons. Replaces component curves in that scope; Selected / new keys changes only the default when no keys are selected."; break;
                    case "Hold": hint = "Hold until the next key. Choose the scope beside these buttons. Replaces component curves in that scope; Selected / new keys changes only the default when no keys are selected."; break;
                    case "Fit selection": hint = "Zoom the timeline around the selected keys, with room at either end."; break;
                    case "Animated + selected": hint = "Switch between all channels and channels with animation plus the selected joint."; break;
                    case "Reset joint": hint = "Restore this joint's rest transform. Auto key records it; manual mode leaves it pending until keyed."; break;
                    case "Actor equipment": hint = "Use the actor's original equipment throughout this clip."; break;
                    case "Empty hands": hint = "Remove the held item, release hand constraints and open the fingers for this clip."; break;
                    case "Follows hand": hint = "Switch the weapon between hand-relative motion and free motion relative to the actor."; break;
                    case "All parts": hint = "Expose separate transform and visibility controls for all available weapon parts."; break;
                    case "Magazine": hint = "Select and frame this weapon's exposed magazine for reload animation."; break;
                    case "Bolt": hint = "Select and frame the first exposed bolt part. Available parts depend on the weapon."; break;
                    case "Frame joint · F": hint = "Frame the selected joint or weapon part without changing your viewing angle. F works while the pointer is over the viewport unless assigned to a pose tool."; break;
                    case "Use loop range": hint = "Apply the preview loop's In/Out frames to this contact in one undoable edit. Existing blends must fit."; break;
                }
                if (hint != null) AnimatorHint(button.gameObject, hint);
            }
            // Input fields and the nudge buttons are given their hints directly, not by label.
            AnimatorHint(_animatorFrameInput.gameObject, "Enter an exact frame. Left / Right steps one frame; Shift jumps to the start / end.");
            AnimatorHint(_animatorKeyFrameInput.gameObject, "Move the first selected key to this frame; all other selected keys keep their spacing. Ctrl+Left / Right nudges one frame.");
            AnimatorHint(_animatorDuration.gameObject, "Clip duration in seconds. Shortening cannot remove existing keys; move or delete end keys first.");
            AnimatorHint(_animatorFps.gameObject, "Frames per second. Changing FPS preserves key times in seconds and rejects frame collisions.");
            AnimatorHint(_animatorNudgeBack.gameObject, "Ctrl+Left · Move selected keys one frame earlier, preserving spacing and existing keys.");
            AnimatorHint(_animatorNudgeForward.gameObject, "Ctrl+Right · Move selected keys one frame later, preserving spacing and existing keys.");
        }

        /// <summary>
        /// Builds the bottom context line and a hidden quick-guide window parented to the animator
        /// window.
        /// </summary>
        private void BuildAnimatorGuide() {
            _animatorContext = Text("Animator guidance", _animatorWindow, "", 12, FontStyle.Normal, Muted, 14f, 0f, 1600f, AnimatorRowHeight);
            // The context text is anchored and pivoted at the bottom-left, and placed 14 by 6
            // units in from that corner.
            _animatorContext.rectTransform.anchorMin = _animatorContext.rectTransform.anchorMax = Vector2.zero;
            _animatorContext.rectTransform.pivot = Vector2.zero;
            _animatorContext.rectTransform.anchoredPosition = new Vector2(14f, 6f);
            // The button toggles the guide and moves it to the last sibling so it draws above the
            // other animator panels.
            AnimatorButton(_animatorWindow, "Quick guide", 1060f, 10f, 116f, () => { _animatorGuide.gameObject.SetActive(!_animatorGuide.gameObject.activeSelf); _animatorGuide.transform.SetAsLastSibling(); });
            // The guide is created, then reparented without keeping world position, so it lays out
            // relative to the animator window.
            _animatorGuide = BuildSmallWindow("Animation quick guide", "Quick guide", Vector2.zero, 490f, 330f, () => _animatorGuide.gameObject.SetActive(false));
            _animatorGuide.transform.SetParent(_animatorWindow, false);
            Text("Guide title", _animatorGuide, "MAKE YOUR FIRST MOVEMENT", 15, FontStyle.Bold, Accent, WorkspaceInspectorInset, 54f, 450f, AnimatorRowHeight);
            Text("Guide steps", _animatorGuide, "1   Select a joint in the view or Skeleton.\n2   Move to a later frame in the timeline.\n3   Rotate or move the joint. Auto key records the change.\n4   Press Space to preview. Repeat to build your motion.\n\nFor detail: select key diamonds, then set their frame or easing.\nShift-click adds keys; drag empty timeline space to box select.\n\nSave clip stores a reusable library animation.\nUse in scene places this clip at the scene playhead.", 13, FontStyle.Normal, TextColor, WorkspaceInspectorInset, 90f, 454f, 222f);
            _animatorGuide.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the hover hint if one is set, otherwise the unkeyed-pose warning, otherwise a
        /// shortcut summary built from the configured key bindings.
        /// </summary>
        private void RefreshAnimatorContext() {
            if (_animatorContext == null || _animatorClip == null) return;
            _animatorContext.text = _animatorHoverHint ?? (_animatorOverrides.Count > 0 ? "Unkeyed pose: Key selected / Key pose records your changes. Revert pose restores the last keyed pose." : "Select a joint → choose a frame → pose it.   " + MELVERIOPlugin.AnimatorPlay.Value + ": play   " + MELVERIOPlugin.AnimatorKey.Value + ": key joint   " + MELVERIOPlugin.WorldEditorSave.Value + ": save   " + MELVERIOPlugin.WorldEditorUndo.Value + " / " + MELVERIOPlugin.WorldEditorRedo.Value + ": undo / redo");
            // The accent colour flags unkeyed changes; muted is used otherwise.
            _animatorContext.color = _animatorOverrides.Count > 0 ? Accent : Muted;
        }

        /// <summary>
        /// Syncs the timing controls with the key selection and with whether an unkeyed pose is
        /// pending.
        /// </summary>
        private void RefreshAnimatorEditControls() {
            if (_animatorClip == null || _animatorKeyFrameInput == null) return;
            // Selected keys that no longer belong to any channel of the current clip are discarded
            // before counts and frames are read.
            _animatorSelectedKeys.RemoveWhere(key => !_animatorClip.Channels.Any(channel => channel.Keys.Contains(key)));
            bool nonEmpty = _animatorSelectedKeys.Count > 0; bool unsaved = _animatorOverrides.Count > 0;
            // Key edits are disabled while unkeyed changes are pending; Fit selection needs only a
            // selection.
            _animatorDuplicateButton.interactable = _animatorDeleteButton.interactable = nonEmpty && !unsaved;
            _animatorNudgeBack.interactable = _animatorNudgeForward.interactable = nonEmpty && !unsaved;
            _animatorKeyFrameInput.interactable = nonEmpty && !unsaved;
            _animatorFitSelectionButton.interactable = nonEmpty;
            // Revert needs pending changes. Undo stays usable with pending changes or history,
            // while Redo requires that no changes are pending.
            _animatorRevertButton.interactable = unsaved; _animatorUndoButton.interactable = unsaved || _animatorUndo.Count > 0; _animatorRedoButton.interactable = !unsaved && _animatorRedo.Count > 0;
            // Label colours mirror each button's interactable state.
            foreach (Button button in new[] { _animatorDuplicateButton, _animatorDeleteButton, _animatorNudgeBack, _animatorNudgeForward, _animatorFitSelectionButton, _animatorRevertButton, _animatorUndoButton, _animatorRedoButton }) button.GetComponentInChildren<TextMeshProUGUI>().color = button.interactable ? TextColor : Muted;
            int selectedFirst = nonEmpty ? _animatorSelectedKeys.Min(k => k.Frame) : 0;
            int selectedLast = nonEmpty ? _animatorSelectedKeys.Max(k => k.Frame) : 0;
            // The frame field is left alone while focused, so typing is not overwritten.
            if (!_animatorKeyFrameInput.isFocused) _animatorKeyFrameInput.SetTextWithoutNotify(nonEmpty ? selectedFirst.ToString() : "");
            _animatorKeySummary.text = nonEmpty ? _animatorSelectedKeys.Count + " selected  ·  " + (selectedFirst == selectedLast ? "frame " + selectedFirst : "frames " + selectedFirst + "–" + selectedLast) : "Select diamonds to edit timing";
            // The displayed ease comes from the first target key, or the default for new keys when
            // there are no targets.
            var target = AnimatorEaseTargets(); int ease = target.Count > 0 ? target[0].Ease : _animatorEase;
            bool mixed = target.Any(key => key.Ease != ease), custom = target.Any(key => key.Curves != null && key.Curves.Any(curve => curve != null));
            // Buttons 0–2 are Linear, Smooth and Hold; one is highlighted only when all targets
            // share that ease and none has custom curves.
            for (int i = 0; i < 3; i++) { _animatorEaseButtons[i].interactable = !unsaved; SetAnimatorButtonState(_animatorEaseButtons[i], !mixed && !custom && ease == i); }
            if (_animatorEaseScopeLabel != null) _animatorEaseScopeLabel.text = AnimatorEaseScopes[_animatorEaseScope] + " ▾";
            // Custom curves take precedence in the hint; otherwise it states the scope and the
            // ease name, or "Mixed easing".
            _animatorEaseHint.text = custom ? "Custom curves · edit in Curves" : (target.Count > 0 ? "Outgoing segments: " : "New keys only: ") + (mixed ? "Mixed easing" : new[] { "Linear · constant speed", "Smooth · ease in and out", "Hold · stay, then switch" }[ease]);
            RefreshAnimatorContext();
        }

        /// <summary>
        /// Marks a button active with accent text and a dark amber background; inactive buttons get
        /// the standard colours. A null button is ignored.
        /// </summary>
        private void SetAnimatorButtonState(Button button, bool active) {
            if (button == null) return;
            button.GetComponentInChildren<TextMeshProUGUI>(true).color = active ? Accent : TextColor;
            ((Image)button.targetGraphic).color = active ? new Color(.16f, .13f, .075f) : EditorControl;
        }
    }
}
