/*
 * Ends demo recordings and drives replay playback. Each frame a playhead advances, and the
 * recorded audio, effect, muzzle-flash and shot events that fall between the previous and the
 * current playhead are fired. Events are copied once into a time-sorted list. A saved cursor, or a
 * binary search when the cursor no longer matches, finds where each frame's window starts, so
 * _lastEventPlayhead, _replayEventCursor and _replayEventCursorTime must stay in step. Weapon
 * audio is deduplicated and looped per actor id or rounded-position key, using parallel
 * dictionaries. Tracer lines and audio voices are pooled and reused once they expire. Captured
 * profile descriptors are trimmed, and captured profile JSON is checked before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Comfort.Common;
using EFT;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// A null descriptor is ignored. Collections are cleared through ?. so a null collection
        /// stays null, while InsuredItems and Bonuses are replaced with empty arrays.
        /// </summary>
        private static void SimplifyReplayProfileDescriptor(ProfileDescriptor descriptor)
        {
            if (descriptor == null) return;
            // The replay scene only needs appearance/equipment, so gameplay state
            // collections are cleared from the descriptor.
            descriptor.Encyclopedia?.Clear();
            descriptor.InsuredItems = Array.Empty<JsonType.InsuredProfileItems>();
            descriptor.TaskConditionCounters?.Clear();
            descriptor.QuestsData?.Clear();
            descriptor.AchievementsData?.Clear();
            descriptor.PrestigeData?.Clear();
            descriptor.VariableData?.Clear();
            descriptor.Bonuses = Array.Empty<BonusDescriptor>();
            descriptor.WishList?.Clear();
            descriptor.CheckedMagazines?.Clear();
            descriptor.CheckedChambers?.Clear();
            descriptor.TradersInfo?.Clear();
        }
        /// <summary>
        /// Returns 0 when the profile, inventory or item list is null, and -1 when enumeration
        /// throws (after logging), so callers can tell a failure from an empty inventory.
        /// </summary>
        private static int GetInventoryItemCount(EFT.Profile profile)
        {
            try
            {
                return profile?.Inventory?.AllRealPlayerItems?.Count(item => item != null) ?? 0;
            }
            catch (Exception exception)
            {
                DemoWarn("profile inventory item count failed | profileId=" + (profile?.Id ?? "(none)") + " | " + exception.Message);
                return -1;
            }
        }

        /// <summary>
        /// Uses cheap text checks rather than parsing. Key names are matched case-insensitively as
        /// quoted tokens anywhere in the text, including inside values.
        /// </summary>
        private static bool ValidateCapturedProfileJson(string json, out string error)
        {
            // error is assigned on every path, so success leaves it empty rather than unset.
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "native readiness validation: profile JSON is empty";
                return false;
            }
            // MaximumTimelineHistoryStates serves here as the minimum character count for the
            // JSON.
            if (json.Length < MaximumTimelineHistoryStates)
            {
                error = "native readiness validation: profile JSON is implausibly small";
                return false;
            }
            if (json.IndexOf("\"Info\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "native readiness validation: profile Info is missing";
                return false;
            }
            if (json.IndexOf("\"Customization\"", StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = "native readiness validation: profile Customization is missing";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The message argument is overwritten in both save branches before it is shown.
        /// </summary>
        private void EndRecording(string message)
        {
            // Buffer recording takes precedence; its own stop path handles the whole shutdown.
            if (_bufferRecording)
            {
                StopReplayBuffer();
                return;
            }
            if (!_recording)
            {
                SetStatus("no active demo recording");
                return;
            }
            // The final sample is taken before the flag is cleared and storage is sealed, so it
            // lands in the project.
            CaptureFinalFrameIfPossible();
            _recording = false;
            RestoreActorAnimationCulling();
            SealRecordingStorage(_project);
            _nextRecordingHudTextRefresh = 0f;
            // Queued profiles are captured only after storage is sealed, just before the state
            // becomes Loaded.
            CaptureQueuedProfiles();
            _demoState = DemoModeState.Loaded;
            MELVERIOPlugin.Logger.LogInfo("SPTVFX demo recording final: " + GetProjectStats(_project));
            MELVERIOPlugin.Logger.LogInfo("SPTVFX demo recording performance: " + GetRecordingPerformanceStats());
            if (MELVERIOPlugin.DemoAutoSave.Value)
            {
                ShowDemoNotification("Demo recording finished: Saving...", false);
                // StartBackgroundSave reports whether the save actually began; the status text
                // reflects that result.
                message = StartBackgroundSave("autosave") ? "recording stopped; autosave running in background" : "recording stopped; autosave could not start";
            }
            else
            {
                ShowDemoNotification("Demo recording finished: unsaved project", true);
                // Shows captured profiles against actors, for example "profiles captured: 3/4".
                message = "recording stopped - unsaved demo, press SAVE | profiles captured: " + GetProfileCaptureCount(_project) + "/" + (_project.Actors?.Count ?? 0);
                MELVERIOPlugin.Logger.LogWarning("SPTVFX " + message);
            }
            DemoLog("recording stopped | " + GetProjectStats(_project) + " | profiles captured=" + GetProfileCaptureCount(_project) + "/" + (_project.Actors?.Count ?? 0));
            RefreshAll(message);
            RefreshRecordingStatsOnly(true);
        }

        /// <summary>
        /// Unlike EndRecording, this ignores the DemoAutoSave setting and starts a save even when
        /// no recording was active, saving the current project.
        /// </summary>
        private void StopAndSaveRecording()
        {
            if (_bufferRecording)
            {
                SaveReplayBufferClip("Stop and save command");
                return;
            }
            if (_recording)
            {
                CaptureFinalFrameIfPossible();
                _recording = false;
                RestoreActorAnimationCulling();
                SealRecordingStorage(_project);
                _nextRecordingHudTextRefresh = 0f;
                CaptureQueuedProfiles();
                _demoState = DemoModeState.Loaded;
                MELVERIOPlugin.Logger.LogInfo("SPTVFX demo recording final: " + GetProjectStats(_project));
                MELVERIOPlugin.Logger.LogInfo("SPTVFX demo recording performance: " + GetRecordingPerformanceStats());
                ShowDemoNotification("Demo recording finished: Saving...", false);
            }
            // The save starts whether or not a recording was just stopped.
            bool started = StartBackgroundSave("stop + save");
            RestoreActorAnimationCulling();
            RefreshRecordingStatsOnly(true);
            // The window is hidden only when the save actually started.
            if (started && IsOpen) SetWindowVisible(false);
        }
        /// <summary>
        /// Takes no sample without a main player or a project. The sample time is the larger of the
        /// stored duration and the unscaled time since _recordStarted, so it never falls before
        /// existing data.
        /// </summary>
        private void CaptureFinalFrameIfPossible()
        {
            GameWorld game = Singleton<GameWorld>.Instance;
            if (game?.MainPlayer == null || _project == null) return;
            float time = Mathf.Max(_project.Duration, Time.unscaledTime - _recordStarted);
            // Each track is sampled only when it is empty or its last sample is more than 1 ms
            // older, which avoids duplicate timestamps. For example, a last frame at 12.3995 and a
            // time of 12.4 differ by 0.0005, so that track is skipped.
            if (_project.Frames.Count == 0 || time - _project.Frames[_project.Frames.Count - 1].Time > 0.001f) TryCaptureFrame(game, time);
            if (_project.PrimaryActorFrames.Count == 0 || time - _project.PrimaryActorFrames[_project.PrimaryActorFrames.Count - 1].Time > 0.001f) TryCapturePrimaryActorFrame(game.MainPlayer, time);
            if (_project.PrimaryWeaponFrames.Count == 0 || time - _project.PrimaryWeaponFrames[_project.PrimaryWeaponFrames.Count - 1].Time > 0.001f) TryCapturePrimaryWeaponFrame(game.MainPlayer, time);
        }

        private void PlaybackUpdate()
        {
            if (!_playing || _project == null) return;
            _cameraOnlyPlaying = false;
            // The old playhead is captured before advancing, so PlayEvents covers the window
            // (previous, new].
            float previous = _lastEventPlayhead;
            // In DriveRecording mode the playhead is not advanced here, and end-of-duration
            // handling is skipped.
            if (!DriveRecording)
            {
                // For example, a 0.016 s frame at speed 0.5 adds 0.008 s.
                _playhead += Time.unscaledDeltaTime * _playbackSpeed;
            }
            if (!string.IsNullOrEmpty(_worldObjectPreviewKey)) ClearWorldObjectAnimationPreview();
            if (!DriveRecording && _playhead >= _project.Duration)
            {
                if (_loopPlayback)
                {
                    // After the wrap, PlayEvents receives from greater than to and returns early.
                    // No events fire on the wrap frame, and the next frame resumes from 0 with a
                    // fresh binary search, because the cursor time is -1.
                    SPTVFXPrismFxController.NotifyCameraCut();
                    ResetReplayAudioVoices();
                    _playhead = 0f;
                    _lastEventPlayhead = 0f;
                    _replayEventCursor = 0;
                    _replayEventCursorTime = -1f;
                }
                else
                {
                    _playhead = _project.Duration;
                    StopPlayback(false);
                    return;
                }
            }
            // Game time follows the original scale times the playback speed, clamped to 0.05–4.
            // For example, an original scale of 1 at speed 8 gives 4.
            if (_capturedPlaybackTimeScale) Time.timeScale = Mathf.Clamp(_originalPlaybackTimeScale * _playbackSpeed, 0.05f, 4f);
            // Timeline state for the new playhead is applied before the elapsed window's events
            // are played.
            ApplyTimeline();
            PlayEvents(previous, _playhead);
            RefreshPlaybackUiThrottled();
        }

        private void CameraOnlyPlaybackUpdate()
        {
            // Runs only in dolly-camera mode while normal playback is stopped and the replay world
            // is ready. It keeps its own playhead, separate from _playhead.
            if (!_cameraOnlyPlaying || _playing || !_replayWorldReady || _project == null || _viewerMode != DemoViewerMode.DollyCamera) return;
            float duration = GetCameraTrackDuration();
            // A camera track of 1 ms or less cannot play, so camera-only playback is switched off.
            if (duration <= 0.001f)
            {
                _cameraOnlyPlaying = false;
                RefreshTimeOnly();
                return;
            }
            _cameraOnlyPlayhead += Time.unscaledDeltaTime * _playbackSpeed;
            if (_cameraOnlyPlayhead > duration)
            {
                // A loop restarts at 0 rather than carrying over the overshoot.
                if (_loopPlayback) _cameraOnlyPlayhead = 0f;
                else
                {
                    _cameraOnlyPlayhead = duration;
                    _cameraOnlyPlaying = false;
                }
            }
            RefreshPlaybackUiThrottled();
        }

        private void RefreshPlaybackUiThrottled()
        {
            // UI refreshes are skipped entirely during a drive session.
            if (_driveSession != null) return;
            float now = Time.unscaledTime;
            if (now < _nextPlaybackUiRefresh) return;
            // This caps refreshes at 30 per second of unscaled time. A refresh at 10.000 allows
            // the next at about 10.033.
            _nextPlaybackUiRefresh = now + (1f / 30f);
            RefreshTimeOnly();
        }

        /// <summary>
        /// The window excludes from and includes to.
        /// </summary>
        private void PlayEvents(float from, float to)
        {
            // A backwards window, as after a loop wrap, returns without touching the cursor state.
            if (!_replayWorldReady || _project.Events == null || to < from) return;
            EnsureReplayEventCache();
            // The saved cursor is reused when from matches the last call's to within 1 ms;
            // otherwise a binary search finds the first event strictly after from. For example, a
            // call that ended at 2.5 with cursor 40 lets the call for 2.5–2.516 resume at 40
            // without searching.
            int cursor = _replayEventCursorTime >= 0f && Mathf.Abs(from - _replayEventCursorTime) <= 0.001f ? _replayEventCursor : LowerBoundReplayEvent(from, true);
            while (cursor < _orderedReplayEvents.Count)
            {
                DemoEvent demoEvent = _orderedReplayEvents[cursor];
                if (demoEvent.Time > to) break;
                // The cursor advances before processing, so an empty or throwing event is never
                // retried.
                cursor++;
                if (demoEvent.RuntimePayload == null && string.IsNullOrEmpty(demoEvent.Payload)) continue;
                try
                {
                    if (demoEvent.Kind == DemoEventKind.Audio)
                    {
                        DemoAudioEvent audioEvent = GetReplayEventPayload<DemoAudioEvent>(demoEvent);
                        if (audioEvent != null)
                        {
                            // The event's offset into the window is turned into real seconds by
                            // dividing by the speed (at least 0.1), then clamped to 0–80 ms. For
                            // example, from 1.00 to an event at 1.01 at speed 0.5 gives a 0.02 s
                            // delay. Exporting uses no delay.
                            float delay = _exporting ? 0f : Mathf.Clamp((demoEvent.Time - from) / Mathf.Max(0.1f, _playbackSpeed), 0f, 0.08f);
                            PlayRecordedAudio(audioEvent, demoEvent.ActorId, delay);
                        }
                    }
                    else if (demoEvent.Kind == DemoEventKind.Effect)
                    {
                        DemoEffectEvent effectEvent = GetReplayEventPayload<DemoEffectEvent>(demoEvent);
                        if (effectEvent != null) PlayRecordedEffect(effectEvent);
                    }
                    else if (demoEvent.Kind == DemoEventKind.MuzzleFlash)
                    {
                        DemoMuzzleFlashEvent muzzleEvent = GetReplayEventPayload<DemoMuzzleFlashEvent>(demoEvent);
                        if (muzzleEvent != null)
                        {
                            MarkWeaponLoopActivity(demoEvent.ActorId, muzzleEvent.Position, demoEvent.Time);
                            PlayRecordedMuzzleFlash(muzzleEvent, demoEvent.ActorId);
                        }
                    }
                    else if (demoEvent.Kind == DemoEventKind.Shot)
                    {
                        DemoShotEvent shot = GetReplayEventPayload<DemoShotEvent>(demoEvent);
                        // Inside the try, continue moves straight to the next event.
                        if (shot == null) continue;
                        MarkWeaponLoopActivity(demoEvent.ActorId, shot.Position, demoEvent.Time);
                        PlayReplayTracer(shot);
                        // A gunshot is synthesized only when no matching recorded weapon audio
                        // exists within ±0.12 s of the shot.
                        if (!HasRecordedAudioNearShot(demoEvent)) PlayReplayGunshot(shot, demoEvent.ActorId);
                    }
                }
                catch (Exception exception)
                {
                    // A failing event is logged and skipped; the rest of the window still plays.
                    DemoWarn("replay event failed | kind=" + demoEvent.Kind + " | time=" + demoEvent.Time.ToString("0.000") + " | " + exception.Message);
                }
            }
            // The cursor state is saved so the next contiguous window resumes here.
            _replayEventCursor = cursor;
            _replayEventCursorTime = to;
            _lastEventPlayhead = to;
        }

        /// <summary>
        /// A cached object of type T is returned directly. Otherwise the JSON is deserialized and
        /// stored in RuntimePayload, so later calls skip parsing. A cached object of another type
        /// is replaced. Deserialization exceptions reach the caller.
        /// </summary>
        private static T GetReplayEventPayload<T>(DemoEvent demoEvent) where T : class
        {
            if (demoEvent == null) return null;
            if (demoEvent.RuntimePayload is T runtime) return runtime;
            if (string.IsNullOrEmpty(demoEvent.Payload)) return null;
            T payload = JsonConvert.DeserializeObject<T>(demoEvent.Payload);
            demoEvent.RuntimePayload = payload;
            return payload;
        }

        /// <summary>
        /// Draws a 35 m line from the shot origin along its normalized direction, shown for 0.12 s
        /// of unscaled time until UpdateReplayTracers hides it.
        /// </summary>
        private void PlayReplayTracer(DemoShotEvent shot)
        {
            ReplayTracer instance = AcquireReplayTracer();
            if (instance == null) return;
            Vector3 origin = shot.Position;
            Vector3 direction = ((Vector3)shot.Direction).normalized;
            instance.Line.SetPosition(0, origin);
            instance.Line.SetPosition(1, origin + direction * 35f);
            instance.DisableAt = Time.unscaledTime + 0.12f;
            instance.Object.SetActive(true);
        }

        /// <summary>
        /// Scans round-robin from the cursor for an inactive tracer. When none is found and the
        /// pool is at its cap, the tracer at the cursor is reused even if active, cutting its
        /// display short. Otherwise a new one is built.
        /// </summary>
        private ReplayTracer AcquireReplayTracer()
        {
            int count = _replayTracerPool.Count;
            for (int offset = 0; offset < count; offset++)
            {
                int index = (_replayTracerCursor + offset) % count;
                ReplayTracer tracer = _replayTracerPool[index];
                if (tracer.Object != null && !tracer.Object.activeSelf)
                {
                    _replayTracerCursor = (index + 1) % Mathf.Max(1, count);
                    return tracer;
                }
            }
            // The pool cap reuses MaximumTimelineHistoryStates.
            if (_replayTracerPool.Count >= MaximumTimelineHistoryStates)
            {
                ReplayTracer tracer = _replayTracerPool[_replayTracerCursor];
                _replayTracerCursor = (_replayTracerCursor + 1) % _replayTracerPool.Count;
                return tracer;
            }
            if (_replayTracerMaterial == null)
            {
                // The shader falls back from "Sprites/Default" to "Unlit/Color". If neither
                // exists, no tracer is returned and the shot draws nothing.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null) return null;
                // One material is created lazily and shared by every tracer, and
                // ClearReplayTracers destroys it.
                _replayTracerMaterial = new Material(shader)
                {
                    name = "SPTVFX Replay Tracer",
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            GameObject gameObject = new GameObject("SPTVFX Replay Tracer", typeof(LineRenderer)) { hideFlags = HideFlags.HideAndDontSave };
            gameObject.transform.SetParent(transform, false);
            LineRenderer line = gameObject.GetComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.startWidth = 0.018f;
            line.endWidth = 0.006f;
            line.sharedMaterial = _replayTracerMaterial;
            line.startColor = new Color(1f, 0.72f, 0.25f, 0.95f);
            line.endColor = new Color(1f, 0.25f, 0.08f, 0.1f);
            // New tracers start inactive; the caller activates them after positioning.
            gameObject.SetActive(false);
            ReplayTracer tracer2 = new ReplayTracer { Object = gameObject, Line = line };
            _replayTracerPool.Add(tracer2);
            // The cursor moves to the slot after the newly added tracer, wrapped by the cap.
            _replayTracerCursor = _replayTracerPool.Count % MaximumTimelineHistoryStates;
            return tracer2;
        }

        private void UpdateReplayTracers()
        {
            float now = Time.unscaledTime;
            foreach (ReplayTracer tracer in _replayTracerPool)
            {
                // A tracer stays visible until this runs at or after its DisableAt time.
                if (tracer.Object != null && tracer.Object.activeSelf && now >= tracer.DisableAt) tracer.Object.SetActive(false);
            }
        }

        private void ClearReplayTracers()
        {
            foreach (ReplayTracer tracer in _replayTracerPool)
            {
                if (tracer.Object != null) Destroy(tracer.Object);
            }
            // Clearing the pool and the material makes the next acquire rebuild both from scratch.
            _replayTracerPool.Clear();
            _replayTracerCursor = 0;
            if (_replayTracerMaterial != null) Destroy(_replayTracerMaterial);
            _replayTracerMaterial = null;
        }

        private void PlayRecordedMuzzleFlash(DemoMuzzleFlashEvent recorded, string actorId)
        {
            ReplayActor actor = null;
            // The actor is looked up by id first.
            if (!string.IsNullOrEmpty(actorId)) _replayActors.TryGetValue(actorId, out actor);
            // If the actor is missing or has no weapon, the replay actor whose weapon is nearest
            // the recorded flash position is used.
            if (actor?.Weapon == null) actor = _replayActors.Values.Where(value => value?.Weapon != null).OrderBy(value => Vector3.Distance(value.Weapon.transform.position, recorded.Position)).FirstOrDefault();
            if (actor?.Weapon == null) return;
            string weaponKey = actor.ActiveWeaponKey ?? string.Empty;
            // Effect components are cached per ActiveWeaponKey, with null treated as an empty
            // string, so a weapon swap triggers a fresh lookup.
            if (!actor.MuzzleEffects.TryGetValue(weaponKey, out FirearmsEffects[] effects) || effects == null)
            {
                effects = actor.Weapon.GetComponentsInChildren<FirearmsEffects>(true);
                actor.MuzzleEffects[weaponKey] = effects;
            }
            foreach (FirearmsEffects effect in effects)
            {
                if (effect == null) continue;
                try
                {
                    // HashSet.Add returns true only the first time, so each effect is initialized
                    // once.
                    if (_initializedReplayMuzzleEffects.Add(effect)) effect.Init(actor.Weapon.transform);
                    effect.enabled = true;
                    if (recorded.Launcher) effect.StartLauncherEffects();
                    else effect.StartFireEffects(true, 0f);
                    RegisterReplayParticles(actor.Weapon, false);
                    // When playback is paused, the newly started particles are paused at once, so
                    // a scrubbed flash is frozen.
                    if (!_playing) PauseReplayParticles();
                }
                catch (Exception ex)
                {
                    DemoWarn("native muzzle flash replay failed | actor=" + (actorId ?? "(unknown)") + " | weapon=" + actor.ActiveWeaponKey + " | " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The cache is rebuilt only for a different project instance or a changed event count.
        /// Null events are dropped. List.Sort is unstable, so events with equal Time may lose their
        /// recorded order.
        /// </summary>
        private void EnsureReplayEventCache()
        {
            int count = _project?.Events?.Count ?? 0;
            if (ReferenceEquals(_eventCacheProject, _project) && _eventCacheCount == count) return;
            _orderedReplayEvents.Clear();
            if (_project?.Events != null) _orderedReplayEvents.AddRange(_project.Events.Where(value => value != null));
            _orderedReplayEvents.Sort((left, right) => left.Time.CompareTo(right.Time));
            _eventCacheProject = _project;
            _eventCacheCount = count;
            // Resetting the cursor time to -1 forces the next PlayEvents call to use a binary
            // search.
            _replayEventCursor = 0;
            _replayEventCursorTime = -1f;
        }

        /// <summary>
        /// Returns the first index whose time is at least time, or greater than time when
        /// exclusive, and Count when there is none. For times [1,2,2,3] and time 2, it returns 1,
        /// or 3 when exclusive.
        /// </summary>
        private int LowerBoundReplayEvent(float time, bool exclusive)
        {
            int lower = 0;
            int upper = _orderedReplayEvents.Count;
            while (lower < upper)
            {
                int middle = (lower + upper) >> 1;
                float value = _orderedReplayEvents[middle].Time;
                if (value < time || (exclusive && value <= time)) lower = middle + 1;
                else upper = middle;
            }
            return lower;
        }

        private bool HasRecordedAudioNearShot(DemoEvent shot)
        {
            // Scans the events within ±0.12 s of the shot. A shot at 5.0 checks 4.88 to 5.12.
            int index = LowerBoundReplayEvent(shot.Time - 0.12f, false);
            while (index < _orderedReplayEvents.Count)
            {
                DemoEvent demoEvent = _orderedReplayEvents[index++];
                if (demoEvent.Time > shot.Time + 0.12f) break;
                // Audio with an empty ActorId counts as matching any shooter.
                if (demoEvent.Kind != DemoEventKind.Audio || (!string.IsNullOrEmpty(demoEvent.ActorId) && !string.Equals(demoEvent.ActorId, shot.ActorId, StringComparison.Ordinal))) continue;
                DemoAudioEvent audioEvent = GetReplayEventPayload<DemoAudioEvent>(demoEvent);
                if (audioEvent == null) continue;
                if (audioEvent.IsWeaponReport || IsLikelyGunshotAudio(audioEvent.ClipName, audioEvent.MixerGroup)) return true;
            }
            return false;
        }

        private bool HasRecordedExplosionEffectNear(float time)
        {
            // Returns true when any grenade effect event lies within ±0.30 s of time.
            int index = LowerBoundReplayEvent(time - 0.30f, false);
            while (index < _orderedReplayEvents.Count)
            {
                DemoEvent demoEvent = _orderedReplayEvents[index++];
                if (demoEvent.Time > time + 0.30f) break;
                if (demoEvent.Kind != DemoEventKind.Effect) continue;
                DemoEffectEvent effect = GetReplayEventPayload<DemoEffectEvent>(demoEvent);
                if (effect != null && effect.IsGrenade) return true;
            }
            return false;
        }

        private void PlayRecordedAudio(DemoAudioEvent recorded, string actorId, float delay)
        {
            bool weaponReport = recorded.IsWeaponReport || IsLikelyGunshotAudio(recorded.ClipName, recorded.MixerGroup);
            // A tail is marked either by the flag or by a clip name ending in "tail" or containing
            // "_tail".
            bool weaponTail = recorded.IsWeaponTail || (!string.IsNullOrEmpty(recorded.ClipName) &&
                (recorded.ClipName.EndsWith("tail", StringComparison.OrdinalIgnoreCase) || recorded.ClipName.IndexOf("_tail", StringComparison.OrdinalIgnoreCase) >= 0));
            if (weaponReport)
            {
                // The key is the actor id, or else the rounded x:z position. For example, a
                // position of (12.4, 3, -7.6) gives "12:-8".
                string startKey = !string.IsNullOrEmpty(actorId) ? actorId : Mathf.RoundToInt(((Vector3)recorded.Position).x) + ":" + Mathf.RoundToInt(((Vector3)recorded.Position).z);
                if (_lastReplayWeaponAudioTimes.TryGetValue(startKey, out float previousReport))
                {
                    float reportAge = _playhead - previousReport;
                    // A report within 18 ms of playhead time after the previous report for the
                    // same key is dropped. A negative age, as after seeking back, does not
                    // suppress it.
                    if (!weaponTail && reportAge >= 0f && reportAge < 0.018f) return;
                }
                // A second guard drops reports less than 25 ms apart in real DSP time. Tails
                // bypass both guards but still update the stored times.
                if (!weaponTail && _lastReplayWeaponAudioDspTimes.TryGetValue(startKey, out double previousDspReport) && AudioSettings.dspTime - previousDspReport < 0.025d) return;
                _lastReplayWeaponAudioTimes[startKey] = _playhead;
                _lastReplayWeaponAudioDspTimes[startKey] = AudioSettings.dspTime;
            }
            // Below 0.9x speed, a recorded weapon loop is played as a single gunshot clip (falling
            // back to the recorded clip) instead of looping.
            bool isWeaponLoop = weaponReport && recorded.IsWeaponLoop && !weaponTail && _playbackSpeed < 0.9f;
            AudioClip clip;
            if (isWeaponLoop) clip = ResolveReplayGunshotClip() ?? ResolveRecordedAudioClip(recorded.ClipName);
            else clip = ResolveRecordedAudioClip(recorded.ClipName);
            if (clip == null)
            {
                return;
            }
            string loopKey = !string.IsNullOrEmpty(actorId) ? actorId : Mathf.RoundToInt(((Vector3)recorded.Position).x) + ":" + Mathf.RoundToInt(((Vector3)recorded.Position).z);
            // A tail stops the loop under its own key, or failing that, the loops within 10 m.
            if (weaponTail && !StopWeaponLoop(loopKey)) StopWeaponLoopsNear(recorded.Position, 10f);
            // Real looping happens only at 0.9x speed or faster.
            bool loop = recorded.IsWeaponLoop && !weaponTail && !isWeaponLoop;
            // If the same clip is still looping under this key, the voice is only moved and its
            // volume refreshed, to half the recorded volume and at most 0.55, so no new voice
            // starts.
            if (loop && _activeWeaponLoopVoices.TryGetValue(loopKey, out AudioSource existingLoop) && existingLoop != null && existingLoop.isPlaying && existingLoop.clip == clip)
            {
                existingLoop.transform.position = recorded.Position;
                existingLoop.volume = Mathf.Clamp(recorded.Volume * 0.50f, 0f, 0.55f);
                _activeWeaponLoopRefreshTimes[loopKey] = AudioSettings.dspTime;
                _activeWeaponLoopActivityTimes[loopKey] = _playhead;
                return;
            }
            // A loop under this key that plays a different clip is stopped before the new one
            // starts.
            if (loop) StopWeaponLoop(loopKey);
            AudioSource source = AcquireReplayAudioVoice();
            if (source == null)
            {
                DemoWarn("replay audio voice limit reached; dropping clip=" + recorded.ClipName);
                return;
            }
            source.gameObject.name = "SPTVFX Replay Audio " + recorded.ClipName;
            source.transform.position = recorded.Position;
            source.clip = clip;
            source.playOnAwake = false;
            source.loop = loop;
            // A pitch of zero or below is treated as 1, then clamped to 0.25–4.
            source.pitch = Mathf.Clamp(recorded.Pitch <= 0f ? 1f : recorded.Pitch, 0.25f, 4f);
            bool firstPersonPrimaryListener = IsPrimaryRecordedActor(actorId) && _viewerMode == DemoViewerMode.RecordedCamera;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = weaponReport ? 1.5f : 3f;
            // A maximum distance of zero or below defaults to 120, then it is clamped to 5–1000.
            source.maxDistance = Mathf.Clamp(recorded.MaxDistance <= 0f ? 120f : recorded.MaxDistance, 5f, 1000f);
            source.dopplerLevel = 0f;
            // For example, a recorded volume of 1.0 for the first-person primary actor gives 0.65,
            // which is clamped to 0.58.
            source.volume = weaponReport
                ? Mathf.Clamp(recorded.Volume * (isWeaponLoop ? 0.42f : firstPersonPrimaryListener ? 0.65f : 0.55f), 0f, 0.58f)
                : Mathf.Clamp(recorded.Volume, 0f, 1f);
            // In Unity, a lower priority number means a voice is less likely to be culled, so
            // weapon reports (32) outrank other sounds (128).
            source.priority = weaponReport ? 32 : 128;
            AudioMixerGroup mixerGroup = ResolveReplayMixerGroup(recorded.MixerGroup);
            if (mixerGroup != null) source.outputAudioMixerGroup = mixerGroup;
            if (delay > 0.001f) source.PlayDelayed(delay);
            else source.Play();
            // A looping voice stays busy until StopWeaponLoop removes its entry. Otherwise it is
            // busy for the delay plus clip length divided by |pitch|, at least 0.05 s; a 2 s clip
            // at pitch 2 stays busy 1 s.
            _replayAudioVoiceBusyUntil[source] = loop ? double.PositiveInfinity : AudioSettings.dspTime + delay + Mathf.Max(0.05f, clip.length / Mathf.Abs(source.pitch));
            if (loop)
            {
                _activeWeaponLoopVoices[loopKey] = source;
                _activeWeaponLoopRefreshTimes[loopKey] = AudioSettings.dspTime;
                _activeWeaponLoopActivityTimes[loopKey] = _playhead;
            }
            // Pre-existing recordings can contain a separately captured explosion
            // sound but no effect event. Only synthesize a generic effect when the recording
            // does not already contain the nearby effect event, so new recordings do not
            // play every explosion twice.
            if (IsExplosionAudio(recorded.ClipName) && !HasRecordedExplosionEffectNear(_playhead) && (_playhead - _lastReplayExplosionFxTime > 0.12f || Vector3.Distance(recorded.Position, _lastReplayExplosionFxPosition) > 2f))
            {
                // A synthesized explosion also needs at least 0.12 s since the last one or a
                // distance over 2 m from it.
                _lastReplayExplosionFxTime = _playhead;
                _lastReplayExplosionFxPosition = recorded.Position;
                PlayReplayExplosionFx(recorded.Position);
            }
        }

        /// <summary>
        /// Removes the key from all three loop dictionaries. Returns true whenever the key existed,
        /// even if its voice was destroyed.
        /// </summary>
        private bool StopWeaponLoop(string loopKey)
        {
            if (string.IsNullOrEmpty(loopKey) || !_activeWeaponLoopVoices.TryGetValue(loopKey, out AudioSource source)) return false;
            _activeWeaponLoopVoices.Remove(loopKey);
            _activeWeaponLoopRefreshTimes.Remove(loopKey);
            _activeWeaponLoopActivityTimes.Remove(loopKey);
            if (source == null) return true;
            source.Stop();
            source.loop = false;
            source.clip = null;
            // Dropping the busy entry lets AcquireReplayAudioVoice reuse the voice at once.
            _replayAudioVoiceBusyUntil.Remove(source);
            return true;
        }

        private void StopWeaponLoopsNear(DemoVector3 position, float maxDistance)
        {
            Vector3 center = position;
            float maximumDistanceSquared = maxDistance * maxDistance;
            // Keys are collected first because StopWeaponLoop removes entries from the dictionary
            // being enumerated.
            _expiredWeaponLoopKeys.Clear();
            foreach (KeyValuePair<string, AudioSource> activeLoop in _activeWeaponLoopVoices)
            {
                if (activeLoop.Value != null && (activeLoop.Value.transform.position - center).sqrMagnitude <= maximumDistanceSquared) _expiredWeaponLoopKeys.Add(activeLoop.Key);
            }
            // With no loop nearby, a tail stops the single active weapon voice.
            if (_expiredWeaponLoopKeys.Count == 0 && _activeWeaponLoopVoices.Count == 1)
            {
                foreach (string key in _activeWeaponLoopVoices.Keys) _expiredWeaponLoopKeys.Add(key);
            }
            foreach (string key in _expiredWeaponLoopKeys) StopWeaponLoop(key);
            _expiredWeaponLoopKeys.Clear();
        }

        /// <summary>
        /// If the actor has an active loop, only its activity time is stamped. Otherwise every loop
        /// within 10 m is moved to the event position and stamped.
        /// </summary>
        private void MarkWeaponLoopActivity(string actorId, DemoVector3 position, float eventTime)
        {
            if (!string.IsNullOrEmpty(actorId) && _activeWeaponLoopVoices.ContainsKey(actorId))
            {
                _activeWeaponLoopActivityTimes[actorId] = eventTime;
                return;
            }
            Vector3 center = position;
            foreach (KeyValuePair<string, AudioSource> activeLoop in _activeWeaponLoopVoices)
            {
                // 100 is the squared form of 10 m.
                if (activeLoop.Value != null && (activeLoop.Value.transform.position - center).sqrMagnitude <= 100f)
                {
                    activeLoop.Value.transform.position = center;
                    _activeWeaponLoopActivityTimes[activeLoop.Key] = eventTime;
                }
            }
        }

        /// <summary>
        /// Returns the first voice with no busy entry, or whose busy time has passed, after
        /// resetting it. Destroyed voices are skipped but remain in the list.
        /// </summary>
        private AudioSource AcquireReplayAudioVoice()
        {
            foreach (AudioSource source in _replayAudioVoices)
            {
                if (source == null) continue;
                if (_replayAudioVoiceBusyUntil.TryGetValue(source, out double busyUntil) && busyUntil > AudioSettings.dspTime) continue;
                if (!source.gameObject.activeSelf) source.gameObject.SetActive(true);
                source.Stop();
                source.clip = null;
                source.outputAudioMixerGroup = null;
                return source;
            }
            // At 128 voices, all busy or destroyed, null is returned and the caller drops the
            // clip.
            if (_replayAudioVoices.Count >= 128) return null;
            GameObject gameObject = new GameObject("SPTVFX Replay Audio Voice", typeof(AudioSource));
            // The voice is parented to this controller so it is kept in the controller's
            // hierarchy. Its world position is set per clip.
            gameObject.transform.SetParent(transform, true);
            AudioSource result = gameObject.GetComponent<AudioSource>();
            result.playOnAwake = false;
            _replayAudioVoices.Add(result);
            return result;
        }
    }
}
