// Stands in for the game's item database: the item templates the item factory is made with when the application starts.
// It holds the templates the plug-in's shipped occupant choices name (gear: helmet and glasses; held items: rifle and
// flashlight) and those of the main player's own items (its weapon, magazine and cartridges), each with a prefab path
// under the bundle folders of items and weapons.
using EFT.InventoryLogic;

namespace EFT
{
    /// <summary>The game's item templates, and the item factory made from them.</summary>
    public static class ItemCatalog
    {
        /// <summary>The template ids of the main player's weapon, its magazine and its cartridges.</summary>
        public const string Weapon = "weapon", Magazine = "magazine", Ammo = "ammo";

        /// <summary>An item factory holding every template.</summary>
        public static ItemFactory CreateFactory()
        {
            ItemFactory factory = new ItemFactory();
            foreach (ItemTemplate template in new ItemTemplate[]
            {
                Template(new WeaponTemplate(), Weapon, "weapon"),
                Template(new MagazineTemplate { Capacity = 30 }, Magazine, "magazine"),
                Template(new AmmoTemplate(), Ammo, "ammo"),
                Template(new ItemTemplate(), "000000000000000000000011", "Helmet"),
                Template(new ItemTemplate(), "000000000000000000000012", "Glasses"),
                Template(new WeaponTemplate(), "000000000000000000000021", "Rifle"),
                Template(new ItemTemplate(), "000000000000000000000022", "Flashlight")
            })
                factory.ItemTemplates.Add(template._id, template);
            return factory;
        }

        private static ItemTemplate Template(ItemTemplate template, string id, string name)
        {
            string file = name.ToLowerInvariant();
            template._id = id;
            template._name = template.Name = template.ShortName = name;
            template.Prefab = new ResourceKey { path = "assets/content/" + (template is WeaponTemplate ? "weapons/" : "items/") + file + ".bundle", rcid = file };
            return template;
        }
    }
}
