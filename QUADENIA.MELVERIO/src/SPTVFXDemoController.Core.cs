/*
 * Builds and refreshes the Drive and record inspector, edits a manual vehicle track's settings and
 * recorded takes, and turns loose cone-like road props into small simulated bodies when the driven
 * car hits them. Each edit that changes a track follows the same order: return early while
 * recording or with no track, push an undo snapshot, change the data, mark the project edited,
 * then refresh the window and timeline. Refreshing runs every delegate registered in _driveFields.
 * This lets inputs, help text and the gearing dropdown follow the selected drive track. Take-list
 * actions prefer _driveChosenTrack and _driveChosenTake over the current selection. Controller
 * polling and the DriveControlsCaptured check decide whether driving owns the input in a given
 * frame.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Comfort.Common;
using EFT;
using EFT.Animations;
using EFT.Ballistics;
using EFT.InputSystem.KeyCode;
using EFT.InventoryLogic;
using EFT.UI;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace QUADENIA.MELVERIO;

public sealed partial class SPTVFXDemoController
{
    // --------------------------------------------------------------------
    // Drive and record
    //
    // Vehicle driving and recording as one workflow.
    // --------------------------------------------------------------------
    private void BuildDriveWindow()
    {
        // The window is built hidden (it is deactivated at the end) and is later shown through
        // ShowContextInspector.
        _driveWindow = Top("Drive and record", _canvasObject.transform, 0f, 0f, WorkspaceInspectorWidth, 700f);
        Image(_driveWindow, EditorPanel, raycast: true);
        BuildWorkspaceInspectorHeader(_driveWindow, "DRIVE & RECORD", CloseContextInspector);

        _driveTitle = Text("Vehicle", _driveWindow, "Select a vehicle", 14, FontStyle.Bold, TextColor, 18, 54, 504, 24);
        _driveStatus = Text("Take", _driveWindow, "", 11, FontStyle.Normal, Muted, 18, 86, 504, 58);
        // The label is kept so RefreshDriveWindow can switch the button between SPAWN CAR and
        // ENTER CAR.
        _driveStartLabel = Button(_driveWindow, "ENTER CAR", 18, 150, 246, 36, BeginDriveRecording).GetComponentInChildren<TextMeshProUGUI>();
        Button(_driveWindow, "Customize", 272, 150, 250, 36, OpenParkedVehicleSetup);
        Button(_driveWindow, "Driving", 18, 198, 246, 30, () => SetDrivePanel(false));
        Button(_driveWindow, "Camera + sound", 272, 198, 250, 30, () => SetDrivePanel(true));
        // Both sub-panels use the same rectangle, so SetDrivePanel shows exactly one of them.
        _driveMain = Top("Driving", _driveWindow, 0, 240, 540, 446);
        _driveHandling = Top("Handling and sound", _driveWindow, 0, 240, 540, 446);
        BuildDriveTakeList();
        _driveToggleLabel = Button(_driveMain, "Disable take", 18, 164, 246, 30, ToggleDriveTake).GetComponentInChildren<TextMeshProUGUI>();
        Button(_driveMain, "Remove take", 272, 164, 250, 30, RemoveDriveTake, true);
        Text("Take help", _driveMain,
            "Load a take to jump to its start. Camera > Driver follows the loaded car.",
            11, FontStyle.Normal, Muted, 18, 202, 504, 30);
        _driveHelpSwitch = Button(_driveMain, "", 18, 240, 504, 24, delegate { _driveShowPadHelp = !_driveShowPadHelp; RefreshDriveControlHelp(); }).GetComponentInChildren<TextMeshProUGUI>();
        // Registering the help refresh as a field delegate rebuilds the control text on every
        // window refresh, so changed bindings show up without reopening the window.
        _driveFields.Add(delegate { RefreshDriveControlHelp(); });
        _driveControlHelp = Text("Controls", _driveMain, "", 11, FontStyle.Normal, TextColor, 18, 270, 504, 110);
        RefreshDriveControlHelp();
        Text("Help", _driveMain,
            "Entering is practice. Record when ready; ignition starts off.\nExit parks the car. Up to 10 minutes per take.\nF12 > SPTVFX > Drive & Record / Drive - Controller for bindings.",
            11, FontStyle.Normal, Muted, 18, 384, 504, 54);
        Text("Baseline", _driveHandling,
            "Camera distance changes the chase view.\nChoose the RES2 sound set in driving setup.",
            12, FontStyle.Normal, Muted, 18, 4, 504, 60);
        // Typed values outside 3 to 15 are clamped by AddDriveField, so entering 20 stores 15.
        AddDriveField("Camera distance (m)", 88f, 3f, 15f, d => d.CameraDistance, (d, v) => d.CameraDistance = v);
        // The dropdown index is cast straight to DemoRouteEngineProfile, so the option order must
        // match that enum's first three values. Tires is forced to zero after the preset is
        // applied.
        _driveGearingDropdown = VehicleDropdown(_driveHandling, "Gearing", 18, 138, 504, index => EditDriveSettings(d =>
        {
            RouteAudioData.ApplyPreset(d.Audio, (DemoRouteEngineProfile)index);
            d.Audio.Tires = 0f;
        }));
        // These starting labels are replaced on each refresh by names from
        // RouteAudioData.ProfileName, with the current profile selected.
        SetVehicleChoices(_driveGearingDropdown, new[] { "Gearing: Sports Car", "Gearing: Normal Car", "Gearing: Heavy Vehicle" }, 0);
        AddDriveField("Sound volume", 182f, 0f, 1f, d => d.Audio.Volume, (d, v) => d.Audio.Volume = v);
        AddDriveField("Engine pitch", 226f, 0.1f, 3f, d => d.Audio.Pitch, (d, v) => d.Audio.Pitch = v);
        BuildDriveCluster();
        BuildDriveSetup();
        SetDrivePanel(false);
        _driveWindow.gameObject.SetActive(false);
    }

    private void RefreshDriveControlHelp()
    {
        // The button names the mode now shown and offers the other one.
        _driveHelpSwitch.text = _driveShowPadHelp ? "Xbox controls  |  Show keyboard controls" : "Keyboard controls  |  Show Xbox controls";
        _driveControlHelp.text = _driveShowPadHelp ? DriveControllerHelp(false) : DriveControlHelp();
    }

    private static string DriveControllerHelp(bool compact)
    {
        // Both help variants are cached in static fields and rebuilt only when
        // DriveControllerConfig.BindingRevision changes, so rebinding a pad action updates the
        // text on the next call.
        if (_driveHelpRevision != DriveControllerConfig.BindingRevision) { _driveHelpCompact = BuildDriveControllerHelp(true); _driveHelpFull = BuildDriveControllerHelp(false); _driveHelpRevision = DriveControllerConfig.BindingRevision; }
        return compact ? _driveHelpCompact : _driveHelpFull;
    }
    private static string BuildDriveControllerHelp(bool compact)
    {
        Func<DrivePadAction, string> label = DriveControllerConfig.Label;
        if (compact) return
            "RT / LT pedals    LS steer    RS look    " + label(DrivePadAction.Handbrake) + " handbrake    " + label(DrivePadAction.ShiftDown) + " / " + label(DrivePadAction.ShiftUp) + " gears\n" +
            label(DrivePadAction.Record) + " record    " + label(DrivePadAction.Ignition) + " ignition    " + label(DrivePadAction.Lights) + " lights    " + label(DrivePadAction.Reset) + " reset\n" +
            label(DrivePadAction.Setup) + " setup    " + label(DrivePadAction.Camera) + " camera    " + label(DrivePadAction.Hud) + " HUD    " + label(DrivePadAction.Exit) + " exit";
        return
            "RT  Throttle    LT  Brake    LS  Steer    RS  Look\n" +
            label(DrivePadAction.Handbrake) + "  Handbrake    " + label(DrivePadAction.ShiftDown) + " / " + label(DrivePadAction.ShiftUp) + "  Shift down / up    " + label(DrivePadAction.Camera) + "  Camera\n" +
            label(DrivePadAction.Ignition) + "  Ignition    " + label(DrivePadAction.Lights) + "  Lights\n" +
            label(DrivePadAction.Record) + "  Record / stop    " + label(DrivePadAction.Hud) + "  Cycle HUD\n" +
            label(DrivePadAction.Reset) + "  Reset car    " + label(DrivePadAction.Setup) + "  Setup    " + label(DrivePadAction.Exit) + "  Exit\n" +
            "B  Back in setup (mouse to edit). Clutch / rewind unavailable.";
    }

    /// <summary>
    /// Unlike the pad help, this string is rebuilt from the current config values on every call.
    /// </summary>
    private string DriveControlHelp() =>
        MELVERIOPlugin.DriveAccelerate.Value + "  Throttle    " + MELVERIOPlugin.DriveBrake.Value + "  Brake\n" +
        MELVERIOPlugin.DriveLeft.Value + " / " + MELVERIOPlugin.DriveRight.Value + "  Steer    " + MELVERIOPlugin.DriveHandbrake.Value + "  Rear handbrake\n" +
        MELVERIOPlugin.DriveShiftDown.Value + " / " + MELVERIOPlugin.DriveShiftUp.Value + "  Shift down / up (R / N / 1–6)\n" +
        MELVERIOPlugin.DriveIgnition.Value + "  Ignition    " + MELVERIOPlugin.DriveLights.Value + "  Vehicle + attached lights\n" +
        MELVERIOPlugin.DriveRecord.Value + "  Record / stop    " + MELVERIOPlugin.DriveHideHud.Value + "  Cycle HUD    " + MELVERIOPlugin.DriveFlip.Value + "  Reset car\n" +
        MELVERIOPlugin.DriveSetup.Value + "  Vehicle setup    " + MELVERIOPlugin.DriveExit.Value + "  Exit    Mouse  Look / auto-center";

    private void SetDrivePanel(bool handling) { _driveMain.gameObject.SetActive(!handling); _driveHandling.gameObject.SetActive(handling); }

    private void OpenDriveWindow()
    {
        // Only manual drive tracks open this window. With no drive track the car spawner opens,
        // and route-driven tracks go to the route motion window.
        DemoTimelineTrack selected = SelectedDriveTrack();
        if (selected == null) { OpenCarSpawner(); return; }
        if (!DriveData.IsManual(selected)) { OpenRouteMotionWindow(); return; }
        _driveTargetKey = selected.TargetKey;
        ShowContextInspector(_driveWindow);
        RefreshDriveWindow();
    }

    private void AddDriveField(string label, float y, float min, float max, Func<DemoDriveTrack, float> read, Action<DemoDriveTrack, float> write)
    {
        // The label takes the left column and the numeric input starts at x 326, both placed on
        // the same row y.
        Text(label, _driveHandling, label, 11, FontStyle.Normal, TextColor, 18, y, 290, BoneCamRowHeight);
        TMP_InputField field = BuildInspectorNumberInput(_driveHandling, 326f, y, 196f);
        field.onEndEdit.AddListener(value =>
        {
            // Text that does not parse with the invariant culture, or is not finite, is dropped
            // without feedback. Otherwise the value is clamped to [min, max] before the write
            // delegate runs.
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && RouteMotionData.Finite(parsed))
                EditDriveSettings(d => write(d, Mathf.Clamp(parsed, min, max)));
        });
        _driveFields.Add(d =>
        {
            // A focused field is not overwritten, so the 0.1 s periodic refresh does not replace
            // what the user is typing.
            field.interactable = d != null;
            if (!field.isFocused) field.SetTextWithoutNotify(d == null ? "Select a car" : read(d).ToString("0.###", CultureInfo.InvariantCulture));
        });
    }

    private void EditDriveSettings(Action<DemoDriveTrack> edit)
    {
        DemoTimelineTrack selected = SelectedDriveTrack();
        // The undo snapshot is pushed before the edit so that undo returns the previous values.
        if (selected == null || DriveRecording) return;
        PushTimelineUndoState("Adjust driving settings", true);
        edit(selected.Drive);
        MarkProjectEdited();
        RefreshDriveWindow();
    }

    private void LoadDriveTake(DemoTimelineTrack track, int index)
    {
        // Loading is refused while recording and for an index outside Takes.
        if (DriveRecording || track?.Drive == null || index < 0 || index >= track.Drive.Takes.Count) return;
        PausePlayback();
        PushTimelineUndoState("Load vehicle take", true);
        track.Drive.ActiveTake = index;
        // The replay target and drive target both point at this vehicle, and a camera cut is
        // signalled because the view jumps to the take.
        _driverReplayTargetKey = track.TargetKey; _driveTargetKey = track.TargetKey; SPTVFXPrismFxController.NotifyCameraCut();
        // Loading a take enables it.
        track.Enabled = true;
        // Markers are rebuilt before the seek so the timeline shows the new take's start and end.
        UpdateDriveTimelineMarkers(track);
        MarkProjectEdited();
        Seek(track.Drive.Take.StartTime);
        RebuildTimeline();
        RefreshDriveWindow();
    }

    /// <summary>Keep just the start/end visible markers attached to a loaded
    /// take.</summary>
    private void UpdateDriveTimelineMarkers(DemoTimelineTrack track)
    {
        // Tracks that are not manual keep their keys unchanged.
        if (!DriveData.IsManual(track)) return;
        DemoDriveTake take = track.Drive.Take;
        // The first key's scale is copied onto every replacement key.
        DemoVector3 scale = track.Keys[0].Scale;
        // With no active take, a single key is placed at the parked pose. If there is no parked
        // pose either, the existing keys are left alone.
        if (take == null)
        {
            if (!track.Drive.Parked.HasValue) return;
            DemoDriveFrame parked = track.Drive.Parked.Value;
            Transform parkedTarget = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
            track.Keys.Clear();
            // Frames are stored in world space, while keys are local to the target's parent.
            // Position therefore goes through InverseTransformPoint and rotation through the
            // inverse parent rotation.
            track.Keys.Add(new DemoTimelineKey { Time = parked.Time, Scale = scale, Visible = true,
                Position = (DemoVector3)(parkedTarget?.parent != null ? parkedTarget.parent.InverseTransformPoint((Vector3)parked.Position) : (Vector3)parked.Position),
                Rotation = (DemoQuaternion)(parkedTarget?.parent != null ? Quaternion.Inverse(parkedTarget.parent.rotation) * (Quaternion)parked.Rotation : (Quaternion)parked.Rotation) });
            return;
        }
        // An empty take leaves the existing keys untouched.
        if (take.Frames.Count == 0) return;
        Transform target = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
        track.Keys.Clear();
        // A one-frame take gets one key, and a longer take gets keys at its first and last frames.
        DemoDriveFrame[] markers = take.Frames.Count == 1
            ? new[] { take.Frames[0] }
            : new[] { take.Frames[0], take.Frames[take.Frames.Count - 1] };
        // Frame times are relative to the take, so a take starting at 12 s whose last frame is at
        // 30.5 s gets an end key at 42.5 s.
        foreach (DemoDriveFrame frame in markers)
            track.Keys.Add(new DemoTimelineKey {
                Time = take.StartTime + frame.Time,
                Position = (DemoVector3)(target?.parent != null
                    ? target.parent.InverseTransformPoint((Vector3)frame.Position) : (Vector3)frame.Position),
                Rotation = (DemoQuaternion)(target?.parent != null
                    ? Quaternion.Inverse(target.parent.rotation) * (Quaternion)frame.Rotation : (Quaternion)frame.Rotation),
                Scale = scale, Visible = true });
    }

    private void ToggleDriveTake()
    {
        // Toggling is allowed only when the take chosen in the list is the track's active take,
        // the same condition that enables the button in RefreshDriveWindow.
        DemoTimelineTrack selected = _driveChosenTrack ?? SelectedDriveTrack();
        if (selected == null || DriveRecording || (_driveChosenTake != null && !ReferenceEquals(selected.Drive.Take, _driveChosenTake))) return;
        PushTimelineUndoState("Toggle vehicle take", true);
        selected.Enabled = !selected.Enabled;
        MarkProjectEdited();
        // ApplyWorldObjectTimeline reapplies the timeline so the enabled state shows in the world
        // immediately.
        ApplyWorldObjectTimeline();
        RefreshDriveWindow();
    }

    private DemoTimelineTrack SelectedDriveTrack()
    {
        // When the selection has no drive data, the lookup falls back to the drive track whose
        // SourceKey equals the selection's TargetKey, such as a placed vehicle that has been
        // driven.
        DemoTimelineTrack selected = GetDriveSelection();
        return selected?.Drive != null ? selected
            : _project?.Tracks?.FirstOrDefault(t => t.Drive != null && t.Drive.SourceKey == selected?.TargetKey);
    }

    private void RemoveDriveTake()
    {
        DemoTimelineTrack selected = _driveChosenTrack ?? SelectedDriveTrack();
        // The take chosen in the list wins. Otherwise the track's active take is removed.
        DemoDriveTake take = _driveChosenTake ?? selected?.Drive.Take;
        if (take == null || DriveRecording) return;
        int index = selected.Drive.Takes.IndexOf(take);
        // A chosen take that is not in this track's list removes nothing.
        if (index < 0) return;
        PausePlayback();
        PushTimelineUndoState("Remove vehicle take", true);
        DriveData.RemoveTake(selected.Drive, index);
        // A track left with neither an active take nor a parked pose is disabled.
        if (selected.Drive.Take == null && !selected.Drive.Parked.HasValue) selected.Enabled = false;
        UpdateDriveTimelineMarkers(selected);
        // Key selection and the animation preview are cleared because the track's keys were just
        // replaced.
        _selectedKey = null; _selectedKeyTrack = null; ClearWorldObjectAnimationPreview();
        MarkProjectEdited();
        ApplyWorldObjectTimeline();
        RebuildTimeline();
        RefreshDriveWindow();
        ShowEditorNotification("Vehicle take removed. Undo restores it.", false);
    }

    private void RefreshDriveWindow()
    {
        // Unity's bool conversion makes this return false before the window exists or after it is
        // destroyed.
        if (!_driveWindow) return;
        RefreshDriveTakeList();
        // Falling back to the raw selection lets the title show a selected object's name even when
        // it has no drive data.
        DemoTimelineTrack selected = SelectedDriveTrack() ?? GetDriveSelection();
        DemoDriveTrack d = selected?.Drive;
        _driveTitle.text = selected?.TargetName ?? "Select a vehicle";
        // For a take from 5.0 s to 17.25 s, the duration formats as "12.3 s".
        _driveStatus.text = d == null
            ? "Spawn a car or click a placed vehicle."
            : d.Take == null
                ? (d.Parked.HasValue ? "Car parked. Select a recorded take to play it back." : "Ready to drive. Press record when ready.")
                : d.Take.Name + "  /  " + d.Takes.Count + " takes  |  " + (d.Take.EndTime - d.Take.StartTime).ToString("0.0") + " s\n" + (selected.Enabled ? "Take enabled" : "Take disabled");
        _driveStartLabel.text = d == null ? "SPAWN CAR" : "ENTER CAR";
        _driveToggleLabel.text = _driveChosenTrack?.Enabled == true ? "Disable loaded take" : "Enable loaded take";
        // The toggle stays disabled unless the take chosen in the list is the loaded take and no
        // recording is running.
        _driveToggleLabel.GetComponentInParent<Button>().interactable = _driveChosenTake != null && ReferenceEquals(_driveChosenTrack?.Drive.Take, _driveChosenTake) && !DriveRecording;
        // Each registered delegate receives the current drive data, or null when no vehicle is
        // selected.
        foreach (Action<DemoDriveTrack> field in _driveFields) field(d);
        SetVehicleChoices(_driveGearingDropdown, Enumerable.Range(0, 3).Select(i => "Gearing: " + RouteAudioData.ProfileName((DemoRouteEngineProfile)i)).ToArray(), d != null ? (int)d.Audio.Profile : 0);
        _driveGearingDropdown.interactable = d != null && !DriveRecording;
    }

    private void UpdateDriveUi()
    {
        // While a drive session is running, only the cluster is updated. Otherwise the window
        // refresh is throttled to at most once every 0.1 s of unscaled time.
        if (_driveSession != null) { UpdateDriveCluster(); return; }
        UpdateParkedVehicleSetup();
        if (Time.unscaledTime < _driveUiRefresh) return;
        _driveUiRefresh = Time.unscaledTime + 0.1f;
        if (_driveWindow.gameObject.activeInHierarchy) RefreshDriveWindow();
    }

    private void UpdateDriveController(DriveSession session, bool blocked)
    {
        DriveGamepad gamepad = session.Gamepad;
        DrivePadSettings pad = DriveControllerConfig.Settings;
        // The slot defaults to 0 when no slot setting exists. The pad may act only when input is
        // not blocked.
        gamepad.Poll(Time.unscaledDeltaTime, DriveControllerConfig.Active, DriveControllerConfig.Slot?.Value ?? 0, !blocked, pad);
        bool wasPaused = session.PadOwner.Paused;
        // Keyboard activity is reported so the owner can switch to the keyboard. It is not counted
        // while a setup input field has focus.
        session.PadOwner.Update(gamepad, DriveControllerConfig.Active, !blocked && !DriveSetupInputFocused() && DriveKeyboardActivity());
        // The notice is shown only on the change from running to paused, not on every paused
        // frame.
        if (!wasPaused && session.PadOwner.Paused)
            ShowEditorNotification("Controller disconnected. Driving paused; reconnect and release its controls, or press a driving key to use the keyboard.", false);
        bool paused = blocked || session.SetupOpen || session.PadOwner.Paused;
        // Look input is zeroed while blocked, in setup, or paused, so the camera does not drift.
        session.ControllerLook = paused ? Vector2.zero : gamepad.LookDelta(pad, Time.unscaledDeltaTime);
    }

    /// <summary>
    /// True when any of the fifteen bound driving keys reports Down this frame.
    /// </summary>
    private static bool DriveKeyboardActivity() =>
        DriveKeys.Down(MELVERIOPlugin.DriveAccelerate.Value) || DriveKeys.Down(MELVERIOPlugin.DriveBrake.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveLeft.Value) || DriveKeys.Down(MELVERIOPlugin.DriveRight.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveHandbrake.Value) || DriveKeys.Down(MELVERIOPlugin.DriveShiftUp.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveShiftDown.Value) || DriveKeys.Down(MELVERIOPlugin.DriveSetup.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveExit.Value) || DriveKeys.Down(MELVERIOPlugin.DriveCamera.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveRecord.Value) || DriveKeys.Down(MELVERIOPlugin.DriveHideHud.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveIgnition.Value) || DriveKeys.Down(MELVERIOPlugin.DriveLights.Value) ||
        DriveKeys.Down(MELVERIOPlugin.DriveFlip.Value);

    /// <summary>
    /// Driving owns the controls while setup is visible, while driving, or in the same frame in
    /// which driving input was consumed.
    /// </summary>
    internal static bool DriveControlsCaptured =>
        _instance?.sessionSetupVisible() == true || DriveInputOwned(DriveActive, _instance?._driveInputFrame ?? -1, Time.frameCount);

    /// <summary>
    /// A consumedFrame of -1 means input was never consumed. With consumedFrame 500, frame 500
    /// returns true and frame 501 returns false.
    /// </summary>
    internal static bool DriveInputOwned(bool driving, int consumedFrame, int currentFrame) =>
        driving || (consumedFrame >= 0 && consumedFrame == currentFrame);

    private void FindDriveConfigWindow()
    {
        _driveConfigWindowOpen = null;
        // The configuration manager is found by its full type name, and its DisplayingWindow
        // getter is bound through reflection. If the plugin is absent or the property has no
        // getter, the delegate stays null.
        foreach (var entry in Chainloader.PluginInfos.Values)
        {
            if (!entry.Instance || entry.Instance.GetType().FullName != "ConfigurationManager.ConfigurationManager") continue;
            var getter = entry.Instance.GetType().GetProperty("DisplayingWindow")?.GetGetMethod();
            if (getter == null) return;
            _driveConfigWindowOpen = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), entry.Instance, getter);
            return;
        }
    }

    private bool PushLooseDriveProp(DriveSession car, Collider collider, Vector3 point, Vector3 normal)
    {
        // Pushing is refused for prop query sessions, destroyed colliders, cars other than the
        // current session, and once 128 loose props are active.
        if (car.LoosePropQuery || !collider || !ReferenceEquals(car, _driveSession) || _driveLooseProps.Count >= 128) return false;
        int id = collider.GetInstanceID();
        // Lookups are cached by collider instance id, including failed ones, so misses do not
        // repeat the walk. Past 4096 entries, new results are no longer cached.
        if (!_drivePropCandidates.TryGetValue(id, out Transform root))
        {
            // Walk a short way up to the managed root.
            Transform t = collider.transform;
            // The walk checks the collider's transform and up to four ancestors. A qualifying
            // ancestor higher up overwrites a lower one, so the highest match becomes the root.
            for (int depth = 0; t != null && depth < 5; depth++, t = t.parent)
            {
                if (!DriveLoosePropData.Cone(t.name) || !RouteMotionData.UniformScale(t.lossyScale)) continue;
                if (!t.GetComponentInChildren<Renderer>(true)) continue;
                Bounds candidateLocal = SPTVFXWorldEditorController.DriveLocalBounds(t);
                Vector3 candidateSize = DriveModelBasis.Transform(
                    candidateLocal, DriveModelBasis.Infer(t.rotation, candidateLocal)).size * Math.Abs(t.lossyScale.x);
                // After basis correction and scaling, the prop must be 0.1 to 1.8 m tall and at
                // most 1.5 m across each way. Bounds of 0.4 by 0.7 by 0.4 at scale 1 qualify.
                if (candidateSize.y >= 0.1f && candidateSize.y <= 1.8f && candidateSize.x <= 1.5f && candidateSize.z <= 1.5f) root = t;
            }
            if (_drivePropCandidates.Count < 4096) _drivePropCandidates[id] = root;
        }
        if (!root) return false;
        // An already active prop is reused, so a repeated hit only applies another push.
        DriveLooseProp prop = _driveLooseProps.FirstOrDefault(p => p.Source == root);
        if (prop == null)
        {
            Bounds localBounds = SPTVFXWorldEditorController.DriveLocalBounds(root);
            Quaternion basis = DriveModelBasis.Infer(root.rotation, localBounds);
            localBounds = DriveModelBasis.Transform(localBounds, basis);
            float scale = Math.Abs(root.lossyScale.x); Vector3 size = localBounds.size * scale;
            // The size and uniform-scale checks run again, because the cached root may have
            // changed since it was cached.
            if (size.y < 0.1f || size.y > 1.8f || size.x > 1.5f || size.z > 1.5f || !RouteMotionData.UniformScale(root.lossyScale)) return false;
            prop = new DriveLooseProp { Source = root, Basis = basis, Renderers = root.GetComponentsInChildren<Renderer>(true), Colliders = root.GetComponentsInChildren<Collider>(true) };
            // The original enabled state of each renderer and collider is recorded before the
            // colliders are disabled below.
            prop.Visible = prop.Renderers.Select(r => r.enabled).ToArray(); prop.Solid = prop.Colliders.Select(c => c.enabled).ToArray();
            prop.Visual = SPTVFXWorldEditorController.CreateLooseDriveVisual(root);
            // A dedicated query session gives the prop its own hull and body,
            // starting in the cone's frame.
            DriveSession prophull = new DriveSession { LoosePropQuery = true, CollisionMask = car.CollisionMask, Target = prop.Visual, Source = root };
            // Half extents are floored at 0.04 m so very thin props still get a usable box.
            prophull.Hull = new[] { new DriveHullPart { Center = localBounds.center * scale, Half = Vector3.Max(localBounds.extents * scale, Vector3.one * 0.04f) } };
            prophull.Center = prophull.Hull[0].Center; prophull.Half = prophull.Hull[0].Half;
            prophull.Shape = new GameObject("SPTVFX loose prop query").AddComponent<BoxCollider>(); prophull.Shape.enabled = false;
            // The prop's query ignores its own source and visual, the car, and everything the car
            // ignores, so it does not collide with the vehicle's geometry.
            prophull.Ignore.Add(root); prophull.Ignore.Add(prop.Visual); prophull.Ignore.Add(car.Target);
            if (car.Source) prophull.Ignore.Add(car.Source);
            foreach (Transform ignored in car.Ignore) if (ignored) prophull.Ignore.Add(ignored);
            DriveRigidBody b = prophull.Sim.Body; b.Mass = 4f; b.Center = localBounds.center * scale;
            // Solid-box inertia with mass 4, floored at 0.03. For a size of 0.4 by 0.7 by 0.4, the
            // x term is 4 × (0.49 + 0.16) / 12 ≈ 0.217.
            b.Inertia = new Vector3(Math.Max(0.03f, 4f * (size.y * size.y + size.z * size.z) / 12f), Math.Max(0.03f, 4f * (size.x * size.x + size.z * size.z) / 12f), Math.Max(0.03f, 4f * (size.x * size.x + size.y * size.y) / 12f));
            // The inferred model basis is removed so the body's rotation lines up with the
            // corrected bounds.
            b.Rotation = root.rotation * DriveMath.Inverse(basis); b.Origin = root.position;
            prophull.Query = new DriveSceneQuery(this, prophull); prop.QuerySession = prophull;
            SPTVFXWorldEditorController.ProtectLoosePropVisual(prop, prop.Renderers, true);
            foreach (Collider c in prop.Colliders) c.enabled = false;
            // The car then ignores both the original root and the new visual, so it collides with
            // the prop only through the simulated push.
            _driveLooseProps.Add(prop); car.Ignore.Add(prop.Visual); car.Ignore.Add(root);
            DemoLog("Loose road prop activated | " + root.name);
        }
        // The push is applied between the car body and the prop body at the contact point and
        // normal, and the prop is woken with its quiet timer reset.
        DriveLoosePropData.Push(car.Sim.Body, prop.QuerySession.Sim.Body, point, normal);
        prop.Sleeping = false; prop.Quiet = 0f; return true;
    }
}
