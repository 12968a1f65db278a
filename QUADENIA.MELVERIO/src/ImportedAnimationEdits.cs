/*
 * Holds correction edits layered onto one source clip of an imported model, plus the timeline
 * placements that carry them. Read rejects large files, deserializes the JSON and passes the
 * result through Validate. Validate checks the header fields, then each channel's id and rest
 * pose, then each key. Save validates, writes a temporary file, re-reads it through Read and only
 * then commits it. Copy on both types is a JSON round trip, so a copy holds no references to its
 * source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    [Serializable]
    sealed class ImportedAnimationEdits
    {
        /// <summary>
        /// Validate requires Version 1 and keeps SourceClip in 0..63; it indexes the model's clips.
        /// </summary>
        public int Version = 1, SourceClip;
        public string Model;
        public ActorAnimationClip Clip;
        internal ImportedAnimationEdits Copy()
        {
            return JsonConvert.DeserializeObject<ImportedAnimationEdits>(JsonConvert.SerializeObject(this));
        }
        /// <summary>
        /// Accepts only the canonical form "node:N" with N at least 0. The last comparison rebuilds
        /// the string, so "node:07", "node:+7" or "node: 7" fail even though int.TryParse reads
        /// them.
        /// </summary>
        internal static bool Node(string id, out int node)
        {
            node = -1;
            return id != null && id.StartsWith("node:", StringComparison.Ordinal) && int.TryParse(id.Substring(5), out node)
                && node >= 0 && id == "node:" + node;
        }

        /// <summary>
        /// Parses "shape:part:target" with the same canonical check: "shape:3:12" gives part 3 and
        /// target 12, while "shape:3:12:0" fails on the piece count. Use the outs only when this
        /// returns true.
        /// </summary>
        internal static bool Shape(string id, out int part, out int target)
        {
            part = target = -1;
            string[] bits = id?.Split(':');
            return bits != null && bits.Length == 3 && bits[0] == "shape" && int.TryParse(bits[1], out part)
                && int.TryParse(bits[2], out target) && part >= 0 && target >= 0 && id == "shape:" + part + ":" + target;
        }

        /// <summary>
        /// Throws InvalidDataException at the first broken rule and returns quietly for null.
        /// Callers that must not get null check it themselves, as Read does.
        /// </summary>
        internal static void Validate(ImportedAnimationEdits edits)
        {
            if (edits == null) return;
            var clip = edits.Clip;
            // Frames is capped at one day of frames: at 30 fps the limit is 30 × 86400 =
            // 2,592,000.
            if (edits.Version != 1 || !SPTVFXImportedModelData.ValidId(edits.Model)
                || edits.SourceClip < 0 || edits.SourceClip >= 64 || clip == null
                || ((clip.Version != 1 && clip.Version != 2) || clip.Id?.Length != 32 || !clip.Id.All(Uri.IsHexDigit)
                    || string.IsNullOrWhiteSpace(clip.Name) || clip.Name.Length > 100
                    || clip.Fps < 1 || clip.Fps > 120 || clip.Frames < 1 || clip.Frames > clip.Fps * 86400
                    || clip.Channels == null || clip.Channels.Count > 8192 || clip.EquipmentMode != 0
                    || clip.Equipment != null || clip.Contacts?.Count > 0))
                throw new InvalidDataException("Invalid imported animation edits.");
            // ids rejects duplicate channel ids. keys sums the key counts over all channels, so
            // the 200000 cap applies to the whole clip rather than to each channel.
            HashSet<string> ids = new HashSet<string>();
            int keys = 0;
            foreach (ActorAnimationChannel channel in clip.Channels)
            {
                int node, part, target;
                // The id must be a node id below 2048, or a shape id with part below 4096 and
                // target below 64; anything else, including a null id, fails.
                if (channel == null || !ids.Add(channel.Id) || channel.Path == null || channel.Path.Length > 4096
                    || channel.Rest == null
                    || ((!Node(channel.Id, out node) || node >= 2048) && (!Shape(channel.Id, out part, out target) || part >= 4096 || target >= 64))
                    || channel.Keys == null || (keys += channel.Keys.Count) > 200000)
                    throw new InvalidDataException("Invalid imported animation channel.");
                ActorAnimationData.ValidateTransform(channel.Rest.Position, channel.Rest.Rotation, channel.Rest.Scale);
                DemoQuaternion rest = channel.Rest.Rotation;
                // Rest must be the identity: zero position, scale exactly one, and rotation within
                // 1e-6 of plus or minus identity. The player adds and multiplies these channels
                // onto the sampled source pose.
                if (((UnityEngine.Vector3)channel.Rest.Position).sqrMagnitude != 0f
                    || Math.Abs(rest.X) + Math.Abs(rest.Y) + Math.Abs(rest.Z) > 1e-6f || Math.Abs(Math.Abs(rest.W) - 1f) > 1e-6f
                    || ((UnityEngine.Vector3)channel.Rest.Scale - UnityEngine.Vector3.one).sqrMagnitude != 0f)
                    throw new InvalidDataException("Invalid correction rest pose.");
                // Frames must strictly increase, so duplicate frames fail. Frame 0 passes because
                // previous starts at -1, and the last key may sit exactly on clip.Frames.
                int previous = -1;
                foreach (ActorAnimationKey key in channel.Keys)
                {
                    if (key == null || key.Frame <= previous || key.Frame > clip.Frames || key.Ease < 0 || key.Ease > 2)
                        throw new InvalidDataException("Invalid imported animation key.");
                    previous = key.Frame;
                    ActorAnimationData.ValidateTransform(key.Position, key.Rotation, key.Scale);
                    ActorAnimationPrecision.ValidateCurves(key);
                }
            }
        }

        internal static ImportedAnimationEdits Read(string path)
        {
            // The size check runs before any reading, so a file over 32 MiB is never loaded.
            if (new FileInfo(path).Length > 32 * 1024 * 1024) throw new InvalidDataException("Animation clip is too large.");
            // MaxDepth bounds nesting, and TypeNameHandling.None stops the JSON from choosing
            // which types get created.
            ImportedAnimationEdits edits = JsonConvert.DeserializeObject<ImportedAnimationEdits>(File.ReadAllText(path),
                new JsonSerializerSettings { MaxDepth = 64, TypeNameHandling = TypeNameHandling.None });
            if (edits == null) throw new InvalidDataException("Missing model animation.");
            Validate(edits);
            return edits;
        }

        internal static void Save(string directory, ImportedAnimationEdits edits)
        {
            Validate(edits);
            Directory.CreateDirectory(directory);
            // The name comes from the clip id, which Validate limits to 32 hex digits.
            string path = Path.Combine(directory, edits.Clip.Id + ".model-animation.json"), temporary = path + ".saving";
            // The finally removes the temporary file if the write, re-read or commit fails, and
            // also if it is still present after the commit.
            try
            {
                File.WriteAllText(temporary, JsonConvert.SerializeObject(edits));
                // Re-reading the temporary file proves the written JSON parses and validates
                // before it replaces any existing file.
                Read(temporary);
                DemoAtomicFile.Commit(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    [Serializable]
    sealed class ImportedAnimationPlacement
    {
        /// <summary>
        /// A new placement gets a 32-character hex GUID. Deserialization overwrites this default
        /// with the serialized value, so Copy keeps the same Id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public int ClipIndex;
        public float Start, Duration = 1, SourceIn, SourceOut = 1, Offset, Speed = 1;
        public bool Loop = true, InPlace;
        public ImportedAnimationEdits Edits;
        [JsonIgnore] internal float End { get { return Start + Duration; } }
        internal ImportedAnimationPlacement Copy()
        {
            return JsonConvert.DeserializeObject<ImportedAnimationPlacement>(JsonConvert.SerializeObject(this));
        }
        /// <summary>
        /// Folds SourceIn into the playback offset: SourceIn 0.5 with Offset 0.25 gives Offset
        /// 0.75. Edits is handed over as a copy, so later changes to this placement's edits do not
        /// reach the playback.
        /// </summary>
        internal ImportedModelPlayback Playback()
        {
            return new ImportedModelPlayback { ClipIndex = ClipIndex, StartTime = Start, Offset = SourceIn + Offset,
                Speed = Speed, Loop = Loop, Edits = Edits?.Copy() };
        }
    }
}
