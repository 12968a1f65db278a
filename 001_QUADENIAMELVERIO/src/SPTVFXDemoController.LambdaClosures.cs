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
        private sealed partial class da
        {
            public static readonly SPTVFXDemoController.da bxi = new();
            public da()
            {
            }

            internal float cvi(ActorAnimationKey k)
            {
                return k.Frame;
            }
            internal float cvj(ActorAnimationKey k)
            {
                return k.Frame;
            }
            internal bool cxy(Player value)
            {
                return value != null;
            }
            internal bool cxz(DemoTimelineTrack value)
            {
                return value.Kind == DemoTrackKind.Raid;
            }
            internal bool cyo(Transform value)
            {
                return value != null && (value.name.Equals("Weapon_root", StringComparison.OrdinalIgnoreCase) || value.name.Equals("WeaponRoot", StringComparison.OrdinalIgnoreCase));
            }
            internal bool cys(EFT.InventoryLogic.Item item)
            {
                return item != null;
            }
            internal bool cyw(AudioClip clip)
            {
                // A clip counts as a gunshot sound only if it is longer than 0.025 s, shorter than
                // 6 s, and its name contains "shot" or "fire" in any case.
                return clip != null && clip.length > 0.025f && clip.length < 6f && (clip.name.IndexOf("shot", StringComparison.OrdinalIgnoreCase) >= 0 || clip.name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            internal Task czj()
            {
                return Task.Delay(100);
            }
            internal bool czk(DemoWorldFrame frame)
            {
                return frame != null && frame.CameraFov > 0f;
            }
            internal bool czm(Renderer renderer)
            {
                return renderer != null;
            }
            internal DemoActorState czr(DemoPoseFrame frame)
            {
                return frame == null ? null : frame.Actor;
            }
            internal bool czs(DemoBonePose value)
            {
                return value.HasWorldPose;
            }
            internal bool czt(DemoBonePose value)
            {
                return !string.IsNullOrEmpty(value.Path);
            }
            internal string czu(DemoBonePose value)
            {
                return value.Path;
            }
            internal string czv(IGrouping<string, DemoBonePose> group)
            {
                return group.Key;
            }
            internal DemoBonePose czw(IGrouping<string, DemoBonePose> group)
            {
                return group.First();
            }
            internal bool dbg(ScopeReticle value)
            {
                return value != null && value.Mesh != null && value.Material != null;
            }
            internal bool dbh(ScopeReticle value)
            {
                return value != null && value.Mesh != null && value.Material != null;
            }
            internal string dgo(VehiclePassengerSeat s)
            {
                return s.Name;
            }
            internal string dgp(VehiclePassengerSeat s)
            {
                return VehicleSeatData.Kind(s.Id);
            }
            internal bool dkr(Light light)
            {
                // Picks enabled lights under a tactical device, leaving out the ones that belong
                // to a laser beam.
                return light.enabled && light.GetComponentInParent<TacticalComboVisualController>() != null && light.GetComponentInParent<LaserBeam>() == null;
            }
            internal bool dks(MultiFlare.FlareLight flare)
            {
                return flare.GetComponentInParent<TacticalComboVisualController>() != null;
            }
            internal void dll(DemoRouteMotion r)
            {
                r.Audio.Enabled = !r.Audio.Enabled;
            }
            internal void dlm(DemoRouteMotion r)
            {
                r.Audio.GearChanges = !r.Audio.GearChanges;
            }
            internal float dln(DemoRouteMotion r)
            {
                return r.Audio.Volume;
            }
            internal void dlo(DemoRouteMotion r, float v)
            {
                r.Audio.Volume = v;
            }
            internal float dlp(DemoRouteMotion r)
            {
                return r.Audio.Engine;
            }
            internal void dlq(DemoRouteMotion r, float v)
            {
                r.Audio.Engine = v;
            }
            internal float dlr(DemoRouteMotion r)
            {
                return r.Audio.Wind;
            }
            internal void dls(DemoRouteMotion r, float v)
            {
                r.Audio.Wind = v;
            }
            internal float dlt(DemoRouteMotion r)
            {
                return r.Audio.Pitch;
            }
            internal void dlu(DemoRouteMotion r, float v)
            {
                r.Audio.Pitch = v;
            }
            internal float dlv(DemoRouteMotion r)
            {
                return r.Audio.Range;
            }
            internal void dlw(DemoRouteMotion r, float v)
            {
                r.Audio.Range = v;
            }
            internal float dlx(DemoRouteMotion r)
            {
                // The gear count is returned as a float so it can drive the same float slider as
                // the other sound settings.
                return r.Audio.GearRatios.Length;
            }
            internal void dly(DemoRouteMotion r, float v)
            {
                // The slider value is a float, so it is rounded to the nearest whole gear count
                // before resizing; 4.6 resizes to 5 gears.
                RouteAudioData.ResizeGears(r.Audio, (int)Math.Round(v));
            }
            internal float dlz(DemoRouteMotion r)
            {
                return r.Audio.FinalDrive;
            }
            internal void dma(DemoRouteMotion r, float v)
            {
                r.Audio.FinalDrive = v;
            }
            internal float dmb(DemoRouteMotion r)
            {
                return r.Audio.TireRadius;
            }
            internal void dmc(DemoRouteMotion r, float v)
            {
                r.Audio.TireRadius = v;
            }
            internal float dmd(DemoRouteMotion r)
            {
                return r.Audio.IdleRpm;
            }
            internal void dme(DemoRouteMotion r, float v)
            {
                r.Audio.IdleRpm = v;
                // Raising idle RPM pushes shift RPM up so it always stays at least 500 above idle;
                // idle 1200 with shift 1500 moves shift to 1700.
                r.Audio.ShiftRpm = Math.Max(v + 500, r.Audio.ShiftRpm);
            }
            internal float dmf(DemoRouteMotion r)
            {
                return r.Audio.ShiftRpm;
            }
            internal void dmg(DemoRouteMotion r, float v)
            {
                // Shift RPM is clamped to at least idle plus 500, so with idle 900 a requested
                // 1000 is stored as 1400.
                r.Audio.ShiftRpm = Math.Max(r.Audio.IdleRpm + 500, v);
            }
            internal float dmh(DemoRouteMotion r)
            {
                return r.Audio.ShiftTime;
            }
            internal void dmi(DemoRouteMotion r, float v)
            {
                r.Audio.ShiftTime = v;
            }
            internal string dnm(SceneFolder f)
            {
                return f.Name;
            }
            internal string dnn(SceneGroup g)
            {
                return g.Name;
            }
            internal string dno(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            internal int dnp(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                // Ranks the camera entry 0 and every other entry 1, so the camera sorts ahead of
                // the rest.
                return e.Id != "camera" ? 1 : 0;
            }
            internal string dnq(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            internal int dnr(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                // Sort rank: folders first, then contained entries, then the camera, then
                // everything else.
                return e.Folder ? 0 : e.ContainerId != null ? 1 : e.Id == "camera" ? 2 : 3;
            }
            internal string dns(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            internal string dnt(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                return e.Name;
            }
            internal int dov(ActorAnimationContact k)
            {
                return k.Start;
            }
        }

        private sealed class dz
        {
            public bool frame;
            public SPTVFXDemoController drb;
            public ActorAnimationKey key;
            public float value;

            public dz()
            {
            }

            internal void drc()
            {
                (frame ? drb._animatorCurveFrame : drb._animatorCurveValue).SetTextWithoutNotify(
                    key == null ? "" :
                    frame ? key.Frame.ToString() :
                    drb._animatorCurveProperty == 6 ? "" : ActorAnimationPrecision.Value(key, drb._animatorCurveProperty).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture));
                // Marks the timeline dirty so the edited key is redrawn.
                drb._animatorTimelineDirty = true;
            }

            internal bool drd(ActorAnimationKey k)
            {
                // Matches another key on the same frame as the rounded typed value, skipping the
                // key being edited so it does not clash with itself; a value of 11.6 checks frame
                // 12.
                return (object)k != (object)key && k.Frame == Mathf.RoundToInt(value);
            }
        }

        private sealed class er
        {
            public SPTVFXDemoController dsb;
            public string sourcePath;
            public er()
            {
            }

            internal void dsc(string message)
            {
                dsb._lastOperationMessage = message;
                dsb.SetStatus(message);
            }
            internal bool dsd(SPTVFXDemoController.DemoFileMetadata value)
            {
                return string.Equals(value.Path, sourcePath, StringComparison.OrdinalIgnoreCase);
            }
        }
        
        private sealed class ez
        {
            public int buildGeneration;
            public SPTVFXDemoController dsn;
            public ez()
            {
            }

            internal bool dso()
            {
                // A captured generation that no longer matches the controller's current build
                // generation means a newer replay build has started, so this wait reports false
                // and the older one can stop.
                return buildGeneration == dsn._replayBuildGeneration &&
                    dsn._hostMode == SPTVFXDemoController.DemoHostMode.DedicatedDemo;
            }
            internal bool dsp()
            {
                GameWorld world = Singleton<GameWorld>.Instance;
                // The map is treated as ready only when a main player exists, the world's location
                // matches the project map ignoring case, and the game status is Started.
                return world?.MainPlayer != null &&
                    string.Equals(world.LocationId, dsn._project.MapId, StringComparison.OrdinalIgnoreCase) &&
                    Singleton<AbstractGame>.Instance?.Status == GameStatus.Started;
            }
            internal void dsq(int attempt)
            {
                // The loading screen is refreshed only on every 20th attempt (0, 20, 40 and so
                // on), so the message is not rebuilt on every poll.
                if (attempt % 20 != 0)
                {
                    return;
                }

                // Progress runs from 0.24 and rises by 0.31 over 3000 attempts, then holds at
                // 0.55; attempt 1500 gives 0.24 + 0.155 = 0.395.
                float progress = 0.24f + Mathf.Min(0.31f, attempt / 3000f * 0.31f);
                dsn.ShowDemoLoading(
                    "LOADING MAP",
                    FriendlyMapName(dsn._project.MapId) + " | finishing raid initialization",
                    progress,
                    dsn._project.MapId);
            }
        }

        private sealed class fa
        {
            public string weaponItemId;
            public string weaponTemplate;
            public fa()
            {
            }

            internal bool dsr(EFT.InventoryLogic.Item item)
            {
                return item != null && string.Equals(item.Id, weaponItemId, StringComparison.Ordinal);
            }
            internal bool dss(EFT.InventoryLogic.Item item)
            {
                return item != null && string.Equals(item.StringTemplateId, weaponTemplate, StringComparison.Ordinal);
            }
        }
        private sealed class fi
        {
            public string actorId;
            public fi()
            {
            }

            internal DemoActorState dta(DemoWorldFrame frame)
            {
                return FindActorState(frame, actorId);
            }
        }
        private sealed class iy
        {
            public string[] seatKinds;
            public SPTVFXDemoController ebu;
            public iy()
            {
            }

            internal bool ebv(DemoActorDefinition a)
            {
                return a.Id == ebu._garageDriverActorId;
            }
        }

        private sealed class iz
        {
            public int i;
            public SPTVFXDemoController.iy ebw;
            public iz()
            {
            }

            internal bool ebx(DemoTimelineTrack t)
            {
                // A pose track fits this seat when its seat kind matches and it is attached either
                // to the setup target or to the drive source.
                return t.Kind == DemoTrackKind.ActorPose && VehicleSeatData.SameSeat(t.ActorAttachment?.Kind, ebw.seatKinds[i]) && (t.ActorAttachment.ObjectKey == ebw.ebu.VehicleSetupSession.Track.TargetKey || t.ActorAttachment.ObjectKey == ebw.ebu.VehicleSetupSession.Track.Drive.SourceKey);
            }
        }
        private sealed class jn
        {
            public HumanoidDetection.Result draft;
            public Button accept;
            public List<Button> buttons;
            public PoseGizmoGraphic diagram;
            public Vector3 right;
            public Vector3 up;
            public int selected;
            public SPTVFXDemoController ecx;
            public TextMeshProUGUI status;
            public HumanoidDetection.Result result;
            public Action next;
            public jn()
            {
            }

            internal void ecy()
            {
                SPTVFXDemoController.jo a = new SPTVFXDemoController.jo();
                a.edc = this;
                // The accept button stays disabled until the draft map passes validation.
                bool b = HumanoidDetection.ValidMap(draft.Map, draft.Parents, draft.Positions);
                accept.interactable = b;
                for (int row = 0; row < HumanoidRoles.Length; row++)
                {
                    // Only the last path segment of the joint name is shown, with its node index;
                    // roles with no joint read "Not detected".
                    string label = draft.Map.TryGetValue(HumanoidRoles[row], out int node) ?
                        draft.Names[node].Split('/').Last() + " [" + node + "]" : "Not detected";
                    TextMeshProUGUI text = buttons[row].GetComponentInChildren<TextMeshProUGUI>();
                    text.richText = false;
                    text.text = HumanoidLabels[row] + "  →  " + label;
                    text.overflowMode = TextOverflowModes.Ellipsis;
                }
                diagram.Clear();
                // Joint positions are flattened onto the view's right and up axes to give 2D
                // diagram points.
                a.points = draft.Positions.Select(p => new Vector2(Vector3.Dot(p, right), Vector3.Dot(p, up))).ToArray();
                // Out-of-range node indices are dropped and shared joints are counted once.
                int[] visible = draft.Map.Values.Where(a.edd).Distinct().ToArray();
                // With nothing visible there is no bounding box to scale against, so the diagram
                // is just cleared and redrawn empty.
                if (visible.Length == 0)
                {
                    diagram.SetVerticesDirty();
                    return;
                }

                Vector2 min = new(visible.Min(a.ede), visible.Min(a.edf));
                Vector2 max = new(visible.Max(a.edg), visible.Max(a.edh));
                a.center = (min + max) * .5f;
                // Fits the bounding box into 280 by 320 units keeping the aspect ratio; the 0.001
                // floor avoids dividing by zero when all points line up on one axis.
                a.scale = Mathf.Min(280f / Mathf.Max(.001f, max.x - min.x), 320f / Mathf.Max(.001f, max.y - min.y));
                foreach (KeyValuePair<string, int> item in draft.Map)
                {
                    int parent = draft.Parents[item.Value];
                    // Walks up past unmapped ancestors so each joint links to its nearest mapped
                    // ancestor; a parent index below zero means a root, and no line is drawn.
                    while (parent >= 0 && !visible.Contains(parent))
                    {
                        parent = draft.Parents[parent];
                    }
                    // Roles starting with "l" are drawn blue, "r" orange, and the rest in the text
                    // color.
                    Color color = item.Key.StartsWith("l") ? new Color(.35f, .7f, 1f) :
                        item.Key.StartsWith("r") ? new Color(1f, .7f, .3f) : TextColor;
                    if (parent >= 0)
                    {
                        diagram.Line(a.edi(parent), a.edi(item.Value), color, 2f, -1);
                    }
                    // The selected joint gets a larger dot.
                    diagram.Dot(a.edi(item.Value), item.Value == selected ? 7 : 4, color, -1);
                }
                diagram.SetVerticesDirty();
            }

            internal void eda()
            {
                draft.SwapSides();
                ecy();
                status.text = "Left/right assignments swapped. Review the highlighted body chains before saving.";
            }
            internal void edb()
            {
                // An invalid draft is never saved, even if the button is triggered.
                if (!HumanoidDetection.ValidMap(draft.Map, draft.Parents, draft.Positions))
                {
                    return;
                }

                // Copies the draft map so later edits to the draft do not change the saved result.
                result.Map = new Dictionary<string, int>(draft.Map);
                result.Approved = true;
                bool saved = HumanoidRetargeter.SaveMapping(result);
                ecx.CloseHumanoidMapping();
                // When the cache write fails the mapping still applies for this session only.
                ecx._animatorStatus.text = saved ?
                    "Humanoid mapping saved" :
                    "Mapping applied for this session; could not write the mapping cache.";
                next?.Invoke();
            }
        }
        private sealed class jo
        {
            public Vector2[] points;
            public Vector2 center;
            public float scale;
            public SPTVFXDemoController.jn edc;
            public jo()
            {
            }

            internal bool edd(int i)
            {
                return i >= 0 && i < points.Length;
            }
            internal float ede(int i)
            {
                return points[i].x;
            }
            internal float edf(int i)
            {
                return points[i].y;
            }
            internal float edg(int i)
            {
                return points[i].x;
            }
            internal float edh(int i)
            {
                return points[i].y;
            }
            internal Vector2 edi(int i)
            {
                // Maps a diagram point into panel space, centred on the rect and scaled by the fit
                // factor.
                return edc.diagram.rectTransform.rect.center + (points[i] - center) * scale;
            }
        }

        private sealed class jp
        {
            public int row;
            public Button button;
            public SPTVFXDemoController.jn edj;
            public Func<string, int, KeyValuePair<string, Action>> edk;
            public jp()
            {
            }

            internal void edl()
            {
                // Highlights the joint the row currently uses, or none when the role is unmapped.
                edj.selected = edj.draft.Map.TryGetValue(HumanoidRoles[row], out int current) ? current : -1;
                edj.ecy();
                SPTVFXChoiceMenu.Show((RectTransform)button.transform, edj.ecx._font,
                    edj.draft.Names.Select(edk ?? (edk = new Func<string, int, KeyValuePair<string, Action>>(edm))));
            }
            internal KeyValuePair<string, Action> edm(string name, int node)
            {
                return Choice(name + " [" + node + "]", () =>
                {
                    // Clears any non-standard role keys pointing at the chosen node before
                    // assigning it, so that node is not claimed by a stray key as well.
                    foreach (string role in edj.draft.Map.Where(p => p.Value == node && !HumanoidRoles.Contains(p.Key)).Select(p => p.Key).ToArray())
                    {
                        edj.draft.Map.Remove(role);
                    }
                    edj.draft.Map[HumanoidRoles[row]] = node;
                    edj.selected = node;
                    edj.ecy();
                    edj.status.text = HumanoidDetection.ValidMap(edj.draft.Map, edj.draft.Parents, edj.draft.Positions) ?
                        "Mapping is complete. Save to use it for retargeting." :
                        "Choose distinct joints in connected pelvis, spine, arm and leg chains.";
                });
            }
        }

        private sealed class lc
        {
            public List<ModelImportMaterialInspection> materials;
            public lc()
            {
            }

            internal string egh(ModelImportMaterialInspection m, int index)
            {
                // A numeric suffix, counted from 1, is added only when another material shares the
                // name ignoring case, so duplicates can be told apart.
                return materials.Count(other => string.Equals(other.Name, m.Name, StringComparison.OrdinalIgnoreCase)) <= 1 ? m.Name : $"{m.Name} · {index + 1}";
            }
        }
        private sealed class le
        {
            public int i;
            public le()
            {
            }

            internal bool egj(ModelImportTextureInspection t)
            {
                return string.Equals(t.Channel, SPTVFXDemoController.ModelImportChannels[i], StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class lf
        {
            public string current;
            public lf()
            {
            }

            internal bool egk(string p)
            {
                return string.Equals(p, current, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class np
        {
            public SPTVFXDemoController env;
            public ReplayActor actor;
            public Dictionary<Transform, Quaternion> result;
            public Dictionary<Transform, DemoActorPoseBone> rest;
            public np()
            {
            }

            internal bool enw(KeyValuePair<string, Transform> p)
            {
                return p.Value != null && env.AnimatorVisual.AnimatorRest.ContainsKey(p.Key);
            }
            internal DemoActorPoseBone enx(IGrouping<Transform, KeyValuePair<string, Transform>> g)
            {
                return env.AnimatorVisual.AnimatorRest[g.First().Key];
            }
            internal Quaternion eny(Transform t)
            {
                // Recursion stops at the proxy root or a missing parent, which counts as identity
                // rotation.
                if (t == null || t == actor.Proxy.transform)
                {
                    return Quaternion.identity;
                }

                if (result.TryGetValue(t, out Quaternion r))
                {
                    return r;
                }

                // World rotation is the parent's world rotation times the rest-pose local
                // rotation, or the live local rotation when no rest pose exists; results are
                // cached so each transform is computed once.
                r = eny(t.parent) * (rest.TryGetValue(t, out DemoActorPoseBone pose) ? (Quaternion)pose.Rotation : t.localRotation);
                result[t] = r;
                return r;
            }
        }
        private sealed class oa
        {
            public SPTVFXDemoController eoy;
            public string[] labels;
            public oa()
            {
            }

            internal void eoz()
            {
                eoy.EditRouteSetting("Toggle route sound", r => r.Audio.Enabled = !r.Audio.Enabled);
            }
            internal void epa()
            {
                eoy.EditRouteSetting("Toggle sound gear changes", r => r.Audio.GearChanges = !r.Audio.GearChanges);
            }
            internal void epb()
            {
                eoy.SetRouteSoundPage(false);
            }
            internal void epc()
            {
                eoy.SetRouteSoundPage(true);
            }
        }

        private sealed class ob
        {
            public DemoRouteEngineProfile profile;
            public SPTVFXDemoController.oa epd;
            public Action<DemoRouteMotion> epe;
            public ob()
            {
            }

            internal void epf()
            {
                epd.eoy.EditRouteSetting("Apply " + RouteAudioData.ProfileName(profile) + " gearing preset", epe ?? (epe = new Action<DemoRouteMotion>(epg)));
            }
            internal void epg(DemoRouteMotion r)
            {
                RouteAudioData.ApplyPreset(r.Audio, profile);
            }
        }

        private sealed class oc
        {
            public int gear;
            public SPTVFXDemoController.oa eph;
            public oc()
            {
            }

            internal void epi(string value)
            {
                // Ignores change events raised while the fields are being filled in by code, so
                // syncing does not record edits.
                if (eph.eoy._routeFieldsSyncing)
                {
                    return;
                }
                // Only finite numbers parsed in invariant culture are accepted; other input is
                // ignored.
                if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) && RouteMotionData.Finite(v))
                {
                    eph.eoy.EditRouteSetting("Change " + eph.labels[gear], r => RouteAudioData.SetGearRatio(r.Audio, gear, v));
                }
            }
        }

        private sealed class od
        {
            public float v;
            public SPTVFXDemoController.oc epj;
            public od()
            {
            }

            internal void epk(DemoRouteMotion r)
            {
                RouteAudioData.SetGearRatio(r.Audio, epj.gear, v);
            }
        }
        private sealed partial class SceneTreeBuilder
        {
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
            internal bool InCategory(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                // Deleted entries show only in the deleted view, and there every category matches;
                // "Objects" means world objects that are not lights.
                return e.Deleted == deleted && (deleted || category == "All" || (category == "Actors" ? e.ActorId != null : category == "Lights" ? e.IsLight : e.WorldKey != null && !e.IsLight));
            }
            internal bool MatchesQuery(string name)
            {
                // An empty query matches everything, and a null name is treated as empty.
                return query.Length == 0 || (name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            internal bool MatchesSearch(SPTVFXDemoController.WorkspaceSceneEntry e)
            {
                SPTVFXDemoController.EntrySearch a = new SPTVFXDemoController.EntrySearch();
                a.tree = this;
                a.e = e;
                // An entry also matches when a group or folder it belongs to matches the query.
                return MatchesQuery(a.e.Name) ||
                    org.Groups.Any(a.IsInMatchingGroup) ||
                    org.Folders.Any(a.IsInMatchingFolder);
            }
            internal int SavedOrder(string id)
            {
                // Ids missing from the order map get int.MaxValue so they sort after all known
                // ids.
                return order.TryGetValue(id, out int row) ? row : int.MaxValue;
            }
        }
    }
}
