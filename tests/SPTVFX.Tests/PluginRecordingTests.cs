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
            host.InRaid();
            try
            {
                // Two seconds of raid at the default 20 samples a second, then the Stop And Save key.
                JObject meta = PluginFixture.RecordDemo(120);
                Assert.True((bool)meta["Replayable"], (string)meta["InvalidReason"]);
                Assert.Equal("factory4_day", (string)meta["Map"]);
                Assert.InRange((float)meta["Duration"], 1.8f, 2.2f);
                Assert.InRange((int)meta["FrameCount"], 37, 45);
                Assert.True(File.Exists((string)meta["Path"]));
                PluginFixture.Press(KeyCode.Keypad8);
                PluginFixture.Click("Library");
                PluginFixture.Click("RECORDINGS");
                Assert.NotNull(StandInPointer.FindByLabel((string)meta["ProjectName"]));
            }
            finally
            {
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });
    }
}
