/*
 * Drives the replay viewer's presentation: the actor picker and actor selection, lookup of the
 * world and pose frames around a playhead time, hiding and parking the dedicated host player,
 * switching the primary recorded actor to a first-person view with the game's native optic camera,
 * and the temporary layer, light-mask and matte changes used for a render pass. Most changes save
 * the state they overwrite in fields, and a matching method puts it back.
 * HideDedicatedHostPresentation, QuarantineDedicatedHost and PauseDedicatedHostClock are undone by
 * RestoreDedicatedHostPresentation. UpdateReplayPovPresentation is undone by
 * RestoreReplayPovPresentation, and the relayer and light-widening methods by their Restore
 * counterparts. World-frame lookup keeps a cursor (project, lower index, time), so forward
 * playback resumes a short scan instead of searching again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;
using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.CameraControl;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the picker from scratch: it removes the old rows, then adds one button for each
        /// of the first ten entries of VisualActorChoices. Height is rows * BoneCamRowHeight + 8,
        /// never below 34, so the empty case still fits its placeholder label. Unity's Destroy is
        /// deferred to the end of the frame, so childCount does not shrink while this loop runs.
        /// </summary>
        private void RebuildActorDropdown()
        {
            if (_actorDropdownMenu == null)
                return;

            for (int child = _actorDropdownMenu.childCount - 1; child >= 0; child--)
                UnityEngine.Object.Destroy(_actorDropdownMenu.GetChild(child).gameObject);

            List<DemoActorDefinition> actors = VisualActorChoices()
                .Take(10)
                .ToList();
            int rowsToDisplay = actors.Count;
            _actorDropdownMenu.sizeDelta = new Vector2(344f, UnityEngine.Mathf.Max(34f, rowsToDisplay * BoneCamRowHeight + 8f));
            if (rowsToDisplay == 0)
            {
                Text("No Actors", _actorDropdownMenu, "(no recorded actors)",
                    10, FontStyle.Bold, Muted, 8f, 6f, 328f, 24f);
                return;
            }
            for (int i = 0; i < rowsToDisplay; i++)
            {
                DemoActorDefinition actor = actors[i];
                // The id is copied here so the click handler looks up this row's actor by id when
                // clicked. The handler prefers a pose actor with that id. Otherwise it selects the
                // recorded actor by index. FindIndex returns -1 for an unknown id, and SelectActor
                // clamps that to 0, which selects the first actor.
                string actorId = actor.Id;
                // A missing side or role shows as "unknown", for example "Name  /  unknown  /
                // unknown".
                string preview = FriendlyActorName(actor.Name) + "  /  " + (actor.Side ?? "unknown") + "  /  " + (actor.Role ?? "unknown");
                TextMeshProUGUI label = Button(_actorDropdownMenu, preview, 6f, 4f + i * BoneCamRowHeight, 332f, AnimatorRowHeight, delegate
                {
                    if (FindPoseActor(actorId) != null)
                    {
                        SelectPoseActor(actorId);
                        return;
                    }
                    SelectActor(_project.Actors.FindIndex(a => a.Id == actorId));
                }, false, true).GetComponentInChildren<TextMeshProUGUI>();
                // The button may have no TextMeshPro child, so styling is skipped in that case.
                if (label != null)
                {
                    label.alignment = TextAlignmentOptions.Left;
                    label.fontSize = 9f;
                }
            }
        }

        /// <summary>
        /// Switches to a recorded actor. The pose-actor id is cleared first because
        /// GetSelectedActorState returns null while it is set. The index is clamped, so with 5
        /// actors -1 becomes 0 and 12 becomes 4. Follow-orbit state and the bone path are reset so
        /// the camera starts fresh on the new actor.
        /// </summary>
        private void SelectActor(int index)
        {
            if (_project?.Actors == null || _project.Actors.Count == 0)
                return;
            EndPoseBaseEdit();
            _selectedPoseActorId = null;
            CancelCameraNavigation(false);
            _cameraNavigationWorldSelection = false;

            _selectedActorIndex = UnityEngine.Mathf.Clamp(index, 0, _project.Actors.Count - 1);
            _followOrbitInitialized = false;
            _followOrbitUserControlled = false;
            _boneCamPath = string.Empty;
            if (_actorDropdownMenu != null)
                _actorDropdownMenu.gameObject.SetActive(false);

            // In the follow and bone-camera modes, re-seeking at the unchanged playhead moves the
            // camera to the new actor straight away.
            if (_viewerMode == DemoViewerMode.ActorFollow
                || _viewerMode == DemoViewerMode.BoneCamera)
            {
                Seek(_playhead);
            }
            string actorName = SelectedActorDisplayName();
            if (_viewerMode == DemoViewerMode.ActorFollow
                || _viewerMode == DemoViewerMode.BoneCamera)
            {
                ShowDemoNotification("Following: " + actorName);
            }
            RefreshAll("selected replay actor: " + actorName);
        }

        /// <summary>
        /// Returns the selected actor's state in whichever bracketing world frame is nearer the
        /// playhead: t below 0.5 picks the earlier frame. It returns null while a pose actor is
        /// selected or when there are no actors or no frames. The stored index is clamped again in
        /// case the actor list has shrunk since it was set.
        /// </summary>
        private DemoActorState GetSelectedActorState()
        {
            if (!string.IsNullOrEmpty(_selectedPoseActorId))
                return null;
            if (_project?.Actors == null || _project.Actors.Count == 0
                || _project.Frames == null || _project.Frames.Count == 0)
            {
                return null;
            }
            _selectedActorIndex = UnityEngine.Mathf.Clamp(_selectedActorIndex, 0, _project.Actors.Count - 1);
            FindWorldFrames(_playhead, out DemoWorldFrame a, out DemoWorldFrame b, out float t);
            DemoWorldFrame frame = t < 0.5f ? a : b;
            return FindActorState(frame, _project.Actors[_selectedActorIndex].Id);
        }

        /// <summary>
        /// Finds the frames on either side of time and the 0..1 fraction between them. The caller
        /// must make sure the project has at least one frame. Example with frame times 0,1,2,3:
        /// time 1.5 gives lower 1, upper 2, t 0.5. A time before the first frame gives frames 0 and
        /// 1 with t 0. A time past the end gives the last two frames with t 1.
        /// </summary>
        private void FindWorldFrames(float time, out DemoWorldFrame a, out DemoWorldFrame b, out float t)
        {
            var frames = _project.Frames;
            int count = frames.Count;
            int lower;
            int upper;

            // Playback and camera sampling normally advance monotonically.
            // Resume a short scan from the previous cursor, falling back to a
            // binary search after a scrub, loop wrap, or selection jump.
            if (ReferenceEquals(_frameCursorProject, _project)
                && _frameCursorTime >= 0f
                && time >= _frameCursorTime)
            {
                // The clamp keeps a stale cursor inside the current frame list. The scan then
                // moves forward while the next frame is still earlier than time.
                lower = UnityEngine.Mathf.Clamp(_frameCursorLower, 0, count - 1);
                while (lower + 1 < count && frames[lower + 1].Time < time)
                    lower++;
            }
            else
            {
                // Binary search for the first frame whose Time is not below time. The frame before
                // it becomes lower. With times 0,1,2,3 and time exactly 1, first is 1 and lower is
                // 0, so t comes out as 1.
                int low = 0;
                int high = count - 1;
                while (low < high)
                {
                    int middle = (low + high) >> 1;
                    if (frames[middle].Time < time)
                        low = middle + 1;
                    else
                        high = middle;
                }
                int first = UnityEngine.Mathf.Clamp(low, 0, count - 1);
                lower = UnityEngine.Mathf.Max(0, first - 1);
            }
            // The last frame pairs with itself. With a single frame, a and b are the same frame
            // and InverseLerp returns 0 for equal ends.
            upper = UnityEngine.Mathf.Min(count - 1, lower + 1);
            // The cursor is keyed by project reference, so loading another project forces the
            // binary search. A time earlier than the cursor also forces it, as after a scrub or
            // loop wrap.
            _frameCursorProject = _project;
            _frameCursorLower = lower;
            _frameCursorTime = time;
            a = frames[lower];
            b = frames[upper];
            t = UnityEngine.Mathf.InverseLerp(a.Time, b.Time, time);
        }

        /// <summary>
        /// Same search as FindWorldFrames, but the caller owns the cursor through the ref
        /// parameters. It also returns the neighbours one frame before a and one frame after b,
        /// clamped at the ends. With 5 frames and lower 3, previous is frame 2, b is frame 4 and
        /// next is frame 4 again. A null or empty list yields null frames and t 0, and leaves the
        /// cursor untouched.
        /// </summary>
        private static void FindPoseFrames(
            System.Collections.Generic.IList<DemoPoseFrame> frames,
            float time,
            ref int cursorLower,
            ref float cursorTime,
            out DemoPoseFrame previous,
            out DemoPoseFrame a,
            out DemoPoseFrame b,
            out DemoPoseFrame next,
            out float t)
        {
            previous = a = b = next = null;
            t = 0f;
            int count = frames?.Count ?? 0;
            if (count == 0)
                return;
            int lower;
            // A negative cursorTime always takes the binary-search path.
            if (cursorTime >= 0f && time >= cursorTime)
            {
                lower = UnityEngine.Mathf.Clamp(cursorLower, 0, count - 1);
                while (lower + 1 < count && frames[lower + 1].Time < time)
                    lower++;
            }
            else
            {
                int low = 0;
                int high = count - 1;
                while (low < high)
                {
                    int middle = (low + high) >> 1;
                    if (frames[middle].Time < time)
                        low = middle + 1;
                    else
                        high = middle;
                }
                int first = UnityEngine.Mathf.Clamp(low, 0, count - 1);
                lower = UnityEngine.Mathf.Max(0, first - 1);
            }
            int upper = UnityEngine.Mathf.Min(count - 1, lower + 1);
            cursorLower = lower;
            cursorTime = time;
            // At lower 0, previous is frame 0 itself rather than an index of -1.
            previous = frames[UnityEngine.Mathf.Max(0, lower - 1)];
            a = frames[lower];
            b = frames[upper];
            next = frames[UnityEngine.Mathf.Min(count - 1, upper + 1)];
            t = UnityEngine.Mathf.InverseLerp(a.Time, b.Time, time);
        }

        /// <summary>
        /// Looks up an actor's state in one frame by id. The frame's lookup is built on first use
        /// and reused afterwards. Returns null for a null frame, a frame with no actor list, an
        /// empty id, or an id the frame does not contain.
        /// </summary>
        private static DemoActorState FindActorState(DemoWorldFrame frame, string id)
        {
            if (frame?.Actors == null || string.IsNullOrEmpty(id))
                return null;
            if (frame.ActorLookup == null)
                BuildFrameRuntimeLookups(frame);
            return frame.ActorLookup.TryGetValue(id, out DemoActorState state) ? state : null;
        }

        /// <summary>
        /// Hides the host player and the raid HUD once. The flag blocks repeat runs, so a second
        /// call cannot overwrite the saved states with the hidden ones. Each renderer's enabled
        /// state is stored at the same index in a parallel array, and null entries stay false.
        /// </summary>
        private void HideDedicatedHostPresentation()
        {
            if (_viewerPlayer == null || _dedicatedPresentationHidden)
                return;
            _viewerRenderers = _viewerPlayer.GetComponentsInChildren<Renderer>(true);
            _viewerRendererStates = new bool[_viewerRenderers.Length];
            for (int i = 0; i < _viewerRenderers.Length; i++)
            {
                Renderer renderer = _viewerRenderers[i];
                if (renderer == null)
                    continue;
                _viewerRendererStates[i] = renderer.enabled;
                renderer.enabled = false;
            }
            _raidHudObject = Singleton<CommonUI>.Instance?.EftBattleUIScreen?.gameObject;
            if (_raidHudObject != null)
            {
                _raidHudWasActive = _raidHudObject.activeSelf;
                _raidHudObject.SetActive(false);
            }
            _dedicatedPresentationHidden = true;
            DemoLog("dedicated host presentation hidden | viewerRenderers=" + _viewerRenderers.Length + " | raidHudFound=" + (_raidHudObject != null));
        }

        /// <summary>
        /// Parks the host player 1000 units straight up, so a host at (10,0,5) goes to (10,1000,5).
        /// It also disables its GamePlayerOwner and locks game input. This runs only in
        /// DedicatedDemo mode and once per park, so the saved original position is not replaced by
        /// the parked one.
        /// </summary>
        private void QuarantineDedicatedHost()
        {
            if (_hostMode != DemoHostMode.DedicatedDemo
                || _viewerPlayer == null
                || _viewerHostParked)
            {
                return;
            }
            _viewerHostOriginalPosition = _viewerPlayer.Transform.position;
            _viewerHostParkPosition = _viewerHostOriginalPosition + UnityEngine.Vector3.up * 1000f;
            _viewerHostParked = true;

            _viewerPlayerOwner = _viewerPlayer.GetComponentInChildren<GamePlayerOwner>(true);
            if (_viewerPlayerOwner != null)
            {
                _viewerPlayerOwnerWasEnabled = _viewerPlayerOwner.enabled;
                _viewerPlayerOwnerCaptured = true;
                _viewerPlayerOwner.enabled = false;
            }
            _viewerPlayer.Transform.position = _viewerHostParkPosition;
            LockGameInput();
            DemoLog("dedicated host quarantined | ownerFound=" + (_viewerPlayerOwner != null)
                + " | inputLocked=" + _inputCaptured
                + " | parkedAt=" + _viewerHostParkPosition);
        }

        /// <summary>
        /// Re-applies the quarantine if the owner was re-enabled or the host was moved. The 0.0001
        /// squared-distance threshold means the host is snapped back once it drifts more than 0.01
        /// units.
        /// </summary>
        private void EnforceDedicatedHostQuarantine()
        {
            if (!_viewerHostParked
                || _hostMode != DemoHostMode.DedicatedDemo
                || _viewerPlayer == null)
                return;

            if (_viewerPlayerOwner != null && _viewerPlayerOwner.enabled)
                _viewerPlayerOwner.enabled = false;
            if ((_viewerPlayer.Transform.position - _viewerHostParkPosition).sqrMagnitude > 0.0001f)
                _viewerPlayer.Transform.position = _viewerHostParkPosition;
            LockGameInput();
        }

        /// <summary>
        /// Undoes QuarantineDedicatedHost. The position is restored only while parked, and the
        /// owner's enabled flag only if it was captured. Input is restored on every call.
        /// </summary>
        private void ReleaseDedicatedHostQuarantine()
        {
            if (_viewerHostParked && _viewerPlayer != null)
                _viewerPlayer.Transform.position = _viewerHostOriginalPosition;
            _viewerHostParked = false;
            if (_viewerPlayerOwnerCaptured && _viewerPlayerOwner != null)
                _viewerPlayerOwner.enabled = _viewerPlayerOwnerWasEnabled;
            _viewerPlayerOwner = null;
            _viewerPlayerOwnerCaptured = false;
            RestoreGameInput();
        }

        /// <summary>
        /// In RecordedCamera mode with the replay world ready, shows the primary actor (the one
        /// matching PrimaryActorId, or else the first) from a first-person view. In every other
        /// case, or when that actor has no proxy, the optic and all renderer overrides are undone
        /// instead.
        /// </summary>
        private void UpdateReplayPovPresentation()
        {
            bool shouldShowPov = _replayWorldReady && _viewerMode == DemoViewerMode.RecordedCamera;
            ReplayActor selectedActor = null;
            DemoActorDefinition selectedDefinition = null;
            if (_project?.Actors != null && _project.Actors.Count > 0)
            {
                selectedDefinition = _project.Actors.FirstOrDefault(value => value != null
                    && string.Equals(value.Id, _project.PrimaryActorId, StringComparison.Ordinal))
                    ?? _project.Actors[0];
                _replayActors.TryGetValue(selectedDefinition.Id, out selectedActor);
            }

            if (!shouldShowPov || selectedActor?.Proxy == null)
            {
                DisableReplayOpticPresentation();
                RestoreReplayPovPresentation();
                return;
            }

            // Renderers are classified only when the viewed actor changes. The previous actor is
            // restored first, so its renderers get back their saved states before the caches are
            // filled again.
            if (!ReferenceEquals(_povReplayActor, selectedActor))
            {
                RestoreReplayPovPresentation();
                _povReplayActor = selectedActor;
                Renderer[] renderers = selectedActor.Proxy.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                        continue;
                    // Original enabled and shadow modes are recorded for every renderer, including
                    // ones that go into neither list.
                    _povOriginalEnabled[renderer] = renderer.enabled;
                    _povOriginalShadowModes[renderer] = renderer.shadowCastingMode;
                    string name = renderer.name.ToLowerInvariant();
                    // Renderer names are lowercased, so these tests ignore case. Hand, skin and
                    // "fps" meshes form the first-person set. Other mesh or skinned renderers that
                    // are not weapons or optics form the body set. Anything else is left as it is.
                    if (name.Contains("hands_")
                        || name.Contains("_skin")
                        || name.Contains("fps"))
                    {
                        _povFirstPersonRenderers.Add(renderer);
                    }
                    else if ((renderer is SkinnedMeshRenderer || renderer is MeshRenderer)
                        && !IsWeaponOrOpticRenderer(name))
                    {
                        _povThirdPersonRenderers.Add(renderer);
                    }
                }
            }

            EPlayerSide side;
            // Case-insensitive parse of the recorded side. A null, empty or unmatched side falls
            // back to Savage.
            if (!Enum.TryParse(selectedDefinition?.Side ?? string.Empty, true, out side))
                side = EPlayerSide.Savage;
            try
            {
                // A failure here is only logged, and the renderer settings below are still
                // applied.
                selectedActor.Body?.UpdatePlayerRenders(EPointOfView.FirstPerson, side);
            }
            catch (Exception ex)
            {
                DemoWarn("recorded ghost first-person PlayerBody update failed: " + ex.Message);
            }

            // These run after the PlayerBody update, so their values are the ones left in place.
            // Body meshes stay enabled but only cast shadows, so they are not drawn in the camera
            // view.
            foreach (Renderer renderer in _povThirdPersonRenderers)
            {
                if (renderer == null)
                    continue;
                renderer.enabled = true;
                renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            }
            foreach (Renderer renderer in _povFirstPersonRenderers)
            {
                if (renderer != null)
                    renderer.enabled = true;
            }

            DemoLog("recorded ghost switched to first-person presentation | actor=" + (selectedDefinition?.Name ?? selectedDefinition?.Id ?? "unknown")
                + " | firstPersonMeshes=" + _povFirstPersonRenderers.Count
                + " | shadowBodyMeshes=" + _povThirdPersonRenderers.Count);
        }

        /// <summary>
        /// Drives the native optic camera from the recorded frame nearer to t. Sights are taken
        /// from the primary actor's WeaponPrefab, or from the whole weapon if there is no prefab.
        /// The recorded index is clamped, so index 3 with 2 sights uses sight 1, and a negative
        /// index uses sight 0. A missing weapon or optic manager returns early and leaves any
        /// engaged sight as it is.
        /// </summary>
        private void ApplyReplayOptic(DemoWorldFrame from, DemoWorldFrame to, float t)
        {
            var frame = t < 0.5f ? from : to;
            if (frame == null || !frame.OpticActive)
            {
                DisableReplayOpticPresentation();
                return;
            }

            ReplayActor actor = null;
            if (_project?.Actors != null && _project.Actors.Count > 0)
            {
                var definition = _project.Actors.FirstOrDefault(value => value != null
                    && string.Equals(value.Id, _project.PrimaryActorId, StringComparison.Ordinal))
                    ?? _project.Actors[0];
                _replayActors.TryGetValue(definition.Id, out actor);
            }
            if (actor?.Weapon == null)
                return;

            var prefab = actor.Weapon.GetComponentInChildren<WeaponPrefab>(true);
            var sights = prefab != null
                ? prefab.GetComponentsInChildren<OpticSight>(true)
                : actor.Weapon.GetComponentsInChildren<OpticSight>(true);
            if (sights.Length == 0)
            {
                DisableReplayOpticPresentation();
                return;
            }
            int sightIndex = frame.OpticSightIndex >= 0
                ? UnityEngine.Mathf.Clamp(frame.OpticSightIndex, 0, sights.Length - 1)
                : 0;
            var sight = sights[sightIndex];
            if (sight == null || sight.ScopeData == null || sight.CameraData == null)
            {
                DisableReplayOpticPresentation();
                return;
            }

            var optic = GetNativeOpticManager();
            if (optic?.Camera == null || optic.Updater == null)
                return;

            try
            {
                // The sight is re-engaged when it differs from the one engaged last, or when the
                // manager now holds a different sight. The previous ghost sight is disabled only
                // if the manager still shows it.
                if (!ReferenceEquals(_replayGhostOpticSight, sight)
                    || !ReferenceEquals(optic.CurrentOpticSight, sight))
                {
                    if (_replayGhostOpticSight != null
                        && ReferenceEquals(optic.CurrentOpticSight, _replayGhostOpticSight))
                    {
                        optic.OnOpticSightDisabled(_replayGhostOpticSight);
                    }
                    sight.LensFade(false);
                    optic.OnOpticSightEnabled(sight);
                    _replayGhostOpticSight = sight;
                    BindNativeReplayReticle(optic, sight, forceRebind: true);
                    DemoLog("native replay optic engaged | sight=" + sight.name
                        + " | index=" + sightIndex
                        + " | adjustable=" + sight.CameraData.IsAdjustableOptic);
                }

                // Every call moves the optic camera onto the scope transform and points the
                // updater's pivot at it, so the view follows the moving weapon.
                Transform scopeTransform = sight.ScopeData.transform;
                optic.Updater.SetPivot(scopeTransform);
                if (!optic.Camera.gameObject.activeSelf)
                    optic.Camera.gameObject.SetActive(true);
                optic.Camera.enabled = true;
                optic.Camera.transform.SetPositionAndRotation(
                    scopeTransform.position,
                    scopeTransform.rotation);

                // Use the recorded native field of view, blended between
                // frames only while the same sight stays engaged.
                float fieldOfView = from != null && to != null
                    && from.OpticActive && to.OpticActive
                    && from.OpticSightIndex == to.OpticSightIndex
                        ? UnityEngine.Mathf.Lerp(from.OpticFov, to.OpticFov, t)
                        : frame.OpticFov;
                // A field of view of 0.01 or less counts as not recorded, and the camera keeps its
                // current value. Example of blending: from 10 to 6 at t 0.25 gives 9.
                if (fieldOfView > 0.01f)
                {
                    ApplyRecordedScopeZoom(sight, fieldOfView);
                    optic.Camera.fieldOfView = fieldOfView;
                }
                BindNativeReplayReticle(optic, sight, forceRebind: false);
            }
            catch (Exception ex)
            {
                // Warnings are throttled to frames whose number is a multiple of 120, so an error
                // that repeats every frame logs about once every 120 frames.
                if (Time.frameCount % 120 == 0)
                    DemoWarn("native replay optic update failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets a variable-zoom scope to a recorded field of view. This applies only to
        /// ScopeSmoothCameraData with a zoom handler. The value is written into the handler fields
        /// resolved by reflection, and any field that was not found is skipped.
        /// </summary>
        private void ApplyRecordedScopeZoom(OpticSight sight, float fieldOfView)
        {
            var data = sight?.CameraData as ScopeSmoothCameraData;
            var handler = data?.ScopeZoomHandler;
            if (handler == null)
                return;
            try
            {
                ResolveScopeZoomReflection();
                // Disable the handler's own Update before writing its private
                // FOV fields; otherwise native input/smoothing can overwrite
                // the sample that was just read from the recording.
                handler.SetUpdateEnable(false);
                _scopeZoomFovField?.SetValue(handler, fieldOfView);
                _scopeZoomFovTargetField?.SetValue(handler, fieldOfView);
                _scopeZoomFovInputField?.SetValue(handler, fieldOfView);

                // Only x and y of the limits are used. Example: limits 20 and 5 with a field of
                // view of 10 give a blend of (10-20)/(5-20) = 0.667. A fixed-zoom scope, where x
                // equals y, skips the switcher rotation and the reticle update.
                Vector3 zoomLimits = data.MinMaxFieldOfView;
                if (!UnityEngine.Mathf.Approximately(zoomLimits.x, zoomLimits.y))
                {
                    float blend = UnityEngine.Mathf.InverseLerp(zoomLimits.x, zoomLimits.y, fieldOfView);
                    if (handler.ScopeSwitcher != null
                        && handler.StartPivot != null
                        && handler.EndPivot != null)
                    {
                        // The switcher is rotated between the two pivots by the blend. The
                        // handler's InverseRotation flag is negated before it is passed on.
                        handler.ScopeSwitcher.rotation = handler.Slerp(
                            handler.StartPivot.rotation,
                            handler.EndPivot.rotation,
                            blend,
                            !handler.InverseRotation);
                    }

                    var retricle = GetNativeOpticManager()?.OpticRetrice;
                    if (retricle?.Renderer != null
                        && retricle.Renderer.sharedMesh != null
                        && retricle.Renderer.sharedMesh.blendShapeCount > 0)
                    {
                        float reticleBlend = data.ReticleBlendCurve == null
                            ? blend
                            : data.ReticleBlendCurve.Evaluate(blend);
                        // Blend shape 0 gets (1 - reticleBlend) * 100, so a reticle blend of 0.667
                        // gives about 33.3. The curve reshapes the blend when one is set.
                        retricle.Renderer.SetBlendShapeWeight(
                            0,
                            UnityEngine.Mathf.Clamp((1f - reticleBlend) * 100f, 0f, 100f));
                    }
                }
            }
            catch (Exception ex)
            {
                if (Time.frameCount % 120 == 0)
                {
                    DemoWarn("recorded native scope zoom apply failed: " + ex.GetBaseException().Message);
                }
            }
        }

        /// <summary>
        /// Disengages the ghost sight. The field is cleared before any call that could throw, so
        /// later calls do not retry the same sight. The native manager is told only if that sight
        /// is still its current one.
        /// </summary>
        private void DisableReplayOpticPresentation()
        {
            var sight = _replayGhostOpticSight;
            _replayGhostOpticSight = null;
            if (sight == null)
                return;
            try
            {
                var optic = GetNativeOpticManager();
                if (optic != null && ReferenceEquals(optic.CurrentOpticSight, sight))
                    optic.OnOpticSightDisabled(sight);
                sight.LensFade(true);
            }
            catch (Exception ex)
            {
                DemoWarn("native replay optic disengage failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Expects a name that is already lowercased. It is a substring test, so any name
        /// containing one of these words matches.
        /// </summary>
        private static bool IsWeaponOrOpticRenderer(string name)
        {
            return name.Contains("weapon")
                || name.Contains("rifle")
                || name.Contains("pistol")
                || name.Contains("knife")
                || name.Contains("grenade")
                || name.Contains("lens")
                || name.Contains("optic")
                || name.Contains("scope")
                || name.Contains("sight")
                || name.Contains("mode_");
        }

        /// <summary>
        /// Undoes UpdateReplayPovPresentation. It also disables the optic, returns the body to the
        /// third-person view using the primary actor's side (falling back to Savage), and ignores
        /// any failure of that call. When no actor was engaged, the lists are empty and only the
        /// optic disable does anything.
        /// </summary>
        private void RestoreReplayPovPresentation()
        {
            DisableReplayOpticPresentation();
            if (_povReplayActor?.Body != null)
            {
                if (_project?.Actors != null && _project.Actors.Count > 0)
                {
                    var definition = _project.Actors.FirstOrDefault(value => value != null
                        && string.Equals(value.Id, _project.PrimaryActorId, StringComparison.Ordinal))
                        ?? _project.Actors[0];
                    if (!Enum.TryParse(definition.Side ?? string.Empty, true, out EPlayerSide side))
                        side = EPlayerSide.Savage;
                    try
                    {
                        _povReplayActor.Body.UpdatePlayerRenders(EPointOfView.ThirdPerson, side);
                    }
                    catch { }
                }
            }
            foreach (Renderer renderer in _povThirdPersonRenderers)
            {
                if (renderer == null)
                    continue;
                // Body meshes with no saved state default to enabled with shadows On. First-person
                // meshes default to disabled.
                renderer.enabled = !_povOriginalEnabled.TryGetValue(renderer, out bool enabled) || enabled;
                renderer.shadowCastingMode = _povOriginalShadowModes.TryGetValue(renderer, out ShadowCastingMode mode)
                    ? mode : ShadowCastingMode.On;
            }
            foreach (Renderer renderer in _povFirstPersonRenderers)
            {
                if (renderer != null)
                    renderer.enabled = _povOriginalEnabled.TryGetValue(renderer, out bool wasEnabled) && wasEnabled;
            }
            // Clearing the caches and the actor makes the next UpdateReplayPovPresentation
            // classify renderers again.
            _povFirstPersonRenderers.Clear();
            _povThirdPersonRenderers.Clear();
            _povOriginalEnabled.Clear();
            _povOriginalShadowModes.Clear();
            _povReplayActor = null;
        }

        /// <summary>
        /// Freezes the game clock. The original scale is captured only on the first pause, so a
        /// scale of 1 stays recorded as 1 even if this is called again while already at 0.
        /// </summary>
        private void PauseDedicatedHostClock()
        {
            if (!_dedicatedHostScaleCaptured)
            {
                _dedicatedHostOriginalTimeScale = Time.timeScale;
                _dedicatedHostScaleCaptured = true;
            }
            Time.timeScale = 0f;
            DemoLog("dedicated host simulation paused outside timeline playback | originalScale=" + _dedicatedHostOriginalTimeScale);
        }

        /// <summary>
        /// Releases the quarantine on every call, then restores the rest only if the presentation
        /// was hidden. The time scale is restored only on that path. Renderer states are matched by
        /// index up to the shorter of the two arrays. _viewerBodyWasActive is set outside this
        /// file's code.
        /// </summary>
        private void RestoreDedicatedHostPresentation()
        {
            ReleaseDedicatedHostQuarantine();
            if (!_dedicatedPresentationHidden)
                return;
            if (_viewerRenderers != null && _viewerRendererStates != null)
            {
                int count = UnityEngine.Mathf.Min(_viewerRenderers.Length, _viewerRendererStates.Length);
                for (int i = 0; i < count; i++)
                {
                    if (_viewerRenderers[i] != null)
                        _viewerRenderers[i].enabled = _viewerRendererStates[i];
                }
            }
            if (_raidHudObject != null)
                _raidHudObject.SetActive(_raidHudWasActive);
            if (_viewerPlayer?.PlayerBody != null)
                _viewerPlayer.PlayerBody.gameObject.SetActive(_viewerBodyWasActive);
            if (_dedicatedHostScaleCaptured)
                Time.timeScale = _dedicatedHostOriginalTimeScale;
            _viewerRenderers = null;
            _viewerRendererStates = null;
            _raidHudObject = null;
            _dedicatedPresentationHidden = false;
            _dedicatedHostScaleCaptured = false;
            DemoLog("dedicated host presentation restored");
        }

        /// <summary>
        /// Turns the freecam on by calling its non-public ToggleCamera through reflection. It skips
        /// this when the freecam is already active, since toggling would turn it off. If the method
        /// is not found, nothing happens.
        /// </summary>
        private void EnsureReplayFreecam()
        {
            // Leave an already active freecam alone.
            var controller = MELVERIOPlugin.FreecamControllerInstance;
            if (controller == null || controller.IsFreecamActive)
                return;

            var toggle = typeof(FreecamController).GetMethod(
                "ToggleCamera", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            toggle?.Invoke(controller, null);
        }

        private void ReleaseReplayFreecam()
        {
            var controller = MELVERIOPlugin.FreecamControllerInstance;
            if (controller != null)
                controller.ForceDisableFreecam();
        }

        /// <summary>
        /// Walks the subtree with an explicit stack and moves each GameObject that has a Renderer
        /// onto targetLayer. Objects without a renderer keep their layer, but their children are
        /// still visited. The first original layer seen for an object is kept, so relayering twice
        /// still restores the earliest one. Returns how many objects moved in this call.
        /// </summary>
        private int RelayerSubtree(Transform root, int targetLayer)
        {
            if (root == null)
                return 0;
            int moved = 0;
            var stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform node = stack.Pop();
                if (node == null)
                    continue;
                GameObject go = node.gameObject;
                if (go.layer != targetLayer && go.GetComponent<Renderer>() != null)
                {
                    if (!_renderPassOriginalLayers.ContainsKey(go))
                        _renderPassOriginalLayers[go] = go.layer;
                    go.layer = targetLayer;
                    moved++;
                }
                for (int i = 0; i < node.childCount; i++)
                    stack.Push(node.GetChild(i));
            }
            return moved;
        }

        /// <summary>
        /// Moves every replay actor's proxy and all of its weapons, plus each pose actor's proxy
        /// and weapon, onto layer 3. RestoreRenderPassLayers puts them back.
        /// </summary>
        private void RelayerReplayActorsToSubjectLayer()
        {
            const int subjectLayer = 3;
            foreach (var actor in _replayActors.Values)
            {
                if (actor == null)
                    continue;
                if (actor.Proxy != null)
                    RelayerSubtree(actor.Proxy.transform, subjectLayer);
                foreach (var weapon in actor.Weapons.Values)
                {
                    if (weapon != null)
                        RelayerSubtree(weapon.transform, subjectLayer);
                }
            }

            foreach (var visual in _poseActorVisuals.Values)
            {
                var actor = visual.Actor;
                if (actor?.Proxy != null)
                    RelayerSubtree(actor.Proxy.transform, subjectLayer);
                if (actor?.Weapon != null)
                    RelayerSubtree(actor.Weapon.transform, subjectLayer);
            }
        }

        /// <summary>
        /// Destroyed objects compare equal to null in Unity and are skipped. The map is then
        /// emptied for the next pass.
        /// </summary>
        private void RestoreRenderPassLayers()
        {
            foreach (var pair in _renderPassOriginalLayers)
            {
                if (pair.Key != null)
                    pair.Key.layer = pair.Value;
            }
            _renderPassOriginalLayers.Clear();
        }

        /// <summary>
        /// targetBit is a layer mask bit, for layer 3 that is 1 &lt;&lt; 3 = 8. Inactive lights are
        /// included. Only lights that lack the bit are recorded and changed, so a second call adds
        /// no duplicate entries and restore touches only the lights this method changed.
        /// </summary>
        private void WidenLightCullingMasks(int targetBit)
        {
            Light[] lights = FindObjectsOfType<Light>(true);
            foreach (var light in lights)
            {
                if (light == null)
                    continue;
                if ((light.cullingMask & targetBit) == 0)
                {
                    _renderPassLightMasks.Add((light, light.cullingMask));
                    light.cullingMask |= targetBit;
                }
            }
        }

        /// <summary>
        /// Puts back each recorded mask, skipping lights that have since been destroyed.
        /// </summary>
        private void RestoreLightCullingMasks()
        {
            foreach (var entry in _renderPassLightMasks)
            {
                if (entry.Light != null)
                    entry.Light.cullingMask = entry.Mask;
            }
            _renderPassLightMasks.Clear();
        }

        /// <summary>
        /// Creates the matte material once and reuses it afterwards. If neither shader is found,
        /// the material stays null and a later call tries again.
        /// </summary>
        private void EnsureRenderPassMatteMaterial()
        {
            if (_renderPassMatteMaterial != null)
                return;
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            if (shader == null)
                return;
            _renderPassMatteMaterial = new Material(shader)
            {
                name = "SPTVFX_RenderPassMatte"
            };
            // Flat pure-green matte; emission uses the same green.
            var green = new Color(0f, 1f, 0f, 1f);
            if (_renderPassMatteMaterial.HasProperty("_Color"))
                _renderPassMatteMaterial.color = green;
            // Emission is set only on shaders that expose it, and the GI flags keep this emission
            // out of global illumination.
            if (_renderPassMatteMaterial.HasProperty("_EmissionColor"))
            {
                _renderPassMatteMaterial.EnableKeyword("_EMISSION");
                _renderPassMatteMaterial.SetColor("_EmissionColor", green);
                _renderPassMatteMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
        }
    }
}
