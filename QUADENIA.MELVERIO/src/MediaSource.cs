/*
 * Turns a user-entered video source into something that can be opened: a local file path, a plain
 * http(s) URL, or, for YouTube links, a local MP4 downloaded through yt-dlp and FFmpeg. Resolve
 * first runs Normalize and IsYouTube on the input and then chooses a branch. YouTube downloads are
 * serialized by one shared semaphore and cached under CacheDirectory by a hash of the normalized
 * link. A repeated link therefore returns the existing file without starting a new process. Quote
 * builds the helper's command line one argument at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QUADENIA.MELVERIO
{
    internal static class MediaSource
    {
        internal static string Normalize(string source)
        {
            // Null becomes empty, so empty or whitespace input passes through and Resolve later
            // rejects it as not found.
            source = (source ?? "").Trim();
            // Strips one pair of matching outer quotes, as pasted from a shell: "C:\Videos\a.mp4"
            // becomes C:\Videos\a.mp4, while mismatched quotes are left in place.
            if (source.Length >= 2 && ((source[0] == '"' && source[source.Length - 1] == '"') || (source[0] == '\'' && source[source.Length - 1] == '\'')))
                source = source.Substring(1, source.Length - 2).Trim();
            Uri file;
            return Uri.TryCreate(source, UriKind.Absolute, out file) && file.IsFile ? file.LocalPath : source;
        }

        internal static bool IsYouTube(string source)
        {
            Uri uri;
            // Only http or https with one of the listed hosts, compared exactly after lowercasing,
            // counts as YouTube; an unlisted subdomain such as music.youtube.com does not.
            return Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                (uri.Scheme == "https" || uri.Scheme == "http") &&
                new[] { "youtube.com", "www.youtube.com", "m.youtube.com", "youtu.be", "www.youtube-nocookie.com" }.Contains(uri.Host.ToLowerInvariant());
        }

        internal static string CacheDirectory { get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "cache", "SPTVFX", "Media"); } }

        /// <summary>
        /// One permit, so only one YouTube download runs at a time; a second Resolve for the same
        /// link waits and then finds the cached file.
        /// </summary>
        private static readonly SemaphoreSlim Downloads = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Quotes one argument by Windows command-line rules, where backslashes are literal unless
        /// they come before a quote. Backslashes are counted and doubled only when a quote follows:
        /// a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\" so the trailing backslash cannot
        /// escape the closing quote.
        /// </summary>
        private static string Quote(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\') backslashes++;
                else
                {
                    quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                    quoted.Append(c);
                    backslashes = 0;
                }
            }
            return quoted.Append('\\', backslashes * 2).Append('"').ToString();
        }

        internal static async Task<string> Resolve(string source, CancellationToken cancellation)
        {
            source = Normalize(source);
            if (!IsYouTube(source))
            {
                // Existing local files come back as absolute paths, and other http(s) URLs are
                // returned unchanged.
                if (File.Exists(source)) return Path.GetFullPath(source);
                Uri remote;
                if (Uri.TryCreate(source, UriKind.Absolute, out remote) && (remote.Scheme == "http" || remote.Scheme == "https")) return source;
                throw new FileNotFoundException("Video file was not found. Use Browse to choose the local file.");
            }

            // A cancelled wait throws before the try, so Release in finally runs only after the
            // semaphore was actually entered.
            await Downloads.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                string key;
                // The key is the lowercase hex SHA-256 of a fixed prefix plus the normalized link,
                // so each link maps to one file name, and changing the prefix would miss every
                // existing cache entry.
                using (SHA256 hash = SHA256.Create()) key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("native-resolution-v2:" + source))).Replace("-", "").ToLowerInvariant();
                Directory.CreateDirectory(CacheDirectory);
                string output = Path.Combine(CacheDirectory, key + ".mp4");
                // A zero-length file is not accepted as a finished download and is fetched again.
                if (File.Exists(output) && new FileInfo(output).Length > 0) return output;

                string pluginDir = Path.Combine(BepInEx.Paths.PluginPath, "SPTVFX");
                string ytDlp = Path.Combine(pluginDir, "Media", "yt-dlp.exe");
                // yt-dlp is looked up in the plugin folder first and then beside this assembly,
                // while FFmpeg is looked up only in the plugin folder.
                if (!File.Exists(ytDlp)) ytDlp = Path.Combine(Path.GetDirectoryName(typeof(MediaSource).Assembly.Location), "Media", "yt-dlp.exe");
                string ffmpeg = Path.Combine(pluginDir, "ffmpeg.exe");
                if (!File.Exists(ytDlp) || !File.Exists(ffmpeg))
                    throw new InvalidOperationException("YouTube playback needs the SPTVFX media helper and FFmpeg. Reinstall the complete plugin package.");

                // yt-dlp writes to a separate .preparing name that is renamed to the cache name
                // only after success, so the cache check above never sees a partial download.
                string pending = Path.Combine(CacheDirectory, key + ".preparing.mp4");
                // The format requests H.264 (avc1) MP4 video plus M4A audio merged by FFmpeg,
                // falling back to a single MP4 stream with H.264 video.
                string[] arguments = new[] {
                    "--ignore-config", "--no-plugin-dirs", "--no-playlist", "--no-progress", "--no-warnings", "--no-cache-dir",
                    "--format", "bv[ext=mp4][vcodec^=avc1]+ba[ext=m4a]/b[ext=mp4][vcodec^=avc1]",
                    "--merge-output-format", "mp4",
                    "--ffmpeg-location", ffmpeg,
                    "--output", pending
                };
                string node = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe");
                // A Node.js runtime is passed to yt-dlp only when it exists in the default Program
                // Files location.
                if (File.Exists(node)) arguments = arguments.Concat(new[] { "--js-runtimes", "node:" + node }).ToArray();
                // The -- separator makes yt-dlp read the link as a URL even if it begins with a
                // dash.
                arguments = arguments.Concat(new[] { "--", source }).ToArray();

                ProcessStartInfo startInfo = new ProcessStartInfo(ytDlp, string.Join(" ", arguments.Select(Quote))) {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Both pipes are drained concurrently before waiting for exit, so the child
                    // cannot stall on a full output buffer.
                    Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                    Task<string> stderr = process.StandardError.ReadToEndAsync();
                    // Cancellation kills the helper if it is still running, and an
                    // InvalidOperationException from that check or the kill is ignored; waiting on
                    // a pool thread keeps the caller's thread free.
                    using (cancellation.Register(delegate
                    {
                        try { if (!process.HasExited) process.Kill(); }
                        catch (InvalidOperationException) { }
                    }))
                        await Task.Run(delegate { process.WaitForExit(); }, CancellationToken.None).ConfigureAwait(false);
                    await stdout.ConfigureAwait(false);
                    string error = await stderr.ConfigureAwait(false);
                    // Checked after the pipes finish, so a cancelled and killed download throws
                    // OperationCanceledException instead of writing an error file.
                    cancellation.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0 || !File.Exists(pending))
                    {
                        // yt-dlp's stderr is saved next to the cache entry, and that file's path
                        // is put in the exception message.
                        File.WriteAllText(Path.Combine(CacheDirectory, key + ".error.txt"), error);
                        throw new InvalidOperationException("YouTube could not be prepared. Check the connection and use a public, unrestricted video. Details: " + Path.Combine(CacheDirectory, key + ".error.txt"));
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                File.Move(pending, output);
                return output;
            }
            finally { Downloads.Release(); }
        }
    }
}
