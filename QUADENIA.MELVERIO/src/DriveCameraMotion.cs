/*
 * Smooths vehicle motion for the camera with exponential filters capped at 0.1 s per step. Heading
 * lags the vehicle heading and leans into the slip angle. DriftYaw grows only in sustained slides.
 * AutomaticLook follows the look-return flag, and SpeedBlend ramps with speed. Static helpers give
 * the chase boom height, cycle the five camera views and wrap angle differences.
 */
using System;
namespace QUADENIA.MELVERIO {
internal sealed class DriveCameraMotion
{
    internal double Heading;
    internal double DriftYaw;
    internal double SpeedBlend;
    internal double AutomaticLook;
    internal const double DriftAngleCap = 22.0;
    private bool _ready;

    internal static float ChaseBoomHeight(bool far)
    {
        return far ? 0.95f : 0.65f;
    }

    internal static DriveCameraView Next(DriveCameraView view, bool hasCockpit)
    {
        DriveCameraView result = (DriveCameraView)(((int)view + 1) % 5);
        // When no cockpit exists, the Cockpit view is replaced by Chase.
        return result == DriveCameraView.Cockpit && !hasCockpit ? DriveCameraView.Chase : result;
    }
    internal static double DriftTarget(double forward,double side,bool grounded)
    {
        // Returns no drift when airborne, below a forward speed of 3, or for non-finite input.
        if (!grounded||forward<3.0||double.IsNaN(forward+side)||double.IsInfinity(forward+side)) return 0.0;
        double angle=Math.Atan2(side,forward)*180.0/Math.PI;
        // The weight is the product of three smoothsteps: slip angle from 12 to 28 degrees, side
        // speed from 1.8 to 4.0 and forward speed from 3 to 8. Any factor at its start makes it
        // zero.
        double weight=Smooth((Math.Abs(angle)-12.0)/16.0)*Smooth((Math.Abs(side)-1.8)/2.2)*Smooth((forward-3.0)/5.0);
        // For example, angle 40, side 5 and forward 10 give a weight of 1, and 40 × 0.65 = 26 is
        // clamped to 22.
        return Math.Max(-DriftAngleCap,Math.Min(DriftAngleCap,angle*0.65))*weight;
    }
    internal void Step(double heading, double forward, double side, bool grounded, bool returning, double dt)
    {
        if (dt <= 0.0 || double.IsNaN(dt) || double.IsInfinity(dt)) return;
        dt = Math.Min(0.1, dt);
        double speed = Math.Sqrt(forward * forward + side * side);
        double angle = forward > 3.0 && grounded ? Math.Atan2(side, forward) * 180.0 / Math.PI : 0.0;
        // The heading target leans 35% of the slip angle, limited to 16 degrees either way.
        double goal = heading + Math.Max(-16.0, Math.Min(16.0, angle * 0.35));
        // The first step snaps Heading to the goal instead of easing from zero.
        if (!_ready) { Heading = goal; _ready = true; }
        Heading += DeltaAngle(Heading, goal) * (1.0 - Math.Exp(-5.5 * dt));
        DriftYaw += (DriftTarget(forward, side, grounded) - DriftYaw) * (1.0 - Math.Exp(-3.5 * dt));
        // Rises toward 1 at rate 3 while returning and drops back at rate 14.
        AutomaticLook += ((returning ? 1.0 : 0.0) - AutomaticLook) * (1.0 - Math.Exp(-(returning ? 3.0 : 14.0) * dt));
        SpeedBlend += (Smooth((speed - 5.0) / 45.0) - SpeedBlend) * (1.0 - Math.Exp(-2.5 * dt));
    }
    private static double Smooth(double value) { value = Math.Max(0.0, Math.Min(1.0, value)); return value * value * (3.0 - 2.0 * value); }
    /// <summary>
    /// Gives the signed difference wrapped into [-180, 180]. For example, from 350 to 10 gives
    /// −340, which becomes 20.
    /// </summary>
    internal static double DeltaAngle(double from, double to) { double delta = (to - from) % 360.0; if (delta > 180.0) return delta - 360.0; return delta < -180.0 ? delta + 360.0 : delta; }
}
}
