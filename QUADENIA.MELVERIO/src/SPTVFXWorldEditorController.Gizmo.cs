/*
 * Each frame, UpdateGizmoVisuals lays out the selected transform's gizmo, choosing per axis
 * between a line with a tip handle and a ring by the gizmo mode, then refreshes the selection box
 * and the motion track. UpdateMotionPath rebuilds _motionKeyHandleKeys in the same order as
 * _motionKeyHandles, and TryPickMotionKey relies on that pairing to turn a clicked handle into its
 * timeline key. Picking therefore sees only the keys drawn by the last motion path update, and
 * none while the path is hidden. BuildSelectionLabel and BuildSelectionTransformLabel turn the
 * current selection into the workspace's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUADENIA.MELVERIO
{
    // Per-frame placement of the transform gizmo, the selection box and the selected object's
    // motion path, and the selection text the workspace shows.
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        /// <summary>
        /// Indexed by loop position in UpdateGizmoVisuals, so entry 0 colours X, 1 colours Y and 2
        /// colours Z; both arrays must keep that order.
        /// </summary>
        private static readonly Color[] GizmoAxisColors = { new Color(1f, 0.3f, 0.26f, 1f), new Color(0.36f, 0.92f, 0.42f, 1f), new Color(0.3f, 0.58f, 1f, 1f) };
        /// <summary>
        /// Marks the hovered or dragged axis and the selected motion key.
        /// </summary>
        private static readonly Color GizmoActiveColor = new Color(1f, 0.86f, 0.2f, 1f);
        // The keys behind the visible motion key handles, in handle order.
        private readonly List<DemoTimelineKey> _motionKeyHandleKeys = new List<DemoTimelineKey>();
        /// <summary>
        /// One block reused for every handle; its colour is set again before each SetPropertyBlock
        /// call.
        /// </summary>
        private readonly MaterialPropertyBlock _gizmoBlock = new MaterialPropertyBlock();

        private void UpdateGizmoVisuals()
        {
            Camera camera = FindEditorCamera();
            if (_selectedTransform == null || camera == null)
            {
                HideGizmoVisuals();
                return;
            }
            EnsureGizmoVisuals();
            // If EnsureGizmoVisuals leaves no root, nothing is drawn this frame.
            if (_gizmoRoot == null) return;
            _gizmoRoot.SetActive(true);
            // With the gizmo option off, lines, rings and handles are hidden, but the selection
            // box and motion path still follow their own options.
            bool gizmos = SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.Gizmos);
            // Rotate mode shows only the rings; every other mode shows the axis lines and handles
            // instead.
            bool rotate = _gizmoMode == SPTVFXWorldGizmoMode.Rotate;
            Vector3 origin = _selectedTransform.position;
            float size = GetGizmoWorldSize(camera);
            // Lines keep about 2.5% of the gizmo length, so they read the same at any distance.
            float width = Mathf.Max(0.001f, size * 0.025f);
            SPTVFXWorldGizmoAxis[] axes = { SPTVFXWorldGizmoAxis.X, SPTVFXWorldGizmoAxis.Y, SPTVFXWorldGizmoAxis.Z };
            for (int index = 0; index < axes.Length; index++)
            {
                SPTVFXWorldGizmoAxis axis = axes[index];
                Vector3 direction = GetAxisDirection(axis);
                // The hovered axis and the axis being dragged share the highlight colour.
                Color color = axis == _hoveredAxis || axis == _dragAxis ? GizmoActiveColor : GizmoAxisColors[index];
                LineRenderer line = _gizmoLines[axis];
                line.enabled = gizmos && !rotate;
                line.startWidth = line.endWidth = width;
                line.startColor = line.endColor = color;
                line.SetPosition(0, origin);
                line.SetPosition(1, origin + direction * size);
                LineRenderer ring = _gizmoRings[axis];
                ring.enabled = gizmos && rotate;
                ring.startWidth = ring.endWidth = width;
                ring.startColor = ring.endColor = color;
                // The same basis as DistanceToRingScreen, so what is drawn is what is picked.
                Vector3 reference = Mathf.Abs(direction.y) < 0.9f ? Vector3.Cross(direction, Vector3.up).normalized : Vector3.Cross(direction, Vector3.forward).normalized;
                Vector3 second = Vector3.Cross(direction, reference).normalized;
                for (int point = 0; point < ring.positionCount; point++)
                {
                    // Point i sits at angle 2πi/GizmoRingSegments on a circle of radius size, in
                    // the plane spanned by reference and second.
                    float angle = point * Mathf.PI * 2f / GizmoRingSegments;
                    ring.SetPosition(point, origin + (reference * Mathf.Cos(angle) + second * Mathf.Sin(angle)) * size);
                }
                // LookRotation turns the tip handle's +Z along the axis; it is 9% of the gizmo
                // size.
                PlaceGizmoHandle(_gizmoHandles[axis], gizmos && !rotate, origin + direction * size, Quaternion.LookRotation(direction), size * 0.09f, color);
            }
            // The centre handle turns with the object only in local space and is slightly larger,
            // 11% of the size.
            if (_gizmoHandles.TryGetValue(SPTVFXWorldGizmoAxis.Center, out GameObject center))
                PlaceGizmoHandle(center, gizmos && !rotate, origin, _localSpace ? _selectedTransform.rotation : Quaternion.identity, size * 0.11f,
                    _hoveredAxis == SPTVFXWorldGizmoAxis.Center || _dragAxis == SPTVFXWorldGizmoAxis.Center ? GizmoActiveColor : Color.white);
            // The box is drawn at 60% of the gizmo line width.
            UpdateSelectionBounds(width * 0.6f);
            UpdateMotionPath(camera, size, width);
        }

        private void PlaceGizmoHandle(GameObject handle, bool visible, Vector3 position, Quaternion rotation, float scale, Color color)
        {
            if (handle == null) return;
            handle.SetActive(visible);
            // A hidden handle keeps its old transform and colour until it is shown again.
            if (!visible) return;
            handle.transform.SetPositionAndRotation(position, rotation);
            handle.transform.localScale = Vector3.one * scale;
            Renderer renderer = handle.GetComponent<Renderer>();
            if (renderer == null) return;
            // One shared material; the colour of each handle comes from its property block.
            _gizmoBlock.SetColor("_Color", color);
            renderer.SetPropertyBlock(_gizmoBlock);
        }

        /// <summary>
        /// One box around every selected map object's renderers, traced as a 16-point strip
        /// that runs along all twelve edges.
        /// </summary>
        private void UpdateSelectionBounds(float width)
        {
            if (_selectionBounds == null) return;
            bool found = false;
            Bounds bounds = default(Bounds);
            // With the option off, found stays false and the box line is disabled below.
            if (SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.SelectionBounds))
            {
                foreach (Transform target in SelectedMapObjects())
                    foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>())
                    {
                        if (renderer == null || !renderer.enabled || renderer is LineRenderer || renderer is ParticleSystemRenderer || renderer is TrailRenderer) continue;
                        // The first renderer seeds the box, since encapsulating into a default
                        // Bounds would stretch it to the origin.
                        if (found) bounds.Encapsulate(renderer.bounds); else { bounds = renderer.bounds; found = true; }
                    }
            }
            _selectionBounds.enabled = found;
            if (!found) return;
            Vector3 min = bounds.min, max = bounds.max;
            // Bit 0 picks x, bit 1 y and bit 2 z from max instead of min; corner 5 (binary 101) is
            // (max.x, min.y, max.z).
            Vector3 Corner(int bits) => new Vector3((bits & 1) == 0 ? min.x : max.x, (bits & 2) == 0 ? min.y : max.y, (bits & 4) == 0 ? min.z : max.z);
            // Bottom loop 0-1-3-2, up to the top loop 4-5-7-6, with the remaining verticals
            // walked on the way round.
            int[] strip = { 0, 1, 3, 2, 0, 4, 5, 1, 5, 7, 3, 7, 6, 2, 6, 4 };
            // The 16 points make 15 segments covering all twelve edges, with 1-5, 3-7 and 2-6 each
            // walked twice.
            _selectionBounds.positionCount = strip.Length;
            for (int index = 0; index < strip.Length; index++) _selectionBounds.SetPosition(index, Corner(strip[index]));
            _selectionBounds.startWidth = _selectionBounds.endWidth = width;
            _selectionBounds.startColor = _selectionBounds.endColor = new Color(1f, 0.82f, 0.18f, 0.85f);
        }

        /// <summary>
        /// Draws the selected object's motion track: the route arc for a route car, otherwise the
        /// keyed positions sampled over the keyed time span, and a handle at every key.
        /// </summary>
        private void UpdateMotionPath(Camera camera, float size, float width)
        {
            DemoTimelineTrack track = SPTVFXDemoController.SelectedWorldObjectMotionTrack;
            bool shown = _motionPathLine != null && track?.Keys != null && track.Keys.Count > 0 && track.Enabled && track.ShowMotionPath
                && SPTVFXDemoController.EditorOptionEnabled(WorkspaceEditorOptions.MotionPaths);
            // Cleared even when the path is hidden, so no key can be picked then.
            _motionKeyHandleKeys.Clear();
            if (!shown)
            {
                if (_motionPathLine != null) _motionPathLine.enabled = false;
                foreach (GameObject handle in _motionKeyHandles) if (handle != null) handle.SetActive(false);
                return;
            }
            // Key positions are relative to the selected transform's parent; without a parent they
            // are taken as world positions.
            Transform parent = _selectedTransform.parent;
            Vector3 World(Vector3 local) => parent != null ? parent.TransformPoint(local) : local;
            _motionPathLine.enabled = true;
            _motionPathLine.startWidth = _motionPathLine.endWidth = width;
            RouteArc arc = track.Route?.Arc;
            if (arc != null)
            {
                // The arc is already in world space; it is copied again only when it changes.
                if (!ReferenceEquals(arc, _motionPathDrawnRoute))
                {
                    _motionPathLine.positionCount = arc.Points.Length;
                    _motionPathLine.SetPositions(arc.Points);
                    _motionPathDrawnRoute = arc;
                }
            }
            else
            {
                // Forgetting the drawn arc makes a later arc redraw, because the sampled points
                // below overwrite the line.
                _motionPathDrawnRoute = null;
                float start = track.Keys.Min(k => k.Time), end = track.Keys.Max(k => k.Time);
                // About 24 samples per keyed segment, capped at 512 points.
                int samples = end > start ? Mathf.Clamp(track.Keys.Count * 24, 2, 512) : 1;
                _motionPathLine.positionCount = samples;
                for (int index = 0; index < samples; index++)
                {
                    // The single-sample case avoids dividing by zero in the lerp fraction.
                    float time = samples == 1 ? start : Mathf.Lerp(start, end, index / (float)(samples - 1));
                    _motionPathLine.SetPosition(index, World(SPTVFXDemoController.EvaluateWorldObjectMotionPosition(track, time)));
                }
            }
            DemoTimelineKey selectedKey = SPTVFXDemoController.SelectedWorldObjectMotionKey;
            for (int index = 0; index < track.Keys.Count; index++)
            {
                // Handles are created on demand and kept; layer 2 is Unity's Ignore Raycast layer
                // and the collider is off, so picking is done by screen distance instead.
                if (index >= _motionKeyHandles.Count)
                {
                    GameObject created = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    created.name = "MotionKey_" + index;
                    created.layer = 2;
                    created.transform.SetParent(_gizmoRoot.transform, false);
                    Collider collider = created.GetComponent<Collider>();
                    if (collider != null) collider.enabled = false;
                    Renderer renderer = created.GetComponent<Renderer>();
                    if (renderer != null) renderer.sharedMaterial = _gizmoMaterial;
                    _motionKeyHandles.Add(created);
                }
                DemoTimelineKey key = track.Keys[index];
                _motionKeyHandleKeys.Add(key);
                // Key handles are 7% of the gizmo size; the selected key is matched by reference,
                // not by value.
                PlaceGizmoHandle(_motionKeyHandles[index], true, World(key.Position), Quaternion.identity, size * 0.07f,
                    ReferenceEquals(key, selectedKey) ? GizmoActiveColor : new Color(0.24f, 1f, 0.58f, 0.92f));
            }
            // Handles left over from a longer track are hidden, not destroyed, ready for reuse.
            for (int index = track.Keys.Count; index < _motionKeyHandles.Count; index++)
                if (_motionKeyHandles[index] != null) _motionKeyHandles[index].SetActive(false);
        }

        /// <summary>
        /// A click within 12 px of a shown motion key selects that key on the timeline and seeks
        /// to it.
        /// </summary>
        private bool TryPickMotionKey(Camera camera, Vector2 pointer)
        {
            if (camera == null || _motionKeyHandleKeys.Count == 0) return false;
            DemoTimelineKey best = null;
            // Starting at 12 limits the pick radius; the strict comparison keeps the first of two
            // equally close handles.
            float bestDistance = 12f;
            for (int index = 0; index < _motionKeyHandleKeys.Count && index < _motionKeyHandles.Count; index++)
            {
                GameObject handle = _motionKeyHandles[index];
                if (handle == null || !handle.activeInHierarchy) continue;
                Vector3 projected = ScreenCoordinates.WorldToDisplay(camera, handle.transform.position);
                // Points at or behind the camera plane project with z <= 0 and are skipped.
                if (projected.z <= 0f) continue;
                float distance = Vector2.Distance(pointer, new Vector2(projected.x, projected.y));
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = _motionKeyHandleKeys[index];
            }
            // Still false if the controller does not accept the key.
            return best != null && SPTVFXDemoController.SelectWorldObjectMotionKey(best);
        }

        private string BuildSelectionLabel()
        {
            Transform[] selected = _selectedTransforms.Where(t => t != null).ToArray();
            if (selected.Length == 0) return "Nothing selected";
            // Example: 5 selected with 2 lights reads "5 selected  /  3 objects, 2 lights".
            if (selected.Length > 1)
            {
                int lights = selected.Count(t => _selectedLightIds.ContainsKey(t));
                return selected.Length + " selected  /  " + (selected.Length - lights) + " objects, " + lights + " lights";
            }
            Transform target = selected[0];
            if (_selectedLightIds.TryGetValue(target, out string lightId))
            {
                // A light missing from the document is named "Cinematic Light".
                SPTVFXWorldLightEdit light = _document.Lights.FirstOrDefault(l => l.Id == lightId);
                return "Light  /  " + _document.Organization.Label(SceneObjectId(lightId, true), light?.Name ?? "Cinematic Light");
            }
            // A target without a stored key leaves key null, so no edit is found and it reads as a
            // map object with no state.
            _selectedObjectKeys.TryGetValue(target, out string key);
            SPTVFXWorldObjectEdit edit = _document.Objects.FirstOrDefault(o => o.TargetKey == key);
            string kind = edit?.IsClone == true ? "Created object" : "Map object";
            // Deleted wins over hidden when both are set.
            string state = edit?.Deleted == true ? "  [deleted]" : edit?.Hidden == true ? "  [hidden]" : string.Empty;
            return kind + "  /  " + _document.Organization.Label(SceneObjectId(key, false), target.name) + state;
        }

        private string BuildSelectionTransformLabel()
        {
            if (_selectedTransform == null) return string.Empty;
            // Position and rotation follow the local or world space choice, while scale is always
            // local.
            Vector3 position = _localSpace ? _selectedTransform.localPosition : _selectedTransform.position;
            Vector3 rotation = (_localSpace ? _selectedTransform.localRotation : _selectedTransform.rotation).eulerAngles;
            Vector3 scale = _selectedTransform.localScale;
            // Position shows two decimals, rotation up to one and scale up to two; lights show no
            // scale.
            return (_localSpace ? "Local" : "World") + "  P " + position.x.ToString("0.00") + ", " + position.y.ToString("0.00") + ", " + position.z.ToString("0.00")
                + "  R " + rotation.x.ToString("0.#") + ", " + rotation.y.ToString("0.#") + ", " + rotation.z.ToString("0.#")
                + (_selectedLightIds.ContainsKey(_selectedTransform) ? string.Empty : "  S " + scale.x.ToString("0.##") + ", " + scale.y.ToString("0.##") + ", " + scale.z.ToString("0.##"));
        }
    }
}
