/*
 * Holds the lookup tables, small state holders and helpers that the rest of this partial
 * MonoBehaviour uses for animation editing, replay playback, memory tracing and vehicle collision
 * queries. Key comparisons use a tolerance of a hundredth of a frame, and overlay lines are drawn
 * only when both ends project in front of the camera. AnimatorSequenceBlend saves local transforms
 * with Capture and then eases the current pose back toward that snapshot with Apply.
 * ReplayActorMemoryTrace logs memory readings at creation and the change in them at disposal.
 * DriveSceneQuery sweeps convex hull parts against scene colliders, keeps the nearest blocking
 * hit, and merges nearby hits into a fixed-size contact manifold.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using EFT;
using EFT.Visual;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Display labels for the four animator ease scope choices.
        /// </summary>
        private static readonly string[] AnimatorEaseScopes =
        {
            "Selected / new keys",
            "Selected channel",
            "Whole clip",
            "New keys only"
        };
        /// <summary>
        /// This array and AnimatorGroupNames both hold nine entries in the same order, so one index
        /// pairs a group tag with its label, e.g. index 3 gives "#leftleg" and "Left leg".
        /// </summary>
        private static readonly string[] AnimatorGroups =
        {
            "#torso", "#leftarm", "#rightarm", "#leftleg", "#rightleg", "#leftfingers", "#rightfingers", "#weapon", "#other"
        };
        private static readonly string[] AnimatorGroupNames =
        {
            "Torso", "Left arm", "Right arm", "Left leg", "Right leg", "Left fingers", "Right fingers", "Weapon", "Other bones"
        };
        /// <summary>
        /// The seven body parts, in a fixed order, that bot health is read from.
        /// </summary>
        private static readonly EBodyPart[] BotHealthParts =
        {
            EBodyPart.Head, EBodyPart.Chest, EBodyPart.Stomach, EBodyPart.LeftArm,
            EBodyPart.RightArm, EBodyPart.LeftLeg, EBodyPart.RightLeg
        };
        private static readonly object DemoLogSync = new object();
        /// <summary>
        /// -1 is below every Unity frame number, so at startup no frame counts as consumed.
        /// </summary>
        private static int _editorShortcutConsumedFrame = -1;
        /// <summary>
        /// -1 starts this revision counter below any real revision.
        /// </summary>
        private static int _driveHelpRevision = -1;
        /// <summary>
        /// Searches every Button under the animator window, including inactive ones. The first name
        /// match wins, and LINQ First throws InvalidOperationException when nothing matches.
        /// </summary>
        private Button FindAnimatorButton(string name)
        {
            return _animatorWindow.GetComponentsInChildren<Button>(true).First(b => b.name == name);
        }
        /// <summary>
        /// Returns the first header child with the exact name and throws through First when there
        /// is none.
        /// </summary>
        private static RectTransform FindHeaderChild(string name, ref AnimatorHeaderScope scope)
        {
            return scope.header.First(c => c.name == name);
        }
        /// <summary>
        /// The 0.01-frame tolerance keeps float noise from splitting a key off the playhead: at
        /// frame 12, a key at 12.005 counts as neither after nor before, but one at 12.02 counts as
        /// after.
        /// </summary>
        private bool IsKeyAfterFrame(ActorAnimationKey k)
        {
            return k.Frame > _animatorFrame + 0.01f;
        }
        private bool IsKeyBeforeFrame(ActorAnimationKey k)
        {
            return k.Frame < _animatorFrame - 0.01f;
        }
        /// <summary>
        /// When label is null, the prefab's own Name is shown.
        /// </summary>
        private void AddActorSpawnChoice(string group, DemoPrefab prefab, string label = null)
        {
            _actorSpawnChoices.Add(new ActorSpawnChoice { Group = group, Name = label ?? prefab.Name, Prefab = prefab });
        }
        /// <summary>
        /// local is always written, even for a point behind the camera. The return value is the
        /// only sign of whether that point can be used, and it is true only when the display depth
        /// is past the near clip plane.
        /// </summary>
        private static bool TryProjectOverlayPoint(Vector3 world, out Vector2 local, ref OverlayScope scope)
        {
            Vector3 screen = ScreenCoordinates.WorldToDisplay(scope.camera, world);
            local = scope.graphic.ScreenPoint(screen);
            return screen.z > scope.camera.nearClipPlane;
        }
        /// <summary>
        /// No clipping is done. If either endpoint fails projection, the whole line is skipped.
        /// Because &amp;&amp; short-circuits, the second point is not projected once the first has
        /// failed.
        /// </summary>
        private static void DrawOverlayLine(Vector3 from, Vector3 to, Color color, [Optional, DefaultParameterValue(1.6f)] float width, ref OverlayScope scope)
        {
            if (TryProjectOverlayPoint(from, out Vector2 start, ref scope) && TryProjectOverlayPoint(to, out Vector2 end, ref scope))
            {
                scope.graphic.Line(start, end, color, width);
            }
        }
        #region Animator equipment
        /// <summary>
        /// Plain holder with no behaviour. Its collections are created with each instance and are
        /// never null.
        /// </summary>
        private sealed class AnimatorEquipmentVisual
        {
            internal GameObject Root;
            internal Transform Right;
            internal Transform Left;
            internal bool FittedSupport;
            internal Vector3 Support;
            internal readonly List<IDisposable> Retains = new List<IDisposable>();
            internal readonly Dictionary<string, Transform> Parts = new Dictionary<string, Transform>();
            internal readonly Dictionary<string, ActorAnimationKey> Rest = new Dictionary<string, ActorAnimationKey>();
            internal readonly Dictionary<string, Quaternion> Fingers = new Dictionary<string, Quaternion>();
        }
        #endregion
        /// <summary>
        /// Null tracks and tracks without Times are skipped. Each time is scaled by the clip's Fps
        /// and rounded, so at 30 fps the times 0.5 and 0.51 both map to frame 15 and leave one
        /// entry. Frames past the clip's last frame are dropped. The result is distinct and sorted
        /// ascending.
        /// </summary>
        private int[] CollectTrackFrames(params SPTVFXImportedModelData.Track[] tracks)
        {
            return tracks.Where(t => t != null && t.Times != null)
                  .SelectMany(t => t.Times).Select(time => Mathf.RoundToInt(time * _animatorClip.Fps))
                  .Where(frame => frame <= _animatorClip.Frames)
                  .Distinct().OrderBy(frame => frame).ToArray();
        }
        /// <summary>
        /// The root keeps the slot passed in as target, while each child uses its own Slot. A null
        /// Children stays null and does not become an empty array, so the recursion stops there.
        /// </summary>
        internal static OccupantCosmetic ToOccupantCosmetic(PassengerItemPart part, string target)
        {
            OccupantCosmetic cosmetic = new OccupantCosmetic { Slot = target, Template = part.Template };
            cosmetic.Children = part.Children?.Select(p => ToOccupantCosmetic(p, p.Slot)).ToArray();
            return cosmetic;
        }

        /// <summary>
        /// Per-button state for a scene block on the animator timeline. The float fields hold
        /// positions and sizes used while the block is dragged or resized.
        /// </summary>
        private sealed class AnimatorSceneBlock
        {
            internal Button Button;
            internal ActorAnimationPlacement Placement;
            internal DemoPoseActor Actor;
            internal float Start;
            internal float Mouse;
            internal float Length;
            internal float View;
            internal bool Dragged;
            internal bool Resize;
        }
        /// <summary>
        /// Apply moves each saved transform from its snapshot toward its current value. Weight 0
        /// restores the snapshot, weight 1 leaves the current pose, and 0.25 keeps three quarters
        /// of the snapshot. Capture must therefore run before the new pose is written and Apply
        /// after it.
        /// </summary>
        private sealed class AnimatorSequenceBlend
        {
            private readonly List<State> _states = new List<State>();
            /// <summary>
            /// Clears the earlier snapshot, then records the proxy root, every non-null mapped
            /// bone, and the weapon hierarchy. GetComponentsInChildren includes the weapon's own
            /// transform.
            /// </summary>
            internal void Capture(PoseActorVisual visual)
            {
                _states.Clear();
                Capture(visual.Actor.Proxy.transform);
                foreach (Transform bone in visual.Actor.BoneMap.Values)
                {
                    if (bone != null)
                    {
                        Capture(bone);
                    }
                }
                if (visual.Actor.Weapon != null)
                {
                    foreach (Transform weapon in visual.Actor.Weapon.GetComponentsInChildren<Transform>(true))
                    {
                        Capture(weapon);
                    }
                }
            }
            /// <summary>
            /// Transforms already recorded are skipped, so a bone reached both through BoneMap and
            /// through the weapon is stored once. The check is a linear scan of the list.
            /// </summary>
            private void Capture(Transform target)
            {
                if (_states.Any(s => s.Target == target))
                {
                    return;
                }
                _states.Add(new State { Target = target, Position = target.localPosition, Rotation = target.localRotation, Scale = target.localScale });
            }
            /// <summary>
            /// Unity's null check also catches destroyed transforms. Inactive objects are left
            /// untouched.
            /// </summary>
            internal void Apply(float weight)
            {
                foreach (State state in _states)
                {
                    Transform target = state.Target;
                    if (target == null || !target.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    target.localPosition = Vector3.Lerp(state.Position, target.localPosition, weight);
                    target.localRotation = Quaternion.Slerp(state.Rotation, target.localRotation, weight);
                    target.localScale = Vector3.Lerp(state.Scale, target.localScale, weight);
                }
            }
            /// <summary>
            /// Local-space snapshot of one transform.
            /// </summary>
            private struct State
            {
                internal Transform Target;
                internal Vector3 Position, Scale;
                internal Quaternion Rotation;
            }
        }
        /// <summary>
        /// Records the starting readings at construction and logs the differences at disposal, so
        /// it is meant to wrap one actor load in a using block.
        /// </summary>
        private sealed class ReplayActorMemoryTrace : IDisposable
        {
            private readonly string _id;
            private readonly VisibilityMemorySample _before;
            private readonly Stopwatch _timer = Stopwatch.StartNew();
            private readonly long _private, _unity;
            private readonly VisibilityMemoryProbe _probe = new VisibilityMemoryProbe();

            /// <summary>
            /// The three baselines are read here in order: GPU sample, process private bytes, then
            /// Unity allocated memory.
            /// </summary>
            internal ReplayActorMemoryTrace(string id)
            {
                _id = id;
                _before = Read();
                _private = PrivateBytes();
                _unity = Profiler.GetTotalAllocatedMemoryLong();
                DemoLog("actor load memory begin | actor=" + _id + " | " + VisibilityBudget.Headroom(_before));
            }
            private VisibilityMemorySample Read()
            {
                return _probe.Read(SystemInfo.graphicsDeviceVendorID, SystemInfo.graphicsDeviceID);
            }
            /// <summary>
            /// Returns -1 when the process reading fails. Dispose treats any negative value as
            /// unavailable.
            /// </summary>
            private static long PrivateBytes()
            {
                return TryReadReplayProcessMemory(out _, out long privateUsage) ? privateUsage : -1L;
            }

            public void Dispose()
            {
                try
                {
                    VisibilityMemorySample after = Read();
                    long privateAfter = PrivateBytes();
                    // Integer division truncates toward zero, so growth of 1.5 MiB logs as 1 MiB
                    // and a 0.5 MiB drop logs as 0.
                    string privateDelta = _private >= 0L && privateAfter >= 0L ? ((privateAfter - _private) / 1048576L) + " MiB" : "unavailable";
                    // A GPU delta is reported only when both samples have GpuKnown set.
                    string gpuDelta = _before.GpuKnown && after.GpuKnown ? ((long)(after.GpuUsage - _before.GpuUsage) / 1048576L) + " MiB" : "unavailable";
                    DemoLog("actor load memory end | actor=" + _id + " | elapsedMs=" + _timer.ElapsedMilliseconds
                          + " | processPrivateDelta=" + privateDelta + " | unityAllocatedDelta="
                          + ((Profiler.GetTotalAllocatedMemoryLong() - _unity) / 1048576L) + " MiB | gpuUsageDelta=" + gpuDelta + " | " + VisibilityBudget.Headroom(after));
                }
                finally
                {
                    // The probe is released even if reading or logging throws.
                    _probe.Dispose();
                }
            }
        }

        /// <summary>
        /// Links a slider and a text input to a getter that supplies the displayed value.
        /// </summary>
        private sealed class PoseScalar
        {
            public UnityEngine.UI.Slider Slider;
            public TMPro.TMP_InputField Input;
            public Func<float> Read;
            public bool Position;
        }

        private sealed class PoseHelper
        {
            public string Path; internal string Group; public Transform Bone, Parent;
        }

        /// <summary>
        /// Saved root and weapon transform values, active flags and per-bone entries, kept so a
        /// pose can be put back later.
        /// </summary>
        private sealed class ActorPoseRestore
        {
            public Transform Root, Weapon;
            public Vector3 RootPosition, WeaponPosition, RootScale, WeaponScale;
            public Quaternion RootRotation, WeaponRotation;
            public bool RootActive, WeaponActive, Applied;
            public readonly List<BoneRestore> Bones = new List<BoneRestore>();
        }

        private sealed class ActorSpawnChoice { internal string Group; internal string Name; internal DemoPrefab Prefab; }

        private sealed class BonePickDot
        {
            public RectTransform Rect;
            public Image Image;
            public BoneCamTarget Target;
            public Vector2 ScreenPoint;
            public bool Visible;
        }

        /// <summary>
        /// Reflection handle to the private "_target" field, resolved once when the class is
        /// initialized.
        /// </summary>
        private static readonly FieldInfo AudioListenerFollowTarget =
            AccessTools.Field(typeof(AudioListenerConsistencyManager), "_target");

        /// <summary>
        /// One row of the workspace scene list. Depth gives its indent and Select runs when the row
        /// is chosen.
        /// </summary>
        private sealed class WorkspaceSceneEntry
        {
            public string Id, Name, ContainerId, WorldKey, ActorId;
            public EditorIcon Icon;
            public Action Select;
            public bool Folder, IsLight, Hidden, Deleted, Collapsed, Linked;
            public int Depth;
        }

        /// <summary>
        /// UI parts for one timeline track row. Keys is created with each row and starts empty.
        /// </summary>
        private sealed class WorkspaceTimelineRow
        {
            public DemoTimelineTrack Track;
            public RectTransform Label, Lane;
            public TMPro.TextMeshProUGUI Name, Count, Enabled;
            public UnityEngine.UI.Image LabelImage, LaneImage;
            public EditorEventTicks Events;
            public readonly System.Collections.Generic.List<DemoKeyHandle> Keys = new System.Collections.Generic.List<DemoKeyHandle>();
        }
        /// <summary>
        /// Playback state for one recorded actor. All string-keyed weapon maps compare ordinally,
        /// so keys are case-sensitive.
        /// </summary>
        private sealed class ReplayActor
        {
            public string RecordedId;
            public GameObject Proxy;
            public PlayerBody Body;
            public GameObject Weapon;
            public readonly Dictionary<string, GameObject> Weapons = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            public readonly Dictionary<string, Dictionary<string, Transform>> WeaponTransformMaps = new Dictionary<string, Dictionary<string, Transform>>(StringComparer.Ordinal);
            public readonly Dictionary<string, Transform> WeaponVisualAnchors = new Dictionary<string, Transform>(StringComparer.Ordinal);
            public readonly HashSet<string> WeaponTransformMapsLogged = new HashSet<string>(StringComparer.Ordinal);
            public readonly Dictionary<string, FirearmsEffects[]> MuzzleEffects = new Dictionary<string, FirearmsEffects[]>(StringComparer.Ordinal);
            /// <summary>
            /// Starts empty rather than null, so string comparisons against it need no null check.
            /// </summary>
            public string ActiveWeaponKey = string.Empty;
            /// <summary>
            /// NaN is unequal to every value, itself included, so any equality test fails until a
            /// real playhead is stored.
            /// </summary>
            public float LastInferredAnimationPlayhead = float.NaN;
            public Animator Animator;
            public HashSet<int> AnimatorParameterHashes;
            public Dictionary<int, AnimatorControllerParameterType> AnimatorParameterTypes;
            public bool InferredAnimationLogged;
            public string NativeFailureReason;
            public bool VisualGhost;
            /// <summary>
            /// Returns the same value as VisualGhost.
            /// </summary>
            public bool IsNative => VisualGhost;
            public Dictionary<string, Transform> BoneMap;
            public Dictionary<string, Transform> HandsBoneMap;
            public Dictionary<string, Transform> WeaponGripBoneMap;
            public bool BoneMapLogged;
            public bool HandsBoneMapLogged;
            public bool WeaponGripBoneMapLogged;
            public bool DeathFallbackLogged;
            /// <summary>
            /// These nullable flags have three states: null until checked, then true or false.
            /// </summary>
            public bool? RecordedSkeletonUsable;
            public bool? RecordedDeathPoseUsable;
            public readonly Dictionary<string, Renderer[]> WeaponRenderers = new Dictionary<string, Renderer[]>(StringComparer.Ordinal);
            public Transform ThirdPersonWeaponMount;
            public bool ThirdPersonWeaponMountResolved;
            public bool ThirdPersonWeaponMountLogged;
            internal HelmetDress[] FaceShields;
            internal bool? FaceShieldRaised;
            public Renderer[] BodyRenderers;
        }
        private sealed class ReplayGrenade
        {
            public DemoGrenadeTrack Track;
            public GameObject Visual;
            public Transform VisualAnchor;
            public Dictionary<string, Transform> PartMap;
            public bool MappingLogged;
        }
        /// <summary>
        /// DisableAt holds the time after which the tracer should be hidden.
        /// </summary>
        private sealed class ReplayTracer
        {
            public GameObject Object;
            public LineRenderer Line;
            public float DisableAt;
        }
        /// <summary>
        /// One undo step: the tracks serialized to JSON plus the selection at that moment.
        /// EditedTrack starts at -1, meaning no track.
        /// </summary>
        private sealed class TimelineHistoryState
        {
            public string TracksJson, ActionDescription, EditedTrackName, SelectedTrackName, SelectedTargetKey;
            public long Sequence;
            public List<Vector2Int> SelectedKeys;
            public int SelectedTrack, EditedTrack = -1, ObjectTimelinePage;
            public DemoTrackKind SelectedTrackKind;
            public bool HadSelectedKey, SelectedTargetIsLight, ObjectTimelineView;
            public float SelectedKeyTime;
        }
        private sealed class BoneCamTarget
        {
            public string Key, Category, DisplayName;
            public Transform Transform;
        }
        /// <summary>
        /// Bones are kept as ordered name and transform pairs. Unlike a dictionary, these lists
        /// preserve insertion order and accept repeated names.
        /// </summary>
        private sealed class AnimationCaptureRig
        {
            public Animator Animator;
            public IAnimator AnimatorCommon;
            public Animator[] Animators;
            public AnimatorParameterInfo[] Parameters;
            public Renderer[] Renderers;
            public Transform Root, VisualAnchor;
            public readonly List<KeyValuePair<string, Transform>> Bones = new List<KeyValuePair<string, Transform>>();
            public readonly List<KeyValuePair<string, Transform>> UpperBodyBones = new List<KeyValuePair<string, Transform>>();
            public readonly List<KeyValuePair<string, Transform>> FirstPersonHandBones = new List<KeyValuePair<string, Transform>>();
            public readonly List<KeyValuePair<string, Transform>> WeaponGripBones = new List<KeyValuePair<string, Transform>>();
        }
        private sealed class ReactiveWorldProp { public string Id; public GameObject Object; public Renderer[] Renderers; }
        /// <summary>
        /// Both timestamps are taken in UTC when the object is built and use the round-trip "O"
        /// format, so a new manifest starts with equal created and modified values.
        /// </summary>
        [Serializable]
        private sealed class PromotedProjectManifest
        {
            public int FormatVersion = 1;
            public string Name, SourceDemoPath, SourceDemoFile;
            public string WorkingDemoFile = "project.raid";
            public string CreatedUtc = DateTime.UtcNow.ToString("O");
            public string ModifiedUtc = DateTime.UtcNow.ToString("O");
        }
        /// <summary>
        /// Summary of one demo file for listing. InvalidReason and MetadataPending describe entries
        /// that cannot be replayed yet.
        /// </summary>
        private sealed class DemoFileMetadata
        {
            public string Path, DisplayName, ProjectName, Map;
            public float Duration;
            public int FrameCount, ActorCount, ProfileCount, NativeReadyCount, EventCount;
            public long FileSize;
            public bool Replayable, IsPromotedProject, MetadataPending;
            public string InvalidReason;
            public long SourceWriteUtcTicks;

            public string WorkspaceDirectory;
            public string ManifestPath;
            public string SourceDemoPath;
            public string ModifiedUtc;
        }

        private sealed class DemoSaveResult
        {
            public bool Success;
            public string Path;
            public string Message;
            public string Error;
            public string ErrorDetails;
            public string MemoryStats;
        }

        private sealed class DemoLoadResult
        {
            public SPTVFXDemoProject Project;
            public string Error;
        }

        /// <summary>
        /// Value key for spotting duplicate recording events. Two keys are equal only when all four
        /// integers match and Name matches ordinally; two null names also count as equal.
        /// </summary>
        private struct RecordingEventKey : IEquatable<RecordingEventKey>
        {
            public int Category, X, Y, Z;
            public string Name;
            public bool Equals(RecordingEventKey other)
            {
                return Category == other.Category && X == other.X && Y == other.Y && Z == other.Z &&
                       string.Equals(Name, other.Name, StringComparison.Ordinal);
            }
            public override bool Equals(object value)
            {
                return value is RecordingEventKey && Equals((RecordingEventKey)value);
            }
            /// <summary>
            /// Equal keys always produce equal hashes, which Dictionary and HashSet need.
            /// Multiplication overflow wraps in the default unchecked context, and a null Name adds
            /// 0.
            /// </summary>
            public override int GetHashCode()
            {
                return (((((Category * 397) ^ X) * 397 ^ Y) * 397 ^ Z) * 397) ^
                       (Name == null ? 0 : StringComparer.Ordinal.GetHashCode(Name));
            }
        }

        /// <summary>
        /// Four driver field names, in fixed order.
        /// </summary>
        private static readonly string[] DriverFieldNames = { "Persona", "Face", "Top", "Bottom" };
        private static readonly string[] ModelImportChannels =
        {
            "Albedo", "Normal", "Height", "Metallic", "Roughness", "Opacity", "Emission"
        };

        /// <summary>
        /// This array and HumanoidLabels both hold fifteen entries in the same order, e.g. index 4
        /// pairs "lforearm" with "Left elbow".
        /// </summary>
        private static readonly string[] HumanoidRoles =
        {
            "hips", "spine", "head", "lupperarm", "lforearm", "lpalm", "rupperarm",
            "rforearm", "rpalm", "lthigh", "lcalf", "lfoot", "rthigh", "rcalf", "rfoot"
        };

        private static readonly string[] HumanoidLabels =
        {
            "Pelvis", "Spine", "Head", "Left upper arm", "Left elbow", "Left hand",
            "Right upper arm", "Right elbow", "Right hand", "Left hip", "Left knee", "Left foot",
            "Right hip", "Right knee", "Right foot"
        };

        /// <summary>
        /// Reddish, greenish and bluish tints, in that order.
        /// </summary>
        private static readonly Color[] PoseAxisColors = { new Color(1f,.36f,.32f), new Color(.4f,.9f,.55f), new Color(.35f,.65f,1f) };

        #region Replay lookup caches
        /// <summary>
        /// These caches are static, so every controller instance shares them. Hands, grip and
        /// weapon caches share one populate method, while body and animator caches each use their
        /// own.
        /// </summary>
        private static readonly DemoReplayLookupCache<string, DemoBonePose> ReplayBodyLookups =
            new DemoReplayLookupCache<string, DemoBonePose>(256, StringComparer.Ordinal, PopulateReplayBodyLookup);
        private static readonly DemoReplayLookupCache<string, DemoBonePose> ReplayHandsLookups =
            new DemoReplayLookupCache<string, DemoBonePose>(256, StringComparer.Ordinal, PopulateReplayRawBoneLookup);
        private static readonly DemoReplayLookupCache<string, DemoBonePose> ReplayGripLookups =
            new DemoReplayLookupCache<string, DemoBonePose>(256, StringComparer.Ordinal, PopulateReplayRawBoneLookup);
        private static readonly DemoReplayLookupCache<string, DemoBonePose> ReplayWeaponLookups =
            new DemoReplayLookupCache<string, DemoBonePose>(256, StringComparer.Ordinal, PopulateReplayRawBoneLookup);
        private static readonly DemoReplayLookupCache<int, DemoAnimatorParameterState> ReplayAnimatorLookups =
            new DemoReplayLookupCache<int, DemoAnimatorParameterState>(256, EqualityComparer<int>.Default, PopulateReplayAnimatorLookup);
        #endregion

        /// <summary>
        /// One instance shared by every caller that receives it.
        /// </summary>
        private static readonly SceneOrganization EmptySceneStructure = new SceneOrganization();
        private static readonly string[] GarageCategoryNames =
        {
            "PAINT + FINISH",
            "WHEELS",
            "LIGHTS",
            "INTERIOR"
        };
        /// <summary>
        /// A static map shared by all controller instances. Names are matched ordinally.
        /// </summary>
        private static readonly Dictionary<string, string> ActorDisplayNames =
            new Dictionary<string, string>(StringComparer.Ordinal);

        #region Loading screen background
        private sealed class DemoLoadingBackground
        {
            public string MapKey;
            public Sprite Sprite;
        }
        #endregion

        #region Playback audio and replay collision
        /// <summary>
        /// LastEvent starts as NaN, so it matches no event time until one is stored. Each voice
        /// gets its own Blend.
        /// </summary>
        private sealed class DriveAudioVoice
        {
            internal RouteAudioVoice Engine;
            internal AudioSource Ignition;
            internal AudioSource Skid;
            internal bool EventOn;
            internal DemoDriveTake Take;
            internal double LastEvent = double.NaN;
            internal readonly DriveAudioBlend Blend = new DriveAudioBlend();
        }

        private sealed partial class DriveSceneQuery :
            IDriveCollisionQuery, IDriveContactQuery, IDriveRoadQuery, IDriveWheelQuery,
            IDriveRotationQuery, IDrivePointCastQuery, IDriveTerrainSurface
        {
            /// <summary>
            /// _s holds the drive session state shared with the owner, including the reused box
            /// collider and the lazily created convex query.
            /// </summary>
            private readonly SPTVFXDemoController _owner;
            private readonly DriveSession _s;
            private float _nextContactLog;
            /// <summary>
            /// Counters raised once per query of each kind.
            /// </summary>
            internal int RoadQueries, SweepQueries, OverlapQueries, RotationQueries, TerrainQueries;
            /// <summary>
            /// _contactCount says how many leading slots of _contacts hold valid contacts.
            /// </summary>
            private int _nextTerrain, _contactCount;
            private TerrainCollider _surfaceTerrain;
            private Bounds _surfaceBounds;
            private bool _collectNear;
            /// <summary>
            /// A convex part uses the session's lazily created convex query with zero offset, and
            /// any positive margin only acts as a flag. A box part resizes the one shared box
            /// collider, so Half (1,0.5,2) with margin 0.1 gives size (2.2,1.2,4.2). The returned
            /// collider is valid only until the next call.
            /// </summary>
            internal Collider PartShape(DriveHullPart part, float margin, out Vector3 offset)
            {
                if (part.Convex != null)
                {
                    if (_s.ConvexQuery == null)
                    {
                        _s.ConvexQuery = new DriveConvexQuery();
                    }
                    offset = Vector3.zero;
                    return _s.ConvexQuery.Shape(part.Convex, margin > 0f);
                }
                offset = part.Center;
                _s.Shape.size = (part.Half + Vector3.one * margin) * 2f;
                return _s.Shape;
            }
            private bool CullQueries { get { return true; } }
            /// <summary>
            /// The best distance starts at the motion length plus 0.015, so only hits within that
            /// reach count. Each accepted hit lowers it, which leaves the nearest blocking hit when
            /// the loop ends.
            /// </summary>
            private bool ConvexSweep(DriveHullPart part, Vector3 origin, Vector3 motion, Quaternion rotation, out DriveSweepHit hit)
            {
                float distance = motion.magnitude;
                hit = new DriveSweepHit { Distance = distance + 0.015f };
                bool found = false;
                if (_s.ConvexQuery == null)
                {
                    _s.ConvexQuery = new DriveConvexQuery();
                }
                SweepQueries++;
                RaycastHit[] hits = _s.ConvexQuery.Sweep(part.Convex, origin, rotation, motion / distance, distance + 0.015f);
                // A result count of 128 or more throws InvalidOperationException.
                if (hits.Length >= 128) throw new InvalidOperationException("Vehicle convex sweep query is full.");
                foreach (RaycastHit raw in hits)
                {
                    Collider collider = raw.collider;
                    // Hits on colliders the owner does not treat as obstacles are skipped, as are
                    // hits no nearer than the current best.
                    if (!_owner.DriveObstacle(_s, collider) || raw.distance >= hit.Distance) continue;
                    TrackTerrain(collider);
                    Vector3 normal = raw.normal, point = raw.point;
                    // A distance under 0.001 means the part starts out overlapping. The normal and
                    // depth are then recomputed by a penetration test on the unmargined shape, and
                    // the overlap is skipped if none is found.
                    if (raw.distance < 0.001f)
                    {
                        if (!DriveConvexQuery.Penetration(PartShape(part, 0f, out Vector3 local), origin + rotation * local,
                            rotation, collider, collider.transform.position, collider.transform.rotation,
                            out normal, out float depth)) continue;
                        point = collider.ClosestPoint(DriveBodyCollision.SupportPoint(part, origin, rotation, normal) + normal * depth);
                    }
                    // A normal that does not oppose the motion (dot product at least about zero)
                    // does not block sliding or separating. PushLooseDriveProp is reached only for
                    // opposing normals, and a collider it pushes does not block either.
                    if (Vector3.Dot(motion, normal) >= -0.000001f || _owner.PushLooseDriveProp(_s, collider, point, normal)) continue;
                    hit = new DriveSweepHit { Distance = raw.distance, Normal = normal, Point = point };
                    found = true;
                    Remember(collider);
                }
                return found;
            }
            /// <summary>
            /// In near-collection mode, hits up to 0.015 short of touching are kept; otherwise
            /// depth must exceed 0.001. A hit that matches a stored one in suspension limit, in
            /// normal direction within about 5.7 degrees (dot above 0.995) and in point within 0.4
            /// units (squared 0.16) is merged, and only the deeper of the two is kept.
            /// </summary>
            private void AddContact(DriveSweepHit hit)
            {
                if (hit.Depth <= (_collectNear ? -0.015f : 0.001f)) return;
                for (int i = 0; i < _contactCount; i++)
                {
                    if (_contacts[i].SuspensionLimit == hit.SuspensionLimit &&
                        Vector3.Dot(_contacts[i].Normal, hit.Normal) > 0.995f &&
                        (_contacts[i].Point - hit.Point).sqrMagnitude < 0.16f)
                    {
                        if (hit.Depth > _contacts[i].Depth) _contacts[i] = hit;
                        return;
                    }
                }
                // Throws InvalidOperationException when every slot in _contacts is already in use.
                if (_contactCount == _contacts.Length) throw new InvalidOperationException("Vehicle contact manifold is full.");
                _contacts[_contactCount++] = hit;
            }
            /// <summary>
            /// Turns on near-collection while Penetration fills _contacts, then copies the filled
            /// prefix into the caller's array. That array must hold at least _contactCount entries.
            /// The finally block turns the flag off even if the query throws.
            /// </summary>
            public int Contacts(Vector3 origin, Quaternion rotation, DriveSweepHit[] contacts)
            {
                _collectNear = true;
                try
                {
                    Penetration(origin, rotation, out DriveSweepHit _);
                    Array.Copy(_contacts, contacts, _contactCount);
                    return _contactCount;
                }
                finally { _collectNear = false; }
            }
        }
        #endregion
    }
}
