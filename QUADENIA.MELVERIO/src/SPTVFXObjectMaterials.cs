/*
 * Fills in missing materials on a cloned object by borrowing them from other renderers already in
 * memory that use the same mesh. MeshOf, NeedsMaterial and HasUsableMaterials decide which
 * renderers and slots need filling. RepairMissingMaterials collects candidate donors once, fills
 * each failing slot only when the donors with a usable material there agree, and logs renderers
 * that remain unusable.
 */
using System;
using System.Linq;
using EFT;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class SPTVFXObjectMaterials
    {
        internal static Mesh MeshOf(Renderer renderer)
        {
            return renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
        }

        /// <summary>
        /// A slot needs a material when it is null, has no shader, uses the error shader or is a
        /// default material; the " (Instance)" suffix is stripped before the name check.
        /// </summary>
        internal static bool NeedsMaterial(Material material)
        {
            if (material == null || material.shader == null || material.shader.name == "Hidden/InternalErrorShader")
            {
                return true;
            }
            var name = material.name.Replace(" (Instance)", "");
            return string.Equals(name, "Default-Material", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "DefaultMaterial", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Usable means at least one material, one per submesh when the mesh is known, and none
        /// needing replacement.
        /// </summary>
        internal static bool HasUsableMaterials(Renderer renderer)
        {
            var materials = renderer.sharedMaterials;
            var mesh = MeshOf(renderer);
            return materials.Length != 0 &&
                   (mesh == null || materials.Length >= mesh.subMeshCount) &&
                   materials.All(material => !NeedsMaterial(material));
        }

        internal static void RepairMissingMaterials(GameObject clone)
        {
            // Renderers without a mesh and shadow-only renderers are left alone.
            var renderers = clone.GetComponentsInChildren<Renderer>(true)
                .Where(renderer => MeshOf(renderer) != null && !HasUsableMaterials(renderer) && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                .ToArray();
            if (renderers.Length == 0)
            {
                return;
            }

            // FindObjectsOfTypeAll also returns inactive and asset renderers, widening the donor
            // pool; the clone's own renderers are excluded below.
            var donors = Resources.FindObjectsOfTypeAll<Renderer>();
            foreach (var renderer in renderers)
            {
                var mesh = MeshOf(renderer);
                var materials = renderer.sharedMaterials;
                // Slots grow to the submesh count, so one material on a three-submesh mesh leaves
                // slots 1 and 2 null and open to filling.
                var slots = new Material[Math.Max(materials.Length, mesh.subMeshCount)];
                Array.Copy(materials, slots, materials.Length);
                var renderMeshSlots = donors
                    .Where(donor => donor != null && !donor.transform.IsChildOf(clone.transform) && MeshOf(donor) == mesh &&
                                    donor.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                    .ToArray();
                var changed = false;
                for (var slot = 0; slot < slots.Length; slot++)
                {
                    if (!NeedsMaterial(slots[slot]))
                    {
                        continue;
                    }

                    Material match = null;
                    var ambiguous = false;
                    foreach (var donor in renderMeshSlots)
                    {
                        var donorMaterials = donor.sharedMaterials;
                        // Donors with fewer slots, or with an unusable material in this slot, give
                        // no vote.
                        if (slot >= donorMaterials.Length || NeedsMaterial(donorMaterials[slot]))
                        {
                            continue;
                        }
                        if (match != null && match != donorMaterials[slot])
                        {
                            ambiguous = true;
                            break;
                        }
                        match = donorMaterials[slot];
                    }

                    // Only a material that every donor of this mesh slot agrees on is copied.
                    if (match != null && !ambiguous)
                    {
                        slots[slot] = match;
                        changed = true;
                    }
                }
                if (changed)
                {
                    renderer.sharedMaterials = slots;
                }
                // Checked again after filling, so a warning appears for any slot that no agreed
                // donor material could fill.
                if (!HasUsableMaterials(renderer))
                {
                    MELVERIOPlugin.Logger?.LogWarning("Object spawner: unresolved materials on " + clone.name + "/" + renderer.name + " (mesh " + mesh.name + ").");
                }
            }
        }
    }
}
