// Stands in for the game library's asset-bundle system (Diz.Resources.IEasyAssets, IEasyBundle and
// Diz.DependencyManager.DependencyGraph<T>.Token): retaining bundles and loading them completes at once, and an asset
// asked for comes back as an empty object of its type (missing art is a blank placeholder).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Diz.DependencyManager;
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

        /// <summary>The asset stored under the key, or a blank one of the asked type made on first request.</summary>
        public T GetAsset<T>(string key, string assetName = null) where T : class
        {
            string id = key + "|" + assetName;
            if (_assets.TryGetValue(id, out object stored) && stored is T typed)
                return typed;
            T created;
            if (typeof(T) == typeof(GameObject))
            {
                var placeholder = new GameObject(assetName ?? System.IO.Path.GetFileNameWithoutExtension(key ?? "asset"));
                placeholder.SetActive(false);
                created = placeholder as T;
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
                created = ScriptableObject.CreateInstance(typeof(T)) as T;
            else if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
                created = (T)Activator.CreateInstance(typeof(T));
            else
                return null;
            _assets[id] = created;
            return created;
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
