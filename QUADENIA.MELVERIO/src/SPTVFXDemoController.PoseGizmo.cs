/*
 * Drives a pose-editing gizmo for a replay actor. It builds a Move/Rotate and Local/World tool
 * strip and each frame draws the rig's links, joints and axis handles into a PoseGizmoGraphic.
 * Every shape is projected into the helper root's canvas space by PoseScreen and tagged with a
 * handle index, so the graphic can pick what the pointer hovers. The graphic's Press, Begin, Drag
 * and End callbacks route to bone selection, BeginPoseGizmoDrag, DragPoseGizmo and
 * EndPoseManipulation. BeginPoseGizmoDrag stores the starting pivot, rotations, drag plane and
 * axis in fields that DragPoseGizmo reads, so a drag only moves after a successful begin.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;



namespace QUADENIA.MELVERIO
{
public sealed partial class SPTVFXDemoController: MonoBehaviour
{
	/// <summary>
	/// Converts pointer travel from render pixels into canvas units. With the animator open it
	/// scales by the viewport rect over the texture size, so a 512-wide rect showing a 1024-wide
	/// texture halves x travel. Otherwise it scales by screen over camera pixel size, with
	/// Mathf.Max(1, …) guarding a zero-sized camera, then divides by the canvas scale factor.
	/// </summary>
	private Vector2 PoseCanvasTravel(Vector2 renderTravel, Camera camera) =>
		_animatorOpen
			? Vector2.Scale(renderTravel, new Vector2(
				_animatorViewport.rect.width / _animatorTexture.width,
				_animatorViewport.rect.height / _animatorTexture.height))
			: Vector2.Scale(renderTravel, new Vector2(
					(float)Screen.width / Mathf.Max(1, camera.pixelWidth),
					(float)Screen.height / Mathf.Max(1, camera.pixelHeight))) / _canvas.scaleFactor;
	/// <summary>
	/// In all-bones mode the label carries both the short label and the full friendly name.
	/// </summary>
	private string PoseViewportBoneLabel(string path) =>
	_poseShowAllBones ? PoseBoneLabel(path) + " / " + FriendlyBoneName(path) : PoseBoneLabel(path);
	private void TogglePoseAllBones()
	{
		// Ends any drag first, because the helper list and handle indices are about to be rebuilt.
		EndPoseManipulation();
		_poseShowAllBones = !_poseShowAllBones;
		if (TryGetVisualActor(_poseActorId, out ReplayActor actor)) CachePoseHelpers(actor);
		// Handle indices in the graphic point into the old helper list, so shapes and hover are
		// cleared before the next draw.
		_poseGizmo.Clear();
		_poseGizmo.Hover = -1;
		_poseGizmo.SetVerticesDirty();
		string label = _poseShowAllBones ? "Rig: all bones" : "Rig: main bones";
		if (_poseAllBonesLabel != null) _poseAllBonesLabel.text = label;
		if (_animatorAllBonesLabel != null) _animatorAllBonesLabel.text = label;
		RefreshActorPoseFields();
		RefreshPoseBoneRows();
		if (_animatorOpen) RefreshAnimatorUi();
	}
	/// <summary>
	/// Strips "Base Human" and treats a leading L or R as a side only when the next character is
	/// uppercase. Example: "LUpperarm" gives prefix "Left ", name "Upperarm", result "Left upper
	/// arm". "Lowerarm" has a lowercase second letter, so it gets no side. Spine cases drop any
	/// prefix, and unknown names keep their original case.
	/// </summary>
	private static string PoseBoneLabel(string path)
	{
		string raw = FriendlyBoneName(path).Replace("Base Human", "");
		bool side = raw.Length > 1 && char.IsUpper(raw[1]);
		string prefix = side && raw[0] == 'L' ? "Left " : side && raw[0] == 'R' ? "Right " : "";
		string name = prefix.Length == 0 ? raw : raw.Substring(1);
		switch (name.ToLowerInvariant())
		{
			case "palm":
			case "hand": return prefix + "hand";
			case "upperarm": return prefix + "upper arm";
			case "forearm1":
			case "lowerarm":
			case "forearm": return prefix + "elbow";
			case "thigh1":
			case "thigh": return prefix + "hip";
			case "calf": return prefix + "knee";
			case "foot": return prefix + "foot";
			case "collarbone": return prefix + "shoulder";
			case "spine1": return "Lower spine";
			case "spine2": return "Mid spine";
			case "ribcage":
			case "spine3": return "Chest";
			default: return prefix + name;
		}
	}
	/// <summary>
	/// The Move, Rotate and space buttons are 90 wide at 96-unit steps, with the rotation snap at x
	/// 290. Their TMP labels are kept so RefreshPoseToolStrip can retitle and recolor them.
	/// </summary>
	private void BuildPoseToolStrip()
	{
		_poseToolStrip = Top("Pose tools", _poseEditingControls, WorkspaceInspectorInset,
			236f, 504f, BoneCamRowHeight + 2f);
		_poseMoveTool = Button(_poseToolStrip, "Move", 0f, 0f, 90f, BoneCamRowHeight,
			() => SetPoseTool(true), false, true).GetComponentInChildren<TextMeshProUGUI>();
		_poseRotateTool = Button(_poseToolStrip, "Rotate", 96f, 0f, 90f, BoneCamRowHeight,
			() => SetPoseTool(false), false, true).GetComponentInChildren<TextMeshProUGUI>();
		_poseSpaceTool = Button(_poseToolStrip, "Local", 192f, 0f, 90f, BoneCamRowHeight, () =>
		{
			EndPoseManipulation(); _poseLocalSpace = !_poseLocalSpace; RefreshPoseToolStrip();
		}, false, true).GetComponentInChildren<TextMeshProUGUI>();
		BuildRotationSnap(_poseToolStrip, 290f, 0f);
	}
	private void SetPoseTool(bool move)
	{
		EndPoseManipulation();
		_poseMoveToolActive = move;
		RefreshPoseToolStrip();
	}
	/// <summary>
	/// Skipped while text is being edited, a confirmation or overlay is open, or the right mouse
	/// button is held. The pressed test defaults to ShortcutInput.Down, and a caller may pass
	/// another test.
	/// </summary>
	private void HandlePoseToolShortcuts(Func<KeyboardShortcut, bool> pressed = null)
	{
		if (IsTimelineTextInputFocused() || WorkspaceConfirmationOpen || SPTMVMUI.IsOverlayOpen ||
			Input.GetMouseButton(1)) return;
		TMP_InputField input = _eventSystem?.currentSelectedGameObject?.GetComponentInParent<TMP_InputField>();
		if (EditorTextInput.Editing(input) || EditorTextInput.JustSelected(input)) return;
		// Tab cycles to a nearby joint only outside the animator, in all-bones mode, with the
		// helpers shown and the pointer not over the pose inspector.
		if (!_animatorOpen && _poseShowAllBones && _poseHelperRoot.gameObject.activeInHierarchy &&
			!PointerOverUnobscuredWorkspacePanel(_actorPoseInspector, Input.mousePosition) &&
			AnimatorShortcutAvailable(KeyCode.Tab) && Input.GetKeyDown(KeyCode.Tab))
			CyclePoseNearbyJoint(Camera.main, Input.mousePosition);
		pressed ??= ShortcutInput.Down;
		bool changed = false;
		// Move and rotate are exclusive through else-if. The space toggle is checked
		// independently, so it can fire in the same call.
		if (pressed(MELVERIOPlugin.WorldEditorMoveTool.Value))
		{
			SetPoseTool(true);
			changed = true;
		}
		else if (pressed(MELVERIOPlugin.WorldEditorRotateTool.Value))
		{
			SetPoseTool(false);
			changed = true;
		}
		if (pressed(MELVERIOPlugin.WorldEditorToggleSpace.Value))
		{
			EndPoseManipulation();
			_poseLocalSpace = !_poseLocalSpace;
			RefreshPoseToolStrip();
			changed = true;
		}
		// The animator UI is refreshed only when a shortcut actually changed something.
		if (changed && _animatorOpen) RefreshAnimatorUi();
	}
	private void RefreshPoseToolStrip()
	{
		if (_poseToolStrip == null) return;
		// The strip is hidden on the animation tab. The active tool is accented, and labels show
		// the bound shortcut.
		_poseToolStrip.gameObject.SetActive(!_poseAnimationTab);
		_poseMoveTool.text = "Move · " + MELVERIOPlugin.WorldEditorMoveTool.Value;
		_poseRotateTool.text = "Rotate · " + MELVERIOPlugin.WorldEditorRotateTool.Value;
		_poseMoveTool.color = _poseMoveToolActive ? Accent : TextColor;
		_poseRotateTool.color = _poseMoveToolActive ? TextColor : Accent;
		_poseSpaceTool.text = (_poseLocalSpace ? "Local" : "World") + " · " + MELVERIOPlugin.WorldEditorToggleSpace.Value;
	}
	private void BuildPoseViewportGizmo()
	{
		_poseGizmo = _poseHelperRoot.gameObject.AddComponent<PoseGizmoGraphic>();
		// Press records the helper path only for indices inside the helper list. Axis and center
		// handles lie outside it, so they leave the path null.
		_poseGizmo.Press = (handle, pointer) =>
		{
			_eventSystem?.SetSelectedGameObject(_poseGizmo.gameObject);
			_posePressedPath = handle >= 0 && handle < _poseHelpers.Count ? _poseHelpers[handle].Path : null;
			if (_posePressedPath != null) SelectPoseBone(_posePressedPath);
		};
		_poseGizmo.Begin = (handle, pointer) =>
		{
			// Handles below PoseCenter are helper indices. The index is looked up again by the
			// pressed path, so the drag uses that bone even if the list changed after Press. A
			// path that is no longer found yields -1, and no drag starts.
			if (handle < PoseCenter && _posePressedPath != null)
				handle = _poseHelpers.FindIndex(helper => helper.Path == _posePressedPath);
			if (handle >= 0) BeginPoseGizmoDrag(handle, pointer);
			// The graphic marks the handle active only if the drag really started.
			_poseGizmo.Active = _poseGizmoDragging ? handle : -1;
		};
		_poseGizmo.Drag = DragPoseGizmo;
		_poseGizmo.End = EndPoseManipulation;
	}
	// In overlay mode ScreenPointToLocalPointInRectangle needs a nil camera.
	private Camera PoseCanvasCamera => _canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : _canvas.worldCamera;
	/// <summary>
	/// Projects a world point to screen space, maps it into the animator render rect or to display
	/// coordinates, then into helper-root local space. It returns true only when the point lies
	/// beyond the near clip plane. local is still written when it returns false, so callers skip on
	/// false.
	/// </summary>
	private bool PoseScreen(Camera camera, Vector3 world, out Vector2 local)
	{
		Vector3 screen = camera.WorldToScreenPoint(world);
		if (_animatorOpen)
		{
			Vector2 projected = AnimatorScreenPoint(screen);
			screen.x = projected.x;
			screen.y = projected.y;
		}
		else
		{
			screen = ScreenCoordinates.ToDisplay(camera, screen);
		}
		RectTransformUtility.ScreenPointToLocalPointInRectangle(_poseHelperRoot, screen, PoseCanvasCamera, out local);
		return screen.z > camera.nearClipPlane;
	}
	private Transform PoseGizmoTarget(ReplayActor actor)
	{
		if (actor?.Proxy == null) return null;
		if (_animatorOpen)
		{
			if (_animatorSelected == "@root") return actor.Proxy.transform;
			if (AnimatorWeaponSelected) return AnimatorTransformTarget();
			return actor.BoneMap?.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == _animatorSelected && p.Value != null).Value;
		}
		if (!_poseBonesTab) return actor.Proxy.transform;
		return string.IsNullOrEmpty(_poseBonePath) || actor.BoneMap == null ||
			!actor.BoneMap.TryGetValue(_poseBonePath, out Transform bone) ? null : bone;
	}
	private void DrawPoseViewport(ReplayActor actor, Camera camera)
	{
		// The projection scope wraps all the projections below.
		using var projection = new PoseProjectionScope(camera);
		_poseGizmo.Clear();
		_poseGizmo.FeatherPixels = _animatorOpen ? 0.85f : 0.45f;
		// In rig display mode 2 with no weapon selected, the animator draws nothing but still
		// clears hover and redraws.
		if (_animatorOpen && _animatorRigDisplay == 2 && !AnimatorWeaponSelected)
		{
			_poseGizmo.Hover = -1;
			_poseGizmo.SetVerticesDirty();
			return;
		}
		// horizon is the base alpha for rest shapes. restGroup dims helpers outside the selected
		// bone's display group.
		float horizon = _animatorOpen ? _animatorRigOpacity : 0.9f;
		string restGroup = _poseBonesTab ? PoseDisplayGroup(_poseBonePath) : null;
		Color restColor = new(0.67f, 0.79f, 0.83f, horizon);
		// X-ray order: links, joints, then the editable tree on top.
		foreach (PoseHelper helper in _poseHelpers)
		{
			if (!PoseHelperVisible(helper) || helper.Bone == null || helper.Parent == null) continue;
			if (!PoseScreen(camera, helper.Bone.position, out Vector2 from) ||
				!PoseScreen(camera, helper.Parent.position, out Vector2 to)) continue;
			bool selectedGroup = restGroup == null || helper.Group == restGroup;
			Color link = helper.Path == _poseBonePath ? Accent : restColor;
			// Example: outside the animator with horizon 0.9, an out-of-group link gets alpha 0.9
			// × 0.7 = 0.63.
			link.a = horizon * (selectedGroup ? 1f : _animatorOpen ? 0.32f : 0.7f);
			// Links use handle -1, so picking never hits them.
			if (_animatorOpen) _poseGizmo.Line(from, to,
					new Color(0.02f, 0.03f, 0.04f, link.a * 0.45f),
					3.2f, -1);
			_poseGizmo.Line(from, to, link,
					helper.Path == _poseBonePath ? 1.9f : _animatorOpen ? 1.35f : 1.65f, -1);
		}
		// Joints are tagged with their helper index, so a pick returns an index that Press and
		// Begin can map back to a helper.
		for (int i = 0; i < _poseHelpers.Count; i++)
		{
			PoseHelper helper = _poseHelpers[i];
			if (!PoseHelperVisible(helper) || helper.Bone == null || !PoseScreen(camera, helper.Bone.position, out Vector2 screen)) continue;
			bool selected = _poseBonesTab && helper.Path == _poseBonePath;
			bool hover = _poseGizmo.Hover == i;
			Color color = selected || hover ? Accent : restColor;
			color.a = selected || hover ? 1f : horizon * (restGroup == null || helper.Group == restGroup ? 1f : 0.48f);
			// The dark backing dot is drawn only in main-bones mode or for the selected or hovered
			// joint, which keeps a dense all-bones rig light.
			if (!_poseShowAllBones || selected || hover) _poseGizmo.Dot(screen, selected || hover ? 4f : 3.2f,
					new Color(0.02f, 0.03f, 0.04f, color.a * 0.65f), -1);
			_poseGizmo.Dot(screen, selected || hover ? 2.9f : 2.1f, color, i);
			if (hover && !selected) _poseGizmo.Circle(screen, 5.5f, color, 1.1f, i);
		}
		Transform target = PoseGizmoTarget(actor);
		if (target == null) { _poseGizmo.SetVerticesDirty(); return; }
		Vector3 pivot = AnimatorPropPivot(target);
		Quaternion rotationTarget = target.rotation;
		AnimatorHoldGizmoPose(target, ref pivot, ref rotationTarget);
		if (!PoseScreen(camera, pivot, out Vector2 center)) { _poseGizmo.SetVerticesDirty(); return; }
		// While dragging, the basis is frozen to the one captured at begin, so the axes don't turn
		// with the bone being rotated.
		Quaternion basis = _poseGizmoDragging ? _poseGizmoBasis : _poseLocalSpace ? rotationTarget : Quaternion.identity;
		float pixelToCanvas = _canvas.scaleFactor;
		float pivotDepth = camera.WorldToScreenPoint(pivot).z;
		// Converts the 80-unit on-screen gizmo size into camera pixels. Outside the animator, with
		// scale factor 1 and a camera as tall as a 1080 screen, this is 80. armLength is the world
		// distance those pixels span at the pivot's depth, so the gizmo keeps a constant on-screen
		// size.
		float gizmoScreenPixels = 80f * (_animatorOpen
			? _animatorTexture.height / _animatorViewport.rect.height
			: pixelToCanvas * camera.pixelHeight / Mathf.Max(1, Screen.height));
		float armLength = (camera.ScreenToWorldPoint(new Vector3(0, gizmoScreenPixels, pivotDepth)) -
			camera.ScreenToWorldPoint(new Vector3(0, 0, pivotDepth))).magnitude;
		for (int axis = 0; axis < 3; axis++)
		{
			Quaternion localBase = basis;
			Vector3 localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
			Vector3 worldAxis = localBase * localAxis;
			Color color = PoseAxisColors[axis];
			int ring = PoseAxis + axis;
			if (_poseMoveToolActive)
			{
				Vector3 tip = pivot + worldAxis * armLength;
				if (PoseScreen(camera, tip, out Vector2 end))
				{
					Vector2 along = end - center;
					// Arrows shorter than 18 units are skipped, hiding axes that point almost at
					// the camera. The shaft starts 16 units from the center, and the head lines go
					// 12 back and 6 to each side.
					if (along.magnitude >= 18f)
					{
						Vector2 dir = along.normalized;
						Vector2 side = new(-dir.y, dir.x);
						_poseGizmo.Line(center + dir * 16f, end, color, 3f, ring);
						_poseGizmo.Line(end, end - dir * 12f + side * 6f, color, 3f, ring);
						_poseGizmo.Line(end, end - dir * 12f - side * 6f, color, 3f, ring);
					}
				}
				continue;
			}
			// side1 and side2 are perpendicular to the axis and span the ring's plane.
			Vector3 side1 = basis * (axis == 0 ? Vector3.up : Vector3.right), side2 = Vector3.Cross(worldAxis, side1);
			const int SegmentCount = 64;
			// 64 steps of π/32 cover a full 2π circle. A segment is drawn only if both of its ends
			// are in front of the camera.
			for (int step = 0; step < SegmentCount; step++)
			{
				float startAngle = step * Mathf.PI / 32f, endAngle = (step + 1) * Mathf.PI / 32f;
				if (PoseScreen(camera, pivot + (side1 * Mathf.Cos(startAngle) + side2 * Mathf.Sin(startAngle)) * armLength, out Vector2 arcStart) &&
					PoseScreen(camera, pivot + (side1 * Mathf.Cos(endAngle) + side2 * Mathf.Sin(endAngle)) * armLength, out Vector2 arcEnd))
					_poseGizmo.Line(arcStart, arcEnd, color, 1.9f, ring);
			}
		}
		_poseGizmo.Circle(center, 9f, Accent, 1.4f, PoseCenter);
		_poseGizmo.Dot(center, 3f, Accent, PoseCenter);
		// Hover is resolved after all shapes are added, so it can hit the axes and the center.
		_poseGizmo.Hover = _poseGizmo.PickScreen(Input.mousePosition, PoseCanvasCamera);
		_poseGizmo.SetVerticesDirty();
	}
	private void BeginPoseGizmoDrag(int handle, Vector2 pointer)
	{
		// Clears any earlier manipulation, then bails out if the draft, the camera or the actor is
		// missing.
		EndPoseManipulation();
		Camera camera = PoseViewCamera;
		pointer = PoseCameraPointer(pointer);
		if (_poseDraft == null || camera == null || !TryGetVisualActor(_poseActorId, out ReplayActor actor)) return;
		using var projection = new PoseProjectionScope(camera);
		if (_animatorOpen) SyncAnimatorPoseSelection();
		_poseDragBone = PoseGizmoTarget(actor);
		bool shortHelpers = handle < PoseCenter;
		// A pressed joint drags that helper's bone. With stretch disallowed and a limb found, it
		// becomes a limb drag instead.
		if (shortHelpers && handle >= 0 && handle < _poseHelpers.Count)
		{
			_poseDragBone = _poseHelpers[handle].Bone;
			if (!_poseAllowBoneStretch && TryPoseLimb(_poseDragBone, out _, out _))
				BeginPoseLimbDrag(_poseHelpers[handle].Path, pointer);
		}
		else if (!_poseAllowBoneStretch && _poseMoveToolActive && _poseDragBone != actor.Proxy.transform &&
			TryPoseLimb(_poseDragBone, out _, out _)) BeginPoseLimbDrag(_poseBonePath, pointer);
		if (_poseDragBone == null) return;
		// Snapshots the starting state that DragPoseGizmo measures every frame against.
		_animatorPropDragPosition = _poseDragBone.position;
		_posePivot = AnimatorPropPivot(_poseDragBone);
		_poseStartWorldRotation = _poseDragBone.rotation;
		AnimatorHoldGizmoPose(_poseDragBone, ref _posePivot, ref _poseStartWorldRotation);
		_posePivotScreen = camera.WorldToScreenPoint(_posePivot);
		_poseGizmoBasis = _poseLocalSpace ? _poseStartWorldRotation : Quaternion.identity;
		_posePointerStart = pointer;
		_poseStartLocalRotation = _poseDragBone.localRotation;
		bool movingRoot = _poseDragBone == actor.Proxy.transform;
		// A weapon starts from its live local rotation, the root from the draft rotation, and
		// other bones from the editable bone rotation, or identity when there is none.
		_poseAuthoredRotation = AnimatorWeaponSelected ? _poseStartLocalRotation :
			movingRoot ? (Quaternion)_poseDraft.Rotation : (Quaternion)(EditablePoseBone()?.Rotation ?? (DemoQuaternion)Quaternion.identity);
		_poseStartPosition = movingRoot ? (Vector3)_poseDraft.Position : _poseDragBone.localPosition;
		// The default drag plane faces the camera through the pivot. If the pointer ray misses it,
		// the drag never starts.
		_poseMovePlane = new Plane(camera.transform.forward, _posePivot);
		if (!_poseMovePlane.Raycast(camera.ScreenPointToRay(pointer), out float entry)) return;
		_posePlaneStart = camera.ScreenPointToRay(pointer).GetPoint(entry);
		// Joint presses become center-handle drags, giving free movement in the camera-facing
		// plane.
		_poseDragHandle = shortHelpers ? PoseCenter : handle;
		int axisIndex = _poseDragHandle - PoseAxis;
		_poseMoveAxis = axisIndex >= 0 && axisIndex < 3 ? _poseGizmoBasis * (axisIndex == 0 ? Vector3.right :
			axisIndex == 1 ? Vector3.up : Vector3.forward) : camera.transform.forward;
		// For an axis move, the plane contains the axis and faces the camera as much as it can.
		// Its normal is the camera forward with the part along the axis removed. If the axis is
		// nearly parallel to the view, the drag is not started.
		if (_poseMoveToolActive && _poseDragHandle >= PoseAxis)
		{
			Vector3 planeNormal = (camera.transform.forward - _poseMoveAxis * Vector3.Dot(camera.transform.forward, _poseMoveAxis));
			if (planeNormal.sqrMagnitude < 0.001f) return;
			_poseMovePlane = new Plane(planeNormal.normalized, _posePivot);
			Ray ray = camera.ScreenPointToRay(pointer);
			if (!_poseMovePlane.Raycast(ray, out entry)) return;
			_posePlaneStart = ray.GetPoint(entry);
		}
		_poseDragAngle = 0f;
		BeginPoseBaseEdit();
		// Set last, so any early return above leaves DragPoseGizmo ignoring the pointer.
		_poseGizmoDragging = true;
	}
	private void DragPoseGizmo(Vector2 pointer)
	{
		if (!_poseGizmoDragging || _poseDraft == null || _poseDragBone == null || PoseViewCamera == null ||
			!TryGetVisualActor(_poseActorId, out ReplayActor actor)) return;
		pointer = PoseCameraPointer(pointer);
		Camera camera = PoseViewCamera;
		bool movingRoot = _poseDragBone == actor.Proxy.transform;
		using var projection = new PoseProjectionScope(camera);
		if (_poseMoveToolActive || _poseLimbDragging)
		{
			Ray ray = camera.ScreenPointToRay(pointer);
			if (!_poseMovePlane.Raycast(ray, out float entry)) return;
			Vector3 delta = ray.GetPoint(entry) - _posePlaneStart;
			// Axis handles keep only the part of the motion along the axis. Example: a delta of
			// (1,1,0) on the x axis becomes (1,0,0).
			if (_poseDragHandle >= PoseAxis) delta = _poseMoveAxis * Vector3.Dot(delta, _poseMoveAxis);
			// Targets are tried in order: animator hold, limb, weapon, non-stretching bone, root,
			// standalone bone. A non-root bone of a pose that is not standalone gets no update.
			if (TryMoveAnimatorHold(_poseDragBone, _posePivot + delta, null)) return;
			if (_poseLimbDragging) { ApplyPoseLimbTarget(_posePivot + delta); return; }
			if (AnimatorWeaponSelected)
			{
				_poseDragBone.position = _animatorPropDragPosition + delta;
				AnimatorWeaponChanged();
				return;
			}
			if (!movingRoot && !_poseAllowBoneStretch)
			{
				MovePoseBoneWithoutStretch(_poseDragBone, _posePivot + delta);
				return;
			}
			if (movingRoot)
			{
				// Any vertical root move clears Grounded unless the actor is a passenger.
				if (Mathf.Abs(delta.y) > 0.0001f && !IsPassengerPoseActor(_poseActorId)) _poseDraft.Grounded = false;
				_poseDraft.Position = (DemoVector3)(_poseStartPosition + PoseWorldDragToAuthored(delta));
			}
			else if (_poseDraft.Standalone)
			{
				DemoActorPoseBone bone = EditablePoseBone();
				if (bone == null) return;
				// The world delta is converted into parent space, because the bone's position is
				// stored as a local position.
				bone.Position = (DemoVector3)(_poseStartPosition + (_poseDragBone.parent == null ? delta : _poseDragBone.parent.InverseTransformVector(delta)));
			}
			else return;
		}
		else
		{
			Quaternion delta;
			if (_poseDragHandle >= PoseAxis)
			{
				// When the axis is nearly perpendicular to the view, the ring plane is seen almost
				// edge-on. The angle then comes from screen travel across the projected axis, at
				// 0.6 degrees per unit.
				if (Mathf.Abs(Vector3.Dot(_poseMoveAxis, camera.transform.forward)) < 0.18f)
				{
					Vector2 toward = (Vector2)camera.WorldToScreenPoint(_posePivot + _poseMoveAxis) - _posePivotScreen;
					Vector2 axis = new(-toward.y, toward.x);
					axis = axis.normalized;
					Vector2 travel = PoseCanvasTravel(pointer - _posePointerStart, camera);
					_poseDragAngle = Vector2.Dot(travel, axis) * 0.6f;
				}
				else
				{
					Plane ringPlane = new(_poseMoveAxis, _posePivot);
					Ray ray = camera.ScreenPointToRay(pointer), start = camera.ScreenPointToRay(_posePointerStart);
					if (!ringPlane.Raycast(ray, out float currentEnter) || !ringPlane.Raycast(start, out float startEnter)) return;
					Vector3 startVector = start.GetPoint(startEnter) - _posePivot, current = ray.GetPoint(currentEnter) - _posePivot;
					float measuredAngle = Vector3.SignedAngle(startVector, current, _poseMoveAxis);
					// DeltaAngle unwraps the jump across ±180, so the total can grow past 180.
					// Example: from 170 with a measured -170, it adds 20 and reaches 190.
					_poseDragAngle += Mathf.DeltaAngle(_poseDragAngle, measuredAngle);
				}
				// Snap is applied to the total angle, not to each frame's change.
				delta = Quaternion.AngleAxis(RotationSnap.Apply(_poseDragAngle), _poseMoveAxis);
			}
			else
			{
				// Center rotation maps horizontal travel to yaw about the camera's up axis and
				// vertical travel to pitch about its right axis.
				Vector2 travel = PoseCanvasTravel(pointer - _posePointerStart, camera);
				delta = Quaternion.AngleAxis(RotationSnap.Apply(travel.x * 0.6f), camera.transform.up) *
					Quaternion.AngleAxis(RotationSnap.Apply(-travel.y * 0.6f), camera.transform.right);
			}
			if (TryMoveAnimatorHold(_poseDragBone, null, delta * _poseStartWorldRotation)) return;
			if (AnimatorWeaponSelected)
			{
				_poseDragBone.position = _posePivot + delta * (_animatorPropDragPosition - _posePivot);
				_poseDragBone.rotation = delta * _poseStartWorldRotation;
				AnimatorWeaponChanged();
				return;
			}
			if (movingRoot)
			{
				// Re-expresses the world-space delta in the root's starting frame, then applies it
				// to the authored rotation.
				var runtimeDelta = Quaternion.Inverse(_poseStartWorldRotation) * delta * _poseStartWorldRotation;
				_poseDraft.Rotation = (DemoQuaternion)(_poseAuthoredRotation * runtimeDelta);
			}
			else
			{
				// deltaLocal is the new local rotation. Multiplying by authored × inverse(start
				// local) keeps any offset between the authored and runtime rotations.
				var deltaLocal = Quaternion.Inverse(_poseDragBone.parent == null ? Quaternion.identity : _poseDragBone.parent.rotation) *
					delta * _poseStartWorldRotation;
				DemoActorPoseBone bone = EditablePoseBone();
				if (bone == null) return;
				bone.Rotation = (DemoQuaternion)(_poseAuthoredRotation * Quaternion.Inverse(_poseStartLocalRotation) * deltaLocal);
			}
		}
		// Runs only after an actual edit: it refreshes the Euler fields and marks the preview.
		SyncPoseEuler();
		MarkActorPosePreview();
	}
	/// <summary>
	/// Resolves to an SPTVFX/Prefabs folder under the BepInEx config path.
	/// </summary>
	private static string PrefabDirectory => Path.Combine(Paths.ConfigPath, "SPTVFX", "Prefabs");
	}
}
