/*
 * Runs the garage's occupant panel, where edits go into a draft and not straight into the project.
 * Opening the panel starts a new visit and loads the draft from the chosen seat's occupant. The
 * seat dropdown and the source buttons reset that draft. The field buttons go through
 * GarageDriverFieldFor to a picker field, OpenDriverPicker lists that field's catalog choices, and
 * PickGarageDriverChoice applies the chosen one to the draft. RefreshGarageDriver redraws the
 * panel from the draft, the busy flag and the seat tracks, and moves editing back to the driver
 * seat if the edited seat is gone. These methods share the seat kind, source, draft, held-item
 * draft and actor id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    // The garage's occupant panel: one seat at a time (driver or a passenger seat of the car's
    // driver setup), the character that fills it and the picker its fields open.
    public sealed partial class SPTVFXDemoController
    {
        // Character sources: 0 a custom character from the game's clothing, 1 the recording's main
        // player, 2 another recorded actor, 3 a boss preset.
        private static readonly string[] GarageDriverSourceNames = { "Custom", "Main player", "Recorded", "Boss" };
        // Picker fields: 0 persona, 1 face, 2 top, 3 bottom, 4 recorded actor, 5 boss, 6 to 11 the
        // gear slots (6 + slot index), 12 the passenger's held item.
        private const int GarageFieldPersona = 0, GarageFieldActor = 4, GarageFieldBoss = 5, GarageFieldGear = 6, GarageFieldHeld = 12;
        /// <summary>
        /// Picker rows are 34 tall and step 38 apart, which leaves a 4-pixel gap between rows.
        /// </summary>
        private const float GarageDriverPickRow = 38f;

        private void BuildGarageDriver()
        {
            _garageDriverPanel = Rect("Vehicle occupants", _canvasObject.transform, new Vector2(1f, .5f), new Vector2(1f, .5f),
                new Vector2(450f, 646f), new Vector2(-243f, 0f));
            RectTransform panel = _garageDriverPanel;
            Image(panel, EditorPanel, true);
            // Closing from the header calls ShowGarageHome(false).
            BuildWorkspaceWindowHeader(panel, "OCCUPANTS", () => ShowGarageHome(false));
            Text("Seat label", panel, "Seat", 12, FontStyle.Normal, Muted, 20f, 50f, 410f, 20f);
            // The dropdown reports the chosen index, which SelectGarageSeat looks up in
            // GarageSeatKinds.
            _garageSeatDropdown = VehicleDropdown(panel, "Seat", 20f, 72f, 410f, SelectGarageSeat);
            _garageDriverStatus = Text("Occupant", panel, string.Empty, 12, FontStyle.Normal, TextColor, 20f, 108f, 410f, 40f);
            _garageDriverStatus.richText = false;
            Text("Source label", panel, "Character", 12, FontStyle.Normal, Muted, 20f, 152f, 410f, 20f);
            // Source buttons step 104 apart and are 98 wide. Button i sets source i, matching the
            // order of GarageDriverSourceNames.
            for (int i = 0; i < _garageDriverSources.Length; i++)
            {
                // Copies of the loop index keep each lambda tied to its own button.
                int source = i;
                _garageDriverSources[i] = Button(panel, GarageDriverSourceNames[i], 20f + i * 104f, 174f, 98f, BoneCamRowHeight,
                    () => SetGarageDriverSource(source), false, false);
            }
            for (int i = 0; i < _garageDriverFields.Length; i++)
            {
                int slot = i;
                // Field rows step 44 apart from y 214. Each button passes its own index, not a
                // picker field, because GarageDriverFieldFor maps the index to a field later.
                _garageDriverFields[i] = Button(panel, string.Empty, 20f, 214f + i * 44f, 410f, 38f, () => OpenGarageDriverField(slot), false, false);
                TextMeshProUGUI label = _garageDriverFields[i].GetComponentInChildren<TextMeshProUGUI>();
                // Names are shown as typed on a single line, and long ones are cut with an
                // ellipsis.
                label.richText = false;
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
            }
            _garageDriverApply = Button(panel, "SEAT ACTOR", 20f, 394f, 200f, 36f, ApplyGarageDriver, false, false);
            _garageDriverRemove = Button(panel, "REMOVE", 230f, 394f, 200f, 36f, RemoveGarageDriver, true, false);
            _garageDriverPose = Button(panel, "POSE PASSENGER", 20f, 440f, 410f, 32f, OpenGaragePassengerPose, false, false);
            BuildGarageOccupantGear(panel);
            BuildGaragePassengerItems(panel);
            // The picker is built after the other panel children so it draws over them.
            BuildGarageDriverPicker(panel);
            // The garage header gets the entry to this panel beside Garage and Showroom.
            Button(_garageHeader, "OCCUPANTS", 612f, 16f, 140f, WorkspaceRowHeight, OpenGarageDriver, false, false);
            panel.gameObject.SetActive(false);
        }

        private void BuildGarageDriverPicker(RectTransform panel)
        {
            // The picker nearly covers the 450 by 646 panel, so it hides the fields while a choice
            // is made.
            RectTransform picker = Top("Driver picker", panel, 12f, 8f, 426f, 630f);
            _garageDriverPicker = picker;
            Image(picker, EditorPanel, true);
            _garageDriverPickTitle = Text("Picker heading", picker, string.Empty, 17, FontStyle.Bold, TextColor, 8f, 4f, 310f, BoneCamRowHeight);
            Button(picker, "BACK", 326f, 3f, 92f, BoneCamRowHeight, CloseGarageDriverPicker, false, false);
            RectTransform frame = Top("Choices", picker, 8f, 44f, 410f, 578f);
            Image(frame, EditorControl);
            // The mask clips choice rows that are scrolled outside the frame.
            frame.gameObject.AddComponent<RectMask2D>();
            _garageDriverPickContent = Top("Choice rows", frame, 0f, 0f, 394f, 578f);
            // With a top-left pivot and a zero position, row 0 sits at the top of the frame and
            // the content grows downward.
            _garageDriverPickContent.pivot = new Vector2(0f, 1f);
            _garageDriverPickContent.anchoredPosition = Vector2.zero;
            ScrollRect scroll = frame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = frame;
            scroll.content = _garageDriverPickContent;
            scroll.horizontal = false;
            // Scrolling has no inertia and stops at both ends. The wheel step of 38 equals one row
            // pitch.
            scroll.inertia = false;
            scroll.scrollSensitivity = 38f;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            VehicleScrollbar(frame, scroll);
            picker.gameObject.SetActive(false);
        }

        private void OpenGarageDriver()
        {
            // The panel only opens while a vehicle setup is showing.
            if (!sessionSetupVisible() || _garageDriverPanel == null) return;
            // A car without a wheel rig, or whose rig has no driver setup, cannot take occupants,
            // so the user is told and the panel stays closed.
            if (VehicleSetupSession.Target.GetComponent<SPTVFXRouteWheelRig>()?.Driver == null)
            {
                ShowEditorNotification("This car has no driver seat.", false);
                return;
            }
            ClearDriveInputFocus(); CloseDriveSoundMenu(); CloseDriveMaterialMenu();
            // Closing first hides the picker and the side panels and ends any open visit, so the
            // new visit starts clean.
            CloseGarageDriver();
            _garageEditing = false; _garageShowroom = false;
            _garageDriverOpen = true;
            // Each open gets a new visit number.
            _garageDriverVisit++;
            // The draft is loaded before the layout and refresh that read it.
            LoadGarageDriverSeat();
            _driveSetupWindow.gameObject.SetActive(false);
            _garageTiles.gameObject.SetActive(false);
            _garageDriverPanel.gameObject.SetActive(true);
            _garageDriverPanel.SetAsLastSibling();
            _driveOrbitToolbar.gameObject.SetActive(true);
            _driveOrbitToolbar.SetAsLastSibling();
            // Neither the Garage nor the Showroom tab is highlighted while the occupant panel is
            // shown.
            _garageGarageButton.image.color = EditorControl;
            _garageShowroomButton.image.color = EditorControl;
            _garageBreadcrumb.text = "GARAGE  /  OCCUPANTS";
            LayoutVehicleGarage(true);
            FrameCustomizationCar();
            RefreshGarageDriver();
        }

        private void CloseGarageDriver()
        {
            if (_garageDriverPanel == null) return;
            // Leaving the panel ends this visit, so a seat still loading is not installed.
            if (_garageDriverOpen) _garageDriverVisit++;
            _garageDriverOpen = false;
            _garageDriverPicker.gameObject.SetActive(false);
            CloseGarageOccupantGear();
            CloseGaragePassengerItems();
            _garageDriverPanel.gameObject.SetActive(false);
        }

        // Seat kinds of the car in seat order, the driver first, with their display names.
        private string[] GarageSeatKinds(DriveSession session, out string[] names)
        {
            // A missing session, target, rig or driver setup leaves the setup null. The lists then
            // hold only the driver seat.
            VehicleDriverSetup setup = session?.Target != null ? session.Target.GetComponent<SPTVFXRouteWheelRig>()?.Driver : null;
            VehiclePassengerSeat[] seats = setup?.Passengers ?? Array.Empty<VehiclePassengerSeat>();
            // Names and kinds are built in the same seat order, so one index points to the same
            // seat in both arrays, and index 0 is always the driver.
            names = new[] { "Driver" }.Concat(seats.Select(Lambdas.Instance.SeatName)).ToArray();
            return new[] { VehicleDriverData.Kind }.Concat(seats.Select(s => VehicleSeatData.Kind(s.Id))).ToArray();
        }

        // Actor tracks seated in one seat of a car, attached to the car or to its drive source.
        private IEnumerable<DemoTimelineTrack> GarageSeatTracks(DemoTimelineTrack car, string seatKind)
        {
            if (car == null || _project?.Tracks == null) return Enumerable.Empty<DemoTimelineTrack>();
            // A track counts when it is an actor pose in the same seat and is attached either to
            // the car's target or to its drive source key.
            return _project.Tracks.Where(t => t.Kind == DemoTrackKind.ActorPose && VehicleSeatData.SameSeat(t.ActorAttachment?.Kind, seatKind)
                && (t.ActorAttachment.ObjectKey == car.TargetKey || t.ActorAttachment.ObjectKey == car.Drive?.SourceKey));
        }

        // The occupant tracks of the seat being edited.
        private IEnumerable<DemoTimelineTrack> GarageDriverTracks(DemoTimelineTrack car)
        {
            return GarageSeatTracks(car, _garageSeatKind);
        }

        // The pose actor in the seat being edited, or null for an empty seat.
        private DemoPoseActor GarageDriver()
        {
            DriveSession session = VehicleSetupSession;
            // Only the first matching track, in project order, decides the occupant.
            return session == null ? null : FindPoseActor(GarageDriverTracks(session.Track).FirstOrDefault()?.TargetKey);
        }

        private DriverAppearanceCatalog GarageDriverCatalog()
        {
            // The catalog is loaded on first use and kept for later calls.
            return _garageDriverCatalog ?? (_garageDriverCatalog = DriverAppearanceCatalog.Load());
        }

        // Starts the draft from the seat's occupant: its own appearance and held item, and for a
        // recorded actor the recording it came from.
        private void LoadGarageDriverSeat()
        {
            // The state is cleared first, so an empty seat leaves the Custom source with no draft
            // and no actor.
            _garageDriverDraft = null;
            _garageHeldDraft = null;
            _garageDriverActorId = null;
            _garageDriverSource = 0;
            DemoPoseActor occupant = GarageDriver();
            if (occupant == null) return;
            DriverAppearance appearance = null;
            // An unreadable appearance is logged and not thrown. The draft then stays null, but
            // the source and actor are still set below.
            try { appearance = DriverAppearanceData.Read(occupant.Appearance); }
            catch (Exception ex) { DemoWarn("Seat occupant appearance unreadable: " + ex.Message); }
            if (occupant.HideSource)
            {
                _garageDriverActorId = occupant.SourceActorId;
                // A hidden-source occupant whose actor is the project's primary actor counts as
                // Main player, and any other counts as Recorded. Occupants that do not hide their
                // source stay Custom.
                _garageDriverSource = occupant.SourceActorId == _project?.PrimaryActorId ? 1 : 2;
            }
            _garageDriverDraft = appearance?.Copy();
            _garageHeldDraft = appearance?.HeldItem?.Copy();
        }

        private void SelectGarageSeat(int index)
        {
            // Seat changes are ignored while the panel is closed or a character is loading.
            if (!_garageDriverOpen || _garageDriverBusy) return;
            string[] kinds = GarageSeatKinds(VehicleSetupSession, out _);
            // An out-of-range index, or the seat already being edited, is ignored so the current
            // draft survives.
            if (index < 0 || index >= kinds.Length || kinds[index] == _garageSeatKind) return;
            _garageSeatKind = kinds[index];
            // A new seat closes the side panels and the picker, then reloads the draft from that
            // seat's occupant.
            CloseGarageOccupantGear(); CloseGaragePassengerItems();
            _garageDriverPicker.gameObject.SetActive(false);
            LoadGarageDriverSeat();
            RefreshGarageDriver();
        }

        private void SetGarageDriverSource(int source)
        {
            // Picking the current source again does nothing, so the draft is kept.
            if (!_garageDriverOpen || _garageDriverBusy || source == _garageDriverSource) return;
            _garageDriverSource = source;
            // Switching source drops the appearance draft and the actor, but the held-item draft
            // is kept.
            _garageDriverDraft = null;
            _garageDriverActorId = null;
            CloseGarageOccupantGear();
            // The main player needs no choice; the other sources wait for one.
            if (source == 1)
            {
                // The primary actor id is null when no project is loaded.
                _garageDriverActorId = _project?.PrimaryActorId;
                LoadGarageRecordedDraft();
            }
            RefreshGarageDriver();
        }

        // The picker field a field button opens for the current source, or -1 when it opens none.
        private int GarageDriverFieldFor(int button)
        {
            // Custom maps buttons 0 to 3 one-to-one onto persona, face, top and bottom. Otherwise
            // only button 0 opens anything: the actor list for Recorded and the boss list for
            // Boss. Main player opens nothing. For example, Boss with button 1 gives -1.
            if (_garageDriverSource == 0) return button;
            if (button != 0) return -1;
            return _garageDriverSource == 2 ? GarageFieldActor : _garageDriverSource == 3 ? GarageFieldBoss : -1;
        }

        private void OpenGarageDriverField(int button)
        {
            int field = GarageDriverFieldFor(button);
            // A field of -1 opens nothing.
            if (field >= 0) OpenDriverPicker(field);
        }

        private DriverAppearanceChoice[] GarageDriverChoices(int field, out string title)
        {
            // The "None" entry has no Id, which the pick code reads as clearing the field.
            DriverAppearanceChoice None() => new DriverAppearanceChoice { Label = "None" };
            // Face, top and bottom lists are filtered by the draft's side. OpenDriverPicker
            // refuses those fields when there is no draft.
            string side = _garageDriverDraft?.Side;
            switch (field)
            {
                case GarageFieldPersona:
                    title = "PERSONA";
                    // The label adds the side in upper case, and Preset carries the persona, id
                    // and side that a pick copies into the new draft.
                    return GarageDriverCatalog().Personas.Select(p => new DriverAppearanceChoice { Id = p.Id, Label = p.Label + " / " + p.Side.ToUpperInvariant(),
                        Side = p.Side, Preset = new DriverAppearance { Persona = p.Label, PersonaId = p.Id, Side = p.Side } }).ToArray();
                case 1:
                    title = "FACE";
                    return GarageDriverCatalog().Faces.Where(c => c.Side == side).ToArray();
                case 2:
                    title = "TOP";
                    return GarageDriverCatalog().Tops.Where(c => c.Side == side).ToArray();
                case 3:
                    title = "BOTTOM";
                    return GarageDriverCatalog().Bottoms.Where(c => c.Side == side).ToArray();
                case GarageFieldActor:
                    title = "RECORDED ACTOR";
                    // Only actors with a profile are offered. A missing project or actor list
                    // gives an empty list.
                    return (_project?.Actors ?? new List<DemoActorDefinition>()).Where(a => !string.IsNullOrEmpty(a.ProfileJson))
                        .Select(a => new DriverAppearanceChoice { Id = a.Id, Label = FriendlyActorName(a.Name), Side = a.Side }).ToArray();
                case GarageFieldBoss:
                    title = "BOSS";
                    return BossPassengerCatalog.All.Select(b => new DriverAppearanceChoice { Label = b.Persona, Side = b.Side, Preset = b }).ToArray();
                case GarageFieldHeld:
                    title = "HELD ITEM";
                    // Held-item ids are catalog indexes written as invariant strings, and picking
                    // parses them back. "None" comes first.
                    return new[] { None() }.Concat(PassengerItemCatalog.All.Select((p, i) =>
                        new DriverAppearanceChoice { Id = i.ToString(CultureInfo.InvariantCulture), Label = p.Name })).ToArray();
                default:
                    // Gear fields index the slot list by field - 6, so field 8 gives slot 2. The
                    // list offers "None" plus every gear item for that slot, with the item's
                    // template as its id.
                    string slot = OccupantCosmetics.Slots[field - GarageFieldGear];
                    title = OccupantCosmetics.Labels[field - GarageFieldGear].ToUpperInvariant();
                    return new[] { None() }.Concat(OccupantGearCatalog.All.Where(c => c.Item.Slot == slot)
                        .Select(c => new DriverAppearanceChoice { Id = c.Item.Template, Label = c.Name })).ToArray();
            }
        }

        // Opens the choice list of one field over the panel; the gear and held-item panels step
        // aside while their own fields are picked and come back when the picker closes.
        private void OpenDriverPicker(int field)
        {
            if (_garageDriverBusy || _garageDriverPicker == null) return;
            // Face, top and bottom edit an existing draft, so a persona is needed first.
            if (field >= 1 && field <= 3 && _garageDriverDraft == null)
            {
                ShowEditorNotification("Choose a persona first.", false);
                return;
            }
            DriverAppearanceChoice[] picks;
            string title;
            // A failure while building the list is shown as a notification and the picker stays
            // closed.
            try { picks = GarageDriverChoices(field, out title); }
            catch (Exception ex)
            {
                ShowEditorNotification(ex.Message, true);
                return;
            }
            _garageDriverPickField = field;
            _garageDriverPicks = picks;
            _garageDriverPickTitle.text = title;
            if (field == GarageFieldHeld) _garageHeldPanel.gameObject.SetActive(false);
            else if (field >= GarageFieldGear) _garageGearPanel.gameObject.SetActive(false);
            // The current id is used to highlight the matching row.
            string current = GarageDriverCurrentPick(field);
            for (int i = 0; i < picks.Length; i++)
            {
                // Row buttons are only created when the list is longer than any before and are
                // reused afterwards. Each one keeps its fixed index and reads it from whatever
                // _garageDriverPicks holds when clicked.
                if (i >= _garageDriverPickRows.Count)
                {
                    int slot = i;
                    Button created = Button(_garageDriverPickContent, string.Empty, 0f, i * GarageDriverPickRow, 394f, 34f, () => PickGarageDriverChoice(slot), false, false);
                    TextMeshProUGUI text = created.GetComponentInChildren<TextMeshProUGUI>();
                    text.richText = false;
                    text.enableWordWrapping = false;
                    text.overflowMode = TextOverflowModes.Ellipsis;
                    _garageDriverPickRows.Add(created);
                }
                Button row = _garageDriverPickRows[i];
                row.gameObject.SetActive(true);
                row.GetComponentInChildren<TextMeshProUGUI>().text = picks[i].Label;
                // A row is highlighted when its id equals the current id. For held-item and gear
                // fields with nothing chosen, both ids are null, so "None" is highlighted.
                row.image.color = picks[i].Id == current ? new Color(.13f, .28f, .2f) : EditorControl;
            }
            // Rows beyond this list are hidden, not destroyed, so a longer list later can reuse
            // them.
            for (int i = picks.Length; i < _garageDriverPickRows.Count; i++) _garageDriverPickRows[i].gameObject.SetActive(false);
            // The content is at least as tall as the 578 frame, otherwise one row pitch per
            // choice. For example, 20 choices give 760 and can scroll.
            _garageDriverPickContent.sizeDelta = new Vector2(394f, Mathf.Max(578f, picks.Length * GarageDriverPickRow));
            // Each open starts scrolled to the top.
            _garageDriverPickContent.anchoredPosition = Vector2.zero;
            _garageDriverPicker.gameObject.SetActive(true);
            _garageDriverPicker.SetAsLastSibling();
        }

        // The id the field holds now, so the picker can mark it.
        private string GarageDriverCurrentPick(int field)
        {
            DriverAppearance draft = _garageDriverDraft;
            switch (field)
            {
                case GarageFieldPersona: return draft?.PersonaId;
                case 1: return draft?.Head;
                case 2: return draft?.Top;
                case 3: return draft?.Bottom;
                case GarageFieldActor: return _garageDriverActorId;
                case GarageFieldBoss: return null;
                case GarageFieldHeld:
                    // The held item is matched by name against the catalog, and its index becomes
                    // the same id string the choice list uses.
                    int held = _garageHeldDraft == null ? -1 : Array.FindIndex(PassengerItemCatalog.All, p => p.Name == _garageHeldDraft.Name);
                    return held < 0 ? null : held.ToString(CultureInfo.InvariantCulture);
                // A gear field's current id is the template of the item in that slot, which
                // matches the gear choice ids.
                default: return GarageGearItem(field - GarageFieldGear)?.Template;
            }
        }

        private void PickGarageDriverChoice(int index)
        {
            // A click while busy, or an index outside the current list, is ignored.
            if (_garageDriverBusy || index < 0 || index >= _garageDriverPicks.Length) return;
            DriverAppearanceChoice pick = _garageDriverPicks[index];
            try
            {
                switch (_garageDriverPickField)
                {
                    case GarageFieldPersona:
                        // A new persona keeps the gear already chosen and dresses for its side.
                        var draft = new DriverAppearance { Persona = pick.Preset.Persona, PersonaId = pick.Preset.PersonaId, Side = pick.Preset.Side,
                            Cosmetics = _garageDriverDraft?.Cosmetics, GearInitialized = _garageDriverDraft?.GearInitialized ?? false };
                        GarageDriverCatalog().MatchClothes(draft);
                        _garageDriverDraft = draft;
                        break;
                    // Face stores the choice's Id, while top and bottom store its Body.
                    // GarageDriverFieldLabel looks them up the same way.
                    case 1: _garageDriverDraft.Head = pick.Id; break;
                    case 2:
                        _garageDriverDraft.Top = pick.Body;
                        GarageDriverCatalog().MatchClothes(_garageDriverDraft);
                        break;
                    case 3: _garageDriverDraft.Bottom = pick.Body; break;
                    case GarageFieldActor:
                        _garageDriverActorId = pick.Id;
                        LoadGarageRecordedDraft();
                        break;
                    case GarageFieldBoss:
                        // The boss gear comes in through InitializeGarageGear, like a recording's.
                        _garageDriverDraft = pick.Preset.Copy();
                        _garageDriverDraft.Cosmetics = null;
                        _garageDriverDraft.GearInitialized = false;
                        InitializeGarageGear();
                        break;
                    case GarageFieldHeld:
                        // "None" clears the held item. Any other choice takes the catalog entry at
                        // the parsed index.
                        _garageHeldDraft = pick.Id == null ? null : PassengerItemCatalog.All[int.Parse(pick.Id, CultureInfo.InvariantCulture)].Copy();
                        break;
                    default:
                        ChooseGarageGear(_garageDriverPickField - GarageFieldGear, pick.Id);
                        break;
                }
            }
            catch (Exception ex)
            {
                // On failure the picker still closes and the panel refreshes, so the draft shows
                // whatever was set before the error.
                ShowEditorNotification(ex.Message, true);
            }
            CloseGarageDriverPicker();
            RefreshGarageDriver();
        }

        private void RefreshGarageDriver()
        {
            if (_garageDriverPanel == null || !_garageDriverOpen || !sessionSetupVisible()) return;
            DriveSession session = VehicleSetupSession;
            bool busy = _garageDriverBusy;
            string[] kinds = GarageSeatKinds(session, out string[] names);
            // The seat's index in the current seat list is also the dropdown value.
            int seat = Array.IndexOf(kinds, _garageSeatKind);
            if (seat < 0)
            {
                // The seat is gone from the car's setup; editing falls back to the driver seat.
                _garageSeatKind = VehicleDriverData.Kind;
                seat = 0;
                LoadGarageDriverSeat();
            }
            string[] labels = new string[kinds.Length];
            for (int i = 0; i < kinds.Length; i++)
            {
                // Each seat label pairs the seat name with its first occupant's name, or "Empty".
                DemoPoseActor seated = FindPoseActor(GarageSeatTracks(session.Track, kinds[i]).FirstOrDefault()?.TargetKey);
                labels[i] = names[i] + "  ·  " + (seated != null ? FriendlyActorName(seated.Name) : "Empty");
            }
            SetVehicleChoices(_garageSeatDropdown, labels, seat);
            // The dropdown is locked while loading and when the car has only the driver seat.
            _garageSeatDropdown.interactable = !busy && kinds.Length > 1;
            DemoPoseActor occupant = GarageDriver();
            _garageDriverStatus.text = busy ? "Loading the character…"
                : occupant != null ? "Seated: " + FriendlyActorName(occupant.Name) + (occupant.HideSource ? "  (recorded actor)" : string.Empty)
                : "This seat is empty.";
            for (int i = 0; i < _garageDriverSources.Length; i++)
            {
                bool selected = i == _garageDriverSource;
                _garageDriverSources[i].image.color = selected ? new Color(.13f, .28f, .2f) : EditorControl;
                _garageDriverSources[i].GetComponentInChildren<TextMeshProUGUI>().color = selected ? Accent : TextColor;
                _garageDriverSources[i].interactable = !busy;
            }
            for (int i = 0; i < _garageDriverFields.Length; i++)
            {
                int field = GarageDriverFieldFor(i);
                // A "›" marker shows which buttons open a picker for the current source.
                _garageDriverFields[i].GetComponentInChildren<TextMeshProUGUI>().text = GarageDriverFieldLabel(i) + (field >= 0 ? "  ›" : string.Empty);
                // Button 0 works without a draft because it is where a persona, actor or boss is
                // chosen. The other buttons need a draft.
                _garageDriverFields[i].interactable = !busy && field >= 0 && (i == 0 || _garageDriverDraft != null);
            }
            _garageDriverApply.GetComponentInChildren<TextMeshProUGUI>().text = occupant == null ? "SEAT ACTOR" : "REPLACE OCCUPANT";
            // Seating needs a draft, so it stays disabled until one is chosen or loaded.
            _garageDriverApply.interactable = !busy && _garageDriverDraft != null;
            _garageDriverRemove.interactable = !busy && occupant != null;
            // The pose button is only shown for an occupied passenger seat.
            _garageDriverPose.gameObject.SetActive(VehicleSeatData.IsPassenger(_garageSeatKind) && occupant != null);
            _garageDriverPose.interactable = !busy;
            RefreshGarageGear();
            RefreshGaragePassengerItems();
        }

        private string GarageDriverFieldLabel(int button)
        {
            DriverAppearance draft = _garageDriverDraft;
            DriverAppearanceCatalog catalog = _garageDriverCatalog;
            switch (button)
            {
                case 0:
                    if (_garageDriverSource == 1 || _garageDriverSource == 2)
                    {
                        DemoActorDefinition actor = _project?.Actors?.FirstOrDefault(a => a.Id == _garageDriverActorId);
                        // With Main player and no matching actor (for example, no primary actor),
                        // the button reads "No main player recorded".
                        return "Actor: " + (actor != null ? FriendlyActorName(actor.Name) : _garageDriverSource == 1 ? "No main player recorded" : "Choose a recorded actor");
                    }
                    return (_garageDriverSource == 3 ? "Boss: " : "Persona: ") + (draft?.Persona ?? "Choose");
                // If the catalog has never been loaded, the null-conditional falls through to
                // "Current face". A face id missing from the catalog gives the same text.
                case 1: return "Face: " + (draft == null ? "—" : catalog?.Faces.FirstOrDefault(c => c.Id == draft.Head)?.Label ?? "Current face");
                case 2: return "Top: " + (draft == null ? "—" : catalog?.Tops.FirstOrDefault(c => c.Body == draft.Top)?.Label ?? "Current top");
                default: return "Bottom: " + (draft == null ? "—" : catalog?.Bottoms.FirstOrDefault(c => c.Body == draft.Bottom)?.Label ?? "Current bottom");
            }
        }
    }
}
