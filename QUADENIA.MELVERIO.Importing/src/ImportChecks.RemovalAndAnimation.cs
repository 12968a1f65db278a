/*
 * Exercises the model importer's removal path and its animated-model output by building fixture
 * folders under a root directory, driving ModelImportService, and asserting each outcome through
 * Check. The removal check imports one model and then attempts deletes against sibling,
 * bad-provenance, traversal, locked, read-only, too-deep, lock-waiting and, on Windows,
 * symbolic-link cases. It compares byte snapshots taken beforehand to show that nothing outside
 * the target changed. The animation check writes GLB and FBX fixtures, imports them with different
 * option values, and samples posed vertices through AnimatedVertex. It then walks the written
 * model.sptmesh layout to find offsets and hands each one to RawImportMustFail for a
 * corrupted-file case.
 */
#nullable disable
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QUADENIA.MELVERIO.Importing
{
    internal static partial class ImportChecks
    {
        /// <summary>
        /// Runs the cases in order on shared folders, so later cases depend on the directories,
        /// snapshots and lock files left by earlier ones.
        /// </summary>
        private static void CheckImportedModelRemoval(string root, string source)
        {
            // The library receives imports, and outside stands beside it as the folder that
            // traversal and link cases must never reach.
            string library = System.IO.Path.Combine(root, "removal-library"), outside = System.IO.Path.Combine(root, "original-package");
            System.IO.Directory.CreateDirectory(library);
            System.IO.Directory.CreateDirectory(outside);
            string originalTexture = System.IO.Path.Combine(outside, "original.png");
            System.IO.File.WriteAllText(originalTexture, "Original package data");
            // Snapshots are taken before any removal, so every later SequenceEqual compares
            // against pre-removal bytes.
            byte[] originalSource = System.IO.File.ReadAllBytes(source), originalTextureBytes = System.IO.File.ReadAllBytes(originalTexture);
            ModelImportResult imported = ModelImportService.ImportAsync(new ModelImportOptions { SourcePath = source, Name = "Reusable name" }, library, AppDomain.CurrentDomain.BaseDirectory, null, CancellationToken.None).GetAwaiter().GetResult();
            // The sibling fixture is created after the import and snapshotted, so deleting one ID
            // can be shown to leave its neighbour byte-identical.
            string sibling = MakeAnimatedFixtureLibrary(library, "sibling", "Sibling");
            Dictionary<string, byte[]> siblingFiles = Directory.GetFiles(sibling, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
            Check(ModelImportService.CanDeleteImportedModel(library, imported.Id), "normal importer output is recognized as a removable user import");
            ModelImportService.DeleteImportedModel(library, imported.Id);
            // Three conditions must all hold: no model folder, no leftover ".import-delete-*"
            // staging folder, and the original display name offered again unchanged.
            Check(!Directory.Exists(System.IO.Path.Combine(library, imported.Id)) && !Directory.GetDirectories(library, ".import-delete-*").Any() && ModelImportService.SuggestAvailableName(library, "Reusable name") == "Reusable name", "uninstall removes mesh, textures and import metadata completely and releases the display name");
            Check(siblingFiles.All(pair => File.ReadAllBytes(pair.Key).SequenceEqual(pair.Value)) && File.ReadAllBytes(source).SequenceEqual(originalSource) && File.ReadAllBytes(originalTexture).SequenceEqual(originalTextureBytes), "uninstall leaves sibling assets and original model/texture sources untouched");
            // After a successful delete the same ID is no longer deletable, and InvokeModelDelete
            // must still return true for the now-absent folder.
            Check(!ModelImportService.CanDeleteImportedModel(library, imported.Id) && InvokeModelDelete(library, imported.Id, null), "repeated removal safely reports an already absent library asset");

            // One folder is reused for three provenance cases, and each step rewrites or removes
            // import.json before the next check.
            string invalid = MakeAnimatedFixtureLibrary(library, "invalid-provenance", "Removal fixture");
            File.WriteAllText(System.IO.Path.Combine(invalid, "import.json"), "{\"Version\":1,\"Result\":{\"Id\":\"another-id\"}}");
            Check(!ModelImportService.CanDeleteImportedModel(library, "invalid-provenance") && InvokeModelDelete(library, "invalid-provenance", null) && File.Exists(System.IO.Path.Combine(invalid, "model.sptmesh")), "mismatched import provenance cannot authorize deleting a library folder");
            File.Delete(System.IO.Path.Combine(invalid, "import.json"));
            Check(!ModelImportService.CanDeleteImportedModel(library, "invalid-provenance") && InvokeModelDelete(library, "invalid-provenance", null) && Directory.Exists(invalid), "prepared assets without importer provenance cannot be uninstalled");
            File.WriteAllText(System.IO.Path.Combine(invalid, "import.json"), "not JSON");
            Check(!ModelImportService.CanDeleteImportedModel(library, "invalid-provenance") && InvokeModelDelete(library, "invalid-provenance", null), "malformed provenance fails closed with a clear removal error");

            // The four IDs are a relative parent path, a bare "..", an absolute path, and a path
            // that climbs back out through sibling. Every one must be refused and the outside
            // texture must keep its bytes.
            Check(new[] { "../original-package", "..", outside, "sibling/../original-package" }.All(id => InvokeModelDelete(library, id, null)) && File.ReadAllBytes(originalTexture).SequenceEqual(originalTextureBytes), "absolute paths and traversal IDs cannot target files outside the exact model directory");

            string locked = MakeAnimatedFixtureLibrary(library, "locked", "Removal fixture");
            Dictionary<string, byte[]> lockedFiles = Directory.GetFiles(locked, "*", SearchOption.AllDirectories).ToDictionary(p => p, File.ReadAllBytes);
            // The mesh is held open while the delete runs, and refusal must leave no staging
            // folder behind, so nothing was moved.
            using (new FileStream(System.IO.Path.Combine(locked, "model.sptmesh"), FileMode.Open, FileAccess.Read, FileShare.Read))
                Check(InvokeModelDelete(library, "locked", null) && Directory.Exists(locked) && !Directory.GetDirectories(library, ".import-delete-*").Any(), "a locked mesh aborts removal before moving or deleting any model file");
            Check(lockedFiles.All(pair => File.ReadAllBytes(pair.Key).SequenceEqual(pair.Value)), "locked-file refusal preserves every metadata and texture byte for a later retry");
            string resourcePath = System.IO.Path.Combine(locked, "textures", "albedo.png");
            // Marking one texture read-only is a second preflight blocker. The finally block
            // clears it so the direct delete below can succeed.
            File.SetAttributes(resourcePath, FileAttributes.ReadOnly);
            try
            {
                Check(InvokeModelDelete(library, "locked", null) && lockedFiles.All(pair => File.ReadAllBytes(pair.Key).SequenceEqual(pair.Value)), "read-only files fail preflight without partially deleting the import");
            }
            finally { File.SetAttributes(resourcePath, FileAttributes.Normal); }
            // Calls the service directly once neither the open stream nor the read-only attribute
            // remains.
            ModelImportService.DeleteImportedModel(library, "locked");
            Check(!Directory.Exists(locked), "a previously blocked removal succeeds once the file lock/read-only condition is cleared");

            // This library path ends in name-bank/Models. A fixture there with valid provenance
            // must still be refused, and its folder must remain.
            string nameBank = System.IO.Path.Combine(root, "name-bank", "Models");
            MakeAnimatedFixtureLibrary(nameBank, "packed-car", "Removal fixture");
            Check(!ModelImportService.CanDeleteImportedModel(nameBank, "packed-car") && InvokeModelDelete(nameBank, "packed-car", null) && Directory.Exists(System.IO.Path.Combine(nameBank, "packed-car")), "valid loose import provenance never permits revealing a bundled same-ID model by deleting its override");

            string tooDeep = MakeAnimatedFixtureLibrary(library, "too-deep", "Removal fixture");
            // Adds 17 nested levels below the fixture. tooDeep is reassigned on each pass, so it
            // ends at the deepest folder, which must still exist.
            for (int level = 0; level < 17; level++)
                Directory.CreateDirectory(tooDeep = System.IO.Path.Combine(tooDeep, "nested"));
            Check(!ModelImportService.CanDeleteImportedModel(library, "too-deep") && InvokeModelDelete(library, "too-deep", null) && Directory.Exists(tooDeep), "overly deep imported folders are rejected before mutation by bounded deletion traversal");

            string waited = MakeAnimatedFixtureLibrary(library, "waiting", "Removal fixture");
            Task removal;
            // The started event ensures the task is running before the 150 ms wait is timed. The
            // .import-name.lock file is held with FileShare.None, and FileMode.Open throws if that
            // file is not already in the library.
            using (ManualResetEventSlim started = new ManualResetEventSlim())
            using (new FileStream(System.IO.Path.Combine(library, ".import-name.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                removal = Task.Run(() => { started.Set(); InvokeModelDelete(library, "waiting", null); });
                if (!started.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Removal fixture did not start.");
                // A false Wait(150) means the removal was still blocked after 150 ms, and the
                // folder must be intact at that point.
                Check(!removal.Wait(150) && Directory.Exists(waited), "removal shares the final import/name-allocation lock and waits without mutating the model");
            }
            // Runs after the using block has released the lock, so the task can finish. GetResult
            // rethrows any exception from the removal.
            removal.GetAwaiter().GetResult();
            Check(!Directory.Exists(waited), "removal resumes successfully after the shared library commit lock is released");

            string link = System.IO.Path.Combine(sibling, "linked-package");
            // Flag 3 asks for a directory link with unprivileged creation; when it fails, or off
            // Windows where kernel32 does not exist, every reparse case is skipped instead of failing.
            if (OperatingSystem.IsWindows() && CreateSymbolicLink(link, outside, 3))
            {
                // The link is removed non-recursively in finally, so only the link goes and not
                // the target's contents.
                try { Check(!ModelImportService.CanDeleteImportedModel(library, "sibling") && InvokeModelDelete(library, "sibling", null) && File.ReadAllBytes(originalTexture).SequenceEqual(originalTextureBytes), "a linked subdirectory blocks removal without traversing into the original package"); }
                finally { Directory.Delete(link, false); }
                // Reaches the whole library through a link at the root, with valid sibling
                // provenance behind it.
                string linkedLibrary = System.IO.Path.Combine(root, "linked-library");
                if (!CreateSymbolicLink(linkedLibrary, library, 3)) throw new System.IO.IOException("Could not create linked-library check fixture.");
                try
                {
                    Check(!ModelImportService.CanDeleteImportedModel(linkedLibrary, "sibling") && InvokeModelDelete(linkedLibrary, "sibling", null) && Directory.Exists(sibling), "a reparse library root is refused even when its target contains valid importer provenance");
                }
                finally { Directory.Delete(linkedLibrary, false); }
                // Links to root itself, so the library is reached through a linked ancestor rather
                // than a linked library folder.
                string linkedAncestor = System.IO.Path.Combine(root, "linked-ancestor");
                if (!CreateSymbolicLink(linkedAncestor, root, 3)) throw new System.IO.IOException("Could not create linked-ancestor check fixture.");
                string throughAncestor = System.IO.Path.Combine(linkedAncestor, "removal-library");
                try
                {
                    Check(!ModelImportService.CanDeleteImportedModel(throughAncestor, "sibling") && InvokeModelDelete(throughAncestor, "sibling", null) && Directory.Exists(sibling), "a reparse ancestor is refused rather than resolving it into a different library location");
                }
                finally { Directory.Delete(linkedAncestor, false); }
            }
            else Console.WriteLine($"SKIP symlink removal cases: Windows did not grant symbolic-link creation (error {System.Runtime.InteropServices.Marshal.GetLastWin32Error()}).");
        }

        /// <summary>
        /// Each sample is the first vertex of part 0 posed at a clip time, compared against
        /// hand-traced coordinates with a 1e-4 tolerance.
        /// </summary>
        private static void CheckAnimatedModels(string root)
        {
            string source = System.IO.Path.Combine(root, "animated-fan.glb"), libraryPath = System.IO.Path.Combine(root, "animation-library");
            WriteAnimatedGlb(source, false, false, false);
            ModelImportResult first = ImportFixture(source, 0, 0, libraryPath);
            SPTVFXImportedModelData animated = LoadImportedModel(first, libraryPath);
            // All three clips must report a 2-second duration.
            Check(first.Animations == 3 && animated.Clips.Select(c => c.Name).SequenceEqual(new[] { "Spin", "Step", "Cubic" }) && animated.Clips.All(c => Math.Abs(c.Duration - 2f) < 0.0001), "GLB named rigid clips retain independent tracks and normalize their authored nonzero time range");
            // Node 0 is the root, node 1 is FanPivot under it, and node 2 sits under the pivot and
            // owns the single part.
            Check(animated.Nodes.Count == 3 && animated.Nodes[1].Name == "FanPivot" && animated.Nodes[1].Parent == 0 && animated.Nodes[2].Parent == 1 && animated.Parts.Single().NodeIndex == 2, "animated props retain empty pivot nodes, mesh-node associations and parent hierarchy");
            // Vertices are stored in node-local space with a stride of 6 floats, so vertex 1's x
            // is index 6. The bounds stay in rest world space, with x from -5 to -4.
            Check(Math.Abs(animated.Minimum[0] + 5f) < 0.0001 && Math.Abs(animated.Maximum[0] + 4f) < 0.0001 && Math.Abs(animated.Minimum[1] - 1f) < 0.0001 && animated.Parts[0].AlbedoTexture != null && animated.Parts[0].Vertices[0] == 0f && animated.Parts[0].Vertices[6] == -1f, "animated mesh coordinates stay local and textured while selection bounds remain in rest-world model space");
            // All three expected poses lie at distance 1 from (-3, 1, 0): (-4,1) at 0 s, (-3,2) at
            // 0.5 s and (-3,0) at 1.5 s. Sampling 0.5 s again after seeking to 1.5 s must
            // reproduce the first 0.5 s result.
            Vector3 forward = AnimatedVertex(animated, animated.Clips[0], 0f), oneFrame = AnimatedVertex(animated, animated.Clips[0], 0.5f), fastForward = AnimatedVertex(animated, animated.Clips[0], 1.5f), repeat = AnimatedVertex(animated, animated.Clips[0], 0.5f);
            Check(Near(forward, -4f, 1f, 0f) && Near(oneFrame, -3f, 2f, 0f) && Near(fastForward, -3f, 0f, 0f) && Near(repeat, oneFrame.X, oneFrame.Y, oneFrame.Z), "offset-pivot rotation samples exact forward and reverse seek poses without accumulating transforms");
            var step = animated.Clips[1]; var cubic = animated.Clips[2];
            // Interpolation code 1 holds (-4,1,0) up to 0.999 s and jumps by -1 in x exactly at
            // the 1 s key.
            Check(step.Channels[0].PositionKeys.Interpolation == 1 && Near(AnimatedVertex(animated, step, 0.999f), -4f, 1f, 0f) && Near(AnimatedVertex(animated, step, 1f), -5f, 1f, 0f), "GLB STEP translation preserves its exact key boundary instead of smoothing the jump");
            // Interpolation code 2 lands at x -5.5 at 1 s, where the step clip gives -5.
            Check(cubic.Channels[0].PositionKeys.Interpolation == 2 && Near(AnimatedVertex(animated, cubic, 1f), -5.5f, 1f, 0f), "GLB CUBICSPLINE tangents survive Assimp and evaluate Hermite slopes in seconds");
            SPTVFXImportedModelData scaled = LoadImportedModel(ImportFixture(source, 2, 2, libraryPath), libraryPath);
            // The 0.5 s pose (-3,2,0) becomes (-0.03,0,-0.02): every coordinate is scaled by 0.01
            // and y is mapped to -z.
            Check(Near(AnimatedVertex(scaled, scaled.Clips[0], 0.5f), -0.03f, 0f, -0.02f) && Math.Abs(scaled.Minimum[0] + 0.05f) < 0.0001 && Math.Abs(scaled.Minimum[2] + 0.02f) < 0.0001, "animated positions, rotations, tangents and rest bounds share one unit/axis/handedness conversion");
            // The cubic landmark (-5.5,1,0) follows the same mapping, giving (-0.055,0,-0.01).
            Check(Near(AnimatedVertex(scaled, scaled.Clips[2], 1f), -0.055f, 0f, -0.01f), "cubic translation derivatives receive the same unit and axis conversion as key values");

            string staticPath = System.IO.Path.Combine(root, "fan-rest.glb");
            WriteAnimatedGlb(staticPath, true, false, false);
            SPTVFXImportedModelData staticModel = LoadImportedModel(ImportFixture(staticPath, 0, 0, libraryPath), libraryPath);
            // A static import has no nodes or clips, every part's NodeIndex is -1, and its bounds
            // must equal the animated model's exactly.
            Check(staticModel.Nodes.Count == 0 && staticModel.Clips.Count == 0 && staticModel.Parts.All(p => p.NodeIndex == -1) && staticModel.Minimum.SequenceEqual(animated.Minimum) && staticModel.Maximum.SequenceEqual(animated.Maximum), "static imports retain legacy v3 output and match the animated model's rest-world geometry");

            foreach (bool mirrorTarget in new[] { false, true })
            {
                string movingPath = System.IO.Path.Combine(root, $"mirrored-{mirrorTarget}.glb"), restPath = System.IO.Path.Combine(root, $"mirrored-rest-{mirrorTarget}.glb");
                WriteAnimatedGlb(movingPath, false, true, mirrorTarget);
                WriteAnimatedGlb(restPath, true, true, mirrorTarget);
                SPTVFXImportedModelData moving = LoadImportedModel(ImportFixture(movingPath, 0, 0, libraryPath), libraryPath), frozen = LoadImportedModel(ImportFixture(restPath, 0, 0, libraryPath), libraryPath);
                // For each of the three vertices and every clip, the time-0 pose must match the
                // static import's stored vertex. Both bounds must agree within 1e-4.
                Check(Enumerable.Range(0, 3).All(vertex => moving.Clips.All(clip => Near(AnimatedVertex(moving, clip, 0f, vertex), frozen.Parts[0].Vertices[vertex * 6], frozen.Parts[0].Vertices[vertex * 6 + 1], frozen.Parts[0].Vertices[vertex * 6 + 2]))) && moving.Minimum.Zip(frozen.Minimum, (a, b) => Math.Abs(a - b) < 0.0001).All(v => v) && moving.Maximum.Zip(frozen.Maximum, (a, b) => Math.Abs(a - b) < 0.0001).All(v => v), $"rotated nonuniform mirrored {(mirrorTarget ? "parent and target" : "parent")} retain static rest geometry without a first-frame TRS jump");
            }

            using (var context = new Assimp.AssimpContext())
            {
                // Reimports the GLB through Assimp to build an FBX fixture with one controlled
                // clip.
                var extra = context.ImportFile(source, Assimp.PostProcessSteps.Triangulate);
                // Clearing and re-adding the first animation keeps only that one.
                var animation = extra.Animations[0]; extra.Animations.Clear(); extra.Animations.Add(animation);
                // Wraps the original hierarchy under a new root node named "ExportRoot".
                var originalRoot = extra.RootNode; extra.RootNode = new Assimp.Node("ExportRoot"); extra.RootNode.Children.Add(originalRoot);
                var rotation = animation.NodeAnimationChannels[0];
                rotation.RotationKeys.Clear();
                rotation.RotationKeys.Add(new Assimp.QuaternionKey(0, Quaternion.Identity, Assimp.AnimationInterpolation.Linear));
                // The rotation becomes two linear keys, from identity to 90 degrees about Z.
                rotation.RotationKeys.Add(new Assimp.QuaternionKey(2000, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(Math.PI / 2)), Assimp.AnimationInterpolation.Linear));
                // 2000 ticks at 1000 ticks per second gives the 2-second duration checked below.
                animation.DurationInTicks = 2000; animation.TicksPerSecond = 1000;
                string fbx = System.IO.Path.Combine(root, "animated-fan.fbx");
                Check(context.ExportFile(extra, fbx, "fbx"), "animated FBX fixture writes through the bundled exporter");
                var fbxAnimated = LoadImportedModel(ImportFixture(fbx, 1, 0, libraryPath), libraryPath);
                float right = (float)Math.Sqrt(0.5);
                // The 1 s landmark relative to (-3,1) is (-√0.5, √0.5). That is radius 1 at 135
                // degrees, halfway in angle between the 0 s offset (-1,0) and the (0,1) offset of
                // the GLB's 0.5 s pose.
                Check(fbxAnimated.Clips.Count == 1 && Math.Abs(fbxAnimated.Clips[0].Duration - 2f) < 0.0001 && Near(AnimatedVertex(fbxAnimated, fbxAnimated.Clips[0], 0f), -4f, 1f, 0f) && Near(AnimatedVertex(fbxAnimated, fbxAnimated.Clips[0], 1f), -3f - right, 1f + right, 0f), "binary FBX rigid animation retains its pivot, tick timing and interpolated quaternion landmark");
                var fbxScaled = LoadImportedModel(ImportFixture(fbx, 0, 0, libraryPath), libraryPath);
                // With options 0,0 the same landmark is expected at 0.01 times the 1,0 result.
                Check(Near(AnimatedVertex(fbxScaled, fbxScaled.Clips[0], 1f), (-3f - right) * 0.01f, (1f + right) * 0.01f, 0f), "FBX automatic centimeter units scale animation translations and mesh geometry together");
            }

            var bytes = File.ReadAllBytes(System.IO.Path.Combine(libraryPath, first.Id, "model.sptmesh"));
            int firstNode, firstClipHeader, firstRotationKey;
            using (var reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // Skips the 8-byte header. The next int32 is the part count, so the first part's
                // data starts at offset 12.
                reader.ReadBytes(8);
                int count = reader.ReadInt32();
                // Per part, the loop skips an int32, a length-prefixed block, 36 fixed bytes, four
                // length-prefixed texture blocks and 12 more bytes. It then skips eight 4-byte
                // values per vertex and 4 bytes per index.
                for (int part = 0; part < count; part++) { reader.ReadInt32(); reader.ReadBytes(reader.ReadInt32()); reader.ReadBytes(36); for (int texture = 0; texture < 4; texture++) reader.ReadBytes(reader.ReadInt32()); reader.ReadBytes(12); int vertices = reader.ReadInt32(), indices = reader.ReadInt32(); reader.ReadBytes(vertices * 8 * 4 + indices * 4); }
                int nodeCount = reader.ReadInt32();
                reader.ReadBytes(reader.ReadInt32());
                // firstNode is the start of the first node's 44-byte block, which follows that
                // node's length-prefixed name.
                firstNode = (int)reader.BaseStream.Position; reader.ReadBytes(44);
                for (int node = 1; node < nodeCount; node++) { reader.ReadBytes(reader.ReadInt32()); reader.ReadBytes(44); }
                reader.ReadInt32();
                reader.ReadBytes(reader.ReadInt32());
                // firstClipHeader points at the clip's leading float, read just after the clip
                // count and the clip's length-prefixed name.
                firstClipHeader = (int)reader.BaseStream.Position; reader.ReadSingle(); reader.ReadInt32(); reader.ReadInt32();
                // Each skipped record is one float plus three 3-float values when type is 2, or
                // plus one 3-float value otherwise. For example, three type-2 records skip 3 × 10
                // × 4 = 120 bytes.
                int channelCount = reader.ReadInt32(); if (channelCount > 0) { int type = reader.ReadInt32(); reader.ReadBytes(channelCount * (1 + 3 * (type == 2 ? 3 : 1)) * 4); }
                int rotationKeys = reader.ReadInt32(); reader.ReadInt32();
                firstRotationKey = (int)reader.BaseStream.Position;
                // With fewer than two rotation keys, firstRotationKey and the float after it would
                // not both lie inside key data.
                if (rotationKeys < 2) throw new InvalidDataException("Animation malformed-data fixture has no rotation keys.");
            }
            // Each call overwrites 4 bytes at one offset. Writing 9999 at offset 12 and 0 at the
            // first node's block must each make the import fail.
            Check(RawImportMustFail(12, BitConverter.GetBytes(9999), bytes, libraryPath) && RawImportMustFail(firstNode, BitConverter.GetBytes(0), bytes, libraryPath), "v4 validation rejects missing mesh nodes and cyclic/forward parent references");
            // Writing 0 into the float after the first rotation key's offset, NaN at that offset,
            // or 90000 as the clip's leading float must each be rejected.
            Check(RawImportMustFail(firstRotationKey + 4, BitConverter.GetBytes(0f), bytes, libraryPath) && RawImportMustFail(firstRotationKey, BitConverter.GetBytes(float.NaN), bytes, libraryPath) && RawImportMustFail(firstClipHeader, BitConverter.GetBytes(90000f), bytes, libraryPath), "v4 validation rejects unordered/nonfinite animation keys and oversized clip duration");
        }

        /// <summary>
        /// Compares each component separately with an absolute tolerance of 1e-4.
        /// </summary>
        private static bool Near(Vector3 actual, float x, float y, float z) { return Math.Abs(actual.X - x) < 0.0001 && Math.Abs(actual.Y - y) < 0.0001 && Math.Abs(actual.Z - z) < 0.0001; }

        /// <summary>
        /// Builds every node's world matrix for a clip time and transforms one part-0 vertex by its
        /// node's matrix. It is only meaningful for parts with NodeIndex of 0 or more.
        /// </summary>
        private static Vector3 AnimatedVertex(SPTVFXImportedModelData model, SPTVFXImportedModelData.Clip clip, float time, int vertex = 0)
        {
            var world = new Matrix4x4[model.Nodes.Count];
            for (int i = 0; i < model.Nodes.Count; i++)
            {
                var node = model.Nodes[i];
                // Cloning the rest arrays lets EvaluateTrack overwrite copies, so the stored node
                // values never change and repeated samples cannot accumulate.
                var position = (float[])node.Position.Clone();
                var rotation = (float[])node.Rotation.Clone();
                var scale = (float[])node.Scale.Clone();
                // A node without a channel keeps its rest position, rotation and scale.
                var channel = clip.Channels.FirstOrDefault(c => c.NodeIndex == i);
                if (channel != null)
                {
                    SPTVFXImportedModelData.EvaluateTrack(channel.PositionKeys, time, position, 3, false);
                    // The rotation track has four components and passes true, unlike the
                    // 3-component position and scale tracks.
                    SPTVFXImportedModelData.EvaluateTrack(channel.RotationKeys, time, rotation, 4, true);
                    SPTVFXImportedModelData.EvaluateTrack(channel.ScaleKeys, time, scale, 3, false);
                }
                // With System.Numerics row vectors, scale is applied first, then rotation, then
                // translation.
                world[i] = Matrix4x4.CreateScale(scale[0], scale[1], scale[2]) * Matrix4x4.CreateFromQuaternion(new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3])) * Matrix4x4.CreateTranslation(position[0], position[1], position[2]);
                // A parent's world matrix is used as already computed, so each parent index must
                // be lower than its child's.
                if (node.Parent >= 0) world[i] *= world[node.Parent];
            }
            var part = model.Parts[0];
            // Reads three coordinates at a stride of 6 floats and transforms them by the world
            // matrix of the part's node.
            return Vector3.Transform(new Vector3(part.Vertices[vertex * 6], part.Vertices[vertex * 6 + 1], part.Vertices[vertex * 6 + 2]), world[part.NodeIndex]);
        }
    }
}
