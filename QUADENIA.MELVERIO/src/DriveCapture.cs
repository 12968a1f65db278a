/*
 * Records a drive into a new take on a DemoDriveTrack. Start creates the take with a first frame
 * at time 0, Append adds frames stamped at 60 per second, and Stop detaches the take while leaving
 * it in the track. Recording is refused past 8 takes, past 72008 frames summed over all takes,
 * past 36000 ticks in one take, or past 24 hours of project time.
 */
using System.Linq;
namespace QUADENIA.MELVERIO {
internal sealed class DriveCapture
{
    internal DemoDriveTake Take { get; private set; }
    private int _tick;
    private int _remaining;
    internal bool Start(DemoDriveTrack drive, DemoDriveFrame frame, float projectTime)
    {
        if (Take != null || drive.Takes.Count >= 8) return false;
        // _remaining counts how many more frames all takes together may still hold.
        _remaining = 72008 - drive.Takes.Sum(t => t.Frames.Count);
        if (_remaining < 2 || projectTime >= 24f * 3600f - 1f) return false;
        Take = new DemoDriveTake{ Name = "Take " + (drive.Takes.Count + 1), StartTime = projectTime };
        frame.Time = 0f; Take.Frames.Add(frame); _tick = 0; _remaining--;
        drive.Takes.Add(Take); drive.ActiveTake = drive.Takes.Count - 1;
        return true;
    }
    internal bool Append(DemoDriveFrame frame)
    {
        // With no active take, Append records nothing but still reports true.
        if (Take == null) return true;
        if (_remaining <= 0 || _tick >= 36000 ||
            Take.StartTime + (_tick + 1) / 60f > 24f * 3600f) return false;
        frame.Time = (++_tick) / 60f;
        Take.Frames.Add(frame); _remaining--;
        return true;
    }
    internal DemoDriveTake Stop()
    {
        DemoDriveTake result = Take; Take = null; return result;
    }
}
}
