/*
 * Reads, checks and builds passenger gear. Occupant clothing trees come either from recorded
 * inventory JSON or from an embedded catalogue, are bounded by Validate, and Equipment turns the
 * enabled entries into an equipment container. Held items follow a parallel path:
 * PassengerItemData validates their part trees and builds them as nested game items. PassengerGaze
 * derives a looping, seeded look-around angle from time alone, so the same id always gives the
 * same motion without stored state. Both catalogues load their embedded JSON on first use and
 * cache it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>Bounded occupant gear trees read from recordings and catalogues.</summary>
    internal static partial class OccupantCosmetics
    {
        /// <summary>
        /// Slots and Labels line up by index, six each. SupportedSlots adds six more for twelve in
        /// all, and that count caps the top level in Validate.
        /// </summary>
        internal static readonly string[] Slots = { "Headwear", "ArmorVest", "FaceCover", "TacticalVest", "Earpiece", "Eyewear" };
        internal static readonly string[] Labels = { "Helmet", "Armor", "Face mask", "Rig", "Headset", "Glasses" };
        internal static readonly string[] SupportedSlots = Slots.Concat(new[] { "Backpack", "ArmBand", "FirstPrimaryWeapon", "SecondPrimaryWeapon", "Holster", "Scabbard" }).ToArray();

        internal static bool IsHeadSlot(string slot) => slot == "Headwear" || slot == "FaceCover" || slot == "Eyewear" || slot == "Earpiece";

        /// <summary>
        /// A nested slot must be at most 64 letters, digits or underscores. It must also match one
        /// of a few prefixes, a suffix or a fixed name; anything else is rejected.
        /// </summary>
        private static bool ChildSlot(string slot) => slot != null && slot.Length <= 64 && slot.All(c => char.IsLetterOrDigit(c) || c == '_') &&
            (slot.StartsWith("mod_", StringComparison.Ordinal) || slot.StartsWith("soft_armor_", StringComparison.OrdinalIgnoreCase) || slot.StartsWith("helmet_", StringComparison.OrdinalIgnoreCase) || slot.EndsWith("_plate", StringComparison.OrdinalIgnoreCase) ||
             new[] { "Collar", "Groin", "Groin_back", "Shoulder_l", "Shoulder_r" }.Contains(slot));

        internal static void Validate(OccupantCosmetic[] items, int depth = 0)
        {
            if (items == null) return;
            // Slots must be distinct within one list, and two null entries collapse to one value
            // and fail here. The top level holds at most 12 entries and deeper lists at most 32.
            // Nesting goes at most eight levels below the root.
            if (depth > 8 || items.Length > (depth == 0 ? SupportedSlots.Length : 32) || items.Select(i => i == null ? null : i.Slot).Distinct().Count() != items.Length) throw new InvalidDataException("Invalid occupant gear.");
            foreach (var c in items)
            {
                // Templates must be exactly 24 hex digits. Top-level slots must be supported
                // slots, while nested ones must pass ChildSlot.
                if (c == null || c.Template == null || c.Template.Length != 24 || !c.Template.All(Uri.IsHexDigit) || (depth > 0 ? !ChildSlot(c.Slot) : !SupportedSlots.Contains(c.Slot))) throw new InvalidDataException("Invalid occupant gear slot or template.");
                Validate(c.Children, depth + 1);
            }
        }

        internal static OccupantCosmetic[] FromRecording(JToken inventory, bool fullKit = false)
        {
            var root = inventory as JObject;
            var items = (root?["items"] as JArray);
            // A missing or malformed inventory yields an empty array rather than an error.
            if (items == null) return Array.Empty<OccupantCosmetic>();
            var equipment = (string)root["equipment"];
            // Older SPT recordings omitted the reliable root id; the equipment root template remains an exact identity link.
            if (string.IsNullOrEmpty(equipment)) equipment = (string)items.OfType<JObject>().FirstOrDefault(i => (string)i["_tpl"] == "55d7217a4bdc2d86028b456d")?["_id"];
            if (string.IsNullOrEmpty(equipment)) return Array.Empty<OccupantCosmetic>();
            // Children are grouped by parentId once, so the recursive reader finds them without
            // rescanning all items.
            var children = items.OfType<JObject>().Where(i => i["parentId"]?.Type == JTokenType.String).ToLookup(i => (string)i["parentId"]);
            OccupantCosmetic Read(JObject item, int depth)
            {
                var slot = (string)item["slotId"]; var template = (string)item["_tpl"]; var id = (string)item["_id"];
                // An invalid node returns null, which drops it and its whole subtree instead of
                // failing the recording. With fullKit, the top level also accepts the six extra
                // supported slots.
                if (depth > 8 || string.IsNullOrEmpty(id) || template?.Length != 24 || !template.All(Uri.IsHexDigit) || (depth == 0 ? !(fullKit ? SupportedSlots : Slots).Contains(slot) : !ChildSlot(slot))) return null;
                // Top-level gear starts disabled while attachments start enabled. Among siblings
                // the first item in each slot wins, and at most 20 are kept.
                return new OccupantCosmetic { Slot = slot, Template = template, Enabled = depth > 0, Children = children[id].Select(i => Read(i, depth + 1)).Where(i => i != null).GroupBy(i => i.Slot).Select(g => g.First()).Take(20).ToArray() };
            }
            // Duplicate top-level slots keep the first item in recording order. The result always
            // passes the later Validate, because Read already applies the same bounds.
            var result = children[equipment].Select(i => Read(i, 0)).Where(i => i != null).GroupBy(i => i.Slot).Select(g => g.First()).ToArray();
            Validate(result);
            return result;
        }
        internal static OccupantCosmetic RecordedWeapon(JToken inventory, string id, string template)
        {
            if (string.IsNullOrEmpty(template) || !(inventory?["items"] is JArray items)) return null;
            // Prefers an exact id match and falls back to the first item with the same template.
            var item = items.OfType<JObject>().FirstOrDefault(i => (string)i["_id"] == id) ?? items.OfType<JObject>().FirstOrDefault(i => (string)i["_tpl"] == template); if (item == null) return null;
            var children = items.OfType<JObject>().Where(i => i["parentId"]?.Type == JTokenType.String).ToLookup(i => (string)i["parentId"]);
            OccupantCosmetic Read(JObject node, int depth)
            {
                if (depth > 8) throw new InvalidDataException("Recorded weapon attachments are too deep.");
                // The root always goes in FirstPrimaryWeapon, whatever its recorded slot. Children
                // that fail ChildSlot are skipped, and nesting past eight levels throws rather
                // than trimming.
                return new OccupantCosmetic { Slot = depth == 0 ? "FirstPrimaryWeapon" : (string)node["slotId"], Template = (string)node["_tpl"], Children = children[(string)node["_id"]].Where(c => ChildSlot((string)c["slotId"])).Select(c => Read(c, depth + 1)).ToArray() };
            }
            // Read copies templates without checking them, so Validate checks them here.
            var result = Read(item, 0); Validate(new[] { result }); return result;
        }

        internal static InventoryEquipment Equipment(DriverAppearance appearance)
        {
            var result = DriverAppearanceData.EmptyEquipment();
            // Without cosmetics the empty equipment is returned before the item factory is needed.
            if (appearance.Cosmetics == null || appearance.Cosmetics.Length == 0) return result;
            Validate(appearance.Cosmetics);
            var factory = Singleton<ItemFactory>.Instance; if (factory == null) throw new InvalidOperationException("Character equipment is not ready yet.");
            foreach (var item in appearance.Cosmetics.Where(c => c.Enabled))
                result.GetSlot((EquipmentSlot)Enum.Parse(typeof(EquipmentSlot), item.Slot)).Add(Create(factory, item));
            // Each face shield found in the new equipment is force-toggled with the opposite of
            // FaceShieldRaised.
            foreach (var shield in result.GetItemComponentsInChildren<FaceShieldComponent>(true)) shield.Togglable?.ForceToggle(!appearance.FaceShieldRaised);
            return result;
        }

        /// <summary>
        /// Replaces one specific attachment template only when it sits in mod_equipment on one
        /// specific helmet. Every other combination returns the attachment unchanged.
        /// </summary>
        internal static string HelmetAttachmentTemplate(string helmet, string slot, string attachment) =>
            helmet == "5c0e874186f7745dc7616606" && slot == "mod_equipment" && attachment == "5c0919b50db834001b7ce3b9" ? "5c0e842486f77443a74d2976" : attachment;
    }

    internal sealed class OccupantGearChoice { public string Name; public OccupantCosmetic Item; }
    internal static class OccupantGearCatalog
    {
        private static OccupantGearChoice[] _all;
        internal static OccupantGearChoice[] All
        {
            // Loads the embedded gear list on first access and caches it, and a missing resource
            // throws. Each entry's item is validated as a one-item top-level list.
            get { if (_all != null) return _all; using (var stream = typeof(OccupantGearCatalog).Assembly.GetManifestResourceStream("SPTVFX.VehicleOccupants.gear.json")) using (var reader = new StreamReader(stream ?? throw new InvalidDataException("Occupant gear choices are missing."))) _all = JsonConvert.DeserializeObject<OccupantGearChoice[]>(reader.ReadToEnd()); foreach (var c in _all) OccupantCosmetics.Validate(new[] { c.Item }); return _all; }
        }
        /// <summary>
        /// Matches on both slot and template, returning null when no entry fits.
        /// </summary>
        internal static OccupantCosmetic Find(string slot, string template) => All.FirstOrDefault(c => c.Item.Slot == slot && c.Item.Template == template)?.Item;
        /// <summary>
        /// A null item gives None, and gear that is not in the catalogue gives Recorded gear.
        /// </summary>
        internal static string Name(OccupantCosmetic item) => item == null ? "None" : All.FirstOrDefault(c => c.Item.Slot == item.Slot && c.Item.Template == item.Template)?.Name ?? "Recorded gear";
    }

    /// <summary>Stable, locally animated passenger gaze.</summary>
    internal static class PassengerGaze
    {
        internal static uint Seed(string id)
        {
            // A multiply-xor hash over the string's UTF-16 characters, with uint wrap-around. A
            // null id hashes like an empty one and returns the start value.
            uint hash = 2166136261; string text = id ?? string.Empty;
            for (int i = 0; i < text.Length; i++) hash = (hash ^ text[i]) * 16777619;
            return hash;
        }
        private static float Unit(uint seed, int step, uint channel)
        {
            unchecked
            {
                // Mixes seed, step and channel with fixed multipliers and xor-shifts, letting
                // overflow wrap. The low 16 bits divided by 65535 give a repeatable value from 0
                // to 1.
                int x = (int)seed + step * unchecked((int)0x9e3779b9) + (int)channel * unchecked((int)0x85ebca6b);
                int high = (int)(((uint)(x ^ (int)((uint)x >> 16)) * 0x7feb352dU)); int y = (int)(((uint)(high ^ (int)((uint)high >> 15)) * 0x846ca68bU));
                uint z = (uint)(y ^ (y >> 16));
                return (z & 0xffffU) / 65535f;
            }
        }
        internal static Vector3 Angles(double time, uint seed, float bias, float seatX = 0f)
        {
            // Each seed repeats a gaze cycle every 11 to 17 seconds, starting at a seeded offset
            // of up to eight cycles. With interval 12 and phase 3.25, step is 3 and elapsed is 3
            // seconds into that cycle.
            double interval = 11f + Unit(seed, 0, 4) * 6f; double phase = Math.Max(0, time) / interval + Unit(seed, 0, 5) * 8.0; int step = (int)Math.Floor(phase); float elapsed = (float)((phase - step) * interval);
            // Each cycle has a pause of 1.2–3.2 s, a turn-in of 0.85–1.3 s, a hold of 2.2–4.6 s
            // and a turn-back of 0.9–1.4 s. These total at most 10.5 s, so they fit within the
            // shortest 11 s interval.
            float pause = 1.2f + Unit(seed, step, 7) * 2.0f, enter = 0.85f + Unit(seed, step, 8) * 0.45f, hold = 2.2f + Unit(seed, step, 9) * 2.4f, leave = 0.9f + Unit(seed, step, 10) * 0.5f;
            // A seat more than 0.12 off centre always looks to its own side. Near the centre the
            // side alternates each cycle, starting from the seed's lowest bit.
            float side = seatX > 0.12f ? 1f : seatX < -0.12f ? -1f : ((step + (seed & 1)) & 1) == 0 ? 1f : -1f;
            // Attention rises from 0 to 1 along Ease, holds, then falls back. It stays 0 after the
            // turn-back, because Ease clamps its input to 1.
            float attention = elapsed < pause ? 0f : elapsed < pause + enter ? Ease((elapsed - pause) / enter) : elapsed < pause + enter + hold ? 1f : 1f - Ease((elapsed - pause - enter - hold) / leave);
            // The seat supplies only bounded side/height bias.
            Vector3 target = new Vector3((Unit(seed, step, 1) - 0.5f) * 7f, side * (52f + Unit(seed, step, 2) * 13f) + bias * .25f, (Unit(seed, step, 3) - 0.5f) * 2f);
            Vector3 neutral = new Vector3(0f, bias * .35f, 0f);
            float micro = (float)(Math.Max(0, time) * .6 + Unit(seed, 0, 6) * Math.PI * 2.0);
            // Very small free attention motion keeps a still NPC from looking copied. It is deliberately below 1 degree.
            return Vector3.Lerp(neutral, target, attention) + new Vector3(.35f * Mathf.Sin(micro * .7f), .5f * Mathf.Sin(micro), .15f * Mathf.Sin(micro * .9f));
        }
        /// <summary>
        /// Smoothstep 3t² − 2t³ on t clamped to 0..1, so 0.5 maps to 0.5 and both ends have zero
        /// slope.
        /// </summary>
        private static float Ease(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }
    }

    /// <summary>
    /// Copy clones the part tree recursively, and a null Children stays null.
    /// </summary>
    [Serializable] public sealed class PassengerItemPart { public string Template; public string Slot; public PassengerItemPart[] Children; internal PassengerItemPart Copy() => new PassengerItemPart { Template = Template, Slot = Slot, Children = Children?.Select(c => c.Copy()).ToArray() }; }
    /// <summary>
    /// Copy duplicates the part tree through PassengerItemPart.Copy.
    /// </summary>
    [Serializable] public sealed class PassengerHeldItem { public string Name; public string Grip; public PassengerItemPart Item; public bool LeftHand, FreeSupportHand; public DemoVector3 Offset, Rotation; internal PassengerHeldItem Copy() => new PassengerHeldItem { Name = Name, Grip = Grip, Item = Item?.Copy(), LeftHand = LeftHand, FreeSupportHand = FreeSupportHand, Offset = Offset, Rotation = Rotation }; }

    internal static class PassengerItemData
    {
        internal static void Validate(PassengerHeldItem held)
        {
            if (held == null) return;
            // Name must be non-blank and at most 200 characters, and Grip must be exactly Rifle,
            // Pistol or Prop.
            if (string.IsNullOrWhiteSpace(held.Name) || held.Name.Length > 200 || !new[] { "Rifle", "Pistol", "Prop" }.Contains(held.Grip)) throw new InvalidDataException("Invalid passenger held item.");
            // After a finiteness check, each offset axis is limited to ±0.3 and each rotation axis
            // to ±180.
            if (!SPTVFXDemoController.FinitePoseVector((Vector3)held.Offset) || !SPTVFXDemoController.FinitePoseVector((Vector3)held.Rotation) || Math.Abs(held.Offset.X) > .3 || Math.Abs(held.Offset.Y) > .3 || Math.Abs(held.Offset.Z) > .3 || Math.Abs(held.Rotation.X) > 180 || Math.Abs(held.Rotation.Y) > 180 || Math.Abs(held.Rotation.Z) > 180) throw new InvalidDataException("Invalid passenger item grip adjustment.");
            // One counter is shared through the whole tree, so the 128-part limit covers all
            // levels together.
            int count = 0; ValidatePart(held.Item, 0, ref count);
        }
        private static void ValidatePart(PassengerItemPart part, int depth, ref int count)
        {
            // A null part throws, so a held item must have a root. Depth is capped at eight, and
            // child slots must start with mod_, which is stricter than ChildSlot.
            if (part == null || depth > 8 || ++count > 128 || part.Template?.Length != 24 || !part.Template.All(Uri.IsHexDigit) || (depth > 0 && (part.Slot == null || part.Slot.Length > 64 || !part.Slot.StartsWith("mod_", StringComparison.Ordinal) || !part.Slot.All(c => char.IsLetterOrDigit(c) || c == '_')))) throw new InvalidDataException("Invalid passenger item attachment.");
            if (part.Children == null) return;
            // Each part may have up to 32 children, and their slots must be distinct.
            if (part.Children.Length > 32 || part.Children.Select(c => c == null ? null : c.Slot).Distinct().Count() != part.Children.Length) throw new InvalidDataException("Duplicate passenger item attachments.");
            foreach (var child in part.Children) ValidatePart(child, depth + 1, ref count);
        }
        internal static Item Create(PassengerHeldItem held)
        {
            // Validation runs before the factory lookup, so bad data fails even when item assets
            // are not ready.
            Validate(held);
            var factory = Singleton<ItemFactory>.Instance; if (factory == null) throw new InvalidOperationException("Item assets are not ready yet.");
            Item Build(PassengerItemPart part)
            {
                // Each part is created from its template with a fresh id, and a null result
                // throws.
                var item = factory.CreateItem(new MongoID(), part.Template, null); if (item == null) throw new InvalidOperationException("Invalid passenger item.");
                foreach (var child in part.Children ?? Array.Empty<PassengerItemPart>())
                {
                    // A child goes only into the slot with the same ID that accepts its template;
                    // otherwise the whole build throws.
                    var slot = item.Slots.FirstOrDefault(s => s.ID == child.Slot); if (slot == null || !slot.CanContain(child.Template)) throw new InvalidDataException("Incompatible passenger item attachment.");
                    slot.Add(Build(child));
                }
                // Children are built and attached before their parent is marked as spawned in
                // session.
                item.SetSpawnedInSession(value: true); return item;
            }
            return Build(held.Item);
        }
    }
    internal static class PassengerItemCatalog
    {
        private static PassengerHeldItem[] _all;
        /// <summary>
        /// Loads the embedded held-items list once and caches it, and a missing resource throws.
        /// Each entry goes through PassengerItemData.Validate.
        /// </summary>
        internal static PassengerHeldItem[] All { get { if (_all != null) return _all; using (var stream = typeof(PassengerItemCatalog).Assembly.GetManifestResourceStream("SPTVFX.VehicleOccupants.held-items.json")) using (var reader = new StreamReader(stream ?? throw new InvalidDataException("Passenger item choices are missing."))) _all = JsonConvert.DeserializeObject<PassengerHeldItem[]>(reader.ReadToEnd()); foreach (var i in _all) PassengerItemData.Validate(i); return _all; } }
    }
}
