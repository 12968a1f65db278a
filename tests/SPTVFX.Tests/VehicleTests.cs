using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using PluginHost;
using QUADENIA.MELVERIO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>
    /// Jobs that read the files the plug-in ships: the World tab (its weather logo) and driving the shipped car (the car bank
    /// the host installs, its lamps and its engine sound set).
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class VehicleTests
    {
        private readonly PluginFixture host;

        public VehicleTests(PluginFixture host) => this.host = host;

        private static int Visible(string label) =>
            Object.FindObjectsOfType<TMP_Text>().Count(t => t.text == label && StandInPointer.Visible(t));

        [Fact]
        public void WorldTabShowsWeatherTilesAndAtmospherePage() => host.Run(() =>
        {
            host.InRaid();
            PluginFixture.OpenOverlay();
            try
            {
                PluginFixture.Click("World");
                PluginFixture.Click("Weather");
                Assert.Equal(1, Visible("THUNDERSTORM"));
                // Only the raid's own weather is selected.
                Assert.Equal(1, Visible("SELECTED"));
                PluginFixture.Click("Atmosphere");
                Assert.Equal(1, Visible("APPLY ATMOSPHERE NOW"));
                Assert.Equal(0, Visible("THUNDERSTORM"));
            }
            finally
            {
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });

        [Fact]
        public void ShippedCarPlacesDrivesWithEngineSoundAndLampsAndRecordsTake() => host.Run(() =>
        {
            host.OpenStudio();
            string project = Path.Combine(Paths.ConfigPath, "SPTVFX", "Projects", host.StudioProject);
            Dictionary<string, byte[]> saved = Directory.GetFiles(project, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
            int logStart = host.Log.Length;
            try
            {
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Add");
                PluginFixture.Click("Prefab…");
                PluginFixture.Click("Cars");
                PluginFixture.Click("Satari Ferrari");
                PluginFixture.Click("Place in front of camera");
                PluginFixture.Click("Driveable car");
                SPTVFXImportedModelRoot car = Object.FindObjectsOfType<SPTVFXImportedModelRoot>().Single(r => r.gameObject.activeInHierarchy);
                Assert.True(car.IsDriveable);
                PluginFixture.Click("ENTER CAR");
                Assert.True(SPTVFXDemoController.DriveActive);
                // Ignition (F), record (G), throttle (W) for a second and a half.
                PluginFixture.Press(KeyCode.F, 30);
                PluginFixture.Press(KeyCode.G, 5);
                PluginFixture.Hold(90, KeyCode.W);
                AudioSource ignition = Object.FindObjectsOfType<AudioSource>().Single(a => a.name == "Ignition");
                Assert.Equal("SPTVFX.VehicleAudio.italian-v8.startup", ignition.clip.name);
                // The car parks with its lights on: two beams from the headlight, two from the taillight; L switches them.
                Light[] beams = car.GetComponentsInChildren<Light>(true);
                Assert.Equal(4, beams.Count(b => b.enabled));
                PluginFixture.Press(KeyCode.L, 5);
                Assert.Equal(0, beams.Count(b => b.enabled));
                PluginFixture.Press(KeyCode.G, 5);
                PluginFixture.Press(KeyCode.BackQuote, 10);
                string log = host.Log.Substring(logStart);
                Assert.DoesNotContain("Driving sound unavailable", log);
                Assert.Contains("Driving ended | 1 takes kept", log);
                Assert.NotNull(StandInPointer.FindByLabel("Satari Ferrari / Take 1"));
            }
            finally
            {
                if (SPTVFXDemoController.DriveActive) PluginFixture.Press(KeyCode.BackQuote, 10);
                // The prefab manager stays open across studio visits; its header's close button closes it.
                GameObject prefabs = StandInPointer.FindByLabel("PREFAB MANAGER");
                if (prefabs != null) StandInPointer.Click(prefabs.transform.parent.GetComponentInChildren<Button>().gameObject);
                host.InRaid();
                // The shared project autosaved the car and its take: it is put back as it was.
                foreach (string file in Directory.GetFiles(project, "*", SearchOption.AllDirectories).Except(saved.Keys)) File.Delete(file);
                foreach (var file in saved) File.WriteAllBytes(file.Key, file.Value);
            }
        });
    }
}
