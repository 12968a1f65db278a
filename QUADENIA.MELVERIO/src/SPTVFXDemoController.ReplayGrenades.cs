/*
 * Restores recorded actor profiles from JSON through up to three deserialization paths, builds
 * tinted capsules for actors, and replays recorded grenade tracks on native grenade models.
 * BuildReplayGrenades clears earlier visuals, then creates one inert, hidden model per usable
 * track and stores it in _replayGrenades under the track id. For a given time, ApplyReplayGrenades
 * binary-searches the two surrounding samples, toggles visibility, then poses the root, the child
 * parts and finally the anchor correction. That order matters because the anchor step corrects the
 * hierarchy after it has been posed. CleanupReplayGrenades destroys every stored model and empties
 * the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using EFT;
using EFT.InventoryLogic;
using Comfort.Common;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Tries the descriptor parser only when the capture method names it, then the game's
        /// serializer settings, then lenient Json.NET settings. The first path that yields a
        /// non-null Profile wins, and method reports which path that was. If every path fails or
        /// returns null, it throws InvalidOperationException.
        /// </summary>
        private static Profile DeserializeReplayProfile(
            DemoActorDefinition definition,
            out string method)
        {
            // An out parameter must be assigned before any return, so it starts empty and is
            // overwritten only by the path that succeeds.
            method = string.Empty;
            // Holds the latest failure from the earlier paths so the final exception can report it
            // next to the fallback's own error.
            Exception nativeFailure = null;

            // A null capture method becomes empty, so the case-insensitive search fails and
            // control goes straight to the serializer paths.
            if ((definition.ProfileCaptureMethod ?? string.Empty).IndexOf(
                    "complete-profile descriptor",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    ProfileDescriptor descriptor = definition.ProfileJson.ParseJsonTo<ProfileDescriptor>();
                    if (descriptor != null)
                    {
                        method = "EFT complete-profile descriptor";
                        return new Profile(descriptor);
                    }

                    // A null result is not an exception, but it is recorded so the combined
                    // message still names a cause if later paths also fail.
                    nativeFailure = new InvalidOperationException(
                        "descriptor parser returned null");
                }
                catch (Exception exception)
                {
                    // The failure is only logged here; execution continues to the serializer path
                    // below.
                    nativeFailure = exception;
                    DemoWarn(
                        "profile descriptor deserialization failed | actorId=" +
                        definition.Id + " | name=" + definition.Name + " | " +
                        exception.GetType().Name + " - " + exception.Message);
                }
            }

            try
            {
                Profile profile = JsonConvert.DeserializeObject<Profile>(
                    definition.ProfileJson,
                    EFT.EftJsonConverters.SerializerSettings);
                if (profile != null)
                {
                    method = "EFT serializer";
                    return profile;
                }
            }
            catch (Exception exception)
            {
                // Overwrites any descriptor failure, so only the most recent earlier failure
                // reaches the final message.
                nativeFailure = exception;
                DemoWarn(
                    "profile deserialization primary path failed | actorId=" +
                    definition.Id + " | name=" + definition.Name + " | " +
                    exception.GetType().Name + " - " + exception.Message);
            }

            try
            {
                // Reference loops, nulls and unknown members are ignored so partially matching
                // JSON can still bind; Json.NET throws if nesting exceeds MaxDepth.
                JsonSerializerSettings fallbackSettings = new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    MaxDepth = 96
                };
                Profile profile = JsonConvert.DeserializeObject<Profile>(
                    definition.ProfileJson,
                    fallbackSettings);
                if (profile != null)
                {
                    method = "fallback serializer";
                    return profile;
                }
            }
            catch (Exception fallbackFailure)
            {
                // When no earlier path threw, the message reads "returned null" for the primary
                // part; the fallback exception is kept as the inner exception.
                throw new InvalidOperationException(
                    "profile deserialization failed (primary: " +
                    (nativeFailure == null
                        ? "returned null"
                        : nativeFailure.GetType().Name + " - " +
                          nativeFailure.Message) +
                    "; fallback: " + fallbackFailure.GetType().Name + " - " +
                    fallbackFailure.Message + ")",
                    fallbackFailure);
            }

            // Reached only when the fallback returned null without throwing.
            throw new InvalidOperationException(
                "profile deserialization returned null on both serializer paths");
        }

        /// <summary>
        /// Builds a capsule at the given world position with its collider disabled, so it shows a
        /// position without blocking physics or raycasts.
        /// </summary>
        private static GameObject CreateReplayProxy(
            DemoActorDefinition definition,
            Vector3 position)
        {
            GameObject proxy = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            proxy.name = "SPTVFX Replay Proxy " + definition.Name;
            proxy.transform.position = position;

            Collider collider = proxy.GetComponent<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }

            Renderer renderer = proxy.GetComponent<Renderer>();
            if (renderer != null)
            {
                string side = definition.Side ?? string.Empty;
                // Usec is tested before Bear, so a side containing both turns blue; any other
                // side, including a null one, turns green.
                Color color = side.IndexOf("Usec", StringComparison.OrdinalIgnoreCase) >= 0
                    ? new Color(0.2f, 0.45f, 0.75f, 0.85f)
                    : side.IndexOf("Bear", StringComparison.OrdinalIgnoreCase) >= 0
                        ? new Color(0.7f, 0.28f, 0.2f, 0.85f)
                        : new Color(0.48f, 0.62f, 0.3f, 0.85f);
                // Assigning through material gives this proxy its own material instance, so the
                // tint does not change other capsules.
                renderer.material.color = color;
            }

            return proxy;
        }

        private void BuildReplayGrenades()
        {
            // Runs first so a rebuild never keeps visuals from the previous build, and the
            // dictionary is empty even when the project has no grenades.
            CleanupReplayGrenades();
            if (_project?.Grenades == null)
            {
                return;
            }

            foreach (DemoGrenadeTrack track in _project.Grenades)
            {
                // Skips tracks that cannot be keyed, instantiated from a template, or sampled.
                if (track == null
                    || string.IsNullOrEmpty(track.Id)
                    || string.IsNullOrEmpty(track.TemplateId)
                    || track.Samples == null
                    || track.Samples.Count == 0)
                {
                    continue;
                }

                // Null means creation failed; CreateReplayGrenadeVisual has already logged a
                // warning.
                GameObject visual = CreateReplayGrenadeVisual(track);
                if (visual == null)
                {
                    continue;
                }

                ReplayGrenade replay = new ReplayGrenade
                {
                    Track = track,
                    Visual = visual,
                    VisualAnchor = ResolveGrenadeVisualAnchor(visual),
                    PartMap = BuildReplayGrenadePartMap(visual)
                };
                // Hidden until ApplyReplayGrenades finds the replay time inside the track's sample
                // range.
                visual.SetActive(false);
                // A later track with the same id replaces the earlier entry.
                _replayGrenades[track.Id] = replay;
            }

            // tracks counts every entry, including skipped ones, so a gap between the two numbers
            // shows tracks that were skipped, failed or shared an id.
            DemoLog(
                "grenade replay visuals built | tracks=" +
                (_project.Grenades?.Count ?? 0) +
                " | nativeVisuals=" + _replayGrenades.Count);
        }

        /// <summary>
        /// Creates a new item with a freshly generated id from the track's template and asks the
        /// objects factory for its model. It then makes the model purely visual, so only the replay
        /// moves it. Any failure is logged and turned into a null return.
        /// </summary>
        private static GameObject CreateReplayGrenadeVisual(DemoGrenadeTrack track)
        {
            try
            {
                ItemFactory itemFactory = Singleton<ItemFactory>.Instance;
                ObjectsFactory objectsFactory = Singleton<ObjectsFactory>.Instance;
                // Throwing here sends missing singletons through the same catch and warning as the
                // other failures.
                if (itemFactory == null || objectsFactory == null)
                {
                    throw new InvalidOperationException(
                        "item factory or pool manager unavailable");
                }

                string itemId = MongoID.Generate(false);
                EFT.InventoryLogic.Item item = itemFactory.CreateItem(
                    itemId,
                    track.TemplateId,
                    null);
                if (item == null)
                {
                    throw new InvalidOperationException(
                        "grenade item factory returned null");
                }

                GameObject visual = objectsFactory.CreateItem(item, false);
                if (visual == null)
                {
                    throw new InvalidOperationException(
                        "grenade visual pool returned null");
                }

                visual.name = "SPTVFX Recorded Grenade " + track.TemplateId;
                // Detaches the model while keeping its world pose, so the world-space positions
                // set later are not offset by a parent.
                visual.transform.SetParent(null, true);
                // The true argument includes inactive children, so parts that activate later are
                // neutralized too.
                foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }
                // Kinematic bodies without collisions keep physics from fighting the positions
                // written each frame.
                foreach (Rigidbody rigidbody in visual.GetComponentsInChildren<Rigidbody>(true))
                {
                    rigidbody.isKinematic = true;
                    rigidbody.detectCollisions = false;
                }
                // Disabling Throwable components keeps their own update logic from acting on the
                // replayed model.
                foreach (Throwable throwable in visual.GetComponentsInChildren<Throwable>(true))
                {
                    throwable.enabled = false;
                }
                // Stops and clears any particles the pooled model carries, so no leftover emission
                // appears on it.
                foreach (ParticleSystem particle in visual.GetComponentsInChildren<ParticleSystem>(true))
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }

                DemoLog(
                    "grenade replay visual ready | id=" + track.Id +
                    " | template=" + track.TemplateId +
                    " | renderers=" +
                    visual.GetComponentsInChildren<Renderer>(true).Length);
                return visual;
            }
            catch (Exception exception)
            {
                // track may be null here, so both fields fall back to placeholder text.
                DemoWarn(
                    "grenade replay visual unavailable | id=" +
                    (track?.Id ?? "(null)") +
                    " | template=" +
                    (track?.TemplateId ?? "(none)") +
                    " | " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps each descendant's path relative to the root, and also its bare name, to its
        /// transform. ApplyReplayGrenadeParts can then resolve captured part paths in full or by
        /// their last segment. Lookups are ordinal, and on duplicates the first transform seen for
        /// a key wins.
        /// </summary>
        private static Dictionary<string, Transform> BuildReplayGrenadePartMap(
            GameObject visual)
        {
            var result = new Dictionary<string, Transform>(StringComparer.Ordinal);
            if (visual == null)
            {
                return result;
            }

            foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped because it has no relative path; its pose is set directly
                // from the samples.
                if (transform == null || transform == visual.transform)
                {
                    continue;
                }
                string path = RelativeTransformPath(visual.transform, transform);
                // The ContainsKey check keeps the first transform for a repeated path instead of
                // throwing on Add.
                if (!string.IsNullOrEmpty(path) && !result.ContainsKey(path))
                {
                    result.Add(path, transform);
                }

                // Keep a leaf-name alias for captures that only supplied the
                // last segment; full paths are added first and win.
                if (!string.IsNullOrEmpty(transform.name) && !result.ContainsKey(transform.name))
                {
                    result.Add(transform.name, transform);
                }
            }
            return result;
        }

        /// <summary>
        /// Poses every stored grenade model for the given replay time. Entries with no track, no
        /// samples or no model are skipped.
        /// </summary>
        private void ApplyReplayGrenades(float time)
        {
            foreach (ReplayGrenade replay in _replayGrenades.Values)
            {
                DemoGrenadeTrack track = replay == null ? null : replay.Track;
                GameObject visual = replay == null ? null : replay.Visual;
                if (track == null
                    || track.Samples == null
                    || track.Samples.Count == 0
                    || visual == null)
                {
                    continue;
                }

                // from and to bracket the time; interpolation is clamped to 0..1 by InverseLerp.
                FindGrenadeSamples(
                    track,
                    time,
                    out DemoGrenadeSample from,
                    out DemoGrenadeSample to,
                    out float interpolation);
                // Visible only inside the first-to-last sample range and while from is active. If
                // to is inactive, the model shows only until to's time. Example: from is active at
                // 1.0 and to is inactive at 1.2. At 1.1 the model shows; at 1.2 it is hidden
                // because 1.2 is not below 1.1999.
                bool visible = time >= track.Samples[0].Time
                    && time <= track.Samples[track.Samples.Count - 1].Time
                    && from.Active
                    && (to.Active || time < to.Time - 0.0001f);
                // SetActive is called only when the state actually changes.
                if (visible != visual.activeSelf)
                {
                    visual.SetActive(visible);
                }
                if (!visible)
                {
                    continue;
                }

                // The root is posed first because the part and anchor steps below work relative to
                // it.
                visual.transform.SetPositionAndRotation(
                    InterpolateGrenadePosition(
                        from,
                        to,
                        interpolation),
                    InterpolateGrenadeRotation(
                        from,
                        to,
                        interpolation));
                ApplyReplayGrenadeParts(
                    replay,
                    from,
                    to,
                    interpolation);
                AlignReplayGrenadeAnchor(
                    replay,
                    from,
                    to,
                    interpolation);
            }
        }

        /// <summary>
        /// Runs a lower-bound binary search for the first sample whose Time is at least the given
        /// time. It needs samples sorted ascending by Time and at least one sample, which callers
        /// check. Example: times 0, 0.5, 1.0 and time 0.6 give left 1, right 2 and interpolation
        /// 0.2. A time before the first sample gives from and to as the same first sample with
        /// interpolation 0. A time after the last sample gives the last two samples with
        /// interpolation 1.
        /// </summary>
        private static void FindGrenadeSamples(
            DemoGrenadeTrack track,
            float time,
            out DemoGrenadeSample from,
            out DemoGrenadeSample to,
            out float interpolation)
        {
            List<DemoGrenadeSample> samples = track.Samples;
            int low = 0;
            int high = samples.Count - 1;
            while (low < high)
            {
                int mid = (low + high) >> 1;
                if (samples[mid].Time < time)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid;
                }
            }

            // low already lies between 0 and Count - 1 when samples exist; the clamp and Max keep
            // the indices valid.
            int right = Mathf.Clamp(low, 0, samples.Count - 1);
            int left = Mathf.Max(0, right - 1);
            from = samples[left];
            to = samples[right];
            interpolation = Mathf.InverseLerp(from.Time, to.Time, time);
        }

        /// <summary>
        /// Returns a cubic Hermite point between two samples, using each sample's velocity as its
        /// tangent. The result equals from's position at 0 and to's position at 1. At 0.5 the
        /// weights are 0.5, 0.125, 0.5 and -0.125.
        /// </summary>
        private static Vector3 InterpolateGrenadePosition(
            DemoGrenadeSample from,
            DemoGrenadeSample to,
            float interpolation)
        {
            if (from == null)
            {
                return to == null ? Vector3.zero : to.Position;
            }
            // The same sample on both sides happens with a single sample or a time at or before
            // the first sample.
            if (to == null || from == to)
            {
                return from.Position;
            }

            // Collision and detonation samples are interpolated linearly;
            // ordinary flight samples use a Hermite curve.
            if (from.Collision || to.Collision || from.Detonated || to.Detonated)
            {
                return Vector3.Lerp(from.Position, to.Position, interpolation);
            }

            // Velocities are per second, so they are scaled by the segment length to act as
            // tangents over that span. The floor stops two samples with the same time from
            // collapsing the tangents to zero.
            float deltaTime = Mathf.Max(0.0001f, to.Time - from.Time);
            Vector3 p0 = from.Position;
            Vector3 p1 = to.Position;
            Vector3 v0 = from.Velocity * deltaTime;
            Vector3 v1 = to.Velocity * deltaTime;
            float u = Mathf.Clamp01(interpolation);
            float u2 = u * u;
            float u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * p0
                 + (u3 - 2f * u2 + u) * v0
                 + (-2f * u3 + 3f * u2) * p1
                 + (u3 - u2) * v1;
        }

        /// <summary>
        /// Slerps the root rotation between the samples, with the same null and same-sample
        /// shortcuts as the position.
        /// </summary>
        private static Quaternion InterpolateGrenadeRotation(
            DemoGrenadeSample from,
            DemoGrenadeSample to,
            float interpolation)
        {
            if (from == null)
            {
                return to == null ? Quaternion.identity : to.Rotation;
            }
            if (to == null || from == to)
            {
                return from.Rotation;
            }
            return Quaternion.Slerp(
                from.Rotation,
                to.Rotation,
                Mathf.Clamp01(interpolation));
        }

        /// <summary>
        /// For each captured part in the from sample, finds the model's transform by full path or
        /// else by last segment. It blends local position, rotation and optional scale toward the
        /// to sample's part with the same path. When to has no such path, the part holds its from
        /// pose.
        /// </summary>
        private static void ApplyReplayGrenadeParts(
            ReplayGrenade replay,
            DemoGrenadeSample from,
            DemoGrenadeSample to,
            float interpolation)
        {
            if (replay?.PartMap == null || from?.Parts == null)
            {
                return;
            }

            Dictionary<string, DemoBonePose> toLookup =
                GetGrenadePartLookup(to);
            int matched = 0;
            foreach (DemoBonePose fromPart in from.Parts)
            {
                // && binds tighter than ||: a part is skipped when its path is empty, or when the
                // full path misses and its last segment is empty or also misses. Example:
                // "Body/Pin" not in the map is retried as "Pin".
                if (string.IsNullOrEmpty(fromPart.Path) ||
                    !replay.PartMap.TryGetValue(fromPart.Path, out Transform bone) &&
                     (string.IsNullOrEmpty(fromPart.Path.Split('/').LastOrDefault()) ||
                      !replay.PartMap.TryGetValue(fromPart.Path.Split('/').LastOrDefault(), out bone)))
                {
                    continue;
                }
                if (bone == null)
                {
                    continue;
                }
                matched++;
                DemoBonePose toPart;
                if (toLookup == null ||
                    !toLookup.TryGetValue(fromPart.Path, out toPart))
                {
                    // Lerping a pose to itself leaves the part still for the rest of this segment.
                    toPart = fromPart;
                }
                bone.localPosition = Vector3.Lerp(
                    fromPart.LocalPosition,
                    toPart.LocalPosition,
                    interpolation);
                bone.localRotation = Quaternion.Slerp(
                    fromPart.LocalRotation,
                    toPart.LocalRotation,
                    interpolation);
                // Scale is written only when a sample has one. A missing from scale uses the
                // bone's current scale, and a missing to scale holds the from value.
                if (fromPart.HasScale || toPart.HasScale)
                {
                    Vector3 fromScale = fromPart.HasScale
                        ? fromPart.LocalScale
                        : bone.localScale;
                    Vector3 toScale = toPart.HasScale
                        ? toPart.LocalScale
                        : fromScale;
                    bone.localScale = Vector3.Lerp(
                        fromScale,
                        toScale,
                        interpolation);
                }
                // Active flags cannot be blended, so whichever sample is nearer wins, switching at
                // interpolation 0.5.
                DemoBonePose activeState =
                    interpolation < .5f ? fromPart : toPart;
                if (activeState.HasActiveState &&
                    bone.gameObject.activeSelf != activeState.Active)
                {
                    bone.gameObject.SetActive(activeState.Active);
                }
            }
            // Logged once per built replay, on the first call that reaches here; each rebuild
            // creates new ReplayGrenade objects, so the log repeats after a rebuild.
            if (!replay.MappingLogged)
            {
                replay.MappingLogged = true;
                DemoLog(
                    "grenade visual mapping | id=" + replay.Track.Id +
                    " | captured=" + from.Parts.Count +
                    " | replay=" + replay.PartMap.Count +
                    " | matches=" + matched);
            }
        }

        /// <summary>
        /// Builds the path lookup for a sample once and caches it on the sample, so later frames
        /// reuse it. The first part per path wins, and later changes to Parts are not reflected in
        /// the cache.
        /// </summary>
        private static Dictionary<string, DemoBonePose> GetGrenadePartLookup(
            DemoGrenadeSample sample)
        {
            if (sample?.Parts == null)
            {
                return null;
            }
            if (sample.PartLookup != null)
            {
                return sample.PartLookup;
            }
            sample.PartLookup = new Dictionary<string, DemoBonePose>(
                StringComparer.Ordinal);
            foreach (DemoBonePose part in sample.Parts)
            {
                if (!string.IsNullOrEmpty(part.Path) &&
                    !sample.PartLookup.ContainsKey(part.Path))
                {
                    sample.PartLookup.Add(part.Path, part);
                }
            }
            return sample.PartLookup;
        }

        /// <summary>
        /// After the root and parts are posed, moves the whole model so its anchor transform
        /// matches the recorded anchor pose. It rotates by the difference between the recorded and
        /// current anchor rotations, then translates by the remaining position offset. Nothing
        /// happens without an anchor on both the model and the from sample; if to has no anchor,
        /// the from anchor pose is used.
        /// </summary>
        private static void AlignReplayGrenadeAnchor(
            ReplayGrenade replay,
            DemoGrenadeSample from,
            DemoGrenadeSample to,
            float interpolation)
        {
            if (replay?.Visual == null ||
                replay.VisualAnchor == null ||
                from == null ||
                !from.HasVisualAnchor)
            {
                return;
            }
            Vector3 toPosition = to != null && to.HasVisualAnchor
                ? Vector3.Lerp(
                    from.VisualAnchorPosition,
                    to.VisualAnchorPosition,
                    interpolation)
                : from.VisualAnchorPosition;
            Quaternion toRotation = to != null && to.HasVisualAnchor
                ? Quaternion.Slerp(
                    from.VisualAnchorRotation,
                    to.VisualAnchorRotation,
                    interpolation)
                : from.VisualAnchorRotation;
            Quaternion rotation =
                toRotation * Quaternion.Inverse(replay.VisualAnchor.rotation);
            // Rotation turns the model about its own pivot, which moves the anchor, so the
            // position delta must be read afterward for the anchor to land exactly on the recorded
            // position.
            replay.Visual.transform.rotation =
                rotation * replay.Visual.transform.rotation;
            replay.Visual.transform.position +=
                toPosition - replay.VisualAnchor.position;
        }

        /// <summary>
        /// Hides each model at once because Destroy only takes effect at the end of the frame, then
        /// empties the dictionary so no destroyed model is used again.
        /// </summary>
        private void CleanupReplayGrenades()
        {
            foreach (ReplayGrenade replay in _replayGrenades.Values)
            {
                if (replay?.Visual != null)
                {
                    replay.Visual.SetActive(false);
                    Destroy(replay.Visual);
                }
            }
            _replayGrenades.Clear();
        }
    }
}
