using System;
using System.Collections.Generic;
using System.Linq;
using Comfort.Common;
using EFT;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The clothing the game offers for drivers and passengers, grouped by body part and side, read
    /// from the game's customization templates. Personas are the whole-character presets; faces,
    /// tops and bottoms are the wardrobe rows. A top carries the hands that go with it.
    /// </summary>
    internal sealed class DriverAppearanceCatalog
    {
        private static readonly string[] Sides = { "Usec", "Bear", "Savage" };
        internal readonly List<DriverAppearanceChoice> Personas = new List<DriverAppearanceChoice>();
        internal readonly List<DriverAppearanceChoice> Faces = new List<DriverAppearanceChoice>();
        internal readonly List<DriverAppearanceChoice> Tops = new List<DriverAppearanceChoice>();
        internal readonly List<DriverAppearanceChoice> Bottoms = new List<DriverAppearanceChoice>();
        internal readonly List<DriverAppearanceChoice> HandChoices = new List<DriverAppearanceChoice>();

        /// <summary>
        /// Throws when the game's customization data is not loaded yet.
        /// </summary>
        internal static DriverAppearanceCatalog Load()
        {
            var templates = Singleton<CustomizationSolver>.Instance?.ClothingTemplates;
            if (templates == null) throw new InvalidOperationException("Character customization is not ready yet.");
            var catalog = new DriverAppearanceCatalog();
            foreach (var template in templates)
            {
                if (template?.Side == null) continue;
                string id = template.Id.ToString();
                string label = string.IsNullOrWhiteSpace(template.Name) ? id : template.Name;
                foreach (string side in template.Side.Select(s => s.ToString()).Where(s => Sides.Contains(s)).Distinct())
                {
                    var choice = new DriverAppearanceChoice { Id = id, Label = label, Side = side, Body = id };
                    switch (template.BodyPart)
                    {
                        case EBodyModelPart.Head: catalog.Faces.Add(choice); break;
                        case EBodyModelPart.Body: catalog.Tops.Add(choice); break;
                        case EBodyModelPart.Feet: catalog.Bottoms.Add(choice); break;
                        case EBodyModelPart.Hands: catalog.HandChoices.Add(choice); break;
                        case EBodyModelPart.Texture: catalog.Personas.Add(choice); break;
                    }
                }
            }
            // Each top is worn with the first hands of its side.
            foreach (var top in catalog.Tops)
                top.Hands = catalog.HandChoices.FirstOrDefault(h => h.Side == top.Side)?.Id;
            foreach (var list in new[] { catalog.Personas, catalog.Faces, catalog.Tops, catalog.Bottoms, catalog.HandChoices })
                list.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return catalog;
        }

        /// <summary>
        /// Makes the appearance wearable for its side: a top, face or bottom that the side does not
        /// offer is replaced by the side's first choice, and the hands follow the chosen top.
        /// </summary>
        internal void MatchClothes(DriverAppearance appearance)
        {
            if (appearance == null) return;
            string side = appearance.Side;
            var top = Tops.FirstOrDefault(t => t.Side == side && t.Body == appearance.Top) ?? Tops.FirstOrDefault(t => t.Side == side);
            if (top != null)
            {
                appearance.Top = top.Body;
                if (top.Hands != null) appearance.Hands = top.Hands;
            }
            if (!Faces.Any(f => f.Side == side && f.Id == appearance.Head))
                appearance.Head = Faces.FirstOrDefault(f => f.Side == side)?.Id ?? appearance.Head;
            if (!Bottoms.Any(b => b.Side == side && b.Body == appearance.Bottom))
                appearance.Bottom = Bottoms.FirstOrDefault(b => b.Side == side)?.Body ?? appearance.Bottom;
            if (string.IsNullOrEmpty(appearance.Hands))
                appearance.Hands = HandChoices.FirstOrDefault(h => h.Side == side)?.Id;
        }
    }
}
