/*
 * Dispatches one command-line mode per run. The picker modes write the chosen path to a JSON file.
 * The check and fixture modes build sample GLB files and import them. The request modes (--import,
 * --import-motion and --inspect) read a JSON request of at most 4 MiB, validate its options,
 * require its output directory to be the request file's own folder, and write result.json or
 * inspection.json there. Any exception prints only its message to standard error and returns 1;
 * the check modes return their routine's own exit code.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO.Importing
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Picker modes take exactly one extra argument, the response file. The three Pick
                // flags come from the mode, so --pick-model passes all false.
                if (args.Length == 2 && (args[0] == "--pick-model" || args[0] == "--pick-folder" || args[0] == "--pick-texture" || args[0] == "--pick-media"))
                {
                    string picked = NativeFileDialog.Pick(
                        args[0] == "--pick-folder", args[0] == "--pick-texture", args[0] == "--pick-media");
                    // The picked path goes to the file named by the second argument, as UTF-8
                    // without a byte order mark, under the key "Path" that the plug-in reads.
                    File.WriteAllText(args[1], JsonConvert.SerializeObject(new { Path = picked }), new UTF8Encoding(false));
                    return 0;
                }
                // Check modes hand back the check routine's own code instead of a fixed 0.
                if (args.Length == 1 && args[0] == "--self-test")
                    return ImportChecks.Run();
                if (args.Length == 1 && args[0] == "--animation-checks")
                    return ImportChecks.RunAnimations();
                if (args.Length == 2 && args[0] == "--motion-fixture")
                {
                    ImportChecks.WriteMotionFixture(Path.GetFullPath(args[1]));
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--deformation-checks")
                    return ImportChecks.RunDeformations();
                if (args.Length == 2 && args[0] == "--fbx-morph-checks")
                    return ImportChecks.RunExternalMorphs(args[1]);
                if (args.Length == 4 && args[0] == "--export-deformed-fbx-fixture")
                    return ImportChecks.ExportDeformedFbxFixture(args[1], args[2], args[3]);
                // Each fixture mode writes one sample GLB into the given folder and imports it
                // into a Models subfolder, passing the application base directory. The serialized
                // result is saved as fixture.json.
                if (args.Length == 2 && (args[0] == "--check-fixture" || args[0] == "--animated-fixture" || args[0] == "--deformed-fixture"))
                {
                    string dir = Path.GetFullPath(args[1]);
                    Directory.CreateDirectory(dir);
                    bool animated = args[0] == "--animated-fixture";
                    bool deformed = args[0] == "--deformed-fixture";
                    // Only one mode flag can be true here, so --animated-fixture yields
                    // animated-fan.glb and --check-fixture yields import-check.glb.
                    string glb = Path.Combine(dir, deformed ? "deformed-panels.glb" : animated ? "animated-fan.glb" : "import-check.glb");
                    if (deformed) ImportChecks.WriteDeformedGlb(glb, false, false, false, false, false);
                    else if (animated) ImportChecks.WriteAnimatedGlb(glb, false, false, false);
                    else ImportChecks.WriteGlb(glb, null, "MASK", 255, false, true, false);
                    // GetAwaiter().GetResult() blocks until the import finishes and rethrows its
                    // exception unwrapped, so the catch below reports the real message.
                    ModelImportResult importResult = ModelImportService.ImportAsync(new ModelImportOptions
                    { SourcePath = glb, Name = deformed ? "Deformed panels check" : animated ? "Animated fan check" : "Importer material check" }, Path.Combine(dir, "Models"), AppDomain.CurrentDomain.BaseDirectory, null).GetAwaiter().GetResult();
                    File.WriteAllText(Path.Combine(dir, "fixture.json"), JsonConvert.SerializeObject(importResult, Formatting.Indented));
                    // restPose true writes deformed-rest.glb and rest-fixture.json; false writes
                    // morph-only.glb and morph-fixture.json.
                    if (deformed)
                        foreach (bool restPose in new[] { true, false })
                        {
                            string poseGlb = Path.Combine(dir, restPose ? "deformed-rest.glb" : "morph-only.glb");
                            ImportChecks.WriteDeformedGlb(poseGlb, restPose, false, restPose, !restPose, false);
                            ModelImportResult poseResult = ModelImportService.ImportAsync(new ModelImportOptions
                            { SourcePath = poseGlb, Name = restPose ? "Deformed default pose check" : "Morph-only check" }, Path.Combine(dir, "Models"), AppDomain.CurrentDomain.BaseDirectory, null).GetAwaiter().GetResult();
                            File.WriteAllText(Path.Combine(dir, restPose ? "rest-fixture.json" : "morph-fixture.json"), JsonConvert.SerializeObject(poseResult, Formatting.Indented));
                        }
                    // Only the first import's result is echoed to standard output, unindented,
                    // after the pose imports have finished.
                    Console.WriteLine(JsonConvert.SerializeObject(importResult));
                    return 0;
                }
                // Anything not matched above must be one of the three request modes followed by a
                // single request-file path.
                if (args.Length != 2 || (args[0] != "--import" && args[0] != "--inspect" && args[0] != "--import-motion")) throw new ArgumentException("Use --import, --import-motion or --inspect request.json.");
                var requestFile = new FileInfo(args[1]);
                // The size limit (4 * 1024 * 1024 = 4,194,304 bytes) is checked before the file is
                // read.
                if (!requestFile.Exists || requestFile.Length > 4 * 1024 * 1024) throw new InvalidDataException("Invalid import request.");
                // MaxDepth 12 makes deeper nesting in the request fail as a deserialization error,
                // reported through the catch.
                var request = JsonConvert.DeserializeObject<ModelImportRequest>(File.ReadAllText(requestFile.FullName),
                    new JsonSerializerSettings { MaxDepth = 12 });
                if (request == null || string.IsNullOrWhiteSpace(request.OutputDirectory)) throw new InvalidDataException("Invalid import request.");
                // The options are replaced by their validated form before any of their paths reach
                // the converter.
                request.Options = ModelImportService.ValidateOptions(request.Options, CancellationToken.None);
                // After normalization the output folder must equal the request file's folder,
                // compared case-insensitively. This keeps inspection.json and result.json beside
                // the request.
                request.OutputDirectory = Path.GetFullPath(request.OutputDirectory);
                if (!string.Equals(requestFile.DirectoryName, request.OutputDirectory, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Import output must be in the request staging folder.");
                var converter = new ModelConverter(request.Options, request.OutputDirectory);
                if (args[0] == "--inspect")
                {
                    var inspection = converter.Inspect();
                    string inspectionJson = JsonConvert.SerializeObject(inspection);
                    // If the JSON exceeds 4 MiB, every texture's candidate list is emptied and the
                    // result is serialized again. A second oversize then fails, because materials
                    // and names are kept.
                    if (Encoding.UTF8.GetByteCount(inspectionJson) > 4 * 1024 * 1024)
                    {
                        foreach (ModelImportMaterialInspection material in inspection.Materials)
                            foreach (ModelImportTextureInspection texture in material.Textures) texture.Candidates = Array.Empty<string>();
                        inspectionJson = JsonConvert.SerializeObject(inspection);
                    }
                    if (Encoding.UTF8.GetByteCount(inspectionJson) > 4 * 1024 * 1024)
                        throw new InvalidDataException("Material inspection is too large; use a model with fewer materials or shorter names.");
                    File.WriteAllText(Path.Combine(request.OutputDirectory, "inspection.json"), inspectionJson, new UTF8Encoding(false));
                    return 0;
                }
                // --import-motion calls ConvertMotion; --import calls Convert; both results go to
                // result.json.
                var result = args[0] == "--import-motion" ? converter.ConvertMotion() : converter.Convert();
                File.WriteAllText(Path.Combine(request.OutputDirectory, "result.json"), JsonConvert.SerializeObject(result), new UTF8Encoding(false));
                return 0;
            }
            catch (Exception e)
            {
                // Only the message is written; the stack trace is dropped.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
        /// <summary>
        /// Each progress report is one JSON line on standard output.
        /// </summary>
        internal static void Progress(float fraction, string message){Console.WriteLine(JsonConvert.SerializeObject(new ModelImportProgress{Fraction=fraction,Message=message}));}
    }
}
