/*
 * Draws a clickable camera-path guide over the editor canvas, runs per-vehicle engine, ignition
 * and tire-squeal audio for driven tracks, and builds and updates the driving HUD cluster. The
 * guide's nodes call back into key selection and seeking, so clicking a camera shape moves the
 * playhead to that key. UpdateDriveAudio wraps the per-frame voice pass, and after an exception it
 * turns audio off until ClearDriveAudio resets the failure flag. Voices are kept in _driveVoices
 * by target key, and each pass marks the keys it touches so that voices for targets no longer seen
 * get destroyed. BuildDriveCluster creates the HUD labels and gauges that UpdateDriveCluster later
 * fills in, so it has to run first.
 */
using BepInEx;
using BepInEx.Configuration;
using Comfort.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EFT;
using EFT.Animations;
using EFT.Communications;
using EFT.UI;
using EFT.UI.EditableText;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        private void UpdateDollyPathGuide()
        {
            DemoTimelineTrack cameraTrack = GetCameraTrack();
            Camera cam = Camera.main;
            // The guide counts as shown when the dolly window is the active inspector, or when the
            // selected timeline track is the same object as the camera track; the index bounds
            // check keeps the list lookup in range.
            bool dollyShown = _activeContextInspector == _dollyCamWindow || _project?.Tracks != null && _selectedTrack >= 0 && _selectedTrack < _project.Tracks.Count && ReferenceEquals(_project.Tracks[_selectedTrack], cameraTrack);
            // When any condition fails, the graphic is hidden rather than destroyed, so later
            // calls reuse it.
            if (!IsOpen || !_replayWorldReady || !dollyShown || cameraTrack == null || !cameraTrack.Enabled || !cameraTrack.ShowMotionPath || cameraTrack.Keys.Count == 0 || cam == null || _viewerMode != DemoViewerMode.Freecam || _playing || _cameraOnlyPlaying || _exporting || _animatorOpen || SPTMVMUI.IsOverlayOpen || _bonePickActive || !EditorOptionEnabled(WorkspaceEditorOptions.Gizmos))
            {
                if (_dollyPathGraphic != null) _dollyPathGraphic.gameObject.SetActive(false);
                return;
            }
            if (_dollyPathGraphic == null)
            {
                // The graphic is created lazily as a child stretched over the whole canvas; moving
                // it to the first sibling makes it draw behind the other canvas children.
                RectTransform guide = StretchChild("Dolly camera path", _canvasObject.transform, 0f, 0f, 0f, 0f);
                guide.SetAsFirstSibling();
                _dollyPathGraphic = guide.gameObject.AddComponent<DollyPathGraphic>();
                Canvas.ForceUpdateCanvases();
                // A clicked node passes in its key index. The camera track is looked up again at
                // click time and indices past its key count are ignored; the key is then selected,
                // the playhead seeks to its time, and the dolly window is opened and refreshed.
                _dollyPathGraphic.Select = index =>
                {
                    DemoTimelineTrack track = GetCameraTrack();
                    if (track?.Keys == null || index >= track.Keys.Count) return;
                    DemoTimelineKey key = track.Keys[index];
                    SelectKey(track, key);
                    Seek(key.Time);
                    ShowContextInspector(_dollyCamWindow);
                    RefreshDollyCamWindow();
                    RefreshAll();
                };
            }
            _dollyPathGraphic.gameObject.SetActive(true);
            // The guide stops taking raycasts while _rmbCameraLatch is set, so its nodes do not
            // catch pointer input during that state.
            _dollyPathGraphic.raycastTarget = !_rmbCameraLatch;
            DrawDollyPathGuide(cameraTrack, cam);
        }
        /// <summary>
        /// Rebuilds all guide geometry from scratch on each call: first the eased path between
        /// keys, then a camera-and-frustum shape plus a click node for every key that projects onto
        /// the guide.
        /// </summary>
        private void DrawDollyPathGuide(DemoTimelineTrack track, Camera camera)
        {
            _dollyPathGraphic.Clear();
            // Sorting reorders track.Keys in place, so the selected index is computed afterwards;
            // IndexOf returns -1 when the selected key is not on this track.
            DollyPathData.Sort(track.Keys);
            _dollyPathGraphic.SelectedNode = track.Keys.IndexOf(_selectedKey);
            using (new PoseProjectionScope(camera))
            {
                // Samples per segment shrink as keys are added, keeping the total near 1024: 2
                // keys give 1024 clamped to 32, 100 keys give 1024/99 = 10, and 500 keys give 2
                // clamped to 4. Max(1, ...) avoids dividing by zero when there is one key.
                int steps = Mathf.Clamp(1024 / Mathf.Max(1, track.Keys.Count - 1), 4, 32);
                for (int i = 0; i + 1 < track.Keys.Count; i++)
                {
                    DemoTimelineKey start = track.Keys[i];
                    // A Hold segment draws no curve, so nothing connects a held key to the key
                    // after it.
                    if (start.Ease == DemoEase.Hold) continue;
                    Vector3 previous = start.Position;
                    for (int step = 1; step <= steps; step++)
                    {
                        // Each sample runs step/steps through the start key's easing, clamps it to
                        // 0..1, and evaluates segment i at that fraction; the polyline starts from
                        // the key's own position rather than from a sample at 0.
                        Vector3 point = DollyPathData.Position(track, i, Mathf.Clamp01(EvaluateEase(start, (float)step / steps)));
                        DrawCameraGuideLine(previous, point, new Color(0.25f, 0.85f, 1f, 0.8f), 2f);
                        previous = point;
                    }
                }
                for (int index = 0; index < track.Keys.Count; index++)
                {
                    DemoTimelineKey key = track.Keys[index];
                    float size;
                    Vector3 position = key.Position;
                    Quaternion rotation = key.Rotation;
                    // The local P maps an offset in camera units through the key's rotation,
                    // scaled by size, to a world point; size is captured here and assigned before
                    // the first call.
                    Vector3 P(float x, float y, float z) => position + rotation * new Vector3(x, y, z) * size;
                    // A key whose position does not project onto the guide gets no camera shape
                    // and no node.
                    if (!TryWorldToGuide(position, out Vector2 point)) continue;
                    float distance = Vector3.Distance(camera.transform.position, position);
                    // Shape size grows with viewer distance: 10 m gives 0.16, anything nearer than
                    // 5 m gives the 0.08 minimum, and beyond about 94 m it stays at 1.5.
                    size = Mathf.Clamp(distance * 0.016f, 0.08f, 1.5f);
                    Color color = key == _selectedKey ? Accent : new Color(0.65f, 0.87f, 1f, 0.85f);
                    // The four sides are the body corners (-1,-0.65), (-1,0.65), (1,-0.65) and
                    // (1,0.65). Each one draws its box edges between z -0.7 and 0.5, a lens stub
                    // out to z 1, and a frustum line to a far rectangle at z 2.1.
                    for (int side = 0; side < 4; side++)
                    {
                        float x = side < 2 ? -1f : 1f, y = side % 2 == 0 ? -0.65f : 0.65f;
                        DrawCameraGuideLine(P(x, y, -0.7f), P(x, y, 0.5f), color, 1.6f);
                        DrawCameraGuideLine(P(x, y, -0.7f), P(-x, y, -0.7f), color, 1.6f);
                        DrawCameraGuideLine(P(x, y, -0.7f), P(x, -y, -0.7f), color, 1.6f);
                        DrawCameraGuideLine(P(x, y, 0.5f), P(-x, y, 0.5f), color, 1.6f);
                        DrawCameraGuideLine(P(x, y, 0.5f), P(x, -y, 0.5f), color, 1.6f);
                        float lx = x * 0.35f, ly = y * 0.5f;
                        DrawCameraGuideLine(P(lx, ly, 0.5f), P(lx, ly, 1f), color, 1.6f);
                        // halfHeight is tan(fov/2) with fov clamped to 2..120; the live camera's
                        // aspect, kept at least 0.1, widens it. For example, at fov 60 and aspect
                        // 1.778 the far rectangle spans about ±1.03 by ±0.577, and y/0.65 scales
                        // the ±0.65 corner heights up to ±1.
                        float halfHeight = Mathf.Tan(Mathf.Clamp(key.Fov, 2f, 120f) * Mathf.Deg2Rad * 0.5f);
                        float halfWidth = Mathf.Max(0.1f, camera.aspect);
                        DrawCameraGuideLine(P(lx, ly, 1f), P(x * halfHeight * halfWidth, y / 0.65f * halfHeight, 2.1f), color, 0.9f);
                        DrawCameraGuideLine(P(x * halfHeight * halfWidth, y / 0.65f * halfHeight, 2.1f), P(-x * halfHeight * halfWidth, y / 0.65f * halfHeight, 2.1f), color, 0.9f);
                        DrawCameraGuideLine(P(x * halfHeight * halfWidth, y / 0.65f * halfHeight, 2.1f), P(x * halfHeight * halfWidth, -y / 0.65f * halfHeight, 2.1f), color, 0.9f);
                    }
                    // A short line rising from the top of the body marks the key's up direction.
                    DrawCameraGuideLine(P(0f, 0.65f, 0f), P(0f, 1.15f, 0f), color, 2f);
                    // The node stores the projected point together with the key index, and that
                    // index is what Select receives when the node is clicked.
                    _dollyPathGraphic.Node(point, index);
                }
            }
            _dollyPathGraphic.SetVerticesDirty();
        }
        /// <summary>
        /// Returns the share of the four wheels standing on a surface that allows squeal, in steps
        /// of 0.25; it returns 0 when the target has no wheel rig or the rig does not have exactly
        /// four centers.
        /// </summary>
        private float LegacyTireSurface(Transform target)
        {
            SPTVFXRouteWheelRig wheels = target.GetComponent<SPTVFXRouteWheelRig>();
            if (wheels?.Centers?.Length != 4) return 0f;
            int grounded = 0;
            for (int index = 0; index < 4; index++)
            {
                // A wheel's steer transform is used when present; otherwise its stored local
                // center is transformed into world space.
                Vector3 center = wheels.Steer[index] != null ? wheels.Steer[index].position : target.TransformPoint(wheels.Centers[index]);
                float radius = wheels.Radii[index] * target.lossyScale.x;
                // The ray starts 0.1 above the wheel center and runs along the target's down axis
                // for radius + 0.25. Hits go into the shared _legacyTireHits buffer, so any beyond
                // its length are dropped, and since they come back unordered the nearest is
                // searched for below.
                int count = Physics.RaycastNonAlloc(center + target.up * 0.1f, -target.up, _legacyTireHits, radius + 0.25f, DriveCollisionLayers.Mask(), QueryTriggerInteraction.Ignore);
                float nearest = Mathf.Infinity;
                Collider surface = null;
                Vector3 contact = default;
                for (int hit = 0; hit < count; hit++)
                {
                    RaycastHit candidate = _legacyTireHits[hit];
                    // Hits on the vehicle's own colliders and on hidden collision are ignored, and
                    // so is any hit that is not nearer than the best one so far.
                    if (candidate.collider == null || candidate.collider.transform.IsChildOf(target) || SPTVFXWorldEditorController.IsCollisionHidden(candidate.collider) || candidate.distance >= nearest) continue;
                    nearest = candidate.distance;
                    surface = candidate.collider;
                    contact = candidate.point;
                }
                // The nearest surface, null when nothing qualified, and its contact point decide
                // whether this wheel counts; for example, three counting wheels return 0.75.
                if (_legacyTireSurfaces.AllowsSqueal(surface, contact)) grounded++;
            }
            return grounded * 0.25f;
        }
        /// <summary>
        /// Loads the squeal recording from the embedded resource once and caches it until
        /// ClearDriveAudio destroys it. Its exceptions reach UpdateDriveAudio's catch, because the
        /// loader is called from inside the voice pass.
        /// </summary>
        private void EnsureDriveSkidClip()
        {
            if (_driveSkidClip != null) return;
            using (Stream stream = typeof(DriveAudioData).Assembly.GetManifestResourceStream("SPTVFX.VehicleAudio.tires-skid.wav"))
            {
                if (stream == null) throw new InvalidOperationException("Tire squeal recording is missing.");
                DriveRes2Data.Wave wave = DriveRes2Data.ReadWave(stream);
                _driveSkidClip = AudioClip.Create("SPTVFX Tire squeal", wave.Frames, wave.Channels, wave.Frequency, false);
                if (!_driveSkidClip.SetData(wave.Samples, 0)) throw new InvalidOperationException("Tire audio was rejected.");
            }
        }
        /// <summary>
        /// After one failure, audio stays off until ClearDriveAudio clears _driveAudioFailed.
        /// </summary>
        private void UpdateDriveAudio()
        {
            if (_driveAudioFailed) return;
            try { UpdateDriveAudioVoices(); }
            catch (Exception exception)
            {
                ClearDriveAudio();
                // The flag is set after ClearDriveAudio because that call resets it to false; in
                // the other order, the next frame would try again.
                _driveAudioFailed = true;
                DemoWarn("Driving sound unavailable: " + exception.Message);
                ShowEditorNotification("Driving sound stopped after an audio error. Vehicle recording continues.", false);
            }
        }
        /// <summary>
        /// For each eligible drive track, reuses or creates one voice per target key, samples the
        /// audio state, restarts sound when the profile, take or sound changes, and replays
        /// ignition events. After the loop, voices for targets not visited in this pass are stopped
        /// and destroyed.
        /// </summary>
        private void UpdateDriveAudioVoices()
        {
            _driveAudioSeen.Clear();
            foreach (DemoTimelineTrack track in _project.Tracks)
            {
                // Since && binds tighter than ||, the visibility-at-playhead test applies only to
                // tracks other than the one being driven live.
                if (!DriveData.IsManual(track) || !track.Enabled || _driveSession?.Track != track && !DriveData.IsVisible(track.Drive, _playhead)) continue;
                DemoRouteAudio settings = track.Drive.Audio;
                if (!settings.Enabled || settings.Volume <= 0f) continue;
                Transform target = SPTVFXWorldEditorController.DriveWorldTarget(track.TargetKey);
                if (target == null || !target.gameObject.activeInHierarchy || !SPTVFXWorldEditorController.RouteAudioVisible(track.TargetKey)) continue;
                // The sound is resolved from the setting together with the model id of an imported
                // model root on the target, which is null when there is none.
                DemoDriveSound sound = DriveRes2Data.Resolve(settings.DriveSound, target.GetComponent<SPTVFXImportedModelRoot>()?.ModelId);
                if (!_driveVoices.TryGetValue(track.TargetKey, out DriveAudioVoice voice))
                {
                    // Engine voices and route voices share a cap of 8. A target skipped here is
                    // not marked as seen, and it tries again on the next frame.
                    if (_driveVoices.Count + _routeAudioVoices.Count >= 8) continue;
                    EnsureDriveSkidClip();
                    voice = new DriveAudioVoice { Engine = CreateRouteAudioVoice(settings.Profile, sound) };
                    _driveVoices.Add(track.TargetKey, voice);
                    voice.Ignition = CreateVehicleEffect(voice.Engine.Root, "Ignition", false);
                    voice.Skid = CreateVehicleEffect(voice.Engine.Root, "Tire squeal", true);
                    voice.Skid.clip = _driveSkidClip;
                }
                _driveAudioSeen.Add(track.TargetKey);
                DemoDriveFrame frame = DriveFrameAt(track);
                DemoDriveTake take = track.Drive.Take;
                bool presenting = _driveSession?.Track == track;
                // Live driving follows the frame's own time, while playback follows the playhead.
                double clock = presenting ? frame.Time : _playhead;
                double end = take != null ? take.EndTime : frame.Time;
                // tail is the time past the take's end during playback: playhead 12.5 with end 10
                // gives 2.5, and it is 0 before the end or while driving live.
                double tail = presenting ? 0d : Math.Max(0d, _playhead - end);
                RouteAudioState state = DriveAudioData.Sample(frame, settings, tail);
                // When a frame has no recorded squeal value, tire intensity is scaled by the
                // raycast share of wheels on a squeal surface.
                if (frame.TireSqueal == null && state.Tires > 0f) state.Tires *= LegacyTireSurface(target);
                // A new take instance, profile or sound counts as a change and forces a restart,
                // as does an engine that is not playing.
                bool changed = voice.Engine.Profile != settings.Profile || !ReferenceEquals(voice.Take, take) || voice.Engine.Sound != sound;
                bool restart = !voice.Engine.Playing || changed;
                voice.Blend.Apply(ref state, clock, restart);
                if (changed)
                {
                    StopDriveVoice(voice);
                    voice.Take = take;
                    SetVehicleSound(voice.Engine, settings.Profile, sound);
                }
                // The voice root follows the vehicle, raised 0.5 along its up axis.
                voice.Engine.Root.transform.SetPositionAndRotation(target.position + target.up * 0.5f, target.rotation);
                UpdateVehicleSound(voice.Engine, state, frame, settings, tail, restart);
                // The squeal source keeps looping the whole time, and only its volume (setting
                // volume times tire intensity, clamped to 0..1) decides whether it can be heard;
                // its pitch follows the playback speed.
                voice.Skid.volume = Mathf.Clamp01(settings.Volume * state.Tires);
                voice.Skid.pitch = _playbackSpeed;
                voice.Skid.maxDistance = settings.Range;
                if (!voice.Skid.isPlaying) voice.Skid.Play();
                // age is the time since the last ignition change, with the tail added; eventTime
                // places that change on the clock, so clock 20 with age 1.5 gives 18.5.
                double age = frame.EngineAge + tail, eventTime = clock - age;
                AudioClip expected = voice.Engine.Res2.Bank.Clips[frame.Ignition ? "startup" : "shutdown"];
                // The event replays only while it still falls inside the clip, and only when the
                // event time moved more than 25 ms (from a seek or a new event), the ignition
                // state flipped, or LastEvent is NaN after a stop. This keeps it from restarting
                // on every frame.
                if (age < expected.length && (double.IsNaN(voice.LastEvent) || Math.Abs(eventTime - voice.LastEvent) > 0.025 || voice.EventOn != frame.Ignition))
                {
                    voice.Ignition.Stop();
                    voice.Ignition.clip = expected;
                    // The start offset comes from age, so seeking into the middle of an event
                    // resumes the clip at the matching point.
                    voice.Ignition.timeSamples = DriveRes2Data.EventOffset(age, expected.frequency, expected.samples);
                    voice.Ignition.Play();
                    voice.LastEvent = eventTime;
                    voice.EventOn = frame.Ignition;
                }
                else if (age >= expected.length)
                {
                    voice.Ignition.Stop();
                }
                voice.Ignition.pitch = _playbackSpeed;
                // Ignition plays at 0.4 times the overall volume times the engine level.
                voice.Ignition.volume = 0.4f * settings.Volume * settings.Engine;
                voice.Ignition.maxDistance = settings.Range;
            }
            // Expired keys are collected first and removed afterwards, because removing entries
            // from a dictionary while enumerating it throws.
            _driveAudioExpired.Clear();
            foreach (var pair in _driveVoices)
                if (!_driveAudioSeen.Contains(pair.Key)) _driveAudioExpired.Add(pair.Key);
            foreach (string key in _driveAudioExpired)
            {
                DriveAudioVoice voice = _driveVoices[key];
                StopDriveVoice(voice);
                UnityEngine.Object.Destroy(voice.Engine.Root);
                _driveVoices.Remove(key);
            }
        }
        /// <summary>
        /// Stops all three sources of the voice and resets LastEvent to NaN, so the next ignition
        /// event still inside its clip plays again.
        /// </summary>
        private static void StopDriveVoice(DriveAudioVoice voice)
        {
            StopRouteVoice(voice.Engine);
            if (voice.Ignition != null) voice.Ignition.Stop();
            if (voice.Skid != null) voice.Skid.Stop();
            voice.LastEvent = double.NaN;
        }
        /// <summary>
        /// Silences every voice but keeps each one for reuse.
        /// </summary>
        private void StopDriveAudio()
        {
            foreach (DriveAudioVoice voice in _driveVoices.Values) StopDriveVoice(voice);
        }
        /// <summary>
        /// Destroys every voice root and the squeal clip and resets the failure flag; the clip is
        /// loaded again when the next voice is created.
        /// </summary>
        private void ClearDriveAudio()
        {
            StopDriveAudio();
            foreach (DriveAudioVoice voice in _driveVoices.Values) if (voice.Engine.Root != null) UnityEngine.Object.Destroy(voice.Engine.Root);
            _driveVoices.Clear();
            _driveAudioSeen.Clear();
            _driveAudioExpired.Clear();
            _driveAudioFailed = false;
            _legacyTireSurfaces.Clear();
            if (_driveSkidClip != null) UnityEngine.Object.Destroy(_driveSkidClip);
            _driveSkidClip = null;
        }
        /// <summary>
        /// Makes a centered, non-wrapping label that ignores raycasts and has a dark shadow offset
        /// one unit right and one unit down.
        /// </summary>
        private TextMeshProUGUI DriveClusterText(RectTransform parent, string name, string value, int size, float x, float y, float width, float height, Color color)
        {
            TextMeshProUGUI label = Text(name, parent, value, size, FontStyle.Normal, color, x, y, width, height);
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            Shadow shadow = label.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.75f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return label;
        }
        /// <summary>
        /// Makes a 260x280 panel anchored and pivoted at the bottom-left or bottom-right corner of
        /// the HUD, inset 32 horizontally and 24 up.
        /// </summary>
        private RectTransform DriveDialPanel(string name, bool left)
        {
            Vector2 anchor = new Vector2(left ? 0f : 1f, 0f);
            RectTransform panel = Rect(name, _driveHud, anchor, anchor, new Vector2(260f, 280f), new Vector2(left ? 32f : -32f, 24f));
            panel.pivot = anchor;
            return panel;
        }
        private void BuildDriveCluster()
        {
            // Zero never equals a real maximum, so the first UpdateDriveCluster lays out the RPM
            // ticks.
            _driveGaugeMax = 0f;
            Color readout = new Color(0.97f, 0.98f, 1f), label = new Color(0.8f, 0.83f, 0.88f);
            _driveHud = StretchChild("Driving HUD", _canvasObject.transform, 0f, 0f, 0f, 0f);
            RectTransform drivePause = Rect("Controller pause", _driveHud, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(660, 64), Vector2.zero);
            _drivePadPause = DriveClusterText(drivePause, "Status", "", 16, 0, 0, 660, 64, readout);
            _driveTachPanel = DriveDialPanel("Tachometer - bottom left", true);
            _driveSpeedPanel = DriveDialPanel("MPH - bottom right", false);
            _driveTachGauge = _driveTachPanel.gameObject.AddComponent<DriveClusterGraphic>(); _driveTachGauge.Tachometer = true; _driveTachGauge.raycastTarget = false;
            _driveSpeedGauge = _driveSpeedPanel.gameObject.AddComponent<DriveClusterGraphic>(); _driveSpeedGauge.raycastTarget = false;
            // Sixteen RPM labels (0 to 15) start at one placeholder spot; UpdateDriveCluster
            // positions them and hides any above the current maximum.
            for (int index = 0; index < 16; index++) _driveRpmTicks[index] = DriveClusterText(_driveTachPanel, "RPM tick " + index, index.ToString(), 12, 111, 114, 38, 20, readout);
            for (int index = 0; index <= 12; index++)
            {
                // Speed ticks from 0 to 240 in steps of 20 are placed once along the gauge arc at
                // the fraction index/12.
                Vector2 position = DriveGaugeGeometry.Point(AnimatorRulerTop, 124f, 79f, index / 12.0);
                DriveClusterText(_driveSpeedPanel, "Speed tick " + index, (index * 20).ToString(), 11, position.x - WorkspaceInspectorInset, position.y - 10f, WorkspaceRowHeight, 20, readout);
            }
            _driveRpm = DriveClusterText(_driveTachPanel, "RPM", "0.0", 42, 65, 99, AnimatorRulerTop, 57, readout);
            DriveClusterText(_driveTachPanel, "RPM unit", "RPM x 1000", 11, 74, 160, 112, 20, label);
            _driveMph = DriveClusterText(_driveSpeedPanel, "Speed", "0", 62, 45, 88, 170, 76, readout); _driveMph.fontStyle = FontStyles.Italic;
            DriveClusterText(_driveSpeedPanel, "Speed unit", "MPH", 12, 90, 161, 80, 20, label);
            _driveGear = DriveClusterText(_driveTachPanel, "Gear", "N", 27, 108, 194, 44, WorkspaceRowHeight, readout);
            _driveGearHint = DriveClusterText(_driveTachPanel, "Gear / shift hint", "GEAR", 9, 64, 230, 132, 16, label);
            _driveIndicators = DriveClusterText(_driveTachPanel, "Indicators", "", 10, 0, 249, 260, 22, label);
            _driveRecordState = DriveClusterText(_driveSpeedPanel, "Recording", "", 10, 0, 252, 260, 20, new Color(1f, .3f, .34f));
            _driveControlPanel = Rect("Driving controls", _driveHud, new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(620, 86), new Vector2(0, 34));
            _driveControlPanel.pivot = new Vector2(.5f, 0f);
            Image(_driveControlPanel, new Color(0, 0, 0, .24f), false);
            _driveHints = DriveClusterText(_driveControlPanel, "Controls", "", 11, 12, 6, 596, 74, readout);
            _driveHints.enableWordWrapping = true;
            _driveControlPanel.gameObject.SetActive(false);
            // The HUD is built hidden and only appears when something later activates it.
            _driveHud.gameObject.SetActive(false);
        }
        /// <summary>
        /// The controller-pause message updates on every call, but the gauges and readouts update
        /// only when the session's HUD mode shows gauges.
        /// </summary>
        private void UpdateDriveCluster()
        {
            DriveSession session = _driveSession;
            if (session == null) return;
            _drivePadPause.text = session.PadOwner.Paused ? "CONTROLLER DISCONNECTED - DRIVING PAUSED\nReconnect and release the controls, or press a driving key." : "";
            if (!DriveHudData.Gauges(session.HudMode)) return;
            DemoDriveFrame frame = session.Presented;
            float maximum = DriveGaugeGeometry.RpmMaximum(session.Track.Drive.Audio.ShiftRpm);
            _driveTachGauge.Set(frame.Rpm, session.Track.Drive.Audio.ShiftRpm);
            // Dividing by 0.44704 turns meters per second into miles per hour, so 20 m/s shows as
            // about 44.7.
            _driveSpeedGauge.Set(Math.Abs(frame.Speed) / 0.44704f, 0f);
            if (_driveGaugeMax != maximum)
            {
                // Ticks are laid out again only when the maximum changes, using whole thousands:
                // 8000 gives ticks 0 to 8, each placed at index/8 along the arc, with smaller text
                // above 10.
                _driveGaugeMax = maximum; int maximumNumber = (int)(maximum / 1000f);
                for (int index = 0; index < _driveRpmTicks.Length; index++)
                {
                    TextMeshProUGUI tick = _driveRpmTicks[index]; tick.gameObject.SetActive(index <= maximumNumber);
                    if (index > maximumNumber) continue;
                    Vector2 position = DriveGaugeGeometry.Point(AnimatorRulerTop, 124f, 79f, index / (double)maximumNumber);
                    tick.rectTransform.anchoredPosition = new Vector2(position.x, -position.y); tick.fontSize = maximumNumber > 10 ? 10 : 12;
                    // Ticks at or above the shift RPM are drawn in red.
                    tick.color = index * 1000 >= session.Track.Drive.Audio.ShiftRpm ? new Color(1f, .25f, .31f) : new Color(.97f, .98f, 1f);
                }
            }
            // Text readouts refresh at most every 0.05 s of unscaled time, while the gauge values
            // above update on every call.
            if (Time.unscaledTime < _driveUiRefresh) return; _driveUiRefresh = Time.unscaledTime + .05f;
            _driveGear.text = frame.Gear < 0 ? "R" : frame.Gear == 0 ? "N" : frame.Gear.ToString();
            _driveMph.text = Math.Abs(frame.Speed / 0.44704f).ToString("0");
            _driveRpm.text = (frame.Rpm / 1000f).ToString("0.0");
            // A shift-up cue needs the ignition on, a forward gear and RPM at 94% of the shift
            // point; with a shift point of 6000 that is 5640.
            bool shiftUp = frame.Ignition && frame.Rpm >= session.Track.Drive.Audio.ShiftRpm * 0.94f && frame.Gear > 0;
            _driveGearHint.text = session.PadOwner.Paused ? "PAD LOST" : session.Sim.Righting.Active ? "RECOVERING" : shiftUp ? "SHIFT UP" : "GEAR";
            _driveGearHint.color = shiftUp ? new Color(1f, .25f, .31f) : new Color(.8f, .83f, .88f);
            _driveRpm.color = shiftUp ? new Color(1f, .25f, .31f) : new Color(.97f, .98f, 1f);
            // The first matching state is shown: a lost pad, then a connected pad that is not
            // ready, then no take, then the time of the take's last frame.
            _driveRecordState.text = session.PadOwner.Paused ? "PAUSED - CONTROLLER LOST" : session.Gamepad.Connected && !session.Gamepad.Ready ? "RELEASE CONTROLLER INPUTS" : session.Take == null ? "" : "REC  " + FormatTime(session.Take.Frames[session.Take.Frames.Count - 1].Time);
            _driveIndicators.text = (!frame.Ignition ? "ENGINE OFF   " : "") + (frame.Handbrake ? "HANDBRAKE   " : "") + (frame.Lights ? "LIGHTS" : "");
            // Controller help is shown while the pad is in use; otherwise the hints list the
            // configured key bindings.
            if (DriveHudData.Controls(session.HudMode))
                _driveHints.text = session.PadOwner.InUse ? DriveControllerHelp(true)
                    : MELVERIOPlugin.DriveAccelerate.Value + " / " + MELVERIOPlugin.DriveBrake.Value + " pedals    " + MELVERIOPlugin.DriveLeft.Value + " / " + MELVERIOPlugin.DriveRight.Value + " steer    " + MELVERIOPlugin.DriveHandbrake.Value + " handbrake    " + MELVERIOPlugin.DriveShiftDown.Value + " / " + MELVERIOPlugin.DriveShiftUp.Value + " gears"
                      + "\n" + MELVERIOPlugin.DriveRecord.Value + (session.Take == null ? " record" : " stop recording") + "    " + MELVERIOPlugin.DriveIgnition.Value + " ignition    " + MELVERIOPlugin.DriveLights.Value + " lights    " + MELVERIOPlugin.DriveFlip.Value + " reset car"
                      + "\n" + MELVERIOPlugin.DriveSetup.Value + " setup    " + MELVERIOPlugin.DriveCamera.Value + " view    " + MELVERIOPlugin.DriveHideHud.Value + " cycle HUD    " + MELVERIOPlugin.DriveExit.Value + " exit    Mouse look";
        }
        /// <summary>
        /// Uses the selected non-light target, or falls back to _driveTargetKey, and returns that
        /// target's existing world-object track. Failing that, and only for a single non-light
        /// selection, it builds a new track that is not added to the project, with one key at time
        /// 0 taken from the selection's local transform.
        /// </summary>
        private DemoTimelineTrack GetDriveSelection()
        {
            SPTVFXWorldEditorController.AnimationTargetSnapshot selected = SPTVFXWorldEditorController.GetSelectedAnimationTarget(true);
            string key = selected != null && !selected.IsLight ? selected.Key : _driveTargetKey;
            if (string.IsNullOrEmpty(key)) return null;
            DemoTimelineTrack existing = _project?.Tracks?.FirstOrDefault(track => track.Kind == DemoTrackKind.WorldObject && !track.TargetIsLight && track.TargetKey == key);
            if (existing != null) return existing;
            // When the selection parameters are null they are treated as a multiple selection, and
            // no track is built.
            if (selected == null || selected.IsLight || (SPTVFXWorldEditorController.GetSelectionParameters()?.Multiple ?? true)) return null;
            return new DemoTimelineTrack { Kind = DemoTrackKind.WorldObject, TargetKey = selected.Key, TargetPath = selected.Path, TargetName = selected.Name, Keys = { new DemoTimelineKey { Time = 0f, Position = selected.LocalPosition, Rotation = selected.LocalRotation, Scale = selected.LocalScale, Visible = selected.Visible } } };
        }
    }
}
