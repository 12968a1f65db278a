/*
 * Handles the animator workspace's clip thumbnails, its contact holds and the setup of its curve
 * editor. A thumbnail is loaded from a PNG on disk into a row's RawImage. Saving one briefly
 * reframes the animator camera in actor space, renders, scales the result into a 224x144 PNG, and
 * then restores every camera setting it changed. Contacts pin a hand or foot to the scene or to
 * the weapon. They are captured from the current pose, edited on a copy of the clip, checked by
 * ActorAnimationData.Validate, and committed between BeginAnimatorEdit and EndAnimatorEdit.
 * RefreshAnimatorContacts then redraws the list. The curve helpers choose the active key and
 * convert between curve values and vertical pixel positions.
 */
namespace QUADENIA.MELVERIO
{
    using UnityEngine;
    using UnityEngine.UI;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Shows the placeholder first and swaps in the image only when a PNG of at most 2097152
        /// bytes exists and decodes. A missing, oversized or undecodable file leaves the
        /// placeholder visible.
        /// </summary>
        void LoadAnimatorClipPreview(int row, ActorAnimationClip clip)
        {
            RawImage picture = _animatorClipImages[row];
            picture.enabled = false;
            _animatorClipPlaceholders[row].gameObject.SetActive(true);
            string path = AnimatorClipPreviewPath(AnimatorLibraryDirectory, clip.Id);
            if (!File.Exists(path) || new FileInfo(path).Length > 2097152L) return;

            // The 2x2 size is temporary, because LoadImage resizes the texture to the decoded
            // image.
            Texture2D picture_texture = new Texture2D(2, 2, TextureFormat.RGB24, false);
            try
            {
                // LoadImage returns false on bad data, and the finally block then destroys the
                // unused texture.
                if (!picture_texture.LoadImage(File.ReadAllBytes(path))) return;

                picture.texture = picture_texture;
                picture.enabled = true;
                // The texture now belongs to _animatorClipTextures. Nulling the local stops the
                // finally block from destroying a texture that is on display.
                _animatorClipTextures.Add(picture_texture);
                picture_texture = null;
                _animatorClipPlaceholders[row].gameObject.SetActive(false);
            }
            catch
            {
            }
            finally
            {
                // Runs on every failure path, including exceptions swallowed by the empty catch,
                // so a texture that was never handed over is never left behind.
                if (picture_texture != null) Destroy(picture_texture);
            }
        }

        /// <summary>
        /// Returns true only when the PNG was written. Focus, distance, yaw, pitch, world mode and
        /// the active RenderTexture are saved first and restored in finally, so a capture leaves
        /// the user's view unchanged. If the animator is open it is re-rendered with the restored
        /// values.
        /// </summary>
        bool SaveAnimatorClipPreview()
        {
            Vector3 original_focus = _animatorFocus;
            float original_distance = _animatorDistance;
            float original_yaw = _animatorYaw;
            float original_pitch = _animatorPitch;
            bool original_world = _animatorWorld;
            RenderTexture original = RenderTexture.active;
            RenderTexture target = null;
            Texture2D saved = null;

            try
            {
                // Library cards represent the authored actor-space clip independent
                // of the demo's current world position or exploratory camera.
                _animatorWorld = false;
                // This first render poses the actor in actor space, so the bone positions read
                // next come from the clip rather than from the world placement.
                RenderActorAnimator();
                ReplayActor actor = AnimatorVisual.Actor;
                // If no bone maps to "head", the default pair's Value is null and the focus below
                // is not changed.
                Transform head = actor.BoneMap.FirstOrDefault(pair => ActorAnimationData.BoneId(pair.Key) == "head").Value;
                float[] feet = actor.BoneMap.Where(pair => ActorAnimationData.BoneId(pair.Key) == "lfoot" || ActorAnimationData.BoneId(pair.Key) == "rfoot").Select(pair => pair.Value.position.y).ToArray();
                // Centres the focus halfway between the head and the lowest foot. For example, a
                // head at y 1.7 and feet at 0.05 and 0.1 give a focus y of 0.875.
                if (head != null && feet.Length != 0) _animatorFocus = new Vector3(head.position.x, (head.position.y + feet.Min()) * .5F, head.position.z);
                _animatorDistance = 3.1F;
                // Sets yaw to a fixed 155 degrees from the proxy's heading, so every card sees the
                // actor from the same relative angle.
                _animatorYaw = actor.Proxy.transform.eulerAngles.y + 155F;
                _animatorPitch = 8F;
                // This second render uses the card framing set just above.
                RenderActorAnimator();
                target = RenderTexture.GetTemporary(224, 144, 0, RenderTextureFormat.ARGB32);
                // Keep cards uniformly framed independent of capture resolution;
                // this leaves empty air above the actor rather than cropping the head.
                float displayed_fraction = Mathf.Min(1F, (224F / 144F) / (_animatorTexture.width / (float)_animatorTexture.height));
                Graphics.Blit(_animatorTexture, target, new Vector2(displayed_fraction, 1F), new Vector2((1F - displayed_fraction) * .5F, 0F));
                // ReadPixels reads from RenderTexture.active, so the target must be made active
                // before the read.
                RenderTexture.active = target;
                saved = new Texture2D(224, 144, TextureFormat.RGB24, false);
                saved.ReadPixels(new Rect(0, 0, 224, 144), 0, 0);
                saved.Apply();
                // The file is named by the current clip's Id through AnimatorClipPreviewPath, the
                // same path LoadAnimatorClipPreview reads.
                File.WriteAllBytes(AnimatorClipPreviewPath(AnimatorLibraryDirectory, _animatorClip.Id), saved.EncodeToPNG());
                return true;
            }
            catch (Exception error)
            {
                // A failure is reported through DemoWarn and turned into false instead of being
                // rethrown.
                DemoWarn("Animation preview unavailable: " + error.Message);
                return false;
            }
            finally
            {
                RenderTexture.active = original;
                // Temporary render textures must be handed back to Unity's pool, which happens
                // here on success and on failure.
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (saved != null) Destroy(saved);
                _animatorFocus = original_focus;
                _animatorDistance = original_distance;
                _animatorYaw = original_yaw;
                _animatorPitch = original_pitch;
                _animatorWorld = original_world;
                if (_animatorOpen) RenderActorAnimator();
            }
        }

        /// <summary>
        /// Looks the selection up by id on every read, so it becomes null once the contact is
        /// removed or the clip has no contacts.
        /// </summary>
        ActorAnimationContact AnimatorContact
        {
            get
            {
                List<ActorAnimationContact> contacts = AnimatorContacts(_animatorClip);
                return contacts == null ? null : contacts.FirstOrDefault(candidate => candidate.Id == _animatorContactId);
            }
        }

        /// <summary>
        /// Builds the contact panel once: two capture buttons, four reusable list rows with paging,
        /// four range fields, and hold, recapture and release buttons. RefreshAnimatorContacts
        /// fills in their text and state later.
        /// </summary>
        void BuildAnimatorContacts()
        {
            _animatorContactsPanel = Top("Contacts", _animatorRight, 10, 46, 450, 500);
            Text("Contact title", _animatorContactsPanel, "PLANT FEET · ANCHOR HANDS", 14, FontStyle.Bold, Accent, 0, 0, 440, 24);
            Text("Contact instructions", _animatorContactsPanel, "Select a hand or foot, then choose what it follows.\nDrag or rotate it to adjust the hold across its range.", 12, FontStyle.Normal, TextColor, 0, BoneCamRowHeight, 440, 46);
            // The argument is the contact space: 0 means scene and 1 means weapon, the same Space
            // values the rest of the code tests.
            AnimatorButton(_animatorContactsPanel, "Plant in scene", 0, 82, 164, delegate { CaptureAnimatorContact(0); });
            AnimatorButton(_animatorContactsPanel, "Follow weapon", 174, 82, 164, delegate { CaptureAnimatorContact(1); });
            for (int row = 0; row < 4; ++row)
            {
                // Copies the loop variable so each delegate keeps its own row number instead of
                // the loop's final value.
                int contact_row = row;
                Button button = AnimatorButton(_animatorContactsPanel, string.Empty, 0, 124 + row * 30, 440, delegate
                {
                    List<ActorAnimationContact> contacts = AnimatorContacts(_animatorClip);
                    // Rows are relative to the page: with an offset of 4, row 1 shows contact 5. A
                    // click on a row past the end of the list does nothing.
                    int index = _animatorContactOffset + contact_row;
                    if (index >= (contacts != null ? contacts.Count : 0)) return;
                    _animatorContactId = contacts[index].Id;
                    // Selecting a contact also selects the channel of its joint.
                    SelectAnimatorChannel(AnimatorContact.Joint);
                    RefreshAnimatorContacts();
                });
                button.GetComponentInChildren<TMPro.TextMeshProUGUI>().alignment = TMPro.TextAlignmentOptions.Left;
                _animatorContactRows.Add(button);
            }
            // Pages move four at a time. Previous stops at 0, and a Next that goes too far is
            // clamped by RefreshAnimatorContacts to count minus 4.
            AnimatorButton(_animatorContactsPanel, "Previous", 0, 248, 90, delegate { _animatorContactOffset = Mathf.Max(0, _animatorContactOffset - 4); RefreshAnimatorContacts(); });
            AnimatorButton(_animatorContactsPanel, "Next", 98, 248, 90, delegate { _animatorContactOffset += 4; RefreshAnimatorContacts(); });
            _animatorContactPage = Text("Contact page", _animatorContactsPanel, string.Empty, 11, FontStyle.Normal, Muted, 200, 253, 236, 22);
            for (int field = 0; field < 4; ++field)
            {
                int range_field = field;
                // The fields are ordered start, end, blend in and blend out, which is the field
                // index that SetAnimatorContactRange switches on.
                Text("Contact range label", _animatorContactsPanel, new[] { "Start frame", "End frame", "Blend in · f", "Blend out · f" }[field], 10, FontStyle.Normal, Muted, field * 108, 286, 104, WorkspaceInspectorInset);
                _animatorContactFields[field] = TextInput(_animatorContactsPanel, "0", field * 108, 306, 100, 28);
                _animatorContactFields[field].onEndEdit.AddListener(text => SetAnimatorContactRange(range_field, text));
            }
            // Toggles LockRotation inside an edit bracket, so the change is recorded like any
            // other clip edit.
            _animatorContactRotation = AnimatorButton(_animatorContactsPanel, "Hold orientation", 0, 344, AnimatorBodyTop, delegate
            {
                if (!CanEditAnimatorContact()) return;
                BeginAnimatorEdit();
                AnimatorContact.LockRotation = !AnimatorContact.LockRotation;
                EndAnimatorEdit();
                RefreshAnimatorContacts();
            }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
            // Recaptures with replace set, which keeps the selected contact's id, space, range and
            // blends and measures only a new target pose.
            AnimatorButton(_animatorContactsPanel, "Recapture target", 164, 344, 144, delegate { if (CanEditAnimatorContact()) CaptureAnimatorContact(AnimatorContact.Space, true); });
            _animatorContactRelease = AnimatorButton(_animatorContactsPanel, "Release now", 316, 344, 116, delegate
            {
                if (!CanEditAnimatorContact()) return;
                // Compares by reference. If the selected contact is the hold active on its joint
                // at the playhead, the limb is released there; otherwise the whole contact is
                // deleted. This matches the button label set in RefreshAnimatorContacts.
                ActorAnimationContact active = AnimatorContactAt(_animatorClip, AnimatorContact.Joint, _animatorFrame);
                if ((object)active == (object)AnimatorContact)
                {
                    ReleaseAnimatorHold(AnimatorContact.Joint);
                    return;
                }
                BeginAnimatorEdit();
                _animatorClip.Contacts.Remove(AnimatorContact);
                _animatorContactId = null;
                EndAnimatorEdit();
                RefreshAnimatorContacts();
            }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
            AnimatorButton(_animatorContactsPanel, "Start = frame", 0, 382, 136, delegate { SetAnimatorContactFromPlayhead(false); });
            AnimatorButton(_animatorContactsPanel, "End = frame", 144, 382, 136, delegate { SetAnimatorContactFromPlayhead(true); });
            AnimatorButton(_animatorContactsPanel, "Use loop range", 288, 382, 144, SetAnimatorContactFromLoop);
            _animatorContactSummary = Text("Contact status", _animatorContactsPanel, string.Empty, 11, FontStyle.Normal, Muted, 0, 422, 440, 76);
            AnimatorHint(_animatorContactRotation.GetComponentInParent<Button>().gameObject, "Hold the captured hand/foot orientation as well as its position. Turn off to retain the authored rotation while keeping the contact point.");
        }

        /// <summary>
        /// Blocks contact edits while unkeyed pose overrides exist, and otherwise requires a
        /// selected contact. It writes a status message only in the override case.
        /// </summary>
        bool CanEditAnimatorContact()
        {
            if (_animatorOverrides.Count > 0) { _animatorStatus.text = "Key or revert the pose before editing contacts"; return false; }
            return AnimatorContact != null;
        }

        /// <summary>
        /// With replace, the selected contact is redone. Without it, a hold already active on the
        /// selected joint at the playhead is redone if there is one; otherwise a new contact is
        /// made. Each guard reports its reason through _animatorStatus and returns.
        /// </summary>
        void CaptureAnimatorContact(int space, bool replace = false)
        {
            if (_animatorOverrides.Count > 0) { _animatorStatus.text = "Key or revert the pose before capturing a contact"; return; }
            ActorAnimationContact replaced = replace ? AnimatorContact : AnimatorContactAt(_animatorClip, _animatorSelected, _animatorFrame);
            // When a contact is being replaced, its own joint wins over the currently selected
            // joint.
            string joint = replaced?.Joint ?? _animatorSelected;
            // Accepts only joints that ActorAnimationPrecision.Joint allows, and only on the rig
            // id checked here.
            if (!ActorAnimationPrecision.Joint(joint) || ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance) != "tarkov-humanoid") { _animatorStatus.text = "Select a Tarkov hand or foot joint first"; return; }
            // Weapon space needs a palm joint that is not already carrying the prop.
            if (space == 1 && (!joint.EndsWith("palm", StringComparison.Ordinal) || AnimatorPropCarriedBy(_animatorWeaponDraft, joint))) { _animatorStatus.text = AnimatorPropCarriedBy(_animatorWeaponDraft, joint) ? "The prop follows this hand already. Move the hand, or choose Actor space first." : "Select a hand to follow the prop"; return; }
            // Replace targets the resulting hold. Mute those exact keyed samples
            // while measuring, so true space-conversion ties keep the current owner.
            _animatorMutedContact = replace ? replaced?.Id : null;
            // Clears the mute in finally, so a failed render cannot leave the contact muted.
            try { RenderActorAnimator(); }
            finally { _animatorMutedContact = null; }
            ReplayActor actor = AnimatorVisual.Actor;
            var joint_pair = actor.BoneMap.FirstOrDefault(pair => ActorAnimationData.BoneId(pair.Key) == joint);
            Transform hand = joint_pair.Value;
            // TryPoseLimb must find both an elbow and a shoulder, because both are used to build
            // the pole below.
            if (hand == null || !TryPoseLimb(hand, out Transform elbow, out Transform shoulder)) { _animatorStatus.text = "This joint has no compatible limb chain"; return; }
            if (space == 1 && (actor.Weapon == null || !actor.Weapon.activeInHierarchy)) { _animatorStatus.text = "Show a weapon before capturing its hand contact"; return; }
            // Weapon contacts are stored relative to the weapon's world matrix, and scene contacts
            // relative to the contact frame at the playhead.
            Matrix4x4 root = space == 1 ? actor.Weapon.transform.localToWorldMatrix : AnimatorContactFrame(actor, _animatorClip, _animatorFrame);
            // Without a loop range, the hold runs from the rounded playhead to the clip's end. For
            // example, playhead 12.6 in a 60-frame clip gives frames 13 to 60.
            int start = _animatorRangeEnabled ? _animatorRangeIn : Mathf.RoundToInt(_animatorFrame);
            int end = _animatorRangeEnabled ? _animatorRangeOut : _animatorClip.Frames;
            // Position, rotation and pole are stored in the root's local space. A replaced
            // contact's range, blends, lock, influence and twist override the new defaults.
            ActorAnimationContact contact = new ActorAnimationContact
            {
                Joint = joint, Space = space, Start = replaced?.Start ?? start,
                End = replaced?.End ?? end, BlendIn = replaced?.BlendIn ?? 0,
                BlendOut = replaced?.BlendOut ?? 0, LockRotation = replaced?.LockRotation ?? true,
                Influence = replaced?.Influence ?? 1F, Twist = replaced?.Twist ?? 0F,
                Position = (DemoVector3)root.inverse.MultiplyPoint3x4(hand.position),
                Rotation = (DemoQuaternion)(Quaternion.Inverse(root.rotation) * hand.rotation),
                Pole = (DemoVector3)root.inverse.MultiplyPoint3x4(elbow.position + (elbow.position - (shoulder.position + hand.position) * .5F).normalized * .3F)
            };
            // Keeping the old id lets the RemoveAll below drop the entry being replaced.
            if (replaced != null) contact.Id = replaced.Id;
            // Works on a copy, so a Validate failure leaves the live clip untouched.
            ActorAnimationClip next = _animatorClip.Copy();
            // Capturing a contact raises the clip version to at least 2.
            next.Version = Math.Max(2, next.Version);
            if (next.Contacts == null) next.Contacts = new List<ActorAnimationContact>();
            next.Contacts.RemoveAll(candidate => candidate.Id == contact.Id);
            next.Contacts.Add(contact);
            try { ActorAnimationData.Validate(next); } catch (Exception error) { _animatorStatus.text = error.Message; return; }
            BeginAnimatorEdit();
            _animatorClip.Contacts = next.Contacts;
            _animatorContactId = contact.Id;
            // Scrolls to the last page so the newly appended contact is visible. With 6 contacts
            // the offset becomes 2, which shows contacts 3 to 6.
            _animatorContactOffset = Mathf.Max(0, _animatorClip.Contacts.Count - 4);
            EndAnimatorEdit();
            RefreshAnimatorContacts();
            _animatorStatus.text = "Contact captured · set its range and release blend";
        }

        /// <summary>
        /// Any of these conditions rejects the edit: fields still syncing, no editable contact, or
        /// text that is not an integer under the invariant culture. The forced refresh then puts
        /// the stored value back into the fields.
        /// </summary>
        void SetAnimatorContactRange(int field, string text)
        {
            if (_animatorFieldsSyncing || !CanEditAnimatorContact() || !int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value)) { RefreshAnimatorContacts(true); return; }
            ActorAnimationClip next = _animatorClip.Copy();
            // First cannot fail here, because CanEditAnimatorContact already confirmed that the
            // selected id resolves to a contact.
            ActorAnimationContact contact = next.Contacts.First(candidate => candidate.Id == _animatorContactId);
            if (field == 0) contact.Start = value;
            else if (field == 1) contact.End = value;
            else if (field == 2) contact.BlendIn = value;
            else contact.BlendOut = value;
            // On a validation error the live clip is left unchanged, and the fields are reset to
            // the stored values.
            try { ActorAnimationData.Validate(next); } catch (Exception error) { _animatorStatus.text = error.Message; RefreshAnimatorContacts(true); return; }
            BeginAnimatorEdit();
            _animatorClip.Contacts = next.Contacts;
            EndAnimatorEdit();
            RefreshAnimatorContacts(true);
        }

        /// <summary>
        /// When forceFields is false, a field the user is typing in is not overwritten. Forcing
        /// overwrites every field.
        /// </summary>
        void RefreshAnimatorContacts(bool forceFields = false)
        {
            if (_animatorContactsPanel == null || _animatorClip == null) return;
            List<ActorAnimationContact> contacts = AnimatorContacts(_animatorClip);
            int count = contacts?.Count ?? 0;
            // Clamps the offset to a full last page. With 6 contacts the largest offset is 2; with
            // 3 or fewer it is 0.
            _animatorContactOffset = Mathf.Clamp(_animatorContactOffset, 0, Mathf.Max(0, count - 4));
            for (int row = 0; row < _animatorContactRows.Count; ++row)
            {
                int index = _animatorContactOffset + row;
                Button button = _animatorContactRows[row];
                button.gameObject.SetActive(index < count);
                if (index >= count) continue;
                ActorAnimationContact contact = contacts[index];
                // Any joint other than lpalm, rpalm or lfoot is labelled as the right foot.
                string joint = contact.Joint == "lpalm" ? "Left hand" : contact.Joint == "rpalm" ? "Right hand" : contact.Joint == "lfoot" ? "Left foot" : "Right foot";
                button.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = joint + " · " + (contact.Space == 0 ? "Scene" : "Weapon") + " · " + contact.Start + "–" + contact.End + " f";
                SetAnimatorButtonState(button, contact.Id == _animatorContactId);
            }
            // For example, offset 4 with 6 contacts reads "5–6 of 6".
            _animatorContactPage.text = count == 0 ? "No contacts" : (_animatorContactOffset + 1) + "–" + Mathf.Min(count, _animatorContactOffset + 4) + " of " + count;
            ActorAnimationContact selected = AnimatorContact;
            // With no selection the zeros are never shown, because the fields are blanked below.
            int[] values = selected == null ? new int[4] : new[] { selected.Start, selected.End, selected.BlendIn, selected.BlendOut };
            for (int field = 0; field < 4; ++field)
            {
                // Locks the fields under the same pending-override rule that
                // CanEditAnimatorContact enforces.
                _animatorContactFields[field].interactable = selected != null && _animatorOverrides.Count == 0;
                if (forceFields || !_animatorContactFields[field].isFocused) _animatorContactFields[field].SetTextWithoutNotify(selected == null ? string.Empty : values[field].ToString());
            }
            _animatorContactRotation.text = selected == null || selected.LockRotation ? "Hold orientation" : "Free orientation";
            // Uses the same reference test as the release button's click handler, so the label
            // always matches what the click will do.
            _animatorContactRelease.text = selected != null && (object)AnimatorContactAt(_animatorClip, selected.Joint, _animatorFrame) == (object)selected ? "Release now" : "Delete hold";
            // Rounds the blend weight at the playhead to a percent. For example, a weight of 0.734
            // shows as 73%.
            string contact_help = selected == null ? "Capture uses the loop range when enabled; otherwise it starts at the playhead." : "At playhead: " + Mathf.RoundToInt(ActorAnimationPrecision.Weight(selected, _animatorFrame) * 100F) + "% contact. ";
            // A weapon contact on a hand that carries the prop is reported as inactive.
            if (selected != null && selected.Space == 1 && AnimatorPropCarriedBy(_animatorWeaponDraft, selected.Joint)) contact_help = "Inactive: choose an attachment that is not carried by this hand. ";
            _animatorContactSummary.text = contact_help + "\nMove / Rotate adjusts this hold across its range. Release now keeps the current pose and frees the limb at the playhead.";
        }

        /// <summary>
        /// Draws a crosshair at each contact target that has positive weight at the playhead, plus
        /// a line to where the joint actually is. The colour is orange when the joint is more than
        /// 0.02 units from the target and teal otherwise. Weapon contacts are skipped while the
        /// weapon is hidden.
        /// </summary>
        void DrawAnimatorContactTargets()
        {
            if (AnimatorContacts(_animatorClip) == null || AnimatorVisual == null) return;
            ReplayActor actor = AnimatorVisual.Actor;
            // The scene frame is worked out once and shared by every scene-space contact in the
            // loop.
            Matrix4x4 scene_root = AnimatorContactFrame(actor, _animatorClip, _animatorFrame);
            foreach (ActorAnimationContact contact in AnimatorContacts(_animatorClip))
            {
                if (ActorAnimationPrecision.Weight(contact, _animatorFrame) <= 0F || (contact.Space == 1 && (actor.Weapon == null || !actor.Weapon.activeInHierarchy))) continue;
                Matrix4x4 root = contact.Space == 0 ? scene_root : actor.Weapon.transform.localToWorldMatrix;
                Vector3 target = root.MultiplyPoint3x4((Vector3)contact.Position);
                var contact_pair = actor.BoneMap.FirstOrDefault(pair => ActorAnimationData.BoneId(pair.Key) == contact.Joint);
                Transform joint_object = contact_pair.Value;
                // Skips a contact when its bone is missing or when PoseScreen cannot project the
                // target.
                if (joint_object == null || !PoseScreen(_animatorCamera, target, out Vector2 point)) continue;
                Color color = Vector3.Distance(joint_object.position, target) > .02F ? new Color(1F, .55F, .2F) : new Color(.2F, .95F, .8F);
                _animatorMotionGraphic.Circle(point, 8, color, 2, -1);
                _animatorMotionGraphic.Line(point - new Vector2(12, 0), point + new Vector2(12, 0), color, 1, -1);
                _animatorMotionGraphic.Line(point - new Vector2(0, 12), point + new Vector2(0, 12), color, 1, -1);
                if (PoseScreen(_animatorCamera, joint_object.position, out Vector2 actual)) _animatorMotionGraphic.Line(point, actual, color, 1, -1);
            }
        }

        /// <summary>
        /// Builds the curve editor controls and five value tick labels, all hidden until
        /// SetAnimatorCurveView(true) shows them.
        /// </summary>
        void BuildAnimatorCurves()
        {
            _animatorCurveToggle = AnimatorButton(_animatorTimelinePanel, "Curves", 1380, 10, 104, delegate { SetAnimatorCurveView(!_animatorCurves); }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
            _animatorCurveControls = Top("Curve controls", _animatorTimelinePanel, 10, AnimatorBodyTop, 200, AnimatorChannelWidth);
            _animatorCurveTitle = AnimatorButton(_animatorCurveControls, "Position · m", 0, 0, 100, delegate
            {
                // Properties come in blocks of three axes: 0 is position, 3 is scale and 6 is
                // rotation timing.
                ShowWorkspaceChoices((RectTransform)_animatorCurveTitle.transform.parent, new[] { "Position", "Scale", "Rotation timing" }, value => { _animatorCurveProperty = value == "Position" ? 0 : value == "Scale" ? 3 : 6; _animatorTimelineDirty = true; });
            }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
            for (int axis = 0; axis < 3; ++axis)
            {
                int captured_axis = axis;
                _animatorCurveAxes[axis] = AnimatorButton(_animatorCurveControls, new[] { "X", "Y", "Z" }[axis], 104 + axis * 30, 0, 28, delegate
                {
                    // Keeps the block and replaces the axis. For example, scale Y (4) with Z
                    // chosen gives 4 / 3 * 3 + 2 = 5. Rotation timing ignores the axis buttons.
                    if (_animatorCurveProperty < 6) _animatorCurveProperty = _animatorCurveProperty / 3 * 3 + captured_axis;
                    _animatorTimelineDirty = true;
                });
            }
            AnimatorHint(_animatorCurveTitle.GetComponentInParent<Button>().gameObject, "Choose Position, Scale or rotation timing; choose X/Y/Z directly.");
            Text("Curve frame label", _animatorCurveControls, "Frame", 10, FontStyle.Normal, Muted, 0, 34, 86, 16);
            Text("Curve value label", _animatorCurveControls, "Value", 10, FontStyle.Normal, Muted, 98, 34, 86, 16);
            _animatorCurveFrame = TextInput(_animatorCurveControls, "Frame", 0, 52, 88, AnimatorRowHeight);
            _animatorCurveValue = TextInput(_animatorCurveControls, "Value", 98, 52, 92, AnimatorRowHeight);
            _animatorCurveFrame.onEndEdit.AddListener(text => EditAnimatorCurveKey(text, true));
            _animatorCurveValue.onEndEdit.AddListener(text => EditAnimatorCurveKey(text, false));
            for (int mode = 0; mode < 4; ++mode)
            {
                int captured_mode = mode;
                // Lays the modes out in a 2x2 grid: mode % 2 picks the column and mode / 2 the
                // row. Bezier (3) lands at x 98, y 120.
                _animatorCurveModes.Add(AnimatorButton(_animatorCurveControls, new[] { "Linear", "Smooth", "Hold", "Bezier" }[mode], mode % 2 * 98, 86 + mode / 2 * 34, 92, delegate { SetAnimatorCurveMode(captured_mode); }));
            }
            _animatorCurveHint = Text("Curve help", _animatorCurveControls, string.Empty, 11, FontStyle.Normal, Muted, 0, 158, 196, 72);
            for (int tick = 0; tick < 5; ++tick)
            {
                TMPro.TextMeshProUGUI value = Text("Curve value tick", _animatorTimeBody, string.Empty, 10, FontStyle.Normal, Muted, 8, 0, 90, WorkspaceInspectorInset);
                // The tick labels sit over the curve area, so they are kept out of raycasts to
                // avoid blocking clicks on the curves.
                value.raycastTarget = false;
                _animatorCurveTicks.Add(value);
            }
            _animatorCurveControls.gameObject.SetActive(false);
            foreach (TMPro.TextMeshProUGUI value in _animatorCurveTicks) value.gameObject.SetActive(false);
            AnimatorHint(_animatorCurveToggle.GetComponentInParent<Button>().gameObject, "Switch between key diamonds and the selected joint's editable motion curves. Drag keys to change frame/value; Bezier handles shape each outgoing segment.");
        }

        /// <summary>
        /// Ends any curve drag before switching view and clears the active key, then marks the
        /// timeline for redraw.
        /// </summary>
        void SetAnimatorCurveView(bool show)
        {
            EndAnimatorCurveDrag();
            _animatorCurves = show;
            _animatorCurveKey = null;
            _animatorCurveControls.gameObject.SetActive(show);
            _animatorCurveToggle.text = show ? "Dope sheet" : "Curves";
            foreach (TMPro.TextMeshProUGUI value in _animatorCurveTicks) value.gameObject.SetActive(show);
            _animatorTimelineDirty = true;
        }

        /// <summary>
        /// Keeps the cached key if it is still in the channel and still selected. Otherwise it
        /// takes the first selected key, then the last key at or before the playhead, then the
        /// first key. The chosen key is cached, and null is returned when there is no channel or no
        /// keys.
        /// </summary>
        ActorAnimationKey AnimatorCurveActive()
        {
            ActorAnimationChannel channel = AnimatorChannel;
            if (channel == null || channel.Keys.Count == 0) return _animatorCurveKey = null;
            if (_animatorCurveKey != null && channel.Keys.Contains(_animatorCurveKey) && _animatorSelectedKeys.Contains(_animatorCurveKey)) return _animatorCurveKey;
            _animatorCurveKey = channel.Keys.FirstOrDefault(key => _animatorSelectedKeys.Contains(key)) ?? channel.Keys.LastOrDefault(key => key.Frame <= _animatorFrame) ?? channel.Keys[0];
            return _animatorCurveKey;
        }

        ActorAnimationKey AnimatorCurveNext(ActorAnimationKey key)
        {
            // Returns the first key in list order whose frame is later than the given key's frame.
            return key == null ? null : AnimatorChannel?.Keys.FirstOrDefault(candidate => candidate.Frame > key.Frame);
        }

        float AnimatorCurveY(float value)
        {
            // Maps a value to a y position with a 14-pixel margin, placing the maximum at the top.
            // For example, with height 228, min 0 and max 2, a value of 1 gives 14 + 0.5 * 200 =
            // 114. The Max calls guard against a zero range and a tiny body.
            return 14 + (_animatorCurveMax - value) / Mathf.Max(.000001F, _animatorCurveMax - _animatorCurveMin) * Mathf.Max(1, _animatorTimeBody.rect.height - 28);
        }

        float AnimatorCurveValueAt(float y)
        {
            // Inverts AnimatorCurveY. With the same numbers, y 114 gives 2 - (100 / 200) * 2 = 1.
            return _animatorCurveMax - (y - 14) / Mathf.Max(1, _animatorTimeBody.rect.height - 28) * (_animatorCurveMax - _animatorCurveMin);
        }
    }
}
