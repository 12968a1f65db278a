/*
 * Spawns imported models from a cached, lease-counted asset library, rigs their wheels, steering
 * wheel and lamps, and manages editor lights that follow an actor bone or scene object. Imported
 * assets live in `_importedModels`; each spawned copy holds a lease from `Retain()`, and
 * `TrimUnusedImportedModels` disposes entries whose `Unused` flag is set. An attached light keeps
 * an authored pose. `ResolveAttachment` finds the parent's current pose, and `LightAttachmentMath`
 * converts between that and world space, so the world placement is rebuilt from the authored pose
 * each time. Light appearance flows from edit fields into `AuthoredLight`, can be overridden by
 * the blended `AnimatedLight`, and is pushed onto the runtime `Light` and its optional
 * point-source child. Static entry points reach the shared controller through `_instance` and
 * return early or fail when it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXWorldEditorController : MonoBehaviour
    {
        private GameObject SpawnImportedModel(string id)
        {
            // Declared outside the try so the catch block can release the lease and destroy a
            // half-built instance.
            GameObject model = null;
            try
            {
                ImportedModelAsset asset = LoadImportedModel(id);
                model = Instantiate(asset.Template);
                // The clone is reset to no hide flags, so it behaves as a normal scene object
                // whatever flags the template carries.
                model.hideFlags = HideFlags.None;
                // Unity appends "(Clone)" to instantiated names; this restores the template's
                // plain name.
                model.name = asset.Template.name;
                // The root component is expected on the template. If it is missing, the next line
                // throws and the catch block destroys the clone.
                SPTVFXImportedModelRoot root = model.GetComponent<SPTVFXImportedModelRoot>();
                // The lease is stored on the root component so its owner can release it later; the
                // catch block disposes it if any later step fails.
                root.AssetLease = asset.Retain();
                root.ModelId = id;
                root.Textured = asset.Template.GetComponent<SPTVFXImportedModelRoot>().Textured;
                root.Collision = asset.Collision;
                BindImportedVehicleLamps(model, asset.Lamps);
                // An animation player is added only when the asset has animation data; deformation
                // data is passed along as it stands.
                if (asset.AnimationData != null)
                {
                    var player = model.AddComponent<SPTVFXImportedAnimationPlayer>();
                    player.Bind(asset.AnimationData, asset.DeformationData);
                }
                // The model is activated only after every component is bound.
                model.SetActive(true);
                return model;
            }
            catch (Exception exception)
            {
                // A null model means `Instantiate` or the asset load failed, so there is nothing
                // to clean up. Otherwise the lease is disposed and cleared, so nothing holding the
                // root disposes it a second time.
                if (model != null)
                {
                    SPTVFXImportedModelRoot root = model.GetComponent<SPTVFXImportedModelRoot>();
                    root?.AssetLease?.Dispose();
                    if (root != null)
                    {
                        root.AssetLease = null;
                    }
                    UnityEngine.Object.Destroy(model);
                }
                // A null return is the failure signal; `CreateModelActor` turns it into an
                // exception.
                _lastStatus = "Could not load imported model: " + id + ". " + exception.Message;
                MELVERIOPlugin.Logger.LogError(_lastStatus);
                SPTVFXDemoController.ShowEditorNotification(_lastStatus, false);
                return null;
            }
        }

        /// <summary>
        /// Matches every `MeshRenderer`, including inactive ones, to a lamp definition by exact
        /// GameObject name against `Part`. If two definitions share a part name, the first wins.
        /// Renderers with no match are left untouched.
        /// </summary>
        private static void BindImportedVehicleLamps(GameObject model, ImportedVehicleLamps metadata)
        {
            if (metadata == null || metadata.Lamps == null) return;
            var renderers = model.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                MeshRenderer renderer = renderers[i];
                ImportedVehicleLamps.Lamp definition = metadata.Lamps.FirstOrDefault(l => l.Part == renderer.gameObject.name);
                if (definition == null) continue;
                // Each authored renderer gets an independent bulb material. Sharing the
                // template material would cause every copy to glow.
                definition = definition.Copy();
                var behaviour = renderer.GetComponent<SPTVFXImportedLamp>();
                // An existing lamp component is reused, so binding twice does not stack
                // components.
                if (behaviour == null) behaviour = renderer.gameObject.AddComponent<SPTVFXImportedLamp>();
                behaviour.Settings = definition.Settings;
                behaviour.Centers = definition.Centers.Select(point => (Vector3)point).ToArray();
            }
        }

        /// <summary>
        /// Every cached asset is disposed and the cache emptied; later lookups must load the asset
        /// again.
        /// </summary>
        private void DisposeImportedModels()
        {
            foreach (var asset in _importedModels.Values) asset.Dispose();
            _importedModels.Clear();
        }

        /// <summary>
        /// Returns a new lease only for an id already cached. It returns null when there is no
        /// controller, the id is null or the model was never loaded, and it never triggers a load.
        /// </summary>
        internal static IDisposable RetainImportedModel(string id)
        {
            ImportedModelAsset asset;
            return _instance != null && id != null && _instance._importedModels.TryGetValue(id, out asset)
                ? asset.Retain()
                : null;
        }

        internal static void TrimUnusedImportedModels()
        {
            SPTVFXWorldEditorController controller = _instance;
            if (controller == null) return;
            // The keys are copied into an array first, because removing from a dictionary while
            // enumerating it throws.
            foreach (string id in controller._importedModels.Where(pair => pair.Value.Unused).Select(pair => pair.Key).ToArray())
            {
                controller._importedModels[id].Dispose();
                controller._importedModels.Remove(id);
            }
        }

        /// <summary>
        /// Converts generic importer markers into steering and wheel pivots.
        /// </summary>
        private static SPTVFXRouteWheelRig BuildImportedWheelRig(GameObject root, ImportedVehicleRig definition)
        {
            // A null definition means the model is not articulated. `ParentImportedPart` then
            // leaves every part on the root.
            if (definition == null) return null;
            var rig = root.AddComponent<SPTVFXRouteWheelRig>();
            // The rig is fixed at four wheels, so `definition.Wheels` needs at least four entries.
            // Index order must match `ParentImportedPart`'s ids: 0 fl, 1 fr, 2 rl, 3 rr.
            rig.Centers = new Vector3[4];
            rig.SpinAxes = new Vector3[4];
            rig.Radii = new float[4];
            rig.Steering = new bool[4];
            rig.Steer = new Transform[4];
            rig.Spin = new Transform[4];

            for (int index = 0; index < 4; index++)
            {
                ImportedVehicleWheel wheel = definition.Wheels[index];
                rig.Centers[index] = wheel.Center;
                // The axis is normalized here so spin math can assume unit length; Unity returns a
                // zero vector when normalizing a near-zero axis.
                rig.SpinAxes[index] = ((Vector3)wheel.Axis).normalized;
                rig.Radii[index] = wheel.Radius;
                rig.Steering[index] = wheel.Steering;
                GameObject steer = new GameObject("Wheel " + wheel.Id);
                steer.transform.SetParent(root.transform, false);
                // The steer pivot sits at the wheel centre in root space, and its spin child stays
                // at zero local offset. Both therefore rotate about the wheel centre.
                steer.transform.localPosition = wheel.Center;
                // The wheel's spin pivot lives below the steering pivot.
                GameObject spin = new GameObject("Rotation");
                spin.transform.SetParent(steer.transform, false);
                rig.Steer[index] = steer.transform;
                rig.Spin[index] = spin.transform;
            }

            if (definition.SteeringWheel != null)
            {
                ImportedVehicleRig.SteeringDefinition wheel = definition.SteeringWheel;
                rig.SteeringWheel = new GameObject("Steering wheel").transform;
                // The steering wheel pivot follows the same pattern as the wheels, placed at its
                // authored centre under the root.
                rig.SteeringWheel.SetParent(root.transform, false);
                rig.SteeringWheel.localPosition = wheel.Center;
                rig.SteeringWheelAxis = wheel.Axis;
                rig.SteeringWheelRatio = wheel.Ratio;
            }

            // The cockpit is optional; `CockpitPosition` is only written when a value exists.
            rig.HasCockpit = definition.Cockpit.HasValue;
            if (rig.HasCockpit) rig.CockpitPosition = definition.Cockpit.Value;
            rig.Driver = definition.Driver;
            // An authored driver always wins. A generated one needs both a cockpit and a steering
            // wheel; otherwise `Driver` stays null.
            if (rig.Driver == null && rig.HasCockpit && definition.SteeringWheel != null)
            {
                // Generate a driver when the authored asset supplies cockpit and
                // steering metadata.
                rig.Driver = VehicleDriverData.FromCockpit(
                    rig.CockpitPosition,
                    definition.SteeringWheel.Center,
                    definition.SteeringWheel.Axis,
                    definition.SteeringWheel.Ratio);
            }
            return rig;
        }

        private static void ParentImportedPart(
            Transform part,
            Transform root,
            string name,
            SPTVFXRouteWheelRig rig)
        {
            // Every part is first placed under the root, which is also where it stays when it has
            // no rig prefix.
            part.SetParent(root, false);
            if (rig != null && name.StartsWith("steering::", StringComparison.Ordinal))
            {
                if (rig.SteeringWheel == null) throw new InvalidDataException("Missing steering wheel pivot.");
                part.SetParent(rig.SteeringWheel, false);
                // Negating the pivot offset puts the mesh back where it was authored in root
                // space. For example, a pivot at (0, 1, 0.5) gives the part a local position of
                // (0, -1, -0.5).
                part.localPosition = -rig.SteeringWheel.localPosition;
                return;
            }
            // Only names starting with "wheel-" continue. Without a rig, even those stay on the
            // root.
            if (rig == null || !name.StartsWith("wheel-", StringComparison.Ordinal)) return;

            string[] ids = { "fl", "fr", "rl", "rr" };
            for (int index = 0; index < 4; index++)
            {
                // "wheel-fl-fixed::hub" goes under the steer pivot, which turns but does not spin;
                // "wheel-fl::tyre" goes under the spin pivot. Neither prefix is a prefix of the
                // other, so the two checks cannot both match.
                bool fixedPart = name.StartsWith("wheel-" + ids[index] + "-fixed::", StringComparison.Ordinal);
                if (!fixedPart && !name.StartsWith("wheel-" + ids[index] + "::", StringComparison.Ordinal)) continue;

                part.SetParent(fixedPart ? rig.Steer[index] : rig.Spin[index], false);
                // This is the same inverse-offset rule as the steering wheel, using that wheel's
                // centre.
                part.localPosition = -rig.Centers[index];
                return;
            }

            // A "wheel-" name with an unknown id or separator aborts the import, so bad part names
            // are not silently left static.
            throw new InvalidDataException("Unknown articulated mesh part: " + name);
        }

        internal static SPTVFXLightAttachment SelectedLightAttachment
        {
            get
            {
                // Null when there is no controller, no selected light, or the light is unattached.
                SPTVFXWorldLightEdit edit = _instance?.FindSelectedLight();
                return edit?.Attachment;
            }
        }

        internal static bool FlushPendingEdits()
        {
            // True when there is nothing to save; otherwise it reports whether `SaveDocument`
            // succeeded.
            return _instance == null || !_instance._dirty || _instance.SaveDocument();
        }

        internal static bool AttachSelectedLight(SPTVFXLightAttachment binding)
        {
            SPTVFXWorldEditorController controller = _instance;
            SPTVFXWorldLightEdit edit = controller?.FindSelectedLight();
            // A null selection-parameter result counts as a multiple selection, so binding only
            // proceeds with exactly one light selected.
            if (controller == null || !controller.IsAvailable || edit == null || (GetSelectionParameters()?.Multiple ?? true)) return false;
            // Any open parameter edit is closed first, so it does not merge with the undo step
            // pushed below.
            EndSelectionParameterEdit();
            Vector3 parentPosition;
            Quaternion parentRotation;
            // A World binding always resolves to the identity parent. Actor and Object bindings
            // can fail while their target is missing or still in its one-second retry wait.
            if (!controller.ResolveAttachment(binding, out parentPosition, out parentRotation))
            {
                SPTVFXDemoController.ShowEditorNotification("Attachment target is not available at this time.", true);
                return false;
            }
            // Binding always captures the current authored pose.
            Vector3 authoredPosition;
            Quaternion authoredRotation;
            controller.GetLightAuthoredPose(edit, out authoredPosition, out authoredRotation);
            // The undo state is captured before the binding changes, so undo restores the previous
            // attachment.
            controller.PushUndoState((binding.Kind == "World" ? "Detach" : "Attach") + " Light \"" + edit.Name + "\"");
            // `Bind` receives the parent pose, the authored pose and the current world transform;
            // the world transform is left where it is.
            LightAttachmentMath.Bind(binding, parentPosition, parentRotation, authoredPosition, authoredRotation, controller._selectedTransform.position, controller._selectedTransform.rotation);
            edit.Attachment = binding;
            controller.ApplyAttachedLight(edit);
            controller.MarkDirty(binding.Kind == "World" ? "Light detached. World placement preserved." : "Light attached to " + binding.TargetName + ". Placement preserved.");
            SPTVFXDemoController.ShowEditorNotification(controller._lastStatus, false);
            return true;
        }

        internal static bool ToggleLightAttachmentRotation()
        {
            SPTVFXLightAttachment binding = SelectedLightAttachment;
            if (binding == null || binding.Kind == "World") return false;
            // The binding is rebuilt with `FollowRotation` flipped and bound again, so offsets are
            // recomputed at the current pose. `Resolved`, `RetryAt` and the last-pose fields are
            // not copied to it.
            return AttachSelectedLight(new SPTVFXLightAttachment
            {
                Kind = binding.Kind,
                ActorId = binding.ActorId,
                BonePath = binding.BonePath,
                ObjectKey = binding.ObjectKey,
                ObjectPath = binding.ObjectPath,
                TargetName = binding.TargetName,
                FollowRotation = !binding.FollowRotation,
            });
        }

        internal static bool AttachLightToPickedObject(string lightId, Vector2 point)
        {
            if (_instance == null || !_instance.IsAvailable) return false;
            // Temporarily pick the intended map object for this one command, then
            // restore the selected light as the editable target.
            AnimationTargetSnapshot target = PickAnimationTargetAtScreen(point);
            // The light is selected again before the target is checked, so it stays selected even
            // when the pick is rejected.
            SelectProjectCreatedEntry(lightId, true);
            // A null target means nothing was hit. Lights cannot be parents.
            if (target == null || target.IsLight)
            {
                SPTVFXDemoController.ShowEditorNotification("Choose a map object, not another light.", true);
                return false;
            }
            return AttachSelectedLight(new SPTVFXLightAttachment
            {
                Kind = "Object",
                ObjectKey = target.Key,
                ObjectPath = target.Path,
                TargetName = target.Name,
            });
        }

        private void GetLightAuthoredPose(SPTVFXWorldLightEdit edit, out Vector3 position, out Quaternion rotation)
        {
            // While playback owns the object, follow its animated destination.
            bool animated = edit.AnimatedPosition.HasValue
                && SPTVFXDemoController.IsWorldObjectAnimationActive(edit.Id, true);
            position = animated ? edit.AnimatedPosition.Value : (Vector3)edit.Position;
            rotation = animated ? edit.AnimatedRotation : (Quaternion)edit.Rotation;
        }

        private bool ResolveAttachment(SPTVFXLightAttachment binding, out Vector3 position, out Quaternion rotation)
        {
            // Defaults make a World binding use an identity parent, where authored pose and world
            // pose are the same.
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (binding == null) return false;
            if (binding.Kind == "World") return true;
            // Bone streams and scene objects can transiently resolve to a missing or
            // zero transform while demos/maps change. Do not retry every frame.
            if (!binding.Resolved && Time.unscaledTime < binding.RetryAt) return false;
            bool resolved = false;
            if (binding.Kind == "Actor")
            {
                resolved = SPTVFXDemoController.TryGetActorAttachmentPose(binding.ActorId, binding.BonePath, out position, out rotation);
            }
            else if (binding.Kind == "Object")
            {
                resolved = TryGetVisibleObjectAttachmentPose(binding.ObjectKey, binding.ObjectPath, binding.TargetName, out position, out rotation);
            }
            // A lookup that reports success but yields NaN or infinite coordinates is treated as a
            // failure.
            resolved &= ValidAttachmentPosition(position);
            binding.Resolved = resolved;
            if (resolved)
            {
                // The last good parent pose is kept only on success, so callers such as the
                // clipboard can fall back to it while the target is missing.
                binding.LastPosition = position;
                binding.LastRotation = rotation;
            }
            else
            {
                binding.RetryAt = Time.unscaledTime + 1f;
            }
            return resolved;
        }

        private void ApplyAttachedLight(SPTVFXWorldLightEdit edit)
        {
            if (edit == null || edit.Attachment == null) return;
            // Lights without a live runtime object are skipped; pasting relies on this after
            // `SpawnLight`.
            if (!_runtimeLights.TryGetValue(edit.Id, out GameObject root) || root == null) return;
            Vector3 parentPosition;
            Quaternion parentRotation;
            bool attached = ResolveAttachment(edit.Attachment, out parentPosition, out parentRotation);
            // A target disappearing must suppress the main light and its point
            // source together.
            bool animated = SPTVFXDemoController.IsWorldObjectAnimationActive(edit.Id, true) && edit.AnimatedPosition.HasValue;
            // The light is lit only if the parent resolved, the light is visible (by animation if
            // playing, else by its authored flag), and demo playback allows driving it.
            bool enabled = attached
                && (animated ? edit.AnimatedVisible : edit.Enabled)
                && SPTVFXDemoController.DriveLightAllowed(edit.Attachment);
            Light light = root.GetComponent<Light>();
            Light source = GetCompositeSourceLight(root);
            if (light != null) light.enabled = enabled;
            if (source != null) source.enabled = enabled;
            // Whether the transform is moved depends on the resolve result, whether this light is
            // selected, whether a gizmo axis is being dragged and whether the left mouse button is
            // held.
            bool followSelected = LightAttachmentMath.ShouldApplyFollow(
                attached,
                _selectedTransform == root.transform,
                _dragAxis != SPTVFXWorldGizmoAxis.None,
                Input.GetMouseButton(0));
            if (!followSelected) return;

            // Always resolve from the authored pose rather than folding the current
            // frame back in.
            Vector3 position;
            Quaternion rotation;
            GetLightAuthoredPose(edit, out position, out rotation);
            // The world pose is derived from the authored pose on every call, so frame-to-frame
            // error never builds up in the stored offset.
            LightAttachmentMath.ToWorld(edit.Attachment, parentPosition, parentRotation, position, rotation, out position, out rotation);
            // An invalid result leaves the transform where it was instead of sending the light to
            // NaN.
            if (!ValidAttachmentPosition(position)) return;
            root.transform.SetPositionAndRotation(position, rotation);
        }

        private static bool ValidAttachmentPosition(Vector3 p)
        {
            // Zero is valid; only NaN and positive or negative infinity in any component are
            // rejected.
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z)
                && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }

        /// <summary>
        /// Applies the authored pose to an identity parent, which yields the offset relative to the
        /// parent as an editable local pose.
        /// </summary>
        private void GetAttachmentLocalPose(SPTVFXWorldLightEdit edit, out Vector3 position, out Quaternion rotation)
        {
            Vector3 authoredPosition;
            Quaternion authoredRotation;
            GetLightAuthoredPose(edit, out authoredPosition, out authoredRotation);
            LightAttachmentMath.ToWorld(edit.Attachment, Vector3.zero, Quaternion.identity, authoredPosition, authoredRotation, out position, out rotation);
        }

        private void SetAttachmentLocalPose(SPTVFXWorldLightEdit edit, Vector3 position, Quaternion rotation)
        {
            Vector3 authoredPosition;
            Quaternion authoredRotation;
            // This inverts `GetAttachmentLocalPose`, turning a local pose edited against an
            // identity parent back into the authored pose.
            LightAttachmentMath.ToAuthored(edit.Attachment, Vector3.zero, Quaternion.identity, position, rotation, out authoredPosition, out authoredRotation);
            edit.Position = authoredPosition;
            edit.Rotation = authoredRotation;
            // The animated pose fields are written as well, so an active clip shows the edit
            // instead of overriding it.
            edit.AnimatedPosition = authoredPosition;
            edit.AnimatedRotation = authoredRotation;
            // Keep an attached light placed against its last resolved parent pose
            // while the user edits its attachment binding.
            LightAttachmentMath.ToWorld(edit.Attachment, edit.Attachment.LastPosition, edit.Attachment.LastRotation, authoredPosition, authoredRotation, out position, out rotation);
            // The selected transform is placed from the last resolved parent pose, so it moves
            // without waiting for a new resolve.
            _selectedTransform.SetPositionAndRotation(position, rotation);
        }

        private static SPTVFXWorldLightEdit CloneLightClipboardSnapshot(SPTVFXWorldLightEdit light)
        {
            // A JSON round trip makes a deep copy; only members the serializer writes are carried
            // over.
            return JsonConvert.DeserializeObject<SPTVFXWorldLightEdit>(JsonConvert.SerializeObject(light));
        }

        private ClipboardEntry CaptureClipboardLight(SPTVFXWorldLightEdit light, Transform selected, Vector3 pivot)
        {
            SPTVFXWorldLightEdit snapshot = CloneLightClipboardSnapshot(light);
            // The snapshot's fields take the effective state, with animated values winning over
            // authored ones, so a paste reproduces what is seen now.
            StoreLightState(snapshot, EffectiveLightState(light));
            snapshot.Enabled = light.AnimatedPosition.HasValue && SPTVFXDemoController.IsWorldObjectAnimationActive(light.Id, true)
                ? light.AnimatedVisible
                : light.Enabled;
            bool flicker;
            string preset;
            float amount, speed;
            int seed;
            // Flicker is sampled at the playhead unless a live flicker edit is in progress; in
            // that case the values being edited stay in the snapshot.
            if (!(_liveParameterEditActive && _liveParameterEditAction.IndexOf("Flicker", StringComparison.OrdinalIgnoreCase) >= 0)
                && SPTVFXDemoController.TryEvaluateLightFlickerAtPlayhead(light.Id, out flicker, out preset, out amount, out speed, out seed))
            {
                snapshot.FlickerEnabled = flicker;
                snapshot.FlickerPreset = preset;
                snapshot.FlickerAmount = amount;
                snapshot.FlickerSpeed = speed;
                snapshot.FlickerSeed = seed;
            }
            ClipboardEntry entry = new ClipboardEntry
            {
                OriginalTargetKey = light.Id,
                SourceTargetName = light.Name,
                Light = snapshot,
                RelativePosition = selected.position - pivot,
                Rotation = selected.rotation,
                Scale = Vector3.one,
            };
            // Preserve the last resolved parent pose alongside the copied light so a
            // bone/object-relative offset can remain meaningful when pasted.
            if (light.Attachment != null)
            {
                Vector3 parentPosition;
                Quaternion parentRotation;
                // This is called to refresh `LastPosition` and `LastRotation`. If it fails, the
                // previous last-known parent pose is copied instead.
                ResolveAttachment(light.Attachment, out parentPosition, out parentRotation);
                entry.LightParentPosition = light.Attachment.LastPosition;
                entry.LightParentRotation = light.Attachment.LastRotation;
            }
            return entry;
        }

        private static string LightCopyName(string sourceName, IEnumerable<string> existingNames)
        {
            // With names {"Lamp Copy", "lamp copy 2"}, copying "Lamp" gives "Lamp Copy 3", because
            // matching ignores case and numbering starts at 2. An empty or null name becomes
            // "Light Copy".
            string baseName = (string.IsNullOrEmpty(sourceName) ? "Light" : sourceName) + " Copy";
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            string candidate = baseName;
            int number = 2;
            while (names.Contains(candidate))
            {
                candidate = baseName + " " + number;
                number++;
            }
            return candidate;
        }

        private static SPTVFXWorldLightEdit CreateClipboardLightCopy(SPTVFXWorldLightEdit snapshot, string name, Vector3 position, Quaternion rotation)
        {
            SPTVFXWorldLightEdit copy = CloneLightClipboardSnapshot(snapshot);
            // The copy gets a new id in the 32-hex-digit "N" format, so it never collides with its
            // source's id.
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Name = name;
            copy.Position = position;
            copy.Rotation = rotation;
            return copy;
        }

        private static void RemapClipboardLightAttachment(SPTVFXWorldLightEdit copy, Dictionary<string, string> objectKeys)
        {
            SPTVFXLightAttachment attachment = copy.Attachment;
            string newKey;
            // Only Object bindings whose key was pasted alongside in the same operation are
            // remapped; Actor bindings, World bindings and unmapped keys stay as copied.
            if (attachment?.Kind != "Object" || string.IsNullOrEmpty(attachment.ObjectKey) || !objectKeys.TryGetValue(attachment.ObjectKey, out newKey)) return;
            attachment.ObjectKey = newKey;
            // The path is cleared so lookup relies only on the new object's key.
            attachment.ObjectPath = null;
        }

        private static void BindClipboardLightPose(SPTVFXWorldLightEdit copy, Vector3 parentPosition, Quaternion parentRotation)
        {
            if (copy.Attachment == null) return;
            if (copy.Attachment.Kind == "World")
            {
                // A World binding is bound against the identity parent, whatever parent pose was
                // passed in.
                parentPosition = Vector3.zero;
                parentRotation = Quaternion.identity;
            }
            // The copy's pose is passed as both the authored pose and the current world pose.
            LightAttachmentMath.Bind(copy.Attachment, parentPosition, parentRotation, copy.Position, copy.Rotation, copy.Position, copy.Rotation);
        }

        private Transform SpawnClipboardLight(ClipboardEntry source, Vector3 pivot, Dictionary<string, string> objectKeys, out SPTVFXWorldLightEdit light)
        {
            // The name is made unique against every light currently in the document.
            string name = LightCopyName(source.Light.Name, _document.Lights.Select(value => value.Name));
            light = CreateClipboardLightCopy(source.Light, name, pivot + source.RelativePosition, source.Rotation);
            RemapClipboardLightAttachment(light, objectKeys);
            // The copied parent pose is used unless the parent can be resolved now.
            Vector3 bindParentPosition = source.LightParentPosition;
            Quaternion bindParentRotation = source.LightParentRotation;
            if (light.Attachment != null)
            {
                // Re-root against the parent's current pose when it resolves.
                Vector3 currentParentPosition;
                Quaternion currentParentRotation;
                if (ResolveAttachment(light.Attachment, out currentParentPosition, out currentParentRotation))
                {
                    bindParentPosition = currentParentPosition;
                    bindParentRotation = currentParentRotation;
                }
                BindClipboardLightPose(light, bindParentPosition, bindParentRotation);
            }
            // The light is spawned before it is added to the document and before the attachment
            // and runtime state are applied, because `ApplyAttachedLight` needs a runtime object
            // for the id.
            GameObject root = SpawnLight(light);
            _document.Lights.Add(light);
            ApplyAttachedLight(light);
            // Runtime state is evaluated at the current playhead, so the pasted light matches the
            // timeline.
            ApplyLightRuntime(light, SPTVFXDemoController.CurrentPlayhead);
            return root.transform;
        }

        private static DemoLightState CaptureLightState(SPTVFXWorldLightEdit edit)
        {
            return new DemoLightState
            {
                Type = edit.Type,
                Intensity = edit.Intensity,
                Range = edit.Range,
                Angle = edit.SpotAngle,
                R = edit.R,
                G = edit.G,
                B = edit.B,
                SpillIntensity = edit.SourceIntensity,
                SpillRange = edit.SourceRange,
                Optics = edit.Optics?.Copy() ?? new DemoLightOptics()
            };
        }

        /// <summary>
        /// Writes a state back into the editable fields. It expects non-null `Optics` on the state,
        /// as `CaptureLightState` always provides.
        /// </summary>
        private static void StoreLightState(SPTVFXWorldLightEdit edit, DemoLightState state)
        {
            edit.Type = state.Type;
            edit.Intensity = state.Intensity;
            edit.Range = state.Range;
            edit.SpotAngle = state.Angle;
            edit.R = state.R;
            edit.G = state.G;
            edit.B = state.B;
            edit.SourceIntensity = state.SpillIntensity;
            edit.SourceRange = state.SpillRange;
            edit.Optics = state.Optics.Copy();
        }

        internal static DemoLightOptics SelectedLightOptics
        {
            get
            {
                SPTVFXWorldLightEdit edit = _instance?.FindSelectedLight();
                // Optics come from the animated state first, then the authored state, then the raw
                // edit field.
                return (edit?.AnimatedLight ?? edit?.AuthoredLight)?.Optics ?? edit?.Optics;
            }
        }

        private void BeginLightStatePreview()
        {
            SPTVFXWorldLightEdit edit = FindSelectedLight();
            if (edit == null) return;
            // The animation's current values are baked into the fields, so editing starts from
            // what is visible.
            if (edit.AnimatedLight != null) StoreLightState(edit, edit.AnimatedLight);
            edit.AnimatedLight = null;
            // The first preview edit starts from the editable authored state. If an
            // imported clip was driving the light, preserve its current evaluated
            // channels as the values the user asked to change.
            edit.AuthoredLight = null;
        }

        private void RefreshLightState(SPTVFXWorldLightEdit edit)
        {
            if (edit == null) return;
            edit.AnimatedLight = null;
            edit.AuthoredLight = CaptureLightState(edit);
            edit.AuthoredLight.Sanitize();
            if (_runtimeLights.TryGetValue(edit.Id, out GameObject root) && root != null)
            {
                // A flicker factor of 1.0 applies the state without flicker.
                ApplyLightStateRuntime(edit, root, edit.AuthoredLight, 1.0f);
            }
        }

        internal static void SetSelectedLightOpticsLive(DemoLightOptics optics)
        {
            SPTVFXWorldEditorController controller = _instance;
            SPTVFXWorldLightEdit edit = controller?.FindSelectedLight();
            // Changes only go through during a live parameter edit on a selected light.
            if (edit == null || !controller._liveParameterEditActive) return;
            // The optics are copied so later changes by the caller do not alter the stored edit.
            edit.Optics = optics.Copy();
            edit.Optics.Sanitize();
            controller.RefreshLightState(edit);
            // The captured state is now a live user override.
            controller._dirty = true;
            // The save is deferred 0.75 s, so rapid live edits collapse into one delayed write.
            controller._saveAt = Time.unscaledTime + 0.75f;
        }

        private static LightShadows ShadowMode(string mode)
        {
            // "Off" maps to None and "Hard" to Hard; any other value, including null, gives Soft
            // shadows.
            return mode == "Off" ? LightShadows.None : mode == "Hard" ? LightShadows.Hard : LightShadows.Soft;
        }

        private static void ApplyShadowSettings(Light light, DemoLightOptics optics, bool spill)
        {
            // The spill source reads its own shadow mode; strength, bias and near plane are shared
            // with the main light.
            light.shadows = ShadowMode(spill ? optics.SpillShadows : optics.Shadows);
            light.shadowStrength = optics.ShadowStrength;
            light.shadowBias = optics.ShadowBias;
            light.shadowNormalBias = optics.NormalBias;
            light.shadowNearPlane = optics.NearPlane;
            // Restore the pixel renderer whenever the captured state is reapplied.
            light.renderMode = LightRenderMode.ForcePixel;
        }

        private void ApplyLightStateRuntime(SPTVFXWorldLightEdit edit, GameObject root, DemoLightState state, float flicker)
        {
            Light light = root.GetComponent<Light>();
            if (light == null) return;

            // "Spot" and "PointSpot" both make a spot light, "Directional" a directional light,
            // and anything else a point light.
            light.type = state.Type == "Directional" ? LightType.Directional : (state.Type == "Spot" || state.Type == "PointSpot" ? LightType.Spot : LightType.Point);
            light.color = new Color(state.R, state.G, state.B, 1.0f);
            // Flicker scales intensity: 2.0 × 0.5 gives 1.0.
            light.intensity = state.Intensity * flicker;
            light.range = state.Range;
            light.spotAngle = state.Angle;
            ApplyShadowSettings(light, state.Optics, false);

            Light source = GetCompositeSourceLight(root);
            // The point-source child is created only once, on the first PointSpot state, and
            // reused afterwards.
            if (state.Type == "PointSpot" && source == null)
            {
                GameObject child = new GameObject("SPTVFX_FixturePointSource");
                child.transform.SetParent(root.transform, false);
                source = child.AddComponent<Light>();
            }
            if (source != null)
            {
                // A source left over from an earlier PointSpot state stays attached but is
                // switched off for other types; it is still lit only when the main light is.
                source.enabled = state.Type == "PointSpot" && light.enabled;
                source.type = LightType.Point;
                source.color = light.color;
                source.intensity = state.SpillIntensity * flicker;
                source.range = state.SpillRange;
                ApplyShadowSettings(source, state.Optics, true);
            }

            SPTVFXLightVisuals visuals = root.GetComponent<SPTVFXLightVisuals>();
            if (visuals == null) visuals = root.AddComponent<SPTVFXLightVisuals>();
            // Directional lights never show the emitter, whatever the optics say.
            visuals.SetEmitterEnabled(state.Optics.Emitter != "Off" && light.type != LightType.Directional);
            visuals.Apply(light, state.Optics, flicker);
        }

        private static DemoLightState EffectiveLightState(SPTVFXWorldLightEdit edit)
        {
            // The authored state is captured lazily from the fields and sanitized on first use.
            if (edit.AuthoredLight == null)
            {
                edit.AuthoredLight = CaptureLightState(edit);
                edit.AuthoredLight.Sanitize();
            }
            return edit.AnimatedLight ?? edit.AuthoredLight;
        }

        internal static void ApplyAnimationLightState(string id, DemoLightState a, DemoLightState b, float t, bool next)
        {
            SPTVFXWorldEditorController controller = _instance;
            if (controller == null) return;
            SPTVFXWorldLightEdit edit = controller._document.Lights.Find(value => value.Id == id);
            if (edit == null) return;
            // Passing two nulls ends animation control, and the authored state applies again.
            if (a == null && b == null) { edit.AnimatedLight = null; return; }
            if (edit.AuthoredLight == null)
            {
                edit.AuthoredLight = CaptureLightState(edit);
                edit.AuthoredLight.Sanitize();
            }
            if (edit.AnimatedLight == null) edit.AnimatedLight = new DemoLightState();
            // A missing endpoint falls back to the authored state; the result is blended into the
            // reused `AnimatedLight` object.
            DemoLightState.Blend(edit.AnimatedLight, a ?? edit.AuthoredLight, b ?? edit.AuthoredLight, t, next);
        }

        private void SyncLightVisualVisibility(SPTVFXWorldLightEdit edit)
        {
            if (!_runtimeLights.TryGetValue(edit.Id, out GameObject root) || root == null) return;
            Light light = root.GetComponent<Light>();
            Light source = GetCompositeSourceLight(root);
            // The source's visibility follows the main light, but only while the effective type is
            // PointSpot.
            if (source != null) source.enabled = light.enabled && EffectiveLightState(edit).Type == "PointSpot";
            SPTVFXLightVisuals visuals = root.GetComponent<SPTVFXLightVisuals>();
            if (visuals != null) visuals.SyncVisibility(light);
        }

        internal static GameObject CreateModelActor(string id, Vector3 position, List<IDisposable> retains)
        {
            if (_instance == null) throw new InvalidOperationException("The editor model library is not ready.");
            GameObject actor = _instance.SpawnImportedModel(id);
            // A failed spawn has already been reported; here it becomes an exception for the
            // caller.
            if (actor == null) throw new InvalidDataException("Could not load actor model: " + id);
            // The actor owns one compiled-model reference. The demo queue owns a
            // separate copy and is trimmed/restored independently.
            retains.Add(_instance.LoadImportedModel(id).Retain());
            actor.transform.position = position;
            SPTVFXImportedAnimationPlayer player = actor.GetComponent<SPTVFXImportedAnimationPlayer>();
            // Animation is flagged as driven by the actor system when the model has a player.
            if (player != null) player.ActorDriven = true;
            return actor;
        }

        internal static string UserModelsDirectory
        {
            // Exposes the imported-models folder under a second name.
            get { return ImportedModelsDirectory; }
        }

        internal static bool CanAddImportedModel
        {
            // Models can be added only while the controller exists and reports itself available.
            get { return _instance != null && _instance.IsAvailable; }
        }
    }
}
