/*
 * Tests the model importer's texture recovery, its height-to-normal conversion and its
 * package-folder handling. It writes fixture models and images to disk, imports them, and asserts
 * on the imported parts, warnings and output pixels through Check. CheckUnboundOrdinary builds an
 * ordinary folder tree under root, calls ImportWithHelper and ReadImportedModel with library
 * passed by reference, and then runs CheckHeightNormals against HeightMapNormals.Pack directly.
 * CheckPackageInspection goes through ModelImportService for discovery, validation, inspection and
 * import, changing one options object and one binding between calls, so each check depends on
 * files and bindings left by earlier ones. WriteUdimFbx and WriteHeight produce the FBX and
 * height-map fixtures that both groups rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Assimp;
namespace QUADENIA.MELVERIO.Importing { internal static partial class ImportChecks {
    /// <summary>
    /// Builds ordinary/source and ordinary/textures, then adds a sibling folder for each scenario.
    /// Files written earlier stay on disk, so later scenarios that use ordinaryTextures still see
    /// Diffuse_2K and Bump_2K. library is passed by reference through every helper call, so later
    /// path reads use whatever value the helpers leave in it.
    /// </summary>
    private static void CheckUnboundOrdinary(string root, string library) {
        string ordinaryRoot = Path.Combine(root, "ordinary");
        string ordinarySource = Path.Combine(ordinaryRoot, "source"), ordinaryTextures = Path.Combine(ordinaryRoot, "textures");
        Directory.CreateDirectory(ordinarySource); Directory.CreateDirectory(ordinaryTextures);
        string ordinaryModel = Path.Combine(ordinarySource, "surface.fbx");
        // One material on tile 1001 gives the UV triangle (0,0),(1,0),(0,1), which the UV check
        // below expects to come through unchanged.
        WriteUdimFbx(ordinaryModel, 1001, 1);
        WritePixel(Path.Combine(ordinaryTextures, "Diffuse_2K.png"), System.Drawing.Color.FromArgb(255, 53, 97, 149));
        // The 7x5 gradient height map is the only bump source here, so a normal texture on the
        // part can only come from converting it.
        WriteHeight(Path.Combine(ordinaryTextures, "Bump_2K.png"));
        ModelImportResult ordinaryResult = ImportWithHelper(ordinaryModel, ordinaryTextures, ref library);
        SPTVFXImportedModelData.Part ordinaryPart = ReadImportedModel(ordinaryResult, ref library).Parts[0];
        // The fixture wrote a 0.588235 grey diffuse colour, yet the check expects the first three
        // colour components to be 1 once textures are recovered. It also expects an
        // approximate-depth warning, since the normal comes from a height map.
        Check(ordinaryPart.AlbedoTexture != null && ordinaryPart.NormalTexture != null && ordinaryPart.Color.Take(3).All(c => c == 1f) && ordinaryPart.SurfaceFlags == 0 && ordinaryResult.Warnings.Any(w => w.Contains("approximate depth")), "ordinary single-material FBX recovers Diffuse_2K plus Bump_2K and reports approximate bump depth");
        Check(ordinaryPart.UVs.AsSpan().SequenceEqual(new float[] { 0, 0, 1, 0, 0, 1 }), "ordinary texture recovery preserves authored UVs without applying a UDIM tile shift");
        // Output textures are read from library/<result Id>/textures. The 7x5 size shows the
        // height map kept its shape. At interior pixel (3,2), height rises with x, so X in alpha
        // falls below 128, and it rises down the rows, so Y in green is at least 128.
        using (var expanded = new System.Drawing.Bitmap(Path.Combine(library, ordinaryResult.Id, "textures", ordinaryPart.AlbedoTexture)))
        using (var converted = new System.Drawing.Bitmap(Path.Combine(library, ordinaryResult.Id, "textures", ordinaryPart.NormalTexture)))
            Check(expanded.GetPixel(0, 0).R == 53 && expanded.GetPixel(0, 0).G == 97 && converted.Width == 7 && converted.Height == 5 && converted.GetPixel(3, 2).A < 128 && converted.GetPixel(3, 2).G >= 128, "ordinary diffuse pixels survive and nonsquare height maps convert to the correct X/Y normal directions");
        // With no texture folder passed, the importer must find ordinary/textures next to
        // ordinary/source by itself.
        Check(ReadImportedModel(ImportWithHelper(ordinaryModel, null, ref library), ref library).Parts[0].NormalTexture != null, "ordinary texture sets are discovered in the adjacent textures folder");
        // Each alias puts the channel word and the resolution token in a different position. Each
        // one gets its own folder, so only one candidate exists per run.
        foreach (string alias in new[] { "Rock_Base_Color_4096", "Diffuse_Rock_4K", "Rock_albedo_2073x1561" }) {
            string aliasFolder = Path.Combine(ordinaryRoot, alias);
            Directory.CreateDirectory(aliasFolder);
            WritePixel(Path.Combine(aliasFolder, alias + ".png"), System.Drawing.Color.FromArgb(255, 33, 66, 99));
            Check(ReadImportedModel(ImportWithHelper(ordinaryModel, aliasFolder, ref library), ref library).Parts[0].AlbedoTexture != null, "ordinary channel/resolution alias matches: " + alias);
        }
        // The full diffuse-plus-bump set is copied first, so the explicit normal has to win
        // against a height map that would otherwise be converted.
        string normalFirstFolder = Path.Combine(ordinaryRoot, "normal-first");
        Directory.CreateDirectory(normalFirstFolder);
        foreach (string file in Directory.GetFiles(ordinaryTextures))
            File.Copy(file, Path.Combine(normalFirstFolder, Path.GetFileName(file)));
        WritePixel(Path.Combine(normalFirstFolder, "Normal_OpenGL_2K.png"), System.Drawing.Color.FromArgb(255, 64, 192, 255));
        ModelImportResult normalFirstResult = ImportWithHelper(ordinaryModel, normalFirstFolder, ref library);
        SPTVFXImportedModelData.Part normalFirstPart = ReadImportedModel(normalFirstResult, ref library).Parts[0];
        // The source normal pixel is (64,192,255). Alpha 64 and green 192 show its red moved into
        // alpha while green is kept, and width 2 tells it apart from the 7-wide converted height
        // map. The absence of an approximate-depth warning confirms the height map was not used.
        using (var normal = new System.Drawing.Bitmap(Path.Combine(library, normalFirstResult.Id, "textures", normalFirstPart.NormalTexture)))
            Check(normal.Width == 2 && normal.GetPixel(0, 0).A == 64 && normal.GetPixel(0, 0).G == 192 && !normalFirstResult.Warnings.Any(w => w.Contains("approximate depth")), "an explicit normal map takes precedence over a neighboring height map");
        string multipleModel = Path.Combine(ordinarySource, "multi.fbx");
        // Two materials named Red and Blue sit on tiles 1001 and 1002. The second panel's UVs run
        // from u=1 to u=2, which is why the check looks for a UV above 1.
        WriteUdimFbx(multipleModel, 1001, 2, false, null, false, false, new[] { "Red", "Blue" });
        string exactFolder = Path.Combine(ordinaryRoot, "exact-names");
        Directory.CreateDirectory(exactFolder);
        WritePixel(Path.Combine(exactFolder, "Red_Diffuse_2K.png"), System.Drawing.Color.Red);
        WritePixel(Path.Combine(exactFolder, "Blue_Diffuse_2K.png"), System.Drawing.Color.Blue);
        SPTVFXImportedModelData multipleData = ReadImportedModel(ImportWithHelper(multipleModel, exactFolder, ref library), ref library);
        // A distinct count of 2 proves Red and Blue each received their own prefixed file rather
        // than one shared map.
        Check(multipleData.Parts.All(p => p.AlbedoTexture != null) && multipleData.Parts.Select(p => p.AlbedoTexture).Distinct().Count() == 2 && multipleData.Parts[1].UVs.Any(uv => uv > 1f), "multiple unbound materials recover only their exact named families and retain repeated UVs");
        // ordinaryTextures holds only the unprefixed Diffuse_2K and Bump_2K, which cannot be tied
        // to either named material.
        ModelImportResult multipleNoExact = ImportWithHelper(multipleModel, ordinaryTextures, ref library);
        Check(ReadImportedModel(multipleNoExact, ref library).Parts.All(p => p.AlbedoTexture == null) && multipleNoExact.Warnings.Any(w => w.Contains("no unique matching texture set")), "a generic ordinary set is not assigned to several unmatched materials");
        string duplicateFolder = Path.Combine(ordinaryRoot, "duplicate");
        Directory.CreateDirectory(duplicateFolder);
        // The same channel at 2K and 4K makes the family ambiguous, so the check expects no albedo
        // and a multiple-candidate warning.
        WritePixel(Path.Combine(duplicateFolder, "Diffuse_2K.png"), System.Drawing.Color.Red);
        WritePixel(Path.Combine(duplicateFolder, "Diffuse_4K.png"), System.Drawing.Color.Blue);
        ModelImportResult duplicateResult = ImportWithHelper(ordinaryModel, duplicateFolder, ref library);
        Check(ReadImportedModel(duplicateResult, ref library).Parts[0].AlbedoTexture == null && duplicateResult.Warnings.Any(w => w.Contains("multiple candidate")), "ordinary duplicate resolutions are reported instead of silently choosing a texture");
        string splitFolder = Path.Combine(ordinaryRoot, "split");
        Directory.CreateDirectory(splitFolder);
        // The One_ and Two_ prefixes put diffuse and bump in different families, so neither forms
        // a complete set for the single material.
        WritePixel(Path.Combine(splitFolder, "One_Diffuse.png"), System.Drawing.Color.Red);
        WriteHeight(Path.Combine(splitFolder, "Two_Bump.png"));
        ModelImportResult split = ImportWithHelper(ordinaryModel, splitFolder, ref library);
        Check(ReadImportedModel(split, ref library).Parts[0].AlbedoTexture == null && split.Warnings.Any(w => w.Contains("no unique matching texture set")), "ordinary maps belonging to different unnamed model families are never combined");
        string linkedOrdinary = Path.Combine(ordinarySource, "ordinary-linked.fbx");
        // With linkFirstOnly, only the first of the two materials links Diffuse_2K, but both get
        // the 0.2/0.4/0.6 tint because linkedTexture is set. The check expects exactly one albedo
        // and red 0.2 on both parts. That shows the solid second material was not filled from the
        // folder and Bump_2K was attached to neither.
        WriteUdimFbx(linkedOrdinary, 1001, 2, false, Path.Combine(ordinaryTextures, "Diffuse_2K.png"), true, false, null);
        SPTVFXImportedModelData linkedMixed = ReadImportedModel(ImportWithHelper(linkedOrdinary, ordinaryTextures, ref library), ref library);
        Check(linkedMixed.Parts.Count(p => p.AlbedoTexture != null) == 1 && linkedMixed.Parts.All(p => p.NormalTexture == null && Math.Abs(p.Color[0] - 0.2f) < 0.0001f), "ordinary folder recovery leaves authored links, tints and intentional solid materials unchanged");
        string ordinaryGlb = Path.Combine(ordinarySource, "ordinary.glb");
        // The check expects no albedo or normal on any GLB part, even though ordinaryTextures
        // holds a full set.
        WriteGlb(ordinaryGlb, null, "MASK", 255, false, false, true);
        Check(ReadImportedModel(ImportWithHelper(ordinaryGlb, ordinaryTextures, ref library), ref library).Parts.All(p => p.AlbedoTexture == null && p.NormalTexture == null), "ordinary folder recovery never guesses textures for GLB materials");
        // Runs the buffer-level conversion checks, which do not depend on the files written above.
        CheckHeightNormals();
    }
    /// <summary>
    /// Writes a 7x5 grayscale ramp with value = 25 + 24x + 12y. At the far corner (6,4) that is
    /// 25+144+48 = 217, so every pixel fits in a byte. The nonsquare size exposes any mix-up of
    /// width and height.
    /// </summary>
    private static void WriteHeight(string path) {
        using var bitmap = new System.Drawing.Bitmap(7, 5);
        for (int y = 0; y < bitmap.Height; y++) for (int x = 0; x < bitmap.Width; x++) {
            int value = 25 + x * 24 + y * 12; bitmap.SetPixel(x, y, System.Drawing.Color.FromArgb(255, value, value, value));
        }
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
    private static void CheckHeightNormals() {
        // Builds a 4-byte-per-pixel buffer, row by row, with the height in the first three bytes
        // and 255 in the fourth; this is the layout Pack reads here.
        byte[] Field(int width, int height, Func<int, int, byte> value) {
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                int offset = (y * width + x) * 4; bytes[offset] = bytes[offset + 1] = bytes[offset + 2] = value(x, y); bytes[offset + 3] = 255;
            }
            return bytes;
        }
        // A constant height of 80 has zero slope everywhere. The packed result puts X in byte 3
        // and Y in byte 1, each 128 for a zero component, with bytes 0 and 2 at 255. Checking all
        // 35 pixels covers every edge pixel of the 7x5 map.
        byte[] flat = HeightMapNormals.Pack(Field(7, 5, (_, _) => 80), 7, 5, 0.01f);
        Check(Enumerable.Range(0, 35).All(i => flat[i * 4] == 255 && flat[i * 4 + 1] == 128 && flat[i * 4 + 2] == 255 && flat[i * 4 + 3] == 128), "constant height produces a flat packed normal across nonsquare map edges");
        byte[] gradient = HeightMapNormals.Pack(Field(7, 5, (x, y) => (byte)(25 + x * 24 + y * 12)), 7, 5, 0.5f);
        // Slopes are measured per UV unit. For x, the step of 24 per pixel times width 7 is scaled
        // by strength 0.5 and divided by 255, giving sx = -84/255 ≈ -0.329. For y, 12 per row
        // times height 5 gives sy = +30/255 ≈ 0.118, positive because rows run opposite to V. inv
        // ≈ 0.944 normalises the vector.
        double sx = -24.0 * 7 * 0.5 / 255, sy = 12.0 * 5 * 0.5 / 255, inv = 1 / Math.Sqrt(sx * sx + sy * sy + 1);
        // Byte offset 68 is pixel (3,2), an interior pixel, so it has neighbours on both sides in
        // each direction.
        int center = (2 * 7 + 3) * 4;
        // Worked through: X = round((−0.329·0.944·0.5+0.5)·255) = 88 in byte 3, and Y =
        // round((0.118·0.944·0.5+0.5)·255) = 142 in byte 1.
        Check(gradient[center + 3] == Math.Round((sx * inv * 0.5 + 0.5) * 255) && gradient[center + 1] == Math.Round((sy * inv * 0.5 + 0.5) * 255), "height derivatives encode Nx=-dH/du and Ny=-dH/dv with bitmap rows opposite UV V");
        // In x, 20 per pixel over 5 columns and 10 per pixel over 10 columns both give 100 per UV
        // unit. In y, 10·5 and 5·10 both give 50, so the packed normals must match.
        byte[] small = HeightMapNormals.Pack(Field(5, 5, (x, y) => (byte)(x * 20 + y * 10)), 5, 5, 0.5f);
        byte[] large = HeightMapNormals.Pack(Field(10, 10, (x, y) => (byte)(x * 10 + y * 5)), 10, 10, 0.5f);
        // Byte 51 is pixel 12, which is (2,2) in the 5x5 map; byte 179 is pixel 44, which is (4,4)
        // in the 10x10 map. Offsets 3 and 1 within each pixel compare X and Y.
        Check(small[51] == large[179] && small[49] == large[177], "height derivative strength stays consistent across texture resolutions");
    }
    /// <summary>
    /// Puts models under package/nested/source and textures under package/assets/textures/surface,
    /// so nothing sits beside the model and every match must come from searching the package. Later
    /// steps add files and change options and binding in place, so these checks must keep their
    /// order.
    /// </summary>
    private static void CheckPackageInspection(string root, string library) {
        // These local wrappers block on the async service calls and pass the application base
        // directory to each one.
        ModelImportInspection Inspect(ModelImportOptions options) => ModelImportService.InspectAsync(options, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();
        ModelImportResult Import(ModelImportOptions options) => ModelImportService.ImportAsync(options, library, AppDomain.CurrentDomain.BaseDirectory).GetAwaiter().GetResult();
        SPTVFXImportedModelData ReadModel(ModelImportResult result) {
            // Imported parts are read back from model.sptmesh inside the result's library folder.
            using var file = File.OpenRead(Path.Combine(library, result.Id, "model.sptmesh"));
            return SPTVFXImportedModelData.Read(file);
        }
        // Verify that the package boundary is the selected root.
        string package = Path.Combine(root, "package");
        string nestedSource = Path.Combine(package, "nested", "source");
        string nestedTextures = Path.Combine(package, "assets", "textures", "surface");
        Directory.CreateDirectory(nestedSource); Directory.CreateDirectory(nestedTextures);
        string model = Path.Combine(nestedSource, "asset.fbx"); WriteUdimFbx(model, 1001, 1);
        string albedo = Path.Combine(nestedTextures, "Diffuse_2K.png"); WritePixel(albedo, System.Drawing.Color.FromArgb(255, 42, 84, 126)); WriteHeight(Path.Combine(nestedTextures, "Bump_2K.png"));
        // At this point only asset.fbx exists, two levels below the package root.
        string[] candidates = ModelImportService.DiscoverModelsAsync(package).GetAwaiter().GetResult();
        Check(candidates.Length == 1 && candidates[0] == model, "folder discovery finds one model through nested package directories");
        // Passing the folder as SourcePath lets validation pick the lone model. The check expects
        // PackageDirectory to stay the chosen folder, not become the model's own directory.
        ModelImportOptions selected = ModelImportService.ValidateOptions(new ModelImportOptions { SourcePath = package }, CancellationToken.None);
        Check(selected.SourcePath == model && selected.PackageDirectory == package, "a single-model folder preserves the selected package root when choosing its model");
        // From nested/source, two ".." steps reach the package root and the rest of the path
        // descends into assets, so the target stays inside the package.
        using (var files = new LocalModelFiles(model, package))
        using (var texture = files.OpenFile(Path.Combine("..", "..", "assets", "textures", "surface", "Diffuse_2K.png"), Assimp.FileIOMode.ReadText))
            Check(texture != null && texture.IsValid, "native relative companion files stay relative to the model while the selected package bounds access");
        var options = new ModelImportOptions { SourcePath = model, PackageDirectory = package };
        // Inspection and import run on the same options, and the check expects the Albedo and
        // Height channels to point at the files in the surface folder.
        ModelImportMaterialInspection material = Inspect(options).Materials.Single();
        SPTVFXImportedModelData.Part part = ReadModel(Import(options)).Parts[0];
        Check(material.Textures.Single(t => t.Channel == "Albedo").ResolvedPath == albedo && part.AlbedoTexture != null && part.NormalTexture != null && material.Textures.Single(t => t.Channel == "Height").ResolvedPath == Path.Combine(nestedTextures, "Bump_2K.png"), "helper inspection and import use the same recursively discovered ordinary texture set");
        string linkedModel = Path.Combine(nestedSource, "linked.fbx");
        // The linked path names a drive location absent from this tree, so only its file name
        // Diffuse_2K.png can match, and that name is unique in the package at this point.
        WriteUdimFbx(linkedModel, 1001, 1, false, @"Z:\original-author\old\Diffuse_2K.png");
        var linkedOptions = new ModelImportOptions { SourcePath = linkedModel, PackageDirectory = package };
        var linkedInspection = Inspect(linkedOptions);
        SPTVFXImportedModelData linkedData = ReadModel(Import(linkedOptions));
        // Status "Authored" shows the material's own link was used, and red 0.2 is the fixture
        // tint kept unchanged.
        Check(linkedInspection.Materials[0].Textures.Single(t => t.Channel == "Albedo").Status == "Authored" && linkedData.Parts[0].AlbedoTexture != null && Math.Abs(linkedData.Parts[0].Color[0] - 0.2f) < 0.0001f, "stale authored absolute texture paths resolve by unique nested-package basename without replacing material tint");
        // A second Diffuse_2K.png elsewhere in the package makes the file name ambiguous. It stays
        // on disk for every remaining check.
        string duplicate = Path.Combine(package, "other", "Diffuse_2K.png");
        Directory.CreateDirectory(Path.GetDirectoryName(duplicate));
        WritePixel(duplicate, System.Drawing.Color.Blue);
        var ambiguousTexture = Inspect(linkedOptions).Materials[0].Textures.Single(t => t.Channel == "Albedo");
        Check(ambiguousTexture.Status == "Ambiguous reference" && ambiguousTexture.ResolvedPath == null && ambiguousTexture.Candidates.Contains(albedo) && ambiguousTexture.Candidates.Contains(duplicate) && ReadModel(Import(linkedOptions)).Parts[0].AlbedoTexture == null, "duplicate nested reference basenames remain unresolved in both inspection and import");
        // Binds the ambiguous duplicate explicitly and blanks Normal and Height. MaterialIndex and
        // MaterialName come from the earlier inspection, so the binding names the inspected
        // material.
        var binding = new ModelImportMaterialBinding {
            MaterialIndex = material.MaterialIndex, MaterialName = material.Name, Albedo = duplicate, Normal = "", Height = ""
        };
        options.TextureBindings.Add(binding);
        ModelImportInspection manuallyInspected = Inspect(options);
        ModelImportResult manuallyImported = Import(options);
        SPTVFXImportedModelData manualData = ReadModel(manuallyImported);
        SPTVFXImportedModelData.Part manualPart = manualData.Parts[0];
        // The duplicate was written blue, so blue 255 confirms the manual file took priority over
        // the ambiguous automatic search.
        using (var manualAlbedo = new System.Drawing.Bitmap(Path.Combine(library, manuallyImported.Id, "textures", manualPart.AlbedoTexture)))
            Check(manuallyInspected.Materials[0].Textures.Single(t => t.Channel == "Albedo").Status == "Manual" && manualAlbedo.GetPixel(0, 0).B == 255 && manualPart.NormalTexture == null && manuallyInspected.Materials[0].Textures.Single(t => t.Channel == "Height").Status == "Disabled", "explicit manual maps resolve ambiguous sets and disabled normal/height channels stay disabled in inspection and import");
        // This file sits directly under root, outside the package folder.
        string outside = Path.Combine(root, "chosen-outside.png"); WritePixel(outside, System.Drawing.Color.Green);
        binding.Albedo = outside;
        ModelImportResult manualResult = Import(options);
        SPTVFXImportedModelData.Part chosenPart = ReadModel(manualResult).Parts[0];
        using (var chosen = new System.Drawing.Bitmap(Path.Combine(library, manualResult.Id, "textures", chosenPart.AlbedoTexture)))
            Check(chosen.GetPixel(0, 0).G == System.Drawing.Color.Green.G, "explicit user-selected texture files outside the package remain supported");
        // With albedo blanked, automatic discovery could still find Diffuse_2K, but the check
        // expects no albedo at all.
        binding.Albedo = ""; Check(ReadModel(Import(options)).Parts[0].AlbedoTexture == null, "explicitly disabled albedo never falls back to an automatically discovered map");
        binding.Albedo = Path.Combine(root, "missing-manual.png");
        bool missingRejected = false;
        // Only ArgumentException or InvalidDataException count as rejection; any other exception
        // escapes the check.
        try { ModelImportService.ValidateOptions(options, CancellationToken.None); }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException) { missingRejected = true; }
        Check(missingRejected, "manual texture validation rejects nonexistent image files before launching the converter");
        binding.Albedo = outside;
        // Keeps the index but changes the name, so the stored identity no longer agrees with the
        // inspected material.
        binding.MaterialName = "Different material";
        Check(Inspect(options).Warnings.Any(w => w.Contains("no longer matches")), "stale material identities cannot silently apply manual bindings to another material");
        // Verify package discovery, folder selection and cancellation for a pack with
        // multiple conversion candidates in the same nested source directory.
        candidates = ModelImportService.DiscoverModelsAsync(package).GetAwaiter().GetResult();
        Check(candidates.Length == 2, "folder discovery returns every candidate when a package contains multiple models");
        bool ambiguousRejected = false;
        try { ModelImportService.ValidateOptions(new ModelImportOptions { SourcePath = package }, CancellationToken.None); }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException) { ambiguousRejected = true; }
        Check(ambiguousRejected, "a multi-model folder requires an explicit model choice instead of silently choosing the first");
        // The token is cancelled before the call, so discovery is expected to throw
        // OperationCanceledException.
        using (var cancellation = new CancellationTokenSource()) { cancellation.Cancel(); bool cancelled = false; try { ModelImportService.DiscoverModelsAsync(package, cancellation.Token).GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; } Check(cancelled, "model package discovery honors cancellation"); }
        // Verify that inspection, embedded material sources and direct composition
        // of separate PBR scalar maps are represented consistently end to end.
        string separateModel = Path.Combine(nestedSource, "linked.glb"); WriteGlb(separateModel, null, "MASK", 255, false, false, false);
        string manualMetal = Path.Combine(root, "manual-metal.png"), manualRough = Path.Combine(root, "manual-rough.png");
        // The metallic file's red is 25 and the roughness file's red is 51.
        WritePixel(manualMetal, System.Drawing.Color.FromArgb(255, 25, 100, 200)); WritePixel(manualRough, System.Drawing.Color.FromArgb(255, 51, 180, 220));
        var separateOptions = new ModelImportOptions { SourcePath = separateModel, PackageDirectory = package };
        var separateMaterial = Inspect(separateOptions).Materials[0];
        // Assimp names embedded textures with a leading "*", and the check requires such names
        // never to be offered as file candidates.
        Check(separateMaterial.Textures.Any(t => t.Status == "Embedded") && separateMaterial.Textures.All(t => t.Candidates.All(p => !p.StartsWith("*", StringComparison.Ordinal))), "embedded texture identifiers are reported as assigned sources but never offered as local-file overrides");
        separateOptions.TextureBindings.Add(new ModelImportMaterialBinding {
            MaterialIndex = separateMaterial.MaterialIndex, MaterialName = separateMaterial.Name, Albedo = outside, Normal = "", Metallic = manualMetal, Roughness = manualRough
        });
        ModelImportResult separateResult = Import(separateOptions);
        SPTVFXImportedModelData.Part separatePart = ReadModel(separateResult).Parts[0];
        // Red 25 comes straight from the metallic file, and alpha 204 = 255 − 51, the roughness
        // red inverted into gloss. Normal stays disabled and the red tint of 0.5 is kept.
        using (var mask = new System.Drawing.Bitmap(Path.Combine(library, separateResult.Id, "textures", separatePart.MetallicGlossTexture)))
            Check(mask.GetPixel(0, 0).R == 25 && mask.GetPixel(0, 0).A == 204 && separatePart.NormalTexture == null && Math.Abs(separatePart.Color[0] - 0.5f) < 0.0001f, "explicit GLB channel overrides replace packed PBR inputs while preserving authored tint and disabled normals");
    }
    /// <summary>
    /// Writes one triangle mesh and one material per tile, starting at firstTile. Each tile's
    /// offset from 1001 gives localU = offset % 10 and localV = offset / 10; for example, 1012
    /// gives offset 11 and (1,1). Panels are spaced 2 apart in x so they do not overlap. When
    /// materialNames is given it needs at least count entries.
    /// </summary>
    private static void WriteUdimFbx(string path, int firstTile = 1001, int count = 4, bool crossTile = false, string linkedTexture = null, bool linkFirstOnly = false, bool boundaryFace = false, string[] materialNames = null) {
        var scene = new Scene { RootNode = new Node("UDIM fixture") };
        for (int i = 0; i < count; i++) {
            int tile = firstTile + i, localU = (tile - 1001) % 10, localV = (tile - 1001) / 10;
            // Unlinked materials get 0.588235 grey and linked ones a 0.2/0.4/0.6 tint. Later
            // checks use this difference to tell a kept authored tint from a replaced one.
            var material = new Material { Name = materialNames == null ? "tile" + tile : materialNames[i], ColorDiffuse = linkedTexture == null ? new Vector4(0.588235f, 0.588235f, 0.588235f, 1f) : new Vector4(0.2f, 0.4f, 0.6f, 1f) };
            if (linkedTexture != null && (!linkFirstOnly || i == 0))
                material.TextureDiffuse = new TextureSlot(linkedTexture, TextureType.Diffuse, 0, TextureMapping.FromUV, 0, 1, TextureOperation.Multiply, TextureWrapMode.Wrap, TextureWrapMode.Wrap, 0);
            scene.Materials.Add(material);
            var mesh = new Mesh("Panel" + i, PrimitiveType.Triangle) { MaterialIndex = i };
            mesh.Vertices.AddRange(new[] { new Vector3(i * 2, 0, 0), new Vector3(i * 2 + 1, 0, 0), new Vector3(i * 2, 1, 0) });
            mesh.Normals.AddRange(Enumerable.Repeat(Vector3.UnitZ, 3));
            mesh.TextureCoordinateChannels[0].AddRange(new[] {
                new Vector3(localU, localV, 0), new Vector3(localU + (crossTile ? 1.5f : 1), localV, 0), new Vector3(localU, localV + 1, 0) });
            mesh.UVComponentCount[0] = 2; mesh.Faces.Add(new Face(new[] { 0, 1, 2 }));
            // boundaryFace adds a second triangle, indexed 3 to 5, whose UVs all lie on u=1, the
            // edge between tiles 1001 and 1002. Its positions are the same for every mesh.
            if (boundaryFace) {
                mesh.Vertices.AddRange(new[] { new Vector3(2, 0, 0), new Vector3(3, 0, 0), new Vector3(2, 1, 0) });
                mesh.Normals.AddRange(Enumerable.Repeat(Vector3.UnitZ, 3));
                mesh.TextureCoordinateChannels[0].AddRange(new[] { new Vector3(1, 0, 0), new Vector3(1, .5f, 0), new Vector3(1, 1, 0) });
                mesh.Faces.Add(new Face(new[] { 3, 4, 5 }));
            }
            scene.Meshes.Add(mesh); scene.RootNode.MeshIndices.Add(i);
        }
        using var context = new AssimpContext();
        // A false export result is turned into an exception, so a fixture that was not written
        // stops the checks at once.
        if (!context.ExportFile(scene, path, "fbx")) throw new InvalidDataException("Could not write UDIM FBX fixture.");
    }
}}
