/*
 * Builds a render-only copy of a GameObject hierarchy under a given parent. A recursive pass
 * recreates every Transform with its name, local pose and active flag, and records each source
 * node against its copy. A second pass adds mesh filters, mesh and skinned renderers, and lights,
 * looking up bones through that map and recording each source renderer against its copy. A third
 * pass rebuilds LOD groups, and it has to run last because LOD levels point at renderers that only
 * exist after the second pass.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO;

internal static class CatalogVisualClone
{
    internal static GameObject Create(GameObject source, Transform parent)
    {
        Dictionary<Transform, Transform> nodes = new();
        Dictionary<Renderer, Renderer> renderers = new();
        // Each node's active flag is set only after all its children are built, and every visited
        // source node gets exactly one entry in nodes.
        Transform Copy(Transform from, Transform toParent)
        {
            GameObject go = new(from.name);
            Transform copy = go.transform;
            copy.SetParent(toParent, false);
            copy.localPosition = from.localPosition;
            copy.localRotation = from.localRotation;
            copy.localScale = from.localScale;
            nodes.Add(from, copy);
            // A child carrying ScreenMediaHelper is skipped along with its whole subtree, so
            // nothing under it has an entry in nodes.
            foreach (Transform child in from)
                if (child.GetComponent<ScreenMediaHelper>() == null) Copy(child, copy);
            // This uses activeSelf, so an inactive source node stays inactive in the copy, except
            // for the root, which is forced active at the end.
            go.SetActive(from.gameObject.activeSelf);
            return copy;
        }
        Transform root = Copy(source.transform, parent);
        foreach (KeyValuePair<Transform, Transform> pair in nodes)
        {
            Transform from = pair.Key, copy = pair.Value;
            MeshFilter filter = from.GetComponent<MeshFilter>();
            if (filter != null) copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            Renderer sourceRenderer = from.GetComponent<Renderer>();
            Renderer renderer = null;
            if (sourceRenderer is SkinnedMeshRenderer skinned)
            {
                SkinnedMeshRenderer clone = copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer = clone;
                clone.sharedMesh = skinned.sharedMesh;
                // A bone that was not copied becomes a null entry rather than being dropped, so
                // the array keeps the mesh's bone order and length.
                clone.bones = skinned.bones.Select(b => b != null && nodes.TryGetValue(b, out var bone) ? bone : null).ToArray();
                // If the source root bone is missing or was not copied, the clone's root is used
                // instead.
                clone.rootBone = skinned.rootBone != null && nodes.TryGetValue(skinned.rootBone, out var rootBone) ? rootBone : root;
                clone.localBounds = skinned.localBounds;
                // Bounds are recomputed every frame rather than trusting the copied localBounds,
                // so culling follows where the copied bones actually are.
                clone.updateWhenOffscreen = true;
                if (skinned.sharedMesh != null)
                    for (int i = 0; i < skinned.sharedMesh.blendShapeCount; i++) clone.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
            }
            else if (sourceRenderer is MeshRenderer)
                renderer = copy.gameObject.AddComponent<MeshRenderer>();
            if (renderer != null)
            {
                renderers.Add(sourceRenderer, renderer);
                renderer.sharedMaterials = ScreenMediaRuntime.OriginalMaterials(sourceRenderer);
                renderer.enabled = sourceRenderer.enabled;
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                renderer.receiveShadows = sourceRenderer.receiveShadows;
                // The baked lightmap is dropped, and the copy is lit by blended light probes and
                // reflection probes instead.
                renderer.lightmapIndex = -1;
                renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                // The renderer-wide property block is copied first, then each material slot gets
                // its own block from OriginalPropertyBlock.
                MaterialPropertyBlock block = new();
                sourceRenderer.GetPropertyBlock(block);
                renderer.SetPropertyBlock(block);
                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                    renderer.SetPropertyBlock(ScreenMediaRuntime.OriginalPropertyBlock(sourceRenderer, i), i);
            }
            // Only the listed light settings are carried over to each added Light.
            foreach (Light sourceLight in from.GetComponents<Light>())
            {
                Light light = copy.gameObject.AddComponent<Light>();
                light.type = sourceLight.type;
                light.color = sourceLight.color;
                light.intensity = sourceLight.intensity;
                light.range = sourceLight.range;
                light.spotAngle = sourceLight.spotAngle;
                light.shadows = sourceLight.shadows;
                light.cookie = sourceLight.cookie;
                light.enabled = sourceLight.enabled;
                light.cullingMask = sourceLight.cullingMask;
            }
        }
        foreach (KeyValuePair<Transform, Transform> pair in nodes)
        {
            LODGroup sourceGroup = pair.Key.GetComponent<LODGroup>();
            if (sourceGroup == null) continue;
            LODGroup group = pair.Value.gameObject.AddComponent<LODGroup>();
            group.localReferencePoint = sourceGroup.localReferencePoint;
            group.size = sourceGroup.size;
            group.fadeMode = sourceGroup.fadeMode;
            group.animateCrossFading = sourceGroup.animateCrossFading;
            // Each level keeps its transition height and fade width, but renderers that are null
            // or were not cloned are removed from it, for example ones under a skipped child or of
            // another renderer type.
            group.SetLODs(sourceGroup.GetLODs().Select(level => new LOD(
                level.screenRelativeTransitionHeight,
                level.renderers.Where(r => r != null && renderers.ContainsKey(r)).Select(r => renderers[r]).ToArray())
            { fadeTransitionWidth = level.fadeTransitionWidth }).ToArray());
        }
        root.gameObject.SetActive(true);
        return root.gameObject;
    }
}
