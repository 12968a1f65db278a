	/*
	 * Editor screens for imported model animation inside the demo controller: a humanoid rig
	 * mapping dialog, a clip playback inspector, and commands that edit the clip sequence on the
	 * timeline. BuildImportedAnimationEditor creates the panels once.
	 * RefreshImportedAnimationEditor then shows, hides and fills them from the current world
	 * editor selection. Edits go through EditImportedAnimation or EditImportedSequence, which
	 * change the selected ImportedModelPlayback, hand it back with SetSelectedImportedAnimation
	 * and rebuild the inspector. While the inspector is being filled, _importedAnimationSyncing is
	 * set so that fields written by code do not feed back as edits. The mapping dialog works on a
	 * draft copy of the detected map and saves it only after a set of skeleton checks pass.
	 */
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

	namespace QUADENIA.MELVERIO
	{
		public sealed partial class SPTVFXDemoController : MonoBehaviour
		{
			/// <summary>
			/// Fields 0 to 2 set Offset X/Y/Z, clamped to ±0.3; fields 3 to 5 set Rotation X/Y/Z,
			/// clamped to ±180. For example, field 4 with "200" writes 180 into Rotation.Y. The
			/// text is parsed with the invariant culture, so "0.1" is accepted whatever the user's
			/// locale.
			/// </summary>
			private void SetGarageHeldAdjustment(int field, string value)
			{
				// Without a draft, or while the driver is busy, nothing changes and the passenger
				// list is not refreshed.
				if (_garageHeldDraft == null || _garageDriverBusy) return;
				if (float.TryParse(value, System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out float parsed)
					&& RouteMotionData.Finite(parsed))
				{
					parsed = Mathf.Clamp(parsed, field < 3 ? -0.3f : -180f,
						field < 3 ? 0.3f : 180f);
					// The vector is read from the property, changed and assigned back to that same
					// property, so the new value is stored on the draft.
					DemoVector3 vector = field < 3 ? _garageHeldDraft.Offset
						: _garageHeldDraft.Rotation;
					if (field % 3 == 0) vector.X = parsed;
					else if (field % 3 == 1) vector.Y = parsed;
					else vector.Z = parsed;
					if (field < 3) _garageHeldDraft.Offset = vector;
					else _garageHeldDraft.Rotation = vector;
				}
				// Runs even when the text did not parse or was not finite, so the list is rebuilt
				// whether or not the draft changed.
				RefreshGaragePassengerItems();
			}
			/// <summary>
			/// A second call returns early, because the field is cleared after the window is
			/// destroyed.
			/// </summary>
			private void CloseHumanoidMapping()
			{
				if (_humanoidMappingWindow == null) return;
				// Closes any joint chooser first, since one may be open over the window.
				SPTVFXChoiceMenu.Close();
				_humanoidMappingWindow.gameObject.SetActive(false);
				UnityEngine.Object.Destroy(_humanoidMappingWindow.gameObject);
				_humanoidMappingWindow = null;
			}
			/// <summary>
			/// The draft shares the Names, Parents and Positions arrays with the result but gets
			/// its own copy of Map. Assignment edits therefore leave result.Map untouched until the
			/// mapping is saved. Rotations stay on result and are read from there. next runs only
			/// after a successful save.
			/// </summary>
			private void ShowHumanoidMapping(
				HumanoidDetection.Result result, System.Action next)
			{
				CloseWorkspaceConfirmation();
				// Stops animator playback while the dialog is open.
				_animatorPlaying = false;
				HumanoidDetection.Result draft = new(){
					Names = result.Names, Parents = result.Parents,
					Positions = result.Positions, Map = new(result.Map)
				};
				const float mappingWidth = 900f;
				const float mappingHeight = 650f;
				_humanoidMappingWindow = BuildEditorModal("Humanoid mapping",
					new Vector2(mappingWidth, mappingHeight), "Humanoid rig mapping",
					CloseHumanoidMapping, out RectTransform mappingBody, true);
				TextMeshProUGUI status = Text("Mapping explanation", mappingBody,
					result.Reason, 13, FontStyle.Normal, Muted, 22f, 58f, mappingWidth - 50f, 46f);
				status.enableWordWrapping = true;
				PoseGizmoGraphic diagram = Top("Detected rest skeleton", mappingBody,
					22f, 120f, 320f, 360f).gameObject.AddComponent<PoseGizmoGraphic>();
				diagram.raycastTarget = false;
				TextMeshProUGUI legend = Text("Legend", mappingBody,
					"Blue: left    Amber: right\n" +
					"Select a body part to highlight its joint.\n" +
					"Bone names and numbers identify the source joints.", 12, FontStyle.Normal,
					Muted, 22f, 495f, 320f, 76f);
				legend.enableWordWrapping = true;
				Text("Mapping help", mappingBody,
					"Review uncertain joints, then save this mapping. It will be reused for this skeleton.", 12, FontStyle.Normal,
					Muted, 22f, 577f, mappingWidth - 50f, 30f);
				List<Button> buttons = new();
				int selected = -1;
				// The diagram axes come from the skeleton: up points from hips to head, and right
				// points from the left upper arm to the right upper arm. If those roles are not
				// mapped, the world axes are used.
				Vector3 up = Vector3.up, right = Vector3.right;
				if (draft.Map.TryGetValue("hips", out int hips)
					&& draft.Map.TryGetValue("head", out int head)) up =
					(draft.Positions[head]
					- draft.Positions[hips]).normalized;
				if (draft.Map.TryGetValue("lupperarm", out int leftArm)
					&& draft.Map.TryGetValue("rupperarm", out int rightArm)) right =
					(draft.Positions[rightArm]
					- draft.Positions[leftArm]).normalized;
				// accept is assigned further down. Refresh and the row callbacks read it only
				// after that assignment.
				Button accept = null;
				void Refresh()
				{
					// An axis of near-zero length, as when the two joints sit at the same
					// position, falls back to the world axis. The third axis is the cross product
					// of right and up.
					diagram.Configure(draft.Map, draft.Positions,
						selected, new(right.sqrMagnitude < 1E-08f ? Vector3.right : right.normalized,
							up.sqrMagnitude < 1E-08f ? Vector3.up : up.normalized,
							Vector3.Cross(
							right.sqrMagnitude < 1E-08f ? Vector3.right : right.normalized,
							up.sqrMagnitude < 1E-08f ? Vector3.up : up.normalized).normalized),
						new Color(0.05f, 0.32f, 0.95f), new Color(0.95f, 0.55f, 0.02f),
						new Color(0.08f, 0.78f, 0.28f));
					// Each row shows its 1-based number and role name. An unassigned role shows
					// "Choose bone". An assigned role shows the bone name and index, a side tag,
					// and the parent bone with the angle in degrees between the two rest
					// rotations.
					for (int i = 0; i < HumanoidRoles.Length; i++)
					{
						if (!draft.Map.TryGetValue(HumanoidRoles[i], out int index))
							buttons[i].GetComponentInChildren<TextMeshProUGUI>().text =
								(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
									+ ". " + HumanoidDetection.RoleName(HumanoidRoles[i]) + Environment.NewLine + "Choose bone";
						else
						{
							int parent = draft.Parents[index];
							// side is 0 (no tag) for a root joint, or when hips and both thighs
							// are not all mapped. Otherwise it is 2 (Right) when the joint is
							// nearer the right thigh and 1 (Left) when it is nearer the left
							// thigh; a tie gives Left.
							int side = parent >= 0 && draft.Map.TryGetValue("hips", out int hipsIndex)
								&& draft.Map.TryGetValue("lthigh", out int left)
								&& draft.Map.TryGetValue("rthigh", out int right)
									? Vector3.Distance(draft.Positions[index], draft.Positions[right])
									 < Vector3.Distance(draft.Positions[index], draft.Positions[left]) ? 2 : 1 : 0;
							buttons[i].GetComponentInChildren<TextMeshProUGUI>().text =
								(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
								+ ". " + HumanoidDetection.RoleName(HumanoidRoles[i]) + Environment.NewLine
								+ result.Names[index] + " (#" + index.ToString(System.Globalization.CultureInfo.InvariantCulture)
								+ ")" + (side == 0 ? "" : (side == 1 ? " - Left" : " - Right"))
								+ (parent < 0 ? "" : Environment.NewLine + draft.Names[parent] + " (#"
								+ parent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "), "
								+ Quaternion.Angle(result.Rotations[index], result.Rotations[parent])
									.ToString("0") + "°");
						}
					}
					// Save stays disabled until the map has at least as many entries as there are
					// roles.
					accept.interactable = draft.Map.Count >= HumanoidRoles.Length;
				}
				// Rows are spaced 29 units apart starting at 110; row 3, for example, sits at 197.
				for (int i = 0; i < HumanoidRoles.Length; i++)
				{
					// Copied per iteration so that each callback refers to its own row.
					int row = i;
					Button button = null;
					button = Button(mappingBody, "", 362f, 110 + i * (24f + 5f),
						516f, AnimatorRowHeight, () =>
						{
							// Clicking the row that is already selected, when its role is
							// assigned, clears the assignment instead of opening the chooser.
							if (selected == row && draft.Map.ContainsKey(HumanoidRoles[row]))
							{
								draft.Map.Remove(HumanoidRoles[row]);
								selected = -1;
								Refresh();
								accept.interactable = false;
								return;
							}
							selected = row;
							// The chooser opens with the current joint preselected, or -1 when the
							// role has none.
							SPTVFXChoiceMenu.ShowNested(button, "Assign " +
								HumanoidDetection.RoleName(HumanoidRoles[row]) + " joint",
								draft.Map.TryGetValue(HumanoidRoles[row],
									out int currentJoint) ? currentJoint : -1,
								ObjectState.JointOptions(draft.Names), joint =>
								{
									// A negative choice unassigns the role.
									if (joint < 0) draft.Map.Remove(HumanoidRoles[row]);
									else
									{
										// The loop runs over a copy of the map, because removing
										// entries from a Dictionary while enumerating it throws.
										// Any other role holding the chosen joint loses it, so
										// each joint maps to at most one role.
										foreach (KeyValuePair<string, int> pair
											in new Dictionary<string, int>(draft.Map))
											if (pair.Value == joint) draft.Map.Remove(pair.Key);
										draft.Map[HumanoidRoles[row]] = joint;
									}
									Refresh();
								}, button.transform);
						}, false, false);
					buttons.Add(button);
				}
				Button(mappingBody, "Swap left / right", 22f, 610f, 220f,
					28f, () =>
					{
						// Copies every public field except Map from the swapped result into the
						// draft by reflection. The current assignments are kept. Each press
						// derives the swapped data from the original result.
						System.Reflection.FieldInfo[] fields = typeof(HumanoidDetection.Result).GetFields();
						for (int i = 0; i < fields.Length; i++) if (fields[i].Name != "Map") fields[i].SetValue(draft,
							fields[i].GetValue(HumanoidDetection.ApplySwap(result)));
						Refresh();
					}, false, false);
				Button(mappingBody, "Cancel", 582f - 30f,
					600 + 10f, 156f, 28f, CloseHumanoidMapping, false, false);
				accept = Button(mappingBody, "Save mapping", 750f - 30f, 600 + 10f, 158f,
					28f, () =>
					{
						// reason holds the first failure; the loop stops as soon as one is set.
						string reason = draft.Map.Count < HumanoidRoles.Length
							? "A required humanoid bone is not assigned." : null;
						for (int i = 0; reason == null
							&& i < HumanoidRoles.Length; i++)
						{
							if (!draft.Map.TryGetValue(HumanoidRoles[i], out int index))
								continue;
							// Applies to roles whose names contain neither "_r" nor "_l", and only
							// when hips and both thighs are mapped. Such a joint is rejected when
							// its distances to the two thighs are approximately equal.
							if (HumanoidRoles[i].IndexOf("_r",
								StringComparison.OrdinalIgnoreCase) < 0
								&& HumanoidRoles[i].IndexOf("_l",
								StringComparison.OrdinalIgnoreCase) < 0
								&& draft.Map.TryGetValue("hips", out int hips)
								&& draft.Map.TryGetValue("lthigh", out int left)
								&& draft.Map.TryGetValue("rthigh", out int right))
							{
								float leftDistance = Vector3.Distance(draft.Positions[index],
									draft.Positions[right]);
								float rightDistance = Vector3.Distance(draft.Positions[index],
									draft.Positions[left]);
								if (Mathf.Approximately(leftDistance, rightDistance))
									reason = "A center bone is too close to left / right ambiguity.";
							}
							// Hips must be joint 0. Every other role needs a valid parent, and
							// head, neck and the spine (torso) must hang from neck, torso and hips
							// when those are mapped; limbs are left to the chain test below.
							int parent = index >= 0 && index < draft.Parents.Length
								? draft.Parents[index] : -1;
							// For example, if neck is joint 5 and head's parent is joint 4, the
							// head is rejected. If neck is unmapped, the head only needs a parent
							// inside the positions range.
							if ((HumanoidRoles[i] == "hips" && index != 0)
								|| (HumanoidRoles[i] != "hips" && (parent < 0
								|| parent >= draft.Positions.Length || ((HumanoidRoles[i] == "head"
									|| HumanoidRoles[i] == "neck" || HumanoidRoles[i] == "spine")
									&& draft.Map.TryGetValue(
									HumanoidRoles[i] == "head" ? "neck"
									: HumanoidRoles[i] == "neck" ? "torso" : "hips",
									out int expected) && parent != expected))))
								reason = "Saved parent relationship is invalid for this joint.";
							// Central roles skip the limb chain test.
							if (HumanoidRoles[i] == "hips"
								|| HumanoidRoles[i] == "torso"
								|| HumanoidRoles[i] == "neck"
								|| HumanoidRoles[i] == "head") continue;
							// A role ending in "shin" must find a child whose Slot is the matching
							// foot name, so "lshin" looks for "lfoot". Other limb roles accept any
							// child. When several children match, the one with the highest index
							// is used.
							string childName = HumanoidRoles[i].EndsWith("shin",
								StringComparison.OrdinalIgnoreCase) ? HumanoidRoles[i]
								.Substring(0, HumanoidRoles[i].Length - 4) + "foot" : null;
							int child = -1;
							for (int j = 0; j < draft.Parents.Length; j++)
								if (draft.Parents[j] == index && (childName == null
									|| HumanoidDetection.Slot(draft.Names[j])
									== childName)) child = j;
							// With no child, length is 0. The length test below then fails first,
							// so Positions[-1] is never read.
							float length = child < 0 ? 0f
								: Vector3.Distance(draft.Positions[index],
								draft.Positions[child]);
							// forward is the joint's local Z axis, taken from its rest rotation.
							Vector3 forward = (result.Rotations[index] * Vector3.forward).normalized;
							// The bone is rejected if it is shorter than 0.01, or if the direction
							// to its child is more than about 53° from forward (|cos| < 0.6).
							// Forward and backward alignment both pass.
							if (length < 0.01f || Mathf.Abs(Vector3.Dot(
								draft.Positions[child] - draft.Positions[index],
								forward) / length) < 0.6f)
								reason = "Saved bones form an unusable limb chain.";
						}
						// The mapping is saved and the continuation runs before the dialog is
						// destroyed.
						if (reason == null)
						{
							HumanoidDetection.SaveMapping(draft);
							next();
							CloseHumanoidMapping();
						}
						else
						{
							// The failure is shown in red in the explanation text, and the dialog
							// stays open.
							status.text = "Cannot accept - " + reason;
							status.color = Color.red;
						}
					}, false, false);
				accept.GetComponent<Image>().color = SPTVFXUITheme.Selected;
				// The first Refresh fills every row label and sets Save's initial state.
				Refresh();
				// Brings the dialog in front of the other panels.
				_humanoidMappingWindow.SetAsLastSibling();
			}
			/// <summary>
			/// Builds the panels once. They are all the same width, and the model clip, empty and
			/// motion panels overlap in the same space below a 30-unit tab strip.
			/// RefreshImportedAnimationEditor decides which of them is visible. The area starts
			/// hidden.
			/// </summary>
			private void BuildImportedAnimationEditor()
			{
				_importedAnimationArea = Top("Object animation", _worldEditorInspector,
					14f, 132f, WorkspaceInspectorWidth - 14f * 2f, 348f);
				_importedAnimationTabs = Top("Animation modes", _importedAnimationArea,
					0, 0f, WorkspaceInspectorWidth - 14f * 2f, 30f);
				_importedAnimationClipTab = Button(_importedAnimationTabs, "Model clips", 0f, 0f,
					252f, 28f, delegate{SetImportedAnimationMode(false);}, false, false);
				_importedAnimationMotionTab = Button(_importedAnimationTabs, "Object motion",
					260f, 0f, 252f, 28f, delegate{SetImportedAnimationMode(true);}, false, false);
				_importedMotionScrollPanel = Top("Object motion scroll", _importedAnimationArea,
					0f, 0f, WorkspaceInspectorWidth - 14f * 2f, 348f);
				Image(_importedMotionScrollPanel, new Color(0, 0, 0, 0), true);
				RectTransform viewport = StretchChild("Viewport", _importedMotionScrollPanel,
					0f, 0f, 0f, 0f);
				viewport.gameObject.AddComponent<RectMask2D>();
				RectTransform content = Top("Motion controls", viewport,
					0f, 0f, WorkspaceInspectorWidth - 14f * 2f, 342f);
				// A top-left pivot with a zero position keeps the top of the content aligned with
				// the top of the viewport.
				content.pivot = new Vector2(0f, 1f);
				content.anchoredPosition = Vector2.zero;
				// The existing motion inspector is moved into the scroll content, keeping its
				// local layout rather than its world position.
				_worldEditorMotionInspector.SetParent(content, false);
				SetPanelRect(_worldEditorMotionInspector, 0f, 0f, WorkspaceInspectorWidth - 14f * 2f,
					342f);
				// Scrolls vertically only, with no inertia and clamped at the ends. One wheel step
				// moves one row height.
				_importedMotionScroll =
					_importedMotionScrollPanel.gameObject.AddComponent<ScrollRect>();
				_importedMotionScroll.viewport = viewport;
				_importedMotionScroll.content = content;
				_importedMotionScroll.horizontal = false;
				_importedMotionScroll.vertical = true;
				_importedMotionScroll.inertia = false;
				_importedMotionScroll.scrollSensitivity = AnimatorRowHeight;
				_importedMotionScroll.movementType = ScrollRect.MovementType.Clamped;
				_importedAnimationClips = Top("Model clip playback", _importedAnimationArea,
					0f, 40f, WorkspaceInspectorWidth - 14f * 2f, 308f);
				Text("Clip", _importedAnimationClips, "MODEL CLIP", 9, FontStyle.Bold,
					Muted, 8f, 0, 496f, 18f);
				_importedAnimationClip = VehicleDropdown(_importedAnimationClips, "Imported clip",
					8f, 22f, 496f,
					index => EditImportedAnimation(playback =>
					{
						// Switching to a different clip drops Edits. Reselecting the same clip
						// keeps them.
						if (playback.ClipIndex != index)
							playback.Edits = null;
						playback.ClipIndex = index;
					}));
				_importedAnimationDuration = Text("Duration", _importedAnimationClips, "",
					10, FontStyle.Normal, Muted, 8f, 38 + 22f, 496f, 18f);
				_importedAnimationEnabled = Button(_importedAnimationClips, "Animation on",
					8f, 84f, 244f, 30f, () => EditImportedAnimation(playback =>
					playback.Enabled = !playback.Enabled), false, false);
				_importedAnimationLoop = Button(_importedAnimationClips, "Loop",
					260f, 84f, 244f, 30f, () => EditImportedAnimation(playback =>
					playback.Loop = !playback.Loop), false, false);
				// Speed accepts values from -16 to 16; start time and offset accept values from
				// -86400 to 86400.
				AddImportedAnimationNumber("Playback speed", 126f, -16f, 16f,
					playback => playback.Speed, (playback, value) => playback.Speed = value);
				Text("Speed unit", _importedAnimationClips, "×", 11, FontStyle.Normal,
					Muted, 340f, 126f, 30f, AnimatorRowHeight);
				AddImportedAnimationNumber("Timeline start (s)", 164f, -86400f, 86400f,
					playback => playback.StartTime,
					(playback, value) => playback.StartTime = value);
				// Sets the start time to the playhead, clamped to the same range the number field
				// accepts.
				Button(_importedAnimationClips, "At playhead", 348f, 164f,
					156f, AnimatorRowHeight,
					() => EditImportedAnimation(playback => playback.StartTime =
						Mathf.Clamp(_playhead, -86400f, 86400f)), false, false);
				AddImportedAnimationNumber("Clip offset (s)", 202f, -86400f, 86400f,
					playback => playback.Offset, (playback, value) => playback.Offset = value);
				TextMeshProUGUI timingHelp = Text("Timing help", _importedAnimationClips,
					"Playback follows the project playhead. Start sets when the clip begins; offset chooses its starting pose. Negative speed plays in reverse.",
					11, FontStyle.Normal, Muted, 8f, 276f, 496f, 30f);
				timingHelp.enableWordWrapping = true;
				Button(_importedAnimationClips, "Open animator", 8f, 238f,
					244f, 30f, OpenImportedAnimator, false, false);
				Button(_importedAnimationClips, "Add to timeline", 260f, 238f,
					244f, 30f, AddImportedSequenceClip, false, false);
				_importedAnimationEmpty = Top("No model clips", _importedAnimationArea,
					0f, 40f, WorkspaceInspectorWidth - 14f * 2f, 308f);
				Text("Title", _importedAnimationEmpty, "No animation clips in this import",
					14, FontStyle.Bold, TextColor, 8f, 14f, 496f, 28f);
				TextMeshProUGUI emptyClipsHelp = Text("Help", _importedAnimationEmpty,
					"If the source model contains animation, import it again with the current importer and place the new model. Older imports keep the data saved when they were imported.\n\nCheck the import report if clips are still missing.\n\nUse Object motion to animate the whole model.",
					12, FontStyle.Normal, TextColor, 8f, 56f, 496f, 226f);
				emptyClipsHelp.enableWordWrapping = true;
				// The sequence editor is built after the clip panels.
				BuildImportedSequenceEditor();
				_importedAnimationArea.gameObject.SetActive(false);
			}
			/// <summary>
			/// Builds a captioned number field and registers it for refresh. row.Displayed holds
			/// the last text written by code, and row.Selection holds the selection key captured
			/// when the field gains focus.
			/// </summary>
			private void AddImportedAnimationNumber(string label,
				float top, float minimum, float maximum,
				Func<ImportedModelPlayback, float> read,
				Action<ImportedModelPlayback, float> write)
			{
				TextMeshProUGUI caption = Text(label, _importedAnimationClips,
					label, 11, FontStyle.Normal, TextColor, 8f, top, 152f,
					AnimatorRowHeight);
				caption.alignment = TextAlignmentOptions.MidlineLeft;
				var input = BuildInspectorNumberInput(
					_importedAnimationClips, 168f, top, 164f);
				input.gameObject.name = label;
				ImportedAnimationNumber row = new()
				{
					Input = input, Minimum = minimum, Maximum = maximum,
					Read = read, Write = write
				};
				input.onSelect.AddListener(_ => row.Selection
					= SPTVFXWorldEditorController.GetSelectionParameters()?.Key);
				input.onEndEdit.AddListener(text =>
				{
					// The handler ignores end-edit events raised during a refresh, and text that
					// matches what was displayed.
					if (_importedAnimationSyncing || text == row.Displayed) return;
					string currentSelection
						= SPTVFXWorldEditorController.GetSelectionParameters()?.Key;
					// If the selection changed while the field had focus, the typed value is
					// discarded rather than written to the new object.
					if (row.Selection != null
						&& currentSelection != row.Selection)
					{
						UpdateWorldEditorInspector();
						return;
					}
					// Out-of-range input restores the displayed text and shows a notice. For
					// example, speed "20" reverts and shows "Playback speed must be between -16
					// and 16."
					if (!float.TryParse(text, System.Globalization.NumberStyles.Float,
						System.Globalization.CultureInfo.InvariantCulture, out float value)
						|| float.IsNaN(value) || float.IsInfinity(value)
						|| value < row.Minimum || value > row.Maximum)
					{
						input.SetTextWithoutNotify(row.Displayed ?? "");
						ShowEditorNotification(label + " must be between "
							+ row.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture)
							+ " and "
							+ row.Maximum.ToString(
								System.Globalization.CultureInfo.InvariantCulture) + ".", true);
						return;
					}
					EditImportedAnimation(playback => row.Write(playback, value));
				});
				_importedAnimationNumbers.Add(row);
			}
			/// <summary>
			/// Switching tabs rebuilds the inspector and the motion director window.
			/// </summary>
			private void SetImportedAnimationMode(bool objectMotion)
			{
				_importedAnimationObjectMotion = objectMotion;
				UpdateWorldEditorInspector();
				RefreshMotionDirectorWindow();
			}
			/// <summary>
			/// Does nothing during a refresh, or when no imported playback is selected. Otherwise
			/// the change is applied, written back to the selection, and the inspector is rebuilt.
			/// </summary>
			private void EditImportedAnimation(Action<ImportedModelPlayback> change)
			{
				if (_importedAnimationSyncing) return;
				SPTVFXWorldEditorController.ImportedAnimationSelection selection
					= SPTVFXWorldEditorController.GetSelectedImportedAnimation();
				ImportedModelPlayback playback = selection?.Playback;
				if (playback == null) return;
				change(playback);
				SPTVFXWorldEditorController.SetSelectedImportedAnimation(playback);
				UpdateWorldEditorInspector();
			}
			private void RefreshImportedAnimationEditor(
				SPTVFXWorldEditorController.SelectionParameters selection,
				DemoTimelineTrack objectTrack, bool changed)
			{
				if (_importedAnimationArea == null) return;
				// A new selection resets the view to the model clips tab and scrolls to the top (1
				// is the top).
				if (changed)
				{
					_importedAnimationObjectMotion = false;
					_importedMotionScroll.verticalNormalizedPosition = 1f;
				}
				// selected means a single selection whose object has an imported model root. keyed
				// means the object track has a drive. The area is visible on the motion tab for a
				// single selection that is either unkeyed or an imported model.
				bool selected = !selection.Multiple
					&& SPTVFXWorldEditorController.VisibilitySelection?.GetComponent<
					SPTVFXImportedModelRoot>() != null;
				bool keyed = objectTrack?.Drive != null;
				bool visible = _worldEditorInspectorMotionTab && !selection.Multiple
					&& (!keyed || selected);
				SPTVFXWorldEditorController.ImportedAnimationSelection active = visible
					? SPTVFXWorldEditorController.GetSelectedImportedAnimation() : null;
				bool animator = active?.Playback != null
					&& active.ClipNames != null && active.ClipNames.Length > 0;
				bool modelClips = selected && !_importedAnimationObjectMotion;
				_importedAnimationArea.gameObject.SetActive(visible);
				_importedAnimationTabs.gameObject.SetActive(selected);
				// Model clips mode shows the sequence panel when a sequence exists, the clip panel
				// when clips exist, and the empty notice otherwise. The object motion scroll panel
				// appears only outside model clips mode and only when the object is not keyed.
				bool sequenceVisible = modelClips && animator
					&& active.Playback.Sequence != null;
				_importedAnimationClips.gameObject.SetActive(modelClips && animator
					&& !sequenceVisible);
				_importedSequencePanel.gameObject.SetActive(sequenceVisible);
				_importedAnimationEmpty.gameObject.SetActive(modelClips && !animator);
				_importedMotionScrollPanel.gameObject.SetActive(visible && !modelClips
					&& !keyed);
				_worldEditorMotionInspector.gameObject.SetActive(visible && !modelClips
					&& !keyed);
				// When the tabs are shown, the motion panel starts 40 units down and is 308 tall;
				// otherwise it starts at 0 and is 348 tall.
				SetPanelRect(_importedMotionScrollPanel, 0f, selected ? 40f : 0f,
					WorkspaceInspectorWidth - 14f * 2f, selected ? 308f : 348f);
				// For keyed objects, the car inspector moves down to 172 when the tabbed area is
				// visible, and sits at 132 otherwise.
				if (keyed) SetPanelRect(_carObjectInspector, 14f,
					visible && selected ? 172f : 132f,
					WorkspaceInspectorWidth - 14f * 2f, 198f);
				if (selected && keyed)
				{
					_worldEditorMotionTabLabel.transform.parent.gameObject.SetActive(true);
					_carObjectInspector.gameObject.SetActive(!visible
						|| !modelClips);
					if (visible)
					{
						_worldEditorInspector.sizeDelta = new Vector2(
							_worldEditorInspector.sizeDelta.x, 564f);
						SetPanelRect(_worldEditorInspectorFooter, 0f, 488f,
							WorkspaceInspectorWidth, 66f);
						_worldEditorTransformTabLabel.color = TextColor;
					}
				}
				_importedAnimationClipTab.targetGraphic.color = modelClips
					? new Color(0.10f, 0.25f, 0.18f)
					: EditorControl;
				_importedAnimationMotionTab.targetGraphic.color = selected && !modelClips
					? new Color(0.10f, 0.25f, 0.18f)
					: EditorControl;
				_worldEditorMotionTabLabel.color = visible ? Accent : TextColor;
				_worldEditorFooterKey.GetComponentInChildren<TextMeshProUGUI>().text =
					modelClips ? "KEY MOTION" : "ADD / UPDATE KEY";
				// The remaining steps fill the clip panel, so they run only when it is the visible
				// mode.
				if (!visible || !modelClips) return;
				_worldEditorInspectorSpace.text = "IMPORTED MODEL  /  CLIP PLAYBACK";
				_worldEditorInspectorHint.text
					= animator ? "CLIP SETTINGS SAVE WITH THIS OBJECT. OBJECT MOTION USES KEYS."
					: "NO SAVED CLIPS  /  SEE THE IMPORT REPORT FOR DETAILS";
				if (!animator)
				{
					_worldEditorFooterKey.gameObject.SetActive(false);
					return;
				}
				if (sequenceVisible)
				{
					_worldEditorInspectorHint.text
						= "DRAG CLIPS ON THE TIMELINE. OVERLAP TO BLEND.";
					RefreshImportedSequenceEditor(active);
					return;
				}
				// Setting this flag stops the dropdown and number fields written below from being
				// taken as user edits. The finally block clears it even if filling throws.
				_importedAnimationSyncing = true;
				try
				{
					// A saved index outside the list is clamped; index 5 with 3 clips shows clip
					// 2.
					int clipIndex = Mathf.Clamp(active.Playback.ClipIndex, 0,
						active.ClipNames.Length - 1);
					// Blank clip names display as "Clip n", numbered from 1.
					string[] clipNames = active.ClipNames.Select((name, index) =>
						string.IsNullOrWhiteSpace(name)
						? "Clip " + (index + 1).ToString() : name).ToArray();
					SetVehicleChoices(_importedAnimationClip, clipNames, clipIndex);
					// A missing duration displays as 0.
					float selectedDuration = active.ClipDurations != null
						&& clipIndex < active.ClipDurations.Length
						? active.ClipDurations[clipIndex] : 0f;
					_importedAnimationDuration.text = selectedDuration
						.ToString("0.###",
						System.Globalization.CultureInfo.InvariantCulture)
						+ " s  ·  " + active.ClipNames.Length
						+ (active.ClipNames.Length == 1 ? " clip" : " clips");
					_importedAnimationEnabled.GetComponentInChildren<TextMeshProUGUI>()
						.text = active.Playback.Enabled
						? "Animation on" : "Animation off";
					_importedAnimationEnabled.targetGraphic.color =
						active.Playback.Enabled
						? new Color(0.10f, 0.25f, 0.18f)
						: EditorControl;
					_importedAnimationLoop.GetComponentInChildren<TextMeshProUGUI>()
						.text = active.Playback.Loop
						? "Loop" : "Once";
					foreach (ImportedAnimationNumber row in _importedAnimationNumbers)
					{
						// A focused field keeps the text being typed, unless the selection
						// changed.
						if (changed || !row.Input.isFocused)
						{
							row.Displayed = row.Read(active.Playback)
								.ToString("0.#####",
								System.Globalization.CultureInfo.InvariantCulture);
							row.Input.SetTextWithoutNotify(row.Displayed);
							row.Selection = selection.Key;
						}
					}
				}
				finally { _importedAnimationSyncing = false; }
			}
			/// <summary>
			/// Static entry point that goes through the running controller instance. It extends the
			/// project duration to the latest clip end across all imported lanes; the duration only
			/// grows, never shrinks. It then marks the workspace timeline dirty and resets the
			/// scene stamp.
			/// </summary>
			internal static void NotifyImportedAnimationChanged()
			{
				SPTVFXDemoController controller = _instance;
				if (controller == null) return;
				// DefaultIfEmpty(0) gives 0 when no lane has clips, so Max does not throw on an
				// empty sequence.
				float end = SPTVFXWorldEditorController.ImportedAnimationLanes()
					.SelectMany(selection => selection.Playback.Sequence ?? new())
					.Select(clip => clip.End).DefaultIfEmpty(0).Max();
				if (controller._project != null && end > controller._project.Duration)
				{
					controller._project.Duration = end;
					controller.MarkProjectEdited();
				}
				controller._workspaceTimelineDirty = true;
				controller._workspaceSceneStamp = int.MinValue;
			}
			/// <summary>
			/// Returns the remembered clip when the selection key is the same and that clip's Id is
			/// still in the sequence. Otherwise it returns the clip at the playhead. The result
			/// becomes the remembered clip. An empty or missing sequence gives null.
			/// </summary>
			private ImportedAnimationPlacement
				SelectedImportedSequenceClip(ImportedModelPlayback playback, string key)
			{
				if (playback?.Sequence == null || playback.Sequence.Count == 0) return null;
				ImportedAnimationPlacement clip = key == _importedSequenceSelectionKey
					? playback.Sequence.FirstOrDefault(value =>
					value.Id == _importedSequenceClipId) : null;
				if (clip == null)
				{
					ImportedAnimationPlacement[] ordered
						= ImportedAnimationSequenceData.Ordered(playback.Sequence);
					clip = ordered[ImportedAnimationSequenceData.At(ordered, _playhead)];
				}
				_importedSequenceSelectionKey = key;
				_importedSequenceClipId = clip.Id;
				return clip;
			}
			/// <summary>
			/// The new clip uses the source clip of the selected sequence clip, or the playback's
			/// own clip when there is no sequence. If Sequence is null, the first clip inherits the
			/// single-clip settings: start (not below 0), speed, loop and a copy of the edits.
			/// Later clips start at the latest end, with speed 1 and loop on. If the sequence
			/// exists but is empty, the new clip starts at the playhead.
			/// </summary>
			private void AddImportedSequenceClip()
			{
				SPTVFXWorldEditorController.ImportedAnimationSelection selection
					= SPTVFXWorldEditorController.GetSelectedImportedAnimation();
				if (selection == null) return;
				ImportedModelPlayback playback = selection.Playback;
				int clipIndex = (SelectedImportedSequenceClip(playback, selection.Key)
					?.ClipIndex) ?? playback.ClipIndex;
				float duration = selection.ClipDurations[clipIndex];
				bool first = playback.Sequence == null;
				ImportedAnimationPlacement clip = new()
				{
					ClipIndex = clipIndex, SourceOut = duration,
					Start = first ? Mathf.Max(0, playback.StartTime)
						: playback.Sequence.Select(value => value.End)
							.DefaultIfEmpty(_playhead).Max(),
					Speed = first ? playback.Speed : 1f, Loop = first ? playback.Loop : true,
					Edits = first ? playback.Edits?.Copy() : null
				};
				// Timeline length is the source duration divided by |speed|, with a minimum of
				// 1/120 s; a speed of 0 counts as 1. For example, 4 s at speed -2 gives 2 s.
				clip.Duration = Mathf.Max(1f / 120f, duration / (
					clip.Speed == 0 ? 1 : Mathf.Abs(clip.Speed)));
				// The offset moves the pose forward by the part of a negative start that was cut
				// off, and a reverse clip subtracts the duration. For example, start -3, speed 2,
				// offset 0.5 gives 6.5; speed -1 with a 4 s duration gives -6.5.
				if (first)
					clip.Offset = playback.Offset + Mathf.Max(0, -playback.StartTime)
						* clip.Speed - (clip.Speed < 0 ? duration : 0f);
				if (playback.Sequence == null)
					playback.Sequence = new();
				playback.Sequence.Add(clip);
				// The new clip is selected and its lane revealed only when the selection accepts
				// the updated playback.
				if (SPTVFXWorldEditorController.SetSelectedImportedAnimation(playback))
				{
					_importedSequenceSelectionKey = selection.Key;
					_importedSequenceClipId = clip.Id;
					UpdateWorldEditorInspector();
					RevealImportedSequenceLane(selection.Key);
				}
			}
			/// <summary>
			/// The action receives the selected clip, which can be null, and the whole playback.
			/// Validation runs after the action. Errors from either are shown as a notification.
			/// The inspector is rebuilt in every case.
			/// </summary>
			private void EditImportedSequence(
				Action<ImportedAnimationPlacement, ImportedModelPlayback> action)
			{
				if (_importedSequenceSyncing) return;
				SPTVFXWorldEditorController.ImportedAnimationSelection selection
					= SPTVFXWorldEditorController.GetSelectedImportedAnimation();
				if (selection == null) return;
				ImportedAnimationPlacement clip
					= SelectedImportedSequenceClip(selection.Playback, selection.Key);
				try
				{
					action(clip, selection.Playback);
					ImportedModelPlaybackData.Validate(selection.Playback,
						true);
					SPTVFXWorldEditorController.SetSelectedImportedAnimation(
						selection.Playback);
				}
				catch (Exception error)
				{
					ShowEditorNotification(error.Message, true);
				}
				UpdateWorldEditorInspector();
			}
			/// <summary>
			/// The copy gets a new 32-character hex Id, is placed after the latest clip end, and
			/// becomes the selected clip.
			/// </summary>
			private void DuplicateImportedSequenceClip()
			{
				EditImportedSequence((clip, playback) =>
				{
					if (clip == null) return;
					ImportedAnimationPlacement copy = clip.Copy();
					copy.Id = Guid.NewGuid().ToString("N");
					copy.Start = playback.Sequence.Max(value => value.End);
					playback.Sequence.Add(copy);
					_importedSequenceClipId = copy.Id;
				});
			}
			/// <summary>
			/// Once the clip is removed its Id no longer matches, so the next lookup selects the
			/// clip at the playhead.
			/// </summary>
			private void RemoveImportedSequenceClip()
			{
				EditImportedSequence((clip, playback) =>
				{
					if (clip != null) playback.Sequence.Remove(clip);
				});
			}
		}
	}
