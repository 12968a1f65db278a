/*
 * Builds a timeline track for a spawned car. The track starts parked and visible at a given time
 * and position, and can optionally be switched to route motion. UseRoute can also convert an
 * existing track, as long as that track has no recorded drive takes.
 */
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class CarSpawnerData
    {
        /// <summary>
        /// Each call produces a distinct drive SourceKey because a fresh GUID in "N" form is
        /// appended to the model id. The parked frame and the single timeline key share the same
        /// time, position and rotation.
        /// </summary>
        internal static DemoTimelineTrack CreateTrack(
            string key, string modelId, string name, Vector3 position, Quaternion rotation, float time, CarUse use = CarUse.Driveable)
        {
            DemoTimelineTrack track = new DemoTimelineTrack
            {
                Kind = DemoTrackKind.WorldObject,
                Name = "Drive / " + name,
                TargetKey = key,
                TargetName = name,
                ShowMotionPath = false,
                Drive = new DemoDriveTrack
                {
                    SourceKey = "spawned-car|" + modelId + "|" + Guid.NewGuid().ToString("N"),
                    SourceName = name,
                    ActiveTake = -1,
                    Parked = new DemoDriveFrame
                    {
                        Time = time, Position = position, Rotation = rotation, Gear = 1,
                        Lights = true, EngineAge = 10f
                    }
                }
            };
            // This one visible key at unit scale anchors the object at the spawn time.
            track.Keys.Add(new DemoTimelineKey
            {
                Time = time,
                Position = position,
                Rotation = rotation,
                Scale = Vector3.one,
                Visible = true
            });
            // Route cars get their route motion added after the drive track exists, so UseRoute
            // can copy its audio.
            if (use == CarUse.Route) UseRoute(track, time);
            return track;
        }

        internal static void UseRoute(DemoTimelineTrack track, float time)
        {
            // A drive track with recorded takes is refused rather than converted.
            if (track.Drive?.Takes.Count > 0)
                throw new InvalidOperationException("This car has recorded takes. Spawn a route car to keep those takes intact.");
            // An existing route is kept as is. Otherwise a new route starts at the given time,
            // with a copy of the drive audio, or default audio when there is no drive track.
            track.Route = track.Route ?? new DemoRouteMotion
            {
                StartTime = time,
                Audio = track.Drive?.Audio.Copy() ?? new DemoRouteAudio()
            };
            track.Name = "Route / " + track.TargetName;
            track.Enabled = true;
            track.SmoothMotionPath = true;
            track.ShowMotionPath = true;
        }
    }
}
