/*
 * Records, stores, checks and replays driven vehicle takes, reads XInput gamepads, and runs hull
 * collision queries and steering helpers for the drive feature. DemoDriveTrack holds tuning, an
 * optional parked pose and up to MaxTakes takes of time-ordered DemoDriveFrame samples.
 * DriveData.Validate enforces the bounds those samples rely on, and Sample binary-searches a take
 * and calls Blend, which uses InterpolateRotation and DemoDriveWheels.Blend. DriveXInput.Read is
 * DriveGamepad's default reader; Poll turns raw sticks and triggers into dead-zoned values, Merge
 * mixes them into keyboard input, and DrivePadOwnership tracks whether the pad owns input.
 * DriveConvexQuery and DriveHandling supply collision queries, rack smoothing and yaw damping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO;

/// <summary>
/// One hidden kinematic rigidbody carries every cached hull collider, and all of them stay disabled
/// between queries. Sweep enables just the requested hull, so the rigidbody sweep tests that shape
/// and nothing else on the body. Dispose must run to free the root object and the meshes.
/// </summary>
internal sealed class DriveConvexQuery : IDisposable
{
  private readonly GameObject _root;
  private readonly Rigidbody _body;
  /// <summary>
  /// Each hull builds its two colliders once; later calls reuse them, keyed by the hull as the
  /// dictionary compares it.
  /// </summary>
  private readonly Dictionary<DriveConvexHull, Shapes> _shapes = new();
  /// <summary>
  /// Colliders only point at these meshes through sharedMesh, so Dispose destroys them separately
  /// from the root.
  /// </summary>
  private readonly List<Mesh> _meshes = new();
  internal DriveConvexQuery()
  {
    // With DontSave the object is left out of saved scenes and is not destroyed on scene load, so
    // only Dispose removes it.
    _root = new GameObject("SPTVFX convex query actor") { hideFlags = HideFlags.HideAndDontSave };
    _body = _root.AddComponent<Rigidbody>();
    // Kinematic and gravity-free so the simulation never moves the body; only Sweep sets its pose.
    _body.isKinematic = true;
    _body.useGravity = false;
  }
  internal MeshCollider Shape(DriveConvexHull hull, bool margin)
  {
    if (!_shapes.TryGetValue(hull, out var shape))
    {
      // The margin collider uses the same hull inflated by .015 units, which gives a slightly
      // larger shape for contact tests.
      shape = new Shapes { Solid = Create(hull, "Body"), Margin = Create(hull.Inflate(.015f), "Contact margin") };
      _shapes.Add(hull, shape);
    }
    return margin ? shape.Margin : shape.Solid;
  }
  private MeshCollider Create(DriveConvexHull hull, string name)
  {
    // Vertices come before triangles in the initializer, because Unity checks triangle indices
    // against the vertex count already set.
    var mesh = new Mesh { name = "SPTVFX convex " + name, vertices = hull.Vertices, triangles = hull.Triangles };
    _meshes.Add(mesh);
    mesh.RecalculateBounds();
    var collider = _root.AddComponent<MeshCollider>();
    // Starting disabled keeps the collider out of the physics scene and out of other queries until
    // Sweep or Penetration switches it on briefly.
    collider.enabled = false;
    collider.convex = true;
    collider.sharedMesh = mesh;
    return collider;
  }
  /// <summary>
  /// The body is posed at origin and rotation, the solid collider is enabled, and SweepTestAll
  /// returns every non-trigger hit along direction up to length. The finally block disables the
  /// collider even if the sweep throws.
  /// </summary>
  internal RaycastHit[] Sweep(DriveConvexHull hull, Vector3 origin, Quaternion rotation, Vector3 direction, float length)
  {
    var shape = Shape(hull, false);
    _body.position = origin;
    _body.rotation = rotation;
    try { shape.enabled = true; return _body.SweepTestAll(direction, length, QueryTriggerInteraction.Ignore); }
    finally { shape.enabled = false; }
  }
  /// <summary>
  /// ComputePenetration takes poses from its arguments, not from the colliders' transforms, so a
  /// cached hull can be tested at any pose. Only a disabled MeshCollider, such as those from Shape,
  /// is enabled for the call and turned off again afterwards. Colliders that were already enabled,
  /// and other collider types, are used as passed.
  /// </summary>
  internal static bool Penetration(Collider shape, Vector3 origin, Quaternion rotation, Collider obstacle, Vector3 position, Quaternion orientation, out Vector3 normal, out float depth)
  {
    var temporary = shape is MeshCollider && !shape.enabled;
    try { if (temporary) shape.enabled = true; return Physics.ComputePenetration(shape, origin, rotation, obstacle, position, orientation, out normal, out depth); }
    finally { if (temporary) shape.enabled = false; }
  }
  public void Dispose()
  {
    // Destroying the root also removes its colliders; Object.Destroy takes effect at the end of
    // the frame.
    if (_root != null) Object.Destroy(_root);
    foreach (var mesh in _meshes) if (mesh != null) Object.Destroy(mesh);
    _meshes.Clear();
    _shapes.Clear();
  }
  private sealed class Shapes { internal MeshCollider Solid; internal MeshCollider Margin; }
}
/// <summary>
/// One float per wheel, with index 0 to 3 meaning FL, FR, RL, RR; Get and Set treat any other index
/// as RR. Blend interpolates each wheel linearly and does not clamp t.
/// </summary>
[Serializable]
public struct DemoDriveWheels
{
  public float FL, FR, RL, RR;
  internal float Get(int i) => i switch { 0 => FL, 1 => FR, 2 => RL, _ => RR };
  internal void Set(int i, float value) { if (i == 0) FL = value; else if (i == 1) FR = value; else if (i == 2) RL = value; else RR = value; }
  internal static DemoDriveWheels Blend(DemoDriveWheels a, DemoDriveWheels b, float t) { return new DemoDriveWheels { FL = a.FL + (b.FL - a.FL) * t, FR = a.FR + (b.FR - a.FR) * t, RL = a.RL + (b.RL - a.RL) * t, RR = a.RR + (b.RR - a.RR) * t }; }
}
/// <summary>
/// Frame times are relative to StartTime, and the last frame's time is the take's length. For
/// StartTime 10 and a last frame at 2.5, EndTime is 12.5; an empty take ends at StartTime.
/// </summary>
[Serializable]
public sealed class DemoDriveTake
{
  public string Name;
  public float StartTime;
  public List<DemoDriveFrame> Frames = new();
  [JsonIgnore] internal float EndTime => StartTime + (Frames.Count == 0 ? 0 : Frames[Frames.Count - 1].Time);
  /// <summary>
  /// Frames are value types, so copying the list gives independent samples.
  /// </summary>
  internal DemoDriveTake Copy() => new() { Name = Name, StartTime = StartTime, Frames = new List<DemoDriveFrame>(Frames) };
}
/// <summary>
/// ActiveTake -1 selects the parked pose instead of a take, as IsVisible and Validate show.
/// </summary>
[Serializable]
public sealed class DemoDriveTrack
{
  public string SourceKey;
  public string SourcePath;
  public string SourceName;
  public int ActiveTake;
  public DemoDriveFrame? Parked;
  public float Acceleration = 7f;
  public float Brake = 11f;
  public float Grip = 1.05f;
  public float SteeringResponse = .18f;
  public float CameraDistance = 6f;
  public DemoDriveTuning Tuning = new();
  public DemoDrivePaint Paint = new();
  public DemoRouteAudio Audio = new() { Enabled = true, Tires = 0f };
  public List<DemoDriveTake> Takes = new();
  /// <summary>
  /// Null when ActiveTake is -1 or outside the list.
  /// </summary>
  [JsonIgnore] internal DemoDriveTake Take => ActiveTake >= 0 && ActiveTake < Takes.Count ? Takes[ActiveTake] : null;
  /// <summary>
  /// MemberwiseClone shares reference fields, so Audio, Tuning and Paint are replaced with their
  /// own copies to keep edits apart. Takes is always a new list; with includeTakes false it stays
  /// empty while ActiveTake keeps its value, so Take returns null on the copy.
  /// </summary>
  internal DemoDriveTrack Copy(bool includeTakes = true)
  {
    var copy = (DemoDriveTrack)MemberwiseClone();
    copy.Audio = Audio.Copy();
    copy.Tuning = Tuning.Copy();
    copy.Paint = Paint.Copy();
    copy.Takes = new List<DemoDriveTake>();
    if (includeTakes) foreach (var take in Takes) copy.Takes.Add(take.Copy());
    return copy;
  }
}
internal static class DriveData
{
  /// <summary>
  /// Validate applies these frame and take limits; Step is the length of one sample at Rate.
  /// </summary>
  internal const int Rate = 60, MaxFrames = 36001, MaxTakes = 8, MaxTotalFrames = 72008; internal const float Step = 1f / Rate;
  /// <summary>
  /// Keeps ActiveTake pointing at the same take when an earlier one is removed. For example, with
  /// three takes and active 2, removing index 0 gives active 1; removing index 2 clamps it to 1.
  /// When the list becomes empty, active becomes -1 if a parked pose exists and 0 otherwise. Parked
  /// mode (-1) is left as it is.
  /// </summary>
  internal static void RemoveTake(DemoDriveTrack drive, int index)
  {
    if (drive == null || index < 0 || index >= drive.Takes.Count) return;
    drive.Takes.RemoveAt(index);
    if (drive.ActiveTake < 0) return;
    if (index < drive.ActiveTake) drive.ActiveTake--;
    drive.ActiveTake = drive.Takes.Count == 0 ? drive.Parked.HasValue ? -1 : 0 : Math.Min(drive.ActiveTake, drive.Takes.Count - 1);
  }
  /// <summary>
  /// Returns the first match in list order: an enabled manual track whose target or drive source
  /// key equals key and whose drive is visible at time.
  /// </summary>
  internal static DemoTimelineTrack FindOwner(List<DemoTimelineTrack> tracks, string key, float time)
  {
    if (tracks == null || key == null) return null;
    foreach (var track in tracks) if (track != null && track.Enabled && IsManual(track) && (track.TargetKey == key || track.Drive.SourceKey == key) && IsVisible(track.Drive, time)) return track;
    return null;
  }
  /// <summary>
  /// With no active take, only parked mode is visible, from the parked frame's time on. A take with
  /// frames is visible from its StartTime with no end cutoff, because Sample holds the last frame.
  /// </summary>
  internal static bool IsVisible(DemoDriveTrack d, float time) => d.Take == null ? d.ActiveTake == -1 && d.Parked.HasValue && time >= d.Parked.Value.Time : d.Take.Frames.Count > 0 && time >= d.Take.StartTime;
  internal static bool IsManual(DemoTimelineTrack track) => track?.Drive != null && track.Route == null;
  /// <summary>
  /// Bounds are inclusive; the Finite check rejects NaN and infinity, which would otherwise slip
  /// past comparisons.
  /// </summary>
  internal static bool Range(float value, float min, float max) => RouteMotionData.Finite(value) && value >= min && value <= max;
  /// <summary>
  /// Shifts the take and the track keys by the same amount, but clamps the new start so the take
  /// stays within 0 to 86400. For example, start 5 with delta -8 becomes start 0, so the applied
  /// delta and the key shift are both -5.
  /// </summary>
  internal static void MoveTake(DemoTimelineTrack track, float delta)
  {
    var take = track.Drive.Take;
    if (take == null || !RouteMotionData.Finite(delta)) return;
    var duration = take.Frames[take.Frames.Count - 1].Time;
    var start = Math.Max(0, Math.Min(86400 - duration, take.StartTime + delta));
    delta = start - take.StartTime;
    take.StartTime = start;
    foreach (var key in track.Keys) key.Time += delta;
  }
  /// <summary>
  /// Each wheel turns by the distance it travels over its radius. The yaw rate times the wheel's
  /// lateral offset is subtracted, so inner and outer wheels differ in a turn, and scale applies to
  /// both offset and radius. With handbrake only indices 0 and 1 (front) advance. For example,
  /// speed 10, no yaw, radius .35, scale 1 and dt 1/60 add about .476.
  /// </summary>
  internal static DemoDriveWheels AdvanceSpin(DemoDriveWheels spin, float speed, float yawRate, Vector3[] centers, float[] radii, float scale, bool handbrake, float dt)
  {
    for (var i = 0; i < 4; i++)
      if (!handbrake || i < 2)
        spin.Set(i, spin.Get(i) + (speed - yawRate * centers[i].x * scale) * dt / (radii[i] * scale));
    return spin;
  }
  /// <summary>
  /// Throws InvalidDataException at the first failed check. Route tracks may not carry takes,
  /// manual tracks need at least one key, and the first key's scale must be uniform. ActiveTake
  /// runs from -1 to Count - 1, except that 0 is accepted when there are no takes.
  /// </summary>
  internal static void Validate(DemoTimelineTrack track)
  {
    var d = track.Drive;
    if (d == null) return;
    if (track.Kind != DemoTrackKind.WorldObject || track.TargetIsLight || track.Route != null && d.Takes?.Count > 0 || string.IsNullOrEmpty(track.TargetKey) || string.IsNullOrEmpty(d.SourceKey) || d.SourceKey == track.TargetKey || d.SourceKey.Length > 4096 || d.SourcePath?.Length > 4096 || d.SourceName?.Length > 512 || !Range(d.Acceleration, 1, 15) || !Range(d.Brake, 2, 25) || !Range(d.Grip, .3f, 2) || !Range(d.SteeringResponse, .05f, 1) || !Range(d.CameraDistance, 3, 15) || track.Keys == null || track.Route == null && track.Keys.Count < 1 || track.Keys.Count > 0 && !RouteMotionData.UniformScale((Vector3)track.Keys[0].Scale) || d.Takes == null || d.Takes.Count > MaxTakes || d.ActiveTake < -1 || d.ActiveTake >= Math.Max(1, d.Takes.Count)) throw new InvalidDataException("Invalid Drive & Record vehicle settings.");
    RouteAudioData.Validate(d.Audio); DemoDriveTuning.Validate(d.Tuning); DemoDrivePaint.Validate(d.Paint);
    var total = 0;
    // The parked frame's time is absolute, up to 86400, while take frames are relative and limited
    // to 601.
    if (d.Parked.HasValue) ValidateFrame(d.Parked.Value, d.Audio, 86400);
    if (d.ActiveTake == -1 && !d.Parked.HasValue) throw new InvalidDataException("Parked vehicle pose is missing.");
    foreach (var take in d.Takes)
    {
      // total grows only once the earlier checks pass, so the condition also caps the combined
      // frame count of all takes at MaxTotalFrames.
      if (take == null || take.Name?.Length > 128 || !Range(take.StartTime, 0, 86400) || take.Frames == null || take.Frames.Count < 1 || take.Frames.Count > MaxFrames || (total += take.Frames.Count) > MaxTotalFrames) throw new InvalidDataException("Invalid or oversized vehicle take.");
      // The -1 sentinel forces the first frame to be exactly 0 and each later frame to be strictly
      // later. Sample's binary search and Blend's division by the gap between frames depend on
      // this.
      var previous = -1f;
      foreach (var frame in take.Frames)
      {
        if (frame.Time <= previous || previous < 0 && frame.Time != 0) throw new InvalidDataException("Invalid vehicle sample order.");
        ValidateFrame(frame, d.Audio, 601);
        previous = frame.Time;
      }
      if (take.EndTime > 86400) throw new InvalidDataException("Vehicle take exceeds project time limits.");
    }
  }
  private static void ValidateFrame(DemoDriveFrame f, DemoRouteAudio audio, float maxTime)
  {
    // Squared quaternion length in double; NaN fails every comparison, so it is checked
    // explicitly, and infinity fails the 1.1 bound.
    var length = (double)f.Rotation.X * f.Rotation.X + (double)f.Rotation.Y * f.Rotation.Y + (double)f.Rotation.Z * f.Rotation.Z + (double)f.Rotation.W * f.Rotation.W;
    // Gear may range from -1 to the number of gear ratios in the audio settings.
    if (!Range(f.Time, 0, maxTime) || !SPTVFXDemoController.FinitePoseVector((Vector3)f.Position) || double.IsNaN(length) || length < .9 || length > 1.1 || !Range(f.Steering, -1.2f, 1.2f) || !Range(f.Speed, -300, 300) || !Range(f.Rpm, 0, 15000) || !Range(f.Throttle, 0, 1) || !Range(f.Slip, 0, 1) || !Range(f.EngineAge, 0, 1000) || f.Gear < -1 || f.Gear > audio.GearRatios.Length) throw new InvalidDataException("Invalid vehicle pose or sample.");
    if (f.TireSqueal.HasValue && !Range(f.TireSqueal.Value, 0, 1)) throw new InvalidDataException("Invalid vehicle tire sound sample.");
    for (var i = 0; i < 4; i++) if (!Range(f.Spin.Get(i), -1e6f, 1e6f) || !Range(f.Suspension.Get(i), -10, 10) || !Range(f.Smoke.Get(i), 0, 1)) throw new InvalidDataException("Invalid vehicle wheel sample.");
  }
  /// <summary>
  /// Starts from a, so fields not interpolated here, such as Gear, come from a, as does TireSqueal
  /// unless both frames have one. t at or above 1 returns b exactly. EngineAge advances by the
  /// elapsed time rather than blending and is capped at 1000.
  /// </summary>
  internal static DemoDriveFrame Blend(DemoDriveFrame a, DemoDriveFrame b, float t)
  {
    t = Math.Max(0, Math.Min(1, t));
    if (t >= 1) return b;
    var f = a;
    f.Time = a.Time + (b.Time - a.Time) * t;
    f.Position = (DemoVector3)((Vector3)a.Position + ((Vector3)b.Position - (Vector3)a.Position) * t);
    f.Rotation = InterpolateRotation(a.Rotation, b.Rotation, t);
    f.Spin = DemoDriveWheels.Blend(a.Spin, b.Spin, t);
    f.Suspension = DemoDriveWheels.Blend(a.Suspension, b.Suspension, t);
    f.Smoke = DemoDriveWheels.Blend(a.Smoke, b.Smoke, t);
    if (a.TireSqueal.HasValue && b.TireSqueal.HasValue) f.TireSqueal = a.TireSqueal.Value + (b.TireSqueal.Value - a.TireSqueal.Value) * t;
    f.Steering = a.Steering + (b.Steering - a.Steering) * t;
    f.Speed = a.Speed + (b.Speed - a.Speed) * t;
    f.Rpm = a.Rpm + (b.Rpm - a.Rpm) * t;
    f.Throttle = a.Throttle + (b.Throttle - a.Throttle) * t;
    f.Slip = a.Slip + (b.Slip - a.Slip) * t;
    f.EngineAge = Math.Min(1000, a.EngineAge + (f.Time - a.Time));
    return f;
  }
  /// <summary>
  /// Before the first frame, and at or after the last, the end frame is held. The search keeps
  /// frames[low].Time ≤ t &lt; frames[high].Time. For frames at 0, 1/60 and 2/60 with t = .025, it
  /// ends at low 1, high 2 and blends with a fraction of .5.
  /// </summary>
  internal static DemoDriveFrame Sample(DemoDriveTake take, double absoluteTime)
  {
    var frames = take.Frames;
    if (frames.Count == 0) return default;
    var t = absoluteTime - take.StartTime;
    if (t <= 0) return frames[0];
    if (t >= frames[frames.Count - 1].Time) return frames[frames.Count - 1];
    var low = 0;
    var high = frames.Count - 1;
    while (high - low > 1)
    {
      var middle = (low + high) / 2;
      if (frames[middle].Time <= t) low = middle;
      else high = middle;
    }
    var before = frames[low];
    var after = frames[high];
    return Blend(before, after, (float)((t - before.Time) / (after.Time - before.Time)));
  }
  /// <summary>
  /// A normalized linear blend. When the dot product is negative, b is negated, since q and -q are
  /// the same rotation, so the blend takes the shorter arc.
  /// </summary>
  internal static DemoQuaternion InterpolateRotation(DemoQuaternion a, DemoQuaternion b, float t)
  {
    double sign = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W < 0 ? -1 : 1;
    var x = a.X + (b.X * sign - a.X) * t;
    var y = a.Y + (b.Y * sign - a.Y) * t;
    var z = a.Z + (b.Z * sign - a.Z) * t;
    var w = a.W + (b.W * sign - a.W) * t;
    var length = Math.Sqrt(x * x + y * y + z * z + w * w);
    return new DemoQuaternion((float)(x / length), (float)(y / length), (float)(z / length), (float)(w / length));
  }
}
/// <summary>
/// Gives each child mesh renderer its own copies of opaque-range materials tagged IgnoreProjector,
/// and switches lighting from lightmaps to blended probes. The _initialized flag lets Initialize
/// run before Awake without doing the work twice. OnDestroy frees only the copies made here.
/// </summary>
[DisallowMultipleComponent]
internal sealed class DriveDecalShield : MonoBehaviour
{
  private readonly List<Material> _owned = new();
  private bool _initialized;
  private void Awake() => Initialize();
  internal void Initialize()
  {
    if (_initialized) return; _initialized = true;
    foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
    {
      // sharedMaterials returns an array copy, so the edited array has to be assigned back.
      var materials = renderer.sharedMaterials;
      var changed = false;
      for (var i = 0; i < materials.Length; i++)
      {
        var source = materials[i];
        // Unity draws queues above 2500 as transparent; those materials are left as shared.
        if (source == null || source.renderQueue > 2500) continue;
        var material = new Material(source) { name = source.name };
        material.SetOverrideTag("IgnoreProjector", "True");
        _owned.Add(material);
        materials[i] = material;
        changed = true;
      }
      if (changed) renderer.sharedMaterials = materials;
      // Index -1 removes baked lightmaps; the probe settings below take over the renderer's
      // lighting.
      renderer.lightmapIndex = -1;
      renderer.realtimeLightmapIndex = -1;
      renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
      renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
    }
  }
  private void OnDestroy()
  {
    foreach (var material in _owned) if (material != null) Object.Destroy(material);
    _owned.Clear();
  }
}
internal struct DrivePadSettings
{
  /// <summary>
  /// The dead zones and curve are clamped again where they are used, in Axis, Trigger and Stick.
  /// </summary>
  internal float SteeringDeadZone, LookDeadZone, TriggerDeadZone, SteeringCurve, LookSpeed;
  internal bool InvertLookY;
  internal static DrivePadSettings Default => new()
  {
    // These values suppress stick/trigger resting noise while preserving the full positive
    // range after the dead-zone remap.
    SteeringDeadZone = .15f, LookDeadZone = .18f, TriggerDeadZone = .05f,
    // A modest expo response maps a small stick movement to small wheel travel and gives
    // larger commands more authority.
    SteeringCurve = 1.35f, LookSpeed = 120
  };
}
// Prefers XInput 1.4 and falls back to XInput 9.1.0 when it is missing.
internal static class DriveXInput
{
  /// <summary>
  /// Sequential layout puts Packet first and the pad data after it, the order in which the native
  /// XInputGetState fills the struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct State
  {
    internal uint Packet;
    internal DrivePadRaw Pad;
  }
  /// <summary>
  /// Loaded from System32 only.
  /// </summary>
  [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint GetState14(uint index, out State state);

  [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern uint GetState910(uint index, out State state);

  /// <summary>
  /// Shared by every caller: 0 untried, 1 using 1.4, 2 using 9.1.0, -1 neither library found.
  /// </summary>
  private static int _api;
  internal static string Backend => _api < 0 ? "Unavailable" : _api == 2 ? "XInput 9.1.0" : "XInput 1.4";
  /// <summary>
  /// Slots 0 to 3. A nonzero return code means no pad is there and gives false. After 1.4 fails to
  /// load, later calls go straight to 9.1.0. If that fails too, _api becomes -1 and later calls
  /// return false without probing.
  /// </summary>
  internal static bool Read(int slot, out DrivePadRaw pad)
  {
    pad = default;
    if (_api < 0 || slot < 0 || slot > 3) return false;
    if (_api != 2)
    {
      try
      {
        var code = GetState14((uint)slot, out var state); _api = 1;
        if (code != 0) return false; pad = state.Pad; return true;
      }
      catch (DllNotFoundException) { _api = 2; }
      catch (EntryPointNotFoundException) { _api = 2; }
    }
    try
    {
      var code = GetState910((uint)slot, out var state);
      if (code != 0) return false; pad = state.Pad; return true;
    }
    catch (DllNotFoundException) { _api = -1; return false; }
    catch (EntryPointNotFoundException) { _api = -1; return false; }
  }
}
/// <summary>
/// Poll runs once per frame and clears its outputs first. Input is published only once Ready, which
/// needs one all-neutral sample after connecting, refocusing, or changing slot. Pressed holds the
/// buttons that went down since the previous published sample.
/// </summary>
internal sealed class DriveGamepad
{
  private readonly DrivePadRead _read;
  private DrivePadButton _previous;
  /// <summary>
  /// Countdown in seconds until the next slot scan.
  /// </summary>
  private double _retry;
  internal float Steer, Throttle, Brake;
  internal Vector2 Look;
  internal bool Connected { get; private set; }
  internal bool Ready { get; private set; }
  internal bool Disconnected { get; private set; }
  internal bool Activity => Ready && (Steer != 0 || Throttle != 0 || Brake != 0 || Look.sqrMagnitude > 0 || Buttons != 0);
  /// <summary>
  /// 1-based XInput slot, or 0 when none is selected.
  /// </summary>
  internal int Slot => _selected + 1;
  internal DrivePadButton Buttons { get; private set; }
  internal DrivePadButton Pressed { get; private set; }
  private int _selected = -1;
  /// <summary>
  /// Last selection seen; -1 forces a reset on the first Poll.
  /// </summary>
  private int _setting = -1;
  /// <summary>
  /// The reader can be injected; without one, DriveXInput.Read is used.
  /// </summary>
  internal DriveGamepad(DrivePadRead read = null) { _read = read ?? DriveXInput.Read; }
  internal void RequireNeutral()
  {
    // Entering Drive & Record must not act on a held button or pre-latched driver intent. Require
    // at least one neutral sample first; subsequent pressed/held states then report correctly.
    Ready = false; _previous = DrivePadButton.None; Clear();
  }
  private void Clear() { Steer = Throttle = Brake = 0; Look = Vector2.zero; Buttons = Pressed = (DrivePadButton)0; }
  /// <summary>
  /// Held needs every bit of binding held; Down also needs at least one of those bits newly pressed
  /// in this sample.
  /// </summary>
  internal bool Held(DrivePadButton binding) => Ready && binding != 0 && (Buttons & binding) == binding;
  internal bool Down(DrivePadButton binding) => Held(binding) && (Pressed & binding) != 0;
  internal bool Down(DrivePadAction action) => Down(DriveControllerConfig.Button(action));
  internal void Poll(double dt, bool enabled, int selection, bool focused, DrivePadSettings settings)
  {
    // Disconnected is a one-poll flag, set only on the poll where a connected pad is lost or input
    // is disabled.
    Disconnected = false; Clear();
    var wasConnected = Connected;
    // 0 means Automatic, and 1 to 4 pick a slot.
    selection = Math.Max(0, Math.Min(4, selection));
    if (_setting != selection)
    {
      _setting = selection; _selected = -1; Connected = false; _retry = 0; RequireNeutral();
    }
    if (!enabled)
    {
      Disconnected = wasConnected; Connected = false; _selected = -1; _retry = 0; RequireNeutral(); return;
    }
    var pad = default(DrivePadRaw);
    var read = false;
    // Keep reading a connected slot every frame, but throttle the scan for an unavailable
    // device instead of probing the controllers on every render frame.
    if (_selected >= 0)
    {
      read = _read(_selected, out pad);
      if (!read) { _selected = -1; Connected = false; Disconnected = wasConnected; _retry = 0; RequireNeutral(); }
    }
    // Each poll counts down at most .1 s, so the .75 s delay spans at least eight polls. A lost
    // pad leaves _retry at 0, so the rescan runs in the same poll.
    _retry -= Math.Max(0, Math.Min(.1, dt));
    if (!read && _retry <= 0)
    {
      // Automatic selects the first connected XInput slot in ascending order; a numbered
      // selection probes only its own slot. A failed search schedules another after a short delay.
      var first = selection == 0 ? 0 : selection - 1;
      var last = selection == 0 ? 3 : first;
      for (var i = first; i <= last; i++)
        if (_read(i, out pad)) { _selected = i; read = true; RequireNeutral(); break; }
      _retry = .75;
    }
    Connected = read;
    if (!read) { RequireNeutral(); return; }
    var steering = Axis(pad.LeftX, settings.SteeringDeadZone, settings.SteeringCurve);
    var accelerator = Trigger(pad.RightTrigger, settings.TriggerDeadZone);
    var brake = Trigger(pad.LeftTrigger, settings.TriggerDeadZone);
    var look = Stick(pad.RightX, pad.RightY, settings.LookDeadZone);
    // Without focus the computed values are dropped, and neutral is required again once focus
    // returns.
    if (!focused) { RequireNeutral(); return; }
    if (!Ready)
    {
      // A just-opened game may have a pre-held trigger/button or a nonzero deadzone-crossing stick.
      if (pad.Buttons != 0 || steering != 0 || accelerator != 0 || brake != 0 || look.sqrMagnitude > 0) return;
      Ready = true; _previous = DrivePadButton.None;
    }
    Steer = steering; Throttle = accelerator; Brake = brake; Look = look;
    if (settings.InvertLookY) Look = new Vector2(Look.x, -Look.y);
    // _previous was reset when Ready was set, so buttons in the first published sample count as
    // pressed.
    Buttons = pad.Buttons; Pressed = pad.Buttons & ~_previous; _previous = pad.Buttons;
  }
  /// <summary>
  /// Negative values divide by 32768 and positive by 32767, so both extremes map to ±1. The value
  /// is remapped past the dead zone, then raised to the curve power. For example, 16384 with dead
  /// zone .15 and curve 1.35 gives (.500 - .15) / .85 ≈ .412, then ≈ .30.
  /// </summary>
  internal static float Axis(short value, float deadZone, float curve = 1) { var raw = value / (value < 0 ? 32768f : 32767f); var magnitude = Math.Abs(raw); deadZone = DriveMath.Clamp(deadZone, 0, .9f); curve = DriveMath.Clamp(curve, .5f, 3); return magnitude <= deadZone ? 0 : Math.Sign(raw) * (float)Math.Pow((magnitude - deadZone) / (1 - deadZone), curve); }
  /// <summary>
  /// For example, 128 with dead zone .05 gives (.502 - .05) / .95 ≈ .476; results are clamped to
  /// 0..1.
  /// </summary>
  internal static float Trigger(byte value, float deadZone) => DriveMath.Clamp((value / 255f - DriveMath.Clamp(deadZone, 0, .9f)) / (1 - DriveMath.Clamp(deadZone, 0, .9f)), 0, 1);
  /// <summary>
  /// The dead zone is radial, so direction is kept. Magnitude is capped at 1 before the remap, so
  /// diagonals that exceed 1 still top out at full deflection.
  /// </summary>
  internal static Vector2 Stick(short x, short y, float deadZone) { var raw = new Vector2(x / (x < 0 ? 32768f : 32767f), y / (y < 0 ? 32768f : 32767f)); var m = raw.magnitude; deadZone = DriveMath.Clamp(deadZone, 0, .9f); return m <= deadZone ? Vector2.zero : raw / m * ((Math.Min(1, m) - deadZone) / (1 - deadZone)); }
  // The gamepad and keyboard contribute throttle/brake independently. Pad steering applies
  // only while keyboard steering is neutral.
  internal static DriveInput Merge(DriveInput keyboard, DriveGamepad pad, DrivePadButton handbrake)
  {
    // A pad that is not Ready leaves keyboard input untouched.
    if (!pad.Ready) return keyboard;
    keyboard.Throttle = Math.Max(keyboard.Throttle, pad.Throttle); keyboard.Brake = Math.Max(keyboard.Brake, pad.Brake);
    if (Math.Abs(keyboard.Steer) < .001f) keyboard.Steer = pad.Steer;
    keyboard.Handbrake |= pad.Held(handbrake); return keyboard;
  }
  /// <summary>
  /// Look scaled by LookSpeed per second, with dt capped at .1. For example, full right stick at dt
  /// 1/60 gives 2.
  /// </summary>
  internal Vector2 LookDelta(DrivePadSettings settings, float dt)
  {
    if (!Ready) return Vector2.zero;
    return Look * settings.LookSpeed * DriveMath.Clamp(dt, 0, .1f);
  }
}
/// <summary>
/// Disabling the pad or any keyboard activity clears both flags. A disconnect while the pad owns
/// input sets Paused, which clears once the pad is Ready again after a neutral sample. Any pad
/// activity marks it InUse.
/// </summary>
internal sealed class DrivePadOwnership
{
  internal bool InUse { get; private set; }
  internal bool Paused { get; private set; }
  internal void Update(DriveGamepad pad, bool enabled, bool keyboardActive)
  {
    // A real disconnect transition pauses a pad that owned input. It does not latch merely
    // because Windows has no controller; the next Automatic scan may select another slot.
    if (!enabled || keyboardActive) { InUse = false; Paused = false; return; }
    if (pad.Disconnected && InUse) Paused = true;
    if (Paused && pad.Ready) Paused = false;
    if (pad.Activity) InUse = true;
  }
}
internal sealed class DriveHandling
{
  /// <summary>
  /// Persists between Steering calls, in radians per second.
  /// </summary>
  internal float RackVelocity;
  // Column rates in degrees per second; RackRate divides them by the steering ratio.
  internal const float ColumnTurnRate = 720, ColumnReturnRate = 2160;
  /// <summary>
  /// The ratio is floored at 1. For example, a request of 900 with ratio 15 while turning gives
  /// min(900, 720 / 15) = 48.
  /// </summary>
  internal static float RackRate(float requested, float ratio, bool returning) => Math.Min(requested, (returning ? ColumnReturnRate : ColumnTurnRate) / Math.Max(1f, ratio));
  /// <summary>
  /// Direct mode moves at a constant rate and resets the rack velocity. Otherwise the command is
  /// twelve times the remaining error, clamped to ±rate. For example, 48 degrees per second gives
  /// rate .838, and a .2 error asks for 2.4, clamped to .838.
  /// </summary>
  internal float Steering(float angle, float target, float degreesPerSecond, bool direct, float dt)
  {
    var rate = degreesPerSecond * (float)Math.PI / 180;
    if (direct) { RackVelocity = 0; return DriveMath.Move(angle, target, rate * dt); }
    // The rack velocity eases toward a clamped command; a command against the current motion
    // is followed twice as fast.
    var command = DriveMath.Clamp((target - angle) * 12, -rate, rate);
    var oldVelocity = RackVelocity;
    var responseScale = RackVelocity * (target - angle) < 0 ? 24 : 12;
    RackVelocity = DriveMath.Move(RackVelocity, command, rate * responseScale * dt);
    RackVelocity = DriveMath.Clamp(RackVelocity, -rate, rate);
    // Averages the old and new velocities (trapezoidal step).
    var next = angle + ((oldVelocity + RackVelocity) * .5f) * dt;
    // Integration can overshoot the target across one long step; settle at the target instead.
    if ((target - angle) * (target - next) <= 0)
    {
      RackVelocity = 0;
      return target;
    }
    return next;
  }

  // Damps excessive yaw velocity after the physics step while the car is upright and grounded.
  internal static void CatchYaw(DriveSimulation sim, DemoDriveTrack settings, DriveInput input, float dt)
  {
    // Skipped under direct handling, during righting, below 3 forward speed, or when the car's up
    // axis tilts more than about 45.6 degrees (up.y < .7).
    if (settings.Tuning.DirectHandling || sim.Righting.Active || sim.LongSpeed < 3 || (sim.Body.Rotation * Vector3.up).y < .7f) return;
    var grounded = 0; foreach (var w in sim.Wheels) if (w.Contact && w.Load > 0) grounded++;
    if (grounded < 2) return;
    var local = DriveMath.Inverse(sim.Body.Rotation) * sim.Body.AngularVelocity;
    // Sideslip angle from lateral velocity over forward speed, with the forward speed floored at 2
    // to avoid blowing up at low speed.
    var sideslip = (float)Math.Atan2(Vector3.Dot(sim.Body.Velocity, sim.Body.Rotation * Vector3.right), Math.Max(2, sim.LongSpeed));
    var yaw = DriveTireResponse.Smooth(-input.Steer * local.y / .4f);
    var counter = (1 - Math.Abs(input.Steer)) * (1 - DriveTireResponse.Smooth((Math.Abs(sideslip) - .18f) / .25f));
    var rack = DriveTireResponse.Smooth(Math.Abs(sim.Handling.RackVelocity) / 1.5f);
    // Yaw that keeps rotating against the sideslip adds to the entry term, so large slip still
    // gets damped when the steering command is near neutral.
    var aftExcess = Math.Max(0, -Math.Sign(sideslip) * local.y);
    var entry = DriveTireResponse.Smooth((Math.Abs(sideslip) + aftExcess * .2f - .45f) / .45f);
    var strength = Math.Max((1.25f * yaw + .65f * counter) * rack, Math.Max(input.Handbrake ? .8f : 0, entry * 1.6f));
    // Divides the yaw rate instead of subtracting from it, so it shrinks but never reverses. For
    // example, strength 1.6 at dt 1/60 divides by about 1.027.
    local.y /= 1 + strength * dt;
    sim.Body.AngularVelocity = sim.Body.Rotation * local;
  }
}
