/*
 * Shows the project's world-object animation tracks as a paged list: each track gets a name
 * button, an enabled toggle, a key count and a key strip scaled to the whole demo.
 * BuildMotionDirectorWindow creates a fixed pool of row widgets once and leaves the window hidden.
 * OpenMotionDirector picks the page that holds the selected track, shows the window and refreshes
 * it. RefreshMotionDirectorWindow rebinds each pooled row to a track and lays out the playhead and
 * pooled key markers. Button callbacks read the row's current Track when they are clicked, so the
 * same widgets serve every page.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // The motion director: every scene object's motion track at a glance, four tracks per page,
    // each with its keys on a strip of the whole demo. A key click selects the object and jumps to
    // the key; the row opens the object's properties.
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Four rows fill the window's height, and at most 48 key markers are created per row.
        /// </summary>
        private const int MotionDirectorRowsPerPage = 4, MotionDirectorKeyMarkers = 48;
        /// <summary>
        /// Matches the 504-pixel row width, so a strip spans the full row.
        /// </summary>
        private const float MotionDirectorLaneWidth = 504f;

        /// <summary>
        /// Track is reassigned on every refresh; the row's button closures read it at click time
        /// rather than capturing a track.
        /// </summary>
        private sealed class MotionDirectorRow
        {
            internal RectTransform Root, Lane, Playhead;
            internal TextMeshProUGUI Name, Enabled, Count;
            internal readonly List<Button> Keys = new List<Button>();
            internal DemoTimelineTrack Track;
        }

        private void BuildMotionDirectorWindow()
        {
            // The window is built once and hidden at the end; opening it only shows it and
            // refreshes.
            _motionDirectorWindow = Top("Motion director", _canvasObject.transform, 0f, 0f, WorkspaceInspectorWidth, 470f);
            Image(_motionDirectorWindow, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_motionDirectorWindow, "MOTION DIRECTOR", CloseContextInspector);
            _motionDirectorStatus = Text("Status", _motionDirectorWindow, string.Empty, 11, FontStyle.Normal, Muted,
                WorkspaceInspectorInset, 50f, 504f, 38f);
            for (int r = 0; r < MotionDirectorRowsPerPage; r++)
            {
                MotionDirectorRow row = new MotionDirectorRow();
                // Rows sit 72 pixels apart from y 96, so the fourth ends at 378, above the page
                // controls at 390.
                row.Root = Top("Object track " + r, _motionDirectorWindow, WorkspaceInspectorInset, 96f + r * 72f, 504f, 66f);
                // The lambda captures this iteration's own row object, so each name button acts on
                // whatever track that row holds when clicked.
                row.Name = Button(row.Root, string.Empty, 0f, 0f, 300f, 28f, () => SelectMotionDirectorTrack(row.Track), false, true)
                    .GetComponentInChildren<TextMeshProUGUI>();
                row.Name.richText = false;
                row.Name.overflowMode = TextOverflowModes.Ellipsis;
                row.Enabled = Button(row.Root, string.Empty, 308f, 0f, 100f, 28f, () => ToggleTimelineTrackEnabled(row.Track), false, true)
                    .GetComponentInChildren<TextMeshProUGUI>();
                row.Count = Text("Keys", row.Root, string.Empty, 11, FontStyle.Normal, Muted, 416f, 0f, 88f, 28f);
                row.Count.alignment = TextAlignmentOptions.MidlineRight;
                row.Lane = Top("Key strip", row.Root, 0f, 34f, MotionDirectorLaneWidth, 24f);
                Image(row.Lane, EditorControl, false);
                row.Playhead = Top("Playhead", row.Lane, 0f, 0f, 2f, 24f);
                Image(row.Playhead, Accent, false);
                _motionDirectorRows.Add(row);
            }
            _motionDirectorPageLabel = Text("Page", _motionDirectorWindow, string.Empty, 11, FontStyle.Normal, TextColor, 186f, 390f, 168f, 28f);
            _motionDirectorPageLabel.alignment = TextAlignmentOptions.Midline;
            // Paging past either end is allowed here; RefreshMotionDirectorWindow clamps the page
            // back into range.
            Button(_motionDirectorWindow, "◀ Previous page", WorkspaceInspectorInset, 390f, 160f, 28f, () => StepMotionDirectorPage(-1), false, true);
            Button(_motionDirectorWindow, "Next page ▶", 362f, 390f, 160f, 28f, () => StepMotionDirectorPage(1), false, true);
            Button(_motionDirectorWindow, "Key selection at playhead", WorkspaceInspectorInset, 426f, 246f, 28f, () => AddWorldObjectKeyAtPlayhead(false), false, true);
            Button(_motionDirectorWindow, "Curves…", 272f, 426f, 250f, 28f, OpenGraphEditor, false, true);
            _motionDirectorWindow.gameObject.SetActive(false);
        }

        private void OpenMotionDirector()
        {
            // Without a project track list there is nothing to page through, so the window stays
            // closed.
            if (_project?.Tracks == null)
            {
                ShowEditorNotification("Open a project with timeline tracks first.", false);
                return;
            }
            _objectTimelineView = true;
            // The page that holds the selected track is shown first.
            if (_selectedTrack >= 0 && _selectedTrack < _project.Tracks.Count)
            {
                int index = GetWorldObjectAnimationTracks().IndexOf(_project.Tracks[_selectedTrack]);
                // Integer division maps the track's position to its page: position 5 gives page 1.
                if (index >= 0) _objectTimelinePage = index / MotionDirectorRowsPerPage;
            }
            ShowContextInspector(_motionDirectorWindow);
            // Refresh runs after the window is shown, because it returns early while the window is
            // inactive.
            RefreshMotionDirectorWindow();
        }

        private void StepMotionDirectorPage(int step)
        {
            _objectTimelinePage += step;
            RefreshMotionDirectorWindow();
        }

        // Selects the track's object in the world editor and shows its properties.
        private void SelectMotionDirectorTrack(DemoTimelineTrack track)
        {
            // A row may still hold a track that was removed from the project since the last
            // refresh; such a click does nothing.
            if (track == null || _project?.Tracks == null || !_project.Tracks.Contains(track)) return;
            SPTVFXWorldEditorController.SelectAnimationTarget(track.TargetKey, track.TargetPath, track.TargetName, track.TargetIsLight);
            _selectedTrack = _project.Tracks.IndexOf(track);
            RefreshAll("selected " + DisplayTrackName(track).ToLowerInvariant());
        }

        // A key click selects the key's object first, because SelectWorldObjectMotionKey only
        // takes keys of the selected object's track.
        private void SelectMotionDirectorKey(DemoTimelineTrack track, DemoTimelineKey key)
        {
            if (track == null || key == null) return;
            SPTVFXWorldEditorController.SelectAnimationTarget(track.TargetKey, track.TargetPath, track.TargetName, track.TargetIsLight);
            // The notification appears when SelectWorldObjectMotionKey returns false.
            if (!SelectWorldObjectMotionKey(key)) ShowEditorNotification("This key's object could not be selected.", false);
        }

        private void RefreshMotionDirectorWindow()
        {
            // While hidden the window ignores refreshes, so callers can request one at any time.
            if (_motionDirectorWindow == null || !_motionDirectorWindow.gameObject.activeSelf || _project?.Tracks == null) return;
            List<DemoTimelineTrack> tracks = GetWorldObjectAnimationTracks();
            // Rounds up to whole pages, with at least one: 9 tracks give (9 + 3) / 4 = 3 pages,
            // and 0 tracks give page 1 of 1.
            int pages = Mathf.Max(1, (tracks.Count + MotionDirectorRowsPerPage - 1) / MotionDirectorRowsPerPage);
            _objectTimelinePage = Mathf.Clamp(_objectTimelinePage, 0, pages - 1);
            DemoTimelineTrack selected = _selectedTrack >= 0 && _selectedTrack < _project.Tracks.Count ? _project.Tracks[_selectedTrack] : null;
            // A floor of 0.01 s keeps the time-to-pixel divisions below finite when the project
            // has no length.
            float duration = Mathf.Max(0.01f, _project.Duration);
            // Tracks with a null key list count as zero keys in the total.
            _motionDirectorStatus.text = tracks.Count == 0
                ? "No object is animated yet. Select an object and key it at the playhead."
                : tracks.Count + (tracks.Count == 1 ? " animated object" : " animated objects") + "  /  " + tracks.Sum(t => t.Keys?.Count ?? 0) + " keys"
                    + "\nPlayhead " + FormatTime(_playhead) + " of " + FormatTime(_project.Duration);
            _motionDirectorPageLabel.text = "Page " + (_objectTimelinePage + 1) + " of " + pages;
            for (int r = 0; r < _motionDirectorRows.Count; r++)
            {
                MotionDirectorRow row = _motionDirectorRows[r];
                int index = _objectTimelinePage * MotionDirectorRowsPerPage + r;
                // Row r shows track page * 4 + r; rows past the end of the list are hidden.
                row.Track = index < tracks.Count ? tracks[index] : null;
                row.Root.gameObject.SetActive(row.Track != null);
                if (row.Track == null) continue;
                DemoTimelineTrack track = row.Track;
                row.Name.text = CompactUiValue(DisplayTrackName(track), 40, "UNTITLED");
                row.Name.color = ReferenceEquals(track, selected) ? Accent : TextColor;
                row.Enabled.text = track.Enabled ? "ENABLED" : "DISABLED";
                row.Enabled.color = track.Enabled ? Accent : Muted;
                int count = track.Keys?.Count ?? 0;
                row.Count.text = count + (count == 1 ? " key" : " keys");
                // The 2-pixel playhead travels over 502 pixels so it never leaves the strip: 5 s
                // of a 20 s demo puts it at 0.25 * 502 = 125.5.
                SetPanelRect(row.Playhead, Mathf.Clamp01(_playhead / duration) * (MotionDirectorLaneWidth - 2f), 0f, 2f, 24f);
                // Markers are pooled; a track with more keys than markers shows an even spread.
                int shown = Mathf.Min(count, MotionDirectorKeyMarkers);
                for (int k = 0; k < shown; k++)
                {
                    // With more keys than markers, marker k shows key k * count / shown: 96 keys
                    // map to keys 0, 2, 4 … 94; 50 keys map marker 47 to key 48. The index stays
                    // below count because k is below shown.
                    DemoTimelineKey key = track.Keys[shown == count ? k : k * count / shown];
                    if (k >= row.Keys.Count)
                    {
                        // The loop variable is copied because a lambda capturing k itself would
                        // see its final value.
                        int marker = k;
                        Button created = Button(row.Lane, string.Empty, 0f, 4f, 8f, 16f, () => ClickMotionDirectorMarker(row, marker), false, false);
                        row.Keys.Add(created);
                    }
                    Button button = row.Keys[k];
                    button.gameObject.SetActive(true);
                    // An 8-pixel marker moves over 496 pixels so it stays inside the strip.
                    SetPanelRect((RectTransform)button.transform, Mathf.Clamp01(key.Time / duration) * (MotionDirectorLaneWidth - 8f), 4f, 8f, 16f);
                    button.image.color = ReferenceEquals(key, _selectedKey) ? Accent : TextColor;
                }
                // Pooled markers beyond this track's shown count stay created but hidden.
                for (int k = shown; k < row.Keys.Count; k++) row.Keys[k].gameObject.SetActive(false);
            }
        }

        private void ClickMotionDirectorMarker(MotionDirectorRow row, int marker)
        {
            DemoTimelineTrack track = row.Track;
            // The keys are re-read at click time, because the track's keys may have changed since
            // the markers were laid out.
            int count = track?.Keys?.Count ?? 0;
            if (count == 0) return;
            int shown = Mathf.Min(count, MotionDirectorKeyMarkers);
            // A marker left over from a track with more keys is ignored.
            if (marker >= shown) return;
            // The same mapping as the refresh picks the key, so the click selects the key the
            // marker was drawn for.
            SelectMotionDirectorKey(track, track.Keys[shown == count ? marker : marker * count / shown]);
        }
    }
}
