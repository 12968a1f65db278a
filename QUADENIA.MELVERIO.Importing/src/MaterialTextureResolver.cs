using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Assimp;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>
    /// Decides which file feeds each texture channel of a material. The user's manual choice for
    /// the material wins ("" disables a channel); then the material's own links, resolved inside
    /// the selected folders only; then, for a non-GLB material with no links at all, the unlinked
    /// texture set matched by name or UDIM tile. The same answer serves inspection and import.
    /// </summary>
    internal sealed class MaterialTextureResolver
    {
        /// <summary>Channel names as inspection reports them and as manual bindings name them.</summary>
        internal static readonly string[] Channels = { "Albedo", "Normal", "Height", "Metallic", "Roughness", "Opacity", "Emission" };
        /// <summary>The name-matching word for each channel, as UnboundModelTextures sorts files.</summary>
        private static readonly string[] Words = { "albedo", "normal", "height", "metallic", "roughness", "opacity", "emission" };
        private static readonly TextureType[] Types = { TextureType.BaseColor, TextureType.Normals, TextureType.Height, TextureType.Metalness, TextureType.Roughness, TextureType.Opacity, TextureType.Emissive };

        private readonly Scene scene;
        private readonly ModelImportOptions options;
        private readonly Action<string> warn;
        private readonly bool glb;
        private UnboundModelTextures? unbound;

        internal TexturePackageIndex Index { get; }

        internal MaterialTextureResolver(Scene scene, ModelImportOptions options, Action<string> warn)
        {
            this.scene = scene;
            this.options = options;
            this.warn = warn;
            glb = Path.GetExtension(options.SourcePath).Equals(".glb", StringComparison.OrdinalIgnoreCase);
            Index = new TexturePackageIndex(options, warn);
            // Manual choices are accepted wherever the user picked them.
            foreach (ModelImportMaterialBinding binding in options.TextureBindings ?? new List<ModelImportMaterialBinding>())
                foreach (string? path in new[] { binding.Albedo, binding.Normal, binding.Height, binding.Metallic, binding.Roughness, binding.Opacity, binding.Emission })
                    if (!string.IsNullOrEmpty(path)) Index.AllowManual(path);
        }

        internal UnboundModelTextures.Maps Resolve(Mesh mesh, Material material, int index, bool inspect)
        {
            var maps = new UnboundModelTextures.Maps();
            ModelImportMaterialBinding? binding = options.TextureBindings?.FirstOrDefault(b => b.MaterialIndex == index);
            // A binding saved for another material at this index is not applied.
            if (binding != null && binding.MaterialName != null && binding.MaterialName != (material.Name ?? ""))
            {
                warn("Material " + index + " ('" + material.Name + "') no longer matches the texture choices saved for '" + binding.MaterialName + "'; they were not applied.");
                binding = null;
            }
            TextureSlot[] linked = material.GetAllMaterialTextures();
            // Names are matched only in a model whose materials link no texture at all (a linked
            // scene's plain materials are meant to be plain), and never in GLB ones.
            UnboundModelTextures.Maps? recovered = glb || scene.Materials.Any(m => m.GetAllMaterialTextures().Length > 0) ? null : Unbound().Recover(mesh, material);
            if (recovered != null) { maps.U = recovered.U; maps.V = recovered.V; maps.NeutralTint = recovered.NeutralTint; }
            for (int channel = 0; channel < Channels.Length; channel++)
            {
                string status = "None";
                string? resolvedPath = null;
                string[] candidates = Array.Empty<string>();
                TextureSlot? slot = null;
                bool packed = false;
                string? manual = binding == null ? null : Manual(binding, channel);
                TextureSlot? authored = Authored(linked, channel);
                if (manual != null && manual.Length == 0) status = "Disabled";
                else if (manual != null)
                {
                    status = "Manual"; resolvedPath = manual;
                    slot = new TextureSlot(manual, Types[channel], 0, TextureMapping.FromUV, (authored ?? Authored(linked, 0))?.UVIndex ?? 0, 1, TextureOperation.Multiply, TextureWrapMode.Wrap, TextureWrapMode.Wrap, 0);
                }
                else if (authored != null)
                {
                    TextureSlot value = authored.Value;
                    // glTF's metallic-roughness map is one packed image: metal in blue, roughness in green.
                    packed = glb && (channel == 3 || channel == 4);
                    if (value.FilePath != null && value.FilePath.StartsWith("*", StringComparison.Ordinal))
                    {
                        status = "Embedded"; resolvedPath = value.FilePath; slot = value;
                    }
                    else
                    {
                        string? found = Index.Resolve(value.FilePath ?? "", out candidates);
                        if (found != null) { status = "Authored"; resolvedPath = found; value.FilePath = found; slot = value; }
                        else if (candidates.Length > 1)
                        {
                            status = "Ambiguous reference";
                            warn("Texture '" + Path.GetFileName((value.FilePath ?? "").Replace('\\', '/')) + "' of material '" + material.Name + "' matches several files in the model package. Choose the intended map in the material list; no map was guessed.");
                        }
                        // An unresolved link is kept, so reading it reports the missing file by name.
                        else { status = "Missing"; slot = value; }
                    }
                }
                else if (recovered != null && Recovered(recovered, channel) != null)
                {
                    slot = Recovered(recovered, channel);
                    status = "Recovered"; resolvedPath = slot!.Value.FilePath;
                }
                Assign(maps, channel, slot, packed);
                if (inspect)
                    maps.Inspection[Channels[channel]] = new ModelImportTextureInspection
                    {
                        Channel = Channels[channel], ResolvedPath = resolvedPath, Status = status,
                        // Embedded identifiers ("*0") are never offered as local files.
                        Candidates = candidates.Concat(Index.Candidates(Words[channel])).Where(p => !p.StartsWith("*", StringComparison.Ordinal)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    };
            }
            return maps;
        }

        private UnboundModelTextures Unbound()
        {
            // Single-material models may take the folder's only texture set whatever its name.
            bool singleMaterial = scene.Meshes.Where(m => m.Faces.Any(f => f.IndexCount == 3)).Select(m => m.MaterialIndex).Distinct().Count() == 1;
            return unbound ??= new UnboundModelTextures(options, singleMaterial, warn, Index.AutomaticFiles);
        }

        private static string? Manual(ModelImportMaterialBinding binding, int channel) => channel switch
        {
            0 => binding.Albedo, 1 => binding.Normal, 2 => binding.Height, 3 => binding.Metallic, 4 => binding.Roughness, 5 => binding.Opacity, _ => binding.Emission
        };

        /// <summary>
        /// The material's first link for the channel. Base colour falls back to diffuse, and the
        /// glTF metallic-roughness map (stored under Unknown) feeds both metal and roughness.
        /// </summary>
        private static TextureSlot? Authored(TextureSlot[] linked, int channel)
        {
            TextureSlot? First(TextureType type) => linked.Where(s => s.TextureType == type).OrderBy(s => s.TextureIndex).Select(s => (TextureSlot?)s).FirstOrDefault();
            return channel switch
            {
                0 => First(TextureType.BaseColor) ?? First(TextureType.Diffuse),
                1 => First(TextureType.Normals),
                2 => First(TextureType.Height),
                3 => First(TextureType.Metalness) ?? First(TextureType.Unknown),
                4 => First(TextureType.Roughness) ?? First(TextureType.Unknown),
                5 => First(TextureType.Opacity),
                _ => First(TextureType.Emissive)
            };
        }

        private static TextureSlot? Recovered(UnboundModelTextures.Maps maps, int channel) => channel switch
        {
            0 => maps.Albedo, 1 => maps.Normal, 2 => maps.Height, 3 => maps.Metallic, 4 => maps.Roughness, 5 => maps.Opacity, _ => maps.Emission
        };

        private static void Assign(UnboundModelTextures.Maps maps, int channel, TextureSlot? slot, bool packed)
        {
            switch (channel)
            {
                case 0: maps.Albedo = slot; break;
                case 1: maps.Normal = slot; break;
                case 2: maps.Height = slot; break;
                case 3: maps.Metallic = slot; maps.MetallicPacked = packed; break;
                case 4: maps.Roughness = slot; maps.RoughnessPacked = packed; break;
                case 5: maps.Opacity = slot; break;
                default: maps.Emission = slot; break;
            }
        }
    }
}
