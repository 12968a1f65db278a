/*
 * Splices sampled preset motion into a copy of a clip. Frames turns a duration into a frame count.
 * Insert replaces each matching body channel's keys over start..start+frames with the supplied
 * per-frame samples, and adds keys one frame either side holding the existing pose so the motion
 * outside the span is unchanged. The result is validated before it is returned, and the source
 * clip is not edited.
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
    internal static class ActorAnimationNativePresetData {
        internal static int Frames(float seconds,int fps) {
            if(!ActorAnimationData.Finite(seconds)||seconds<=0||fps<1||fps>120||seconds>600)
                throw new InvalidDataException("This preset has an unsupported duration.");
            // Subtracting 0.0001 before rounding up stops float error from adding a frame: 2 s at
            // 30 fps gives 60, while 2.01 s gives 61.
            return Math.Max(1,(int)Math.Ceiling((double)seconds*fps-0.0001));
        }
        internal static bool BodyChannel(string id) { return !string.IsNullOrEmpty(id)&&!id.StartsWith("@",StringComparison.Ordinal)&&id!="$root"; }
        internal static ActorAnimationClip Insert(ActorAnimationClip source,int start,int frames,
                Dictionary<string,List<ActorAnimationKey>> samples) {
            // The insert may not run past Fps*600 counted from start; at 30 fps with start 17000,
            // at most 1000 frames fit.
            if(source==null||start<0||start>source.Frames||frames<1||frames>source.Fps*600-start)
                throw new InvalidDataException("The preset would extend past the ten-minute clip limit.");
            if(samples==null||samples.Count==0)throw new InvalidDataException("This preset has no matching body joints.");
            int end=start+frames;ActorAnimationClip clip=source.Copy();clip.EquipmentCacheKey=source.EquipmentCacheKey;
            // The clip grows when the inserted span runs past its current end, and never shrinks.
            clip.Frames=Math.Max(source.Frames,end);int changed=0;
            foreach(ActorAnimationChannel channel in clip.Channels) {
                if(!BodyChannel(channel.Id)||!samples.TryGetValue(channel.Id,out List<ActorAnimationKey> inserted))continue;
                // Each sample list needs frames+1 keys numbered 0..frames, one per frame of the
                // inclusive span; they are shifted by start when added.
                if(inserted==null||inserted.Count!=frames+1||inserted.Where((key,i)=>key==null||key.Frame!=i).Any())
                    throw new InvalidDataException("The preset samples do not match the clip frame rate.");
                ActorAnimationKey before=null,after=null;
                // Before the span's keys are removed, the current pose one frame before and after
                // is sampled and keyed unless a key already sits there, so blending outside the
                // span stays as it was. No after key is added when the span reaches the old end.
                if(start>0&&!channel.Keys.Any(k=>k.Frame==start-1)) { before=new ActorAnimationKey{Frame=start-1};
                    ActorAnimationData.Sample(channel,before.Frame,before); }
                if(end<source.Frames&&!channel.Keys.Any(k=>k.Frame==end+1)) { after=new ActorAnimationKey{Frame=end+1};
                    ActorAnimationData.Sample(channel,after.Frame,after); }
                channel.Keys.RemoveAll(k=>k.Frame>=start&&k.Frame<=end);
                if(before!=null)channel.Keys.Add(before);
                foreach(ActorAnimationKey sample in inserted) { ActorAnimationKey key=sample.Copy();key.Frame+=start;channel.Keys.Add(key); }
                if(after!=null)channel.Keys.Add(after);
                // The re-sort restores frame order after the appends, and changed counts the
                // channels that received samples.
                channel.Keys.Sort((a,b)=>a.Frame.CompareTo(b.Frame));changed++;
            }
            if(changed==0)throw new InvalidDataException("This preset has no matching body joints.");
            // Validation can still reject the result, for example when the added keys push the
            // clip past its 200000-key total.
            ActorAnimationData.Validate(clip);return clip;
        }
    }
}
