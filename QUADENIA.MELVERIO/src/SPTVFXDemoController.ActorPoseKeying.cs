/*
 * Authors replay-actor poses, fills and pages the actor spawner window, and places bone-pick dots
 * on screen. A pose is edited in the shared `_poseDraft`, which is tied to `_poseActorId` and the
 * playhead. LoadActorPoseDraft fills the draft from the actor's base pose, from interpolated track
 * keys, or from a capture. MarkActorPosePreview then either writes each edit straight into the
 * base pose or flags the draft dirty until KeyActorPose copies it into a key at the playhead. The
 * spawner rebuilds its choice list from recorded, catalog and custom sources, then shows it eight
 * rows per page. RefreshBonePickTargets chooses the targets for a reusable pool of dots, and
 * ProjectBonePickDots moves those dots to their screen positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EFT;
using EFT.CameraControl;
using EFT.Interactive;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Casts one ray down from 3 units above the actor's root over 12 units, so ground from 3
        /// above to 9 below is found. The nearest usable hit sets the ground height, and the root
        /// is lifted or lowered so the lowest foot bone rests 0.025 above it. Example: root y=10,
        /// ground hit y=9.2, lowest foot y=9.9 gives footOffset -0.1, so the root moves to 9.325
        /// and the foot to 9.225. With no usable hit the actor is left where it is.
        /// </summary>
        private void GroundPoseActor(ReplayActor actor)
        {
            Transform root = actor.Proxy.transform;
            Vector3 position = root.position;
            // Hits beyond the capacity of `_poseGroundHits` are dropped. The loop keeps the
            // shortest hit distance rather than relying on the order of the hits.
            int hitCount = Physics.RaycastNonAlloc(position + Vector3.up * 3f, Vector3.down, _poseGroundHits, 12f, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            float groundY = position.y;
            bool foundGround = false;
            for (int hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                RaycastHit hit = _poseGroundHits[hitIndex];
                // A normal with y below 0.45 means the surface is steeper than about 63 degrees
                // from horizontal, so walls and undersides are skipped.
                if (hit.collider == null || hit.normal.y < 0.45f || hit.distance >= bestDistance)
                {
                    continue;
                }
                bool actorPart = false;
                // Every replay actor is checked, the posed one included, so an actor never lands
                // on its own colliders, another actor's body or a held weapon.
                foreach (ReplayActor other in _replayActors.Values)
                {
                    if (other?.Proxy != null &&
                        (hit.transform.IsChildOf(other.Proxy.transform) || other.Weapon != null && hit.transform.IsChildOf(other.Weapon.transform)))
                    {
                        actorPart = true;
                        break;
                    }
                }
                if (actorPart)
                {
                    continue;
                }
                bestDistance = hit.distance;
                groundY = hit.point.y;
                foundGround = true;
            }
            if (!foundGround)
            {
                return;
            }
            // `footOffset` is the height of the lowest bone whose name contains "Foot"
            // (case-insensitive), measured relative to the root. Without such bones it stays 0,
            // and the root itself is set 0.025 above the ground.
            float footOffset = 0f;
            bool hasFootAnchor = false;
            if (actor.BoneMap != null)
            {
                foreach (KeyValuePair<string, Transform> pair in actor.BoneMap)
                {
                    if (pair.Value == null || pair.Value.name.IndexOf("Foot", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    float offset = pair.Value.position.y - position.y;
                    if (!hasFootAnchor || offset < footOffset)
                    {
                        footOffset = offset;
                        hasFootAnchor = true;
                    }
                }
            }
            // X and Z are kept, so grounding only changes height.
            root.position = new Vector3(position.x, groundY - footOffset + 0.025f, position.z);
        }

        /// <summary>
        /// Returns true only when none of the three components is NaN or infinite.
        /// </summary>
        internal static bool FinitePoseVector(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }

        /// <summary>
        /// Normalises the quaternion by its length. Example: (0,0,0,2) has squared length 4, so it
        /// is scaled by 0.5 to (0,0,0,1). NaN, infinite or near-zero input (squared length below
        /// 1e-6) gives identity instead of dividing by nothing.
        /// </summary>
        internal static Quaternion SafePoseRotation(Quaternion q)
        {
            float length = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (float.IsNaN(length) || float.IsInfinity(length) || length < 0.000001f)
            {
                return Quaternion.identity;
            }
            float scale = 1f / Mathf.Sqrt(length);
            return new Quaternion(q.x * scale, q.y * scale, q.z * scale, q.w * scale);
        }

        /// <summary>
        /// Spherical interpolation with clamped t, run on normalised copies of both inputs.
        /// Example: identity to 90 degrees about Y (0,0.7071,0,0.7071) gives dot 0.7071 and omega
        /// π/4. At t=0.5 each weight is sin(π/8)/sin(π/4) ≈ 0.5412, which yields
        /// (0,0.3827,0,0.9239), a 45 degree turn.
        /// </summary>
        internal static Quaternion SlerpPoseRotation(Quaternion a, Quaternion b, float t)
        {
            a = SafePoseRotation(a);
            b = SafePoseRotation(b);
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // q and -q are the same rotation, so flipping b when the dot is negative makes the
            // blend take the shorter arc.
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            float weightA = 1f - t;
            float weightB = t;
            // When the rotations are almost equal, sinOmega nears zero and the division would blow
            // up. Linear weights are kept instead, and the final normalise fixes their length.
            if (dot < 0.9995f)
            {
                double omega = Math.Acos(Math.Max(-1.0, Math.Min(1.0, dot)));
                double sinOmega = Math.Sin(omega);
                weightA = (float)(Math.Sin((1.0 - t) * omega) / sinOmega);
                weightB = (float)(Math.Sin(t * omega) / sinOmega);
            }
            return SafePoseRotation(new Quaternion(
                a.x * weightA + b.x * weightB,
                a.y * weightA + b.y * weightB,
                a.z * weightA + b.z * weightB,
                a.w * weightA + b.w * weightB));
        }

        /// <summary>
        /// A non-standalone capture returns a state with only Standalone set to false. A standalone
        /// capture records the root's world transform and the weapon reference (bone path and
        /// anchor offset). It also records every mapped bone's local transform except the root.
        /// </summary>
        private DemoActorPoseState CaptureActorForPosing(ReplayActor actor, bool standalone)
        {
            DemoActorPoseState state = new DemoActorPoseState { Standalone = standalone };
            if (actor?.Proxy == null)
            {
                return state;
            }
            Transform proxy = actor.Proxy.transform;
            if (standalone)
            {
                state.Position = proxy.position;
                state.Rotation = proxy.rotation;
                state.WeaponKey = actor.ActiveWeaponKey;
                Transform weapon = ResolvePoseWeaponReference(actor);
                // This is false only when ResolvePoseWeaponReference fell back to the proxy root
                // itself.
                state.WeaponAtMount = weapon != proxy;
                if (actor.BoneMap != null)
                {
                    // Stores the BoneMap key whose transform is the weapon reference. It stays
                    // unset when the reference is the weapon mount or root and no map entry points
                    // at it.
                    foreach (KeyValuePair<string, Transform> pair in actor.BoneMap)
                    {
                        if (pair.Value != weapon)
                        {
                            continue;
                        }
                        state.WeaponBonePath = pair.Key;
                        break;
                    }
                }
                if (actor.Weapon != null)
                {
                    Transform anchor = PoseWeaponVisualAnchor(actor.Weapon);
                    state.WeaponVisualAnchor = true;
                    // The anchor is stored in the reference bone's local space. Reapplying it
                    // against the same bone therefore reproduces the weapon placement whatever
                    // pose that bone is in.
                    state.WeaponPosition = weapon.InverseTransformPoint(anchor.position);
                    state.WeaponRotation = Quaternion.Inverse(weapon.rotation) * anchor.rotation;
                }
                if (actor.BoneMap == null)
                {
                    actor.BoneMap = BuildReplayBoneMap(actor);
                }
                if (actor.BoneMap != null)
                {
                    // Bones are ordered by the number of '/' in their path, so a parent such as
                    // "A" comes before "A/B". That keeps parents ahead of children in the list.
                    foreach (KeyValuePair<string, Transform> pair in actor.BoneMap.OrderBy(p => p.Key.Count(c => c == '/')))
                    {
                        if (pair.Value == null || pair.Value == proxy)
                        {
                            continue;
                        }
                        state.Bones.Add(new DemoActorPoseBone
                        {
                            Path = pair.Key,
                            Position = pair.Value.localPosition,
                            Rotation = pair.Value.localRotation,
                            Scale = pair.Value.localScale
                        });
                    }
                }
            }
            return state;
        }

        /// <summary>
        /// Chooses the transform the weapon is measured against. The order is: the given path if it
        /// maps to a live transform, then the first right-palm bone in BoneMap enumeration order,
        /// then the replay weapon mount, then the proxy root. The bone map is built lazily and
        /// stored on the actor.
        /// </summary>
        private static Transform ResolvePoseWeaponReference(ReplayActor actor, string path = null)
        {
            if (actor.BoneMap == null)
            {
                actor.BoneMap = BuildReplayBoneMap(actor);
            }
            if (!string.IsNullOrEmpty(path) && actor.BoneMap.TryGetValue(path, out Transform chosen) && chosen != null)
            {
                return chosen;
            }
            foreach (KeyValuePair<string, Transform> pair in actor.BoneMap)
            {
                if (pair.Value != null && IsPoseRightPalm(pair.Value.name))
                {
                    return pair.Value;
                }
            }
            return ResolveReplayWeaponMount(actor) ?? actor.Proxy.transform;
        }

        /// <summary>
        /// Matches the two right-palm bone names exactly, ignoring case.
        /// </summary>
        internal static bool IsPoseRightPalm(string name)
        {
            return string.Equals(name, "Base HumanRPalm", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "HumanRPalm", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the current draft into the actor's pose track at the playhead, creating the track
        /// when needed. Requires either an existing pose actor or legacy editing, and then a draft,
        /// an actor id and a ready replay world. Base editing is ended first, so the key and the
        /// base pose are not edited at the same time.
        /// </summary>
        private void KeyActorPose()
        {
            if (FindPoseActor(_poseActorId) == null && !_poseLegacyEditing)
            {
                ShowEditorNotification("Create a pose actor first, or explicitly open Legacy pose offsets.", false);
                return;
            }
            if (_poseDraft == null || string.IsNullOrEmpty(_poseActorId) || !_replayWorldReady)
            {
                return;
            }
            EndPoseBaseEdit();
            // The undo state is pushed before the track or key is created, so undoing also removes
            // a newly added track.
            PushTimelineUndoState("Key Actor Pose \"" + ActorPoseSelectionName() + "\"", true);
            DemoTimelineTrack track = ActorPoseTrack(_poseActorId);
            if (track == null)
            {
                track = new DemoTimelineTrack
                {
                    Name = "Pose / " + ActorPoseSelectionName(),
                    TargetName = ActorPoseSelectionName(),
                    Kind = DemoTrackKind.ActorPose,
                    TargetKey = _poseActorId
                };
                _project.Tracks.Add(track);
            }
            // A key within 1 ms of the playhead is overwritten. Example: with the playhead at 1.0,
            // a key at 1.0004 is replaced, while one at 1.002 gets a new key beside it.
            DemoTimelineKey key = track.Keys.FirstOrDefault(k => Mathf.Abs(k.Time - _playhead) < 0.001f);
            if (key == null)
            {
                key = new DemoTimelineKey { Time = _playhead, Ease = DemoEase.SmoothStep };
                track.Keys.Add(key);
                // Sorting after insertion keeps the keys in time order.
                track.Keys.Sort((a, b) => a.Time.CompareTo(b.Time));
            }
            // The key stores a copy, so later draft edits do not change it until the pose is keyed
            // again.
            key.ActorPose = _poseDraft.Copy();
            track.Enabled = true;
            _selectedTrack = _project.Tracks.IndexOf(track);
            _selectedKeyTrack = track;
            _selectedKey = key;
            _poseDirty = false;
            _poseEditBase = false;
            MarkProjectEdited();
            RefreshAll();
            ShowEditorNotification("Actor pose keyed at " + FormatTime(_playhead) + ".", false);
        }

        /// <summary>
        /// Applies a draft edit to the view. While the animator is open the change goes to
        /// AnimatorPoseChanged and nothing else here runs.
        /// </summary>
        private void MarkActorPosePreview()
        {
            InvalidatePosePreviewHistory();
            if (_animatorOpen)
            {
                AnimatorPoseChanged();
                return;
            }
            if (_poseDraft == null)
            {
                return;
            }
            _poseDraft.Lookup = null;
            DemoPoseActor poseActor = FindPoseActor(_poseActorId);
            // In base-edit mode each edit is written straight into the pose actor's BasePose and
            // saved to the project, so nothing is left unkeyed. In any other mode the draft stays
            // dirty until KeyActorPose.
            if (poseActor != null && _poseEditBase)
            {
                poseActor.BasePose = _poseDraft.Copy();
                MarkProjectEdited();
                _poseDirty = false;
            }
            else
            {
                _poseDirty = true;
            }
            // `_poseDraftTime` records which playhead time the draft belongs to.
            _poseDraftTime = _playhead;
            // Immediately show the actor at the edited pose while authoring.
            ApplyReplayWorldFrame();
            RefreshActorPoseFields();
        }

        /// <summary>
        /// Drops the draft and redraws the frame without it, then rebuilds the draft from keys or
        /// the base pose at the current playhead. Any unkeyed edits are lost.
        /// </summary>
        private void DiscardActorPosePreview()
        {
            InvalidatePosePreviewHistory();
            EndPoseBaseEdit();
            _poseDirty = false;
            _poseDraft = null;
            ApplyReplayWorldFrame();
            LoadActorPoseDraft();
            RefreshActorPoseFields();
        }

        /// <summary>
        /// Draft sources in priority order: the base pose while base-editing, then the eased blend
        /// of the enabled pose track's keys once the playhead is at or past the first key, then a
        /// copy of the base pose. Last comes an empty non-standalone capture when the actor has no
        /// pose-actor record. Before the first key, the base pose is shown.
        /// </summary>
        private void LoadActorPoseDraft()
        {
            if (!TryGetVisualActor(_poseActorId, out ReplayActor actor))
            {
                _poseDraft = null;
                return;
            }
            DemoTimelineTrack track = ActorPoseTrack(_poseActorId);
            DemoPoseActor poseActor = FindPoseActor(_poseActorId);
            if (poseActor != null && _poseEditBase)
            {
                _poseDraft = poseActor.BasePose.Copy();
            }
            else if (track != null && track.Enabled && track.Keys.Count > 0 && _playhead >= track.Keys[0].Time)
            {
                FindKeys(track, _playhead, out DemoTimelineKey a, out DemoTimelineKey b, out float t);
                t = Mathf.Clamp01(EvaluateEase(a, t));
                // Each key's pose is passed through CompleteTimelinePose with the base pose before
                // blending, and t is eased and clamped first.
                _poseDraft = InterpolateActorPose(CompleteTimelinePose(a.ActorPose, poseActor?.BasePose), CompleteTimelinePose(b.ActorPose, poseActor?.BasePose), t);
            }
            else
            {
                _poseDraft = poseActor != null ? poseActor.BasePose.Copy() : CaptureActorForPosing(actor, false);
            }
            _poseDraftTime = _playhead;
        }

        /// <summary>
        /// A null side returns a copy of the other side, and mismatched Standalone flags return a
        /// copy of a, so modes are never mixed. Otherwise the result starts as a copy of a, with
        /// root, scale and weapon values blended, and bones matched by path.
        /// </summary>
        internal static DemoActorPoseState InterpolateActorPose(DemoActorPoseState a, DemoActorPoseState b, float t)
        {
            if (a == null)
            {
                return b?.Copy();
            }
            if (b == null || a.Standalone != b.Standalone)
            {
                return a.Copy();
            }

            t = Mathf.Clamp01(t);
            DemoActorPoseState result = a.Copy();
            result.Position = Vector3.Lerp(a.Position, b.Position, t);
            result.Rotation = SlerpPoseRotation(SafePoseRotation(a.Rotation), SafePoseRotation(b.Rotation), t);
            result.Scale = Mathf.Lerp(a.Scale, b.Scale, t);
            result.WeaponPosition = Vector3.Lerp(a.WeaponPosition, b.WeaponPosition, t);
            result.WeaponRotation = SlerpPoseRotation(SafePoseRotation(a.WeaponRotation), SafePoseRotation(b.WeaponRotation), t);

            Dictionary<string, DemoActorPoseBone> otherBones = b.BoneLookup();
            foreach (DemoActorPoseBone bone in result.Bones)
            {
                if (otherBones.TryGetValue(bone.Path, out DemoActorPoseBone other))
                {
                    bone.Rotation = SlerpPoseRotation(SafePoseRotation(bone.Rotation), SafePoseRotation(other.Rotation), t);
                    // Bone position and scale are blended only for standalone poses.
                    // Non-standalone bones carry rotation only.
                    if (a.Standalone)
                    {
                        bone.Position = Vector3.Lerp(bone.Position, other.Position, t);
                        bone.Scale = Vector3.Lerp(bone.Scale, other.Scale, t);
                    }
                }
                else if (!a.Standalone)
                {
                    bone.Rotation = SlerpPoseRotation(SafePoseRotation(bone.Rotation), Quaternion.identity, t);
                }
            }
            if (!a.Standalone)
            {
                foreach (KeyValuePair<string, DemoActorPoseBone> pair in otherBones)
                {
                    // Checks a rather than result, because bones are being appended to result.
                    // Example: a bone only in b with a 90 degree rotation is added at 22.5 degrees
                    // when t=0.25.
                    if (!a.BoneLookup().ContainsKey(pair.Key))
                    {
                        result.Bones.Add(new DemoActorPoseBone { Path = pair.Key, Rotation = SlerpPoseRotation(Quaternion.identity, SafePoseRotation(pair.Value.Rotation), t) });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the spawner window once, hidden, with three group tabs, eight fixed row buttons
        /// reused for every page, and paging buttons. Typing a search resets to the first page.
        /// </summary>
        private void BuildActorSpawner()
        {
            _actorSpawnerWindow = Top("Actor spawner", _canvasObject.transform, 0f, 0f, 560f, 486f);
            Image(_actorSpawnerWindow, EditorPanel, true);
            RectTransform header = BuildWorkspaceWindowHeader(_actorSpawnerWindow, "SPAWN ACTOR", () => CloseWorkspacePanel(_actorSpawnerWindow), 146f);
            Button(header, "Refresh", 410f, 6f, 90f, 30f, ReadActorSpawnChoices, false, true);
            _actorSpawnerSearch = TextInput(_actorSpawnerWindow, "Search actors", 18f, 52f, 524f, 30f);
            _actorSpawnerSearch.onValueChanged.AddListener(_ => { _actorSpawnPage = 0; RefreshActorSpawner(); });
            string[] tabs = { "Players", "Bosses", "Custom" };
            for (int i = 0; i < 3; i++)
            {
                // The tab name is copied inside the loop because a lambda that captured i would
                // see its final value, 3.
                string category = tabs[i];
                _actorSpawnerTabs.Add(category, Button(_actorSpawnerWindow, category, 18 + i * 178, 92f, 168f, 30f, () =>
                {
                    _actorSpawnGroup = category;
                    _actorSpawnPage = 0;
                    RefreshActorSpawner();
                }, false, true));
            }
            for (int row = 0; row < 8; row++)
            {
                int slot = row;
                Button button = Button(_actorSpawnerWindow, "", 18f, 134 + row * 36, 524f, 32f, () =>
                {
                    ActorSpawnChoice[] filtered = FilteredSpawnActors();
                    // The choice is looked up when the button is clicked, using the current page
                    // and filter. The popups close only if placement succeeds.
                    int index = _actorSpawnPage * 8 + slot;
                    if (index < filtered.Length && PlaceLibraryPrefab(filtered[index].Prefab, _worldEditorContextPosition, actorSpawn: true))
                    {
                        CloseWorldEditorPopups();
                    }
                }, false, false);
                TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.margin = new Vector4(12f, 0f, 12f, 0f);
                label.enableWordWrapping = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                _actorSpawnerRows.Add(button);
            }
            // Previous and Next only change the page number, and RefreshActorSpawner clamps it to
            // the valid range.
            Button(_actorSpawnerWindow, "Previous", 18f, 438f, 92f, 30f, () => { _actorSpawnPage--; RefreshActorSpawner(); }, false, true);
            _actorSpawnerPageLabel = Text("Page", _actorSpawnerWindow, "", 11, FontStyle.Normal, Muted, 118f, 440f, 324f, AnimatorRowHeight);
            _actorSpawnerPageLabel.alignment = TextAlignmentOptions.Midline;
            Button(_actorSpawnerWindow, "Next", 450f, 438f, 92f, 30f, () => { _actorSpawnPage++; RefreshActorSpawner(); }, false, true);
            _actorSpawnerWindow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Refused until replay playback is ready and no drive session is running. Playback is
        /// stopped, and the choice list is re-read each time the spawner opens.
        /// </summary>
        private void OpenActorSpawner()
        {
            if (!_replayWorldReady || _driveSession != null)
            {
                ShowEditorNotification("Enter demo playback before spawning an actor.", false);
                return;
            }
            CloseWorldEditorPopups();
            _playing = false;
            ReadActorSpawnChoices();
            _actorSpawnerWindow.gameObject.SetActive(true);
            FocusWorkspacePanel(_actorSpawnerWindow);
            LayoutWorkspacePanel(_actorSpawnerWindow);
            if (_actorSpawnWarning != null)
            {
                ShowEditorNotification(_actorSpawnWarning, true);
            }
        }

        /// <summary>
        /// Rebuilds the spawn list from four sources, counting and logging each failure without
        /// stopping the other sources. Recorded actors and custom folders fail one entry at a time.
        /// A failure in the player or boss catalog skips the rest of that catalog. Definitions
        /// without ProfileJson are skipped silently and not counted.
        /// </summary>
        private void ReadActorSpawnChoices()
        {
            _actorSpawnChoices.Clear();
            _actorSpawnWarning = null;
            int failed = 0;

            // Prefer the appearance recorded by each scene actor.
            foreach (DemoActorDefinition definition in _project?.Actors ?? new List<DemoActorDefinition>())
            {
                if (string.IsNullOrEmpty(definition.ProfileJson))
                {
                    continue;
                }
                try
                {
                    DemoPrefab prefab = ActorSpawnData.FromAppearance(definition);
                    PrefabData.Validate(prefab);
                    AddActorSpawnChoice("Players", prefab, prefab.Name + " / Recorded");
                }
                catch (Exception ex)
                {
                    failed++;
                    DemoLog("Recorded actor unavailable: " + ex.Message);
                }
            }
            try
            {
                DriverAppearanceCatalog catalog = DriverAppearanceCatalog.Load();
                foreach (DriverAppearanceChoice persona in catalog.Personas)
                {
                    DriverAppearance appearance = new DriverAppearance { Persona = persona.Label, PersonaId = persona.Id, Side = persona.Side };
                    catalog.MatchClothes(appearance);
                    AddActorSpawnChoice("Players", ActorSpawnData.FromAppearance(DriverAppearanceData.Definition(appearance)), persona.Label + " / " + persona.Side.ToUpperInvariant());
                }
            }
            catch (Exception ex)
            {
                failed++;
                DemoLog("Player catalog unavailable: " + ex.Message);
            }
            try
            {
                foreach (DriverAppearance boss in BossPassengerCatalog.All)
                {
                    DriverAppearance cosmetics = boss.Copy();
                    // Every cosmetic is enabled on the copy returned by Copy, not on the catalog
                    // entry being iterated.
                    foreach (OccupantCosmetic cosmetic in cosmetics.Cosmetics ?? Array.Empty<OccupantCosmetic>())
                    {
                        cosmetic.Enabled = true;
                    }
                    AddActorSpawnChoice("Bosses", ActorSpawnData.FromAppearance(DriverAppearanceData.Definition(cosmetics)), null);
                }
            }
            catch (Exception ex)
            {
                failed++;
                DemoLog("Boss catalog unavailable: " + ex.Message);
            }
            string custom = Path.Combine(Paths.PluginPath, "SPTVFX", "Actors");
            if (Directory.Exists(custom))
            {
                // At most 256 custom folders are read.
                foreach (string folder in Directory.EnumerateDirectories(custom).Take(256))
                {
                    try
                    {
                        AddActorSpawnChoice("Custom", ActorSpawnData.ReadCustom(folder));
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        DemoLog("Custom actor skipped: " + Path.GetFileName(folder) + " | " + ex.Message);
                    }
                }
            }
            if (failed > 0)
            {
                _actorSpawnWarning = failed + " actor entries unavailable. See the plugin log.";
            }
            // Reading choices always returns to the first page.
            _actorSpawnPage = 0;
            RefreshActorSpawner();
        }

        /// <summary>
        /// Keeps choices in the selected group whose name contains the trimmed search text,
        /// ignoring case; an empty search matches all. Results are sorted by name, ignoring case.
        /// </summary>
        private ActorSpawnChoice[] FilteredSpawnActors()
        {
            return _actorSpawnChoices.Where(c => c.Group == _actorSpawnGroup && (_actorSpawnerSearch?.text ?? "").Trim() is var f && (f.Length == 0 || c.Name.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private void RefreshActorSpawner()
        {
            ActorSpawnChoice[] choices = FilteredSpawnActors();
            // This is a ceiling division with at least one page. Example: 17 choices give (17+7)/8
            // = 3 pages. On the last page row 0 shows item 16, rows 1 to 7 are hidden, and the
            // label reads "3 / 3".
            int pages = Math.Max(1, (choices.Length + 7) / 8);
            _actorSpawnPage = Math.Max(0, Math.Min(pages - 1, _actorSpawnPage));
            foreach (KeyValuePair<string, Button> pair in _actorSpawnerTabs)
            {
                pair.Value.targetGraphic.color = pair.Key == _actorSpawnGroup ? new Color(0.1f, 0.25f, 0.18f) : EditorControl;
            }
            for (int i = 0; i < _actorSpawnerRows.Count; i++)
            {
                int index = _actorSpawnPage * 8 + i;
                Button button = _actorSpawnerRows[i];
                button.gameObject.SetActive(index < choices.Length);
                if (index < choices.Length)
                {
                    button.GetComponentInChildren<TextMeshProUGUI>().text = choices[index].Name;
                }
            }
            if (_actorSpawnerPageLabel != null)
            {
                _actorSpawnerPageLabel.text = choices.Length == 0 ? "No matching actors" : (_actorSpawnPage + 1) + " / " + pages;
            }
        }

        /// <summary>
        /// Works through the static controller instance and passes empty lists when there is no
        /// instance or project.
        /// </summary>
        internal static void ExpandAttachmentDeletion(AttachmentDeletionPlan plan, IEnumerable<SPTVFXWorldLightEdit> lights)
        {
            SPTVFXDemoProject project = _instance?._project;
            plan.Expand(project?.PoseActors ?? new List<DemoPoseActor>(), project?.Tracks ?? new List<DemoTimelineTrack>(), lights);
        }

        /// <summary>
        /// Removes the given pose actors and their pose tracks. Base editing is ended and
        /// attachments restored first. If the open pose actor is removed, its draft is dropped and
        /// its inspector closed. Key selection is cleared, and the track index is clamped into the
        /// shortened list (0 when empty).
        /// </summary>
        internal static void RemoveAttachedPoseActors(HashSet<string> ids)
        {
            SPTVFXDemoController controller = _instance;
            if (controller?._project == null || ids.Count == 0)
            {
                return;
            }
            controller.EndPoseBaseEdit();
            controller.RestoreActorAttachments();
            controller._project.PoseActors.RemoveAll(actor => ids.Contains(actor.Id));
            controller._project.Tracks.RemoveAll(track => track.Kind == DemoTrackKind.ActorPose && ids.Contains(track.TargetKey));
            if (ids.Contains(controller._poseActorId ?? ""))
            {
                controller._poseDraft = null;
                controller._poseDirty = false;
                controller._selectedPoseActorId = null;
                if (controller._actorPoseInspector != null)
                {
                    controller.CloseWorkspacePanel(controller._actorPoseInspector);
                }
            }
            controller._selectedKey = null;
            controller._selectedKeyTrack = null;
            controller._selectedTrack = Mathf.Clamp(controller._selectedTrack, 0, Mathf.Max(0, controller._project.Tracks.Count - 1));
            controller._poseVisualsDirty = true;
            controller._workspaceSceneStamp = int.MinValue;
            controller.ReconcilePoseActorVisuals();
            controller.MarkProjectEdited();
            controller.RebuildTimeline();
        }

        /// <summary>
        /// Re-collects bone targets for the selected actor. Unless forced, this is skipped while
        /// the actor and weapon are unchanged and less than 0.5 s has passed. The dot pool grows to
        /// the target count but never shrinks, and spare dots get a null target.
        /// </summary>
        private void RefreshBonePickTargets(bool force)
        {
            if (!_bonePickActive || _bonePickOverlay == null)
            {
                return;
            }
            ReplayActor actor = GetSelectedReplayActor();
            if (!force &&
                ReferenceEquals(actor, _bonePickActor) &&
                actor?.Weapon == _bonePickWeapon &&
                Time.unscaledTime < _bonePickNextDiscovery)
            {
                return;
            }
            _bonePickActor = actor;
            _bonePickWeapon = actor?.Weapon;
            _bonePickNextDiscovery = Time.unscaledTime + 0.5f;
            List<BoneCamTarget> targets = GetBoneCamTargets(actor);
            int count = Math.Min(MaxBonePickDots, targets.Count);
            while (_bonePickDots.Count < count)
            {
                RectTransform rect = Rect("Bone dot", _bonePickOverlay, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(5f, 5f), Vector2.zero);
                _bonePickDots.Add(new BonePickDot { Rect = rect, Image = Image(rect, Color.white, false) });
            }
            for (int i = 0; i < _bonePickDots.Count; i++)
            {
                BonePickDot dot = _bonePickDots[i];
                dot.Target = i < count ? targets[i] : null;
                // The dot for the current bone-cam path is drawn yellow and the others green.
                dot.Image.color = dot.Target != null && string.Equals(dot.Target.Key, _boneCamPath, StringComparison.Ordinal)
                    ? new Color(1f, 0.82f, 0.2f, 0.98f)
                    : new Color(0.42f, 0.88f, 0.52f, 0.95f);
            }
        }

        /// <summary>
        /// Shows the overlay only while picking is on, the editor is open, the world is ready, no
        /// export is running and no other overlay is up. It then moves each dot to its target's
        /// screen point.
        /// </summary>
        private void ProjectBonePickDots()
        {
            if (_bonePickOverlay == null)
            {
                return;
            }
            bool active = _bonePickActive && IsOpen && _replayWorldReady && !_exporting && !SPTMVMUI.IsOverlayOpen;
            if (_bonePickOverlay.gameObject.activeSelf != active)
            {
                _bonePickOverlay.gameObject.SetActive(active);
            }
            if (!active)
            {
                return;
            }

            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            RectTransform canvas = (RectTransform)_canvasObject.transform;
            foreach (BonePickDot dot in _bonePickDots)
            {
                // Dots without a target get z = -1, so they fail the near-plane test and are
                // hidden.
                Vector3 sp = dot.Target?.Transform != null
                    ? ScreenCoordinates.WorldToDisplay(camera, dot.Target.Transform.position)
                    : new Vector3(0f, 0f, -1f);
                bool visible = BonePickPointVisible(sp, camera.nearClipPlane, Screen.width, Screen.height);
                dot.Visible = visible;
                if (dot.Rect.gameObject.activeSelf != visible)
                {
                    dot.Rect.gameObject.SetActive(visible);
                }
                // Passing a null camera is what Unity expects for a Screen Space Overlay canvas.
                // ScreenPoint is updated only when the dot is visible, so a hidden dot keeps its
                // last value.
                if (visible && RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, sp, null, out Vector2 local))
                {
                    dot.ScreenPoint = new Vector2(sp.x, sp.y);
                    dot.Rect.anchoredPosition = local;
                }
            }
        }

        /// <summary>
        /// The point must be past the near plane and inside the screen, edges included. NaN fails
        /// every comparison, so NaN points count as hidden as well as infinite ones.
        /// </summary>
        internal static bool BonePickPointVisible(Vector3 point, float near, float width, float height)
        {
            return point.z > near &&
                   point.x >= 0f && point.y >= 0f && point.x <= width && point.y <= height &&
                   !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Clearing the cached actor and weapon makes the next RefreshBonePickTargets rediscover
        /// targets even when not forced. The dot objects are kept for reuse.
        /// </summary>
        private void ResetBonePicker()
        {
            _bonePickActive = false;
            if (_bonePickOverlay != null)
            {
                _bonePickOverlay.gameObject.SetActive(false);
            }
            _bonePickActor = null;
            _bonePickWeapon = null;
            foreach (BonePickDot dot in _bonePickDots)
            {
                dot.Target = null;
                dot.Visible = false;
            }
        }
    }
}
