/*
 * Maps the skeletons of imported models, imported actors and target rest poses onto shared
 * humanoid joint ids, then converts animation between a rig-neutral clip and a specific target
 * skeleton. Detection results are cached per object in weak tables. A ready result is also saved
 * as JSON, named by a SHA-256 fingerprint of the rest skeleton, so an identical skeleton found
 * later reuses its approved map. Bake samples a model clip plus edits frame by frame and stores
 * each joint's rotation away from rest in a body basis, along with hips travel in body heights.
 * ToTarget reverses this using the target's own basis and height. RequireReady must pass before
 * either direction produces output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace QUADENIA.MELVERIO
{
    internal static class HumanoidRetargeter
    {
        /// <summary>
        /// Tag written into baked clips; ToTarget only converts clips carrying this tag and returns
        /// any other clip unchanged.
        /// </summary>
        internal const string Rig = "humanoid-motion-v1";
        /// <summary>
        /// GetValue runs detection once per model data instance, and the entry goes away with its
        /// key.
        /// </summary>
        static readonly ConditionalWeakTable<SPTVFXImportedModelData, HumanoidDetection.Result> SourceMaps = new ConditionalWeakTable<SPTVFXImportedModelData, HumanoidDetection.Result>();
        /// <summary>
        /// Keyed by the rest dictionary instance; an entry placed by BindModelTarget takes
        /// precedence over lazy detection in DetectTarget.
        /// </summary>
        static readonly ConditionalWeakTable<Dictionary<string, DemoActorPoseBone>, HumanoidDetection.Result> TargetMaps = new ConditionalWeakTable<Dictionary<string, DemoActorPoseBone>, HumanoidDetection.Result>();
        /// <summary>
        /// Joints that Complete demands; Basis and Height index hips, head, upper arms and feet
        /// without checking, so they rely on this set being present.
        /// </summary>
        static readonly string[] Required = new string[] { "hips", "spine", "head", "lupperarm", "rupperarm", "lforearm", "rforearm", "lpalm", "rpalm", "lthigh", "rthigh", "lcalf", "rcalf", "lfoot", "rfoot" };
        /// <summary>
        /// Caches Supports answers per capture method and id with no eviction, so an asset is read
        /// at most once per key unless reading throws.
        /// </summary>
        static readonly Dictionary<string, bool> SupportedActors = new Dictionary<string, bool>();
        static string MappingDirectory { get { return Path.Combine(Paths.ConfigPath, "SPTVFX", "HumanoidMappings"); } }

        /// <summary>
        /// Builds a target map from the model's already-approved source detection rather than by
        /// heuristics. Each mapped node is resolved to its transform and then to a rest bone index.
        /// The result is registered for this rest dictionary so later DetectTarget and ToTarget
        /// calls use it.
        /// </summary>
        internal static void BindModelTarget(Dictionary<string, DemoActorPoseBone> rest, Dictionary<string, Transform> transforms, SPTVFXImportedAnimationPlayer player, string id)
        {
            var source = ModelActorData.SourceMap(id); RequireReady(source);
            // Sorting by slash count puts ancestors before descendants, which World needs because
            // it reads the parent's matrix computed earlier in the same pass.
            var restBones = rest.Values.Where(b => ActorAnimationData.BodyBonePath(b.Path)).OrderBy(b => b.Path.Count(c => c == '/')).ToArray();
            var restOrder = restBones.Select((b, i) => new { b.Path, i }).ToDictionary(b => b.Path, b => b.i);
            var parents = new int[restBones.Length];
            for (var i = 0; i < restBones.Length; i++)
            {
                parents[i] = -1;
                var parentPath = restBones[i].Path;
                // Strips one path segment at a time until an ancestor that is also a body bone is
                // found; for "a/b/c" it tries "a/b" and then "a". Non-body intermediates are
                // skipped, and a bone with no body ancestor keeps -1.
                while (parentPath.Contains("/")) { parentPath = parentPath.Substring(0, parentPath.LastIndexOf('/')); if (restOrder.TryGetValue(parentPath, out var parentIndex)) { parents[i] = parentIndex; break; } }
            }
            // Positions come from the live transforms in the player's local space, not from the
            // rest values; a body bone without a transform throws here.
            var positions = restBones.Select(b => player.transform.InverseTransformPoint(transforms[b.Path].position)).ToArray();
            // Reverse lookup from transform to path; ToDictionary throws if one transform is
            // listed under two paths.
            var paths = transforms.ToDictionary(p => p.Value, p => p.Key);
            var map = new Dictionary<string, int>();
            foreach (var pair in source.Map)
            {
                // Source joint ids point at node indices. Joints whose node has no transform path,
                // or whose path is not a body bone, are dropped and may make the map incomplete.
                if (paths.TryGetValue(player.Nodes[pair.Value], out var path) && restOrder.TryGetValue(path, out var index)) map[pair.Key] = index;
            }
            if (!HumanoidRetargeter.Complete(map))
            {
                throw new InvalidDataException("Imported actor is missing recognized body joints.");
            }
            // Dictionary-style Add throws on an existing key, so any earlier entry is removed
            // first.
            TargetMaps.Remove(rest);
            // Fingerprint stays null, so SaveMapping refuses this result and nothing is written to
            // disk for it.
            TargetMaps.Add(rest, new HumanoidDetection.Result
            {
                Map = map,
                Parents = parents,
                Positions = positions,
                Approved = true,
                Names = restBones.Select(b => b.Path).ToArray(),
                Reason = "Using the imported model's recognized skeleton.",
                Score = 1f
            });
        }

        /// <summary>
        /// Completeness is checked first so a missing-joint reason is reported before the general
        /// review message.
        /// </summary>
        internal static void RequireReady(HumanoidDetection.Result result)
        {
            if (!result.Complete) throw new InvalidDataException(result.Reason + " Use Rig mapping to inspect the result.");
            if (!result.Ready) throw new InvalidDataException("Review this skeleton in Rig mapping before sharing humanoid motion.");
        }
        /// <summary>
        /// The mask marks nodes that carry any skin weight above 0.001. When no part is skinned,
        /// every node counts as active.
        /// </summary>
        internal static HumanoidDetection.Result DetectSource(SPTVFXImportedModelData data)
        {
            return SourceMaps.GetValue(data, source =>
            {
                var parentsForMask = source.Nodes.Select(n => n.Parent).ToArray();
                var mask = new bool[parentsForMask.Length]; var skinned = false;
                foreach (var part in source.Parts.Where(p => p.Skin != null))
                {
                    skinned = true; var skin = part.Skin;
                    // BoneIndices select an entry of the skin's BoneNodes, which holds the actual
                    // node index.
                    for (var i = 0; i < skin.Weights.Length; i++) if (skin.Weights[i] > 0.001f) mask[skin.BoneNodes[skin.BoneIndices[i]]] = true;
                }
                if (!skinned) for (var i = 0; i < mask.Length; i++) mask[i] = true;
                return DetectRest(source.Nodes.Select(n => n.Name).ToArray(), parentsForMask, source.Nodes.Select(n => new Vector3(n.Position[0], n.Position[1], n.Position[2])).ToArray(), source.Nodes.Select(n => new Quaternion(n.Rotation[0], n.Rotation[1], n.Rotation[2], n.Rotation[3])).ToArray(), source.Nodes.Select(n => new Vector3(n.Scale[0], n.Scale[1], n.Scale[2])).ToArray(), mask);
            });
        }
        /// <summary>
        /// Actor assets carry no scale, so unit scale is assumed and every bone is marked active.
        /// </summary>
        internal static HumanoidDetection.Result DetectActor(ImportedActorData.Asset asset) { return DetectRest(asset.Bones.Select(b => b.Name).ToArray(), asset.Bones.Select(b => b.Parent).ToArray(), asset.Bones.Select(b => (Vector3)b.Position).ToArray(), asset.Bones.Select(b => (Quaternion)b.Rotation).ToArray(), asset.Bones.Select(_ => Vector3.one).ToArray(), asset.Bones.Select(_ => true).ToArray()); }
        /// <summary>
        /// Uses the same body-bone ordering and nearest-body-ancestor parenting as BindModelTarget,
        /// so indices match those ToTarget computes.
        /// </summary>
        internal static HumanoidDetection.Result DetectTarget(Dictionary<string, DemoActorPoseBone> rest)
        {
            return TargetMaps.GetValue(rest, values =>
            {
                var poses = values.Values.Where(b => ActorAnimationData.BodyBonePath(b.Path)).OrderBy(b => b.Path.Count(c => c == '/')).ToArray();
                var order = poses.Select((b, i) => new { b.Path, i }).ToDictionary(v => v.Path, v => v.i);
                var parents = new int[poses.Length];
                for (var i = 0; i < poses.Length; i++)
                {
                    var path = poses[i].Path; parents[i] = -1;
                    while (path.Contains("/")) { path = path.Substring(0, path.LastIndexOf('/')); if (order.TryGetValue(path, out var p)) { parents[i] = p; break; } }
                }
                return DetectRest(poses.Select(b => b.Path).ToArray(), parents, poses.Select(b => (Vector3)b.Position).ToArray(), poses.Select(b => (Quaternion)b.Rotation).ToArray(), poses.Select(b => (Vector3)b.Scale).ToArray(), poses.Select(_ => true).ToArray());
            });
        }
        /// <summary>
        /// Computes world transforms and fingerprints the skeleton. It returns a saved approved map
        /// when one validates; otherwise it runs detection and saves the result when ready.
        /// </summary>
        static HumanoidDetection.Result DetectRest(string[] names, int[] parents, Vector3[] p, Quaternion[] r, Vector3[] s, bool[] active)
        {
            var wp = new Vector3[p.Length]; var wr = new Quaternion[p.Length]; var mats = new Matrix4x4[p.Length]; World(parents, p, r, s, wp, wr, mats);
            string fp;
            using (var stream = new MemoryStream())
            {
                using (var bw = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    // This leading number is part of the hashed bytes; changing it, or the field
                    // order below, changes every fingerprint and orphans saved maps.
                    bw.Write(2);
                    // For each bone it hashes the name (null as empty), the parent index, the
                    // active flag and ten floats for position, rotation and scale.
                    for (var i = 0; i < p.Length; i++) { bw.Write(names[i] ?? ""); bw.Write(parents[i]); bw.Write(active[i]); foreach (var v in new[] { p[i].x, p[i].y, p[i].z, r[i].x, r[i].y, r[i].z, r[i].w, s[i].x, s[i].y, s[i].z }) bw.Write(v); }
                }
                // leaveOpen keeps the stream alive after the writer is disposed, and that disposal
                // flushes before ToArray; the hash becomes 64 lowercase hex characters.
                using (var sha = SHA256.Create()) fp = BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-", "").ToLowerInvariant();
            }
            var file = Path.Combine(MappingDirectory, fp + ".json");
            try
            {
                // Files of 64 KiB or more are ignored, and MaxDepth limits how deeply the JSON may
                // nest.
                if (File.Exists(file) && new FileInfo(file).Length < 65536)
                {
                    var saved = JsonConvert.DeserializeObject<SavedMap>(File.ReadAllText(file), new JsonSerializerSettings { MaxDepth = 8 });
                    // A saved map is reused only when version, fingerprint and approval match and
                    // ValidMap accepts it against the current parents and world positions.
                    if (saved != null && saved.Version == 1 && saved.Fingerprint == fp && saved.Approved && saved.Map != null && HumanoidDetection.ValidMap(saved.Map, parents, wp)) return new HumanoidDetection.Result { Names = names, Parents = parents, Positions = wp, Rotations = wr, Map = saved.Map, Fingerprint = fp, Approved = true, Reason = "Using the saved mapping for this rest skeleton.", Score = 1f };
                }
            }
            catch (Exception exception)
            {
                // IO, access and JSON errors fall through to fresh detection; any other exception
                // propagates.
                if (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException) { }
                else throw;
            }
            // Fingerprint is set before SaveMapping, which needs it for the file name.
            var result = HumanoidDetection.Detect(names, parents, wp, active); result.Fingerprint = fp; result.Rotations = wr;
            if (result.Ready) SaveMapping(result);
            return result;
        }
        /// <summary>
        /// JSON shape of a mapping file; Version defaults to 1, the only value DetectRest accepts.
        /// </summary>
        private sealed class SavedMap
        {
            public string Fingerprint;
            public Dictionary<string, int> Map;
            public bool Approved;
            public int Version = 1;
        }
        /// <summary>
        /// Writes to a .tmp file and then replaces or moves it, so the final file is never left
        /// half-written. Returns false when the result is not ready, has no fingerprint, or an IO
        /// or access error occurs.
        /// </summary>
        internal static bool SaveMapping(HumanoidDetection.Result result)
        {
            if (!result.Ready || result.Fingerprint == null) return false;
            try
            {
                Directory.CreateDirectory(MappingDirectory);
                var file = Path.Combine(MappingDirectory, result.Fingerprint + ".json");
                var temporary = file + ".tmp";
                File.WriteAllText(temporary, JsonConvert.SerializeObject(new SavedMap { Fingerprint = result.Fingerprint, Map = result.Map, Approved = true }, Formatting.Indented));
                // File.Move fails when the destination exists, so an existing mapping is replaced
                // instead.
                if (File.Exists(file)) File.Replace(temporary, file, null);
                else File.Move(temporary, file);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Non-custom actors are always supported. For custom ones, any exception yields false
        /// without caching, so a later call retries.
        /// </summary>
        internal static bool Supports(DemoActorDefinition actor)
        {
            if (!ImportedActorData.IsCustom(actor)) return true;
            try
            {
                var id = ImportedActorData.Read(actor);
                bool isModel = ModelActorData.IsModel(actor);
                var path = isModel ? Path.Combine(SPTVFXWorldEditorController.UserModelsDirectory, id, "model.sptmesh") : Path.Combine(Paths.PluginPath, "SPTVFX", "Actors", id, "actor.json");
                var key = actor.ProfileCaptureMethod + "|" + id;
                if (!SupportedActors.TryGetValue(key, out var supported))
                {
                    if (isModel) supported = DetectSource(ModelActorData.Read(id)).Ready;
                    else { var asset = ImportedActorData.ReadAsset(path); supported = Complete(Map(asset.Bones.Select(b => b.Name).ToArray())) || DetectActor(asset).Complete; }
                    SupportedActors[key] = supported;
                }
                return supported;
            }
            catch { return false; }
        }
        /// <summary>
        /// Turns bone names into joint ids by name alone, keeping the first bone per id. Spine and
        /// neck bones are collected during the loop and assigned afterwards.
        /// </summary>
        internal static Dictionary<string, int> Map(IList<string> names)
        {
            var map = new Dictionary<string, int>(); var spines = new List<int>(); var necks = new List<int>();
            for (var i = 0; i < names.Count; i++)
            {
                // Keeps the last path segment, lowercased, with listed prefixes removed; for
                // example "Armature/mixamorig:LeftUpLeg" becomes "leftupleg".
                var raw = names[i] ?? ""; var part = raw.Substring(raw.LastIndexOf('/') + 1).ToLowerInvariant()
                    .Replace("base human", "").Replace("base ", "").Replace("mixamorig:", "").Replace("mixamorig", "").Replace("_armature", "");
                // Removes spaces, underscores, dots and hyphens, so "upper_arm.l" becomes
                // "upperarml".
                part = Regex.Replace(part, @"[ _.-]", "");
                // Twist, IK, weapon and metacarpal bones never map to a joint.
                if (part.Contains("twist") || part.StartsWith("ik") || part.Contains("weapon") || part.Contains("metacarpal")) continue;
                string id = null;
                if (part == "$root" || part == "hips" || part == "pelvis") id = "hips";
                else if (Regex.IsMatch(part, "^spine[0-9]*$")) { spines.Add(i); continue; }
                else if (part == "ribcage" || part == "chest" || part == "upperchest") id = "chest";
                else if (Regex.IsMatch(part, "^neck[0-9]*$")) { necks.Add(i); continue; }
                else if (part == "head") id = "head";
                else
                {
                    string side = null; var local = part;
                    // Side detection tries "left"/"right" prefixes, then an l/r suffix, then an
                    // l/r prefix. "leftupleg" gives l plus "upleg", which maps to lthigh, and
                    // "upperarml" gives l plus "upperarm".
                    if (part.StartsWith("left")) { side = "l"; local = part.Substring(4); }
                    else if (part.StartsWith("right")) { side = "r"; local = part.Substring(5); }
                    else if (part.EndsWith("l") || part.EndsWith("r")) { side = part.Substring(part.Length - 1); local = part.Substring(0, part.Length - 1); }
                    else if (part.StartsWith("l") || part.StartsWith("r")) { side = part.Substring(0, 1); local = part.Substring(1); }
                    // A name that matched no central joint and has no side is ignored.
                    if (side == null) continue;
                    if (local == "clavicle" || local == "collarbone" || local == "shoulder") id = side + "shoulder";
                    else if (local == "upperarm" || local == "arm") id = side + "upperarm";
                    else if (local == "lowerarm" || local == "forearm" || local == "forearm1") id = side + "forearm";
                    else if (local == "hand" || local == "palm") id = side + "palm";
                    else if (local == "thigh" || local == "thigh1" || local == "upleg") id = side + "thigh";
                    else if (local == "calf" || local == "shin" || local == "leg") id = side + "calf";
                    else if (local == "foot") id = side + "foot";
                    else if (local == "ball" || local == "toe" || local == "toebase") id = side + "toe";
                    else
                    {
                        // Finger names allow an optional zero before the segment, so "lindex02"
                        // gives lindex2. "little" is read as pinky, and "digitXY" picks finger X
                        // from thumb to pinky; for example "digit23" gives index3.
                        var named = Regex.Match(local, "^(thumb|index|middle|ring|pinky|little)0?([1-3])$");
                        var numbered = Regex.Match(local, "^digit([1-5])([1-3])$");
                        if (named.Success) id = side + (named.Groups[1].Value == "little" ? "pinky" : named.Groups[1].Value) + named.Groups[2].Value;
                        else if (numbered.Success) id = side + new[] { "thumb", "index", "middle", "ring", "pinky" }[int.Parse(numbered.Groups[1].Value) - 1] + numbered.Groups[2].Value;
                    }
                }
                // Later bones resolving to an id already taken are ignored.
                if (id != null && !map.ContainsKey(id)) map.Add(id, i);
            }
            if (spines.Count > 0)
            {
                // Spines keep name-list order: the first is spine, the middle one is spinemid when
                // there are three or more, and the last becomes chest if no chest name was found.
                // For spine, spine1, spine2 that gives spine, spinemid = spine1 (3/2 = 1) and
                // chest = spine2.
                map["spine"] = spines[0]; if (spines.Count > 2) map["spinemid"] = spines[spines.Count / 2];
                if (spines.Count > 1 && !map.ContainsKey("chest")) map["chest"] = spines[spines.Count - 1];
            }
            // The last neck in list order wins.
            if (necks.Count > 0) map["neck"] = necks[necks.Count - 1];
            return map;
        }
        internal static bool Complete(Dictionary<string, int> map) { return Required.All(map.ContainsKey); }
        /// <summary>
        /// Lists missing ids in Required order, comma-separated.
        /// </summary>
        internal static string Missing(Dictionary<string, int> map) { return string.Join(", ", Required.Where(id => !map.ContainsKey(id))); }
        /// <summary>
        /// Up points from hips to head. Crossing the left-to-right arm direction with up gives
        /// forward in Unity's left-handed axes: right (1,0,0) × up (0,1,0) = (0,0,1). It throws
        /// when the arm line is nearly parallel to the spine, with a sine below 0.1.
        /// </summary>
        static Quaternion Basis(Dictionary<string, int> map, Vector3[] positions)
        {
            var up = (positions[map["head"]] - positions[map["hips"]]).normalized; var forward = Vector3.Cross((positions[map["rupperarm"]] - positions[map["lupperarm"]]).normalized, up);
            if (forward.sqrMagnitude < 0.01f) throw new InvalidDataException("Humanoid rest pose has an ambiguous body orientation.");
            return Quaternion.LookRotation(forward.normalized, up);
        }
        /// <summary>
        /// Sums hips-to-head and hips-to-feet-midpoint distances; with the head 0.6 above the hips
        /// and the feet 0.9 below, height is 1.5. The 0.001 floor keeps root-motion division
        /// finite.
        /// </summary>
        static float Height(Dictionary<string, int> map, Vector3[] p) { return Mathf.Max(0.001f, Vector3.Distance(p[map["hips"]], p[map["head"]]) + Vector3.Distance(p[map["hips"]], (p[map["lfoot"]] + p[map["rfoot"]]) * .5f)); }
        /// <summary>
        /// Requires every parent index to be below its child's. Positions use full matrices
        /// including scale, while rotations accumulate without scale.
        /// </summary>
        static void World(int[] parents, Vector3[] p, Quaternion[] r, Vector3[] s, Vector3[] wp, Quaternion[] wr, Matrix4x4[] matrices)
        {
            for (var i = 0; i < p.Length; i++)
            {
                var local = Matrix4x4.TRS(p[i], r[i], s[i]); var parent = parents[i];
                matrices[i] = parent < 0 ? local : matrices[parent] * local;
                wp[i] = matrices[i].MultiplyPoint3x4(Vector3.zero); wr[i] = (parent < 0 ? r[i] : wr[parent] * r[i]).normalized;
            }
        }

        internal static ActorAnimationClip Bake(SPTVFXImportedModelData data, ImportedAnimationEdits edits)
        {
            var mapped = DetectSource(data); RequireReady(mapped); var bones = mapped.Map; var source = data.Clips[edits.SourceClip]; var count = data.Nodes.Count;
            var parents = data.Nodes.Select(n => n.Parent).ToArray();
            var lp = new Vector3[count]; var lr = new Quaternion[count]; var ls = new Vector3[count];
            // Restores rest locals each frame so nodes without tracks stay at rest and edit
            // offsets do not accumulate across frames.
            void Reset() { for (var i = 0; i < count; i++) { var n = data.Nodes[i]; lp[i] = new Vector3(n.Position[0], n.Position[1], n.Position[2]); lr[i] = new Quaternion(n.Rotation[0], n.Rotation[1], n.Rotation[2], n.Rotation[3]); ls[i] = new Vector3(n.Scale[0], n.Scale[1], n.Scale[2]); } }
            var wp = new Vector3[count]; var wr = new Quaternion[count]; var mats = new Matrix4x4[count]; Reset(); World(parents, lp, lr, ls, wp, wr, mats);
            // Rest world rotations are copied because the frame loop overwrites wr.
            var rest = (Quaternion[])wr.Clone(); var rootStart = wp[bones["hips"]]; var basis = Basis(bones, wp); var inverseBasis = Quaternion.Inverse(basis); var h = Height(bones, wp);
            var anim = new ActorAnimationClip { Id = edits.Clip.Id, Name = edits.Clip.Name, Rig = Rig, Fps = edits.Clip.Fps, Frames = edits.Clip.Frames, Loop = edits.Clip.Loop };
            // Caps the total key count; for example, 120 frames and 20 joints give 121 × 21 = 2541
            // keys. The long cast prevents int overflow in the product.
            if ((long)(anim.Frames + 1) * (bones.Count + 1) > 200000L) throw new InvalidDataException("This humanoid clip is too long to bake at this FPS. Lower its FPS or shorten the clip.");
            anim.Channels.Add(new ActorAnimationChannel { Id = "@root", Path = "Root motion" });
            foreach (var item in bones) anim.Channels.Add(new ActorAnimationChannel { Id = item.Key, Path = item.Key });
            var key = new ActorAnimationKey(); var list = new float[4];
            // Frames run inclusive, so each channel gets Frames + 1 keys.
            for (var f = 0; f <= anim.Frames; f++)
            {
                // Time is clamped to the source duration, so frames past its end hold the final
                // pose.
                Reset(); var time = Mathf.Min(source.Duration, f / (float)anim.Fps);
                // Each track is evaluated in place on a buffer prefilled with the node's current
                // value, with the rotation call flagged separately.
                foreach (var ch in source.Channels) { var i = ch.NodeIndex; list[0] = lp[i].x; list[1] = lp[i].y; list[2] = lp[i].z; SPTVFXImportedModelData.EvaluateTrack(ch.PositionKeys, time, list, 3, false); lp[i] = new Vector3(list[0], list[1], list[2]); list[0] = lr[i].x; list[1] = lr[i].y; list[2] = lr[i].z; list[3] = lr[i].w; SPTVFXImportedModelData.EvaluateTrack(ch.RotationKeys, time, list, 4, true); lr[i] = new Quaternion(list[0], list[1], list[2], list[3]); list[0] = ls[i].x; list[1] = ls[i].y; list[2] = ls[i].z; SPTVFXImportedModelData.EvaluateTrack(ch.ScaleKeys, time, list, 3, false); ls[i] = new Vector3(list[0], list[1], list[2]); }
                // Edits add position, post-multiply rotation in local space and scale
                // component-wise, but only for channels with keys whose id resolves to a node.
                foreach (var ch in edits.Clip.Channels) if (ch.Keys.Count > 0 && ImportedAnimationEdits.Node(ch.Id, out var i)) { ActorAnimationData.Sample(ch, f, key); lp[i] += (Vector3)key.Position; lr[i] = lr[i] * (Quaternion)key.Rotation; ls[i] = Vector3.Scale(ls[i], (Vector3)key.Scale); }
                // Root key is the hips' travel from rest, rotated into the body basis and divided
                // by height; ToTarget undoes this with the target's basis and height.
                World(parents, lp, lr, ls, wp, wr, mats); anim.Channels[0].Keys.Add(new ActorAnimationKey { Frame = f, Position = (DemoVector3)(inverseBasis * (wp[bones["hips"]] - rootStart) / h), Ease = 0 });
                // Stores the world delta from rest, world × inverse(restWorld), expressed in
                // body-basis space so it can be replayed on a skeleton with a different facing.
                for (var n = 1; n < anim.Channels.Count; n++) anim.Channels[n].Keys.Add(new ActorAnimationKey { Frame = f, Rotation = (DemoQuaternion)(inverseBasis * wr[bones[anim.Channels[n].Id]] * Quaternion.Inverse(rest[bones[anim.Channels[n].Id]]) * basis).normalized, Ease = 0 });
            }
            ActorAnimationData.Validate(anim); return anim;
        }
        internal static ActorAnimationClip ToTarget(ActorAnimationClip source, Dictionary<string, DemoActorPoseBone> rest, string rig)
        {
            // Clips without the humanoid tag are returned unchanged.
            if (source.Rig != Rig) return source;
            var poses = rest.Values.Where(b => ActorAnimationData.BodyBonePath(b.Path)).OrderBy(b => b.Path.Count(c => c == '/')).ToArray();
            var order = poses.Select((b, i) => new { b.Path, i }).ToDictionary(v => v.Path, v => v.i); var parents = new int[poses.Length];
            var tp = poses.Select(b => (Vector3)b.Position).ToArray(); var tr = poses.Select(b => (Quaternion)b.Rotation).ToArray(); var ts = poses.Select(b => (Vector3)b.Scale).ToArray();
            for (var i = 0; i < poses.Length; i++)
            {
                var path = poses[i].Path; parents[i] = -1;
                while (path.Contains("/")) { path = path.Substring(0, path.LastIndexOf('/')); if (order.TryGetValue(path, out var p)) { parents[i] = p; break; } }
            }
            var rp = new Vector3[poses.Length]; var rr = new Quaternion[poses.Length]; var mats = new Matrix4x4[poses.Length]; World(parents, tp, tr, ts, rp, rr, mats);
            // Throws before any output is built if the target mapping is not ready.
            var detected = HumanoidRetargeter.DetectTarget(rest); RequireReady(detected); var map = detected.Map;
            var basis = Basis(map, rp); var inverseBasis = Quaternion.Inverse(basis); var height = Height(map, rp);
            var world = new Quaternion[poses.Length];
            var target = new ActorAnimationClip { Id = source.Id, Name = source.Name, Rig = rig, Fps = source.Fps, Frames = source.Frames, Loop = source.Loop };
            var root = new ActorAnimationChannel { Id = "@root", Path = "Root motion" }; target.Channels.Add(root);
            // Maps each target bone index to the first source channel with the matching joint id;
            // ToDictionary throws if two joints resolve to the same bone.
            var targetIndex = map.Where(pair => source.Channels.Any(c => c.Id == pair.Key)).ToDictionary(pair => pair.Value, pair => source.Channels.First(c => c.Id == pair.Key));
            var channels = new Dictionary<int, ActorAnimationChannel>();
            foreach (var pair in targetIndex) { var b = poses[pair.Key]; var c = new ActorAnimationChannel { Id = ActorAnimationData.BoneId(b.Path), Path = b.Path, Rest = new DemoActorPoseBone { Path=b.Path, Position=b.Position, Rotation=b.Rotation, Scale=b.Scale } }; channels[pair.Key] = c; target.Channels.Add(c); }
            // First throws if the source clip has no root channel.
            var key = new ActorAnimationKey(); var sourceRoot = source.Channels.First(c => c.Id == "@root");
            for (var f = 0; f <= source.Frames; f++)
            {
                ActorAnimationData.Sample(sourceRoot, f, key);
                // Inverse of Bake's root encoding: scaled by target height and rotated by target
                // basis.
                root.Keys.Add(new ActorAnimationKey { Frame = f, Position = (DemoVector3)(basis * (Vector3)key.Position * height), Ease = 0 });
                for (var i = 0; i < poses.Length; i++)
                {
                    // Unmapped bones follow their parent at rest; parents come earlier in order,
                    // so world[parents[i]] is already set for this frame.
                    var parentWorld = parents[i] < 0 ? Quaternion.identity : world[parents[i]]; world[i] = parentWorld * tr[i];
                    if (targetIndex.TryGetValue(i, out var sourceChannel))
                    {
                        // Reapplies the basis-space delta to the target's rest world rotation; an
                        // identity delta reproduces rr[i] exactly.
                        ActorAnimationData.Sample(sourceChannel, f, key); world[i] = basis * (Quaternion)key.Rotation * inverseBasis * rr[i];
                        // Local rotation is recovered against the parent's animated world;
                        // position and scale stay at rest.
                        channels[i].Keys.Add(new ActorAnimationKey { Frame = f, Position = (DemoVector3)tp[i], Rotation = (DemoQuaternion)(Quaternion.Inverse(parentWorld) * world[i]).normalized, Scale = (DemoVector3)ts[i], Ease = 0 });
                    }
                }
            }
            ActorAnimationData.Validate(target); return target;
        }
    }
}
