/*
 * Draws and edits per-property animation curves for one channel in the animator timeline panel,
 * and equips a held item into the clip's "@weapon" channel. RenderAnimatorCurves samples the
 * selected property across the view, fits a vertical range, and draws grid, curve, key diamonds
 * and Bezier handles. It stores the screen positions of handles and keys in _animatorCurveHandles
 * and _animatorVisibleKeys. The pointer handlers then hit-test those lists: press, begin drag,
 * drag, end drag. Every change is wrapped in BeginAnimatorEdit/EndAnimatorEdit and followed by
 * resampling, and any pending entry in _animatorOverrides blocks curve editing.
 */
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.Animations;
using EFT.AssetsManager;
using EFT.Communications;
using EFT.UI;
using EFT.UI.BattleTimer;
using EFT.UI.Settings;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using SlotAnimContainer = System.Collections.Generic.IReadOnlyDictionary<EFT.Animations.EWeaponAnimationSlot, string[]>;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Converts a frame and value into panel offsets measured from the body's left and top
        /// edges; CurveLine and CurveDot add rect.xMin and subtract from rect.yMax, so a larger y
        /// lies further down.
        /// </summary>
        private Vector2 AnimatorCurvePoint(float frame, float value) =>
            new Vector2(AnimatorX(frame), AnimatorCurveY(value));

        private void CurveLine(Vector2 a, Vector2 b, Color color, float width = 2f)
        { var rect = _animatorTimeBody.rect; _animatorTimeGraphic.Line(new Vector2(rect.xMin + a.x, rect.yMax - a.y), new Vector2(rect.xMin + b.x, rect.yMax - b.y), color, width); }

        /// <summary>
        /// Draws a 10×10 box centred on the point; the diamond flag selects diamonds for keys and
        /// plain boxes for Bezier handles.
        /// </summary>
        private void CurveDot(Vector2 p, Color color, bool diamond)
        { var rect = _animatorTimeBody.rect; _animatorTimeGraphic.Box(new Rect(rect.xMin + p.x - 5f, rect.yMax - p.y - 5f, 10f, 10f), color, diamond); }

        private void RenderAnimatorCurves()
        {
            var channel = AnimatorChannel;
            var prev = AnimatorCurveActive();
            var next = AnimatorCurveNext(prev);
            // An imported channel with an edit shape is shown as a single weight-offset curve, so
            // the property is forced to 0 and the title and axis buttons are disabled.
            bool editableImported = ImportedAnimatorOpen && channel != null && ImportedAnimationEdits.Shape(channel.Id, out _, out _);
            if (editableImported) _animatorCurveProperty = 0;
            // Property indices are 0–2 position axes, 3–5 scale axes and 6 rotation progress. The
            // root channel only offers the first scale axis, so scale y/z selections fall through
            // to rotation.
            if (channel?.Id == "@root" && (_animatorCurveProperty == 4 || _animatorCurveProperty == 5))
                _animatorCurveProperty = 6;
            int p = _animatorCurveProperty;
            _animatorCurveHandles.Clear();
            _animatorVisibleKeys.Clear();
            _animatorCurveTitle.text = editableImported ? "Weight offset" : p < 3 ? "Position · m" : p < 6 ? "Scale" : "Rotation";
            _animatorCurveTitle.GetComponentInParent<Button>().interactable = !editableImported;
            for (int axis = 0; axis < 3; axis++)
            {
                // Axis buttons apply only to position and scale; on the root channel, scale allows
                // only axis 0, matching the redirect above.
                _animatorCurveAxes[axis].interactable = !editableImported && p < 6 && (channel?.Id != "@root" || p < 3 || axis == 0);
                SetAnimatorButtonState(_animatorCurveAxes[axis], !editableImported && p < 6 && p % 3 == axis);
            }
            // A pending pose override disables the frame field, the value field and the mode
            // buttons until it is keyed or reverted.
            bool lockedByDraft = _animatorOverrides.Count > 0;
            _animatorCurveFrame.interactable = prev != null && !lockedByDraft;
            _animatorCurveValue.interactable = prev != null && p < 6 && !lockedByDraft;
            if (!_animatorCurveFrame.isFocused) _animatorCurveFrame.SetTextWithoutNotify(prev?.Frame.ToString() ?? "");
            // Values show up to five decimals in invariant culture. Rotation shows nothing because
            // its curve is a 0→1 progress, not a stored value.
            if (!_animatorCurveValue.isFocused) _animatorCurveValue.SetTextWithoutNotify(prev != null && p < 6 ? ActorAnimationPrecision.Value(prev, p).ToString("0.#####", CultureInfo.InvariantCulture) : "");
            // prevCurve is null when the key has no per-property curve; the mode buttons then
            // reflect the key's Ease instead.
            var prevCurve = prev == null ? null : ActorAnimationPrecision.Get(prev, p);
            // Four interpolation modes, where mode 3 is Bezier with draggable handles. They need a
            // following key because a mode shapes the outgoing segment.
            for (int i = 0; i < 4; i++)
            {
                _animatorCurveModes[i].interactable = next != null && !lockedByDraft;
                SetAnimatorButtonState(_animatorCurveModes[i], prev != null && (prevCurve != null ? prevCurve.Mode : prev.Ease) == i);
            }
            _animatorCurveHint.text = lockedByDraft ? "Key or revert the pose before editing curves." : prev == null ? "Select a joint and add keys to draw a curve." : next == null ? "Last key: select an earlier key to shape its outgoing segment." : p == 6 ? "Rotation progress: 0 → 1. Drag the handles to shape the turn; the rig keeps quaternion rotation." : "Drag diamonds: frame / value. Bezier: drag the two handles. Each axis has its own curve.";
            if (editableImported && !lockedByDraft) _animatorCurveHint.text = "Weight offset: 1 = 100%. Drag diamonds to change frame or weight; Bezier handles shape the transition.";
            if (channel == null) return;
            var state = new ActorAnimationKey();
            var points = new List<Vector2>();
            // Rotation progress is plotted only across the prev→next segment; other properties
            // span the visible frame window.
            float first = p == 6 && next != null ? prev.Frame : _animatorViewStart;
            float last = p == 6 && next != null ? next.Frame : _animatorViewStart + _animatorViewFrames;
            // 161 samples give 160 line segments; for a window of frames 0–80 that is one sample
            // every half frame.
            for (int i = 0; i <= 160; i++)
            {
                float frame = Mathf.Lerp(first, last, i / 160f);
                float value;
                // Rotation evaluates the curve from 0 to 1 at the normalised position in the
                // segment; Max(1, …) keeps the divisor at least one frame.
                if (p == 6)
                    value = prev == null || next == null ? 0f : ActorAnimationPrecision.Curve(prevCurve, prev.Ease, 0f, 1f, (frame - first) / Mathf.Max(1f, last - first));
                else { ActorAnimationData.Sample(channel, frame, state); value = ActorAnimationPrecision.Value(state, p); }
                points.Add(new Vector2(frame, value));
            }
            // Segment end values. Bezier handle values are stored as offsets from these, and
            // rotation uses fixed ends of 0 and 1.
            float fromValue = prev == null ? 0f : p == 6 ? 0f : ActorAnimationPrecision.Value(prev, p);
            float toValue = next == null ? 0f : p == 6 ? 1f : ActorAnimationPrecision.Value(next, p);
            // The vertical range is frozen while dragging so the graph does not rescale under the
            // pointer.
            if (!_animatorCurveDragging)
            {
                _animatorCurveMin = p == 6 ? 0f : points.Min(point => point.y);
                _animatorCurveMax = p == 6 ? 1f : points.Max(point => point.y);
                // For Bezier segments the range is widened to include both handle values so
                // handles stay on screen.
                if (prevCurve?.Mode == 3 && next != null)
                {
                    _animatorCurveMin = Mathf.Min(_animatorCurveMin, fromValue + prevCurve.OutValue, toValue + prevCurve.InValue);
                    _animatorCurveMax = Mathf.Max(_animatorCurveMax, fromValue + prevCurve.OutValue, toValue + prevCurve.InValue);
                }
                // Pads each side by 12% of the range, with a floor of .05 for scale and .02
                // otherwise. A range of 0–1 becomes -0.12–1.12, and a flat scale of 1 becomes
                // 0.95–1.05.
                float span = Mathf.Max(p >= 3 && p < 6 ? .05f : .02f, (_animatorCurveMax - _animatorCurveMin) * .12f);
                _animatorCurveMin -= span; _animatorCurveMax += span;
            }
            // Five horizontal grid lines at quarter steps, with labels kept inside the body's
            // height.
            for (int i = 0; i < 5; i++)
            {
                float value = Mathf.Lerp(_animatorCurveMin, _animatorCurveMax, i / 4f);
                float y = AnimatorCurveY(value);
                CurveLine(new Vector2(0, y), new Vector2(_animatorTimeBody.rect.width, y), new Color(.17f, .2f, .24f), 1f);
                _animatorCurveTicks[i].text = value.ToString("0.###", CultureInfo.InvariantCulture);
                SetPanelRect(_animatorCurveTicks[i].rectTransform, 6f, Mathf.Clamp(y - WorkspaceInspectorInset, 2f, _animatorTimeBody.rect.height - 20f), 90f, WorkspaceInspectorInset);
            }
            // Axis colours are red, green and blue for x, y and z; rotation uses the accent
            // colour.
            Color curveColor = p == 6 ? Accent : new[]{new Color(1, .4f, .4f), new Color(.4f, .9f, .55f), new Color(.45f, .65f, 1)}[p % 3];
            for (int i = 1; i < points.Count; i++) CurveLine(AnimatorCurvePoint(points[i - 1].x, points[i - 1].y), AnimatorCurvePoint(points[i].x, points[i].y), curveColor);
            foreach (var key in channel.Keys)
            {
                // In rotation mode only the segment's two keys are drawn, at progress 0 and 1.
                if (p == 6 && key != prev && key != next) continue;
                float value = p == 6 ? (key == next ? 1 : 0) : ActorAnimationPrecision.Value(key, p);
                Vector2 point = AnimatorCurvePoint(key.Frame, value);
                // Keys outside the visible width are neither drawn nor added to the hit-test list.
                if (point.x < 0f || point.x > _animatorTimeBody.rect.width) continue;
                _animatorVisibleKeys.Add(new AnimatorVisibleKey { Channel = channel, Key = key, Point = point });
                CurveDot(point, key == prev ? Accent : TextColor, true);
            }
            // Handle 0 is the outgoing handle at OutTime of the segment and handle 1 the incoming
            // one at InTime; DragAnimatorCurve relies on this order. With keys at frames 10 and 30
            // and OutTime .25, handle 0 sits at frame 15.
            if (prevCurve?.Mode == 3 && next != null)
            {
                float span = next.Frame - prev.Frame;
                _animatorCurveHandles.Add(AnimatorCurvePoint(prev.Frame + span * prevCurve.OutTime, fromValue + prevCurve.OutValue));
                _animatorCurveHandles.Add(AnimatorCurvePoint(prev.Frame + span * prevCurve.InTime, toValue + prevCurve.InValue));
                CurveLine(AnimatorCurvePoint(prev.Frame, fromValue), _animatorCurveHandles[0], Muted, 1f);
                CurveLine(AnimatorCurvePoint(next.Frame, toValue), _animatorCurveHandles[1], Muted, 1f);
                foreach (var point in _animatorCurveHandles) CurveDot(point, Accent, false);
            }
        }

        /// <summary>
        /// Sets the interpolation mode of the active key's outgoing segment for the current
        /// property; nothing happens without a next key or while overrides are pending.
        /// </summary>
        private void SetAnimatorCurveMode(int mode)
        {
            var prev = AnimatorCurveActive();
            var next = AnimatorCurveNext(prev);
            if (prev == null || next == null || _animatorOverrides.Count > 0) return;
            BeginAnimatorEdit();
            // One curve slot per property index 0–6.
            prev.Curves ??= new ActorAnimationCurve[7];
            var existing = prev.Curves[_animatorCurveProperty];
            // The value change across the segment; rotation uses 1 because its progress runs from
            // 0 to 1.
            float span = _animatorCurveProperty == 6 ? 1f : ActorAnimationPrecision.Value(next, _animatorCurveProperty) - ActorAnimationPrecision.Value(prev, _animatorCurveProperty);
            // Re-selecting Bezier keeps the existing handles. Otherwise a fresh curve is made, and
            // if the previous mode was 0 the handle offsets start at a third of the change. For
            // values 1→4 that gives OutValue 1 and InValue -1.
            prev.Curves[_animatorCurveProperty] = mode != 3 || existing == null || existing.Mode != 3
                ? new ActorAnimationCurve { Mode = mode, OutValue = (existing != null ? existing.Mode : prev.Ease) == 0 ? span / 3f : 0f, InValue = (existing != null ? existing.Mode : prev.Ease) == 0 ? -span / 3f : 0f }
                : existing;
            _animatorSelectedKeys.Clear();
            _animatorSelectedKeys.Add(prev);
            EndAnimatorEdit();
            SampleActorAnimator();
            _animatorTimelineDirty = true;
        }

        /// <summary>
        /// Applies the typed frame or value to the active key. Unparseable or non-finite text, or
        /// pending overrides, just refresh the UI so the field shows the stored value again.
        /// </summary>
        private void EditAnimatorCurveKey(string text, bool frame)
        {
            var key = AnimatorCurveActive();
            if (key == null || _animatorOverrides.Count > 0 ||
                !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !ActorAnimationData.Finite(value))
            {
                RefreshAnimatorUi();
                return;
            }
            // The frame must lie within the clip and must not round to another key's frame; typing
            // 12.4 next to a key at 12 is rejected.
            if (frame && (value < 0 || value > _animatorClip.Frames || AnimatorChannel.Keys.Any(k => k != key && Mathf.RoundToInt(k.Frame) == Mathf.RoundToInt(value))))
            {
                _animatorStatus.text = "Frame is outside the clip or already occupied";
                RefreshAnimatorUi();
                return;
            }
            BeginAnimatorEdit();
            if (frame) key.Frame = Mathf.RoundToInt(value);
            else ActorAnimationPrecision.SetValue(key, _animatorCurveProperty, value);
            // Re-sorting keeps Keys ordered by frame, which the neighbour bounds in
            // DragAnimatorCurve depend on.
            AnimatorChannel.Keys.Sort((a, b) => a.Frame.CompareTo(b.Frame));
            EndAnimatorEdit();
            SampleActorAnimator();
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Hit-tests a press within 12 px. Handles are checked before keys so a handle over a
        /// diamond wins, and an empty spot seeks the playhead to the clicked frame. Playback stops
        /// on any press.
        /// </summary>
        private void PressAnimatorCurve(PointerEventData e)
        {
            if (_animatorOverrides.Count > 0) return;
            _animatorPlaying = false;
            Vector2 point = AnimatorLocal(_animatorTimeBody, e);
            _animatorCurveHandle = -1;
            _animatorCurveCanDrag = false;
            for (int i = 0; i < _animatorCurveHandles.Count; i++)
            {
                if (Vector2.Distance(point, _animatorCurveHandles[i]) >= 12f) continue;
                _animatorCurveHandle = i;
                _animatorCurveCanDrag = true;
                return;
            }
            var nearest = _animatorVisibleKeys.Where(k => Vector2.Distance(k.Point, point) < 12f)
                .OrderBy(k => Vector2.Distance(k.Point, point)).FirstOrDefault();
            if (nearest.Key == null)
            {
                SeekActorAnimator(AnimatorFrameAt(point.x));
                return;
            }
            // Pressing a key selects it alone, moves the playhead onto its frame and allows a drag
            // to start.
            _animatorCurveCanDrag = true;
            _animatorCurveKey = nearest.Key;
            _animatorSelectedKeys.Clear();
            _animatorSelectedKeys.Add(nearest.Key);
            _animatorFrame = nearest.Key.Frame;
            SampleActorAnimator();
            _animatorTimelineDirty = true;
        }

        /// <summary>
        /// A drag only starts after a press hit something. It opens the edit that
        /// EndAnimatorCurveDrag closes.
        /// </summary>
        private void BeginAnimatorCurveDrag()
        {
            if (!_animatorCurveCanDrag || _animatorOverrides.Count > 0 || AnimatorCurveActive() == null) return;
            _animatorCurveDragging = true;
            BeginAnimatorEdit();
        }

        private void DragAnimatorCurve(PointerEventData e)
        {
            if (!_animatorCurveDragging || _animatorOverrides.Count > 0) return;
            var active = AnimatorCurveActive();
            var next = AnimatorCurveNext(active);
            if (active == null) return;
            var point = AnimatorLocal(_animatorTimeBody, e);
            float value = AnimatorCurveValueAt(point.y);
            // Handle drag: t is the pointer's position within the segment clamped to 0–1. With
            // keys at 10 and 30 and the pointer at frame 20, t is .5.
            if (_animatorCurveHandle >= 0 && next != null)
            {
                var curve = ActorAnimationPrecision.Get(active, _animatorCurveProperty);
                if (curve == null || curve.Mode != 3) return;
                float t = Mathf.Clamp01((AnimatorFrameAt(point.x) - active.Frame) / (next.Frame - active.Frame));
                // Rotation handles stay within 0–1 progress; other values are limited to ±10000.
                value = _animatorCurveProperty == 6
                    ? Mathf.Clamp01(value)
                    : Mathf.Clamp(value, -10000f, 10000f);
                if (_animatorCurveHandle == 0)
                {
                    // The outgoing handle may not pass the incoming one in time, and vice versa
                    // below, so the handles never cross.
                    curve.OutTime = Mathf.Min(t, curve.InTime);
                    curve.OutValue = value - (_animatorCurveProperty == 6 ? 0 : ActorAnimationPrecision.Value(active, _animatorCurveProperty));
                }
                else
                {
                    curve.InTime = Mathf.Max(t, curve.OutTime);
                    curve.InValue = value - (_animatorCurveProperty == 6 ? 1 : ActorAnimationPrecision.Value(next, _animatorCurveProperty));
                }
            }
            else
            {
                // Key drag: the frame is clamped one frame inside its neighbours so keys never
                // share or swap frames. With neighbours at 8 and 14, the key stays within 9–13.
                // The value follows the pointer in the same step.
                int frame = Mathf.Clamp(Mathf.RoundToInt(AnimatorFrameAt(point.x)), 0, _animatorClip.Frames);
                int index = AnimatorChannel.Keys.IndexOf(active);
                int min = index == 0 ? 0 : AnimatorChannel.Keys[index - 1].Frame + 1;
                int max = index + 1 == AnimatorChannel.Keys.Count ? _animatorClip.Frames : AnimatorChannel.Keys[index + 1].Frame - 1;
                active.Frame = Mathf.Clamp(frame, min, max);
                ActorAnimationPrecision.SetValue(active, _animatorCurveProperty, value);
                _animatorFrame = active.Frame;
            }
            _animatorMotionDirty = true;
            SampleActorAnimator();
            _animatorTimelineDirty = true;
        }

        /// <summary>
        /// Closes the edit only if a drag actually began, but always clears press state so the next
        /// press starts fresh.
        /// </summary>
        private void EndAnimatorCurveDrag()
        {
            if (_animatorCurveDragging) { _animatorCurveDragging = false; EndAnimatorEdit(); SampleActorAnimator(); }
            _animatorCurveCanDrag = false;
            _animatorCurveHandle = -1;
            _animatorTimelineDirty = true;
        }
        /// <summary>
        /// Switches the clip's held item. Mode 1 shows none, mode 2 loads the item asynchronously,
        /// and any other mode uses the cached "original" visual. _animatorBusy blocks re-entry
        /// until the finally block clears it.
        /// </summary>
        private async void SetAnimatorEquipment(PassengerHeldItem equipment, int mode)
        {
            if (!_animatorOpen || _animatorBusy) return;
            var visual = AnimatorVisual;
            var at = _animatorClip;
            // Records whether a weapon was shown before; an actor that was unarmed gets the item
            // in a carry pose instead of at the hands.
            bool wasArmed = visual.Actor.Weapon != null && at.EquipmentMode != 1;
            try
            {
                _animatorBusy = true;
                _animatorPlaying = false;
                RefreshAnimatorUi();
                // Loading uses a copy, so the clip itself is changed only after the await
                // succeeds.
                var next = at.Copy(); next.EquipmentMode = mode; next.Equipment = equipment?.Copy();
                AnimatorEquipmentVisual equipVisual = null;
                if (mode == 2) equipVisual = await LoadAnimatorEquipment(visual, FindPoseActor(_poseActorId), next, _poseActorCancellation.Token);
                else visual.AnimatorEquipment.TryGetValue("original", out equipVisual);
                // If the animator closed or another clip opened during loading, the result is
                // dropped.
                if (!_animatorOpen || !ReferenceEquals(_animatorClip, at)) return;

                BeginAnimatorEdit();
                at.EquipmentMode = mode; at.Equipment = equipment?.Copy(); at.EquipmentCacheKey = null;
                var weaponChannel = at.Channels.First(c => c.Id == "@weapon");
                // Fallback key when nothing is placed. It is visible only if an item was loaded,
                // and it uses the left grip unless the item frees the support hand.
                var key = new ActorAnimationKey { Frame = Mathf.RoundToInt(_animatorFrame), Visible = mode != 1 && equipVisual?.Root != null, LeftGrip = mode != 1 && equipment?.FreeSupportHand != true };
                if (key.Visible)
                {
                    var actor = visual.Actor;
                    Transform bone = actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == "rpalm").Value;
                    if (bone != null && equipVisual.Right != null)
                    {
                        equipVisual.Root.SetActive(true);
                        // Match the body-hand socket.
                        equipVisual.Root.transform.rotation = bone.rotation * Quaternion.Inverse(equipVisual.Right.rotation) * equipVisual.Root.transform.rotation;
                        // After rotating the item onto the palm, this shift puts its right-hand
                        // grip point exactly on the palm.
                        equipVisual.Root.transform.position += bone.position - equipVisual.Right.position;
                        Transform leftHand = actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == "lpalm").Value;
                        bool reachLeftHand = !wasArmed;
                        // Reach test: if the support target lies farther from the arm's root than
                        // upper plus lower arm length minus 3 cm, the left hand cannot reach. With
                        // segments of .3 and .28, any target beyond .55 forces the carry pose.
                        if (leftHand != null && equipVisual.Left != null && TryPoseLimb(leftHand, out var start, out var middle))
                        {
                            Vector3 target = equipVisual.FittedSupport
                                ? equipVisual.Root.transform.TransformPoint(equipVisual.Support)
                                : equipVisual.Left.position;
                            reachLeftHand |= Vector3.Distance(start.position, target)
                                > Vector3.Distance(start.position, middle.position) + Vector3.Distance(middle.position, leftHand.position) - .03f;
                        }
                        // Carry pose tilts the item 15° about the proxy's x axis and puts the grip
                        // at a proxy-relative offset from the pelvis, scaled by the proxy's x
                        // scale. The right hand is then gripped to it, and the resulting bone
                        // rotations are copied into the pose draft.
                        if (reachLeftHand)
                        {
                            var rig = GetVehicleDriverRig(actor);
                            float scale = actor.Proxy.transform.lossyScale.x;
                            equipVisual.Root.transform.rotation = actor.Proxy.transform.rotation * Quaternion.Euler(15f, 0f, 0f);
                            equipVisual.Root.transform.position += rig.Pelvis.position
                                + actor.Proxy.transform.rotation * new Vector3(.1f, .3f, .27f) * scale
                                - equipVisual.Right.position;
                            AnimatorGrip(actor, "rpalm", equipVisual.Right);
                            foreach (var b in _poseDraft.Bones)
                                if (actor.BoneMap.TryGetValue(b.Path, out var t)) b.Rotation = t.localRotation;
                        }
                        // The key is captured from where the item actually ended up, then
                        // re-stamped with the current frame and grip flag.
                        key = CaptureAnimatorWeapon(actor, equipVisual.Root); key.Frame = Mathf.RoundToInt(_animatorFrame); key.LeftGrip = equipment?.FreeSupportHand != true;
                    }
                    // Fingers take the item's grip rotations; with no item shown, digit bones
                    // return to their rest rotations.
                    foreach (var b in _poseDraft.Bones) if (equipVisual.Fingers.TryGetValue(ActorAnimationData.BoneId(b.Path), out var r)) b.Rotation = r;
                }
                else foreach (var b in _poseDraft.Bones) if (ActorAnimationData.BoneId(b.Path).Contains("digit") && visual.AnimatorRest.TryGetValue(b.Path, out var r)) b.Rotation = r.Rotation;
                // The new key is stored and the overrides committed before the edit closes, so the
                // change lands as one edit.
                StoreAnimatorKey(weaponChannel, key); _animatorWeaponDraft = key; AnimatorPoseChanged(); CommitAnimatorOverrides();
                EndAnimatorEdit(); SampleActorAnimator(); RefreshAnimatorPreviewRenderers(); RebuildAnimatorHierarchy();
                if (mode != 1) OpenAnimatorProp();
            }
            catch (Exception error) { if (_animatorOpen) _animatorStatus.text = "Equipment: " + error.Message; }
            finally
            {
                _animatorBusy = false;
                if (_animatorOpen)
                {
                    RefreshAnimatorEquipmentChoices();
                    // Clears a lingering loading message.
                    if (_animatorStatus.text == "Loading equipment…") RefreshAnimatorUi();
                }
            }
        }

        /// <summary>
        /// Applies a change to a copy of the weapon key. Grips being released first capture the
        /// hand pose from a fresh render, so the hand stays where it was rather than snapping back.
        /// </summary>
        private void EditAnimatorWeaponSetting(Action<ActorAnimationKey> edit, bool preserveWorld = false)
        {
            if (_animatorBusy) return;
            BeginAnimatorEdit();
            var next = _animatorWeaponDraft.Copy(); edit(next);
            bool leftReleased = _animatorWeaponDraft.LeftGrip && !next.LeftGrip;
            bool rightReleased = _animatorWeaponDraft.RightGrip && !next.RightGrip;
            if (leftReleased || rightReleased)
            {
                RenderActorAnimator();
                if (leftReleased) CaptureReleasedAnimatorGrip("lpalm");
                if (rightReleased) CaptureReleasedAnimatorGrip("rpalm");
                AnimatorPoseChanged();
            }
            // With preserveWorld, position and rotation are recomputed relative to the new mount
            // so the weapon keeps its world placement; the proxy stands in when the mount has no
            // reference.
            if (preserveWorld && AnimatorVisual.Actor.Weapon != null)
            {
                var actor = AnimatorVisual.Actor;
                var mount = AnimatorPropReference(actor, next.Mount);
                if (mount == null) mount = actor.Proxy.transform;
                var weapon = actor.Weapon.transform;
                next.Position = mount.InverseTransformPoint(weapon.position);
                next.Rotation = Quaternion.Inverse(mount.rotation) * weapon.rotation;
            }
            _animatorWeaponDraft = next;
            // The change waits as a pending override unless auto-key is on, and while pending it
            // blocks all curve editing.
            _animatorOverrides["@weapon"] = next;
            if (_animatorAutoKey) CommitAnimatorOverrides();
            EndAnimatorEdit();
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Copies the current local position, rotation and scale of the limb's root bone and every
        /// bone beneath it into the pose draft.
        /// </summary>
        private void CaptureReleasedAnimatorGrip(string id)
        {
            var actor = AnimatorVisual?.Actor;
            if (actor?.BoneMap == null || _poseDraft == null) return;
            var bone = actor.BoneMap.FirstOrDefault(pair => ActorAnimationData.BoneId(pair.Key) == id).Value;
            Transform start;
            if (bone == null || !TryPoseLimb(bone, out start, out _)) return;
            foreach (var item in _poseDraft.Bones)
            {
                if (!actor.BoneMap.TryGetValue(item.Path, out var transform) || transform == null) continue;
                if (transform != start && !transform.IsChildOf(start)) continue;
                item.Position = transform.localPosition;
                item.Rotation = transform.localRotation;
                item.Scale = transform.localScale;
            }
        }

        private void AddAnimatorWeaponParts()
        {
            if (!AnimatorVisual.AnimatorEquipment.TryGetValue(AnimatorEquipmentId(_animatorClip), out var visual) || visual.Root == null) return;
            BeginAnimatorEdit();
            foreach (var part in visual.Parts)
            {
                if (part.Value == visual.Root.transform || part.Key.IndexOf("Human", StringComparison.OrdinalIgnoreCase) >= 0 || part.Key.IndexOf("IK_marker", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                string id = "@part/" + part.Key;
                if (_animatorClip.Channels.Any(c => c.Id == id)) continue;
                var rest = visual.Rest[part.Key];
                _animatorClip.Channels.Add(new ActorAnimationChannel
                { Id = id, Path = part.Key, Parent = "@weapon", Rest = new DemoActorPoseBone { Position = rest.Position, Rotation = rest.Rotation, Scale = rest.Scale }, Keys = new List<ActorAnimationKey> { rest.Copy() } });
                if (_animatorClip.Channels.Count >= 1024) break;
            }
            EndAnimatorEdit();
            RebuildAnimatorHierarchy();
        }

        /// <summary>
        /// Tells whether a palm is driven by the item's grip: the item must be visible, active and
        /// loaded. The left palm needs mount other than 2, LeftGrip and a left socket; the right
        /// palm needs mount other than 0, RightGrip and a right socket. Any other joint returns
        /// false.
        /// </summary>
        private bool AnimatorAutomaticGrip(string joint)
        {
            var visual = AnimatorVisual;
            if (!_animatorWeaponDraft.Visible || visual?.Actor.Weapon == null || !visual.Actor.Weapon.activeInHierarchy ||
                !visual.AnimatorEquipment.TryGetValue(AnimatorEquipmentId(_animatorClip), out var equipment)) return false;
            if (joint == "lpalm") return _animatorWeaponDraft.Mount != 2 && _animatorWeaponDraft.LeftGrip && equipment.Left != null;
            return joint == "rpalm" && _animatorWeaponDraft.Mount != 0 && _animatorWeaponDraft.RightGrip && equipment.Right != null;
        }
    }
}
