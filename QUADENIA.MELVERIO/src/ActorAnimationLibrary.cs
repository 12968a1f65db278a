/*
 * Stores clips as JSON files in a directory, named by clip id. Read and Save both run
 * ActorAnimationData.Validate. Save writes a temporary file, reads it back through Read and only
 * then commits it to the final name, so a clip that fails to write or re-read never reaches the
 * final path. Delete moves every file belonging to an id into a fresh folder under .deleted rather
 * than removing it.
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
    internal static class ActorAnimationLibrary {
        internal static string Delete(string directory,string id) {
            // The id must be exactly 32 hex digits, which also keeps it free of path separators.
            if(id?.Length!=32||!id.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid animation id.");
            string[] names={id+".animation.json",id+".draft.json",id+".animation.json.previous",
                id+".draft.json.previous",id+".preview.png"};string[] files=names.Select(n=>Path.Combine(directory,n)).
                Where(File.Exists).ToArray();if(files.Length==0)return null;
            // A random suffix gives each delete its own folder, so deleting the same id twice does
            // not collide.
            string target=Path.Combine(directory,".deleted",id+"-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(target);
            List<string> moved=new List<string>();try { foreach(string f in files){File.Move(f,Path.Combine(target,Path.GetFileName(f)));moved.Add(f);}return target; }
            catch { foreach(string f in moved)File.Move(Path.Combine(target,Path.GetFileName(f)),f);throw; }
        }
        internal static ActorAnimationClip Read(string path) {
            FileInfo info=new FileInfo(path);
            // Files over 32 MiB are refused before any text is read, and type names in the JSON
            // are ignored.
            if(info.Length>33554432L)throw new InvalidDataException("Animation clip is too large.");
            ActorAnimationClip clip=JsonConvert.DeserializeObject<ActorAnimationClip>(File.ReadAllText(path),
                new JsonSerializerSettings{MaxDepth=64,TypeNameHandling=TypeNameHandling.None});
            ActorAnimationData.Validate(clip);return clip;
        }
        internal static void Save(string directory,ActorAnimationClip clip,bool draft=false) {
            ActorAnimationData.Validate(clip);Directory.CreateDirectory(directory);
            string final=Path.Combine(directory,clip.Id+(draft?".draft.json":".animation.json"));
            string temp=final+".saving";
            try{File.WriteAllText(temp,JsonConvert.SerializeObject(clip,Formatting.None));Read(temp);
                // The temporary file is removed whether or not the check or the commit succeeded.
                DemoAtomicFile.Commit(temp,final);}finally{if(File.Exists(temp))File.Delete(temp);}
        }
    }
}
