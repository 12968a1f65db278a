/*
 * Moves a scene object along a smoothed route from the playhead and builds the inspector window
 * that edits the route's settings. ApplyRouteTrack turns elapsed time and speed keys into a
 * distance along a cached RouteArc. It asks SampleRouteRoad for a ground-fitted pose at that
 * distance, adds body lean, then writes the object pose, wheel steering, suspension and spin.
 * _routeCenters and _routeRadii are filled by ApplyRouteTrack before SampleRouteRoad reads them,
 * and _routeContacts keeps the centre sample's wheel contacts for the suspension pass. Window
 * edits go through EditRouteSetting, which makes sure a route track exists, records undo, edits
 * the settings and re-applies the timeline.
 */
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when it wrote a pose to the target. Every early false leaves the
        /// object to other timeline code, and most of those exits first return any wheel rig to its
        /// rest pose.
        /// </summary>
        private bool ApplyRouteTrack(DemoTimelineTrack track)
        {
            Transform target = SPTVFXWorldEditorController.ResolveRouteTarget(track);
            if (target == null) return false;
            var wheelRig = target.GetComponent<SPTVFXRouteWheelRig>();
            if (track.Drive != null)
            {
                // Drive paint and lamps are applied before the route checks, so a car with its
                // route disabled still shows its paint; lamps default to on when no parked state
                // is stored.
                var paint = DrivePaintSurface.Ensure(target);
                paint.Apply(track.Drive.Paint);
                paint.ApplyLamps(track.Drive.Parked?.Lights ?? true, false);
            }
            if (track.Route?.Enabled != true)
            {
                if (wheelRig != null) wheelRig.ResetPose();
                return false;
            }
            // While this target's waypoints are being edited outside playback and export, the
            // object shows the selected waypoint's pose instead of its route position, so it can
            // be placed by hand.
            if (_routeEditingTarget == track.TargetKey && !_playing && !_exporting)
            {
                if (wheelRig != null) wheelRig.ResetPose();
                if (ReferenceEquals(_selectedKeyTrack, track) && _selectedKey != null && track.Keys.Contains(_selectedKey))
                {
                    SPTVFXWorldEditorController.ApplyAnimationPose(track.TargetKey, track.TargetPath, track.TargetName,
                        false, _selectedKey.Position, _selectedKey.Rotation, _selectedKey.Scale, _selectedKey.Visible);
                    return true;
                }
                return false;
            }
            // Yields to the world editor while the target itself is being edited there.
            if (SPTVFXWorldEditorController.RouteTargetBeingEdited(target)) return false;
            if (track.Keys.Count < 2)
            {
                if (wheelRig != null) wheelRig.ResetPose();
                return false;
            }
            // The route needs at least two keys and positive uniform scale on both object and
            // parent. Only then can a single float, the scale's x component, later stand for the
            // whole world scale.
            var scale = track.Keys[0].Scale;
            var parentScale = target.parent != null ? target.parent.lossyScale : Vector3.one;
            if (!RouteMotionData.UniformScale(scale) || !RouteMotionData.UniformScale(parentScale))
            {
                if (wheelRig != null) wheelRig.ResetPose();
                // The status text is written only when this track belongs to the target shown in
                // the route window.
                if (_routeTargetKey == track.TargetKey) _routeRuntimeStatus = "Route needs positive, equal X/Y/Z object and parent scale.";
                return false;
            }
            var configuration = track.Route;
            var parent = target.parent != null ? target.parent.localToWorldMatrix : Matrix4x4.identity;
            // The arc is cached on the route settings and rebuilt only when Matches says the keys
            // or parent matrix no longer fit it.
            if (configuration.Arc == null || !configuration.Arc.Matches(track, parent))
                configuration.Arc = RouteArc.Build(track.Keys, track.SmoothMotionPath, parent, configuration.TurnSmoothing);
            var arc = configuration.Arc;
            var speedTrack = RouteSpeedTrack(track.TargetKey);
            var speedKeys = speedTrack != null && speedTrack.Enabled ? speedTrack.Keys : null;
            // rawDistance keeps growing after the route ends, so it can report END. distance is
            // clamped to the arc length, which holds the object at the final point.
            double rawDistance = RouteMotionData.Distance(speedKeys, configuration.StartTime, _playhead, configuration.SpeedMph);
            double distance = Math.Min(arc.Length, rawDistance);
            float arcHeading; arc.Sample(distance, out arcHeading);
            // Reported speed is zero before the start time and after the end; 0.44704 converts mph
            // to m/s.
            double motionSpeed = _playhead >= configuration.StartTime && rawDistance < arc.Length
                ? RouteMotionData.Speed(speedKeys, _playhead, configuration.SpeedMph) * 0.44704 : 0.0;
            target.localScale = track.Keys[0].Scale;
            float globalScale = scale.x * parentScale.x;
            // Without a four-wheel rig, contacts come from the settings: even indices are left,
            // odd are right, 0 and 1 are front. For example, a track width of 1.6, a wheelbase of
            // 2.6 and an axle centre of 0 put wheel 0 at (-0.8, r, 1.3) and wheel 3 at (0.8, r,
            // -1.3).
            for (int i = 0; i < 4; i++)
                _routeCenters[i] = wheelRig != null && wheelRig.Centers?.Length == 4 ? wheelRig.Centers[i]
                    : new Vector3((i % 2 == 0 ? -.5f : .5f) * configuration.TrackWidth, configuration.WheelRadius,
                        (i < 2 ? .5f : -.5f) * configuration.Wheelbase + configuration.AxleCenterZ);
            for (int i = 0; i < 4; i++) _routeRadii[i] = wheelRig != null && wheelRig.Radii?.Length == 4 ? wheelRig.Radii[i] : configuration.WheelRadius;
            var road = SampleRouteRoad(arc, distance, configuration, globalScale, target, _routeContacts);
            // Road smoothing blends the centre sample half-and-half with samples one response
            // distance behind and ahead. For example, heights of 1.0, 1.2 and 0.8 give 0.5 + 0.5 =
            // 1.0. The side samples use scratch contacts so _routeContacts still holds the centre
            // sample's contacts for the wheels.
            if (configuration.Grounded && configuration.ResponseDistance > .001f)
            {
                var aheadPose = SampleRouteRoad(arc, distance - configuration.ResponseDistance, configuration, globalScale, target, _routeScratchContacts);
                var behindPose = SampleRouteRoad(arc, distance + configuration.ResponseDistance, configuration, globalScale, target, _routeScratchContacts);
                road.Position.y = road.Position.y * .5f + (aheadPose.Position.y + behindPose.Position.y) * .25f;
                road.Pitch = road.Pitch * .5f + (aheadPose.Pitch + behindPose.Pitch) * .25f;
                road.Roll = road.Roll * .5f + (aheadPose.Roll + behindPose.Roll) * .25f;
            }
            float curvature = RouteMotionData.Curvature(arc, distance);
            var lean = RouteMotionData.BodyLean(configuration, speedKeys, _playhead);
            float finalPitch = road.Pitch + lean.x;
            float finalRoll = road.Roll + lean.y;
            // Heading yaw comes first, then road pitch and roll plus lean in the chassis frame,
            // then the track's fixed rotation offset.
            var final = Quaternion.Euler(0f, arcHeading * Mathf.Rad2Deg, 0f) * Quaternion.Euler(finalPitch, 0f, finalRoll) * Quaternion.Euler(track.MotionRotationOffset);
            road.Position.y += configuration.HeightOffset;
            // FindKeys is used here only to pick visibility: the next key's flag applies once the
            // interpolation amount reaches 1.
            FindKeys(track, _playhead, out var previous, out var next, out float amount);
            // The pose is computed in world space and converted to parent space, because
            // ApplyAnimationPose takes local values.
            var localPosition = target.parent != null ? target.parent.InverseTransformPoint(road.Position) : road.Position;
            var localRotation = target.parent != null ? Quaternion.Inverse(target.parent.rotation) * final : final;
            SPTVFXWorldEditorController.ApplyAnimationPose(track.TargetKey, track.TargetPath, track.TargetName, false,
                localPosition, localRotation, track.Keys[0].Scale, amount >= 1f ? next.Visible : previous.Visible);
            // Wheel animation needs a rig with exactly four steer transforms; otherwise only the
            // body moves.
            if (wheelRig != null && wheelRig.Steer?.Length == 4)
            {
                arc.PrepareWheelTravel(_routeCenters, globalScale);
                // axleArc is the front-to-rear axle distance in world units, so Atan(axleArc ×
                // curvature) is a single-track steering angle for the steering wheel.
                float axleArc = Mathf.Abs(_routeCenters[0].z - _routeCenters[2].z) * globalScale;
                wheelRig.ApplySteeringWheel(Mathf.Atan(axleArc * curvature));
                for (int i = 0; i < 4; i++)
                {
                    // Suspension offset is the contact height in the target's local space minus
                    // the wheel's rest height, clamped to ± travel. It is zero when ground
                    // following is off.
                    var center = _routeCenters[i]; float wheelContact = configuration.Grounded ? target.InverseTransformPoint(_routeContacts[i]).y - center.y : 0f;
                    wheelRig.Steer[i].localPosition = center + Vector3.up * Mathf.Clamp(wheelContact, -configuration.SuspensionTravel, configuration.SuspensionTravel);
                    // Each steering wheel's yaw accounts for its sideways offset from the centre
                    // line, so inner and outer wheels turn by different amounts; the result is
                    // clamped to ±55°.
                    float yaw = wheelRig.Steering[i] ? Mathf.Atan2(axleArc * curvature, 1f - center.x * globalScale * curvature) * Mathf.Rad2Deg : 0f;
                    wheelRig.Steer[i].localRotation = Quaternion.Euler(0f, Mathf.Clamp(yaw, -55f, 55f), 0f);
                    // Spin equals wheel travel divided by world radius, in degrees, modulo 360.
                    // For example, 1 m of travel on a 0.35 m wheel at scale 1 gives 2.857 rad,
                    // about 163.7°.
                    float angle = (float)(arc.WheelDistance(i, distance) / (wheelRig.Radii[i] * globalScale) * Mathf.Rad2Deg % 360.0);
                    wheelRig.ApplyWheelSpin(i, angle);
                }
            }
            // The status reads distance / length and mph. It adds END once the clamped distance
            // has reached the end, or a count of wheels with road contact when fewer than four
            // found road.
            if (_routeTargetKey == track.TargetKey)
                _routeRuntimeStatus = distance.ToString("0.0") + " / " + arc.Length.ToString("0.0") + " m  |  " + (motionSpeed / 0.44704).ToString("0.0") + " mph"
                    + (rawDistance >= arc.Length ? "  |  END" : configuration.Grounded && road.Contacts < 4 ? "  |  " + road.Contacts + "/4 road contacts" : "");
            return true;
        }
        /// <summary>
        /// Returns the arc point lifted to sit on the road, with pitch, roll and the number of
        /// wheels that found road. It fills contacts with each wheel's world centre height. When
        /// ground following is off, the pose is the flat arc point with zero pitch and roll.
        /// </summary>
        private RoadPose SampleRouteRoad(RouteArc arc, double distance, DemoRouteMotion r, float scale, Transform target, Vector3[] contacts)
        {
            float heading; var center = arc.Sample(distance, out heading); var rotation = Quaternion.Euler(0f, heading * Mathf.Rad2Deg, 0f);
            var pose = new RoadPose { Position = center };
            for (int i = 0; i < 4; i++)
            {
                // Each contact starts at the flat arc pose's scaled wheel centre, so a wheel with
                // no road hit keeps that height.
                var local = center + rotation * (_routeCenters[i] * scale); contacts[i] = local;
                if (!r.Grounded) continue;
                // The ray starts 2 m above the wheel and runs 8 m down, so it finds surfaces from
                // 2 m above to 6 m below, on all layers, ignoring triggers.
                int hits = Physics.RaycastNonAlloc(local + Vector3.up * 2f, Vector3.down, _routeGroundHits, 8f, ~0, QueryTriggerInteraction.Ignore);
                float bestDistance = float.MaxValue;
                for (int h = 0; h < hits; h++)
                {
                    var hit = _routeGroundHits[h];
                    // The nearest hit wins. Surfaces with normal.y under 0.35 count as walls, not
                    // road.
                    if (hit.collider == null || hit.normal.y < .35f || hit.distance >= bestDistance) continue;
                    // Skips the vehicle's own colliders so the body never lands on itself.
                    if (hit.transform == target || hit.transform.IsChildOf(target)) continue;
                    if (!SPTVFXWorldEditorController.IsRouteRoadSurface(hit.transform)) continue;
                    bestDistance = hit.distance;
                    // The wheel radius is added back so the contact stores the wheel centre
                    // height, matching how _routeCenters are measured.
                    contacts[i] = new Vector3(local.x, hit.point.y + _routeRadii[i] * scale, local.z);
                }
                if (bestDistance < float.MaxValue) pose.Contacts++;
            }
            if (!r.Grounded) return pose;
            float frontY = (contacts[0].y + contacts[1].y) * .5f, rearY = (contacts[2].y + contacts[3].y) * .5f;
            float leftY = (contacts[0].y + contacts[2].y) * .5f, rightY = (contacts[1].y + contacts[3].y) * .5f;
            // Pitch is the front-to-rear height difference over the wheelbase; the .01 floor
            // guards a zero or reversed wheelbase. For example, a front 0.5 m higher over a 2.5 m
            // wheelbase gives atan(0.2), about 11.3°, negated so the nose lifts.
            pose.Pitch = -Mathf.Atan2(frontY - rearY, Mathf.Max(.01f, (_routeCenters[0].z - _routeCenters[2].z) * scale)) * Mathf.Rad2Deg;
            // Roll uses the right-side average (wheels 1 and 3) against the left (0 and 2) over
            // the track width.
            pose.Roll = Mathf.Atan2(rightY - leftY, Mathf.Max(.01f, (_routeCenters[1].x - _routeCenters[0].x) * scale)) * Mathf.Rad2Deg;
            var chassis = rotation * Quaternion.Euler(pose.Pitch, 0f, pose.Roll);
            float totalOffset = 0f;
            // Body height is the mean, over the four wheels, of contact height minus that wheel's
            // offset in the tilted chassis. This replaces the arc's own height, so on average the
            // wheel centres meet their contacts.
            for (int i = 0; i < 4; i++) totalOffset += contacts[i].y - (chassis * (_routeCenters[i] * scale)).y;
            pose.Position.y = totalOffset * .25f;
            return pose;
        }
        /// <summary>Returns route-capable transforms to their rest pose when a route is disabled or lacks waypoints.</summary>
        private void ResetInactiveRouteRigs(bool all = false)
        {
            if (_project?.Tracks == null) return;
            // Only tracks that have route settings are touched. With all set, every such rig is
            // reset, not just inactive ones.
            foreach (var track in _project.Tracks)
                if (track?.Route != null && (all || !track.Enabled || !track.Route.Enabled ||
                    track.Keys == null || track.Keys.Count < 2))
                    SPTVFXWorldEditorController.ResolveRouteTarget(track)?.GetComponent<SPTVFXRouteWheelRig>()?.ResetPose();
        }
        /// <summary>True while a route point pick owns the pointer, so the world editor must not
        /// commit a move or selection change.</summary>
        internal static bool RouteOwnsPointer =>
            _instance != null && (_instance._routePicking || _instance._routePickFrame == Time.frameCount);
        /// <summary>
        /// Returns the first non-light world-object track for the window's target, or null if none
        /// exists.
        /// </summary>
        private DemoTimelineTrack CurrentRouteTrack()
        {
            return _project?.Tracks?.FirstOrDefault(t => t.Kind == DemoTrackKind.WorldObject &&
                t.TargetKey == _routeTargetKey && !t.TargetIsLight);
        }
        private void BuildRouteMotionWindow()
        {
            // The three segment buttons switch between panels that are stacked at the same spot
            // below the header. Only one is active at a time, set through SetRoutePanel or
            // SetRouteAudioPanel.
            _routeWindow = Top("Route motion", _canvasObject.transform, 0, 0, WorkspaceInspectorWidth, 640);
            Image(_routeWindow, EditorPanel, true);
            BuildWorkspaceInspectorHeader(_routeWindow, "ROUTE MOTION", CloseContextInspector);
            _routeTitle = Text("Object", _routeWindow, "", 14, FontStyle.Bold, TextColor,
                WorkspaceInspectorInset, 52, WorkspaceInspectorWidth - WorkspaceInspectorInset * 2, 24);
            _routeStatus = Text("Status", _routeWindow, "", 11, FontStyle.Normal, Muted,
                WorkspaceInspectorInset, 82, WorkspaceInspectorWidth - WorkspaceInspectorInset * 2, 46);
            const float segmentButtonWidth = 164f, segmentButtonGap = 8f; float segmentButtonX = WorkspaceInspectorInset;
            Button(_routeWindow, "Route + speed", segmentButtonX, 132, segmentButtonWidth, BoneCamRowHeight, () => SetRoutePanel(false), false, true); segmentButtonX += segmentButtonWidth + segmentButtonGap;
            Button(_routeWindow, "Ground + suspension", segmentButtonX, 132, segmentButtonWidth, BoneCamRowHeight, () => SetRoutePanel(true), false, true); segmentButtonX += segmentButtonWidth + segmentButtonGap;
            Button(_routeWindow, "Sound", segmentButtonX, 132, WorkspaceInspectorWidth - WorkspaceInspectorInset - segmentButtonX, BoneCamRowHeight, SetRouteAudioPanel, false, true);
            _routeMainPanel = Top("Route controls", _routeWindow, 0, 176, WorkspaceInspectorWidth, 450);
            _routeSetupPanel = Top("Ground controls", _routeWindow, 0, 176, WorkspaceInspectorWidth, 450);
            _routeAudioPanel = Top("Sound controls", _routeWindow, 0, 176, WorkspaceInspectorWidth, 450);
            const float actionButtonWidth = 246f, actionButtonGap = 8f;
            const float secondActionX = WorkspaceInspectorInset + actionButtonWidth + actionButtonGap;
            const float secondActionWidth = WorkspaceInspectorWidth - WorkspaceInspectorInset - secondActionX;
            _routeEnableLabel = Button(_routeMainPanel, "Enable route", WorkspaceInspectorInset, 0, actionButtonWidth, 32, ToggleRouteMotion, false, true).GetComponentInChildren<TextMeshProUGUI>();
            _routeGroundLabel = Button(_routeMainPanel, "Follow ground",
                secondActionX, 0, secondActionWidth, 32,
                () => EditRouteSetting("Toggle ground following", r => r.Grounded = !r.Grounded), false, true).GetComponentInChildren<TextMeshProUGUI>();
            Text("Speed", _routeMainPanel, "SPEED (mph)", 11, FontStyle.Bold, TextColor, WorkspaceInspectorInset, 48, 128, BoneCamRowHeight);
            _routeSpeedInput = BuildInspectorNumberInput(_routeMainPanel, 154, 48, 134);
            // Typing marks the speed as dirty only when it is not a programmatic refresh; KEY
            // SPEED is what commits it.
            _routeSpeedInput.onValueChanged.AddListener(_ => { if (!_routeFieldsSyncing) _routeSpeedDirty = true; });
            Button(_routeMainPanel, "KEY SPEED", 300, 48, 222, BoneCamRowHeight, KeyRouteSpeed, false, true);
            Button(_routeMainPanel, "Previous speed key", WorkspaceInspectorInset, 88, 164, BoneCamRowHeight, () => SelectRouteSpeedKey(-1), false, true);
            Button(_routeMainPanel, "Next speed key", 190, 88, 164, BoneCamRowHeight, () => SelectRouteSpeedKey(1), false, true);
            Button(_routeMainPanel, "Delete speed key", 362, 88, 160, BoneCamRowHeight, DeleteRouteSpeedKey, true, true);
            AddRouteField(_routeMainPanel, "Start time (s)", 134, 0, 86400, r => r.StartTime, (r, v) => r.StartTime = v);
            Button(_routeMainPanel, "Start at playhead", WorkspaceInspectorInset, 178, actionButtonWidth, BoneCamRowHeight,
                () => EditRouteSetting("Set route start", r => r.StartTime = _playhead), false, true);
            Button(_routeMainPanel, "Speed interpolation", secondActionX, 178, secondActionWidth, BoneCamRowHeight, OpenRouteSpeedCurve, false, true);
            _routeDrawLabel = Button(_routeMainPanel, "Draw / extend route", WorkspaceInspectorInset, 224, actionButtonWidth, 32, ToggleRoutePointPick, false, true).GetComponentInChildren<TextMeshProUGUI>();
            _routeEditLabel = Button(_routeMainPanel, "Edit waypoints",
                secondActionX, 224, secondActionWidth, 32, ToggleRouteWaypointEditing, false, true).GetComponentInChildren<TextMeshProUGUI>();
            // Deletes only when the selected key belongs to this route track, so a key chosen on
            // another track is left alone.
            Button(_routeMainPanel, "Delete selected waypoint", WorkspaceInspectorInset, 266, actionButtonWidth, BoneCamRowHeight, () =>
            {
                var track = CurrentRouteTrack();
                if (ReferenceEquals(_selectedKeyTrack, track) && _selectedKey != null) DeleteSelectedKey();
            }, false, true);
            Button(_routeMainPanel, "Show / hide path", secondActionX, 266, secondActionWidth, BoneCamRowHeight, () =>
            {
                // Path visibility lives on the track, not on the route settings, so it is toggled
                // directly with its own undo step.
                var track = CurrentRouteTrack(); if (track == null) return;
                PushTimelineUndoState("Toggle route path", true); track.ShowMotionPath = !track.ShowMotionPath; MarkProjectEdited();
            }, false, true);
            AddRouteField(_routeMainPanel, "Turn smoothing (m)", 310, .5f, 30, r => r.TurnSmoothing, (r, v) => r.TurnSmoothing = v);
            Text("Help", _routeMainPanel, "Higher smoothing spreads steering through bends and rounds the path.\nCheck the path preview for road clearance. Requires Smooth path.\nDraw on roads; Escape finishes. Edit nodes with their gizmos.\nMPH keys set speed; waypoint times set order. Key 0 mph to stop.\nSlow down for tight bends; speed is not limited automatically.",
                11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 354, WorkspaceInspectorWidth - WorkspaceInspectorInset * 2, 84);
            AddRouteField(_routeSetupPanel, "Ride height (m)", 0, -5, 10, r => r.HeightOffset, (r, v) => r.HeightOffset = v);
            AddRouteField(_routeSetupPanel, "Travel (+/- m)", 40, .01f, 2, r => r.SuspensionTravel, (r, v) => r.SuspensionTravel = v);
            AddRouteField(_routeSetupPanel, "Road smoothing (m)", 80, 0, 5, r => r.ResponseDistance, (r, v) => r.ResponseDistance = v);
            AddRouteField(_routeSetupPanel, "Body movement", 120, 0, 3, r => r.BodyMotion, (r, v) => r.BodyMotion = v);
            AddRouteField(_routeSetupPanel, "Body smoothing (s)", 160, 0, 2, r => r.BodySmoothing, (r, v) => r.BodySmoothing = v);
            Text("Geometry", _routeSetupPanel, "CONTACT LAYOUT FOR MODELS WITHOUT A WHEEL RIG", 10, FontStyle.Bold, Muted, WorkspaceInspectorInset, 208, WorkspaceInspectorWidth - WorkspaceInspectorInset * 2, AnimatorRowHeight);
            AddRouteField(_routeSetupPanel, "Wheelbase (m)", 240, .1f, 30, r => r.Wheelbase, (r, v) => r.Wheelbase = v);
            AddRouteField(_routeSetupPanel, "Track width (m)", 280, .1f, 10, r => r.TrackWidth, (r, v) => r.TrackWidth = v);
            AddRouteField(_routeSetupPanel, "Wheel radius (m)", 320, .02f, 3, r => r.WheelRadius, (r, v) => r.WheelRadius = v);
            AddRouteField(_routeSetupPanel, "Axle center Z (m)", 360, -20, 20, r => r.AxleCenterZ, (r, v) => r.AxleCenterZ = v);
            Text("Help", _routeSetupPanel, "Body smoothing softens lean changes; 0 responds instantly.\nAn imported wheel rig supplies its own contact layout.", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, 410, WorkspaceInspectorWidth - WorkspaceInspectorInset * 2, 34);
            BuildRouteAudioControls();
            // The window starts on the route panel and hidden; OpenRouteMotionWindow shows it.
            SetRoutePanel(false);
            _routeWindow.gameObject.SetActive(false);
        }
        /// <summary>
        /// Registers the input so refreshes can fill it through read, and commits only on end of
        /// edit. Text is parsed with the invariant culture, non-finite values are dropped, and
        /// values are clamped; for example, 45 typed into Travel stores 2.
        /// </summary>
        private void AddRouteField(Transform panel, string label, float y, float min, float max, Func<DemoRouteMotion, float> read, Action<DemoRouteMotion, float> write)
        {
            Text(label, panel, label, 11, FontStyle.Normal, TextColor, WorkspaceInspectorInset, y, 284, BoneCamRowHeight);
            var input = BuildInspectorNumberInput(panel, 326, y, WorkspaceInspectorWidth - WorkspaceInspectorInset - 326);
            _routeFields.Add(new RouteField { Input = input, Read = read });
            input.onEndEdit.AddListener(value =>
            {
                if (_routeFieldsSyncing) return;
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) && RouteMotionData.Finite(number))
                    EditRouteSetting("Change " + label, r => write(r, Mathf.Clamp(number, min, max)));
            });
        }
        private void SetRoutePanel(bool setup)
        {
            // The audio panel is always hidden here, so this handles only the route and ground
            // panels.
            _routeMainPanel.gameObject.SetActive(!setup);
            _routeSetupPanel.gameObject.SetActive(setup);
            _routeAudioPanel.gameObject.SetActive(false);
        }
        private void SetRouteAudioPanel()
        {
            _routeMainPanel.gameObject.SetActive(false);
            _routeSetupPanel.gameObject.SetActive(false);
            _routeAudioPanel.gameObject.SetActive(true);
        }
        private void OpenRouteMotionWindow()
        {
            // The target key comes from the selected speed track if there is one, otherwise from
            // the world editor's current selection; lights are refused unless a speed track was
            // chosen.
            var selected = _project?.Tracks != null && _selectedTrack >= 0 && _selectedTrack < _project.Tracks.Count ? _project.Tracks[_selectedTrack] : null;
            var key = selected != null && selected.Kind == DemoTrackKind.ObjectSpeed ? selected.TargetKey : SPTVFXWorldEditorController.SelectedAnimationKey;
            if (string.IsNullOrEmpty(key) || (selected?.Kind != DemoTrackKind.ObjectSpeed && SPTVFXWorldEditorController.SelectedAnimationIsLight))
            {
                ShowEditorNotification("Select one scene object to edit its route.", false);
                return;
            }
            // Changing target ends any point pick, any waypoint editing and any unsaved speed
            // entry that belonged to the previous object.
            if (_routeTargetKey != key)
            {
                CancelRoutePointPick();
                _routeEditingTarget = null;
                _routeSpeedDirty = false;
            }
            _routeTargetKey = key;
            if (selected != null && selected.Kind == DemoTrackKind.ObjectSpeed)
            {
                // The selected track and key are saved before the route target is selected in the
                // world editor, then restored, so the speed track stays selected.
                CancelRoutePointPick(); _routeEditingTarget = null; ClearWorldObjectAnimationPreview();
                var selectedKey = ReferenceEquals(_selectedKeyTrack, selected) ? _selectedKey : null;
                var route = CurrentRouteTrack();
                if (route != null) SPTVFXWorldEditorController.SelectAnimationTarget(route.TargetKey, route.TargetPath, route.TargetName, false);
                _selectedTrack = _project.Tracks.IndexOf(selected); _selectedKeyTrack = selected; _selectedKey = selectedKey;
                ApplyTimeline();
            }
            ShowContextInspector(_routeWindow);
            RefreshRouteMotionWindow();
        }
        /// <summary>
        /// Returns the window target's route track, creating or converting it when needed, or null
        /// when that is refused. Tracks with recorded takes are never converted, and more than 512
        /// keys is rejected.
        /// </summary>
        private DemoTimelineTrack EnsureRouteTrack()
        {
            var track = CurrentRouteTrack();
            if (track?.Drive?.Takes.Count > 0)
            {
                ShowEditorNotification("This car has recorded takes. Spawn a Route car to keep those takes intact.", false);
                return null;
            }
            if (track?.Route != null) return track;
            if (track?.Keys?.Count > 512)
            {
                ShowEditorNotification("Routes support up to 512 waypoints. Reduce this track's keys first.", false);
                return null;
            }
            var target = SPTVFXWorldEditorController.GetSelectedAnimationTarget(true);
            // The world editor selection must still be the window's non-light target before
            // anything is created.
            if (target == null || target.IsLight || target.Key != _routeTargetKey) return null;
            PushTimelineUndoState("Create route \"" + target.Name + "\"", true);
            if (track == null)
            {
                // A new track is seeded with one key at the playhead that holds the object's
                // current local transform.
                track = new DemoTimelineTrack { Kind = DemoTrackKind.WorldObject, TargetKey = target.Key, TargetPath = target.Path,
                    TargetName = target.Name, Name = "Route / " + target.Name };
                track.Keys.Add(new DemoTimelineKey { Time = _playhead, Position = target.LocalPosition, Rotation = target.LocalRotation,
                    Scale = target.LocalScale, Visible = true });
                _project.Tracks.Add(track);
            }
            // Route settings are added and tied to the playhead, then the timeline is rebuilt so
            // the new or changed track shows up.
            CarSpawnerData.UseRoute(track, _playhead);
            MarkProjectEdited();
            RebuildTimeline();
            return track;
        }
        private void ToggleRouteMotion()
        {
            var track = CurrentRouteTrack();
            if (track?.Route == null) track = EnsureRouteTrack();
            else { PushTimelineUndoState("Toggle route motion", true); track.Route.Enabled = !(track.Route.Enabled && track.Enabled);
                if (track.Route.Enabled) track.Enabled = true; MarkProjectEdited(); }
            if (track == null) return;
            _routeEditingTarget = null;
            ClearWorldObjectAnimationPreview();
            ApplyTimeline(); RefreshRouteMotionWindow();
        }
        private void EditRouteSetting(string action, Action<DemoRouteMotion> edit)
        {
            // EnsureRouteTrack may record its own creation undo before this setting's undo step,
            // so one edit can add two undo entries.
            var track = EnsureRouteTrack(); if (track == null) return;
            PushTimelineUndoState(action, true); edit(track.Route); MarkProjectEdited();
            ClearWorldObjectAnimationPreview();
            ApplyTimeline(); RefreshRouteMotionWindow();
        }
    }
}
