/*
 * Edits vehicle-style route motion and drives the scene explorer lists for the demo controller. A
 * route track holds waypoint keys for position, rotation and scale, placed by raycasting onto road
 * surfaces. A separate ObjectSpeed track for the same target holds speed values keyed at timeline
 * times. Most edits push an undo state before changing keys, then mark the project edited, rebuild
 * or apply the timeline and refresh the route window. Picking and waypoint editing share the
 * _routePicking and _routeEditingTarget flags, and starting a pick cancels the other pick modes.
 * The second half rebuilds the explorer's subject list, filters it into trees per search and
 * category, and builds row, scrollbar and background widgets, recomputing trees only when a hash
 * stamp changes.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Finds the speed track that shares the route's TargetKey and creates it if needed. It
        /// then overwrites the key lying within 0.001 s of the playhead or adds a new one. The
        /// typed value is clamped to 0..200, so "250" is stored as 200, while "abc", NaN or
        /// infinity return before any undo state is pushed.
        /// </summary>
        private void KeyRouteSpeed()
        {
            DemoTimelineTrack track = EnsureRouteTrack();
            if (track == null) return;
            // Parsing with the invariant culture makes "12.5" read the same on every system
            // locale.
            if (!float.TryParse(_routeSpeedInput.text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float speed) || !RouteMotionData.Finite(speed)) return;
            speed = Mathf.Clamp(speed, 0f, 200f);
            // The undo state is pushed before the speed track may be created, so undoing removes
            // both the new track and its key.
            PushTimelineUndoState("Key speed \"" + track.TargetName + "\"");
            DemoTimelineTrack speedTrack = RouteSpeedTrack(track.TargetKey);
            if (speedTrack == null)
            {
                speedTrack = new DemoTimelineTrack { Kind = DemoTrackKind.ObjectSpeed, TargetKey = track.TargetKey, TargetName = track.TargetName, Name = "MPH / " + track.TargetName };
                _project.Tracks.Add(speedTrack);
            }
            // The 0.001 s tolerance makes keying twice at the same playhead replace the value
            // instead of stacking duplicate keys.
            DemoTimelineKey key = speedTrack.Keys.FirstOrDefault(k => Mathf.Abs(k.Time - _playhead) < 0.001f);
            // The 4096 cap only blocks adding a key; changing an existing key at the playhead
            // still works when the track is full.
            if (key == null && speedTrack.Keys.Count >= 4096)
            {
                ShowEditorNotification("Speed key limit reached.");
                return;
            }
            if (key == null) { key = new DemoTimelineKey { Time = _playhead, Ease = DemoEase.Linear }; speedTrack.Keys.Add(key); }
            key.Value = speed;
            // Keeping keys in time order matters because SelectRouteSpeedKey scans them with
            // FirstOrDefault and LastOrDefault by time.
            speedTrack.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
            speedTrack.Enabled = true;
            // Keying a speed ends both waypoint picking and waypoint editing, so the speed key
            // becomes the active selection.
            CancelRoutePointPick();
            _routeEditingTarget = null;
            _selectedTrack = _project.Tracks.IndexOf(speedTrack);
            _selectedKeyTrack = speedTrack;
            _selectedKey = key;
            // Clearing the dirty flag lets RefreshRouteMotionWindow write the evaluated speed back
            // into the input.
            _routeSpeedDirty = false;
            ClearWorldObjectAnimationPreview();
            MarkProjectEdited();
            ApplyTimeline();
            RefreshAll();
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// A direction of zero or more jumps to the first key later than playhead + 0.001, falling
        /// back to the last key. A negative direction jumps to the last key earlier than playhead -
        /// 0.001, falling back to the first key. With keys at 0, 2 and 5 and the playhead at 2,
        /// forward picks 5 and backward picks 0; at playhead 6, forward stays on 5.
        /// </summary>
        private void SelectRouteSpeedKey(int direction)
        {
            DemoTimelineTrack track = RouteSpeedTrack(_routeTargetKey);
            if (track?.Keys == null || track.Keys.Count == 0) return;
            DemoTimelineKey key = direction >= 0
                ? track.Keys.FirstOrDefault(k => k.Time > _playhead + 0.001f) ?? track.Keys[track.Keys.Count - 1]
                : track.Keys.LastOrDefault(k => k.Time < _playhead - 0.001f) ?? track.Keys[0];
            _selectedTrack = _project.Tracks.IndexOf(track);
            _selectedKeyTrack = track;
            _selectedKey = key;
            _routeSpeedDirty = false;
            Seek(key.Time);
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Removes the selected key when the selection is on this speed track, otherwise the key
        /// within 0.001 s of the playhead. When nothing matches it returns before pushing undo. The
        /// track itself stays, even when its last key is removed.
        /// </summary>
        private void DeleteRouteSpeedKey()
        {
            DemoTimelineTrack track = RouteSpeedTrack(_routeTargetKey);
            if (track == null) return;
            DemoTimelineKey key = _selectedKeyTrack == track ? _selectedKey : track.Keys.FirstOrDefault(k => Mathf.Abs(k.Time - _playhead) < 0.001f);
            if (key == null) return;
            PushTimelineUndoState("Delete speed key");
            track.Keys.Remove(key);
            _selectedKey = null;
            _selectedKeyTrack = null;
            _routeSpeedDirty = false;
            MarkProjectEdited();
            ApplyTimeline();
            RefreshAll();
        }
        /// <summary>
        /// Makes sure a key on the speed track is selected before the graph editor opens. An
        /// existing selection on this track is kept; otherwise it takes the last key at or before
        /// the playhead, else the first key.
        /// </summary>
        private void OpenRouteSpeedCurve()
        {
            DemoTimelineTrack track = RouteSpeedTrack(_routeTargetKey);
            if (track == null || track.Keys.Count == 0) { ShowEditorNotification("Add a speed key first."); return; }
            _selectedTrack = _project.Tracks.IndexOf(track);
            if (_selectedKeyTrack != track)
            {
                _selectedKeyTrack = track;
                _selectedKey = track.Keys.LastOrDefault(k => k.Time <= _playhead) ?? track.Keys[0];
            }
            OpenGraphEditor();
        }
        /// <summary>
        /// Flips _routeEditingTarget between null and this track's target. In both cases it selects
        /// the object in the world editor with the move gizmo and turns on the motion path display.
        /// </summary>
        private void ToggleRouteWaypointEditing()
        {
            DemoTimelineTrack track = EnsureRouteTrack();
            if (track == null) return;
            PausePlayback();
            CancelRoutePointPick();
            _routeEditingTarget = _routeEditingTarget == track.TargetKey ? null : track.TargetKey;
            SPTVFXWorldEditorController.SelectAnimationTarget(track.TargetKey, track.TargetPath, track.TargetName, false);
            SPTVFXWorldEditorController.SetEditMode(true);
            SPTVFXWorldEditorController.SetGizmoMode(SPTVFXWorldGizmoMode.Move);
            track.ShowMotionPath = true;
            ClearWorldObjectAnimationPreview();
            ApplyTimeline();
            ShowContextInspector(_routeWindow);
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// A second call finishes drawing: it cancels picking, clears the editing target and
        /// reapplies the timeline.
        /// </summary>
        private void ToggleRoutePointPick()
        {
            if (_routePicking) { CancelRoutePointPick(); _routeEditingTarget = null; ApplyTimeline(); return; }
            DemoTimelineTrack track = EnsureRouteTrack();
            if (track == null) return;
            PausePlayback();
            // Actor, light, bone and camera-rig picks are stopped so that only route picking
            // handles the next scene clicks.
            CancelActorAttachmentPick();
            CancelLightAttachmentPick();
            if (_bonePickActive) StopBonePickMode(false);
            if (_cameraRigPickActive) StopCameraRigPickMode(false);
            _routePicking = true;
            _routeEditingTarget = track.TargetKey;
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Records the frame on which picking stopped in _routePickFrame; PickRoutePoint also
        /// stamps it on every click.
        /// </summary>
        private void CancelRoutePointPick()
        {
            if (!_routePicking) return;
            _routePicking = false;
            _routePickFrame = Time.frameCount;
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Appends one waypoint where the mouse ray first meets an accepted surface, up to 2000
        /// units away, on all layers, ignoring triggers.
        /// </summary>
        private void PickRoutePoint()
        {
            _routePickFrame = Time.frameCount;
            DemoTimelineTrack track = CurrentRouteTrack();
            if (track == null || Camera.main == null) return;
            // A route track is capped at 512 waypoints.
            if (track.Keys.Count >= 512) { ShowEditorNotification("Route waypoint limit reached."); return; }
            int hits = Physics.RaycastNonAlloc(ScreenCoordinates.DisplayRay(Camera.main, Input.mousePosition), _routeGroundHits, 2000f, ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            Vector3 point = Vector3.zero;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = _routeGroundHits[i];
                // A hit qualifies only when its normal points mostly upward (y above 0.35, roughly
                // slopes under 69 degrees) and the world editor accepts it as a road surface. The
                // nearest such hit wins.
                if (hit.collider != null && hit.normal.y > 0.35f && hit.distance < nearest && SPTVFXWorldEditorController.IsRouteRoadSurface(hit.transform))
                {
                    nearest = hit.distance;
                    point = hit.point;
                }
            }
            // If nearest is still MaxValue, no hit qualified.
            if (nearest == float.MaxValue) { ShowEditorNotification("Click a road or ground surface."); return; }
            Transform target = SPTVFXWorldEditorController.ResolveRouteTarget(track);
            if (target == null) return;
            // Waypoints are stored in the target's parent space, matching the localRotation and
            // localScale saved with them.
            Vector3 local = target.parent != null ? target.parent.InverseTransformPoint(point) : point;
            // A click within 0.01 units of the previous waypoint is rejected, so consecutive
            // waypoints never coincide.
            if (track.Keys.Count > 0 && RouteMotionData.Length(local - (Vector3)track.Keys[track.Keys.Count - 1].Position) < 0.01f) { ShowEditorNotification("Place the next waypoint farther along the route."); return; }
            PushTimelineUndoState("Append route waypoint");
            // The first waypoint sits at 0 s and each later one 1 s after the last; keys at 0, 1
            // and 2 give the new one time 3.
            float at = track.Keys.Count == 0 ? 0f : track.Keys[track.Keys.Count - 1].Time + 1f;
            // Route times are capped at 86400 s.
            if (at > 86400f) return;
            track.Keys.Add(new DemoTimelineKey
            {
                Time = at, Position = local, Rotation = target.localRotation,
                Scale = track.Keys.Count > 0 ? track.Keys[0].Scale : (DemoVector3)target.localScale,
                Visible = true, Ease = DemoEase.Linear
            });
            track.ShowMotionPath = true;
            MarkProjectEdited();
            RebuildTimeline();
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Polls at most every 0.1 s of unscaled time, so it keeps updating while time is paused.
        /// It only runs while the route window is active.
        /// </summary>
        private void UpdateRouteMotionEditor()
        {
            if (_routeWindow == null || !_routeWindow.gameObject.activeInHierarchy || Time.unscaledTime < _routeRefreshAt) return;
            _routeRefreshAt = Time.unscaledTime + 0.1f;
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Writes the gizmo pose of the selected world object back into the selected waypoint. It
        /// returns false unless waypoint editing is on for this track, no pick or playback is
        /// running, the track has a route, the selected key belongs to the track, and the world
        /// selection is the same target and not a light.
        /// </summary>
        private bool CommitRouteWaypointEdit()
        {
            DemoTimelineTrack track = CurrentRouteTrack();
            if (_routeEditingTarget != track?.TargetKey || _routePicking || _playing || track?.Route == null ||
                _selectedKeyTrack != track || _selectedKey == null || !track.Keys.Contains(_selectedKey)) return false;
            SPTVFXWorldEditorController.AnimationTargetSnapshot snapshot = SPTVFXWorldEditorController.GetSelectedAnimationTarget();
            if (snapshot == null || snapshot.IsLight || snapshot.Key != track.TargetKey) return false;
            // The delta is the rotation from the key's stored rotation to the gizmo rotation. For
            // example, a key at identity and a gizmo yawed 90 degrees give a 90 degree yaw delta.
            // That delta is right-multiplied onto every key and folded into MotionRotationOffset,
            // so turning one node turns the whole route's orientation.
            Quaternion delta = Quaternion.Inverse((Quaternion)_selectedKey.Rotation) * snapshot.LocalRotation;
            if (Quaternion.Angle(Quaternion.identity, delta) > 0.001f)
            {
                track.MotionRotationOffset = (Quaternion.Euler(track.MotionRotationOffset) * delta).eulerAngles;
                foreach (DemoTimelineKey key in track.Keys) key.Rotation = (DemoQuaternion)((Quaternion)key.Rotation * delta);
            }
            // After the shared rotation step, the selected key also takes the gizmo's exact
            // position and rotation.
            _selectedKey.Position = snapshot.LocalPosition;
            _selectedKey.Rotation = snapshot.LocalRotation;
            // Scale is copied to every key only when it is uniform, which keeps the
            // one-scale-per-route rule.
            if (RouteMotionData.UniformScale(snapshot.LocalScale))
            {
                foreach (DemoTimelineKey key in track.Keys) key.Scale = snapshot.LocalScale;
            }
            // The stored arc is dropped after any waypoint change.
            track.Route.Arc = null;
            ClearWorldObjectAnimationPreview();
            MarkProjectEdited();
            RebuildTimeline();
            return true;
        }
        /// <summary>
        /// Pushes route state into the window widgets. _routeFieldsSyncing stays set while this
        /// runs and is cleared in finally, even if an update throws.
        /// </summary>
        private void RefreshRouteMotionWindow()
        {
            if (_routeWindow == null) return;
            DemoTimelineTrack track = CurrentRouteTrack();
            DemoRouteMotion route = track != null ? track.Route : null;
            _routeFieldsSyncing = true;
            try
            {
                _routeTitle.text = track?.TargetName ?? SPTVFXWorldEditorController.GetSelectionParameters()?.Name ?? "Select an object";
                // The status text follows this order: picking, then editing this target, then an
                // existing route with its waypoint and speed-key counts, then a prompt to enable a
                // route.
                _routeStatus.text = _routePicking
                    ? "Click road surfaces to append waypoints. Escape finishes."
                    : _routeEditingTarget == _routeTargetKey
                        ? "Editing route shape. Click a path node, then drag its gizmo."
                        : route != null
                            ? (!route.Enabled || !track.Enabled ? "Route is off." : track.Keys.Count >= 2 ? _routeRuntimeStatus ?? "" : "Add at least two waypoints. ") + "\n" + track.Keys.Count + " waypoints / " +
                              (RouteSpeedTrack(_routeTargetKey)?.Keys.Count ?? 0) + " speed keys"
                            : "Enable a route, then draw waypoints and key its speed.";
                _routeEnableLabel.text = route != null && route.Enabled && track.Enabled ? "Route on" : "Enable route";
                _routeGroundLabel.text = route == null || route.Grounded ? "Follow ground on" : "Follow ground off";
                _routeEditLabel.text = _routeEditingTarget == _routeTargetKey && !_routePicking ? "Finish waypoint editing" : "Edit waypoints";
                _routeDrawLabel.text = _routePicking ? "Finish drawing" : "Draw / extend route";
                _routeAudioEnableLabel.text = route?.Audio?.Enabled == true ? "Sound on" : "Enable sound";
                // Gear changes count as on when there is no route, no audio block, or GearChanges
                // is anything other than false.
                _routeAudioGearsLabel.text = route == null || route.Audio?.GearChanges != false ? "Gear changes on" : "Gear changes off";
                DemoTimelineTrack speedTrack = RouteSpeedTrack(_routeTargetKey);
                // The speed input shows the speed evaluated at the playhead only while the user
                // isn't typing and has no unsent edit. A disabled speed track passes null keys,
                // and without a route the base speed is 20.
                if (!_routeSpeedInput.isFocused && !_routeSpeedDirty)
                    _routeSpeedInput.SetTextWithoutNotify(RouteMotionData.Speed(speedTrack != null && speedTrack.Enabled ? speedTrack.Keys : null, _playhead, route != null ? route.SpeedMph : 20f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                foreach (RouteField field in _routeFields)
                {
                    field.Input.interactable = route != null;
                    // Focused route fields keep the user's text; all other fields are refreshed,
                    // formatted to at most three decimals.
                    if (route != null && !field.Input.isFocused) field.Input.SetTextWithoutNotify(field.Read(route).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                }
                RefreshRouteAudioControls(route, speedTrack);
            }
            finally { _routeFieldsSyncing = false; }
        }
        /// <summary>
        /// Uses EmptySceneStructure when the world editor has no scene structure.
        /// </summary>
        private SceneOrganization Organization => SPTVFXWorldEditorController.SceneStructure ?? EmptySceneStructure;
        /// <summary>
        /// Static entry point for outside callers; it does nothing until an instance exists, then
        /// invalidates the cached stamp and forces a rebuild.
        /// </summary>
        internal static void RefreshSceneOrganization()
        {
            if (_instance == null) return;
            _instance._workspaceSceneStamp = int.MinValue;
            _instance.EnforceSceneActorLock();
            _instance.RefreshWorkspaceScene(true);
        }
        /// <summary>
        /// World items are ids with an ordinal "object:" or "light:" prefix; null is never a world
        /// item.
        /// </summary>
        private static bool SceneWorldItem(string id) => id != null && (id.StartsWith("object:", StringComparison.Ordinal) || id.StartsWith("light:", StringComparison.Ordinal));
        /// <summary>
        /// Copies the world editor's selection into the explorer set and invalidates the stamp. It
        /// is skipped while _sceneSelecting is set.
        /// </summary>
        private void SyncSceneSelectionFromWorld()
        {
            if (_sceneSelecting) return;
            _sceneSelected.Clear();
            _sceneSelected.UnionWith(SPTVFXWorldEditorController.SceneSelection);
            _sceneFocusedContainer = null;
            _workspaceSceneStamp = int.MinValue;
        }
        /// <summary>
        /// Adds to each row a context-click handler, a transparent expand button with a centered
        /// icon, and Linked and Lock labels that ignore raycasts so clicks reach the row. It also
        /// adds drag handlers that read Shift and Ctrl at press time. Rich text is off so names
        /// containing tags show literally.
        /// </summary>
        private void BuildSceneRowTools(Button row, int slot, bool large)
        {
            row.gameObject.AddComponent<SceneExplorerPointer>().Click = e => SceneContextAt(slot, large);
            Button expand = Button(row.transform, "", 0f, 2f, 20f, AnimatorRowHeight, () => ToggleSceneContainer(slot, large), false, false);
            expand.name = "Expand"; expand.targetGraphic.color = Color.clear;
            expand.gameObject.AddComponent<SPTVFXFixedColor>();
            DecorateReplayButton(expand, EditorIcon.Next, true);
            RectTransform icon = (RectTransform)expand.transform.Find("Icon");
            icon.pivot = icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
            icon.anchoredPosition = Vector2.zero;
            TextMeshProUGUI link = Text("Linked", row.transform, "=", 11, FontStyle.Bold, Accent, 0f, 4f, 16f, 22f); link.alignment = TextAlignmentOptions.Center; link.raycastTarget = false;
            TextMeshProUGUI lockLabel = Text("Lock", row.transform, "LOCK", 8, FontStyle.Bold, Muted, 0f, 4f, 32f, 22f); lockLabel.alignment = TextAlignmentOptions.Center; lockLabel.raycastTarget = false;
            SceneExplorerDrag drag = row.gameObject.AddComponent<SceneExplorerDrag>();
            drag.Press = e => PressSceneRow(slot, large, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift), Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
            drag.Begin = e => BeginSceneDrag(slot, large, e);
            drag.Drag = UpdateSceneDrag;
            drag.End = EndSceneDrag;
            row.GetComponentInChildren<TextMeshProUGUI>().richText = false;
        }
        private Scrollbar BuildSceneScrollbar(RectTransform rows, bool large)
        {
            RectTransform scrollRect = Rect("Scroll", rows, new Vector2(1f, 0f), Vector2.one, new Vector2(8f, 0f), Vector2.zero); scrollRect.pivot = new Vector2(0f, 0.5f); scrollRect.anchoredPosition = new Vector2(2f, 0f);
            Image(scrollRect, EditorControl, true);
            RectTransform handleRect = Rect("Handle", scrollRect, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image handle = Image(handleRect, Muted, true);
            Scrollbar scroll = scrollRect.gameObject.AddComponent<Scrollbar>(); scroll.handleRect = handleRect; scroll.targetGraphic = handle; scroll.direction = Scrollbar.Direction.BottomToTop;
            // The scrollbar runs bottom to top, so a value of 1 means the top row. With 50
            // entries, 10 visible and v = 0.25, the page is round(0.75 * 40) = 30.
            scroll.onValueChanged.AddListener(v =>
            {
                List<WorkspaceSceneEntry> entries = large ? _explorerTree : _workspaceEntries;
                int visible = SceneVisibleRows(large);
                int page = Mathf.RoundToInt((1f - v) * Mathf.Max(0, entries.Count - visible));
                if (large) _worldEditorExplorerPage = page; else _workspaceSceneOffset = page;
                RenderSceneRows(large);
            });
            return scroll;
        }
        private void BuildSceneBackgroundMenu(RectTransform rect, bool large)
        {
            // Only clicks that land on the background itself, not on a child row, open the context
            // menu with no target.
            rect.gameObject.AddComponent<SceneExplorerPointer>().Click = e => { if (e.pointerPressRaycast.gameObject == rect.gameObject) ShowSceneContext(null, rect); };
        }
        /// <summary>
        /// Rebuilds subjects in this order: the camera entry, then pose actors, then project
        /// actors, then world-editor objects and lights.
        /// </summary>
        private void BuildSceneSubjects()
        {
            _sceneSubjects.Clear();
            _sceneSubjects.Add(new WorkspaceSceneEntry { Id = "camera", Name = "Camera and focus", Icon = EditorIcon.Camera, Select = OpenWorkspaceCamera });
            if (_project?.PoseActors != null) foreach (DemoPoseActor actor in _project.PoseActors)
                {
                    string id = actor.Id;
                    _sceneSubjects.Add(new WorkspaceSceneEntry { Id = "actor:" + id, Name = Organization.Label("actor:" + id, actor.Name), ActorId = id, Icon = EditorIcon.Actor, Select = () => SelectPoseActor(id) });
                }
            if (_project?.Actors != null) for (int index = 0; index < _project.Actors.Count; index++)
                {
                    // actorIndex is copied per iteration because a lambda would otherwise capture
                    // the shared for-loop variable.
                    int actorIndex = index; DemoActorDefinition actor = _project.Actors[index];
                    _sceneSubjects.Add(new WorkspaceSceneEntry { Id = "actor:" + actor.Id, Name = Organization.Label("actor:" + actor.Id, FriendlyActorName(actor.Name)), ActorId = actor.Id, Icon = EditorIcon.Actor, Select = () => { SelectActor(actorIndex); OpenActorPoseInspector(); } });
                }
            foreach (SPTVFXWorldEditorController.ProjectCreatedEntry entry in SPTVFXWorldEditorController.GetSceneEntries())
                _sceneSubjects.Add(new WorkspaceSceneEntry { Id = SPTVFXWorldEditorController.SceneObjectId(entry.Key, entry.IsLight), Name = entry.Name, Hidden = entry.Hidden, Deleted = entry.Deleted, WorldKey = entry.Key, IsLight = entry.IsLight, Icon = entry.IsLight ? EditorIcon.Light : EditorIcon.Object });
            // Drops selected ids that no longer match any subject.
            HashSet<string> live = new HashSet<string>(_sceneSubjects.Select(e => e.Id));
            _sceneSelected.RemoveWhere(k => !live.Contains(k));
        }
        private List<WorkspaceSceneEntry> SceneTree(string search, string category, bool expandAll = false)
        {
            // The tree is built by the closure class SceneTreeBuilder (folders, then groups with their members,
            // then loose entries, level by level). In the Deleted category only deleted entries
            // pass; Actors, Lights and Objects keep their own kinds, All keeps everything live.
            SceneTreeBuilder tree = new SceneTreeBuilder { query = (search ?? "").Trim(), category = category, deleted = category == "Deleted", org = Organization, expandAll = expandAll,
                visited = new HashSet<string>(), result = new List<WorkspaceSceneEntry>() };
            // Saved organization order first; ids missing from it sort last.
            tree.order = tree.org.Order.Select((id, index) => new { id, index }).ToDictionary(x => x.id, x => x.index);
            tree.subjects = _sceneSubjects.Where(tree.InCategory).ToArray();
            // The search matches the entry's own name or the name of a group or folder holding it.
            tree.shown = new HashSet<string>(tree.subjects.Where(tree.MatchesSearch).Select(e => e.Id));
            tree.AppendLevel(null, 0);
            return tree.result;
        }
        /// <summary>
        /// The change stamp works as hash ^ revision ^ (actors*397 + poses*7919 + edits*17 +
        /// lights), because + and * bind tighter than ^. When the stamp is unchanged and a drag is
        /// active, it returns before recoloring or re-rendering rows.
        /// </summary>
        private void RefreshOrganizedScene(bool force)
        {
            if (_workspaceScene == null) return;
            int state = (_project?.GetHashCode() ?? 0) ^ SPTVFXWorldEditorController.SceneRevision ^ (_project?.Actors?.Count ?? 0) * 397 + (_project?.PoseActors?.Count ?? 0) * 7919 + SPTVFXWorldEditorController.EditCount * 17 + SPTVFXWorldEditorController.LightCount;
            if (force || state != _workspaceSceneStamp)
            {
                _workspaceSceneStamp = state;
                BuildSceneSubjects();
                _workspaceEntries.Clear();
                _workspaceEntries.AddRange(SceneTree(_workspaceSearch?.text, _workspaceCategory));
                _explorerTree.Clear();
                // The explorer filter maps "ALL", "LIGHTS" and "DELETED" to their categories; any
                // other value shows Objects.
                _explorerTree.AddRange(SceneTree(_worldEditorExplorerSearch?.text, _worldEditorExplorerFilter == "ALL" ? "All" : _worldEditorExplorerFilter == "LIGHTS" ? "Lights" : _worldEditorExplorerFilter == "DELETED" ? "Deleted" : "Objects"));
            }
            else if (_sceneDragKeys != null)
                return;
            foreach (Button button in _workspaceCategoryButtons) ((Graphic)button.GetComponentInChildren<TextMeshProUGUI>()).color = button.name == _workspaceCategory ? Accent : TextColor;
            // Explorer buttons are matched by label text, ignoring case, while workspace buttons
            // are matched by name.
            foreach (Button button in _explorerCategoryButtons) { TextMeshProUGUI text = button.GetComponentInChildren<TextMeshProUGUI>(true); ((Graphic)text).color = string.Equals(text.text, _worldEditorExplorerFilter, StringComparison.OrdinalIgnoreCase) ? Accent : TextColor; }
            // The large explorer list is rendered only while the explorer is visible.
            RenderSceneRows(false); if (_worldEditorExplorer != null && _worldEditorExplorer.gameObject.activeSelf) RenderSceneRows(true);
        }
        /// <summary>
        /// Counts the 32-pixel rows that fit, clamped between 1 and the number of row buttons; a
        /// 330-pixel-high area gives 10.
        /// </summary>
        private int SceneVisibleRows(bool large) => Mathf.Clamp(Mathf.FloorToInt((large ? _worldEditorExplorerRows : _workspaceSceneRows).rect.height / 32f), 1, (large ? _explorerButtons : _workspaceSceneButtons).Count);
    }
}
