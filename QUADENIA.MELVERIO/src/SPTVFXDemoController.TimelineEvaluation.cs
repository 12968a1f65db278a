/*
 * Evaluates the demo timeline at the playhead and pushes the result into the running game: time
 * scale, blended weather and post-processing overrides, and poses, lights, drive takes and routes
 * of world objects. ApplyTimeline and ApplyWorldObjectTimeline both locate the two keys around the
 * playhead with FindKeys, shape the fraction with EvaluateEase and pass WorldObject tracks to
 * ApplyWorldObjectTrack. The environment is captured once before the first evaluated frame and put
 * back by RestorePlaybackEnvironment. Editing helpers create or update object keys at the
 * playhead, hold an unkeyed preview so evaluation does not overwrite a manual adjustment, and
 * retarget tracks when an object's key changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Text = TMPro.TextMeshProUGUI;
using Scrollbar = UnityEngine.UI.Scrollbar;
using Image = UnityEngine.UI.Image;
using Slider = UnityEngine.UI.Slider;


namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Writes two log lines comparing the players the GameWorld knows about with the Player,
        /// GameWorld, owner, event system and audio listener objects actually present in loaded
        /// scenes. Any exception during the scan is reduced to a single warning, so diagnostics can
        /// never interrupt the caller.
        /// </summary>
        private void LogPostDemoDiagnostics()
        {
            try
            {
                GameWorld world = Singleton<GameWorld>.Instance;
                int worldPlayers = 0;
                int worldYourPlayers = 0;
                string worldYourPlayerIds = string.Empty;
                // A missing GameWorld falls back to an empty list, so the counts stay zero instead
                // of throwing.
                foreach (Player player in world?.AllPlayersEverExisted ?? new List<Player>())
                {
                    if (player == null)
                    {
                        continue;
                    }
                    worldPlayers++;
                    if (player.IsYourPlayer)
                    {
                        worldYourPlayers++;
                        // Ids are joined with commas as ProfileId#InstanceId, for example
                        // "abc#1201,def#1388" when two players report IsYourPlayer.
                        worldYourPlayerIds = worldYourPlayerIds + (worldYourPlayerIds.Length > 0 ? "," : string.Empty) + player.ProfileId + "#" + player.GetInstanceID();
                    }
                }

                int activeEventSystems = 0;
                foreach (EventSystem eventSystem in Resources.FindObjectsOfTypeAll<EventSystem>())
                {
                    // FindObjectsOfTypeAll also returns inactive objects and assets that live in
                    // no scene; the scene validity check drops the assets, and isActiveAndEnabled
                    // keeps only live components.
                    if (eventSystem != null && eventSystem.gameObject != null
                        && eventSystem.gameObject.scene.IsValid() && eventSystem.isActiveAndEnabled)
                    {
                        activeEventSystems++;
                    }
                }

                // GameObject.Find returns only active objects, so an inactive input object is
                // reported as "(missing)" rather than false.
                GameObject inputObject = GameObject.Find("___Input");
                int enabledAudioListeners = 0;
                foreach (AudioListener listener in Resources.FindObjectsOfTypeAll<AudioListener>())
                {
                    if (listener != null && listener.gameObject != null
                        && listener.gameObject.scene.IsValid() && listener.enabled)
                    {
                        enabledAudioListeners++;
                    }
                }

                int activeGamePlayerOwners = 0;
                foreach (GamePlayerOwner owner in Resources.FindObjectsOfTypeAll<GamePlayerOwner>())
                {
                    if (owner != null && owner.gameObject != null
                        && owner.gameObject.scene.IsValid() && owner.isActiveAndEnabled)
                    {
                        activeGamePlayerOwners++;
                    }
                }

                string currentEventSystem = EventSystem.current != null
                    ? EventSystem.current.gameObject.name
                    : "(null)";
                int scenePlayers = 0;
                int sceneYourPlayers = 0;
                string scenePlayerDetails = string.Empty;
                // Unlike the world list above, this scans every Player component sitting in a
                // loaded scene, so counts that differ from the world's show players the GameWorld
                // does not track.
                foreach (Player player in Resources.FindObjectsOfTypeAll<Player>())
                {
                    if (player == null || player.gameObject == null || !player.gameObject.scene.IsValid())
                    {
                        continue;
                    }
                    scenePlayers++;
                    if (player.IsYourPlayer)
                    {
                        sceneYourPlayers++;
                    }
                    // Each entry looks like "id#1234 yours=True active=True scene=Name" and
                    // entries are separated by "; "; a null ProfileId is written as "?".
                    scenePlayerDetails += (scenePlayerDetails.Length > 0 ? "; " : string.Empty)
                        + (player.ProfileId ?? "?")
                        + "#" + player.GetInstanceID()
                        + " yours=" + player.IsYourPlayer
                        + " active=" + player.gameObject.activeInHierarchy
                        + " scene=" + player.gameObject.scene.name;
                }
                int sceneGameWorlds = 0;
                foreach (GameWorld loadedWorld in Resources.FindObjectsOfTypeAll<GameWorld>())
                {
                    if (loadedWorld != null && loadedWorld.gameObject != null
                        && loadedWorld.gameObject.scene.IsValid())
                    {
                        sceneGameWorlds++;
                    }
                }
                DemoLog("post-demo diagnostics | mainPlayer="
                    + (world?.MainPlayer != null ? world.MainPlayer.ProfileId : "(null)")
                    + " | worldPlayers=" + worldPlayers
                    + " | worldYourPlayers=" + worldYourPlayers
                    + " [" + worldYourPlayerIds + "]"
                    + " | scenePlayers=" + scenePlayers
                    + " | sceneYourPlayers=" + sceneYourPlayers
                    + " | sceneGameWorlds=" + sceneGameWorlds
                    + " | activeGamePlayerOwners=" + activeGamePlayerOwners
                    + " | activeEventSystems=" + activeEventSystems
                    + " | eventSystemCurrent=" + currentEventSystem
                    + " | ___InputActive=" + (inputObject != null ? inputObject.activeSelf.ToString() : "(missing)")
                    + " | enabledAudioListeners=" + enabledAudioListeners);
                // When no scene players were found this line is logged with an empty detail list.
                DemoLog("post-demo diagnostics players | " + scenePlayerDetails);
            }
            catch (Exception ex)
            {
                DemoWarn("post-demo diagnostics failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Leaves exactly one scene AudioListener enabled, preferring the one on Camera.main and
        /// otherwise the first enabled listener found in a loaded scene, and disables every other
        /// one. It then clears the global audio pause and logs which listener was kept and how many
        /// were switched off.
        /// </summary>
        private void EnforceSingleAudioListener()
        {
            Camera activeMainCamera = Camera.main;
            AudioListener keeper = activeMainCamera != null
                ? activeMainCamera.GetComponent<AudioListener>()
                : null;
            // A main-camera listener that is not in a valid scene is discarded so that the
            // fallback search below runs.
            if (keeper != null && (keeper.gameObject == null
                || !keeper.gameObject.scene.IsValid()))
            {
                keeper = null;
            }
            AudioListener[] listeners = Resources.FindObjectsOfTypeAll<AudioListener>();
            // The fallback takes the first enabled scene listener in FindObjectsOfTypeAll order.
            if (keeper == null)
            {
                foreach (AudioListener listener in listeners)
                {
                    if (listener != null && listener.gameObject != null
                        && listener.gameObject.scene.IsValid()
                        && listener.enabled)
                    {
                        keeper = listener;
                        break;
                    }
                }
            }

            // Counts only listeners this call switched off; listeners that were already disabled
            // are not counted.
            int disabled = 0;
            foreach (AudioListener listener in listeners)
            {
                if (listener == null || listener.gameObject == null
                    || !listener.gameObject.scene.IsValid())
                {
                    continue;
                }
                // When no keeper was found, keepEnabled is false for every listener, so all scene
                // listeners end up disabled and the log shows keep=(none).
                bool keepEnabled = listener == keeper;
                if (listener.enabled != keepEnabled)
                {
                    listener.enabled = keepEnabled;
                    if (!keepEnabled)
                    {
                        disabled++;
                    }
                }
            }
            if (keeper != null && !keeper.enabled)
            {
                keeper.enabled = true;
            }
            // AudioListener.pause is global, so clearing it resumes all game audio, not just the
            // kept listener.
            AudioListener.pause = false;
            DemoLog("audio listener guard | keep=" + (keeper != null ? keeper.gameObject.name : "(none)")
                + " | disabledExtras=" + disabled);
        }

        /// <summary>
        /// Plays a one-shot, fully spatial gunshot at the recorded shot position on a temporary
        /// GameObject that destroys itself after the clip ends. When no clip can be resolved, the
        /// warning is logged only once because the flag is set and never cleared here.
        /// </summary>
        private void PlayReplayGunshot(DemoShotEvent shot, string actorId)
        {
            AudioClip clip = ResolveReplayGunshotClip();
            if (clip == null)
            {
                if (!_replayGunshotWarningLogged)
                {
                    _replayGunshotWarningLogged = true;
                    DemoWarn("replay gunshot audio unavailable: no loaded weapon sound clip was found");
                }
                return;
            }

            GameObject audioObject = new GameObject(
                "SPTVFX Replay Gunshot Audio",
                typeof(AudioSource));
            audioObject.transform.position = (Vector3)shot.Position;
            AudioSource source = audioObject.GetComponent<AudioSource>();
            source.clip = clip;
            source.playOnAwake = false;
            // A spatialBlend of 1 makes the sound fully 3D; with logarithmic rolloff it plays at
            // full volume inside 2 m and fades out towards 350 m, and a Doppler level of 0 keeps
            // the pitch fixed.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2f;
            source.maxDistance = 350f;
            source.dopplerLevel = 0f;
            source.volume = 1f;
            source.Play();
            // The object lives for the clip length plus 0.1 s with a floor of 0.25 s: a 1.2 s clip
            // is destroyed after 1.3 s, and a 0.05 s clip after 0.25 s.
            Object.Destroy(audioObject, Mathf.Max(0.25f, clip.length + 0.1f));
        }

        /// <summary>
        /// Returns the cached clip if one was found earlier; otherwise it asks loaded
        /// WeaponSoundPlayer bodies for a clip first and then falls back to a name search over all
        /// loaded clips. A failed lookup leaves the cache null, so the search runs again on the
        /// next call.
        /// </summary>
        private AudioClip ResolveReplayGunshotClip()
        {
            if (_replayGunshotClip != null)
            {
                return _replayGunshotClip;
            }
            try
            {
                foreach (WeaponSoundPlayer sound in Resources.FindObjectsOfTypeAll<WeaponSoundPlayer>())
                {
                    AudioClip clip = sound?.Body?.PickSingleClip();
                    if (clip != null)
                    {
                        _replayGunshotClip = clip;
                        DemoLog("replay gunshot audio resolved from loaded WeaponSoundPlayer | clip=" + clip.name);
                        return clip;
                    }
                }
                // The fallback picks the first loaded clip between 0.025 s and 6 s long whose name
                // contains "shot" or "fire", ignoring case, in FindObjectsOfTypeAll order.
                _replayGunshotClip = Resources.FindObjectsOfTypeAll<AudioClip>()
                    .FirstOrDefault(clip => clip != null && clip.length > 0.025f && clip.length < 6f
                        && (clip.name.IndexOf("shot", StringComparison.OrdinalIgnoreCase) >= 0
                            || clip.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0));
                if (_replayGunshotClip != null)
                {
                    DemoLog("replay gunshot audio resolved from loaded clip fallback | clip="
                        + _replayGunshotClip.name);
                }
            }
            catch (Exception ex)
            {
                DemoWarn("replay gunshot audio lookup failed: " + ex.Message);
            }
            return _replayGunshotClip;
        }

        /// <summary>
        /// Evaluates every enabled track that has keys at the current playhead, then clears any
        /// weather or post-processing override that no track set this frame, and finally applies
        /// imported model animations and actor attachments.
        /// </summary>
        private void ApplyTimeline()
        {
            // The baseline environment must be captured before the first weather key is applied,
            // or RestorePlaybackEnvironment would restore the already-overridden state.
            EnsurePlaybackEnvironmentCaptured();
            // These flags record whether any track set an override during this pass; overrides
            // left over from earlier frames are cleared after the loop when no track set one.
            bool weatherOverrideActive = false;
            bool postFxOverrideActive = false;
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track == null || !track.Enabled || track.Keys == null || track.Keys.Count == 0)
                {
                    continue;
                }

                // Before the first key or after the last key, FindKeys returns the same key for
                // both ends with t = 0, so the track holds that key's value.
                FindKeys(track, _playhead, out DemoTimelineKey a, out DemoTimelineKey b, out float t);
                float eased = EvaluateEase(a, t);
                if (track.Kind == DemoTrackKind.Raid)
                {
                    // The Raid track value scales game time together with the playback speed and
                    // is clamped to 0.05–4. For example, keys of 1 and 2 at eased 0.5 give 1.5,
                    // which becomes 3 at speed 2; a value of 3 at speed 2 would be 6 and is
                    // clamped to 4.
                    Time.timeScale = Mathf.Clamp(Mathf.Lerp(a.Value, b.Value, eased) * _playbackSpeed, 0.05f, 4f);
                }
                else if (track.Kind == DemoTrackKind.Camera)
                {
                }
                else if (track.Kind == DemoTrackKind.Weather)
                {
                    SPTVFXEnvironmentState aState = DeserializeEnvironment(a);
                    // If the later key's payload cannot be read, it falls back to the earlier
                    // state, so the blend holds at key a instead of being dropped.
                    SPTVFXEnvironmentState bState = DeserializeEnvironment(b) ?? aState;
                    if (aState != null && bState != null)
                    {
                        // LerpInto writes into the reused _blendedEnvironmentState, which is then
                        // handed to both the environment controller and the atmosphere override.
                        SPTVFXEnvironmentState.LerpInto(
                            _blendedEnvironmentState,
                            aState,
                            bState,
                            eased);
                        MELVERIOEnvironmentController.ApplyState(
                            _blendedEnvironmentState);
                        SPTVFXAtmosphereController.SetPlaybackOverride(
                            _blendedEnvironmentState);
                        weatherOverrideActive = true;
                    }
                    else
                    {
                        // Weather keys without a readable state payload still drive the time of
                        // day through their plain Value.
                        MELVERIOEnvironmentController.SetTimeOfDay(
                            Mathf.Lerp(a.Value, b.Value, eased),
                            false);
                    }
                }
                else if (track.Kind == DemoTrackKind.PostProcessing)
                {
                    DemoPostFxState aState = DeserializePostFx(a);
                    // Same fallback as the weather track: a missing later payload makes the blend
                    // hold at key a.
                    DemoPostFxState bState = DeserializePostFx(b) ?? aState;
                    if (aState != null && bState != null)
                    {
                        DemoPostFxState.LerpInto(
                            _blendedPostFxState,
                            aState,
                            bState,
                            eased);
                        SPTVFXPrismFxController.SetPlaybackOverride(_blendedPostFxState);
                        postFxOverrideActive = true;
                    }
                }
                else if (track.Kind == DemoTrackKind.WorldObject)
                {
                    // A pending unkeyed adjustment of this object at the current time is kept on
                    // screen instead of being overwritten by the keyed pose.
                    if (ShouldPreserveWorldObjectAnimationPreview(track))
                    {
                        continue;
                    }
                    ApplyWorldObjectTrack(track, a, b, t, eased);
                }
            }

            if (!weatherOverrideActive)
            {
                SPTVFXAtmosphereController.ClearPlaybackOverride();
            }
            if (!postFxOverrideActive)
            {
                SPTVFXPrismFxController.ClearPlaybackOverride();
            }
            // These run on every evaluation, whether or not any track applied a value.
            SPTVFXWorldEditorController.ApplyImportedModelAnimations(_playhead);
            ApplyActorAttachments();
        }

        /// <summary>
        /// Re-applies only the object-related tracks, and only when a project is loaded, the replay
        /// world is ready and the project workspace is current. Drive sources and inactive route
        /// rigs are reset before the tracks are evaluated, and active drive sources are hidden
        /// afterwards, so each call starts from a clean state.
        /// </summary>
        private void ApplyWorldObjectTimeline()
        {
            if (_project?.Tracks == null || !_replayWorldReady || !CurrentWorkspaceIsProject)
            {
                return;
            }

            RestoreDriveSources();
            ResetInactiveRouteRigs(false);

            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                // Manual drive tracks are handled before the Enabled and Kind filter below, so one
                // that has keys is applied whatever its Enabled flag or Kind.
                if (DriveData.IsManual(track) && track.Keys?.Count > 0)
                {
                    ApplyDriveTrack(track);
                    continue;
                }
                if (track == null || !track.Enabled || track.Kind != DemoTrackKind.WorldObject
                    || track.Keys == null || track.Keys.Count == 0
                    || ShouldPreserveWorldObjectAnimationPreview(track))
                {
                    continue;
                }

                FindKeys(track, _playhead, out DemoTimelineKey a, out DemoTimelineKey b, out float t);
                ApplyWorldObjectTrack(track, a, b, t, EvaluateEase(a, t));
            }

            HideActiveDriveSources();
            SPTVFXWorldEditorController.ApplyImportedModelAnimations(_playhead);
        }

        /// <summary>
        /// Records the selected object and the current playhead as an unkeyed preview, but only
        /// when that object is currently animated. It then prompts the user to store the change as
        /// a key.
        /// </summary>
        private void MarkWorldObjectAnimationPreview()
        {
            string key = SPTVFXWorldEditorController.SelectedAnimationKey;
            bool isLight = SPTVFXWorldEditorController.SelectedAnimationIsLight;
            if (!IsWorldObjectAnimationActive(key, isLight))
            {
                return;
            }

            _worldObjectPreviewKey = key;
            _worldObjectPreviewIsLight = isLight;
            _worldObjectPreviewTime = _playhead;
            SetStatus("unkeyed object changes at " + FormatTime(_playhead));
            ShowEditorNotification("Object adjusted. Press ADD KEY or UPDATE KEY to save the animation change.", false);
        }

        /// <summary>
        /// Returns true only while the playhead stays within 0.001 s of the preview time and the
        /// track targets the previewed object. For example, a preview made at 5.000 is kept at
        /// 5.0005 but cleared at 5.01, so scrubbing away throws away an unkeyed change.
        /// </summary>
        private bool ShouldPreserveWorldObjectAnimationPreview(DemoTimelineTrack track)
        {
            if (track == null || string.IsNullOrEmpty(_worldObjectPreviewKey))
            {
                return false;
            }
            if (Mathf.Abs(_playhead - _worldObjectPreviewTime) > 0.001f)
            {
                ClearWorldObjectAnimationPreview();
                return false;
            }
            return track.TargetIsLight == _worldObjectPreviewIsLight
                && string.Equals(track.TargetKey, _worldObjectPreviewKey, StringComparison.Ordinal);
        }

        private void ClearWorldObjectAnimationPreview()
        {
            _worldObjectPreviewKey = string.Empty;
            _worldObjectPreviewIsLight = false;
            // Emptying the key is what turns the preview check off; a NaN time on its own would
            // not, because the comparison against NaN is false and would not trigger the clear.
            _worldObjectPreviewTime = float.NaN;
        }

        /// <summary>
        /// Static, so drive and route tracks reach the live controller through _instance. A route
        /// track whose ApplyRouteTrack call returns false falls through to normal keyframe
        /// interpolation.
        /// </summary>
        private static void ApplyWorldObjectTrack(
            DemoTimelineTrack track,
            DemoTimelineKey a,
            DemoTimelineKey b,
            float t,
            float eased)
        {
            if (DriveData.IsManual(track) && _instance != null) { _instance.ApplyDriveTrack(track); return; }
            if (track.Route != null && _instance != null && _instance.ApplyRouteTrack(track)) return;
            Vector3 position = EvaluateMotionPosition(track, a, b, eased);
            // The unclamped slerp and the unclamped lerps below let custom Bezier eases that
            // overshoot 0–1 carry the pose past either key.
            Quaternion rotation = Quaternion.SlerpUnclamped((Quaternion)a.Rotation, (Quaternion)b.Rotation, eased);
            // The travel direction comes from a central difference of the motion path at eased ±
            // 0.005, clamped to 0–1, so at either end of the segment the difference is one-sided.
            if (track.OrientToMotionPath && track.Keys.Count > 1)
            {
                const float derivativeStep = 0.005f;
                float behind = Mathf.Clamp01(eased - derivativeStep);
                float ahead = Mathf.Clamp01(eased + derivativeStep);
                Vector3 direction = EvaluateMotionPosition(track, a, b, ahead)
                    - EvaluateMotionPosition(track, a, b, behind);
                // A near-zero direction, for example when both keys share a position, keeps the
                // slerped key rotation, because LookRotation needs a non-zero vector.
                if (direction.sqrMagnitude > 0.0000001f)
                {
                    // The heading is applied first, then the user rotation offset, then the bank,
                    // which is a roll around the object's local forward axis.
                    rotation = Quaternion.LookRotation(direction.normalized, Vector3.up)
                        * Quaternion.Euler((Vector3)track.MotionRotationOffset)
                        * Quaternion.AngleAxis(track.MotionBank, Vector3.forward);
                }
            }
            Vector3 scale = Vector3.LerpUnclamped((Vector3)a.Scale, (Vector3)b.Scale, eased);
            // Visibility switches rather than blends and uses the raw fraction t, so key b's flag
            // takes over only once the segment is complete.
            bool visible = t >= 1f ? b.Visible : a.Visible;
            SPTVFXWorldEditorController.ApplyAnimationPose(
                track.TargetKey,
                track.TargetPath,
                track.TargetName,
                track.TargetIsLight,
                position,
                rotation,
                scale,
                visible);
            if (track.TargetIsLight)
            {
                bool lightEndpoint = t >= 1f;
                SPTVFXWorldEditorController.ApplyAnimationLightState(
                    track.TargetKey,
                    GetKeyLightState(a),
                    GetKeyLightState(b),
                    eased,
                    lightEndpoint);
                // The flicker on/off flag, the preset and the seed switch at the segment end like
                // visibility, while the amount and the speed blend with the eased fraction.
                SPTVFXWorldEditorController.ApplyAnimationLightFlicker(
                    track.TargetKey,
                    lightEndpoint ? b.LightFlickerEnabled : a.LightFlickerEnabled,
                    lightEndpoint ? b.LightFlickerPreset : a.LightFlickerPreset,
                    Mathf.LerpUnclamped(a.LightFlickerAmount, b.LightFlickerAmount, eased),
                    Mathf.LerpUnclamped(a.LightFlickerSpeed, b.LightFlickerSpeed, eased),
                    lightEndpoint ? b.LightFlickerSeed : a.LightFlickerSeed);
            }
        }

        /// <summary>
        /// Returns a straight lerp unless smooth motion is enabled, the track has at least three
        /// keys and a and b are distinct keys. In that case it evaluates a Catmull-Rom segment
        /// between a and b, using the neighbouring keys as tangents.
        /// </summary>
        private static Vector3 EvaluateMotionPosition(
            DemoTimelineTrack track,
            DemoTimelineKey a,
            DemoTimelineKey b,
            float t)
        {
            Vector3 pointA = (Vector3)a.Position;
            Vector3 pointB = (Vector3)b.Position;
            if (!track.SmoothMotionPath || track.Keys == null || track.Keys.Count < 3
                || ReferenceEquals(a, b))
            {
                return Vector3.LerpUnclamped(pointA, pointB, t);
            }

            // A key that is not found in the track's list falls back to a straight lerp.
            int index = track.Keys.IndexOf(a);
            if (index < 0)
            {
                return Vector3.LerpUnclamped(pointA, pointB, t);
            }

            Vector3 previous = index > 0 ? (Vector3)track.Keys[index - 1].Position : pointA;
            // At the first or last segment the missing neighbour is replaced by the endpoint
            // itself. Substituting t = 1 into the formula below reduces it to pointB, and t = 0
            // gives pointA, so the curve passes through every key.
            Vector3 next = index + 2 < track.Keys.Count
                ? (Vector3)track.Keys[index + 2].Position
                : pointB;
            float t2 = t * t;
            float t3 = t2 * t;
            // Catmull-Rom keeps all four editable key positions in the preview curve.
            return 0.5f * (
                (2f * pointA)
                + (-previous + pointB) * t
                + (2f * previous - 5f * pointA + 4f * pointB - next) * t2
                + (-previous + 3f * pointA - 3f * pointB + next) * t3);
        }

        /// <summary>
        /// Takes the snapshot only once per playback. The flag is set only when the capture
        /// returned a state, so a null capture is tried again on the next call.
        /// </summary>
        private void EnsurePlaybackEnvironmentCaptured()
        {
            if (_capturedPlaybackEnvironment)
            {
                return;
            }
            _prePlaybackEnvironment = MELVERIOEnvironmentController.CaptureCurrentState();
            _prePlaybackWeatherWasOverridden =
                MELVERIOEnvironmentController.IsWeatherOverrideActive();
            _capturedPlaybackEnvironment = _prePlaybackEnvironment != null;
        }

        /// <summary>
        /// Always clears the camera filter preview and both playback overrides, even when nothing
        /// was captured. The captured state is re-applied, and the weather override is released
        /// only if it was not already active before playback, so an override the user had set
        /// beforehand is kept.
        /// </summary>
        private void RestorePlaybackEnvironment()
        {
            CameraFilterConfig.Preview = false;
            SPTVFXPrismFxController.ClearPlaybackOverride();
            SPTVFXAtmosphereController.ClearPlaybackOverride();
            if (!_capturedPlaybackEnvironment || _prePlaybackEnvironment == null)
            {
                return;
            }
            MELVERIOEnvironmentController.ApplyState(_prePlaybackEnvironment);
            if (!_prePlaybackWeatherWasOverridden)
            {
                MELVERIOEnvironmentController.ReleaseWeatherOverride();
            }
            // Resetting the flag makes the next playback take a fresh baseline.
            _prePlaybackEnvironment = null;
            _capturedPlaybackEnvironment = false;
        }

        /// <summary>
        /// Binary search over keys that must already be sorted by Time, which
        /// AddWorldObjectKeyAtPlayhead keeps by re-sorting after each edit. The loop keeps
        /// keys[low].Time &lt;= time &lt; keys[high].Time. With keys at 0, 2 and 5 and a time of 3,
        /// the search settles on low = 1 and high = 2, so a is the key at 2, b is the key at 5 and
        /// t = 1/3.
        /// </summary>
        private static void FindKeys(
            DemoTimelineTrack track,
            float time,
            out DemoTimelineKey a,
            out DemoTimelineKey b,
            out float t)
        {
            List<DemoTimelineKey> keys = track.Keys;
            t = 0f;
            if (keys == null || keys.Count == 0)
            {
                a = b = null;
                return;
            }
            if (time <= keys[0].Time)
            {
                a = b = keys[0];
                return;
            }
            if (time >= keys[keys.Count - 1].Time)
            {
                a = b = keys[keys.Count - 1];
                return;
            }

            int low = 0;
            int high = keys.Count - 1;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (keys[middle].Time <= time)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }
            a = keys[low];
            b = keys[high];
            // The 0.0001 floor avoids a division by zero when two neighbouring keys share the same
            // time.
            float span = Mathf.Max(0.0001f, b.Time - a.Time);
            t = Mathf.Clamp01((time - a.Time) / span);
        }

        /// <summary>
        /// The ease stored on the earlier key shapes the whole segment up to the next key. Hold
        /// returns 0, so the value stays at key a until the next key is reached. For EaseInOut, t =
        /// 0.25 gives 0.125 and t = 0.75 gives 1 − 0.5² × 0.5 = 0.875.
        /// </summary>
        private static float EvaluateEase(DemoTimelineKey key, float t)
        {
            switch (key.Ease)
            {
                case DemoEase.SmoothStep: return t * t * (3f - 2f * t);
                case DemoEase.EaseIn: return t * t;
                case DemoEase.EaseOut: return 1f - (1f - t) * (1f - t);
                case DemoEase.EaseInOut: return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f;
                case DemoEase.Hold: return 0f;
                case DemoEase.CustomBezier: return CubicBezier(t, key.InHandle.y, key.OutHandle.y);
                default: return t;
            }
        }

        /// <summary>
        /// Cubic Bernstein curve with fixed ends 0 and 1 and the two handle heights as middle
        /// control values; t is used directly as the curve parameter. With both heights at 0 it
        /// reduces to t³, so t = 0.5 gives 0.125.
        /// </summary>
        private static float CubicBezier(float t, float y1, float y2)
        {
            float omt = 1f - t;
            return 3f * omt * omt * t * y1 + 3f * omt * t * t * y2 + t * t * t;
        }

        /// <summary>
        /// Matches a WorldObject track by the selected target key, compared ordinally, and by its
        /// light flag, and returns the first match or null when nothing is selected.
        /// </summary>
        private DemoTimelineTrack GetSelectedWorldObjectAnimationTrack()
        {
            if (_project?.Tracks == null)
            {
                return null;
            }
            string key = SPTVFXWorldEditorController.SelectedAnimationKey;
            bool isLight = SPTVFXWorldEditorController.SelectedAnimationIsLight;
            return string.IsNullOrEmpty(key)
                ? null
                : _project.Tracks.FirstOrDefault(value => value != null
                    && value.Kind == DemoTrackKind.WorldObject
                    && value.TargetIsLight == isLight
                    && string.Equals(value.TargetKey, key, StringComparison.Ordinal));
        }

        /// <summary>
        /// Creates or updates a key at the playhead from the selected object's current local pose.
        /// With existingTrackOnly set, it works silently: no notifications and no undo step, it
        /// never creates a track, and it ends with a light timeline rebuild instead of a full
        /// refresh. Returns true only when a key was written.
        /// </summary>
        private bool AddWorldObjectKeyAtPlayhead(
            bool existingTrackOnly,
            DemoTimelineTrack requestedTrack = null)
        {
            if (_project == null || !_replayWorldReady || !CurrentWorkspaceIsProject)
            {
                return false;
            }
            SPTVFXWorldEditorController.AnimationTargetSnapshot target =
                SPTVFXWorldEditorController.GetSelectedAnimationTarget(!existingTrackOnly);
            if (target == null)
            {
                if (!existingTrackOnly)
                {
                    ShowDemoNotification(
                        "Select one map object or cinematic light before adding an object key.",
                        true);
                }
                return false;
            }
            // A requested track must target the selected object with the same light flag, or the
            // call fails without writing anything.
            if (requestedTrack != null && (requestedTrack.Kind != DemoTrackKind.WorldObject
                || requestedTrack.TargetIsLight != target.IsLight
                || !string.Equals(requestedTrack.TargetKey, target.Key, StringComparison.Ordinal)))
            {
                if (!existingTrackOnly)
                {
                    ShowDemoNotification("Select the object owned by this animation track first.", true);
                }
                return false;
            }

            DemoTimelineTrack track = requestedTrack
                ?? _project.Tracks.FirstOrDefault(value => value != null
                    && value.Kind == DemoTrackKind.WorldObject
                    && value.TargetIsLight == target.IsLight
                    && string.Equals(value.TargetKey, target.Key, StringComparison.Ordinal));
            // Manual drive tracks take their motion from recorded takes, so keys cannot be added
            // to them here.
            if (DriveData.IsManual(track))
            {
                if (!existingTrackOnly) ShowEditorNotification("Driving motion comes from its take. Enter to record another, or drag a take marker to move it in time.", false);
                return false;
            }
            // A key within 0.001 s of the playhead counts as the same key and is updated rather
            // than duplicated.
            DemoTimelineKey existing = track?.Keys?.FirstOrDefault(
                value => Mathf.Abs(value.Time - _playhead) < 0.001f);
            if (!existingTrackOnly)
            {
                // The undo state is pushed before anything is changed, so undo brings back the
                // project as it was before this edit.
                PushTimelineUndoState(
                    (existing == null ? "Add Key " : "Update Key ")
                        + "\"" + (string.IsNullOrEmpty(target.Name) ? "Object" : target.Name) + "\"",
                    true);
            }
            if (track == null)
            {
                if (existingTrackOnly)
                {
                    return false;
                }
                track = new DemoTimelineTrack
                {
                    Name = "OBJECT: " + (string.IsNullOrEmpty(target.Name) ? "UNNAMED" : target.Name),
                    Kind = DemoTrackKind.WorldObject,
                    Enabled = true,
                    TargetKey = target.Key,
                    TargetPath = target.Path,
                    TargetName = target.Name,
                    TargetIsLight = target.IsLight
                };
                _project.Tracks.Add(track);
            }
            else
            {
                // Path and name are refreshed from the current selection so the track keeps
                // pointing at the object's present location.
                track.TargetPath = target.Path;
                track.TargetName = target.Name;
            }

            DemoTimelineKey key = existing ?? track.Keys.FirstOrDefault(value =>
                Mathf.Abs(value.Time - _playhead) < 0.001f);
            bool created = key == null;
            if (key == null)
            {
                key = new DemoTimelineKey
                {
                    Time = _playhead,
                    Ease = DemoEase.Linear
                };
                track.Keys.Add(key);
            }
            // Local pose values are stored, matching what ApplyAnimationPose receives during
            // evaluation.
            key.Position = (DemoVector3)target.LocalPosition;
            key.Rotation = (DemoQuaternion)target.LocalRotation;
            key.Scale = (DemoVector3)target.LocalScale;
            key.Visible = target.Visible;
            key.LightFlickerEnabled = target.FlickerEnabled;
            key.LightFlickerPreset = target.FlickerPreset;
            key.LightFlickerAmount = target.FlickerAmount;
            key.LightFlickerSpeed = target.FlickerSpeed;
            key.LightFlickerSeed = target.FlickerSeed;
            if (target.IsLight)
            {
                // Only light targets write the payload; keys of other objects keep whatever
                // payload they already had.
                key.Payload = target.LightPayload;
            }
            // Re-sorting keeps the key order that FindKeys' binary search depends on.
            track.Keys.Sort((left, right) => left.Time.CompareTo(right.Time));
            _selectedTrack = _project.Tracks.IndexOf(track);
            _selectedKey = key;
            _selectedKeyTrack = track;
            // The adjustment is now stored as a key, so the pending preview for this object is
            // dropped and evaluation applies the key again.
            if (string.Equals(_worldObjectPreviewKey, target.Key, StringComparison.Ordinal)
                && _worldObjectPreviewIsLight == target.IsLight)
            {
                ClearWorldObjectAnimationPreview();
            }
            if (!existingTrackOnly)
            {
                _objectTimelineView = true;
                int trackIndex = GetWorldObjectAnimationTracks().IndexOf(track);
                // Object tracks are paged four at a time: the track at index 9 in the list lands
                // on page 2.
                _objectTimelinePage = trackIndex < 0 ? 0 : trackIndex / 4;
            }
            MarkProjectEdited();
            string label = (created
                ? "Object key added for "
                : "Object key updated for ")
                + target.Name + " at " + FormatTime(_playhead) + ".";
            if (existingTrackOnly)
            {
                SetStatus(label);
                RebuildTimeline();
                RefreshTimeOnly();
            }
            else
            {
                track.Enabled = true;
                RefreshAll(label);
                ShowEditorNotification(label, false);
            }
            return true;
        }

        /// <summary>
        /// Syncs the timeline selection with the object selected in the world editor. The selected
        /// key is dropped when it belongs to a different track, and in object view the selection
        /// and the page move to the matching track before everything is refreshed.
        /// </summary>
        private void RefreshWorldObjectSelectionTrack()
        {
            if (_project?.Tracks == null || _canvasObject == null)
            {
                return;
            }
            string key = SPTVFXWorldEditorController.SelectedAnimationKey;
            bool isLight = SPTVFXWorldEditorController.SelectedAnimationIsLight;
            DemoTimelineTrack track = _project.Tracks.FirstOrDefault(value => value != null
                && value.Kind == DemoTrackKind.WorldObject
                && value.TargetIsLight == isLight
                && string.Equals(value.TargetKey, key, StringComparison.Ordinal));
            if (!ReferenceEquals(_selectedKeyTrack, track))
            {
                _selectedKey = null;
                _selectedKeyTrack = null;
            }
            if (_objectTimelineView && track != null)
            {
                _selectedTrack = _project.Tracks.IndexOf(track);
                int trackIndex = GetWorldObjectAnimationTracks().IndexOf(track);
                if (trackIndex >= 0)
                {
                    _objectTimelinePage = trackIndex / 4;
                }
            }
            RefreshAll();
        }
        /// <summary>
        /// Repoints non-light WorldObject and ObjectSpeed tracks from oldKey to newKey and updates
        /// their path and name. Empty or identical keys make it a no-op, light tracks are left
        /// alone, and the project is marked edited only when at least one track changed.
        /// </summary>
        private void MigrateWorldObjectTracks(
            string oldKey,
            string newKey,
            string path,
            string name)
        {
            if (_project?.Tracks == null || string.IsNullOrEmpty(oldKey)
                || string.IsNullOrEmpty(newKey) || string.Equals(oldKey, newKey, StringComparison.Ordinal))
            {
                return;
            }

            bool changed = false;
            foreach (DemoTimelineTrack track in _project.Tracks.Where(value =>
                value != null
                && (value.Kind == DemoTrackKind.WorldObject || value.Kind == DemoTrackKind.ObjectSpeed)
                && !value.TargetIsLight
                && string.Equals(value.TargetKey, oldKey, StringComparison.Ordinal)))
            {
                track.TargetKey = newKey;
                track.TargetPath = path;
                track.TargetName = name;
                changed = true;
            }
            if (changed)
            {
                MarkProjectEdited();
            }
        }
    }
}
