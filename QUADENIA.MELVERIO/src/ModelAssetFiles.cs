/*
 * Serves model asset reads either from loose files on disk or from entries in a "vehicles.bin"
 * bank that sits beside the models root. Each read method calls Locate. Locate turns a path under
 * a "Models" folder into a bank key and finds the bank. It returns null when the path is outside
 * "Models", when a loose model.json exists for that model, or when no bank file is present; the
 * caller then reads the disk directly. Opened banks are cached per bank path and rebuilt when the
 * file's length or UTC write time changes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QUADENIA.MELVERIO {
    internal static class ModelAssetFiles {
        /// <summary>
        /// Stamp of the bank file taken when it was parsed; a differing length or write time makes
        /// Bank parse the file again.
        /// </summary>
        private sealed class CachedBank {
            internal long Length;
            internal DateTime Modified;
            internal VehicleBank Bank;
        }

        /// <summary>
        /// Keyed by full bank path, ignoring case; only Bank touches it, under a lock on the
        /// dictionary itself.
        /// </summary>
        private static readonly Dictionary<string, CachedBank> Banks =
            new Dictionary<string, CachedBank>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks one level above root, so root "D:/Game/Models" gives "D:/Game/vehicles.bin"; if
        /// the VehicleBank constructor throws, nothing is cached and the exception reaches the
        /// caller.
        /// </summary>
        private static VehicleBank Bank(string root) {
            var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(root)), "vehicles.bin");
            var file = new FileInfo(path);
            lock (Banks) {
                if (!file.Exists) { Banks.Remove(path); return null; }
                CachedBank cached;
                if (!Banks.TryGetValue(path, out cached) || cached.Length != file.Length ||
                    cached.Modified != file.LastWriteTimeUtc) {
                    cached = new CachedBank { Length = file.Length, Modified = file.LastWriteTimeUtc,
                                              Bank = new VehicleBank(path) };
                    Banks[path] = cached;
                }
                return cached.Bank;
            }
        }

        /// <summary>
        /// Runs lazily and yields loose model folders first, then bank ids that have a model.json
        /// key and no loose folder of the same name; the bank is opened only once enumeration
        /// passes the disk folders.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> Directories(string root) {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(root)) {
                foreach (var directory in Directory.GetDirectories(root)) {
                    if (!File.Exists(Path.Combine(directory, "model.json"))) continue;
                    seen.Add(Path.GetFileName(directory));
                    yield return directory;
                }
            }
            var bank = Bank(root);
            if (bank == null) yield break;
            foreach (var key in bank.Keys) {
                if (!key.EndsWith("/model.json", StringComparison.Ordinal)) continue;
                // ValidKey guarantees at least one '/', so this takes the model id before it.
                var id = key.Substring(0, key.IndexOf('/'));
                if (seen.Add(id)) yield return Path.Combine(root, id);
            }
        }

        /// <summary>
        /// For "Models/car/textures/paint.png" the key becomes "car/textures/paint.png"; for
        /// "Models/car/model.json" it becomes "car/model.json"; the "Models" name check is
        /// case-sensitive.
        /// </summary>
        private static VehicleBank Locate(string path, out string key) {
            key = null;
            var folder = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)));
            var textures = folder.Name == "textures";
            var model = textures ? folder.Parent : folder;
            if (model?.Parent == null || model.Parent.Name != "Models" ||
                File.Exists(Path.Combine(model.FullName, "model.json"))) return null;
            key = model.Name + "/" + (textures ? "textures/" : "") + Path.GetFileName(path);
            return Bank(model.Parent.FullName);
        }

        internal static bool Exists(string path) {
            string key;
            var bank = Locate(path, out key);
            return bank == null ? File.Exists(path) : bank.Contains(key);
        }

        internal static long Length(string path) {
            string key;
            var bank = Locate(path, out key);
            // Bank lengths are the decoded sizes, not the stored compressed sizes.
            return bank == null ? new FileInfo(path).Length : bank.Length(key);
        }

        internal static byte[] ReadAllBytes(string path) {
            string key;
            var bank = Locate(path, out key);
            return bank == null ? File.ReadAllBytes(path) : bank.ReadBytes(key);
        }

        internal static Stream OpenRead(string path) {
            string key;
            var bank = Locate(path, out key);
            // Bank entries are fully read, decoded and checksum-verified before a read-only
            // MemoryStream wraps them; disk files come back as an open FileStream that the caller
            // must dispose.
            return bank == null ? (Stream)File.OpenRead(path) : new MemoryStream(bank.ReadBytes(key), false);
        }

        /// <summary>
        /// StreamReader decodes as UTF-8 unless a byte order mark says otherwise, for both loose
        /// and bank-backed streams.
        /// </summary>
        internal static string ReadAllText(string path) {
            using (var stream = OpenRead(path))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }
    }
}
