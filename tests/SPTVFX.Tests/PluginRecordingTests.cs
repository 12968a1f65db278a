using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using Newtonsoft.Json.Linq;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>
    /// Demo recording: started from the overlay's Capture page, stopped with the Stop And Save key, saved by the plug-in's
    /// background save as a replayable demo that the Library lists. (Waits for tests-found.md 4b to be mended.)
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class PluginRecordingTests
    {
        private readonly PluginFixture host;

        public PluginRecordingTests(PluginFixture host) => this.host = host;

        [Fact]
        public void OverlayRecordsRaidAndSavesReplayableDemo() => host.Run(() =>
        {
            string demos = Path.Combine(Paths.ConfigPath, "SPTVFX", "Demos");
            PluginFixture.Press(KeyCode.Keypad8);
            PluginFixture.Click("Capture");
            PluginFixture.Click("Start recording");
            PluginFixture.Press(KeyCode.Keypad8);
            try
            {
                // Two seconds of raid at the default 20 samples a second, then the Stop And Save key.
                Engine.Frames(120);
                PluginFixture.Press(KeyCode.Keypad3);
                // The demo is written by a background save; frames go on meanwhile.
                var clock = Stopwatch.StartNew();
                string[] saved;
                while ((saved = Directory.Exists(demos) ? Directory.GetFiles(demos, "*.raid.meta.json") : new string[0]).Length == 0 && clock.Elapsed.TotalSeconds < 20)
                {
                    Engine.Frame();
                    Thread.Sleep(5);
                }
                JObject meta = JObject.Parse(File.ReadAllText(Assert.Single(saved)));
                Assert.True((bool)meta["Replayable"], (string)meta["InvalidReason"]);
                Assert.Equal("factory4_day", (string)meta["Map"]);
                Assert.InRange((float)meta["Duration"], 1.8f, 2.2f);
                Assert.InRange((int)meta["FrameCount"], 37, 45);
                Assert.True(File.Exists((string)meta["Path"]));
                PluginFixture.Press(KeyCode.Keypad8);
                PluginFixture.Click("Library");
                Assert.NotNull(StandInPointer.FindByLabel((string)meta["ProjectName"]));
            }
            finally
            {
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });
    }
}
