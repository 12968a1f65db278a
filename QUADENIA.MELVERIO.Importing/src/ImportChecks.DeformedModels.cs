/*
 * Builds binary glTF (GLB) fixtures in memory and runs the model-deformation import checks against
 * them inside a throwaway temporary folder. `WriteGlb` assembles one textured triangle by hand:
 * PNG bytes, then vertex, index and image data in a single binary chunk, then a JSON description
 * patched to the requested variant. `RunDeformations` owns the folder's lifetime and calls
 * `CheckDeformedModels`. That method imports generated files, reads back the installed mesh, and
 * asserts geometry, skins, morph targets, clips and sampled poses. It finishes with rejection
 * cases that must leave the library unchanged and the source file byte-identical.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Color = System.Drawing.Color;

namespace QUADENIA.MELVERIO.Importing {
    internal static partial class ImportChecks {
        /// <summary>
        /// Writes a one-triangle GLB whose mesh is used by two child nodes under a scaled,
        /// translated parent. The optional arguments switch the image source, alpha mode, image
        /// alpha, a second UV set, a four-colour texture, and whether the material references any
        /// texture.
        /// </summary>
        internal static void WriteGlb(string path, string externalImage = null, string alphaMode = "MASK", byte imageAlpha = 255,
                                      bool surfaceOnlyUv1 = false, bool visualPattern = false, bool unlinked = false) {
            // A 2x2 image filled with one colour, or four distinct colours when `visualPattern` is
            // set, encoded as PNG so it can be embedded in the binary chunk.
            byte[] png;
            using (var image = new System.Drawing.Bitmap(2, 2)) {
                using (var stream = new MemoryStream()) {
                    using (var graphics = System.Drawing.Graphics.FromImage(image)) graphics.Clear(Color.FromArgb(imageAlpha, 64, 96, 192));
                    if (visualPattern) {
                        image.SetPixel(1, 0, Color.FromArgb(imageAlpha, 220, 60, 40));
                        image.SetPixel(0, 1, Color.FromArgb(imageAlpha, 40, 200, 80));
                        image.SetPixel(1, 1, Color.FromArgb(imageAlpha, 230, 200, 40));
                    }
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    png = stream.ToArray();
                }
            }
            byte[] binary;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream)) {
                // Positions (0,0,0), (1,0,0) and (0,1,0): 9 floats, 36 bytes, matching accessor
                // 0's min [0,0,0] and max [1,1,0].
                foreach (var value in new[]{0,0,0, 1,0,0, 0,1,0}) writer.Write((float)value);
                // Three +Z normals, another 36 bytes at offset 36.
                foreach (var value in new[]{0,0,1, 0,0,1, 0,0,1}) writer.Write((float)value);
                // UV0 occupies 24 bytes at offset 72; with `surfaceOnlyUv1` it is all zeros and
                // the real coordinates follow as UV1 at offset 96.
                foreach (var value in (surfaceOnlyUv1 ? new[]{0f,0f,0f,0f,0f,0f} : new[]{0f,0f,1f,0f,0f,1f})) writer.Write(value);
                if (surfaceOnlyUv1)
                    foreach (var value in new[]{0f,0f,1f,0f,0f,1f}) writer.Write(value);
                // The fourth index only pads the 6 bytes of three ushort indices to 8, so the PNG
                // starts on a 4-byte boundary (offset 104, or 128 with UV1); bufferView 3 still
                // declares 6 bytes.
                foreach (var value in new ushort[]{0,1,2,0}) writer.Write(value);
                writer.Write(png);
                while (stream.Length % 4 != 0) writer.Write((byte)0);
                binary = stream.ToArray();
            }
            // Newtonsoft accepts the single-quoted JSON. The template fits the default layout;
            // buffer and image lengths are placeholders filled in below.
            var root = JObject.Parse(@"{
                'asset':{'version':'2.0'},'scene':0,'scenes':[{'nodes':[0]}],
                'nodes':[{'name':'Parent','translation':[1,2,0],'scale':[2,2,1],'children':[1,2]}, {'name':'Panel A','mesh':0},{'name':'Panel B','mesh':0,'translation':[0,0,2]}],
                'meshes':[{'name':'Panel','primitives':[{'attributes':{'POSITION':0,'NORMAL':1,'TEXCOORD_0':2},'indices':3,'material':0}]}],
                'materials':[{'name':'Paint','doubleSided':true,'alphaMode':'MASK','pbrMetallicRoughness':{'baseColorFactor':[0.5,0.75,1,0.7],'metallicFactor':0.5,'roughnessFactor':0.333333333,'baseColorTexture':{'index':0},'metallicRoughnessTexture':{'index':0}},'normalTexture':{'index':0}}],
                'textures':[{'source':0}],'images':[{'bufferView':4,'mimeType':'image/png'}],
                'buffers':[{'byteLength':0}],
                'bufferViews':[{'buffer':0,'byteOffset':0,'byteLength':36},{'buffer':0,'byteOffset':36,'byteLength':36},{'buffer':0,'byteOffset':72,'byteLength':24},{'buffer':0,'byteOffset':96,'byteLength':6},{'buffer':0,'byteOffset':104,'byteLength':0}],
                'accessors':[{'bufferView':0,'componentType':5126,'count':3,'type':'VEC3','min':[0,0,0],'max':[1,1,0]},{'bufferView':1,'componentType':5126,'count':3,'type':'VEC3'},{'bufferView':2,'componentType':5126,'count':3,'type':'VEC2'},{'bufferView':3,'componentType':5123,'count':3,'type':'SCALAR'}]
            }");
            // The lengths are known only after the binary and PNG are built; the image view keeps
            // the PNG length even when `surfaceOnlyUv1` later moves its offset.
            root["buffers"][0]["byteLength"] = binary.Length; root["bufferViews"][4]["byteLength"] = png.Length;
            // Replaces the embedded image entirely, so the PNG stays in the buffer but no image
            // references it.
            if (externalImage != null) root["images"][0] = new JObject { ["uri"] = externalImage };
            // A null `alphaMode` removes the property rather than writing a null value; any other
            // string overwrites the template's MASK.
            if (alphaMode == null) ((JObject)root["materials"][0]).Remove("alphaMode"); else root["materials"][0]["alphaMode"] = alphaMode;
            // The UV1 variant keeps only the metallic-roughness map, reading it through
            // TEXCOORD_1.
            if (surfaceOnlyUv1) {
                ((JObject)root["materials"][0]).Remove("normalTexture"); ((JObject)root["materials"][0]["pbrMetallicRoughness"]).Remove("baseColorTexture");
                root["materials"][0]["pbrMetallicRoughness"]["metallicRoughnessTexture"]["texCoord"] = 1;
                // UV1 now fills 96..120, so indices move to 120 and the PNG to 128, matching the
                // byte order written above.
                root["bufferViews"][3]["byteOffset"] = 120; root["bufferViews"][4]["byteOffset"] = 128;
                ((JArray)root["bufferViews"]).Add(new JObject{["buffer"]=0,["byteOffset"]=96,["byteLength"]=24});
                ((JArray)root["accessors"]).Add(new JObject{["bufferView"]=5,["componentType"]=5126,["count"]=3,["type"]="VEC2"});
                // New accessor 4 reads new bufferView 5, the UV1 range at offset 96.
                root["meshes"][0]["primitives"][0]["attributes"]["TEXCOORD_1"]=4;
            }
            // Leaves the texture and image defined but unreferenced by the material.
            if (unlinked) { ((JObject)root["materials"][0]).Remove("normalTexture"); ((JObject)root["materials"][0]["pbrMetallicRoughness"]).Remove("baseColorTexture"); ((JObject)root["materials"][0]["pbrMetallicRoughness"]).Remove("metallicRoughnessTexture"); }
            var json = Encoding.UTF8.GetBytes(root.ToString(Formatting.None));
            // Rounds the JSON length up to a multiple of 4, e.g. 1001 bytes gives 1004.
            var padded = ((json.Length + 3) / 4) * 4;
            using (var writer = new BinaryWriter(File.Create(path))) {
                // GLB header: magic, version 2, and total length = 12-byte header + 8-byte JSON
                // chunk header + padded JSON + 8-byte BIN chunk header + binary.
                writer.Write(0x46546C67); writer.Write(2U); writer.Write(20 + padded + 8 + binary.Length);
                writer.Write(padded); writer.Write(0x4E4F534A); writer.Write(json);
                // JSON chunk padding must be spaces, not zeros, so the JSON still parses.
                for (var i = json.Length; i < padded; i++) writer.Write((byte)0x20);
                // The BIN length is written unpadded-by-header because `binary` was already
                // aligned above.
                writer.Write(binary.Length); writer.Write(0x004E4942); writer.Write(binary);
            }
        }

        /// <summary>
        /// Returns 0 only when every check passes; any exception from the checks propagates after
        /// the folder is cleaned up.
        /// </summary>
        internal static int RunDeformations() {
            // A fresh GUID-named folder keeps concurrent or repeated runs from sharing imported
            // assets.
            var root = Path.Combine(Path.GetTempPath(), "SPTVFX-deformation-checks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                CheckDeformedModels(root);
                Console.WriteLine(checks + " model deformation checks passed.");
                return 0;
            } finally {
                // The recursive delete runs only when the folder sits directly in the temp
                // directory and carries the expected prefix. The trailing separator is trimmed so
                // `GetDirectoryName` output compares equal.
                var parent = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                if (Path.GetDirectoryName(root).Equals(parent, StringComparison.OrdinalIgnoreCase) &&
                    Path.GetFileName(root).StartsWith("SPTVFX-deformation-checks-", StringComparison.Ordinal))
                    Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Imports a valid skinned and morphed GLB plus several variants into `library`, asserting
        /// what survives conversion and how sampled vertices move.
        /// </summary>
        private static void CheckDeformedModels(string root) {
            string library, valid = Path.Combine(root, "deformed-panels.glb");
            SPTVFXImportedModelData model;
            // Imports through the helper program with the given unit and up-axis codes, reads the
            // installed mesh back and picks a clip by name.
            ModelImportResult Import(string path, int units, int upAxis) => ModelImportService.ImportAsync(new ModelImportOptions { SourcePath = path, Units = units, UpAxis = upAxis }, library, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();
            // Reads the installed mesh from `library/<result id>/model.sptmesh`.
            SPTVFXImportedModelData Model(ModelImportResult imported) { using var file = File.OpenRead(Path.Combine(library, imported.Id, "model.sptmesh")); return SPTVFXImportedModelData.Read(file); }
            SPTVFXImportedModelData.Clip Clip(SPTVFXImportedModelData data, string name) => data.Clips.Single(c => c.Name == name);
            // `library` must be assigned before the first call to `Import` or `Model`, because
            // both local functions read it.
            library = Path.Combine(root, "deformation-library");
            WriteDeformedGlb(valid, false, false, false, false, false);
            // Snapshot used at the end to prove no import or export rewrote the source.
            var validBytes = File.ReadAllBytes(valid);
            var result = Import(valid, 0, 0);
            model = Model(result);

            var skinPart = model.Parts.FindIndex(p => p.Name.Contains("SkinPaint"));
            var cpuPart = model.Parts.FindIndex(p => p.Name.Contains("CpuPaint"));
            // Two material primitives must stay separate parts, with 8 vertices and 4 triangles in
            // total.
            Check(skinPart >= 0 && cpuPart >= 0 && model.Parts.Count == 2 &&
                  result.Vertices == 8 && result.Triangles == 4,
                "skinned GLB retains both material primitives and their original topology");
            var skin = model.Parts[skinPart];
            var cpu = model.Parts[cpuPart];
            // For the CPU part, 24 weights is four vertices at six influences each, and a sum of 4
            // fits one normalized weight set per vertex.
            Check(skin.Skin != null && cpu.Skin != null &&
                  skin.Skin.InfluenceCounts.Max() == 2 &&
                  cpu.Skin.InfluenceCounts.All(n => n == 6) &&
                  cpu.Skin.Weights.Length == 24 &&
                  Math.Abs(cpu.Skin.Weights.Sum() - 4f) < 0.00001f,
                "all source joint influences survive, including six nonzero weights per CPU-fallback vertex");
            // Clip order and names are compared exactly. Every duration must be 2, and the
            // morph-only clip must carry no node channels.
            Check(model.Clips.Select(c => c.Name).SequenceEqual(new[] { "Skeleton", "Morph", "Combined", "JointTurn", "MorphStep", "MorphCubic" }) &&
                  model.Clips.All(c => Math.Abs(c.Duration - 2f) < 0.0001f) &&
                  model.Clips.Single(c => c.Name == "Morph").Channels.Count == 0,
                "skeletal, morph-only and combined clips keep independent names and normalized nonzero source timing");
            Check(model.Parts.All(p => p.MorphTargets.Count == 2 && p.MorphTargets[0].Name == "Lift" &&
                                      p.MorphTargets[1].Name == "Widen" &&
                                      Math.Abs(p.MorphTargets[0].DefaultWeight - .25f) < .00001f &&
                                      Math.Abs(p.MorphTargets[1].DefaultWeight - .5f) < .00001f &&
                                      p.AlbedoTexture != null && p.NormalTexture != null &&
                                      p.MetallicGlossTexture != null && p.SurfaceFlags == 4),
                "deformation retains named morph defaults, embedded material maps and opaque double-sided mode");
            // Static pose without a clip: the same vertex index sits at x -3.75 on the skin part
            // and -9.75 on the CPU part, both at z 0.25.
            Check(Near(DeformedVertex(model, null, 0f, skinPart, 2), -3.75f, 2f, .25f) &&
                  Near(DeformedVertex(model, null, 0f, cpuPart, 2), -9.75f, 2f, .25f),
                "nonidentity inverse binds and mesh scale produce the authored default morph pose for both skin paths");
            var skeletal = Clip(model, "Skeleton");
            // Relative to the default pose, the skeleton clip at t=1 moves x by -0.25 on the skin
            // part and -0.5 on the CPU part.
            Check(Near(DeformedVertex(model, skeletal, 1f, skinPart, 2), -4f, 2f, .25f) &&
                  Near(DeformedVertex(model, skeletal, 1f, cpuPart, 2), -10.25f, 2f, .25f),
                "joint motion contributes its exact authored weight without truncating the fifth and sixth influences");
            // The morph clip raises z from 0.25 to 1 and moves x to -4. Combined adds the skeletal
            // -0.25 on top, giving -4.25 (and -10.5 for the CPU part).
            Check(Near(DeformedVertex(model, Clip(model, "Morph"), 1f, skinPart, 2), -4f, 2f, 1f) &&
                  Near(DeformedVertex(model, Clip(model, "Combined"), 1f, skinPart, 2), -4.25f, 2f, 1f) &&
                  Near(DeformedVertex(model, Clip(model, "Combined"), 1f, cpuPart, 2), -10.5f, 2f, 1f),
                "animated morph deltas apply in mesh space before skeletal skinning, including simultaneous weight and joint changes");
            var jointTurn = Clip(model, "JointTurn");
            // Samples at 0.5 and 1.5, taken after one at 1, must give the same pose.
            Check(Near(DeformedVertex(model, jointTurn, 1f, skinPart, 2), -2.5f, 2.25f, .25f) &&
                  Near(DeformedVertex(model, Clip(model, "Combined"), .5f, skinPart, 2), -4f, 2f, .625f) &&
                  Near(DeformedVertex(model, Clip(model, "Combined"), 1.5f, skinPart, 2), -4f, 2f, .625f),
                "joint rotation respects the offset bind pivot and reverse seeks reproduce combined deformation exactly");
            var step = Clip(model, "MorphStep");
            var cubic = Clip(model, "MorphCubic");
            // The STEP clip still holds the default pose at 0.999 and jumps at exactly 1. The
            // cubic clip lands between, at z 0.5.
            Check(step.MorphChannels.All(c => c.WeightKeys.Interpolation == 1) &&
                  Near(DeformedVertex(model, step, .999f, skinPart, 2), -3.75f, 2f, .25f) &&
                  Near(DeformedVertex(model, step, 1f, skinPart, 2), -4f, 2f, 1f) &&
                  cubic.MorphChannels.All(c => c.WeightKeys.Interpolation == 2) &&
                  Near(DeformedVertex(model, cubic, 1f, skinPart, 2), -3.75f, 2f, .5f),
                "morph weight STEP boundaries and CUBICSPLINE derivatives retain their authored interpolation");
            Check(model.Parts[skinPart].MorphTargets[0].NormalDeltas != null &&
                  model.Parts[skinPart].MorphTargets[0].TangentDeltas != null &&
                  Math.Abs(model.Parts[skinPart].MorphTargets[0].NormalDeltas[7] + .2f) < .0001f &&
                  Math.Abs(model.Parts[skinPart].MorphTargets[0].TangentDeltas[8] - .1f) < .0001f,
                "authored morph normal and tangent deltas remain available for deformed shading");
            // Units code 2 and up-axis code 2 map (-4.25, 2, 1) to (-0.0425, 0.01, -0.02):
            // everything scaled by 0.01, with y and z exchanged and one sign flipped.
            var scaled = Model(Import(valid, 2, 2));
            Check(Near(DeformedVertex(scaled, Clip(scaled, "Combined"), 1f, skinPart, 2), -.0425f, .01f, -.02f),
                "unit and axis conversion applies once to mesh, skin binds, joints and morph position deltas");

            var mirrored = Path.Combine(root, "deformed-mirrored.glb");
            WriteDeformedGlb(mirrored, false, false, false, false, true);
            var mirror = Model(Import(mirrored, 0, 0));
            // The mirrored variant places the combined vertex at x 2.25 instead of -4.25 while
            // keeping y and z.
            Check(Near(DeformedVertex(mirror, Clip(mirror, "Combined"), 1f, skinPart, 2), 2.25f, 2f, 1f),
                "a negative-determinant parent preserves skeletal and morph placement through handedness conversion");
            var defaults = Path.Combine(root, "deformed-defaults.glb");
            WriteDeformedGlb(defaults, true, false, true, false, false);
            var noMotion = Model(Import(defaults, 0, 0));
            // With no clips, the node-specific default weight 0.6 drives both the sampled vertex
            // (z 0.6) and the model's stored maximum z.
            Check(noMotion.Clips.Count == 0 && noMotion.Nodes.Count > 0 && noMotion.Parts.All(p =>
                  p.Skin != null && Math.Abs(p.MorphTargets[0].DefaultWeight - .6f) < .0001f) &&
                  Near(DeformedVertex(noMotion, null, 0f, skinPart, 2), -3.95f, 2f, .6f) &&
                  Math.Abs(noMotion.Maximum[2] - .6f) < .0001f,
                "unanimated skins retain their hierarchy and node-specific default morph weights, including selection bounds");
            var morphOnly = Path.Combine(root, "morph-only.glb");
            WriteDeformedGlb(morphOnly, false, false, false, true, false);
            var animatedMesh = Model(Import(morphOnly, 0, 0));
            // Without skins, the morph clip alone must reproduce the same (-4, 2, 1) pose as the
            // skinned file.
            Check(animatedMesh.Parts.All(p => p.Skin == null && p.MorphTargets.Count == 2) &&
                  animatedMesh.Clips.Count == 3 &&
                  Near(DeformedVertex(animatedMesh, Clip(animatedMesh, "Morph"), 1f, skinPart, 2), -4f, 2f, 1f),
                "morph-only models animate without requiring a skeleton or a dummy rigid channel");
            var shared = Path.Combine(root, "deformed-instances.glb");
            WriteDeformedGlb(shared, false, true, false, false, false);
            var sharedModel = Model(Import(shared, 0, 0));
            var sharedCombined = sharedModel.Clips.Single(c => c.Name == "Combined");
            // Both instances are skinned and carry the mesh's targets, so the pairs are told apart
            // by the morph tracks: the authored instance receives them, the reused one keeps its
            // default weights.
            var sharedParts = sharedModel.Parts.Select((p, i) => new { p, i }).Where(p => p.p.Skin != null && sharedCombined.MorphChannels.Any(c => c.PartIndex == p.i)).ToArray();
            // Parts with both targets but no morph channel in Combined are the reused instances.
            var sharedMorphParts = sharedModel.Parts.Select((p, i) => new { p, i }).Where(p => p.p.MorphTargets.Count == 2 && sharedCombined.MorphChannels.All(c => c.PartIndex != p.i)).ToArray();
            var reuseSkin = sharedParts.Single(p => p.p.Name.Contains("SkinPaint")).i;
            var reuseMorph = sharedMorphParts.Single(p => p.p.Name.Contains("SkinPaint")).i;
            // Four parts in two pairs. The animated instance gets the combined pose, the reused
            // one stays at default-weight z 0.25 at x -13.75, and the two use different bone node
            // lists.
            Check(sharedModel.Parts.Count == 4 && sharedParts.Length == 2 && sharedMorphParts.Length == 2 &&
                  Near(DeformedVertex(sharedModel, sharedCombined, 1f, reuseSkin, 2), -4.25f, 2f, 1f) &&
                  Near(DeformedVertex(sharedModel, sharedCombined, 1f, reuseMorph, 2), -13.75f, 2f, .25f) &&
                  !sharedModel.Parts[reuseSkin].Skin.BoneNodes.SequenceEqual(sharedModel.Parts[reuseMorph].Skin.BoneNodes),
                "reused source meshes bind to their own skeleton and receive morph tracks only on the authored mesh instance");

            var binding = Path.Combine(root, "duplicate-node-names.glb");
            WriteDeformedGlb(binding, false, false, false, false, false);
            // Rewrites the valid file in place so three nodes share one name and animation 2 gains
            // a copy of animation 3's first channel.
            using (var mutation = new DeformedGlb(binding)) {
                foreach (var index in new[] { 2, 3, 8 }) mutation.Json["nodes"][index]["name"] = "SharedName";
                var animations = mutation.Json["animations"][2]; var skeletonAnimation = mutation.Json["animations"][3];
                ((JArray)animations["samplers"]).Add(skeletonAnimation["samplers"][0].DeepClone());
                var skeletonMorphChannel = skeletonAnimation["channels"][0].DeepClone();
                // The copied sampler is appended to animation 2's samplers; index 2 assumes that
                // animation already has exactly two.
                skeletonMorphChannel["sampler"] = 2;
                ((JArray)animations["channels"]).Add(skeletonMorphChannel);
                mutation.Save(binding);
            }
            var bindingModel = Model(Import(binding, 0, 0));
            var combinedWithMorph = bindingModel.Clips.Single(c => c.Name == "Combined");
            // Had channels been resolved by name, nodes 2, 3 and 8 would be indistinguishable. The
            // check requires a position channel on node 8 and a rotation channel on node 3.
            Check(bindingModel.Clips.Count == 6 && combinedWithMorph.Channels.Count == 2 &&
                  combinedWithMorph.Channels.Single(c => c.NodeIndex == 8).PositionKeys != null &&
                  combinedWithMorph.Channels.Single(c => c.NodeIndex == 3).RotationKeys != null &&
                  combinedWithMorph.MorphChannels.Count == 2,
                "GLB animation binds by node index when mesh and multiple animated bones share the same name");
            // The cloned sampler shares its time accessor with another animation, yet every
            // channel's times must come out as 0, 1, 2 rather than shifted twice.
            Check(bindingModel.Clips.All(c => Math.Abs(c.Duration - 2f) < .0001f) &&
                  combinedWithMorph.Channels.All(c =>
                        (c.PositionKeys ?? c.RotationKeys).Times.SequenceEqual(new[] { 0f, 1f, 2f })),
                "Shared GLB time accessors are independently rebased once for every channel and clip");

            // The local `Import` and `Model` functions are handed on so the FBX checks use the
            // same library and reader.
            CheckDeformedFbx(root, valid, Import, Model);

            // Feeds the installed bytes of the first import to the binary-reader rejection checks.
            CheckMalformedDeformationBinary(File.ReadAllBytes(Path.Combine(library, result.Id, "model.sptmesh")));
            foreach (var invalid in new[] { "bad-joint", "bad-morph-count", "nonfinite-weight", "zero-weights" }) {
                var broken = Path.Combine(root, "deformed-invalid-" + invalid + ".glb");
                WriteDeformedGlb(broken, false, false, false, false, false, invalid);
                // Directory count before the import, to prove a rejected import installs nothing.
                var before = Directory.GetDirectories(library).Length;
                var rejected = false;
                // Only `InvalidDataException` counts as rejection; any other exception escapes and
                // stops the run.
                try { Import(broken, 0, 0); }
                catch (InvalidDataException) { rejected = true; }
                // Besides an unchanged count, no leftover `.import-` staging folder may remain.
                Check(rejected && Directory.GetDirectories(library).Length == before &&
                      !Directory.GetDirectories(library).Any(p => Path.GetFileName(p).StartsWith(".import-")),
                    "malformed deformation fails atomically without installing a partial asset: " + invalid);
            }
            // Compares against the bytes read before any import, after every variant and the FBX
            // checks have run.
            Check(File.ReadAllBytes(valid).SequenceEqual(validBytes),
                "deformation conversion and FBX fixture export never alter the source GLB");
        }
    }
}
