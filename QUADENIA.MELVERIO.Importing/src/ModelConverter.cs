/*
 * Turns a model file read through Assimp into a binary model-library mesh file or a motion-only
 * file. Convert builds one basis matrix from the unit, scale and up-axis options plus an X mirror,
 * collects animation nodes and clips, and walks the node tree to emit one part per triangle mesh
 * with material, skin and morph data. It then binds the prepared morph tracks to those parts,
 * writes the file and reads it back to validate it. For .glb sources the JSON chunk also supplies
 * node indices, rest pose, skins, morph targets and sampler data. Animation preparation must
 * precede the geometry walk, which must precede morph binding.
 */
using Assimp;
using Assimp.Configs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace QUADENIA.MELVERIO.Importing
{
    /// <summary>
    /// Converts an Assimp scene into the model-library asset. A model-local
    /// sampled animation format, without changing Assimp's visual data.
    /// </summary>
    internal sealed class ModelConverter
    {
        /// <summary>
        /// Records which source node and mesh produced an emitted part. The partSources list holds
        /// one entry per entry in parts, at the same index, so morph binding can find the parts
        /// that belong to a node or mesh.
        /// </summary>
        private sealed class PartSource
        {
            internal Node Node;
            internal Mesh Mesh;
        }

        /// <summary>
        /// Animation nodes in depth-first order. A node's index is its position here, and every
        /// Parent value points to an earlier entry or is -1 for a root.
        /// </summary>
        private readonly List<SPTVFXImportedModelData.Node> nodes = new List<SPTVFXImportedModelData.Node>();
        private readonly List<SPTVFXImportedModelData.Clip> clips = new List<SPTVFXImportedModelData.Clip>();
        /// <summary>
        /// Maps each Assimp node visited by CollectNodes to its index in nodes. Visit, skin reading
        /// and channel mapping all look nodes up here, so it must cover the whole tree before they
        /// run.
        /// </summary>
        private readonly Dictionary<Node, int> nodeIndices = new Dictionary<Node, int>();
        /// <summary>
        /// Rest-pose TRS values read straight from GLB nodes that carry translation/rotation/scale
        /// fields. CollectNodes uses them in place of its own decomposition.
        /// </summary>
        private readonly Dictionary<Node, SPTVFXImportedModelData.Node> authoredBind = new Dictionary<Node, SPTVFXImportedModelData.Node>();
        /// <summary>
        /// Maps each parsed node to its index in the GLB JSON "nodes" array, as recovered by the
        /// structural match in ReadGlbBindTransforms. A synthetic Assimp root has no entry.
        /// </summary>
        private readonly Dictionary<Node, int> glbNodeIndices = new Dictionary<Node, int>();
        /// <summary>
        /// Filled only through Warn, which keeps at most 100 distinct messages.
        /// </summary>
        private readonly List<string> warnings = new List<string>();
        private readonly List<SPTVFXImportedModelData.Part> parts = new List<SPTVFXImportedModelData.Part>();
        /// <summary>
        /// Ordinal set of part names already issued by UniqueName, so two labels differing only in
        /// case both stay as they are.
        /// </summary>
        private readonly HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<PartSource> partSources = new List<PartSource>();
        /// <summary>
        /// Morph weight tracks prepared per clip before any part exists. They are keyed by the clip
        /// object and turned into MorphChannels by BindMorphChannelsToParts after Visit.
        /// </summary>
        private readonly Dictionary<SPTVFXImportedModelData.Clip, List<PendingMorph>> pendingMorphs = new Dictionary<SPTVFXImportedModelData.Clip, List<PendingMorph>>();
        /// <summary>
        /// inverseBasis undoes basis for conjugating node, bind and skin matrices. orientation is
        /// basis with its uniform scale divided out, used for directions such as rotation axes,
        /// normals and tangents.
        /// </summary>
        private Matrix4x4 inverseBasis, orientation;
        private JObject glbDocument;
        /// <summary>
        /// A morph weight track waiting for its part. A null Node or Mesh matches any part in
        /// binding, and Components is the number of weights per key, which must equal the part's
        /// morph target count.
        /// </summary>
        private sealed class PendingMorph
        {
            internal Node Node;
            internal Mesh Mesh;
            internal SPTVFXImportedModelData.Track Track;
            internal int Components;
        }

        private readonly ModelImportOptions options;
        private readonly string output;
        /// <summary>
        /// Running totals across all parts, kept as long so the sums cannot overflow before the
        /// limit checks in AddMesh compare them.
        /// </summary>
        private long vertexCount, indexCount;
        /// <summary>
        /// Counts every node visited by Visit against its 100,000-node limit.
        /// </summary>
        private int nodeCount;
        private Scene scene;
        private ModelTextures textures;
        private Matrix4x4 basis;
        private bool hasDeformations;
        private GlbAccessors glbAccessors;
        private FbxMorphMetadata fbxMorphs;
        /// <summary>
        /// Running totals across parts for the deformation float budget (16 million) and the skin
        /// influence budget (8 million).
        /// </summary>
        private int deformationFloats, skinInfluences;

        internal ModelConverter(ModelImportOptions options, string output)
        {
            this.options = options;
            this.output = output;
        }

        #region Scene conversion

        /// <summary>
        /// Runs the full mesh import. The scene is read first, then basis is computed, since
        /// PrepareAnimations and every later conversion use it.
        /// </summary>
        internal ModelImportResult Convert()
        {
            Program.Progress(0.03f, "Reading " + Path.GetFileName(options.SourcePath) + "…");
            using (AssimpContext importer = new AssimpContext())
            using (LocalModelFiles files = new LocalModelFiles(options.SourcePath, options.PackageDirectory))
            {
                ReadScene(importer, files);
                // Units 2 gives centimetres and 3 gives millimetres; any other value keeps 1. For
                // example, Scale 2 with Units 2 gives a factor of 0.02.
                float unit = options.Units == 2 ? 0.01f : options.Units == 3 ? 0.001f : 1f;
                // Row-vector matrices apply left to right: uniform scale, then a -90° turn about X
                // when UpAxis is 2 (bringing Z-up sources to Y-up), then the X mirror. The mirror
                // gives basis a negative determinant, which is why AddMesh usually reverses
                // triangle winding and rotation axes are negated.
                basis = Matrix4x4.CreateScale(options.Scale * unit) *
                    (options.UpAxis == 2 ? Matrix4x4.CreateRotationX(-(float)Math.PI / 2f) : Matrix4x4.Identity) *
                    Matrix4x4.CreateScale(-1, 1, 1);
                // Must run before Visit, because Visit decides from nodes.Count whether to bake
                // world transforms and reads nodeIndices for each part's node.
                PrepareAnimations();
                textures = new ModelTextures(scene, options, output, Warn);
                Program.Progress(0.2f, "Preparing geometry and materials…");
                // The root starts with an identity parent transform and an empty name path.
                Visit(scene.RootNode, Matrix4x4.Identity, "", 0);
                // Needs the finished parts and partSources, so it can only run after Visit. It may
                // also remove clips that end up with no channels.
                BindMorphChannelsToParts();
                // Checked after morph binding, so a file whose meshes hold only points or lines
                // fails here rather than writing an empty asset.
                if (parts.Count == 0) throw new InvalidDataException("This file contains no triangle meshes.");
                Program.Progress(0.9f, "Writing model library asset…");
                WriteMesh(Path.Combine(output, "model.sptmesh"));
                // Reading the written file back lets SPTVFXImportedModelData.Read reject a
                // malformed result, and it supplies the bounds and the skin and morph counts for
                // the result.
                using (FileStream validate = File.OpenRead(Path.Combine(output, "model.sptmesh")))
                {
                    SPTVFXImportedModelData data = SPTVFXImportedModelData.Read(validate);
                    return new ModelImportResult
                    {
                        Name = options.Name,
                        Parts = parts.Count,
                        Vertices = (int)vertexCount,
                        Triangles = (int)indexCount / 3,
                        Animations = clips.Count,
                        Minimum = data.Minimum,
                        Maximum = data.Maximum,
                        Warnings = warnings.ToArray(),
                        SkinnedParts = data.Parts.Count(p => p.Skin != null),
                        MorphTargets = data.Parts.Sum(p => p.MorphTargets.Count)
                    };
                }
            }
        }

        /// <summary>
        /// Reports per-material texture resolution without converting any geometry or writing
        /// files. Meshes that contain triangles are grouped by material index, each mesh's maps are
        /// resolved, and one summary is produced per texture channel.
        /// </summary>
        internal ModelImportInspection Inspect()
        {
            using (AssimpContext importer = new AssimpContext())
            using (LocalModelFiles files = new LocalModelFiles(options.SourcePath, options.PackageDirectory))
            {
                ReadScene(importer, files);
                MaterialTextureResolver resolver = new MaterialTextureResolver(scene, options, Warn);
                ModelImportInspection inspection = new ModelImportInspection();
                inspection.SourcePath = options.SourcePath;
                inspection.PackageDirectory = options.PackageDirectory;
                // Only meshes with at least one triangle count, and groups come out in ascending
                // material index.
                foreach (IGrouping<int, Mesh> group in scene.Meshes.Where(m => m.Faces.Any(f => f.IndexCount == 3)).GroupBy(m => m.MaterialIndex).OrderBy(g => g.Key))
                {
                    // Meshes whose material index is out of range are left out of the report.
                    if (group.Key < 0 || group.Key >= scene.MaterialCount) continue;
                    Material material = scene.Materials[group.Key];
                    UnboundModelTextures.Maps[] resolved = group.Select(mesh => resolver.Resolve(mesh, material, group.Key, true)).ToArray();
                    ModelImportMaterialInspection item = new ModelImportMaterialInspection { MaterialIndex = group.Key, Name = material.Name, Parts = group.Count() };
                    foreach (string channel in MaterialTextureResolver.Channels)
                    {
                        ModelImportTextureInspection[] candidates = resolved.Select(p => p.Inspection[channel]).ToArray();
                        // Collects the distinct resolved paths across the group's meshes, ignoring
                        // case. A single distinct path means every mesh agrees on the map.
                        string[] paths = candidates.Select(c => c.ResolvedPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        // When meshes disagree, ResolvedPath stays null and the status tells
                        // whether every mesh found some path. For example, meshes resolving to A,
                        // B and nothing give "Partially assigned by UV tile". The candidate list
                        // is capped at 64 entries.
                        item.Textures.Add(new ModelImportTextureInspection
                        {
                            Channel = channel,
                            ResolvedPath = paths.Length == 1 ? paths[0] : null,
                            Status = paths.Length == 1 ? candidates[0].Status : paths.All(p => p != null) ? "Assigned by UV tile" : "Partially assigned by UV tile",
                            Candidates = candidates.SelectMany(c => c.Candidates).Distinct(StringComparer.OrdinalIgnoreCase).Take(64).ToArray()
                        });
                    }
                    inspection.Materials.Add(item);
                }
                inspection.Warnings = warnings.ToArray();
                return inspection;
            }
        }

        /// <summary>
        /// Imports only skeletal motion into animation.sptmotion. The scene may have no meshes, and
        /// morph weight tracks are dropped along with clips that have no transform channels.
        /// </summary>
        internal ModelImportResult ConvertMotion()
        {
            using (AssimpContext importer = new AssimpContext())
            using (LocalModelFiles files = new LocalModelFiles(options.SourcePath, options.PackageDirectory))
            {
                // motionOnly lets ReadScene accept a scene with no meshes.
                ReadScene(importer, files, true);
                // Uses the same unit factor and basis as Convert, so motion imported on its own
                // matches the node space of a mesh import made with the same options.
                float unit = options.Units == 2 ? 0.01f : options.Units == 3 ? 0.001f : 1f;
                basis = Matrix4x4.CreateScale(options.Scale * unit) *
                    (options.UpAxis == 2 ? Matrix4x4.CreateRotationX(-(float)Math.PI / 2f) : Matrix4x4.Identity) *
                    Matrix4x4.CreateScale(-1, 1, 1);
                PrepareAnimations();
                // Clips holding only morph channels have nothing to write in this format, so they
                // are removed before the emptiness check.
                clips.RemoveAll(c => c.Channels.Count == 0);
                if (clips.Count == 0) throw new InvalidDataException("No usable skeletal animation was found. " + string.Join(" ", warnings));
                string file = Path.Combine(output, "animation.sptmotion");
                using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
                {
                    writer.Write(0x4D545053); // SPTM
                    writer.Write(1);
                    WriteAnimations(writer);
                }
                // The written file is read back, so a malformed motion file throws here instead of
                // being returned as a success.
                using (FileStream validate = File.OpenRead(file)) SPTVFXImportedModelData.ReadMotion(validate);
                return new ModelImportResult { Name = options.Name, Animations = clips.Count, Warnings = warnings.ToArray() };
            }
        }

        /// <summary>
        /// Imports the scene through the package-aware file system and rejects scenes that are
        /// empty or too large. Unsupported content (vertex-cache animation, cameras, lights) only
        /// adds warnings.
        /// </summary>
        private void ReadScene(AssimpContext importer, LocalModelFiles files, bool motionOnly = false)
        {
            importer.SetIOSystem(files);
            // The FBX up-direction flag is turned on whenever UpAxis is not 0.
            importer.SetConfig(new BooleanPropertyConfig("IMPORT_FBX_IGNORE_UP_DIRECTION", options.UpAxis != 0));
            // Triangulation and primitive sorting keep triangles apart from points and lines,
            // which AddMesh then skips. Smooth normals are generated where they are missing, and
            // UV transforms are baked into coordinates.
            PostProcessSteps steps = PostProcessSteps.Triangulate | PostProcessSteps.GenerateSmoothNormals |
                PostProcessSteps.SortByPrimitiveType | PostProcessSteps.TransformUVCoords;
            // ValidateDataStructure is added for every extension except .glb.
            if (!Path.GetExtension(options.SourcePath).Equals(".glb", StringComparison.OrdinalIgnoreCase))
                steps |= PostProcessSteps.ValidateDataStructure;
            if (options.RecalculateNormals) steps |= PostProcessSteps.ForceGenerateNormals;
            if (options.Units == 0)
                // Assimp's normal global-scale step may depend on an implicit unit setting in model
                // metadata. FBX defines centimetres, so scale explicitly in this case.
                steps |= PostProcessSteps.GlobalScale;
            scene = importer.ImportFile(options.SourcePath, steps);
            // A full import needs at least one mesh; a motion-only import just needs a root node.
            if (scene == null || scene.RootNode == null || (!motionOnly && !scene.HasMeshes)) throw new InvalidDataException("This file contains no mesh geometry.");
            // Matches the 512-part limit that AddMesh enforces, so an oversized file fails before
            // any conversion work.
            if (scene.MeshCount > 512) throw new InvalidDataException("This model exceeds the 512 mesh-material part limit.");
            if (scene.Animations.Any(a => a.MeshAnimationChannelCount > 0))
                Warn("Discrete vertex-cache animation is not supported and was not imported. Export skeletal or morph-target animation instead.");
            if (scene.HasCameras || scene.HasLights) Warn("Source cameras and lights are not imported; add scene lights in the level editor.");
        }
        #endregion

        #region Animation

        /// <summary>
        /// Builds transform channels for one GLB animation straight from its JSON samplers, so
        /// exact key data and cubic tangents are kept. Weight channels are skipped here and handled
        /// by PrepareMorphChannels, and each node/path pair may appear only once.
        /// </summary>
        private IEnumerable<SPTVFXImportedModelData.Channel> PrepareGlbTransformChannels(int animationIndex)
        {
            JToken source = GlbAccessors.Element(glbDocument["animations"], animationIndex, "animation");
            Dictionary<int, SPTVFXImportedModelData.Channel> channels = new Dictionary<int, SPTVFXImportedModelData.Channel>();
            HashSet<string> targeted = new HashSet<string>();
            // Turns GLB node indices into animation node indices by joining glbNodeIndices with
            // nodeIndices, since both were built from the same parsed tree.
            Dictionary<int, int> imported = glbNodeIndices.ToDictionary(p => p.Value, p => nodeIndices[p.Key]);
            foreach (JToken channel in (JArray)source["channels"])
            {
                string path = (string)channel["target"]?["path"];
                if (path == "weights") continue;
                if (path != "translation" && path != "rotation" && path != "scale") throw new InvalidDataException("Unsupported GLB animation target.");
                int sourceNode = (int?)channel["target"]?["node"] ?? -1;
                if (!imported.TryGetValue(sourceNode, out int nodeIndex) || !targeted.Add(sourceNode + ":" + path))
                    throw new InvalidDataException("Missing or repeated GLB animation target.");
                if (!channels.TryGetValue(nodeIndex, out SPTVFXImportedModelData.Channel item))
                {
                    item = new SPTVFXImportedModelData.Channel { NodeIndex = nodeIndex };
                    channels.Add(nodeIndex, item);
                }
                JToken sampler = GlbAccessors.Element(source["samplers"], (int)channel["sampler"], "animation sampler");
                // Rotations are four-component quaternions; translation and scale are
                // three-component vectors.
                int components = path == "rotation" ? 4 : 3;
                float[] times = Accessors.Read((int)sampler["input"], 1), values = Accessors.Read((int)sampler["output"], components);
                string interpolation = (string)sampler["interpolation"] ?? "LINEAR";
                // LINEAR maps to 0, STEP to 1 and CUBICSPLINE to 2, and any other name fails. A
                // missing name defaults to LINEAR. Cubic samplers store three values per key
                // (in-tangent, value, out-tangent), hence a stride of 3.
                int runtime = interpolation == "LINEAR" ? 0 : interpolation == "STEP" ? 1 : interpolation == "CUBICSPLINE" ? 2 : -1;
                int stride = runtime == 2 ? 3 : 1;
                // The output length must be exactly keys × components × stride. For example, 10
                // cubic rotation keys need 10 × 4 × 3 = 120 floats.
                if (runtime < 0 || times.Length < 1 || times.Length > 100000 || values.Length != (long)times.Length * components * stride)
                    throw new InvalidDataException("Invalid GLB animation sampler dimensions or interpolation.");
                var track = new SPTVFXImportedModelData.Track { Times = (float[])times.Clone(), Interpolation = runtime, Values = new float[times.Length * components] };
                if (runtime == 2) { track.InTangents = new float[track.Values.Length]; track.OutTangents = new float[track.Values.Length]; }
                // Converts one key into the scene basis. Translations go through basis and scales
                // get the Z-up axis swap. A rotation's vector part is mapped through orientation
                // and negated because the X mirror flips handedness, while W is copied unchanged.
                void Copy(int sourceOffset, float[] destination, int key)
                {
                    Vector3 value = new Vector3(values[sourceOffset], values[sourceOffset + 1], values[sourceOffset + 2]);
                    value = path == "translation" ? Vector3.TransformNormal(value, basis) : path == "scale" ? ConvertScale(value) : -Vector3.TransformNormal(value, orientation);
                    int at = key * components;
                    destination[at] = value.X; destination[at + 1] = value.Y; destination[at + 2] = value.Z;
                    if (components == 4) destination[at + 3] = values[sourceOffset + 3];
                }
                for (int key = 0; key < times.Length; key++)
                {
                    // Key times must be finite, within ±86,400 seconds and strictly increasing.
                    if (!Finite(times[key]) || Math.Abs(times[key]) > 86400f || (key > 0 && times[key] <= times[key - 1]))
                        throw new InvalidDataException("Invalid or unordered GLB animation times.");
                    // Finds the key's first source float. For cubic samplers the value starts one
                    // component block later, the in-tangent at the block start and the out-tangent
                    // two blocks later. For example, rotation key 2 has at = 24, value 28–31,
                    // in-tangent 24–27 and out-tangent 32–35.
                    int at = key * components * stride;
                    Copy(at + (runtime == 2 ? components : 0), track.Values, key);
                    if (runtime == 2)
                    {
                        Copy(at, track.InTangents, key);
                        Copy(at + components * 2, track.OutTangents, key);
                    }
                }
                if (path == "translation") item.PositionKeys = track;
                else if (path == "rotation") item.RotationKeys = track;
                else item.ScaleKeys = track;
            }
            return channels.Values;
        }

        /// <summary>
        /// Collects the animation node hierarchy and converts each source clip into seconds-based
        /// tracks rebased to start at 0. A failing clip is only warned about, but a hierarchy
        /// failure is fatal when skins or morphs depend on it.
        /// </summary>
        private void PrepareAnimations()
        {
            // Bones or morph attachments on any mesh require the node hierarchy even if the file
            // has no animation clips.
            hasDeformations = scene.Meshes.Any(m => m.HasBones || m.MeshAnimationAttachmentCount > 0);
            // With nothing to animate or deform, nodes stays empty, and Visit then bakes each
            // node's world transform into the vertices.
            if (!scene.HasAnimations && !hasDeformations) return;
            if (scene.AnimationCount > 64) throw new InvalidDataException("The model exceeds the 64 animation clip limit.");
            // inverseBasis must exist before CollectNodes and skin reading conjugate matrices with
            // it.
            Matrix4x4.Invert(basis, out inverseBasis);
            // AssimpNet's importer transposes its row-vector matrices to the convention
            // represented here. Preserve scale/mirroring, keep only the basis rotation.
            orientation = Matrix4x4.CreateScale(1f / basis.GetScaleLength()) * basis;
            try
            {
                // GLB source bind transforms are the asset's explicit rest pose (including
                // skinned character objects whose mesh node is excluded by Assimp).
                ReadGlbBindTransforms();
                // Runs after ReadGlbBindTransforms so authored GLB rest poses are already in
                // authoredBind when each node is collected.
                CollectNodes(scene.RootNode, -1, 0);
            }
            catch (InvalidDataException error)
            {
                // Skins and morphs need node indices, so a bad hierarchy cannot fall back to a
                // static model in that case.
                if (hasDeformations) throw new InvalidDataException("The model's skin/morph hierarchy cannot be imported: " + error.Message, error);
                // Clearing both collections makes the import behave as if the file had no
                // animation, and later parts keep baked world transforms.
                nodes.Clear();
                nodeIndices.Clear();
                Warn("Animation was not imported: " + error.Message + " The model keeps its static rest pose.");
                return;
            }
            // FBX morph metadata is loaded only for non-GLB files with morph attachments.
            // ReadAssimpMorphs and the non-GLB branch of PrepareMorphChannels use it under those
            // same conditions.
            if (glbDocument == null && scene.Meshes.Any(m => m.MeshAnimationAttachmentCount > 0))
                fbxMorphs = FbxMorphMetadata.Read(options.SourcePath, options.Units == 0);
            // Groups nodes by their raw, unsanitised names so a target name shared by several
            // nodes can be detected as ambiguous.
            Dictionary<string, Node[]> byName = nodeIndices.Keys.GroupBy(n => n.Name ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            HashSet<string> clipNames = new HashSet<string>(StringComparer.Ordinal);
            // Key count summed over every accepted clip, checked against the one-million limit.
            int keyTotal = 0;
            for (int clipIndex = 0; clipIndex < scene.AnimationCount; clipIndex++)
            {
                Animation source = scene.Animations[clipIndex];
                try
                {
                    double ticks = source.TicksPerSecond;
                    if (double.IsNaN(ticks) || double.IsInfinity(ticks) || ticks < 0) throw new InvalidDataException("Invalid source animation time scale.");
                    // A time scale of zero means the source gave none, and 25 ticks per second is
                    // assumed.
                    if (ticks == 0)
                    {
                        ticks = 25d;
                        Warn("The source omits animation timing; 25 frames per second was used. Verify playback speed against the original.");
                    }
                    // The fallback number comes from the clips accepted so far, not from the
                    // source index, so skipped clips leave no gaps.
                    SPTVFXImportedModelData.Clip clip = new SPTVFXImportedModelData.Clip
                    {
                        Name = AnimationName(source.Name, "Animation " + (clips.Count + 1)),
                    };
                    string baseName = clip.Name;
                    // Repeated names get " (2)", " (3)" and so on after the base cut to at most
                    // 100 characters. For example, a second "Walk" becomes "Walk (2)".
                    for (int duplicate = 2; !clipNames.Add(clip.Name); duplicate++) clip.Name = AnimationName(baseName, "Animation").Substring(0, Math.Min(baseName.Length, 100)) + " (" + duplicate + ")";
                    // Tracks animation node indices already given a channel in this clip.
                    HashSet<int> mapped = new HashSet<int>();
                    if (glbDocument != null)
                        clip.Channels.AddRange(PrepareGlbTransformChannels(clipIndex));
                    else foreach (NodeAnimationChannel channel in source.NodeAnimationChannels)
                        {
                            // Animation targets use FBX's unsanitised node names. Distinct named
                            // nodes may share that target name, so ambiguous references are not
                            // guessed. Stop transforms on both named nodes if motion is required.
                            if (!byName.TryGetValue(channel.NodeName ?? "", out Node[] targets) || targets.Length != 1)
                                throw new InvalidDataException("Animation target '" + channel.NodeName + "' is missing or has duplicate node names.");
                            int targetIndex = nodeIndices[targets[0]];
                            if (!mapped.Add(targetIndex)) throw new InvalidDataException("Several channels target the same animation node.");
                            SPTVFXImportedModelData.Channel item = new SPTVFXImportedModelData.Channel
                            {
                                NodeIndex = targetIndex,
                                PositionKeys = ConvertVectorTrack(channel.PositionKeys, ticks, false),
                                RotationKeys = ConvertRotationTrack(channel.RotationKeys, ticks),
                                ScaleKeys = ConvertVectorTrack(channel.ScalingKeys, ticks, true)
                            };
                            // Channels with no keys in any of the three tracks are left out.
                            if (item.PositionKeys != null || item.RotationKeys != null || item.ScaleKeys != null) clip.Channels.Add(item);
                        }
                    List<PendingMorph> morphs = PrepareMorphChannels(source, clipIndex, ticks);
                    // A clip with neither transform nor morph channels is dropped without a
                    // warning and never gets a pendingMorphs entry.
                    if (clip.Channels.Count + morphs.Count == 0) continue;
                    // Distinct is applied because GLB transform channels share one Track object
                    // per path, and each track must be shifted only once below.
                    SPTVFXImportedModelData.Track[] tracks = clip.Channels.SelectMany(c => new[] { c.PositionKeys, c.RotationKeys, c.ScaleKeys })
                        .Concat(morphs.Select(m => m.Track)).Where(t => t != null).Distinct().ToArray();
                    // FBX source objects can contain an unrelated constant draw/drag transform.
                    // If a clip has at least one moving curve, preserve every sampled value but
                    // do not let that object's constant channels extend the clip's timeline.
                    SPTVFXImportedModelData.Track[] timed = glbDocument != null ? tracks : tracks.Where(t => t.Times.Length > 1).ToArray();
                    if (timed.Length == 0) timed = tracks;
                    float first = timed.Min(t => t.Times[0]);
                    float last = timed.Max(t => t.Times[t.Times.Length - 1]);
                    if (glbDocument == null)
                    {
                        // FBX clips also span the source's own duration and always start at or
                        // before 0. For example, curves from 0.5 to 2 seconds with 72 ticks at 24
                        // per second give first 0 and last 3, so the duration is 3.
                        double sourceLast = source.DurationInTicks / ticks;
                        if (double.IsNaN(sourceLast) || double.IsInfinity(sourceLast) || sourceLast < 0 || sourceLast > 86400)
                            throw new InvalidDataException("Invalid FBX clip duration.");
                        first = Math.Min(0, first);
                        last = Math.Max(last, (float)sourceLast);
                    }
                    // The 1e-6 floor keeps a clip whose keys share a single time from getting a
                    // zero duration.
                    clip.Duration = Math.Max(1e-6f, last - first);
                    if (clip.Duration > 86400f) throw new InvalidDataException("Animation clips may not exceed 24 hours.");
                    foreach (SPTVFXImportedModelData.Track track in tracks)
                    {
                        // Times are rebased so the clip starts at 0. Single-key tracks are also
                        // clamped into the clip, so a constant key at 100 s in a 3 s clip sits at
                        // 3 s.
                        if (track.Times.Length == 1) track.Times[0] = Math.Max(0, Math.Min(clip.Duration, track.Times[0] - first));
                        else for (int k = 0; k < track.Times.Length; k++) track.Times[k] -= first;
                        keyTotal += track.Times.Length;
                    }
                    if (keyTotal > 1000000) throw new InvalidDataException("The model exceeds one million animation keys.");
                    // The morph list is stored even when empty, so BindMorphChannelsToParts visits
                    // every accepted clip.
                    pendingMorphs.Add(clip, morphs);
                    clips.Add(clip);
                }
                catch (InvalidDataException error)
                {
                    // Exceptions from channel mapping, track conversion or duration checks skip
                    // only this clip.
                    Warn("Clip '" + source.Name + "' was not imported: " + error.Message);
                }
            }
            // Without clips or deformations the node hierarchy serves no purpose, so parts are
            // baked static and no animation data is written.
            if (clips.Count == 0 && !hasDeformations)
            {
                nodes.Clear();
                nodeIndices.Clear();
            }
        }

        /// <summary>
        /// Appends one animation node per scene node in depth-first order. Each is given its local
        /// transform in the converted basis, and nodes whose transform is singular or sheared are
        /// rejected.
        /// </summary>
        private void CollectNodes(Node source, int parent, int depth)
        {
            if (depth > 128 || nodes.Count >= 2048) throw new InvalidDataException("Animated models support at most 2048 nodes and 128 hierarchy levels.");
            // Column-vector node transforms are expressed in the converted basis:
            // inverse(basis) * transpose(assimp transform) * basis.
            Matrix4x4 local = inverseBasis * Matrix4x4.Transpose(source.Transform) * basis;
            if (!Matrix4x4.Decompose(local, out Vector3 scale, out Quaternion rotation, out Vector3 position) ||
                scale.X == 0 || scale.Y == 0 || scale.Z == 0)
                throw new InvalidDataException("An animated node has a singular bind transform.");
            // Rebuilding the matrix from its decomposition and comparing it with the original
            // detects shear, which position/rotation/scale cannot hold.
            Matrix4x4 rebuilt = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) * Matrix4x4.CreateTranslation(position);
            if (!Approximately(local, rebuilt)) throw new InvalidDataException("Animated node shear cannot be represented by position, rotation and scale.");
            // The index is assigned before recursing, so every parent precedes its children in
            // nodes.
            int index = nodes.Count;
            nodeIndices.Add(source, index);
            // An authored GLB TRS rest pose wins over the decomposed matrix. Matrix-defined GLB
            // nodes and all non-GLB nodes use the decomposition.
            if (!authoredBind.TryGetValue(source, out SPTVFXImportedModelData.Node bind))
                bind = new SPTVFXImportedModelData.Node { Position = Array(position), Rotation = Array(Quaternion.Normalize(rotation)), Scale = Array(scale) };
            // Name and parent are set even on authored entries, which ReadGlbBindTransforms leaves
            // without them.
            bind.Name = AnimationName(source.Name, "Object");
            bind.Parent = parent;
            nodes.Add(bind);
            foreach (Node child in source.Children) CollectNodes(child, index, depth + 1);
        }

        /// <summary>
        /// Converts Assimp vector keys into seconds and into the scene basis, returning null when
        /// there are no keys. For example, tick 48 at 24 ticks per second becomes 2 seconds.
        /// </summary>
        private SPTVFXImportedModelData.Track ConvertVectorTrack(List<VectorKey> keys, double ticks, bool scale)
        {
            if (keys.Count == 0) return null;
            // Positions go through basis without its translation row; scales only get the Z-up
            // axis swap.
            float[][] values = keys.Select(k => Array(scale ? ConvertScale(k.Value) : Vector3.TransformNormal(k.Value, basis))).ToArray();
            return ConvertTrack(keys.Select(k => k.Time / ticks).ToArray(), values, keys.Select(k => k.Interpolation).ToArray());
        }

        /// <summary>
        /// Converts quaternion keys like PrepareGlbTransformChannels does: the vector part is
        /// mapped through orientation and negated for the mirror, and W is kept.
        /// </summary>
        private SPTVFXImportedModelData.Track ConvertRotationTrack(List<QuaternionKey> keys, double ticks)
        {
            if (keys.Count == 0) return null;
            float[][] values = keys.Select(k =>
            {
                // Translate the quaternion consistently with the direction changes in Transform().
                Vector3 axis = -Vector3.TransformNormal(new Vector3(k.Value.X, k.Value.Y, k.Value.Z), orientation);
                return new[] { axis.X, axis.Y, axis.Z, k.Value.W };
            }).ToArray();
            return ConvertTrack(keys.Select(k => k.Time / ticks).ToArray(), values, keys.Select(k => k.Interpolation).ToArray());
        }

        private Vector3 ConvertScale(Vector3 value)
        {
            // Z-up sources are rotated into the Y-up basis, so their Y and Z scale axes swap.
            if (options.UpAxis != 2) return value;
            return new Vector3(value.X, value.Z, value.Y);
        }

        /// <summary>
        /// Reads the parser's original node TRS values without changing its geometry or
        /// hierarchy. GLB names may be duplicated while remaining tree siblings, whereas
        /// Assimp's byte-name animation targets are intentionally skipped when ambiguous.
        /// The source node indices are restored here from this structural match.
        /// </summary>
        private void ReadGlbBindTransforms()
        {
            // For non-GLB sources glbDocument stays null, which sends every later step down the
            // Assimp-only branches.
            if (!Path.GetExtension(options.SourcePath).Equals(".glb", StringComparison.OrdinalIgnoreCase)) return;
            JObject document;
            using (BinaryReader binary = new BinaryReader(File.OpenRead(options.SourcePath)))
            {
                // Besides the magic and version checks, the total length field is read and
                // ignored. The first chunk must then have the expected type and a length from 2
                // bytes to 16 MiB.
                if (binary.ReadUInt32() != 0x46546C67 || binary.ReadInt32() != 2) throw new InvalidDataException("Unsupported animated GLB header.");
                binary.ReadInt32();
                int length = binary.ReadInt32();
                if (binary.ReadUInt32() != 0x4E4F534A || length < 2 || length > 16 * 1024 * 1024)
                    throw new InvalidDataException("Animated GLB scene metadata exceeds the supported bound.");
                // The chunk bytes are decoded as UTF-8 JSON with nesting capped at 160 levels.
                using (JsonTextReader json = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(binary.ReadBytes(length)))) { MaxDepth = 160 })
                    document = JObject.Load(json);
            }
            glbDocument = document;
            // The root list comes from the scene named by "scene", or from scene 0 when that field
            // is absent.
            JArray sourceNodes = document["nodes"] as JArray, roots = document["scenes"]?[(int?)document["scene"] ?? 0]?["nodes"] as JArray;
            if (sourceNodes == null || roots == null) throw new InvalidDataException("Animated GLB has no source node hierarchy.");
            int count = 0;
            HashSet<int> visited = new HashSet<int>();
            // Pairs each parsed node with its GLB index, matching children by position. Any index
            // out of range or seen twice, a depth over 128 or more than 2048 nodes fails the whole
            // match.
            void Match(Node parsed, int index, int depth)
            {
                if (index < 0 || index >= sourceNodes.Count || depth > 128 || ++count > 2048 || !visited.Add(index)) throw new InvalidDataException("Invalid animated GLB hierarchy.");
                JToken source = sourceNodes[index];
                // A missing field yields the glTF default; a field with the wrong length or any
                // non-finite value fails.
                float[] Values(string field, float[] defaults)
                {
                    if (source[field] == null) return defaults;
                    float[] value = source[field].ToObject<float[]>();
                    if (value.Length != defaults.Length || value.Any(v => !Finite(v))) throw new InvalidDataException("Invalid GLB node " + field + ".");
                    return value;
                }
                glbNodeIndices.Add(parsed, index);
                if (source["matrix"] == null)
                {
                    float[] t = Values("translation", new[] { 0f, 0f, 0f }), sc = Values("scale", new[] { 1f, 1f, 1f }), r = Values("rotation", new[] { 0f, 0f, 0f, 1f });
                    Quaternion q = new Quaternion(r[0], r[1], r[2], r[3]);
                    // The rotation must be unit length, within 0.002 on its squared length.
                    if (Math.Abs(q.LengthSquared() - 1) > .002f) throw new InvalidDataException("Invalid GLB node rotation.");
                    // The same axis conversion as rotation keys, so rest poses and animated
                    // rotations live in one space.
                    Vector3 axis = -Vector3.TransformNormal(new Vector3(r[0], r[1], r[2]), orientation);
                    authoredBind.Add(parsed, new SPTVFXImportedModelData.Node
                    {
                        Position = Array(Vector3.TransformNormal(new Vector3(t[0], t[1], t[2]), basis)),
                        Rotation = new[] { axis.X, axis.Y, axis.Z, r[3] },
                        Scale = Array(ConvertScale(new Vector3(sc[0], sc[1], sc[2])))
                    });
                }
                JArray children = source["children"] as JArray;
                // The parsed node must have exactly as many children as the JSON node, which
                // guards the position-based pairing of children below.
                if ((children?.Count ?? 0) != parsed.ChildCount) throw new InvalidDataException("The parsed GLB hierarchy does not match its authored animation nodes.");
                for (int child = 0; child < parsed.ChildCount; child++) Match(parsed.Children[child], (int)children[child], depth + 1);
            }
            // Assimp inserts a synthetic root unless the GLB scene has exactly one root.
            if (roots.Count == 1) Match(scene.RootNode, (int)roots[0], 0);
            else
            {
                // With several GLB roots, each is matched to a child of the synthetic root at
                // depth 1, and the synthetic root itself gets no GLB index.
                if (roots.Count != scene.RootNode.ChildCount) throw new InvalidDataException("The GLB scene root does not match its animation hierarchy.");
                for (int root = 0; root < roots.Count; root++) Match(scene.RootNode.Children[root], (int)roots[root], 1);
            }
        }

        /// <summary>
        /// Builds a runtime track from Assimp keys that have already been converted to seconds.
        /// Cubic keys keep their tangents only when the parser delivered them as triples of equal
        /// times (in-tangent, value, out-tangent); otherwise they become linear with a warning.
        /// </summary>
        private SPTVFXImportedModelData.Track ConvertTrack(double[] times, float[][] values, AnimationInterpolation[] modes)
        {
            // 300,000 raw keys is three times the 100,000 final-key limit, which allows for
            // Hermite triples.
            if (times.Length > 300000) throw new InvalidDataException("An animation track exceeds the key limit.");
            // AssimpNet does not expose cubic tangents. Retain exact writer-supplied
            // Hermite coefficients when present; otherwise keep linear interpolation
            // rather than inventing damped-spline tangents that change speed and bounds.
            AnimationInterpolation mode = modes[0];
            if (modes.Any(m => m != mode)) throw new InvalidDataException("Mixed interpolation modes within one track are not supported.");
            int runtime = mode == AnimationInterpolation.Step ? 1 : mode == AnimationInterpolation.CubicSpline ? 2 : 0;
            // For example, times [0, 0, 0, 1, 1, 1] form two coefficient keys, while [0, 1, 2] do
            // not and fall back to linear.
            bool coefficientHermite = runtime == 2 && times.Length % 3 == 0 && Enumerable.Range(0, times.Length / 3).All(i => times[i * 3] == times[i * 3 + 1] && times[i * 3] == times[i * 3 + 2]);
            if (runtime == 2 && !coefficientHermite)
            {
                runtime = 0;
                Warn("The format parser did not supply cubic animation tangents. That track uses linear interpolation; bake the source animation to keys for exact playback.");
            }
            int count = coefficientHermite ? times.Length / 3 : times.Length;
            // The width comes from the first key: 3 for vectors, 4 for quaternions.
            int width = values[0].Length;
            if (count > 100000) throw new InvalidDataException("An animation track exceeds 100,000 keys.");
            SPTVFXImportedModelData.Track track = new SPTVFXImportedModelData.Track
            {
                Interpolation = runtime, Times = new float[count], Values = new float[count * width]
            };
            if (coefficientHermite)
            {
                track.InTangents = new float[count * width];
                track.OutTangents = new float[count * width];
            }
            // Starting at negative infinity lets the first time pass the strictly-increasing
            // check.
            double last = double.NegativeInfinity;
            for (int i = 0; i < count; i++)
            {
                // In a Hermite triple the middle entry carries the value, with the in-tangent just
                // before it and the out-tangent just after.
                int source = coefficientHermite ? i * 3 + 1 : i;
                double time = times[source];
                if (double.IsNaN(time) || double.IsInfinity(time) || Math.Abs(time) > 86400 || time <= last)
                    throw new InvalidDataException("Invalid or unordered source animation times.");
                last = time;
                track.Times[i] = (float)time;
                System.Array.Copy(values[source], 0, track.Values, i * width, width);
                if (coefficientHermite)
                {
                    System.Array.Copy(values[source - 1], 0, track.InTangents, i * width, width);
                    System.Array.Copy(values[source + 1], 0, track.OutTangents, i * width, width);
                }
            }
            return track;
        }
        #endregion

        #region Staging

        /// <summary>
        /// Writes the node table (name, parent, 3 position, 4 rotation, 3 scale floats) and then
        /// each clip's name, duration, channel count and per-channel node index with three tracks.
        /// Convert and ConvertMotion both use this layout.
        /// </summary>
        private void WriteAnimations(BinaryWriter writer)
        {
            writer.Write(nodes.Count);
            foreach (SPTVFXImportedModelData.Node node in nodes)
            {
                WriteText(writer, node.Name);
                writer.Write(node.Parent);
                foreach (float value in node.Position) writer.Write(value);
                foreach (float value in node.Rotation) writer.Write(value);
                foreach (float value in node.Scale) writer.Write(value);
            }
            writer.Write(clips.Count);
            foreach (SPTVFXImportedModelData.Clip clip in clips)
            {
                WriteText(writer, clip.Name);
                writer.Write(clip.Duration);
                writer.Write(clip.Channels.Count);
                foreach (SPTVFXImportedModelData.Channel channel in clip.Channels)
                {
                    writer.Write(channel.NodeIndex);
                    WriteTrack(writer, channel.PositionKeys);
                    WriteTrack(writer, channel.RotationKeys);
                    WriteTrack(writer, channel.ScaleKeys);
                }
            }
        }

        /// <summary>
        /// A track is written as its key count, and a null track is just a count of 0. Otherwise
        /// the interpolation, times and values follow, with in- and out-tangents only for cubic
        /// tracks.
        /// </summary>
        private static void WriteTrack(BinaryWriter writer, SPTVFXImportedModelData.Track track)
        {
            writer.Write(track?.Times.Length ?? 0);
            if (track == null) return;
            writer.Write(track.Interpolation);
            foreach (float value in track.Times) writer.Write(value);
            foreach (float value in track.Values) writer.Write(value);
            if (track.Interpolation == 2)
            {
                foreach (float value in track.InTangents) writer.Write(value);
                foreach (float value in track.OutTangents) writer.Write(value);
            }
        }

        /// <summary>
        /// Substitutes the fallback for blank names, removes control characters and trims trailing
        /// characters until the UTF-8 length is at most 220 bytes. A name that becomes empty falls
        /// back as well.
        /// </summary>
        private static string AnimationName(string name, string fallback)
        {
            name = new string((string.IsNullOrWhiteSpace(name) ? fallback : name.Trim()).Where(c => !char.IsControl(c)).ToArray());
            while (Encoding.UTF8.GetByteCount(name) > 220) name = name.Substring(0, name.Length - 1);
            return name.Length > 0 ? name : fallback;
        }

        /// <summary>
        /// Helpers that flatten vectors and quaternions into the float arrays stored on nodes and
        /// tracks.
        /// </summary>
        private static float[] Array(Vector3 value) => new[] { value.X, value.Y, value.Z };
        private static float[] Array(Quaternion value) => new[] { value.X, value.Y, value.Z, value.W };

        /// <summary>
        /// Compares all 16 elements with a relative tolerance of 1e-4 × max(1, |x|). Any non-finite
        /// element in the first matrix makes the comparison fail.
        /// </summary>
        private static bool Approximately(Matrix4x4 a, Matrix4x4 b) => new[] {
            a.M11, a.M12, a.M13, a.M14, a.M21, a.M22, a.M23, a.M24, a.M31, a.M32, a.M33, a.M34, a.M41, a.M42, a.M43, a.M44 }
            .Zip(new[] { b.M11, b.M12, b.M13, b.M14, b.M21, b.M22, b.M23, b.M24, b.M31, b.M32, b.M33, b.M34, b.M41, b.M42, b.M43, b.M44 },
                (x, y) => Finite(x) && Math.Abs(x - y) <= 1e-4f * Math.Max(1, Math.Abs(x))).All(v => v);

        #endregion

        #region Geometry conversion

        /// <summary>
        /// Walks the scene tree, building each node's world transform and a "/"-joined name path,
        /// and emits parts for its meshes. Once animation nodes exist, vertices only get basis and
        /// the part records its node, so the node transform is applied by the animation data
        /// instead.
        /// </summary>
        private void Visit(Node node, Matrix4x4 parent, string path, int depth)
        {
            // Limits depth to 128 and the total node count to 100,000.
            if (depth > 128 || ++nodeCount > 100000) throw new InvalidDataException("The model hierarchy is too large.");
            // With row vectors, the transposed local transform comes before the parent's world
            // transform.
            Matrix4x4 world = Matrix4x4.Transpose(node.Transform) * parent;
            string nodeName = string.IsNullOrWhiteSpace(node.Name) ? "Object" : node.Name.Trim();
            string newPath = string.IsNullOrEmpty(path) ? nodeName : path + "/" + nodeName;
            for (int sourceMesh = 0; sourceMesh < node.MeshIndices.Count; sourceMesh++)
            {
                int index = node.MeshIndices[sourceMesh];
                if (index < 0 || index >= scene.MeshCount) throw new InvalidDataException("Invalid mesh reference.");
                // AddMesh returns without adding a part when a mesh has no triangles, so the part
                // count tells whether this mesh produced one.
                int firstPart = parts.Count;
                AddMesh(scene.Meshes[index], nodes.Count > 0 ? basis : world * basis, newPath);
                if (parts.Count > firstPart)
                {
                    SPTVFXImportedModelData.Part part = parts[parts.Count - 1];
                    // The node is in nodeIndices because CollectNodes walked the same tree.
                    if (nodes.Count > 0) part.NodeIndex = nodeIndices[node];
                    partSources.Add(new PartSource { Node = node, Mesh = scene.Meshes[index] });
                    // The mesh's position in the node's list is passed on as its GLB primitive
                    // index.
                    if (hasDeformations) AddPartDeformations(part, scene.Meshes[index], node, sourceMesh);
                }
            }
            foreach (Node child in node.Children) Visit(child, world, newPath, depth + 1);
        }

        /// <summary>
        /// Converts one triangle mesh into a part: positions and normals are transformed and
        /// checked, UVs are taken from the channel the material uses, and winding is flipped when
        /// the transform mirrors.
        /// </summary>
        private void AddMesh(Mesh mesh, Matrix4x4 transform, string path)
        {
            Face[] faces = mesh.Faces.Where(f => f.IndexCount == 3).ToArray();
            if (faces.Length == 0) { Warn("Point and line geometry was skipped."); return; }
            // A mesh mixing triangles with points or lines keeps only its triangles.
            if (faces.Length != mesh.FaceCount) Warn("Point and line geometry was skipped.");
            // Totals grow before the check, so it covers this mesh too. The 6 million indices
            // correspond to the message's 2 million triangles.
            vertexCount += mesh.VertexCount;
            indexCount += faces.Length * 3L;
            if (parts.Count >= 512 || vertexCount > 2000000 || indexCount > 6000000)
                throw new InvalidDataException("The model exceeds the limit of 512 mesh-material parts, 2 million vertices or 2 million triangles.");
            Matrix4x4 normalTransform;
            // Normals need the inverse-transpose matrix, and a transform with zero scale has no
            // inverse.
            if (!Matrix4x4.Invert(transform, out normalTransform))
                throw new InvalidDataException("The model contains a mesh with zero scale.");
            normalTransform = Matrix4x4.Transpose(normalTransform);
            // Out-of-range material indices get a default material so the part can still be built.
            Material material = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < scene.MaterialCount ? scene.Materials[mesh.MaterialIndex] : new Material();
            string label = path + "::" + (string.IsNullOrWhiteSpace(material.Name) ? "Material" : material.Name);
            UnboundModelTextures.Maps bound = textures.Resolve(mesh, material, mesh.MaterialIndex, false);
            SPTVFXImportedModelData.Part part = textures.Material(material, bound);
            part.Name = UniqueName(label);
            // Six floats per vertex hold position then normal. UVs stay zero when the mesh lacks
            // the chosen channel.
            part.Vertices = new float[mesh.VertexCount * 6];
            part.UVs = new float[mesh.VertexCount * 2];
            int uvChannel = textures.UVChannel(bound);
            bool hasUv = mesh.HasTextureCoords(uvChannel);
            if (!hasUv && textures.HasTextures(part)) Warn("'" + part.Name + "' has textures but no usable UV coordinates.");
            for (int i = 0; i < mesh.VertexCount; i++)
            {
                Vector3 p = Vector3.Transform(mesh.Vertices[i], transform);
                Vector3 n = mesh.HasNormals ? Vector3.TransformNormal(mesh.Normals[i], normalTransform) : Vector3.UnitY;
                if (!Finite(p.X) || !Finite(p.Y) || !Finite(p.Z) || Math.Abs(p.X) > 10000 || Math.Abs(p.Y) > 10000 || Math.Abs(p.Z) > 10000)
                    throw new InvalidDataException("The model contains invalid coordinates or extends beyond 10 km. Check its units.");
                // Normals that are non-finite or nearly zero length are replaced by +Y; all others
                // are normalised.
                if (!Finite(n.X) || !Finite(n.Y) || !Finite(n.Z) || n.LengthSquared() < 1e-6f) n = Vector3.UnitY;
                else n = Vector3.Normalize(n);
                int o = i * 6;
                part.Vertices[o] = p.X; part.Vertices[o + 1] = p.Y; part.Vertices[o + 2] = p.Z;
                part.Vertices[o + 3] = n.X; part.Vertices[o + 4] = n.Y; part.Vertices[o + 5] = n.Z;
                if (hasUv)
                {
                    Vector3 uv = mesh.TextureCoordinateChannels[uvChannel][i];
                    if (!Finite(uv.X) || !Finite(uv.Y) || Math.Abs(uv.X) > 10000 || Math.Abs(uv.Y) > 10000)
                        throw new InvalidDataException("Invalid texture coordinates.");
                    // The resolved maps' U/V offset is subtracted when maps were found. For
                    // example, u = 3.25 with U = 3 becomes 0.25.
                    part.UVs[i * 2] = uv.X - (bound?.U ?? 0);
                    part.UVs[i * 2 + 1] = uv.Y - (bound?.V ?? 0);
                }
            }
            part.Indices = new int[faces.Length * 3];
            // A negative determinant turns triangles inside out, so the second and third indices
            // are swapped: (0, 1, 2) is written as (0, 2, 1). The X mirror in basis makes this the
            // usual case.
            bool reverseWinding = transform.GetDeterminant() < 0;
            for (int i = 0; i < faces.Length; i++)
            {
                List<int> source = faces[i].Indices;
                for (int j = 0; j < 3; j++) if (source[j] < 0 || source[j] >= mesh.VertexCount) throw new InvalidDataException("Invalid triangle index.");
                part.Indices[i * 3] = source[0];
                part.Indices[i * 3 + 1] = source[reverseWinding ? 2 : 1];
                part.Indices[i * 3 + 2] = source[reverseWinding ? 1 : 2];
            }
            parts.Add(part);
            // Progress runs from 0.2 to 0.85 across the scene's meshes.
            Program.Progress(0.2f + 0.65f * Math.Min(1f, parts.Count / (float)scene.MeshCount), "Prepared " + parts.Count + " mesh-material parts…");
        }

        /// <summary>
        /// Makes a part name unique. After control characters are removed, leading characters are
        /// dropped until the UTF-8 length is at most 235 bytes, keeping the more specific end of
        /// the path; repeats get " #2", " #3" and so on.
        /// </summary>
        private string UniqueName(string label)
        {
            label = new string(label.Where(c => !char.IsControl(c)).ToArray());
            while (Encoding.UTF8.GetByteCount(label) > 235) label = label.Substring(1);
            if (label.Length == 0) label = "Mesh";
            string result = label;
            for (int i = 2; !names.Add(result); i++) result = label + " #" + i;
            return result;
        }

        /// <summary>
        /// Writes the mesh file: an 8-byte version tag, the parts, then animation and deformation
        /// sections when present. Deformations select the version 5 tag, otherwise clips select
        /// version 4, otherwise version 3.
        /// </summary>
        private void WriteMesh(string file)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(file), Encoding.UTF8))
            {
                writer.Write(Encoding.ASCII.GetBytes(hasDeformations ? "SPTMDL5\0" : clips.Count > 0 ? "SPTMDL4\0" : "SPTMDL3\0"));
                writer.Write(parts.Count);
                foreach (SPTVFXImportedModelData.Part part in parts)
                {
                    // Each part's node index is written only when animation nodes exist.
                    if (nodes.Count > 0) writer.Write(part.NodeIndex);
                    WriteText(writer, part.Name);
                    foreach (float value in part.Color) writer.Write(value);
                    writer.Write(part.Metallic);
                    writer.Write(part.Smoothness);
                    foreach (float value in part.Emission) writer.Write(value);
                    WriteText(writer, part.AlbedoTexture);
                    WriteText(writer, part.NormalTexture);
                    WriteText(writer, part.EmissionTexture);
                    WriteText(writer, part.MetallicGlossTexture);
                    writer.Write(part.SurfaceFlags);
                    writer.Write(part.AlphaCutoff);
                    writer.Write(part.NormalScale);
                    // Vertex and index counts come before the data. Each vertex is written as 8
                    // floats: position, normal, then UV.
                    writer.Write(part.Vertices.Length / 6);
                    writer.Write(part.Indices.Length);
                    for (int i = 0; i < part.Vertices.Length / 6; i++)
                    {
                        int o = i * 6;
                        for (int j = 0; j < 6; j++) writer.Write(part.Vertices[o + j]);
                        writer.Write(part.UVs[i * 2]);
                        writer.Write(part.UVs[i * 2 + 1]);
                    }
                    foreach (int index in part.Indices) writer.Write(index);
                }
                // Animation data precedes deformations, whose per-clip morph channels follow the
                // clip order written here.
                if (nodes.Count > 0) WriteAnimations(writer);
                if (hasDeformations) WriteDeformations(writer);
            }
        }
        #endregion


        #region GLB and morph deformation

        /// <summary>
        /// Created on first use, since only GLB deformation and animation paths read accessors.
        /// </summary>
        private GlbAccessors Accessors => glbAccessors ?? (glbAccessors = new GlbAccessors(glbDocument, options.SourcePath, options.PackageDirectory));

        /// <summary>
        /// Attaches skin, morph targets and tangents to a part and charges them against the
        /// model-wide budgets. GLB data is read only when the node has a skin or the primitive has
        /// targets; other formats use Assimp's bones and attachments.
        /// </summary>
        private void AddPartDeformations(SPTVFXImportedModelData.Part part, Mesh mesh, Node node, int primitiveIndex)
        {
            if (glbDocument != null)
            {
                JToken sourceNode = GlbAccessors.Element(glbDocument["nodes"], glbNodeIndices[node], "node");
                JToken sourceMesh = GlbAccessors.Element(glbDocument["meshes"], (int)sourceNode["mesh"], "mesh");
                JToken primitive = GlbAccessors.Element(sourceMesh["primitives"], primitiveIndex, "primitive");
                if (sourceNode["skin"] != null || ((primitive["targets"] as JArray)?.Count ?? 0) > 0)
                {
                    int[] vertexMap = SourceVertexMap(mesh, primitive);
                    if (sourceNode["skin"] != null) part.Skin = ReadGlbSkin(part, sourceNode, primitive, vertexMap);
                    ReadGlbMorphs(part, sourceNode, sourceMesh, primitive, vertexMap);
                }
            }
            else
            {
                if (mesh.HasBones) part.Skin = ReadAssimpSkin(part, mesh);
                ReadAssimpMorphs(part, mesh, node);
            }
            if (part.Skin != null)
            {
                skinInfluences += part.Skin.Weights.Length;
                if (skinInfluences > 8000000) throw new InvalidDataException("The model exceeds eight million skin influences.");
            }
            // Counts tangents, 16 floats per bind pose and every morph delta stream toward the
            // 16-million-float budget.
            int floats = (part.Tangents?.Length ?? 0) + (part.Skin != null ? part.Skin.BindPoses.Length * 16 : 0);
            foreach (var target in part.MorphTargets)
                floats += target.PositionDeltas.Length + (target.NormalDeltas?.Length ?? 0) + (target.TangentDeltas?.Length ?? 0);
            if ((deformationFloats += floats) > 16000000) throw new InvalidDataException("The model exceeds the deformation data budget.");
        }

        /// <summary>
        /// Finds, for each Assimp vertex, the GLB accessor vertex it came from. Without indices
        /// this is the identity; with indices it is the order of first use. For example, indices
        /// [2, 0, 2, 1] give [2, 0, 1]. Each mapped source position must then equal the parsed
        /// vertex.
        /// </summary>
        private int[] SourceVertexMap(Mesh mesh, JToken primitive)
        {
            if (primitive["extensions"]?["KHR_draco_mesh_compression"] != null)
                throw new InvalidDataException("Export skin/morph geometry without Draco compression so its authored vertex data can be preserved.");
            int positionAccessor = (int)primitive["attributes"]["POSITION"];
            int accessorVertices = Accessors.Count(positionAccessor);
            float[] positions = Accessors.Read(positionAccessor, 3);
            int[] map;
            if (primitive["indices"] == null) map = Enumerable.Range(0, accessorVertices).ToArray();
            else
            {
                float[] indices = Accessors.Read((int)primitive["indices"], 1);
                HashSet<int> seen = new HashSet<int>();
                List<int> unique = new List<int>();
                foreach (float value in indices)
                {
                    // Index values must be whole numbers inside the position accessor's range.
                    if (value < 0 || value >= accessorVertices || value != Math.Floor(value)) throw new InvalidDataException("Invalid GLB deformation vertex index.");
                    if (seen.Add((int)value)) unique.Add((int)value);
                }
                map = unique.ToArray();
            }
            if (map.Length != mesh.VertexCount) throw new InvalidDataException("The parser changed skin/morph vertex topology; export triangulated uncompressed geometry.");
            for (int i = 0; i < map.Length; i++)
            {
                int o = map[i] * 3;
                Vector3 source = new Vector3(positions[o], positions[o + 1], positions[o + 2]);
                // The tolerance is relative: 1e-8 × max(1, |p|²) on the squared distance.
                if (Vector3.DistanceSquared(source, mesh.Vertices[i]) > 1e-8f * Math.Max(1, source.LengthSquared()))
                    throw new InvalidDataException("The parser reordered skin/morph vertices unexpectedly; deformation was not assigned to unrelated vertices.");
            }
            return map;
        }

        /// <summary>
        /// Builds a part skin from a GLB skin. Joints become animation node indices, inverse bind
        /// matrices are conjugated into the scene basis, and the weights of every
        /// JOINTS_n/WEIGHTS_n set are summed per mapped vertex.
        /// </summary>
        private SPTVFXImportedModelData.SkinData ReadGlbSkin(SPTVFXImportedModelData.Part part, JToken sourceNode, JToken primitive, int[] map)
        {
            JToken skin = GlbAccessors.Element(glbDocument["skins"], (int)sourceNode["skin"], "skin");
            JArray joints = skin["joints"] as JArray;
            if (joints == null || joints.Count < 1 || joints.Count > 2048) throw new InvalidDataException("A GLB skin has an invalid joint count.");
            Dictionary<int, int> imported = glbNodeIndices.ToDictionary(p => p.Value, p => nodeIndices[p.Key]);
            List<int> bones = new List<int>();
            List<float[]> binds = new List<float[]>();
            HashSet<int> usedJoints = new HashSet<int>();
            // Without inverseBindMatrices every joint uses the identity. When present, there must
            // be exactly 16 floats per joint.
            float[] inverseBinds = skin["inverseBindMatrices"] == null ? null : Accessors.Read((int)skin["inverseBindMatrices"], 16);
            if (inverseBinds != null && inverseBinds.Length != joints.Count * 16) throw new InvalidDataException("GLB inverse bind matrix count does not match its joints.");
            for (int joint = 0; joint < joints.Count; joint++)
            {
                int source = (int)joints[joint];
                if (!imported.TryGetValue(source, out int sceneNode) || !usedJoints.Add(source)) throw new InvalidDataException("A skin joint is absent from the imported scene or appears twice.");
                bones.Add(sceneNode);
                // glTF stores matrices column by column, so reading them in order into M11…M44
                // gives the row-vector form used here.
                Matrix4x4 inverse = inverseBinds == null ? Matrix4x4.Identity : Matrix(inverseBinds, joint * 16);
                // glTF's column-vector inverse bind matrix, deterministic node transform and
                // scene-basis conversion form the runtime pose's array of bone skin matrices.
                binds.Add(UnityMatrix(inverseBasis * inverse * basis));
            }
            // Influences are indexed by Assimp vertex, which map translates back to GLB vertices.
            var influences = NewInfluences(map.Length);
            JObject attributes = (JObject)primitive["attributes"];
            // The suffix after "JOINTS_" names each set. For example, JOINTS_0 and JOINTS_1 give
            // sets "0" and "1", and each needs a WEIGHTS_ attribute with the same suffix.
            string[] sets = attributes.Properties().Where(p => p.Name.StartsWith("JOINTS_", StringComparison.Ordinal)).Select(p => p.Name.Substring(7)).ToArray();
            if (sets.Length == 0 || sets.Length > 64) throw new InvalidDataException("A GLB skin needs bounded JOINTS/WEIGHTS attribute sets.");
            foreach (string set in sets)
            {
                if (attributes["WEIGHTS_" + set] == null) throw new InvalidDataException("A GLB joint set has no matching weights.");
                int jointsAccessor = (int)attributes["JOINTS_" + set], weightsAccessor = (int)attributes["WEIGHTS_" + set];
                float[] jointValues = Accessors.Read(jointsAccessor, 4), weightValues = Accessors.Read(weightsAccessor, 4);
                if (jointValues.Length != weightValues.Length || Accessors.Count(jointsAccessor) != Accessors.Count((int)attributes["POSITION"]))
                    throw new InvalidDataException("Skin attributes do not match the source vertex count.");
                for (int i = 0; i < map.Length; i++)
                {
                    for (int slot = 0; slot < 4; slot++)
                    {
                        int at = map[i] * 4 + slot;
                        float rawJoint = jointValues[at], rawWeight = weightValues[at];
                        // Negative weights fail here. A NaN weight passes but makes the vertex
                        // total NaN, which FinishSkin rejects.
                        if (rawJoint < 0 || rawJoint >= joints.Count || rawJoint != Math.Floor(rawJoint) || rawWeight < 0) throw new InvalidDataException("Invalid GLB skin joint index or weight.");
                        AddInfluence(influences[i], (int)rawJoint, rawWeight);
                    }
                }
            }
            return FinishSkin(part, bones, binds, influences);
        }

        /// <summary>
        /// Builds a part skin from Assimp bones. Each bone must match exactly one node by name, its
        /// index is its position in mesh.Bones, and its offset matrix is conjugated into the scene
        /// basis.
        /// </summary>
        private SPTVFXImportedModelData.SkinData ReadAssimpSkin(SPTVFXImportedModelData.Part part, Mesh mesh)
        {
            if (mesh.BoneCount > 2048) throw new InvalidDataException("A mesh exceeds the skin bone limit.");
            Dictionary<string, Node[]> named = nodeIndices.Keys.GroupBy(n => n.Name ?? "", StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            List<int> bones = new List<int>();
            List<float[]> binds = new List<float[]>();
            Dictionary<int, float>[] influences = NewInfluences(mesh.VertexCount);
            foreach (Bone source in mesh.Bones)
            {
                if (!named.TryGetValue(source.Name ?? "", out Node[] matches) || matches.Length != 1) throw new InvalidDataException("Skin bone '" + source.Name + "' is missing or ambiguous in the hierarchy.");
                int bone = bones.Count;
                bones.Add(nodeIndices[matches[0]]);
                binds.Add(UnityMatrix(inverseBasis * Matrix4x4.Transpose(source.OffsetMatrix) * basis));
                foreach (VertexWeight weight in source.VertexWeights)
                {
                    if (weight.VertexID < 0 || weight.VertexID >= influences.Length || !Finite(weight.Weight) || weight.Weight < 0)
                        throw new InvalidDataException("Invalid source bone weight.");
                    AddInfluence(influences[weight.VertexID], bone, weight.Weight);
                }
            }
            return FinishSkin(part, bones, binds, influences);
        }

        private static Dictionary<int, float>[] NewInfluences(int count)
        {
            Dictionary<int, float>[] result = new Dictionary<int, float>[count];
            for (int i = 0; i < count; i++) result[i] = new Dictionary<int, float>();
            return result;
        }

        /// <summary>
        /// Zero weights are ignored, so they add no influence. Repeated bones are summed, which
        /// merges the same joint appearing in several slots.
        /// </summary>
        private static void AddInfluence(Dictionary<int, float> vertex, int bone, float weight)
        {
            if (weight == 0) return;
            vertex.TryGetValue(bone, out float existing);
            vertex[bone] = existing + weight;
        }

        /// <summary>
        /// Flattens per-vertex influences into variable-length arrays: a byte count per vertex,
        /// then bone indices and weights sorted by descending weight and then bone index. Weights
        /// are divided by the vertex total, so {3: 0.2, 1: 0.6} becomes bones [1, 3] with weights
        /// [0.75, 0.25] and raises the normalisation warning.
        /// </summary>
        private SPTVFXImportedModelData.SkinData FinishSkin(SPTVFXImportedModelData.Part part, List<int> bones, List<float[]> binds, Dictionary<int, float>[] influences)
        {
            byte[] counts = new byte[influences.Length];
            List<int> wiring = new List<int>();
            List<float> strength = new List<float>();
            bool normalised = false;
            for (int vertex = 0; vertex < influences.Length; vertex++)
            {
                var values = influences[vertex];
                // Every vertex of a skinned part must keep at least one nonzero weight.
                if (values.Count == 0) throw new InvalidDataException("A skinned vertex has no positive bone weights. Correct the source skin weights before importing.");
                if (values.Count > 255) throw new InvalidDataException("A vertex exceeds 255 skin influences. Reduce its authored influences; none were silently discarded.");
                double total = values.Values.Sum(w => (double)w);
                if (double.IsNaN(total) || double.IsInfinity(total) || total <= 0) throw new InvalidDataException("A vertex has invalid total skin weight.");
                normalised |= Math.Abs(total - 1) > 0.0001;
                counts[vertex] = (byte)values.Count;
                foreach (var pair in values.OrderByDescending(p => p.Value).ThenBy(p => p.Key))
                {
                    wiring.Add(pair.Key);
                    strength.Add((float)(pair.Value / total));
                }
            }
            if (bones.Count > 2048 || wiring.Count > 8000000) throw new InvalidDataException("Skin data exceeds the supported bone/influence budget.");
            if (normalised) Warn("Non-unit source skin weights were normalized without discarding influences.");
            return new SPTVFXImportedModelData.SkinData { BoneNodes = bones.ToArray(), BindPoses = binds.ToArray(), InfluenceCounts = counts, BoneIndices = wiring.ToArray(), Weights = strength.ToArray() };
        }

        /// <summary>
        /// Reads a GLB primitive's morph targets through the vertex map. Position deltas use basis,
        /// normal and tangent deltas use orientation, and the primitive's base tangents are
        /// converted when present.
        /// </summary>
        private void ReadGlbMorphs(SPTVFXImportedModelData.Part part, JToken node, JToken sourceMesh, JToken primitive, int[] map)
        {
            JArray targets = primitive["targets"] as JArray;
            if (targets == null || targets.Count == 0) return;
            int positionAccessor = (int)primitive["attributes"]["POSITION"];
            int sourceVertices = Accessors.Count(positionAccessor);
            if (targets.Count > 64) throw new InvalidDataException("A mesh exceeds 64 morph targets.");
            // Node weights take precedence over mesh weights for default values. Without either,
            // every default is 0.
            JToken defaultWeights = node["weights"] ?? sourceMesh["weights"];
            float[] defaults = defaultWeights?.ToObject<float[]>();
            if (defaults != null && defaults.Length != targets.Count) throw new InvalidDataException("Default morph weights do not match the mesh targets.");
            // Target names come from the mesh's extras.targetNames by slot. Missing or blank names
            // become "Shape N", and repeats get " (2)" and so on.
            JArray authoredNames = sourceMesh["extras"]?["targetNames"] as JArray;
            HashSet<string> usedNames = new HashSet<string>(StringComparer.Ordinal);
            if (primitive["attributes"]?["TANGENT"] != null)
            {
                if (Accessors.Count((int)primitive["attributes"]["TANGENT"]) != sourceVertices) throw new InvalidDataException("Morph base tangents do not match the source vertex count.");
                float[] source = Accessors.Read((int)primitive["attributes"]["TANGENT"], 4);
                // Keep the base mesh's existing tangent stream and replace only its orientation,
                // including FBX/Mixamo archives whose base tangents have arbitrary per-vertex W.
                part.Tangents = new float[map.Length * 4];
                for (int i = 0; i < map.Length; i++)
                {
                    int o = map[i] * 4;
                    Vector3 t = Vector3.Normalize(Vector3.TransformNormal(new Vector3(source[o], source[o + 1], source[o + 2]), orientation));
                    int destination = i * 4;
                    part.Tangents[destination] = t.X; part.Tangents[destination + 1] = t.Y; part.Tangents[destination + 2] = t.Z;
                    // W is negated because the X mirror flips the handedness of the tangent frame.
                    part.Tangents[destination + 3] = -source[o + 3];
                }
            }
            foreach (JToken target in targets)
            {
                int slot = part.MorphTargets.Count;
                string name = AnimationName(authoredNames != null && slot < authoredNames.Count ? (string)authoredNames[slot] : null, "Shape " + (slot + 1));
                string baseName = name;
                for (int duplicate = 2; !usedNames.Add(name); duplicate++) name = baseName + " (" + duplicate + ")";
                var imported = new SPTVFXImportedModelData.MorphTarget
                {
                    Name = name, DefaultWeight = defaults != null ? defaults[slot] : 0,
                    PositionDeltas = GlbDeltas(target["POSITION"], map, basis, sourceVertices),
                    NormalDeltas = target["NORMAL"] == null ? null : GlbDeltas(target["NORMAL"], map, orientation, sourceVertices),
                    TangentDeltas = target["TANGENT"] == null ? null : GlbDeltas(target["TANGENT"], map, orientation, sourceVertices)
                };
                if (!Finite(imported.DefaultWeight)) throw new InvalidDataException("A default morph weight is not finite.");
                // Tangent deltas need a base tangent stream to apply to.
                if (imported.TangentDeltas != null && part.Tangents == null) throw new InvalidDataException("Authored morph tangents have no source base tangent stream.");
                part.MorphTargets.Add(imported);
            }
        }

        /// <summary>
        /// Maps one GLB delta accessor onto the Assimp vertex order and converts it. An absent
        /// accessor yields all-zero deltas.
        /// </summary>
        private float[] GlbDeltas(JToken accessor, int[] map, Matrix4x4 transform, int sourceVertices)
        {
            float[] result = new float[map.Length * 3];
            if (accessor == null) return result;
            if (Accessors.Count((int)accessor) != sourceVertices) throw new InvalidDataException("Morph target vertex count does not match its base mesh.");
            float[] source = Accessors.Read((int)accessor, 3);
            for (int i = 0; i < map.Length; i++)
            {
                int o = map[i] * 3;
                // Guards the read against a source array shorter than the mapped indices need.
                if (o + 3 > source.Length) throw new InvalidDataException("Morph target vertex count does not match its base mesh.");
                Vector3 delta = Vector3.TransformNormal(new Vector3(source[o], source[o + 1], source[o + 2]), transform);
                result[i * 3] = delta.X; result[i * 3 + 1] = delta.Y; result[i * 3 + 2] = delta.Z;
            }
            return result;
        }

        /// <summary>
        /// Turns Assimp morph attachments, which hold full target vertex sets, into deltas from the
        /// base mesh. Defaults come from the FBX metadata, and target names are made unique within
        /// the mesh.
        /// </summary>
        private void ReadAssimpMorphs(SPTVFXImportedModelData.Part part, Mesh mesh, Node node)
        {
            if (mesh.MeshAnimationAttachmentCount == 0) return;
            if (mesh.MeshAnimationAttachmentCount > 64) throw new InvalidDataException("A mesh exceeds 64 morph targets.");
            HashSet<string> usedNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (MeshAnimationAttachment attachment in mesh.MeshAnimationAttachments)
            {
                if (attachment.VertexCount != mesh.VertexCount) throw new InvalidDataException("A source morph target changes vertex topology.");
                string name = AnimationName(attachment.Name, "Shape " + (part.MorphTargets.Count + 1));
                string baseName = name;
                for (int duplicate = 2; !usedNames.Add(name); duplicate++) name = baseName + " (" + duplicate + ")";
                var imported = new SPTVFXImportedModelData.MorphTarget
                {
                    Name = name, DefaultWeight = fbxMorphs.DefaultWeight(mesh.Name, node.Name, attachment.Name),
                    PositionDeltas = AttachmentDeltas(attachment.HasVertices ? attachment.Vertices : null, mesh.Vertices, basis),
                    NormalDeltas = attachment.HasNormals && mesh.HasNormals ? AttachmentDeltas(attachment.Normals, mesh.Normals, orientation) : null
                };
                if (attachment.HasTangentBasis && mesh.HasTangentBasis)
                {
                    // An imported mesh can be sparse: a morph may author tangents or bitangents
                    // after replacing its normals. Assimp then synthesises the missing base
                    // basis, so create its compact stream only when a target exists.
                    if (part.Tangents == null)
                    {
                        part.Tangents = new float[mesh.VertexCount * 4];
                        for (int vertex = 0; vertex < mesh.VertexCount; vertex++)
                        {
                            Vector3 tangent = Vector3.Normalize(Vector3.TransformNormal(mesh.Tangents[vertex], orientation));
                            // Handedness comes from the sign of dot(cross(N, T), B) in source
                            // space, and it is stored negated for the mirror, as in the GLB path.
                            float handedness = Vector3.Dot(Vector3.Cross(mesh.Normals[vertex], mesh.Tangents[vertex]), mesh.BiTangents[vertex]) < 0 ? -1 : 1;
                            part.Tangents[vertex * 4] = tangent.X;
                            part.Tangents[vertex * 4 + 1] = tangent.Y;
                            part.Tangents[vertex * 4 + 2] = tangent.Z;
                            part.Tangents[vertex * 4 + 3] = -handedness;
                        }
                    }
                    imported.TangentDeltas = AttachmentDeltas(attachment.Tangents, mesh.Tangents, orientation);
                }
                // Colour or UV streams that differ from the base only raise a warning; they are
                // never imported.
                bool hasGenericChannelChange = attachment.VertexColorChannels.Where((values, channel) => values != null && values.Count > 0 && !values.SequenceEqual(mesh.VertexColorChannels[channel])).Any() ||
                    attachment.TextureCoordinateChannels.Where((values, channel) => values != null && values.Count > 0 && !values.SequenceEqual(mesh.TextureCoordinateChannels[channel])).Any();
                if (hasGenericChannelChange) Warn("Morph color and UV changes are not supported; only position, normal and tangent targets were imported.");
                // Hands the base vertices and the three delta arrays (normal and tangent may be
                // null) to the FBX metadata along with the mesh, node and attachment names.
                fbxMorphs.ApplyMask(mesh.Name, node.Name, attachment.Name, mesh.Vertices, new[] { imported.PositionDeltas, imported.NormalDeltas, imported.TangentDeltas });
                part.MorphTargets.Add(imported);
            }
        }

        /// <summary>
        /// Subtracts the base value from the target value per vertex and converts the difference.
        /// For example, base (1, 0, 0) and target (1, 0.5, 0) give (0, 0.5, 0) before the
        /// transform. A null target gives zeros.
        /// </summary>
        private static float[] AttachmentDeltas(List<Vector3> target, List<Vector3> basisValues, Matrix4x4 transform)
        {
            float[] result = new float[basisValues.Count * 3];
            if (target == null) return result;
            if (target.Count != basisValues.Count) throw new InvalidDataException("A morph stream has the wrong vertex count.");
            for (int i = 0; i < target.Count; i++)
            {
                Vector3 delta = Vector3.TransformNormal(target[i] - basisValues[i], transform);
                result[i * 3] = delta.X; result[i * 3 + 1] = delta.Y; result[i * 3 + 2] = delta.Z;
            }
            return result;
        }

        /// <summary>
        /// Produces weight tracks for one clip. GLB weight channels are copied with their
        /// interpolation. Assimp morph channels are matched to node/mesh pairs and their sparse
        /// per-shape keys are filled into linear tracks with one value per shape per key.
        /// </summary>
        private List<PendingMorph> PrepareMorphChannels(Animation animation, int animationIndex, double ticks)
        {
            List<PendingMorph> result = new List<PendingMorph>();
            if (glbDocument != null)
            {
                JToken source = GlbAccessors.Element(glbDocument["animations"], animationIndex, "animation");
                HashSet<int> seen = new HashSet<int>();
                foreach (JToken channel in (JArray)source["channels"])
                {
                    if ((string)channel["target"]?["path"] != "weights") continue;
                    int nodeIndex = (int)channel["target"]["node"];
                    // Reverse lookup from GLB node index to parsed node; an index with no parsed
                    // node yields null.
                    Node target = glbNodeIndices.Where(p => p.Value == nodeIndex).Select(p => p.Key).SingleOrDefault();
                    if (target == null || !seen.Add(nodeIndex)) throw new InvalidDataException("A morph channel targets a missing or duplicate scene node.");
                    JToken sourceNode = GlbAccessors.Element(glbDocument["nodes"], nodeIndex, "node");
                    JArray primitives = (JArray)GlbAccessors.Element(glbDocument["meshes"], (int)sourceNode["mesh"], "mesh")["primitives"];
                    // One weight channel drives every primitive of the mesh, so all primitives
                    // must have the same target count, between 1 and 64.
                    int count = (primitives[0]["targets"] as JArray)?.Count ?? 0;
                    if (count < 1 || count > 64 || primitives.Any(p => (p["targets"] as JArray)?.Count != count)) throw new InvalidDataException("A morph channel has inconsistent target counts across mesh primitives.");
                    JToken sampler = GlbAccessors.Element(source["samplers"], (int)channel["sampler"], "morph sampler");
                    float[] times = Accessors.Read((int)sampler["input"], 1), values = Accessors.Read((int)sampler["output"], 1);
                    string interpolation = (string)sampler["interpolation"] ?? "LINEAR";
                    int runtime = interpolation == "LINEAR" ? 0 : interpolation == "STEP" ? 1 : interpolation == "CUBICSPLINE" ? 2 : -1;
                    // For example, 3 targets with 5 linear keys need 15 floats, and cubic keys
                    // need three times as many.
                    if (runtime < 0 || times.Length < 1 || times.Length > 100000 || values.Length != (long)times.Length * count * (runtime == 2 ? 3 : 1)) throw new InvalidDataException("Invalid GLB morph interpolation/key data.");
                    var track = new SPTVFXImportedModelData.Track { Interpolation = runtime, Times = (float[])times.Clone(), Values = new float[times.Length * count] };
                    if (runtime == 2) { track.InTangents = new float[track.Values.Length]; track.OutTangents = new float[track.Values.Length]; }
                    float Last = float.NegativeInfinity;
                    for (int key = 0; key < times.Length; key++)
                    {
                        if (times[key] <= Last || Math.Abs(times[key]) > 86400) throw new InvalidDataException("Invalid GLB morph key times.");
                        Last = times[key];
                        int at = key * count * (runtime == 2 ? 3 : 1);
                        // CUBICSPLINE stores in-tangent, coefficient, out-tangent for each target.
                        System.Array.Copy(values, at + (runtime == 2 ? count : 0), track.Values, key * count, count);
                        if (runtime == 2) { System.Array.Copy(values, at, track.InTangents, key * count, count); System.Array.Copy(values, at + count * 2, track.OutTangents, key * count, count); }
                    }
                    // Mesh stays null so the track binds to every part emitted from that node.
                    result.Add(new PendingMorph { Node = target, Track = track, Components = count });
                }
            }
            else
            {
                foreach (MeshMorphAnimationChannel channel in animation.MeshMorphAnimationChannels)
                {
                    // Candidates are meshes with attachments on collected nodes that the FBX
                    // metadata links to the channel, or whose mesh or node name equals the channel
                    // name.
                    var targets = nodeIndices.Keys.SelectMany(n => n.MeshIndices.Select(i => new PartSource { Node = n, Mesh = scene.Meshes[i] }))
                        .Where(p => p.Mesh.MeshAnimationAttachmentCount > 0 && (fbxMorphs.IsChannelTarget(channel.Name, p.Mesh.Name, p.Node.Name) || p.Mesh.Name == channel.Name || p.Node.Name == channel.Name)).ToArray();
                    if (targets.Length == 0) throw new InvalidDataException("Morph target '" + channel.Name + "' could not be matched to a mesh.");
                    foreach (PartSource target in targets)
                    {
                        Mesh mesh = target.Mesh;
                        int count = mesh.MeshAnimationAttachmentCount;
                        List<MeshMorphKey> keys = channel.MeshMorphKeys;
                        if (count > 64 || keys.Count == 0 || keys.Count > 100000) throw new InvalidDataException("Excessive source morph animation.");
                        var track = new SPTVFXImportedModelData.Track { Interpolation = 0, Times = new float[keys.Count], Values = new float[keys.Count * count] };
                        // Per shape, a sparse list of (key index, weight) pairs, since a source
                        // key may omit some attachments.
                        var points = Enumerable.Range(0, count).Select(_ => new List<KeyValuePair<int, float>>()).ToArray();
                        for (int key = 0; key < keys.Count; key++)
                        {
                            MeshMorphKey sample = keys[key];
                            track.Times[key] = (float)(sample.Time / ticks);
                            if (!Finite(track.Times[key]) || (key > 0 && track.Times[key] <= track.Times[key - 1])) throw new InvalidDataException("Invalid source morph key times.");
                            if (sample.Values.Count != sample.Weights.Count) throw new InvalidDataException("A source morph key has mismatched values and weights.");
                            HashSet<int> seenAttachments = new HashSet<int>();
                            // Each key pairs attachment indices in Values with weights in Weights,
                            // and each attachment may appear at most once per key.
                            for (int sample_i = 0; sample_i < sample.Values.Count; sample_i++)
                            {
                                int index = sample.Values[sample_i];
                                if (index < 0 || index >= count || !seenAttachments.Add(index) || double.IsNaN(sample.Weights[sample_i]) || double.IsInfinity(sample.Weights[sample_i]))
                                    throw new InvalidDataException("Invalid source morph weight.");
                                points[index].Add(new KeyValuePair<int, float>(key, (float)sample.Weights[sample_i]));
                            }
                        }
                        // Fills every key for each shape. A shape never keyed keeps its default
                        // weight. Before its first sample it holds that sample, after its last
                        // sample it holds that one, and between samples it interpolates by time.
                        // For example, 0.0 at key 0 and 1.0 at key 4 with evenly spaced times give
                        // 0.5 at key 2.
                        for (int shape = 0; shape < count; shape++)
                        {
                            List<KeyValuePair<int, float>> sparse = points[shape];
                            int branch = 0;
                            float fallback = fbxMorphs.DefaultWeight(mesh.Name, target.Node.Name, mesh.MeshAnimationAttachments[shape].Name);
                            for (int key = 0; key < keys.Count; key++)
                            {
                                float value = fallback;
                                if (sparse.Count > 0)
                                {
                                    while (branch + 1 < sparse.Count && sparse[branch + 1].Key <= key) branch++;
                                    var a = sparse[branch];
                                    value = a.Value;
                                    if (key > a.Key && branch + 1 < sparse.Count)
                                    {
                                        var b = sparse[branch + 1];
                                        float time = (track.Times[key] - track.Times[a.Key]) / (track.Times[b.Key] - track.Times[a.Key]);
                                        value += (b.Value - value) * time;
                                    }
                                }
                                track.Values[key * count + shape] = value;
                            }
                        }
                        // Both Node and Mesh are set, so binding requires the exact part that came
                        // from that pair.
                        result.Add(new PendingMorph { Node = target.Node, Mesh = mesh, Track = track, Components = count });
                    }
                    Warn("FBX morph channels use the parser's linear sampled weights. Bake curves to keys when exact source easing is required.");
                }
            }
            return result;
        }

        /// <summary>
        /// Turns each clip's pending morph tracks into part morph channels. A track binds to every
        /// part whose source matches its non-null Node and Mesh, and that part's target count must
        /// equal the track's width. A part may bind only once per clip.
        /// </summary>
        private void BindMorphChannelsToParts()
        {
            // A copy is iterated because clips can be removed inside the loop.
            foreach (SPTVFXImportedModelData.Clip clip in clips.ToArray())
            {
                if (!pendingMorphs.TryGetValue(clip, out List<PendingMorph> morphs)) continue;
                HashSet<int> boundParts = new HashSet<int>();
                foreach (PendingMorph morph in morphs)
                {
                    bool bound = false;
                    for (int part = 0; part < parts.Count; part++)
                    {
                        if ((morph.Node == null || partSources[part].Node == morph.Node) && (morph.Mesh == null || partSources[part].Mesh == morph.Mesh))
                        {
                            if (parts[part].MorphTargets.Count != morph.Components || !boundParts.Add(part))
                                throw new InvalidDataException("Morph channel does not match its imported mesh targets.");
                            clip.MorphChannels.Add(new SPTVFXImportedModelData.MorphChannel { PartIndex = part, WeightKeys = morph.Track });
                            bound = true;
                        }
                    }
                    // No matching part means the targeted mesh produced no triangles and so has no
                    // part.
                    if (!bound) Warn("A morph channel targeted skipped non-triangle geometry and was not imported.");
                }
                // Clips left with neither transform nor morph channels are removed, so they are
                // not written.
                if (clip.Channels.Count + clip.MorphChannels.Count == 0) clips.Remove(clip);
            }
        }

        /// <summary>
        /// Writes per-part deformation data and then each clip's morph channels. Delta streams
        /// carry no length, since each holds three floats per part vertex, matching the vertex
        /// count written earlier.
        /// </summary>
        private void WriteDeformations(BinaryWriter writer)
        {
            foreach (SPTVFXImportedModelData.Part part in parts)
            {
                // Tangent, skin, normal-delta and tangent-delta sections are each preceded by a
                // 1/0 presence flag.
                writer.Write(part.Tangents != null ? 1 : 0);
                if (part.Tangents != null) foreach (float v in part.Tangents) writer.Write(v);
                writer.Write(part.Skin != null ? 1 : 0);
                if (part.Skin != null)
                {
                    var skin = part.Skin;
                    writer.Write(skin.BoneNodes.Length);
                    // Each bone is written as its node index followed by its 16 bind-pose floats.
                    for (int i = 0; i < skin.BoneNodes.Length; i++) { writer.Write(skin.BoneNodes[i]); foreach (float v in skin.BindPoses[i]) writer.Write(v); }
                    // The byte array is written raw with no length prefix; it holds one byte per
                    // vertex.
                    writer.Write(skin.InfluenceCounts);
                    foreach (int v in skin.BoneIndices) writer.Write(v);
                    foreach (float v in skin.Weights) writer.Write(v);
                }
                writer.Write(part.MorphTargets.Count);
                foreach (var target in part.MorphTargets)
                {
                    WriteText(writer, target.Name); writer.Write(target.DefaultWeight);
                    foreach (float v in target.PositionDeltas) writer.Write(v);
                    writer.Write(target.NormalDeltas != null ? 1 : 0);
                    if (target.NormalDeltas != null) foreach (float v in target.NormalDeltas) writer.Write(v);
                    writer.Write(target.TangentDeltas != null ? 1 : 0);
                    if (target.TangentDeltas != null) foreach (float v in target.TangentDeltas) writer.Write(v);
                }
            }
            // Clips are written in the same order as WriteAnimations, so a reader can pair them by
            // position.
            foreach (var clip in clips)
            {
                writer.Write(clip.MorphChannels.Count);
                foreach (var channel in clip.MorphChannels) { writer.Write(channel.PartIndex); WriteTrack(writer, channel.WeightKeys); }
            }
        }

        /// <summary>
        /// Reads 16 consecutive floats from v starting at i into M11 through M44, row by row.
        /// </summary>
        private static Matrix4x4 Matrix(float[] v, int i) => new Matrix4x4(v[i], v[i + 1], v[i + 2], v[i + 3], v[i + 4], v[i + 5], v[i + 6], v[i + 7], v[i + 8], v[i + 9], v[i + 10], v[i + 11], v[i + 12], v[i + 13], v[i + 14], v[i + 15]);
        /// <summary>
        /// Lays the matrix out column by column: M11, M21, M31, M41, then M12 and so on.
        /// </summary>
        private static float[] UnityMatrix(Matrix4x4 m) => new[] { m.M11, m.M21, m.M31, m.M41, m.M12, m.M22, m.M32, m.M42, m.M13, m.M23, m.M33, m.M43, m.M14, m.M24, m.M34, m.M44 };
        #endregion

        /// <summary>
        /// A string is written as an Int32 byte count and then its UTF-8 bytes; null is written as
        /// an empty string.
        /// </summary>
        private static void WriteText(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Repeated messages are kept once, and anything after the 100th distinct message is
        /// dropped.
        /// </summary>
        private void Warn(string value)
        {
            if (warnings.Count < 100 && !warnings.Contains(value)) warnings.Add(value);
        }

        internal static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        /// <summary>
        /// Non-finite input returns min. For example, Clamp(1.5) is 1 and Clamp(NaN) is 0.
        /// </summary>
        internal static float Clamp(float f, float min = 0, float max = 1) => Finite(f) ? Math.Min(max, Math.Max(min, f)) : min;
    }
}
