/*
 * Loads, validates, saves and lists replay demo projects for the demo controller.
 * LoadSelectedProject checks the request, reads the file on a background thread through
 * ReadProject, validates the result and swaps it into `_project`. It then resets the edit,
 * autosave and playback state and calls EnsureTracks to fill missing collections and build the
 * runtime lookups. WatchSelectedDemoAsync starts that load, polls `_loadInProgress` until it
 * clears, confirms the new project replaced the old one and enters dedicated demo mode.
 * WriteProject saves a gzip binary payload and returns a SHA-256 of the uncompressed bytes, which
 * VerifyWrittenProjectFile checks on a second read. RefreshDemoList rebuilds `_demoFiles` from the
 * project directory, newest file first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using TMPro;

namespace QUADENIA.MELVERIO {
    public sealed partial class SPTVFXDemoController : MonoBehaviour {
        /// <summary>
        /// Loads either `requested` or, when it is null, the dropdown entry at `_selectedProject`.
        /// The method is async void, so callers cannot await it. The end of a load shows only as
        /// `_loadInProgress` returning to false in the finally block, and WatchSelectedDemoAsync
        /// polls for that. With `promotedProject` true, the file is treated as a saved project: its
        /// metadata name, source demo path and manifest path are carried onto the loaded state.
        /// </summary>
        private async void LoadSelectedProject(DemoFileMetadata requested = null, bool promotedProject = false)
        {
            if (!RequireProjectLoadContext())
            {
                return;
            }

            // A load replaces `_project` and releases its recording storage, so it is refused
            // while a background save is still running.
            if (_saveInProgress)
            {
                SetStatus("wait for the background save before loading another demo");
                return;
            }

            // `_loadInProgress` is the only re-entry guard. It is set before the first await, so a
            // second call made during the background read stops here.
            if (_loadInProgress)
            {
                SetStatus("a demo is already loading in the background");
                return;
            }

            // An empty list only triggers a refresh. This call never goes on to load, so the user
            // has to select again once the list is filled.
            if (requested is null && _demoFiles.Count == 0)
            {
                if (!_demoListRefreshing)
                    RefreshDemoList();
                SetStatus(_demoListRefreshing
                    ? "demo list is still refreshing..."
                    : "no demo projects found");
                return;
            }

            DemoFileMetadata selected = requested;
            if (selected is null)
            {
                // The stored index may be stale after the list shrank. `_demoFiles` is non-empty
                // here because of the guard above, so the clamp range is valid.
                _selectedProject = Mathf.Clamp(_selectedProject, 0, _demoFiles.Count - 1);
                selected = _demoFiles[_selectedProject];
            }
            // Metadata that is still pending or marked not replayable is rejected before any file
            // I/O. For a non-replayable entry, the sidecar's reason is kept in
            // `_lastValidationError` for the diagnostics panel.
            if (selected.MetadataPending)
            {
                SetStatus("demo metadata is still loading; select it again in a moment");
                return;
            }
            if (!selected.Replayable)
            {
                _lastValidationError = selected.InvalidReason;
                SetStatus("loaded file is invalid: " + selected.InvalidReason);
                RefreshDiagnosticsOnly();
                return;
            }

            // The background delegate captures only this path string, not the metadata object.
            string selectedPath = selected.Path;

            // UpdateReplayMemoryPolicy is called once after the flag is set here and again after
            // it is cleared in finally, so it sees both states.
            _loadInProgress = true;
            UpdateReplayMemoryPolicy();
            _lastOperationMessage = "loading demo in background: " + selected.ProjectName;
            SetStatus(_lastOperationMessage);
            ShowDemoNotification("Demo loading: " + Path.GetFileNameWithoutExtension(selectedPath) + "...", false);
            DemoLog("background demo load queued | path=" + selectedPath);

            try
            {
                // ReadProject runs on the default scheduler with LongRunning, which normally gives
                // it its own thread instead of a pool thread. Any exception is turned into an
                // error string inside DemoLoadResult, so the task always completes normally. The
                // error is rethrown below as InvalidDataException on the continuation side and
                // ends up in the catch block.
                DemoLoadResult loadResult = await Task.Factory.StartNew(delegate
                {
                    try
                    {
                        return new DemoLoadResult { Project = ReadProject(selectedPath) };
                    }
                    catch (Exception loadException)
                    {
                        return new DemoLoadResult
                        {
                            Error = loadException.GetType().Name + ": " + loadException.Message
                        };
                    }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                // The load context is checked again after the await, because it may have gone away
                // during the read. The finally block still clears `_loadInProgress` on this early
                // return.
                if (!RequireProjectLoadContext())
                {
                    return;
                }
                if (!string.IsNullOrEmpty(loadResult.Error))
                {
                    throw new InvalidDataException(loadResult.Error);
                }
                SPTVFXDemoProject loaded = loadResult.Project;
                string validation;
                // IsProjectReplayable returns false to reject the project. When it returns true,
                // `validation` is either exactly "valid" or a warning text, which is only logged.
                if (!IsProjectReplayable(loaded, out validation))
                {
                    _lastValidationError = validation;
                    SetStatus("loaded file is invalid: " + validation);
                    MELVERIOPlugin.Logger.LogError("SPTVFX rejected demo load: " + selectedPath
                        + " | " + validation
                        + " | " + GetProjectStats(loaded, selectedPath));
                    ShowDemoNotification("Demo load failed: " + validation, true);
                    return;
                }
                if (!validation.Equals("valid", StringComparison.Ordinal))
                {
                    MELVERIOPlugin.Logger.LogWarning("SPTVFX loaded replayable project with warning: " + validation);
                }

                // Order matters here. The replay world is cleaned and the old project's recording
                // storage released while `_project` still points at it. Only then is the loaded
                // project swapped in, and timeline history is cleared after the swap.
                CleanupReplayWorld();
                ReleaseRecordingStorage(_project);
                _project = loaded;
                ClearTimelineHistory();
                // For a promoted project, a non-blank name from the metadata overrides the name
                // stored in the file.
                if (promotedProject && !string.IsNullOrWhiteSpace(selected.ProjectName))
                    _project.ProjectName = selected.ProjectName;
                // EnsureTracks fills null collections and builds lookups before the metadata
                // sidecar is written from this project and before playback state is reset.
                EnsureTracks();
                WriteDemoMetadataSidecar(selectedPath, _project);
                _playhead = 0f;
                StopPlayback(false);
                _lastLoadPath = selectedPath;
                // For a promoted project, the source demo path comes from the metadata, and the
                // project file and its manifest become the active save targets. For a plain demo,
                // the demo itself is the source and both active paths are emptied.
                _loadedSourceDemoPath = promotedProject ? selected.SourceDemoPath : selectedPath;
                _activeProjectFilePath = promotedProject ? selectedPath : string.Empty;
                _activeProjectManifestPath = promotedProject ? selected.ManifestPath : string.Empty;
                _unsavedRecordingProject = false;
                _projectDirty = false;
                _projectAutosaveRetryAfter = 0f;
                // Both revision counters restart at zero with a clean project. The first autosave
                // check is scheduled 20 seconds of unscaled time from now, so it does not pause
                // with the game's time scale.
                _projectEditRevision = 0;
                _saveQueuedRevision = 0;
                _nextProjectAutosave = Time.unscaledTime + 20f;
                _lastValidationError = string.Empty;
                _demoState = DemoModeState.Loaded;
                _hostMode = DemoHostMode.None;
                _selectedActorIndex = 0;
                RebuildActorDropdown();
                // Builds the summary text, e.g. "loaded valid demo: Name | map | 93.4s | 2800
                // frames | 6 actors | profiles 5/6 | 12 events", where the ratio is profile
                // captures over actors.
                string message = "loaded valid demo: " + _project.ProjectName
                    + " | " + _project.MapId
                    + " | " + _project.Duration.ToString("0.0") + "s"
                    + " | " + _project.Frames.Count + " frames"
                    + " | " + _project.Actors.Count + " actors"
                    + " | profiles " + GetProfileCaptureCount(_project) + "/" + _project.Actors.Count
                    + " | " + _project.Events.Count + " events";
                MELVERIOPlugin.Logger.LogInfo("SPTVFX " + message + " | " + GetProjectStats(_project, selectedPath));
                DemoLog("background demo loaded | " + GetProjectStats(_project, selectedPath)
                    + " | " + ReplayMemoryStats());
                ShowDemoNotification("Demo loaded: " + _project.ProjectName + " / Demo Mode Ready", false);
                RefreshAll(message);
            }
            catch (Exception ex)
            {
                // Catches the rethrown read error and also any exception from the swap steps
                // above. The type name and message become the status and notification text.
                _lastValidationError = ex.GetType().Name + ": " + ex.Message;
                DemoError("demo load failed | path=" + selectedPath, ex);
                SetStatus("demo load failed: " + _lastValidationError);
                ShowDemoNotification("Demo load failed: " + _lastValidationError, true);
                RefreshDiagnosticsOnly();
            }
            finally
            {
                // Runs on every exit, including the early returns after the await. This is what
                // ends the polling loop in WatchSelectedDemoAsync.
                _loadInProgress = false;
                UpdateReplayMemoryPolicy();
                RefreshRecordingStatsOnly(true);
            }
        }

        /// <summary>
        /// Resolves the metadata for `path` when none is given and starts LoadSelectedProject
        /// without awaiting it. It then polls `_loadInProgress` every 50 ms. Success is judged by
        /// the resulting state, not by a return value, and on success it enters dedicated demo
        /// mode. Every failure path clears `_autoPlayAfterDedicatedLoad` and hides the loading
        /// overlay.
        /// </summary>
        private async Task WatchSelectedDemoAsync(
            string path,
            bool promotedProject,
            DemoFileMetadata requested = null)
        {
            if (!RequireProjectLoadContext())
            {
                return;
            }

            if (!RequireEditorReady())
            {
                return;
            }

            // The auto-play flag is raised before the load so it is already set when the load
            // completes. Each exit below that does not reach dedicated mode resets it.
            _autoPlayAfterDedicatedLoad = true;
            ShowDemoLoading(
                "PREPARING DEMO",
                Path.GetFileNameWithoutExtension(path),
                0.05f,
                ResolveDemoLoadingMapHint(path));

            // The current project is captured so a load that never replaced `_project` can be
            // detected afterwards by reference comparison.
            SPTVFXDemoProject previousProject = _project;
            if (requested == null)
            {
                // The lookup uses the project list for promoted projects and the demo list
                // otherwise. Paths are compared case-insensitively, and the first match wins.
                List<DemoFileMetadata> candidates = promotedProject
                    ? _projectFiles
                    : _demoFiles;
                requested = candidates.FirstOrDefault(delegate(DemoFileMetadata value)
                {
                    return string.Equals(
                        value.Path,
                        path,
                        StringComparison.OrdinalIgnoreCase);
                });
            }

            if (requested == null)
            {
                _autoPlayAfterDedicatedLoad = false;
                HideDemoLoading();
                ShowDemoNotification(
                    promotedProject ? "Project could not be found" : "Demo could not be found",
                    true);
                return;
            }

            // If LoadSelectedProject refuses the request (save running, invalid metadata, and so
            // on), `_loadInProgress` may already be false and the loop is skipped. If another load
            // was already running, the loop waits for that one instead. Both cases are caught by
            // the check after the loop.
            LoadSelectedProject(requested, promotedProject);
            while (_loadInProgress)
            {
                await Task.Delay(50);
            }

            if (!RequireProjectLoadContext())
            {
                _autoPlayAfterDedicatedLoad = false;
                HideDemoLoading();
                return;
            }

            // A load counts as successful only if the last loaded path equals `path` (ignoring
            // case), a project exists, and it is a different object from the one held before the
            // call. A refused or failed load leaves at least one of these false.
            if (!string.Equals(_lastLoadPath, path, StringComparison.OrdinalIgnoreCase)
                || _project == null
                || ReferenceEquals(_project, previousProject))
            {
                _autoPlayAfterDedicatedLoad = false;
                HideDemoLoading();
                ShowDemoNotification("Demo could not be loaded for playback", true);
                return;
            }

            ShowDemoLoading(
                "DEMO READY",
                "Preparing an isolated replay session",
                0.12f,
                _project.MapId);
            EnterDedicatedDemoMode();
        }

        /// <summary>
        /// Normalizes `_project` so later code can skip null checks. It replaces null collections,
        /// fills export defaults, makes sure the five built-in track kinds exist and sorts track
        /// keys by time. With `prepareRecording` true, it also prepares recording stores, sorts
        /// pose frames, orders bones, rebuilds frame lookups and invalidates the playback cursors.
        /// With false, only the structural defaults and the `_selectedTrack` clamp are applied.
        /// </summary>
        private void EnsureTracks(bool prepareRecording = true)
        {
            if (_project.Actors == null)
            {
                _project.Actors = new List<DemoActorDefinition>();
            }
            if (_project.Grenades == null)
            {
                _project.Grenades = new List<DemoGrenadeTrack>();
            }
            if (_project.Frames == null)
            {
                _project.Frames = new List<DemoWorldFrame>();
            }
            if (_project.PrimaryActorFrames == null)
            {
                _project.PrimaryActorFrames = new List<DemoPoseFrame>();
            }
            if (_project.PrimaryWeaponFrames == null)
            {
                _project.PrimaryWeaponFrames = new List<DemoPoseFrame>();
            }
            if (prepareRecording)
            {
                // Each recording store from RecordingStores is prepared first. After that, the two
                // pose frame lists are sorted by Time, but only when they are plain List
                // instances; the `as` cast skips any other list type. A null frame sorts as time
                // 0.
                foreach (IRecordingFrameStorage recordingStore
                    in RecordingStores(_project))
                {
                    recordingStore.PrepareForPlayback();
                }
                (_project.PrimaryActorFrames as List<DemoPoseFrame>)
                    ?.Sort((left, right) =>
                        (left != null ? left.Time : 0f)
                            .CompareTo(right != null ? right.Time : 0f));
                (_project.PrimaryWeaponFrames as List<DemoPoseFrame>)
                    ?.Sort((left, right) =>
                        (left != null ? left.Time : 0f)
                            .CompareTo(right != null ? right.Time : 0f));
                // Bone ordering is done eagerly only for pose lists not backed by
                // IRecordingFrameStorage; storage-backed lists are not walked here.
                // PrepareActorPoseOrder ignores null actors and actors it has already handled.
                if (!(_project.PrimaryActorFrames
                    is IRecordingFrameStorage))
                {
                    foreach (DemoPoseFrame poseFrame in
                        _project.PrimaryActorFrames)
                    {
                        PrepareActorPoseOrder(
                            poseFrame?.Actor);
                    }
                }
                if (!(_project.PrimaryWeaponFrames
                    is IRecordingFrameStorage))
                {
                    foreach (DemoPoseFrame poseFrame in
                        _project.PrimaryWeaponFrames)
                    {
                        PrepareActorPoseOrder(
                            poseFrame?.Actor);
                    }
                }
            }
            if (_project.Events == null)
            {
                _project.Events = new List<DemoEvent>();
            }
            if (_project.Export == null)
            {
                _project.Export = new DemoExportSettings();
            }
            // Export defaults apply only to blank or non-positive values, so an existing Crf of 23
            // stays, while 0 or -1 becomes 18.
            if (string.IsNullOrWhiteSpace(_project.Export.Preset))
            {
                _project.Export.Preset = "medium";
            }
            if (string.IsNullOrWhiteSpace(_project.Export.Quality))
            {
                _project.Export.Quality = "Standard";
            }
            if (_project.Export.Crf <= 0)
            {
                _project.Export.Crf = 18;
            }
            if (_project.Tracks == null)
            {
                _project.Tracks = new List<DemoTimelineTrack>();
            }

            // Adds a track for each of these five kinds that is missing, named after its
            // upper-cased enum name, e.g. CAMERARIG. A kind that already has a track is left as
            // is, duplicates included.
            foreach (DemoTrackKind kind in new[]
                     {
                         DemoTrackKind.Raid,
                         DemoTrackKind.Camera,
                         DemoTrackKind.CameraRig,
                         DemoTrackKind.Weather,
                         DemoTrackKind.PostProcessing
                     })
            {
                if (_project.Tracks.All(value => value.Kind != kind))
                {
                    _project.Tracks.Add(new DemoTimelineTrack
                    {
                        Name = kind.ToString().ToUpperInvariant(),
                        Kind = kind
                    });
                }
            }

            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track.Keys == null)
                {
                    track.Keys = new List<DemoTimelineKey>();
                }
                else
                {
                    // Keys are sorted by time in place. List.Sort is not stable, so keys with
                    // equal times may change their relative order.
                    track.Keys.Sort((left, right) => left.Time.CompareTo(right.Time));
                }
            }

            if (prepareRecording)
            {
                // Lookups are rebuilt for the current project. The frame cursors are reset to null
                // or -1 so the next sample cannot reuse a position cached for a previous project
                // or an unsorted list.
                BuildProjectRuntimeLookups(_project);
                _frameCursorProject = null;
                _frameCursorTime = -1f;
                _primaryActorFrameCursorTime = -1f;
                _primaryWeaponFrameCursorTime = -1f;
            }
            // At least the five built-in tracks exist at this point, so the clamp always has a
            // valid, non-empty range.
            _selectedTrack = Mathf.Clamp(_selectedTrack, 0, _project.Tracks.Count - 1);
        }

        /// <summary>
        /// Builds ordinal, case-sensitive Id dictionaries for actors, doors and props in one frame.
        /// Each one is built only while its lookup is null, so lookups already present are kept as
        /// they are. Null entries and empty Ids are skipped. When an Id appears twice, the first
        /// entry wins. Capacities are presized from the list counts.
        /// </summary>
        internal static void BuildFrameRuntimeLookups(DemoWorldFrame frame)
        {
            if (frame == null)
            {
                return;
            }
            if (frame.ActorLookup == null)
            {
                frame.ActorLookup = new Dictionary<string, DemoActorState>(
                    frame.Actors == null ? 0 : frame.Actors.Count,
                    StringComparer.Ordinal);
                if (frame.Actors != null)
                {
                    foreach (DemoActorState actor in frame.Actors)
                    {
                        if (actor == null)
                        {
                            continue;
                        }
                        // Bone ordering runs for every non-null actor, including those left out of
                        // the lookup because of an empty or duplicate Id.
                        PrepareActorPoseOrder(actor);
                        if (!string.IsNullOrEmpty(actor.Id)
                            && !frame.ActorLookup.ContainsKey(actor.Id))
                        {
                            frame.ActorLookup.Add(actor.Id, actor);
                        }
                    }
                }
            }
            if (frame.DoorLookup == null)
            {
                frame.DoorLookup = new Dictionary<string, DemoDoorState>(
                    frame.Doors == null ? 0 : frame.Doors.Count,
                    StringComparer.Ordinal);
                if (frame.Doors != null)
                {
                    foreach (DemoDoorState door in frame.Doors)
                    {
                        if (door != null && !string.IsNullOrEmpty(door.Id)
                            && !frame.DoorLookup.ContainsKey(door.Id))
                        {
                            frame.DoorLookup.Add(door.Id, door);
                        }
                    }
                }
            }
            if (frame.PropLookup == null)
            {
                frame.PropLookup = new Dictionary<string, DemoWorldPropState>(
                    frame.Props == null ? 0 : frame.Props.Count,
                    StringComparer.Ordinal);
                if (frame.Props != null)
                {
                    foreach (DemoWorldPropState prop in frame.Props)
                    {
                        if (prop != null && !string.IsNullOrEmpty(prop.Id)
                            && !frame.PropLookup.ContainsKey(prop.Id))
                        {
                            frame.PropLookup.Add(prop.Id, prop);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts an actor's hand and weapon-grip bones parent-first, once. The PoseOrderPrepared
        /// flag is set before sorting, so later calls return immediately, even from other frames
        /// that share the same actor object.
        /// </summary>
        internal static void PrepareActorPoseOrder(DemoActorState actor)
        {
            if (actor == null || actor.PoseOrderPrepared)
            {
                return;
            }
            actor.PoseOrderPrepared = true;
            actor.HandsBones?.Sort(ComparePoseHierarchy);
            actor.WeaponGripBones?.Sort(ComparePoseHierarchy);
        }

        /// <summary>
        /// Orders bones by hierarchy depth, then by ordinal path. For example, "Root/Hand" (depth
        /// 1) comes before "Root/Hand/Index" (depth 2), and "Root/A" before "Root/B" at equal
        /// depth. An empty path gets depth int.MaxValue and sorts last.
        /// </summary>
        private static int ComparePoseHierarchy(
            DemoBonePose left,
            DemoBonePose right)
        {
            int depth = PosePathDepth(left.Path)
                .CompareTo(PosePathDepth(right.Path));
            if (depth != 0)
            {
                return depth;
            }
            return string.CompareOrdinal(left.Path, right.Path);
        }

        /// <summary>
        /// Depth is the count of '/' characters, so "Root" is 0 and "Root/Arm/Hand" is 2. Null or
        /// empty paths return int.MaxValue.
        /// </summary>
        private static int PosePathDepth(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return int.MaxValue;
            }
            int depth = 0;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i] == '/')
                {
                    depth++;
                }
            }
            return depth;
        }

        /// <summary>
        /// Chooses between three preparation strategies. A RecordingFrameList prepares itself.
        /// Dense projects build each frame's own lookups independently. Sparse projects give each
        /// frame door and prop lookups that include state carried over from earlier frames.
        /// </summary>
        private static void BuildProjectRuntimeLookups(
            SPTVFXDemoProject project)
        {
            if (project?.Frames == null)
            {
                return;
            }
            RecordingFrameList<DemoWorldFrame> serializedFrames =
                project.Frames as RecordingFrameList<DemoWorldFrame>;
            if (serializedFrames != null)
            {
                serializedFrames.PrepareForPlayback();
                return;
            }
            if (!project.SparseWorldState)
            {
                foreach (DemoWorldFrame frame in project.Frames)
                {
                    BuildFrameRuntimeLookups(frame);
                }
                return;
            }
            // Omitted sparse categories inherit from the previous frame.
            Dictionary<string, DemoDoorState> latestDoors =
                new Dictionary<string, DemoDoorState>(StringComparer.Ordinal);
            Dictionary<string, DemoWorldPropState> latestProps =
                new Dictionary<string, DemoWorldPropState>(StringComparer.Ordinal);
            // Frames are processed in list order. Each frame's own doors and props overwrite the
            // running latest-state maps, and the frame then gets its own copies of those maps. The
            // copies replace the door and prop lookups just built from the frame alone. Example:
            // door A appears only in frame 0 and door B only in frame 1; frame 1's lookup then
            // holds both A and B. Separate copies keep later frames from changing earlier frames'
            // lookups. An entry, once seen, is never removed.
            foreach (DemoWorldFrame frame in project.Frames)
            {
                BuildFrameRuntimeLookups(frame);
                if (frame.Doors != null)
                {
                    foreach (DemoDoorState door in frame.Doors)
                    {
                        if (door != null && !string.IsNullOrEmpty(door.Id))
                        {
                            latestDoors[door.Id] = door;
                        }
                    }
                }
                if (frame.Props != null)
                {
                    foreach (DemoWorldPropState prop in frame.Props)
                    {
                        if (prop != null && !string.IsNullOrEmpty(prop.Id))
                        {
                            latestProps[prop.Id] = prop;
                        }
                    }
                }
                frame.DoorLookup = new Dictionary<string, DemoDoorState>(
                    latestDoors,
                    StringComparer.Ordinal);
                frame.PropLookup = new Dictionary<string, DemoWorldPropState>(
                    latestProps,
                    StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Writes the project through a stream chain: binary writer, 1 MB buffer, SHA-256
        /// CryptoStream, gzip, file. The hash therefore covers the uncompressed payload, the same
        /// bytes VerifyWrittenProjectFile hashes after decompressing. FileMode.Create truncates an
        /// existing file. `hasher.Hash` is read only after the inner usings are disposed, because
        /// disposal flushes the buffer and finalizes the CryptoStream, which completes the hash.
        /// </summary>
        private static byte[] WriteProject(string path, SPTVFXDemoProject project)
        {
            using (SHA256 hasher = SHA256.Create())
            {
                using (FileStream file = new FileStream(
                    path,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    FileOptions.SequentialScan))
                using (GZipStream gzip = new GZipStream(file, System.IO.Compression.CompressionLevel.Optimal))
                using (CryptoStream hashingStream = new CryptoStream(
                    gzip,
                    hasher,
                    CryptoStreamMode.Write))
                using (BufferedStream buffered = new BufferedStream(hashingStream, 1024 * 1024))
                using (BinaryWriter binaryWriter = new DemoBinaryWriter(buffered, false))
                {
                    SPTVFXDemoBinary.Write(binaryWriter, project);
                }
                return hasher.Hash;
            }
        }

        /// <summary>
        /// Checks a freshly written file in stages. It must exist, be longer than the magic, start
        /// with the gzip signature and carry a supported magic. For header bytes of 10 and up, it
        /// reads the stream header. The actor and weapon pose frame counts must match `expected`,
        /// and a SHA-256 of the full decompressed payload must equal `expectedDigest`. The first
        /// failing stage sets `reason` and returns false, and any exception also becomes the
        /// reason. The counts start at -1 while the expected counts are at least 0, so a file whose
        /// header byte is below 10 never passes.
        /// </summary>
        private static bool VerifyWrittenProjectFile(
            string path,
            SPTVFXDemoProject expected,
            byte[] expectedDigest,
            out string reason)
        {
            reason = "valid";
            try
            {
                FileInfo file = new FileInfo(path);
                if (!file.Exists)
                {
                    reason = "file was not created";
                    return false;
                }
                if (file.Length <= SPTVFXDemoBinary.Magic.Length)
                {
                    reason = "file is empty or truncated";
                    return false;
                }

                using (FileStream raw = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    64 * 1024,
                    FileOptions.SequentialScan))
                {
                    // Bytes 0x1F 0x8B are the standard gzip signature. The position is rewound so
                    // the gzip reader below starts from the file header.
                    int first = raw.ReadByte();
                    int second = raw.ReadByte();
                    raw.Position = 0;
                    if (first != 0x1F || second != 0x8B)
                    {
                        reason = "demo is not gzip-wrapped";
                        return false;
                    }

                    byte[] magic = new byte[SPTVFXDemoBinary.Magic.Length];
                    int frameCount = -1;
                    int weaponFrameCount = -1;
                    using (GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress))
                    {
                        if (ReadFully(gzip, magic, magic.Length) != magic.Length)
                        {
                            reason = "demo payload is truncated";
                            return false;
                        }
                        if (SPTVFXDemoBinary.IsSupportedMagic(magic)
                            && magic[4] >= 10)
                        {
                            // The reader is opened with leaveOpen true so disposing it does not
                            // close the gzip stream; the enclosing using still owns that stream.
                            using (BinaryReader reader = new BinaryReader(gzip, Encoding.UTF8, true))
                            {
                                if (!SPTVFXDemoBinary.TryReadV10StreamHeader(
                                    reader,
                                    magic[4],
                                    out frameCount,
                                    out weaponFrameCount))
                                {
                                    reason = "demo stream header is missing";
                                    return false;
                                }
                            }
                        }
                    }
                    // The magic is checked after the gzip block. A short payload is reported as
                    // truncated above, and a full-length but unrecognized magic is reported here.
                    if (!SPTVFXDemoBinary.IsSupportedMagic(magic))
                    {
                        reason = "demo payload has an unknown binary header";
                        return false;
                    }
                    // A null project or null pose list counts as an expected count of 0.
                    int expectedFrameCount = expected?.PrimaryActorFrames?.Count ?? 0;
                    int expectedWeaponFrameCount = expected?.PrimaryWeaponFrames?.Count ?? 0;
                    if (frameCount != expectedFrameCount
                        || weaponFrameCount != expectedWeaponFrameCount)
                    {
                        reason = "pose stream verification mismatch: actor "
                            + frameCount + "/" + expectedFrameCount
                            + ", weapon " + weaponFrameCount + "/"
                            + expectedWeaponFrameCount;
                        return false;
                    }
                }

                // This second pass decompresses the whole file again from the start. A null
                // expected digest counts as a mismatch.
                using (FileStream verificationRaw = File.OpenRead(path))
                using (GZipStream verificationGzip = new GZipStream(
                    verificationRaw,
                    CompressionMode.Decompress))
                using (SHA256 verifier = SHA256.Create())
                {
                    byte[] actual = verifier.ComputeHash(verificationGzip);
                    if (expectedDigest == null || !actual.SequenceEqual(expectedDigest))
                    {
                        reason = "saved payload checksum mismatch";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads the recorded project from `path` and passes it, together with the same path,
        /// through DemoProjectEdits.Apply. Callers receive whatever that call returns.
        /// </summary>
        private static SPTVFXDemoProject ReadProject(string path)
        {
            return DemoProjectEdits.Apply(path, ReadRecordedProject(path));
        }

        /// <summary>
        /// Detects one of three formats: gzip binary, gzip JSON, or plain JSON. The file length and
        /// a stopwatch are used only for the log lines. If reading the length fails, it is logged
        /// as 0 and the read goes ahead.
        /// </summary>
        private static SPTVFXDemoProject ReadRecordedProject(string path)
        {
            Stopwatch timer = Stopwatch.StartNew();
            long fileBytes = 0;
            try
            {
                fileBytes = new FileInfo(path).Length;
            }
            catch
            {
            }

            using (FileStream raw = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan))
            {
                int first = raw.ReadByte();
                int second = raw.ReadByte();
                raw.Position = 0;
                // For gzip files, a supported binary magic selects the binary reader and passes it
                // the byte at index 4. Any other gzip content is read again from the start as
                // JSON.
                if (first == 0x1F && second == 0x8B)
                {
                    byte[] magic = new byte[SPTVFXDemoBinary.Magic.Length];
                    // This GZipStream leaves `raw` open, so after the binary attempt fails, the
                    // file can be rewound and decompressed again.
                    using (GZipStream gzip = new GZipStream(
                        raw,
                        CompressionMode.Decompress,
                        true))
                    {
                        if (ReadFully(gzip, magic, magic.Length) == magic.Length
                            && MagicMatches(magic))
                        {
                            using (BufferedStream buffered = new BufferedStream(gzip, 1024 * 1024))
                            using (BinaryReader reader = new BinaryReader(buffered, Encoding.UTF8))
                            {
                                SPTVFXDemoProject project = SPTVFXDemoBinary.ReadAfterMagic(
                                    reader,
                                    magic[4]);
                                timer.Stop();
                                DemoLog("demo project deserialized (binary) | path="
                                    + Path.GetFileName(path)
                                    + " | fileBytes=" + fileBytes
                                    + " | frames=" + (project?.Frames?.Count ?? 0)
                                    + " | deserializeMs=" + timer.ElapsedMilliseconds);
                                return project;
                            }
                        }
                    }

                    // The first gzip stream has already consumed data, so the file is rewound and
                    // a fresh decompressor starts from the gzip header. The JSON serializer is
                    // given the project's own converters for vectors, quaternions and bone poses.
                    raw.Position = 0;
                    using (GZipStream gzip = new GZipStream(raw, CompressionMode.Decompress))
                    using (StreamReader reader = new StreamReader(
                        gzip,
                        Encoding.UTF8,
                        true,
                        1024 * 1024))
                    using (JsonTextReader jsonReader = new JsonTextReader(reader))
                    {
                        JsonSerializer serializer = JsonSerializer.CreateDefault();
                        serializer.Converters.Add(new DemoVector3JsonConverter());
                        serializer.Converters.Add(new DemoQuaternionJsonConverter());
                        serializer.Converters.Add(new DemoBonePoseJsonConverter());
                        SPTVFXDemoProject project = serializer.Deserialize<SPTVFXDemoProject>(jsonReader);
                        timer.Stop();
                        DemoLog("demo project deserialized (legacy json) | path="
                            + Path.GetFileName(path)
                            + " | fileBytes=" + fileBytes
                            + " | frames=" + (project?.Frames?.Count ?? 0)
                            + " | deserializeMs=" + timer.ElapsedMilliseconds);
                        return project;
                    }
                }

                // Files without the gzip signature are read whole into a string and parsed with
                // default JsonConvert settings, without the custom converters used for gzip JSON.
                using (StreamReader reader = new StreamReader(raw, Encoding.UTF8, true, 1024 * 1024))
                {
                    return JsonConvert.DeserializeObject<SPTVFXDemoProject>(reader.ReadToEnd());
                }
            }
        }

        private static bool MagicMatches(byte[] candidate)
        {
            return SPTVFXDemoBinary.IsSupportedMagic(candidate);
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. For example, a request
        /// for 8 may arrive as 5 and then 3. The result is less than `count` only when the stream
        /// ends first.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }

        /// <summary>
        /// Lists "*.raid" and "*.sptvfxdemo" files in the top level of the project directory,
        /// newest last-write time first. A missing directory gives an empty array. The sort queries
        /// each file's write time inside the comparer, once per comparison.
        /// </summary>
        private string[] GetProjectFiles()
        {
            if (!Directory.Exists(ProjectDirectory))
            {
                return new string[0];
            }
            string[] files = Directory.GetFiles(ProjectDirectory, "*.raid", SearchOption.TopDirectoryOnly)
                .Concat(Directory.GetFiles(
                    ProjectDirectory,
                    "*.sptvfxdemo",
                    SearchOption.TopDirectoryOnly))
                .ToArray();
            Array.Sort(files, (left, right) =>
                File.GetLastWriteTimeUtc(right).CompareTo(File.GetLastWriteTimeUtc(left)));
            return files;
        }

        /// <summary>
        /// Rebuilds `_demoFiles` synchronously on the calling thread. The directory is created if
        /// missing. Each file gets its metadata from its sidecar, or an unindexed placeholder when
        /// no sidecar can be read, plus a display name. `_demoListRefreshing` is true only while
        /// this runs. If `selectPath` matches a listed path (ignoring case), that entry becomes
        /// selected; otherwise the old index is kept and clamped.
        /// </summary>
        private void RefreshDemoList(string selectPath = null)
        {
            Directory.CreateDirectory(ProjectDirectory);
            _demoListRefreshing = true;
            _demoLibraryInitialized = true;
            string[] files = GetProjectFiles();
            _demoFiles.Clear();
            foreach (string file in files)
            {
                DemoFileMetadata metadata;
                if (!TryReadDemoMetadataSidecar(file, out metadata))
                {
                    metadata = CreateUnindexedDemoMetadata(file);
                }
                metadata.DisplayName = BuildDemoDisplayName(metadata);
                _demoFiles.Add(metadata);
            }
            if (!string.IsNullOrEmpty(selectPath))
            {
                int selectIndex = _demoFiles.FindIndex(value =>
                    string.Equals(value.Path, selectPath, StringComparison.OrdinalIgnoreCase));
                if (selectIndex >= 0)
                {
                    _selectedProject = selectIndex;
                }
            }
            // Mathf.Max keeps the range valid when the list is empty: Clamp(x, 0, 0) gives 0. With
            // 3 files, a stale index of 7 becomes 2.
            _selectedProject = Mathf.Clamp(_selectedProject, 0, Mathf.Max(0, _demoFiles.Count - 1));
            RebuildDemoDropdown();
            RefreshDiagnosticsOnly();
            _demoListRefreshing = false;
            // The status label may not exist yet. The library count is still logged in either
            // case.
            if (_status != null)
            {
                _status.text = "demo library ready: " + _demoFiles.Count + " files";
            }
            MELVERIOPlugin.Logger.LogInfo("SPTVFX demo library ready: " + _demoFiles.Count + " files in " + ProjectDirectory);
            DemoLog("demo library ready | count=" + _demoFiles.Count
                + " | directory=" + ProjectDirectory);
        }
    }
}
