/*
 * Parses a read-only asset bank and serves its entries by key. The layout is an 8-byte magic, a
 * key count and a blob count, a table of UTF-8 paths each with a blob index, a blob table, and
 * then the concatenated payload. Several keys may point to the same blob. The constructor
 * validates the whole index up front and keeps only the index in memory. Each ReadBytes call
 * reopens the file, seeks to one blob, copies or inflates it through a length-capped stream, and
 * checks its SHA-256 before returning the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QUADENIA.MELVERIO {
    internal sealed class VehicleBank {
        private readonly string _path;
        /// <summary>
        /// Key to blob; keys that shared an index in the path table share the same Blob instance.
        /// </summary>
        private readonly Dictionary<string, Blob> _files =
            new Dictionary<string, Blob>(StringComparer.Ordinal);
        /// <summary>
        /// File offset where the payload begins; every Blob.Offset is relative to this.
        /// </summary>
        private readonly long _payloadStart;
        /// <summary>
        /// Offset and StoredLength locate the bytes on disk; Length is the decoded size; Codec 0
        /// means raw and 1 means deflate; Hash is the SHA-256 of the decoded bytes.
        /// </summary>
        private sealed class Blob { internal long Offset; internal int StoredLength; internal int Length;
                                    internal byte Codec; internal byte[] Hash; }
        /// <summary>
        /// Caps reads at the blob's stored length so a decoder cannot read into the next blob; once
        /// the cap is hit it returns 0. It does not override Dispose, so the source file stream
        /// stays owned by ReadBytes.
        /// </summary>
        private sealed class PayloadStream : Stream {
            private readonly Stream _source;
            private long _remaining;
            internal PayloadStream(Stream source, long length) { _source = source; _remaining = length; }
            public override int Read(byte[] buffer, int offset, int count) {
                var read = _source.Read(buffer, offset, (int)Math.Min(count, _remaining));
                _remaining -= read;
                return read;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); }
                                            set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        internal IEnumerable<string> Keys { get { return _files.Keys; } }

        /// <summary>
        /// Read order is magic, counts, path table, blob table. Limits are a 1 GiB file, 1–4096
        /// keys, path lengths of 1–240 bytes, blobs of 1 byte to 128 MiB, and 1 GiB of decoded data
        /// in total. Any violation throws InvalidDataException, and a short read is rethrown as the
        /// same exception type.
        /// </summary>
        internal VehicleBank(string path) {
            _path = path;
            try {
                using (var stream = File.OpenRead(path))
                using (var reader = new BinaryReader(stream, Encoding.UTF8)) {
                    if (stream.Length > 1L << 30 || Encoding.ASCII.GetString(reader.ReadBytes(8)) != "SPTCAR1\0")
                        throw new InvalidDataException("Unsupported vehicle bank.");
                    var files = reader.ReadInt32();
                    var unique = reader.ReadInt32();
                    // unique may not exceed files, so no bank can list more blobs than keys.
                    if (files < 1 || files > 4096 || unique < 1 || unique > files)
                        throw new InvalidDataException("Invalid vehicle bank counts.");
                    var paths = new string[files];
                    var indices = new int[files];
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    for (var i = 0; i < files; i++) {
                        var length = reader.ReadInt32();
                        if (length < 1 || length > 240)
                            throw new InvalidDataException("Invalid vehicle bank path length.");
                        paths[i] = Encoding.UTF8.GetString(reader.ReadBytes(length));
                        indices[i] = reader.ReadInt32();
                        // Rejects keys that fail ValidKey, keys repeated under ordinal comparison,
                        // and blob indices outside 0..unique-1.
                        if (!ValidKey(paths[i]) || !seen.Add(paths[i]) || indices[i] < 0 || indices[i] >= unique)
                            throw new InvalidDataException("Invalid or duplicate vehicle bank path.");
                    }
                    var blobs = new Blob[unique];
                    long expected = 0, logical = 0;
                    for (var i = 0; i < unique; i++) {
                        var blob = new Blob { Offset = reader.ReadInt64(), StoredLength = reader.ReadInt32(),
                                              Length = reader.ReadInt32(), Codec = reader.ReadByte(),
                                              Hash = reader.ReadBytes(32) };
                        // Blobs must be packed back to back in table order: if blob 0 has Offset 0
                        // and StoredLength 100, blob 1 must have Offset 100. Raw blobs must store
                        // exactly their decoded length.
                        if (blob.Offset != expected || blob.StoredLength < 1 || blob.StoredLength > 128 << 20 ||
                            blob.Length < 1 || blob.Length > 128 << 20 || blob.Codec > 1 ||
                            blob.Hash.Length != 32 || (blob.Codec == 0 && blob.Length != blob.StoredLength))
                            throw new InvalidDataException("Invalid vehicle bank payload.");
                        expected += blob.StoredLength; logical += blob.Length;
                        blobs[i] = blob;
                    }
                    _payloadStart = stream.Position;
                    // The stored lengths must add up to exactly the bytes left after the tables,
                    // which rules out both truncation and trailing data.
                    if (expected != stream.Length - _payloadStart || logical > 1L << 30)
                        throw new InvalidDataException("Truncated or oversized vehicle bank.");
                    for (var i = 0; i < files; i++) _files.Add(paths[i], blobs[indices[i]]);
                }
            } catch (EndOfStreamException exc) {
                throw new InvalidDataException("Truncated vehicle bank index.", exc);
            }
        }

        /// <summary>
        /// Accepts "id/name", where name comes from the fixed list of six, or "id/textures/file".
        /// For the textures form, file must be 5–160 characters of lowercase letters, digits, '-',
        /// '_' or '.', must end in .png or .jpg, and must not contain "..".
        /// "car/textures/paint.png" passes; "car/textures/Paint.png" fails.
        /// </summary>
        private static bool ValidKey(string key) {
            var parts = key.Split('/');
            if ((parts.Length != 2 && parts.Length != 3) || !SPTVFXImportedModelData.ValidId(parts[0])) return false;
            if (parts.Length == 2)
                return new[] { "model.json", "model.sptmesh", "vehicle.json", "vehicle.sptmesh",
                               "lamps.json", "collision.json" }.Contains(parts[1]);
            var name = parts[2];
            return parts[1] == "textures" && name.Length > 4 && name.Length <= 160 &&
                   !name.Contains("..") && (name.EndsWith(".png", StringComparison.Ordinal) ||
                                            name.EndsWith(".jpg", StringComparison.Ordinal)) &&
                   name.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_' || c == '.');
        }

        internal bool Contains(string key) { return _files.ContainsKey(key); }
        internal long Length(string key) { return Get(key).Length; }

        private Blob Get(string key) {
            Blob blob;
            // The exception carries the bank key as its file name, not a disk path.
            if (!_files.TryGetValue(key, out blob)) throw new FileNotFoundException("Vehicle bank asset is missing.", key);
            return blob;
        }

        internal byte[] ReadBytes(string key) {
            var blob = Get(key);
            var result = new byte[blob.Length];
            using (var stream = File.OpenRead(_path)) {
                stream.Position = _payloadStart + blob.Offset;
                using (var limited = new PayloadStream(stream, blob.StoredLength)) {
                    if (blob.Codec == 0) ReadExact(limited, result);
                    else using (var inflate = new DeflateStream(limited, CompressionMode.Decompress, true)) {
                        ReadExact(inflate, result);
                        // After the declared length is filled, any further decoded byte means the
                        // blob decodes to more than its table entry says.
                        if (inflate.ReadByte() != -1)
                            throw new InvalidDataException("Vehicle bank payload exceeds its declared size.");
                    }
                }
            }
            // The hash covers the decoded bytes, so it checks the decompression as well as the
            // stored data.
            using (var sha = SHA256.Create())
                if (!sha.ComputeHash(result).SequenceEqual(blob.Hash))
                    throw new InvalidDataException("Vehicle bank asset checksum failed: " + key);
            return result;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; a zero-byte read before the buffer
        /// is full means the data ended early.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] bytes) {
            for (var offset = 0; offset < bytes.Length;) {
                var read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read == 0) throw new InvalidDataException("Truncated vehicle bank asset.");
                offset += read;
            }
        }
    }
}
