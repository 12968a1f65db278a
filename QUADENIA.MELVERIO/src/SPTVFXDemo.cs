/*
 * Defines the saved data model of a recorded demo project, plus small uGUI components for its
 * editor. The root project holds world frames, denser pose frames for the primary actor and
 * weapon, grenade tracks, events, timeline tracks with keys, and export settings, and Json.NET
 * writes it. Unity vectors and quaternions are mirrored by plain X/Y/Z(/W) structs with implicit
 * conversions. Fields marked JsonIgnore hold runtime lookups, caches and scene references, so they
 * are empty or default after a load. The UI classes draw an ease-curve preview and turn pointer
 * presses and drags into callbacks or SPTVFXDemoController calls, mostly for the left button only.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{

    /// <summary>
    /// Public X, Y and Z fields are what Json.NET writes. The implicit conversions let Unity code
    /// assign straight into these fields, as in `Position = transform.position`, and read them back
    /// as Vector3.
    /// </summary>
    [Serializable]
    public struct DemoVector3
    {
        public float X;
        public float Y;
        public float Z;

        public DemoVector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static implicit operator DemoVector3(Vector3 value)
        {
            return new DemoVector3(value.x, value.y, value.z);
        }

        public static implicit operator Vector3(DemoVector3 value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }

        /// <summary>
        /// The difference of two stored vectors, as a Unity vector for further math.
        /// </summary>
        public static Vector3 operator -(DemoVector3 a, DemoVector3 b)
        {
            // Each component is subtracted on its own, so (1, 2, 3) - (0, 2, 5) gives (1, 0, -2).
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        // The mixed forms keep "Vector3 - DemoVector3" unambiguous now that both types define
        // subtraction.
        public static Vector3 operator -(DemoVector3 a, Vector3 b) => (Vector3)a - b;
        public static Vector3 operator -(Vector3 a, DemoVector3 b) => a - (Vector3)b;
        /// <summary>
        /// Scaling also returns a Unity Vector3. Storing the result back into a DemoVector3 field
        /// goes through the implicit conversion.
        /// </summary>
        public static Vector3 operator *(DemoVector3 a, float scale) => (Vector3)a * scale;
        public static Vector3 operator *(float scale, DemoVector3 a) => (Vector3)a * scale;

        // Read-only Unity-style views; internal, so Json.NET still writes only X, Y and Z.
        internal float x => X;
        /// <summary>
        /// This is the squared length with no square root. For (3, 4, 0) it gives 25, which fits
        /// cheap distance comparisons against a squared threshold.
        /// </summary>
        internal float sqrMagnitude => X * X + Y * Y + Z * Z;
        /// <summary>
        /// Normalizing goes through Unity's Vector3.normalized, which returns the zero vector when
        /// the length is too small to divide by.
        /// </summary>
        internal Vector3 normalized => ((Vector3)this).normalized;
    }

    /// <summary>
    /// The four components are copied as they are in both directions, with no normalization. A
    /// stored quaternion comes back exactly as it was captured.
    /// </summary>
    [Serializable]
    public struct DemoQuaternion
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public DemoQuaternion(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        public static implicit operator DemoQuaternion(Quaternion value)
        {
            return new DemoQuaternion(value.x, value.y, value.z, value.w);
        }

        public static implicit operator Quaternion(DemoQuaternion value)
        {
            return new Quaternion(value.X, value.Y, value.Z, value.W);
        }
    }


    /// <summary>
    /// This is the root object that is serialized. Field initializers give defaults, and Json.NET
    /// keeps them for any field missing from a loaded file, because it builds the object through
    /// this constructor before it sets the fields that are present.
    /// </summary>
    [Serializable]
    public sealed class SPTVFXDemoProject
    {
        public int FormatVersion = 3;
        public string ProjectName = "untitled_demo";
        public string MapId = string.Empty;
        public string PrimaryActorId = string.Empty;
        /// <summary>
        /// The creation stamp is taken when the object is constructed, in round-trip "O" format. A
        /// loaded file that lacks this field therefore reports the load time instead.
        /// </summary>
        public string CreatedUtc = DateTime.UtcNow.ToString("O");
        public float Duration;
        /// <summary>
        /// Three separate rates let the primary actor and its weapon be stored at higher rates (60
        /// and 120 by default) than the shared world frames (10).
        /// </summary>
        public float SampleRate = 10f;
        public float PrimaryActorSampleRate = 60f;
        public float PrimaryWeaponSampleRate = 120f;
        public bool SparseWorldState;
        public List<DemoActorDefinition> Actors = new List<DemoActorDefinition>();
        public List<DemoPoseActor> PoseActors = new List<DemoPoseActor>();
        /// <summary>
        /// Placement edits over this project's pose actors; not saved.
        /// </summary>
        [JsonIgnore] internal DemoProjectPlacements Placements => new DemoProjectPlacements(this);
        public List<DemoGrenadeTrack> Grenades = new List<DemoGrenadeTrack>();
        /// <summary>
        /// These lists are declared as IList, so code may assign any list implementation to them.
        /// On load, Json.NET fills them with List&lt;T&gt; instances.
        /// </summary>
        public IList<DemoWorldFrame> Frames = new List<DemoWorldFrame>();
        public IList<DemoPoseFrame> PrimaryActorFrames = new List<DemoPoseFrame>();
        public IList<DemoPoseFrame> PrimaryWeaponFrames = new List<DemoPoseFrame>();
        public List<DemoEvent> Events = new List<DemoEvent>();
        public List<DemoTimelineTrack> Tracks = new List<DemoTimelineTrack>();
        public DemoExportSettings Export = new DemoExportSettings();
    }

    [Serializable]
    public sealed class DemoPoseFrame
    {
        public float Time;
        public DemoActorState Actor;
        public DemoVector3 CameraPosition;
        public DemoQuaternion CameraRotation;
        public float CameraFov;
        public float CameraNearClipPlane;
        public float CameraFarClipPlane;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The struct camera fields are copied by value, but
        /// Actor is shared with the source frame, so editing copy.Actor also changes the original
        /// frame.
        /// </summary>
        internal DemoPoseFrame CopyAt(float time)
        {
            DemoPoseFrame copy = (DemoPoseFrame)MemberwiseClone();
            copy.Time = time;
            return copy;
        }
    }

    [Serializable]
    public sealed class DemoActorDefinition
    {
        public string Id;
        public string Name;
        public string Side;
        public string Role;
        public List<string> CustomizationIds = new List<string>();
        public List<string> CustomizationBundlePaths = new List<string>();
        public string InitialWeaponItemId;
        public string InitialWeaponTemplate;
        public string InitialWeaponName;
        public List<DemoLoadoutItem> Loadout = new List<DemoLoadoutItem>();
        public string ProfileJson;
        public string ProfileCaptureMethod;
        public string ProfileCaptureError;
        public bool NativeReady;
        public int InventoryItemCount;

        /// <summary>
        /// This is a shallow copy. CustomizationIds, CustomizationBundlePaths and Loadout are the
        /// same list objects as in the source, so adding to a copied list also changes the original
        /// definition.
        /// </summary>
        internal DemoActorDefinition Copy()
        {
            return (DemoActorDefinition)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class DemoLoadoutItem
    {
        public string Id;
        public string TemplateId;
        public string ParentId;
        public string Container;
        public int StackCount;
    }

    [Serializable]
    public sealed class DemoActorState
    {
        public string Id;
        public DemoVector3 Position;
        public DemoQuaternion Rotation;
        public bool Alive;
        public string WeaponItemId;
        public string WeaponTemplate;
        public DemoVector3 Velocity;
        public float PoseLevel;
        public float Speed;
        public bool HasWeaponPose;
        public DemoVector3 WeaponPosition;
        public DemoQuaternion WeaponRotation;
        public bool HasWeaponVisualAnchor;
        public DemoVector3 WeaponVisualAnchorPosition;
        public DemoQuaternion WeaponVisualAnchorRotation;
        public List<DemoBonePose> WeaponTransforms;
        public List<DemoAnimationLayerState> Animation;
        public List<DemoAnimatorParameterState> AnimatorParameters;
        public List<DemoBonePose> Bones;
        public bool FullBodyPose;
        public DemoBotState Bot;
        public List<DemoBonePose> HandsBones;
        public List<DemoBonePose> WeaponGripBones;
        /// <summary>
        /// This flag is not saved, so it is false on every freshly loaded state.
        /// </summary>
        [JsonIgnore] internal bool PoseOrderPrepared;

        /// <summary>
        /// Json.NET uses this constructor. It chains with all capacities at zero, so every list
        /// exists and is empty rather than null before the stored values are read.
        /// </summary>
        public DemoActorState()
            : this(0, 0, 0, false)
        {
        }

        /// <summary>
        /// Math.Max clamps negative counts to 0, because the List&lt;T&gt; capacity constructor
        /// throws on a negative value. Passing firstPerson reserves room for 96 hand bones and 32
        /// grip bones. Otherwise both lists start with capacity 0.
        /// </summary>
        internal DemoActorState(int weaponTransforms, int animationLayers, int bones, bool firstPerson, int animatorParameters = 0)
        {
            WeaponTransforms = new List<DemoBonePose>(Math.Max(0, weaponTransforms));
            Animation = new List<DemoAnimationLayerState>(Math.Max(0, animationLayers));
            AnimatorParameters = new List<DemoAnimatorParameterState>(Math.Max(0, animatorParameters));
            Bones = new List<DemoBonePose>(Math.Max(0, bones));
            HandsBones = new List<DemoBonePose>(firstPerson ? 96 : 0);
            WeaponGripBones = new List<DemoBonePose>(firstPerson ? 32 : 0);
        }
    }

    [Serializable]
    public sealed class DemoWorldFrame
    {
        public float Time;
        public long WorldClockTicks;
        public DemoVector3 CameraPosition;
        public DemoQuaternion CameraRotation;
        public float CameraFov;
        public float CameraNearClipPlane;
        public float CameraFarClipPlane;
        public bool OpticActive;
        public int OpticSightIndex = -1;
        public float OpticFov;
        public bool BtrActive;
        public DemoVector3 BtrPosition;
        public DemoQuaternion BtrRotation;
        public float BtrTurretRotation;
        public float BtrGunsBlockRotation;
        public byte BtrState;
        public byte BtrRouteState;
        public byte BtrMoveDirection;
        public float BtrCurrentSpeed;
        public float BtrMoveSpeed;
        public byte BtrLeftSideState;
        public byte BtrRightSideState;
        public float SimulationScale;
        public string WeatherPreset;
        public List<DemoActorState> Actors = new List<DemoActorState>();
        public List<DemoDoorState> Doors = new List<DemoDoorState>();
        public List<DemoWorldPropState> Props = new List<DemoWorldPropState>();
        /// <summary>
        /// The three lookups have no initializer and are not saved. They are null after
        /// construction and after load, so code that reads them must allow for that.
        /// </summary>
        [JsonIgnore] internal Dictionary<string, DemoActorState> ActorLookup;
        [JsonIgnore] internal Dictionary<string, DemoDoorState> DoorLookup;
        [JsonIgnore] internal Dictionary<string, DemoWorldPropState> PropLookup;

        /// <summary>
        /// The copy is shallow, like the other CopyAt methods. The Actors, Doors and Props lists
        /// and the lookup dictionaries are shared with the source frame, and only Time differs.
        /// </summary>
        internal DemoWorldFrame CopyAt(float time)
        {
            DemoWorldFrame copy = (DemoWorldFrame)MemberwiseClone();
            copy.Time = time;
            return copy;
        }
    }

    [Serializable]
    public sealed class DemoDoorState
    {
        public string Id;
        public int State;
        public float Angle;
    }

    [Serializable]
    public sealed class DemoWorldPropState
    {
        public string Id;
        public bool Exists;
        public bool Active;
        public bool Visible;
        public DemoVector3 Position;
        public DemoQuaternion Rotation;
    }

    /// <summary>
    /// Payload is the saved string form. RuntimePayload is an unsaved object slot, so it is null
    /// whenever a project has just been loaded.
    /// </summary>
    [Serializable]
    public sealed class DemoEvent
    {
        public float Time;
        public DemoEventKind Kind;
        public string ActorId;
        public string Payload;
        [JsonIgnore] internal object RuntimePayload;
    }

    [Serializable]
    public sealed class DemoShotEvent
    {
        public DemoVector3 Position;
        public DemoVector3 Direction;
        public string WeaponTemplate;
    }

    [Serializable]
    public sealed class DemoMuzzleFlashEvent
    {
        public DemoVector3 Position;
        public float SqrCameraDistance;
        public bool Launcher;
        /// <summary>
        /// Visible starts true, so a muzzle flash stored without this field counts as visible.
        /// </summary>
        public bool Visible = true;
    }

    [Serializable]
    public sealed class DemoGrenadeTrack
    {
        public string Id;
        public string ItemId;
        public string TemplateId;
        public string OwnerProfileId;
        public string RuntimeType;
        public string ExplosionEffect;
        public float FuseSeconds;
        public float SpawnTime;
        /// <summary>
        /// The detonation time defaults to -1, while SpawnTime and FuseSeconds default to 0.
        /// </summary>
        public float DetonationTime = -1f;
        public List<DemoGrenadeSample> Samples = new List<DemoGrenadeSample>();
        /// <summary>
        /// None of the Runtime* scene references are saved, so a loaded track has none of them set.
        /// </summary>
        [JsonIgnore] internal Transform RuntimeRoot;
        [JsonIgnore] internal Rigidbody RuntimeRigidbody;
        [JsonIgnore] internal Transform RuntimeVisualAnchor;
        [JsonIgnore] internal Transform[] RuntimeParts;
        [JsonIgnore] internal string[] RuntimePartPaths;
    }

    [Serializable]
    public sealed class DemoGrenadeSample
    {
        public float Time;
        /// <summary>
        /// Active defaults to true, so a sample that omits the field counts as active.
        /// </summary>
        public bool Active = true;
        public bool Collision;
        public bool Detonated;
        public byte CollisionNumber;
        public DemoVector3 Position;
        public DemoQuaternion Rotation;
        public DemoVector3 Velocity;
        public DemoVector3 AngularVelocity;
        public DemoVector3 ContactPoint;
        public DemoVector3 ContactNormal;
        public bool HasVisualAnchor;
        public DemoVector3 VisualAnchorPosition;
        public DemoQuaternion VisualAnchorRotation;
        public List<DemoBonePose> Parts;
        [JsonIgnore] internal Dictionary<string, DemoBonePose> PartLookup;

        public DemoGrenadeSample()
            : this(0)
        {
        }

        /// <summary>
        /// A negative part capacity is clamped to 0, the same as in the actor state constructor.
        /// </summary>
        internal DemoGrenadeSample(int partCapacity)
        {
            Parts = new List<DemoBonePose>(Math.Max(0, partCapacity));
        }

        /// <summary>
        /// The copy is shallow. Parts and PartLookup are the same objects as in the source sample.
        /// </summary>
        internal DemoGrenadeSample CopyAt(float time)
        {
            DemoGrenadeSample copy = (DemoGrenadeSample)MemberwiseClone();
            copy.Time = time;
            return copy;
        }
    }

    [Serializable]
    public sealed class DemoAudioEvent
    {
        public string ClipName;
        public DemoVector3 Position;
        /// <summary>
        /// Volume and Pitch start at 1 and MaxDistance at 120. These values apply to any audio
        /// event whose payload omits them.
        /// </summary>
        public float Volume = 1f;
        public float MaxDistance = 120f;
        public float Pitch = 1f;
        public string MixerGroup;
        public bool Loop;
        public bool IsWeaponReport;
        public bool IsWeaponLoop;
        public bool IsWeaponTail;
    }

    [Serializable]
    public sealed class DemoEffectEvent
    {
        public string EffectName;
        public DemoVector3 Position;
        public DemoVector3 Normal;
        public int MaterialType;
        public bool WithDecal;
        public float Volume;
        public bool IsKnife;
        public bool IsHitPointVisible;
        public bool IsGrenade;
        public int PointOfView;
        public string HitProfileId;
    }

    [Serializable]
    public sealed class DemoTimelineTrack
    {
        public string Name;
        public DemoTrackKind Kind;
        public string TargetKey;
        public string TargetPath;
        public string TargetName;
        public bool TargetIsLight;
        public bool Enabled = true;
        public bool SmoothMotionPath;
        public DollyPathInterpolation CameraPath;
        public bool ShowMotionPath = true;
        public bool OrientToMotionPath;
        public DemoVector3 MotionRotationOffset;
        public float MotionBank;
        public SPTVFXLightAttachment ActorAttachment;
        public DemoRouteMotion Route;
        public DemoDriveTrack Drive;
        public List<DemoTimelineKey> Keys = new List<DemoTimelineKey>();
        /// <summary>
        /// This flag is not saved, so every track loaded from a file has it set to false.
        /// </summary>
        [JsonIgnore] internal bool ImportedAnimationLane;
    }

    [Serializable]
    public sealed class DemoCameraRigState
    {
        public bool ShakeEnabled;
        public float ShakePosition = 0.015f;
        public float ShakeRotation = 0.35f;
        public float ShakeFrequency = 1.2f;
        public float ShakeRoughness = 0.35f;
        /// <summary>
        /// These defaults apply to a freshly created rig state. KeyedChannels starts at All.
        /// </summary>
        public int ShakeSeed = 1;
        public bool FocusEnabled;
        public bool KeepHorizon = true;
        public string TargetKind = "None";
        public string TargetActorId = string.Empty;
        public string TargetKey = string.Empty;
        public string TargetPath = string.Empty;
        public string TargetName = string.Empty;
        public DemoVector3 TargetWorldPosition;
        public DemoVector3 TargetOffset;
        public float ManualFocusDistance = 5f;
        public float FocusOffset;
        public float FocusTransition = 3f;
        public float Aperture = 2.8f;
        public bool LookAtEnabled;
        public float PositionDamping = 12f;
        public float RotationDamping = 16f;
        public bool FollowEnabled;
        public DemoVector3 FollowLocalOffset;
        public bool FollowOffsetCaptured;
        public DemoCameraRigChannels KeyedChannels = DemoCameraRigChannels.All;
        public bool TargetIsLight;
    }

    [Serializable]
    public sealed class DemoTimelineKey
    {
        public float Time;
        public DemoEase Ease;
        /// <summary>
        /// Both handles are read and written through DemoCurveVectorConverter. Their default Y
        /// values (0.25 and 0.75) match the InY and OutY defaults of DemoCurveGraphic.
        /// </summary>
        [JsonConverter(typeof(DemoCurveVectorConverter))]
        public Vector2 InHandle = new Vector2(0.25f, 0.25f);
        [JsonConverter(typeof(DemoCurveVectorConverter))]
        public Vector2 OutHandle = new Vector2(0.75f, 0.75f);

        public float Value;

        public DemoVector3 Position;
        /// <summary>
        /// Quaternion.identity and Vector3.one are stored through the implicit conversions, so a
        /// new key starts with no rotation and unit scale.
        /// </summary>
        public DemoQuaternion Rotation = Quaternion.identity;
        public DemoVector3 Scale = Vector3.one;
        public bool Visible = true;
        public bool LightFlickerEnabled;
        public string LightFlickerPreset = "Fluorescent";
        public float LightFlickerAmount;
        public float LightFlickerSpeed = 1f;
        public int LightFlickerSeed = 1;
        public float Fov = 60f;
        public DemoCameraRigState CameraRig;
        public DemoActorPoseState ActorPose;
        public string Payload;
        /// <summary>
        /// Each unsaved pair holds a payload string next to a parsed object. Both are null after
        /// construction and after load.
        /// </summary>
        [JsonIgnore] internal string CachedPostFxPayload;
        [JsonIgnore] internal DemoPostFxState CachedPostFx;
        [JsonIgnore] internal string CachedEnvironmentPayload;
        [JsonIgnore] internal SPTVFXEnvironmentState CachedEnvironment;
        [JsonIgnore] internal string CachedLightPayload;
        [JsonIgnore] internal DemoLightState CachedLight;
    }

    [Serializable]
    public sealed class DemoExportSettings
    {
        public float StartTime;
        /// <summary>
        /// EndTime starts at -1, while StartTime starts at 0.
        /// </summary>
        public float EndTime = -1f;
        public int Width = 1920;
        public int Height = 1080;
        public int FrameRate = 60;
        /// <summary>
        /// Codec and Crf hold x264 encoder settings, with "libx264" as the codec name and 18 as the
        /// constant rate factor.
        /// </summary>
        public string Codec = "libx264";
        public int Crf = 18;
        public string Preset = "medium";
        public string Quality = "Standard";
        public string OutputName = "demo_export.mp4";
        public bool IncludeAudio = true;
        public float TimeScale = 1f;
    }

    /// <summary>
    /// This class has no [Serializable]. Duration and FileSize are held as text, while Frames and
    /// Actors are counts.
    /// </summary>
    public sealed class SPTVFXDemoLibraryEntry
    {
        public string Path;
        public string ProjectName;
        public string Map;
        public string Duration;
        public string FileSize;
        public int Frames;
        public int Actors;
        public bool Replayable;
        public bool Loading;
        public string InvalidReason;
        public bool IsPromotedProject;
        public string SourceDemo;
        public string ModifiedUtc;
    }

    /// <summary>
    /// Draws the shape of one ease as a thick line inside its RectTransform. InY and OutY are used
    /// only for the CustomBezier ease.
    /// </summary>
    internal sealed class DemoCurveGraphic : MaskableGraphic
    {
        public DemoEase Ease;
        public float InY = 0.25f;
        public float OutY = 0.75f;

        /// <summary>
        /// The curve is drawn as 48 straight segments. Each segment is its own quad of four
        /// vertices and two triangles, so the mesh has 192 vertices and 96 triangles, and no
        /// vertices are shared between neighbouring segments.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect area = rectTransform.rect;
            Vector2 previous = Point(0f, area);
            const int steps = 48;
            const float halfWidth = 2f;
            for (int index = 1; index <= steps; index++)
            {
                float time = index / (float)steps;
                Vector2 next = Point(time, area);
                // Rotating the segment direction by 90 degrees and scaling it by halfWidth gives
                // the quad's offset, so the line is 4 units wide whatever the rectangle's size.
                Vector2 normal = new Vector2(-(next - previous).normalized.y, (next - previous).normalized.x) * halfWidth;
                int first = vh.currentVertCount;
                vh.AddVert(previous - normal, color, Vector2.zero);
                vh.AddVert(previous + normal, color, Vector2.zero);
                vh.AddVert(next + normal, color, Vector2.zero);
                vh.AddVert(next - normal, color, Vector2.zero);
                vh.AddTriangle(first, first + 1, first + 2);
                vh.AddTriangle(first, first + 2, first + 3);
                previous = next;
            }
        }

        /// <summary>
        /// This maps t in [0, 1] to a point. x moves evenly across the rectangle, and y follows the
        /// selected ease. Both axes are inset 8 units from every edge.
        /// </summary>
        private Vector2 Point(float t, Rect area)
        {
            float y;
            switch (Ease)
            {
                case DemoEase.SmoothStep:
                    // This is the smoothstep polynomial. For example, t = 0.25 gives 0.0625 × 2.5
                    // = 0.15625.
                    y = t * t * (3f - 2f * t);
                    break;
                case DemoEase.EaseIn:
                    y = t * t;
                    break;
                case DemoEase.EaseOut:
                    y = 1f - (1f - t) * (1f - t);
                    break;
                case DemoEase.EaseInOut:
                    // The curve is split at t = 0.5 and both halves meet at 0.5 there. For
                    // example, t = 0.25 gives 2 × 0.0625 = 0.125.
                    y = t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f;
                    break;
                case DemoEase.Hold:
                    // The value stays at 0 until t reaches 1. With 48 steps, the last segment
                    // rises straight from 0 to 1 between t = 47/48 and t = 1.
                    y = t >= 1f ? 1f : 0f;
                    break;
                // This is a cubic Bezier in y with end values 0 and 1 and the handle Ys as control
                // values. With the defaults 0.25 and 0.75, t = 0.5 gives 0.09375 + 0.28125 + 0.125
                // = 0.5.
                case DemoEase.CustomBezier:
                    // X remains monotonic; the editable Y handles shape the value/distance curve.
                    y = 3f * (1f - t) * (1f - t) * t * InY
                        + 3f * (1f - t) * t * t * OutY
                        + t * t * t;
                    break;
                default:
                    // Any ease value not listed above is drawn as a straight diagonal.
                    y = t;
                    break;
            }
            // Mathf.Lerp clamps t to [0, 1]. A Bezier y pushed below 0 or above 1 by handles
            // outside that range is drawn flat against the inset bottom or top edge.
            return new Vector2(
                Mathf.Lerp(area.xMin + 8f, area.xMax - 8f, t),
                Mathf.Lerp(area.yMin + 8f, area.yMax - 8f, y));
        }
    }

    /// <summary>
    /// Only a right-button click calls the callback. Any other button is ignored.
    /// </summary>
    internal sealed class DemoTrackContextTrigger : MonoBehaviour, IPointerClickHandler
    {
        public Action<PointerEventData> OnRightClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                OnRightClick?.Invoke(eventData);
            }
        }
    }

    /// <summary>
    /// Neither callback checks which button was pressed, so a press with any button starts a
    /// begin/end pair.
    /// </summary>
    internal sealed class WorldEditorLiveSliderEvents : MonoBehaviour, IPointerUpHandler, IPointerDownHandler
    {
        public Action OnBegin;
        public Action OnEnd;

        public void OnPointerDown(PointerEventData eventData)
        {
            OnBegin?.Invoke();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            OnEnd?.Invoke();
        }
    }

    /// <summary>
    /// Turns left-button presses and drags into a position along the rectangle's width, from 0 to
    /// 1. The bool passed with it tells a drag (true) from the first press (false).
    /// </summary>
    internal sealed class DemoTimelineScrubber : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
    {
        public Action<float, bool> OnScrubNormalized;
        public Action<PointerEventData> OnScrubPointer;
        public Action OnScrubEnd;

        public void OnPointerDown(PointerEventData eventData) { Scrub(eventData, false); }
        public void OnDrag(PointerEventData eventData) { Scrub(eventData, true); }
        public void OnPointerUp(PointerEventData eventData)
        {
            // Only a left-button release ends a scrub, which matches the button filter in Scrub.
            if (eventData.button == PointerEventData.InputButton.Left) OnScrubEnd?.Invoke();
        }

        private void Scrub(PointerEventData eventData, bool dragging)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            RectTransform rect = transform as RectTransform;
            // Nothing happens if the object has no RectTransform or the screen point cannot be
            // mapped onto its plane.
            if (rect == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            // InverseLerp clamps its result. For a rectangle from -100 to 100, local x = 50 gives
            // 0.75, and a pointer past the right edge gives 1.
            float normalized = Mathf.InverseLerp(rect.rect.xMin, rect.rect.xMax, local.x);
            // The raw pointer callback runs before the normalized one, so a listener on it can
            // prepare for the value that follows.
            OnScrubPointer?.Invoke(eventData);
            OnScrubNormalized?.Invoke(normalized, dragging);
        }
    }

    /// <summary>
    /// Only a left-button press is forwarded to the controller. The controller may be null, in
    /// which case nothing happens.
    /// </summary>
    internal sealed class DemoExportRangeBar : MonoBehaviour, IPointerDownHandler
    {
        public SPTVFXDemoController Controller;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Controller?.PickExportRangeFromBar(eventData);
            }
        }
    }

    /// <summary>
    /// Press and drag send the same call, so the handle jumps to the pointer at once on press.
    /// StartHandle picks which end of the range this handle moves.
    /// </summary>
    internal sealed class DemoExportRangeHandle : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        public SPTVFXDemoController Controller;
        public bool StartHandle;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Controller?.DragExportRangeHandle(StartHandle, eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Controller?.DragExportRangeHandle(StartHandle, eventData);
            }
        }
    }

    /// <summary>
    /// Region dragging starts on begin-drag rather than on press, so a plain click here does not
    /// move the range.
    /// </summary>
    internal sealed class DemoExportRangeSelection : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public SPTVFXDemoController Controller;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Controller?.BeginDragExportRegion(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Controller?.DragExportRegion(eventData);
            }
        }
    }

    /// <summary>
    /// Resolves which key was pressed once, at pointer-down. That resolved key is then used for the
    /// drag and the click, even if the controller picks a different key than the one this handle
    /// was built for.
    /// </summary>
    internal sealed class DemoKeyHandle : MonoBehaviour,
        IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
    {
        public SPTVFXDemoController Controller;
        public DemoTimelineTrack Track;
        public DemoTimelineKey Key;
        public RectTransform Pad;
        private bool _dragged;
        private DemoTimelineTrack _pressedTrack;
        private DemoTimelineKey _pressedKey;

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragged = false;
            _pressedTrack = Track;
            bool altHeld = Input.GetKey(KeyCode.LeftAlt)
                || Input.GetKey(KeyCode.RightAlt);
            // The key is resolved for every button, so a right-click menu also acts on the
            // resolved key. The ?? falls back to this handle's own Key when there is no controller
            // or the controller returns null.
            _pressedKey = Controller?.ResolveTimelinePointerKey(
                Track,
                Key,
                eventData.position,
                eventData.pressEventCamera,
                altHeld) ?? Key;
            // Only the left button changes the selection, with Shift and Ctrl held state passed
            // along.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Controller?.SelectTimelineKeyFromPointer(
                _pressedTrack,
                _pressedKey,
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
                Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
        }
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // This flag is set once a drag begins, so the click that follows the release does not
            // also call ClickTimelineKeyFromPointer.
            _dragged = true;
            Controller?.BeginKeyDrag(_pressedTrack ?? Track, _pressedKey ?? Key, eventData);
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // Only the key and the pad are passed while dragging. The track reaches the controller
            // through BeginKeyDrag and EndKeyDrag.
            Controller?.DragKey(_pressedKey ?? Key, Pad, eventData);
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Controller?.EndKeyDrag(_pressedTrack ?? Track, _pressedKey ?? Key);
        }
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                // The right-click branch does not check _dragged. The left-click branch runs only
                // when no drag happened since the last press.
                Controller?.ShowKeyContext(_pressedTrack ?? Track, _pressedKey ?? Key, eventData.position);
            }
            else if (eventData.button == PointerEventData.InputButton.Left && !_dragged)
            {
                Controller?.ClickTimelineKeyFromPointer(_pressedTrack ?? Track, _pressedKey ?? Key);
            }
        }
    }

    /// <summary>
    /// Moves the Target panel with the pointer and keeps it inside its parent rectangle.
    /// </summary>
    internal sealed class DemoDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform Target;
        private RectTransform _parent;
        private Vector2 _dragOffset;

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (Target == null) return;
            // Making the target the last sibling draws it on top of the other children of its
            // parent while it is dragged.
            Target.SetAsLastSibling();
            _parent = Target.parent as RectTransform;
            if (_parent == null) return;
            // The offset keeps the grab point under the pointer. With anchoredPosition (100, 50)
            // and the pointer at (120, 60), the offset is (-20, -10). If the screen point cannot
            // be mapped, the offset is zero.
            _dragOffset = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _parent, eventData.position, eventData.pressEventCamera, out Vector2 local)
                ? Target.anchoredPosition - local
                : Vector2.zero;
        }
        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) return;
            // The cached parent is used when present. Otherwise it is looked up again, which
            // covers a drag that arrives without OnBeginDrag having found a parent.
            var parent = _parent != null ? _parent : Target.parent as RectTransform;
            if (parent == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Target.anchoredPosition = ClampToParent(Target, parent, local + _dragOffset);
        }

        /// <summary>
        /// The limits are chosen so the target's edges stay inside the parent, taking its pivot
        /// into account. With pivot 0.5, a target 200 wide and a parent from -400 to 400, x stays
        /// within -300 to 300.
        /// </summary>
        private static Vector2 ClampToParent(RectTransform target, RectTransform parent, Vector2 position)
        {
            Vector2 size = target.rect.size;
            Rect parentRect = parent.rect;
            Vector2 pivot = target.pivot;
            float minX = parentRect.xMin + size.x * pivot.x;
            float maxX = parentRect.xMax - size.x * (1f - pivot.x);
            float minY = parentRect.yMin + size.y * pivot.y;
            float maxY = parentRect.yMax - size.y * (1f - pivot.y);
            // When the target is larger than the parent on an axis, minimum exceeds maximum, so it
            // is centred on that axis instead. For example, a 200-wide target in a 100-wide parent
            // gets minX = 50 and maxX = -50.
            position.x = minX > maxX ? parentRect.center.x : Mathf.Clamp(position.x, minX, maxX);
            position.y = minY > maxY ? parentRect.center.y : Mathf.Clamp(position.y, minY, maxY);
            return position;
        }
    }
}
