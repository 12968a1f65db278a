/*
 * Checks, stores and builds reusable prefab documents, each made of an optional cloned world
 * object, an optional parked car on that object, posed actors with one empty pose track each, and
 * lights. Capture copies scene state at a given time into pivot-relative form. Instantiate
 * deep-copies a stored prefab, issues fresh keys, shifts its times and moves it to a world
 * position. Both run Validate on their result. Save writes a temporary file, re-reads it through
 * Read and only then commits it. PreferenceBinding gathers the plugin's keyboard shortcut entries,
 * holds draft edits to them and saves the changed ones as one batch, restoring the old values if
 * saving fails.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO {
    /// <summary>Validates, stores and instantiates reusable prefab documents with their actors and light attachments.</summary>
    internal static class PrefabData {
        /// <summary>
        /// Validate matches Category against this array with case-sensitive equality, so "cars" is
        /// rejected even though FindOverwrite compares categories ignoring case.
        /// </summary>
        internal static readonly string[] Categories = { "Buildings", "Cars", "Actors" };

        /// <summary>
        /// Deep copy by a Newtonsoft round trip, so only state the serializer writes survives; a
        /// null reference comes back as null, which lets Capture pass a missing object straight
        /// through.
        /// </summary>
        internal static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        /// <summary>
        /// Throws InvalidDataException at the first broken rule and returns nothing on success;
        /// Read, LibraryFile, Instantiate and Capture all depend on it before they touch files or
        /// remap keys.
        /// </summary>
        internal static void Validate(DemoPrefab p) {
            // Beyond size limits, a prefab needs a 32-hex-digit "N" Guid id, one track per actor,
            // and at least an object or one actor.
            if (p == null || p.Version != 1 || !Guid.TryParseExact(p.Id, "N", out _) ||
                string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 120 ||
                !Categories.Contains(p.Category) || p.SourceMap?.Length > 256 ||
                p.Lights == null || p.Lights.Count > 32 ||
                p.Actors == null || p.Actors.Count > 16 ||
                p.ActorTracks == null || p.ActorTracks.Count != p.Actors.Count ||
                (p.Object == null && p.Actors.Count == 0))
                throw new InvalidDataException("Invalid prefab description or size.");
            // The object must be a clone and must name where its shape comes from: an imported
            // model, a primitive kind or a source target key.
            if (p.Object != null) {
                var o = p.Object;
                if (string.IsNullOrEmpty(o.TargetKey) || !o.IsClone ||
                    !SPTVFXDemoController.FinitePoseVector(o.LocalPosition) ||
                    !SPTVFXDemoController.FinitePoseVector(o.LocalScale) ||
                    !DriveModelBasis.Valid(o.LocalRotation) ||
                    (!string.IsNullOrEmpty(o.ImportedModelId) &&
                     !SPTVFXImportedModelData.ValidId(o.ImportedModelId)) ||
                    o.SourceTargetKey?.Length > 4096 || o.SourceTargetPath?.Length > 4096 ||
                    o.SourceTargetName?.Length > 512 ||
                    (string.IsNullOrEmpty(o.ImportedModelId) &&
                     string.IsNullOrEmpty(o.PrimitiveKind) &&
                     string.IsNullOrEmpty(o.SourceTargetKey)))
                    throw new InvalidDataException("Invalid prefab object.");
                // PrimitiveKind must parse as a Unity PrimitiveType, with the default
                // case-sensitive Enum.TryParse.
                if (!string.IsNullOrEmpty(o.PrimitiveKind) &&
                    !Enum.TryParse(o.PrimitiveKind, out PrimitiveType _))
                    throw new InvalidDataException("Invalid primitive.");
                ImportedModelPlaybackData.Validate(o.ImportedAnimation, true);
                o.Screen?.Validate();
                ObjectLightOverride.Validate(o.EmbeddedLights);
                ImportedAnimationSequenceData.ValidateModel(
                    o.ImportedAnimation, o.ImportedModelId);
                // Runs after ValidateModel, so an animation that has no imported model is still
                // rejected here.
                if (o.ImportedAnimation != null && string.IsNullOrEmpty(o.ImportedModelId))
                    throw new InvalidDataException(
                        "Imported animation requires an imported model.");
            }
            // A vehicle is only accepted as a parked car bound to the prefab's own object key,
            // with exactly one key and no recorded takes.
            if (p.Vehicle != null) {
                if (p.Object == null || p.Vehicle.TargetKey != p.Object.TargetKey ||
                    p.Vehicle.Drive == null || p.Vehicle.Drive.Takes.Count != 0 ||
                    p.Vehicle.Keys?.Count != 1 || !p.Vehicle.Drive.Parked.HasValue)
                    throw new InvalidDataException("A prefab vehicle must be a parked car without recorded takes.");
                DriveData.Validate(p.Vehicle);
            }
            // An empty definitions list is passed, so actors are checked without any scene actor
            // definitions.
            PoseActorData.Validate(p.Actors, new List<DemoActorDefinition>());
            PoseActorData.ValidateTracks(p.Actors, p.ActorTracks);
            // Removing each track's target from the set makes every track claim a different actor;
            // with the equal counts checked above, tracks and actors pair one to one. Example:
            // actors A and B with tracks targeting A and A fail on the second Remove(A). Pose
            // tracks must hold no keys, because the pose lives in each actor's BasePose.
            var actorTargets = new HashSet<string>(p.Actors.Select(a => a.Id));
            if (p.ActorTracks.Any(t => t == null || !actorTargets.Remove(t.TargetKey) ||
                t.Kind != DemoTrackKind.ActorPose || t.Keys.Count != 0))
                throw new InvalidDataException("Invalid prefab actor tracks.");
            // Every attachment that is not "World" must point at this prefab's own object or at
            // one of its actors, so an instantiated copy never refers to scene content outside
            // itself.
            foreach (var a in p.ActorTracks.Select(t => t.ActorAttachment).Concat(
                     p.Lights.Select(l => l?.Attachment)).Where(a => a != null && a.Kind != "World"))
                if (VehicleDriverData.IsObject(a)
                        ? a.ObjectKey != p.Object?.TargetKey
                        : a.Kind != "Actor" || !p.Actors.Any(v => v.Id == a.ActorId))
                    throw new InvalidDataException("Prefab attachment points outside the prefab.");
            // Light ids must be unique within the prefab, and lights may not be seated in a
            // vehicle. Intensity and range must fall inside DriveData.Range's bounds of 0 to
            // 100000 and 0 to 2000.
            var lightIds = new HashSet<string>();
            foreach (var l in p.Lights)
                if (l == null || VehicleSeatData.IsSeated(l.Attachment?.Kind) ||
                    string.IsNullOrEmpty(l.Id) || !lightIds.Add(l.Id) ||
                    l.Name?.Length > 120 ||
                    !SPTVFXDemoController.FinitePoseVector(l.Position) ||
                    !DriveModelBasis.Valid(l.Rotation) ||
                    !DriveData.Range(l.Intensity, 0f, 100000f) ||
                    !DriveData.Range(l.Range, 0f, 2000f))
                    throw new InvalidDataException("Invalid prefab light.");
        }

        internal static DemoPrefab Read(string path) {
            // The size is checked before ReadAllText, so an oversized file is never loaded into
            // memory.
            if (new FileInfo(path).Length > 16 * 1024 * 1024)
                throw new InvalidDataException("Prefab exceeds 16 MB.");
            // MaxDepth caps JSON nesting while parsing; Validate then rejects a null result or bad
            // content.
            var p = JsonConvert.DeserializeObject<DemoPrefab>(File.ReadAllText(path),
                new JsonSerializerSettings { MaxDepth = 80 });
            Validate(p);
            // LibraryPath is set only after validation, as an absolute path, so LibraryFile later
            // resolves Save and Delete to this same file.
            p.LibraryPath = Path.GetFullPath(path);
            return p;
        }

        /// <summary>
        /// Returns the prefab that saving under this name and category would overwrite, or null if
        /// there is none. Both name and category match ignoring case, and names also ignoring
        /// surrounding spaces.
        /// </summary>
        internal static DemoPrefab FindOverwrite(
            IEnumerable<DemoPrefab> library, string name, string category, string selectedId) {
            var sameName = library.Where(p =>
                string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // An explicit selection wins among duplicates. Otherwise two or more matches are
            // ambiguous: two "Barn" prefabs in Buildings with a selectedId matching neither
            // throws.
            var selected = sameName.FirstOrDefault(p => p.Id == selectedId);
            if (selected != null) return selected;
            if (sameName.Count > 1) throw new InvalidOperationException(
                "Several prefabs already have this name. Select the one to overwrite, or use a different name.");
            return sameName.FirstOrDefault();
        }

        /// <summary>
        /// Resolves the JSON file for a prefab, using its LibraryPath when set and otherwise
        /// "&lt;Id&gt;.json". The file must lie directly in the directory and not in a subfolder.
        /// Example: directory "C:\lib\" trims to "C:\lib", and "C:\lib\sub\x.json" has directory
        /// "C:\lib\sub", so it throws.
        /// </summary>
        private static string LibraryFile(string directory, DemoPrefab p) {
            Validate(p);
            string full = Path.GetFullPath(directory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string file = Path.GetFullPath(p.LibraryPath ?? Path.Combine(full, p.Id + ".json"));
            if (!string.Equals(Path.GetDirectoryName(file), full, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(file), ".json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Prefab file is outside the library.");
            return file;
        }

        internal static void Save(
            string directory, DemoPrefab p, bool overwrite = false) {
            string file = LibraryFile(directory, p);
            // A unique temporary name beside the target keeps the later Replace or Move on the
            // same volume.
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(directory);
            if (File.Exists(file) && !overwrite)
                throw new IOException("A prefab already exists here. Confirm overwrite first.");
            // Overwriting requires the file to still exist and still hold the same prefab id. This
            // catches a library that changed after the user picked the entry.
            if (overwrite && (!File.Exists(file) || Read(file).Id != p.Id))
                throw new IOException("The selected prefab changed or was removed. Refresh the library and try again.");
            try {
                // Prefabs whose actors carry animation clips are written unindented to keep the
                // file smaller.
                File.WriteAllText(temp, JsonConvert.SerializeObject(
                    p, p.Actors.Any(a => a.AnimationClips.Count > 0) ? Formatting.None : Formatting.Indented));
                // The written text is parsed and validated again, including the 16 MB cap, before
                // it replaces anything; a failure leaves the existing file untouched.
                Read(temp);
                if (overwrite) File.Replace(temp, file, null);
                else File.Move(temp, file);
                // LibraryPath is updated only after a successful commit. The finally block removes
                // the temporary file whenever it was not moved, for example after a failed write
                // or validation.
                p.LibraryPath = file;
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static void Delete(string directory, DemoPrefab p) {
            string file = LibraryFile(directory, p);
            // Uses the same id check as an overwriting Save, so a file that now holds a different
            // prefab is not deleted.
            if (!File.Exists(file) || Read(file).Id != p.Id)
                throw new IOException("The selected prefab changed or was removed. Refresh the library and try again.");
            File.Delete(file);
        }

        /// <summary>
        /// Shifts every world-space position in the prefab by delta; Capture uses it to go to
        /// pivot-relative form and Instantiate to come back out.
        /// </summary>
        internal static void Translate(DemoPrefab p, Vector3 delta) {
            if (p.Object != null) p.Object.LocalPosition = p.Object.LocalPosition + delta;
            if (p.Vehicle != null) {
                // Parked is a nullable struct, so Value returns a copy that must be written back
                // after its position changes.
                var frame = p.Vehicle.Drive.Parked.Value; frame.Position = frame.Position + delta;
                p.Vehicle.Drive.Parked = frame; p.Vehicle.Keys[0].Position = p.Vehicle.Keys[0].Position + delta;
            }
            // Actors whose track attachment counts as a posed passenger keep their poses
            // unshifted.
            var vehicleActors = new HashSet<string>(p.ActorTracks
                .Where(t => VehicleSeatData.IsPosedPassenger(t.ActorAttachment?.Kind))
                .Select(t => t.TargetKey));
            foreach (var actor in p.Actors)
                if (!vehicleActors.Contains(actor.Id)) {
                    actor.BasePose.Position = actor.BasePose.Position + delta;
                    if (actor.Animation?.ReferencePose != null)
                        actor.Animation.ReferencePose.Position = actor.Animation.ReferencePose.Position + delta;
                }
            // Assumes no null lights, which Validate guarantees for every prefab that reaches here
            // through Capture or Instantiate.
            foreach (var light in p.Lights) light.Position = light.Position + delta;
            // Attachment reference positions move with everything else, so offsets taken relative
            // to them stay the same.
            foreach (var a in p.ActorTracks.Select(t => t.ActorAttachment)
                .Concat(p.Lights.Select(l => l.Attachment)))
                if (a != null) a.ReferencePosition = a.ReferencePosition + delta;
        }

        /// <summary>
        /// Validates the source and works on a deep copy, so the library prefab is never changed.
        /// The keys map records each old object key and actor id against its new value, so the
        /// tracks and attachments can be remapped afterwards.
        /// </summary>
        internal static DemoPrefab Instantiate(DemoPrefab source, Vector3 position, float time) {
            Validate(source);
            var clone = Clone(source);
            var keys = new Dictionary<string, string>();
            if (clone.Object != null) {
                var o = clone.Object; o.CloneId = Guid.NewGuid().ToString("N");
                // A new clone id yields a new target key, so each placement is a separate object;
                // paths are cleared and visibility is reset.
                keys[o.TargetKey] = "SPTVFX_CLONE|" + o.CloneId; o.TargetKey = keys[o.TargetKey];
                o.TargetPath = null; o.Hidden = o.Deleted = false;
                o.ImportedAnimation =
                    ImportedModelPlaybackData.ShiftStart(o.ImportedAnimation, time);
                if (clone.Vehicle != null) {
                    var v = clone.Vehicle; v.TargetKey = o.TargetKey; v.TargetPath = null;
                    v.Drive.SourceKey = "prefab-source|" + o.CloneId; v.Drive.SourcePath = null;
                    // The vehicle's parked frame and its single key are stamped with the placement
                    // time; the frame copy is written back as in Translate.
                    var f = v.Drive.Parked.Value; f.Time = time; v.Drive.Parked = f; v.Keys[0].Time = time;
                }
            }
            foreach (var actor in clone.Actors) {
                var oldKey = actor.Id; actor.Id = "pose:" + Guid.NewGuid().ToString("N"); keys[oldKey] = actor.Id; actor.HideSource = false;
                // Each clip gets a new id and moves by time, so stored clips that begin at 0 start
                // at the placement time.
                foreach (var clip in actor.AnimationClips) { clip.Id = Guid.NewGuid().ToString("N"); clip.Start += time; }
            }
            // Dictionary lookups throw on an unknown key, but Validate has already ensured each
            // track targets one of the remapped actors.
            foreach (var t in clone.ActorTracks) t.TargetKey = keys[t.TargetKey];
            foreach (var light in clone.Lights) light.Id = Guid.NewGuid().ToString("N");
            foreach (var att in clone.ActorTracks.Select(t => t.ActorAttachment)
                .Concat(clone.Lights.Select(l => l.Attachment)).Where(a => a != null))
                if (VehicleDriverData.IsObject(att)) {
                    att.ObjectKey = keys[att.ObjectKey]; att.ObjectPath = null;
                } else if (att.Kind == "Actor") att.ActorId = keys[att.ActorId];
            // The stored prefab is relative to its pivot, so translating by position places it in
            // the world; a final Validate checks the remapped result.
            Translate(clone, position); Validate(clone); return clone;
        }

        /// <summary>
        /// Builds a prefab at a given time from an object, its vehicle and the lights and actors
        /// tied to them. Actors are included when their id is actorId or when they are attached to
        /// the captured object or vehicle.
        /// </summary>
        internal static DemoPrefab Capture(
            string name, string category, string map, SPTVFXWorldObjectEdit obj,
            DemoTimelineTrack vehicle, IList<SPTVFXWorldLightEdit> lights,
            IList<DemoPoseActor> actors, IList<DemoTimelineTrack> tracks,
            IList<DemoActorDefinition> definitions, Vector3 pivot,
            float time, string actorId = null) {
            var p = new DemoPrefab { Name = name, Category = category, SourceMap = map,
                Object = Clone(obj) };
            // The imported animation is shifted back by time, so it starts relative to the capture
            // moment.
            if (p.Object != null) p.Object.ImportedAnimation =
                    ImportedModelPlaybackData.ShiftStart(p.Object.ImportedAnimation, -time);
            var objects = new HashSet<string>();
            if (obj != null) objects.Add(obj.TargetKey);
            // Attachments may point at either the object key or the vehicle's drive source key;
            // both count as inside the prefab.
            if (vehicle?.Drive != null) objects.Add(vehicle.Drive.SourceKey);
            if (vehicle?.Drive != null) {
                var drive = vehicle.Drive.Copy(false); drive.ActiveTake = -1;
                if (vehicle.Route != null) drive.Audio = vehicle.Route.Audio.Copy();
                // The parked frame reads obj, so a vehicle with a drive must come with its object.
                // The frame uses the object's current pose at time 0.
                drive.Parked = new DemoDriveFrame { Position = obj.LocalPosition, Rotation = obj.LocalRotation, Time = 0f, Lights = true, Gear = 1 };
                p.Vehicle = new DemoTimelineTrack { Kind = DemoTrackKind.WorldObject, Name = vehicle.Name,
                    TargetKey = obj.TargetKey, TargetName = name, Drive = drive,
                    Keys = new List<DemoTimelineKey> { new DemoTimelineKey { Position = obj.LocalPosition,
                        Rotation = obj.LocalRotation, Scale = obj.LocalScale } } };
            }
            foreach (var actor in actors) {
                var track = tracks.FirstOrDefault(item =>
                    item.Kind == DemoTrackKind.ActorPose && item.TargetKey == actor.Id);
                if (actor.Id != actorId && !(VehicleDriverData.IsObject(track?.ActorAttachment) &&
                        objects.Contains(track.ActorAttachment.ObjectKey))) continue;
                var a = actor.Copy();
                a.Appearance = Clone(actor.Appearance ?? definitions.FirstOrDefault(d => d.Id == actor.SourceActorId));
                a.HideSource = false;
                // The actor's pose is sampled at time and baked into BasePose, and its animation
                // is dropped, so the pose track keeps no keys as Validate requires.
                SPTVFXDemoController.SampleIndependentPose(actor, track, time, false,
                    out var before, out var after, out var amount);
                a.BasePose = SPTVFXDemoController.InterpolateActorPose(before, after, amount);
                a.Animation = null;
                var t = new DemoTimelineTrack { Name = "Pose / " + a.Name, Kind = DemoTrackKind.ActorPose,
                    TargetKey = a.Id, TargetName = a.Name, ActorAttachment = Clone(track?.ActorAttachment) };
                // Object attachments are rebound to the captured object key, including those aimed
                // at the vehicle's source key. Without an object the attachment is dropped.
                if (VehicleDriverData.IsObject(t.ActorAttachment)) {
                    if (obj == null) t.ActorAttachment = null;
                    else { t.ActorAttachment.ObjectKey = obj.TargetKey;
                        t.ActorAttachment.ObjectPath = null; }
                }
                p.Actors.Add(a); p.ActorTracks.Add(t);
            }
            foreach (var l in lights) {
                var attachment = l.Attachment; if (attachment == null) continue;
                // Only lights attached to a captured object or to an included actor are copied;
                // unattached lights are skipped.
                if ((attachment.Kind == "Object" && objects.Contains(attachment.ObjectKey)) ||
                    (attachment.Kind == "Actor" && p.Actors.Any(v => v.Id == attachment.ActorId))) {
                    var clone = Clone(l); if (clone.Attachment.Kind == "Object") {
                        clone.Attachment.ObjectKey = obj.TargetKey; clone.Attachment.ObjectPath = null;
                    } p.Lights.Add(clone);
                }
            }
            var clips = p.Actors.SelectMany(a => a.AnimationClips).ToList();
            // Clip starts are rebased so the earliest becomes 0. Example: starts 4 and 6 become 0
            // and 2, and Instantiate later adds the placement time.
            if (clips.Count > 0) { float start = clips.Min(c => c.Start); foreach (var c in clips) c.Start -= start; }
            // Subtracting the pivot stores positions relative to it; Instantiate adds the chosen
            // placement position back.
            Translate(p, -pivot); Validate(p); return p;
        }
    }

    /// <summary>
    /// Wraps one keyboard-shortcut config entry with the value seen when it was read (Original) and
    /// a pending edit (Draft); Changed compares the two.
    /// </summary>
    internal sealed class PreferenceBinding {
        internal ConfigEntry<KeyboardShortcut> Entry; internal KeyboardShortcut Original, Draft;
        internal string Name => Entry.Definition.Key; internal string Context => Entry.Definition.Section;
        internal bool Changed => !Draft.Equals(Original); internal void Reset() => Draft = (KeyboardShortcut)Entry.DefaultValue;
        internal static System.Collections.Generic.List<PreferenceBinding> Read() {
            // Reflection finds the static fields of MELVERIOPlugin of type
            // ConfigEntry<KeyboardShortcut>, skips nulls, merges fields sharing one entry and
            // sorts by section, then key.
            return typeof(MELVERIOPlugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Where(f => f.FieldType == typeof(ConfigEntry<KeyboardShortcut>)).Select(f => (ConfigEntry<KeyboardShortcut>)f.GetValue(null)).Where(e => e != null).Distinct().OrderBy(e => e.Definition.Section).ThenBy(e => e.Definition.Key).Select(e => new PreferenceBinding { Entry = e, Original = e.Value, Draft = e.Value }).ToList();
        }
        internal static void Save(System.Collections.Generic.IEnumerable<PreferenceBinding> bindings) {
            var changed = bindings.Where(b => b.Changed).ToArray();
            // Before anything is written, an entry whose live value no longer equals Original
            // aborts the whole save.
            foreach (var b in changed) { var current = b.Entry.Value; if (!current.Equals(b.Original)) throw new InvalidOperationException(b.Name + " changed externally. Reopen Preferences to reload it."); }
            // Each config file is saved once, and its autosave flag is recorded so it can be
            // restored.
            var files = changed.Select(b => b.Entry.ConfigFile).Distinct().ToArray(); var autosave = files.ToDictionary(f => f, f => f.SaveOnConfigSet);
            // Autosave is switched off so setting each value does not write the file, then each
            // file is saved once. Original moves to Draft only after all saves succeed. On
            // failure, values return to Original, each file gets a best-effort save and the error
            // is rethrown; autosave flags are restored either way.
            try { foreach (var f in files) f.SaveOnConfigSet = false; foreach (var b in changed) b.Entry.Value = b.Draft; foreach (var f in files) f.Save(); foreach (var b in changed) b.Original = b.Draft; }
            catch { foreach (var b in changed) b.Entry.Value = b.Original; foreach (var f in files) { try { f.Save(); } catch { } } throw; }
            finally { foreach (var f in files) f.SaveOnConfigSet = autosave[f]; }
        }
    }
}
