/*
 * Stores single-frame pose presets as JSON files and maps their joint values onto other rigs.
 * Validate checks a preset and each joint's parent rotation, then wraps the joints in a one-frame
 * ActorAnimationClip for ActorAnimationData.Validate. Read and Save both run Validate, and Save
 * writes to a ".saving" file and reads it back before committing it through DemoAtomicFile.Commit.
 * Delete moves a pose's files into a uniquely named folder under ".deleted" instead of erasing
 * them. Retarget turns one joint's key into a key for a target bone, optionally mirrored across
 * the plane x = 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    public sealed class ActorPosePreset
    {
        /// <summary>
        /// Validate rejects every version other than 1.
        /// </summary>
        public int Version = 1;
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, which is the only id shape Delete
        /// accepts.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "Pose";
        public string Rig;
        public List<ActorPoseJoint> Joints=new List<ActorPoseJoint>();
    }

    [Serializable]
    public sealed class ActorPoseJoint
    {
        public string Id;
        public DemoActorPoseBone Rest=new DemoActorPoseBone();
        /// <summary>
        /// Must be close to unit length or Validate throws; Retarget uses it as the source joint's
        /// parent frame when mirroring.
        /// </summary>
        public DemoQuaternion ParentRotation=Quaternion.identity;
        public ActorAnimationKey Value=new ActorAnimationKey();
    }

    internal static class ActorPoseLibrary
    {
        internal static void Validate(ActorPosePreset pose)
        {
            // A valid preset needs a non-blank name, a non-empty rig and between 1 and 1024
            // joints.
            if (pose==null||pose.Version!=1||string.IsNullOrWhiteSpace(pose.Name)||string.IsNullOrEmpty(pose.Rig)||pose.Joints==null||pose.Joints.Count==0||pose.Joints.Count>1024)
            {
                throw new InvalidDataException("Invalid pose asset.");
            }
            var clip=new ActorAnimationClip{Id=pose.Id,Name=pose.Name,Rig=pose.Rig,Frames=1};
            foreach (ActorPoseJoint joint in pose.Joints)
            {
                // The clip has one frame, so each joint's key must sit at frame 0; ids starting
                // with "@" are refused.
                if (joint==null||string.IsNullOrEmpty(joint.Id)||joint.Id.StartsWith("@",StringComparison.Ordinal)||joint.Value==null||joint.Value.Frame!=0||joint.Rest==null)
                {
                    throw new InvalidDataException("Invalid pose joint.");
                }
                clip.Channels.Add(new ActorAnimationChannel{Id=joint.Id,Rest=joint.Rest,Keys=new List<ActorAnimationKey>{joint.Value}});
                var p=joint.ParentRotation;
                // The squared norm is summed in double. Example: (0,0,0,1) gives 1 and passes;
                // (0,0,0,0.99) gives 0.9801, which is 0.0199 from 1 and is rejected.
                double n=(double)p.X*p.X+(double)p.Y*p.Y+(double)p.Z*p.Z+(double)p.W*p.W;
                if (double.IsNaN(n)||double.IsInfinity(n)||Math.Abs(n-1d)>0.01) throw new InvalidDataException("Invalid pose mirror basis.");
            }
            ActorAnimationData.Validate(clip);
        }
        internal static ActorPosePreset Read(string path)
        {
            // The 8 MiB limit is checked from the file size before any text is read.
            if (new FileInfo(path).Length>8388608L)
            {
                throw new InvalidDataException("Pose asset is too large.");
            }
            // With TypeNameHandling.None the JSON cannot pick the .NET types to create. Content of
            // "null" yields a null preset, which Validate then rejects.
            var pose=JsonConvert.DeserializeObject<ActorPosePreset>(File.ReadAllText(path),new JsonSerializerSettings{MaxDepth=32,TypeNameHandling=TypeNameHandling.None});
            Validate(pose);
            return pose;
        }
        internal static string Save(string directory,ActorPosePreset pose)
        {
            Validate(pose);
            Directory.CreateDirectory(directory);
            string path=Path.Combine(directory,pose.Id+".pose.json"),saving=path+".saving";
            try
            {
                // The written file is read back and validated before DemoAtomicFile.Commit runs,
                // so an unreadable serialization throws before the commit is reached.
                File.WriteAllText(saving,JsonConvert.SerializeObject(pose));
                Read(saving);
                DemoAtomicFile.Commit(saving,path);
            }
            finally
            {
                // Runs on success and failure alike, so a leftover ".saving" file is removed if
                // one is still there.
                if (File.Exists(saving)) File.Delete(saving);
            }
            return path;
        }
        internal static string Delete(string directory,string id)
        {
            // Exactly 32 hex digits, the Guid "N" form, so the id cannot hold path separators or
            // dots.
            if (id?.Length!=32||!id.All(Uri.IsHexDigit)) throw new InvalidDataException("Invalid pose id.");
            // Only the pose file, its ".previous" copy and its ".png" that actually exist are
            // moved.
            var originals=new[]{".pose.json",".pose.json.previous",".png"}.Select(s=>Path.Combine(directory,id+s)).Where(File.Exists).ToArray();
            // A fresh Guid suffix keeps repeated deletes of the same id from colliding in
            // ".deleted".
            string trash=Path.Combine(directory,".deleted",id+"-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(trash);
            var moved=new List<string>();
            try
            {
                foreach (string path in originals)
                {
                    File.Move(path,Path.Combine(trash,Path.GetFileName(path)));
                    moved.Add(path);
                }
            }
            catch
            {
                // Moves the files already moved back to their old paths, then rethrows; the trash
                // folder itself stays.
                foreach (string original in moved) File.Move(Path.Combine(trash,Path.GetFileName(original)),original);
                throw;
            }
            return trash;
        }
        internal static string Opposite(string id)
        {
            // Case-sensitive swap of a leading 'l' or 'r'. Example: "lHand" becomes "rHand"; "l",
            // "" and "spine" come back unchanged.
            if (id.Length<=1||(id[0]!='l'&&id[0]!='r')) return id;
            return (id[0]=='l'?"r":"l")+id.Substring(1);
        }
        /// <summary>
        /// Mirror across the plane x = 0: a vector negates x, and a rotation keeps x and w while
        /// negating y and z.
        /// </summary>
        static Quaternion Reflect(Quaternion q){return new Quaternion(q.x,-q.y,-q.z,q.w);}
        static Vector3 Reflect(Vector3 v){return new Vector3(-v.x,v.y,v.z);}
        internal static ActorAnimationKey Retarget(ActorPoseJoint source,DemoActorPoseBone target,Quaternion targetParent,bool mirror)
        {
            var result=source.Value.Copy();
            // Offsets are scaled by the ratio of the two PoseLimbMath.Length values. Example:
            // source 0.2 and target 0.3 give 1.5; a source under 0.001 gives 1.
            float sourceLength=PoseLimbMath.Length(source.Rest.Position),ratio=sourceLength>0.001f?PoseLimbMath.Length(target.Position)/sourceLength:1f;
            if (mirror)
            {
                Quaternion sourceParent=source.ParentRotation;
                // The key's change from the source rest rotation, conjugated by the parent
                // rotation so that it is expressed in the parent's frame.
                Quaternion sourceLocal=sourceParent*result.Rotation*LightAttachmentMath.Inverse(source.Rest.Rotation)*LightAttachmentMath.Inverse(sourceParent);
                // The reflected change is brought back into the target parent's frame and applied
                // on top of the target's rest rotation.
                result.Rotation=LightAttachmentMath.Inverse(targetParent)*Reflect(sourceLocal)*targetParent*target.Rotation;
                // The key's offset from the rest position is rotated into the parent frame so that
                // it can be reflected there.
                Vector3 localOffset=sourceParent*((Vector3)result.Position-(Vector3)source.Rest.Position);
                result.Position=target.Position+LightAttachmentMath.Inverse(targetParent)*Reflect(localOffset)*ratio;
            }
            else
            {
                // The key's rotation relative to the source rest is re-based onto the target rest
                // rotation, with no reflection.
                result.Rotation=target.Rotation*LightAttachmentMath.Inverse(source.Rest.Rotation)*result.Rotation;
                result.Position=target.Position+((Vector3)result.Position-(Vector3)source.Rest.Position)*ratio;
            }
            // Per-axis scale relative to source rest. Example: rest 1, key 2, target 0.5 gives 1.
            result.Scale=new Vector3(target.Scale.X*result.Scale.X/source.Rest.Scale.X,target.Scale.Y*result.Scale.Y/source.Rest.Scale.Y,target.Scale.Z*result.Scale.Z/source.Rest.Scale.Z);
            return result;
        }
    }
}
