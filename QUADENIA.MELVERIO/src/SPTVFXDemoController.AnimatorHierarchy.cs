/*
 * Lays out, fills and edits the actor animator's joint panel, moving data from the animation
 * clip's channels into a grouped, scrollable bone list and a nine-field transform inspector. Typed
 * values come back as pending overrides in _animatorOverrides, keyed by channel id. With auto key
 * on, an override is committed and the animation is resampled; otherwise it is only previewed on
 * the pose draft. The hierarchy methods share _animatorHierarchyIds and _animatorHierarchyOffset,
 * so RebuildAnimatorHierarchy must run before RefreshAnimatorHierarchyRows whenever the clip,
 * search text or expanded group changes. When an imported animator is open, most entry points hand
 * off to their imported counterparts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.UI.Ragfair;
using UnityEngine;
using AudioSource = UnityEngine.AudioSource;
using Cursor = UnityEngine.Cursor;
using Directory = System.IO.Directory;
using KeyCode = UnityEngine.KeyCode;
using Path = System.IO.Path;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO
{
public sealed partial class SPTVFXDemoController : MonoBehaviour
{
    private void LayoutActorAnimator()
    {
        // The canvas size is cached in _animatorLayoutSize, so the full relayout runs only when
        // the size has changed since the last call.
        Vector2 s = ((RectTransform)_canvasObject.transform).rect.size;
        if (s == _animatorLayoutSize) return;
        _animatorLayoutSize = s;
        // Worked example: on a 1920×1080 canvas, 1080 × .54 = 583.2 stays within [550, 660], and
        // the next cap, max(260, 680), leaves it at 583.2. On a 1280×720 canvas, 388.8 is raised
        // to 550 and then cut to max(260, 320) = 320.
        float timelineHeight = Mathf.Clamp(s.y * .54f, 550f, 660f),
              rightWidth = 560f,
              viewportWidth = s.x - rightWidth - WorkspaceRowHeight;
        // This second cap keeps roughly 400 px of height below the viewport for the timeline, even
        // when the first clamp has forced at least 550.
        timelineHeight = Mathf.Min(timelineHeight, Mathf.Max(260f, s.y - 400f));
        SetPanelRect(_animatorViewport, 12f, 72f, viewportWidth, timelineHeight);
        SetPanelRect(_animatorRight, 24f + viewportWidth, 72f, rightWidth, timelineHeight);
        // All six right-hand panels share one rect, because SetAnimatorRightTab keeps exactly one
        // of them active at a time.
        foreach (RectTransform p in new[] { _animatorHierarchy, _animatorEquipmentPanel, _animatorLibraryPanel, _animatorPosesPanel, _animatorContactsPanel, _animatorPropPanel })
            SetPanelRect(p, 0, 0, rightWidth - BoneCamRowHeight, 512);
        // The tabs split rightWidth - 20 = 540 px evenly, and each one is drawn 4 px narrower than
        // its slot to leave a gap.
        for (int i = 0; i < _animatorTabs.Length; i++)
            SetPanelRect(_animatorTabs[i].GetComponent<RectTransform>(), 10 + i * (rightWidth - 20) / _animatorTabs.Length, 8, (rightWidth - 20) / _animatorTabs.Length - 4, BoneCamRowHeight);
        for (int i = 0; i < _animatorBoneRows.Count; i++)
        {
            // Bone rows sit on a 25 px pitch, starting 36 px down, beside the fold buttons placed
            // at the left edge.
            SetPanelRect(_animatorBoneRows[i].GetComponent<RectTransform>(), AnimatorRowHeight, 36 + i * 25, rightWidth - 56, 24);
            SetPanelRect(_animatorBoneRows[i].GetComponentInChildren<TextMeshProUGUI>().rectTransform, 0, 0, rightWidth - 56, 24);
        }
        for (int i = 0; i < _animatorItemRows.Count; i++)
        {
            SetPanelRect(_animatorItemRows[i].GetComponent<RectTransform>(), 0, 78 + i * 28, rightWidth - BoneCamRowHeight, AnimatorRowHeight);
            SetPanelRect(_animatorItemRows[i].GetComponentInChildren<TextMeshProUGUI>().rectTransform, 0, 0, rightWidth - BoneCamRowHeight, AnimatorRowHeight);
        }
        for (int i = 0; i < _animatorLibraryRows.Count; i++)
        {
            // _animatorLibraryDeleteRows is indexed in step with _animatorLibraryRows, so both
            // lists need the same count. Each delete button sits at the right end of its 62 px
            // library row.
            SetPanelRect(_animatorLibraryRows[i].GetComponent<RectTransform>(), 0, 78 + i * 62, rightWidth - 108, 58);
            SetPanelRect(_animatorLibraryDeleteRows[i].GetComponent<RectTransform>(), rightWidth - 110, 92 + i * 62, 80, BoneCamRowHeight);
            SetPanelRect(_animatorLibraryRows[i].GetComponentInChildren<TextMeshProUGUI>().rectTransform, 100, 0, rightWidth - 212, 58);
        }
        // The timeline starts just under the viewport and always gets at least 210 px, even on
        // short canvases.
        SetPanelRect(_animatorTimelinePanel, 12f, timelineHeight + 84f, s.x - 24f, Mathf.Max(210f, s.y - timelineHeight - 128f));
        SetPanelRect(_animatorSearch.GetComponent<RectTransform>(), 0, 0, rightWidth - 140, 28);
        SetPanelRect(_animatorSearch.textComponent.rectTransform, 32, 5, rightWidth - 182, WorkspaceInspectorInset);
        SetPanelRect(_animatorSearch.placeholder.rectTransform, 32, 5, rightWidth - 182, WorkspaceInspectorInset);
        SetPanelRect(_animatorHierarchyCount.rectTransform, rightWidth - 140, 4, 110, 22);
        SetPanelRect(_animatorSelectionLabel.rectTransform, 0, 292, rightWidth - BoneCamRowHeight, 24);
        float fieldWidth = (rightWidth - BoneCamRowHeight) / 3f;
        // The nine inspector fields form a 3×3 grid, with index % 3 picking the column and index /
        // 3 picking the row. For example, index 4 lands in column 1 and row 1, at x = fieldWidth
        // and y = 372.
        for (int index = 0; index < 9; index++) { float x = index % 3 * fieldWidth, y = 322 + index / 3 * 50;
            SetPanelRect(_animatorTransformLabels[index].rectTransform, x, y, fieldWidth - 10, WorkspaceInspectorInset);
            SetPanelRect((RectTransform)_animatorTransformInputs[index].transform, x, y + WorkspaceInspectorInset, fieldWidth - 10, 28);
            SetPanelRect(_animatorTransformInputs[index].textComponent.rectTransform, 8, 5, fieldWidth - AnimatorRowHeight, WorkspaceInspectorInset);
            SetPanelRect(_animatorTransformInputs[index].placeholder.rectTransform, 8, 5, fieldWidth - AnimatorRowHeight, WorkspaceInspectorInset);
        }
        _animatorContext.rectTransform.sizeDelta = new Vector2(s.x - 28f, AnimatorRowHeight);
        // Setting _animatorTimelineDirty makes the timeline redraw against the new geometry.
        LayoutAnimatorMenus(s.x, viewportWidth); LayoutScaledAnimator(viewportWidth, rightWidth, timelineHeight, s); LayoutAnimatorTimeline(); _animatorTimelineDirty = true;
    }
    private void SetAnimatorRightTab(int tab)
    {
        // Leaving tab 5 while a prop slider edit is open closes that edit first, so the edit-begin
        // started by the slider does not stay unclosed.
        if (_animatorPropSliderEditing && tab != 5) { _animatorPropSliderEditing = false; EndAnimatorEdit(); }
        // Tab indices map 0 to hierarchy, 1 to equipment, 2 to library, 3 to poses, 4 to contacts
        // and 5 to prop. Only tabs 1 to 4 reload their content when shown.
        _animatorRightTab = tab;
        _animatorHierarchy.gameObject.SetActive(tab == 0);
        _animatorEquipmentPanel.gameObject.SetActive(tab == 1);
        _animatorLibraryPanel.gameObject.SetActive(tab == 2);
        _animatorPosesPanel.gameObject.SetActive(tab == 3);
        _animatorContactsPanel.gameObject.SetActive(tab == 4);
        _animatorPropPanel.gameObject.SetActive(tab == 5);
        for (int i = 0; i < _animatorTabs.Length; i++) SetAnimatorButtonState(_animatorTabs[i], i == tab);
        if (tab == 1) RefreshAnimatorEquipmentChoices();
        if (tab == 2) RefreshAnimatorLibrary();
        if (tab == 3) RefreshAnimatorPoses();
        if (tab == 4) RefreshAnimatorContacts(false);
    }
    private string AnimatorChannelLabel(ActorAnimationChannel channel)
    {
        // Imported clips show the raw bone path, while native clips get friendly names for the
        // special ids and the weapon parts.
        if (ImportedAnimatorOpen) return channel.Path;
        if (channel.Id == "@root") return "Root motion";
        if (channel.Id == "$root") return "Pelvis";
        if (channel.Id == "@weapon") return "Prop / weapon";
        return channel.Id.StartsWith("@part/", StringComparison.Ordinal)
            ? "Weapon / " + FriendlyBoneName(channel.Path)
            : PoseViewportBoneLabel(channel.Path);
    }
    private static string AnimatorGroup(ActorAnimationChannel channel)
    {
        // Returns a group id that must match an entry of AnimatorGroups. The side comes from the
        // first letter of the id, "l" or "r".
        string id = channel.Id;
        if (id == "@weapon" || id.StartsWith("@part/", StringComparison.Ordinal)) return "#weapon";
        bool left = id.StartsWith("l", StringComparison.Ordinal), right = id.StartsWith("r", StringComparison.Ordinal);
        string side = left ? "left" : "right";
        // The order of these checks matters. Fingers are tested before arms, and the torso before
        // arms, so "ribcage", which starts with "r", lands in #torso. "side" is only used when
        // left or right is true.
        if ((left || right) && (id.Contains("digit") || id.Contains("finger"))) return "#" + side + "fingers";
        if (id == "$root" || id.Contains("pelvis") || id.Contains("spine") || id.Contains("ribcage") || id.Contains("neck") || id == "head") return "#torso";
        if ((left || right) && (id.Contains("arm") || id.Contains("palm") || id.Contains("hand") || id.Contains("collar"))) return "#" + side + "arm";
        // Examples: "lforearm1" gives #leftarm and "rthigh2" gives #rightleg. Anything unmatched
        // goes to #other.
        if ((left || right) && (id.Contains("thigh") || id.Contains("calf") || id.Contains("foot") || id.Contains("toe"))) return "#" + side + "leg";
        return "#other";
    }
    private static int AnimatorBoneOrder(ActorAnimationChannel channel)
    {
        // Gives a sort rank inside a group. The root, the pelvis and the weapon come first with
        // rank 0.
        string id = channel.Id; if (id == "$root" || id.Contains("pelvis") || id == "@weapon") return 0;
        string[] order = new[] { "spine1", "spine2", "spine3", "ribcage", "neck", "head", "collarbone", "upperarm", "forearm1", "forearm2", "forearm3", "palm", "thigh1", "thigh2", "calf", "foot", "toe" };
        // The rank is the first matching suffix in the list plus one. For example, "lforearm2"
        // ends with "forearm2", which is at index 9, so its rank is 10. Ids that match no suffix
        // get 100, and callers break ties by id.
        for (int index = 0; index < order.Length; index++) if (id.EndsWith(order[index], StringComparison.Ordinal)) return index + 1;
        return 100;
    }
    /// <summary>
    /// Decides which channels are listed when the list is not being searched. With helper bones
    /// shown, every channel passes; otherwise only "@" ids, the pelvis root, fingers and joints
    /// that IsMainJoint accepts are listed.
    /// </summary>
    private bool AnimatorMainChannel(ActorAnimationChannel channel) => _animatorShowHelperBones || channel.Id.StartsWith("@", StringComparison.Ordinal) || channel.Id == "$root" || channel.Id.Contains("digit") || channel.Id.Contains("finger") || IsMainJoint(FriendlyBoneName(channel.Path));
    private void ToggleAnimatorGroup(string id)
    {
        // Works as an accordion: only one group is expanded at a time, and clicking the open group
        // collapses it.
        _animatorExpandedGroup = _animatorExpandedGroup == id ? null : id;
        RebuildAnimatorHierarchy();
        int foundIndex = _animatorHierarchyIds.IndexOf(id);
        // Scrolls so the group header becomes the top row, clamped so a 10-row window stays full.
        // For example, with 14 entries and the header at index 8, the offset becomes 4.
        if (foundIndex >= 0) _animatorHierarchyOffset = Mathf.Clamp(foundIndex, 0, Mathf.Max(0, _animatorHierarchyIds.Count - 10));
        RefreshAnimatorHierarchyRows();
    }
    private void RebuildAnimatorHierarchy()
    {
        if (ImportedAnimatorOpen) { RebuildImportedAnimatorHierarchy(); return; }
        _animatorHierarchyIds.Clear();
        if (_animatorClip == null) return;
        // A null text is treated as empty, so no search is active.
        string search = (_animatorSearch.text ?? "").Trim();
        // A search gives a flat list of every matching channel, matched by id or by label. It
        // ignores the grouping and the helper-bone filter, and "@root" is included when it
        // matches.
        if (search.Length > 0) _animatorHierarchyIds.AddRange(_animatorClip.Channels.Where(c => c.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || AnimatorChannelLabel(c).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(AnimatorBoneOrder).ThenBy(c => c.Id).Select(c => c.Id));
        else
        {
            // Without a search, the root motion entry always heads the list, followed by one
            // header per non-empty group.
            if (_animatorClip.Channels.Any(c => c.Id == "@root")) _animatorHierarchyIds.Add("@root");
            foreach (string group in AnimatorGroups)
            {
                // The selected channel is kept even if it is a helper bone, so the current
                // selection does not drop out of its group.
                ActorAnimationChannel[] children = _animatorClip.Channels.Where(c => c.Id != "@root" && AnimatorGroup(c) == group && (AnimatorMainChannel(c) || c.Id == _animatorSelected)).OrderBy(AnimatorBoneOrder).ThenBy(c => c.Id).ToArray();
                if (children.Length == 0) continue; _animatorHierarchyIds.Add(group);
                // Only the expanded group adds its children under its header.
                if (_animatorExpandedGroup == group) _animatorHierarchyIds.AddRange(children.Select(c => c.Id));
            }
        }
        // The entry list may have shrunk, so the scroll offset is clamped again to keep it in
        // range.
        _animatorHierarchyOffset = Mathf.Clamp(_animatorHierarchyOffset, 0, Mathf.Max(0, _animatorHierarchyIds.Count - 10));
        RefreshAnimatorHierarchyRows();
        _animatorTimelineDirty = true;
    }
    private void RefreshAnimatorHierarchyRows()
    {
        // The count label describes a 10-entry window starting at the scroll offset.
        _animatorHierarchyCount.text = AnimatorListRange(_animatorHierarchyOffset, 10, _animatorHierarchyIds.Count);
        for (int i = 0; i < _animatorBoneRows.Count; i++)
        {
            // Row i shows entry offset + i. Rows past the end are hidden along with their parallel
            // fold button.
            int index = _animatorHierarchyOffset + i; UnityEngine.UI.Button row = _animatorBoneRows[i]; bool visible = index < _animatorHierarchyIds.Count;
            row.gameObject.SetActive(visible); _animatorFoldRows[i].gameObject.SetActive(visible);
            if (!visible) continue;
            // Ids starting with "#" are group headers; all others are channel ids.
            string id = _animatorHierarchyIds[index]; bool group = id.StartsWith("#", StringComparison.Ordinal);
            TextMeshProUGUI label = row.GetComponentInChildren<TextMeshProUGUI>(true);
            // First needs the id to still exist in the clip, which holds when the list was rebuilt
            // from the current clip.
            ActorAnimationChannel channel = group ? null : _animatorClip.Channels.First(c => c.Id == id);
            // A header's display name is looked up by its position in AnimatorGroups, so
            // AnimatorGroupNames must be in the same order. Children are indented by four spaces,
            // except the root and any entry of a flat search list.
            label.text = group ? AnimatorGroupNames[Array.IndexOf(AnimatorGroups, id)] : (id == "@root" || _animatorSearch.text.Length > 0 ? "" : "    ") + AnimatorChannelLabel(channel);
            row.targetGraphic.color = id == _animatorSelected ? new Color(.16f, .13f, .075f) : EditorControl;
            label.color = id == _animatorSelected ? Accent : TextColor; label.fontStyle = group ? FontStyles.Bold : FontStyles.Normal;
            _animatorFoldRows[i].interactable = group;
            // Only headers get a fold glyph: "−" when expanded and "+" when collapsed.
            _animatorFoldRows[i].GetComponentInChildren<TextMeshProUGUI>(true).text = group ? (_animatorExpandedGroup == id ? "−" : "+") : "";
        }
    }
    private void RefreshAnimatorUi()
    {
        if (ImportedAnimatorOpen) { RefreshImportedAnimatorUi(); return; }
        if (!_animatorOpen || _animatorClip == null) return;
        // While this flag is set, SetAnimatorTransform ignores the change events caused by filling
        // fields. The finally block clears it even if a refresh step throws.
        _animatorFieldsSyncing = true;
        try
        {
            // Focused fields are skipped so that text the user is typing is not overwritten.
            if (!_animatorName.isFocused) _animatorName.SetTextWithoutNotify(_animatorClip.Name);
            if (!_animatorDuration.isFocused) _animatorDuration.SetTextWithoutNotify(_animatorClip.Duration.ToString("0.###", CultureInfo.InvariantCulture));
            if (!_animatorFps.isFocused) _animatorFps.SetTextWithoutNotify(_animatorClip.Fps.ToString());
            _animatorWorldLabel.color = _animatorWorld ? Accent : TextColor;
            _animatorPlayLabel.text = _animatorPlaying ? "Pause" : "Play";
            _animatorAutoLabel.text = _animatorAutoKey ? "Auto key on" : "Auto key off";
            _animatorAutoLabel.color = _animatorAutoKey ? Accent : TextColor;
            _animatorLoopLabel.text = _animatorClip.Loop ? "Loop on" : "Play once";
            _animatorToolLabel.text = "Move · " + MELVERIOPlugin.WorldEditorMoveTool.Value;
            _animatorToolLabel.color = _poseMoveToolActive ? Accent : TextColor;
            _animatorRotateLabel.text = "Rotate · " + MELVERIOPlugin.WorldEditorRotateTool.Value;
            _animatorRotateLabel.color = _poseMoveToolActive ? TextColor : Accent;
            _animatorSpaceLabel.text = (_poseLocalSpace ? "Local" : "World") + " · " + MELVERIOPlugin.WorldEditorToggleSpace.Value;
            _animatorStretchLabel.text = _poseAllowBoneStretch ? "Stretch bones: on" : "Stretch bones: off";
            _animatorStretchLabel.color = _poseAllowBoneStretch ? Accent : TextColor;
            _animatorRemovePlacement.gameObject.SetActive(_animatorPlacement != null);
            // The status shows the first condition that holds, checked in this order: loading,
            // unkeyed overrides, unsaved changes.
            _animatorStatus.text = _animatorBusy ? "Loading equipment…" : _animatorOverrides.Count > 0 ? "Unkeyed pose · record or revert" : _animatorDirty ? "Unsaved changes" : "No unsaved changes";
            _animatorStatus.color = _animatorDirty || _animatorOverrides.Count > 0 ? Accent : Muted;
            // The suffix says whether the joint has a pending override, a key at the rounded
            // current frame, or neither.
            _animatorSelectionLabel.text = AnimatorChannel == null ? "Select a joint" : AnimatorChannelLabel(AnimatorChannel) + (_animatorOverrides.ContainsKey(_animatorSelected) ? "  ·  Unkeyed" : AnimatorChannel.Keys.Any(k => k.Frame == Mathf.RoundToInt(_animatorFrame)) ? "  ·  Key at this frame" : "  ·  Between keys");
            _animatorPartVisible.gameObject.SetActive(_animatorSelected.StartsWith("@part/", StringComparison.Ordinal));
            SetAnimatorButtonState(_animatorAutoLabel.GetComponentInParent<UnityEngine.UI.Button>(), _animatorAutoKey);
            _animatorGripLeftLabel.text = AnimatorHandLabel("lpalm"); _animatorGripRightLabel.text = AnimatorHandLabel("rpalm");
            _animatorMountLabel.text = AnimatorPropMountName(_animatorWeaponDraft.Mount) + " ▾"; _animatorVisibilityLabel.text = _animatorWeaponDraft.Visible ? "Visible" : "Hidden";
            bool hold = AnimatorEditableHold(_animatorSelected, out ActorAnimationContact contact, out Transform hand, out Matrix4x4 handWorld);
            // For a hand hold, the label names the hold kind instead. A contact with Space 0 is a
            // scene hold, and the frame range is shown when a contact exists.
            if (hold) _animatorSelectionLabel.text = AnimatorChannelLabel(AnimatorChannel) + " · " + (contact != null && contact.Space == 0 ? "Scene hold" : "Weapon hold") + (contact == null ? "" : " · " + contact.Start + "–" + contact.End + " f");
            var key = AnimatorInspectorValue();
            // In hold mode, the scale fields (indices 6 to 8) are disabled and the position labels
            // read "Hold". For example, index 4 gets the label "Rotation Y (°)".
            for (int index = 0; index < 9; index++) { _animatorTransformInputs[index].interactable = !hold || index < 6; _animatorTransformLabels[index].text = (hold && index < 3 ? "Hold " : index < 3 ? "Position " : index < 6 ? "Rotation " : "Scale ") + new[] { "X", "Y", "Z" }[index % 3] + (index < 3 ? " (m)" : index < 6 ? " (°)" : ""); }
            for (int index = 0; index < 9; index++) if (!_animatorTransformInputs[index].isFocused)
            {
                // Rotation is shown as signed Euler angles instead of the raw quaternion
                // components.
                Vector3 value = index < 3 ? (Vector3)key.Position : index < 6 ? SignedPoseEuler((Quaternion)key.Rotation) : (Vector3)key.Scale;
                _animatorTransformInputs[index].SetTextWithoutNotify(value[index % 3].ToString("0.###", CultureInfo.InvariantCulture));
            }
            RefreshAnimatorHierarchyRows();
            RefreshAnimatorEditControls(); RefreshAnimatorContacts(false); RefreshAnimatorPropEditor(); RefreshAnimatorViewportLabels(); RefreshAnimatorDestinationLabels(); RefreshAnimatorSubject();
        }
        finally { _animatorFieldsSyncing = false; }
    }
    private ActorAnimationKey SelectedAnimatorValue()
    {
        // The value is picked in this order: an empty key when nothing is selected, the pending
        // override, the weapon draft, then the live body value. A weapon part, whose id starts
        // with "@part/", is sampled from its channel at the current frame instead.
        if (AnimatorChannel == null) return new ActorAnimationKey();
        if (_animatorOverrides.TryGetValue(_animatorSelected, out ActorAnimationKey value)) return value;
        if (_animatorSelected == "@weapon") return _animatorWeaponDraft;
        if (!_animatorSelected.StartsWith("@part/", StringComparison.Ordinal)) return AnimatorBodyValue(AnimatorChannel) ?? new ActorAnimationKey();
        var sampled = new ActorAnimationKey(); ActorAnimationData.Sample(AnimatorChannel, _animatorFrame, sampled); return sampled;
    }
    private void SetAnimatorTransform(int field, string text)
    {
        if (ImportedAnimatorOpen) { SetImportedAnimatorTransform(field, text); return; }
        // Field 0–2 is position, 3–5 rotation and 6–8 scale. Input is ignored while fields are
        // being filled, and also when it does not parse with invariant culture or is not finite.
        if (_animatorFieldsSyncing || AnimatorChannel == null || !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !ActorAnimationData.Finite(value)) return;
        // Hold edits are handled first, and when that call returns true nothing more is done here.
        if (SetAnimatorHoldTransform(field, value)) return;
        // Without bone stretching, body bones (ids not starting with "@") keep their lengths.
        // Position edits move the bone through MovePoseBoneWithoutStretch, scale edits are
        // refused, and rotation falls through to the generic path below.
        if (!_poseAllowBoneStretch && !_animatorSelected.StartsWith("@", StringComparison.Ordinal))
        {
            if (field < 3 || field >= 6)
            {
                if (field >= 6) { RefreshAnimatorUi(); _animatorStatus.text = "Enable Stretch bones to scale an individual bone"; return; }
                if (!AnimatorVisual.Actor.BoneMap.TryGetValue(_poseBonePath, out Transform bone)) return;
                Vector3 sourceLocal = (Vector3)SelectedAnimatorValue().Position; sourceLocal[field] = Mathf.Clamp(value, -1000f, 1000f);
                var rest = AnimatorVisual.AnimatorRest[_poseBonePath]; float sourceLength = PoseLimbMath.Length((Vector3)AnimatorChannel.Rest.Position);
                // The typed value is in clip space, so its offset from the clip's rest position is
                // scaled by the ratio of the actor's rest length to the clip's. For example, a
                // rest length of 0.2 in the clip and 0.3 on the actor turns an offset of 0.1 into
                // 0.15. Near-zero lengths use a ratio of 1.
                Vector3 local = (Vector3)rest.Position + (sourceLocal - (Vector3)AnimatorChannel.Rest.Position) * (sourceLength > 0.001f ? PoseLimbMath.Length((Vector3)rest.Position) / sourceLength : 1f);
                BeginAnimatorEdit(); MovePoseBoneWithoutStretch(bone, bone.parent == null ? local : bone.parent.TransformPoint(local)); EndAnimatorEdit();
                RefreshAnimatorUi(); return;
            }
        }
        BeginAnimatorEdit(); var edited = SelectedAnimatorValue().Copy();
        Vector3 row = field < 3 ? (Vector3)edited.Position : field < 6 ? SignedPoseEuler((Quaternion)edited.Rotation) : (Vector3)edited.Scale;
        // Scale is clamped to 0.01–10, while position and rotation are clamped to between -1000
        // and PoseCenter.
        row[field % 3] = Mathf.Clamp(value, field >= 6 ? .01f : -1000f, field >= 6 ? 10 : PoseCenter);
        // Root motion scale is uniform, so any of its scale fields sets all three axes to the
        // typed value.
        if (field < 3) edited.Position = (DemoVector3)row; else if (field < 6) edited.Rotation = (DemoQuaternion)Quaternion.Euler(row); else edited.Scale = (DemoVector3)(_animatorSelected == "@root" ? Vector3.one * row[field % 3] : row);
        _animatorOverrides[_animatorSelected] = edited;
        if (_animatorSelected == "@weapon") _animatorWeaponDraft = edited;
        // With auto key on, the override is committed and the animation is resampled; otherwise it
        // is only previewed on the pose draft.
        if (_animatorAutoKey) { CommitAnimatorOverrides(); SampleActorAnimator(); } else ApplyAnimatorPendingBody(edited);
        // During a prop slider drag the edit stays open. It is closed elsewhere, for example by
        // SetAnimatorRightTab when leaving the prop tab.
        if (!_animatorPropSliderEditing) EndAnimatorEdit();
        RefreshAnimatorUi();
    }
    private void ApplyAnimatorPendingBody(ActorAnimationKey key)
    {
        if (ImportedAnimatorOpen) { SampleImportedAnimator(true); return; }
        InvalidatePosePreviewHistory();
        if (_animatorSelected == "@root")
        {
            // A root key is relative to _animatorOrigin: its position is rotated by the origin's
            // rotation and then offset. Scale takes only the key's X component, so the root scale
            // stays uniform.
            _poseDraft.Position = (DemoVector3)((Vector3)_animatorOrigin.Position + (Quaternion)_animatorOrigin.Rotation * (Vector3)key.Position);
            _poseDraft.Rotation = (DemoQuaternion)((Quaternion)_animatorOrigin.Rotation * (Quaternion)key.Rotation);
            _poseDraft.Scale = _animatorOrigin.Scale * key.Scale.X;
            return;
        }
        // Matching uses the bone id derived from each path. If no live bone matches, nothing is
        // previewed.
        var live = _poseDraft.Bones.FirstOrDefault(b => ActorAnimationData.BoneId(b.Path) == _animatorSelected);
        if (live == null) return;
        var channel = AnimatorChannel;
        // The actor's rest pose is used when known; otherwise the live bone itself serves as the
        // rest.
        DemoActorPoseBone rootRest = AnimatorVisual.AnimatorRest.TryGetValue(live.Path, out DemoActorPoseBone rest) ? rest : live;
        live.Scale = key.Scale;
        // Retargets the rotation by removing the clip's rest rotation from the key and applying
        // the remaining delta on top of the actor's rest rotation.
        live.Rotation = (DemoQuaternion)((Quaternion)rootRest.Rotation * Quaternion.Inverse((Quaternion)channel.Rest.Rotation) * (Quaternion)key.Rotation);
        // Position uses the same rest-length ratio as in SetAnimatorTransform, so the preview and
        // committed edits agree.
        float sourceLength = PoseLimbMath.Length((Vector3)channel.Rest.Position);
        live.Position = (DemoVector3)((Vector3)rootRest.Position +
            ((Vector3)key.Position - (Vector3)channel.Rest.Position) *
            (sourceLength > 0.001f ? PoseLimbMath.Length((Vector3)rootRest.Position) / sourceLength : 1f));
    }
    private void ResetAnimatorJoint()
    {
        ActorAnimationChannel channel = AnimatorChannel; if (channel == null) return;
        BeginAnimatorEdit(); _animatorOverrides.Remove(channel.Id);
        // Resetting writes the channel's rest values as an override at the rounded current frame;
        // it does not delete any keys.
        var key = new ActorAnimationKey { Frame = Mathf.RoundToInt(_animatorFrame), Position = channel.Rest.Position, Rotation = channel.Rest.Rotation, Scale = channel.Rest.Scale };
        _animatorOverrides[channel.Id] = key; if (channel.Id == "@weapon") _animatorWeaponDraft = key;
        if (_animatorAutoKey) { CommitAnimatorOverrides(); SampleActorAnimator(); } else ApplyAnimatorPendingBody(key);
        EndAnimatorEdit(); RefreshAnimatorUi(); _animatorTimelineDirty = true;
    }
}
}
