/*
 * Import regression checks for morph targets and animation-only motion, each one importing a
 * prepared or generated fixture and passing a condition and message to Check. The morph checks
 * compare deformed or imported vertices against OBJ reference points by nearest-neighbour
 * distance. The metadata checks first write altered copies of FBX fixtures into a Variants folder
 * and import them into a library directory. The motion checks generate a small humanoid GLB,
 * convert and import it, round-trip it through Assimp to FBX, and corrupt the converted motion
 * bytes to prove the reader refuses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Assimp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QUADENIA.MELVERIO;
using Quaternion = System.Numerics.Quaternion;


namespace QUADENIA.MELVERIO.Importing
{
    
    internal static partial class ImportChecks
    {
        /// <summary>
        /// Compares the first part's deformed vertices against Blender OBJ exports at frames 5, 15
        /// and 25, with frames turned into seconds at 24 per second.
        /// </summary>
        private static void CheckBlenderMorph(SPTVFXImportedModelData model, string directory)
        {
            var part = model.Parts[0];
            var clip = model.Clips[0];
            Check(part.MorphTargets.All(m => Math.Abs(m.DefaultWeight) < 0.0001f),
                "binary Blender FBX retains the source's zero default shape weights");
            // Frame 15 is sampled at 15 / 24 = 0.625 seconds; the vertex count is the vertex array
            // length divided by six values per vertex.
            foreach (var frame in new[] { 5, 15, 25 })
            {
                var reference = BlenderReference(directory, frame);
                var actual = Enumerable.Range(0, part.Vertices.Length / 6)
                    .Select(v => DeformedVertex(model, clip, frame / 24f, 0, v)).ToArray();
                // The larger of the two directed nearest-neighbour distances is taken, so every
                // imported point must lie near some reference point and the other way round,
                // whatever order the vertices are in.
                float error = Math.Max(
                    actual.Max(p => reference.Min(r => Vector3.Distance(p, r))),
                    reference.Max(p => actual.Min(r => Vector3.Distance(p, r))));
                Check(error < 0.001f,
                    $"binary Blender FBX frame {frame} matches independent upstream OBJ geometry (error {error})");
            }
        }

        /// <summary>
        /// Reads only the position lines of the OBJ for the given frame; X is negated so the points
        /// line up with the imported geometry rather than the OBJ axes.
        /// </summary>
        private static Vector3[] BlenderReference(string directory, int frame) =>
            File.ReadLines(Path.Combine(directory, $"blender440_shape_weight_anim_{frame}.obj"))
                .Where(line => line.StartsWith("v ", StringComparison.Ordinal))
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(p => new Vector3(
                    -float.Parse(p[1], CultureInfo.InvariantCulture),
                    float.Parse(p[2], CultureInfo.InvariantCulture),
                    float.Parse(p[3], CultureInfo.InvariantCulture)))
                .ToArray();

        /// <summary>
        /// Builds modified FBX variants on disk and checks channel default weights, automatic
        /// centimetre unit handling and rejection of connected in-between shapes.
        /// </summary>
        private static void CheckExternalMorphMetadata(string directory, string library)
        {
            // Imports synchronously; units 0 is the default passed when automatic unit handling is
            // wanted, while the Maya variants pass 1.
            ModelImportResult Import(string path, int units = 0) => ModelImportService.ImportAsync(
                new ModelImportOptions { SourcePath = path, Units = units }, library,
                AppDomain.CurrentDomain.BaseDirectory, null, CancellationToken.None).GetAwaiter().GetResult();
            // Reads back the mesh the import wrote under the library folder named by the result
            // id.
            SPTVFXImportedModelData ReadImported(ModelImportResult result)
            {
                using (var input = File.OpenRead(Path.Combine(library, result.Id, "model.sptmesh")))
                    return SPTVFXImportedModelData.Read(input);
            }
            const string defaultBlock =
                "P: \"DeformPercent\", \"Number\", \"\", \"A+\",100";
            const string defaultChannel = "DeformPercent: 100";
            const string progressiveConnection =
                "C: \"OO\",2111026656256,2111027940448";
            string variants = Path.Combine(directory, "Variants");
            Directory.CreateDirectory(variants);
            string fixture = File.ReadAllText(Path.Combine(directory,
                "maya_blend_shape_cube_7700_ascii.fbx"));
            string withDefaults = fixture;
            int defaultIndex = 0;
            // Each of the two DeformPercent property blocks gets its 100 replaced, in order, by 75
            // and then 25; a third match would throw from the array index before the count check.
            withDefaults = System.Text.RegularExpressions.Regex.Replace(withDefaults,
                System.Text.RegularExpressions.Regex.Escape(defaultBlock),
                match => match.Value.Replace("100", new[] { 75, 25 }[defaultIndex++].ToString(CultureInfo.InvariantCulture)));
            // Fewer than two matches leaves the counter short, so a changed fixture fails loudly
            // instead of testing unaltered defaults.
            if (defaultIndex != 2) throw new InvalidDataException("Maya default fixture property count changed.");

            defaultIndex = 0;
            // The channel lines get the opposite values, 25 and then 75, so the expected weights
            // below show which of the two sources the importer uses.
            withDefaults = System.Text.RegularExpressions.Regex.Replace(withDefaults,
                System.Text.RegularExpressions.Regex.Escape(defaultChannel),
                match => match.Value.Replace("100", new[] { 25, 75 }[defaultIndex++].ToString(CultureInfo.InvariantCulture)));
            if (defaultIndex != 2) throw new InvalidDataException("Maya default fixture channel count changed.");
            string defaultsPath = Path.Combine(variants, "maya-authored-defaults.fbx");
            File.WriteAllText(defaultsPath, withDefaults);
            var defaults = ReadImported(Import(defaultsPath, 1));
            var metadataTargets = defaults.Parts.Single().MorphTargets;
            // With the property blocks at 75/25 and the channels at 25/75, TopH must come out at
            // 0.25 and TopV at 0.75.
            Check(Math.Abs(metadataTargets.Single(m => m.Name.Contains("TopH")).DefaultWeight - 0.25f) < 0.0001f &&
                  Math.Abs(metadataTargets.Single(m => m.Name.Contains("TopV")).DefaultWeight - 0.75f) < 0.0001f,
                "FBX channel default percentages override Assimp's always-full-strength target defaults");
            var binary = File.ReadAllBytes(Path.Combine(directory, "blender440_shape_weight_anim_7400_binary.fbx"));
            // Both unit-scale properties of the binary Blender FBX are overwritten with 1.0 so the
            // importer sees whole centimetres.
            foreach (string unitProperty in new[] { "UnitScaleFactor", "OriginalUnitScaleFactor" })
            {
                var unitNeedle = System.Text.Encoding.ASCII.GetBytes(unitProperty);
                // The search pattern is the one-byte marker 83, a four-byte name length and the
                // name itself; the length prefix keeps "UnitScaleFactor" from matching the tail of
                // "OriginalUnitScaleFactor".
                var needle = new byte[unitNeedle.Length + 5];
                needle[0] = 83;
                Array.Copy(BitConverter.GetBytes(unitNeedle.Length), 0, needle, 1, 4);
                Array.Copy(unitNeedle, 0, needle, 5, unitNeedle.Length);
                // Every byte offset is tried, and exactly one hit is required, so a missing or
                // repeated property stops the check.
                var unitOffsets = Enumerable.Range(0, binary.Length - needle.Length + 1)
                    .Where(i => binary.AsSpan(i, needle.Length).SequenceEqual(needle)).ToArray();
                if (unitOffsets.Length != 1) throw new InvalidDataException($"Expected one binary FBX unit property: {unitProperty}");
                using (var reader = new BinaryReader(new MemoryStream(binary)))
                {
                    reader.BaseStream.Position = unitOffsets[0] + needle.Length;
                    byte type;
                    while ((type = reader.ReadByte()) == 83) reader.ReadBytes(reader.ReadInt32());
                    if (type != 68) throw new InvalidDataException("Expected a binary FBX unit double.");
                    // The eight bytes right after the tag 68 are replaced in the byte array
                    // itself, so the next property search and the written file both see the new
                    // value.
                    Array.Copy(BitConverter.GetBytes(1.0), 0, binary, (int)reader.BaseStream.Position, 8);
                }
            }
            string wholeCentimeterPath = Path.Combine(variants, "blender-masked-centimeters.fbx");
            File.WriteAllBytes(wholeCentimeterPath, binary);
            // Imported with the default units so the importer chooses the scale itself; the result
            // is expected to be the frame-15 reference times 0.01.
            var scaled = ReadImported(Import(wholeCentimeterPath));
            var expected = BlenderReference(directory, 15).Select(v => v * 0.01f).ToArray();
            // Undeformed vertex positions are taken here, and the tolerance is tightened to
            // 0.00001 because the points are a hundred times smaller.
            var actual = Enumerable.Range(0, scaled.Parts[0].Vertices.Length / 6)
                .Select(scaled.Parts[0].Vertex).ToArray();
            float error = Math.Max(actual.Max(p => expected.Min(r => Vector3.Distance(p, r))),
                expected.Max(r => actual.Min(p => Vector3.Distance(p, r))));
            Check(error < 0.00001f, $"automatic FBX centimeter units retain masked morph control-point correspondence (error {error})");

            string progressivePath = Path.Combine(variants, "maya-progressive-unsupported.fbx");
            // The fixture must contain this exact connection line, otherwise the appended
            // duplicate would not attach to the intended source object.
            if (!fixture.Contains(progressiveConnection))
                throw new InvalidDataException("Maya shape connection fixture changed.");
            // A second connection from the same source object to another target is appended after
            // the existing one.
            File.WriteAllText(progressivePath, fixture.Replace(progressiveConnection,
                progressiveConnection + "\n\tC: \"OO\",2111026656256,2111027942368"));
            // The library's subfolders are recorded first so the check can prove a failed import
            // left no new folder behind.
            var before = new HashSet<string>(Directory.GetDirectories(library), StringComparer.OrdinalIgnoreCase);
            bool rejected = false;
            // Only an InvalidDataException counts as rejection and only with the expected message;
            // any other exception escapes the check.
            try { Import(progressivePath, 1); }
            catch (InvalidDataException exception)
            { rejected = exception.Message.Contains("progressive/in-between blend shapes are not supported"); }
            Check(rejected && before.SetEquals(Directory.GetDirectories(library)),
                "unsupported connected in-between FBX shapes fail atomically instead of changing morph semantics");
        }


        /// <summary>
        /// Writes humanoid.glb and converts its motion into the same directory, where
        /// CheckMotionImport later reads animation.sptmotion.
        /// </summary>
        internal static void WriteMotionFixture(string directory)
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, "humanoid.glb");
            WriteHumanoidMotion(file);
            new ModelConverter(ModelImportService.ValidateOptions(new ModelImportOptions { SourcePath = file }), directory).ConvertMotion();
        }

        private static void CheckMotionImport(string root)
        {
            MotionImportResult Import(string path) => ModelImportService.ImportMotionAsync(
                new ModelImportOptions { SourcePath = path }, AppDomain.CurrentDomain.BaseDirectory,
                null, CancellationToken.None).GetAwaiter().GetResult();
            var directory = Path.Combine(root, "motion");
            WriteMotionFixture(directory);
            var glb = Path.Combine(directory, "humanoid.glb");
            var result = Import(glb);
            var data = result.Data;
            // 19 nodes are the five spine-chain joints plus seven joints for each of the two
            // sides.
            Check(data.Parts.Count == 0 && data.Nodes.Count == 19 && data.Clips.Count == 2,
                "Animation-only GLB imports without a mesh and retains both clip choices");
            var translation = data.Clips[0].Channels.First(c => c.PositionKeys != null);
            // True when the motion reader throws InvalidDataException or EndOfStreamException; a
            // clean read returns false and other exceptions propagate.
            bool Reject(byte[] bytes)
            {
                try
                {
                    using (var input = new MemoryStream(bytes))
                        SPTVFXImportedModelData.ReadMotion(input);
                    return false;
                }
                catch (InvalidDataException) { return true; }
                catch (EndOfStreamException) { return true; }
            }
            var probe = new float[3];
            // The fixture's translation keys at times 0, 1 and 2 are (0,1,0), (0.5,1.1,0) and
            // (1,1,0), so at time 1 the X value must be -0.5 after the axis flip and Y must be
            // 1.1.
            SPTVFXImportedModelData.EvaluateTrack(translation.PositionKeys, 1, probe, 3, false);
            Check(Math.Abs(probe[0] + .5f) < .001 && Math.Abs(probe[1] - 1.1f) < .001,
                "Standalone motion preserves root translation, timing and handedness");
            using (var assimp = new AssimpContext())
            {
                var imported = assimp.ImportFile(glb);
                // A new node named Scene is placed above the imported root before the scene is
                // written back out as FBX.
                var sceneRoot = new Node("Scene");
                sceneRoot.Children.Add(imported.RootNode);
                imported.RootNode = sceneRoot;
                var fbx = Path.Combine(directory, "humanoid.fbx");
                Check(assimp.ExportFile(imported, fbx, "fbx"), "Meshless humanoid FBX fixture exports");
                var fbxData = Import(fbx).Data;
                Check(fbxData.Parts.Count == 0 && fbxData.Clips.Count == 2 &&
                      fbxData.Nodes.Any(n => n.Name.Contains("Hips")),
                    "Animation-only FBX passes the isolated helper and hierarchy reader");
            }

            var motion = File.ReadAllBytes(Path.Combine(directory, "animation.sptmotion"));
            bool NodeCount(byte[] bytes, byte[] source)
            {
                // The offset is 16 plus the Int32 stored at byte 12, read from the untouched
                // source so the write into the copy cannot shift it.
                int offset = 16 + BitConverter.ToInt32(source, 12);
                Array.Copy(BitConverter.GetBytes(0), 0, bytes, offset, 4);
                return Reject(bytes);
            }
            // Each corruption starts from the intact bytes: a zeroed count, the last four bytes
            // cut off, and one extra zero byte appended.
            Check(NodeCount((byte[])motion.Clone(), motion) &&
                  Reject(motion.Take(motion.Length - 4).ToArray()) &&
                  Reject(motion.Concat(new byte[1]).ToArray()),
                "Motion reader rejects cyclic hierarchy, truncation and trailing data");

            var noMotion = Path.Combine(directory, "no-motion.glb");
            // The same skeleton is written with the animations array left out, and the import must
            // throw InvalidDataException.
            WriteHumanoidMotion(noMotion, noAnimation: true);
            bool rejected = false;
            try { Import(noMotion); }
            catch (InvalidDataException) { rejected = true; }
            Check(rejected, "Animation-only import rejects a skeleton without animation");
        }

        /// <summary>
        /// Builds a minimal glTF 2.0 binary by hand with a mirrored humanoid skeleton, one shared
        /// key buffer and two identical clips.
        /// </summary>
        private static void WriteHumanoidMotion(string file, bool noAnimation = false)
        {
            var nodes = new JArray();
            // Appends a node with a mixamorig: prefix and local translation, creating the parent's
            // children array on first use; parent -1 makes a root.
            int Node(string name, int parent, float x, float y, float z)
            {
                int index = nodes.Count;
                nodes.Add(new JObject { ["name"] = "mixamorig:" + name, ["translation"] = new JArray(x, y, z) });
                if (parent >= 0)
                {
                    if (nodes[parent]["children"] == null) nodes[parent]["children"] = new JArray();
                    ((JArray)nodes[parent]["children"]).Add(index);
                }
                return index;
            }
            // These become nodes 0 to 4, so the left side starts at index 5 and LeftArm is node 6,
            // the rotation target below.
            Node("Hips", -1, 0, 1, 0); Node("Spine", 0, 0, .2f, 0); Node("Spine1", 1, 0, .2f, 0);
            Node("Neck", 2, 0, .2f, 0); Node("Head", 3, 0, .15f, 0);
            foreach (var side in new[] { "Left", "Right" })
            {
                // The right side reuses the left side's offsets with X mirrored.
                float m = side == "Left" ? 1 : -1;
                int shoulder = Node(side + "Shoulder", 2, m*.1f, .08f, 0);
                int arm = Node(side + "Arm", shoulder, m*.13f, 0, 0);
                int elbow = Node(side + "ForeArm", arm, m*.3f, 0, 0);
                Node(side + "Hand", elbow, m*.27f, 0, 0);
                int leg = Node(side + "UpLeg", 0, m*.1f, -.08f, 0);
                int calf = Node(side + "Leg", leg, 0, -.42f, 0);
                Node(side + "Foot", calf, 0, -.42f, .06f);
            }
            var views = new JArray(); var accessors = new JArray(); var animations = new JArray();
            byte[] binary;
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                // Appends the floats to the shared buffer and adds one buffer view and one
                // accessor, with count equal to values divided by width.
                int Accessor(float[] values, int width)
                {
                    int offset = (int)buffer.Position;
                    foreach (float value in values) writer.Write(value);
                    int view = views.Count;
                    views.Add(new JObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = values.Length * 4 });
                    int accessor = accessors.Count;
                    var item = new JObject
                    {
                        ["bufferView"] = view, ["componentType"] = 5126, ["count"] = values.Length / width,
                        ["type"] = width == 1 ? "SCALAR" : "VEC" + width
                    };
                    // Scalar accessors record min and max, which glTF requires for animation time
                    // inputs.
                    if (width == 1)
                    {
                        item["min"] = new JArray(values.Min());
                        item["max"] = new JArray(values.Max());
                    }
                    accessors.Add(item); return accessor;
                }
                // All three accessors hold three keys: three times, nine position floats as three
                // vectors, twelve rotation floats as three quaternions.
                int time = Accessor(new[] { 0f, 1f, 2f }, 1);
                int position = Accessor(new[] { 0f, 1f, 0, .5f, 1.1f, 0, 1f, 1f, 0 }, 3);
                int rotation = Accessor(new[] { 0f, 0f, 0, 1, 0, 0, .5f, .8660254f, 0, 0, 0, 1 }, 4);
                // Both clips reference the same samplers and accessors, so they differ only by
                // name.
                foreach (string name in new[] { "Walk fixture", "Wave fixture" })
                    animations.Add(new JObject { ["name"] = name,
                        ["samplers"] = new JArray {
                            new JObject { ["input"] = time, ["output"] = position, ["interpolation"] = "LINEAR" },
                            new JObject { ["input"] = time, ["output"] = rotation, ["interpolation"] = "LINEAR" }},
                        ["channels"] = new JArray {
                            new JObject { ["sampler"] = 0, ["target"] = new JObject {
                                ["node"] = 0, ["path"] = "translation" } },
                            new JObject { ["sampler"] = 1, ["target"] = new JObject {
                                ["node"] = 6, ["path"] = "rotation" } }}});
                // 24 floats make 96 bytes, already a multiple of four, so the binary chunk needs
                // no padding.
                binary = buffer.ToArray();
            }
            var json = new JObject
            {
                ["asset"] = new JObject { ["version"] = "2.0" }, ["scene"] = 0,
                ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
                ["nodes"] = nodes, ["buffers"] = new JArray(new JObject { ["byteLength"] = binary.Length }),
                ["bufferViews"] = views, ["accessors"] = accessors
            };
            // Leaving animations out keeps nodes, buffers and accessors in place, producing a
            // skeleton without motion.
            if (!noAnimation) json["animations"] = animations;
            var bytes = System.Text.Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            // The JSON chunk is padded to a multiple of four; for example 1001 bytes becomes 1004.
            int padded = (bytes.Length + 3) / 4 * 4;
            using (var stream = File.Create(file))
            using (var writer = new BinaryWriter(stream))
            {
                // The total length adds 28 bytes: the 12-byte file header plus an 8-byte header
                // for each of the two chunks.
                writer.Write(0x46546C67); writer.Write(2); writer.Write(28 + padded + binary.Length);
                writer.Write(padded); writer.Write(0x4E4F534A); writer.Write(bytes);
                // Padding uses spaces so the JSON chunk still parses as JSON.
                for (int i = bytes.Length; i < padded; i++) writer.Write((byte)32);
                writer.Write(binary.Length); writer.Write(0x004E4942); writer.Write(binary);
            }
        }
        /// <summary>
        /// Adapts a delegate to IProgress and calls it directly on the reporting thread, with no
        /// synchronization-context posting.
        /// </summary>
        private sealed class InlineProgress : IProgress<ModelImportProgress>
        {
            private readonly Action<ModelImportProgress> report;
            internal InlineProgress(Action<ModelImportProgress> report) { this.report = report; }
            public void Report(ModelImportProgress value) => report(value);
        }

        private sealed partial class DeformedGlb : IDisposable
        {
            internal readonly JObject Json;
            private readonly MemoryStream data = new MemoryStream();
            private readonly BinaryWriter writer;
            /// <summary>
            /// Assumes the JSON chunk comes first and the binary chunk second, skipping the 12-byte
            /// header and each chunk's type field.
            /// </summary>
            internal DeformedGlb(string path)
            {
                writer = new BinaryWriter(data);
                using (var input = new BinaryReader(File.OpenRead(path)))
                {
                    input.ReadBytes(12);
                    int jsonLength = input.ReadInt32(); input.ReadInt32();
                    Json = JObject.Parse(System.Text.Encoding.UTF8.GetString(input.ReadBytes(jsonLength)));
                    int binaryLength = input.ReadInt32(); input.ReadInt32();
                    // The binary chunk is copied into the in-memory stream, leaving the writer
                    // positioned at its end for further appends.
                    writer.Write(input.ReadBytes(binaryLength));
                }
            }
        }
        /// <summary>
        /// Builds a glTF animation object with one sampler per track and a channel pointing at that
        /// sampler's index; no tracks gives empty arrays.
        /// </summary>
        internal static JObject Animation(string name,
            params (int node, string path, int input, int output, string interpolation)[] tracks)
        {
            var samplers = new JArray();
            var channels = new JArray();
            foreach (var track in tracks)
            {
                int sampler = samplers.Count;
                samplers.Add(new JObject
                {
                    ["input"] = track.input,
                    ["output"] = track.output,
                    ["interpolation"] = track.interpolation
                });
                channels.Add(new JObject
                {
                    ["sampler"] = sampler,
                    ["target"] = new JObject { ["node"] = track.node, ["path"] = track.path }
                });
            }
            return new JObject { ["name"] = name, ["samplers"] = samplers, ["channels"] = channels };
        }
    }
}
