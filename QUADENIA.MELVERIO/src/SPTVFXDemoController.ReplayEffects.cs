/*
 * Replays recorded effect events and manages the audio voices, particle systems, audio listener
 * and leftover players of a replay session. PlayRecordedEffect sends grenade events first to a
 * matching small physics prop and then to the EFT grenade emitter. It sends impacts to an EFT
 * material or named effect, using the collider found by FindReplayImpactCollider (hit actor body,
 * then raycast, then overlap, then a cached proxy), and on any exception drops to a synthetic
 * burst or screen blood. Every particle system registered through RegisterReplayParticles gets a
 * simulation speed derived from the timeline speed, and the pause, resume and clock passes walk
 * that same list, pruning destroyed entries. Audio voices are released by comparing a per-voice
 * DSP busy-until time with AudioSettings.dspTime, while EnsureReplayAudioListener and
 * RestoreReplayAudioListener swap in a dedicated listener and later put back the saved listener
 * states and follow targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Comfort.Common;
using EFT;
using EFT.Ballistics;
using Systems.Effects;
using UnityEngine.Audio;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Runs in two passes. The first pass expires weapon loops, and the keys are gathered into
        /// _expiredWeaponLoopKeys before StopWeaponLoop runs, so _activeWeaponLoopVoices is not
        /// changed during its own enumeration if that call removes entries. The second pass
        /// releases every active voice whose busy-until DSP time has passed by clearing its clip
        /// and mixer group and deactivating its GameObject.
        /// </summary>
        private void RefreshReplayAudioVoices()
        {
            double dspTime = AudioSettings.dspTime;
            _expiredWeaponLoopKeys.Clear();
            foreach (string activeLoopKey in _activeWeaponLoopVoices.Keys)
            {
                double refreshedAt;
                float playhead;
                // The playhead rule applies only while playing and only when an activity time
                // exists. For example, a loop last active at playhead 10.0 expires once the
                // playhead reaches 10.4, because 0.4 > 0.35. While paused, a loop can expire only
                // through the refresh rule.
                bool playbackExpired = _playing && _activeWeaponLoopActivityTimes.TryGetValue(activeLoopKey, out playhead) && _playhead - playhead > 0.35f;
                // A loop with no recorded refresh time expires at once. Otherwise it expires once
                // more than 5 seconds of DSP time have passed since its last refresh, even while
                // playback is paused.
                if (playbackExpired || !_activeWeaponLoopRefreshTimes.TryGetValue(activeLoopKey, out refreshedAt) || dspTime - refreshedAt > 5.0)
                {
                    _expiredWeaponLoopKeys.Add(activeLoopKey);
                }
            }

            foreach (string expiredKey in _expiredWeaponLoopKeys)
            {
                this.StopWeaponLoop(expiredKey);
            }

            // Null or already inactive voices are skipped. A voice with no busy-until entry counts
            // as free and is released immediately.
            foreach (AudioSource voice in _replayAudioVoices)
            {
                if (voice == null || !voice.gameObject.activeSelf)
                {
                    continue;
                }

                double busyUntil;
                // Reads AudioSettings.dspTime again rather than reusing the value captured at the
                // top, so StopWeaponLoop time is included in the comparison.
                if (_replayAudioVoiceBusyUntil.TryGetValue(voice, out busyUntil) && busyUntil > AudioSettings.dspTime)
                {
                    continue;
                }

                voice.clip = null;
                voice.outputAudioMixerGroup = null;
                voice.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// This is the hard teardown. It stops each voice, destroys its GameObject and empties the
        /// pool along with every busy-until, loop and DSP tracking map, so the next use starts from
        /// no voices at all.
        /// </summary>
        private void ClearReplayAudioVoices()
        {
            // Route audio is cleared before the voices are destroyed.
            this.ClearRouteAudio();
            foreach (AudioSource voice in _replayAudioVoices)
            {
                if (voice == null)
                {
                    continue;
                }

                voice.Stop();
                UnityEngine.Object.Destroy(voice.gameObject);
            }
            _replayAudioVoices.Clear();
            _replayAudioVoiceBusyUntil.Clear();
            _activeWeaponLoopVoices.Clear();
            _activeWeaponLoopRefreshTimes.Clear();
            _activeWeaponLoopActivityTimes.Clear();
            _lastReplayWeaponAudioDspTimes.Clear();
        }

        private void ResetReplayAudioVoices()
        {
            // This is intentionally softer than ClearReplayAudioVoices so play/pause
            // does not allocate or destroy audio sources on every timeline transition.
            this.StopRouteAudio();
            foreach (AudioSource voice in _replayAudioVoices)
            {
                if (voice == null)
                {
                    continue;
                }
                voice.Stop();
                voice.clip = null;
                voice.outputAudioMixerGroup = null;
                voice.gameObject.SetActive(false);
            }
            // With the busy-until and loop maps emptied, the next RefreshReplayAudioVoices pass
            // treats every pooled voice as free.
            _replayAudioVoiceBusyUntil.Clear();
            _activeWeaponLoopVoices.Clear();
            _activeWeaponLoopRefreshTimes.Clear();
            _activeWeaponLoopActivityTimes.Clear();
            _lastReplayWeaponAudioTimes.Clear();
            _lastReplayWeaponAudioDspTimes.Clear();
        }

        /// <summary>
        /// Returns false for an empty id or when no project is loaded. When the project names no
        /// primary actor, the first actor's Id is used, so a null first entry yields a null id that
        /// can never match a non-empty actorId.
        /// </summary>
        private bool IsPrimaryRecordedActor(string actorId)
        {
            if (string.IsNullOrEmpty(actorId) || _project == null)
            {
                return false;
            }

            string primaryActorId = _project.PrimaryActorId;
            if (string.IsNullOrEmpty(primaryActorId) && _project.Actors != null && _project.Actors.Count > 0)
            {
                primaryActorId = _project.Actors[0]?.Id;
            }
            return string.Equals(primaryActorId, actorId, System.StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing Effects singleton, a missing material effect and a missing named effect all
        /// throw on purpose, so they land in the catch block's fallback and warning instead of
        /// silently doing nothing. Screen blood runs only when a non-grenade path succeeds, because
        /// both grenade branches return before it.
        /// </summary>
        private void PlayRecordedEffect(DemoEffectEvent recorded)
        {
            bool isRecordedBloodEvent = IsRecordedBloodEffect(recorded);
            try
            {
                Effects effects = Singleton<Effects>.Instance;
                if (effects == null)
                {
                    throw new InvalidOperationException("EFT Effects singleton unavailable");
                }

                // Grenade events try to break an intact nearby physics prop first. Only when none
                // matches is the generic EFT grenade effect emitted at the recorded position.
                if (recorded.IsGrenade)
                {
                    if (this.TryPlayRecordedPhysicsPropExplosion(recorded))
                    {
                        return;
                    }

                    effects.EmitGrenade(recorded.EffectName, recorded.Position, recorded.Normal, 0f);
                    return;
                }

                BallisticCollider impactCollider = this.FindReplayImpactCollider(recorded);
                // A MaterialType of zero or below means no material was recorded. Such events are
                // resolved by effect name instead.
                if (recorded.MaterialType > 0)
                {
                    MaterialType material = (MaterialType)recorded.MaterialType;
                    Effects.Effect effect = effects.Get(material);
                    if (effect == null)
                    {
                        throw new InvalidOperationException("EFT impact effect unavailable for material " + material);
                    }
                    // PointOfView is clamped to 0..1 before the cast, so out-of-range recorded
                    // values still map to one of the two EPointOfView values used here.
                    effects.AddEffectEmit(
                        effect,
                        recorded.Position,
                        recorded.Normal,
                        impactCollider,
                        recorded.WithDecal,
                        0f,
                        recorded.IsKnife,
                        recorded.IsHitPointVisible,
                        false,
                        (EPointOfView)Mathf.Clamp(recorded.PointOfView, 0, 1));
                }
                else
                {
                    // A linear scan of EffectsArray with an exact, case-sensitive name match. A
                    // null array gives null and therefore the exception below.
                    Effects.Effect namedEffect = effects.EffectsArray?.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.Name, recorded.EffectName, StringComparison.Ordinal));
                    if (namedEffect != null)
                    {
                        effects.AddEffectEmit(
                            namedEffect,
                            recorded.Position,
                            recorded.Normal,
                            impactCollider,
                            recorded.WithDecal,
                            0f,
                            recorded.IsKnife,
                            recorded.IsHitPointVisible,
                            false,
                            (EPointOfView)Mathf.Clamp(recorded.PointOfView, 0, 1));
                    }
                    else
                    {
                        throw new InvalidOperationException("EFT named effect unavailable: " + recorded.EffectName);
                    }

                    // IsRecordedBloodEffect returns true for any event with a HitProfileId. This
                    // environment splash therefore fires only for name-matched blood, flesh or
                    // body effects that hit no recorded actor.
                    if (isRecordedBloodEvent && string.IsNullOrEmpty(recorded.HitProfileId))
                    {
                        effects.EmitBloodOnEnvironment(recorded.Position, recorded.Normal);
                    }
                }

                this.PlayRecordedScreenBlood(recorded);
            }
            catch (Exception exception)
            {
                // Keep a non-empty synthetic fallback only for physical explosions.
                // Impact/material/blood effects must remain EFT-authored.
                if (recorded.IsGrenade)
                {
                    this.PlayReplayExplosionFx(recorded.Position);
                }
                else
                {
                    this.PlayRecordedScreenBlood(recorded);
                }
                // The warning is logged whichever fallback ran, carrying the effect name and the
                // exception message.
                DemoWarn("native replay effect fallback | effect=" + recorded.EffectName + " | " + exception.Message);
            }
        }


        /// <summary>
        /// Looks for the nearest still-intact small physics object whose ParticlesEffectName
        /// matches the event's effect name, ignoring case, within 2 m. The squared limit is 4, so
        /// an object 1.5 m away (2.25) qualifies and one 2.1 m away (4.41) does not. On a match it
        /// triggers that object's own collision response instead of emitting a detached effect.
        /// </summary>
        private bool TryPlayRecordedPhysicsPropExplosion(DemoEffectEvent recorded)
        {
            if (recorded == null)
            {
                return false;
            }

            // The tracked object list is refreshed before each search, so objects spawned or
            // destroyed since the last event are accounted for.
            RefreshTrackedSmallPhysicsObjects();
            if (_replaySmallPhysicsObjects.Count == 0)
            {
                return false;
            }

            SmallPhysicsObject best = null;
            float bestDistanceSqr = 4.0f;
            Vector3 position = recorded.Position;
            for (int i = 0; i < _replaySmallPhysicsObjects.Count; i++)
            {
                SmallPhysicsObject candidate = _replaySmallPhysicsObjects[i];
                if (candidate == null ||
                    !candidate.gameObject.activeInHierarchy ||
                    string.IsNullOrEmpty(candidate.ParticlesEffectName) ||
                    !string.Equals(candidate.ParticlesEffectName, recorded.EffectName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool solidActive = candidate.SolidObject != null && candidate.SolidObject.activeInHierarchy;
                bool fragmentedActive = candidate.FragmentedObject != null && candidate.FragmentedObject.activeInHierarchy;
                // An object counts as intact only when its solid variant is active and its
                // fragmented variant is not. Props already broken by an earlier event or seek are
                // never picked again.
                if (!solidActive || fragmentedActive)
                {
                    continue;
                }

                Vector3 center = candidate.Collider != null
                    ? candidate.Collider.bounds.center
                    : candidate.transform.position;
                float distanceSqr = (center - position).sqrMagnitude;
                // Uses > rather than >=, so a later candidate at exactly the same distance
                // replaces the earlier one. Each accepted candidate tightens the limit for the
                // rest of the loop.
                if (distanceSqr > bestDistanceSqr)
                {
                    continue;
                }

                best = candidate;
                bestDistanceSqr = distanceSqr;
            }

            if (best == null)
            {
                return false;
            }

            Vector3 normal = recorded.Normal;
            // A zero or near-zero recorded normal would normalize to zero and give no push
            // direction, so it is replaced with world up.
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = Vector3.up;
            }

            // The force is at least 1. A prop with multiplier 0.3 is pushed with force 1, and one
            // with multiplier 5 is pushed along the normal with magnitude 5.
            float force = Mathf.Max(1f, best.OnBlowUpForceMultiplier);
            best.PlayCollision(normal.normalized * force, position, force);
            DemoLog("native physics-prop transition replayed | object=" + best.name + " | effect=" + recorded.EffectName + " | distance=" + Mathf.Sqrt(bestDistanceSqr).ToString("0.00"));
            return true;
        }

        /// <summary>
        /// Returns a collider for EFT impact emission in a fixed order of preference: the nearest
        /// ballistic collider on the hit actor's body, then a raycast hit of the recorded material,
        /// then an overlap of that material, and finally a cached proxy. The result is therefore
        /// never null for a non-null event.
        /// </summary>
        private BallisticCollider FindReplayImpactCollider(DemoEffectEvent recorded)
        {
            if (recorded == null)
            {
                return null;
            }

            MaterialType material = (MaterialType)recorded.MaterialType;

            // Prefer the nearest collider on the hit actor's body over an
            // arbitrary same-material collider found in the scene.
            if (!string.IsNullOrEmpty(recorded.HitProfileId) &&
                _replayActors.TryGetValue(recorded.HitProfileId, out SPTVFXDemoController.ReplayActor replayActor) &&
                replayActor?.Body != null)
            {
                // Includes inactive children. Distance is measured to each collider's transform
                // position, not its bounds, and body colliders are not filtered by material.
                BallisticCollider[] bodyColliders = replayActor.Body.GetComponentsInChildren<BallisticCollider>(true);
                BallisticCollider nearestBody = null;
                float nearestDistance = float.MaxValue;
                Vector3 position = recorded.Position;
                foreach (BallisticCollider bodyCollider in bodyColliders)
                {
                    if (bodyCollider == null)
                    {
                        continue;
                    }

                    float distanceSqr = (bodyCollider.transform.position - position).sqrMagnitude;
                    if (distanceSqr >= nearestDistance)
                    {
                        continue;
                    }

                    nearestDistance = distanceSqr;
                    nearestBody = bodyCollider;
                }

                if (nearestBody != null)
                {
                    return nearestBody;
                }
            }

            Vector3 origin = recorded.Position;
            Vector3 normal = recorded.Normal.sqrMagnitude > 0.0001f
                ? recorded.Normal.normalized
                : Vector3.up;
            // Casts from 0.20 m in front of the surface back along the normal for 0.75 m, which
            // covers 0.20 m in front of the recorded point to 0.55 m behind it. Triggers are
            // included. Hits beyond the length of _replayImpactRaycastHits are not reported.
            int rayCount = Physics.RaycastNonAlloc(
                origin + normal * 0.20f,
                -normal,
                _replayImpactRaycastHits,
                0.75f,
                Physics.AllLayers,
                QueryTriggerInteraction.Collide);
            BallisticCollider rayHitCollider = null;
            float closestDistance = float.MaxValue;
            for (int i = 0; i < rayCount; i++)
            {
                RaycastHit hit = _replayImpactRaycastHits[i];
                BallisticCollider candidate = hit.collider?.GetComponentInParent<BallisticCollider>();
                // Hits are unordered, so the loop keeps the closest hit whose parent ballistic
                // collider has the recorded material and ignores all other materials.
                if (candidate == null || candidate.TypeOfMaterial != material || hit.distance >= closestDistance)
                {
                    continue;
                }

                rayHitCollider = candidate;
                closestDistance = hit.distance;
            }

            if (rayHitCollider != null)
            {
                return rayHitCollider;
            }

            // Falls back to a 0.30 m sphere around the recorded point. The first collider of
            // matching material in buffer order wins, not the nearest.
            int overlapCount = Physics.OverlapSphereNonAlloc(
                origin,
                0.30f,
                _replayImpactOverlapColliders,
                Physics.AllLayers,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < overlapCount; i++)
            {
                BallisticCollider candidate = _replayImpactOverlapColliders[i]?.GetComponentInParent<BallisticCollider>();
                if (candidate != null && candidate.TypeOfMaterial == material)
                {
                    return candidate;
                }
            }

            return this.GetReplayImpactMaterialProxy(material);
        }

        /// <summary>
        /// Creates at most one hidden, static proxy GameObject per material and reuses it. A
        /// destroyed proxy compares equal to null and is rebuilt on the next request, with
        /// Associate tying the collider to the material.
        /// </summary>
        private BallisticCollider GetReplayImpactMaterialProxy(MaterialType material)
        {
            if (_replayImpactMaterialProxies.TryGetValue(material, out BallisticCollider cached) && cached != null)
            {
                return cached;
            }

            GameObject proxyObject = new GameObject("SPTVFX Replay Impact Surface " + material)
            {
                hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor,
                isStatic = true,
            };
            BallisticCollider proxy = proxyObject.AddComponent<BallisticCollider>();
            proxy.TypeOfMaterial = material;
            ((BaseBallistic)proxy).Associate(material);
            _replayImpactMaterialProxies[material] = proxy;
            DemoLog("replay impact material proxy ready | material=" + material);
            return proxy;
        }

        /// <summary>
        /// Destroys every proxy GameObject and empties the cache, so later impacts create fresh
        /// proxies.
        /// </summary>
        private void CleanupReplayImpactMaterialProxies()
        {
            foreach (BallisticCollider proxy in _replayImpactMaterialProxies.Values)
            {
                if (proxy != null && proxy.gameObject != null)
                {
                    UnityEngine.Object.Destroy(proxy.gameObject);
                }
            }
            _replayImpactMaterialProxies.Clear();
        }

        /// <summary>
        /// Any event that hit a recorded actor counts as blood. Otherwise the effect name decides
        /// by case-insensitive substring, so "Flesh_Hit" and "BodyImpact" match and "Concrete" does
        /// not. A null name is treated as empty and fails.
        /// </summary>
        private static bool IsRecordedBloodEffect(DemoEffectEvent recorded)
        {
            if (recorded == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(recorded.HitProfileId))
            {
                return true;
            }

            string effectName = recorded.EffectName ?? string.Empty;
            return effectName.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0
                || effectName.IndexOf("flesh", StringComparison.OrdinalIgnoreCase) >= 0
                || effectName.IndexOf("body", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Acts only in RecordedCamera mode when the hit actor equals the project's PrimaryActorId
        /// exactly. This does not use the first-actor fallback of IsPrimaryRecordedActor. The
        /// splash direction is the negated recorded normal.
        /// </summary>
        private void PlayRecordedScreenBlood(DemoEffectEvent recorded)
        {
            if (_viewerMode != DemoViewerMode.RecordedCamera ||
                string.IsNullOrEmpty(recorded.HitProfileId) ||
                _project == null ||
                !string.Equals(recorded.HitProfileId, _project.PrimaryActorId, StringComparison.Ordinal) ||
                Camera.main == null)
            {
                return;
            }

            try
            {
                BloodOnScreen bloodOnScreen = Camera.main.GetComponent<BloodOnScreen>();
                if (bloodOnScreen != null)
                {
                    bloodOnScreen.Hit(-recorded.Normal.normalized);
                }
            }
            catch
            {
                // First-person splashes are feedback, not part of the VFX contract.
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so "Barrel_Boom_01" and "grenade_explosion" both match.
        /// A null name is treated as empty and returns false.
        /// </summary>
        private static bool IsExplosionAudio(string clipName)
        {
            string lowerName = (clipName ?? string.Empty).ToLowerInvariant();
            return lowerName.Contains("explos") || lowerName.Contains("barrel_boom") || lowerName.Contains("tank_boom");
        }

        /// <summary>
        /// Builds a one-shot synthetic explosion: a single burst of 64 particles at time zero with
        /// lifetimes of 0.25 to 0.75 s, plus a point light. It is registered as transient so
        /// ClearReplayParticles can destroy it early. The light is destroyed after 0.12 s and the
        /// whole object after 2.5 s.
        /// </summary>
        private void PlayReplayExplosionFx(Vector3 position)
        {
            GameObject burstObject = new GameObject("SPTVFX Replay Explosion");
            burstObject.transform.position = position;
            ParticleSystem particles = burstObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.25f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.75f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.65f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.22f, 0.03f, 1f), new Color(1f, 0.82f, 0.20f, 1f));
            main.gravityModifier = 0.5f;
            main.maxParticles = 96;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 64) });
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.85f, 0.30f), 0f),
                    new GradientColorKey(new Color(0.16f, 0.12f, 0.10f), 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            // If neither shader is found, the renderer keeps its default material.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Standard Unlit");
            if (shader != null)
            {
                renderer.material = new Material(shader);
            }

            Light burstLight = burstObject.AddComponent<Light>();
            burstLight.type = LightType.Point;
            burstLight.color = new Color(1f, 0.42f, 0.12f);
            burstLight.range = 18f;
            burstLight.intensity = 5f;
            particles.Play(true);
            RegisterReplayParticles(burstObject, true);
            // When the timeline is paused, the burst is frozen immediately along with every other
            // managed particle system, instead of playing out while the timeline stands still.
            if (!_playing)
            {
                PauseReplayParticles();
            }
            UnityEngine.Object.Destroy(burstLight, 0.12f);
            UnityEngine.Object.Destroy(burstObject, 2.5f);
        }

        /// <summary>
        /// Adds every particle system under root, inactive children included, to the managed list
        /// once, giving it the current timeline-derived simulation speed and pausing it if playback
        /// is stopped. Transient roots are also remembered, without duplicates, so
        /// ClearReplayParticles destroys them.
        /// </summary>
        private void RegisterReplayParticles(GameObject root, bool transient = false)
        {
            if (root == null)
            {
                return;
            }
            if (transient && !_replayTransientParticleObjects.Contains(root))
            {
                _replayTransientParticleObjects.Add(root);
            }
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem particleSystem = systems[i];
                if (particleSystem == null || _replayManagedParticles.Contains(particleSystem))
                {
                    continue;
                }

                // The extracted viewer owns playback time. Unscaled particle clocks
                // can keep emitting hits after the timeline has paused, and normal
                // clocks ignore user changes to timeline playback speed. A zero
                // simulation speed freezes particles at their exact current state.
                try
                {
                    ParticleSystem.MainModule main = particleSystem.main;
                    main.useUnscaledTime = false;
                    main.simulationSpeed = GetReplayParticleSimulationSpeed();
                }
                catch
                {
                    // Some generated particle systems can reject main-module access
                    // during initialization; registration is otherwise still useful.
                }

                _replayManagedParticles.Add(particleSystem);
                if (!_playing)
                {
                    particleSystem.Pause(true);
                }
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt on destroyed entries does not skip the next element.
        /// </summary>
        private void PauseReplayParticles()
        {
            for (int i = _replayManagedParticles.Count - 1; i >= 0; i--)
            {
                ParticleSystem particleSystem = _replayManagedParticles[i];
                if (particleSystem == null)
                {
                    _replayManagedParticles.RemoveAt(i);
                    continue;
                }
                try
                {
                    particleSystem.Pause(true);
                }
                catch
                {
                    // Session replacement can destroy generated effects before the clock update.
                }
            }
        }

        /// <summary>
        /// The clock is updated before Play so each system receives the current simulation speed.
        /// If _playing is already true, this lifts systems frozen at 0 back to the timeline speed.
        /// </summary>
        private void ResumeReplayParticles()
        {
            UpdateReplayParticleClock();
            for (int i = _replayManagedParticles.Count - 1; i >= 0; i--)
            {
                ParticleSystem particleSystem = _replayManagedParticles[i];
                if (particleSystem == null)
                {
                    _replayManagedParticles.RemoveAt(i);
                    continue;
                }
                try
                {
                    particleSystem.Play(true);
                }
                catch
                {
                    // Session replacement can destroy generated effects before the clock update.
                }
            }
        }

        /// <summary>
        /// Only transient roots are destroyed. Other registered systems are merely forgotten and
        /// stay in the scene with whatever simulation speed they last received.
        /// </summary>
        private void ClearReplayParticles()
        {
            this.ClearDriveSmoke();
            for (int i = 0; i < _replayTransientParticleObjects.Count; i++)
            {
                GameObject transientObject = _replayTransientParticleObjects[i];
                if (transientObject != null)
                {
                    UnityEngine.Object.Destroy(transientObject);
                }
            }
            _replayTransientParticleObjects.Clear();
            _replayManagedParticles.Clear();
        }

        /// <summary>
        /// Returns 0 while paused, which freezes particles. Otherwise it returns playback speed
        /// divided by Time.timeScale, clamped to 0.01..80. For example, speed 2 with timeScale 0.5
        /// gives 4, and a timeScale of 0 is floored to 0.0001, so any positive speed is clamped to
        /// 80.
        /// </summary>
        private float GetReplayParticleSimulationSpeed()
        {
            if (!_playing)
            {
                return 0f;
            }

            // Particles run on scaled time. Divide Time.timeScale out here so the
            // timeline playback speed alone drives the replayed particle clock.
            float referenceTimeScale = Mathf.Max(0.0001f, Time.timeScale);

            return Mathf.Clamp(_playbackSpeed / referenceTimeScale, 0.01f, 80f);
        }

        /// <summary>
        /// Pushes the current simulation speed to every managed system and prunes destroyed ones in
        /// reverse order. It does nothing when the list is empty.
        /// </summary>
        private void UpdateReplayParticleClock()
        {
            if (_replayManagedParticles.Count == 0)
            {
                return;
            }

            float simulationSpeed = this.GetReplayParticleSimulationSpeed();
            for (int i = _replayManagedParticles.Count - 1; i >= 0; i--)
            {
                ParticleSystem particleSystem = _replayManagedParticles[i];
                if (particleSystem == null)
                {
                    _replayManagedParticles.RemoveAt(i);
                    continue;
                }

                try
                {
                    ParticleSystem.MainModule main = particleSystem.main;
                    main.useUnscaledTime = false;
                    main.simulationSpeed = simulationSpeed;
                }
                catch
                {
                    // Some particle systems are destroyed or reinitialized during
                    // replay setup. Their next registration/update will repair them.
                }
            }
        }

        /// <summary>
        /// Only successful lookups are cached. A missing clip causes a full Resources scan on every
        /// call but is warned about only once, because HashSet.Add returns false for names already
        /// recorded. Name matching ignores case, and the first match in scan order wins.
        /// </summary>
        private AudioClip ResolveRecordedAudioClip(string clipName)
        {
            if (string.IsNullOrWhiteSpace(clipName))
            {
                return null;
            }
            if (_replayAudioClipCache.TryGetValue(clipName, out AudioClip cachedClip) && cachedClip != null)
            {
                return cachedClip;
            }

            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            AudioClip clip = clips.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.name, clipName, StringComparison.OrdinalIgnoreCase));
            if (clip != null)
            {
                _replayAudioClipCache[clipName] = clip;
                return clip;
            }

            if (_missingReplayAudioClips.Add(clipName))
            {
                DemoWarn("recorded replay audio clip is not loaded in this session | clip=" + clipName);
            }
            return null;
        }

        /// <summary>
        /// Same lookup as ResolveRecordedAudioClip, case-insensitive and caching only hits, but a
        /// missing group returns null without any warning.
        /// </summary>
        private AudioMixerGroup ResolveReplayMixerGroup(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return null;
            }
            if (_replayMixerGroupCache.TryGetValue(groupName, out AudioMixerGroup cachedGroup) && cachedGroup != null)
            {
                return cachedGroup;
            }

            AudioMixerGroup[] groups = Resources.FindObjectsOfTypeAll<AudioMixerGroup>();
            AudioMixerGroup group = groups.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.name, groupName, StringComparison.OrdinalIgnoreCase));
            if (group != null)
            {
                _replayMixerGroupCache[groupName] = group;
            }
            return group;
        }

        /// <summary>
        /// Does nothing without a main camera. Otherwise it creates the dedicated listener once,
        /// persists it across scene loads and forces an immediate update by zeroing the sweep
        /// timer. It also clears the global AudioListener.pause so replay audio is audible.
        /// </summary>
        private void EnsureReplayAudioListener()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            if (_replayAudioListener == null)
            {
                GameObject listenerObject = new GameObject("SPTVFX Replay Audio Listener", typeof(AudioListener));
                UnityEngine.Object.DontDestroyOnLoad(listenerObject);
                _replayAudioListener = listenerObject.GetComponent<AudioListener>();
            }
            _nextReplayListenerSweep = 0f;
            this.UpdateReplayAudioListener();

            AudioListener.pause = false;
            DemoLog("replay AudioListener following viewer camera | camera=" + camera.name + " | previousListeners=" + _replayListenerStates.Count);
        }

        /// <summary>
        /// Restores in order: it disables and destroys the dedicated listener, points each
        /// consistency manager back at its saved target and runs one Update, then puts each saved
        /// listener back to its recorded enabled flag. Saved entries whose objects were destroyed
        /// are skipped, and the guard is re-armed at the end.
        /// </summary>
        private void RestoreReplayAudioListener()
        {
            if (_replayAudioListener != null)
            {
                _replayAudioListener.enabled = false;
                UnityEngine.Object.Destroy(_replayAudioListener.gameObject);
            }

            // Restore the original follow targets, then let each manager run
            // one update so the listener is back at its transform.
            foreach (KeyValuePair<AudioListenerConsistencyManager, Transform> entry in _replayListenerFollowTargets)
            {
                if (entry.Key != null)
                {
                    entry.Key.Follow(entry.Value);
                    entry.Key.Update();
                }
            }
            _replayListenerFollowTargets.Clear();

            foreach (KeyValuePair<AudioListener, bool> entry in _replayListenerStates)
            {
                if (entry.Key != null)
                {
                    entry.Key.enabled = entry.Value;
                }
            }

            _replayListenerStates.Clear();
            _replayAudioListener = null;
            _nextReplayListenerSweep = 0f;
            _audioListenerGuardArmed = true;
        }

        /// <summary>
        /// The identity string is built before destruction. The object is deactivated first because
        /// Destroy takes effect only at the end of the frame, and deactivation stops it from
        /// running until then. Failures are logged rather than thrown.
        /// </summary>
        private void DestroyDedicatedHostPlayer(Player dedicatedHost)
        {
            if (dedicatedHost == null || dedicatedHost.gameObject == null)
            {
                return;
            }

            try
            {
                string identity = (dedicatedHost.ProfileId ?? "?") + "#" + dedicatedHost.GetInstanceID();
                dedicatedHost.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(dedicatedHost.gameObject);
                DemoLog("dedicated host player destroyed at teardown | id=" + identity);
            }
            catch (Exception exception)
            {
                DemoWarn("dedicated host player destroy at teardown failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Scans every Player object, inactive ones included. Objects outside a valid scene (assets
        /// and prefabs), players that are not IsYourPlayer, and the current main player are
        /// skipped. Each remaining player is deactivated and destroyed, and a log line with the
        /// count is written only when at least one was removed.
        /// </summary>
        private void DestroyOrphanedDemoPlayers()
        {
            Player mainPlayer = Singleton<GameWorld>.Instance?.MainPlayer;
            int reaped = 0;
            foreach (Player candidate in UnityEngine.Resources.FindObjectsOfTypeAll<Player>())
            {
                if (candidate == null || candidate.gameObject == null)
                {
                    continue;
                }
                if (!candidate.gameObject.scene.IsValid() || !candidate.IsYourPlayer || candidate == mainPlayer)
                {
                    continue;
                }
                try
                {
                    DemoWarn("reaping leftover demo player | id=" + (candidate.ProfileId ?? "?") + "#" + candidate.GetInstanceID() + " | scene=" + candidate.gameObject.scene.name);
                    candidate.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(candidate.gameObject);
                    reaped++;
                }
                catch (Exception exception)
                {
                    DemoWarn("leftover demo player reap failed: " + exception.Message);
                }
            }
            if (reaped > 0)
            {
                DemoLog("post-demo recovery | reaped leftover demo players=" + reaped);
            }
        }
    }
}
