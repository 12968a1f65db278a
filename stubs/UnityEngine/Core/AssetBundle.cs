// Stands in for the Unity engine's UnityEngine.AssetBundle and AssetBundleCreateRequest: the stand-in cannot read the engine's
// bundle files, so no bundle is ever loaded and loading one from a file finishes on the next frame with no bundle, as the
// engine reports a file it cannot read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private AssetBundle() { }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => Array.Empty<AssetBundle>();

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            Debug.LogError("Unable to read header from archive file: " + path);
            StandIn.Engine.AtNextFrame(request.Complete);
            return request;
        }

        public string[] GetAllAssetNames() => Array.Empty<string>();
        public bool Contains(string name) => false;

        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle => null;
    }
}
