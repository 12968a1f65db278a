// The game's part: the application object (with its asset store, item templates, customization data, player profile and the game's installed
// content: location scene, bundle manifest), a raid started the way the game starts one (the location's scene, GameWorld with
// the main player, the freecam patch's game-started call), the main camera, weather, and the main menu state between raids.
using System;
using Comfort.Common;
using Diz.Resources;
using EFT;
using EFT.CameraControl;
using EFT.Weather;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.StandIn;

namespace PluginHost
{
    internal static class GameHost
    {
        internal const string LocationId = "factory4_day";

        private static TarkovApplication Application()
        {
            if (Singleton<TarkovApplication>.Instance != null) return Singleton<TarkovApplication>.Instance;
            var app = new GameObject("Application", typeof(TarkovApplication)).GetComponent<TarkovApplication>();
            Object.DontDestroyOnLoad(app.gameObject);
            LocationContent.Install();
            app.Locations[LocationId] = new JsonType.LocationSettings.Location { Id = LocationId, Scenes = { LocationContent.ScenePath } };
            // The game's asset store, item templates and customization data; the player's profile names and dresses the main player.
            Singleton<IEasyAssets>.Create(new EasyAssets());
            Singleton<ItemFactory>.Create(ItemCatalog.CreateFactory());
            Singleton<CustomizationSolver>.Create(ClothingCatalog.CreateSolver());
            app.Profile.Info.Nickname = "Player";
            app.Profile.Customization = ClothingCatalog.Outfit(Singleton<CustomizationSolver>.Instance, app.Profile.Side);
            var camera = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
            camera.tag = "MainCamera";
            camera.transform.position = new Vector3(0f, 1.7f, -3f);
            Object.DontDestroyOnLoad(camera.gameObject);
            CameraManager.Create(camera);
            Object.DontDestroyOnLoad(new GameObject("Weather", typeof(WeatherController)));
            UiHost.EnsureEventSystem();
            return app;
        }

        /// <summary>Starts a local raid and runs frames until its main player exists.</summary>
        internal static void StartRaid()
        {
            TarkovApplication app = Application();
            if (Singleton<GameWorld>.Instance != null) return;
            var start = app.InternalStartGame(LocationId, true, false);
            for (int i = 0; i < 600 && !start.IsCompleted; i++) Engine.Frame();
            if (start.IsFaulted) throw start.Exception.GetBaseException();
            GameWorld world = Singleton<GameWorld>.Instance;
            Console.WriteLine("[Host] Raid started on " + LocationId + ", main player " + (world?.MainPlayer != null ? world.MainPlayer.name : "missing"));
        }

        /// <summary>Ends the raid, leaving the main menu state the library's Watch expects.</summary>
        internal static void MainMenu()
        {
            Application();
            AbstractGame game = Singleton<AbstractGame>.Instance;
            if (game == null) return;
            _ = Singleton<TarkovApplication>.Instance.ComebackToMainMenu();
            Console.WriteLine("[Host] Raid ended; main menu.");
        }
    }
}
