using Comfort.Common;
using Diz.Skinning;
using EFT;
using EFT.Animations;
using EFT.Interactive;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    /// <summary>
    /// Bezier-style handles for one key segment; the default thirds give an even, linear-like
    /// spacing.
    /// </summary>
    [Serializable]public sealed class ActorAnimationCurve {
        public int Mode=3;
        public float OutTime=1f/3f, OutValue,InTime=2f/3f, InValue;
        internal ActorAnimationCurve Copy()=>(ActorAnimationCurve)MemberwiseClone();
    }
    [Serializable]public sealed class ActorAnimationContact {
        public string Id=Guid.NewGuid().ToString("N"), Joint;
        public int Start, End, BlendIn, BlendOut, Space;
        public DemoVector3 Position, Pole;
        public DemoQuaternion Rotation=Quaternion.identity;
        public bool LockRotation=true;
        public float Twist, Influence=1;
        /// <summary>
        /// Where the contact came from; captured by hand in the editor is the default.
        /// </summary>
        public int Source;
        /// <summary>Space 0 holds a target in the actor's scene frame, 1 in the held weapon's frame.</summary>
        internal const int KindScene=0, KindWeapon=1;
        internal const int SourceAuthored=0;
    }
    /// <summary>
    /// Builds the stored vector form of a Unity vector.
    /// </summary>
    internal static class Vector3Data
    {
        internal static DemoVector3 Create(Vector3 value) { return value; }
    }
}
