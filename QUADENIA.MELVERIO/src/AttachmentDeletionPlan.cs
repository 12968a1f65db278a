/*
 * Finds the actors and lights that must be removed along with deleted objects by following
 * attachment chains. Callers register object keys and hierarchy paths with AddObject and then call
 * Expand. Actors and Lights then hold the ids attached to those objects, either directly or
 * through other collected actors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADENIA.MELVERIO
{
    internal sealed class AttachmentDeletionPlan
    {
        private readonly HashSet<string> _objects=new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _paths=new HashSet<string>(StringComparer.Ordinal);
        internal readonly HashSet<string> Actors=new HashSet<string>(StringComparer.Ordinal),
            Lights=new HashSet<string>(StringComparer.Ordinal);

        internal void AddObject(string key,string path)
        {
            if(!string.IsNullOrEmpty(key))_objects.Add(key);
            if(!string.IsNullOrEmpty(path))_paths.Add(path);
        }

        /// <summary>
        /// Passes repeat until none adds an actor, because an actor attached to another actor
        /// matches only once that parent is in Actors. Lights are checked once at the end, so
        /// lights on any collected actor are included.
        /// </summary>
        internal void Expand(IEnumerable<DemoPoseActor> actors,IEnumerable<DemoTimelineTrack> tracks,
            IEnumerable<SPTVFXWorldLightEdit> lights)
        {
            var actorIds=new HashSet<string>(actors.Select(a=>a.Id),StringComparer.Ordinal);
            bool changed;
            do
            {
                changed=false;
                foreach(var track in tracks)
                    if(track.Kind==DemoTrackKind.ActorPose&&actorIds.Contains(track.TargetKey)
                        &&Matches(track.ActorAttachment))
                        changed|=Actors.Add(track.TargetKey);
            }while(changed);
            foreach(var light in lights)
                if(Matches(light.Attachment))Lights.Add(light.Id);
        }

        private bool Matches(SPTVFXLightAttachment attachment)
        {
            if(attachment==null)return false;
            if(attachment.Kind=="Actor")return Actors.Contains(attachment.ActorId??"");
            if(!VehicleDriverData.IsObject(attachment))return false;
            if(_objects.Contains(attachment.ObjectKey??""))return true;
            // A path also matches descendants, but only at a "/" boundary: "Root/Car" matches
            // "Root/Car/Door" but not "Root/Cargo".
            return !string.IsNullOrEmpty(attachment.ObjectPath)
                && _paths.Any(path=>attachment.ObjectPath==path
                    ||attachment.ObjectPath.StartsWith(path+"/",StringComparison.Ordinal));
        }
    }
}
