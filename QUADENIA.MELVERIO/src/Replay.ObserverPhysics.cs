/*
 * Declares small drive types: engine sound choices, per-frame input, camera views and hull parts.
 */
using System;
using Comfort.Common;
using EFT;
using EFT.Vehicle;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Serialization of this enum goes through DriveSoundConverter instead of Newtonsoft's default
    /// enum handling.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(DriveSoundConverter))]
    public enum DemoDriveSound
    {
        /// <summary>
        /// Auto is 0 and Res2ItalianV8 is 4, so the following members are 5 through 9.
        /// </summary>
        Auto, Res2ItalianV8 = 4, Res2GermanI6, Res2GermanI4,
        Res2ClassicV8, Res2Rotary, Res2GermanI6Alternate
    }
    internal struct DriveInput { internal float Throttle, Brake, Steer; internal bool Handbrake; }
    internal enum DriveCameraView { Chase, FarChase, Hood, Bumper, Cockpit }
    internal struct DriveHullPart { internal Vector3 Center, Half; internal DriveConvexHull Convex; }
}
