/*
 * Holds the actor animator's timing editor and the one-time construction of its whole window.
 * SetAnimatorTiming takes text from the duration or frame-rate field, checks it against keys,
 * contacts and pending overrides, then rescales the clip between BeginAnimatorEdit and
 * EndAnimatorEdit. After that it resamples the actor and refreshes the fields, and
 * RefreshAnimatorTimingFields writes the clip's values back without firing listeners.
 * BuildActorAnimator creates the viewport, the tabbed detail panel, the pooled list rows and the
 * timeline, calls the other Build… helpers, selects the first tab and leaves the window hidden
 * until opened.
 */
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.Video;
using Random = UnityEngine.Random;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// When fps is true the text is a new frame rate and the clip keeps its duration; otherwise
        /// the text is a duration in seconds and the frame rate stays the same. Each rejected input
        /// restores the fields from the clip so they don't show an unapplied value.
        /// </summary>
        private void SetAnimatorTiming(string text, bool fps)
        {
            // Set while fields are filled from code, so the field events this raises don't count
            // as user edits.
            if (_animatorFieldsSyncing)
            {
                return;
            }
            // Timing changes move key frames, so unkeyed pose overrides must be keyed or reverted
            // first.
            if (_animatorOverrides.Count > 0) { _animatorStatus.text = "Key or revert the pose before changing timing"; RefreshAnimatorTimingFields(); return; }
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || !ActorAnimationData.Finite(value)) { RefreshAnimatorTimingFields(); return; }
            // The rate is clamped to 1–120 and rounded, for example "29.7" becomes 30 and "500"
            // becomes 120.
            int newFps = fps ? Mathf.RoundToInt(Mathf.Clamp(value, 1f, 120f)) : _animatorClip.Fps;
            // In fps mode the current duration is kept, so a 2.5 s clip at a new 24 fps gets 60
            // frames. In duration mode the seconds are clamped to 0–600 and multiplied by the
            // unchanged rate, so "2.5" at 30 fps gives 75, and the result never drops below one
            // frame.
            int frames = fps ? Mathf.Max(1, Mathf.RoundToInt(_animatorClip.Duration * newFps)) : Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(value, 0f, 600f) * newFps), 1, newFps * 600);
            // Shortening never deletes keys; any key past the new last frame blocks the change.
            if (!fps && _animatorClip.Channels.Any(c => c.Keys.Any(k => k.Frame > frames))) { _animatorStatus.text = "Move end keys before shortening the clip"; RefreshAnimatorTimingFields(); return; }
            if (!fps && _animatorClip.Contacts?.Any(c => c.End > frames) == true) { _animatorStatus.text = "Move contact end frames before shortening the clip"; RefreshAnimatorTimingFields(); return; }
            // The rescaled frames of each channel must stay distinct. Going from 30 to 10 fps,
            // keys at frames 3 and 4 map to round(1.0) and round(1.33), both 1, so the change is
            // refused.
            if (fps && _animatorClip.Channels.Any(c => c.Keys.Select(k => Mathf.RoundToInt(k.Frame * (float)newFps / _animatorClip.Fps)).Distinct().Count() != c.Keys.Count)) { _animatorStatus.text = "This frame rate would merge keys"; RefreshAnimatorTimingFields(); return; }
            // Contacts are rescaled and validated on a copy first, so a rejected rate leaves the
            // live clip untouched.
            var rescaled = _animatorClip.Copy(); rescaled.Fps = newFps; rescaled.Frames = frames;
            if (fps && rescaled.Contacts != null)
                foreach (var contact in rescaled.Contacts)
                {
                    // Ratio of new to old rate, for example 24/30 = 0.8, so a contact spanning
                    // frames 10–50 becomes 8–40.
                    float f = (float)newFps / _animatorClip.Fps;
                    contact.Start = Mathf.RoundToInt(contact.Start * f); contact.End = Mathf.RoundToInt(contact.End * f);
                    contact.BlendIn = Mathf.RoundToInt(contact.BlendIn * f); contact.BlendOut = Mathf.RoundToInt(contact.BlendOut * f);
                }
            // Any exception from validation counts as rejection, because rounding can shrink a
            // contact to nothing or make neighbours overlap.
            try { ActorAnimationPrecision.ValidateContacts(rescaled); }
            catch (Exception) { _animatorStatus.text = "This frame rate would collapse or overlap contact ranges"; RefreshAnimatorTimingFields(); return; }
            BeginAnimatorEdit();
            // Only the contacts are taken from the copy; keys and the other values are rescaled in
            // place below.
            _animatorClip.Contacts = rescaled.Contacts;
            if (fps)
            {
                // These conversions divide by _animatorClip.Fps while it still holds the old rate,
                // because the new rate is only stored further down. Moving that assignment earlier
                // would make every ratio 1.
                _animatorRangeIn = Mathf.RoundToInt(_animatorRangeIn * (float)newFps / _animatorClip.Fps);
                _animatorRangeOut = Mathf.RoundToInt(_animatorRangeOut * (float)newFps / _animatorClip.Fps);
                // The playhead, the range markers and all keys use the same ratio, so they stay at
                // the same time in seconds.
                _animatorFrame = _animatorFrame * newFps / _animatorClip.Fps;
                foreach (var channel in _animatorClip.Channels)
                    foreach (var key in channel.Keys)
                        key.Frame = Mathf.RoundToInt(key.Frame * (float)newFps / _animatorClip.Fps);
            }
            // The playhead is clamped to the new last frame, which matters when the clip was
            // shortened.
            _animatorClip.Fps = newFps; _animatorClip.Frames = frames; _animatorFrame = Mathf.Min(_animatorFrame, frames);
            // The visible timeline window is reset to show the whole clip at its new length.
            _animatorViewStart = 0; _animatorViewFrames = frames;
            // The imported source view's frames depend on the clip timing, so they are rebuilt
            // while that view is open.
            if (ImportedAnimatorOpen) RebuildImportedSourceFrames();
            // Sampling after the edit updates the posed actor for the rescaled playhead. The dirty
            // flag makes the timeline redraw.
            EndAnimatorEdit(); SampleActorAnimator(); RefreshAnimatorTimingFields(); RefreshAnimatorMotionControls(); _animatorTimelineDirty = true;
        }

        /// <summary>
        /// Uses SetTextWithoutNotify so writing the values back doesn't re-enter SetAnimatorTiming
        /// through the field events. The duration shows up to three decimals in invariant culture,
        /// so a comma locale still shows and parses "2.5".
        /// </summary>
        private void RefreshAnimatorTimingFields()
        {
            _animatorDuration.SetTextWithoutNotify(_animatorClip.Duration.ToString("0.###", CultureInfo.InvariantCulture));
            _animatorFps.SetTextWithoutNotify(_animatorClip.Fps.ToString());
        }
        /// <summary>
        /// A standard Button at the fixed 28-unit height with its label shrunk to 12 pt, used for
        /// every control in the animator window.
        /// </summary>
        Button AnimatorButton(Transform parent, string title, float x, float y, float w, Action action)
        {
            var b = Button(parent, title, x, y, w, 28, action);
            b.GetComponentInChildren<TextMeshProUGUI>().fontSize = 12;
            return b;
        }
        void BuildActorAnimator()
        {
            // Full-screen child of the canvas. Everything below is parented to it, so toggling
            // this one object shows or hides the whole animator.
            _animatorWindow = StretchChild("Actor animator", _canvasObject.transform, 0, 0, 0, 0);
            Image(_animatorWindow, new Color(0.025f, 0.032f, 0.04f));
            AnimatorButton(_animatorWindow, "Back", 12, 10, 70, () => CloseActorAnimator(true));
            AnimatorButton(_animatorWindow, "Preferences", 1190, 10, 132, SPTMVMUI.OpenAppearancePreferences);
            _animatorName = TextInput(_animatorWindow, "Animation name", 92, 10, 250, 30);
            _animatorName.characterLimit = 100;
            // Edits made while fields are syncing or with no clip loaded are ignored; a blank or
            // whitespace name is stored as "Animation".
            _animatorName.onEndEdit.AddListener(value => { if (_animatorFieldsSyncing || _animatorClip == null) return; BeginAnimatorEdit(); _animatorClip.Name = string.IsNullOrWhiteSpace(value) ? "Animation" : value; EndAnimatorEdit(); });
            AnimatorButton(_animatorWindow, "New", 352, 10, 68, NewActorAnimation); AnimatorButton(_animatorWindow, "Save clip", 430, 10, 100, () => SaveActorAnimation(false)); AnimatorButton(_animatorWindow, "Save new clip", 1332, 10, 136, SaveNewActorAnimation);
            AnimatorButton(_animatorWindow, "Use in scene", 540, 10, 138, () => SaveActorAnimation(true));
            // The label is kept instead of the button so RefreshAnimatorUi can rewrite its text
            // when the world preview is toggled.
            _animatorWorldLabel = AnimatorButton(_animatorWindow, "Preview in world", 690, 10, 164, () => { _animatorWorld = !_animatorWorld; RefreshAnimatorUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            _animatorRemovePlacement = AnimatorButton(_animatorWindow, "Remove from timeline", 870, 10, 178, RemoveAnimatorPlacement);
            _animatorStatus = Text("Animator status", _animatorWindow, "", 12, FontStyle.Normal, Muted, 1480, 14, 420, 24);
            _animatorViewport = Top("Character viewport", _animatorWindow, 12, 52, 1100, 520);
            Image(_animatorViewport, new Color(0.055f, 0.066f, 0.08f));
            // Clips the render and overlay controls to the viewport rectangle.
            _animatorViewport.gameObject.AddComponent<RectMask2D>();
            var render = StretchChild("Character render", _animatorViewport, 0, 0, 0, 0);
            // The render image ignores raycasts so it doesn't block pointer events for the
            // viewport and the tool buttons drawn over it.
            _animatorImage = render.gameObject.AddComponent<RawImage>(); _animatorImage.raycastTarget = false;
            var viewTools = Top("Viewport tools", _animatorViewport, 10, 10, 640, BoneCamRowHeight);
            BuildRotationSnap(viewTools, 430, 0);
            _animatorToolLabel = AnimatorButton(viewTools, "Move", 0, 0, 92, () => { SetPoseTool(true); RefreshAnimatorUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            _animatorRotateLabel = AnimatorButton(viewTools, "Rotate", 100, 0, 92, () => { SetPoseTool(false); RefreshAnimatorUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            // Any pose drag in progress is ended before the local/world space flips, so it isn't
            // carried on in the other space.
            _animatorSpaceLabel = AnimatorButton(viewTools, "Local", 200, 0, 100, () => { EndPoseManipulation(); _poseLocalSpace = !_poseLocalSpace; RefreshAnimatorUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            // Puts the orbit focus 0.95 m above the actor's ground point, with the camera 3.4 m
            // away.
            AnimatorButton(viewTools, "Frame actor", 308, 0, 112, () => { _animatorFocus = _animatorGround + Vector3.up * 0.95f; _animatorDistance = 3.4f; });
            _animatorStretchLabel = AnimatorButton(_animatorViewport, "Stretch bones: off", 850, 46, 156, () => { EndPoseManipulation(); _poseAllowBoneStretch = !_poseAllowBoneStretch; RefreshAnimatorUi(); }).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorHint(_animatorStretchLabel.GetComponentInParent<Button>().gameObject, "Off: move joints by bending their parents or limbs, preserving bone lengths. On: allow direct bone translation and scaling. Existing animation is not changed by this toggle.");
            var nav = Text("Navigation", _animatorViewport, "RMB orbit  ·  MMB pan  ·  Scroll zoom", 11, FontStyle.Normal, Muted, 12, 480, 500, 22);
            // Re-anchors the hint to the bottom-left corner with a 12,8 offset, so the position
            // given at creation no longer applies.
            nav.rectTransform.anchorMin = nav.rectTransform.anchorMax = new(0, 0); nav.rectTransform.pivot = new(0, 0); nav.rectTransform.anchoredPosition = new(12, 8);
            _animatorRight = Top("Animator details", _animatorWindow, 1124, 52, 780, 520);
            Image(_animatorRight, EditorPanel);
            _animatorTabs[0] = AnimatorButton(_animatorRight, "Skeleton", 10, 8, 102, () => SetAnimatorRightTab(0));
            _animatorTabs[1] = AnimatorButton(_animatorRight, "Equipment", 120, 8, 102, () => SetAnimatorRightTab(1));
            _animatorTabs[2] = AnimatorButton(_animatorRight, "Clips", 230, 8, 102, () => SetAnimatorRightTab(2));
            _animatorHierarchy = Top("Skeleton hierarchy", _animatorRight, 10, 46, 650, 480);
            _animatorSearch = TextInput(_animatorHierarchy, "Search joints or weapon parts…", 0, 0, 420, 28);
            // A new search restarts the list at its first row.
            _animatorSearch.onValueChanged.AddListener(_ => { _animatorHierarchyOffset = 0; RebuildAnimatorHierarchy(); });
            _animatorHierarchyCount = Text("Joint list range", _animatorHierarchy, "", 11, FontStyle.Normal, Muted, 310, 4, 150, 22);
            // Ten pooled rows show a scrolling window of the hierarchy: row i shows entry
            // _animatorHierarchyOffset + i, and rows past the list's end do nothing when clicked.
            for (int i = 0; i < 10; i++)
            {
                // Copied per iteration so each lambda keeps its own row index instead of sharing
                // the loop variable.
                int row = i;
                var fold = AnimatorButton(_animatorHierarchy, "", 0, 36 + i * 25, 24, () => {
                    int index = _animatorHierarchyOffset + row;
                    if (index >= _animatorHierarchyIds.Count) return;
                    string id = _animatorHierarchyIds[index];
                    ToggleAnimatorGroup(id);
                });
                fold.GetComponent<RectTransform>().sizeDelta = new(24, 24); _animatorFoldRows.Add(fold);
                var select = AnimatorButton(_animatorHierarchy, "", 26, 36 + i * 25, 494, () => {
                    int index = _animatorHierarchyOffset + row;
                    if (index >= _animatorHierarchyIds.Count) return;
                    string id = _animatorHierarchyIds[index];
                    // Ids starting with "#" are group headers, so clicking one folds or unfolds
                    // the group rather than selecting a channel.
                    if (id.StartsWith("#", StringComparison.Ordinal)) { ToggleAnimatorGroup(id); return; }
                    SelectAnimatorChannel(id);
                });
                @select.GetComponent<RectTransform>().sizeDelta = new(494, 24);
                @select.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left; _animatorBoneRows.Add(@select);
            }
            _animatorSelectionLabel = Text("Selection", _animatorHierarchy, "", 12, FontStyle.Bold, Accent, 0, 292, 500, 24);
            // Nine fields in a 3×3 grid: axes 0–2 are position in metres, 3–5 rotation in degrees,
            // 6–8 scale. For example axis 5 (Rotation Z) sits at x = 290, y = 372.
            for (int axis = 0; axis < 9; axis++)
            {
                // Captured copy of the axis, so each field's end-edit handler passes its own index
                // to SetAnimatorTransform.
                int field = axis;
                float x = axis % 3 * 145f;
                float y = 322 + (axis / 3) * 50;
                _animatorTransformLabels[axis] = Text("Transform axis", _animatorHierarchy, (axis < 3 ? "Position " : axis < 6 ? "Rotation " : "Scale ") + new[] { "X", "Y", "Z" }[axis % 3] + (axis < 3 ? " (m)" : axis < 6 ? " (°)" : ""), 10, FontStyle.Normal, Muted, x, y, 130, 18);
                _animatorTransformInputs[axis] = TextInput(_animatorHierarchy, "0", x, y + 18, 132, 28);
                _animatorTransformInputs[axis].onEndEdit.AddListener(value => SetAnimatorTransform(field, value));
            }
            _animatorHelperLabel = AnimatorButton(_animatorHierarchy, "Main joints", 0, 476, 140, () => { _animatorShowHelperBones = !_animatorShowHelperBones; _animatorHelperLabel.text = _animatorShowHelperBones ? "All bones" : "Main joints"; RebuildAnimatorHierarchy(); }).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorButton(_animatorHierarchy, "Reset joint", 150, 476, 130, ResetAnimatorJoint);
            // Only works on "@part/" selections. The toggled copy is stored as a pending override
            // and keyed right away only when auto-key is on.
            _animatorPartVisible = AnimatorButton(_animatorHierarchy, "Toggle visible", 290, 476, 140, () => { if (AnimatorChannel == null || !_animatorSelected.StartsWith("@part/", StringComparison.Ordinal)) return; BeginAnimatorEdit(); var key = SelectedAnimatorValue().Copy(); key.Visible = !key.Visible; _animatorOverrides[_animatorSelected] = key; if (_animatorAutoKey) CommitAnimatorOverrides(); EndAnimatorEdit(); });
            _animatorEquipmentPanel = Top("Equipment", _animatorRight, 10, 46, 650, 480);
            // The three equipment sources are passed as codes: 0 for the actor's own equipment, 1
            // for empty hands and 2 for an item picked from the list.
            AnimatorButton(_animatorEquipmentPanel, "Actor equipment", 0, 0, 170, () => SetAnimatorEquipment(null, 0));
            AnimatorButton(_animatorEquipmentPanel, "Empty hands", 180, 0, 160, () => SetAnimatorEquipment(null, 1));
            _animatorEquipmentSearch = TextInput(_animatorEquipmentPanel, "Search weapons and props…", 0, 40, 440, 28);
            _animatorEquipmentSearch.onValueChanged.AddListener(_ => { _animatorItemOffset = 0; RefreshAnimatorEquipmentChoices(); });
            for (int i = 0; i < 8; i++)
            {
                int row = i;
                // Eight pooled rows, each mapped to _animatorItemOffset + row; the paging buttons
                // below step the offset by the same eight.
                var choice = AnimatorButton(_animatorEquipmentPanel, "", 0, 78 + i * 28, 520, () => { int index = _animatorItemOffset + row; if (index < _animatorItemChoices.Count) SetAnimatorEquipment(_animatorItemChoices[index], 2); });
                choice.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left; _animatorItemRows.Add(choice);
            }
            _animatorMountLabel = AnimatorButton(_animatorEquipmentPanel, "Attachment ▾", 0, 316, 180, () => ShowAnimatorPropMount(_animatorMountLabel.rectTransform)).GetComponentInChildren<TextMeshProUGUI>();
            _animatorVisibilityLabel = AnimatorButton(_animatorEquipmentPanel, "Visible", 190, 316, 130, () => EditAnimatorWeaponSetting(k => k.Visible = !k.Visible, false)).GetComponentInChildren<TextMeshProUGUI>();
            _animatorGripLeftLabel = AnimatorButton(_animatorEquipmentPanel, "Release left hand", 0, 356, 180, () => ToggleAnimatorHandHold("lpalm")).GetComponentInChildren<TextMeshProUGUI>();
            _animatorGripRightLabel = AnimatorButton(_animatorEquipmentPanel, "Right hand carries", 190, 356, 180, () => ToggleAnimatorHandHold("rpalm")).GetComponentInChildren<TextMeshProUGUI>();
            Text("Hand guidance", _animatorEquipmentPanel, "Drag a hand to adjust its hold. Contacts sets the timing.", 11, FontStyle.Normal, Muted, 0, 388, 440, 18);
            AnimatorHint(_animatorGripLeftLabel.transform.parent.gameObject, "Release keeps the current arm pose. Fit places a free hand on the weapon grip. Drag a held hand to customize its weapon-relative hold.");
            AnimatorHint(_animatorGripRightLabel.transform.parent.gameObject, "When the weapon follows the right hand, move that hand to carry it. In Free weapon mode, fit or release the right hand; dragging a held hand adjusts its grip.");
            AnimatorButton(_animatorEquipmentPanel, "Edit prop", 0, 406, 100, OpenAnimatorProp);
            AnimatorButton(_animatorEquipmentPanel, "Magazine", 108, 406, 100, () => FocusAnimatorWeaponPart("mag"));
            AnimatorButton(_animatorEquipmentPanel, "Bolt", 216, 406, 100, () => FocusAnimatorWeaponPart("bolt"));
            // Setting the search text fires the search field's change handler, which resets the
            // offset and rebuilds the hierarchy filtered to weapon parts.
            AnimatorButton(_animatorEquipmentPanel, "All parts", 324, 406, 100, () => { AddAnimatorWeaponParts(); SetAnimatorRightTab(0); _animatorSearch.text = "@part"; });
            _animatorItemCount = Text("Equipment list range", _animatorEquipmentPanel, "", 11, FontStyle.Normal, Muted, 0, 454, 210, 24);
            AnimatorButton(_animatorEquipmentPanel, "Previous", 220, 448, 92, () => { _animatorItemOffset -= 8; RefreshAnimatorEquipmentChoices(); });
            AnimatorButton(_animatorEquipmentPanel, "Next", 320, 448, 92, () => { _animatorItemOffset += 8; RefreshAnimatorEquipmentChoices(); });
            _animatorLibraryPanel = Top("Clip library", _animatorRight, 10, 46, 650, 480);
            Text("Library heading", _animatorLibraryPanel, "Saved animations & drafts", 12, FontStyle.Bold, TextColor, 0, 0, 500, 26);
            AnimatorButton(_animatorLibraryPanel, "Refresh", 0, 36, 120, RefreshAnimatorLibrary);
            AnimatorButton(_animatorLibraryPanel, "Import animation…", 132, 36, 190, OpenMotionImporter);
            // Declared before it is assigned so the click handler can pass the button's own
            // rectangle to ShowAppendActorAnimation.
            Button append = null;
            append = AnimatorButton(_animatorLibraryPanel, "Append clip…", 334, 36, 186, () => ShowAppendActorAnimation((RectTransform)append.transform));
            for (int i = 0; i < 5; i++)
            {
                int row = i;
                var b = AnimatorButton(_animatorLibraryPanel, "", 0, 78 + i * 62, 520, () => { int index = _animatorLibraryOffset + row; if (index < _animatorLibraryPaths.Count) LoadActorAnimation(_animatorLibraryPaths[index], false); });
                b.GetComponentInChildren<TextMeshProUGUI>().alignment = TextAlignmentOptions.Left; _animatorLibraryRows.Add(b);
                // Each library row holds a placeholder label with a thumbnail image created after
                // it, so the image is drawn on top of the label.
                _animatorClipPlaceholders.Add(Text("Clip preview placeholder", b.transform, "Load clip\nfor preview", 10, FontStyle.Normal, Muted, 4, 3, 88, 52));
                var thumb = Top("Clip preview", b.transform, 4, 3, 88, 52).gameObject.AddComponent<RawImage>();
                thumb.raycastTarget = false; _animatorClipImages.Add(thumb);
                // Delete buttons sit on the panel, not inside the rows, at the right end of each
                // 62-unit row, and they use the same offset + row mapping.
                _animatorLibraryDeleteRows.Add(AnimatorButton(_animatorLibraryPanel, "Delete", 440, 92 + i * 62, 80, () => { int index = _animatorLibraryOffset + row; if (index < _animatorLibraryPaths.Count) RequestDeleteAnimatorLibraryClip(_animatorLibraryPaths[index]); }));
            }
            _animatorLibraryCount = Text("Library list range", _animatorLibraryPanel, "", 11, FontStyle.Normal, Muted, 0, 402, 420, 24);
            // Paging steps by the number of library rows (five), matching the rows shown per page.
            AnimatorButton(_animatorLibraryPanel, "Previous", 220, 430, 92, () => { _animatorLibraryOffset -= _animatorLibraryRows.Count; RefreshAnimatorLibrary(); });
            AnimatorButton(_animatorLibraryPanel, "Next", 320, 430, 92, () => { _animatorLibraryOffset += _animatorLibraryRows.Count; RefreshAnimatorLibrary(); });
            AnimatorButton(_animatorLibraryPanel, "Native presets", 0, 430, 160, OpenAnimatorNativePresets);
            _animatorTimelinePanel = Top("Animation timeline", _animatorWindow, 12, 584, 1896, 484);
            Image(_animatorTimelinePanel, EditorPanel);
            BuildAnimatorTimeline();
            BuildAnimatorPoses();
            // Tabs 3 and 4 are created after their panels are built, in the slots after the three
            // fixed tabs.
            _animatorTabs[3] = AnimatorButton(_animatorRight, "Poses", 340, 8, 102, () => SetAnimatorRightTab(3));
            BuildAnimatorMotion();
            BuildAnimatorCurves();
            BuildAnimatorContacts();
            _animatorTabs[4] = AnimatorButton(_animatorRight, "Contacts", 440, 8, 92, () => SetAnimatorRightTab(4));
            BuildAnimatorPropEditor();
            BuildAnimatorEaseScope();
            BuildAnimatorWorkspacePolish();
            BuildAnimatorGuide();
            ConfigureAnimatorHints();
            BuildAnimatorMenus();
            // Runs after every panel exists so the tab switch can set the visibility of all of
            // them.
            SetAnimatorRightTab(0);
            BuildScaledAnimator();
            // Built hidden; the window only appears when the animator is opened.
            _animatorWindow.gameObject.SetActive(false);
        }
    }
}
