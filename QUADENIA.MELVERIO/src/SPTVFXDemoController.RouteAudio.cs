/*
 * Switches the open replay or project and plays engine and wind sound for vehicles that follow
 * routes. RequestReplaySwitch checks whether a switch may start, sets _workspaceSwitchInProgress
 * and a cancellation source, and hands off to RunReplaySwitch. RunReplaySwitch runs save, close
 * and open steps through ReplaySwitchSequence.Run with one shared token. On the audio side,
 * UpdateRouteAudio checks RouteAudioRunning and then UpdateRouteAudioVoices keeps
 * _routeAudioVoices keyed by track TargetKey, creating, retuning and destroying voices. The same
 * file builds the route sound inspector and refreshes its readout from the same
 * RouteAudioData.Sample call used for playback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comfort.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Polls the startup task at most maxTicks + 1 times. Each pass first checks stillCurrent,
        /// then completion, and otherwise reports progress and awaits tick. Example: with maxTicks
        /// = 2 it checks at attempts 0, 1 and 2, calls progress(0) and progress(1), and ticks
        /// twice; if the task is still running at attempt 2 it throws TimeoutException. With
        /// maxTicks = 0 there is one check and no tick.
        /// </summary>
        private static async Task WaitForDedicatedHostStartup(Task startup, Func<bool> stillCurrent, Func<bool> hostStarted, Func<Task> tick, Action<int> progress, int maxTicks)
        {
            if (startup == null)
                throw new ArgumentNullException(nameof(startup));
            if (maxTicks < 0)
                throw new ArgumentOutOfRangeException(nameof(maxTicks));

            for (int attempt = 0; attempt <= maxTicks; attempt++)
            {
                if (!stillCurrent())
                    throw new OperationCanceledException("Replay launch was cancelled.");
                if (startup.IsCompleted)
                {
                    // Awaiting the finished task rethrows its fault or cancellation. A startup
                    // that completes normally must also report hostStarted, or it counts as a
                    // failure.
                    await startup;
                    if (!hostStarted())
                        throw new InvalidOperationException("Replay host startup ended without a started raid.");
                    return;
                }
                // Leaves before the final tick so the timeout is not delayed by one extra wait.
                if (attempt == maxTicks)
                    break;
                progress?.Invoke(attempt);
                await tick();
            }

            throw new TimeoutException("Replay host did not finish initializing in time.");
        }

        /// <summary>
        /// False when no controller instance exists. Otherwise it needs a project, a ready world,
        /// no world load in progress and no recording.
        /// </summary>
        public static bool CanOpenWorkspace =>
            _instance != null && WorkspaceSessionAvailable(_instance._project != null, _instance._replayWorldReady, _instance._replayWorldLoading, _instance._recording);
        internal static bool WorkspaceSessionAvailable(bool project, bool ready, bool loading, bool recording)
        {
            return project && ready && !loading && !recording;
        }

        /// <summary>
        /// Stricter than WorkspaceSessionAvailable: the controller must also be in dedicated demo
        /// host mode with its session started.
        /// </summary>
        private bool CanSwitchReplay =>
            _project != null &&
            _replayWorldReady &&
            !_replayWorldLoading &&
            _hostMode == DemoHostMode.DedicatedDemo &&
            _dedicatedSessionStarted &&
            !_recording;
        /// <summary>
        /// An empty string means the Library may open. An in-progress switch takes precedence;
        /// otherwise the reason falls back to ProjectLoadBlockReason whenever switching is not
        /// allowed.
        /// </summary>
        public static string LibraryOpenBlockReason
        {
            get
            {
                if (_instance?._workspaceSwitchInProgress == true)
                    return "Saving and switching projects…";
                return _instance?.CanSwitchReplay == true
                    ? string.Empty
                    : ProjectLoadBlockReason;
            }
        }
        /// <summary>
        /// Returns true when a switch has started or the path is already open, and false otherwise.
        /// When CanSwitchReplay is false it returns without a notification. projects chooses
        /// whether to search the project list or the demo list.
        /// </summary>
        private bool RequestReplaySwitch(string path, bool projects)
        {
            if (_workspaceSwitchInProgress || _saveInProgress || _loadInProgress || _exporting || DriveRecording)
            {
                ShowDemoNotification("Finish the current recording, save, load or export before switching projects.", true);
                return false;
            }
            if (!CanSwitchReplay)
                return false;

            // Takes the first entry whose path matches, ignoring case.
            DemoFileMetadata selected = (projects ? _projectFiles : _demoFiles)
                .Find(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase));
            if (selected == null || selected.MetadataPending || !selected.Replayable || !File.Exists(selected.Path))
            {
                ShowDemoNotification("The selected recording or project is not ready. Refresh the Library and try again.", true);
                return false;
            }
            // Reopening the current path only brings the window forward; nothing is saved or
            // closed.
            if (string.Equals(path, _lastLoadPath, StringComparison.OrdinalIgnoreCase))
            {
                SetWindowVisible(true);
                ShowDemoNotification("This recording or project is already open.", false);
                return true;
            }
            // Animator edits and unkeyed previews would be lost, so they block the switch.
            if (_animatorOpen || _poseDirty || !string.IsNullOrEmpty(_worldObjectPreviewKey))
            {
                ShowDemoNotification("Save and close the animator, and add/update keys for unkeyed previews before switching projects.", true);
                return false;
            }

            // Set before the async work starts, so a second request is rejected by the first
            // check. RunReplaySwitch's finally clears it and disposes the token source.
            _workspaceSwitchInProgress = true;
            _workspaceSwitchCancellation = new CancellationTokenSource();
            RunReplaySwitch(selected, projects, _workspaceSwitchCancellation.Token);
            return true;
        }

        /// <summary>
        /// async void, so every failure is handled inside and the caller never awaits it. opened
        /// becomes true only after the new world is ready at the requested path. Both a cancelled
        /// return and a failure still pass through finally, which resets the switch state.
        /// </summary>
        private async void RunReplaySwitch(DemoFileMetadata selected, bool projects, CancellationToken cancellation)
        {
            string path = selected.Path;
            bool opened = false;
            try
            {
                await ReplaySwitchSequence.Run(
                    () => SaveReplayBeforeSwitch(cancellation),
                    () => CloseReplayBeforeSwitch(cancellation),
                    async () =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    // 0.15 is the loading bar fraction for this step. The save step uses 0.04 and
                    // the close step 0.10.
                    ShowDemoLoading("OPENING PROJECT", Path.GetFileNameWithoutExtension(path), 0.15f, ResolveDemoLoadingMapHint(path));
                    await WatchSelectedDemoAsync(path, projects, selected);
                    // this != null uses Unity's overloaded equality, which turns false once the
                    // component is destroyed. Loading is polled every 50 ms.
                    while (this != null && _replayWorldLoading)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        await Task.Delay(50);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    // The check against _lastLoadPath catches a load that finished but opened
                    // something else.
                    if (this == null || !_replayWorldReady ||
                        !string.Equals(_lastLoadPath, path, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "The selected replay could not start. The previous project has been saved.");
                    opened = true;
                }, cancellation);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends without a notification. The finally block still clears the
                // flag and hides the loading screen.
                return;
            }
            catch (Exception error)
            {
                if (this != null)
                {
                    _lastOperationMessage = "Project switch stopped: " + error.Message;
                    DemoError("project switch failed | selected=" + path,
                              error);
                    ShowDemoNotification(_lastOperationMessage, true);
                    SetStatus(_lastOperationMessage);
                }
            }
            finally
            {
                if (this != null)
                {
                    _workspaceSwitchInProgress = false;
                    _workspaceSwitchCancellation?.Dispose();
                    _workspaceSwitchCancellation = null;
                    // The loading screen is hidden here only when the open step did not complete.
                    if (!opened)
                        HideDemoLoading();
                }
            }
        }

        /// <summary>
        /// Stops playback, ensures a working project exists and flushes world editor edits before
        /// saving. Both the flush and the save must return true. Because saving may continue in the
        /// background, it waits for _saveInProgress to clear. A validation error, or a project
        /// still marked dirty afterwards, throws IOException; the validation message is used when
        /// there is one.
        /// </summary>
        private async Task SaveReplayBeforeSwitch(CancellationToken cancellation)
        {
            _playing = false;
            ShowDemoLoading("SAVING CURRENT PROJECT", "Keeping your current work before switching",
                0.04f, _project.MapId);
            await EnsureWorkingProject(cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (!SPTVFXWorldEditorController.FlushPendingEdits() || !SaveCurrentProject())
                throw new InvalidOperationException("Current project could not be saved. " + LastOperationMessage);
            while (_saveInProgress)
            {
                cancellation.ThrowIfCancellationRequested();
                await Task.Delay(50);
            }
            cancellation.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(_lastValidationError) || _projectDirty)
                throw new IOException(string.IsNullOrEmpty(_lastValidationError)
                    ? "The project still has unsaved changes."
                    : _lastValidationError);
        }

        /// <summary>
        /// ExitDemoMode is expected to provide _dedicatedExitCompletion; if it is null, the
        /// shutdown is treated as not started. The bool result of that task is awaited but not
        /// inspected. Afterwards it polls ProjectLoadBlockReason every 50 ms until it is empty,
        /// giving up after 90 seconds.
        /// </summary>
        private async Task CloseReplayBeforeSwitch(CancellationToken cancellation)
        {
            ShowDemoLoading("CLOSING CURRENT REPLAY",
                "Waiting for Tarkov to finish session cleanup", 0.10f, _project.MapId);
            ExitDemoMode();
            Task<bool> confirmed = _dedicatedExitCompletion == null ? null : _dedicatedExitCompletion.Task;
            if (confirmed == null)
                throw new InvalidOperationException("Replay shutdown could not start.");
            await confirmed;
            cancellation.ThrowIfCancellationRequested();
            // realtimeSinceStartup ignores Time.timeScale, so the 90 s limit is real time even
            // during slowed playback.
            float started = Time.realtimeSinceStartup;
            while (!string.IsNullOrEmpty(ProjectLoadBlockReason))
            {
                cancellation.ThrowIfCancellationRequested();
                if (Time.realtimeSinceStartup - started > 90f)
                    throw new TimeoutException("The previous session still owns the game. Your project is saved.");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Builds one row with a preset menu button, a degrees field and a degree sign. presets
        /// starts as null so the click lambda can refer to its own button. Typed values are read
        /// with invariant culture and accepted only from 0.1 to 180. After each edit, accepted or
        /// not, the field is rewritten from RotationSnap.Angle. For example, typing 200 shows the
        /// notification and the field reverts to the current angle.
        /// </summary>
        private void BuildRotationSnap(Transform parent, float x, float y)
        {
            RectTransform row = Top("Shift rotation snap", parent, x, y, 202f, BoneCamRowHeight);
            Button presets = null;
            presets = Button(row, "Shift snap ▾", 0f, 0f, 120f, 28f, () =>
            {
                SPTVFXChoiceMenu.Show((RectTransform)presets.transform, _font,
                    new float[] { 1f, 5f, 10f, 15f, 22.5f, 30f, 45f, 60f, 75f, 90f, 120f, 180f }
                        .Select(v => Choice(
                            v.ToString("0.##", CultureInfo.InvariantCulture) + "°", () => RotationSnap.Set(v))));
            }, false, false);
            TMP_InputField input = TextInput(row, "degrees", 126f, 0f, 60f, 28f);
            // The label component is attached to the row and given the input before its first
            // Refresh.
            RotationSnapLabel label = row.gameObject.AddComponent<RotationSnapLabel>();
            label.Field = input;
            label.Refresh();
            input.onEndEdit.AddListener(text =>
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float degrees) &&
                    degrees >= 0.1f && degrees <= 180f)
                    RotationSnap.Set(degrees);
                else
                    ShowEditorNotification("Snap angle must be between 0.1° and 180°.", true);
                input.SetTextWithoutNotify(RotationSnap.Angle.ToString("0.##", CultureInfo.InvariantCulture));
            });
            Text("Degrees", row, "°", 12, FontStyle.Normal, TextColor, 190f, 0f, 12f, AnimatorRowHeight + 2f);
        }

        /// <summary>
        /// During export, sound follows _routeExportAudioActive rather than the playing flag. In
        /// both cases it needs a ready world and a project workspace.
        /// </summary>
        private bool RouteAudioRunning()
        {
            return _replayWorldReady && CurrentWorkspaceIsProject && (_exporting ? _routeExportAudioActive : _playing);
        }

        /// <summary>
        /// Each source starts silent and fully 3D, with linear rolloff from 3 m, no Doppler and
        /// priority 180 (Unity treats 0 as highest and 256 as lowest). maxDistance is set later
        /// from the route's range. When BetterAudio has not been instantiated, Resolve receives
        /// null.
        /// </summary>
        private AudioSource CreateVehicleEffect(
            GameObject root,
            string name,
            bool loop)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.volume = 0f;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.dopplerLevel = 0f;
            source.priority = 180;
            source.outputAudioMixerGroup = VehicleAudioRouting.Resolve(
                Singleton<BetterAudio>.Instantiated ? Singleton<BetterAudio>.Instance.Master : null);
            return source;
        }

        /// <summary>
        /// The voice root is parented to the controller. If any step throws, the root is destroyed
        /// so no half-built voice remains. Wind is created first because SetVehicleSound reads its
        /// mixer group and assigns its clip.
        /// </summary>
        private RouteAudioVoice CreateRouteAudioVoice(DemoRouteEngineProfile profile, DemoDriveSound sound)
        {
            RouteAudioVoice voice = new RouteAudioVoice();
            voice.Root = new GameObject("SPTVFX Vehicle Sound");
            voice.Root.transform.SetParent(transform, false);
            try
            {
                voice.Wind = CreateVehicleEffect(voice.Root, "RES2 wind", true);
                SetVehicleSound(voice, profile, sound);
                return voice;
            }
            catch
            {
                Object.Destroy(voice.Root);
                throw;
            }
        }

        /// <summary>
        /// The RES2 voice is rebuilt only when none exists or the drive sound changes. A profile
        /// change alone just updates the field. Wind is stopped before its clip is swapped;
        /// UpdateVehicleSound restarts it.
        /// </summary>
        private void SetVehicleSound(RouteAudioVoice voice, DemoRouteEngineProfile profile, DemoDriveSound sound)
        {
            if (voice.Res2 == null || voice.Sound != sound)
            {
                if (voice.Res2 != null)
                    voice.Res2.Dispose();
                voice.Res2 = new DriveRes2Voice(
                    voice.Root.transform, GetRes2Bank(sound), LoadRes2Clip,
                    voice.Wind.outputAudioMixerGroup);
                voice.Wind.Stop();
                voice.Wind.clip = voice.Res2.Bank.Clips["windNoiseClip"];
            }
            voice.Profile = profile;
            voice.Sound = sound;
        }

        /// <summary>
        /// Wind volume is clamp01(0.4 × Volume × state.Wind). For example, Volume 1 and Wind 0.5
        /// give 0.2. Setting Playing makes the next call pass reset = false.
        /// </summary>
        private void UpdateVehicleSound(
            RouteAudioVoice voice,
            RouteAudioState state,
            DemoDriveFrame frame,
            DemoRouteAudio audio,
            double elapsed,
            bool reset)
        {
            voice.Res2.Update(state, frame, audio, elapsed, _playbackSpeed, _replayAudioListener, reset);
            voice.Wind.volume = Mathf.Clamp01(0.40f * audio.Volume * state.Wind);
            // Pitch follows playback speed, so wind is scaled along with sped-up or slowed
            // playback.
            voice.Wind.pitch = _playbackSpeed;
            voice.Wind.maxDistance = audio.Range;
            if (!voice.Wind.isPlaying) voice.Wind.Play();
            voice.Playing = true;
        }

        /// <summary>
        /// When audio should not run, voices are stopped but kept for reuse. After any exception
        /// from the voice pass, _routeAudioFailed stays set until ClearRouteAudio, so route voices
        /// stay silent while drive audio keeps updating.
        /// </summary>
        private void UpdateRouteAudio()
        {
            if (!RouteAudioRunning() || _project?.Tracks == null)
            {
                StopRouteAudio();
                ReportVehicleAudioState();
                return;
            }
            if (!_routeAudioFailed)
            {
                try
                {
                    UpdateRouteAudioVoices();
                }
                catch (Exception exception)
                {
                    foreach (RouteAudioVoice item in _routeAudioVoices.Values)
                        StopRouteVoice(item);
                    _routeAudioFailed = true;
                    DemoWarn("Route sound unavailable: " + exception.Message);
                }
            }
            UpdateDriveAudio();
            ReportVehicleAudioState();
        }

        private void UpdateRouteAudioVoices()
        {
            // _routeAudioSeen collects this pass's keys so voices whose tracks dropped out can be
            // destroyed at the end.
            _routeAudioSeen.Clear();
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                // A track needs an enabled world object route with audible sound, at least two
                // keys, and must not be the route being edited.
                if (track == null || track.Kind != DemoTrackKind.WorldObject || !track.Enabled || track.TargetIsLight ||
                    track.Route == null || !track.Route.Enabled ||
                    track.Route.Audio == null || !track.Route.Audio.Enabled || track.Route.Audio.Volume <= 0f ||
                    track.Keys == null || track.Keys.Count < 2 || track.TargetKey == _routeEditingTarget ||
                    ShouldPreserveWorldObjectAnimationPreview(track))
                    continue;
                Transform vehicle = SPTVFXWorldEditorController.ResolveRouteTarget(track);
                // Vehicles that are inactive or hidden, or that have non-uniform scale on the
                // first key or on the parent, get no voice.
                if (vehicle == null || !vehicle.gameObject.activeInHierarchy ||
                    !SPTVFXWorldEditorController.RouteAudioVisible(track.TargetKey) ||
                    !RouteMotionData.UniformScale((Vector3)track.Keys[0].Scale) ||
                    vehicle.parent != null && !RouteMotionData.UniformScale(vehicle.parent.lossyScale))
                    continue;

                DemoTimelineTrack speed = RouteSpeedTrack(track.TargetKey);
                RouteAudioState state = RouteAudioData.Sample(
                    track.Route, speed != null && speed.Enabled ? speed.Keys : null, _playhead);
                DemoRouteAudio audio = track.Route.Audio;
                // A track whose route is inactive at the playhead is not marked as seen, so any
                // existing voice for it is destroyed below.
                if (!state.Active) continue;
                DemoDriveSound sound = DriveRes2Data.Resolve(
                    audio.DriveSound, vehicle.GetComponent<SPTVFXImportedModelRoot>()?.ModelId);
                RouteAudioVoice voice;
                if (!_routeAudioVoices.TryGetValue(track.TargetKey, out voice))
                {
                    // Route and drive voices share a cap of 8. Once it is reached, new tracks stay
                    // silent, while existing voices keep updating.
                    if (_routeAudioVoices.Count + _driveVoices.Count >= 8)
                        continue;
                    voice = CreateRouteAudioVoice(audio.Profile, sound);
                    _routeAudioVoices.Add(track.TargetKey, voice);
                }
                // Stopping first sets Playing to false, so the next update passes reset = true to
                // the rebuilt sound.
                if (voice.Profile != audio.Profile || voice.Sound != sound)
                {
                    StopRouteVoice(voice);
                    SetVehicleSound(voice, audio.Profile, sound);
                }
                _routeAudioSeen.Add(track.TargetKey);
                // The sound sits 0.5 m along the vehicle's up axis.
                voice.Root.transform.SetPositionAndRotation(
                    vehicle.position + vehicle.up * 0.5f, vehicle.rotation);
                DemoDriveFrame frame = new DemoDriveFrame();
                frame.Ignition = true;
                // Seconds since route start, floored at 0, plus 0.65. For example, playhead 10
                // with start 4 gives 6.65, and any playhead before the start gives 0.65.
                frame.EngineAge = (float)Math.Max(0, _playhead - track.Route.StartTime) + 0.65f;
                UpdateVehicleSound(voice, state, frame, audio, 0d, !voice.Playing);
            }
            // Expired keys go into a separate list because the dictionary cannot be changed while
            // it is being enumerated.
            _routeAudioExpired.Clear();
            foreach (KeyValuePair<string, RouteAudioVoice> item in _routeAudioVoices)
                if (!_routeAudioSeen.Contains(item.Key)) _routeAudioExpired.Add(item.Key);
            foreach (string key in _routeAudioExpired)
            {
                RouteAudioVoice voice = _routeAudioVoices[key];
                StopRouteVoice(voice);
                Destroy(voice.Root);
                _routeAudioVoices.Remove(key);
            }
        }

        /// <summary>
        /// Clearing Playing makes the next UpdateVehicleSound treat the voice as a reset.
        /// </summary>
        private static void StopRouteVoice(RouteAudioVoice voice)
        {
            if (voice.Res2 != null) voice.Res2.Stop();
            if (voice.Wind != null) voice.Wind.Stop();
            voice.Playing = false;
        }

        /// <summary>
        /// Silences everything but keeps the voice objects; ClearRouteAudio is the full teardown.
        /// </summary>
        private void StopRouteAudio()
        {
            StopDriveAudio();
            foreach (RouteAudioVoice item in _routeAudioVoices.Values)
                StopRouteVoice(item);
        }

        /// <summary>
        /// Also clears the RES2 banks, the failure latch and the report counters, so audio can be
        /// retried from a fresh state.
        /// </summary>
        private void ClearRouteAudio()
        {
            StopRouteAudio();
            ClearDriveAudio();
            foreach (RouteAudioVoice item in _routeAudioVoices.Values)
                if (item.Root != null) Destroy(item.Root);
            _routeAudioVoices.Clear();
            _routeAudioSeen.Clear();
            _routeAudioExpired.Clear();
            ClearRes2Banks();
            _routeAudioFailed = false;
            _vehicleAudioReports = 0;
            _nextVehicleAudioReport = 0f;
        }

        /// <summary>
        /// Toggles and fields all edit the route through RecordRouteMotion under the "Sound" label.
        /// The mix and gearing panels share one position, and SetRouteSoundPage shows one at a
        /// time.
        /// </summary>
        private void BuildRouteAudioControls()
        {
            _routeAudioEnableLabel =
                Button(_routeAudioPanel, "Enable sound",
                       WorkspaceInspectorInset, 0f, 246f, BoneCamRowHeight,
                       () => RecordRouteMotion(route => route.Audio.Enabled = !route.Audio.Enabled, "Sound"),
                       false, true).GetComponentInChildren<TextMeshProUGUI>();
            _routeAudioGearsLabel =
                Button(_routeAudioPanel, "Gear changes on",
                       272f, 0f, 250f, BoneCamRowHeight,
                       () => RecordRouteMotion(route => route.Audio.GearChanges = !route.Audio.GearChanges, "Sound"),
                       false, true).GetComponentInChildren<TextMeshProUGUI>();
            for (int i = 0; i < 3; i++)
            {
                // The first three enum values are cast from the index. The per-iteration copy
                // keeps each button's lambda bound to its own profile. Buttons sit at x = 18, 190
                // and 362.
                DemoRouteEngineProfile profile = (DemoRouteEngineProfile)i;
                Button(_routeAudioPanel, RouteAudioData.ProfileName(profile), 18 + i * 172, 40f, 160f,
                    BoneCamRowHeight, () => { RecordRouteMotion(route => route.Audio.Profile = profile, "Sound"); SetRouteSoundPage(false); }, false, true);
            }
            Button(_routeAudioPanel, "Engine + sound", WorkspaceInspectorInset, 80f, 246f, 28f, () => SetRouteSoundPage(false), false, true);
            Button(_routeAudioPanel, "Gearing", 272f, 80f, 250f, 28f, () => SetRouteSoundPage(true), false, true);
            _routeAudioReadout = Text("Engine state", _routeAudioPanel, "", 11, FontStyle.Bold, Accent,
                WorkspaceInspectorInset, 114f, 504f, AnimatorRowHeight);
            _routeAudioMixPanel = Top("Mix and tone", _routeAudioPanel, 0f, 148f, WorkspaceInspectorWidth, 302f);
            _routeGearingPanel = Top("Gearing controls", _routeAudioPanel, 0f, 148f, WorkspaceInspectorWidth, 302f);
            AddRouteField(_routeAudioMixPanel, "Volume", 0, 0f, 1f, route => route.Audio.Volume, (route, value) => route.Audio.Volume = value);
            AddRouteField(_routeAudioMixPanel, "Engine", 34, 0f, 1f, route => route.Audio.Engine, (route, value) => route.Audio.Engine = value);
            AddRouteField(_routeAudioMixPanel, "Wind", 68, 0f, 1f, route => route.Audio.Wind, (route, value) => route.Audio.Wind = value);
            AddRouteField(_routeAudioMixPanel, "Engine pitch (0.1 - 3x)", 102, 0.1f, 3f, route => route.Audio.Pitch, (route, value) => route.Audio.Pitch = value);
            AddRouteField(_routeAudioMixPanel, "Audible range (m)", 170, 5f, 500f, route => route.Audio.Range, (route, value) => route.Audio.Range = value);
            Text("Sound help", _routeAudioMixPanel,
                "RES2 engine sound follows speed and gear changes.\n" +
                "Vehicle type buttons set gearing. Pitch adjusts engine character.\n" +
                "Sound follows MPH keys during playback and audio export.",
                11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 245f, 504f, 54f);
            // Gear count is rounded to an integer. Tire radius is floored at 0.1 m in the setter
            // as well as the field range.
            AddRouteField(_routeGearingPanel, "Gear count", 0, 1f, 6f, route => route.Audio.GearCount, (route, value) => route.Audio.GearCount = Mathf.RoundToInt(value));
            AddRouteField(_routeGearingPanel, "Final drive ratio", 34, 1f, 12f, route => route.Audio.FinalDriveRatio, (route, value) => route.Audio.FinalDriveRatio = value);
            AddRouteField(_routeGearingPanel, "Tire radius for RPM (m)", 68, 0.1f, 1.5f, route => route.Audio.TireRadius, (route, value) => route.Audio.TireRadius = Mathf.Max(0.1f, value));
            AddRouteField(_routeGearingPanel, "Idle RPM", 102, 300f, 2000f, route => route.Audio.IdleRpm, (route, value) => route.Audio.IdleRpm = value);
            AddRouteField(_routeGearingPanel, "Shift RPM", 136, 800f, 12000f, route => route.Audio.ShiftRpm, (route, value) => route.Audio.ShiftRpm = value);
            AddRouteField(_routeGearingPanel, "Shift time (s)", 170, 0.05f, 1.5f, route => route.Audio.ShiftTime, (route, value) => route.Audio.ShiftTime = value);
            // There are six labels, so _routeGearInputs must have at most six entries.
            string[] labels = new[] { "1st ratio", "2nd ratio", "3rd ratio", "4th ratio", "5th ratio", "6th ratio" };
            for (int i = 0; i < _routeGearInputs.Length; i++)
            {
                int gear = i;
                // Two columns: even gears at x = 18 and odd gears at 272, with rows at y = 204,
                // 238 and 272.
                float x = i % 2 == 0 ? 18 : 272;
                float y = 204 + (i / 2) * 34;
                Text(labels[i], _routeGearingPanel, labels[i], 11, FontStyle.Normal, TextColor, x, y, 90f, BoneCamRowHeight);
                TMP_InputField input = BuildInspectorNumberInput(_routeGearingPanel, x + 94f, y, AnimatorBodyTop);
                _routeGearInputs[i] = input;
                input.onEndEdit.AddListener(text => RouteGearRatio(gear, text));
            }
            SetRouteSoundPage(false);
        }
        private void SetRouteSoundPage(bool gearing)
        {
            _routeAudioMixPanel.gameObject.SetActive(!gearing);
            _routeGearingPanel.gameObject.SetActive(gearing);
        }
        /// <summary>
        /// A gear input is enabled only when the route has a ratio at that index; otherwise it
        /// shows "--". Focused inputs are not overwritten while the user types. The readout samples
        /// the same way UpdateRouteAudioVoices does, giving text such as "name / 42.0 mph / G3 /
        /// 4500 RPM".
        /// </summary>
        private void RefreshRouteAudioControls(DemoRouteMotion route, DemoTimelineTrack speeds)
        {
            DemoRouteAudio audio = route == null ? null : route.Audio;
            for (int i = 0; i < _routeGearInputs.Length; i++)
            {
                TMP_InputField input = _routeGearInputs[i];
                bool available = audio != null && audio.GearRatios != null && i < audio.GearRatios.Length;
                input.interactable = available;
                if (!input.isFocused)
                    input.SetTextWithoutNotify(available
                        ? audio.GearRatios[i].ToString("0.###", CultureInfo.InvariantCulture)
                        : "--");
            }
            if (audio == null)
            {
                _routeAudioReadout.text = "Create a route to configure sound.";
                return;
            }
            string name = RouteAudioData.ProfileName(audio.Profile);
            RouteAudioState state = RouteAudioData.Sample(
                route, speeds != null && speeds.Enabled ? speeds.Keys : null, _playhead);
            _routeAudioReadout.text = !audio.Enabled ? name + " / Sound off" :
                !state.Active ? name + " / Waiting for route" :
                name + " / " + state.Mph.ToString("0.0", CultureInfo.InvariantCulture) + " mph / G" +
                state.Gear + " / " + state.Rpm.ToString("0", CultureInfo.InvariantCulture) + " RPM" +
                (state.Rpm >= audio.ShiftRpm * 1.1f ? " / LIMITER" : state.Shift > 0.1f ? " / SHIFT" : "");
        }
        /// <summary>
        /// Returns the first ObjectSpeed track for the target key, or null when there is no project
        /// or track list.
        /// </summary>
        private DemoTimelineTrack RouteSpeedTrack(string key)
        {
            List<DemoTimelineTrack> tracks = _project?.Tracks;
            return tracks == null
                ? null
                : tracks.FirstOrDefault(t => t.Kind == DemoTrackKind.ObjectSpeed && t.TargetKey == key);
        }
    }
}
