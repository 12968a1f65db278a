/*
 * Supplies the world editor with objects and lights from outside the edited document:
 * imported-model templates, asynchronously loaded catalog geometry, scene-catalog templates,
 * native scene lights and lights embedded in a selected fixture. Catalog spawns return an inactive
 * named root at once, and PopulateCatalogObject later fills it and rebinds the runtime state
 * registered under the edit's key. Native lights and fixture emitters are cached (on a
 * three-second timer and per selected transform) because the inspector and gizmos poll them every
 * frame. Alpha-aware picking reads UVs and a downsampled alpha copy kept in a small
 * least-recently-used cache. Prefabs flow from CapturePrefabObject through PrefabUnavailable to
 * InsertPrefab, which records undo first and restores history if any step throws.
 */
using BepInEx;
using BepInEx.Bootstrap;
using EFT;
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using TMPro;
using Debug = UnityEngine.Debug;
using Math = System.Math;
using SPT.Reflection.Patching;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds only the imported-model part of the shared template cache and returns the
        /// template whose ImportedModelId equals selectedId. Returns null when no controller
        /// instance exists or nothing matches.
        /// </summary>
        internal static ObjectTemplate RefreshImportedModelLibrary(string selectedId = null)
        {
            var c = _instance;
            if (c == null)
                return null;

            // Keys compare ignoring case, so two ids differing only in letter case address the
            // same entry.
            var templates = new Dictionary<string, ObjectTemplate>(StringComparer.OrdinalIgnoreCase);
            c.AddImportedModelTemplates(templates);
            // Replace only generated imported-model entries. Map and mod-created
            // entries retain their independent lifecycle.
            c._objectTemplateCache.RemoveAll(t => !string.IsNullOrEmpty(t.ImportedModelId));
            c._objectTemplateCache.AddRange(templates.Values);
            // Sorting after the merge keeps the browser in case-insensitive name order whether an
            // entry came from imported models, the map or mods.
            c._objectTemplateCache.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            SPTVFXDemoController.RefreshWorldEditorObjectBrowser();

            // This comparison uses ==, which is case-sensitive even though the dictionary is not,
            // so selectedId must match the stored casing exactly.
            return templates.Values.FirstOrDefault(t => t.ImportedModelId == selectedId);
        }
        /// <summary>
        /// Presents catalog geometry before awaiting asset providers.
        /// </summary>
        private GameObject SpawnCatalogObject(SPTVFXWorldObjectEdit edit)
        {
            // Catalog assets come from asynchronous providers.  Returning a named,
            // inactive container immediately provides validation, selection and list
            // membership even when the source arrives one or two frames later.
            var root = new GameObject(edit.TargetName ?? edit.SourceTargetName ?? "Catalog object");
            // The lease component carries the asset leases and cancellation token handed to the
            // loader, so resource lifetime follows the root object.
            var lease = root.AddComponent<CatalogObjectLease>();
            // The root stays inactive until PopulateCatalogObject activates it after a successful
            // load; after a failed load it remains inactive.
            root.SetActive(false);
            // An async void call runs only to its first await, so this method returns the empty
            // root before any geometry is attached.
            PopulateCatalogObject(root, lease, edit);
            return root;
        }
        /// <summary>
        /// Being async void, nothing can await this method, so every exception is handled inside it
        /// rather than escaping to the Unity loop.
        /// </summary>
        private async void PopulateCatalogObject(GameObject root, CatalogObjectLease lease, SPTVFXWorldObjectEdit edit)
        {
            try
            {
                await NativeObjectCatalog.Load(
                    edit.SourceTargetKey, edit.SourceTargetPath, root.transform,
                    lease.Leases, lease.Cancellation.Token);
                // Unity's overloaded == reports a destroyed GameObject as null, which detects the
                // root being deleted while the load was pending.
                if (root == null)
                    return;
                root.SetActive(true);
                // Material repair and clone preparation run only after activation, once the loaded
                // children are present.
                SPTVFXObjectMaterials.RepairMissingMaterials(root);
                SPTVFXObjectVisibility.PrepareClone(root);
                // Runtime state exists only if the object was registered under this key while
                // loading. Otherwise the geometry appears, but no cached renderers or lights are
                // rebound.
                if (_runtimeObjects.TryGetValue(edit.TargetKey, out var state))
                {
                    // Rebind renderers, lights and colliders, then reapply
                    // authored state.
                    state.Renderers = root.GetComponentsInChildren<Renderer>(true);
                    state.Lights = root.GetComponentsInChildren<Light>(true);
                    state.Colliders = root.GetComponentsInChildren<Collider>(true);
                    // ColliderEnabled is index-aligned with Colliders and records each collider's
                    // enabled flag as loaded, before the edit is reapplied.
                    state.ColliderEnabled = state.Colliders.Select(c => c.enabled).ToArray();
                    state.OriginalLights = state.Lights.Select(l => ObjectLightOverride.Capture(root.transform, l)).ToList();
                    // Hidden is cleared so that ApplyObjectEdit below works against the newly
                    // loaded renderers rather than the empty placeholder.
                    state.Hidden = null;
                    ApplyObjectEdit(edit, root.transform);
                }
                // Selection listeners are told so that inspectors showing this object pick up its
                // new components.
                SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
            }
            catch (OperationCanceledException)
            {
                // Do not report cancellation as a load failure.
            }
            catch (Exception e)
            {
                // A destroyed root is skipped silently, because a deleted object needs no error
                // notification.
                if (root != null)
                {
                    SPTVFXDemoController.ShowEditorNotification($"Could not load {root.name}: {e.Message}", true);
                    // Keep the named container as a failure placeholder.
                }
            }
            finally
            {
                // Leases are released here only when the root was destroyed; a live root,
                // including a failed placeholder, keeps them with its lease component.
                if (root == null)
                    lease.ReleaseResources();
            }
        }
        /// <summary>
        /// Returns the cached native light list and rescans at most every three seconds of unscaled
        /// time unless refresh is true. For example, a scan at t=10 sets the next scan to t=13, and
        /// polls in between reuse the array.
        /// </summary>
        internal static SceneLight[] NativeSceneLights(bool refresh = false)
        {
            // This API is polled frequently.  Do not enumerate and filter every
            // native light each frame; brief caching removes the allocation/scan
            // churn.
            if (refresh || Time.unscaledTime >= _sceneLightsRefreshAt)
            {
                var next = SceneLight.Loaded()
                    .Where(l => !CatalogSceneIsolation.Contains(l.Source) && IsEditableTransform(l.transform)).ToArray();
                // Scene handles are compared so that a scene load or unload forces a structural
                // rebuild even when the light count happens to be unchanged.
                var handles = Enumerable.Range(0, SceneManager.sceneCount).Select(i => SceneManager.GetSceneAt(i).handle).ToArray();
                // The change is structural if it is forced, if the scene set differs, if the count
                // differs, or if any source is new. The Contains check relies on the set rebuilt
                // below.
                bool structural = refresh || !handles.SequenceEqual(_sceneLightSceneHandles) ||
                                  next.Length != SceneLightSources.Count || next.Any(l => !SceneLightSources.Contains(l.Source));
                _sceneLights = next;
                _sceneLightsRefreshAt = Time.unscaledTime + 3f;
                _sceneLightSceneHandles = handles;
                // Keep a set matching the unique native sources for the fast
                // O(1) per-light lookup above.  Array.Contains would make
                // the cached poll O(n^2) in loaded light count.
                if (structural)
                {
                    SceneLightSources.Clear();
                    foreach (var light in next) SceneLightSources.Add(light.Source);
                    // Structural changes discard fixture associations; otherwise only proximity is
                    // recomputed against the same sources.
                    InvalidateFixtureAssociations();
                }
                else
                    RefreshFixtureProximity();
            }
            // The result is filtered on every call, because sources can be destroyed between
            // rescans. Each call allocates a fresh array.
            return _sceneLights.Where(l => l.Source != null).ToArray();
        }

        /// <summary>
        /// OfType keeps only Unity Light components, so emitters with any other source type are
        /// dropped.
        /// </summary>
        internal static Light[] FindFixtureLights(Transform fixture)
        {
            return FindFixtureEmitters(fixture).Select(l => l.Source).OfType<Light>().ToArray();
        }
        /// <summary>
        /// The cache is keyed on the identity of the selected transform. A change of owner also
        /// resets the embedded light index to the first emitter.
        /// </summary>
        private SceneLight[] FixtureLights
        {
            get
            {
                // Recursive emitter discovery allocates wrappers. Cache for one
                // embedded selection session because inspector/gizmos query this
                // every editor frame.
                if (_embeddedLightOwner != _selectedTransform)
                {
                    // Re-probe when the owner changes. SceneLight owns live fields,
                    // so swapping emitter type inside the cached owner is visible
                    // immediately.
                    _embeddedLightOwner = _selectedTransform;
                    _embeddedLightIndex = 0;
                    _embeddedLightCache = FindFixtureEmitters(_selectedTransform);
                }
                // A filtered copy is returned, so destroyed emitters vanish without discarding the
                // cache.
                return _embeddedLightCache.Where(l => l?.Source != null).ToArray();
            }
        }
        /// <summary>
        /// Empty when nothing is selected, or when a standalone document light is selected, that
        /// is, when _selectedLightId is non-empty.
        /// </summary>
        internal static SceneLight[] SelectedEmbeddedLights
            => _instance?._selectedTransform != null && string.IsNullOrEmpty(_instance._selectedLightId)
               ? _instance.FixtureLights : Array.Empty<SceneLight>();
        private SceneLight EmbeddedLight
        {
            get
            {
                var lights = SelectedEmbeddedLights;
                // The index is clamped at read time. With three lights, index 5 yields lights[2]
                // and index -1 yields lights[0].
                return lights.Length == 0 ? null : lights[Mathf.Clamp(_embeddedLightIndex, 0, lights.Length - 1)];
            }
        }
        /// <summary>
        /// The index is stored unclamped; EmbeddedLight clamps it against the current emitter
        /// count.
        /// </summary>
        internal static void ChooseEmbeddedLight(int index) { if (_instance != null) _instance._embeddedLightIndex = index; }
        /// <summary>
        /// True only when the chosen emitter's source is a Unity Light.
        /// </summary>
        internal static bool SelectedNativeLightCanChangeType => _instance?.EmbeddedLight?.Source is Light;
        internal static string EmbeddedLightName => _instance?.EmbeddedLight?.name;
        /// <summary>
        /// Records and applies an override for the chosen embedded light and schedules a save.
        /// Returns false without changing anything when no emitter is chosen or no live parameter
        /// edit is active.
        /// </summary>
        private bool EditEmbeddedLight(string type, float intensity, float range, float angle, Color color)
        {
            var light = EmbeddedLight;
            // In embedded mode the spawn controls edit the owner's light, not a
            // new document light, and only while a live parameter edit is active.
            if (light == null || !_liveParameterEditActive)
                return false;
            // Edit the selected owner when the light belongs to its hierarchy.
            var owner = light.transform == _selectedTransform || light.transform.IsChildOf(_selectedTransform)
                ? _selectedTransform : light.transform;
            var edit = GetOrCreateObjectEdit(owner, GetTrackedObjectKey(owner)); if (edit == null) return false;
            var state = ObjectLightOverride.Capture(owner, light);
            // "PointSpot" is stored as "Spot"; every other type string passes through unchanged.
            state.Type = type == "PointSpot" ? "Spot" : type;
            state.Intensity = intensity; state.Range = range; state.Angle = angle;
            state.R = color.r; state.G = color.g; state.B = color.b;
            edit.EmbeddedLights ??= new List<ObjectLightOverride>();
            // At most one override per emitter: an earlier entry with the same path, component and
            // backend is replaced. A null backend counts as "Unity" when matching.
            edit.EmbeddedLights.RemoveAll(v => v.Path == state.Path && v.Component == state.Component && (v.Backend ?? "Unity") == state.Backend);
            edit.EmbeddedLights.Add(state);
            state.Apply(owner, false);
            // Saving is deferred by 0.75 seconds, so a stream of slider changes produces a single
            // save.
            _dirty = true; _saveAt = Time.unscaledTime + 0.75f;
            return true;
        }
        /// <summary>
        /// Builds a preview model in one of three ways: the catalog loader for catalog keys, a
        /// spawned imported model, or a visual clone of a resolved native target. Every path except
        /// the catalog one needs a controller instance and returns null without one.
        /// </summary>
        internal static async Task<GameObject> CreateThumbnailModel(ObjectTemplate template, Transform parent, List<IDisposable> leases, CancellationToken token = default)
        {
            if (NativeObjectCatalog.IsCatalog(template.Key))
                return await NativeObjectCatalog.Load(template.Key, template.Path, parent, leases, token);
            var c = _instance; if (c == null) return null;
            if (!string.IsNullOrEmpty(template.ImportedModelId))
            {
                var imported = c.SpawnImportedModel(template.ImportedModelId);
                // The retained lease goes into the caller's list only when spawning succeeded, so
                // the caller owns its release.
                if (imported != null) { leases.Add(c.LoadImportedModel(template.ImportedModelId).Retain()); imported.transform.SetParent(parent, false); }
                return imported;
            }
            var source = c.ResolveTarget(new SPTVFXWorldObjectEdit { TargetKey = template.Key, TargetPath = template.Path, TargetName = template.Name });
            return source == null ? null : CatalogVisualClone.Create(source.gameObject, parent);
        }

        /// <summary>
        /// Decides whether a ray hit at barycentric (u, v) on triangle (a, b, c) lands on an opaque
        /// texel. Whenever it cannot tell (no material, an opaque material, no Texture2D, no UV0,
        /// an unreadable UV format or any exception), it reports the hit as visible.
        /// </summary>
        private static bool PickPixelVisible(Mesh mesh, PickGeometry geometry, Material material, int a, int b, int c, float u, float v)
        {
            if (material == null) return true;
            var shader = material.shader?.name ?? ""; bool cutout = material.IsKeywordEnabled("_ALPHATEST_ON") || material.GetTag("RenderType", false) == "TransparentCutout"; bool decal = shader.IndexOf("Decal", StringComparison.OrdinalIgnoreCase) >= 0;
            // && binds tighter than ||, so the early return fires for non-cutout, non-decal
            // materials or when any texture or UV requirement is missing.
            if (!cutout && !decal || material.mainTexture is not Texture2D source || !mesh.HasVertexAttribute(VertexAttribute.TexCoord0)) return true;
            try {
                geometry.Uv ??= ReadPickUv(mesh);
                if (geometry.Uv == null) return true;
                // Vertex a is weighted by 1-u-v, b by u and c by v, then the material's tiling and
                // offset are applied. For example, u=v=0 gives exactly vertex a's UV.
                Vector2 uv = Vector2.Scale(geometry.Uv[a] * (1f - u - v) + geometry.Uv[b] * u + geometry.Uv[c] * v, material.mainTextureScale) + material.mainTextureOffset;
                Texture2D texture = source.isReadable ? source : ReadPickAlpha(source);
                // Cutout materials use _Cutoff clamped to [0.001, 1], so a cutoff of 0 becomes
                // 0.001. Decals, and cutouts without _Cutoff, use 0.02.
                float cutoff = cutout && material.HasProperty("_Cutoff") ? Mathf.Clamp(material.GetFloat("_Cutoff"), .001f, 1f) : .02f;
                // GetPixelBilinear takes normalized UVs, so the downsampled copy from
                // ReadPickAlpha is sampled at the same relative spot as the original.
                return texture == null || texture.GetPixelBilinear(uv.x, uv.y).a >= cutoff;
            } catch (Exception) { return true; }
        }
        /// <summary>
        /// Returns the UV0 array, or null when the attribute's format cannot be decoded.
        /// PickPixelVisible stores the result on the pick geometry, so decoding happens once per
        /// geometry.
        /// </summary>
        private static Vector2[] ReadPickUv(Mesh mesh)
        {
            if (mesh.isReadable) return mesh.uv;
            // Nonreadable meshes still keep authored vertex data in GPU buffers.
            // Decode only the UV stream; this preserves cutout/decal picking
            // without retaining a readable Unity mesh copy.
            var format = mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0);
            // Only 32-bit and 16-bit float UVs are decoded; other formats return null, and picking
            // then treats the hit as visible.
            if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16) return null;
            int stream = mesh.GetVertexAttributeStream(VertexAttribute.TexCoord0), offset = mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0), stride = mesh.GetVertexBufferStride(stream);
            var uv = new Vector2[mesh.vertexCount]; using GraphicsBuffer buffer = mesh.GetVertexBuffer(stream); var data = new byte[buffer.count * buffer.stride]; buffer.GetData(data);
            // Vertex i starts at i*stride+offset, with x then y at 4 bytes each for floats or 2
            // each for halves. With stride 32 and offset 24, vertex 3's float x sits at byte 120
            // and y at 124.
            for (int i = 0; i < uv.Length; i++) for (int channel = 0; channel < 2; channel++) uv[i][channel] = format == VertexAttributeFormat.Float32 ? BitConverter.ToSingle(data, i * stride + offset + channel * 4) : Mathf.HalfToFloat(BitConverter.ToUInt16(data, i * stride + offset + channel * 2));
            return uv;
        }
        /// <summary>
        /// Returns a CPU-readable copy of at most 256×256 pixels of a non-readable texture. Copies
        /// are cached per source texture, and _pickClock ordering chooses which one to evict.
        /// </summary>
        private static Texture2D ReadPickAlpha(Texture2D texture)
        {
            if (PickAlphas.TryGetValue(texture, out var cached)) { cached.Used = ++_pickClock; return cached.Readable; }
            // Prune destroyed asset handles and cap host-memory use. The cache is
            // small; alpha pixels are never saved.
            foreach (var key in PickAlphas.Keys.Where(t => t == null).ToArray()) { Destroy(PickAlphas[key].Readable); PickAlphas.Remove(key); }
            // Once the cache holds 16 entries, the entry with the smallest Used clock, the least
            // recently used, is evicted before a new one is added.
            if (PickAlphas.Count >= 16)
            {
                var evict = PickAlphas.OrderBy(p => p.Value.Used).First(); Destroy(evict.Value.Readable); PickAlphas.Remove(evict.Key);
            }
            // Each axis is capped at 256, so a 1024×512 texture is blitted down to 256×256.
            int width = Math.Min(256, texture.width), height = Math.Min(256, texture.height);
            var source = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The active render texture is swapped for ReadPixels and restored in finally, so
            // other rendering is not left pointing at the temporary target.
            var previous = RenderTexture.active; Texture2D readable = null;
            try {
                Graphics.Blit(texture, source); RenderTexture.active = source;
                readable = new Texture2D(width, height, TextureFormat.RGBA32, false, true) { name = "Editor picking alpha" }; readable.wrapModeU = texture.wrapModeU; readable.wrapModeV = texture.wrapModeV;
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0); readable.Apply(false);
                PickAlphas[texture] = new PickAlpha { Readable = readable, Used = ++_pickClock };
                return readable;
            } catch { if (readable != null) Destroy(readable); throw; }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(source); }
        }
        /// <summary>
        /// Packages the single selected non-light object as a clone edit. It returns null unless
        /// the editor is available and exactly one object is selected. Pivot receives the object's
        /// world position.
        /// </summary>
        internal static SPTVFXWorldObjectEdit CapturePrefabObject(out Vector3 pivot)
        {
            pivot = Vector3.zero;
            var editor = _instance;
            var target = GetSelectedAnimationTarget(true);
            if (editor == null || !editor.IsAvailable || target == null || target.IsLight || editor._selectedTransforms.Count != 1)
                return null;
            var t = editor._selectedTransform;
            // Package the complete effective object state.
            var existing = editor._document.Objects.FirstOrDefault(o => o.TargetKey == target.Key);
            var edit = existing == null ? new SPTVFXWorldObjectEdit { TargetKey = target.Key, TargetPath = target.Path, TargetName = target.Name } : PrefabData.Clone(existing);
            // An object that is already a clone keeps its original source fields, so a prefab of a
            // clone still points at the first native source.
            if (!edit.IsClone)
            {
                edit.SourceTargetKey = target.Key;
                edit.SourceTargetPath = target.Path;
                edit.SourceTargetName = target.Name;
            }
            edit.IsClone = true;
            edit.Hidden = false;
            edit.Deleted = false;
            // World position, world rotation and lossy scale are stored in the Local fields;
            // InsertPrefab treats them as world values and rewrites them as local ones after
            // placement.
            edit.LocalPosition = (DemoVector3)t.position;
            edit.LocalRotation = (DemoQuaternion)t.rotation;
            edit.LocalScale = (DemoVector3)t.lossyScale;
            // Setting the originals equal to the current pose means the captured prefab carries no
            // pending offset.
            edit.OriginalLocalPosition = edit.LocalPosition;
            edit.OriginalLocalRotation = edit.LocalRotation;
            edit.OriginalLocalScale = edit.LocalScale;
            pivot = t.position;
            return edit;
        }
        /// <summary>
        /// Returns a copy of every document light, not only lights related to the selection.
        /// </summary>
        internal static SPTVFXWorldLightEdit[] PrefabLights() => _instance?._document.Lights.ToArray() ?? Array.Empty<SPTVFXWorldLightEdit>();
        /// <summary>
        /// Returns null when the prefab can be inserted, otherwise a message for the user.
        /// Imported, primitive and catalog objects skip the map checks; native objects need the
        /// same map and a resolvable source.
        /// </summary>
        internal static string PrefabUnavailable(DemoPrefab p)
        {
            var c = _instance;
            if (c == null || !c.IsAvailable) return "Enter isolated demo playback first.";
            var o = p.Object;
            if (o == null) return null;
            try
            {
                if (!string.IsNullOrEmpty(o.ImportedModelId))
                {
                    // Imported/authored object packages are not preview-
                    // dependent. Validate only the referenced source definition.
                    c.LoadImportedModel(o.ImportedModelId);
                    return null;
                }
                if (!string.IsNullOrEmpty(o.PrimitiveKind) || NativeObjectCatalog.IsCatalog(o.SourceTargetKey))
                    return null;
                if (!string.Equals(p.SourceMap, c._document.MapId, StringComparison.OrdinalIgnoreCase))
                    return "This native object requires map: " + p.SourceMap;
                if (c.ResolveTarget(new SPTVFXWorldObjectEdit { TargetKey = o.SourceTargetKey, TargetPath = o.SourceTargetPath, TargetName = o.SourceTargetName }) == null)
                    return "The source map object is unavailable.";
            }
            catch (Exception e) { return "Model unavailable: " + e.Message; }
            return null;
        }
        internal static void InsertPrefab(DemoPrefab p, Action addActorsAndTrack, bool initializeVehicleFinish = false)
        {
            var c = _instance;
            // PrefabUnavailable reports a message when no controller exists, so c is non-null past
            // this throw.
            var problem = PrefabUnavailable(p);
            if (problem != null) throw new InvalidOperationException(problem);
            // History is captured before anything changes; the catch block restores exactly this
            // state.
            var historyBefore = c.CaptureHistoryState(null);
            c.PushUndoState($"Insert prefab \"{p.Name}\"");
            try
            {
                if (p.Object != null)
                {
                    var edit = p.Object;
                    // The prefab's stored pose is read before spawning, so placement uses the
                    // captured world values.
                    var position = (Vector3)edit.LocalPosition; var scale = (Vector3)edit.LocalScale; var rotation = (Quaternion)edit.LocalRotation;
                    var t = c.SpawnEditedObject(edit);
                    if (t == null) throw new InvalidOperationException("Could not create prefab geometry.");
                    c.CaptureRuntimeState(edit.TargetKey, t, true);
                    c._document.Objects.Add(edit);
                    t.SetPositionAndRotation(position, rotation);
                    // World scale becomes local by dividing per axis by the parent's lossy scale;
                    // for example, a scale of 2 under a parent scale of 4 becomes 0.5.
                    t.localScale = t.parent ? Vector3.Scale(scale, new Vector3(1/t.parent.lossyScale.x,1/t.parent.lossyScale.y,1/t.parent.lossyScale.z)) : scale;
                    t.name = p.Name; edit.TargetName = t.name; edit.TargetPath = BuildStableTargetPath(t);
                    // After placement the edit is rewritten with true local values relative to the
                    // new parent.
                    edit.LocalPosition = (DemoVector3)t.localPosition; edit.LocalRotation = (DemoQuaternion)t.localRotation; edit.LocalScale = (DemoVector3)t.localScale;
                    // The vehicle track's first key is set to the same local pose, so playback
                    // starts where the object was placed.
                    if (p.Vehicle != null) { p.Vehicle.TargetPath = edit.TargetPath; p.Vehicle.TargetName = edit.TargetName; p.Vehicle.Keys[0].Position = edit.LocalPosition; p.Vehicle.Keys[0].Rotation = edit.LocalRotation; p.Vehicle.Keys[0].Scale = edit.LocalScale; }
                    c.ApplyObjectEdit(edit, t);
                    if (initializeVehicleFinish) DrivePaintSurface.Ensure(t).InitializeCarDefaults(p.Vehicle.Drive.Paint);
                    // Select the prefab root like a newly created object.
                    c.SelectCreatedObject(t, edit.TargetKey);
                }
                foreach (var src in p.Lights)
                {
                    // Each light is added to the document before it is spawned, so a failed spawn
                    // leaves it in the document until the history restore below removes it.
                    c._document.Lights.Add(src); if (c.SpawnLight(src) == null) throw new InvalidOperationException("Could not create prefab light.");
                }
                // The caller's actor and track step runs inside the try block, so its failures
                // roll back the whole insertion too.
                addActorsAndTrack();
                c.MarkDirty($"Prefab inserted: {p.Name}");
                // Always refresh the visible browser list after a document
                // insertion.
                SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
            }
            catch
            {
                // Clear the half-built branch before leaving the insertion.
                c.RestoreHistoryState(historyBefore, "Prefab insertion rolled back.");
                // The newest undo entry is dropped, so a failed insertion leaves no undo step
                // behind.
                if (c._undoHistory.Count > 0) c._undoHistory.RemoveAt(c._undoHistory.Count - 1);
                throw;
            }
        }
        /// <summary>
        /// True when any live renderer of the runtime object is outside the visibility-hidden set.
        /// False for a missing instance, an unknown key or no renderers.
        /// </summary>
        internal static bool RouteAudioVisible(string key)
        {
            var c = _instance; if (c == null || !c._runtimeObjects.TryGetValue(key, out var s) || s == null) return false;
            foreach (var r in s.Renderers) if (r != null && !c._visibilityHiddenRenderers.Contains(r)) return true;
            return false;
        }
        internal static UnityEngine.Transform ResolveRouteTarget(DemoTimelineTrack track)
        {
            UnityEngine.Vector3 p; UnityEngine.Quaternion r;
            // A pose must be resolvable for the track target before the runtime transform is
            // returned; light tracks always give null.
            if (track == null || track.TargetIsLight || !TryGetAnimationTargetWorldPose(track.TargetKey, track.TargetPath, track.TargetName, false, out p, out r))
                return null;
            return _instance._runtimeObjects.TryGetValue(track.TargetKey, out var s) ? s.Transform : null;
        }
        /// <summary>
        /// Any editable transform counts as a road surface unless it lies under an imported model
        /// root.
        /// </summary>
        internal static bool IsRouteRoadSurface(UnityEngine.Transform target)
            => IsEditableTransform(target) && target.GetComponentInParent<SPTVFXImportedModelRoot>() == null;
        /// <summary>
        /// Being edited means selected while a gizmo axis is being dragged or a live parameter edit
        /// is active.
        /// </summary>
        internal static bool RouteTargetBeingEdited(UnityEngine.Transform target)
            => _instance != null && _instance._selectedTransform == target && (_instance._dragAxis != SPTVFXWorldGizmoAxis.None || _instance._liveParameterEditActive);
        internal static void RefreshFinalAttachedLights()
        {
            var c = _instance;
            if (c == null || !c.IsAvailable) return;
            // Reapply attached lights so they follow their owner's final
            // transform, and resync their visual visibility.
            foreach (var light in c._document.Lights)
                if (light.Attachment != null)
                {
                    c.ApplyAttachedLight(light);
                    c.SyncLightVisualVisibility(light);
                }
        }
        /// <summary>
        /// Turns a clicked renderer into a scene-catalog template, or returns null for disabled,
        /// particle, line, trail or shadow-only renderers, useless names and anything under a
        /// Player. Origin is the name of the scene's folder; for "a/b/c.unity" it is "b".
        /// </summary>
        internal static ObjectTemplate SceneCatalogTemplate(Renderer renderer)
        {
            if (renderer == null || !renderer.enabled || renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) return null;
            var raw = PreferAuthoredObjectRoot(renderer.transform);
            if (raw == null || IsUselessTemplateName(raw.name) || raw.GetComponentInParent<Player>() != null) return null;
            Transform topLevel = raw;
            // The walk climbs to the hierarchy's top-level transform, which is then passed to
            // ObjectLightOverride.Address together with the candidate.
            while (topLevel.parent != null)
                topLevel = topLevel.parent;
            ObjectLightOverride.Address(topLevel, raw);
            return new ObjectTemplate {
                Key = $"SPTVFX_SCENE|{raw.gameObject.scene.path}",
                Path = BuildStableTargetPath(raw), Name = raw.name,
                Category = ClassifyObjectTemplate(raw, raw.name), Origin = Path.GetFileName(Path.GetDirectoryName(raw.gameObject.scene.path)) };
        }
        internal static Transform FindSceneCatalogSource(UnityEngine.SceneManagement.Scene scene, string path)
            => ResolveStableTargetPath(path, scene);
        /// <summary>
        /// Catalog progress refreshes on every call. The cached scene templates are swapped only
        /// when no build is running: all entries with the scene key prefix are replaced by
        /// SceneObjectCatalog.Entries, without re-sorting.
        /// </summary>
        internal static void RefreshCatalogIndex()
        {
            SPTVFXDemoController.RefreshCatalogProgress();
            if (SceneObjectCatalog.Building) return;
            if (_instance == null) return;
            _instance._objectTemplateCache.RemoveAll(t => t.Key.StartsWith("SPTVFX_SCENE|", StringComparison.Ordinal));
            _instance._objectTemplateCache.AddRange(SceneObjectCatalog.Entries);
            SPTVFXDemoController.RefreshWorldEditorObjectBrowser();
        }
    }
}
