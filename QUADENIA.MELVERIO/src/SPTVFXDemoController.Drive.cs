/*
 * Holds the state types for a driving and posing demo, plus three pieces of real logic. WheelSweep
 * casts seven tire capsules on each of four wheels along a proposed body motion. It reports the
 * last blocking contact it accepts, retrying contacts that fall within suspension travel from a
 * raised origin. DriverLimb places an arm or leg with a two-bone solve, can first swing a
 * collarbone toward the target, and spreads hand twist over forearm bones. VehicleDriverRig
 * snapshots and restores bone transforms, PoseProjectionScope swaps a camera projection for a
 * using block, and the remaining classes are mostly field holders.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Comfort.Common;
using EFT;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.Playables;
using UnityEngine.Animations;
using TMPro;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        sealed partial class DriveSceneQuery : IDriveCollisionQuery, IDriveContactQuery, IDriveRoadQuery,
            IDriveWheelQuery, IDriveRotationQuery, IDrivePointCastQuery, IDriveTerrainSurface
        {
            /// <summary>
            /// Returns true when some tire contact blocks the motion, with hit holding the last
            /// accepted contact. A candidate is only considered while its cast distance is below
            /// the current hit.Distance, so later candidates must start nearer than the one already
            /// taken.
            /// </summary>
            bool WheelSweep(Vector3 origin, Vector3 motion, Quaternion rotation, out DriveSweepHit hit)
            {
                float distance = motion.magnitude;
                // The default result is the full motion plus a 0.015 skin, so a 0.2 motion reports
                // 0.215 when nothing blocks.
                hit = new DriveSweepHit { Distance = distance + 0.015f };
                // With no tire shape, during a loose-prop query, or for near-zero motion, it
                // returns false with that default hit.
                if (_s.TireShape == null || _s.LoosePropQuery || distance < 1e-7f) return false;
                bool blocked = false;
                // Dividing is safe here because the guard above rejected distances under 1e-7.
                Vector3 direction = motion / distance;
                // The body's up axis is used both to test suspension contacts and to lift the
                // second cast.
                Vector3 up = rotation * Vector3.up;
                for (int c = 0; c < 4; c++)
                {
                    DriveWheel wheel = _s.Sim.Wheels[c];
                    // Only wheels 0 and 1 get the steering angle about up; the rest keep the body
                    // rotation.
                    Quaternion local = rotation * DriveMath.Turn(Vector3.up * (c < 2 ? _s.Sim.Steering : 0f));
                    // The wheel origin includes its current compression along local up, so the
                    // capsules sit where the tire is now.
                    Vector3 wheelOrigin = origin + rotation * (wheel.Center + Vector3.up * wheel.Compression);
                    for (int j = 0; j < 7; j++)
                    {
                        DriveTireCapsule cap = DriveWheelCollision.Capsule(wheel.Radius, wheel.Width, j);
                        // bumpVolume records whether this capsule touched anything inside
                        // suspension travel; bumpRoom is how far the wheel may still rise.
                        bool bumpVolume = false; float bumpRoom = DriveWheelCollision.BumpRoom(wheel);
                        SweepQueries++;
                        // The cast length equals the initial hit distance, so nothing beyond
                        // motion plus skin is returned.
                        int n = Physics.CapsuleCastNonAlloc(wheelOrigin + local * cap.A,
                            wheelOrigin + local * cap.B, cap.Radius, direction, _wheelHits,
                            distance + 0.015f, _s.CollisionMask, QueryTriggerInteraction.Ignore);
                        // A full buffer could mean hits were cut off, so it throws instead of
                        // working from a possibly partial list.
                        if (n == _wheelHits.Length) throw new InvalidOperationException("Wheel collision sweep query is full.");
                        for (int i = 0; i < n; i++)
                        {
                            // into is positive only when the surface faces against the motion.
                            RaycastHit item = _wheelHits[i]; float into = -Vector3.Dot(direction, item.normal);
                            // Skips hits at zero distance, surfaces that are parallel or face
                            // away, and colliders DriveObstacle does not treat as obstacles.
                            if (item.distance < 0.0001f || into <= 1e-6f || !_owner.DriveObstacle(_s, item.collider)) continue;
                            float step = item.distance;
                            // A contact the suspension can absorb does not block here; it only
                            // flags the raised second cast for this capsule.
                            if (bumpRoom > 1e-4f && DriveWheelCollision.SuspensionContact(item.point, item.normal,
                                    wheelOrigin + direction * step, up, wheel.Radius)) { bumpVolume = true; continue; }
                            // Hits no nearer than the current result are ignored, as are colliders
                            // that PushLooseDriveProp handles by pushing.
                            if (step >= hit.Distance || _owner.PushLooseDriveProp(_s, item.collider, item.point, item.normal)) continue;
                            // LimitContact turns the raw contact into a wheel-level hit; it is
                            // kept only if its normal still opposes the motion.
                            DriveSweepHit haltered = DriveWheelCollision.LimitContact(item.point, item.normal,
                                wheelOrigin + direction * step, up, wheel.Radius, 0f, step);
                            if (Vector3.Dot(direction, haltered.Normal) < -1e-6f) { blocked = true; hit = haltered; TrackTerrain(item.collider); Remember(item.collider); }
                        }
                        // The raised cast runs only for capsules that met a suspension contact
                        // above.
                        if (!bumpVolume) continue;
                        // The origin is lifted by the remaining bump room to test the wheel as if
                        // fully compressed.
                        Vector3 bumpOrigin = wheelOrigin + up * bumpRoom;
                        SweepQueries++;
                        // The same capsule is cast again from the lifted origin into its own
                        // buffer, with the same length and mask.
                        n = Physics.CapsuleCastNonAlloc(bumpOrigin + local * cap.A, bumpOrigin + local * cap.B, cap.Radius, direction, _wheelBumpHits,
                            distance + 0.015f, _s.CollisionMask, QueryTriggerInteraction.Ignore);
                        if (n == _wheelBumpHits.Length) throw new InvalidOperationException("Compressed wheel sweep query is full.");
                        for (int i = 0; i < n; i++)
                        {
                            RaycastHit item = _wheelBumpHits[i]; float into = -Vector3.Dot(direction, item.normal);
                            // Unlike the first pass, the distance check against the current hit
                            // comes before the suspension test.
                            if (item.distance < 0.0001f || item.distance >= hit.Distance || into <= 1e-6f || !_owner.DriveObstacle(_s, item.collider)) continue;
                            // From the lifted origin only contacts that still count as suspension
                            // contacts can block; others are skipped.
                            if (!DriveWheelCollision.SuspensionContact(item.point, item.normal,
                                    bumpOrigin + direction * item.distance, up, wheel.Radius) ||
                                _owner.PushLooseDriveProp(_s, item.collider, item.point, item.normal)) continue;
                            DriveSweepHit direct = DriveWheelCollision.LimitContact(item.point, item.normal,
                                bumpOrigin + direction * item.distance, up, wheel.Radius, 0f, item.distance);
                            if (Vector3.Dot(direction, direct.Normal) < -1e-6f) { blocked = true; hit = direct; TrackTerrain(item.collider); Remember(item.collider); }
                        }
                    }
                }
                // False when no contact passed every test, leaving hit at its motion-plus-skin
                // default.
                return blocked;
            }
        }
        sealed class DriveLooseProp
        {
            internal Transform Source, Visual; internal Renderer[] Renderers;
            internal Collider[] Colliders; internal bool[] Visible, Solid; internal DriveSession QuerySession;
            internal Quaternion Basis; internal float Quiet; internal bool Sleeping;
        }
        /// <summary>
        /// Mutable state for one drive session, shared by the scene query, camera and input code
        /// through its fields.
        /// </summary>
        sealed class DriveSession
        {
            internal DemoTimelineTrack Track; internal Transform Target, Source;
            internal readonly DriveCapture Capture = new DriveCapture();
            /// <summary>
            /// Take reads through Capture each time, so it follows whatever take the capture
            /// currently holds.
            /// </summary>
            internal DemoDriveTake Take { get { return Capture.Take; } }
            internal readonly DriveTimelineClock Timeline = new DriveTimelineClock();
            internal DemoDriveFrame Previous, Presented; internal DriveHudMode HudMode = DriveHudMode.Gauges;
            internal bool LookReady; internal DriveSceneQuery Query; internal DriveHullPart[] Hull;
            internal Bounds BodyBounds;
            internal long WorkTicks; internal int WorkFrames, WorkSteps; internal double WorkPeak;
            internal double DroppedTime; internal float NextWorkLog;
            internal int CollisionMask; internal Collider LastObstacle; internal string LastContact;
            internal DriveHitboxView Hitbox; internal bool SetupOpen, ShowHitbox;
            internal readonly DriveGamepad Gamepad = new DriveGamepad(null);
            internal readonly DriveIgnitionInput IgnitionInput = new DriveIgnitionInput();
            internal readonly DrivePadOwnership PadOwner = new DrivePadOwnership();
            internal bool InputPaused; internal DemoDriveTrack SetupBefore;
            internal DriveSimulation Sim = new DriveSimulation(); internal DriveCameraLook Look = new DriveCameraLook();
            internal Vector2 ControllerLook; internal DemoDriveFrame Frame;
            /// <summary>
            /// LookFrame starts at -1, a value no non-negative frame counter equals.
            /// </summary>
            internal int LookFrame = -1; internal DriveCameraView CameraView;
            internal DriveCameraMotion CameraMotion = new DriveCameraMotion();
            internal double MouseX, MouseY;
            internal Vector3 CameraFocus; internal float CameraHeading; internal bool CameraReady;
            internal Camera CockpitCamera; internal float PreviousNearClip, PreviousFieldOfView;
            internal VehicleDriverHeadView DriverHeadView;
            internal DriveConvexQuery ConvexQuery; internal BoxCollider Shape; internal CapsuleCollider TireShape;
            internal Vector3 Center, Half, Position; internal int Tick; internal double Accumulator;
            internal float Scale; internal bool LoosePropQuery;
            /// <summary>
            /// Both arrays hold four entries, the same count as the wheel loop in WheelSweep.
            /// </summary>
            internal readonly Vector3[] Centers = new Vector3[4]; internal readonly float[] Radii = new float[4];
            /// <summary>
            /// Ignore is a set, so adding a transform twice keeps one entry.
            /// </summary>
            internal readonly HashSet<Transform> Ignore = new HashSet<Transform>();
            internal readonly Dictionary<GameObject, bool> Panels = new Dictionary<GameObject, bool>();
            internal Quaternion ModelBasis = Quaternion.identity;
            internal float OldSpeed; internal bool OldLoop, OldEdit;
        }
        sealed class ReplayButtonContent
        {
            public RectTransform Button, Icon;
            public TextMeshProUGUI Label;
            public string Text;
            public Vector2 Size;
            public float IconSize;
            /// <summary>
            /// FontSize starts at -1, below any real size, so an unset value can be told apart from
            /// a measured one.
            /// </summary>
            public float FontSize = -1f;
            public bool Measured;
        }
        sealed class ImportedAnimationNumber
        {
            public TMP_InputField Input;
            public Func<ImportedModelPlayback, float> Read;
            public Action<ImportedModelPlayback, float> Write;
            public float Minimum;
            public float Maximum;
            public string Displayed;
            public string Selection;
        }
        sealed class ImportedSceneBlock
        {
            public UnityEngine.UI.Button Button;
            public RectTransform Blend;
            public string Key;
            public string Id;
            public bool Dragged;
        }
        sealed class LightOpticsField
        {
            public TMP_InputField Input;
            public Slider Slider;
            public Func<DemoLightOptics, float> Read;
            public Func<DemoLightOptics, bool> Available;
        }
        sealed class PassengerItemRig
        {
            public Transform Root;
            public Transform Right;
            public Transform Left;
            public PassengerHeldItem Definition;
            public Vector3 Scale;
            public Bounds Bounds;
            public Vector3 Support;
            public Dictionary<Transform, Quaternion> Fingers = new Dictionary<Transform, Quaternion>();
        }
        sealed class PoseActorVisual
        {
            public ReplayActor Actor;
            public string SourceSignature;
            public DemoPoseActor SourceDescriptor;
            public ActorAnimationEvaluation AuthoredEvaluation;
            public AnimatorSequenceBlend LayerBaseBlend;
            public ActorAnimationSequence AuthoredSequence;
            public AnimatorSequenceBlend SequenceBlend;
            public readonly Dictionary<string, DemoActorPoseBone> AnimatorRest =
                new Dictionary<string, DemoActorPoseBone>();
            public readonly Dictionary<string, ActorAnimationEvaluation> LayerEvaluations =
                new Dictionary<string, ActorAnimationEvaluation>();
            public readonly Dictionary<string, AnimatorEquipmentVisual> AnimatorEquipment =
                new Dictionary<string, AnimatorEquipmentVisual>();
            public GameObject OriginalWeapon;
            public PoseAnimationPlayer Animation;
            public UnityEngine.Light[] Lights = Array.Empty<UnityEngine.Light>();
            public LensFlare[] Flares = Array.Empty<LensFlare>();
            public MultiFlare.FlareLight[] NativeFlares = Array.Empty<MultiFlare.FlareLight>();
            public bool[] LightEnabled = Array.Empty<bool>();
            public bool[] NativeFlareEnabled = Array.Empty<bool>();
            public List<DemoBonePose> AppliedWeaponParts;
            public Dictionary<string, Transform> WeaponPartsMap;
            public readonly Dictionary<string, Quaternion> RestRotations =
                new Dictionary<string, Quaternion>(StringComparer.Ordinal);
            public readonly List<IDisposable> Retains = new List<IDisposable>();
        }
        sealed class PoseClip
        {
            public string Id, Label;
            public AnimationClip Clip;
        }
        sealed class PoseAnimationPlayer : IDisposable
        {
            public PlayableGraph Graph;
            public AnimationClipPlayable Playable;
            public Animator Animator;
            public string Clip;
            /// <summary>
            /// Destroys the graph only while it is valid and checks the animator for null, so a
            /// second Dispose finds nothing left to undo.
            /// </summary>
            public void Dispose()
            {
                if (Graph.IsValid()) Graph.Destroy();
                if (Animator != null) Animator.enabled = false;
            }
        }
        readonly struct PoseProjectionScope : IDisposable
        {
            readonly Camera _camera; readonly Matrix4x4 _projection;
            /// <summary>
            /// Does nothing unless the camera has an active PostProcessLayer; otherwise saves the
            /// current projection for Dispose.
            /// </summary>
            internal PoseProjectionScope(Camera camera)
            {
                // Leaving _camera null makes Dispose a no-op when no post layer is active.
                _camera = null; _projection = default(Matrix4x4);
                var post = camera.GetComponent<PostProcessLayer>();
                if (post == null || !post.isActiveAndEnabled) return;
                // PostProcessLayer.CalculateJitteredMatrix varies by frame while still
                // writing camera.projectionMatrix. Capture it before that hook, then
                // restore render state regardless of overlay error.
                _camera = camera; _projection = camera.projectionMatrix;
                // Physical cameras take the non-jittered matrix; other cameras go back to their
                // computed projection.
                if (camera.usePhysicalProperties) camera.projectionMatrix = camera.nonJitteredProjectionMatrix;
                else camera.ResetProjectionMatrix();
            }
            /// <summary>
            /// Puts back the projection saved at construction, even if the using body threw.
            /// </summary>
            public void Dispose() { if (_camera != null) _camera.projectionMatrix = _projection; }
        }
        sealed class BufferProjectState
        {
            public SPTVFXDemoProject Project;
            public string ActivePath, ManifestPath, SourcePath;
            public bool Unsaved, Dirty;
            public long Revision;
        }
        sealed class RouteAudioVoice
        {
            public GameObject Root;
            public AudioSource Wind;
            public DriveRes2Voice Res2;
            public DemoRouteEngineProfile Profile;
            public DemoDriveSound Sound;
            public bool Playing;
        }
        sealed class RouteField
        {
            public TMP_InputField Input;
            public Func<DemoRouteMotion, float> Read;
        }
        sealed class VehicleDriverRig
        {
            public Transform Root, Pelvis, Head, LeftHand, RightHand, LeftFoot, RightFoot;
            public DriverLimb LeftArm, RightArm, LeftLeg, RightLeg;
            public readonly List<Transform> Fingers = new List<Transform>();
            public readonly List<BoneRestore> Rest = new List<BoneRestore>();
            public readonly List<BoneRestore> Saved = new List<BoneRestore>();
            public Renderer[] HeadRenderers = Array.Empty<Renderer>();
            public EFT.Visual.HelmetDress[] FaceShields = Array.Empty<EFT.Visual.HelmetDress>();
            public bool FaceShieldRaised;
            public uint PassengerSeed;
            public PassengerItemRig Held;
            public Dictionary<string, Transform> Bones;
            public bool Captured;
            public Vector3 RootScale;
            /// <summary>
            /// Snapshots local position, rotation and scale for every live bone in Rest into Saved,
            /// clearing any earlier snapshot first.
            /// </summary>
            public void Capture()
            {
                RootScale = Root.localScale; Saved.Clear();
                foreach (BoneRestore b in Rest) if (b.Bone != null) Saved.Add(new BoneRestore { Bone = b.Bone, Position = b.Bone.localPosition, Rotation = b.Bone.localRotation, Scale = b.Bone.localScale });
                Captured = true;
            }
            /// <summary>
            /// Does nothing before the first Capture; afterwards it writes back the root scale and
            /// every saved bone that still exists.
            /// </summary>
            public void Restore()
            {
                if (!Captured) return; Root.localScale = RootScale;
                foreach (BoneRestore b in Saved) if (b.Bone != null)
                    { b.Bone.localPosition = b.Position; b.Bone.localRotation = b.Rotation; b.Bone.localScale = b.Scale; }
            }
            /// <summary>
            /// Resets Rest bones to their stored position and rotation, but not scale. It then
            /// applies each pose bone found by path, skipping missing entries and the root itself.
            /// </summary>
            public void BasePose(DemoActorPoseState pose)
            {
                Root.localScale = RootScale;
                foreach (BoneRestore b in Rest) if (b.Bone != null)
                    { b.Bone.localPosition = b.Position; b.Bone.localRotation = b.Rotation; }
                if (pose?.Bones != null) foreach (DemoActorPoseBone b in pose.Bones)
                {
                    Transform t; if (!Bones.TryGetValue(b.Path, out t) || t == null || t == Root) continue;
                    t.localPosition = b.Position; t.localRotation = b.Rotation;
                }
                // Reapplies the face shields using the stored FaceShieldRaised flag after the pose
                // has been set.
                CloseFaceShields();
            }
            public void CloseFaceShields()
            {
                ActorHelmetVisuals.Apply(FaceShields, FaceShieldRaised);
            }
        }
        sealed class DriverLimb
        {
            public Transform Upper, Middle, End, Shoulder;
            Transform[] _forearmTwists = Array.Empty<Transform>();
            /// <summary>
            /// Returns null when TryPoseLimb cannot find the upper and middle bones.
            /// </summary>
            public static DriverLimb Create(Transform end)
            {
                Transform u, m; if (!TryPoseLimb(end, out u, out m)) return null;
                // A shoulder is used only when the upper bone's parent has Collarbone in its name.
                var limb = new DriverLimb { Upper = u, Middle = m, End = end, Shoulder = u.parent != null && u.parent.name.IndexOf("Collarbone", StringComparison.OrdinalIgnoreCase) >= 0 ? u.parent : null };
                // Twist bones are gathered only for ends whose names end in Palm or Hand.
                if (end.name.EndsWith("Palm", StringComparison.OrdinalIgnoreCase) || end.name.EndsWith("Hand", StringComparison.OrdinalIgnoreCase))
                {
                    var twists = new List<Transform>();
                    for (Transform t = end.parent; t != null && t != u; t = t.parent)
                        if (t.name.IndexOf("Forearm", StringComparison.OrdinalIgnoreCase) >= 0) twists.Add(t);
                    // Bones are collected walking up from the hand, then reversed so they run from
                    // the elbow side toward the hand.
                    twists.Reverse(); limb._forearmTwists = twists.ToArray();
                }
                return limb;
            }
            /// <summary>
            /// Places the hand so its contact point meets contact, keeping the hand within about 20
            /// degrees of the forearm, then spreads the twist onto forearm bones.
            /// </summary>
            public void PlaceGrip(Vector3 contact, Vector3 pole, Quaternion rotation, float twistReference, bool moveShoulder = true, float contactScale = 1f)
            {
                // The end bone's rotation relative to the middle bone before solving, used later
                // to measure twist.
                Quaternion originalChain = Quaternion.Inverse(Middle.rotation) * End.rotation;
                for (int iteration = 0; iteration < 5; iteration++)
                {
                    Place(contact - rotation * VehicleDriverData.HandContact * contactScale,
                        pole, rotation, moveShoulder);
                    Vector3 current = End.position - Middle.position;
                    Vector3 reference = rotation * Vector3.left;
                    float angle = Vector3.Angle(reference, current);
                    // At 20.05 degrees or less the wrist bend is accepted.
                    if (angle <= 20.05f) break;
                    // For a 50 degree bend, correction is 0.6, so rotation turns 30 degrees toward
                    // the forearm and about 20 degrees remain.
                    float correction = (angle - 20f) / angle;
                    rotation = Quaternion.Slerp(Quaternion.identity,
                        Quaternion.FromToRotation(reference, current), correction) * rotation;
                }
                Place(contact - rotation * VehicleDriverData.HandContact * contactScale,
                    pole, rotation, moveShoulder);
                var axis = (End.position - Middle.position).normalized;
                var deformation = rotation * Quaternion.Inverse(Middle.rotation * originalChain);
                // Twist about the forearm axis taken from the quaternion, 2·atan2(v·axis, w), in
                // degrees.
                float measured = 2f * Mathf.Atan2(Vector3.Dot(
                    new Vector3(deformation.x, deformation.y, deformation.z), axis),
                    deformation.w) * Mathf.Rad2Deg;
                // Unwraps near twistReference: with reference 170 and a raw value of -170,
                // DeltaAngle gives 20, so measured becomes 190 rather than jumping.
                measured = twistReference + Mathf.DeltaAngle(twistReference, measured);
                if (_forearmTwists.Length != 0)
                {
                    // Each twist bone takes an equal share of 90% of the twist; 60 degrees over
                    // two bones turns each by 27.
                    foreach (Transform twist in _forearmTwists) twist.rotation =
                        Quaternion.AngleAxis(measured * 0.9f / _forearmTwists.Length, axis) *
                        twist.rotation;
                }
                // The hand's rotation is set last so the twist bones do not carry it off target.
                End.rotation = rotation;
            }
            /// <summary>
            /// Returns false when PoseLimbMath.Solve fails, leaving upper and middle rotations
            /// unchanged, though the shoulder may already have turned.
            /// </summary>
            public bool Place(Vector3 target, Vector3 pole, Quaternion rotation, bool moveShoulder = true)
            {
                if (moveShoulder && Shoulder != null)
                {
                    // Reach is the two bone lengths less 0.012, keeping the chain just short of
                    // fully straight.
                    float maximumReach = Vector3.Distance(Upper.position, Middle.position) +
                        Vector3.Distance(Middle.position, End.position) - 0.012f;
                    Vector3 anchorOffset = Upper.position - Shoulder.position;
                    var anchored = Quaternion.FromToRotation(anchorOffset, target - Shoulder.position);
                    // Eight halvings find, within 1/256, the smallest part of the full shoulder
                    // swing that brings the target within reach; if none does, high stays 1.
                    float low = 0f, high = 1f;
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        var trial = Quaternion.Slerp(Quaternion.identity, anchored, mid);
                        if ((Shoulder.position + trial * anchorOffset - target).sqrMagnitude <=
                            maximumReach * maximumReach) high = mid; else low = mid;
                    }
                    Shoulder.rotation = Quaternion.Slerp(Quaternion.identity, anchored, high) * Shoulder.rotation;
                }
                Vector3 s, posed;
                if (!PoseLimbMath.Solve(Upper.position, Middle.position, End.position, target, pole, out s, out posed)) return false;
                // The upper bone is turned so the middle joint lands on the solved elbow point s.
                Upper.rotation = Quaternion.FromToRotation(Middle.position - Upper.position, s - Upper.position) * Upper.rotation;
                // Uses the middle bone's position after the upper turn, aiming the end toward the
                // solved point posed.
                Middle.rotation = Quaternion.FromToRotation(End.position - Middle.position, posed - Middle.position) * Middle.rotation;
                End.rotation = rotation;
                return true;
            }
        }
        sealed class WorkspaceWindow
        {
            public string Name;
            public RectTransform Panel;
            public Action Open;
            public bool Inspector, Moved, ClosedByUser;
            public Vector2 Position, DesignSize, LastSize;
            public SPTVFXUIOverflow Overflow;
            public TextMeshProUGUI MenuState;
        }
    }
}
