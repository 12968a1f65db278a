/*
 * Holds the saved data for pose actors, each tied by id to a source actor, with an optional
 * weapon, animation clips and a pose animation, plus the checks that reject malformed project data
 * before it is used. PoseActorData validates actor lists and the actor-pose tracks that target
 * them, and writes tracks plus actors to JSON as authoring history. PoseGizmoGraphic is a UI
 * graphic that collects line, ring and dot strokes and meshes them with feathered edges. It also
 * turns left-button presses and drags on strokes that carry a handle id into callbacks.
 * PoseLimbMath solves a two-bone limb toward a target and pole, and PoseUpscalerHistory uses
 * reflection to reset the frame counter and history textures of a camera's FSR2 and FSR3 upscaler
 * wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// The live scene object of a pose actor: its root, whose world matrix is the actor's current
    /// pose.
    /// </summary>
    internal sealed class DemoPoseActorView
    {
        internal Transform Root;
        /// <summary>
        /// Unity's overloaded null check also treats a destroyed Root as null, so a destroyed
        /// visual reads as the identity matrix instead of throwing.
        /// </summary>
        internal Matrix4x4 Pose => Root != null ? Root.localToWorldMatrix : Matrix4x4.identity;
    }

    /// <summary>
    /// Serialized pose actor record; PoseActorData.Validate requires an Id starting with "pose:" of
    /// at most 100 chars, a non-blank Name up to 200 chars, and a SourceActorId that names one of
    /// the given sources or the embedded Appearance.
    /// </summary>
    [Serializable]
    public sealed class DemoPoseActor
    {
        public string Id, Name, SourceActorId, WeaponItemId, WeaponTemplate;
        /// <summary>
        /// Must be present and Standalone for the actor to validate; Position, Rotation and Scale
        /// below read from it, and its WeaponKey is required whenever WeaponTemplate is set.
        /// </summary>
        public DemoActorPoseState BasePose;
        public bool ShowWeapon = true, HideSource, EquipmentLights;
        /// <summary>
        /// Every component must be finite and above zero, per PoseAnimationData.Validate.
        /// </summary>
        public DemoVector3 WeaponScale = (DemoVector3)Vector3.one;
        /// <summary>
        /// Up to 2048 parts, each with a unique non-empty Path of at most 4096 chars and finite
        /// local position, scale and rotation.
        /// </summary>
        public List<DemoBonePose> WeaponParts = new List<DemoBonePose>();
        public List<ActorAnimationPlacement> AnimationClips = new List<ActorAnimationPlacement>();
        /// <summary>
        /// Optional; when set it is checked by PoseAnimationData.Validate and must carry a
        /// standalone ReferencePose.
        /// </summary>
        public DemoPoseAnimation Animation;
        /// <summary>
        /// Optional portable definition; when set, its Id must equal SourceActorId, ProfileJson
        /// must be non-empty and at most 4194304 chars, and Loadout may hold at most 2048 entries.
        /// </summary>
        public DemoActorDefinition Appearance;
        /// <summary>
        /// Runtime links to the actor's scene visual, filled in by the demo controller while the
        /// visual exists; never saved, and not carried over by Copy.
        /// </summary>
        [JsonIgnore] internal GameObject Weapon;
        [JsonIgnore] internal Dictionary<string, Transform> BoneMap = new Dictionary<string, Transform>(StringComparer.Ordinal);
        [JsonIgnore] internal DemoPoseActorView Visual;
        /// <summary>
        /// The authored placement of the base pose; the origin when the actor has no base pose.
        /// </summary>
        [JsonIgnore] internal Vector3 Position => BasePose != null ? (Vector3)BasePose.Position : Vector3.zero;
        [JsonIgnore] internal Quaternion Rotation => BasePose != null ? (Quaternion)BasePose.Rotation : Quaternion.identity;
        [JsonIgnore] internal float Scale => BasePose != null ? BasePose.Scale : 1f;
        /// <summary>
        /// BasePose, Animation and each clip placement go through their own Copy, Appearance is
        /// cloned by a JSON round trip, and WeaponParts gets a new list holding the same elements.
        /// </summary>
        internal DemoPoseActor Copy()
        {
            return new DemoPoseActor
            {
                Id = Id,
                Name = Name,
                SourceActorId = SourceActorId,
                WeaponItemId = WeaponItemId,
                WeaponTemplate = WeaponTemplate,
                ShowWeapon = ShowWeapon,
                HideSource = HideSource,
                EquipmentLights = EquipmentLights,
                BasePose = BasePose == null ? null : BasePose.Copy(),
                WeaponScale = WeaponScale,
                WeaponParts = WeaponParts == null ? new List<DemoBonePose>() : new List<DemoBonePose>(WeaponParts),
                AnimationClips = AnimationClips == null ? new List<ActorAnimationPlacement>() : AnimationClips.Select(c => c.Copy()).ToList(),
                Animation = Animation == null ? null : Animation.Copy(),
                Appearance = Appearance == null ? null : JsonConvert.DeserializeObject<DemoActorDefinition>(JsonConvert.SerializeObject(Appearance))
            };
        }
    }
    /// <summary>
    /// Shape of one authoring-history snapshot as written by SerializeHistory and read back by
    /// ReadHistory; PoseActors stays null when the snapshot is a bare track array.
    /// </summary>
    internal sealed class DemoAuthoringHistory { public List<DemoTimelineTrack> Tracks; public List<DemoPoseActor> PoseActors; }
    internal static class PoseActorData
    {
        /// <summary>
        /// Upper bound on pose actors per project; Validate throws above it.
        /// </summary>
        internal const int MaxActors = 64;
        /// <summary>
        /// A null list yields an empty one, so callers always get a list back.
        /// </summary>
        internal static List<DemoPoseActor> Copy(List<DemoPoseActor> actors) { return actors == null ? new List<DemoPoseActor>() : actors.Select(a => a.Copy()).ToList(); }
        /// <summary>
        /// Throws InvalidDataException on the first bad actor. A null actor list passes, but a
        /// non-null list with a null sources list always fails, since sources != null is part of
        /// the identity test.
        /// </summary>
        internal static void Validate(List<DemoPoseActor> actors, List<DemoActorDefinition> sources)
        {
            if (actors == null) return;
            if (actors.Count > MaxActors) throw new InvalidDataException("Too many pose actors in this project.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var actor in actors)
            {
                // One combined test covers several checks. It checks the Id's prefix and length,
                // and its uniqueness across the list, where ids.Add rejects a repeat. It checks
                // the Name, and requires a source match either among sources or through the
                // embedded Appearance. It then requires that the Id does not clash with a source
                // id and that BasePose exists and is Standalone. Short-circuiting means ids.Add
                // only records ids whose earlier checks passed.
                bool valid = actor != null && !string.IsNullOrEmpty(actor.Id) && actor.Id.StartsWith("pose:", StringComparison.Ordinal) && actor.Id.Length <= 100
                    && ids.Add(actor.Id) && !string.IsNullOrWhiteSpace(actor.Name) && actor.Name.Length <= 200
                    && sources != null && (sources.Any(s => s != null && s.Id == actor.SourceActorId) || actor.Appearance?.Id == actor.SourceActorId)
                    && !(sources.Any(s => s != null && s.Id == actor.Id) || actor.BasePose == null || !actor.BasePose.Standalone);
                if (!valid) throw new InvalidDataException("Invalid pose actor identity, source or base pose.");
                // BasePose is known to be non-null here, since the identity test rejects a missing
                // one.
                SPTVFXDemoBinary.ValidateActorPose(actor.BasePose);
                if (actor.Appearance != null)
                {
                    if (actor.Appearance.Id != actor.SourceActorId || string.IsNullOrEmpty(actor.Appearance.ProfileJson) || actor.Appearance.ProfileJson.Length > 4194304
                        || actor.Appearance.Loadout?.Count > 2048) throw new InvalidDataException("Invalid portable actor appearance.");
                }
                // Both readers run whether or not Appearance is null, after the size checks above.
                DriverAppearanceData.Read(actor.Appearance);
                ImportedActorData.Read(actor.Appearance);
                PoseAnimationData.Validate(actor);
                ActorAnimationData.ValidatePlacements(actor.AnimationClips);
                // A weapon template needs the base pose's WeaponKey; BasePose is non-null here, so
                // only the key itself is checked.
                if (!string.IsNullOrEmpty(actor.WeaponTemplate) && string.IsNullOrEmpty(actor.BasePose.WeaponKey)) throw new InvalidDataException("Pose actor weapon has no stable key.");
            }
        }
        /// <summary>
        /// Every non-null track's attachment and route data are checked before the early return, so
        /// those checks run even with no pose actors. Then each ActorPose track aimed at a pose
        /// actor's Id must have only non-null keys whose ActorPose is Standalone and valid.
        /// ActorPose tracks aimed at other targets, or with null Keys, are not checked here.
        /// </summary>
        internal static void ValidateTracks(List<DemoPoseActor> actors, List<DemoTimelineTrack> tracks)
        {
            if (tracks != null) foreach (var track in tracks) if (track != null) ActorAttachmentData.Validate(track);
            if (tracks != null) foreach (var track in tracks) if (track != null) RouteMotionData.Validate(track);
            if (actors == null || actors.Count == 0 || tracks == null) return;
            foreach (var track in tracks)
            {
                if (track == null || track.Kind != DemoTrackKind.ActorPose || track.Keys == null || !actors.Any(a => a.Id == track.TargetKey)) continue;
                foreach (var key in track.Keys) if (key?.ActorPose == null || !key.ActorPose.Standalone) throw new InvalidDataException("An independent actor key must contain an absolute pose.");
                    else SPTVFXDemoBinary.ValidateActorPose(key.ActorPose);
            }
        }
        /// <summary>
        /// Compact JSON object with Tracks and PoseActors properties; ReadHistory reverses it.
        /// </summary>
        internal static string SerializeHistory(List<DemoTimelineTrack> tracks, List<DemoPoseActor> actors)
        {
            return JsonConvert.SerializeObject(new DemoAuthoringHistory { Tracks = tracks, PoseActors = actors }, Formatting.None);
        }
        /// <summary>
        /// Input whose first non-blank character is "[" is read as a bare list of tracks, with
        /// PoseActors left null; anything else is read as a full DemoAuthoringHistory object. A
        /// null string throws from TrimStart.
        /// </summary>
        internal static DemoAuthoringHistory ReadHistory(string json)
        {
            return json.TrimStart().StartsWith("[", StringComparison.Ordinal) ? new DemoAuthoringHistory { Tracks = JsonConvert.DeserializeObject<List<DemoTimelineTrack>>(json) }
                : JsonConvert.DeserializeObject<DemoAuthoringHistory>(json);
        }
    }
    /// <summary>
    /// Settings for playing a clip on a pose actor; Validate limits Clip to 1..512 chars, Start to
    /// 0..86400, Speed to 0.05..4 and Offset to ±86400, and requires a standalone ReferencePose.
    /// </summary>
    [Serializable]
    public sealed class DemoPoseAnimation
    {
        public string Clip;
        public bool Enabled = true, Loop = true;
        public float Start, Speed = 1f, Offset;
        public DemoActorPoseState ReferencePose;
        internal DemoPoseAnimation Copy()
        {
            return new DemoPoseAnimation { Clip = Clip, Enabled = Enabled, Loop = Loop, Start = Start, Speed = Speed, Offset = Offset, ReferencePose = ReferencePose == null ? null : ReferencePose.Copy() };
        }
    }
    internal static class PoseAnimationData
    {
        /// <summary>
        /// Maps timeline time to clip time. Time before start holds at start, elapsed time is
        /// scaled by speed and shifted by offset, then clamped to [0, length], or wrapped into [0,
        /// length) when looping. Example: time 5, start 1, speed 2, offset .5, length 4 gives raw
        /// 8.5, which loops to 0.5 or clamps to 4. A non-positive, NaN or infinite length yields 0.
        /// </summary>
        internal static double SampleTime(double time, double start, double speed, double offset, double length, bool loop)
        {
            if (length <= 0 || double.IsNaN(length) || double.IsInfinity(length)) return 0;
            double raw = Math.Max(0, time - start) * speed + offset;
            if (!loop) return Math.Max(0, Math.Min(length, raw));
            // Adding length before the second modulo brings a negative raw into range: raw -3 with
            // length 4 gives (-3 + 4) % 4 = 1.
            return ((raw % length) + length) % length;
        }
        /// <summary>
        /// Throws InvalidDataException for a bad weapon scale or part, or for out-of-range
        /// animation settings; an actor without Animation only has its weapon checked.
        /// </summary>
        internal static void Validate(DemoPoseActor actor)
        {
            if (!SPTVFXDemoController.FinitePoseVector(actor.WeaponScale) || actor.WeaponScale.X <= 0 || actor.WeaponScale.Y <= 0 || actor.WeaponScale.Z <= 0)
                throw new InvalidDataException("Invalid pose weapon scale.");
            if (actor.WeaponParts?.Count > 2048) throw new InvalidDataException("Pose weapon exceeds the part limit.");
            var paths = new HashSet<string>(StringComparer.Ordinal);
            if (actor.WeaponParts != null) foreach (var p in actor.WeaponParts)
            {
                if (string.IsNullOrEmpty(p.Path) || p.Path.Length > 4096 || !paths.Add(p.Path)
                  || !SPTVFXDemoController.FinitePoseVector(p.LocalPosition) || !SPTVFXDemoController.FinitePoseVector(p.LocalScale)
                  || !Finite(p.LocalRotation.X) || !Finite(p.LocalRotation.Y) || !Finite(p.LocalRotation.Z) || !Finite(p.LocalRotation.W))
                    throw new InvalidDataException("Invalid pose weapon part.");
            }
            var a = actor.Animation;
            if (a == null) return;
            if (string.IsNullOrEmpty(a.Clip) || a.Clip.Length > 512 || !Finite(a.Start) || a.Start < 0 || a.Start > 86400 || !Finite(a.Speed)
                || a.Speed < .05f || a.Speed > 4 || !Finite(a.Offset) || Math.Abs(a.Offset) > 86400 || a.ReferencePose == null || !a.ReferencePose.Standalone)
                throw new InvalidDataException("Invalid pose animation settings.");
            SPTVFXDemoBinary.ValidateActorPose(a.ReferencePose);
        }
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
    }
    /// <summary>
    /// A UI graphic that draws its own vector strokes and works as a handle widget. Strokes with a
    /// non-negative Handle can be picked, hovered (Hover) or dragged (Active), and left-button
    /// pointer events become Press, Begin, Drag and End callbacks carrying the picked handle id.
    /// </summary>
    internal sealed class PoseGizmoGraphic : MaskableGraphic, IPointerDownHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Kind 0 is a line from A to B, 1 a ring at A of Radius and Width, 2 a filled dot at A of
        /// Radius; Handle -1 marks a stroke that cannot be picked.
        /// </summary>
        private struct Stroke { public Vector2 A, B; public Color Color; public float Width, Radius; public int Handle, Kind; }
        private readonly List<Stroke> _strokes = new List<Stroke>(1024);
        internal System.Action<int, Vector2> Press, Begin;
        internal System.Action<Vector2> Drag;
        internal System.Action End;
        /// <summary>
        /// Handle under the last left press, or -1; Begin only fires when it is set.
        /// </summary>
        private int _pressed = -1;
        /// <summary>
        /// Both are set from outside, and Active also by OnBeginDrag; a stroke whose Handle equals
        /// either is drawn lightened 55% toward white.
        /// </summary>
        internal int Hover = -1, Active = -1;
        /// <summary>
        /// Width of the soft alpha edge in screen pixels; OnPopulateMesh divides it by the canvas
        /// scale.
        /// </summary>
        internal float FeatherPixels = 1.15f;
        internal const int CenterHandle = 1000, AxisHandle = 1001;
        /// <summary>
        /// Handles at or above this id count as transform handles, which Pick tries first with a
        /// tighter radius; with the default, CenterHandle and AxisHandle both qualify.
        /// </summary>
        internal int TransformHandleStart = 1000;
        /// <summary>
        /// Clear and the Line, Circle and Dot adders only edit the stroke list; the mesh changes
        /// after a rebuild, such as the one Configure requests with SetVerticesDirty.
        /// </summary>
        internal void Clear() { _strokes.Clear(); }
        /// <summary>
        /// Humanoid roles in the mapping window's row order; Configure's selected index counts in
        /// this list.
        /// </summary>
        internal static readonly string[] HumanoidRoleOrder =
        {
            "hips", "spine", "head", "lupperarm", "lforearm", "lpalm", "rupperarm",
            "rforearm", "rpalm", "lthigh", "lcalf", "lfoot", "rthigh", "rcalf", "rfoot"
        };
        /// <summary>
        /// Parent-to-child role paths drawn as bones; a segment is skipped when either end role is
        /// unmapped.
        /// </summary>
        private static readonly string[][] HumanoidChains =
        {
            new[] { "hips", "spine", "head" },
            new[] { "spine", "lupperarm", "lforearm", "lpalm" }, new[] { "spine", "rupperarm", "rforearm", "rpalm" },
            new[] { "hips", "lthigh", "lcalf", "lfoot" }, new[] { "hips", "rthigh", "rcalf", "rfoot" }
        };
        /// <summary>
        /// Draws a mapped humanoid rest skeleton seen along the basis' forward axis, fitted into
        /// this rect: bones between mapped roles, a dot per mapped joint coloured by side, and a
        /// ring around the joint of the selected role.
        /// </summary>
        internal void Configure(Dictionary<string, int> map, Vector3[] positions, int selected,
            (Vector3 Right, Vector3 Up, Vector3 Forward) basis, Color left, Color right, Color center)
        {
            Clear();
            var points = new Dictionary<string, Vector2>();
            // Each joint is projected onto the basis' Right and Up axes, dropping depth; map
            // entries whose index falls outside positions are ignored.
            foreach (var pair in map)
                if (pair.Value >= 0 && pair.Value < positions.Length)
                    points[pair.Key] = new Vector2(Vector3.Dot(positions[pair.Value], basis.Right), Vector3.Dot(positions[pair.Value], basis.Up));
            if (points.Count > 0)
            {
                Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
                foreach (var point in points.Values) { min = Vector2.Min(min, point); max = Vector2.Max(max, point); }
                Rect area = rectTransform.rect;
                // A 16-unit margin; one scale for both axes keeps the body's proportions.
                float fit = Mathf.Min((area.width - 32f) / Mathf.Max(.0001f, max.x - min.x), (area.height - 32f) / Mathf.Max(.0001f, max.y - min.y));
                Vector2 middle = (min + max) * .5f;
                // Centres the bounds' midpoint on the rect centre; the keys are copied first
                // because the dictionary is written while looping.
                foreach (var key in new List<string>(points.Keys)) points[key] = area.center + (points[key] - middle) * fit;
                // Roles are sided by their first letter only, so any role starting with "l" or "r"
                // gets that side's colour.
                Color Side(string role) => role.StartsWith("l") ? left : role.StartsWith("r") ? right : center;
                foreach (var chain in HumanoidChains)
                    for (int i = 1; i < chain.Length; i++)
                        if (points.TryGetValue(chain[i - 1], out var a) && points.TryGetValue(chain[i], out var b))
                            Line(a, b, Color.Lerp(Side(chain[i]), Color.black, .35f), 2f);
                foreach (var pair in points) Dot(pair.Value, 3.5f, Side(pair.Key));
                // The selection ring and every other stroke Configure adds use handle -1, so they
                // are never picked.
                if (selected >= 0 && selected < HumanoidRoleOrder.Length && points.TryGetValue(HumanoidRoleOrder[selected], out var chosen))
                    Circle(chosen, 8f, Color.white, 2f, -1);
            }
            SetVerticesDirty();
        }
        internal void Line(Vector2 a, Vector2 b, Color color, float width = 2f, int handle = -1)
        { _strokes.Add(new Stroke { A = a, B = b, Color = color, Width = width, Handle = handle }); }
        internal void Circle(Vector2 center, float radius, Color color, float width, int handle)
        { _strokes.Add(new Stroke { A = center, Radius = radius, Color = color, Width = width, Handle = handle, Kind = 1 }); }
        internal void Dot(Vector2 center, float radius, Color color, int handle = -1)
        { _strokes.Add(new Stroke { A = center, Radius = radius, Color = color, Handle = handle, Kind = 2 }); }
        /// <summary>
        /// Transform handles win whenever one lies within 6 units (36 squared); otherwise other
        /// handles are tried within 10 units (100 squared). Returns -1 when nothing is close
        /// enough.
        /// </summary>
        internal int Pick(Vector2 local)
        {
            int picked = Pick(local, true, 36f);
            return picked >= 0 ? picked : Pick(local, false, 100f);
        }
        /// <summary>
        /// Scans the strokes of the chosen group for the smallest squared distance below
        /// radiusSquared; on an exact tie the higher handle id wins.
        /// </summary>
        private int Pick(Vector2 local, bool transforms, float radiusSquared)
        {
            float best = radiusSquared; int picked = -1;
            foreach (var s in _strokes)
            {
                if (s.Handle < 0 || (s.Handle >= TransformHandleStart) != transforms) continue;
                float d;
                // For a ring the distance is to its circle line, so the hollow middle of a large
                // ring is not a hit; for a dot it is to the centre, whatever the dot's radius.
                if (s.Kind != 0) { float r = Vector2.Distance(local, s.A); d = s.Kind == 1 ? Mathf.Pow(Mathf.Abs(r - s.Radius), 2) : r * r; }
                else
                {
                    // Projects onto the segment with t clamped to 0..1, so points beyond an end
                    // measure to that end; a near-zero segment uses A alone.
                    Vector2 v = s.B - s.A; float t = v.sqrMagnitude < .0001f ? 0 : Mathf.Clamp01(Vector2.Dot(local - s.A, v) / v.sqrMagnitude);
                    d = (local - s.A - v * t).sqrMagnitude;
                }
                if (d < best || (d == best && picked >= 0 && s.Handle > picked)) { best = d; picked = s.Handle; }
            }
            return picked;
        }
        internal int PickScreen(Vector2 screen, Camera camera)
        { RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screen, camera, out Vector2 local); return Pick(local); }
        /// <summary>
        /// Reports a hit only where a pickable handle lies under the pointer, so clicks elsewhere
        /// on the rect reach whatever is behind it.
        /// </summary>
        public override bool Raycast(Vector2 screen, Camera camera)
        { return isActiveAndEnabled && base.Raycast(screen, camera) && PickScreen(screen, camera) >= 0; }
        /// <summary>
        /// Only the left button starts an interaction; Press fires at once with the handle and
        /// screen position, before any drag.
        /// </summary>
        public void OnPointerDown(PointerEventData e)
        { if (e.button != PointerEventData.InputButton.Left) return; _pressed = PickScreen(e.position, e.pressEventCamera); if (_pressed >= 0) Press?.Invoke(_pressed, e.position); }
        /// <summary>
        /// Passes the press position rather than the current one, so the drag is measured from
        /// where the button went down.
        /// </summary>
        public void OnBeginDrag(PointerEventData e)
        { if (e.button != PointerEventData.InputButton.Left || _pressed < 0) return; Active = _pressed; Begin?.Invoke(_pressed, e.pressPosition); }
        public void OnDrag(PointerEventData e)
        { if (e.button == PointerEventData.InputButton.Left && Active >= 0) Drag?.Invoke(e.position); }
        /// <summary>
        /// Clears the pressed and active handles and fires End on every left-button drag end, even
        /// if no handle was pressed.
        /// </summary>
        public void OnEndDrag(PointerEventData e)
        { if (e.button == PointerEventData.InputButton.Left) { Active = _pressed = -1; End?.Invoke(); } }
        /// <summary>
        /// Listeners also get End when the graphic is disabled mid-drag, and the handle state is
        /// reset.
        /// </summary>
        protected override void OnDisable() { Active = _pressed = -1; End?.Invoke(); base.OnDisable(); }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            // Canvas scale is floored at .25; with scale 2 the default 1.15-pixel feather becomes
            // .575 local units, keeping the soft edge about the same on screen.
            var scale = Mathf.Max(.25f, canvas == null ? 1f : canvas.scaleFactor);
            float feather = FeatherPixels / scale;
            foreach (var stroke in _strokes)
            {
                bool imperfect = stroke.Handle >= 0 && (stroke.Handle == Active || stroke.Handle == Hover);
                var color = imperfect ? Color.Lerp(stroke.Color, Color.white, .55f) : stroke.Color;
                // Rings span Radius ± Width/2, with the inner edge floored at 0; dots fill from
                // the centre out to Radius.
                if (stroke.Kind != 0)
                    Round(mesh, stroke.A, stroke.Radius, stroke.Kind == 2 ? 0 : Mathf.Max(0, stroke.Radius - stroke.Width * .5f), stroke.Kind == 2 ? stroke.Radius : stroke.Radius + stroke.Width * .5f, color, feather);
                else
                {
                    // Zero-length lines draw nothing, which also keeps normalized from yielding a
                    // zero vector.
                    Vector2 v = stroke.B - stroke.A; if (v.sqrMagnitude < .0001f) continue;
                    Vector2 n = v.normalized, side = new Vector2(-n.y, n.x); float half = stroke.Width * .5f;
                    var clear = color; clear.a = 0f;
                    // A solid core quad comes first, then one quad per side fading from full
                    // colour to transparent over the feather width, then round caps at both ends.
                    Quad(mesh, stroke.A - side * half, stroke.A + side * half, stroke.B + side * half, stroke.B - side * half, color, color, color, color);
                    Quad(mesh, stroke.A + side * half, stroke.A + side * (half + feather), stroke.B + side * (half + feather), stroke.B + side * half, color, clear, clear, color);
                    Quad(mesh, stroke.A - side * (half + feather), stroke.A - side * half, stroke.B - side * half, stroke.B - side * (half + feather), clear, color, color, clear);
                    Cap(mesh, stroke.A, -n, side, half, color, feather);
                    Cap(mesh, stroke.B, n, -side, half, color, feather);
                }
            }
        }
        /// <summary>
        /// Appends four vertices and the triangles (a, b, c) and (a, c, d), indexed from the
        /// current vertex count so earlier geometry is kept; corners must be given in order around
        /// the quad.
        /// </summary>
        private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color ca, Color cb, Color cc, Color cd)
        {
            int i = mesh.currentVertCount;
            mesh.AddVert(a, ca, Vector2.zero); mesh.AddVert(b, cb, Vector2.zero); mesh.AddVert(c, cc, Vector2.zero); mesh.AddVert(d, cd, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
        }
        private static void Round(VertexHelper mesh, Vector2 center, float radius, float inner, float outer, Color color, float feather)
        {
            // Segment count follows the outer radius at 4 per unit, clamped to 12..96 for filled
            // dots and 24..96 for rings: a 3.5-unit dot gets 14 segments, a 9-unit ring 36.
            int segments = Mathf.Clamp(Mathf.CeilToInt(outer * 4), inner == 0 ? 12 : 24, 96); var clear = color; clear.a = 0;
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2 / segments, b = (i + 1) * Mathf.PI * 2 / segments;
                Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a)), v = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                // Each slice adds the solid band and an outer fade, and for rings an inner fade
                // whose inner radius is floored at 0.
                Quad(mesh, center + u * inner, center + u * outer, center + v * outer, center + v * inner, color, color, color, color);
                Quad(mesh, center + u * outer, center + u * (outer + feather), center + v * (outer + feather), center + v * outer, color, clear, clear, color);
                if (inner > 0) Quad(mesh, center + u * Mathf.Max(0, inner - feather), center + u * inner, center + v * inner, center + v * Mathf.Max(0, inner - feather), clear, color, color, clear);
            }
        }
        /// <summary>
        /// Draws a half disc of six 30° wedges spanning -90° to +90° around outward, plus a fading
        /// rim, to round a line end; each wedge is a quad with the centre repeated, which gives a
        /// triangle.
        /// </summary>
        private static void Cap(VertexHelper mesh, Vector2 center, Vector2 outward, Vector2 side, float radius, Color color, float feather)
        {
            var clear = color; clear.a = 0;
            for (int i = 0; i < 6; i++)
            {
                float a = -Mathf.PI / 2 + i * Mathf.PI / 6, b = a + Mathf.PI / 6;
                Vector2 u = outward * Mathf.Cos(a) + side * Mathf.Sin(a), v = outward * Mathf.Cos(b) + side * Mathf.Sin(b);
                Quad(mesh, center, center + u * radius, center + v * radius, center, color, color, color, color);
                Quad(mesh, center + u * radius, center + u * (radius + feather), center + v * (radius + feather), center + v * radius, color, clear, clear, color);
            }
        }
    }
    internal static class PoseLimbMath
    {
        internal static float Length(Vector3 v) { return (float)Math.Sqrt(Vector3.Dot(v, v)); }
        /// <summary>
        /// Near-zero input returns a near-zero vector instead of dividing by zero; Solve's length
        /// check on forward relies on this.
        /// </summary>
        private static Vector3 Unit(Vector3 v) { return v / Math.Max(.000001f, Length(v)); }
        /// <summary>
        /// Two-bone solver that keeps both bone lengths, aims the chain from root toward target,
        /// and bends the middle joint toward the side of pole. It returns false, leaving joint and
        /// end as given, when any input is not finite or either bone is shorter than .00001.
        /// </summary>
        internal static bool Solve(Vector3 root, Vector3 joint, Vector3 end, Vector3 target, Vector3 pole, out Vector3 solvedJoint, out Vector3 solvedEnd)
        {
            solvedJoint = joint; solvedEnd = end;
            if (!SPTVFXDemoController.FinitePoseVector(root) || !SPTVFXDemoController.FinitePoseVector(joint) || !SPTVFXDemoController.FinitePoseVector(end) || !SPTVFXDemoController.FinitePoseVector(target) || !SPTVFXDemoController.FinitePoseVector(pole)) return false;
            float upper = Length(joint - root), lower = Length(end - joint);
            if (upper < .00001f || lower < .00001f) return false;
            Vector3 dir = target - root; float distance = Length(dir);
            // If target coincides with root, the current root-to-end direction is used; if that is
            // also degenerate (Unit gives a short vector), the root-to-joint direction is used.
            Vector3 forward = distance > .000001f ? dir / distance : Unit(end - root);
            if (Length(forward) < .5f) forward = Unit(joint - root);
            // Clamps the reach so a triangle exists: with bones 1 and 1, a target 3 away is solved
            // at a distance just under 2, leaving the end short of the target on the same line.
            distance = Math.Max(Math.Abs(upper - lower) + .000001f, Math.Min(upper + lower - .000001f, distance));
            // Keeps only the part of the pole perpendicular to forward; a pole on the chain's line
            // falls back to world up, or to world right when forward is within about 26° of
            // vertical.
            Vector3 poleVector = pole - root; poleVector -= forward * Vector3.Dot(poleVector, forward);
            if (Length(poleVector) < .00001f)
            {
                poleVector = Math.Abs(forward.y) < .9f ? Vector3.up : Vector3.right;
                poleVector -= forward * Vector3.Dot(poleVector, forward);
            }
            poleVector = Unit(poleVector);
            // Law of cosines: with upper 3, lower 4 and distance 5, along = (9 - 16 + 25) / 10 =
            // 1.8 and height = sqrt(9 - 3.24) = 2.4, so the joint sits 1.8 along the reach and 2.4
            // toward the pole.
            float along = (upper * upper - lower * lower + distance * distance) / (2 * distance);
            float height = (float)Math.Sqrt(Math.Max(0, upper * upper - along * along));
            solvedJoint = root + forward * along + poleVector * height;
            solvedEnd = root + forward * distance;
            return true;
        }
    }
    /// <summary>
    /// Resets the private frame counter and history textures of the FSR2 and FSR3 wrappers on a
    /// camera's SSAAImpl, reached by reflection.
    /// </summary>
    internal static class PoseUpscalerHistory
    {
        /// <summary>
        /// Does nothing without an active, enabled SSAAImpl on the camera or when its EnableDLSS is
        /// set; otherwise each enabled wrapper is reset. A wrapper field that reflection did not
        /// find reads as null and is skipped.
        /// </summary>
        internal static void Reset(Camera camera)
        {
            if (camera == null) return;
            SSAAImpl s = camera.GetComponent<SSAAImpl>();
            if (s == null || !s.isActiveAndEnabled || s.EnableDLSS) return;
            if (s.EnableFSR2) Reset(Fsr2?.GetValue(s), Frame2, History2);
            if (s.EnableFSR3) Reset(Fsr3?.GetValue(s), Frame3, History3);
        }
        /// <summary>
        /// Looks up each name in HistoryNames as a private instance field and keeps only those
        /// found with type RenderTexture, so absent fields are dropped.
        /// </summary>
        private static FieldInfo[] HistoryFields(Type type)
        {
            return HistoryNames.Select(n => type.GetField(n, BindingFlags.Instance | BindingFlags.NonPublic)).Where(f => f?.FieldType == typeof(RenderTexture)).ToArray();
        }
        private static void Reset(object wrapper, FieldInfo frame, FieldInfo[] histories)
        {
            // Skips unless the wrapper exists and its frame counter was found as an int; the
            // counter is zeroed before the textures are cleared.
            if (wrapper == null || frame?.FieldType != typeof(int)) return;
            frame.SetValue(wrapper, 0);
            // Clearing changes the active render target, so the previous one is saved and restored
            // in finally, even if a clear throws.
            RenderTexture previous = RenderTexture.active;
            try
            {
                foreach (var field in histories) Clear(field.GetValue(wrapper) as RenderTexture, Color.clear);
                // The exposure texture, if present, is filled with this fixed colour rather than
                // transparent black.
                Clear(wrapper.GetType().GetField("_exposure", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(wrapper) as RenderTexture, new Color(-1, 1e8f, 0, 0));
            }
            finally { RenderTexture.active = previous; }
        }
        /// <summary>
        /// Clears colour only, one mip level at a time; null or not-yet-created textures are
        /// ignored.
        /// </summary>
        private static void Clear(RenderTexture texture, Color color)
        {
            if (texture == null || !texture.IsCreated()) return;
            for (int i = 0; i < texture.mipmapCount; i++)
            {
                Graphics.SetRenderTarget(texture, i);
                GL.Clear(false, true, color);
            }
        }
        /// <summary>
        /// Fields are resolved once in static initialisers; a name that does not exist leaves the
        /// FieldInfo null, which the Reset paths treat as nothing to do.
        /// </summary>
        private static readonly FieldInfo Fsr2 = typeof(SSAAImpl).GetField("_fsr2Wrapper", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Fsr3 = typeof(SSAAImpl).GetField("_fsr3Wrapper", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Frame2 = typeof(FSR2Wrapper).GetField("frameNum", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Frame3 = typeof(FSR3Wrapper).GetField("frameNum", BindingFlags.Instance | BindingFlags.NonPublic);
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly string[] HistoryNames = { "_lock_status0", "_lock_status1", "_internal_upscaled_color0", "_internal_upscaled_color1", "_luma_history0", "_luma_history1", "_dilated_motion_vectors0", "_dilated_motion_vectors1", "_new_locks", "_img_mip" };
        /// <summary>
        /// Static initialisers run in text order, so this must stay below HistoryNames; if declared
        /// above it, HistoryFields would receive null and the type initialiser would throw.
        /// </summary>
        private static readonly FieldInfo[] History2 = HistoryFields(typeof(FSR2Wrapper)), History3 = HistoryFields(typeof(FSR3Wrapper));
    }
}
