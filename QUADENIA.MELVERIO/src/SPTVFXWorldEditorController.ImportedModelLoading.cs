/*
 * Loads 3D models from the plugin's model library folder into cached, hidden template GameObjects
 * and lists them as object templates. It also samples their animations at a playhead time and
 * deletes a model together with its placed instances and its undo/redo references.
 * AddImportedModelTemplates scans each model folder through ReadImportedModelManifest.
 * LoadImportedModel reads the mesh data, builds one Mesh, Material and child object per part, and
 * caches the result in _importedModels keyed by model id. CreateImportedMaterial and
 * ApplyImportedTextures set up shading, and LoadImportedTexture caches textures per asset.
 * DeleteImportedModel rewrites undo/redo history first, then removes files, runtime objects and
 * the cached asset.
 */
using BepInEx;
using BepInEx.Logging;
using EFT;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using RuntimeColor = UnityEngine.Color;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Samples each placed object's imported animation at the given playhead time. Objects with
        /// no runtime state or no animation are skipped. So are objects whose animation
        /// SPTVFXDemoController reports as owned by its animator; those are left to that
        /// controller.
        /// </summary>
        internal static void ApplyImportedModelAnimations(float playhead)
        {
            var instance = _instance;
            // Does nothing when no controller instance exists or the instance isn't available.
            if (instance == null || !instance.IsAvailable) return;
            foreach (var edit in instance._document.Objects)
            {
                RuntimeObjectState state;
                if (!instance._runtimeObjects.TryGetValue(edit.TargetKey, out state) ||
                    state.ImportedAnimation == null ||
                    SPTVFXDemoController.ImportedAnimatorOwns(state.ImportedAnimation)) continue;
                state.ImportedAnimation.Sample(edit.ImportedAnimation, playhead, false);
            }
        }

        /// <summary>
        /// Counts the project uses of an imported model: placed objects in the current document
        /// with a matching ImportedModelId, plus the model actors counted by SPTVFXDemoController.
        /// A null or empty id gives 0. A missing instance or document adds 0 to the first term.
        /// </summary>
        internal static int ImportedModelProjectInstanceCount(string id)
        {
            return string.IsNullOrEmpty(id) ? 0 :
                (_instance?._document?.Objects.Count(edit => edit.ImportedModelId == id) ?? 0) +
                SPTVFXDemoController.ModelActorCount(id);
        }

        /// <summary>
        /// Removes a model and every reference to it. Returns false when the controller is
        /// unavailable or the id fails validation. It also returns false when any step throws; the
        /// error is then shown and logged. name is used only in the status message.
        /// </summary>
        internal static bool DeleteImportedModel(string id, string name)
        {
            var instance = _instance;
            if (instance == null || !instance.IsAvailable || !SPTVFXImportedModelData.ValidId(id)) return false;

            try
            {
                // Each undo and redo snapshot is parsed from its stored JSON so it can be pruned.
                // The snapshot object is the dictionary key, so the rewritten JSON goes back into
                // the same history entry.
                var historyDocuments = instance._undoHistory.Concat(instance._redoHistory)
                    .ToDictionary(history => history, history => JsonConvert.DeserializeObject<SPTVFXWorldEditDocument>(history.DocumentJson));
                // The removal is built from every history document plus the live document, and the
                // live document's lights are passed as well.
                var removal = new ImportedModelHistoryRemoval(
                    id, historyDocuments.Values.Concat(new[] { instance._document }), instance._document.Lights);
                // History changes are collected as closures and not applied yet. They run only
                // after the model files are deleted, so an exception while pruning or deleting
                // files leaves the stored history entries unchanged.
                var historyUpdates = new List<Action>();
                foreach (var snapshot in historyDocuments)
                {
                    var history = snapshot.Key;
                    Dictionary<int, int> indexMap;
                    // The document is serialized after Prune, so whatever Prune changed in the
                    // parsed document is what gets stored. The returned index map is not used
                    // here.
                    var timeline = removal.Prune(snapshot.Value, history.TimelineJson, out indexMap);
                    var document = JsonConvert.SerializeObject(snapshot.Value, Formatting.None);
                    historyUpdates.Add(() =>
                    {
                        history.DocumentJson = document;
                        history.TimelineJson = timeline;
                        // A selection that points at a removed object is cleared. A selected light
                        // id that no longer exists in the pruned document is cleared too.
                        if (removal.ObjectKeys.Contains(history.SelectedObjectKey))
                            history.SelectedObjectKey = history.SelectedObjectPath = history.SelectedObjectName = string.Empty;
                        if (!snapshot.Value.Lights.Any(l => l.Id == history.SelectedLightId))
                            history.SelectedLightId = string.Empty;
                    });
                }
                // The demo controller prepares its own history changes now and returns a callback
                // that commits them. That callback runs after this controller's history updates.
                var finishRemoval = SPTVFXDemoController.PrepareImportedModelHistoryRemoval(removal);
                // The model files are deleted before any in-memory state is committed.
                ModelImportService.DeleteImportedModel(ImportedModelsDirectory, id);
                foreach (var update in historyUpdates) update();
                finishRemoval();
                // Matching instances are copied to an array because the loop below removes them
                // from _document.Objects while iterating.
                var edits = instance._document.Objects.Where(edit => edit.ImportedModelId == id).ToArray();
                // A single deletion plan gathers the attachments of every placed instance and of
                // the demo controller's model actors, so DeleteAttachments handles them together.
                var deletion = new AttachmentDeletionPlan();
                foreach (var edit in edits) deletion.AddObject(edit.TargetKey, edit.TargetPath);
                SPTVFXDemoController.AddModelActorDeletions(deletion, id);
                instance.DeleteAttachments(deletion);
                foreach (var edit in edits)
                {
                    SPTVFXDemoController.RemoveWorldObjectAnimationTracks(edit.TargetKey, false);
                    RuntimeObjectState state;
                    if (instance._runtimeObjects.TryGetValue(edit.TargetKey, out state))
                    {
                        // Each live instance is hidden, and its state is kept in
                        // _deletedCollisionStates. Its GameObject is destroyed and its runtime
                        // entry removed before the edit itself leaves the document.
                        instance.ApplyHidden(edit.TargetKey, true);
                        instance._deletedCollisionStates.Add(state);
                        if (state.Transform != null) Destroy(state.Transform.gameObject);
                        instance._runtimeObjects.Remove(edit.TargetKey);
                    }
                    instance._document.Objects.Remove(edit);
                }
                ImportedModelAsset asset;
                // The cached template asset is disposed and removed from the cache, so a later
                // load builds it afresh.
                if (instance._importedModels.TryGetValue(id, out asset))
                {
                    asset.Dispose();
                    instance._importedModels.Remove(id);
                }
                // Cached templates for this model are dropped, the selection is cleared, and the
                // change is marked dirty with a status message that is then shown.
                instance._objectTemplateCache.RemoveAll(template => template.ImportedModelId == id);
                instance.ClearSelectionInternal(null);
                instance.MarkDirty("Deleted " + name + " and its stored model files.");
                SPTVFXDemoController.RefreshAfterImportedModelDeletion();
                SPTVFXDemoController.ShowEditorNotification(instance._lastStatus, false);
                return true;
            }
            catch (Exception exception)
            {
                instance._lastStatus = "Could not delete model: " + exception.Message;
                MELVERIOPlugin.Logger.LogError("SPTVFX imported model deletion failed: " + exception);
                SPTVFXDemoController.ShowEditorNotification(instance._lastStatus, true);
                return false;
            }
        }

        /// <summary>
        /// True only when the id validates and both model.json and model.sptmesh exist in the
        /// model's folder.
        /// </summary>
        private static bool ImportedModelFilesAvailable(string id)
        {
            return SPTVFXImportedModelData.ValidId(id) &&
                ModelAssetFiles.Exists(Path.Combine(ImportedModelsDirectory, id, "model.json")) &&
                ModelAssetFiles.Exists(Path.Combine(ImportedModelsDirectory, id, "model.sptmesh"));
        }

        /// <summary>
        /// A null or empty id counts as satisfied, since no imported model is involved. Otherwise a
        /// missing model sets and shows an error status and returns false.
        /// </summary>
        private bool RequireImportedModelFiles(string id)
        {
            if (string.IsNullOrEmpty(id) || ImportedModelFilesAvailable(id)) return true;
            _lastStatus = "This imported model is no longer available in the model library.";
            SPTVFXDemoController.ShowEditorNotification(_lastStatus, true);
            return false;
        }

        /// <summary>
        /// The library root is SPTVFX/Models under the BepInEx plugin path. Each model lives in a
        /// subfolder named by its id, as ReadImportedModelManifest enforces.
        /// </summary>
        private static string ImportedModelsDirectory { get { return Path.Combine(Paths.PluginPath, "SPTVFX", "Models"); } }

        /// <summary>
        /// Reads and checks a model folder's manifest, throwing InvalidDataException when the file
        /// is missing, too large or invalid.
        /// </summary>
        private static ImportedModelManifest ReadImportedModelManifest(string directory)
        {
            var manifestPath = Path.Combine(directory, "model.json");
            // A manifest larger than 65536 bytes is rejected before it is read.
            if (!ModelAssetFiles.Exists(manifestPath) || ModelAssetFiles.Length(manifestPath) > 65536L)
                throw new InvalidDataException("Missing or oversized model.json.");
            var manifest = JsonConvert.DeserializeObject<ImportedModelManifest>(ModelAssetFiles.ReadAllText(manifestPath));
            // The manifest must have format version 1 and a valid id equal to the folder name by
            // ordinal comparison. It needs a non-blank name of at most 120 characters and a mesh
            // file of model.sptmesh. For example, a folder named a whose manifest says b is
            // rejected.
            if (manifest == null || manifest.FormatVersion != 1 || !SPTVFXImportedModelData.ValidId(manifest.Id) ||
                !string.Equals(Path.GetFileName(directory), manifest.Id, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(manifest.Name) || manifest.Name.Length > 120 || manifest.MeshFile != "model.sptmesh")
                throw new InvalidDataException("Invalid imported model manifest.");
            return manifest;
        }

        /// <summary>
        /// Adds one template per readable model folder, keyed SPTVFX_MODEL|id, so a repeated call
        /// overwrites entries rather than duplicating them. A failing folder is logged and skipped.
        /// A failure while listing folders is logged and ends the scan.
        /// </summary>
        private void AddImportedModelTemplates(Dictionary<string, ObjectTemplate> templates)
        {
            try
            {
                foreach (var directory in ModelAssetFiles.Directories(ImportedModelsDirectory))
                {
                    try
                    {
                        var manifest = ReadImportedModelManifest(directory);
                        // A folder without model.sptmesh is skipped unless ModelImportService
                        // reports that the model can be deleted, in which case it is still listed.
                        if (!ModelAssetFiles.Exists(Path.Combine(directory, "model.sptmesh")) &&
                            !ModelImportService.CanDeleteImportedModel(ImportedModelsDirectory, manifest.Id)) continue;
                        var key = "SPTVFX_MODEL|" + manifest.Id;
                        // The category is VEHICLES only when the manifest says exactly that; any
                        // other value becomes PROPS.
                        templates[key] = new ObjectTemplate
                        {
                            Key = key,
                            Name = manifest.Name,
                            ImportedModelId = manifest.Id,
                            Category = manifest.Category == "VEHICLES" ? "VEHICLES" : "PROPS"
                        };
                    }
                    catch (Exception exception)
                    {
                        MELVERIOPlugin.Logger.LogWarning("SPTVFX skipped model " + Path.GetFileName(directory) + ": " + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                MELVERIOPlugin.Logger.LogWarning("SPTVFX model library: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the cached asset for id, or builds one from the model folder. A build first
        /// tries the vehicle rig variant, then creates a hidden template GameObject with one child
        /// per part. Any failure while building the template disposes the partial asset and
        /// rethrows.
        /// </summary>
        private ImportedModelAsset LoadImportedModel(string id)
        {
            if (!SPTVFXImportedModelData.ValidId(id)) throw new InvalidDataException("Invalid imported model ID.");
            if (!ImportedModelFilesAvailable(id)) throw new FileNotFoundException("The imported model is no longer available in the model library.");
            ImportedModelAsset asset;
            // A cache hit returns before TrimUnusedImportedModels runs, so trimming happens only
            // when a new model is about to load.
            if (_importedModels.TryGetValue(id, out asset)) return asset;
            TrimUnusedImportedModels();
            var directory = Path.Combine(ImportedModelsDirectory, id);
            var manifest = ReadImportedModelManifest(directory);
            ImportedVehicleRig rig = null;
            SPTVFXImportedModelData data = null;
            try
            {
                // When a rig is present, the mesh comes from vehicle.sptmesh and its parts are
                // validated for the rig. Any failure there drops both rig and data and falls back
                // to the static model.sptmesh.
                rig = ImportedVehicleRig.Read(directory);
                if (rig != null)
                {
                    using (var stream = ModelAssetFiles.OpenRead(Path.Combine(directory, "vehicle.sptmesh"))) data = SPTVFXImportedModelData.Read(stream);
                    ImportedVehicleRig.ValidateParts(data);
                }
            }
            catch (Exception exception)
            {
                rig = null;
                data = null;
                MELVERIOPlugin.Logger.LogWarning("SPTVFX vehicle rig unavailable; loading static model: " + exception.Message);
            }
            if (data == null)
                using (var stream = ModelAssetFiles.OpenRead(Path.Combine(directory, "model.sptmesh"))) data = SPTVFXImportedModelData.Read(stream);
            // Lamp surfaces are prepared on data before the lamps are read. A failure reading
            // lamps only logs a warning and leaves lamps null.
            ImportedLampSurfaces.Prepare(id, data);
            ImportedVehicleLamps lamps = null;
            try { lamps = ImportedVehicleLamps.Read(directory, data); }
            catch (Exception exception) { MELVERIOPlugin.Logger.LogWarning("SPTVFX vehicle lights unavailable: " + exception.Message); }
            // Collision geometry uses the rig and its convex asset only when the rig loaded
            // successfully.
            asset = new ImportedModelAsset
            {
                Lamps = lamps,
                Collision = DriveCollisionGeometry.Build(data, rig, rig != null ? DriveConvexAsset.Read(directory) : null)
            };
            // Only when the model has nodes, a separate data object is created that holds just its
            // nodes and clips for animation.
            if (data.Nodes.Count > 0)
            {
                asset.AnimationData = new SPTVFXImportedModelData();
                asset.AnimationData.Nodes.AddRange(data.Nodes);
                asset.AnimationData.Clips.AddRange(data.Clips);
            }
            try
            {
                // The template is inactive, hidden and not saved, so it serves only as a source
                // for instances.
                asset.Template = new GameObject(manifest.Name);
                asset.Template.SetActive(false);
                asset.Template.hideFlags = HideFlags.HideAndDontSave;
                var model = asset.Template.AddComponent<SPTVFXImportedModelRoot>();
                // Textured is decided by the first part alone. A model with no parts throws here,
                // and the catch disposes the asset.
                model.Textured = data.Parts[0].UVs != null;
                model.ModelId = id;
                model.Collision = asset.Collision;
                // The model counts as driveable only when BuildImportedWheelRig returns a wheel
                // rig.
                var wheelRig = BuildImportedWheelRig(asset.Template, rig);
                model.IsDriveable = wheelRig != null;
                var nodes = CreateImportedAnimationNodes(asset.Template.transform, data);
                Transform bodyLighting = null;
                // For this one model id, an anchor is placed at the centre of the model's bounds.
                // For example, x bounds from -1 to 3 give a local x of 1. The anchor later serves
                // as the light probe anchor for primary body parts and enables the window-glass
                // blend change below.
                if (id == "dodge-durango-srt-392")
                {
                    var anchor = new GameObject("Body lighting anchor");
                    bodyLighting = anchor.transform;
                    bodyLighting.SetParent(asset.Template.transform, false);
                    bodyLighting.localPosition = new Vector3(
                        (data.Minimum[0] + data.Maximum[0]) * 0.5f,
                        (data.Minimum[1] + data.Maximum[1]) * 0.5f,
                        (data.Minimum[2] + data.Maximum[2]) * 0.5f);
                }
                for (var index = 0; index < data.Parts.Count; index++)
                {
                    var part = data.Parts[index];
                    var mesh = new Mesh { name = manifest.Name + " / " + part.Name };
                    // 32-bit indices let a part exceed 65535 vertices, which doubling for
                    // double-sided parts makes more likely.
                    mesh.indexFormat = IndexFormat.UInt32;
                    asset.Resources.Add(mesh);
                    // Vertices are packed as six floats each, position xyz then normal xyz, so 60
                    // floats give 10 vertices.
                    var count = part.Vertices.Length / 6;
                    // Surface flag 4 marks a double-sided part. Its vertices are emitted twice,
                    // and the second copy sits at indices count to 2*count-1 with negated normals.
                    var doubleSided = (part.SurfaceFlags & 4) != 0;
                    var meshCount = count * (doubleSided ? 2 : 1);
                    var vertices = new Vector3[meshCount];
                    var normals = new Vector3[meshCount];
                    for (var vertex = 0; vertex < meshCount; vertex++)
                    {
                        // vertex % count maps both copies back onto the source data. With count
                        // 10, mesh vertex 13 reads source vertex 3, starting at float 18.
                        var first = vertex % count * 6;
                        vertices[vertex] = new Vector3(part.Vertices[first], part.Vertices[first + 1], part.Vertices[first + 2]);
                        normals[vertex] = new Vector3(part.Vertices[first + 3], part.Vertices[first + 4], part.Vertices[first + 5]);
                        if (vertex >= count) normals[vertex] = -normals[vertex];
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    var uvs = new Vector2[meshCount];
                    var low = new Vector3(data.Minimum[0], data.Minimum[1], data.Minimum[2]);
                    var high = new Vector3(data.Maximum[0], data.Maximum[1], data.Maximum[2]);
                    // Model UVs are used only when the part has UVs and at least one texture.
                    // Otherwise UVs come from DriveDirtData.Projection of each position and normal
                    // within the whole model's bounds.
                    var useModelUVs = part.UVs != null && (part.AlbedoTexture != null || part.NormalTexture != null || part.EmissionTexture != null || part.MetallicGlossTexture != null);
                    for (var vertex = 0; vertex < meshCount; vertex++)
                        uvs[vertex] = useModelUVs
                            ? new Vector2(part.UVs[vertex % count * 2], part.UVs[vertex % count * 2 + 1])
                            : DriveDirtData.Projection(vertices[vertex], normals[vertex], low, high);
                    mesh.uv = uvs;
                    if (doubleSided)
                    {
                        // The index buffer holds the original triangles and a back copy that
                        // points at the second vertex set with reversed winding. For a transparent
                        // part (flag 2 clear, and alpha below 1 or flag 1 set), the back copy
                        // comes first; otherwise the front copy does.
                        var triangles = new int[part.Indices.Length * 2];
                        var backBeforeFront = (part.SurfaceFlags & 2) == 0 && (part.Color[3] < 1f || (part.SurfaceFlags & 1) != 0);
                        var firstDestination = backBeforeFront ? part.Indices.Length : 0;
                        var secondDestination = backBeforeFront ? 0 : part.Indices.Length;
                        Array.Copy(part.Indices, 0, triangles, firstDestination, part.Indices.Length);
                        for (var triangle = 0; triangle < part.Indices.Length; triangle += 3)
                        {
                            var destination = secondDestination + triangle;
                            // The last two indices are swapped and shifted by count; with count
                            // 10, triangle 0,1,2 becomes back triangle 10,12,11.
                            triangles[destination] = part.Indices[triangle] + count;
                            triangles[destination + 1] = part.Indices[triangle + 2] + count;
                            triangles[destination + 2] = part.Indices[triangle + 1] + count;
                        }
                        mesh.triangles = triangles;
                    }
                    else mesh.triangles = part.Indices;
                    // Stored tangents are four floats per vertex, and back copies negate w to
                    // match their flipped normals. Without stored tangents, tangents are
                    // recalculated only when a normal map or morph tangent deltas need them.
                    if (part.Tangents != null)
                    {
                        var tangents = new Vector4[meshCount];
                        for (var vertex = 0; vertex < meshCount; vertex++)
                        {
                            var first = vertex % count * 4;
                            tangents[vertex] = new Vector4(part.Tangents[first], part.Tangents[first + 1], part.Tangents[first + 2], part.Tangents[first + 3] * (vertex < count ? 1f : -1f));
                        }
                        mesh.tangents = tangents;
                    }
                    else if (part.NormalTexture != null || part.MorphTargets.Any(target => target.TangentDeltas != null)) mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    ImportedDeformationPart deformation = null;
                    // Skinned or morphing parts get deformation data. The mesh stays CPU-readable
                    // only when that deformation is CPU skinned; otherwise UploadMeshData(true)
                    // discards the readable copy.
                    if (part.Skin != null || part.MorphTargets.Count > 0)
                    {
                        deformation = ImportedDeformationPart.Prepare(part, index, mesh, doubleSided);
                        asset.DeformationData.Add(deformation);
                    }
                    mesh.UploadMeshData(deformation?.CpuSkin != true);
                    var material = CreateImportedMaterial(part);
                    asset.Resources.Add(material);
                    ApplyImportedTextures(material, part, directory, asset);
                    var materialColor = material.color;
                    // VehicleGlassData may override the opacity based on the model id and part
                    // name.
                    materialColor.a = VehicleGlassData.Opacity(id, part.Name, materialColor.a);
                    material.color = materialColor;
                    // When the body lighting anchor exists, a part ending in ::Window_glass whose
                    // every vertex y is above 1 is switched to alpha blending in place of
                    // premultiplied alpha.
                    if (bodyLighting != null && part.Name.EndsWith("::Window_glass", StringComparison.Ordinal) &&
                        part.Vertices.Where((value, i) => i % 6 == 1).All(y => y > 1f))
                    {
                        material.SetFloat("_Mode", 2f);
                        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        material.EnableKeyword("_ALPHABLEND_ON");
                    }
                    var partObject = new GameObject(part.Name);
                    // Parts bound to an animation node are parented under that node; all others go
                    // through ParentImportedPart, which also receives the wheel rig.
                    if (part.NodeIndex >= 0) partObject.transform.SetParent(nodes[part.NodeIndex], false);
                    else ParentImportedPart(partObject.transform, asset.Template.transform, part.Name, wheelRig);
                    if (deformation != null) partObject.AddComponent<SPTVFXImportedDeformationMarker>().PartIndex = index;
                    Renderer renderer;
                    // GPU-deformed parts use a SkinnedMeshRenderer; static and CPU-skinned parts
                    // use a MeshFilter and MeshRenderer.
                    if (deformation != null && !deformation.CpuSkin)
                    {
                        var skinned = partObject.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = mesh;
                        renderer = skinned;
                    }
                    else
                    {
                        partObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                        renderer = partObject.AddComponent<MeshRenderer>();
                    }
                    renderer.sharedMaterial = material;
                    if (bodyLighting != null && DriveDirtData.PrimaryName(part.Name)) renderer.probeAnchor = bodyLighting;
                    // Shadows are turned off under the same transparency condition that selects
                    // premultiplied alpha in CreateImportedMaterial.
                    renderer.shadowCastingMode = (part.SurfaceFlags & 2) == 0 && (part.Color[3] < 1f || (part.SurfaceFlags & 1) != 0)
                        ? ShadowCastingMode.Off : ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                    renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
                    renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                    renderer.allowOcclusionWhenDynamic = false;
                    // A lamp whose part name matches adds an SPTVFXImportedLamp with copied
                    // settings and centres. The lamp's mask, if any, replaces the emission map.
                    var lamp = lamps != null ? lamps.Lamps.FirstOrDefault(l => l.Part == part.Name) : null;
                    if (lamp != null)
                    {
                        if (lamp.Mask != null) material.SetTexture("_EmissionMap", LoadImportedTexture(lamp.Mask, false, directory, asset));
                        var light = partObject.AddComponent<SPTVFXImportedLamp>();
                        light.Settings = lamp.Settings.Copy();
                        light.Centers = lamp.Centers.Select(p => (Vector3)p).ToArray();
                    }
                }
                // A trigger box matching the model bounds is added to the template root.
                var collider = asset.Template.AddComponent<BoxCollider>();
                var low2 = new Vector3(data.Minimum[0], data.Minimum[1], data.Minimum[2]);
                var high2 = new Vector3(data.Maximum[0], data.Maximum[1], data.Maximum[2]);
                collider.center = (low2 + high2) * 0.5f;
                collider.size = high2 - low2;
                collider.isTrigger = true;
                // The asset is cached only after every part is built, so a failed build leaves
                // nothing in _importedModels.
                _importedModels.Add(id, asset);
                MELVERIOPlugin.Logger.LogInfo("SPTVFX imported model ready: " + manifest.Name + " (" + data.Parts.Count + " materials)");
                return asset;
            }
            catch
            {
                asset.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Uses Standard when it is supported, otherwise a legacy specular shader, choosing the
        /// transparent variant when alpha is below 1. Throws when neither shader is supported, or
        /// when a part with UVs lacks Standard.
        /// </summary>
        private static Material CreateImportedMaterial(SPTVFXImportedModelData.Part part)
        {
            var standard = Shader.Find("Standard");
            var standardSupported = standard != null && standard.isSupported;
            if (!standardSupported)
                standard = Shader.Find(part.Color[3] < 1f ? "Legacy Shaders/Transparent/Specular" : "Legacy Shaders/Specular");
            if (standard == null || !standard.isSupported)
                throw new InvalidOperationException("No supported lit shader was found for imported models in this map.");
            if (part.UVs != null && !standardSupported)
                throw new InvalidOperationException("This textured model requires the Standard shader.");
            var material = new Material(standard)
            {
                name = "Imported " + part.Name,
                color = new RuntimeColor(part.Color[0], part.Color[1], part.Color[2], part.Color[3])
            };
            if (standardSupported)
            {
                material.SetFloat("_Metallic", part.Metallic);
                material.SetFloat("_Glossiness", part.Smoothness);
                // A transparent part (flag 2 clear, and alpha below 1 or flag 1 set) gets
                // premultiplied alpha with depth writes off, in queue 3000. Flag 2 selects alpha
                // cutout at the part's cutoff, in queue 2450. Any other part stays opaque.
                if ((part.SurfaceFlags & 2) == 0 && (part.Color[3] < 1f || (part.SurfaceFlags & 1) != 0))
                {
                    material.SetFloat("_Mode", 3); material.SetOverrideTag("RenderType", "Transparent"); material.SetInt("_SrcBlend", (int)BlendMode.One); material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite", 0); material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHABLEND_ON"); material.EnableKeyword("_ALPHAPREMULTIPLY_ON"); material.renderQueue = 3000;
                }
                else if ((part.SurfaceFlags & 2) != 0)
                {
                    material.SetFloat("_Mode", 1); material.SetFloat("_Cutoff", part.AlphaCutoff); material.SetOverrideTag("RenderType", "TransparentCutout"); material.SetInt("_SrcBlend", (int)BlendMode.One); material.SetInt("_DstBlend", (int)BlendMode.Zero); material.SetInt("_ZWrite", 1); material.EnableKeyword("_ALPHATEST_ON"); material.renderQueue = 2450;
                }
            }
            else
            {
                // Legacy shaders receive smoothness as shininess and a half-white specular colour,
                // but only where those properties exist.
                if (material.HasProperty("_Shininess")) material.SetFloat("_Shininess", part.Smoothness);
                if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", RuntimeColor.white * 0.5f);
            }
            return material;
        }

        /// <summary>
        /// Returns null for a null filename. Otherwise textures/filename is loaded once per asset
        /// and colour space and cached under a key such as linear/name. The texture joins
        /// asset.Resources before decoding, so one that then fails validation is still released
        /// when the asset is disposed.
        /// </summary>
        private static Texture2D LoadImportedTexture(string filename, bool linear, string directory, ImportedModelAsset asset)
        {
            if (filename == null) return null;
            var key = (linear ? "linear/" : "color/") + filename;
            Texture2D cached;
            if (asset.Textures.TryGetValue(key, out cached)) return cached;
            var path = Path.Combine(directory, "textures", filename);
            // Files smaller than 8 bytes or larger than 32 MiB are rejected, and so are decoded
            // images wider or taller than 8192 pixels.
            if (!ModelAssetFiles.Exists(path) || ModelAssetFiles.Length(path) < 8L || ModelAssetFiles.Length(path) > 32L * 1024L * 1024L)
                throw new InvalidDataException("Missing or oversized model texture: " + filename);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
            {
                name = filename, wrapMode = TextureWrapMode.Repeat, anisoLevel = 8
            };
            asset.Resources.Add(texture);
            if (!ImageConversion.LoadImage(texture, ModelAssetFiles.ReadAllBytes(path), true) || texture.width > 8192 || texture.height > 8192)
                throw new InvalidDataException("Invalid model texture: " + filename);
            asset.Textures.Add(key, texture);
            return texture;
        }

        /// <summary>
        /// Does nothing for parts without UVs. Albedo and emission load as colour textures, while
        /// metallic-gloss and normal maps load as linear. Each map is bound, with its keyword, only
        /// when the part names a file.
        /// </summary>
        private static void ApplyImportedTextures(Material material, SPTVFXImportedModelData.Part part, string directory, ImportedModelAsset asset)
        {
            if (part.UVs == null) return;
            var albedo = LoadImportedTexture(part.AlbedoTexture, false, directory, asset);
            if (albedo != null) material.SetTexture("_MainTex", albedo);
            var metallicGloss = LoadImportedTexture(part.MetallicGlossTexture, true, directory, asset);
            if (metallicGloss != null)
            {
                material.SetTexture("_MetallicGlossMap", metallicGloss); material.SetFloat("_GlossMapScale", 1f); material.SetFloat("_SmoothnessTextureChannel", 0f); material.EnableKeyword("_METALLICGLOSSMAP");
            }
            var normal = LoadImportedTexture(part.NormalTexture, true, directory, asset);
            if (normal != null) { material.SetTexture("_BumpMap", normal); material.SetFloat("_BumpScale", part.NormalScale); material.EnableKeyword("_NORMALMAP"); }
            var emission = LoadImportedTexture(part.EmissionTexture, false, directory, asset);
            if (emission != null) material.SetTexture("_EmissionMap", emission);
            var emissionColor = new RuntimeColor(part.Emission[0], part.Emission[1], part.Emission[2], 1f);
            // Emission is enabled when any emission colour channel is positive or an emission
            // texture exists, and it is marked as realtime emissive for global illumination.
            if (emissionColor.r > 0f || emissionColor.g > 0f || emissionColor.b > 0f || emission != null)
            {
                material.SetColor("_EmissionColor", emissionColor); material.EnableKeyword("_EMISSION"); material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
        }
    }
}
