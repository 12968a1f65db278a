/*
 * Fills the raid library page. RefreshDemoLibraryUi takes a snapshot of recordings or projects
 * from SPTVFXDemoController, hands it to SPTVFXLibraryView.SetEntries with the search text and the
 * selected path, then reads VisibleCount back for the footer and sets which buttons can be used.
 * The view is a pool of row buttons. Each row keeps its index, and a click looks up the entry from
 * the last filtered list, so the rows and that list are shared state. Create must run before
 * SetEntries, because it assigns Content and the empty label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public partial class SPTMVMUI
    {
        /// <summary>
        /// Fills the library page from the controller's snapshot of recordings or projects and
        /// sets the footer to the selection. Without force it runs at most twice a second, which
        /// is enough to follow entries whose metadata is still loading.
        /// </summary>
        private void RefreshDemoLibraryUi(bool force)
        {
            // A missing view returns even on a forced call. Otherwise only a forced call skips the
            // half-second throttle.
            if (_raidLibraryView == null || !force && Time.unscaledTime < _nextLibraryRefresh)
            {
                return;
            }

            // A refresh at 10.2 s makes unforced calls wait until 10.7 s.
            _nextLibraryRefresh = Time.unscaledTime + 0.5f;
            bool projects = _demoLibraryMode == DemoLibraryMode.Projects;
            string blockReason = SPTVFXDemoController.LibraryOpenBlockReason;
            List<SPTVFXDemoLibraryEntry> entries = projects
                ? SPTVFXDemoController.GetProjectLibrarySnapshot()
                : SPTVFXDemoController.GetDemoLibrarySnapshot();
            // This runs before the footer text, because the footer uses VisibleCount, which
            // SetEntries updates.
            _raidLibraryView.SetEntries(
                entries,
                _selectedDemoPath,
                _raidLibrarySearch.text,
                projects
                    ? "No projects yet. Create one from a recording."
                    : "No recordings yet. Record a raid in Capture or save the replay buffer.");

            // A selection whose file is gone is dropped, so no button acts on a vanished path.
            SPTVFXDemoLibraryEntry selected = entries.FirstOrDefault(entry => string.Equals(entry.Path, _selectedDemoPath, StringComparison.OrdinalIgnoreCase));
            // The path is matched ignoring case, the same test SetEntries uses to highlight a row.
            if (selected == null)
            {
                _selectedDemoPath = string.Empty;
            }

            // An entry that is still loading counts as not replayable even if its file is valid.
            bool replayable = selected != null && selected.Replayable && !selected.Loading;
            // The checks run in order: a block reason, then no selection, then loading or invalid,
            // then the mode-specific hint. Only the first that applies is shown.
            _demoSelectionText.text = !string.IsNullOrEmpty(blockReason) ? blockReason
                : selected == null ? _raidLibraryView.VisibleCount + " entries. Select a recording or project."
                : !replayable ? (selected.Loading ? "Reading metadata…" : "Unavailable: " + selected.InvalidReason)
                : projects
                    ? "Project: " + selected.ProjectName + "  /  edits are saved with this project."
                    : "Recording: " + selected.ProjectName + "  /  create a project to keep edits separate.";

            // The two mode buttons always get opposite colors; in projects mode the projects
            // button takes Selected.
            _demosModeButton.targetGraphic.color = projects ? SPTVFXUITheme.Control : SPTVFXUITheme.Selected;
            _projectsModeButton.targetGraphic.color = projects ? SPTVFXUITheme.Selected : SPTVFXUITheme.Control;
            SPTVFXTabGradient.Select(_demosModeButton, !projects);
            SPTVFXTabGradient.Select(_projectsModeButton, projects);

            // The empty-list action leads to where entries come from.
            _raidLibraryEmptyAction.gameObject.SetActive(entries.Count == 0);
            _raidLibraryEmptyActionLabel.text = projects ? "OPEN RECORDINGS" : "OPEN CAPTURE";

            // Watching also needs an empty block reason. Promote checks only the mode and the
            // selection.
            _watchDemoButton.interactable = string.IsNullOrEmpty(blockReason) && replayable;
            _watchDemoButtonLabel.text = projects ? "Open project" : "Watch Raid";
            _raidLibraryStudio.interactable = SPTVFXDemoController.CanOpenWorkspace;
            _promoteDemoButton.interactable = !projects && replayable;
            // Rename and delete need only a selected project, even one that is loading or
            // unreadable.
            _renameProjectButton.interactable = projects && selected != null;
            _deleteProjectButton.interactable = projects && selected != null;
            RefreshConsoleBreadcrumbs();
        }
    }

    /// <summary>
    /// A scrolling list of library entries inside a viewport, filtered by a search text. Rows are
    /// pooled; clicking one reports its entry through Selected.
    /// </summary>
    internal sealed class SPTVFXLibraryView : MonoBehaviour
    {
        /// <summary>
        /// Rows sit every 56 units: 52 of height plus a 4 gap.
        /// </summary>
        private const float RowHeight = 52f;
        private const float RowGap = 4f;
        private readonly List<Button> _rows = new List<Button>();
        private readonly List<SPTVFXDemoLibraryEntry> _visible = new List<SPTVFXDemoLibraryEntry>();
        private TMP_FontAsset _font;
        private TextMeshProUGUI _empty;

        internal RectTransform Content { get; private set; }
        internal Action<SPTVFXDemoLibraryEntry> Selected;
        /// <summary>
        /// Counts only entries that passed the search filter, not every entry that was passed in.
        /// </summary>
        internal int VisibleCount => _visible.Count;

        internal static SPTVFXLibraryView Create(RectTransform viewport, TMP_FontAsset font)
        {
            SPTVFXLibraryView view = viewport.gameObject.AddComponent<SPTVFXLibraryView>();
            view._font = font;
            viewport.gameObject.AddComponent<RectMask2D>();
            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 32f;
            // Rows hang from the top edge and the content grows downward with them.
            view.Content = SPTVFXUIOverflow.Rect(viewport, "Entries", 0f, 0f, 0f, 0f);
            view.Content.anchorMax = Vector2.one;
            view.Content.sizeDelta = Vector2.zero;
            scroll.viewport = viewport;
            scroll.content = view.Content;
            SPTVFXUIStyle.VerticalScrollbar(scroll, viewport);
            // The empty label is a child of the viewport, not of Content, so it stays in place
            // however tall Content is.
            view._empty = view.Label(viewport, "Empty", 16f, 16f, 560f, 64f, 12f, SPTVFXUITheme.Muted);
            view._empty.enableWordWrapping = true;
            return view;
        }

        /// <summary>
        /// Shows the entries whose name, map or file match search (case ignored), marks the one at
        /// selectedPath, and shows emptyMessage when there are no entries at all.
        /// </summary>
        internal void SetEntries(IEnumerable<SPTVFXDemoLibraryEntry> entries, string selectedPath, string search, string emptyMessage)
        {
            // A null search counts as empty. Trimming means a query of spaces shows every entry.
            string query = (search ?? string.Empty).Trim();
            int total = 0;
            _visible.Clear();
            foreach (SPTVFXDemoLibraryEntry entry in entries)
            {
                if (entry == null)
                {
                    continue;
                }
                // Non-null entries are counted before filtering, so the empty message can tell "no
                // entries" apart from "no matches".
                total++;
                // Only the file name of the path is searched, so folder names never match.
                if (query.Length == 0 || Contains(entry.ProjectName, query) || Contains(entry.Map, query) || Contains(System.IO.Path.GetFileName(entry.Path), query))
                {
                    _visible.Add(entry);
                }
            }

            // The pool only grows. Extra rows are hidden below, never destroyed.
            while (_rows.Count < _visible.Count)
            {
                _rows.Add(CreateRow(_rows.Count));
            }

            for (int index = 0; index < _rows.Count; index++)
            {
                Button row = _rows[index];
                bool shown = index < _visible.Count;
                row.gameObject.SetActive(shown);
                if (!shown)
                {
                    continue;
                }

                SPTVFXDemoLibraryEntry entry = _visible[index];
                bool selected = string.Equals(entry.Path, selectedPath, StringComparison.OrdinalIgnoreCase);
                row.targetGraphic.color = selected ? SPTVFXUITheme.Selected : SPTVFXUITheme.Control;
                // Index 0 is the name and index 1 the details, in the order CreateRow adds them.
                TextMeshProUGUI[] labels = row.GetComponentsInChildren<TextMeshProUGUI>(true);
                labels[0].text = string.IsNullOrEmpty(entry.ProjectName) ? System.IO.Path.GetFileNameWithoutExtension(entry.Path) : entry.ProjectName;
                labels[0].color = selected ? SPTVFXUITheme.Accent : SPTVFXUITheme.Text;
                // Empty parts are left out of the join. The actors part is never empty, so
                // "Customs", "12:30" and no size give "Customs  ·  12:30  ·  N actors".
                labels[1].text = entry.Loading ? "Reading metadata…"
                    : !entry.Replayable ? "Unavailable: " + entry.InvalidReason
                    : string.Join("  ·  ", new[] { entry.Map, entry.Duration, entry.FileSize, entry.Actors + " actors" }.Where(part => !string.IsNullOrEmpty(part)));
            }

            // With three visible rows the height is 3 × 56 + 4 = 172, which ends 4 below the last
            // row.
            Content.sizeDelta = new Vector2(0f, _visible.Count * (RowHeight + RowGap) + RowGap);
            _empty.gameObject.SetActive(_visible.Count == 0);
            // If entries exist but none match, the trimmed query is quoted instead of the caller's
            // message.
            _empty.text = total == 0 ? emptyMessage : "Nothing matches \"" + query + "\".";
        }

        private static bool Contains(string value, string query)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private Button CreateRow(int index)
        {
            // Row 2 starts at 4 + 2 × 56 = 116, which agrees with the height set in SetEntries.
            RectTransform rect = SPTVFXUIOverflow.Rect(Content, "Entry " + index, 8f, RowGap + index * (RowHeight + RowGap), 0f, RowHeight);
            // Stretched across the content with an 8-unit margin each side.
            rect.anchorMax = Vector2.one;
            rect.offsetMax = new Vector2(-8f, rect.offsetMax.y);
            Image background = rect.gameObject.AddComponent<Image>();
            background.color = SPTVFXUITheme.Control;
            SPTVFXUITheme.Track(background, background.color);
            SPTVFXConsoleSurface.Round(background);
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            SPTVFXUIStyle.Button(button);
            Label(rect, "Name", 12f, 6f, 1000f, 22f, 13f, SPTVFXUITheme.Text);
            Label(rect, "Details", 12f, 28f, 1000f, 18f, 10f, SPTVFXUITheme.Muted);
            // The row index is fixed; the entry behind it is looked up at click time.
            button.onClick.AddListener(() =>
            {
                // After a narrower search the list can be shorter than the pool, so the index is
                // checked first.
                if (index < _visible.Count)
                {
                    Selected?.Invoke(_visible[index]);
                }
            });
            return button;
        }

        private TextMeshProUGUI Label(Transform parent, string name, float x, float y, float width, float height, float size, Color color)
        {
            TextMeshProUGUI text = SPTVFXUIOverflow.Rect(parent, name, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
            // Without a font asset the text keeps whatever font the style call leaves.
            if (_font != null)
            {
                text.font = _font;
            }
            SPTVFXUIStyle.Text(text, size);
            text.color = color;
            SPTVFXUITheme.Track(text, color);
            text.alignment = TextAlignmentOptions.MidlineLeft;
            // Names and details stay on one line.
            text.enableWordWrapping = false;
            return text;
        }
    }
}
