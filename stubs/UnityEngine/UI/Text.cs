// Stands in for the engine's Font, FontStyle and TextAnchor and for UnityEngine.UI.Text. Fonts are
// the font files found on this machine; text is kept, and its size is estimated from the font size
// and the character count (TextMetrics), as nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = Path.GetFileNameWithoutExtension(name); SourcePath = name; }

        /// <summary>The file the font was made from, when one was given.</summary>
        internal string SourcePath { get; }
        public string[] fontNames { get; set; } = Array.Empty<string>();
        public int fontSize { get; private set; }
        /// <summary>
        /// This is fixed at true, while the engine reports whether the font really is dynamic.
        /// </summary>
        public bool dynamic => true;
        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
            => new Font { name = fontname, fontNames = new[] { fontname }, fontSize = size };

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font { name = fontnames.Length > 0 ? fontnames[0] : "", fontNames = fontnames, fontSize = size };

        // Glyph textures are not made: nothing is drawn.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters) { }

        private static readonly string[] FontFolders =
        {
            "/usr/share/fonts", "/usr/local/share/fonts",
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "fonts"),
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"),
        };

        /// <summary>The font files installed on this machine.</summary>
        public static string[] GetPathsToOSFonts()
        {
            var paths = new List<string>();
            // Only these folders are searched, so the macOS font folders are never scanned, while
            // the engine's call also lists fonts there.
            foreach (string folder in FontFolders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                {
                    string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".ttf" || ext == ".otf" || ext == ".ttc") paths.Add(file);
                }
            }
            return paths.ToArray();
        }

        /// <summary>The installed fonts, named after their files.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in GetPathsToOSFonts()) names.Add(System.IO.Path.GetFileNameWithoutExtension(path));
            return new List<string>(names).ToArray();
        }
    }

    /// <summary>Estimated text sizes: an average glyph is 0.5 of the font size wide, a line 1.2 of it tall.</summary>
    internal static class TextMetrics
    {
        internal const float GlyphWidth = 0.5f;
        internal const float LineHeight = 1.2f;

        /// <summary>The text without rich-text tags such as &lt;b&gt; or &lt;color=#fff&gt;.</summary>
        internal static string Plain(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text) || !richText || text.IndexOf('<') < 0) return text ?? "";
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i) { i = end; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        internal static float Width(string line, float fontSize, bool bold) => line.Length * fontSize * GlyphWidth * (bold ? 1.1f : 1f);

        /// <summary>The lines the text breaks into within a width (no width: only at line breaks).</summary>
        internal static List<string> Lines(string text, float fontSize, bool bold, float wrapWidth)
        {
            var lines = new List<string>();
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                if (wrapWidth <= 0f || Width(paragraph, fontSize, bold) <= wrapWidth) { lines.Add(paragraph); continue; }
                string line = "";
                foreach (string word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && Width(candidate, fontSize, bold) > wrapWidth) { lines.Add(line); line = word; }
                    else line = candidate;
                }
                lines.Add(line);
            }
            return lines;
        }

        internal static Vector2 Size(string text, float fontSize, bool bold, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float width = 0f;
            List<string> lines = Lines(text, fontSize, bold, wrapWidth);
            foreach (string line in lines) width = Mathf.Max(width, Width(line, fontSize, bold));
            return new Vector2(width, lines.Count * fontSize * LineHeight);
        }
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }

    public class Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set { value ??= ""; if (_text == value) return; _text = value; SetVerticesDirty(); } }
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle = FontStyle.Normal;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public bool supportRichText = true;
        public float lineSpacing = 1f;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;

        public override Texture mainTexture => font != null && font.material != null ? font.material.mainTexture : null;

        private bool Bold => fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic;
        public virtual float preferredWidth => TextMetrics.Size(TextMetrics.Plain(_text, supportRichText), fontSize, Bold, 0f).x;
        public virtual float preferredHeight
            => TextMetrics.Size(TextMetrics.Plain(_text, supportRichText), fontSize, Bold, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f).y * lineSpacing;
    }
}
