// Stands in for the Unity engine's UnityEngine.AssetBundle and AssetBundleCreateRequest: the stand-in cannot read the engine's
// bundle files. A stand-in bundle file (a "UnityFS" line, then its asset names one a line) loads on the next frame with those
// names; any other file finishes with no bundle, as the engine reports a file it cannot read. Assets themselves are not loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
        private string[] m_AssetNames = Array.Empty<string>();

        private AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_Loaded.ToArray();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();
            if (lines.Length > 0 && lines[0] == "UnityFS")
            {
                request.m_Bundle = new AssetBundle { name = Path.GetFileName(path), m_AssetNames = lines.Skip(1).Where(l => l.Length > 0).ToArray() };
                s_Loaded.Add(request.m_Bundle);
            }
            else Debug.LogError("Unable to read header from archive file: " + path);
            StandIn.Engine.AtNextFrame(request.Complete);
            return request;
        }

        public string[] GetAllAssetNames() => (string[])m_AssetNames.Clone();
        public bool Contains(string name) => m_AssetNames.Contains(name, StringComparer.OrdinalIgnoreCase);

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            DestroyImmediate(this);
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundle m_Bundle;
        public AssetBundle assetBundle => m_Bundle;
    }
}
