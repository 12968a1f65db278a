#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QUADENIA.MELVERIO.Importing
{
    internal static partial class ImportChecks
    {
        /// <summary>
        /// Runs the FBX morph checks on the reference files in a folder (the Maya ASCII blend-shape
        /// cube, the Blender binary shape-weight animation and its OBJ frames), with the same
        /// guarded temporary library as the other check runs.
        /// </summary>
        internal static int RunExternalMorphs(string directory)
        {
            directory = Path.GetFullPath(directory);
            string workspace = Path.Combine(Path.GetTempPath(), "SPTVFX-fbx-morph-checks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workspace);
            try
            {
                string library = Path.Combine(workspace, "library");
                CheckExternalMorphMetadata(directory, library);
                CheckBlenderMorph(LoadImportedModel(ImportFixture(Path.Combine(directory, "blender440_shape_weight_anim_7400_binary.fbx"), 0, 0, library), library), directory);
                Console.WriteLine(checks + " FBX morph checks passed.");
                return 0;
            }
            finally
            {
                string tempRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                if (Path.GetDirectoryName(workspace).Equals(tempRoot, StringComparison.OrdinalIgnoreCase) && Path.GetFileName(workspace).StartsWith("SPTVFX-fbx-morph-checks-", StringComparison.Ordinal)) Directory.Delete(workspace, true);
            }
        }

        /// <summary>Imports a fixture through the helper program with unit and up-axis codes.</summary>
        private static ModelImportResult ImportFixture(string source, int units, int upAxis, string library)
            => ModelImportService.ImportAsync(new ModelImportOptions { SourcePath = source, Units = units, UpAxis = upAxis }, library, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();

        private static SPTVFXImportedModelData LoadImportedModel(ModelImportResult result, string library)
        {
            using (FileStream file = File.OpenRead(Path.Combine(library, result.Id, "model.sptmesh"))) return SPTVFXImportedModelData.Read(file);
        }

        /// <summary>Imports through the helper program with a chosen (or no) texture folder.</summary>
        private static ModelImportResult ImportWithHelper(string source, string textureDirectory, ref string library)
            => ModelImportService.ImportAsync(new ModelImportOptions { SourcePath = source, TextureDirectory = textureDirectory }, library, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();

        private static SPTVFXImportedModelData ReadImportedModel(ModelImportResult result, ref string library) => LoadImportedModel(result, library);

        /// <summary>Position of one vertex of a part (vertices are six floats: position, normal).</summary>
        private static Vector3 Vertex(this SPTVFXImportedModelData.Part part, int index)
            => new Vector3(part.Vertices[index * 6], part.Vertices[index * 6 + 1], part.Vertices[index * 6 + 2]);

        /// <summary>
        /// Installs a library model for the removal checks: the animated fan converted into the
        /// folder, an extra albedo.png among its textures, and a manifest and import record naming
        /// the folder's ID, as a completed import leaves them.
        /// </summary>
        private static string MakeAnimatedFixtureLibrary(string library, string id, string name)
        {
            string folder = Path.Combine(library, id);
            Directory.CreateDirectory(folder);
            string source = Path.Combine(folder, "animated-fan.glb");
            WriteAnimatedGlb(source, false, false, false);
            ModelImportResult result = new ModelConverter(ModelImportService.ValidateOptions(new ModelImportOptions { SourcePath = source, Name = name }), folder).Convert();
            File.Delete(source);
            WritePixel(Path.Combine(folder, "textures", "albedo.png"), System.Drawing.Color.White);
            result.Id = id;
            AssetCatalog.WriteModelMetadata(folder, name);
            File.WriteAllText(Path.Combine(folder, "import.json"), JsonConvert.SerializeObject(new { Version = 1, SourceFileName = "animated-fan.glb", ImportedAtUtc = DateTime.UtcNow, Result = result }, Formatting.Indented), new UTF8Encoding(false));
            return folder;
        }

        /// <summary>
        /// Tries to remove a library model and reports whether the removal was refused; a refusal
        /// must carry the expected text when one is given.
        /// </summary>
        private static bool InvokeModelDelete(string library, string id, string expected)
        {
            try { ModelImportService.DeleteImportedModel(library, id); return false; }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException || e is NotSupportedException)
            { return expected == null || e.Message.Contains(expected); }
        }

        /// <summary>
        /// Writes the installed mesh bytes with one patch into a library folder and reports whether
        /// loading that file is rejected. The folder is removed afterwards.
        /// </summary>
        private static bool RawImportMustFail(int offset, byte[] replacement, byte[] bytes, string library)
        {
            byte[] patched = (byte[])bytes.Clone();
            Array.Copy(replacement, 0, patched, offset, replacement.Length);
            string folder = Path.Combine(library, "raw-import-check");
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllBytes(Path.Combine(folder, "model.sptmesh"), patched);
                using (FileStream file = File.OpenRead(Path.Combine(folder, "model.sptmesh"))) SPTVFXImportedModelData.Read(file);
                return false;
            }
            catch (InvalidDataException) { return true; }
            catch (EndOfStreamException) { return true; }
            finally { Directory.Delete(folder, true); }
        }

        private sealed partial class DeformedGlb
        {
            /// <summary>Adds float values to the binary chunk as a new view and accessor; returns the accessor.</summary>
            internal int Accessor(float[] values, int components, string type = null)
            {
                int offset = (int)data.Length;
                foreach (float value in values) writer.Write(value);
                return View(offset, values.Length / components, 5126, type ?? (components == 1 ? "SCALAR" : "VEC" + components), components == 1 ? values : null);
            }

            /// <summary>Adds unsigned short values (indices, joint numbers) as a new accessor.</summary>
            internal int Shorts(int[] values, int components)
            {
                int offset = (int)data.Length;
                foreach (int value in values) writer.Write((ushort)value);
                while (data.Length % 4 != 0) writer.Write((byte)0);
                return View(offset, values.Length / components, 5123, components == 1 ? "SCALAR" : "VEC" + components, null);
            }

            /// <summary>Adds raw bytes (an embedded image) as a new buffer view.</summary>
            internal int Bytes(byte[] bytes)
            {
                int offset = (int)data.Length;
                writer.Write(bytes);
                while (data.Length % 4 != 0) writer.Write((byte)0);
                JArray views = (JArray)Json["bufferViews"];
                views.Add(new JObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = bytes.Length });
                return views.Count - 1;
            }

            private int View(int offset, int count, int componentType, string type, float[] scalars)
            {
                JArray views = (JArray)Json["bufferViews"], accessors = (JArray)Json["accessors"];
                views.Add(new JObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = (int)data.Length - offset });
                var accessor = new JObject { ["bufferView"] = views.Count - 1, ["componentType"] = componentType, ["count"] = count, ["type"] = type };
                // Animation inputs need min and max.
                if (scalars != null) { accessor["min"] = new JArray(scalars.Min()); accessor["max"] = new JArray(scalars.Max()); }
                accessors.Add(accessor);
                return accessors.Count - 1;
            }

            /// <summary>Starts an empty document (used by WriteDeformedGlb).</summary>
            internal DeformedGlb(JObject json)
            {
                writer = new BinaryWriter(data);
                Json = json;
            }

            /// <summary>
            /// Writes the document and its binary chunk as a GLB: the JSON chunk padded with spaces
            /// and the binary chunk with zeros, each to four bytes.
            /// </summary>
            internal void Save(string path)
            {
                writer.Flush();
                while (data.Length % 4 != 0) writer.Write((byte)0);
                byte[] binary = data.ToArray();
                Json["buffers"] = new JArray(new JObject { ["byteLength"] = binary.Length });
                byte[] json = Encoding.UTF8.GetBytes(Json.ToString(Formatting.None));
                int padded = (json.Length + 3) / 4 * 4;
                using (var output = new BinaryWriter(File.Create(path)))
                {
                    output.Write(0x46546C67); output.Write(2); output.Write(28 + padded + binary.Length);
                    output.Write(padded); output.Write(0x4E4F534A); output.Write(json);
                    for (int i = json.Length; i < padded; i++) output.Write((byte)0x20);
                    output.Write(binary.Length); output.Write(0x004E4942); output.Write(binary);
                }
            }

            public void Dispose()
            {
                writer.Dispose();
                data.Dispose();
            }
        }

        /// <summary>
        /// Writes the skinned and morphed panel model of the deformation checks: one mesh with a
        /// "SkinPaint" primitive (at most two influences per vertex) and a "CpuPaint" primitive
        /// (six influences per vertex, over JOINTS_0 and JOINTS_1), morph targets "Lift" and
        /// "Widen" with default weights 0.25 and 0.5, embedded textures, and six clips on one
        /// shared time accessor (2, 3, 4 s): Skeleton (the Finger joint moves +1 in X), Morph,
        /// Combined, JointTurn (the Arm joint turns 90 degrees about Z around its offset pivot),
        /// MorphStep and MorphCubic. Node order is depth first, so GLB and imported node indices
        /// agree (2 is the mesh node, 3 the Arm, 8 the Finger).
        /// </summary>
        /// <param name="omitAnimations">Write no clips.</param>
        /// <param name="sharedMesh">Add a second node using the same mesh with its own, unanimated skeleton, 10 units further along X.</param>
        /// <param name="nodeDefaults">Give the mesh node its own default weights (0.6, 0.9).</param>
        /// <param name="morphOnly">Write no skin and only the morph clips.</param>
        /// <param name="mirroredParent">Mirror the root about X = 1 (negative determinant).</param>
        /// <param name="invalid">"bad-joint", "bad-morph-count", "nonfinite-weight" or "zero-weights" breaks one part of the data.</param>
        internal static void WriteDeformedGlb(string path, bool omitAnimations, bool sharedMesh, bool nodeDefaults, bool morphOnly, bool mirroredParent, string invalid = null)
        {
            var json = JObject.Parse(@"{
                'asset':{'version':'2.0'},'scene':0,'scenes':[{'nodes':[0]}],
                'nodes':[
                    {'name':'DeformRoot','children':[1,2,3]},
                    {'name':'Hips','translation':[3,0,0]},
                    {'name':'Panels','mesh':0},
                    {'name':'Arm','translation':[3,1.5,0],'children':[4,6,8]},
                    {'name':'ForeArmA','translation':[0,1,0],'children':[5]},
                    {'name':'HandA','translation':[0,0.5,0]},
                    {'name':'ForeArmB','translation':[0,-1,0],'children':[7]},
                    {'name':'HandB','translation':[0,-0.5,0]},
                    {'name':'Finger','translation':[1,0,0],'children':[9]},
                    {'name':'FingerTip','translation':[0.5,0,0]}],
                'materials':[
                    {'name':'SkinPaint','doubleSided':true,'pbrMetallicRoughness':{'baseColorFactor':[1,1,1,1],'metallicFactor':0.5,'roughnessFactor':0.5,'baseColorTexture':{'index':0},'metallicRoughnessTexture':{'index':0}},'normalTexture':{'index':0}},
                    {'name':'CpuPaint','doubleSided':true,'pbrMetallicRoughness':{'baseColorFactor':[1,1,1,1],'metallicFactor':0.5,'roughnessFactor':0.5,'baseColorTexture':{'index':0},'metallicRoughnessTexture':{'index':0}},'normalTexture':{'index':0}}],
                'textures':[{'source':0}],'images':[],'buffers':[],'bufferViews':[],'accessors':[]}");
            if (mirroredParent) { json["nodes"][0]["translation"] = new JArray(2f, 0f, 0f); json["nodes"][0]["scale"] = new JArray(-1f, 1f, 1f); }
            using (var glb = new DeformedGlb(json))
            {
                byte[] png;
                using (var image = new System.Drawing.Bitmap(2, 2))
                using (var stream = new MemoryStream())
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(image)) graphics.Clear(System.Drawing.Color.FromArgb(255, 128, 128, 255));
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    png = stream.ToArray();
                }
                json["images"] = new JArray(new JObject { ["bufferView"] = glb.Bytes(png), ["mimeType"] = "image/png" });

                // Joint order of the skin: Hips, Arm, ForeArmA, HandA, Finger, FingerTip.
                int[] joints = { 1, 3, 4, 5, 8, 9 };
                Vector3[] rest = { new Vector3(3, 0, 0), new Vector3(3, 1.5f, 0), new Vector3(3, 2.5f, 0), new Vector3(3, 3, 0), new Vector3(4, 1.5f, 0), new Vector3(4.5f, 1.5f, 0) };
                JObject Primitive(float offset, int material, bool cpu)
                {
                    var attributes = new JObject
                    {
                        ["POSITION"] = glb.Accessor(new[] { 2.5f + offset, 1, 0, 3.5f + offset, 1, 0, 3.5f + offset, 2, 0, 2.5f + offset, 2, 0 }, 3),
                        ["NORMAL"] = glb.Accessor(new[] { 0f, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, 3),
                        ["TANGENT"] = glb.Accessor(new[] { 1f, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1, 1, 0, 0, 1 }, 4),
                        ["TEXCOORD_0"] = glb.Accessor(new[] { 0f, 1, 1, 1, 1, 0, 0, 0 }, 2)
                    };
                    if (!morphOnly)
                    {
                        int[] jointSet; float[] weightSet;
                        if (cpu)
                        {
                            // Six influences per vertex: four light ones, then Finger and
                            // FingerTip, which the Skeleton clip moves, in the second set.
                            jointSet = Enumerable.Range(0, 4).SelectMany(_ => new[] { 0, 1, 2, 3 }).ToArray();
                            weightSet = Enumerable.Range(0, 4).SelectMany(_ => new[] { .125f, .125f, .125f, .125f }).ToArray();
                        }
                        else
                        {
                            // Vertex 2 follows the Arm by three quarters and the Finger by one.
                            jointSet = new[] { 1, 0, 0, 0, 1, 0, 0, 0, 1, 4, 0, 0, 1, 0, 0, 0 };
                            weightSet = new[] { 1f, 0, 0, 0, 1, 0, 0, 0, .75f, .25f, 0, 0, 1, 0, 0, 0 };
                        }
                        if (invalid == "bad-joint") jointSet[0] = joints.Length;
                        if (invalid == "nonfinite-weight") weightSet[0] = float.NaN;
                        if (invalid == "zero-weights") for (int i = 0; i < 4; i++) weightSet[i] = 0;
                        attributes["JOINTS_0"] = glb.Shorts(jointSet, 4);
                        attributes["WEIGHTS_0"] = glb.Accessor(weightSet, 4);
                        // The parser wants numbered sets in order, so the second set follows the first.
                        if (cpu)
                        {
                            attributes["JOINTS_1"] = glb.Shorts(Enumerable.Range(0, 4).SelectMany(_ => new[] { 4, 5, 0, 0 }).ToArray(), 4);
                            attributes["WEIGHTS_1"] = glb.Accessor(Enumerable.Range(0, 4).SelectMany(_ => new[] { .25f, .25f, 0, 0 }).ToArray(), 4);
                        }
                    }
                    // Lift raises every vertex by one; Widen moves vertex 2 half a unit along X.
                    // Lift also carries a normal and a tangent change on vertex 2.
                    var lift = new JObject
                    {
                        ["POSITION"] = glb.Accessor(new[] { 0f, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, 3),
                        ["NORMAL"] = glb.Accessor(new[] { 0f, 0, 0, 0, 0, 0, 0, -.2f, 0, 0, 0, 0 }, 3),
                        ["TANGENT"] = glb.Accessor(new[] { 0f, 0, 0, 0, 0, 0, 0, 0, .1f, 0, 0, 0 }, 3)
                    };
                    // Widen has an unchanged normal stream too: the bundled parser drops FBX shapes
                    // written without normals, which the FBX round trip of these checks needs.
                    var widen = new JObject { ["POSITION"] = glb.Accessor(new[] { -.5f, 0, 0, .5f, 0, 0, .5f, 0, 0, -.5f, 0, 0 }, 3), ["NORMAL"] = glb.Accessor(new float[12], 3) };
                    return new JObject { ["attributes"] = attributes, ["indices"] = glb.Shorts(new[] { 0, 1, 2, 0, 2, 3 }, 1), ["material"] = material, ["targets"] = new JArray(lift, widen) };
                }
                json["meshes"] = new JArray(new JObject
                {
                    ["name"] = "Panels",
                    ["primitives"] = new JArray(Primitive(0, 0, false), Primitive(6, 1, true)),
                    ["weights"] = invalid == "bad-morph-count" ? new JArray(.25f, .5f, 0f) : new JArray(.25f, .5f),
                    ["extras"] = new JObject { ["targetNames"] = new JArray("Lift", "Widen") }
                });
                if (nodeDefaults) json["nodes"][2]["weights"] = new JArray(.6f, .9f);
                JObject Skin(int[] skinJoints, Vector3[] positions)
                {
                    // Inverse binds undo each joint's rest position (column-major, translation last).
                    float[] inverse = positions.SelectMany(p => new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -p.X, -p.Y, -p.Z, 1 }).ToArray();
                    return new JObject { ["joints"] = new JArray(skinJoints), ["inverseBindMatrices"] = glb.Accessor(inverse, 16, "MAT4") };
                }
                if (!morphOnly)
                {
                    json["skins"] = new JArray(Skin(joints, rest));
                    json["nodes"][2]["skin"] = 0;
                }
                if (sharedMesh)
                {
                    // A second instance of the mesh with its own skeleton, ten units along X.
                    JArray nodes = (JArray)json["nodes"];
                    int first = nodes.Count;
                    nodes.Add(new JObject { ["name"] = "ReusedPanels", ["mesh"] = 0 });
                    ((JArray)json["nodes"][0]["children"]).Add(first);
                    var copies = new int[joints.Length];
                    for (int i = 0; i < joints.Length; i++)
                    {
                        copies[i] = nodes.Count;
                        nodes.Add(new JObject { ["name"] = "Reused" + json["nodes"][joints[i]]["name"], ["translation"] = new JArray(rest[i].X + 10, rest[i].Y, rest[i].Z) });
                        ((JArray)json["nodes"][0]["children"]).Add(copies[i]);
                    }
                    if (!morphOnly)
                    {
                        // The same inverse binds as the first skeleton, so this instance lands ten units along X.
                        ((JArray)json["skins"]).Add(Skin(copies, rest));
                        nodes[first]["skin"] = 1;
                    }
                }
                if (!omitAnimations)
                {
                    int time = glb.Accessor(new[] { 2f, 3f, 4f }, 1);
                    int finger = glb.Accessor(new[] { 1f, 0, 0, 2, 0, 0, 1, 0, 0 }, 3);
                    float s = (float)Math.Sqrt(.5);
                    int turn = glb.Accessor(new[] { 0f, 0, 0, 1, 0, 0, s, s, 0, 0, 0, 1 }, 4);
                    int weights = glb.Accessor(new[] { .25f, .5f, 1, 1, .25f, .5f }, 1);
                    int stepWeights = glb.Accessor(new[] { .25f, .5f, 1, 1, 1, 1 }, 1);
                    // Cubic keys store in-tangent, value and out-tangent for both targets.
                    int cubicWeights = glb.Accessor(new[] { 0f, 0, .25f, .5f, 0, 0, 0, 0, .5f, .5f, 0, 0, 0, 0, .25f, .5f, 0, 0 }, 1);
                    var animations = new JArray();
                    if (!morphOnly) animations.Add(Animation("Skeleton", (8, "translation", time, finger, "LINEAR")));
                    animations.Add(Animation("Morph", (2, "weights", time, weights, "LINEAR")));
                    if (!morphOnly)
                    {
                        animations.Add(Animation("Combined", (2, "weights", time, weights, "LINEAR"), (8, "translation", time, finger, "LINEAR")));
                        animations.Add(Animation("JointTurn", (3, "rotation", time, turn, "LINEAR")));
                    }
                    animations.Add(Animation("MorphStep", (2, "weights", time, stepWeights, "STEP")));
                    animations.Add(Animation("MorphCubic", (2, "weights", time, cubicWeights, "CUBICSPLINE")));
                    json["animations"] = animations;
                }
                glb.Save(path);
            }
        }
    }
}
