/*
 * Builds and serves a list of spawnable Tarkov objects from three sources: item templates from the
 * item factory, prefabs found by scanning the bundles named in the streaming-assets manifest, and
 * scene keys, which are passed on to SceneObjectCatalog. Build is a coroutine around one shared
 * async BuildIndex task, which fills Entries, Status, Ready and Building. The scan result goes to
 * a JSON cache keyed by the manifest's write time, so a later session with the same manifest skips
 * the scan. Load turns a catalog key back into an inert GameObject, and CatalogObjectLease holds
 * the bundle leases Load hands out until its object is destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using Diz.Resources;
using Diz.DependencyManager;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUADENIA.MELVERIO
{
    /// <summary>Lazy Tarkov bundle index, built on first request and cached on disk.</summary>
    internal static class NativeObjectCatalog
    {
        /// <summary>
        /// Key prefixes tell Load which source an entry came from; the text after the prefix is a
        /// bundle path or an item template key.
        /// </summary>
        internal const string Prefix = "SPTVFX_BUNDLE|";
        internal const string ItemPrefix = "SPTVFX_ITEM|";
        /// <summary>
        /// Holds sorted bundle-scan results only, replaced as a whole at the end of a successful
        /// BuildIndex and left as it was when a build fails; item entries are not stored here
        /// because Items() produces them fresh on each call.
        /// </summary>
        internal static readonly List<SPTVFXWorldEditorController.ObjectTemplate> Entries = new List<SPTVFXWorldEditorController.ObjectTemplate>();
        /// <summary>
        /// Ready becomes true only after a successful build, Building is true while the task runs,
        /// and Status holds progress text, the entry count or the error message.
        /// </summary>
        internal static bool Ready;
        internal static bool Building;
        internal static string Status = "";
        /// <summary>
        /// True for any of the three prefixes Load can route; a null key gives false.
        /// </summary>
        internal static bool IsCatalog(string key)
        {
            return key != null && (key.StartsWith(Prefix, StringComparison.Ordinal) || key.StartsWith(ItemPrefix, StringComparison.Ordinal) || key.StartsWith("SPTVFX_SCENE|", StringComparison.Ordinal));
        }
        /// <summary>
        /// Lazily yields one entry per item template that has a prefab path, and nothing at all if
        /// the item factory or its template table is not available yet. Names come from
        /// localization, falling back to the template's own name when the lookup is blank or
        /// returns the query text itself.
        /// </summary>
        internal static IEnumerable<SPTVFXWorldEditorController.ObjectTemplate> Items()
        {
            var factory = Singleton<ItemFactory>.Instance;
            if (factory?.ItemTemplates == null)
            {
                yield break;
            }
            foreach (var pair in factory.ItemTemplates)
            {
                var template = pair.Value;
                if (string.IsNullOrWhiteSpace(template?.Prefab?.path))
                {
                    continue;
                }
                var name = LocalizationExtensions.Localized(pair.Key + " Name");
                if (string.IsNullOrWhiteSpace(name) || name == pair.Key + " Name")
                {
                    name = template.Name ?? template._name;
                }
                var category = template is WeaponTemplate ? "WEAPONS" : "ITEMS";
                // Walks the whole type hierarchy, so any template deriving from a type named
                // ModTemplate is filed as PARTS, overriding WEAPONS.
                for (var type = template.GetType(); type != null; type = type.BaseType)
                {
                    if (type.Name == "ModTemplate")
                    {
                        category = "PARTS";
                    }
                }
                yield return new SPTVFXWorldEditorController.ObjectTemplate { Key = ItemPrefix + pair.Key, Name = name, Path = template.Prefab.path, Origin = "Tarkov items", Category = category };
            }
        }
        /// <summary>
        /// Chooses a category from the asset path first, then from words in the name. CamelCase is
        /// split and every run of letters becomes a word, so "OldCarSeat" gives {old, car, seat};
        /// the PROPS list is checked before VEHICLES, so that name lands in PROPS. "wall_01_b"
        /// gives {wall, b} and lands in ARCH. Names matching no list also fall back to PROPS.
        /// </summary>
        internal static string Classify(string name, string path = "")
        {
            path = (path ?? "").ToLowerInvariant();
            var words = new HashSet<string>(Regex.Matches(Regex.Replace(name ?? "", "([a-z])([A-Z])", "$1 $2").ToLowerInvariant(), "[a-z]+").Cast<Match>().Select(m => m.Value));
            // Mods are tested before the broader /items/ check because their paths also contain
            // /items/.
            if (path.Contains("/items/mods/"))
            {
                return "PARTS";
            }
            if (path.Contains("/weapons/usable_items/") || path.Contains("/items/"))
            {
                return "ITEMS";
            }
            if (path.Contains("/weapons/"))
            {
                return "WEAPONS";
            }
            bool any(params string[] tokens)
            {
                return tokens.Any(words.Contains);
            }
            if (any("debris", "rubble", "decal", "sign", "poster", "wheel", "tire", "seat", "chair", "table", "carpet", "switch"))
            {
                return "PROPS";
            }
            if (any("car", "truck", "vehicle", "bus", "forklift", "tractor", "trailer", "van", "apc", "plane", "helicopter", "tank"))
            {
                return "VEHICLES";
            }
            if (any("tree", "bush", "grass", "rock", "stone", "branch", "stump", "boulder"))
            {
                return "NATURE";
            }
            if (any("lamp", "light", "lantern", "chandelier"))
            {
                return "LIGHTS";
            }
            if (any("wall", "floor", "ceiling", "roof", "door", "window", "stair", "stairs", "fence", "building", "column", "beam"))
            {
                return "ARCH";
            }
            return "PROPS";
        }
        /// <summary>
        /// Bundle folder under streaming assets; the Windows.json manifest lives here, and manifest
        /// keys are paths relative to it.
        /// </summary>
        private static string Root => Path.Combine(Application.streamingAssetsPath, "Windows");
        private static string Cache => Path.Combine(Paths.CachePath, "SPTVFX-object-index-v3.json");
        /// <summary>
        /// Shape of the cache file: the manifest timestamp the scan ran against, plus the entries
        /// it produced.
        /// </summary>
        internal sealed class Index
        {
            public long Stamp;
            public List<SPTVFXWorldEditorController.ObjectTemplate> Entries = new List<SPTVFXWorldEditorController.ObjectTemplate>();
        }
        /// <summary>
        /// Starts the shared build if none is running and waits for it; callers arriving mid-build
        /// join the same task. It finishes whether the build succeeded or failed, so callers check
        /// Ready afterward.
        /// </summary>
        internal static IEnumerator Build()
        {
            if (Ready)
            {
                yield break;
            }
            var task = _buildTask ?? (_buildTask = BuildIndex());
            while (!task.IsCompleted)
            {
                yield return null;
            }
        }
        private static System.Threading.Tasks.Task _buildTask;
        /// <summary>
        /// Reuses the cached index when its stamp equals the manifest's last-write ticks. Otherwise
        /// it loads each filtered bundle in turn, collects its prefabs and rewrites the cache.
        /// </summary>
        private static async System.Threading.Tasks.Task BuildIndex()
        {
            Building = true;
            var collected = new List<SPTVFXWorldEditorController.ObjectTemplate>();
            try
            {
                var manifest = Path.Combine(Root, "Windows.json");
                var cache = Cache;
                var stamp = File.GetLastWriteTimeUtc(manifest).Ticks;
                Index saved = null;
                // A missing, unreadable or malformed cache counts as no cache and leads to a
                // rescan.
                try
                {
                    saved = await System.Threading.Tasks.Task.Run(() => File.Exists(cache) ? JsonConvert.DeserializeObject<Index>(File.ReadAllText(cache)) : null);
                }
                catch
                {
                }
                if (saved?.Stamp == stamp)
                {
                    foreach (var entry in saved.Entries)
                    {
                        // Categories are recomputed instead of taken from the cache, so changes to
                        // Classify apply without a rescan.
                        entry.Category = Classify(entry.Name, entry.Path);
                        collected.Add(entry);
                    }
                }
                else
                {
                    // Only keys under assets/content/ are scanned; item and weapon folders are
                    // left out here since Items() covers items from templates, and several other
                    // folders are excluded by name.
                    var keys = await System.Threading.Tasks.Task.Run(() => JObject.Parse(File.ReadAllText(manifest)).Properties().Select(p => p.Name).Where(k => k.StartsWith("assets/content/", StringComparison.OrdinalIgnoreCase) && !k.Contains("/items/") && !k.Contains("/weapons/") && !k.Contains("/characters/") && !k.Contains("/hands/") && !k.Contains("/commonprefabs/") && !k.Contains("muzzleflash") && !k.Contains("/audio/") && !k.Contains("/voice/") && !k.Contains("/textures/") && !k.Contains("/animations/") && !k.Contains("/pocketmap/")).ToArray());
                    for (var i = 0; i < keys.Length; i++)
                    {
                        var key = keys[i];
                        string file;
                        // Keys with .. or a rooted path are skipped so the combined path stays
                        // under Root; keys with no file on disk are skipped too.
                        if (key.Contains("..") || Path.IsPathRooted(key) || !File.Exists(file = Path.Combine(Root, key.Replace('/', Path.DirectorySeparatorChar))))
                        {
                            continue;
                        }
                        Status = "Indexing Tarkov assets " + (i + 1) + " / " + keys.Length;
                        // Status changes for every key, but the progress UI is refreshed only
                        // every 32 keys.
                        if (i % 32 == 0)
                        {
                            SPTVFXDemoController.RefreshCatalogProgress();
                        }
                        // A bundle the game already has loaded is reused and, not being owned, is
                        // never unloaded here; only bundles this loop loaded are unloaded in
                        // finally.
                        var bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == key);
                        var owned = bundle == null;
                        try
                        {
                            if (owned)
                            {
                                var request = AssetBundle.LoadFromFileAsync(file);
                                while (!request.isDone)
                                {
                                    await System.Threading.Tasks.Task.Yield();
                                }
                                bundle = request.assetBundle;
                            }
                            if (bundle == null)
                            {
                                continue;
                            }
                            // Generated prefabs are skipped, as are names starting Rand_loot_,
                            // ending _planner, or containing collider or trigger.
                            foreach (var name in bundle.GetAllAssetNames().Where(n => n.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) && !n.EndsWith(".generated.prefab", StringComparison.OrdinalIgnoreCase)))
                            {
                                var display = Path.GetFileNameWithoutExtension(name);
                                if (display.StartsWith("Rand_loot_", StringComparison.OrdinalIgnoreCase) || display.EndsWith("_planner", StringComparison.OrdinalIgnoreCase) || display.IndexOf("collider", StringComparison.OrdinalIgnoreCase) >= 0 || display.IndexOf("trigger", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    continue;
                                }
                                collected.Add(new SPTVFXWorldEditorController.ObjectTemplate { Key = Prefix + key, Path = name, Name = display, Category = Classify(display, name), Origin = "Tarkov assets" });
                            }
                        }
                        finally
                        {
                            if (owned && bundle != null)
                            {
                                // Unload(true) frees the bundle together with any assets loaded
                                // from it; only asset names were read here.
                                bundle.Unload(true);
                            }
                        }
                        // Gives control back between bundles so a long scan is spread out instead
                        // of running in one go.
                        await System.Threading.Tasks.Task.Yield();
                    }
                    var json = JsonConvert.SerializeObject(new Index { Stamp = stamp, Entries = collected });
                    await System.Threading.Tasks.Task.Run(() => { Directory.CreateDirectory(Path.GetDirectoryName(cache)); File.WriteAllText(cache, json); });
                }
                // Case-insensitive name sort, applied to cached and freshly scanned entries alike.
                collected.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
                Entries.Clear();
                Entries.AddRange(collected);
                Ready = true;
                Status = Entries.Count + " Tarkov assets";
            }
            catch (Exception ex)
            {
                // On failure Entries and Ready keep their previous values and Status carries the
                // error.
                Status = "Asset index: " + ex.Message;
                MELVERIOPlugin.Logger.LogWarning(Status);
            }
            finally
            {
                Building = false;
                // Clearing the task lets a later Build start a fresh attempt, for example after a
                // failure.
                _buildTask = null;
            }
        }
        /// <summary>
        /// Resolves a catalog key to a spawned object under parent. Scene and item keys are
        /// forwarded. Bundle keys retain the bundle through IEasyAssets, look up the prefab by file
        /// name without extension, clone it, and switch off scripts, animators, audio and physics
        /// so the clone is a static visual. On success the bundle lease is appended to leases and
        /// the caller owns it; on any exception, cancellation included, finally disposes it.
        /// </summary>
        internal static async System.Threading.Tasks.Task<GameObject> Load(string key, string asset, Transform parent, List<IDisposable> leases, CancellationToken token)
        {
            if (key?.StartsWith("SPTVFX_SCENE|", StringComparison.Ordinal) == true)
            {
                return await SceneObjectCatalog.Load(key, asset, parent, token);
            }
            if (key?.StartsWith(ItemPrefix, StringComparison.Ordinal) == true)
            {
                return await SPTVFXDemoController.CreateCatalogItem(key.Substring(ItemPrefix.Length), parent, leases, token);
            }
            if (key == null || !key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Invalid catalog asset.");
            }
            var bundle = key.Substring(Prefix.Length);
            // Applies the same .. and rooted-path rejection as BuildIndex, and also refuses an
            // empty asset name.
            if (bundle.Contains("..") || Path.IsPathRooted(bundle) || string.IsNullOrWhiteSpace(asset))
            {
                throw new InvalidDataException("Invalid catalog address.");
            }
            var easy = Singleton<IEasyAssets>.Instance ?? throw new InvalidOperationException("Tarkov assets are not ready.");
            var loadToken = easy.Retain(new[] { bundle }, null, token);
            // The lease is null when the retain token is not IDisposable, and then nothing is
            // tracked or disposed.
            var lease = loadToken as IDisposable;
            try
            {
                await loadToken.LoadBundles();
                token.ThrowIfCancellationRequested();
                var prefab = easy.GetAsset<GameObject>(bundle, Path.GetFileNameWithoutExtension(asset));
                if (prefab == null)
                {
                    throw new InvalidDataException("No spawnable model in " + asset);
                }
                var clone = CatalogVisualClone.Create(prefab, parent);
                foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    behaviour.enabled = false;
                }
                foreach (var animator in clone.GetComponentsInChildren<Animator>(true))
                {
                    animator.fireEvents = false;
                    animator.enabled = false;
                }
                foreach (var source in clone.GetComponentsInChildren<AudioSource>(true))
                {
                    source.enabled = false;
                }
                foreach (var body in clone.GetComponentsInChildren<Rigidbody>(true))
                {
                    body.isKinematic = true;
                    body.useGravity = false;
                }
                clone.SetActive(true);
                leases.Add(lease);
                // Nulling the local hands ownership to leases and keeps finally from disposing a
                // lease that is now in use.
                lease = null;
                return clone;
            }
            finally
            {
                lease?.Dispose();
            }
        }
    }
    /// <summary>
    /// Component holding the bundle leases and cancellation source for one loaded object; its
    /// Leases list is the kind Load appends to.
    /// </summary>
    internal sealed class CatalogObjectLease : MonoBehaviour
    {
        internal readonly List<IDisposable> Leases = new List<IDisposable>();
        internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
        /// <summary>
        /// Disposes each lease, skipping nulls, then clears the list so a second call disposes
        /// nothing again.
        /// </summary>
        internal void ReleaseResources()
        {
            foreach (var lease in Leases)
            {
                lease?.Dispose();
            }
            Leases.Clear();
        }
        /// <summary>
        /// Cancels any pending load first, waits one yield, then releases the leases and disposes
        /// the token source.
        /// </summary>
        private async void OnDestroy()
        {
            Cancellation.Cancel();
            await System.Threading.Tasks.Task.Yield();
            ReleaseResources();
            Cancellation.Dispose();
        }
    }
}
