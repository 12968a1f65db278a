// Stands in for the loader's plug-in registry (BepInEx.Bootstrap.Chainloader and BepInEx.PluginInfo): every created plug-in, by GUID.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance, string location)
        {
            Metadata = metadata;
            Instance = instance;
            Location = location;
        }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
        public string Location { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
