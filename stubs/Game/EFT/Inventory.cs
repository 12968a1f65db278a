// Stands in for the game's item model: items made from templates by the item factory, slots and grids that hold
// them, the equipment, and the weapon with its magazine of cartridges, durability, overheat and malfunction state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Comfort.Common;
using Diz.Binding;
using UnityEngine;

namespace EFT.InventoryLogic
{
    /// <summary>
    /// The item factory picks the item class from the template's runtime type, and falls back to a
    /// compound item only when the template lists slots; a compound item copies each template slot
    /// for itself, together with any item already in it. Slots match a template id against their
    /// filters, where an empty filter list or an empty filter accepts anything, and adding or
    /// removing an item sets its Parent to match. GetAllItems walks an item and then, depth first,
    /// everything in its slots and grids; a magazine adds its cartridge stacks, and a weapon adds
    /// its magazine, which it holds in a field rather than a slot. The prefab-path extension and
    /// the component search both run over this walk, and cloning with the same ids rebuilds slots,
    /// grids, magazine and malfunction state for the copy, whose own Parent starts out null.
    /// </summary>
    public enum EquipmentSlot
    {
        FirstPrimaryWeapon, SecondPrimaryWeapon, Holster, Scabbard, Backpack, SecuredContainer, TacticalVest,
        ArmorVest, Pockets, Eyewear, FaceCover, Headwear, Earpiece, Dogtag, ArmBand
    }

    /// <summary>The description an item is made from.</summary>
    public class ItemTemplate
    {
        public string _id;
        public string _name;
        public string Name;
        public string ShortName;
        public ResourceKey Prefab;
        public Slot[] Slots = new Slot[0];
    }

    public class WeaponTemplate : ItemTemplate
    {
        public float Durability = 100f;
        public float MaxDurability = 100f;
        public int MagazineCapacity = 30;
    }

    public class ModTemplate : ItemTemplate
    {
    }

    public class MagazineTemplate : ModTemplate
    {
        public int Capacity = 30;
    }

    public class AmmoTemplate : ItemTemplate
    {
        public int StackMaxSize = 60;
    }

    public class ThrowWeapTemplate : ItemTemplate
    {
    }

    public class BackpackTemplate : ItemTemplate
    {
    }

    public class ArmBandTemplate : ItemTemplate
    {
    }

    public class KnifeTemplate : ItemTemplate
    {
    }

    /// <summary>A melee weapon.</summary>
    public class Knife : Item
    {
        public Knife(string id, ItemTemplate template) : base(id, template)
        {
        }
    }

    public class InventoryEquipmentTemplate : ItemTemplate
    {
    }

    /// <summary>Which items a slot accepts (empty: any).</summary>
    public class ItemFilter
    {
        public string[] Filter = new string[0];
    }

    /// <summary>A part of an item: its components are looked up by type.</summary>
    public abstract class ItemComponent
    {
        public Item Item { get; internal set; }
    }

    public class TogglableComponent : ItemComponent
    {
        public bool On { get; private set; } = true;

        public void ForceToggle(bool on)
        {
            On = on;
        }
    }

    public class FaceShieldComponent : ItemComponent
    {
        public TogglableComponent Togglable;
    }

    public class RepairableComponent : ItemComponent
    {
        public float Durability = 100f;
        public float MaxDurability = 100f;
    }

    /// <summary>Something items are held in.</summary>
    public interface IContainer
    {
        string ID { get; }
        IEnumerable<Item> Items { get; }
    }

    /// <summary>A slot holds at most one item.</summary>
    public class Slot : IContainer
    {
        private readonly ItemFilter[] _filters;

        public Slot(string id, ItemFilter[] filters)
        {
            ID = id;
            _filters = filters ?? new ItemFilter[0];
            ReactiveContainedItem = new BindableState<Item>(null, null);
        }

        public string ID { get; }
        public Item ParentItem { get; internal set; }
        public Item ContainedItem { get; private set; }
        public BindableState<Item> ReactiveContainedItem { get; }
        public IEnumerable<Item> Items => ContainedItem == null ? Enumerable.Empty<Item>() : new[] { ContainedItem };

        public bool CanAccept(Item item) => item != null && CanContain(item.TemplateId);

        /// <summary>Whether the slot takes items of the template.</summary>
        public bool CanContain(string templateId)
        {
            return _filters.Length == 0 || _filters.Any(f => f.Filter.Length == 0 || f.Filter.Contains(templateId));
        }

        public void Add(Item item)
        {
            if (!CanAccept(item))
                throw new InvalidOperationException("Slot " + ID + " does not accept " + item?.TemplateId);
            ContainedItem = item;
            item.Parent = this;
            ReactiveContainedItem.Value = item;
        }

        public void RemoveItem()
        {
            if (ContainedItem != null)
                ContainedItem.Parent = null;
            ContainedItem = null;
            ReactiveContainedItem.Value = null;
        }

        public Slot CloneFor(Item owner)
        {
            Slot clone = new Slot(ID, _filters) { ParentItem = owner };
            if (ContainedItem != null)
                clone.Add(ContainedItem.CloneItemWithSameId());
            return clone;
        }
    }

    /// <summary>A storage grid holds any number of items.</summary>
    public class Grid : IContainer
    {
        private readonly List<Item> _items = new List<Item>();

        public Grid(string id)
        {
            ID = id;
        }

        public string ID { get; }
        public IEnumerable<Item> Items => _items;

        public void Add(Item item)
        {
            _items.Add(item);
            item.Parent = this;
        }

        public void RemoveAll()
        {
            foreach (Item item in _items)
                item.Parent = null;
            _items.Clear();
        }
    }

    /// <summary>An item: an id, a template and its components.</summary>
    public class Item
    {
        protected readonly List<ItemComponent> Components = new List<ItemComponent>();

        public Item(string id, ItemTemplate template)
        {
            Id = id;
            Template = template ?? new ItemTemplate();
        }

        public string Id;
        public ItemTemplate Template;
        public IContainer Parent;
        public bool SpawnedInSession;
        public virtual Slot[] Slots => new Slot[0];
        public int StackObjectsCount = 1;
        public string TemplateId => Template._id;
        public string StringTemplateId => Template._id;
        public string ShortName => Template.ShortName ?? Template.Name ?? Template._name;
        public ResourceKey Prefab => Template.Prefab;

        public void SetSpawnedInSession(bool value)
        {
            SpawnedInSession = value;
        }

        public T AddComponent<T>(T component) where T : ItemComponent
        {
            component.Item = this;
            Components.Add(component);
            return component;
        }

        public T GetItemComponent<T>() where T : ItemComponent => Components.OfType<T>().FirstOrDefault();

        /// <summary>This item and all items inside it.</summary>
        public virtual IEnumerable<Item> GetAllItems()
        {
            yield return this;
        }

        public IEnumerable<T> GetItemComponentsInChildren<T>(bool onlyMerged = true) where T : ItemComponent
        {
            return GetAllItems().SelectMany(item => item.Components.OfType<T>());
        }

        /// <summary>A copy with the same ids, all the way down.</summary>
        public virtual Item CloneItemWithSameId()
        {
            Item clone = (Item)MemberwiseClone();
            clone.Parent = null;
            return clone;
        }
    }

    /// <summary>An item with slots and grids.</summary>
    public class CompoundItem : Item, ContainerCollection
    {
        private Slot[] _slots = new Slot[0];
        public Grid[] Grids = new Grid[0];

        public CompoundItem(string id, ItemTemplate template) : base(id, template)
        {
            _slots = (template?.Slots ?? new Slot[0]).Select(s => s.CloneFor(this)).ToArray();
        }

        public override Slot[] Slots => _slots;

        public IEnumerable<IContainer> Containers => Slots.Cast<IContainer>().Concat(Grids);

        public override IEnumerable<Item> GetAllItems()
        {
            yield return this;
            foreach (IContainer container in Containers)
                foreach (Item child in container.Items)
                    foreach (Item item in child.GetAllItems())
                        yield return item;
        }

        public override Item CloneItemWithSameId()
        {
            CompoundItem clone = (CompoundItem)base.CloneItemWithSameId();
            clone._slots = _slots.Select(s => s.CloneFor(clone)).ToArray();
            clone.Grids = Grids.Select(g =>
            {
                Grid grid = new Grid(g.ID);
                foreach (Item item in g.Items)
                    grid.Add(item.CloneItemWithSameId());
                return grid;
            }).ToArray();
            return clone;
        }

        public Slot GetSlot(string id) => Slots.FirstOrDefault(s => s.ID == id);
    }

    /// <summary>Something whose containers can be walked.</summary>
    public interface ContainerCollection
    {
        IEnumerable<IContainer> Containers { get; }
    }

    /// <summary>The worn equipment of a character.</summary>
    public class InventoryEquipment : CompoundItem
    {
        public static readonly EquipmentSlot[] AllSlotNames = (EquipmentSlot[])Enum.GetValues(typeof(EquipmentSlot));

        public InventoryEquipment() : this(MongoID.Generate(), new InventoryEquipmentTemplate
        {
            Slots = AllSlotNames.Select(s => new Slot(s.ToString(), new ItemFilter[0])).ToArray()
        })
        {
        }

        public InventoryEquipment(string id, InventoryEquipmentTemplate template) : base(id, template)
        {
        }

        public Slot GetSlot(EquipmentSlot slot) => GetSlot(slot.ToString());

        public new InventoryEquipment CloneItemWithSameId() => (InventoryEquipment)base.CloneItemWithSameId();

        public Weapon FirstWeapon() => GetSlot(EquipmentSlot.FirstPrimaryWeapon)?.ContainedItem as Weapon;
    }

    /// <summary>A cartridge stack.</summary>
    public class Ammo : Item
    {
        public Ammo(string id, AmmoTemplate template) : base(id, template)
        {
        }
    }

    /// <summary>The cartridges in a magazine, loaded in order; the last one is fired first.</summary>
    public class StackSlot : IContainer
    {
        private readonly List<Item> _items = new List<Item>();

        public StackSlot(string id, int maxCount)
        {
            ID = id;
            MaxCount = maxCount;
        }

        public string ID { get; }
        public int MaxCount { get; }
        public IEnumerable<Item> Items => _items;
        public Item Last => _items.Count == 0 ? null : _items[_items.Count - 1];
        public int Count => _items.Sum(i => i.StackObjectsCount);

        public void Add(Item item)
        {
            _items.Add(item);
            item.Parent = this;
        }

        public void Remove(Item item)
        {
            _items.Remove(item);
            item.Parent = null;
        }
    }

    public class MagazineItemClass : CompoundItem
    {
        public StackSlot Cartridges;

        public MagazineItemClass(string id, ItemTemplate template) : base(id, template)
        {
            Cartridges = new StackSlot("cartridges", (template as MagazineTemplate)?.Capacity ?? 30);
            Grids = new Grid[0];
        }

        public int Count => Cartridges.Count;

        /// <summary>One cartridge leaves the magazine; an emptied stack is removed.</summary>
        public bool TakeCartridge()
        {
            Item last = Cartridges.Last;
            if (last == null || last.StackObjectsCount <= 0)
                return false;
            last.StackObjectsCount--;
            if (last.StackObjectsCount == 0)
                Cartridges.Remove(last);
            return true;
        }

        public override IEnumerable<Item> GetAllItems() => base.GetAllItems().Concat(Cartridges.Items);
    }

    /// <summary>The malfunction and overheat state of a weapon.</summary>
    public class WeaponMalfunctionStateClass
    {
        public Weapon.EMalfunctionState State = Weapon.EMalfunctionState.None;
        public float LastShotOverheat;
        public bool SlideOnOverheatReached;

        public void Repair()
        {
            State = Weapon.EMalfunctionState.None;
        }
    }

    public class Weapon : CompoundItem
    {
        public enum EMalfunctionState { None, Misfire, Jam, HardSlide, SoftSlide, Feed }

        /// <summary>Overheat added by each shot, and the level at which the slide locks.</summary>
        public const float OverheatPerShot = 1.5f;
        public const float SlideOverheatLimit = 100f;
        public const float WearPerShot = 0.05f;

        public WeaponMalfunctionStateClass MalfState = new WeaponMalfunctionStateClass();
        public RepairableComponent Repairable;
        public MagazineItemClass Magazine;

        public Weapon(string id, ItemTemplate template) : base(id, template)
        {
            WeaponTemplate weapon = template as WeaponTemplate;
            Repairable = AddComponent(new RepairableComponent
            {
                Durability = weapon?.Durability ?? 100f,
                MaxDurability = weapon?.MaxDurability ?? 100f
            });
        }

        /// <summary>A plain rifle with a full magazine, for players made without equipment, made by the item factory.</summary>
        public static Weapon CreateDefault()
        {
            ItemFactory factory = Singleton<ItemFactory>.Instance ?? ItemCatalog.CreateFactory();
            Weapon weapon = (Weapon)factory.CreateItem(MongoID.Generate(), ItemCatalog.Weapon, null);
            MagazineItemClass magazine = (MagazineItemClass)factory.CreateItem(MongoID.Generate(), ItemCatalog.Magazine, null);
            Item ammo = factory.CreateItem(MongoID.Generate(), ItemCatalog.Ammo, null);
            ammo.StackObjectsCount = magazine.Cartridges.MaxCount;
            magazine.Cartridges.Add(ammo);
            weapon.Magazine = magazine;
            return weapon;
        }

        public MagazineItemClass GetCurrentMagazine() => Magazine;

        /// <summary>A fired shot wears the weapon and heats it; past the limit the slide locks.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnShot()
        {
            if (Repairable != null)
                Repairable.Durability = Mathf.Max(0f, Repairable.Durability - WearPerShot);
            MalfState.LastShotOverheat += OverheatPerShot;
            if (MalfState.LastShotOverheat >= SlideOverheatLimit)
            {
                MalfState.SlideOnOverheatReached = true;
                MalfState.State = EMalfunctionState.HardSlide;
            }
        }

        public override IEnumerable<Item> GetAllItems() =>
            Magazine == null ? base.GetAllItems() : base.GetAllItems().Concat(Magazine.GetAllItems());

        public override Item CloneItemWithSameId()
        {
            Weapon clone = (Weapon)base.CloneItemWithSameId();
            clone.MalfState = new WeaponMalfunctionStateClass
            {
                State = MalfState.State,
                LastShotOverheat = MalfState.LastShotOverheat,
                SlideOnOverheatReached = MalfState.SlideOnOverheatReached
            };
            clone.Magazine = (MagazineItemClass)Magazine?.CloneItemWithSameId();
            return clone;
        }
    }

    public static class ItemExtensions
    {
        /// <summary>The bundle paths of the item and everything attached to it.</summary>
        public static IEnumerable<string> GetPrefabPathsWithChildren(this Item item)
        {
            return item.GetAllItems().Select(i => i.Prefab?.path).Where(p => !string.IsNullOrEmpty(p)).Distinct();
        }
    }
}

namespace EFT
{
    using EFT.InventoryLogic;

    /// <summary>Makes items from template ids.</summary>
    public class ItemFactory
    {
        public readonly Dictionary<string, ItemTemplate> ItemTemplates = new Dictionary<string, ItemTemplate>();
        public readonly Dictionary<string, string> Presets = new Dictionary<string, string>();

        public Item CreateItem(string id, string templateId, object diff)
        {
            if (templateId == null || !ItemTemplates.TryGetValue(templateId, out ItemTemplate template))
                return null;
            switch (template)
            {
                case WeaponTemplate _: return new Weapon(id, template);
                case MagazineTemplate _: return new MagazineItemClass(id, template);
                case AmmoTemplate _: return new Ammo(id, (AmmoTemplate)template);
                case ThrowWeapTemplate _: return new ThrowWeap(id, template);
                case KnifeTemplate _: return new Knife(id, template);
                case InventoryEquipmentTemplate equipment: return new InventoryEquipment(id, equipment);
                default: return template.Slots.Length > 0 ? new CompoundItem(id, template) : new Item(id, template);
            }
        }

        /// <summary>The template's preset item (the template itself when it has no preset).</summary>
        public Item GetPresetItem(string templateId)
        {
            string tpl = Presets.TryGetValue(templateId, out string preset) ? preset : templateId;
            return CreateItem(MongoID.Generate(), tpl, null);
        }
    }
}
