/*
 * Static helpers shared by the animation code: they decide which skeleton a clip fits, check a
 * clip or a list of placed clips against fixed limits, pick the placement active at a given time,
 * and sample or edit keyframe channels. Validate throws InvalidDataException at the first broken
 * rule rather than repairing data, so a clip that passes is within every bound listed below.
 * Sampling relies on keys being sorted by frame with no duplicates, which Validate checks and Key
 * restores after each edit. Segment finds the pair of keys around a frame, and SampleSegment
 * blends them.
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
    internal static class ActorAnimationData {
        /// <summary>
        /// Reserved channel ids that drive the whole actor and the held weapon rather than a named
        /// bone.
        /// </summary>
        internal const string Root="@root", Weapon="@weapon";
        internal static string RigFor(DemoActorDefinition actor) {
            // A custom actor's rig string embeds what ImportedActorData.Read returns, so a clip
            // keyed to one imported model matches only actors reporting that same value; every
            // other actor shares the fixed humanoid name.
            return ImportedActorData.IsCustom(actor)?"imported:"+ImportedActorData.Read(actor):"tarkov-humanoid";
        }
        internal static bool Compatible(ActorAnimationClip clip,DemoActorDefinition actor) {
            // Clips in the humanoid-motion-v1 form go through the retargeter's check instead of a
            // name match; a clip with an empty Rig fits any actor, and otherwise the name must
            // equal RigFor exactly, case included.
            return clip!=null&&(clip.Rig=="humanoid-motion-v1"?HumanoidRetargeter.Supports(actor):
                string.IsNullOrEmpty(clip.Rig)||string.Equals(clip.Rig,RigFor(actor),StringComparison.Ordinal));
        }
        internal static string BoneId(string path) {
            if(string.IsNullOrEmpty(path)) return "";
            int slash=path.LastIndexOf('/');
            // Keeps only the last path segment, then strips the rig name prefixes and spaces and
            // lowercases, so for example "Root/Base HumanSpine1" gives "spine1"; "Base Human" is
            // removed before "Human" so the longer prefix goes whole.
            return path.Substring(slash+1).Replace("Base Human","").Replace("Human","").Replace(" ","").ToLowerInvariant();
        }
        internal static bool BodyBonePath(string path) {
            // The match is case-insensitive and anywhere in the path, so any bone whose path
            // mentions weapon or holster counts as not part of the body.
            return path!=null&&path.IndexOf("weapon",StringComparison.OrdinalIgnoreCase)<0&&
                path.IndexOf("holster",StringComparison.OrdinalIgnoreCase)<0;
        }
        internal static bool Finite(float v) { return !float.IsNaN(v)&&!float.IsInfinity(v); }
        internal static void Validate(ActorAnimationClip clip) {
            // Header limits: version 1 to 3, a 32-character hex id, a non-blank name up to 100
            // characters, 1 to 120 fps, at most 600 seconds of frames (18000 at 30 fps), equipment
            // mode 0 to 2 and up to 1024 channels.
            if(clip==null||clip.Version<1||clip.Version>3||clip.Id?.Length!=32||
                    !clip.Id.All(Uri.IsHexDigit)||string.IsNullOrWhiteSpace(clip.Name)||clip.Name.Length>100||
                    clip.Fps<1||clip.Fps>120||clip.Frames<1||clip.Frames>clip.Fps*600||clip.EquipmentMode<0||clip.EquipmentMode>2||
                    clip.Channels==null||clip.Channels.Count>1024)
                throw new InvalidDataException("Invalid animation clip.");
            // An empty Rig is allowed; otherwise it must be one of the two fixed names or
            // "imported:" followed by an id that ValidId accepts, with Substring(9) skipping that
            // nine-character prefix.
            if(!string.IsNullOrEmpty(clip.Rig)&&clip.Rig!="tarkov-humanoid"&&clip.Rig!="humanoid-motion-v1"&&
                (!clip.Rig.StartsWith("imported:",StringComparison.Ordinal)||!SPTVFXImportedModelData.ValidId(clip.Rig.Substring(9))))
                throw new InvalidDataException("Invalid animation skeleton family.");
            // Mode 2 is the only mode that requires Equipment to be present.
            if(clip.EquipmentMode==2&&clip.Equipment==null) throw new InvalidDataException("Clip equipment is missing.");
            PassengerItemData.Validate(clip.Equipment);
            // Version 1 clips may not carry the precision data (curves or contacts).
            if(clip.Version==1&&ActorAnimationPrecision.HasPrecisionData(clip))
                throw new InvalidDataException("Curves and contacts require animation clip version 2.");
            ActorAnimationPrecision.ValidateContacts(clip);
            // ids catches repeated channel ids by ordinal comparison; count sums keys across all
            // channels so the whole clip is capped, not just each channel.
            HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal);int count=0;
            foreach(ActorAnimationChannel c in clip.Channels) {
                // The per-channel cap of 72001 equals one key per frame in the longest legal clip:
                // 120 fps times 600 s is 72000 frames, plus frame 0. The running total is added
                // inside the condition, so the loop stops at the first channel that pushes it past
                // 200000.
                if(c==null||string.IsNullOrEmpty(c.Id)||c.Id.Length>4096||!ids.Add(c.Id)||
                       c.Path?.Length>4096||c.Parent?.Length>4096||c.Rest==null||c.Keys==null||c.Keys.Count>72001||
                       (count+=c.Keys.Count)>200000) throw new InvalidDataException("Invalid animation channels.");
                ValidateTransform(c.Rest.Position,c.Rest.Rotation,c.Rest.Scale);
                int prev=-1;
                foreach(ActorAnimationKey k in c.Keys) {
                    // Frames must strictly increase, with prev starting at -1 so frame 0 is
                    // allowed, and stay within 0..Frames inclusive. Mount may reach 2 only from
                    // version 3 on, and Ease is 0 to 2.
                    if(k==null||k.Frame<=prev||k.Frame>clip.Frames||k.Frame<0||k.Mount<0||k.Mount>(clip.Version>=3?2:1)||
                        k.Ease<0||k.Ease>2) throw new InvalidDataException("Invalid or duplicate animation key.");
                    prev=k.Frame;ValidateTransform(k.Position,k.Rotation,k.Scale);ActorAnimationPrecision.ValidateCurves(k);
                }
            }
        }
        internal static void ValidateTransform(DemoVector3 p,DemoQuaternion q,DemoVector3 s) {
            // The squared quaternion length is summed in double and must lie between 1e-6 and 100,
            // so rotations need not be unit length but cannot be near zero.
            double mag=(double)q.X*q.X+(double)q.Y*q.Y+(double)q.Z*q.Z+(double)q.W*q.W;
            // Positions stay within ±10000 on each axis, and each scale axis must be above 0 and
            // at most 100.
            if(!SPTVFXDemoController.FinitePoseVector(p)||!SPTVFXDemoController.FinitePoseVector(s)||
                   Math.Abs(p.X)>10000||Math.Abs(p.Y)>10000||Math.Abs(p.Z)>10000||
                   s.X<=0||s.Y<=0||s.Z<=0||s.X>100||s.Y>100||s.Z>100||
                   !Finite(q.X)||!Finite(q.Y)||!Finite(q.Z)||!Finite(q.W)||mag<1e-6||mag>100)
                throw new InvalidDataException("Invalid animation transform.");
        }
        internal static void ValidatePlacements(List<ActorAnimationPlacement> placements) {
            if(placements==null)return;
            if(placements.Count>128) throw new InvalidDataException("Too many animation clips on an actor.");
            HashSet<string> ids=new HashSet<string>();
            foreach(ActorAnimationPlacement p in placements) {
                // Placement ids must be non-empty, unique and at most 64 characters. Speed is 0.05
                // to 4, layer 0 to 3, mask 0 to 4, weight 0 to 1 and blend-in 0 to 10. Layer 0 may
                // be neither additive nor masked.
                if(p==null||string.IsNullOrEmpty(p.Id)||p.Id.Length>64||!ids.Add(p.Id)||!Finite(p.Start)||p.Start<0||
                        !Finite(p.Speed)||p.Speed<0.05f||p.Speed>4||!Finite(p.Duration)||p.Duration<0||p.Layer<0||p.Layer>3||
                        p.Mask<0||p.Mask>4||!Finite(p.Weight)||p.Weight<0||p.Weight>1||(p.Layer==0&&(p.Additive||p.Mask!=0)||(!Finite(p.BlendIn)||p.BlendIn<0||p.BlendIn>10)))
                    throw new InvalidDataException("Invalid animation placement.");
                // Each placement's clip is validated in full, and its End may not exceed 86400
                // seconds, one day.
                Validate(p.Clip);if(p.End>86400f)throw new InvalidDataException("Animation extends past the project limit.");
            }
        }
        internal static ActorAnimationPlacement At(List<ActorAnimationPlacement> placements,float time) {
            ActorAnimationPlacement selected=null;
            if(placements!=null)foreach(ActorAnimationPlacement p in placements)
                    if(time>=p.Start&&time<=p.End&&(selected==null||p.Start>=selected.Start)) selected=p;
            return selected;
        }
        internal static bool CanPlace(List<ActorAnimationPlacement> placements,ActorAnimationPlacement candidate) {
            // A candidate needs a clip and a finite span with End greater than Start, inside
            // 0..86400. When the list already holds 128, it is still accepted if its id is
            // present, since that replaces an entry rather than adding one. It may not overlap
            // another placement on the same layer by more than 0.0001 s, so clips that only touch
            // end to start pass. Its own old entry is skipped, so it can be moved across its
            // previous span.
            return candidate?.Clip!=null&&Finite(candidate.Start)&&candidate.Start>=0&&Finite(candidate.End)&&candidate.End>candidate.Start&&
                candidate.End<=86400f&&(placements==null||placements.Count<128||placements.Any(p=>p.Id==candidate.Id))&&(placements==null||!placements.Any(p=>
                    p.Id!=candidate.Id&&p.Layer==candidate.Layer&&candidate.Start<p.End-0.0001f&&candidate.End>p.Start+0.0001f));
        }
        internal static void Sample(ActorAnimationChannel channel,float frame,ActorAnimationKey output) {
            // A channel with no keys yields its rest transform, visible, with both grips on and
            // mount 0.
            if(channel.Keys.Count==0) {
                output.Position=channel.Rest.Position;output.Rotation=channel.Rest.Rotation;output.Scale=channel.Rest.Scale;
                output.Visible=output.LeftGrip=output.RightGrip=true;output.Mount=0;return;
            }
            ActorAnimationKey a,b;float t;Segment(channel,frame,out a,out b,out t);SampleSegment(a,b,t,output);
        }
        internal static void Segment(ActorAnimationChannel channel,float frame,out ActorAnimationKey a,out ActorAnimationKey b,out float t) {
            // A binary search for the last key whose Frame is at most frame; m rounds up so i
            // always advances and the loop ends. Keys at 0, 10 and 20 with frame 15 give a=10,
            // b=20 and t=0.5. Before the first key the result clamps t to 0, and past the last key
            // b equals a, so the edge pose is held. The key list must not be empty.
            int i=0,j=channel.Keys.Count-1;
            while(i<j){int m=(i+j+1)/2;if(channel.Keys[m].Frame<=frame)i=m;else j=m-1;}a=channel.Keys[i];
            b=channel.Keys[Math.Min(i+1,channel.Keys.Count-1)];t=b.Frame==a.Frame?0:Math.Max(0,Math.Min(1,(frame-a.Frame)/(b.Frame-a.Frame)));
        }
        internal static void SampleSegment(ActorAnimationKey a,ActorAnimationKey b,float t,ActorAnimationKey output) {
            Vector3 position=Vector3.zero,scale=Vector3.one;
            // Components 0 to 2 are position and 3 to 5 are scale, each blended through a's
            // optional curve and a's ease.
            for(int component=0;component<6;component++) {
                ActorAnimationCurve curve=ActorAnimationPrecision.Get(a,component);
                float v=ActorAnimationPrecision.Curve(curve,a.Ease,ActorAnimationPrecision.Value(a,component),
                    ActorAnimationPrecision.Value(b,component),t);
                // Positions are clamped to ±10000 as ValidateTransform requires; scale is clamped
                // to 0.0001..100 only when a mode 3 curve is present, and otherwise is kept as
                // blended.
                if(component<3)position[component]=Math.Max(-10000f,Math.Min(10000f,v));
                else scale[component-3]=curve!=null&&curve.Mode==3?Math.Max(0.0001f,Math.Min(100f,v)):v;
            }
            output.Position=position;output.Scale=scale;
            // Component 6 only reshapes the 0 to 1 blend factor, which then drives a slerp between
            // the two key rotations.
            float rotationT=ActorAnimationPrecision.Curve(ActorAnimationPrecision.Get(a,6),a.Ease,0,1,t);
            output.Rotation=SPTVFXDemoController.SlerpPoseRotation(a.Rotation,b.Rotation,rotationT);
            // Visibility, grips and mount step rather than blend, taking the earlier key's value
            // until the next key is reached.
            output.Visible=a.Visible;output.LeftGrip=a.LeftGrip;output.RightGrip=a.RightGrip;output.Mount=a.Mount;
        }
        internal static void Key(ActorAnimationChannel channel,ActorAnimationKey key) {
            // Any key already on the same frame is replaced, and the re-sort keeps Segment's
            // binary search valid.
            channel.Keys.RemoveAll(k=>k.Frame==key.Frame);channel.Keys.Add(key.Copy());
            channel.Keys.Sort((a,b)=>a.Frame.CompareTo(b.Frame));
        }
        internal static bool SameTransform(ActorAnimationKey a,ActorAnimationKey b) {
            // Rotations compare by the absolute dot product being near 1, so q and -q, which are
            // the same rotation, count as equal. Position and scale use a squared distance under
            // 1e-10, and the stepped flags must match exactly.
            return (a.Position-b.Position).sqrMagnitude<1e-10f&&(a.Scale-b.Scale).sqrMagnitude<1e-10f&&
                Math.Abs(Math.Abs(a.Rotation.X*b.Rotation.X+a.Rotation.Y*b.Rotation.Y+a.Rotation.Z*b.Rotation.Z+a.Rotation.W*b.Rotation.W)-1)<1e-7&&
                a.Visible==b.Visible&&a.LeftGrip==b.LeftGrip&&a.RightGrip==b.RightGrip&&a.Mount==b.Mount;
        }
    }
}
