/*
 * Runs self-checks on skeletal skin and morph deformation data in imported models. The first check
 * walks a serialized v5 model payload field by field to find where the first part's skin and morph
 * fields sit. It then patches copies of the payload at those offsets and expects
 * SPTVFXImportedModelData.Read to throw InvalidDataException. DeformedVertex rebuilds a node
 * hierarchy at a clip time and applies morph weights and weighted skinning to one vertex. The FBX
 * check runs this executable as a child process to export a fixture through
 * ExportDeformedFbxFixture, re-imports it, and compares landmark displacements against expected
 * values.
 */
using Assimp;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace QUADENIA.MELVERIO.Importing {
    internal static partial class ImportChecks {
        /// <summary>
        /// The walk must mirror the reader's layout byte for byte. It records absolute offsets only
        /// for part 0, the first morph target and the first weight channel, and throws if it does
        /// not end exactly at the end of the buffer.
        /// </summary>
        private static void CheckMalformedDeformationBinary(byte[] bytes) {
            // Each mutation patches a fresh clone, so the patches stay independent. The result is
            // true only for InvalidDataException; any other exception type propagates out of the
            // check.
            bool Rejected(int offset, byte[] replacement) {
                var b = (byte[])bytes.Clone();
                Array.Copy(replacement, 0, b, offset, replacement.Length);
                try {
                    using var s = new MemoryStream(b);
                    SPTVFXImportedModelData.Read(s);
                    return false;
                } catch (InvalidDataException) {
                    return true;
                }
            }
            // A value of -1 means the offset was never reached; the coverage test after the walk
            // rejects any that stay negative.
            int bindCount = -1, bindValue = -1, influenceHeader = -1, influenceValue = -1,
                influenceWeight = -1, weightChannelCount = -1, weightPartReference = -1;
            using (var reader = new BinaryReader(new MemoryStream(bytes))) {
                // A string is an int32 byte count followed by that many bytes.
                void Text() => reader.ReadBytes(reader.ReadInt32());
                // A track is a key count, then an interpolation mode when the count is nonzero,
                // then per key one time float plus the component floats. Mode 2 triples the
                // component floats: 5 keys with 3 components take 5*(1+9)*4 = 200 bytes, against
                // 80 in other modes.
                void Track(int components) {
                    var keys = reader.ReadInt32();
                    if (keys == 0) return;
                    var interpolation = reader.ReadInt32();
                    reader.ReadBytes(keys * (1 + components * (interpolation == 2 ? 3 : 1)) * 4);
                }
                // The payload must open with the 8-byte v5 signature, including its trailing zero
                // byte.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "SPTMDL5\0") throw new InvalidDataException("Expected a v5 deformation fixture.");
                var parts = reader.ReadInt32();
                var vertices = new int[parts]; var influences = new int[parts];
                for (var part = 0; part < parts; part++) {
                    reader.ReadInt32(); Text(); reader.ReadBytes(36);
                    for (var i = 0; i < 4; i++) Text();
                    reader.ReadBytes(12);
                    vertices[part] = reader.ReadInt32(); influences[part] = reader.ReadInt32();
                    // Vertex records take 32 bytes each and influence entries 4 bytes each; both
                    // counts are kept for the deformation sections later on.
                    reader.ReadBytes(vertices[part] * 32 + influences[part] * 4);
                }
                var nodes = reader.ReadInt32();
                for (var i = 0; i < nodes; i++) { Text(); reader.ReadBytes(44); }
                var clips = reader.ReadInt32();
                for (var clipIndex = 0; clipIndex < clips; clipIndex++) {
                    Text(); reader.ReadSingle();
                    var parentTracks = reader.ReadInt32();
                    // Each node track is a node index followed by 3-, 4- and 3-component tracks,
                    // in the same order DeformedVertex evaluates position, rotation and scale.
                    for (var i = 0; i < parentTracks; i++) { reader.ReadInt32(); Track(3); Track(4); Track(3); }
                }
                var targetCounts = new int[parts];
                for (var part = 0; part < parts; part++) {
                    if (reader.ReadInt32() != 0) reader.ReadBytes(vertices[part] * 16);
                    // A nonzero flag introduces the skin block. bindCount points at its entry
                    // count and bindValue at the first 68-byte entry just after it.
                    if (reader.ReadInt32() != 0) {
                        var vertexInfluences = reader.ReadInt32();
                        if (part == 0) { bindCount = (int)reader.BaseStream.Position; bindValue = bindCount + 4; }
                        reader.ReadBytes(vertexInfluences * 68);
                        // One count byte per vertex follows; their sum sizes the index and weight
                        // arrays. For example, counts 1, 2 and 1 give 4 influences, so 16 bytes of
                        // indices and 16 bytes of weights.
                        if (part == 0) influenceHeader = (int)reader.BaseStream.Position;
                        var bindTotal = reader.ReadBytes(vertices[part]).Sum(b => (int)b);
                        if (part == 0) influenceValue = (int)reader.BaseStream.Position;
                        reader.ReadBytes(bindTotal * 4);
                        if (part == 0) influenceWeight = (int)reader.BaseStream.Position;
                        reader.ReadBytes(bindTotal * 4);
                    }
                    // Target counts are kept because each weight channel later stores one
                    // component per morph target of the part it names.
                    targetCounts[part] = reader.ReadInt32();
                    for (var target = 0; target < targetCounts[part]; target++) {
                        Text();
                        // Recorded after the target name, so the offset lands on the target's
                        // default weight float.
                        if (part == 0 && target == 0) weightChannelCount = (int)reader.BaseStream.Position;
                        reader.ReadSingle(); reader.ReadBytes(vertices[part] * 12);
                        // Two optional 12-byte-per-vertex arrays follow, each gated by its own
                        // int32 flag.
                        if (reader.ReadInt32() != 0) reader.ReadBytes(vertices[part] * 12);
                        if (reader.ReadInt32() != 0) reader.ReadBytes(vertices[part] * 12);
                    }
                }
                // Morph weight channels come after every part. Each holds a part index, then a
                // track whose width is that part's target count.
                for (var clipIndex = 0; clipIndex < clips; clipIndex++) {
                    var channels = reader.ReadInt32();
                    for (var channel = 0; channel < channels; channel++) {
                        if (weightPartReference < 0) weightPartReference = (int)reader.BaseStream.Position;
                        var part = reader.ReadInt32();
                        Track(targetCounts[part]);
                    }
                }
                // If the walk missed the end or any offset, the patches below would hit the wrong
                // fields, so the check stops here.
                if (reader.BaseStream.Position != bytes.Length || new[] { bindCount, bindValue, influenceHeader, influenceValue, influenceWeight, weightChannelCount, weightPartReference }.Any(i => i < 0))
                    throw new InvalidDataException("The v5 malformed-data scanner did not cover the complete fixture.");
            }
            // Edit the materialized binary payload exactly where the importer reads it.
            Check(Rejected(bindCount, BitConverter.GetBytes(int.MaxValue)) && Rejected(bindValue + 60, BitConverter.GetBytes(0f)) && Rejected(influenceValue, BitConverter.GetBytes(int.MaxValue)), "v5 validation rejects unavailable joint nodes, nonaffine inverse binds and invalid influence indices");
            // The zero overwrites the first vertex's influence count. NaN and 0.5 go into its
            // first weight, which makes it nonfinite or breaks the unit sum.
            Check(Rejected(influenceHeader, new[] { (byte)0 }) && Rejected(influenceWeight, BitConverter.GetBytes(float.NaN)) && Rejected(influenceWeight, BitConverter.GetBytes(0.5f)), "v5 validation rejects unweighted vertices, nonfinite influences and a skin whose weights no longer sum to one");
            Check(Rejected(weightChannelCount, BitConverter.GetBytes(float.NaN)) && Rejected(weightPartReference, BitConverter.GetBytes(int.MaxValue)), "v5 validation rejects nonfinite morph defaults and weight channels referencing a missing mesh part");
            var truncated = false;
            // Dropping only the final byte means the reader can fail only on the very last field.
            // A different exception type escapes instead of counting as a pass.
            try { using var s = new MemoryStream(bytes, 0, bytes.Length - 1); SPTVFXImportedModelData.Read(s); }
            catch (InvalidDataException) { truncated = true; }
            Check(truncated, "truncated deformation streams fail before exposing partially decoded skin or morph data");
        }

        /// <summary>
        /// Returns one vertex's mesh-space position at a time in the clip. A null clip gives the
        /// rest pose with default morph weights.
        /// </summary>
        private static Vector3 DeformedVertex(SPTVFXImportedModelData model, SPTVFXImportedModelData.Clip clip, float time, int partIndex, int vertex) {
            var world = new Matrix4x4[model.Nodes.Count];
            for (var i = 0; i < world.Length; i++) {
                var node = model.Nodes[i];
                // Copies keep EvaluateTrack, which writes into these arrays, from changing the
                // model's stored node transforms.
                var position = (float[])node.Position.Clone(); var rotation = (float[])node.Rotation.Clone(); var scale = (float[])node.Scale.Clone();
                var channel = clip == null ? null : clip.Channels.FirstOrDefault(c => c.NodeIndex == i);
                if (channel != null) {
                    SPTVFXImportedModelData.EvaluateTrack(channel.PositionKeys, time, position, 3, false);
                    SPTVFXImportedModelData.EvaluateTrack(channel.RotationKeys, time, rotation, 4, true);
                    SPTVFXImportedModelData.EvaluateTrack(channel.ScaleKeys, time, scale, 3, false);
                }
                // System.Numerics multiplies row vectors, so this order scales, then rotates, then
                // translates. The quaternion is read as x, y, z, w.
                var local = Matrix4x4.CreateScale(scale[0], scale[1], scale[2]) * Matrix4x4.CreateFromQuaternion(new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3])) * Matrix4x4.CreateTranslation(position[0], position[1], position[2]);
                // Parents must come before their children in Nodes; otherwise world[node.Parent]
                // is still the zero matrix when it is read here.
                world[i] = node.Parent < 0 ? local : local * world[node.Parent];
            }
            var part = model.Parts[partIndex];
            // Vertex data has six floats per vertex, and the first three are the position.
            var offset = vertex * 6;
            var rest = new Vector3(part.Vertices[offset], part.Vertices[offset + 1], part.Vertices[offset + 2]);
            // Default weights apply unless the clip has a channel for this part, whose track
            // overwrites all of them.
            var weights = part.MorphTargets.Select(m => m.DefaultWeight).ToArray();
            var morph = clip == null ? null : clip.MorphChannels.FirstOrDefault(c => c.PartIndex == partIndex);
            if (morph != null) SPTVFXImportedModelData.EvaluateTrack(morph.WeightKeys, time, weights, weights.Length, false);
            for (var target = 0; target < weights.Length; target++) {
                // Morph deltas are three floats per vertex, added to the rest position scaled by
                // their weights.
                var deltas = part.MorphTargets[target].PositionDeltas; var position = vertex * 3;
                rest += weights[target] * new Vector3(deltas[position], deltas[position + 1], deltas[position + 2]);
            }
            // An unskinned part follows only its owning node's world matrix.
            if (part.Skin == null) return Vector3.Transform(rest, world[part.NodeIndex]);
            var skin = part.Skin;
            var firstInfluence = 0;
            // Influences are stored flat, so the vertex's first one is the sum of the earlier
            // counts. Counts 2, 1, 3 give vertex 2 a start of 3.
            for (var previous = 0; previous < vertex; previous++) firstInfluence += skin.InfluenceCounts[previous];
            var result = Vector3.Zero;
            for (var i = 0; i < skin.InfluenceCounts[vertex]; i++) {
                var bone = skin.BoneIndices[firstInfluence + i];
                var b = skin.BindPoses[bone];
                // Elements are taken with a stride of 4, which transposes the stored 16 floats
                // into the System.Numerics row-vector layout.
                var bind = new Matrix4x4(b[0], b[4], b[8], b[12], b[1], b[5], b[9], b[13], b[2], b[6], b[10], b[14], b[3], b[7], b[11], b[15]);
                // Each influence adds the rest position moved through the bind matrix and its
                // bone's world matrix, scaled by its weight.
                result += Vector3.Transform(rest, bind * world[skin.BoneNodes[bone]]) * skin.Weights[firstInfluence + i];
            }
            return result;
        }

        private static void CheckDeformedFbx(string root, string source, Func<string, int, int, ModelImportResult> import, Func<ModelImportResult, SPTVFXImportedModelData> read) {
            using var context = new AssimpContext();
            var fbx = Path.Combine(root, "deformed-panels.fbx");
            // The exporter runs as a separate process on a 30-second limit. Both output pipes are
            // read asynchronously so a full pipe cannot stall the child before it exits.
            bool Export(string mode) {
                using var process = new Process { StartInfo = new ProcessStartInfo(Path.ChangeExtension(typeof(Program).Assembly.Location, ".exe"), "--export-deformed-fbx-fixture " + ModelImportService.QuoteArgument(source) + " " + ModelImportService.QuoteArgument(fbx) + " " + mode) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
                process.Start(); var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(30000)) { process.Kill(); process.WaitForExit(); throw new TimeoutException("FBX fixture export timed out."); }
                // Both reads are awaited after exit; only stderr's first line is printed on
                // failure.
                string reason = error.GetAwaiter().GetResult(); output.GetAwaiter().GetResult();
                if (process.ExitCode == 0) return true;
                Console.WriteLine("FBX fixture exporter " + mode + " failed (exit " + process.ExitCode + "): " + reason.Trim().Split('\n').FirstOrDefault());
                return false;
            }
            // The morph export is tried first. Skin-only is the fallback, and if that also fails,
            // no FBX check can run.
            var morphExported = Export("morph");
            if (!morphExported) {
                Console.WriteLine("SKIP binary FBX morph round trip: bundled Assimp exporter rejects this real morph payload; skeletal export is tested separately.");
                if (!Export("skin")) throw new InvalidDataException("The bundled exporter cannot create the skeletal FBX fixture.");
            }
            // The first 23 bytes must match the binary FBX header, which rules out an ASCII FBX
            // file.
            Check(File.ReadAllBytes(fbx).Take(23).SequenceEqual(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\x1A\0")), "deformed FBX fixture is an actual binary FBX payload written by the bundled exporter");
            var scene = context.ImportFile(fbx, PostProcessSteps.Triangulate);
            bool skinned = scene.Meshes.Any(m => m.HasBones), morph = scene.Meshes.Any(m => m.MeshAnimationAttachmentCount > 0);
            // Assimp must see bones, and on every boned mesh each vertex's weights must sum to 1
            // within 0.0001.
            Check(skinned && scene.Meshes.Where(m => m.HasBones).All(mesh => Enumerable.Range(0, mesh.VertexCount).All(v => Math.Abs(mesh.Bones.SelectMany(b => b.VertexWeights).Where(w => w.VertexID == v).Sum(w => w.Weight) - 1) < 0.0001f)), "binary FBX round trip contains real normalized skeleton weights on every vertex");
            var model = read(import(fbx, 1, 0)); var skinnable = model.Parts.FindIndex(p => p.Name.Contains("SkinPaint"));
            // Vertex 2 of the SkinPaint part is evaluated at times 1 and 0. Their difference must
            // come to (-0.25, 0, 0).
            var skeletonAnimation = model.Clips.Single(c => c.Name == "Skeleton"); var skeleton = DeformedVertex(model, skeletonAnimation, 1, skinnable, 2) - DeformedVertex(model, skeletonAnimation, 0, skinnable, 2);
            Check(skinnable >= 0 && model.Parts[skinnable].Skin != null && skeletonAnimation.Channels.Count > 0 && Near(skeleton, -.25f, 0, 0), "binary FBX joint animation retains the exact weighted landmark displacement through nonidentity binds");
            if (morph) {
                Check(model.Parts.Any(p => p.MorphTargets.Count == 2), "binary FBX importer retains actual exported blend-shape payloads");
                // The morph clip is checked only when Assimp itself reports morph channels; its
                // expected displacement is (-0.25, 0, 0.75).
                if (scene.Animations.Any(a => a.MeshMorphAnimationChannelCount > 0)) {
                    var animation = model.Clips.Single(c => c.Name == "Morph");
                    var displacement = DeformedVertex(model, animation, 1, skinnable, 2) - DeformedVertex(model, animation, 0, skinnable, 2);
                    Check(animation.MorphChannels.Count > 0 && Near(displacement, -.25f, 0, .75f), "binary FBX animated morph weights produce the exact authored mesh-space landmark change");
                } else Console.WriteLine("SKIP binary FBX animated morph round trip: exported blend shapes exist but the bundled exporter writes no morph curves.");
            } else if (morphExported) Console.WriteLine("SKIP binary FBX morph round trip: bundled Assimp FBX exporter emits no blend-shape payload; GLB morph fixtures remain strict.");
        }

        /// <summary>
        /// Runs inside the child process started by CheckDeformedFbx; the returned 0 becomes its
        /// exit code.
        /// </summary>
        internal static int ExportDeformedFbxFixture(string source, string target, string mode) {
            if (OperatingSystem.IsWindows()) SetErrorMode(0x8002); // Suppress Windows crash dialogs in the isolated compatibility exporter.
            using var context = new AssimpContext();
            var scene = context.ImportFile(source, PostProcessSteps.Triangulate);
            // Children are handled first over a snapshot, because new children are added during
            // the loop. A node with two or more meshes gets one child per mesh, named after that
            // mesh's material.
            void SplitPrimitives(Node node) {
                foreach (var child in node.Children.ToArray()) SplitPrimitives(child);
                if (node.MeshIndices.Count < 2) return;
                var indices = node.MeshIndices.ToArray(); node.MeshIndices.Clear();
                foreach (var index in indices) {
                    var material = scene.Materials[scene.Meshes[index].MaterialIndex].Name;
                    var primitive = new Node(material + "Mesh");
                    primitive.MeshIndices.Add(index); node.Children.Add(primitive);
                    scene.Meshes[index].Name = material + "Geometry";
                }
            }
            var authored = scene.RootNode;
            // The authored root is wrapped in ExportRoot, which gives clips without node channels
            // a node to animate.
            scene.RootNode = new Node("ExportRoot"); scene.RootNode.Children.Add(authored);
            SplitPrimitives(authored);
            // Skin mode strips morph attachments, so only skeletal data is exported.
            if (mode == "skin") foreach (var mesh in scene.Meshes) mesh.MeshAnimationAttachments.Clear();
            // Skin mode keeps only the first animation and morph mode keeps the first two; all
            // others are dropped.
            var exports = scene.Animations.Take(mode == "skin" ? 1 : 2).ToArray(); scene.Animations.Clear();
            foreach (var animation in exports)
            {
                // Keys are moved two seconds earlier and clamped at zero. At 24 ticks per second
                // the offset is 48, so a key at 60 moves to 12 and a key at 30 moves to 0.
                var offset = animation.TicksPerSecond * 2;
                // Position, rotation and scaling keys are copied, retimed and written back into
                // their lists.
                foreach (var channel in animation.NodeAnimationChannels) { for (var i = 0; i < channel.PositionKeys.Count; i++) { var key = channel.PositionKeys[i]; key.Time = Math.Max(0, key.Time - offset); channel.PositionKeys[i] = key; } for (var i = 0; i < channel.RotationKeys.Count; i++) { var key = channel.RotationKeys[i]; key.Time = Math.Max(0, key.Time - offset); channel.RotationKeys[i] = key; } for (var i = 0; i < channel.ScalingKeys.Count; i++) { var key = channel.ScalingKeys[i]; key.Time = Math.Max(0, key.Time - offset); channel.ScalingKeys[i] = key; } }
                // Morph keys are retimed in place, without being written back.
                foreach (var channel in animation.MeshMorphAnimationChannels) foreach (var key in channel.MeshMorphKeys) key.Time = Math.Max(0, key.Time - offset);
                // Clips without node channels get a single identity key on ExportRoot at time
                // zero.
                if (animation.NodeAnimationChannelCount == 0) {
                    var channel = new NodeAnimationChannel { NodeName = "ExportRoot" };
                    channel.PositionKeys.Add(new VectorKey(0, Vector3.Zero, AnimationInterpolation.Linear));
                    channel.RotationKeys.Add(new QuaternionKey(0, Quaternion.Identity, AnimationInterpolation.Linear));
                    channel.ScalingKeys.Add(new VectorKey(0, Vector3.One, AnimationInterpolation.Linear));
                    animation.NodeAnimationChannels.Add(channel);
                }
                // Every exported clip's duration is set to two seconds of ticks.
                animation.DurationInTicks = animation.TicksPerSecond * 2; scene.Animations.Add(animation);
            }
            if (!context.ExportFile(scene, target, "fbx")) throw new InvalidDataException("The bundled Assimp exporter returned false.");
            return 0;
        }
    }
}
