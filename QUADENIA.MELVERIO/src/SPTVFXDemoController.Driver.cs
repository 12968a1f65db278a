/*
 * Runs the garage workflow that seats a driver or passenger in a car under setup, along with that
 * occupant's gear and the item a passenger holds. The picker and panel handlers change only
 * _garageDriverDraft and _garageHeldDraft. ApplyGarageDriver reads those drafts, builds the actor
 * visual asynchronously, and commits the result to the project. If the new occupant has the same
 * source and body as the current one, the actor is swapped in place. Otherwise the old occupants
 * are cleared and a new pose actor is added with an ActorPose track attached to the car. The gear
 * and held-item panels hide the sibling panels they cover, remember them in lists, and restore
 * them on close. _garageDriverBusy blocks overlapping applies and UI edits.
 */
using System.Linq;

namespace QUADENIA.MELVERIO {
    public sealed partial class SPTVFXDemoController : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Because the method is async void, every failure is handled inside it. The guards run in
        /// a fixed order: panel hidden or already applying, then an actor load in flight, then the
        /// CanLoadPoseActor checks, then the actor limit. Only after the guards pass are the busy
        /// flags set and the await started.
        /// </summary>
        private async void ApplyGarageDriver() {
            SPTVFXDemoController.DriveSession session = VehicleSetupSession;
            if (!sessionSetupVisible() || _garageDriverBusy) {
                return;
            }
            if (_poseActorLoadBusy) {
                ShowEditorNotification("Wait for the current actor to finish loading.", false);
                return;
            }
            string loadError;
            if (!CanLoadPoseActor(out loadError)) {
                ShowEditorNotification(loadError, true);
                return;
            }
            // The limit only blocks when the car has no current occupant. Replacing an existing
            // occupant can still go ahead, because the count then stays the same or is reduced by
            // ClearGarageDriver before the add.
            if (_project.PoseActors.Count >= MaximumTimelineHistoryStates && GarageDriver() == null) {
                ShowEditorNotification("The project has reached its actor limit.", true);
                return;
            }
            SPTVFXDemoController.PoseActorVisual visual = new SPTVFXDemoController.PoseActorVisual();
            SPTVFXDemoProject project = _project;
            int visit = _garageDriverVisit;
            bool installed = false;
            // Both flags stay set across the await. The finally block clears them on every exit
            // path, including the early return after the await.
            _garageDriverBusy = _poseActorLoadBusy = true;
            RefreshGarageDriver();
            try {
                // The null-conditional yields null when the car has no SPTVFXRouteWheelRig, so
                // that case fails with the same "no driver seat" error.
                VehicleDriverSetup setup = session.Target.GetComponent<SPTVFXRouteWheelRig>()?.Driver;
                if (setup == null) {
                    throw new System.InvalidOperationException("This car has no driver seat.");
                }
                DriverAppearance appearance = _garageDriverDraft?.Copy();
                string sourceId = null;
                // Source values 1 and 2 take the occupant from a recorded actor in project.Actors.
                // Every other source value leaves sourceId null, and the occupant counts as
                // custom.
                if (_garageDriverSource == 1 || _garageDriverSource == 2) {
                    DemoActorDefinition source = project.Actors.FirstOrDefault(a => a.Id == _garageDriverActorId);
                    if (source == null) {
                        throw new System.InvalidOperationException("Choose a recorded actor.");
                    }
                    // This rejects the recorded actor when some other pose actor already hides it
                    // and that pose actor is not one of this car's occupants. Re-seating the same
                    // recorded actor in this same car is still allowed.
                    if (project.PoseActors.Any(a => a.HideSource && a.SourceActorId == source.Id && !GarageDriverTracks(session.Track).Any(t => t.TargetKey == a.Id))) {
                        throw new System.InvalidOperationException("This recorded actor is already seated. Remove them from that seat first.");
                    }
                    sourceId = source.Id;
                }
                DemoPoseActor previous = GarageDriver();
                DriverAppearance previousAppearance = DriverAppearanceData.Read(previous?.Appearance);
                // gearOnly needs three things: an existing occupant, the same source kind (both
                // custom, or both hiding the same recorded actor), and the same body per SameBody.
                // For example, a custom occupant whose new draft changes only cosmetics gives
                // gearOnly true, so the actor keeps its id, its pose and its track.
                bool gearOnly = previous != null
                    && (sourceId == null ? !previous.HideSource : previous.HideSource && previous.SourceActorId == sourceId)
                    && DriverAppearanceData.SameBody(previousAppearance, appearance);
                // Only passenger seats carry a copy of the held-item draft. The driver seat always
                // gets null.
                appearance.HeldItem = VehicleSeatData.IsPassenger(_garageSeatKind) ? _garageHeldDraft?.Copy() : null;
                // The definition's source id is the chosen recorded actor if there is one.
                // Otherwise, on a gear-only change, it is the previous occupant's source id, and
                // in all other cases it is null.
                DemoActorDefinition definition = DriverAppearanceData.Definition(appearance, sourceId ?? (gearOnly ? previous.SourceActorId : null));
                // A new actor gets a "pose:" id followed by 32 hex digits, with a standalone,
                // ungrounded base pose at the car's position.
                DemoPoseActor actor = new DemoPoseActor {
                    Id = "pose:" + System.Guid.NewGuid().ToString("N"),
                    Name = appearance.Persona,
                    SourceActorId = definition.Id,
                    Appearance = definition,
                    HideSource = sourceId != null,
                    ShowWeapon = false,
                    BasePose = new DemoActorPoseState { Standalone = true, Grounded = false, Position = (DemoVector3)session.Target.position }
                };
                // On a gear-only change the previous actor is copied, so its id, pose and settings
                // carry over and only the appearance definition is replaced.
                if (gearOnly) {
                    actor = previous.Copy();
                    actor.Appearance = definition;
                }
                // Cancelling the token ends up in the empty OperationCanceledException handler, so
                // a cancelled load shows no notification.
                await BuildPoseActorVisual(actor, project, visual, _poseActorCancellation.Token);
                // If the project was swapped, the visit counter moved, the setup session changed,
                // the car was destroyed or its track was removed during the await, the result is
                // dropped. Returning here still runs the finally block, which releases the visual
                // because installed is still false.
                if ((object)project != (object)_project || visit != _garageDriverVisit || (object)VehicleSetupSession != (object)session || session.Target == null || !project.Tracks.Contains(session.Track)) {
                    return;
                }
                SPTVFXDemoController.VehicleDriverRig rig = GetVehicleDriverRig(visual.Actor);
                // All five bones must be found, or the seat cannot be applied to this character.
                if (rig.Pelvis == null || rig.LeftHand == null || rig.RightHand == null || rig.LeftFoot == null || rig.RightFoot == null) {
                    throw new System.InvalidOperationException("This character is missing a driving skeleton.");
                }
                VehiclePassengerSeat seat = VehicleSeatData.Find(setup, _garageSeatKind);
                if (VehicleSeatData.IsPassenger(_garageSeatKind) && seat == null) {
                    throw new System.InvalidOperationException("This seat is no longer available.");
                }
                string historyName = gearOnly ? "Change occupant equipment" : "Seat occupant in " + session.Track.TargetName;
                // When the world editor does not open a driver history entry, a timeline undo
                // state is pushed instead. Either way the change is recorded before any mutation.
                if (!SPTVFXWorldEditorController.BeginDriverHistory(historyName)) {
                    PushTimelineUndoState(historyName, true, -1);
                }
                RestoreActorAttachments();
                RestoreActorPoseBase();
                if (gearOnly) {
                    SPTVFXDemoController.PoseActorVisual oldVisual;
                    // The actor keeps the same id, so the old visual under that key is released
                    // before the dictionary entry is overwritten.
                    if (_poseActorVisuals.TryGetValue(actor.Id, out oldVisual)) {
                        ReleasePoseActorVisual(oldVisual);
                    }
                    _poseActorVisuals[actor.Id] = visual;
                    // Replacing the actor at the previous one's index keeps the order of
                    // PoseActors unchanged.
                    project.PoseActors[project.PoseActors.IndexOf(previous)] = actor;
                    _vehicleDriverRigs[actor.Id] = rig;
                    // Cached restore and load-failure entries for this id belonged to the old
                    // visual. They are dropped so they do not carry over to the new one.
                    _poseRestores.Remove(actor.Id);
                    _poseActorLoadFailures.Remove(actor.Id);
                } else {
                    ClearGarageDriver(session.Track);
                    project.PoseActors.Add(actor);
                    _poseActorVisuals.Add(actor.Id, visual);
                    // The track name is the seat label and the persona: "Driver / <persona>" for
                    // the "Vehicle" seat kind, otherwise "<seat name> / <persona>". The attachment
                    // follows the car's rotation and sits at the seat offset with no extra
                    // rotation.
                    project.Tracks.Add(new DemoTimelineTrack {
                        Kind = DemoTrackKind.ActorPose,
                        TargetKey = actor.Id,
                        TargetName = actor.Name,
                        Name = (_garageSeatKind == "Vehicle" ? "Driver" : seat.Name) + " / " + actor.Name,
                        ActorAttachment = new SPTVFXLightAttachment {
                            Kind = _garageSeatKind,
                            ObjectKey = session.Track.TargetKey,
                            ObjectPath = session.Track.TargetPath,
                            TargetName = session.Track.TargetName,
                            FollowRotation = true,
                            OffsetPosition = seat != null ? seat.Position : setup.Seat,
                            OffsetRotation = (DemoQuaternion)UnityEngine.Quaternion.identity
                        }
                    });
                }
                // installed is set only after every project change has been made. The finally
                // block relies on it to decide whether to discard the visual.
                installed = true;
                _poseVisualsDirty = true;
                MarkProjectEdited();
                ApplyReplayWorldFrame();
                RefreshAll(null);
                // A null seat reads as "Driver" in the message.
                ShowEditorNotification(actor.Name + " seated in " + (seat?.Name ?? "Driver") + ".", false);
            } catch (System.OperationCanceledException) {
            } catch (System.Exception ex) {
                DemoError("driver creation failed", ex);
                ShowEditorNotification("Actor could not be seated: " + ex.Message, true);
            } finally {
                // On any failed or abandoned apply, the rig entry keyed by the visual's recorded
                // id is removed and the unused visual is released.
                if (!installed) {
                    if (visual.Actor != null) {
                        _vehicleDriverRigs.Remove(visual.Actor.RecordedId);
                    }
                    ReleasePoseActorVisual(visual);
                }
                _garageDriverBusy = _poseActorLoadBusy = false;
                // The visuals are marked dirty on every exit path, so the next refresh rebuilds
                // them whether or not the seat was applied.
                _poseVisualsDirty = true;
                RefreshGarageDriver();
            }
        }
        /// <summary>
        /// The tracks are copied to an array because the loop removes entries from _project.Tracks.
        /// A custom-appearance occupant is deleted completely: its world-editor children, the
        /// actor, its ActorPose tracks, its visual, its rig and its cached state. Any other
        /// occupant stays in the project and is only unattached from the car.
        /// </summary>
        private void ClearGarageDriver(DemoTimelineTrack car) {
            foreach (DemoTimelineTrack track in GarageDriverTracks(car).ToArray()) {
                DemoPoseActor actor = FindPoseActor(track.TargetKey);
                if (actor != null && DriverAppearanceData.IsCustom(actor.Appearance)) {
                    SPTVFXWorldEditorController.DeleteDriverChildren(actor.Id);
                    _project.PoseActors.Remove(actor);
                    _project.Tracks.RemoveAll(t => t.Kind == DemoTrackKind.ActorPose && t.TargetKey == actor.Id);
                    SPTVFXDemoController.PoseActorVisual actorVisual;
                    if (_poseActorVisuals.TryGetValue(actor.Id, out actorVisual)) {
                        ReleasePoseActorVisual(actorVisual);
                        _poseActorVisuals.Remove(actor.Id);
                    }
                    _vehicleDriverRigs.Remove(actor.Id);
                    _poseRestores.Remove(actor.Id);
                    _poseActorLoadFailures.Remove(actor.Id);
                } else {
                    track.ActorAttachment = null;
                }
            }
        }
        /// <summary>
        /// This does nothing when the panel is hidden, an apply is running, or the car has no
        /// occupant tracks. Otherwise it follows the same sequence as the commit in
        /// ApplyGarageDriver: history, restore, clear, then a refresh.
        /// </summary>
        private void RemoveGarageDriver() {
            if (!sessionSetupVisible() || _garageDriverBusy || !GarageDriverTracks(VehicleSetupSession.Track).Any()) {
                return;
            }
            if (!SPTVFXWorldEditorController.BeginDriverHistory("Remove car occupant")) {
                PushTimelineUndoState("Remove car occupant", true, -1);
            }
            RestoreActorAttachments();
            RestoreActorPoseBase();
            ClearGarageDriver(VehicleSetupSession.Track);
            _poseVisualsDirty = true;
            MarkProjectEdited();
            ApplyReplayWorldFrame();
            RefreshAll(null);
            RefreshGarageDriver();
        }
        /// <summary>
        /// Builds one row per cosmetic slot, spaced 66 units apart from a top of 58; for example,
        /// index 2 gives a row top of 190. Each row has a toggle that enables or disables the
        /// slot's item and a button that opens the picker with field 6 + slot.
        /// </summary>
        private void BuildGarageOccupantGear(UnityEngine.RectTransform parent) {
            _garageGearButton = Button(parent, "GEAR", 20f, 508f, 410f, 34f, OpenGarageOccupantGear, false, false);
            Text("Independent seats", parent, "Each seat can be filled or left empty independently.", 11, UnityEngine.FontStyle.Normal, Muted, 20f, 550f, 410f, 20f);
            _garageGearPanel = Top("Occupant gear", parent, 12f, 8f, 426f, 630f);
            Image(_garageGearPanel, EditorPanel, true);
            Text("Gear heading", _garageGearPanel, "OCCUPANT GEAR", 17, UnityEngine.FontStyle.Bold, TextColor, 8f, 4f, 310f, BoneCamRowHeight);
            Button(_garageGearPanel, "BACK", 326f, 3f, 92f, BoneCamRowHeight, CloseGarageOccupantGear, false, false);
            for (int index = 0; index < OccupantCosmetics.Slots.Length; index++) {
                // The loop index is copied so that each listener and picker lambda keeps its own
                // slot number.
                int slot = index;
                float rowTop = 58 + index * 66;
                UnityEngine.RectTransform row = Top(OccupantCosmetics.Labels[index], _garageGearPanel, 8f, rowTop, 142f, 40f);
                Image(row, new UnityEngine.Color(0f, 0f, 0f, 0f), true);
                UnityEngine.RectTransform checkbox = Top("Checkbox", row, 0f, 9f, 22f, 22f);
                UnityEngine.UI.Image checkboxImage = Image(checkbox, EditorControl, true);
                UnityEngine.UI.Toggle toggle = row.gameObject.AddComponent<UnityEngine.UI.Toggle>();
                _garageGearToggles[index] = toggle;
                toggle.targetGraphic = checkboxImage;
                toggle.graphic = Image(Top("Checked", checkbox, 5f, 5f, 12f, 12f), Accent, false);
                Text("Label", row, OccupantCosmetics.Labels[index], 13, UnityEngine.FontStyle.Normal, TextColor, BoneCamRowHeight, 0f, 110f, 40f).alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                // A value change only flips Enabled on an item already in the slot; an empty slot
                // ignores it. Changes are also ignored while a refresh is writing the toggles or
                // an apply is running.
                toggle.onValueChanged.AddListener(value => {
                    if (_garageGearRefreshing || _garageDriverBusy) {
                        return;
                    }
                    OccupantCosmetic item = GarageGearItem(slot);
                    if (item != null) {
                        item.Enabled = value;
                    }
                    RefreshGarageGear();
                });
                _garageGearItems[index] = Button(_garageGearPanel, "None", 152f, rowTop, 266f, 40f, () => OpenDriverPicker(6 + slot), false, false);
                TMPro.TextMeshProUGUI label = _garageGearItems[index].GetComponentInChildren<TMPro.TextMeshProUGUI>();
                label.richText = false;
                label.fontSize = 12f;
                label.enableWordWrapping = false;
                label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            }
            Text("Gear note", _garageGearPanel, "Choose items and tick the gear to show.\nApply with Seat Actor or Replace Occupant.\nDriver POV hides headgear in driving and playback.\nBackpacks are excluded.", 12, UnityEngine.FontStyle.Normal, Muted, 8f, 470f, 410f, 94f);
            // The panel starts hidden; OpenGarageOccupantGear shows it.
            _garageGearPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Returns the first draft cosmetic whose slot matches the slot at the given index. It
        /// returns null when there is no draft, the draft has no cosmetics, or nothing fills that
        /// slot.
        /// </summary>
        private OccupantCosmetic GarageGearItem(int index) {
            OccupantCosmetic[] cosmetics = _garageDriverDraft?.Cosmetics;
            if (cosmetics == null) {
                return null;
            }
            return cosmetics.FirstOrDefault(c => c.Slot == OccupantCosmetics.Slots[index]);
        }
        /// <summary>
        /// Merges the source's gear into the draft once. Source 3 looks up the catalog passenger
        /// with the draft's persona, while sources 1 and 2 read the recorded actor. Items the draft
        /// already has win. For example, a draft with a head item and a source with head and vest
        /// items ends up with the draft's head item and a copy of the source's vest.
        /// </summary>
        private void InitializeGarageGear() {
            if (_garageDriverDraft == null || _garageDriverDraft.GearInitialized) {
                return;
            }
            OccupantCosmetic[] sourceGear = null;
            if (_garageDriverSource == 3) {
                sourceGear = BossPassengerCatalog.All.FirstOrDefault(p => p.Persona == _garageDriverDraft.Persona)?.Cosmetics;
            } else if (_garageDriverSource == 1 || _garageDriverSource == 2) {
                sourceGear = DriverAppearanceData.FromRecording(_project.Actors.FirstOrDefault(a => a.Id == _garageDriverActorId), false, null, null).Cosmetics;
            }
            OccupantCosmetic[] existing = _garageDriverDraft.Cosmetics ?? System.Array.Empty<OccupantCosmetic>();
            _garageDriverDraft.Cosmetics = existing
                .Concat((sourceGear ?? System.Array.Empty<OccupantCosmetic>())
                    .Where(c => !existing.Any(e => e.Slot == c.Slot))
                    .Select(c => c.Copy()))
                .ToArray();
            // Setting GearInitialized stops later openings from adding source items back into
            // slots the user has since changed or emptied.
            _garageDriverDraft.GearInitialized = true;
        }
        /// <summary>
        /// The draft becomes null when the recorded actor is not found or when FromRecording
        /// throws; in the second case the error message is shown.
        /// </summary>
        private void LoadGarageRecordedDraft() {
            DemoActorDefinition recorded = _project.Actors.FirstOrDefault(a => a.Id == _garageDriverActorId);
            try {
                _garageDriverDraft = recorded == null ? null : DriverAppearanceData.FromRecording(recorded, false, null, null);
                if (_garageDriverDraft != null) {
                    _garageDriverDraft.Persona = FriendlyActorName(_garageDriverDraft.Persona);
                }
            } catch (System.Exception ex) {
                _garageDriverDraft = null;
                ShowEditorNotification(ex.Message, true);
            }
        }
        /// <summary>
        /// Needs a draft and no running apply. Active siblings are hidden and recorded only when
        /// the panel is not already open. Otherwise the list would be rebuilt from siblings that
        /// are already hidden, and closing would not bring them back.
        /// </summary>
        private void OpenGarageOccupantGear() {
            if (_garageDriverBusy || _garageDriverDraft == null) {
                return;
            }
            InitializeGarageGear();
            if (!_garageGearPanel.gameObject.activeSelf) {
                _garageGearCovered.Clear();
                foreach (UnityEngine.Transform child in _garageDriverPanel) {
                    if (child != _garageGearPanel && child != _garageDriverPicker && child.gameObject.activeSelf) {
                        _garageGearCovered.Add(child.gameObject);
                        child.gameObject.SetActive(false);
                    }
                }
            }
            _garageGearPanel.gameObject.SetActive(true);
            // Moving the panel to the last sibling draws it above the rest of the driver panel.
            _garageGearPanel.SetAsLastSibling();
            RefreshGarageGear();
        }
        /// <summary>
        /// Re-shows only the objects the gear panel hid, skipping any that have been destroyed
        /// since, then empties the list.
        /// </summary>
        private void CloseGarageOccupantGear() {
            if (_garageGearPanel == null) {
                return;
            }
            _garageGearPanel.gameObject.SetActive(false);
            foreach (UnityEngine.GameObject covered in _garageGearCovered) {
                if (covered != null) {
                    covered.SetActive(true);
                }
            }
            _garageGearCovered.Clear();
        }
        /// <summary>
        /// Where the picker returns depends on the field it was opened for. Field 12 goes back to
        /// the held-item panel, fields from 6 upward go back to the gear panel, and lower fields
        /// just close the picker.
        /// </summary>
        private void CloseGarageDriverPicker() {
            _garageDriverPicker.gameObject.SetActive(false);
            if (_garageDriverPickField == 12) {
                _garageHeldPanel.gameObject.SetActive(true);
                _garageHeldPanel.SetAsLastSibling();
                RefreshGaragePassengerItems();
                return;
            }
            if (_garageDriverPickField >= 6) {
                _garageGearPanel.gameObject.SetActive(true);
                _garageGearPanel.SetAsLastSibling();
                RefreshGarageGear();
            }
        }
        /// <summary>
        /// The toggles are written without notification, under the refreshing flag. A toggle is
        /// interactable only when its slot has an item, while the item buttons stay clickable so an
        /// empty slot can be filled. With three enabled items the main button reads "GEAR  ·  3
        /// enabled".
        /// </summary>
        private void RefreshGarageGear() {
            _garageGearRefreshing = true;
            for (int index = 0; index < _garageGearToggles.Length; index++) {
                OccupantCosmetic item = GarageGearItem(index);
                _garageGearToggles[index].SetIsOnWithoutNotify(item != null && item.Enabled);
                _garageGearToggles[index].interactable = item != null && !_garageDriverBusy;
                _garageGearItems[index].GetComponentInChildren<TMPro.TextMeshProUGUI>().text = OccupantGearCatalog.Name(item) + "  ›";
                _garageGearItems[index].interactable = !_garageDriverBusy;
            }
            _garageGearRefreshing = false;
            _garageGearButton.interactable = _garageDriverDraft != null && !_garageDriverBusy;
            TMPro.TextMeshProUGUI buttonLabel = _garageGearButton.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            int enabledCount = _garageDriverDraft?.Cosmetics?.Count(c => c.Enabled) ?? 0;
            buttonLabel.text = "GEAR  ·  " + enabledCount.ToString() + " enabled";
            // While the panel is open, the covered objects are set inactive again so that they
            // stay hidden under it.
            if (_garageGearPanel.gameObject.activeSelf) {
                foreach (UnityEngine.GameObject covered in _garageGearCovered) {
                    if (covered != null) {
                        covered.SetActive(false);
                    }
                }
            }
        }
        /// <summary>
        /// Needs a non-null draft. Any existing item in the slot is removed first. If the catalog
        /// knows the template, a copy of it is added and enabled; if not, the slot is left empty.
        /// GearInitialized is set so that a later InitializeGarageGear does not refill the slot.
        /// </summary>
        private void ChooseGarageGear(int index, string template) {
            string slot = OccupantCosmetics.Slots[index];
            System.Collections.Generic.List<OccupantCosmetic> cosmetics = (_garageDriverDraft.Cosmetics ?? System.Array.Empty<OccupantCosmetic>()).Where(c => c.Slot != slot).ToList();
            OccupantCosmetic chosen = OccupantGearCatalog.Find(slot, template)?.Copy();
            if (chosen != null) {
                chosen.Enabled = true;
                cosmetics.Add(chosen);
            }
            _garageDriverDraft.Cosmetics = cosmetics.ToArray();
            _garageDriverDraft.GearInitialized = true;
            RefreshGarageGear();
        }
        /// <summary>
        /// Builds the held-item panel: an item button that opens the picker with field 12, a hand
        /// dropdown, a note, and a hidden grid of grip adjustments.
        /// </summary>
        private void BuildGaragePassengerItems(UnityEngine.RectTransform parent) {
            _garageHeldButton = Button(parent, "HELD ITEM", 232f, 508f, 198f, 34f, OpenGaragePassengerItems, false, false);
            _garageHeldPanel = Top("Passenger held item", parent, 12f, 8f, 426f, 630f);
            Image(_garageHeldPanel, EditorPanel, true);
            Text("Heading", _garageHeldPanel, "PASSENGER HELD ITEM", 17, UnityEngine.FontStyle.Bold, TextColor, 8f, 4f, 310f, BoneCamRowHeight);
            Button(_garageHeldPanel, "BACK", 326f, 3f, 92f, BoneCamRowHeight, CloseGaragePassengerItems, false, false);
            Text("Item label", _garageHeldPanel, "Item", 12, UnityEngine.FontStyle.Normal, Muted, 8f, 64f, 410f, 22f);
            _garageHeldChoice = Button(_garageHeldPanel, "Choose an item", 8f, 92f, 410f, 44f, () => OpenDriverPicker(12), false, false);
            TMPro.TextMeshProUGUI choiceLabel = _garageHeldChoice.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            choiceLabel.richText = false;
            choiceLabel.fontSize = 13f;
            choiceLabel.enableWordWrapping = false;
            choiceLabel.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            Text("Hand label", _garageHeldPanel, "Hand", 12, UnityEngine.FontStyle.Normal, Muted, 8f, 164f, 410f, 22f);
            // Index 1 means the left hand for a "Prop" grip. For any other grip it means the
            // support hand is left free.
            _garageHeldHand = VehicleDropdown(_garageHeldPanel, "Hand", 8f, 192f, 410f, index => {
                if (_garageHeldDraft == null || _garageDriverBusy) {
                    return;
                }
                if (_garageHeldDraft.Grip == "Prop") {
                    _garageHeldDraft.LeftHand = index == 1;
                } else {
                    _garageHeldDraft.FreeSupportHand = index == 1;
                }
                RefreshGaragePassengerItems();
            });
            _garageHeldNote = Text("Hold note", _garageHeldPanel, "", 13, UnityEngine.FontStyle.Normal, Muted, 8f, 244f, 410f, 72f);
            // The lambda runs only when clicked, by which time _garageHeldAdjustments has been
            // assigned a few lines below.
            Button(_garageHeldPanel, "ADJUST GRIP", 8f, 328f, 410f, 32f, () => {
                _garageHeldAdjustments.gameObject.SetActive(!_garageHeldAdjustments.gameObject.activeSelf);
            }, false, false);
            _garageHeldAdjustments = Top("Grip adjustments", _garageHeldPanel, 8f, 370f, 410f, 100f);
            string[] axisNames = new string[] { "X", "Y", "Z" };
            // Axes 0–2 are position and 3–5 are rotation, laid out in a 3×2 grid at left = axis %
            // 3 × 138 and top = axis / 3 × 50. For example, axis 4 sits at (138, 50) and is
            // labelled "Rotation Y (°)".
            for (int axis = 0; axis < 6; axis++) {
                int field = axis;
                float left = axis % 3 * 138;
                float top = axis / 3 * 50;
                Text("Axis", _garageHeldAdjustments, (axis < 3 ? "Position " : "Rotation ") + axisNames[axis % 3] + (axis < 3 ? " (m)" : " (°)"), 10, UnityEngine.FontStyle.Normal, Muted, left, top, AnimatorRulerTop, WorkspaceInspectorInset);
                _garageHeldAdjustFields[axis] = TextInput(_garageHeldAdjustments, "0", left, top + WorkspaceInspectorInset, AnimatorRulerTop, 28f);
                _garageHeldAdjustFields[axis].onEndEdit.AddListener(value => SetGarageHeldAdjustment(field, value));
            }
            _garageHeldAdjustments.gameObject.SetActive(false);
            Text("Apply note", _garageHeldPanel, "Choose None to clear the hands.\nApply with Seat Actor or Replace Occupant.", 12, UnityEngine.FontStyle.Normal, Muted, 8f, 500f, 410f, 60f);
            _garageHeldPanel.gameObject.SetActive(false);
        }
        /// <summary>
        /// Only opens for a passenger seat and when no apply is running. Unlike the gear panel, it
        /// rebuilds its list of covered siblings on every call.
        /// </summary>
        private void OpenGaragePassengerItems() {
            if (_garageDriverBusy || !VehicleSeatData.IsPassenger(_garageSeatKind)) {
                return;
            }
            _garageHeldCovered.Clear();
            foreach (UnityEngine.Transform child in _garageDriverPanel) {
                if (child != _garageHeldPanel && child != _garageDriverPicker && child.gameObject.activeSelf) {
                    _garageHeldCovered.Add(child.gameObject);
                    child.gameObject.SetActive(false);
                }
            }
            _garageHeldPanel.gameObject.SetActive(true);
            _garageHeldPanel.SetAsLastSibling();
            RefreshGaragePassengerItems();
        }
        /// <summary>
        /// Re-shows the siblings that the held-item panel hid, skipping destroyed ones, then
        /// empties the list.
        /// </summary>
        private void CloseGaragePassengerItems() {
            if (_garageHeldPanel == null) {
                return;
            }
            _garageHeldPanel.gameObject.SetActive(false);
            foreach (UnityEngine.GameObject covered in _garageHeldCovered) {
                if (covered != null) {
                    covered.SetActive(true);
                }
            }
            _garageHeldCovered.Clear();
        }
        private void RefreshGaragePassengerItems() {
            bool passenger = VehicleSeatData.IsPassenger(_garageSeatKind);
            // The picker counts as an open sub-panel only when it was opened for gear or held-item
            // fields (6 and above).
            bool subPanelOpen = _garageGearPanel.gameObject.activeSelf || _garageHeldPanel.gameObject.activeSelf || _garageDriverPicker.gameObject.activeSelf && _garageDriverPickField >= 6;
            _garageHeldButton.gameObject.SetActive(passenger && !subPanelOpen);
            _garageHeldButton.interactable = !_garageDriverBusy;
            // A passenger seat halves the gear button so it shares the row with the held-item
            // button at x 232. The centre x is 20 + width / 2: 120 for width 200 and 225 for width
            // 410. The y of -525 is the row top of 508 plus half of the 34 height.
            float gearWidth = passenger ? 200 : 410;
            UnityEngine.RectTransform gearRect = _garageGearButton.GetComponent<UnityEngine.RectTransform>();
            gearRect.sizeDelta = new UnityEngine.Vector2(gearWidth, 34f);
            gearRect.anchoredPosition = new UnityEngine.Vector2(20f + gearWidth * 0.5f, -525f);
            // The label is stretched to fill the button so it follows the new width.
            UnityEngine.RectTransform gearLabelRect = _garageGearButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().rectTransform;
            gearLabelRect.anchorMin = UnityEngine.Vector2.zero;
            gearLabelRect.anchorMax = UnityEngine.Vector2.one;
            gearLabelRect.sizeDelta = UnityEngine.Vector2.zero;
            gearLabelRect.anchoredPosition = UnityEngine.Vector2.zero;
            _garageHeldButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = _garageHeldDraft == null ? "HELD ITEM · None" : "HELD ITEM · Equipped";
            _garageHeldChoice.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = (_garageHeldDraft?.Name ?? "None") + "  ›";
            bool isProp = _garageHeldDraft?.Grip == "Prop";
            // A prop offers the right or left hand, no item shows a single "No item" entry, and
            // other grips offer both hands or right hand with the left free.
            string[] handChoices = isProp ? new string[] { "Right hand", "Left hand" } : _garageHeldDraft == null ? new string[] { "No item" } : new string[] { "Both hands", "Right hand · left hand free" };
            // The selection is 1 when a prop is in the left hand or a weapon leaves the support
            // hand free, and 0 otherwise, including when there is no item.
            int selectedHand = _garageHeldDraft != null && (isProp ? _garageHeldDraft.LeftHand : _garageHeldDraft.FreeSupportHand) ? 1 : 0;
            SetVehicleChoices(_garageHeldHand, handChoices, selectedHand);
            _garageHeldHand.interactable = _garageHeldDraft != null && !_garageDriverBusy;
            _garageHeldNote.text = _garageHeldDraft == null ? "Passengers keep their relaxed, empty-hand pose." : isProp ? "The prop follows the selected hand. Use Pose Actor to move or rotate the hand, then Key pose to animate it." : _garageHeldDraft.FreeSupportHand ? "The weapon follows the right hand. Pose each arm independently in Pose Actor." : "Pose the right hand to move and aim the weapon. The left hand follows its grip. Use Key pose to animate.";
            for (int axis = 0; axis < 6; axis++) {
                // Axes from 3 upward read the rotation and lower axes read the offset. Without a
                // draft every field shows 0.
                DemoVector3 values = _garageHeldDraft == null ? default(DemoVector3) : axis >= 3 ? _garageHeldDraft.Rotation : _garageHeldDraft.Offset;
                float value = axis % 3 == 0 ? values.X : axis % 3 == 1 ? values.Y : values.Z;
                // The invariant culture and the "0.###" format give at most three decimals with a
                // dot; for example 0.12345 shows as "0.123".
                _garageHeldAdjustFields[axis].SetTextWithoutNotify(value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                _garageHeldAdjustFields[axis].interactable = _garageHeldDraft != null && !_garageDriverBusy;
            }
            // While the held-item panel, or the picker opened for it (field 12), is showing, the
            // covered objects are kept inactive.
            if (_garageHeldPanel.gameObject.activeSelf || _garageDriverPicker.gameObject.activeSelf && _garageDriverPickField == 12) {
                foreach (UnityEngine.GameObject covered in _garageHeldCovered) {
                    if (covered != null) {
                        covered.SetActive(false);
                    }
                }
            }
        }
    }
}
