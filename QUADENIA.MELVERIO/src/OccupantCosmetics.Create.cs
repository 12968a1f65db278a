using System;
using System.IO;
using System.Linq;
using EFT;
using EFT.InventoryLogic;

namespace QUADENIA.MELVERIO
{
    internal static partial class OccupantCosmetics
    {
        /// <summary>
        /// Builds the item tree of one validated cosmetic through the game's item factory. Each
        /// enabled attachment must fit a real slot of its parent; helmet attachments pass through
        /// HelmetAttachmentTemplate so a known incompatible part is swapped for its counterpart.
        /// </summary>
        internal static Item Create(ItemFactory factory, OccupantCosmetic cosmetic)
        {
            if (factory == null) throw new InvalidOperationException("Character equipment is not ready yet.");
            if (cosmetic == null) throw new InvalidDataException("Invalid occupant gear.");
            Item Build(string template, OccupantCosmetic[] children, int depth)
            {
                if (depth > 8) throw new InvalidDataException("Occupant gear is nested too deeply.");
                var item = factory.CreateItem(new MongoID(), template, null);
                if (item == null) throw new InvalidOperationException("Invalid occupant gear template: " + template);
                foreach (var child in (children ?? Array.Empty<OccupantCosmetic>()).Where(c => c != null && c.Enabled))
                {
                    var childTemplate = HelmetAttachmentTemplate(template, child.Slot, child.Template);
                    var slot = item.Slots.FirstOrDefault(s => s.ID == child.Slot);
                    if (slot == null || !slot.CanContain(childTemplate)) throw new InvalidDataException("Incompatible occupant gear attachment.");
                    slot.Add(Build(childTemplate, child.Children, depth + 1));
                }
                item.SetSpawnedInSession(value: true);
                return item;
            }
            return Build(cosmetic.Template, cosmetic.Children, 0);
        }
    }
}
