/*
 * Shows a pose actor's animation clip placements as draggable, resizable blocks on the workspace
 * timeline, and gives them a right-click menu for stitching, transitions, root continuity,
 * restoring length and removal. Every edit first pushes a timeline undo state, then marks the
 * project edited and the timeline dirty. Placement edits also clear each visual's cached
 * AuthoredSequence. ApplyActorSequence rebuilds that cache during playback and blends from the
 * previous clip into the current one. OpenActorAnimator stores the pose-editor state in the
 * _animatorOld fields and hides the rest of the canvas. It then loads a placement's clip, or
 * builds a new clip from the actor's current pose with CreateActorAnimationClip.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx;
using Comfort.Common;
using EFT.InventoryLogic;
using EFT;
using EFT.EnvironmentEffect;
using EFT.Visual;
using EFT.World;
using Newtonsoft.Json;
using SoundChanger.Presets;
using SoundChanger;
using TMPro;
using UnityEngine;
using Koenigz.PerfectCulling.EFT;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Audio = EFT.Interactive.Audio;
using Audio3D = SoundChanger.Audio3D;
using Button = UnityEngine.UI.Button;
using Debug = UnityEngine.Debug;
using Ray = UnityEngine.Ray;

namespace QUADENIA.MELVERIO
{
	public sealed partial class SPTVFXDemoController : MonoBehaviour
	{
		/// <summary>
		/// Uses a per-row pool of blocks that is never shrunk. Blocks are filled in clip order, and
		/// any left over are hidden at the end, so repeated redraws reuse the same UI objects.
		/// </summary>
		private void RenderAnimatorSceneClips(WorkspaceTimelineRow row)
		{
			if (!_animatorSceneBlocks.TryGetValue(row, out var blocks)) _animatorSceneBlocks[row] = blocks = new List<AnimatorSceneBlock>();
			// Only ActorPose tracks resolve an actor. For any other row no clips are drawn and
			// every pooled block gets hidden below.
			var actor = row.Track?.Kind == DemoTrackKind.ActorPose ? FindPoseActor(row.Track.TargetKey) : null;
			int used = 0; if (actor?.AnimationClips != null) foreach (var item in actor.AnimationClips)
				{
					// Clips lying entirely outside the visible content width are skipped and don't
					// use up a pooled block.
					float left = TimeToX(item.Start), right = TimeToX(item.End); if (right < 0f || left > _timelineContentWidth) continue;
					// The handlers below capture the block, not the clip. They read
					// block.Placement and block.Actor, which are reassigned on every render, so a
					// reused block always acts on the clip it currently shows.
					if (used >= blocks.Count)
					{
						var block = new AnimatorSceneBlock();
						block.Button = Button(row.Lane, "Animation clip", 0f, 2f, 100f, BoneCamRowHeight, () =>
						{
							// A drag sets Dragged, so the click that follows a drag is swallowed
							// instead of opening the animator.
							if (block.Dragged) { block.Dragged = false; return; }
							if (block.Actor != null && block.Placement != null) { _selectedPoseActorId = block.Actor.Id; OpenActorPoseInspector(); OpenActorAnimator(block.Placement); }
						}, false, false);
						// The handle is only a visual cue. Resizing is decided in Begin, by
						// whether the press lands within 10 units of the block's right edge.
						var resize = Top("Resize clip", block.Button.transform, 0f, 4f, 3f, 22f); Image(resize, new Color(0.6f, 0.9f, 0.88f, 0.8f), false); resize.anchorMin = resize.anchorMax = new Vector2(1f, 1f); resize.anchoredPosition = new Vector2(-3f, -15f);
						block.Button.gameObject.AddComponent<DemoTrackContextTrigger>().OnRightClick = e => ShowAnimatorClipMenu(block);
						AnimatorHint(block.Button.gameObject, "Drag to move and snap to adjacent clips. Drag the right edge to trim or hold the ending pose. Right-click for stitching, blend duration, or removal.");
						var drag = block.Button.gameObject.AddComponent<EditorDragValue>();
						drag.Begin = e =>
						{
							if (block.Placement == null) return;
							// Takes a snapshot of the start, length, press x and visible duration.
							// Each Drag call is measured from this fixed origin, so frame rounding
							// never builds up across events.
							block.Start = block.Placement.Start; block.Length = block.Placement.End - block.Start; block.Mouse = e.pressPosition.x; block.View = VisibleTimelineDuration; block.Dragged = true; PausePlayback();
							var rect = block.Button.GetComponent<RectTransform>(); RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, e.pressPosition, e.pressEventCamera, out var pointer);
							// Resizing also requires the clip's real end to be on screen. A block
							// clipped at the right edge can only be moved.
							block.Resize = rect.rect.xMax - pointer.x < 10f && TimeToX(block.Placement.End) <= _timelineContentWidth;
							PushTimelineUndoState(block.Resize ? "Resize Animation Clip" : "Move Animation Clip", true);
						};
						drag.Drag = e =>
						{
							// Converts pointer pixels to seconds. For example, 200 px at scale
							// factor 2 over a 1000-wide content area showing 10 s gives
							// 100/1000*10 = 1 s.
							if (block.Placement == null) return; float delta = (e.position.x - block.Mouse) / _canvas.scaleFactor / _timelineContentWidth * block.View;
							var current = block.Placement; float oldStart = current.Start, oldDuration = current.Duration, frame = 1f / current.Clip.Fps;
							// The new duration is snapped to whole frames and clamped between one
							// frame and the gap to the nearest same-layer clip starting at or
							// after the current end. With no such clip the limit is 86400 s minus
							// the start. At 30 fps, 1 s plus a 0.51 s delta rounds to 45 frames,
							// which is 1.5 s.
							if (block.Resize) { float limit = block.Actor.AnimationClips.Where(p => p.Id != current.Id && p.Layer == current.Layer && p.Start >= current.End - .0001f).Select(p => p.Start - current.Start).DefaultIfEmpty(86400f - current.Start).Min(); current.Duration = Mathf.Clamp(Mathf.Round((block.Length + delta) / frame) * frame, frame, limit); }
							else
							{
								// The start is frame-snapped and kept so the clip's original
								// length still ends by 86400 s.
								current.Start = Mathf.Clamp(Mathf.Round((block.Start + delta) / frame) * frame, 0f, 86400f - block.Length);
								// The snap tolerance equals 8 pixels converted to seconds.
								// Snapping the start onto a same-layer clip's end takes priority;
								// only when none is near is the end snapped onto a following
								// clip's start.
								float tolerance = 8f / _timelineContentWidth * block.View; var after = block.Actor.AnimationClips.Where(p => p.Id != current.Id && p.Layer == current.Layer && Mathf.Abs(p.End - current.Start) <= tolerance).OrderBy(p => Mathf.Abs(p.End - current.Start)).FirstOrDefault();
								if (after != null) current.Start = after.End;
								else
								{
									var next = block.Actor.AnimationClips.Where(p => p.Id != current.Id && p.Layer == current.Layer && Mathf.Abs(p.Start - current.End) <= tolerance).OrderBy(p => Mathf.Abs(p.Start - current.End)).FirstOrDefault();
									if (next != null) current.Start = Mathf.Max(0f, next.Start - block.Length);
								}
							}
							// If the result overlaps or otherwise can't be placed, the previous
							// start and duration are restored and this drag step is dropped.
							if (!ActorAnimationData.CanPlace(block.Actor.AnimationClips, current)) { current.Start = oldStart; current.Duration = oldDuration; return; }
							// After a move, a clip joined to a neighbour in either order gets
							// MatchRoot. It also gets a 0.2 s blend-in, but only if it had none.
							if (!block.Resize && block.Actor.AnimationClips.Any(p => p.Id != current.Id && p.Layer == current.Layer && ActorAnimationSequence.Joined(p, current))) { current.MatchRoot = true; if (current.BlendIn == 0f) current.BlendIn = .2f; }
							if (!block.Resize)
								foreach (var previous in block.Actor.AnimationClips.Where(p => p.Id != current.Id && p.Layer == current.Layer && ActorAnimationSequence.Joined(current, p)))
								{ previous.MatchRoot = true; if (previous.BlendIn == 0f) previous.BlendIn = .2f; }
							// The project duration only ever grows. Zoom is recomputed so the
							// visible span stays at the duration captured when the drag began,
							// clamped to 1–512.
							_project.Duration = Mathf.Max(_project.Duration, current.End); _timelineZoom = Mathf.Clamp(_project.Duration / block.View, 1f, 512f); MarkProjectEdited(); _workspaceTimelineDirty = true;
						};
						// The undo state was pushed in Begin, so End only requests a redraw.
						drag.End = e => _workspaceTimelineDirty = true;
						blocks.Add(block);
					}
					var visible = blocks[used++];
					visible.Actor = actor; visible.Placement = item;
					visible.Button.gameObject.SetActive(true);
					// Moving the block to the last sibling keeps clip blocks drawn above the
					// lane's other children.
					visible.Button.transform.SetAsLastSibling();
					// The block is clipped to the visible area and given a minimum width of 8, so
					// very short clips stay clickable.
					SetPanelRect(visible.Button.GetComponent<RectTransform>(), Mathf.Max(0f, left), 3f, Mathf.Max(8f, Mathf.Min(_timelineContentWidth, right) - Mathf.Max(0f, left)), BoneCamRowHeight);
					// Layer 0 clips show only their name; clips on higher layers are prefixed with
					// L and their layer number.
					var text = visible.Button.GetComponentInChildren<TextMeshProUGUI>(); text.text = (item.Layer > 0 ? "L" + item.Layer + " · " : "") + item.Clip.Name; text.overflowMode = TextOverflowModes.Ellipsis; text.enableWordWrapping = false; text.color = Accent;
					float blockWidth = visible.Button.GetComponent<RectTransform>().rect.width;
					SetPanelRect(text.rectTransform, 5f, 0f, Mathf.Max(0f, blockWidth - 14f), BoneCamRowHeight);
					visible.Button.GetComponent<Image>().color = new Color(0.090f, 0.200f, 0.210f);
				}
			// Clearing Placement and Actor makes the handlers of hidden blocks return early.
			for (int i = used; i < blocks.Count; i++) { blocks[i].Button.gameObject.SetActive(false); blocks[i].Placement = null; blocks[i].Actor = null; }
			// The count label is only written when clips exist; otherwise it keeps its previous
			// text.
			if (actor != null && actor.AnimationClips?.Count > 0) row.Count.text = actor.AnimationClips.Count + " clips";
		}
		private void ShowAnimatorClipMenu(AnimatorSceneBlock block)
		{
			if (block.Placement == null) return;
			// Finds the same-layer clip with the latest start before this one, which is the stitch
			// target.
			var clip = block.Placement; var actor = block.Actor; var previous = actor.AnimationClips.Where(c => c.Id != clip.Id && c.Layer == clip.Layer && c.Start < clip.Start).OrderByDescending(c => c.Start).FirstOrDefault();
			var choices = new List<KeyValuePair<string, Action>> { Choice("Rig and layers…", () => ShowTimelineActorRig(actor, clip, "lpalm")) };
			if (previous != null) choices.Add(Choice("Stitch after previous clip", () =>
			{
				// Tries the new start, tests it and restores it before any undo entry is pushed,
				// so a refused stitch leaves the undo history unchanged.
				float old = clip.Start; clip.Start = previous.End; bool fits = ActorAnimationData.CanPlace(actor.AnimationClips, clip); clip.Start = old;
				if (!fits) { ShowEditorNotification("There is no room after the previous clip.", true); return; }
				EditAnimatorPlacement(clip, "Stitch animation clips", () => { clip.Start = previous.End; clip.MatchRoot = true; clip.BlendIn = .2f; });
			}));
			// Offers blend-in choices of 0, 0.1, 0.2, 0.5 and 1 s. Zero is labelled as a cut, and
			// the others are formatted with the invariant culture, for example "Transition: 0.5
			// s".
			foreach (float seconds in new[] { 0f, .1f, .2f, .5f, 1f }) { float value = seconds; choices.Add(Choice(value == 0f ? "Transition: cut" : "Transition: " + value.ToString("0.0", CultureInfo.InvariantCulture) + " s", () => EditAnimatorPlacement(clip, "Change clip transition", () => clip.BlendIn = value))); }
			choices.Add(Choice(clip.MatchRoot ? "Root: use original placement" : "Root: continue previous clip", () => EditAnimatorPlacement(clip, "Change root continuity", () => clip.MatchRoot = !clip.MatchRoot)));
			choices.Add(Choice("Restore source duration", () =>
			{
				// The same trial-then-restore test is used with Duration 0, which is the value
				// this choice stores to restore the source length.
				float old = clip.Duration; clip.Duration = 0f; bool fits = ActorAnimationData.CanPlace(actor.AnimationClips, clip); clip.Duration = old;
				if (fits) EditAnimatorPlacement(clip, "Restore clip length", () => clip.Duration = 0f); else ShowEditorNotification("The source duration would overlap another clip.", true);
			}));
			choices.Add(Choice("Remove from timeline", () => RemoveAnimatorPlacement(actor.Id, clip.Id)));
			SPTVFXChoiceMenu.Show((RectTransform)block.Button.transform, _font, choices);
		}
		/// <summary>
		/// The undo state is pushed before edit runs, so undo brings back the pre-edit values. The
		/// cached sequences on all visuals are dropped so the next ApplyActorSequence rebuilds
		/// them.
		/// </summary>
		private void EditAnimatorPlacement(ActorAnimationPlacement p, string label, Action edit)
		{
			PushTimelineUndoState(label, true);
			edit();
			foreach (var v in _poseActorVisuals.Values) { v.AuthoredSequence = null; v.LayerEvaluations.Clear(); }
			_project.Duration = Mathf.Max(_project.Duration, p.End); MarkProjectEdited(); _workspaceTimelineDirty = true;
			if (_replayWorldReady) ApplyReplayWorldFrame();
			RebuildTimeline();
		}
		/// <summary>
		/// Removes the placement that is currently open in the animator, if there is one.
		/// </summary>
		private void RemoveAnimatorPlacement()
		{ if (_animatorPlacement != null) RemoveAnimatorPlacement(_poseActorId, _animatorPlacement.Id); }
		private void RemoveAnimatorPlacement(string actorId, string placementId)
		{
			// Returns without an undo entry when the actor, its clip list or the placement is
			// missing.
			var actor = FindPoseActor(actorId); if (actor?.AnimationClips == null || !actor.AnimationClips.Exists(p => p.Id == placementId)) return;
			PushTimelineUndoState("Remove Animation Clip", true); actor.AnimationClips.RemoveAll(p => p.Id == placementId); MarkProjectEdited(); _workspaceTimelineDirty = true;
			// If the animator is editing the removed placement, it is detached there. Otherwise
			// the replay frame is reapplied so the clip's effect disappears at once.
			if (_animatorOpen && _poseActorId == actorId && _animatorPlacement?.Id == placementId) { _animatorPlacement = null; RefreshAnimatorUi(); _animatorStatus.text = "Removed from timeline"; }
			else if (_replayWorldReady) ApplyReplayWorldFrame();
			RebuildTimeline();
		}
		private void ApplyActorSequence(PoseActorVisual visual, DemoPoseActor definition, DemoActorPoseState origin, VehicleDriverRig seat, Transform car)
		{
			// The cached sequence is rebuilt whenever the clip list or the origin pose no longer
			// matches it, and the stale layer evaluations are discarded with it.
			if (visual.AuthoredSequence == null || !visual.AuthoredSequence.Matches(definition.AnimationClips) || !visual.AuthoredSequence.OriginMatches(origin)) { visual.LayerEvaluations.Clear(); visual.AuthoredSequence = new ActorAnimationSequence(definition.AnimationClips, origin, visual.AnimatorRest); }
			var seq = visual.AuthoredSequence; seq.Sample(_playhead);
			if (seq.Current == null)
			{
				// With no clip at the playhead, a standalone actor goes back to its origin pose
				// while a seated actor keeps its transform. Timeline layers are still applied.
				if (seat == null) ApplyAuthoredActorPose(visual.Actor, origin, origin, 0f); ApplyTimelineLayers(visual, definition, origin, car); return;
			}
			// A seated actor is posed relative to the seat root's current transform; otherwise an
			// identity base is used.
			var basePosition = seat != null ? seat.Root.position : Vector3.zero; var baseScale = seat != null ? seat.Root.localScale : Vector3.one; var baseRotation = seat != null ? seat.Root.rotation : Quaternion.identity;
			// For a transition, the previous clip is applied and captured first, then the current
			// clip is applied. SequenceBlend mixes the captured pose back in by seq.Weight, so
			// this order must be kept.
			if (seq.Previous != null)
			{
				ApplyWeightedSequencePose(visual, seq.Previous, seq.PreviousTime, seq.PreviousPlacement.Weight, origin, seat, car, basePosition, baseRotation, baseScale);
				visual.SequenceBlend ??= new AnimatorSequenceBlend(); visual.SequenceBlend.Capture(visual);
			}
			ApplyWeightedSequencePose(visual, seq.Current, seq.Time, seq.Placement.Weight, origin, seat, car, basePosition, baseRotation, baseScale);
			if (seq.Previous != null) visual.SequenceBlend.Apply(seq.Weight);
			visual.AuthoredEvaluation = seq.Current; ApplyTimelineLayers(visual, definition, origin, car);
		}
		private void ApplyWeightedSequencePose(PoseActorVisual visual, ActorAnimationEvaluation evaluation, float time, float weight, DemoActorPoseState origin, VehicleDriverRig seat, Transform car,
			Vector3 position, Quaternion rotation, Vector3 scale)
		{
			// When the weight is below 1, the actor is first reset to its origin pose and that
			// pose is captured. After the clip is applied it is blended toward the captured origin
			// by the weight. At weight 1 the clip pose is used unchanged.
			AnimatorSequenceBlend returnToOrigin = null;
			if (weight < 1f) { if (seat == null) ApplyAuthoredActorPose(visual.Actor, origin, origin, 0f); else { seat.Root.SetPositionAndRotation(position, rotation); seat.Root.localScale = scale; foreach (var bone in origin.Bones) ApplyPoseBone(visual.Actor, null, bone.Path, bone, bone, 0f, origin.Standalone); } returnToOrigin = visual.LayerBaseBlend ??= new AnimatorSequenceBlend(); returnToOrigin.Capture(visual); }
			ApplySequencePose(visual, evaluation, time, seat, car, position, rotation, scale);
			returnToOrigin?.Apply(weight);
		}
		private void ApplySequencePose(PoseActorVisual visual, ActorAnimationEvaluation evaluation, float time, VehicleDriverRig seat, Transform car, Vector3 position, Quaternion rotation, Vector3 scale)
		{
			var state = evaluation.Pose;
			if (seat == null) ApplyAuthoredActorPose(visual.Actor, state, state, 0f);
			else
			{
				// The clip's root position is in car space. TransformVector applies the car's
				// rotation and scale but not its position before the offset is added to the base
				// position.
				seat.Root.position = position + car.TransformVector(state.Position);
				seat.Root.rotation = rotation * state.Rotation; seat.Root.localScale = scale * state.Scale; seat.Root.gameObject.SetActive(state.Visible);
				foreach (var bone in state.Bones) ApplyPoseBone(visual.Actor, null, bone.Path, bone, bone, 0f, state.Standalone);
				seat.CloseFaceShields();
			}
			ApplyAnimatorRig(visual, evaluation.Clip, time, evaluation.Weapon);
		}
		/// <summary>
		/// Static, so other components can test whether the animator window currently has the
		/// input.
		/// </summary>
		internal static bool AnimatorOwnsInput => _instance != null && _instance._animatorOpen;
		private PoseActorVisual AnimatorVisual => _poseActorVisuals.TryGetValue(_poseActorId, out var visual) ? visual : null;
		private string AnimatorLibraryDirectory => Path.Combine(Paths.ConfigPath, "SPTVFX", "Animations");
		private ActorAnimationChannel AnimatorChannel => _animatorClip?.Channels.FirstOrDefault(c => c.Id == _animatorSelected);
		private bool AnimatorWeaponSelected => _animatorOpen && _animatorSelected.StartsWith("@", StringComparison.Ordinal) && _animatorSelected != "@root";
		private void OpenActorAnimator() { OpenActorAnimator(null); }
		/// <summary>
		/// Does nothing while the animator is open or busy. It refuses to open without a posed
		/// actor proxy, or with a placement whose clip is incompatible with the actor's appearance.
		/// </summary>
		private void OpenActorAnimator(ActorAnimationPlacement placement)
		{
			if (_animatorOpen || _animatorBusy) return;
			var actor = FindPoseActor(_poseActorId); var visual = AnimatorVisual;
			if (actor == null || visual?.Actor?.Proxy == null) { ShowEditorNotification("Create or load a pose actor first.", false); return; }
			if (placement != null && !ActorAnimationData.Compatible(placement.Clip, actor.Appearance)) { ShowEditorNotification("This animation uses a different skeleton.", false); return; }
			EndPoseManipulation();
			// Saves the pose editor's draft, dirty flag, base and bone selection in the
			// _animatorOld fields. Playback is paused, and its previous state is kept in
			// _animatorOldPlaying.
			_animatorOldDraft = _poseDraft; _animatorOldDirty = _poseDirty; _animatorOldDraftTime = _poseDraftTime; _animatorOldBase = _poseEditBase; _animatorOldBone = _poseBonePath; _animatorOldBones = _poseBonesTab;
			_animatorSceneTime = _playhead; _animatorOldPlaying = _playing; _playing = false; _rmbCameraLatch = _rmbCameraPending = false;
			_animatorOrigin = CaptureActorForPosing(visual.Actor, true); _animatorOrigin.Grounded = false;
			_animatorPlacement = placement; _animatorExpandedGroup = null;
			if (_animatorWindow == null) BuildActorAnimator(); _animatorCovered.Clear();
			// Every other active canvas child is hidden and recorded in _animatorCovered; the pose
			// helpers and the animator window are left alone.
			foreach (Transform child in _canvasObject.transform) if (child != _animatorWindow.transform && child != _poseHelperRoot.transform && child.gameObject.activeSelf) { _animatorCovered.Add(child.gameObject); child.gameObject.SetActive(false); }
			_animatorWindow.gameObject.SetActive(true); _animatorWindow.transform.SetAsLastSibling();
			_poseHelperRoot.SetParent(_animatorViewport.transform, false); _poseHelperRoot.anchorMin = Vector2.zero; _poseHelperRoot.anchorMax = Vector2.one; _poseHelperRoot.offsetMin = _poseHelperRoot.offsetMax = Vector2.zero; _poseHelperRoot.SetSiblingIndex(2); _animatorHoverHint = null; _animatorGuide.gameObject.SetActive(false);
			_animatorOpen = true; _poseEditBase = false; _poseDirty = false; _animatorWorld = false;
			// A placement's clip is loaded through Copy; without a placement, a clip is built from
			// the actor's current pose.
			_animatorClip = placement?.Clip.Copy() ?? CreateActorAnimationClip(visual);
			// The frame view starts at frame 0 and spans the whole clip.
			_animatorDirty = false; _animatorUndo.Clear(); _animatorRedo.Clear(); _animatorFrame = 0f; _animatorViewStart = 0; _animatorViewFrames = _animatorClip.Frames; _animatorLayoutSize = Vector2.zero;
			_animatorSelected = "@root"; _animatorOverrides.Clear(); _animatorSelectedKeys.Clear(); _animatorEditBefore = null; _poseBonePath = ""; _poseBonesTab = false;
			RefreshAnimatorDestinations(true);
			ResetAnimatorPreviewRange(); BeginAnimatorPreview();
			CachePoseHelpers(visual.Actor); RebuildAnimatorHierarchy();
			if (_animatorRightTab == 3) RefreshAnimatorPoses();
			LayoutActorAnimator(); SampleActorAnimator(); RefreshAnimatorLibrary(); RefreshAnimatorUi(); RenderAnimatorTimeline();
		}
		/// <summary>
		/// Builds a single-key clip with a root channel, one channel per body bone and a weapon
		/// channel. Bones whose ids repeat are added only once.
		/// </summary>
		private ActorAnimationClip CreateActorAnimationClip(PoseActorVisual visual)
		{
			var clip = new ActorAnimationClip { Rig = ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance) };
			clip.Channels.Add(new ActorAnimationChannel { Id = "@root", Path = "Root", Rest = new DemoActorPoseBone(), Keys = new List<ActorAnimationKey> { new ActorAnimationKey() } });
			var ids = new HashSet<string>();
			// Maps each bone transform to its channel id, so a bone's parent channel can be found
			// by walking up the transform hierarchy.
			var mapped = visual.Actor.BoneMap.ToDictionary(p => p.Value, p => ActorAnimationData.BoneId(p.Key));
			foreach (var bone in _animatorOrigin.Bones)
			{
				if (!ActorAnimationData.BodyBonePath(bone.Path)) continue; string id = ActorAnimationData.BoneId(bone.Path); if (!ids.Add(id)) continue;
				visual.Actor.BoneMap.TryGetValue(bone.Path, out var transform); var rest = visual.AnimatorRest.TryGetValue(bone.Path, out var captured) ? captured : bone;
				string parent = "@root";
				// The walk stops at the nearest ancestor that is a mapped bone. TryGetValue leaves
				// parent null when no ancestor matches, which is why it is set back to "@root"
				// afterwards.
				for (var n = transform?.parent; n != null; n = n.parent) if (mapped.TryGetValue(n, out parent)) break;
				parent = parent ?? "@root";
				// The rest pose comes from AnimatorRest when that bone was captured; otherwise the
				// current bone is used. The single key holds the bone's pose from the captured
				// origin.
				clip.Channels.Add(new ActorAnimationChannel { Id = id, Path = bone.Path, Parent = parent, Rest = new DemoActorPoseBone { Path = bone.Path, Position = rest.Position, Rotation = rest.Rotation, Scale = rest.Scale }, Keys = new List<ActorAnimationKey> { new ActorAnimationKey { Position = bone.Position, Rotation = bone.Rotation, Scale = bone.Scale } } });
			}
			// The original equipment is cached only the first time, from OriginalWeapon when set
			// and otherwise from the current weapon.
			if (!visual.AnimatorEquipment.ContainsKey("original")) visual.AnimatorEquipment["original"] = CacheAnimatorEquipment(visual.OriginalWeapon ?? visual.Actor.Weapon);
			var weapon = CaptureAnimatorWeapon(visual.Actor, visual.Actor.Weapon);
			clip.Channels.Add(new ActorAnimationChannel { Id = "@weapon", Path = "Weapon", Keys = new List<ActorAnimationKey> { weapon } }); return clip;
		}
		/// <summary>
		/// The weapon pose is stored relative to the "rpalm" bone, or the proxy root if that bone
		/// is absent. Visible and LeftGrip are true only when a weapon exists.
		/// </summary>
		private ActorAnimationKey CaptureAnimatorWeapon(ReplayActor actor, GameObject weapon)
		{ var key = new ActorAnimationKey { Visible = weapon != null, LeftGrip = weapon != null }; if (weapon == null) return key; var hand = actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == "rpalm").Value ?? actor.Proxy.transform; key.Position = hand.InverseTransformPoint(weapon.transform.position); key.Rotation = Quaternion.Inverse(hand.rotation) * weapon.transform.rotation; key.Scale = weapon.transform.localScale; return key; }
		/// <summary>
		/// Same as CaptureAnimatorWeapon for the actor's current weapon, but with both grips turned
		/// off.
		/// </summary>
		private ActorAnimationKey CaptureRetargetedWeapon(ReplayActor actor) { var key = CaptureAnimatorWeapon(actor, actor.Weapon); key.LeftGrip = key.RightGrip = false; return key; }
	}
}
