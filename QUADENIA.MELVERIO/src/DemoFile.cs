/*
 * Holds a serializable pose snapshot of an actor: its placement, visibility, weapon attachment
 * data and per-bone transforms. From builds a snapshot from an actor, Copy duplicates one with new
 * bone objects, and BoneLookup lazily builds a path-keyed dictionary that is cached and left out
 * of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using Comfort.Common;
using EFT;
using EFT.Interactive;
using System.Reflection.Emit;
using UnityEngine.SceneManagement;
using EFT.Communications;
using System.Linq;
using static EFT.Player;
using System.IO;
using System.Security.Cryptography;
namespace QUADENIA.MELVERIO
{
    [Serializable]
    public sealed class DemoActorPoseBone
    {
        public string Path;
        public DemoVector3 Position;
        public DemoQuaternion Rotation=Quaternion.identity;
        public DemoVector3 Scale=Vector3.one;
    }
    [Serializable]
    public sealed class DemoActorPoseState
    {
        public bool Standalone;
        public DemoVector3 Position;
        public bool Grounded=true;
        public bool Visible=true;
        public DemoQuaternion Rotation=Quaternion.identity;
        public float Scale=1f;
        public string WeaponKey;
        public DemoQuaternion WeaponRotation=Quaternion.identity;
        public bool WeaponAtMount,WeaponVisualAnchor;
        public string WeaponBonePath;
        public DemoVector3 WeaponPosition;
        public List<DemoActorPoseBone> Bones=new List<DemoActorPoseBone>();
        /// <summary>
        /// Once built, it is not refreshed when Bones changes later; Copy clears it so that each
        /// copy builds its own.
        /// </summary>
        [JsonIgnore]internal Dictionary<string,DemoActorPoseBone> Lookup;
        /// <summary>
        /// Bones are copied into new objects, so editing the copy leaves this state untouched. The
        /// lookup is dropped so it will be rebuilt from the copy's own bones.
        /// </summary>
        /// <summary>
        /// The origin pose of a pose actor: a copy of its base pose, or an identity placement when
        /// it has none.
        /// </summary>
        internal static DemoActorPoseState From(DemoPoseActor actor)
        {
            if (actor?.BasePose!=null) return actor.BasePose.Copy();
            // An actor that exists but has no base pose supplies its own position, rotation and
            // scale; only a null actor gives the origin, identity rotation and scale 1.
            return new DemoActorPoseState{Position=actor!=null?actor.Position:Vector3.zero,Rotation=actor!=null?actor.Rotation:Quaternion.identity,Scale=actor!=null?actor.Scale:1f};
        }
        internal DemoActorPoseState Copy()
        {
            // MemberwiseClone copies every field, including the Bones and Lookup references, so
            // both are replaced next.
            DemoActorPoseState result=(DemoActorPoseState)MemberwiseClone();
            result.Lookup=null;
            // A null Bones list becomes an empty list in the copy.
            result.Bones=new List<DemoActorPoseBone>(Bones==null?0:Bones.Count);
            if (Bones!=null)
            {
                foreach (var bone in Bones)
                {
                    result.Bones.Add(new DemoActorPoseBone{Path=bone.Path,Position=bone.Position,Rotation=bone.Rotation,Scale=bone.Scale});
                }
            }
            return result;
        }
        internal Dictionary<string,DemoActorPoseBone> BoneLookup()
        {
            if (Lookup!=null) return Lookup;
            Lookup=new Dictionary<string,DemoActorPoseBone>(StringComparer.Ordinal);
            // Null bones and empty paths are skipped; with duplicate paths, the last bone in the
            // list wins. Matching is ordinal and case-sensitive.
            if (Bones!=null) foreach (var bone in Bones) if (bone!=null&&!string.IsNullOrEmpty(bone.Path)) Lookup[bone.Path]=bone;
            return Lookup;
        }
    }
}
