/*
 * Parses a versioned binary model into parts, where each part pairs material settings with an
 * indexed triangle mesh. For version 4 and later it also reads a node hierarchy and animation
 * clips. For version 5 it then reads tangents, skins and morph targets. Read validates every
 * count, range and remaining-byte budget before allocating, and grows Minimum and Maximum from raw
 * vertex positions. ReadAnimation must run before ReadDeformations, because skins index Nodes,
 * morph channels attach to Clips, and the animation key count is carried across both so one cap
 * covers them. Malformed input ends in InvalidDataException, and the whole stream must be
 * consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace QUADENIA.MELVERIO
{
    internal sealed partial class SPTVFXImportedModelData
    {
        /// <summary>
        /// Skinning data for one part. BoneNodes maps each skin bone to a node index, and BindPoses
        /// holds one row-major 4x4 matrix (16 floats) per bone. InfluenceCounts holds one byte per
        /// vertex, so each vertex has 1 to 255 influences. BoneIndices and Weights are flat arrays
        /// with each vertex's influences stored consecutively in vertex order.
        /// </summary>
        internal sealed class SkinData
        {
            internal int[] BoneNodes, BoneIndices;
            internal byte[] InfluenceCounts;
            internal float[][] BindPoses;
            internal float[] Weights;
        }

        /// <summary>
        /// One blend shape for a part. Each delta array holds 3 floats per vertex.
        /// RecalculateRestBounds adds DefaultWeight times the position deltas to each vertex.
        /// </summary>
        internal sealed class MorphTarget
        {
            internal string Name;
            internal float DefaultWeight;
            internal float[] PositionDeltas, NormalDeltas, TangentDeltas;
        }

        /// <summary>
        /// Animates the morph weights of one part. WeightKeys has one component per morph target of
        /// that part.
        /// </summary>
        internal sealed class MorphChannel
        {
            internal int PartIndex;
            internal Track WeightKeys;
        }

        /// <summary>
        /// One material plus mesh. Vertices interleaves 6 floats per vertex (position, then
        /// normal). UVs holds 2 floats per vertex and is set only when the format has surface data.
        /// Tangents holds 4 floats per vertex when present.
        /// </summary>
        internal sealed class Part
        {
            /// <summary>
            /// Stays -1 for formats before version 4, and ReadAnimation rejects any part whose
            /// index falls outside the node list.
            /// </summary>
            internal int NodeIndex = -1;
            internal SkinData Skin;
            internal float[] Tangents;
            internal string Name;
            internal float[] Color;
            internal float Metallic, Smoothness;
            internal float[] Vertices;
            internal float[] UVs;
            internal string AlbedoTexture, NormalTexture, EmissionTexture, MetallicGlossTexture;
            internal float[] Emission;
            /// <summary>
            /// Accepted range is 0 to 7, except that the low two bits may not both be set. For
            /// example, 5 is accepted while 3 and 7 are rejected.
            /// </summary>
            internal int SurfaceFlags;
            internal float AlphaCutoff, NormalScale;
            internal int[] Indices;
            internal readonly List<MorphTarget> MorphTargets = new List<MorphTarget>();
        }

        /// <summary>
        /// These limits are totals over the whole model, accumulated across all parts, not per
        /// part.
        /// </summary>
        internal const int MaximumMorphTargets = 64, MaximumInfluences = 8000000, MaximumDeformationFloats = 16000000;

        internal readonly List<Node> Nodes = new List<Node>();
        internal readonly List<Clip> Clips = new List<Clip>();
        internal readonly List<Part> Parts = new List<Part>();
        /// <summary>
        /// Starts inverted so that the first Math.Min or Math.Max call takes the first real
        /// coordinate.
        /// </summary>
        internal readonly float[] Minimum = { float.MaxValue, float.MaxValue, float.MaxValue };
        internal readonly float[] Maximum = { float.MinValue, float.MinValue, float.MinValue };

        /// <summary>
        /// Accepts 1 to 80 characters drawn only from lowercase ASCII letters, digits, '-' and '_'.
        /// Null and empty strings are rejected.
        /// </summary>
        internal static bool ValidId(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 80) return false;
            foreach (char character in value)
                if ((character < 'a' || character > 'z') && (character < '0' || character > '9') && character != '-' && character != '_')
                    return false;
            return true;
        }

        internal static SPTVFXImportedModelData Read(Stream stream)
        {
            try
            {
                // Seeking is required because every truncation check compares a needed byte count
                // with Length minus Position.
                if (!stream.CanSeek || stream.Length > 128L * 1024 * 1024) throw new InvalidDataException("Model file is too large or is not seekable.");
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    string magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                    // The flags cascade, so each newer version implies the older features. For
                    // example, "SPTMDL3\0" sets version3 and hasSurface but leaves version4 and
                    // version5 false, while "SPTMDL1\0" sets none of them.
                    bool version5 = magic == "SPTMDL5\0", version4 = magic == "SPTMDL4\0" || version5;
                    bool version3 = magic == "SPTMDL3\0" || version4, hasSurface = magic == "SPTMDL2\0" || version3;
                    if (magic != "SPTMDL1\0" && !hasSurface)
                        throw new InvalidDataException("Unsupported imported model format.");
                    int partCount = reader.ReadInt32();
                    // Formats with surface data allow up to 512 parts, and the first format allows
                    // 128.
                    if (partCount <= 0 || partCount > (hasSurface ? 512 : 128)) throw new InvalidDataException("Invalid model part count.");
                    var imported = new SPTVFXImportedModelData();
                    long totalVertices = 0, totalIndices = 0;
                    for (int part = 0; part < partCount; ++part)
                    {
                        // Only version 4 and later store a node index per part.
                        int nodeIndex = version4 ? reader.ReadInt32() : -1;
                        int nameLength = reader.ReadInt32();
                        if (nameLength <= 0 || nameLength > 256) throw new InvalidDataException("Invalid material name.");
                        byte[] name = reader.ReadBytes(nameLength);
                        // BinaryReader.ReadBytes returns a short array at end of stream instead of
                        // throwing, so the length is compared explicitly.
                        if (name.Length != nameLength) throw new InvalidDataException("Truncated material name.");
                        var data = new Part { Name = Encoding.UTF8.GetString(name), Color = new float[4], NodeIndex = nodeIndex };
                        for (int i = 0; i < 4; ++i) data.Color[i] = ReadFinite(reader, 0f, 1f);
                        data.Metallic = ReadFinite(reader, 0f, 1f); data.Smoothness = ReadFinite(reader, 0f, 1f);
                        if (hasSurface)
                        {
                            data.Emission = new float[3];
                            for (int i = 0; i < 3; ++i) data.Emission[i] = ReadFinite(reader, 0f, 100f);
                            data.AlbedoTexture = ReadTextureName(reader);
                            data.NormalTexture = ReadTextureName(reader);
                            data.EmissionTexture = ReadTextureName(reader);
                            if (version3) data.MetallicGlossTexture = ReadTextureName(reader);
                            data.SurfaceFlags = reader.ReadInt32();
                            // Checks the surface-flag rule described on the SurfaceFlags field.
                            if (data.SurfaceFlags < 0 || data.SurfaceFlags > 7 || (data.SurfaceFlags & 3) == 3)
                                throw new InvalidDataException("Invalid material surface flags.");
                            data.AlphaCutoff = ReadFinite(reader, 0f, 1f);
                            data.NormalScale = ReadFinite(reader, 0f, 10f);
                        }
                        int vertices = reader.ReadInt32(), indices = reader.ReadInt32();
                        // Totals are added before the check, so the cumulative limits include this
                        // part.
                        totalVertices += vertices; totalIndices += indices;
                        if (vertices < 3 || vertices > 2000000 || indices < 3 || indices % 3 != 0 || indices > 6000000 || totalVertices > 2000000 || totalIndices > 6000000)
                            throw new InvalidDataException("Invalid or excessive mesh counts.");
                        // Each vertex takes 24 bytes (6 floats), or 32 bytes with two UV floats,
                        // and each index takes 4 bytes. For example, 100 vertices with surface
                        // data and 300 indices need 4400 bytes. The check covers only this mesh
                        // block, not any data that follows it.
                        if ((long)vertices * (hasSurface ? 32 : 24) + indices * 4L > stream.Length - stream.Position)
                            throw new InvalidDataException("Truncated mesh data.");
                        data.Vertices = new float[vertices * 6]; if (hasSurface) data.UVs = new float[vertices * 2];
                        for (int i = 0; i < vertices; ++i)
                        {
                            for (int axis = 0; axis < 3; ++axis)
                            {
                                float value = ReadFinite(reader, -10000f, 10000f); data.Vertices[i * 6 + axis] = value;
                                // Bounds here come from raw, untransformed positions.
                                // RecalculateRestBounds replaces them when animation data is read.
                                imported.Minimum[axis] = Math.Min(imported.Minimum[axis], value); imported.Maximum[axis] = Math.Max(imported.Maximum[axis], value);
                            }
                            float length = 0f;
                            for (int axis = 0; axis < 3; ++axis) { float value = ReadFinite(reader, -1.001f, 1.001f); data.Vertices[i * 6 + 3 + axis] = value; length += value * value; }
                            // Tests the squared length of the normal, so anything roughly unit
                            // length (between 0.5 and 1.5 squared) passes.
                            if (length < 0.5f || length > 1.5f) throw new InvalidDataException("Invalid mesh normal.");
                            if (hasSurface) { data.UVs[i * 2] = ReadFinite(reader, -10000f, 10000f); data.UVs[i * 2 + 1] = ReadFinite(reader, -10000f, 10000f); }
                        }
                        data.Indices = new int[indices];
                        for (int i = 0; i < indices; ++i)
                        {
                            int index = reader.ReadInt32();
                            // Indices are local to this part's vertex array.
                            if (index < 0 || index >= vertices) throw new InvalidDataException("Mesh index out of range.");
                            data.Indices[i] = index;
                        }
                        imported.Parts.Add(data);
                    }
                    if (version4)
                    {
                        // The key count returned by ReadAnimation feeds ReadDeformations, so morph
                        // weight tracks share the MaximumAnimationKeys cap. With version5 true,
                        // ReadAnimation allows empty clips and leaves the bounds calculation to
                        // ReadDeformations.
                        int animationKeys = imported.ReadAnimation(reader, version5);
                        if (version5) imported.ReadDeformations(reader, ref animationKeys);
                    }
                    // Any bytes left after the last section make the file invalid.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected trailing model data.");
                    return imported;
                }
            }
            catch (EndOfStreamException exception)
            {
                // Converts a read past the end into the same InvalidDataException the other checks
                // raise.
                throw new InvalidDataException("Truncated model file.", exception);
            }
        }

        /// <summary>
        /// Reads a length-prefixed name of 0 to 160 bytes. A zero length yields null, meaning no
        /// texture. Otherwise the name may contain only lowercase letters, digits, '-', '_' and
        /// '.', must not contain "..", and must end in ".png" or ".jpg".
        /// </summary>
        private static string ReadTextureName(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > 160) throw new InvalidDataException("Invalid texture filename length.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new InvalidDataException("Truncated texture filename.");
            string value = Encoding.UTF8.GetString(bytes);
            if (length == 0) return null;
            foreach (char character in value)
                if ((character < 'a' || character > 'z') && (character < '0' || character > '9') && character != '-' && character != '_' && character != '.')
                    throw new InvalidDataException("Invalid texture filename.");
            if (value.Contains("..") || (!value.EndsWith(".png", StringComparison.Ordinal) && !value.EndsWith(".jpg", StringComparison.Ordinal)))
                throw new InvalidDataException("Unsupported texture filename.");
            return value;
        }

        /// <summary>
        /// Both bounds are inclusive. NaN and infinities are rejected before the range test,
        /// because comparisons with NaN are always false.
        /// </summary>
        private static float ReadFinite(BinaryReader reader, float minimum, float maximum)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
                throw new InvalidDataException("Invalid model numeric value.");
            return value;
        }

        /// <summary>Reads version-5 deformation payloads: optional tangents, skins and morph targets.</summary>
        private void ReadDeformations(BinaryReader reader, ref int animationKeys)
        {
            // Both totals run across all parts, so the limits apply to the model as a whole. Each
            // part is read in this order: tangent flag and tangents, skin flag and skin, morph
            // target count and targets.
            int influenceCount = 0, deformationFloats = 0;
            foreach (Part part in Parts)
            {
                int vertices = part.Vertices.Length / 6;
                if (ReadCount(reader, 0, 1, "base tangent flag") != 0)
                {
                    // Each tangent must have unit xyz (squared length within 0.002 of 1) and a w
                    // of ±1 within the same tolerance.
                    part.Tangents = ReadDeformationFloats(reader, vertices * 4, 1.001f, ref deformationFloats);
                    for (int vertex = 0; vertex < vertices; ++vertex)
                    {
                        int o = vertex * 4;
                        float length = part.Tangents[o] * part.Tangents[o] + part.Tangents[o + 1] * part.Tangents[o + 1]
                                     + part.Tangents[o + 2] * part.Tangents[o + 2];
                        if (Math.Abs(length - 1f) > 0.002f || Math.Abs(Math.Abs(part.Tangents[o + 3]) - 1f) > 0.002f)
                            throw new InvalidDataException("Invalid model tangent basis.");
                    }
                }
                if (ReadCount(reader, 0, 1, "skin flag") != 0)
                {
                    int boneCount = ReadCount(reader, 1, MaximumNodes, "skin bone");
                    var skin = new SkinData { BoneNodes = new int[boneCount], BindPoses = new float[boneCount][] };
                    for (int bone = 0; bone < boneCount; ++bone)
                    {
                        // Bone nodes must already exist, which is why ReadAnimation has to run
                        // first.
                        skin.BoneNodes[bone] = ReadCount(reader, 0, Nodes.Count - 1, "skin node index");
                        skin.BindPoses[bone] = ReadDeformationFloats(reader, 16, 100000000f, ref deformationFloats);
                        ValidateBindPose(skin.BindPoses[bone]);
                    }
                    // One influence-count byte per vertex must remain in the stream.
                    if (vertices > reader.BaseStream.Length - reader.BaseStream.Position)
                        throw new InvalidDataException("Truncated skin influences.");
                    skin.InfluenceCounts = reader.ReadBytes(vertices);
                    int partInfluenceCount = 0;
                    foreach (byte count in skin.InfluenceCounts)
                    {
                        if (count == 0) throw new InvalidDataException("Every skinned vertex needs a bone influence.");
                        partInfluenceCount += count;
                    }
                    // Each influence costs 8 bytes: a 4-byte bone index plus a 4-byte weight. The
                    // running total is updated before the comparison.
                    if ((influenceCount += partInfluenceCount) > MaximumInfluences || partInfluenceCount * 8L > reader.BaseStream.Length - reader.BaseStream.Position)
                        throw new InvalidDataException("Excessive or truncated skin weights.");
                    skin.BoneIndices = new int[partInfluenceCount]; skin.Weights = new float[partInfluenceCount];
                    // All bone indices come first, then all weights, each as one flat block for
                    // the part.
                    for (int influence = 0; influence < partInfluenceCount; ++influence)
                        skin.BoneIndices[influence] = ReadCount(reader, 0, boneCount - 1, "skin bone index");
                    for (int influence = 0; influence < partInfluenceCount; ++influence)
                        skin.Weights[influence] = ReadFinite(reader, float.Epsilon, 1.00001f);
                    // Walks the flat arrays vertex by vertex using the counts. Bones must be
                    // distinct within a vertex, weights must not rise by more than 0.00001, and
                    // their sum must be within 0.0001 of 1. For example, 0.7 then 0.3 passes,
                    // while 0.3 then 0.7 fails.
                    int index = 0;
                    foreach (byte count in skin.InfluenceCounts)
                    {
                        double total = 0;
                        var boneIndices = new HashSet<int>(); float previousWeight = float.MaxValue;
                        for (int influence = 0; influence < count; ++influence, ++index)
                        {
                            if (!boneIndices.Add(skin.BoneIndices[index]) || skin.Weights[index] > previousWeight + 0.00001f)
                                throw new InvalidDataException("Skin weights must be unique and sorted by descending influence.");
                            previousWeight = skin.Weights[index]; total += previousWeight;
                        }
                        if (Math.Abs(total - 1.0) > 0.0001) throw new InvalidDataException("Skin weights must sum to one.");
                    }
                    part.Skin = skin;
                }
                int targetCount = ReadCount(reader, 0, MaximumMorphTargets, "morph target");
                var targetNames = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < targetCount; ++i)
                {
                    var target = new MorphTarget { Name = ReadAnimationName(reader), DefaultWeight = ReadFinite(reader, -10000f, 10000f) };
                    // Names only need to be unique within one part, so two parts may reuse a name.
                    if (!targetNames.Add(target.Name)) throw new InvalidDataException("Morph target names must be unique within a mesh.");
                    target.PositionDeltas = ReadDeformationFloats(reader, vertices * 3, 10000f, ref deformationFloats);
                    if (ReadCount(reader, 0, 1, "morph normal flag") != 0) target.NormalDeltas = ReadDeformationFloats(reader, vertices * 3, 10000f, ref deformationFloats);
                    if (ReadCount(reader, 0, 1, "morph tangent flag") != 0)
                    {
                        // Tangent deltas carry 3 floats per vertex, and they are only allowed when
                        // the part has base tangents.
                        if (part.Tangents == null) throw new InvalidDataException("Morph tangents require an authored base tangent stream.");
                        target.TangentDeltas = ReadDeformationFloats(reader, vertices * 3, 10000f, ref deformationFloats);
                    }
                    part.MorphTargets.Add(target);
                }
            }
            // Morph channels for each clip come after all parts, in the same clip order that
            // ReadAnimation used. Each part may appear at most once per clip and must have morph
            // targets.
            foreach (Clip clip in Clips)
            {
                int channelCount = ReadCount(reader, 0, Parts.Count, "morph channel");
                var indices = new HashSet<int>();
                for (int channel = 0; channel < channelCount; ++channel)
                {
                    int partIndex = ReadCount(reader, 0, Parts.Count - 1, "morph part index");
                    if (!indices.Add(partIndex) || Parts[partIndex].MorphTargets.Count == 0)
                        throw new InvalidDataException("Invalid or duplicate morph animation target.");
                    // The track has one weight component per morph target of the part, for example
                    // 5 components for a part with 5 targets.
                    Track weights = ReadTrack(reader, Parts[partIndex].MorphTargets.Count, false, clip.Duration, ref animationKeys);
                    if (weights == null) throw new InvalidDataException("A morph animation channel has no keys.");
                    clip.MorphChannels.Add(new MorphChannel { PartIndex = partIndex, WeightKeys = weights });
                }
                // Version 5 clips may have zero transform channels, so the check here requires at
                // least one channel of either kind.
                if (clip.Channels.Count + clip.MorphChannels.Count == 0) throw new InvalidDataException("An animation clip has no supported channels.");
            }
            // Bounds are recomputed at this point so that skins and default morph weights are
            // included.
            RecalculateRestBounds();
        }

        private static float[] ReadDeformationFloats(BinaryReader reader, int count, float maximum, ref int total)
        {
            // The count is added to the running total before the comparison. The remaining-bytes
            // check assumes 4 bytes per float.
            if (count < 0 || (total += count) > MaximumDeformationFloats || count * 4L > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Excessive or truncated model deformation data.");
            return ReadFloats(reader, count, maximum);
        }

        /// <summary>
        /// Treats m as a row-major 4x4 matrix. The bottom row must be 0, 0, 0, 1 within 0.00001,
        /// and the upper-left 3x3 block must have a determinant of at least 1e-20 in magnitude. The
        /// determinant is expanded along the first row, with the leading factors widened to double.
        /// </summary>
        private static void ValidateBindPose(float[] m)
        {
            const float epsilon = 0.00001f;
            if (Math.Abs(m[12]) > epsilon || Math.Abs(m[13]) > epsilon || Math.Abs(m[14]) > epsilon || Math.Abs(m[15] - 1f) > epsilon)
                throw new InvalidDataException("A skin bind pose is not an affine transform.");
            double determinant = (double)m[0] * (m[5] * m[10] - m[6] * m[9]) - (double)m[1] * (m[4] * m[10] - m[6] * m[8])
                               + (double)m[2] * (m[4] * m[9] - m[5] * m[8]);
            if (double.IsNaN(determinant) || double.IsInfinity(determinant) || Math.Abs(determinant) < 1e-20)
                throw new InvalidDataException("A skin bind pose is singular.");
        }
    }
}
