/*
 * Holds the editor theme and UI preferences in a BepInEx config file and recolors live UI when the
 * theme changes. Initialize creates the config once, binds its entries and applies the stored
 * theme, and setters call it first. Colors derives a fixed 14-entry palette from accent, surface,
 * text and opacity. Track records which palette index a graphic's color matches. Apply rebuilds
 * the palette and recolors the role-tracked graphics under the registered roots, along with
 * gradients, input fields and checkboxes, by matching their colors against the old palette.
 * RawImage and graphics marked with SPTVFXFixedColor are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    internal sealed class SPTVFXThemeSettings
    {
        public Color Accent = new Color(0.94f, 0.66f, 0.31f);
        public Color Surface = new Color(0.055f, 0.058f, 0.065f);
        public Color Text = new Color(0.91f, 0.91f, 0.89f);
        public float Opacity = 0.98f;

        public SPTVFXThemeSettings Copy()
        {
            // All fields are value types (Color structs and a float), so a memberwise clone is a
            // fully independent copy.
            return (SPTVFXThemeSettings)MemberwiseClone();
        }
    }

    internal static class SPTVFXUITheme
    {
        /// <summary>
        /// Defaults let the palette getters work before Initialize has run.
        /// </summary>
        private static SPTVFXThemeSettings _settings = new SPTVFXThemeSettings();
        private static Color[] _colors = Colors(_settings);
        private static ConfigFile _config;
        private static ConfigEntry<string> _accent, _surface, _text;
        private static ConfigEntry<float> _opacity;
        private static ConfigEntry<float> _scale;
        private static ConfigEntry<bool> _showTips;
        private static ConfigEntry<bool> _showMotionPaths;
        private static ConfigEntry<bool> _garageAutoFrame;
        /// <summary>
        /// Hierarchies that Apply walks. Destroyed objects compare equal to null in Unity and are
        /// pruned before each use.
        /// </summary>
        private static readonly List<GameObject> Roots = new List<GameObject>();
        // Palette role per tracked graphic, held without keeping the graphic alive.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Graphic, GraphicRole>
            GraphicRoles = new System.Runtime.CompilerServices.ConditionalWeakTable<Graphic, GraphicRole>();
        /// <summary>
        /// A mutable box, so Apply can update a graphic's role in place without touching the weak
        /// table.
        /// </summary>
        private sealed class GraphicRole { internal int Value; internal GraphicRole(int value) { Value = value; } }

        /// <summary>
        /// Before Initialize the entry is null, and null != false is true, so tooltips default to
        /// on. The same pattern holds for the other toggles.
        /// </summary>
        internal static bool ShowTips { get { return _showTips?.Value != false; } }
        internal static bool ShowMotionPaths { get { return _showMotionPaths?.Value != false; } }
        /// <summary>
        /// Writes scale, tips and paths, then saves and applies the theme. On any exception it
        /// restores the previous values, re-saves the previous theme while swallowing errors from
        /// that restore, and rethrows the original exception.
        /// </summary>
        internal static void SavePreferences(SPTVFXThemeSettings theme, float scale, bool tips, bool paths)
        {
            Initialize();
            // Current returns a copy, so priorTheme is not affected when Save later replaces the
            // settings.
            var priorTheme = Current; var priorScale = _scale.Value; var priorTips = ShowTips; var priorPaths = ShowMotionPaths;
            try
            {
                _scale.Value = SPTVFXUIScale.Normalize(scale);
                _showTips.Value = tips; _showMotionPaths.Value = paths;
                Save(theme); SPTVFXUIScale.Refresh();
            }
            catch
            {
                _scale.Value = priorScale; _showTips.Value = priorTips; _showMotionPaths.Value = priorPaths;
                try { Save(priorTheme); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Falls back to 100 percent before Initialize has created the entry.
        /// </summary>
        internal static float ScalePercent { get { return SPTVFXUIScale.Normalize(_scale != null ? _scale.Value : 100f); } }
        internal static void SetScale(float value)
        {
            // Auto-save is off, so the explicit Save is what writes the value to disk.
            Initialize(); _scale.Value = SPTVFXUIScale.Normalize(value); _config.Save(); SPTVFXUIScale.Refresh();
        }

        internal static bool GarageAutoFrame { get { return _garageAutoFrame?.Value != false; } }
        internal static void SetGarageAutoFrame(bool enabled) { Initialize(); _garageAutoFrame.Value = enabled; _config.Save(); }

        internal static Color Panel { get { return _colors[0]; } }
        internal static Color Header { get { return _colors[1]; } }
        internal static Color Control { get { return _colors[2]; } }
        internal static Color Accent { get { return _colors[3]; } }
        internal static Color Fill { get { return _colors[4]; } }
        internal static Color RangeSelection { get { return _colors[5]; } }
        internal static Color Text { get { return _colors[6]; } }
        internal static Color Muted { get { return _colors[7]; } }
        internal static Color Line { get { return _colors[8]; } }
        internal static Color Selected { get { return _colors[9]; } }
        internal static Color AccentShade { get { return _colors[10]; } }
        internal static Color Inset { get { return _colors[11]; } }
        internal static Color TrackSurface { get { return _colors[12]; } }
        internal static Color Ruler { get { return _colors[13]; } }
        /// <summary>
        /// Returns a copy so callers cannot change the live settings without going through Apply.
        /// </summary>
        internal static SPTVFXThemeSettings Current { get { return _settings.Copy(); } }

        internal static void Initialize()
        {
            // A non-null config marks the class as initialized, so the rest runs only once.
            if (_config != null) return;
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, "SPTVFX.UI.cfg"), true);
            // With auto-save off, several values can be set and then written with a single Save.
            _config.SaveOnConfigSet = false;
            // RotationSnap receives the same config instance, so its settings live in this file as
            // well.
            RotationSnap.Initialize(_config);
            _accent = _config.Bind("Appearance", "Accent", "#F0A84F", "Buttons, selection, and highlights.");
            _surface = _config.Bind("Appearance", "Panels", "#0E0F11", "Base color of editor panels.");
            _text = _config.Bind("Appearance", "Text", "#E8E8E3", "Primary editor text color.");
            _opacity = _config.Bind("Appearance", "Opacity", 0.98f,
                new ConfigDescription("Panel opacity.", new AcceptableValueRange<float>(0.65f, 1)));
            _scale = _config.Bind("Appearance", "UI scale", 100f,
                new ConfigDescription("Interface size in percent. Applies to mod controls independently of render resolution.",
                new AcceptableValueRange<float>(75f, 150f)));
            _showTips = _config.Bind("Editor", "Helpful tooltips", true,
                "Show editor tooltips.");
            _showMotionPaths = _config.Bind("Editor", "Motion path helpers", true,
                "Allow motion path helpers in the viewport.");
            _garageAutoFrame = _config.Bind("Garage", "Auto-frame selected material", true,
                "Move the garage camera to selected parts. Disable to retain your manually positioned view while editing.");
            // Any hex string that fails to parse keeps the default color, and opacity is clamped
            // again in case the file was edited outside the allowed range.
            var settings = new SPTVFXThemeSettings();
            Color loaded;
            if (ColorUtility.TryParseHtmlString(_accent.Value, out loaded)) settings.Accent = loaded;
            if (ColorUtility.TryParseHtmlString(_surface.Value, out loaded)) settings.Surface = loaded;
            if (ColorUtility.TryParseHtmlString(_text.Value, out loaded)) settings.Text = loaded;
            settings.Opacity = Mathf.Clamp(_opacity.Value, 0.65f, 1);
            Apply(settings);
        }

        internal static void Register(GameObject root)
        {
            // Destroyed roots are pruned here too, and a duplicate registration is ignored.
            Roots.RemoveAll(r => r == null);
            if (root != null && !Roots.Contains(root)) Roots.Add(root);
        }

        internal static void Track(Graphic graphic, Color color)
        {
            // RawImage is intentionally untracked.
            if (graphic == null || graphic is RawImage) return;
            // A color matching a palette role becomes a live role; other colors are left untouched.
            int role = FindRole(color, _colors, -1);
            // ConditionalWeakTable.Add throws for an existing key, so any earlier role is removed
            // first and re-tracking replaces it.
            if (role >= 0) { GraphicRoles.Remove(graphic); GraphicRoles.Add(graphic, new GraphicRole(role)); }
        }

        /// <summary>
        /// Only RGB is stored, because ToHtmlStringRGB drops alpha. The alphas are derived again in
        /// Colors.
        /// </summary>
        internal static void Save(SPTVFXThemeSettings settings)
        {
            Initialize();
            _accent.Value = "#" + ColorUtility.ToHtmlStringRGB(settings.Accent);
            _surface.Value = "#" + ColorUtility.ToHtmlStringRGB(settings.Surface);
            _text.Value = "#" + ColorUtility.ToHtmlStringRGB(settings.Text);
            _opacity.Value = Mathf.Clamp(settings.Opacity, 0.65f, 1);
            _config.Save();
            Apply(settings);
        }

        internal static void Apply(SPTVFXThemeSettings settings)
        {
            // The old palette is kept because graphics still carry its colors, and it is needed to
            // find their roles.
            Color[] before = _colors; _settings = settings.Copy(); _colors = Colors(_settings);
            Func<Color, Color> remap = c => Remap(c, before, _colors);
            Roots.RemoveAll(r => r == null);
            var done = new HashSet<Graphic>();
            var componentsDone = new HashSet<Component>();
            foreach (var root in Roots)
            {
                foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
                {
                    GraphicRole role;
                    // The done set stops a graphic from being processed twice when registered
                    // hierarchies overlap.
                    if (!done.Add(graphic) || graphic is RawImage
                        || graphic.GetComponent<SPTVFXFixedColor>() != null
                        || !GraphicRoles.TryGetValue(graphic, out role)) continue;
                    // The recorded role wins if its RGB still matches. Otherwise a graphic
                    // recolored to another palette color since Track takes that role, and one set
                    // to a non-palette color is skipped.
                    int match = FindRole(graphic.color, before, role.Value);
                    if (match < 0) continue;
                    role.Value = match;
                    Color c = _colors[match];
                    // Role 0, the surface, carries the opacity setting and so takes the new alpha.
                    // Other roles keep the graphic's alpha, so a faded element stays faded.
                    if (match != 0) c.a = graphic.color.a;   // keep the graphic's current alpha
                    graphic.color = c;
                }
                // Gradients have no recorded role, so their colors are remapped by RGB match.
                // SetVerticesDirty makes the graphic rebuild its mesh with the new colors.
                foreach (var gradient in root.GetComponentsInChildren<VerticalGradientEffect>(true))
                    if (componentsDone.Add(gradient)) { gradient.TopColor = remap(gradient.TopColor); gradient.BottomColor = remap(gradient.BottomColor); gradient.GetComponent<Graphic>()?.SetVerticesDirty(); }
                foreach (var tab in root.GetComponentsInChildren<SPTVFXTabGradient>(true))
                    if (componentsDone.Add(tab)) { tab.GetComponent<Graphic>()?.SetVerticesDirty(); }
                foreach (var input in root.GetComponentsInChildren<TMPro.TMP_InputField>(true))
                    if (componentsDone.Add(input)) { input.selectionColor = remap(input.selectionColor); input.caretColor = remap(input.caretColor); }
                foreach (var checkbox in root.GetComponentsInChildren<SPTVFXCheckboxHoverTarget>(true))
                    if (componentsDone.Add(checkbox)) checkbox.RemapTheme(remap);
            }
            SPTVFXDemoController.RefreshAppearance();
        }

        // A translucent theme color can be intentionally identical to another role's RGB
        // at a different alpha on the same surface. Match exact alpha first, then RGB.
        private static bool SameRgb(Color a, Color b) { return Mathf.Abs(a.r - b.r) < 0.0001f && Mathf.Abs(a.g - b.g) < 0.0001f && Mathf.Abs(a.b - b.b) < 0.0001f; }
        /// <summary>
        /// Example: accent (role 3) is the accent RGB at alpha 1, and selection (role 8) is the
        /// same RGB at 0.15. A graphic with that RGB at alpha 0.15 and no preference matches role 8
        /// in the exact-alpha pass. With preferred 3, the first check returns 3 on RGB alone.
        /// Control and fill (4 and 5) also share RGB.
        /// </summary>
        private static int FindRole(Color value, Color[] colors, int preferred)
        {
            if (preferred >= 0 && SameRgb(value, colors[preferred])) return preferred;
            for (int i = 0; i < colors.Length; i++)
                if (SameRgb(value, colors[i]) && Mathf.Abs(value.a - colors[i].a) < 0.0001f) return i;
            for (int i = 0; i < colors.Length; i++) if (SameRgb(value, colors[i])) return i;
            return -1;
        }

        /// <summary>
        /// Returns the first RGB match in index order, so when roles share RGB the lower index
        /// wins. Index 0 takes its new alpha and every other index keeps the value's alpha. A color
        /// matching no role is returned unchanged.
        /// </summary>
        private static Color Remap(Color value, Color[] before, Color[] after)
        {
            for (int i = 0; i < before.Length; i++)
            {
                Color b = before[i];
                if (Mathf.Abs(value.r - b.r) < 0.0001f && Mathf.Abs(value.g - b.g) < 0.0001f && Mathf.Abs(value.b - b.b) < 0.0001f)
                {
                    Color c = after[i];
                    if (i != 0) c.a = value.a;
                    return c;
                }
            }
            return value;
        }

        /// <summary>
        /// Array order defines the role indices used by the getters above. Lighter tiers are lerps
        /// of the surface toward white. Example: surface gray 0.1 gives a panel of 0.1 + 0.9 x
        /// 0.032 = 0.1288 per channel.
        /// </summary>
        private static Color[] Colors(SPTVFXThemeSettings s)
        {
            Func<Color, Color> opaque = c => { c.a = 1; return c; };
            // Only the surface carries the opacity setting. Every other entry is forced opaque or
            // given an explicit alpha.
            Color surface = s.Surface; surface.a = Mathf.Clamp(s.Opacity, 0.65f, 1);
            Color accent = s.Accent; accent.a = 1; Color text = s.Text; text.a = 1;
            Color panel = opaque(Color.Lerp(surface, Color.white, 0.032f));
            Color header = opaque(Color.Lerp(surface, Color.white, 0.07f));
            Color control = Color.Lerp(header, accent, 0.65f);
            Color fill = control; fill.a = 0.58f;
            Color selection = accent; selection.a = 0.15f;
            // Multiplying a Color also scales its alpha, so alpha is reset to 1 after darkening.
            Color accentShade = accent * 0.68f; accentShade.a = 1;
            return new[] { surface, panel, header, accent, control, fill, text,
                Color.Lerp(opaque(surface), text, 0.61f),
                selection, Color.Lerp(header, accent, 0.22f), accentShade,
                opaque(surface * 0.55f),
                opaque(Color.Lerp(surface, Color.white, 0.025f)),
                opaque(Color.Lerp(surface, Color.white, 0.05f)) };
        }
    }

    // Opt-out marker: graphics carrying it are left unchanged by theme changes.
    internal sealed class SPTVFXFixedColor : MonoBehaviour { }
}
