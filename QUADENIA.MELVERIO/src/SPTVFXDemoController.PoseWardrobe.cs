/*
 * Lets the user edit a pose actor's kit (wardrobe), loads the game's native body animation clips,
 * and samples a chosen clip onto an actor's authored pose. Wardrobe buttons open choice menus
 * whose actions change `_wardrobeDraft`. `ApplyPoseWardrobe` then builds or reuses an actor
 * visual, swaps the project's actor in place, and calls `FitWardrobeWeapon` to mount any held item
 * on a palm bone and copy that mount into every pose key. The catalog loader and
 * `CleanupPoseAnimationCatalog` share `_poseCatalogGeneration`, so a load that finishes after
 * cleanup changes no state. `ApplyPoseAnimation` builds one manually driven `PlayableGraph` per
 * visual, samples it at the playhead, and layers only the authored-pose delta on top.
 */
namespace QUADENIA.MELVERIO;

using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EFT;
using EFT.InventoryLogic;
using Comfort.Common;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

public sealed partial class SPTVFXDemoController : MonoBehaviour
{
    /// <summary>
    /// Pose state being edited for the actor whose id is in `_poseActorId`. `FitWardrobeWeapon`
    /// rewrites its weapon fields when that actor's kit changes.
    /// </summary>
    private DemoActorPoseState _poseDraft;

    /// <summary>
    /// Places a caption and a menu button in `_wardrobeCard`. Each column shifts x by 422, so
    /// column 1 puts the caption at x=440 and the button at x=542. `choices` and `label` are
    /// delegates that run on every click and selection, so the menu and button text follow the
    /// current draft.
    /// </summary>
    private void AddWardrobeChoice(
        string name,
        float y,
        Func<IEnumerable<KeyValuePair<string, Action>>> choices,
        Func<string> label,
        int column = 0)
    {
        var x = 18f + column * 422f;
        Text(name, _wardrobeCard, name, 12, FontStyle.Normal, TextColor, x, y, 100f, 32f);
        // Declared before assignment so the click lambda can capture the button and rewrite its
        // own label later.
        Button button = null!;
        button = Button(_wardrobeCard, label(), x + 102f, y, 300f, 32f, () =>
        {
            // Clicks are ignored while a kit apply is running.
            if (_wardrobeBusy) return;
            SPTVFXChoiceMenu.Show((RectTransform)button.transform, _font, choices()
                .Select(c => Choice(c.Key, () =>
                {
                    // Runs the chosen action first, then re-reads `label()`, so the button shows
                    // the value that action just set.
                    c.Value();
                    button.GetComponentInChildren<TextMeshProUGUI>().text = label();
                })));
        });
    }

    /// <summary>
    /// Returns "None" for a null item. Otherwise it uses the catalog name of the entry matching
    /// both slot and template, and falls back to the localized "&lt;template&gt; Name" key.
    /// </summary>
    private static string WardrobeGearName(OccupantCosmetic? item)
    {
        if (item == null) return "None";
        var known = OccupantGearCatalog.All.FirstOrDefault(c =>
            c.Item.Slot == item.Slot && c.Item.Template == item.Template);
        return known?.Name ?? (item.Template + " Name").Localized();
    }

    /// <summary>
    /// Lazy iterator of gear offered for a slot. Backpack and ArmBand list item-factory templates
    /// of the matching template type that have a non-empty prefab path; a missing factory or
    /// template table yields nothing. Every other slot filters the passenger catalog: Holster takes
    /// Pistol grips, Scabbard takes entries whose template creates a `Knife`, and any other slot
    /// takes Rifle grips.
    /// </summary>
    private static IEnumerable<OccupantGearChoice> WardrobeExtraGear(string slot)
    {
        if (slot == "Backpack" || slot == "ArmBand")
        {
            var factory = Singleton<ItemFactory>.Instance;
            if (factory?.ItemTemplates == null) yield break;
            foreach (var pair in factory.ItemTemplates.Where(p =>
                !string.IsNullOrEmpty(p.Value.Prefab?.path) &&
                (slot == "Backpack"
                    ? p.Value is BackpackTemplate
                    : p.Value is ArmBandTemplate)))
            {
                yield return new OccupantGearChoice
                {
                    Name = ((string)pair.Key + " Name").Localized(),
                    Item = new OccupantCosmetic { Slot = slot, Template = (string)pair.Key },
                };
            }
            yield break;
        }
        foreach (var item in PassengerItemCatalog.All.Where(p =>
            slot == "Holster" ? p.Grip == "Pistol" :
            slot == "Scabbard" ? p.Item.Template != null &&
                Singleton<ItemFactory>.Instance?.CreateItem((string)MongoID.Generate(true), p.Item.Template, null) is Knife :
            p.Grip == "Rifle"))
        {
            yield return new OccupantGearChoice
            {
                Name = item.Name,
                Item = ToOccupantCosmetic(item.Item, slot),
            };
        }
    }

    /// <summary>
    /// Removes every cosmetic in `slot`, then adds a copy of `item`; null just clears the slot. The
    /// kept entries are rebuilt from `Copy()` results as well. `GearInitialized` is set whether or
    /// not anything was added.
    /// </summary>
    private void SetWardrobeGear(string slot, OccupantCosmetic? item)
    {
        var cosmetics = (_wardrobeDraft.Cosmetics ?? Array.Empty<OccupantCosmetic>())
            .Where(c => c.Slot != slot)
            .Select(c => c.Copy())
            .ToList();
        if (item != null) cosmetics.Add(item.Copy());
        _wardrobeDraft.Cosmetics = cosmetics.ToArray();
        _wardrobeDraft.GearInitialized = true;
    }

    /// <summary>
    /// `async void`, so exceptions are caught here and shown as a notification. `_wardrobeBusy` and
    /// `_poseActorLoadBusy` both block re-entry.
    /// </summary>
    private async void ApplyPoseWardrobe()
    {
        if (_wardrobeBusy || _poseActorLoadBusy) return;
        var project = _project;
        var previous = _wardrobeActor;
        SPTVFXDemoController.PoseActorVisual visual = new SPTVFXDemoController.PoseActorVisual();
        var installed = false;
        // Reuses the existing visual only if the weapon is unchanged, the appearance differs at
        // most in face-shield state, and a visual already exists for this actor id.
        var reuseVisual = !_wardrobeWeaponChanged &&
            WardrobeVisualUnchanged(_wardrobeOriginalDraft, _wardrobeDraft) &&
            _poseActorVisuals.ContainsKey(previous.Id);
        if (reuseVisual) visual = _poseActorVisuals[previous.Id];
        // Both flags stay set across the await, so no second apply or actor load starts meanwhile.
        _wardrobeBusy = _poseActorLoadBusy = true;
        try
        {
            // Edits a copy; `previous` stays in the project until install succeeds, so a failure
            // or a stale result leaves the project untouched.
            var actor = previous.Copy();
            actor.Appearance = DriverAppearanceData.Definition(_wardrobeDraft, previous.SourceActorId);
            // A changed held item drops the old weapon template, id and parts. `ShowWeapon`
            // follows whether the draft now holds an item.
            if (_wardrobeWeaponChanged)
            {
                actor.WeaponTemplate = null;
                actor.WeaponItemId = null;
                actor.ShowWeapon = _wardrobeDraft.HeldItem != null;
                actor.WeaponParts.Clear();
            }
            if (!reuseVisual)
            {
                await BuildPoseActorVisual(actor, project, visual, _poseActorCancellation!.Token);
            }
            // After the await, stops if the project was switched or the actor was removed.
            // `installed` stays false, so `finally` releases the newly built visual.
            if (!ReferenceEquals(_project, project) || !project.PoseActors.Contains(previous)) return;
            // Uses the world editor's driver history when it accepts the entry; otherwise pushes a
            // timeline undo snapshot.
            if (!SPTVFXWorldEditorController.BeginDriverHistory("Change actor kit"))
                PushTimelineUndoState("Change actor kit", true);
            RestoreActorAttachments();
            RestoreActorPoseBase();
            if (_wardrobeWeaponChanged) FitWardrobeWeapon(actor, visual);
            // Releases the visual being replaced, but not when it is the very object being reused.
            if (_poseActorVisuals.TryGetValue(actor.Id, out var replaced) && !ReferenceEquals(replaced, visual))
                ReleasePoseActorVisual(replaced);
            // A reused visual points at the new actor record and takes the face-shield flag, the
            // only difference `WardrobeVisualUnchanged` allows.
            if (reuseVisual)
            {
                visual.SourceDescriptor = actor;
                visual.SourceSignature = PoseActorVisualSource(actor);
                visual.Actor.FaceShieldRaised = _wardrobeDraft.FaceShieldRaised;
                ApplyAuthoredFaceShields(visual.Actor);
            }
            _poseActorVisuals[actor.Id] = visual;
            // Replaces the actor at the same index so actor order is kept.
            project.PoseActors[project.PoseActors.IndexOf(previous)] = actor;
            // Drops this id's cached restore, load failure and driver rig so they are rebuilt for
            // the new kit.
            _poseRestores.Remove(actor.Id);
            _poseActorLoadFailures.Remove(actor.Id);
            _vehicleDriverRigs.Remove(actor.Id);
            installed = true;
            _poseVisualsDirty = true;
            MarkProjectEdited();
            ApplyReplayWorldFrame();
            RefreshAll();
            ShowEditorNotification("Actor kit updated.", false);
        }
        catch (Exception ex)
        {
            ShowEditorNotification("Kit: " + ex.Message, true);
        }
        finally
        {
            // A visual built but not installed is released here. A reused one still belongs to
            // `_poseActorVisuals`, so it is kept. The wardrobe closes only on success.
            if (!installed && !reuseVisual) ReleasePoseActorVisual(visual);
            _wardrobeBusy = _poseActorLoadBusy = false;
            if (installed) CloseWardrobe();
        }
    }

    /// <summary>
    /// Returns false when either side is null, forcing a rebuild. Otherwise it compares JSON of
    /// copies with `FaceShieldRaised` forced false on both, so toggling only the face shield counts
    /// as unchanged. The inputs themselves are not altered.
    /// </summary>
    internal static bool WardrobeVisualUnchanged(DriverAppearance? before, DriverAppearance? after)
    {
        if (before == null || after == null) return false;
        DriverAppearance a = before.Copy();
        DriverAppearance b = after.Copy();
        a.FaceShieldRaised = b.FaceShieldRaised = false;
        return JsonConvert.SerializeObject(a) == JsonConvert.SerializeObject(b);
    }

    /// <summary>
    /// Picks the longest bounds axis, preferring y, then z, on ties. Size (0.1, 0.3, 0.05) gives y;
    /// (0.4, 0.1, 0.4) gives z. The root is turned so the palm frame cancels the expected hand
    /// frame, then the authored Euler rotation is applied, then that longest axis is aligned with
    /// up.
    /// </summary>
    private static void FitWardrobeProp(
        Transform root, Transform hand, Bounds bounds, PassengerHeldItem definition, float bodyScale)
    {
        var size = bounds.size;
        var axis = size.y >= size.x && size.y >= size.z ? 1 : (size.z >= size.x ? 2 : 0);
        var direction = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
        var left = definition.LeftHand;
        var side = left ? -1f : 1f;
        var expected = Quaternion.LookRotation(left ? Vector3.up : Vector3.down, left ? Vector3.left : Vector3.right);
        var orientation = hand.rotation * Quaternion.Inverse(expected);
        root.rotation = orientation * Quaternion.Euler((Vector3)definition.Rotation) *
            Quaternion.FromToRotation(direction, Vector3.up);

        // Clearance is half the smaller cross-axis size, capped at 0.07, scaled by |bodyScale| and
        // signed by hand. Cross sizes 0.04 and 0.2 on a left hand give -0.02. The target shifts by
        // -clearance along the hand's right, plus the authored offset scaled the same way.
        var crossA = (axis + 1) % 3;
        var crossB = (axis + 2) % 3;
        var clearance = side * Mathf.Min(0.07f, Mathf.Min(size[crossA], size[crossB]) * 0.5f) * Mathf.Abs(bodyScale);
        var target = hand.TransformPoint(VehicleDriverData.HandContact) +
            orientation * (Vector3.right * (-clearance) + (Vector3)definition.Offset * Mathf.Abs(bodyScale));
        // Moves the root so the root-local bounds centre lands exactly on the target.
        root.position += target - root.TransformPoint(bounds.center);
    }

    /// <summary>
    /// Computes the weapon mount on `BasePose`. `Bind` then copies its six weapon fields into every
    /// key of the actor's pose track and into `_poseDraft` when this actor is selected, so all
    /// poses share the new mount.
    /// </summary>
    private void FitWardrobeWeapon(DemoPoseActor actor, PoseActorVisual visual)
    {
        var initial = actor.BasePose;
        void Bind(DemoActorPoseState target)
        {
            if (target == null) return;
            target.WeaponKey = initial.WeaponKey;
            target.WeaponAtMount = initial.WeaponAtMount;
            target.WeaponBonePath = initial.WeaponBonePath;
            target.WeaponVisualAnchor = initial.WeaponVisualAnchor;
            target.WeaponPosition = initial.WeaponPosition;
            target.WeaponRotation = initial.WeaponRotation;
        }
        // With no weapon, only `WeaponKey` is cleared; the other base-pose weapon fields keep
        // their values and are still copied by `Bind`.
        initial.WeaponKey = visual.Actor.Weapon != null ? "passenger-item" : null;
        if (visual.Actor.Weapon != null)
        {
            var definition = DriverAppearanceData.Read(actor.Appearance)?.HeldItem;
            // Only Prop grips may use the left palm; every other grip mounts on the right palm.
            var prop = definition?.Grip == "Prop";
            var leftHand = prop && definition!.LeftHand;
            // If no bone maps to the wanted palm, the default pair has a null value and no mount
            // fields are set.
            var bone = visual.Actor.BoneMap.FirstOrDefault(pair =>
                ActorAnimationData.BoneId(pair.Key) == (leftHand ? "lpalm" : "rpalm"));
            var hand = bone.Value;
            if (hand != null)
            {
                var weaponTransform = visual.Actor.Weapon.transform;
                if (prop)
                {
                    FitWardrobeProp(weaponTransform, hand, WardrobePropBounds(weaponTransform),
                        definition!, visual.Actor.Proxy.transform.lossyScale.x);
                }
                else
                {
                    // Non-prop items keep their offset from the original right-hand equipment
                    // transform: the new rotation is hand × source⁻¹ × weapon, and the same
                    // source-to-hand shift is added to the position. Without a source, the weapon
                    // takes the hand's rotation and position exactly.
                    var source = visual.AnimatorEquipment["original"].Right;
                    weaponTransform.rotation = hand.rotation * (source == null ? Quaternion.identity :
                        Quaternion.Inverse(Quaternion.Inverse(weaponTransform.rotation) * source.rotation));
                    weaponTransform.position += hand.position -
                        (source == null ? weaponTransform.position : source.position);
                }
                initial.WeaponAtMount = true;
                initial.WeaponBonePath = bone.Key;
                initial.WeaponVisualAnchor = false;
                // Stored in hand-local space together with the bone path, so playback can
                // re-attach the weapon to that bone.
                initial.WeaponPosition = (DemoVector3)hand.InverseTransformPoint(weaponTransform.position);
                initial.WeaponRotation = (DemoQuaternion)(Quaternion.Inverse(hand.rotation) * weaponTransform.rotation);
            }
        }
        var track = ActorPoseTrack(actor.Id);
        if (track?.Keys != null) foreach (var key in track.Keys) Bind(key.ActorPose!);
        if (_poseActorId == actor.Id) Bind(_poseDraft);
    }

    /// <summary>
    /// Builds root-local bounds from the 8 corners of each renderer's box, inactive children
    /// included. Mesh bounds are local to the renderer and go through its transform; renderer
    /// bounds are already world space. Corner bits give signs, so i=5 gives (+x, -y, +z). With no
    /// renderers, the result is an empty `Bounds` at the origin.
    /// </summary>
    private static Bounds WardrobePropBounds(Transform root)
    {
        var first = true;
        var bounds = new Bounds();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            var local = mesh != null ? mesh.bounds : renderer.bounds;
            for (var i = 0; i < 8; i++)
            {
                var point = local.center + Vector3.Scale(local.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                point = root.InverseTransformPoint(mesh != null
                    ? renderer.transform.TransformPoint(point) : point);
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Fire-and-forget entry point for synchronous callers.
    /// </summary>
    private async void LoadPoseAnimationCatalog() => await LoadPoseAnimationCatalogAsync();

    /// <summary>
    /// Returns early while loading, once clips exist, or before the replay world is ready. The
    /// generation snapshot lets a load that completes after `CleanupPoseAnimationCatalog` skip
    /// every status and flag update.
    /// </summary>
    private async Task LoadPoseAnimationCatalogAsync()
    {
        if (_poseCatalogLoading || _poseClips.Count > 0 || !_replayWorldReady) return;
        if (!CanLoadPoseActor(out var reason))
        {
            _poseCatalogStatus = reason;
            return;
        }
        _poseCatalogLoading = true;
        _poseCatalogStatus = "Loading body animation library...";
        var generation = _poseCatalogGeneration;
        var token = _poseActorCancellation!.Token;
        IDisposable? lease = null;
        try
        {
            var assets = Singleton<Diz.Resources.IEasyAssets>.Instance;
            var keeperRequest = assets.Retain(
                new[] { "assets/content/characters/controllers/player_anim_controller.bundle" },
                null, token);
            // The bundle retain is disposed in `finally` unless ownership has moved to
            // `_poseClipRetain` on success.
            lease = keeperRequest as IDisposable;
            await keeperRequest.LoadBundles();
            token.ThrowIfCancellationRequested();
            // Cleanup ran during the bundle load, so the results are discarded; `finally` still
            // disposes the lease.
            if (generation != _poseCatalogGeneration) return;
            var keeper = assets.GetAsset<AnimationSystem.RootMotionTable.CharacterClipsKeeper>(
                InGameBundles.PLAYER_ANIMATION_CLIPS_KEEPER);
            if (keeper?.Clips == null || keeper.Clips.Length == 0)
                throw new InvalidOperationException("No native body clips in this game build.");
            var first = keeper.Clips[0].clips;
            var seen = new HashSet<AnimationClip>();
            // Reads only the keeper's first entry. It skips null, legacy, zero-length and
            // already-seen clips, and stops at 2048 clips. "Idle_Low" becomes id "body/Idle_Low"
            // with label "Idle Low".
            if (first != null) for (var i = 0; i < first.Length && _poseClips.Count < 2048; i++)
            {
                var clip = first[i].clip;
                if (clip == null || clip.legacy || clip.length <= 0f || !seen.Add(clip)) continue;
                var descriptor = new PoseClip
                {
                    Id = "body/" + clip.name,
                    Label = clip.name.Replace('_', ' '),
                    Clip = clip,
                };
                // Distinct clips with the same name share an id; only the first one is kept.
                if (descriptor.Id.Length <= 512 &&
                    !_poseClipsById.ContainsKey(descriptor.Id))
                {
                    _poseClips.Add(descriptor);
                    _poseClipsById.Add(descriptor.Id, descriptor);
                }
            }
            if (_poseClips.Count == 0) throw new InvalidOperationException("Native base layer contains no usable clips.");
            _poseClips.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            // Hands the retain to the field and nulls the local, so `finally` does not release the
            // bundle the clips depend on.
            _poseClipRetain = lease;
            lease = null;
            _poseCatalogStatus = _poseClips.Count + " native body presets. Search idle, walk, run or crouch.";
            // Clears earlier failures, including the "library" marker, so actors that failed
            // before are sampled again.
            _poseAnimationFailures.Clear();
            DemoLog("pose animation catalog | native base-layer clips=" + _poseClips.Count);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (generation == _poseCatalogGeneration)
            {
                _poseCatalogStatus = "Animation library unavailable. Press Load to retry.";
                DemoWarn("pose animation library: " + ex.Message);
            }
        }
        finally
        {
            lease?.Dispose();
            if (generation == _poseCatalogGeneration)
            {
                _poseCatalogLoading = false;
                RefreshPoseAnimationPanel();
                RefreshAnimatorNativePresets();
            }
        }
    }

    /// <summary>
    /// Bumping the generation orphans any load in flight. The retained bundle is released and all
    /// clip and failure state is reset.
    /// </summary>
    private void CleanupPoseAnimationCatalog()
    {
        _poseCatalogGeneration++;
        _poseCatalogLoading = false;
        _poseClips.Clear();
        _poseClipsById.Clear();
        _poseAnimationFailures.Clear();
        _poseClipRetain?.Dispose();
        _poseClipRetain = null;
        _poseCatalogStatus = "Load native body animations to browse presets.";
    }

    /// <summary>
    /// Runs per frame. `t` blends this pose toward `next`.
    /// </summary>
    private void ApplyPoseAnimation(
        PoseActorVisual visual, DemoPoseActor definition, DemoActorPoseState state,
        DemoActorPoseState next, float t, bool trackEnabled)
    {
        var anim = definition.Animation;
        if ((anim?.Enabled != true) || !trackEnabled || !state.Visible)
        {
            // Tear down the dedicated Animator graph. The pose keeps only its
            // authored fallback bones while hidden/disabled.
            visual.Animation?.Dispose();
            visual.Animation = null;
            return;
        }
        // Unknown clip id: if the library is empty and idle, the "library" marker is set and a
        // load starts once. The actor keeps its authored bones for now.
        if (!_poseClipsById.TryGetValue(anim.Clip, out var clipInfo))
        {
            if (_poseClips.Count == 0 && !_poseCatalogLoading &&
                !_poseAnimationFailures.Contains("library"))
            {
                _poseAnimationFailures.Add("library");
                LoadPoseAnimationCatalog();
            }
            return;
        }
        var actor = visual.Actor;
        try
        {
            // A changed clip rebuilds the graph.
            if (visual.Animation != null && visual.Animation.Clip != clipInfo.Id)
            {
                visual.Animation.Dispose();
                visual.Animation = null;
            }
            // An actor that failed before stays on its authored pose until the failures are
            // cleared.
            if (_poseAnimationFailures.Contains(definition.Id)) return;
            if (visual.Animation == null)
            {
                // Only an animator on the `$ROOT` bone or one of its ancestors qualifies. If
                // `$ROOT` is missing, the lookup fails and the throw records a failure.
                actor.BoneMap.TryGetValue("$ROOT", out var skeleton);
                var animator = actor.Proxy
                    .GetComponentsInChildren<Animator>(true)
                    .FirstOrDefault(candidate =>
                        skeleton != null &&
                        (candidate.transform == skeleton || skeleton.IsChildOf(candidate.transform)));
                if (animator == null) throw new InvalidOperationException("Body animation output is missing.");
                visual.Animation = new PoseAnimationPlayer { Animator = animator, Clip = clipInfo.Id };
                var player = visual.Animation;
                // The proxy is an authored puppet. Do not attach the generic
                // player/NPC root controller or its clips' starting bone pose;
                // evaluate only the chosen clip on top of "Actor base".
                animator.runtimeAnimatorController = null;
                animator.applyRootMotion = false;
                animator.fireEvents = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.enabled = true;
                player.Graph = PlayableGraph.Create("SPTVFX Pose " + definition.Id);
                // Manual update with speed 0 means the clip advances only through
                // `SetTime`/`Evaluate` below, so the timeline playhead alone decides the sampled
                // frame.
                player.Graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                player.Playable = AnimationClipPlayable.Create(player.Graph, clipInfo.Clip);
                player.Playable.SetApplyFootIK(false);
                player.Playable.SetApplyPlayableIK(false);
                player.Playable.SetSpeed(0d);
                AnimationPlayableOutput.Create(player.Graph, "Body", animator).SetSourcePlayable(player.Playable);
                player.Graph.Play();
            }
            var animation = visual.Animation;
            var animatorTransform = animation.Animator.transform;
            // The animator's local transform is saved here and restored after evaluation, so the
            // clip never moves the animator object.
            var rootPositionBefore = animatorTransform.localPosition;
            var rootRotationBefore = animatorTransform.localRotation;
            var rootScaleBefore = animatorTransform.localScale;
            // The clip time comes from `PoseAnimationData.SampleTime` using the playhead, the
            // start, speed and offset settings, the clip length and the loop flag.
            animation.Playable.SetTime(PoseAnimationData.SampleTime(
                _playhead, anim.Start, anim.Speed, anim.Offset, clipInfo.Clip.length, anim.Loop));
            animation.Graph.Evaluate();
            animatorTransform.localPosition = rootPositionBefore;
            animatorTransform.localRotation = rootRotationBefore;
            animatorTransform.localScale = rootScaleBefore;
            // Bones missing from the actor's bone map or from the reference pose are left as the
            // clip sampled them.
            var reference = anim.ReferencePose.BoneLookup();
            var currentBones = next.BoneLookup();
            foreach (var bone in state.Bones)
            {
                if (!actor.BoneMap.TryGetValue(bone.Path, out var transform) || transform == null ||
                    !reference.TryGetValue(bone.Path, out var referenceBone)) continue;
                if (bone.Path == "$ROOT")
                {
                    // The body layer owns absolute actor placement.
                    transform.localPosition = (Vector3)bone.Position;
                    transform.localRotation = (Quaternion)bone.Rotation;
                    continue;
                }
                // When `next` lacks a bone, this pose's own rotation is used. If the blended
                // authored rotation equals the reference, the delta is identity and the clip's
                // rotation shows unchanged.
                var current = currentBones.TryGetValue(bone.Path, out var currentBone) ? currentBone : bone;
                // Apply only the render-sample-to-base delta.
                var delta = Quaternion.Inverse(SafePoseRotation((Quaternion)referenceBone.Rotation)) *
                    SlerpPoseRotation((Quaternion)bone.Rotation, (Quaternion)current.Rotation, t);
                transform.localRotation *= delta;
            }
            // Grounding runs after all bone rotations are applied.
            if (state.Grounded) GroundPoseActor(actor);
        }
        catch (Exception ex)
        {
            visual.Animation?.Dispose();
            visual.Animation = null;
            _poseAnimationFailures.Add(definition.Id);
            DemoWarn("pose animation stopped safely | " + definition.Name + " | " + ex.Message);
            ShowEditorNotification("Could not sample this animation. Saved pose preserved. Try another preset.", true);
        }
    }

    private static Transform PoseWeaponVisualAnchor(GameObject weapon)
    {
        // Pose presets describe the alignment helper, not a mutable mesh child.
        return weapon.GetComponentInChildren<WeaponPrefab>(true)?.transform ?? weapon.transform;
    }

    /// <summary>
    /// Snapshots each weapon part's local position, rotation, scale and `activeSelf`. Returns an
    /// empty list for a null actor or weapon.
    /// </summary>
    private static List<DemoBonePose> CapturePoseWeaponParts(ReplayActor? actor)
    {
        var result = new List<DemoBonePose>();
        if (actor?.Weapon == null) return result;
        foreach (var part in BuildReplayWeaponTransformMap(actor.Weapon))
        {
            result.Add(new DemoBonePose
            {
                Path = part.Key,
                LocalPosition = (DemoVector3)part.Value.localPosition,
                LocalRotation = (DemoQuaternion)part.Value.localRotation,
                LocalScale = (DemoVector3)part.Value.localScale,
                HasScale = true,
                HasActiveState = true,
                Active = part.Value.gameObject.activeSelf,
            });
        }
        return result;
    }

    /// <summary>
    /// Requires `actor.Weapon`. Without an anchor, the weapon root is placed at the reference-local
    /// position and rotation. With an anchor, the whole weapon is moved so the anchor itself lands
    /// there.
    /// </summary>
    private static void AlignPoseWeapon(
        ReplayActor actor, Transform reference, Vector3 position, Quaternion rotation, bool visualAnchor)
    {
        var weapon = actor.Weapon!.transform;
        if (!visualAnchor)
        {
            weapon.SetPositionAndRotation(
                reference.TransformPoint(position), reference.rotation * rotation);
            return;
        }

        var key = actor.ActiveWeaponKey ?? "pose-weapon";
        // Resolves and caches the anchor per weapon key, falling back to "pose-weapon". A cached
        // anchor that compares null is resolved again.
        if (!actor.WeaponVisualAnchors.TryGetValue(key, out var anchor) || anchor == null)
        {
            anchor = PoseWeaponVisualAnchor(actor.Weapon);
            actor.WeaponVisualAnchors[key] = anchor;
        }
        // Rotation comes first: the new root rotation is R × A⁻¹ × W, which leaves the anchor at
        // exactly R. The translation below then reads the anchor's updated position.
        weapon.rotation = reference.rotation * rotation *
            Quaternion.Inverse(anchor.rotation) * weapon.rotation;
        weapon.position += reference.TransformPoint(position) - anchor.position;
    }

    /// <summary>
    /// Collects lights, lens flares and native flares from both the proxy and the weapon, records
    /// which of them track native effects, then switches all of them off.
    /// </summary>
    private static void CachePoseEquipment(PoseActorVisual visual)
    {
        var actor = visual.Actor;
        visual.Lights = actor.Proxy.GetComponentsInChildren<Light>(true)
            .Concat(actor.Weapon?.GetComponentsInChildren<Light>(true) ?? Array.Empty<Light>())
            .ToArray();
        visual.Flares = actor.Proxy.GetComponentsInChildren<LensFlare>(true)
            .Concat(actor.Weapon?.GetComponentsInChildren<LensFlare>(true) ?? Array.Empty<LensFlare>())
            .ToArray();
        visual.NativeFlares = actor.Proxy.GetComponentsInChildren<MultiFlare.FlareLight>(true)
            .Concat(actor.Weapon?.GetComponentsInChildren<MultiFlare.FlareLight>(true) ?? Array.Empty<MultiFlare.FlareLight>())
            .ToArray();
        // Muzzle/flashlight lights are native effect sources, not arbitrary
        // authored lights. Disable a takeover exactly when they disable and
        // restore the base state when the original effect resumes.
        visual.LightEnabled = visual.Lights.Select(light =>
            light.enabled && light.GetComponentInParent<TacticalComboVisualController>() != null &&
            light.GetComponentInParent<LaserBeam>() == null).ToArray();
        visual.NativeFlareEnabled = visual.NativeFlares.Select(flare =>
            flare.GetComponentInParent<TacticalComboVisualController>() != null).ToArray();
        // Every collected source is disabled whatever its flag; the flags alone keep the initial
        // state.
        foreach (var light in visual.Lights) light.enabled = false;
        foreach (var flare in visual.Flares) flare.enabled = false;
        foreach (var flare in visual.NativeFlares) flare.enabled = false;
        visual.WeaponPartsMap = BuildReplayWeaponTransformMap(actor.Weapon);
    }
}
