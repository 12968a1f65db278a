// Stands in for the loader's config key (BepInEx.Configuration.ConfigDefinition): a section and key pair naming one setting.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null or empty names fail here. BepInEx's ConfigDefinition also rejects
            // characters such as '=', brackets, quotes and newlines, and leading or trailing
            // whitespace.
            if (string.IsNullOrEmpty(section)) throw new ArgumentException("Section can't be empty", nameof(section));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key can't be empty", nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }
}
