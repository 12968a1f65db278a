/*
 * Turns one recorded drive frame into a route audio state. As time passes after the recording
 * ends, it fades speed, load, tire noise and wind, and eases rpm toward idle, or toward zero
 * without ignition.
 */
using System;

namespace QUADENIA.MELVERIO
{
    /// <summary>Pure mapping from a recorded drive frame to route audio state.</summary>
    internal static class DriveAudioData
    {
        internal static RouteAudioState Sample(
            DemoDriveFrame f,
            DemoRouteAudio a,
            double elapsedAfterEnd
        )
        {
            // decay is 0 until the end and then grows with elapsed time on a 0.35 scale; e.g. Rpm
            // 3000, IdleRpm 800 and decay 0.5 give 1900.
            float decay = (float)RouteAudioData.Smooth(
                Math.Max(0.0, elapsedAfterEnd) / 0.35);
            // 0.44704 is metres per second in one mile per hour.
            float mph = Math.Abs(f.Speed) / 0.44704f * (1f - decay);
            return new RouteAudioState
            {
                Active = true,
                Gear = f.Gear,
                Mph = mph,
                Rpm = f.Rpm
                    + ((f.Ignition ? a.IdleRpm : 0f) - f.Rpm) * decay,
                Load = f.Throttle * (1f - decay),
                Detune = 1f,
                Engine = DriveRes2Data.Running(
                    f.Ignition,
                    f.EngineAge + elapsedAfterEnd) * a.Engine,
                Tires = SkidGain(f, elapsedAfterEnd) * a.DriveSkidVolume,
                Wind = (float)Math.Pow(RouteAudioData.Clamp01(mph / 160f), 1.7)
                    * a.Wind
            };
        }

        internal static float SkidGain(DemoDriveFrame frame, double elapsed)
        {
            // The argument runs from 0 at speed 0.7 to 1 at 4.0; a set TireSqueal overrides the
            // slip-derived gain.
            float region = (float)RouteAudioData.Smooth((Math.Abs(frame.Speed) - 0.7) / 3.3);
            float direct = frame.TireSqueal ?? SlipGain(frame.Slip);
            return region * direct * (1f - (float)RouteAudioData.Smooth(Math.Max(0.0, elapsed) / 0.25));
        }
        internal static float SlipGain(float slip)
        {
            return (float)RouteAudioData.Smooth((slip - 0.2) / 0.65);
        }
    }
}
