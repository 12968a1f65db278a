/*
 * Keeps the editor's scene state: runtime objects and lights, the current selection, the
 * clipboard, undo and redo stacks, and renderer, light and collider overrides. It also ties the
 * document's scene organization (folders, groups, locks, labels) to live transforms. Scene entries
 * are named by ids of the form "object:" or "light:" plus a key. The static entry points all go
 * through `_instance` and do nothing, or return an empty result, when it is null. Organization
 * edits push undo and increment `SceneRevision`, which makes `SceneTransformLocked` rebuild its
 * cached locked roots. Hiding records each component's prior enabled state in a mask so that
 * release can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        private readonly Dictionary<SPTVFXWorldEditorController.RuntimeObjectState, Bounds> _deletedOccluders = new();

        private readonly Dictionary<string, ImportedModelAsset> _importedModels
            = new();
        private SceneLight[] _embeddedLightCache = Array.Empty<SceneLight>();
        private readonly AuthoredComponentMask<UnityEngine.Collider> _hiddenCollisions = new();
        private readonly Dictionary<Transform, RuntimeObjectState> _hiddenCollisionRoots = new();
        private readonly List<RuntimeObjectState> _deletedCollisionStates = new();

        /// <summary>
        /// Keyed by target key with ordinal comparison, so keys must match exactly, including case.
        /// </summary>
        private readonly Dictionary<string, RuntimeObjectState> _runtimeObjects =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the renderers that `ApplyVisualHidden` disabled; `ReleaseVisualOverrides` removes
        /// each renderer it releases from its mask.
        /// </summary>
        private readonly HashSet<Renderer> _visibilityHiddenRenderers = new();
        private readonly Dictionary<string, GameObject> _runtimeLights =
            new(StringComparer.Ordinal);
        private readonly Dictionary<string, LightHelperVisual> _lightHelpers =
            new(StringComparer.Ordinal);
        private readonly List<string> _staleLightHelperIds = new();

        /// <summary>
        /// Selection order is kept here; `SceneSelection` reports ids in this order. The two maps
        /// below say whether each transform was selected as a light or as an object.
        /// </summary>
        private readonly List<Transform> _selectedTransforms = new();
        private readonly Dictionary<Transform, string> _selectedObjectKeys = new();
        private readonly Dictionary<Transform, string> _selectedLightIds = new();
        private readonly List<ClipboardEntry> _clipboard = new();
        private readonly List<ObjectTemplate> _objectTemplateCache = new();
        private readonly List<EditorHistoryState> _undoHistory = new();
        private readonly List<EditorHistoryState> _redoHistory = new();
        private SPTVFXWorldEditDocument _document = new();
        private string _boundProjectDirectory = string.Empty;
        private string _selectedObjectKey = string.Empty;
        private string _selectedLightId = string.Empty;
        private string _lastStatus = "World editor is waiting for an isolated project replay.";
        private bool _localSpace = true;
        private readonly Dictionary<Transform, Vector3> _dragStartPositions = new();
        private readonly Dictionary<Transform, Quaternion> _dragStartRotations = new();
        private readonly Dictionary<Transform, Vector3> _dragStartScales = new();
        private readonly Dictionary<SPTVFXWorldGizmoAxis, LineRenderer> _gizmoLines = new();
        private readonly Dictionary<SPTVFXWorldGizmoAxis, LineRenderer> _gizmoRings = new();
        private readonly Dictionary<SPTVFXWorldGizmoAxis, GameObject> _gizmoHandles = new();
        private readonly List<GameObject> _motionKeyHandles = new();
        private readonly List<LineRenderer> _lightRangeLines = new();
        private string _liveParameterEditAction = string.Empty;
        /// <summary>
        /// Incremented by every successful `EditSceneStructure`; any cache that depends on
        /// organization state compares against it.
        /// </summary>
        internal static int SceneRevision { get; private set; }

        /// <summary>
        /// Null when no editor instance exists.
        /// </summary>
        internal static SceneOrganization SceneStructure => _instance?._document.Organization;
        /// <summary>
        /// False when there is no instance or no organization, because `null == true` is false.
        /// </summary>
        internal static bool SceneEntryLocked(string id) => SceneStructure?.IsLocked(id) == true;
        /// <summary>
        /// Starts at -1 so that it differs from the initial revision of 0, which forces the first
        /// lock check to build the cache.
        /// </summary>
        private int _sceneLockRevision = -1;
        private readonly HashSet<Transform> _sceneLockedRoots = new();
        /// <summary>
        /// The masks record each component's enabled state before hiding, so a release can put back
        /// exactly what was there.
        /// </summary>
        private readonly AuthoredComponentMask<UnityEngine.Renderer> _hiddenRenderers = new();
        private readonly AuthoredComponentMask<UnityEngine.Light> _hiddenLights = new();

        /// <summary>
        /// The cache of locked roots is rebuilt only when the organization object was replaced or
        /// the revision moved. The target is then locked if it or any ancestor is a locked root, so
        /// the children of a locked object are locked too.
        /// </summary>
        private bool SceneTransformLocked(Transform target)
        {
            SceneOrganization organization = _document.Organization;
            if(!ReferenceEquals(_sceneLockOrganization, organization) || _sceneLockRevision != SceneRevision)
            {
                _sceneLockOrganization = organization;
                _sceneLockRevision = SceneRevision;
                _sceneLockedRoots.Clear();
                foreach(SPTVFXWorldObjectEdit edit in _document.Objects
                    .Where(o => o != null && organization.IsLocked(SceneObjectId(o.TargetKey, false))))
                {
                    // Prefers the live runtime transform, and falls back to resolving the edit's
                    // stored key or path.
                    Transform root = _runtimeObjects.TryGetValue(edit.TargetKey, out RuntimeObjectState state) ? state?.Transform : null;
                    if(root == null) root = ResolveTarget(edit);
                    if(root != null) _sceneLockedRoots.Add(root);
                }
                foreach(var light in _runtimeLights)
                    if(light.Value != null && organization.IsLocked(SceneObjectId(light.Key, true)))
                        _sceneLockedRoots.Add(light.Value.transform);
            }
            for(Transform cursor = target; cursor != null; cursor = cursor.parent)
                if(_sceneLockedRoots.Contains(cursor)) return true;
            return false;
        }

        /// <summary>
        /// For example, key "Main|0/2" gives "object:Main|0/2", or "light:Main|0/2" when light is
        /// true. `SetSceneSelection` strips these prefixes by their lengths, 6 and 7.
        /// </summary>
        internal static string SceneObjectId(string key, bool light = false)
            => (light ? "light:" : "object:") + key;
        /// <summary>
        /// Transforms found in neither map are dropped; the light map is checked first, so a
        /// transform in both is reported as a light.
        /// </summary>
        internal static string[] SceneSelection => _instance == null ? Array.Empty<string>() : _instance._selectedTransforms
            .Where(t => t != null)
            .Select(t => _instance._selectedLightIds.TryGetValue(t, out string lightId) ? SceneObjectId(lightId, true) :
                _instance._selectedObjectKeys.TryGetValue(t, out string key) ? SceneObjectId(key, false) : null)
            .Where(k => k != null)
            .ToArray();
        /// <summary>
        /// Starts from the project-created entries and adds the document's non-clone object edits.
        /// It then adds selected objects not already listed by key among non-light entries, and
        /// finally relabels every entry through the organization's `Label`.
        /// </summary>
        internal static List<ProjectCreatedEntry> GetSceneEntries()
        {
            SPTVFXWorldEditorController world = _instance;
            var entries = GetProjectCreatedEntries();
            if(world == null) return entries;
            foreach(SPTVFXWorldObjectEdit edit in world._document.Objects.Where(e => e != null && !e.IsClone))
                entries.Add(new ProjectCreatedEntry { Key = edit.TargetKey, Name = edit.TargetName, Hidden = edit.Hidden, Deleted = edit.Deleted });
            foreach(Transform transform in world._selectedTransforms.Where(t => t != null && !world._selectedLightIds.ContainsKey(t)))
                if(world._selectedObjectKeys.TryGetValue(transform, out string key) && entries.All(e => e.IsLight || e.Key != key))
                    entries.Add(new ProjectCreatedEntry { Key = key, Name = transform.name });
            foreach(ProjectCreatedEntry entry in entries)
                entry.Name = SceneStructure.Label(SceneObjectId(entry.Key, entry.IsLight), entry.Name);
            return entries;
        }
        /// <summary>
        /// Selected objects get an object edit before the callback runs, so the organization can
        /// refer to them. After `Normalize` the revision is bumped, which invalidates the lock
        /// cache.
        /// </summary>
        internal static bool EditSceneStructure(string action, Action<SceneOrganization> edit)
        {
            SPTVFXWorldEditorController world = _instance;
            if(world == null || !world.IsAvailable) return false;
            world.PushUndoState(action);
            foreach(Transform transform in world.SelectedMapObjects().ToArray())
                if(world._selectedObjectKeys.TryGetValue(transform, out string key)) world.GetOrCreateObjectEdit(transform, key);
            edit(world._document.Organization);
            world._document.Organization.Normalize();
            world.MarkDirty(action);
            SceneRevision++;
            // Re-applying the current selection drops any entries the edit just locked, because
            // `SetSceneSelection` filters locked ids out.
            if(SceneSelection.Any(SceneEntryLocked)) SetSceneSelection(SceneSelection);
            SPTVFXDemoController.RefreshSceneOrganization();
            return true;
        }

        /// <summary>
        /// With `expandGroups` true, any grouped id pulls in its whole group before locked ids are
        /// removed.
        /// </summary>
        internal static void SetSceneSelection(IEnumerable<string> keys, bool expandGroups = true)
        {
            SPTVFXWorldEditorController world = _instance;
            if(world == null || !world.IsAvailable) return;
            IEnumerable<string> ids = expandGroups ? ExpandSceneSelection(keys) : keys;
            // Locked entries must not become selectable.
            string[] allowed = ids.Where(id => !SceneEntryLocked(id)).ToArray();
            // The key-to-transform snapshot is taken before the selection is cleared, so selected
            // objects that only resolve through the selection maps can be selected again.
            var selected = world._selectedObjectKeys.ToDictionary(p => p.Value, p => p.Key);
            world.ClearSelectionInternal(null);
            foreach(string id in allowed)
            {
                bool light = id.StartsWith("light:", StringComparison.Ordinal);
                // Ids without a recognized prefix are ignored.
                if(!light && !id.StartsWith("object:", StringComparison.Ordinal)) continue;
                string key = id.Substring(light ? 6 : 7);
                // Lights come only from the runtime lights. Objects try the runtime state, then
                // the earlier selection snapshot, then resolving the first document edit with that
                // key.
                Transform target = light
                    ? (world._runtimeLights.TryGetValue(key, out GameObject lightObject) && lightObject != null ? lightObject.transform : null)
                    : (world._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) && state?.Transform != null ? state.Transform
                        : selected.TryGetValue(key, out Transform clone) ? clone
                        : world._document.Objects.FirstOrDefault(e => e.TargetKey == key) is SPTVFXWorldObjectEdit edit ? world.ResolveTarget(edit) : null);
                // Ids that resolve to nothing, such as unloaded scenes, are skipped silently.
                if(target == null) continue;
                world._selectedTransforms.Add(target);
                if(light) world._selectedLightIds[target] = key; else world._selectedObjectKeys[target] = key;
            }
            // The primary selection and gizmos are synced after the loop, so they reflect the
            // final set rather than each addition.
            world.SyncPrimarySelection();
            world.EnsureGizmoVisuals();
            SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
        }

        /// <summary>
        /// Resolution order: a clone's runtime transform, then the name-based stable path, then the
        /// index path encoded in the target key.
        /// </summary>
        private Transform ResolveTarget(SPTVFXWorldObjectEdit edit)
        {
            if(edit == null || string.IsNullOrEmpty(edit.TargetKey)) return null;
            if(edit.IsClone && _runtimeObjects.TryGetValue(edit.TargetKey, out RuntimeObjectState clone))
                return clone.Transform;
            // The stable path wins only if the name still matches, or if no name is recorded.
            Transform clonePath = ResolveStableTargetPath(edit.TargetPath);
            if(clonePath != null && (string.IsNullOrEmpty(edit.TargetName) ||
                string.Equals(clonePath.name, edit.TargetName, StringComparison.Ordinal))) return clonePath;
            // The key form is "SceneName|i/j/k". For example, "Main|0/2" means root 0 of the scene
            // "Main", then its child at index 2.
            int separator = edit.TargetKey.IndexOf('|');
            if(separator <= 0) return null;
            Scene scene = SceneManager.GetSceneByName(edit.TargetKey.Substring(0, separator));
            if(!scene.IsValid() || !scene.isLoaded) return null;
            int[] path;
            // A non-numeric segment makes `int.Parse` throw, and the method returns null instead
            // of propagating the exception.
            try { path = edit.TargetKey.Substring(separator + 1).Split('/').Select(int.Parse).ToArray(); }
            catch { return null; }
            if(path.Length == 0) return null;
            GameObject[] roots = scene.GetRootGameObjects();
            // Each index is bounds-checked against the root count or the child count, so a changed
            // hierarchy yields null rather than an exception.
            if(path[0] < 0 || path[0] >= roots.Length) return null;
            Transform transform = roots[path[0]].transform;
            for(int i = 1; i < path.Length; i++)
            {
                if(path[i] < 0 || path[i] >= transform.childCount) return null;
                transform = transform.GetChild(path[i]);
            }
            // The final name check rejects a transform that merely sits at the same indices after
            // the hierarchy was reordered.
            return string.IsNullOrEmpty(edit.TargetName) ||
                string.Equals(transform.name, edit.TargetName, StringComparison.Ordinal)
                ? transform : null;
        }

        // Each path segment holds a Base64-encoded name and its ordinal among same-named siblings.
        private static Transform ResolveStableTargetPath(string path,
            Scene? sourceScene = null)
        {
            // The path needs a scene name before '|'; a leading '|' or no '|' at all fails.
            if(string.IsNullOrEmpty(path)) return null;
            int separator = path.IndexOf('|');
            if(separator <= 0) return null;
            // `sourceScene` overrides the lookup by name, but the prefix before '|' must still be
            // present.
            Scene scene = sourceScene ?? SceneManager.GetSceneByName(path.Substring(0, separator));
            if(!scene.IsValid() || !scene.isLoaded) return null;
            string[] segments = path.Substring(separator + 1).Split('/');
            Transform current = null;
            for(int i = 0; i < segments.Length; i++)
            {
                // The last ':' splits each segment, because the Base64 alphabet has no colon.
                int nameEnd = segments[i].LastIndexOf(':');
                if(nameEnd <= 0) return null;
                string name;
                int expected;
                try
                {
                    name = Encoding.UTF8.GetString(Convert.FromBase64String(
                        segments[i].Substring(0, nameEnd)));
                    expected = int.Parse(segments[i].Substring(nameEnd + 1));
                }
                catch { return null; }
                // `ordinal` counts only siblings whose names match, because `&&` skips the
                // increment otherwise. With expected 1, the second child named "Lamp" is chosen.
                int ordinal = 0;
                if(i == 0)
                {
                    foreach(GameObject root in scene.GetRootGameObjects())
                        if(string.Equals(root.name, name, StringComparison.Ordinal) &&
                            ordinal++ == expected) { current = root.transform; break; }
                }
                else
                {
                    if(current == null) return null;
                    Transform match = null;
                    for(int c = 0; c < current.childCount; c++)
                    {
                        Transform child = current.GetChild(c);
                        if(string.Equals(child.name, name, StringComparison.Ordinal) &&
                            ordinal++ == expected) { match = child; break; }
                    }
                    current = match;
                }
                // A missing segment anywhere stops the walk with null.
                if(current == null) return null;
            }
            return current;
        }

        // Extends the current selection to whole groups.
        private void ExpandSceneGroupSelection()
        {
            // Re-selects only when expansion changed the count, and passes false so the already
            // expanded ids are not expanded again.
            string[] current = SceneSelection;
            string[] expanded = ExpandSceneSelection(current);
            if(expanded.Length != current.Length) SetSceneSelection(expanded, false);
        }

        internal static string[] ExpandSceneSelection(IEnumerable<string> keys)
        {
            // Materialized once, because the input is filtered twice below.
            string[] input = keys.ToArray();
            SPTVFXWorldEditorController world = _instance;
            if(world == null) return input;
            // Live entries expand only to live members, deleted entries only to deleted members.
            var deleted = new HashSet<string>(world._document.Objects
                .Where(e => e != null && e.Deleted).Select(e => SceneObjectId(e.TargetKey, false)));
            return world._document.Organization.ExpandGroups(input.Where(k => !deleted.Contains(k)))
                .Where(k => !deleted.Contains(k))
                .Concat(world._document.Organization.ExpandGroups(input.Where(deleted.Contains))
                    .Where(deleted.Contains))
                .Distinct().ToArray();
        }

        /// <summary>
        /// Returns false when the key belongs to no group of two or more, leaving single selection
        /// to the caller. Additive clicks toggle: if every member is already selected they are all
        /// removed, otherwise they are all added.
        /// </summary>
        private bool SelectSceneGroupFromViewport(string key, bool additive)
        {
            string[] members = ExpandSceneSelection(new[] { key });
            if(members.Length < 2) return false;
            var keys = new HashSet<string>(SceneSelection);
            bool remove = additive && members.All(keys.Contains);
            if(!additive) keys.Clear();
            foreach(string member in members)
                if(remove) keys.Remove(member); else keys.Add(member);
            SetSceneSelection(keys, false);
            return true;
        }

        /// <summary>
        /// The copy is placed at the primary selection's position; with no primary selection
        /// nothing happens.
        /// </summary>
        internal static void DuplicateSceneSelection()
        {
            if(_instance?._selectedTransform != null)
                _instance.DuplicateSelectedObjects(_instance._selectedTransform.position, true);
        }

        internal static void PasteSceneSelection() =>
            _instance?.PasteClipboard(_instance.GetDefaultPastePosition());
        /// <summary>
        /// False without an instance, because a null count compared with 0 is false.
        /// </summary>
        internal static bool SceneClipboardAvailable => _instance?._clipboard.Count > 0;

        /// <summary>
        /// One undo step covers the whole selection. Lights change their document flags and every
        /// `Light` component beneath them; objects go through their object edit and `ApplyHidden`.
        /// </summary>
        internal static void SetSceneVisibility(bool visible)
        {
            if(_instance == null || !_instance.RequireSelection()) return;
            _instance.PushUndoState(visible ? "Show scene selection" : "Hide scene selection");
            foreach(Transform selected in _instance._selectedTransforms.Where(t => t != null))
            {
                if(_instance._selectedLightIds.TryGetValue(selected, out string lightId))
                {
                    SPTVFXWorldLightEdit light = _instance._document.Lights.FirstOrDefault(l => l.Id == lightId);
                    // Lights with no matching document entry are left untouched.
                    if(light == null) continue;
                    light.Enabled = light.AnimatedVisible = visible;
                    foreach(UnityEngine.Light component in selected.GetComponentsInChildren<UnityEngine.Light>(true))
                        component.enabled = visible;
                }
                else if(_instance._selectedObjectKeys.TryGetValue(selected, out string key))
                {
                    SPTVFXWorldObjectEdit edit = _instance.GetOrCreateObjectEdit(selected, key);
                    // Showing or hiding also clears any deleted flag, so the object becomes a live
                    // entry again.
                    edit.Deleted = false;
                    edit.Hidden = !visible;
                    _instance.ApplyHidden(key, !visible);
                }
            }
            _instance.MarkDirty(visible ? "Selection shown." : "Selection hidden.");
            SPTVFXDemoController.RefreshSceneOrganization();
        }

        // Pasted members of the same source group share one new copy of that group.
        private void CopySceneOrganization(IEnumerable<ClipboardEntry> entries,
            Dictionary<ClipboardEntry, Transform> created)
        {
            SceneOrganization organization = _document.Organization;
            var groups = new Dictionary<string, string>();
            foreach(ClipboardEntry entry in entries)
            {
                // Skips entries that produced no new transform or carried no captured member from
                // `CaptureSceneClipboard`.
                if(!created.TryGetValue(entry, out Transform target) || entry.SceneMember is not SceneMember old) continue;
                // The id is built from the new transform's key, not the original one, so the copy
                // becomes its own member.
                string id = SceneObjectId(entry.Light != null ? _selectedLightIds[target] : GetTrackedObjectKey(target), entry.Light != null);
                SceneMember member = organization.Member(id);
                member.Name = string.IsNullOrEmpty(old.Name) ? null : old.Name + " copy";
                // The folder is kept only if it still exists in the organization; otherwise the
                // copy goes to the top level.
                member.Folder = organization.Folders.Any(f => f.Id == old.Folder) ? old.Folder : null;
                if(entry.SceneGroup is not SceneGroup oldGroup) continue;
                // The first pasted member of a source group creates the new group with a unique
                // name; later members from the same source reuse its id.
                if(!groups.TryGetValue(oldGroup.Id, out string groupId))
                {
                    groupId = Guid.NewGuid().ToString("N");
                    groups[oldGroup.Id] = groupId;
                    organization.Groups.Add(new SceneGroup
                    {
                        Id = groupId,
                        Name = organization.NewName(oldGroup.Name + " copy",
                            organization.Groups.Select(g => g.Name)),
                        Folder = member.Folder
                    });
                }
                member.Group = groupId;
            }
        }

        /// <summary>
        /// Snapshots each copied entry's name, folder and group at copy time, so a paste reproduces
        /// them even if the organization changed in between. Entries with no organization member
        /// get no snapshot.
        /// </summary>
        private void CaptureSceneClipboard(IEnumerable<ClipboardEntry> entries)
        {
            SceneOrganization organization = _document.Organization;
            foreach(ClipboardEntry entry in entries)
            {
                string id = SceneObjectId(entry.OriginalTargetKey, entry.Light != null);
                if(!organization.Members.TryGetValue(id, out SceneMember member)) continue;
                entry.SceneMember = new SceneMember { Name = member.Name,
                    Folder = organization.FolderOf(id), Group = member.Group };
                var group = organization.Groups.FirstOrDefault(x => x.Id == member.Group);
                if(group != null) entry.SceneGroup = new SceneGroup { Id = group.Id,
                    Name = group.Name, Folder = group.Folder };
            }
        }

        /// <summary>
        /// Passes null when no runtime state exists for the key, and lets
        /// `AuthoredObjectVisibility.Visible` combine that with the edit's hidden flag.
        /// </summary>
        private bool AuthoredObjectVisible(string key, SPTVFXWorldObjectEdit edit)
        {
            _runtimeObjects.TryGetValue(key, out RuntimeObjectState state);
            return AuthoredObjectVisibility.Visible(state?.Hidden, edit?.Hidden == true);
        }

        /// <summary>
        /// Records a renderer's native enabled state in the hidden-renderer mask; with no editor
        /// instance it does nothing.
        /// </summary>
        internal static void ObserveNativeRendererVisibility(UnityEngine.Renderer renderer, bool enabled)
        {
            _instance?._hiddenRenderers.ObserveNativeState(renderer, enabled);
        }

        /// <summary>
        /// Unhiding releases and restores the overrides. Hiding first records each component's
        /// current enabled state in its mask and then disables it, so a later release can restore
        /// the prior value.
        /// </summary>
        private void ApplyVisualHidden(SPTVFXWorldEditorController.RuntimeObjectState state, bool hidden)
        {
            if(!hidden)
            {
                ReleaseVisualOverrides(state, true);
                return;
            }
            TrackDeletedOccluder(state, true);
            foreach(UnityEngine.Renderer renderer in state.Renderers)
            {
                if(renderer == null) continue;
                _hiddenRenderers.Hide(state, renderer, renderer.enabled);
                _visibilityHiddenRenderers.Add(renderer);
                if(renderer.enabled) renderer.enabled = false;
            }
            foreach(UnityEngine.Light light in state.Lights)
            {
                if(light == null) continue;
                _hiddenLights.Hide(state, light, light.enabled);
                if(light.enabled) light.enabled = false;
            }
        }

        /// <summary>
        /// With `restore` false, only the bookkeeping is dropped and components keep their current
        /// state.
        /// </summary>
        private void ReleaseVisualOverrides(SPTVFXWorldEditorController.RuntimeObjectState state,
            bool restore)
        {
            TrackDeletedOccluder(state, false);
            foreach(UnityEngine.Renderer renderer in state.Renderers)
            {
                // Renderers that this state never hid are skipped, so overrides owned by other
                // states are not touched.
                if(!_hiddenRenderers.TryRelease(state, renderer, out bool enabled)) continue;
                _visibilityHiddenRenderers.Remove(renderer);
                if(restore && renderer != null)
                {
                    // A native visibility value from replay takes precedence over the state
                    // recorded when hiding.
                    if(SPTVFXReplayVisibility.TryGetNativeVisibility(renderer, out bool native))
                        enabled = native;
                    renderer.enabled = enabled;
                }
            }
            foreach(UnityEngine.Light light in state.Lights)
            {
                // Lights are restored only when the mask held a record for this state and the
                // light still exists.
                if(_hiddenLights.TryRelease(state, light, out bool enabled) && restore
                    && light != null) light.enabled = enabled;
            }
        }
    }
}
