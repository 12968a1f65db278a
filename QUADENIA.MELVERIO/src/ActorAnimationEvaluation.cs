/*
 * Drives a pose from one clip. The constructor copies the starting pose, drops weapon and holster
 * bones, adds any body bones that are missing from the rest dictionary, and binds each channel
 * either as a reserved @ channel or to the pose bone with the same BoneId. Sample(seconds) then
 * rewrites Pose and Weapon in place for that time. Pose and Weapon are the same objects across
 * calls, so each Sample overwrites what the previous one produced.
 */
using Comfort.Common;
using Diz.Skinning;
using EFT;
using EFT.Animations;
using EFT.Interactive;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    internal sealed class ActorAnimationEvaluation {
        internal readonly ActorAnimationClip Clip;
        internal readonly DemoActorPoseState Pose;
        readonly DemoActorPoseState _origin;
        internal readonly ActorAnimationKey Weapon=new ActorAnimationKey();
        readonly List<Binding> _bindings=new List<Binding>();
        /// <summary>
        /// A scratch key that every channel overwrites in turn during Sample.
        /// </summary>
        readonly ActorAnimationKey _sample=new ActorAnimationKey();
        internal ActorAnimationEvaluation(ActorAnimationClip clip,DemoActorPoseState origin,
                Dictionary<string,DemoActorPoseBone> rest) {
            Clip=clip;_origin=origin.Copy();Pose=origin.Copy();
            // Only the local variable takes the retargeted clip; Clip keeps the original, whose
            // Frames and Fps Sample uses to convert seconds to frames.
            if(clip.Rig=="humanoid-motion-v1") clip=HumanoidRetargeter.ToTarget(clip,rest,"tarkov-humanoid");
            Pose.Bones.RemoveAll(b=>!ActorAnimationData.BodyBonePath(b.Path));
            // Rest bones not already in the pose are added, so channels can bind to them even when
            // the starting pose lacks them.
            if(rest!=null)foreach(KeyValuePair<string,DemoActorPoseBone> pair in rest.Where(
                    p=>ActorAnimationData.BodyBonePath(p.Key))) {
                if(!Pose.Bones.Any(b=>b.Path==pair.Key))
                    Pose.Bones.Add(new DemoActorPoseBone{Path=pair.Key,Position=pair.Value.Position,
                        Rotation=pair.Value.Rotation,Scale=pair.Value.Scale});
            }
            // When several bones reduce to the same BoneId, only the first in list order is kept,
            // so a channel drives just that one.
            Dictionary<string,DemoActorPoseBone> byId=Pose.Bones.GroupBy(b=>ActorAnimationData.BoneId(b.Path)).
                ToDictionary(g=>g.Key,g=>g.First());
            foreach(ActorAnimationChannel c in clip.Channels) {
                // Channels starting with @ need no bone; any other channel whose id matches no
                // bone is skipped without error.
                if(c.Id.StartsWith("@",StringComparison.Ordinal)) _bindings.Add(new Binding{Channel=c});
                else if(byId.TryGetValue(c.Id,out DemoActorPoseBone bone)) {
                    // When rest has no entry for the bone, the bone's starting values serve as its
                    // rest.
                    DemoActorPoseBone rb=rest!=null&&rest.TryGetValue(bone.Path,out DemoActorPoseBone r)?r:bone;
                    _bindings.Add(new Binding{Channel=c,Target=bone,Rest=rb});
                }
            }
        }
        internal bool HasBone(string path)=>_bindings.Any(b=>b.Target?.Path==path);
        internal void Sample(float seconds) {
            // The root placement is reset on every call, so a clip without an @root channel leaves
            // the actor at its origin.
            Pose.Position=_origin.Position;Pose.Rotation=_origin.Rotation;Pose.Grounded=false;
            // Seconds become a fractional frame clamped to 0..Frames; at 30 fps, 1.25 s is frame
            // 37.5.
            float frame=Math.Max(0,Math.Min(Clip.Frames,seconds*Clip.Fps));
            foreach(Binding b in _bindings) {
                ActorAnimationChannel c=b.Channel;
                ActorAnimationData.Sample(c,frame,_sample);
                if(c.Id==ActorAnimationData.Root) {
                    // The root sample is an offset in the origin's frame: it is rotated by the
                    // origin rotation before being added to the origin position.
                    Pose.Position=(Vector3)_origin.Position+(Quaternion)_origin.Rotation*(Vector3)_sample.Position;
                    Pose.Rotation=(Quaternion)_origin.Rotation*(Quaternion)_sample.Rotation;
                    // Only the X component of the sampled scale is used, as a uniform factor on
                    // the origin scale.
                    Pose.Scale=_origin.Scale*_sample.Scale.X;
                } else if(c.Id==ActorAnimationData.Weapon) {
                    Weapon.Position=_sample.Position;Weapon.Rotation=_sample.Rotation;Weapon.Scale=_sample.Scale;
                    Weapon.Visible=_sample.Visible;Weapon.Mount=_sample.Mount;
                    Weapon.LeftGrip=_sample.LeftGrip;Weapon.RightGrip=_sample.RightGrip;
                } else if(b.Target!=null) {
                    DemoActorPoseBone d=b.Target,br=b.Rest;
                    // The channel's change from its own rest rotation is applied on top of the
                    // target bone's rest rotation.
                    d.Rotation=br.Rotation*LightAttachmentMath.Inverse(c.Rest.Rotation)*_sample.Rotation;
                    float rl=PoseLimbMath.Length(c.Rest.Position),tl=PoseLimbMath.Length(br.Position);
                    // Offsets from the channel's rest position are scaled by the ratio of target
                    // to source rest lengths, so a limb twice as long moves twice as far; a source
                    // rest length under 0.001 uses a factor of 1.
                    float lengthScale=rl>0.001f?tl/rl:1f;
                    d.Position=br.Position+((Vector3)_sample.Position-c.Rest.Position)*lengthScale;
                    d.Scale=_sample.Scale;
                }
            }
        }
        sealed class Binding { internal ActorAnimationChannel Channel;internal DemoActorPoseBone Target,Rest; }
    }
}
