/*
 * Builds, poses and tears down the editor's standalone pose actors, and opens a kit editor for
 * them. BuildPoseActorVisual turns a pose actor's definition into an inactive proxy. It records
 * the rest transforms of each bone, attaches at most one held item or captured weapon, and
 * switches off simulation components so only the editor drives the rig. ApplyIndependentPoseActors
 * samples each actor's timeline through SampleIndependentPose and CompleteTimelinePose, then
 * applies animation or an authored pose, and can hide the source replay actor after storing its
 * transforms. ReleasePoseActorVisual and CleanupPoseActorVisuals destroy the objects and free the
 * asset retains only once Unity has finished destroying them. OpenPoseWardrobe edits a copy of the
 * actor's appearance in a modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using EFT.CameraControl;
using EFT.EnvironmentEffect;
using EFT.InventoryLogic;
using EFT.UI;
using EFT.Visual;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Tells whether an existing visual can be reused for a descriptor. A same-reference check
        /// comes first; otherwise the signatures from PoseActorVisualSource are compared, and on a
        /// match the visual is rebound to the new descriptor so the next call takes the reference
        /// path. A null descriptor never matches.
        /// </summary>
        private static bool PoseActorVisualMatches(DemoPoseActor descriptor, PoseActorVisual visual)
        {
            if (descriptor == null) return false;
            if (ReferenceEquals(descriptor, visual.SourceDescriptor)) return true;
            if (PoseActorVisualSource(descriptor) != visual.SourceSignature) return false;
            visual.SourceDescriptor = descriptor;
            return true;
        }

        private async Task BuildPoseActorVisual(
            DemoPoseActor descriptor,
            SPTVFXDemoProject project,
            PoseActorVisual visual,
            CancellationToken cancellation)
        {
            // The trace scope covers the whole build and is disposed even when a step throws or
            // the build is cancelled.
            using (new ReplayActorMemoryTrace(descriptor.Id))
            {
                // Source and signature are stored before any loading, so PoseActorVisualMatches
                // can recognise this visual while it is still building.
                visual.SourceDescriptor = descriptor;
                visual.SourceSignature = PoseActorVisualSource(descriptor);
                // An inline Appearance takes precedence; otherwise the project actor whose Id
                // equals SourceActorId is used.
                DemoActorDefinition definition = descriptor.Appearance
                    ?? project.Actors.FirstOrDefault(a => a.Id == descriptor.SourceActorId);
                if (definition == null)
                    throw new InvalidOperationException("Pose actor source definition is missing.");
                // A profile is deserialized only for recorded actors, that is neither imported nor
                // custom appearance; for the other two kinds profile stays null and replayJson is
                // not used.
                bool custom = ImportedActorData.IsCustom(definition);
                string replayJson;
                Profile profile = DriverAppearanceData.IsCustom(definition) || custom
                    ? null
                    : DeserializeReplayProfile(definition, out replayJson);
                // For recorded actors the profile must exist and carry the definition's Id,
                // otherwise the build fails before any object is created.
                if (!DriverAppearanceData.IsCustom(definition) && !custom
                    && (profile == null || profile.Id != definition.Id))
                    throw new InvalidOperationException("Pose actor profile identity mismatch.");

                visual.Actor = new ReplayActor { RecordedId = descriptor.Id, VisualGhost = true };
                // Imported actors are created synchronously and recorded ones asynchronously; both
                // add their asset retains to visual.Retains, which ReleasePoseActorVisual later
                // disposes.
                visual.Actor.Proxy = custom
                    ? ImportedActorData.Create(
                        definition, descriptor.BasePose.Position, visual.Retains)
                    : await BuildRecordedProfileVisualAsync(
                        definition,
                        profile,
                        descriptor.BasePose.Position,
                        visual.Retains,
                        cancellation);
                // Checked right after the await so a cancelled build stops before the proxy is
                // touched.
                cancellation.ThrowIfCancellationRequested();
                // The proxy stays inactive after the build; the apply pass decides when it is
                // shown.
                visual.Actor.Proxy.SetActive(false);
                // Passing true includes inactive children, which matters because the proxy was
                // just deactivated.
                visual.Actor.Body = visual.Actor.Proxy.GetComponentInChildren<PlayerBody>(true);
                visual.Actor.FaceShields = visual.Actor.Proxy.GetComponentsInChildren<HelmetDress>(true);
                visual.Actor.FaceShieldRaised = DriverAppearanceData
                    .Read(definition)?.FaceShieldRaised;
                // The bone map is captured before any pose is applied, so RestRotations and
                // AnimatorRest hold the unposed local transforms that later poses are measured
                // against.
                visual.Actor.BoneMap = BuildReplayBoneMap(visual.Actor);
                foreach (KeyValuePair<string, Transform> bone in visual.Actor.BoneMap)
                {
                    visual.RestRotations[bone.Key] = bone.Value.localRotation;
                    visual.AnimatorRest[bone.Key] = new DemoActorPoseBone
                    {
                        Path = bone.Key,
                        Position = bone.Value.localPosition,
                        Rotation = bone.Value.localRotation,
                        Scale = bone.Value.localScale
                    };
                }
                // Model actors get their imported animation player bound to the rest pose captured
                // above.
                if (ModelActorData.IsModel(definition))
                {
                    HumanoidRetargeter.BindModelTarget(
                        visual.AnimatorRest,
                        visual.Actor.BoneMap,
                        visual.Actor.Proxy.GetComponent<SPTVFXImportedAnimationPlayer>(),
                        ImportedActorData.Read(definition));
                }
                // A held item takes precedence: when one exists, the descriptor's weapon template
                // is not loaded at all.
                PassengerHeldItem heldItem = DriverAppearanceData.Read(definition)?.HeldItem;
                if (heldItem != null)
                {
                    visual.Actor.Weapon = await CreateRecordedWeaponGhost(
                        null,
                        definition,
                        visual.Actor.Proxy,
                        null,
                        heldItem.Item.Template,
                        visual.Retains,
                        cancellation,
                        PassengerItemData.Create(heldItem));
                    cancellation.ThrowIfCancellationRequested();
                    if (visual.Actor.Weapon == null)
                        throw new InvalidOperationException("The passenger item could not be loaded.");
                    // The held item is filed under a fixed key, so it sits in Weapons like any
                    // other weapon and is destroyed with them.
                    visual.Actor.ActiveWeaponKey = "passenger-item";
                    visual.Actor.Weapons[visual.Actor.ActiveWeaponKey] = visual.Actor.Weapon;
                    // The item is configured against the vehicle driver rig only after its
                    // simulation is off, so no disabled behaviour can move it afterwards.
                    DisablePoseActorSimulation(visual.Actor.Weapon);
                    ConfigurePassengerItem(
                        GetVehicleDriverRig(visual.Actor),
                        visual.Actor.Weapon,
                        heldItem);
                }
                else if (!string.IsNullOrEmpty(descriptor.WeaponTemplate))
                {
                    // A captured weapon cosmetic is turned into an Item through the shared
                    // ItemFactory; with none, null is passed and the ghost is built from the
                    // template and item id alone.
                    OccupantCosmetic held = DriverAppearanceData.Read(definition)?.CapturedWeapon;
                    Item heldItemModel = held == null
                        ? null
                        : OccupantCosmetics.Create(Singleton<ItemFactory>.Instance, held);
                    visual.Actor.Weapon = await CreateRecordedWeaponGhost(
                        profile,
                        definition,
                        visual.Actor.Proxy,
                        descriptor.WeaponItemId,
                        descriptor.WeaponTemplate,
                        visual.Retains,
                        cancellation,
                        heldItemModel);
                    cancellation.ThrowIfCancellationRequested();
                    if (visual.Actor.Weapon == null)
                        throw new InvalidOperationException("The captured weapon could not be reconstructed.");
                    // The captured weapon is keyed by the base pose's weapon key, the key poses
                    // use to select it.
                    visual.Actor.ActiveWeaponKey = descriptor.BasePose.WeaponKey;
                    visual.Actor.Weapons[visual.Actor.ActiveWeaponKey] = visual.Actor.Weapon;
                    DisablePoseActorSimulation(visual.Actor.Weapon);
                }
                // Remembered so release can skip animator equipment that shares this object, which
                // is already destroyed through Weapons.
                visual.OriginalWeapon = visual.Actor.Weapon;
                DisablePoseActorSimulation(visual.Actor.Proxy);
                CachePoseEquipment(visual);
                CacheReplayRenderers(visual.Actor);
                await PreloadActorAnimationEquipment(visual, descriptor, cancellation);

                // With updateWhenOffscreen, Unity recomputes skinned bounds every frame, so posed
                // limbs outside the original bounds are not culled.
                foreach (SkinnedMeshRenderer renderer
                    in visual.Actor.Proxy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    renderer.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Freezes a visual hierarchy, inactive children included. PlayerBody and the imported
        /// animation player stay enabled, and every other MonoBehaviour is disabled. Animators are
        /// disabled with events off, and audio sources are stopped and disabled.
        /// </summary>
        private static void DisablePoseActorSimulation(GameObject root)
        {
            DisableReplayProceduralComponents(root);
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behaviour is PlayerBody) && !(behaviour is SPTVFXImportedAnimationPlayer))
                    behaviour.enabled = false;
            foreach (Animator animator in root.GetComponentsInChildren<Animator>(true))
            {
                animator.fireEvents = false;
                animator.enabled = false;
            }
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            {
                source.Stop();
                source.enabled = false;
            }
        }

        private void ReleasePoseActorVisual(PoseActorVisual visual)
        {
            // The animation is disposed before the equipment it may drive is released.
            visual.Animation?.Dispose();
            visual.Animation = null;
            // Equipment rooted on the original weapon is skipped here because the Weapons loop
            // below destroys that object.
            foreach (AnimatorEquipmentVisual equipment in visual.AnimatorEquipment.Values)
                if (equipment.Root != visual.OriginalWeapon) ReleaseAnimatorEquipment(equipment);
            visual.AnimatorEquipment.Clear();
            if (visual.Actor != null)
            {
                // Entries for these renderers are removed from _renderPassOriginalLayers so the
                // layer map keeps no objects about to be destroyed.
                if (visual.Actor.BodyRenderers != null)
                    foreach (Renderer renderer in visual.Actor.BodyRenderers)
                        if (renderer != null)
                            _renderPassOriginalLayers.Remove(renderer.gameObject);
                foreach (Renderer[] renderers in visual.Actor.WeaponRenderers.Values)
                    foreach (Renderer renderer in renderers)
                        if (renderer != null)
                            _renderPassOriginalLayers.Remove(renderer.gameObject);
                // A current weapon no longer present in Weapons is destroyed on its own; one that
                // is present is left to the loop so it is not destroyed twice.
                if (visual.Actor.Weapon != null
                    && !visual.Actor.Weapons.Values.Contains(visual.Actor.Weapon))
                {
                    visual.Actor.Weapon.SetActive(false);
                    UnityEngine.Object.Destroy(visual.Actor.Weapon);
                }
                foreach (GameObject weapon in visual.Actor.Weapons.Values)
                    if (weapon != null)
                    {
                        weapon.SetActive(false);
                        UnityEngine.Object.Destroy(weapon);
                    }
                DestroyRecordedVisual(visual.Actor.Proxy);
            }
            // Retains are released asynchronously, after the destroyed objects are actually gone.
            if (visual.Retains.Count > 0)
                ReleasePoseActorRetainsAfterDestroy(visual);
        }

        /// <summary>
        /// Deactivates a proxy, disposes each PlayerBody under it, then destroys it. A dispose
        /// exception is logged and not rethrown, so one bad body cannot stop the root from being
        /// destroyed. A null root is ignored.
        /// </summary>
        private static void DestroyRecordedVisual(GameObject root)
        {
            if (root == null) return;

            root.SetActive(false);
            foreach (PlayerBody body in root.GetComponentsInChildren<PlayerBody>(true))
            {
                try { body.Dispose(); }
                catch (Exception exception) { DemoWarn("recorded visual dispose: " + exception.Message); }
            }
            UnityEngine.Object.Destroy(root);
        }

        /// <summary>
        /// Runs fire-and-forget. Because Object.Destroy takes effect at the end of the frame, it
        /// yields each frame until Unity's null comparison reports the proxy and every weapon as
        /// destroyed, or stops at once when the visual has no actor. It then disposes each retain,
        /// logging failures so the rest are still released.
        /// </summary>
        private async void ReleasePoseActorRetainsAfterDestroy(PoseActorVisual visual)
        {
            while (true)
            {
                await Task.Yield();
                if (visual.Actor == null) break;
                if (visual.Actor.Proxy == null
                    && !visual.Actor.Weapons.Values.Any(w => w != null))
                    break;
            }
            foreach (IDisposable retain in visual.Retains)
                try { if (retain != null) retain.Dispose(); }
                catch (Exception exception) { DemoWarn("pose actor bundle release: " + exception.Message); }
            visual.Retains.Clear();
        }

        private void CleanupPoseActorVisuals()
        {
            // The animator is closed first, then in-flight builds are cancelled; the new token
            // source lets later builds start uncancelled.
            CloseActorAnimator(false);
            _poseActorCancellation.Cancel();
            _poseActorCancellation.Dispose();
            _poseActorCancellation = new CancellationTokenSource();
            // Each visual is released before the dictionaries are cleared, so nothing is dropped
            // without being destroyed.
            foreach (PoseActorVisual visual in _poseActorVisuals.Values) ReleasePoseActorVisual(visual);
            CleanupPoseAnimationCatalog();
            _poseActorVisuals.Clear();
            _poseActorLoadFailures.Clear();
            // Marking visuals dirty and clearing load failures lets the next reconcile rebuild
            // every actor from scratch.
            _poseVisualsDirty = true;
            _selectedPoseActorId = null;
            _poseBaseEditActive = false;
            _poseLegacyEditing = false;
        }

        private void ApplyIndependentPoseActors(bool preview)
        {
            // Reconciling first keeps _poseActorVisuals in step with the project before posing.
            ReconcilePoseActorVisuals();
            if (_project.PoseActors == null) return;
            foreach (DemoPoseActor actor in _project.PoseActors)
            {
                // Actors still loading or that failed to load have no visual and are skipped.
                if (!_poseActorVisuals.TryGetValue(actor.Id, out PoseActorVisual visual)) continue;
                DemoActorPoseState pose = actor.BasePose;
                DemoActorPoseState next = pose;
                float blend = 0f;
                DemoTimelineTrack track = ActorPoseTrack(actor.Id);
                bool customPassenger = DriverAppearanceData.IsCustom(actor.Appearance);
                // A custom-appearance passenger in a seat whose track is disabled is only hidden;
                // its source actor is not touched.
                bool disabledPassenger = customPassenger
                    && VehicleSeatData.IsSeated(track?.ActorAttachment?.Kind) && !track.Enabled;
                if (disabledPassenger)
                {
                    visual.Actor.Proxy.SetActive(false);
                    continue;
                }
                // Timeline edit mode holds only while this actor's base pose is being edited in
                // the pose inspector, playback is stopped and the editor is open; sampling then
                // returns the base pose.
                bool editTimeline = _poseEditBase && _poseActorId == actor.Id
                    && ReferenceEquals(_activeContextInspector, _actorPoseInspector)
                    && !_playing && IsOpen;
                SampleIndependentPose(
                    actor, track, _playhead, editTimeline, out pose, out next, out blend);
                // Preview shows the selected actor's unsaved draft, with no blending.
                if (preview && _poseActorId == actor.Id)
                {
                    pose = next = _poseDraft; blend = 0f;
                }
                // Animation, when it applies, replaces the authored pose. A posed passenger
                // otherwise only toggles visibility, and a null pose counts as hidden.
                if (!TryApplyActorAnimation(visual, actor, track, pose))
                {
                    if (VehicleSeatData.IsPosedPassenger(track?.ActorAttachment?.Kind))
                    {
                        visual.Actor.Proxy.SetActive(track.Enabled && pose?.Visible == true);
                    }
                    else
                    {
                        // The order is pose, then animation, then equipment, then face shields;
                        // with no track, animation counts as enabled.
                        ApplyAuthoredActorPose(visual.Actor, pose, next, blend);
                        ApplyPoseAnimation(
                            visual,
                            actor,
                            pose,
                            next,
                            blend,
                            track?.Enabled ?? true);
                        ApplyPoseEquipment(visual, actor, pose, next, blend);
                        ApplyAuthoredFaceShields(visual.Actor);
                    }
                }
                if (actor.HideSource && _replayActors.TryGetValue(actor.SourceActorId, out ReplayActor source))
                {
                    // Restore records are keyed by the source's recorded id and created on first
                    // use.
                    if (!_poseRestores.TryGetValue(source.RecordedId, out ActorPoseRestore restore))
                        _poseRestores[source.RecordedId] = restore = new ActorPoseRestore();
                    // Applied keeps the first capture. Without it, a later pass would record the
                    // already hidden, inactive state as the original.
                    if (!restore.Applied)
                    {
                        restore.Root = source.Proxy.transform;
                        restore.RootPosition = restore.Root.position;
                        restore.RootRotation = restore.Root.rotation;
                        restore.RootScale = restore.Root.localScale;
                        restore.RootActive = source.Proxy.activeSelf;
                        restore.Applied = true;
                        restore.Weapon = source.Weapon?.transform;
                        if (restore.Weapon != null)
                        {
                            restore.WeaponPosition = restore.Weapon.position;
                            restore.WeaponRotation = restore.Weapon.rotation;
                            restore.WeaponScale = restore.Weapon.localScale;
                            restore.WeaponActive = source.Weapon.activeSelf;
                        }
                    }
                    // The source is hidden on every pass, not only on the first capture.
                    source.Proxy.SetActive(false);
                    if (source.Weapon) source.Weapon.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Returns the two poses to blend between and the blend weight at a time. Both start as the
        /// base pose with weight 0, and stay so when editing the base, when the track is missing,
        /// disabled or empty, or before its first key. A missing later key falls back to the
        /// earlier pose, so the blend holds still. Both poses are completed from the base pose, and
        /// the eased ratio is clamped, so an ease of 1.2 gives 1.
        /// </summary>
        internal static void SampleIndependentPose(
            DemoPoseActor actor,
            DemoTimelineTrack track,
            float time,
            bool editBase,
            out DemoActorPoseState a,
            out DemoActorPoseState b,
            out float blend)
        {
            a = b = actor.BasePose;
            blend = 0f;
            if (editBase || track == null || !track.Enabled || track.Keys == null
                || track.Keys.Count == 0 || time < track.Keys[0].Time) return;
            FindKeys(track, time, out DemoTimelineKey from, out DemoTimelineKey to, out float ratio);
            a = from?.ActorPose ?? a;
            b = to?.ActorPose ?? a;
            a = CompleteTimelinePose(a, actor.BasePose);
            b = CompleteTimelinePose(b, actor.BasePose);
            blend = Mathf.Clamp01(EvaluateEase(from, ratio));
        }

        /// <summary>
        /// Fills bones missing from a standalone pose with the reference's values. If the pose has
        /// A and B and the reference has A, B and C, a copy with A, B and C is returned. The copy
        /// is made only at the first missing bone, so when nothing is missing, or either pose is
        /// not standalone, the same pose is returned unchanged.
        /// </summary>
        internal static DemoActorPoseState CompleteTimelinePose(
            DemoActorPoseState pose, DemoActorPoseState reference)
        {
            if (pose == null || reference == null || !pose.Standalone || !reference.Standalone)
                return pose;
            Dictionary<string, DemoActorPoseBone> own = pose.BoneLookup();
            DemoActorPoseState copy = pose;
            foreach (DemoActorPoseBone bone in reference.Bones)
            {
                if (own.ContainsKey(bone.Path)) continue;
                if (ReferenceEquals(copy, pose)) copy = pose.Copy();
                copy.Bones.Add(new DemoActorPoseBone
                {
                    Path = bone.Path,
                    Position = bone.Position,
                    Rotation = bone.Rotation,
                    Scale = bone.Scale
                });
            }
            return copy;
        }

        private void CloseWardrobe()
        {
            // While the wardrobe is busy the close request is ignored. Deactivating before Destroy
            // hides the window in this frame.
            if (_wardrobeBusy) return;
            if (_wardrobeWindow != null) { _wardrobeWindow.gameObject.SetActive(false); UnityEngine.Object.Destroy(_wardrobeWindow.gameObject); _wardrobeWindow = null; }
            SPTVFXChoiceMenu.Close();
        }
        private void OpenPoseWardrobe()
        {
            // Works on the actor selected for posing.
            DemoPoseActor actor = FindPoseActor(_poseActorId);
            if (actor == null) { ShowEditorNotification("Select a pose actor to edit their kit.", true); return; }
            DemoActorDefinition definition = actor.Appearance
                ?? _project.Actors.FirstOrDefault(a => a.Id == actor.SourceActorId);
            // Imported actors have no clothing data, so they are refused before any state is
            // changed.
            if (ImportedActorData.IsCustom(definition))
            {
                ShowEditorNotification("Clothes and Tarkov gear are available for Tarkov actors only.", true);
                return;
            }
            try
            {
                CloseWorkspaceConfirmation();
                _wardrobeActor = actor;
                _wardrobeWeaponChanged = false;
                // The draft is a copy of the stored appearance, or one built from the recording
                // with the actor's weapon id and template.
                _wardrobeDraft = DriverAppearanceData.Read(definition)?.Copy()
                    ?? DriverAppearanceData.FromRecording(definition, true, actor.WeaponItemId, actor.WeaponTemplate);
                // For recorded appearances every cosmetic is enabled, so the kit opens with all
                // recorded gear shown.
                if (!DriverAppearanceData.IsCustom(definition))
                    foreach (OccupantCosmetic cosmetic
                        in _wardrobeDraft.Cosmetics ?? Array.Empty<OccupantCosmetic>())
                        cosmetic.Enabled = true;
                // The cosmetic matching the actor's weapon template is moved out of Cosmetics into
                // CapturedWeapon, unless one is already set, so it is not also listed as worn
                // gear.
                if (!DriverAppearanceData.IsCustom(definition) && !string.IsNullOrEmpty(actor.WeaponTemplate))
                {
                    OccupantCosmetic held = _wardrobeDraft.Cosmetics?.FirstOrDefault(c => c.Template == actor.WeaponTemplate);
                    if (held != null)
                    {
                        if (_wardrobeDraft.CapturedWeapon == null) _wardrobeDraft.CapturedWeapon = held.Copy();
                        _wardrobeDraft.Cosmetics = _wardrobeDraft.Cosmetics.Where(c => c != held).ToArray();
                    }
                }
                // A snapshot of the draft before edits, kept apart from the live draft.
                _wardrobeOriginalDraft = _wardrobeDraft.Copy();
                _wardrobeCatalog = DriverAppearanceCatalog.Load();
                // Playback stops so the actor stays still while its kit is edited.
                _animatorPlaying = false; StopPlayback(false);
                _wardrobeWindow = BuildEditorModal("Actor wardrobe", new Vector2(860, 586), "KIT / " + actor.Name, CloseWardrobe, out _wardrobeCard, true);
                // Each row takes a label, a vertical offset, a factory for the options, a getter
                // for the current label and a column, 0 or 1. Options are filtered by the draft's
                // side.
                AddWardrobeChoice("Face", 52, () => _wardrobeCatalog.Faces.Where(p => p.Side == _wardrobeDraft.Side)
                    .Select(p => Choice(p.Label, () => _wardrobeDraft.Head = p.Id)),
                    () => _wardrobeCatalog.Faces.FirstOrDefault(p => p.Id == _wardrobeDraft.Head)?.Label ?? "Current face", 0);
                // Picking a top also calls MatchClothes on the draft.
                AddWardrobeChoice("Top", 94, () => _wardrobeCatalog.Tops.Where(p => p.Side == _wardrobeDraft.Side)
                    .Select(p => Choice(p.Label, () => {
                        _wardrobeDraft.Top = p.Body; _wardrobeCatalog.MatchClothes(_wardrobeDraft);})),
                    () => _wardrobeCatalog.Tops.FirstOrDefault(p => p.Body == _wardrobeDraft.Top)?.Label ?? "Current top", 0);
                AddWardrobeChoice("Bottom", 136, () => _wardrobeCatalog.Bottoms.Where(p => p.Side == _wardrobeDraft.Side)
                    .Select(p => Choice(p.Label, () => _wardrobeDraft.Bottom = p.Body)),
                    () => _wardrobeCatalog.Bottoms.FirstOrDefault(p => p.Body == _wardrobeDraft.Bottom)?.Label ?? "Current bottom", 0);
                // First-column gear rows start at 186 and step by 40, so the second slot sits at
                // 226; "None" is always the first option.
                for (int index = 0; index < OccupantCosmetics.Slots.Length; index++)
                {
                    string slot = OccupantCosmetics.Slots[index];
                    AddWardrobeChoice(
                        OccupantCosmetics.Labels[index],
                        186 + index * 40,
                        () => new[] { Choice("None", () => SetWardrobeGear(slot, null)) }
                            .Concat(OccupantGearCatalog.All.Where(p => p.Item.Slot == slot)
                            .Select(p => Choice(p.Name, () => SetWardrobeGear(slot, p.Item)))),
                        () => WardrobeGearName(_wardrobeDraft.Cosmetics?.FirstOrDefault(c => c.Slot == slot)), 0);
                }
                // Slot names and row labels are paired by index. Rows step by 42 from 52, so the
                // sixth row sits at 262.
                string[] worn = { "Backpack", "ArmBand", "FirstPrimaryWeapon", "SecondPrimaryWeapon", "Holster", "Scabbard" };
                string[] heldRows = { "Backpack", "Armband", "Primary sling", "Second sling", "Holster", "Scabbard" };
                for (int index = 0; index < worn.Length; index++)
                {
                    string slot = worn[index];
                    AddWardrobeChoice(heldRows[index], 52 + index * 42,
                        () => new[] { Choice("None", () => SetWardrobeGear(slot, null)) }
                            .Concat(WardrobeExtraGear(slot).Select(
                                p => Choice(p.Name, () => SetWardrobeGear(slot, p.Item)))),
                        () => WardrobeGearName(_wardrobeDraft.Cosmetics?.FirstOrDefault(c => c.Slot == slot)), 1);
                }
                // Either choice marks the weapon as changed. "Current item" shows only while no
                // held item is set, nothing has changed and the actor has a weapon template.
                AddWardrobeChoice("Held item", 326, () => new[] { Choice("None", () => {
                        _wardrobeDraft.HeldItem = null; _wardrobeWeaponChanged = true;})}
                    .Concat(PassengerItemCatalog.All.Select(p => Choice(p.Name, () => {
                        _wardrobeDraft.HeldItem = p.Copy(); _wardrobeWeaponChanged = true;}))),
                    () => _wardrobeDraft.HeldItem?.Name ?? (_wardrobeWeaponChanged || string.IsNullOrEmpty(
                        actor.WeaponTemplate) ? "None" : "Current item"), 1);
                AddWardrobeChoice("Faceshield", 368, () => new[] {
                    Choice("Lowered", () => _wardrobeDraft.FaceShieldRaised = false),
                    Choice("Raised", () => _wardrobeDraft.FaceShieldRaised = true)},
                    () => _wardrobeDraft.FaceShieldRaised ? "Raised" : "Lowered", 1);
                Text("Wardrobe guidance", _wardrobeCard, "Changes apply together. Existing poses, animation and attachments stay with this actor.",
                    11, FontStyle.Normal, Muted, 18f, 474, 824f, 58f);
                Button(_wardrobeCard, "Cancel", 18f, 536, 180f, 32f, CloseWardrobe, false, true);
                Button(_wardrobeCard, "Apply kit", 612f, 536, 230f, 32f, ApplyPoseWardrobe, false, true);
                // Moving the window to the last sibling draws it above the rest of the UI.
                _wardrobeWindow.SetAsLastSibling();
            }
            catch (Exception exception) { CloseWardrobe(); ShowEditorNotification("Kit: " + exception.Message, true); }
        }
    }
}
