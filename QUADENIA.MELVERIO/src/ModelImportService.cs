/*
 * Imports GLB or FBX models into a local model library by running an external converter process,
 * and removes imported models again. Options are snapshotted through a JSON round trip, validated
 * and normalized by ValidateOptions, and written as request.json into a staging folder. RunHelper
 * launches the converter on that request, relays its JSON progress lines and enforces time and
 * memory limits. Import checks the converter's outputs, then picks a unique display name and
 * folder ID under a library-wide lock file, writes model.json and import.json, and moves the
 * staging folder into place. Deletion checks provenance before and under the same lock, moves the
 * folder to a quarantine name, deletes its contents, and tries to move it back if removal fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Holds no state of its own. Concurrent imports and deletions in one library coordinate only
    /// through the .import-name.lock file taken by AcquireLibraryCommitLock.
    /// </summary>
    internal static class ModelImportService
    {
        /// <summary>
        /// MaximumSourceBytes caps the model file at 256 MiB in ValidateOptions.
        /// MaximumRequestBytes (4 MiB) caps the request.json written for the converter and the
        /// inspection and motion reports read back.
        /// </summary>
        internal const long MaximumSourceBytes = 256L * 1024 * 1024;        internal const long MaximumRequestBytes = 4L * 1024 * 1024;
        /// <summary>
        /// Returns the normalized requested name if no known model already uses it, compared
        /// case-insensitively; otherwise it appends or increments a " (n)" suffix. Taken names come
        /// from the Name field of each library folder's model.json, and from
        /// "&lt;folder&gt;/model.json" entries in a vehicles.bin beside the library. For example, a
        /// taken "Car" yields "Car (1)", and a taken "Car (3)" yields "Car (4)" if that is free.
        /// </summary>
        internal static string SuggestAvailableName(string libraryDirectory, string requestedName)
        {
            // NormalizeDisplayName throws for names over 120 characters or containing control
            // characters, and turns an empty name into "Model", so later comparisons use the
            // trimmed form.
            string baseName = NormalizeDisplayName(requestedName), importerOwnedDirectory = Path.GetFullPath(libraryDirectory);
            // Display names compare ignoring case, but folder names compare exactly. They are used
            // only to let a loose folder's manifest shadow a bank entry for the same folder.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase), folders = new HashSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(importerOwnedDirectory))
                foreach (string folder in Directory.EnumerateDirectories(importerOwnedDirectory))
                {
                    // Skips every name starting ".import-", which covers the staging folders of
                    // running imports and the quarantine folders of running deletions.
                    if (Path.GetFileName(folder).StartsWith(".import-", StringComparison.OrdinalIgnoreCase)) continue;
                    string manifest = Path.Combine(folder, "model.json");
                    FileInfo info = new FileInfo(manifest);
                    // A folder without a manifest neither adds a name nor hides a bank entry of
                    // the same folder name.
                    if (!info.Exists) continue;
                    folders.Add(Path.GetFileName(folder));
                    // A manifest over 1 MiB still marks its folder as present, but its name is not
                    // read.
                    if (info.Length <= 1048576L) AddLibraryName(names, File.ReadAllText(manifest));
                }
            // vehicles.bin is looked for in the library's parent directory, or in the library
            // itself when the library has no parent.
            string vehicleBanks = Path.Combine(new DirectoryInfo(importerOwnedDirectory).Parent?.FullName ?? importerOwnedDirectory, "vehicles.bin");
            if (File.Exists(vehicleBanks))
            {
                VehicleBank bank = new VehicleBank(vehicleBanks);
                // The EndsWith test guarantees a '/' exists, so IndexOf never returns -1;
                // "truck/model.json" yields the folder "truck".
                foreach (string entry in bank.Keys.Where(key => key.EndsWith("/model.json", StringComparison.Ordinal)))
                    if (!folders.Contains(entry.Substring(0, entry.IndexOf('/'))) && bank.Length(entry) <= 1048576L)
                        AddLibraryName(names, Encoding.UTF8.GetString(bank.ReadBytes(entry)));
            }
            // The common case: an unused name is returned exactly as normalized, with no suffix.
            if (!names.Contains(baseName)) return baseName;
            string prefix = baseName; long suffix = 1;
            // The lazy prefix, required whitespace and trailing parenthesized digits split "Car
            // (2)" into prefix "Car" and number 2, so the search starts at 3 instead of producing
            // "Car (2) (1)".
            Match existing = Regex.Match(baseName, @"^(.+?)\s+\(([0-9]+)\)$", RegexOptions.CultureInvariant);
            if (existing.Success)
            {
                prefix = existing.Groups[1].Value.TrimEnd();
                // If the digits overflow a long, or equal long.MaxValue, the suffix stays at 1
                // rather than overflowing.
                if (long.TryParse(existing.Groups[2].Value, out long parsed) && parsed < long.MaxValue) suffix = parsed + 1;
            }
            // Every candidate ends in a different " (n)" marker, so names.Count + 1 attempts
            // always include one name that the set cannot already hold. The wrap from
            // long.MaxValue back to 1 keeps the increment from overflowing.
            for (int attempt = 0; attempt <= names.Count; attempt++, suffix = suffix == long.MaxValue ? 1 : suffix + 1)
            {
                string marker = " (" + suffix.ToString(CultureInfo.InvariantCulture) + ")", candidate;
                // Keeps the result within the same 120-character limit that NormalizeDisplayName
                // enforces. A 118-character prefix with " (1)" keeps 116 prefix characters.
                int keep = Math.Min(prefix.Length, 120 - marker.Length);
                // Drops the high half of a surrogate pair that the cut would otherwise split from
                // its low half.
                if (keep > 0 && char.IsHighSurrogate(prefix[keep - 1])) keep--;
                // TrimEnd stops a cut that ends on a space from producing a double space before
                // the marker.
                candidate = prefix.Substring(0, keep).TrimEnd() + marker;
                if (!names.Contains(candidate)) return candidate;
            }
            throw new IOException("Could not choose a unique model name. Enter a different name and try again.");
        }

        /// <summary>
        /// Adds the trimmed Name of one manifest. Malformed JSON is ignored, so one broken manifest
        /// cannot block naming, and MaxDepth limits how deeply nested input is parsed.
        /// </summary>
        private static void AddLibraryName(HashSet<string> names, string json)
        {
            try
            {
                LibraryDisplayName value = JsonConvert.DeserializeObject<LibraryDisplayName>(json, new JsonSerializerSettings { MaxDepth = 8 });
                if (!string.IsNullOrWhiteSpace(value?.Name)) names.Add(value.Name.Trim());
            }
            catch (JsonException) { }
        }

        /// <summary>
        /// Binds only Name; all other manifest properties are ignored.
        /// </summary>
        private sealed class LibraryDisplayName { public string Name { get; set; } }

        /// <summary>
        /// Blank input becomes "Model"; otherwise the trimmed name must be at most 120 characters
        /// with no control characters.
        /// </summary>
        private static string NormalizeDisplayName(string name)
        {
            name = string.IsNullOrWhiteSpace(name) ? "Model" : name.Trim();
            if (name.Length > 120 || name.Any(char.IsControl)) throw new ArgumentException("Use a model name of up to 120 characters.");
            return name;
        }

        /// <summary>
        /// The returned open stream is the lock: it holds .import-name.lock with FileShare.None,
        /// and the caller's using block releases it. Only sharing or lock violations are retried,
        /// every 50 ms for up to 30 seconds; any other IOException propagates at once.
        /// </summary>
        private static FileStream AcquireLibraryCommitLock(string library, CancellationToken cancellation)
        {
            Stopwatch wait = Stopwatch.StartNew();
            for (;;)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    return new FileStream(Path.Combine(library, ".import-name.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                // 32 and 33 are the Windows sharing and lock violations; elsewhere a held lock
                // reports EWOULDBLOCK (11 on Linux).
                catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33 || (!OperatingSystem.IsWindows() && ex.HResult == 11))
                {
                    if (wait.Elapsed.TotalSeconds >= 30.0) throw new TimeoutException("Another model import is still updating this library. Try again when it finishes.");
                    // WaitOne returns true only when the token is cancelled, so this pause also
                    // wakes immediately on cancellation.
                    if (cancellation.WaitHandle.WaitOne(50)) cancellation.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Runs the same checks as DeleteImportedModel without taking the lock or touching files,
        /// and maps their expected failures to false. Other exception types still propagate, and a
        /// true result can change before Delete runs.
        /// </summary>
        internal static bool CanDeleteImportedModel(string libraryDirectory, string id)
        {
            try
            {
                ValidateImportedModelDeletion(libraryDirectory, id);
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (JsonException) { return false; }
            catch (NotSupportedException) { return false; }
        }

        /// <summary>
        /// Validates first, then under the library lock validates again, proves each file can be
        /// opened exclusively, renames the folder to a quarantine name, and deletes its contents
        /// there. On failure it tries to rebuild the metadata and move the folder back.
        /// </summary>
        internal static void DeleteImportedModel(string libraryDirectory, string id)
        {
            // This first pass runs outside the lock and provides the canonical library path to
            // lock.
            ImportedModelDeletion preflight = ValidateImportedModelDeletion(libraryDirectory, id);
            // The lock stays held for the whole removal, including any restore, so imports and
            // deletions that take the same lock cannot change the library meanwhile.
            using (AcquireLibraryCommitLock(preflight.Library, CancellationToken.None))
            {

            // Checks again under the lock because the folder may have changed while waiting. From
            // here on, only this result's file list and metadata bytes are used.
            ImportedModelDeletion current = ValidateImportedModelDeletion(preflight.Library, id);
            // The exclusive opens only test that no other process holds the files; the finally
            // releases them all before anything is moved or deleted.
            List<FileStream> locks = new List<FileStream>();
            try
            {
                foreach (string file in current.Files)
                {
                    // Read-only files are rejected here, before the folder is moved, rather than
                    // failing halfway through deletion.
                    if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                        throw new IOException("The imported model contains a read-only file. Make its library files writable and try Delete again.");
                    // FileShare.None fails if any other handle is open on the file, which turns
                    // into the "in use" error below.
                    locks.Add(new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                }
            }
            catch (IOException ex) { throw new IOException("The imported model is in use or cannot be removed. Close applications using its library files and try again. No model files were deleted.", ex); }
            catch (UnauthorizedAccessException ex) { throw new IOException("The imported model's library files are not writable. No model files were deleted.", ex); }
            finally { foreach (FileStream file in locks) file.Dispose(); }

            // The ".import-" prefix hides the quarantine from SuggestAvailableName, and the GUID
            // keeps two removals of one ID from clashing.
            string quarantine = Path.Combine(current.Library, ".import-delete-" + id + "-" + Guid.NewGuid().ToString("N"));
            RequireDirectChild(current.Library, quarantine);
            // Records whether the rename happened, so the catch knows whether there is anything to
            // move back.
            bool movedIntoQuarantine = false;
            try
            {
                // Removes this exact directory from library enumeration before its contents are deleted.
                Directory.Move(current.Target, quarantine);
                movedIntoQuarantine = true;
                // Inspects the moved tree again, repeating the link, count, depth and containment
                // checks, and takes its file list from the quarantine path.
                Tuple<string[], string[]> retained = InspectDeletionTree(quarantine);
                foreach (string file in retained.Item1)
                {
                    string name = Path.GetFileName(file);
                    // Keeps the three top-level metadata files until everything else is gone, so a
                    // failure midway still leaves a folder that validates as an imported model and
                    // can be restored.
                    if (Path.GetDirectoryName(file) == quarantine && (name == "model.json" || name == "import.json" || name == "model.sptmesh")) continue;
                    File.Delete(file);
                }
                // Longest paths go first, so children are removed before their parents. The
                // non-recursive Delete fails if anything unexpected remains.
                foreach (string directory in retained.Item2.OrderByDescending(p => p.Length)) Directory.Delete(directory, false);
                // The mesh goes first and model.json last, so the manifest survives as long as
                // possible. File.Delete does not throw for a file that is already gone.
                File.Delete(Path.Combine(quarantine, "model.sptmesh"));
                File.Delete(Path.Combine(quarantine, "import.json"));
                File.Delete(Path.Combine(quarantine, "model.json"));
                // Non-recursive, so a file that appeared during removal makes this throw and
                // triggers the restore path.
                Directory.Delete(quarantine, false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // If the rename itself failed, nothing was changed, and control falls through to
                // the general error below.
                if (movedIntoQuarantine && Directory.Exists(quarantine))
                {
                    try
                    {
                        // Repeats the tree checks before moving anything back; if they throw, the
                        // files stay in quarantine and the message reports where.
                        InspectDeletionTree(quarantine);
                        // Restore the model's metadata without overwriting files that still exist.
                        RestoreMissingDeletionMetadata(quarantine, "model.json", current.Manifest);
                        // Uses the exact bytes read during validation, so a restored folder passes
                        // the same provenance check again.
                        RestoreMissingDeletionMetadata(quarantine, "import.json", current.ImportRecord);
                        // Restore only if nothing replaced the original path in the meantime.
                        if (Directory.Exists(current.Target)) throw new IOException("The original model folder was replaced while removal was running.");
                        Directory.Move(quarantine, current.Target);
                    }
                    catch (Exception restore) when (restore is IOException || restore is UnauthorizedAccessException)
                    {
                        // The restore failure's text is appended, and the original removal error
                        // is kept as the inner exception.
                        throw new IOException("Model removal could not finish. Its remaining files are preserved at '" + quarantine + "'. " + restore.Message, ex);
                    }
                }
                // Reached after a successful restore and also when the rename never happened;
                // either way the model folder is back at its original path.
                throw new IOException("Model removal could not finish. Close applications using its library files and try Delete again; original source files were not touched.", ex);
            }

            }
        }

        /// <summary>
        /// Accepts only a valid ID naming a direct, link-free child of a local, existing, non-root
        /// library. That child must hold bounded metadata proving the importer wrote it, and must
        /// not also be listed in vehicles.bin. The raw metadata bytes are returned for use in a
        /// restore.
        /// </summary>
        private static ImportedModelDeletion ValidateImportedModelDeletion(string libraryDirectory, string id)
        {
            if (!SPTVFXImportedModelData.ValidId(id)) throw new ArgumentException("Only a valid imported model ID can be removed.");
            DirectoryInfo info = new DirectoryInfo(Path.GetFullPath(libraryDirectory));
            // Trailing separators are trimmed so later prefix and parent comparisons line up.
            string library = info.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Parent == null rejects a drive root, and the "\\" prefix rejects UNC network paths.
            if (info.Parent == null || library.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(library)) throw new IOException("The local model library is unavailable.");
            RequireNoDirectoryLinks(library);
            // GetFullPath resolves any ".." parts first, so RequireDirectChild compares the real
            // location.
            string target = Path.GetFullPath(Path.Combine(library, id));
            RequireDirectChild(library, target);
            if (!Directory.Exists(target)) throw new IOException("This imported model is no longer in the library.");
            // Only the file list is kept, for the exclusive-open check; directories are found
            // again after the rename.
            Tuple<string[], string[]> retained = InspectDeletionTree(target);

            string vehicleBanks = Path.Combine(new DirectoryInfo(library).Parent?.FullName ?? library, "vehicles.bin");
            if (File.Exists(vehicleBanks))
            {
                if ((File.GetAttributes(vehicleBanks) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked vehicle banks cannot be checked for safe removal.");
                // A folder whose ID also appears in the bank is refused even though a loose folder
                // exists, so bundled content is never removed here.
                if (new VehicleBank(vehicleBanks).Contains(id + "/model.json")) throw new IOException("Bundled models and their loose overrides cannot be uninstalled through the imported-model library.");
            }
            // The manifest may be at most 64 KiB and the import record at most 8 MiB.
            byte[] retainedManifest = ReadDeletionMetadata(target, "model.json", 64 * 1024), retainedRecord = ReadDeletionMetadata(target, "import.json", 8 * 1024 * 1024);
            JsonSerializerSettings reader = new JsonSerializerSettings { MaxDepth = 16 };
            DeletionManifest manifest; DeletionImportRecord record;
            try
            {
                manifest = JsonConvert.DeserializeObject<DeletionManifest>(Encoding.UTF8.GetString(retainedManifest), reader);
                record = JsonConvert.DeserializeObject<DeletionImportRecord>(Encoding.UTF8.GetString(retainedRecord), reader);
            }
            catch (JsonException ex) { throw new IOException("This model's import provenance is invalid. Its files were not removed.", ex); }
            // Each condition matches what Import writes. A null manifest or record fails through
            // the ?. operators, and a manifest with FormatVersion 2 or a record whose Result.Id
            // differs is refused.
            if (manifest?.FormatVersion != 1 || manifest.Id != id || manifest.MeshFile != "model.sptmesh" || record?.Version != 1 || record.Result?.Id != id) throw new IOException("This folder is not a verified user-imported model. It was not removed.");
            // The raw bytes, not the parsed objects, are kept so a restore can write back
            // identical files.
            return new ImportedModelDeletion { Library = library, Target = target, Files = retained.Item1, Manifest = retainedManifest, ImportRecord = retainedRecord };
        }

        /// <summary>
        /// Files under 2 bytes, too short to hold even "{}", or over the given maximum are rejected
        /// before anything is read.
        /// </summary>
        private static byte[] ReadDeletionMetadata(string target, string name, int maximum)
        {
            string path = Path.Combine(target, name);
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length < 2 || info.Length > maximum) throw new IOException("This model has no valid import provenance and cannot be removed through the importer.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Binds only the manifest fields that deletion checks.
        /// </summary>
        private sealed class DeletionManifest { public int FormatVersion { get; set; } public string Id { get; set; } public string MeshFile { get; set; } }
        /// <summary>
        /// Binds only the version and the result ID recorded by Import.
        /// </summary>
        private sealed class DeletionImportRecord { public int Version { get; set; } public ModelImportResult Result { get; set; } }
        /// <summary>
        /// Carries the canonical library path, the target folder, the files to test, and the
        /// metadata bytes from validation to deletion and restore.
        /// </summary>
        private sealed class ImportedModelDeletion { internal string Library, Target; internal string[] Files; internal byte[] Manifest, ImportRecord; }

        /// <summary>
        /// Compares the target's parent with the library, ignoring case and trailing separators.
        /// With library C:\Lib, C:\Lib\a passes but C:\Lib\a\b fails, because its parent is
        /// C:\Lib\a.
        /// </summary>
        private static void RequireDirectChild(string library, string target)
        {
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(target))?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), library.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) throw new IOException("The model folder must be directly inside its library.");
        }

        /// <summary>
        /// Walks every ancestor up to the root; any missing folder or reparse point on the chain is
        /// rejected.
        /// </summary>
        private static void RequireNoDirectoryLinks(string path)
        {
            for (DirectoryInfo node = new DirectoryInfo(path); node != null; node = node.Parent)
                if (!node.Exists || (node.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked or missing model folders cannot be removed. Use the original local library folder.");
        }

        /// <summary>
        /// Walks the tree depth-first with an explicit stack, allowing at most 8192 entries in
        /// total and at most 16 folder levels below the target. Every entry must lie under the
        /// target and be neither a link nor a junction. Returns all files and all subfolders, not
        /// the target itself.
        /// </summary>
        private static Tuple<string[], string[]> InspectDeletionTree(string target)
        {
            RequireNoDirectoryLinks(target);
            List<string> files = new List<string>(), directories = new List<string>();
            var discovered = new Stack<Tuple<string, int>>();
            discovered.Push(Tuple.Create(target, 0));
            int entries = 0;
            while (discovered.Count != 0)
            {
                Tuple<string, int> directory = discovered.Pop();
                // Take stops a huge folder from being listed in full. With 8000 entries already
                // counted, only 193 more are read, and the last one raises the count to 8193 and
                // throws.
                foreach (string entry in Directory.EnumerateFileSystemEntries(directory.Item1).Take(8_193 - entries))
                {
                    if (++entries > 8_192) throw new IOException("This imported model contains too many files to remove safely through the importer.");
                    string path = Path.GetFullPath(entry);
                    // Adding the separator keeps a sibling such as C:\Lib\abcd from passing as
                    // inside C:\Lib\abc.
                    if (!path.StartsWith(target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("The model contains an entry outside its own folder.");
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The model contains a linked file or folder and cannot be removed through the importer.");
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        // The target is depth 0, so a folder found at depth 16 is refused rather
                        // than pushed at depth 17.
                        if (directory.Item2 >= 16) throw new IOException("This model folder is nested too deeply to remove through the importer.");
                        directories.Add(path);
                        discovered.Push(Tuple.Create(path, directory.Item2 + 1));
                    }
                    else files.Add(path);
                }
            }
            return Tuple.Create(files.ToArray(), directories.ToArray());
        }

        /// <summary>
        /// Writes the bytes only when the file is absent. CreateNew also fails if the file appears
        /// between the check and the open, so existing content is never overwritten.
        /// </summary>
        private static void RestoreMissingDeletionMetadata(string directory, string name, byte[] bytes)
        {
            string metadata = Path.Combine(directory, name);
            if (File.Exists(metadata)) return;
            using (FileStream output = new FileStream(metadata, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Runs the package walk on the thread pool and keeps only .glb and .fbx files, matched by
        /// extension ignoring case.
        /// </summary>
        internal static Task<string[]> DiscoverModelsAsync(string directory, CancellationToken cancellation = default)
        {
            return Task.Run(() => EnumeratePackageFiles(directory, cancellation).Where(path => Path.GetExtension(path).Equals(".glb", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".fbx", StringComparison.OrdinalIgnoreCase)).ToArray(), cancellation);
        }

        /// <summary>
        /// Lists the files of a local package folder depth-first, up to 8192 entries and 16 levels.
        /// Links are skipped rather than followed, and .git, .codex and .agents folders are not
        /// entered. The result holds full paths sorted case-insensitively.
        /// </summary>
        internal static string[] EnumeratePackageFiles(string directory, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Choose a model package folder.");
            // Surrounding quotes are removed, as a path pasted from a file manager may include
            // them.
            string root = Path.GetFullPath(directory.Trim().Trim('"'));
            if (root.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(root)) throw new ArgumentException("Choose an existing local model folder.");
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Choose the original model folder rather than a folder link.");

            Stack<Tuple<string, int>> pending = new Stack<Tuple<string, int>>();
            pending.Push(Tuple.Create(root, 0));
            List<string> found = new List<string>();
            int inspected = 0;
            while (pending.Count != 0)
            {
                cancellation.ThrowIfCancellationRequested();
                Tuple<string, int> current = pending.Pop();
                // Take stops large folders from being listed past the limit, as in
                // InspectDeletionTree.
                foreach (string path in Directory.EnumerateFileSystemEntries(current.Item1).Take(8_193 - inspected).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Every entry counts toward the limit, including links and skipped folders.
                    if (++inspected > 8192) throw new InvalidDataException("This folder contains more than 8192 entries. Choose the model's own package folder.");
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) continue; // Avoid links escaping or recursion.
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        string folder = Path.GetFileName(path);
                        if (folder == ".git" || folder == ".codex" || folder == ".agents") continue;
                        if (current.Item2 >= 16) throw new InvalidDataException("This model folder is nested too deeply. Choose a smaller package folder.");
                        pending.Push(Tuple.Create(path, current.Item2 + 1));
                    }
                    else found.Add(Path.GetFullPath(path));
                }
            }
            // The final sort makes the order independent of the stack's visiting order.
            return found.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Runs the converter with --inspect in a fresh temp folder and returns its material
        /// report. The temp folder is deleted on every exit path.
        /// </summary>
        internal static Task<ModelImportInspection> InspectAsync(ModelImportOptions options, string importerDirectory, IProgress<ModelImportProgress> progress = null, CancellationToken cancellation = default)
        {
            // The JSON round trip gives the background task its own copy, so later changes the
            // caller makes to options do not reach it; ValidateOptions then normalizes that copy.
            ModelImportOptions snapshot = JsonConvert.DeserializeObject<ModelImportOptions>(JsonConvert.SerializeObject(options));
            return Task.Run(() =>
            {
                ValidateOptions(snapshot, cancellation);
                // Trimming the separator makes the later comparison match what
                // Path.GetDirectoryName returns for the staging path.
                string temporary = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                string staging = Path.Combine(temporary, "SPTVFX-import-inspect-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    RunHelper(snapshot, staging, importerDirectory, "--inspect", progress, cancellation);
                    string reportPath = Path.Combine(staging, "inspection.json");
                    if (!File.Exists(reportPath) || new FileInfo(reportPath).Length > MaximumRequestBytes) throw new InvalidDataException("The material inspection did not produce a valid report. Choose a smaller texture folder.");
                    ModelImportInspection report = JsonConvert.DeserializeObject<ModelImportInspection>(File.ReadAllText(reportPath), new JsonSerializerSettings { MaxDepth = 16 });
                    // A report must list materials, at most 512, which matches the 512 limit on
                    // texture bindings.
                    if (report?.Materials == null || report.Materials.Count > 512) throw new InvalidDataException("The material inspection report is invalid.");
                    return report;
                }
                finally
                {
                    // Recursive deletion runs only on a folder whose parent and name prefix still
                    // match what was created here.
                    if (Directory.Exists(staging) && Path.GetDirectoryName(staging).Equals(temporary, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(staging).StartsWith("SPTVFX-import-inspect-", StringComparison.Ordinal)) Directory.Delete(staging, true);
                }
            }, cancellation);
        }

        /// <summary>
        /// Validation and the converter run on the thread pool against a JSON copy of the options.
        /// </summary>
        internal static Task<ModelImportResult> ImportAsync(ModelImportOptions options, string libraryDirectory, string importerDirectory, IProgress<ModelImportProgress> progress = null, CancellationToken cancellation = default)
        {
            ModelImportOptions snapshot = JsonConvert.DeserializeObject<ModelImportOptions>(JsonConvert.SerializeObject(options));
            return Task.Run(() => Import(snapshot, libraryDirectory, importerDirectory, progress, cancellation), cancellation);
        }

        /// <summary>
        /// Runs the converter with --import-motion in its own temp folder and returns the motion
        /// read from animation.sptmotion. Warnings come from result.json, defaulting to an empty
        /// array.
        /// </summary>
        internal static Task<MotionImportResult> ImportMotionAsync(ModelImportOptions options, string importerDirectory, IProgress<ModelImportProgress> progress, CancellationToken cancellation)
        {
            ModelImportOptions snapshot = JsonConvert.DeserializeObject<ModelImportOptions>(JsonConvert.SerializeObject(options));
            return Task.Run(() =>
            {
                ValidateOptions(snapshot, cancellation);
                string temporary = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                string staging = Path.Combine(temporary, "SPTVFX-motion-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    RunHelper(snapshot, staging, importerDirectory, "--import-motion", progress, cancellation);
                    string output = Path.Combine(staging, "result.json");
                    if (new FileInfo(output).Length > MaximumRequestBytes) throw new InvalidDataException("Animation import report is too large.");
                    ModelImportResult metadata = JsonConvert.DeserializeObject<ModelImportResult>(File.ReadAllText(output), new JsonSerializerSettings { MaxDepth = 16 });
                    using (FileStream stream = File.OpenRead(Path.Combine(staging, "animation.sptmotion")))
                        return new MotionImportResult { Data = SPTVFXImportedModelData.ReadMotion(stream), Warnings = metadata?.Warnings ?? new string[0] };
                }
                finally
                {
                    if (Directory.Exists(staging) && Path.GetDirectoryName(staging).Equals(temporary, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(staging).StartsWith("SPTVFX-motion-", StringComparison.Ordinal)) Directory.Delete(staging, true);
                }
            }, cancellation);
        }

        /// <summary>
        /// Normalizes the given options in place and returns the same object. A folder path must
        /// contain exactly one model, which becomes the source. The source must be a local .glb or
        /// .fbx file of 12 bytes to 256 MiB, strictly inside a local package folder, with bounded
        /// scale, units, up axis, name and texture overrides.
        /// </summary>
        internal static ModelImportOptions ValidateOptions(ModelImportOptions options, CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            if (options == null) throw new ArgumentException("Choose a GLB or FBX file.");
            if (string.IsNullOrWhiteSpace(options.SourcePath)) throw new ArgumentException("Choose a GLB or FBX file.");
            options.SourcePath = Path.GetFullPath(options.SourcePath.Trim().Trim('"'));
            if (options.SourcePath.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("Copy the model to a local folder before importing.");
            // When a folder is chosen, that folder becomes the package directory, so the inference
            // below is skipped.
            if (Directory.Exists(options.SourcePath))
            {
                options.PackageDirectory = options.SourcePath;
                string[] models = EnumeratePackageFiles(options.PackageDirectory, cancellation).Where(p => Path.GetExtension(p).Equals(".glb", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".fbx", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (models.Length != 1) throw new ArgumentException(models.Length == 0 ? "This folder contains no GLB or FBX models." : "This folder contains multiple models. Choose one from the model list.");
                options.SourcePath = models[0];
            }
            string extension = Path.GetExtension(options.SourcePath);
            if (!extension.Equals(".glb", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".fbx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Choose a GLB or FBX file.");
            FileInfo source = new FileInfo(options.SourcePath);
            // Files under 12 bytes are rejected as empty before the converter is started.
            if (!source.Exists || source.Length < 12) throw new InvalidDataException("The model file is missing or empty.");
            if (source.Length > MaximumSourceBytes) throw new InvalidDataException("This model exceeds the 256 MB import limit.");
            if (string.IsNullOrWhiteSpace(options.PackageDirectory))
            {
                string modelFolder = Path.GetDirectoryName(options.SourcePath), modelFolderName = Path.GetFileName(modelFolder);
                // A model in a folder with a common source-folder name uses the folder above as
                // its package: C:\Pack\models\car.fbx gives C:\Pack, while C:\Pack\car.glb gives
                // C:\Pack.
                options.PackageDirectory = new[] { "source", "sources", "models", "meshes", "fbx", "glb" }.Contains(modelFolderName, StringComparer.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(modelFolder) ?? modelFolder : modelFolder;
            }
            options.PackageDirectory = Path.GetFullPath(options.PackageDirectory.Trim().Trim('"'));
            // The separator added to the prefix means the source must sit strictly inside the
            // package folder, not in a sibling with a longer name.
            if (options.PackageDirectory.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(options.PackageDirectory) || !options.SourcePath.StartsWith(options.PackageDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The selected model must be inside its local model package folder.");
            // Without a name, the source file name without extension is used, then normalized like
            // any other name.
            options.Name = NormalizeDisplayName(string.IsNullOrWhiteSpace(options.Name) ? Path.GetFileNameWithoutExtension(options.SourcePath) : options.Name);
            // NaN and infinity are checked first, because comparisons with NaN are always false
            // and would let it pass the range test.
            if (float.IsNaN(options.Scale) || float.IsInfinity(options.Scale) || options.Scale < 0.00001f || options.Scale > 10000f) throw new ArgumentException("Import scale must be between 0.00001 and 10000.");
            if (options.Units < 0 || options.Units > 3 || options.UpAxis < 0 || options.UpAxis > 2) throw new ArgumentException("Invalid model units or up axis.");
            if (!string.IsNullOrWhiteSpace(options.TextureDirectory))
            {
                options.TextureDirectory = Path.GetFullPath(options.TextureDirectory.Trim().Trim('"'));
                if (options.TextureDirectory.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(options.TextureDirectory)) throw new ArgumentException("Choose an existing local texture folder.");
            }
            else options.TextureDirectory = null;
            if (options.TextureBindings == null) options.TextureBindings = new List<ModelImportMaterialBinding>();
            // Allows at most 512 non-null bindings, each with an index from 0 to 511 and no index
            // repeated. Indices {0, 2, 2} give 2 distinct of 3 and are rejected.
            if (options.TextureBindings.Count > 512 || options.TextureBindings.Any(b => b == null || b.MaterialIndex < 0 || b.MaterialIndex >= 512) || options.TextureBindings.Select(b => b.MaterialIndex).Distinct().Count() != options.TextureBindings.Count)
                throw new ArgumentException("Material texture overrides must identify distinct model materials.");
            foreach (ModelImportMaterialBinding binding in options.TextureBindings)
            {
                cancellation.ThrowIfCancellationRequested();
                if (binding.MaterialName != null && (binding.MaterialName.Length > 1024 || binding.MaterialName.Any(char.IsControl))) throw new ArgumentException("Invalid material name.");
                // Each override slot is replaced by its normalized full path, or left null or
                // empty when unset.
                binding.Albedo = ValidateTextureOverride(binding.Albedo);
                binding.Normal = ValidateTextureOverride(binding.Normal);
                binding.Height = ValidateTextureOverride(binding.Height);
                binding.Metallic = ValidateTextureOverride(binding.Metallic);
                binding.Roughness = ValidateTextureOverride(binding.Roughness);
                binding.Opacity = ValidateTextureOverride(binding.Opacity);
                binding.Emission = ValidateTextureOverride(binding.Emission);
            }
            return options;
        }

        /// <summary>
        /// Null or empty means no override and passes unchanged. Otherwise the path is limited to
        /// 1024 characters before trimming, must be local, must use a listed image extension, and
        /// must name an existing file from 8 bytes to 32 MiB.
        /// </summary>
        private static string ValidateTextureOverride(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.Length > 1024) throw new ArgumentException("Texture paths must be shorter than 1024 characters.");
            path = Path.GetFullPath(path.Trim().Trim('"'));
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("Choose a local texture file.");
            string[] allowed = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".tga" };
            if (!allowed.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("Choose a PNG, JPEG, BMP, GIF, TIFF or TGA texture.");
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length < 8 || info.Length > 32L * 1024 * 1024) throw new ArgumentException("Texture overrides must be existing files of at most 32 MB.");
            return path;
        }

        /// <summary>
        /// Validates, converts into a staging folder inside the library, and checks the mesh and
        /// every referenced texture. Under the library lock it names the model, writes the metadata
        /// and renames the staging folder to its ID. Unless that rename happened, the staging
        /// folder is removed.
        /// </summary>
        private static ModelImportResult Import(ModelImportOptions options, string libraryDirectory, string importerDirectory, IProgress<ModelImportProgress> progress, CancellationToken cancellation)
        {
            ValidateOptions(options, cancellation);
            cancellation.ThrowIfCancellationRequested();
            string importer = Path.Combine(Path.GetFullPath(importerDirectory), "SPTVFX.ModelImporter.exe");
            if (!File.Exists(importer)) throw new FileNotFoundException("The model importer is missing. Reinstall the complete SPTVFX package.", importer);
            string library = Path.GetFullPath(libraryDirectory);
            Directory.CreateDirectory(library);
            // Staging inside the library keeps the final Directory.Move a rename on one volume,
            // and the ".import-" prefix hides the folder from name suggestions.
            string staging = Path.Combine(library, ".import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            // Set only after the rename, so the finally cleans up after every failure or
            // cancellation before publishing.
            bool published = false;
            try
            {
                string request = Path.Combine(staging, "request.json");
                RunHelper(options, staging, importerDirectory, "--import", progress, cancellation);

                string output = Path.Combine(staging, "result.json");
                // result.json may be at most 64 KiB.
                if (!File.Exists(output) || new FileInfo(output).Length > 64 * 1024) throw new InvalidDataException("The converter did not produce a valid result.");
                ModelImportResult result = JsonConvert.DeserializeObject<ModelImportResult>(File.ReadAllText(output), new JsonSerializerSettings { MaxDepth = 12 });
                if (result == null) throw new InvalidDataException("The converter did not produce a valid result.");
                if (progress != null) progress.Report(new ModelImportProgress { Fraction = 0.96f, Message = "Checking model materials and geometry…" });
                SPTVFXImportedModelData data;
                using (FileStream input = File.OpenRead(Path.Combine(staging, "model.sptmesh")))
                    data = SPTVFXImportedModelData.Read(input);
                // Every non-null texture name on every part must exist under staging\textures and
                // be 8 bytes to 32 MiB, the same bounds as texture overrides.
                foreach (SPTVFXImportedModelData.Part part in data.Parts)
                    foreach (string texture in new[] { part.AlbedoTexture, part.NormalTexture, part.EmissionTexture, part.MetallicGlossTexture })
                    {
                        if (texture == null) continue;
                        FileInfo file = new FileInfo(Path.Combine(staging, "textures", texture));
                        if (!file.Exists || file.Length < 8 || file.Length > 32L * 1024 * 1024) throw new InvalidDataException("The converter produced an invalid material texture.");
                    }
                // Counts are recomputed from the mesh that was read, replacing any values the
                // converter put in result.json.
                result.Parts = data.Parts.Count; result.Animations = data.Clips.Count; result.SkinnedParts = data.Parts.Count(p => p.Skin != null); result.MorphTargets = data.Parts.Sum(p => p.MorphTargets.Count);
                // Each vertex spans six array elements and each triangle three indices: 600
                // elements and 300 indices give 100 vertices and 100 triangles.
                result.Vertices = data.Parts.Sum(p => p.Vertices.Length / 6); result.Triangles = data.Parts.Sum(p => p.Indices.Length / 3);
                result.Minimum = data.Minimum; result.Maximum = data.Maximum;
                // Hold the importer's library-level lock until the model folder is published, so a concurrent importer
                // cannot reserve the same model name before this import is complete.
                using (FileStream libraryCommit = AcquireLibraryCommitLock(library, cancellation))
                {
                cancellation.ThrowIfCancellationRequested();
                // The chosen name goes into both options and result, so import.json records the
                // final name in both places.
                options.Name = result.Name = SuggestAvailableName(library, options.Name);
                // Reserve a non-colliding identity, keeping display names independent from filesystem IDs.
                do result.Id = MakeId(result.Name); while (Directory.Exists(Path.Combine(library, result.Id)) || File.Exists(Path.Combine(library, result.Id)));
                // FormatVersion 1, Id and MeshFile are exactly what ValidateImportedModelDeletion
                // later requires before removal.
                File.WriteAllText(Path.Combine(staging, "model.json"), JsonConvert.SerializeObject(new { FormatVersion = 1, Id = result.Id, Name = result.Name, Published = "PROPS", MeshFile = "model.sptmesh" }, Formatting.Indented), new UTF8Encoding(false));
                // Version 1 and Result.Id are checked again on deletion; this file also records
                // the normalized options and the counts computed above.
                File.WriteAllText(Path.Combine(staging, "import.json"), JsonConvert.SerializeObject(new { Version = 1, SourceFileName = Path.GetFileName(options.SourcePath), ImportedAtUtc = DateTime.UtcNow, Options = options, Result = result }, Formatting.Indented), new UTF8Encoding(false));
                // The request and the converter's result file are removed so they are not
                // published with the model.
                File.Delete(request);
                File.Delete(output);
                cancellation.ThrowIfCancellationRequested();
                // Publishing is this single rename, done while the lock is still held.
                Directory.Move(staging, Path.Combine(library, result.Id));
                published = true;
                }
                if (progress != null) progress.Report(new ModelImportProgress { Fraction = 1, Message = "Added to your model library." });
                return result;
            }
            finally { if (!published && Directory.Exists(staging) && Path.GetDirectoryName(staging).Equals(library.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) Directory.Delete(staging, true); }
        }

        /// <summary>
        /// Writes request.json into the staging folder and runs the converter with the command and
        /// the quoted request path. Stdout lines are relayed as JSON progress and stderr is
        /// collected. The process is polled every 100 ms for cancellation, a five-minute limit and
        /// a 3 GiB private-memory limit; a nonzero exit throws with the collected stderr as the
        /// message, and the finally kills a process that is still running.
        /// </summary>
        private static void RunHelper(ModelImportOptions options, string staging, string importerDirectory, string command, IProgress<ModelImportProgress> progress, CancellationToken cancellation)
        {
            string importer = Path.Combine(Path.GetFullPath(importerDirectory), "SPTVFX.ModelImporter.exe");
            if (!File.Exists(importer)) throw new FileNotFoundException("The model importer is missing. Reinstall the complete SPTVFX package.", importer);
            string request = Path.Combine(staging, "request.json");
            string requestText = JsonConvert.SerializeObject(new ModelImportRequest { Options = options, OutputDirectory = staging });
            // The size is checked on the encoded UTF-8 bytes, not the character count.
            if (Encoding.UTF8.GetByteCount(requestText) > MaximumRequestBytes) throw new InvalidDataException("Too many material texture overrides.");
            File.WriteAllText(request, requestText, new UTF8Encoding(false));
            cancellation.ThrowIfCancellationRequested();
            StringBuilder errors = new StringBuilder();
            using (Process importerProcess = new Process())
            {
                importerProcess.StartInfo = new ProcessStartInfo(importer, command + " " + QuoteArgument(request))
                { WorkingDirectory = Path.GetDirectoryName(importer), UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
                importerProcess.OutputDataReceived += (sender, args) =>
                {
                    // Lines that are empty, over 4096 characters or not valid JSON are ignored;
                    // parsed updates without a message are dropped.
                    if (string.IsNullOrEmpty(args.Data) || args.Data.Length > 4096) return;
                    try { ModelImportProgress status = JsonConvert.DeserializeObject<ModelImportProgress>(args.Data); if (status != null && status.Message != null) progress?.Report(status); }
                    catch (JsonException) { }
                };
                // The handler runs on another thread, so the buffer is locked; appending stops
                // once it holds 8192 characters or more.
                importerProcess.ErrorDataReceived += (sender, args) => { if (args.Data != null) lock (errors) { if (errors.Length < 8192) errors.AppendLine(args.Data); } };
                bool started = false;
                try
                {
                    started = importerProcess.Start();
                    if (!started) throw new IOException("The model converter could not be started.");
                    importerProcess.BeginOutputReadLine(); importerProcess.BeginErrorReadLine();
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!importerProcess.WaitForExit(100))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (watch.Elapsed.TotalMinutes > 5) throw new TimeoutException("Model processing took longer than five minutes. Simplify the model and try again.");
                        // Keeps a hostile model from consuming unbounded memory in the converter.
                        try
                        {
                            importerProcess.Refresh();
                            if (importerProcess.PrivateMemorySize64 > 3L * 1024 * 1024 * 1024) throw new InvalidDataException("Model processing exceeded its memory limit. Simplify the model and try again.");
                        }
                        catch (InvalidOperationException)
                        {
                            // Reading the memory of a process that has just exited can throw; that
                            // case is ignored so the next wait sees the exit, and any other cause
                            // is rethrown.
                            if (!importerProcess.HasExited) throw;
                        }
                    }
                    // The wait without a timeout lets the redirected output and error handlers
                    // finish before the exit code and stderr are read.
                    importerProcess.WaitForExit();
                    cancellation.ThrowIfCancellationRequested();
                    if (importerProcess.ExitCode != 0)
                    {
                        string detail; lock (errors) detail = errors.ToString().Trim();
                        throw new InvalidDataException(string.IsNullOrEmpty(detail) ? "The model converter could not read this file." : detail);
                    }
                }
                finally
                {
                    // Reached after cancellation, a timeout or the memory limit. The kill is
                    // followed by a bounded wait, and an exit that races the kill is ignored.
                    if (started && !importerProcess.HasExited)
                    {
                        try { importerProcess.Kill(); importerProcess.WaitForExit(5000); }
                        catch (InvalidOperationException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a value in double quotes for a Windows command line. Backslashes are doubled only
        /// before a quote or at the end, and each quote is escaped, so C:\a b\ becomes "C:\a b\\"
        /// and a"b becomes "a\"b".
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            var result = new StringBuilder("\""); int slashes = 0;
            foreach (char item in value)
            {
                // Backslashes are counted instead of copied, because how many to write depends on
                // the next character.
                if (item == '\\') { slashes++; continue; }
                result.Append('\\', item == '"' ? slashes * 2 + 1 : slashes); slashes = 0; result.Append(item);
            }
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Builds a folder ID from the lower-cased name: ASCII letters and digits are kept and each
        /// run of other characters becomes one '-'. The result is cut at 48 characters, has any
        /// trailing '-' removed, and gets a 12-hex-digit random suffix; "My Car!" becomes "my-car-"
        /// plus 12 hex digits.
        /// </summary>
        private static string MakeId(string name)
        {
            var result = new StringBuilder(); string normalized = name.ToLowerInvariant();
            foreach (char item in normalized)
            {
                // Characters past 48 are dropped, which bounds the ID at 48 plus 13 characters.
                if (result.Length >= 48) break;
                if ((item >= 'a' && item <= 'z') || (item >= '0' && item <= '9')) result.Append(item);
                else if (result.Length > 0 && result[result.Length - 1] != '-') result.Append('-');
            }
            // A name with no ASCII letters or digits falls back to "model" before the random
            // suffix.
            return (result.Length == 0 ? "model" : result.ToString().TrimEnd('-')) + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }
}
