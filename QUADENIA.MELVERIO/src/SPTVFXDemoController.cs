/*
 * Plays actor animation clips on replay actors: it loads and caches an equipment visual for each
 * clip identity, shows the one in use, samples prop and part channels, and bends arms toward
 * weapon grips and authored contacts with a two-bone solve. TryApplyActorAnimation picks one of
 * three paths: the editor preview, a timed clip, or a fallback that restores the original weapon.
 * ApplyAnimatorRig orders the per-frame work: early firing-hand contacts, then weapon and grips,
 * then the remaining contacts, then face shields. Equipment visuals live in
 * visual.AnimatorEquipment, keyed by AnimatorEquipmentId. PreloadActorAnimationEquipment fills it
 * ahead of playback and PruneAnimatorEquipment empties it. While the editor is open, the editor
 * fields replace the data of the clip being edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EFT;
using EFT.CameraControl;
using EFT.Communications;
using EFT.InventoryLogic;
using Newtonsoft.Json;
using TarkovIK;
using UnityEngine;
using Font = UnityEngine.Font;
namespace QUADENIA.MELVERIO {
  public sealed partial class SPTVFXDemoController : MonoBehaviour {
    private List<ActorAnimationContact> AnimatorContacts(ActorAnimationClip clip) {
      // While the editor is open on this very clip and holds pending hold contacts, those replace
      // the clip's own list; a null clip yields null.
      return _animatorOpen && clip == _animatorClip && _animatorPendingHoldContacts != null ?
        _animatorPendingHoldContacts : clip?.Contacts;
    }
    private ActorAnimationContact AnimatorContactAt(ActorAnimationClip clip, string joint, float frame) {
      var contacts = AnimatorContacts(clip);
      // A contact covers frames Start through End inclusive, including fractional frames up to
      // End+1; with Start 10 and End 20, frame 20.9 matches but 21 does not. If contacts on one
      // joint overlap, the first in the list wins.
      return contacts?.FirstOrDefault(c => c.Joint == joint && frame >= c.Start && frame < c.End + 1f);
    }
    private bool AnimatorContactOwnsHand(ActorAnimationClip clip, string joint, float frame, ActorAnimationKey weapon) {
      ActorAnimationContact c = AnimatorContactAt(clip, joint, frame);
      // The hand is taken from the weapon grip by any world-space contact (Space 0), or by a
      // weapon-relative one while the prop is shown and not held by this hand.
      return c != null && (c.Space == 0 || (weapon.Visible && !AnimatorPropCarriedBy(weapon, joint)));
    }
    private static Matrix4x4 AnimatorContactFrame(ReplayActor actor, ActorAnimationClip clip, float frame) {
      var root = clip.Channels.FirstOrDefault(c => c.Id == "@root");
      var key = new ActorAnimationKey();
      if (root != null) ActorAnimationData.Sample(root, frame, key);
      return actor.Proxy.transform.localToWorldMatrix * Matrix4x4.TRS(key.Position, key.Rotation, Vector3.one * key.Scale.X).inverse;
    }
    private void ApplyAnimatorRig(PoseActorVisual visual, ActorAnimationClip clip, float time, ActorAnimationKey weapon) {
      // For this rig, the passed weapon key is ignored and replaced by one captured from the
      // retargeted actor.
      if (clip.Rig == "humanoid-motion-v1") weapon = CaptureRetargetedWeapon(visual.Actor);
      // Converts seconds to clip frames, so 1.5 s at 30 fps gives frame 45.
      float frame = time * clip.Fps;
      // A wall-fixed prop contact is stronger than the holder's hand grip:
      // solve it before that hand is allowed to drive the limb.
      if (weapon.Mount != 1) ApplyAnimatorContacts(visual, clip, frame, weapon, true);
      // Weapon placement and hand grips run before the second contact pass, so non-firing contacts
      // get the final say on the limbs they drive.
      ApplyAnimatorWeapon(visual, clip, time, weapon);
      ApplyAnimatorContacts(visual, clip, frame, weapon, false);
      // Face shields are applied last, after every limb has reached its final pose.
      ApplyAuthoredFaceShields(visual.Actor);
    }
    private static void SolveAnimatorContact(ReplayActor actor, ActorAnimationContact c, Matrix4x4 reference, float weight) {
      // The end bone is found by matching each mapped bone's normalized id against the contact
      // joint; the wrist or ankle of the limb is the expected match.
      var joint = actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == c.Joint).Value;
      Transform up, lo;
      if (joint == null || !TryPoseLimb(joint, out up, out lo)) return;
      Vector3 target = reference.MultiplyPoint3x4(c.Position);
      Vector3 pole = reference.MultiplyPoint3x4(c.Pole);
      // Swings the pole around the upper-joint-to-target axis by Twist degrees, so a Twist of 90
      // turns the elbow or knee hint a quarter turn about that line.
      pole = up.position + Quaternion.AngleAxis(c.Twist, target - up.position) * (pole - up.position);
      Quaternion desired = reference.rotation * c.Rotation;
      // With zero weight the limb is left exactly as the animation posed it.
      if (weight <= 0f) return;
      // Local rest rotations are captured before solving, so the solved result can be blended back
      // toward them by weight.
      var upperRest = up.localRotation;
      var lowerRest = lo.localRotation;
      var foot = target;
      // The end rotation is fixed in world space before the parent bones move; otherwise it would
      // be carried along by them. With LockRotation set, it blends toward the authored rotation.
      Quaternion endRest = c.LockRotation ? Quaternion.Slerp(joint.rotation, desired, weight) : joint.rotation;
      if (!PoseLimbMath.Solve(up.position, lo.position, joint.position, foot, pole, out Vector3 upAim, out Vector3 loAim)) return;
      // Each bone turns by the smallest rotation from its current direction to its solved
      // direction. The lower bone is measured after the upper one has moved its children.
      up.rotation = Quaternion.FromToRotation(lo.position - up.position, upAim - up.position) * up.rotation;
      lo.rotation = Quaternion.FromToRotation(joint.position - lo.position, loAim - lo.position) * lo.rotation;
      var upAfter = up.localRotation;
      var loAfter = lo.localRotation;
      // Blending happens in local space, so a weight of 0.5 leaves each bone halfway between its
      // animated and solved rotation.
      up.localRotation = Quaternion.Slerp(upperRest, upAfter, weight);
      lo.localRotation = Quaternion.Slerp(lowerRest, loAfter, weight);
      joint.rotation = endRest;
    }
    // With firingHand set, only world-space (space 0) contacts of the hand that
    // carries the prop are solved; otherwise all other contacts. Space 1
    // contacts are placed relative to the shown weapon.
    private void ApplyAnimatorContacts(PoseActorVisual visual, ActorAnimationClip clip, float frame, ActorAnimationKey weapon, bool firingHand) {
      var contacts = AnimatorContacts(clip);
      if (contacts == null || contacts.Count == 0) return;
      var actor = visual.Actor;
      // The root-space frame is computed once and shared by every contact in this pass.
      var reference = AnimatorContactFrame(actor, clip, frame);
      foreach (var c in contacts) {
        // The editor's primary preview suppresses its active contact.
        if (_animatorOpen && clip == _animatorClip && c.Id == _animatorMutedContact) continue;
        // A contact is solved in the firing-hand pass only when it is world-space on the hand
        // carrying the prop; every other contact belongs to the normal pass.
        if ((AnimatorPropCarriedBy(weapon, c.Joint) && c.Space == 0) != firingHand) continue;
        // The weight is a per-frame blend factor, and contacts outside their active span come back
        // at or below zero.
        float weight = ActorAnimationPrecision.Weight(c, frame);
        if (weight <= 0f) continue;
        var space = reference;
        if (c.Space == 1) {
          // A weapon-relative contact needs an active weapon, and it is skipped on the hand
          // holding the prop, so a hand is never positioned relative to the prop it carries.
          if (actor.Weapon == null || !actor.Weapon.activeInHierarchy || AnimatorPropCarriedBy(weapon, c.Joint)) continue;
          space = actor.Weapon.transform.localToWorldMatrix;
        }
        SolveAnimatorContact(actor, c, space, weight);
      }
    }
    /// <summary>
    /// Every mode other than 2 shares the "original" identity. Mode 2 uses the JSON of the clip's
    /// equipment, memoized on the clip, so clips with identical equipment share one loaded visual.
    /// </summary>
    private static string AnimatorEquipmentId(ActorAnimationClip clip) => clip.EquipmentMode != 2 ? "original" : clip.EquipmentCacheKey ?? (clip.EquipmentCacheKey = JsonConvert.SerializeObject(clip.Equipment));
    /// <summary>
    /// Records the visual's grip markers, animatable parts with their rest state, and finger
    /// rotations. A null root yields a record with no markers and a null Root.
    /// </summary>
    private static AnimatorEquipmentVisual CacheAnimatorEquipment(GameObject root) {
      var result = new AnimatorEquipmentVisual { Root = root };
      if (root == null) return result;
      var transforms = root.GetComponentsInChildren<Transform>(true);
      // Dedicated IK markers are preferred; otherwise the palm bone found by name suffix serves as
      // the grip.
      result.Right = transforms.FirstOrDefault(t => t.name == "weapon_R_IK_marker") ??
        transforms.FirstOrDefault(t => t.name.EndsWith("HumanRPalm", StringComparison.Ordinal));
      result.Left = transforms.FirstOrDefault(t => t.name == "weapon_L_IK_marker") ??
        transforms.FirstOrDefault(t => t.name.EndsWith("HumanLPalm", StringComparison.Ordinal));
      // Rest values let RestoreAnimatorParts undo whatever a previous clip did to these parts.
      foreach (var p in BuildReplayWeaponTransformMap(root)) {
        result.Parts[p.Key] = p.Value;
        result.Rest[p.Key] = new ActorAnimationKey { Position = p.Value.localPosition, Rotation = p.Value.localRotation,
          Scale = p.Value.localScale, Visible = p.Value.gameObject.activeSelf };
      }
      foreach (var d in transforms.Where(t => t.name.Contains("Digit")))
        result.Fingers[ActorAnimationData.BoneId(d.name)] = d.localRotation;
      return result;
    }
    // Load every distinct equipment identity that can appear during playback.
    // Runtime playback only shows or hides already retained visuals.
    private async Task PreloadActorAnimationEquipment(
      PoseActorVisual visual,
      DemoPoseActor definition,
      CancellationToken token) {
      // The original weapon is always registered as "original", so clips that are not in mode 2
      // and the fallback path can find it.
      visual.AnimatorEquipment["original"] = CacheAnimatorEquipment(visual.OriginalWeapon);
      // A null clip list counts as empty. Loads run one at a time, and already cached identities
      // return at once.
      foreach (var placement in definition.AnimationClips ?? new List<ActorAnimationPlacement>())
        if (placement.Clip.EquipmentMode == 2)
          await LoadAnimatorEquipment(visual, definition, placement.Clip, token);
    }
    // Build the clip's weapon visual and fit a rifle's support-hand grip near
    // its fireport. Returns the cached visual if the identity was already loaded.
    private async Task<AnimatorEquipmentVisual> LoadAnimatorEquipment(
      PoseActorVisual visual,
      DemoPoseActor definition,
      ActorAnimationClip clip,
      CancellationToken token) {
      string id = AnimatorEquipmentId(clip);
      if (visual.AnimatorEquipment.TryGetValue(id, out var cached)) return cached;
      // The memory headroom check runs before any asset is requested, so a refusal leaves nothing
      // to clean up.
      if (!SPTVFXReplayVisibility.CaptureHeadroomAvailable())
        throw new InvalidOperationException("Not enough memory to load another weapon.");
      var retains = new List<IDisposable>();
      GameObject root = null;
      bool installed = false;
      try {
        // Without its own appearance, the actor borrows the appearance of the project actor named
        // by SourceActorId.
        var appearance = definition.Appearance ?? _project.Actors.FirstOrDefault(a =>
          a.Id == definition.SourceActorId);
        var mods = PassengerItemData.Create(clip.Equipment);
        root = await CreateRecordedWeaponGhost(
          null,
          appearance,
          visual.Actor.Proxy,
          null,
          clip.Equipment.Item.Template,
          retains,
          token,
          mods);
        // A cancellation or throw after the load falls through to the finally block, which
        // destroys the root and releases the retains.
        token.ThrowIfCancellationRequested();
        if (root == null) throw new InvalidOperationException("Weapon visual is unavailable.");
        DisablePoseActorSimulation(root);
        // The visual starts disabled and inert; ApplyAnimatorWeapon activates it only while a clip
        // shows it.
        root.SetActive(false);
        var result = CacheAnimatorEquipment(root);
        // Moves the rifle support hand under the fireport: X comes from the fireport, Y sits 4 cm
        // below it, and Z is capped 0.2 beyond the firing grip. With the right grip at z 0.1 and
        // the left marker at z 0.5, support lands at z 0.3.
        if (clip.Equipment.Grip == "Rifle" && result.Left != null && result.Right != null) {
          result.Support = root.transform.InverseTransformPoint(result.Left.position);
          var fireport = root.GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(t => t.name == "fireport");
          if (fireport != null) {
            var local = root.transform.InverseTransformPoint(fireport.position);
            result.Support.x = local.x;
            result.Support.y = local.y - 0.04f;
          }
          result.Support.z = Math.Min(result.Support.z,
            root.transform.InverseTransformPoint(result.Right.position).z + 0.2f);
          result.FittedSupport = true;
        }
        // Every grip type except Prop needs a firing-hand grip, because ApplyAnimatorWeapon
        // attaches the right hand to it.
        if (clip.Equipment.Grip != "Prop" && result.Right == null)
          throw new InvalidOperationException("Weapon has no firing-hand grip.");
        result.Retains.AddRange(retains);
        visual.AnimatorEquipment[id] = result;
        // From here the cache owns the root and its retains, so the finally block must not release
        // them.
        installed = true;
        return result;
      } finally {
        if (!installed) {
          if (root != null) UnityEngine.Object.Destroy(root);
          await ReleaseReplayAssetRetainsAfterDestroy(
            retains,
            new List<UnityEngine.Object> { root });
        }
      }
    }
    private static void ReleaseAnimatorEquipment(AnimatorEquipmentVisual equipment) {
      var root = equipment.Root;
      // The root is deactivated before Destroy, which only takes effect at the end of the frame.
      // The asset release then runs without being awaited.
      if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
      _ = ReleaseReplayAssetRetainsAfterDestroy(
        equipment.Retains,
        new List<UnityEngine.Object> { root });
    }
    // Release an item only when no clip of the selected actor still names its identity.
    private void PruneAnimatorEquipment() {
      var visual = AnimatorVisual;
      var definition = FindPoseActor(_poseActorId);
      // A missing definition keeps only "original" and releases every clip-specific item.
      if (visual == null) return;
      var used = new HashSet<string>(
        (definition?.AnimationClips ?? new List<ActorAnimationPlacement>())
          .Select(p => AnimatorEquipmentId(p.Clip)));
      used.Add("original");
      // Keys are copied first because entries are removed inside the loop.
      foreach (var id in visual.AnimatorEquipment.Keys.Where(id => !used.Contains(id)).ToArray()) {
        AnimatorEquipmentVisual equipment = visual.AnimatorEquipment[id];
        // An actor still pointing at a released root is switched back to its original weapon.
        if (visual.Actor.Weapon == equipment.Root) visual.Actor.Weapon = visual.OriginalWeapon;
        ReleaseAnimatorEquipment(equipment);
        visual.AnimatorEquipment.Remove(id);
      }
    }
    private bool TryApplyActorAnimation(
      PoseActorVisual visual,
      DemoPoseActor definition,
      DemoTimelineTrack track,
      DemoActorPoseState origin) {
      if (_animatorOpen && definition.Id == _poseActorId) {
        ApplyAuthoredActorPose(visual.Actor, _poseDraft, _poseDraft, 0f);
        // The editor frame is divided by Fps to give seconds, because ApplyAnimatorRig converts
        // back to frames.
        ApplyAnimatorRig(visual, _animatorClip, _animatorFrame / _animatorClip.Fps, _animatorWeaponDraft);
        _animatorRigAppliedInWorld = true;
        return true;
      }
      var enabled = track == null || track.Enabled;
      // A disabled track behaves as if no clip were placed at the playhead.
      ActorAnimationPlacement timedClip = enabled ? ActorAnimationData.At(definition.AnimationClips, _playhead) : null;
      if (timedClip == null || !ActorAnimationData.Compatible(timedClip.Clip, definition.Appearance)) {
        // Parts are restored only when a clip was being evaluated, which undoes that clip's part
        // channels on the original weapon.
        if (visual.AuthoredEvaluation != null && visual.AnimatorEquipment.TryGetValue("original", out var original))
          RestoreAnimatorParts(original);
        foreach (var equipment in visual.AnimatorEquipment.Values)
          if (equipment.Root != null && equipment.Root != visual.OriginalWeapon)
            equipment.Root.SetActive(false);
        visual.Actor.Weapon = visual.OriginalWeapon;
        visual.AuthoredEvaluation = null;
        visual.AuthoredSequence = null;
        return false;
      }
      // Seated actors return false here, so their clip is played by ApplySeatedActorAnimation
      // instead.
      if (VehicleSeatData.IsSeated(track?.ActorAttachment?.Kind)) return false;
      // Any earlier animation is disposed before the clip sequence takes over the actor.
      visual.Animation?.Dispose();
      visual.Animation = null;
      ApplyActorSequence(visual, definition, definition.BasePose, null, null);
      return true;
    }
    // Seated actors play their clip in the vehicle seat; only posed passengers
    // keep the base pose's placement, all others start from the seat origin.
    private bool ApplySeatedActorAnimation(string id, DemoTimelineTrack track, VehicleDriverRig rig) {
      var definition = FindPoseActor(id);
      ActorAnimationPlacement clip = ActorAnimationData.At(definition?.AnimationClips, _playhead);
      // Fails over to the caller's other logic if the clip is missing or incompatible, the rig or
      // visual is absent, or the attached vehicle cannot be resolved.
      if (clip == null || !ActorAnimationData.Compatible(clip.Clip, definition.Appearance) || rig == null ||
          !_poseActorVisuals.TryGetValue(id, out var visual) ||
          !TryDriverVehicle(track.ActorAttachment, out var asset, out var wheelRig))
        return false;
      // The base pose is copied so that zeroing its placement never alters the definition.
      var origin = definition.BasePose.Copy();
      if (!VehicleSeatData.IsPosedPassenger(track.ActorAttachment.Kind)) {
        origin.Position = Vector3.zero;
        origin.Rotation = Quaternion.identity;
        origin.Scale = 1f;
      }
      ApplyActorSequence(visual, definition, origin, rig, asset);
      return true;
    }
    // Show the single equipment visual the clip uses at this instant: mode 1
    // clips carry nothing, mode 2 clips use their own loaded item, all others
    // the original weapon.
    private void ApplyAnimatorWeapon(PoseActorVisual visual, ActorAnimationClip clip, float time, ActorAnimationKey key) {
      var actor = visual.Actor;
      string id = AnimatorEquipmentId(clip);
      foreach (var item in visual.AnimatorEquipment) {
        if (item.Value.Root == null) continue;
        // Every other identity is hidden, and in mode 1 the clip's own visual is hidden too, so at
        // most one equipment root stays active.
        if (item.Key != id || clip.EquipmentMode == 1) item.Value.Root.SetActive(false);
      }
      if (clip.EquipmentMode == 1) { actor.Weapon = null; return; }
      if (!visual.AnimatorEquipment.TryGetValue(id, out var p) || p.Root == null) {
        actor.Weapon = null; return;
      }
      actor.Weapon = p.Root;
      // The root is active only while the key shows it and the actor's proxy is itself active.
      p.Root.SetActive(key.Visible && actor.Proxy.activeInHierarchy);
      if (!key.Visible) return;
      var reference = AnimatorPropReference(actor, key.Mount);
      // A sampled prop hand-off overrides the mount-relative placement for this frame.
      if (TrySampleAnimatorPropTransition(actor, clip, time * clip.Fps, out var handoff)) {
        p.Root.transform.SetPositionAndRotation(handoff.Position, handoff.Rotation);
      } else {
        p.Root.transform.SetPositionAndRotation(
          reference.TransformPoint(key.Position),
          reference.rotation * key.Rotation);
      }
      p.Root.transform.localScale = key.Scale;
      // Parts return to rest before the channels apply, so parts without a channel never keep
      // stale values.
      RestoreAnimatorParts(p);
      foreach (var channel in clip.Channels) {
        if (!channel.Id.StartsWith("@part/", StringComparison.Ordinal) || !p.Parts.TryGetValue(channel.Path, out var part) || part == null) continue;
        ActorAnimationData.Sample(channel, time * clip.Fps, _animatorPartSample);
        // In the editor, a draft override for a channel replaces the sampled value.
        var part_key = _animatorOpen && clip == _animatorClip && _animatorOverrides.TryGetValue(channel.Id, out var draft) ? draft
          : _animatorPartSample;
        part.localPosition = part_key.Position;
        part.localRotation = part_key.Rotation;
        part.localScale = part_key.Scale;
        part.gameObject.SetActive(part_key.Visible);
      }
      // Mount 0 never attaches the right hand and Mount 2 never attaches the left. A contact that
      // owns a hand also prevents the grip.
      if (key.Mount != 0 && key.RightGrip && p.Right != null &&
          !AnimatorContactOwnsHand(clip, "rpalm", time * clip.Fps, key)) AnimatorGrip(actor, "rpalm", p.Right);
      if (key.Mount != 2 && key.LeftGrip && p.Left != null &&
          !AnimatorContactOwnsHand(clip, "lpalm", time * clip.Fps, key)) {
        // A fitted rifle places the support hand at Support, using the weapon's rotation with a
        // fixed tilt applied to a palm-facing orientation.
        if (p.FittedSupport) AnimatorGrip(actor, "lpalm", p.Root.transform.TransformPoint(p.Support),
          p.Root.transform.rotation * Quaternion.Inverse(Quaternion.Euler(12f, -65f, 0f)) *
          Quaternion.LookRotation(Vector3.left, Vector3.down));
        else AnimatorGrip(actor, "lpalm", p.Left);
      }
    }
    private static void RestoreAnimatorParts(AnimatorEquipmentVisual item) {
      foreach (var p in item.Rest) {
        // Parts and Rest were filled together in CacheAnimatorEquipment, so each key in Rest has a
        // matching part.
        var t = item.Parts[p.Key];
        if (t == null) continue;
        t.localPosition = p.Value.Position;
        t.localRotation = p.Value.Rotation;
        t.localScale = p.Value.Scale;
        t.gameObject.SetActive(p.Value.Visible);
      }
    }
    private static void AnimatorGrip(ReplayActor actor, string id, Transform grip) {
      // The contact point is the grip marker's HandContact offset expressed in world space.
      AnimatorGrip(actor, id, grip.TransformPoint(VehicleDriverData.HandContact), grip.rotation);
    }
    private static void AnimatorGrip(ReplayActor actor, string id, Vector3 contact, Quaternion rotation) {
      var joint = actor.BoneMap.FirstOrDefault(p => ActorAnimationData.BoneId(p.Key) == id).Value;
      Transform up, lo;
      if (joint == null || !TryPoseLimb(joint, out up, out lo)) return;
      // Subtracts the rotated hand-contact offset, scaled by the proxy's X scale, so the wrist
      // sits where the palm contact meets the grip.
      Vector3 foot = contact - rotation * VehicleDriverData.HandContact * actor.Proxy.transform.lossyScale.x;
      // Places the pole 0.3 units from the elbow, pointing away from the midpoint of shoulder and
      // wrist, which keeps the current bend direction.
      Vector3 pole = lo.position + (lo.position - (up.position + joint.position) * 0.5f).normalized * .3f;
      if (!PoseLimbMath.Solve(up.position, lo.position, joint.position, foot, pole, out Vector3 upAim, out Vector3 loAim)) return;
      up.rotation = Quaternion.FromToRotation(lo.position - up.position, upAim - up.position) * up.rotation;
      lo.rotation = Quaternion.FromToRotation(joint.position - lo.position, loAim - lo.position) * lo.rotation;
      // The wrist takes the grip rotation fully, with no blending, unlike SolveAnimatorContact.
      joint.rotation = rotation;
    }
  }
}
