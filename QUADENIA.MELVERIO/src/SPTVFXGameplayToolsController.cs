/*
 * Provides in-raid tools as a Unity component: it slows environment time and scales the raid clock
 * while a local player exists, freezes chosen actors in place, teleports the local player or
 * actors, kills actors, and follows one actor with the detached camera. Update applies the time
 * settings each frame and drops frozen actors that have died. LateUpdate then re-pins frozen
 * actors and moves the camera. The static tool methods and the per-frame methods share static
 * state: the frozen-actor map, the tracked actor and the captured original time values.
 * RestoreTimeScale undoes all of it when no local player exists or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.InventoryLogic;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using QUADENIA.MELVERIO.Patches;

namespace QUADENIA.MELVERIO
{
    public sealed class SPTVFXGameplayToolsController : MonoBehaviour
    {
        /// <summary>
        /// Bosses takes precedence: an actor whose role counts as a boss is excluded from the Usec,
        /// Bear and Scav categories even if its side matches.
        /// </summary>
        public enum ActorCategory { Usec, Bear, Scav, Bosses }

        /// <summary>
        /// A named, immutable world position that the local player can be teleported to on a given
        /// map.
        /// </summary>
        public sealed class Hotspot
        {
            public readonly string Name;
            public readonly Vector3 Position;

            public Hotspot(string name, float x, float y, float z)
            {
                Name = name;
                Position = new Vector3(x, y, z);
            }
        }

        /// <summary>
        /// Snapshot of an actor taken at freeze time, so Restore can put back exactly what Apply
        /// changed. _animatorSpeeds[i] belongs to _animators[i], and _rigidbodyKinematic[i] belongs
        /// to _rigidbodies[i].
        /// </summary>
        private sealed class FrozenActor
        {
            public readonly Player Player;
            private readonly BotOwner _botOwner;
            private readonly bool _botOwnerEnabled;
            private readonly Animator[] _animators;
            private readonly float[] _animatorSpeeds;
            private readonly Rigidbody[] _rigidbodies;
            private readonly bool[] _rigidbodyKinematic;
            private readonly Vector3 _position;
            private readonly Quaternion _rotation;

            public FrozenActor(Player player)
            {
                Player = player;
                _botOwner = player.AIData?.BotOwner;
                _botOwnerEnabled = _botOwner != null && _botOwner.enabled;
                // Passing true includes inactive children, so components that are disabled now are
                // still restored later.
                _animators = player.GetComponentsInChildren<Animator>(true);
                _animatorSpeeds = _animators.Select(animator => animator.speed).ToArray();
                _rigidbodies = player.GetComponentsInChildren<Rigidbody>(true);
                _rigidbodyKinematic = _rigidbodies.Select(body => body.isKinematic).ToArray();
                _position = player.Transform.position;
                _rotation = player.Transform.rotation;
            }

            /// <summary>
            /// Stops input and AI first, then makes bodies kinematic with zero velocity and halts
            /// animation. Enforce then snaps the actor to the saved pose.
            /// </summary>
            public void Apply()
            {
                SuppressFire();
                Player.Move(Vector2.zero);
                if (Player.MovementContext != null) Player.MovementContext.EnableSprint(false);
                if (_botOwner != null)
                {
                    _botOwner.StopMove();
                    // A float.MaxValue pause lasts until MovementResume in Restore.
                    _botOwner.MovementPause(float.MaxValue);
                    _botOwner.enabled = false;
                }

                for (int i = 0; i < _rigidbodies.Length; i++)
                {
                    Rigidbody body = _rigidbodies[i];
                    if (body == null) continue;
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = true;
                }

                foreach (Animator animator in _animators)
                    if (animator != null) animator.speed = 0f;

                Enforce();
            }

            /// <summary>
            /// Called every LateUpdate, so any movement, animation or firing that happened during
            /// the frame is overwritten with the snapshot pose.
            /// </summary>
            public void Enforce()
            {
                // Unity's overloaded null check also treats a destroyed Player as null.
                if (Player == null) return;
                SuppressFire();
                Player.Move(Vector2.zero);
                Player.Transform.SetPositionAndRotation(_position, _rotation);
                foreach (Rigidbody body in _rigidbodies)
                {
                    if (body == null) continue;
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                foreach (Animator animator in _animators)
                    if (animator != null) animator.speed = 0f;
            }

            /// <summary>
            /// Only releases the trigger when the hands hold a firearm; other hand controllers are
            /// left alone.
            /// </summary>
            private void SuppressFire()
            {
                Player.FirearmController firearm = Player?.HandsController as Player.FirearmController;
                if (firearm != null) firearm.SetTriggerPressed(false);
            }

            /// <summary>
            /// The bot owner goes back to its pre-freeze enabled state, and movement resumes only
            /// if it was enabled then. Velocities are zeroed again before the kinematic flag is
            /// restored, so bodies start from rest.
            /// </summary>
            public void Restore()
            {
                if (_botOwner != null)
                {
                    _botOwner.enabled = _botOwnerEnabled;
                    if (_botOwnerEnabled) _botOwner.MovementResume();
                }
                for (int i = 0; i < _rigidbodies.Length; i++)
                {
                    Rigidbody body = _rigidbodies[i];
                    if (body == null) continue;
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.isKinematic = _rigidbodyKinematic[i];
                }
                for (int i = 0; i < _animators.Length; i++)
                    if (_animators[i] != null) _animators[i].speed = _animatorSpeeds[i];
            }
        }

        /// <summary>
        /// Map ids are matched case-insensitively. The day and night Factory entries share the same
        /// coordinates, as do the two sandbox entries. Any map id not listed gets NoHotspots.
        /// </summary>
        private static readonly Dictionary<string, Hotspot[]> HotspotsByMap = new Dictionary<string, Hotspot[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "bigmap", new[] { new Hotspot("Dorms", 183, 2, 45), new Hotspot("Stronghold", -133, 2, -208), new Hotspot("New Gas", -136, 2, 63), new Hotspot("Big Red", 367, 2, -47) } },
            { "factory4_day", new[] { new Hotspot("Office", -27, 2, -4), new Hotspot("Gate 3", 54, 1, -20), new Hotspot("Medical Tents", -48, 1, 42) } },
            { "factory4_night", new[] { new Hotspot("Office", -27, 2, -4), new Hotspot("Gate 3", 54, 1, -20), new Hotspot("Medical Tents", -48, 1, 42) } },
            { "woods", new[] { new Hotspot("Sawmill", -86, 0, 80), new Hotspot("USEC Camp", -365, 1, 15), new Hotspot("Scav Town", 246, 1, -150), new Hotspot("Mountain", 20, 24, -32) } },
            { "shoreline", new[] { new Hotspot("Health Resort", -205, -42, -235), new Hotspot("Pier", 185, -54, 330), new Hotspot("Village", -460, -55, 90), new Hotspot("Weather Station", 155, -36, -185) } },
            { "interchange", new[] { new Hotspot("KIBA", 8, 1, -31), new Hotspot("IDEA", -108, 1, 18), new Hotspot("OLI", 102, 1, 25), new Hotspot("Power Station", 210, 1, -215) } },
            { "rezervbase", new[] { new Hotspot("Helicopter", -5, -4, -5), new Hotspot("Queen", -140, -4, -30), new Hotspot("Train Station", 155, -4, -85), new Hotspot("Bunker", 0, -18, 45) } },
            { "laboratory", new[] { new Hotspot("Main Working Area", 0, -2, 0), new Hotspot("Server Room", -38, -2, 15), new Hotspot("Hangar", 56, -2, 35) } },
            { "lighthouse", new[] { new Hotspot("Water Treatment", -115, 2, 420), new Hotspot("Chalet", 125, 15, -185), new Hotspot("Village", -65, 4, -90), new Hotspot("Lighthouse Island", 215, 4, -510) } },
            { "tarkovstreets", new[] { new Hotspot("LexOs", 95, 2, 50), new Hotspot("Pinewood", -115, 2, 75), new Hotspot("Concordia", 130, 2, -155), new Hotspot("Cinema", -190, 2, -55) } },
            { "sandbox", new[] { new Hotspot("TerraGroup", 65, 2, 35), new Hotspot("Empire", -65, 2, 55), new Hotspot("Nakatani", 15, 2, -105) } },
            { "sandbox_high", new[] { new Hotspot("TerraGroup", 65, 2, 35), new Hotspot("Empire", -65, 2, 55), new Hotspot("Nakatani", 15, 2, -105) } }
        };

        /// <summary>
        /// A shared empty array, so CurrentHotspots never returns null.
        /// </summary>
        private static readonly Hotspot[] NoHotspots = new Hotspot[0];
        /// <summary>
        /// Fixed physics step at timeScale 1. It stays 0.02 until Awake or Update captures the real
        /// value.
        /// </summary>
        private static float _originalFixedDeltaTime = 0.02f;
        /// <summary>
        /// The raid clock's TimeFactorMod as it was when _timeWorld was adopted. It is written back
        /// on a world change and by RestoreTimeScale.
        /// </summary>
        private static float _originalRaidTimeFactorMod = 1f;
        /// <summary>
        /// Set once the baseline step is captured for the current raid. RestoreTimeScale clears it
        /// so the next raid captures again.
        /// </summary>
        private static bool _timeScaleCaptured;
        private static GameWorld _timeWorld;

        private void Awake()
        {
            // Captures the raw step; Update later replaces it with a value normalised by
            // timeScale.
            _originalFixedDeltaTime = Time.fixedDeltaTime;
        }

        /// <summary>
        /// Keyed by ProfileId, so each actor has at most one snapshot.
        /// </summary>
        private static readonly Dictionary<string, FrozenActor> FrozenActors = new Dictionary<string, FrozenActor>();
        private static Player _trackedActor;
        /// <summary>
        /// Reused buffer: the dictionary cannot be modified while it is being enumerated, so dead
        /// ids are collected first and removed afterwards.
        /// </summary>
        private static readonly List<string> DeadFrozenActorIds = new List<string>();

        private void Update()
        {
            GameWorld world = Singleton<GameWorld>.Instance;
            if (world?.MainPlayer != null)
            {
                // On a new world, the old world's factor is put back before the new baseline is
                // read. Otherwise the multiplied value would become the baseline and compound.
                if (_timeWorld != world)
                {
                    if (_timeWorld?.GameDateTime != null) _timeWorld.GameDateTime.TimeFactorMod = _originalRaidTimeFactorMod;
                    _timeWorld = world;
                    _originalRaidTimeFactorMod = world.GameDateTime != null ? world.GameDateTime.TimeFactorMod : 1f;
                }
                if (!_timeScaleCaptured)
                {
                    // Divides by the current scale to recover the base step. For example, 0.01 at
                    // timeScale 0.5 gives 0.02. Mathf.Max avoids dividing by zero.
                    _originalFixedDeltaTime = Time.fixedDeltaTime / Mathf.Max(Time.timeScale, 0.01f);
                    _timeScaleCaptured = true;
                }

                // The step is scaled together with the time scale, which keeps physics updates per
                // real second constant. For example, a setting of 0.5 gives timeScale 0.5 and
                // fixedDeltaTime 0.01.
                float timeScale = Mathf.Clamp(MELVERIOPlugin.EnvironmentTimeScale.Value, 0.1f, 1f);
                Time.timeScale = timeScale;
                Time.fixedDeltaTime = _originalFixedDeltaTime * timeScale;
                // The multiplier, clamped to 0.1–20, is applied to the saved baseline rather than
                // the current value, so setting it every frame never accumulates. For example, a
                // baseline of 7 and a multiplier of 2 give 14.
                if (world.GameDateTime != null) world.GameDateTime.TimeFactorMod = _originalRaidTimeFactorMod * Mathf.Clamp(MELVERIOPlugin.EnvironmentRaidTimeMultiplier.Value, 0.1f, 20f);
            }
            else if (_timeScaleCaptured)
            {
                // Runs once after the local player is gone, because RestoreTimeScale clears
                // _timeScaleCaptured.
                RestoreTimeScale();
            }

            // Dead-actor cleanup runs whether or not a raid is active, and each removed actor is
            // restored first.
            DeadFrozenActorIds.Clear();
            foreach (KeyValuePair<string, FrozenActor> pair in FrozenActors)
            {
                if (!IsActorAlive(pair.Value.Player))
                {
                    pair.Value.Restore();
                    DeadFrozenActorIds.Add(pair.Key);
                }
            }
            foreach (string profileId in DeadFrozenActorIds) FrozenActors.Remove(profileId);
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame, so the frozen pose and camera placement
        /// are the last to be applied.
        /// </summary>
        private void LateUpdate()
        {
            foreach (FrozenActor frozen in FrozenActors.Values)
                frozen.Enforce();

            // A dead or missing tracked actor ends tracking.
            if (!IsActorAlive(_trackedActor))
            {
                _trackedActor = null;
                return;
            }

            // The camera is only driven while freecam is active. Otherwise tracking stays set but
            // the camera is left untouched.
            bool cameraDetached = MELVERIOPlugin.FreecamControllerInstance != null && MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive;
            Camera camera = Camera.main;
            if (!cameraDetached || camera == null) return;

            Transform target = _trackedActor.gameObject.transform;
            Vector3 focus = target.position + Vector3.up * 1.5f;
            Vector3 desiredPosition = target.position - target.forward * 3.2f + Vector3.up * 1.8f;
            // Exponential smoothing uses unscaledDeltaTime, so the follow speed ignores the slowed
            // time scale. At 60 fps the factor is 1 − e^(−8/60) ≈ 0.125 of the remaining distance
            // per frame.
            camera.transform.position = Vector3.Lerp(camera.transform.position, desiredPosition, 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            Vector3 direction = focus - camera.transform.position;
            // Skips rotation when the camera sits on the focus point, because LookRotation cannot
            // use a zero direction.
            if (direction.sqrMagnitude > 0.001f)
            {
                Quaternion desiredRotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                camera.transform.rotation = Quaternion.Slerp(camera.transform.rotation, desiredRotation, 1f - Mathf.Exp(-10f * Time.unscaledDeltaTime));
            }
        }

        /// <summary>
        /// Besides resetting time, this also unfreezes every actor and stops tracking.
        /// </summary>
        private static void RestoreTimeScale()
        {
            Time.timeScale = 1f;
            Time.fixedDeltaTime = _originalFixedDeltaTime;
            if (_timeWorld?.GameDateTime != null) _timeWorld.GameDateTime.TimeFactorMod = _originalRaidTimeFactorMod;
            _timeWorld = null;
            _timeScaleCaptured = false;
            foreach (FrozenActor frozen in FrozenActors.Values)
                frozen.Restore();
            FrozenActors.Clear();
            _trackedActor = null;
        }

        private void OnDisable()
        {
            RestoreTimeScale();
        }

        /// <summary>
        /// Returns null when there is no world or local player, which CurrentHotspots turns into
        /// NoHotspots.
        /// </summary>
        public static string CurrentMapId
        {
            get
            {
                GameWorld world = Singleton<GameWorld>.Instance;
                return world != null && world.MainPlayer != null ? world.LocationId : null;
            }
        }

        public static IReadOnlyList<Hotspot> CurrentHotspots
        {
            get
            {
                string map = CurrentMapId;
                return map != null && HotspotsByMap.TryGetValue(map, out Hotspot[] hotspots) ? hotspots : NoHotspots;
            }
        }

        /// <summary>
        /// Excludes the local player and any actor without an ActiveHealthController, then sorts by
        /// nickname, falling back to ProfileId. Returns an empty list when there is no world.
        /// </summary>
        public static List<Player> GetActors(ActorCategory? category = null)
        {
            GameWorld world = Singleton<GameWorld>.Instance;
            return world?.AllPlayersEverExisted?
                .Where(player => player != null &&
                                 player != world.MainPlayer &&
                                 player.ActiveHealthController != null)
                .Where(player => !category.HasValue || IsCategory(player, category.Value))
                .OrderBy(player => player.Profile?.Nickname ?? player.ProfileId)
                .ToList() ?? new List<Player>();
        }

        /// <summary>
        /// Null-safe: a null player or a missing health controller counts as not alive.
        /// </summary>
        public static bool IsActorAlive(Player player)
        {
            return player?.HealthController != null && player.HealthController.IsAlive;
        }

        private static bool IsCategory(Player player, ActorCategory category)
        {
            bool boss = IsBoss(player);
            switch (category)
            {
                case ActorCategory.Usec:
                    return !boss && player.Side == EPlayerSide.Usec;
                case ActorCategory.Bear:
                    return !boss && player.Side == EPlayerSide.Bear;
                case ActorCategory.Scav:
                    return !boss && player.Side == EPlayerSide.Savage;
                case ActorCategory.Bosses:
                    return boss;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches substrings of the role's enum name, ignoring case. Missing profile data yields
        /// an empty string, which counts as not a boss.
        /// </summary>
        private static bool IsBoss(Player player)
        {
            string role = player?.Profile?.Info?.Settings?.Role.ToString() ?? string.Empty;
            return role.IndexOf("boss", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   role.IndexOf("follower", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   role.IndexOf("sectant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   role.IndexOf("arenaFighter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   role.IndexOf("crazyAssault", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string GetActorName(Player player)
        {
            return player?.Profile?.Nickname ?? "unknown actor";
        }

        /// <summary>
        /// Returns the held item's short name, or "empty hands" when nothing is held.
        /// </summary>
        public static string GetEquippedWeapon(Player player)
        {
            Item item = player?.HandsController?.Item;
            return item != null ? item.ShortName : "empty hands";
        }

        /// <summary>
        /// Returns false when there is no local player. After moving, it sets
        /// FallDamagePatch.HasTeleported.
        /// </summary>
        public static bool TeleportLocalPlayer(Vector3 destination)
        {
            Player player = Singleton<GameWorld>.Instance?.MainPlayer;
            if (player == null) return false;
            player.Transform.position = destination;
            FallDamagePatch.HasTeleported = true;
            return true;
        }

        public static bool TeleportToActor(Player actor)
        {
            // Places the local player 1.5 m to the actor's right, and only if the actor is alive.
            return IsActorAlive(actor) && TeleportLocalPlayer(actor.Transform.position + actor.Transform.right * 1.5f);
        }

        public static bool TeleportActorToLocalPlayer(Player actor)
        {
            Player local = Singleton<GameWorld>.Instance?.MainPlayer;
            if (!IsActorAlive(actor) || local == null) return false;
            // Places the actor 2 m in front of the local player.
            actor.Transform.position = local.Transform.position + local.Transform.forward * 2f;
            return true;
        }

        /// <summary>
        /// Aliveness is checked on ActiveHealthController here rather than through IsActorAlive. A
        /// frozen actor is restored and removed before the kill, and Remove does nothing for an
        /// actor that was never frozen.
        /// </summary>
        public static bool KillActor(Player actor)
        {
            var health = actor?.ActiveHealthController;
            if (health == null || !health.IsAlive) return false;
            if (FrozenActors.TryGetValue(actor.ProfileId, out FrozenActor frozen)) frozen.Restore();
            FrozenActors.Remove(actor.ProfileId);
            health.Kill(EDamageType.Undefined);
            return true;
        }

        /// <summary>
        /// Returns the new state: true when now frozen, false when unfrozen or the actor is not
        /// alive.
        /// </summary>
        public static bool ToggleFreeze(Player actor)
        {
            if (!IsActorAlive(actor)) return false;
            if (FrozenActors.TryGetValue(actor.ProfileId, out FrozenActor frozen))
            {
                frozen.Restore();
                FrozenActors.Remove(actor.ProfileId);
                return false;
            }
            // The constructor snapshots the original values before Apply changes them; reversing
            // this order would restore the frozen values.
            var newFrozen = new FrozenActor(actor);
            newFrozen.Apply();
            FrozenActors[actor.ProfileId] = newFrozen;
            return true;
        }

        public static bool IsFrozen(Player actor)
        {
            return actor != null && FrozenActors.ContainsKey(actor.ProfileId);
        }

        /// <summary>
        /// Returns false only for a bot whose player is frozen. A null owner, a null player or an
        /// empty ProfileId are all allowed.
        /// </summary>
        internal static bool IsBotUpdateAllowed(BotOwner owner)
        {
            Player actor = owner?.GetPlayer;
            return actor == null || string.IsNullOrEmpty(actor.ProfileId) || !FrozenActors.ContainsKey(actor.ProfileId);
        }

        /// <summary>
        /// Selecting the tracked actor again stops tracking, and selecting another actor replaces
        /// it. When tracking starts, the keyframe controller is stopped and the camera jumps to the
        /// same offset LateUpdate uses. Returns whether this actor is now tracked.
        /// </summary>
        public static bool ToggleTrack(Player actor)
        {
            if (!IsActorAlive(actor)) return false;
            _trackedActor = _trackedActor == actor ? null : actor;
            if (_trackedActor != null && Camera.main != null)
            {
                SPTVFXKeyframeController.Stop();
                Transform target = _trackedActor.gameObject.transform;
                Camera.main.transform.position = target.position - target.forward * 3.2f + Vector3.up * 1.8f;
                Camera.main.transform.LookAt(target.position + Vector3.up * 1.5f);
            }
            return _trackedActor == actor;
        }
        /// <summary>
        /// Becomes false as soon as the tracked actor dies, before LateUpdate clears the reference.
        /// </summary>
        public static bool IsTracking => IsActorAlive(_trackedActor);

        public static void StopTracking()
        {
            _trackedActor = null;
        }

        public static bool IsTracked(Player actor)
        {
            return actor != null && _trackedActor == actor;
        }
    }
}
