/*
 * Prepares a cloned object's LOD groups so they draw at a visible detail level: each group is cut
 * down to its last level with a visible renderer inside the clone, that level never culls, and
 * automatic LOD selection resumes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO;

internal static class SPTVFXObjectVisibility
{
    internal static void PrepareClone(GameObject clone)
    {
        if (clone == null)
        {
            return;
        }

        foreach (var group in clone.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            var visible = -1;
            // Keeps the highest index with a non-null renderer under the clone that is not
            // shadows-only. Example: with three levels where level 2 is shadows-only, visible ends
            // at 1 and level 2 is dropped.
            for (var index = 0; index < lods.Length; index++)
            {
                if (lods[index].renderers != null && lods[index].renderers.Any(renderer =>
                        renderer != null && renderer.transform.IsChildOf(clone.transform) && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly))
                {
                    visible = index;
                }
            }

            if (visible < 0)
            {
                continue;
            }

            lods = lods.Take(visible + 1).ToArray();
            lods[visible].screenRelativeTransitionHeight = 0f;
            lods[visible].fadeTransitionWidth = 0f;
            group.SetLODs(lods);
            group.ForceLOD(-1);
            group.enabled = true;
            group.RecalculateBounds();
            foreach (var renderer in lods.SelectMany(lod => lod.renderers ?? Array.Empty<Renderer>()))
            {
                if (renderer != null && renderer.transform.IsChildOf(clone.transform))
                {
                    renderer.enabled = true;
                    renderer.allowOcclusionWhenDynamic = false;
                }
            }
        }
    }
}
