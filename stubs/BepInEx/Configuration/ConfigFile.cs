// Stands in for the loader's config file (BepInEx.Configuration.ConfigFile): binds settings to a real .cfg text file
// (sections, keys, values, descriptions), keeps unbound values from the file as orphans and saves on change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file whose setting has not been bound (yet); they are written back on save.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();

        internal static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("Config");

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every Bind, Remove and value change writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                // Binding the same definition again hands back the entry already bound.
                if (_entries.TryGetValue(configDefinition, out var existing))
                {
                    if (existing is ConfigEntry<T> typed) return typed;
                    // BepInEx casts the existing entry here and so throws InvalidCastException.
                    // This stub throws InvalidOperationException naming the bound type.
                    throw new InvalidOperationException($"Setting {configDefinition} is already bound with type {existing.SettingType}.");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    _orphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Unbinds a setting; it is no longer written to the file.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                bool removed = _entries.Remove(key);
                if (removed && SaveOnConfigSet) Save();
                return removed;
            }
        }

        /// <summary>Reads the file again: bound settings take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event after the file is read. This stub has no such
            // event, so nothing is notified once a reload ends.
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    if (key.Length == 0 || section.Length == 0) continue;
                    var definition = new ConfigDefinition(section, key);
                    if (_entries.TryGetValue(definition, out var entry))
                        entry.SetSerializedValue(value);
                    else
                        _orphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound setting (with its description) and every orphaned value, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var all = _entries.Select(e => new { e.Key, Entry = e.Value, Value = e.Value.GetSerializedValue() })
                    .Concat(_orphanedEntries.Select(o => new { o.Key, Entry = (ConfigEntryBase)null, o.Value }));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                        writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                        writer.WriteLine();
                    }
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(x => x.Key.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + item.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // BepInEx saves first, then calls each handler on its own and logs any exception it
            // throws. Here handlers run before the save, and one that throws stops the rest and
            // the save.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
