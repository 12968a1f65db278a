// Stands in for TMPro's text: TMP_Text, TextMeshProUGUI, TextMeshPro, TMP_FontAsset, TMP_Settings,
// ShaderUtilities and the option enums, and for the TextCore glyph render modes a font asset is made
// with. Text and its settings are kept; preferred sizes are estimated from the font size and the
// character count (UnityEngine.TextMetrics); nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED, SMOOTH, RASTER_HINTED, RASTER, SDF, SDF8, SDF16, SDF32, SDFAA_HINTED, SDFAA }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    /// <summary>A font for TMP text, made from an engine Font.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile { get; private set; }
        public Material material;
        public Texture2D[] atlasTextures = Array.Empty<Texture2D>();
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
            => CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var asset = new TMP_FontAsset();
            asset.name = font.name;
            asset.sourceFontFile = font;
            asset.atlasPopulationMode = atlasPopulationMode;
            asset.isMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
            // Glyphs would be drawn into the atlas on demand; none are, so the first page stays at its initial 1x1.
            asset.atlasTextures = new[] { new Texture2D(1, 1) };
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field"));
            return asset;
        }
    }

    public static class TMP_Settings
    {
        /// <summary>No font asset ships with the stand-in.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }

    public static class ShaderUtilities { }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        private TMP_FontAsset _font;

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

        public TMP_FontAsset font { get => _font; set { _font = value; SetAllDirty(); } }
        /// <summary>
        /// The setter ignores the value, while TMP assigns it as the text's shared material; the
        /// getter always reads the font asset's material.
        /// </summary>
        public virtual Material fontSharedMaterial { get => _font != null ? _font.material : null; set { } }
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public bool richText = true;
        public Vector4 margin;
        public float characterSpacing;
        public float lineSpacing;

        private bool Bold => (fontStyle & FontStyles.Bold) != 0;
        private string Shown
        {
            get
            {
                string plain = TextMetrics.Plain(m_text, richText);
                if ((fontStyle & FontStyles.UpperCase) != 0) plain = plain.ToUpperInvariant();
                else if ((fontStyle & FontStyles.LowerCase) != 0) plain = plain.ToLowerInvariant();
                return plain;
            }
        }

        /// <summary>The estimated size of a text within a width (0: no wrapping), margins included.</summary>
        private Vector2 Measure(string shown, float width)
        {
            float wrap = enableWordWrapping && width > 0f ? Mathf.Max(0.01f, width - margin.x - margin.z) : 0f;
            Vector2 size = TextMetrics.Size(shown, fontSize, Bold, wrap);
            size.x += shown.Length * characterSpacing * 0.01f * fontSize;
            return new Vector2(size.x + margin.x + margin.z, size.y + margin.y + margin.w);
        }

        public float preferredWidth => Measure(Shown, 0f).x;
        public float preferredHeight => Measure(Shown, rectTransform.rect.width).y;

        public Vector2 GetPreferredValues() => Measure(Shown, rectTransform.rect.width);
        public Vector2 GetPreferredValues(float width, float height) => Measure(Shown, width);
        public Vector2 GetPreferredValues(string text) => Measure(TextMetrics.Plain(text, richText), 0f);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(TextMetrics.Plain(text, richText), width);

        /// <summary>
        /// Both flags are ignored here, while TMP reads them to decide whether to update an
        /// inactive object and whether to parse the text again.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => Rebuild();
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
