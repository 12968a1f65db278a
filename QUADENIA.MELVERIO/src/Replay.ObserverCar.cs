/*
 * Declares the car use mode and the struct that holds one recorded drive sample.
 */
using System;
using Comfort.Common;
using Diz.Binding;
using EFT;
using EFT.GameControl;
using EFT.Interactive;
using EFT.InventoryLogic;
using EFT.SpecialAbilities;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal enum CarUse
    {
        /// <summary>
        /// Driveable is 0 and Route is 1.
        /// </summary>
        Driveable,
        Route
    }

    /// <summary>One recorded drive sample.</summary>
    [Serializable]
    public struct DemoDriveFrame
    {
        public float Time;
        public DemoVector3 Position;
        public DemoQuaternion Rotation;
        public DemoDriveWheels Spin;
        public DemoDriveWheels Suspension;
        public DemoDriveWheels Smoke;
        /// <summary>
        /// Nullable, so a frame without a squeal value can be told apart from a value of 0.
        /// </summary>
        public float? TireSqueal;
        public float Steering;
        public float Speed;
        public float Rpm;
        public float Throttle;
        public float Slip;
        public float EngineAge;
        /// <summary>
        /// Gear is stored as a plain int, and the four flags below hold the per-frame control
        /// states.
        /// </summary>
        public int Gear;
        public bool Ignition;
        public bool Lights;
        public bool Handbrake;
        public bool Braking;
    }
}
