/*
 * Holds small helper objects that supply the scene editor's callbacks. One is a stateless shared
 * instance whose methods serve as sort keys, filters, projections and float getter/setter pairs
 * for route audio settings. The rest carry values set by the caller, most often the owning
 * controller plus an id, index or key, and their methods read or change that controller's state.
 * Those fields must be assigned before any method runs, since the methods read them without
 * checks. Several of these objects point at one another, such as a layout reading its mapping
 * panel or a gear field reading its button set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using EFT;
using EFT.CameraControl;
using Comfort.Common;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private sealed partial class Lambdas
        {
            /// <summary>
            /// One shared instance is enough because the class has no fields, so every delegate
            /// built from it acts the same.
            /// </summary>
            public static readonly SPTVFXDemoController.Lambdas Instance = new();
            public Lambdas()
            {
            }

            /// <summary>
            /// Key selector that exposes a keyframe's integer Frame as a float. KeyFrameForSort
            /// below returns the same value.
            /// </summary>
            internal float KeyFrame(ActorAnimationKey k)
            {
                return k.Frame;
            }
            internal float KeyFrameForSort(ActorAnimationKey k)
            {
                return k.Frame;
            }
            /// <summary>
            /// Plain null check used as a filter, for example to drop empty slots from a player
            /// list.
            /// </summary>
            internal bool IsPlayerPresent(Player value)
            {
                return value != null;
            }
            internal bool IsRaidTrack(DemoTimelineTrack value)
            {
                return value.Kind == DemoTrackKind.Raid;
            }
            /// <summary>
            /// Transform is a Unity object, so a destroyed transform also compares equal to null
            /// here and is skipped. Names match either spelling in any case: "weapon_root" and
            /// "WEAPONROOT" pass, but "Weapon Root" does not.
            /// </summary>
            internal bool IsWeaponRoot(Transform value)
            {
                return value != null && (value.name.Equals("Weapon_root", StringComparison.OrdinalIgnoreCase) || value.name.Equals("WeaponRoot", StringComparison.OrdinalIgnoreCase));
            }
            internal bool IsItemPresent(EFT.InventoryLogic.Item item)
            {
                return item != null;
            }
            /// <summary>
            /// A clip must last strictly between 0.025 and 6 seconds and contain "shot" or "fire"
            /// anywhere in its name, in any case. For example, "AK_Shot_01" at 0.4 s passes, while
            /// a 6.0 s "fire_loop" fails on length.
            /// </summary>
            internal bool IsGunshotClip(AudioClip clip)
            {
                return clip != null && clip.length > 0.025f && clip.length < 6f && (clip.name.IndexOf("shot", StringComparison.OrdinalIgnoreCase) >= 0 || clip.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            /// <summary>
            /// Each call starts a new task that finishes after about 100 milliseconds, giving
            /// callers a short awaitable pause.
            /// </summary>
            internal Task ShortDelay()
            {
                return Task.Delay(100);
            }
            /// <summary>
            /// Only frames whose FOV is above zero count, so a frame with 0 (an unset value) is
            /// skipped.
            /// </summary>
            internal bool HasCameraFov(DemoWorldFrame frame)
            {
                return frame != null && frame.CameraFov > 0f;
            }
            internal bool IsRendererPresent(Renderer renderer)
            {
                return renderer != null;
            }
            /// <summary>
            /// Null-safe projection from a pose frame to its actor state, so null frames give null
            /// rather than throwing.
            /// </summary>
            internal DemoActorState FrameActor(DemoPoseFrame frame)
            {
                return frame == null ? null : frame.Actor;
            }
            internal bool BonePoseHasWorldPose(DemoBonePose value)
            {
                return value.HasWorldPose;
            }
            /// <summary>
            /// Rejects both null and empty paths, so later grouping by path never gets a blank key.
            /// </summary>
            internal bool BonePoseHasPath(DemoBonePose value)
            {
                return !string.IsNullOrEmpty(value.Path);
            }
            internal string BonePosePath(DemoBonePose value)
            {
                return value.Path;
            }
            /// <summary>
            /// Key and first-element selectors for pose groups. Grouping poses by path and then
            /// taking the first of each group leaves one pose per distinct path.
            /// </summary>
            internal string BonePoseGroupPath(IGrouping<string, DemoBonePose> group)
            {
                return group.Key;
            }
            internal DemoBonePose FirstBonePoseInGroup(IGrouping<string, DemoBonePose> group)
            {
                return group.First();
            }
            /// <summary>
            /// A reticle can be drawn only when it has both a mesh and a material. The
            /// weapon-reticle check below uses the same test.
            /// </summary>
            internal bool IsDrawableReticle(ScopeReticle value)
            {
                return value != null && value.Mesh != null && value.Material != null;
            }
            internal bool IsDrawableWeaponReticle(ScopeReticle value)
            {
                return value != null && value.Mesh != null && value.Material != null;
            }
            internal string SeatName(VehiclePassengerSeat s)
            {
                return s.Name;
            }
            /// <summary>
            /// The kind is derived from the seat id through VehicleSeatData.Kind, not from the
            /// seat's name.
            /// </summary>
            internal string SeatKind(VehiclePassengerSeat s)
            {
                return VehicleSeatData.Kind(s.Id);
            }
            /// <summary>
            /// Keeps enabled lights that sit under a tactical combo controller. A light with a
            /// LaserBeam on itself or any parent is excluded, even when a combo controller is also
            /// present.
            /// </summary>
            internal bool IsTacticalDeviceLight(Light light)
            {
                return light.enabled && light.GetComponentInParent<TacticalComboVisualController>() != null && light.GetComponentInParent<LaserBeam>() == null;
            }
            internal bool IsTacticalDeviceFlare(MultiFlare.FlareLight flare)
            {
                return flare.GetComponentInParent<TacticalComboVisualController>() != null;
            }
            /// <summary>
            /// Flips the route's sound flag in place. The next toggle works the same way on the
            /// gear-change flag.
            /// </summary>
            internal void ToggleRouteAudio(DemoRouteMotion r)
            {
                r.Audio.Enabled = !r.Audio.Enabled;
            }
            internal void ToggleRouteGearChanges(DemoRouteMotion r)
            {
                r.Audio.GearChanges = !r.Audio.GearChanges;
            }
            internal float RouteAudioVolume(DemoRouteMotion r)
            {
                return r.Audio.Volume;
            }
            internal void SetRouteAudioVolume(DemoRouteMotion r, float v)
            {
                r.Audio.Volume = v;
            }
            internal float RouteAudioEngine(DemoRouteMotion r)
            {
                return r.Audio.Engine;
            }
            internal void SetRouteAudioEngine(DemoRouteMotion r, float v)
            {
                r.Audio.Engine = v;
            }
            internal float RouteAudioWind(DemoRouteMotion r)
            {
                return r.Audio.Wind;
            }
            internal void SetRouteAudioWind(DemoRouteMotion r, float v)
            {
                r.Audio.Wind = v;
            }
            internal float RouteAudioPitch(DemoRouteMotion r)
            {
                return r.Audio.Pitch;
            }
            internal void SetRouteAudioPitch(DemoRouteMotion r, float v)
            {
                r.Audio.Pitch = v;
            }
            internal float RouteAudioRange(DemoRouteMotion r)
            {
                return r.Audio.Range;
            }
            internal void SetRouteAudioRange(DemoRouteMotion r, float v)
            {
                r.Audio.Range = v;
            }
            /// <summary>
            /// The gear count is returned as a float so it fits the same float getter/setter
            /// pattern as the other route audio settings.
            /// </summary>
            internal float RouteAudioGearCount(DemoRouteMotion r)
            {
                return r.Audio.GearRatios.Length;
            }
            /// <summary>
            /// Math.Round uses round-half-to-even by default, so 2.5 becomes 2 gears and 3.5
            /// becomes 4. RouteAudioData.ResizeGears then applies that count.
            /// </summary>
            internal void SetRouteAudioGearCount(DemoRouteMotion r, float v)
            {
                RouteAudioData.ResizeGears(r.Audio, (int)Math.Round(v));
            }
            internal float RouteAudioFinalDrive(DemoRouteMotion r)
            {
                return r.Audio.FinalDrive;
            }
            internal void SetRouteAudioFinalDrive(DemoRouteMotion r, float v)
            {
                r.Audio.FinalDrive = v;
            }
            internal float RouteAudioTireRadius(DemoRouteMotion r)
            {
                return r.Audio.TireRadius;
            }
            internal void SetRouteAudioTireRadius(DemoRouteMotion r, float v)
            {
                r.Audio.TireRadius = v;
            }
            internal float RouteAudioIdleRpm(DemoRouteMotion r)
            {
                return r.Audio.IdleRpm;
            }
            /// <summary>
            /// Raising idle RPM also pushes the shift RPM so that it stays at least 500 above idle.
            /// </summary>
            internal void SetRouteAudioIdleRpm(DemoRouteMotion r, float v)
            {
                r.Audio.IdleRpm = v;
                // Example: with idle set to 900 and shift at 1200, shift becomes 1400. A shift of
                // 3000 stays unchanged.
                r.Audio.ShiftRpm = Math.Max(v + 500, r.Audio.ShiftRpm);
            }
            internal float RouteAudioShiftRpm(DemoRouteMotion r)
            {
                return r.Audio.ShiftRpm;
            }
            /// <summary>
            /// Keeps the same 500 RPM gap from the other side. With idle at 900, an entered shift
            /// of 1000 is stored as 1400.
            /// </summary>
            internal void SetRouteAudioShiftRpm(DemoRouteMotion r, float v)
            {
                r.Audio.ShiftRpm = Math.Max(r.Audio.IdleRpm + 500, v);
            }
            internal float RouteAudioShiftTime(DemoRouteMotion r)
            {
                return r.Audio.ShiftTime;
            }
            internal void SetRouteAudioShiftTime(DemoRouteMotion r, float v)
            {
                r.Audio.ShiftTime = v;
            }
            internal string FolderName(SceneFolder f)
            {
                return f.Name;
            }
            internal string GroupName(SceneGroup g)
            {
                return g.Name;
            }
            internal string GroupMemberName(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            /// <summary>
            /// Entries whose id is exactly "camera" rank 0 and all others rank 1, so an ascending
            /// sort lists the camera first.
            /// </summary>
            internal int CameraFirstRank(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Id != "camera" ? 1 : 0;
            }
            internal string LooseEntryName(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            /// <summary>
            /// Folders rank 0, contained entries rank 1, the camera rank 2 and everything else rank
            /// 3. The tests run in order, so a camera entry with a ContainerId ranks 1, not 2.
            /// </summary>
            internal int EntryKindRank(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Folder ? 0 : e.ContainerId != null ? 1 : e.Id == "camera" ? 2 : 3;
            }
            internal string EntryName(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            internal string LinkedMemberName(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            /// <summary>
            /// Sort key that orders contacts by their start value.
            /// </summary>
            internal int ContactStart(ActorAnimationContact k)
            {
                return k.Start;
            }
        }

        /// <summary>
        /// Holds the state for editing one animator curve field. The frame flag picks the frame
        /// field or the value field, key is the keyframe being edited, and value is the number the
        /// user typed.
        /// </summary>
        private sealed class AnimatorCurveFieldEdit
        {
            public bool frame;
            public SPTVFXDemoController owner;
            public ActorAnimationKey key;
            public float value;

            public AnimatorCurveFieldEdit()
            {
            }

            /// <summary>
            /// Refills the chosen field with SetTextWithoutNotify so the refresh does not trigger
            /// its own change handler again. With no key both fields go blank, and the value field
            /// also stays blank when the curve property index is 6. Values use invariant "0.#####"
            /// formatting, so 1.234567 shows as "1.23457" and 2 shows as "2".
            /// </summary>
            internal void RefreshCurveField()
            {
                (frame ? owner._animatorCurveFrame : owner._animatorCurveValue).SetTextWithoutNotify(
                    key == null ? "" :
                    frame ? key.Frame.ToString() :
                    owner._animatorCurveProperty == 6 ? "" : ActorAnimationPrecision.Value(key, owner._animatorCurveProperty).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture));
                // The owner's timeline dirty flag is set after every refresh, including when the
                // key is null.
                owner._animatorTimelineDirty = true;
            }

            /// <summary>
            /// The reference comparison skips the key being edited even when another key compares
            /// equal to it. Mathf.RoundToInt rounds halves to even, so a typed 12.6 matches frame
            /// 13 and 12.5 matches frame 12.
            /// </summary>
            internal bool IsOtherKeyOnTypedFrame(ActorAnimationKey k)
            {
                return (object)k != (object)key && k.Frame == Mathf.RoundToInt(value);
            }
        }

        /// <summary>
        /// Holds the owner and the source file path while a project promotion starts.
        /// </summary>
        private sealed class ProjectPromotionStart
        {
            public SPTVFXDemoController owner;
            public string sourcePath;
            public ProjectPromotionStart()
            {
            }

            /// <summary>
            /// Sends a failure message to two places: the owner's last-operation message and the
            /// visible status line.
            /// </summary>
            internal void ReportFailure(string message)
            {
                owner._lastOperationMessage = message;
                owner.SetStatus(message);
            }
            /// <summary>
            /// Picks the metadata entry for the source file. Paths are compared without regard to
            /// case, so "C:\Demos\A.json" and "c:\demos\a.json" match.
            /// </summary>
            internal bool IsSourceDemoFile(SPTVFXDemoController.DemoFileMetadata value)
            {
                return string.Equals(value.Path, sourcePath, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        /// <summary>
        /// Holds a snapshot of the build generation taken when a replay map load began. Each
        /// polling step compares it with the owner's current generation.
        /// </summary>
        private sealed class ReplayMapLoadWait
        {
            public int buildGeneration;
            public SPTVFXDemoController owner;
            public ReplayMapLoadWait()
            {
            }

            /// <summary>
            /// The wait stays valid only while no newer replay build has started and the host is
            /// still in dedicated demo mode. If either changes, the waiting caller can tell its
            /// load has been replaced.
            /// </summary>
            internal bool IsCurrentDedicatedBuild()
            {
                return buildGeneration == owner._replayBuildGeneration &&
                    owner._hostMode == SPTVFXDemoController.DemoHostMode.DedicatedDemo;
            }
            /// <summary>
            /// The map counts as ready only when three things hold: a main player exists, the
            /// world's location id matches the project map in any case, and the game status is
            /// Started.
            /// </summary>
            internal bool IsMapReady()
            {
                GameWorld world = Singleton<GameWorld>.Instance;
                return world?.MainPlayer != null &&
                    string.Equals(world.LocationId, owner._project.MapId, StringComparison.OrdinalIgnoreCase) &&
                    Singleton<AbstractGame>.Instance?.Status == GameStatus.Started;
            }
            /// <summary>
            /// The loading screen changes only on every 20th attempt, including attempt 0, which
            /// limits UI updates while polling.
            /// </summary>
            internal void ShowMapLoadingProgress(int attempt)
            {
                if (attempt % 20 != 0)
                {
                    return;
                }

                // Progress starts at 0.24 and rises in a straight line by up to 0.31. For example,
                // attempt 1500 gives 0.24 + 0.155 = 0.395, and attempt 3000 or later stays at
                // 0.55.
                float progress = 0.24f + Mathf.Min(0.31f, attempt / 3000f * 0.31f);
                owner.ShowDemoLoading(
                    "LOADING MAP",
                    FriendlyMapName(owner._project.MapId) + " | finishing raid initialization",
                    progress,
                    owner._project.MapId);
            }
        }

        /// <summary>
        /// Holds an item id and a template id for finding a weapon item. Both are compared exactly
        /// and with case, and null items never match.
        /// </summary>
        private sealed class WeaponItemMatch
        {
            public string weaponItemId;
            public string weaponTemplate;
            public WeaponItemMatch()
            {
            }

            internal bool HasWeaponItemId(EFT.InventoryLogic.Item item)
            {
                return item != null && string.Equals(item.Id, weaponItemId, StringComparison.Ordinal);
            }
            internal bool HasWeaponTemplate(EFT.InventoryLogic.Item item)
            {
                return item != null && string.Equals(item.StringTemplateId, weaponTemplate, StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// Holds one actor id so that finding that actor's state can run as a single-argument
        /// callback for each world frame.
        /// </summary>
        private sealed class ActorStateLookup
        {
            public string actorId;
            public ActorStateLookup()
            {
            }

            internal DemoActorState FindActorStateInFrame(DemoWorldFrame frame)
            {
                return FindActorState(frame, actorId);
            }
        }
        /// <summary>
        /// Holds seat kinds, indexed by seat number, along with the owner used by vehicle seat
        /// setup.
        /// </summary>
        private sealed class VehicleSeatSetup
        {
            public string[] seatKinds;
            public SPTVFXDemoController owner;
            public VehicleSeatSetup()
            {
            }

            /// <summary>
            /// Picks the actor definition whose id equals the owner's current garage driver actor
            /// id.
            /// </summary>
            internal bool IsGarageDriver(DemoActorDefinition a)
            {
                return a.Id == owner._garageDriverActorId;
            }
        }

        /// <summary>
        /// Pairs a seat index with the shared seat setup so one callback can test tracks against
        /// that single seat.
        /// </summary>
        private sealed class VehicleSeatTrackMatch
        {
            public int i;
            public SPTVFXDemoController.VehicleSeatSetup seatSetup;
            public VehicleSeatTrackMatch()
            {
            }

            /// <summary>
            /// A track matches when it is an actor pose track, its attachment kind is the same seat
            /// as seatKinds[i], and its object key equals either the setup session's target key or
            /// its drive source key.
            /// </summary>
            internal bool IsSeatPoseTrack(DemoTimelineTrack t)
            {
                return t.Kind == DemoTrackKind.ActorPose && VehicleSeatData.SameSeat(t.ActorAttachment?.Kind, seatSetup.seatKinds[i]) && (t.ActorAttachment.ObjectKey == seatSetup.owner.VehicleSetupSession.Track.TargetKey || t.ActorAttachment.ObjectKey == seatSetup.owner.VehicleSetupSession.Track.Drive.SourceKey);
            }
        }
        /// <summary>
        /// Holds the humanoid mapping dialog's state. Edits go to draft, while result gets a copy
        /// of the map only on save. The right and up axes project joints onto the 2D diagram,
        /// selected is the joint node to highlight, and next runs after a save.
        /// </summary>
        private sealed class HumanoidMappingPanel
        {
            public HumanoidDetection.Result draft;
            public Button accept;
            public List<Button> buttons;
            public PoseGizmoGraphic diagram;
            public Vector3 right;
            public Vector3 up;
            public int selected;
            public SPTVFXDemoController owner;
            public TextMeshProUGUI status;
            public HumanoidDetection.Result result;
            public Action next;
            public HumanoidMappingPanel()
            {
            }

            /// <summary>
            /// Rebuilds the whole view from draft: the accept button state, one label per role row,
            /// then the diagram's lines and dots. A new layout object is made on each call, so
            /// center and scale always match the current draft.
            /// </summary>
            internal void RefreshMappingView()
            {
                SPTVFXDemoController.HumanoidDiagramLayout a = new SPTVFXDemoController.HumanoidDiagramLayout();
                a.mappingPanel = this;
                // Saving is possible only while HumanoidDetection.ValidMap accepts the draft's
                // map, parents and positions.
                bool b = HumanoidDetection.ValidMap(draft.Map, draft.Parents, draft.Positions);
                accept.interactable = b;
                for (int row = 0; row < HumanoidRoles.Length; row++)
                {
                    // Each label shows the joint's last path segment and its node index. For
                    // example, "Armature/Hips/Spine" at node 5 shows "Spine [5]", and roles with
                    // no entry show "Not detected".
                    string label = draft.Map.TryGetValue(HumanoidRoles[row], out int node) ?
                        draft.Names[node].Split('/').Last() + " [" + node + "]" : "Not detected";
                    TextMeshProUGUI text = buttons[row].GetComponentInChildren<TextMeshProUGUI>();
                    // Rich text is turned off so that joint names with angle brackets appear as
                    // written and are not read as markup.
                    text.richText = false;
                    text.text = HumanoidLabels[row] + "  →  " + label;
                    text.overflowMode = TextOverflowModes.Ellipsis;
                }
                diagram.Clear();
                // Each 3D joint position becomes a 2D point through its dot products with the
                // right and up axes.
                a.points = draft.Positions.Select(p => new Vector2(Vector3.Dot(p, right), Vector3.Dot(p, up))).ToArray();
                // Only mapped nodes that index into points are drawn, and a node shared by several
                // roles appears once.
                int[] visible = draft.Map.Values.Where(a.IsValidPointIndex).Distinct().ToArray();
                // Even with nothing to draw, the cleared diagram is marked dirty so the old
                // drawing goes away.
                if (visible.Length == 0)
                {
                    diagram.SetVerticesDirty();
                    return;
                }

                Vector2 min = new(visible.Min(a.PointXForMin), visible.Min(a.PointYForMin));
                Vector2 max = new(visible.Max(a.PointXForMax), visible.Max(a.PointYForMax));
                a.center = (min + max) * .5f;
                // The scale fits the visible points inside a 280 by 320 area. The 0.001 floor
                // prevents division by zero when every point shares an x or a y. Example: a width
                // of 0.5 and a height of 1.6 give min(560, 200) = 200.
                a.scale = Mathf.Min(280f / Mathf.Max(.001f, max.x - min.x), 320f / Mathf.Max(.001f, max.y - min.y));
                foreach (KeyValuePair<string, int> item in draft.Map)
                {
                    // The loop walks up the parent chain to the nearest visible ancestor, so lines
                    // bridge unmapped joints in between. It ends at a negative index when no
                    // ancestor is visible, and then no line is drawn.
                    int parent = draft.Parents[item.Value];
                    while (parent >= 0 && !visible.Contains(parent))
                    {
                        parent = draft.Parents[parent];
                    }
                    // Roles whose key starts with "l" draw in blue and those starting with "r" in
                    // orange. Any other role uses the text colour.
                    Color color = item.Key.StartsWith("l") ? new Color(.35f, .7f, 1f) :
                        item.Key.StartsWith("r") ? new Color(1f, .7f, .3f) : TextColor;
                    if (parent >= 0)
                    {
                        diagram.Line(a.DiagramPosition(parent), a.DiagramPosition(item.Value), color, 2f, -1);
                    }
                    // The selected node gets a larger dot, radius 7 instead of 4.
                    diagram.Dot(a.DiagramPosition(item.Value), item.Value == selected ? 7 : 4, color, -1);
                }
                diagram.SetVerticesDirty();
            }

            /// <summary>
            /// Swaps left and right in the draft and redraws before the status text asks the user
            /// to check the result.
            /// </summary>
            internal void SwapSidesAndRefresh()
            {
                draft.SwapSides();
                RefreshMappingView();
                status.text = "Left/right assignments swapped. Review the highlighted body chains before saving.";
            }
            /// <summary>
            /// Does nothing while the draft is invalid. Otherwise it copies the map into result, so
            /// later edits to the draft no longer affect the approved mapping.
            /// </summary>
            internal void SaveApprovedMapping()
            {
                if (!HumanoidDetection.ValidMap(draft.Map, draft.Parents, draft.Positions))
                {
                    return;
                }

                result.Map = new Dictionary<string, int>(draft.Map);
                result.Approved = true;
                // The dialog closes and next runs whether or not SaveMapping reports success. Only
                // the status message tells the two cases apart.
                bool saved = HumanoidRetargeter.SaveMapping(result);
                owner.CloseHumanoidMapping();
                owner._animatorStatus.text = saved ?
                    "Humanoid mapping saved" :
                    "Mapping applied for this session; could not write the mapping cache.";
                next?.Invoke();
            }
        }
        /// <summary>
        /// Holds the projected points and the fitted center and scale. RefreshMappingView sets
        /// these before calling DiagramPosition.
        /// </summary>
        private sealed class HumanoidDiagramLayout
        {
            public Vector2[] points;
            public Vector2 center;
            public float scale;
            public SPTVFXDemoController.HumanoidMappingPanel mappingPanel;
            public HumanoidDiagramLayout()
            {
            }

            /// <summary>
            /// Filter that drops map values outside points, such as -1 or stale indices, before
            /// min/max and drawing.
            /// </summary>
            internal bool IsValidPointIndex(int i)
            {
                return i >= 0 && i < points.Length;
            }
            internal float PointXForMin(int i)
            {
                return points[i].x;
            }
            internal float PointYForMin(int i)
            {
                return points[i].y;
            }
            internal float PointXForMax(int i)
            {
                return points[i].x;
            }
            internal float PointYForMax(int i)
            {
                return points[i].y;
            }
            /// <summary>
            /// Places a point relative to the diagram rect's center. Example: point (1.2, 0.5),
            /// center (1, 0) and scale 200 give an offset of (40, 100) from that center.
            /// </summary>
            internal Vector2 DiagramPosition(int i)
            {
                return mappingPanel.diagram.rectTransform.rect.center + (points[i] - center) * scale;
            }
        }

        /// <summary>
        /// Holds one role row's index and button, and lazily keeps the joint-choice delegate so it
        /// is created once per row.
        /// </summary>
        private sealed class HumanoidRoleRow
        {
            public int row;
            public Button button;
            public SPTVFXDemoController.HumanoidMappingPanel mappingPanel;
            public Func<string, int, KeyValuePair<string, Action>> cachedJointChoice;
            public HumanoidRoleRow()
            {
            }

            /// <summary>
            /// Highlights the joint currently assigned to this row's role, or nothing (-1),
            /// redraws, then opens a menu listing every joint name. Each entry carries that joint's
            /// index.
            /// </summary>
            internal void ShowJointChoices()
            {
                mappingPanel.selected = mappingPanel.draft.Map.TryGetValue(HumanoidRoles[row], out int current) ? current : -1;
                mappingPanel.RefreshMappingView();
                SPTVFXChoiceMenu.Show((RectTransform)button.transform, mappingPanel.owner._font,
                    mappingPanel.draft.Names.Select(cachedJointChoice ?? (cachedJointChoice = new Func<string, int, KeyValuePair<string, Action>>(JointChoice))));
            }
            /// <summary>
            /// Picking a joint first removes map entries that point at the same node under keys
            /// that are not humanoid roles. It then assigns the node to this row's role. Other
            /// roles already using that node stay, and the validity message then asks for distinct
            /// joints.
            /// </summary>
            internal KeyValuePair<string, Action> JointChoice(string name, int node)
            {
                return Choice(name + " [" + node + "]", () =>
                {
                    // ToArray takes a snapshot of the keys before removal, since a Dictionary
                    // cannot be changed while it is being enumerated.
                    foreach (string role in mappingPanel.draft.Map.Where(p => p.Value == node && !HumanoidRoles.Contains(p.Key)).Select(p => p.Key).ToArray())
                    {
                        mappingPanel.draft.Map.Remove(role);
                    }
                    mappingPanel.draft.Map[HumanoidRoles[row]] = node;
                    mappingPanel.selected = node;
                    mappingPanel.RefreshMappingView();
                    mappingPanel.status.text = HumanoidDetection.ValidMap(mappingPanel.draft.Map, mappingPanel.draft.Parents, mappingPanel.draft.Positions) ?
                        "Mapping is complete. Save to use it for retargeting." :
                        "Choose distinct joints in connected pelvis, spine, arm and leg chains.";
                });
            }
        }

        /// <summary>
        /// Holds the full material list so that labels can tell apart materials with the same name.
        /// </summary>
        private sealed class MaterialLabeling
        {
            public List<ModelImportMaterialInspection> materials;
            public MaterialLabeling()
            {
            }

            /// <summary>
            /// A name that appears more than once, ignoring case, gets its 1-based list position
            /// added. For [Body, Eyes, body] the labels are "Body · 1", "Eyes" and "body · 3". Each
            /// call scans the whole list.
            /// </summary>
            internal string MaterialLabel(ModelImportMaterialInspection m, int index)
            {
                return materials.Count(other => string.Equals(other.Name, m.Name, StringComparison.OrdinalIgnoreCase)) <= 1 ? m.Name : $"{m.Name} · {index + 1}";
            }
        }
        /// <summary>
        /// Holds an index into ModelImportChannels so that the channel-name test can run as a
        /// filter.
        /// </summary>
        private sealed class TextureChannelMatch
        {
            public int i;
            public TextureChannelMatch()
            {
            }

            internal bool IsChannelTexture(ModelImportTextureInspection t)
            {
                return string.Equals(t.Channel, SPTVFXDemoController.ModelImportChannels[i], StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Holds the current path. Candidates match it in any case.
        /// </summary>
        private sealed class CurrentPathMatch
        {
            public string current;
            public CurrentPathMatch()
            {
            }

            internal bool IsCurrentPath(string p)
            {
                return string.Equals(p, current, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Holds the actor, the owner's rest poses and a memo of computed rest world rotations.
        /// result and rest must be set before RestWorldRotation is called.
        /// </summary>
        private sealed class AnimatorRestRotationCache
        {
            public SPTVFXDemoController owner;
            public ReplayActor actor;
            public Dictionary<Transform, Quaternion> result;
            public Dictionary<Transform, DemoActorPoseBone> rest;
            public AnimatorRestRotationCache()
            {
            }

            /// <summary>
            /// Keeps mapped transforms that exist and whose mapping key has a rest pose.
            /// </summary>
            internal bool IsMappedRestBone(KeyValuePair<string, Transform> p)
            {
                return p.Value != null && owner.AnimatorVisual.AnimatorRest.ContainsKey(p.Key);
            }
            /// <summary>
            /// When several keys map to the same transform, the group's first key decides which
            /// rest bone is used.
            /// </summary>
            internal DemoActorPoseBone GroupRestBone(IGrouping<Transform, KeyValuePair<string, Transform>> g)
            {
                return owner.AnimatorVisual.AnimatorRest[g.First().Key];
            }
            /// <summary>
            /// Returns a transform's rest rotation relative to the actor's proxy root, which counts
            /// as identity. If the chain reaches a null parent before the proxy, it also ends at
            /// identity. Results are kept, so each transform is computed once.
            /// </summary>
            internal Quaternion RestWorldRotation(Transform t)
            {
                if (t == null || t == actor.Proxy.transform)
                {
                    return Quaternion.identity;
                }

                if (result.TryGetValue(t, out Quaternion r))
                {
                    return r;
                }

                // World equals the parent's world rotation times the local rotation. The local
                // part comes from the stored rest pose when there is one, otherwise from the
                // transform's current localRotation. Example: a parent rest of 90° about Y with a
                // child local of 30° about X gives Y90 * X30.
                r = RestWorldRotation(t.parent) * (rest.TryGetValue(t, out DemoActorPoseBone pose) ? (Quaternion)pose.Rotation : t.localRotation);
                result[t] = r;
                return r;
            }
        }
        /// <summary>
        /// Runs the route sound controls through the owner. Each toggle goes through
        /// EditRouteSetting with a label, and labels holds the per-gear names used by the ratio
        /// fields.
        /// </summary>
        private sealed class RouteAudioButtons
        {
            public SPTVFXDemoController owner;
            public string[] labels;
            public RouteAudioButtons()
            {
            }

            internal void ToggleRouteSound()
            {
                owner.EditRouteSetting("Toggle route sound", r => r.Audio.Enabled = !r.Audio.Enabled);
            }
            internal void ToggleGearChanges()
            {
                owner.EditRouteSetting("Toggle sound gear changes", r => r.Audio.GearChanges = !r.Audio.GearChanges);
            }
            /// <summary>
            /// Page flag: false shows the mix page and true shows the gearing page.
            /// </summary>
            internal void ShowMixPage()
            {
                owner.SetRouteSoundPage(false);
            }
            internal void ShowGearingPage()
            {
                owner.SetRouteSoundPage(true);
            }
        }

        private sealed class RouteEnginePresetButton
        {
            public DemoRouteEngineProfile profile;
            public SPTVFXDemoController.RouteAudioButtons routeAudioButtons;
            public Action<DemoRouteMotion> cachedApplyPreset;
            public RouteEnginePresetButton()
            {
            }

            /// <summary>
            /// The delegate is created on the first press and reused after that. The edit label
            /// includes the profile name from RouteAudioData.ProfileName.
            /// </summary>
            internal void ApplyGearingPreset()
            {
                routeAudioButtons.owner.EditRouteSetting("Apply " + RouteAudioData.ProfileName(profile) + " gearing preset", cachedApplyPreset ?? (cachedApplyPreset = new Action<DemoRouteMotion>(ApplyPresetToRoute)));
            }
            internal void ApplyPresetToRoute(DemoRouteMotion r)
            {
                RouteAudioData.ApplyPreset(r.Audio, profile);
            }
        }

        private sealed class RouteGearRatioField
        {
            public int gear;
            public SPTVFXDemoController.RouteAudioButtons routeAudioButtons;
            public RouteGearRatioField()
            {
            }

            /// <summary>
            /// Skips changes while the owner is filling in the route fields, so refilled text does
            /// not record new edits.
            /// </summary>
            internal void OnGearRatioChanged(string value)
            {
                if (routeAudioButtons.owner._routeFieldsSyncing)
                {
                    return;
                }
                // Parsing uses the invariant culture, so "3.5" is accepted and "3,5" fails and is
                // ignored without an error. Only values passing RouteMotionData.Finite become
                // edits, labelled with that gear's name.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) && RouteMotionData.Finite(v))
                {
                    routeAudioButtons.owner.EditRouteSetting("Change " + routeAudioButtons.labels[gear], r => RouteAudioData.SetGearRatio(r.Audio, gear, v));
                }
            }
        }

        private sealed class GearRatioEdit
        {
            public float v;
            public SPTVFXDemoController.RouteGearRatioField gearRatioField;
            public GearRatioEdit()
            {
            }

            /// <summary>
            /// Writes the captured ratio to the gear index held by the linked field.
            /// </summary>
            internal void ApplyGearRatio(DemoRouteMotion r)
            {
                RouteAudioData.SetGearRatio(r.Audio, gearRatioField.gear, v);
            }
        }
        private sealed partial class SceneTreeBuilder
        {
            /// <summary>
            /// Holds the filter settings and the saved row order for building the scene tree.
            /// </summary>
            public bool deleted;
            public string category;
            public string query;
            public SceneOrganization org;
            public Dictionary<string, int> order;
            public HashSet<string> visited;
            public SPTVFXDemoController.WorkspaceSceneEntry[] subjects;
            public HashSet<string> shown;
            public bool expandAll;
            public List<SPTVFXDemoController.WorkspaceSceneEntry> result;
            public Func<SPTVFXDemoController.WorkspaceSceneEntry, int> entryOrderKey;
            public SceneTreeBuilder()
            {
            }
            /// <summary>
            /// Deleted entries match only a deleted view, and in that view the category does not
            /// matter. Otherwise "All" takes everything, "Actors" needs an ActorId, "Lights" needs
            /// IsLight, and any other category takes world objects that are not lights.
            /// </summary>
            internal bool InCategory(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Deleted == deleted && (deleted || category == "All" || (category == "Actors" ? e.ActorId != null : category == "Lights" ? e.IsLight : e.WorldKey != null && !e.IsLight));
            }
            internal bool MatchesQuery(string name)
            {
                // An empty query matches everything. A null name is treated as empty and matches
                // only that case.
                return query.Length == 0 || (name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            /// <summary>
            /// An entry matches on its own name, or when any group or folder passes the EntrySearch
            /// checks built for this entry.
            /// </summary>
            internal bool MatchesSearch(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                SPTVFXDemoController.EntrySearch a = new SPTVFXDemoController.EntrySearch();
                a.tree = this;
                a.e = e;
                return MatchesQuery(a.e.Name) ||
                    org.Groups.Any(a.IsInMatchingGroup) ||
                    org.Folders.Any(a.IsInMatchingFolder);
            }
            /// <summary>
            /// Ids with no saved row get int.MaxValue, so they sort after every saved row.
            /// </summary>
            internal int SavedOrder(string id)
            {
                return order.TryGetValue(id, out int row) ? row : int.MaxValue;
            }
        }
    }
}
