/*
 * Edits a prop or weapon inside the actor animator and builds the timeline toolbar around it. A
 * moved prop transform is read back by AnimatorWeaponChanged into a key stored in
 * _animatorOverrides, and that key is committed at once when auto key is on. Weapon keys hold
 * position and rotation relative to a mount: 0 is the right palm, 2 the left palm and 1 the actor
 * proxy. RefreshAnimatorPropEditor writes keys back into the nine slider and text rows while
 * _animatorFieldsSyncing is raised, so its own writes do not start new edits.
 * TrySampleAnimatorPropTransition blends in world space between keys on different mounts, and
 * AnimatorX and AnimatorFrameAt convert between timeline frames and pixels.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        private Transform AnimatorTransformTarget()
        {
            if (!_animatorOpen || !AnimatorWeaponSelected
                || AnimatorVisual == null)
                return null;
            AnimatorEquipmentVisual visual;
            if (!AnimatorVisual.AnimatorEquipment.TryGetValue(
                AnimatorEquipmentId(_animatorClip), out visual)
                || visual.Root == null) return null;
            return _animatorSelected == "@weapon"
                ? visual.Root.transform
                : (visual.Parts.TryGetValue(AnimatorChannel.Path,
                out Transform part) ? part : null);
        }

        private void AnimatorWeaponChanged()
        {
            // History is invalidated before the null check, so it is dropped even when no target
            // resolves.
            InvalidatePosePreviewHistory();
            Transform target = AnimatorTransformTarget();
            if (target == null) return;
            ActorAnimationKey key;
            if (_animatorSelected == "@weapon")
            {
                // Copying keeps the draft's other settings, such as Mount, Visible and ease, while
                // the stored draft is replaced instead of changed in place.
                key = _animatorWeaponDraft.Copy();
                Transform reference = AnimatorPropReference(
                    AnimatorVisual.Actor, key.Mount);
                if (reference == null) reference =
                    AnimatorVisual.Actor.Proxy.transform;
                // The position is stored in the mount's space. With a reference at (0,1,0),
                // unrotated and unscaled, and the prop at (0,1.2,0.1), the stored Position is
                // (0,0.2,0.1).
                key.Position = (DemoVector3)reference.InverseTransformPoint(
                    target.position);
                // The rotation is stored relative to the reference, so reference.rotation *
                // key.Rotation rebuilds the world rotation, as WorldKey does below.
                key.Rotation = (DemoQuaternion)(Quaternion.Inverse(reference.rotation)
                    * target.rotation);
                // Scale is taken from the local transform and is not made relative to the
                // reference.
                key.Scale = (DemoVector3)target.localScale;
                _animatorWeaponDraft = key;
            }
            else
            {
                // Non-weapon parts have no mount, so their local transform and active flag are
                // stored directly.
                key = new ActorAnimationKey
                {
                    Position = (DemoVector3)target.localPosition,
                    Rotation = (DemoQuaternion)target.localRotation,
                    Scale = (DemoVector3)target.localScale,
                    Visible = target.gameObject.activeSelf,
                };
            }
            // The key is stored under the selected channel id and replaces any pending override
            // for that channel.
            _animatorOverrides[_animatorSelected] = key;
            // With auto key off, the override stays pending until it is keyed or reverted.
            if (_animatorAutoKey) CommitAnimatorOverrides();
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Mount 0 matches only the "rpalm" joint and mount 2 only "lpalm". Mount 1 and any other
        /// value never match.
        /// </summary>
        private static bool AnimatorPropCarriedBy(ActorAnimationKey key, string joint)
        {
            return (key.Mount == 0
                && joint == "rpalm")
                || (key.Mount == 2 && joint == "lpalm");
        }

        /// <summary>
        /// Mount 2 is labelled left hand and mount 0 right hand. Every other value, including 1, is
        /// labelled actor space.
        /// </summary>
        private static string AnimatorPropMountName(int mount)
        {
            switch (mount)
            {
                case 2: return "Left hand";
                case 0: return "Right hand";
                default: return "Actor space";
            }
        }

        /// <summary>
        /// Mount 1 skips the bone search. Mount 2 looks for the first bone with id "lpalm", and any
        /// other mount looks for "rpalm". When no bone is found, the actor proxy is returned, so
        /// callers can compare the result with Proxy.transform to detect a missing hand.
        /// </summary>
        private static Transform AnimatorPropReference(ReplayActor actor, int mount)
        {
            Transform reference = mount != 1
                ? actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(
                p.Key) == (mount == 2 ? "lpalm" : "rpalm")).Value
                : null;
            return reference ?? actor.Proxy.transform;
        }

        /// <summary>
        /// Outside weapon editing, the pivot is the target's position, or zero for a null target.
        /// For the weapon it is the centre of the combined bounds of its visible renderers.
        /// </summary>
        private Vector3 AnimatorPropPivot(Transform target)
        {
            if (!_animatorOpen || _animatorSelected
                != "@weapon" || target == null)
                return target == null ? Vector3.zero : target.position;
            // Disabled renderers are dropped so hidden meshes do not shift the pivot. Renderers on
            // inactive children are dropped as well.
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true)
                .Where(r => r.enabled && r.gameObject.activeInHierarchy).ToArray();
            // Without visible renderers, the pivot falls back to the transform position.
            if (renderers.Length == 0) return target.position;
            // Starting from the first renderer's bounds, rather than a default Bounds, keeps the
            // world origin out of the union.
            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers.Skip(1))
                bounds.Encapsulate(renderer.bounds);
            return bounds.center;
        }

        /// <summary>
        /// Interpolating two weapon keys on different mounts in their own local spaces would jump,
        /// so both keys are turned into world poses and blended there. The result is written into
        /// the shared _animatorMountSample buffer, which the next call overwrites. A false return,
        /// with that buffer still assigned, tells the caller to sample normally.
        /// </summary>
        private bool TrySampleAnimatorPropTransition(ReplayActor actor,
            ActorAnimationClip clip, float frame, out ActorAnimationKey sample)
        {
            sample = _animatorMountSample;
            // While the edited clip has a pending weapon override, that override is shown and no
            // blend is done.
            if (_animatorOpen && ReferenceEquals(clip, _animatorClip)
                && _animatorOverrides.ContainsKey("@weapon"))
                return false;
            ActorAnimationChannel channel = clip.Channels
                .FirstOrDefault(c => c.Id == "@weapon");
            // At least two keys are needed to form a segment.
            if (channel == null || channel.Keys.Count < 2) return false;
            ActorAnimationKey left, right;
            float t;
            ActorAnimationData.Segment(channel, frame, out left, out right, out t);
            // Keys on the same mount interpolate correctly in local space. With t at or below zero
            // the frame sits on the left key, so no blend is needed.
            if (left.Mount == right.Mount || t <= 0f) return false;
            // WorldKey writes into a preallocated key. It copies only position, rotation, scale,
            // ease and curves, placing position and rotation in world space through that key's own
            // mount reference.
            void WorldKey(ActorAnimationKey key, ActorAnimationKey world)
            {
                Transform reference = AnimatorPropReference(actor, key.Mount);
                world.Position = (DemoVector3)reference.TransformPoint((Vector3)key.Position);
                world.Rotation = (DemoQuaternion)(reference.rotation * (Quaternion)key.Rotation);
                world.Scale = key.Scale;
                world.Ease = key.Ease;
                world.Curves = key.Curves;
            }
            WorldKey(left, _animatorMountA);
            WorldKey(right, _animatorMountB);
            // The blend runs between the two world-space keys at fraction t.
            ActorAnimationData.SampleSegment(_animatorMountA,
                _animatorMountB, t, sample);
            return true;
        }

        /// <summary>
        /// The prop editor opens only in the normal animator, not the imported one. It selects the
        /// weapon track and shows right-hand tab 5, which BuildAnimatorPropEditor registers as
        /// "Prop".
        /// </summary>
        private void OpenAnimatorProp()
        {
            if (!_animatorOpen || ImportedAnimatorOpen) return;
            SelectAnimatorChannel("@weapon");
            SetAnimatorRightTab(5);
            RefreshAnimatorPropEditor();
        }

        private void ShowAnimatorPropMount(RectTransform anchor)
        {
            if (_animatorBusy || AnimatorVisual?.Actor == null) return;
            // The menu lists mounts in the order right hand (0), left hand (2), actor space (1).
            SPTVFXChoiceMenu.Show(anchor, _font,
                new[] { 0, 2, 1 }
                .Select(m => Choice(AnimatorPropMountName(m), () =>
                {
                    // The pose is rendered before the mount change and again after it, so the
                    // change applies to a freshly rendered pose and the viewport shows the result.
                    RenderActorAnimator();
                    EditAnimatorWeaponSetting(k => k.Mount = m, true);
                    RenderActorAnimator();
                    RefreshAnimatorPropEditor();
                })));
        }

        /// <summary>
        /// Snaps the weapon onto the chosen palm, then stores its pose relative to that palm as
        /// both the draft and the weapon override.
        /// </summary>
        private void FitAnimatorPropToHand(int mount)
        {
            if (_animatorBusy || AnimatorVisual?.Actor?.Weapon == null) return;
            OpenAnimatorProp();
            RenderActorAnimator();
            ReplayActor actor = AnimatorVisual.Actor;
            Transform weapon = actor.Weapon.transform;
            Transform reference = AnimatorPropReference(actor, mount);
            // A result equal to the proxy means no palm bone exists, so it returns before
            // BeginAnimatorEdit and opens no empty edit.
            if (reference == actor.Proxy.transform) return;
            BeginAnimatorEdit();
            ActorAnimationKey key = _animatorWeaponDraft.Copy();
            key.Mount = mount;
            key.Visible = true;
            AnimatorEquipmentVisual equipment = AnimatorVisual.AnimatorEquipment[
                AnimatorEquipmentId(_animatorClip)];
            // The equipment's hand marker for the chosen side is used, falling back to the other
            // side's marker.
            Transform neutralHand = mount == 2
                ? equipment.Left ?? equipment.Right : equipment.Right ?? equipment.Left;
            if (neutralHand != null)
            {
                // The rotation that carries the hand marker's orientation onto the palm's is
                // applied to the weapon. The marker's position is then read after the rotation and
                // moved onto the palm.
                weapon.rotation = reference.rotation
                    * Quaternion.Inverse(neutralHand.rotation) * weapon.rotation;
                weapon.position += reference.position - neutralHand.position;
            }
            else
            {
                // Without a marker, the weapon takes the palm's rotation and is shifted so the
                // centre of its renderer bounds lands on the HandContact point in palm space.
                weapon.rotation = reference.rotation;
                Renderer[] renderers = weapon.GetComponentsInChildren<Renderer>(true);
                // This zero-size box at the weapon position is used when there are no renderers,
                // so only the pivot is moved to the contact point.
                Bounds bounds = new Bounds(weapon.position, Vector3.zero);
                if (renderers.Length > 0)
                {
                    bounds = renderers[0].bounds;
                    foreach (Renderer renderer in renderers.Skip(1))
                        bounds.Encapsulate(renderer.bounds);
                }
                weapon.position += reference.TransformPoint(
                    VehicleDriverData.HandContact) - bounds.center;
            }
            // The same palm-relative convention as AnimatorWeaponChanged is used; scale is kept
            // from the draft.
            key.Position = (DemoVector3)reference.InverseTransformPoint(weapon.position);
            key.Rotation = (DemoQuaternion)(Quaternion.Inverse(reference.rotation) * weapon.rotation);
            key.LeftGrip = key.RightGrip = false;
            _animatorWeaponDraft = key;
            _animatorOverrides["@weapon"] = key;
            if (_animatorAutoKey) CommitAnimatorOverrides();
            // The begin and end calls bracket every change from the copy to the override as one
            // edit.
            EndAnimatorEdit();
            RenderActorAnimator();
            RefreshAnimatorUi();
        }

        /// <summary>
        /// Registers the Prop tab as right-hand tab 5 and lays out its panel: actions, mount menu,
        /// fit buttons, nine transform rows, gizmo buttons and a status hint.
        /// </summary>
        private void BuildAnimatorPropEditor()
        {
            _animatorTabs[5] = AnimatorButton(_animatorRight, "Prop", 0, 8, 88,
                OpenAnimatorProp);
            _animatorPropPanel = Top("Prop controls", _animatorRight, 10, 46,
                530, 512);
            _animatorPropTitle = Text("Prop name", _animatorPropPanel,
                "Prop / weapon", 14, FontStyle.Bold, Accent, 0, 0,
                520, AnimatorRowHeight);
            AnimatorButton(_animatorPropPanel, "Choose item", 0, 32, 120,
                () => SetAnimatorRightTab(1));
            AnimatorButton(_animatorPropPanel, "Select / frame",
                AnimatorRulerTop, 32, 140, () =>
            {
                OpenAnimatorProp();
                FrameAnimatorSelection();
            });
            AnimatorButton(_animatorPropPanel, "Key prop", 280,
                32, 100, () =>
            {
                OpenAnimatorProp();
                KeyAnimatorSelection(false);
            });
            _animatorPropMount = AnimatorButton(_animatorPropPanel,
                "Attachment ▾", 0, 72, 180, () => ShowAnimatorPropMount(
                _animatorPropMount.rectTransform)).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorButton(_animatorPropPanel, "Fit right hand",
                190, 72, 150, () =>
                FitAnimatorPropToHand(0));
            AnimatorButton(_animatorPropPanel, "Fit left hand", 350, 72, 150,
                () => FitAnimatorPropToHand(2));
            Text("Prop coordinates", _animatorPropPanel,
                "Offsets from attachment · position in metres, rotation in degrees",
                11, FontStyle.Normal, Muted, 0, 111, 520,
                24);
            // Rows 0 to 2 are position, 3 to 5 rotation and 6 to 8 scale, and index % 3 picks the
            // axis. Row 4, for example, is labelled "Rotation Y".
            for (int index = 0; index < 9; index++)
            {
                // Each closure captures its own copy of the loop index.
                int field = index;
                float y = 142 + index * 31;
                Text("Prop axis", _animatorPropPanel, (index < 3 ? "Position "
                    : index < 6 ? "Rotation " : "Scale ") + "XYZ"[index % 3],
                    11, FontStyle.Normal, TextColor, 0, y,
                    100, 24);
                // These are only the starting ranges: position ±0.25 m, rotation ±180°, scale 0.01
                // to 3. RefreshAnimatorPropEditor recentres the position ranges later.
                _animatorPropSliders[index] = BuildInspectorSlider(
                    _animatorPropPanel, 104, y + 4,
                    282, index < 3 ? -0.25f : index < 6 ? -180f
                    : 0.01f, index < 3 ? 0.25f : index < 6 ? 180f : 3f,
                    () =>
                    {
                        // While a refresh is pushing values into the sliders, a press must not
                        // open an edit.
                        if (_animatorFieldsSyncing) return;
                        _animatorPropSliderEditing = true;
                        BeginAnimatorEdit();
                    },
                    v =>
                    {
                        // The "R" format with invariant culture gives round-trippable text, so
                        // slider edits go through the same SetAnimatorTransform path as typed
                        // values.
                        if (!_animatorFieldsSyncing) SetAnimatorTransform(field,
                            v.ToString("R", System.Globalization.CultureInfo
                            .InvariantCulture));
                    },
                    () =>
                    {
                        // Clearing the flag lets the next refresh rescale this slider's range
                        // again.
                        _animatorPropSliderEditing = false;
                        EndAnimatorEdit();
                        RefreshAnimatorUi();
                    });
                _animatorPropInputs[index] = TextInput(_animatorPropPanel, "0",
                    396, y, 104, AnimatorRowHeight);
                _animatorPropInputs[index].onEndEdit.AddListener(v =>
                    SetAnimatorTransform(field, v));
            }
            AnimatorButton(_animatorPropPanel, "Move gizmo", 0, 430, 120, () =>
            { OpenAnimatorProp(); SetPoseTool(true); });
            AnimatorButton(_animatorPropPanel, "Rotate gizmo",
                AnimatorRulerTop, 430, 120, () =>
            { OpenAnimatorProp(); SetPoseTool(false); });
            // Toggles the visibility flag through the same weapon-setting path as the mount menu.
            AnimatorButton(_animatorPropPanel, "Visible / hidden", 260, 430,
                140, () => EditAnimatorWeaponSetting(k => k.Visible = !k.Visible, false));
            _animatorPropHint = Text("Prop key state", _animatorPropPanel, "",
                11, FontStyle.Normal, Muted, 0, 468, 520,
                WorkspaceHeaderHeight);
        }

        /// <summary>
        /// Pushes the selected channel's value, title, mount label and status hint into the prop
        /// panel without firing change callbacks.
        /// </summary>
        private void RefreshAnimatorPropEditor()
        {
            if (_animatorPropPanel == null || ImportedAnimatorOpen) return;
            if (_animatorClip == null) return;
            // The previous flag value is restored in finally, so a nested refresh does not clear
            // an outer one and an exception does not leave it raised.
            bool oldSync = _animatorFieldsSyncing;
            _animatorFieldsSyncing = true;
            try
            {
                // The rows are interactive only when nothing is busy and a weapon target actually
                // resolves.
                bool ready = !_animatorBusy && AnimatorWeaponSelected
                    && AnimatorTransformTarget() != null;
                ActorAnimationKey key = SelectedAnimatorValue();
                _animatorPropTitle.text = _animatorSelected == "@weapon"
                    ? _animatorClip.Equipment?.Name ?? "Actor prop / weapon"
                    : (AnimatorChannel == null ? "Select a prop"
                    : AnimatorChannelLabel(AnimatorChannel));
                // The mount label always comes from the weapon draft, even when another channel is
                // selected.
                _animatorPropMount.text = AnimatorPropMountName(
                    _animatorWeaponDraft.Mount) + " ▾";
                _animatorPropHint.text = !ready ? "Choose an item in Equipment, then select its Prop track."
                    : (_animatorOverrides.ContainsKey(_animatorSelected)
                    ? "Unkeyed changes · Key prop or Revert pose\n"
                    : "Prop keys are independent of body keys.\n")
                    + (_animatorWeaponDraft.Visible ? "Visible" : "Hidden")
                    + " · " + (_animatorAutoKey ? "Auto key on" : "Auto key off")
                    + " · sliders + exact values + viewport gizmos";
                for (int index = 0; index < 9; index++)
                {
                    Slider slider = _animatorPropSliders[index];
                    slider.interactable = _animatorPropInputs[index].interactable = ready;
                    // Rotation is shown as signed Euler angles so it matches the sliders' -180 to
                    // 180 range.
                    Vector3 vector = index < 3 ? (Vector3)key.Position
                        : index < 6 ? SignedPoseEuler((Quaternion)key.Rotation) : (Vector3)key.Scale;
                    float value = vector[index % 3];
                    if (!_animatorPropSliderEditing)
                    {
                        // Unless a slider is being dragged, the position range is recentred on the
                        // current value, so 1.1 gives 0.85 to 1.35. The scale maximum grows to the
                        // value when it is above 3, so 4.5 gives 0.01 to 4.5.
                        slider.minValue = index < 3 ? value - 0.25f
                            : index < 6 ? -180f : .01f;
                        slider.maxValue = index < 3 ? value + 0.25f
                            : index < 6 ? 180f : Mathf.Max(3f, value);
                        slider.SetValueWithoutNotify(value);
                    }
                    // A focused field is left alone while the user types. Other fields show up to
                    // three decimals, so 0.12345 appears as "0.123".
                    if (!_animatorPropInputs[index].isFocused)
                        _animatorPropInputs[index].SetTextWithoutNotify(
                            value.ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            finally { _animatorFieldsSyncing = oldSync; }
        }

        /// <summary>
        /// The dropdown stores the picked scope's index in _animatorEaseScope and refreshes the
        /// edit controls. The easing hint is then moved and shrunk to sit beside it.
        /// </summary>
        private void BuildAnimatorEaseScope()
        {
            _animatorEaseScopeLabel = AnimatorButton(_animatorTimelinePanel,
                AnimatorEaseScopes[0] + " ▾", 498, 86, 170,
                () => SPTVFXChoiceMenu.Show(_animatorEaseScopeLabel.rectTransform, _font,
                AnimatorEaseScopes.Select((s, i) => Choice(s, () =>
                {
                    _animatorEaseScope = i;
                    RefreshAnimatorEditControls();
                })))).GetComponentInChildren<TextMeshProUGUI>();
            SetPanelRect(_animatorEaseHint.rectTransform, 676,
                86, 200,
                34);
            _animatorEaseHint.fontSize = 10f;
        }

        /// <summary>
        /// Scope 1 gives the current channel's keys, or none without a channel. Scope 2 gives every
        /// key in the clip and scope 3 gives none. Any other value gives the selected keys. The
        /// result is a new list, so callers may change it freely.
        /// </summary>
        private List<ActorAnimationKey> AnimatorEaseTargets()
        {
            IEnumerable<ActorAnimationKey> keys = _animatorEaseScope == 1
                ? AnimatorChannel?.Keys ?? new List<ActorAnimationKey>()
                : _animatorEaseScope == 2
                ? _animatorClip.Channels.SelectMany(c => c.Keys)
                : _animatorEaseScope == 3
                ? Enumerable.Empty<ActorAnimationKey>() : _animatorSelectedKeys;
            return keys.ToList();
        }

        /// <summary>
        /// Builds the timeline in rows at y 10 (transport, frame and timing), y 48 (keying, undo
        /// and key moves) and y 86 (filter, easing and fit), followed by the ruler and the channel
        /// body.
        /// </summary>
        private void BuildAnimatorTimeline()
        {
            _animatorPlayLabel = AnimatorButton(_animatorTimelinePanel, "Play",
                10, 10, 72, ToggleAnimatorPlayback).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorButton(_animatorTimelinePanel, "Start", 90, 10, 56,
                () => SeekActorAnimator(0));
            AnimatorButton(_animatorTimelinePanel, "−1 f", 154, 10, 52,
                () => SeekActorAnimator(_animatorFrame - 1));
            AnimatorButton(_animatorTimelinePanel, "+1 f", 214, 10, 52,
                () => SeekActorAnimator(_animatorFrame + 1));
            AnimatorButton(_animatorTimelinePanel, "End", 274, 10, 56,
                () => SeekActorAnimator(_animatorClip.Frames));
            Text("Frame entry label", _animatorTimelinePanel, "Frame", 11,
                FontStyle.Normal, Muted, 346, 16, 48, 20);
            _animatorFrameInput = TextInput(_animatorTimelinePanel, "0", 396, 10,
                68, BoneCamRowHeight);
            _animatorFrameInput.onEndEdit.AddListener(SetAnimatorFrameText);
            _animatorTimeLabel = Text("Clip frame", _animatorTimelinePanel,
                "", 12, FontStyle.Bold, Accent, 472, 15, 180,
                AnimatorRowHeight);
            AnimatorButton(_animatorTimelinePanel, "Prev key", 660, 10, 88,
                () => JumpAnimatorKey(false));
            AnimatorButton(_animatorTimelinePanel, "Next key", 756, 10, 88,
                () => JumpAnimatorKey(true));
            _animatorLoopLabel = AnimatorButton(_animatorTimelinePanel,
                "Play once", 860, 10, 100, () =>
            {
                // The loop toggle runs inside the same begin and end edit calls as other clip
                // changes.
                BeginAnimatorEdit();
                _animatorClip.Loop = !_animatorClip.Loop;
                EndAnimatorEdit();
                RefreshAnimatorUi();
            }).GetComponentInChildren<TextMeshProUGUI>();
            _animatorSpeedLabel = AnimatorButton(_animatorTimelinePanel,
                "Preview 1×", 968, 10, 114, () =>
            {
                ShowWorkspaceChoices((RectTransform)_animatorSpeedLabel.transform.parent,
                    new[] { "1×", "0.5×", "0.25×" }, value =>
                    {
                        // Any label other than "1×" or "0.5×" maps to a preview speed of 0.25.
                        _animatorPreviewSpeed = value == "1×" ? 1f
                            : value == "0.5×" ? .5f : .25f;
                        _animatorSpeedLabel.text = "Preview " + value;
                    });
            }).GetComponentInChildren<TextMeshProUGUI>();
            Text("Duration label", _animatorTimelinePanel, "Length (s)", 11,
                FontStyle.Normal, Muted, 1100, 16, 74, 20);
            _animatorDuration = TextInput(_animatorTimelinePanel, "Seconds", 1178,
                10, 76, BoneCamRowHeight);
            Text("FPS label", _animatorTimelinePanel, "FPS", 11,
                FontStyle.Normal, Muted, 1266, 16, 34, 20);
            _animatorFps = TextInput(_animatorTimelinePanel, "FPS", 1304, 10, 56,
                BoneCamRowHeight);
            // Duration and FPS share SetAnimatorTiming, and the flag tells it which field was
            // edited.
            _animatorDuration.onEndEdit.AddListener(value =>
                SetAnimatorTiming(value, false));
            _animatorFps.onEndEdit.AddListener(value =>
                SetAnimatorTiming(value, true));
            _animatorAutoLabel = AnimatorButton(_animatorTimelinePanel,
                "Auto key on", 10, 48, 136, () =>
            {
                _animatorAutoKey = !_animatorAutoKey;
                // Turning auto key on commits any pending overrides at once.
                if (_animatorAutoKey) CommitAnimatorOverrides();
                RefreshAnimatorUi();
            }).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorButton(_animatorTimelinePanel, "Key selected · I", 154,
                48, 144, () => KeyAnimatorSelection(false));
            AnimatorButton(_animatorTimelinePanel, "Key pose · Shift+I", 306,
                48, AnimatorBodyTop, () => KeyAnimatorSelection(true));
            _animatorRevertButton = AnimatorButton(_animatorTimelinePanel,
                "Revert pose", 470, 48, 110, RevertAnimatorPose);
            _animatorUndoButton = AnimatorButton(_animatorTimelinePanel,
                "Undo", 596, 48, 68, () => UndoActorAnimator(false));
            _animatorRedoButton = AnimatorButton(_animatorTimelinePanel,
                "Redo", 672, 48, 68, () => UndoActorAnimator(true));
            _animatorDuplicateButton = AnimatorButton(_animatorTimelinePanel,
                "Duplicate", 756, 48, 100, DuplicateAnimatorKeys);
            _animatorDeleteButton = AnimatorButton(_animatorTimelinePanel,
                "Delete keys", 864, 48, 106, DeleteAnimatorKeys);
            Text("Key frame label", _animatorTimelinePanel, "First key at", 11,
                FontStyle.Normal, Muted, 986, 54, 80, 20);
            _animatorKeyFrameInput = TextInput(_animatorTimelinePanel, "Frame", 1070,
                48, 68, BoneCamRowHeight);
            _animatorKeyFrameInput.onEndEdit.AddListener(MoveAnimatorKeysTo);
            _animatorNudgeBack = AnimatorButton(_animatorTimelinePanel, "−1 f",
                1146, 48, 52, () => NudgeAnimatorKeys(-1));
            _animatorNudgeForward = AnimatorButton(_animatorTimelinePanel,
                "+1 f", 1206, 48, 52, () => NudgeAnimatorKeys(1));
            _animatorKeySummary = Text("Key selection summary",
                _animatorTimelinePanel, "", 11, FontStyle.Normal, Muted, 1274,
                54, WorkspaceTimelineHeight, 20);
            _animatorFilterLabel = AnimatorButton(_animatorTimelinePanel,
                "Animated + selected", 10, 86, 196, () =>
            {
                // Switching the filter resets the scroll offset and marks the timeline for redraw.
                _animatorShowAll = !_animatorShowAll;
                _animatorTimelineOffset = 0;
                _animatorTimelineDirty = true;
            }).GetComponentInChildren<TextMeshProUGUI>();
            for (int index = 0; index < 3; index++)
            {
                int ease = index;
                // Button 0 sets linear easing, 1 smooth and 2 hold, placed 90 px apart from
                // MaxBonePickDots.
                _animatorEaseButtons[index] = AnimatorButton(_animatorTimelinePanel,
                    new[] { "Linear", "Smooth", "Hold" }[index],
                    MaxBonePickDots + index * 90, 86,
                    82, () => SetAnimatorEase(ease));
            }
            _animatorEaseHint = Text("Easing description", _animatorTimelinePanel,
                "", 11, FontStyle.Normal, Muted, 498, 92,
                370, 20);
            AnimatorButton(_animatorTimelinePanel, "Fit clip", 882, 86, 82,
                () => { _animatorViewStart = 0;
                _animatorViewFrames = _animatorClip.Frames;
                _animatorTimelineDirty = true; });
            _animatorFitSelectionButton = AnimatorButton(_animatorTimelinePanel,
                "Fit selection", 972, 86, 110, FitAnimatorSelection);
            _animatorTimeRuler = Top("Clip ruler", _animatorTimelinePanel,
                AnimatorChannelWidth, AnimatorRulerTop, 1000, 24);
            var ruler = _animatorTimeRuler.gameObject
                .AddComponent<AnimatorTimelineGraphic>();
            // Pressing or dragging the ruler scrubs, and releasing it clears the edge-scroll
            // state.
            ruler.Press = e => ScrubAnimatorPointer(e);
            ruler.Drag = ScrubAnimatorPointer;
            ruler.End = e => { _animatorEdgePointer = null;
                _animatorEdgeScrub = false; };
            _animatorTimeBody = Top("Bone channels", _animatorTimelinePanel,
                AnimatorChannelWidth, AnimatorBodyTop, 1000, 240);
            _animatorTimeGraphic = _animatorTimeBody.gameObject
                .AddComponent<AnimatorTimelineGraphic>();
            _animatorTimeGraphic.Press = PressAnimatorTimeline;
            _animatorTimeGraphic.Begin = BeginAnimatorTimelineDrag;
            _animatorTimeGraphic.Drag = DragAnimatorTimeline;
            _animatorTimeGraphic.End = EndAnimatorTimelineDrag;
            _animatorPlayhead = Top("Clip playhead", _animatorTimeBody, 0, 0, 2,
                240);
            Image(_animatorPlayhead, Accent, false);
            // Both masks clip ruler labels and timeline contents to their visible rects.
            _animatorTimeRuler.gameObject.AddComponent<RectMask2D>();
            _animatorTimeBody.gameObject.AddComponent<RectMask2D>();
            // Twelve tick labels are created once and reused for frame numbers.
            for (int index = 0; index < 12; index++)
                _animatorRulerLabels.Add(Text("Frame tick", _animatorTimeRuler,
                    "", 11, FontStyle.Normal, Muted, 0, 1, 70, 22));
        }

        /// <summary>
        /// The ruler and body fill the panel right of the channel column, at least 200 px wide. The
        /// body is at least 52 px tall. For a 1400 px panel the width is 1390 -
        /// AnimatorChannelWidth. The ruler background box is rebuilt after resizing.
        /// </summary>
        private void LayoutAnimatorTimeline()
        {
            float width = Mathf.Max(200, _animatorTimelinePanel.rect.width
                - AnimatorChannelWidth - 10),
                height = Mathf.Max(52, _animatorTimelinePanel.rect.height
                - AnimatorBodyTop - 8);
            SetPanelRect(_animatorTimeRuler, AnimatorChannelWidth,
                AnimatorRulerTop, width, 24);
            SetPanelRect(_animatorTimeBody, AnimatorChannelWidth, AnimatorBodyTop,
                width, height);
            var graphic = _animatorTimeRuler
                .GetComponent<AnimatorTimelineGraphic>();
            graphic.Marks.Clear();
            graphic.Box(_animatorTimeRuler.rect, SPTVFXUITheme.Header, false);
            graphic.SetVerticesDirty();
        }

        /// <summary>
        /// Maps a frame to a pixel inside the visible window; the Max guard keeps a zero frame
        /// count from dividing by zero. With a view start of 10, 40 frames and an 800 px body,
        /// frame 30 gives (20 / 40) * 800 = 400.
        /// </summary>
        private float AnimatorX(float frame) =>
            (frame - _animatorViewStart)
            / Mathf.Max(1, _animatorViewFrames)
            * _animatorTimeBody.rect.width;

        /// <summary>
        /// The inverse of AnimatorX: with the same view, x = 400 gives 10 + 400 / 800 * 40 = 30.
        /// </summary>
        private float AnimatorFrameAt(float x) =>
            _animatorViewStart + x / _animatorTimeBody.rect.width
            * _animatorViewFrames;
    }
}
