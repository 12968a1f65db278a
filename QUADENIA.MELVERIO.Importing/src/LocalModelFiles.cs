using System;
using System.IO;
using Assimp;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>
    /// The file system the native parser sees while it reads one model: the model's own file and
    /// the files of its package folder. Relative companion paths are taken from the model's folder;
    /// any path outside the package (or the model's folder when no package is set), a network
    /// path, or a request to write is refused with null, which the parser reports as a missing
    /// file.
    /// </summary>
    internal sealed class LocalModelFiles : IOSystem
    {
        private readonly string source;
        private readonly string folder;
        private readonly string package;

        internal LocalModelFiles(string sourcePath, string packageDirectory)
        {
            source = Path.GetFullPath(sourcePath);
            folder = Path.GetDirectoryName(source)!;
            package = Path.GetFullPath(string.IsNullOrWhiteSpace(packageDirectory) ? folder : packageDirectory);
        }

        public override IOStream OpenFile(string pathToFile, FileIOMode fileMode)
        {
            // The importer only reads; a parser asking to write gets no stream.
            if (fileMode != FileIOMode.Read && fileMode != FileIOMode.ReadBinary && fileMode != FileIOMode.ReadText) return null!;
            if (string.IsNullOrWhiteSpace(pathToFile) || pathToFile.StartsWith(@"\\", StringComparison.Ordinal) || pathToFile.StartsWith("//", StringComparison.Ordinal)) return null!;
            string full;
            try { full = Path.GetFullPath(Path.IsPathRooted(pathToFile) ? pathToFile : Path.Combine(folder, pathToFile)); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { return null!; }
            if (!string.Equals(full, source, StringComparison.OrdinalIgnoreCase) && !Within(full, package)) return null!;
            if (!File.Exists(full)) return null!;
            return new FileIOStream(full, fileMode);
        }

        /// <summary>
        /// True when the full path lies strictly inside the folder. The separator appended to the
        /// folder keeps a sibling such as "pkg2" from passing as inside "pkg".
        /// </summary>
        internal static bool Within(string path, string folder)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) return false;
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
