/*
 * Keeps the hierarchy behind a scene outliner: folders nested through Parent ids, groups that each
 * sit in one folder, and per-key member records. Rows are addressed by keys that are a plain
 * member key, "folder:" plus a folder id, "group:" plus a group id, or the special "camera" key,
 * which is never locked or dragged. Unit treats a member of an existing group as that group's
 * unit, so moves, drags and locks act on the whole group, and the group's folder overrides the
 * member's own. Locks are inherited down the folder chain. Drag and drop passes through DragUnits
 * and CanDrop before Drop changes folders and the flat Order list. Every walk up a Parent chain
 * keeps a seen set, so a cyclic chain ends instead of looping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    internal sealed class SceneOrganization
    {
        public List<SceneFolder> Folders = new List<SceneFolder>();
        public List<SceneGroup> Groups = new List<SceneGroup>();
        /// <summary>
        /// Keyed by row key with ordinal comparison. Entries appear lazily through Member, so a key
        /// with no entry has no folder, group, lock or name.
        /// </summary>
        public Dictionary<string, SceneMember> Members = new Dictionary<string, SceneMember>(StringComparer.Ordinal);
        /// <summary>
        /// Flat display order of row keys. Drop rewrites it and Normalize removes empty and
        /// repeated keys. Nothing checks it against existing members or folders.
        /// </summary>
        public List<string> Order = new List<string>();

        /// <summary>
        /// Walks from id up through Parent links and returns true at the first locked folder. A
        /// missing folder, an empty id or a revisited id ends the walk with false, so a folder
        /// counts as locked when it or any ancestor is locked.
        /// </summary>
        public bool FolderLocked(string id)
        {
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(id) && seen.Add(id))
            {
                var folder = Folders.FirstOrDefault(f => f.Id == id);
                if (folder == null) return false;
                if (folder.Locked) return true;
                id = folder.Parent;
            }
            return false;
        }

        public bool IsLocked(string key)
        {
            if (string.IsNullOrEmpty(key) || key == "camera") return false;
            if (key.StartsWith("folder:", StringComparison.Ordinal))
                return FolderLocked(key.Substring(7));
            // A group key names its group directly. A member key yields the member's Group id, or
            // null when the key has no member entry.
            var groupId = key.StartsWith("group:", StringComparison.Ordinal) ? key.Substring(6) : Members.TryGetValue(key, out var member) ? member.Group : null;
            var group = Groups.FirstOrDefault(g => g.Id == groupId);
            // Grouped rows lock as one: the group is locked if the group itself, its folder chain
            // or any single member is locked. SetLocked therefore clears member locks when it
            // unlocks a group.
            if (group != null)
                return group.Locked || FolderLocked(group.Folder) || Members.Values.Any(m => m.Group == group.Id && m.Locked);
            // Covers ungrouped members and group keys whose group no longer exists. These are
            // locked only through their own flag or their folder chain, and unknown keys are
            // unlocked.
            return Members.TryGetValue(key, out var item) && (item.Locked || FolderLocked(item.Folder));
        }

        /// <summary>
        /// Repeated keys are applied once. The camera key is skipped, and folder or group keys with
        /// no matching record are ignored.
        /// </summary>
        public void SetLocked(IEnumerable<string> keys, bool locked)
        {
            foreach (var key in keys.Distinct())
            {
                if (key == "camera") continue;
                if (key.StartsWith("folder:", StringComparison.Ordinal))
                {
                    var folder = Folders.FirstOrDefault(f => f.Id == key.Substring(7));
                    if (folder != null) folder.Locked = locked;
                    continue;
                }
                if (key.StartsWith("group:", StringComparison.Ordinal))
                {
                    var group = Groups.FirstOrDefault(g => g.Id == key.Substring(6));
                    if (group != null)
                    {
                        group.Locked = locked;
                        // Unlocking a group also clears each member's own flag, because IsLocked
                        // would otherwise still report the group locked through any locked member.
                        // Locking leaves member flags alone.
                        if (!locked) foreach (var member in Members.Values.Where(m => m.Group == group.Id)) member.Locked = false;
                    }
                    continue;
                }
                // Plain keys go through Member, which creates an entry for a key seen for the
                // first time so the flag can be stored.
                Member(key).Locked = locked;
            }
        }

        /// <summary>
        /// Returns the keys whose own lock flag makes the given rows locked. For grouped rows these
        /// are the group key and its locked members, and otherwise the member itself. Each locked
        /// folder up the chain is added as "folder:" plus its id, and repeats collapse in the set.
        /// </summary>
        public string[] LockSources(IEnumerable<string> keys)
        {
            var sources = new HashSet<string>();
            foreach (var key in keys)
            {
                string folder;
                if (key.StartsWith("folder:", StringComparison.Ordinal))
                {
                    folder = key.Substring(7);
                }
                else
                {
                    // Unit turns a grouped member into its group key, so a member row reports the
                    // same sources as its group row.
                    var unit = Unit(key);
                    var group = unit.StartsWith("group:", StringComparison.Ordinal) ? Groups.FirstOrDefault(g => g.Id == unit.Substring(6)) : null;
                    if (group != null)
                    {
                        if (group.Locked) sources.Add(unit);
                        foreach (var member in Members.Where(p => p.Value.Group == group.Id && p.Value.Locked)) sources.Add(member.Key);
                        folder = group.Folder;
                    }
                    else
                    {
                        if (Members.TryGetValue(key, out var member) && member.Locked) sources.Add(key);
                        folder = FolderOf(key);
                    }
                }
                var folders = new HashSet<string>();
                // Each key walks its containing folder chain with its own seen set, stopping at a
                // missing folder or a repeat.
                while (!string.IsNullOrEmpty(folder) && folders.Add(folder))
                {
                    var item = Folders.FirstOrDefault(f => f.Id == folder);
                    if (item == null) break;
                    if (item.Locked) sources.Add("folder:" + folder);
                    folder = item.Parent;
                }
            }
            return sources.ToArray();
        }

        /// <summary>
        /// Example: member "m" with Group "g", where group g exists, gives "group:g". If g has been
        /// removed, or the key is a folder key, a group key or unknown, the key comes back
        /// unchanged.
        /// </summary>
        public string Unit(string key)
        {
            return Members.TryGetValue(key, out var member) && Groups.Any(g => g.Id == member.Group) ? "group:" + member.Group : key;
        }

        /// <summary>
        /// Returns the folder that contains a unit: a folder's parent, a group's folder, or
        /// FolderOf for a member. Null means top level or unknown.
        /// </summary>
        public string UnitFolder(string key)
        {
            if (key.StartsWith("folder:", StringComparison.Ordinal)) return Folders.FirstOrDefault(f => f.Id == key.Substring(7))?.Parent;
            if (key.StartsWith("group:", StringComparison.Ordinal)) return Groups.FirstOrDefault(g => g.Id == key.Substring(6))?.Folder;
            return FolderOf(key);
        }

        public string[] DragUnits(IEnumerable<string> keys)
        {
            // Rows are mapped to units first, so dragging two members of one group yields a single
            // "group:" entry.
            var units = keys.Where(k => !string.IsNullOrEmpty(k) && k != "camera").Select(Unit).Distinct().ToArray();
            // Moving a folder carries its descendants; a dragged descendant/group/item row is
            // therefore represented by the outermost dragged folder.
            return units.Where(key => !units.Any(parent => parent != key && parent.StartsWith("folder:", StringComparison.Ordinal) && IsFolderAncestor(parent.Substring(7), UnitFolder(key)))).ToArray();
        }

        /// <summary>
        /// True when folder equals ancestor or has it anywhere in its Parent chain. Because the
        /// equal case counts, DragUnits also drops a row that sits directly in a dragged folder.
        /// </summary>
        private bool IsFolderAncestor(string ancestor, string folder)
        {
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(folder) && seen.Add(folder))
            {
                if (folder == ancestor) return true;
                folder = Folders.FirstOrDefault(f => f.Id == folder)?.Parent;
            }
            return false;
        }

        /// <summary>
        /// Placement 0 drops into target, which must then be a folder. Any other placement puts the
        /// units beside target in target's own folder, and a null target means the top level.
        /// </summary>
        public bool CanDrop(IEnumerable<string> keys, string target, int placement)
        {
            var dragged = DragUnits(keys);
            if (dragged.Length == 0 || target == "camera") return false;
            // The target is compared as a unit, so dropping onto a member of a group that is
            // itself being dragged is refused.
            if (target != null) target = Unit(target);
            if (target != null && dragged.Contains(target)) return false;
            string folder = target == null ? null :
                placement == 0 ? target.StartsWith("folder:", StringComparison.Ordinal) ? target.Substring(7) : "!invalid" : UnitFolder(target);
            if (folder != null && !Folders.Any(f => f.Id == folder)) return false;
            // Dragged folders must still exist and may not land in themselves or in one of their
            // descendants, which would make a Parent cycle. Members and groups only need the
            // destination folder to exist.
            return dragged.All(key => !key.StartsWith("folder:", StringComparison.Ordinal) || (Folders.Any(f => f.Id == key.Substring(7)) && !IsFolderAncestor(key.Substring(7), folder)));
        }

        /// <summary>
        /// Get-or-create: an unknown key gets a blank member record added to Members. This lets
        /// SetLocked, Move and CreateGroup store state for any row key.
        /// </summary>
        public SceneMember Member(string key)
        {
            if (!Members.TryGetValue(key, out var member)) Members[key] = member = new SceneMember();
            return member;
        }

        public string Label(string key, string fallback) => Members.TryGetValue(key, out var member) && !string.IsNullOrWhiteSpace(member.Name) ? member.Name : fallback;
        /// <summary>
        /// A member in an existing group reports the group's folder, which overrides its own Folder
        /// field. Keys without an entry return null.
        /// </summary>
        public string FolderOf(string key)
        {
            if (!Members.TryGetValue(key, out var member)) return null;
            var group = Groups.FirstOrDefault(g => g.Id == member.Group);
            return group?.Folder ?? member.Folder;
        }

        /// <summary>
        /// Always appends a number, even when stem alone is free, and compares names
        /// case-insensitively. Example: with "Group (1)" and "group (2)" taken, the result is
        /// "Group (3)".
        /// </summary>
        public string NewName(string stem, IEnumerable<string> names)
        {
            var taken = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            int number = 1;
            for (; taken.Contains(stem + " (" + number + ")"); number++) { }
            return stem + " (" + number + ")";
        }

        /// <summary>
        /// Removes control characters, trims, and caps the result at 120 characters. A null, empty
        /// or all-whitespace value yields fallback, which is itself not cleaned.
        /// </summary>
        public static string CleanName(string value, string fallback)
        {
            var clean = new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            return clean.Length == 0 ? fallback : clean.Substring(0, Math.Min(120, clean.Length));
        }

        public string CreateFolder(string name, string parent, IEnumerable<string> keys)
        {
            // The id is a new GUID in 32-hex-digit form. The parent id is stored without checking
            // that it exists.
            var folder = new SceneFolder { Id = Guid.NewGuid().ToString("N"), Name = CleanName(name, NewName("Folder", Folders.Select(f => f.Name))), Parent = parent };
            Folders.Add(folder);
            // Move runs after the folder is added, because Move ignores a target folder that is
            // not in Folders.
            Move(keys, folder.Id);
            return folder.Id;
        }

        /// <summary>
        /// Adds every member that shares a group with any given member key. Folder and group keys
        /// are kept but not expanded, and keys with no entry or no group pass through alone.
        /// </summary>
        public IEnumerable<string> ExpandGroups(IEnumerable<string> keys)
        {
            var expanded = new HashSet<string>(keys, StringComparer.Ordinal);
            var groups = new HashSet<string>(expanded.Where(Members.ContainsKey).Select(k => Members[k].Group).Where(g => !string.IsNullOrEmpty(g)));
            foreach (var member in Members) if (groups.Contains(member.Value.Group)) expanded.Add(member.Key);
            return expanded;
        }

        public string CreateGroup(string name, IEnumerable<string> keys)
        {
            var members = ExpandGroups(keys).ToArray();
            // A group needs at least two rows after expansion; otherwise nothing changes and null
            // is returned.
            if (members.Length < 2) return null;
            // The new group lives in the folder of the first key in the expanded set.
            var folder = FolderOf(members[0]);
            // The default name is computed before Ungroup removes the old groups, so their names
            // still count as taken.
            var defaultName = NewName("Group", Groups.Select(g => g.Name));
            // Members leave their previous groups first. Those whole groups are deleted, and their
            // members, pulled in by ExpandGroups, join the new one.
            Ungroup(members);
            var group = new SceneGroup { Id = Guid.NewGuid().ToString("N"), Name = CleanName(name, defaultName), Folder = folder };
            Groups.Add(group);
            // Member creates entries for keys not yet known, and each member's own Folder is set
            // to match the group's.
            foreach (var key in members) { var m = Member(key); m.Group = group.Id; m.Folder = folder; }
            return group.Id;
        }

        public void Move(IEnumerable<string> keys, string folder)
        {
            // A null or empty folder means the top level. An unknown folder id makes the call do
            // nothing.
            if (!string.IsNullOrEmpty(folder) && !Folders.Any(f => f.Id == folder)) return;
            foreach (var key in ExpandGroups(keys))
            {
                var member = Member(key);
                member.Folder = folder;
                var group = Groups.FirstOrDefault(g => g.Id == member.Group);
                // The group record moves too, because FolderOf prefers the group's folder over the
                // member's.
                if (group != null) group.Folder = folder;
            }
        }

        public void Ungroup(IEnumerable<string> keys)
        {
            var keyArray = ExpandGroups(keys).ToArray();
            var ids = new HashSet<string>(keyArray.Where(Members.ContainsKey).Select(k => Members[k].Group));
            foreach (var key in keyArray)
                if (Members.TryGetValue(key, out var member)) { member.Folder = FolderOf(key); member.Group = null; }
            Groups.RemoveAll(g => ids.Contains(g.Id));
        }

        /// <summary>
        /// Re-parents a folder only if the walk up from the new parent never reaches the folder
        /// itself, never repeats and never hits a missing folder. A null or empty parent is the top
        /// level and is always allowed. Example: moving A under its child B walks from B to A and
        /// fails.
        /// </summary>
        public bool MoveFolder(string id, string parent)
        {
            var folder = Folders.FirstOrDefault(f => f.Id == id);
            if (folder == null) return false;
            string cursor = parent;
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(cursor))
            {
                if (cursor == id || !seen.Add(cursor)) return false;
                var next = Folders.FirstOrDefault(f => f.Id == cursor);
                if (next == null) return false;
                cursor = next.Parent;
            }
            folder.Parent = parent;
            return true;
        }

        public void RemoveFolder(string id)
        {
            var folder = Folders.FirstOrDefault(f => f.Id == id);
            if (folder == null) return;
            // Children, groups and members of the removed folder move up to its parent instead of
            // being deleted.
            foreach (var child in Folders.Where(f => f.Parent == id)) child.Parent = folder.Parent;
            foreach (var group in Groups.Where(g => g.Folder == id)) group.Folder = folder.Parent;
            foreach (var member in Members.Values.Where(m => m.Folder == id)) member.Folder = folder.Parent;
            Folders.Remove(folder);
        }

        /// <summary>
        /// True when the key's folder, taken through FolderOf, is folder or lies anywhere beneath
        /// it.
        /// </summary>
        public bool InFolder(string key, string folder)
        {
            string cursor = FolderOf(key);
            var seen = new HashSet<string>();
            while (!string.IsNullOrEmpty(cursor) && seen.Add(cursor))
            {
                if (cursor == folder) return true;
                cursor = Folders.FirstOrDefault(f => f.Id == cursor)?.Parent;
            }
            return false;
        }

        /// <summary>
        /// Repairs loaded data. Null collections become empty, entries with empty ids are dropped,
        /// repeated ids keep only their first entry, and names are cleaned.
        /// </summary>
        public void Normalize()
        {
            Order = (Order ?? new List<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            Folders = (Folders ?? new List<SceneFolder>()).Where(f => f != null && !string.IsNullOrEmpty(f.Id)).GroupBy(f => f.Id).Select(g => g.First()).ToList();
            Groups = (Groups ?? new List<SceneGroup>()).Where(g => g != null && !string.IsNullOrEmpty(g.Id)).GroupBy(g => g.Id).Select(g => g.First()).ToList();
            Members = (Members ?? new Dictionary<string, SceneMember>()).Where(p => !string.IsNullOrEmpty(p.Key) && p.Value != null).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Folders are repaired before groups and members because those checks look up Folders.
            // MoveFolder re-applies each folder's own parent, and the parent is cleared to the top
            // level when it is missing or lies on a cycle.
            foreach (var folder in Folders) { folder.Name = CleanName(folder.Name, "Folder"); if (!MoveFolder(folder.Id, folder.Parent)) folder.Parent = null; }
            foreach (var group in Groups) { group.Name = CleanName(group.Name, "Group"); if (!Folders.Any(f => f.Id == group.Folder)) group.Folder = null; }
            foreach (var member in Members.Values)
            {
                if (!Folders.Any(f => f.Id == member.Folder)) member.Folder = null;
                // Groups are already repaired here, so references to dropped groups or folders
                // become null.
                if (!Groups.Any(g => g.Id == member.Group)) member.Group = null;
            }
        }

        public void RenameFolder(string id, string name)
        {
            var folder = Folders.FirstOrDefault(f => f.Id == id);
            if (folder != null) folder.Name = CleanName(name, folder.Name);
        }

        public void RenameGroup(string id, string name)
        {
            var group = Groups.FirstOrDefault(g => g.Id == id);
            if (group != null) group.Name = CleanName(name, group.Name);
        }

        /// <summary>
        /// Completes a drag: the dragged units move into the target folder (placement 0) or into
        /// the target's own folder (placement -1 before it, 1 after it), and Order becomes the given
        /// full row order with the dragged rows taken out and put back at the drop point. False,
        /// with nothing changed, when CanDrop refuses the drop.
        /// </summary>
        public bool Drop(IEnumerable<string> keys, string target, int placement, IEnumerable<string> order)
        {
            var keyList = keys.ToArray();
            if (!CanDrop(keyList, target, placement)) return false;
            var dragged = DragUnits(keyList);
            string unitTarget = target == null ? null : Unit(target);
            // CanDrop has already required a folder target for placement 0, so Substring(7) strips
            // the "folder:" prefix.
            string folder = unitTarget == null ? null
                : placement == 0 ? unitTarget.Substring(7) : UnitFolder(unitTarget);
            foreach (var unit in dragged)
            {
                // Folders move through MoveFolder, groups by setting the group's folder and every
                // member's folder, and plain members through Move.
                if (unit.StartsWith("folder:", StringComparison.Ordinal)) MoveFolder(unit.Substring(7), folder);
                else if (unit.StartsWith("group:", StringComparison.Ordinal))
                {
                    var group = Groups.FirstOrDefault(g => g.Id == unit.Substring(6));
                    if (group == null) continue;
                    group.Folder = folder;
                    foreach (var member in Members.Values.Where(m => m.Group == group.Id)) member.Folder = folder;
                }
                else Move(new[] { unit }, folder);
            }
            // Every row key of the dragged units, in their current display order, is re-inserted
            // as one block.
            var rows = (order ?? Order).Where(k => !string.IsNullOrEmpty(k)).Distinct().ToList();
            // Keys in Order that are missing from the supplied order are appended, so no row is
            // lost.
            foreach (var key in Order) if (!rows.Contains(key)) rows.Add(key);
            // The moving rows are the dragged units, the raw dragged keys and all members of their
            // groups, so a group header and its members travel together. Children of a dragged
            // folder that were not themselves dragged keep their place in Order.
            var moving = new HashSet<string>(dragged.Concat(keyList).Concat(ExpandGroups(keyList)), StringComparer.Ordinal);
            var block = rows.Where(moving.Contains).ToList();
            // Moving keys that are absent from rows are appended to the end of the block.
            foreach (var key in moving) if (!block.Contains(key)) block.Add(key);
            rows.RemoveAll(moving.Contains);
            // The position is found with the raw target key after the moving rows are removed.
            // Example: rows a,b,c,d with b dropped on d at placement -1 give a,c,b,d, and
            // placement 1 gives a,c,d,b. Placement 0 also inserts right after the target row, and
            // a target missing from rows puts the block at the end.
            int at = target == null ? rows.Count : rows.IndexOf(target);
            if (at < 0) at = rows.Count;
            else if (placement >= 0 && target != null) at++;
            rows.InsertRange(Math.Min(at, rows.Count), block);
            Order = rows;
            return true;
        }

        /// <summary>Range selection over currently visible rows.</summary>
        public static HashSet<string> SelectRange(IList<string> visible, string anchor, string clicked, IEnumerable<string> prior, bool add)
        {
            var result = new HashSet<string>(add ? prior : Array.Empty<string>(), StringComparer.Ordinal);
            int a = -1, c = -1;
            // One pass finds the last matching index of both anchor and clicked. An empty anchor
            // is never matched.
            for (int i = 0; i < visible.Count; i++) { if (!string.IsNullOrEmpty(anchor) && string.Equals(visible[i], anchor, StringComparison.Ordinal)) a = i; if (string.Equals(visible[i], clicked, StringComparison.Ordinal)) c = i; }
            // A click outside the visible rows returns the prior selection when adding, and an
            // empty set otherwise.
            if (c < 0) return result;
            // Without a visible anchor the range is just the clicked row. Example: with visible
            // rows a,b,c,d, anchor d and clicked b, the range selects b, c and d.
            if (a < 0) a = c;
            for (int i = Math.Min(a, c); i <= Math.Max(a, c); i++) if (!string.IsNullOrEmpty(visible[i])) result.Add(visible[i]);
            return result;
        }
    }
}
