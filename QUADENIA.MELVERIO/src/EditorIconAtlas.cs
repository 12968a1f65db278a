/*
 * Lazily loads an embedded 1024-pixel PNG once into a shared texture and maps icon values to UV
 * rectangles in its grid of cells. The grid follows the layout constants in EditorIconCatalog.
 * Reading Texture triggers the load. A failed load is logged and not retried until Release clears
 * both the cached texture and the attempt flag.
 */
using System;
using System.IO;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>128px cells, 96px art.</summary>
    internal static class EditorIconAtlas
    {
        private static Texture2D _texture;
        /// <summary>
        /// Set before loading, so a failed load is not repeated on every Texture access.
        /// </summary>
        private static bool _attempted;

        internal static Texture2D Texture
        {
            get { EnsureLoaded(); return _texture; }
        }

        internal static void EnsureLoaded()
        {
            if (_texture != null || _attempted) return;
            _attempted = true;
            Texture2D atlas = null;
            try
            {
                using (Stream stream = typeof(EditorIconAtlas).Assembly.GetManifestResourceStream("SPTVFX.EditorIcons.png"))
                {
                    // Resources over 1 MiB are rejected before the buffer is allocated.
                    if (stream == null || stream.Length > 1_048_576L)
                        throw new InvalidDataException("Replay icon atlas resource is missing or oversized.");
                    byte[] bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    // Read can return fewer bytes than requested, so this loops until the buffer
                    // is full. Getting zero bytes early means the stream ended short.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) throw new EndOfStreamException("Replay icon atlas is truncated.");
                        offset += read;
                    }
                    atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "SPTVFX Material Symbols", hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
                    };
                    // The texture reaches _texture only after decoding and the size check both
                    // pass. Otherwise the catch destroys it.
                    if (!ImageConversion.LoadImage(atlas, bytes, true) || atlas.width != 1024 || atlas.height != 1024)
                        throw new InvalidDataException("Replay icon atlas dimensions are invalid.");
                    _texture = atlas;
                }
            }
            catch (Exception ex)
            {
                if (atlas != null) UnityEngine.Object.Destroy(atlas);
                MELVERIOPlugin.Logger.LogError("SPTVFX replay icons unavailable: " + ex.Message);
            }
        }

        internal static Rect GetUv(EditorIcon icon)
        {
            int index = (int)icon;
            // Out-of-range values fall back to cell 40.
            if (index < 0 || index >= EditorIconCatalog.Count) index = 40;
            float atlasSize = EditorIconCatalog.AtlasSize;
            float padding = (EditorIconCatalog.CellSize - EditorIconCatalog.ArtSize) * 0.5f;
            float x = (index % EditorIconCatalog.Columns) * EditorIconCatalog.CellSize + padding;
            float y = (index / EditorIconCatalog.Columns) * EditorIconCatalog.CellSize + padding;
            // Cells are counted from the top-left, while UV y grows upward, so the row is flipped.
            // Example: index 10 is column 2, row 1. A padding of 16 gives pixel x 272 and y 144,
            // so UV x is 0.265625, UV y is 1 - 240/1024 = 0.765625, and each side is 0.09375.
            return new Rect(x / atlasSize, 1f - ((y + EditorIconCatalog.ArtSize) / atlasSize),
                EditorIconCatalog.ArtSize / atlasSize, EditorIconCatalog.ArtSize / atlasSize);
        }

        internal static void Release()
        {
            if (_texture != null) UnityEngine.Object.Destroy(_texture);
            _texture = null;
            _attempted = false;
        }
    }
}
