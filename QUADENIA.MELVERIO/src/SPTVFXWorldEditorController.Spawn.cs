using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace QUADENIA.MELVERIO
{
    // Object identities (index keys and name-based stable paths) and the clone spawner used for
    // copies, templates, primitives, imported models and prefabs.
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Builds the live object for a clone edit. The edit gets its clone identity here when it
        /// has none yet ("SPTVFX_CLONE|" + CloneId), so the caller can track it by TargetKey. The
        /// pose is left to the caller, which applies the saved or pasted transform.
        /// </summary>
        private Transform SpawnEditedObject(SPTVFXWorldObjectEdit edit)
        {
            if (edit == null) return null;
            if (string.IsNullOrEmpty(edit.CloneId)) edit.CloneId = Guid.NewGuid().ToString("N");
            if (string.IsNullOrEmpty(edit.TargetKey)) edit.TargetKey = "SPTVFX_CLONE|" + edit.CloneId;
            GameObject spawned;
            if (!string.IsNullOrEmpty(edit.ImportedModelId))
            {
                // Imported models report their own load failure and return null.
                spawned = SpawnImportedModel(edit.ImportedModelId);
            }
            else if (!string.IsNullOrEmpty(edit.PrimitiveKind))
            {
                if (!Enum.TryParse(edit.PrimitiveKind, true, out PrimitiveType primitive)) primitive = PrimitiveType.Cube;
                spawned = GameObject.CreatePrimitive(primitive);
                spawned.name = "Cinematic " + primitive;
            }
            else if (NativeObjectCatalog.IsCatalog(edit.SourceTargetKey))
            {
                // Catalog geometry arrives asynchronously into a named container.
                spawned = SpawnCatalogObject(edit);
            }
            else
            {
                // A copy of a map object is made next to its source, so the stored local pose
                // means the same thing after a reload.
                Transform source = ResolveTarget(new SPTVFXWorldObjectEdit { TargetKey = edit.SourceTargetKey, TargetPath = edit.SourceTargetPath, TargetName = edit.SourceTargetName });
                if (source == null)
                {
                    _lastStatus = "The source object of \"" + (edit.TargetName ?? edit.SourceTargetName ?? "clone") + "\" is not in this map.";
                    return null;
                }
                spawned = Instantiate(source.gameObject, source.parent);
                spawned.name = source.name;
                CopyRendererPresentation(source.gameObject, spawned);
                EnsureCloneHasVisibleRenderer(spawned);
                // A copy of a deleted object still collides: colliders the editor switched off on
                // the source get their authored state back.
                Collider[] sourceColliders = source.GetComponentsInChildren<Collider>(true);
                Collider[] cloneColliders = spawned.GetComponentsInChildren<Collider>(true);
                for (int index = 0; index < Math.Min(sourceColliders.Length, cloneColliders.Length); index++)
                    if (sourceColliders[index] != null && cloneColliders[index] != null)
                        cloneColliders[index].enabled = _hiddenCollisions.OriginalEnabled(sourceColliders[index], sourceColliders[index].enabled);
                spawned.SetActive(true);
            }
            if (spawned == null) return null;
            if (!string.IsNullOrEmpty(edit.TargetName)) spawned.name = edit.TargetName;
            if (string.IsNullOrEmpty(edit.SourceTargetName)) edit.SourceTargetName = spawned.name;
            return spawned.transform;
        }

        /// <summary>
        /// Gives the copy what Instantiate does not carry: the authored enabled state of renderers
        /// and lights the editor has hidden on the source, the source's original (not screen media)
        /// materials and its property blocks. Renderers and lights pair up by hierarchy order,
        /// which Instantiate keeps.
        /// </summary>
        private static void CopyRendererPresentation(GameObject source, GameObject clone)
        {
            if (source == null || clone == null) return;
            SPTVFXWorldEditorController editor = _instance;
            Renderer[] from = source.GetComponentsInChildren<Renderer>(true);
            Renderer[] to = clone.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < Math.Min(from.Length, to.Length); index++)
            {
                Renderer original = from[index], copy = to[index];
                if (original == null || copy == null) continue;
                copy.enabled = editor != null ? editor._hiddenRenderers.OriginalEnabled(original, original.enabled) : original.enabled;
                copy.shadowCastingMode = original.shadowCastingMode;
                copy.receiveShadows = original.receiveShadows;
                copy.sharedMaterials = ScreenMediaRuntime.OriginalMaterials(original);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                original.GetPropertyBlock(block);
                copy.SetPropertyBlock(block);
                for (int slot = 0; slot < copy.sharedMaterials.Length; slot++)
                    copy.SetPropertyBlock(ScreenMediaRuntime.OriginalPropertyBlock(original, slot), slot);
            }
            Light[] sourceLights = source.GetComponentsInChildren<Light>(true);
            Light[] cloneLights = clone.GetComponentsInChildren<Light>(true);
            for (int index = 0; index < Math.Min(sourceLights.Length, cloneLights.Length); index++)
                if (sourceLights[index] != null && cloneLights[index] != null)
                    cloneLights[index].enabled = editor != null ? editor._hiddenLights.OriginalEnabled(sourceLights[index], sourceLights[index].enabled) : sourceLights[index].enabled;
        }

        /// <summary>
        /// A copy taken while its source was culled, LOD-switched or shadow-only would be
        /// invisible. LOD groups keep their last visible level; if still nothing draws, the
        /// drawable renderers are switched on, and as a last resort shadow-only ones are made to
        /// draw.
        /// </summary>
        private static void EnsureCloneHasVisibleRenderer(GameObject clone)
        {
            if (clone == null) return;
            SPTVFXObjectVisibility.PrepareClone(clone);
            Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(true)
                .Where(r => r != null && !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is TrailRenderer)).ToArray();
            bool Visible(Renderer r) => r.enabled && r.gameObject.activeInHierarchy && r.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            if (renderers.Length == 0 || renderers.Any(Visible)) return;
            Renderer[] drawable = renderers.Where(r => r.shadowCastingMode != ShadowCastingMode.ShadowsOnly).ToArray();
            if (drawable.Length == 0)
            {
                drawable = renderers;
                foreach (Renderer renderer in drawable) renderer.shadowCastingMode = ShadowCastingMode.On;
            }
            foreach (Renderer renderer in drawable)
            {
                renderer.enabled = true;
                for (Transform cursor = renderer.transform; cursor != null && cursor != clone.transform.parent; cursor = cursor.parent)
                    if (!cursor.gameObject.activeSelf) cursor.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The index key ResolveTarget reads: "SceneName|root/child/child", each number the
        /// sibling index at that level (the first among the scene's root objects).
        /// </summary>
        private static string BuildTargetKey(Transform target)
        {
            if (target == null) return string.Empty;
            Scene scene = target.gameObject.scene;
            List<int> path = new List<int>();
            Transform cursor = target;
            for (; cursor.parent != null; cursor = cursor.parent) path.Add(cursor.GetSiblingIndex());
            path.Add(scene.IsValid() ? Array.IndexOf(scene.GetRootGameObjects(), cursor.gameObject) : cursor.GetSiblingIndex());
            path.Reverse();
            return scene.name + "|" + string.Join("/", path);
        }

        /// <summary>
        /// The name-based path ResolveStableTargetPath reads: "SceneName|" then, per level from
        /// the root, the Base64 UTF-8 name, ':' and the ordinal among same-named siblings.
        /// </summary>
        private static string BuildStableTargetPath(Transform target)
        {
            if (target == null) return string.Empty;
            Scene scene = target.gameObject.scene;
            List<string> segments = new List<string>();
            for (Transform cursor = target; cursor != null; cursor = cursor.parent)
            {
                int ordinal = 0;
                if (cursor.parent != null)
                {
                    for (int c = 0; c < cursor.parent.childCount; c++)
                    {
                        Transform sibling = cursor.parent.GetChild(c);
                        if (sibling == cursor) break;
                        if (string.Equals(sibling.name, cursor.name, StringComparison.Ordinal)) ordinal++;
                    }
                }
                else if (scene.IsValid())
                {
                    foreach (GameObject root in scene.GetRootGameObjects())
                    {
                        if (root.transform == cursor) break;
                        if (string.Equals(root.name, cursor.name, StringComparison.Ordinal)) ordinal++;
                    }
                }
                segments.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(cursor.name ?? string.Empty)) + ":" + ordinal);
            }
            segments.Reverse();
            return scene.name + "|" + string.Join("/", segments);
        }

        /// <summary>
        /// Names a scene row (object, light or actor id) through its organization member; an
        /// empty name clears the label so the row shows its own name again.
        /// </summary>
        internal static void RenameSceneItem(string id, string name)
        {
            SceneOrganization organization = SceneStructure;
            if (organization == null || string.IsNullOrEmpty(id)) return;
            organization.Member(id).Name = SceneOrganization.CleanName(name, null);
        }
    }
}
