// Stands in for the game library's asset-bundle system (Diz.Resources.IEasyAssets, IEasyBundle and
// Diz.DependencyManager.DependencyGraph<T>.Token): retaining bundles and loading them completes at once. A model asked for
// is the bundle's plain prefab (the player model for the base player bundle, a box prop named after the asset for any other
// bundle, with the hand grips for a bundle under a weapons folder); the player's clips keeper holds its body clips; any other
// asset comes back as an empty object of its type (missing art is a blank placeholder).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AnimationSystem.RootMotionTable;
using Diz.DependencyManager;
using EFT;
using UnityEngine;

namespace Diz.Resources
{
    public interface IEasyBundle
    {
        string Key { get; }
    }

    public interface IEasyAssets
    {
        DependencyGraph<IEasyBundle>.Token Retain(IEnumerable<string> keys, IProgress<float> progress, CancellationToken cancellationToken);

        T GetAsset<T>(string key, string assetName = null) where T : class;
    }

    /// <summary>The plain asset store the game registers as Singleton&lt;IEasyAssets&gt;.</summary>
    public class EasyAssets : IEasyAssets
    {
        private sealed class EasyBundle : IEasyBundle
        {
            public EasyBundle(string key) { Key = key; }
            public string Key { get; }
        }

        private readonly Dictionary<string, object> _assets = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DependencyGraph<IEasyBundle>.Token Retain(IEnumerable<string> keys, IProgress<float> progress, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var bundles = (keys ?? Enumerable.Empty<string>()).Select(k => (IEasyBundle)new EasyBundle(k)).ToArray();
            return new DependencyGraph<IEasyBundle>.Token(bundles, progress);
        }

        /// <summary>The asset stored under the key, or the bundle's prefab or a blank one of the asked type made on first request.</summary>
        public T GetAsset<T>(string key, string assetName = null) where T : class
        {
            string id = key + "|" + assetName;
            if (_assets.TryGetValue(id, out object stored) && stored is T typed && !(stored is UnityEngine.Object asset && asset == null))
                return typed;
            T created;
            if (typeof(T) == typeof(GameObject))
            {
                // Kept switched off and across scene changes, as a loaded bundle's prefab is.
                GameObject prefab = string.Equals(key, PlayerModel.BaseBundle, StringComparison.OrdinalIgnoreCase)
                    ? PlayerModel.Create("PlayerSuperior")
                    : Prop(assetName ?? System.IO.Path.GetFileNameWithoutExtension(key ?? "asset"), key?.Contains("/weapons/") == true);
                prefab.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(prefab);
                created = prefab as T;
            }
            else if (typeof(T) == typeof(CharacterClipsKeeper) && key == InGameBundles.PLAYER_ANIMATION_CLIPS_KEEPER)
                created = CharacterClipsKeeper.Player() as T;
            else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                created = ScriptableObject.CreateInstance(typeof(T)) as T;
            else if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
                created = (T)Activator.CreateInstance(typeof(T));
            else
                return null;
            _assets[id] = created;
            return created;
        }

        /// <summary>A one-metre box with its renderer and collider, as a placed object of the bundle; a weapon's has the
        /// grips of the firing and the support hand (rear and front of the box).</summary>
        private static GameObject Prop(string name, bool weapon)
        {
            GameObject prop = GameObject.CreatePrimitive(PrimitiveType.Cube);
            prop.name = name;
            if (weapon)
                foreach ((string grip, float z) in new[] { ("weapon_R_IK_marker", -0.25f), ("weapon_L_IK_marker", 0.25f) })
                {
                    Transform marker = new GameObject(grip).transform;
                    marker.SetParent(prop.transform, false);
                    marker.localPosition = new Vector3(0f, -0.5f, z);
                }
            return prop;
        }
    }
}

namespace Diz.DependencyManager
{
    public class DependencyGraph<T>
    {
        /// <summary>A hold on a set of loaded nodes; loading completes at once here, disposing releases the hold.</summary>
        public class Token : IDisposable
        {
            private readonly IProgress<float> _progress;

            public Token(IReadOnlyList<T> nodes, IProgress<float> progress)
            {
                Nodes = nodes;
                _progress = progress;
            }

            public IReadOnlyList<T> Nodes { get; }
            public bool Released { get; private set; }

            public Task LoadBundles()
            {
                _progress?.Report(1f);
                return Task.CompletedTask;
            }

            public void Dispose()
            {
                Released = true;
            }
        }
    }
}
