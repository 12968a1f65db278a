/*
 * Turns off the game's automatic bot population for a raid and lets the player add single bots by
 * hand, and defines a serializable light preset that can be parsed, bounded and blended.
 * EnablePatches installs Harmony prefixes once. BotsController.Init then starts a raid session
 * through BeginRaid, and StopGettingInfo ends it through EndRaid. While the session is enabled,
 * the wave and boss prefixes skip spawns from the tracked controller's spawner. SpawnOne runs one
 * request at a time. It is gated by ManualBotSession, whose generation counter lets a raid change
 * invalidate any request still awaiting.
 */
using BepInEx.Bootstrap;
using EFT;
using EFT.UI;
using EFT.Interactive;
using EFT.Visual;
using HarmonyLib;
using SPT.Reflection.Patching;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Comfort.Common;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    public sealed class DemoLightState
    {
        public int Version = 1;
        public string Type = "Point";
        public float Intensity = 2f, Range = 20f, Angle = 55f, R = 1f, G = 0.94f, B = 0.82f, SpillIntensity = 3f, SpillRange = 4f;
        public DemoLightOptics Optics = new DemoLightOptics();

        /// <summary>
        /// MemberwiseClone copies every value field and the Type string reference. Optics is then
        /// replaced with Optics.Copy(), or with a new default when Optics is null.
        /// </summary>
        public DemoLightState Copy()
        {
            DemoLightState copy = (DemoLightState)MemberwiseClone();
            copy.Optics = Optics?.Copy() ?? new DemoLightOptics();
            return copy;
        }

        internal void Sanitize()
        {
            // Unknown type names fall back to "Point" instead of failing the whole preset.
            if (Type != "Point" && Type != "Spot" && Type != "PointSpot" && Type != "Directional") Type = "Point";
            Intensity = DemoLightOptics.Clamp(Intensity, 0f, 100000f, 2f); Range = DemoLightOptics.Clamp(Range, 0.1f, 5000f, 20f);
            Angle = DemoLightOptics.Clamp(Angle, 1f, 179f, 55f); SpillIntensity = DemoLightOptics.Clamp(SpillIntensity, 0f, 100000f, 3f);
            SpillRange = DemoLightOptics.Clamp(SpillRange, 0.1f, 5000f, 4f); R = DemoLightOptics.Clamp(R, 0f, 1f, 1f);
            G = DemoLightOptics.Clamp(G, 0f, 1f, 1f); B = DemoLightOptics.Clamp(B, 0f, 1f, 1f);
            Optics = Optics ?? new DemoLightOptics();
            Optics.Sanitize();
        }

        /// <summary>
        /// Returns null instead of throwing on empty input, input over 16384 characters, a null
        /// result, a Version other than 1, or malformed JSON. Exceptions other than JsonException
        /// still propagate.
        /// </summary>
        internal static DemoLightState Parse(string payload)
        {
            if (string.IsNullOrEmpty(payload) || payload.Length > 16384) return null;
            try
            {
                DemoLightState state = JsonConvert.DeserializeObject<DemoLightState>(payload);
                if (state == null || state.Version != 1) return null;
                // Sanitize also rebuilds a null Optics, so callers of Parse can use state.Optics
                // directly.
                state.Sanitize();
                return state;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Writes into an existing result, and result.Optics must be non-null. Discrete choices
        /// (Type, Shape, Emitter, Shadows, SpillShadows) take b's value when next is true and a's
        /// value otherwise. Numeric fields are interpolated. For example, t = 0.25 with a.Intensity
        /// = 2 and b.Intensity = 10 gives 2 + 8 × 0.25 = 4.
        /// </summary>
        internal static void Blend(DemoLightState result, DemoLightState a, DemoLightState b, float t, bool next)
        {
            // An out-of-range t is bounded to 0..1, so the blend never overshoots either endpoint.
            t = DemoLightOptics.Clamp(t, 0f, 1f, 0f);
            result.Type = next ? b.Type : a.Type;
            result.Intensity = Lerp(a.Intensity, b.Intensity, t);
            result.Range = Lerp(a.Range, b.Range, t); result.Angle = Lerp(a.Angle, b.Angle, t);
            result.R = Lerp(a.R, b.R, t); result.G = Lerp(a.G, b.G, t); result.B = Lerp(a.B, b.B, t);
            result.SpillIntensity = Lerp(a.SpillIntensity, b.SpillIntensity, t);
            result.SpillRange = Lerp(a.SpillRange, b.SpillRange, t);
            DemoLightOptics o = result.Optics, oa = a.Optics, ob = b.Optics;
            o.Shape = next ? ob.Shape : oa.Shape; o.Emitter = next ? ob.Emitter : oa.Emitter;
            o.Shadows = next ? ob.Shadows : oa.Shadows; o.SpillShadows = next ? ob.SpillShadows : oa.SpillShadows;
            o.Width = Lerp(oa.Width, ob.Width, t); o.Height = Lerp(oa.Height, ob.Height, t);
            o.Softness = Lerp(oa.Softness, ob.Softness, t); o.Cutoff = Lerp(oa.Cutoff, ob.Cutoff, t);
            o.EmitterWidth = Lerp(oa.EmitterWidth, ob.EmitterWidth, t); o.EmitterHeight = Lerp(oa.EmitterHeight, ob.EmitterHeight, t);
            o.Emission = Lerp(oa.Emission, ob.Emission, t); o.EmitterOffset = Lerp(oa.EmitterOffset, ob.EmitterOffset, t);
            o.ShadowStrength = Lerp(oa.ShadowStrength, ob.ShadowStrength, t); o.ShadowBias = Lerp(oa.ShadowBias, ob.ShadowBias, t);
            o.NormalBias = Lerp(oa.NormalBias, ob.NormalBias, t); o.NearPlane = Lerp(oa.NearPlane, ob.NearPlane, t);
        }
    }

    /// <summary>
    /// Single-request gate for manual spawns. Each Reset starts a new generation and clears Busy.
    /// TryBegin hands out the current generation and sets Busy, and refuses when the session is
    /// disabled or a request is already running.
    /// </summary>
    internal sealed class ManualBotSession
    {
        internal int Generation { get; private set; }
        internal bool Enabled { get; private set; }
        internal bool Busy { get; private set; }
        internal void Reset(bool enabled) { Generation++; Enabled = enabled; Busy = false; }
        internal bool TryBegin(out int generation)
        { generation = Generation; if (!Enabled || Busy) return false; Busy = true; return true; }
        internal bool IsCurrent(int generation) => generation == Generation;
        /// <summary>
        /// Busy is cleared only for the current generation. Example: a request begins in generation
        /// 3, the raid resets to 4, and a new request sets Busy again. The late Complete(3) then
        /// leaves that new request's Busy flag untouched.
        /// </summary>
        internal void Complete(int generation) { if (IsCurrent(generation)) Busy = false; }
    }

    internal static class SPTVFXManualBots
    {
        private static readonly ManualBotSession Session = new ManualBotSession();
        private static BotsController _controller;
        private static CancellationTokenSource _request;
        private static string _message = "Start a new raid to use manual bots.";
        private static int _nextPmcName;
        internal static readonly string[] PmcNames = {
            "isopod", "benefvctor", "satari", "celine", "vesper", "morrow", "rook", "sable", "halcyon",
            "kestrel", "nocturne", "bracken", "wraith", "sundog", "lowlight", "tarnish", "cinder", "driftwood"
        };

        internal static bool PatchesReady { get; private set; }
        internal static bool EnabledForRaid => Session.Enabled;

        /// <summary>
        /// Any failed target unpatches everything this Harmony id applied and rethrows.
        /// PatchesReady stays false in that case, which disables every manual-bot feature.
        /// </summary>
        internal static void EnablePatches()
        {
            Harmony harmony = new Harmony("com.quadenia.melverio.manual-bots");
            try
            {
                Patch(harmony, typeof(BotsController), nameof(BotsController.Init), nameof(BeforeInit), Type.EmptyTypes);
                Patch(harmony, typeof(BotsController), nameof(BotsController.StopGettingInfo), nameof(BeforeStop), Type.EmptyTypes);
                Patch(harmony, typeof(BotSpawner), nameof(BotSpawner.ActivateBotsByWave), nameof(BlockAutomaticTask), new[] { typeof(SpawnWave) });
                Patch(harmony, typeof(BotSpawner), "ActivateBotsWithoutWave", nameof(BlockAutomaticTask), new[] { typeof(int), typeof(IGetProfileData) });
                Patch(harmony, typeof(BotSpawner), nameof(BotSpawner.ActivateBotsByWave), nameof(BlockAutomaticBossWave), new[] { typeof(BossLocationSpawn) });
                Patch(harmony, typeof(BotBossSpawn), nameof(BotBossSpawn.Spawn), nameof(BlockAutomaticBoss), new[] { typeof(BossLocationSpawn), typeof(BotSpawnParams), typeof(BotCreationData) });
                Patch(harmony, typeof(BotSpawner), nameof(BotSpawner.SpawnBotsInZoneOnPositions), nameof(BlockAutomaticBossWave), new[] { typeof(List<EFT.Game.Spawning.ISpawnPoint>), typeof(BotZone), typeof(BotCreationData), typeof(Action<BotOwner>) });
                PatchesReady = true;
            }
            catch
            {
                harmony.UnpatchSelf();
                PatchesReady = false;
                throw;
            }
        }

        private static void Patch(Harmony harmony, Type type, string name, string prefix, params Type[] parameters)
        {
            // With no parameter types, null is passed so the method is matched by name alone. A
            // missing target throws instead of being silently skipped.
            MethodInfo target = AccessTools.Method(type, name, parameters.Length == 0 ? null : parameters);
            if (target == null) throw new MissingMethodException(type.FullName, name);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(SPTVFXManualBots), prefix));
        }

        /// <summary>
        /// The prefix returns void, so the original Init always runs. When manual mode is on,
        /// botEnable is forced true so Init runs with bots enabled even though automatic spawns are
        /// then blocked.
        /// </summary>
        private static void BeforeInit(BotsController __instance, ref bool botEnable)
        {
            BeginRaid(__instance, PatchesReady && MELVERIOPlugin.ManualBots.Value && !SPTVFXDemoController.IsDedicatedReplaySession);
            if (Session.Enabled) botEnable = true;
            MELVERIOPlugin.Logger.LogInfo("Manual bots | raid initialized | manual=" + Session.Enabled);
        }

        /// <summary>
        /// Cancelling the pending request and then resetting the session bumps the generation. Any
        /// SpawnOne still awaiting then fails its IsCurrent check and stops writing status
        /// messages.
        /// </summary>
        internal static void BeginRaid(BotsController controller, bool enabled)
        {
            _request?.Cancel();
            _controller = controller;
            Session.Reset(enabled);
            _message = enabled ? "Automatic population is off. Add one bot when ready." : "Automatic population is on for this raid.";
        }

        private static void BeforeStop(BotsController __instance) => EndRaid(__instance);
        /// <summary>
        /// A stop from a controller other than the tracked one is ignored, so a stale controller
        /// cannot end the current raid's session.
        /// </summary>
        internal static void EndRaid(BotsController controller)
        { if (!ReferenceEquals(controller, _controller)) return; BeginRaid(null, false); }

        /// <summary>
        /// Blocks only the spawner of the controller captured at raid start, and only while manual
        /// mode is on.
        /// </summary>
        internal static bool Blocks(BotSpawner spawner)
        { return Session.Enabled && spawner != null && _controller?.BotSpawner == spawner; }

        /// <summary>
        /// Returning false skips the original method. A completed Task is supplied as its result so
        /// anything awaiting it finishes at once.
        /// </summary>
        private static bool BlockAutomaticTask(BotSpawner __instance, ref Task __result)
        { if (!Blocks(__instance)) return true; __result = Task.CompletedTask; return false; }
        /// <summary>
        /// Used for two targets that get no replacement result; true runs the original.
        /// </summary>
        private static bool BlockAutomaticBossWave(BotSpawner __instance) => !Blocks(__instance);
        private static bool BlockAutomaticBoss(BotBossSpawn __instance, ref Task __result)
        { if (!Blocks(__instance._spawner)) return true; __result = Task.CompletedTask; return false; }

        /// <summary>
        /// Requires the bot game to use the tracked controller, to have started, and to have a main
        /// player. No replay world or dedicated replay session may be active, and the spawner must
        /// exist and not be at game end.
        /// </summary>
        private static bool RaidReady => Singleton<IBotGame>.Instantiated
            && ReferenceEquals(Singleton<IBotGame>.Instance.BotsController, _controller)
            && Singleton<IBotGame>.Instance.Status == GameStatus.Started
            && Singleton<GameWorld>.Instance?.MainPlayer != null
            && !SPTVFXDemoController.IsReplayWorldActive
            && !SPTVFXDemoController.IsDedicatedReplaySession
            && _controller?.BotSpawner != null
            && !_controller.BotSpawner._gameEnd;

        internal static bool CanSpawn => PatchesReady && Session.Enabled && !Session.Busy && RaidReady;
        internal static string Status
        {
            get
            {
                if (!PatchesReady) return "Manual bot controls unavailable: check the plugin log.";
                if (!RaidReady) return "Start a new raid. The manual-bots switch applies at raid start.";
                int count = 0;
                var known = Singleton<GameWorld>.Instance.AllPlayersEverExisted;
                // Counts living AI among every player the world has recorded; null entries or
                // missing data count as not alive or not AI.
                if (known != null) foreach (Player p in known) if (p != null && (p.AIData?.IsAI ?? false) && (p.HealthController?.IsAlive ?? false)) count++;
                return "Alive AI: " + count + " | " + (Session.Enabled ? "Manual population" : "Automatic population") + " | " + _message;
            }
        }

        /// <summary>
        /// Only three roles can be spawned manually. Scavs (assault) are on the Savage side and the
        /// two PMC roles map to their own sides; anything else is rejected.
        /// </summary>
        internal static bool TryRole(WildSpawnType role, out EPlayerSide side)
        {
            side = EPlayerSide.Savage;
            if (role == WildSpawnType.assault) return true;
            if (role == WildSpawnType.pmcUSEC) { side = EPlayerSide.Usec; return true; }
            if (role == WildSpawnType.pmcBEAR) { side = EPlayerSide.Bear; return true; }
            return false;
        }

        /// <summary>
        /// Distances are compared squared. 100 is 10 m and 250000 is 500 m, so a point must be 10
        /// to 500 m from the camera and at least 10 m from the player. Example: a point 30 m away
        /// gives 900, which is inside the range.
        /// </summary>
        internal static bool SuitablePoint(EFT.Game.Spawning.ISpawnPoint point, Vector3 origin, Vector3 playerPosition)
        {
            if (point == null || point.SpawnBlocked || point.IsSnipeZone || (point.Categories & ESpawnCategoryMask.Bot) == 0) return false;
            float camera = (point.Position - origin).sqrMagnitude, player = (point.Position - playerPosition).sqrMagnitude;
            return !float.IsNaN(camera) && !float.IsInfinity(camera) && camera >= 100f && camera <= 250000f && player >= 100f;
        }

        /// <summary>
        /// Takes the first loaded profile with the requested role. For BEAR only, if none matches,
        /// it reloads with SetPathToTask(null) and then restores pmcBot in finally, even if the
        /// reload throws or is cancelled.
        /// </summary>
        private static async Task<EFT.Profile> GeneratePmcProfile(IBotCreator creator, WildSpawnType role, EPlayerSide side, CancellationToken token)
        {
            Profile[] first = await creator.LoadProfilesFromPathAsync(token);
            Profile profile = first?.FirstOrDefault(p => p?.Info?.Settings?.Role == role);
            if (profile != null) return profile;
            bool resource = role == WildSpawnType.pmcBEAR;
            if (resource) ModulePatch.SetPathToTask(null);
            Profile[] second;
            try { second = await creator.LoadProfilesFromPathAsync(token); }
            finally { if (resource) ModulePatch.SetPathToTask(WildSpawnType.pmcBot); }
            return second?.FirstOrDefault(p => p?.Info?.Settings?.Role == role);
        }

        internal static async Task SpawnOne(WildSpawnType role)
        {
            bool counted = false, registered = false;
            BotSpawner spawner = null;
            BotCreationData data = null;
            // Session.TryBegin comes last, so Busy is set only after every other check has passed.
            if (!CanSpawn || !TryRole(role, out EPlayerSide side) || !Session.TryBegin(out int generation)) return;
            spawner = _controller.BotSpawner;
            GameWorld world = Singleton<GameWorld>.Instance;
            Player player = world.MainPlayer;
            Camera camera = Camera.main;
            Vector3 origin = camera != null ? camera.transform.position : player.Position;
            // Linked to the spawner's own token and limited to 60 seconds. It is stored in
            // _request so BeginRaid can cancel it when the raid changes.
            CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(spawner.GetCancelToken());
            cancel.CancelAfter(TimeSpan.FromSeconds(60));
            _request = cancel;
            try
            {
                BotZone bestZone = null; EFT.Game.Spawning.ISpawnPoint best = null; float bestDistance = float.PositiveInfinity;
                // Picks the suitable spawn point nearest the camera across all zones, with squared
                // distance as the ranking key.
                foreach (BotZone zone in spawner.SpawnZones(false))
                {
                    if (zone == null || zone.SpawnPoints == null) continue;
                    foreach (EFT.Game.Spawning.ISpawnPoint point in zone.SpawnPoints)
                    {
                        if (!SuitablePoint(point, origin, player.Position)) continue;
                        float d = (point.Position - origin).sqrMagnitude;
                        if (d < bestDistance) { bestDistance = d; bestZone = zone; best = point; }
                    }
                }
                if (best == null) throw new InvalidOperationException("No available map spawn point 10-500 m from the camera. Move to another area.");
                _message = "Preparing one " + role + " near " + bestZone.name + "...";
                data = BotCreationData.CreateWithoutProfile(new GetProfileDataParams(side, role, BotDifficulty.normal, 0f, null));
                Profile profile = side == EPlayerSide.Savage
                    ? await spawner._botCreator.GenerateProfile(data, cancel.Token, true)
                    : await GeneratePmcProfile(spawner._botCreator, role, side, cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                // The awaited profile load may outlast the raid, so the generation, raid state and
                // world instance are checked again before using the result.
                if (!Session.IsCurrent(generation) || !RaidReady || !ReferenceEquals(Singleton<GameWorld>.Instance, world)) throw new OperationCanceledException();
                if (profile == null) throw new InvalidOperationException("SPT returned no bot profile. Try again.");
                data.AddProfile(profile);
                data.AddPosition(best.Position, best.CorePointId);
                // -1 cancels the 60-second timer, so activation itself is limited only by the
                // spawner's token and BeginRaid.
                cancel.CancelAfter(-1);
                Stopwatch watch = Stopwatch.StartNew();
                // counted records the increment. The activation callback clears it, so finally
                // decrements _inSpawnProcess only when the callback never ran.
                spawner._inSpawnProcess++; counted = true;
                await spawner._botCreator.ActivateBot(data, bestZone, false, spawner.GetGroupAndSetEnemies, bot =>
                {
                    spawner.ActivateBotCallback(bot, data, null, false, watch);
                    // A bot counts as registered only if it exists and its creation data was not
                    // stopped.
                    counted = false; registered = bot != null && !data.SpawnStopped;
                }, cancel.Token);
                if (!registered) throw new InvalidOperationException("Bot activation did not finish. No further request was queued.");
                // bestDistance is squared, so it is square-rooted for metres; for example, 900 is
                // shown as 30 m.
                if (Session.IsCurrent(generation)) _message = "Spawned 1 " + role + " at " + bestZone.name + " (" + Mathf.Sqrt(bestDistance).ToString("0") + " m).";
                MELVERIOPlugin.Logger.LogInfo("Manual bots | spawned 1 | role=" + role + " | profile=" + profile.Id + " | position=" + best.Position);
            }
            catch (OperationCanceledException) { if (Session.IsCurrent(generation)) _message = "Spawn cancelled or timed out. Wait for the current request to finish before retrying."; }
            catch (Exception ex) { if (Session.IsCurrent(generation)) _message = "Spawn failed: " + ex.Message; MELVERIOPlugin.Logger.LogError("Manual bot spawn failed: " + ex); }
            finally
            {
                if (counted) spawner._inSpawnProcess--;
                // Creation data that never produced a registered bot is stopped so it is not left
                // pending.
                if (data != null && !registered) data.StopSpawn();
                // The field is cleared only if it still holds this request's source, since a newer
                // raid or request may have replaced it.
                if (ReferenceEquals(_request, cancel)) _request = null;
                cancel.Dispose();
                Session.Complete(generation);
            }
        }
    }
}
