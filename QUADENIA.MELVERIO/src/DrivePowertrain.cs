/*
 * Couples an engine speed to two driven wheels through a clutch and a friction-limited
 * differential, using impulses. Begin runs first in each step. It converts rpm to rad/s,
 * integrates engine torque (throttle, idle hold, cranking, drag and a rev-limiter fuel cut), picks
 * the gear ratio, sets the clutch and differential impulse limits, and clears the accumulated
 * impulses. Solve then applies clamped impulses that pull engine and axle speeds together and the
 * two wheels toward each other. Impulses accumulate across calls within a step, and the AxleTorque
 * left by Solve sets the next Begin's differential limit.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal sealed class DrivePowertrain
    {
        /// <summary>
        /// Engine speed in rad/s (rpm * pi / 30).
        /// </summary>
        internal float Omega;
        internal float AxleTorque;
        internal float ClutchImpulse;
        internal float DifferentialImpulse;
        /// <summary>
        /// _engineInverse is the engine's inverse inertia, fixed at 3.125 in Begin; the two
        /// capacities are per-step impulse limits.
        /// </summary>
        private float _ratio, _capacity, _differentialCapacity, _engineInverse;
        /// <summary>
        /// Limiter latch with hysteresis: set at 99% of shift speed, cleared below 94% or when the
        /// ignition is off.
        /// </summary>
        private bool _limited;
        private bool _canDrive;
        internal bool FuelCut;

        /// <summary>
        /// Square wave at 7.5 cycles per unit of age, true for the last 58% of each cycle. For
        /// example, age .1 gives phase .75, which is true.
        /// </summary>
        internal static bool LimiterPulse(float age)
        {
            var period = age * 7.5f;
            return period - (float)Math.Floor(period) > .42f;
        }

        internal void Begin(DemoDriveTrack settings, DriveWheel[] wheels, float rpm, float throttle, bool ignition,
            float age, int gear, float clutch, float dt)
        {
            var audio = settings.Audio;
            // Averages the radius of wheels 2 and 3, so the array needs at least four entries.
            var radius = (wheels[2].Radius + wheels[3].Radius) * .5f;
            var finalRatio = audio.GearRatios[0] * audio.FinalDrive;
            // Drive torque is scaled by wheel radius over the first-gear overall ratio, with a .1
            // floor on the ratio.
            var pull = settings.Acceleration * 1200f * 1.2f * radius / Math.Max(.1f, finalRatio);
            var idle = audio.IdleRpm * Mathf.PI / 30f;
            var limit = audio.ShiftRpm * Mathf.PI / 30f;
            Omega = Math.Max(0, rpm) * Mathf.PI / 30f;
            _engineInverse = 3.125f;
            var limit01 = Omega / Math.Max(1, limit);
            // Torque shaping: .72 at zero speed and at shift speed, peaking at 1.0 halfway
            // between.
            var governor = .72f + .28f * (float)Math.Sin(Math.PI * DriveMath.Clamp(limit01, 0, 1));
            if (!ignition || limit01 < .94f) _limited = false;
            else if (limit01 >= .99f) _limited = true;
            // Fuel is cut on alternate pulses while the latch is set, and at all times above
            // 102.5% of shift speed.
            FuelCut = ignition && ((_limited && LimiterPulse(age)) || limit01 >= 1.025f);
            // For the first .9 of age the engine only cranks toward a rising fraction of idle, at
            // most 70. After that, throttle torque applies unless fuel is cut, and an idle hold
            // adds up to 40% of pull below idle.
            var fan = ignition && age >= .9f && !FuelCut ? pull * throttle * governor : 0;
            var load = ignition && age >= .9f ? DriveMath.Clamp((idle - Omega) * 2, 0, pull * .4f) : 0;
            var crank = ignition && age < .9f ? DriveMath.Clamp((idle * (.3f + .7f * age / .9f) - Omega) * 1.2f, 0, 70) : 0;
            var drag = ignition ? 12 + Omega * .018f : 18 + Omega * .045f;
            Omega = Math.Max(0, Omega + (fan + load + crank - drag) * _engineInverse * dt);
            // Gear 1 uses ratio index 0 and higher gears clamp to the last ratio; 0 is neutral and
            // negative gears use the negated reverse ratio.
            var index = Math.Max(0, Math.Min(audio.GearRatios.Length - 1, gear - 1));
            _ratio = gear == 0 ? 0 : (gear < 0 ? -settings.Tuning.ReverseRatio : audio.GearRatios[index]) * audio.FinalDrive;
            // Engine speed implied by the wheels. Past the cut-off, Solve still lets the clutch
            // brake the wheels but not push them.
            var axle = (wheels[2].Omega + wheels[3].Omega) * .5f * _ratio;
            _canDrive = axle < limit * 1.025f;
            // Clutch capacity ramps up with the faster of engine and axle speed above 70% of idle.
            var demand = DriveTireResponse.Smooth((Math.Max(Omega, axle) - idle * .7f) / Math.Max(1, idle * .8f));
            _capacity = pull * 2.4f * clutch * demand * dt;
            // Above 102% of shift speed, while the wheels overrun the engine, capacity fades out
            // over the next 10%.
            if (axle > limit * 1.02f && axle > Omega) _capacity *= 1 - DriveTireResponse.Smooth((axle / limit - 1.02f) / .1f);
            if (!ignition || age < .9f || gear == 0) _capacity = 0;
            // Must run before AxleTorque is cleared, because it scales with the previous step's
            // axle torque.
            _differentialCapacity = (18f + Math.Abs(AxleTorque) * .28f) * dt;
            ClutchImpulse = DifferentialImpulse = 0; AxleTorque = 0;
        }

        internal void Solve(DriveWheel left, DriveWheel right, float dt)
        {
            // Effective inverse mass of the engine-to-axle constraint; each wheel takes half of
            // the ratio.
            var matrix = _engineInverse + _ratio * _ratio * .25f * (left.InverseInertia + right.InverseInertia);
            var error = Omega - _ratio * (left.Omega + right.Omega) * .5f;
            // The accumulated impulse is clamped rather than each increment, so repeated calls
            // never exceed the capacity.
            var impulse = DriveMath.Clamp(ClutchImpulse + error / matrix, -_capacity, _canDrive ? _capacity : 0);
            var delta = impulse - ClutchImpulse; ClutchImpulse = impulse;
            Omega -= delta * _engineInverse;
            left.Omega += delta * _ratio * .5f * left.InverseInertia;
            right.Omega += delta * _ratio * .5f * right.InverseInertia;
            AxleTorque = ClutchImpulse * _ratio / dt;
            // The second constraint drives the wheel speed difference toward zero within the
            // differential limit.
            var differential = left.Omega - right.Omega;
            impulse = DriveMath.Clamp(DifferentialImpulse + differential / (left.InverseInertia + right.InverseInertia),
                -_differentialCapacity, _differentialCapacity);
            delta = impulse - DifferentialImpulse; DifferentialImpulse = impulse;
            left.Omega -= delta * left.InverseInertia;
            right.Omega += delta * right.InverseInertia;
        }
    }
}
