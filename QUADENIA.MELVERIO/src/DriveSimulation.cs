/*
 * Advances a four-wheeled rigid-body vehicle in fixed substeps of at most 1/120 s. Each substep
 * smooths the driver inputs and steering, then probes the road and solves suspension impulses,
 * then solves driveline, brake and tire friction impulses, and finally lets the contact solver
 * move the body. Configure must run first: it sets the wheel geometry, mass and inertia that every
 * later step reads. Wheel Load, Omega and BrakeImpulse are shared state: Suspension writes Load,
 * and Tires reads it to set each wheel's friction limit. Shift and ToggleIgnition change the gear,
 * clutch and engine timers that Controls and ShiftThrottle then act on.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal sealed class DriveSimulation
    {
        internal readonly DriveRigidBody Body = new DriveRigidBody();
        /// <summary>
        /// Indices 0 and 1 are the steered front wheels and take the front weight and brake share.
        /// Indices 2 and 3 are the rear wheels, which are driven through Powertrain.Solve and
        /// braked by the handbrake. Each pair (0,1) and (2,3) is also one axle in the roll
        /// transfer.
        /// </summary>
        internal readonly DriveWheel[] Wheels = new[] { new DriveWheel(), new DriveWheel(), new DriveWheel(), new DriveWheel() };
        /// <summary>
        /// Both timers start well past every threshold they are compared with (0.9 s, ShiftTime),
        /// so a new simulation counts as settled. Controls caps both at 1000.
        /// </summary>
        internal float EngineAge = 10f;
        internal float ShiftAge = 10f;
        internal float Steering;
        internal float Rpm;
        /// <summary>
        /// Set by Controls from the handbrake slide amount and multiplied into the rear tire grip.
        /// </summary>
        internal float RearGrip = 1f;
        internal float Slip;
        internal float TireSqueal;
        internal float Wheelbase = 2.4f;
        internal float SteeringRatio = 14f;
        internal bool Ignition;
        internal bool Lights = true;
        /// <summary>
        /// True while a gear points against the car's motion faster than 0.25 m/s. While it holds,
        /// throttle acts as brake and the clutch stays open.
        /// </summary>
        internal bool DirectionChanging { get; private set; }
        internal int Gear = 1;
        internal float Clutch { get; private set; } = 1f;
        internal float EngineThrottle { get; private set; }
        /// <summary>
        /// Signed speed along the body's forward axis; negative when rolling backward.
        /// </summary>
        internal float LongSpeed => Vector3.Dot(Body.Velocity, Body.Rotation * Vector3.forward);
        internal float RoadSpeed => Body.Velocity.magnitude;
        internal float YawRate => Vector3.Dot(Body.AngularVelocity, Body.Rotation * Vector3.up);
        internal bool Grounded => Wheels[0].Contact || Wheels[1].Contact || Wheels[2].Contact || Wheels[3].Contact;

        /// <summary>
        /// Scales the model-space wheel centres and radii, and stretches each wheel's z about the
        /// axle midpoint by WheelbaseScale. For example, with middle 0, a centre z of 1.2 and
        /// WheelbaseScale 1.1, the stretched z is 1.32 before the overall scale. Origin is read
        /// first and written back last, so the body's origin ends where it started.
        /// </summary>
        internal void Configure(DemoDriveTrack settings, Vector3[] centers, float[] radii, Bounds bounds, float scale)
        {
            Vector3 origin = Body.Origin;
            var tuning = settings.Tuning;
            Body.Mass = tuning.Mass;
            _scale = scale;
            float front = (centers[0].z + centers[1].z) * 0.5f;
            float rear = (centers[2].z + centers[3].z) * 0.5f;
            float middle = (front + rear) * 0.5f;
            for (int i = 0; i < 4; i++)
            {
                var wheel = Wheels[i];
                wheel.Center = centers[i] * scale;
                wheel.Center.z = (middle + (centers[i].z - middle) * tuning.WheelbaseScale) * scale;
                wheel.Radius = radii[i] * scale;
                wheel.MaxCompression = tuning.Travel * scale;
                // Uses a wheel inertia of 12·r², floored at 0.2. For r = 0.3 this gives 1.08 and
                // an inverse of about 0.93. Below r ≈ 0.13 the floor applies.
                wheel.InverseInertia = 1f / Math.Max(0.2f, 12f * wheel.Radius * wheel.Radius);
            }
            Wheelbase = Math.Max(0.4f, (front - rear) * scale * tuning.WheelbaseScale);
            float ground = 0f;
            // Averages the bottoms of the four wheels in model space to get the ground height that
            // the centre-of-mass height is measured from.
            for (int i = 0; i < 4; i++) ground += (centers[i].y - radii[i]) * 0.25f;
            // The z value reuses already scaled quantities: it sits FrontWeight of the wheelbase
            // ahead of rear wheel 2.
            Body.Center = new Vector3(bounds.center.x * scale, (ground + tuning.CenterOfMassHeight) * scale, Wheels[2].Center.z + Wheelbase * tuning.FrontWeight);
            Vector3 dimensions = bounds.size * scale;
            float width = Math.Max(0.8f, dimensions.x);
            float height = Math.Max(0.5f, dimensions.y);
            float length = Math.Max(1.5f, dimensions.z);
            // Uses solid-box inertia for each axis, with each dimension floored so that a tiny
            // bounds box cannot give near-zero inertia. Only the yaw axis is scaled by YawInertia.
            Body.Inertia = new Vector3(tuning.Mass * (height * height + length * length) / 12f, tuning.Mass * (width * width + length * length) / 12f * tuning.YawInertia, tuning.Mass * (width * width + height * height) / 12f);
            Body.Origin = origin;
        }

        internal void MatchWheelSpeed()
        {
            // Sets every wheel's tread speed to the body's forward speed, so no longitudinal slip
            // remains.
            foreach (var wheel in Wheels) wheel.Omega = LongSpeed / wheel.Radius;
        }

        internal void ToggleIgnition()
        {
            Ignition = !Ignition;
            // Resetting EngineAge holds off the shift-throttle blend in ShiftThrottle for 0.9 s.
            EngineAge = 0f;
        }

        /// <summary>
        /// Clamps the target to the range -1..gears and returns false if the gear would not change.
        /// Otherwise it opens the clutch and restarts ShiftAge; Controls re-engages the clutch once
        /// ShiftTime has passed.
        /// </summary>
        internal bool Shift(int delta, int gears)
        {
            int gear = Math.Max(-1, Math.Min(gears, Gear + delta));
            if (gear == Gear) return false;
            // Shifting out of neutral uses the last non-zero direction. So 1→0→-1 is still seen as
            // a reversal.
            int forward = Gear == 0 ? _gearDirection : Math.Sign(Gear);
            _gearDirection = forward;
            _shiftFrom = Gear;
            Gear = gear;
            ShiftAge = 0f;
            Clutch = 0f;
            if (Gear == 0) DirectionChanging = false;
            else
            {
                _gearDirection = Math.Sign(Gear);
                // Example: rolling forward at 5 m/s and shifting 1→-1 gives forward = 1 and
                // direction -1. LongSpeed·-1 is -5, which is below -0.25, so DirectionChanging
                // becomes true.
                DirectionChanging = (DirectionChanging || forward != _gearDirection) && LongSpeed * _gearDirection < -0.25f;
            }
            return true;
        }

        internal void Step(DemoDriveTrack settings, DriveInput input, IDriveRoadQuery road, IDriveCollisionQuery collisions, float dt)
        {
            // Split the step into substeps of at most 1/120 s.
            int steps = Math.Max(1, (int)Math.Ceiling(dt * 120f - 0.00001f));
            // dt = 1/60 gives 2 substeps, because the tiny subtraction keeps an exact multiple
            // from rounding up. dt = 0.02 gives ceil(2.4) = 3 substeps of about 0.0067 s. A dt of
            // zero or less still runs one substep.
            dt /= steps;
            for (int step = 0; step < steps; step++)
            {
                // While righting is active, the driver input is replaced by full brake, and the
                // righting step runs after the tire forces but before the body is moved.
                bool righting = Righting.Active;
                Controls(settings, righting ? new DriveInput { Brake = 1f } : input, dt);
                // Suspension must run before Tires, because the tire friction limits come from the
                // wheel loads it computes.
                Suspension(settings, road, dt);
                Tires(settings, dt);
                DriveHandling.CatchYaw(this, settings, input, dt);
                if (righting) Righting.Step(Body, dt);
                DriveContactSolver.Move(Body, collisions, dt);
            }
        }

        /// <summary>
        /// Each input is eased by DriveMath.Move with a step of dt divided by a response time. The
        /// handbrake (0.07) responds fastest and the clutch (0.22) slowest.
        /// </summary>
        private void Controls(DemoDriveTrack settings, DriveInput input, float dt)
        {
            var tuning = settings.Tuning;
            EngineAge = Math.Min(1000f, EngineAge + dt);
            ShiftAge = Math.Min(1000f, ShiftAge + dt);
            if (Gear == 0) DirectionChanging = false;
            else if (DirectionChanging && LongSpeed * Math.Sign(Gear) >= -0.25f) DirectionChanging = false;
            _throttle = DriveMath.Move(_throttle, DriveMath.Clamp(input.Throttle, 0f, 1f), dt / 0.12f);
            // During a reversal the throttle pedal becomes a brake request.
            float requestedBrake = Math.Max(input.Brake, DirectionChanging ? input.Throttle : 0f);
            _brake = DriveMath.Move(_brake, DriveMath.Clamp(requestedBrake, 0f, 1f), dt / 0.08f);
            _handbrake = DriveMath.Move(_handbrake, input.Handbrake ? 1f : 0f, dt / 0.07f);
            // The rear slide follows the handbrake quickly while it is held (0.08). After release
            // it recovers at tuning.GripRecovery.
            _rearSliding = DriveMath.Move(_rearSliding, _handbrake, dt / (input.Handbrake ? 0.08f : tuning.GripRecovery));
            // The clutch closes only when all of these hold: in gear, not reversing, ShiftTime
            // elapsed since the last shift, and handbrake below 0.9.
            Clutch = DriveMath.Move(Clutch, Gear != 0 && !DirectionChanging && ShiftAge >= settings.Audio.ShiftTime && _handbrake < 0.9f ? 1f : 0f, dt / 0.22f);
            // Example: with HandbrakeGrip 0.4 and a full slide, RearGrip = 1 - 0.6·0.3 = 0.82.
            RearGrip = 1f - _rearSliding * (1f - tuning.HandbrakeGrip) * 0.3f;
            float speed = Body.Velocity.magnitude;
            float steerLock = DriveTireResponse.InputLock(settings, speed, Wheelbase);
            // Flooring the forward speed at 2 keeps the slip angle from swinging wildly near
            // standstill.
            float slipAngle = (float)Math.Atan2(Vector3.Dot(Body.Velocity, Body.Rotation * Vector3.right), Math.Max(2f, Math.Abs(LongSpeed)));
            bool drifting = LongSpeed > 3f && (Body.Rotation * Vector3.up).y > 0.5f && Grounded && ((input.Handbrake && Math.Abs(input.Steer) > 0.05f) || Math.Abs(slipAngle) > 0.14f);
            _driftAssist = DriveMath.Move(_driftAssist, drifting ? 1f : 0f, dt / (drifting ? 0.1f : 0.7f));
            // Above 3 m/s, grounded and upright, the target comes from SteeringTarget. Otherwise
            // it is the raw input times the speed-dependent lock.
            float target = LongSpeed > 3f && Grounded && (Body.Rotation * Vector3.up).y > 0.5f ?
                DriveTireResponse.SteeringTarget(input.Steer, steerLock, tuning.LowSpeedLock * Mathf.Deg2Rad, slipAngle, YawRate, speed, tuning.Stability, 1f) :
                DriveMath.Clamp(input.Steer, -1f, 1f) * steerLock;
            float rate = DriveHandling.RackRate(input.Steer == 0f ? tuning.ReturnRate : tuning.SteerRate, SteeringRatio, input.Steer == 0f);
            // When the driver steers in the same sign as a slip angle above 0.08 rad, the rack
            // rate is blended toward the faster return rate. The blend input (|slip| - 0.08)/0.15
            // reaches 1 at 0.23 rad.
            if (LongSpeed > 3f && Math.Abs(slipAngle) > 0.08f && input.Steer * slipAngle > 0f)
            {
                float quickReverse = DriveHandling.RackRate(tuning.ReturnRate, SteeringRatio, true);
                rate += (Math.Max(rate, quickReverse) - rate) * DriveTireResponse.Smooth((Math.Abs(slipAngle) - 0.08f) / 0.15f);
            }
            Steering = Handling.Steering(Steering, target, rate, tuning.DirectHandling, dt);
        }

        /// <summary>
        /// Applies gravity and drag to the body, probes each wheel against the road, and turns
        /// compression into target loads with roll transfer. It then solves the loads as
        /// soft-constraint impulses over 8 iterations.
        /// </summary>
        private void Suspension(DemoDriveTrack settings, IDriveRoadQuery road, float dt)
        {
            var tuning = settings.Tuning;
            Vector3 up = Body.Rotation * Vector3.up;
            Vector3 center = Body.Origin;
            Body.Velocity += Vector3.down * (9.81f * dt);
            // Example: with Drag 0.01 at 30 m/s and dt = 1/120, the velocity is divided by 1.0025.
            Body.Velocity *= 1f / (1f + tuning.Drag * Body.Velocity.magnitude * dt);
            float range = tuning.Travel * _scale;
            for (int i = 0; i < 4; i++)
            {
                var wheel = Wheels[i];
                wheel.Contact = false;
                wheel.SquealSurface = false;
                wheel.Load = 0f;
                // A wheel without contact is left fully extended, with no load.
                wheel.Compression = -range;
                Vector3 point = center + Body.Rotation * wheel.Center;
                Quaternion orientation = Body.Rotation * DriveMath.Turn(Vector3.up * (i < 2 ? Steering : 0f));
                DriveRoadHit hit = default;
                // Uses the per-wheel query when the road provides one. Otherwise it casts from
                // range above the wheel along -up for radius + 2·range; a null road gives no
                // contact. Hits whose normal is more than about 75° from the body's up are
                // rejected.
                if ((road is IDriveWheelQuery queryWheel ? queryWheel.Wheel(i, point, orientation, range, out hit) : road != null && road.Road(point + up * range, -up, wheel.Radius + 2f * range, out hit)) && !(Vector3.Dot(hit.Normal, up) < 0.25f))
                {
                    wheel.Contact = true;
                    wheel.Point = hit.Point;
                    wheel.Normal = hit.Normal;
                    wheel.SurfaceVelocity = hit.Velocity;
                    wheel.SquealSurface = hit.Squeal;
                    // The cast starts range above the wheel point, so with range 0.2, radius 0.3
                    // and distance 0.5 the compression is 0. Shorter hits compress the spring, up
                    // to MaxCompression.
                    wheel.Compression = DriveMath.Clamp(range + wheel.Radius - hit.Distance, -range, wheel.MaxCompression);
                    float staticLoad = tuning.Mass * 9.81f * (i < 2 ? tuning.FrontWeight : 1f - tuning.FrontWeight) * 0.5f;
                    // The static share is half of one axle's weight. Spring compression adds to
                    // it, and the result is capped at twice the car's weight.
                    wheel.Load = DriveMath.Clamp(staticLoad + tuning.Spring * 250f * wheel.Compression, 0f, tuning.Mass * 9.81f * 2f);
                }
            }

            // Per axle, moves load from one wheel to the other in proportion to their compression
            // difference, reduced as BodyLean grows. The clamp keeps either wheel's load from
            // going negative.
            for (int pair = 0; pair < 4; pair += 2)
            {
                var left = Wheels[pair];
                var right = Wheels[pair + 1];
                if (!left.Contact || !right.Contact) continue;
                float roll = (left.Compression - right.Compression) * tuning.Spring * 250f * DriveMath.Clamp(1f - tuning.BodyLean * 0.5f, 0f, 1f) * 0.35f;
                roll = DriveMath.Clamp(roll, -left.Load, right.Load);
                left.Load += roll;
                right.Load -= roll;
            }

            // Bias and softness turn each load into a soft contact constraint. Load is then
            // cleared, because the loop below rebuilds it as an accumulated impulse.
            float denominator = tuning.Damping * 250f + tuning.Spring * 250f * dt;
            foreach (var wheel in Wheels) if (wheel.Contact)
            {
                wheel.SpringBias = wheel.Load / denominator;
                wheel.SpringSoftness = 1f / (dt * denominator);
                wheel.SpringDenominator = Body.EffectiveInverseMass(wheel.Point, wheel.Normal) + wheel.SpringSoftness;
                wheel.Load = 0f;
            }
            // Sequential impulses with the wheel order reversed on odd iterations. The accumulated
            // impulse is clamped to 0..2mg·dt, so the springs only push. Each wheel applies only
            // the change from its previous value, and Load ends as impulse/dt.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                for (int order = 0; order < 4; order++)
                {
                    int i = ((iteration & 1) == 0 ? order : 3 - order);
                    var wheel = Wheels[i];
                    if (!wheel.Contact) continue;
                    float previous = wheel.Load * dt;
                    float speed = Vector3.Dot(Body.PointVelocity(wheel.Point) - wheel.SurfaceVelocity, wheel.Normal);
                    float next = DriveMath.Clamp(previous + (wheel.SpringBias - speed - wheel.SpringSoftness * previous) / wheel.SpringDenominator, 0f, tuning.Mass * 9.81f * 2f * dt);
                    Body.Impulse(wheel.Normal * (next - previous), wheel.Point);
                    wheel.Load = next / dt;
                }
            }
        }

        /// <summary>
        /// Starts the powertrain for this substep and builds each wheel's brake limit, tire frame
        /// and solver terms. It then runs 12 iterations of driveline, brake and combined tire
        /// friction impulses. Finally it integrates wheel spin, smoke and engine rpm.
        /// </summary>
        private void Tires(DemoDriveTrack settings, float dt)
        {
            var tuning = settings.Tuning;
            var audio = settings.Audio;
            Vector3 up = Body.Rotation * Vector3.up;
            EngineThrottle = ShiftThrottle(settings);
            Powertrain.Begin(settings, Wheels, Rpm, EngineThrottle, Ignition, EngineAge, Gear, Clutch * (1f - _handbrake), dt);
            float longSpeed = LongSpeed;
            float lateralSpeed = Vector3.Dot(Body.Velocity, Body.Rotation * Vector3.right);
            float roadSpeed = Body.Velocity.magnitude;
            // This is the largest yaw rate the tires can hold. For example, Grip 1 at 20 m/s gives
            // 0.49 rad/s; the speed floor of 4 caps it at low speed.
            float tireLimit = settings.Grip * 9.81f / Math.Max(4f, roadSpeed);
            float bicycleYawRate = DriveMath.Clamp(longSpeed * (float)Math.Tan(Steering) / Wheelbase, -tireLimit, tireLimit);
            // Multiplied by the sign of forward speed, so the body slip angle keeps its meaning
            // when reversing.
            float beta = (float)Math.Atan2(lateralSpeed, Math.Max(4f, Math.Abs(longSpeed))) * Math.Sign(longSpeed);
            float yawGrip = 1f - DriveTireResponse.Smooth((Math.Abs(beta) - 0.04f) / 0.1f);
            // Stability braking fades out as the body slip grows past 0.04 rad and while drift
            // assist is active.
            yawGrip *= 1f - _driftAssist;
            bool oversteer = roadSpeed > 5f && Math.Abs(longSpeed) > 3f && up.y > 0.4f && (Math.Abs(YawRate) > Math.Abs(bicycleYawRate) + 0.06f || Math.Abs(beta) > 0.055f);
            float yawError = bicycleYawRate - YawRate + beta * 1.6f;
            // Picks front wheel index 1 or 0 from the sign of yawError·longSpeed. Only that wheel
            // gets the stability brake.
            int stabilized = yawError * longSpeed > 0f ? 1 : 0;
            Slip = 0f;
            TireSqueal = 0f;

            for (int i = 0; i < 4; i++)
            {
                var wheel = Wheels[i];
                wheel.LongImpulse = 0f;
                wheel.SideImpulse = 0f;
                wheel.BrakeImpulse = 0f;
                // BrakeBias splits the braking force between the axles, and the 0.5 halves it per
                // wheel.
                float brakeForce = _brake * settings.Brake * 1200f * (i < 2 ? tuning.BrakeBias : 1f - tuning.BrakeBias) * 0.5f;
                float surfaceSpeed = wheel.Contact ? Vector3.Dot(Body.PointVelocity(wheel.Point) - wheel.SurfaceVelocity, Body.Rotation * Vector3.forward) : 0f;
                // True when the tread runs below 78% of a ground speed above 3 m/s. Its brake
                // force then drops to 8%, letting the wheel spin back up.
                bool loadedWheelSpin = Math.Abs(surfaceSpeed) > 3f && wheel.Omega * wheel.Radius * Math.Sign(surfaceSpeed) < Math.Abs(surfaceSpeed) * 0.78f;
                if (loadedWheelSpin) brakeForce *= 0.08f;
                // Sized from the yaw error times yaw inertia over the wheel's lateral arm (floored
                // at 0.3), and capped at 0.3 of the car's weight.
                if (oversteer && i == stabilized) brakeForce += Math.Min(tuning.Mass * 9.81f * 0.3f, Math.Abs(yawError) * Body.Inertia.y * 2f / Math.Max(0.3f, Math.Abs(wheel.Center.x - Body.Center.x))) * tuning.Stability * (1f - _handbrake) * yawGrip;
                float handbrakeForce = i >= 2 ? _handbrake * tuning.HandbrakeForce * tuning.Mass * 9.81f : 0f;
                float rearViscousForce = wheel.Contact ? wheel.Load * 0.012f : 0f;
                // Stored as a torque impulse per substep. It is set even for airborne wheels, so
                // they can still be braked.
                wheel.BrakeLimit = (brakeForce + handbrakeForce + rearViscousForce) * wheel.Radius * dt;
                if (!wheel.Contact || wheel.Load <= 0f) continue;

                // Gives each front wheel its own angle from its lateral offset. With wheelbase 2.4
                // and steering 0.2 rad, x = 0.75 gives about 0.214 rad and x = -0.75 about 0.189
                // rad.
                float steerAngle = i < 2 ? (float)Math.Atan2(Wheelbase * Math.Tan(Steering), Wheelbase - wheel.Center.x * Math.Tan(Steering)) : 0f;
                Vector3 directionRoad = Body.Rotation * new Vector3((float)Math.Sin(steerAngle), 0f, (float)Math.Cos(steerAngle));
                // Forward is projected onto the contact plane, and side is taken perpendicular to
                // both the normal and forward.
                wheel.Forward = DriveMath.Plane(directionRoad, wheel.Normal).normalized;
                wheel.Side = Vector3.Cross(wheel.Normal, wheel.Forward).normalized;
                Vector3 relative = Body.PointVelocity(wheel.Point) - wheel.SurfaceVelocity;
                float local = Vector3.Dot(relative, wheel.Forward);
                float sideways = Vector3.Dot(relative, wheel.Side);
                float stiffness = i < 2 ? tuning.FrontStiffness : tuning.RearStiffness;
                wheel.Friction = DriveTireResponse.SlidingGrip(local, sideways, wheel.Omega * wheel.Radius);
                // Softness grows with speed above 1 m/s and falls with load and stiffness.
                wheel.SideSoftness = Math.Max(1f, Math.Abs(local)) / (Math.Max(1f, wheel.Load) * stiffness * dt);
                wheel.LongSoftness = Math.Max(1f, Math.Abs(local)) / (Math.Max(1f, wheel.Load) * 22f * dt);
                wheel.LongBodyInverse = Body.EffectiveInverseMass(wheel.Point, wheel.Forward);
                wheel.SideBodyInverse = Body.EffectiveInverseMass(wheel.Point, wheel.Side);
                Vector3 offset = wheel.Point - Body.Position;
                // Measures how a side impulse changes forward speed at the contact through the
                // body's rotation. The locked-wheel 2×2 solve uses it.
                wheel.CrossBodyInverse = Vector3.Dot(wheel.Forward, Vector3.Cross(Body.InverseInertia(Vector3.Cross(offset, wheel.Side)), offset));
                // Adds the wheel's own rotational term r²·InverseInertia, so a free wheel takes
                // part of a forward impulse as spin.
                wheel.LongDenominator = wheel.LongBodyInverse + wheel.Radius * wheel.Radius * wheel.InverseInertia + wheel.LongSoftness;
                wheel.SideDenominator = wheel.SideBodyInverse + wheel.SideSoftness;
                // Example: sideways 2 m/s, local 10 m/s and tread 10 m/s give 2/10 = 0.2.
                float ratio = DriveMath.Clamp(Math.Max(Math.Abs(sideways), Math.Abs(wheel.Omega * wheel.Radius - local)) / Math.Max(4f, Math.Abs(local)), 0f, 1f);
                Slip = Math.Max(Slip, ratio);
                // Only surfaces flagged for squeal add to the squeal, scaled by load up to 15% of
                // the car's weight.
                if (wheel.SquealSurface) TireSqueal = Math.Max(TireSqueal, DriveAudioData.SlipGain(ratio) * Math.Min(1f, wheel.Load / (tuning.Mass * 9.81f * 0.15f)));
            }

            // Every iteration solves the driveline first, then the wheels in alternating order.
            // Only impulse changes are applied, so the totals converge instead of adding up.
            for (int iteration = 0; iteration < 12; iteration++)
            {
                Powertrain.Solve(Wheels[2], Wheels[3], dt);
                for (int order = 0; order < 4; order++)
                {
                    int i = ((iteration & 1) == 0 ? order : 3 - order);
                    var wheel = Wheels[i];
                    ApplyWheelBrake(wheel);
                    if (!wheel.Contact || wheel.Load <= 0f) continue;
                    Vector3 velocity = Body.PointVelocity(wheel.Point) - wheel.SurfaceVelocity;
                    float forwardSpeed = Vector3.Dot(velocity, wheel.Forward);
                    float sideSpeed = Vector3.Dot(velocity, wheel.Side);
                    // This is the friction-circle radius as an impulse per substep.
                    float load = settings.Grip * wheel.Load * dt * wheel.Friction * (i < 2 ? tuning.FrontGrip : tuning.RearGrip * RearGrip);
                    // A stopped, braked wheel is treated as locked. Both contact directions are
                    // then solved together through the coupled body terms, so the contact stops
                    // sliding.
                    bool locked = Math.Abs(wheel.Omega) < 0.0001f && wheel.BrakeLimit > 0f;
                    float longImpulse, sideImpulse;
                    DriveTireResponse.CombinedImpulse(wheel, forwardSpeed, sideSpeed, load, out longImpulse, out sideImpulse);
                    if (locked)
                    {
                        float adjustedSpeed = forwardSpeed - wheel.LongBodyInverse * wheel.LongImpulse - wheel.CrossBodyInverse * wheel.SideImpulse;
                        float adjustedTread = sideSpeed - wheel.CrossBodyInverse * wheel.LongImpulse - wheel.SideBodyInverse * wheel.SideImpulse;
                        float determinant = wheel.LongBodyInverse * wheel.SideBodyInverse - wheel.CrossBodyInverse * wheel.CrossBodyInverse;
                        longImpulse = (-wheel.SideBodyInverse * adjustedSpeed + wheel.CrossBodyInverse * adjustedTread) / determinant;
                        sideImpulse = (wheel.CrossBodyInverse * adjustedSpeed - wheel.LongBodyInverse * adjustedTread) / determinant;
                        float targetMagnitude = (float)Math.Sqrt(adjustedSpeed * adjustedSpeed + adjustedTread * adjustedTread);
                        // If that stopping impulse leaves the friction circle, it is replaced by
                        // the full limit pointed against the adjusted slip velocity.
                        if (longImpulse * longImpulse + sideImpulse * sideImpulse > load * load) { longImpulse = -adjustedSpeed * load / Math.Max(0.0000001f, targetMagnitude); sideImpulse = -adjustedTread * load / Math.Max(0.0000001f, targetMagnitude); }
                    }
                    float magnitude = (float)Math.Sqrt(longImpulse * longImpulse + sideImpulse * sideImpulse);
                    if (magnitude > load) { float scale = load / magnitude; longImpulse *= scale; sideImpulse *= scale; }
                    // If holding the lock would need more brake impulse than BrakeLimit, the wheel
                    // is released and the normal tire response is used.
                    if (locked && Math.Abs(wheel.BrakeImpulse + (longImpulse - wheel.LongImpulse) * wheel.Radius) > wheel.BrakeLimit)
                    {
                        locked = false;
                        DriveTireResponse.CombinedImpulse(wheel, forwardSpeed, sideSpeed, load, out longImpulse, out sideImpulse);
                    }
                    float forwardDelta = longImpulse - wheel.LongImpulse;
                    float sideDelta = sideImpulse - wheel.SideImpulse;
                    Body.Impulse(wheel.Forward * forwardDelta + wheel.Side * sideDelta, wheel.Point);
                    if (locked)
                    {
                        // A locked wheel passes the tire's reaction to the brake instead of
                        // changing its spin.
                        wheel.BrakeImpulse += forwardDelta * wheel.Radius;
                        wheel.Omega = 0f;
                    }
                    else
                        wheel.Omega -= forwardDelta * wheel.Radius * wheel.InverseInertia;
                    wheel.LongImpulse = longImpulse;
                    wheel.SideImpulse = sideImpulse;
                }
            }

            foreach (var wheel in Wheels)
            {
                ApplyWheelBrake(wheel);
                wheel.Spin += wheel.Omega * dt;
                Vector3 relative = Body.PointVelocity(wheel.Point) - wheel.SurfaceVelocity;
                // Smoke is suppressed while righting.
                wheel.Smoke = Righting.Active ? 0f : DriveSmokeData.Strength(wheel.Contact, wheel.Load, Vector3.Dot(relative, wheel.Forward), Vector3.Dot(relative, wheel.Side), wheel.Omega * wheel.Radius);
            }
            // Converts rad/s to rpm; for example, 100 rad/s gives about 955 rpm.
            Rpm = Math.Max(0f, Powertrain.Omega) * 30f / Mathf.PI;
        }

        /// <summary>
        /// Returns the smoothed throttle except briefly after a shift between forward gears with
        /// the engine running. In that window the throttle is blended by clutch engagement with a
        /// rev-matching blip on downshifts.
        /// </summary>
        private float ShiftThrottle(DemoDriveTrack settings)
        {
            var audio = settings.Audio;
            if (_shiftFrom <= 0 || Gear <= 0 || ShiftAge >= audio.ShiftTime + 0.22f || !Ignition || EngineAge < 0.9f || DirectionChanging || _handbrake > 0.1f) return _throttle;

            float engaged = DriveTireResponse.Smooth(Clutch);
            float blip = 0f;
            if (Gear < _shiftFrom)
            {
                // Gives the engine rpm implied by the mean rear wheel speed in the new gear. Gears
                // beyond the ratio table use its last entry.
                float wheels = (Wheels[2].Omega + Wheels[3].Omega) * 0.5f * audio.GearRatios[Math.Min(Gear, audio.GearRatios.Length) - 1] * audio.FinalDrive * 30f / Mathf.PI;
                if (wheels > audio.IdleRpm + 250f && wheels < audio.ShiftRpm * 0.98f)
                    blip = DriveMath.Clamp((wheels - Rpm) / 1200f, 0f, 0.85f);
            }
            return _throttle * engaged + blip * (1f - engaged);
        }

        /// <summary>
        /// Computes the brake impulse that would stop the wheel, clamps the running total to
        /// ±BrakeLimit, and applies the difference to Omega. With Omega 10, InverseInertia 1 and
        /// limit 3, Omega becomes 7. A repeat call changes nothing, because the total already sits
        /// at the limit.
        /// </summary>
        private static void ApplyWheelBrake(DriveWheel wheel)
        {
            float clamped = DriveMath.Clamp(wheel.BrakeImpulse - wheel.Omega / wheel.InverseInertia, -wheel.BrakeLimit, wheel.BrakeLimit);
            wheel.Omega += (clamped - wheel.BrakeImpulse) * wheel.InverseInertia;
            wheel.BrakeImpulse = clamped;
        }

        internal readonly DriveRighting Righting = new DriveRighting();
        internal readonly DrivePowertrain Powertrain = new DrivePowertrain();
        internal readonly DriveHandling Handling = new DriveHandling();
        /// <summary>
        /// The last non-zero gear direction, which lets Shift spot a reversal made through neutral.
        /// </summary>
        private int _gearDirection = 1;
        private float _scale = 1f;
        private float _throttle;
        private float _brake;
        private float _handbrake;
        private float _rearSliding;
        private float _driftAssist;
        /// <summary>
        /// The gear before the latest shift, used by ShiftThrottle to tell upshifts from
        /// downshifts.
        /// </summary>
        private int _shiftFrom;
    }
}
