/*
 * Indexes the image files under the texture folder and under the package folder or the source
 * model's folder, caching one sorted list per root. Callers use it three ways: to get the files
 * automatic matching may use, to check whether a path is allowed (indexed or manually approved),
 * and to resolve a material's texture reference. Resolve returns only paths already in these
 * indexes. It tries an exact full-path match from each base folder first, then a unique file name.
 * A failed scan becomes a warning and an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>One bounded enumeration shared by automatic package/folder scans and file-picker responses.</summary>
    internal sealed class TexturePackageIndex
    {
        /// <summary>
        /// Extensions are compared after lowercasing, so ".PNG" and ".Tga" also qualify.
        /// </summary>
        private static readonly string[] Extensions = { ".png", ".jpg", ".jpeg", ".tga", ".bmp", ".tif", ".tiff", ".gif" };
        private readonly ModelImportOptions options;
        private readonly Action<string> warn;
        /// <summary>
        /// The cache is keyed case-insensitively by root. A failed scan is cached as empty, so it
        /// is neither retried nor warned about twice.
        /// </summary>
        private readonly Dictionary<string, string[]> roots = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths approved one by one through AllowManual, outside any indexed root.
        /// </summary>
        private readonly HashSet<string> manual = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal TexturePackageIndex(ModelImportOptions options, Action<string> warn)
        { this.options = options; this.warn = warn; }

        private string[] Files(string root)
        {
            // A null root, such as an unset texture folder, yields no files and adds no cache
            // entry.
            if (root == null) return Array.Empty<string>();
            if (roots.TryGetValue(root, out string[] files)) return files;
            try
            {
                // The case-insensitive sort gives the same file order, and so the same candidate
                // order, on every run.
                files = ModelImportService.EnumeratePackageFiles(root, System.Threading.CancellationToken.None)
                    .Where(p => Extensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                warn("Texture folder could not be fully indexed: " + e.Message);
                files = Array.Empty<string>();
            }
            roots.Add(root, files);
            return files;
        }

        internal string[] AutomaticFiles
        {
            get
            {
                // The texture folder wins whenever it holds at least one image. Otherwise the
                // package folder is used, or the source model's folder when no package folder is
                // set.
                string[] files = Files(options.TextureDirectory);
                return files.Length > 0 ? files : Files(options.PackageDirectory ?? Path.GetDirectoryName(options.SourcePath));
            }
        }

        internal string[] Candidates(string channel)
        {
            // Keeps the files whose name classifies to the requested channel word, such as
            // "albedo". Tile number and set name are ignored.
            return AutomaticFiles.Where(p =>
            {
                string guessedChannel; return UnboundModelTextures.Describe(p, out int? _, out _, out guessedChannel) && guessedChannel == channel;
            }).ToArray();
        }

        /// <summary>
        /// A path counts as allowed only if it is in a root already indexed by an earlier call, or
        /// was approved manually.
        /// </summary>
        internal bool Allowed(string path) => manual.Contains(path) || roots.Values.Any(files => files.Contains(path, StringComparer.OrdinalIgnoreCase));
        internal void AllowManual(string path) { if (!string.IsNullOrEmpty(path)) manual.Add(path); }

        /// <summary>Resolve material metadata without discovering paths outside the selected package/folders.</summary>
        internal string Resolve(string reference, out string[] candidates)
        {
            // Set first so that every early return leaves callers an empty candidate list.
            candidates = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(reference)) return null;
            string rawPath;
            // References may be URI-escaped with forward slashes or carry Windows backslashes;
            // badly escaped text counts as no match.
            try { rawPath = Uri.UnescapeDataString(reference).Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar); }
            catch (UriFormatException) { return null; }
            // The texture folder's index is searched before the package or source folder's index.
            string[][] searchRoots = { Files(options.TextureDirectory), Files(options.PackageDirectory ?? Path.GetDirectoryName(options.SourcePath)) };
            string sourceDirectory = Path.GetDirectoryName(options.SourcePath);
            // Base folders are tried in the order source folder, package folder, texture folder,
            // with duplicates removed.
            foreach (string baseDirectory in new[] { sourceDirectory, options.PackageDirectory, options.TextureDirectory }.Where(p => p != null).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string exact;
                // A path with invalid characters for one base folder skips only that base.
                try { exact = Path.GetFullPath(Path.IsPathRooted(rawPath) ? rawPath : Path.Combine(baseDirectory, rawPath)); }
                catch (Exception e) when (e is ArgumentException || e is NotSupportedException) { continue; }
                string match = searchRoots.SelectMany(p => p).FirstOrDefault(
                    p => string.Equals(p, exact, StringComparison.OrdinalIgnoreCase));
                // An exact hit is returned as the single candidate.
                if (match != null) { candidates = new[] { match }; return match; }
            }
            string filename = Path.GetFileName(rawPath);
            // "a.jpg" also matches "a.jpeg" and the reverse; other extensions must match exactly.
            string alternate = filename.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(filename, ".jpeg")
                : filename.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(filename, ".jpg") : null;
            foreach (string[] files in searchRoots)
            {
                candidates = files.Where(p => string.Equals(Path.GetFileName(p), filename, StringComparison.OrdinalIgnoreCase)
                    || (alternate != null && string.Equals(Path.GetFileName(p), alternate, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // The first root with any name match decides. One match is returned. Several are
                // left as candidates with a null result, so the user must choose. No match moves
                // on to the next root.
                if (candidates.Length == 1) return candidates[0];
                if (candidates.Length > 1) return null;
            }
            return null;
        }
    }
}
