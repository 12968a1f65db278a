/*
 * Defines the serializable driver setup and static helpers that validate it and derive seat and
 * hand positions. Validate throws InvalidDataException for any non-finite or out-of-range value
 * and accepts a null setup. Grip and GripContact place hands on the steering wheel rim by rotating
 * a sideways vector that lies in the wheel's plane. The bone predicates classify rig names as left
 * or right by substring.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    [Serializable]
    public sealed class VehicleDriverSetup {
        public DemoVector3 Seat;
        public VehiclePassengerSeat[] Passengers;
        /// <summary>
        /// When set, AttachmentSeat swaps a saved seat that matches this value for the current
        /// Seat.
        /// </summary>
        public DemoVector3? PreviousSeat;
        public DemoVector3 WheelCenter;
        /// <summary>
        /// A unit vector, about (0, 1, -2)/√5; Validate requires its squared length to be within
        /// 0.001 of 1.
        /// </summary>
        public DemoVector3 WheelAxis = (DemoVector3)new Vector3(0, .447214f, -.894427f);
        public float GripRadius = .165f;
        public float WheelRatio = 14f;
        public float PedalPitch = 55f;
        public float BackRecline = 15f;
        public DemoVector3 LeftFoot = (DemoVector3)new Vector3(-.12f, -.4f, .6f);
        public DemoVector3 RightFoot = (DemoVector3)new Vector3(.12f, -.4f, .65f);
        public DemoActorPoseState DrivingPose;
    }

    internal static class VehicleDriverData {
        internal const float MaxWristBend = 20f;
        internal static readonly Vector3 HandContact = new Vector3(-.07f, -.025f, 0);
        internal static readonly Vector3 PedalContact = new Vector3(-.14f, .05f, 0);
        internal const string Kind = "Vehicle";

        internal static bool BodyBonePath(string path) {
            return !string.IsNullOrEmpty(path) && path.IndexOf("weapon", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Case-insensitive substring tests, so "Bip01 L Hand", "HumanLArm" and "LeftFoot" all
        /// match; " L " needs spaces on both sides.
        /// </summary>
        internal static bool LeftBone(string name) {
            return name.IndexOf("HumanL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf(" L ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.StartsWith("Left", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool RightBone(string name) {
            return name.IndexOf("HumanR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf(" R ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.StartsWith("Right", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a non-null binding whose Kind is "Object" or counts as seated according to
        /// VehicleSeatData.
        /// </summary>
        internal static bool IsObject(SPTVFXLightAttachment binding) {
            return binding != null && (binding.Kind == "Object" || VehicleSeatData.IsSeated(binding.Kind));
        }

        /// <summary>
        /// Ranges are |x| and |y| up to 5 and |z| up to 10 for positions, grip radius 0.05–0.5,
        /// wheel ratio 1–30, pedal pitch 5–85 and recline 0–40. Passengers and the driving pose are
        /// validated by their own helpers.
        /// </summary>
        internal static void Validate(VehicleDriverSetup setup) {
            if (setup == null) return;
            VehicleSeatData.Validate(setup.Passengers);
            if (setup.PreviousSeat.HasValue && (!SPTVFXDemoController.FinitePoseVector((Vector3)setup.PreviousSeat.Value) ||
                Math.Abs(setup.PreviousSeat.Value.X) > 5f || Math.Abs(setup.PreviousSeat.Value.Y) > 5f ||
                Math.Abs(setup.PreviousSeat.Value.Z) > 10f))
                throw new System.IO.InvalidDataException("Invalid previous vehicle driver position.");
            foreach (var point in new[] { (Vector3)setup.Seat, (Vector3)setup.WheelCenter,
                    (Vector3)setup.LeftFoot, (Vector3)setup.RightFoot }) {
                if (!SPTVFXDemoController.FinitePoseVector(point) || Math.Abs(point.x) > 5f ||
                    Math.Abs(point.y) > 5f || Math.Abs(point.z) > 10f)
                    throw new System.IO.InvalidDataException("Invalid vehicle driver position.");
            }
            var axis = (Vector3)setup.WheelAxis;
            if (!SPTVFXDemoController.FinitePoseVector(axis) ||
                Math.Abs(axis.sqrMagnitude - 1) > .001f ||
                !RouteMotionData.Finite(setup.GripRadius) || setup.GripRadius < .05f || setup.GripRadius > .5f ||
                !RouteMotionData.Finite(setup.WheelRatio) || setup.WheelRatio < 1 || setup.WheelRatio > 30 ||
                !RouteMotionData.Finite(setup.PedalPitch) || setup.PedalPitch < 5 || setup.PedalPitch > 85)
                throw new System.IO.InvalidDataException("Invalid vehicle driver wheel targets.");
            if (!RouteMotionData.Finite(setup.BackRecline) || setup.BackRecline < 0 || setup.BackRecline > 40)
                throw new System.IO.InvalidDataException("Invalid vehicle seat recline.");
            if (setup.DrivingPose != null) SPTVFXDemoBinary.ValidateActorPose(setup.DrivingPose);
        }

        /// <summary>
        /// Moves the root by the pelvis-to-seat offset, e.g. root (0,0,0), pelvis (0,1,0) and seat
        /// (0,0.5,0.2) give (0,-0.5,0.2).
        /// </summary>
        internal static Vector3 SeatRoot(Vector3 root, Vector3 pelvis, Vector3 seat) {
            return root + seat - pelvis;
        }

        /// <summary>
        /// A saved seat within 1e-4 (squared 1e-8) of PreviousSeat is replaced by Seat; any other
        /// saved seat is returned unchanged.
        /// </summary>
        internal static Vector3 AttachmentSeat(VehicleDriverSetup setup, Vector3 savedSeat) {
            return setup.PreviousSeat.HasValue &&
                   (savedSeat - (Vector3)setup.PreviousSeat.Value).sqrMagnitude < 1e-8f
                ? (Vector3)setup.Seat : savedSeat;
        }

        /// <summary>
        /// World right flattened onto the wheel plane and normalized; it becomes zero if WheelAxis
        /// is parallel to world right.
        /// </summary>
        private static Vector3 WheelRight(VehicleDriverSetup setup) {
            return Vector3.ProjectOnPlane(Vector3.right, (Vector3)setup.WheelAxis).normalized;
        }

        /// <summary>
        /// The left hand sits at -GripRadius and the right at +GripRadius along the wheel's right
        /// vector, rotated by the steering rotation about the wheel center.
        /// </summary>
        internal static Vector3 Grip(VehicleDriverSetup setup, bool left, Quaternion steering) {
            return (Vector3)setup.WheelCenter + steering * (WheelRight(setup) *
                (left ? -setup.GripRadius : setup.GripRadius));
        }

        /// <summary>
        /// Rotates by grip.Angle degrees about the wheel axis. Each unit of Lift pulls the hand 10%
        /// toward the center and 0.025 along the axis, e.g. radius 0.165 with Lift 1 gives 0.1485
        /// out and 0.025 up the axis.
        /// </summary>
        internal static Vector3 GripContact(VehicleDriverSetup setup, bool left, DriverHandGrip grip) {
            var twist = Quaternion.AngleAxis(grip.Angle, (Vector3)setup.WheelAxis);
            return (Vector3)setup.WheelCenter +
                   twist * (WheelRight(setup) *
                            ((left ? -1 : 1) * setup.GripRadius * (1f - .10f * grip.Lift))) +
                   (Vector3)setup.WheelAxis * (.025f * grip.Lift);
        }

        /// <summary>
        /// Seat is placed 0.55 below and 0.08 toward -z of the cockpit point; every other field
        /// keeps its default.
        /// </summary>
        internal static VehicleDriverSetup FromCockpit(Vector3 cockpit, Vector3 wheel,
                                                       Vector3 axis, float ratio) {
            return new VehicleDriverSetup {
                Seat = (DemoVector3)(cockpit - new Vector3(0, .55f, .08f)),
                WheelCenter = (DemoVector3)wheel, WheelAxis = (DemoVector3)axis, WheelRatio = ratio
            };
        }
    }
}
