/*
 * Builds and caches a catalog of renderable objects found in location scenes, and clones chosen
 * ones back out on demand. Build loads each qualifying build-settings scene additively with its
 * roots deactivated, records one template per distinct name/mesh/material combination, unloads the
 * scene, and saves progress after every scene so a stopped run can resume. ReadIndexAsync restores
 * a saved index only when its stamp matches the current game data file. Build, Load and Close
 * share a single cached source scene and take turns on one semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    using static SPTVFXWorldEditorController;

    internal static class SceneObjectCatalog
    {
        internal const string Prefix = "SPTVFX_SCENE|";
        /// <summary>
        /// Consolidated templates available to callers; filled either from the saved index or at
        /// the end of Build.
        /// </summary>
        internal static readonly List<ObjectTemplate> Entries = new List<ObjectTemplate>();
        internal static string Status = "";
        /// <summary>
        /// Guards Build against re-entry; set before the semaphore wait, so a second Build call
        /// returns at once instead of queueing.
        /// </summary>
        internal static bool Building;
        private static bool _stop;
        /// <summary>
        /// Serializes Build, Load and Close, since all of them use the single cached scene below.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Scene paths whose renderers were fully scanned; Build skips them, and they are saved
        /// with the index.
        /// </summary>
        private static readonly HashSet<string> Completed = new HashSet<string>(StringComparer.Ordinal);
        private static Scene _cached;
        /// <summary>
        /// True only when this class loaded the cached scene itself, so ReleaseCached never unloads
        /// a scene that was already open.
        /// </summary>
        private static bool _ownsCached;
        private static string _cachedPath;
        private static Task _readTask;

        internal static void Stop() { _stop = true; }
        /// <summary>
        /// Write time of globalgamemanagers, used to discard an index saved against different game
        /// data.
        /// </summary>
        private static long Stamp { get { return File.GetLastWriteTimeUtc(Path.Combine(Application.dataPath, "globalgamemanagers")).Ticks; } }
        private static string FilePath { get { return Path.Combine(Paths.CachePath, "SPTVFX-scene-objects-v3.json"); } }

        /// <summary>
        /// Memoized so the file is read at most once per session, however many callers await it.
        /// </summary>
        internal static Task ReadIndexAsync() { return _readTask ?? (_readTask = ReadIndexCore()); }

        private static async Task ReadIndexCore()
        {
            // Skips reading when entries already exist, so a finished Build is not overwritten by
            // an older file.
            if (Entries.Count > 0 || !File.Exists(FilePath)) return;
            string file = FilePath;
            long stamp = Stamp;
            try
            {
            SavedIndex saved = await Task.Run(new Func<SavedIndex>(() =>
            {
                SavedIndex parsed = JsonConvert.DeserializeObject<SavedIndex>(File.ReadAllText(file));
                // Consolidation runs on the worker thread, and only for an index whose stamp
                // matches.
                if (parsed != null && parsed.Stamp == stamp) parsed.Entries = Consolidate(parsed.Entries);
                return parsed;
            }));
            if (saved != null && saved.Stamp == stamp)
            {
                Entries.AddRange(saved.Entries);
                foreach (string entry in saved.Completed) Completed.Add(entry);
                return;
            }
            }
            catch (Exception e) { MELVERIOPlugin.Logger.LogWarning("Scene catalog: " + e.Message); }
        }

        internal static List<ObjectTemplate> Consolidate(IEnumerable<ObjectTemplate> source)
        {
            Func<string,string> Clean = delegate(string text)
            {
                // Strips Unity's duplicate and instance suffixes, e.g. "Barrel (3)" or "Crate
                // (Clone)" becomes "Barrel" or "Crate".
                return System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s*\((?:\d+|Clone|Instance)\)", "");
            };
            var result = new List<ObjectTemplate>();
            var seenPlacements = new HashSet<string>();
            var names = new HashSet<string>();
            foreach (ObjectTemplate item in source)
            {
                if (item == null || item.Key == null || !item.Key.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                if (!GeometryScene(item.Key.Substring(Prefix.Length))) continue;
                // Drops exact repeats of the same scene and object path before the name check.
                if (!seenPlacements.Add(item.Key + "|" + item.Path)) continue;
                string name = Clean(item.CatalogIdentity ?? item.Name);
                // Keeps only the first template per cleaned name, so many placements of one prop
                // show once.
                if (!names.Add(name)) continue;
                item.CatalogIdentity = name;
                item.Name = Clean(item.Name);
                string[] bits = item.Key.Substring(Prefix.Length).Split('/');
                // The key's path is split on '/', so "Assets/Content/Locations/Factory/..." gives
                // the origin "Factory"; shorter paths fall back to "Map objects".
                item.Origin = bits.Length > 3 ? bits[3] : "Map objects";
                if (item.Category != "LIGHTS") item.Category = NativeObjectCatalog.Classify(item.Name, "");
                result.Add(item);
            }
            return result.OrderBy(delegate(ObjectTemplate entry) { return entry.Name; }, StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static bool GeometryScene(string path)
        {
            if (!path.StartsWith("Assets/Content/Locations/", StringComparison.OrdinalIgnoreCase)) return false;
            string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
            // Rejects scenes whose file name holds a helper token, e.g. a name ending in "_sound"
            // or containing "terrain"; tokens are lowercased to match the lowercased name.
            return !new[] { "_ai", "script", "culling", "_light", "sound", "quest", "occlusion", "multiScene", "_areas", "terrain" }.Any(delegate(string token)
            {
                return name.Contains(token.ToLowerInvariant());
            });
        }

        private static async Task<Scene> SourceScene(string path)
        {
            // A scene that is already open is reused without taking ownership, so it is never
            // unloaded here.
            Scene existing = SceneManager.GetSceneByPath(path);
            if (existing.IsValid() && existing.isLoaded) return existing;
            await ReleaseCached();
            // The isolation is begun before loading and ended in ReleaseCached by the stored path.
            CatalogSceneIsolation.Begin(path);
            _cachedPath = path;
            UnityAction<Scene, LoadSceneMode> capture = delegate(Scene scene, LoadSceneMode mode)
            {
                if (!scene.path.Equals(path, StringComparison.OrdinalIgnoreCase)) return;
                _cached = scene;
                _ownsCached = true;
                // Roots are deactivated as soon as the scene reports loaded, before the load
                // operation finishes.
                foreach (GameObject root in scene.GetRootGameObjects()) root.SetActive(false);
            };
            SceneManager.sceneLoaded += capture;
            try
            {
                AsyncOperation operation = SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive);
                if (operation == null) throw new InvalidOperationException("Source scene could not load.");
                while (!operation.isDone) await Task.Yield();
                // Two more yields pass before the scene is looked up by path.
                await Task.Yield();
                await Task.Yield();
                _cached = SceneManager.GetSceneByPath(path);
                _ownsCached = true;
                if (!_cached.IsValid()) throw new InvalidOperationException("Source scene is unavailable.");
                return _cached;
            }
            catch
            {
                // Undoes the isolation and any partial load before rethrowing.
                await ReleaseCached();
                throw;
            }
            finally { SceneManager.sceneLoaded -= capture; }
        }

        private static async Task ReleaseCached()
        {
            if (_ownsCached && _cached.IsValid() && _cached.isLoaded)
            {
                AsyncOperation operation = SceneManager.UnloadSceneAsync(_cached);
                if (operation != null) while (!operation.isDone) await Task.Yield();
            }
            if (_cachedPath != null) CatalogSceneIsolation.End(_cachedPath);
            _cached = default(Scene);
            _ownsCached = false;
            _cachedPath = null;
        }

        internal static async Task Build(Action refresh)
        {
            if (Building) return;
            Building = true;
            _stop = false;
            await Gate.WaitAsync();
            await ReadIndexAsync();
            // Seeds the working set with known entries so resumed runs keep earlier results;
            // entries without an identity fall back to key plus path.
            var collected = Entries
                .GroupBy(e => e.CatalogIdentity ?? e.Key + "|" + e.Path)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            try
            {
                // Candidate scenes are those in build settings that pass GeometryScene.
                string[] paths = Enumerable.Range(0, SceneManager.sceneCountInBuildSettings)
                    .Select(SceneUtility.GetScenePathByBuildIndex)
                    .Where(GeometryScene).ToArray();
                for (int index = 0; index < paths.Length; index++)
                {
                    if (_stop) break;
                    if (Completed.Contains(paths[index])) continue;
                    Status = "Indexing maps " + (index + 1) + " / " + paths.Length + " · " + Path.GetFileNameWithoutExtension(paths[index]);
                    if (refresh != null) refresh();
                    Scene scene;
                    // A scene that fails to load is logged and skipped, and stays out of Completed
                    // so a later run retries it.
                    try { scene = await SourceScene(paths[index]); }
                    catch (Exception e) { MELVERIOPlugin.Logger.LogWarning(Status + ": " + e.Message); continue; }
                    GameObject[] roots = scene.GetRootGameObjects();
                    int count = 0;
                    foreach (Renderer renderer in roots.Where(r => r != null).SelectMany(r => r.GetComponentsInChildren<Renderer>(true)))
                    {
                        // Yields every 128 renderers so large scenes do not stall the frame, and
                        // checks for a stop request there.
                        if (++count % 128 == 0) { await Task.Yield(); if (_stop) break; }
                        ObjectTemplate template = SceneCatalogTemplate(renderer);
                        if (template == null) continue;
                        Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                        // Identity joins template name, mesh name (or renderer type when no mesh)
                        // and material names, so one prop with different materials yields separate
                        // entries.
                        string identity = template.Name + "|" + (mesh?.name ?? renderer.GetType().Name) + "|" + string.Join("|", renderer.sharedMaterials.Select(m => m?.name ?? ""));
                        template.CatalogIdentity = identity;
                        if (!collected.ContainsKey(identity)) collected.Add(identity, template);
                    }
                    await ReleaseCached();
                    AsyncOperation unload = Resources.UnloadUnusedAssets();
                    while (!unload.isDone) await Task.Yield();
                    // A scene interrupted by Stop is not marked complete and is rescanned on
                    // resume.
                    if (!_stop) Completed.Add(paths[index]);
                    // Saves after every scene so progress survives a crash or quit.
                    await SaveIndex(collected.Values.ToList());
                }
                // Consolidation happens only once, over everything collected, even when the loop
                // stopped early.
                var finished = Consolidate(collected.Values);
                await SaveIndex(finished);
                Entries.Clear();
                Entries.AddRange(finished);
                Status = Entries.Count + " indexed map objects" + (_stop ? " · paused; click Index all maps to resume" : "");
            }
            finally
            {
                // Runs on every exit path so the semaphore and cached scene are always given back.
                await ReleaseCached();
                Gate.Release();
                Building = false;
                if (refresh != null) refresh();
            }
        }

        private sealed class SavedIndex
        {
            public long Stamp;
            public List<string> Completed = new List<string>();
            public List<ObjectTemplate> Entries = new List<ObjectTemplate>();
        }

        private static Task SaveIndex(List<ObjectTemplate> entries)
        {
            // Snapshot is taken on the calling thread, copying Completed before the background
            // write.
            var snapshot = new SavedIndex { Stamp = Stamp, Completed = Completed.ToList(), Entries = entries };
            string file = FilePath;
            return Task.Run(delegate()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Writes to a temporary file then replaces the target, so a failed write leaves
                // the previous index intact.
                File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(snapshot));
                if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
                else File.Move(file + ".tmp", file);
            });
        }

        internal static async Task<GameObject> Load(string key, string address, Transform parent, CancellationToken token = default(CancellationToken))
        {
            string path = key.Substring(Prefix.Length);
            // The path must be a geometry scene and present in build settings before anything is
            // loaded.
            if (!GeometryScene(path) || !Enumerable.Range(0, SceneManager.sceneCountInBuildSettings).Select(SceneUtility.GetScenePathByBuildIndex).Contains(path))
                throw new InvalidDataException("Unrecognized source scene.");
            await Gate.WaitAsync(token);
            try
            {
                // The scene stays cached after Load, so consecutive loads from the same map reuse
                // it.
                Scene scene = await SourceScene(path);
                token.ThrowIfCancellationRequested();
                // A destroyed parent is treated as cancellation.
                if (parent == null) throw new OperationCanceledException();
                Transform source = FindSceneCatalogSource(scene, address);
                // The stored address no longer resolves, meaning the saved index is out of date.
                if (source == null) throw new InvalidDataException("This map object changed. Rebuild the map index.");
                GameObject clone = CatalogVisualClone.Create(source.gameObject, parent);
                clone.transform.localPosition = Vector3.zero;
                // The clone keeps the source's world rotation and scale, applied as local values
                // under the parent, at the parent's origin.
                clone.transform.localRotation = source.rotation;
                clone.transform.localScale = source.lossyScale;
                // Scripts, animation and audio are disabled so the copy is purely visual.
                foreach (MonoBehaviour component in clone.GetComponentsInChildren<MonoBehaviour>(true)) component.enabled = false;
                foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
                foreach (Rigidbody body in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // Clears baked lightmap references from the source scene so the clone is lit
                    // by blended light probes.
                    renderer.lightmapIndex = -1;
                    renderer.realtimeLightmapIndex = -1;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                }
                clone.SetActive(true);
                return clone;
            }
            finally { Gate.Release(); }
        }

        internal static async void Close()
        {
            // Signals any running Build to stop, then waits its turn before releasing the cached
            // scene.
            Stop();
            await Gate.WaitAsync();
            try { await ReleaseCached(); }
            finally { Gate.Release(); }
        }
    }
}
