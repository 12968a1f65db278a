/*
 * Builds the list of bone-camera targets for the selected replay actor, keeps the chosen target in
 * sync with that list, switches viewer modes, and draws the camera-mode dropdown and bone-camera
 * window. GetBoneCamTargets collects actor bones first, then weapon parts, then grenade parts,
 * into one ordered list whose string keys carry an "actor:", "weapon:" or "grenade:" prefix.
 * GetSelectedBoneCamTransform stores the choice as both _boneCamPath and _boneCamIndex and brings
 * them back into agreement each time it runs. SetViewerMode checks the requested mode against the
 * loaded project, resets the follow and bone-camera flags, and seeks to the playhead. The dropdown
 * and bone list destroy and recreate their rows on every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Returns null when the selected visual actor id cannot be resolved, and callers below
        /// pass that null on to the target builders.
        /// </summary>
        private ReplayActor GetSelectedReplayActor()
        {
            ReplayActor actor;
            if (!TryGetVisualActor(SelectedVisualActorId(), out actor))
            {
                return null;
            }

            return actor;
        }

        /// <summary>
        /// Rebuilds the full target list on every call and returns the chosen transform, or null
        /// when there are no targets. The stored path wins when it still exists in the list.
        /// Otherwise the index is clamped and its key becomes the new path. Example: with 5
        /// targets, an index of 7 and a path that is gone, the index becomes 4 and the path becomes
        /// targets[4].Key.
        /// </summary>
        private Transform GetSelectedBoneCamTransform(ReplayActor actor)
        {
            var targets = GetBoneCamTargets(actor);
            if (targets.Count == 0)
            {
                return null;
            }

            if (string.IsNullOrEmpty(_boneCamPath) ||
                targets.All(value => !string.Equals(value.Key, _boneCamPath, StringComparison.Ordinal)))
            {
                _boneCamIndex = Mathf.Clamp(_boneCamIndex, 0, targets.Count - 1);
                _boneCamPath = targets[_boneCamIndex].Key;
                // A new target means the orbit around it has to be set up again, so the flag is
                // cleared here.
                _boneCamOrbitInitialized = false;
            }
            else
            {
                // This branch runs only when some key equals the path, so FindIndex returns a real
                // position and the clamp only bounds it.
                _boneCamIndex = Mathf.Clamp(
                    targets.FindIndex(value => string.Equals(value.Key, _boneCamPath, StringComparison.Ordinal)),
                    0,
                    targets.Count - 1);
            }

            return targets[_boneCamIndex].Transform;
        }

        /// <summary>
        /// Keys come back in the same order as GetBoneCamTargets, so positions in this list match
        /// _boneCamIndex.
        /// </summary>
        private List<string> GetBoneCamPaths(ReplayActor actor)
        {
            return GetBoneCamTargets(actor).Select(value => value.Key).ToList();
        }

        /// <summary>
        /// The order of these two calls fixes each target's position, and _boneCamIndex relies on
        /// it. Actor bones come before weapon and grenade targets.
        /// </summary>
        private List<BoneCamTarget> GetBoneCamTargets(ReplayActor actor)
        {
            var targets = new List<BoneCamTarget>();
            AddActorBoneCamTargets(actor, targets);
            AddWeaponBoneCamTargets(actor, targets);
            return targets;
        }

        private void AddActorBoneCamTargets(ReplayActor actor, List<BoneCamTarget> targets)
        {
            if (actor == null)
            {
                return;
            }

            // Builds the bone map lazily and stores it on the actor, so later calls reuse it
            // instead of rebuilding.
            if (actor.BoneMap == null || actor.BoneMap.Count == 0)
            {
                actor.BoneMap = BuildReplayBoneMap(actor);
            }

            // If the build still yields nothing, the actor adds no targets and only weapon and
            // grenade entries can follow.
            if (actor.BoneMap == null || actor.BoneMap.Count == 0)
            {
                return;
            }

            // Drops entries with empty names or null transforms, sorts by BoneCamPriority, and
            // breaks ties by name ignoring case. Example: "Spine2" (priority 2) comes before
            // "Pelvis" (20), and two priority-20 bones are sorted alphabetically.
            var bones = actor.BoneMap
                .Where(value => !string.IsNullOrEmpty(value.Key) && value.Value != null)
                .OrderBy(value => BoneCamPriority(value.Key))
                .ThenBy(value => value.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var bone in bones)
            {
                // The "actor:" prefix keeps these keys apart from weapon and grenade keys, and
                // FriendlyBoneName strips the prefix for display.
                targets.Add(new BoneCamTarget
                {
                    Key = "actor:" + bone.Key,
                    Category = "actor",
                    DisplayName = FriendlyBoneName(bone.Key),
                    Transform = bone.Value
                });
            }
        }

        private void AddWeaponBoneCamTargets(ReplayActor actor, List<BoneCamTarget> targets)
        {
            // Weapon targets are added only when the held object's name does not match a
            // consumable word from IsNonWeaponCarryableName.
            if (actor != null && actor.Weapon != null && IsBoneCamWeaponObject(actor.Weapon))
            {
                // An empty ActiveWeaponKey falls back to "active", both in the keys and as the
                // cache key for the transform map.
                var weaponKey = string.IsNullOrEmpty(actor.ActiveWeaponKey) ? "active" : actor.ActiveWeaponKey;
                // The weapon root is always the first weapon entry and uses the reserved part name
                // "$ROOT".
                targets.Add(new BoneCamTarget
                {
                    Key = "weapon:" + weaponKey + ":$ROOT",
                    Category = "weapon",
                    DisplayName = "weapon / root",
                    Transform = actor.Weapon.transform
                });

                Dictionary<string, Transform> weaponMap;
                // Transform maps are cached per weapon key. A missing, null or empty entry is
                // rebuilt from the weapon object and stored back.
                if (!actor.WeaponTransformMaps.TryGetValue(weaponKey, out weaponMap) || weaponMap == null || weaponMap.Count == 0)
                {
                    weaponMap = BuildReplayWeaponTransformMap(actor.Weapon);
                    actor.WeaponTransformMaps[weaponKey] = weaponMap;
                }

                // Only parts that IsBoneCamWeaponTransform accepts by name or component are
                // listed, sorted the same way as actor bones.
                var weaponParts = weaponMap
                    .Where(value => !string.IsNullOrEmpty(value.Key) && value.Value != null && IsBoneCamWeaponTransform(value.Key, value.Value))
                    .OrderBy(value => BoneCamPriority(value.Key))
                    .ThenBy(value => value.Key, StringComparer.OrdinalIgnoreCase);

                foreach (var part in weaponParts)
                {
                    targets.Add(new BoneCamTarget
                    {
                        Key = "weapon:" + weaponKey + ":" + part.Key,
                        Category = "weapon",
                        DisplayName = "weapon / " + FriendlyBoneName(part.Key),
                        Transform = part.Value
                    });
                }

                Transform visualAnchor = null;
                // The anchor lookup uses the raw ActiveWeaponKey, not the "active" fallback, so
                // there is no anchor target when the key is empty.
                if (!string.IsNullOrEmpty(actor.ActiveWeaponKey))
                {
                    actor.WeaponVisualAnchors.TryGetValue(actor.ActiveWeaponKey, out visualAnchor);
                }

                if (visualAnchor != null)
                {
                    targets.Add(new BoneCamTarget
                    {
                        Key = "weapon:" + weaponKey + ":$VISUAL_ANCHOR",
                        Category = "weapon",
                        DisplayName = "weapon / visual anchor",
                        Transform = visualAnchor
                    });
                }
            }

            // This loop sits outside the weapon check, so grenade targets are listed even when the
            // actor is null or has no weapon. They use the "weapon" category and therefore appear
            // under the Weapon Bones group.
            foreach (var grenade in _replayGrenades.Values)
            {
                if (grenade != null && grenade.Visual != null)
                {
                    targets.Add(new BoneCamTarget
                    {
                        Key = "grenade:" + grenade.Track?.Id + ":$ROOT",
                        Category = "weapon",
                        DisplayName = "grenade / " + (grenade.Track?.TemplateId ?? grenade.Track?.Id ?? "visual"),
                        Transform = grenade.Visual.transform
                    });
                }

                if (grenade != null && grenade.VisualAnchor != null)
                {
                    targets.Add(new BoneCamTarget
                    {
                        Key = "grenade:" + grenade.Track?.Id + ":$ANCHOR",
                        Category = "weapon",
                        DisplayName = "grenade / visual anchor",
                        Transform = grenade.VisualAnchor
                    });
                }

                if (grenade != null && grenade.PartMap != null)
                {
                    // Grenade parts are sorted by name only, with no BoneCamPriority ordering.
                    var grenadeParts = grenade.PartMap
                        .Where(value => !string.IsNullOrEmpty(value.Key) && value.Value != null)
                        .OrderBy(value => value.Key, StringComparer.OrdinalIgnoreCase);

                    foreach (var part in grenadeParts)
                    {
                        targets.Add(new BoneCamTarget
                        {
                            Key = "grenade:" + grenade.Track?.Id + ":" + part.Key,
                            Category = "weapon",
                            DisplayName = "grenade / " + FriendlyBoneName(part.Key),
                            Transform = part.Value
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a null object. Otherwise the object counts as a weapon unless its name
        /// contains one of the consumable words.
        /// </summary>
        private static bool IsBoneCamWeaponObject(GameObject value)
        {
            if (value == null)
            {
                return false;
            }

            return !IsNonWeaponCarryableName(value.name ?? string.Empty);
        }

        private static bool IsBoneCamWeaponTransform(string path, Transform value)
        {
            if (value == null)
            {
                return false;
            }

            // Joins the map path and the object name and lowercases them, so a keyword in either
            // one counts. Example: path "mod_sight/front" with object "x" matches both "mod_" and
            // "sight".
            var name = ((path ?? string.Empty) + " " + (value.name ?? string.Empty)).ToLowerInvariant();
            // The exclusion runs before the keyword list, so a name like "injector_mount" is
            // rejected even though it contains "mount".
            if (IsNonWeaponCarryableName(name))
            {
                return false;
            }

            if (name.Contains("muzzle") ||
                name.Contains("barrel") ||
                name.Contains("weapon_root") ||
                name.Contains("mod_") ||
                name.Contains("scope") ||
                name.Contains("sight") ||
                name.Contains("optic") ||
                name.Contains("lens") ||
                name.Contains("camera") ||
                name.Contains("trigger") ||
                name.Contains("bolt") ||
                name.Contains("stock") ||
                name.Contains("receiver") ||
                name.Contains("handguard") ||
                name.Contains("foregrip") ||
                name.Contains("magazine") ||
                name.Contains("launcher") ||
                name.Contains("mount"))
            {
                return true;
            }

            // When no keyword matches, the transform is still kept if it or any descendant,
            // inactive ones included, has a FirearmsEffects component.
            return value.GetComponent<FirearmsEffects>() != null ||
                   value.GetComponentInChildren<FirearmsEffects>(true) != null;
        }

        /// <summary>
        /// Empty or null input returns false, so an unnamed object is never treated as a
        /// consumable.
        /// </summary>
        private static bool IsNonWeaponCarryableName(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // These are plain substring tests, so any name containing one of the words matches.
            // For example, "stimulant" matches "stim".
            var name = value.ToLowerInvariant();
            return name.Contains("morphine") ||
                   name.Contains("stim") ||
                   name.Contains("syringe") ||
                   name.Contains("injector") ||
                   name.Contains("propital") ||
                   name.Contains("adrenaline") ||
                   name.Contains("meldonin") ||
                   name.Contains("sj1") ||
                   name.Contains("sj6") ||
                   name.Contains("etg") ||
                   name.Contains("medkit") ||
                   name.Contains("meds") ||
                   name.Contains("bandage") ||
                   name.Contains("splint") ||
                   name.Contains("food") ||
                   name.Contains("drink") ||
                   name.Contains("bottle") ||
                   name.Contains("canister");
        }

        /// <summary>
        /// Lower values sort first, and the first matching test wins, so the order of the checks
        /// matters. Example: "spine/neck/head" returns 0 because "head" is tested first.
        /// "RightHand" lowercases to contain both "right" and "hand" and returns 4. Everything
        /// unmatched gets 20.
        /// </summary>
        private static int BoneCamPriority(string path)
        {
            var name = (path ?? string.Empty).ToLowerInvariant();
            if (name.Contains("head"))
            {
                return 0;
            }

            if (name.Contains("neck"))
            {
                return 1;
            }

            if (name.Contains("spine"))
            {
                return 2;
            }

            if (name.Contains("weapon_root"))
            {
                return 3;
            }

            if (name.Contains("right") && name.Contains("hand"))
            {
                return 4;
            }

            if (name.Contains("left") && name.Contains("hand"))
            {
                return 5;
            }

            // This is an exact comparison, so only a key that is entirely "$ROOT" (in any case)
            // gets 6.
            if (name == "$root")
            {
                return 6;
            }

            return 20;
        }

        /// <summary>
        /// Drops everything up to the last colon, then everything up to the last slash. Example:
        /// "weapon:ak:mod_sight/front_sight" becomes "mod_sight/front_sight" and then
        /// "front_sight". A trailing colon or slash leaves that step's input unchanged.
        /// </summary>
        private static string FriendlyBoneName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "(none)";
            }

            var colon = path.LastIndexOf(':');
            if (colon >= 0 && colon < path.Length - 1)
            {
                path = path.Substring(colon + 1);
            }

            var slash = path.LastIndexOf('/');
            if (slash < 0 || slash >= path.Length - 1)
            {
                return path;
            }

            return path.Substring(slash + 1);
        }

        /// <summary>
        /// Any mode other than the two named cases is shown as "Auto Replay".
        /// </summary>
        private static string FriendlyReplayMode(DemoReplayMode mode)
        {
            switch (mode)
            {
                case DemoReplayMode.ProxyReplay:
                    return "Proxy Replay";
                case DemoReplayMode.NativeActorReplay:
                    return "Recorded Visual Replay";
                default:
                    return "Auto Replay";
            }
        }

        /// <summary>
        /// Each check below returns before _viewerMode changes, so a rejected request leaves the
        /// current mode in place. Only Driver mode is reported through an editor notification; the
        /// other rejections go through RefreshAll.
        /// </summary>
        private void SetViewerMode(DemoViewerMode mode)
        {
            if (mode == DemoViewerMode.Driver && DriverReplayTrack() == null)
            {
                ShowEditorNotification("Load a driving take first.", false);
                return;
            }

            // This runs before the availability checks, so the driver camera is restored even when
            // a later check then rejects the requested mode.
            if (mode != DemoViewerMode.Driver)
            {
                RestoreDriverReplayCamera();
            }

            // Actor POV is always rejected at this point.
            if (mode == DemoViewerMode.ActorPovExperimental)
            {
                RefreshAll("Actor POV requires recorded head/camera transform data and is currently disabled.");
                return;
            }

            if (mode == DemoViewerMode.RecordedCamera)
            {
                // POV needs at least one non-null frame with a positive CameraFov.
                if (_project?.Frames == null || !_project.Frames.Any(frame => frame != null && frame.CameraFov > 0f))
                {
                    RefreshAll("POV unavailable: this demo has no camera frames.");
                    return;
                }
            }

            if (mode == DemoViewerMode.ActorFollow)
            {
                if (_project?.Actors == null || _project.Actors.Count == 0)
                {
                    RefreshAll("Actor Follow unavailable: this demo has no recorded actors.");
                    return;
                }
            }

            if (mode == DemoViewerMode.BoneCamera)
            {
                if (_project?.Actors == null || _project.Actors.Count == 0)
                {
                    RefreshAll("Bonecam unavailable: this demo has no recorded actors.");
                    return;
                }
            }

            if (mode == DemoViewerMode.DollyCamera)
            {
                // Dollycam looks only at the first Camera track and needs at least two keys on it.
                var cameraTrack = _project?.Tracks?.FirstOrDefault(value => value.Kind == DemoTrackKind.Camera);
                if (cameraTrack?.Keys == null || cameraTrack.Keys.Count < 2)
                {
                    RefreshAll("Dolly Camera requires at least two keys on the Camera track.");
                    return;
                }
            }

            // Runs only after every check has passed. The cut notification fires only on a real
            // change, so choosing the current mode again sends no cut.
            CancelCameraNavigation(true);
            if (_viewerMode != mode)
            {
                SPTVFXPrismFxController.NotifyCameraCut();
            }

            _viewerMode = mode;
            // Clearing these flags makes follow orbit and bone-camera smoothing start fresh under
            // the new mode.
            _followOrbitInitialized = false;
            _followOrbitUserControlled = false;
            _boneCamSmoothingInitialized = false;
            if (mode == DemoViewerMode.ActorFollow)
            {
                // The follow distance resets to 3.6 every time Followcam is chosen, including when
                // it is chosen again.
                _followDistance = 3.6f;
            }

            if (mode == DemoViewerMode.BoneCamera)
            {
                // Called only to bring _boneCamPath and _boneCamIndex in line with the current
                // actor; the returned transform is not used.
                GetSelectedBoneCamTransform(GetSelectedReplayActor());
            }

            _boneCamEditing = false;
            UpdateReplayPovPresentation();
            if (_replayWorldReady)
            {
                EnsureReplayFreecam();
            }

            // Seeks to the unchanged playhead after the mode and flags have been set.
            Seek(_playhead);
            if (mode == DemoViewerMode.ActorFollow || mode == DemoViewerMode.BoneCamera)
            {
                if (_project?.Actors != null && _project.Actors.Count > 0)
                {
                    ShowDemoNotification("Following: " + SelectedActorDisplayName(), false);
                }
            }

            RefreshAll("viewer mode: " + FriendlyViewerMode(mode));
        }

        /// <summary>
        /// Modes without their own case, including Freecam itself, are shown as "Freecam".
        /// </summary>
        private static string FriendlyViewerMode(DemoViewerMode mode)
        {
            switch (mode)
            {
                case DemoViewerMode.RecordedCamera:
                    return "POV";
                case DemoViewerMode.ActorFollow:
                    return "Followcam";
                case DemoViewerMode.BoneCamera:
                    return "Bonecam";
                case DemoViewerMode.Driver:
                    return "Driver";
                case DemoViewerMode.DollyCamera:
                    return "Dollycam";
                case DemoViewerMode.ActorPovExperimental:
                    return "Actor POV (disabled)";
                default:
                    return "Freecam";
            }
        }

        /// <summary>
        /// Once the workspace is ready, the actor panel gets focus instead of the dropdown.
        /// Otherwise the other menus close first so only one is open, the list is rebuilt before
        /// toggling, and an opened menu is moved last among its siblings so it draws on top.
        /// </summary>
        private void ToggleActorDropdown()
        {
            if (_workspaceReady)
            {
                FocusWorkspaceActors();
                return;
            }

            if (_actorDropdownMenu == null)
            {
                return;
            }

            if (_demoDropdownMenu != null)
            {
                _demoDropdownMenu.gameObject.SetActive(false);
            }

            if (_cameraModeDropdownMenu != null)
            {
                _cameraModeDropdownMenu.gameObject.SetActive(false);
            }

            RebuildActorDropdown();
            _actorDropdownMenu.gameObject.SetActive(!_actorDropdownMenu.gameObject.activeSelf);
            if (_actorDropdownMenu.gameObject.activeSelf)
            {
                _actorDropdownMenu.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Same toggle pattern as the actor dropdown. In the workspace the menu is realigned to its
        /// button whether it just opened or closed.
        /// </summary>
        private void ToggleCameraModeDropdown()
        {
            if (_cameraModeDropdownMenu == null)
            {
                return;
            }

            if (_actorDropdownMenu != null)
            {
                _actorDropdownMenu.gameObject.SetActive(false);
            }

            if (_demoDropdownMenu != null)
            {
                _demoDropdownMenu.gameObject.SetActive(false);
            }

            RebuildCameraModeDropdown();
            _cameraModeDropdownMenu.gameObject.SetActive(!_cameraModeDropdownMenu.gameObject.activeSelf);
            if (_workspaceReady)
            {
                AlignScaledMenu(_cameraModeDropdownMenu, _cameraModeDropdownButton.GetComponent<RectTransform>(), true);
            }

            if (_cameraModeDropdownMenu.gameObject.activeSelf)
            {
                _cameraModeDropdownMenu.SetAsLastSibling();
            }
        }

        private void RebuildCameraModeDropdown()
        {
            if (_cameraModeDropdownMenu == null)
            {
                return;
            }

            // The Driver row appears only when a manual drive track has at least one take. The
            // panel then starts 30 units lower and is 30 taller (192 instead of 162).
            var hasDriveTakes = _project?.Tracks?.Any(t => DriveData.IsManual(t) && t.Drive.Takes.Count > 0) ?? false;
            SetPanelRect(_cameraModeDropdownMenu, 670f, hasDriveTakes ? -198 : -168, 150f, hasDriveTakes ? 192 : 162);
            // Walks children from last to first so each index stays valid while objects are
            // destroyed.
            for (var i = _cameraModeDropdownMenu.childCount - 1; i >= 0; i--)
            {
                Destroy(_cameraModeDropdownMenu.GetChild(i).gameObject);
            }

            AddCameraModeDropdownRow("Freecam", DemoViewerMode.Freecam, 0);
            AddCameraModeDropdownRow("Followcam", DemoViewerMode.ActorFollow, 1);
            AddCameraModeDropdownRow("Bonecam", DemoViewerMode.BoneCamera, 2);
            AddCameraModeDropdownRow("POV", DemoViewerMode.RecordedCamera, 3);
            AddCameraModeDropdownRow("Dollycam", DemoViewerMode.DollyCamera, 4);
            if (hasDriveTakes)
            {
                AddCameraModeDropdownRow("Driver", DemoViewerMode.Driver, 5);
            }
        }

        private void AddCameraModeDropdownRow(string label, DemoViewerMode mode, int row)
        {
            // Rows are spaced BoneCamRowHeight apart starting at 6. Each click handler captures
            // its own mode, closes the menu, and then calls SetViewerMode, which may still reject
            // the mode.
            var button = Button(
                _cameraModeDropdownMenu,
                label.ToUpperInvariant(),
                6f,
                6f + row * BoneCamRowHeight,
                138f,
                AnimatorRowHeight,
                () =>
                {
                    _cameraModeDropdownMenu.gameObject.SetActive(false);
                    SetViewerMode(mode);
                },
                false,
                true);

            var text = button.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                text.alignment = TextAlignmentOptions.Midline;
                text.fontSize = 11f;
            }
        }

        /// <summary>
        /// Opens the settings inspector that fits the current mode. Driver shows its window before
        /// refreshing, while bone, follow and dolly refresh first. POV and Actor POV have no
        /// options and do nothing.
        /// </summary>
        private void OpenCameraModeOptions()
        {
            if (_viewerMode == DemoViewerMode.Driver)
            {
                ShowContextInspector(_driveWindow);
                RefreshDriveWindow();
                return;
            }

            if (_viewerMode == DemoViewerMode.Freecam)
            {
                OpenWorkspaceCamera();
                return;
            }

            if (_viewerMode == DemoViewerMode.BoneCamera)
            {
                RefreshBoneCamWindow();
                ShowContextInspector(_boneCamWindow);
                return;
            }

            if (_viewerMode == DemoViewerMode.ActorFollow)
            {
                RefreshFollowCamWindow();
                ShowContextInspector(_followCamWindow);
                return;
            }

            if (_viewerMode == DemoViewerMode.DollyCamera)
            {
                RefreshDollyCamWindow();
                ShowContextInspector(_dollyCamWindow);
            }
        }

        /// <summary>
        /// Returns at once if the status label does not exist. GetSelectedBoneCamTransform runs
        /// before the text is built, so the shown target name reflects the resynced path. The
        /// offset is its vector length with two decimals; for example, (0.3, 0, 0.4) shows "0.50".
        /// </summary>
        private void RefreshBoneCamWindow()
        {
            if (_boneCamStatus == null)
            {
                return;
            }

            var actor = GetSelectedReplayActor();
            var targets = GetBoneCamTargets(actor);
            GetSelectedBoneCamTransform(actor);
            var actorName = SelectedActorDisplayName();
            _boneCamStatus.text =
                "ACTOR  " + actorName +
                "\nTARGET  " + FriendlyBoneName(_boneCamPath) +
                "  /  " + targets.Count +
                " mapped  /  offset " + _boneCamLocalOffset.magnitude.ToString("0.00");
            RebuildBoneCamList(targets);
        }

        /// <summary>
        /// Content height is the larger of the viewport height and the rows' height, so the scroll
        /// area always fills the viewport. With no targets at all, a fixed 38-unit placeholder is
        /// used.
        /// </summary>
        private void RebuildBoneCamList(List<BoneCamTarget> targets)
        {
            if (_boneCamListContent == null)
            {
                return;
            }

            for (var i = _boneCamListContent.childCount - 1; i >= 0; i--)
            {
                Destroy(_boneCamListContent.GetChild(i).gameObject);
            }

            if (targets == null || targets.Count == 0)
            {
                _boneCamListRowsHeight = 38f;
                _boneCamListContent.sizeDelta = new Vector2(0f, Mathf.Max(_boneCamListViewport.rect.height, _boneCamListRowsHeight));
                Text("NoBones", _boneCamListContent, "No mapped replay bones", 11, FontStyle.Normal, Muted, 12f, 8f, 480f, 24f);
                return;
            }

            var y = 4f;
            // y starts at 4. Each header adds 32 and each row adds BoneCamRowHeight. Toggling a
            // group flips its flag and rebuilds the whole window. Example: three actor rows with
            // weapons collapsed give y = 4 + 32 + 3 rows + 32, and the content height is y + 8.
            AddBoneCamGroupHeader("Actor Bones", _boneActorGroupExpanded, ref y, () =>
            {
                _boneActorGroupExpanded = !_boneActorGroupExpanded;
                RefreshBoneCamWindow();
            });
            if (_boneActorGroupExpanded)
            {
                AddBoneCamRows(targets.Where(value => value.Category == "actor"), ref y);
            }

            AddBoneCamGroupHeader("Weapon Bones", _boneWeaponGroupExpanded, ref y, () =>
            {
                _boneWeaponGroupExpanded = !_boneWeaponGroupExpanded;
                RefreshBoneCamWindow();
            });
            if (_boneWeaponGroupExpanded)
            {
                AddBoneCamRows(targets.Where(value => value.Category == "weapon"), ref y);
            }

            _boneCamListRowsHeight = y + 8f;
            _boneCamListContent.sizeDelta = new Vector2(0f, Mathf.Max(_boneCamListViewport.rect.height, _boneCamListRowsHeight));
        }

        private void AddBoneCamGroupHeader(string label, bool expanded, ref float y, Action action)
        {
            // The down-pointing arrow marks an expanded group and the right-pointing one a
            // collapsed group.
            var button = Button(_boneCamListContent, (expanded ? "▾  " : "▸  ") + label.ToUpperInvariant(), 6f, y, 492f, 28f, action, false, true);
            var background = button.targetGraphic as Image;
            if (background != null)
            {
                background.color = new Color(0.035f, 0.07f, 0.045f, 1f);
            }

            var text = button.GetComponentInChildren<TextMeshProUGUI>();
            if (text != null)
            {
                text.alignment = TextAlignmentOptions.MidlineLeft;
                text.fontSize = 11f;
                text.color = Accent;
                text.margin = new Vector4(8f, 0f, 8f, 0f);
            }

            y += 32f;
        }

        /// <summary>
        /// An expanded group with no rows still shows "None" and uses one row height.
        /// </summary>
        private void AddBoneCamRows(IEnumerable<BoneCamTarget> rows, ref float y)
        {
            var count = 0;
            foreach (var target in rows)
            {
                if (target == null)
                {
                    continue;
                }

                // The key is copied into a local so each button's click handler selects its own
                // target. The highlighted row is the one whose key matches _boneCamPath exactly
                // (ordinal comparison).
                var path = target.Key;
                var selected = string.Equals(path, _boneCamPath, StringComparison.Ordinal);
                var button = Button(_boneCamListContent, target.DisplayName, WorkspaceInspectorInset, y, 480f, 28f, () => SelectBoneCamPath(path), false, false);
                var background = button.targetGraphic as Image;
                if (background != null)
                {
                    background.color = selected
                        ? new Color(0.06f, 0.18f, 0.09f, 1f)
                        : new Color(0.025f, 0.032f, 0.029f, 1f);
                }

                var text = button.GetComponentInChildren<TextMeshProUGUI>();
                if (text != null)
                {
                    text.alignment = TextAlignmentOptions.MidlineLeft;
                    text.fontSize = 11f;
                    text.margin = new Vector4(8f, 0f, 8f, 0f);
                    text.color = selected ? Accent : TextColor;
                    text.text = target.DisplayName;
                }

                y += BoneCamRowHeight;
                count++;
            }

            if (count == 0)
            {
                Text("NoGroupBones", _boneCamListContent, "None", 11, FontStyle.Normal, Muted, WorkspaceInspectorInset, y, 120f, 24f);
                y += BoneCamRowHeight;
            }
        }
    }
}
