/*
 * Draws editor helpers for runtime lights: one flat bulb marker per light, turned to face the
 * editor camera and scaled to a near-constant screen size, plus line outlines of the selected
 * light's range. It also maps raycast hits or renderers to an editable scene transform, checks
 * that a selection exists before edits, and writes selected transforms back into the document's
 * light or object edits. All helpers hang under one root object and share a material and mesh,
 * which EnsureLightHelperVisuals creates lazily. UpdateLightHelperVisuals matches helpers to
 * _runtimeLights and then draws the range preview. DestroyLightHelperVisuals frees the shared
 * assets and clears every cache, so the next ensure call rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EFT;
using EFT.Interactive;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO
{
	public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
	{
		/// <summary>
		/// Creates the shared assets only while edit mode is on and the demo window is open,
		/// otherwise it returns without creating or showing anything. Layer 2 is Unity's built-in
		/// Ignore Raycast layer, so helpers stay out of raycasts that use the default mask.
		/// </summary>
		private void EnsureLightHelperVisuals()
		{
			if (!_editMode || !SPTVFXDemoController.IsOpen) return;
			if (_lightHelperRoot == null)
			{
				_lightHelperRoot = new GameObject("SPTVFX_LightHelpers") { layer = 2 };
				var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
				_lightHelperMaterial = new Material(shader) { name = "SPTVFX Light Helper Material" };
				_lightHelperMaterial.color = Color.white;
				_lightHelperMesh = CreateLightHelperMesh();
			}
			// Turns the root back on after HideLightHelperVisuals may have turned it off.
			_lightHelperRoot.SetActive(true);
		}

		/// <summary>
		/// Builds a flat bulb icon in the XY plane. The top is a 20-segment disc of radius 0.42
		/// centred at y=0.15, drawn as a triangle fan around vertex 0. Below it sits a trapezoid
		/// base that runs from y=-0.20 down to y=-0.68.
		/// </summary>
		private static Mesh CreateLightHelperMesh()
		{
			var vertices = new List<Vector3>();
			var triangles = new List<int>();
			const int steps = 20;
			const float radius = 0.42f;
			const float center = 0.15f;
			vertices.Add(new Vector3(0f, center, 0f));
			// The loop runs steps+1 times, so the ring holds vertices 1..21 and the last one
			// repeats the first at angle 2π. The fan's final triangle (0,20,21) therefore closes
			// the disc without wrapping an index.
			for (int i = 0; i <= steps; i++)
			{
				float angle = i * Mathf.PI * 2f / steps;
				vertices.Add(new Vector3(Mathf.Cos(angle) * radius, center + Mathf.Sin(angle) * radius, 0f));
			}
			for (int i = 1; i <= steps; i++)
			{
				triangles.Add(0); triangles.Add(i); triangles.Add(i + 1);
			}
			// This is 22: the centre vertex plus 21 ring vertices.
			int baseVertex = vertices.Count;
			vertices.Add(new Vector3(-0.22f, -0.20f, 0f));
			vertices.Add(new Vector3(0.22f, -0.20f, 0f));
			vertices.Add(new Vector3(0.18f, -0.68f, 0f));
			vertices.Add(new Vector3(-0.18f, -0.68f, 0f));
			triangles.Add(baseVertex); triangles.Add(baseVertex + 1); triangles.Add(baseVertex + 2);
			triangles.Add(baseVertex); triangles.Add(baseVertex + 2); triangles.Add(baseVertex + 3);
			var mesh = new Mesh { name = "SPTVFX Lightbulb Helper" };
			mesh.SetVertices(vertices);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateBounds();
			return mesh;
		}

		private void UpdateLightHelperVisuals()
		{
			bool showMarkers = SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.LightMarkers);
			bool showRanges = SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.LightRanges);
			if (!showMarkers && !showRanges)
			{
				HideLightHelperVisuals();
				return;
			}
			var camera = FindEditorCamera();
			if (camera == null)
			{
				HideLightHelperVisuals();
				return;
			}
			EnsureLightHelperVisuals();
			// Needed because EnsureLightHelperVisuals returns early when edit mode is off or the
			// window is closed.
			if (_lightHelperRoot == null) return;
			// Stale ids are gathered first and removed in a second loop, because removing from a
			// Dictionary while enumerating it throws.
			_staleLightHelperIds.Clear();
			foreach (var kv in _lightHelpers)
			{
				if (!_runtimeLights.TryGetValue(kv.Key, out var light) || light == null)
					_staleLightHelperIds.Add(kv.Key);
			}
			foreach (var id in _staleLightHelperIds)
			{
				if (_lightHelpers[id]?.Root != null) Destroy(_lightHelpers[id].Root);
				_lightHelpers.Remove(id);
			}
			foreach (var entry in _runtimeLights)
			{
				if (entry.Value == null) continue;
				// Builds a helper when none exists or when its root has been destroyed, since
				// Unity reports destroyed objects as null.
				if (!_lightHelpers.TryGetValue(entry.Key, out var helper) || helper?.Root == null)
				{
					var root = new GameObject("LightHelper_" + entry.Key) { layer = 2 };
					root.transform.SetParent(_lightHelperRoot.transform, false);
					root.AddComponent<MeshFilter>().sharedMesh = _lightHelperMesh;
					var renderer = root.AddComponent<MeshRenderer>();
					renderer.sharedMaterial = _lightHelperMaterial;
					renderer.shadowCastingMode = ShadowCastingMode.Off;
					renderer.receiveShadows = false;
					helper = new LightHelperVisual { Root = root, Renderer = renderer };
					_lightHelpers[entry.Key] = helper;
				}
				var lightTransform = entry.Value.transform;
				// Only the marker renderer is toggled. Range lines are direct children of the
				// shared root, so ranges can still show while markers are hidden.
				helper.Renderer.enabled = showMarkers;
				helper.Root.transform.position = lightTransform.position;
				// Copying the camera's rotation turns the XY-plane mesh to face the camera.
				helper.Root.transform.rotation = camera.transform.rotation;
				// Scale comes from the world height visible at the light's distance. Example:
				// distance 10 and FOV 60 give 2·10·tan30° ≈ 11.55; on a 1080-pixel screen that
				// gives 11.55·30/1080 ≈ 0.32, about 30 pixels per mesh unit. Distance is floored
				// at 0.1, screen height at 1 and scale at 0.025.
				float distance = Mathf.Max(0.1f, Vector3.Distance(camera.transform.position, lightTransform.position));
				float worldHeight = 2f * distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
				float scale = Mathf.Max(0.025f, worldHeight * 30f / Mathf.Max(1f, Screen.height));
				helper.Root.transform.localScale = Vector3.one * scale;
				// When the document has no light with this id, a fixed amber colour is used.
				var light = _document.Lights.FirstOrDefault(value => value.Id == entry.Key);
				var lightColor = light == null ? new Color(1f, 0.82f, 0.18f, 0.92f) : new Color(light.R, light.G, light.B, 0.92f);
				bool selected = string.Equals(_selectedLightId, entry.Key, StringComparison.Ordinal);
				// The selected light shows white; others are pulled 30% toward amber. A
				// per-renderer property block lets every helper keep the one shared material while
				// showing its own colour.
				helper.Block.SetColor("_Color", selected ? Color.white : Color.Lerp(lightColor, new Color(1f, 0.76f, 0.12f, 1f), 0.30f));
				helper.Renderer.SetPropertyBlock(helper.Block);
			}
			UpdateSelectedLightPreview(camera);
		}

		private void UpdateSelectedLightPreview(Camera camera)
		{
			// Every pooled line is hidden first, so after this call only the lines drawn below
			// stay visible.
			foreach (var line in _lightRangeLines)
			{
				if (line != null) line.enabled = false;
			}
			if (!SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.LightRanges)) return;
			if (string.IsNullOrEmpty(_selectedLightId)) return;
			if (!_runtimeLights.TryGetValue(_selectedLightId, out var light) || light == null) return;
			var edit = FindSelectedLight();
			if (edit == null) return;
			var state = EffectiveLightState(edit);
			if (state.Type == "Directional") return;
			bool spot = state.Type == "Spot" || state.Type == "PointSpot";
			bool pointSpot = state.Type == "PointSpot";
			// A point light uses three circles. A spot uses one rim circle plus four spokes, five
			// lines. A PointSpot adds three spill circles, eight lines. The pool only grows and
			// lines past the count stay hidden.
			int lineCount = spot ? (pointSpot ? 8 : 5) : 3;
			while (_lightRangeLines.Count < lineCount) _lightRangeLines.Add(CreateLightPreviewLine());
			// Line width follows the gizmo's world size so it reads about the same on screen,
			// clamped to 0.004–0.08.
			float previewWidth = Mathf.Clamp(GetGizmoWorldSize(camera, light.transform.position) * 0.008f, 0.004f, 0.08f);
			var lineColor = new Color(1f, 0.82f, 0.18f, 0.72f);
			if (spot)
			{
				var origin = light.transform.position;
				var axis = light.transform.forward;
				var center = origin + axis * state.Range;
				// The cone rim radius is tan(angle/2)·range; for example a 60° spot with range 10
				// gets a rim radius of about 5.77.
				var radius = Mathf.Tan(state.Angle * 0.5f * Mathf.Deg2Rad) * state.Range;
				var right = light.transform.right;
				var up = light.transform.up;
				// Uses 49 positions because DrawPreviewCircle steps by 2π/48, so point 48 lands
				// back on point 0 and closes the circle while loop is off.
				ConfigurePreviewLine(_lightRangeLines[0], previewWidth, lineColor, 49);
				DrawPreviewCircle(_lightRangeLines[0], center, right, up, radius);
				var ringPoints = new[] { center + right * radius, center - right * radius, center + up * radius, center - up * radius };
				for (int i = 0; i < 4; i++) { ConfigurePreviewLine(_lightRangeLines[i + 1], previewWidth, lineColor, 2); _lightRangeLines[i + 1].SetPosition(0, origin); _lightRangeLines[i + 1].SetPosition(1, ringPoints[i]); }
			}
			if (!spot || pointSpot)
			{
				var center = light.transform.position;
				var axes = new[] { Vector3.up, Vector3.right, Vector3.forward };
				int firstLine = spot ? 5 : 0;
				float radius = pointSpot ? state.SpillRange : state.Range;
				for (int i = 0; i < 3; i++)
				{
					// Builds a basis for each world axis. For up, the cross product with up is
					// zero, so right is used instead. The three circles end up in the world XZ, YZ
					// and XY planes.
					var a = Mathf.Abs(axes[i].y) < 0.9f ? Vector3.Cross(axes[i], Vector3.up).normalized : Vector3.right;
					var b = Vector3.Cross(axes[i], a).normalized;
					ConfigurePreviewLine(_lightRangeLines[firstLine + i], previewWidth, lineColor, 49);
					DrawPreviewCircle(_lightRangeLines[firstLine + i], center, a, b, radius);
				}
			}
		}

		/// <summary>
		/// Expects _lightHelperRoot to exist already. Lines live under it, so hiding or destroying
		/// the root also covers them; the name suffix is the pool index.
		/// </summary>
		private LineRenderer CreateLightPreviewLine()
		{
			var root = new GameObject("LightRangePreview_" + _lightRangeLines.Count) { layer = 2 };
			root.transform.SetParent(_lightHelperRoot.transform, false);
			var line = root.AddComponent<LineRenderer>();
			line.sharedMaterial = _lightHelperMaterial;
			line.useWorldSpace = true;
			line.loop = false;
			line.shadowCastingMode = ShadowCastingMode.Off;
			line.receiveShadows = false;
			return line;
		}

		private static void ConfigurePreviewLine(LineRenderer line, float width, Color color, int positions)
		{
			line.enabled = true;
			// positionCount must be set before DrawPreviewCircle, which reads it to place the
			// points.
			line.positionCount = positions;
			line.startWidth = line.endWidth = width;
			line.startColor = line.endColor = color;
		}

		private static void DrawPreviewCircle(LineRenderer line, Vector3 center, Vector3 axisA, Vector3 axisB, float radius)
		{
			for (int i = 0; i < line.positionCount; i++)
			{
				// Dividing by count−1 makes the first and last points meet. Max(1, …) avoids a
				// division by zero when the count is 1, and a count of 0 draws nothing.
				float angle = i * Mathf.PI * 2f / Mathf.Max(1, line.positionCount - 1);
				line.SetPosition(i, center + (axisA * Mathf.Cos(angle) + axisB * Mathf.Sin(angle)) * radius);
			}
		}

		private void HideLightHelperVisuals()
		{
			// Only deactivates, so helpers and pooled lines are reused when shown again.
			if (_lightHelperRoot != null) _lightHelperRoot.SetActive(false);
		}

		private void DestroyLightHelperVisuals()
		{
			// Destroying the root also removes every helper and range line under it. The fields
			// are nulled and the caches cleared at once so the next EnsureLightHelperVisuals
			// builds fresh assets instead of touching destroyed ones.
			if (_lightHelperRoot != null) Destroy(_lightHelperRoot);
			if (_lightHelperMaterial != null) Destroy(_lightHelperMaterial);
			if (_lightHelperMesh != null) Destroy(_lightHelperMesh);
			_lightHelperRoot = null;
			_lightHelperMaterial = null;
			_lightHelperMesh = null;
			_lightHelpers.Clear();
			_staleLightHelperIds.Clear();
			_lightRangeLines.Clear();
		}

		/// <summary>
		/// Map objects are the selected transforms that are not registered as cinematic lights.
		/// </summary>
		private IEnumerable<Transform> SelectedMapObjects() =>
			_selectedTransforms.Where(value => value != null && !_selectedLightIds.ContainsKey(value));

		private void SelectCreatedObject(Transform target, string objectKey, string lightId = null, bool additive = false)
		{
			// The lock check uses the light id when one is given, and otherwise the object key; a
			// locked entry leaves the selection unchanged.
			if (SceneEntryLocked(SceneObjectId(string.IsNullOrEmpty(lightId) ? objectKey : lightId, !string.IsNullOrEmpty(lightId))))
				return;
			if (!additive) ClearSelectionInternal(null);
			if (!_selectedTransforms.Contains(target)) _selectedTransforms.Add(target);
			if (string.IsNullOrEmpty(lightId)) _selectedObjectKeys[target] = objectKey;
			else _selectedLightIds[target] = lightId;
			SyncPrimarySelection();
			EnsureGizmoVisuals();
			// Group expansion runs only on a replacing selection, not an additive one.
			if (!additive) ExpandSceneGroupSelection();
			SPTVFXDemoController.NotifyWorldObjectSelectionChanged();
		}
		/// <summary>
		/// Prefers Camera.main when it is enabled, active and renders to the screen. Otherwise it
		/// takes the game camera with the highest depth that meets the same tests, and it can
		/// return null.
		/// </summary>
		private static Camera FindEditorCamera()
		{
			var main = Camera.main;
			if (main != null && main.enabled && main.gameObject.activeInHierarchy && main.targetTexture == null) return main;
			return Camera.allCameras.Where(camera => camera != null && camera.enabled && camera.cameraType == CameraType.Game && camera.gameObject.activeInHierarchy && camera.targetTexture == null).OrderByDescending(camera => camera.depth).FirstOrDefault();
		}

		/// <summary>
		/// Tries three targets in order: the imported model's drivable root; the rigidbody owner,
		/// if a renderer lies near the hit; then up to 12 ancestors of the collider that pass the
		/// same renderer test. Terrain hits are rejected.
		/// </summary>
		private static Transform ResolveEditableTransform(RaycastHit hit)
		{
			var collider = hit.collider;
			if (collider == null || collider is TerrainCollider)
				return null;
			var driveable = SPTVFXImportedModelRoot.DriveableRoot(collider.transform);
			if (driveable != null && IsEditableTransform(driveable)) return driveable;
			if (collider.attachedRigidbody != null)
			{
				var rigidbodyTarget = collider.attachedRigidbody.transform;
				if (IsEditableTransform(rigidbodyTarget) && HasMeaningfulRenderer(rigidbodyTarget, collider.bounds, hit.point))
					return rigidbodyTarget;
			}

			var target = collider.transform;
			for (int i = 0; target != null && i < 12; i++, target = target.parent)
			{
				if (IsEditableTransform(target) && HasMeaningfulRenderer(target, collider.bounds, hit.point))
					return PreferAuthoredObjectRoot(target);
			}
			return null;
		}

		/// <summary>
		/// The renderer path skips the nearness test because the renderer itself is the target.
		/// </summary>
		private static Transform ResolveEditableTransform(Renderer renderer)
		{
			if (renderer == null || !IsEditableTransform(renderer.transform)) return null;
			return PreferAuthoredObjectRoot(renderer.transform);
		}

		private static bool HasMeaningfulRenderer(Transform candidate, Bounds colliderBounds, Vector3 hitPoint)
		{
			// Ignores particle, trail, line and inactive renderers. Take(257) stops scanning after
			// 256, so very large hierarchies are rejected without walking every child.
			var renderers = candidate.GetComponentsInChildren<Renderer>(true)
				.Where(renderer => renderer != null
					&& !(renderer is ParticleSystemRenderer)
					&& !(renderer is TrailRenderer)
					&& !(renderer is LineRenderer)
					&& renderer.gameObject.activeInHierarchy)
				.Take(257)
				.ToArray();
			if (renderers.Length == 0 || renderers.Length > 256)
				return false;
			// Tolerance is at least 0.15, or 8% of the collider's extents length. Expand(2·tol)
			// widens each side by tol; for example extents length 5 gives tol 0.4.
			float tolerance = Mathf.Max(0.15f, colliderBounds.extents.magnitude * 0.08f);
			foreach (var renderer in renderers)
			{
				var bounds = renderer.bounds;
				bounds.Expand(tolerance * 2f);
				if (bounds.Contains(hitPoint) || bounds.Intersects(colliderBounds)) return true;
			}
			return false;
		}

		private static Transform PreferAuthoredObjectRoot(Transform visualOwner)
		{
			if (visualOwner == null) return null;
			var ancestor = visualOwner;
			for (int i = 0; ancestor != null && i < 5; i++, ancestor = ancestor.parent)
			{
				if (!IsEditableTransform(ancestor)) break;
				if (ancestor.GetComponent<SPTVFXImportedModelRoot>() != null
					|| ancestor.GetComponent<Rigidbody>() != null
					|| ancestor.GetComponent<LODGroup>() != null) return ancestor;
			}

			var renderer = visualOwner.GetComponent<Renderer>() ?? visualOwner.GetComponentInChildren<Renderer>(true);
			// The source size is the renderer bounds diagonal, floored at 0.01, or 1 when the
			// owner has no renderer.
			float sourceSize = renderer == null ? 1f : Mathf.Max(0.01f, renderer.bounds.size.magnitude);
			var best = visualOwner;
			ancestor = visualOwner.parent;
			const int sampleLimit = 64;
			for (int i = 0; ancestor != null && i < 5; i++, ancestor = ancestor.parent)
			{
				if (!IsEditableTransform(ancestor)) break;
				var renderers = ancestor.GetComponentsInChildren<Renderer>(true)
					.Where(value => value != null
						&& !(value is ParticleSystemRenderer)
						&& !(value is TrailRenderer)
						&& !(value is LineRenderer))
					.Take(sampleLimit + 1)
					.ToArray();
				// Stops when an ancestor has no counted renderers or more than 64 of them.
				if (renderers.Length == 0 || renderers.Length > sampleLimit) break;
				var bounds = renderers[0].bounds;
				for (int j = 1; j < renderers.Length; j++) bounds.Encapsulate(renderers[j].bounds);
				// Example: a 0.5 source allows up to max(0.15, 4) = 4, so an ancestor whose bounds
				// diagonal is 6 stops the climb.
				if (bounds.size.magnitude > Mathf.Max(0.15f, sourceSize * 8f)) break;
				// For sources under 1 unit, climbing stops at a parent with several children and
				// renderers that has no LODGroup, Rigidbody or LampController.
				if (sourceSize < 1f && renderers.Length > 1 && ancestor.childCount > 1
					&& ancestor.GetComponent<LODGroup>() == null
					&& ancestor.GetComponent<Rigidbody>() == null
					&& ancestor.GetComponent<EFT.Interactive.LampController>() == null) break;
				best = ancestor;
				// A lamp, Rigidbody or LODGroup ancestor is returned at once, ending the climb.
				if (ancestor.GetComponent<EFT.Interactive.LampController>() != null
					|| ancestor.GetComponent<Rigidbody>() != null
					|| ancestor.GetComponent<LODGroup>() != null) return ancestor;
			}
			return best;
		}

		private static bool IsEditableTransform(Transform target)
		{
			// Rejects transforms outside a valid loaded scene, anything under a Player, and
			// actor-driven imported animations.
			if (target == null || !target.gameObject.scene.IsValid() || !target.gameObject.scene.isLoaded)
				return false;

			if (target.GetComponentInParent<Player>() != null)
				return false;

			var importedAnimationPlayer = target.GetComponentInParent<SPTVFXImportedAnimationPlayer>();
			if (importedAnimationPlayer != null && importedAnimationPlayer.ActorDriven)
				return false;

			string rootName = target.root != null ? target.root.name : target.name;
			// A case-insensitive root-name match also rejects the editor's own objects, such as
			// the "SPTVFX_LightHelpers" root, and BepInEx hierarchies.
			if (rootName.IndexOf("SPTVFX", StringComparison.OrdinalIgnoreCase) >= 0
				|| rootName.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0)
				return false;

			return true;
		}

		private bool RequireSelection()
		{
			// Checks run in this order: availability, locks, then whether anything is selected.
			// Each failure leaves a message in _lastStatus.
			if (!IsAvailable) { _lastStatus = "World editing requires an isolated project replay."; return false; }
			if (SceneSelection.Any(SceneEntryLocked)) { _lastStatus = "Unlock the selection in the Scene Explorer before editing it."; return false; }
			if (_selectedTransform != null) return true;
			_lastStatus = "Select a map object or cinematic light first.";
			return false;
		}

		private bool RequireObjectSelection()
		{
			if (!RequireSelection()) return false;
			if (SelectedMapObjects().Any()) return true;
			_lastStatus = "Scale applies to map objects, not cinematic lights.";
			return false;
		}

		private void UpdateSelectedEditValues(bool markDirty) => UpdateSelectedEditValues(_selectedTransform, markDirty);

		private void CommitSelectedTransforms()
		{
			// Snapshots the selection, writes each entry without marking dirty, then notifies once
			// and marks dirty once.
			foreach (var target in _selectedTransforms.Where(value => value != null).ToArray())
				UpdateSelectedEditValues(target, false);
			SPTVFXDemoController.NotifyWorldObjectTransformCommitted();
			MarkDirty(_selectedTransforms.Count > 1 ? "Selected object transforms updated." : "Map object transform updated.");
		}

		private void UpdateSelectedEditValues(Transform selected, bool markDirty)
		{
			if (selected == null) return;
			if (_selectedLightIds.TryGetValue(selected, out var lightId))
			{
				var light = _document.Lights.FirstOrDefault(value => value.Id == lightId);
				if (light != null)
				{
					var authoredPosition = selected.position;
					var authoredRotation = selected.rotation;
					// For attached lights, the world pose is converted to the authored pose
					// relative to the attachment's last position and rotation.
					if (light.Attachment != null)
					{
						ResolveAttachment(light.Attachment, out var sourcePosition, out var sourceRotation);
						LightAttachmentMath.ToAuthored(light.Attachment, light.Attachment.LastPosition, light.Attachment.LastRotation, selected.position, selected.rotation, out authoredPosition, out authoredRotation);
					}
					light.Position = authoredPosition;
					light.Rotation = authoredRotation;
					// Writes the same pose to both the base and animated fields.
					light.AnimatedPosition = authoredPosition;
					light.AnimatedRotation = authoredRotation;
					if (markDirty) MarkDirty("Cinematic light transform updated.");
				}
				return;
			}
			// Transforms that are neither lights nor keyed objects are ignored.
			if (!_selectedObjectKeys.TryGetValue(selected, out var key)) return;
			var edit = GetOrCreateObjectEdit(selected, key);
			if (edit == null) return;
			edit.LocalPosition = selected.localPosition;
			edit.LocalRotation = selected.localRotation;
			edit.LocalScale = selected.localScale;
			if (markDirty) MarkDirty("Map object transform updated.");
		}

		private SPTVFXWorldObjectEdit GetOrCreateSelectedObjectEdit()
		{
			return GetOrCreateObjectEdit(_selectedTransform, _selectedObjectKey);
		}

		private SPTVFXWorldObjectEdit GetOrCreateObjectEdit(Transform target, string key)
		{
			if (string.IsNullOrEmpty(key) || target == null) return null;
			// Edits are matched by TargetKey, so each key has at most one edit.
			var existing = _document.Objects.FirstOrDefault(value => value.TargetKey == key);
			if (existing != null) return existing;
			// The original values come from the cached runtime state of the first capture, while
			// the current values come from the live transform.
			var initial = CaptureRuntimeState(key, target);
			existing = new SPTVFXWorldObjectEdit
			{
				TargetKey = key,
				TargetPath = BuildStableTargetPath(target),
				TargetName = target.name,
				OriginalLocalPosition = initial.OriginalLocalPosition,
				OriginalLocalRotation = initial.OriginalLocalRotation,
				OriginalLocalScale = initial.OriginalLocalScale,
				LocalPosition = target.localPosition,
				LocalRotation = target.localRotation,
				LocalScale = target.localScale
			};
			_document.Objects.Add(existing);
			return existing;
		}

		private RuntimeObjectState CaptureRuntimeState(string key, Transform target, bool isClone = false)
		{
			// The state is cached per key: the first capture wins, and later calls return it
			// unchanged even when isClone differs.
			if (_runtimeObjects.TryGetValue(key, out var existing)) return existing;
			var renderers = target.GetComponentsInChildren<Renderer>(true);
			var lights = target.GetComponentsInChildren<Light>(true);
			var colliders = target.GetComponentsInChildren<Collider>(true);
			var state = new RuntimeObjectState
			{
				Transform = target,
				ImportedAnimation = target.GetComponent<SPTVFXImportedAnimationPlayer>(),
				OriginalLocalPosition = target.localPosition,
				OriginalLocalRotation = target.localRotation,
				OriginalLocalScale = target.localScale,
				Renderers = renderers,
				Lights = lights,
				OriginalLights = SceneLight.Children(target).Select(l => ObjectLightOverride.Capture(target, l)).ToList(),
				Colliders = colliders,
				ColliderEnabled = colliders.Select(collider => collider != null && _hiddenCollisions.OriginalEnabled(collider, collider.enabled)).ToArray(),
				IsClone = isClone
			};
			_runtimeObjects[key] = state;
			return state;
		}
	}
}
