/*
 * Drives the studio shell and the overlay's Preferences with simulated clicks, typing, keys and
 * mouse drags, each test inside host.Run. Each test first puts the game in a known state with
 * host.OpenStudio or host.InRaid. A finally block then undoes what the test changed, so later
 * tests sharing the fixture start from the same place: imported model folders, the overlay key
 * binding and the panel layout. Shows and Until are the shared checks: an exact label match, and a
 * polled condition turned into an assertion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using QUADENIA.MELVERIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>
    /// The studio's shell and the overlay's Preferences as a user drives them: windows that open while hidden and read their
    /// labels (model import), a key rebinding applied to the cfg, a window moved by its header, a blocked command's reason.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class StudioShellTests
    {
        private readonly PluginFixture host;

        public StudioShellTests(PluginFixture host) => this.host = host;

        /// <summary>Whether a visible label reads exactly this text.</summary>
        private static bool Shows(string text)
        {
            GameObject label = StandInPointer.FindByLabel(text);
            // FindByLabel is also used with part of a label's text (as "exported " elsewhere), so
            // the trimmed text is compared again, ignoring case. A label without a TMP_Text counts
            // as not shown.
            return label != null && string.Equals(label.GetComponent<TMP_Text>()?.text?.Trim(), text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A wait that runs out fails with the given description rather than returning false
        /// unnoticed.
        /// </summary>
        private static void Until(Func<bool> condition, string what) => Assert.True(PluginFixture.Until(condition), what);

        [Fact]
        public void ImportedModelIsAddedToSceneAndDeleted() => host.Run(() =>
        {
            host.OpenStudio();
            PluginFixture.ShowCommandBar();
            string importer = Path.Combine(Paths.PluginPath, "SPTVFX", "Importer", "SPTVFX.ModelImporter.exe");
            string fixture = Path.Combine(host.Root, "model-fixture");
            // The importer writes a small check model into the fixture folder before the studio
            // imports it.
            using (Process write = Process.Start(new ProcessStartInfo(importer) { ArgumentList = { "--check-fixture", fixture }, RedirectStandardOutput = true }))
            {
                // Reading the redirected output to the end keeps a full pipe from stalling the
                // process before it exits.
                write.StandardOutput.ReadToEnd();
                // A run longer than 120000 ms (two minutes) or a nonzero exit code fails the test.
                Assert.True(write.WaitForExit(120000) && write.ExitCode == 0, "the importer wrote no check model");
            }
            string library = SPTVFXWorldEditorController.UserModelsDirectory;
            // Model folders that already exist are remembered, so cleanup deletes only those this
            // test added. With no library yet, every folder found later counts as added.
            string[] before = Directory.Exists(library) ? Directory.GetDirectories(library) : new string[0];
            try
            {
                // The dialog is built hidden and reads its option labels before it shows.
                PluginFixture.Click("Add");
                PluginFixture.Click("Import model…");
                PluginFixture.Click("Choose a model or its folder…");
                // The trailing newline submits the typed path as Enter would.
                Assert.True(StandInPointer.Type(Path.Combine(fixture, "import-check.glb") + "\n"));
                Until(() => Shows("Import"), "the model was not reviewed");
                PluginFixture.Click("Import");
                Until(() => Shows("Add to scene"), "the model was not imported");
                // The review line gives the fixture model's name with its triangle and surface
                // counts.
                Assert.True(Shows("import-check · 2 triangles · 2 surfaces"));
                PluginFixture.Click("Add to scene");
                Engine.Frames(5);
                // Assert.Single also fails if a model root from an earlier run is still in the
                // scene.
                SPTVFXImportedModelRoot placed = Assert.Single(Object.FindObjectsOfType<SPTVFXImportedModelRoot>());
                Assert.Equal("import-check", placed.name);
                Assert.True(Shows("import-check"), "the scene list does not show the model");
                PluginFixture.Click("Delete");
                Engine.Frames(5);
                Assert.Empty(Object.FindObjectsOfType<SPTVFXImportedModelRoot>());
                Assert.False(Shows("import-check"));
            }
            finally
            {
                // If a step failed midway, an open dialog is cancelled and editing mode is left.
                if (Shows("Cancel")) PluginFixture.Click("Cancel");
                if (Shows("Finish editing")) PluginFixture.Click("Finish editing");
                if (Directory.Exists(library))
                    foreach (string added in Directory.GetDirectories(library).Except(before)) Directory.Delete(added, true);
                // The object library reads the model library again, so it no longer lists the removed model.
                SPTVFXWorldEditorController.RefreshImportedModelLibrary();
            }
        });

        [Fact]
        public void RebindingOverlayKeyAppliesAndWritesConfig() => host.Run(() =>
        {
            host.InRaid();
            try
            {
                PluginFixture.OpenOverlay();
                PluginFixture.Click("Preferences");
                PluginFixture.Click("Keybindings");
                PluginFixture.Click("Search actions…");
                StandInPointer.Type("Toggle Overlay");
                // Clicking the current binding starts capture, and the next key pressed (F6)
                // becomes the new binding.
                PluginFixture.Click("Keypad8");
                PluginFixture.Press(KeyCode.F6);
                PluginFixture.Click("Apply");
                Assert.True(Shows("Preferences applied and saved."));
                string config = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.quadenia.melverio.cfg"));
                Assert.Contains("Toggle Overlay = F6", config);
                PluginFixture.Press(KeyCode.Escape);
                PluginFixture.Press(KeyCode.F6);
                Assert.False(SPTMVMUI.IsOverlayOpen);
                // The old key no longer toggles the overlay; only F6 does.
                PluginFixture.Press(KeyCode.Keypad8);
                Assert.False(SPTMVMUI.IsOverlayOpen);
                PluginFixture.Press(KeyCode.F6);
                Assert.True(SPTMVMUI.IsOverlayOpen);
            }
            finally
            {
                // The binding is reset through the config entry itself, because later tests close
                // the overlay with Keypad8.
                MELVERIOPlugin.ToggleOverlay.Value = new KeyboardShortcut(KeyCode.Keypad8);
                if (Shows("Cancel")) PluginFixture.Click("Cancel");
                if (SPTMVMUI.IsOverlayOpen) PluginFixture.Press(KeyCode.Keypad8);
            }
        });

        [Fact]
        public void PanelMovesByHeaderAndClosesAndSaveKeepsStudioBusy() => host.Run(() =>
        {
            host.OpenStudio();
            PluginFixture.ShowCommandBar();
            try
            {
                PluginFixture.Click("View");
                PluginFixture.Click("All panels…");
                PluginFixture.Click("Camera shake");
                GameObject title = StandInPointer.FindByLabel("CAMERA SHAKE");
                Assert.NotNull(title);
                // The panel root sits two levels above its title label.
                Transform panel = title.transform.parent.parent;
                Vector2 start = StandInPointer.CenterOf(panel.gameObject);
                // Grab the header, move a little (the drag starts there), then 200 px left and 100 px down.
                Vector2 grab = StandInPointer.CenterOf(title);
                PluginFixture.Mouse(grab, true);
                PluginFixture.Mouse(grab + new Vector2(0f, 10f), true);
                PluginFixture.Mouse(grab + new Vector2(-200f, -90f), true);
                PluginFixture.Mouse(grab + new Vector2(-200f, -90f), false);
                Vector2 moved = StandInPointer.CenterOf(panel.gameObject) - start;
                // The drag begins at grab+(0,10), so the panel moves from there to
                // grab+(-200,-90): (-200,-100). The first 10 px only start the drag.
                Assert.True(Vector2.Distance(moved, new Vector2(-200f, -100f)) < 1f, "moved by " + moved);
                // The header's button closes the panel; closing hides it rather than destroying
                // it.
                StandInPointer.Click(panel.Find("Header").GetComponentInChildren<Button>().gameObject);
                Engine.Frame();
                Assert.False(panel.gameObject.activeSelf);

                // While a save's background write runs the studio is busy (its controls take no clicks), so no second Save can
                // start; once the save ends, Save works again.
                Button save = StandInPointer.FindByLabel("Save project").GetComponentInParent<Button>();
                Engine.SetKey(KeyCode.LeftControl, true);
                PluginFixture.Press(KeyCode.S, 1);
                Engine.SetKey(KeyCode.LeftControl, false);
                // This is checked right after the shortcut, while the background write is still
                // running.
                Assert.False(save.IsInteractable(), "the studio took clicks while it saved");
                Until(() => StandInPointer.FindByLabel("Project saved") != null, "the project was not saved");
                Assert.True(save.IsInteractable());
            }
            finally
            {
                PluginFixture.Click("View");
                // Resetting the layout brings back the moved and closed panel for later tests.
                PluginFixture.Click("Reset panel layout");
            }
        });
    }
}
