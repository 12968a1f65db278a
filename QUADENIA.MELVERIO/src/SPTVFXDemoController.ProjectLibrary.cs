using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
 
namespace QUADENIA.MELVERIO
{
public sealed partial class SPTVFXDemoController : MonoBehaviour
{
    /// <summary>
    /// Rebuilds _projectFiles from disk, newest first, and optionally reselects the entry whose
    /// working path equals selectPath (case-insensitive). Subfolders without a readable manifest
    /// are skipped silently, so a half-created or foreign folder never shows up as a project.
    /// </summary>
    private void RefreshProjectList(string selectPath = null)
    {
        // Creating the root first makes GetDirectories below safe on a first run, when the folder
        // does not exist yet.
        Directory.CreateDirectory(ProjectsDirectory);
        _projectLibraryInitialized = true;
        var projects = new List<DemoFileMetadata>();
        foreach (string projectDirectory in Directory.GetDirectories(ProjectsDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            string manifestPath = Path.Combine(projectDirectory, ProjectManifestFileName);
            if (!TryReadProjectManifest(manifestPath, out PromotedProjectManifest manifest))
            {
                continue;
            }

            // Only the file-name part of the manifest's WorkingDemoFile is used, so any directory
            // in that value is ignored and the working demo is always looked up inside the project
            // folder itself.
            string workingFileName = string.IsNullOrWhiteSpace(manifest.WorkingDemoFile)
                ? ProjectWorkingDemoFileName
                : Path.GetFileName(manifest.WorkingDemoFile);
            string workingPath = Path.Combine(projectDirectory, workingFileName);
            // With no valid sidecar the entry is still listed and treated as replayable; its
            // details stay empty until the demo is loaded, which BuildDemoDisplayName shows as
            // "METADATA ON LOAD".
            if (!TryReadDemoMetadataSidecar(workingPath, out DemoFileMetadata workingMetadata))
            {
                workingMetadata = CreateUnindexedDemoMetadata(workingPath);
            }

            // These fields come from the manifest and folder, not the sidecar, so they override
            // whatever a copied sidecar held.
            workingMetadata.IsPromotedProject = true;
            workingMetadata.WorkspaceDirectory = projectDirectory;
            workingMetadata.ManifestPath = manifestPath;
            workingMetadata.SourceDemoPath = manifest.SourceDemoPath ?? string.Empty;
            workingMetadata.ProjectName = string.IsNullOrWhiteSpace(manifest.Name)
                ? Path.GetFileName(projectDirectory)
                : manifest.Name;
            workingMetadata.ModifiedUtc = manifest.ModifiedUtc;
            workingMetadata.DisplayName = BuildDemoDisplayName(workingMetadata);
            if (!File.Exists(workingPath))
            {
                workingMetadata.MetadataPending = false;
                workingMetadata.Replayable = false;
                workingMetadata.InvalidReason = "working demo is missing";
            }
            projects.Add(workingMetadata);
        }

        // Descending ordinal order on the ModifiedUtc strings; round-trip "O" timestamps sort
        // chronologically this way. A null timestamp compares lower than any string, so such
        // projects land at the end.
        projects.Sort((left, right) =>
            string.Compare(right.ModifiedUtc, left.ModifiedUtc, StringComparison.Ordinal));
        _projectFiles.Clear();
        _projectFiles.AddRange(projects);
        if (!string.IsNullOrEmpty(selectPath))
        {
            // If selectPath is not found, _selectedProject keeps its previous value.
            int found = _projectFiles.FindIndex(value =>
                string.Equals(value.Path, selectPath, StringComparison.OrdinalIgnoreCase));
            if (found >= 0)
            {
                _selectedProject = found;
            }
        }

        RebuildDemoDropdown();
        DemoLog("project library ready | count=" + _projectFiles.Count + " | directory=" + ProjectsDirectory);
    }

    /// <summary>
    /// Returns false instead of throwing for a missing file, malformed JSON or a JSON null, so
    /// callers can treat every unreadable manifest the same way.
    /// </summary>
    private static bool TryReadProjectManifest(string path, out PromotedProjectManifest manifest)
    {
        manifest = null;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            manifest = JsonConvert.DeserializeObject<PromotedProjectManifest>(File.ReadAllText(path, Encoding.UTF8));
            return manifest != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the JSON to "&lt;path&gt;.saving" first, so the manifest at path is only swapped once
    /// the new content is complete on disk.
    /// </summary>
    private static void WriteProjectManifest(string path, PromotedProjectManifest manifest)
    {
        string tempPath = path + ".saving";
        File.WriteAllText(
            tempPath,
            JsonConvert.SerializeObject(manifest, Formatting.Indented),
            Encoding.UTF8);
        if (File.Exists(path))
        {
            try
            {
                // File.Replace swaps the temp file into place with no backup file and ignores
                // metadata merge errors; if it throws, the fallback copies over the target and
                // then removes the temp file.
                File.Replace(tempPath, path, null, true);
            }
            catch
            {
                File.Copy(tempPath, path, true);
                File.Delete(tempPath);
            }
        }
        else
        {
            // On the first write there is nothing to replace, so a plain move renames the temp
            // file into place.
            File.Move(tempPath, path);
        }
    }

    /// <summary>
    /// Validates the request on the caller's thread, then starts the copy in the background and
    /// returns true at once; the outcome is reported later by RunProjectPromotion through the
    /// status text and a notification. Returns false, with the reason in _lastOperationMessage,
    /// when I/O is busy, the source is not an indexed replayable demo that still exists, or the
    /// target folder already exists.
    /// </summary>
    private bool StartProjectPromotion(string sourcePath, string requestedName)
    {
        void Fail(string message)
        {
            _lastOperationMessage = message;
            SetStatus(message);
        }

        if (_saveInProgress || _loadInProgress)
        {
            Fail("wait for current demo file I/O to finish");
            return false;
        }

        DemoFileMetadata source = _demoFiles.FirstOrDefault(value =>
            value != null &&
            string.Equals(value.Path, sourcePath, StringComparison.OrdinalIgnoreCase));
        if (source == null || source.MetadataPending || !source.Replayable || !File.Exists(sourcePath))
        {
            Fail("select a valid demo before creating a project");
            return false;
        }

        // A blank requested name falls back to the source's project name, and Sanitize turns any
        // leftover blank into "untitled_demo". For example "raid a/b" becomes the folder "raid
        // a_b".
        string projectName = Sanitize(string.IsNullOrWhiteSpace(requestedName)
            ? source.ProjectName
            : requestedName);
        string projectFolder = Path.Combine(ProjectsDirectory, projectName);
        if (Directory.Exists(projectFolder))
        {
            Fail("a project named " + projectName + " already exists");
            return false;
        }

        // Set before the task starts, so a second promotion, rename, delete or save started in the
        // meantime is refused until RunProjectPromotion clears the flag.
        _saveInProgress = true;
        _lastOperationMessage = "promoting demo to project: " + projectName;
        SetStatus(_lastOperationMessage);
        _projectPromotionTask = RunProjectPromotion(sourcePath, projectFolder, projectName);
        return true;
    }

    /// <summary>
    /// Builds the project folder on a long-running background task: the Autosaves, Exports and
    /// Assets subfolders, the copied demo, its edits file, a re-stamped metadata sidecar and
    /// finally the manifest. The manifest is written last, so RefreshProjectList only lists the
    /// folder once every earlier step has succeeded. After the await it clears _saveInProgress and
    /// reports the result.
    /// </summary>
    private async Task<DemoSaveResult> RunProjectPromotion(
        string sourcePath,
        string projectFolder,
        string projectName)
    {
        DemoSaveResult result;
        try
        {
            result = await Task.Factory.StartNew(() =>
            {
                try
                {
                    Directory.CreateDirectory(projectFolder);
                    Directory.CreateDirectory(Path.Combine(projectFolder, "Autosaves"));
                    Directory.CreateDirectory(Path.Combine(projectFolder, "Exports"));
                    Directory.CreateDirectory(Path.Combine(projectFolder, "Assets"));

                    string workingPath = Path.Combine(projectFolder, ProjectWorkingDemoFileName);
                    string temporaryPath = workingPath + ".copying";
                    // Copying to "<working>.copying" and then moving means the working file name
                    // only exists once the copy is complete; overwrite is false, so an existing
                    // temp file makes the promotion fail.
                    File.Copy(sourcePath, temporaryPath, false);
                    File.Move(temporaryPath, workingPath);
                    // The edits file named by DemoProjectEdits.PathFor travels with the demo, so
                    // edits made on the source stay attached to the working copy.
                    if (File.Exists(DemoProjectEdits.PathFor(sourcePath)))
                    {
                        File.Copy(
                            DemoProjectEdits.PathFor(sourcePath),
                            DemoProjectEdits.PathFor(workingPath),
                            false);
                    }

                    // The source's sidecar is reused but its path, size and write ticks are
                    // re-stamped from the copy, because TryReadDemoMetadataSidecar rejects a
                    // sidecar whose size or ticks differ from its demo file.
                    if (TryReadDemoMetadataSidecar(sourcePath, out DemoFileMetadata workingMetadata))
                    {
                        FileInfo workingInfo = new FileInfo(workingPath);
                        workingMetadata.Path = workingPath;
                        workingMetadata.ProjectName = projectName;
                        workingMetadata.FileSize = workingInfo.Length;
                        workingMetadata.SourceWriteUtcTicks = workingInfo.LastWriteTimeUtc.Ticks;
                        workingMetadata.IsPromotedProject = true;
                        WriteDemoMetadataSidecar(workingPath, workingMetadata);
                    }

                    PromotedProjectManifest manifest = new PromotedProjectManifest
                    {
                        Name = projectName,
                        SourceDemoPath = Path.GetFullPath(sourcePath),
                        SourceDemoFile = Path.GetFileName(sourcePath),
                        WorkingDemoFile = ProjectWorkingDemoFileName
                    };
                    WriteProjectManifest(Path.Combine(projectFolder, ProjectManifestFileName), manifest);
                    return new DemoSaveResult
                    {
                        Success = true,
                        Path = workingPath,
                        Message = "project created: " + projectName
                    };
                }
                catch (Exception exception)
                {
                    // On any failure the partly built folder is removed so the name can be used
                    // again; errors during this cleanup are swallowed so the original exception is
                    // the one reported.
                    try
                    {
                        if (Directory.Exists(projectFolder))
                        {
                            Directory.Delete(projectFolder, true);
                        }
                    }
                    catch
                    {
                    }

                    return new DemoSaveResult
                    {
                        Success = false,
                        Error = exception.GetType().Name + ": " + exception.Message
                    };
                }
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            // Catches failures of the task itself, such as one raised while scheduling, which the
            // inner catch cannot see.
            result = new DemoSaveResult
            {
                Success = false,
                Error = exception.GetType().Name + ": " + exception.Message
            };
        }

        // Cleared on both outcomes, after the await, so the UI never stays blocked after a failed
        // promotion.
        _saveInProgress = false;
        if (result.Success)
        {
            _lastOperationMessage = result.Message;
            SetStatus(result.Message);
            ShowDemoNotification("Project created: " + projectName, false);
            // Rescans and selects the new working file so the fresh project appears in the list.
            RefreshProjectList(result.Path);
        }
        else
        {
            _lastOperationMessage = "project promotion failed: " + result.Error;
            SetStatus(_lastOperationMessage);
            ShowDemoNotification(_lastOperationMessage, true);
        }
        return result;
    }

    /// <summary>
    /// Succeeds only for a listed project whose workspace lies strictly inside ProjectsDirectory,
    /// which limits rename and delete to project subfolders. Both paths are normalised with exactly
    /// one trailing separator before comparing: with root "C:\P", a workspace "C:\P\Alpha" gives
    /// "C:\P\Alpha\", which starts with "C:\P\" and passes, while "C:\P2\Alpha" does not match the
    /// prefix and the root itself fails the inequality.
    /// </summary>
    private bool TryResolvePromotedProject(string workingPath, out DemoFileMetadata metadata)
    {
        metadata = _projectFiles.FirstOrDefault(value =>
            string.Equals(value.Path, workingPath, StringComparison.OrdinalIgnoreCase));
        if (metadata == null || string.IsNullOrEmpty(metadata.WorkspaceDirectory))
        {
            return false;
        }

        string normalizedRoot = Path.GetFullPath(ProjectsDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        string normalizedWorkspace = Path.GetFullPath(metadata.WorkspaceDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
            Path.DirectorySeparatorChar;
        return normalizedWorkspace.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(normalizedWorkspace, normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renames a project's folder and manifest name; on success renamedPath holds the new working
    /// demo path, otherwise it stays null and the reason is in the status. If the renamed project
    /// is the open one, the controller's active paths and project name follow the rename.
    /// </summary>
    private bool RenamePromotedProject(string workingPath, string requestedName, out string renamedPath)
    {
        void Status(string message)
        {
            _lastOperationMessage = message;
            SetStatus(message);
        }

        renamedPath = null;
        if (_saveInProgress || _loadInProgress)
        {
            Status("wait for current project file I/O to finish");
            return false;
        }
        if (!TryResolvePromotedProject(workingPath, out DemoFileMetadata metadata))
        {
            Status("selected project could not be resolved");
            return false;
        }
        if (string.IsNullOrWhiteSpace(requestedName))
        {
            Status("enter a project name");
            return false;
        }
        string newName = Sanitize(requestedName);
        if (string.IsNullOrWhiteSpace(newName))
        {
            Status("enter a project name");
            return false;
        }
        // Compared ordinally, so a change that only alters letter case counts as a different name.
        if (string.Equals(metadata.ProjectName, newName, StringComparison.Ordinal))
        {
            Status("enter a different project name");
            return false;
        }
        string oldWorkspace = metadata.WorkspaceDirectory;
        string newWorkspace = Path.Combine(ProjectsDirectory, newName);
        // When the new folder path differs from the old one only in letter case, say "alpha" to
        // "Alpha", the existence check and the Directory.Move below are skipped and only the
        // manifest name changes; the folder keeps its old spelling.
        if (!string.Equals(oldWorkspace, newWorkspace, StringComparison.OrdinalIgnoreCase) &&
            Directory.Exists(newWorkspace))
        {
            Status("a project named " + newName + " already exists");
            return false;
        }

        try
        {
            if (!string.Equals(oldWorkspace, newWorkspace, StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(oldWorkspace, newWorkspace);
            }

            // The manifest is re-read from its new location, so a missing or unreadable manifest
            // throws and ends in the rename-failed status.
            string manifestPath = Path.Combine(newWorkspace, ProjectManifestFileName);
            if (!TryReadProjectManifest(manifestPath, out PromotedProjectManifest manifest))
            {
                throw new InvalidDataException("project manifest is missing");
            }
            manifest.Name = newName;
            manifest.ModifiedUtc = DateTime.UtcNow.ToString("O");
            WriteProjectManifest(manifestPath, manifest);

            string renamedWorkingPath = Path.Combine(newWorkspace, ProjectWorkingDemoFileName);
            // Without updating these paths, later saves and TouchActiveProjectManifest would still
            // point into the old folder.
            if (string.Equals(_activeProjectFilePath, workingPath, StringComparison.OrdinalIgnoreCase))
            {
                _activeProjectFilePath = renamedWorkingPath;
                _activeProjectManifestPath = manifestPath;
                if (_project != null)
                {
                    _project.ProjectName = newName;
                }
                MarkProjectEdited();
            }
            Status("project renamed: " + newName);
            RefreshProjectList(renamedWorkingPath);
            renamedPath = renamedWorkingPath;
            return true;
        }
        catch (Exception exception)
        {
            Status("project rename failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Deletes a project folder and everything in it, then rescans. The currently open project is
    /// refused, so the working file in use is never removed from under the controller.
    /// </summary>
    private bool DeletePromotedProject(string workingPath)
    {
        if (_saveInProgress || _loadInProgress)
        {
            SetStatus("wait for current project file I/O to finish");
            return false;
        }
        if (!TryResolvePromotedProject(workingPath, out DemoFileMetadata metadata))
        {
            SetStatus("selected project could not be resolved");
            return false;
        }
        if (string.Equals(_activeProjectFilePath, workingPath, StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("exit and load a different demo before deleting the open project");
            return false;
        }
        try
        {
            Directory.Delete(metadata.WorkspaceDirectory, true);
            SetStatus("project deleted: " + metadata.ProjectName);
            RefreshProjectList();
            return true;
        }
        catch (Exception exception)
        {
            SetStatus("project delete failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Refreshes the open project's manifest name and timestamp; does nothing when no promoted
    /// project is active or its manifest cannot be read. Failures only log a warning, so callers
    /// never see an exception from this method.
    /// </summary>
    private void TouchActiveProjectManifest()
    {
        if (string.IsNullOrEmpty(_activeProjectManifestPath))
        {
            return;
        }
        try
        {
            if (!TryReadProjectManifest(_activeProjectManifestPath, out PromotedProjectManifest manifest))
            {
                return;
            }
            manifest.Name = _project?.ProjectName ?? manifest.Name;
            // The round-trip "O" format is what lets RefreshProjectList sort projects with an
            // ordinal string compare.
            manifest.ModifiedUtc = DateTime.UtcNow.ToString("O");
            WriteProjectManifest(_activeProjectManifestPath, manifest);
        }
        catch (Exception exception)
        {
            DemoWarn("project manifest update failed | " + exception.Message);
        }
    }

    /// <summary>
    /// Builds a placeholder entry for a file that has not been indexed yet: not replayable, marked
    /// pending, with size and write ticks taken from disk, or 0 when the file is missing.
    /// </summary>
    private DemoFileMetadata CreatePendingDemoMetadata(string path)
    {
        FileInfo info = new FileInfo(path);
        return new DemoFileMetadata
        {
            Path = path,
            ProjectName = Path.GetFileNameWithoutExtension(path),
            Map = string.Empty,
            FileSize = info.Exists ? info.Length : 0L,
            SourceWriteUtcTicks = info.Exists ? info.LastWriteTimeUtc.Ticks : 0L,
            Replayable = false,
            MetadataPending = true,
            InvalidReason = "metadata loading"
        };
    }

    /// <summary>
    /// Turns the placeholder into an entry that counts as replayable but has no details, used when
    /// a project's working demo has no valid sidecar.
    /// </summary>
    private DemoFileMetadata CreateUnindexedDemoMetadata(string path)
    {
        DemoFileMetadata metadata = CreatePendingDemoMetadata(path);
        metadata.MetadataPending = false;
        metadata.Replayable = true;
        metadata.InvalidReason = string.Empty;
        return metadata;
    }

    /// <summary>
    /// Builds a sidecar from a loaded project. Size and write ticks are read from the file when
    /// this runs, so it must be called after the demo file is fully written, or the sidecar will be
    /// rejected as stale on the next read.
    /// </summary>
    private void WriteDemoMetadataSidecar(string path, SPTVFXDemoProject project)
    {
        DemoFileMetadata metadata = CreatePendingDemoMetadata(path);
        metadata.Replayable = IsProjectReplayable(project, out string invalidReason);
        metadata.InvalidReason = metadata.Replayable ? string.Empty : invalidReason;
        metadata.ProjectName = project?.ProjectName ?? metadata.ProjectName;
        metadata.Map = project?.MapId ?? string.Empty;
        metadata.Duration = project?.Duration ?? 0f;
        metadata.FrameCount = project?.Frames?.Count ?? 0;
        metadata.ActorCount = project?.Actors?.Count ?? 0;
        metadata.ProfileCount = GetProfileCaptureCount(project);
        metadata.NativeReadyCount = GetNativeReadyCount(project);
        metadata.EventCount = project?.Events?.Count ?? 0;
        metadata.MetadataPending = false;
        WriteDemoMetadataSidecar(path, metadata);
    }

    /// <summary>
    /// Writes compact JSON to "&lt;path&gt;.meta.json"; a failure only logs a warning, since a
    /// missing sidecar just means the file is indexed again later.
    /// </summary>
    private static void WriteDemoMetadataSidecar(string path, DemoFileMetadata metadata)
    {
        try
        {
            File.WriteAllText(
                path + ".meta.json",
                JsonConvert.SerializeObject(metadata, Formatting.None),
                Encoding.UTF8);
        }
        catch (Exception exception)
        {
            DemoWarn("demo metadata sidecar write failed | file=" + path + " | " + exception.Message);
        }
    }

    /// <summary>
    /// Returns cached metadata only when both the demo and its sidecar exist and the stored
    /// FileSize and SourceWriteUtcTicks equal the demo's current values, so any rewrite of the demo
    /// makes its sidecar stale. Every failure, including bad JSON, yields false with metadata set
    /// to null.
    /// </summary>
    private static bool TryReadDemoMetadataSidecar(string path, out DemoFileMetadata metadata)
    {
        metadata = null;
        try
        {
            FileInfo info = new FileInfo(path);
            string sidecarPath = path + ".meta.json";
            if (!info.Exists || !File.Exists(sidecarPath))
            {
                return false;
            }
            metadata = JsonConvert.DeserializeObject<DemoFileMetadata>(File.ReadAllText(sidecarPath, Encoding.UTF8));
            if (metadata == null ||
                metadata.FileSize != info.Length ||
                metadata.SourceWriteUtcTicks != info.LastWriteTimeUtc.Ticks)
            {
                metadata = null;
                return false;
            }
            // Path is taken from the caller rather than the JSON, so a sidecar copied next to
            // another file still reports that file's location.
            metadata.Path = path;
            metadata.MetadataPending = false;
            return true;
        }
        catch
        {
            metadata = null;
            return false;
        }
    }

    /// <summary>
    /// Picks one of four label formats by checking pending, not replayable, then empty details. For
    /// example ProjectName "raid1", map "bigmap", 1200 frames, 8 actors and 6 native-ready gives
    /// "raid1 / Customs / &lt;time&gt; / 1200 frames / 8 actors / native 6/8 (not ready) /
    /// &lt;size&gt;"; only 8/8 would read "ready", and 0 actors always reads "not ready".
    /// </summary>
    private static string BuildDemoDisplayName(DemoFileMetadata metadata)
    {
        if (metadata.MetadataPending)
        {
            return "INDEXING - " +
                metadata.ProjectName + " - " +
                FormatFileSize(metadata.FileSize);
        }
        if (!metadata.Replayable)
        {
            return "INVALID - " + metadata.InvalidReason + " / " + Path.GetFileName(metadata.Path);
        }
        if (metadata.Duration <= 0f && metadata.FrameCount <= 0 && metadata.ActorCount <= 0)
        {
            return metadata.ProjectName + " / METADATA ON LOAD / " + FormatFileSize(metadata.FileSize);
        }
        return metadata.ProjectName + " / " +
            FriendlyMapName(metadata.Map) + " / " +
            FormatTime(metadata.Duration) + " / " +
            metadata.FrameCount + " frames / " +
            metadata.ActorCount + " actors / native " +
            metadata.NativeReadyCount + "/" + metadata.ActorCount +
            " (" + (metadata.ActorCount > 0 && metadata.NativeReadyCount == metadata.ActorCount ? "ready" : "not ready") + ") / " +
            FormatFileSize(metadata.FileSize);
    }

    /// <summary>
    /// Turns known map ids into display names, case-insensitively; every id starting with
    /// "factory4" maps to "Factory". An unknown id only has its first letter capitalised, for
    /// example "shoreline" becomes "Shoreline". The empty check above keeps map[0] from throwing.
    /// </summary>
    private static string FriendlyMapName(string map)
    {
        if (string.IsNullOrEmpty(map))
        {
            return "Unknown map";
        }
        if (map.StartsWith("factory4", StringComparison.OrdinalIgnoreCase))
        {
            return "Factory";
        }
        if (map.Equals("bigmap", StringComparison.OrdinalIgnoreCase))
        {
            return "Customs";
        }
        if (map.Equals("rezervbase", StringComparison.OrdinalIgnoreCase))
        {
            return "Reserve";
        }
        if (map.Equals("tarkovstreets", StringComparison.OrdinalIgnoreCase))
        {
            return "Streets of Tarkov";
        }
        if (map.Equals("laboratory", StringComparison.OrdinalIgnoreCase))
        {
            return "Labs";
        }
        if (map.Equals("sandbox_hard", StringComparison.OrdinalIgnoreCase) ||
            map.Equals("sandbox", StringComparison.OrdinalIgnoreCase))
        {
            return "Ground Zero";
        }
        return char.ToUpperInvariant(map[0]) + map.Substring(1);
    }

    /// <summary>
    /// Clears and repopulates the dropdown from _demoFiles, showing at most the first 10 entries
    /// and a "(no demos)" row when the list is empty. The menu height grows with the row count but
    /// never drops below 34.
    /// </summary>
    private void RebuildDemoDropdown()
    {
        if (_demoDropdownMenu == null)
        {
            return;
        }

        // Iterates backwards while destroying children; Unity's Destroy is deferred, so the old
        // rows are removed at the end of the frame.
        for (int i = _demoDropdownMenu.childCount - 1; i >= 0; i--)
        {
            Destroy(_demoDropdownMenu.GetChild(i).gameObject);
        }

        int visibleCount = Mathf.Min(10, _demoFiles.Count);
        _demoDropdownMenu.sizeDelta = new Vector2(
            620f,
            Mathf.Max(34f, visibleCount * BoneCamRowHeight + 8f));
        if (visibleCount == 0)
        {
            Text("Empty", _demoDropdownMenu, "(no demos)", 10, FontStyle.Bold, Muted, 8f, 7f, 604f, 24f);
        }

        for (int index = 0; index < visibleCount; index++)
        {
            // A per-iteration copy, because the lambda would otherwise capture the shared loop
            // variable and every button would select the same index.
            int selectedIndex = index;
            DemoFileMetadata metadata = _demoFiles[index];
            TextMeshProUGUI label = Button(
                _demoDropdownMenu,
                metadata.DisplayName,
                6f,
                4f + index * BoneCamRowHeight,
                608f,
                AnimatorRowHeight,
                () => SelectDemoFile(selectedIndex),
                !metadata.Replayable,
                true).GetComponentInChildren<TextMeshProUGUI>();
            if (label != null)
            {
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.fontSize = 9f;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Overflow;
            }
        }
    }

    /// <summary>
    /// Clamps the index into range and, when the list is empty, sets it to 0 (Max(0, -1) = 0); the
    /// Count check below keeps the empty case from indexing the list.
    /// </summary>
    private void SelectDemoFile(int index)
    {
        _selectedProject = Mathf.Clamp(index, 0, Mathf.Max(0, _demoFiles.Count - 1));
        if (_demoDropdownMenu != null)
        {
            _demoDropdownMenu.gameObject.SetActive(false);
        }
        RefreshDiagnosticsOnly();
        if (_demoFiles.Count > 0)
        {
            DemoFileMetadata selected = _demoFiles[_selectedProject];
            DemoLog("demo selected | path=" + selected.Path +
                " | valid=" + selected.Replayable +
                " | profiles=" + selected.ProfileCount + "/" + selected.ActorCount);
        }
    }

    /// <summary>
    /// The folder is created first so Explorer always has a path to open; the quotes keep paths
    /// containing spaces as a single argument.
    /// </summary>
    private void OpenDemosFolder()
    {
        Directory.CreateDirectory(ProjectDirectory);
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ProjectDirectory + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            SetStatus("could not open demos folder: " + exception.Message);
        }
    }

    private void OpenProjectsFolder()
    {
        Directory.CreateDirectory(ProjectsDirectory);
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ProjectsDirectory + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            SetStatus("could not open projects folder: " + exception.Message);
        }
    }

    /// <summary>
    /// Maps null or blank input to "untitled_demo", trims it, then replaces each character the
    /// platform forbids in file names with '_', for example "a/b" becomes "a_b".
    /// </summary>
    private static string Sanitize(string value)
    {
        value = string.IsNullOrWhiteSpace(value) ? "untitled_demo" : value.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }
        return value;
    }

    /// <summary>
    /// Guesses the map id before a demo is loaded: first from a valid sidecar's Map, otherwise from
    /// the file name up to its last underscore. "Customs_a1b2c3.demo" gives "Customs"; a name with
    /// no underscore, or one whose only underscore comes first, is returned whole.
    /// </summary>
    private static string ResolveDemoLoadingMapHint(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        DemoFileMetadata metadata;
        if (TryReadDemoMetadataSidecar(path, out metadata) &&
            metadata != null &&
            !string.IsNullOrWhiteSpace(metadata.Map))
        {
            return metadata.Map;
        }

        string fileName = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        int separator = fileName.LastIndexOf('_');
        string mapHint = separator > 0
            ? fileName.Substring(0, separator)
            : fileName;
        return string.IsNullOrWhiteSpace(mapHint)
            ? null
            : mapHint;
    }

    /// <summary>
    /// Produces "&lt;map name with spaces removed&gt;_&lt;6 hex chars from a new GUID&gt;", for
    /// example "sandbox" gives "GroundZero_" plus the suffix. The "demo" fallback applies only when
    /// sanitising leaves a blank value or "untitled_demo".
    /// </summary>
    private static string BuildDefaultDemoName(string mapId)
    {
        string mapName = new string((FriendlyMapName(mapId) ?? string.Empty)
            .Where(value => !char.IsWhiteSpace(value))
            .ToArray());
        mapName = Sanitize(mapName);
        if (string.IsNullOrWhiteSpace(mapName) ||
            mapName.Equals("untitled_demo", StringComparison.OrdinalIgnoreCase))
        {
            mapName = "demo";
        }
        return mapName + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
    }
    private void ExportVideo()
    {
        OpenExportWindow();
    }

    /// <summary>
    /// Checks in order that no export is running, the replay world is ready, memory headroom is
    /// available, a main camera exists and an ffmpeg executable can be found; each failure reports
    /// a message and returns. Only then is the range normalised and the coroutine started.
    /// </summary>
    private void BeginExportFromWindow()
    {
        if (_exporting)
        {
            RefreshAll("export already running");
            return;
        }
        if (!_replayWorldReady)
        {
            RefreshAll("enter replay world before exporting");
            return;
        }
        if (!SPTVFXReplayVisibility.CaptureHeadroomAvailable())
        {
            ShowEditorNotification(
                "Export refused: low memory headroom. Save the project and reduce memory pressure first.",
                true);
            return;
        }
        if (Camera.main == null)
        {
            RefreshAll("export unavailable: no active camera");
            return;
        }

        // The ".exe" name is tried first and the bare name second, so the lookup can find either
        // form.
        string ffmpeg = FindExecutable("ffmpeg.exe") ?? FindExecutable("ffmpeg");
        if (ffmpeg == null)
        {
            RefreshAll("FFmpeg not found; add it to PATH or BepInEx/plugins/SPTVFX");
            return;
        }

        // Normalises the range before it is logged and used by the coroutine.
        EnsureExportRange();
        DemoExportSettings export = _project.Export ?? (_project.Export = new DemoExportSettings());
        DemoLog("export started | project=" + _project.ProjectName +
            " | range=" + FormatTime(export.StartTime) +
            "-" + FormatTime(GetExportEndTime(export)) +
            " | viewer=" + _viewerMode +
            " | ffmpeg=" + ffmpeg);
        StartCoroutine(ExportVideoCoroutine(ffmpeg));
    }

    /// <summary>
    /// Stores quality, CRF and encoder preset together as one choice, creating the export settings
    /// if needed; unlike the other setters it returns early without a project.
    /// </summary>
    private void SetExportPreset(string quality, int crf, string preset)
    {
        if (_project == null)
        {
            return;
        }
        if (_project.Export == null)
        {
            _project.Export = new DemoExportSettings();
        }
        _project.Export.Quality = quality;
        _project.Export.Crf = crf;
        _project.Export.Preset = preset;
        MarkProjectEdited();
        HideExportDropdowns();
        RefreshAll("export preset: " + quality);
    }

    private void SetExportResolution(int width, int height)
    {
        DemoExportSettings export = _project.Export ?? (_project.Export = new DemoExportSettings());
        export.Width = width;
        export.Height = height;
        MarkProjectEdited();
        HideExportDropdowns();
        RefreshAll("export resolution: " + export.Width + "x" + export.Height);
    }

    private void SetExportFrameRate(int frameRate)
    {
        DemoExportSettings export = _project.Export ?? (_project.Export = new DemoExportSettings());
        export.FrameRate = frameRate;
        MarkProjectEdited();
        HideExportDropdowns();
        RefreshAll("export frame rate: " + export.FrameRate + " fps");
    }

    private void ToggleExportAudio()
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.IncludeAudio = !export.IncludeAudio;
        MarkProjectEdited();
        RefreshAll("export audio " + (export.IncludeAudio ? "enabled" : "disabled"));
    }

    /// <summary>
    /// Rounds to one decimal and clamps to 0.1 through 2: 1.26 becomes 1.3, 0.04 rounds to 0 and is
    /// raised to 0.1, and 3 becomes 2. SetValueWithoutNotify moves the slider to the stored value
    /// without firing its change event again.
    /// </summary>
    private void SetExportTimeScale(float value)
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.TimeScale = Mathf.Clamp(Mathf.Round(value * 10f) / 10f, 0.1f, 2f);
        MarkProjectEdited();
        if (_exportTimeScaleSlider != null)
        {
            _exportTimeScaleSlider.SetValueWithoutNotify(export.TimeScale);
        }
        UpdateExportWindow();
    }

    /// <summary>
    /// Moves the in point to the clamped playhead; if the end is no longer after it, the end
    /// becomes start + 1 s, capped at the duration. For example start 59.5 with duration 60 gives
    /// end 60.
    /// </summary>
    private void SetExportInToPlayhead()
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.StartTime = ClampPlayhead(_playhead);
        if (GetExportEndTime(export) <= export.StartTime)
        {
            export.EndTime = Mathf.Min(_project.Duration, export.StartTime + 1f);
        }
        MarkProjectEdited();
        EnsureExportRange();
        RefreshAll("export in set to " + FormatTime(export.StartTime));
    }

    /// <summary>
    /// Moves the out point to the clamped playhead; if the start is not before it, the start
    /// becomes end − 1 s, but never below 0, so an end of 0.4 gives start 0.
    /// </summary>
    private void SetExportOutToPlayhead()
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.EndTime = ClampPlayhead(_playhead);
        if (export.EndTime <= export.StartTime)
        {
            export.StartTime = Mathf.Max(0f, export.EndTime - 1f);
        }
        MarkProjectEdited();
        EnsureExportRange();
        RefreshAll("export out set to " + FormatTime(GetExportEndTime(export)));
    }

    private void SetExportFullRange()
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.StartTime = 0f;
        export.EndTime = _project.Duration;
        MarkProjectEdited();
        RefreshAll("export range set to full demo");
    }

    /// <summary>
    /// Uses the time span shown on the timeline: with scroll 50, visible span 20 and duration 60
    /// the range becomes 50 to 60. The end is clamped to at least the start and at most the
    /// duration.
    /// </summary>
    private void SetExportVisibleRange()
    {
        DemoExportSettings export = _project?.Export;
        if (export == null)
        {
            return;
        }
        export.StartTime = Mathf.Clamp(_timelineScrollTime, 0f, _project.Duration);
        export.EndTime = Mathf.Clamp(
            _timelineScrollTime + VisibleTimelineDuration,
            export.StartTime,
            _project.Duration);
        MarkProjectEdited();
        EnsureExportRange();
        RefreshAll("export range set to visible timeline");
    }

}
}
