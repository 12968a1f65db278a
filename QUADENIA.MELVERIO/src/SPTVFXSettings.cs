/*
 * Binds the visual toolkit's BepInEx settings under "Gameplay - Visuals" and keeps each bound
 * entry in one list. That list lets presets capture and restore every setting by key. Each
 * colourable feature toggle is paired with a colour entry and a "custom" toggle, and a custom
 * colour is only used while that toggle is on. The code also moves an old key over to a new one,
 * and gives the rules that decide whether the overlay runs, how an actor's role maps to a
 * category, and what colour and filter that category gets.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EFT;
using UnityEngine;
namespace QUADENIA.MELVERIO;
[Serializable]
public sealed class VisualPreset { public List<VisualPresetEntry> Entries = new(); }
[Serializable]
public sealed class VisualPresetEntry { public string Key, Value; }
internal static class VisualSettings
{
    /// <summary>
    /// Holds every entry bound through B, F and C, plus Snaplines. The order of binding is the
    /// order a captured preset uses.
    /// </summary>
    private static readonly List<ConfigEntryBase> Entries = new();
    /// <summary>
    /// Both maps are keyed by the same seventeen feature toggles; Corners and the filter toggles
    /// are not among them.
    /// </summary>
    private static readonly Dictionary<ConfigEntry<bool>, ConfigEntry<Color>> FeatureColors = new();
    private static readonly Dictionary<ConfigEntry<bool>, ConfigEntry<bool>> CustomColors = new();
    internal static ConfigEntry<bool> Enabled, Boxes, Corners, Fill, Skeleton, Head, Names, Roles, Distance, Weapon, Health, Snaplines, Facing, Arrows, Radar, Crosshair, Pmcs, Scavs, Bosses, Corpses, VisibleOnly, Glow, HideRecording, HideMenu, Loot, Extracts;
    internal static ConfigEntry<float> Range, Width, TextSize, GlowOpacity, GlowRadius, RadarRange, MarkerRange;
    internal static ConfigEntry<Color> PmcColor, ScavColor, BossColor, CorpseColor, HitColor, KillColor;
    internal static void Bind(ConfigFile config)
    {
        // Clearing first means a second Bind call leaves no stale entries and no duplicates in
        // later captures.
        Entries.Clear();
        FeatureColors.Clear();
        CustomColors.Clear();
        Enabled = B(config, "Enabled", false, "Enable the live-raid visual toolkit. Off performs no actor scans.");
        Boxes = B(config, "Boxes", true, "Actor bounding boxes."); Corners = B(config, "Corner boxes", true, "Corner brackets instead of full rectangles.");
        Fill = B(config, "Box fill", false, "Faint translucent box fill."); Skeleton = B(config, "Skeleton", true, "Cached body-bone connections. Does not force animation updates.");
        Head = B(config, "Head marker", false, "Ring around the head."); Names = B(config, "Names", true, "Actor names.");
        Roles = B(config, "Roles", true, "Scav, PMC or boss role."); Distance = B(config, "Distance", true, "Distance from the viewing camera.");
        Weapon = B(config, "Weapon", false, "Held item name."); Health = B(config, "Health bars", true, "Current total body health.");
        Snaplines = BindSnaplines(config);
        // Snaplines is bound outside B, so it has to be added to Entries here by hand.
        Entries.Add(Snaplines); Facing = B(config, "Facing direction", false, "Actor look-direction lines.");
        Arrows = B(config, "Offscreen arrows", true, "Edge pointers to out-of-view actors.");
        Radar = B(config, "Radar", false, "Camera-relative radar in the top-right corner.");
        Crosshair = B(config, "Crosshair", false, "Small center crosshair.");
        Pmcs = B(config, "Show PMCs", true, "Show USEC and BEAR actors."); Scavs = B(config, "Show scavs", true, "Show scavs.");
        Bosses = B(config, "Show bosses", true, "Show bosses and followers."); Corpses = B(config, "Show corpses", false, "Include dead actors.");
        VisibleOnly = B(config, "Visible only", false, "Hide actors whose head is blocked by world geometry. Sampled five times per second.");
        Glow = B(config, "Glow silhouettes", false, "Outline-only glow with a soft outer halo and a transparent actor interior.");
        HideRecording = B(config, "Hide while recording", true, "Hide all toolkit visuals during demo recording.");
        HideMenu = B(config, "Hide under menus", true, "Hide toolkit visuals while the SPTVFX console is open.");
        Loot = B(config, "Loose loot", false, "Nearby loose-item markers; excludes containers and carried inventory.");
        Extracts = B(config, "Extraction markers", false, "Map extraction locations and their current status.");
        // Float values are held to their ranges by AcceptableValueRange; for example, an actor
        // range outside 25 to 1500 is not accepted.
        Range = F(config, "Actor range", 300f, 25f, 1500f, "Maximum actor distance in metres."); Width = F(config, "Line width", 1.5f, 1f, 4f, "Overlay line thickness in pixels.");
        TextSize = F(config, "Text size", 12f, 10f, 20f, "Actor and world-marker label size."); GlowOpacity = F(config, "Glow opacity", 0.8f, 0.05f, 1f, "Outline and halo intensity.");
        GlowRadius = F(config, "Glow softness", 4f, 1f, 12f, "Halo spread in screen pixels.");
        RadarRange = F(config, "Radar range", 100f, 25f, 500f, "Radar radius in metres."); MarkerRange = F(config, "Loot range", 50f, 5f, 150f, "Maximum loose-loot marker distance.");
        PmcColor = C(config, "PMC color", new Color(1f, .36f, .28f)); ScavColor = C(config, "Scav color", new Color(1f, .8f, .25f));
        BossColor = C(config, "Boss color", new Color(.78f, .4f, 1f)); CorpseColor = C(config, "Corpse color", new Color(.6f, .65f, .7f));
        // Must run after PmcColor is bound, because DefaultFeatureColor falls back to it. The keys
        // come from each toggle's key, for example "Boxes color" and "Custom Boxes color".
        foreach (var feature in new[] { Boxes, Fill, Skeleton, Head, Names, Roles, Distance, Weapon, Health, Snaplines, Facing, Arrows, Glow, Radar, Crosshair, Loot, Extracts })
        {
            FeatureColors[feature] = C(config, feature.Definition.Key + " color", DefaultFeatureColor(feature));
            CustomColors[feature] = B(config, "Custom " + feature.Definition.Key + " color", false, "Use this feature's chosen color instead of its default or target color.");
        }
        HitColor = C(config, "Hitmarker color", Color.white); KillColor = C(config, "Killmarker color", new Color(1f, .26f, .2f));
    }
    /// <summary>
    /// Six features have their own default colours. Any other feature takes the current PMC colour,
    /// or white if PmcColor is not yet bound.
    /// </summary>
    internal static Color DefaultFeatureColor(ConfigEntry<bool> feature)
    {
        if (feature == Names) return new Color(.95f, .96f, .98f);
        if (feature == Weapon) return new Color(.75f, .79f, .83f);
        if (feature == Health) return new Color(.4f, .95f, .65f);
        if (feature == Crosshair) return Color.white;
        if (feature == Loot) return new Color(.5f, .85f, 1f);
        if (feature == Extracts) return new Color(.4f, 1f, .7f);
        return PmcColor?.Value ?? Color.white;
    }
    internal static bool HasFeatureColor(ConfigEntry<bool> feature) => FeatureColors.ContainsKey(feature);
    /// <summary>
    /// Returns the stored colour only while that feature's custom toggle is on. Features without a
    /// pair, such as Corners, always get the fallback.
    /// </summary>
    internal static Color FeatureColor(ConfigEntry<bool> feature, Color fallback) => CustomColors.TryGetValue(feature, out var custom) && custom.Value ? FeatureColors[feature].Value : fallback;
    /// <summary>
    /// Storing a colour also turns on the custom toggle. The dictionary indexers throw for a
    /// feature that has no pair.
    /// </summary>
    internal static void SetFeatureColor(ConfigEntry<bool> feature, Color color) { FeatureColors[feature].Value = color; CustomColors[feature].Value = true; }
    /// <summary>
    /// Resetting only turns the toggle off, so the stored colour is kept for the next time it is
    /// turned on.
    /// </summary>
    internal static void ResetFeatureColor(ConfigEntry<bool> feature) => CustomColors[feature].Value = false;
    private static ConfigEntry<bool> B(ConfigFile c, string key, bool value, string help) { var x = c.Bind("Gameplay - Visuals", key, value, help); Entries.Add(x); return x; }
    private static ConfigEntry<float> F(ConfigFile c, string key, float value, float min, float max, string help) { var x = c.Bind("Gameplay - Visuals", key, value, new ConfigDescription(help, new AcceptableValueRange<float>(min, max))); Entries.Add(x); return x; }
    /// <summary>
    /// Every colour entry shares the same description text.
    /// </summary>
    private static ConfigEntry<Color> C(ConfigFile c, string key, Color value) { var x = c.Bind("Gameplay - Visuals", key, value, "Role color for boxes, skeletons, labels and glow."); Entries.Add(x); return x; }

    internal static ConfigEntry<bool> BindSnaplines(ConfigFile config)
    {
        // Saving on each set is turned off while keys are bound and removed, and the finally block
        // turns it back on even if binding throws.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            // Carry a value saved under the older "Tracers" key over to "Snaplines", then drop the old key.
            var legacy = config.Bind("Gameplay - Visuals", "Tracers", false, (ConfigDescription)null);
            // BepInEx uses the old value only as a default; a Snaplines value already saved in the
            // file takes priority.
            var current = config.Bind("Gameplay - Visuals", "Snaplines", legacy.Value, "Lines from screen bottom to actors.");
            config.Remove(legacy.Definition);
            // The file is saved once, and only when saving on each set was on before.
            if (save) config.Save();
            return current;
        }
        finally { config.SaveOnConfigSet = save; }
    }

    internal static VisualPreset Capture()
    {
        var p = new VisualPreset();
        // Each setting is stored by its key as its serialized string.
        foreach (var e in Entries) p.Entries.Add(new VisualPresetEntry { Key = e.Definition.Key, Value = e.GetSerializedValue() });
        // The hitmarker setting lives on the plugin, so it is added separately when it has been
        // bound.
        if (MELVERIOPlugin.GameplayDrawHitmarkers != null) p.Entries.Add(new VisualPresetEntry { Key = "Hitmarkers", Value = MELVERIOPlugin.GameplayDrawHitmarkers.GetSerializedValue() });
        return p;
    }
    internal static void Apply(VisualPreset p)
    {
        // A null preset or a null list changes nothing.
        if (p?.Entries == null) return;
        foreach (var v in p.Entries)
        {
            if (v.Key == "Hitmarkers") MELVERIOPlugin.GameplayDrawHitmarkers?.SetSerializedValue(v.Value);
            // Old "Tracers" keys are applied to Snaplines. Unknown keys are ignored, and if a key
            // appears twice, the later value wins.
            foreach (var e in Entries) if (e.Definition.Key == (v.Key == "Tracers" ? "Snaplines" : v.Key)) e.SetSerializedValue(v.Value);
        }
    }
    /// <summary>
    /// Every condition must hold. For example, recording with hideRecording off still runs, but
    /// having a menu open with hideMenu on does not.
    /// </summary>
    internal static bool ShouldRun(bool enabled, bool raid, bool replay, bool recording, bool hideRecording, bool menu, bool hideMenu)
        => enabled && raid && !replay && !(recording && hideRecording) && !(menu && hideMenu);
    /// <summary>
    /// Returns 2 for a boss when the role contains boss, follower or sectant in any case, whatever
    /// the side; for example "followerTagilla" gives 2. Otherwise it returns 0 for USEC or BEAR and
    /// 1 for any other side.
    /// </summary>
    internal static int Category(string role, EPlayerSide side)
    {
        if (!string.IsNullOrEmpty(role) && (role.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0 || role.IndexOf("follower", StringComparison.OrdinalIgnoreCase) >= 0 || role.IndexOf("sectant", StringComparison.OrdinalIgnoreCase) >= 0)) return 2;
        return (side == EPlayerSide.Usec || side == EPlayerSide.Bear) ? 0 : 1;
    }
    /// <summary>
    /// A dead actor always gets the corpse colour, whatever its category.
    /// </summary>
    internal static Color ColorFor(int category, bool alive) => alive ? category == 2 ? BossColor.Value : category == 0 ? PmcColor.Value : ScavColor.Value : CorpseColor.Value;
    /// <summary>
    /// A dead actor is hidden unless Corpses is on, and even then it must pass its category's
    /// toggle.
    /// </summary>
    internal static bool Allows(int category, bool alive) => !alive && !Corpses.Value ? false : category == 2 ? Bosses.Value : category == 0 ? Pmcs.Value : Scavs.Value;
}
