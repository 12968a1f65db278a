/*
 * Lays out the animator workspace header and toolbar, builds the motion-guide and preview-range
 * controls, turns clip samples into on-screen ghost skeletons and a joint trail, and opens a paged
 * preset browser. The control callbacks flip flags, set _animatorMotionDirty and call
 * RefreshAnimatorMotionControls, which syncs labels and fields and marks the timeline dirty.
 * DrawAnimatorMotion then calls RebuildAnimatorMotionSamples when that flag is set, the rounded
 * playhead moved with ghosts on, or the selected joint changed. The rebuild reads world joint
 * positions from SampleAnimatorJointPositions, which evaluates the clip into its own matrices
 * rather than posing the scene actor. The preview range is kept with In strictly before Out inside
 * the clip.
 */
using System.Linq;

namespace QUADENIA.MELVERIO {
public sealed partial class SPTVFXDemoController : UnityEngine.MonoBehaviour {
/// <summary>
/// Places header controls at fixed pixel offsets, then flows the primary tools left to right and
/// wraps them into rows that fit viewportWidth. The Back and Save clip buttons are found by their
/// visible label text, and First throws if no header control has that label.
/// </summary>
private void LayoutAnimatorMenus(float width, float viewportWidth) {
                // Returns early until the menus exist, so layout can run before the workspace is
                // built.
                if (_animatorFileMenu == null) return;
                UnityEngine.RectTransform[] header = AnimatorHeaderControls().OfType<UnityEngine.RectTransform>().ToArray();
                SetPanelRect(header.First(c => ((UnityEngine.Component)c).GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == "Back"), 12, 8, 64, 28);
                SetPanelRect((UnityEngine.RectTransform)_animatorName.transform, 84, 8, AnimatorChannelWidth, 28);
                SetPanelRect((UnityEngine.RectTransform)_animatorFileMenu.transform, 312, 8, 68, 28);
                SetPanelRect(header.First(c => ((UnityEngine.Component)c).GetComponentInChildren<TMPro.TextMeshProUGUI>()?.text == "Save clip"), 388, 8, 92, 28);
                SetPanelRect(_animatorPlaceLabel.rectTransform.parent as UnityEngine.RectTransform, 488, 8, 122, 28);
                SetPanelRect(_animatorWorldLabel.transform.parent as UnityEngine.RectTransform, 618, 8, 146, 28);
                SetPanelRect((UnityEngine.RectTransform)_animatorHelpMenu.transform, 772, 8, 72, 28);
                SetPanelRect(_animatorStatus.rectTransform, 84, 40, 296, 20);
                // The persistence line starts at 388 and keeps a 16 px right margin, with a 250 px
                // minimum: width 1000 gives 596, width 500 gives 250.
                SetPanelRect(_animatorPersistence.rectTransform, 388, 40, UnityEngine.Mathf.Max(250, width - 404), 20);
                foreach (UnityEngine.RectTransform rect in header.Where(c => ((UnityEngine.Component)c).GetComponent<UnityEngine.UI.Button>() != null)) FitAnimatorLabel(rect);
                float x = 10, y = 8;
                // Widths are indexed by tool position, so this array needs at least as many
                // entries as _animatorPrimaryTools.
                float[] widths = { 82, 88, 86, 96, 118, 132, 108, 88 };
                for (int i = 0; i < _animatorPrimaryTools.Length; i++) {
                        float toolWidth = widths[i];
                        // Wraps when the tool would pass the 10 px right margin. The x > 10 test
                        // keeps a tool that is wider than the viewport on its own row instead of
                        // adding an empty one. With viewportWidth 400, the first four tools end at
                        // x 386, so the fifth (118 wide) moves to y 42.
                        if (x + toolWidth > viewportWidth - 10 && x > 10) { x = 10; y += 34; }
                        SetPanelRect(_animatorPrimaryTools[i], x, y, toolWidth, 28);
                        FitAnimatorLabel(_animatorPrimaryTools[i]);
                        x += toolWidth + 6;
                }
                // Toolbar height follows the last row: a single row (y 8) gives 88, two rows give
                // 122.
                _animatorToolbarHeight = y + 80;
                // The hover-joint line and the legend sit directly under the last tool row, so
                // they move down when the tools wrap.
                SetPanelRect(_animatorHoverJoint.rectTransform, 12, y + 34, UnityEngine.Mathf.Max(80, viewportWidth - 24), WorkspaceInspectorInset);
                SetPanelRect(_animatorMotionLegend.rectTransform, 12, y + 54, UnityEngine.Mathf.Max(80, viewportWidth - 24), WorkspaceInspectorInset);
                // Keeps the guide's anchored offset within plus or minus half the spare room
                // between window and guide. For an 800-wide window and a 200-wide guide that is
                // ±300; if the guide is larger than the window, Max(0) pins it at 0.
                UnityEngine.Vector2 maxGuide = (_animatorWindow.rect.size - _animatorGuide.sizeDelta) * 0.5f;
                UnityEngine.Vector2 guide = _animatorGuide.anchoredPosition;
                _animatorGuide.anchoredPosition = new UnityEngine.Vector2(
                    UnityEngine.Mathf.Clamp(guide.x, -UnityEngine.Mathf.Max(0, maxGuide.x), UnityEngine.Mathf.Max(0, maxGuide.x)),
                    UnityEngine.Mathf.Clamp(guide.y, -UnityEngine.Mathf.Max(0, maxGuide.y), UnityEngine.Mathf.Max(0, maxGuide.y))
                );
                // The subject line and the Navigation child share the viewport width minus 24,
                // with an 80 px minimum, matching the hover and legend rows above.
                _animatorSubject.rectTransform.sizeDelta = new UnityEngine.Vector2(UnityEngine.Mathf.Max(80, viewportWidth - 24), 22);
                ((UnityEngine.RectTransform)_animatorViewport.Find("Navigation")).sizeDelta = new UnityEngine.Vector2(UnityEngine.Mathf.Max(80, viewportWidth - 24), 20);
        }
/// <summary>
/// Stretches the first text label under rect, inactive ones included, to fill the control with zero
/// offsets, and resets its style to Normal. Controls without a label are left alone.
/// </summary>
private static void FitAnimatorLabel(UnityEngine.RectTransform rect) {
                TMPro.TextMeshProUGUI label = rect.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                if (label == null) return;
                label.rectTransform.anchorMin = UnityEngine.Vector2.zero;
                label.rectTransform.anchorMax = UnityEngine.Vector2.one;
                label.rectTransform.offsetMin = label.rectTransform.offsetMax = UnityEngine.Vector2.zero;
                label.fontStyle = TMPro.FontStyles.Normal;
        }
/// <summary>
/// Creates the motion-guide drawing layer, the ghost, trail and spacing toggles, and the legend in
/// the viewport. It also adds the loop-range controls to the timeline panel. Each callback changes
/// state, sets _animatorMotionDirty and refreshes the controls so labels and samples stay in step.
/// </summary>
private void BuildAnimatorMotion() {
                UnityEngine.RectTransform layer = StretchChild("Motion guides", _animatorViewport, 0, 0, 0, 0);
                // Sibling index 1 draws the guide layer just above the viewport's first child and
                // beneath the controls added after it.
                layer.SetSiblingIndex(1);
                _animatorMotionGraphic = layer.gameObject.AddComponent<PoseGizmoGraphic>();
                // Turning off raycasts lets clicks pass through the guides to the pose gizmos
                // underneath, as the ghost hint promises.
                _animatorMotionGraphic.raycastTarget = false;
                _animatorGhostLabel = AnimatorButton(_animatorViewport, "Ghost poses off", 440, 10, 136, () => {
                        _animatorGhosts = !_animatorGhosts;
                        _animatorMotionDirty = true;
                        RefreshAnimatorMotionControls();
                }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
                _animatorTrailLabel = AnimatorButton(_animatorViewport, "Joint trail off", 584, 10, 124, () => {
                        _animatorTrail = !_animatorTrail;
                        _animatorMotionDirty = true;
                        RefreshAnimatorMotionControls();
                }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
                UnityEngine.UI.Button spacingButton = AnimatorButton(_animatorViewport, "±5 f", 716, 10, 74, () => {
                        ShowWorkspaceChoices((UnityEngine.RectTransform)_animatorGhostSpacingLabel.transform.parent,new[] { "1 frame","5 frames","10 frames" },
                            value => {
                                // Takes the leading number of the chosen entry, so "10 frames"
                                // gives 10. Only the three listed strings reach this parse.
                                _animatorGhostSpacing = int.Parse(value.Split(' ')[0]);
                                _animatorMotionDirty = true;
                                RefreshAnimatorMotionControls();
                        });
                });
                _animatorGhostSpacingLabel = spacingButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                AnimatorHint(spacingButton.gameObject, "Choose ghost spacing: 1, 5 or 10 frames.");
                _animatorMotionLegend = Text("Motion guide legend", _animatorViewport, "", 11, UnityEngine.FontStyle.Normal, Muted, 12, 46, 820, 24);
                _animatorRangeLabel = AnimatorButton(_animatorTimelinePanel, "Loop range off", 1100, 86, 112, () => {
                        _animatorRangeEnabled = !_animatorRangeEnabled;
                        _animatorMotionDirty = true;
                        RefreshAnimatorMotionControls();
                }).GetComponentInChildren<TMPro.TextMeshProUGUI>();
                // In and Out use the playhead rounded to a whole frame. SetAnimatorRange rejects
                // values that would cross the other end.
                AnimatorButton(_animatorTimelinePanel, "In", 1218, 86, 48, () => SetAnimatorRange(UnityEngine.Mathf.RoundToInt(_animatorFrame), true));
                _animatorRangeInField = TextInput(_animatorTimelinePanel, "In", 1272, 86, 54, BoneCamRowHeight);
                AnimatorButton(_animatorTimelinePanel, "Out", 1334, 86, 48, () => SetAnimatorRange(UnityEngine.Mathf.RoundToInt(_animatorFrame), false));
                _animatorRangeOutField = TextInput(_animatorTimelinePanel, "Out", 1388, 86, 54, BoneCamRowHeight);
                // Text that does not parse is ignored, and the refresh rewrites the field with the
                // current stored value either way.
                _animatorRangeInField.onEndEdit.AddListener(t => { if (int.TryParse(t, out int value)) SetAnimatorRange(value, true); RefreshAnimatorMotionControls(); });
                _animatorRangeOutField.onEndEdit.AddListener(t => { if (int.TryParse(t, out int value)) SetAnimatorRange(value, false); RefreshAnimatorMotionControls(); });
                AnimatorButton(_animatorTimelinePanel, "From keys", 1452, 86, 112, () => {
                        // Needs keys at two or more distinct frames. Keys at frames 12, 12 and 40
                        // give a range of 12 to 40 and turn looping on, while keys only at frame
                        // 12 are refused.
                        if (_animatorSelectedKeys.Count < 2 || _animatorSelectedKeys.Min(k => k.Frame) == _animatorSelectedKeys.Max(k => k.Frame)) { _animatorStatus.text = "Select keys at two or more frames"; return; }
                        _animatorRangeIn = _animatorSelectedKeys.Min(k => k.Frame);
                        _animatorRangeOut = _animatorSelectedKeys.Max(k => k.Frame);
                        _animatorRangeEnabled = true;
                        _animatorMotionDirty = true;
                        RefreshAnimatorMotionControls();
                });
                AnimatorHint(_animatorGhostLabel.GetComponentInParent<UnityEngine.UI.Button>().gameObject, "Show the authored skeleton before (blue) and after (orange), at the chosen frame spacing. Guides do not change the actor or intercept clicks.");
                AnimatorHint(_animatorTrailLabel.GetComponentInParent<UnityEngine.UI.Button>().gameObject, "Show the selected body joint's path over the clip or loop range. Dots are evenly spaced in time; wider gaps mean faster motion.");
                AnimatorHint(_animatorRangeLabel.GetComponentInParent<UnityEngine.UI.Button>().gameObject, "Loop only the In–Out preview range. This does not trim the clip or change its saved playback settings.");
        }
/// <summary>
/// Restores the full-clip range (0 to Frames) with looping off, for example after another clip is
/// loaded.
/// </summary>
private void ResetAnimatorPreviewRange() {
                _animatorRangeIn = 0; _animatorRangeOut = _animatorClip.Frames; _animatorRangeEnabled = false;
                _animatorMotionDirty = true; RefreshAnimatorMotionControls();
        }
/// <summary>
/// Changes one end of the preview range only if frame lies within 0..Frames and stays on its side
/// of the other end. With In 10 and Out 30, setting Out to 10 is refused because Out must be
/// greater than In. On refusal the refresh puts the old values back into the fields.
/// </summary>
private void SetAnimatorRange(int frame, bool start) {
                if (frame < 0 || frame > _animatorClip.Frames || (start ? frame >= _animatorRangeOut : frame <= _animatorRangeIn)) {
                        _animatorStatus.text = "Preview In must be before Out, within the clip";
                        RefreshAnimatorMotionControls(); return;
                }
                if (start) _animatorRangeIn = frame; else _animatorRangeOut = frame;
                _animatorMotionDirty = true; RefreshAnimatorMotionControls();
        }
/// <summary>
/// Clamps the range, writes it to the fields and updates the toggle labels and button states. It
/// does nothing until the range fields and a clip exist.
/// </summary>
private void RefreshAnimatorMotionControls() {
                if (_animatorRangeInField == null || _animatorClip == null) return;
                // Out is clamped first so the In clamp can use it: with 60 frames, Out 80 becomes
                // 60 and then In 70 becomes 59, keeping In below Out.
                _animatorRangeOut = UnityEngine.Mathf.Clamp(_animatorRangeOut, 1, _animatorClip.Frames);
                _animatorRangeIn = UnityEngine.Mathf.Clamp(_animatorRangeIn, 0, _animatorRangeOut - 1);
                // Writes invariant-culture digits without raising the field's change events, so
                // updating the display does not run the listeners again.
                _animatorRangeInField.SetTextWithoutNotify(_animatorRangeIn.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _animatorRangeOutField.SetTextWithoutNotify(_animatorRangeOut.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _animatorRangeLabel.text = _animatorRangeEnabled ? "Loop range on" : "Loop range off";
                SetAnimatorButtonState(_animatorRangeLabel.GetComponentInParent<UnityEngine.UI.Button>(), _animatorRangeEnabled);
                // In the imported-animator view only the range controls are synced, while the
                // timeline is still marked for redraw.
                if (ImportedAnimatorOpen) {
                        _animatorTimelineDirty = true;
                        return;
                }
                _animatorGhostLabel.text = _animatorGhosts ? "Ghost poses on" : "Ghost poses off";
                _animatorGhostSpacingLabel.text = "±" + _animatorGhostSpacing + " f";
                _animatorTrailLabel.text = _animatorTrail ? "Joint trail on" : "Joint trail off";
                SetAnimatorButtonState(_animatorGhostLabel.GetComponentInParent<UnityEngine.UI.Button>(), _animatorGhosts);
                SetAnimatorButtonState(_animatorTrailLabel.GetComponentInParent<UnityEngine.UI.Button>(), _animatorTrail);
                _animatorTimelineDirty = true;
        }
/// <summary>
/// Returns world positions of the helper joints and the gizmo target at a fractional frame, without
/// touching scene transforms. Sampled bones are matched to transforms by path. World matrices are
/// built recursively as parent times local, using sampled local TRS where a bone was sampled and
/// the transform's current local values otherwise. Each transform's matrix is memoized for this
/// call.
/// </summary>
private System.Collections.Generic.Dictionary<UnityEngine.Transform, UnityEngine.Vector3> SampleAnimatorJointPositions(ActorAnimationEvaluation evaluation, float frame) {
                // The clip is sampled in seconds, so frame 30 at 30 fps samples time 1.0.
                evaluation.Sample(frame / _animatorClip.Fps);
                ReplayActor visual = AnimatorVisual.Actor;
                System.Collections.Generic.Dictionary<UnityEngine.Transform, DemoActorPoseBone> values = new System.Collections.Generic.Dictionary<UnityEngine.Transform, DemoActorPoseBone>();
                foreach (DemoActorPoseBone bone in evaluation.Pose.Bones) {
                        UnityEngine.Transform transform;
                        if (visual.BoneMap.TryGetValue(bone.Path, out transform) && transform != null) values[transform] = bone;
                }
                System.Collections.Generic.Dictionary<UnityEngine.Transform, UnityEngine.Matrix4x4> matrices = new System.Collections.Generic.Dictionary<UnityEngine.Transform, UnityEngine.Matrix4x4>();
                UnityEngine.Matrix4x4 Matrix(UnityEngine.Transform t) {
                        // A null parent ends the recursion with identity. Transforms under the
                        // proxy stop at its seeded matrix instead.
                        if (t == null) return UnityEngine.Matrix4x4.identity;
                        UnityEngine.Matrix4x4 cached; if (matrices.TryGetValue(t, out cached)) return cached;
                        UnityEngine.Matrix4x4 local; DemoActorPoseBone state;
                        local = values.TryGetValue(t, out state) ? UnityEngine.Matrix4x4.TRS((UnityEngine.Vector3)state.Position, (UnityEngine.Quaternion)state.Rotation, (UnityEngine.Vector3)state.Scale) : UnityEngine.Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
                        cached = Matrix(t.parent) * local; matrices[t] = cached; return cached;
                }
                // Seeds the proxy root with the pose's position and rotation, and with a scale
                // that swaps the draft scale for the pose scale. Lossy scale 2, draft scale 1 and
                // pose scale 1.5 give 3. The 0.0001 floor avoids dividing by zero.
                UnityEngine.Vector3 loadedScale = visual.Proxy.transform.lossyScale / UnityEngine.Mathf.Max(0.0001f,_poseDraft.Scale) * evaluation.Pose.Scale; matrices[visual.Proxy.transform] = UnityEngine.Matrix4x4.TRS((UnityEngine.Vector3)evaluation.Pose.Position, (UnityEngine.Quaternion)evaluation.Pose.Rotation, loadedScale);
                System.Collections.Generic.Dictionary<UnityEngine.Transform, UnityEngine.Vector3> joints = new System.Collections.Generic.Dictionary<UnityEngine.Transform, UnityEngine.Vector3>();
                // Both ends of each helper bone are stored so the ghost skeleton can draw every
                // helper segment.
                foreach (PoseHelper helper in _poseHelpers) {
                        if (helper.Bone != null) joints[helper.Bone] = Matrix(helper.Bone).MultiplyPoint3x4(UnityEngine.Vector3.zero);
                        if (helper.Parent != null) joints[helper.Parent] = Matrix(helper.Parent).MultiplyPoint3x4(UnityEngine.Vector3.zero);
                }
                UnityEngine.Transform target = PoseGizmoTarget(visual);
                if (target != null) joints[target] = Matrix(target).MultiplyPoint3x4(UnityEngine.Vector3.zero);
                return joints;
        }
/// <summary>
/// Recomputes the ghost segments on each call and recomputes the trail only when the motion state
/// is dirty or the selected joint changed. A playhead move alone does not resample the trail.
/// </summary>
private void RebuildAnimatorMotionSamples() {
                bool recalculateTrail = _animatorMotionDirty || _animatorMotionJoint != _animatorSelected;
                _animatorGhostLines.Clear(); _animatorGhostColors.Clear();
                if (recalculateTrail) _animatorTrailPoints.Clear();
                // One evaluation object is reused for every ghost and trail sample in this
                // rebuild.
                ActorAnimationEvaluation evaluation = new ActorAnimationEvaluation(_animatorClip, _animatorOrigin, AnimatorVisual.AnimatorRest);
                if (_animatorGhosts) foreach (int d in new[] { -1, 1 }) {
                        // Ghost frames are the playhead plus or minus the spacing, clamped to the
                        // clip: at frame 3 with spacing 5 they are 0 and 8. At frame 0 the earlier
                        // ghost clamps onto the playhead and is skipped.
                        int frame = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(_animatorFrame) + d * _animatorGhostSpacing, 0, _animatorClip.Frames);
                        if (frame == UnityEngine.Mathf.RoundToInt(_animatorFrame)) continue;
                        var joints = SampleAnimatorJointPositions(evaluation, frame);
                        foreach (PoseHelper helper in _poseHelpers) {
                                // Skips helpers whose ends were not sampled, so a missing bone
                                // drops one segment instead of failing the lookup.
                                if (helper.Bone == null || helper.Parent == null || !joints.ContainsKey(helper.Bone) || !joints.ContainsKey(helper.Parent)) continue;
                                _animatorGhostLines.Add(new[] { joints[helper.Bone], joints[helper.Parent] });
                                // Blue (translucent) marks the earlier pose and orange the later
                                // one, matching the legend text.
                                _animatorGhostColors.Add(d < 0 ? new UnityEngine.Color(0.25f, 0.72f, 1, 0.38f) : new UnityEngine.Color(1, 0.55f, 0.2f, 0.38f));
                        }
                }
                // No trail is sampled while a weapon is selected. The legend asks for a body joint
                // instead.
                if (recalculateTrail && _animatorTrail && !AnimatorWeaponSelected) {
                        const int samples = 48;
                        int start = _animatorRangeEnabled ? _animatorRangeIn : 0, end = _animatorRangeEnabled ? _animatorRangeOut : _animatorClip.Frames;
                        // Uses at most 48 segments, plus one extra sample for the end point. A
                        // 0..120 range gives 49 samples about 2.5 frames apart, and a 10..20 range
                        // gives 11 samples one frame apart. The Max(1, count) guard prevents
                        // dividing by zero when the range is empty.
                        int count = System.Math.Min(samples, end - start);
                        UnityEngine.Transform target = PoseGizmoTarget(AnimatorVisual.Actor);
                        for (int i = 0; i <= count; i++) {
                                var joints = SampleAnimatorJointPositions(evaluation, UnityEngine.Mathf.Lerp(start, end, i / (float)System.Math.Max(1,count)));
                                UnityEngine.Vector3 point;
                                if (target != null && joints.TryGetValue(target, out point)) _animatorTrailPoints.Add(point);
                        }
                }
                // Records the rounded playhead and the joint these samples belong to, which
                // DrawAnimatorMotion compares to detect stale samples.
                _animatorMotionDirty = false; _animatorGhostFrame = UnityEngine.Mathf.RoundToInt(_animatorFrame); _animatorMotionJoint = _animatorSelected;
        }
/// <summary>
/// Redraws the guide graphic each call. Guides are hidden while an overlay or a confirmation is
/// open, or when both guides are off. Samples are rebuilt only when stale, and each 3D point is
/// projected through the animator camera.
/// </summary>
private void DrawAnimatorMotion() {
                if (_animatorMotionGraphic == null) return;
                _animatorMotionGraphic.Clear();
                bool shown = !SPTMVMUI.IsOverlayOpen && !WorkspaceConfirmationOpen && (_animatorGhosts || _animatorTrail);
                // The legend is empty when guides are hidden. Otherwise it combines the ghost
                // note, the trail note, and a contacts suffix whenever the clip has contacts.
                _animatorMotionLegend.text = !shown ? "" : (_animatorGhosts ? "Blue: previous pose  ·  Orange: next pose (±" + _animatorGhostSpacing + " f)   " : "") + (_animatorTrail ? (AnimatorWeaponSelected ? "Select a body joint for its trail" : "Yellow: joint trail · evenly timed dots") : "") + (_animatorClip.Contacts?.Count > 0 ? " · Before contacts" : "");
                if (shown) {
                        // && binds before ||, so this rebuilds when the state is dirty, when
                        // ghosts are on and the rounded playhead moved, or when the selected joint
                        // changed.
                        if (_animatorMotionDirty || (_animatorGhosts && _animatorGhostFrame != UnityEngine.Mathf.RoundToInt(_animatorFrame) || _animatorMotionJoint != _animatorSelected)) RebuildAnimatorMotionSamples();
                        for (int i = 0; i < _animatorGhostLines.Count; i++) {
                                UnityEngine.Vector3[] points = _animatorGhostLines[i];
                                UnityEngine.Vector2 a, b;
                                // A segment is drawn only if both ends project to the screen.
                                if (PoseScreen(_animatorCamera, points[0], out a) && PoseScreen(_animatorCamera, points[1], out b)) _animatorMotionGraphic.Line(a, b, _animatorGhostColors[i], 2);
                        }
                        for (int i = 0; i < _animatorTrailPoints.Count; i++) {
                                UnityEngine.Vector2 point;
                                if (!PoseScreen(_animatorCamera, _animatorTrailPoints[i], out point)) continue;
                                UnityEngine.Vector2 previous;
                                // A dot links back to its predecessor only when that point also
                                // projected, so points behind the camera break the trail instead
                                // of bridging it.
                                if (i > 0 && PoseScreen(_animatorCamera, _animatorTrailPoints[i - 1], out previous)) _animatorMotionGraphic.Line(point, previous, new UnityEngine.Color(1, 0.83f, 0.3f, 0.7f), 2);
                                _animatorMotionGraphic.Circle(point, 2.5f, new UnityEngine.Color(1, 0.83f, 0.3f, 0.85f), 2f, -1);
                        }
                }
                // Contact targets are drawn on right tab 4 even when the motion guides are off,
                // because they share this graphic.
                if (!SPTMVMUI.IsOverlayOpen && !WorkspaceConfirmationOpen && _animatorRightTab == 4) DrawAnimatorContactTargets();
                // Flags the graphic's mesh for a rebuild so the new lines and circles appear.
                _animatorMotionGraphic.SetVerticesDirty();
        }
/// <summary>
/// Opens the native preset browser over the library panel, building it on first use and reusing it
/// afterwards. It does nothing if the animator is closed or busy, and it ends any pose drag and
/// stops playback first.
/// </summary>
private void OpenAnimatorNativePresets() {
                if (!_animatorOpen || _animatorBusy) return;
                EndPoseManipulation();
                _animatorPlaying = false;
                if (_animatorNativePanel == null) {
                        _animatorNativePanel = StretchChild("Native animation presets", _animatorLibraryPanel, 0, 0, 0, 0);
                        UnityEngine.Color backing = EditorPanel;
                        // Forces the backing opaque so the saved-clip list underneath does not
                        // show through.
                        backing.a = 1;
                        Image(_animatorNativePanel, backing, true);
                        AnimatorButton(_animatorNativePanel, "Saved clips", 0, 0, 116, () => _animatorNativePanel.gameObject.SetActive(false));
                        Text("Native presets heading", _animatorNativePanel, "Native body animations", 12, UnityEngine.FontStyle.Bold, TextColor, 128, 3, 302, AnimatorRowHeight);
                        _animatorNativeSearch = TextInput(_animatorNativePanel, "Search idle, walk, aim…", 0, 40, 330, 28);
                        // Editing the search jumps back to the first page of matches.
                        _animatorNativeSearch.onValueChanged.AddListener(_ => { _animatorNativeOffset = 0; RefreshAnimatorNativePresets(); });
                        _animatorNativeLoad = AnimatorButton(_animatorNativePanel, "Load", 338, 40, 96, LoadPoseAnimationCatalog);
                        // Eight fixed result rows, each mapped to the match at the current offset
                        // plus its row. The row copy gives each click handler its own index.
                        for (int i = 0; i < 8; i++) {
                                int row = i;
                                UnityEngine.UI.Button result = AnimatorButton(_animatorNativePanel, "", 0, 80 + i * 31, 434, () => {
                                        int index = _animatorNativeOffset + row;
                                        // Rows past the end of the match list ignore clicks.
                                        if (index < _animatorNativeMatches.Count) {
                                                _animatorNativeSelection = _animatorNativeMatches[index];
                                                RefreshAnimatorNativePresets();
                                        }
                                });
                                TMPro.TextMeshProUGUI label = result.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                                label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                                label.margin = new UnityEngine.Vector4(8, 0, 8, 0);
                                label.enableWordWrapping = false; label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                                _animatorNativeRows.Add(result);
                        }
                        _animatorNativePage = Text("Preset page", _animatorNativePanel, "", 11, UnityEngine.FontStyle.Normal, Muted, 0, 336, AnimatorChannelWidth, AnimatorRowHeight);
                        // Previous and Next move the offset by one page of eight rows before
                        // refreshing.
                        AnimatorButton(_animatorNativePanel, "Previous", 230, 332, 96, () => { _animatorNativeOffset -= 8; RefreshAnimatorNativePresets(); });
                        AnimatorButton(_animatorNativePanel, "Next", 338, 332, 96, () => { _animatorNativeOffset += 8; RefreshAnimatorNativePresets(); });
                        _animatorNativeInfo = Text("Preset insertion", _animatorNativePanel, "", 11, UnityEngine.FontStyle.Normal, Muted, 0, 375, 434, 66);
                        _animatorNativeInsert = AnimatorButton(_animatorNativePanel, "Insert at playhead", 0, 452, 202, InsertAnimatorNativePreset);
                        AnimatorHint(_animatorNativeInsert.gameObject, "Creates editable body keys at the current frame. Replaces body keys inside that range. Equipment, contacts, root motion and keys outside it stay. Undo restores the previous animation.");
                        Text("Native preview help", _animatorNativePanel, "Then Play or scrub to preview.\nCtrl+Z restores your previous motion.", 11, UnityEngine.FontStyle.Normal, Muted, 214, 450, AnimatorChannelWidth, 38);
                }
                SetAnimatorRightTab(2);
                // Making it the last sibling draws the panel above the library contents each time
                // it opens.
                _animatorNativePanel.gameObject.SetActive(true); _animatorNativePanel.SetAsLastSibling();
                RefreshAnimatorNativePresets();
                // For the "tarkov-humanoid" rig the catalog loads right away, and the list is
                // refreshed before and after that load.
                if (ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance) == "tarkov-humanoid") LoadPoseAnimationCatalog();
                RefreshAnimatorNativePresets();
        }
}
}
