/*
 * Implements the map editor's edit commands: selection scaling, visibility toggling, deleting,
 * copy, paste, duplicate, creating lights, primitives and templates, and building the
 * object-template catalog. The public static methods hand off to the single `_instance`; most
 * return false when there is none. Copy, paste, duplicate, primitive creation and template
 * creation all produce `ClipboardEntry` lists and pass them to `InstantiateClipboardEntries`,
 * which spawns clone edits, adds them to `_document` and selects them. The mutating commands push
 * an undo state before they change anything. The template catalog is filled over several frames by
 * a coroutine, and a generation counter makes a restarted build abandon the earlier one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Multiplies each selected object's local scale by `multiplier` and keeps every axis at
        /// 0.01 or more. For example, scale (1, 0.02, 2) times 0.25 gives (0.25, 0.005, 0.5), and y
        /// is raised to 0.01. A negative multiplier makes every axis 0.01.
        /// </summary>
        public static bool ScaleSelected(float multiplier)
        {
            if (_instance == null || !_instance.RequireObjectSelection())
                return false;
            // The undo state is pushed before any scale is changed, so it describes the selection
            // before the edit.
            _instance.PushUndoState(_instance.DescribeSelectionAction("Scale"));
            foreach (Transform selected in _instance.SelectedMapObjects())
            {
                Vector3 scale = selected.localScale * multiplier;
                // The clamp runs per axis after the multiply, so a single tiny axis cannot
                // collapse to zero while the others stay large.
                scale.x = Mathf.Max(0.01f, scale.x);
                scale.y = Mathf.Max(0.01f, scale.y);
                scale.z = Mathf.Max(0.01f, scale.z);
                selected.localScale = scale;
            }
            // All selected transforms are committed once, after the loop, rather than once per
            // object.
            _instance.CommitSelectedTransforms();
            return true;
        }

        /// <summary>
        /// Flips visibility for every non-null selected transform. Lights are toggled through their
        /// `SPTVFXWorldLightEdit`, and other tracked objects through their object edit. A transform
        /// found in `_selectedLightIds` is handled only as a light.
        /// </summary>
        public static bool ToggleSelectedVisibility()
        {
            if (_instance == null || !_instance.RequireSelection())
                return false;
            _instance.PushUndoState(_instance.DescribeSelectionAction("Toggle Visibility"));
            foreach (Transform selected in _instance._selectedTransforms
                .Where(value => value != null).ToArray())
            {
                if (_instance._selectedLightIds.TryGetValue(selected, out string lightId))
                {
                    SPTVFXWorldLightEdit edit = _instance._document.Lights.FirstOrDefault(value => value.Id == lightId);
                    Light light = selected.GetComponent<Light>();
                    if (edit != null && light != null)
                    {
                        // A light counts as animated only when it has an `AnimatedPosition` and
                        // its world-object animation is active.
                        bool animated = edit.AnimatedPosition.HasValue && SPTVFXDemoController.IsWorldObjectAnimationActive(edit.Id, true);
                        // Attached lights flip their stored state: `AnimatedVisible` while
                        // animated, otherwise `Enabled`. Unattached lights flip the live
                        // `light.enabled`. For example, an attached, animated light with
                        // `AnimatedVisible` false becomes `Enabled` true.
                        edit.Enabled = edit.Attachment != null
                            ? !(animated ? edit.AnimatedVisible : edit.Enabled) : !light.enabled;
                        // `AnimatedVisible` is set to the new `Enabled` value so both flags agree
                        // after the toggle.
                        edit.AnimatedVisible = edit.Enabled;
                        light.enabled = edit.Enabled;
                        // The composite source light, when one exists, is switched together with
                        // the selected light.
                        Light source = GetCompositeSourceLight(selected.gameObject);
                        if (source != null)
                            source.enabled = edit.Enabled;
                    }
                }
                else if (_instance._selectedObjectKeys.TryGetValue(selected, out string targetKey))
                {
                    SPTVFXWorldObjectEdit edit = _instance.GetOrCreateObjectEdit(
                        selected, targetKey);
                    if (edit != null)
                    {
                        // `Hidden` takes the value returned by `AuthoredObjectVisible`, so a
                        // result of true hides the object and false shows it.
                        edit.Hidden = _instance.AuthoredObjectVisible(targetKey, edit);
                        // Clearing `Deleted` means toggling visibility also brings back an object
                        // that was flagged as deleted.
                        edit.Deleted = false;
                        _instance.ApplyHidden(edit.TargetKey, edit.Hidden);
                    }
                }
            }
            // The document is marked dirty and the commit is notified even if no selected item
            // matched a light or an object key.
            _instance.MarkDirty("Selected object visibility toggled.");
            SPTVFXDemoController.NotifyWorldObjectTransformCommitted();
            return true;
        }

        public static bool RestoreSelectedObject()
        {
            return _instance != null && _instance.RestoreSelected();
        }

        public static bool AddPointLight() =>
            _instance != null && _instance.CreateLight(LightType.Point);
        public static bool AddSpotLight() =>
            _instance != null && _instance.CreateLight(LightType.Spot);
        /// <summary>
        /// Fixture lights use the string-kind overload with "PointSpot" instead of a `LightType`.
        /// </summary>
        public static bool AddFixtureLight() =>
            _instance != null && _instance.CreateLight("PointSpot");
        public static bool AdjustSelectedLight(
            float intensityDelta,
            float rangeDelta,
            float angleDelta)
        {
            return _instance != null && _instance.AdjustLight(intensityDelta, rangeDelta, angleDelta);
        }

        public static bool SetSelectedLightColor(Color color)
        {
            return _instance != null && _instance.SetLightColor(color);
        }

        public static bool DeleteSelectedLight()
        {
            return _instance != null && _instance.DeleteLight();
        }

        public static bool SaveNow()
        {
            if (_instance == null || !_instance.IsAvailable)
                return false;
            return _instance.SaveDocument();
        }

        public static bool Undo()
        {
            return _instance != null && _instance.ApplyUndo();
        }

        public static bool Redo()
        {
            return _instance != null && _instance.ApplyRedo();
        }

        public static bool DeleteSelection()
        {
            return _instance != null && _instance.DeleteSelectedObjects();
        }

        public static bool CopySelection()
        {
            return _instance != null && _instance.CopySelectedObjects();
        }

        public static bool PasteAt(Vector3 position)
        {
            return _instance != null && _instance.PasteClipboard(position);
        }

        public static bool DuplicateSelectionAt(Vector3 position)
        {
            return _instance != null && _instance.DuplicateSelectedObjects(position, true);
        }

        public static bool CreatePrimitiveAt(string primitiveKind, Vector3 position)
        {
            return _instance != null && _instance.CreatePrimitive(primitiveKind, position);
        }

        /// <summary>
        /// Maps a kind name to a light, ignoring case. "Fixture" and "PointSpot" both create the
        /// PointSpot fixture, "Directional" and "Spot" map to their `LightType`, and any other
        /// value, null included, creates a point light. For example, "spot" gives `LightType.Spot`
        /// and "area" gives `LightType.Point`.
        /// </summary>
        public static bool CreateLightAt(
            string lightKind,
            Vector3 position,
            Vector3 normal)
        {
            if (_instance == null)
                return false;
            if (string.Equals(lightKind, "Fixture", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(lightKind, "PointSpot", StringComparison.OrdinalIgnoreCase))
            {
                return _instance.CreateLight("PointSpot", position, normal);
            }
            LightType type = string.Equals(
                lightKind,
                "Directional",
                StringComparison.OrdinalIgnoreCase) ? LightType.Directional :
                string.Equals(lightKind, "Spot", StringComparison.OrdinalIgnoreCase) ?
                    LightType.Spot : LightType.Point;
            return _instance.CreateLight(type, position, normal);
        }

        /// <summary>
        /// Without an instance this returns a new empty list. Otherwise it returns a copy of the
        /// cache, so callers can change the list without affecting the cache.
        /// </summary>
        public static List<ObjectTemplate> GetObjectTemplates()
        {
            return _instance == null
                ? new List<ObjectTemplate>()
                : _instance.BuildObjectTemplateCatalog();
        }

        public static void RefreshObjectTemplateCache()
        {
            _instance?.BeginObjectTemplateCacheBuild();
        }

        public static bool CreateTemplateAt(
            ObjectTemplate template,
            Vector3 position)
        {
            return _instance != null && _instance.CreateTemplateObject(
                template,
                position);
        }

        /// <summary>
        /// Deletes in two passes. The first pass collects every selected non-light object's key and
        /// stable path into one attachment deletion plan and runs it. The second pass deletes
        /// lights by id, and for objects it removes their animation tracks, then destroys clones or
        /// flags scene objects.
        /// </summary>
        private bool DeleteSelectedObjects()
        {
            if (!RequireSelection())
                return false;
            PushUndoState(DescribeSelectionAction("Delete"));

            var attachmentDeletionPlan = new AttachmentDeletionPlan();
            // Attachments are planned and deleted while every selected transform still exists,
            // before the second pass destroys or hides anything.
            foreach (Transform selected in _selectedTransforms
                .Where(value => value != null))
            {
                if (!_selectedLightIds.ContainsKey(selected) &&
                    _selectedObjectKeys.TryGetValue(selected, out string targetKey))
                {
                    attachmentDeletionPlan.AddObject(targetKey, BuildStableTargetPath(selected));
                }
            }
            DeleteAttachments(attachmentDeletionPlan);

            int deleted = 0;
            // The second pass iterates a snapshot array of the non-null selection.
            foreach (Transform selected in _selectedTransforms
                .Where(value => value != null).ToArray())
            {
                if (_selectedLightIds.TryGetValue(selected, out string lightId))
                {
                    // A light is counted and skipped here, so it never reaches the object-key
                    // path.
                    DeleteLightById(lightId);
                    deleted++;
                    continue;
                }
                if (!_selectedObjectKeys.TryGetValue(selected, out string targetKey))
                    continue;
                SPTVFXDemoController.RemoveWorldObjectAnimationTracks(targetKey, false);

                SPTVFXWorldObjectEdit edit = GetOrCreateObjectEdit(selected, targetKey);
                if (edit == null)
                    continue;
                // A clone is removed completely: it is hidden, its runtime state is kept in
                // `_deletedCollisionStates`, it is dropped from the document objects, the
                // organization members and `_runtimeObjects`, and its GameObject is destroyed.
                if (edit.IsClone)
                {
                    ApplyHidden(edit.TargetKey, true);
                    if (_runtimeObjects.TryGetValue(edit.TargetKey, out RuntimeObjectState state))
                        _deletedCollisionStates.Add(state);
                    _document.Objects.Remove(edit);
                    _document.Organization.Members.Remove(
                        SceneObjectId(edit.TargetKey, false));
                    _runtimeObjects.Remove(edit.TargetKey);
                    Destroy(selected.gameObject);
                }
                else
                {
                    // Authored scene objects stay in the document and are only flagged `Deleted`
                    // and `Hidden`.
                    edit.Deleted = true;
                    edit.Hidden = true;
                    ApplyHidden(edit.TargetKey, true);
                }
                deleted++;
            }

            ClearSelectionInternal(null);
            // The status text gives the count, for example "1 object deleted." or "3 objects
            // deleted.".
            MarkDirty(deleted + (deleted == 1 ? " object deleted." : " objects deleted."));
            SPTVFXDemoController.ShowEditorNotification(_lastStatus, false);
            // Selection is cleared and the document marked dirty even when the count is zero. The
            // return value reports whether any item was counted.
            return deleted > 0;
        }

        /// <summary>
        /// Captures the selection as clipboard entries, with positions relative to an origin. The
        /// origin is the active `_selectedTransform` when it is part of the selection, otherwise
        /// the first non-null selected transform. An unavailable editor or an empty selection gives
        /// an empty list.
        /// </summary>
        private List<ClipboardEntry> BuildClipboardEntries()
        {
            var entries = new List<ClipboardEntry>();
            if (!IsAvailable)
                return entries;

            List<Transform> selected = _selectedTransforms
                .Where(value => value != null)
                .ToList();
            if (selected.Count == 0)
                return entries;
            Vector3 origin = _selectedTransform != null && selected.Contains(_selectedTransform)
                ? _selectedTransform.position
                : selected[0].position;
            foreach (Transform target in selected)
            {
                // Lights are captured by `CaptureClipboardLight`, which gets the same origin. A
                // light id with no matching document entry is skipped.
                if (_selectedLightIds.TryGetValue(target, out string lightId))
                {
                    SPTVFXWorldLightEdit light = _document.Lights
                        .FirstOrDefault(value => value.Id == lightId);
                    if (light != null)
                        entries.Add(CaptureClipboardLight(light, target, origin));
                }
                else if (_selectedObjectKeys.TryGetValue(target, out string key))
                {
                    SPTVFXWorldObjectEdit edit = _document.Objects
                        .FirstOrDefault(value => value.TargetKey == key);
                    // A clone passes on its own source key, path, name, primitive kind and
                    // imported model, so a copy of a copy still points at the first source. A
                    // non-clone uses its own key, path and name, with an empty primitive kind and
                    // no model. `RelativePosition` is the offset from the origin: with origin
                    // (10,0,5) and target (12,1,5) it is (2,1,0).
                    entries.Add(new ClipboardEntry
                    {
                        OriginalTargetKey = key,
                        SourceTargetKey = edit != null && edit.IsClone ? edit.SourceTargetKey : key,
                        SourceTargetPath = edit != null && edit.IsClone
                            ? edit.SourceTargetPath : BuildStableTargetPath(target),
                        SourceTargetName = edit != null && edit.IsClone
                            ? edit.SourceTargetName : target.name,
                        PrimitiveKind = edit != null && edit.IsClone ? edit.PrimitiveKind : string.Empty,
                        ImportedModelId = edit != null && edit.IsClone ? edit.ImportedModelId : null,
                        ImportedAnimation = ImportedModelPlaybackData.Clone(edit != null ? edit.ImportedAnimation : null),
                        EmbeddedLights = ObjectLightOverride.Copy(edit != null ? edit.EmbeddedLights : null),
                        Screen = edit != null ? edit.Screen?.Copy() : null,
                        RelativePosition = target.position - origin,
                        Rotation = target.rotation,
                        Scale = target.localScale
                    });
                }
            }
            // The scene clipboard is captured from the complete entry list, after lights and
            // objects have been added.
            CaptureSceneClipboard(entries);
            return entries;
        }

        /// <summary>
        /// The clipboard is replaced only when the selection produced entries. An empty selection
        /// keeps the earlier clipboard contents.
        /// </summary>
        private bool CopySelectedObjects()
        {
            List<ClipboardEntry> entries = BuildClipboardEntries();
            if (entries.Count == 0)
            {
                SPTVFXDemoController.ShowEditorNotification("Select one or more objects or lights to copy.", true);
                return false;
            }
            _clipboard.Clear();
            _clipboard.AddRange(entries);
            // The status counts every entry, lights included, for example "2 objects copied.".
            _lastStatus = entries.Count +
                (entries.Count == 1 ? " object copied." : " objects copied.");
            SPTVFXDemoController.ShowEditorNotification(_lastStatus, false);
            return true;
        }

        private bool PasteClipboard(Vector3 position)
        {
            if (_clipboard.Count == 0)
            {
                SPTVFXDemoController.ShowEditorNotification("The map editor clipboard is empty.", true);
                return false;
            }
            // Any entry whose imported model files are missing stops the paste before an undo
            // state is pushed.
            if (_clipboard.Any(entry => !RequireImportedModelFiles(entry.ImportedModelId)))
                return false;
            PushUndoState(DescribeClipboardAction("Paste", _clipboard));
            return InstantiateClipboardEntries(_clipboard, position, "Pasted");
        }

        /// <summary>
        /// `pushHistory` lets a caller duplicate without recording an undo step. Entries are built
        /// from the live selection and never touch `_clipboard`.
        /// </summary>
        private bool DuplicateSelectedObjects(Vector3 position, bool pushHistory)
        {
            List<ClipboardEntry> entries = BuildClipboardEntries();
            if (entries.Count == 0)
            {
                SPTVFXDemoController.ShowEditorNotification("Select one or more objects or lights to duplicate.", true);
                return false;
            }
            if (pushHistory)
                PushUndoState(DescribeSelectionAction("Duplicate"));
            return InstantiateClipboardEntries(entries, position, "Duplicated");
        }

        /// <summary>
        /// Spawns entries in three passes. Objects come first, then lights, so
        /// `SpawnClipboardLight` can look up new object keys through `lightIdsByOriginal`. The last
        /// pass selects results in the original entry order. The current selection is cleared
        /// first, and only entries that actually spawned are counted.
        /// </summary>
        private bool InstantiateClipboardEntries(
            IEnumerable<ClipboardEntry> sourceEntries,
            Vector3 position,
            string verb)
        {
            if (!IsAvailable)
                return false;
            List<ClipboardEntry> clipboardEntries = sourceEntries.ToList();
            ClearSelectionInternal(null);
            var targetsByEntry = new Dictionary<ClipboardEntry, Transform>();
            // Despite its name, this maps an original object target key to the target key of its
            // new clone, for lights that reference copied objects.
            var lightIdsByOriginal = new Dictionary<string, string>(StringComparer.Ordinal);
            var lightIdsByEntry = new Dictionary<ClipboardEntry, string>();
            foreach (ClipboardEntry entry in clipboardEntries.Where(value => value.Light == null))
            {
                // Every object entry becomes a new clone edit with a fresh GUID in "N" form: 32
                // hex digits with no hyphens. Embedded lights, screen and animation data are
                // copied, so the clone does not share them with the entry.
                var edit = new SPTVFXWorldObjectEdit
                {
                    IsClone = true,
                    CloneId = Guid.NewGuid().ToString("N"),
                    SourceTargetKey = entry.SourceTargetKey,
                    SourceTargetPath = entry.SourceTargetPath,
                    SourceTargetName = entry.SourceTargetName,
                    PrimitiveKind = entry.PrimitiveKind,
                    ImportedModelId = entry.ImportedModelId,
                    EmbeddedLights = ObjectLightOverride.Copy(entry.EmbeddedLights),
                    Screen = entry.Screen?.Copy(),
                    ImportedAnimation = ImportedModelPlaybackData.Clone(entry.ImportedAnimation)
                };
                Transform spawned = SpawnEditedObject(edit);
                // An entry that fails to spawn is skipped and is not recorded in `targetsByEntry`,
                // so it is neither selected nor counted.
                if (spawned == null)
                    continue;
                // Runtime state is captured before the pasted pose is applied. The world position
                // is the paste point plus the entry's relative offset.
                CaptureRuntimeState(edit.TargetKey, spawned, true);
                spawned.position = position + entry.RelativePosition;
                spawned.rotation = entry.Rotation;
                spawned.localScale = entry.Scale;
                edit.TargetName = spawned.name;
                // Original and current local values are both read after the world pose is set, so
                // the clone's baseline is the pose it was pasted at.
                edit.OriginalLocalPosition = (DemoVector3)spawned.localPosition;
                edit.OriginalLocalRotation = (DemoQuaternion)spawned.localRotation;
                edit.OriginalLocalScale = (DemoVector3)spawned.localScale;
                edit.LocalPosition = (DemoVector3)spawned.localPosition;
                edit.LocalRotation = (DemoQuaternion)spawned.localRotation;
                edit.LocalScale = (DemoVector3)spawned.localScale;
                // A null `EmbeddedLights` list is treated as empty.
                foreach (ObjectLightOverride light in edit.EmbeddedLights ?? new List<ObjectLightOverride>())
                {
                    light?.Apply(spawned, false);
                }
                ApplyScreenMedia(spawned, edit.Screen);
                _document.Objects.Add(edit);
                targetsByEntry.Add(entry, spawned);
                // Entries with no `OriginalTargetKey`, such as those built for primitives and
                // templates, add no mapping.
                if (!string.IsNullOrEmpty(entry.OriginalTargetKey))
                    lightIdsByOriginal[entry.OriginalTargetKey] = edit.TargetKey;
            }
            foreach (ClipboardEntry entry in clipboardEntries.Where(value => value.Light != null))
            {
                Transform spawned = SpawnClipboardLight(
                    entry,
                    position,
                    lightIdsByOriginal,
                    out SPTVFXWorldLightEdit edit);
                if (spawned == null)
                    continue;
                targetsByEntry.Add(entry, spawned);
                lightIdsByEntry.Add(entry, edit.Id);
            }

            int created = 0;
            foreach (ClipboardEntry entry in clipboardEntries)
            {
                if (!targetsByEntry.TryGetValue(entry, out Transform target))
                    continue;
                if (lightIdsByEntry.TryGetValue(entry, out string lightId))
                    SelectCreatedObject(target, null, lightId, created > 0);
                else
                    SelectCreatedObject(target, GetTrackedObjectKey(target), null, created > 0);
                created++;
            }
            // When nothing spawned, this returns false without marking the document dirty or
            // refreshing the browser. Callers push their undo state before calling.
            if (created == 0)
                return false;
            CopySceneOrganization(clipboardEntries, targetsByEntry);
            // The status combines the verb and the count, for example "Pasted 2 objects." or
            // "Created 1 object.".
            MarkDirty(verb + " " + created +
                (created == 1 ? " object." : " objects."));
            SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
            SPTVFXDemoController.ShowEditorNotification(_lastStatus, false);
            return true;
        }

        /// <summary>
        /// Picks a paste point from the editor camera. With no camera it uses the selected
        /// transform's position, or the world origin. Otherwise it casts a ray forward up to 2000
        /// units against all layers, ignoring triggers, and returns the hit point, or a point 5
        /// units ahead on a miss.
        /// </summary>
        private Vector3 GetDefaultPastePosition()
        {
            Camera editorCamera = FindEditorCamera();
            if (editorCamera == null)
                return _selectedTransform != null ? _selectedTransform.position : Vector3.zero;
            if (!Physics.Raycast(
                new Ray(
                    editorCamera.transform.position,
                    editorCamera.transform.forward),
                out RaycastHit hit,
                2000f,
                ~0,
                QueryTriggerInteraction.Ignore))
            {
                return editorCamera.transform.position + editorCamera.transform.forward * 5f;
            }
            return hit.point;
        }

        /// <summary>
        /// Builds one entry with no source key, identity rotation and unit scale. Its zero
        /// `RelativePosition` puts the primitive exactly at `position`. The undo label for kind
        /// "Cube" reads Create Object "Cinematic Cube".
        /// </summary>
        private bool CreatePrimitive(string primitiveKind, Vector3 position)
        {
            PushUndoState("Create Object \"Cinematic " + primitiveKind + "\"");
            var entry = new ClipboardEntry
            {
                PrimitiveKind = primitiveKind,
                Rotation = Quaternion.identity,
                Scale = Vector3.one
            };
            return InstantiateClipboardEntries(new[] { entry }, position, "Created");
        }

        /// <summary>
        /// Starts a build only when the cache is neither ready nor building, and returns a copy of
        /// the cache as it is now. Because a build clears the cache at its start and fills it at
        /// the end, callers get an empty list during a build.
        /// </summary>
        private List<ObjectTemplate> BuildObjectTemplateCatalog()
        {
            if (!_objectTemplateCacheReady && !_objectTemplateCacheBuilding)
                BeginObjectTemplateCacheBuild();
            return new List<ObjectTemplate>(_objectTemplateCache);
        }

        /// <summary>
        /// Raising the generation makes any coroutine still running stop at its next generation
        /// check. The stored routine is also stopped, and the cache and progress counters are reset
        /// before the new coroutine starts.
        /// </summary>
        private void BeginObjectTemplateCacheBuild()
        {
            _objectTemplateCacheGeneration++;
            if (_objectTemplateCacheRoutine != null)
                StopCoroutine(_objectTemplateCacheRoutine);
            _objectTemplateCache.Clear();
            _objectTemplateCacheReady = false;
            _objectTemplateCacheBuilding = true;
            _objectTemplateCacheProcessed = 0;
            _objectTemplateCacheTotal = 0;
            _objectTemplateCacheRoutine = StartCoroutine(
                BuildObjectTemplateCacheIncrementally(
                    _objectTemplateCacheGeneration));
        }

        /// <summary>
        /// Scans scene renderers in batches and merges imported models, the scene object index and
        /// native catalog items into one name-sorted list. After every wait it checks `generation`
        /// and exits if a newer build has started.
        /// </summary>
        private IEnumerator BuildObjectTemplateCacheIncrementally(
            int generation)
        {
            // The first yield puts off the scan by one frame.
            yield return null;
            // Inactive renderers are included in the search, but the filter below keeps only those
            // active in the hierarchy and enabled.
            Renderer[] renderers = FindObjectsOfType<Renderer>(true);
            _objectTemplateCacheTotal = renderers.Length;
            var templates = new Dictionary<string, ObjectTemplate>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < renderers.Length; index++)
            {
                if (generation != _objectTemplateCacheGeneration)
                    yield break;
                Renderer renderer = renderers[index];
                if (renderer != null &&
                    renderer.gameObject.activeInHierarchy &&
                    renderer.enabled &&
                    renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly &&
                    !(renderer is ParticleSystemRenderer) &&
                    !(renderer is LineRenderer) &&
                    !(renderer is TrailRenderer) &&
                    !IsUselessTemplateName(renderer.name))
                {
                    Transform target = ResolveEditableTransform(renderer);
                    if (target != null && IsEditableTransform(target) &&
                        !IsTrackedCloneOrChild(target) &&
                        !IsUselessTemplateName(target.name))
                    {
                        string name = target.name ?? "Unnamed Object";
                        // Scene templates are keyed by name, ignoring case, so the first renderer
                        // found under a given name wins and later ones are dropped.
                        if (!templates.ContainsKey(name))
                        {
                            templates[name] = new ObjectTemplate
                            {
                                Key = BuildTargetKey(target),
                                Path = BuildStableTargetPath(target),
                                Name = name,
                                Category = ClassifyObjectTemplate(target, name)
                            };
                        }
                    }
                }
                _objectTemplateCacheProcessed = index + 1;
                // This yields after every 256 renderers, at indices 255, 511, 767 and so on, and
                // the progress counter is updated for each renderer.
                if ((index & 255) == 255)
                    yield return null;
            }
            if (generation != _objectTemplateCacheGeneration)
                yield break;
            AddImportedModelTemplates(templates);
            // The scene index is awaited by polling once per frame. A faulted or canceled task
            // also counts as completed, so the build continues.
            Task sceneIndex = SceneObjectCatalog.ReadIndexAsync();
            while (!sceneIndex.IsCompleted)
                yield return null;
            if (generation != _objectTemplateCacheGeneration)
                yield break;
            // Catalog entries are keyed "Key|Path", and native items by their key, so they
            // overwrite any earlier template with the same key.
            foreach (ObjectTemplate entry in SceneObjectCatalog.Entries)
                templates[entry.Key + "|" + entry.Path] = entry;
            foreach (ObjectTemplate item in NativeObjectCatalog.Items())
                templates[item.Key] = item;
            foreach (ObjectTemplate entry in NativeObjectCatalog.Entries)
                templates[entry.Key + "|" + entry.Path] = entry;
            _objectTemplateCache.Clear();
            _objectTemplateCache.AddRange(
                templates.Values.OrderBy(
                    value => value.Name,
                    StringComparer.OrdinalIgnoreCase));
            _objectTemplateCacheReady = true;
            _objectTemplateCacheBuilding = false;
            _objectTemplateCacheProcessed = _objectTemplateCacheTotal;
            _objectTemplateCacheRoutine = null;
            SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
            // If the native catalog was not ready, the coroutine waits for it to build. It then
            // appends those entries unsorted after the sorted list and refreshes the browser,
            // unless a newer generation has started.
            if (!NativeObjectCatalog.Ready)
            {
                yield return NativeObjectCatalog.Build();
                if (generation == _objectTemplateCacheGeneration)
                {
                    _objectTemplateCache.AddRange(NativeObjectCatalog.Entries);
                    SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
                }
            }
        }

        /// <summary>
        /// Returns true for null or blank names, names starting with "__", and names containing any
        /// listed fragment, ignoring case. For example "Wall_Collider" becomes "wall_collider",
        /// which contains "collider", so it is rejected.
        /// </summary>
        private static bool IsUselessTemplateName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return true;
            string value = name.ToLowerInvariant();
            string[] forbidden =
            {
                "collider", "collision", "occluder", "shadowonly", "shadow_only",
                "navmesh", "trigger", "culling", "portal",
                "reflectionprobe", "reflection_probe",
                "lightprobe", "light_probe",
                "combinedmesh", "combined_mesh", "staticbatch", "static_batch",
                "proxy_mesh"
            };
            return value.StartsWith("__", StringComparison.Ordinal) ||
                forbidden.Any(value.Contains);
        }

        /// <summary>
        /// A "VEHICLES" result from the native classifier is kept. Otherwise any `Light` under the
        /// target, including inactive ones, makes it "LIGHTS", and failing that the classifier's
        /// category is used.
        /// </summary>
        private static string ClassifyObjectTemplate(Transform target, string name)
        {
            string category = NativeObjectCatalog.Classify(name, "");
            if (category == "VEHICLES")
                return category;
            if (target.GetComponentsInChildren<Light>(true).Length > 0)
                return "LIGHTS";
            return category;
        }

        /// <summary>
        /// Walks from the target up to the root and checks each ancestor against every clone
        /// runtime state. The cost grows with hierarchy depth times the number of tracked objects.
        /// </summary>
        private bool IsTrackedCloneOrChild(Transform target)
        {
            for (Transform current = target; current != null; current = current.parent)
            {
                foreach (RuntimeObjectState state in _runtimeObjects.Values)
                {
                    if (state != null && state.IsClone && state.Transform == current)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks availability, a non-null template and its imported model files before pushing
        /// undo. The entry points at the template's key, path and name as its source, so the new
        /// clone is spawned from that object or model.
        /// </summary>
        private bool CreateTemplateObject(
            ObjectTemplate template,
            Vector3 position)
        {
            if (!IsAvailable || template == null)
                return false;
            if (!RequireImportedModelFiles(template.ImportedModelId))
                return false;
            PushUndoState("Create Object \"" + template.Name + "\"");
            var entry = new ClipboardEntry
            {
                SourceTargetKey = template.Key,
                SourceTargetPath = template.Path,
                SourceTargetName = template.Name,
                ImportedModelId = template.ImportedModelId,
                Rotation = Quaternion.identity,
                Scale = Vector3.one
            };
            return InstantiateClipboardEntries(new[] { entry }, position, "Created");
        }
    }
}
