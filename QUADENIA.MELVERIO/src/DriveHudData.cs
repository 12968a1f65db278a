/*
 * Cycles through three HUD modes. Gauges show in every mode except Off, and controls show only in
 * GaugesAndControls.
 */
namespace QUADENIA.MELVERIO {
internal static class DriveHudData
{
    internal const DriveHudMode Default = DriveHudMode.Gauges;
    internal static DriveHudMode Next(DriveHudMode mode) { return (DriveHudMode)(((int)mode + 1) % 3); }
    internal static bool Gauges(DriveHudMode mode) { return mode != DriveHudMode.Off; }
    internal static bool Controls(DriveHudMode mode) { return mode == DriveHudMode.GaugesAndControls; }
}
}
