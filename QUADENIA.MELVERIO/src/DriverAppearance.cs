/*
 * Describes a driver's look (persona, side, four clothing ids, cosmetics, held item and weapon)
 * and converts it to and from actor definitions. Read parses a definition's stored JSON when its
 * capture tag matches, and Definition does the reverse. FromRecording builds an appearance by
 * streaming a recorded profile's JSON for its customization, inventory, id and side. Definition,
 * Customization and FromRecording all pass through Validate, as does Read for tagged definitions,
 * which throws InvalidDataException on any bad field. Customization maps the four ids onto
 * body-part slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    public sealed class DriverAppearance
    {
        /// <summary>
        /// Validate accepts only 1.
        /// </summary>
        public int Version = 1;
        public string Persona;
        public string PersonaId;
        public string Side;
        public string Head;
        public string Top;
        public string Bottom;
        public string Hands;
        public OccupantCosmetic[] Cosmetics;
        public PassengerHeldItem HeldItem;
        public OccupantCosmetic CapturedWeapon;
        public bool GearInitialized, FaceShieldRaised;

        /// <summary>
        /// MemberwiseClone shares the strings and flags; the array and nested objects are copied
        /// explicitly so that edits to the copy do not reach the original. A null array entry would
        /// throw.
        /// </summary>
        internal DriverAppearance Copy()
        {
            var copy = (DriverAppearance)MemberwiseClone();
            copy.Cosmetics = Cosmetics?.Select(c => c.Copy()).ToArray();
            copy.HeldItem = HeldItem?.Copy();
            copy.CapturedWeapon = CapturedWeapon?.Copy();
            return copy;
        }
    }

    internal static class DriverAppearanceData
    {
        /// <summary>
        /// Marks definitions whose ProfileJson holds a serialized DriverAppearance; IsCustom
        /// compares exactly.
        /// </summary>
        internal const string CaptureMethod = "SPTVFX clothing-only driver v1";
        /// <summary>
        /// Longest ProfileJson, in characters, that Read accepts.
        /// </summary>
        internal const int MaxAppearanceJson = 65536;

        internal static InventoryEquipment EmptyEquipment()
        {
            // Every slot gets an empty filter array; the id is the first 24 hex digits of a new
            // GUID.
            var slots = InventoryEquipment.AllSlotNames.Select(s => new Slot(s.ToString(), new ItemFilter[0])).ToArray();
            return new InventoryEquipment(Guid.NewGuid().ToString("N").Substring(0, 24), new InventoryEquipmentTemplate { Slots = slots });
        }
        internal static bool IsCustom(DemoActorDefinition definition)
        {
            return definition?.ProfileCaptureMethod == CaptureMethod;
        }

        /// <summary>
        /// Compares persona, side and the four clothing ids only; cosmetics, held item and weapon
        /// are ignored. A null on either side is never the same.
        /// </summary>
        internal static bool SameBody(DriverAppearance a, DriverAppearance b)
        {
            return a != null && b != null && a.Persona == b.Persona && a.PersonaId == b.PersonaId && a.Side == b.Side &&
                a.Head == b.Head && a.Top == b.Top && a.Bottom == b.Bottom && a.Hands == b.Hands;
        }

        internal static DriverAppearance Read(DemoActorDefinition definition)
        {
            if (!IsCustom(definition)) return null;
            // Empty or oversized JSON throws rather than returning null; MaxDepth 20 bounds
            // nesting while parsing.
            if (string.IsNullOrEmpty(definition.ProfileJson) || definition.ProfileJson.Length > MaxAppearanceJson)
                throw new InvalidDataException("Invalid custom driver appearance.");
            var result = JsonConvert.DeserializeObject<DriverAppearance>(definition.ProfileJson,
                new JsonSerializerSettings { MaxDepth = 20 });
            Validate(result);
            return result;
        }

        internal static void Validate(DriverAppearance value)
        {
            // Side must be one of three exact, case-sensitive strings. Persona must be non-blank
            // and at most 100 characters, PersonaId is optional, and the four clothing ids are
            // required.
            if (value == null || value.Version != 1 || (value.Side != "Bear" && value.Side != "Usec" && value.Side != "Savage") ||
                string.IsNullOrWhiteSpace(value.Persona) || value.Persona.Length > 100 ||
                (value.PersonaId != null && !Id(value.PersonaId)) ||
                !Id(value.Head) || !Id(value.Top) || !Id(value.Bottom) || !Id(value.Hands))
                throw new InvalidDataException("Choose a persona, face, top and bottom for the driver.");
            OccupantCosmetics.Validate(value.Cosmetics);
            PassengerItemData.Validate(value.HeldItem);
            if (value.CapturedWeapon != null) OccupantCosmetics.Validate(new[] { value.CapturedWeapon });
        }
        private static bool Id(string id)
        {
            // Exactly 24 hex digits in either case.
            return id != null && id.Length == 24 && id.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        }

        /// <summary>
        /// Validates before serializing. Name copies Persona, and CustomizationIds lists Head, Top,
        /// Bottom and Hands in that order.
        /// </summary>
        internal static DemoActorDefinition Definition(DriverAppearance value, string id = null)
        {
            Validate(value);
            return new DemoActorDefinition { Id = id ?? Guid.NewGuid().ToString("N").Substring(0, 24), Name = value.Persona,
                Side = value.Side, Role = "Driver", NativeReady = true, ProfileCaptureMethod = CaptureMethod,
                ProfileJson = JsonConvert.SerializeObject(value), InventoryItemCount = 0,
                CustomizationIds = new System.Collections.Generic.List<string> { value.Head, value.Top, value.Bottom, value.Hands } };
        }

        internal static BodyCustomization Customization(DriverAppearance value)
        {
            Validate(value);
            var result = new BodyCustomization();
            // Top maps to Body and Bottom to Feet.
            result.Add(EBodyModelPart.Head, value.Head);
            result.Add(EBodyModelPart.Body, value.Top);
            result.Add(EBodyModelPart.Feet, value.Bottom);
            result.Add(EBodyModelPart.Hands, value.Hands);
            return result;
        }

        /// <summary>
        /// Streams the JSON and reads only top-level properties (depth 1), skipping all other
        /// values; a repeated property overwrites the earlier one.
        /// </summary>
        internal static DriverAppearance FromRecording(DemoActorDefinition definition, bool fullKit = false, string weaponId = null, string weaponTemplate = null)
        {
            if (string.IsNullOrEmpty(definition?.ProfileJson)) throw new InvalidDataException("This recording has no saved character appearance.");
            Dictionary<string, string> parts = null; string id = null, side = definition.Side;
            OccupantCosmetic[] equipment = null;
            OccupantCosmetic weapon = null;
            using (var reader = new JsonTextReader(new StringReader(definition.ProfileJson)) { MaxDepth = 96 })
            {
                var serializer = JsonSerializer.CreateDefault();
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1) continue;
                    // Moves onto the value; a truncated document ends the loop.
                    var name = (string)reader.Value; if (!reader.Read()) break;
                    if (name.Equals("Customization", StringComparison.OrdinalIgnoreCase)) parts = serializer.Deserialize<Dictionary<string, string>>(reader);
                    else if (name.Equals("Inventory", StringComparison.OrdinalIgnoreCase))
                    {
                        var root = JToken.ReadFrom(reader); equipment = OccupantCosmetics.FromRecording(root, fullKit);
                        weapon = OccupantCosmetics.RecordedWeapon(root, weaponId, weaponTemplate);
                    }
                    else if (name == "_id" || name.Equals("Id", StringComparison.OrdinalIgnoreCase)) id = reader.Value as string;
                    else if (name.Equals("Info", StringComparison.OrdinalIgnoreCase) && reader.TokenType != JsonToken.Null)
                    {
                        // Info's Side replaces the definition's side when present.
                        var info = JObject.Load(reader); side = (string)info.GetValue("Side", StringComparison.OrdinalIgnoreCase) ?? side;
                    }
                    else reader.Skip();
                }
            }
            // Rejects profiles belonging to another actor or lacking Customization.
            if (id != definition.Id || parts == null) throw new InvalidDataException("This recording has no usable character appearance.");
            // Parts are keyed by enum name; the Texture entry becomes PersonaId.
            string Get(EBodyModelPart part) { return parts.TryGetValue(part.ToString(), out var value) ? value : null; }
            var display = definition.Name;
            // The display name is cut to 100 characters so Validate accepts it, or set to "Driver"
            // when blank.
            var result = new DriverAppearance { Persona = string.IsNullOrWhiteSpace(display) ? "Driver" : display.Substring(0, Math.Min(100, display.Length)),
                PersonaId = Get(EBodyModelPart.Texture), Side = side, Head = Get(EBodyModelPart.Head), Top = Get(EBodyModelPart.Body),
                Bottom = Get(EBodyModelPart.Feet), Hands = Get(EBodyModelPart.Hands), Cosmetics = equipment,
                CapturedWeapon = weapon,
                GearInitialized = true };
            // Missing hands fall back to the first hands template whose sides include the
            // profile's side. If the solver is absent or nothing matches, Hands stays null and
            // Validate throws.
            if (string.IsNullOrEmpty(result.Hands))
            {
                result.Hands = Singleton<CustomizationSolver>.Instance?.ClothingTemplates
                    .FirstOrDefault(c => c.BodyPart == EBodyModelPart.Hands && c.Side != null && c.Side.Any(s => s.ToString() == side))?.Id.ToString();
            }
            Validate(result);
            return result;
        }
    }

    internal sealed class DriverAppearanceChoice
    {
        internal string Id, Label, Side, Body, Hands;
        internal DriverAppearance Preset;
    }
}
