/*
 * Rebuilds the replay's actors from a recorded project. For each recorded actor it either
 * reconstructs a visual ghost from the recorded profile or, when that is skipped or fails, falls
 * back to a proxy object. Each result's renderers are cached and the actor is stored by recorded
 * id. Before the actor loop, the door and reactive-prop caches are refreshed from the live scene
 * and the build counters are reset, so the final log describes only this build. Native attempts
 * report failures through RecordNativeFailure, whose per-id reason the proxy fallback reads back.
 * Helpers gather bundle paths and customization ids from a profile, disable components that would
 * move the skeleton on their own, and create per-weapon ghosts that are returned inactive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController
    {
        /// <summary>
        /// Cleanup runs first and the weapon states are built next, before any actor exists. The
        /// order matters because CreateRecordedWeaponGhosts, reached through
        /// TryCreateNativeReplayActor, looks up each actor's weapons in _replayWeaponStates. Actors
        /// are built one at a time and awaited in sequence, so the counters and the failure map are
        /// never touched by two actors at once.
        /// </summary>
        private async System.Threading.Tasks.Task BuildReplayActors(EFT.GameWorld world, bool hideViewerBody)
        {
            CleanupReplayActors();
            _replayWeaponStates = BuildRecordedWeaponStates(_project);
            CacheReplayDoors();
            CacheReplayReactiveProps();
            // These counters are changed in three places: TryCreateNativeReplayActor increments
            // the native count, the proxy branch below increments the proxy count, and
            // RecordNativeFailure increments the failure count. Clearing the failure map stops a
            // reason from an earlier build from being attached to a proxy built now.
            _nativeActorCount = 0;
            _proxyActorCount = 0;
            _nativeFailureCount = 0;
            _lastNativeError = string.Empty;
            _nativeActorFailures.Clear();
            DemoLog("replay actor build start | mode=" + FriendlyReplayMode(_replayMode) + " | host=" + _hostMode.ToString() + " | actors=" + (_project.Actors?.Count ?? 0).ToString() + " | profiles=" + GetProfileCaptureCount(_project).ToString() + " | currentMap=" + (world?.LocationId ?? "(none)") + " | " + ReplayMemoryStats() + " | " + ReplayEngineMemoryStats());

            _viewerPlayer = world.MainPlayer;
            // The viewer body's active flag is captured before the optional hiding step below
            // runs.
            if (_viewerPlayer?.PlayerBody != null) _viewerBodyWasActive = _viewerPlayer.PlayerBody.gameObject.activeSelf;
            if (hideViewerBody)
            {
                HideDedicatedHostPresentation();
                QuarantineDedicatedHost();
            }

            // The first frame supplies each actor's spawn position. An actor with no state in that
            // frame is placed at the world origin.
            DemoWorldFrame initial = _project.Frames[0];
            // Every mode except ProxyReplay attempts native reconstruction. In ProxyReplay mode
            // every actor goes straight to the proxy branch.
            bool tryNative = _replayMode != DemoReplayMode.ProxyReplay;
            System.Diagnostics.Stopwatch buildTimer = System.Diagnostics.Stopwatch.StartNew();
            foreach (DemoActorDefinition definition in _project.Actors)
            {
                long actorStartMs = buildTimer.ElapsedMilliseconds;
                DemoActorState state = FindActorState(initial, definition.Id);
                Vector3 position = state != null ? (Vector3)state.Position : Vector3.zero;
                ReplayActor replayActor = null;
                if (tryNative)
                {
                    DemoLog("native reconstruction candidate | host=" + _hostMode.ToString() + " | mode=" + _replayMode.ToString() + " | actorId=" + definition.Id + " | name=" + definition.Name + " | profileJsonLength=" + (definition.ProfileJson?.Length ?? 0).ToString() + " | captureMethod=" + (definition.ProfileCaptureMethod ?? "legacy/unknown"));
                    // Two gates are checked before the costly native attempt: missing profile
                    // JSON, or a profile that was captured by a named method but flagged as not
                    // ready. A profile with no capture method skips the readiness gate even when
                    // NativeReady is false. For example, NativeReady=false with a null
                    // ProfileCaptureMethod still reaches TryCreateNativeReplayActor.
                    if (string.IsNullOrWhiteSpace(definition.ProfileJson))
                    {
                        RecordNativeFailure(definition, "native unavailable: missing recorded profile");
                    }
                    else if (!definition.NativeReady && !string.IsNullOrEmpty(definition.ProfileCaptureMethod))
                    {
                        RecordNativeFailure(definition, "native unavailable: recorded profile failed capture-time readiness validation" + (string.IsNullOrEmpty(definition.ProfileCaptureError) ? string.Empty : " (" + definition.ProfileCaptureError + ")"));
                    }
                    else
                    {
                        replayActor = await TryCreateNativeReplayActor(world, definition, position);
                    }
                }

                // This branch is reached when native reconstruction was not attempted, was gated
                // above, or returned null after a caught failure. A null id is looked up as an
                // empty string, the same key RecordNativeFailure uses. When no failure was
                // recorded, nativeFailure stays null and the log explains the proxy from the mode.
                if (replayActor == null)
                {
                    _nativeActorFailures.TryGetValue(definition.Id ?? string.Empty, out string nativeFailure);
                    replayActor = new ReplayActor { RecordedId = definition.Id, NativeFailureReason = nativeFailure };
                    replayActor.Proxy = CreateReplayProxy(definition, position);
                    // The skeleton root is looked up on the proxy and then used to resolve the
                    // animator the replay drives.
                    Transform skeletonRoot = FindCanonicalSkeletonRoot(replayActor.Proxy.transform);
                    replayActor.Animator = ResolveBodyAnimator(replayActor.Proxy, skeletonRoot);
                    _proxyActorCount++;
                    DemoLog("proxy fallback created | actorId=" + definition.Id + " | name=" + definition.Name + " | reason=" + (string.IsNullOrEmpty(nativeFailure) ? (_replayMode == DemoReplayMode.ProxyReplay ? "proxy replay selected" : "recorded visual unavailable") : nativeFailure));
                }

                // Native and proxy actors go through the same renderer caching. They are stored by
                // recorded id, so a later actor with a duplicate id replaces the earlier entry.
                CacheReplayRenderers(replayActor);
                _replayActors[definition.Id] = replayActor;
                DemoLog("replay actor reconstructed | actorId=" + definition.Id + " | name=" + definition.Name + " | actorMs=" + (buildTimer.ElapsedMilliseconds - actorStartMs).ToString() + " | native=" + (replayActor != null && replayActor.IsNative).ToString());
            }
            // Grenades and the actor dropdown are rebuilt only after every actor is in
            // _replayActors.
            BuildReplayGrenades();
            RebuildActorDropdown();
            MELVERIOPlugin.Logger.LogInfo("SPTVFX replay actor build complete: mode=" + FriendlyReplayMode(_replayMode) + " native=" + _nativeActorCount + " proxies=" + _proxyActorCount + " nativeFailures=" + _nativeFailureCount);
            DemoLog("replay actor build complete | mode=" + FriendlyReplayMode(_replayMode) + " | host=" + _hostMode.ToString() + " | native=" + _nativeActorCount.ToString() + " | proxies=" + _proxyActorCount.ToString() + " | nativeFailures=" + _nativeFailureCount.ToString() + " | buildMs=" + buildTimer.ElapsedMilliseconds.ToString() + " | lastNativeError=" + (string.IsNullOrEmpty(_lastNativeError) ? "(none)" : _lastNativeError) + " | " + ReplayMemoryStats() + " | " + ReplayEngineMemoryStats());
        }

        /// <summary>
        /// Indexes the scene's doors by Id. Doors with a null or empty Id are skipped, and when ids
        /// repeat the first door found is kept. Unity's FindObjectsOfType without the
        /// includeInactive flag returns only active objects.
        /// </summary>
        private void CacheReplayDoors()
        {
            _replayDoors.Clear();
            _doorReplayWarnings.Clear();
            foreach (EFT.Interactive.Door door in UnityEngine.Object.FindObjectsOfType<EFT.Interactive.Door>())
            {
                if (door != null && !string.IsNullOrEmpty(door.Id) && !_replayDoors.ContainsKey(door.Id)) _replayDoors.Add(door.Id, door);
            }
            DemoLog("replay world-interaction cache built | doors=" + _replayDoors.Count.ToString());
        }


        /// <summary>
        /// Combines the props found in the scene with the hierarchies of separately tracked small
        /// physics objects, then indexes the props by Id and records which renderers belong to
        /// them.
        /// </summary>
        private void CacheReplayReactiveProps()
        {
            _replayReactiveProps.Clear();
            _replayVisibilityOwnedRenderers.Clear();
            _replaySmallPhysicsObjects.Clear();
            var discovered = new List<ReactiveWorldProp>();
            CollectReactiveWorldProps(discovered, _replaySmallPhysicsObjects);

            // The loop walks backwards so RemoveAt on a null entry does not shift the entries
            // still to be visited.
            for (int i = _trackedSmallPhysicsObjects.Count - 1; i >= 0; i--)
            {
                SmallPhysicsObject tracked = _trackedSmallPhysicsObjects[i];
                if (tracked == null)
                {
                    _trackedSmallPhysicsObjects.RemoveAt(i);
                    continue;
                }
                // The Contains check keeps an object out of the list twice when
                // CollectReactiveWorldProps has already found it.
                if (!_replaySmallPhysicsObjects.Contains(tracked)) _replaySmallPhysicsObjects.Add(tracked);
                AddSmallPhysicsObjectHierarchy(discovered, tracked);
            }

            // The first prop for each Id wins. Only props that are registered add their non-null
            // renderers to _replayVisibilityOwnedRenderers.
            foreach (ReactiveWorldProp prop in discovered)
            {
                if (prop == null || string.IsNullOrEmpty(prop.Id) || _replayReactiveProps.ContainsKey(prop.Id)) continue;
                _replayReactiveProps.Add(prop.Id, prop);
                if (prop.Renderers != null)
                {
                    foreach (Renderer renderer in prop.Renderers)
                    {
                        if (renderer != null) _replayVisibilityOwnedRenderers.Add(renderer);
                    }
                }
            }
            DemoLog("replay reactive-prop cache built | props=" + _replayReactiveProps.Count.ToString() + " | physicsObjects=" + _replaySmallPhysicsObjects.Count.ToString());
        }

        /// <summary>
        /// A null definition and a null id both use the empty-string key. The failure count grows
        /// once per distinct id, while the stored reason and _lastNativeError always hold the
        /// latest call. For example, two failures for id "a" leave the count at 1 and keep the
        /// second reason.
        /// </summary>
        private void RecordNativeFailure(DemoActorDefinition definition, string reason)
        {
            string id = (definition != null ? definition.Id : null) ?? string.Empty;
            if (!_nativeActorFailures.ContainsKey(id)) _nativeFailureCount++;
            _nativeActorFailures[id] = reason;
            _lastNativeError = ((definition != null ? definition.Name : null) ?? "unknown") + " / " + (string.IsNullOrEmpty(id) ? "(no id)" : id) + ": " + reason;
            DemoWarn("native reconstruction unavailable/failed | actorId=" + id + " | name=" + ((definition != null ? definition.Name : null) ?? "unknown") + " | reason=" + reason);
        }

        /// <summary>
        /// Builds a visual ghost for one actor from its recorded profile. Any exception leads to
        /// cleanup and a null return, which the caller treats as a proxy fallback. actorRetains
        /// collects the asset retains taken while building. On success they are moved into
        /// _replayAssetRetains; on failure they are released after the partly built objects are
        /// destroyed.
        /// </summary>
        private async System.Threading.Tasks.Task<ReplayActor> TryCreateNativeReplayActor(EFT.GameWorld world, DemoActorDefinition definition, Vector3 position)
        {
            GameObject visualRoot = null;
            List<IDisposable> actorRetains = new List<IDisposable>();
            Dictionary<string, GameObject> weaponGhosts = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            try
            {
                if (string.IsNullOrWhiteSpace(definition.ProfileJson))
                    throw new InvalidOperationException("recorded profile JSON is empty");

                string deserializeMethod;
                EFT.Profile deserializedProfile = DeserializeReplayProfile(definition, out deserializeMethod);
                if (deserializedProfile == null)
                    throw new InvalidOperationException("recorded profile could not be deserialized");
                // The id check runs only when the definition has an id, and the comparison is
                // ordinal, so a difference in case counts as a mismatch.
                if (!string.IsNullOrEmpty(definition.Id) && !string.Equals(deserializedProfile.Id, definition.Id, StringComparison.Ordinal))
                    throw new InvalidOperationException("recorded profile id mismatch: definition=" + definition.Id + " profile=" + (deserializedProfile.Id ?? "(none)"));

                string customizationSummary = deserializedProfile.Customization == null ? "(none)" : string.Join(",", System.Linq.Enumerable.Select(deserializedProfile.Customization, pair => pair.Key + "=" + (string)pair.Value));
                // A profile matches the live host when either its id or its nickname is equal to
                // the host's. A match is accepted only for the primary recorded actor. For any
                // other actor it throws, which sends that actor to the proxy fallback.
                bool matchesHostProfile = world?.MainPlayer?.Profile != null && (string.Equals(deserializedProfile.Id, world.MainPlayer.Profile.Id, StringComparison.Ordinal) || string.Equals(deserializedProfile.Nickname, world.MainPlayer.Profile.Nickname, StringComparison.Ordinal));
                bool expectedPrimaryActor = IsPrimaryRecordedActor(definition.Id);
                bool accidentallyMatchedHost = matchesHostProfile && !expectedPrimaryActor;
                DemoLog("recorded actor identity audit | actorId=" + definition.Id + " | displayName=" + definition.Name + " | side=" + definition.Side + " | role=" + definition.Role + " | recordedProfileId=" + (deserializedProfile.Id ?? "(none)") + " | recordedNickname=" + (deserializedProfile.Nickname ?? "(none)") + " | customization=" + customizationSummary + " | inventoryItems=" + GetInventoryItemCount(deserializedProfile).ToString() + " | weapon=" + (definition.InitialWeaponTemplate ?? "(none)") + "/" + (definition.InitialWeaponName ?? "(none)") + " | source=recorded profile | matchesHostProfile=" + matchesHostProfile.ToString() + " | expectedPrimaryActor=" + expectedPrimaryActor.ToString() + " | accidentallyMatchedHost=" + accidentallyMatchedHost.ToString());
                if (accidentallyMatchedHost)
                    throw new InvalidOperationException("recorded non-primary profile unexpectedly matches the live host profile");

                visualRoot = await BuildRecordedProfileVisualAsync(definition, deserializedProfile, position, actorRetains, System.Threading.CancellationToken.None);
                if (visualRoot == null) throw new InvalidOperationException("recorded visual ghost factory returned null");

                // The true argument lets GetComponentInChildren search inactive children. When no
                // PlayerBody is found, the visual root itself is used as the place to search for
                // the skeleton root.
                EFT.PlayerBody body = visualRoot.GetComponentInChildren<EFT.PlayerBody>(true);
                Transform skeletonRoot = FindCanonicalSkeletonRoot(body != null ? body.transform : visualRoot.transform);
                Animator animator = ResolveBodyAnimator(visualRoot, skeletonRoot);
                await CreateRecordedWeaponGhosts(deserializedProfile, definition, visualRoot, actorRetains, weaponGhosts);
                GameObject selectedWeapon = null;
                // The item id is preferred as the weapon key and the template is the fallback. For
                // example, an empty InitialWeaponItemId with template "T" gives the key "T". If no
                // ghost was made under that key, selectedWeapon stays null, but ActiveWeaponKey is
                // still set to the key.
                string selectedWeaponKey = string.IsNullOrEmpty(definition.InitialWeaponItemId) ? definition.InitialWeaponTemplate ?? string.Empty : definition.InitialWeaponItemId;
                if (!string.IsNullOrEmpty(selectedWeaponKey)) weaponGhosts.TryGetValue(selectedWeaponKey, out selectedWeapon);
                // Turns off animators and IK-style behaviours on the finished visual. It runs
                // after the weapon ghosts have been created.
                DisableReplayProceduralComponents(visualRoot);
                _nativeActorCount++;
                DemoLog("recorded visual replay actor ready | actorId=" + definition.Id + " | name=" + (definition.Name ?? "unknown") + " | finalProfileId=" + (deserializedProfile.Id ?? "(none)") + " | finalNickname=" + (deserializedProfile.Nickname ?? "(none)") + " | usedRecordedProfile=true | hostProfileFallback=false | deserializeMethod=" + deserializeMethod + " | bodyAnimator=" + (animator == null ? "(none)" : animator.name) + " | animatorParameters=" + (animator?.parameters?.Length ?? 0).ToString() + " | weapon=" + (definition.InitialWeaponName ?? definition.InitialWeaponTemplate ?? "unknown"));
                ReplayActor replayActor = new ReplayActor
                {
                    RecordedId = definition.Id,
                    Proxy = visualRoot,
                    Body = body,
                    Weapon = selectedWeapon,
                    Animator = animator,
                    VisualGhost = true
                };
                foreach (KeyValuePair<string, GameObject> entry in weaponGhosts) replayActor.Weapons[entry.Key] = entry.Value;
                replayActor.ActiveWeaponKey = selectedWeaponKey;
                visualRoot.SetActive(true);
                // Ownership of the retains moves to the shared list here. The local list is
                // cleared so it no longer refers to retains that the shared list now holds.
                _replayAssetRetains.AddRange(actorRetains);
                actorRetains.Clear();
                return replayActor;
            }
            catch (Exception ex)
            {
                // A TargetInvocationException is unwrapped one level so that the log and the
                // failure reason show the exception that was actually thrown inside the invoked
                // call.
                Exception cause = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                DemoError("recorded visual replay actor creation failed | actorId=" + definition.Id + " | name=" + definition.Name, cause);
                RecordNativeFailure(definition, cause.GetType().Name + " - " + cause.Message);
                // The weapon ghosts are deactivated and destroyed first, and then the visual root.
                // Retains are released only afterwards, and the list of destroyed instances (which
                // may include a null visualRoot) is passed along with them.
                List<UnityEngine.Object> failedInstances = new List<UnityEngine.Object> { visualRoot };
                foreach (GameObject ghost in weaponGhosts.Values)
                {
                    if (ghost == null) continue;
                    failedInstances.Add(ghost);
                    ghost.SetActive(false);
                    UnityEngine.Object.Destroy(ghost);
                }
                DestroyRecordedVisual(visualRoot);
                await ReleaseReplayAssetRetainsAfterDestroy(actorRetains, failedInstances);
                return null;
            }
        }

        /// <summary>
        /// Disables every enabled renderer under each WeaponPrefab found beneath the root. A
        /// WeaponPrefab on the root object itself is skipped. The logged count includes only
        /// renderers that were switched off, not ones that were already disabled.
        /// </summary>
        private static void HideEmbeddedPlayerBodyWeapons(GameObject visualRoot, string actorId)
        {
            if (visualRoot == null) return;
            int hidden = 0;
            foreach (WeaponPrefab weaponPrefab in visualRoot.GetComponentsInChildren<WeaponPrefab>(true))
            {
                if (weaponPrefab == null || weaponPrefab.gameObject == visualRoot) continue;
                foreach (Renderer renderer in weaponPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null && renderer.enabled) { renderer.enabled = false; hidden++; }
                }
            }
            DemoLog("embedded PlayerBody weapon visuals hidden | actorId=" + actorId + " | renderers=" + hidden.ToString());
        }

        /// <summary>
        /// Finds the first ".bundle" in the exception message, ignoring case, then walks backwards
        /// to the nearest whitespace, quote, apostrophe or '(' to get the path token. For example,
        /// the message `load "assets/a/b.bundle" failed` yields "assets/a/b.bundle" and returns
        /// true. The message "missing b.bundle" yields "b.bundle" but returns false because the
        /// token has no '/'. bundlePath keeps the extracted token even when the method returns
        /// false.
        /// </summary>
        private static bool TryExtractMissingBundlePath(Exception exception, out string bundlePath)
        {
            bundlePath = null;
            string text = exception?.Message;
            if (string.IsNullOrEmpty(text)) return false;
            int end = text.IndexOf(".bundle", StringComparison.OrdinalIgnoreCase);
            if (end < 0) return false;
            end += ".bundle".Length;
            int start = end;
            while (start > 0)
            {
                char c = text[start - 1];
                if (char.IsWhiteSpace(c) || c == '"' || c == '\'' || c == '(') break;
                start--;
            }
            bundlePath = text.Substring(start, end - start);
            return bundlePath.Length > ".bundle".Length && bundlePath.IndexOf('/') >= 0;
        }

        /// <summary>
        /// Returns null when there is no customization. If GetPartsWithVisual throws, the raw
        /// customization is used. For example, 5 raw parts against 4 visual parts returns the raw
        /// set, while 5 against 5 returns the visual set.
        /// </summary>
        private static EFT.BodyCustomization GetBestReplayCustomization(EFT.Profile profile, DemoActorDefinition definition)
        {
            EFT.BodyCustomization raw = profile?.Customization;
            if (raw == null) return null;
            EFT.BodyCustomization visual = null;
            try { visual = raw.GetPartsWithVisual(); }
            catch (Exception ex) { DemoWarn("recorded customization visual expansion failed; using raw customization | actorId=" + (definition?.Id ?? "(none)") + " | " + ex.Message); }

            int rawCount = raw.Count;
            int visualCount = visual?.Count ?? 0;
            if (visual != null && visualCount >= rawCount) return visual;

            // GetPartsWithVisual can return a visual subset that omits some raw parts.
            // Prefer the raw customization unless the visual conversion preserves every part.
            DemoWarn("recorded customization visual set did not include every raw part; using raw customization to preserve modded/backport hands | actorId=" + (definition?.Id ?? "(none)") + " | raw=" + rawCount.ToString() + " | visual=" + visualCount.ToString() + " | recordedIds=" + (definition?.CustomizationIds?.Count ?? 0).ToString() + " | recordedBundles=" + (definition?.CustomizationBundlePaths?.Count ?? 0).ToString());
            return raw;
        }

        /// <summary>
        /// The base player bundle is always in the set. The set ignores case, so paths that differ
        /// only in case are kept once. An exception part way through the equipment slots ends the
        /// slot scan but keeps every path added so far, including the customization paths.
        /// </summary>
        private static HashSet<string> CollectRecordedProfileBundlePaths(EFT.Profile profile, EFT.InventoryLogic.InventoryEquipment visualEquipment)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ReplayBasePlayerBundle };
            AddRecordedBundlePaths(paths, CollectRecordedProfileCustomizationBundlePaths(profile));
            try
            {
                if (visualEquipment != null)
                {
                    foreach (EFT.InventoryLogic.EquipmentSlot slotName in EFT.PlayerBody.SlotNames)
                    {
                        EFT.InventoryLogic.Item item = visualEquipment.GetSlot(slotName)?.ContainedItem;
                        if (item != null) AddRecordedBundlePaths(paths, EFT.InventoryLogic.ItemExtensions.GetPrefabPathsWithChildren(item));
                    }
                }
            }
            catch (Exception ex) { DemoWarn("recorded inventory bundle collection failed: " + ex.Message); }
            return paths;
        }

        /// <summary>
        /// Returns an empty set when there is no CustomizationSolver singleton or the profile has
        /// no customization. A failure in the visual pass does not remove the paths already added
        /// by the raw pass.
        /// </summary>
        private static HashSet<string> CollectRecordedProfileCustomizationBundlePaths(EFT.Profile profile)
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                EFT.CustomizationSolver solver = Comfort.Common.Singleton<EFT.CustomizationSolver>.Instance;
                if (solver != null && profile?.Customization != null)
                {
                    AddCustomizationBundlePaths(paths, solver, profile.Customization, "raw");
                    // Always resolve the raw customization and keep the visual subset
                    // as additive coverage.
                    try { AddCustomizationBundlePaths(paths, solver, profile.Customization.GetPartsWithVisual(), "visual"); }
                    catch (Exception ex) { DemoWarn("recorded visual customization bundle expansion failed: " + ex.Message); }
                }
            }
            catch (Exception ex) { DemoWarn("recorded customization bundle collection failed: " + ex.Message); }
            return paths;
        }

        /// <summary>
        /// Each entry is resolved in its own try block, so one bad lookup is logged and the
        /// remaining parts are still resolved. A resource with a blank path counts as unresolved.
        /// </summary>
        private static void AddCustomizationBundlePaths(HashSet<string> paths, EFT.CustomizationSolver solver, EFT.BodyCustomization customization, string source)
        {
            if (paths == null || solver == null || customization == null) return;
            foreach (KeyValuePair<EFT.EBodyModelPart, EFT.MongoID> customizationItem in customization)
            {
                try
                {
                    EFT.MongoID itemId = customizationItem.Value;
                    EFT.ResourceKey resource = solver.GetBundle(itemId);
                    if (resource != null && !string.IsNullOrWhiteSpace(resource.path)) paths.Add(resource.path);
                    else DemoWarn("recorded customization bundle unresolved | source=" + source + " | slot=" + customizationItem.Key.ToString() + " | id=" + (string)itemId);
                }
                catch (Exception ex) { DemoWarn("recorded customization bundle lookup failed | source=" + source + " | slot=" + customizationItem.Key.ToString() + " | id=" + (string)customizationItem.Value + " | " + ex.Message); }
            }
        }

        /// <summary>
        /// Each id is prefixed with its source, so the same part and item show up once as
        /// "raw:Body=x" and once as "visual:Body=x". The seen set, which ignores case, removes
        /// repeats only within the same prefix. The order is all raw entries first, then visual
        /// entries.
        /// </summary>
        private static List<string> CollectRecordedCustomizationIds(EFT.Profile profile)
        {
            List<string> ids = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddCustomizationIds(ids, seen, profile?.Customization, "raw");
            try { AddCustomizationIds(ids, seen, profile?.Customization?.GetPartsWithVisual(), "visual"); }
            catch (Exception ex) { DemoWarn("recorded visual customization id expansion failed: " + ex.Message); }
            return ids;
        }

        private static void AddCustomizationIds(List<string> ids, HashSet<string> seen, EFT.BodyCustomization customization, string source)
        {
            if (ids == null || seen == null || customization == null) return;
            foreach (KeyValuePair<EFT.EBodyModelPart, EFT.MongoID> customizationItem in customization)
            {
                string id = source + ":" + customizationItem.Key.ToString() + "=" + (string)customizationItem.Value;
                if (seen.Add(id)) ids.Add(id);
            }
        }

        /// <summary>
        /// Blank and whitespace-only paths are skipped; duplicates are dropped by whatever comparer
        /// the target set uses.
        /// </summary>
        private static void AddRecordedBundlePaths(HashSet<string> target, IEnumerable<string> paths)
        {
            if (target == null || paths == null) return;
            foreach (string path in paths)
            {
                if (!string.IsNullOrWhiteSpace(path)) target.Add(path);
            }
        }

        /// <summary>
        /// Disables every Animator under the root, including inactive ones. It also disables any
        /// MonoBehaviour, except PlayerBody, whose type name contains "IK", "PlayerBones",
        /// "ProceduralWeapon" or "BoneModifier". The match is a substring match that ignores case,
        /// so any type name containing "ik" in any case is disabled as well.
        /// </summary>
        private static void DisableReplayProceduralComponents(GameObject root)
        {
            if (root == null) return;
            foreach (Animator componentAnimator in root.GetComponentsInChildren<Animator>(true))
            {
                if (componentAnimator != null) componentAnimator.enabled = false;
            }
            foreach (MonoBehaviour component in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (component == null || component is EFT.PlayerBody) continue;
                string typeName = component.GetType().Name;
                if (typeName.IndexOf("IK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("PlayerBones", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("ProceduralWeapon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("BoneModifier", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    component.enabled = false;
                }
            }
        }

        /// <summary>
        /// Nothing is created when there are no weapon states or none for this actor. Each recorded
        /// weapon is built, deactivated and stored under its recorded key. A null result or an
        /// exception for one weapon is logged or skipped, and the rest are still built, so a
        /// missing held item never fails the whole actor.
        /// </summary>
        private async System.Threading.Tasks.Task CreateRecordedWeaponGhosts(EFT.Profile profile, DemoActorDefinition definition, GameObject actorRoot, List<IDisposable> assetRetains, Dictionary<string, GameObject> result)
        {
            Dictionary<string, DemoActorState> actorWeapons;
            if (_replayWeaponStates == null || !_replayWeaponStates.TryGetValue(definition.Id, out actorWeapons)) return;
            foreach (KeyValuePair<string, DemoActorState> recorded in actorWeapons)
            {
                try
                {
                    GameObject held = await CreateRecordedWeaponGhost(profile, definition, actorRoot, recorded.Value.WeaponItemId, recorded.Value.WeaponTemplate, assetRetains);
                    if (held == null) continue;
                    held.SetActive(false);
                    result[recorded.Key] = held;
                }
                catch (Exception ex) { DemoWarn("recorded held item unavailable | actorId=" + definition.Id + " | template=" + recorded.Value.WeaponTemplate + " | " + ex.Message); }
            }
        }

    }
}
