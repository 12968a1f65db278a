/*
 * Flattens the scene organization into a list of folder, group and loose entries in display order,
 * each with a depth, for a tree view. It also holds the per-call state used by the tree builder,
 * rename, lock and timeline rig actions. AppendLevel handles one folder level. It collects child
 * folders, non-empty groups and ungrouped shown subjects, sorts them, appends them to the result,
 * and recurses into expanded folders, so each folder's children follow it directly. The scope
 * objects carry the current folder, group or entry into the filter predicates and cache each
 * delegate after its first use. Rename and lock helpers pass their changes as labelled actions to
 * EditSceneOrganization, while TimelineActorRig applies placement changes through its edit
 * callback, builds choice menus and captures IK contacts from the posed skeleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private sealed partial class SceneTreeBuilder
        {
            /// <summary>
            /// Appends the entries under folder (null or empty means the root) to result,
            /// depth-first. Each entry is added before its expanded children. Folders recurse with
            /// depth + 1, and groups inline their members with depth + 1. Recursion stops once
            /// depth exceeds MaximumTimelineHistoryStates, so that constant bounds how deep the
            /// tree can go.
            /// </summary>
            internal void AppendLevel(string folder, int depth) {
                FolderScope scope = new FolderScope();
                scope.owner = this;
                scope.folder = folder;
                if (depth > MaximumTimelineHistoryStates) {
                    return;
                }
                List<WorkspaceSceneEntry> level = new List<WorkspaceSceneEntry>();
                // Child folders come in case-insensitive name order. The delegate caches (scope
                // fields and Lambdas) are filled on first use and reused afterwards.
                foreach (SceneFolder child in org.Folders.Where(scope.folderFilter ?? (scope.folderFilter = new Func<SceneFolder, bool>(scope.IsChildFolder))).OrderBy(Lambdas.FolderNameKey ?? (Lambdas.FolderNameKey = new Func<SceneFolder, string>(Lambdas.Instance.FolderName)), StringComparer.OrdinalIgnoreCase)) {
                    FolderEntryScope folderScope = new FolderEntryScope();
                    folderScope.parent = scope;
                    folderScope.child = child;
                    // visited persists across recursive calls, so a folder id reached twice is
                    // listed only once. This also stops a parent loop from recursing forever.
                    if (!visited.Add(child.Id)) {
                        continue;
                    }
                    // In the deleted view, a folder with no shown subject inside it is dropped,
                    // however it would match the query.
                    if (deleted && !subjects.Any(folderScope.HasShownEntry)) {
                        continue;
                    }
                    // An empty query keeps every folder. Otherwise a folder stays if its own name
                    // matches or if any shown subject lies in it. Collapse is honoured only with
                    // no query and expandAll off, so searching opens every folder.
                    if (query.Length <= 0 || MatchesQuery(child.Name) || subjects.Any(folderScope.HasMatchingEntry)) {
                        level.Add(new WorkspaceSceneEntry() {
                            Id = "folder:" + child.Id,
                            Name = child.Name,
                            ContainerId = child.Id,
                            Folder = true,
                            Deleted = deleted,
                            Depth = depth,
                            Collapsed = child.Collapsed && query.Length == 0 && !expandAll,
                            Icon = EditorIcon.Folder
                        });
                    }
                }
                // Groups directly in this folder, by name. Their members are found through the
                // membership table, not the folder, so a member is listed under its group wherever
                // the member itself sits.
                foreach (SceneGroup group in org.Groups.Where(scope.groupFilter ?? (scope.groupFilter = new Func<SceneGroup, bool>(scope.IsChildGroup))).OrderBy(Lambdas.GroupNameKey ?? (Lambdas.GroupNameKey = new Func<SceneGroup, string>(Lambdas.Instance.GroupName)), StringComparer.OrdinalIgnoreCase)) {
                    GroupScope groupScope = new GroupScope();
                    groupScope.parent = scope;
                    groupScope.group = group;
                    WorkspaceSceneEntry[] members = subjects.Where(groupScope.IsMember).OrderBy(Lambdas.GroupMemberNameKey ?? (Lambdas.GroupMemberNameKey = new Func<WorkspaceSceneEntry, string>(Lambdas.Instance.GroupMemberName)), StringComparer.OrdinalIgnoreCase).ToArray();
                    // Empty groups are not listed. The label carries the count, e.g. a group named
                    // Lights with three shown members reads "Lights  (3)". ContainerId set with
                    // Folder false is what later marks this entry as a group.
                    if (members.Length != 0) {
                        level.Add(new WorkspaceSceneEntry() {
                            Id = "group:" + group.Id,
                            ContainerId = group.Id,
                            Name = group.Name + "  (" + members.Length.ToString() + ")",
                            Deleted = deleted,
                            Depth = depth,
                            Collapsed = group.Collapsed && query.Length == 0 && !expandAll,
                            Icon = EditorIcon.Object
                        });
                    }
                }
                // Loose entries are shown subjects placed in this folder with no membership record
                // or an empty group. They are ordered by CameraFirstRank first, then by name.
                foreach (WorkspaceSceneEntry loose in subjects.Where(scope.looseFilter ?? (scope.looseFilter = new Func<WorkspaceSceneEntry, bool>(scope.IsLooseEntry))).OrderBy(Lambdas.CameraFirstRankKey ?? (Lambdas.CameraFirstRankKey = new Func<WorkspaceSceneEntry, int>(Lambdas.Instance.CameraFirstRank))).ThenBy(Lambdas.LooseEntryNameKey ?? (Lambdas.LooseEntryNameKey = new Func<WorkspaceSceneEntry, string>(Lambdas.Instance.LooseEntryName)), StringComparer.OrdinalIgnoreCase)) {
                    // The subject objects themselves are updated and added, not copies, so Depth
                    // and Linked reflect the last place they were appended.
                    loose.Depth = depth;
                    loose.Linked = false;
                    level.Add(loose);
                }
                // The final level order is the saved order, then kind rank, then name. The earlier
                // per-kind sorts only decide ties left by these keys.
                foreach (WorkspaceSceneEntry entry in level.OrderBy(entryOrderKey ?? (entryOrderKey = new Func<WorkspaceSceneEntry, int>(EntryOrder))).ThenBy(Lambdas.EntryKindRankKey ?? (Lambdas.EntryKindRankKey = new Func<WorkspaceSceneEntry, int>(Lambdas.Instance.EntryKindRank))).ThenBy(Lambdas.EntryNameKey ?? (Lambdas.EntryNameKey = new Func<WorkspaceSceneEntry, string>(Lambdas.Instance.EntryName)), StringComparer.OrdinalIgnoreCase)) {
                    LinkedScope linkedScope = new LinkedScope();
                    linkedScope.parent = scope;
                    linkedScope.entry = entry;
                    result.Add(entry);
                    // A collapsed folder or group is still listed, but nothing beneath it is
                    // appended.
                    if (entry.Collapsed) {
                        continue;
                    }
                    if (entry.Folder) {
                        AppendLevel(entry.ContainerId, depth + 1);
                    } else if (entry.ContainerId != null) {
                        // Group members are inlined right after their group row, one level deeper,
                        // and flagged Linked so they can be told apart from loose entries.
                        foreach (WorkspaceSceneEntry member in subjects.Where(linkedScope.memberFilter ?? (linkedScope.memberFilter = new Func<WorkspaceSceneEntry, bool>(linkedScope.IsGroupMember))).OrderBy(Lambdas.LinkedMemberNameKey ?? (Lambdas.LinkedMemberNameKey = new Func<WorkspaceSceneEntry, string>(Lambdas.Instance.LinkedMemberName)), StringComparer.OrdinalIgnoreCase)) {
                            member.Depth = depth + 1;
                            member.Linked = true;
                            result.Add(member);
                        }
                    }
                }
            }
            /// <summary>
            /// Sort key for an entry's position within its level, read from the saved order by
            /// entry id.
            /// </summary>
            internal int EntryOrder(WorkspaceSceneEntry e) {
                return SavedOrder(e.Id);
            }
        }
        /// <summary>
        /// Holds one entry and the builder for search predicates that test whether the entry sits
        /// in a folder or group whose name matches the query.
        /// </summary>
        private sealed class EntrySearch
        {
            public WorkspaceSceneEntry e;
            public SceneTreeBuilder tree;
            public EntrySearch() {
            }
            internal bool IsInMatchingGroup(SceneGroup g) {
                SceneMember member;
                // True only when the entry has a membership record naming g and g's name matches
                // the query.
                return tree.org.Members.TryGetValue(e.Id, out member) && member.Group == g.Id && tree.MatchesQuery(g.Name);
            }
            internal bool IsInMatchingFolder(SceneFolder f) {
                return tree.MatchesQuery(f.Name) && tree.org.InFolder(e.Id, f.Id);
            }
        }
        /// <summary>
        /// Carries the folder being listed by AppendLevel into its filters. Null and empty folder
        /// ids compare equal, so both mean the root.
        /// </summary>
        private sealed class FolderScope
        {
            public string folder;
            public SceneTreeBuilder owner;
            public Func<SceneFolder, bool> folderFilter;
            public Func<SceneGroup, bool> groupFilter;
            public Func<WorkspaceSceneEntry, bool> looseFilter;
            public FolderScope() {
            }
            internal bool IsChildFolder(SceneFolder f) {
                return string.Equals(f.Parent ?? "", folder ?? "", StringComparison.Ordinal);
            }
            internal bool IsChildGroup(SceneGroup g) {
                return string.Equals(g.Folder ?? "", folder ?? "", StringComparison.Ordinal);
            }
            /// <summary>
            /// An entry is loose here only if it is shown, its folder equals this level's folder,
            /// and it has no group membership.
            /// </summary>
            internal bool IsLooseEntry(WorkspaceSceneEntry e) {
                if (owner.shown.Contains(e.Id)) {
                    if (string.Equals(owner.org.FolderOf(e.Id) ?? "", folder ?? "", StringComparison.Ordinal)) {
                        SceneMember member;
                        return !owner.org.Members.TryGetValue(e.Id, out member) || string.IsNullOrEmpty(member.Group);
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Binds one child folder to its parent level so subject lists can be tested for content
        /// inside that folder.
        /// </summary>
        private sealed class FolderEntryScope
        {
            public SceneFolder child;
            public FolderScope parent;
            public FolderEntryScope() {
            }
            internal bool HasShownEntry(WorkspaceSceneEntry e) {
                return parent.owner.shown.Contains(e.Id) && parent.owner.org.InFolder(e.Id, child.Id);
            }
            /// <summary>
            /// Same test as HasShownEntry: a shown subject lying in the child folder.
            /// </summary>
            internal bool HasMatchingEntry(WorkspaceSceneEntry e) {
                return parent.owner.shown.Contains(e.Id) && parent.owner.org.InFolder(e.Id, child.Id);
            }
        }
        /// <summary>
        /// Binds a group to the level being built so its shown members can be counted and sorted.
        /// </summary>
        private sealed class GroupScope
        {
            public SceneGroup group;
            public FolderScope parent;
            public GroupScope() {
            }
            internal bool IsMember(WorkspaceSceneEntry e) {
                SceneMember member;
                // Membership is by group id equality only; the member's folder is not checked.
                return parent.owner.shown.Contains(e.Id) && parent.owner.org.Members.TryGetValue(e.Id, out member) && member.Group == group.Id;
            }
        }
        /// <summary>
        /// Binds a listed group row so its members can be appended beneath it. The entry's
        /// ContainerId is the group id.
        /// </summary>
        private sealed class LinkedScope
        {
            public WorkspaceSceneEntry entry;
            public FolderScope parent;
            public Func<WorkspaceSceneEntry, bool> memberFilter;
            public LinkedScope() {
            }
            internal bool IsGroupMember(WorkspaceSceneEntry e) {
                SceneMember member;
                return parent.owner.shown.Contains(e.Id) && parent.owner.org.Members.TryGetValue(e.Id, out member) && member.Group == entry.ContainerId;
            }
        }


        /// <summary>
        /// State for renaming one tree entry. name is the entry's current name, and the folder and
        /// group predicates are cached on first use.
        /// </summary>
        private sealed class SceneEntryRename
        {
            public WorkspaceSceneEntry entry;
            public SPTVFXDemoController owner;
            public string name;
            public Func<SceneFolder, bool> folderMatch;
            public Func<SceneGroup, bool> groupMatch;
            public SceneEntryRename() {
            }
            internal bool IsContainerFolder(SceneFolder f) {
                return f.Id == entry.ContainerId;
            }
            internal bool IsContainerGroup(SceneGroup g) {
                return g.Id == entry.ContainerId;
            }
            /// <summary>
            /// The rename runs as an organization edit labelled with the old name. A folder row
            /// renames the folder whose id is ContainerId, a group row renames the group, and
            /// anything else renames the subject's member record. Enumerable.First throws if the
            /// container id is no longer present.
            /// </summary>
            internal void Rename(string value) {
                owner.EditSceneOrganization("Rename " + name, (Action<SceneOrganization>)((SceneOrganization o) => {
                    // The input is cleaned before use, with the current name passed as the second
                    // argument.
                    value = SceneOrganization.CleanName(value, name);
                    if (entry.Folder) {
                        System.Collections.Generic.List<SceneFolder> c = o.Folders;
                        System.Func<SceneFolder, bool> d = folderMatch;
                        if (d == null) {
                            d = folderMatch = new System.Func<SceneFolder, bool>((SceneFolder f) => { return f.Id == entry.ContainerId; });
                        }
                        System.Linq.Enumerable.First(c, d).Name = value;
                        return;
                    }
                    if (entry.ContainerId != null) {
                        System.Collections.Generic.List<SceneGroup> e = o.Groups;
                        System.Func<SceneGroup, bool> j = groupMatch;
                        if (j == null) {
                            j = groupMatch = new System.Func<SceneGroup, bool>(delegate(SceneGroup g) {
                                return g.Id == entry.ContainerId;

                            });
                        }
                        System.Linq.Enumerable.First(e, j).Name = value;
                        return;
                    }
                    o.Member(entry.Id).Name = value;
                    return;
                }
)
                );
            }
        }
        /// <summary>
        /// Applies a rename to a given organization, reusing the predicates cached on the linked
        /// SceneEntryRename.
        /// </summary>
        private sealed class SceneEntryRenameEdit
        {
            public string value;
            public SceneEntryRename rename;
            public SceneEntryRenameEdit() {
            }
            internal void ApplyRename(SceneOrganization o) {
                // Overwrites value with the cleaned name, so after the call the field holds what
                // was stored.
                value = SceneOrganization.CleanName(value, rename.name);
                if (rename.entry.Folder) {
                    List<SceneFolder> folders = o.Folders;
                    Func<SceneFolder, bool> folderMatch = rename.folderMatch;
                    if (folderMatch == null) {
                        folderMatch = rename.folderMatch = new Func<SceneFolder, bool>((SceneFolder f) => { return f.Id == rename.entry.ContainerId; });
                    }
                    folders.First(folderMatch).Name = value;
                    return;
                }
                if (rename.entry.ContainerId != null) {
                    List<SceneGroup> groups = o.Groups;
                    Func<SceneGroup, bool> groupMatch = rename.groupMatch;
                    if (groupMatch == null) {
                        groupMatch = rename.groupMatch = new Func<SceneGroup, bool>((SceneGroup g) => { return g.Id == rename.entry.ContainerId; });
                    }
                    groups.First(groupMatch).Name = value;
                    return;
                }
                o.Member(rename.entry.Id).Name = value;
            }
        }
        /// <summary>
        /// State for locking or unlocking a scene selection. Locking applies to keys and unlocking
        /// to sources, which are separate arrays set by the caller.
        /// </summary>
        private sealed class SceneSelectionLock
        {
            public SPTVFXDemoController owner;
            public string[] keys;
            public string[] sources;
            public Action<SceneOrganization> lockEdit;
            public Action<SceneOrganization> unlockEdit;
            public SceneSelectionLock() {
            }
            internal bool IsUnlocked(string id) {
                // Reads the lock state from the owner's current Organization, not from an
                // organization passed into an edit.
                return !owner.Organization.IsLocked(id);
            }
            internal void LockSelection() {
                // The lock action is created once and reused if LockSelection is called again on
                // the same instance.
                owner.EditSceneOrganization("Lock scene selection", lockEdit ?? (lockEdit = new Action<SceneOrganization>(LockKeys)));
            }
            internal void LockKeys(SceneOrganization org) {
                org.SetLocked(keys, true);
            }
            internal void UnlockSelection() {
                owner.EditSceneOrganization("Unlock scene selection", unlockEdit ?? (unlockEdit = new Action<SceneOrganization>(UnlockSources)));
            }
            internal void UnlockSources(SceneOrganization org) {
                org.SetLocked(sources, false);
            }
        }
        /// <summary>
        /// Unlocks a single tree entry by its id through the owning selection lock's controller.
        /// </summary>
        private sealed class SceneEntryUnlock
        {
            public string id;
            public SceneSelectionLock selectionLock;
            public Action<SceneOrganization> unlockEdit;
            public SceneEntryUnlock() {
            }
            internal bool IsFolderOfId(SceneFolder f) {
                // Strips the 7-character "folder:" prefix used for folder row ids, e.g.
                // "folder:abc" compares as "abc". Substring throws if id is shorter than 7
                // characters.
                return f.Id == id.Substring(7);
            }
            internal bool IsGroupOfId(SceneGroup g) {
                // Strips the 6-character "group:" prefix used for group row ids, e.g. "group:xyz"
                // compares as "xyz".
                return g.Id == id.Substring(6);
            }
            internal void UnlockEntry() {
                selectionLock.owner.EditSceneOrganization("Unlock scene selection", unlockEdit ?? (unlockEdit = new Action<SceneOrganization>(UnlockId)));
            }
            internal void UnlockId(SceneOrganization org) {
                // Only this one id is unlocked. For a folder or group row, that is the prefixed
                // row id as it stands.
                org.SetLocked(new string[] { id }, false);
            }
        }

        private sealed partial class TimelineActorRig
        {
            /// <summary>
            /// State shared by the timeline rig window's controls for one actor placement and one
            /// selected joint. Menu delegates are cached in the fields below on first use.
            /// </summary>
            public SPTVFXDemoController owner;
            public DemoPoseActor actor;
            public ActorAnimationPlacement placement;
            public string joint;
            public Action refresh;
            public RectTransform window;
            public UnityEngine.UI.Button picker;
            /// <summary>
            /// Formats a float for display, used for clip start times in menu labels.
            /// </summary>
            public Func<float, string> number;
            public UnityEngine.UI.Button layer;
            /// <summary>
            /// Applies a labelled change to the placement. The caller supplies it and it is used
            /// for every layer, mode, mask, weight, fade, duplicate and contact change here.
            /// </summary>
            public Action<string, Action> edit;
            public UnityEngine.UI.Button mode;
            public UnityEngine.UI.Button mask;
            /// <summary>
            /// Mask names; a chosen name's index in this array becomes placement.Mask.
            /// </summary>
            public string[] masks;
            public UnityEngine.UI.Button limb;
            public string[] joints;
            /// <summary>
            /// Display names parallel to joints; LimbChoice reads names at the same index as the
            /// joint.
            /// </summary>
            public string[] names;
            /// <summary>
            /// Timeline frame used for contact coverage and as the start of captured contacts.
            /// </summary>
            public float frame;
            public ActorAnimationContact contact;
            public Func<KeyValuePair<string, Transform>, bool> jointBoneMatch;
            public Func<ActorAnimationPlacement, KeyValuePair<string, Action>> clipChoices;
            public Func<int, KeyValuePair<string, Action>> layerChoices;
            public Action setOverride;
            public Action chooseOverride;
            public Action setAdditive;
            public Action chooseAdditive;
            public Func<string, int, KeyValuePair<string, Action>> maskChoices;
            public Func<string, int, KeyValuePair<string, Action>> limbChoices;
            public Action removeContactFromClip;
            public Func<ActorAnimationContact, bool> contactFilter;
            public Func<ActorAnimationContact, bool> secondContactFilter;
            public TimelineActorRig() {
            }
            /// <summary>
            /// Reopens or redraws the rig view for this actor, placement and joint through the
            /// controller.
            /// </summary>
            internal void ShowRig() {
                owner.ShowTimelineActorRig(actor, placement, joint);
            }
            /// <summary>
            /// Routes the change through the controller's placement edit and then calls refresh so
            /// the window shows the new values.
            /// </summary>
            internal void EditPlacement(string label, Action change) {
                owner.EditAnimatorPlacement(placement, label, change);
                refresh();
            }
            /// <summary>
            /// Draws a label with a text input 22 units below it. The value is applied only when
            /// editing ends.
            /// </summary>
            internal void NumberField(string label, string value, float y, float x, Action<float> apply) {
                owner.Text(label, window, label, 11, FontStyle.Normal, Muted, x, y, 155f, 20f);
                ((UnityEngine.Events.UnityEvent<string>)owner.TextInput(window, value, x, y + 22f, 150f, 28f).onEndEdit).AddListener(delegate(string t) {
                    float a;
                    // Parsing uses the invariant culture, so "1.5" gives 1.5 while "1,5" fails.
                    // Non-finite results are rejected too, and in those cases refresh runs instead
                    // of apply.
                    if (float.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out a) && ActorAnimationData.Finite(a)) {
                        apply(a);
                        return;
                    }
                    refresh();
                    return;
                }
                );
            }
            internal void ShowClipMenu() {
                // Lists every clip placement on the actor, ordered by layer and then by start
                // time, in a menu anchored to the picker button.
                SPTVFXChoiceMenu.Show((RectTransform)picker.transform, owner._font, (from p in actor.AnimationClips
                    orderby p.Layer, p.Start
                    select p).Select(clipChoices ?? (clipChoices = new Func<ActorAnimationPlacement, KeyValuePair<string, Action>>(ClipChoice))).ToArray());
            }
            internal KeyValuePair<string, Action> ClipChoice(ActorAnimationPlacement p) {
                TimelineRigClipPick pick = new TimelineRigClipPick();
                pick.rig = this;
                pick.p = p;
                // The label reads "L" plus layer, the clip name and the formatted start in
                // seconds, e.g. layer 1 clip Walk gives "L1 / Walk / " + number(start) + " s".
                return Choice("L" + pick.p.Layer.ToString() + " / " + pick.p.Clip.Name + " / " + number(pick.p.Start) + " s", new Action(pick.ShowClip));
            }
            internal void ShowLayerMenu() {
                // Offers layers 0 to 3, with 0 labelled "Base".
                SPTVFXChoiceMenu.Show((RectTransform)layer.transform, owner._font, Enumerable.Range(0, 4).Select(layerChoices ?? (layerChoices = new Func<int, KeyValuePair<string, Action>>(LayerChoice))).ToArray());
            }
            internal KeyValuePair<string, Action> LayerChoice(int i) {
                return Choice(i == 0 ? "Base" : "Layer " + i.ToString(), new Action(delegate {
                    // The layer is switched only briefly to test for overlap and restored at once,
                    // so the real change happens inside edit.
                    int previous = placement.Layer;
                    placement.Layer = i;
                    bool free = ActorAnimationData.CanPlace(actor.AnimationClips, placement);
                    placement.Layer = previous;
                    if (!free) {
                        SPTVFXDemoController.ShowEditorNotification("This layer already has a clip at that time.", true);
                        return;
                    }
                    edit("Change animation layer", new Action(delegate {
                        // Moving to the base layer also turns off additive mode and resets the
                        // mask to 0.
                        placement.Layer = i;
                        if (i == 0) {
                            placement.Additive = false;
                            placement.Mask = 0;
                        }
                    }));
                }));
            }
            internal void ShowModeMenu() {
                SPTVFXChoiceMenu.Show((RectTransform)mode.transform, owner._font, new KeyValuePair<string, Action>[] {
                    Choice("Override", chooseOverride ?? (chooseOverride = new Action(ChooseOverride))),
                    Choice("Additive", chooseAdditive ?? (chooseAdditive = new Action(ChooseAdditive)))
                });
            }
            /// <summary>
            /// Override is always allowed; Additive below is ignored on the base layer.
            /// </summary>
            internal void ChooseOverride() {
                edit("Layer mode", setOverride ?? (setOverride = new Action(SetOverride)));
            }
            internal void SetOverride() {
                placement.Additive = false;
            }
            internal void ChooseAdditive() {
                if (placement.Layer > 0) {
                    edit("Layer mode", setAdditive ?? (setAdditive = new Action(SetAdditive)));
                }
            }
            internal void SetAdditive() {
                placement.Additive = true;
            }
            internal void ShowMaskMenu() {
                // Select with an index passes each mask's array position as i.
                SPTVFXChoiceMenu.Show((RectTransform)mask.transform, owner._font, masks.Select(maskChoices ?? (maskChoices = new Func<string, int, KeyValuePair<string, Action>>(MaskChoice))).ToArray());
            }
            internal KeyValuePair<string, Action> MaskChoice(string name, int i) {
                return Choice(name, new Action(delegate {
                    // Masks apply only to overlay layers; on the base layer the choice does
                    // nothing.
                    if (placement.Layer > 0) {
                        edit("Layer mask", new Action(delegate {
                            placement.Mask = i;
                        }));
                    }
                }));
            }
            internal void SetWeight(float v) {
                edit("Layer weight", new Action(delegate {
                    // Weight is clamped to 0 to 1, e.g. 1.4 is stored as 1.
                    placement.Weight = Mathf.Clamp01(v);
                }));
            }
            internal void SetFadeIn(float v) {
                edit("Layer fade", new Action(delegate {
                    // Fade-in is clamped to 0 to 10, e.g. -2 is stored as 0.
                    placement.BlendIn = Mathf.Clamp(v, 0f, 10f);
                }));
            }
            /// <summary>
            /// Tries overlay layers 1, 2 and 3 in order and adds a copy on the first one free at
            /// this placement's time. The copy gets a new 32-digit hex id and MatchRoot off. If all
            /// three are taken, only a notification is shown.
            /// </summary>
            internal void DuplicateToFreeLayer() {
                for (int layerIndex = 1; layerIndex <= 3; layerIndex++) {
                    ActorAnimationPlacement copy = placement.Copy();
                    copy.Id = System.Guid.NewGuid().ToString("N");
                    copy.Layer = layerIndex;
                    copy.MatchRoot = false;
                    if (ActorAnimationData.CanPlace(actor.AnimationClips, copy)) {
                        edit("Duplicate animation layer", new Action(delegate {
                            actor.AnimationClips.Add(copy);
                        }));
                        return;
                    }
                }
                SPTVFXDemoController.ShowEditorNotification("No free overlay layer at this time.", true);
            }
            internal void ShowLimbMenu() {
                // Builds one choice per joint id, passing its index so the label comes from names.
                SPTVFXChoiceMenu.Show((RectTransform)limb.transform, owner._font, joints.Select(limbChoices ?? (limbChoices = new Func<string, int, KeyValuePair<string, Action>>(LimbChoice))).ToArray());
            }
            internal KeyValuePair<string, Action> LimbChoice(string id, int i) {
                TimelineRigLimbPick pick = new TimelineRigLimbPick();
                pick.rig = this;
                pick.id = id;
                return Choice(names[i], new Action(pick.ShowLimb));
            }
            internal bool CoversFrame(ActorAnimationContact c) {
                // End is inclusive in whole frames. With Start 5 and End 10, frames 5 up to 10.99
                // are covered, and 11 is not.
                return c.Joint == joint && frame >= c.Start && frame < c.End + 1;
            }
            /// <summary>
            /// Captures the current pose of the selected joint's limb as an IK contact, stored in
            /// the placement's clip. Nothing happens if the actor has no visual or the playhead is
            /// outside the placement's Start to End range.
            /// </summary>
            internal void CaptureContact() {
                TimelineContactCapture capture = new TimelineContactCapture();
                capture.rig = this;
                PoseActorVisual visual;
                if (!owner._poseActorVisuals.TryGetValue(actor.Id, out visual) || owner._playhead < placement.Start || owner._playhead > placement.End) {
                    return;
                }
                Func<KeyValuePair<string, Transform>, bool> match = jointBoneMatch;
                if (match == null) {
                    match = jointBoneMatch = new Func<KeyValuePair<string, Transform>, bool>(IsJointBone);
                }
                // FirstOrDefault yields a default pair with a null Value when no bone maps to the
                // joint, which leads to the notification below.
                Transform end = visual.Actor.BoneMap.FirstOrDefault(match).Value;
                Transform root;
                Transform bend;
                if (end == null || !SPTVFXDemoController.TryPoseLimb(end, out root, out bend)) {
                    SPTVFXDemoController.ShowEditorNotification("No compatible limb chain.", true);
                    return;
                }
                // Base-layer contacts are stored in the clip's animated contact frame at this
                // frame. Overlay contacts are stored relative to the actor's base pose, position,
                // rotation and uniform scale.
                Matrix4x4 space = placement.Layer == 0 ? SPTVFXDemoController.AnimatorContactFrame(visual.Actor, placement.Clip, frame) : Matrix4x4.TRS((Vector3)actor.BasePose.Position, (Quaternion)actor.BasePose.Rotation, Vector3.one * actor.BasePose.Scale);
                // Start is the rounded frame and End first runs to the clip's last frame. The pole
                // is the bend joint pushed 0.3 units further out from the midpoint of root and
                // end, giving the IK solver a bend direction.
                capture.c = new ActorAnimationContact {
                    Joint = joint,
                    Start = Mathf.RoundToInt(frame),
                    End = placement.Clip.Frames,
                    Position = (DemoVector3)space.inverse.MultiplyPoint3x4(end.position),
                    Pole = (DemoVector3)space.inverse.MultiplyPoint3x4(bend.position + (bend.position - (root.position + end.position) * 0.5f).normalized * 0.3f),
                    Rotation = (DemoQuaternion)(Quaternion.Inverse(space.rotation) * end.rotation)
                };
                List<ActorAnimationContact> contacts = placement.Clip.Contacts;
                ActorAnimationContact next;
                if (contacts == null) {
                    next = null;
                } else {
                    // Finds the earliest contact the capture filter accepts, to trim the new
                    // contact so the two do not overlap.
                    next = contacts.Where(new Func<ActorAnimationContact, bool>(capture.IsLaterOnSameJoint)).OrderBy(Lambdas.ContactStartKey ?? (Lambdas.ContactStartKey = new Func<ActorAnimationContact, int>(Lambdas.Instance.ContactStart))).FirstOrDefault();
                }
                if (next != null) {
                    // Example: capturing at frame 12.4 with the next contact at 30 gives Start 12
                    // and End 29.
                    capture.c.End = next.Start - 1;
                }
                // The covered contact is replaced inside the edit, so the whole capture is one
                // labelled change.
                edit("Capture timeline IK", new Action(capture.ReplaceCoveredContact));
            }
            internal bool IsJointBone(KeyValuePair<string, Transform> p) {
                // Bone names are normalized with BoneId before comparing with the joint id.
                return ActorAnimationData.BoneId(p.Key) == joint;
            }
            internal void RemoveContact() {
                edit("Remove timeline IK", removeContactFromClip ?? (removeContactFromClip = new Action(RemoveContactFromClip)));
            }
            internal void RemoveContactFromClip() {
                // Removes the contact currently held in the contact field from the placement's
                // clip.
                placement.Clip.Contacts.Remove(contact);
            }
        }
    }
}
