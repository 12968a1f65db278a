/*
 * Works out which scene object a screen ray points at, links light emitters to the lamp fixtures
 * they belong to, and reads and writes imported model animation settings. PickSceneSurface takes
 * the nearest usable physics hit, then uses PickVisualSurface's triangle tests to decide between
 * renderers near that depth. EnsureFixtureAssociations builds the static caches _fixtureSurfaces,
 * FixtureOwners, ExplicitFixtureOwners and FixtureGroups once. FindFixtureEmitters reads those
 * caches and fills in owners by proximity, InvalidateFixtureAssociations clears all of them, and
 * RefreshFixtureProximity drops only the owners found by proximity. The animation accessors read
 * the singleton _instance's runtime objects and document, and SetImportedAnimation writes back
 * through undo, reapplication and change notification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EFT.Interactive;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Tests the ray against every triangle of the renderer's mesh in local space and keeps the
        /// nearest hit that passes PickPixelVisible. Because the ray is moved into local space by
        /// an affine matrix, the ray parameter is unchanged, so the distance it reports is measured
        /// along the world ray. That lets PickSceneSurface compare it with physics hit distances.
        /// </summary>
        internal static bool PickVisualSurface(
            Renderer renderer,
            Ray ray,
            out float distance)
        {
            // float.MaxValue means "no hit yet". Any real hit is smaller, and the final return
            // relies on this.
            distance = float.MaxValue;
            // Renderers that are hidden, draw only shadows, or are particles, lines or trails have
            // no solid surface to pick.
            if (renderer == null
                || !renderer.enabled
                || !renderer.gameObject.activeInHierarchy
                || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                || renderer is ParticleSystemRenderer
                || renderer is LineRenderer
                || renderer is TrailRenderer)
            {
                return false;
            }
            float entry;
            Bounds bounds = renderer.bounds;
            // A cheap bounds test rejects the renderer before any mesh data is read. The entry
            // distance is not used here.
            if (!bounds.IntersectRay(ray, out entry))
            {
                return false;
            }
            Mesh bakedMesh = null;
            try
            {
                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    // A skinned mesh is baked in its current pose so the triangles match what is
                    // drawn. The finally block removes this temporary mesh from PickMeshes and
                    // destroys it.
                    bakedMesh = new Mesh();
                    skinned.BakeMesh(bakedMesh);
                    mesh = bakedMesh;
                }
                else
                {
                    mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                }
                if (mesh == null || mesh.vertexCount == 0)
                {
                    return false;
                }
                // A null result means the geometry could not be read, which counts as a miss.
                PickGeometry pick = ReadPickGeometry(mesh);
                if (pick == null)
                {
                    return false;
                }
                Vector3 localOrigin = renderer.worldToLocalMatrix.MultiplyPoint3x4(ray.origin);
                Vector3 localDirection = renderer.worldToLocalMatrix.MultiplyVector(ray.direction);
                // In a static batch the combined mesh holds submeshes from many renderers. This
                // renderer owns one per material, starting at subMeshStartIndex. For example,
                // start 5 with 2 materials tests submeshes 5 and 6 only. Renderers that are not
                // batched test every submesh.
                int startSubmesh = renderer.isPartOfStaticBatch
                    ? (renderer is MeshRenderer direct ? direct.subMeshStartIndex : 0) : 0;
                int end = renderer.isPartOfStaticBatch
                    ? Math.Min(pick.Triangles.Length, startSubmesh + renderer.sharedMaterials.Length) : pick.Triangles.Length;
                Material[] materials = renderer.sharedMaterials;
                // The material for submesh s is at index s - startSubmesh, clamped to the last
                // material. When there are no materials, null is passed instead.
                for (int s = startSubmesh; s < end; ++s)
                {
                    int[] triangles = pick.Triangles[s];
                    // The i + 2 bound ignores a trailing index list that does not make a full
                    // triangle.
                    for (int i = 0; i + 2 < triangles.Length; i += 3)
                    {
                        Vector3 a = pick.Vertices[triangles[i]];
                        Vector3 ab = pick.Vertices[triangles[i + 1]] - a;
                        Vector3 ac = pick.Vertices[triangles[i + 2]] - a;
                        // This is the Möller–Trumbore ray/triangle test. Both faces count, because
                        // the determinant may be negative.
                        Vector3 p = Vector3.Cross(localDirection, ac);
                        float determinant = Vector3.Dot(ab, p);
                        // A near-zero determinant means the ray runs parallel to the triangle's
                        // plane.
                        if (Mathf.Abs(determinant) < 1e-10f)
                        {
                            continue;
                        }
                        Vector3 t = localOrigin - a;
                        float u = Vector3.Dot(t, p) / determinant;
                        if (u < 0 || u > 1)
                        {
                            continue;
                        }
                        Vector3 q = Vector3.Cross(t, ab);
                        float v = Vector3.Dot(localDirection, q) / determinant;
                        // u and v are barycentric weights. For example, u=0.3, v=0.5 lies inside
                        // the triangle, while u=0.6, v=0.5 sums to 1.1 and lies outside.
                        if (v < 0 || u + v > 1)
                        {
                            continue;
                        }
                        float hit = Vector3.Dot(ac, q) / determinant;
                        // Hits behind the ray origin, or no nearer than the best hit so far, are
                        // skipped.
                        if (hit < 0 || hit >= distance)
                        {
                            continue;
                        }
                        // A hit rejected by PickPixelVisible at these barycentric coordinates is
                        // skipped, so triangles farther along the ray can still win.
                        if (!PickPixelVisible(mesh, pick, materials.Length == 0 ? null
                                : materials[Math.Min(s - startSubmesh, materials.Length - 1)],
                            triangles[i], triangles[i + 1], triangles[i + 2], u, v))
                        {
                            continue;
                        }
                        distance = hit;
                    }
                }
                return distance < float.MaxValue;
            }
            catch (Exception)
            {
                // Any failure while reading or testing the mesh counts as a miss and is not passed
                // to the caller.
                return false;
            }
            finally
            {
                if (bakedMesh != null)
                {
                    PickMeshes.Remove(bakedMesh);
                    UnityEngine.Object.DestroyImmediate(bakedMesh);
                }
            }
        }

        /// <summary>
        /// Returns the transform to select for a ray. First, the nearest unlocked physics hit whose
        /// editable object has no mesh or skinned renderer is taken, and its distance sets the
        /// depth limit. Then visible renderers whose bounds are entered within 0.04 of that limit
        /// get triangle tests. If nothing qualifies, the nearest unlocked physics hit is returned.
        /// </summary>
        private Transform PickSceneSurface(Ray ray)
        {
            RaycastHit[] hits = Physics.RaycastAll(ray, 2000f, -1, QueryTriggerInteraction.Ignore);
            Transform broad = null;
            Transform fallback = null;
            // The depth limit starts at the 2000 ray range. With no renderer-less hit, any
            // renderer entered up to 2000.04 can compete.
            float nearest = 2000f;
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                Transform candidate = ResolveEditableTransform(hit);
                if (candidate == null || SceneTransformLocked(candidate))
                {
                    continue;
                }
                // The nearest unlocked editable hit is kept as the last resort, whatever renderers
                // it has.
                if (fallback == null)
                {
                    fallback = candidate;
                }
                // An object without mesh renderers cannot be checked by triangles, so its collider
                // distance stands. The search stops at the first such object.
                if (!candidate.GetComponentsInChildren<Renderer>()
                    .Any(r => r is MeshRenderer || r is SkinnedMeshRenderer))
                {
                    broad = candidate;
                    nearest = hit.distance;
                    break;
                }
            }
            // Inactive objects are excluded by the query, and disabled renderers by the filter.
            // Sorting by bounds entry distance, then by instance id, gives a repeatable order.
            IOrderedEnumerable<Renderer> meshResults = UnityEngine.Object.FindObjectsByType<Renderer>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(r =>
                {
                    if (!r.enabled)
                    {
                        return false;
                    }
                    return r.bounds.IntersectRay(ray, out float entry)
                        && entry <= nearest + 0.04f
                        && IsEditableTransform(r.transform);
                })
                .OrderBy(r =>
                {
                    r.bounds.IntersectRay(ray, out float entry);
                    return entry;
                })
                .ThenBy(r => r.GetInstanceID());
            float bestArea = float.MaxValue;
            foreach (Renderer renderer in meshResults)
            {
                // nearest can shrink during this loop, so the entry distance is checked again
                // against the current value.
                if (!renderer.bounds.IntersectRay(ray, out float entry))
                {
                    continue;
                }
                if (entry > nearest + 0.04f)
                {
                    continue;
                }
                Transform candidate = (ResolveEditableTransform(renderer)
                    ?? renderer.transform);
                // A triangle hit may lie at most 0.00025 beyond the current best before it is
                // rejected.
                if (SceneTransformLocked(candidate)
                    || !PickVisualSurface(renderer, ray, out float hit)
                    || hit > nearest + 0.00025f)
                {
                    continue;
                }
                float area = renderer.bounds.size.sqrMagnitude;
                // A hit nearer by more than 0.00025 always wins, and within that tolerance the
                // smaller bounds win. For example, a floor hit at 5.0000 and a cup hit at 5.0002
                // tie, so the cup wins with nearest 5.0002. A renderer-less physics winner has
                // bestArea float.MaxValue, so any renderer within tolerance replaces it.
                if (hit < nearest - 0.00025f || area < bestArea)
                {
                    broad = candidate;
                    nearest = hit;
                    bestArea = area;
                }
            }
            return broad ?? fallback;
        }
        /// <summary>
        /// Clears every fixture cache so the next EnsureFixtureAssociations call rebuilds them from
        /// the current scene.
        /// </summary>
        private static void InvalidateFixtureAssociations()
        {
            _fixtureSurfaces = null;
            FixtureOwners.Clear();
            ExplicitFixtureOwners.Clear();
            FixtureGroups.Clear();
        }
        /// <summary>
        /// Forgets owners that were found by proximity but keeps the explicit lamp links.
        /// FindFixtureEmitters then searches those lights again. ToArray avoids changing the
        /// dictionary while enumerating its keys.
        /// </summary>
        private static void RefreshFixtureProximity()
        {
            foreach (Behaviour key in FixtureOwners.Keys.Where(k => !ExplicitFixtureOwners.Contains(k)).ToArray())
            {
                FixtureOwners.Remove(key);
            }
        }

        /// <summary>
        /// True when child is root itself or lies below it. A null child gives false.
        /// </summary>
        private static bool ContainsFixture(Transform root, Transform child) =>
            child != null && (child == root || child.IsChildOf(root));

        /// <summary>
        /// Gathers a lamp's plain, area/tube and custom lights, treating missing arrays as empty.
        /// Emitters under a ScreenMediaHelper are left out.
        /// </summary>
        private static IEnumerable<Component> LampEmitters(LampController controller)
        {
            return (controller.Lights ?? Array.Empty<Light>()).Cast<Component>()
                .Concat(controller.AreaAndTubeLights ?? Array.Empty<BaseLight>())
                .Concat(controller.CustomLights ?? Array.Empty<AdvancedLight>())
                .Where(c => c.GetComponentInParent<ScreenMediaHelper>() == null);
        }

        /// <summary>
        /// A renderer can act as a fixture surface only if it is visible geometry in a loaded
        /// scene, editable, outside CatalogSceneIsolation and not part of a screen.
        /// </summary>
        private static bool FixtureSurfaceAvailable(MeshRenderer r)
        {
            return r != null
                && !CatalogSceneIsolation.Contains(r)
                && r.gameObject.scene.IsValid()
                && r.gameObject.scene.isLoaded
                && IsEditableTransform(r.transform)
                && r.shadowCastingMode != ShadowCastingMode.ShadowsOnly
                && r.GetComponentInParent<ScreenMediaHelper>() == null;
        }

        /// <summary>
        /// Case-insensitive substring match against FixtureWords. A null name never matches.
        /// </summary>
        private static bool FixtureName(string name)
        {
            if (name == null)
            {
                return false;
            }
            foreach (string word in FixtureWords)
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the fixture caches once until invalidated. Surfaces come from three sources:
        /// LampController children, ControlledLampGroup renderer lists, and renderers whose name or
        /// LODGroup name matches FixtureWords. Emitters of each LampController are recorded as
        /// explicit owners, and group emitters are mapped to their group's surfaces.
        /// </summary>
        private static void EnsureFixtureAssociations()
        {
            if (_fixtureSurfaces != null)
            {
                return;
            }
            var surfaces = new Dictionary<MeshRenderer, FixtureSurface>();
            // Each surface's root is the nearest LampController above the renderer, else the
            // nearest ControlledLampGroup, else the renderer's own transform. Unusable renderers
            // are stored with a null Renderer and filtered out at the end.
            Func<MeshRenderer, FixtureSurface> add = r =>
            {
                FixtureSurface surface = new FixtureSurface
                {
                    Root = (r.GetComponentInParent<LampController>()
                        ?? r.GetComponentInParent<ControlledLampGroup>())?.transform
                        ?? r.transform,
                    Renderer = FixtureSurfaceAvailable(r) ? r : null
                };
                surfaces[r] = surface;
                return surface;
            };
            foreach (LampController lamp in UnityEngine.Object.FindObjectsByType<LampController>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => !CatalogSceneIsolation.Contains(c)))
            {
                foreach (MeshRenderer renderer in lamp.GetComponentsInChildren<MeshRenderer>(true))
                {
                    add(renderer);
                }
                foreach (Behaviour emitter in LampEmitters(lamp).Cast<Behaviour>())
                {
                    // These owners are marked explicit so RefreshFixtureProximity keeps them.
                    FixtureOwners[emitter] = lamp.transform;
                    ExplicitFixtureOwners.Add(emitter);
                }
            }
            foreach (ControlledLampGroup group in UnityEngine.Object.FindObjectsByType<ControlledLampGroup>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => !CatalogSceneIsolation.Contains(c)))
            {
                // Groups with no usable surfaces record no emitters and are left to the general
                // proximity search.
                FixtureSurface[] local = (group._meshRenderers ?? Array.Empty<MeshRenderer>())
                    .Select(add).Where(s => s.Renderer != null).ToArray();
                if (local.Length == 0)
                {
                    continue;
                }
                foreach (Component emitter in (group._lights ?? Array.Empty<Light>()).Cast<Component>()
                    .Concat(group._baseLights ?? Array.Empty<BaseLight>())
                    .Concat(group.GetComponentsInChildren<AdvancedLight>(true))
                    .Where(c => !CatalogSceneIsolation.Contains(c)))
                {
                    // Binding the group's emitters here limits their later owner search to that
                    // group's own surfaces.
                    FixtureGroups[emitter as Behaviour] = local;
                }
            }
            foreach (MeshRenderer renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!FixtureName(renderer.name)
                    && !FixtureName(renderer.GetComponentInParent<LODGroup>()?.name))
                {
                    continue;
                }
                // Named geometry is only a fallback. Large shells and architecture belong
                // to the map rather than a switchable fixture.
                if (renderer.bounds.size.magnitude < 12f)
                {
                    add(renderer);
                }
            }
            _fixtureSurfaces = surfaces.Values.Where(s => s.Renderer != null).ToArray();
        }

        /// <summary>
        /// Lists the emitters belonging to a fixture. These are lights under it, the emitters of
        /// LampControllers inside it or of its nearest LampController ancestor, and, if cached
        /// surfaces overlap the fixture, nearby non-directional scene lights owned by it. Lights
        /// inside the fixture come first, then the rest by squared distance from it.
        /// </summary>
        internal static SceneLight[] FindFixtureEmitters(Transform fixture)
        {
            if (fixture == null)
            {
                return Array.Empty<SceneLight>();
            }
            SceneLight[] lights = NativeSceneLights(false);
            EnsureFixtureAssociations();
            List<SceneLight> result = SceneLight.Children(fixture)
                .Where(l => l.Source.GetComponentInParent<ScreenMediaHelper>() == null)
                .ToList();
            List<LampController> controllers = fixture.GetComponentsInChildren<LampController>(true)
                .ToList();
            // Only the nearest ancestor LampController is added, because the loop stops at the
            // first one.
            for (Transform parent = fixture.parent; parent != null; parent = parent.parent)
            {
                if (parent.TryGetComponent(out LampController lamp))
                {
                    controllers.Add(lamp);
                    break;
                }
            }
            foreach (Component component in controllers.SelectMany(LampEmitters))
            {
                SceneLight light = SceneLight.Wrap(component);
                // Wrap can return null, and emitters already listed by source are not added twice.
                if (light == null || result.Any(l => l.Source == component))
                {
                    continue;
                }
                result.Add(light);
            }
            // Only surfaces whose root is the fixture, lies inside it, or contains it take part.
            // With none, no proximity search happens.
            FixtureSurface[] fallback = _fixtureSurfaces.Where(s => s.Renderer != null
                && (ContainsFixture(fixture, s.Root) || ContainsFixture(s.Root, fixture))).ToArray();
            if (fallback.Length == 0)
            {
                return result.ToArray();
            }
            foreach (SceneLight light in lights)
            {
                if (result.Any(l => l.Source == light.Source)
                    || light.Type.Contains("Directional")
                    || light.Source.GetComponentInParent<ScreenMediaHelper>() != null)
                {
                    continue;
                }
                // An owner not yet cached is guessed only if the light lies within 2 units
                // (squared 4) of one of those surfaces. The score is squared distance to a
                // surface's bounds plus 0.025 times squared distance to its center. For example,
                // touching A's bounds with A's center 3 away scores 0.225. Being 1 from B with B's
                // center 1.2 away scores 1.036, so A is chosen.
                if (!FixtureOwners.TryGetValue(light.Source, out Transform owner))
                {
                    if (!fallback.Any(s => s.Renderer.bounds.SqrDistance(light.Position)
                            <= 4f))
                    {
                        continue;
                    }
                    FixtureSurface[] exactGroup;
                    owner = (FixtureGroups.TryGetValue(light.Source, out exactGroup) ? exactGroup : _fixtureSurfaces)
                        .Where(s => s.Renderer != null && s.Root != null
                            && s.Renderer.bounds.SqrDistance(light.Position)
                                <= 4f)
                        .OrderBy(s => s.Renderer.bounds.SqrDistance(light.Position)
                            + 0.025f * (s.Renderer.bounds.center - light.Position).sqrMagnitude)
                        .FirstOrDefault()?.Root;
                    // A null owner is cached as well, so that light is skipped without searching
                    // until RefreshFixtureProximity runs.
                    FixtureOwners[light.Source] = owner;
                }
                if (owner != null && (ContainsFixture(fixture, owner) || ContainsFixture(owner, fixture)))
                {
                    result.Add(light);
                }
            }
            return result.OrderBy(l => ContainsFixture(fixture, l.transform) ? 0 : 1)
                .ThenBy(l => (l.Position - fixture.position).sqrMagnitude).ToArray();
        }

        /// <summary>
        /// Creates one transform per node in list order. A negative Parent attaches a node to root,
        /// and other parents must come earlier in the list so they already exist. Local position,
        /// rotation (x, y, z, w) and scale are read from the node arrays. Each node is tagged with
        /// its index, which is also added to the name to keep duplicate names apart.
        /// </summary>
        private static Transform[] CreateImportedAnimationNodes(Transform root, SPTVFXImportedModelData data)
        {
            Transform[] result = new Transform[data.Nodes.Count];
            for (int i = 0; i < result.Length; i++)
            {
                SPTVFXImportedModelData.Node node = data.Nodes[i];
                GameObject go = new GameObject(node.Name + " [" + i + "]");
                Transform t = go.transform;
                t.SetParent(node.Parent < 0 ? root : result[node.Parent], false);
                t.localPosition = new Vector3(node.Position[0], node.Position[1], node.Position[2]);
                t.localRotation = new Quaternion(node.Rotation[0], node.Rotation[1], node.Rotation[2], node.Rotation[3]);
                t.localScale = new Vector3(node.Scale[0], node.Scale[1], node.Scale[2]);
                go.AddComponent<SPTVFXImportedAnimationNode>().Index = i;
                result[i] = t;
            }
            return result;
        }
        /// <summary>
        /// Returns data only when exactly one object is selected.
        /// </summary>
        internal static ImportedAnimationSelection GetSelectedImportedAnimation()
        {
            SPTVFXWorldEditorController instance = _instance;
            if (instance == null || !instance.IsAvailable || instance._selectedTransforms.Count != 1
                || instance._selectedTransform == null)
            {
                return null;
            }
            return GetImportedAnimation(instance._selectedObjectKey);
        }

        /// <summary>
        /// Requires a runtime player with at least one clip and a document record for the key. With
        /// copy false, Playback is the record's live object, so edits to it change the document
        /// directly. A missing playback is replaced by a new default that is not stored.
        /// </summary>
        internal static ImportedAnimationSelection GetImportedAnimation(string key, bool copy = true)
        {
            if (_instance == null || !_instance.IsAvailable || key == null)
            {
                return null;
            }
            SPTVFXImportedAnimationPlayer player =
                _instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState runtime) ? runtime.ImportedAnimation : null;
            SPTVFXWorldObjectEdit record = _instance._document.Objects.FirstOrDefault(o => o.TargetKey == key);
            if (player?.Data == null || record == null || player.Data.Clips.Count == 0)
            {
                return null;
            }
            return new ImportedAnimationSelection
            {
                ClipNames = player.Data.Clips.Select(c => c.Name).ToArray(),
                ClipDurations = player.Data.Clips.Select(c => c.Duration).ToArray(),
                Playback = (copy ? ImportedModelPlaybackData.Clone(record.ImportedAnimation) : record.ImportedAnimation)
                    ?? new ImportedModelPlayback(),
                Key = key,
                Name = runtime.Transform.name
            };
        }
        /// <summary>
        /// A lazy sequence of live (uncopied) selections for every record that has a playback
        /// Sequence. The editor state is read only when the sequence is enumerated.
        /// </summary>
        internal static IEnumerable<ImportedAnimationSelection> ImportedAnimationLanes()
        {
            if (_instance == null || !_instance.IsAvailable)
            {
                yield break;
            }
            foreach (SPTVFXWorldObjectEdit record in _instance._document.Objects)
            {
                if (record.ImportedAnimation?.Sequence == null)
                {
                    continue;
                }
                ImportedAnimationSelection lane = GetImportedAnimation(record.TargetKey, false);
                if (lane != null)
                {
                    yield return lane;
                }
            }
        }
        /// <summary>
        /// With no instance the key is null, so the call returns false.
        /// </summary>
        internal static bool SetSelectedImportedAnimation(ImportedModelPlayback value)
        {
            return SetImportedAnimation(_instance?._selectedObjectKey, value);
        }
        /// <summary>
        /// Returns false if the key, value, validation or clip index is rejected. An unchanged
        /// value, compared by JSON text, returns true with no undo entry. Otherwise the model must
        /// accept it; then an undo state is pushed before a clone is stored. The clone keeps the
        /// caller's object from being shared with the document.
        /// </summary>
        internal static bool SetImportedAnimation(string key, ImportedModelPlayback value, bool history = true)
        {
            ImportedAnimationSelection selection = GetImportedAnimation(key);
            if (selection == null || value == null)
            {
                return false;
            }
            try
            {
                ImportedModelPlaybackData.Validate(value, true);
            }
            catch (InvalidDataException error)
            {
                SPTVFXDemoController.ShowEditorNotification(error.Message, true);
                return false;
            }
            if (value.ClipIndex >= selection.ClipNames.Length)
            {
                return false;
            }
            if (JsonConvert.SerializeObject(selection.Playback)
                != JsonConvert.SerializeObject(value))
            {
                // The runtime entry exists here, because GetImportedAnimation found its player.
                if (!_instance._runtimeObjects[key].ImportedAnimation.Accepts(value))
                {
                    SPTVFXDemoController.ShowEditorNotification("The clip settings do not match this model's animation data.", true);
                    return false;
                }
                if (history)
                {
                    _instance.PushUndoState("Change Model Animation");
                }
                _instance._document.Objects.First(o => o.TargetKey == key).ImportedAnimation =
                    ImportedModelPlaybackData.Clone(value);
                // Reapplies all imported animations at the current playhead so the new settings
                // show immediately.
                ApplyImportedModelAnimations(SPTVFXDemoController.CurrentPlayhead);
                _instance.MarkDirty("Model animation updated.");
                SPTVFXDemoController.NotifyImportedAnimationChanged();
            }
            return true;
        }
    }
}
