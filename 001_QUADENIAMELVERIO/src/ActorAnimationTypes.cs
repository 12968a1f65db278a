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
    }
}
