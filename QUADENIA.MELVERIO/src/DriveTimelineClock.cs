/*
 * Maps simulation time onto project time. Anchor records the offset between them, and At adds it
 * and clamps the result to 0..duration. For example, Anchor(10, 4) followed by At(6, 20) gives 12.
 */
using System;

namespace QUADENIA.MELVERIO {
    internal sealed class DriveTimelineClock {
        private double _origin;
        internal void Anchor(float projectTime, float simulationTime) { _origin = (double)projectTime - simulationTime; }
        internal float At(float simulationTime, float duration) { return (float)Math.Max(0d, Math.Min(duration, _origin + simulationTime)); }
        internal static float IncludeTake(float duration, DemoDriveTake take) { return take == null ? duration : Math.Max(duration, take.EndTime); }
    }
}
