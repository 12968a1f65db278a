/*
 * Builds small glTF binary and UDIM texture fixtures and checks how the importer treats them.
 * WriteAnimatedGlb takes a GLB written by WriteGlb and splits it into its JSON and binary chunks.
 * It swaps in a three-node hierarchy, appends keyframe data and animation entries, and rewrites
 * the same path. CheckUnboundUdim writes FBX sources and per-tile PNG maps (through WritePixel)
 * into a udim folder under root. It imports each source into library, reads the stored mesh back
 * and passes every expectation to Check. Its later scenarios reuse the unlinked FBX and copy from
 * the textures folder filled first, so that setup must stay ahead of them.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace QUADENIA.MELVERIO.Importing
{
    internal static partial class ImportChecks
    {
        // Minimal animated GLB used by the executable self-check (independent of external fixture files).
        internal static void WriteAnimatedGlb(
            string path,
            bool omitAnimations = false,
            bool mirroredParent = false,
            bool mirroredTarget = false)
        {
            // Each clip has one sampler at index 0 and one channel aimed at node 1 (FanPivot), so
            // all three clips animate the middle of the hierarchy.
            JObject Animation(string name, string target, int input, int output, string interpolation)
            {
                return new JObject
                {
                    ["name"] = name,
                    ["samplers"] = new JArray(new JObject { ["input"] = input, ["output"] = output, ["interpolation"] = interpolation }),
                    ["channels"] = new JArray(new JObject { ["sampler"] = 0, ["target"] = new JObject { ["node"] = 1, ["path"] = target } })
                };
            }

            // Reuse a valid marked GLB and replace its scene with a small source-imported hierarchy.
            WriteGlb(path, null, "MASK", 255, false, true, false);
            JObject json; byte[] binaryChunk;
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Skips the 12-byte header (magic, version, total length); each chunk then gives
                // its length and a type word that is read and discarded, so the JSON chunk is
                // taken to come before the binary chunk.
                reader.ReadBytes(12);
                int jsonLength = reader.ReadInt32(); reader.ReadInt32();
                json = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(jsonLength)));
                int binaryLength = reader.ReadInt32(); reader.ReadInt32();
                binaryChunk = reader.ReadBytes(binaryLength);
            }
            // FanRoot (node 0) parents FanPivot (node 1), which parents Blade (node 2); Blade
            // keeps mesh 0 from the file WriteGlb produced.
            json["nodes"] = JArray.Parse("[{'name':'FanRoot','translation':[1,0,0],'children':[1]},{'name':'FanPivot','translation':[2,1,0],'children':[2]},{'name':'Blade','translation':[1,0,0],'mesh':0}]");
            // The negative X scale gives the parent a mirrored transform; the quaternion holds sin
            // and cos of π/8 in z and w, a 45° turn about Z.
            if (mirroredParent) { json["nodes"][0]["scale"] = new JArray(-2.0f, 1.5f, 0.5f); json["nodes"][0]["rotation"] = new JArray(0.0f, 0.0f, (float)Math.Sin(Math.PI / 8), (float)Math.Cos(Math.PI / 8)); }
            // Mirrors the animated node itself rather than its parent.
            if (mirroredTarget) json["nodes"][1]["scale"] = new JArray(-1.0f, 2.0f, 3.0f);

            byte[] data;
            using (var values = new MemoryStream())
            using (var writer = new BinaryWriter(values))
            {
                // Appends floats to the shared stream and registers a bufferView at the stream's
                // prior length plus a FLOAT (5126) accessor whose count is in elements; for
                // example, 20 floats with 4 components give a count of 5. Scalar accessors get min
                // and max because glTF requires them on animation input accessors.
                int Accessor(float[] array, int components)
                {
                    int offset = (int)values.Length;
                    foreach (float v in array) writer.Write(v);
                    int view = ((JArray)json["bufferViews"]).Count;
                    ((JArray)json["bufferViews"]).Add(new JObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = array.Length * 4 });
                    int id = ((JArray)json["accessors"]).Count;
                    var accessor = new JObject { ["bufferView"] = view, ["componentType"] = 5126, ["count"] = array.Length / components, ["type"] = components == 1 ? "SCALAR" : "VEC" + components };
                    if (components == 1) { accessor["min"] = new JArray(array.Min()); accessor["max"] = new JArray(array.Max()); }
                    ((JArray)json["accessors"]).Add(accessor);
                    return id;
                }
                // Writing the original binary chunk first keeps the offsets of the existing
                // bufferViews valid, and places every appended accessor after it.
                writer.Write(binaryChunk);
                int rotationInput = Accessor(new[] { 2f, 2.5f, 3f, 3.5f, 4f }, 1);
                float h = (float)Math.Sqrt(.5);
                // Quaternions for 0°, 90°, 180°, 270° and 360° about Z; each has dot product h
                // with the previous one, so linear interpolation keeps turning forward through a
                // full revolution instead of taking the short way back.
                int rotationOutput = Accessor(new[] { 0f, 0, 0, 1, 0, 0, h, h, 0, 0, 1, 0, 0, 0, h, -h, 0, 0, 0, -1 }, 4);
                int stepInput = Accessor(new[] { 2f, 3f, 4f }, 1);
                // STEP keys jump from (2,1,0) to (3,1,0) at time 3 and back at time 4; the first
                // and last match FanPivot's rest translation.
                int stepOutput = Accessor(new[] { 2f, 1, 0, 3f, 1, 0, 2f, 1, 0 }, 3);
                int cubicInput = Accessor(new[] { 2f, 4f }, 1);
                // CUBICSPLINE stores an in-tangent, a value and an out-tangent per key, so 2 keys
                // need 6 VEC3 (18 floats). The values are (2,1,0) at time 2 and (4,1,0) at time 4,
                // and only the first key has a nonzero out-tangent, (2,0,0).
                int cubicOutput = Accessor(new[] { 0f, 0, 0, 2f, 1, 0, 2f, 0, 0, 0f, 0, 0, 4f, 1, 0, 0, 0, 0 }, 3);
                // With omitAnimations the keyframe accessors are still written; only the
                // animations array is left out.
                if (!omitAnimations)
                    json["animations"] = new JArray(
                        Animation("Spin", "rotation", rotationInput, rotationOutput, "LINEAR"),
                        Animation("Step", "translation", stepInput, stepOutput, "STEP"),
                        Animation("Cubic", "translation", cubicInput, cubicOutput, "CUBICSPLINE"));
                data = values.ToArray();
            }
            // The single buffer must cover the original chunk plus every appended keyframe array.
            json["buffers"][0]["byteLength"] = data.Length;
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            // Rounds the JSON length up to a multiple of four, for example 101 to 104, and fills
            // the gap with spaces.
            int paddedJson = (jsonBytes.Length + 3) & ~3;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // The "glTF" magic, version 2, and a total of 12-byte header + 8-byte JSON chunk
                // header + padded JSON + 8-byte BIN chunk header + data.
                writer.Write(0x46546C67u); writer.Write(2u); writer.Write(20 + paddedJson + 8 + data.Length);
                writer.Write(paddedJson); writer.Write(0x4E4F534Au); writer.Write(jsonBytes);
                for (int i = jsonBytes.Length; i < paddedJson; i++) writer.Write((byte)0x20);
                writer.Write(data.Length); writer.Write(0x004E4942u); writer.Write(data);
            }
        }
        static void CheckUnboundUdim(string root, string library)
        {
            // Imports through the helper program into this check's library, with the texture
            // folder chosen (or none), and reads the installed mesh back.
            ModelImportResult ImportModel(string path, string? textureDirectory) => ModelImportService.ImportAsync(new ModelImportOptions { SourcePath = path, TextureDirectory = textureDirectory }, library, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();
            // Opens library/<id>/model.sptmesh for the import just made.
            SPTVFXImportedModelData OpenModel(ModelImportResult result) { using var file = File.OpenRead(Path.Combine(library, result.Id, "model.sptmesh")); return SPTVFXImportedModelData.Read(file); }
            string folder = Path.Combine(root, "udim"), source = Path.Combine(folder, "source"), textures = Path.Combine(folder, "textures");
            Directory.CreateDirectory(source); Directory.CreateDirectory(textures);
            string fbx = Path.Combine(source, "unlinked.fbx");
            // This unlinked FBX is imported again later against the ambiguous and different-sets
            // folders.
            WriteUdimFbx(fbx, 1001, 4, false, null, false, false);
            for (int tile = 1001; tile <= 1004; tile++)
            {
                // The red channel of the base color is 30, 60, 90 and 120 for tiles 1001 to 1004,
                // which lets each part be matched to its own tile; three-argument FromArgb is
                // fully opaque.
                WritePixel(Path.Combine(textures, tile + "_Base_Color.png"), Color.FromArgb(30 * (tile - 1000), 80, 160));
                WritePixel(Path.Combine(textures, tile + "_Normal_OpenGL.png"), Color.FromArgb(128, 192, 255));
                WritePixel(Path.Combine(textures, tile + "_Metallic.png"), Color.FromArgb(51, 51, 51));
                WritePixel(Path.Combine(textures, tile + "_Roughness.png"), Color.FromArgb(102, 102, 102));
            }
            // Only tile 1002 gets an opacity map (grey 64), which should become its albedo alpha
            // and set surface flag bit 0.
            WritePixel(Path.Combine(textures, "1002_Opacity.png"), Color.FromArgb(64, 64, 64));
            var recovered = ImportModel(fbx, textures);
            var recoveredData = OpenModel(recovered);
            Check(recovered.Parts == 4 && recovered.Triangles == 4 &&
                recoveredData.Parts.Select(p => p.AlbedoTexture).Distinct().Count() == 4 &&
                recoveredData.Parts.All(p => p.AlbedoTexture != null && p.NormalTexture != null && p.MetallicGlossTexture != null), "unlinked FBX materials recover four distinct UV-selected UDIM base/normal/surface sets");
            // UVs must be shifted back into 0..1 of their tile, and the RGB tint must be exactly
            // white.
            Check(recoveredData.Parts.All(p => p.UVs.All(uv => uv >= 0 && uv <= 1) && p.Color.Take(3).All(c => c == 1)), "recovered UDIM parts use local UVs and a neutral base tint instead of the exporter placeholder grey");
            for (int i = 0; i < 4; i++)
            {
                // Parts are matched by their ::tileNNNN name suffix rather than by position.
                var part = recoveredData.Parts.Single(p => p.Name.EndsWith("::tile" + (1001 + i)));
                using var albedo = new Bitmap(Path.Combine(library, recovered.Id, "textures", part.AlbedoTexture!));
                // For i = 1 (tile 1002) this expects red 60, alpha 64 and bit 0 set; every other
                // tile needs alpha 255 and bit 0 clear.
                Check(albedo.GetPixel(0, 0).R == 30 * (i + 1) && albedo.GetPixel(0, 0).A == (i == 1 ? 64 : 255) &&
                    ((part.SurfaceFlags & 1) == (i == 1 ? 1 : 0)), "UDIM " + (1001 + i) + " retains its own color and opacity/render mode");
            }
            // Every tile was given the same normal and surface pixels, so part 0 stands for all of
            // them.
            var normalPart = recoveredData.Parts[0];
            // The normal's red value 128 is expected in alpha with green 192 kept; roughness 102
            // gives surface alpha 255 − 102 = 153, and metallic 51 stays in red.
            using (var normal = new Bitmap(Path.Combine(library, recovered.Id, "textures", normalPart.NormalTexture!)))
            using (var surface = new Bitmap(Path.Combine(library, recovered.Id, "textures", normalPart.MetallicGlossTexture!)))
            {
                // Preserve Assimp/Unity orientation; Metallic alpha is 255 * (1 - Roughness).
                Check(normal.GetPixel(0, 0).A == 128 && normal.GetPixel(0, 0).G == 192 && surface.GetPixel(0, 0).R == 51 && surface.GetPixel(0, 0).A == 153, "recovered UDIM normals and separate metalness/roughness retain Unity channel encoding");
            }
            // No texture folder is passed, so this passes only if the importer finds the textures
            // folder beside source on its own.
            Check(OpenModel(ImportModel(fbx, null)).Parts.All(p => p.AlbedoTexture != null), "source/../textures is discovered without manually selecting the obvious adjacent texture folder");
            string linked = Path.Combine(source, "linked.fbx");
            // Links only tile 1001's base color; the import must keep the 0.2/0.4 tint, add no
            // normals, share one albedo and leave UVs above 1 untouched.
            WriteUdimFbx(linked, 1001, 4, false, Path.Combine(textures, "1001_Base_Color.png"), false, false);
            var linkedData = OpenModel(ImportModel(linked, textures));
            Check(linkedData.Parts.All(p => Math.Abs(p.Color[0] - 0.2f) < 0.0001f && Math.Abs(p.Color[1] - 0.4f) < 0.0001f && p.NormalTexture == null) &&
                linkedData.Parts.Select(p => p.AlbedoTexture).Distinct().Count() == 1 &&
                linkedData.Parts.Any(p => p.UVs.Any(uv => uv > 1)), "authored FBX texture links and tints remain unchanged despite nearby UDIM maps");
            string mixed = Path.Combine(source, "mixed.fbx");
            // Same linked scene with the flag that leaves some materials solid; exactly one part
            // may carry an albedo, and no "Recovered" warning may appear.
            WriteUdimFbx(mixed, 1001, 4, false, Path.Combine(textures, "1001_Base_Color.png"), true, false);
            var mixedResult = ImportModel(mixed, textures);
            var mixedData = OpenModel(mixedResult);
            Check(mixedData.Parts.Count(p => p.AlbedoTexture != null) == 1 &&
                mixedData.Parts.All(p => Math.Abs(p.Color[0] - 0.2f) < 0.0001f) &&
                !mixedResult.Warnings.Any(w => w.Contains("Recovered")), "intentional solid materials in an otherwise linked FBX scene are never assigned neighboring UDIM maps");
            string glb = Path.Combine(source, "unlinked.glb");
            // A GLB with its own material; the 0.5 red must survive even though UDIM maps sit in
            // the texture folder.
            WriteGlb(glb, null, "MASK", 255, false, false, true);
            Check(OpenModel(ImportModel(glb, textures)).Parts.All(p => p.AlbedoTexture == null && Math.Abs(p.Color[0] - 0.5f) < 0.0001f), "unbound UDIM recovery never overrides GLB material definitions");
            // Two independently authored prefixes are ambiguous, not a uniform material to combine.
            string ambiguous = Path.Combine(folder, "ambiguous");
            Directory.CreateDirectory(ambiguous);
            // A full copy of the tile set plus an Other_ copy of the 1001 base color, giving tile
            // 1001 two candidates.
            foreach (string file in Directory.GetFiles(textures)) File.Copy(file, Path.Combine(ambiguous, Path.GetFileName(file)));
            File.Copy(Path.Combine(textures, "1001_Base_Color.png"), Path.Combine(ambiguous, "Other_1001_Base_Color.png"));
            var ambiguousResult = ImportModel(fbx, ambiguous);
            Check(ambiguousResult.Warnings.Any(w => w.Contains("multiple candidate")) &&
                OpenModel(ambiguousResult).Parts.Single(p => p.Name.EndsWith("::tile1001")).AlbedoTexture == null, "ambiguous external UDIM maps produce an actionable warning instead of guessing");
            string mixedTextureSets = Path.Combine(folder, "different-sets");
            Directory.CreateDirectory(mixedTextureSets);
            // One channel from each of two prefixes, so no single set holds both a base color and
            // a normal.
            File.Copy(Path.Combine(textures, "1001_Base_Color.png"), Path.Combine(mixedTextureSets, "CarA_1001_Base_Color.png"));
            File.Copy(Path.Combine(textures, "1001_Normal_OpenGL.png"), Path.Combine(mixedTextureSets, "CarB_1001_Normal_OpenGL.png"));
            var mixedSetsResult = ImportModel(fbx, mixedTextureSets);
            Check(mixedSetsResult.Warnings.Any(w => w.Contains("texture-set names")) &&
                OpenModel(mixedSetsResult).Parts.All(p => p.AlbedoTexture == null), "unique channels from different texture-set prefixes are not combined into one material");
            string missing = Path.Combine(source, "missing.fbx");
            // A single part on tile 1005, for which no texture file exists.
            WriteUdimFbx(missing, 1005, 1, false, null, false, false);
            var missingResult = ImportModel(missing, textures);
            Check(missingResult.Warnings.Any(w => w.Contains("1005") && w.Contains("no matching")) && OpenModel(missingResult).Parts[0].AlbedoTexture == null, "missing UDIM tile warns and never borrows another tile's texture");
            string crossing = Path.Combine(source, "crossing.fbx");
            // The true flag makes the part's UVs span more than one tile.
            WriteUdimFbx(crossing, 1001, 1, true, null, false, false);
            var crossingResult = ImportModel(crossing, textures);
            Check(crossingResult.Warnings.Any(w => w.Contains("crosses a tile boundary")) && OpenModel(crossingResult).Parts[0].AlbedoTexture == null, "a mesh crossing UDIM tile boundaries warns instead of silently assigning one map");
            // A single zero-length normalized texture range is inherently tile-ambiguous. Real UDIM
            // geometry has no such degenerate UVs, so meshes exactly on a tile edge must not warn.
            string onBoundary = Path.Combine(source, "boundary.fbx");
            // The last flag adds UV-degenerate faces on a tile edge, giving 2 triangles, which
            // must still receive tile 1001's map.
            WriteUdimFbx(onBoundary, 1001, 1, false, null, false, true);
            var boundary = ImportModel(onBoundary, textures);
            Check(boundary.Triangles == 2 && OpenModel(boundary).Parts[0].AlbedoTexture != null && !boundary.Warnings.Any(w => w.Contains("ambiguous tile")), "UV-degenerate faces exactly on a tile edge retain the surrounding mesh's unambiguous UDIM map");
        }

        /// <summary>
        /// Writes a 2×2 PNG filled with one color; the checks read only pixel (0, 0).
        /// </summary>
        static void WritePixel(string path, Color color)
        {
            using var image = new Bitmap(2, 2);
            using (var graphics = Graphics.FromImage(image)) graphics.Clear(color);
            image.Save(path, ImageFormat.Png);
        }
    }
}
