using System.IO;
using System.Linq;
using BepInEx;
using QUADENIA.MELVERIO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

namespace SPTVFX.Tests
{
    /// <summary>
    /// The studio's jobs on the raid's map (the game stand-in's location scene): editing a map object in the viewport, the
    /// object catalog of the map and the game's bundles, and the replay visibility over the map's baked culling.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class MapTests
    {
        private readonly PluginFixture host;

        public MapTests(PluginFixture host)
        {
            this.host = host;
        }

        private static GameObject MapObject(string name) =>
            Object.FindObjectsOfType<Transform>(true).Select(t => t.gameObject)
                .Single(g => g.name == name && g.scene.path == EFT.LocationContent.ScenePath);

        /// <summary>Points the mouse at a map prop shown in the viewport clear of the studio's panels (the camera is the recording's).</summary>
        private static Transform PropInView()
        {
            foreach (string name in new[] { "Crate", "Barrel", "Bench", "Concrete block" })
            {
                Transform prop = MapObject(name).transform;
                MouseAt(prop.position);
                Vector3 mouse = Input.mousePosition;
                if (ScreenCoordinates.WorldToDisplay(Camera.main, prop.position).z > 0f && mouse.x > 0f && mouse.x < Screen.width
                    && mouse.y > 0f && mouse.y < Screen.height && !EventSystem.current.IsPointerOverGameObject())
                    return prop;
            }
            throw new Xunit.Sdk.XunitException("no map prop shows in the viewport");
        }

        private static void MouseAt(Vector3 world)
        {
            Vector3 screen = ScreenCoordinates.WorldToDisplay(Camera.main, world);
            Engine.SetMousePosition(screen.x, screen.y);
            Engine.Frame();
        }

        /// <summary>Runs frames until the condition holds, for at most about three seconds (the visibility budget samples twice a second).</summary>
        private static void FramesUntil(System.Func<bool> condition) => PluginFixture.Until(condition, 10);

        /// <summary>Picks a category of the Scene panel by its tooltip (the map explorer and the timeline have filters of the same names).</summary>
        private static void SceneCategory(string category)
        {
            StandInPointer.Click(Object.FindObjectsOfType<EditorTooltip>()
                .Single(t => t.Message == "Show " + category + " scene items" && t.gameObject.activeInHierarchy).gameObject);
            Engine.Frame();
        }

        private static void Undo()
        {
            Engine.SetKey(KeyCode.LeftControl, true);
            PluginFixture.Press(KeyCode.Z);
            Engine.SetKey(KeyCode.LeftControl, false);
            Engine.Frames(5);
        }

        [Fact]
        public void MapObjectIsSelectedInViewportEditedAndSavedWithProject() => host.Run(() =>
        {
            host.OpenStudio();
            PluginFixture.ShowCommandBar();
            PluginFixture.Click("Map edit");
            string projects = Path.Combine(Paths.ConfigPath, "SPTVFX", "Projects");
            var edits = Directory.GetDirectories(projects).Select(d => Path.Combine(d, "world-edits.json"))
                .ToDictionary(f => f, f => File.Exists(f) ? File.ReadAllText(f) : null);
            Transform prop = PropInView();
            string name = prop.name;
            float x = prop.position.x;
            try
            {
                PluginFixture.Press(KeyCode.Mouse0, 5);
                Assert.Equal(prop, SPTVFXWorldEditorController.VisibilitySelection);
                // Move tool (W): drag the X arrow by 40 pixels to the right.
                PluginFixture.Press(KeyCode.W);
                MouseAt(Vector3.Lerp(prop.position, GameObject.Find("Handle_X").transform.position, 0.5f));
                Engine.SetKey(KeyCode.Mouse0, true);
                Engine.Frame();
                Vector2 from = Input.mousePosition;
                Engine.SetMousePosition(from.x + 40f, from.y);
                Engine.Frame();
                Engine.SetKey(KeyCode.Mouse0, false);
                Engine.Frames(5);
                Assert.InRange(prop.position.x - x, 0.3f, 3f);
                float moved = prop.position.x;
                Renderer renderer = prop.GetComponent<Renderer>();
                PluginFixture.Click("Hide");
                Assert.False(renderer.enabled);
                PluginFixture.Click("Delete");
                SceneCategory("deleted");
                Assert.NotNull(StandInPointer.FindByLabel(name + "  [deleted]"));
                // Undo (Ctrl+Z) restores the deleted object, still moved and hidden.
                Undo();
                Assert.Null(StandInPointer.FindByLabel(name + "  [deleted]"));
                SceneCategory("all");
                PluginFixture.Click("Save project");
                Engine.Frames(60);

                // Reopened, the project puts the edit back on the map's object.
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Exit");
                PluginFixture.Click("Exit without saving");
                Engine.Frames(10);
                host.OpenStudio();
                prop = MapObject(name).transform;
                Assert.Equal(moved, prop.position.x, 2);
                Assert.False(prop.GetComponent<Renderer>().enabled);
            }
            finally
            {
                // The shared project keeps no edit: the studio is left and the map edits file put back as it was.
                PluginFixture.ShowCommandBar();
                PluginFixture.Click("Exit");
                PluginFixture.Click("Exit without saving");
                Engine.Frames(10);
                foreach (var file in edits)
                    if (file.Value == null) File.Delete(file.Key);
                    else File.WriteAllText(file.Key, file.Value);
            }
        });

        [Fact]
        public void ObjectLibraryIndexesTheMapAndTheGameBundlesAndPlacesFromBoth() => host.Run(() =>
        {
            host.OpenStudio();
            PluginFixture.ShowCommandBar();
            PluginFixture.Click("Map edit");
            int placed = 0;
            try
            {
                PluginFixture.Click("Add");
                PluginFixture.Click("Object…");
                // The game's bundle manifest lists three content bundles, one prefab each.
                Assert.Equal(new[] { "crate_wood", "old_truck", "street_bench" }, NativeObjectCatalog.Entries.Select(e => e.Name));
                PluginFixture.Click("Index all maps…");
                for (int i = 0; i < 600 && SceneObjectCatalog.Building; i++) Engine.Frame();
                Assert.Equal("6 indexed map objects", SceneObjectCatalog.Status);
                Assert.Equal(new[] { "Barrel", "Bench", "Concrete block", "Crate", "Television", "Tower" },
                    SceneObjectCatalog.Entries.Select(e => e.Name));
                Assert.All(SceneObjectCatalog.Entries, e => Assert.Equal("Factory", e.Origin));

                // Placed from the map index: a copy of the map's crate beside the original.
                PluginFixture.Click("All sources ▾");
                PluginFixture.Click("Factory");
                PluginFixture.Click("Crate");
                Engine.Frames(10);
                placed++;
                GameObject copy = Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject)
                    .Single(g => g.name == "Crate" && g.scene.path != EFT.LocationContent.ScenePath);
                Assert.Equal("crate_wood", copy.GetComponent<MeshRenderer>().sharedMaterial.name);
                // Placed from the game's bundles.
                PluginFixture.Click("Add");
                PluginFixture.Click("Object…");
                PluginFixture.Click("Factory ▾");
                PluginFixture.Click("All sources");
                PluginFixture.Click("street_bench");
                Engine.Frames(10);
                placed++;
                Assert.Equal("street_bench", SPTVFXWorldEditorController.VisibilitySelection?.name);
            }
            finally
            {
                for (; placed > 0; placed--) Undo();
                PluginFixture.Click("Finish editing");
            }
        });

        [Fact]
        public void ReplayVisibilityModesActOnTheMapsBakedCulling() => host.Run(() =>
        {
            host.OpenStudio();
            PluginFixture.ShowCommandBar();
            Renderer[] walls = { MapObject("Wall A").GetComponent<Renderer>(), MapObject("Wall B").GetComponent<Renderer>() };
            // From the studio's camera the concrete block hides the barrel's bake group from the game's baked culling.
            Renderer barrel = MapObject("Barrel").GetComponent<Renderer>();
            PluginFixture.Click("Tools");
            PluginFixture.Click("Rendering");
            try
            {
                // Memory safe: the bake groups' props and the volume's two walls are indexed, and what the volume and the
                // baked culling hide is held visible.
                FramesUntil(() => walls.All(wall => wall.enabled) && barrel.enabled);
                Assert.Contains("Indexed 5", SPTVFXReplayVisibility.Status);
                Assert.All(walls, wall => Assert.True(wall.enabled));
                Assert.True(barrel.enabled);
                PluginFixture.Click("Native");
                FramesUntil(() => !walls.Any(wall => wall.enabled) && !barrel.enabled);
                Assert.Contains("Native culling", SPTVFXReplayVisibility.Status);
                Assert.All(walls, wall => Assert.False(wall.enabled));
                Assert.False(barrel.enabled);
            }
            finally
            {
                PluginFixture.Click("Memory safe");
                FramesUntil(() => walls.All(wall => wall.enabled));
            }
            Assert.All(walls, wall => Assert.True(wall.enabled));
        });
    }
}
