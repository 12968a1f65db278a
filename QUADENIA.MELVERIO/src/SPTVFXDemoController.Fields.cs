/*
 * Holds the per-instance state of one MonoBehaviour partial class: caches, scratch buffers, UI
 * element slots, selection and history lists, and the settings for the animator, pose, recording,
 * replay, drive, garage, route and workspace areas. Every field is given its value inline, and
 * field initializers run when Unity creates the component, so each collection and array exists
 * before any Unity message such as Awake. Readonly fields keep one instance for the component's
 * life, and only their contents change; the few non-readonly collections and arrays can be
 * replaced wholesale. Several numbers start at values no real entry takes, such as -1, NaN,
 * int.MinValue or a negative time, so the first comparison against a real value cannot match.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using BepInEx;
using EFT;
using EFT.Ballistics;
using EFT.Interactive;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Comfort.Common;
using HarmonyLib;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Readonly, so this key instance is never replaced and any change lands in its contents;
        /// _animatorWeaponDraft below is not readonly and can be swapped for a new key.
        /// </summary>
        private readonly ActorAnimationKey _animatorPartSample =
            new ActorAnimationKey();
        /// <summary>
        /// Each timeline row owns its own list of blocks; no comparer is passed, so row lookup
        /// follows WorkspaceTimelineRow's own Equals and GetHashCode.
        /// </summary>
        private readonly Dictionary<
            WorkspaceTimelineRow,
            List<AnimatorSceneBlock>
        > _animatorSceneBlocks =
            new Dictionary<WorkspaceTimelineRow, List<AnimatorSceneBlock>>();
        private bool _animatorAutoKey = true;
        private string _animatorSelected = "@root";
        private readonly List<GameObject> _animatorCovered =
            new List<GameObject>();
        private readonly Dictionary<string, ActorAnimationKey> _animatorOverrides =
            new Dictionary<string, ActorAnimationKey>();
        /// <summary>
        /// Undo and redo are two separate string lists that both start empty; nothing in this file
        /// caps their length.
        /// </summary>
        private readonly List<string> _animatorUndo =
            new List<string>();
        private readonly List<string> _animatorRedo =
            new List<string>();
        private ActorAnimationKey _animatorWeaponDraft =
            new ActorAnimationKey();
        private readonly List<RawImage> _animatorClipImages =
            new List<RawImage>();
        private readonly List<Texture2D> _animatorClipTextures =
            new List<Texture2D>();
        private readonly List<TextMeshProUGUI> _animatorClipPlaceholders =
            new List<TextMeshProUGUI>();
        private readonly List<Button> _animatorContactRows =
            new List<Button>();
        /// <summary>
        /// new TMP_InputField[4] creates four null slots, and each stays null until a field is
        /// assigned to it; the same holds for every fixed-size array of UI elements in this file.
        /// </summary>
        private readonly TMP_InputField[] _animatorContactFields =
            new TMP_InputField[4];
        /// <summary>
        /// -1 lies outside every valid index of _animatorCurveHandles, whose indexes start at 0, so
        /// it cannot name a real handle.
        /// </summary>
        private int _animatorCurveHandle = -1;
        /// <summary>
        /// Starts at 1 instead of 0, so a value divided by it before it is set stays finite; for
        /// example 0.4 / 1 gives 0.4.
        /// </summary>
        private float _animatorCurveMax = 1f;
        private readonly List<TextMeshProUGUI> _animatorCurveTicks =
            new List<TextMeshProUGUI>();
        private readonly List<Vector2> _animatorCurveHandles = new List<Vector2>();
        private readonly List<Button> _animatorCurveModes = new List<Button>();
        private readonly Button[] _animatorCurveAxes = new Button[3];
        /// <summary>
        /// Starts true, like _animatorTimelineDirty, so both flags begin in the dirty state.
        /// </summary>
        private bool _animatorMotionDirty = true;
        private int _animatorGhostSpacing = 5;
        /// <summary>
        /// Starts at -1, a value no non-negative frame number equals.
        /// </summary>
        private int _animatorGhostFrame = -1;
        /// <summary>
        /// Holds 90 as an int, while _animatorViewFrames holds 90 as a float.
        /// </summary>
        private int _animatorRangeOut = 90;
        /// <summary>
        /// Each entry is a whole Vector3 array, so one list item carries a full polyline, not a
        /// single point.
        /// </summary>
        private readonly List<Vector3[]> _animatorGhostLines = new List<Vector3[]>();
        private readonly List<Vector3> _animatorTrailPoints = new List<Vector3>();
        private readonly List<Color> _animatorGhostColors = new List<Color>();
        private readonly List<Button> _animatorNativeRows =
            new List<Button>();
        private readonly List<PoseClip> _animatorNativeMatches =
            new List<PoseClip>();
        /// <summary>
        /// Six tab slots; the ease buttons hold three and the pose scopes four, and each slot
        /// starts null.
        /// </summary>
        private readonly Button[] _animatorTabs = new Button[6];
        private readonly Button[] _animatorEaseButtons = new Button[3];
        private float _animatorPreviewSpeed = 1f;
        private readonly Button[] _animatorPoseScopes = new Button[4];
        private readonly List<Button> _animatorPoseRows =
            new List<Button>();
        private readonly List<Button> _animatorPoseDeletes =
            new List<Button>();
        private readonly List<RawImage> _animatorPoseImages =
            new List<RawImage>();
        private readonly List<ActorPosePreset> _animatorPoseAssets =
            new List<ActorPosePreset>();
        private readonly List<ActorPosePreset> _animatorPoseMatches =
            new List<ActorPosePreset>();
        private readonly List<Texture2D> _animatorPoseTextures =
            new List<Texture2D>();
        private float _animatorPoseStrength = 1f;
        private float _animatorYaw = 155f;
        private float _animatorPitch = 12f;
        private float _animatorDistance = 3.4f;
        private readonly List<Renderer> _animatorRenderers =
            new List<Renderer>();
        private readonly List<int> _animatorRendererLayers = new List<int>();
        private readonly List<Transform> _animatorLayerObjects =
            new List<Transform>();
        /// <summary>
        /// Array.Empty&lt;Light&gt;() returns a shared zero-length array instead of allocating; the
        /// field is not readonly, so a filled array can be assigned in its place.
        /// </summary>
        private Light[] _animatorWorldLights = Array.Empty<Light>();
        private readonly List<Light> _animatorMutedLights =
            new List<Light>();
        /// <summary>
        /// The slider and input arrays both have nine slots, so any index from 0 to 8 is valid in
        /// both.
        /// </summary>
        private readonly Slider[] _animatorPropSliders = new Slider[9];
        private readonly TMP_InputField[] _animatorPropInputs = new TMP_InputField[9];
        /// <summary>
        /// Three separate readonly keys, each built once here and kept for the component's life.
        /// </summary>
        private readonly ActorAnimationKey _animatorMountA = new ActorAnimationKey();
        private readonly ActorAnimationKey _animatorMountB = new ActorAnimationKey();
        private readonly ActorAnimationKey _animatorMountSample = new ActorAnimationKey();
        private readonly List<TextMeshProUGUI> _animatorTimeNames =
            new List<TextMeshProUGUI>();
        private readonly List<TextMeshProUGUI> _animatorRulerLabels =
            new List<TextMeshProUGUI>();
        private readonly List<ActorAnimationChannel> _animatorTimelineChannels =
            new List<ActorAnimationChannel>();
        /// <summary>
        /// A HashSet keeps each key at most once, so adding the same key instance twice leaves one
        /// entry.
        /// </summary>
        private readonly HashSet<ActorAnimationKey> _animatorSelectedKeys =
            new HashSet<ActorAnimationKey>();
        /// <summary>
        /// Maps a key to an int, so each key holds one frame value at a time and a second
        /// assignment overwrites the first.
        /// </summary>
        private readonly Dictionary<ActorAnimationKey, int> _animatorDragFrames =
            new Dictionary<ActorAnimationKey, int>();
        private bool _animatorTimelineDirty = true;
        private int _animatorEase = 1;
        private float _animatorViewFrames = 90f;
        private readonly List<AnimatorVisibleKey> _animatorVisibleKeys =
            new List<AnimatorVisibleKey>();
        private readonly List<Button> _animatorBoneRows =
            new List<Button>();
        private readonly List<Button> _animatorItemRows =
            new List<Button>();
        private readonly List<Button> _animatorLibraryRows =
            new List<Button>();
        private readonly List<Button> _animatorLibraryDeleteRows =
            new List<Button>();
        private readonly List<Button> _animatorFoldRows =
            new List<Button>();
        private readonly List<string> _animatorHierarchyIds =
            new List<string>();
        private readonly List<string> _animatorLibraryPaths =
            new List<string>();
        private readonly List<PassengerHeldItem> _animatorItemChoices =
            new List<PassengerHeldItem>();
        /// <summary>
        /// Nine input slots matched by nine label slots, so indexes 0 to 8 are valid in both
        /// arrays.
        /// </summary>
        private readonly TMP_InputField[] _animatorTransformInputs =
            new TMP_InputField[9];
        private readonly TextMeshProUGUI[] _animatorTransformLabels =
            new TextMeshProUGUI[9];
        private float _animatorRigOpacity = 0.65f;
        private int _actorAttachmentPickFrame = -1;
        /// <summary>
        /// StringComparer.Ordinal compares strings char by char with case, so "Head" and "head" are
        /// different keys.
        /// </summary>
        private readonly Dictionary<string, ActorAttachmentRestore> _actorAttachmentRestores =
            new Dictionary<string, ActorAttachmentRestore>(StringComparer.Ordinal);
        private bool _poseBonesTab = true;
        private readonly List<PoseScalar> _poseScalars =
            new List<PoseScalar>();
        private readonly List<Button> _poseBoneRows =
            new List<Button>();
        private readonly List<string> _poseBonePaths =
            new List<string>();
        private readonly List<PoseHelper> _poseHelpers =
            new List<PoseHelper>();
        /// <summary>
        /// Empty strings, not null, so string calls on these fields do not throw before a real id
        /// or path is set.
        /// </summary>
        private string _poseActorId = "";
        private string _poseBonePath = "";
        /// <summary>
        /// NaN compares unequal to every float, itself included, so an equality test against any
        /// real time fails until a number is stored.
        /// </summary>
        private float _poseDraftTime = float.NaN;
        private readonly Dictionary<string, ActorPoseRestore> _poseRestores =
            new Dictionary<string, ActorPoseRestore>(StringComparer.Ordinal);
        /// <summary>
        /// A fixed buffer of 64 hits; any query that writes into it can return at most 64 results.
        /// </summary>
        private readonly RaycastHit[] _poseGroundHits =
            new RaycastHit[64];
        private readonly List<ActorSpawnChoice> _actorSpawnChoices =
            new List<ActorSpawnChoice>();
        private readonly List<Button> _actorSpawnerRows =
            new List<Button>();
        private readonly Dictionary<string, Button> _actorSpawnerTabs =
            new Dictionary<string, Button>();
        /// <summary>
        /// Starts on "Players" as the spawn group.
        /// </summary>
        private string _actorSpawnGroup = "Players";
        private readonly List<BonePickDot> _bonePickDots =
            new List<BonePickDot>();
        private readonly BotRecordingAnimatorLease _botAnimatorLease =
            new BotRecordingAnimatorLease();
        /// <summary>
        /// Keyed by the IAnimator interface; with no comparer, matching follows the Equals and
        /// GetHashCode of the object behind each key.
        /// </summary>
        private readonly Dictionary<IAnimator, AnimatorParameterInfo[]> _botAnimatorLayouts =
            new Dictionary<IAnimator, AnimatorParameterInfo[]>();
        /// <summary>
        /// Both sets use ordinal, case-sensitive matching, and a set keeps each string once, so
        /// adding the same warning or profile id twice has no effect.
        /// </summary>
        private readonly HashSet<string> _botCaptureWarnings =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _botInitialProfiles =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Button> _carSpawnerRows =
            new List<Button>();
        /// <summary>
        /// Starts as a shared empty array and is not readonly, so a full template array can be
        /// assigned later.
        /// </summary>
        private SPTVFXWorldEditorController.ObjectTemplate[] _carSpawnerModels =
            Array.Empty<SPTVFXWorldEditorController.ObjectTemplate>();
        private readonly List<WorkspaceSceneEntry> _workspaceEntries =
            new List<WorkspaceSceneEntry>();
        private readonly List<Button> _workspaceSceneButtons =
            new List<Button>();
        private readonly List<Button> _workspaceCategoryButtons =
            new List<Button>();
        /// <summary>
        /// "All" here and in _workspaceTrackFilter differs from the "ALL" used by the world-editor
        /// filters, since ordinal string comparison is case-sensitive.
        /// </summary>
        private string _workspaceCategory = "All";
        /// <summary>
        /// int.MinValue differs from any freshly computed stamp unless that stamp is itself
        /// int.MinValue.
        /// </summary>
        private int _workspaceSceneStamp = int.MinValue;
        private bool _workspaceTimelineDirty = true;
        private string _workspaceTrackFilter = "All";
        private readonly List<WorkspaceTimelineRow> _workspaceTimelineRows =
            new List<WorkspaceTimelineRow>();
        private readonly List<TextMeshProUGUI> _workspaceRulerLabels =
            new List<TextMeshProUGUI>();
        private readonly List<DemoTimelineTrack> _workspaceVisibleTracks =
            new List<DemoTimelineTrack>();
        private readonly List<Button> _workspaceFilterButtons =
            new List<Button>();
        private bool _loopPlayback = true;
        /// <summary>
        /// Speed and stored time scale both start at 1, Unity's default Time.timeScale.
        /// </summary>
        private float _playbackSpeed = 1f;
        private float _originalPlaybackTimeScale = 1f;
        /// <summary>
        /// Readonly, so the blended environment and post-FX states are each one object whose fields
        /// change in place.
        /// </summary>
        private readonly SPTVFXEnvironmentState _blendedEnvironmentState =
            new SPTVFXEnvironmentState();
        private readonly DemoPostFxState _blendedPostFxState =
            new DemoPostFxState();
        private bool _layersExpanded = true;
        private readonly List<DemoFileMetadata> _demoFiles =
            new List<DemoFileMetadata>();
        private readonly List<DemoFileMetadata> _projectFiles =
            new List<DemoFileMetadata>();
        /// <summary>
        /// Paths start as string.Empty, not null, so length and equality checks work before any
        /// file is loaded.
        /// </summary>
        private string _activeProjectFilePath = string.Empty;
        private string _activeProjectManifestPath = string.Empty;
        private string _loadedSourceDemoPath = string.Empty;
        /// <summary>
        /// No comparer is given, and the default string comparer is ordinal and case-sensitive, so
        /// this matches keys exactly as the Ordinal dictionaries do.
        /// </summary>
        private readonly Dictionary<string, DemoActorState> _previousActorStates =
            new Dictionary<string, DemoActorState>();
        private readonly Dictionary<string, AnimationCaptureRig>
            _recordingAnimationRigs =
                new Dictionary<string, AnimationCaptureRig>();
        private readonly Dictionary<string, AnimationCaptureRig>
            _recordingWeaponRigs =
                new Dictionary<string, AnimationCaptureRig>();
        private readonly Dictionary<string, DemoActorDefinition>
            _recordingActorDefinitions =
                new Dictionary<string, DemoActorDefinition>(
                    StringComparer.Ordinal);
        private readonly Dictionary<string, Profile> _recordingProfiles =
            new Dictionary<string, Profile>(StringComparer.Ordinal);
        /// <summary>
        /// An initial capacity of 64 lets the list take up to 64 players without growing its
        /// backing array; beyond that it grows as List&lt;T&gt; does.
        /// </summary>
        private readonly List<Player> _recordingPlayersScratch =
            new List<Player>(64);
        /// <summary>
        /// Unity instance ids are ints, and the set holds each id at most once.
        /// </summary>
        private readonly HashSet<int> _recordingPlayerInstanceIds =
            new HashSet<int>();
        /// <summary>
        /// Keyed by Animator; Unity objects compare by identity, and an entry for a destroyed
        /// Animator stays until it is removed.
        /// </summary>
        private readonly Dictionary<Animator, AnimatorCullingMode>
            _recordingAnimatorCullingModes =
                new Dictionary<Animator, AnimatorCullingMode>();
        /// <summary>
        /// Each event key maps to a float time, and a key can appear only once, so a repeat entry
        /// overwrites the earlier time.
        /// </summary>
        private readonly Dictionary<RecordingEventKey, float>
            _recentAudioEventTimes =
                new Dictionary<RecordingEventKey, float>();
        /// <summary>
        /// Removing from a Dictionary while enumerating it with foreach throws
        /// InvalidOperationException; a separate list like this one can hold keys to remove until
        /// enumeration ends, and the same applies to the other expired and remove lists in this
        /// file.
        /// </summary>
        private readonly List<RecordingEventKey>
            _expiredRecordingEventKeys =
                new List<RecordingEventKey>();
        /// <summary>
        /// OrdinalIgnoreCase makes "Shot.wav" and "shot.WAV" the same key; _replayMixerGroupCache
        /// and _missingReplayAudioClips use the same comparer, so a name matches across all three
        /// whatever its case.
        /// </summary>
        private readonly Dictionary<string, AudioClip>
            _replayAudioClipCache =
                new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Float times here, double times in the next dictionary: at 100000 seconds a float
        /// resolves only about 0.0078 s steps, while a double keeps sub-microsecond steps.
        /// </summary>
        private readonly Dictionary<string, float>
            _lastReplayWeaponAudioTimes =
                new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, double>
            _lastReplayWeaponAudioDspTimes =
                new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly List<DemoEvent> _orderedReplayEvents =
            new List<DemoEvent>();
        /// <summary>
        /// A list's Count is never negative, so -1 cannot equal any count.
        /// </summary>
        private int _eventCacheCount = -1;
        /// <summary>
        /// All four cursors start at -1, below every non-negative time, so any playhead at or after
        /// 0 lies ahead of them.
        /// </summary>
        private float _replayEventCursorTime = -1f;
        private float _frameCursorTime = -1f;
        private float _primaryActorFrameCursorTime = -1f;
        private float _primaryWeaponFrameCursorTime = -1f;
        private readonly Dictionary<string, AudioMixerGroup>
            _replayMixerGroupCache =
                new Dictionary<string, AudioMixerGroup>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missingReplayAudioClips =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<AudioSource> _replayAudioVoices =
            new List<AudioSource>();
        /// <summary>
        /// Busy-until times are doubles, matching the precision of _lastReplayWeaponAudioDspTimes.
        /// </summary>
        private readonly Dictionary<AudioSource, double>
            _replayAudioVoiceBusyUntil =
                new Dictionary<AudioSource, double>();
        /// <summary>
        /// The voice, refresh-time and activity-time dictionaries all use ordinal keys, so one
        /// string key addresses the same entry in all three.
        /// </summary>
        private readonly Dictionary<string, AudioSource>
            _activeWeaponLoopVoices =
                new Dictionary<string, AudioSource>(StringComparer.Ordinal);
        private readonly Dictionary<string, double>
            _activeWeaponLoopRefreshTimes =
                new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, float>
            _activeWeaponLoopActivityTimes =
                new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly List<string>
            _expiredWeaponLoopKeys =
                new List<string>();
        /// <summary>
        /// Maps each listener to a bool, one entry per AudioListener.
        /// </summary>
        private readonly Dictionary<AudioListener, bool>
            _replayListenerStates =
                new Dictionary<AudioListener, bool>();
        private readonly List<ParticleSystem>
            _replayManagedParticles =
                new List<ParticleSystem>();
        private readonly List<GameObject>
            _replayTransientParticleObjects =
                new List<GameObject>();
        /// <summary>
        /// A pool list that starts empty; its size is whatever is added to it.
        /// </summary>
        private readonly List<ReplayTracer>
            _replayTracerPool =
                new List<ReplayTracer>();
        private readonly Dictionary<AudioListenerConsistencyManager, Transform>
            _replayListenerFollowTargets =
                new Dictionary<AudioListenerConsistencyManager, Transform>();
        /// <summary>
        /// Each entry is an IDisposable, so each holds something released only by calling its
        /// Dispose.
        /// </summary>
        private readonly List<IDisposable> _replayAssetRetains =
            new List<IDisposable>();
        /// <summary>
        /// No comparer, so keys match ordinally and case-sensitively, the same as the Ordinal
        /// dictionaries.
        /// </summary>
        private readonly Dictionary<string, ReplayActor>
            _replayActors =
                new Dictionary<string, ReplayActor>();
        private readonly HashSet<Renderer>
            _suppressedInvalidReplayRenderers =
                new HashSet<Renderer>();
        /// <summary>
        /// Keyed by int; two tracks with the same int key cannot coexist.
        /// </summary>
        private readonly Dictionary<int, DemoGrenadeTrack>
            _recordingGrenadeTracks =
                new Dictionary<int, DemoGrenadeTrack>();
        private readonly Dictionary<string, ReplayGrenade>
            _replayGrenades =
                new Dictionary<string, ReplayGrenade>(StringComparer.Ordinal);
        private readonly HashSet<FirearmsEffects>
            _initializedReplayMuzzleEffects =
                new HashSet<FirearmsEffects>();
        /// <summary>
        /// Keyed by the MaterialType enum, so there is at most one proxy collider per material
        /// value.
        /// </summary>
        private readonly Dictionary<MaterialType, BallisticCollider>
            _replayImpactMaterialProxies =
                new Dictionary<MaterialType, BallisticCollider>();
        /// <summary>
        /// Raycast and overlap buffers each hold 16 entries, capping any result written into them
        /// at 16.
        /// </summary>
        private readonly RaycastHit[] _replayImpactRaycastHits =
            new RaycastHit[16];
        private readonly Collider[] _replayImpactOverlapColliders =
            new Collider[16];
        private readonly Dictionary<string, string>
            _nativeActorFailures =
                new Dictionary<string, string>();
        private readonly List<Door>
            _recordingDoors =
                new List<Door>();
        private readonly List<ReactiveWorldProp>
            _recordingReactiveProps =
                new List<ReactiveWorldProp>();
        /// <summary>
        /// Door and prop states use Ordinal while _replayDoors and _replayReactiveProps use the
        /// default comparer; for string keys both are ordinal and case-sensitive, so they match ids
        /// the same way.
        /// </summary>
        private readonly Dictionary<string, DemoDoorState>
            _previousDoorStates =
                new Dictionary<string, DemoDoorState>(StringComparer.Ordinal);
        private readonly Dictionary<string, DemoWorldPropState>
            _previousPropStates =
                new Dictionary<string, DemoWorldPropState>(StringComparer.Ordinal);
        private readonly Dictionary<string, Door>
            _replayDoors =
                new Dictionary<string, Door>();
        private readonly Dictionary<string, ReactiveWorldProp>
            _replayReactiveProps =
                new Dictionary<string, ReactiveWorldProp>();
        private readonly HashSet<Renderer>
            _replayVisibilityOwnedRenderers =
                new HashSet<Renderer>();
        private readonly List<SmallPhysicsObject> _replaySmallPhysicsObjects =
            new List<SmallPhysicsObject>();
        private readonly List<SmallPhysicsObject> _trackedSmallPhysicsObjects =
            new List<SmallPhysicsObject>();
        private readonly HashSet<string> _doorCaptureWarnings =
            new HashSet<string>();
        private readonly HashSet<string> _doorReplayWarnings =
            new HashSet<string>();
        /// <summary>
        /// Not readonly, so the whole cache dictionary can be swapped for a new one instead of
        /// cleared.
        /// </summary>
        private Dictionary<string, DemoDoorState>
            _cachedReplayDoorsById =
                new Dictionary<string, DemoDoorState>();
        private Dictionary<string, DemoWorldPropState>
            _cachedReplayPropsById =
                new Dictionary<string, DemoWorldPropState>();
        private readonly List<Renderer> _povFirstPersonRenderers =
            new List<Renderer>();
        private readonly List<Renderer> _povThirdPersonRenderers =
            new List<Renderer>();
        /// <summary>
        /// Keyed by Renderer, each holding one bool and, in the next dictionary, one
        /// ShadowCastingMode.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _povOriginalEnabled =
            new Dictionary<Renderer, bool>();
        private readonly Dictionary<Renderer, ShadowCastingMode>
            _povOriginalShadowModes =
                new Dictionary<Renderer, ShadowCastingMode>();
        /// <summary>
        /// Each GameObject maps to a single int layer, so storing a second layer for the same
        /// object overwrites the first.
        /// </summary>
        private readonly Dictionary<GameObject, int>
            _renderPassOriginalLayers =
                new Dictionary<GameObject, int>();
        private readonly List<Terrain> _renderPassHiddenTerrains =
            new List<Terrain>();
        /// <summary>
        /// A named tuple, so entries read as .Light and .Mask.
        /// </summary>
        private readonly List<(Light Light, int Mask)> _renderPassLightMasks =
            new List<(Light Light, int Mask)>();
        /// <summary>
        /// ValueTuple&lt;Renderer, Material[]&gt; is an unnamed tuple; its parts read as Item1 and
        /// Item2.
        /// </summary>
        private readonly List<ValueTuple<Renderer, Material[]>>
            _renderPassMaterialOverrides =
                new List<ValueTuple<Renderer, Material[]>>();
        /// <summary>
        /// A HashSet of renderers, so a renderer appears at most once however often it is added.
        /// </summary>
        private readonly HashSet<Renderer> _renderPassNukedRenderers =
            new HashSet<Renderer>();
        /// <summary>
        /// Starts at 1, the default Time.timeScale.
        /// </summary>
        private float _dedicatedHostOriginalTimeScale = 1f;
        /// <summary>
        /// Starts in DemoReplayMode.AutoReplay.
        /// </summary>
        private DemoReplayMode _replayMode =
            DemoReplayMode.AutoReplay;
        private float _followPitch = 12f;
        /// <summary>
        /// 3.6 here against 3.4 for _animatorDistance; the two start 0.2 apart.
        /// </summary>
        private float _followDistance = 3.6f;
        private bool _followAutoAimCenter = true;
        private string _boneCamPath = string.Empty;
        private float _boneCamDistance = 0.35f;
        /// <summary>
        /// Quaternion.identity is no rotation, so multiplying by it leaves a rotation unchanged.
        /// </summary>
        private Quaternion _boneCamRotationOffset = Quaternion.identity;
        private Quaternion _boneCamSmoothedRotation = Quaternion.identity;
        /// <summary>
        /// Not readonly, so the draft rig state can be replaced by a new DemoCameraRigState.
        /// </summary>
        private DemoCameraRigState _cameraRigDraft =
            new DemoCameraRigState();
        private Quaternion _cameraRigSmoothedRotation =
            Quaternion.identity;
        /// <summary>
        /// NaN playhead and preview time fail any equality test until a real time is stored.
        /// </summary>
        private float _cameraRigLastPlayhead = float.NaN;
        private string _worldObjectPreviewKey = string.Empty;
        private float _worldObjectPreviewTime = float.NaN;
        private bool _boneActorGroupExpanded = true;
        private bool _boneWeaponGroupExpanded = true;
        private string _lastNativeError = string.Empty;
        private float _lastRecordedTimeScale = 1f;
        /// <summary>
        /// At -10, the gap from this value to time 0 is already 10 seconds.
        /// </summary>
        private float _lastReplayExplosionFxTime = -10f;
        /// <summary>
        /// All three arrays have length 3, so an index from 0 to 2 is valid in each.
        /// </summary>
        private readonly long[] _recordingStreamTicks =
            new long[3];
        private readonly long[] _recordingStreamMaxTicks =
            new long[3];
        private readonly int[] _recordingStreamSamples =
            new int[3];
        private string _lastLoadPath = string.Empty;
        private string _lastValidationError = string.Empty;
        /// <summary>
        /// Starts as "ready", not empty.
        /// </summary>
        private string _lastOperationMessage = "ready";
        /// <summary>
        /// Undo and redo histories are separate lists that both start empty.
        /// </summary>
        private readonly List<TimelineHistoryState>
            _timelineUndoHistory =
                new List<TimelineHistoryState>();
        private readonly List<TimelineHistoryState>
            _timelineRedoHistory =
                new List<TimelineHistoryState>();
        /// <summary>
        /// Shown and hidden positions are 220 units apart, at -110 and +110.
        /// </summary>
        private float _controlsShownY = -110f;
        private float _controlsHiddenY = 110f;
        /// <summary>
        /// "ALL" is upper case; under ordinal comparison it does not equal "All".
        /// </summary>
        private string _worldEditorObjectCategory = "ALL";
        private string _worldEditorExplorerFilter = "ALL";
        private string _worldEditorInspectorSelectionKey = string.Empty;
        private string _worldEditorPendingLightType = string.Empty;
        private string _worldEditorPendingFlickerPreset = string.Empty;
        /// <summary>
        /// The seed starts at 1, not 0.
        /// </summary>
        private int _worldEditorPendingFlickerSeed = 1;
        /// <summary>
        /// Vector3.up is (0, 1, 0).
        /// </summary>
        private Vector3 _worldEditorContextNormal = Vector3.up;
        private List<SPTVFXWorldEditorController.ObjectTemplate> _worldEditorObjectTemplates =
            new List<SPTVFXWorldEditorController.ObjectTemplate>();
        private string _demoLoadingBaseDetail = string.Empty;
        /// <summary>
        /// NaN snap time fails every equality test until a number is set.
        /// </summary>
        private float _timelineSnapTime = float.NaN;
        private float _timelineContentWidth = 1f;
        /// <summary>
        /// Starts at 0.01 rather than 0, so a ratio taken over the duration stays finite before a
        /// real duration is set; for example 0.005 / 0.01 = 0.5.
        /// </summary>
        private float _timelineDuration = 0.01f;
        /// <summary>
        /// Zoom and content width both start at 1.
        /// </summary>
        private float _timelineZoom = 1f;
        /// <summary>
        /// -1L lies below any sequence counted up from 0.
        /// </summary>
        private long _keyDragHistorySequence = -1L;
        private readonly Dictionary<DemoCameraRigChannels, TextMeshProUGUI>
            _cameraRigKeyLabels =
                new Dictionary<DemoCameraRigChannels, TextMeshProUGUI>();
        private readonly List<DemoLoadingBackground>
            _demoLoadingBackgrounds =
                new List<DemoLoadingBackground>();
        private string _catalogSource = "All sources";
        private readonly Dictionary<string, DriveAudioVoice>
            _driveVoices =
                new Dictionary<string, DriveAudioVoice>();
        private readonly HashSet<string> _driveAudioSeen =
            new HashSet<string>();
        private readonly List<string> _driveAudioExpired =
            new List<string>();
        private readonly DriveSurfaceAudio _legacyTireSurfaces =
            new DriveSurfaceAudio();
        private readonly RaycastHit[] _legacyTireHits =
            new RaycastHit[32];
        /// <summary>
        /// Sixteen label slots, each null until assigned.
        /// </summary>
        private readonly TextMeshProUGUI[] _driveRpmTicks =
            new TextMeshProUGUI[16];
        /// <summary>
        /// Each entry is an Action taking a DemoDriveTrack, so calling the entries in order applies
        /// each one to the same track.
        /// </summary>
        private readonly List<Action<DemoDriveTrack>> _driveFields =
            new List<Action<DemoDriveTrack>>();
        private bool _driveShowPadHelp = true;
        private int _driveInputFrame = -1;
        private readonly List<DriveLooseProp> _driveLooseProps =
            new List<DriveLooseProp>();
        private readonly Dictionary<int, Transform> _drivePropCandidates =
            new Dictionary<int, Transform>();
        private readonly List<Button> _driveMaterialRows =
            new List<Button>();
        /// <summary>
        /// new Choice[0] allocates a fresh empty array, unlike Array.Empty, which returns a shared
        /// one; both fields are non-readonly and can be replaced.
        /// </summary>
        private DriveMaterialNames.Choice[] _driveMaterialChoices =
            new DriveMaterialNames.Choice[0];
        private DriveMaterialNames.Choice[] _driveMaterialFiltered =
            new DriveMaterialNames.Choice[0];
        /// <summary>
        /// Hit and overlap buffers each hold 128 entries, capping any result written into them at
        /// 128.
        /// </summary>
        private readonly RaycastHit[] _driveHits = new RaycastHit[128];
        private readonly Collider[] _driveOverlaps = new Collider[128];
        private readonly Dictionary<string, AudioClip> _driveRes2Clips =
            new Dictionary<string, AudioClip>();
        private readonly Dictionary<DemoDriveSound, DriveRes2Bank>
            _driveRes2Banks =
                new Dictionary<DemoDriveSound, DriveRes2Bank>();
        /// <summary>
        /// Six pages match six tabs, and three finish pages match three finish tabs, so one index
        /// is valid in both arrays of each pair.
        /// </summary>
        private readonly RectTransform[] _driveSetupPages = new RectTransform[6];
        private readonly Button[] _driveSetupTabs = new Button[6];
        private readonly List<Action> _driveSetupRefresh = new List<Action>();
        private readonly RectTransform[] _driveFinishPages =
            new RectTransform[3];
        private readonly Button[] _driveFinishTabs = new Button[3];
        private readonly Dictionary<string, DriveSmokeEffect> _driveSmoke =
            new Dictionary<string, DriveSmokeEffect>();
        private readonly HashSet<string> _driveSmokeSeen =
            new HashSet<string>();
        private readonly List<string> _driveSmokeRemove =
            new List<string>();
        private readonly List<Button> _driveTakeRows =
            new List<Button>();
        private readonly List<DemoTimelineTrack> _driveTakeTracks =
            new List<DemoTimelineTrack>();
        private readonly List<DemoDriveTake> _driveTakeValues =
            new List<DemoDriveTake>();
        private readonly Dictionary<string, bool> _driveSourceVisibility =
            new Dictionary<string, bool>();
        private readonly List<ReplayButtonContent> _replayButtonContents =
            new List<ReplayButtonContent>();
        /// <summary>
        /// Four source and four field buttons; the gear toggles and gear items below have six slots
        /// each.
        /// </summary>
        private readonly Button[] _garageDriverSources = new Button[4];
        private readonly Button[] _garageDriverFields = new Button[4];
        private readonly List<Button> _garageDriverPickRows = new List<Button>();
        private string _garageSeatKind = "Vehicle";
        private DriverAppearanceChoice[] _garageDriverPicks = Array.Empty<DriverAppearanceChoice>();
        private readonly Toggle[] _garageGearToggles = new Toggle[6];
        private readonly Button[] _garageGearItems = new Button[6];
        private readonly List<GameObject> _garageGearCovered =
            new List<GameObject>();
        /// <summary>
        /// Six held-adjust input slots, matching _routeGearInputs in size.
        /// </summary>
        private readonly TMP_InputField[] _garageHeldAdjustFields = new TMP_InputField[6];
        private readonly List<GameObject> _garageHeldCovered = new List<GameObject>();
        private readonly List<ImportedAnimationNumber>
            _importedAnimationNumbers =
                new List<ImportedAnimationNumber>();
        private readonly List<Action<ImportedAnimationPlacement, ImportedModelPlayback>>
            _importedSequenceFields =
                new List<Action<ImportedAnimationPlacement, ImportedModelPlayback>>();
        private readonly Dictionary<string, DemoTimelineTrack>
            _importedSequenceLanes =
                new Dictionary<string, DemoTimelineTrack>();
        private readonly Dictionary<
            WorkspaceTimelineRow,
            List<ImportedSceneBlock>
        > _importedSceneBlocks =
            new Dictionary<WorkspaceTimelineRow, List<ImportedSceneBlock>>();
        private readonly Dictionary<GameObject, bool> _importedAnimatorUi =
            new Dictionary<GameObject, bool>();
        /// <summary>
        /// The object initializer sets Loop to false right after construction, so this preview
        /// object starts with Loop false.
        /// </summary>
        private readonly ImportedModelPlayback _importedAnimatorPreview =
            new ImportedModelPlayback { Loop = false };
        /// <summary>
        /// Each string key owns one int array.
        /// </summary>
        private readonly Dictionary<string, int[]> _importedSourceFrames =
            new Dictionary<string, int[]>();
        /// <summary>
        /// -1 for the drag node and pick frame lies outside every non-negative index and frame
        /// number.
        /// </summary>
        private int _importedAnimatorDragNode = -1;
        private int _lightAttachmentPickFrame = -1;
        private readonly List<Button> _lightAttachmentRows = new List<Button>();
        private readonly List<SPTVFXLightAttachment> _lightAttachmentChoices =
            new List<SPTVFXLightAttachment>();
        private readonly List<LightOpticsField> _lightOpticsFields =
            new List<LightOpticsField>();
        private readonly List<Selectable> _modelImportSettings = new List<Selectable>();
        private readonly List<Button> _modelImportUnitButtons = new List<Button>();
        private readonly List<Button> _modelImportAxisButtons = new List<Button>();
        private readonly List<TMP_Dropdown> _modelImportMapChoices = new List<TMP_Dropdown>();
        private readonly List<Button> _modelImportMapBrowse = new List<Button>();
        private readonly List<TextMeshProUGUI> _modelImportMapStatus = new List<TextMeshProUGUI>();
        private readonly List<List<string>> _modelImportMapPaths = new List<List<string>>();
        /// <summary>
        /// Not readonly, so a new ModelImportOptions can replace the defaults built here.
        /// </summary>
        private ModelImportOptions _modelImportOptions = new ModelImportOptions();
        /// <summary>
        /// With an empty model array, -1 cannot index any entry.
        /// </summary>
        private string[] _modelImportModels = Array.Empty<string>();
        private int _modelImportSelectedModel = -1;
        /// <summary>
        /// Keyed by int, at most one GameObject per key.
        /// </summary>
        private readonly Dictionary<int, GameObject> _catalogCells =
            new Dictionary<int, GameObject>();
        private int _catalogColumns = 5;
        private float _catalogRowHeight = 116f;
        private readonly Dictionary<string, Button> _objectBrowserTabs =
            new Dictionary<string, Button>();
        /// <summary>
        /// -1 starts below every non-negative frame number.
        /// </summary>
        private int _parkedSetupCloseFrame = -1;
        private readonly Dictionary<string, PoseActorVisual> _poseActorVisuals =
            new Dictionary<string, PoseActorVisual>(StringComparer.Ordinal);
        private readonly HashSet<string> _poseActorLoadFailures =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A CancellationTokenSource stays cancelled once cancelled; the field is not readonly, so
        /// a new source can be assigned in its place.
        /// </summary>
        private CancellationTokenSource _poseActorCancellation =
            new CancellationTokenSource();
        private bool _poseVisualsDirty = true;
        private readonly List<PoseClip> _poseClips =
            new List<PoseClip>();
        private readonly Dictionary<string, PoseClip> _poseClipsById =
            new Dictionary<string, PoseClip>(StringComparer.Ordinal);
        private readonly HashSet<string> _poseAnimationFailures =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts with a non-empty status message instead of an empty string.
        /// </summary>
        private string _poseCatalogStatus =
            "Load native body animations to browse presets.";
        private readonly List<Button> _poseClipRows =
            new List<Button>();
        private readonly List<PoseClip> _poseClipFiltered =
            new List<PoseClip>();
        private readonly List<PoseScalar> _poseAnimationScalars =
            new List<PoseScalar>();
        /// <summary>
        /// Keyed by SkinnedMeshRenderer, one PoseSkinState per renderer.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, PoseSkinState>
            _poseSkinMatrices =
                new Dictionary<SkinnedMeshRenderer, PoseSkinState>();
        /// <summary>
        /// At -10, a frame difference from this value to frame 0 is already 10.
        /// </summary>
        private int _poseHistoryFrame = -10;
        private bool _poseLocalSpace = true;
        private readonly List<Button> _prefabRows =
            new List<Button>();
        private readonly List<Button> _prefabTabs =
            new List<Button>();
        /// <summary>
        /// Both prefab lists are non-readonly and can be replaced by whole new lists.
        /// </summary>
        private List<DemoPrefab> _prefabLibrary =
            new List<DemoPrefab>();
        private List<DemoPrefab> _prefabFiltered =
            new List<DemoPrefab>();
        private string _prefabCategory = "Cars";
        /// <summary>
        /// Voices and the seen set both use ordinal keys, so one string key matches in both.
        /// </summary>
        private readonly Dictionary<string, RouteAudioVoice>
            _routeAudioVoices =
                new Dictionary<string, RouteAudioVoice>(StringComparer.Ordinal);
        private readonly HashSet<string> _routeAudioSeen =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _routeAudioExpired =
            new List<string>();
        private readonly TMP_InputField[] _routeGearInputs =
            new TMP_InputField[6];
        /// <summary>
        /// A 64-hit buffer, the same size as _poseGroundHits.
        /// </summary>
        private readonly RaycastHit[] _routeGroundHits =
            new RaycastHit[64];
        /// <summary>
        /// Contacts, scratch contacts, centers and radii each have four slots, so indexes 0 to 3
        /// are valid in all four.
        /// </summary>
        private readonly Vector3[] _routeContacts =
            new Vector3[4];
        private readonly Vector3[] _routeScratchContacts =
            new Vector3[4];
        private readonly Vector3[] _routeCenters =
            new Vector3[4];
        private readonly float[] _routeRadii =
            new float[4];
        /// <summary>
        /// -1 lies below every non-negative frame number.
        /// </summary>
        private int _routePickFrame = -1;
        private readonly List<RouteField> _routeFields =
            new List<RouteField>();
        private readonly List<WorkspaceSceneEntry> _sceneSubjects =
            new List<WorkspaceSceneEntry>();
        private readonly List<WorkspaceSceneEntry> _explorerTree =
            new List<WorkspaceSceneEntry>();
        private readonly List<Button> _explorerButtons =
            new List<Button>();
        private readonly List<Button> _explorerCategoryButtons =
            new List<Button>();
        /// <summary>
        /// Ordinal and case-sensitive, so ids differing only in case are separate selections.
        /// </summary>
        private readonly HashSet<string> _sceneSelected =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The press slot, drop frame and three revision counters all start at -1, below any index
        /// or count that begins at 0.
        /// </summary>
        private int _scenePressSlot = -1;
        private int _sceneDropFrame = -1;
        private int _sceneDragRowsRevision = -1;
        private int _sceneDragWorldRevision = -1;
        /// <summary>
        /// A List&lt;RaycastResult&gt;, the form EventSystem.RaycastAll writes its results into.
        /// </summary>
        private readonly List<UnityEngine.EventSystems.RaycastResult>
            _sceneDragHits =
                new List<UnityEngine.EventSystems.RaycastResult>();
        private int _sceneDropCheckedRevision = -1;
        private int _sceneMarkerRowsRevision = -1;
        /// <summary>
        /// Eight input slots matched by eight slider slots, so indexes 0 to 7 are valid in both.
        /// </summary>
        private readonly TMP_InputField[] _screenFitInputs =
            new TMP_InputField[8];
        private readonly Slider[] _screenFitSliders =
            new Slider[8];
        /// <summary>
        /// -1 lies outside every valid key index.
        /// </summary>
        private int _screenMediaKeyIndex = -1;
        /// <summary>
        /// Selection maps each timeline key to a track; the two move dictionaries hold one float
        /// per key and per track.
        /// </summary>
        private readonly Dictionary<DemoTimelineKey, DemoTimelineTrack>
            _timelineSelection =
                new Dictionary<DemoTimelineKey, DemoTimelineTrack>();
        private readonly Dictionary<DemoTimelineKey, float>
            _timelineMoveTimes =
                new Dictionary<DemoTimelineKey, float>();
        private readonly Dictionary<DemoTimelineTrack, float>
            _timelineMoveTakes =
                new Dictionary<DemoTimelineTrack, float>();
        private readonly VehicleCustomizationOrbit
            _customizationOrbit =
                new VehicleCustomizationOrbit();
        private readonly Dictionary<GameObject, bool>
            _customizationPanels =
                new Dictionary<GameObject, bool>();
        /// <summary>
        /// Four slots, the exact length RectTransform.GetWorldCorners expects for its output array.
        /// </summary>
        private readonly Vector3[] _customizationCorners =
            new Vector3[4];
        /// <summary>
        /// Rigs use ordinal keys, and the expired list can hold keys to remove after enumeration.
        /// </summary>
        private readonly Dictionary<string, VehicleDriverRig>
            _vehicleDriverRigs =
                new Dictionary<string, VehicleDriverRig>(StringComparer.Ordinal);
        private readonly List<string> _vehicleDriverExpired =
            new List<string>();
        /// <summary>
        /// Cards, group buttons, card images and card details each have four slots, as do the
        /// preview textures.
        /// </summary>
        private readonly Button[] _garageCards =
            new Button[4];
        private readonly Button[] _garageGroupButtons =
            new Button[4];
        private readonly RawImage[] _garageCardImages =
            new RawImage[4];
        private readonly TextMeshProUGUI[] _garageCardDetails =
            new TextMeshProUGUI[4];
        private bool _garageWheelLink = true;
        /// <summary>
        /// Each garage category maps to one choice array.
        /// </summary>
        private readonly Dictionary<
            VehicleGarageCategory,
            DriveMaterialNames.Choice[]
        > _garageChoices =
            new Dictionary<
                VehicleGarageCategory,
                DriveMaterialNames.Choice[]>();
        private readonly RenderTexture[] _garagePreviewTextures =
            new RenderTexture[4];
        /// <summary>
        /// Starts at 4, the length of _garagePreviewTextures and one past its last index, 3.
        /// </summary>
        private int _garagePreviewNext = 4;
        /// <summary>
        /// Task.CompletedTask is already finished, so awaiting it or reading IsCompleted before any
        /// save runs returns at once.
        /// </summary>
        private Task _watchRaidSaveTask = Task.CompletedTask;
        private readonly Dictionary<string, SPTVFXWorkspaceCommand>
            _workspaceCommands =
                new Dictionary<string, SPTVFXWorkspaceCommand>();
        /// <summary>
        /// Two handle slots, each null until assigned.
        /// </summary>
        private readonly RectTransform[] _workspaceCurveHandles =
            new RectTransform[2];
        /// <summary>
        /// Starts at WorkspaceEditorOptions.Defaults and is not readonly, so it can be reassigned.
        /// </summary>
        private WorkspaceEditorOptions _workspaceEditorOptions =
            WorkspaceEditorOptions.Defaults;
        private readonly Dictionary<WorkspaceEditorOptions, TextMeshProUGUI>
            _workspaceEditorOptionStates =
                new Dictionary<WorkspaceEditorOptions, TextMeshProUGUI>();
        /// <summary>
        /// Current and preferred timeline heights both start at 340.
        /// </summary>
        private float _workspaceTimelineHeight = 340f;
        private float _workspaceTimelinePreferredHeight = 340f;
        private readonly List<Button> _workspaceToolbar =
            new List<Button>();
        private readonly List<string> _workspaceToolbarLabels =
            new List<string>();
        private readonly List<float> _workspaceToolbarWidths =
            new List<float>();
        /// <summary>
        /// Not readonly, so the library entry list can be replaced wholesale.
        /// </summary>
        private List<SPTVFXDemoLibraryEntry> _workspaceLibraryEntries =
            new List<SPTVFXDemoLibraryEntry>();
        private bool _workspaceLibraryProjects = true;
        private readonly List<WorkspaceWindow> _workspaceWindows =
            new List<WorkspaceWindow>();
    }
}
