using System.Linq;
using QUADENIA.MELVERIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>The studio's timeline on the shared project, driven by clicks, drags and keys as a user does.</summary>
    [Collection(PluginCollection.Name)]
    public class TimelineTests
    {
        private readonly PluginFixture host;

        public TimelineTests(PluginFixture host)
        {
            this.host = host;
        }

        /// <summary>The key handles drawn on the Camera track's row.</summary>
        private static DemoKeyHandle[] CameraKeys() => Object.FindObjectsOfType<DemoKeyHandle>()
            .Where(h => h.gameObject.activeInHierarchy && h.Key != null && h.Track?.Kind == DemoTrackKind.Camera).ToArray();

        /// <summary>The Track properties window's details (track, keys, playhead and the key its buttons edit).</summary>
        private static string TrackDetails() => StandInPointer.FindByLabel("Playhead")?.GetComponent<TMP_Text>()?.text ?? "";

        private static string Time(float seconds) => System.TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss\.fff");

        /// <summary>Clicks an icon button by its tooltip.</summary>
        private static void ClickIcon(Transform within, string tooltip)
        {
            StandInPointer.Click(within.GetComponentsInChildren<EditorTooltip>().First(t => t.Message == tooltip && t.gameObject.activeInHierarchy).gameObject);
            Engine.Frames(3);
        }

        [Fact]
        public void CameraKeyIsAddedClickedMovedDeletedUndoneSavedAndReopened() => host.Run(() =>
        {
            host.OpenStudio();
            if (StandInPointer.FindByLabel("Pause") != null) PluginFixture.Click("Pause");
            // The Camera row's own label (the filter button above it reads "Camera").
            StandInPointer.Click(Object.FindObjectsOfType<TMP_Text>().First(t => t.text == "CAMERA" && StandInPointer.Visible(t)).gameObject);
            Engine.Frames(3);
            Assert.Empty(CameraKeys());
            try
            {
                PluginFixture.Click("Add key");
                Engine.Frames(3);
                float added = Assert.Single(CameraKeys()).Key.Time;
                // After that mouse click, without Tab, Ctrl+Z takes the key away and Ctrl+Y brings it back.
                PluginFixture.Hold(3, KeyCode.LeftControl, KeyCode.Z);
                Assert.Empty(CameraKeys());
                PluginFixture.Hold(3, KeyCode.LeftControl, KeyCode.Y);
                Assert.Equal(added, Assert.Single(CameraKeys()).Key.Time, 3);
                // Once the playhead moves on, the window edits only a selected key.
                PluginFixture.Press(KeyCode.RightArrow, 3);
                PluginFixture.Press(KeyCode.RightArrow, 3);
                Assert.Contains("no key selected", TrackDetails());
                StandInPointer.Click(Assert.Single(CameraKeys()).gameObject);
                Engine.Frames(3);
                Assert.Contains("key at " + Time(added), TrackDetails());

                StandInPointer.Drag(Assert.Single(CameraKeys()).gameObject, new Vector2(120f, 0f));
                Engine.Frames(3);
                float moved = Assert.Single(CameraKeys()).Key.Time;
                Assert.True(moved > added + 0.05f, "the key did not move: " + moved);
                Assert.Contains("key at " + Time(moved), TrackDetails());

                PluginFixture.Click("Delete key");
                Engine.Frames(3);
                Assert.Empty(CameraKeys());
                PluginFixture.ShowCommandBar();
                ClickIcon(StandInPointer.FindByLabel("Save project").transform.root, "Undo");
                Assert.Equal(moved, Assert.Single(CameraKeys()).Key.Time, 3);

                PluginFixture.Click("Save project");
                Engine.Frames(30);
                host.InRaid();
                host.OpenStudio();
                Assert.Equal(moved, Assert.Single(CameraKeys()).Key.Time, 3);
            }
            finally
            {
                // The shared project is saved again without the key, and the window is closed.
                foreach (DemoKeyHandle handle in CameraKeys())
                {
                    StandInPointer.Click(handle.gameObject);
                    Engine.Frames(3);
                    PluginFixture.Click("Delete key");
                    Engine.Frames(3);
                }
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Save project");
                Engine.Frames(30);
                GameObject window = StandInPointer.FindByLabel("TRACK PROPERTIES");
                if (window != null) ClickIcon(window.transform.parent, "Close window");
            }
            Assert.Empty(CameraKeys());
            Assert.Null(StandInPointer.FindByLabel("TRACK PROPERTIES"));
        });
    }
}
