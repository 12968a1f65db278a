/*
 * Blends an actor's timeline animation layers onto its bones and runs their IK contacts. It also
 * builds a small rig window for editing one clip placement and its hand or foot contacts, and it
 * handles the timeline's pointer gestures: scrubbing, key dragging, edge auto-scroll and box
 * selection of keys. The selection lives in _timelineSelection, which maps each key to its track.
 * Its primary key is mirrored into _selectedKey and _selectedKeyTrack, and SyncTimelineSelection
 * reconciles the two whenever either side may have changed. A box selection runs
 * BeginTimelineMarquee, then DragTimelineMarquee or RefreshTimelineMarquee, then
 * EndTimelineMarquee. UpdateTimelineSelectionGesture is polled to finish or cancel whichever
 * gesture is live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        // Blends authored clips by their own lifetimes. Retiming one layer cannot disturb another layer's animator state.
        private void ApplyTimelineLayers(PoseActorVisual visual, DemoPoseActor definition,
            DemoActorPoseState origin, Transform car = null)
        {
            // Only placements on layer 1 or above, with positive weight, whose [Start, End] range
            // contains the playhead are applied. They are ordered by layer, then start, then
            // ordinal id, so a later and higher placement is written last and wins over earlier
            // ones.
            foreach (var placement in definition.AnimationClips.Where(p => p.Layer > 0 && p.Weight > 0 && _playhead >= p.Start && _playhead <= p.End).OrderBy(p => p.Layer).ThenBy(p => p.Start).ThenBy(p => p.Id, StringComparer.Ordinal))
            {
                // Evaluations are cached per placement id and rebuilt only when the placement now
                // points at a different clip object.
                if (!visual.LayerEvaluations.TryGetValue(placement.Id, out var evaluation) || !ReferenceEquals(evaluation.Clip, placement.Clip))
                    visual.LayerEvaluations[placement.Id] = evaluation = new ActorAnimationEvaluation(
                        placement.Clip, origin, visual.AnimatorRest);
                var sourceTime = placement.SourceTime(_playhead);
                evaluation.Sample(sourceTime);
                // A BlendIn of zero or less means full strength at once. Otherwise fade rises
                // linearly from 0 at Start to 1 after BlendIn seconds.
                var fade = placement.BlendIn <= 0 ? 1f : Mathf.Clamp01((_playhead - placement.Start) / placement.BlendIn);
                // The smoothstep curve eases the fade. With BlendIn 0.5 and the playhead 0.25 s
                // after Start, fade is 0.5 and smoothstep gives 0.5, so influence is half the
                // weight. At fade 0.2 it gives 0.104.
                var influence = placement.Weight * fade * fade * (3f - 2f * fade);
                foreach (var bone in evaluation.Pose.Bones)
                {
                    var boneId = ActorAnimationData.BoneId(bone.Path);
                    // A bone is skipped if the clip lacks it, the mask excludes it, the actor has
                    // no live node for it, or no rest pose is recorded for it.
                    if (!evaluation.HasBone(bone.Path) || !TimelineActorLayer.Includes(placement.Mask, boneId) ||
                        !visual.Actor.BoneMap.TryGetValue(bone.Path, out var node) || node == null ||
                        !visual.AnimatorRest.TryGetValue(bone.Path, out var rest)) continue;
                    node.localRotation = TimelineActorLayer.Rotation(node.localRotation, bone.Rotation, rest.Rotation,
                        influence, placement.Additive);
                    // In additive mode the target is the current position plus the clip's offset
                    // from rest. In override mode it is the clip position itself. Both are lerped
                    // by influence.
                    node.localPosition = Vector3.Lerp(node.localPosition, placement.Additive
                        ? node.localPosition + bone.Position - rest.Position : bone.Position, influence);
                    // Scale is only blended in override mode; additive layers leave it alone.
                    if (!placement.Additive) node.localScale = Vector3.Lerp(node.localScale, bone.Scale, influence);
                }
                // Layered IK runs after every sampled bone so later higher layers still receive final precedence.
                foreach (var contact in placement.Clip.Contacts ?? new List<ActorAnimationContact>())
                {
                    if (!TimelineActorLayer.Includes(placement.Mask, contact.Joint)) continue;
                    // The contact weight is read at the clip's source frame (source seconds times
                    // Fps) and scaled by the layer's influence.
                    var contactInfluence = ActorAnimationPrecision.Weight(contact, sourceTime * placement.Clip.Fps) * influence;
                    // Weapon-space contacts are skipped when the actor has no weapon, so the
                    // weapon transform is never read when it is absent.
                    if (contactInfluence <= 0 || contact.Space == 1 && visual.Actor.Weapon == null) continue;
                    // Space 1 uses the weapon's world matrix. Other contacts use the actor
                    // origin's TRS, placed under the car's matrix when a car is given and under
                    // identity otherwise.
                    var space = contact.Space == 1 ? visual.Actor.Weapon.transform.localToWorldMatrix :
                        (car != null ? car.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(origin.Position, origin.Rotation, Vector3.one * origin.Scale);
                    SolveAnimatorContact(visual.Actor, contact, space, contactInfluence);
                }
            }
        }

        /// <summary>
        /// Destroys the rig window if one exists and forgets it.
        /// </summary>
        private void CloseTimelineActorRig()
        {
            if (_timelineActorRigWindow != null) Destroy(_timelineActorRigWindow.gameObject);
            _timelineActorRigWindow = null;
        }

        // Reopen after a contact edit so repeated button rows do not leave stale closures talking to destroyed UI.
        private void ShowTimelineActorRig(DemoPoseActor actor, ActorAnimationPlacement placement, string joint = "lpalm")
        {
            // The previous window's position is kept, so the rebuilt window opens where the old
            // one was.
            var position = _timelineActorRigWindow != null ? _timelineActorRigWindow.anchoredPosition : Vector2.zero;
            CloseTimelineActorRig(); PausePlayback();
            var window = _timelineActorRigWindow = BuildSmallWindow("Timeline actor rig", "ACTOR RIG / " + placement.Clip.Name,
                position, WorkspaceInspectorWidth, 600, CloseTimelineActorRig);
            // Every edit rebuilds the whole window with the current joint, so labels and fields
            // show the new values.
            System.Action refresh = () => ShowTimelineActorRig(actor, placement, joint);
            Action<string, System.Action> edit = (label, act) => { act(); refresh(); };
            // Each number field is a muted label over a text input. On end-edit the text is parsed
            // as an invariant-culture float. Text that doesn't parse is ignored, with no apply and
            // no rebuild.
            Action<string, string, float, float, System.Action<float>> number = (label, value, y, x, apply) =>
            { Text(label, window, label, 10, default, Muted, x, y, 162, 14); var field = TextInput(window, value, x, y + 14, 162, 24); 
              field.onEndEdit.AddListener(_ => { float v; if (float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) edit(label, () => apply(v)); });
            };
            // Formats with up to three decimals in invariant culture: 0.25 gives "0.25" and
            // 1.23456 gives "1.235".
            Func<float, string> number_ = v => v.ToString("0.###", CultureInfo.InvariantCulture);

            Button(window, "Choose clip / layer / " + placement.Clip.Name + " / L" + placement.Layer, WorkspaceInspectorInset, WorkspaceHeaderHeight, 504, 24, () => ChooseTimelineActorRigClip(window, actor, joint), false, true);
            // The layer cycles 0, 1, 2, 3, 0. Layer 0 placements are skipped by
            // ApplyTimelineLayers.
            Button(window, "Layer: " + placement.Layer, WorkspaceInspectorInset, 72, AnimatorBodyTop, BoneCamRowHeight,
                () => edit("Layer", () => placement.Layer = placement.Layer >= 3 ? 0 : placement.Layer + 1), false, true);
            Button(window, placement.Additive ? "Additive" : "Override",
                186, 72, AnimatorBodyTop, BoneCamRowHeight,
                () => edit("Mode", () => placement.Additive = !placement.Additive), false, true);
            string[] masks = { "Whole body", "Upper body", "Lower body", "Left arm", "Right arm" };
            // The mask advances through the five names by index modulo their count. It is stored
            // as an index that TimelineActorLayer.Includes reads.
            Button(window, masks[placement.Mask], 354, 72,
                168, BoneCamRowHeight, () => edit("Mask", () => placement.Mask = (placement.Mask + 1) % masks.Length), false, true);
            // Weight is clamped to 0..1, and zero makes ApplyTimelineLayers skip the placement.
            number("Layer weight (0-1)", number_(placement.Weight), 112, WorkspaceInspectorInset, v => placement.Weight = Mathf.Clamp01(v));
            number("Fade in (seconds)", number_(placement.BlendIn), 112, 186,
                v => placement.BlendIn = Mathf.Max(0, v));
            // Only when AddAnimation reports success is the pose editor cancelled.
            Button(window, "Duplicate to free layer", 354, 134, 168, 28, () =>
            { if (_project.Placements.AddAnimation(placement.Clip.Id, placement.Start, actor.Id, placement.Mask)) CancelPoseEditor(); }, false, true);
            var joints = new[] { "lpalm", "rpalm", "lfoot", "rfoot" };
            var names = new[] { "Left hand", "Right hand", "Left foot", "Right foot" };
            // The index of the current joint picks the button label and the next joint in the
            // cycle: left hand, right hand, left foot, right foot, then back.
            int index = Array.IndexOf(joints, joint);
            Button(window, names[index], WorkspaceInspectorInset, 186,
                AnimatorBodyTop, BoneCamRowHeight, () => edit("Limb", () => joint = joints[(index + 1) % joints.Length]), false, true);
            // The playhead is converted to a frame in the clip's own timeline. The editable
            // contact is the first one for this joint whose frame range covers that frame.
            float frame = placement.SourceTime(_playhead) * placement.Clip.Fps;
            var contact = placement.Clip.Contacts?.FirstOrDefault(c => c.Joint == joint && frame >= c.Start && frame <= c.End);
            Button(window, "Capture IK target", 186, 186,
                AnimatorBodyTop, BoneCamRowHeight, () => edit("Capture", () =>
                {
                    // The contact list is created on the first capture.
                    if (placement.Clip.Contacts == null) placement.Clip.Contacts = new List<ActorAnimationContact>();
                    Vector3 target;
                    var space = ActorAnimationContact.KindWeapon;
                    // With a weapon and a matching bone, the target is stored in the weapon's
                    // local space. The bone name is the joint plus "01" for palms or "_03" for
                    // feet, so "lpalm" looks up "lpalm01" and "rfoot" looks up "rfoot_03".
                    if (actor.Weapon != null && actor.BoneMap.TryGetValue(joint + (joint.EndsWith("palm") ? "01" : "_03"), out var bone))
                        target = actor.Weapon.transform.InverseTransformPoint(bone.position);
                    else
                    {
                        // Otherwise the contact is a scene contact. The clip's own joint position
                        // at the current source time is moved into world space with the visual's
                        // pose matrix, or with the actor's TRS when there is no visual.
                        space = ActorAnimationContact.KindScene;
                        var current = actor.Visual != null ? actor.Visual.Pose : Matrix4x4.TRS(actor.Position, actor.Rotation, Vector3.one * actor.Scale);
                        target = placement.Clip.Bone(placement.SourceTime(_playhead), joint)?.Position ?? Vector3.zero;
                        target = current.MultiplyPoint3x4(target);
                    }
                    var origin = DemoActorPoseState.From(actor);
                    // The world target is brought into the actor origin's frame using the inverse
                    // of its rotation combined with a -90 degree X turn. The result is then
                    // divided by the origin scale, floored at 0.001 to avoid division by zero.
                    // Only scene contacts store this local value.
                    var inverse = origin.Rotation * Quaternion.Euler(-90, 0, 0);
                    inverse = Quaternion.Inverse(inverse);
                    var local = inverse * (target - origin.Position) / Mathf.Max(0.001f, origin.Scale);
                    // Authored contacts on this joint that cover the current frame are removed
                    // first, so a capture replaces them instead of stacking.
                    placement.Clip.Contacts.RemoveAll(c => c.Joint == joint && c.Source == ActorAnimationContact.SourceAuthored &&
                        frame >= c.Start && frame <= c.End);
                    // The new contact spans the floor to the ceiling of the frame, so frame 12.4
                    // gives 12..13 and a whole frame 12 gives 12..12. It starts at full influence.
                    // The pole sits 0.25 along -X from a weapon target, or at -forward for scene
                    // targets.
                    placement.Clip.Contacts.Add(new ActorAnimationContact()
                    {
                        Joint = joint, Space = space, Start = Mathf.FloorToInt(frame), End = Mathf.CeilToInt(frame),
                        Influence = 1, Position = Vector3Data.Create(space == ActorAnimationContact.KindWeapon ? target : local),
                        Pole = Vector3Data.Create(space == ActorAnimationContact.KindWeapon ? target - Vector3.right * 0.25f : -Vector3.forward),
                    });
                }), false, true);
            // Contact controls appear only when a contact covers the playhead's frame; otherwise a
            // hint is shown instead.
            if (contact != null)
            {
                Button(window, "Remove IK", 354, 186,
                    168, BoneCamRowHeight, () => edit("Delete", () => placement.Clip.Contacts.Remove(contact)), false, true);
                number("IK weight (0-1)", number_(contact.Influence), 230, WorkspaceInspectorInset, v => contact.Influence = Mathf.Clamp01(v));
                number("Limb twist (degrees)", number_(contact.Twist), 230, 186, v => contact.Twist = v);
                for (int axis = 0; axis < 3; axis++)
                {
                    // The axis is copied because C# shares one for-loop variable across
                    // iterations. Lambdas capturing axis directly would all see 3 when they run.
                    int local = axis;
                    // Each axis field does a read-modify-write through a Vector3 and stores a
                    // freshly created Vector3Data.
                    number("Target " + "XYZ"[axis], number_(((Vector3) contact.Position)[axis]), 300, 18 + axis * 168,
                        v => { var point = (Vector3) contact.Position; point[local] = v; contact.Position = Vector3Data.Create(point); });
                    number("Pole " + "XYZ"[axis], number_(((Vector3) contact.Pole)[axis]), 370, 18 + axis * 168,
                        v => { var point = (Vector3) contact.Pole; point[local] = v; contact.Pole = Vector3Data.Create(point); });
                }
                // Typed frame numbers are rounded to whole frames.
                number("Start frame", number_(contact.Start), 440, WorkspaceInspectorInset, v => contact.Start = Mathf.RoundToInt(v));
                number("End frame", number_(contact.End), 440, 186, v => contact.End = Mathf.RoundToInt(v));
                Text("Rig space", window, "Targets and poles use the contact's scene/weapon frame.\nTwist swivels the elbow or knee around its target axis.", 11, default, Muted, WorkspaceInspectorInset, 520, 504, 54);
            }
            else Text("IK help", window, "Scrub inside this clip and capture a hand or foot target.\nIK controls affect the contact's frame range.", 12, default, Muted, WorkspaceInspectorInset, 236, 504, 80);
        }

        private bool StepTimelineEdgeScroll(Vector2 screen, Camera camera, float seconds, bool vertical)
        {
            // The pointer is in track-row space, with x measured from the left edge and y from the
            // top.
            var pointer = TimelinePointer(screen, camera);
            float oldTime = _timelineScrollTime;
            int oldRows = _workspaceTrackOffset;
            // The time step is capped at 0.05 s, so a long frame hitch cannot make the view jump.
            seconds = Mathf.Clamp(seconds, 0, 0.05f);
            // Horizontal scroll moves by the edge direction times the visible duration times
            // seconds, and is clamped to [0, duration minus visible]. With 10 visible seconds,
            // direction 1 and 0.02 s, the view advances 0.2 s.
            _timelineScrollTime = Mathf.Clamp(_timelineScrollTime + TimelineEdgeScroll.Direction(pointer.x, _timelineContentWidth) * VisibleTimelineDuration * seconds,
                0, Math.Max(0, _timelineDuration - VisibleTimelineDuration));
            if (vertical)
            {
                float direction = TimelineEdgeScroll.Direction(pointer.y, _trackRows.rect.height);
                // Fractional row progress is discarded when the pointer leaves the edge zone or
                // reverses direction, so leftover motion doesn't carry over.
                if (direction == 0 || Math.Sign(direction) != Math.Sign(_timelineMarqueeScroll)) _timelineMarqueeScroll = 0;
                // Rows accrue at 7 per second times direction. The whole part becomes row steps
                // and the remainder carries, so at direction 1 and 0.05 s (0.35 per call) a row
                // moves on every third call.
                _timelineMarqueeScroll += direction * seconds * 7f;
                int steps = (int) _timelineMarqueeScroll;
                _timelineMarqueeScroll -= steps;
                int visibleRows = Math.Max(1, Mathf.FloorToInt(_trackRows.rect.height / WorkspaceRowHeight));
                // The row offset is clamped so the last page still fills the view; visibleRows is
                // never below 1. This uses the track list captured when the marquee began.
                _workspaceTrackOffset = Mathf.Clamp(_workspaceTrackOffset + steps, 0, Math.Max(0, _timelineMarqueeTracks.Count - visibleRows));
            }
            // The timeline re-renders only when something moved, and the result tells callers
            // whether to refresh what depends on it.
            bool changed = oldTime != _timelineScrollTime || oldRows != _workspaceTrackOffset;
            if (changed) RenderWorkspaceTimeline();
            return changed;
        }

        /// <summary>
        /// The pointer is stored so UpdateTimelineEdgePointer can keep scrolling while it rests at
        /// an edge.
        /// </summary>
        private void TrackTimelineScrub(PointerEventData pointer) { _timelineEdgePointer = pointer; _timelineEdgeScrubbing = true; }

        private void UpdateTimelineEdgePointer(float seconds)
        {
            if (_timelineEdgePointer == null) return;
            // This is horizontal scroll only; nothing more happens unless the view actually moved.
            if (!StepTimelineEdgeScroll(_timelineEdgePointer.position, _timelineEdgePointer.pressEventCamera, seconds, false)) return;
            // After scrolling, the scrub is re-applied at the pointer's new normalized x, or the
            // dragged key is re-dragged, so they follow the moving content. The width is floored
            // at 1 to avoid division by zero.
            if (_timelineEdgeScrubbing) ScrubNormalized(TimelinePointer(_timelineEdgePointer.position, _timelineEdgePointer.pressEventCamera).x /
                Mathf.Max(1f, _timelineContentWidth), true);
            else if (_keyDragActive) DragKey(_timelineEdgeKey, null, _timelineEdgePointer);
        }

        private void BuildTimelineMarquee()
        {
            // Full-canvas lane makes empty-space selection work throughout the virtual horizontal timeline.
            Image(_trackRows, Color.clear, true);
            // The marquee component on the track rows receives this controller.
            _trackRows.gameObject.AddComponent<DemoTimelineMarquee>().Controller = this;
            // The selection box is a translucent accent fill with four opaque edge strips, each
            // anchored to one side. It stays hidden until a drag starts.
            _timelineMarquee = Top("Key selection box", _trackRows, 0, 0, 0, 0);
            Image(_timelineMarquee, new Color(Accent.r, Accent.g, Accent.b, 0.16f), false);
            var edge = new Color(Accent.r, Accent.g, Accent.b, 0.9f);
            Image(Rect("Top", _timelineMarquee, new Vector2(0, 1), Vector2.one, new Vector2(0, 1), Vector2.zero), edge, false);
            Image(Rect("Bottom", _timelineMarquee, Vector2.zero, new Vector2(1, 0), new Vector2(0, 1), Vector2.zero), edge, false);
            Image(Rect("Left", _timelineMarquee, Vector2.zero, new Vector2(0, 1), new Vector2(1, 0), Vector2.zero), edge, false);
            Image(Rect("Right", _timelineMarquee, new Vector2(1, 0), Vector2.one, new Vector2(1, 0), Vector2.zero), edge, false);
            _timelineMarquee.gameObject.SetActive(false);
        }

        private Vector2 TimelinePointer(Vector2 screen, Camera camera)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_trackRows, screen, camera, out var point);
            // The local point is rebased so the origin is the rows' top-left corner and y grows
            // downward.
            return new Vector2(point.x - _trackRows.rect.xMin, _trackRows.rect.yMax - point.y);
        }

        // Empty timeline lanes start a box selection; the ruler remains the explicit time control target.
        internal void BeginTimelineMarquee(PointerEventData e, DemoTimelineTrack lane, bool add, bool toggle)
        {
            // No box selection starts during a key drag or while a confirmation is open.
            if (_keyDragActive || WorkspaceConfirmationOpen) return;
            // The selection before the gesture is kept for add, toggle and cancel.
            SyncTimelineSelection(); _timelineMarqueeBefore = new Dictionary<DemoTimelineKey, DemoTimelineTrack>(_timelineSelection);
            // The filtered track list is captured once, so row indices stay stable during the
            // gesture.
            _timelineMarqueePrimary = _selectedKey; _timelineMarqueeTracks = FilterWorkspaceTracks(); _timelineMarqueeCamera = e.pressEventCamera; _timelineMarqueeScreen = e.position;
            var pointer = TimelinePointer(e.position, _timelineMarqueeCamera); _timelineMarqueeTime = XToTime(pointer.x);
            // The anchor row is fractional: with offset 2 and the pointer 1.5 rows below the top,
            // the row is 3.5.
            _timelineMarqueeRow = _workspaceTrackOffset + pointer.y / WorkspaceRowHeight;
            _timelineMarqueeAdd = add; _timelineMarqueeToggle = toggle; _timelineMarqueeLane = lane;
            // Pending without active means a plain click; the first drag event makes the box real.
            _timelineMarqueePending = true; _timelineMarqueeActive = false; _timelineMarqueeScroll = 0;
        }

        internal void DragTimelineMarquee(PointerEventData e)
        {
            if (!_timelineMarqueePending) return;
            // The first drag event marks the gesture active and draws the box.
            _timelineMarqueeActive = true; _timelineMarqueeScreen = e.position; RefreshTimelineMarquee();
        }

        private void RefreshTimelineMarquee()
        {
            var now = TimelinePointer(_timelineMarqueeScreen, _timelineMarqueeCamera);
            // The live corner is clamped to the content area before it is turned into time and
            // row.
            now.x = Mathf.Clamp(now.x, 0, _timelineContentWidth); now.y = Mathf.Clamp(now.y, 0, _trackRows.rect.height);
            float endTime = XToTime(now.x), endRow = _workspaceTrackOffset + now.y / WorkspaceRowHeight;
            float lowTime = Math.Min(endTime, _timelineMarqueeTime), highTime = Math.Max(endTime, _timelineMarqueeTime);
            float lowRow = Math.Min(endRow, _timelineMarqueeRow), highRow = Math.Max(endRow, _timelineMarqueeRow);
            // Add and toggle start from the earlier snapshot, and a plain drag starts empty.
            // Because each refresh rebuilds from the snapshot, shrinking the box restores what it
            // no longer covers.
            var selected = _timelineMarqueeAdd || _timelineMarqueeToggle ? new Dictionary<DemoTimelineKey, DemoTimelineTrack>(_timelineMarqueeBefore) :
                new Dictionary<DemoTimelineKey, DemoTimelineTrack>();
            // Time padding equals 5 pixels: with 10 visible seconds over 1000 pixels that is 0.05
            // s.
            float pad = 5f * VisibleTimelineDuration / Math.Max(1, _timelineContentWidth);
            float rowPad = 0.1388889f;
            for (int i = 0; i < _timelineMarqueeTracks.Count; i++)
            {
                // Row i is picked only if its center i+0.5, widened by about 0.139 rows, overlaps
                // [lowRow, highRow]. A box from 2.4 to 2.6 picks row 2, while 2.7 to 3.2 picks no
                // row.
                if (i + .5f + rowPad < lowRow || i + .5f - rowPad > highRow) continue;
                var track = _timelineMarqueeTracks[i]; if (track.Keys == null) continue;
                foreach (var key in track.Keys)
                    if (key.Time >= lowTime - pad && key.Time <= highTime + pad)
                    {
                        // In toggle mode, keys inside the box that were already selected are
                        // removed; every other key in the box is added.
                        if (_timelineMarqueeToggle && _timelineMarqueeBefore.ContainsKey(key)) selected.Remove(key);
                        else selected[key] = track;
                    }
            }
            // The primary from before the gesture stays if it is still selected.
            SetTimelineSelection(selected, _timelineMarqueePrimary);
            // The anchor is turned back into pixels with the current scroll, so the box's starting
            // corner moves with edge scrolling and is clamped to the visible area.
            float left = Mathf.Clamp(TimeToX(_timelineMarqueeTime), 0, _timelineContentWidth),
                top = Mathf.Clamp((_timelineMarqueeRow - _workspaceTrackOffset) * WorkspaceRowHeight, 0, _trackRows.rect.height);
            SetPanelRect(_timelineMarquee, Math.Min(left, now.x), Math.Min(top, now.y), Math.Abs(left - now.x), Math.Abs(top - now.y));
            // The box is moved to last sibling so it draws above the key handles.
            _timelineMarquee.SetAsLastSibling(); _timelineMarquee.gameObject.SetActive(true);
            RefreshTimelineSelectionStatus();
        }

        internal void EndTimelineMarquee(bool cancel = false)
        {
            if (!_timelineMarqueePending) return;
            // Cancel restores the snapshot. A plain click with no drag clears the keys and makes
            // the clicked lane the selected track.
            if (cancel) SetTimelineSelection(_timelineMarqueeBefore, _timelineMarqueePrimary);
            else if (!_timelineMarqueeActive && !_timelineMarqueeAdd && !_timelineMarqueeToggle) { ClearTimelineKeySelection(); if (_timelineMarqueeLane != null) _selectedTrack = _project.Tracks.IndexOf(_timelineMarqueeLane); }
            // Pointer-up or cancel owns every transient marquee list, making later begin events independent of stale state.
            _timelineMarqueeActive = _timelineMarqueePending = false; _timelineMarqueeBefore = null; _timelineMarqueeTracks = null;
            // The box is hidden and the status refreshed whether or not the gesture was cancelled.
            if (_timelineMarquee != null) _timelineMarquee.gameObject.SetActive(false); RefreshTimelineSelectionStatus();
        }

        // Keeps mouse-up, Escape and focus loss on one path for marquee, key drags and scrubbing.
        private void UpdateTimelineSelectionGesture()
        {
            // An imported-sequence gesture, when present, takes this frame before any timeline
            // gesture.
            if (UpdateImportedSequenceGesture()) return;
            if (!_timelineMarqueePending && !_keyDragActive && !_timelineEdgeScrubbing) return;
            // Focus loss, a closed or hidden timeline, a confirmation, active text input or Escape
            // cancels the marquee, key drag and scrub together. It also records the frame in
            // _editorShortcutConsumedFrame.
            if (!UnityEngine.Application.isFocused || !IsOpen || _timelineWindow == null || !_timelineWindow.gameObject.activeInHierarchy || WorkspaceConfirmationOpen || TextInputActive || Input.GetKeyDown(KeyCode.Escape))
            { _editorShortcutConsumedFrame = Time.frameCount; EndTimelineMarquee(true); CancelTimelineKeyDrag(); EndTimelineScrub(); return; }
            if (_timelineEdgeScrubbing || _keyDragActive)
            {
                // Releasing the button commits a key drag and ends scrubbing. While it is held,
                // the stored pointer follows the mouse and edge scrolling continues.
                if (!Input.GetMouseButton(0)) { if (_keyDragActive) EndKeyDrag(_timelineEdgeTrack, _timelineEdgeKey); EndTimelineScrub(); }
                else { if (_timelineEdgePointer != null) _timelineEdgePointer.position = Input.mousePosition; UpdateTimelineEdgePointer(Time.unscaledDeltaTime); }
                return;
            }
            if (!_timelineMarqueeActive) return;
            // On release the box is refreshed at the release point before ending, so the last
            // movement counts. While it is held, both axes edge-scroll and the box is redrawn when
            // the view moves.
            if (Input.GetMouseButtonUp(0)) { _timelineMarqueeScreen = Input.mousePosition; RefreshTimelineMarquee(); EndTimelineMarquee(); }
            else { _timelineMarqueeScreen = Input.mousePosition; if (StepTimelineEdgeScroll(_timelineMarqueeScreen, _timelineMarqueeCamera, Time.unscaledDeltaTime, true)) RefreshTimelineMarquee(); }
        }

        /// <summary>
        /// A live drag takes the event's final position before the marquee ends.
        /// </summary>
        internal void FinishTimelineMarquee(PointerEventData e)
        { if (_timelineMarqueeActive) DragTimelineMarquee(e); EndTimelineMarquee(); }

        internal static bool TimelineGestureActive { get { return _instance != null && (_instance._keyDragActive || _instance._timelineMarqueePending); } }
        /// <summary>
        /// True only when the selected key is still in its track and that track is still in the
        /// project.
        /// </summary>
        internal static bool TimelineKeysOwnShortcuts { get { return _instance != null && IsOpen && _instance._selectedKey != null && _instance._project?.Tracks?.Contains(_instance._selectedKeyTrack) == true && _instance._selectedKeyTrack?.Keys?.Contains(_instance._selectedKey) == true; } }
        /// <summary>
        /// Clears and refreshes only when a key or multi-selection exists, so idle calls do
        /// nothing.
        /// </summary>
        internal static void ReleaseTimelineKeySelection() { if (_instance != null && (_instance._selectedKey != null || _instance._timelineSelection.Count != 0)) { _instance.ClearTimelineKeySelection(); _instance.RefreshTimelineSelectionStatus(); } }

        private void SyncTimelineSelection()
        {
            // If _selectedKey or its track was changed elsewhere, the multi-selection collapses to
            // that single key and the primary record follows it.
            if (!ReferenceEquals(_selectedKey, _timelineSelectionPrimary) || !ReferenceEquals(_selectedKeyTrack, _timelineSelectionPrimaryTrack))
            { _timelineSelection.Clear(); if (_selectedKey != null && _selectedKeyTrack != null) _timelineSelection[_selectedKey] = _selectedKeyTrack;
              _timelineSelectionPrimary = _selectedKey; _timelineSelectionPrimaryTrack = _selectedKeyTrack; }
            // The selection is iterated over a copy so entries can be removed. Entries whose track
            // left the project or whose key left its track are dropped.
            foreach (var pair in _timelineSelection.ToArray()) if (_project?.Tracks == null || !_project.Tracks.Contains(pair.Value) || pair.Value.Keys?.Contains(pair.Key) != true) _timelineSelection.Remove(pair.Key);
        }

        // Sorting by current project order makes the visible primary deterministic.
        private void SetTimelineSelection(IEnumerable<KeyValuePair<DemoTimelineKey, DemoTimelineTrack>> keys, DemoTimelineKey primary = null)
        {
            // Keys are copied out before Clear because callers may pass _timelineSelection itself,
            // as SelectTimelineKeyFromPointer does.
            var ordered = keys.ToArray(); _timelineSelection.Clear(); foreach (var pair in ordered) _timelineSelection[pair.Key] = pair.Value;
            // Without a valid primary, the key on the earliest project track is chosen, with the
            // earliest time breaking ties; an empty selection yields null.
            if (primary == null || !_timelineSelection.ContainsKey(primary))
                primary = _timelineSelection.OrderBy(p => _project.Tracks.IndexOf(p.Value)).ThenBy(p => p.Key.Time).Select(p => p.Key).FirstOrDefault();
            _selectedKey = _timelineSelectionPrimary = primary;
            _selectedKeyTrack = _timelineSelectionPrimaryTrack = primary == null ? null : _timelineSelection[primary];
            // The selected track index follows the primary key's track.
            if (_selectedKeyTrack != null) _selectedTrack = _project.Tracks.IndexOf(_selectedKeyTrack);
            RefreshTimelineSelectionColors();
        }

        private void ClearTimelineKeySelection() { SetTimelineSelection(Enumerable.Empty<KeyValuePair<DemoTimelineKey, DemoTimelineTrack>>()); }
        private bool IsTimelineKeySelected(DemoTimelineKey key) { return key != null && _timelineSelection.ContainsKey(key); }
        /// <summary>
        /// Selected keys are opaque orange; others use their track kind's tint at 0.55 alpha.
        /// </summary>
        private Color TimelineKeyTint(DemoTimelineTrack track, DemoTimelineKey key)
        { bool selected = IsTimelineKeySelected(key); Color tint = selected ? new Color(1f, 0.76f, 0.34f) : TrackTint(track.Kind); tint.a = selected ? 1f : 0.55f; return tint; }

        private void RefreshTimelineSelectionColors()
        {
            // Each key handle's first child image is recolored; handles missing a key or track are
            // skipped.
            foreach (var row in _workspaceTimelineRows) foreach (var h in row.Keys) if (h != null && h.Key != null && h.Track != null)
                    ((Graphic) h.transform.GetChild(0).GetComponent<Image>()).color = TimelineKeyTint(h.Track, h.Key);
        }

        private void RefreshTimelineSelectionStatus()
        {
            // Shows a hint when empty, otherwise the count with plural: 1 gives "1 key", 3 gives
            // "3 keys".
            SetStatus(_timelineSelection.Count == 0 ? "No keys selected. Drag empty lanes to box-select; drag the ruler to scrub."
                : _timelineSelection.Count + " key" + (_timelineSelection.Count == 1 ? "" : "s") + " selected  /  Shift: add  /  Ctrl: toggle  /  Drag a selected key to move");
            RefreshTimelineTrackInspector();
            _workspaceTimelineDirty = true;
        }

        // Modified picks change the selection here, so the following click only refreshes the status.
        internal void SelectTimelineKeyFromPointer(DemoTimelineTrack track, DemoTimelineKey key, bool add, bool toggle)
        {
            // Keys not on the given track are ignored. The modifier flag tells the following click
            // to only refresh the status.
            if (track?.Keys?.Contains(key) != true) return; SyncTimelineSelection(); _timelinePointerModified = add || toggle;
            // Toggle removes a selected key. Add, toggle, or clicking a key that is already
            // selected keeps the group and ensures the key is in it. A plain click on an
            // unselected key replaces the selection.
            if (toggle && _timelineSelection.ContainsKey(key)) _timelineSelection.Remove(key);
            else if (add || toggle || _timelineSelection.ContainsKey(key)) _timelineSelection[key] = track;
            else { _timelineSelection.Clear(); _timelineSelection[key] = track; }
            // The clicked key is offered as primary. If toggle just removed it,
            // SetTimelineSelection picks a fallback.
            SetTimelineSelection(_timelineSelection, key); RefreshTimelineSelectionStatus();
        }

        /// <summary>
        /// Unmodified clicks go through OnKeyClicked.
        /// </summary>
        internal void ClickTimelineKeyFromPointer(DemoTimelineTrack track, DemoTimelineKey key)
        { if (_timelinePointerModified) RefreshTimelineSelectionStatus(); else OnKeyClicked(track, key); }

        // Picks the nearest overlapping key on the row, or cycles through overlapping keys.
        internal DemoTimelineKey ResolveTimelinePointerKey(DemoTimelineTrack track, DemoTimelineKey fallback, Vector2 screen, Camera camera, bool cycle)
        {
            // With no keys or rows, the key the caller passed in is returned unchanged.
            if (track == null || track.Keys == null || _trackRows == null) return fallback;
            float x = TimelinePointer(screen, camera).x, radius = 11f;
            // Keys within 11 units of the pointer's x are candidates, sorted by time.
            var candidates = track.Keys.Where(k => Mathf.Abs(TimeToX(k.Time) - x) <= radius).OrderBy(k => k.Time).ToList();
            if (candidates.Count == 0) return fallback;
            // Cycling returns the candidate after the selected key, wrapping at the end. If the
            // selected key isn't among the candidates, IndexOf gives -1 and the first candidate is
            // returned.
            if (cycle) return candidates[(candidates.IndexOf(_selectedKey) + 1) % candidates.Count];
            // Otherwise the nearest candidate wins. OrderBy is stable, so an equal distance goes
            // to the earlier key.
            return candidates.OrderBy(k => Mathf.Abs(TimeToX(k.Time) - x)).First();
        }
    }
}
