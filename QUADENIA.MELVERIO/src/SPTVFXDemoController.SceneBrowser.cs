/*
 * Drives a scene browser list that is drawn in two sizes, a small workspace panel and a large
 * explorer, both sharing one selection set (_sceneSelected) plus an anchor and a focused
 * container. Rows are virtualized: a fixed pool of buttons is rebound on each render to the slice
 * of entries that starts at the panel's clamped offset. Pointer input comes in two steps.
 * PressSceneRow records the pressed slot and its modifiers, and may select at once; ClickSceneRow
 * later finishes the selection unless the press already did. All selection changes go through
 * SelectSceneRow, which rewrites the set, pushes world items to the world editor through
 * ApplySceneSelection, and re-renders both panels. Context menu entries either edit the scene
 * organization through EditSceneOrganization or reselect their ids and run a world editor action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Rebinds the button pool of one panel: large picks the explorer fields, otherwise the
        /// workspace fields. It returns early if the panel is missing or the pool is empty.
        /// </summary>
        private void RenderSceneRows(bool large)
        {
            RectTransform panel = large ? _worldEditorExplorerRows : _workspaceSceneRows;
            if (panel == null) return;
            List<WorkspaceSceneEntry> entries = large ? _explorerTree : _workspaceEntries;
            List<Button> buttons = large ? _explorerButtons : _workspaceSceneButtons;
            if (buttons.Count == 0) return;
            // Incremented only on renders that get past both early returns.
            _sceneRowsRevision++;
            int visible = SceneVisibleRows(large);
            // Keeps the stored offset within [0, count - visible] and writes it back, so
            // SceneEntryAt maps slots the same way. For example, with 50 entries and 10 visible
            // rows, a stored 45 becomes 40. With fewer entries than visible rows the offset is 0.
            int offset = Mathf.Clamp(
                large ? _worldEditorExplorerPage : _workspaceSceneOffset,
                0, Mathf.Max(0, entries.Count - visible));
            if (large) _worldEditorExplorerPage = offset;
            else _workspaceSceneOffset = offset;
            TextMeshProUGUI pageLabel = large
                ? _worldEditorExplorerPageLabel : _workspaceSceneCount;
            // Footer priority: the drag footer while a drag is active, then a multi-selection
            // hint, then the empty message, then the visible range. With offset 40, 10 visible
            // rows and 45 entries it reads "41–45 of 45".
            if (pageLabel != null)
                pageLabel.text = _sceneDragKeys != null
                    ? _sceneDragFooter
                    : _sceneSelected.Count > 1
                        ? _sceneSelected.Count + " selected  /  Shift: range · Ctrl: toggle"
                        : entries.Count == 0 ? "No matching items"
                            : (offset + 1) + "–" + Mathf.Min(entries.Count, offset + visible) +
                              " of " + entries.Count + "  / Right-click for actions";
            Scrollbar scrollbar = large ? _explorerScrollbar : _sceneScrollbar;
            if (scrollbar != null)
            {
                scrollbar.gameObject.SetActive(entries.Count > visible);
                // The thumb size is the visible fraction, but never smaller than 24 px of panel
                // height. For example, 10 of 200 rows gives 0.05, but a 300 px panel raises it to
                // 24/300 = 0.08.
                scrollbar.size = Mathf.Clamp01(Mathf.Max((float)visible / Mathf.Max(1, entries.Count),
                    24f / Mathf.Max(1f, panel.rect.height)));
                // Inverted so that offset 0 maps to 1 and the last page maps to 0. With 50
                // entries, 10 visible and offset 20, the value is 1 - 20/40 = 0.5.
                scrollbar.SetValueWithoutNotify(entries.Count <= visible ? 1f
                    : 1f - (float)offset / (entries.Count - visible));
            }
            for (int i = 0; i < buttons.Count; i++)
            {
                Button button = buttons[i];
                // Pool buttons past the visible count or past the end of the list are hidden
                // instead of being bound.
                bool active = i < visible && offset + i < entries.Count;
                button.gameObject.SetActive(active);
                if (!active) continue;
                var entry = entries[offset + i];
                // Indent is 14 px per depth level, capped at 140 in the explorer and 56 in the
                // workspace panel. Depth 5 in the small panel gives 70, which is capped to 56.
                float indent = Mathf.Min(entry.Depth * 14, large ? 140 : 56);
                float rowWidth = panel.rect.width;
                // Rows are stacked at 32 px steps from the top of the panel.
                SetPanelRect((RectTransform)button.transform, 0, i * 32, rowWidth, BoneCamRowHeight);
                // Uses the child named "Label" if present, otherwise the first TextMeshPro text
                // under the button.
                var label = ((Component)button.transform.Find("Label"))?.GetComponent<TextMeshProUGUI>()
                    ?? button.GetComponentInChildren<TextMeshProUGUI>();
                SetPanelRect(label.rectTransform, 0, 0, rowWidth, BoneCamRowHeight);
                bool locked = Organization.IsLocked(entry.Id);
                bool appearsGrouped = entry.Linked || entry.ContainerId != null && !entry.Folder;
                // The deleted tag appears only on non-container rows and takes precedence over the
                // hidden tag.
                label.text = entry.Name
                    + (entry.ContainerId == null && entry.Deleted ? "  [deleted]" : entry.Hidden ? "  [hidden]" : "");
                // The left margin clears the expand arrow and type icon. The right margin reserves
                // 22 px for the linked badge and 34 px for the lock badge when they show.
                label.margin = new Vector4(indent + 40, 0, (appearsGrouped ? 22 : 4) + (locked ? 34 : 0), 0);
                label.color = entry.Hidden | locked ? Muted : TextColor;
                var icon = ((Component)button.transform.Find("Type"))?.GetComponent<EditorIconGraphic>();
                if (icon != null)
                {
                    icon.Icon = entry.Icon;
                    icon.color = entry.ContainerId != null ? Accent : Muted;
                    SetPanelRect((RectTransform)icon.transform, indent + 22, 7, 16, 16);
                    icon.SetVerticesDirty();
                }
                Transform expand = button.transform.Find("Expand");
                expand.gameObject.SetActive(entry.ContainerId != null);
                SetPanelRect((RectTransform)expand, indent, 2, 20, AnimatorRowHeight);
                // The arrow sits at 0° when collapsed and is turned -90° when expanded.
                expand.Find("Icon").localRotation = Quaternion.Euler(0, 0, entry.Collapsed ? 0 : -90);
                Transform linked = button.transform.Find("Linked");
                // Uses the same condition as appearsGrouped, so the badge and the label margin
                // stay in step.
                linked.gameObject.SetActive(entry.Linked || entry.ContainerId != null && !entry.Folder);
                SetPanelRect((RectTransform)linked, rowWidth - WorkspaceInspectorInset, 4, 16, 22);
                Component lock_ = button.transform.Find("Lock");
                lock_.gameObject.SetActive(locked);
                // The lock badge moves further left when the linked badge is showing, so the two
                // never overlap.
                SetPanelRect((RectTransform)lock_, rowWidth - (linked.gameObject.activeSelf ? 52 : 34), 4, 32, 22);
                // A row is highlighted when its id is selected, when it is the focused container,
                // or when it is a group row whose members (in the same deleted state) are all
                // selected. A group with no such members counts as fully selected, because All is
                // true on an empty sequence.
                bool group = _sceneSelected.Contains(entry.Id) || _sceneFocusedContainer == entry.Id ||
                    entry.ContainerId != null && !entry.Folder &&
                    GroupMembers(entry.ContainerId, entry.Deleted).All(_sceneSelected.Contains);
                ((Image)button.targetGraphic).color = group ? SPTVFXUITheme.Selected : EditorControl;
            }
        }

        /// <summary>
        /// Maps a pool slot to the entry at offset + slot. It returns null for negative or
        /// out-of-range indices.
        /// </summary>
        private WorkspaceSceneEntry SceneEntryAt(int slot, bool large)
        {
            var entries = large ? _explorerTree : _workspaceEntries;
            int index = (large ? _worldEditorExplorerPage : _workspaceSceneOffset) + slot;
            return index >= 0 && index < entries.Count ? entries[index] : null;
        }

        /// <summary>
        /// Ids of the scene subjects in the given deleted state whose membership record names group
        /// id.
        /// </summary>
        private IEnumerable<string> GroupMembers(string id, bool deleted = false)
            => _sceneSubjects.Where(e => e.Deleted == deleted && Organization.Members.TryGetValue(e.Id, out SceneMember m) && m.Group == id).Select(e => e.Id);

        /// <summary>
        /// A category change always resets the page to the top.
        /// </summary>
        private void SetSceneBrowserCategory(string category, bool large)
        {
            string previous = large ? _worldEditorExplorerFilter : _workspaceCategory;
            if (large) { _worldEditorExplorerFilter = category; _worldEditorExplorerPage = 0; }
            else { _workspaceCategory = category; _workspaceSceneOffset = 0; }
            // True only when exactly one of the old and new categories is "Deleted"
            // (case-insensitive). Selection and focus are then dropped, so a selection never
            // carries between the deleted view and the other views. Going from "Deleted" to
            // "deleted" does not clear it.
            if (!string.Equals(previous, "Deleted", StringComparison.OrdinalIgnoreCase) !=
                !string.Equals(category, "Deleted", StringComparison.OrdinalIgnoreCase))
            {
                _sceneSelected.Clear();
                _sceneAnchor = _sceneFocusedContainer = null;
                ApplySceneSelection(null);
            }
            RefreshWorkspaceScene(true);
        }

        private void ClickSceneRow(int slot, bool large)
        {
            // Clicks are ignored while a drag is active and in the frame a drop happened.
            if (_sceneDragKeys != null || Time.frameCount == _sceneDropFrame) return;
            // A press recorded on this same slot and panel supplies the modifiers and the applied
            // flag. Otherwise the modifier keys are read now and the row under the slot is used.
            WorkspaceSceneEntry pressed = ScenePressedEntry(slot, large);
            bool applied = pressed != null && _scenePressApplied;
            bool shift = pressed != null ? _scenePressShift : UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
            bool ctrl = pressed != null ? _scenePressCtrl : UnityEngine.Input.GetKey(KeyCode.LeftControl) || UnityEngine.Input.GetKey(KeyCode.RightControl);
            var entry = pressed ?? SceneEntryAt(slot, large);
            // The press is cleared before selecting, so a stale press can never apply to a later
            // click.
            ClearScenePress();
            if (!applied) SelectSceneRow(entry, large, shift, ctrl);
        }

        /// <summary>
        /// Matches only when both slot and panel agree with the recorded press.
        /// </summary>
        private WorkspaceSceneEntry ScenePressedEntry(int slot, bool large)
            => _scenePressSlot == slot && _scenePressLarge == large ? _scenePressEntry : null;

        /// <summary>
        /// Selected means: for a folder row, being the focused container; for a plain row, being in
        /// the set; for a group row, having all of its members in the set.
        /// </summary>
        private bool SceneEntrySelected(WorkspaceSceneEntry entry)
            => entry.Folder ? _sceneFocusedContainer == entry.Id
                : entry.ContainerId == null ? _sceneSelected.Contains(entry.Id)
                    : GroupMembers(entry.ContainerId, entry.Deleted).All(_sceneSelected.Contains);

        private void ClearScenePress()
        {
            _scenePressEntry = null; _scenePressSlot = -1;
            _scenePressApplied = _scenePressShift = _scenePressCtrl = false;
        }

        private void PressSceneRow(int slot, bool large, bool shift, bool ctrl)
        {
            if (_sceneDragKeys != null) return;
            ClearScenePress();
            WorkspaceSceneEntry entry = SceneEntryAt(slot, large);
            if (entry == null) return;
            _scenePressEntry = entry;
            _scenePressSlot = slot;
            _scenePressLarge = large;
            _scenePressShift = shift;
            _scenePressCtrl = ctrl;
            // Selects on press when shift is held or the row is not yet selected. Pressing an
            // already selected row leaves the current selection alone until the click completes,
            // and then ClickSceneRow applies it.
            _scenePressApplied = shift || !SceneEntrySelected(entry);
            if (_scenePressApplied) SelectSceneRow(entry, large, shift, ctrl);
        }

        private void SelectSceneRow(WorkspaceSceneEntry entry, bool large, bool shift, bool ctrl)
        {
            if (entry == null) return;
            // Folder rows only take focus. Without ctrl they also clear the set and the world
            // selection, and they never add ids.
            ReleaseTimelineKeySelection();
            _sceneFocusedContainer = null;
            if (entry.Folder)
            {
                _sceneFocusedContainer = entry.Id;
                if (!ctrl) { _sceneSelected.Clear(); ApplySceneSelection(null); }
                RenderSceneRows(false); RenderSceneRows(true); return;
            }
            // A group row stands for all of its members, and the group row itself becomes the
            // focused container.
            string[] ids = entry.ContainerId != null
                ? GroupMembers(entry.ContainerId, entry.Deleted).ToArray() : new[] { entry.Id };
            if (entry.ContainerId != null) _sceneFocusedContainer = entry.Id;
            if (shift)
            {
                // Folder rows and the camera become null entries in the order given to
                // SelectRange. Returned ids with the "group:" prefix (6 characters) are expanded
                // into their members.
                var order = (large ? _explorerTree : _workspaceEntries).Select(e => e.Folder || e.Id == "camera" ? null : e.Id).ToArray();
                string[] range = SceneOrganization.SelectRange(order, _sceneAnchor, entry.Id, _sceneSelected, ctrl).SelectMany(id =>
                    id.StartsWith("group:", StringComparison.Ordinal)
                        ? GroupMembers(id.Substring(6), entry.Deleted) : new[] { id }).ToArray();
                _sceneSelected.Clear();
                // A shift range replaces the whole selection and leaves the anchor unchanged, so
                // repeated shift-clicks extend from the same row.
                _sceneSelected.UnionWith(SPTVFXWorldEditorController.ExpandSceneSelection(range));
            }
            else
            {
                ids = SPTVFXWorldEditorController.ExpandSceneSelection(ids);
                // Ctrl removes only when every id is already selected; otherwise it adds. For a
                // group of 3 with 2 selected, ctrl-click adds the third.
                bool remove = ctrl && ids.All(_sceneSelected.Contains);
                if (!ctrl) _sceneSelected.Clear();
                foreach (string id in ids)
                    if (remove) _sceneSelected.Remove(id); else _sceneSelected.Add(id);
                // The anchor moves only on non-shift selections.
                _sceneAnchor = entry.Id;
            }
            ApplySceneSelection(entry);
            RenderSceneRows(false); RenderSceneRows(true);
        }

        /// <summary>
        /// _sceneSelecting stays true while the world editor is updated and is reset in the finally
        /// block even if a call throws.
        /// </summary>
        private void ApplySceneSelection(WorkspaceSceneEntry focus)
        {
            _sceneSelecting = true;
            try
            {
                // Only ids that pass SceneWorldItem go to the world editor; with none, its
                // selection is cleared.
                if (_sceneSelected.Any(SceneWorldItem))
                {
                    SPTVFXWorldEditorController.SetEditMode(true);
                    SPTVFXWorldEditorController.SetSceneSelection(_sceneSelected.Where(SceneWorldItem), true);
                }
                else SPTVFXWorldEditorController.ClearSelection();
                // The entry's own Select callback runs only for a single, unlocked selection.
                if (_sceneSelected.Count == 1 && focus != null && focus.Select != null && !Organization.IsLocked(focus.Id)) focus.Select();
            }
            finally { _sceneSelecting = false; }
        }

        /// <summary>
        /// Flips Collapsed on the folder or group that matches the row's container id. First throws
        /// if there is no match.
        /// </summary>
        private void ToggleSceneContainer(int slot, bool large)
        {
            WorkspaceSceneEntry entry = SceneEntryAt(slot, large);
            if (entry?.ContainerId == null) return;
            if (entry.Folder) Organization.Folders.First(f => f.Id == entry.ContainerId).Collapsed = !entry.Collapsed;
            else Organization.Groups.First(g => g.Id == entry.ContainerId).Collapsed = !entry.Collapsed;
            RefreshWorkspaceScene(true);
        }

        private void SceneContextAt(int slot, bool large)
        {
            WorkspaceSceneEntry entry = SceneEntryAt(slot, large);
            if (entry == null) return;
            // Reselects unless a plain row is right-clicked inside the current selection, so a
            // multi-selection survives opening the menu on one of its rows.
            if (entry.Folder || entry.ContainerId != null || !_sceneSelected.Contains(entry.Id)) SelectSceneRow(entry, large, false, false);
            ShowSceneContext(entry, (RectTransform)(large ? _explorerButtons : _workspaceSceneButtons)[slot].transform);
        }

        private void ShowSceneContext(WorkspaceSceneEntry entry, RectTransform anchor)
        {
            CloseOpenPopup();
            var items = new List<KeyValuePair<string, Action>>();
            // The camera is excluded from every id-based action.
            var ids = _sceneSelected.Where(k => k != "camera").ToArray();
            bool allWorld = ids.Length > 0 && ids.All(SceneWorldItem);
            // Non-null only for folder rows; it picks the folder menu over the item menu.
            string folder = entry?.Folder == true ? entry.ContainerId : null;
            AddSceneLockChoices(items, entry, ids);

            if (folder != null)
            {
                items.Add(Choice("Rename folder…", () => PromptSceneRename(entry)));
                items.Add(Choice("New subfolder…", () => NewSceneFolder(folder, Array.Empty<string>())));
                items.Add(Choice("Select contents", () =>
                {
                    _sceneSelected.Clear();
                    _sceneSelected.UnionWith(_sceneSubjects.Where(e => e.Deleted == entry.Deleted && Organization.InFolder(e.Id, folder)).Select(e => e.Id));
                    ApplySceneSelection(null); RefreshWorkspaceScene(false);
                }));
                // The folder being moved is passed as moving, so it and its descendants are left
                // out as targets.
                items.Add(Choice("Move folder…", () => ChooseSceneFolder(anchor, t => EditSceneOrganization("Move folder", o => o.MoveFolder(folder, t)), folder)));
                items.Add(Choice("Remove folder (keep contents)", () => EditSceneOrganization("Remove folder", o => o.RemoveFolder(folder))));
            }
            else
            {
                if (entry != null && entry.Id != "camera") items.Add(Choice("Rename…", () => PromptSceneRename(entry)));
                items.Add(Choice(ids.Length > 0 ? "Add to new folder…" : "New folder…", () => NewSceneFolder(null, ids)));
                if (ids.Length > 0 && Organization.Folders.Count > 0)
                    items.Add(Choice("Move to folder…", () => ChooseSceneFolder(anchor, t => EditSceneOrganization("Move to folder", o => o.Move(ids, t)))));
                if (ids.Any(k => !string.IsNullOrEmpty(Organization.FolderOf(k))))
                    items.Add(Choice("Move to scene root", () => EditSceneOrganization("Move to scene root", o => o.Move(ids, null))));
                // Grouping needs at least two ids, all of them world items.
                if (allWorld && ids.Length > 1)
                    items.Add(Choice("Group selection…", () => PromptSceneName("Group selection", "", Organization.NewName("Group", Organization.Groups.Select(g => g.Name)), name => EditSceneOrganization("Group selection", o => o.CreateGroup(name, ids)))));
                if (ids.Any(k => Organization.Members.TryGetValue(k, out SceneMember m) && !string.IsNullOrEmpty(m.Group)))
                    items.Add(Choice("Ungroup", () => EditSceneOrganization("Ungroup", o => o.Ungroup(ids))));
                // World actions need every id to be a world item and none to be locked.
                if (allWorld && !ids.Any(Organization.IsLocked))
                {
                    items.Add(Choice("Duplicate", () => RunSceneWorldAction(ids, SPTVFXWorldEditorController.DuplicateSceneSelection)));
                    items.Add(Choice("Copy", () => RunSceneWorldAction(ids, () => SPTVFXWorldEditorController.CopySelection())));
                    // Restore wins if any id is deleted, then Show if any is hidden, otherwise
                    // Hide. show is true for both Restore and Show.
                    bool restore = ids.Any(id => _sceneSubjects.Any(e => e.Id == id && e.Deleted));
                    bool show = restore || ids.Any(id => _sceneSubjects.Any(e => e.Id == id && e.Hidden));
                    items.Add(Choice(restore ? "Restore" : show ? "Show" : "Hide", () => RunSceneWorldAction(ids, () => SPTVFXWorldEditorController.SetSceneVisibility(show))));
                    items.Add(Choice("Delete", () => RunSceneWorldAction(ids, () => SPTVFXWorldEditorController.DeleteSelection())));
                }
                if (ids.Length == 1) items.Add(Choice("Focus camera", BringCameraToSelectedTarget));
                if (ids.Length == 1 && allWorld) items.Add(Choice("Screen media…", () => RunSceneWorldAction(ids, OpenScreenMedia)));
                if (entry?.ActorId != null && ids.Length == 1 && !Organization.IsLocked(entry.Id))
                {
                    items.Add(Choice("Open actor pose", () => entry.Select?.Invoke()));
                    if (FindPoseActor(entry.ActorId) != null)
                        items.Add(Choice("Delete pose actor", () => { SelectPoseActor(entry.ActorId, true); _poseActorId = entry.ActorId; DeleteSelectedPoseActor(); RefreshWorkspaceScene(true); }));
                }
                if (SPTVFXWorldEditorController.SceneClipboardAvailable)
                    items.Add(Choice("Paste", () => { SPTVFXWorldEditorController.PasteSceneSelection(); RefreshWorkspaceScene(true); }));
            }
            SPTVFXChoiceMenu.Show(anchor, _font, items);
        }

        /// <summary>
        /// The world editor selection is set to ids before the action runs, because the passed
        /// actions are parameterless. The list is then refreshed.
        /// </summary>
        private void RunSceneWorldAction(string[] ids, Action action)
        {
            SPTVFXWorldEditorController.SetSceneSelection(ids, true);
            action();
            RefreshWorkspaceScene(true);
        }

        /// <summary>
        /// Offers the scene root plus every folder sorted by name. The parent chain of each folder
        /// is walked, and a folder whose chain reaches moving is skipped. For A &gt; B &gt; C while
        /// moving A, C's chain C, B, A hits A and is dropped. seen stops the walk on a parent
        /// cycle.
        /// </summary>
        private void ChooseSceneFolder(RectTransform anchor, Action<string> chosen, string moving = null)
        {
            var options = new List<KeyValuePair<string, Action>> { Choice("Scene root", () => chosen(null)) };
            foreach (var folder in Organization.Folders.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                string id = folder.Id, cursor = id;
                bool invalid = false;
                var seen = new HashSet<string>();
                while (cursor != null && seen.Add(cursor))
                {
                    if (cursor == moving) { invalid = true; break; }
                    cursor = Organization.Folders.FirstOrDefault(f => f.Id == cursor)?.Parent;
                }
                if (!invalid) options.Add(Choice(SceneFolderPath(id), () => chosen(id)));
            }
            SPTVFXChoiceMenu.Show(anchor, _font, options);
        }

        /// <summary>
        /// Collects names from the folder up to the root, then reverses them, giving for example
        /// "Props / Lights". Unknown ids and cycles end the walk.
        /// </summary>
        private string SceneFolderPath(string id)
        {
            var path = new List<string>();
            var visited = new HashSet<string>();
            while (id != null && visited.Add(id))
            {
                var folder = Organization.Folders.FirstOrDefault(f => f.Id == id);
                if (folder == null) break;
                path.Add(folder.Name);
                id = folder.Parent;
            }
            path.Reverse();
            return string.Join(" / ", path);
        }

        /// <summary>
        /// The generated default name is only shown as placeholder text in the dialog.
        /// </summary>
        private void NewSceneFolder(string parent, string[] ids)
            => PromptSceneName("New folder", "", Organization.NewName("Folder", Organization.Folders.Select(f => f.Name)),
                name => EditSceneOrganization("Add to folder", o => o.CreateFolder(name, parent, ids)));

        /// <summary>
        /// Folders and groups are renamed in the organization. Plain items are renamed through the
        /// world editor, inside the same edit call.
        /// </summary>
        private void PromptSceneRename(WorkspaceSceneEntry entry)
        {
            string name = entry.Folder ? Organization.Folders.First(f => f.Id == entry.ContainerId).Name
                : entry.ContainerId != null ? Organization.Groups.First(g => g.Id == entry.ContainerId).Name : entry.Name;
            PromptSceneName("Rename", name, name, value => EditSceneOrganization("Rename scene item", o =>
            {
                if (entry.Folder) o.RenameFolder(entry.ContainerId, value);
                else if (entry.ContainerId != null) o.RenameGroup(entry.ContainerId, value);
                else SPTVFXWorldEditorController.RenameSceneItem(entry.Id, value);
            }));
        }

        /// <summary>
        /// EditSceneStructure returning false means the change was not applied, and a notification
        /// is shown instead.
        /// </summary>
        private void EditSceneOrganization(string label, Action<SceneOrganization> change)
        {
            if (!SPTVFXWorldEditorController.EditSceneStructure(label, change))
                ShowEditorNotification("Open an isolated project before organizing its scene.", true);
        }

        /// <summary>
        /// The dialog is built once on first use and reused. Each call replaces the commit
        /// callback, title, text and placeholder.
        /// </summary>
        private void PromptSceneName(string title, string initial, string fallback, Action<string> commit)
        {
            if (_sceneNameDialog == null)
            {
                RectTransform card; _sceneNameDialog = BuildEditorModal("Scene name", new Vector2(420, 184), "NAME", CloseSceneName, out card, true);
                _sceneNameInput = TextInput(card, "Name", 20, 58, 380, 32); _sceneNameInput.characterLimit = 120;
                _sceneNameInput.onSubmit.AddListener(_ => CommitSceneName());
                Button(card, "Cancel", 20, 122, 184, 34, CloseSceneName, false, true); Button(card, "Apply", 216, 122, 184, 34, CommitSceneName, false, true);
            }
            _sceneNameCommit = commit; _sceneNameDialog.gameObject.SetActive(true); _sceneNameDialog.transform.SetAsLastSibling();
            _sceneNameInput.SetTextWithoutNotify(initial);
            if (_sceneNameInput.placeholder is TMP_Text placeholder) placeholder.text = fallback;
            _sceneNameDialog.transform.Find("Card/Header/Title").GetComponent<TextMeshProUGUI>().text = title;
            _sceneNameInput.Select(); _sceneNameInput.ActivateInputField();
            // Selects the whole initial text so typing replaces it.
            _sceneNameInput.selectionAnchorPosition = 0; _sceneNameInput.selectionFocusPosition = initial.Length;
        }

        /// <summary>
        /// The callback and text are read before CloseSceneName clears _sceneNameCommit. An empty
        /// input is passed through unchanged; the fallback is never substituted.
        /// </summary>
        private void CommitSceneName() { Action<string> commit = _sceneNameCommit; string value = _sceneNameInput.text; CloseSceneName(); commit?.Invoke(value); }
        private void CloseSceneName() { _sceneNameCommit = null; if (_sceneNameDialog != null) _sceneNameDialog.gameObject.SetActive(false); }
    }
}
