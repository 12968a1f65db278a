// Stands in for the game's character profile: id, nickname, side, role, inventory, body customization, and the
// JSON profile descriptor a profile is saved to and rebuilt from.
using System;
using System.Collections.Generic;
using System.Linq;
using EFT.InventoryLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace EFT
{
    /// <summary>A 24-character hex id of the game's database.</summary>
    public struct MongoID : IEquatable<MongoID>
    {
        private static int _counter;
        private readonly string _value;

        public MongoID(string value)
        {
            _value = value;
        }

        public static MongoID Generate(bool newProcessId) => Generate();

        public static MongoID Generate()
        {
            int next = System.Threading.Interlocked.Increment(ref _counter);
            return new MongoID(DateTime.UtcNow.Ticks.ToString("x16").Substring(0, 16) + next.ToString("x8"));
        }

        public bool IsEmpty => string.IsNullOrEmpty(_value);
        public bool Equals(MongoID other) => string.Equals(_value, other._value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is MongoID other && Equals(other);
        public override int GetHashCode() => _value == null ? 0 : _value.GetHashCode();
        public override string ToString() => _value ?? string.Empty;
        public static implicit operator MongoID(string value) => new MongoID(value);
        public static implicit operator string(MongoID id) => id._value;
        public static bool operator ==(MongoID a, MongoID b) => a.Equals(b);
        public static bool operator !=(MongoID a, MongoID b) => !a.Equals(b);
    }

    /// <summary>A bundle path and the asset inside it.</summary>
    public class ResourceKey
    {
        public string path;
        public string rcid;

        /// <summary>The bundle path, as asset lookups take it.</summary>
        public static implicit operator string(ResourceKey key) => key?.path;
    }

    public enum EBodyModelPart { Body, Feet, Head, Hands, Texture, DogTag }

    /// <summary>The customization template chosen for each body part.</summary>
    public class BodyCustomization : Dictionary<EBodyModelPart, MongoID>
    {
        /// <summary>The parts whose templates have a visual model.</summary>
        public BodyCustomization GetPartsWithVisual()
        {
            BodyCustomization result = new BodyCustomization();
            foreach (KeyValuePair<EBodyModelPart, MongoID> pair in this)
                if (pair.Key != EBodyModelPart.Texture && pair.Key != EBodyModelPart.DogTag && !pair.Value.IsEmpty)
                    result.Add(pair.Key, pair.Value);
            return result;
        }
    }

    /// <summary>A customization template: a body part look for some sides.</summary>
    public class CustomizationTemplate
    {
        public MongoID Id;
        public string Name;
        public EBodyModelPart BodyPart;
        public List<EPlayerSide> Side = new List<EPlayerSide>();
        public ResourceKey Prefab;
    }

    /// <summary>Looks up customization templates and their bundles.</summary>
    public class CustomizationSolver
    {
        public readonly List<CustomizationTemplate> ClothingTemplates = new List<CustomizationTemplate>();

        public ResourceKey GetBundle(MongoID id)
        {
            CustomizationTemplate template = ClothingTemplates.FirstOrDefault(t => t.Id == id);
            return template?.Prefab;
        }
    }

    public class InfoSettings
    {
        [JsonConverter(typeof(StringEnumConverter))] public WildSpawnType Role = WildSpawnType.pmcBot;
        [JsonConverter(typeof(StringEnumConverter))] public BotDifficulty BotDifficulty = BotDifficulty.normal;
    }

    /// <summary>Who the character is; saved by name in a profile's JSON.</summary>
    public class ProfileInfo
    {
        public string Nickname;
        [JsonConverter(typeof(StringEnumConverter))] public EPlayerSide Side = EPlayerSide.Usec;
        public InfoSettings Settings = new InfoSettings();
    }

    /// <summary>The items a character carries.</summary>
    public class Inventory
    {
        public InventoryEquipment Equipment = new InventoryEquipment();

        public IEnumerable<Item> AllRealPlayerItems => Equipment.GetAllItems();
    }

    public class Profile
    {
        public string Id = MongoID.Generate();
        public ProfileInfo Info = new ProfileInfo();
        public Inventory Inventory = new Inventory();
        public BodyCustomization Customization = new BodyCustomization();

        public Profile()
        {
        }

        /// <summary>Rebuilds a profile from its saved descriptor.</summary>
        public Profile(ProfileDescriptor descriptor)
        {
            if (descriptor == null)
                return;
            Id = descriptor.Id ?? Id;
            Info = descriptor.Info ?? Info;
            foreach (KeyValuePair<EBodyModelPart, string> part in descriptor.Customization)
                Customization[part.Key] = part.Value;
        }

        public string Nickname => Info?.Nickname;
        public EPlayerSide Side => Info?.Side ?? EPlayerSide.Savage;
    }

    /// <summary>Searched state of containers, kept for the descriptor.</summary>
    public class FullySearchedSearchController
    {
        public static readonly FullySearchedSearchController Instance = new FullySearchedSearchController();
    }

    public class BonusDescriptor
    {
        public string Id;
        public string Type;
        public double Value;
    }

    /// <summary>Data held unparsed as JSON.</summary>
    public class UnparsedData
    {
        public JToken JToken;

        public UnparsedData(JToken token)
        {
            JToken = token;
        }
    }

    /// <summary>The JSON form of a profile.</summary>
    public class ProfileDescriptor
    {
        [JsonProperty("_id")] public string Id;
        public ProfileInfo Info = new ProfileInfo();
        public Dictionary<EBodyModelPart, string> Customization = new Dictionary<EBodyModelPart, string>();
        public Dictionary<string, bool> Encyclopedia = new Dictionary<string, bool>();
        public JsonType.InsuredProfileItems[] InsuredItems = Array.Empty<JsonType.InsuredProfileItems>();
        public Dictionary<string, JToken> TaskConditionCounters = new Dictionary<string, JToken>();
        public List<JToken> QuestsData = new List<JToken>();
        public Dictionary<string, long> AchievementsData = new Dictionary<string, long>();
        public Dictionary<string, JToken> PrestigeData = new Dictionary<string, JToken>();
        public List<JToken> VariableData = new List<JToken>();
        public BonusDescriptor[] Bonuses = Array.Empty<BonusDescriptor>();
        public Dictionary<string, int> WishList = new Dictionary<string, int>();
        public Dictionary<string, int> CheckedMagazines = new Dictionary<string, int>();
        public List<string> CheckedChambers = new List<string>();
        public Dictionary<string, JToken> TradersInfo = new Dictionary<string, JToken>();

        public ProfileDescriptor()
        {
        }

        public ProfileDescriptor(Profile profile, FullySearchedSearchController searchController)
        {
            Id = profile.Id;
            Info = profile.Info ?? Info;
            foreach (KeyValuePair<EBodyModelPart, MongoID> part in profile.Customization)
                Customization[part.Key] = part.Value;
        }

        public UnparsedData ToUnparsedData() => new UnparsedData(JToken.FromObject(this));
    }

    public static class JsonExtensions
    {
        public static T ParseJsonTo<T>(this string json, params JsonConverter[] converters)
        {
            return JsonConvert.DeserializeObject<T>(json, converters);
        }
    }
}

namespace JsonType
{
    public class InsuredProfileItems
    {
        public string tid;
        public string itemId;
    }
}
