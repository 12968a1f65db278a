/*
 * Converts a route's speed timeline into engine, tire and wind levels using a simple gearbox
 * model. The preset and gear editing helpers keep GearRatios strictly decreasing, and Validate
 * enforces that along with the other setting ranges. Sample is the entry point. AtTime turns a
 * moment into speed and acceleration through RouteMotionData. AtSpeed picks a gear and derives rpm
 * and levels. Sample then averages recent snapshots, blends rpm across a recent shift and fades
 * the sound in after StartTime. Nothing is stored between calls.
 */
using System;
using System.IO;

namespace QUADENIA.MELVERIO
{
    internal static class RouteAudioData
    {
        internal const int SampleRate = 48000, MaxGears = 6;

        internal static string ProfileName(DemoRouteEngineProfile profile)
        {
            return profile == DemoRouteEngineProfile.Truck ? "Truck" :
                profile == DemoRouteEngineProfile.NormalCar ? "Normal Car" : "Sports Car";
        }
        /// <summary>
        /// Overwrites gearing, rpm limits and mix levels from a fixed table. Any profile other than
        /// Truck or NormalCar gets the sports values.
        /// </summary>
        internal static void ApplyPreset(DemoRouteAudio a, DemoRouteEngineProfile profile)
        {
            a.Profile = profile; a.GearChanges = true; a.Engine = 1f;
            if (profile == DemoRouteEngineProfile.Truck)
            {
                a.GearRatios = new[] { 5.40f, 3.30f, 2.10f, 1.45f, 1.00f, .78f };
                a.FinalDrive = 3.73f; a.TireRadius = .46f; a.IdleRpm = 660f; a.ShiftRpm = 2600f; a.ShiftTime = .65f; a.Pitch = .45f; a.Variation = .55f; a.Tires = .40f; a.Wind = .25f;
            }
            else if (profile == DemoRouteEngineProfile.NormalCar)
            {
                a.GearRatios = new[] { 3.60f, 2.19f, 1.52f, 1.16f, .91f, .74f };
                a.FinalDrive = 3.80f; a.TireRadius = .32f; a.IdleRpm = 840f; a.ShiftRpm = 4500f; a.ShiftTime = .45f; a.Pitch = .60f; a.Variation = .25f; a.Tires = .30f; a.Wind = .20f;
            }
            else
            {
                a.GearRatios = new[] { 3.40f, 2.30f, 1.70f, 1.30f, 1.00f, .80f };
                a.FinalDrive = 3.44f; a.TireRadius = .32f; a.IdleRpm = 900f; a.ShiftRpm = 6800f; a.ShiftTime = .35f; a.Pitch = .65f; a.Variation = .40f; a.Tires = .30f; a.Wind = .20f;
            }
        }
        /// <summary>
        /// Keeps the existing ratios and extends with 0.8 times the previous one, with a floor of
        /// 0.1. It then walks backwards so each ratio is at least 0.01 above the next. Example:
        /// {3.60, 2.19} resized to 4 gives {3.60, 2.19, 1.752, 1.4016}.
        /// </summary>
        internal static void ResizeGears(DemoRouteAudio a, int count)
        {
            count = Math.Max(1, Math.Min(MaxGears, count));
            float[] r = new float[count];
            for (int i = 0; i < count; i++) r[i] = i < a.GearRatios.Length ? a.GearRatios[i] : Math.Max(.1f, r[i - 1] * .8f);
            for (int i = count - 2; i >= 0; i--) r[i] = Math.Max(r[i], r[i + 1] + .01f);
            a.GearRatios = r;
        }
        /// <summary>
        /// Clamps the value between the neighbouring ratios with a 0.01 margin, so the decreasing
        /// order is kept. The first gear is capped at 8 and the last floored at 0.1. An index
        /// outside the array is ignored.
        /// </summary>
        internal static void SetGearRatio(DemoRouteAudio a, int gear, float value)
        {
            if (gear < 0 || gear >= a.GearRatios.Length) return;
            float low = gear + 1 < a.GearRatios.Length ? a.GearRatios[gear + 1] + .01f : .1f;
            float high = gear > 0 ? a.GearRatios[gear - 1] - .01f : 8f;
            a.GearRatios[gear] = Math.Max(low, Math.Min(high, value));
        }
        /// <summary>
        /// ShiftRpm must exceed IdleRpm by at least 500, which keeps the divisor of the rpm
        /// position in AtSpeed positive.
        /// </summary>
        internal static void Validate(DemoRouteAudio a)
        {
            if (a == null || !Range(a.Volume, 0, 1) || !Range(a.Engine, 0, 1) || !Range(a.Tires, 0, 1) || !Range(a.Wind, 0, 1) ||
                !Range(a.Pitch, .1f, 3f) || !Range(a.ShiftMph, 5f, 100f) || !Range(a.Range, 5f, 500f) || !Range(a.Variation, 0, 1) ||
                (int)a.Profile < 0 || (int)a.Profile > 2 || ((int)a.DriveSound != 0 && !DriveRes2Data.Uses(a.DriveSound)) ||
                !Range(a.DriveSkidVolume, 0, 1) ||
                !Range(a.FinalDrive, 1, 12) || !Range(a.TireRadius, .1f, 1.5f) || !Range(a.IdleRpm, 300, 2000) || !Range(a.ShiftRpm, a.IdleRpm + 500, 12000) ||
                !Range(a.ShiftTime, .05f, 1.5f) || a.GearRatios == null || a.GearRatios.Length < 1 || a.GearRatios.Length > MaxGears) throw new InvalidDataException("Invalid route sound settings.");
            for (int i = 0; i < a.GearRatios.Length; i++)
                if (!Range(a.GearRatios[i], .1f, 8f) || (i > 0 && a.GearRatios[i] >= a.GearRatios[i - 1])) throw new InvalidDataException("Gear ratios must decrease from first to last gear.");
        }
        private static bool Range(float v, float min, float max)
        {
            return RouteMotionData.Finite(v) && v >= min && v <= max;
        }
        internal static double Clamp01(double v)
        {
            return Math.Max(0, Math.Min(1, v));
        }
        internal static double Smooth(double v)
        {
            v = Clamp01(v); return v * v * (3 - 2 * v);
        }
        /// <summary>
        /// Converts mph to m/s, multiplies by 60 and divides by the tire circumference. Example: 60
        /// mph with radius 0.32 gives 1609.3 / 2.011, about 800 rpm.
        /// </summary>
        internal static double WheelRpm(double mph, DemoRouteAudio a)
        {
            return Math.Max(0, mph) * .44704 * 60 / (2 * Math.PI * a.TireRadius);
        }
        internal static double GearRpm(double mph, int gear, DemoRouteAudio a)
        {
            return Math.Max(a.IdleRpm, Math.Min(a.ShiftRpm * 1.12, WheelRpm(mph, a) * a.FinalDrive * a.GearRatios[gear]));
        }
        /// <summary>
        /// Chooses the lowest gear whose uncapped rpm is under ShiftRpm, otherwise the top gear;
        /// without GearChanges the top gear is always used. Example, NormalCar at 60 mph: 800.4 ·
        /// 3.80 gives 10,950, 6,661 and 4,623 rpm in gears 1-3, all at or over 4,500, so gear 4
        /// runs near 3,528. Load is full at 3 m/s² and braking at -4 m/s². Gear is returned
        /// one-based.
        /// </summary>
        internal static RouteAudioState AtSpeed(double mph, double acceleration, DemoRouteAudio a)
        {
            mph = Math.Max(0, mph); double wheel = WheelRpm(mph, a); int gear = 0;
            if (a.GearChanges)
                while (gear < a.GearRatios.Length - 1 && wheel * a.FinalDrive * a.GearRatios[gear] >= a.ShiftRpm) gear++;
            else
                gear = a.GearRatios.Length - 1;
            double rpm = GearRpm(mph, gear, a), load = Clamp01(acceleration / 3), brake = Clamp01(-acceleration / 4), pos = Clamp01((rpm - a.IdleRpm) / (a.ShiftRpm - a.IdleRpm));
            return new RouteAudioState
            {
                Active = true, Gear = gear + 1, Mph = (float)mph, Rpm = (float)rpm, Load = (float)load, Detune = 1,
                Engine = (float)(Math.Max(.12, .22 + .28 * pos + .33 * load - .16 * brake) * a.Engine),
                Tires = (float)(Math.Pow(Clamp01(mph / 120), 1.1) * a.Tires),
                Wind = (float)(Math.Pow(Clamp01(mph / 160), 1.7) * a.Wind)
            };
        }
        /// <summary>
        /// Speed is zero before StartTime or once the distance reaches the arc length. Acceleration
        /// is a ±0.1 s central difference converted from mph to m/s².
        /// </summary>
        private static RouteAudioState AtTime(DemoRouteMotion route, System.Collections.Generic.List<DemoTimelineKey> speeds, double time)
        {
            double distance = RouteMotionData.Distance(speeds, route.StartTime, time, route.SpeedMph);
            bool on = time >= route.StartTime && route.Arc != null && distance < route.Arc.Length;
            double mph = on ? RouteMotionData.Speed(speeds, time, route.SpeedMph) : 0;
            double acceleration = on ? (RouteMotionData.Speed(speeds, time + .1, route.SpeedMph) - RouteMotionData.Speed(speeds, time - .1, route.SpeedMph)) * .44704 / .2 : 0;
            return AtSpeed(mph, acceleration, route.Audio);
        }
        internal static RouteAudioState Sample(DemoRouteMotion route, System.Collections.Generic.List<DemoTimelineKey> speeds, double time)
        {
            if (route == null || route.Audio == null || !route.Audio.Enabled || !route.Enabled || route.Arc == null || time < route.StartTime) return default(RouteAudioState);
            DemoRouteAudio a = route.Audio;
            RouteAudioState state = AtTime(route, speeds, time);
            float engine = 0, tires = 0, wind = 0, load = 0;
            // Averages five snapshots taken 25 ms apart. Within 0.1 s of StartTime the earlier
            // snapshots are the stationary values of AtSpeed(0, 0).
            for (int i = 0; i < 5; i++)
            {
                RouteAudioState s = AtTime(route, speeds, time - i * .025);
                engine += s.Engine; tires += s.Tires; wind += s.Wind; load += s.Load;
            }
            state.Engine = engine / 5; state.Tires = tires / 5; state.Wind = wind / 5; state.Load = load / 5;
            // Probes back across ShiftTime in 12 steps for a snapshot in another gear. Then 12
            // bisection steps move last to the earliest probed time still in the current gear,
            // which is taken as the shift moment.
            if (a.GearChanges && state.Mph > 0 && time > route.StartTime)
            {
                double last = time;
                for (int probe = 1; probe <= 12; probe++)
                {
                    double before = Math.Max(route.StartTime, time - a.ShiftTime * probe / 12f);
                    RouteAudioState old = AtTime(route, speeds, before);
                    if (old.Gear != state.Gear)
                    {
                        int gear = old.Gear;
                        for (int i = 0; i < 12; i++) { double mid = (before + last) * .5; if (AtTime(route, speeds, mid).Gear == state.Gear) last = mid; else before = mid; }
                        // p goes from 0 to 1 over ShiftTime, moving rpm from the old gear's rpm at
                        // the current speed to the new gear's rpm. Shift peaks midway and cuts
                        // load by that share. The old Gear is one-based, hence gear - 1.
                        double p = Smooth((time - last) / a.ShiftTime), rpm = GearRpm(state.Mph, gear - 1, a);
                        state.Rpm = (float)(rpm + (state.Rpm - rpm) * p);
                        state.Shift = (float)Math.Sin(Math.PI * p);
                        state.Load *= 1 - state.Shift;
                        break;
                    }
                    if (before <= route.StartTime) break;
                    last = before;
                }
            }
            double age = time - route.StartTime; state.Detune = 1;
            // Fades all three levels in over the first 0.15 s of the route.
            float fade = (float)Smooth(age / .15); state.Engine *= fade; state.Tires *= fade; state.Wind *= fade;
            return state;
        }
    }
}
