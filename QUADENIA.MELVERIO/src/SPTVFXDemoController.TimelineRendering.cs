/*
 * Lays out and refreshes the cinematic workspace UI: toolbar positions, pane rectangles, the
 * project and recording library browser, and the track timeline with its key diamonds, event ticks
 * and ruler. The library browser is built once and hidden. Opening it reloads the file list, and
 * while it is visible it refreshes at most every half second, each time rebuilding button states
 * and status text from a fresh snapshot. The timeline renderer filters the project's tracks and
 * pools row, key and ruler-label objects across redraws, hiding and unbinding spares instead of
 * destroying them. ClearWorkspaceTimelineBindings unbinds every pooled object and marks the
 * timeline dirty. The save and preview status strings come from flags shared with the rest of the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Places toolbar buttons left to right from x=200 with 8 px gaps and returns the x just
        /// past the last gap. With widths 100 and 120, the buttons sit at 200 and 308 and the
        /// method returns 436.
        /// </summary>
        private float LayoutWorkspaceToolbar(float width)
        {
            const float rowY = 10f;
            float cursor = 200f;
            // Below 1536 px the settings, export and logout buttons become square icon buttons
            // WorkspaceRowHeight wide, and the level editor button is narrowed to 152.
            bool compactToolbar = width < 1536f;
            for (int i = 0; i < _workspaceToolbar.Count; i++)
            {
                Button button = _workspaceToolbar[i];
                RectTransform trim = (RectTransform)button.transform;
                EditorIconGraphic iconGraphic = button.GetComponentInChildren<EditorIconGraphic>();
                bool rightIconButton = compactToolbar
                    && iconGraphic != null
                    && (iconGraphic.Icon == EditorIcon.Settings || iconGraphic.Icon == EditorIcon.Export || iconGraphic.Icon == EditorIcon.Logout);
                float trimWidth = rightIconButton
                    ? WorkspaceRowHeight
                    : compactToolbar && button == _workspaceLevelEditorButton ? 152f : _workspaceToolbarWidths[i];
                SetPanelRect(trim, cursor, rowY, trimWidth, WorkspaceRowHeight);
                cursor += trimWidth + 8f;

                // The level editor button's label is left as it is. Every other label is rewritten
                // on each layout, so text cleared in compact mode returns once the window widens
                // again.
                if (button != _workspaceLevelEditorButton)
                {
                    TextMeshProUGUI trimLabel = button.GetComponentInChildren<TextMeshProUGUI>();
                    trimLabel.text = rightIconButton ? "" : _workspaceToolbarLabels[i];
                }
            }
            // Title and selection text split the width about 53/47. At width 1200 the title is 620
            // wide at x=0 and the selection is 390 wide at x=636. The Max floors stop either from
            // collapsing on narrow windows.
            if (_workspaceInformation != null)
            {
                SetPanelRect(_workspaceTitle.rectTransform, 0f, 0f, Mathf.Max(200f, width * 0.53f - 16f), 20f);
                SetPanelRect(_workspaceSelection.rectTransform, width * 0.53f, 0f, Mathf.Max(160f, width * 0.47f - 174f), 20f);
            }
            return cursor;
        }

        /// <summary>
        /// Clears each window's Moved flag and restores both timeline heights to the default before
        /// relayout, so LayoutCinematicWorkspace treats every window as unmoved.
        /// </summary>
        private void ResetWorkspaceLayout()
        {
            foreach (WorkspaceWindow window in _workspaceWindows) window.Moved = false;
            _workspaceTimelineHeight = WorkspaceTimelineHeight;
            _workspaceTimelinePreferredHeight = WorkspaceTimelineHeight;
            LayoutCinematicWorkspace();
        }

        /// <summary>
        /// Checked in priority order: an active save wins, then a missing project path, then the
        /// dirty flag.
        /// </summary>
        private string WorkspaceSaveState
        {
            get
            {
                if (_saveInProgress) return "Saving project…";
                if (string.IsNullOrEmpty(_activeProjectFilePath)) return "Watching raid · Save creates a project";
                return _projectDirty ? "Unsaved project" : "Saved project";
            }
        }

        /// <summary>
        /// Non-empty whenever a pose edit or a world-object preview is pending that has not been
        /// written to a key.
        /// </summary>
        private string WorkspacePreviewState
        {
            get
            {
                return _poseDirty || !string.IsNullOrEmpty(_worldObjectPreviewKey)
                    ? "Unkeyed preview · Add / update key to keep this change"
                    : "";
            }
        }

        /// <summary>
        /// Returns three rects in fixed order: the left inspector, the right panel at width-552,
        /// and the timeline strip along the bottom edge. The left width grows 0.12 px per pixel
        /// above 1024 and is clamped to 244..352, so width 1920 gives 351.52. When collapsed, only
        /// the header height is reserved below the viewport, and the viewport height never drops
        /// below AnimatorChannelWidth.
        /// </summary>
        internal static Rect[] CalculateWorkspacePaneLayout(float width, float height, bool expanded, bool collapsed, float timelineHeight)
        {
            float top = expanded ? 76f : 34f;
            float chrome = collapsed ? WorkspaceHeaderHeight : timelineHeight + 12f;
            float viewportHeight = Mathf.Max(AnimatorChannelWidth, height - top - chrome);
            float inspectorWidth = Mathf.Clamp(
                244f + (width - 1024f) * 0.12f,
                244f,
                352f);
            return new[]
            {
                new Rect(12f, top, inspectorWidth, viewportHeight),
                new Rect(width - 552f, top, WorkspaceInspectorWidth, viewportHeight),
                new Rect(0f, height - timelineHeight, width, timelineHeight)
            };
        }

        /// <summary>
        /// Builds the library panel once and hides it. The button callbacks read the selection and
        /// name fields at click time, so they follow whatever entry is selected at that point.
        /// </summary>
        private void BuildWorkspaceProjectBrowser()
        {
            _workspaceProjectBrowser = Top("Project Browser", _canvasObject.transform, 12f, 76f, 620f, 660f);
            Image(_workspaceProjectBrowser, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_workspaceProjectBrowser, "LIBRARY", () =>
            {
                CloseWorkspacePanel(_workspaceProjectBrowser);
            });
            _workspaceLibraryProjectsTab = Button(_workspaceProjectBrowser, "Projects", WorkspaceInspectorInset, 54f, 288f, BoneCamRowHeight, () => SetWorkspaceLibraryMode(true));
            _workspaceLibraryDemosTab = Button(_workspaceProjectBrowser, "Recordings", 314f, 54f, 288f, BoneCamRowHeight, () => SetWorkspaceLibraryMode(false));
            _workspaceLibrarySearch = TextInput(_workspaceProjectBrowser, "Search by name or map", WorkspaceInspectorInset, 94f, 584f, BoneCamRowHeight);
            // Typing in the search field only re-renders from the current snapshot; it does not
            // reload files.
            _workspaceLibrarySearch.onValueChanged.AddListener(_ => RefreshWorkspaceProjectBrowser());
            _workspaceLibraryViewport = Top("Library viewport", _workspaceProjectBrowser, WorkspaceInspectorInset, 136f, 584f, 320f);
            Image(_workspaceLibraryViewport, SPTVFXUITheme.Inset, true);
            _workspaceLibraryView = SPTVFXLibraryView.Create(_workspaceLibraryViewport, _font);
            // Picking an entry cancels any armed delete and copies its project name into the name
            // field without firing that field's change listener.
            _workspaceLibraryView.Selected = entry =>
            {
                _workspaceLibrarySelected = entry.Path;
                _workspaceLibraryDelete = null;
                _workspaceLibraryName.SetTextWithoutNotify(entry.ProjectName ?? "");
                RefreshWorkspaceProjectBrowser();
            };
            _workspaceLibraryStatus = Text("Library state", _workspaceProjectBrowser, "", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 464f, 584f, 44f);
            _workspaceLibraryStatus.enableWordWrapping = true;
            _workspaceLibraryName = TextInput(_workspaceProjectBrowser, "Project name", WorkspaceInspectorInset, 516f, 584f, BoneCamRowHeight);
            EditorTextInput.ConfigureProjectName(_workspaceLibraryName);
            // Promotes the selected recording into a project under the typed name, then notifies
            // and reloads through LibraryOperation.
            _workspaceLibraryCreate = Button(_workspaceProjectBrowser, "Create project", WorkspaceInspectorInset, 554f, 188f, BoneCamRowHeight, () => LibraryOperation(() => PromoteDemo(_workspaceLibrarySelected, _workspaceLibraryName.text)));
            _workspaceLibraryRename = Button(_workspaceProjectBrowser, "Rename project", 214f, 554f, 188f, BoneCamRowHeight, RenameWorkspaceLibraryProject);
            // Keeps Rename enabled while typing only in projects mode, with a non-blank name and a
            // selected path that is present in the last snapshot (compared case-insensitively).
            _workspaceLibraryName.onValueChanged.AddListener(_ => _workspaceLibraryRename.interactable = _workspaceLibraryProjects
                && !string.IsNullOrWhiteSpace(_workspaceLibraryName.text)
                && _workspaceLibraryEntries.Any(e => string.Equals(e.Path, _workspaceLibrarySelected, StringComparison.OrdinalIgnoreCase)));
            // Deletion takes two presses on the same entry within 5 seconds. Pressing at t=10 arms
            // it until t=15; a second press at t=13 deletes; a press at t=16, or on another entry,
            // only re-arms.
            _workspaceLibraryRemove = Button(_workspaceProjectBrowser, "Delete project", 410f, 554f, 192f, BoneCamRowHeight, () =>
            {
                if (_workspaceLibraryDelete != _workspaceLibrarySelected || Time.unscaledTime > _workspaceLibraryDeleteUntil)
                {
                    _workspaceLibraryDelete = _workspaceLibrarySelected;
                    _workspaceLibraryDeleteUntil = Time.unscaledTime + 5f;
                    ShowEditorNotification("Press Delete project again within 5 seconds to confirm.", false);
                    return;
                }
                LibraryOperation(() => DeleteProject(_workspaceLibrarySelected));
                // Disarms after the delete so a third press starts a new confirmation.
                _workspaceLibraryDelete = null;
            });
            Button(_workspaceProjectBrowser, "Refresh", WorkspaceInspectorInset, 612f, 120f, BoneCamRowHeight, RefreshWorkspaceLibraryFiles);
            Button(_workspaceProjectBrowser, "Open folder", 146f, 612f, 168f, BoneCamRowHeight, () =>
            {
                if (_workspaceLibraryProjects) OpenProjectsFolder();
                else OpenDemosFolder();
            });
            // Opens through WatchProject or WatchDemo depending on the active tab. A false result
            // is reported as an error notification.
            _workspaceLibraryOpen = Button(_workspaceProjectBrowser, "Open project", 322f, 612f, 280f, BoneCamRowHeight, () =>
            {
                bool started = _workspaceLibraryProjects
                    ? WatchProject(_workspaceLibrarySelected)
                    : WatchDemo(_workspaceLibrarySelected);
                if (!started) ShowEditorNotification("This entry is not ready to open. Wait for its metadata or refresh the list.", true);
            });
            _workspaceProjectBrowser.gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs a library action, then shows LastOperationMessage as a non-error notification and
        /// reloads the file list so the view reflects the change.
        /// </summary>
        private void LibraryOperation(Func<bool> operation)
        {
            operation();
            ShowEditorNotification(LastOperationMessage, false);
            RefreshWorkspaceLibraryFiles();
        }

        /// <summary>
        /// On success the selection moves to the renamed path, so the reload that follows keeps the
        /// entry selected. A failed rename is shown as an error.
        /// </summary>
        private void RenameWorkspaceLibraryProject()
        {
            string nextPath;
            bool renamed = RenameProject(_workspaceLibrarySelected, _workspaceLibraryName.text, out nextPath);
            if (renamed) _workspaceLibrarySelected = nextPath;
            ShowEditorNotification(LastOperationMessage, !renamed);
            RefreshWorkspaceLibraryFiles();
        }

        /// <summary>
        /// The panel is activated before focus and layout, and the file list is reloaded on every
        /// open.
        /// </summary>
        private void OpenWorkspaceProjectBrowser()
        {
            _workspaceProjectBrowser.gameObject.SetActive(true);
            FocusWorkspacePanel(_workspaceProjectBrowser);
            LayoutWorkspacePanel(_workspaceProjectBrowser);
            RefreshWorkspaceLibraryFiles();
        }

        /// <summary>
        /// No-op when the tab is unchanged. Otherwise the selection, armed delete and name field
        /// are reset, because paths from one list mean nothing in the other.
        /// </summary>
        private void SetWorkspaceLibraryMode(bool projects)
        {
            if (_workspaceLibraryProjects == projects) return;
            _workspaceLibraryProjects = projects;
            _workspaceLibrarySelected = null;
            _workspaceLibraryDelete = null;
            _workspaceLibraryName.SetTextWithoutNotify("");
            RefreshWorkspaceLibraryFiles();
        }

        /// <summary>
        /// Reloads the list for the active tab, then rebuilds the view from its snapshot.
        /// </summary>
        private void RefreshWorkspaceLibraryFiles()
        {
            if (_workspaceLibraryProjects) RefreshProjectList(null);
            else RefreshDemoList(null);
            RefreshWorkspaceProjectBrowser();
        }

        /// <summary>
        /// Per-frame throttle: it runs only while the browser exists and is active, at most every
        /// 0.5 s of unscaled time, so it keeps ticking when Time.timeScale is zero.
        /// </summary>
        private void UpdateWorkspaceProjectBrowser()
        {
            if (_workspaceProjectBrowser == null || !_workspaceProjectBrowser.gameObject.activeSelf
                || Time.unscaledTime < _workspaceLibraryNextRefresh) return;
            _workspaceLibraryNextRefresh = Time.unscaledTime + 0.5f;
            RefreshWorkspaceProjectBrowser();
        }

        /// <summary>
        /// Takes a fresh snapshot, passes it to the view with the selection, search text and an
        /// empty-list message, then derives the status text and the interactable state of every
        /// action button.
        /// </summary>
        private void RefreshWorkspaceProjectBrowser()
        {
            string blockReason = LibraryOpenBlockReason;
            _workspaceLibraryEntries = _workspaceLibraryProjects ? GetProjectLibrarySnapshot() : GetDemoLibrarySnapshot();
            _workspaceLibraryView.SetEntries(
                _workspaceLibraryEntries,
                _workspaceLibrarySelected,
                _workspaceLibrarySearch.text,
                _workspaceLibraryProjects
                    ? "No projects yet. Watch a raid and save to create a project."
                    : "No recordings yet. Open Capture to record a raid or enable the replay buffer.");
            SPTVFXDemoLibraryEntry selected = _workspaceLibraryEntries.FirstOrDefault(e => string.Equals(e.Path, _workspaceLibrarySelected, StringComparison.OrdinalIgnoreCase));
            // A selection whose path is no longer in the snapshot is dropped.
            if (selected == null) _workspaceLibrarySelected = null;
            bool replayable = selected != null && selected.Replayable && !selected.Loading;
            // Status priority: a block reason first, then no selection (entry count), then a
            // selected entry that is unreplayable (still loading, or its invalid reason), then a
            // mode-specific description.
            _workspaceLibraryStatus.text = !string.IsNullOrEmpty(blockReason) ? blockReason
                : selected == null ? _workspaceLibraryView.VisibleCount + " entries. Select a recording or project."
                : !replayable ? (selected.Loading ? "Reading metadata…" : "Unavailable: " + selected.InvalidReason)
                : _workspaceLibraryProjects
                    ? "Project: " + selected.ProjectName + "  /  edits are saved with this project."
                    : "Source: " + selected.ProjectName + "  /  Save project creates a separate working copy.";
            _workspaceLibraryProjectsTab.targetGraphic.color = _workspaceLibraryProjects ? SPTVFXUITheme.Selected : EditorControl;
            _workspaceLibraryDemosTab.targetGraphic.color = !_workspaceLibraryProjects ? SPTVFXUITheme.Selected : EditorControl;
            // Open needs no block reason, a replayable selection and no load or save in progress.
            _workspaceLibraryOpen.interactable = string.IsNullOrEmpty(blockReason) && replayable && !_loadInProgress && !_saveInProgress;
            // When a replay switch is possible and the entry is replayable, this message replaces
            // whatever status was chosen above, including a block reason.
            if (CanSwitchReplay && replayable) _workspaceLibraryStatus.text = "Your current work will be saved before the selected replay opens.";
            _workspaceLibraryOpen.GetComponentInChildren<TextMeshProUGUI>().text = CanSwitchReplay
                ? _workspaceLibraryProjects ? "Save & open project" : "Save & watch raid"
                : _workspaceLibraryProjects ? "Open project" : "Watch Raid";
            // Create is offered only for recordings, because it promotes a recording into a
            // project.
            _workspaceLibraryCreate.interactable = !_workspaceLibraryProjects && replayable;
            _workspaceLibraryRename.interactable = _workspaceLibraryProjects && selected != null && !string.IsNullOrWhiteSpace(_workspaceLibraryName.text);
            _workspaceLibraryRemove.interactable = _workspaceLibraryProjects && selected != null;
        }

        /// <summary>
        /// Ends any imported-sequence drag and marquee, cancels key dragging, clears key selection
        /// and visible tracks, then unbinds every pooled row and key handle so none still
        /// references a track or key. The timeline is marked dirty and its scene stamp set to
        /// int.MinValue.
        /// </summary>
        private void ClearWorkspaceTimelineBindings()
        {
            EndImportedSequenceDrag(true); _importedSequenceLanes.Clear(); _importedSequenceSelectionKey = _importedSequenceClipId = null; EndTimelineMarquee(true); CancelTimelineKeyDrag(); ClearTimelineKeySelection(); _workspaceVisibleTracks.Clear();
            _workspaceCurveDragKey = null;
            foreach (WorkspaceTimelineRow row in _workspaceTimelineRows)
            {
                row.Track = null;
                foreach (DemoKeyHandle key in row.Keys)
                {
                    // Null handles are skipped here.
                    if (key == null) continue;
                    key.Track = null;
                    key.Key = null;
                }
            }
            _workspaceTimelineDirty = true;
            _workspaceSceneStamp = int.MinValue;
        }

        /// <summary>
        /// Skips null tracks and applies the filter string. "Selected" keeps only the track at
        /// _selectedTrack, and nothing when that index is out of range. "Camera" also admits
        /// CameraRig, and "Objects" also admits ObjectSpeed. Any other filter value keeps every
        /// track.
        /// </summary>
        private List<DemoTimelineTrack> FilterWorkspaceTracks()
        {
            var tracks = new List<DemoTimelineTrack>();
            if (_project?.Tracks == null) return tracks;
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track == null) continue;
                if (_workspaceTrackFilter == "Selected" && (_selectedTrack < 0 || _selectedTrack >= _project.Tracks.Count || track != _project.Tracks[_selectedTrack])) continue;
                if (_workspaceTrackFilter == "Camera" && track.Kind != DemoTrackKind.Camera && track.Kind != DemoTrackKind.CameraRig) continue;
                if (_workspaceTrackFilter == "Objects" && track.Kind != DemoTrackKind.WorldObject && track.Kind != DemoTrackKind.ObjectSpeed) continue;
                if (_workspaceTrackFilter == "Actors" && track.Kind != DemoTrackKind.ActorPose) continue;
                tracks.Add(track);
            }
            // Imported sequence lanes are added by AppendImportedSequenceLanes after filtering, so
            // they sit below the project tracks.
            AppendImportedSequenceLanes(tracks);
            return tracks;
        }

        private void RenderWorkspaceTimeline()
        {
            if (!_workspaceReady || _project == null || _timelineViewport == null) return;
            UpdateTimelineMetrics(); SyncTimelineSelection();
            List<DemoTimelineTrack> filtered = FilterWorkspaceTracks();
            // Row count is the lane area height divided by the row height, at least 1. Height 170
            // with 34 px rows gives 5.
            int rows = Mathf.Max(1, Mathf.FloorToInt(_trackRows.rect.height / WorkspaceRowHeight));
            // Clamps scrolling so the last page stays full. With 12 tracks and 5 rows, the offset
            // ranges over 0..7.
            _workspaceTrackOffset = Mathf.Clamp(_workspaceTrackOffset, 0, Mathf.Max(0, filtered.Count - rows));
            _workspaceVisibleTracks.Clear();
            for (int index = _workspaceTrackOffset; index < Mathf.Min(filtered.Count, _workspaceTrackOffset + rows); index++)
                _workspaceVisibleTracks.Add(filtered[index]);
            while (_workspaceTimelineRows.Count < rows) _workspaceTimelineRows.Add(CreateWorkspaceTimelineRow(_workspaceTimelineRows.Count));
            for (int slot = 0; slot < _workspaceTimelineRows.Count; slot++)
            {
                WorkspaceTimelineRow row = _workspaceTimelineRows[slot];
                bool used = slot < _workspaceVisibleTracks.Count;
                row.Label.gameObject.SetActive(used); row.Lane.gameObject.SetActive(used);
                // Unused rows are hidden and unbound so clicks or drags on stale objects find no
                // track or key.
                if (!used)
                {
                    row.Track = null;
                    foreach (DemoKeyHandle key in row.Keys) { key.Track = null; key.Key = null; }
                    continue;
                }
                DemoTimelineTrack track = _workspaceVisibleTracks[slot];
                row.Track = track;
                // Imported lanes are selected by matching animation key, and project tracks by
                // their index in _project.Tracks.
                bool selected = track.ImportedAnimationLane
                    ? track.TargetKey == SPTVFXWorldEditorController.SelectedAnimationKey
                    : _project.Tracks.IndexOf(track) == _selectedTrack;
                row.Name.text = track.Kind == DemoTrackKind.ActorPose ? FriendlyActorName(track.TargetName)
                    : track.Kind == DemoTrackKind.WorldObject ? track.TargetName : DisplayTrackName(track);
                int count = track.Keys?.Count ?? 0;
                row.Count.text = count + (count == 1 ? " key" : " keys");
                row.Enabled.text = track.Enabled ? "ON" : "OFF";
                row.Name.color = selected ? Accent : TextColor;
                row.Enabled.color = track.Enabled ? Accent : Muted;
                row.LabelImage.color = selected ? SPTVFXUITheme.Selected : EditorPanel;
                row.LaneImage.color = selected ? SPTVFXUITheme.Selected : slot % 2 == 0 ? SPTVFXUITheme.Panel : SPTVFXUITheme.Header;
                row.Lane.sizeDelta = new Vector2(_timelineContentWidth, 34f);
                row.Lane.anchoredPosition = new Vector2(_timelineContentWidth / 2f, -slot * WorkspaceRowHeight - 17f);
                row.Events.Ticks.Clear();
                // Only camera tracks show recorded event ticks, and only deaths, shots and
                // markers. Ticks outside the lane or within 3 px of the previous drawn tick are
                // skipped, and at most 2048 are drawn. Starting previous at -5 lets a tick at x=0
                // pass. A death tick is flagged with y=1.
                if (track.Kind == DemoTrackKind.Camera && _project.Events != null)
                {
                    float previous = -5;
                    foreach (DemoEvent evt in _project.Events)
                    {
                        if (evt.Kind != DemoEventKind.Death && evt.Kind != DemoEventKind.Shot && evt.Kind != DemoEventKind.Marker) continue;
                        float x = TimeToX(evt.Time);
                        if (x < 0 || x > _timelineContentWidth || Mathf.Abs(x - previous) < 3f) continue;
                        row.Events.Ticks.Add(new Vector2(x, evt.Kind == DemoEventKind.Death ? 1 : 0));
                        previous = x;
                        if (row.Events.Ticks.Count >= 2048) break;
                    }
                }
                row.Events.SetVerticesDirty();
                RenderAnimatorSceneClips(row);
                RenderImportedSceneClips(row);
                int visible = 0;
                float lastSlot = float.NegativeInfinity;
                // Keys up to 12 px beyond either lane edge are still drawn, so diamonds on the
                // border are not cut off. A key within 10 px of the previous drawn key counts as
                // cluttered.
                if (track.Keys != null) foreach (DemoTimelineKey key in track.Keys)
                {
                    float x = TimeToX(key.Time);
                    if (x < -12f || x > _timelineContentWidth + 12f) continue;
                    bool cluttered = x - lastSlot < 10f;
                    lastSlot = x;
                    if (visible >= row.Keys.Count) row.Keys.Add(CreateWorkspaceKey(row));
                    // Handles come from the row's pool in drawing order, and a new one is created
                    // only when the pool runs out.
                    DemoKeyHandle handle = row.Keys[visible++];
                    handle.Track = track; handle.Key = key; handle.gameObject.SetActive(true);
                    handle.Pad.anchoredPosition = new Vector2(x, -17f);
                    // Child 0 is the rotated diamond created in CreateWorkspaceKey.
                    Image image = handle.transform.GetChild(0).GetComponent<Image>();
                    image.color = TimelineKeyTint(track, key);
                    // Cluttered diamonds alternate ±6 px by the already incremented visible count.
                    // With keys at x=100, 105 and 108, the second is raised 6 and the third
                    // lowered 6.
                    image.rectTransform.anchoredPosition = new Vector2(11f, -17f + (cluttered ? visible % 2 == 0 ? 6f : -6f : 0f));
                    handle.GetComponent<EditorTooltip>().Message = key.Time.ToString("0.000") + " s  /  " + key.Ease + "\nTranslucent diamonds show nearby keys. Alt-click cycles overlapping keys.";
                }
                // Leftover handles from a denser earlier draw are hidden and unbound.
                for (int index = visible; index < row.Keys.Count; index++) { row.Keys[index].gameObject.SetActive(false); row.Keys[index].Track = null; row.Keys[index].Key = null; }
            }
            RenderWorkspaceRuler();
            // A filter button is highlighted by comparing its label text with the filter string,
            // so the labels must match the filter values exactly.
            foreach (Button button in _workspaceFilterButtons) { TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(); label.color = label.text == _workspaceTrackFilter ? Accent : TextColor; }
            // Rows and keys created above are appended as later siblings, so the playhead, snap
            // guide and snap label are moved back to the end to draw on top.
            _playheadLine.SetAsLastSibling(); _playheadHandle.SetAsLastSibling(); _timelineSnapGuide.SetAsLastSibling(); _timelineSnapLabel.transform.SetAsLastSibling();
            UpdatePlayheadVisual();
        }

        /// <summary>
        /// Each track kind has a base hue blended 35% toward Accent. Kinds not listed use plain
        /// Accent.
        /// </summary>
        private static Color TrackTint(DemoTrackKind kind)
        {
            if (kind == DemoTrackKind.Camera || kind == DemoTrackKind.CameraRig) return Color.Lerp(new Color(.40f, .72f, .96f), Accent, .35f);
            if (kind == DemoTrackKind.ActorPose) return Color.Lerp(new Color(.77f, .59f, .96f), Accent, .35f);
            if (kind == DemoTrackKind.WorldObject) return Color.Lerp(new Color(.47f, .86f, .65f), Accent, .35f);
            if (kind == DemoTrackKind.Weather || kind == DemoTrackKind.PostProcessing) return Color.Lerp(new Color(.93f, .71f, .36f), Accent, .35f);
            return Accent;
        }

        /// <summary>
        /// Creates one pooled row: a clickable label in the label column and a lane in the track
        /// area, both at slot × WorkspaceRowHeight.
        /// </summary>
        private WorkspaceTimelineRow CreateWorkspaceTimelineRow(int slot)
        {
            WorkspaceTimelineRow row = new WorkspaceTimelineRow();
            row.Label = Top("Track", _trackLabelRows, 0f, slot * WorkspaceRowHeight, 244f, 34f);
            row.LabelImage = Image(row.Label, EditorPanel, true);
            Button labelButton = row.Label.gameObject.AddComponent<Button>();
            labelButton.targetGraphic = row.LabelImage;
            // The handler reads row.Track when clicked, so it stays correct as the pooled row is
            // rebound to other tracks, and it does nothing on an unbound row.
            labelButton.onClick.AddListener(() => { if (row.Track != null && row.Track.ImportedAnimationLane) SelectImportedSequenceLane(row.Track, null, false); else if (row.Track != null) SelectTimelineTrack(_project.Tracks.IndexOf(row.Track)); });
            var labelSplit = CalculateWorkspaceTrackTextRects();
            row.Name = Text("Name", row.Label, "", 11, FontStyle.Bold, TextColor, labelSplit[0].x, labelSplit[0].y, labelSplit[0].width, labelSplit[0].height);
            row.Name.alignment = TextAlignmentOptions.MidlineLeft; row.Name.overflowMode = TextOverflowModes.Ellipsis; row.Name.enableWordWrapping = false;
            row.Count = Text("Key count", row.Label, "", 10, FontStyle.Normal, Muted, labelSplit[1].x, labelSplit[1].y, labelSplit[1].width, labelSplit[1].height);
            row.Count.alignment = TextAlignmentOptions.MidlineLeft; row.Count.enableWordWrapping = false;
            // The ON/OFF toggle's text component is stored so the render pass can update its text
            // and color.
            row.Enabled = Button(row.Label, "ON", 200f, 6.5f, WorkspaceRowHeight, 23f, () => ToggleTimelineTrackEnabled(row.Track)).GetComponentInChildren<TextMeshProUGUI>();
            row.Lane = Top("Lane", _trackRows, 0f, slot * WorkspaceRowHeight, _timelineContentWidth, 34f);
            row.LaneImage = Image(row.Lane, EditorPanel, true);
            DemoTimelineMarquee marquee = row.Lane.gameObject.AddComponent<DemoTimelineMarquee>();
            marquee.Controller = this; marquee.Track = () => row.Track;
            DemoTrackContextTrigger trigger = row.Lane.gameObject.AddComponent<DemoTrackContextTrigger>();
            trigger.OnRightClick = eventData =>
            {
                if (row.Track != null && row.Track.ImportedAnimationLane) SelectImportedSequenceLane(row.Track, null, false);
                else ShowTrackContext(_project.Tracks.IndexOf(row.Track), eventData.position);
            };
            DemoTrackContextTrigger labelTrigger = row.Label.gameObject.AddComponent<DemoTrackContextTrigger>();
            // Label and lane share one right-click handler.
            labelTrigger.OnRightClick = trigger.OnRightClick;
            RectTransform eventLayer = StretchChild("Recorded events", row.Lane, 0f, 0f, 0f, 0f);
            // The tick layer is not a raycast target, so clicks pass through it to the lane's
            // marquee and context handlers.
            row.Events = eventLayer.gameObject.AddComponent<EditorEventTicks>(); row.Events.raycastTarget = false;
            return row;
        }

        /// <summary>
        /// A key handle is a transparent 22×34 hit pad holding an 8×8 square rotated 45° to draw as
        /// a diamond. The render pass positions it and binds its track and key.
        /// </summary>
        private DemoKeyHandle CreateWorkspaceKey(WorkspaceTimelineRow row)
        {
            RectTransform pad = Top("Key", row.Lane, 0f, 0f, 22f, 34f); Image(pad, Color.clear, true);
            RectTransform diamond = Top("Diamond", pad, 7f, 13f, 8f, 8f); diamond.localRotation = Quaternion.Euler(0f, 0f, 45f); Image(diamond, Accent, false);
            DemoKeyHandle key = pad.gameObject.AddComponent<DemoKeyHandle>(); key.Controller = this; key.Pad = pad;
            pad.gameObject.AddComponent<EditorTooltip>().Show = ShowWorkspaceTooltip;
            return key;
        }

        /// <summary>
        /// Chooses a ruler step of 1, 2 or 5 × 10^n that gives roughly one label per 100 px. For 30
        /// s visible across 800 px, raw is 3.75, the power is 1 and the fraction 3.75, so the step
        /// is 5 s. The Max(.001) guards Log10, and Max(2) caps raw at half the visible duration on
        /// narrow lanes.
        /// </summary>
        private void RenderWorkspaceRuler()
        {
            float raw = VisibleTimelineDuration / Mathf.Max(2, _timelineContentWidth / 100f);
            float power = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(Mathf.Max(.001f, raw))));
            float fraction = raw / power;
            float step = (fraction <= 1f ? 1f : fraction <= 2f ? 2f : fraction <= 5f ? 5f : 10f) * power;
            int used = 0;
            // Starts at the first step multiple at or after the scroll time. The .001 tolerance
            // keeps a label at the exact right edge from being lost to float error.
            for (float value = Mathf.Ceil(_timelineScrollTime / step) * step; value <= _timelineScrollTime + VisibleTimelineDuration + .001f; value += step)
            {
                string text = FormatWorkspaceRulerTime(value, step);
                // Label width is estimated at 7.7 px per character.
                float width = text.Length * 7.7f;
                float x = TimeToX(value);
                // Labels that do not fit are skipped without using a pool slot.
                if (!WorkspaceRulerLabelFits(x, width, _timelineContentWidth)) continue;
                if (used >= _workspaceRulerLabels.Count)
                {
                    TextMeshProUGUI item = Text("Ruler time", _timelineRuler, "", 11, FontStyle.Normal, Muted, 0f, 5f, width, 22f); item.enableWordWrapping = false; item.alignment = TextAlignmentOptions.MidlineLeft;
                    _workspaceRulerLabels.Add(item);
                }
                TextMeshProUGUI label = _workspaceRulerLabels[used++];
                label.gameObject.SetActive(true); label.text = text;
                SetPanelRect(label.rectTransform, x + 4f, 5f, width, 22f);
            }
            // Spare pooled labels from earlier, denser rulers are hidden.
            for (int index = used; index < _workspaceRulerLabels.Count; index++) _workspaceRulerLabels[index].gameObject.SetActive(false);
        }
    }
}
