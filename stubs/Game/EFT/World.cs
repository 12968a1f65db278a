// Stands in for the game's world and raid flow: the application that starts a local raid, the running game
// (AbstractGame/LocalGame) with its timer and Stop, the GameWorld that holds the players, the raid clock and loot.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Comfort.Common;
using EFT.Ballistics;
using EFT.InventoryLogic;
using JsonType;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EFT
{
    /// <summary>
    /// A local raid runs in this order: TarkovApplication.InternalStartGame refuses to start while
    /// a GameWorld or AbstractGame singleton is still set, loads the location's scenes one after
    /// another, builds a GameWorld, and has LocalGame.Create register the game as the AbstractGame
    /// and IBotGame singletons and spawn the loot. StartGame then creates the main player, sets
    /// Status to Started and starts the bots. From then on, each LocalGame.Update lets
    /// EndByTimerScenario call Stop with MissingInAction once the session time has passed. Stop
    /// acts only on a Started game: it releases both singletons, disposes and destroys the world,
    /// and leaves Status at Stopped, so no later Update stops it again. ComebackToMainMenu stops a
    /// raid still running, with Left, and unloads every scene the loader recorded.
    /// </summary>
    public enum ExitStatus { Survived, Killed, Left, Runner, MissingInAction, Transit }
    public enum GameStatus { Stopped, Starting, Started, Stopping }
    public enum ESideType { Pmc, Savage, Marauder }
    public enum EDateTime { CURR, PAST }
    public enum ERaidMode { Online, Local, Coop }
    public enum EBotAmount { AsOnline, NoBots, Low, Medium, High, Horde }
    public enum EBotDifficulty { AsOnline, Easy, Medium, Hard, Impossible, Random }

    public sealed class WavesSettings
    {
        public EBotAmount BotAmount;
        public EBotDifficulty BotDifficulty;
        public bool IsBosses;
        public bool IsTaggedAndCursed;

        public WavesSettings(EBotAmount botAmount, EBotDifficulty botDifficulty, bool isBosses, bool isTaggedAndCursed)
        {
            BotAmount = botAmount;
            BotDifficulty = botDifficulty;
            IsBosses = isBosses;
            IsTaggedAndCursed = isTaggedAndCursed;
        }
    }

    public struct BotControllerSettings
    {
        public bool IsEnabled;
        public EBotAmount BotAmount;
    }

    /// <summary>What the menu chose for the next raid.</summary>
    public sealed class RaidSettings
    {
        public ESideType Side;
        public EDateTime SelectedDateTime;
        public ERaidMode RaidMode;
        public LocationSettings.Location SelectedLocation;
        public string LocationId;
        public bool IsPveOffline;
        public bool OnlinePveRaid;
        public WavesSettings WavesSettings = new WavesSettings(EBotAmount.AsOnline, EBotDifficulty.AsOnline, true, false);
        public BotControllerSettings BotSettings = new BotControllerSettings { IsEnabled = true, BotAmount = EBotAmount.AsOnline };

        public RaidSettings(ESideType side, EDateTime dateTime, ERaidMode raidMode)
        {
            Side = side;
            SelectedDateTime = dateTime;
            RaidMode = raidMode;
        }
    }

    /// <summary>The raid settings a local game is created with.</summary>
    public class LocalRaidSettings
    {
        public string location;
        public LocationSettings.Location selectedLocation;
    }

    /// <summary>The loose items a location spawns.</summary>
    public class LootData : List<Item>
    {
    }

    /// <summary>The raid clock: a date that runs at TimeFactor x TimeFactorMod of real time; a changed factor counts
    /// from the change on, so the time run before it stays.</summary>
    public class GameDateTime
    {
        private DateTime _start;
        private float _startRealTime;
        private float _timeFactor = 7f, _timeFactorMod = 1f;
        public float TimeFactor { get => _timeFactor; set { if (value != _timeFactor) { ResetForce(Calculate()); _timeFactor = value; } } }
        public float TimeFactorMod { get => _timeFactorMod; set { if (value != _timeFactorMod) { ResetForce(Calculate()); _timeFactorMod = value; } } }

        public GameDateTime(DateTime start, float timeFactor)
        {
            _timeFactor = timeFactor;
            ResetForce(start);
        }

        public DateTime Calculate()
        {
            double seconds = (Time.time - _startRealTime) * TimeFactor * TimeFactorMod;
            return _start.AddSeconds(seconds);
        }

        public void ResetForce(DateTime dateTime)
        {
            _start = dateTime;
            _startRealTime = Time.time;
        }
    }

    /// <summary>Counts the raid time from the game start.</summary>
    public class GameTimer
    {
        private readonly float _startTime;
        private readonly TimeSpan _sessionTime;

        public GameTimer(TimeSpan sessionTime)
        {
            _startTime = Time.time;
            _sessionTime = sessionTime;
        }

        public DateTime StartDateTime { get; } = DateTime.UtcNow;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeSpan GetPastTime() => TimeSpan.FromSeconds(Time.time - _startTime);

        public TimeSpan SessionTime => _sessionTime;

        public DateTime? EscapeDateTime
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => StartDateTime + _sessionTime;
        }

        public TimeSpan TimeLeft
        {
            get
            {
                TimeSpan left = _sessionTime - GetPastTime();
                return left < TimeSpan.Zero ? TimeSpan.Zero : left;
            }
        }
    }

    /// <summary>Ends the raid when the raid timer runs out.</summary>
    public class EndByTimerScenario
    {
        private readonly GameTimer _timer;
        private readonly AbstractGame _game;

        public EndByTimerScenario(AbstractGame game, GameTimer timer)
        {
            _game = game;
            _timer = timer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (_timer != null && _game != null && _game.InRaid && _timer.GetPastTime() >= _timer.SessionTime)
                _game.Stop(Singleton<GameWorld>.Instance?.MainPlayer?.ProfileId, ExitStatus.MissingInAction, "timer", 0f);
        }
    }

    public interface IBotGame
    {
        BotsController BotsController { get; }
        GameStatus Status { get; }
    }

    /// <summary>The running game of a raid.</summary>
    public abstract class AbstractGame : MonoBehaviour
    {
        public GameStatus Status { get; protected set; } = GameStatus.Stopped;
        public GameTimer GameTimer { get; protected set; }
        public bool InRaid => Status == GameStatus.Started;

        /// <summary>Ends the raid for the profile with the exit status.</summary>
        public abstract void Stop(string profileId, ExitStatus exitStatus, string exitName, float delay = 0f);
    }

    /// <summary>A raid played on this machine: owns the world, the bots and the raid end.</summary>
    public class LocalGame : AbstractGame, IBotGame
    {
        public GameWorld GameWorld { get; private set; }
        public BotsController BotsController { get; private set; }
        public LocationSettings.Location Location { get; private set; }
        public LocalRaidSettings RaidSettings { get; private set; }
        public EndByTimerScenario EndByTimerScenario { get; private set; }
        public ExitStatus? ExitStatus { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LocalGame Create(GameWorld gameWorld, LocationSettings.Location location, LocalRaidSettings raidSettings, TimeSpan sessionTime)
        {
            LocalGame game = gameWorld.gameObject.AddComponent<LocalGame>();
            game.GameWorld = gameWorld;
            game.Location = location;
            game.RaidSettings = raidSettings;
            game.GameTimer = new GameTimer(sessionTime);
            game.EndByTimerScenario = new EndByTimerScenario(game, game.GameTimer);
            game.BotsController = new BotsController();
            gameWorld.LocationId = location?.Id ?? raidSettings?.location;
            LootData loot = raidSettings?.selectedLocation?.Loot ?? location?.Loot;
            if (loot != null)
                gameWorld.SpawnLoot(loot);
            Singleton<AbstractGame>.Create(game);
            Singleton<IBotGame>.Create(game);
            return game;
        }

        /// <summary>Spawns the main player, starts the bots and marks the game started.</summary>
        public void StartGame(Profile profile, bool botsEnabled)
        {
            Status = GameStatus.Starting;
            GameWorld.CreateMainPlayer(profile);
            Status = GameStatus.Started;
            BotsController.Init(botsEnabled, GameWorld);
            GameWorld.OnGameStarted();
        }

        public void Update()
        {
            EndByTimerScenario?.Update();
        }

        /// <summary>Ends the raid: the bots stop, the world goes away and the singletons are released.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Stop(string profileId, ExitStatus exitStatus, string exitName, float delay = 0f)
        {
            if (Status != GameStatus.Started)
                return;
            Status = GameStatus.Stopping;
            ExitStatus = exitStatus;
            BotsController?.StopGettingInfo();
            Singleton<IBotGame>.Release(this);
            Singleton<AbstractGame>.Release(this);
            GameWorld world = GameWorld;
            if (world != null)
            {
                world.Dispose();
                Destroy(world.gameObject);
            }
            Status = GameStatus.Stopped;
        }
    }

    /// <summary>The scene of a raid: its players, clock, loot and shots.</summary>
    public class GameWorld : MonoBehaviour
    {
        public static GameWorld Instance => Singleton<GameWorld>.Instance;

        public string LocationId;
        public Player MainPlayer;
        public List<Player> AllPlayersEverExisted = new List<Player>();
        public List<IPlayer> RegisteredPlayers = new List<IPlayer>();
        public List<Player> AllAlivePlayersList = new List<Player>();
        public GameDateTime GameDateTime = new GameDateTime(DateTime.Today.AddHours(12), 7f);
        public List<Item> LootItems = new List<Item>();
        public List<Shot> Shots = new List<Shot>();
        public bool Started { get; private set; }

        public void Awake()
        {
            Singleton<GameWorld>.Create(this);
        }

        public Player CreateMainPlayer(Profile profile)
        {
            Player player = Player.Create(profile ?? new Profile(), Vector3.zero, Quaternion.identity, true);
            MainPlayer = player;
            RegisterPlayer(player);
            return player;
        }

        public void RegisterPlayer(Player player)
        {
            if (player == null || RegisteredPlayers.Contains(player))
                return;
            RegisteredPlayers.Add(player);
            AllAlivePlayersList.Add(player);
            if (!AllPlayersEverExisted.Contains(player))
                AllPlayersEverExisted.Add(player);
        }

        public void UnregisterPlayer(Player player)
        {
            RegisteredPlayers.Remove(player);
            AllAlivePlayersList.Remove(player);
        }

        /// <summary>Called once the raid has started and the main player exists.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnGameStarted()
        {
            Started = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnLoot(LootData loot)
        {
            if (loot == null)
                return;
            foreach (Item item in loot)
                SpawnLootItem(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnLootItem(Item item)
        {
            if (item != null)
                LootItems.Add(item);
        }

        /// <summary>Receives the result of every fired shot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShotDelegate(Shot shotResult)
        {
            if (shotResult != null)
                Shots.Add(shotResult);
        }

        public void Dispose()
        {
            foreach (Player player in AllPlayersEverExisted)
                if (player != null)
                    Destroy(player.gameObject);
            RegisteredPlayers.Clear();
            AllAlivePlayersList.Clear();
            MainPlayer = null;
            Singleton<GameWorld>.Release(this);
        }

        public void OnDestroy()
        {
            Singleton<GameWorld>.Release(this);
        }
    }

    /// <summary>Loads and unloads the scenes of a location.</summary>
    public class ModernLoadScenesFromPreset
    {
        public readonly List<string> LoadedScenes = new List<string>();

        /// <summary>Loads the build scene beside the loaded ones; the progress reports 1 when done.</summary>
        public async Task LoadScene(string sceneName, Action<float> progressCallback)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive)
                ?? throw new InvalidOperationException("Scene " + sceneName + " is not in the build.");
            while (!operation.isDone)
                await Task.Yield();
            LoadedScenes.Add(sceneName);
            progressCallback?.Invoke(1f);
        }

        /// <summary>Unloads the scene when it is loaded; the progress reports 1 when done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task UnloadScene(string sceneName, Action<float> progressCallback)
        {
            Scene scene = SceneManager.GetSceneByName(System.IO.Path.GetFileNameWithoutExtension(sceneName ?? string.Empty));
            if (scene.IsValid() && scene.isLoaded)
                SceneManager.UnloadSceneAsync(scene);
            LoadedScenes.Remove(sceneName);
            progressCallback?.Invoke(1f);
            return Task.CompletedTask;
        }
    }

    /// <summary>The game's application: holds the raid settings and starts a local raid.</summary>
    public class TarkovApplication : MonoBehaviour
    {
        private RaidSettings _raidSettings;

        /// <summary>The locations the game knows, by id.</summary>
        public readonly Dictionary<string, LocationSettings.Location> Locations =
            new Dictionary<string, LocationSettings.Location>(StringComparer.OrdinalIgnoreCase);

        public Profile Profile = new Profile();

        public RaidSettings CurrentRaidSettings => _raidSettings;
        public readonly ModernLoadScenesFromPreset SceneLoader = new ModernLoadScenesFromPreset();
        public bool InMainMenu { get; private set; } = true;

        public void Awake()
        {
            Singleton<TarkovApplication>.Create(this);
        }

        public bool TryGetLocationById(string id, ref LocationSettings.Location location)
        {
            if (id == null || !Locations.TryGetValue(id, out LocationSettings.Location found))
                return false;
            location = found;
            return true;
        }

        /// <summary>Starts a local raid on the location: its scenes load, then a new GameWorld with the main player.</summary>
        public async Task InternalStartGame(string locationId, bool timeHasComeScreen, bool isTransition)
        {
            if (Singleton<GameWorld>.Instance != null || Singleton<AbstractGame>.Instance != null)
                throw new InvalidOperationException("A raid is already running.");
            RaidSettings settings = _raidSettings ?? new RaidSettings(ESideType.Pmc, EDateTime.CURR, ERaidMode.Local);
            LocationSettings.Location location = settings.SelectedLocation;
            if (location == null && locationId != null)
                Locations.TryGetValue(locationId, out location);
            location = location ?? new LocationSettings.Location { Id = locationId };
            foreach (string scene in location.Scenes)
                await SceneLoader.LoadScene(scene, null);
            GameObject worldObject = new GameObject("GameWorld");
            GameWorld world = worldObject.AddComponent<GameWorld>();
            Singleton<GameWorld>.Create(world);
            LocalRaidSettings raidSettings = new LocalRaidSettings { location = location.Id ?? locationId, selectedLocation = location };
            LocalGame game = LocalGame.Create(world, location, raidSettings, TimeSpan.FromMinutes(location.EscapeTimeLimit));
            world.LocationId = location.Id ?? locationId;
            bool bots = settings.BotSettings.IsEnabled && settings.BotSettings.BotAmount != EBotAmount.NoBots &&
                settings.WavesSettings?.BotAmount != EBotAmount.NoBots;
            InMainMenu = false;
            if (EFT.CameraControl.CameraManager.Exist)
                EFT.CameraControl.CameraManager.Instance.AddRaidComponents();
            TOD_Sky.CreateForRaid(world);
            game.StartGame(Profile, bots);
        }

        /// <summary>The session's end callback, given the raid's outcome: the game goes back to the main menu.</summary>
        private void OnSessionEnded(string profileId, Profile profile, LocationSettings.Location location, Result<ExitStatus, TimeSpan, object> result)
        {
            _ = ComebackToMainMenu();
        }

        /// <summary>Leaves the raid: a running game stops, the location's scenes unload and the menu is back.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task ComebackToMainMenu()
        {
            AbstractGame game = Singleton<AbstractGame>.Instance;
            if (game != null && game.InRaid)
                game.Stop(Singleton<GameWorld>.Instance?.MainPlayer?.ProfileId, ExitStatus.Left, "menu", 0f);
            foreach (string scene in SceneLoader.LoadedScenes.ToArray())
                await SceneLoader.UnloadScene(scene, null);
            InMainMenu = true;
        }
    }
}

namespace JsonType
{
    /// <summary>The locations of the game, as the game's data describes them.</summary>
    public class LocationSettings
    {
        public Dictionary<string, Location> locations = new Dictionary<string, Location>();

        public class Location
        {
            public string Id;
            public string Name;
            public int EscapeTimeLimit = 40;
            public EFT.LootData Loot = new EFT.LootData();
            /// <summary>The build scenes of the location, loaded for a raid.</summary>
            public List<string> Scenes = new List<string>();
        }
    }
}
