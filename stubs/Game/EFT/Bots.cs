// Stands in for the game's AI: the bots controller of a raid, its spawner (waves, bosses, spawn zones and points),
// the bot creator that makes profiles and activates bots, and the bot owner that drives a bot player.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Comfort.Common;
using EFT.Game.Spawning;
using UnityEngine;

namespace EFT
{
    public enum WildSpawnType { marksman, assault, bossTest, pmcBot, exUsec, pmcUSEC, pmcBEAR, followerTest }
    public enum BotDifficulty { easy, normal, hard, impossible }
    public enum EBotState { NonActive, PreActive, Active, Disposed }
    public enum BotStandByType { active, goToSave, paused }
    public enum BotLogicDecision { holdPosition, goToPoint, attackMoving, shootFromPlace, search }

    [Flags]
    public enum ESpawnCategoryMask { None = 0, Player = 1, Bot = 2, Boss = 4, Coop = 8, All = 15 }

    /// <summary>What a bot remembers about an enemy.</summary>
    public class EnemyInfo
    {
        public IPlayer Person;
        public Vector3 EnemyLastPosition;
    }

    public class BotMemoryClass
    {
        public EnemyInfo GoalEnemy;
    }

    public class BotStandBy
    {
        public BotStandByType StandByType = BotStandByType.active;
    }

    /// <summary>The decision making of a bot.</summary>
    public class StandartBotBrain
    {
        public object BaseBrain;
        public BotLogicDecision? LastDecision;
        public string GetStateName => LastDecision?.ToString() ?? "idle";
    }

    /// <summary>Drives a bot player: its brain, memory and movement.</summary>
    public class BotOwner : MonoBehaviour
    {
        public Player GetPlayer;
        public EBotState BotState = EBotState.PreActive;
        public StandartBotBrain Brain = new StandartBotBrain();
        public BotMemoryClass Memory = new BotMemoryClass();
        public BotStandBy StandBy = new BotStandBy();
        public BotSpawnParams SpawnParams;
        public float MovementPausedUntil;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateManual()
        {
            if (BotState != EBotState.Active || GetPlayer == null)
                return;
            if (Time.time >= MovementPausedUntil && Brain.LastDecision == null)
                Brain.LastDecision = BotLogicDecision.holdPosition;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            UpdateManual();
        }

        public void StopMove()
        {
            if (GetPlayer != null)
                GetPlayer.InputDirection = Vector2.zero;
        }

        public void MovementPause(float seconds)
        {
            MovementPausedUntil = seconds >= float.MaxValue ? float.MaxValue : Time.time + seconds;
        }

        public void MovementResume()
        {
            MovementPausedUntil = 0f;
        }
    }

    public class BotSpawnParams
    {
        public int TriggerType;
    }

    public interface IGetProfileData
    {
        EPlayerSide Side { get; }
        WildSpawnType Role { get; }
        BotDifficulty Difficulty { get; }
    }

    public class GetProfileDataParams : IGetProfileData
    {
        public GetProfileDataParams(EPlayerSide side, WildSpawnType role, BotDifficulty difficulty, float powerLevel, object limits)
        {
            Side = side;
            Role = role;
            Difficulty = difficulty;
            PowerLevel = powerLevel;
        }

        public EPlayerSide Side { get; }
        public WildSpawnType Role { get; }
        public BotDifficulty Difficulty { get; }
        public float PowerLevel { get; }
    }

    /// <summary>Everything needed to make and place one or more bots.</summary>
    public class BotCreationData
    {
        public readonly IGetProfileData ProfileData;
        public readonly List<Profile> Profiles = new List<Profile>();
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<int> CorePointIds = new List<int>();
        public bool SpawnStopped { get; private set; }

        private BotCreationData(IGetProfileData profileData)
        {
            ProfileData = profileData;
        }

        public static BotCreationData CreateWithoutProfile(IGetProfileData profileData) => new BotCreationData(profileData);

        public void AddProfile(Profile profile) => Profiles.Add(profile);

        public void AddPosition(Vector3 position, int corePointId)
        {
            Positions.Add(position);
            CorePointIds.Add(corePointId);
        }

        public void StopSpawn() => SpawnStopped = true;
    }

    /// <summary>A planned group of bots.</summary>
    public class SpawnWave
    {
        public int slots_min = 1;
        public int slots_max = 1;
        public WildSpawnType WildSpawnType = WildSpawnType.assault;
        public BotDifficulty BotDifficulty = BotDifficulty.normal;
        public string SpawnPoints;
    }

    /// <summary>A planned boss with its escort.</summary>
    public class BossLocationSpawn
    {
        public WildSpawnType BossType = WildSpawnType.bossTest;
        public BotDifficulty BossDifficult = BotDifficulty.normal;
        public string BossZone;
        public float BossChance = 100f;
        public bool Activated;
    }

    /// <summary>A zone of the map with its bot spawn points.</summary>
    public class BotZone : MonoBehaviour
    {
        public List<ISpawnPoint> SpawnPoints = new List<ISpawnPoint>();
    }

    /// <summary>A group of bots that fight the same enemies.</summary>
    public class BotsGroup
    {
        public readonly List<BotOwner> Members = new List<BotOwner>();
    }

    /// <summary>Makes bot profiles and turns them into bot players.</summary>
    public interface IBotCreator
    {
        Task<Profile[]> LoadProfilesFromPathAsync(CancellationToken token);
        Task<Profile> GenerateProfile(BotCreationData data, CancellationToken token, bool withDelete);
        Task ActivateBot(BotCreationData data, BotZone zone, bool shallBeGroup, Func<BotOwner, BotZone, BotsGroup> groupAction,
            Action<BotOwner> callback, CancellationToken token);
    }

    /// <summary>The plain bot creator: profiles from the spawn parameters, bot players at the data's position.</summary>
    public class BotCreator : IBotCreator
    {
        private int _count;

        public Task<Profile[]> LoadProfilesFromPathAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            return Task.FromResult(new[]
            {
                MakeProfile(EPlayerSide.Usec, WildSpawnType.pmcUSEC),
                MakeProfile(EPlayerSide.Bear, WildSpawnType.pmcBEAR)
            });
        }

        public Task<Profile> GenerateProfile(BotCreationData data, CancellationToken token, bool withDelete)
        {
            token.ThrowIfCancellationRequested();
            IGetProfileData profileData = data?.ProfileData;
            return Task.FromResult(MakeProfile(profileData?.Side ?? EPlayerSide.Savage, profileData?.Role ?? WildSpawnType.assault));
        }

        public Task ActivateBot(BotCreationData data, BotZone zone, bool shallBeGroup, Func<BotOwner, BotZone, BotsGroup> groupAction,
            Action<BotOwner> callback, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (data == null || data.SpawnStopped || data.Profiles.Count == 0)
            {
                callback?.Invoke(null);
                return Task.CompletedTask;
            }
            Vector3 position = data.Positions.Count > 0 ? data.Positions[0] : zone != null ? zone.transform.position : Vector3.zero;
            Player player = Player.Create(data.Profiles[0], position, Quaternion.identity, false);
            BotOwner owner = player.gameObject.AddComponent<BotOwner>();
            owner.GetPlayer = player;
            owner.BotState = EBotState.Active;
            player.AIData.BotOwner = owner;
            groupAction?.Invoke(owner, zone);
            Singleton<GameWorld>.Instance?.RegisterPlayer(player);
            callback?.Invoke(owner);
            return Task.CompletedTask;
        }

        private Profile MakeProfile(EPlayerSide side, WildSpawnType role)
        {
            Profile profile = new Profile();
            profile.Info.Nickname = role + " " + (++_count);
            profile.Info.Side = side;
            profile.Info.Settings.Role = role;
            return profile;
        }
    }

    /// <summary>Places bots: waves, bosses and single bots in spawn zones.</summary>
    public class BotSpawner
    {
        public IBotCreator _botCreator = new BotCreator();
        public int _inSpawnProcess;
        public bool _gameEnd;
        public readonly List<BotZone> Zones = new List<BotZone>();
        public readonly List<BotsGroup> Groups = new List<BotsGroup>();
        public readonly List<BotOwner> Bots = new List<BotOwner>();
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public CancellationToken GetCancelToken() => _cancel.Token;

        public IEnumerable<BotZone> SpawnZones(bool withSnipe) => Zones.Where(z => z != null);

        public BotsGroup GetGroupAndSetEnemies(BotOwner bot, BotZone zone)
        {
            BotsGroup group = new BotsGroup();
            group.Members.Add(bot);
            Groups.Add(group);
            return group;
        }

        public void ActivateBotCallback(BotOwner bot, BotCreationData data, Action<BotOwner> callback, bool shallBeGroup, Stopwatch stopWatch)
        {
            if (bot != null)
                Bots.Add(bot);
            callback?.Invoke(bot);
        }

        /// <summary>Spawns the wave's bots, one plain bot player each.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task ActivateBotsByWave(SpawnWave wave)
        {
            int count = Math.Max(wave?.slots_min ?? 1, 1);
            return ActivateBots(count, new GetProfileDataParams(EPlayerSide.Savage, wave?.WildSpawnType ?? WildSpawnType.assault,
                wave?.BotDifficulty ?? BotDifficulty.normal, 0f, null));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task ActivateBotsWithoutWave(int count, IGetProfileData profileData)
        {
            return ActivateBots(count, profileData);
        }

        /// <summary>Spawns a boss wave as one bot.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateBotsByWave(BossLocationSpawn wave)
        {
            if (wave == null)
                return;
            wave.Activated = true;
            _ = ActivateBots(1, new GetProfileDataParams(EPlayerSide.Savage, wave.BossType, wave.BossDifficult, 0f, null));
        }

        /// <summary>Spawns the data's bots at the given points of a zone.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnBotsInZoneOnPositions(List<ISpawnPoint> openedPositions, BotZone botZone, BotCreationData data, Action<BotOwner> callback)
        {
            ISpawnPoint point = openedPositions?.FirstOrDefault(p => p != null && !p.SpawnBlocked);
            if (point == null || data == null)
                return;
            data.AddPosition(point.Position, point.CorePointId);
            _ = Spawn(data, botZone, callback);
        }

        private async Task ActivateBots(int count, IGetProfileData profileData)
        {
            for (int i = 0; i < count && !_gameEnd; i++)
            {
                BotCreationData data = BotCreationData.CreateWithoutProfile(profileData);
                BotZone zone = SpawnZones(false).FirstOrDefault();
                ISpawnPoint point = zone?.SpawnPoints.FirstOrDefault(p => p != null && !p.SpawnBlocked);
                data.AddPosition(point?.Position ?? zone?.transform.position ?? Vector3.zero, point?.CorePointId ?? 0);
                await Spawn(data, zone, null);
            }
        }

        private async Task Spawn(BotCreationData data, BotZone zone, Action<BotOwner> callback)
        {
            if (data.Profiles.Count == 0)
                data.AddProfile(await _botCreator.GenerateProfile(data, GetCancelToken(), true));
            Stopwatch watch = Stopwatch.StartNew();
            _inSpawnProcess++;
            try
            {
                await _botCreator.ActivateBot(data, zone, false, GetGroupAndSetEnemies,
                    bot => ActivateBotCallback(bot, data, callback, false, watch), GetCancelToken());
            }
            finally
            {
                _inSpawnProcess--;
            }
        }

        public void Stop()
        {
            _gameEnd = true;
            _cancel.Cancel();
        }
    }

    /// <summary>Spawns a planned boss through the spawner.</summary>
    public class BotBossSpawn
    {
        public BotSpawner _spawner;

        public BotBossSpawn(BotSpawner spawner)
        {
            _spawner = spawner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task Spawn(BossLocationSpawn wave, BotSpawnParams spawnParams, BotCreationData data)
        {
            _spawner.ActivateBotsByWave(wave);
            return Task.CompletedTask;
        }
    }

    /// <summary>The bots of a raid: starts the spawner with the raid and stops it at the end.</summary>
    public class BotsController
    {
        public BotSpawner BotSpawner { get; private set; }
        public BotBossSpawn BossSpawn { get; private set; }
        public bool IsEnable { get; private set; }
        public readonly List<SpawnWave> Waves = new List<SpawnWave>();
        public readonly List<BossLocationSpawn> Bosses = new List<BossLocationSpawn>();

        /// <summary>Starts the bots of the raid: with bots enabled, the planned waves and bosses spawn.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(bool botEnable, GameWorld gameWorld)
        {
            IsEnable = botEnable;
            BotSpawner = new BotSpawner();
            BossSpawn = new BotBossSpawn(BotSpawner);
            if (gameWorld != null)
                BotSpawner.Zones.AddRange(UnityEngine.Object.FindObjectsOfType<BotZone>());
            if (!botEnable)
                return;
            foreach (SpawnWave wave in Waves)
                _ = BotSpawner.ActivateBotsByWave(wave);
            foreach (BossLocationSpawn boss in Bosses)
                _ = BossSpawn.Spawn(boss, new BotSpawnParams(), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopGettingInfo()
        {
            BotSpawner?.Stop();
        }
    }
}

namespace EFT.Game.Spawning
{
    /// <summary>A place on the map where players or bots can appear.</summary>
    public interface ISpawnPoint
    {
        string Id { get; }
        Vector3 Position { get; }
        Quaternion Rotation { get; }
        ESpawnCategoryMask Categories { get; }
        bool SpawnBlocked { get; }
        bool IsSnipeZone { get; }
        int CorePointId { get; }
    }

    public class SpawnPoint : ISpawnPoint
    {
        public string Id { get; set; }
        public Vector3 Position { get; set; }
        public Quaternion Rotation { get; set; } = Quaternion.identity;
        public ESpawnCategoryMask Categories { get; set; } = ESpawnCategoryMask.All;
        public bool SpawnBlocked { get; set; }
        public bool IsSnipeZone { get; set; }
        public int CorePointId { get; set; }
    }
}
