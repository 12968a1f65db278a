using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// One passenger seat of a vehicle's driver setup, in the car's local space: where the pelvis
    /// sits, how the body is scaled and reclined, and where feet and hands rest.
    /// </summary>
    [Serializable]
    public sealed class VehiclePassengerSeat
    {
        public string Id;
        public string Name;
        public DemoVector3 Position;
        public float BodyScale = 1f;
        public float BackRecline = 15f;
        /// <summary>
        /// Resting head yaw in degrees; the passenger's gaze wanders around it.
        /// </summary>
        public float LookYaw;
        public DemoVector3 LeftFoot = (DemoVector3)new Vector3(-.12f, -.4f, .45f);
        public DemoVector3 RightFoot = (DemoVector3)new Vector3(.12f, -.4f, .45f);
        /// <summary>
        /// 0 rests the hand at the hip, 1 at the knee.
        /// </summary>
        public float LeftHandRest = .55f;
        public float RightHandRest = .55f;
        public float HandHeight = .06f;
        public float ElbowSpread = .18f;
    }

    /// <summary>
    /// Seat kinds as stored in an attachment's Kind: "Vehicle" is the driver seat,
    /// "VehiclePassenger:&lt;id&gt;" a passenger seat and "VehiclePassengerPose:&lt;id&gt;" the same
    /// seat once its passenger has been posed by hand.
    /// </summary>
    internal static class VehicleSeatData
    {
        internal const string PassengerPrefix = "VehiclePassenger:";
        internal const string PosedPassengerPrefix = "VehiclePassengerPose:";

        internal static string Kind(string seatId) => PassengerPrefix + seatId;

        internal static bool IsPassenger(string kind)
            => kind != null && (kind.StartsWith(PassengerPrefix, StringComparison.Ordinal) ||
                                kind.StartsWith(PosedPassengerPrefix, StringComparison.Ordinal));

        internal static bool IsPosedPassenger(string kind)
            => kind != null && kind.StartsWith(PosedPassengerPrefix, StringComparison.Ordinal);

        internal static bool IsSeated(string kind) => kind == VehicleDriverData.Kind || IsPassenger(kind);

        /// <summary>
        /// The seat id of a passenger kind; null for the driver seat and for non-seat kinds.
        /// </summary>
        internal static string SeatId(string kind)
        {
            if (!IsPassenger(kind)) return null;
            return kind.Substring(kind.IndexOf(':') + 1);
        }

        /// <summary>
        /// Two kinds name the same seat when both are the driver seat, or both are passenger kinds
        /// (posed or not) with the same seat id.
        /// </summary>
        internal static bool SameSeat(string a, string b)
        {
            if (!IsSeated(a) || !IsSeated(b)) return false;
            if (a == VehicleDriverData.Kind || b == VehicleDriverData.Kind) return a == b;
            return SeatId(a) == SeatId(b);
        }

        internal static VehiclePassengerSeat Find(VehicleDriverSetup setup, string kind)
        {
            string id = SeatId(kind);
            if (id == null || setup?.Passengers == null) return null;
            foreach (VehiclePassengerSeat seat in setup.Passengers)
                if (seat != null && seat.Id == id) return seat;
            return null;
        }

        /// <summary>
        /// Null passes. Seat ids must be present and unique; positions stay within ±5 on x and y
        /// and ±10 on z like the driver seat, and the body and hand values within sane ranges.
        /// </summary>
        internal static void Validate(VehiclePassengerSeat[] seats)
        {
            if (seats == null) return;
            var ids = new HashSet<string>();
            foreach (VehiclePassengerSeat seat in seats)
            {
                if (seat == null || string.IsNullOrEmpty(seat.Id) || seat.Id.IndexOf(':') >= 0 || !ids.Add(seat.Id))
                    throw new InvalidDataException("Invalid vehicle passenger seat id.");
                foreach (Vector3 point in new[] { (Vector3)seat.Position, (Vector3)seat.LeftFoot, (Vector3)seat.RightFoot })
                    if (!SPTVFXDemoController.FinitePoseVector(point) || Math.Abs(point.x) > 5f ||
                        Math.Abs(point.y) > 5f || Math.Abs(point.z) > 10f)
                        throw new InvalidDataException("Invalid vehicle passenger seat position.");
                if (!RouteMotionData.Finite(seat.BodyScale) || seat.BodyScale < .5f || seat.BodyScale > 2f ||
                    !RouteMotionData.Finite(seat.BackRecline) || seat.BackRecline < 0f || seat.BackRecline > 40f ||
                    !RouteMotionData.Finite(seat.LookYaw) || Math.Abs(seat.LookYaw) > 180f ||
                    !RouteMotionData.Finite(seat.LeftHandRest) || seat.LeftHandRest < 0f || seat.LeftHandRest > 1f ||
                    !RouteMotionData.Finite(seat.RightHandRest) || seat.RightHandRest < 0f || seat.RightHandRest > 1f ||
                    !RouteMotionData.Finite(seat.HandHeight) || Math.Abs(seat.HandHeight) > .5f ||
                    !RouteMotionData.Finite(seat.ElbowSpread) || seat.ElbowSpread < 0f || seat.ElbowSpread > .5f)
                    throw new InvalidDataException("Invalid vehicle passenger seat values.");
            }
        }
    }
}
