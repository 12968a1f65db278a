// Stands in for what the game's install holds beside its code: the scene of its location (ground and road colliders, named
// scenery, a culling volume, baked culling groups, a screen-distance switcher and bot spawn zones), listed in the build
// settings, and the bundle manifest of its content (StreamingAssets/Windows/Windows.json) with the bundle files it names.
// Plain objects: meshes are boxes, nothing is drawn; a bundle file here is a text list of its asset names.
using System.IO;
using System.Linq;
using EFT.Game.Spawning;
using Koenigz.PerfectCulling;
using Koenigz.PerfectCulling.EFT;
using UnityEngine;
using UnityEngine.StandIn;

namespace EFT
{
    public static class LocationContent
    {
        /// <summary>The location's scene, as the build settings list it.</summary>
        public const string ScenePath = "Assets/Content/Locations/Factory/Factory_Day.unity";

        /// <summary>The content bundles the manifest lists, each with the prefab it holds.</summary>
        public static readonly string[] Bundles =
        {
            "assets/content/props/crate_wood.bundle",
            "assets/content/props/street_bench.bundle",
            "assets/content/vehicles/old_truck.bundle",
        };

        /// <summary>Lists the location's scene in the build settings and lays out the bundle manifest with its bundle files.</summary>
        public static void Install()
        {
            Engine.AddBuildScene(ScenePath, BuildScene);
            string root = Path.Combine(Application.streamingAssetsPath, "Windows");
            Directory.CreateDirectory(root);
            foreach (string bundle in Bundles)
            {
                string file = Path.Combine(root, bundle.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "UnityFS\n" + Path.ChangeExtension(bundle, ".prefab") + "\n");
            }
            File.WriteAllText(Path.Combine(root, "Windows.json"),
                "{\n" + string.Join(",\n", Bundles.Select(b => "  \"" + b + "\": {}")) + "\n}\n");
        }

        // The scene's objects; the player starts at the origin facing +z, so scenery stands off the line straight ahead.
        private static void BuildScene()
        {
            Collider("Ground", "Terrain", new Vector3(0f, -0.5f, 0f), new Vector3(1200f, 1f, 1200f));
            Collider("Road", "HighPolyCollider", new Vector3(0f, 0f, 40f), new Vector3(600f, 0.1f, 8f));

            Renderer crate = Prop("Crate", PrimitiveType.Cube, new Vector3(-3f, 0.5f, 20f), Vector3.one, "crate_wood");
            Renderer barrel = Prop("Barrel", PrimitiveType.Cylinder, new Vector3(11f, 0.6f, 24f), new Vector3(0.6f, 0.6f, 0.6f), "barrel_metal");
            Renderer bench = Prop("Bench", PrimitiveType.Cube, new Vector3(-6f, 0.25f, 30f), new Vector3(2f, 0.5f, 0.6f), "bench_wood");
            Prop("Television", PrimitiveType.Cube, new Vector3(5f, 1.2f, 16f), new Vector3(1.2f, 0.8f, 0.2f), "tv_body", "tv_screen");
            // A block ahead on the right: from the start it stands before the barrel and the tower.
            Prop("Concrete block", PrimitiveType.Cube, new Vector3(5.5f, 1.5f, 9f), new Vector3(2f, 3f, 2f), "concrete");

            // A culling volume: its two walls are drawn while a player is inside its box.
            GameObject volume = new GameObject("Culling volume");
            volume.transform.position = new Vector3(-6f, 1.5f, 40f);
            BoxCollider box = volume.AddComponent<BoxCollider>();
            box.size = new Vector3(10f, 3f, 6f);
            box.isTrigger = true;
            DisablerCullingObject disabler = volume.AddComponent<DisablerCullingObject>();
            disabler._colliders.Add(box);
            foreach ((string name, float x) in new[] { ("Wall A", -3f), ("Wall B", 3f) })
            {
                Renderer wall = Prop(name, PrimitiveType.Cube, new Vector3(-6f + x, 1.5f, 40f), new Vector3(3f, 3f, 0.3f), "brick_wall");
                wall.transform.SetParent(volume.transform, true);
                disabler.ComponentsToTurnOff.Add(wall);
            }

            // A far tower switched by screen size between its detail mesh and its baked LOD (shown once a little farther
            // than from the start), on a base that no culling hides.
            GameObject tower = new GameObject("Tower");
            tower.SetActive(false);
            tower.transform.position = new Vector3(32f, 0f, 68f);
            Renderer towerBase = Prop("Tower_base", PrimitiveType.Cube, new Vector3(32f, 0.25f, 68f), new Vector3(6f, 0.5f, 6f), "concrete");
            towerBase.transform.SetParent(tower.transform, true);
            Renderer detail = Prop("Tower_detail", PrimitiveType.Cube, new Vector3(32f, 5f, 68f), new Vector3(4f, 10f, 4f), "tower_detail");
            Renderer baked = Prop("Tower_baked", PrimitiveType.Cube, new Vector3(32f, 5f, 68f), new Vector3(4f, 10f, 4f), "tower_baked_lod");
            baked.enabled = false;
            detail.transform.SetParent(tower.transform, true);
            baked.transform.SetParent(tower.transform, true);
            LODGroup lod = tower.AddComponent<LODGroup>();
            lod.SetLODs(new[] { new LOD(0.1f, new[] { detail }) });
            lod.RecalculateBounds();
            ScreenDistanceSwitcher switcher = tower.AddComponent<ScreenDistanceSwitcher>();
            switcher._controlLodGroup = lod;
            switcher._bakedLodRenderers = new[] { (MeshRenderer)baked };
            switcher.CenterPoint = new Vector3(32f, 5f, 68f);
            switcher.Size = 10f;
            PerfectCullingBakeGroup towerGroup = new PerfectCullingBakeGroup { renderers = new[] { detail }, screenDistanceSwitcher = switcher };
            tower.AddComponent<PerfectCullingCrossSceneContent>().BakeGroups = new[] { towerGroup };
            tower.SetActive(true);

            // The baked culling of the scene: a group for each prop, and the tower's detail.
            GameObject culling = new GameObject("Culling");
            culling.SetActive(false);
            culling.AddComponent<PerfectCullingCrossSceneGroup>().bakeGroups = new[]
            {
                new PerfectCullingBakeGroup { renderers = new[] { crate } },
                new PerfectCullingBakeGroup { renderers = new[] { barrel } },
                new PerfectCullingBakeGroup { renderers = new[] { bench } },
                towerGroup,
            };
            culling.SetActive(true);

            // Bot spawn zones at a few distances from the player's start.
            Zone("ZoneNear", new Vector3(12f, 0f, 30f));
            Zone("ZoneMiddle", new Vector3(-60f, 0f, 90f));
            Zone("ZoneFar", new Vector3(150f, 0f, 250f));
        }

        private static void Collider(string name, string layer, Vector3 center, Vector3 size)
        {
            GameObject ground = new GameObject(name);
            ground.layer = LayerMask.NameToLayer(layer);
            ground.isStatic = true;
            ground.transform.position = center;
            ground.AddComponent<BoxCollider>().size = size;
        }

        private static Renderer Prop(string name, PrimitiveType shape, Vector3 position, Vector3 scale, params string[] materials)
        {
            GameObject prop = GameObject.CreatePrimitive(shape);
            prop.name = name;
            prop.isStatic = true;
            prop.transform.position = position;
            prop.transform.localScale = scale;
            Renderer renderer = prop.GetComponent<Renderer>();
            renderer.sharedMaterials = materials.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
            return renderer;
        }

        private static void Zone(string name, Vector3 center)
        {
            BotZone zone = new GameObject(name).AddComponent<BotZone>();
            zone.transform.position = center;
            for (int i = 0; i < 2; i++)
                zone.SpawnPoints.Add(new SpawnPoint
                {
                    Id = name + "_" + i,
                    Position = center + new Vector3(i * 3f, 0f, 0f),
                    Categories = ESpawnCategoryMask.Bot,
                    CorePointId = i,
                });
        }
    }
}
