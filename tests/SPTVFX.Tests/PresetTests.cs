using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>The overlay's scene presets, driven from its header's Presets panel.</summary>
    [Collection(PluginCollection.Name)]
    public class PresetTests
    {
        private readonly PluginFixture host;

        public PresetTests(PluginFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void LoadingASavedPresetRestoresEverySettingItCaptured() => host.Run(() =>
        {
            host.InRaid();
            PluginFixture.OpenOverlay();
            PluginFixture.Click("Presets");
            string file = Path.Combine(Paths.ConfigPath, "SPTVFX", "Presets", "restore-test.json");
            var entries = new Dictionary<ConfigEntryBase, JToken>();
            try
            {
                // SAVE AS opens the name dialog with the field focused; its confirm button shares the title's text.
                PluginFixture.Click("SAVE AS");
                StandInPointer.Type(new string('\b', 16) + "restore-test");
                StandInPointer.Click(GameObject.Find("Confirm Preset Save"));
                Engine.Frame();
                // That click fell outside the panel and closed it.
                PluginFixture.Click("Presets");
                // Every captured value that is a setting is changed, then the preset is loaded.
                foreach (JProperty value in JObject.Parse(File.ReadAllText(file)).Properties())
                {
                    if (typeof(MELVERIOPlugin).GetField(value.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) is ConfigEntryBase entry)
                    {
                        entries[entry] = value.Value;
                        entry.BoxedValue = Other(entry);
                        Assert.NotEqual(value.Value.ToObject(entry.SettingType), entry.BoxedValue);
                    }
                }
                Assert.True(entries.Count > 100, "the preset holds " + entries.Count + " settings");
                PluginFixture.Click("LOAD");
                string[] wrong = entries.Where(e => !Equals(e.Value.ToObject(e.Key.SettingType), e.Key.BoxedValue))
                    .Select(e => e.Key.Definition.Key).ToArray();
                Assert.Empty(wrong);
            }
            finally
            {
                foreach (KeyValuePair<ConfigEntryBase, JToken> entry in entries) entry.Key.BoxedValue = entry.Value.ToObject(entry.Key.SettingType);
                File.Delete(file);
                if (StandInPointer.FindByLabel("SAVE AS") != null) PluginFixture.Click("Presets");
                PluginFixture.Press(KeyCode.Keypad8);
            }
        });

        // Another valid value of the setting: a bool flipped, an enum's next member, a number one up (or down at its limit).
        private static object Other(ConfigEntryBase entry)
        {
            object value = entry.BoxedValue;
            if (value is bool flag) return !flag;
            if (value is Enum)
            {
                Array members = Enum.GetValues(entry.SettingType);
                return members.GetValue((Array.IndexOf(members, value) + 1) % members.Length);
            }
            foreach (int step in new[] { 1, -1 })
            {
                object other = Convert.ChangeType(Convert.ToDouble(value) + step, entry.SettingType);
                other = entry.Description.AcceptableValues?.Clamp(other) ?? other;
                if (!Equals(other, value)) return other;
            }
            throw new InvalidOperationException(entry.Definition.Key + " has no other value");
        }
    }
}
