/*
 * DemoRouteMotion holds serializable vehicle-motion settings for a route. RouteArc turns a track's
 * key positions into a world-space sampled path with cumulative distances, yaw and curvature, so
 * position, heading and curvature can be read at any distance along it. PrepareWheelTravel derives
 * per-wheel travel over the same samples, and WheelDistance uses it to map body distance to how
 * far each wheel has rolled. Matches lets callers keep an arc until the keys, smoothing flag,
 * parent matrix or turn smoothing change. SPTVFXRouteWheelRig applies wheel spin and a cockpit
 * steering-wheel pose, driven either live or from a recorded take.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO {
[Serializable]
public sealed class DemoRouteMotion {
    public bool Enabled = true;
    public bool Grounded = true;
    public float SpeedMph = 20f;
    public float Wheelbase = 2.4f;
    public float TrackWidth = 1.5f;
    public float WheelRadius = 0.32f;
    public float SuspensionTravel = 0.18f;
    public float ResponseDistance = 0.6f;
    public float BodyMotion = 0.35f;
    public float BodySmoothing = 0.4f;
    public float TurnSmoothing = 12f;
    public float StartTime;
    public float HeightOffset;
    public float AxleCenterZ;
    public DemoRouteAudio Audio = new DemoRouteAudio();
    /// <summary>
    /// The arc is runtime geometry and is kept out of the JSON form.
    /// </summary>
    [JsonIgnore]
    internal RouteArc Arc;
    /// <summary>
    /// The clone is shallow, so Arc is cleared to make the copy build its own geometry, and Audio
    /// is copied through its own Copy when present.
    /// </summary>
    internal DemoRouteMotion Copy() {
        var copy = (DemoRouteMotion)MemberwiseClone();
        copy.Arc = null;
        copy.Audio = Audio?.Copy();
        return copy;
    }
}
// One continuous centerline; every route state reads the same geometry.
internal sealed class RouteArc {
    /// <summary>
    /// Points, Distances, Yaw and Curvatures are parallel arrays by sample index; Distances starts
    /// at 0 and never decreases.
    /// </summary>
    internal Vector3[] Points;
    internal double[] Distances;
    internal float[] Yaw;
    internal float[] Curvatures;
    internal float TurnSmoothing;
    Vector3[] _wheelOffsets;
    /// <summary>
    /// Per wheel and sample, the cumulative distance of that wheel's offset point; this stays null
    /// until PrepareWheelTravel runs.
    /// </summary>
    double[][] _wheelTravel;
    /// <summary>
    /// Source, Parent, Smooth and TurnSmoothing record the build inputs so Matches can tell when a
    /// rebuild is needed.
    /// </summary>
    internal DemoVector3[] Source;
    internal Matrix4x4 Parent;
    internal bool Smooth;
    internal double Length => Distances[Distances.Length - 1];
    internal static RouteArc Build(List<DemoTimelineKey> keys, bool smooth, Matrix4x4 parent, float turnSmoothing = 12f) {
        var original = keys;
        keys = new List<DemoTimelineKey>();
        // A key is dropped only when it lies within 0.0001 of the last key kept, so repeated
        // positions in a row collapse to one and no zero-length step reaches the curve builder.
        foreach (var key in original) if (keys.Count == 0 || RouteMotionData.Length((Vector3)key.Position - (Vector3)keys[keys.Count - 1].Position) > 0.0001f) keys.Add(key);
        var world = new List<Vector3>(keys.Count);
        foreach (var key in keys) world.Add(parent.MultiplyPoint3x4(key.Position));
        // An empty key list becomes a single origin point, so Distances has one entry and Length
        // is 0.
        if (world.Count == 0) world.Add(Vector3.zero);
        var points = RouteCurve.Build(world, smooth, turnSmoothing, out var yaw, out var curvature);
        var arc = new RouteArc { Points = points, Distances = new double[points.Length], Yaw = yaw, Curvatures = curvature,
            TurnSmoothing = turnSmoothing, Source = new DemoVector3[original.Count], Parent = parent, Smooth = smooth };
        // Source keeps every original position, including dropped repeats, because Matches
        // compares it with the track's full key list.
        for (int index = 0; index < original.Count; index++) arc.Source[index] = original[index].Position;
        for (int index = 1; index < points.Length; index++) arc.Distances[index] = arc.Distances[index - 1] + RouteMotionData.Length(points[index] - points[index - 1]);
        return arc;
    }
    // Each wheel keeps its own distance beside the smooth body path.
    internal void PrepareWheelTravel(Vector3[] centers, float scale) {
        bool current = _wheelOffsets != null;
        // The cache holds only while all four stored offsets equal the scaled centers within a
        // tiny tolerance; any change rebuilds all four. Exactly four centers are expected.
        if (current) for (int index = 0; index < 4; index++) if ((_wheelOffsets[index] - centers[index] * scale).sqrMagnitude > 0.0000000001f) current = false;
        if (current) return;
        _wheelOffsets = new Vector3[4];
        _wheelTravel = new double[4][];
        for (int wheel = 0; wheel < 4; wheel++) {
            var offset = centers[wheel] * scale;
            _wheelOffsets[wheel] = offset;
            var travel = new double[Points.Length];
            _wheelTravel[wheel] = travel;
            Vector3 previous = Vector3.zero;
            for (int index = 0; index < Points.Length; index++) {
                float sin = (float)Math.Sin(Yaw[index]);
                float cos = (float)Math.Cos(Yaw[index]);
                // The offset is turned by the sample's yaw about the vertical axis; at yaw π/2
                // (sin 1, cos 0) a local offset (1, 0, 0) becomes (0, 0, -1).
                var point = Points[index] + new Vector3(cos * offset.x + sin * offset.z, offset.y, -sin * offset.x + cos * offset.z);
                // Because each wheel walks its own offset path, a wheel on the outside of a turn
                // collects more distance than the body and one on the inside collects less.
                if (index > 0) travel[index] = travel[index - 1] + RouteMotionData.Length(point - previous);
                previous = point;
            }
        }
    }
    internal double WheelDistance(int wheel, double distance) {
        // Without prepared travel, every wheel uses the body distance unchanged.
        if (_wheelTravel == null) return distance;
        distance = Math.Max(0, Math.Min(Length, distance));
        int low = 0, high = Points.Length - 1;
        // The binary search narrows to the segment whose start distance is at or below the clamped
        // distance; a single-point arc leaves low and high at 0.
        while (high - low > 1) { int middle = (low + high) / 2; if (Distances[middle] <= distance) low = middle; else high = middle; }
        double span = Distances[high] - Distances[low];
        double t = span > 0.00000001 ? (distance - Distances[low]) / span : 0;
        // Linear interpolation across the segment: halfway along a segment where this wheel's
        // travel goes from 10 to 10.4 gives 10.2.
        return _wheelTravel[wheel][low] + (_wheelTravel[wheel][high] - _wheelTravel[wheel][low]) * t;
    }
    internal bool Matches(DemoTimelineTrack track, Matrix4x4 parent) {
        if (Source.Length != track.Keys.Count || Smooth != track.SmoothMotionPath
            || Parent != parent || TurnSmoothing != (track.Route?.TurnSmoothing ?? 12f)) return false;
        for (int index = 0; index < Source.Length; index++) if (Source[index].X != track.Keys[index].Position.X
            || Source[index].Y != track.Keys[index].Position.Y || Source[index].Z != track.Keys[index].Position.Z) return false;
        return true;
    }
    internal Vector3 Sample(double distance, out float yaw) {
        distance = Math.Max(0, Math.Min(Length, distance));
        int low = 0, high = Points.Length - 1;
        while (high - low > 1) { int middle = (low + high) / 2; if (Distances[middle] <= distance) low = middle; else high = middle; }
        double span = Distances[high] - Distances[low];
        // t is the fraction through the segment; a segment of near-zero length snaps to its start.
        float t = span > 0.00000001 ? (float)((distance - Distances[low]) / span) : 0f;
        yaw = InterpolateYaw(low, high, span, t);
        return Points[low] + (Points[high] - Points[low]) * t;
    }
    float InterpolateYaw(int low, int high, double span, float t) {
        double delta = Yaw[high] - Yaw[low];
        if (Curvatures == null) return Yaw[low] + (float)(delta * t);
        double startTangent = Curvatures[low] * span, endTangent = Curvatures[high] * span;
        // A cubic Hermite blend of yaw, where curvature times segment length gives the end
        // tangents. It returns Yaw[low] at t = 0 and Yaw[high] at t = 1, and the turning rate at
        // each end follows the stored curvature.
        return (float)(Yaw[low] + t * (startTangent + t * (3 * delta - 2 * startTangent - endTangent + t * (-2 * delta + startTangent + endTangent))));
    }
    internal float Curvature(double distance) {
        if (Curvatures == null) {
            // A same-position timeline cannot estimate direction by forming 0/0.
            double backward = Math.Max(0, distance - 0.25), forward = Math.Min(Length, distance + 0.25);
            Sample(backward, out float beforeYaw);
            Sample(forward, out float afterYaw);
            // A central difference over a 0.5 window, clamped at the route ends; yaw going from
            // 0.1 to 0.2 across 0.5 gives 0.2. The divisor is floored at 0.001 for a zero-length
            // route.
            return (afterYaw - beforeYaw) / (float)Math.Max(0.001, forward - backward);
        }
        distance = Math.Max(0, Math.Min(Length, distance));
        int low = 0, high = Points.Length - 1;
        while (high - low > 1) { int middle = (low + high) / 2; if (Distances[middle] <= distance) low = middle; else high = middle; }
        double span = Distances[high] - Distances[low];
        float t = span > 0.00000001 ? (float)((distance - Distances[low]) / span) : 0f;
        // Stored curvature is interpolated linearly inside the segment.
        return Curvatures[low] + (Curvatures[high] - Curvatures[low]) * t;
    }
}
public sealed class SPTVFXRouteWheelRig : MonoBehaviour {
    /// <summary>
    /// Steer and Spin are indexed per wheel, with Centers at the same index giving each steer
    /// transform's rest position.
    /// </summary>
    public Transform[] Steer, Spin;
    // Spin axes are four explicit local axes, or the local right axis for every wheel.
    public Vector3[] Centers, SpinAxes;
    public float[] Radii;
    public bool[] Steering;
    // Visual steering wheel mounted in the cockpit.
    // SteeringWheelAxis is the wheel's own rotation axis.
    public Transform SteeringWheel;
    public Vector3 SteeringWheelAxis;
    public Vector3 CockpitPosition;
    // Wheel:road angle ratio; zero falls back to the driver setup and then the default.
    public float SteeringWheelRatio;
    public bool HasCockpit;
    /// <summary>
    /// The driver setup is stored as a JSON string so Unity serializes it; Driver parses it on
    /// first read and caches the object.
    /// </summary>
    [SerializeField] string _driverMetadata;
    VehicleDriverSetup _driver;
    public VehicleDriverSetup Driver {
        get {
            if (_driver == null && !string.IsNullOrEmpty(_driverMetadata)) _driver = JsonConvert.DeserializeObject<VehicleDriverSetup>(_driverMetadata);
            return _driver;
        }
        // Setting the property keeps the object and its JSON in step; null clears both.
        set { _driver = value; _driverMetadata = value == null ? null : JsonConvert.SerializeObject(value); }
    }
    /// <summary>
    /// With no ratio set and no driver setup, this falls back to 14.
    /// </summary>
    internal float VisualSteeringRatio => SteeringWheelRatio > 0 ? SteeringWheelRatio : Driver?.WheelRatio ?? 14f;
    readonly DriverSteeringMotion _steeringMotion = new DriverSteeringMotion();
    readonly DriverSteeringPlayback _steeringPlayback = new DriverSteeringPlayback();
    internal DriverSteeringPose DriverHands = DriverSteeringPose.Rest(0f);
    /// <summary>
    /// The angle is in degrees, as passed to Quaternion.AngleAxis when the pose is applied.
    /// </summary>
    public float SteeringWheelAngle;

    internal static Quaternion WheelRotation(float degrees, Vector3 axis) {
        // Degrees are converted to radians, and the axis scaled by that angle is passed to
        // DriveMath.Turn.
        return DriveMath.Turn(axis * (degrees * Mathf.PI / 180f));
    }
    public void ApplyWheelSpin(int wheel, float degrees) {
        // SpinAxes is used only when it has exactly four entries; otherwise every wheel spins
        // about local right.
        Vector3 axis = SpinAxes != null && SpinAxes.Length == 4 ? SpinAxes[wheel] : Vector3.right;
        Spin[wheel].localRotation = WheelRotation(degrees, axis);
    }
    public void ApplySteeringWheel(float roadAngleRadians) {
        // Both live motion and playback state are cleared so a directly set angle is not followed
        // by leftover smoothing; the wheel rests at the target for the road angle.
        _steeringMotion.Clear();
        _steeringPlayback.Clear();
        SetSteeringWheelPose(DriverSteeringPose.Rest(DriverSteeringMotion.Target(roadAngleRadians, VisualSteeringRatio)));
    }
    // Live driving advances the steering motion; otherwise the take is sampled at the playhead.
    internal void ApplyDrivingSteeringWheel(DemoDriveFrame frame, DemoDriveTake take, double playhead, object liveContext) {
        if (liveContext != null) {
            _steeringPlayback.Clear();
            // In live mode, playback state is cleared and the motion is advanced with this frame's
            // steering, time and rear traction loss.
            _steeringMotion.Advance(frame.Steering, VisualSteeringRatio, frame.Time, liveContext, DriverSteeringMotion.RearTractionLoss(frame));
            SetSteeringWheelPose(_steeringMotion.Pose);
            return;
        }
        // Outside live mode, motion state is cleared; with no take the wheel rests at the frame's
        // steering target, otherwise the take is sampled at the playhead.
        _steeringMotion.Clear();
        SetSteeringWheelPose(take == null ? DriverSteeringPose.Rest(DriverSteeringMotion.Target(frame.Steering, VisualSteeringRatio))
            : _steeringPlayback.Sample(take, playhead, VisualSteeringRatio));
    }
    void SetSteeringWheelPose(DriverSteeringPose pose) {
        DriverHands = pose;
        SteeringWheelAngle = pose.Angle;
        // The hands pose and angle are recorded even when no steering-wheel transform is assigned.
        if (SteeringWheel != null) SteeringWheel.localRotation = Quaternion.AngleAxis(SteeringWheelAngle, SteeringWheelAxis);
    }
    /// <summary>
    /// Centers the steering wheel, then puts each steer transform back at its center with no
    /// rotation and clears each spin rotation; Centers and Spin must be at least as long as Steer.
    /// </summary>
    public void ResetPose() { ApplySteeringWheel(0f); if (Steer == null) return; for (int index = 0; index < Steer.Length; index++) { if (Steer[index] != null) { Steer[index].localPosition = Centers[index]; Steer[index].localRotation = Quaternion.identity; } if (Spin[index] != null) Spin[index].localRotation = Quaternion.identity; } }
}
}
