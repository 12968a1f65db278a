/*
 * Drives a recorded or live vehicle onto its scene object and decorates the editor's buttons with
 * icons. RebuildDriveGeometry builds a session's collision hull and wheel limits. DriveForSource
 * resolves which drive track owns a scene key, and the attachment, light and visibility helpers
 * use it to send work to that track's target. ApplyDriveTrack poses the target from a drive frame,
 * then sets lamps, suspension, steering and wheel spin. The replay-button helpers choose an icon
 * from a label, check that it fits, and centre icon and text, remeasuring with TextMeshPro once it
 * can. The rest builds modals, choice menus and the workspace toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds a session's hull, bounds, simulation and per-wheel limits. The imported
        /// collision parts are used when there is at least one, otherwise a hull is built from the
        /// body bounds. The bounds step reads Hull[0], so the hull must have at least one part.
        /// </summary>
        private static void RebuildDriveGeometry(DriveSession s)
        {
            // The old query is disposed and the field cleared so the disposed object is not reused
            // against the new hull.
            s.ConvexQuery?.Dispose();
            s.ConvexQuery = null;
            DriveCollisionGeometry c = s.Target.GetComponent<SPTVFXImportedModelRoot>()?.Collision;
            DemoDriveTuning t = s.Track.Drive.Tuning;
            s.Hull = c != null && c.Parts != null && c.Parts.Length > 0 ? c.Tuned(t, s.ModelBasis, s.Scale) : DriveHull.Build(s.BodyBounds, t, s.Scale);
            // Bounds start from the first part and grow to every part's corners. Parts at z 0 and
            // z 3, each with half size 1, give center z 1.5 and extent z 2.5.
            Bounds b = new Bounds(s.Hull[0].Center, s.Hull[0].Half * 2f);
            foreach (DriveHullPart part in s.Hull) { b.Encapsulate(part.Center - part.Half); b.Encapsulate(part.Center + part.Half); }
            s.Half = b.extents;
            s.Center = b.center;
            // Configure runs before the wheel loop, which reads and adjusts the wheels the
            // simulation exposes.
            s.Sim.Configure(s.Track.Drive, s.Centers, s.Radii, s.BodyBounds, s.Scale);
            // Uses the rig's visual steering ratio, or 14 when the target has no wheel rig.
            s.Sim.SteeringRatio = s.Target.GetComponent<SPTVFXRouteWheelRig>()?.VisualSteeringRatio ?? 14f;
            // Always handles four wheels, indexing the collision Widths and Bump arrays by the
            // same wheel number.
            for (int w = 0; w < 4; w++)
            {
                DriveWheel wheel = s.Sim.Wheels[w];
                // Without collision data the width is 0.65 of the radius, so a radius of 0.4 gives
                // 0.26.
                wheel.Width = c != null ? c.Widths[w] * s.Scale : wheel.Radius * 0.65f;
                // The tuned travel caps the limit. With travel 0.2, scale 1 and bump 0.15 the
                // result is 0.15. With no collision data both arguments are equal.
                wheel.MaxCompression = Math.Min(t.Travel * s.Scale, c != null ? c.Bump[w] * s.Scale : t.Travel * s.Scale);
                // With setup open the compression comes from the frame's suspension value times
                // the scale, otherwise the current value is kept. Either way it is clamped between
                // minus the scaled travel and MaxCompression.
                wheel.Compression = DriveMath.Clamp(s.SetupOpen ? s.Frame.Suspension.Get(w) * s.Scale : wheel.Compression, -t.Travel * s.Scale, wheel.MaxCompression);
            }
        }

        internal static bool DriveActive => _instance?._driveSession != null;
        /// <summary>
        /// Reports the same value as DriveActive: true whenever a drive session exists.
        /// </summary>
        internal static bool DriveRecording => DriveActive;
        /// <summary>
        /// Prefers the live session's track when the key matches its target or source key, and
        /// otherwise asks DriveData for the owner at the playhead. Returns null unless the owner's
        /// target object exists, is active in the hierarchy, and passes RouteAudioVisible.
        /// </summary>
        private DemoTimelineTrack DriveForSource(string key)
        {
            DemoTimelineTrack owner = _driveSession?.Track;
            if (owner == null || (owner.TargetKey != key && owner.Drive.SourceKey != key)) owner = DriveData.FindOwner(_project?.Tracks, key, _playhead);
            // The null-conditional chain makes a missing target compare as not true, so a missing
            // object also yields null.
            return owner == null || SPTVFXWorldEditorController.DriveWorldTarget(owner.TargetKey)?.gameObject.activeInHierarchy != true || !SPTVFXWorldEditorController.RouteAudioVisible(owner.TargetKey) ? null : owner;
        }
        /// <summary>
        /// Rewrites an attachment aimed at a drive source so it follows the driven target's key,
        /// path and name. All three refs are left unchanged when no owner resolves.
        /// </summary>
        internal static void RedirectDriveAttachment(ref string key, ref string path, ref string name)
        {
            DemoTimelineTrack owner = _instance?.DriveForSource(key);
            if (owner == null) return;
            key = owner.TargetKey;
            path = owner.TargetPath;
            name = owner.TargetName;
        }
        /// <summary>
        /// Object bindings use their object key and Actor bindings use the actor's attachment key.
        /// Other kinds have no source and go through DriveForSource with null. The light stays
        /// allowed unless an owning drive track's current frame has Lights off.
        /// </summary>
        internal static bool DriveLightAllowed(SPTVFXLightAttachment binding)
        {
            if (_instance == null || binding == null) return true;
            string source = binding.Kind == "Object" ? binding.ObjectKey : binding.Kind == "Actor" ? _instance.ActorPoseTrack(binding.ActorId)?.ActorAttachment?.ObjectKey : null;
            DemoTimelineTrack owner = _instance.DriveForSource(source);
            return owner == null || _instance.DriveFrameAt(owner).Lights;
        }
        /// <summary>
        /// The live session's track uses its presented frame. Other tracks sample their take at the
        /// playhead, or use the parked frame (default when unset) if there is no take.
        /// </summary>
        private DemoDriveFrame DriveFrameAt(DemoTimelineTrack track)
        {
            if (_driveSession?.Track != track) return track.Drive.Take == null ? track.Drive.Parked.GetValueOrDefault() : DriveData.Sample(track.Drive.Take, _playhead);
            return _driveSession.Presented;
        }
        /// <summary>
        /// Puts back every visibility saved by HideActiveDriveSources, then clears the record so
        /// the next hide starts fresh.
        /// </summary>
        private void RestoreDriveSources()
        {
            foreach (KeyValuePair<string, bool> visibility in _driveSourceVisibility) SPTVFXWorldEditorController.SetDriveSourceVisible(visibility.Key, visibility.Value);
            _driveSourceVisibility.Clear();
        }
        /// <summary>
        /// Hides the source object of each drive track that currently owns its own target, saving
        /// the prior visibility first. Reads _project.Tracks, so a project must be loaded.
        /// </summary>
        private void HideActiveDriveSources()
        {
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                if (track?.Drive == null || DriveForSource(track.TargetKey) != track) continue;
                string sourceKey = track.Drive.SourceKey;
                // The ContainsKey check keeps the first saved visibility. A second call would
                // otherwise save the already-hidden state and RestoreDriveSources could not bring
                // the source back.
                if (SPTVFXWorldEditorController.DriveWorldTarget(sourceKey) == null || _driveSourceVisibility.ContainsKey(sourceKey)) continue;
                _driveSourceVisibility.Add(sourceKey, SPTVFXWorldEditorController.RouteAudioVisible(sourceKey));
                SPTVFXWorldEditorController.SetDriveSourceVisible(sourceKey, false);
            }
        }
        /// <summary>
        /// Poses a drive track's target from its frame when animating, or keeps the current local
        /// pose when not. Then it updates lamps and, for a four-wheel rig, suspension, steering and
        /// spin.
        /// </summary>
        private void ApplyDriveTrack(DemoTimelineTrack track)
        {
            // A preserved world-object animation preview takes precedence, except on the live
            // session's track.
            if (_driveSession?.Track != track && ShouldPreserveWorldObjectAnimationPreview(track)) return;
            Transform target = SPTVFXWorldEditorController.ResolveRouteTarget(track);
            if (target == null) return;
            DemoDriveTake take = track.Drive.Take;
            // The live session's track always animates; others animate only when enabled and
            // visible at the playhead.
            bool animating = _driveSession?.Track == track || (track.Enabled && DriveData.IsVisible(track.Drive, _playhead));
            DemoDriveFrame frame = animating ? DriveFrameAt(track) : default;
            // Frame poses are in world space and are turned into parent-local values when the
            // target has a parent. Rotation uses the inverse parent rotation.
            Vector3 localPosition = animating ? target.parent != null ? target.parent.InverseTransformPoint(frame.Position) : (Vector3)frame.Position : target.localPosition;
            Quaternion localRotation = animating ? target.parent != null ? Quaternion.Inverse(target.parent.rotation) * frame.Rotation : (Quaternion)frame.Rotation : target.localRotation;
            // Scale comes from the first key, so the track needs at least one key.
            SPTVFXWorldEditorController.ApplyAnimationPose(track.TargetKey, track.TargetPath, track.TargetName, false, localPosition, localRotation, track.Keys[0].Scale, animating);
            // When not animating, lamps are switched off only on an existing paint surface; none
            // is created.
            if (!animating)
            {
                target.GetComponent<DrivePaintSurface>()?.ApplyLamps(false, false);
                return;
            }
            DrivePaintSurface paint = DrivePaintSurface.Ensure(target);
            paint.Apply(track.Drive.Paint);
            // Lamps also light as a preview while this track's setup session is visible on setup
            // page 4 with finish mode 2, even if the frame has lights off.
            paint.ApplyLamps(frame.Lights || (VehicleSetupSession?.Track == track && sessionSetupVisible() && _driveSetupPage == 4 && _driveFinishMode == 2), frame.Braking);
            SPTVFXRouteWheelRig rig = target.GetComponent<SPTVFXRouteWheelRig>();
            // Wheel posing needs a rig with exactly four steer transforms.
            if (rig == null || rig.Steer == null || rig.Steer.Length != 4) return;
            rig.ApplyDrivingSteeringWheel(frame, take, _playhead, _driveSession?.Track == track ? _driveSession : null);
            // The wheelbase is the z distance between wheels 0 and 2. The divisor is floored at
            // 0.1 so a zero wheelbase cannot divide by zero. Steering 0.2 rad on a 2.5 wheelbase
            // gives tan 0.2027 / 2.5 = 0.0811.
            float wheelbase = Mathf.Abs(rig.Centers[0].z - rig.Centers[2].z);
            float steeringAmount = Mathf.Tan(frame.Steering) / Mathf.Max(.1f, wheelbase);
            for (int wheel = 0; wheel < 4; wheel++)
            {
                // Each steer pivot sits at its wheel center raised by that wheel's suspension
                // value.
                rig.Steer[wheel].localPosition = rig.Centers[wheel] + Vector3.up * frame.Suspension.Get(wheel);
                // Wheels on either side get different angles from their x offset. With wheelbase
                // 2.5 and amount 0.0811, x = 0.8 gives about 12.2° and x = -0.8 about 10.8°.
                // Non-steering wheels stay at 0, and the result is clamped to ±55°.
                float view = rig.Steering[wheel] ? Mathf.Atan2(wheelbase * steeringAmount, 1f - rig.Centers[wheel].x * steeringAmount) * Mathf.Rad2Deg : 0f;
                rig.Steer[wheel].localRotation = Quaternion.Euler(0f, Mathf.Clamp(view, -55f, 55f), 0f);
                // Spin radians become degrees wrapped by %, which keeps the sign. 7 rad is
                // 401.07°, which becomes 41.07°.
                rig.ApplyWheelSpin(wheel, (float)(frame.Spin.Get(wheel) * 180d / Math.PI % 360d));
            }
        }

        /// <summary>
        /// Returns icon x, label x and label width for a centred icon, 6 px gap and label,
        /// reserving 16 px of padding. Width 120, icon 20 and text 50 give available 78 and label
        /// 50, so the icon sits at 22 and the label at 48.
        /// </summary>
        internal static Vector3 CenterReplayButtonContent(float width, float iconSize, float textWidth)
        {
            float available = Math.Max(0f, width - 16f - iconSize - 6f);
            float labelWidth = Math.Max(0f, Math.Min(available, textWidth));
            float left = (width - iconSize - 6f - labelWidth) * .5f;
            return new Vector3(left, left + iconSize + 6f, labelWidth);
        }
        /// <summary>
        /// Lays out each registered replay button again only when its text, size or font size
        /// changed, or it has not yet been measured.
        /// </summary>
        private void RefreshReplayButtonContent()
        {
            foreach (ReplayButtonContent content in _replayButtonContents)
            {
                TMPro.TextMeshProUGUI label = content.Label;
                if (content.Button == null || label == null || !content.Button.gameObject.activeInHierarchy) continue;
                Vector2 size = content.Button.rect.size;
                if (content.Measured && content.Text == label.text && content.Size == size && content.FontSize == label.fontSize) continue;
                // Without font, material or canvas it skips measuring, so Measured stays false and
                // the button is retried on a later refresh.
                if (label.font == null || label.fontSharedMaterial == null || label.canvas == null) continue;
                float contentWidth;
                // If measuring throws, the width is estimated as 0.6 font sizes per character.
                try { contentWidth = label.GetPreferredValues(label.text, float.PositiveInfinity, float.PositiveInfinity).x; }
                catch (Exception) { contentWidth = label.text.Length * label.fontSize * .6f; }
                Vector3 layout = CenterReplayButtonContent(size.x, content.IconSize, contentWidth);
                // The icon is vertically centred, and the label spans the full button height.
                SetPanelRect(content.Icon, layout.x, (size.y - content.IconSize) * .5f, content.IconSize, content.IconSize);
                SetPanelRect(label.rectTransform, layout.y, 0f, layout.z, size.y);
                // Records what was measured so unchanged buttons are skipped next time.
                content.Text = label.text;
                content.Size = size;
                content.FontSize = label.fontSize;
                content.Measured = true;
            }
        }
        /// <summary>
        /// Adds a square child named "Icon" with the given tint and registers it with the theme
        /// using that tint. Raycasts are off, so clicks reach the button beneath.
        /// </summary>
        private EditorIconGraphic AddEditorIcon(Transform parent, EditorIcon icon, float left, float top, float size, Color tint)
        {
            EditorIconGraphic graphic = Top("Icon", parent, left, top, size, size).gameObject.AddComponent<EditorIconGraphic>();
            graphic.Icon = icon;
            graphic.color = tint;
            SPTVFXUITheme.Track(graphic, tint);
            graphic.raycastTarget = false;
            return graphic;
        }
        /// <summary>
        /// Puts an icon on a button in one of three layouts: icon only (label cleared), trailing
        /// icon with centred text, or leading icon with content centred and registered for
        /// remeasuring.
        /// </summary>
        private void DecorateReplayButton(
            UnityEngine.UI.Button button,
            EditorIcon icon,
            bool iconOnly = false,
            bool trailing = false)
        {
            if (button == null) return;
            TMPro.TextMeshProUGUI label = button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (label == null) return;
            RectTransform rect = (RectTransform)button.transform;
            const float DefaultIconSize = 20f;
            // The icon is 20 px, or shrinks to leave 3 px above and below. A 24 px button gets 18.
            float intendedIconSize = Mathf.Min(DefaultIconSize, rect.rect.height - 6f);
            float iconSize = intendedIconSize;
            // Reuses an existing "Icon" child that carries an EditorIconGraphic, so decorating
            // again does not stack icons.
            Transform existing = button.transform.Find("Icon");
            EditorIconGraphic graphic = existing != null
                ? existing.GetComponent<EditorIconGraphic>()
                : null;
            // The position is set only when the icon is created. A reused icon is moved only by
            // the default layout below.
            if (graphic == null)
                graphic = AddEditorIcon(
                    button.transform,
                    icon,
                    iconOnly
                        ? (rect.rect.width - iconSize) * .5f
                        : trailing ? rect.rect.width - iconSize - 6f : 8f,
                    (rect.rect.height - iconSize) * .5f,
                    iconSize,
                    TextColor);
            graphic.Icon = icon;
            if (iconOnly)
            {
                label.text = "";
                return;
            }
            if (trailing)
            {
                // Equal margins of icon size plus 12 on both sides keep centred text clear of the
                // trailing icon.
                label.margin = new Vector4(iconSize + 12f, 0f, iconSize + 12f, 0f);
                label.alignment = TMPro.TextAlignmentOptions.Midline;
                return;
            }
            label.margin = Vector4.zero;
            label.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
            // One content record is kept per button rect, and a repeat decoration reuses it.
            ReplayButtonContent content = _replayButtonContents.Find(value => value.Button == rect);
            if (content == null)
            {
                content = new ReplayButtonContent
                {
                    Button = rect,
                    Icon = graphic.rectTransform,
                    Label = label,
                    IconSize = iconSize
                };
                _replayButtonContents.Add(content);
            }
            // Clearing Measured makes RefreshReplayButtonContent measure the real text width
            // later.
            content.Measured = false;
            // Until that measurement, the text width is estimated at 0.6 font sizes per character.
            Vector3 layout = CenterReplayButtonContent(
                rect.rect.width,
                iconSize,
                label.text.Length * label.fontSize * .6f);
            SetPanelRect(
                graphic.rectTransform,
                layout.x,
                (rect.rect.height - iconSize) * .5f,
                iconSize,
                iconSize);
            SetPanelRect(
                label.rectTransform,
                layout.y,
                0f,
                layout.z,
                rect.rect.height);
        }
        /// <summary>
        /// Decorates a button only when its label maps to an icon, it has a text child, and, for
        /// labelled icons, the text leaves room. Icon-only buttons also get a tooltip.
        /// </summary>
        private void DecorateReplayButtonByLabel(UnityEngine.UI.Button button, string label)
        {
            if (button == null) return;
            EditorIcon icon;
            bool iconOnly;
            if (!TryGetReplayButtonIcon(label, out icon, out iconOnly)) return;
            TMPro.TextMeshProUGUI text =
                button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (text == null) return;
            if (!iconOnly && !HasRoomForReplayButtonIcon(
                    label,
                    text.fontSize,
                    ((RectTransform)button.transform).rect.width)) return;
            DecorateReplayButton(button, icon, iconOnly);
            if (iconOnly)
            {
                EditorTooltip tooltip = button.gameObject.AddComponent<EditorTooltip>();
                // The close glyphs give "Close window", "<" gives "Previous" and every other
                // icon-only label gives "Next".
                tooltip.Message = icon == EditorIcon.Close ? "Close window" : label == "<" ? "Previous" : "Next";
                tooltip.Show = ShowWorkspaceTooltip;
            }
        }
        /// <summary>
        /// Rejects empty labels, non-finite or non-positive font sizes, non-finite widths, and
        /// widths not above WorkspaceHeaderHeight. Then it estimates the text in font-size units
        /// and requires that plus WorkspaceHeaderHeight to fit.
        /// </summary>
        internal static bool HasRoomForReplayButtonIcon(
            string label,
            float fontSize,
            float buttonWidth)
        {
            if (string.IsNullOrEmpty(label)
                || float.IsNaN(fontSize) || float.IsInfinity(fontSize) || fontSize <= 0f
                || float.IsNaN(buttonWidth) || float.IsInfinity(buttonWidth)
                || buttonWidth <= WorkspaceHeaderHeight) return false;
            float estimatedTextWidth = 0f;
            foreach (char item in label)
            {
                // Whitespace counts 0.35, non-ASCII and wide symbols count 1, and all else 0.7.
                // "Save" is 2.8, or 39.2 px at font size 14.
                estimatedTextWidth += char.IsWhiteSpace(item) ? .35f
                    : item > 127 || "MW@#%".IndexOf(item) >= 0 ? 1f
                    : .7f;
            }
            return estimatedTextWidth * fontSize + WorkspaceHeaderHeight <= buttonWidth;
        }
        /// <summary>
        /// Warnings always get the warning icon. Undo and redo prefixes are checked on the full
        /// text, and later checks see only the text before the first colon.
        /// </summary>
        internal static EditorIcon GetEditorNoticeIcon(string message, bool warning)
        {
            if (warning) return EditorIcon.Warning;
            string value = (message ?? "").ToLowerInvariant();
            if (value.StartsWith("undo:")) return EditorIcon.Undo;
            if (value.StartsWith("redo:")) return EditorIcon.Redo;
            int colon = value.IndexOf(':');
            if (colon >= 0) value = value.Substring(0, colon);
            // Order matters: "unsaved" and "incomplete" are tested before "saved" and "complete",
            // which they contain. "Project saved: scene" checks "project saved" and gets
            // CheckCircle.
            if (value.Contains("cancel") || value.Contains("discard")) return EditorIcon.Cancel;
            if (value.Contains("unsaved") || value.Contains("not saved") || value.Contains("incomplete")) return EditorIcon.Info;
            if (value.Contains("saved") || value.Contains("complete") || value.Contains("created")
                || value.Contains("keyed") || value.Contains("deleted") || value.Contains("loaded")) return EditorIcon.CheckCircle;
            return EditorIcon.Info;
        }
        /// <summary>
        /// Matches the trimmed, upper-cased label against fixed captions. Unknown labels return
        /// false with Info and iconOnly false. Only the close glyphs and the two arrow glyphs are
        /// icon-only.
        /// </summary>
        internal static bool TryGetReplayButtonIcon(
            string label,
            out EditorIcon icon,
            out bool iconOnly)
        {
            iconOnly = false;
            icon = EditorIcon.Info;
            switch ((label ?? "").Trim().ToUpperInvariant())
            {
                case "X": case "×":
                    icon = EditorIcon.Close; iconOnly = true; break;
                case "<": icon = EditorIcon.Previous; iconOnly = true; break;
                case ">": icon = EditorIcon.Next; iconOnly = true; break;
                case "CLOSE": icon = EditorIcon.Close; break;
                case "SETTINGS": icon = EditorIcon.Settings; break;
                case "CANCEL": case "DISCARD PREVIEW": icon = EditorIcon.Cancel; break;
                case "DELETE": case "DELETE KEY": case "DELETE TRACK": icon = EditorIcon.Delete; break;
                case "NEW OBJECT": case "ADD": case "NEW LIGHT": icon = EditorIcon.Add; break;
                case "UNDO": icon = EditorIcon.Undo; break;
                case "REDO": icon = EditorIcon.Redo; break;
                case "PREV KEY": case "PREVIOUS": case "PREV": icon = EditorIcon.ArrowBack; break;
                case "NEXT KEY": case "NEXT": icon = EditorIcon.ArrowForward; break;
                case "FIT TIMELINE": case "FIT": icon = EditorIcon.FitScreen; break;
                case "COPY": icon = EditorIcon.Copy; break;
                case "REFRESH LIST": case "REFRESH": icon = EditorIcon.Refresh; break;
                case "SAVE PROJECT": case "SAVE": case "SAVE AND EXIT": icon = EditorIcon.Save; break;
                case "QUIT TO DESKTOP": case "EXIT DEMO": case "EXIT WITHOUT SAVING": icon = EditorIcon.Logout; break;
                case "CONTROLS": icon = EditorIcon.Menu; break;
                case "START EXPORT": icon = EditorIcon.Export; break;
                default: return false;
            }
            return true;
        }
        /// <summary>
        /// Covers the canvas with a 38% black backdrop and centres a card of the given size on it.
        /// The card gets a 48 px header wired to close, and is draggable unless disabled. Returns
        /// the backdrop root, with the card in the out parameter.
        /// </summary>
        private RectTransform BuildEditorModal(string name, Vector2 size, string title,
            Action close, out RectTransform card, bool draggable = true)
        {
            RectTransform modal = Rect(name, _canvasObject.transform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image(modal, new Color(0f, 0f, 0f, .38f), true);
            card = Rect("Card", modal, new Vector2(.5f, .5f), new Vector2(.5f, .5f), size, Vector2.zero);
            Image(card, EditorPanel, true);
            BuildWorkspaceWindowHeader(card, title, close, 48f);
            if (draggable) MakeWorkspaceDialogMovable(card);
            card.gameObject.AddComponent<EditorModalFit>().Fit();
            return modal;
        }

        /// <summary>
        /// Marks both timelines dirty but renders only the active one. Does nothing before the
        /// workspace is ready.
        /// </summary>
        internal static void RefreshAppearance()
        {
            SPTVFXDemoController controller = _instance;
            if (controller == null || !controller._workspaceReady) return;
            controller._workspaceTimelineDirty = true;
            controller._animatorTimelineDirty = true;
            if (controller.IsActiveAnimatorForTheme()) controller.RenderAnimatorTimeline();
            else controller.RenderWorkspaceTimeline();
        }

        private bool IsActiveAnimatorForTheme()
        {
            return _animatorOpen && _animatorClip != null;
        }

        /// <summary>
        /// Closes any open popup first. Each choice passes its own label to choose, since each
        /// Select call captures its own label.
        /// </summary>
        private void ShowWorkspaceChoices(
            RectTransform anchor,
            IEnumerable<string> labels,
            Action<string> choose)
        {
            CloseOpenPopup();
            SPTVFXChoiceMenu.Show(
                anchor,
                _font,
                labels.Select(label => new KeyValuePair<string, Action>(
                    label,
                    () => choose(label))));
        }

        /// <summary>
        /// Deactivates, not destroys, the controls window's existing buttons, then builds the menu
        /// bar and fixed toolbar buttons.
        /// </summary>
        private void BuildFamiliarWorkspace()
        {
            foreach (UnityEngine.UI.Button legacy in _controlsWindow.GetComponentsInChildren<UnityEngine.UI.Button>())
                legacy.gameObject.SetActive(false);
            RegisterWorkspaceCommands();
            BuildWorkspaceInformation();

            // Creates a dropdown menu button. The item list is rebuilt on every click, so states
            // such as [OPEN] are current.
            Action<string, float, float, Func<KeyValuePair<string, Action>[]>>
                addMenu = (label, x, width, items) =>
                {
                    // The variable is declared before Button returns so the click handler can use
                    // the created button as the menu anchor.
                    UnityEngine.UI.Button button = null;
                    button = Button(
                        _controlsWindow,
                        label,
                        x, 10f,
                        width, WorkspaceRowHeight,
                        () =>
                        {
                            CloseOpenPopup();
                            SPTVFXChoiceMenu.Show(
                                button.transform as RectTransform,
                                _font,
                                items());
                        },
                        false, false);
                    DecorateReplayButton(button, EditorIcon.DropDown, false, true);
                    // Overrides the trailing-icon margins DecorateReplayButton set, leaving 26 px
                    // on the right for the dropdown arrow.
                    button.GetComponentInChildren<TMPro.TextMeshProUGUI>().margin =
                        new Vector4(8f, 0f, 26f, 0f);
                    // The View button is kept as the anchor for the viewport-helper menu, which
                    // depends on this build having run.
                    if (label == "View")
                        _workspaceViewButton = button.transform as RectTransform;
                };
            addMenu("Project", 200f, 100f, () => new[]
            {
                CommandChoice("library.open"),
                CommandChoice("project.save"),
                CommandChoice("project.export"),
                CommandChoice("capture.open"),
                Choice("Prefab library", OpenPrefabManager)
            });
            addMenu("Add", 308f, 82f, () => new[]
            {
                Choice("Import model…", () =>
                {
                    CloseOpenPopup();
                    OpenModelImporter();
                }),
                Choice("Actor…", () => OpenWorkspaceCreationBrowser(false, true)),
                Choice("Object…", () => OpenWorkspaceCreationBrowser(false, false)),
                Choice("Light…", () => OpenWorkspaceCreationBrowser(true, false)),
                Choice("Vehicle…", OpenCarSpawner),
                Choice("Prefab…", OpenPrefabManager)
            });
            addMenu("View", 398f, 82f, () => new[]
            {
                Choice("Scene browser", () =>
                    _workspaceScene.gameObject.SetActive(!_workspaceScene.gameObject.activeSelf)),
                Choice("All panels…", ShowWorkspaceWindowChoices),
                Choice("Show / hide timeline", ToggleWorldEditorTimeline),
                Choice("Reset panel layout", ResetWorkspaceLayout),
                Choice("Viewport helpers…", ShowViewportHelperChoices),
                Choice("Editor options…", ToggleWorkspaceEditorOptionsMenu)
            });
            addMenu("Tools", 488f, 82f, () => new[]
            {
                ToolChoice("Model animator", _animatorWindow, OpenImportedAnimator),
                ToolChoice("Camera", _cameraRigWindow, OpenWorkspaceCamera),
                ToolChoice("Actor pose", _actorPoseInspector, BeginActorPosing),
                ToolChoice("Route motion", _routeWindow, OpenRouteMotionWindow),
                ToolChoice("Drive & Record", _driveWindow, OpenDriveWindow),
                ToolChoice("Rendering", _visibilityInspector, OpenVisibilityInspector),
                ToolChoice("Curves", _graphWindow, OpenGraphEditor),
                ToolChoice("Track properties", _timelineTrackInspectorWindow, OpenTimelineTrackInspector),
                ToolChoice("Project objects", _worldEditorExplorer, ToggleWorldEditorExplorer)
            });
            _workspaceLevelEditorButton = IconButton(_controlsWindow, EditorIcon.Move, "Level Editor: OFF",
                738f, 10f, 184f, WorkspaceRowHeight,
                () => { CloseOpenPopup(); ToggleWorldEditorFromTimeline(); },
                "Toggle level editing. ON enables scene selection and transform tools.", false);
            _worldEditorModeButtonLabel =
                _workspaceLevelEditorButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            IconButton(_controlsWindow, EditorIcon.Settings, "Preferences",
                930f, 10f, 140f, WorkspaceRowHeight, () =>
                {
                    CloseOpenPopup();
                    SPTMVMUI.OpenAppearancePreferences();
                }, "Shared colors, UI scale, keybindings and editing preferences", false);
            IconButton(_controlsWindow, EditorIcon.Save, "Save project",
                1078f, 10f, 124f, WorkspaceRowHeight,
                () => ExecuteWorkspaceCommand("project.save"),
                "Save project", false);
            // Undo and redo are icon-only with empty text; their tooltips carry the names.
            IconButton(_controlsWindow, EditorIcon.Undo, "",
                1210f, 10f, 34f, WorkspaceRowHeight,
                () => ExecuteWorkspaceCommand("edit.undo"), "Undo", false);
            IconButton(_controlsWindow, EditorIcon.Redo, "",
                1252f, 10f, 34f, WorkspaceRowHeight,
                () => ExecuteWorkspaceCommand("edit.redo"), "Redo", false);
            IconButton(_controlsWindow, EditorIcon.Export, "Export video",
                1294f, 10f, 130f, WorkspaceRowHeight,
                () => ExecuteWorkspaceCommand("project.export"),
                "Export current project range", false);
            IconButton(_controlsWindow, EditorIcon.Logout, "Exit",
                1432f, 10f, 88f, WorkspaceRowHeight, OpenExitDemoModal,
                "Save or exit this demo", false);
            CaptureWorkspaceToolbar();
        }

        /// <summary>
        /// Appends "  [OPEN]" while the tool's panel is active in the hierarchy.
        /// </summary>
        private static KeyValuePair<string, Action> ToolChoice(
            string label, RectTransform panel, Action action)
        {
            return Choice((panel != null && panel.gameObject.activeInHierarchy) ? label + "  [OPEN]" : label, action);
        }
        private static KeyValuePair<string, Action> Choice(string label, Action action)
        {
            return new KeyValuePair<string, Action>(label, action);
        }
        private void ShowViewportHelperChoices()
        {
            // Options and names are parallel arrays matched by index, so both must keep the same
            // order.
            WorkspaceEditorOptions[] options = new[]
            {
                WorkspaceEditorOptions.LightMarkers, WorkspaceEditorOptions.LightRanges,
                WorkspaceEditorOptions.Gizmos, WorkspaceEditorOptions.SelectionBounds, WorkspaceEditorOptions.MotionPaths
            };
            string[] names = { "Light markers", "Light ranges", "Transform gizmos", "Selection bounds", "Motion paths" };
            SPTVFXChoiceMenu.Show(_workspaceViewButton, _font,
                options.Select((flag, i) => Choice((EditorOptionEnabled(flag) ? "✓ " : "   ") + names[i], () =>
                {
                    // XOR flips just this flag, and the windows menu is refreshed to match.
                    _workspaceEditorOptions ^= flag;
                    RefreshWorkspaceWindowsMenu();
                })));
        }
        /// <summary>
        /// Passenger seats of the setup target's driver, or an empty array when the session, rig or
        /// driver is missing.
        /// </summary>
        private VehiclePassengerSeat[] GarageSeats
        {
            get
            {
                return VehicleSetupSession?.Target.GetComponent<SPTVFXRouteWheelRig>()?.Driver?.Passengers ?? Array.Empty<VehiclePassengerSeat>();
            }
        }
    }
}
