/*
 * Animates two hands on a steering wheel. DriverRegrip carries each gripping hand with the wheel
 * and, once a hand has gone far enough in the turn direction, releases it, moves it back and
 * re-grips. _active and _phase track that transfer. DriverSteeringMotion converts road steering to
 * wheel degrees and advances a fixed copy of the regrip only at 120 Hz grid instants, so the pose
 * does not depend on frame timing. DriverSteeringPlayback replays a recorded take through that
 * motion, saving one state per whole second so a seek replays from the nearest earlier second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal struct DriverSteeringPose
    {
        internal float Angle;
        internal float Over;
        internal DriverHandGrip Left;
        internal DriverHandGrip Right;

        /// <summary>
        /// Left hand at 25 degrees and right at -25, the same rest angles Reset and the idle return
        /// use.
        /// </summary>
        internal static DriverSteeringPose Rest(float angle)
        { return new DriverSteeringPose { Angle = angle, Left = new DriverHandGrip { Angle = 25f }, Right = new DriverHandGrip { Angle = -25f } }; }
    }

    internal struct DriverRegrip
    {
        internal const float MaxFollowSpeed = 720f;
        private const float Acceleration = 6000f;
        private const float Limit = 75f;
        private const float ReleaseAngle = 68f;
        /// <summary>
        /// _active is 0 while both hands grip, 1 while the left is moving and 2 for the right.
        /// _phase orders a transfer that is not firm: 0 opens and stops the hand, 1 carries it to
        /// _target and 2 re-grips.
        /// </summary>
        private DriverHandGrip _left, _right;
        private float _wheel, _idle, _candidateAge, _candidateTravel, _target, _age, _tractionRelease, _catchAge;
        private int _active, _phase, _direction, _candidate, _lastCaught;
        private bool _redirected;
        private bool _firmTransfer;
        private bool _recovering;
        private float _duration, _jumpHold, _lastRate;

        internal void Reset(float angle) { this = default(DriverRegrip); _left.Angle = 25f; _right.Angle = -25f; _wheel = angle; }
        /// <summary>
        /// With dt of zero or less only the stored wheel angle changes, so the next call measures
        /// its delta from here.
        /// </summary>
        internal void Advance(float dt, float wheel, float tireSlip = 0f)
        {
            float delta = wheel - _wheel; _wheel = wheel;
            if (dt <= 0f) return;
            _catchAge += dt;
            // Slip below 0.03 gives no release and above 0.38 full release; _tractionRelease rises
            // toward it at 6 per second and falls at 3 per second.
            float traction = Smooth(Clamp((tireSlip - .03f) / .35f, 0f, 1f));
            _tractionRelease = Move(_tractionRelease, traction, dt * (traction > _tractionRelease ? 6f : 3f));
            float rate = delta / dt;
            int direction = Math.Abs(rate) > 12f ? Math.Sign(rate) : 0;
            // A rate over 900 deg/s, or a change of rate faster than 60000 deg/s², counts as a
            // jump and holds recovery for 0.25 s.
            _jumpHold = Math.Abs(rate) > 900f || Math.Abs(rate - _lastRate) > 60000f * dt ? .25f : Math.Max(0f, _jumpHold - dt);
            _lastRate = rate;
            if (_jumpHold > 0f || _tractionRelease > 0f) _recovering = true;
            else if (_active == 0 && Math.Min(_left.Angle * Math.Sign(rate), _right.Angle * Math.Sign(rate)) <= 40f) _recovering = false;
            _idle = direction == 0 ? _idle + dt : 0f;
            bool turnaround = false;
            if (direction != 0)
            {
                // A new direction is adopted only after lasting 0.05 s and covering 12 degrees,
                // which filters jitter; turnaround marks a reversal of an already set direction.
                if (_candidate != direction) { _candidate = direction; _candidateTravel = _candidateAge = 0f; }
                _candidateAge += dt; _candidateTravel += Math.Abs(delta);
                if (direction != _direction && _candidateAge >= .05f && _candidateTravel >= 12f) { turnaround = _direction != 0; _direction = direction; }
            }
            else { _candidate = 0; _candidateTravel = _candidateAge = 0f; }
            if (_active != 1) { Follow(ref _left, delta, rate, dt); LiftTo(ref _left, 0f, dt); }
            if (_active != 2) { Follow(ref _right, delta, rate, dt); LiftTo(ref _right, 0f, dt); }
            if (_active != 0)
            {
                // A quick reversal early in a soft transfer sends the hand to its own rest angle
                // instead, at most once per transfer.
                if (!_firmTransfer && turnaround && !_redirected && _phase < 2 && _age < .35f)
                { _redirected = true; _target = _active == 1 ? 25f : -25f; }
                Transfer(delta, rate, dt);
            }
            else if (_idle > .35f && (Math.Abs(wheel) < 2f || Math.Abs(wheel) > 90f))
            {
                if (Math.Abs(_left.Angle - 25f) > 1f) Begin(1, 25f, rate);
                else if (Math.Abs(_right.Angle + 25f) > 1f) Begin(2, -25f, rate);
            }
            else if (direction != 0 && _candidateTravel >= 12f && (direction == _direction ||
                (_tractionRelease == 0f && _direction == 0)))
            {
                float driveAngle = _left.Angle * direction, passengerAngle = _right.Angle * direction;
                // Faster turning releases sooner. At 200 deg/s, (200-100)*0.33 = 33 lowers the
                // release angle from 68 to 35 degrees, and traction release scales that reduction
                // away.
                float releaseAngle = ReleaseAngle - Math.Min(33f, Math.Max(0f, Math.Abs(rate) - 100f) * .33f) * (1f - _tractionRelease);
                // The hand further along in the turn is the one moved, and it is sent 50 degrees
                // to the far side of centre.
                int candidate = driveAngle >= passengerAngle ? 1 : 2;
                // While slip is releasing, the same hand cannot be picked again within 0.08 s of
                // its last catch.
                if (Math.Max(driveAngle, passengerAngle) >= releaseAngle &&
                    (_tractionRelease == 0f || candidate != _lastCaught || _catchAge >= .08f))
                    Begin(candidate, -direction * 50, rate);
            }
            Relax(ref _left, dt); Relax(ref _right, dt);
        }

        /// <summary>
        /// Relax heads toward 1 for an open hand, toward 0.55 for a closed hand that slipped and
        /// toward 0 for a firm one, at 8 per second.
        /// </summary>
        private static void Relax(ref DriverHandGrip hand, float dt)
        { hand.Relax = Move(hand.Relax, 1f - (1f - hand.Open) * (1f - .55f * hand.Slip), dt * 8f); }

        /// <summary>
        /// A firmly gripping hand copies the wheel delta exactly. Otherwise it is driven toward ±75
        /// degrees, following the sign of rate, with slip cutting the speed it may reach by up to
        /// 70 percent.
        /// </summary>
        private void Follow(ref DriverHandGrip hand, float delta, float rate, float dt)
        {
            float before = hand.Angle;
            float release = _tractionRelease * Smooth(Clamp(Math.Abs(rate) / 90f, 0f, 1f));
            float desired = hand.Angle + delta;
            // Passing 95 degrees either way forces recovery.
            if (Math.Abs(desired) > 95f) { _recovering = true; _jumpHold = .25f; }
            if (release == 0f && hand.Open == 0f && !_recovering && (_active == 0 || _firmTransfer))
            { hand.Angle = desired; hand.Velocity = rate; }
            else Drive(ref hand, rate * (1f - .7f * release), rate >= 0f ? Limit : -Limit, MaxFollowSpeed, dt);
            // Slip is 1 whenever the hand did not move by exactly the wheel delta.
            hand.Slip = Math.Abs(hand.Angle - before - delta) > .001f ? 1f : 0f;
        }

        /// <summary>
        /// Accelerates at up to 6000 deg/s² toward target, never faster than maxSpeed, wanted, or
        /// the speed from which it can still stop at target or at ±99 degrees.
        /// </summary>
        private static void Drive(ref DriverHandGrip hand, float wanted, float target, float maxSpeed, float dt)
        {
            float remaining = target - hand.Angle;
            // Positive root of v² + a·dt·v = 2·a·d, with a = 6000 and d the remaining distance; d
            // = 0 gives 0, so the hand settles on target.
            float brake = (float)((Math.Sqrt(36000000f * dt * dt + 48000f * Math.Abs(remaining)) - Acceleration * dt) * .5);
            float command = (float)(Math.Sign(remaining) * Math.Min(maxSpeed, Math.Min(Math.Abs(wanted), brake)));
            hand.Velocity = Move(hand.Velocity, command, Acceleration * dt);
            float exit = Math.Max(0f, 99f - Math.Sign(hand.Velocity) * hand.Angle);
            float speedLimit = (float)((Math.Sqrt(36000000f * dt * dt + 48000f * exit) - Acceleration * dt) * .5);
            hand.Velocity = Clamp(hand.Velocity, -speedLimit, speedLimit); hand.Angle += hand.Velocity * dt;
        }

        /// <summary>
        /// Transfers that start outside recovery are firm and follow a timed curve. The duration is
        /// safeAngle over rate, kept within 0.06 to 0.3 s: a holding hand at 20 with rate 200 gives
        /// 50/200 = 0.25 s.
        /// </summary>
        private void Begin(int hand, float target, float rate)
        {
            _active = hand; _phase = 0; _target = target; _age = 0f; _redirected = false;
            DriverHandGrip secure = hand == 1 ? _right : _left;
            _firmTransfer = !_recovering;
            if (_firmTransfer)
            {
                float safeAngle = Math.Max(20f, 70f - secure.Angle * Math.Sign(rate));
                _duration = Math.Max(.06f, Math.Min(.3f, safeAngle / Math.Max(1f, Math.Abs(rate))));
            }
        }

        /// <summary>
        /// Critically damped spring toward target at 20 per second, stepped in closed form so any
        /// dt stays stable; it snaps once lift and speed are negligible.
        /// </summary>
        private static void LiftTo(ref DriverHandGrip hand, float target, float dt)
        {
            float offset = hand.Lift - target, next = hand.LiftVelocity + 20f * offset, decay = (float)Math.Exp(-20f * dt);
            hand.Lift = target + (offset + next * dt) * decay;
            hand.LiftVelocity = (hand.LiftVelocity - 20f * next * dt) * decay;
            if (Math.Abs(hand.Lift - target) < 1e-5f && Math.Abs(hand.LiftVelocity) < .001f)
            { hand.Lift = target; hand.LiftVelocity = 0f; }
        }

        /// <summary>
        /// Works on the moving hand in a local and writes it back to _left or _right before
        /// returning.
        /// </summary>
        private void Transfer(float delta, float rate, float dt)
        {
            DriverHandGrip releasing = _active == 1 ? _left : _right;
            _age += dt;
            // A jump during a firm transfer drops to the phased path, skipping the open step if
            // the hand is already mostly open.
            if (_firmTransfer && _jumpHold > 0f)
            { _firmTransfer = false; _phase = releasing.Open > .8f ? 1 : 0; releasing.Velocity = Clamp(releasing.Velocity, -MaxFollowSpeed, MaxFollowSpeed); }
            if (_firmTransfer)
            {
                DriverHandGrip taking = _active == 1 ? _right : _left;
                float safeAngle = Math.Max(10f, 70f - taking.Angle * Math.Sign(rate));
                // The deadline can only move earlier, as the holding hand nears 70 degrees in the
                // turn direction.
                _duration = Math.Min(_duration, _age + Math.Max(.06f, safeAngle / Math.Max(1f, Math.Abs(rate))));
                float left = Math.Max(1e-6f, _duration - _age + dt);
                // Cubic Hermite from the hand's angle and velocity to _target, arriving at the
                // wheel's rate, evaluated one dt into the remaining time.
                float h = Math.Min(1f, dt / left), p0 = releasing.Angle, m0 = releasing.Velocity * left;
                float p1 = _target, m1 = rate * left;
                float angle = (2f * h * h * h - 3f * h * h + 1f) * p0 + (h * h * h - 2f * h * h + h) * m0 + (-2f * h * h * h + 3f * h * h) * p1 + (h * h * h - h * h) * m1;
                float omega = ((6f * h * h - 6f * h) * p0 + (3f * h * h - 4f * h + 1f) * m0 + (-6f * h * h + 6f * h) * p1 + (3f * h * h - 2f * h) * m1) / left;
                // A step faster than 2400 deg/s or an angle past 100 degrees abandons the curve
                // for recovery.
                if (Math.Abs(angle - releasing.Angle) > 2400f * dt || Math.Abs(angle) > 100f)
                { _firmTransfer = false; _recovering = true; _jumpHold = .25f; _phase = 0; releasing.Velocity = Clamp(releasing.Velocity, -MaxFollowSpeed, MaxFollowSpeed); }
                else
                {
                    releasing.Angle = angle;
                    releasing.Velocity = omega;
                    float progress = Clamp(_age / _duration, 0f, 1f);
                    // Open rises over the first fifth of the transfer and falls over the last
                    // fifth; lift peaks at 0.8 at mid progress, since 12.8 × 0.5² × 0.5² = 0.8.
                    releasing.Open = Smooth(Clamp(progress / .2f, 0f, 1f)) * Smooth(Clamp((1f - progress) / .2f, 0f, 1f));
                    releasing.Lift = 12.8f * progress * progress * (1f - progress) * (1f - progress);
                    releasing.LiftVelocity = 0f; releasing.Slip = progress < 1f ? 1f : 0f;
                    if (progress >= 1f)
                    { releasing.Angle += rate * Math.Max(0f, dt - left); releasing.Velocity = rate; _lastCaught = _active; _catchAge = 0f; _active = 0; }
                    // On completion _active is already 0, so _lastCaught picks the hand to write
                    // back.
                    if (_active == 1 || (_active == 0 && _lastCaught == 1)) _left = releasing; else _right = releasing;
                    return;
                }
            }
            if (_phase == 0)
            {
                Drive(ref releasing, 0f, releasing.Angle, MaxFollowSpeed, dt);
                releasing.Open = Move(releasing.Open, 1f, dt / (.06f + .03f * _tractionRelease));
                LiftTo(ref releasing, .45f + .55f * _tractionRelease, dt);
                // Phase 0 ends only when the hand is fully open and nearly still.
                if (releasing.Open == 1f && Math.Abs(releasing.Velocity) < 1f) _phase = 1;
            }
            else if (_phase == 1)
            {
                Drive(ref releasing, 600f, _target, 600f, dt);
                float distance = Math.Abs(_target - releasing.Angle);
                LiftTo(ref releasing, (.45f + .55f * _tractionRelease) * Smooth(Clamp(distance / 50f, 0f, 1f)), dt);
                // Phase 1 ends once the hand is within 0.3 degrees of _target, slower than 10
                // deg/s and lowered below 0.15.
                if (distance < .3f && Math.Abs(releasing.Velocity) < 10f && releasing.Lift < .15f) { _phase = 2; releasing.Slip = 1f; }
            }
            else { Follow(ref releasing, delta, rate, dt); LiftTo(ref releasing, 0f, dt); releasing.Open = Move(releasing.Open, 0f, dt / (.06f + .03f * _tractionRelease)); }
            if (_active == 1) _left = releasing; else _right = releasing;
            // The transfer ends when the re-gripping hand has fully closed.
            if (_phase == 2 && releasing.Open == 0f) { _lastCaught = _active; _catchAge = 0f; _active = 0; }
        }

        /// <summary>
        /// 180 minus the shortest angle between the two: 180 when they coincide, 0 when opposite;
        /// 25 and -25 give 130.
        /// </summary>
        internal static float RimSeparation(float left, float right)
        {
            float separation = Math.Abs((left - right) % 360f);
            return 180f - (separation > 180f ? 360f - separation : separation);
        }

        /// <summary>
        /// Marks a hand slipped if its change over the whole frame differs from the wheel's,
        /// covering the fixed steps and the partial step together.
        /// </summary>
        internal void MarkFrameSlip(DriverSteeringPose before, float delta)
        {
            if (Math.Abs(_left.Angle - before.Left.Angle - delta) > .001f) _left.Slip = 1f;
            if (Math.Abs(_right.Angle - before.Right.Angle - delta) > .001f) _right.Slip = 1f;
        }

        internal DriverSteeringPose Pose { get { return new DriverSteeringPose { Angle = _wheel, Left = _left, Right = _right }; } }

        private static float Move(float a, float b, float step) { return a + Clamp(b - a, -step, step); }
        private static float Clamp(float v, float lo, float hi) { return Math.Max(lo, Math.Min(hi, v)); }
        private static float Smooth(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }
    }

    internal sealed class DriverSteeringMotion
    {
        /// <summary>
        /// A NaN Time makes the first Advance reset.
        /// </summary>
        internal DriverSteeringSnapshot State = new DriverSteeringSnapshot { Time = double.NaN };

        internal DriverSteeringPose Pose { get { return State.Regrip.Pose; } }

        /// <summary>
        /// For example, 0.1 rad with ratio 15 gives about 85.9 degrees.
        /// </summary>
        internal static float Target(float roadRadians, float ratio)
        { return (float)(roadRadians * 180f / Math.PI * ratio); }

        internal float Advance(float roadRadians, float ratio, double time, object context, float tireSlip = 0f)
        {
            float target = Target(roadRadians, ratio);
            double dt = time - State.Time;
            // Restarts at rest on a new context, on the first call, when time runs backward, or
            // after a gap over 0.25 s.
            if (context != State.Context || double.IsNaN(State.Time) || dt < 0d || dt > .25d)
            {
                State.Regrip.Reset(target);
                State.FixedRegrip = State.Regrip;
                State.FixedTime = time;
            }
            else if (dt > 0d)
            {
                DriverSteeringPose before = State.Regrip.Pose;
                // Integrate exactly at the canonical 120 Hz update instants.
                long slot = (long)Math.Floor(State.FixedTime * 120d + 1e-6) + 1L;
                double next = slot / 120d;
                while (next <= time + 1e-9d)
                {
                    // Wheel angle and slip at each grid instant are interpolated between the
                    // previous call's values and this one's.
                    float weight = (float)Math.Max(0d, Math.Min(1d, (next - State.Time) / dt));
                    State.FixedRegrip.Advance((float)(next - State.FixedTime), State.Angle + (target - State.Angle) * weight,
                        State.TireSlip + (tireSlip - State.TireSlip) * weight);
                    State.FixedTime = next; next = ++slot / 120d;
                }
                // The fixed state only lands on grid instants. The remainder up to time is applied
                // to a separate copy, so the shown pose tracks time without changing later steps.
                State.Regrip = State.FixedRegrip; State.Regrip.Advance(time - State.FixedTime > 1e-7d ? (float)(time - State.FixedTime) : 0f, target, tireSlip);
                State.Regrip.MarkFrameSlip(before, target - State.Angle);
            }
            else State.Regrip.Advance(0f, target, tireSlip);
            State.Time = time; State.Context = context; State.Angle = target; State.TireSlip = tireSlip;
            return target;
        }

        internal void Clear() { State = new DriverSteeringSnapshot { Time = double.NaN }; }
        internal static float RearTractionLoss(DemoDriveFrame frame) { return Math.Max(frame.Smoke.RL, frame.Smoke.RR); }

        internal static float SampleSteering(DemoDriveTake take, double time)
        { return SampleInput(take, time, false); }

        internal static float SampleTireSlip(DemoDriveTake take, double time)
        { return SampleInput(take, time, true); }

        /// <summary>
        /// Binary search assumes frames sorted by Time. Before the first frame the first value
        /// holds; after the last, steering holds but slip drops to 0.
        /// </summary>
        private static float SampleInput(DemoDriveTake take, double time, bool slip)
        {
            List<DemoDriveFrame> frames = take.Frames;
            int low = 0, high = frames.Count - 1;
            if (high < 0) return 0f;
            if (time <= frames[0].Time) return slip ? RearTractionLoss(frames[0]) : frames[0].Steering;
            if (time >= frames[high].Time) return slip ? time > frames[high].Time ? 0f : RearTractionLoss(frames[high]) : frames[high].Steering;
            while (high - low > 1)
            {
                int mid = (low + high) / 2;
                if (frames[mid].Time <= time) low = mid; else high = mid;
            }
            DemoDriveFrame a = frames[low], b = frames[high];
            float va = slip ? RearTractionLoss(a) : a.Steering;
            float vb = slip ? RearTractionLoss(b) : b.Steering;
            // Exact hits return the stored value rather than an interpolated one.
            if ((float)time == a.Time) return va;
            if ((float)time == b.Time) return vb;
            return va + (vb - va) * (float)((time - a.Time) / (b.Time - a.Time));
        }
    }

    internal sealed class DriverSteeringPlayback
    {
        private DemoDriveTake _take;
        private int _count;
        private float _ratio;
        private readonly List<DriverSteeringSnapshot> _checkpoints = new List<DriverSteeringSnapshot>();
        private readonly DriverSteeringMotion _worker = new DriverSteeringMotion();

        internal void Clear() { _take = null; _checkpoints.Clear(); _worker.Clear(); }

        internal DriverSteeringPose Sample(DemoDriveTake take, double playhead, float ratio)
        {
            // A different take, frame count or ratio discards the saved states and restarts from
            // time 0.
            if (!ReferenceEquals(take, _take) || take.Frames.Count != _count || ratio != _ratio)
            {
                Clear(); _take = take; _count = take.Frames.Count; _ratio = ratio;
                _worker.Advance(DriverSteeringMotion.SampleSteering(take, 0d), ratio, 0d, take, DriverSteeringMotion.SampleTireSlip(take, 0d));
                _checkpoints.Add(_worker.State);
            }
            // Extend past the last input sample while the channels are
            // still decaying.
            double end = _count == 0 ? 0d : take.Frames[_count - 1].Time;
            // Offset from StartTime is clamped to 0 through 6 s past the last frame.
            double offset = Math.Max(0d, Math.Min(end + 6d, playhead - take.StartTime));
            int bucket = (int)Math.Floor(offset);
            // Saved states are built on demand, each by replaying one second from the previous, so
            // index k holds the state at k seconds.
            while (_checkpoints.Count <= bucket)
            {
                _worker.State = _checkpoints[_checkpoints.Count - 1]; AdvanceTo(_checkpoints.Count);
                _checkpoints.Add(_worker.State);
            }
            _worker.State = _checkpoints[bucket]; AdvanceTo(offset);
            return _worker.Pose;
        }

        private void AdvanceTo(double time)
        {
            // Steps land on a 120 Hz grid counted from the saved state's time, so each Advance
            // sees a gap of at most 1/120 s and never resets.
            double checkpointTime = _worker.State.Time;
            int slot = 1;
            while (_worker.State.Time < time)
            {
                double next = Math.Min(time, checkpointTime + slot / 120d);
                _worker.Advance(DriverSteeringMotion.SampleSteering(_take, next), _ratio, next, _take, DriverSteeringMotion.SampleTireSlip(_take, next));
                slot++;
            }
        }
    }
}
