/*
 * Imports humanoid motion clips into the actor animation library, runs a virtualized object
 * catalog, manages a parked vehicle setup session, and rigs and poses items held by vehicle
 * passengers. BuildObjectBrowserGrid creates the scroll view once. ConfigureObjectBrowserGrid then
 * sets an item count, a column count, a row height and a cell factory, and
 * RenderObjectBrowserCells keeps only the cells near the visible window alive as the view scrolls.
 * OpenParkedVehicleSetup stores a DriveSession in _parkedVehicleSetup, UpdateParkedVehicleSetup
 * closes it when its preconditions stop holding, and CloseParkedVehicleSetup tears it down.
 * ConfigurePassengerItem builds a PassengerItemRig once, and PosePassengerItem and
 * PosePassengerProp read that rig on each pose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Does nothing while no source is loaded, a cancellation handle exists, the animator panel
        /// is closed or there is no visual. If either the source or the target humanoid detection
        /// is not ready, the mapping UI receives this method as its continuation, so the whole
        /// import reruns from the top after the user maps the bones.
        /// </summary>
        private void ApplyMotionImport()
        {
            if (_motionImportSource == null || _motionImportCancellation != null || !_animatorOpen || AnimatorVisual == null)
                return;
            try
            {
                var imported = _motionImportSource.Data;
                var detected = HumanoidRetargeter.DetectSource(imported);
                if (!detected.Ready)
                {
                    ShowHumanoidMapping(detected, ApplyMotionImport);
                    return;
                }
                var targetDetection = HumanoidRetargeter.DetectTarget(AnimatorVisual.AnimatorRest);
                if (!targetDetection.Ready)
                {
                    ShowHumanoidMapping(targetDetection, ApplyMotionImport);
                    return;
                }
                // The dropdown value indexes imported.Clips directly, so the dropdown entries must
                // match that list in the same order.
                var clipIndex = _motionImportClips.value;
                var clip = imported.Clips[clipIndex];
                // The name is cut to at most 100 characters. Frames is the duration times the
                // rate, rounded up, with a minimum of 1. For example, 2.01 s at 30 fps gives
                // ceil(60.3) = 61 frames, and a zero-length clip still gets 1 frame.
                var edits = new ImportedAnimationEdits
                {
                    SourceClip = clipIndex,
                    Clip = new ActorAnimationClip
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = clip.Name.Substring(0, Math.Min(100, clip.Name.Length)),
                        Fps = MotionImportFps,
                        Frames = Math.Max(1, (int)Math.Ceiling(clip.Duration * MotionImportFps)),
                    },
                };
                var baked = HumanoidRetargeter.Bake(imported, edits);
                // With root option 1, every root key keeps only its Y, so the clip plays in place
                // with vertical motion intact. First throws when no "@root" channel exists, and
                // the catch below turns that into a status message.
                if (_motionImportRoot.value == 1)
                    foreach (var key in baked.Channels.First(c => c.Id == "@root").Keys)
                    {
                        key.Position = (DemoVector3)new Vector3(0, ((Vector3)key.Position).y, 0);
                    }
                // Retargets onto the open animator's rest pose using the rig for the posed actor's
                // appearance. When no pose actor is found, RigFor receives null.
                HumanoidRetargeter.ToTarget(
                    baked,
                    AnimatorVisual.AnimatorRest,
                    ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance));
                ActorAnimationLibrary.Save(AnimatorLibraryDirectory, baked);
                var path = Path.Combine(AnimatorLibraryDirectory, baked.Id + ".animation.json");
                // The importer closes before the saved file is loaded from the path built from the
                // clip id plus ".animation.json".
                CloseMotionImporter();
                LoadActorAnimation(path);
            }
            catch (Exception caught)
            {
                // A failure after CloseMotionImporter has run, such as in LoadActorAnimation,
                // leaves the importer closed and so shows no message.
                if (MotionImporterOpen)
                    _motionImportStatus.text = "Could not import: " + caught.Message;
            }
        }

        /// <summary>
        /// The viewport is 664 wide, clipped by RectMask2D, and the content is 644 wide so the
        /// scrollbar has room. The pivot at (0,1) makes anchoredPosition.y grow from 0 as the user
        /// scrolls down, and RenderObjectBrowserCells reads that value as the scroll offset.
        /// Clamped movement with no inertia keeps the offset inside the content.
        /// </summary>
        private void BuildObjectBrowserGrid()
        {
            _catalogViewport = Top("Object catalog viewport", _worldEditorObjectPalette, WorkspaceInspectorInset, 190, 664, 348);
            Image(_catalogViewport, SPTVFXUITheme.Inset, true);
            _catalogViewport.gameObject.AddComponent<RectMask2D>();
            _worldEditorObjectRows = Top(
                "Object Rows", _catalogViewport, 0, 0, 644, 348);
            _worldEditorObjectRows.pivot = new Vector2(0, 1);
            _worldEditorObjectRows.anchoredPosition = Vector2.zero;
            _catalogScroll = _catalogViewport.gameObject.AddComponent<CatalogScrollRect>();
            _catalogScroll.viewport = _catalogViewport;
            _catalogScroll.content = _worldEditorObjectRows;
            _catalogScroll.horizontal = false;
            _catalogScroll.vertical = true;
            _catalogScroll.movementType = ScrollRect.MovementType.Clamped;
            _catalogScroll.inertia = false;
            _catalogScroll.scrollSensitivity = 38;
            VehicleScrollbar(_catalogViewport, _catalogScroll);
            _catalogScroll.verticalScrollbar.targetGraphic.color = Accent;
            SPTVFXUITheme.Track(_catalogScroll.verticalScrollbar.targetGraphic, Accent);
            _catalogScroll.onValueChanged.AddListener(_ => RenderObjectBrowserCells());
        }

        private void ResetObjectBrowserScroll()
        {
            if (_catalogScroll == null) return;
            // Stops any scroll motion and puts the content back at the top; this does nothing if
            // the grid has not been built.
            _catalogScroll.StopMovement();
            _worldEditorObjectRows.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Dropping the factory means later renders create nothing until ConfigureObjectBrowserGrid
        /// runs again. This also removes children not tracked in _catalogCells, such as the
        /// empty-results text.
        /// </summary>
        private void ClearObjectBrowserCells()
        {
            _catalogCreateCell = null;
            _catalogCells.Clear();
            for (int i = _worldEditorObjectRows.childCount - 1; i >= 0; i--)
            {
                var child = _worldEditorObjectRows.GetChild(i).gameObject;
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the child and stops it taking input right away.
                child.SetActive(false);
                Destroy(child);
            }
        }

        /// <summary>
        /// columns and rowHeight must be positive. The rebuilding flag keeps scroll events raised
        /// by the size and position changes below from rendering with half-updated values. Height
        /// is the row count times rowHeight, minus an 8 px trailing gap, but never less than the
        /// viewport. For example, 23 items in 5 columns with 116 px rows gives ceil(4.6) = 5 rows,
        /// so 572 px; in a 348 px viewport the scroll offset is clamped to 0–224. That clamp keeps
        /// the current position when a new filter still allows it.
        /// </summary>
        private void ConfigureObjectBrowserGrid(int count, int columns, float rowHeight, Func<int, GameObject> createCell)
        {
            _catalogRebuilding = true;
            _catalogCount = count;
            _catalogColumns = columns;
            _catalogRowHeight = rowHeight;
            _catalogCreateCell = createCell;
            float height = Mathf.Max(_catalogViewport.rect.height,
                Mathf.Ceil(count / (float)columns) * rowHeight - 8);
            _worldEditorObjectRows.sizeDelta = new Vector2(644, height);
            _worldEditorObjectRows.anchoredPosition = new Vector2(
                0, Mathf.Clamp(_worldEditorObjectRows.anchoredPosition.y, 0,
                    Mathf.Max(0, height - _catalogViewport.rect.height)));
            _catalogRebuilding = false;
            RenderObjectBrowserCells();
        }

        /// <summary>
        /// Builds the visible range from the offset, then extends the end by one extra row as a
        /// buffer. For example, offset 250 with 116 px rows, 5 columns and a 348 px viewport gives
        /// first = floor(2.16) × 5 = 10, visibleEnd = ceil(5.16) × 5 = 30 and end = 35, each capped
        /// at the count. Cells outside [first, end) are destroyed.
        /// </summary>
        private void RenderObjectBrowserCells()
        {
            if (_catalogRebuilding || _worldEditorObjectRows == null)
                return;
            float offset = Mathf.Max(0, _worldEditorObjectRows.anchoredPosition.y);
            int first = Mathf.FloorToInt(offset / _catalogRowHeight) * _catalogColumns;
            int visibleEnd = Mathf.Min(_catalogCount,
                Mathf.CeilToInt((offset + _catalogViewport.rect.height) / _catalogRowHeight) * _catalogColumns);
            int end = Mathf.Min(_catalogCount, visibleEnd + _catalogColumns);
            // ToArray takes a snapshot of the keys, because removing entries while enumerating the
            // dictionary's Keys would throw.
            foreach (int cell in _catalogCells.Keys.Where(cell => cell < first || cell >= end).ToArray())
            {
                var go = _catalogCells[cell];
                if (go != null) { go.SetActive(false); Destroy(go); }
                _catalogCells.Remove(cell);
            }
            if (_catalogCreateCell != null)
                for (int cell = first; cell < end; cell++)
                    if (!_catalogCells.TryGetValue(cell, out var go) || go == null)
                        _catalogCells[cell] = _catalogCreateCell(cell);
            // The label shows only the visible range, not the buffered row, and counts from 1.
            if (_worldEditorObjectPageLabel != null)
                _worldEditorObjectPageLabel.text = _catalogCount == 0 ? "No results" :
                    (first + 1) + "–" + visibleEnd + " of " + _catalogCount + "  ·  Scroll to browse";
        }

        /// <summary>
        /// Matches the trimmed search text case-insensitively anywhere in the name, a space, and
        /// the category, so an empty search matches every prefab. The filtered list is captured by
        /// the factory, so the indexes the grid passes refer to this snapshot.
        /// </summary>
        private void RebuildObjectBrowserPrefabs()
        {
            string search = (_worldEditorObjectSearch?.text ?? "").Trim();
            var prefabs = _prefabLibrary.Where(p =>
                (p.Name + " " + p.Category).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ConfigureObjectBrowserGrid(prefabs.Count, 1, 38, index =>
            {
                var prefab = prefabs[index];
                // Rows are placed absolutely at index × 38. Each row is 32 tall, which leaves a 6
                // px gap and agrees with the 38 px row height given to the grid.
                var row = Top("Prefab row", _worldEditorObjectRows, 0, index * 38, 644, 32);
                // Popups close only when PlaceLibraryPrefab reports success.
                var label = Button(row, prefab.Name + "  /  " + prefab.Category, 0, 0,
                    552, 32, () => { if (PlaceLibraryPrefab(prefab, _worldEditorContextPosition)) CloseWorldEditorPopups(); }, false).GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.margin = new Vector4(12, 0, 12, 0);
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                Button(row, "Delete", 560, 0, 84, 32, () => DeleteLibraryPrefab(prefab));
                return row.gameObject;
            });
            // The empty message is parented to the rows container but is not tracked as a cell, so
            // only ClearObjectBrowserCells removes it.
            if (prefabs.Count == 0)
                Text("Empty", _worldEditorObjectRows,
                    "No matching prefabs. Save one from Windows > Prefab Manager.",
                    11, FontStyle.Normal, Muted, 0, 12, 664, 46);
        }

        /// <summary>
        /// Slot lays the card out on a 5-column grid with a 130 × 116 pitch and a 122 × 108 card.
        /// For example, slot 7 is column 2, row 1, so x = 260 and y = 116. The button's own label
        /// is hidden, and the preview, name and category texts take its place.
        /// </summary>
        private UnityEngine.UI.Button BuildObjectCatalogCard(SPTVFXWorldEditorController.ObjectTemplate template, int slot)
        {
            float x = (slot % 5) * 130, y = (slot / 5) * 116;
            var button = Button(_worldEditorObjectRows, template.Name, x, y, 122, 108,
                () => PlaceObjectTemplate(template, _worldEditorContextPosition), false);
            button.GetComponentInChildren<TextMeshProUGUI>().gameObject.SetActive(false);
            var tooltip = button.gameObject.AddComponent<EditorTooltip>();
            // Imported models, meaning those with a non-empty ImportedModelId, read "Imported";
            // others show their Origin. The same rule is repeated for the category line below.
            tooltip.Message = template.Name + "\n" + template.Category + " · " +
                (!string.IsNullOrEmpty(template.ImportedModelId) ? "Imported" : template.Origin);
            tooltip.Show = ShowWorkspaceTooltip;
            var preview = Top("Model preview", button.transform, 4, 4, 114, 64).gameObject.AddComponent<RawImage>();
            preview.raycastTarget = false;
            preview.color = new Color(0.075f, 0.085f, 0.1f);
            // ObjectThumbnail receives the template, the target image and the placeholder text it
            // works with.
            var thumbnail = button.gameObject.AddComponent<ObjectThumbnail>();
            thumbnail.Template = template;
            thumbnail.Image = preview;
            thumbnail.Placeholder = Text("Preview status", button.transform, "Loading preview…",
                10, FontStyle.Normal, Muted, 6, 23, 110, BoneCamRowHeight);
            thumbnail.Placeholder.alignment = TextAlignmentOptions.Center;
            var name = Text("Model name", button.transform, template.Name,
                10, FontStyle.Normal, TextColor, 6, 72, 110, 24);
            name.richText = false; name.overflowMode = TextOverflowModes.Ellipsis;
            var category = Text("Category", button.transform, template.Category + " · " +
                (!string.IsNullOrEmpty(template.ImportedModelId) ? "Imported" : template.Origin),
                9, FontStyle.Normal, Muted, 6, 96, 110, 12);
            category.overflowMode = TextOverflowModes.Ellipsis;
            // The delete button is added only when the import service allows deleting that model
            // id.
            if (ModelImportService.CanDeleteImportedModel(
                SPTVFXWorldEditorController.UserModelsDirectory, template.ImportedModelId))
                Button(button.transform, "Delete model", 28, 4, 90, 24,
                    () => ConfirmDeleteImportedModel(template), true).gameObject.name = "Delete model";
            return button;
        }
        /// <summary>
        /// Prefers the live drive session and falls back to the parked setup, so setup UI code can
        /// serve either one.
        /// </summary>
        private DriveSession VehicleSetupSession => _driveSession ?? _parkedVehicleSetup;

        private void OpenParkedVehicleSetup()
        {
            // While recording, this toggles the drive setup instead of opening a parked one.
            if (DriveRecording) { ToggleDriveSetup(); return; }
            var track = SelectedDriveTrack();
            if (!_replayWorldReady || !CurrentWorkspaceIsProject || track == null || _loadInProgress || _exporting)
                return;
            var target = SPTVFXWorldEditorController.ResolveRouteTarget(track);
            if (target == null) return;
            // The session stores one Scale taken from lossyScale.x, which is why X, Y and Z must
            // be equal and positive.
            if (!RouteMotionData.UniformScale(target.lossyScale))
            { ShowEditorNotification("Vehicle setup needs equal positive X/Y/Z scale.", false); return; }

            // Tears down any earlier session, including its hitbox and menus, before replacing it.
            CloseParkedVehicleSetup();
            PausePlayback();
            CancelCameraNavigation(true);
            ClearDriveInputFocus();
            if (track.Route != null) track.Drive.Audio = track.Route.Audio;
            var session = new DriveSession
            {
                Track = track,
                Target = target,
                Scale = target.lossyScale.x,
                Position = target.position,
                SetupOpen = true,
                SetupBefore = track.Drive.Copy(false),
                Frame = DriveFrameAt(track),
            };
            var bounds = SPTVFXWorldEditorController.DriveLocalBounds(target);
            var wheelRig = target.GetComponent<SPTVFXRouteWheelRig>();
            session.ModelBasis = DriveModelBasis.Resolve(
                track.Drive.Tuning, target.rotation, bounds, wheelRig != null);
            session.BodyBounds = DriveModelBasis.Transform(bounds, session.ModelBasis);
            // The simulated body uses the target rotation with the model basis removed, so the
            // simulation works in the basis frame rather than the model's raw axes.
            session.Sim.Body.Rotation = target.rotation * DriveMath.Inverse(session.ModelBasis);
            session.Sim.Body.Origin = target.position;
            session.Sim.Lights = session.Frame.Lights;
            // Wheel rig data is used only when it has exactly four entries; otherwise the wheels
            // are derived from the bounds. Even indexes sit at −X and odd indexes at +X, at ±0.425
            // of the width. Indexes 0 and 1 sit on the +Z side and 2 and 3 on the −Z side, at ±0.3
            // of the length. For example, bounds 1.5 tall give radius 0.33, and bounds 4 tall give
            // 0.88, clamped to 0.6.
            for (int i = 0; i < 4; i++)
            {
                session.Radii[i] = wheelRig?.Radii?.Length == 4
                    ? wheelRig.Radii[i]
                    : Mathf.Clamp(bounds.size.y * 0.22f, 0.15f, 0.6f);
                // Each wheel centre sits one radius above the body's bottom. Rig centres are
                // rotated into the model basis so they share a frame with BodyBounds.
                session.Centers[i] = wheelRig?.Centers?.Length == 4
                    ? session.ModelBasis * wheelRig.Centers[i]
                    : new Vector3(
                        session.BodyBounds.center.x + (i % 2 == 0 ? -0.5f : 0.5f) * session.BodyBounds.size.x * 0.85f,
                        session.Radii[i] + session.BodyBounds.min.y,
                        (i < 2 ? 0.5f : -0.5f) * session.BodyBounds.size.z * 0.6f + session.BodyBounds.center.z);
            }
            // Geometry is rebuilt from the finished wheel data, then paint and lamp state are
            // applied to the target.
            RebuildDriveGeometry(session);
            var paintSurface = DrivePaintSurface.Ensure(target);
            paintSurface.Apply(track.Drive.Paint);
            paintSurface.ApplyLamps(session.Frame.Lights, session.Frame.Braking);
            _parkedVehicleSetup = session;
            _parkedVehicleSetupEdited = false;
            CloseDriveMaterialMenu();
            CloseDriveSoundMenu();
            // Material choices are emptied, the drive window is hidden, and the setup window is
            // shown and drawn on top.
            _driveMaterialChoices = new DriveMaterialNames.Choice[0];
            _driveWindow.gameObject.SetActive(false);
            _driveSetupWindow.gameObject.SetActive(true);
            _driveSetupWindow.SetAsLastSibling();
            BeginVehicleCustomizationView();
            RefreshDriveSetup();
        }

        private void UpdateParkedVehicleSetup()
        {
            var setup = _parkedVehicleSetup;
            if (setup == null) return;
            // Closes the session when the workspace is closed, the world is not ready, playback is
            // running, the target was destroyed, the track left the project, or the garage root is
            // missing or inactive.
            if (!IsOpen || !_replayWorldReady || _playing || setup.Target == null ||
                _project == null || !_project.Tracks.Contains(setup.Track) ||
                _vehicleGarageRoot == null || !_vehicleGarageRoot.gameObject.activeSelf)
            {
                CloseParkedVehicleSetup();
                return;
            }
            if (!SPTMVMUI.IsOverlayOpen && !WorkspaceConfirmationOpen)
            {
                UpdateDriveMaterialMenuInput();
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Records the frame on which Escape was handled here.
                    _parkedSetupCloseFrame = Time.frameCount;
                    // The || chain stops at the first handler that returns true, so Escape closes
                    // the sound menu, then the material menu, then a garage step; only when none
                    // of them handled it does the setup itself close. Returning early skips the
                    // hitbox update for that frame.
                    if (!(CloseDriveSoundMenu() || CloseDriveMaterialMenu() || BackVehicleGarage()))
                        CloseDriveSetup(false);
                    return;
                }
            }
            if (setup.ShowHitbox)
            {
                // The hitbox view is created on first use and drawn at the target's current pose
                // with the model basis removed.
                if (setup.Hitbox == null) setup.Hitbox = new GameObject("Parked car collision preview").AddComponent<DriveHitboxView>();
                setup.Hitbox.Draw(setup.Hull, setup.Target.position, setup.Target.rotation * DriveMath.Inverse(setup.ModelBasis),
                    null, setup.Sim.Wheels, setup.Frame.Steering);
            }
            else if (setup.Hitbox != null) setup.Hitbox.Hide();
        }

        /// <summary>
        /// The session field is cleared before its hitbox is destroyed, so a repeated call returns
        /// immediately.
        /// </summary>
        private void CloseParkedVehicleSetup()
        {
            var setup = _parkedVehicleSetup;
            if (setup == null) return;
            ClearDriveInputFocus();
            CloseDriveMaterialMenu();
            CloseDriveSoundMenu();
            EndVehicleCustomizationView();
            _parkedVehicleSetup = null;
            _parkedVehicleSetupEdited = false;
            if (setup.Hitbox != null) Destroy(setup.Hitbox.gameObject);
            if (_driveSetupWindow != null) _driveSetupWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Bone lookup matches names exactly but ignores case. Each grip falls back to a bone whose
        /// name ends with the palm name. Any grip other than "Prop" must have both hands or this
        /// throws.
        /// </summary>
        private static void ConfigurePassengerItem(VehicleDriverRig actor, GameObject root, PassengerHeldItem definition)
        {
            var bones = root.GetComponentsInChildren<Transform>(true);
            Transform Bone(string name) => bones.FirstOrDefault(b => b.name.Equals(name, StringComparison.OrdinalIgnoreCase));
            actor.Held = new PassengerItemRig
            {
                Root = root.transform,
                Definition = definition.Copy(),
                Scale = root.transform.localScale,
                Right = Bone("weapon_R_IK_marker") ?? bones.FirstOrDefault(b => b.name.EndsWith("HumanRPalm")),
                Left = Bone("weapon_L_IK_marker") ?? bones.FirstOrDefault(b => b.name.EndsWith("HumanLPalm")),
            };
            if (definition.Grip != "Prop" && (actor.Held.Right == null || actor.Held.Left == null))
                throw new InvalidOperationException("This weapon has no usable hand grips.");
            if (definition.Grip == "Rifle")
            {
                // The rifle support point starts at the left grip in item-local space. If a
                // fireport or Weapon_root bone exists, its X and Y replace the start, 4 cm lower.
                // Z is capped at 0.2 beyond the trigger grip.
                actor.Held.Support = root.transform.InverseTransformPoint(actor.Held.Left.position);
                var supportBone = Bone("fireport") ?? Bone("Weapon_root");
                if (supportBone != null)
                {
                    var support = root.transform.InverseTransformPoint(supportBone.position);
                    actor.Held.Support.x = support.x;
                    actor.Held.Support.y = support.y - 0.04f;
                }
                var trigger = root.transform.InverseTransformPoint(actor.Held.Right.position);
                actor.Held.Support.z = Math.Min(actor.Held.Support.z, trigger.z + 0.2f);
            }
            foreach (var left in new[] { true, false })
            {
                var grip = left ? actor.Held.Left : actor.Held.Right;
                if (grip == null) continue;
                // For each grip, the palm on that side nearest the grip is chosen. Its Digit
                // bones' local rotations are stored against the actor finger whose trimmed name
                // matches.
                var side = bones.Where(b => b.name.Contains(left ? "HumanLPalm" : "HumanRPalm"))
                    .OrderBy(b => (b.position - grip.position).sqrMagnitude).FirstOrDefault();
                if (side == null) continue;
                foreach (var source in side.GetComponentsInChildren<Transform>(true).Where(b => b.name.Contains("Digit")))
                {
                    var target = actor.Fingers.FirstOrDefault(b => FingerName(b.name) == FingerName(source.name));
                    if (target != null) actor.Held.Fingers[target] = source.localRotation;
                }
            }
            bool first = true;
            Bounds bounds = default;
            // Transforms the 8 corners of every renderer's world box into the root's local space
            // and encloses them. The bit tests on i pick the sign for each axis. With no renderers
            // the bounds stay default, which is zero size at the origin.
            foreach (var renderer in root.GetComponentsInChildren<Renderer>())
            {
                var source = renderer.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var point = root.transform.InverseTransformPoint(source.center + Vector3.Scale(source.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                    else bounds.Encapsulate(point);
                }
            }
            actor.Held.Bounds = bounds;
        }

        /// <summary>
        /// Drops everything before "Human" and everything from the first space on. For example,
        /// "Rig HumanRDigit21 copy" becomes "HumanRDigit21"; a name without "Human" keeps its
        /// start.
        /// </summary>
        private static string FingerName(string name)
        {
            int start = name.IndexOf("Human", StringComparison.Ordinal);
            if (start >= 0) name = name.Substring(start);
            int end = name.IndexOf(' ');
            return end < 0 ? name : name.Substring(0, end);
        }

        private static void PosePassengerItem(VehicleDriverRig actor, Transform car, VehiclePassengerSeat seat)
        {
            var item = actor.Held;
            if (item?.Root == null) return;
            // The item is scaled by the seat's body scale times the car's absolute X scale.
            float scale = seat.BodyScale * Math.Abs(car.lossyScale.x);
            item.Root.localScale = item.Scale * scale;
            if (item.Definition.Grip == "Prop") { PosePassengerProp(actor, car, seat); return; }
            var rifle = item.Definition.Grip == "Rifle";
            item.Root.rotation = car.rotation * Quaternion.Euler(rifle ? -50 : 25, rifle ? -15 : 0, 0) *
                Quaternion.Euler(item.Definition.Rotation);
            // Adds the difference between the desired point (pelvis plus a seat offset) and the
            // right grip's current position. This moves the root so the right grip lands on that
            // point, which is why the rotation must be set first.
            item.Root.position += actor.Pelvis.position + car.rotation *
                ((new Vector3(rifle ? 0.1f : 0.045f, 0.28f, 0.19f) + item.Definition.Offset) * scale) - item.Right.position;
            // A free support hand skips the left arm. A rifle's left hand reaches for the Support
            // point with a fixed rotation; every other hand goes to its grip's contact point and
            // rotation.
            for (int right = 0; right <= 1; right++)
            {
                if (right == 0 && item.Definition.FreeSupportHand) continue;
                var limb = right == 0 ? actor.LeftArm : actor.RightArm;
                var hand = right == 0 ? item.Left : item.Right;
                float side = right == 0 ? -1 : 1;
                var shoulder = limb.Upper.position + car.rotation * (new Vector3(side * 0.14f, -0.26f, 0.03f) * scale);
                var contact = rifle && right == 0 ? item.Root.TransformPoint(item.Support) : hand.TransformPoint(VehicleDriverData.HandContact);
                var rotation = rifle && right == 0
                    ? item.Root.rotation * Quaternion.Inverse(Quaternion.Euler(12, -65, 0)) * Quaternion.LookRotation(Vector3.left, Vector3.down)
                    : hand.rotation;
                limb.PlaceGrip(contact, shoulder, rotation, 0, false, scale);
            }
            // The curl runs first, so the stored grip rotations applied afterwards replace it.
            // Right-hand fingers always take them; left-hand fingers only do so on non-rifle items
            // whose support hand is not free.
            if (!item.Definition.FreeSupportHand)
                CurlPassengerFingers(actor, true, rifle ? 48 : 60);
            CurlPassengerFingers(actor, false, 65);
            foreach (var bone in item.Fingers)
                if (VehicleDriverData.RightBone(bone.Key.name) || (!rifle && !item.Definition.FreeSupportHand)) bone.Key.localRotation = bone.Value;
        }

        private static void PosePassengerProp(VehicleDriverRig actor, Transform car, VehiclePassengerSeat seat)
        {
            var item = actor.Held;
            bool left = item.Definition.LeftHand;
            float side = left ? -1 : 1;
            float scale = seat.BodyScale * Math.Abs(car.lossyScale.x);
            var limb = left ? actor.LeftArm : actor.RightArm;
            var foot = left ? actor.LeftLeg : actor.RightLeg;
            // The hand is placed 70% of the way from the leg's Upper bone toward its Middle bone,
            // raised 0.24 × scale along the car's up axis.
            var contact = Vector3.Lerp(foot.Upper.position, foot.Middle.position, 0.7f) + car.up * (0.24f * scale);
            var handRotation = car.rotation * Quaternion.LookRotation(left ? Vector3.up : Vector3.down, left ? Vector3.left : Vector3.right);
            var shoulder = limb.Upper.position + car.rotation * (new Vector3(side * 0.025f, -0.3f, 0.04f) * scale);
            limb.PlaceGrip(contact, shoulder, handRotation, 0, false, scale);
            var size = item.Bounds.size;
            // The item's longest local axis is turned to point up; ties favour Y, then Z. The
            // rotation is set before the position because TransformPoint below depends on it.
            var axis = size.y >= size.x && size.y >= size.z ? Vector3.up : size.z >= size.x ? Vector3.forward : Vector3.right;
            item.Root.rotation = car.rotation * Quaternion.Euler(item.Definition.Rotation) *
                Quaternion.FromToRotation(axis, Vector3.up);
            // The inset toward the body is half the smaller of X and Z, at most 0.07. For example,
            // X = 0.1 and Z = 0.3 give 0.05. The root is then shifted so the bounds centre lands
            // on the target.
            float insetLimit = Math.Min(0.07f, Math.Min(size.x, size.z) * 0.5f);
            var target = limb.End.TransformPoint(VehicleDriverData.HandContact) + car.right * (-side * insetLimit * scale) +
                car.rotation * (item.Definition.Offset * scale);
            item.Root.position += target - item.Root.TransformPoint(item.Bounds.center);
            CurlPassengerFingers(actor, left, 50);
        }
    }
}
