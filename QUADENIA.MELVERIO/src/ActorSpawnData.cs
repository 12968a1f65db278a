/*
 * Builds spawn prefabs that hold exactly one standalone actor. A prefab comes either straight from
 * an appearance or from an imported actor directory. ReadCustom checks the folder and its files,
 * then loads spawn.json or builds a prefab through FromAppearance. It rejects anything other than
 * a single actor of that folder's model, moves the actor to the origin, and renames and validates
 * the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class ActorSpawnData
    {
        /// <summary>
        /// Clones the appearance into a new actor whose id has a "pose:" prefix, with the weapon
        /// hidden and an ungrounded identity base pose at scale 1.
        /// </summary>
        internal static DemoPrefab FromAppearance(DemoActorDefinition appearance)
        {
            var actor=new DemoPoseActor{
                Id="pose:"+Guid.NewGuid().ToString("N"),
                Name=appearance.Name,SourceActorId=appearance.Id,
                Appearance=PrefabData.Clone(appearance),ShowWeapon=false,
                BasePose=new DemoActorPoseState{
                    Standalone=true,Grounded=false,Rotation=Quaternion.identity,Scale=1
                }
            };
            // The prefab gets its own id and a single pose track keyed to the actor id, which is
            // the shape ReadCustom checks through Actors[0] and ActorTracks[0].
            return new DemoPrefab{Id=Guid.NewGuid().ToString("N"),Name=actor.Name,Category="Actors",
                Actors=new List<DemoPoseActor>{actor},
                ActorTracks=new List<DemoTimelineTrack>{new DemoTimelineTrack{
                    Kind=DemoTrackKind.ActorPose,TargetKey=actor.Id,TargetName=actor.Name,
                    Name="Pose / "+actor.Name}}};
        }

        internal static DemoPrefab ReadCustom(string directory)
        {
            // Trailing separators are trimmed first so that "dir/" still yields the folder name,
            // which serves as the model id.
            var id=Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar));
            if(!SPTVFXImportedModelData.ValidId(id))throw new InvalidDataException("Invalid actor directory.");
            var asset=ImportedActorData.ReadAsset(Path.Combine(directory,"actor.json"));
            if(!File.Exists(Path.Combine(directory,"albedo.jpg")))
                throw new InvalidDataException("Actor texture is missing.");
            string file=Path.Combine(directory,"spawn.json");
            // With no spawn.json, ProfileJson points at this folder's model id, so the model check
            // below passes.
            var prefab=File.Exists(file)? PrefabData.Read(file) : FromAppearance(new DemoActorDefinition{
                Id=Guid.NewGuid().ToString("N").Substring(0,24),Name=asset.Name,Side="Custom",Role="Pose actor",
                NativeReady=true,ProfileCaptureMethod="SPTVFX imported actor v1",
                ProfileJson=JsonConvert.SerializeObject(new ImportedActorData.Appearance{Model=id})});
            if(prefab.Object!=null||prefab.Vehicle!=null||prefab.Lights.Count!=0
                ||prefab.Actors.Count!=1||ImportedActorData.Read(prefab.Actors[0].Appearance)!=id
                ||prefab.ActorTracks[0].ActorAttachment!=null)
                throw new InvalidDataException("An actor spawn preset must contain only its own standalone actor.");
            var actor=prefab.Actors[0];
            if(actor.AnimationClips.Any(p=>!ActorAnimationData.Compatible(p.Clip,actor.Appearance)))
                throw new InvalidDataException("Spawn animation uses a different skeleton.");
            // Negating the base-pose position moves the whole prefab so the actor sits at the
            // origin; a pose at (2,0,5) shifts everything by (-2,0,-5).
            PrefabData.Translate(prefab,-(Vector3)actor.BasePose.Position);
            prefab.Name=actor.Name=asset.Name;
            prefab.ActorTracks[0].Name="Pose / "+asset.Name;
            prefab.ActorTracks[0].TargetName=asset.Name;
            PrefabData.Validate(prefab);return prefab;
        }
    }
}
