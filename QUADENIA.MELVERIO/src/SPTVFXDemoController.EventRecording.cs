/*
 * Records weapon-report audio and impact-effect events into the active demo project while a
 * recording runs, and holds the checks, logging and statistics that the demo controller uses
 * around recording and replay. A weapon report takes this path: the static recorder computes a
 * recording-relative time, prunes the shared dedupe table, tags the sound with the nearest
 * recorded player, and drops repeats by key before AppendWeaponReportEvent clamps the values and
 * adds the event. Effects follow a similar path but use their own key category and a shorter
 * window in the same `_recentAudioEventTimes` table. Name-based helpers classify clips as loops,
 * tails, gunshots or ambience, and pointer tests tell whether the mouse is over a visible demo
 * panel. Validation and stats read per-frame maxima from IRecordingFrameMetrics when the frame
 * list implements it, and otherwise scan every frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Comfort.Common;
using Newtonsoft.Json;
using EFT;
using EFT.AssetsManager;
using EFT.Ballistics;
using EFT.CameraControl;
using EFT.Communications;
using EFT.Interactive;
using EFT.InventoryLogic;
using EFT.MovingPlatforms;
using HarmonyLib;
using TextMesh = UnityEngine.UI.Text;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Static entry point that does nothing unless the shared controller instance is recording
        /// into a project. A report carries up to two clips whose shares of the volume are set by
        /// `balance`. Looped reports become at most one event, and one-shot reports become one
        /// event for each distinct clip.
        /// </summary>
        public static void RecordWeaponReport(
            AudioClip clip1,
            AudioClip clip2,
            float balance,
            float volume,
            Vector3 position,
            float maxDistance,
            string mixerGroup,
            bool scheduledLoop = false,
            float pitch = 1f,
            float scheduledDelay = 0f)
        {
            var instance = _instance;
            // Because `&&` binds tighter than `||`, the clip test is one clause: the call is
            // ignored only when both clips are null.
            if (instance == null || !instance._recording || instance._project == null || clip1 == null && clip2 == null)
                return;

            // The time is relative to the start of recording and pushed later by any positive
            // scheduled delay. Example: unscaledTime 12.5, start 10, delay 0.2 gives 2.7. A
            // negative delay counts as 0, and the result never goes below 0.
            var time = Mathf.Max(0f, Time.unscaledTime - instance._recordStarted + Mathf.Max(0f, scheduledDelay));
            instance.PruneRecordingEventDedupe(time);
            // Attributes the sound to a recorded player within 4.5 units. An empty string means no
            // player was close enough.
            var actorId = instance.FindNearestRecordingActorId(position, 4.5f);
            var clipIsTail = IsGunTailClip(clip1) || IsGunTailClip(clip2);
            var clipIsBody = scheduledLoop || IsGunLoopClip(clip1) && !IsGunTailClip(clip1) || IsGunLoopClip(clip2) && !IsGunTailClip(clip2);
            // Tail takes precedence over body, so a clip named as both loop and tail gets category
            // 4. When an actor is found, the position fields are zeroed so that all reports of
            // that category from the actor share one key. Otherwise the rounded X/Z metres tell
            // the sources apart, and Y stays at its default.
            var key = new RecordingEventKey
            {
                Category = clipIsTail ? 4 : clipIsBody ? 2 : 5,
                Name = actorId ?? string.Empty,
                X = string.IsNullOrEmpty(actorId) ? Mathf.RoundToInt(position.x) : 0,
                Z = string.IsNullOrEmpty(actorId) ? Mathf.RoundToInt(position.z) : 0
            };

            // Drops a repeat of the same key within 35 ms. Example: last 2.700, now 2.730 is
            // dropped, and 2.740 is kept. A dropped call does not refresh the stored time.
            if (instance._recentAudioEventTimes.TryGetValue(key, out var lastTime) && time - lastTime < 0.035f)
                return;

            instance._recentAudioEventTimes[key] = time;

            // Balance is clamped to 0..1 and volume to 0..2. The first clip gets volume×balance
            // and the second gets the rest. Example: volume 1.5, balance 0.25 gives 0.375 and
            // 1.125.
            var normalizedBalance = Mathf.Clamp01(balance);
            var volume1 = Mathf.Clamp(volume, 0f, 2f);
            var volume2 = volume1 * normalizedBalance;
            var volume3 = volume1 * (1f - normalizedBalance);
            var firstIsLoop = IsGunLoopClip(clip1);
            var secondIsLoop = IsGunLoopClip(clip2);

            // For looped reports, keep only the louder side as one weapon event
            // so playback does not play the same shot twice.
            if (scheduledLoop || firstIsLoop || secondIsLoop)
            {
                // Ties go to the first clip. If the louder side's clip is null,
                // AppendWeaponReportEvent returns without adding anything, so no event is recorded
                // for this report.
                if (volume2 >= volume3)
                    AppendWeaponReportEvent(instance, clip1, position, volume2, maxDistance, mixerGroup, actorId, time, scheduledLoop, pitch);
                else
                    AppendWeaponReportEvent(instance, clip2, position, volume3, maxDistance, mixerGroup, actorId, time, scheduledLoop, pitch);
                return;
            }

            // For one-shots both sides are written with the same time. A side with a null clip or
            // a near-zero share is skipped inside AppendWeaponReportEvent.
            AppendWeaponReportEvent(instance, clip1, position, volume2, maxDistance, mixerGroup, actorId, time, false, pitch);
            // When both sides are the same clip, only the first side's share is recorded.
            if (clip2 != clip1)
                AppendWeaponReportEvent(instance, clip2, position, volume3, maxDistance, mixerGroup, actorId, time, false, pitch);
        }

        /// <summary>
        /// Static entry point for impact and hit effects, gated on the same recording state as
        /// weapon reports. It adds one Effect event whose payload copies the arguments.
        /// </summary>
        public static void RecordEffect(
            string effectName,
            Vector3 position,
            Vector3 normal,
            int materialType,
            bool withDecal,
            float volume,
            bool isKnife,
            bool isHitPointVisible,
            bool isGrenade,
            int pointOfView,
            string hitProfileId)
        {
            // Reads the shared instance once so the checks and the writes below use the same
            // controller.
            var instance = _instance;
            if (instance == null || !instance._recording || instance._project == null || string.IsNullOrEmpty(effectName))
                return;

            // Unlike weapon reports, effects have no scheduled delay, so the time is simply the
            // elapsed recording time.
            var time = Mathf.Max(0f, Time.unscaledTime - instance._recordStarted);
            instance.PruneRecordingEventDedupe(time);
            // Category 3 keeps effect keys apart from weapon keys in the shared table. Position is
            // keyed at decimetre resolution on all three axes. Example: (1.234, 0.5, -2.06) gives
            // X 12, Y 5, Z -21.
            var key = new RecordingEventKey
            {
                Category = 3,
                Name = effectName,
                X = Mathf.RoundToInt(position.x * 10f),
                Y = Mathf.RoundToInt(position.y * 10f),
                Z = Mathf.RoundToInt(position.z * 10f)
            };

            // The same effect name at the same decimetre cell within 10 ms counts as a duplicate
            // and is skipped.
            if (instance._recentAudioEventTimes.TryGetValue(key, out var lastTime) && time - lastTime < 0.01f)
                return;

            instance._recentAudioEventTimes[key] = time;

            var payload = new DemoEffectEvent
            {
                EffectName = effectName,
                Position = (DemoVector3)position,
                Normal = (DemoVector3)normal,
                MaterialType = materialType,
                WithDecal = withDecal,
                Volume = volume,
                IsKnife = isKnife,
                IsHitPointVisible = isHitPointVisible,
                IsGrenade = isGrenade,
                PointOfView = pointOfView,
                HitProfileId = hitProfileId ?? string.Empty
            };
            // The event's actor id is the hit profile id passed in, not the result of a
            // nearest-player lookup.
            instance._project.Events.Add(new DemoEvent
            {
                Time = time,
                Kind = DemoEventKind.Effect,
                ActorId = hitProfileId ?? string.Empty,
                RuntimePayload = payload
            });
        }

        /// <summary>
        /// Builds one weapon audio payload and appends it with the given time and actor id. Values
        /// are clamped here rather than by the callers, so every recorded report stays within these
        /// ranges.
        /// </summary>
        private static void AppendWeaponReportEvent(
            SPTVFXDemoController instance,
            AudioClip clip,
            Vector3 position,
            float volume,
            float maxDistance,
            string mixerGroup,
            string actorId,
            float time,
            bool scheduledLoop,
            float pitch)
        {
            // A null clip or a volume at or below 0.0001 adds nothing.
            if (clip == null || volume <= 0.0001f)
                return;

            // Volume is capped at 1.25 even though callers allow up to 2. A max distance of zero
            // or below becomes 420 and is then clamped to 20..1000, so 5 becomes 20 and 1500
            // becomes 1000. An empty mixer group becomes "Gunshots". Only a scheduled loop sets
            // Loop. A loop-named, non-tail clip is marked as a weapon loop without looping, and a
            // scheduled loop is never marked as a tail.
            var payload = new DemoAudioEvent
            {
                ClipName = clip.name ?? string.Empty,
                Position = (DemoVector3)position,
                Volume = Mathf.Clamp(volume, 0f, 1.25f),
                MaxDistance = Mathf.Clamp(maxDistance <= 0f ? 420f : maxDistance, 20f, 1000f),
                MixerGroup = string.IsNullOrEmpty(mixerGroup) ? "Gunshots" : mixerGroup,
                Loop = scheduledLoop,
                IsWeaponReport = true,
                IsWeaponLoop = scheduledLoop || (IsGunLoopClip(clip) && !IsGunTailClip(clip)),
                IsWeaponTail = !scheduledLoop && IsGunTailClip(clip),
                Pitch = Mathf.Clamp(pitch, 0.25f, 4f)
            };

            instance._project.Events.Add(new DemoEvent
            {
                Time = time,
                Kind = DemoEventKind.Audio,
                ActorId = actorId,
                RuntimePayload = payload
            });
        }

        /// <summary>
        /// Keeps the dedupe table from growing during long recordings. It runs at most once per 5 s
        /// of recording time and removes keys last seen more than 1 s ago. Those keys are far
        /// outside the 35 ms and 10 ms windows, so removing them changes no dedupe decision.
        /// </summary>
        private void PruneRecordingEventDedupe(float time)
        {
            if (time < _nextRecordingDedupePrune)
                return;

            _nextRecordingDedupePrune = time + 5f;
            // Expired keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            _expiredRecordingEventKeys.Clear();

            foreach (var entry in _recentAudioEventTimes)
            {
                if (time - entry.Value > 1f)
                    _expiredRecordingEventKeys.Add(entry.Key);
            }

            foreach (var key in _expiredRecordingEventKeys)
                _recentAudioEventTimes.Remove(key);

            _expiredRecordingEventKeys.Clear();
        }

        /// <summary>
        /// A clip counts as a loop if "loop" appears anywhere in its name, ignoring case. Null or
        /// unnamed clips count as no loop.
        /// </summary>
        private static bool IsGunLoopClip(AudioClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name))
                return false;
            return clip.name.IndexOf("loop", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A clip counts as a tail if its name ends in "tail" or contains "_tail", ignoring case. A
        /// name such as "fire_loop_tail" therefore matches both this test and the loop test.
        /// </summary>
        private static bool IsGunTailClip(AudioClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name))
                return false;
            return clip.name.EndsWith("tail", System.StringComparison.OrdinalIgnoreCase)
                || clip.name.IndexOf("_tail", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Exclusions are checked first, so "bullet_hit_metal" with a "gunshot" mixer still returns
        /// false. The last three tokens are matched against the clip name only.
        /// </summary>
        private static bool IsLikelyGunshotAudio(string clipName, string mixerGroup)
        {
            if (ContainsIgnoreCase(clipName, "impact")
                || ContainsIgnoreCase(mixerGroup, "impact")
                || ContainsIgnoreCase(clipName, "ricochet")
                || ContainsIgnoreCase(mixerGroup, "ricochet")
                || ContainsIgnoreCase(clipName, "hit_")
                || ContainsIgnoreCase(mixerGroup, "hit_"))
                return false;

            return ContainsIgnoreCase(clipName, "gunshot")
                || ContainsIgnoreCase(mixerGroup, "gunshot")
                || ContainsIgnoreCase(clipName, "weapon_fire")
                || ContainsIgnoreCase(mixerGroup, "weapon_fire")
                || ContainsIgnoreCase(clipName, "firearm")
                || ContainsIgnoreCase(mixerGroup, "firearm")
                || ContainsIgnoreCase(clipName, "shot_close")
                || ContainsIgnoreCase(clipName, "shot_distant")
                || ContainsIgnoreCase(clipName, "silenced_shot");
        }

        /// <summary>
        /// Scans `_recordingPlayersScratch` for the closest non-null player, comparing squared
        /// distances to avoid square roots. A player exactly at maxDistance counts. On equal
        /// distance the later player in the list wins, because only strictly farther players are
        /// skipped. Without a game world, the result is an empty string.
        /// </summary>
        private string FindNearestRecordingActorId(Vector3 position, float maxDistance)
        {
            if (Singleton<GameWorld>.Instance == null)
                return string.Empty;

            Player best = null;
            float bestDistanceSqr = maxDistance * maxDistance;

            foreach (var player in _recordingPlayersScratch)
            {
                if (player == null)
                    continue;

                var distanceSqr = (player.Transform.position - position).sqrMagnitude;
                if (distanceSqr > bestDistanceSqr)
                    continue;

                best = player;
                bestDistanceSqr = distanceSqr;
            }

            // An empty string is also returned when the nearest player has a null ProfileId.
            return best?.ProfileId ?? string.Empty;
        }

        /// <summary>
        /// Name-based test for music, ambience and similar beds. The last four tokens are matched
        /// against the clip name only.
        /// </summary>
        private static bool IsContinuousWorldAudio(string clipName, string mixerGroup)
        {
            return ContainsIgnoreCase(clipName, "music")
                || ContainsIgnoreCase(mixerGroup, "music")
                || ContainsIgnoreCase(clipName, "ambient")
                || ContainsIgnoreCase(mixerGroup, "ambient")
                || ContainsIgnoreCase(clipName, "ambience")
                || ContainsIgnoreCase(mixerGroup, "ambience")
                || ContainsIgnoreCase(clipName, "wind_loop")
                || ContainsIgnoreCase(clipName, "rain_loop")
                || ContainsIgnoreCase(clipName, "roomtone")
                || ContainsIgnoreCase(clipName, "background_loop");
        }

        /// <summary>
        /// A null or empty value never matches.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string token)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// False when the plugin has no freecam controller.
        /// </summary>
        private static bool IsFreecamActive()
        {
            return MELVERIOPlugin.FreecamControllerInstance != null
                && MELVERIOPlugin.FreecamControllerInstance.IsFreecamActive;
        }

        /// <summary>
        /// Orbit-style viewing applies only once the replay world is ready and the viewer is
        /// following an actor or bound to a bone.
        /// </summary>
        private bool IsReplayOrbitCameraMode()
        {
            return _replayWorldReady && (
                _viewerMode == SPTVFXDemoController.DemoViewerMode.ActorFollow
                || _viewerMode == SPTVFXDemoController.DemoViewerMode.BoneCamera);
        }

        /// <summary>
        /// The mouse position is in screen pixels. Any listed panel that is active in the hierarchy
        /// and contains the point makes this true. Null panels are skipped.
        /// </summary>
        private bool IsPointerOverDemoUi()
        {
            var point = (Vector2)Input.mousePosition;
            return PointerOverRect(_driveSetupWindow, point)
                || PointerOverRect(_driveMaterialOverlay, point)
                || PointerOverRect(_driveOrbitToolbar, point)
                || PointerOverRect(_timelineWindow, point)
                || PointerOverRect(_workspaceScene, point)
                || PointerOverWorkspaceWindow(point)
                || PointerOverRect(_workspaceTimelineReveal, point)
                || PointerOverRect(_controlsWindow, point)
                || PointerOverRect(_worldEditorToolbar, point)
                || PointerOverRect(_worldEditorContextMenu, point)
                || PointerOverRect(_worldEditorObjectPalette, point)
                || PointerOverRect(_worldEditorLightPalette, point)
                || PointerOverRect(_actorSpawnerWindow, point)
                || PointerOverRect(_worldEditorExplorer, point)
                || PointerOverRect(_worldEditorInspector, point)
                || PointerOverRect(_motionDirectorWindow, point)
                || PointerOverRect(_exitDemoModal, point)
                || PointerOverRect(_controlWidget == null ? null : _controlWidget.transform as RectTransform, point)
                || PointerOverRect(_graphWindow, point)
                || PointerOverRect(_trackContextMenu, point)
                || PointerOverRect(_demoDropdownMenu, point)
                || PointerOverRect(_actorDropdownMenu, point)
                || PointerOverRect(_cameraModeDropdownMenu, point)
                || PointerOverRect(_boneCamWindow, point)
                || PointerOverRect(_followCamWindow, point)
                || PointerOverRect(_dollyCamWindow, point)
                || PointerOverRect(_cameraRigWindow, point)
                || PointerOverRect(_timelineTrackInspectorWindow, point);
        }

        /// <summary>
        /// Passing a null camera makes the Unity test treat the rect as part of a screen-space
        /// overlay canvas.
        /// </summary>
        private static bool PointerOverRect(RectTransform rect, Vector2 screenPoint)
        {
            return rect != null
                && rect.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        private static string DemoLogFilePath
        {
            // The log sits under the BepInEx config folder in SPTVFX/Logs.
            get { return Path.Combine(Paths.ConfigPath, "SPTVFX", "Logs", "SPTVFX_Demo.log"); }
        }

        private static void DemoLog(string message)
        {
            WriteDemoLog("INFO", message, null);
        }

        private static void DemoWarn(string message)
        {
            WriteDemoLog("WARN", message, null);
        }

        private static void DemoError(string message, Exception exception = null)
        {
            WriteDemoLog("ERROR", message, exception);
        }

        /// <summary>
        /// Each message goes to the plugin logger as the bare text, with the exception appended
        /// only for errors. It also goes to the file prefixed with a millisecond timestamp, the
        /// level, and the controller's state, replay and host modes. Without an instance, those
        /// fields read Unavailable.
        /// </summary>
        private static void WriteDemoLog(string level, string message, Exception exception)
        {
            var instance = _instance;
            var state = instance == null
                ? "state=Unavailable | replay=Unavailable | host=Unavailable"
                : "state=" + instance._demoState + " | replay=" + instance._replayMode + " | host=" + instance._hostMode;
            var details = exception == null ? string.Empty : " | " + exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception;
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] [" + state + "] " + (message ?? string.Empty) + details;

            if (level == "ERROR")
                MELVERIOPlugin.Logger.LogError(message + (exception == null ? string.Empty : " " + exception));
            else if (level == "WARN")
                MELVERIOPlugin.Logger.LogWarning(message);
            else
                MELVERIOPlugin.Logger.LogInfo(message);

            // The lock serializes appends from concurrent callers. The directory is recreated
            // before each write in case it was removed. A write failure becomes a plugin warning
            // instead of an exception, so logging never breaks the caller.
            try
            {
                lock (DemoLogSync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(DemoLogFilePath));
                    File.AppendAllText(DemoLogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception logException)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX could not append its demo log: " + logException.Message);
            }
        }

        /// <summary>
        /// Runs the checks in order and returns false with the first failing reason. On success the
        /// reason is "valid", or a camera-only note when no frame held actors.
        /// </summary>
        private bool IsProjectReplayable(SPTVFXDemoProject project, out string reason)
        {
            if (project == null)
            {
                reason = "project is null";
                return false;
            }

            // Only format version 3 is accepted.
            if (project.FormatVersion != 3)
            {
                reason = "unsupported demo format version " + project.FormatVersion;
                return false;
            }

            if (string.IsNullOrWhiteSpace(project.ProjectName))
            {
                reason = "missing project name";
                return false;
            }

            if (string.IsNullOrWhiteSpace(project.MapId))
            {
                reason = "missing map id";
                return false;
            }

            if (project.Duration <= 0f || float.IsNaN(project.Duration) || float.IsInfinity(project.Duration))
            {
                reason = "duration is 0 or invalid";
                return false;
            }

            if (project.Frames == null || project.Frames.Count == 0)
            {
                reason = "no recorded frames";
                return false;
            }

            // Null or empty frame lists were handled above, so this catches exactly one frame,
            // which cannot define a time span.
            if (project.Frames.Count <= 1)
            {
                reason = "only one recorded frame";
                return false;
            }

            if (project.Tracks == null)
            {
                reason = "tracks collection is null";
                return false;
            }

            if (project.Actors == null)
            {
                reason = "actors collection is null";
                return false;
            }

            if (project.Events == null)
            {
                reason = "events collection is null";
                return false;
            }

            // Only InvalidDataException is turned into a reason. Any other exception from pose
            // validation propagates to the caller.
            try
            {
                PoseActorData.Validate(project.PoseActors, project.Actors);
                PoseActorData.ValidateTracks(project.PoseActors, project.Tracks);
            }
            catch (InvalidDataException exception)
            {
                reason = exception.Message;
                return false;
            }

            if (project.PrimaryActorFrames == null || project.PrimaryActorFrames.Count < 2)
            {
                reason = "primary actor pose stream is missing";
                return false;
            }

            if (project.PrimaryWeaponFrames == null || project.PrimaryWeaponFrames.Count < 2)
            {
                reason = "primary weapon pose stream is missing";
                return false;
            }

            var first = project.Frames[0];
            var last = project.Frames[project.Frames.Count - 1];
            if (first == null || last == null)
            {
                reason = "first or last frame is null";
                return false;
            }

            // The first frame may start up to 1 ms before zero to allow for float error.
            if (first.Time < -0.001f || float.IsNaN(first.Time))
            {
                reason = "first frame time is invalid";
                return false;
            }

            if (last.Time <= first.Time || float.IsNaN(last.Time) || float.IsInfinity(last.Time))
            {
                reason = "last frame time is invalid";
                return false;
            }

            // The last frame may run past the duration by a slack of at least 0.5 s or two sample
            // periods. Example: 30 Hz gives 0.5 s, 2 Hz gives 1 s, and a rate of 0 is treated as 1
            // Hz, giving 2 s.
            var lastSpan = Mathf.Max(0.5f, 2f / Mathf.Max(1f, project.SampleRate));
            if (last.Time > project.Duration + lastSpan)
            {
                reason = "last frame exceeds project duration";
                return false;
            }

            // Only used to choose the reason text. A project with zero actors still counts as
            // replayable.
            var maxActors = project.Frames is IRecordingFrameMetrics frameMetrics
                ? frameMetrics.MaxActors
                : (project.Frames
                    .Where(frame => frame?.Actors != null)
                    .Select(frame => frame.Actors.Count)
                    .DefaultIfEmpty(0)
                    .Max());
            reason = maxActors == 0 ? "valid camera-only demo; no actors were recorded" : "valid";
            return true;
        }

        /// <summary>
        /// Builds a single-line summary for logs. Each per-frame maximum and the camera frame count
        /// come from IRecordingFrameMetrics when the frame list implements it. Otherwise they are
        /// computed by scanning, with null frames and null collections skipped and empty lists
        /// giving 0.
        /// </summary>
        private string GetProjectStats(SPTVFXDemoProject project)
        {
            if (project == null)
            {
                return "name=(null) | map=(none) | duration=0 | rate=0 | frames=0 | actors=0 | max/frame=0 | events=0 | camera=0";
            }

            var frameCount = project.Frames != null ? project.Frames.Count : 0;
            var actorCount = project.Actors != null ? project.Actors.Count : 0;
            var eventCount = project.Events != null ? project.Events.Count : 0;
            var maxActors = project.Frames is IRecordingFrameMetrics actorMetrics
                ? actorMetrics.MaxActors
                : (project.Frames == null
                    ? 0
                    : project.Frames
                        .Where(frame => frame?.Actors != null)
                        .Select(frame => frame.Actors.Count)
                        .DefaultIfEmpty(0)
                        .Max());
            var maxDoors = project.Frames is IRecordingFrameMetrics doorMetrics
                ? doorMetrics.MaxDoors
                : (project.Frames == null
                    ? 0
                    : project.Frames
                        .Where(frame => frame?.Doors != null)
                        .Select(frame => frame.Doors.Count)
                        .DefaultIfEmpty(0)
                        .Max());
            var maxBones = project.Frames is IRecordingFrameMetrics boneMetrics
                ? boneMetrics.MaxBones
                : (project.Frames == null
                    ? 0
                    : project.Frames
                        .Where(frame => frame?.Actors != null)
                        .SelectMany(frame => frame.Actors.Where(actor => actor != null))
                        .Select(actor => actor.Bones != null ? actor.Bones.Count : 0)
                        .DefaultIfEmpty(0)
                        .Max());
            var maxProps = project.Frames is IRecordingFrameMetrics propMetrics
                ? propMetrics.MaxProps
                : (project.Frames == null
                    ? 0
                    : project.Frames
                        .Where(frame => frame?.Props != null)
                        .Select(frame => frame.Props.Count)
                        .DefaultIfEmpty(0)
                        .Max());
            var audioCount = project.Events != null ? project.Events.Count(value => value != null && value.Kind == DemoEventKind.Audio) : 0;
            var muzzleCount = project.Events != null ? project.Events.Count(value => value != null && value.Kind == DemoEventKind.MuzzleFlash) : 0;
            var grenadeCount = project.Grenades != null ? project.Grenades.Count : 0;
            var grenadeSampleCount = project.Grenades != null ? project.Grenades.Sum(value => value != null && value.Samples != null ? value.Samples.Count : 0) : 0;
            // A frame counts as a camera frame when its field of view is positive and not NaN.
            var cameraFrameCount = project.Frames is IRecordingFrameMetrics cameraMetrics
                ? cameraMetrics.CameraFrames
                : (project.Frames == null
                    ? 0
                    : project.Frames.Count(frame => frame != null && frame.CameraFov > 0f && !float.IsNaN(frame.CameraFov)));
            var primaryActorFrameCount = project.PrimaryActorFrames != null ? project.PrimaryActorFrames.Count : 0;
            var primaryWeaponFrameCount = project.PrimaryWeaponFrames != null ? project.PrimaryWeaponFrames.Count : 0;
            var profileCount = GetProfileCaptureCount(project);
            return "name=" + (string.IsNullOrEmpty(project.ProjectName) ? "(empty)" : project.ProjectName)
                + " | map=" + (string.IsNullOrEmpty(project.MapId) ? "(empty)" : project.MapId)
                + " | duration=" + project.Duration.ToString("0.000") + "s"
                + " | rate=" + project.SampleRate.ToString("0.#") + "Hz"
                + " | frames=" + frameCount
                + " | primary=" + primaryActorFrameCount + "@" + project.PrimaryActorSampleRate.ToString("0.#")
                    + "/" + primaryWeaponFrameCount + "@" + project.PrimaryWeaponSampleRate.ToString("0.#")
                + " | actors=" + actorCount
                + " | profiles=" + profileCount + "/" + actorCount
                + " | nativeReady=" + GetNativeReadyCount(project) + "/" + actorCount
                + " | max/frame=" + maxActors
                + " | doors/frame=" + maxDoors
                + " | bones/actor=" + maxBones
                + " | props/frame=" + maxProps
                + " | grenades=" + grenadeCount + "/" + grenadeSampleCount + " samples"
                + " | events=" + eventCount + " (audio=" + audioCount + ", muzzle=" + muzzleCount + ")"
                + " | camera=" + cameraFrameCount;
        }

        private static int GetProfileCaptureCount(SPTVFXDemoProject project)
        {
            // Counts actors that carry captured profile JSON.
            return project?.Actors?.Count(actor => actor != null && !string.IsNullOrWhiteSpace(actor.ProfileJson)) ?? 0;
        }

        private static int GetNativeReadyCount(SPTVFXDemoProject project)
        {
            // An actor with profile JSON counts as native-ready if it is flagged so, or if it has
            // no capture method recorded.
            return project?.Actors?.Count(actor => actor != null && !string.IsNullOrWhiteSpace(actor.ProfileJson)
                && (actor.NativeReady || string.IsNullOrEmpty(actor.ProfileCaptureMethod))) ?? 0;
        }

        private string GetProjectStats(SPTVFXDemoProject project, string path)
        {
            // Size is 0 when the path is empty or the file does not exist, and an empty path is
            // shown as "(memory)".
            var size = !string.IsNullOrEmpty(path) && File.Exists(path) ? new FileInfo(path).Length : 0L;
            return GetProjectStats(project)
                + " | file=" + (string.IsNullOrEmpty(path) ? "(memory)" : path)
                + " | size=" + FormatFileSize(size);
        }

        private static string FormatFileSize(long bytes)
        {
            // Sizes below 1 MiB are shown in KB. Example: 512000 bytes gives "500.0 KB", and
            // 1048576 gives "1.0 MB".
            if (bytes < 1024L * 1024L)
                return (bytes / 1024f).ToString("0.0") + " KB";
            return (bytes / (1024f * 1024f)).ToString("0.0") + " MB";
        }

        private void SetDemoState(SPTVFXDemoController.DemoModeState state, string message = null)
        {
            _demoState = state;
            // A null message leaves the status text unchanged, while an empty string still
            // replaces it. Diagnostics refresh either way.
            if (message != null)
                SetStatus(message);
            RefreshDiagnosticsOnly();
        }
    }
}
