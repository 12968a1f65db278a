/*
 * Picks out the body-paint material among named keys and bakes a dirt layer into paint textures.
 * Projection maps a point inside a bounding box to texture coordinates: upward or downward faces
 * go to the upper band (v from .53 to .97) and side faces to the lower band (v from .03 to .47).
 * Mask turns those coordinates into a dirt weight built from value noise. On the upper band it is
 * a light base layer; on the sides it grows heavier toward the bottom. Bake applies that weight
 * pixel by pixel, blending the base color toward a mud tone and lowering metallic and smoothness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class DriveDirtData
    {
        /// <summary>
        /// Loose substring test, made case-insensitive by lowering; null counts as empty. "paint"
        /// and "body" only match as the whole name, so "bodywork" fails while "mycarpaint01"
        /// passes.
        /// </summary>
        internal static bool PrimaryName(string name)
        {
            name = (name ?? "").ToLowerInvariant();
            return name.Contains("carpaint") || name.Contains("car_paint") || name.Contains("bodypaint") ||
                name.Contains("body_paint") || name == "paint" || name == "body";
        }

        /// <summary>
        /// Strict test: removes every "Imported " and everything up to the last "::", then the rest
        /// must equal one of the six names ignoring case. For example, "Imported Car::Body" becomes
        /// "Body" and matches.
        /// </summary>
        internal static bool LinkedBodyName(string key)
        {
            var name = (key ?? "").Replace("Imported ", "");
            var separator = name.LastIndexOf("::", StringComparison.Ordinal);
            if (separator >= 0) name = name.Substring(separator + 2);
            return new[] { "carpaint", "car_paint", "bodypaint", "body_paint", "paint", "body" }.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Among keys passing the loose test, exact names (rank 0) beat substring matches (rank 1),
        /// and ordinal order breaks ties, so input order does not change the pick. Returns null
        /// when nothing matches; a null key throws on Replace.
        /// </summary>
        internal static string BodyPaintKey(IEnumerable<string> keys)
        {
            return keys.Where(k => PrimaryName(k.Replace("Imported ", "")))
                .OrderBy(BodyPaintRank).ThenBy(k => k, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>
        /// Same suffix stripping as LinkedBodyName, but yields 0 for an exact name and 1 otherwise.
        /// </summary>
        private static int BodyPaintRank(string key)
        {
            var name = key.Replace("Imported ", "");
            var separator = name.LastIndexOf("::", StringComparison.Ordinal);
            if (separator >= 0) name = name.Substring(separator + 2);
            name = name.ToLowerInvariant();
            return name == "carpaint" || name == "car_paint" || name == "bodypaint" ||
                name == "body_paint" || name == "paint" || name == "body" ? 0 : 1;
        }

        /// <summary>
        /// Each coordinate is first normalized to 0..1 within the box. If the normal's y magnitude
        /// is above .65 the face uses x and z; otherwise faces pointing mostly along x use z for u,
        /// others use x, with height as v. Example: a +x side point at z=min, halfway up, gives
        /// (.02, .25).
        /// </summary>
        internal static Vector2 Projection(Vector3 position, Vector3 normal, Vector3 minimum, Vector3 maximum)
        {
            float x = Unit(position.x, minimum.x, maximum.x), y = Unit(position.y, minimum.y, maximum.y), z = Unit(position.z, minimum.z, maximum.z);
            if (Math.Abs(normal.y) > .65f) return new Vector2(.02f + .96f * x, .53f + .44f * z);
            return new Vector2(.02f + .96f * (Math.Abs(normal.x) > Math.Abs(normal.z) ? z : x), .03f + .44f * y);
        }

        /// <summary>
        /// Clamped inverse lerp; the .001 floor on the span keeps a flat box from dividing by zero.
        /// </summary>
        private static float Unit(float v, float a, float b) { return (float)Math.Max(0, Math.Min(1, (v - a) / Math.Max(.001f, b - a))); }

        /// <summary>
        /// Value noise: bilinear blend of the four hashed cell corners with smoothstep weights, so
        /// the result stays in 0..1 and is continuous across cell edges.
        /// </summary>
        private static double Noise(double x, double y)
        {
            var xi = (int)Math.Floor(x);
            var yi = (int)Math.Floor(y);
            var tx = x - xi;
            var ty = y - yi;
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            return (Hash(xi, yi) * (1 - tx) + Hash(xi + 1, yi) * tx) * (1 - ty) +
                (Hash(xi, yi + 1) * (1 - tx) + Hash(xi + 1, yi + 1) * tx) * ty;
        }

        /// <summary>
        /// Integer hash of a lattice point. The multiplications wrap in the default unchecked
        /// context, and dividing the unsigned result by its maximum gives 0..1.
        /// </summary>
        private static double Hash(int x, int y)
        {
            var h = x * 374761393 + y * 668265263 + 197731;
            var n = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(n ^ (int)((uint)n >> 16)) / 4294967295.0;
        }

        /// <summary>
        /// At v of .5 and above (upper band) only the straight base dirt applies. Below that,
        /// weather is 1 at the bottom edge of the side band and falls to 0 at its top. Rain adds
        /// broad and detail noise, plus spots where sharp noise exceeds .63. Example: v=.03 with
        /// every noise at .5 gives straight .235 and rain .64, so the mask is .875 times amount;
        /// the result is capped at .94.
        /// </summary>
        internal static float Mask(float u, float v, float amount, float scale)
        {
            bool upper = v >= .5f;
            double above = upper ? 1 : Math.Max(0, Math.Min(1, (v - .03) / .44));
            double weather = Math.Pow(1 - above, 2.2);
            double broad = Noise(u * 13 * scale, v * 17 * scale);
            double detail = Noise(u * 65 * scale, v * 9 * scale);
            double sharp = Noise(u * 240 * scale, v * 240 * scale);
            double straight = .1 + .17 * broad + .1 * sharp;
            double rain = weather * (.28 + .42 * broad + .3 * detail) + weather * Math.Max(0, sharp - .63) * 1.8;
            return (float)Math.Max(0, Math.Min(.94, amount * (straight + (upper ? 0 : rain))));
        }

        /// <summary>
        /// Fills size*size row-major textures. Both arrays need at least that length, and size
        /// should be at least 2 so that u and v span 0..1.
        /// </summary>
        internal static void Bake(Color32[] albedo, Color32[] surface, int size, Color baseColor, DemoDriveMaterial settings)
        {
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    var u = x / (float)(size - 1);
                    var v = y / (float)(size - 1);
                    var mask = Mask(u, v, settings.Dirt, settings.DirtScale);
                    // Separate fixed-scale noise varies the mud tint so it is not one flat color.
                    var n = (float)Noise(u * 11, v * 9);
                    var mud = new Color(.24f + .14f * n, .205f + .135f * n, .15f + .12f * n);
                    // Blends from the base color toward mud by the mask; alpha stays at the base
                    // alpha.
                    albedo[y * size + x] = new Color32(Byte(baseColor.r + (mud.r - baseColor.r) * mask),
                        Byte(baseColor.g + (mud.g - baseColor.g) * mask), Byte(baseColor.b + (mud.b - baseColor.b) * mask), Byte(baseColor.a));
                    // Metallic goes in red and smoothness in alpha. Full dirt removes all metallic
                    // but only 92% of smoothness.
                    surface[y * size + x] = new Color32(Byte(settings.Metallic * (1 - mask)), 0, 0,
                        Byte(settings.Smoothness * (1 - mask * .92f)));
                }
            }
        }

        /// <summary>
        /// Rounds a 0..1 value to a byte, clamping anything outside that range.
        /// </summary>
        private static byte Byte(float v) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v * 255))); }
    }
}
