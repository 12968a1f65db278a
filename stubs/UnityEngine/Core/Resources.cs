// Stands in for the Unity engine's UnityEngine.Resources, ColorUtility and ImageConversion: Resources finds live objects (the
// stand-in has no asset files; a built-in resource is an empty object of that name); ColorUtility parses and writes HTML colours;
// ImageConversion reads and writes PNG files (8-bit, not interlaced), which is what the plug-in loads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Resources hands out live objects and cached empty built-in objects, ColorUtility converts
    /// between HTML colour strings and colours, and ImageConversion encodes and decodes PNG bytes
    /// against the texture's raw RGBA data.
    /// </summary>
    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> s_Builtin = new Dictionary<(Type, string), Object>();

        // Every live object of the type, active or not, in a scene or not.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOfType(typeof(T), true, false).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveOfType(type, true, false).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (!s_Builtin.TryGetValue((type, path), out Object found) || !found)
            {
                found = (Object)Activator.CreateInstance(type, true);
                found.name = Path.GetFileNameWithoutExtension(path);
                s_Builtin[(type, path)] = found;
            }
            return found;
        }

        /// <summary>
        /// Always gives null here, unlike Unity, which loads the asset at that path under a
        /// Resources folder and gives null only when none exists.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        /// <summary>
        /// Completes at the next frame without unloading anything, unlike Unity, which frees assets
        /// that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            StandIn.Engine.AtNextFrame(operation.Complete);
            return operation;
        }
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color> s_Named = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", Color.red }, { "cyan", Color.cyan }, { "blue", Color.blue }, { "darkblue", new Color(0f, 0f, 0.627f) },
            { "lightblue", new Color(0.678f, 0.847f, 0.902f) }, { "purple", new Color(0.502f, 0f, 0.502f) }, { "yellow", new Color(1f, 1f, 0f) },
            { "lime", Color.green }, { "fuchsia", Color.magenta }, { "magenta", Color.magenta }, { "white", Color.white }, { "silver", new Color(0.753f, 0.753f, 0.753f) },
            { "grey", Color.gray }, { "gray", Color.gray }, { "black", Color.black }, { "orange", new Color(1f, 0.647f, 0f) }, { "brown", new Color(0.647f, 0.165f, 0.165f) },
            { "maroon", new Color(0.502f, 0f, 0f) }, { "green", new Color(0f, 0.502f, 0f) }, { "olive", new Color(0.502f, 0.502f, 0f) }, { "navy", new Color(0f, 0f, 0.502f) },
            { "teal", new Color(0f, 0.502f, 0.502f) }, { "aqua", Color.cyan },
        };

        // "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(htmlString)) return false;
            if (htmlString[0] != '#') return s_Named.TryGetValue(htmlString, out color);
            string hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a);
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        // Replaces the texture's size and pixels with the decoded image; false (texture unchanged) for data it cannot read.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored, so the texture stays readable, unlike Unity, which drops
            // the CPU copy of the pixels when it is true; JPEG data also gives false here, whereas
            // Unity decodes JPG as well as PNG.
            if (tex == null || data == null || !TryDecodePng(data, out int width, out int height, out byte[] rgba)) return false;
            tex.SetRawRgba(width, height, rgba);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            byte[] rgba = tex.RawRgba();
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            // Rows top to bottom; the texture's row 0 is the bottom one.
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                raw.Write(rgba, y * w * 4, w * 4);
            }
            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var header = new byte[13];
            WriteBig(header, 0, (uint)w);
            WriteBig(header, 4, (uint)h);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteBig(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint ReadBig(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteBig(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            var crc = new byte[4];
            WriteBig(crc, 0, Crc(typeBytes.Concat(data)));
            s.Write(crc, 0, 4);
        }

        private static uint Crc(IEnumerable<byte> bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }

        private static bool TryDecodePng(byte[] data, out int width, out int height, out byte[] rgba)
        {
            width = height = 0;
            rgba = null;
            if (data.Length < 8 || !data.Take(8).SequenceEqual(Signature)) return false;
            int depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int len = (int)ReadBig(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (at + 12 + len > data.Length) return false;
                int body = at + 8;
                switch (type)
                {
                    case "IHDR":
                        width = (int)ReadBig(data, body);
                        height = (int)ReadBig(data, body + 4);
                        depth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE": palette = data.Skip(body).Take(len).ToArray(); break;
                    case "tRNS": alpha = data.Skip(body).Take(len).ToArray(); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                at += 12 + len;
                if (type == "IEND") break;
            }
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || colorType == 3 && palette == null) return false;
            byte[] raw;
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                var output = new MemoryStream();
                z.CopyTo(output);
                raw = output.ToArray();
            }
            catch (InvalidDataException)
            {
                return false;
            }
            int stride = width * channels;
            if (raw.Length < (stride + 1) * height) return false;
            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    int v = raw[y * (stride + 1) + 1 + x];
                    int left = x >= channels ? rows[y * stride + x - channels] : 0;
                    int up = y > 0 ? rows[(y - 1) * stride + x] : 0;
                    int upLeft = x >= channels && y > 0 ? rows[(y - 1) * stride + x - channels] : 0;
                    switch (filter)
                    {
                        case 1: v += left; break;
                        case 2: v += up; break;
                        case 3: v += (left + up) / 2; break;
                        case 4:
                        {
                            int p = left + up - upLeft, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                            v += pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                            break;
                        }
                    }
                    rows[y * stride + x] = (byte)v;
                }
            }
            rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int src = y * stride + x * channels;
                    // PNG rows run top to bottom; the texture's row 0 is the bottom one.
                    int dst = ((height - 1 - y) * width + x) * 4;
                    byte r, g, b, a = 255;
                    switch (colorType)
                    {
                        case 0: r = g = b = rows[src]; break;
                        case 2: r = rows[src]; g = rows[src + 1]; b = rows[src + 2]; break;
                        case 3:
                        {
                            int i = rows[src];
                            r = palette[i * 3]; g = palette[i * 3 + 1]; b = palette[i * 3 + 2];
                            if (alpha != null && i < alpha.Length) a = alpha[i];
                            break;
                        }
                        case 4: r = g = b = rows[src]; a = rows[src + 1]; break;
                        default: r = rows[src]; g = rows[src + 1]; b = rows[src + 2]; a = rows[src + 3]; break;
                    }
                    rgba[dst] = r; rgba[dst + 1] = g; rgba[dst + 2] = b; rgba[dst + 3] = a;
                }
            return true;
        }
    }
}
