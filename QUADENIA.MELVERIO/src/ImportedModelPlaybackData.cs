/*
 * Holds several pieces of imported-model support. Static helpers clone, range-check, time-shift
 * and sample imported animation playback settings. A component on an imported model's root holds
 * an asset lease while it exists. A rig reader loads and bounds-checks a four-wheel vehicle
 * description and its wheel part groups. A second component keeps keyboard focus inside a UI
 * scope, adding Tab cycling, arrow-key adjustment, Enter activation and an outline on the focused
 * control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    internal static class ImportedModelPlaybackData
    {
        internal const int MaximumClips = 64;
        /// <summary>
        /// Twenty-four hours in seconds (86400); start times and offsets must stay within plus or
        /// minus this.
        /// </summary>
        internal const float MaximumTime = 24f * 60f * 60f;

        internal static ImportedModelPlayback Clone(ImportedModelPlayback value) {
            if (value == null) return null;
            return new ImportedModelPlayback {
                Enabled = value.Enabled, ClipIndex = value.ClipIndex, Loop = value.Loop,
                Speed = value.Speed, StartTime = value.StartTime, Offset = value.Offset,
                Edits = value.Edits?.Copy(), MotionNode = value.MotionNode,
                Sequence = value.Sequence?.Select(c => c.Copy()).ToList()
            };
        }

        /// <summary>
        /// Throws rather than clamping. With includeEdits false, only clip index, speed, start and
        /// offset are checked, which is all TimeAt needs. The edits must name the same source clip
        /// as ClipIndex.
        /// </summary>
        internal static void Validate(ImportedModelPlayback value, bool includeEdits = true) {
            if (value == null) return;
            if (value.ClipIndex < 0 || value.ClipIndex >= MaximumClips || !Range(value.Speed, -16f, 16f)
                || !Range(value.StartTime, -MaximumTime, MaximumTime) || !Range(value.Offset, -MaximumTime, MaximumTime))
                throw new InvalidDataException("Invalid imported animation clip, speed or timing.");
            if (!includeEdits) return;
            ImportedAnimationEdits.Validate(value.Edits);
            ImportedAnimationSequenceData.Validate(value.Sequence);
            if (value.MotionNode < -1 || value.MotionNode >= 2048)
                throw new InvalidDataException("Invalid animation motion node.");
            if (value.Edits != null && value.Edits.SourceClip != value.ClipIndex)
                throw new InvalidDataException("Animation edits belong to another source clip.");
        }

        /// <summary>
        /// Moves the playback start and every sequence placement start by delta. The result is
        /// built on a clone, so the caller's object keeps its own StartTime. Validation runs both
        /// before and after the shift.
        /// </summary>
        internal static ImportedModelPlayback ShiftStart(ImportedModelPlayback value, float delta) {
            if (value == null) return null;
            Validate(value);
            if (!Finite(delta)) throw new InvalidDataException("Invalid imported animation placement time.");
            // The sum is formed in double so an out-of-range result is caught by the check below
            // and is not lost to float rounding.
            double start = (double)value.StartTime + delta;
            if (start < -MaximumTime || start > MaximumTime)
                throw new InvalidDataException("Imported animation placement exceeds the supported timeline range.");
            ImportedModelPlayback result = Clone(value);
            result.StartTime = (float)start;
            if (result.Sequence != null)
                foreach (ImportedAnimationPlacement placement in result.Sequence) placement.Start += delta;
            Validate(result);
            return result;
        }

        /// <summary>
        /// Maps a timeline playhead to a time inside a clip of the given length. Time before
        /// StartTime counts as zero elapsed. A null value behaves as a looping clip at speed 1 with
        /// no offset.
        /// </summary>
        internal static float TimeAt(ImportedModelPlayback value, float duration, float playhead) {
            Validate(value, false);
            if (!Finite(duration) || !Finite(playhead))
                throw new InvalidDataException("Invalid imported animation sample time.");
            if (duration <= 0f) return 0f;
            double elapsed = Math.Max(0.0, (double)playhead - (value?.StartTime ?? 0f));
            double raw = (value?.Offset ?? 0f) + elapsed * (value?.Speed ?? 1f);
            // Non-looping playback clamps to [0, duration]. Example: StartTime 2, Offset 0.5,
            // Speed 2, playhead 5 gives elapsed 3 and raw 6.5, which clamps to 3 when duration is
            // 3.
            if (value != null && !value.Loop) return (float)Math.Max(0.0, Math.Min(duration, raw));
            // Looping wraps into [0, duration). In the same example raw 6.5 becomes 0.5. With a
            // negative speed, a raw value of -1 becomes 2.
            double wrapped = raw % duration;
            float result = (float)(wrapped < 0.0 ? wrapped + duration : wrapped);
            // Float rounding of a wrapped value can land exactly on duration, so that case maps
            // back to 0.
            return result >= duration ? 0f : result;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool Range(float value, float minimum, float maximum) =>
            Finite(value) && value >= minimum && value <= maximum;
    }
    /// <summary>
    /// Marks the root of an instantiated imported model and keeps its asset retained through a
    /// lease while the object lives.
    /// </summary>
    internal sealed class SPTVFXImportedModelRoot : MonoBehaviour {
        public bool Textured, IsDriveable;
        public string ModelId;
        internal DriveCollisionGeometry Collision;
        internal IDisposable AssetLease;

        private void OnEnable() {
            // The lease is taken only once, so disabling and re-enabling does not retain the model
            // again. It is released only in OnDestroy.
            if (AssetLease == null) AssetLease = SPTVFXWorldEditorController.RetainImportedModel(ModelId);
        }

        private void OnDestroy() {
            AssetLease?.Dispose();
            AssetLease = null;
        }

        /// <summary>
        /// Returns the model root above a part only when that root is driveable and active in the
        /// hierarchy. Otherwise, including for a destroyed or null part, it returns null.
        /// </summary>
        internal static Transform DriveableRoot(Transform part) {
            SPTVFXImportedModelRoot root = part ? part.GetComponentInParent<SPTVFXImportedModelRoot>() : null;
            return root != null && root.IsDriveable && root.gameObject.activeInHierarchy ? root.transform : null;
        }
    }
    internal sealed class ImportedVehicleWheel { public string Id { get; set; } public DemoVector3 Center { get; set; } public DemoVector3 Axis { get; set; } = (DemoVector3)Vector3.right; public float Radius { get; set; } public bool Steering { get; set; } }
    internal sealed class ImportedVehicleRig {
        public int FormatVersion { get; set; }
        public ImportedVehicleWheel[] Wheels { get; set; }
        public SteeringDefinition SteeringWheel { get; set; }
        public DemoVector3? Cockpit { get; set; }
        public VehicleDriverSetup Driver { get; set; }
        internal sealed class SteeringDefinition { public DemoVector3 Center { get; set; } public DemoVector3 Axis { get; set; } public float Ratio { get; set; } }
        /// <summary>
        /// Returns null when vehicle.json or vehicle.sptmesh is absent from the directory.
        /// Otherwise it throws on bad data. Metadata is capped at 64 KiB, the format version must
        /// be 1, and exactly four wheels must appear in the order fl, fr, rl, rr.
        /// </summary>
        internal static ImportedVehicleRig Read(string directory) {
            string file = Path.Combine(directory, "vehicle.json");
            if (!ModelAssetFiles.Exists(file) || !ModelAssetFiles.Exists(Path.Combine(directory, "vehicle.sptmesh"))) return null;
            if (ModelAssetFiles.Length(file) > 65536) throw new InvalidDataException("Vehicle rig metadata is too large.");
            ImportedVehicleRig rig = JsonConvert.DeserializeObject<ImportedVehicleRig>(ModelAssetFiles.ReadAllText(file));
            string[] ids = { "fl", "fr", "rl", "rr" };
            if (rig?.FormatVersion != 1 || rig.Wheels?.Length != 4)
                throw new InvalidDataException("Vehicle rig needs four wheels.");
            for (int i = 0; i < 4; i++) {
                ImportedVehicleWheel wheel = rig.Wheels[i];
                // Each axis must be unit length, with squared magnitude within 0.001 of 1. The
                // radius must lie in 0.02 to 3, and the center within 10 on X and Y and 30 on Z.
                if (wheel == null || wheel.Id != ids[i] || !SPTVFXDemoController.FinitePoseVector((Vector3)wheel.Center)
                    || !SPTVFXDemoController.FinitePoseVector((Vector3)wheel.Axis)
                    || Math.Abs(((Vector3)wheel.Axis).sqrMagnitude - 1f) > .001f || !RouteMotionData.Finite(wheel.Radius)
                    || wheel.Radius < .02f || wheel.Radius > 3f || Math.Abs(wheel.Center.X) > 10 || Math.Abs(wheel.Center.Y) > 10 || Math.Abs(wheel.Center.Z) > 30)
                    throw new InvalidDataException("Invalid vehicle wheel definition.");
            }
            // The cockpit and steering wheel are optional. When present, each must sit inside the
            // interior box, and the steering ratio must lie between 1 and 30.
            if (rig.Cockpit.HasValue && !ValidInteriorPoint(rig.Cockpit.Value)) throw new InvalidDataException("Invalid cockpit position.");
            if (rig.SteeringWheel != null && (!ValidInteriorPoint(rig.SteeringWheel.Center)
                || !SPTVFXDemoController.FinitePoseVector((Vector3)rig.SteeringWheel.Axis)
                || Math.Abs(((Vector3)rig.SteeringWheel.Axis).sqrMagnitude - 1f) > .001f
                || !RouteMotionData.Finite(rig.SteeringWheel.Ratio) || rig.SteeringWheel.Ratio < 1f || rig.SteeringWheel.Ratio > 30f))
                throw new InvalidDataException("Invalid steering wheel definition.");
            VehicleDriverData.Validate(rig.Driver);
            return rig;
        }
        /// <summary>
        /// Interior box with strict bounds: below 5 on X and Y and below 10 on Z.
        /// </summary>
        private static bool ValidInteriorPoint(DemoVector3 p) => SPTVFXDemoController.FinitePoseVector((Vector3)p) && Math.Abs(p.X) < 5 && Math.Abs(p.Y) < 5 && Math.Abs(p.Z) < 10;
        /// <summary>
        /// The group name is the text before the first "::", so "wheel-fl::tire" belongs to
        /// "wheel-fl". The "-fixed" groups are accepted but do not count toward the four required
        /// wheel groups.
        /// </summary>
        internal static void ValidateParts(SPTVFXImportedModelData model) {
            HashSet<string> bases = new HashSet<string>(StringComparer.Ordinal);
            foreach (SPTVFXImportedModelData.Part part in model.Parts)
                if (part.Name.StartsWith("wheel-", StringComparison.Ordinal)) {
                    string groupName = part.Name.Split(new[] { "::" }, StringSplitOptions.None)[0];
                    if (groupName != "wheel-fl" && groupName != "wheel-fr" && groupName != "wheel-rl" && groupName != "wheel-rr"
                        && groupName != "wheel-fl-fixed" && groupName != "wheel-fr-fixed"
                        && groupName != "wheel-rl-fixed" && groupName != "wheel-rr-fixed")
                        throw new InvalidDataException("Unknown wheel part group.");
                    bases.Add(groupName);
                }
            foreach (string id in new[] { "fl", "fr", "rl", "rr" })
                if (!bases.Contains("wheel-" + id)) throw new InvalidDataException("Vehicle is missing wheel geometry.");
        }
    }
    /// <summary>
    /// Keeps EventSystem selection confined to the current Scope, or to the topmost modal inside
    /// it, and drives controls from the keyboard once this instance owns it.
    /// </summary>
    internal sealed class SPTVFXKeyboardFocus : MonoBehaviour {
        internal Func<Transform> Scope;
        internal Action Commands;
        private Transform _lastScope;
        private Selectable _lastFocus;
        /// <summary>
        /// Only one instance owns the keyboard at a time. Ownership is gained by Tab navigation and
        /// released by a left click or by Clear.
        /// </summary>
        private static SPTVFXKeyboardFocus _keyboardOwner;
        internal static bool OwnsKeyboard => _keyboardOwner != null && _keyboardOwner._lastScope != null && _keyboardOwner._lastScope.gameObject.activeInHierarchy;

        private void LateUpdate() {
            Transform scope = Scope?.Invoke();
            EventSystem events = EventSystem.current;
            if (scope == null || !scope.gameObject.activeInHierarchy || events == null) {
                Clear();
                return;
            }
            // The last matching transform in depth-first order wins, so a later modal, choice menu
            // or "Confirmation" panel narrows the scope over earlier ones.
            RectTransform modal = scope.GetComponentsInChildren<RectTransform>(false).LastOrDefault(t =>
                t.GetComponent<SPTVFXChoiceMenu>() != null
                || (t.GetComponent<Selectable>() == null && (t.name.EndsWith("Modal") || t.name == "Confirmation")));
            if (modal != null) scope = modal;
            if (_lastScope != scope) {
                // On a scope change, the old highlight is cleared. The current selection survives
                // only if it already lies inside the new scope.
                var active = events.currentSelectedGameObject; Clear(active == null || !active.transform.IsChildOf(scope)); _lastScope = scope;
            }
            GameObject current = events.currentSelectedGameObject;
            // A selection that is inactive or outside the scope is dropped, so keys never act on a
            // control the user cannot see.
            if (current != null && (!current.activeInHierarchy || !current.transform.IsChildOf(scope))) {
                events.SetSelectedGameObject(null); current = null;
            }
            if (Input.GetKeyDown(KeyCode.Tab)) {
                MoveFocus(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)); return;
            }
            if (Input.GetMouseButtonDown(0) && _keyboardOwner == this) _keyboardOwner = null;
            if (_keyboardOwner == this && !EditorTextInput.OwnsKeyboard && current != null) {
                Commands?.Invoke();
                int adjust = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
                Slider slider = current.GetComponent<Slider>();
                // Arrow keys step a whole-number slider by 1 and any other slider by 1% of its
                // range; a 0 to 50 slider moves 0.5. Scrollbars step 0.1.
                if (adjust != 0 && slider != null) slider.value += adjust * (slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) / 100f);
                Scrollbar scrollbar = current.GetComponent<Scrollbar>();
                if (adjust != 0 && scrollbar != null) scrollbar.value += adjust * .1f;
            }
            // Enter activates only when the EventSystem is not sending its own navigation events
            // and no editor text input holds the keyboard. Buttons are clicked and toggles are
            // flipped.
            if (!events.sendNavigationEvents && !EditorTextInput.OwnsKeyboard && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && current != null)
            { Button button = current.GetComponent<Button>(); if (button != null && button.IsInteractable()) button.onClick.Invoke();
                Toggle toggle = current.GetComponent<Toggle>(); if (toggle != null && toggle.IsInteractable()) toggle.isOn = !toggle.isOn; }
            Selectable focus = events.currentSelectedGameObject?.GetComponent<Selectable>();
            if (focus != _lastFocus) { if (_lastFocus != null) Mark(_lastFocus, false); _lastFocus = focus; }
            if (_lastFocus != null) Mark(_lastFocus, true);
        }

        /// <summary>
        /// Cycles through visible, interactable tab stops. Controls under a hidden or
        /// non-interactive CanvasGroup, and entries named "Choice menu", are skipped.
        /// </summary>
        internal void MoveFocus(bool reverse) {
            Transform scope = _lastScope;
            EventSystem events = EventSystem.current;
            if (scope == null || events == null) return;
            var controls = scope.GetComponentsInChildren<Selectable>(false)
                .Where(s => s.name != "Choice menu"
                    && (s.GetComponentInParent<SPTVFXNavigationTree>()?.IsTabStop(s) ?? true)
                    && s.IsInteractable() && s.gameObject.activeInHierarchy
                    && s.GetComponentsInParent<CanvasGroup>().All(g => g.interactable && g.blocksRaycasts && g.alpha > .01f))
                .ToArray();
            if (controls.Length == 0) return;
            int index = Array.FindIndex(controls, s => s.gameObject == events.currentSelectedGameObject);
            // With nothing selected, forward starts at the first control and reverse at the last.
            // Otherwise the index wraps; with 5 controls, reverse from 0 gives (0 - 1 + 5) % 5 =
            // 4.
            index = index < 0 ? (reverse ? controls.Length - 1 : 0)
                : (index + (reverse ? -1 : 1) + controls.Length) % controls.Length;
            if (_lastFocus != null) Mark(_lastFocus, false);
            _lastFocus = controls[index]; _keyboardOwner = this;
            Reveal((RectTransform)_lastFocus.transform);
            events.SetSelectedGameObject(_lastFocus.gameObject); Mark(_lastFocus, true);
            TMP_InputField input = _lastFocus as TMP_InputField;
            if (input != null) input.ActivateInputField();
        }

        /// <summary>
        /// Scrolls every enclosing ScrollRect just far enough to bring the control into its
        /// viewport. Corners 0 and 2 are the bottom-left and top-right. A top edge at 120 against a
        /// viewport top of 100 shifts the content position by -20.
        /// </summary>
        private static void Reveal(RectTransform rect) {
            foreach (ScrollRect parent in rect.GetComponentsInParent<ScrollRect>()) {
                if (parent.content == null || parent.viewport == null || !rect.IsChildOf(parent.content)) continue;
                Vector3[] corners = new Vector3[4]; rect.GetWorldCorners(corners);
                Vector3 low = parent.viewport.InverseTransformPoint(corners[0]), high = parent.viewport.InverseTransformPoint(corners[2]);
                Rect bounds = parent.viewport.rect; Vector2 position = parent.content.anchoredPosition;
                if (parent.vertical) position.y += high.y > bounds.yMax ? bounds.yMax - high.y : low.y < bounds.yMin ? bounds.yMin - low.y : 0f;
                if (parent.horizontal) position.x += low.x < bounds.xMin ? bounds.xMin - low.x : high.x > bounds.xMax ? bounds.xMax - high.x : 0f;
                parent.StopMovement(); parent.content.anchoredPosition = position;
            }
        }

        /// <summary>
        /// The Outline is added lazily, only when highlighting, and afterwards just toggled on or
        /// off.
        /// </summary>
        private static void Mark(Selectable control, bool on) {
            Outline outline = control.GetComponent<Outline>();
            if (outline == null && on) { outline = control.gameObject.AddComponent<Outline>(); outline.effectDistance = new Vector2(1f, -1f); }
            if (outline != null) { outline.effectColor = SPTVFXUITheme.Accent; outline.enabled = on; }
        }
        /// <summary>
        /// Clears the highlight, scope and ownership. It deselects only when the selected object
        /// lies inside the previous scope.
        /// </summary>
        private void Clear(bool clearSelection = true) {
            if (_lastFocus != null) Mark(_lastFocus, false);
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            if (clearSelection && _lastScope != null && current != null && current.transform.IsChildOf(_lastScope))
                EventSystem.current.SetSelectedGameObject(null);
            _lastFocus = null; _lastScope = null;
            if (_keyboardOwner == this) _keyboardOwner = null;
        }
        private void OnDisable() => Clear();
    }
}
