/*
 * Keeps the animator workspace and the actor attachment panel in step with the clip, library,
 * scene placement and pointer. The library and equipment lists show a page of rows starting at a
 * scroll offset, which the refresh clamps. Mouse-wheel input moves the offset of whichever
 * right-hand list or timeline is under the pointer. The rig display mode (0 whole, 1 selected
 * limb, 2 hidden) drives which pose helpers are visible and how the viewport labels read. Save and
 * scene status come from comparing JSON snapshots of the clip. Attachment picking is a mode: a
 * button stores the actor id, a later click resolves or keeps it, and the pick frame stamp lets
 * other code see the pointer as taken on that frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using EFT.Interactive;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO {
    // Animator library/inspector refresh, HUD polish, placement UI,
    // and actor attachment panel.
    public sealed partial class SPTVFXDemoController {
        /// <summary>
        /// Rebuilds the library path list from disk, then fills each fixed row slot from the
        /// current scroll offset; rows past the end of the list are hidden.
        /// </summary>
        private void RefreshAnimatorLibrary() {
            // Imported clips replace this directory while they are open.
            if (ImportedAnimatorOpen) { RefreshImportedAnimatorLibrary(); return; }
            // Existing previews are released because each visible row loads a fresh one below.
            ReleaseAnimatorClipPreviews();
            _animatorLibraryPaths.Clear();
            if (Directory.Exists(AnimatorLibraryDirectory)) {
                // Grouping uses the file name up to its first dot, so "walk.animation.json" and
                // "walk.draft.json" compete and only the newer survives; the survivors are then
                // listed newest first.
                _animatorLibraryPaths.AddRange(Directory.EnumerateFiles(
                        AnimatorLibraryDirectory, "*.json")
                    // Keep only the newest file for each clip id.
                    .Where(p => p.EndsWith(".animation.json")
                        || p.EndsWith(".draft.json"))
                    .GroupBy(p => Path.GetFileName(p).Split('.')[0])
                    .Select(g => g.OrderByDescending(File.GetLastWriteTimeUtc).First())
                    // Clips authored for another body setting are hidden;
                    // unreadable ones stay listed.
                    .Where(p => { try { return ActorAnimationData.Compatible(ActorAnimationLibrary.Read(p), FindPoseActor(_poseActorId)?.Appearance); }
                        catch { return true; } })
                    .OrderByDescending(File.GetLastWriteTimeUtc));
            }
            // Deleting an older clip can shrink the list under the current
            // scroll position, so restore the invariant after the authoring
            // file system changes rather than leaving a blank page in view.
            _animatorLibraryOffset = Mathf.Clamp(_animatorLibraryOffset, 0,
                Mathf.Max(0, _animatorLibraryPaths.Count - _animatorLibraryRows.Count));
            // With no compatible paths the text explains how to add one instead of showing a
            // range.
            _animatorLibraryCount.text = _animatorLibraryPaths.Count == 0
                ? "No compatible clips yet. Save clip to add one."
                : AnimatorListRange(_animatorLibraryOffset, _animatorLibraryRows.Count, _animatorLibraryPaths.Count) +
                    " clips · scroll for more";
            // Row slot i shows clip i + offset. For example, with 6 rows and 9 clips the offset is
            // clamped to at most 3, and at offset 3 the rows show clips 3 to 8; with 4 clips the
            // offset is 0 and rows 4 and 5 are hidden.
            for (int i = 0; i < _animatorLibraryRows.Count; i++) { int clip = i + _animatorLibraryOffset;
                var row = _animatorLibraryRows[i];
                // Each delete button is shown with its row and is disabled while the animator is
                // busy; the row's own interactable flag is set below from whether the file reads.
                _animatorLibraryDeleteRows[i].gameObject.SetActive(clip < _animatorLibraryPaths.Count);
                _animatorLibraryDeleteRows[i].interactable = !_animatorBusy; row.gameObject.SetActive(clip < _animatorLibraryPaths.Count);
                if (clip >= _animatorLibraryPaths.Count) continue;
                try {
                    // Each file is read again here for its name, duration and fps; a draft gets a
                    // " · Draft" suffix.
                    var file = ActorAnimationLibrary.Read(_animatorLibraryPaths[clip]);
                    row.GetComponentInChildren<TextMeshProUGUI>().text =
                        file.Name + "\n" + file.Duration.ToString("0.##") + " s · " +
                        file.Fps + " fps" +
                        (_animatorLibraryPaths[clip].EndsWith(".draft.json")
                        ? " · Draft" : "");
                    row.interactable = true;
                    // Previews are loaded for actual rows only.
                    LoadAnimatorClipPreview(i, file);
                } catch {
                    // An unreadable clip keeps its slot but can't be clicked and gets no preview.
                    row.GetComponentInChildren<TextMeshProUGUI>().text = "Unreadable clip";
                    row.interactable = false;
                }
            }
        }

        /// <summary>
        /// Filters the passenger item catalog by a case-insensitive substring of the search field;
        /// a missing or empty field matches every item. The offset is clamped to a page of 8, so 20
        /// matches allow offsets 0 to 12.
        /// </summary>
        private void RefreshAnimatorEquipmentChoices() {
            _animatorItemChoices.Clear();
            string search = _animatorEquipmentSearch?.text ?? "";
            foreach (var item in PassengerItemCatalog.All)
                if (search.Length == 0 || item.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                    _animatorItemChoices.Add(item);
            _animatorItemOffset = Mathf.Clamp(_animatorItemOffset, 0,
                Mathf.Max(0, _animatorItemChoices.Count - 8));
            _animatorItemCount.text = AnimatorListRange(_animatorItemOffset, 8, _animatorItemChoices.Count);
            // Slots past the filtered list are hidden; visible rows are disabled while the
            // animator is busy.
            for (int i = 0; i < _animatorItemRows.Count; i++) { int choice = i + _animatorItemOffset;
                var row = _animatorItemRows[i];
                row.gameObject.SetActive(choice < _animatorItemChoices.Count);
                if (choice >= _animatorItemChoices.Count) continue;
                row.GetComponentInChildren<TextMeshProUGUI>().text = _animatorItemChoices[choice].Name;
                row.interactable = !_animatorBusy; }
        }

        /// <summary>
        /// Routes one frame of wheel input. Wheel up moves the list back two rows and wheel down
        /// moves it forward two. The timeline control is checked first, so a wheel over it leaves
        /// the lists alone.
        /// </summary>
        private void UpdateAnimatorScroll() {
            // Dragging near an edge is an explicit list-scroll gesture. Do
            // not also consume wheel input from the stale viewport pointer.
            if (_animatorEdgePointer is object) return;
            // Deltas under 0.01 count as no scroll.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) < 0.01f) return;
            int step = scroll > 0 ? -2 : 2;
            if (PointerOverRect(_scaleAnimatorTimeline?.Root, Input.mousePosition)) return;
            if (PointerOverRect(_animatorRight, Input.mousePosition)) {
                // Over the right panel but outside a list that takes the wheel, nothing scrolls
                // and the timeline is not scrolled either.
                if (!AnimatorListOwnsWheel(Input.mousePosition)) return;
                // Tabs 0, 1 and 2 are the hierarchy, equipment and library lists, and any other
                // tab scrolls the pose rows. The offset is changed before its refresh; the library
                // and equipment refreshes clamp it back into range.
                if (_animatorRightTab == 0) { _animatorHierarchyOffset += step;
                    RebuildAnimatorHierarchy(); }
                else if (_animatorRightTab == 1) { _animatorItemOffset += step;
                    RefreshAnimatorEquipmentChoices(); }
                else if (_animatorRightTab == 2) { _animatorLibraryOffset += step;
                    RefreshAnimatorLibrary(); }
                else { _animatorPoseOffset += step;
                    RefreshAnimatorPoseRows(); }
            } else if (PointerOverRect(_animatorTimelinePanel, Input.mousePosition))
                ScrollAnimatorTimeline(scroll);
        }

        /// <summary>
        /// Builds the viewport's rig buttons, opacity slider and status labels, and keeps the label
        /// references that the refresh methods read. It must run while the scene button still reads
        /// "Use in scene", because First throws if no button has that text and the destination
        /// refresh later renames it.
        /// </summary>
        private void BuildAnimatorWorkspacePolish() {
            // Rig display controls along the top of the viewport.
            _animatorAllBonesLabel = AnimatorButton(_animatorViewport, "Rig: main bones",
                680, 46, 160, TogglePoseAllBones).GetComponentInChildren<TextMeshProUGUI>();
            AnimatorHint(_animatorAllBonesLabel.transform.parent.gameObject,
                "Show every bone on the X-ray skeleton, including forearm twist and finger bones. Tab over crowded joints cycles nearby choices. Shared with in-world posing.");
            // The click handler reads _animatorRigLabel, which is only assigned once this
            // statement finishes; this works because the handler runs on a later click. Any choice
            // other than the first two maps to mode 2.
            _animatorRigLabel = AnimatorButton(_animatorViewport, "Rig: whole",
                10, 46, 126, () => ShowWorkspaceChoices((RectTransform)_animatorRigLabel.transform.parent,
                new[] { "Whole rig", "Selected limb", "Hidden" },
                value => SetAnimatorRigDisplay(value == "Whole rig" ? 0 :
                    value == "Selected limb" ? 1 : 2))).GetComponentInChildren<TextMeshProUGUI>();
            // Manipulation ends before the toggle, and the helpers are cached again so finger
            // joints are added or removed at once.
            _animatorDetailLabel = AnimatorButton(_animatorViewport, "Hand detail off",
                144, 46, 136, () => { EndPoseManipulation(); _animatorHandDetail = !_animatorHandDetail;
                    CachePoseHelpers(AnimatorVisual.Actor);
                    RefreshAnimatorViewportLabels(); }).GetComponentInChildren<TextMeshProUGUI>();
            _animatorFrameJointLabel = AnimatorButton(_animatorViewport, "Frame joint · F",
                288, 46, 134, FrameAnimatorSelection).GetComponentInChildren<TextMeshProUGUI>();
            Text("Rig opacity", _animatorViewport, "Opacity", 11, FontStyle.Normal, Muted, 438, 52, 56, 20);
            // The slider stops at 0.15, so opacity alone never fully hides the rig; mode 2 does
            // that. Its begin and end callbacks do nothing.
            _animatorRigAlpha = BuildInspectorSlider(_animatorViewport, 500, 49, 160, .15f, 1f,
                () => { }, value => _animatorRigOpacity = value, () => { });
            // Seeds the slider from the stored opacity without calling the setter.
            _animatorRigAlpha.SetValueWithoutNotify(_animatorRigOpacity);
            AnimatorHint(_animatorRigLabel.GetComponentInParent<Button>().gameObject,
                "Whole rig, selected limb, or no overlay. Hidden joints never intercept clicks; the selected transform control remains in Selected limb mode.");
            AnimatorHint(_animatorDetailLabel.GetComponentInParent<Button>().gameObject,
                "Show finger joints on the selected hand's side. Select a hand and Frame joint for close work. Tab over crowded joints cycles nearby choices.");
            _animatorSubject = Text("Actor and joint", _animatorViewport, "", 12,
                FontStyle.Normal, TextColor, 12, 0, 850, 24);
            // Pinned to the viewport's bottom-left corner, 12 by 34 units in; it ignores raycasts
            // so it never blocks clicks and cuts long text with an ellipsis on one line.
            _animatorSubject.rectTransform.anchorMin = _animatorSubject.rectTransform.anchorMax = Vector2.zero;
            _animatorSubject.rectTransform.pivot = Vector2.zero;
            _animatorSubject.rectTransform.anchoredPosition = new Vector2(12, 34);
            _animatorSubject.raycastTarget = false;
            _animatorSubject.enableWordWrapping = false;
            _animatorSubject.overflowMode = TextOverflowModes.Ellipsis;
            _animatorHoverJoint = Text("Hovered joint", _animatorViewport, "", 12,
                FontStyle.Bold, Accent, 12, 80, 700, 22);
            // The hover label also ignores raycasts so joint picking underneath keeps working.
            _animatorHoverJoint.raycastTarget = false;
            _animatorPersistence = Text("Clip destinations", _animatorWindow, "", 11,
                FontStyle.Normal, Muted, 1480, 32, 420, WorkspaceInspectorInset);
            // Reuse the label of the existing scene placement button.
            _animatorPlaceLabel = _animatorWindow.GetComponentsInChildren<Button>(true)
                .First(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text == "Use in scene")
                .GetComponentInChildren<TextMeshProUGUI>();
            SetPanelRect(_animatorMotionLegend.rectTransform, 12, 106, 1000, 22);
        }

        /// <summary>
        /// Out-of-range modes are clamped, so 5 becomes 2 (hidden) and -1 becomes 0 (whole).
        /// Manipulation ends first so no drag carries over into the new display mode.
        /// </summary>
        private void SetAnimatorRigDisplay(int mode) {
            EndPoseManipulation();
            _animatorRigDisplay = Mathf.Clamp(mode, 0, 2);
            // Clear the old gizmo mesh before the helpers are redrawn.
            _poseGizmo.Clear(); _poseGizmo.SetVerticesDirty();
            RefreshAnimatorViewportLabels();
        }

        /// <summary>
        /// Does nothing until the polish controls are built. The rig label is indexed by
        /// _animatorRigDisplay, so it relies on that value staying between 0 and 2.
        /// </summary>
        private void RefreshAnimatorViewportLabels() {
            if (_animatorRigLabel == null) return;
            _animatorRigLabel.text = new[] { "Rig: whole", "Rig: selected limb", "Rig: off" }[_animatorRigDisplay];
            // When every bone is already shown the hand detail toggle has no effect, so its button
            // is disabled and the label says so.
            _animatorDetailLabel.text = _poseShowAllBones ? "All fingers shown" :
                "Hand detail " + (_animatorHandDetail ? "on" : "off");
            _animatorDetailLabel.GetComponentInParent<Button>(true).interactable = !_poseShowAllBones;
            // Only show the shortcut when no world editor tool shares its key.
            _animatorFrameJointLabel.text = AnimatorShortcutAvailable(
                    MELVERIOPlugin.AnimatorFrameSelection.Value.MainKey)
                ? "Frame joint · " + MELVERIOPlugin.AnimatorFrameSelection.Value
                : "Frame joint";
            // The longer "selected limb" text gets a smaller font.
            _animatorRigLabel.fontSize = _animatorRigDisplay == 1 ? 10 : 12;
        }

        /// <summary>
        /// Only main keys are compared, so a world editor binding that uses the same main key with
        /// a different modifier still counts as a conflict.
        /// </summary>
        private static bool AnimatorShortcutAvailable(KeyCode key) =>
            MELVERIOPlugin.WorldEditorMoveTool.Value.MainKey != key &&
            MELVERIOPlugin.WorldEditorRotateTool.Value.MainKey != key &&
            MELVERIOPlugin.WorldEditorToggleSpace.Value.MainKey != key;

        /// <summary>
        /// Folds the finger groups into their arm groups. A joint that groups as "#leftfingers"
        /// therefore shows with the whole left arm in selected limb mode.
        /// </summary>
        private static string PoseDisplayGroup(string path) {
            string group = AnimatorGroup(new ActorAnimationChannel { Id =
                ActorAnimationData.BoneId(path), Path = path });
            return group == "#leftfingers" ? "#leftarm" : group == "#rightfingers" ? "#rightarm" : group;
        }

        /// <summary>
        /// Finger or digit joints get detail only while the animator is open with hand detail on,
        /// and only on the selected arm's side, judged by the bone id starting with "l" or "r".
        /// With no selected channel the group is "" and nothing matches.
        /// </summary>
        private bool ShowPoseDetail(string path) {
            if (!_animatorOpen || !_animatorHandDetail) return false;
            string bone = ActorAnimationData.BoneId(path);
            if (!bone.Contains("digit") && !bone.Contains("finger")) return false;
            string selectedGroup = AnimatorChannel == null ? "" : PoseDisplayGroup(AnimatorChannel.Path);
            return (selectedGroup == "#leftarm" && bone.StartsWith("l", StringComparison.Ordinal)) ||
                   (selectedGroup == "#rightarm" && bone.StartsWith("r", StringComparison.Ordinal));
        }

        /// <summary>
        /// Outside the animator every helper shows. In mode 1 a selected weapon hides all joints;
        /// otherwise the root shows every joint, and any other selection shows only helpers in the
        /// same display group as the current pose bone.
        /// </summary>
        private bool PoseHelperVisible(PoseHelper helper) {
            if (!_animatorOpen) return true;
            if (_animatorRigDisplay == 2) return false;
            return _animatorRigDisplay == 0 ||
                (!AnimatorWeaponSelected && (_animatorSelected == "@root" ||
                 helper.Group == PoseDisplayGroup(_poseBonePath)));
        }

        /// <summary>
        /// Zoom distance is taken from the first substring that matches, in order. A channel
        /// containing both "finger" and "hand" gets 0.38, not 0.7; a plain body joint gets 1.45.
        /// </summary>
        private void FrameAnimatorSelection() {
            // Frame the selected joint, or the whole actor for the root.
            EndPoseManipulation();
            var replay = AnimatorVisual?.Actor; if (replay == null) return;
            if (_animatorSelected == "@root")
            { _animatorFocus = replay.Proxy.transform.position + replay.Proxy.transform.up * .95f; _animatorDistance = 3.4f; return; }
            var target = PoseGizmoTarget(replay); if (target == null) return;
            _animatorFocus = AnimatorPropPivot(target);
            string channel = _animatorSelected;
            _animatorDistance = channel.Contains("digit") || channel.Contains("finger") ? .38f :
                channel.Contains("palm") || channel.Contains("hand") ? .7f :
                channel.StartsWith("@part/", StringComparison.Ordinal) ? .65f :
                channel == "@weapon" ? 1.10f : 1.45f;
        }

        private void CycleAnimatorNearbyJoint() {
            // Cycling is off while the rig is hidden, with no actor visual, or during playback.
            if (_animatorRigDisplay == 2 || AnimatorVisual == null || _animatorPlaying) return;
            CyclePoseNearbyJoint(_animatorCamera, Input.mousePosition);
        }

        // Selects the next visible joint near the pointer. Without a
        // camera the helper is silently a no-op.
        private void CyclePoseNearbyJoint(Camera camera, Vector2 screen) {
            // Also does nothing while the gizmo is being dragged.
            if (camera == null || _poseGizmoDragging) return;
            using (new PoseProjectionScope(camera)) {
                // The pointer is turned into helper-root local coordinates and compared with each
                // helper's PoseScreen position; joints closer than WorkspaceInspectorInset count
                // as nearby.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_poseHelperRoot, screen, PoseCanvasCamera, out var pointer);
                var nearby = new List<PoseHelper>();
                foreach (var helper in _poseHelpers)
                    if (PoseHelperVisible(helper) && helper.Bone != null &&
                        PoseScreen(camera, helper.Bone.position, out var screenPosition) &&
                        Vector2.Distance(pointer, screenPosition) < WorkspaceInspectorInset)
                        nearby.Add(helper);
                if (nearby.Count == 0) return;
                // Sorting by path gives a fixed cycle order however the helper list is ordered.
                nearby.Sort((first, second) => string.CompareOrdinal(first.Path, second.Path));
                // If the current bone isn't nearby, FindIndex gives -1 and (−1 + 1) % n picks the
                // first. With 3 nearby joints and the current one at index 2, the next pick wraps
                // to index 0.
                int current = nearby.FindIndex(h => h.Path == _poseBonePath);
                SelectPoseBone(nearby[(current + 1) % nearby.Count].Path);
            }
        }

        private void RefreshAnimatorDestinations(bool readLibrary = false) {
            // Imported clips have no destinations to compare here.
            if (ImportedAnimatorOpen) return;
            // The library file is only read when asked; otherwise the
            // refresh just compares snapshots.
            if (_animatorClip == null) return; _animatorContentSnapshot =
                JsonConvert.SerializeObject(_animatorClip);
            // The scene snapshot is taken from the placed clip at this moment. The library
            // snapshot is reset first, so a missing or unreadable file leaves it null and reads as
            // not saved.
            if (readLibrary) {
                _animatorSceneSnapshot = _animatorPlacement == null ? null :
                    JsonConvert.SerializeObject(_animatorPlacement.Clip);
                _animatorLibrarySnapshot = null;
                try {
                    string path = Path.Combine(AnimatorLibraryDirectory, _animatorClip.Id + ".animation.json");
                    if (File.Exists(path)) _animatorLibrarySnapshot =
                        JsonConvert.SerializeObject(ActorAnimationLibrary.Read(path));
                } catch { }
            }
            // The content snapshot is always fresh, while the library and scene snapshots stay as
            // last read, so edits show as pending until the next read.
            RefreshAnimatorDestinationLabels();
        }

        /// <summary>
        /// Status comes from exact equality of serialized JSON strings. After an edit that
        /// refreshes without reading the library, the content string differs from the library
        /// string and the label says "changes pending".
        /// </summary>
        private void RefreshAnimatorDestinationLabels() {
            if (_animatorPersistence == null || _animatorClip == null) return;
            string library = _animatorLibrarySnapshot == null ? "Library: not saved" :
                _animatorLibrarySnapshot == _animatorContentSnapshot ? "Library: saved" :
                "Library: changes pending";
            string scene = _animatorPlacement == null ? "Scene: not placed" :
                _animatorSceneSnapshot == _animatorContentSnapshot ? "Scene: applied" :
                "Scene: update pending";
            _animatorPersistence.text = library + "  ·  " + scene;
            // The scene button label also switches between placing and updating.
            _animatorPlaceLabel.text = _animatorPlacement == null ? "Use in scene" : "Update in scene";
        }

        private void RefreshAnimatorSubject() {
            if (_animatorSubject == null || _animatorClip == null) return;
            string actor = FindPoseActor(_poseActorId)?.Name ?? "Actor";
            // The frame is rounded for display. Any pose override not yet keyed adds an UNKEYED
            // POSE flag.
            _animatorSubject.text = actor + "  /  " +
                (AnimatorChannel == null ? "No joint" : AnimatorChannelLabel(AnimatorChannel)) +
                "  /  Frame " + Mathf.RoundToInt(_animatorFrame) +
                (_animatorOverrides.Count > 0 ? "  ·  UNKEYED POSE" : "");
            // The hover label only shows over the viewport while the rig is
            // visible and playback is stopped.
            _animatorHoverJoint.text = "";
            if (_animatorRigDisplay == 2 || _animatorPlaying || !PointerOverRect(_animatorViewport, Input.mousePosition)) return;
            int hover = _poseGizmo.Hover;
            // Hover is bounds-checked against the helper list, since a negative or out-of-range
            // index means no joint is hovered.
            if (hover >= 0 && hover < _poseHelpers.Count)
                _animatorHoverJoint.text = PoseViewportBoneLabel(_poseHelpers[hover].Path) +
                    "  ·  Tab: cycle nearby joints";
        }

        /// <summary>
        /// Weapon part channels are added first so the search can find them. The token is matched
        /// case-insensitively against each part's friendly name, and the first in channel order
        /// wins. On no match only the status text changes and the selection stays.
        /// </summary>
        private void FocusAnimatorWeaponPart(string token) {
            AddAnimatorWeaponParts();
            // Select the first weapon part channel whose name matches.
            var part = _animatorClip.Channels.Where(c => c.Id.StartsWith("@part/", StringComparison.Ordinal))
                .FirstOrDefault(c => FriendlyBoneName(c.Path).IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
            if (part == null) {
                _animatorStatus.text = "This weapon has no exposed " + token + " part"; return;
            }
            // Switching to the hierarchy tab shows the selected part in its list before the camera
            // frames it.
            SelectAnimatorChannel(part.Id); SetAnimatorRightTab(0);
            FrameAnimatorSelection();
        }

        private void SetAnimatorContactFromPlayhead(bool end) {
            // End sets field 1 and start sets field 0, each to the rounded playhead frame passed
            // as text.
            if (CanEditAnimatorContact()) SetAnimatorContactRange(end ? 1 : 0, Mathf.RoundToInt(_animatorFrame).ToString());
        }

        private void SetAnimatorContactFromLoop() {
            if (!CanEditAnimatorContact()) return;
            if (!_animatorRangeEnabled) { _animatorStatus.text = "Enable a loop range first"; return; }
            // Works on a copy, so a rejected range leaves the clip untouched. For example, a loop
            // of frames 10 to 30 leaves 20 frames, so blends of 12 in and 10 out (22) are refused.
            var clip = _animatorClip.Copy();
            var contact = clip.Contacts.First(item => item.Id == _animatorContactId);
            contact.Start = _animatorRangeIn; contact.End = _animatorRangeOut;
            if (contact.BlendIn + contact.BlendOut > contact.End - contact.Start) {
                _animatorStatus.text = "Shorten contact blends to fit this range"; return;
            }
            try { ActorAnimationData.Validate(clip); } catch (Exception ex) { _animatorStatus.text = ex.Message; return; }
            // Only a range that passes the blend check and validation is written, wrapped in one
            // edit.
            BeginAnimatorEdit();
            _animatorClip.Contacts = clip.Contacts;
            EndAnimatorEdit();
            RefreshAnimatorContacts(true);
        }

        /// <summary>
        /// True while a pick is waiting, and also for the whole frame on which a pick was resolved
        /// or cancelled, so other code checking this property on that frame still sees the pointer
        /// as taken.
        /// </summary>
        internal static bool ActorAttachmentOwnsPointer =>
            _instance != null && (!string.IsNullOrEmpty(_instance._actorAttachmentPickId)
                || _instance._actorAttachmentPickFrame == Time.frameCount);

        private void BuildActorAttachmentPanel() {
            _actorAttachmentPanel = Top("Actor attachment", _actorPoseInspector,
                WorkspaceInspectorInset, 486, 504, 134);
            _actorAttachmentStatus = Text("Attachment", _actorAttachmentPanel, "", 11,
                FontStyle.Normal, Muted, 0, 0, 504, 38);
            Button(_actorAttachmentPanel, "Attach to object", 0, 44, 246, BoneCamRowHeight,
                () => {
                // Posing pauses and every other pick mode (light attachment, bone, camera rig)
                // stops, so only this pick listens for the click.
                PausePoseEditing(); CancelLightAttachmentPick();
                if (_bonePickActive) StopBonePickMode(false);
                if (_cameraRigPickActive) StopCameraRigPickMode(false);
                _actorAttachmentPickId = _poseActorId; RefreshActorAttachmentFields();
                ShowEditorNotification("Click an object to attach this actor. Escape cancels.", false);
            }, false, true);
            // Detaching stores an empty attachment.
            _actorAttachmentDetach = Button(_actorAttachmentPanel, "Detach",
                254, 44, 250, BoneCamRowHeight,
                () => SetActorAttachment(new SPTVFXLightAttachment(), true), false, true);
            _actorAttachmentRotation = Button(_actorAttachmentPanel, "Position + rotation",
                0, 82, 246, BoneCamRowHeight,
                () => {
                // A seated attachment becomes a plain object attachment on the same target; an
                // object attachment flips FollowRotation. Other kinds, or no attachment, are left
                // as they are.
                var old = ActorPoseTrack(_poseActorId)?.ActorAttachment;
                if (VehicleSeatData.IsSeated(old?.Kind))
                    SetActorAttachment(new SPTVFXLightAttachment { Kind = "Object",
                        ObjectKey = old.ObjectKey, ObjectPath = old.ObjectPath,
                        TargetName = old.TargetName }, false);
                else if (old?.Kind == "Object") SetActorAttachment(new SPTVFXLightAttachment {
                    Kind = old.Kind, ObjectKey = old.ObjectKey, ObjectPath = old.ObjectPath,
                    TargetName = old.TargetName, FollowRotation = !old.FollowRotation }, false);
            }, false, true);
            _actorDriverSeat = Button(_actorAttachmentPanel, "Seat as driver",
                254, 82, 250, BoneCamRowHeight,
                () => {
                // A posed passenger has its seated pose reset; any other attachment becomes a
                // vehicle attachment on the same object, and with none nothing happens.
                var old = ActorPoseTrack(_poseActorId)?.ActorAttachment;
                if (VehicleSeatData.IsPosedPassenger(old?.Kind)) ResetPassengerPose();
                else if (old != null) SetActorAttachment(new SPTVFXLightAttachment { Kind = "Vehicle",
                    ObjectKey = old.ObjectKey, ObjectPath = old.ObjectPath,
                    TargetName = old.TargetName }, true);
            }, false, true);
            _actorAttachmentHelp = Text("Help", _actorAttachmentPanel,
                "Placement and existing keys are preserved.", 10, FontStyle.Normal,
                Muted, 0, 118, 504, WorkspaceInspectorInset);
        }

        private void RefreshActorAttachmentFields() {
            if (_actorAttachmentPanel == null) return;
            // The panel is hidden only while the editing controls are active and the bones or
            // animation tab is open.
            bool actor = _poseEditingControls.gameObject.activeSelf;
            _actorAttachmentPanel.gameObject.SetActive(!actor || (!_poseBonesTab && !_poseAnimationTab));
            SetPanelRect(_actorAttachmentPanel, WorkspaceInspectorInset,
                actor ? 522 : MaxBonePickDots, 504,
                138);
            var track = ActorPoseTrack(_poseActorId);
            var attachment = track?.ActorAttachment;
            bool attached = VehicleDriverData.IsObject(attachment);
            bool seated = VehicleSeatData.IsSeated(attachment?.Kind);
            // A pending pick takes priority in the status. When attached, the first matching note
            // is shown: a disabled track, an unresolved target, then seat kinds. The track is not
            // null here, because an attachment is read from it.
            _actorAttachmentStatus.text = !string.IsNullOrEmpty(_actorAttachmentPickId)
                ? "Click an object. Escape cancels." : attached
                ? "Attached: " + attachment.TargetName +
                    (!track.Enabled ? "\nPose track disabled. Enable it to follow."
                    : !attachment.Resolved ? "\nTarget unavailable. Actor temporarily hidden."
                    : VehicleSeatData.IsPosedPassenger(attachment.Kind) ? "\nPassenger seat · Pose Actor keys"
                    : VehicleSeatData.IsPassenger(attachment.Kind) ? "\nPassenger seat · hands resting on lap"
                    : seated ? "\nHands follow steering · feet on pedals"
                    : "\nRoot movement edits the attached pose.") : "Attachment: world";
            _actorAttachmentDetach.interactable = attached;
            _actorAttachmentRotation.interactable = attached;
            _actorAttachmentRotation.GetComponentInChildren<TextMeshProUGUI>().text =
                seated ? "Use object attachment" :
                (attachment?.FollowRotation ?? true) ? "Position + rotation" : "Position only";
            // The driver button needs both an attachment and a vehicle that TryDriverVehicle
            // accepts.
            _actorDriverSeat.interactable = attached && TryDriverVehicle(attachment, out _, out _);
            _actorDriverSeat.GetComponentInChildren<TextMeshProUGUI>().text =
                VehicleSeatData.IsPosedPassenger(attachment?.Kind) ? "Reset seated pose" :
                attachment?.Kind == "Vehicle" ? "Reset cockpit placement" : "Seat as driver";
            _actorAttachmentHelp.text = VehicleSeatData.IsPosedPassenger(attachment?.Kind)
                ? "Root values are relative to this seat. Key pose saves the current pose." :
                seated ? "Use Object attachment for manual posing." :
                "Vehicles seat the actor automatically. Other objects preserve placement.";
        }

        /// <summary>
        /// Clearing the pick also stamps the frame, so the Escape that cancelled it still counts as
        /// handled by this panel.
        /// </summary>
        private void CancelActorAttachmentPick() {
            if (string.IsNullOrEmpty(_actorAttachmentPickId)) return;
            _actorAttachmentPickId = null; _actorAttachmentPickFrame = Time.frameCount;
            RefreshActorAttachmentFields();
        }

        /// <summary>
        /// The target id is read before anything else, and the frame is stamped so this click isn't
        /// reused this frame. The actor page is restored whether or not the pick succeeds.
        /// </summary>
        private void TryPickActorAttachment() {
            string target = _actorAttachmentPickId;
            _actorAttachmentPickFrame = Time.frameCount;
            var pick = SPTVFXWorldEditorController.PickAnimationTargetAtScreen(Input.mousePosition);
            // Restore the exact page on which Attach was pressed.
            _poseActorId = target; _selectedPoseActorId = FindPoseActor(target)?.Id;
            var track = ActorPoseTrack(target); if (track != null)
                _selectedTrack = _project.Tracks.IndexOf(track);
            ShowContextInspector(_actorPoseInspector);
            SPTVFXWorldEditorController.SetEditMode(false);
            // Lights and empty picks are rejected, as is an attachment that SetActorAttachment
            // refuses.
            bool ok = pick != null && !pick.IsLight && SetActorAttachment(new SPTVFXLightAttachment {
                Kind = "Object", ObjectKey = pick.Key, ObjectPath = pick.Path,
                TargetName = pick.Name }, true);
            // On failure the pick id is kept, so the next click tries again.
            _actorAttachmentPickId = ok ? null : target;
            if (!ok) ShowEditorNotification("Choose an available scene object.", true);
            RefreshActorAttachmentFields();
        }

        /// <summary>
        /// Restores each recorded actor, then clears the records so none is restored twice.
        /// </summary>
        private void RestoreActorAttachments() {
            foreach (var restore in _actorAttachmentRestores.Values) RestoreAttachedActor(restore);
            _actorAttachmentRestores.Clear();
        }
    }
}
