/*
 * Drives the studio the way a user does: it adds a driveable car in front of the camera, seats a
 * boss in the front passenger seat, and gives the boss a helmet as gear and a rifle as the held
 * item. It then checks that the seat row reads the boss, that the boss actor's body holds exactly
 * one slotted item with the expected template, and that a recorded weapon object exists. Every
 * step runs on the engine thread through the fixture. The shared project's files are copied before
 * the clicks and written back afterwards, because the studio autosaves the car and its occupant
 * into that project.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EFT;
using EFT.InventoryLogic;
using PluginHost;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>The garage's occupants: a car seat filled with a boss wearing shipped gear and holding a shipped item.</summary>
    [Collection(PluginCollection.Name)]
    public class OccupantTests
    {
        /// <summary>
        /// Shared through the collection fixture, so the studio, its project and the running raid
        /// carry over between tests.
        /// </summary>
        private readonly PluginFixture host;

        public OccupantTests(PluginFixture host) => this.host = host;

        // A row of the open picker (its label may also be shown under the picker, so it is clicked by its own place).
        private static void Pick(string label)
        {
            // Single throws when no row matches or when several do. Requiring the text's
            // grandparent to be named "Choice rows" keeps out the same label shown under the
            // picker.
            TMP_Text row = Object.FindObjectsOfType<TMP_Text>().Single(t => t.text == label && StandInPointer.Visible(t)
                && t.transform.parent.parent.name == "Choice rows");
            StandInPointer.Click(row.gameObject);
            Engine.Frame();
        }

        [Fact]
        public void BossSeatsWithShippedGearAndHeldItem() => host.Run(() =>
        {
            // On the first call this records a demo and builds the shared project from it; after
            // that it only reopens the project.
            host.OpenStudio();
            string project = Path.Combine(Paths.ConfigPath, "SPTVFX", "Projects", host.StudioProject);
            // The snapshot is keyed by full path, which lets the finally block tell files that
            // were added apart from files that were changed.
            Dictionary<string, byte[]> saved = Directory.GetFiles(project, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
            try
            {
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Add");
                PluginFixture.Click("Prefab…");
                PluginFixture.Click("Cars");
                PluginFixture.Click("Satari Ferrari");
                PluginFixture.Click("Place in front of camera");
                PluginFixture.Click("Driveable car");
                PluginFixture.Click("Customize");
                PluginFixture.Click("OCCUPANTS");
                PluginFixture.Click("Driver  ·  Empty");
                PluginFixture.Click("Front passenger  ·  Empty");
                PluginFixture.Click("Boss");
                PluginFixture.Click("Boss: Choose");
                Pick("Boss");
                // Gear: the helmet; held item: the rifle.
                PluginFixture.Click("GEAR");
                // The slot's current value reads "None"; clicking it brings up the picker rows
                // that Pick chooses from.
                PluginFixture.Click("None");
                Pick("Helmet");
                PluginFixture.Click("BACK");
                PluginFixture.Click("HELD ITEM");
                PluginFixture.Click("None");
                Pick("Rifle");
                PluginFixture.Click("BACK");
                PluginFixture.Click("SEAT ACTOR");
                // Seating can take many frames, so this polls for up to 300 frames until the seat
                // row reads the boss; the assertion below then fails cleanly if it never does.
                for (int i = 0; i < 300 && StandInPointer.FindByLabel("Front passenger  ·  Boss") == null; i++) Engine.Frame();
                Assert.NotNull(StandInPointer.FindByLabel("Front passenger  ·  Boss"));
                PlayerBody body = GameObject.Find("SPTVFX Visual Replay Actor Boss").GetComponentInChildren<PlayerBody>(true);
                // The body must have exactly one slot view, and the item in it is the helmet.
                Item helmet = Assert.Single(body.SlotViews._iteration).Item;
                Assert.Equal("000000000000000000000011", helmet.TemplateId);
                Assert.NotNull(GameObject.Find("SPTVFX Recorded Weapon 000000000000000000000021"));
            }
            finally
            {
                // Closes the customize panel if it is still open, so that InRaid can reach the
                // command bar's Exit.
                if (StandInPointer.FindByLabel("DONE") != null) PluginFixture.Click("DONE");
                host.InRaid();
                // The shared project autosaved the car and its occupant: it is put back as it was.
                foreach (string file in Directory.GetFiles(project, "*", SearchOption.AllDirectories).Except(saved.Keys)) File.Delete(file);
                foreach (var file in saved) File.WriteAllBytes(file.Key, file.Value);
            }
        });
    }
}
