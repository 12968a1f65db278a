/*
 * Runs drag-and-drop reordering and keyboard shortcuts for the two scene explorer lists: the large
 * world editor explorer and the compact workspace scene list. A few small helpers for actor locks,
 * the map catalog scan and screen media sit alongside. A non-null _sceneDragKeys marks a drag in
 * progress, and every drag method checks it. BeginSceneDrag gathers the units to move and builds
 * the ghost. UpdateSceneDrag then runs on pointer events and on each ghost tick: it raycasts,
 * picks a target row and placement, and checks them with Organization.CanDrop. EndSceneDrag forces
 * one last update and applies the move through EditSceneOrganization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
		/// <summary>
		/// Returns true when a shortcut was handled and stamps _editorShortcutConsumedFrame with
		/// the current frame. Returns false so the key can fall through to other handlers.
		/// </summary>
		internal static bool HandleSceneExplorerShortcuts()
		{
			SPTVFXDemoController owner = _instance;
			GameObject focusedObject = EventSystem.current?.currentSelectedGameObject;
			// While a drag is in progress, every shortcut is swallowed so the tree cannot change
			// under the drag.
			if (owner?._sceneDragKeys != null) {
				_editorShortcutConsumedFrame = Time.frameCount;
				return true;
			}
			// Acts only when keyboard focus is inside one of the two explorer panels, and no text
			// field, confirmation or choice menu owns input.
			if (owner == null || focusedObject == null || TextInputActive || WorkspaceConfirmationOpen || SPTVFXChoiceMenu.OwnsInput
				|| !(focusedObject.transform.IsChildOf(owner._workspaceScene) || (owner._worldEditorExplorer != null && focusedObject.transform.IsChildOf(owner._worldEditorExplorer))))
				return false;
			bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
			bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			// The camera row is never part of a group, duplicate, copy or delete action.
			string[] selected = owner._sceneSelected.Where(key => key != "camera").ToArray();
			// World actions need a non-empty selection made up only of world items, none of them
			// locked.
			bool groupable = selected.Length != 0 && selected.All(SceneWorldItem) && !selected.Any(owner.Organization.IsLocked);
			// Prefers the focused container row; otherwise uses the selected subject when exactly
			// one is selected.
			WorkspaceSceneEntry focused = owner._workspaceEntries.Concat(owner._explorerTree).FirstOrDefault(entry => entry.Id == owner._sceneFocusedContainer)
				?? (selected.Length == 1 ? owner._sceneSubjects.FirstOrDefault(entry => entry.Id == selected[0]) : null);
			if (Input.GetKeyDown(KeyCode.F2) && focused != null)
				owner.PromptSceneRename(focused);
			else if (control && Input.GetKeyDown(KeyCode.G) && groupable) {
				// Ctrl+Shift+G ungroups. Ctrl+G on a single item creates nothing but still counts
				// as consumed.
				if (shift) owner.EditSceneOrganization("Ungroup", o => o.Ungroup(selected));
				else if (selected.Length > 1)
					owner.PromptSceneName("Group selection", "", owner.Organization.NewName("Group", owner.Organization.Groups.Select(g => g.Name)),
						name => owner.EditSceneOrganization("Group selection", o => o.CreateGroup(name, selected)));
			} else if (control && Input.GetKeyDown(KeyCode.D) && groupable)
				owner.RunSceneWorldAction(selected, SPTVFXWorldEditorController.DuplicateSceneSelection);
			else if (MELVERIOPlugin.WorldEditorDelete.Value.IsDown()) {
				// Delete tries three things in order: a focused folder, then a groupable world
				// selection, then an unlocked pose actor.
				if (focused?.Folder == true) owner.EditSceneOrganization("Remove folder", o => o.RemoveFolder(focused.ContainerId));
				else if (groupable) owner.RunSceneWorldAction(selected, () => SPTVFXWorldEditorController.DeleteSelection());
				else if (focused?.ActorId != null && !owner.Organization.IsLocked(focused.Id) && owner.FindPoseActor(focused.ActorId) != null) {
					// DeleteSelectedPoseActor works on _poseActorId, so the focused actor is made
					// current first.
					owner._poseActorId = focused.ActorId;
					owner.DeleteSelectedPoseActor();
					RefreshSceneOrganization();
				}
			} else if (MELVERIOPlugin.WorldEditorCopy.Value.IsDown()) {
				if (groupable)
					owner.RunSceneWorldAction(selected, () => SPTVFXWorldEditorController.CopySelection());
			} else if (MELVERIOPlugin.WorldEditorPaste.Value.IsDown()) SPTVFXWorldEditorController.PasteSceneSelection();
			else return false;
			_editorShortcutConsumedFrame = Time.frameCount;
			return true;
		}

		/// <summary>
		/// Starts a drag from a row in the compact list (large false) or the large explorer (large
		/// true).
		/// </summary>
		void BeginSceneDrag(int slot, bool large, PointerEventData e)
		{
			// The row recorded at press time wins over the row now under the slot, so a drag that
			// starts moving still carries what was pressed.
			WorkspaceSceneEntry source = ScenePressedEntry(slot, large) ?? SceneEntryAt(slot, large);
			if (source == null || source.Id == "camera" || source.Deleted) return;
			if (_sceneDragKeys != null) CancelSceneDrag();
			CloseOpenPopup();
			// Dragging an unselected row first selects it, using the modifier keys held at press.
			if (!SceneEntrySelected(source)) SelectSceneRow(source, large, _scenePressShift, _scenePressCtrl);
			// A folder drags only itself; anything else drags the whole selection, widened by
			// Organization.DragUnits.
			_sceneDragKeys = Organization.DragUnits(source.Folder ? new[] { source.Id } : _sceneSelected.ToArray());
			_sceneDragEdge = 0;
			_sceneHoverFolder = null;
			_sceneDropTarget = null;
			_sceneDropValid = false;
			// Revision -1 and poll time 0 make the UpdateSceneDrag call below skip its throttle
			// and recompute.
			_sceneDragRowsRevision = -1;
			_sceneDragPollAt = 0;
			// With three keys this reads "Dragging 3 entries  /  Esc: cancel".
			_sceneDragFooter = "Dragging " + (_sceneDragKeys.Length == 1 ? "1 entry" : _sceneDragKeys.Length + " entries") + "  /  Esc: cancel";
			BuildSceneDragGhost(source, large);
			if (_workspaceSceneCount != null) _workspaceSceneCount.text = _sceneDragFooter;
			if (_worldEditorExplorerPageLabel != null) _worldEditorExplorerPageLabel.text = _sceneDragFooter;
			UpdateSceneDrag(e);
		}

		void UpdateSceneDrag(PointerEventData e)
		{
			if (_sceneDragKeys == null) return;
			// The pointer is cached so the ghost's Tick can re-run this method between pointer
			// events.
			_sceneDragPointer = e;
			if (Input.GetKeyDown(KeyCode.Escape) || !IsOpen || SPTMVMUI.PreferencesOwnInput) { CancelSceneDrag(); return; }
			MoveSceneDragGhost(e);
			if (WorkspaceConfirmationOpen || SPTVFXChoiceMenu.OwnsInput) { ClearSceneDrop(); return; }
			// Throttles the work: it is skipped when the position and both revisions are unchanged
			// and less than 0.08 s has passed.
			if (_sceneDragPosition == e.position && _sceneDragRowsRevision == _sceneRowsRevision
				&& _sceneDragWorldRevision == SPTVFXWorldEditorController.SceneRevision
				&& Time.unscaledTime < _sceneDragPollAt) return;
			_sceneDragPosition = e.position;
			_sceneDragRowsRevision = _sceneRowsRevision;
			_sceneDragWorldRevision = SPTVFXWorldEditorController.SceneRevision;
			_sceneDragPollAt = Time.unscaledTime + 0.08f;
			_sceneDragHits.Clear();
			_eventSystem.RaycastAll(e, _sceneDragHits);
			if (_sceneDragHits.Count == 0) { ClearSceneDrop(); return; }
			// Pass 0 checks the large explorer and pass 1 the compact list; the first panel that
			// holds the pointer handles it and returns.
			for (int pass = 0; pass < 2; pass++) {
				bool large = pass == 0;
				RectTransform root = large ? _worldEditorExplorer : _workspaceScene;
				RectTransform rows = large ? _worldEditorExplorerRows : _workspaceSceneRows;
				if (root == null || !root.gameObject.activeInHierarchy || rows == null || !RectTransformUtility.RectangleContainsScreenPoint(rows, e.position, e.pressEventCamera)) continue;
				// The topmost raycast hit must lie inside this panel, so a popup above the list
				// blocks the drop.
				if (!_sceneDragHits[0].gameObject.transform.IsChildOf(root)) continue;
				// Nothing may be dropped while a list shows its Deleted filter.
				if (string.Equals(large ? _worldEditorExplorerFilter : _workspaceCategory, "Deleted", StringComparison.OrdinalIgnoreCase)) { ClearSceneDrop(); return; }
				if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rows, e.position, e.pressEventCamera, out Vector2 point)) { ClearSceneDrop(); return; }
				// y is measured downward from the top edge of the rows area.
				float y = rows.rect.yMax - point.y;
				List<WorkspaceSceneEntry> entries = large ? _explorerTree : _workspaceEntries;
				int visibleRows = SceneVisibleRows(large);
				int offset = large ? _worldEditorExplorerPage : _workspaceSceneOffset;
				// Auto-scroll runs only when there are more entries than visible rows. The top 20
				// px scrolls up and the last 20 px of min(height, rows×32) scrolls down. With 10
				// visible rows in a 330 px area, the lower band starts at y 300.
				int edge = entries.Count > visibleRows ? y < 20f ? -1
					: y > Math.Min(rows.rect.height, visibleRows * 32f) - 20f ? 1 : 0 : 0;
				// Entering a new edge band waits 0.35 s before the first scroll; later steps
				// repeat every 0.12 s.
				if (edge != _sceneDragEdge) { _sceneDragEdge = edge; _sceneDragScrollAt = Time.unscaledTime + 0.35f; }
				if (edge != 0 && Time.unscaledTime >= _sceneDragScrollAt) {
					int next = Mathf.Clamp(offset + edge, 0, Math.Max(0, entries.Count - visibleRows));
					if (next != offset) { if (large) _worldEditorExplorerPage = next; else _workspaceSceneOffset = next; offset = next; _sceneDragScrollAt = Time.unscaledTime + 0.12f; RenderSceneRows(large); }
				}
				// Rows are 32 px tall. For example, y 70 gives row 2 with fraction 0.1875.
				int row = Mathf.FloorToInt(y / 32f);
				WorkspaceSceneEntry target = row >= 0 && row < visibleRows && row + offset < entries.Count ? entries[row + offset] : null;
				float fraction = y / 32f - row;
				int index = row + offset;
				string unit = target == null ? null : Organization.Unit(target.Id);
				// A row that belongs to a larger unit is swapped for that unit's row, with a
				// placement of after. If that unit row is not in the list, no drop is offered.
				if (target != null && unit != target.Id) {
					index = entries.FindIndex((WorkspaceSceneEntry item) => item.Id == unit);
					if (index < 0) { ClearSceneDrop(); return; }
					target = entries[index];
					fraction = 1;
				}
				int placement = SceneDropPlacement(target, fraction);
				// CanDrop and the hint are re-evaluated only when the target, the placement or the
				// world revision changes.
				bool feedback = _sceneDropTarget != target?.Id || _sceneDropPlacement != placement || _sceneDropCheckedRevision != _sceneDragWorldRevision;
				_sceneDropTarget = target?.Id;
				_sceneDropPlacement = placement;
				if (feedback) {
					_sceneDropValid = Organization.CanDrop(_sceneDragKeys, _sceneDropTarget, placement);
					_sceneDropCheckedRevision = _sceneDragWorldRevision;
					SetSceneDragHint(!_sceneDropValid ? "Choose another destination"
						: target == null ? "Move to scene root" : placement == 0 ? "Into " + target.Name
						: (placement < 0 ? "Before " : "After ") + target.Name);
				}
				if (!_sceneDropValid) { HideSceneDropMarker(); _sceneHoverFolder = null; return; }
				// The marker is also redrawn after the rows re-render, or when it is missing,
				// under another parent or hidden.
				if (feedback || _sceneMarkerRowsRevision != _sceneRowsRevision || _sceneDropFeedback == null || _sceneDropFeedback.parent != rows || !_sceneDropFeedback.gameObject.activeSelf) {
					if (_sceneDropFeedback == null) {
						_sceneDropFeedback = Top("Scene drop target", rows, 0f, 0f, rows.rect.width, 2f);
						_sceneDropImage = Image(_sceneDropFeedback, Accent, false);
					}
					if (_sceneDropFeedback.parent != rows) { _sceneDropFeedback.SetParent(rows, false); _sceneDropFeedback.SetAsLastSibling(); }
					int displayIndex = index;
					// For an "after" drop the index skips past deeper rows, so the marker sits
					// below the target's whole subtree.
					if (target != null && _sceneDropPlacement > 0)
						while (displayIndex + 1 < entries.Count && entries[displayIndex + 1].Depth > target.Depth) displayIndex++;
					// A root drop puts the marker after the last row, clamped to the area.
					// Otherwise it goes at the row's top, plus 30 for after. For example,
					// displayIndex 5, offset 2 and after give y 126.
					float markerY = target == null ? Math.Min(entries.Count * 32, rows.rect.height - 2f)
						: Mathf.Clamp((displayIndex - offset) * 32 + (_sceneDropPlacement > 0 ? 30 : 0), 0f, rows.rect.height - 2f);
					// Indent is 14 px per depth level, capped at 140 in the large list and 56 in
					// the compact one. An "into" drop shows a 30 px band instead of a 2 px line.
					SetPanelRect(_sceneDropFeedback, target == null ? 0 : Math.Min(target.Depth * 14, large ? 140 : 56),
						markerY, rows.rect.width - (target == null ? 0 : Math.Min(target.Depth * 14, large ? 140 : 56)), placement == 0 && target != null ? 30f : 2f);
					Color marker = Accent;
					// The "into" band is mostly transparent so the folder row stays readable
					// beneath it.
					marker.a = placement == 0 && target != null ? 0.22f : 1f;
					_sceneDropImage.color = marker;
					if (!_sceneDropFeedback.gameObject.activeSelf) _sceneDropFeedback.gameObject.SetActive(true);
					_sceneMarkerRowsRevision = _sceneRowsRevision;
				}
				// Hovering "into" a collapsed folder for more than 0.65 s expands it.
				string hover = (target?.Folder ?? false) && target.Collapsed && _sceneDropPlacement == 0 ? target.Id : null;
				if (hover != _sceneHoverFolder) { _sceneHoverFolder = hover; _sceneHoverAt = Time.unscaledTime; }
				else if (hover != null && Time.unscaledTime - _sceneHoverAt > 0.65f)
				{
					Organization.Folders.First(folder => folder.Id == target.ContainerId).Collapsed = false;
					RefreshWorkspaceScene(true);
				}
				return;
			}
			// Reached when the pointer is over neither list.
			ClearSceneDrop();
		}

		/// <summary>
		/// Returns -1 for before, 0 for into and 1 for after. While the target stays the same, the
		/// current placement holds in wider bands. Into holds from 18% to 82%, before below 32% and
		/// after above 68% on a folder. On other rows before holds below 60% and after above 40%.
		/// For example, a non-folder row held at before with fraction 0.55 stays before; a fresh
		/// pick would give after.
		/// </summary>
		int SceneDropPlacement(WorkspaceSceneEntry target, float fraction)
		{
			// A null target means the scene root, which has only the "into" placement.
			if (target == null) return 0;
			if (_sceneDropTarget == target.Id) {
				if (target.Folder) {
					if (_sceneDropPlacement == 0 && fraction >= 0.18f && fraction <= 0.82f) return 0;
					if (_sceneDropPlacement < 0 && fraction < 0.32f) return -1;
					if (_sceneDropPlacement > 0 && fraction > 0.68f) return 1;
				} else {
					if (_sceneDropPlacement < 0 && fraction < 0.6f) return -1;
					if (_sceneDropPlacement > 0 && fraction > 0.4f) return 1;
				}
			}
			// A fresh pick on a folder gives into for its middle half (25%–75%). Otherwise the
			// upper half means before and the lower half after.
			return target.Folder && fraction >= 0.25f && fraction <= 0.75f ? 0 : fraction < 0.5f ? -1 : 1;
		}

		void HideSceneDropMarker()
		{
			if (_sceneDropFeedback != null && _sceneDropFeedback.gameObject.activeSelf)
				_sceneDropFeedback.gameObject.SetActive(false);
		}

		void ClearSceneDrop()
		{
			_sceneDropValid = false;
			// -1 makes the next valid position run CanDrop again.
			_sceneDropCheckedRevision = -1;
			_sceneDropTarget = null;
			_sceneHoverFolder = null;
			_sceneDragEdge = 0;
			HideSceneDropMarker();
			SetSceneDragHint("Drop on a folder or between rows");
		}

		/// <summary>
		/// Finishes a drag at the release position and applies the move if the last computed drop
		/// was valid.
		/// </summary>
		void EndSceneDrag(PointerEventData e)
		{
			if (_sceneDragKeys == null) return;
			// Clearing the poll time makes the final UpdateSceneDrag skip its throttle and use the
			// release position.
			_sceneDragPollAt = 0;
			UpdateSceneDrag(e);
			// That update may itself have cancelled the drag, for example on Escape or a closed
			// panel.
			if (_sceneDragKeys == null) return;
			// The drop state is copied here because CancelSceneDrag clears it.
			string[] keys = _sceneDragKeys;
			string target = _sceneDropTarget;
			int placement = _sceneDropPlacement;
			bool valid = _sceneDropValid;
			CancelSceneDrag();
			if (!valid) return;
			// The full tree order, including deleted entries, is passed so Drop can work with
			// every entry's position.
			string[] order = SceneTree("", "All", true).Concat(SceneTree("", "Deleted", true)).Select(row => row.Id).ToArray();
			EditSceneOrganization("Move scene entries", org => org.Drop(keys, target, placement, order));
		}

		/// <summary>
		/// Ends a drag without applying it: it clears the drag state, records the ending frame,
		/// hides the marker and ghost, and re-renders both lists.
		/// </summary>
		void CancelSceneDrag()
		{
			if (_sceneDragKeys == null) return;
			_sceneDragKeys = null; _sceneDropValid = false; _sceneDropFrame = Time.frameCount; _sceneDragPointer = null;
			_sceneDropCheckedRevision = -1; _sceneHoverFolder = null;
			ClearScenePress();
			HideSceneDropMarker();
			if (_sceneDragGhost != null) _sceneDragGhost.gameObject.SetActive(false);
			RenderSceneRows(false); RenderSceneRows(true);
		}

		/// <summary>
		/// Builds the floating preview once, then resizes and relabels it for each drag.
		/// </summary>
		void BuildSceneDragGhost(WorkspaceSceneEntry source, bool large)
		{
			if (_sceneDragGhost == null) {
				_sceneDragGhost = Top("Scene drag preview", _canvasObject.transform, 0f, 0f, 260f, 60f);
				// The ghost gets its own Canvas. Its CanvasGroup turns off raycast blocking so the
				// ghost does not hide the rows from the drag raycasts.
				_sceneDragGhost.gameObject.AddComponent<Canvas>();
				CanvasGroup ghostGroup = _sceneDragGhost.gameObject.AddComponent<CanvasGroup>();
				ghostGroup.alpha = 0.82f; ghostGroup.interactable = false; ghostGroup.blocksRaycasts = false;
				SceneExplorerDragPreview owner = _sceneDragGhost.gameObject.AddComponent<SceneExplorerDragPreview>();
				// Keeps the drag updating with no new pointer events. Releasing the mouse button
				// anywhere cancels the drag.
				owner.Tick = () => {
					if (_sceneDragPointer == null) return;
					if (!Input.GetMouseButton(0)) CancelSceneDrag();
					else UpdateSceneDrag(_sceneDragPointer);
				};
				owner.Cancel = CancelSceneDrag;
				// A second plate offset by 5 px sits behind the row and appears only when more
				// than one entry is dragged.
				_sceneDragGhostStack = Top("Additional entries", _sceneDragGhost, 5f, 5f, 260f, BoneCamRowHeight);
				Image(_sceneDragGhostStack, EditorControl, false);
				_sceneDragGhostRow = Top("Row", _sceneDragGhost, 0f, 0f, 260f, BoneCamRowHeight);
				Image(_sceneDragGhostRow, SPTVFXUITheme.Selected, false);
				Image(Top("Accent", _sceneDragGhostRow, 0f, 0f, 3f, BoneCamRowHeight), Accent, false);
				_sceneDragGhostIcon = Top("Type", _sceneDragGhostRow, 12f, 7f, 16f, 16f).gameObject.AddComponent<EditorIconGraphic>();
				_sceneDragGhostIcon.raycastTarget = false;
				_sceneDragGhostName = Text("Name", _sceneDragGhostRow, "", 11, FontStyle.Bold, TextColor, WorkspaceRowHeight, 0f, 180f, BoneCamRowHeight);
				_sceneDragGhostName.alignment = TextAlignmentOptions.Left;
				_sceneDragGhostName.enableWordWrapping = false;
				_sceneDragGhostName.richText = false;
				_sceneDragGhostCount = Text("Count", _sceneDragGhostRow, "", 10, FontStyle.Bold, Accent, 210f, 0f, WorkspaceHeaderHeight, BoneCamRowHeight);
				_sceneDragGhostCount.alignment = TextAlignmentOptions.Right;
				_sceneDragGhostCount.enableWordWrapping = false;
				_sceneDragHint = Text("Destination", _sceneDragGhost, "", 10, FontStyle.Normal, TextColor, 8f, 38f, 244f, 22f);
				_sceneDragHint.enableWordWrapping = false;
				_sceneDragHint.richText = false;
				// Sibling index 0 draws the hint background behind the hint text.
				Image(Top("Hint background", _sceneDragGhost, 0f, 35f, 260f, 25f), EditorPanel, false).transform.SetSiblingIndex(0);
			}
			string unit = Organization.Unit(source.Id);
			// When the source belongs to a unit, the ghost shows the unit's row, falling back to
			// the source itself.
			WorkspaceSceneEntry primary = unit == source.Id ? source : _workspaceEntries.Concat(_explorerTree).FirstOrDefault(row => row.Id == unit) ?? source;
			// The ghost takes the list's width, clamped between AnimatorChannelWidth and 360 px.
			float width = Mathf.Clamp((large ? _worldEditorExplorerRows : _workspaceSceneRows).rect.width, AnimatorChannelWidth, 360f);
			int count = _sceneDragKeys.Length;
			_sceneDragGhost.sizeDelta = new Vector2(width + 5, 60f);
			SetPanelRect(_sceneDragGhostRow, 0f, 0f, width, BoneCamRowHeight);
			SetPanelRect(_sceneDragGhostStack, 5f, 5f, width, BoneCamRowHeight);
			_sceneDragGhostStack.gameObject.SetActive(count > 1);
			_sceneDragGhostName.text = primary.Name;
			SetPanelRect(_sceneDragGhostName.rectTransform, WorkspaceRowHeight, 0f, width - 44f - (count > 1 ? 50 : 0), BoneCamRowHeight);
			_sceneDragGhostIcon.Icon = primary.Icon;
			_sceneDragGhostIcon.color = Accent;
			// For three dragged keys the badge reads "+2".
			_sceneDragGhostCount.text = count > 1 ? "+" + (count - 1) : "";
			SetPanelRect(_sceneDragGhostCount.rectTransform, width - 50f, 0f, WorkspaceHeaderHeight, BoneCamRowHeight);
			SetPanelRect(_sceneDragHint.rectTransform, 8f, 38f, width - 16f, 22f);
			SetPanelRect((RectTransform)_sceneDragGhost.Find("Hint background"), 0f, 35f, width, 25f);
			SetSceneDragHint("Drop on a folder or between rows");
			if (_workspaceTooltip != null) _workspaceTooltip.gameObject.SetActive(false);
			_sceneDragGhost.SetAsLastSibling();
			_sceneDragGhost.gameObject.SetActive(true);
		}

		/// <summary>
		/// Places the ghost 16 px right of the pointer. It first works out top-left offsets inside
		/// the canvas and clamps them so the ghost stays on screen. It then adds half the ghost's
		/// size to get the anchored position.
		/// </summary>
		void MoveSceneDragGhost(PointerEventData pointer)
		{
			RectTransform canvas = (RectTransform)_canvasObject.transform;
			Vector2 point;
			if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, pointer.position, pointer.pressEventCamera, out point)) return;
			float xPosition = point.x - canvas.rect.xMin + 16f;
			float yPosition = canvas.rect.yMax - point.y + WorkspaceInspectorInset;
			Vector2 size = _sceneDragGhost.sizeDelta;
			xPosition = Mathf.Clamp(xPosition, 0, Mathf.Max(0, canvas.rect.width - size.x));
			yPosition = Mathf.Clamp(yPosition, 0, Mathf.Max(0, canvas.rect.height - size.y));
			_sceneDragGhost.anchoredPosition = new Vector2(xPosition + size.x * 0.5f, -yPosition - size.y * 0.5f);
		}

		void SetSceneDragHint(string value) { if (_sceneDragHint != null && _sceneDragHint.text != value) _sceneDragHint.text = value; }

		/// <summary>
		/// Actor locks are stored under the "actor:" prefix; an empty id is never locked.
		/// </summary>
		bool SceneActorLocked(string actorId) { return !string.IsNullOrEmpty(actorId) && Organization.IsLocked("actor:" + actorId); }

		/// <summary>
		/// If the current pose actor is locked, this ends any pose editing, hides the pose
		/// inspector and helpers, and restores skinning.
		/// </summary>
		void EnforceSceneActorLock()
		{
			if (!SceneActorLocked(_poseActorId)) return;
			EndPoseManipulation();
			EndPoseBaseEdit();
			if (_actorPoseInspector != null) _actorPoseInspector.gameObject.SetActive(false);
			if (_poseHelperRoot != null) _poseHelperRoot.gameObject.SetActive(false);
			RestorePoseSkinning();
		}

		/// <summary>
		/// Acts as a toggle: calling it again while a scan runs asks the scan to stop.
		/// </summary>
		async void BuildAllMapCatalog()
		{
			if (SceneObjectCatalog.Building) {
				SceneObjectCatalog.Stop();
				ShowEditorNotification("Stopping the map scan after the current load. Its progress will be saved.", false);
				return;
			}
			StopPlayback(false);
			ShowEditorNotification("Building the map object index. The first scan can take several minutes.", false);
			// A failed scan shows its exception message as an error notification instead of
			// throwing.
			try {
				await SceneObjectCatalog.Build(SPTVFXWorldEditorController.RefreshCatalogIndex);
				ShowEditorNotification(SceneObjectCatalog.Status, false);
			} catch (Exception ex) { ShowEditorNotification("Map index: " + ex.Message, true); }
		}

		/// <summary>
		/// Returns false when there is no controller instance.
		/// </summary>
		internal static bool MediaExporting { get { return _instance?._exporting ?? false; } }

		/// <summary>
		/// Returns normal speed 1 when there is no controller instance.
		/// </summary>
		internal static float MediaPlaybackSpeed { get { return _instance?._playbackSpeed ?? 1f; } }

		/// <summary>
		/// Restores the target screen's saved layout before the media window is destroyed and the
		/// choice menu closed.
		/// </summary>
		void CloseScreenMedia()
		{
			if (_screenMediaTarget != null && _screenMediaOriginal != null)
			{
				ScreenMediaRuntime runtime = _screenMediaTarget.GetComponent<ScreenMediaRuntime>();
				if (runtime != null) runtime.UpdateLayout(_screenMediaOriginal);
			}
			_screenMediaOriginal = null;
			if (_screenMediaWindow != null)
			{
				_screenMediaWindow.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(_screenMediaWindow.gameObject);
				_screenMediaWindow = null;
			}
			SPTVFXChoiceMenu.Close();
		}
    }
}
