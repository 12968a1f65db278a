// Stands in for the loader's folder layout (BepInEx.Paths): every folder lies under BepInEx/ in the working directory.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
