/*
 * Bridges the world editor to demo playback and driving: static entry points reach the single
 * `_instance` and work on its saved `_document` and runtime objects. Most of these entry points
 * return early or do nothing when there is no instance or the editor is unavailable. Changes that
 * modify the document push an undo state first, then change the document and runtime objects, then
 * call `MarkDirty`. Hidden structural objects are kept as occluder bounds, with a static revision
 * counter that bumps on each change. Mesh geometry for picking is read into a size-capped,
 * least-recently-used cache.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Blit = UnityEngine.Graphics;

namespace QUADENIA.MELVERIO
{
    [DefaultExecutionOrder(32100)]
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// `_instance` is the editor that every static entry point below works through.
        /// `_deletedOccluderRevision` is static and increases whenever the deleted-occluder map
        /// gains or loses an entry, so readers can compare it with a value they stored earlier.
        /// </summary>
        private const string WorldEditsFileName = "world-edits.json"; private const int GizmoRingSegments = 64; private const int MaximumHistoryStates = 64; private const float GizmoPixelSize = 105f; private static SPTVFXWorldEditorController _instance; private Transform _selectedTransform; private bool _dirty; private float _saveAt; private bool _editMode; private SPTVFXWorldGizmoMode _gizmoMode = SPTVFXWorldGizmoMode.Move; private SPTVFXWorldGizmoAxis _hoveredAxis = SPTVFXWorldGizmoAxis.None; private SPTVFXWorldGizmoAxis _dragAxis = SPTVFXWorldGizmoAxis.None; private Plane _dragPlane; private Vector3 _dragStartWorld; private Vector3 _dragStartPosition; private Quaternion _dragStartRotation; private Quaternion _dragBasis; private Vector3 _dragStartVector; private Vector2 _dragStartMouse; private Vector2 _dragLastMouse; private Vector2 _rightClickStart; private bool _rightClickCandidate; private float _rightClickStartedAt; private GameObject _gizmoRoot; private LineRenderer _selectionBounds; private LineRenderer _motionPathLine; private RouteArc _motionPathDrawnRoute; private Material _gizmoMaterial; private GameObject _lightHelperRoot; private Material _lightHelperMaterial; private Mesh _lightHelperMesh; private Coroutine _objectTemplateCacheRoutine; private int _objectTemplateCacheGeneration; private bool _objectTemplateCacheReady; private bool _objectTemplateCacheBuilding; private int _objectTemplateCacheProcessed; private int _objectTemplateCacheTotal; private bool _liveParameterEditActive; private bool _dragSnapHeld; private int _embeddedLightIndex; private Transform _embeddedLightOwner; private SceneOrganization _sceneLockOrganization; private static int _deletedOccluderRevision;
        private static FixtureSurface[] _fixtureSurfaces; private static float _sceneLightsRefreshAt;
        /// <summary>
        /// Increases on every `ReadPickGeometry` call and is stamped into `PickGeometry.Used`,
        /// which gives the cache its least-recently-used order.
        /// </summary>
        private static int _pickClock;

        /// <summary>
        /// `RedirectDriveAttachment` may rewrite the key, path and name by reference, so every
        /// later check uses the redirected target. Returns true only when a pose resolves, a
        /// runtime object with a live, active-in-hierarchy transform exists, and no saved edit for
        /// that key is hidden; `p` and `r` are still set when a later check fails.
        /// </summary>
        internal static bool TryGetVisibleObjectAttachmentPose(string key, string path, string name, out Vector3 p, out Quaternion r) {
            SPTVFXDemoController.RedirectDriveAttachment(ref key, ref path, ref name);
            if (!TryGetAnimationTargetWorldPose(key, path, name, false, out p, out r)) return false;
            if (!_instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) || state.Transform == null || !state.Transform.gameObject.activeInHierarchy) return false;
            foreach (SPTVFXWorldObjectEdit edit in _instance._document.Objects) if (edit.TargetKey == key && edit.Hidden) return false;
            return true;
        }

        /// <summary>
        /// Removes a light everywhere it is recorded: its animation tracks, its document entry, its
        /// organization membership and its runtime object. Nothing is pushed to undo here, so
        /// callers must do that first. `SetActive(false)` hides the object at once, because
        /// `Destroy` only takes effect later in the frame.
        /// </summary>
        private void DeleteLightById(string id) {
            SPTVFXDemoController.RemoveWorldObjectAnimationTracks(id, true);
            _document.Lights.RemoveAll(light => light.Id == id);
            _document.Organization.Members.Remove(SceneObjectId(id, true));
            if (_runtimeLights.TryGetValue(id, out GameObject lightObject) && lightObject != null) { lightObject.SetActive(false); Destroy(lightObject); }
            _runtimeLights.Remove(id);
        }

        /// <summary>
        /// `ExpandAttachmentDeletion` fills `plan.Lights` with the lights attached to the planned
        /// actors. Those lights are deleted before the actors are removed.
        /// </summary>
        private void DeleteAttachments(AttachmentDeletionPlan plan) {
            SPTVFXDemoController.ExpandAttachmentDeletion(plan, _document.Lights);
            foreach (string lightId in plan.Lights) DeleteLightById(lightId);
            SPTVFXDemoController.RemoveAttachedPoseActors(plan.Actors);
        }

        /// <summary>
        /// The undo state is pushed before anything is removed, so a single undo brings back the
        /// actor together with its lights. Returns false when there is no usable editor.
        /// </summary>
        internal static bool DeletePoseActorAndAttachments(string id, string name) {
            SPTVFXWorldEditorController editor = _instance;
            if (editor == null || !editor.IsAvailable) return false;
            editor.PushUndoState("Delete Pose Actor \"" + name + "\"");
            AttachmentDeletionPlan plan = new AttachmentDeletionPlan();
            plan.Actors.Add(id);
            editor.DeleteAttachments(plan);
            editor.MarkDirty("Pose actor and attachments deleted.");
            return true;
        }

        /// <summary>
        /// Lets driver code record an undo point before it makes its own changes. A false result
        /// means no history was recorded.
        /// </summary>
        internal static bool BeginDriverHistory(string action) {
            if (_instance == null || !_instance.IsAvailable) return false;
            _instance.PushUndoState(action);
            return true;
        }

        /// <summary>
        /// Removes only the lights attached to the actor, not the actor itself, and pushes no undo
        /// state. The document is marked dirty only when at least one light was removed.
        /// </summary>
        internal static void DeleteDriverChildren(string id) {
            if (_instance == null || !_instance.IsAvailable) return;
            AttachmentDeletionPlan plan = new AttachmentDeletionPlan();
            plan.Actors.Add(id);
            SPTVFXDemoController.ExpandAttachmentDeletion(plan, _instance._document.Lights);
            foreach (string lightId in plan.Lights) _instance.DeleteLightById(lightId);
            if (plan.Lights.Count > 0) _instance.MarkDirty("Driver attachments removed.");
        }

        /// <summary>
        /// Returns imported templates in the VEHICLES category, sorted by name without regard to
        /// case. When there is no instance the dictionary stays empty, so the result is an empty
        /// array.
        /// </summary>
        internal static ObjectTemplate[] DrivableModels() {
            Dictionary<string, ObjectTemplate> templates = new Dictionary<string, ObjectTemplate>();
            _instance?.AddImportedModelTemplates(templates);
            return templates.Values.Where(m => m.Category == "VEHICLES").OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Any failure after validation rolls back completely: the pre-spawn state is restored, the
        /// undo entry pushed for the spawn is dropped, and the exception is rethrown to the caller.
        /// </summary>
        internal static DemoTimelineTrack SpawnDrivableCar(ObjectTemplate model, Vector3 ground, float heading, float time, Action<DemoTimelineTrack> addTrack, CarUse use = CarUse.Driveable) {
            SPTVFXWorldEditorController editor = _instance;
            if (editor == null || !editor.IsAvailable || model?.Category != "VEHICLES" || !SPTVFXImportedModelData.ValidId(model.ImportedModelId))
                throw new InvalidOperationException("Select an installed vehicle in demo playback first.");
            // This snapshot is taken before `PushUndoState`, so rollback restores the exact state
            // from before the spawn whatever the undo stack holds.
            EditorHistoryState before = editor.CaptureHistoryState(null, 0L);
            editor.PushUndoState("Spawn car \"" + model.Name + "\"");
            Transform car = null; bool added = false;
            try {
                string cloneId = Guid.NewGuid().ToString("N");
                // The clone gets a fresh GUID key with the `SPTVFX_CLONE|` prefix. Its scale
                // starts at one, both current and original.
                SPTVFXWorldObjectEdit edit = new SPTVFXWorldObjectEdit { IsClone = true, CloneId = cloneId, TargetKey = "SPTVFX_CLONE|" + cloneId, TargetName = model.Name, SourceTargetKey = model.Key, SourceTargetName = model.Name, ImportedModelId = model.ImportedModelId, LocalScale = (DemoVector3)Vector3.one, OriginalLocalScale = (DemoVector3)Vector3.one };
                car = editor.SpawnEditedObject(edit);
                if (car == null) throw new InvalidOperationException("Could not load this vehicle model.");
                if (car.GetComponent<SPTVFXImportedModelRoot>()?.IsDriveable != true) throw new InvalidOperationException("This imported car has no valid driving rig.");
                editor.CaptureRuntimeState(edit.TargetKey, car, true);
                editor._document.Objects.Add(edit);
                // From here on the car belongs to the document. The catch block then no longer
                // destroys it directly and leaves that to `RestoreHistoryState`.
                added = true;
                car.name = model.Name;
                car.localScale = Vector3.one;
                car.rotation = Quaternion.Euler(0f, heading, 0f);
                SPTVFXRouteWheelRig rig = car.GetComponent<SPTVFXRouteWheelRig>();
                // `bottom` is the lowest local y of the car: the mesh bounds by default, or the
                // lowest wheel bottom (center y minus radius) when the rig has four wheels. For
                // example, wheel centers at y 0.35 with radius 0.33 give a bottom of 0.02, so the
                // position is ground plus 0.02, leaving the tyres 0.04 above the ground. Scale is
                // one and the car is only turned about y, so a local y offset equals a world y
                // offset.
                float bottom = DriveLocalBounds(car).min.y;
                if (rig?.Centers?.Length == 4 && rig.Radii?.Length == 4) bottom = Enumerable.Range(0, 4).Min(i => rig.Centers[i].y - rig.Radii[i]);
                car.position = ground + Vector3.up * (0.04f - bottom);
                edit.TargetPath = BuildStableTargetPath(car);
                edit.LocalPosition = (DemoVector3)car.localPosition;
                edit.LocalRotation = (DemoQuaternion)car.localRotation;
                // The original pose is set to the spawn pose, so the spawned pose is the object's
                // baseline.
                edit.OriginalLocalPosition = edit.LocalPosition;
                edit.OriginalLocalRotation = edit.LocalRotation;
                // The track is created from the world pose. Its first key is then overwritten with
                // the edit's local pose so that the track and the edit agree.
                DemoTimelineTrack track = CarSpawnerData.CreateTrack(edit.TargetKey, model.ImportedModelId, model.Name, car.position, car.rotation, time, use);
                track.TargetPath = edit.TargetPath;
                track.Keys[0].Position = edit.LocalPosition;
                track.Keys[0].Rotation = edit.LocalRotation;
                // Paint defaults are applied before `Validate` so that validation sees the final
                // drive data.
                DrivePaintSurface.Ensure(car).InitializeCarDefaults(track.Drive.Paint);
                DriveData.Validate(track);
                addTrack(track);
                editor.SelectCreatedObject(car, edit.TargetKey, null, false);
                editor.MarkDirty("Car spawned: " + model.Name);
                return track;
            } catch {
                if (!added && car != null) Destroy(car.gameObject);
                editor.RestoreHistoryState(before, "Car spawn rolled back.");
                // Drops the undo entry pushed above, so a failed spawn leaves no history step
                // behind.
                if (editor._undoHistory.Count > 0) editor._undoHistory.RemoveAt(editor._undoHistory.Count - 1);
                throw;
            }
        }

        internal static int DeletedOccluderRevision => _deletedOccluderRevision;

        internal static bool HasDeletedOccluders => _instance != null && _instance._deletedOccluders.Count > 0;

        /// <summary>
        /// Always clears `output`. It then adds the bounds of tracked occluders whose transform
        /// still exists and whose bounds lie within 20 units of the camera point (squared distance
        /// 400, which is zero when the point is inside the bounds).
        /// </summary>
        internal static void DeletedOpenings(Vector3 camera, List<Bounds> output) {
            output.Clear();
            if (_instance == null) return;
            foreach (KeyValuePair<RuntimeObjectState, Bounds> pair in _instance._deletedOccluders)
                if (pair.Key.Transform != null && pair.Value.SqrDistance(camera) <= 400f) output.Add(pair.Value);
        }

        /// <summary>
        /// On unhide, the state is removed and the revision bumped only if it was being tracked. On
        /// hide, clones and states already tracked are skipped. The stored bounds are taken at hide
        /// time and are not updated afterwards.
        /// </summary>
        private void TrackDeletedOccluder(RuntimeObjectState state, bool hidden) {
            if (!hidden) { if (_deletedOccluders.Remove(state)) _deletedOccluderRevision++; return; }
            if (state.IsClone || _deletedOccluders.ContainsKey(state)) return;
            bool found = false; Bounds bounds = default(Bounds);
            // Unions world bounds of mesh renderers only. It skips shadow-only renderers, any
            // renderer with a material whose shader name contains "decal", and bounds that are not
            // finite.
            foreach (Renderer renderer in state.Renderers) {
                if (renderer == null || !(renderer is MeshRenderer) || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                if (renderer.sharedMaterials.Any(m => m != null && m.shader != null && m.shader.name.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                Bounds rendererBounds = renderer.bounds;
                if (!SPTVFXReplayVisibility.FiniteBounds(rendererBounds)) continue;
                if (found) bounds.Encapsulate(rendererBounds); else { bounds = rendererBounds; found = true; }
            }
            // The state is recorded only when at least one renderer counted and
            // `DeletedOccluderPolicy.Structural` accepts the combined bounds.
            if (found && DeletedOccluderPolicy.Structural(bounds)) { _deletedOccluders[state] = bounds; _deletedOccluderRevision++; }
        }

        /// <summary>
        /// Builds a one-line diagnostic for a collider blocking a drive. It returns "destroyed"
        /// when the collider is null.
        /// </summary>
        internal static string DescribeDriveObstacle(Collider collider) {
            if (collider == null) return "destroyed";
            List<string> path = new List<string>();
            // Walks at most 24 ancestors and records each as name:siblingIndex. After the reverse
            // the path runs from the root down.
            for (Transform t = collider.transform; t != null && path.Count < 24; t = t.parent) path.Add(t.name + ":" + t.GetSiblingIndex().ToString());
            path.Reverse();
            StringBuilder text = new StringBuilder("scene=").Append(collider.gameObject.scene.name).Append(" | path=").Append(string.Join("/", path)).Append(" | bounds=").Append(collider.bounds.ToString("F3")).Append(" | authoredCollisionHidden=").Append(IsCollisionHidden(collider));
            SPTVFXWorldEditorController editor = _instance;
            if (editor == null) return text.ToString();
            int owners = 0;
            foreach (KeyValuePair<string, RuntimeObjectState> pair in editor._runtimeObjects) {
                RuntimeObjectState state = pair.Value;
                // `IsChildOf` is also true for the transform itself, so an edited object whose own
                // collider blocks the drive counts as its owner.
                if (state?.Transform == null || !collider.transform.IsChildOf(state.Transform)) continue;
                SPTVFXWorldObjectEdit edit = editor._document.Objects.FirstOrDefault(e => e.TargetKey == pair.Key);
                // `savedHidden` comes from the document and reads "untracked" when no edit exists.
                // `evaluatedHidden` is the runtime value and reads "not applied" when it is null.
                text.Append(" | owner=").Append(pair.Key).Append(" (").Append(state.Transform.name).Append(')').Append(" savedHidden=")
                    .Append(edit?.Hidden.ToString() ?? "untracked").Append(" evaluatedHidden=")
                    .Append(state.Hidden?.ToString() ?? "not applied").Append(" enabledRenderers=")
                    .Append(state.Renderers.Count(r => r != null && r.enabled)).Append('/').Append(state.Renderers.Length);
                // Reports at most 8 owners.
                if (++owners == 8) break;
            }
            if (owners == 0) text.Append(" | no edited ancestor");
            return text.ToString();
        }

        /// <summary>
        /// Hiding records each renderer's enabled state under `owner` before disabling it. Showing
        /// restores that state only if this same owner had hidden the renderer.
        /// `_visibilityHiddenRenderers` is updated in step with both.
        /// </summary>
        internal static void ProtectLoosePropVisual(object owner, Renderer[] renderers, bool hide) {
            SPTVFXWorldEditorController editor = _instance;
            if (editor == null) return;
            foreach (Renderer renderer in renderers) {
                if (renderer == null) continue;
                if (hide) { editor._hiddenRenderers.Hide(owner, renderer, renderer.enabled); editor._visibilityHiddenRenderers.Add(renderer); renderer.enabled = false; }
                else if (editor._hiddenRenderers.TryRelease(owner, renderer, out bool wasEnabled)) { editor._visibilityHiddenRenderers.Remove(renderer); renderer.enabled = wasEnabled; }
            }
        }

        /// <summary>
        /// Makes a purely visual copy as a sibling of the source. Scripts are disabled, bodies are
        /// made kinematic without gravity, and colliders are turned off, inactive children
        /// included, so the copy neither runs logic nor collides.
        /// </summary>
        internal static Transform CreateLooseDriveVisual(Transform source) {
            GameObject visual = Instantiate(source.gameObject, source.parent);
            visual.name = source.name + " / loose";
            CopyRendererPresentation(source.gameObject, visual);
            EnsureCloneHasVisibleRenderer(visual);
            foreach (MonoBehaviour behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; }
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            return visual.transform;
        }

        /// <summary>
        /// Null when there is no instance, the key is null or the key is unknown.
        /// </summary>
        internal static Transform DriveWorldTarget(string key) =>
            _instance != null && key != null && _instance._runtimeObjects.TryGetValue(key, out RuntimeObjectState state) ? state.Transform : null;

        /// <summary>
        /// Visibility is inverted into the hidden flag. This does nothing when there is no
        /// instance.
        /// </summary>
        internal static void SetDriveSourceVisible(string key, bool visible) => _instance?.ApplyHidden(key, !visible);

        /// <summary>
        /// Returns bounds in the target's local space. Imported collision bounds are used when
        /// present. Otherwise mesh filters are used, limited to primary-named ones when any exist.
        /// The default 1.8 by 1.4 by 4.2 box is returned only when no mesh contributes.
        /// </summary>
        internal static Bounds DriveLocalBounds(Transform target) {
            DriveCollisionGeometry collision = target.GetComponent<SPTVFXImportedModelRoot>()?.Collision;
            if (collision != null) return collision.Bounds;
            bool first = true;
            Bounds bounds = new Bounds(Vector3.up * 0.7f, new Vector3(1.8f, 1.4f, 4.2f));
            MeshFilter[] filters = target.GetComponentsInChildren<MeshFilter>(true);
            MeshFilter[] primary = filters.Where(f => DriveDirtData.PrimaryName(f.name)).ToArray();
            if (primary.Length != 0) filters = primary;
            foreach (MeshFilter filter in filters) {
                if (filter.sharedMesh == null) continue;
                Bounds meshBounds = filter.sharedMesh.bounds;
                for (int k = 0; k < 8; k++) {
                    // Each bit of `k` picks the sign on one axis. For example, k = 5 (binary 101)
                    // gives the corner at +x, -y, +z.
                    Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    corner = target.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; } else bounds.Encapsulate(corner);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Writes the world pose where the car stopped into its edit, converted into the parent's
        /// space when there is a parent. The original pose is left unchanged. Returns without
        /// changes when there is no instance, no target or no edit.
        /// </summary>
        internal static void StoreDrivingEndpoint(DemoTimelineTrack track, DemoDriveFrame frame) {
            SPTVFXWorldEditorController editor = _instance;
            Transform target = DriveWorldTarget(track.TargetKey);
            if (editor == null || target == null) return;
            SPTVFXWorldObjectEdit edit = editor._document.Objects.FirstOrDefault(o => o.TargetKey == track.TargetKey);
            if (edit == null) return;
            edit.LocalPosition = (DemoVector3)(target.parent != null ? target.parent.InverseTransformPoint((Vector3)frame.Position) : (Vector3)frame.Position);
            edit.LocalRotation = (DemoQuaternion)(target.parent != null ? Quaternion.Inverse(target.parent.rotation) * (Quaternion)frame.Rotation : (Quaternion)frame.Rotation);
            editor.MarkDirty("Driving car parked.");
        }

        /// <summary>
        /// On a cache hit only the use stamp is refreshed. Readable meshes are copied directly, and
        /// non-triangle submeshes get empty index arrays. For unreadable meshes the raw GPU buffers
        /// are read instead. The result is null, and nothing is cached, when positions are neither
        /// 32-bit nor 16-bit floats.
        /// </summary>
        private static PickGeometry ReadPickGeometry(Mesh mesh) {
            if (PickMeshes.TryGetValue(mesh, out PickGeometry cached)) { cached.Used = ++_pickClock; return cached; }
            PickGeometry data = new PickGeometry { Vertices = new Vector3[mesh.vertexCount], Triangles = new int[mesh.subMeshCount][], Used = ++_pickClock };
            if (mesh.isReadable) { data.Vertices = mesh.vertices; for (int i = 0; i < mesh.subMeshCount; i++) data.Triangles[i] = mesh.GetTopology(i) == MeshTopology.Triangles ? mesh.GetTriangles(i) : Array.Empty<int>(); }
            else {
                int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position), offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position), stride = mesh.GetVertexBufferStride(stream);
                VertexAttributeFormat format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
                if (format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16) return null;
                // Vertex i starts at byte i·stride+offset and has three components of 4 or 2
                // bytes. For example, with stride 32 and offset 0, vertex 3 starts at byte 96.
                using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream)) { byte[] raw = new byte[buffer.count * buffer.stride]; buffer.GetData(raw); for (int i = 0; i < data.Vertices.Length; i++) { int at = i * stride + offset; Vector3 value = Vector3.zero; for (int j = 0; j < 3; j++) value[j] = format == VertexAttributeFormat.Float32 ? BitConverter.ToSingle(raw,at+j*4) : Mathf.HalfToFloat(BitConverter.ToUInt16(raw,at+j*2)); data.Vertices[i]=value; } }
                // Indices are 32-bit or 16-bit, with `baseVertex` added. For example, with 16-bit
                // indices and indexStart 6, index j=1 is read at byte 14.
                using (GraphicsBuffer buffer = mesh.GetIndexBuffer()) { byte[] raw = new byte[buffer.count * buffer.stride]; buffer.GetData(raw); bool index32 = mesh.indexFormat == IndexFormat.UInt32; for (int i = 0; i < mesh.subMeshCount; i++) { SubMeshDescriptor sub = mesh.GetSubMesh(i); int[] local = new int[sub.topology == MeshTopology.Triangles ? sub.indexCount : 0]; for (int j = 0; j < local.Length; j++) local[j] = sub.baseVertex + (index32 ? BitConverter.ToInt32(raw,(sub.indexStart+j)*4) : BitConverter.ToUInt16(raw,(sub.indexStart+j)*2)); data.Triangles[i]=local; } }
            }
            // Entries whose mesh has been destroyed are removed first.
            foreach (Mesh dead in PickMeshes.Keys.Where(m => m == null).ToArray()) PickMeshes.Remove(dead);
            // Evicts the least recently used entries while 48 or more are cached, or while the
            // estimated size exceeds 32 MiB (12 bytes per vertex, 8 per UV, 4 per index). Eviction
            // runs before the insert, so the new entry is never evicted here.
            while (PickMeshes.Count > 0 && (PickMeshes.Count >= 48 || PickMeshes.Values.Sum(g => g.Vertices.Length * 12L + (g.Uv?.Length ?? 0) * 8L + g.Triangles.Sum(t => t.Length * 4L)) > 32L << 20))
                PickMeshes.Remove(PickMeshes.OrderBy(p=>p.Value.Used).First().Key);
            PickMeshes[mesh]=data; return data;
        }
    }
}
