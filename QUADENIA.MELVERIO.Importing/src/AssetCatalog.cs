using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>Library manifests as the plug-in reads them (model.json beside model.sptmesh).</summary>
    internal static class AssetCatalog
    {
        /// <summary>
        /// Writes the model.json manifest of a library folder, creating the folder. The folder name
        /// is the model's ID and the display name is stored as given, so readers see it unchanged.
        /// </summary>
        internal static void WriteModelMetadata(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "model.json"), JsonConvert.SerializeObject(new { FormatVersion = 1, Id = Path.GetFileName(Path.GetFullPath(folder)), Name = name, MeshFile = "model.sptmesh" }, Formatting.Indented), new UTF8Encoding(false));
        }
    }
}
