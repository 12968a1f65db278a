/*
 * Recovers texture maps for materials with no texture links. Each external image name is
 * classified into a channel (albedo, normal, height, metallic, roughness, opacity or emission), a
 * texture-set name and an optional UDIM tile number. The constructor groups files by tile or by
 * set name. Recover then takes maps from the tile the mesh's UVs fall in, or from the set matching
 * the material's normalized name. Every ambiguous case produces a warning and no maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Assimp;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>Matches unlinked external maps to UDIM tiles and matching set-only PBR maps by name.</summary>
    internal sealed class UnboundModelTextures
    {
        private readonly Action<string> warn;
        private readonly bool singleMaterial;
        /// <summary>
        /// Decides whether a material with no matching set warns or silently returns nothing.
        /// </summary>
        private bool hasImages;
        /// <summary>
        /// Tile number to channel to files, built from names carrying a tile number.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, List<string>>> tiles = new Dictionary<int, Dictionary<string, List<string>>>();
        /// <summary>
        /// Set names seen on each tile; a tile used by two sets is refused.
        /// </summary>
        private readonly Dictionary<int, HashSet<string>> sets = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// Set name to channel to files, built from names without a tile number.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, List<string>>> families = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        /// <summary>
        /// Matches a standalone number from 1000 to 1999: "wall_1001_albedo" gives 1001, while
        /// "tex_12345" gives none.
        /// </summary>
        private static readonly Regex Tile = new Regex(@"(?<!\d)(1\d{3})(?!\d)", RegexOptions.CultureInvariant);

        internal UnboundModelTextures(ModelImportOptions options, bool singleMaterial, Action<string> warn, string[] files)
        { this.warn = warn; this.singleMaterial = singleMaterial; hasImages = options.TextureDirectory != null || files.Length > 0;
            foreach (string file in files)
            {
                // Names that classify to no channel are ignored.
                if (!Describe(file, out int? number, out string set, out string channel)) continue;
                if (number == null)
                {
                    if (!families.TryGetValue(set, out var group)) families.Add(set, group = new Dictionary<string, List<string>>());
                    Add(group, channel, file);
                    continue;
                }
                int tile = number.Value;
                if (!sets.TryGetValue(tile, out var names)) sets.Add(tile, names = new HashSet<string>(StringComparer.Ordinal));
                names.Add(set);
                if (!tiles.TryGetValue(tile, out var maps)) tiles.Add(tile, maps = new Dictionary<string, List<string>>());
                Add(maps, channel, file);
            }
        }

        /// <summary>Separates a UDIM tile number from the texture-set and channel words of a file name.</summary>
        internal static bool Describe(string file, out int? tile, out string set, out string channel)
        {
            // Resolution suffixes are stripped first, so in "rock_albedo_1024" the 1024 is taken
            // neither as a tile nor as part of the set.
            string remainder = WithoutResolution(Path.GetFileNameWithoutExtension(file));
            MatchCollection matches = Tile.Matches(remainder);
            tile = null;
            set = channel = null;
            // Two tile-like numbers make the name unclassifiable.
            if (matches.Count > 1) return false;
            // The tile digits are removed before channel lookup, so "wall1001albedo" gives set
            // "wall".
            if (matches.Count == 1) { tile = int.Parse(matches[0].Value); remainder = remainder.Remove(matches[0].Index, matches[0].Length); }
            channel = Channel(remainder, out set);
            return channel != null;
        }

        internal Maps Recover(Mesh mesh, Material material)
        {
            // A material with any linked texture is left alone.
            if (material.GetAllMaterialTextures().Any()) return null;
            // Mixed UDIM and ordinary names are refused outright, before any material is matched.
            if (tiles.Count > 0 && families.Count > 0)
            {
                warn("The texture folder mixes UDIM and ordinary texture sets. Choose the matching maps in the material list; no texture was guessed.");
                return null;
            }
            if (tiles.Count == 0)
            {
                if (families.Count > 0) return RecoverOrdinary(mesh, material);
                if (hasImages) warn("The model has materials without texture links, and no unambiguous texture set could be matched in the texture folders. Choose its Albedo, Normal or Height maps in the material list.");
                return null;
            }
            if (!mesh.HasTextureCoords(0)) { warn("Material '" + material.Name + "' has no texture links or UV coordinates; its external UDIM textures could not be assigned."); return null; }
            // Bounds come from triangle corners only. A non-finite UV ends recovery with null and
            // no warning.
            float minU=float.MaxValue,minV=float.MaxValue,maxU=float.MinValue,maxV=float.MinValue;
            foreach (Face face in mesh.Faces.Where(f=>f.IndexCount==3))
                foreach(int index in face.Indices){Vector3 uv=mesh.TextureCoordinateChannels[0][index];if(!ModelConverter.Finite(uv.X)||!ModelConverter.Finite(uv.Y))return null;
                    minU=Math.Min(minU,uv.X);maxU=Math.Max(maxU,uv.X);minV=Math.Min(minV,uv.Y);maxV=Math.Max(maxV,uv.Y);}
            // Still at MaxValue means the mesh had no triangles.
            if (minU == float.MaxValue) return null;
            // UVs must stay in one unit square, within 0.0001. U from 1.2 to 1.9 gives floor 1 and
            // ceil(0.8999) = 1, so it is accepted. U from 0.5 to 1.5 gives 0 against 1 and is
            // rejected. U is capped at 9, V at 99, and negative values count as 0.
            int minTileU = Math.Max(0, (int)Math.Ceiling(maxU - 1f - .0001f)), minTileV = Math.Max(0, (int)Math.Ceiling(maxV - 1f - .0001f));
            int tileU = Math.Min(9, (int)Math.Floor(minU + .0001f)), tileV = Math.Min(99, (int)Math.Floor(minV + .0001f));
            if (tileU != minTileU || tileV != minTileV) { warn("Material '" + material.Name + "' spans multiple UDIM tiles, crosses a tile boundary or has an ambiguous tile. Split its mesh by texture tile or export linked textures before importing; no tile was guessed."); return null; }
            // For example, U offset 3 and V offset 2 give 1001 + 3 + 20 = 1024.
            int tile = 1001 + minTileU + 10 * minTileV;
            if (!tiles.TryGetValue(tile, out Dictionary<string, List<string>> maps))
            { warn("Material '" + material.Name + "' uses UDIM tile " + tile + ", but no matching texture maps were found. Choose that tile's maps in the material list."); return null; }
            if (maps.Any(p => p.Value.Count != 1) || sets[tile].Count != 1)
            {
                warn("UDIM tile " + tile + " has multiple candidate maps or texture-set names. Choose its channel maps in the material list; no map was guessed.");
                return null;
            }
            if (!maps.ContainsKey("albedo"))
            {
                warn("UDIM tile " + tile + " has no base-color map. Choose its Albedo map in the material list; unlinked maps were not assigned.");
                return null;
            }
            // U and V record the tile offset; NeutralTint marks the base-color tint as replaced.
            warn("Recovered unlinked UDIM tile " + tile + " from external texture names and mesh UVs; the source's placeholder color was replaced by the base-color map."); return new Maps { U = minTileU, V = minTileV, NeutralTint = true,
                Albedo = Slot(maps, "albedo", TextureType.BaseColor), Normal = Slot(maps, "normal", TextureType.Normals),
                Height = Slot(maps, "height", TextureType.Height), Metallic = Slot(maps, "metallic", TextureType.Metalness),
                Roughness = Slot(maps, "roughness", TextureType.Roughness), Opacity = Slot(maps, "opacity", TextureType.Opacity),
                Emission = Slot(maps, "emission", TextureType.Emissive) };
        }

        private Maps RecoverOrdinary(Mesh mesh, Material material)
        {
            if (!mesh.HasTextureCoords(0)) { warn("Material '" + material.Name + "' has no texture links or UV coordinates; its external textures could not be assigned."); return null; }
            // The name is normalized like set names, so material "Rock Wall" matches
            // "RockWall_BaseColor.png".
            string key = Normalize(material.Name ?? "");
            if (!families.TryGetValue(key, out Dictionary<string, List<string>> maps))
            {
                // A model with one material and one set uses that set whatever the names are.
                if (singleMaterial && families.Count == 1) maps = families.Single().Value;
                else
                {
                    warn("Material '" + material.Name + "' has no unique matching texture set. Choose its channel maps in the material list; no map was guessed.");
                    return null;
                }
            }
            if (maps.Any(p => p.Value.Count != 1)) { warn("Material '" + material.Name + "' has multiple candidate maps for the same channel. Choose the intended map in the material list; no map was guessed."); return null; }
            if (!maps.ContainsKey("albedo")) { warn("Material '" + material.Name + "' has no base-color map in its matching texture set. Choose its Albedo map in the material list; unlinked maps were not assigned."); return null; }
            warn("Recovered unlinked material '" + material.Name + "' from matching external texture names; the source's placeholder color was replaced by the base-color map.");
            return new Maps { NeutralTint = true, Albedo = Slot(maps, "albedo", TextureType.BaseColor),
                Normal = Slot(maps, "normal", TextureType.Normals), Height = Slot(maps, "height", TextureType.Height),
                Metallic = Slot(maps, "metallic", TextureType.Metalness), Roughness = Slot(maps, "roughness", TextureType.Roughness),
                Opacity = Slot(maps, "opacity", TextureType.Opacity), Emission = Slot(maps, "emission", TextureType.Emissive) };
        }

        /// <summary>
        /// Recovered texture slots, where each absent channel stays null. U and V are the tile
        /// offsets, or 0 for ordinary sets.
        /// </summary>
        internal sealed class Maps
        {
            internal int U, V;
            internal TextureSlot? Albedo, Normal, Height, Metallic, Roughness, Opacity, Emission;
            internal bool NeutralTint, MetallicPacked, RoughnessPacked;
            internal readonly Dictionary<string, ModelImportTextureInspection> Inspection = new Dictionary<string, ModelImportTextureInspection>();
        }
        private static void Add(Dictionary<string,List<string>> maps,string role,string file){if(!maps.TryGetValue(role,out List<string> files))maps.Add(role,files=new List<string>());files.Add(file);}
        /// <summary>
        /// The first file is taken because Recover has already required exactly one file per
        /// channel. Slots use UV channel 0, Multiply and Wrap on both axes.
        /// </summary>
        private static TextureSlot? Slot(Dictionary<string,List<string>> maps,string channel,TextureType type){return maps.TryGetValue(channel,out List<string> files)?new TextureSlot(files[0],type,0,TextureMapping.FromUV,0,1,TextureOperation.Multiply,TextureWrapMode.Wrap,TextureWrapMode.Wrap,0):(TextureSlot?)null;}
        /// <summary>
        /// All suffixes are tried before any prefix, so "albedo_rock_normal" is a normal map with
        /// set "albedorock". Longer words come first within a channel, so "woodbasecolor" gives set
        /// "wood" rather than "woodbase".
        /// </summary>
        private static string Channel(string name,out string set)
        {
            string normal=Normalize(name);
            string[] specs=new[]{"albedo:basecolour,basecolor,albedo,diffuse,colour,color","normal:normalopengl,normalgl,normal,nrm","height:displacement,height,bump,disp","metallic:metallic,metalness","roughness:roughness","opacity:opacity,alpha","emission:emission,emissive"};
            foreach(string spec in specs)
            {
                string[] parts=spec.Split(':');foreach(string suffix in parts[1].Split(',')) if(normal.EndsWith(suffix, StringComparison.Ordinal)){set=normal.Substring(0,normal.Length-suffix.Length);return parts[0];}
            }
            foreach(string spec in specs)
            {
                string[] parts=spec.Split(':');foreach(string prefix in parts[1].Split(',')) if(normal.StartsWith(prefix, StringComparison.Ordinal)){set=normal.Substring(prefix.Length);return parts[0];}
            }
            set=null;return null;
        }
        private static string Normalize(string value)
        {
            // Lowercases and keeps only ASCII letters and digits: "Base_Color-01" becomes
            // "basecolor01".
            return Regex.Replace(value.ToLowerInvariant(), "[^a-z0-9]", "");
        }
        private static string WithoutResolution(string value)
        {return Regex.Replace(value,@"(?:[\s_.-]+(?:\d{1,2}k|512|1024|2048|4096|8192|16384|\d{3,5}x\d{3,5}))+$","",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);}
    }
}
