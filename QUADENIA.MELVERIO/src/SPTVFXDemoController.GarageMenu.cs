/*
 * Builds and runs the garage overlay of the vehicle setup screen, where material parts are sorted
 * into four customize categories and then into named groups. BuildVehicleGarage creates every
 * widget once and leaves the overlay hidden. BeginVehicleGarage fills _garageChoices from the
 * session's material choices and shows the home view. OpenGarageCategory and SelectGarageGroup
 * narrow the view to a category, a group and a part, and hand the chosen key to
 * SelectDriveMaterial. RefreshGarageSelection then syncs the group buttons, part dropdown and
 * breadcrumb back from the paint's MaterialName, and may move _garageCategory or _garageGroup to
 * match it. LayoutVehicleGarage reflows the cards to the canvas width and skips the work when the
 * canvas size is unchanged.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO {
    public sealed partial class SPTVFXDemoController : MonoBehaviour {
        /// <summary>
        /// Runs once to create the garage widgets. The card, image and detail arrays are filled for
        /// indices 0–3, which later code casts to VehicleGarageCategory. The method ends with the
        /// root and group bar inactive, so nothing shows until BeginVehicleGarage.
        /// </summary>
        private void BuildVehicleGarage() {
            _vehicleGarageRoot = StretchChild("Vehicle garage", _canvasObject.transform, 0f, 0f, 0f, 0f);
            _garageHeader = TopStretch("Garage navigation", _vehicleGarageRoot, 0f, 0f, 0f, 68f);
            Image(_garageHeader, EditorPanel, true);
            Text("Garage brand", _garageHeader, "SPTVFX", 25, FontStyle.BoldAndItalic, TextColor, 28f, 15f, 140f, 38f);
            // Both navigation buttons route to ShowGarageHome; the flag picks the showroom view
            // over the plain garage view.
            _garageGarageButton = Button(_garageHeader, "GARAGE", 342f, 16f, 118f, WorkspaceRowHeight, delegate { ShowGarageHome(false); }, false, false);
            _garageShowroomButton = Button(_garageHeader, "SHOWROOM", 470f, 16f, 132f, WorkspaceRowHeight, delegate { ShowGarageHome(true); }, false, false);
            RectTransform exitControls = Rect("Garage exit controls", _garageHeader, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(310f, 50f), new Vector2(-173f, -34f));
            Button(exitControls, "TUNING", 0f, 7f, 140f, WorkspaceRowHeight, delegate { OpenGarageTuning(); }, false, false);
            Button(exitControls, "DONE", 154f, 7f, AnimatorBodyTop, WorkspaceRowHeight, delegate { CloseDriveSetup(false); }, false, false);
            _garageTitle = Text("Garage car", _vehicleGarageRoot, "", 48, FontStyle.BoldAndItalic, TextColor, 34f, 106f, 880f, 64f);
            _garageSubtitle = Text("Garage model", _vehicleGarageRoot, "", 14, FontStyle.Normal, Accent, 37f, 175f, 700f, 28f);
            _garageTiles = Rect("Garage categories", _vehicleGarageRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(1100f, 196f), new Vector2(0f, 157f));
            Text("Garage categories title", _garageTiles, "CUSTOMIZE", 13, FontStyle.Bold, TextColor, 0f, 0f, 450f, 24f);
            // One card per category index. The card title comes from GarageCategoryNames[i], so
            // that array must follow the enum's order.
            for (int i = 0; i < 4; i++) {
                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations; a delegate capturing i directly would see 4 after the loop and cast
                // an out-of-range category.
                int category = i;
                var card = _garageCards[i] = Button(_garageTiles, "", i * 278f, 35f, 266f, AnimatorBodyTop, delegate { OpenGarageCategory((VehicleGarageCategory)category); }, false, false);
                // The preview image ignores raycasts so clicks on the top of the card still reach
                // the card's button.
                _garageCardImages[i] = Top("Part preview", card.transform, 0f, 0f, 266f, 101f).gameObject.AddComponent<RawImage>();
                _garageCardImages[i].color = Color.white;
                _garageCardImages[i].raycastTarget = false;
                Image(Top("Category accent", card.transform, 0f, 101f, 266f, 3f), Accent, false);
                Text("Category title", card.transform, GarageCategoryNames[i], 22, FontStyle.BoldAndItalic, TextColor, 14f, 113f, 235f, 31f);
                _garageCardDetails[i] = Text("Part count", card.transform, "", 11, FontStyle.Normal, Muted, 170f, 79f, 83f, WorkspaceInspectorInset);
                _garageCardDetails[i].alignment = TextAlignmentOptions.MidlineRight;
                card.gameObject.AddComponent<VehicleGarageTileHover>().Initialize((RectTransform)card.transform);
            }
            _garageFooter = Rect("Garage footer", _vehicleGarageRoot, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 52f), new Vector2(0f, AnimatorRowHeight));
            Image(_garageFooter, EditorPanel, true);
            // Back first tries to step from editing or showroom to the garage home; only when
            // already at home does it close the drive setup.
            Button(_garageFooter, "<  BACK", 24f, 10f, 124f, 32f, delegate { if (!BackVehicleGarage()) CloseDriveSetup(false); }, false, false);
            _garageBreadcrumb = Text("Garage location", _garageFooter, "", 12, FontStyle.Normal, Muted, 174f, WorkspaceInspectorInset, 450f, 22f);
            var help = Rect("Garage hint", _garageFooter, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(490f, 40f), new Vector2(-263f, 25f));
            Text("Camera help", help, "Drag to orbit  /  Scroll to zoom  /  Esc to go back", 12, FontStyle.Normal, Muted, 0f, 9f, 490f, AnimatorRowHeight).alignment = TextAlignmentOptions.MidlineRight;
            // The group bar is parented to the setup window rather than the garage root, so it
            // appears and hides with that window.
            _garageGroups = Top("Garage part groups", _driveSetupWindow, WorkspaceInspectorInset, 105f, 474f, BoneCamRowHeight);
            for (int i = 0; i < 4; i++) {
                int slot = i;
                // The group name is looked up when the button is clicked, using whatever
                // _garageCategory is then, so the same four buttons serve every category.
                _garageGroupButtons[i] = Button(_garageGroups, "", i * 120f, 0f, 114f, BoneCamRowHeight, delegate { SelectGarageGroup(VehicleGarageMaterials.Groups(_garageCategory)[slot]); }, false, false);
            }
            // The dropdown index is mapped into a fresh GarageGroupChoices list at change time; an
            // index past its end is ignored.
            _garagePartDropdown = VehicleDropdown(_driveSetupPages[4], "Choose part", 0f, -32f, 474f, delegate(int value) {
                var choices = GarageGroupChoices();
                if (value < choices.Length) SelectDriveMaterial(choices[value].Key);
            });
            _driveMaterialLabel.gameObject.SetActive(false);
            _garageAdvancedButton = Button(_driveSetupWindow, "Advanced materials", WorkspaceInspectorInset, 593f, 230f, 28f, delegate { ToggleGarageAdvanced(); }, false, false);
            _garageWheelLinkButton = Button(_driveSetupWindow, "All four wheels: On", 258f, 593f, 234f, 28f,
                delegate {
                    // Flipping the link and refreshing makes the dropdown collapse or expand
                    // wheels with matching signatures.
                    _garageWheelLink = !_garageWheelLink;
                    RefreshGarageSelection();
                }, false, false);
            // The caption is cached so RefreshGarageSelection can rewrite the label without
            // searching children each time.
            _garageLinkCaption = _garageWheelLinkButton.GetComponentInChildren<TextMeshProUGUI>();
            _driveFinishPages[0].Find("Paint help").gameObject.SetActive(false);
            _driveFinishPages[1].Find("Surface help").gameObject.SetActive(false);
            _driveFinishPages[2].Find("Lighting help").gameObject.SetActive(false);
            _vehicleGarageRoot.gameObject.SetActive(false);
            _garageGroups.gameObject.SetActive(false);
            BuildGarageDriver();
        }

        /// <summary>
        /// Entry point each time the garage opens. Categories are rebuilt first so the card counts
        /// match the current material list.
        /// </summary>
        private void BeginVehicleGarage() {
            RebuildGarageCategories();
            _vehicleGarageRoot.gameObject.SetActive(true);
            _vehicleGarageRoot.SetAsLastSibling();
            // Zeroing the cached size makes the unforced layout below run, since any real canvas
            // size differs from zero.
            _garageCanvasSize = Vector2.zero;
            LayoutVehicleGarage(false);
            // ModelId is null when the target has no imported model root. No title mapping then
            // matches, and the track's target name is used as the title.
            var model = VehicleSetupSession.Target.GetComponent<SPTVFXImportedModelRoot>()?.ModelId;
            var title = VehicleSetupSession.Track.TargetName;
            if (model == "bmw-m5-f90") title = "BMW M5";
            else if (model == "duke-69") title = "DUKE '69";
            else if (model == "ferrari-308-gts-1986") title = "FERRARI 308 GTS";
            else if (model == "toyota-pickup-1985") title = "TOYOTA PICKUP";
            // Rich text is off so any tags in a model or target name show literally.
            _garageTitle.text = title.ToUpperInvariant();
            _garageTitle.richText = false;
            _garageSubtitle.text = model == "bmw-m5-f90" ? "F90" : model == "ferrari-308-gts-1986" ? "1986" : model == "toyota-pickup-1985" ? "1985" : "";
            for (int i = 0; i < 4; i++) {
                var options = _garageChoices[(VehicleGarageCategory)i];
                _garageCards[i].interactable = options.Length > 0;
                _garageCardDetails[i].text = options.Length > 0 ? options.Length + " parts" : "Unavailable";
            }
            // Wheel linking is turned back on at every garage opening, whatever it was last time.
            _garageWheelLink = true;
            ShowGarageHome(false);
            QueueGaragePreviews();
        }

        /// <summary>
        /// The category comes from the choice's label plus whether its original settings carry a
        /// lamp.
        /// </summary>
        private VehicleGarageCategory GarageCategoryFor(DriveMaterialNames.Choice choice) {
            bool hasLamp = PaintSetupSurface().OriginalSettings(choice.Key).Lamp != null;
            return VehicleGarageMaterials.Category(choice.Label, hasLamp);
        }
        /// <summary>
        /// True when the choice is categorized as Lights, or when its saved paint material under
        /// the primary material has a lamp. This lets a part that was given a lamp later also
        /// appear among the lights.
        /// </summary>
        private bool GarageChoiceHasLamp(DriveMaterialNames.Choice choice) {
            var paintSurface = PaintSetupSurface();
            if (GarageCategoryFor(choice) == VehicleGarageCategory.Lights) return true;
            return VehicleSetupSession.Track.Drive.Paint.GetMaterial(
                choice.Key, paintSurface.PrimaryMaterial)?.Lamp != null;
        }
        /// <summary>
        /// Each choice lands in its own category, and Lights also takes any choice with a lamp, so
        /// one part can be listed in two categories. Lights are sorted by lamp kind and the others
        /// by VehicleGarageMaterials.Priority. OrderBy is stable, so ties keep the order of
        /// _driveMaterialChoices.
        /// </summary>
        private void RebuildGarageCategories() {
            _garageChoices.Clear();
            foreach (VehicleGarageCategory category in Enum.GetValues(typeof(VehicleGarageCategory)))
                _garageChoices[category] = _driveMaterialChoices
                    .Where(c => GarageCategoryFor(c) == category ||
                                (category == VehicleGarageCategory.Lights && GarageChoiceHasLamp(c)))
                    .OrderBy(c => category == VehicleGarageCategory.Lights
                        ? GarageLampPriority(c)
                        : VehicleGarageMaterials.Priority(c.Label))
                    .ToArray();
            // A category with no parts gets a disabled card reading "Unavailable"; for example, 3
            // parts reads "3 parts".
            for (int i = 0; i < 4; i++) {
                int count = _garageChoices[(VehicleGarageCategory)i].Length;
                _garageCards[i].interactable = count > 0;
                _garageCardDetails[i].text = count > 0 ? count + " parts" : "Unavailable";
            }
        }
        /// <summary>
        /// Linked body names in Vehicle all fold into "Body". Lights are grouped by lamp kind, and
        /// a saved lamp wins over the original one. Anything else, including glow lamps, falls back
        /// to the label-based group table.
        /// </summary>
        private string GarageGroupFor(VehicleGarageCategory category,
                                      DriveMaterialNames.Choice choice) {
            if (category == VehicleGarageCategory.Vehicle &&
                DriveDirtData.LinkedBodyName(choice.Key)) return "Body";
            if (category == VehicleGarageCategory.Lights) {
                var paintSurface = PaintSetupSurface();
                var saved = VehicleSetupSession.Track.Drive.Paint.GetMaterial(
                    choice.Key, paintSurface.PrimaryMaterial);
                var lamp = saved?.Lamp ?? paintSurface.OriginalSettings(choice.Key).Lamp;
                if (lamp != null && lamp.Kind == VehicleLampKind.Headlight) return "Headlights";
                if (lamp != null && lamp.Kind == VehicleLampKind.Taillight) return "Rear lights";
            }
            return VehicleGarageMaterials.Group(category, choice.Label);
        }
        /// <summary>
        /// Sort key for Lights: headlights 0, taillights 1, glow 2, and 3 for anything else,
        /// including a choice with no lamp. The saved lamp takes precedence over the original one,
        /// as in GarageGroupFor.
        /// </summary>
        private int GarageLampPriority(DriveMaterialNames.Choice choice) {
            var paintSurface = PaintSetupSurface();
            var saved = VehicleSetupSession.Track.Drive.Paint.GetMaterial(
                choice.Key, paintSurface.PrimaryMaterial);
            var lamp = saved?.Lamp ?? paintSurface.OriginalSettings(choice.Key).Lamp;
            if (lamp != null && lamp.Kind == VehicleLampKind.Headlight) return 0;
            if (lamp != null && lamp.Kind == VehicleLampKind.Taillight) return 1;
            if (lamp != null && lamp.Kind == VehicleLampKind.Glow) return 2;
            return 3;
        }
        /// <summary>
        /// Returns to the home or showroom view. Open menus and the driver panel are closed,
        /// editing ends, and the setup window and material overlay are hidden. The camera reframes
        /// with auto orbit on, and layout is forced because the toolbar's position depends on the
        /// editing and showroom flags.
        /// </summary>
        private void ShowGarageHome(bool showroom) {
            if (!sessionSetupVisible()) return;
            ClearDriveInputFocus(); CloseDriveSoundMenu();
            CloseDriveMaterialMenu(); CloseGarageDriver();
            _garageEditing = false; _garageShowroom = showroom;
            _customizationHighlightUntil = 0f;
            // Page 4 is the parts page that RefreshGarageSelection and LayoutVehicleGarage test
            // for. Finish mode 0 resets the finish tab.
            _driveSetupPage = 4; ShowDriveFinishMode(0);
            _driveSetupWindow.gameObject.SetActive(false);
            _driveMaterialOverlay.gameObject.SetActive(false);
            _garageTiles.gameObject.SetActive(!showroom); _driveOrbitToolbar.gameObject.SetActive(true);
            _driveOrbitToolbar.SetAsLastSibling();
            // The active navigation button takes the green highlight and the other takes the
            // normal control color.
            _garageGarageButton.image.color = showroom ? EditorControl : new Color(.13f,.28f,.2f);
            _garageShowroomButton.image.color = showroom ? new Color(.13f,.28f,.2f) : EditorControl;
            _garageBreadcrumb.text = showroom ? "SHOWROOM" : "GARAGE";
            FrameCustomizationCar();
            _customizationOrbit.Auto = true;
            RefreshCustomizationOrbitCaption();
            // Previews are only queued again when they were flagged dirty.
            if (_garagePreviewsDirty) QueueGaragePreviews();
            LayoutVehicleGarage(true);
        }
        /// <summary>
        /// Does nothing when the category has no choices. Otherwise it opens the parts page and
        /// picks a starting group: the first group in the category's order that has any choice. For
        /// Vehicle, when the primary material belongs to the category, its own group is used
        /// instead.
        /// </summary>
        private void OpenGarageCategory(VehicleGarageCategory category) {
            DriveMaterialNames.Choice[] choices;
            if (!sessionSetupVisible() ||
                !_garageChoices.TryGetValue(category, out choices) || choices.Length == 0) return;
            CloseGarageDriver();
            ClearDriveInputFocus(); _garageCategory = category; _garageEditing = true; _garageShowroom = false;
            ShowDriveSetupPage(4);
            // The category is set again after ShowDriveSetupPage, so the requested category holds
            // even if that call changed it.
            _garageCategory = category; _driveSetupWindow.gameObject.SetActive(true);
            _driveSetupWindow.SetAsLastSibling();
            _garageTiles.gameObject.SetActive(false);
            _driveOrbitToolbar.SetAsLastSibling();
            string primary = PaintSetupSurface()?.PrimaryMaterial;
            var selected = choices.FirstOrDefault(c => c.Key == primary) ?? choices[0];
            string group = VehicleGarageMaterials.Groups(category).FirstOrDefault(g => choices.Any(c => GarageGroupFor(category, c) == g));
            if (category == VehicleGarageCategory.Vehicle &&
                selected.Key == primary) {
                group = GarageGroupFor(category, selected);
            }
            // If no group name matched, the group is null and SelectGarageGroup returns without
            // changing anything.
            SelectGarageGroup(group);
            LayoutVehicleGarage(true);
        }
        /// <summary>
        /// Ignores a group with no choices in the current category. Otherwise it selects the
        /// primary material when it is in the group, or else the group's first part. Lights open on
        /// finish mode 2 and other categories on mode 0; the view is then refreshed and the camera
        /// focused on the part.
        /// </summary>
        private void SelectGarageGroup(string group) {
            DriveMaterialNames.Choice[] choices;
            if (!_garageChoices.TryGetValue(_garageCategory, out choices)) return;
            var group2 = choices.Where(c => GarageGroupFor(_garageCategory, c) == group).ToArray();
            if (group2.Length == 0) return;
            _garageGroup = group; _driveMaterialLightsOnly = _garageCategory == VehicleGarageCategory.Lights;
            string primary = PaintSetupSurface()?.PrimaryMaterial;
            SelectDriveMaterial((group2.FirstOrDefault(c => c.Key == primary) ?? group2[0]).Key);
            ShowDriveFinishMode(_garageCategory == VehicleGarageCategory.Lights ? 2 : 0);
            RefreshGarageSelection();
            FocusGaragePart();
        }
        /// <summary>
        /// Builds the list behind the part dropdown: the current category's choices in the current
        /// group, or an empty array when the category has no entry.
        /// </summary>
        private DriveMaterialNames.Choice[] GarageGroupChoices() {
            DriveMaterialNames.Choice[] choices;
            if (!_garageChoices.TryGetValue(_garageCategory, out choices))
                return Array.Empty<DriveMaterialNames.Choice>();
            var filtered = choices.Where(c => GarageGroupFor(_garageCategory, c) == _garageGroup);
            // With linking on, wheel parts sharing a WheelSignature collapse to one entry, keeping
            // the currently selected key when it is in the set. For example, four wheels with one
            // signature give a single dropdown entry.
            if (_garageCategory == VehicleGarageCategory.Wheels && _garageWheelLink) {
                var selected = VehicleSetupSession.Track.Drive.Paint.MaterialName;
                filtered = filtered.GroupBy(c => VehicleGarageMaterials.WheelSignature(c.Key))
                    .Select(g => g.FirstOrDefault(c => c.Key == selected) ?? g.First());
            }
            string primary = PaintSetupSurface()?.PrimaryMaterial;
            // While the advanced overlay is closed, linked body parts other than the primary
            // material are hidden, so the body shows as a single part.
            if (_garageCategory == VehicleGarageCategory.Vehicle &&
                !_driveMaterialOverlay.gameObject.activeSelf)
                filtered = filtered.Where(c => !DriveDirtData.LinkedBodyName(c.Key) ||
                                               c.Key == primary);
            return filtered.ToArray();
        }
        /// <summary>
        /// Syncs the garage controls from the paint's selected material. Outside editing on page 4,
        /// the group bar, advanced button and dropdown are hidden, and the method stops after
        /// hiding the link button.
        /// </summary>
        private void RefreshGarageSelection() {
            if (_vehicleGarageRoot == null || !sessionSetupVisible()) return;
            bool editing = _garageEditing && _driveSetupPage == 4;
            _garageGroups.gameObject.SetActive(editing); _garageAdvancedButton.gameObject.SetActive(editing);
            _garagePartDropdown.gameObject.SetActive(editing);
            _garageLinkCaption.text = "Link matching wheels: " +
                (_garageWheelLink ? "On" : "Off");
            _garageWheelLinkButton.gameObject.SetActive(false);
            if (!editing) return;

            var selected = VehicleSetupSession.Track.Drive.Paint.MaterialName;
            var selectedChoice = _driveMaterialChoices.FirstOrDefault(c => c.Key == selected);
            if (selectedChoice != null) {
                // When the selected part's presence in Lights no longer matches whether it has a
                // lamp, for example after a lamp was added, the categories are rebuilt.
                if ((_garageChoices.TryGetValue(VehicleGarageCategory.Lights, out DriveMaterialNames.Choice[] lampChoices) &&
                    lampChoices.Any(c => c.Key == selectedChoice.Key)) != GarageChoiceHasLamp(selectedChoice))
                    RebuildGarageCategories();
                // When the selected part is not in the current category, the view moves to the
                // part's own category; the group always follows the selected part.
                if (!_garageChoices.TryGetValue(_garageCategory, out DriveMaterialNames.Choice[] currentChoices) ||
                    !currentChoices.Any(c => c.Key == selectedChoice.Key))
                    _garageCategory = GarageCategoryFor(selectedChoice);
                _garageGroup = GarageGroupFor(_garageCategory, selectedChoice);
            }
            _garageWheelLinkButton.gameObject.SetActive(_garageCategory == VehicleGarageCategory.Wheels);
            _driveSetupStatus.text = _garageTitle.text + "\n" +
                GarageCategoryNames[(int)_garageCategory] + "  /  " + _garageGroup;
            string[] groups = VehicleGarageMaterials.Groups(_garageCategory);
            var choices = _garageChoices[_garageCategory];
            // groups is read at indices 0–3, so each category's Groups list must have at least
            // four names. A group button is enabled only if some choice falls in its group.
            for (int i = 0; i < 4; i++) {
                var button = _garageGroupButtons[i];
                button.GetComponentInChildren<TextMeshProUGUI>().text = groups[i];
                button.interactable = choices.Any(c => GarageGroupFor(_garageCategory, c) == groups[i]);
                button.image.color = groups[i] == _garageGroup ? new Color(.13f,.28f,.2f) : EditorControl;
            }
            var partChoices = GarageGroupChoices();
            // partIndex is 1-based and becomes 0 when the selection is not listed. The dropdown
            // then gets -1, and Math.Max shows it as 1. For example, the third of five parts gives
            // dropdown index 2 and "3 of 5"; an empty list gives "1 of 1".
            int partIndex = Array.FindIndex(partChoices, c => c.Key == selected) + 1;
            SetVehicleChoices(_garagePartDropdown,
                partChoices.Select(c =>
                    DriveDirtData.LinkedBodyName(c.Key) &&
                    !_driveMaterialOverlay.gameObject.activeSelf
                        ? "Body paint" : c.Label)
                    .ToArray(),
                partIndex - 1);
            // With one part or none there is nothing to choose, so the dropdown is disabled.
            _garagePartDropdown.interactable = partChoices.Length > 1;
            _garageBreadcrumb.text = GarageCategoryNames[(int)_garageCategory] +
                "  /  " + _garageGroup + "  /  " +
                Math.Max(1, partIndex) + " of " + Math.Max(1, partChoices.Length);
        }
        /// <summary>
        /// Opens the tuning page (page 0) in edit mode. Unlike the home view, the camera stops
        /// auto-orbiting.
        /// </summary>
        private void OpenGarageTuning() {
            if (!sessionSetupVisible()) return;
            ClearDriveInputFocus();
            _garageEditing = true;
            _garageShowroom = false;
            CloseGarageDriver();
            ShowDriveSetupPage(0);
            _garageTiles.gameObject.SetActive(false); _driveSetupWindow.gameObject.SetActive(true);
            _driveSetupWindow.SetAsLastSibling(); _garageBreadcrumb.text = "GARAGE  /  TUNING";
            FrameCustomizationCar();
            _customizationOrbit.Auto = false; RefreshCustomizationOrbitCaption();
            LayoutVehicleGarage(true);
        }
        /// <summary>
        /// Closes the advanced overlay if it is open. Otherwise it opens the overlay with the
        /// search cleared and the edited-only filter off, limited to lights when the Lights
        /// category is active.
        /// </summary>
        private void ToggleGarageAdvanced() {
            if (_driveMaterialOverlay.gameObject.activeSelf) { CloseDriveMaterialMenu(); return; }
            _driveMaterialSearch.SetTextWithoutNotify(""); _driveMaterialLightsOnly = _garageCategory == VehicleGarageCategory.Lights;
            _driveMaterialEditedOnly = false;
            _driveMaterialOverlay.gameObject.SetActive(true); _driveMaterialOverlay.SetAsLastSibling();
            RefreshDriveMaterialMenu(true);
            if (SPTVFXUITheme.GarageAutoFrame) FrameCustomizationCar();
        }
        /// <summary>
        /// Returns true only when it stepped back to the garage home. The footer's back button
        /// closes the setup on false.
        /// </summary>
        private bool BackVehicleGarage() {
            if (!sessionSetupVisible()) return false;
            if (_garageEditing || _garageShowroom) { ShowGarageHome(false); return true; }
            return false;
        }
        /// <summary>
        /// True when the mouse is over the header, the category tiles, the footer or the driver
        /// panel.
        /// </summary>
        private bool PointerOverVehicleGarage(Vector3 mouse) {
            return PointerOverRect(_garageHeader, mouse) || PointerOverRect(_garageTiles, mouse) ||
                   PointerOverRect(_garageFooter, mouse) || PointerOverRect(_garageDriverPanel, mouse);
        }
        /// <summary>
        /// Unforced calls return early when the canvas size matches the cached size. Card width is
        /// the tile width minus WorkspaceRowHeight, split four ways, and card i starts at
        /// i·(spacing+12). For example, a canvas 1000 wide gives a tile width of min(1100, 936) =
        /// 936.
        /// </summary>
        private void LayoutVehicleGarage(bool force = false) {
            if (_vehicleGarageRoot == null) return;
            Vector2 size = ((RectTransform)_canvasObject.transform).rect.size;
            if (!force && size == _garageCanvasSize) return;
            _garageCanvasSize = size;
            float width = Math.Min(1100f, size.x - 64f);
            float spacing = (width - WorkspaceRowHeight) / 4f;
            _garageTiles.sizeDelta = new Vector2(width, 196f);
            for (int i = 0; i < 4; i++) {
                RectTransform card = (RectTransform)_garageCards[i].transform;
                SetPanelRect(card, i * (spacing + 12f), 35f, spacing, AnimatorBodyTop);
                SetPanelRect(_garageCardImages[i].rectTransform, 0f, 0f, spacing, 101f);
                SetPanelRect((RectTransform)card.Find("Category accent"), 0f, 101f, spacing, 3f);
                SetPanelRect((RectTransform)card.Find("Category title"), 14f, 113f, spacing - 28f, 31f);
                SetPanelRect(_garageCardDetails[i].rectTransform, spacing - 102f, 79f, 88f, WorkspaceInspectorInset);
            }
            // While editing, the orbit toolbar shifts left by the smaller of AnimatorChannelWidth
            // and 14% of the canvas width. It sits at height 100 when editing or in the showroom,
            // and at 302 above the cards on the home view.
            _driveOrbitToolbar.anchoredPosition = new Vector2(
                _garageEditing ? -Math.Min(AnimatorChannelWidth, size.x * 0.14f) : 0f,
                _garageEditing || _garageShowroom ? 100f : 302f);
            _garageTitle.gameObject.SetActive(!_garageEditing);
            _garageSubtitle.gameObject.SetActive(!_garageEditing);
            _garageHighlightButton.gameObject.SetActive(_garageEditing && _driveSetupPage == 4);
            _garageAutoFrameButton.gameObject.SetActive(_garageEditing && _driveSetupPage == 4);
            // The toolbar is widened to fit the highlight and auto-frame buttons, which show only
            // when editing on page 4.
            bool hasGarageActions = _garageHighlightButton.gameObject.activeSelf;
            _driveOrbitToolbar.sizeDelta = new Vector2(hasGarageActions ? 632f : 300f, 48f);
            // Only forced layouts re-anchor the panels: the setup window to the right middle and
            // the material overlay to the left middle.
            if (force) {
                _driveSetupWindow.anchorMin = _driveSetupWindow.anchorMax = new Vector2(1f, .5f);
                _driveSetupWindow.anchoredPosition = new Vector2(-273f, 0f);
                _driveMaterialOverlay.anchorMin = _driveMaterialOverlay.anchorMax = new Vector2(0f, .5f);
                _driveMaterialOverlay.anchoredPosition = new Vector2(198f, 0f);
            }
        }
        /// <summary>
        /// The body bounds' center is scaled and taken back through the inverse model basis. It is
        /// then placed in world space with the target's rotation and position.
        /// </summary>
        private Vector3 GarageCarCenter() {
            var session = VehicleSetupSession;
            var modelLocal = DriveMath.Inverse(session.ModelBasis) * (session.BodyBounds.center * session.Scale);
            return session.Target.position + session.Target.rotation * modelLocal;
        }
    }
}
