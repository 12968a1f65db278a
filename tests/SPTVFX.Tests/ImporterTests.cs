using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QUADENIA.MELVERIO.Importing;
using Xunit;

namespace SPTVFX.Tests
{
    /// <summary>
    /// Runs the built model importer as the plug-in does (SPTVFX.ModelImporter.exe beside its dll)
    /// on inputs written here, one test per group of modes.
    /// </summary>
    public class ImporterTests : IDisposable
    {
        // Each test gets its own folder (xunit makes one instance per test), removed afterwards.
        private readonly string root = Path.Combine(Path.GetTempPath(), "importer-test-" + Guid.NewGuid().ToString("N"));

        public ImporterTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        private static readonly object exeLock = new object();

        // The fixture writers draw their textures with System.Drawing, which needs this switch
        // off Windows (the importer sets it in its own runtime configuration).
        static ImporterTests() => AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);

        private static (int Code, string Output, string Error) Run(params string[] arguments)
        {
            string folder = AppContext.BaseDirectory, exe = Path.Combine(folder, "SPTVFX.ModelImporter.exe");
            lock (exeLock)
                // The build copies the importer's native launcher here without the .exe name the
                // importer and its checks start; give it that name as the importer's own output does.
                if (!File.Exists(exe) && !OperatingSystem.IsWindows())
                {
                    File.Copy(Path.Combine(folder, "SPTVFX.ModelImporter"), exe);
                    File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
                }
            var start = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(240000), "importer timed out");
            return (process.ExitCode, output.Result, error.Result);
        }

        private static string Request(string stage, string source, string output = null)
        {
            Directory.CreateDirectory(stage);
            string request = Path.Combine(stage, "request.json");
            File.WriteAllText(request, new JObject { ["Options"] = new JObject { ["SourcePath"] = source }, ["OutputDirectory"] = output ?? stage }.ToString());
            return request;
        }

        [Fact]
        public void ImportWritesMeshTexturesAndResult()
        {
            string model = Path.Combine(root, "package", "panel.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            ImportChecks.WriteGlb(model);
            string stage = Path.Combine(root, "stage");
            var run = Run("--import", Request(stage, model));
            Assert.Equal(0, run.Code);
            Assert.Contains("\"Fraction\"", run.Output);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(stage, "result.json")))["Parts"]);
            Assert.True(File.Exists(Path.Combine(stage, "model.sptmesh")) && File.Exists(Path.Combine(stage, "textures", "map-0001.png")));
            // A request whose output folder is not its own folder is refused.
            var refused = Run("--import", Request(Path.Combine(root, "other"), model, stage));
            Assert.Equal(1, refused.Code);
            Assert.Contains("staging folder", refused.Error);
        }

        [Fact]
        public void InspectReportsMaterialChannels()
        {
            string model = Path.Combine(root, "package", "panel.glb");
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            ImportChecks.WriteGlb(model);
            string stage = Path.Combine(root, "stage");
            Assert.Equal(0, Run("--inspect", Request(stage, model)).Code);
            var material = JObject.Parse(File.ReadAllText(Path.Combine(stage, "inspection.json")))["Materials"].Single();
            Assert.Equal("Paint", (string)material["Name"]);
            Assert.Equal("Embedded", (string)material["Textures"].Single(t => (string)t["Channel"] == "Albedo")["Status"]);
        }

        [Fact]
        public void MotionFixtureAndMotionImport()
        {
            Assert.Equal(0, Run("--motion-fixture", Path.Combine(root, "fixture")).Code);
            string stage = Path.Combine(root, "stage");
            Assert.Equal(0, Run("--import-motion", Request(stage, Path.Combine(root, "fixture", "humanoid.glb"))).Code);
            Assert.True(File.Exists(Path.Combine(stage, "animation.sptmotion")));
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(stage, "result.json")))["Animations"]);
        }

        [Fact]
        public void FixtureImportAndAnimationChecksPass()
        {
            var fixture = Run("--check-fixture", root);
            Assert.Equal(0, fixture.Code);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(Path.Combine(root, "fixture.json")))["Parts"]);
            var checks = Run("--animation-checks");
            Assert.True(checks.Code == 0, checks.Error);
            Assert.Contains("PASS ", checks.Output);
            // The file picker is Windows COM; here it fails through the program's error path.
            if (!OperatingSystem.IsWindows()) Assert.Equal(1, Run("--pick-model", Path.Combine(root, "pick.json")).Code);
        }
    }
}
