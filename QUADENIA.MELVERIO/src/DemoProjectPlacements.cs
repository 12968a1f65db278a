using System;
using System.Linq;

namespace QUADENIA.MELVERIO
{
    /// <summary>
    /// Project-wide edits of pose-actor clip placements.
    /// </summary>
    internal sealed class DemoProjectPlacements
    {
        private readonly SPTVFXDemoProject _project;
        internal DemoProjectPlacements(SPTVFXDemoProject project) { _project = project; }

        /// <summary>
        /// Places another copy of a clip on the actor at the given start, on the lowest overlay
        /// layer (1 to 3) that is free for the copy's whole span. False when the actor or clip is
        /// unknown or every overlay layer is busy there.
        /// </summary>
        internal bool AddAnimation(string clipId, float start, string actorId, int mask)
        {
            DemoPoseActor actor = _project?.PoseActors?.FirstOrDefault(a => a.Id == actorId);
            if (actor == null || string.IsNullOrEmpty(clipId)) return false;
            ActorAnimationPlacement source = actor.AnimationClips?.FirstOrDefault(p => p.Clip?.Id == clipId)
                ?? _project.PoseActors.SelectMany(a => a.AnimationClips ?? Enumerable.Empty<ActorAnimationPlacement>()).FirstOrDefault(p => p.Clip?.Id == clipId);
            if (source == null) return false;
            ActorAnimationPlacement copy = source.Copy();
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Start = start;
            copy.Mask = mask;
            float end = copy.End;
            for (int layer = 1; layer <= 3; layer++)
            {
                bool busy = actor.AnimationClips != null && actor.AnimationClips.Any(p => p.Layer == layer && p.Start < end && start < p.End);
                if (busy) continue;
                copy.Layer = layer;
                actor.AnimationClips ??= new System.Collections.Generic.List<ActorAnimationPlacement>();
                actor.AnimationClips.Add(copy);
                return true;
            }
            return false;
        }
    }
}
