/*
 * Tracks a mouse-driven look offset, Yaw and Pitch in degrees. After the mouse stays still for a
 * delay, a damped spring eases both angles back to zero. Step always allows the return after
 * ReturnDelay. StepExterior allows it only while the absolute road speed exceeds
 * ExteriorReturnSpeed, and uses the longer exterior delay. StepChase also publishes ChaseHeading
 * as the vehicle heading plus Yaw.
 */
using System;
namespace QUADENIA.MELVERIO {
internal sealed class DriveCameraLook
{
    internal double Yaw, Pitch;
    internal double ChaseHeading { get; private set; }
    internal bool Returning { get; private set; }
    private double _idle, _yawVelocity, _pitchVelocity;
    internal void Step(double mouseX, double mouseY, double sensitivity, double dt)
    {
        StepCore(mouseX, mouseY, sensitivity, dt, true, ReturnDelay);
    }
    internal const double ReturnDelay = 1.0;
    private static void ReturnToCenter(ref double angle, ref double velocity, double dt)
    {
        // This is the closed-form step of a critically damped spring with rate 7, so any dt moves
        // angle and velocity together toward zero. Tiny leftovers snap to exactly zero.
        double acceleration = (velocity + 7.0 * angle) * dt, decay = Math.Exp(-7.0 * dt);
        angle = (angle + acceleration) * decay;
        velocity = (velocity - 7.0 * acceleration) * decay;
        if (Math.Abs(angle) < 0.0001 && Math.Abs(velocity) < 0.001) { angle = 0.0; velocity = 0.0; }
    }
    internal const double ExteriorReturnDelay = 1.5;
    internal const double ExteriorReturnSpeed = 2.2352;
    internal void StepExterior(double mouseX, double mouseY, double sensitivity, double dt, double roadSpeed)
    {
        StepCore(mouseX, mouseY, sensitivity, dt, Math.Abs(roadSpeed) > ExteriorReturnSpeed, ExteriorReturnDelay);
    }
    internal void StepChase(double mouseX, double mouseY, double sensitivity, double dt, double roadSpeed,
        double vehicleHeading)
    {
        StepExterior(mouseX, mouseY, sensitivity, dt, roadSpeed);
        ChaseHeading = vehicleHeading + Yaw;
    }
    private void StepCore(double mouseX, double mouseY, double sensitivity, double dt, bool allowReturn, double delay)
    {
        if (dt <= 0.0 || double.IsNaN(dt) || double.IsInfinity(dt)) return;
        if (Math.Abs(mouseX) > 0.001 || Math.Abs(mouseY) > 0.001) {
            // Wraps Yaw into [-180, 180). For example, 170 + 20 becomes (370 % 360) − 180 = −170.
            Yaw = (Yaw + mouseX * sensitivity + 180.0) % 360.0; if (Yaw < 0.0) Yaw += 360.0; Yaw -= 180.0;
            Pitch = Math.Max(-20.0, Math.Min(60.0, Pitch - mouseY * sensitivity));
            _idle = 0.0; _yawVelocity = _pitchVelocity = 0.0; Returning = false; return;
        }
        // When returning is not allowed, the idle timer and spring velocities are cleared, so the
        // full delay restarts once it is allowed again.
        if (!allowReturn) { _idle = 0.0; _yawVelocity = _pitchVelocity = 0.0; Returning = false; return; }
        double before = _idle;
        _idle = Math.Min(delay, _idle + dt);
        Returning = _idle >= delay;
        // Only the part of dt that falls after the delay expires drives the spring. For example,
        // with delay 1, a previous idle of 0.9 and dt 0.2, elapsed is 0.2 − 0.1 = 0.1.
        double elapsed = Math.Max(0.0, dt - Math.Max(0.0, delay - before));
        if (elapsed <= 0.0) return;
        ReturnToCenter(ref Yaw, ref _yawVelocity, elapsed);
        ReturnToCenter(ref Pitch, ref _pitchVelocity, elapsed);
    }
}
}
